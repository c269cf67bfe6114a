/*
 * Wraps one configuration file at a fixed path behind a lazily created singleton. The constructor
 * opens the file and throws FileNotFoundException if it is absent. GetValue and SetValue then read
 * and write its appSettings entries, and SetValue saves with retries. Only the "apiKey" entry is
 * stored encrypted: SetValue passes it through EncryptString and GetValue through DecryptString.
 * The stored form is the Base64 of a random IV followed by the AES ciphertext. ReloadConfig
 * reopens the file and ignores any error.
 */
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Cloud_Gateway_Assistant
{
    internal class ConfigManager
    {
        /// <summary>
        /// Lazy&lt;T&gt; with a factory runs the constructor at most once across threads. If the
        /// constructor throws, the exception is cached and rethrown on every later access to
        /// Instance.
        /// </summary>
        private static readonly Lazy<ConfigManager> _instance = new Lazy<ConfigManager>(() => new ConfigManager());



        public static ConfigManager Instance => _instance.Value;

        // Pfad zur Konfigurationsdatei
        private string _configPath = "";

        // Statischer Schlüssel für die Verschlüsselung (muss vorab konfiguriert werden oder sicher verteilt werden)
        private static readonly byte[] EncryptionKey = SHA256.HashData(Encoding.UTF8.GetBytes("ENCRYPTION_KEY_PLACEHOLDER"));

        // Konfigurationsobjekt
        private Configuration? _config;

        // Konstruktor lädt die Konfigurationsdatei
        public ConfigManager()
        {
            _configPath = GetConfigPath();

            if (File.Exists(_configPath))
            {
                ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap { ExeConfigFilename = _configPath };
                // ConfigurationUserLevel.None opens exactly the mapped file rather than any
                // per-user configuration.
                _config = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
            }
            else
            {
                throw new FileNotFoundException($"Konfigurationsdatei nicht gefunden: {_configPath}");
            }
        }

        private string GetConfigPath() =>
            @"C:\Program Files\PELVELIO\Cloud Gateway Client\Cloud Gateway Assistent.dll.config";

        // Liest einen Wert aus der Konfigurationsdatei
        public string? GetValue(string key)
        {
            // The null-conditional makes a null _config behave like a missing key. Both cases
            // return null.
            if (_config?.AppSettings.Settings[key] != null)
            {
                string encryptedValue = _config.AppSettings.Settings[key].Value;
                // Only "apiKey" is decrypted. All other entries are returned exactly as stored.
                if (key == "apiKey")
                {
                    // Falls der Schlüssel "apiKey" ist, den Wert entschlüsseln
                    try
                    {
                        return DecryptString(encryptedValue);
                    }
                    catch (Exception)
                    {
                        // Bad Base64, too short a value or a padding failure all end here. Callers
                        // therefore cannot tell a corrupt key from a missing one.
                        return null; // Bei einem Entschlüsselungsfehler null zurückgeben
                    }
                }
                else
                {
                    return encryptedValue;
                }
            }
            return null;
        }

        // Methode zum Neuladen der Konfiguration
        public void ReloadConfig()
        {
            try
            {
                // The FileNotFoundException thrown below is caught by this method's own catch. A
                // missing file therefore leaves the previously loaded _config in place without any
                // signal.
                if (File.Exists(_configPath))
                {
                    ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap { ExeConfigFilename = _configPath };
                    _config = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);

                    // Aktualisiere die ConfigurationManager-Section
                    System.Configuration.ConfigurationManager.RefreshSection("appSettings");
                }
                else
                {
                    throw new FileNotFoundException($"❌ Konfigurationsdatei nicht gefunden: {_configPath}");
                }
            }
            catch (Exception)
            {
            }
        }

        // Schreibt einen Wert in die Konfigurationsdatei mit Wiederholungsversuchen
        public bool SetValue(string key, string value)
        {
            if (_config == null)
            {
                return false;
            }

            // API-Key vor dem Schreiben verschlüsseln
            if (key == "apiKey")
            {
                // Each call draws a new IV, so saving the same key twice produces different stored
                // text.
                value = EncryptString(value);
            }

            var settings = _config.AppSettings.Settings;
            // An existing entry is overwritten and a new one is appended, so keys never appear
            // twice.
            if (settings[key] != null)
            {
                settings[key].Value = value;
            }
            else
            {
                settings.Add(key, value);
            }

            // Allows up to five save attempts with four 500 ms pauses, about two seconds of
            // waiting at most.
            int retryCount = 5;
            while (retryCount > 0)
            {
                try
                {
                    // Datei speichern und Cache zurücksetzen
                    _config.Save(ConfigurationSaveMode.Modified);
                    // Clears the cached appSettings section so later reads through
                    // ConfigurationManager see the saved values.
                    System.Configuration.ConfigurationManager.RefreshSection("appSettings");
                    return true;
                }
                catch (ConfigurationErrorsException ex)
                {
                    // Only ConfigurationErrorsException is retried. Other exceptions leave the
                    // method at once.
                    retryCount--;
                    if (retryCount == 0)
                    {
                        Console.WriteLine($"Fehler beim Speichern in {_configPath}: {ex.Message}");
                        // After the fifth failure the exception is rethrown rather than reported
                        // as false.
                        throw;
                    }
                    Console.WriteLine($"Datei {_configPath} ist gesperrt. Warte und versuche erneut...");
                    Thread.Sleep(500);
                }
            }
            return false;
        }

        // Prüft, ob die Konfigurationsdatei korrekt geladen wurde
        public bool HasValidConfig()
        {
            return _config != null;
        }

        // Hilfsmethode zum Verschlüsseln eines API-Schlüssels (AES)
        public string EncryptString(string plainText)
        {
            // Null or empty input is returned unchanged, and DecryptString passes it back the same
            // way.
            if (string.IsNullOrEmpty(plainText))
                return plainText;

            using (Aes aes = Aes.Create())
            {
                // SHA-256 yields 32 bytes, so this is AES-256. Aes.Create defaults to CBC mode
                // with PKCS7 padding.
                aes.Key = EncryptionKey;
                aes.GenerateIV(); // Generiert jedes Mal einen neuen IV

                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
                    byte[] encryptedBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);

                    // IV + Ciphertext als Byte-Array kombinieren
                    byte[] combined = new byte[aes.IV.Length + encryptedBytes.Length];
                    System.Buffer.BlockCopy(aes.IV, 0, combined, 0, aes.IV.Length);
                    System.Buffer.BlockCopy(encryptedBytes, 0, combined, aes.IV.Length, encryptedBytes.Length);

                    // Example: a 10-byte key pads to 16 bytes of ciphertext. With the 16-byte IV
                    // in front that is 32 bytes, or 44 Base64 characters.
                    return Convert.ToBase64String(combined);
                }
            }
        }

        // Hilfsmethode zum Entschlüsseln eines API-Schlüssels (AES)
        public string DecryptString(string encryptedText)
        {
            if (string.IsNullOrEmpty(encryptedText))
                return encryptedText;

            // Throws FormatException when the text is not valid Base64.
            byte[] combinedBytes = Convert.FromBase64String(encryptedText);

            using (Aes aes = Aes.Create())
            {
                aes.Key = EncryptionKey;

                // Extrahiere den IV aus den kombinierten Daten
                byte[] iv = new byte[aes.BlockSize / 8];
                // BlockSize is 128 bits, so the first 16 bytes are the IV and the rest is
                // ciphertext. Input shorter than 16 bytes makes this length negative and the
                // allocation throws.
                byte[] cipherText = new byte[combinedBytes.Length - iv.Length];

                System.Buffer.BlockCopy(combinedBytes, 0, iv, 0, iv.Length);
                System.Buffer.BlockCopy(combinedBytes, iv.Length, cipherText, 0, cipherText.Length);

                aes.IV = iv;

                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    // A wrong key or altered data usually surfaces here as a
                    // CryptographicException from the padding check.
                    byte[] plainBytes = decryptor.TransformFinalBlock(cipherText, 0, cipherText.Length);
                    return Encoding.UTF8.GetString(plainBytes);
                }
            }
        }
    }
}
