/*
 * Defines the transport a flasher connection needs, serial or network: open and close it, send a
 * command string, read reply lines with a settable timeout, flush buffers, and raise connect and
 * disconnect events.
 */
using System;
using SeggerManager.Models;
using SeggerManager.Models.Communication;

namespace SeggerManager.Interfaces
{
    public interface ISeggerCommunicationHandler: IDisposable
    {
        SeggerCommunicationType Type { get; }

        bool Connected { get; }

        void Connect(); 

        void Kill();

        string GetConnectionData();

        void SendCommand(string payload);

        string ReadLine();

        void Flush();

        void SetReadTimeout(int readTimeout);

        event SeggerEvents.SeggerConnectionEventHandler? OnConnected;

        event SeggerEvents.SeggerConnectionEventHandler? OnDisconnected;
    }
}
