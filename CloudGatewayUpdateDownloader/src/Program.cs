/*
 * Checks through CloudGatewayStatus whether an update exists, takes its download URL and saves the
 * file as update.zip beside the running assembly, logging each step. Main creates the static
 * logger and HttpClient and stores the URL in _updateUrl before DownloadUpdateAsync reads all
 * three, so that method relies on Main's call order. Failures are logged and turned into a false
 * result rather than thrown.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Net.Http;
using Cloud_Gateway_Assistant.Proxy;
using Cloud_Gateway_Assistant.CloudGateway;

namespace CloudGatewayUpdateDownloader {
    class Program
    {
        /// <summary>
        /// Built once in Main with the handler from ProxyManager, so the download request goes
        /// through the same proxy setup.
        /// </summary>
        private static HttpClient _httpClient;
        private static Cloud_Gateway_Assistant.Logger _logger;
        /// <summary>
        /// Starts empty so the emptiness checks fail until Main stores a URL.
        /// </summary>
        private static string _updateUrl = "";

        static async Task Main(string[] args)
        {
            // Logger initialisieren
            _logger = new Cloud_Gateway_Assistant.Logger() { appName = "Updater" };
            _logger.WriteToFile("[INFO] Starte Update-Prüfung...");

            // HttpClient initialisieren
            _httpClient = new HttpClient(new ProxyManager().GetHttpClientHandler());
            _logger.WriteToFile("[DEBUG] HttpClient mit Proxy-Handler initialisiert.");

            // Cloud-Gateway-Status prüfen
            var cloudGatewayStatus = new CloudGatewayStatus();

            // When no update is reported, the program ends here without touching the network
            // handler or disk again.
            if (!await cloudGatewayStatus.CheckForUpdateAsync())
            {
                _logger.WriteToFile("[INFO] Kein Update erforderlich.");
                return;
            }

            // The URL is fetched only after the check returned true.
            _updateUrl = cloudGatewayStatus.GetUpdateUrl();
            if (string.IsNullOrEmpty(_updateUrl))
            {
                _logger.WriteToFile("[ERROR] Kein gültiger Download-Link gefunden.");
                return;
            }

            _logger.WriteToFile("[INFO] Update verfügbar. Download-Link: " + _updateUrl);

            // Update herunterladen
            bool success = await DownloadUpdateAsync();

            if (success)
            {
                _logger.WriteToFile("[SUCCESS] Update erfolgreich heruntergeladen.");
            }
            else
            {
                _logger.WriteToFile("[ERROR] Fehler beim Herunterladen des Updates.");
            }
        }

        private static async Task<bool> DownloadUpdateAsync()
        {
            // Repeats Main's check so a call made before the URL is set returns false instead of
            // requesting an empty address.
            if (string.IsNullOrEmpty(_updateUrl))
            {
                _logger.WriteToFile("[ERROR] Keine gültige Update-URL vorhanden.");
                return false;
            }

            try
            {
                // The file lands in the assembly's folder, not the current working directory.
                string exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string filePath = Path.Combine(exeDir, "update.zip");

                _logger.WriteToFile("[DEBUG] Speicherort des Updates: " + filePath);

                // Datei herunterladen
                using (HttpResponseMessage response = await _httpClient.GetAsync(_updateUrl))
                {
                    _logger.WriteToFile($"[DEBUG] HTTP Response Code (Download): {response.StatusCode}");
                    // Throws HttpRequestException on a non-success status before the file is
                    // opened, so an existing update.zip stays untouched.
                    response.EnsureSuccessStatusCode();
                    // FileMode.Create truncates any earlier update.zip; FileShare.None blocks
                    // other access while writing.
                    using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        await response.Content.CopyToAsync(fs);
                    }
                }

                _logger.WriteToFile("[INFO] Update erfolgreich heruntergeladen.");
                return true;
            }
            catch (HttpRequestException httpEx)
            {
                _logger.WriteToFile("[ERROR] Netzwerkfehler beim Download: " + httpEx.Message);
            }
            catch (IOException ioEx)
            {
                _logger.WriteToFile("[ERROR] Fehler beim Speichern der Datei: " + ioEx.Message);
            }
            catch (Exception ex)
            {
                _logger.WriteToFile("[ERROR] Fehler beim Herunterladen des Updates: " + ex.Message);
            }

            return false;
        }
    }
}
