/*
 * Runs a dictation loop from global hotkeys to text pasted into another program. A start hotkey
 * begins audio capture. A stop, translate or custom-prompt hotkey ends capture, transcribes the
 * audio file on a background task, and may pass the text through an LLM text processor, which is
 * gated by the license. The result is then placed on the clipboard, pasted into the foreground
 * window with a simulated Ctrl+V, and saved to history. InitTranscriber and InitTextProcessor
 * rebuild the shared transcriber and text processor from the current configuration. Shortcuts are
 * registered only after Activate, and the recording overlay lives on the WPF dispatcher thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace EchoWrite
{
    /// <summary>
    /// Owns the recorder, keyboard hook, transcriber, text processor and overlay for the whole
    /// application. Progress is reported through StatusChanged and a log file that is truncated at
    /// each start.
    /// </summary>
    public class AppController
    {
        private ConfigManager _configManager;
        private AudioRecorder _audioRecorder;
        /// <summary>
        /// Stays null when the local Whisper model file is missing or construction throws.
        /// ValidateTranscriberReady then tries InitTranscriber once more before a recording may
        /// start.
        /// </summary>
        private ITranscriber _transcriber;
        /// <summary>
        /// Null when the local LLM file is missing, no OpenAI key is set, construction throws, or
        /// InitTranscriber returned early. In that case the translate and custom-prompt paths paste
        /// a bracketed error message instead of processed text.
        /// </summary>
        private ITextProcessor _textProcessor;
        /// <summary>
        /// Changed only by Activate and Deactivate. RegisterShortcuts refuses to run while it is
        /// false, so hotkeys can exist only between those two calls.
        /// </summary>
        private bool _isActive;
        private GlobalKeyboardHook _keyboardHook;
        /// <summary>
        /// Assigned in the constructor before the first LogMessage call, so every log line goes to
        /// the same file.
        /// </summary>
        private readonly string _logFilePath;
        /// <summary>
        /// Set true while the background transcription pipeline runs. It is cleared in that
        /// pipeline's finally block and again in StopRecording's outer catch.
        /// </summary>
        private bool _isTranscribing;
        /// <summary>
        /// Created lazily on the dispatcher by ShowRecordingOverlay and reused across sessions.
        /// Hiding keeps the instance; only Cleanup closes it and sets it to null.
        /// </summary>
        private RecordingOverlay _recordingOverlay;

        /// <summary>
        /// Read inside the transcription task to decide whether translation and custom prompts may
        /// run.
        /// </summary>
        public LicenseManager LicenseManager { get; private set; }
        /// <summary>
        /// Receives one entry per successful paste, tagged with the mode label built in
        /// StopRecording.
        /// </summary>
        public HistoryManager HistoryManager { get; private set; }

        // Add events for status changes and recording progress
        public event EventHandler<string> StatusChanged;
        /// <summary>
        /// Relays the recorder's elapsed time unchanged to outside subscribers, alongside the
        /// overlay timer update.
        /// </summary>
        public event EventHandler<TimeSpan> RecordingProgressChanged;

        /// <summary>
        /// The order matters here. The log path must exist before LogMessage runs, and the recorder
        /// must exist before InitMicrophone and the event subscriptions. Status events raised in
        /// this constructor reach only handlers added before it returns, which in practice means
        /// none.
        /// </summary>
        public AppController(ConfigManager configManager)
        {
            _configManager = configManager;
            _audioRecorder = new AudioRecorder();
            LicenseManager = new LicenseManager(_configManager);
            HistoryManager = new HistoryManager();
            _isActive = false;

            // Set up log file in user's AppData
            string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EchoWrite");
            // CreateDirectory does nothing when the folder already exists, so repeated starts are
            // harmless.
            Directory.CreateDirectory(appDataPath);
            _logFilePath = Path.Combine(appDataPath, "app_controller.log");
            
            // Clear previous log and add startup header
            try
            {
                // Empties the previous session's log. If the file cannot be written, the error is
                // swallowed and later lines are appended to whatever is already there.
                File.WriteAllText(_logFilePath, string.Empty);
            }
            catch { }
            
            LogMessage("===============================================");
            LogMessage("=== ECHOWRITE APPLICATION STARTED ===");
            LogMessage("===============================================");

            LogMessage("AppController initialized");

            // Initialize components
            _keyboardHook = new GlobalKeyboardHook();
            // InitTranscriber also calls InitTextProcessor at its end. A missing local Whisper
            // model returns early, so both engines stay null after construction.
            InitTranscriber();
            InitMicrophone();
            
            // Subscribe to recording events
            _audioRecorder.RecordingStarted += (s, e) => {
                // The recorder's start event drives both the public status and the overlay, so
                // StartRecording itself never shows the overlay.
                OnStatusChanged("Recording");
                ShowRecordingOverlay();
                LogMessage("🎤 RECORDING STARTED");
            };
            _audioRecorder.RecordingStopped += (s, e) => {
                LogMessage("🛑 RECORDING STOPPED");
            };
            // Each progress tick raises RecordingProgressChanged and then makes a synchronous
            // dispatcher call to refresh the overlay clock.
            _audioRecorder.RecordingProgress += (s, e) => {
                OnRecordingProgressChanged(e);
                UpdateRecordingOverlayTime(e);
            };
            
            // Set initial status
            OnStatusChanged("Ready");
            // The "Ready" status raised just above replaces whatever "Ready (Local)", "Ready
            // (Cloud)" or error status InitTextProcessor reported during construction.
            LogMessage("✅ AppController initialization completed - Ready for recording");
        }

        /// <summary>
        /// Rebuilds the transcriber from the current configuration. It can be called again after
        /// settings change. Every path except the missing-model return ends by rebuilding the text
        /// processor as well.
        /// </summary>
        public void InitTranscriber()
        {
            var config = _configManager.GetConfig();
            LogMessage($"Initializing transcriber with method: {config.TranscriptionMethod}");

            // Cleanup old transcriber if disposable
            if (_transcriber is IDisposable oldDisposable) oldDisposable.Dispose();
            // Setting the field to null right after disposing means that a failure below leaves
            // null behind, not a disposed object that StopRecording might still call.
            _transcriber = null;

            try
            {
                // The comparison is exact and case-sensitive. Any other value, including null or
                // "Local", takes the OpenAI branch.
                if (config.TranscriptionMethod == "local")
                {
                    var modelManager = new WhisperModelManager();
                    // With no model type configured, "Base" is used, and the path is resolved from
                    // that name by WhisperModelManager.
                    string modelType = config.LocalModelType ?? "Base";
                    string modelPath = modelManager.GetModelPath(modelType);

                    // Returning here also skips InitTextProcessor. The previous text processor is
                    // not rebuilt and is left as it was.
                    if (!File.Exists(modelPath))
                    {
                        LogMessage($"Error: Local Whisper model not found at {modelPath}");
                        OnStatusChanged($"Error: Local model not downloaded");
                        return;
                    }

                    _transcriber = new LocalWhisperTranscriber(modelPath, "auto");
                    LogMessage($"Local Whisper transcriber initialized with model: {modelType}");
                }
                else
                {
                    // The API key is passed without a blank check in this branch. StartRecording
                    // catches a blank key earlier, in ValidateTranscriberReady.
                    _transcriber = new OpenAITranscriber(config.OpenAIApiKey, config.TranscriptionModel ?? "whisper-1");
                    LogMessage("OpenAI transcriber initialized successfully");
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Error initializing transcriber: {ex.Message}");
                OnStatusChanged($"Error initializing transcriber");
            }

            InitTextProcessor();
        }

        /// <summary>
        /// Chooses a local LLM or OpenAI for translation and custom prompts. It reports "Ready
        /// (Local)", "Ready (Cloud)" or an error through StatusChanged.
        /// </summary>
        public void InitTextProcessor()
        {
            var config = _configManager.GetConfig();
            LogMessage($"Initializing text processor with provider: {config.LlmProvider}");

            // Cleanup old processor if disposable
            if (_textProcessor is IDisposable oldDisposable) oldDisposable.Dispose();
            // As in InitTranscriber, the field is cleared so a failed rebuild cannot leave a
            // disposed processor in use.
            _textProcessor = null;

            try
            {
                if (config.LlmProvider == "local")
                {
                    var modelManager = new LlmModelManager();
                    // "Llama1B" is the fallback model type when none is configured. GetModelInfo
                    // below uses the same name.
                    string modelType = config.LocalLlmModelType ?? "Llama1B";
                    string modelPath = modelManager.GetModelPath(modelType);

                    if (!File.Exists(modelPath))
                    {
                        LogMessage($"Error: Local LLM model not found at {modelPath}");
                        OnStatusChanged($"Error: Local LLM model not downloaded");
                        return;
                    }

                    var modelInfo = modelManager.GetModelInfo(modelType);
                    _textProcessor = new LocalLlmTextProcessor(modelPath, modelInfo);
                    LogMessage($"Local LLM text processor initialized with model: {modelType}");
                    // The local branch returns here, so the OpenAI code below runs only when
                    // LlmProvider is not exactly "local".
                    OnStatusChanged($"Ready (Local)");
                    return;
                }

                // Default/Fallback to OpenAI (if config was empty/cloud)
                if (string.IsNullOrWhiteSpace(config.OpenAIApiKey))
                {
                    // A blank key is not treated as an error. The status still becomes Ready, and
                    // a later translate or custom-prompt request pastes the bracketed error
                    // message.
                    LogMessage("OpenAI text processor not initialized: no API key configured.");
                }
                else
                {
                    _textProcessor = new OpenAITextProcessor(config.OpenAIApiKey, config.TranslationModel ?? "gpt-4o-mini");
                    LogMessage("OpenAI text processor initialized successfully");
                }
                // The label follows TranscriptionMethod, not LlmProvider. For example, a local
                // transcriber with a cloud LLM reports "Ready (Local)".
                string mode = config.TranscriptionMethod == "local" ? "Local" : "Cloud";
                OnStatusChanged($"Ready ({mode})");
            }
            catch (Exception ex)
            {
                LogMessage($"Error initializing text processor: {ex.Message}");
                OnStatusChanged($"Error initializing text processor");
            }
        }

        /// <summary>
        /// A null SelectedMicId leaves the recorder on its default device. Any non-null value, even
        /// an empty string, is passed to SetMicrophone.
        /// </summary>
        public void InitMicrophone()
        {
            var config = _configManager.GetConfig();
            if (config.SelectedMicId != null)
            {
                _audioRecorder.SetMicrophone(config.SelectedMicId);
                LogMessage($"Microphone initialized with ID: {config.SelectedMicId}");
            }
            else
            {
                LogMessage("No microphone selected, using default microphone");
            }
        }

        /// <summary>
        /// These Win32 user32 imports support capturing the target window, checking that it is
        /// valid, and delivering the paste keystrokes or message.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern uint MapVirtualKey(uint uCode, uint uMapType);

        [DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError=true)]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        /// <summary>
        /// Key flags and window message values used with keybd_event and PostMessage in
        /// PasteTextToActiveWindow.
        /// </summary>
        private const uint KEYEVENTF_KEYUP = 0x0002;
        private const uint KEYEVENTF_EXTENDEDKEY = 0x0001;
        private const byte VK_CONTROL = 0x11;
        private const byte VK_V = 0x56;
        private const uint WM_KEYDOWN = 0x0100;
        private const uint WM_KEYUP = 0x0101;
        private const uint WM_PASTE = 0x0302;

        /// <summary>
        /// Registers start, stop and translate hotkeys, plus one hotkey per custom prompt that has
        /// a shortcut, all read from the current configuration. Each registration has its own try
        /// block, so one bad entry does not stop the others.
        /// </summary>
        public void RegisterShortcuts()
        {
            if (!_isActive)
            {
                LogMessage("Cannot register shortcuts: AppController is not active");
                return;
            }

            // Clear previous shortcuts
            _keyboardHook.UnhookAllKeys();
            // All hooks are removed first, so calling this again after a settings change replaces
            // the hotkeys instead of adding duplicates.
            LogMessage("Previous shortcuts cleared");
            
            var config = _configManager.GetConfig();
            
            // Start recording shortcut
            try
            {
                var startShortcut = ParseShortcut(config.Shortcuts.StartRecording);
                if (ValidateShortcut(startShortcut, "Start Recording"))
                {
                    // The start callback runs StartRecording directly. That method does the
                    // readiness checks and ignores the request when a recording is already
                    // running.
                    _keyboardHook.RegisterHotKey(startShortcut, () => {
                        StartRecording();
                    });
                    LogMessage($"Registered start recording shortcut: {config.Shortcuts.StartRecording}");
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Error registering start recording shortcut: {ex.Message}");
            }
            
            // Stop recording shortcut
            try
            {
                var stopShortcut = ParseShortcut(config.Shortcuts.StopRecording);
                if (ValidateShortcut(stopShortcut, "Stop Recording"))
                {
                    // With no argument, the stop path pastes the plain transcription without any
                    // LLM step.
                    _keyboardHook.RegisterHotKey(stopShortcut, () => {
                        StopRecording();
                    });
                    LogMessage($"Registered stop recording shortcut: {config.Shortcuts.StopRecording}");
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Error registering stop recording shortcut: {ex.Message}");
            }
            
            // Translate recording shortcut
            try
            {
                var translateShortcut = ParseShortcut(config.Shortcuts.TranslateRecording);
                if (ValidateShortcut(translateShortcut, "Translate Recording"))
                {
                    // "TRANSLATE" is a marker prompt id. StopRecording treats that exact string as
                    // the translation request, so a custom prompt whose Id is also "TRANSLATE"
                    // would be handled as a translation.
                    _keyboardHook.RegisterHotKey(translateShortcut, () => {
                        StopRecording("TRANSLATE");
                    });
                    LogMessage($"Registered translate recording shortcut: {config.Shortcuts.TranslateRecording}");
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Error registering translate recording shortcut: {ex.Message}");
            }

            // Custom prompt shortcuts
            if (config.CustomPrompts != null)
            {
                // A null CustomPrompts list skips this block. Prompts with a blank Shortcut get no
                // hotkey but remain in configuration.
                foreach (var prompt in config.CustomPrompts)
                {
                    if (!string.IsNullOrWhiteSpace(prompt.Shortcut))
                    {
                        try
                        {
                            var customShortcut = ParseShortcut(prompt.Shortcut);
                            if (ValidateShortcut(customShortcut, $"Custom Prompt: {prompt.Name}"))
                            {
                                // Only the id is captured, so StopRecording looks up the prompt in
                                // configuration when the key is pressed. Later edits to its text
                                // apply without re-registering, and a deleted prompt logs a
                                // warning.
                                string promptId = prompt.Id;
                                _keyboardHook.RegisterHotKey(customShortcut, () => {
                                    StopRecording(promptId);
                                });
                                LogMessage($"Registered custom prompt shortcut ({prompt.Name}): {prompt.Shortcut}");
                            }
                        }
                        catch (Exception ex)
                        {
                            LogMessage($"Error registering shortcut for custom prompt '{prompt.Name}': {ex.Message}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Splits a string such as "Ctrl+Shift+F9" on '+' and returns (F9, true, false, true).
        /// Modifier names are matched case-insensitively. Every other part is run through
        /// ParseSpecialKey, and the last such part wins. For example, "Ctrl+A+B" gives B, and
        /// "Ctrl+F9+Foo" gives None because the unparsable part overwrites F9.
        /// </summary>
        private Tuple<System.Windows.Forms.Keys, bool, bool, bool> ParseShortcut(string shortcut)
        {
            System.Windows.Forms.Keys key = System.Windows.Forms.Keys.None;
            bool ctrl = false;
            bool alt = false;
            bool shift = false;
            
            // An empty or whitespace shortcut yields key None, which ValidateShortcut then
            // rejects.
            if (string.IsNullOrWhiteSpace(shortcut))
            {
                LogMessage("Empty shortcut provided");
                return Tuple.Create(System.Windows.Forms.Keys.None, false, false, false);
            }
            
            // A literal plus sign cannot be bound as a key. For example, "Ctrl++" splits into
            // "Ctrl" and two empty parts, and the empty parts parse to None. "PLUS" is the way to
            // name that key.
            string[] parts = shortcut.Split('+');
            foreach (var part in parts)
            {
                string keyPart = part.Trim();
                if (keyPart.Equals("Ctrl", StringComparison.OrdinalIgnoreCase) || keyPart.Equals("Control", StringComparison.OrdinalIgnoreCase))
                {
                    ctrl = true;
                }
                else if (keyPart.Equals("Alt", StringComparison.OrdinalIgnoreCase))
                {
                    alt = true;
                }
                else if (keyPart.Equals("Shift", StringComparison.OrdinalIgnoreCase))
                {
                    shift = true;
                }
                else
                {
                    // A part that fails to parse still overwrites any key found earlier, so a
                    // later typo cancels a valid key.
                    key = ParseSpecialKey(keyPart);
                    if (key == System.Windows.Forms.Keys.None)
                    {
                        LogMessage($"Failed to parse key: {keyPart}");
                    }
                }
            }
            
            LogMessage($"Parsed shortcut: Key={key}, Ctrl={ctrl}, Alt={alt}, Shift={shift}");
            return Tuple.Create(key, ctrl, alt, shift);
        }
        
        /// <summary>
        /// Parse special key names that might not be recognized by the regular enum parsing
        /// </summary>
        private System.Windows.Forms.Keys ParseSpecialKey(string keyString)
        {
            // Handle special case keys
            switch (keyString.ToUpperInvariant())
            {
                // Numpad keys
                case "NUMPAD0": return System.Windows.Forms.Keys.NumPad0;
                // Digit keys on the numeric keypad map to the NumPad codes, which differ from the
                // top-row digits that the enum names D0 to D9.
                case "NUMPAD1": return System.Windows.Forms.Keys.NumPad1;
                case "NUMPAD2": return System.Windows.Forms.Keys.NumPad2;
                case "NUMPAD3": return System.Windows.Forms.Keys.NumPad3;
                case "NUMPAD4": return System.Windows.Forms.Keys.NumPad4;
                case "NUMPAD5": return System.Windows.Forms.Keys.NumPad5;
                case "NUMPAD6": return System.Windows.Forms.Keys.NumPad6;
                case "NUMPAD7": return System.Windows.Forms.Keys.NumPad7;
                case "NUMPAD8": return System.Windows.Forms.Keys.NumPad8;
                case "NUMPAD9": return System.Windows.Forms.Keys.NumPad9;
                // Two spellings are accepted for each numpad operator, and both give the same Keys
                // value.
                case "NUMPADPLUS":
                case "NUMPADADD": return System.Windows.Forms.Keys.Add;
                case "NUMPADMINUS":
                case "NUMPADSUBTRACT": return System.Windows.Forms.Keys.Subtract;
                case "NUMPADMULTIPLY": return System.Windows.Forms.Keys.Multiply;
                case "NUMPADDIVIDE": return System.Windows.Forms.Keys.Divide;
                case "NUMPADDOT":
                case "NUMPADDECIMAL": return System.Windows.Forms.Keys.Decimal;
                // NUMPADENTER gives the same Keys.Enter as ENTER, so the two Enter keys cannot be
                // told apart as shortcuts.
                case "NUMPADENTER": return System.Windows.Forms.Keys.Enter;
                
                // Function keys explicitly
                case "F1": return System.Windows.Forms.Keys.F1;
                case "F2": return System.Windows.Forms.Keys.F2;
                case "F3": return System.Windows.Forms.Keys.F3;
                case "F4": return System.Windows.Forms.Keys.F4;
                case "F5": return System.Windows.Forms.Keys.F5;
                case "F6": return System.Windows.Forms.Keys.F6;
                case "F7": return System.Windows.Forms.Keys.F7;
                case "F8": return System.Windows.Forms.Keys.F8;
                case "F9": return System.Windows.Forms.Keys.F9;
                case "F10": return System.Windows.Forms.Keys.F10;
                case "F11": return System.Windows.Forms.Keys.F11;
                case "F12": return System.Windows.Forms.Keys.F12;
                
                // Special keys
                case "SPACE":
                // The words from here to the arrow keys accept common short and long forms, such
                // as "PGUP" and "PAGEUP" or "DEL" and "DELETE".
                case "SPACEBAR": return System.Windows.Forms.Keys.Space;
                case "ENTER":
                case "RETURN": return System.Windows.Forms.Keys.Enter;
                case "ESC":
                case "ESCAPE": return System.Windows.Forms.Keys.Escape;
                case "TAB": return System.Windows.Forms.Keys.Tab;
                case "BACKSPACE":
                case "BACK": return System.Windows.Forms.Keys.Back;
                case "DEL":
                case "DELETE": return System.Windows.Forms.Keys.Delete;
                case "INS":
                case "INSERT": return System.Windows.Forms.Keys.Insert;
                case "HOME": return System.Windows.Forms.Keys.Home;
                case "END": return System.Windows.Forms.Keys.End;
                case "PAGEUP":
                case "PGUP": return System.Windows.Forms.Keys.PageUp;
                case "PAGEDOWN":
                case "PGDN": return System.Windows.Forms.Keys.PageDown;
                case "UPARROW":
                case "UP": return System.Windows.Forms.Keys.Up;
                case "DOWNARROW":
                case "DOWN": return System.Windows.Forms.Keys.Down;
                case "LEFTARROW":
                case "LEFT": return System.Windows.Forms.Keys.Left;
                case "RIGHTARROW":
                case "RIGHT": return System.Windows.Forms.Keys.Right;
                
                // Common symbol keys
                case "SEMICOLON":
                // Symbols map to the Oem key codes. Which character each physical key prints
                // depends on the active keyboard layout.
                case ";": return System.Windows.Forms.Keys.Oem1;
                case "COMMA":
                case ",": return System.Windows.Forms.Keys.Oemcomma;
                case "PERIOD":
                case ".": return System.Windows.Forms.Keys.OemPeriod;
                case "SLASH":
                case "/": return System.Windows.Forms.Keys.OemQuestion;
                case "BACKSLASH":
                case "\\": return System.Windows.Forms.Keys.OemPipe;
                case "QUOTE":
                case "'": return System.Windows.Forms.Keys.OemQuotes;
                case "LEFTBRACKET":
                case "[": return System.Windows.Forms.Keys.OemOpenBrackets;
                case "RIGHTBRACKET":
                case "]": return System.Windows.Forms.Keys.OemCloseBrackets;
                case "MINUS":
                case "-": return System.Windows.Forms.Keys.OemMinus;
                // "PLUS" and "=" both give Oemplus, the single key that carries '=' and '+'.
                case "PLUS":
                case "=": return System.Windows.Forms.Keys.Oemplus;
                case "TILDE":
                case "`": return System.Windows.Forms.Keys.Oemtilde;
                
                // Names not listed above, such as "A" or "D1", go to a case-insensitive
                // Enum.TryParse. That call also accepts a numeric string as a raw enum value.
                default:
                    // Try enum parsing for standard keys
                    if (Enum.TryParse<System.Windows.Forms.Keys>(keyString, true, out var result))
                    {
                        return result;
                    }
                    // None signals failure to ParseShortcut, which logs the unparsed part.
                    return System.Windows.Forms.Keys.None;
            }
        }

        /// <summary>
        /// Requires a real key and at least one of Ctrl, Alt or Shift. For example, "F9" alone
        /// fails, while "Ctrl+C" passes with only a logged conflict warning. A false result means
        /// the hotkey is skipped, not that an error is raised.
        /// </summary>
        private bool ValidateShortcut(Tuple<System.Windows.Forms.Keys, bool, bool, bool> shortcut, string shortcutName)
        {
            var (key, ctrl, alt, shift) = shortcut;
            
            // Check if we have a valid key
            if (key == System.Windows.Forms.Keys.None)
            {
                LogMessage($"Invalid shortcut for {shortcutName}: No key specified");
                return false;
            }
            
            // At least one modifier is required
            if (!ctrl && !alt && !shift)
            {
                LogMessage($"Invalid shortcut for {shortcutName}: Must have at least one modifier (Ctrl, Alt, or Shift)");
                return false;
            }
            
            // Check for some common system shortcuts that might conflict
            if (IsSystemShortcut(key, ctrl, alt, shift))
            {
                // A match with a known system shortcut only adds a log line, and the shortcut is
                // still registered.
                LogMessage($"Warning: Shortcut for {shortcutName} may conflict with system shortcuts");
                // We'll still allow it, just warn the user
            }
            
            return true;
        }

        /// <summary>
        /// Matches only the exact modifier sets Ctrl alone and Alt alone. For example, Ctrl+S
        /// returns true, but Ctrl+Shift+S and Ctrl+Alt+S return false.
        /// </summary>
        private bool IsSystemShortcut(System.Windows.Forms.Keys key, bool ctrl, bool alt, bool shift)
        {
            // Check for common system shortcuts
            if (ctrl && !alt && !shift)
            {
                switch (key)
                {
                    case System.Windows.Forms.Keys.G: // Ctrl+G (Google search or other app)
                    case System.Windows.Forms.Keys.I: // Ctrl+I
                    case System.Windows.Forms.Keys.J: // Ctrl+J
                    case System.Windows.Forms.Keys.K: // Ctrl+K
                    case System.Windows.Forms.Keys.L: // Ctrl+L (browser URL)
                    case System.Windows.Forms.Keys.M: // Ctrl+M
                    case System.Windows.Forms.Keys.Q: // Ctrl+Q (Quit in some apps)
                    case System.Windows.Forms.Keys.T: // Ctrl+T (New tab in browsers)
                    case System.Windows.Forms.Keys.U: // Ctrl+U
                    case System.Windows.Forms.Keys.W: // Ctrl+W (Close tab in browsers)
                    case System.Windows.Forms.Keys.A: // Ctrl+A (Select All)
                    case System.Windows.Forms.Keys.C: // Ctrl+C (Copy)
                    case System.Windows.Forms.Keys.F: // Ctrl+F (Find)
                    case System.Windows.Forms.Keys.H: // Ctrl+H (History/Replace)
                    case System.Windows.Forms.Keys.N: // Ctrl+N (New)
                    case System.Windows.Forms.Keys.O: // Ctrl+O (Open)
                    case System.Windows.Forms.Keys.P: // Ctrl+P (Print)
                    case System.Windows.Forms.Keys.R: // Ctrl+R (Refresh)
                    case System.Windows.Forms.Keys.S: // Ctrl+S (Save)
                    case System.Windows.Forms.Keys.V: // Ctrl+V (Paste)
                    case System.Windows.Forms.Keys.X: // Ctrl+X (Cut)
                    case System.Windows.Forms.Keys.Y: // Ctrl+Y (Redo)
                    case System.Windows.Forms.Keys.Z: // Ctrl+Z (Undo)
                        return true;
                }
            }
            
            if (alt && !ctrl && !shift)
            {
                switch (key)
                {
                    case System.Windows.Forms.Keys.Tab: // Alt+Tab (Window switching)
                    case System.Windows.Forms.Keys.F4: // Alt+F4 (Close window)
                    case System.Windows.Forms.Keys.Space: // Alt+Space (Window menu)
                    case System.Windows.Forms.Keys.Enter: // Alt+Enter (Properties)
                        return true;
                }
            }
            
            return false;
        }

        /// <summary>
        /// Calling this again while already active does nothing, so shortcuts are registered once
        /// until Deactivate.
        /// </summary>
        public void Activate()
        {
            if (!_isActive)
            {
                _isActive = true;
                LogMessage("AppController activated");
                RegisterShortcuts();
            }
        }

        /// <summary>
        /// Unhooking here means no hotkey fires while inactive. Activate must be called to register
        /// them again.
        /// </summary>
        public void Deactivate()
        {
            if (_isActive)
            {
                _isActive = false;
                _keyboardHook.UnhookAllKeys();
                LogMessage("AppController deactivated");
            }
        }

        public bool IsActive()
        {
            return _isActive;
        }
        
        /// <summary>
        /// Lets callers start a recording without a hotkey, through the same validation path.
        /// </summary>
        public void TestStartRecording()
        {
            LogMessage("=== Manual Test: StartRecording ===");
            StartRecording();
        }
        
        /// <summary>
        /// Stops with no prompt id, so the result is the plain transcription pasted into the
        /// foreground window.
        /// </summary>
        public void TestStopRecording()
        {
            LogMessage("=== Manual Test: StopRecording (No Translation) ===");
            StopRecording();
        }
        
        /// <summary>
        /// Logs only the configured shortcut strings and the active flag, not what the hook has
        /// actually registered.
        /// </summary>
        public void DebugRegisteredShortcuts()
        {
            LogMessage("=== Debug: Current registered shortcuts ===");
            var config = _configManager.GetConfig();
            LogMessage($"Start Recording shortcut from config: {config.Shortcuts.StartRecording}");
            LogMessage($"Stop Recording shortcut from config: {config.Shortcuts.StopRecording}");
            LogMessage($"Translate Recording shortcut from config: {config.Shortcuts.TranslateRecording}");
            LogMessage($"AppController is active: {_isActive}");
            
            if (_keyboardHook != null)
            {
                LogMessage("Keyboard hook is initialized");
            }
            else
            {
                LogMessage("ERROR: Keyboard hook is null!");
            }
        }

        /// <summary>
        /// Runs readiness validation before the duplicate check. Pressing start during a recording
        /// therefore repeats the configuration checks, and may rebuild the transcriber, before the
        /// request is ignored.
        /// </summary>
        private void StartRecording()
        {
            LogMessage("===============================================");
            LogMessage("🎤 START RECORDING REQUESTED");
            LogMessage($"📊 Current state - Recording: {((_audioRecorder?.IsRecording ?? false) ? "YES" : "NO")}, AppController active: {_isActive}");

            // Validate Configuration
            if (!ValidateTranscriberReady(out string errorMsg))
            {
                LogMessage($"❌ CONFIGURATION ERROR: {errorMsg}");
                // The popup is modal and shown through a synchronous dispatcher Invoke, so this
                // call returns only after the user closes the box.
                ShowErrorPopup(errorMsg);
                return;
            }

            try
            {
                if (_audioRecorder == null)
                {
                    LogMessage("❌ ERROR: AudioRecorder is null!");
                    return;
                }

                if (_audioRecorder.IsRecording)
                {
                    LogMessage("⚠️ Already recording, ignoring duplicate request");
                    return;
                }

                LogMessage("▶️ Starting audio recording...");
                // Overlay display and status changes follow from the recorder's RecordingStarted
                // event, not from this method.
                _audioRecorder.StartRecording();
                LogMessage("✅ Audio recording started successfully");
            }
            catch (Exception ex)
            {
                LogMessage($"❌ ERROR starting recording: {ex.Message}");
                LogMessage($"Stack trace: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Checks configuration first, so a missing model or key gets a clear message. It then
        /// checks the transcriber instance, the recorder and microphone presence, and returns at
        /// the first failure. errorMessage is empty only on success.
        /// </summary>
        private bool ValidateTranscriberReady(out string errorMessage)
        {
            var config = _configManager.GetConfig();
            
            // Check Local Model
            if (config.TranscriptionMethod == "local")
            {
                // The model path is resolved again here rather than trusted from startup, so a
                // model deleted since then is still reported.
                var modelManager = new WhisperModelManager();
                string modelType = config.LocalModelType ?? "Base";
                string modelPath = modelManager.GetModelPath(modelType);
                
                if (!File.Exists(modelPath))
                {
                    errorMessage = $"Local model '{modelType}' not found. Please download it in Settings.";
                    return false;
                }
            }
            else // Cloud
            {
                if (string.IsNullOrWhiteSpace(config.OpenAIApiKey))
                {
                    errorMessage = "OpenAI API Key is missing. Please configure it in Settings.";
                    return false;
                }
            }

            // Check Transcriber Instance
            if (_transcriber == null)
            {
                // Retrying also rebuilds the text processor and raises status events, because
                // InitTranscriber calls InitTextProcessor.
                InitTranscriber(); // Try to init again
                if (_transcriber == null)
                {
                    errorMessage = "Transcriber failed to initialize. Check logs.";
                    return false;
                }
            }

            // Check Microphone
            if (_audioRecorder == null)
            {
                 errorMessage = "Audio Recorder not initialized.";
                 return false;
            }
            
            // A static check on the recorder class, independent of the microphone selected in
            // configuration.
            if (!AudioRecorder.IsMicrophoneAvailable())
            {
                errorMessage = "No microphone detected.";
                return false;
            }

            errorMessage = string.Empty;
            return true;
        }

        /// <summary>
        /// Uses the WPF dispatcher when an Application exists, and a Windows Forms box otherwise.
        /// DefaultDesktopOnly shows the box without an owner window. Display errors are only
        /// logged.
        /// </summary>
        private void ShowErrorPopup(string errorMessage)
        {
            try
            {
                if (Application.Current?.Dispatcher != null)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        MessageBox.Show(errorMessage, "EchoWrite - Erreur", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    });
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show(errorMessage, "EchoWrite - Erreur", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error, System.Windows.Forms.MessageBoxDefaultButton.Button1, System.Windows.Forms.MessageBoxOptions.DefaultDesktopOnly);
                }
                LogMessage($"Error popup shown to user: {errorMessage}");
            }
            catch (Exception ex)
            {
                LogMessage($"Failed to show error popup: {ex.Message}");
            }
        }

        /// <summary>
        /// Stops capture, then runs transcription, the optional LLM step, clipboard copy, paste and
        /// history on a pool thread. The inner catch shows the error overlay for 3 seconds and
        /// rethrows. Its finally block hides the overlay, so the outer catch then finds it
        /// invisible, skips error mode, waits 2 more seconds and hides again.
        /// </summary>
        private async void StopRecording(string customPromptId = null)
        {
            LogMessage("===============================================");
            // A null id means plain transcription, the marker "TRANSLATE" means translation, and
            // any other id is a custom prompt. The same label later names the history entry.
            string mode = customPromptId == null ? "Transcription" : (customPromptId == "TRANSLATE" ? "Translation" : "Custom Prompt");
            LogMessage($"🛑 STOP RECORDING REQUESTED (Mode: {mode})");
            LogMessage($"📊 Current state - Recording: {((_audioRecorder?.IsRecording ?? false) ? "YES" : "NO")}, AppController active: {_isActive}");

            TimeSpan recordingDuration = TimeSpan.Zero;

            try
            {
                if (_audioRecorder == null)
                {
                    LogMessage("❌ ERROR: AudioRecorder is null!");
                    return;
                }

                // A stop request with no recording running returns before the overlay or status
                // changes.
                if (!_audioRecorder.IsRecording)
                {
                    LogMessage("⚠️ Not currently recording, ignoring stop request");
                    return;
                }

                LogMessage("⏹️ Stopping audio recording...");
                // Duration is read before StopRecording is called and is used only for the log
                // line.
                recordingDuration = _audioRecorder.RecordingDuration;
                LogMessage($"⏱️ Session duration: {recordingDuration.TotalSeconds:F1}s");
                
                _audioRecorder.StopRecording();
                LogMessage("✅ Audio recording stopped successfully");
            }
            catch (Exception ex)
            {
                LogMessage($"❌ ERROR stopping recording: {ex.Message}");
                LogMessage($"Stack trace: {ex.StackTrace}");
                // A failure to stop ends the request here. Transcription is not attempted, and the
                // overlay stays in recording mode.
                return;
            }

            // Switch overlay to transcription mode
            SwitchOverlayToTranscriptionMode();
            if (mode == "Custom Prompt")
            {
                SwitchOverlayToStatus("Processing Custom Prompt...");
            }

            try
            {
                // Start transcription and await result
                await Task.Run(async () =>
                {
                    // The pipeline runs inside Task.Run, so every UI or clipboard access below
                    // goes through Application.Current.Dispatcher.
                    try
                    {
                        LogMessage("===============================================");
                        LogMessage("🔄 TRANSCRIPTION STARTED");
                        _isTranscribing = true;
                        OnStatusChanged("Transcribing");
                        
                        string audioFile = _audioRecorder.AudioFilePath;
                        LogMessage($"⏳ Waiting for audio file to be fully written...");
                        // A fixed one-second wait before the file checks. The path is read from
                        // the recorder before the wait.
                        await Task.Delay(1000); // Wait for file to be fully written
                        
                        if (!File.Exists(audioFile))
                        {
                            LogMessage($"❌ ERROR: Audio file does not exist: {audioFile}");
                            throw new FileNotFoundException($"Audio file not found: {audioFile}");
                        }

                        var fileInfo = new FileInfo(audioFile);
                        // A file that exists but has zero bytes counts as a failure and goes to
                        // the error overlay path.
                        if (fileInfo.Length == 0)
                        {
                            LogMessage($"❌ ERROR: Audio file is empty");
                            throw new InvalidOperationException("Audio file is empty");
                        }

                        if (_transcriber == null)
                        {
                            LogMessage($"❌ ERROR: Transcriber is null");
                            throw new InvalidOperationException("Transcriber is not initialized");
                        }

                        LogMessage("🚀 Sending audio to transcription service...");
                        var transcribedText = await _transcriber.TranscribeAsync(audioFile);
                        
                        // A whitespace-only transcript is treated as a failure, so nothing is
                        // pasted or saved.
                        if (string.IsNullOrWhiteSpace(transcribedText))
                        {
                            LogMessage("❌ Transcription returned empty text");
                            throw new InvalidOperationException("Transcription returned empty result");
                        }

                        LogMessage($"📄 TRANSCRIBED TEXT: \"{transcribedText}\"");
                        
                        string finalText = transcribedText;

                        // Process Custom Prompt or Translation if requested
                        CustomPrompt activePrompt = null;

                        // Without a license, translation is skipped and the raw transcript
                        // continues to the paste step under the "Translation" label.
                        if (customPromptId == "TRANSLATE")
                        {
                            // Feature gate: only licensed users can use global translation
                            if (!LicenseManager.IsLicensed)
                            {
                                LogMessage("⛔ Translation requires a license. Pasting transcription only.");
                                // Skip translation — paste raw transcribed text
                            }
                            else
                            {
                                // Configuration is read again at this point, so a target language
                                // changed during recording is used. A null value becomes
                                // "English".
                                string targetLang = _configManager.GetConfig().TargetLanguage ?? "English";
                                LogMessage("===============================================");
                                LogMessage($"🔄 TRANSLATION STARTED (Target: {targetLang})");
                                OnStatusChanged("Translating");
                                SwitchOverlayToStatus("Translating...");
                                
                                if (_textProcessor == null)
                                {
                                    LogMessage("⛔ Text processor not initialized. Check LLM settings.");
                                    // The placeholder text becomes finalText, so it is pasted into
                                    // the target window and saved to history like a real result.
                                    finalText = "[Error: Text processor not configured. Check settings.]";
                                }
                                else
                                {
                                    finalText = await _textProcessor.TranslateTextAsync(finalText, targetLang);
                                }
                                LogMessage($"📄 TRANSLATED TEXT: \"{finalText}\"");
                            }
                        }
                        else if (customPromptId != null)
                        {
                            // Feature gate: only licensed users can use custom prompts
                            if (!LicenseManager.IsLicensed)
                            {
                                // Without a license, activePrompt stays null, so the history entry
                                // below is labelled "Custom: Unknown".
                                LogMessage("⛔ Custom prompts require a license. Pasting transcription only.");
                            }
                            else
                            {
                                var config = _configManager.GetConfig();
                                // The prompt is found by id at this moment. A prompt deleted since
                                // its hotkey was registered yields null and the raw transcript.
                                activePrompt = config.CustomPrompts.Find(p => p.Id == customPromptId);
                                
                                if (activePrompt != null)
                                {
                                    LogMessage("===============================================");
                                    LogMessage($"🔄 CUSTOM PROMPT PROCESSING STARTED (Prompt: {activePrompt.Name})");
                                    OnStatusChanged("Processing");
                                    SwitchOverlayToStatus($"Processing: {activePrompt.Name}...");
                                    
                                    if (_textProcessor == null)
                                    {
                                        LogMessage("⛔ Text processor not initialized. Check LLM settings.");
                                        finalText = "[Error: Text processor not configured. Check settings.]";
                                    }
                                    else
                                    {
                                        finalText = await _textProcessor.ProcessCustomPromptAsync(finalText, activePrompt.Prompt);
                                    }
                                    LogMessage($"📄 PROCESSED TEXT: \"{finalText}\"");
                                }
                                else
                                {
                                    LogMessage($"⚠️ WARNING: Custom prompt with ID {customPromptId} not found.");
                                }
                            }
                        }

                        LogMessage("===============================================");
                        LogMessage("✅ PROCESS COMPLETED");
                        LogMessage($"📝 Final result length: {finalText?.Length ?? 0} characters");
                        
                        // Check if application is running in background
                        bool isRunningInBackground = IsApplicationRunningInBackground();
                        // The background flag is only logged and does not change the paste steps
                        // that follow.
                        LogMessage($"🏃 Application running in background: {isRunningInBackground}");
                        
                        // Get foreground window with validation BEFORE any clipboard operations
                        IntPtr pasteWindow = GetForegroundWindow();
                        // The window is captured before clipboard work, which might change focus.
                        // If this application's overlay is in front, ValidateAndLogWindow rejects
                        // it because it belongs to this process.
                        LogMessage($"🪟 Current active window: {pasteWindow}");
                        
                        if (!ValidateAndLogWindow(pasteWindow, "Current Active Window"))
                        {
                            LogMessage("⚠️ Current active window is invalid, attempting retry...");
                            // One retry after a second gives focus time to return to another
                            // program.
                            await Task.Delay(1000);
                            
                            pasteWindow = GetForegroundWindow();
                            LogMessage($"🪟 Retry - Current active window: {pasteWindow}");
                            
                            if (!ValidateAndLogWindow(pasteWindow, "Retry Active Window"))
                            {
                                // An invalid non-zero handle is still passed on.
                                // PasteTextToActiveWindow re-queries the foreground window only
                                // when the handle is zero.
                                LogMessage("❌ ERROR: No valid target window found for pasting");
                                // Continue anyway, paste method will handle it
                            }
                        }
                        
                        LogMessage($"🎯 Target window for paste: {pasteWindow}");

                        // Copy to clipboard using Windows Forms, falling back to WPF
                        try
                        {
                            LogMessage("📋 Copying text to clipboard...");
                            
                            // Try Windows Forms method first
                            bool clipboardSetSuccessfully = false;
                            try
                            {
                                // The clipboard needs an STA thread, and pool threads from
                                // Task.Run are not STA, so the call is sent to the UI dispatcher.
                                // A null Application.Current throws here and falls through to the
                                // WPF attempt, which checks for null.
                                Application.Current.Dispatcher.Invoke(() => System.Windows.Forms.Clipboard.SetText(finalText));
                                LogMessage($"✅ Text copied to clipboard using Windows Forms");
                                clipboardSetSuccessfully = true;
                            }
                            catch (Exception ex)
                            {
                                LogMessage($"⚠️ Windows Forms clipboard failed: {ex.Message}");
                            }
                            
                            // Fall back to WPF method
                            if (!clipboardSetSuccessfully)
                            {
                                try
                                {
                                    if (Application.Current?.Dispatcher != null)
                                    {
                                        await Application.Current.Dispatcher.InvokeAsync(() => {
                                            // This uses WPF clipboard which may work better in background
                                            System.Windows.Clipboard.SetText(finalText);
                                            LogMessage($"✅ Text copied to clipboard using WPF");
                                        });
                                        // The flag is set only after the awaited dispatcher call
                                        // completes, so an exception inside SetText leaves it
                                        // false.
                                        clipboardSetSuccessfully = true;
                                    }
                                    else
                                    {
                                        LogMessage("⚠️ WPF Dispatcher not available");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogMessage($"❌ WPF clipboard failed: {ex.Message}");
                                }
                            }
                            
                            if (!clipboardSetSuccessfully)
                            {
                                LogMessage("❌ Failed to copy text to clipboard - cannot paste");
                                // The failure is rethrown to the pipeline's catch, which shows the
                                // error overlay. Nothing is pasted and no history is written.
                                throw new InvalidOperationException("Failed to copy text to clipboard");
                            }

                            // Add small delay after clipboard operation
                            await Task.Delay(300);
                            // The 300 ms pause on the line above comes after the clipboard write
                            // and before the simulated keystrokes begin.
                            LogMessage("⌨️ Attempting to paste text...");
                            await PasteTextToActiveWindow(pasteWindow, finalText);
                            LogMessage("✅ Paste operation completed");
                        }
                        catch (Exception pasteEx)
                        {
                            LogMessage($"❌ Error in paste process: {pasteEx.Message}");
                            LogMessage($"Stack trace: {pasteEx.StackTrace}");
                            throw; // Re-throw to be caught by outer catch
                        }

                        LogMessage("🎉 TRANSCRIPTION AND PASTE PROCESS COMPLETED SUCCESSFULLY");
                        
                        // Save to history
                        try 
                        {
                            // For example, a prompt named "Summary" is recorded as "Custom:
                            // Summary". Translation and plain runs keep their labels unchanged.
                            string modeStr = mode;
                            if (mode == "Custom Prompt")
                            {
                                modeStr = $"Custom: {activePrompt?.Name ?? "Unknown"}";
                            }
                            // A history failure is only logged, so a successful paste is never
                            // turned into an error.
                            HistoryManager.AddEntry(finalText, modeStr);
                        }
                        catch (Exception ex)
                        {
                            LogMessage($"⚠️ Failed to save history: {ex.Message}");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogMessage($"===============================================");
                        LogMessage($"❌ ERROR IN TRANSCRIPTION: {ex.GetType().Name} - {ex.Message}");
                        LogMessage($"Stack trace: {ex.StackTrace}");
                        OnStatusChanged("Transcription Error");
                        // The ?. skips the switch when no overlay has been created yet.
                        Application.Current.Dispatcher.Invoke(() => _recordingOverlay?.SwitchToErrorMode("Transcription Error"));
                        
                        // Show error for 3 seconds before the overlay is hidden
                        await Task.Delay(3000);
                        
                        // Rethrowing runs the finally block first, hiding the overlay, before
                        // StopRecording's outer catch executes.
                        throw; // Re-throw so the outer catch can handle it
                    }
                    finally
                    {
                        // Runs after both success and failure, so status returns to "Ready" and
                        // the overlay hides as soon as the paste finishes.
                        _isTranscribing = false;
                        OnStatusChanged("Ready");
                        LogMessage("🔄 Hiding overlay - transcription process finished");
                        HideRecordingOverlay();
                    }
                });
            }
            catch (Exception ex)
            {
                LogMessage("===============================================");
                LogMessage($"❌ CRITICAL ERROR IN STOP RECORDING: {ex.GetType().Name} - {ex.Message}");
                LogMessage($"Stack trace: {ex.StackTrace}");
                _isTranscribing = false;
                // Status is "Error" here, after the finally block has already reported "Ready", so
                // subscribers see that order.
                OnStatusChanged("Error");
                
                try
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // After a pipeline failure the overlay is already hidden, so this branch
                        // does nothing. Only the 2-second wait and the extra hide still happen.
                        if (_recordingOverlay != null && _recordingOverlay.IsVisible)
                        {
                            _recordingOverlay.SwitchToErrorMode("Transcription Error");
                        }
                    });
                    await Task.Delay(2000);
                }
                catch (Exception overlayEx)
                {
                    LogMessage($"❌ Error updating overlay for error display: {overlayEx.Message}");
                }
                
                HideRecordingOverlay();
            }
        }

        /// <summary>
        /// Makes up to three attempts. Each one focuses the window, waits 800 ms, checks the
        /// clipboard, then sends Ctrl+V with keybd_event. keybd_event returns nothing, so success
        /// is set whenever it does not throw, and the first attempt normally ends the loop after
        /// about 800 + 450 + 500 = 1750 ms.
        /// </summary>
        private async Task PasteTextToActiveWindow(IntPtr windowHandle, string text)
        {
            LogMessage($"Starting paste operation. Window handle: {windowHandle}, Text length: {text.Length}");
            
            // Only a zero handle triggers a new foreground query. If that is also zero, the method
            // returns without pasting and without an error.
            if (windowHandle == IntPtr.Zero)
            {
                LogMessage("ERROR: Invalid window handle (Zero). Trying to get current foreground window.");
                windowHandle = GetForegroundWindow();
                LogMessage($"New window handle: {windowHandle}");
                
                if (windowHandle == IntPtr.Zero)
                {
                    LogMessage("ERROR: Still no valid window handle. Cannot paste.");
                    return;
                }
            }
            
            // Try multiple paste methods with retries
            int attemptCount = 0;
            int maxAttempts = 3;
            bool success = false;
            
            while (!success && attemptCount < maxAttempts)
            {
                attemptCount++;
                LogMessage($"Paste attempt {attemptCount} of {maxAttempts}");
                
                // Method 1: Try to set foreground window first
                try
                {
                    LogMessage($"Setting foreground window...");
                    // The result is logged but not acted on, and the keystrokes are sent even if
                    // focus could not be moved.
                    bool foregroundResult = SetForegroundWindow(windowHandle);
                    LogMessage($"SetForegroundWindow result: {foregroundResult}");
                    await Task.Delay(800); // Longer delay for focus
                }
                catch (Exception ex)
                {
                    LogMessage($"Error setting foreground window: {ex.Message}");
                }
                
                // Verify clipboard content before paste
                try 
                {
                    // GetText runs on the dispatcher for the same STA reason as the write. A
                    // mismatch, such as another program changing the clipboard, leads to a rewrite
                    // and a 200 ms pause.
                    var clipboardText = Application.Current.Dispatcher.Invoke(() => System.Windows.Forms.Clipboard.GetText());
                    if (clipboardText != text)
                    {
                        LogMessage($"WARNING: Clipboard content doesn't match! Expected length: {text.Length}, Actual length: {clipboardText.Length}");
                        // Re-copy the text to ensure it's in clipboard before pasting
                        Application.Current.Dispatcher.Invoke(() => System.Windows.Forms.Clipboard.SetText(text));
                        await Task.Delay(200);
                    }
                    else
                    {
                        LogMessage("Clipboard content verified correctly");
                    }
                }
                catch (Exception ex)
                {
                    LogMessage($"Error verifying clipboard: {ex.Message}");
                }
                
                // Method 2: Try pasting with keybd_event
                try 
                {
                    LogMessage("Attempting paste using keybd_event method");
                    
                    // Ctrl down
                    keybd_event(VK_CONTROL, 0, 0, UIntPtr.Zero);
                    // Keys go down and up in nested order (Ctrl down, V down, V up, Ctrl up) with
                    // 150 ms gaps, so the target sees V while Ctrl is held.
                    await Task.Delay(150); // Longer delay
                    
                    // V down
                    keybd_event(VK_V, 0, 0, UIntPtr.Zero);
                    await Task.Delay(150);
                    
                    // V up
                    keybd_event(VK_V, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
                    await Task.Delay(150);
                    
                    // Ctrl up
                    keybd_event(VK_CONTROL, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
                    
                    LogMessage("keybd_event paste operation completed");
                    await Task.Delay(500); // Longer delay after paste
                    success = true;
                    // The break leaves the while loop at once, so the methods below run only in an
                    // attempt where keybd_event threw.
                    break;
                }
                catch (Exception ex)
                {
                    LogMessage($"keybd_event paste failed: {ex.Message}");
                }
                
                // Method 3: Try using SendKeys
                if (!success)
                {
                    try
                    {
                        LogMessage("Attempting paste using SendKeys method");
                        await Task.Delay(300); // Wait a bit more
                        // In SendKeys syntax "^" stands for Ctrl, so "^v" sends Ctrl+V to
                        // whichever window has focus.
                        System.Windows.Forms.SendKeys.SendWait("^v");
                        await Task.Delay(500);
                        LogMessage("SendKeys paste operation completed");
                        success = true;
                        break;
                    }
                    catch (Exception ex)
                    {
                        LogMessage($"SendKeys paste failed: {ex.Message}");
                    }
                }
                
                // Method 4: Try direct paste message
                if (!success)
                {
                    try
                    {
                        LogMessage("Attempting paste using WM_PASTE message");
                        // WM_PASTE goes straight to the stored handle, not to the focused window,
                        // and success is set whatever PostMessage returns.
                        bool pasteResult = PostMessage(windowHandle, WM_PASTE, IntPtr.Zero, IntPtr.Zero);
                        LogMessage($"PostMessage WM_PASTE result: {pasteResult}");
                        await Task.Delay(500);
                        LogMessage("WM_PASTE operation completed");
                        success = true;
                        break;
                    }
                    catch (Exception ex)
                    {
                        LogMessage($"WM_PASTE failed: {ex.Message}");
                    }
                }
                
                // If we're here, all methods failed for this attempt
                if (!success && attemptCount < maxAttempts)
                {
                    // The one-second pause runs only between attempts, never after the last one.
                    LogMessage($"All paste methods failed for attempt {attemptCount}. Waiting before retry...");
                    await Task.Delay(1000);
                }
            }
            
            if (success)
            {
                LogMessage("Paste operation completed successfully!");
            }
            else
            {
                LogMessage("ERROR: All paste attempts failed!");
                // Last resort: Check if text is in clipboard at least
                try
                {
                    // Diagnostics only. The preview keeps the first 50 characters at most; for
                    // example, a 12-character text is logged in full.
                    var finalClipboardText = Application.Current.Dispatcher.Invoke(() => System.Windows.Forms.Clipboard.GetText());
                    LogMessage($"Final clipboard content length: {finalClipboardText.Length}");
                    LogMessage($"Final clipboard content preview: {finalClipboardText.Substring(0, Math.Min(50, finalClipboardText.Length))}...");
                    LogMessage($"Final foreground window: {GetForegroundWindow()}");
                }
                catch (Exception ex)
                {
                    LogMessage($"Could not get final state info: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Hides the overlay, then unhooks all hotkeys through Deactivate, then closes the overlay
        /// window. Setting it to null means a later recording would create a new one.
        /// </summary>
        public void Cleanup()
        {
            LogMessage("Performing cleanup");
            HideRecordingOverlay();
            Deactivate();
            
            // Close overlay window to remove from system tray
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (_recordingOverlay != null)
                {
                    _recordingOverlay.Close();
                    _recordingOverlay = null;
                }
            });
        }

        private void LogMessage(string message)
        {
            try
            {
                // Each line carries a millisecond timestamp and is appended with its own file
                // open. The console copy gets a class prefix.
                string timestamped = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}";
                File.AppendAllText(_logFilePath, timestamped + Environment.NewLine);
                Console.WriteLine("[AppController] " + message);
            }
            catch
            {
                // Ignore logging errors
            }
        }

        // Methods to raise events
        private void OnStatusChanged(string status)
        {
            // Raised on whatever thread calls it, including the pool thread inside StopRecording,
            // so subscribers that touch UI must marshal the call themselves.
            StatusChanged?.Invoke(this, status);
        }

        private void OnRecordingProgressChanged(TimeSpan duration)
        {
            // Raised on the thread that delivers the recorder's progress event.
            RecordingProgressChanged?.Invoke(this, duration);
        }

        /// <summary>
        /// Transcribes a file and puts the result on the clipboard without pasting it. The WPF
        /// Clipboard is called on the calling thread, with no dispatcher call.
        /// </summary>
        private async Task StartTranscriptionAsync(string audioFile)
        {
            try
            {
                _isTranscribing = true;
                OnStatusChanged("Transcribing");
                LogMessage($"Starting transcription of file: {audioFile}");
                
                string result = await _transcriber.TranscribeAsync(audioFile);
                
                // An empty result leaves the clipboard untouched and still returns status to
                // "Ready".
                if (!string.IsNullOrEmpty(result))
                {
                    // Copy to clipboard
                    System.Windows.Clipboard.SetText(result);
                    LogMessage("Transcription result copied to clipboard");
                    LogMessage($"Transcription result: {result}");
                }
                else
                {
                    LogMessage("Transcription result was empty");
                }
                
                _isTranscribing = false;
                OnStatusChanged("Ready");
            }
            catch (Exception ex)
            {
                LogMessage($"Error during transcription: {ex.Message}");
                _isTranscribing = false;
                OnStatusChanged("Error");
            }
        }
        
        // Overlay management methods
        private void ShowRecordingOverlay()
        {
            // Runs on the dispatcher because the overlay is a UI object. It resets colours left
            // from an earlier error, switches to recording mode, then shows the window and starts
            // its timer.
            try
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (_recordingOverlay == null)
                    {
                        // Only the first recording creates the overlay. Later sessions reuse the
                        // hidden instance.
                        _recordingOverlay = new RecordingOverlay();
                    }
                    
                    // Ensure overlay shows in normal colors (not error mode from previous session)
                    _recordingOverlay.ResetToNormalColors();
                    
                    // Switch to recording mode
                    _recordingOverlay.SwitchToRecordingMode();
                    _recordingOverlay.Show();
                    _recordingOverlay.StartTimer();
                    LogMessage("Recording overlay shown");
                });
            }
            catch (Exception ex)
            {
                LogMessage($"Error showing recording overlay: {ex.Message}");
            }
        }
        
        private void HideRecordingOverlay()
        {
            try
            {
                // The timer is stopped and the window hidden but not closed, so the next
                // ShowRecordingOverlay can reuse it.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (_recordingOverlay != null)
                    {
                        _recordingOverlay.StopTimer();
                        _recordingOverlay.Hide();
                        LogMessage("Recording overlay hidden");
                    }
                });
            }
            catch (Exception ex)
            {
                LogMessage($"Error hiding recording overlay: {ex.Message}");
            }
        }
        
        private void UpdateRecordingOverlayTime(TimeSpan duration)
        {
            try
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Ticks that arrive while the overlay is hidden are dropped instead of
                    // updating a hidden window.
                    if (_recordingOverlay != null && _recordingOverlay.IsVisible)
                    {
                        _recordingOverlay.UpdateElapsedTime(duration);
                    }
                });
            }
            catch (Exception ex)
            {
                LogMessage($"Error updating recording overlay time: {ex.Message}");
            }
        }
        
        private void SwitchOverlayToTranscriptionMode()
        {
            try
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Both overlay-switch helpers do nothing when the overlay is missing or
                    // hidden.
                    if (_recordingOverlay != null && _recordingOverlay.IsVisible)
                    {
                        _recordingOverlay.SwitchToTranscriptionMode();
                        LogMessage("Overlay switched to transcription mode");
                    }
                });
            }
            catch (Exception ex)
            {
                LogMessage($"Error switching overlay to transcription mode: {ex.Message}");
            }
        }

        private void SwitchOverlayToStatus(string statusText)
        {
            try
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (_recordingOverlay != null && _recordingOverlay.IsVisible)
                    {
                        _recordingOverlay.SetStatusText(statusText);
                        LogMessage($"Overlay status set to: {statusText}");
                    }
                });
            }
            catch (Exception ex)
            {
                LogMessage($"Error switching overlay status: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Returns true only for a non-zero handle that IsWindow accepts, is visible, and does not
        /// belong to this process. For example, the app's own overlay in front gives false. If the
        /// process lookup throws, that check is skipped.
        /// </summary>
        private bool ValidateAndLogWindow(IntPtr windowHandle, string context)
        {
            LogMessage($"=== Window Validation - {context} ===");
            LogMessage($"Window handle: {windowHandle}");
            
            if (windowHandle == IntPtr.Zero)
            {
                LogMessage("ERROR: Window handle is Zero (invalid)");
                return false;
            }
            
            // Check if window is valid
            bool isValid = IsWindow(windowHandle);
            LogMessage($"IsWindow result: {isValid}");
            
            if (!isValid)
            {
                LogMessage("ERROR: Window handle is not a valid window");
                return false;
            }
            
            // Check if window is visible
            bool isVisible = IsWindowVisible(windowHandle);
            LogMessage($"IsWindowVisible result: {isVisible}");
            
            // Try to get window thread information
            try
            {
                uint processId;
                uint threadId = GetWindowThreadProcessId(windowHandle, out processId);
                LogMessage($"Window thread ID: {threadId}, Process ID: {processId}");
                LogMessage($"Current process ID: {Process.GetCurrentProcess().Id}");
                
                // Check if window belongs to our process
                if (processId == (uint)Process.GetCurrentProcess().Id)
                {
                    // Pasting into this application's own window is refused, which makes
                    // StopRecording wait and retry the foreground query.
                    LogMessage("WARNING: Target window belongs to this application!");
                    return false;
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Error getting window process info: {ex.Message}");
            }
            
            LogMessage($"Window validation result: {isValid && isVisible}");
            return isValid && isVisible;
        }
        
        /// <summary>
        /// Reports background when no window in Application.Current.Windows is visible. Any
        /// failure, such as a missing Application, also counts as background.
        /// </summary>
        private bool IsApplicationRunningInBackground()
        {
            try
            {
                // Check if any of our windows are visible (which would indicate foreground)
                bool hasVisibleWindows = false;
                var currentApp = Application.Current;
                
                // Windows is read on the dispatcher, and the flag is set inside the synchronous
                // Invoke, so it is final when the call returns.
                currentApp.Dispatcher.Invoke(() =>
                {
                    foreach (Window window in currentApp.Windows)
                    {
                        if (window.IsVisible)
                        {
                            hasVisibleWindows = true;
                            break;
                        }
                    }
                });
                
                LogMessage($"Application has visible windows: {hasVisibleWindows}");
                return !hasVisibleWindows;
            }
            catch (Exception ex)
            {
                LogMessage($"Error checking application background state: {ex.Message}");
                return true; // Assume background if we can't determine
            }
        }
    }
}
