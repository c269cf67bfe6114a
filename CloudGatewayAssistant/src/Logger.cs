/*
 * Appends timestamped lines to one log file per day in a fixed directory. Each new Logger first
 * deletes old log files there, keeping them for the number of days in the "logRetentionInDays"
 * setting, or 30 by default. Every file or configuration error is swallowed, so neither rotation
 * nor writing throws to the caller. A static lock serialises appends from all instances within the
 * process.
 */
using System;
using System.IO;

namespace Cloud_Gateway_Assistant
{
    public class Logger
    {
        public static readonly string logDirectory = @"C:\Program Files\PELVELIO\Cloud Gateway Client\Logs";

        /// <summary>
        /// Used as the file-name prefix. A null value gives files named "Log_" plus the date.
        /// </summary>
        public string? appName { get; set; } = "Assistant";

        private static readonly object lockObj = new object();

        public static bool EnableDebug { get; set; } = true;

        // Konstruktor löscht ältere Logeinträge
        public Logger()
        {
            RotateLogs();
        }

        // Methode zum Löschen alter Logdateien
        public void RotateLogs()
        {
            // This catch also swallows the exception from ConfigManager.Instance when the
            // configuration file is missing, which skips rotation.
            try
            {
                // Konfigurationswert logRetentionInDays holen
                if (!int.TryParse(ConfigManager.Instance.GetValue("logRetentionInDays"), out int retentionDays) || retentionDays <= 0)
                {
                    // A missing, unparsable, zero or negative setting falls back to 30 days.
                    retentionDays = 30;
                }

                // Alle Logdateien im Verzeichnis durchgehen und löschen
                foreach (string file in Directory.GetFiles(logDirectory, "*Log*.txt"))
                {
                    // With 30 days, every matching file created more than 30 days ago is deleted.
                    // The "*Log*.txt" pattern matches files of every appName.
                    if (File.GetCreationTime(file) < DateTime.Now.AddDays(-retentionDays))
                    {
                        File.Delete(file);
                    }
                }
            }
            catch (Exception)
            {
                // Fehler ignorieren
            }
        }

        // Methode zum Wegschreiben einer Logzeile
        public void WriteToFile(string message)
        {
            try
            {
                // CreateDirectory does nothing when the directory already exists.
                Directory.CreateDirectory(logDirectory);
                // The current date forms part of the name, so a new file starts each day.
                string logFile = Path.Combine(logDirectory, $"{appName}Log_{DateTime.Now:yyyy-MM-dd}.txt");
                string logEntry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}: {message}{Environment.NewLine}";

                lock (lockObj)
                {
                    // The lock only coordinates threads in this process, not other processes
                    // writing the same file.
                    File.AppendAllText(logFile, logEntry);
                }
            }
            catch (Exception)
            {
                // Fehler ignorieren
            }
        }
    }
}
