using System;
using System.Windows;
using System.Text.Json;
using System.Threading.Tasks;
using Cloud_Gateway_Assistant.Views.Setup;
using Cloud_Gateway_Assistant.ActiveDirectory;
using Cloud_Gateway_Assistant.Encryption;
using CloudGateway.Setup;
using Cloud_Gateway_Assistant.Views.FunctionalityTest;
using Cloud_Gateway_Assistant.DATEVconnect;
using Cloud_Gateway_Assistant.Views.Setup.Info;

namespace Cloud_Gateway_Assistant.CloudGateway.Setup;

/// <summary>
/// Runs the gateway service-account setup as a fixed sequence. Each step throws SetupException to
/// abort, and only a completed run sets "setupCompleted".
/// </summary>
public class SetupManager
{
    private readonly Logger _logger = new Logger();
    private readonly UserService _userService = new UserService();
    private readonly CloudGatewayManager _cloudGatewayManager = new CloudGatewayManager();
    private readonly DATEVconnectService datevConnectService = new DATEVconnectService();
    private readonly CloudGatewayStatus _cloudGatewayStatus = new CloudGatewayStatus();

    /// <summary>
    /// Führt die Einrichtung des Cloud Gateway Benutzer durch
    /// </summary>
    public async void InitiateSetup(Window owner)
    {
        
        var infoWindow = new InfoWindow { Owner = owner };
        if (infoWindow.ShowDialog() != true) 
            return;
        
        // The name and password are passed by ref later. They may be replaced by manually entered
        // credentials, and every later step uses whatever values they end up holding.
        string cloudGatewayUserName = this.GenerateUserName();
        string cloudGatewayUserPassword = _userService.GenerateNewPassword();

        var lw = new LoadingWindow { Owner = owner };
        lw.Show();
        
        try
        {
            await _cloudGatewayStatus.SendClientLogEntryAsync("Starting Client Setup");
            
            lw.UpdateStep("Prüfe, ob DATEVconnect Service läuft");
            await this.CheckDATEVconnect();
            await Task.Delay(1000); // Verzögerung zur Visualisierung nach dem Check
            
            // Prüfe, ob IAM Rechte im Dienstkonto für DATEVconnect vorhanden sind
            bool iamRightsAvailable = ConfigManager.Instance.GetValue("lightMode") != "1";

            if (iamRightsAvailable)
            {
                lw.UpdateStep("Prüfe, ob Benutzer in DATEV ausreichend Rechte hat.");
                try
                {
                    // A SetupException here does not abort the setup. It only switches the AD step
                    // over to prompting for credentials manually.
                    await this.CheckIfUserHasSufficientDATEVRights();    
                }
                catch (SetupException e)
                {
                    iamRightsAvailable = false;
                }
                
                await Task.Delay(1000); // Verzögerung zur Visualisierung nach dem Check
            }
            
            
            lw.UpdateStep("Richte Active Directory Benutzer ein");
            // Must run before storing and submitting, because a manual fallback can change both
            // the user name and the password.
            CreateUpdateADUser(ref cloudGatewayUserName, ref cloudGatewayUserPassword, iamRightsAvailable);
            await Task.Delay(2000); // Verzögerung zur Visualisierung 

            lw.UpdateStep("Speichere Zugangsdaten in verschlüsseltem Tresor");
            // Encrypts with the public key before storing, so only the holder of the private key
            // can read back "userPassword".
            this.StoreCredentialsLocally(cloudGatewayUserName, cloudGatewayUserPassword);
            await Task.Delay(2000);  // Verzögerung zur Visualisierung

            lw.UpdateStep("Sende Zugangsdaten an Cloud Gateway über verschlüsselten Kanal");
            // Encrypts again independently. The stored value and the submitted value are separate
            // ciphertexts of the same password.
            await this.SubmitCredentialsToCloudGatewayApi(cloudGatewayUserName, cloudGatewayUserPassword);
                
            // Re-reads the config instead of using iamRightsAvailable. A manual credential prompt
            // during the AD step sets lightMode to "1", which skips the DATEV user registration.
            if (ConfigManager.Instance.GetValue("lightMode") != "1")
            {
                lw.UpdateStep("Administriere Cloud Gateway Benutzer in DATEV");
                this.createCloudGatewayUserInDATEVIfNotExists(cloudGatewayUserName);
                await Task.Delay(1000); // Verzögerung zur Visualisierung 
            }
            
            // DATEVconnect neu starten
            try
            {
                lw.UpdateStep("Starte DATEVconnect neu");
                // A failed restart is only a warning here, because the service may run on a remote
                // host. The next CheckDATEVconnect still has to pass.
                this.RestartDATEVconnect();
                await Task.Delay(1000); // Verzögerung zur Visualisierung

            }
            catch (SetupException e)
            {
                MessageBox.Show(
                    "DATEVconnect Dienst konnte nicht neugestartet werden. Wenn der Dienst auf einem entfernten Host läuft, ist das völlig normal.",
                    "Warnung: Dienst neustart fehlgeschlagen", MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            // Erneute Prüfung der DATEVconnect-Funktionalität
            lw.UpdateStep("Prüfe, ob DATEVconnect Service läuft");
            // Checks again after the restart. The endpoint prompt can also appear here and abort
            // the setup.
            await CheckDATEVconnect();
            await Task.Delay(2000);  // Verzögerung zur Visualisierung                
                
            // Starte den Cloud Gateway Service neu
            lw.UpdateStep("Starte Cloud Gateway Service neu");
            this.RestartCloudGatewayConnectionService();
            await Task.Delay(1000);  // Verzögerung zur Visualisierung
                
            // Warte nun auf erfolgreichen Cloud Gateway EchoTest
            lw.UpdateStep("Führe Echo Test durch");
            // Waits at most about 50 seconds (10 polls at 5 s intervals) before aborting.
            await this.WaitForEchoTestToSucceed();
            await Task.Delay(1000);  // Verzögerung zur Visualisierung
            
        }
        catch (SetupException ex)
        {
            lw.Close();
            await _cloudGatewayStatus.SendClientLogEntryAsync("Error in Client Setup on Computer. Message: " + ex.Message);
            MessageBox.Show(ex.Message, ex.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        
        // Setup abgeschlossen
        await _cloudGatewayStatus.SendClientLogEntryAsync("Client Setup completed ");
         
        // Set only after every step has succeeded. On an abort the flag keeps its previous value.
        ConfigManager.Instance.SetValue("setupCompleted", "1");

        // Zeige Fertig-MessageBox
        lw.Close();
        MessageBox.Show("Einrichtung vollständig. Starte einen Funktionstest. Dieser dauert nach der Ersteinrichtung etwas länger!", "Setup Fertig", MessageBoxButton.OK, MessageBoxImage.Information);
        
        // Zeige den Funktionstest
        new FunctionalityTestWindow(10).Show();
    }
    
    
    /// <summary>
    /// Prüft, ob der Cloud Gateway Client zu Funktionstest kommt, also ein 200er erreicht
    /// </summary>
    /// <exception cref="SetupException"></exception>
    private async Task WaitForEchoTestToSucceed()
    {
        // Sleeps first and then polls. The first status request happens 5 s after the gateway
        // restart.
        var maxRetries = 10;
        do
        {
            await Task.Delay(5000);
            var statusResponse = await _cloudGatewayStatus.GetStatusAsync();
            if (statusResponse.HttpCode == 200)
                return;
            maxRetries--;
        } while (maxRetries != 0);
        
        throw new SetupException("Setup Fehler", 
            "Fehler beim Echo-Test. Der Setup-Prozess wurde abgebrochen.");
    }
    
    /// <summary>
    /// Prüft, ob der aktuelle Windows-Benutzer die nötigen Rechte in DATEV hat
    /// </summary>
    /// <exception cref="SetupException"></exception>
    private async Task CheckIfUserHasSufficientDATEVRights()
    {
        // Checks twice with a 5 s gap in between. The second check must also fail before the setup
        // counts the user as lacking rights.
        if (await datevConnectService.CanCurrentUserWriteIdentityAndAccessManagement() == false)
        {
            await Task.Delay(5000); // Wait a short moment, user might have to hit a windows confirm box first
            if (await datevConnectService.CanCurrentUserWriteIdentityAndAccessManagement() == false)
            {
                throw new SetupException("Setup Fehler",
                    "Du hast nicht genug Berechtigungen in DATEV. Stelle sicher, dass du die Einrichtung als Benutzer startest, der administrative Rechte in DATEV hat.");
            }
        }
    }

    /// <summary>
    /// Startet die Cloud Gateway Services neu, also Verbindungsservice und Monitor
    /// </summary>
    private void RestartCloudGatewayConnectionService()
    {
        // Dienst neu starten
        _cloudGatewayManager.RestartCloudGatewayService();
        
        // Auch Monitor-Dienst neu starten
        _cloudGatewayManager.RestartCloudGatewayMonitorService();
    }
    

    /// <summary>
    /// Prüft, ob DATEVconnect funktionsfähig ist
    /// </summary>
    /// <exception cref="SetupException"></exception>
    private async Task CheckDATEVconnect()
    {
        // Solange DATEVconnect nicht funktioniert, wird der Nutzer
        // dazu aufgefordert, die Endpunktangaben händisch abzuschicken.

        // Loops until DATEVconnect works or the user cancels. Each manual endpoint entry is
        // written to the config and reloaded before the next check.
        while (true)
        {
            var dcStatus = await datevConnectService.IsDATEVconnectFunctional();
            if (dcStatus.IsFunctional)
            {
                return; // DATEVconnect scheint grundsätzlich zu funktionieren
            }

            // A service that is installed and running but not functional cannot be fixed by
            // entering an endpoint, so this case aborts right away.
            if (dcStatus.ServiceExists && dcStatus.ServiceIsRunning)
            {
                break; // DATEVconnect funktioniert nicht, obwohl es aber scheinbar auf diesem Rechner installiert ist.
            }
                
            // Zeige Eingabefenster für Endpunktangaben an
            var registerEndpoint = new DATEVconnectEndpointInputWindow(!dcStatus.ServiceExists
                ? "DATEVconnect wurde auf diesem Rechner nicht gefunden."
                : "DATEVconnect ist installiert, aber der Dienst läuft aktuell nicht.");

            if (registerEndpoint.ShowDialog() != true)
            {
                // Bei Abbruch den Einrichtungsprozess stoppen
                throw new SetupException("Setup Fehler", 
                    "DATEVconnect ist nicht funktionsfähig und es wurde kein alternativer Host angegeben. Der Setup-Prozess wurde abgebrochen.");
            }
            
            // Schreibe die neuen Endpunkte in die Konfiguration
            ConfigManager.Instance.SetValue("localForwardAddress", registerEndpoint.EnteredHost);
            // The config is reloaded after writing, so the next IsDATEVconnectFunctional call uses
            // the new host and port.
            ConfigManager.Instance.SetValue("localForwardPort", registerEndpoint.EnteredPort.ToString());
            ConfigManager.Instance.ReloadConfig();
        }
        
        throw new SetupException("Setup Fehler", 
            "DATEVconnect ist nicht funktionsfähig (Echo-Check fehlgeschlagen). Der Setup-Prozess wurde abgebrochen.");
        
    }
    
    /// <summary>
    /// Erstellt oder aktualisiert den Active Directory Benutzer, nimmt notfalls die Gelegenheit wahr, 
    /// die benötigten Benutzerangaben manuell abzufragen
    /// </summary>
    /// <param name="cloudGatewayUserName">Referenzzeiger auf Benutzername</param>
    /// <param name="cloudGatewayUserPassword">Referenzzeiger auf Benutzer Passwort</param>
    /// <exception cref="SetupException"></exception>
    private void CreateUpdateADUser(ref string cloudGatewayUserName, ref string cloudGatewayUserPassword, bool iamRightsAvailable)
    {
        // Prüfe, ob Setup Rechte in DATEV vorhanden hat, falls nein lies die Credentials aus
        if (!this.SetupADUser(ref cloudGatewayUserName, ref cloudGatewayUserPassword, iamRightsAvailable))
        {
            throw new SetupException("Setup Fehler", 
                "Fehler bei der Administration des AD-Benutzers. Der Setup-Prozess wurde abgebrochen.");
        }
    }
    
    /// <summary>
    /// Lokale Speicherung der Benutzerzugangsdaten
    /// </summary>
    /// <param name="cloudGatewayUserName"></param>
    /// <param name="cloudGatewayUserPassword"></param>
    /// <exception cref="SetupException"></exception>
    private void StoreCredentialsLocally(string cloudGatewayUserName, string cloudGatewayUserPassword)
    {
        string encryptedPassword = RsaEncryptor.EncryptWithPublicKey(cloudGatewayUserPassword);
        
        ConfigManager.Instance.SetValue("userAccount", cloudGatewayUserName);
        ConfigManager.Instance.SetValue("userPassword", encryptedPassword);
    }
    
    /// <summary>
    /// Übermittelt die Zugangsdaten des neu eingerichteten Benutzers an das Cloud Gateway
    /// </summary>
    /// <param name="cloudGatewayUserName"></param>
    /// <param name="cloudGatewayUserPassword"></param>
    /// <exception cref="SetupException"></exception>
    private async Task SubmitCredentialsToCloudGatewayApi(string cloudGatewayUserName, string cloudGatewayUserPassword)
    {
        var encryptedCredentials = RsaEncryptor.EncryptWithPublicKey(cloudGatewayUserPassword);
        if (!await _cloudGatewayManager.SubmitCredentialsAsync(cloudGatewayUserName, encryptedCredentials))
        {
            throw new SetupException("Setup Fehler", 
                "Fehler beim Übermitteln der Zugangsdaten an Cloud Gateway. Der Setup-Prozess wurde abgebrochen.");
        }
    }

    
    /// <summary>
    /// Legt einen DATEV-Benutzer für das Cloud Gateway im DATEVconnect an, falls nicht vorhanden.
    /// </summary>
    /// <param name="cloudGatewayUserName"></param>
    /// <exception cref="SetupException"></exception>
    private void createCloudGatewayUserInDATEVIfNotExists(string cloudGatewayUserName)
    {
        // Prüfe, ob der Cloud Gateway Benutzer im DATEVconnect existiert. Falls nein, lege ihn an.
        var cloudGatewayDatevUser = datevConnectService.GetCloudGatewayUserInDATEV(cloudGatewayUserName);
        // A null result means the user is missing. An existing DATEV user is left unchanged.
        if (cloudGatewayDatevUser == null)
        {
            // Ermittle die Sicherheitskennung (SID) der vorher erstellen Cloud Gateway Benutzer
            var datevAlleFreigabenGroup = datevConnectService.GetDATEVAlleFreigabenGroup();
            string cloudGatewayUserSid = this._userService.GetUserSid(cloudGatewayUserName);
            // The SID is looked up in AD, so the account from the AD step must already be findable
            // under this name.
            if (string.IsNullOrEmpty(cloudGatewayUserSid))
            {
                throw new SetupException("Setup Fehler", 
                    "SID des Cloud Gateway Benutzers konnte nicht abgerufen werden. Der Setup-Prozess wurde abgebrochen.");
            }
        
            datevConnectService.AddDATEVUserToDATEVconnect(datevAlleFreigabenGroup, cloudGatewayUserSid, cloudGatewayUserName);
        }
    }

    /// <summary>
    /// Startet den DATEVconnect Dienst neu.
    /// </summary>
    /// <exception cref="SetupException"></exception>
    private void RestartDATEVconnect()
    {
        if (!datevConnectService.RestartDATEVconnectService())
        {
            throw new SetupException("Setup Fehler", 
                "DATEVconnect konnte nicht neu gestartet werden. Der Setup-Prozess wurde abgebrochen.");
        }
    }


    /// <summary>
    /// Richtet das Dienstkonto unter Verwendung der IAM-Rechte ein.
    /// </summary>
    public bool SetupADUser(ref string adUserName, ref string adUserPassword, bool iamRightsAvailable)
    {
        // Without IAM rights, no AD account is created. The credentials entered manually replace
        // the generated ones completely.
        if (!iamRightsAvailable)
        {
            _logger.WriteToFile("Keine IAM Admin Rolle, Prompte manuell für Credentials ");
            if (!PromptForAdminCredentials(ref adUserName, ref adUserPassword))
            {
                return false;
            }
            
            return true;
        }
        
        // FindOneByName returns null on lookup errors as well, so an error here leads to an
        // attempt to create the user.
        var existingUser = _userService.FindOneByName(adUserName);
        bool skipRegularGroupAssignment = false;

        if (existingUser == null)
        {
            _logger.WriteToFile($"AD-Benutzer {adUserName} existiert nicht. Versuche, ihn anzulegen...");
            try
            {
                if (!_userService.Create(adUserName, "CloudGateway Service User", adUserPassword))
                {
                    _logger.WriteToFile($"Fehler beim automatischen Anlegen des AD-Benutzers.");
                    return false;
                }
            }
            catch (Exception e)
            {
                _logger.WriteToFile($"Berechtigungsproblem beim Anlegen des AD-Benutzers: {e.Message}");
                
                // After a fallback, a group assignment failure no longer triggers the group
                // selection dialog.
                skipRegularGroupAssignment = true;
                if (!PromptForAdminCredentials(ref adUserName, ref adUserPassword))
                {
                    return false;
                }

                // Returns early and skips the group assignment for manually supplied accounts.
                return true;
            }
            // The result is discarded, and the lookup has no effect on what follows.
            _userService.FindOneByName(adUserName);
        }
        else
        {
            _logger.WriteToFile($"AD-Benutzer {adUserName} existiert bereits. Passwort wird aktualisiert.");
            try
            {
                if (!_userService.UpdatePassword(adUserName, adUserPassword))
                {
                    _logger.WriteToFile("Passwortaktualisierung fehlgeschlagen.");
                    return false;
                }
            }
            catch (Exception e)
            {
                _logger.WriteToFile($"Berechtigungsproblem beim Aktualisieren des Passworts: {e.Message}");
                skipRegularGroupAssignment = true;
                if (!PromptForAdminCredentials(ref adUserName, ref adUserPassword))
                {
                    return false;
                }
            }
        }

        // Gruppenzuweisung (alternative Gruppe nur auswählen, wenn kein Fallback benötigt wurde)
        if (!_userService.AddUserToGroupByName(adUserName, "DATEVUSER") && !skipRegularGroupAssignment)
        {
            _logger.WriteToFile("Die Standardgruppe 'DATEVUSER' konnte nicht gefunden oder der Benutzer konnte nicht hinzugefügt werden.");
            var groupWindow = new GroupSelectionWindow();
            // A cancelled or empty selection only gets logged. The setup continues without a
            // group.
            if (groupWindow.ShowDialog() == true && !string.IsNullOrEmpty(groupWindow.SelectedGroupName))
            {
                if (!_userService.AddUserToGroupByName(adUserName, groupWindow.SelectedGroupName!))
                {
                    _logger.WriteToFile("Fehler beim Hinzufügen des Benutzers zur ausgewählten Gruppe.");
                }
            }
            else
            {
                _logger.WriteToFile("Es wurde keine alternative Gruppe ausgewählt.");
            }
        }
        else
        {
            _logger.WriteToFile("Benutzer erfolgreich der Gruppe 'DATEVUSER' hinzugefügt.");
        }

        // Group assignment failures never make this return false.
        return true;
    }
    
    /// <summary>
    /// Prompt für manuell einzugebende Benutzerdatendaten
    /// </summary>
    /// <param name="newUser"></param>
    /// <param name="newPassword"></param>
    /// <returns></returns>
    private bool PromptForAdminCredentials(ref string newUser, ref string newPassword)
    {
        var credentialWindow = new CredentialInputWindow();
        if (credentialWindow.ShowDialog() == true)
        {
            newUser = credentialWindow.EnteredUsername;
            newPassword = credentialWindow.EnteredPassword;
            // Any manual credential entry switches the installation to lightMode, so later runs
            // skip the IAM checks.
            ConfigManager.Instance.SetValue("lightMode", "1");
            return true;
        }

        // Setup abgebrochen
        newUser = string.Empty;
        newPassword = string.Empty;
        return false;
    }
    
    /// <summary>
    /// Generiert einen AD-Benutzernamen auf Basis des Maschinenamens, also den DevicePrefix
    /// </summary>
    /// <returns></returns>
    private string GenerateUserName()
    {
        string userPrefix = ConfigManager.Instance.GetValue("usernamePrefix");
        string machineName = Environment.MachineName;
        string cloudGatewayUserName = string.IsNullOrEmpty(userPrefix)
            ? $"CGW-{machineName}"
            : userPrefix + "CGW-" + machineName;

        // Caps the name before the domain is appended at 19 characters. For example, with no
        // prefix and the machine name "WORKSTATION-ACCT01", "CGW-WORKSTATION-ACCT01" (22
        // characters) becomes "CGW-WORKSTATION-ACC".
        if (cloudGatewayUserName.Length > 19)
        {
            cloudGatewayUserName = cloudGatewayUserName.Substring(0, 19);
        }

        try
        {
            // Aktuelle Domäne des Rechners holen
            using var currentDomain = System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain();

            // Builds a UPN "name@domain". If there is no domain, or the lookup throws, the bare
            // name is returned instead.
            string? domain = currentDomain.Name;
             // Zusammensetzen des vollständigen UPN
            if (!string.IsNullOrEmpty(domain))
            {
                return $"{cloudGatewayUserName}@{domain}";
            }
            
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Fehler beim Abrufen der Domäne: {ex.Message}");
        }
        
        return cloudGatewayUserName;
    }

}
