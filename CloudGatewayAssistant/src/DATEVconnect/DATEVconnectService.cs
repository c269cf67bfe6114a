/*
 * Checks and manages a local Windows service and the HTTPS server behind it. Host and port come
 * from ConfigManager on every call via GetEndpointFromConfig. Every HTTP method builds a fresh
 * NTLM handler and HttpClient through CreateHandlerWithNtlm, so no connection state is shared
 * between calls. IsDATEVconnectFunctional combines the service lookup, the service status and the
 * echo request into a DATEVconnectStatus. The identity methods read groups and users as XML,
 * create a user by posting JSON, and check the caller's entitlements. Most failures are logged and
 * mapped to false or null, while the two lookups that return strings show a message box on
 * exceptions.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace Cloud_Gateway_Assistant.DATEVconnect
{
    /// <summary>
    /// Informationen zum lokalen DATEVconnect-Dienst:
    /// - Existiert?
    /// - Läuft der Dienst?
    /// - Antwortet der DATEVconnect-API-Echo-Endpunkt erfolgreich (HTTP 200)?
    /// </summary>
    public class DATEVconnectService
    {
        private const string ServiceName = "Datev.Connect.Server";
        private readonly Logger _logger = new Logger();

        /// <summary>
        /// Ermittelt Host und Port des DATEVconnect-Servers aus der Datenbank-Konfiguration.
        /// Unterstützt auch vollständige URLs (z. B. http://localhost:58452/ oder https://localhost:58452)
        /// sowie reine Host/Port-Angaben.
        /// </summary>
        private (string host, int port) GetEndpointFromConfig()
        {
            // Both settings are read on every call, so a changed configuration takes effect with
            // the next request without restarting anything.
            var address = ConfigManager.Instance.GetValue("localForwardAddress");
            var portStr = ConfigManager.Instance.GetValue("localForwardPort");

            // Standardwerte
            string host = string.IsNullOrWhiteSpace(address) ? "localhost" : address.Trim();

            // Falls die Adresse als URL hinterlegt ist, extrahiere Host und ggf. Port
            if (host.Contains("://", StringComparison.OrdinalIgnoreCase)
                && Uri.TryCreate(host, UriKind.Absolute, out var parsed)
                && !string.IsNullOrWhiteSpace(parsed.Host))
            {
                host = parsed.Host;
                if (!parsed.IsDefaultPort || string.IsNullOrWhiteSpace(portStr))
                    portStr = parsed.Port.ToString(); // Port aus URL hat Vorrang, ihr Standardport nur ohne eigene Port-Angabe
            }

            int port = 58452; // Fallback-Port
            if (!string.IsNullOrWhiteSpace(portStr)
                && int.TryParse(portStr.Trim(), out var parsedPort)
                && parsedPort >= 1 && parsedPort <= 65535)
            {
                port = parsedPort;
            }

            return (host, port);
        }

        /// <summary>
        /// Erzeugt die Basis-URI des DATEVconnect-Servers.
        /// </summary>
        private Uri GetBaseUri()
        {
            var (host, port) = GetEndpointFromConfig();
            // The scheme is always https, so a scheme given in the configured address only matters
            // for extracting host and default port above.
            return new Uri($"https://{host}:{port}");
        }

        /// <summary>
        /// Erzeugt die Echo-URI relativ zur Basis-Uri.
        /// </summary>
        private Uri GetEchoUri()
        {
            return new Uri(GetBaseUri(), "/datev/api/diagnostics/v1/echo");
        }
        
        /// <summary>
        /// Erzeugt einen HttpClientHandler, der NTLM-Authentifizierung für den Host in <paramref name="baseUri"/> bereitstellt.
        /// Dies entspricht der .NET-Framework-Variante (CredentialCache + UseDefaultCredentials = false),
        /// funktioniert aber auch unter .NET 8.
        /// </summary>
        private HttpClientHandler CreateHandlerWithNtlm(Uri baseUri)
        {
            // Wichtig: Authentifizierung NUR für diesen spezifischen Host/Prefix bereitstellen.
            var credCache = new CredentialCache
            {
                // Authentifizierungs-Schema heißt unter .NET weiterhin "NTLM"
                { baseUri, "NTLM", CredentialCache.DefaultNetworkCredentials }
            };

            // With UseDefaultCredentials off, credentials come only from the cache above, which
            // offers them solely for the NTLM scheme and URIs under baseUri; UseProxy off sends
            // requests straight to the configured host.
            var handler = new HttpClientHandler
            {
                Credentials = credCache,
                UseDefaultCredentials = false,
                UseProxy = false,
				
				// Das Serverzertifikat muss gültig und dem Rechner vertrauenswürdig sein; der Callback protokolliert das Ergebnis.
                ClientCertificateOptions = ClientCertificateOption.Manual,
				
            };
			
			// Runs for each TLS handshake, logs subject and policy errors, and accepts the
			// certificate only when there are none. A rejected certificate makes the request fail
			// with an HttpRequestException whose inner exception is an AuthenticationException.
			handler.ServerCertificateCustomValidationCallback = (_, cert, chain, errors) =>
				{
					_logger.WriteToFile($"TLS-Zertifikatsprüfung: Subject={cert?.Subject}, Errors={errors}");
					return errors == SslPolicyErrors.None;
				};

            return handler;
        }

        /// <summary>
        /// Prüft die Echo-API (GET /datev/api/diagnostics/v1/echo) und liefert true bei HTTP 200.
        /// </summary>
        public async Task<bool> IsDATEVconnectEchoCallSuccessful()
        {
            _logger.WriteToFile("Starte HTTP-Überprüfung für DATEVconnect...");

            // Both URIs are built outside the try block, so a configuration that produces an
            // invalid URI throws UriFormatException to the caller instead of returning false.
            var baseUri = GetBaseUri();
            var echoUri = GetEchoUri();

            try
            {
                using var handler = CreateHandlerWithNtlm(baseUri);
                // A new handler and client per call keep each check independent. After 10 seconds
                // the request is cancelled with a TaskCanceledException, which lands in the
                // general catch below.
                using var client = new HttpClient(handler)
                {
                    Timeout = TimeSpan.FromSeconds(10)
                };

                _logger.WriteToFile($"BaseUri: {baseUri}");
                _logger.WriteToFile($"EchoUri: {echoUri}");
                _logger.WriteToFile("Sende HTTP-Request...");

                using var response = await client.GetAsync(echoUri);
                // Any 2xx status counts as success, not only 200.
                var success = response.IsSuccessStatusCode;
                _logger.WriteToFile($"HTTP-Response erhalten – StatusCode: {(int)response.StatusCode} ({response.StatusCode}) – Erfolg: {success}");

                return success;
            }
            catch (HttpRequestException httpEx)
            {
                // The catch blocks run from most specific to most general; each logs the full
                // exception text and then its chain of nested causes, and all of them map to
                // false.
                _logger.WriteToFile("HttpRequestException: " + httpEx);
                LogInnerExceptions(httpEx);
                return false;
            }
            catch (System.Security.Authentication.AuthenticationException authEx)
            {
                _logger.WriteToFile("AuthenticationException: " + authEx);
                LogInnerExceptions(authEx);
                return false;
            }
            catch (Exception ex)
            {
                _logger.WriteToFile("Allgemeine Exception: " + ex);
                LogInnerExceptions(ex);
                return false;
            }
        }

        /// <summary>
        /// Follows only the InnerException chain, because the outer exception is logged by the
        /// caller. For an exception wrapping two nested causes it writes Level 1 and Level 2, each
        /// with type name, message and full text.
        /// </summary>
        private void LogInnerExceptions(Exception ex)
        {
            int level = 0;
            var inner = ex.InnerException;
            while (inner != null)
            {
                level++;
                _logger.WriteToFile($"InnerException Level {level}: {inner.GetType().FullName}");
                _logger.WriteToFile(inner.Message);
                _logger.WriteToFile(inner.ToString());
                inner = inner.InnerException;
            }
        }

        /// <summary>
        /// Gibt true zurück, wenn der Dienst "Datev.Connect.Server" auf der lokalen Maschine registriert ist.
        /// Praktische Heuristik: "Erreichbarkeit" ohne Dienststatus.
        /// </summary>
        public bool DoesDATEVconnectServiceExist()
        {
            _logger.WriteToFile("Prüfung gestartet: Existiert der Dienst DATEVconnect?");

            // Enumerates the installed services and compares names case-insensitively. There is no
            // try block, so an enumeration failure propagates to the caller, including
            // IsDATEVconnectFunctional.
            bool exists = ServiceController.GetServices()
                                           .Any(s => s.ServiceName.Equals(ServiceName, StringComparison.OrdinalIgnoreCase));

            _logger.WriteToFile("Ergebnis: Dienst " + (exists ? "existiert" : "existiert NICHT") + ".");
            return exists;
        }

        /// <summary>
        /// Gibt true zurück, wenn der Dienst aktuell läuft.
        /// </summary>
        public bool IsDATEVconnectServiceRunning()
        {
            _logger.WriteToFile("Prüfung gestartet: Läuft der Dienst DATEVconnect?");

            try
            {
                // Reading Status for a service that is not installed throws, which ends in the
                // catch and yields false; every state other than Running, such as StartPending,
                // also yields false.
                using (var sc = new ServiceController(ServiceName))
                {
                    bool running = sc.Status == ServiceControllerStatus.Running;
                    _logger.WriteToFile($"Ergebnis: Dienststatus = {sc.Status}");
                    return running;
                }
            }
            catch (Exception ex)
            {
                _logger.WriteToFile("FEHLER: Konnte Dienststatus nicht abrufen – " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Führt die Gesamtprüfung durch:
        /// - Dienst existiert?
        /// - Dienst aktiv?
        /// - Echo-API erfolgreich (200)?
        /// </summary>
        public async Task<DATEVconnectStatus> IsDATEVconnectFunctional()
        {
            _logger.WriteToFile("Starte komplette DATEVconnect-Statusprüfung...");

            bool serviceExists = DoesDATEVconnectServiceExist();
            // The && skips the status query when the service is missing, leaving ServiceIsRunning
            // false.
            bool serviceRunning = serviceExists && IsDATEVconnectServiceRunning();
            // The echo request runs regardless of the service results, and IsFunctional below
            // takes only its value. A reachable server therefore counts as functional even when no
            // local service is found, for instance when the configured host is another machine.
            bool echoCallSuccessful = await IsDATEVconnectEchoCallSuccessful();

            var status = new DATEVconnectStatus
            {
                ServiceExists = serviceExists,
                ServiceIsRunning = serviceRunning,
                EchoCallSuccess = echoCallSuccessful,
                IsFunctional = echoCallSuccessful
            };

            _logger.WriteToFile($"Statusbericht: Existiert={status.ServiceExists}, Läuft={status.ServiceIsRunning}, EchoSuccess={status.EchoCallSuccess}, Funktional={status.IsFunctional}");
            return status;
        }

        /// <summary>
        /// Startet den DATEVconnect Service erneut (Stop + Start).
        /// </summary>
        /// <returns>true bei Erfolg, false bei Fehler</returns>
        public bool RestartDATEVconnectService()
        {
            _logger.WriteToFile("Starte Neustart des DATEVconnect Services...");

            try
            {
                using (var sc = new ServiceController(ServiceName))
                {
                    // Falls Dienst läuft: stoppen
                    if (sc.Status != ServiceControllerStatus.Stopped)
                    {
                        // Any status other than Stopped, including pending ones, triggers Stop.
                        // WaitForStatus throws a System.ServiceProcess.TimeoutException after 30
                        // seconds, which ends in the catch and returns false before Start is
                        // attempted.
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }

                    // Dienst starten
                    sc.Start();
                    // Start runs only once the service is confirmed stopped, and the whole method
                    // can block the calling thread for up to 60 seconds.
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                }

                _logger.WriteToFile("DATEVconnect Service wurde erfolgreich neu gestartet.");
                return true;
            }
            catch (Exception ex)
            {
                _logger.WriteToFile("FEHLER: Neustart des DATEVconnect Services fehlgeschlagen – " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Lädt alle verfügbaren DATEV Gruppen vom DATEVconnect-Server und gibt die GroupID der Gruppe "Alle Freigaben" zurück.
        /// </summary>
        public string GetDATEVAlleFreigabenGroup()
        {
            try
            {
                var baseUri = GetBaseUri();

                using (var handler = CreateHandlerWithNtlm(baseUri))
                using (var cli = new HttpClient(handler))
                {
                    cli.BaseAddress = baseUri;
                    cli.Timeout = TimeSpan.FromSeconds(10);
                    
                    //Wir wollen nur XML Ausgaben 
                    cli.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/xml"));

                    // The relative path has no leading slash and resolves against BaseAddress;
                    // .Result blocks until the response arrives and wraps failures in an
                    // AggregateException that is caught below.
                    var response = cli.GetAsync("datev/api/iam/v1/Groups").Result;
                    var content = response.Content.ReadAsStringAsync().Result;

                    // Any status other than 200 skips parsing and returns null without a message
                    // box.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        var doc = new XmlDocument();
                        doc.LoadXml(content);
                        // Walks the root's children for the resources element and treats each of
                        // its children as a group. For the first group whose display_name matches
                        // the literal case-insensitively, it scans that group's children again for
                        // Id; a matching group without Id moves on to the next group.
                        foreach (XmlNode nodeScimListResponse in doc.DocumentElement.ChildNodes)
                        {
                            if (string.Compare(nodeScimListResponse.Name, "resources", true) == 0)
                            {
                                foreach (XmlNode nodeGroup in nodeScimListResponse.ChildNodes)
                                {
                                    foreach (XmlNode nodeResource in nodeGroup.ChildNodes)
                                    {
                                        if (string.Compare(nodeResource.Name, "display_name", true) == 0)
                                        {
                                            if (string.Compare(nodeResource.InnerText, "Alle Freigaben", true) == 0)
                                            {
                                                foreach (XmlNode nodeGroupId in nodeGroup.ChildNodes)
                                                {
                                                    if (string.Compare(nodeGroupId.Name, "Id", true) == 0)
                                                    {
                                                        // Returns the first matching group's Id; later
                                                        // groups with the same display name are never
                                                        // checked.
                                                        return nodeGroupId.InnerText;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are reported in a modal message box instead of the log, and the
                // method returns null, the same value as for a missing group.
                MessageBox.Show("Es ist ein Fehler beim Abruf der DATEV Gruppen aufgetreten: " + ex.Message);
            }
            return null;
        }
        /// <summary>
        /// Fügt einen Benutzer zum DATEVconnect-Server hinzu.
        /// </summary>
        /// <param name="groupId">Die ID der Gruppe, zu der der Benutzer hinzugefügt werden soll.</param>
        /// <param name="userSid">Die SID des hinzuzufügenden Benutzers.</param>
        /// <returns>true, wenn der Benutzer hinzugefügt wurde, false bei Fehlern.</returns>
        public bool AddDATEVUserToDATEVconnect(string groupId, string userSid, string cloudGatewayServiceUsername)
        {
            try
            {
                HttpContent content;
                // The two bodies differ only in the groups array. A null groupId, which
                // GetDATEVAlleFreigabenGroup returns when no group matches, creates the user
                // without any group membership.
                if (groupId == null)
                    content = new StringContent(
                        $@"{{""name"": {{""given_name"": ""Cloud"",""family_name"": ""Gateway""}},""display_name"": ""{cloudGatewayServiceUsername}"",""active"": true,""entitlements"": [""IamUser""],""urn:ietf:params:scim:schemas:extension:datev:2.0:user"": {{""valid_from"":""2023-03-09T00:00:00.000"",""valid_to"": ""2099-03-02T00:00:00.000"",""initials"": ""CG"",""linked_windows_identity"": {{""value"": ""{userSid}""}}}}}}",
                        Encoding.UTF8,
                        "application/json");
                else
                    content = new StringContent(
                        $@"{{""name"": {{""given_name"": ""Cloud"",""family_name"": ""Gateway""}},""display_name"": ""{cloudGatewayServiceUsername}"",""active"": true,""groups"": [{{""value"": ""{groupId}""}}],""entitlements"": [""IamUser""],""urn:ietf:params:scim:schemas:extension:datev:2.0:user"": {{""valid_from"":""2023-03-09T00:00:00.000"",""valid_to"": ""2099-03-02T00:00:00.000"",""initials"": ""CG"",""linked_windows_identity"": {{""value"": ""{userSid}""}}}}}}",
                        Encoding.UTF8,
                        "application/json");

                var baseUri = GetBaseUri();

                using (var handler = CreateHandlerWithNtlm(baseUri))
                using (var cli = new HttpClient(handler))
                {
                    cli.BaseAddress = baseUri;
                    cli.Timeout = TimeSpan.FromSeconds(10);

                    // Accept is JSON here because the error body is read with JObject below,
                    // unlike the XML lookups.
                    cli.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    var response = cli.PostAsync("datev/api/iam/v1/Users", content).Result;
                    var responseContent = response.Content.ReadAsStringAsync().Result;

                    
                    // Only 204 counts as direct success; any other status, including other 2xx
                    // codes, falls through to the error check.
                    if (response.StatusCode == HttpStatusCode.NoContent)
                        return true;
                    
                    // Benutzerkonto bereits vorhanden sollte nicht gekapert werden.
                    JObject root = JObject.Parse(responseContent);
                    // The body must be a JSON object; anything else makes JObject.Parse throw,
                    // which ends in the catch and returns false.
                    var error = root["error"];

                    // The one error code compared here is logged and treated as success; any other
                    // error value, or a missing error field, reaches the throw below.
                    if (error?.ToString() == "IDM02019")
                    {
                        _logger.WriteToFile("INFO: Das Benutzerkonto ist bereits mit einem anderen DATEV-Benutzer verknüpft. Vorgang als erfolgreich betrachtet.");
                        return true;
                    }
                    // Throwing with the full response body puts that body into the log line of the
                    // catch, which then returns false.
                    throw new Exception("DATEV API-Fehler: " + responseContent);
                }
            }
            catch (Exception ex)
            {
                _logger.WriteToFile("FEHLER: " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Sucht den Benutzer mit dem angegebenen Anzeigenamen auf dem DATEVconnect-Server.
        /// </summary>
        /// <returns>Benutzer-ID (Id) oder null, falls nicht gefunden</returns>
        public string GetCloudGatewayUserInDATEV(string cloudGatewayServiceUsername)
        {
            try
            {
                var baseUri = GetBaseUri();

                using (var handler = CreateHandlerWithNtlm(baseUri))
                using (var cli = new HttpClient(handler))
                {
                    cli.BaseAddress = baseUri;
                    cli.Timeout = TimeSpan.FromSeconds(10);

                    //Wir wollen nur XML Ausgaben 
                    cli.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/xml"));

                    var response = cli.GetAsync("datev/api/iam/v1/Users").Result;
                    var content = response.Content.ReadAsStringAsync().Result;

                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        var doc = new XmlDocument();
                        doc.LoadXml(content);
                        foreach (XmlNode nodeScimListResponse in doc.DocumentElement.ChildNodes)
                        {
                            if (string.Compare(nodeScimListResponse.Name, "resources", true) == 0)
                            {
                                foreach (XmlNode nodeUser in nodeScimListResponse.ChildNodes)
                                {
                                    // userId is reset per user and set when its Id element is
                                    // visited. The match below therefore returns the right Id only
                                    // when Id precedes display_name; otherwise the first matching
                                    // user returns null at once.
                                    string userId = null;
                                    foreach (XmlNode nodeResource in nodeUser.ChildNodes)
                                    {
                                        if (string.Compare(nodeResource.Name, "Id", true) == 0)
                                        {
                                            userId = nodeResource.InnerText;
                                        }

                                        if (string.Compare(nodeResource.Name, "display_name", true) == 0)
                                        {
                                            if (string.Compare(nodeResource.InnerText, cloudGatewayServiceUsername,
                                                    true) == 0)
                                            {
                                                // The first user whose display name equals
                                                // cloudGatewayServiceUsername case-insensitively
                                                // decides the result.
                                                return userId;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // As in the group lookup, an exception shows a message box and the method returns
                // null, which looks the same as user not found.
                MessageBox.Show("Es ist ein Fehler beim Abruf der DATEV Benutzer aufgetreten: " + ex.Message);
            }
            return null;
        }
        /// <summary>
        /// Prüft, ob das aktuelle Benutzerkonto über die Berechtigung verfügt, sich für die Einrichtungsautomatisierung zu verbinden
        /// </summary>
        public async Task<bool> CanCurrentUserWriteIdentityAndAccessManagement()
        {
          // Unlike the group and user lookups, this method awaits its calls and never shows a
          // message box; any failure, including a non-success status, is logged and yields false.
          try
                {
                    var baseUri = GetBaseUri();

                    using (var handler = CreateHandlerWithNtlm(baseUri))
                    using (var httpClient = new HttpClient(handler))
                    {
                        httpClient.BaseAddress = baseUri;

                        httpClient.Timeout = TimeSpan.FromSeconds(10);
                        // XML is requested because ParseEntitlements evaluates a
                        // namespace-qualified XPath over the body.
                        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/xml"));

                        _logger.WriteToFile("Abruf des eingeloggten Benutzers über DATEV API...");

                        var response = await httpClient.GetAsync("datev/api/iam/v1/users/me");
                        if (!response.IsSuccessStatusCode)
                        {
                            _logger.WriteToFile($"Fehler beim Abrufen des Benutzers: {response.StatusCode}");
                            return false;
                        }

                        var content = await response.Content.ReadAsStringAsync();
                        return ParseEntitlements(content);
                    }
                }
                catch (Exception ex)
                {
                    _logger.WriteToFile("Fehler beim Abruf der Berechtigungen: " + ex.Message);
                    return false;
                }
        }

        private bool ParseEntitlements(string xmlResponse)
        {
            try
            {
                var xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(xmlResponse);

                var namespaceManager = new XmlNamespaceManager(xmlDoc.NameTable);
                // The prefixes map to the data contract and array serialization namespaces of the
                // response; if the response uses other namespaces, the XPath matches nothing and
                // the result is false.
                namespaceManager.AddNamespace("d", "http://schemas.datacontract.org/2004/07/Datev.Security.Scim.Connect.Contracts");
                namespaceManager.AddNamespace("d2p1", "http://schemas.microsoft.com/2003/10/Serialization/Arrays");

                // The // axis finds entitlements elements at any depth, and each string child is
                // one entitlement name.
                var entitlementNodes = xmlDoc.SelectNodes("//d:entitlements/d2p1:string", namespaceManager);
                if (entitlementNodes != null)
                {
                    foreach (XmlNode node in entitlementNodes)
                    {
                        var entitlement = node.InnerText;
                        // The comparison is exact and case-sensitive; any one of the three names
                        // is enough, and the first hit returns true.
                        if (entitlement == "IdmAdministrator" || entitlement == "IdmAndPomSelfAdministrator" || entitlement == "IamAdministrator")
                        {
                            _logger.WriteToFile("Benutzer hat ausreichende Berechtigungen: " + entitlement);
                            return true;
                        }
                    }
                }

                _logger.WriteToFile("Benutzer hat keine ausreichenden Berechtigungen.");
                return false;
            }
            catch (Exception ex)
            {
                _logger.WriteToFile("Fehler beim Parsen der Entitlements: " + ex.Message);
                return false;
            }
        }

    }

    /// <summary>
    /// Aggregiertes Statusobjekt: Existiert der Dienst, läuft der Dienst, funktioniert der Echo-Endpunkt?
    /// </summary>
    public class DATEVconnectStatus
    {
        public bool ServiceExists { get; set; }
        public bool ServiceIsRunning { get; set; }
        public bool EchoCallSuccess { get; set; }
        /// <summary>
        /// IsDATEVconnectFunctional sets this to the same value as EchoCallSuccess.
        /// </summary>
        public bool IsFunctional { get; set; }
    }
}
