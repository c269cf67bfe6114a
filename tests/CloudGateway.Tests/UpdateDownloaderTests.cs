using System.Diagnostics;
using Cloud_Gateway_Assistant;

namespace CloudGateway.Tests;

/// <summary>
/// The update downloader run as the program it is, from the folder it is installed in.
/// </summary>
[Collection("StandIns")]
public class UpdateDownloaderTests
{
    private readonly StandInFixture _standIns;

    public UpdateDownloaderTests(StandInFixture standIns)
    {
        _standIns = standIns;
    }

    [Fact]
    public void DownloadsANewerVersionAndNothingOtherwise()
    {
        string updateFile = Path.Combine(AppContext.BaseDirectory, "update.zip");
        // The assistant assembly's version, so the gateway advertises exactly what is installed.
        string assistantVersion = typeof(Logger).Assembly.GetName().Version!.ToString();
        try
        {
            _standIns.SetGatewaySetting("newestVersion", "99.0.0.0");
            RunDownloader();
            Assert.Equal(File.ReadAllBytes(_standIns.UpdateFile), File.ReadAllBytes(updateFile));
            File.Delete(updateFile);

            _standIns.SetGatewaySetting("newestVersion", assistantVersion);
            Assert.Contains("[INFO] Kein Update erforderlich.", RunDownloader());
            Assert.False(File.Exists(updateFile));

            _standIns.SetGatewaySetting("newestVersion", "99.0.0.0");
            _standIns.SetGatewaySetting("updateFile", Path.Combine(_standIns.RunFolder, "fehlt.zip"));
            Assert.Contains("[ERROR] Netzwerkfehler beim Download", RunDownloader());
            Assert.False(File.Exists(updateFile));
        }
        finally
        {
            // Restores the fixture's defaults for the other test classes.
            _standIns.SetGatewaySetting("newestVersion", "1.0.1.0");
            _standIns.SetGatewaySetting("updateFile", _standIns.UpdateFile);
            File.Delete(updateFile);
        }
    }

    /// <summary>Runs the downloader and gives back what it logged in this run.</summary>
    private static string RunDownloader()
    {
        string log = StandInFixture.LogFile("Updater");
        // The log length before the run; reading from this byte offset afterwards yields only this
        // run's lines, or the whole file if none existed yet.
        long logged = File.Exists(log) ? new FileInfo(log).Length : 0;

        using var downloader = Process.Start(Path.Combine(AppContext.BaseDirectory, "Cloud Gateway Update Downloader.exe"));
        // Fails if the downloader has not exited within 60 seconds.
        Assert.True(downloader.WaitForExit(60000));

        using var reader = new FileStream(log, FileMode.Open, FileAccess.Read);
        reader.Seek(logged, SeekOrigin.Begin);
        return new StreamReader(reader).ReadToEnd();
    }
}
