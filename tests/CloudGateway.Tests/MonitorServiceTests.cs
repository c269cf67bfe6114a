namespace CloudGateway.Tests;

/// <summary>
/// CloudGatewayMonitorService's first pass, started as its host starts it, against the stand-ins and
/// the service-manager stand-in.
/// </summary>
[Collection("StandIns")]
public class MonitorServiceTests
{
    private const string TunnelingService = "CloudGatewayTunnelingService";
    private readonly StandInFixture _standIns;

    public MonitorServiceTests(StandInFixture standIns)
    {
        _standIns = standIns;
    }

    [Fact]
    public async Task PassRestartsWhatIsDownReportsAndUpdates()
    {
        // The monitor's folder holds the downloader (build output) and the installer, as installed.
        string monitorFolder = AppContext.BaseDirectory;
        string updateFile = Path.Combine(monitorFolder, "update.zip");
        // Overwrites any earlier copy of the stub; the finally block deletes it again.
        File.Copy(Path.Combine(_standIns.RepoRoot, "stubs", "Updater.exe"), Path.Combine(monitorFolder, "Updater.exe"), true);
        _standIns.SetGatewaySetting("newestVersion", "1.0.1.0");
        // Gateway output accumulates over the whole run, so this is a baseline: with 3 earlier
        // lines the first pass must reach 4 and the second 5.
        int restartsReported = _standIns.GatewayOutputCount("Cloud Gateway Tunneling Service restarted!");
        // Remembered so that a later check can see the service came back under a new process id.
        int datevConnectPid = StandInFixture.ServicePid("Datev.Connect.Server");
        _standIns.RequestDATEVconnectRestart();
        try
        {
            // The tunneling service exists but is stopped.
            int downloads = StandInFixture.LogCount("Updater", "[SUCCESS] Update erfolgreich heruntergeladen.");
            await RunFirstPass(() => _standIns.GatewayOutputCount("Cloud Gateway Tunneling Service restarted!") == restartsReported + 1
                && StandInFixture.LogCount("Updater", "[SUCCESS] Update erfolgreich heruntergeladen.") == downloads + 1);
            Assert.True(StandInFixture.IsAlive(StandInFixture.ServicePid(TunnelingService)));
            Assert.Equal(1, _standIns.GatewayOutputCount("Version gemeldet"));
            Assert.Equal(1, _standIns.GatewayOutputCount("DATEVconnect Neustart durch Cloud Gateway initiiert: Erfolg"));
            Assert.NotEqual(datevConnectPid, StandInFixture.ServicePid("Datev.Connect.Server"));
            Assert.True(StandInFixture.IsAlive(StandInFixture.ServicePid("Datev.Connect.Server")));
            // The update.zip the pass left in the monitor folder must match the gateway's file
            // byte for byte.
            Assert.Equal(await File.ReadAllBytesAsync(_standIns.UpdateFile), await File.ReadAllBytesAsync(updateFile));

            // It runs, but the gateway answers other than 200 (an unknown consultant number):
            // restarted; and the update.zip now lying there goes to the installer.
            int tunnelingPid = StandInFixture.ServicePid(TunnelingService);
            _standIns.SetGatewaySetting("consultantNumber", "99999");
            // The zip from the first pass disappearing marks that it was handed to the installer.
            await RunFirstPass(() => _standIns.GatewayOutputCount("Cloud Gateway Tunneling Service restarted!") == restartsReported + 2 && !File.Exists(updateFile));
            Assert.NotEqual(tunnelingPid, StandInFixture.ServicePid(TunnelingService));
            Assert.True(StandInFixture.IsAlive(StandInFixture.ServicePid(TunnelingService)));
            // Extraction can lag behind the zip's removal, so this polls up to 10 seconds for the
            // archive's single entry to appear in the folder.
            StandInFixture.WaitUntil(() => File.Exists(Path.Combine(monitorFolder, StandInFixture.UpdateContent)), 10, "Das Update wurde nicht ausgepackt");
        }
        finally
        {
            _standIns.SetGatewaySetting("consultantNumber", StandInFixture.ConsultantNumber);
            // Stops the tunneling service the passes started so it does not outlive this test; the
            // listed files are deleted whether or not they exist.
            StandInFixture.KillService(TunnelingService);
            foreach (string file in new[] { "update.zip", "Updater.exe", "UpdaterTemp.exe", StandInFixture.UpdateContent })
                File.Delete(Path.Combine(monitorFolder, file));
        }
    }

    /// <summary>
    /// Starts a fresh monitor the way its host does, waits up to 90 seconds for passDone, and stops
    /// the monitor in finally so that a timeout still shuts it down before the exception
    /// propagates.
    /// </summary>
    private static async Task RunFirstPass(Func<bool> passDone)
    {
        var monitor = new CloudGatewayMonitorService();
        await monitor.StartAsync(CancellationToken.None);
        try
        {
            StandInFixture.WaitUntil(passDone, 90, "Der Durchlauf des Monitors ist nicht fertig geworden");
        }
        finally
        {
            await monitor.StopAsync(CancellationToken.None);
        }
    }
}
