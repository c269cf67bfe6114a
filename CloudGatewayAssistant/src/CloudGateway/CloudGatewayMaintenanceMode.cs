/*
 * Switches the gateway's maintenance mode on or off through its setup endpoints and, on success,
 * records the flag in ConfigManager and rotates the local account's password. Activation stores
 * the new password under maintenancePassword, while deactivation clears that key, keeps only an
 * RSA-encrypted copy under userPw and sends it to the gateway. With lightMode set to "1", neither
 * method touches the password. Both methods return true as soon as the gateway accepts the switch,
 * whatever happens with the password afterwards, and false on a failed, refused or throwing
 * request.
 */
using Cloud_Gateway_Assistant.ActiveDirectory;
using Cloud_Gateway_Assistant.Encryption;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Cloud_Gateway_Assistant.CloudGateway
{
    public class CloudGatewayMaintenanceMode : CloudGatewayManager
    {
        /// <summary>
        /// Used for both rotations; the bool from UpdatePassword decides whether the new password
        /// is written to config.
        /// </summary>
        private readonly UserService userService = new UserService();

        public async Task<bool> ActivateMaintenanceModeAsync()
        {
            try
            {
                var response = await MakeRequestAsync(HttpMethod.Post, "/v3/setup/activateMaintenanceMode");

                // A null response means MakeRequestAsync caught an exception, and it is treated
                // like a non-success status.
                if (response != null && response.IsSuccessStatusCode)
                {
                    logger.WriteToFile("Maintenance Mode erfolgreich aktiviert.");
                    ConfigManager.Instance.SetValue("maintenanceMode", "1");

                    var lightMode = ConfigManager.Instance.GetValue("lightMode");
                    if (lightMode == "1")
                    {
                        // In light mode this key holds a fixed notice text instead of a password,
                        // and the account is left as it is.
                        ConfigManager.Instance.SetValue("maintenancePassword", "Das Passwort wurde manuell vergeben (Light Mode) und kann daher nicht angezeigt werden!");
                        return true;
                    }

                    var username = ConfigManager.Instance.GetValue("userAccount");
                    // With no userAccount configured, the mode is still reported as active, just
                    // without a rotated password.
                    if (!string.IsNullOrEmpty(username))
                    {
                        string newPassword = userService.GenerateNewPassword();
                        if (userService.UpdatePassword(username, newPassword))
                        {
                            // Stored only when the account update succeeded, so a failed update
                            // leaves the previous value of the key in place.
                            ConfigManager.Instance.SetValue("maintenancePassword", newPassword);
                            logger.WriteToFile("Passwort für Benutzer " + username + " erfolgreich aktualisiert.");
                        }
                        else
                        {
                            logger.WriteToFile("Fehler beim Aktualisieren des Passworts für " + username + ".");
                        }
                    }
                    return true;
                }
                logger.WriteToFile($"Fehler beim Aktivieren des Maintenance Mode: {response?.StatusCode}");
                return false;
            }
            catch (Exception ex)
            {
                logger.WriteToFile("Fehler bei ActivateMaintenanceModeAsync: " + ex.Message);
                return false;
            }
        }

        public async Task<bool> DeactivateMaintenanceModeAsync()
        {
            try
            {
                var response = await MakeRequestAsync(HttpMethod.Post, "/v3/setup/deactivateMaintenanceMode");

                if (response != null && response.IsSuccessStatusCode)
                {
                    logger.WriteToFile("Maintenance Mode erfolgreich deaktiviert.");
                    ConfigManager.Instance.SetValue("maintenanceMode", "0");

                    var lightMode = ConfigManager.Instance.GetValue("lightMode");
                    // Light mode only resets the flag; maintenancePassword keeps whatever value it
                    // had.
                    if (lightMode == "1")
                    {
                        return true;
                    }

                    var username = ConfigManager.Instance.GetValue("userAccount");
                    if (!string.IsNullOrEmpty(username))
                    {
                        string newPassword = userService.GenerateNewPassword();
                        if (userService.UpdatePassword(username, newPassword))
                        {
                            // The plain password is dropped from config once maintenance ends, and
                            // only the encrypted form below is kept.
                            ConfigManager.Instance.SetValue("maintenancePassword", "");
                            logger.WriteToFile("Passwort für Benutzer " + username + " erfolgreich aktualisiert.");

                            string encryptedPassword = RsaEncryptor.EncryptWithPublicKey(newPassword);
                            ConfigManager.Instance.SetValue("userPw", encryptedPassword);

                            // Uses the same body shape as SubmitCredentialsAsync: userName plus
                            // the encrypted password as uPw.
                            var submitResponse = await MakeRequestAsync(HttpMethod.Post, "/v3/setup/submitCredentials",
                                new StringContent(JsonConvert.SerializeObject(new { userName = username, uPw = encryptedPassword }), Encoding.UTF8, "application/json"));

                            // Only a success status counts as delivered, as in SubmitCredentialsAsync.
                            if (submitResponse != null && submitResponse.IsSuccessStatusCode)
                            {
                                logger.WriteToFile("Neue Credentials erfolgreich an Cloud Gateway übermittelt.");
                            }
                            else
                            {
                                logger.WriteToFile("Fehler beim Übermitteln der neuen Credentials an das Cloud Gateway.");
                            }
                        }
                        else
                        {
                            logger.WriteToFile("Fehler beim Aktualisieren des Passworts für " + username + ".");
                        }
                    }
                    // Reached whether or not the credential submission succeeded; its outcome is
                    // only logged.
                    return true;
                }
                logger.WriteToFile($"Fehler beim Deaktivieren des Maintenance Mode: {response?.StatusCode}");
                return false;
            }
            catch (Exception ex)
            {
                logger.WriteToFile("Fehler bei DeactivateMaintenanceModeAsync: " + ex.Message);
                return false;
            }
        }
    }
}
