/*
 * Fetches SQL and HTTP tunnel connection parameters from the Cloud Gateway and supplies the local
 * forwarding address and port. Both fetch methods pass their endpoint to one shared helper. The
 * helper sends a GET through the inherited MakeRequestAsync, deserializes a successful JSON body
 * into CloudGatewayTunnelConnectionParameter, and returns null after logging any failure. The
 * local forward values come from ConfigManager with built-in defaults, make no network call and
 * finish synchronously despite their Task signatures.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Cloud_Gateway_Assistant.CloudGateway
{
    public class CloudGatewayTunnelManager : CloudGatewayManager
    {
        private const string SqlTunnelEndpoint = "/v3/setup/tunnelInfoSql";
        private const string HttpTunnelEndpoint = "/v3/setup/tunnelInfoHttp";

        // Ruft die SQL-Tunnel-Parameter vom Cloud Gateway ab
        public async Task<CloudGatewayTunnelConnectionParameter> GetSqlTunnelParametersAsync()
        {
            return await GetTunnelParametersAsync(SqlTunnelEndpoint);
        }

        // Ruft die HTTP-Tunnel-Parameter vom Cloud Gateway ab
        public async Task<CloudGatewayTunnelConnectionParameter> GetHttpTunnelParametersAsync()
        {
            return await GetTunnelParametersAsync(HttpTunnelEndpoint);
        }

        public async Task<string> GetHttpTunnelLocalForwardAddress()
        {
            // Only a missing value (null) falls back to 127.0.0.1.
            return ConfigManager.Instance.GetValue("localForwardAddress") ?? "127.0.0.1";
        }

        public async Task<int> GetHttpTunnelLocalForwardPort()
        {
            // Uses 58452 when the key is absent. A configured value that is not a valid int makes
            // int.Parse throw, and because nothing here catches it, the exception surfaces through
            // the returned task.
            return int.Parse(ConfigManager.Instance.GetValue("localForwardPort") ?? "58452");
        }

        /// <summary>
        /// Returns null when the response is missing or unsuccessful or when any step throws, so
        /// callers must check for null.
        /// </summary>
        private async Task<CloudGatewayTunnelConnectionParameter> GetTunnelParametersAsync(string endpoint)
        {
            try
            {
                var response = await MakeRequestAsync(HttpMethod.Get, endpoint);
                if (response != null && response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    // Json.NET matches property names case-insensitively by default. Fields absent
                    // from the body keep their defaults, and a body of null yields a null result
                    // even after a success status.
                    var tunnelParams = JsonConvert.DeserializeObject<CloudGatewayTunnelConnectionParameter>(content);

                    logger.WriteToFile("✅ Erfolgreich Tunnel-Parameter von " + endpoint + " abgerufen.");
                    return tunnelParams;
                }
                else
                {
                    logger.WriteToFile($"❌ Fehler beim Abrufen der Tunnel-Parameter von {endpoint}: {response?.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                logger.WriteToFile("⚠️ Fehler in GetTunnelParametersAsync (" + endpoint + "): " + ex.Message);
            }

            return null;
        }
    }
}
