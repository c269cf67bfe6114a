/*
 * Holder for tunnel settings that CloudGatewayTunnelManager fills from the gateway's JSON; fields
 * missing from the body stay null or 0.
 */
namespace Cloud_Gateway_Assistant.CloudGateway
{
    public class CloudGatewayTunnelConnectionParameter
    {
        public string VpnProfileName { get; set; }
        public string PublicIp { get; set; }
        public int ConnectionPort { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public int Port { get; set; }
    }
}
