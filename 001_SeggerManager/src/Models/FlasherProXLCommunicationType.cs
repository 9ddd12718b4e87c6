/*
 * Selects the Flasher Pro XL transport, either serial port or Ethernet.
 */
namespace SeggerManager.Models;

public enum FlasherProXLCommunicationType
{
	Serial,
	Ethernet
}
