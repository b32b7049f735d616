/*
 * A two-value enum naming a connection kind: USB or Ethernet.
 */
namespace BRAVINO.Models;

public enum ConnectionType
{
    USB,
    Ethernet,
}
