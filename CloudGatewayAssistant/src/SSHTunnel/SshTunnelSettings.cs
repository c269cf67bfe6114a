namespace Cloud_Gateway_Assistant.SSHTunnel
{
    /// <summary>
    /// SSH server and login, plus the remote port on the server that is forwarded to
    /// ForwardingHost:LocalPort on this side.
    /// </summary>
    public class SshTunnelSettings
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public int LocalPort { get; set; }
        public int RemotePort { get; set; }
        public string ForwardingHost { get; set; }
    }
}
