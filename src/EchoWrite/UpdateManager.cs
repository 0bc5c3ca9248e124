/*
 * Checks for and installs application updates. CheckForUpdatesAsync downloads a JSON version
 * record, deserializes it into UpdateInfo, and returns it only when Utilities.IsNewerVersion finds
 * its Version higher than the running assembly's; in every other case it returns null.
 * DownloadAndInstallAsync saves an installer from a given address to the temp folder, starts
 * msiexec on it in passive mode, then shuts the WPF application down, showing a message box if any
 * step fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace EchoWrite
{
    public class UpdateInfo
    {
        public string Version { get; set; }
        public string DownloadUrl { get; set; }
        public bool Mandatory { get; set; }
    }

    public class UpdateManager
    {
        private const string VersionUrl = "https://updates.example/download/version.json";

        public async Task<UpdateInfo?> CheckForUpdatesAsync()
        {
            try
            {
                using var client = new HttpClient();
                // The no-cache request header asks caches along the way not to answer with a stale
                // copy of the version record.
                client.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
                var json = await client.GetStringAsync(VersionUrl);
                // Case-insensitive matching lets keys such as "version" or "downloadUrl" bind to
                // the Pascal-case properties.
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var info = JsonSerializer.Deserialize<UpdateInfo>(json, options);
                
                // Compare Versions using centralized logic
                if (info != null && Utilities.IsNewerVersion(info.Version))
                {
                    return info;
                }
            }
            catch (Exception)
            {
                // Ignore update check failures
            }
            // Null covers a missing, unparsable or not-newer record and any network or JSON
            // failure alike, so callers cannot tell "no update" from "check failed".
            return null;
        }

        public async Task DownloadAndInstallAsync(string url)
        {
            try 
            {
                // The fixed file name means each download overwrites the installer left by the
                // previous one.
                string tempFile = Path.Combine(Path.GetTempPath(), "EchoWriteInstaller.msi");
                using (var client = new HttpClient())
                {
                    var data = await client.GetByteArrayAsync(url);
                    await File.WriteAllBytesAsync(tempFile, data);
                }

                // Launch MSI installer
                Process.Start(new ProcessStartInfo
                {
                    FileName = "msiexec",
                    Arguments = $"/i \"{tempFile}\" /passive",
                    UseShellExecute = true
                });

                // Close the app
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                // Shutdown sits after Process.Start inside the try, so a failed download, write or
                // launch leaves the application running.
                MessageBox.Show($"Failed to install update: {ex.Message}", "Update Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
