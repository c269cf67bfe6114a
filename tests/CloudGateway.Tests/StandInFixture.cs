using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Cloud_Gateway_Assistant;
using Cloud_Gateway_Assistant.DATEVconnect;

namespace CloudGateway.Tests;

/// <summary>
/// One run folder laid out like the Windows install (the settings file under its literal Windows
/// name, the log folder, the "services" folder) with the gateway and DATEVconnect stand-ins. The
/// tests share it, so they run one after another.
/// </summary>
public sealed class StandInFixture : IDisposable
{
    public const string ConsultantNumber = "12345";
    public const string ApiKey = "Test-API-Key-1";
    public const string CustomerName = "Muster Steuerberatung GmbH";
    public const string ConfigFile = @"C:\Program Files\PELVELIO\Cloud Gateway Client\Cloud Gateway Assistent.dll.config";

    public string RepoRoot { get; }
    public string RunFolder { get; }
    public string GatewayUrl { get; }
    public string DatevConnectUrl { get; }
    public int DatevConnectPort { get; }
    public string ReceivedLogsFolder => Path.Combine(RunFolder, "received-logs");
    public string UpdateFile => Path.Combine(RunFolder, "gateway-update.zip");
    public const string UpdateContent = "VERSION";

    private readonly Process _gateway;
    /// <summary>
    /// Filled from the gateway's stdout and stderr by event handlers that run on other threads,
    /// hence a concurrent queue; it is never emptied, so counts only grow during the run.
    /// </summary>
    private readonly ConcurrentQueue<string> _gatewayOutput = new();
    private static readonly HttpClient Http = new(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });

    public StandInFixture()
    {
        // Walks up from the test binaries one directory at a time until it reaches the folder that
        // holds CloudGateway.slnx.
        RepoRoot = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(RepoRoot, "CloudGateway.slnx")))
            RepoRoot = Path.GetDirectoryName(RepoRoot)!;

        RunFolder = Directory.CreateTempSubdirectory("cloud-gateway-").FullName;
        // Set before any relative path is used, including the services folder and the pids
        // subfolder that ServicePid reads.
        Directory.SetCurrentDirectory(RunFolder);
        // Starts the settings with an empty appSettings section; the SetValue calls below add
        // their entries to this file.
        File.WriteAllText(ConfigFile, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration>\n  <appSettings />\n</configuration>\n");
        // Creates the archive the gateway serves, with one entry named by UpdateContent whose text
        // is 1.0.1.0.
        using (var update = ZipFile.Open(UpdateFile, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(update.CreateEntry(UpdateContent).Open()))
            writer.Write("1.0.1.0");

        int gatewayPort = FreePort();
        DatevConnectPort = FreePort();
        GatewayUrl = $"http://127.0.0.1:{gatewayPort}";
        // Uses https, matching the https URL passed to the Datev.Connect.Server command below.
        DatevConnectUrl = $"https://127.0.0.1:{DatevConnectPort}";

        var config = ConfigManager.Instance;
        config.SetValue("apiBaseUrl", GatewayUrl);
        config.SetValue("consultantNumber", ConsultantNumber);
        config.SetValue("apiKey", ApiKey);
        config.SetValue("localForwardAddress", "127.0.0.1");
        config.SetValue("localForwardPort", DatevConnectPort.ToString());

        // Gets the same consultant number and key as the settings so the assistant's requests
        // match. The tunnel remote port is a further free port, and tests can change any of these
        // later through SetGatewaySetting.
        _gateway = StartGateway("--urls", GatewayUrl, "--consultantNumber", ConsultantNumber, "--apiKey", ApiKey,
            "--customerName", CustomerName, "--softwarePartners", "Partner A,Partner B",
            "--tunnelHost", "127.0.0.1", "--tunnelSshPort", "2222", "--tunnelUser", "cgtunnel",
            "--tunnelPassword", "Tunnel-Passwort-1", "--tunnelRemotePort", FreePort().ToString(),
            "--newestVersion", "1.0.1.0", "--updateFile", UpdateFile, "--logsFolder", ReceivedLogsFolder);

        Directory.CreateDirectory("services");
        WriteService("Datev.Connect.Server", $"exec dotnet \"{StandInDll("DatevConnectStandIn")}\" --urls https://localhost:{DatevConnectPort} --currentUserIsAdmin true");
        WriteService("CloudGatewayTunnelingService", $"exec dotnet \"{Path.Combine(RepoRoot, "CloudGatewayTunnelingService", "bin", BuildConfiguration, "net8.0", "Cloud Gateway Tunneling Service.dll")}\"");

        // DATEVconnect runs from the start, as the Windows service does.
        if (!new DATEVconnectService().RestartDATEVconnectService())
            throw new InvalidOperationException("DATEVconnect-Stand-in startet nicht.");
        WaitUntil(() => Answers(DatevConnectUrl + "/datev/api/diagnostics/v1/echo"), 30, "DATEVconnect-Stand-in antwortet nicht");
        WaitUntil(() => Answers(GatewayUrl + "/updates/update.zip"), 30, "Gateway-Stand-in antwortet nicht");
    }

    private static string BuildConfiguration =>
        typeof(StandInFixture).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()!.Configuration;

    private string StandInDll(string name) => Path.Combine(RepoRoot, "stubs", name, "bin", BuildConfiguration, "net8.0", name + ".dll");

    private static void WriteService(string name, string command) => File.WriteAllText(Path.Combine("services", name), command);

    /// <summary>Process id that the service-manager stand-in recorded, or 0.</summary>
    public static int ServicePid(string name)
    {
        // Resolved against the current directory, which is the run folder; a missing file gives 0,
        // which IsAlive treats as not running.
        string file = Path.Combine("services", "pids", name);
        return File.Exists(file) ? int.Parse(File.ReadAllText(file)) : 0;
    }

    public static bool IsAlive(int pid)
    {
        // GetProcessById throws ArgumentException when no process has that id, which also counts
        // as not alive.
        try { return pid != 0 && !Process.GetProcessById(pid).HasExited; }
        catch (ArgumentException) { return false; }
    }

    /// <summary>Today's log file of a program, by its Logger appName.</summary>
    public static string LogFile(string appName) => Path.Combine(Logger.logDirectory, $"{appName}Log_{DateTime.Now:yyyy-MM-dd}.txt");

    /// <summary>How often a program logged the text today.</summary>
    public static int LogCount(string appName, string text) =>
        File.Exists(LogFile(appName)) ? File.ReadAllLines(LogFile(appName)).Count(line => line.Contains(text)) : 0;

    public static void KillService(string name)
    {
        int pid = ServicePid(name);
        if (IsAlive(pid))
        {
            // Kills the whole process tree so children started by the service's command end too,
            // and waits for exit before returning.
            using var process = Process.GetProcessById(pid);
            process.Kill(entireProcessTree: true);
            process.WaitForExit();
        }
    }

    private Process StartGateway(params string[] args)
    {
        // Both streams are redirected and read asynchronously so that every line lands in
        // _gatewayOutput.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        start.ArgumentList.Add(StandInDll("GatewayStandIn"));
        foreach (string arg in args)
            start.ArgumentList.Add(arg);
        var process = Process.Start(start)!;
        // A null Data marks the end of the stream and is not queued.
        process.OutputDataReceived += (_, e) => { if (e.Data != null) _gatewayOutput.Enqueue(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) _gatewayOutput.Enqueue(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>
    /// Counts the matching lines seen so far since the gateway started.
    /// </summary>
    public int GatewayOutputCount(string text) => _gatewayOutput.Count(line => line.Contains(text));

    /// <summary>Changes a setting of the gateway stand-in while it runs.</summary>
    public void SetGatewaySetting(string key, string value) => Post($"{GatewayUrl}/standin/settings?{key}={Uri.EscapeDataString(value)}");

    public void SetDatevConnectSetting(string key, string value) => Post($"{DatevConnectUrl}/standin/settings?{key}={Uri.EscapeDataString(value)}");

    public void RequestDATEVconnectRestart() => Post(GatewayUrl + "/standin/requestDATEVconnectRestart");

    private static void Post(string url) => Http.PostAsync(url, null).Result.EnsureSuccessStatusCode();

    public static bool Answers(string url)
    {
        // Connection failures surface from Result as AggregateException and give false.
        try { return Http.GetAsync(url).Result.StatusCode != HttpStatusCode.ServiceUnavailable; }
        catch (AggregateException) { return false; }
    }

    public static int FreePort()
    {
        // Port 0 lets the system choose a free loopback port; the listener stops at once, so the
        // port is free only at the moment it is returned.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static void WaitUntil(Func<bool> condition, int seconds, string failure)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        // The condition is checked before the deadline, so it runs at least once; with 30 seconds
        // and 250 ms sleeps that is about 120 checks before the TimeoutException carrying the
        // failure text.
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException(failure);
            Thread.Sleep(250);
        }
    }

    public void Dispose()
    {
        // GetFiles lists only the command files, not the pids subfolder, so each service is killed
        // through its recorded pid.
        foreach (string service in Directory.GetFiles("services").Select(Path.GetFileName))
            KillService(service!);
        _gateway.Kill(entireProcessTree: true);
        _gateway.WaitForExit();
        // Leaves the run folder before deleting it recursively.
        Directory.SetCurrentDirectory(Path.GetTempPath());
        Directory.Delete(RunFolder, true);
    }
}

/// <summary>
/// Makes xUnit create one StandInFixture for every class in the StandIns collection and dispose it
/// after the last one; classes in one collection run one after another.
/// </summary>
[CollectionDefinition("StandIns")]
public class StandInCollection : ICollectionFixture<StandInFixture>
{
}
