/*
 * Describes one network interface: id, name, address and subnet mask as strings, plus an up flag.
 */
namespace LanbeMex.Models;

public class NetworkInterfaceInfo
{
    public string InterfaceId { get; set; } = "";
    public string InterfaceName { get; set; } = "";
    public string IPAddress { get; set; } = "";
    public string SubnetMask { get; set; } = "";
    public bool IsUp { get; set; }
}
