/*
 * Brings local program files in line with a JSON manifest fetched over HTTP. CheckForUpdates loads
 * the remote list and compares each entry with the file under the application directory by
 * existence, size and MD5. It downloads each differing file, retrying up to five times until the
 * written file's hash matches. Once the loop ends, the remote manifest is saved as the local
 * manifest under Settings.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace RaceDirector.Classes
{
    internal static class UpdateManager
    {
        /// <summary>
        /// Manifest paths are appended here by plain string concatenation, both for local files
        /// and, with the host, for download URLs.
        /// </summary>
        private static readonly string LocalPath = AppDomain.CurrentDomain.BaseDirectory;

        private const string HostPath = "https://updates.example";

        public static async Task CheckForUpdates()
        {
            List<FileManifestEntry> remoteFiles = await GetManifestFromServer(HostPath + "/srd/version_manifest.json");

            // A failed fetch or parse comes back as null, so no file is touched and the local
            // manifest stays as it was.
            if (remoteFiles == null)
            {
                Logging.Error("Could not load remote version manifest file, update check cannot be performed");

                return;
            }

            List<FileManifestEntry> localFiles = await Task.Run(() => GetLocalManifest());

            if (localFiles == null)
            {
                Logging.Warn("Local version manifest file not found, will be generated at /Settings/version_manifest.json");
            }

            List<FileManifestEntry> filesToUpdate = GetFilesToUpdate(remoteFiles);

            foreach (FileManifestEntry file in filesToUpdate)
            {
                Logging.Info($"Downloading \"{file.RelativePath}\" ({file.FileSize} bytes)");

                int attempt = 0;

                bool validHash = false;

                // Up to five download-and-verify rounds; any round that throws or produces a wrong
                // hash is followed by a 500 ms pause, and the loop stops at the first matching
                // hash.
                while (attempt < 5 && !validHash)
                {
                    attempt++;

                    try
                    {
                        await DownloadFile(file);

                        validHash = await VerifyFile(file);

                    }
                    catch(Exception ex)
                    {
                        Logging.Error($"Error while downloading/verifying \"{file.RelativePath}\", retrying ({attempt} of 5)");

                        await Task.Delay(500);

                        // Skips the hash-mismatch message, since the failure was already logged.
                        continue;
                    }

                    if (!validHash)
                    {
                        Logging.Error($"File \"{file.RelativePath}\" hash does not match expected, retrying ({attempt} of 5)");

                        await Task.Delay(500);
                    }
                }

                // A file that never verifies is logged and skipped; the remaining files are still
                // processed, and whatever was last written to disk stays in place.
                if (!validHash)
                {
                    Logging.Error($"File \"{file.RelativePath}\" failed to download after 5 attempts.");

                    continue;
                }

                Logging.Info($"File \"{file.RelativePath}\" updated successfully");
            }

            // Runs once after every listed file has been tried, whatever each outcome, and saves
            // the remote list as received.
            UpdateLocalManifest(remoteFiles);
        }

        private static async Task<List<FileManifestEntry>> GetManifestFromServer(string url)
        {
            Logging.Info("Loading remote version manifest file from " + url);

            try
            {
                using (HttpClient client = new HttpClient())
                {
                    string json = await client.GetStringAsync(url);

                    return JsonConvert.DeserializeObject<List<FileManifestEntry>>(json);
                }
            }
            catch (Exception ex)
            {
                // Any network or JSON error is reported as null, which makes the caller stop.
                return null;
            }
        }

        private static List<FileManifestEntry> GetLocalManifest()
        {
            string localPath = LocalPath + "/Settings/version_manifest.json";

            if (!File.Exists(localPath))
            {
                return null;
            }

            Logging.Info("Loading local version manifest file");

            string json = File.ReadAllText(localPath);

            return JsonConvert.DeserializeObject<List<FileManifestEntry>>(json);
        }

        private static void UpdateLocalManifest(List<FileManifestEntry> updatedManifest)
        {
            string jsonManifest = JsonConvert.SerializeObject(updatedManifest, Formatting.Indented);

            string localManifestPath = LocalPath + "/Settings/version_manifest.json";

            // Creates or overwrites the file; the Settings folder must already exist or the write
            // throws.
            File.WriteAllText(localManifestPath, jsonManifest);
        }

        private static List<FileManifestEntry> GetFilesToUpdate(List<FileManifestEntry> serverManifest)
        {
            Logging.Info("Calculating files that require updates");

            List<FileManifestEntry> filesToUpdate = new List<FileManifestEntry>();

            foreach (var file in serverManifest)
            {
                string localFilePath = LocalPath + file.RelativePath;

                // The checks short-circuit cheapest first: a missing file or a size difference
                // skips hashing, so only same-size files are read in full for MD5.
                if (!File.Exists(localFilePath) || GetFileSize(localFilePath) != file.FileSize || CalculateMD5(localFilePath) != file.MD5Hash)
                {
                    Logging.Info("File " + file.RelativePath + " requires update");

                    filesToUpdate.Add(file);
                }
            }

            if (filesToUpdate.Count == 0)
            {
                Logging.Info("No files required update");
            }

            return filesToUpdate;
        }

        private static async Task DownloadFile(FileManifestEntry file)
        {
            using (HttpClient client = new HttpClient())
            {
                var fileData = await client.GetByteArrayAsync(HostPath + file.RelativePath);

                // The whole response is held in memory and written in one call, overwriting any
                // existing file; the target folder must already exist.
                File.WriteAllBytes(LocalPath + file.RelativePath, fileData);
            }
        }

        private static async Task<bool> VerifyFile(FileManifestEntry file)
        {
            // Hashing runs on a thread-pool thread, and the comparison is an exact string match
            // against lowercase hex, so a manifest hash in uppercase never matches.
            var hash = await Task.Run(() => CalculateMD5(LocalPath + file.RelativePath));

            if (hash != file.MD5Hash)
            {
                Logging.Error("Local file \"" + file.RelativePath + "\" hash does not match remote");

                return false;
            }

            Logging.Info("Local file \"" + file.RelativePath + "\" hash matches remote hash");

            return true;
        }

        private static ulong GetFileSize(string filePath)
        {
            FileInfo fileInfo = new FileInfo(filePath);

            return (ulong)fileInfo.Length;
        }

        private static string CalculateMD5(string filePath)
        {
            using (MD5 md5 = MD5.Create())
            {
                using (FileStream stream = File.OpenRead(filePath))
                {
                    byte[] hash = md5.ComputeHash(stream);

                    // BitConverter gives dashed uppercase pairs such as AB-01-FF; removing dashes
                    // and lowercasing yields ab01ff.
                    return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                }
            }
        }

        private class FileManifestEntry
        {
            public string RelativePath { get; set; }  
            public string MD5Hash { get; set; }       
            /// <summary>
            /// Compared with the local FileInfo.Length cast to ulong.
            /// </summary>
            public ulong FileSize { get; set; }       
            public DateTime LastModified { get; set; }
        }
    }
}
