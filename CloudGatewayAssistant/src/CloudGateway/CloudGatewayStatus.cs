/*
 * Talks to the Cloud Gateway setup API for the local machine, using the MakeRequestAsync helper
 * and the logger inherited from CloudGatewayManager. It runs a connection test, asks whether a
 * DATEVconnect restart is requested, checks for updates, reports the app version and posts client
 * log entries. Each network call wraps its request and parsing in try/catch and turns failures
 * into a plain result, such as a fallback code, false or nothing, instead of throwing.
 * CheckForUpdateAsync is the only writer of the shared download link, so GetUpdateUrl only has
 * something useful after a check has run.
 */
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cloud_Gateway_Assistant.CloudGateway
{
    public class CloudGatewayStatus : CloudGatewayManager
    {
        /// <summary>
        /// Download link from the latest check that got HTTP 200. It starts empty. A 204 or an
        /// error keeps the previous value, and a 200 without downloadLink sets it to null.
        /// </summary>
        private string _updateUrl = ""; // 🔹 Speichert den neuesten Update-Link

        /// <summary>
        /// Logs to the gateway without waiting for an outcome. The body is {message, source}, with
        /// source set to this machine's name. The response is ignored and every exception is
        /// swallowed, so callers never learn whether the entry arrived.
        /// </summary>
        public async Task SendClientLogEntryAsync(string messageToSend)
        {
            try
            {
                var jsonPayload = JsonConvert.SerializeObject(new
                {
                    message = messageToSend,
                    source = System.Environment.MachineName
                });

                // The using declaration disposes the content when the method ends, after the
                // awaited request has finished with it.
                using var content = new StringContent(jsonPayload, System.Text.Encoding.UTF8, "application/json");
                await MakeRequestAsync(HttpMethod.Post, "/v3/setup/clientLogEntry", content);
            }
            catch (System.Exception)
            {
            }
        }


        /// <summary>
        /// Runs the gateway connection test. A failed request maps to its HTTP status, or to 500
        /// when there is no response. A cancelled task maps to 408 and any other exception to 500.
        /// On success the code comes from the response body, not from the HTTP status.
        /// </summary>
        public async Task<CloudGatewayStatusResponse> GetStatusAsync()
        {
            logger.WriteToFile("Starting Cloud Gateway Status Check");

            try
            {
                var response = await MakeRequestAsync(HttpMethod.Get, "/v3/setup/connectionTest");

                // The error body is only logged here, so callers see just the code and a fixed
                // message.
                if (response == null || !response.IsSuccessStatusCode)
                {
                    string error = response != null
                        ? await response.Content.ReadAsStringAsync()
                        : "Keine Antwort";
                    logger.WriteToFile($"❌ Fehler bei GET /v3/setup/connectionTest: {error}");

                    // HttpCode mirrors the transport status, so a server reply of 503 gives 503,
                    // and it falls back to 500 when no response object exists.
                    return new CloudGatewayStatusResponse
                    {
                        HttpCode = (int)(response?.StatusCode ?? System.Net.HttpStatusCode.InternalServerError),
                        StatusMessage = "❌ Cloud Gateway Dienst nicht erreichbar"
                    };
                }

                var content = await response.Content.ReadAsStringAsync();
                // The code is the body's http_code field. For example, an HTTP 200 whose body
                // holds {"http_code": 404} yields 404 and the matching text from GetStatusMessage.
                dynamic result = JObject.Parse(content);
                int httpCode = result.http_code;

                logger.WriteToFile($"✅ Cloud Gateway Status: HTTP {httpCode}");

                return new CloudGatewayStatusResponse
                {
                    HttpCode = httpCode,
                    StatusMessage = GetStatusMessage(httpCode)
                };
            }
            catch (TaskCanceledException)
            {
                // TaskCanceledException is caught before the general Exception, so a cancelled
                // request reports 408 rather than 500.
                logger.WriteToFile("❌ Timeout: Die Anfrage hat länger als 10 Sekunden gedauert.");
                return new CloudGatewayStatusResponse
                {
                    HttpCode = 408,
                    StatusMessage = "❌ Timeout: Keine Antwort vom Cloud Gateway"
                };
            }
            catch (System.Exception ex)
            {
                logger.WriteToFile($"❌ Fehler bei GetStatusAsync: {ex.Message}");
                return new CloudGatewayStatusResponse
                {
                    HttpCode = 500,
                    StatusMessage = "❌ Client interner Fehler bei HTTP Request"
                };
            }
        }
        /// <summary>
        /// Unlike GetStatusAsync, HttpCode here is the real HTTP status, and the flag comes from
        /// the body's restart field. Every failure path returns restart = false, so a caller that
        /// acts on the flag restarts only on an explicit answer.
        /// </summary>
        public async Task<CloudGatewayDATEVconnectRestartRequestResponse> GetDATEVconnectRestartRequestAsync()
        {
            logger.WriteToFile("Starting Cloud Gateway DATEVconnect Request Check");

            try
            {
                var response = await MakeRequestAsync(HttpMethod.Get, "/v3/setup/restartDATEVconnect");

                if (response == null || !response.IsSuccessStatusCode)
                {
                    string error = response != null
                        ? await response.Content.ReadAsStringAsync()
                        : "Keine Antwort";
                    logger.WriteToFile($"❌ Fehler bei GET /v3/setup/restartDATEVconnect: {error}");

                    return new CloudGatewayDATEVconnectRestartRequestResponse
                    {
                        HttpCode = (int)(response?.StatusCode ?? System.Net.HttpStatusCode.InternalServerError),
                        restart = false
                    };
                }

                var content = await response.Content.ReadAsStringAsync();
                dynamic result = JObject.Parse(content);
                int httpCode = (int)response.StatusCode;

                logger.WriteToFile($"✅ Cloud Gateway DATEVconnect Restart Request: HTTP {httpCode}");

                return new CloudGatewayDATEVconnectRestartRequestResponse
                {
                    HttpCode = httpCode,
                    restart = result.restart
                };
            }
            catch (TaskCanceledException)
            {
                logger.WriteToFile("❌ Timeout: Die Anfrage hat länger als 10 Sekunden gedauert.");
                return new CloudGatewayDATEVconnectRestartRequestResponse
                {
                    HttpCode = 408,
                    restart = false
                };
            }
            catch (System.Exception ex)
            {
                logger.WriteToFile($"❌ Fehler bei GetDATEVconnectRestartRequest: {ex.Message}");
                return new CloudGatewayDATEVconnectRestartRequestResponse
                {
                    HttpCode = 500,
                    restart = false
                };
            }
        }
        /// <summary>
        /// Posts the current version to checkForUpdates. It returns true only when the server
        /// answers 200 with a non-empty downloadLink, which it stores for GetUpdateUrl. A 204 means
        /// no update. Any other status, a parse error or an exception also yields false.
        /// </summary>
        public async Task<bool> CheckForUpdateAsync()
        {
            try
            {
                // Unlike SendVersionStatusAsync, this method sends the version even when it is
                // empty.
                string appVersion = GetApplicationVersion();
                logger.WriteToFile("[DEBUG] Aktuelle Version: " + appVersion);

                // **JSON-Body erstellen**
                var jsonPayload = JsonConvert.SerializeObject(new
                {
                    version = appVersion
                });
                var content = new StringContent(jsonPayload, System.Text.Encoding.UTF8, "application/json");

                logger.WriteToFile("[DEBUG] Sende Anfrage an Server mit Body: " + jsonPayload);

                // **Post-Request mit Version**
                var response = await MakeRequestAsync(HttpMethod.Post, "/v3/setup/checkForUpdates", content);
                logger.WriteToFile($"[DEBUG] HTTP Response Code: {response.StatusCode}");

                if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
                {
                    logger.WriteToFile("[INFO] Server meldet: Kein Update erforderlich.");
                    return false;
                }

                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    string responseBody = await response.Content.ReadAsStringAsync();
                    logger.WriteToFile("[DEBUG] Server Response: " + responseBody);

                    var jsonResponse = JObject.Parse(responseBody);
                    // The null-conditional stores null for a missing downloadLink instead of
                    // throwing, and it overwrites any link from an earlier check.
                    _updateUrl = jsonResponse["downloadLink"]?.ToString();

                    if (!string.IsNullOrEmpty(_updateUrl))
                    {
                        logger.WriteToFile("[INFO] Update-Download-Link gefunden: " + _updateUrl);
                        return true;
                    }
                    else
                    {
                        logger.WriteToFile("[ERROR] Keine Download-URL im Server-Response gefunden.");
                    }
                }
            }
            catch (System.Net.Http.HttpRequestException httpEx)
            {
                logger.WriteToFile($"[ERROR] Netzwerkfehler beim Update-Check: {httpEx.Message}");
            }
            catch (TaskCanceledException)
            {
                logger.WriteToFile($"[ERROR] Timeout: Die Anfrage hat zu lange gedauert.");
            }
            catch (System.Exception ex)
            {
                logger.WriteToFile($"[ERROR] Fehler beim Update-Check: {ex.Message}");
            }

            // Reached after a 200 without a link, after any status other than 200 or 204, and
            // after any caught exception.
            return false;
        }
        /// <summary>
        /// Sends a version status update to the Cloud Gateway.
        /// </summary>
        /// <returns>Task representing the asynchronous operation.</returns>
        public async Task<bool> SendVersionStatusAsync()
        {
            // Returns true only for a success status. No version, no response, an error status, a
            // cancelled task or any exception all give false, and each case logs its reason.
            logger.WriteToFile("Sending version info to Cloud Gateway...");

            try
            {
                string appVersion = GetApplicationVersion();
                // An empty string comes only from an exception while reading the assembly name; a
                // missing version arrives as "0.0.0" and is still sent.
                if (string.IsNullOrEmpty(appVersion))
                {
                    logger.WriteToFile("❌ Konnte keine Version aus der Assembly ermitteln.");
                    return false;
                }

                // **JSON-Body erstellen**
                var jsonPayload = JsonConvert.SerializeObject(new
                {
                    version = appVersion
                });
                var content = new StringContent(jsonPayload, System.Text.Encoding.UTF8, "application/json");

                // **POST-Request**
                var response = await MakeRequestAsync(HttpMethod.Post, "/v3/setup/status", content);

                if (response == null || !response.IsSuccessStatusCode)
                {
                    string error = response != null
                        ? await response.Content.ReadAsStringAsync()
                        : "Keine Antwort";
                    logger.WriteToFile($"❌ Fehler bei POST /v3/setup/status: {error}");
                    return false;
                }

                logger.WriteToFile("✅ Version erfolgreich an Cloud Gateway gesendet.");
                return true;
            }
            catch (TaskCanceledException)
            {
                logger.WriteToFile("❌ Timeout: Die Anfrage hat länger als 10 Sekunden gedauert.");
                return false;
            }
            catch (System.Exception ex)
            {
                logger.WriteToFile("❌ Fehler bei SendVersionStatusAsync: " + ex.Message);
                return false;
            }
        }






        private string GetApplicationVersion()
        {
            try
            {
                return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
            }
            catch (System.Exception ex)
            {
                logger.WriteToFile("❌ Fehler beim Ermitteln der Version: " + ex.Message);
                return string.Empty;
            }
        }


        /// <summary>
        /// Gets the status message based on the HTTP result code.
        /// </summary>
        /// <param name="httpCode">HTTP result code from the response.</param>
        /// <returns>Status message corresponding to the HTTP code.</returns>
        private string GetStatusMessage(int httpCode)
        {
            // Only 200 and 404 get their own texts. Any other code gets the generic ping/echo
            // failure text. It is called only after a successful response, with the code taken
            // from the body.
            switch (httpCode)
            {
                case 200:
                    return "✅ DATEVconnect erfolgreich über die Cloud erreichbar";
                case 404:
                    return "⚠️ Beraternummer existiert nicht in der Pelvelio-Cloud";
                default:
                    return "❌ Ping / Echo Test nicht erfolgreich";
            }
        }
        /// <summary>
        /// Returns whatever the last CheckForUpdateAsync stored. It is only reliable after that
        /// method returned true; otherwise the value may be empty, null or from an older check.
        /// </summary>
        public string GetUpdateUrl()
        {
            return _updateUrl;
        }
    }
}
