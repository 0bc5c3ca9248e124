using System;
using System.Reflection;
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
            if (string.IsNullOrEmpty(remoteVersionString)) return false;
            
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
            while (Math.Round(size / 1024) >= 1)
            {
                size /= 1024;
                order++;
            }
            return String.Format("{0:n1} {1}", size, sizes[order]);
        }
        
        /// <summary>
        /// Sets up or removes the application from Windows startup
        /// </summary>
        public static void SetStartup(bool enable)
        {
            try 
            {
                string keyName = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
                using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(keyName, true))
                {
                    if (enable)
                    {
                        string appPath = System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileName;
                        key?.SetValue("EchoWrite", $"\"{appPath}\"");
                    }
                    else
                    {
                        key?.DeleteValue("EchoWrite", false);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Console.WriteLine("Error setting startup: " + ex.Message);
            }
        }
    }
}
