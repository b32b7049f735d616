namespace BRAVINO.Models
{
    /// <summary>
    /// Network settings of a supply with a LAN port (KWR102), as read by :SYST: queries.
    /// </summary>
    public class QuaratorNetworkSettings
    {
        public bool DhcpEnabled { get; set; }
        public string IpAddress { get; set; } = string.Empty;
        public string SubnetMask { get; set; } = string.Empty;
        public string Gateway { get; set; } = string.Empty;
        public string Port { get; set; } = string.Empty;
    }
}
