/*
 * Base class for calling the gateway's web API and for checking and controlling two local Windows
 * services, the tunneling service and the monitor service. The constructor builds one HttpClient
 * per instance with a proxy-aware handler, a base address from config and a bearer API key.
 * MakeRequestAsync adds the consultant number header to each request and turns any exception into
 * a null response, which callers here check. The service methods wrap ServiceController calls, log
 * each step and map failures to false instead of throwing. The restart methods chain a stop, a
 * fixed pause and a start.
 */
using Cloud_Gateway_Assistant.Proxy;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;

namespace Cloud_Gateway_Assistant.CloudGateway
{
    public class CloudGatewayManager
    {
        /// <summary>
        /// Shared with derived classes, which send only through MakeRequestAsync; its default
        /// headers carry the API key on every request.
        /// </summary>
        protected readonly HttpClient httpClient;
        /// <summary>
        /// Fallback used only when the apiBaseUrl config value is null.
        /// </summary>
        protected const string BaseUrl = "https://api.connect-webservices.example";
        private const string ServiceName = "CloudGatewayTunnelingService";
        private const string ServiceNameMonitor = "CloudGatewayMonitorService";

        private readonly ProxyManager proxyManager = new ProxyManager();
        protected readonly Logger logger = new Logger();

        public CloudGatewayManager()
        {
            // Read once at construction, so a changed apiKey in config takes effect only for
            // instances created afterwards.
            var apiKey = ConfigManager.Instance.GetValue("apiKey");

            httpClient = new HttpClient(proxyManager.GetHttpClientHandler())
            {
                BaseAddress = new Uri(ConfigManager.Instance.GetValue("apiBaseUrl") ?? BaseUrl)
            };
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        }

        /// <summary>
        /// Protected method to send request to Cloud Gateway API.
        /// </summary>
        protected async Task<HttpResponseMessage> MakeRequestAsync(HttpMethod method, string endpoint, HttpContent content = null)
        {
            try
            {
                // Read on each call, unlike the API key, so a changed consultant number applies to
                // the next request.
                var consultantNumber = ConfigManager.Instance.GetValue("consultantNumber");
                // Disposing the request also disposes the passed content, so a content object
                // serves a single call.
                using (var request = new HttpRequestMessage(method, endpoint) { Content = content })
                {
                    logger.WriteToFile("Adding Consultant Number: " + consultantNumber);
                    request.Headers.Add("X-PELVELIO-ConsultantNumber", consultantNumber);
                    // Non-success statuses come back as a normal response; only exceptions such as
                    // network failures or timeouts reach the catch.
                    return await httpClient.SendAsync(request);
                }
            }
            catch (Exception ex)
            {
                logger.WriteToFile($"Fehler bei MakeRequestAsync ({method} {endpoint}): {ex.Message}");
                // Callers must check for null as well as for IsSuccessStatusCode.
                return null;
            }
        }

        public bool DoesCloudGatewayServiceExist()
        {
            logger.WriteToFile("Prüfung gestartet: Existiert der Dienst 'Cloud Gateway Connection Service'?");
            // Scans all installed services with a case-insensitive name match instead of opening
            // the service, so a missing service yields false without an exception.
            bool exists = ServiceController.GetServices().Any(s => s.ServiceName.Equals(ServiceName, StringComparison.OrdinalIgnoreCase));
            logger.WriteToFile("Ergebnis: Dienst " + (exists ? "existiert" : "existiert NICHT") + ".");
            return exists;
        }

        public bool IsCloudGatewayServiceRunning()
        {
            logger.WriteToFile("Prüfung gestartet: Läuft der Dienst 'Cloud Gateway Connection Service'?");
            try
            {
                // Constructing the controller does not check the service; reading Status for a
                // missing service throws, and the catch reports that as not running.
                using (var sc = new ServiceController(ServiceName))
                {
                    // Any state other than Running, including StartPending or Paused, counts as
                    // not running.
                    bool isRunning = sc.Status == ServiceControllerStatus.Running;
                    logger.WriteToFile($"Ergebnis: Dienststatus = {sc.Status}");
                    return isRunning;
                }
            }
            catch (Exception ex)
            {
                logger.WriteToFile("FEHLER: Konnte Dienststatus nicht abrufen – " + ex.Message);
                return false;
            }
        }

        public bool DoesCloudGatewayMonitorServiceExist()
        {
            logger.WriteToFile("Prüfung gestartet: Existiert der Dienst 'Cloud Gateway Monitor Service'?");
            // Same check as DoesCloudGatewayServiceExist, for the monitor service name.
            bool exists = ServiceController.GetServices().Any(s => s.ServiceName.Equals(ServiceNameMonitor, StringComparison.OrdinalIgnoreCase));
            logger.WriteToFile("Ergebnis: Dienst " + (exists ? "existiert" : "existiert NICHT") + ".");
            return exists;
        }

        public bool IsCloudGatewayMonitorServiceRunning()
        {
            logger.WriteToFile("Prüfung gestartet: Läuft der Dienst 'Cloud Gateway Monitor Service'?");
            try
            {
                // A missing monitor service ends in the catch and returns false, as in
                // IsCloudGatewayServiceRunning.
                using (var sc = new ServiceController(ServiceNameMonitor))
                {
                    bool isRunning = sc.Status == ServiceControllerStatus.Running;
                    logger.WriteToFile($"Ergebnis: Dienststatus = {sc.Status}");
                    return isRunning;
                }
            }
            catch (Exception ex)
            {
                logger.WriteToFile("FEHLER: Konnte Dienststatus nicht abrufen – " + ex.Message);
                return false;
            }
        }

        public CloudGatewayServiceStatus GetCloudGatewayServiceStatus()
        {
            logger.WriteToFile("Starte komplette Statusprüfung des Cloud Gateway Connection Service...");
            bool exists = DoesCloudGatewayServiceExist();
            // The running query is skipped when the service is absent; for example, exists=false
            // gives running=false after only one service scan.
            bool running = exists && IsCloudGatewayServiceRunning();

            // IsFunctional equals running here, since running can only be true when exists is.
            var status = new CloudGatewayServiceStatus
            {
                ServiceExists = exists,
                ServiceIsRunning = running,
                IsFunctional = exists && running
            };

            logger.WriteToFile($"Statusbericht: Existiert={status.ServiceExists}, Läuft={status.ServiceIsRunning}, Funktional={status.IsFunctional}");
            return status;
        }

        public async Task<bool> SubmitCredentialsAsync(string username, string passwordRsaEncryptedString)
        {
            try
            {
                var requestBody = new
                {
                    userName = username,
                    uPw = passwordRsaEncryptedString
                };

                // The password string is sent exactly as passed in, with no encryption applied
                // here.
                StringContent content = new StringContent(JsonConvert.SerializeObject(requestBody), Encoding.UTF8, "application/json");
                var response = await MakeRequestAsync(HttpMethod.Post, "/v3/setup/submitCredentials", content);

                if (response != null && response.IsSuccessStatusCode)
                {
                    logger.WriteToFile("Credentials erfolgreich übermittelt.");
                    return true;
                }
                logger.WriteToFile($"Fehler beim Übermitteln der Credentials: {response?.StatusCode}");
                return false;
            }
            catch (Exception ex)
            {
                logger.WriteToFile("Fehler bei SubmitCredentialsAsync: " + ex.Message);
                return false;
            }
        }

        public bool StartCloudGatewayService()
        {
            try
            {
                using (var serviceController = new ServiceController(ServiceName))
                {
                    // A service that is already running counts as success without a Start call.
                    if (serviceController.Status == ServiceControllerStatus.Running)
                    {
                        logger.WriteToFile("Dienst läuft bereits.");
                        return true;
                    }

                    logger.WriteToFile("Starte den Cloud Gateway Connection Service...");
                    serviceController.Start();
                    // Blocks the calling thread for up to 30 seconds; if the state is not reached,
                    // WaitForStatus throws a timeout exception and the catch returns false.
                    serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    bool started = serviceController.Status == ServiceControllerStatus.Running;
                    logger.WriteToFile(started ? "Dienst erfolgreich gestartet." : "Fehler: Dienst konnte nicht gestartet werden.");
                    return started;
                }
            }
            catch (Exception ex)
            {
                logger.WriteToFile("Fehler beim Starten des Dienstes: " + ex.Message);
                return false;
            }
        }

        public bool StopCloudGatewayService()
        {
            try
            {
                using (var serviceController = new ServiceController(ServiceName))
                {
                    // An already stopped service counts as success, so restarting a stopped
                    // service just starts it.
                    if (serviceController.Status == ServiceControllerStatus.Stopped)
                    {
                        logger.WriteToFile("Dienst ist bereits gestoppt.");
                        return true;
                    }

                    logger.WriteToFile("Stoppe den Cloud Gateway Connection Service...");
                    serviceController.Stop();
                    // Same 30-second blocking wait as in StartCloudGatewayService.
                    serviceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    bool stopped = serviceController.Status == ServiceControllerStatus.Stopped;
                    logger.WriteToFile(stopped ? "Dienst erfolgreich gestoppt." : "Fehler: Dienst konnte nicht gestoppt werden.");
                    return stopped;
                }
            }
            catch (Exception ex)
            {
                logger.WriteToFile("Fehler beim Stoppen des Dienstes: " + ex.Message);
                return false;
            }
        }

        public bool RestartCloudGatewayService()
        {
            // Used only to send progress messages; the calls below are not awaited, so this method
            // does not wait for them.
            var status = new CloudGatewayStatus();
            logger.WriteToFile("Neustart des Cloud Gateway Connection Service wird durchgeführt...");
            status.SendClientLogEntryAsync("Restarting Cloud Gateway Tunneling Service...");

            // The stop must succeed before a start is tried; a failed stop returns false and
            // leaves the service in whatever state it reached.
            if (!StopCloudGatewayService())
            {
                status.SendClientLogEntryAsync("Cloud Gateway Tunneling Service could not be stopped");
                logger.WriteToFile("Fehler: Dienst konnte nicht gestoppt werden.");
                return false;
            }

            // Fixed 2-second pause between stop and start; with both 30-second waits, the method
            // can block for about 62 seconds.
            System.Threading.Thread.Sleep(2000);

            if (!StartCloudGatewayService())
            {
                logger.WriteToFile("Fehler: Dienst konnte nicht gestartet werden.");
                status.SendClientLogEntryAsync("Cloud Gateway Tunneling Service could not be started");
                return false;
            }

            logger.WriteToFile("Dienst wurde erfolgreich neu gestartet.");
            status.SendClientLogEntryAsync("Cloud Gateway Tunneling Service restarted!");
            return true;
        }

        public bool StartCloudGatewayMonitorService()
        {
            try
            {
                using (var serviceController = new ServiceController(ServiceNameMonitor))
                {
                    // Monitor counterpart of StartCloudGatewayService, with the same 30-second
                    // wait and false on any exception.
                    if (serviceController.Status == ServiceControllerStatus.Running)
                    {
                        logger.WriteToFile("Dienst läuft bereits.");
                        return true;
                    }

                    logger.WriteToFile("Starte den Cloud Gateway Monitor Service...");
                    serviceController.Start();
                    serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    bool started = serviceController.Status == ServiceControllerStatus.Running;
                    logger.WriteToFile(started ? "Dienst erfolgreich gestartet." : "Fehler: Dienst konnte nicht gestartet werden.");
                    return started;
                }
            }
            catch (Exception ex)
            {
                logger.WriteToFile("Fehler beim Starten des Dienstes: " + ex.Message);
                return false;
            }
        }

        public bool StopCloudGatewayMonitorService()
        {
            try
            {
                using (var serviceController = new ServiceController(ServiceNameMonitor))
                {
                    // Monitor counterpart of StopCloudGatewayService; a service that is already
                    // stopped returns true.
                    if (serviceController.Status == ServiceControllerStatus.Stopped)
                    {
                        logger.WriteToFile("Dienst ist bereits gestoppt.");
                        return true;
                    }

                    logger.WriteToFile("Stoppe den Cloud Gateway Monitor Service...");
                    serviceController.Stop();
                    serviceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    bool stopped = serviceController.Status == ServiceControllerStatus.Stopped;
                    logger.WriteToFile(stopped ? "Dienst erfolgreich gestoppt." : "Fehler: Dienst konnte nicht gestoppt werden.");
                    return stopped;
                }
            }
            catch (Exception ex)
            {
                logger.WriteToFile("Fehler beim Stoppen des Dienstes: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Same stop, pause and start sequence as RestartCloudGatewayService, but no client log
        /// entries are sent.
        /// </summary>
        public bool RestartCloudGatewayMonitorService()
        {
            logger.WriteToFile("Neustart des Cloud Gateway Monitor Service wird durchgeführt...");

            if (!StopCloudGatewayMonitorService())
            {
                logger.WriteToFile("Fehler: Dienst konnte nicht gestoppt werden.");
                return false;
            }

            System.Threading.Thread.Sleep(2000);

            if (!StartCloudGatewayMonitorService())
            {
                logger.WriteToFile("Fehler: Dienst konnte nicht gestartet werden.");
                return false;
            }

            logger.WriteToFile("Dienst wurde erfolgreich neu gestartet.");
            return true;
        }
    }

    /// <summary>
    /// Snapshot filled by GetCloudGatewayServiceStatus at the moment of the check.
    /// </summary>
    public class CloudGatewayServiceStatus
    {
        public bool ServiceExists { get; set; }
        public bool ServiceIsRunning { get; set; }
        public bool IsFunctional { get; set; }
    }
}
