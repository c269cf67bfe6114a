using System.Reflection;
using Cloud_Gateway_Assistant;
using Cloud_Gateway_Assistant.CloudGateway;
using Renci.SshNet;

namespace CloudGateway.Tests;

/// <summary>
/// CloudGatewayTunnelingService as its host starts it, with the gateway's SSH server (openssh-server
/// on 127.0.0.1:2222, started by stubs/start-sshd.sh).
/// </summary>
[Collection("StandIns")]
public class TunnelingServiceTests
{
    private readonly StandInFixture _standIns;

    public TunnelingServiceTests(StandInFixture standIns)
    {
        _standIns = standIns;
    }

    [Fact]
    public async Task TunnelCarriesTheEchoAndANonLoopbackForwardHostIsReported()
    {
        // A fresh port each time, so the echo can only answer through the tunnel this run opens.
        int remotePort = StandInFixture.FreePort();
        _standIns.SetGatewaySetting("tunnelRemotePort", remotePort.ToString());

        // Besides the tunnel, the gateway status must report HTTP 200 while the service is up.
        await RunService(() => EchoAnswersAt(remotePort),
            whileUp: async () => Assert.Equal(200, (await new CloudGatewayStatus().GetStatusAsync()).HttpCode));

        remotePort = StandInFixture.FreePort();
        _standIns.SetGatewaySetting("tunnelRemotePort", remotePort.ToString());
        ConfigManager.Instance.SetValue("localForwardAddress", "localhost");
        try
        {
            await RunService(() => EchoAnswersAt(remotePort)
                && _standIns.GatewayOutputCount($"Remote Host for DATEVconnect specified: localhost, Port: {_standIns.DatevConnectPort}") == 1);
        }
        finally
        {
            ConfigManager.Instance.SetValue("localForwardAddress", "127.0.0.1");
        }
    }

    [Fact]
    public async Task WithoutTunnelDataNoTunnelIsMadeAndTheServiceGoesOn()
    {
        // The empty tunnel user stands for missing tunnel data; the service must log the failure
        // and keep running without a tunnel.
        _standIns.SetGatewaySetting("tunnelUser", "");
        try
        {
            await RunService(() =>
            {
                // The day's log accumulates across runs, so LastIndexOf takes the latest settings
                // error, and the not-connected line must come after it.
                string log = File.ReadAllText(StandInFixture.LogFile("TunnelingService"));
                int noSettings = log.LastIndexOf("Error, could not retrieve Connection Settings...");
                return noSettings >= 0 && log.IndexOf("DATEVconnect API Tunnel is not connected", noSettings) > 0;
            }, expectTunnel: false);
        }
        finally
        {
            _standIns.SetGatewaySetting("tunnelUser", "cgtunnel");
        }
    }

    private static bool EchoAnswersAt(int remotePort) =>
        StandInFixture.Answers($"https://127.0.0.1:{remotePort}/datev/api/diagnostics/v1/echo");

    private static async Task RunService(Func<bool> done, bool expectTunnel = true, Func<Task>? whileUp = null)
    {
        var service = new CloudGatewayTunnelingService();
        // Private field read after the start; it holds the SshClient or null.
        var tunnelField = typeof(CloudGatewayTunnelingService).GetField("datevConnectTunnel", BindingFlags.NonPublic | BindingFlags.Instance)!;
        await service.StartAsync(CancellationToken.None);
        try
        {
            // A failed attempt is retried a minute later, so the wait covers two passes.
            try
            {
                StandInFixture.WaitUntil(done, 75, "Der Tunneling Service hat seine ersten zwei Durchläufe nicht beendet");
            }
            catch (TimeoutException e)
            {
                // Adds the service's log to the timeout message.
                throw new TimeoutException(e.Message + ". Sein Log:\n" + File.ReadAllText(StandInFixture.LogFile("TunnelingService")), e);
            }
            // The service's background task must still be running once the condition holds, so a
            // failed attempt did not end it.
            Assert.False(service.ExecuteTask!.IsCompleted);
            // A null field counts as not connected, because null == true is false.
            Assert.Equal(expectTunnel, (tunnelField.GetValue(service) as SshClient)?.IsConnected == true);
            if (whileUp != null)
                await whileUp();
        }
        finally
        {
            await service.StopAsync(CancellationToken.None);
            // The service keeps its connection when it stops; the next test needs the remote port.
            (tunnelField.GetValue(service) as SshClient)?.Dispose();
        }
    }
}
