/*
 * Abstracts a line-based text link to a Flasher Pro XL over serial or Ethernet, covering
 * connecting, sending command strings, reading reply lines, flushing, and killing or disposing the
 * link.
 */
using System;
using Newtonsoft.Json;
using SeggerManager.Models;
using SeggerManager.Models.Communication;

namespace SeggerManager.Interfaces;

public interface IFlasherProXLCommunicationHandler : IDisposable {
	public event FlasherProXLEvents.FlasherProXLConnectionEventHandler OnConnected;
	public event FlasherProXLEvents.FlasherProXLConnectionEventHandler OnDisconnected;

	public FlasherProXLCommunicationType Type { get; }

	public bool Connected { get; }

	void Connect();

	void Kill();

	string GetConnectionData();

	void SendCommand(string payload);

	string ReadLine();

	void Flush();

	void SetReadTimeout(int readTimeout);
}
