using System.IO.Compression;
using System.Net;
using Cloud_Gateway_Assistant;
using Cloud_Gateway_Assistant.CloudGateway;
using Cloud_Gateway_Assistant.DATEVconnect;
using Cloud_Gateway_Assistant.Encryption;

namespace CloudGateway.Tests;

/// <summary>
/// The Assistant's jobs below its windows, through its own classes against the stand-ins.
/// </summary>
[Collection("StandIns")]
public class AssistantTests
{
    private readonly StandInFixture _standIns;

    public AssistantTests(StandInFixture standIns)
    {
        _standIns = standIns;
    }

    /// <summary>
    /// Sets a ConfigManager value only for the action and then restores it; a key that had no value
    /// comes back as an empty string rather than being removed.
    /// </summary>
    private static async Task WithSetting(string key, string value, Func<Task> action)
    {
        string? previous = ConfigManager.Instance.GetValue(key);
        ConfigManager.Instance.SetValue(key, value);
        try { await action(); }
        finally { ConfigManager.Instance.SetValue(key, previous ?? ""); }
    }

    [Fact]
    public async Task StartAndInitialSetupAcceptTheRightKeyAndRejectAWrongOne()
    {
        // Only checks that the key was accepted: the status code itself depends on whether the
        // gateway's tunnel echo succeeds.
        Assert.NotEqual(401, (await new CloudGatewayStatus().GetStatusAsync()).HttpCode);
        Assert.Equal(StandInFixture.CustomerName, (await new CloudGatewayInfo().GetRegistrationInfoAsync()).CustomerName);

        // With a wrong key, the gateway refuses every /v3/setup call with 401, so the status
        // reports 401 and the registration info is null.
        await WithSetting("apiKey", "falscher-Key", async () =>
        {
            Assert.Equal(401, (await new CloudGatewayStatus().GetStatusAsync()).HttpCode);
            Assert.Null(await new CloudGatewayInfo().GetRegistrationInfoAsync());
        });
    }

    [Fact]
    public async Task StatusMessagesFollowTheGatewaysConnectionTest()
    {
        try
        {
            // The gateway tests the echo at the tunnel's remote port: here DATEVconnect itself.
            _standIns.SetGatewaySetting("tunnelRemotePort", _standIns.DatevConnectPort.ToString());
            var reachable = await new CloudGatewayStatus().GetStatusAsync();
            Assert.Equal(200, reachable.HttpCode);
            Assert.Equal("✅ DATEVconnect erfolgreich über die Cloud erreichbar", reachable.StatusMessage);

            // Nothing listens on a free port, so the gateway's echo fails and the status gives the
            // failure message.
            _standIns.SetGatewaySetting("tunnelRemotePort", StandInFixture.FreePort().ToString());
            Assert.Equal("❌ Ping / Echo Test nicht erfolgreich", (await new CloudGatewayStatus().GetStatusAsync()).StatusMessage);

            // If the consultant number header does not match, the gateway answers with http_code
            // 404.
            await WithSetting("consultantNumber", "99999", async () =>
            {
                var unknown = await new CloudGatewayStatus().GetStatusAsync();
                Assert.Equal(404, unknown.HttpCode);
                Assert.Equal("⚠️ Beraternummer existiert nicht in der Pelvelio-Cloud", unknown.StatusMessage);
            });

            // No gateway listens at this base URL, and the status reports this as 500.
            await WithSetting("apiBaseUrl", $"http://127.0.0.1:{StandInFixture.FreePort()}", async () =>
                Assert.Equal(500, (await new CloudGatewayStatus().GetStatusAsync()).HttpCode));
        }
        finally
        {
            // Leaves the tunnel port on a free port, so the echo fails again; the credentials test
            // below counts on a failing echo for its knowledge base link.
            _standIns.SetGatewaySetting("tunnelRemotePort", StandInFixture.FreePort().ToString());
        }
    }

    [Fact]
    public async Task DATEVconnectCheckTellsMissingStoppedAndFunctionalApart()
    {
        var datevConnect = new DATEVconnectService();
        var functional = await datevConnect.IsDATEVconnectFunctional();
        Assert.True(functional.ServiceExists && functional.ServiceIsRunning && functional.IsFunctional);

        // The stand-in's certificate holds localhost and 127.0.0.1, not the IPv6 loopback.
        ConfigManager.Instance.SetValue("localForwardAddress", "[::1]");
        try
        {
            Assert.False(await datevConnect.IsDATEVconnectEchoCallSuccessful());
        }
        finally
        {
            ConfigManager.Instance.SetValue("localForwardAddress", "127.0.0.1");
        }

        string serviceFile = Path.Combine("services", "Datev.Connect.Server");
        string command = File.ReadAllText(serviceFile);
        // Without its command file the service no longer counts as existing; the same command is
        // written back afterwards.
        File.Delete(serviceFile);
        try
        {
            var missing = await datevConnect.IsDATEVconnectFunctional();
            Assert.False(missing.ServiceExists);
            Assert.False(missing.ServiceIsRunning);
        }
        finally
        {
            File.WriteAllText(serviceFile, command);
        }

        // The process dies but its pid file stays, so the service exists yet is not running.
        StandInFixture.KillService("Datev.Connect.Server");
        try
        {
            var stopped = await datevConnect.IsDATEVconnectFunctional();
            Assert.True(stopped.ServiceExists);
            Assert.False(stopped.ServiceIsRunning);
            Assert.False(stopped.IsFunctional);
        }
        finally
        {
            // The restart must succeed, and the test waits until the echo answers again so that
            // later tests find DATEVconnect running.
            Assert.True(datevConnect.RestartDATEVconnectService());
            StandInFixture.WaitUntil(() => StandInFixture.Answers(_standIns.DatevConnectUrl + "/datev/api/diagnostics/v1/echo"), 30, "DATEVconnect startet nicht neu");
        }
    }

    [Fact]
    public async Task IamRightsFollowTheAdministratorEntitlement()
    {
        var datevConnect = new DATEVconnectService();
        try
        {
            // The setting decides whether users/me carries IamAdministrator; the test sets it back
            // to true afterwards.
            _standIns.SetDatevConnectSetting("currentUserIsAdmin", "true");
            Assert.True(await datevConnect.CanCurrentUserWriteIdentityAndAccessManagement());
            _standIns.SetDatevConnectSetting("currentUserIsAdmin", "false");
            Assert.False(await datevConnect.CanCurrentUserWriteIdentityAndAccessManagement());
        }
        finally
        {
            _standIns.SetDatevConnectSetting("currentUserIsAdmin", "true");
        }
    }

    [Fact]
    public void DATEVUserIsRegisteredInAlleFreigabenOnceAndALinkedSidCountsAsDone()
    {
        var datevConnect = new DATEVconnectService();
        // A random name and SID keep repeated runs from hitting the duplicate-SID rule, since
        // DATEVconnect keeps its users as long as it runs.
        string userName = "CGW-" + Guid.NewGuid().ToString("N")[..8];
        string sid = "S-1-5-21-" + Random.Shared.Next();

        string? groupId = datevConnect.GetDATEVAlleFreigabenGroup();
        Assert.False(string.IsNullOrEmpty(groupId));
        Assert.Null(datevConnect.GetCloudGatewayUserInDATEV(userName));

        Assert.True(datevConnect.AddDATEVUserToDATEVconnect(groupId, sid, userName));
        Assert.False(string.IsNullOrEmpty(datevConnect.GetCloudGatewayUserInDATEV(userName)));

        // IDM02019: the Windows identity is linked already; no second user is made.
        Assert.True(datevConnect.AddDATEVUserToDATEVconnect(groupId, sid, userName + "-2"));
        // The IDM02019 answer counts as done, yet no user under the second name exists.
        Assert.Null(datevConnect.GetCloudGatewayUserInDATEV(userName + "-2"));
    }

    [Fact]
    public async Task FunctionalityTestNeedsCredentialsThatTheGatewayCanDecrypt()
    {
        // Before any credentials arrive, the gateway answers 412 and the Assistant shows one entry
        // with this title; this holds only if no earlier test has submitted credentials to the
        // same gateway.
        Assert.Equal("Einrichtung nicht abgeschlossen", Assert.Single(await new CloudGatewayInfo().GetFunctionalityTestAsync()).Title);

        var manager = new CloudGatewayManager();
        // Text that is not Base64 cannot be decrypted, so the gateway answers 400 and still has no
        // credentials.
        Assert.False(await manager.SubmitCredentialsAsync("CGW-TEST", "kein RSA-Chiffrat"));
        Assert.Equal("Einrichtung nicht abgeschlossen", Assert.Single(await new CloudGatewayInfo().GetFunctionalityTestAsync()).Title);

        // Encrypted with the public key that matches gateway-private-key.pem, the password can be
        // decrypted, and the gateway stores the user name.
        Assert.True(await manager.SubmitCredentialsAsync("CGW-TEST", RsaEncryptor.EncryptWithPublicKey("Geheim-123!")));
        var results = await new CloudGatewayInfo().GetFunctionalityTestAsync();
        Assert.Contains(results, r => r.Description.Contains("CGW-TEST"));
        // A link appears only for a failing tunnel echo, which holds while tunnelRemotePort points
        // at a free port.
        Assert.Contains(results, r => r.KnowledgeBaseLinks.Count > 0);

        // With no gateway reachable, the result is a single entry titled Kommunikationsfehler.
        await WithSetting("apiBaseUrl", $"http://127.0.0.1:{StandInFixture.FreePort()}", async () =>
            Assert.Equal("Kommunikationsfehler", Assert.Single(await new CloudGatewayInfo().GetFunctionalityTestAsync()).Title));
    }

    [Fact]
    public async Task LogUploadSendsTheLogFolderAsOneZipAndNothingWhenItIsEmpty()
    {
        // Writes an entry so the log folder is not empty before the upload.
        new Logger { appName = "Assistant" }.WriteToFile("Eintrag für den Log-Upload");
        string[] uploadsBefore = ReceivedUploads();

        Assert.True(await new CloudGatewayLogCollector().UploadLogsAsync());
        // Exactly one new file must arrive, and its entries must be the log folder's file names
        // with no subfolders.
        string upload = Assert.Single(ReceivedUploads().Except(uploadsBefore));
        using (var zip = ZipFile.OpenRead(upload))
            Assert.Equal(Directory.GetFiles(Logger.logDirectory).Select(Path.GetFileName).Order(), zip.Entries.Select(e => e.FullName).Order());

        string keptLogs = Logger.logDirectory + ".kept";
        // The logs are moved aside so the empty-folder case can be tested; the finally block
        // deletes the empty folder and puts the kept logs back.
        Directory.Move(Logger.logDirectory, keptLogs);
        Directory.CreateDirectory(Logger.logDirectory);
        try
        {
            Assert.False(await new CloudGatewayLogCollector().UploadLogsAsync());
            // The count stays one above the starting count: the empty folder sent nothing more.
            Assert.Equal(uploadsBefore.Length + 1, ReceivedUploads().Length);
        }
        finally
        {
            Directory.Delete(Logger.logDirectory, true);
            Directory.Move(keptLogs, Logger.logDirectory);
        }
    }

    /// <summary>
    /// Gives an empty array until the first upload creates the folder.
    /// </summary>
    private string[] ReceivedUploads() =>
        Directory.Exists(_standIns.ReceivedLogsFolder) ? Directory.GetFiles(_standIns.ReceivedLogsFolder) : [];

    [Fact]
    public async Task ConnectedSoftwarePartnersAreListed()
    {
        var partners = await new CloudGatewayInfo().GetConnectedSoftwarepartnersAsync();
        // Names and order come from the gateway's softwarePartners setting, split at commas.
        Assert.Equal(["Partner A", "Partner B"], partners.Select(p => p.ClientName));
    }

    [Fact]
    public async Task IgnoreProxySwitchesTheSystemProxyOff()
    {
        // HttpClient.DefaultProxy applies to the whole process, so the dead proxy makes any
        // request through the system proxy fail until the finally block restores it.
        var systemProxy = HttpClient.DefaultProxy;
        HttpClient.DefaultProxy = new DeadProxy(new Uri($"http://127.0.0.1:{StandInFixture.FreePort()}"));
        try
        {
            // With ignoreProxy 0, the request goes through the dead proxy and gives null; with 1
            // it goes straight to the gateway and returns the customer name.
            await WithSetting("ignoreProxy", "0", async () => Assert.Null(await new CloudGatewayInfo().GetRegistrationInfoAsync()));
            await WithSetting("ignoreProxy", "1", async () => Assert.Equal(StandInFixture.CustomerName, (await new CloudGatewayInfo().GetRegistrationInfoAsync()).CustomerName));
        }
        finally
        {
            HttpClient.DefaultProxy = systemProxy;
        }
    }

    /// <summary>A proxy where nothing listens, bypassed for no address, loopback included.</summary>
    private sealed class DeadProxy(Uri address) : IWebProxy
    {
        public ICredentials? Credentials { get; set; }
        public Uri GetProxy(Uri destination) => address;
        public bool IsBypassed(Uri host) => false;
    }
}
