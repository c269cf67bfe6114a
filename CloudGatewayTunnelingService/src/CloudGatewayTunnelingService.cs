/*
 * Keeps one SSH port-forwarding tunnel up for as long as the host runs. ExecuteAsync checks the
 * client once a minute. When the client is missing or disconnected, ExecuteAsync disposes it and
 * asks connectTunnel for a new one. connectTunnel fetches settings from CloudGatewayTunnelManager
 * for the requested TunnelType, builds SshTunnelSettings and passes them to SshTunnelManager. The
 * returned client is the only state kept between passes.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Cloud_Gateway_Assistant.CloudGateway;
using Cloud_Gateway_Assistant.SSHTunnel;
using Cloud_Gateway_Assistant;
using Renci.SshNet;
using Renci.SshNet.Common;
using System;
using System.Threading;
using System.Threading.Tasks;

public class CloudGatewayTunnelingService : BackgroundService
{
    /// <summary>
    /// Null before the first pass and after a failed attempt; only ExecuteAsync reads and replaces
    /// it.
    /// </summary>
    private SshClient? datevConnectTunnel;
    private readonly CloudGatewayStatus _cloudGatewayStatus = new CloudGatewayStatus();
    private readonly Logger pelvelioLogger = new Logger();
    public enum TunnelType
    {
        SqlProxy = 10,
        DatevConnectProxy = 20
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        pelvelioLogger.appName = "TunnelingService";
        pelvelioLogger.WriteToFile("Starting Tunneling Service");

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // != true also matches a null client, so the first pass and every pass after a
                // failed connect take the reconnect branch.
                if (datevConnectTunnel?.IsConnected != true)
                {
                    pelvelioLogger.WriteToFile("DATEVconnect API Tunnel not connected, trying to connect...");
                    // The dropped client goes first, with its socket and forwarded port. A failed
                    // attempt may leave this null; the next pass one minute later tries again.
                    try
                    {
                        datevConnectTunnel?.Dispose();
                    }
                    catch (SshConnectionException)
                    {
                        // A dropped connection can't cancel its forward at the server; the forward
                        // counts as stopped after that, so the second call releases the rest.
                        datevConnectTunnel?.Dispose();
                    }
                    // Cleared first so that a throw from connectTunnel leaves null here rather
                    // than the already disposed client.
                    datevConnectTunnel = null;
                    datevConnectTunnel = await connectTunnel(TunnelType.DatevConnectProxy);

                    if (datevConnectTunnel?.IsConnected == true)
                    {
                        pelvelioLogger.WriteToFile("DATEVconnect API Tunnel is successfully connected");
                    }
                    else
                    {
                        pelvelioLogger.WriteToFile("DATEVconnect API Tunnel is not connected");
                    }
                    pelvelioLogger.WriteToFile("--------------------------------------");
                }
                else
                {
                    pelvelioLogger.WriteToFile("DATEVconnect API Tunnel is still connected...");
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                pelvelioLogger.WriteToFile("Tunneling Service is stopping...");
                break;
            }
            catch (Exception ex)
            {
                pelvelioLogger.WriteToFile($"Fataler Fehler im Service: {ex}");
            }

            try
            {
                // Stopping during the wait throws at once and ends the loop instead of waiting out
                // the minute.
                await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                pelvelioLogger.WriteToFile("Tunneling Service stopped.");
                break;
            }
        }
    }

    /// <summary>
    /// Returns null when no settings come back, otherwise whatever CreateSshTunnel returns, which
    /// ExecuteAsync checks with IsConnected. Exceptions from the manager calls aren't caught here
    /// and reach ExecuteAsync's general catch.
    /// </summary>
    protected async Task<SshClient?> connectTunnel(TunnelType type)
    {
        pelvelioLogger.WriteToFile("Getting Tunnel Parameters for Tunnel...");
        var tunnelManager = new CloudGatewayTunnelManager();
        CloudGatewayTunnelConnectionParameter? tunnelParameter = null;
        int localPort = 0;
        string localHost = "127.0.0.1";

        
        // A TunnelType value outside both cases leaves tunnelParameter null, so the method returns
        // null at the check below.
        switch(type)
        {
            case TunnelType.SqlProxy:
                tunnelParameter = await tunnelManager.GetSqlTunnelParametersAsync();
                // This case uses a fixed local port and keeps the loopback host default.
                localPort = 58458;
                break;
            case TunnelType.DatevConnectProxy:
                tunnelParameter = await tunnelManager.GetHttpTunnelParametersAsync();
                localPort = await tunnelManager.GetHttpTunnelLocalForwardPort();
                localHost = await tunnelManager.GetHttpTunnelLocalForwardAddress();
                break;
        }

       

        if (tunnelParameter == null)
        {
            pelvelioLogger.WriteToFile("Error, could not retrieve Connection Settings...");
            return null;
        }

        // Port takes ConnectionPort and RemotePort takes tunnelParameter.Port, so they are
        // separate values; LocalPort and ForwardingHost come from the switch.
        var sshTunnelSettings = new SshTunnelSettings()
        {
            Host = tunnelParameter.PublicIp,
            Port = tunnelParameter.ConnectionPort,
            Username = tunnelParameter.Username,
            Password = tunnelParameter.Password,
            LocalPort = localPort,
            RemotePort = tunnelParameter.Port,
            ForwardingHost = localHost
        };

        pelvelioLogger.WriteToFile($"Local Port: {localPort}");
        pelvelioLogger.WriteToFile($"Local Host: {localHost}");

        pelvelioLogger.WriteToFile($"Got Connection Settings. Port on Remote: {tunnelParameter.Port}");

        if (localHost != "127.0.0.1")
        {
            string message = "Remote Host for DATEVconnect specified: " + localHost + ", Port: " + localPort;
            await _cloudGatewayStatus.SendClientLogEntryAsync(message);
        }

        var manager = new SshTunnelManager();
        return manager.CreateSshTunnel(sshTunnelSettings);
    }

    

}
