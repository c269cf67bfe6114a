using System;
using Renci.SshNet;

namespace Cloud_Gateway_Assistant.SSHTunnel
{
    /// <summary>
    /// Opens the SSH connection to the gateway with a remote port forward back to this side.
    /// </summary>
    public class SshTunnelManager
    {
        private readonly Logger logger = new Logger { appName = "TunnelingService" };

        /// <summary>
        /// Returns the connected client, or null on any failure; the caller tries again later.
        /// </summary>
        public SshClient? CreateSshTunnel(SshTunnelSettings settings)
        {
            SshClient? client = null;
            try
            {
                logger.WriteToFile($"Verbinde SSH-Tunnel zu {settings.Host}:{settings.Port} als {settings.Username}...");
                client = new SshClient(settings.Host, settings.Port, settings.Username, settings.Password);
                // Keep-alives let a dropped connection show up as IsConnected == false.
                client.KeepAliveInterval = TimeSpan.FromSeconds(30);
                client.Connect();

                // The port is bound on the SSH server's loopback only.
                var forwardedPort = new ForwardedPortRemote("127.0.0.1", (uint)settings.RemotePort, settings.ForwardingHost, (uint)settings.LocalPort);
                forwardedPort.Exception += (_, e) => logger.WriteToFile("Fehler in der Portweiterleitung: " + e.Exception.Message);
                client.AddForwardedPort(forwardedPort);
                forwardedPort.Start();

                logger.WriteToFile($"SSH-Tunnel steht: Remote-Port {settings.RemotePort} -> {settings.ForwardingHost}:{settings.LocalPort}");
                return client;
            }
            catch (Exception ex)
            {
                logger.WriteToFile("Fehler beim Aufbau des SSH-Tunnels: " + ex.Message);
                client?.Dispose();
                return null;
            }
        }
    }
}
