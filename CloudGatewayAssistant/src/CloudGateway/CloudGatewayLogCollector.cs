/*
 * Packs the log directory into a zip in the temp folder and posts it as a multipart upload to the
 * gateway's logs endpoint, reporting the outcome as a bool. UploadLogsAsync checks for logs, calls
 * CreateZip, then sends through the inherited MakeRequestAsync, which supplies the base address,
 * the bearer key and the consultant number header.
 */
using Cloud_Gateway_Assistant.Proxy;
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Cloud_Gateway_Assistant.CloudGateway
{
    public class CloudGatewayLogCollector : CloudGatewayManager
    {
        /// <summary>
        /// Directory whose top-level files get zipped, copied from Logger.logDirectory when the
        /// type initializes.
        /// </summary>
        private static readonly string logDirectory = Logger.logDirectory;

        public async Task<bool> UploadLogsAsync()
        {
            try
            {
                // A directory holding only subfolders counts as empty, since GetFiles lists
                // top-level files only.
                if (!Directory.Exists(logDirectory) || Directory.GetFiles(logDirectory).Length == 0)
                {
                    logger.WriteToFile("Keine Logs zum Hochladen gefunden.");
                    return false;
                }

                // The name is fixed, so each run reuses the same temp file; after a failed upload
                // the file stays there until the next CreateZip removes it.
                string zipPath = Path.Combine(Path.GetTempPath(), "logs.zip");
                CreateZip(logDirectory, zipPath);

                // FileShare.Delete lets the zip be deleted below while this stream is still open.
                using (var fileStream = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
                using (var content = new MultipartFormDataContent
                {
                    { new StreamContent(fileStream), "file", "logs.zip" }
                })
                {
                    var response = await MakeRequestAsync(HttpMethod.Post, "/v3/setup/logs", content);

                    if (response != null && response.IsSuccessStatusCode)
                    {
                        logger.WriteToFile("Log-Dateien erfolgreich hochgeladen.");
                        File.Delete(zipPath);
                        return true;
                    }

                    logger.WriteToFile($"Fehler beim Hochladen der Logs: {response?.StatusCode}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                logger.WriteToFile("Fehler beim Hochladen der Logs: " + ex.Message);
                return false;
            }
        }

        private void CreateZip(string sourceDirectory, string destinationZipFile)
        {
            // CreateFromDirectory throws if the target file already exists, so a leftover zip from
            // an earlier run is removed first.
            if (File.Exists(destinationZipFile))
            {
                File.Delete(destinationZipFile);
            }

            // Passing false for includeBaseDirectory puts the log files at the archive root rather
            // than under a folder entry.
            ZipFile.CreateFromDirectory(sourceDirectory, destinationZipFile, CompressionLevel.Optimal, false);
            logger.WriteToFile("Logs erfolgreich als ZIP gepackt: " + destinationZipFile);
        }
    }
}
