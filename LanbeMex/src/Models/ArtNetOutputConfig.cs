using System.Text.Json.Serialization;

namespace LanbeMex.Models;

public class ArtNetOutputConfig
{
    public bool Enabled { get; set; }

    /// <summary>Network interface id, name or IPv4 address used to pick the outgoing interface.</summary>
    public string NetworkInterfaceId { get; set; } = "";
    public int StreamId { get; set; }
    /// <summary>
    /// This exact value selects interface-aware broadcast instead of unicast.
    /// </summary>
    public string DestinationIP { get; set; } = "255.255.255.255";
    public int Port { get; set; } = 6454;
}
