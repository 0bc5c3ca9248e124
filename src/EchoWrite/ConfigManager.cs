using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace EchoWrite
{
    /// <summary>
    /// User settings, saved as config.json in %LocalAppData%/EchoWrite
    /// </summary>
    public class Config
    {
        /// <summary>OpenAI API key, used by cloud transcription and text processing.</summary>
        public string OpenAIApiKey { get; set; } = string.Empty;

        /// <summary>Transcription provider: "openai" or "local".</summary>
        public string TranscriptionMethod { get; set; } = "openai";

        /// <summary>Local Whisper model, a WhisperModelType name.</summary>
        public string LocalModelType { get; set; } = "Base";

        /// <summary>OpenAI transcription model.</summary>
        public string TranscriptionModel { get; set; } = "whisper-1";

        /// <summary>Text processing provider: "openai" or "local".</summary>
        public string LlmProvider { get; set; } = "openai";

        /// <summary>Local LLM model, a key of LlmModelManager.</summary>
        public string LocalLlmModelType { get; set; } = "Llama1B";

        /// <summary>OpenAI chat model for translation and custom prompts.</summary>
        public string TranslationModel { get; set; } = "gpt-4o-mini";

        /// <summary>Microphone device number; null for the default device.</summary>
        public string? SelectedMicId { get; set; }

        /// <summary>Global keyboard shortcuts.</summary>
        public ShortcutConfig Shortcuts { get; set; } = new ShortcutConfig();

        /// <summary>Language that translation targets.</summary>
        public string TargetLanguage { get; set; } = "English";

        /// <summary>User-defined prompts, each with its own shortcut.</summary>
        public List<CustomPrompt> CustomPrompts { get; set; } = new List<CustomPrompt>();

        /// <summary>Whether the settings window stays hidden at start.</summary>
        public bool StartMinimized { get; set; }

        /// <summary>Whether Windows starts EchoWrite at logon.</summary>
        public bool RunOnStartup { get; set; }

        /// <summary>Email of the licence holder.</summary>
        public string UserEmail { get; set; } = string.Empty;

        /// <summary>Licence key, stored once the licence server accepted it.</summary>
        public string LicenseKey { get; set; } = string.Empty;
    }

    /// <summary>
    /// Global keyboard shortcuts, as "Ctrl+Alt+R"
    /// </summary>
    public class ShortcutConfig
    {
        /// <summary>Starts recording.</summary>
        public string StartRecording { get; set; } = "Ctrl+Alt+R";

        /// <summary>Stops recording and pastes the transcription.</summary>
        public string StopRecording { get; set; } = "Ctrl+Alt+S";

        /// <summary>Stops recording and pastes the translation.</summary>
        public string TranslateRecording { get; set; } = "Ctrl+Alt+T";
    }

    /// <summary>
    /// A user-defined instruction applied to the transcription
    /// </summary>
    public class CustomPrompt
    {
        /// <summary>Unique identifier.</summary>
        public string Id { get; set; } = string.Empty;

        /// <summary>Name shown in the list.</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>Instruction given to the language model.</summary>
        public string Prompt { get; set; } = string.Empty;

        /// <summary>Shortcut that stops recording and applies this prompt.</summary>
        public string Shortcut { get; set; } = string.Empty;
    }

    /// <summary>
    /// Loads and saves the user settings
    /// </summary>
    public class ConfigManager
    {
        private readonly string _configFilePath;
        private Config _config;

        /// <summary>
        /// Loads the saved settings, or the defaults when there are none or they can't be read.
        /// </summary>
        public ConfigManager()
        {
            string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EchoWrite");
            Directory.CreateDirectory(appDataPath);
            _configFilePath = Path.Combine(appDataPath, "config.json");

            _config = new Config();
            try
            {
                if (File.Exists(_configFilePath))
                {
                    _config = JsonSerializer.Deserialize<Config>(File.ReadAllText(_configFilePath)) ?? new Config();
                }
            }
            catch (Exception)
            {
                // Unreadable settings: keep the defaults
            }
        }

        /// <summary>
        /// Returns the live settings, which callers change and then save.
        /// </summary>
        public Config GetConfig()
        {
            return _config;
        }

        /// <summary>
        /// Keeps the given settings and writes them to disk.
        /// </summary>
        public void SaveConfig(Config config)
        {
            _config = config;
            File.WriteAllText(_configFilePath, JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
