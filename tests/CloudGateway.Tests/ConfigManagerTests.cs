/*
 * Checks that ConfigManager keeps the API key out of the settings file in plain text yet returns
 * it from GetValue. After the stored value is swapped for one it cannot decrypt and the file is
 * reloaded, GetValue must give null.
 */
using Cloud_Gateway_Assistant;

namespace CloudGateway.Tests;

[Collection("StandIns")]
public class ConfigManagerTests
{
    [Fact]
    public void ApiKeyIsStoredEncryptedAndReadBackPlainButUndecryptableGivesNull()
    {
        var config = ConfigManager.Instance;
        config.SetValue("apiKey", StandInFixture.ApiKey);
        string stored = File.ReadAllText(StandInFixture.ConfigFile);

        Assert.DoesNotContain(StandInFixture.ApiKey, stored);
        Assert.Equal(StandInFixture.ApiKey, config.GetValue("apiKey"));

        try
        {
            File.WriteAllText(StandInFixture.ConfigFile, stored.Replace(GetStoredApiKey(stored), "bm85TIXhD2O3cFRcRG=="));
            config.ReloadConfig();
            Assert.Null(config.GetValue("apiKey"));
        }
        finally
        {
            // Puts the real key back even when an assertion fails, because the other test classes
            // share this settings file.
            config.SetValue("apiKey", StandInFixture.ApiKey);
        }
    }

    private static string GetStoredApiKey(string configXml) =>
        System.Xml.Linq.XDocument.Parse(configXml).Descendants("add").Single(e => (string)e.Attribute("key")! == "apiKey").Attribute("value")!.Value;
}
