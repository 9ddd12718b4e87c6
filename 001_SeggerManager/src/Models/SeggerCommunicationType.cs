/*
 * Distinguishes serial links from Ethernet Telnet links for a transport.
 */
namespace SeggerManager.Models;

public enum SeggerCommunicationType
{
    Serial,
    Ethernet
}
