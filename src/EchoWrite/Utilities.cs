/*
 * Static helpers with no shared state. They compare a version string with the executing assembly,
 * format byte counts, stream a download to disk with progress and remove the partial file on
 * failure, read a remote file's size from a HEAD request, delete files quietly, and add or remove
 * a per-user Windows startup entry. The two network helpers take the caller's HttpClient rather
 * than creating one.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace EchoWrite
{
    /// <summary>
    /// Utility methods for the EchoWrite application
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// Checks if a version string is semantically greater than the current assembly version.
        /// </summary>
        public static bool IsNewerVersion(string remoteVersionString)
        {
            // A null or empty remote version is treated as not newer.
            if (string.IsNullOrEmpty(remoteVersionString)) return false;
            
            // TryParse accepts two to four numeric components, such as "1.2.3"; a form like "v1.2"
            // fails and falls through to false.
            if (Version.TryParse(remoteVersionString, out Version? remoteVersion))
            {
                var currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
                return remoteVersion > currentVersion;
            }
            
            return false;
        }

        /// <summary>
        /// Formats a file size in bytes to a human-readable string
        /// </summary>
        public static string FormatFileSize(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            int order = 0;
            decimal size = bytes;
            // Math.Round uses banker's rounding, so the loop divides only while size exceeds 512:
            // 600 becomes "0.6 KB", 1536 becomes "1.5 KB", and 512 stays "512.0 B".
            while (Math.Round(size / 1024) >= 1)
            {
                size /= 1024;
                order++;
            }
            // n1 prints one decimal place using the current culture's separators.
            return String.Format("{0:n1} {1}", size, sizes[order]);
        }

        /// <summary>
        /// Streams a file from the given address to disk, reporting percent progress; a partial file is deleted on failure or cancellation.
        /// </summary>
        public static async Task DownloadFileAsync(HttpClient httpClient, string url, string destinationPath, IProgress<double>? progress, CancellationToken cancellationToken)
        {
            // The parent folder is created first; the null-forgiving operator assumes the path has
            // a directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);

            try
            {
                // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                // through the buffer instead of being held in memory.
                using (var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                {
                    response.EnsureSuccessStatusCode();

                    // ContentLength is null when the server sends no length, for example with
                    // chunked transfer, and then no progress is reported.
                    var totalBytes = response.Content.Headers.ContentLength;

                    using (var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken))
                    using (var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                    {
                        var totalRead = 0L;
                        var buffer = new byte[8192];
                        var isMoreToRead = true;

                        do
                        {
                            // A read of 0 bytes marks the end of the stream and ends the loop.
                            var read = await contentStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
                            if (read == 0)
                            {
                                isMoreToRead = false;
                            }
                            else
                            {
                                await fileStream.WriteAsync(buffer, 0, read, cancellationToken);
                                totalRead += read;

                                if (totalBytes.HasValue)
                                {
                                    // Progress is a percentage: 4096 bytes read out of 16384
                                    // reports 25.
                                    progress?.Report((double)totalRead / totalBytes.Value * 100);
                                }
                            }
                        }
                        while (isMoreToRead);
                    }
                }
            }
            catch (Exception)
            {
                // Clean up partial file
                if (File.Exists(destinationPath))
                {
                    // Errors from the delete are swallowed so that the caller sees the original
                    // download exception.
                    try { File.Delete(destinationPath); } catch { }
                }
                // A bare throw keeps the original stack trace; cancellation reaches the caller as
                // an OperationCanceledException.
                throw;
            }
        }

        /// <summary>
        /// Returns the size of a remote file from a HEAD request, or 0 when it is unknown.
        /// </summary>
        public static async Task<long> GetRemoteFileSizeAsync(HttpClient httpClient, string url)
        {
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Head, url))
                {
                    using (var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                    {
                        // Any other status, a missing Content-Length or an exception yields 0,
                        // which cannot be told apart from an empty file.
                        if (response.IsSuccessStatusCode && response.Content.Headers.ContentLength.HasValue)
                        {
                            return response.Content.Headers.ContentLength.Value;
                        }
                    }
                }
            }
            catch
            {
                // Ignore errors, return 0
            }
            return 0;
        }

        /// <summary>
        /// Deletes a file; false when it wasn't there or couldn't be deleted.
        /// </summary>
        public static bool DeleteFile(string path)
        {
            try
            {
                // A missing file is not an error; it just returns false.
                if (File.Exists(path))
                {
                    File.Delete(path);
                    return true;
                }
            }
            catch
            {
                // Ignore errors
            }
            return false;
        }
        
        /// <summary>
        /// Sets up or removes the application from Windows startup
        /// </summary>
        public static void SetStartup(bool enable)
        {
            try 
            {
                string keyName = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
                // Opens the current user's Run key for writing, so no admin rights are needed; if
                // the key is absent, OpenSubKey returns null and the null-conditional calls do
                // nothing.
                using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(keyName, true))
                {
                    if (enable)
                    {
                        // The path is quoted so that spaces in the install folder survive when
                        // Windows launches the program at logon.
                        string appPath = System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileName;
                        key?.SetValue("EchoWrite", $"\"{appPath}\"");
                    }
                    else
                    {
                        // Passing false means no exception is thrown when the value is already
                        // absent.
                        key?.DeleteValue("EchoWrite", false);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Failures are only written to the console; the caller gets no signal.
                Console.WriteLine("Error setting startup: " + ex.Message);
            }
        }
    }
}
