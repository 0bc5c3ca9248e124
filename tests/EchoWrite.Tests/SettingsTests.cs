using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace EchoWrite.Tests
{
    public class SettingsTests
    {
        private static readonly string ConfigPath = Path.Combine(TestSetup.AppFolder, "config.json");

        [Fact]
        public void Settings_AreKeptAcrossStarts_AndAMissingOrCorruptFileGivesTheDefaults()
        {
            File.Delete(ConfigPath);
            var manager = new ConfigManager();
            Config config = manager.GetConfig();
            Assert.Equal("openai", config.TranscriptionMethod);
            Assert.Equal("Ctrl+Alt+T", config.Shortcuts.TranslateRecording);
            Assert.Empty(config.CustomPrompts);

            config.TranscriptionMethod = "local";
            config.TargetLanguage = "German";
            config.Shortcuts.StartRecording = "Ctrl+Shift+F9";
            config.CustomPrompts.Add(new CustomPrompt { Id = "p1", Name = "Formal", Prompt = "Rewrite formally", Shortcut = "Ctrl+Alt+F" });
            manager.SaveConfig(config);

            Config reloaded = new ConfigManager().GetConfig();
            Assert.Equal("local", reloaded.TranscriptionMethod);
            Assert.Equal("German", reloaded.TargetLanguage);
            Assert.Equal("Ctrl+Shift+F9", reloaded.Shortcuts.StartRecording);
            CustomPrompt prompt = Assert.Single(reloaded.CustomPrompts);
            Assert.Equal(("p1", "Formal", "Rewrite formally", "Ctrl+Alt+F"), (prompt.Id, prompt.Name, prompt.Prompt, prompt.Shortcut));

            File.WriteAllText(ConfigPath, "{ not json");
            Assert.Equal("openai", new ConfigManager().GetConfig().TranscriptionMethod);
        }

        [Fact]
        public void History_KeepsEntriesNewestFirst_AcrossStarts_UntilCleared()
        {
            var history = new HistoryManager();
            history.ClearHistory();
            int changes = 0;
            history.HistoryChanged += (s, e) => changes++;

            history.AddEntry("first text", "Transcription");
            history.AddEntry("zweiter Text", "Translation");

            Assert.Equal(2, changes);
            var reloaded = new HistoryManager().GetHistory();
            Assert.Equal(new[] { "zweiter Text", "first text" }, reloaded.ConvertAll(item => item.Content));
            Assert.Equal(new[] { "Translation", "Transcription" }, reloaded.ConvertAll(item => item.Mode));

            history.ClearHistory();
            Assert.Empty(history.GetHistory());
            Assert.Empty(new HistoryManager().GetHistory());
        }

        [Fact]
        public async Task License_IsRefusedWithoutTheServer_AndLeavesTheSettingsAsTheyWere()
        {
            File.Delete(ConfigPath);
            var configManager = new ConfigManager();
            var license = new LicenseManager(configManager);

            Assert.False(await license.ActivateLicenseAsync("user@example.com", "ABCD-EFGH-IJKL"));
            Assert.False(license.IsLicensed);
            Assert.Equal(string.Empty, configManager.GetConfig().UserEmail);
            Assert.Equal(string.Empty, configManager.GetConfig().LicenseKey);

            configManager.GetConfig().UserEmail = "user@example.com";
            configManager.GetConfig().LicenseKey = "ABCD-EFGH-IJKL";
            await license.ValidateLicenseAsync();
            Assert.False(license.IsLicensed);
        }
    }
}
