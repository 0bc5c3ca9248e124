using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace EchoWrite
{
    /// <summary>
    /// Checks the licence with the licence server; translation and custom prompts need it
    /// </summary>
    public class LicenseManager
    {
        private const string LicenseApiUrl = "https://licensing.example/api/v1/licenses/";
        private const string PurchaseUrl = "https://echowrite.example/buy";

        private readonly ConfigManager _configManager;
        private readonly HttpClient _httpClient;
        private readonly string _logFilePath;

        /// <summary>
        /// True once the licence server has accepted the user's email and key.
        /// </summary>
        public bool IsLicensed { get; private set; }

        /// <summary>
        /// Creates the manager over the settings that hold the email and key.
        /// </summary>
        public LicenseManager(ConfigManager configManager)
        {
            _configManager = configManager;
            _httpClient = new HttpClient();

            string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EchoWrite");
            Directory.CreateDirectory(appDataPath);
            _logFilePath = Path.Combine(appDataPath, "license.log");
        }

        /// <summary>
        /// Asks the licence server again about the stored email and key.
        /// </summary>
        public async Task ValidateLicenseAsync()
        {
            var config = _configManager.GetConfig();
            if (string.IsNullOrWhiteSpace(config.UserEmail) || string.IsNullOrWhiteSpace(config.LicenseKey))
            {
                IsLicensed = false;
                return;
            }
            IsLicensed = await AskServerAsync("validate", config.UserEmail, config.LicenseKey);
        }

        /// <summary>
        /// Activates a licence; only the server's acceptance stores the email and key.
        /// </summary>
        /// <returns>True when the server accepted the licence.</returns>
        public async Task<bool> ActivateLicenseAsync(string email, string key)
        {
            if (!await AskServerAsync("activate", email, key))
            {
                return false;
            }

            var config = _configManager.GetConfig();
            config.UserEmail = email;
            config.LicenseKey = key;
            _configManager.SaveConfig(config);
            IsLicensed = true;
            return true;
        }

        /// <summary>
        /// Returns the address of the purchase page.
        /// </summary>
        public string GetPurchaseUrl()
        {
            return PurchaseUrl;
        }

        private async Task<bool> AskServerAsync(string action, string email, string key)
        {
            try
            {
                var payload = JsonSerializer.Serialize(new { email, license_key = key });
                var response = await _httpClient.PostAsync(LicenseApiUrl + action, new StringContent(payload, Encoding.UTF8, "application/json"));
                var responseString = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    LogMessage($"Licence {action} refused: {response.StatusCode}");
                    return false;
                }

                using (JsonDocument doc = JsonDocument.Parse(responseString))
                {
                    bool valid = doc.RootElement.TryGetProperty("valid", out var validElement) && validElement.ValueKind == JsonValueKind.True;
                    LogMessage($"Licence {action}: {(valid ? "accepted" : "refused")}");
                    return valid;
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Licence {action} failed: {ex.Message}");
                return false;
            }
        }

        private void LogMessage(string message)
        {
            try
            {
                string logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [LicenseManager] {message}";
                File.AppendAllText(_logFilePath, logEntry + Environment.NewLine);
            }
            catch { }
        }
    }
}
