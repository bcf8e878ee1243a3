/*
 * UploadAsync runs one upload from start to end. It reads the endpoint setting, packs the session
 * folder into an in-memory zip on a worker thread and draws an eight-character code. It then
 * either writes the zip under LocalTestRoot in a folder named after the code, or POSTs it with the
 * code as a query parameter. Both success paths pass the code and zip size to
 * LogSessionManager.RecordUpload, with the last argument telling a local save from a sent one.
 * Failures and cancellation come back as a Result with Error set.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace RaceDirector.Classes
{
    /// <summary>
    /// Sends one log session, zipped with the user's comment, to the support upload endpoint
    /// (Settings: SupportUploadEndpoint). The endpoint "test" keeps the zip in a local folder instead.
    /// The upload is recorded in the session's upload.json with its code.
    /// </summary>
    public static class LogUploader
    {
        public sealed class UploadProgress
        {
            public string Phase { get; set; }

            /// <summary>0..1; negative while the length of the phase is unknown.</summary>
            public double Fraction { get; set; }
        }

        public sealed class Result
        {
            public bool Success { get; set; }
            public string Code { get; set; }
            public string Error { get; set; }
            public string LocalFolder { get; set; }
            public string TrimNote { get; set; }
        }

        private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        public static string LocalTestRoot => SettingsManager.GetDataPath("Log", "uploads");

        public static bool IsTestMode => SettingsManager.ActiveSettings?.SupportUploadEndpoint == "test";

        public static async Task<Result> UploadAsync(LogSessionManager.SessionInfo session, string comment,
            IProgress<UploadProgress> progress, CancellationToken token)
        {
            string endpoint = SettingsManager.ActiveSettings?.SupportUploadEndpoint;
            // Test mode needs no address because no request is made; otherwise an empty or
            // whitespace-only endpoint stops the upload before any packing.
            if (!IsTestMode && string.IsNullOrWhiteSpace(endpoint))
                return new Result { Error = "No upload address is set (SupportUploadEndpoint)." };

            try
            {
                progress?.Report(new UploadProgress { Phase = "Packing log files…", Fraction = -1 });
                // Pack reads and compresses synchronously, so it runs on the thread pool; the
                // token only stops it from starting, not partway through.
                byte[] zip = await Task.Run(() => Pack(session.Path, comment), token).ConfigureAwait(false);
                string code = RandomNumberGenerator.GetString(CodeAlphabet, 8);

                if (IsTestMode)
                {
                    string folder = Path.Combine(LocalTestRoot, code);
                    Directory.CreateDirectory(folder);
                    await File.WriteAllBytesAsync(Path.Combine(folder, session.Name + ".zip"), zip, token).ConfigureAwait(false);
                    LogSessionManager.RecordUpload(session.Path, code, zip.Length, true);
                    Logging.Info($"LogUploader: session {session.Name} saved to {folder} (test mode)");
                    return new Result { Success = true, Code = code, LocalFolder = folder };
                }

                progress?.Report(new UploadProgress { Phase = "Uploading…", Fraction = -1 });
                using var client = new HttpClient();
                using var content = new ByteArrayContent(zip);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                // Appends the code as a query parameter: an endpoint already holding a query gets
                // "&code=…", a bare one "?code=…". The code's symbols need no escaping.
                string url = endpoint + (endpoint.Contains('?') ? "&" : "?") + "code=" + code;
                using var response = await client.PostAsync(url, content, token).ConfigureAwait(false);
                // A refused upload returns before RecordUpload, so the session is not marked as
                // uploaded.
                if (!response.IsSuccessStatusCode)
                    return new Result { Error = $"The upload was refused ({(int)response.StatusCode} {response.ReasonPhrase})." };

                LogSessionManager.RecordUpload(session.Path, code, zip.Length, false);
                Logging.Info($"LogUploader: session {session.Name} uploaded as {code}");
                return new Result { Success = true, Code = code };
            }
            catch (OperationCanceledException)
            {
                // HttpClient timeouts also surface as TaskCanceledException, so they land here and
                // read as a cancellation.
                return new Result { Error = "Upload cancelled." };
            }
            catch (Exception ex)
            {
                Logging.Warn("LogUploader: upload failed: " + ex.Message);
                return new Result { Error = "Upload failed: " + ex.Message };
            }
        }

        /// <summary>Zips the session folder (log files still being written included) with the comment.</summary>
        private static byte[] Pack(string sessionDir, string comment)
        {
            using var buffer = new MemoryStream();
            // leaveOpen is true so that disposing the archive at the end of this block writes the
            // zip's central directory without closing the buffer. ToArray must come after the
            // block, or the bytes are an incomplete zip.
            using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
            {
                foreach (string file in Directory.EnumerateFiles(sessionDir, "*", SearchOption.AllDirectories))
                {
                    // ReadWrite and Delete sharing let files the logger still holds open be read;
                    // the copy gets whatever is on disk at that moment.
                    using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    using var entry = archive.CreateEntry(Path.GetRelativePath(sessionDir, file)).Open();
                    source.CopyTo(entry);
                }

                using var writer = new StreamWriter(archive.CreateEntry("comment.txt").Open());
                // A null comment still produces an empty comment.txt entry.
                writer.Write(comment ?? "");
            }

            return buffer.ToArray();
        }
    }
}
