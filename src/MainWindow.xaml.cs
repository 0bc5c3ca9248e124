/*
 * Settings window that shows and edits the shared configuration: transcription and text-processing
 * providers, local model downloads, the API key, keyboard shortcuts, custom prompts, license
 * activation, history and Windows startup options. The constructor fills the fixed selector lists,
 * copies the saved configuration into the controls and only then attaches change handlers, so
 * restoring values does not trigger saves. The settings handlers share one path: read the config
 * from ConfigManager, change a field, save it, then ask AppController to rebuild what depends on
 * it (microphone, transcriber, text processor or shortcut registration) and flash a short status
 * message. Events from AppController and the history manager are marshalled onto the UI thread
 * through the Dispatcher before controls are touched.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EchoWrite
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Both come from the running App instance through its getters; the window never creates or
        /// replaces them.
        /// </summary>
        private ConfigManager _configManager;
        private AppController _appController;
        /// <summary>
        /// Shortcut capture state read by MainWindow_PreviewKeyDown. The flag is the real gate:
        /// Escape clears it but leaves the button reference set, which does no harm because the
        /// flag is checked first.
        /// </summary>
        private bool _isRecordingShortcut;
        private Button _activeShortcutButton;
        /// <summary>
        /// Id of the custom prompt loaded into the editor; null or empty means Save creates a new
        /// prompt instead of updating one.
        /// </summary>
        private string _editingPromptId;
        /// <summary>
        /// DispatcherTimer ticks on the UI thread, so its callback can set control properties
        /// directly.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _uiUpdateTimer;
        /// <summary>
        /// Separate managers for local speech-to-text models and local language models; they supply
        /// the selector lists, download and delete files and report sizes.
        /// </summary>
        private WhisperModelManager _whisperModelManager;
        private LlmModelManager _llmModelManager;

        /// <summary>
        /// Order matters here: selector lists are filled before LoadConfigToUI so saved strings can
        /// match items, and handlers are attached only afterwards in SetupEventHandlers so that
        /// restoring values does not fire auto-save or re-initialisation.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // The casts throw InvalidCastException if the running application object is not App.
            _configManager = ((App)Application.Current).GetConfigManager();
            _appController = ((App)Application.Current).GetAppController();

            // Initialize Local Whisper model manager
            _whisperModelManager = new WhisperModelManager();
            _llmModelManager = new LlmModelManager();

            // Subscribe to status changes.
            _appController.StatusChanged += AppController_StatusChanged;

            // Subscribe to recording progress
            _appController.RecordingProgressChanged += AppController_RecordingProgressChanged;

            // Setup combo box options
            TargetLanguageSelector.ItemsSource = new List<string>
            {
                "English", "French", "Spanish", "German", "Italian", 
                "Portuguese", "Dutch", "Russian", "Chinese", "Japanese", "Korean"
            };

            // SelectedItem in LoadConfigToUI is matched against these strings; a saved name
            // missing from the list leaves the selector with no selection.
            TranscriptionModelSelector.ItemsSource = new List<string>
            {
                "whisper-1", "gpt-4o-transcribe", "gpt-4o-mini-transcribe"
            };

            TranslationModelSelector.ItemsSource = new List<string>
            {
                "gpt-5", "gpt-5-mini", "gpt-5-nano", "gpt-4o", "gpt-4o-mini"
            };

            // Load initial configuration
            LoadConfigToUI();
            
            // Set application version
            try
            {
                // The version from the executing assembly's metadata is shown as
                // Major.Minor.Build.Revision; any failure leaves the XAML default text in place.
                Version? version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                if (version != null)
                {
                    AppVersionText.Text = $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
                }
            }
            catch
            {
                // Ignore version errors
            }

            // Set up event handlers
            SetupEventHandlers();
            
            // Initialize and start the UI update timer (for license status, etc.)
            _uiUpdateTimer = new System.Windows.Threading.DispatcherTimer();
            // The timer is started here and not stopped anywhere in this class, so it keeps
            // ticking while the window is hidden to the tray.
            _uiUpdateTimer.Tick += (s, e) => RefreshLicenseStatus(); // Refresh license status or other UI
            _uiUpdateTimer.Interval = TimeSpan.FromSeconds(30);
            _uiUpdateTimer.Start();
            
            // Initial load of history if available
            if (_appController?.HistoryManager != null)
            {
                // History is loaded once up front; afterwards the HistoryChanged subscription and
                // switching to the History tab reload it.
                LoadHistory();
            }

            // Background validation of license state
            ValidateLicenseOnStartup();
        }

        /// <summary>
        /// async void lets the constructor start validation without waiting. Until the await
        /// returns, the window shows the license state known at startup; InitializeLicenseUI then
        /// redraws it from the validated state.
        /// </summary>
        private async void ValidateLicenseOnStartup()
        {
            if (_appController?.LicenseManager != null)
            {
                await _appController.LicenseManager.ValidateLicenseAsync();
                InitializeLicenseUI();
            }
        }

        /// <summary>
        /// Runs after LoadConfigToUI, so the values set there raise no saves. LoadMicrophoneList
        /// also runs before the MicrophoneSelector handler is attached, so its first selection is
        /// not written back either.
        /// </summary>
        private void SetupEventHandlers()
        {
            // Delete API Key button
            DeleteApiKeyButton.Click += DeleteApiKeyButton_Click;

            // Save and Test API Key button
            SaveAndTestApiKeyButton.Click += SaveAndTestApiKeyButton_Click;

            // Provider selection
            ProviderOpenAI.Checked += Provider_Checked;
            // Only Checked is handled. The handler reads ProviderLocal rather than the sender, so
            // whichever button becomes checked, the stored method matches the current pair.
            ProviderLocal.Checked += Provider_Checked;

            // Local Model Selector
            LocalModelSelector.SelectionChanged += LocalModelSelector_SelectionChanged;
            // These buttons act on whatever is selected in LocalModelSelector at the moment of the
            // click.
            DownloadModelButton.Click += DownloadModelButton_Click;
            DeleteModelButton.Click += DeleteModelButton_Click;
            OpenModelsFolderButton.Click += OpenModelsFolderButton_Click;

            // LLM Provider selection
            LlmProviderCloud.Checked += LlmProvider_Checked;
            // Same pattern as the transcription pair; the handler reads LlmProviderLocal to decide
            // the stored value.
            LlmProviderLocal.Checked += LlmProvider_Checked;

            // LLM Model Selector
            LlmModelSelector.SelectionChanged += LlmModelSelector_SelectionChanged;
            // These buttons act on the current LlmModelSelector selection.
            DownloadLlmModelButton.Click += DownloadLlmModelButton_Click;
            DeleteLlmModelButton.Click += DeleteLlmModelButton_Click;

            // Refresh microphone list
            LoadMicrophoneList();
            // A refresh rebuilds the items while the SelectionChanged handler below is attached,
            // so the reselected microphone is saved and the microphone re-initialised.
            RefreshMicrophonesButton.Click += (s, e) => LoadMicrophoneList();
            
            // Auto-save handlers for settings
            MicrophoneSelector.SelectionChanged += (s, e) => SaveSettingsChange();
            // Any of these four selectors saves all four values, not only the one that changed;
            // see SaveSettingsChange.
            TranscriptionModelSelector.SelectionChanged += (s, e) => SaveSettingsChange();
            TranslationModelSelector.SelectionChanged += (s, e) => SaveSettingsChange();
            TargetLanguageSelector.SelectionChanged += (s, e) => SaveSettingsChange();
            
            // Setup recording handlers
            RecordStartShortcutButton.Click += (s, e) => StartRecordingShortcut(RecordStartShortcutButton, StartShortcutTextBox);
            // All shortcut buttons share one capture routine; which config field gets the result
            // is decided later in MainWindow_PreviewKeyDown by comparing the active button.
            RecordStopShortcutButton.Click += (s, e) => StartRecordingShortcut(RecordStopShortcutButton, StopShortcutTextBox);
            RecordTranslateShortcutButton.Click += (s, e) => StartRecordingShortcut(RecordTranslateShortcutButton, TranslateShortcutTextBox);

            // Activation checkbox
            ApplicationActiveCheckbox.Checked += (s, e) => ToggleApplicationActive();
            // Both states go to one toggle, which reads IsChecked to choose Activate or
            // Deactivate. The IsChecked changes made in LoadConfigToUI happen before this
            // subscription, so startup activation does not pass through here.
            ApplicationActiveCheckbox.Unchecked += (s, e) => ToggleApplicationActive();

            // Windows settings checkboxes
            StartMinimizedCheckbox.Checked += (s, e) => SaveWindowsSettings();
            // Either checkbox changing rewrites both Windows settings and the startup
            // registration.
            StartMinimizedCheckbox.Unchecked += (s, e) => SaveWindowsSettings();
            
            RunOnStartupCheckbox.Checked += (s, e) => SaveWindowsSettings();
            RunOnStartupCheckbox.Unchecked += (s, e) => SaveWindowsSettings();

            // PreviewKeyDown for shortcut recording
            PreviewKeyDown += MainWindow_PreviewKeyDown;
            
            // Handle window closing to minimize to tray if enabled
            Closing += MainWindow_Closing;
            // Loaded starts the update check; see MainWindow_Loaded.
            Loaded += MainWindow_Loaded;
            
            // Handle Open Logs Button
            OpenLogsButton.Click += OpenLogsButton_Click;

            // History buttons
            CopyHistoryButton.Click += CopyHistoryButton_Click;
            ClearHistoryButton.Click += ClearHistoryButton_Click;

            // Subscribe to history changes
            if (_appController?.HistoryManager != null)
            {
                // HistoryChanged may be raised off the UI thread, so the reload is marshalled with
                // Dispatcher.Invoke, which blocks the raising thread until the list is rebound.
                _appController.HistoryManager.HistoryChanged += (s, ev) => 
                {
                    Dispatcher.Invoke(() => LoadHistory());
                };
            }
            
            // Custom Prompts List interactions
            CustomPromptsList.SelectionChanged += CustomPromptsList_SelectionChanged;
            // New only resets the editor to create mode; saved prompts are untouched.
            ClearPromptButton.Click += (s, e) => ClearPromptInputs();
            DeletePromptButton.Click += DeletePromptButton_Click;
            SavePromptButton.Click += SavePromptButton_Click;
            
            // Custom Prompt Shortcut interactions
            RecordPromptShortcutButton.Click += (s, e) => StartRecordingShortcut(RecordPromptShortcutButton, PromptShortcutInput);
            
            // Premium features interactions
            ActivateLicenseButton.Click += ActivateLicenseButton_Click;
            // Both promo buttons lead to the same purchase page.
            TranslatePromoButton.Click += (s, e) => OpenPurchaseUrl();
            CustomPromoButton.Click += (s, e) => OpenPurchaseUrl();
        }

        /// <summary>
        /// UseShellExecute lets the shell open the URL with the default handler; without it
        /// Process.Start would try to run the URL as an executable.
        /// </summary>
        private void OpenPurchaseUrl()
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    _appController.LicenseManager.GetPurchaseUrl()) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error opening the purchase page: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Captures one key combination while recording is active. Escape cancels; presses of
        /// modifiers alone are ignored so Ctrl/Alt/Shift can be built up; a key without modifiers
        /// is rejected with a warning while recording stays on; anything else is formatted, shown
        /// and, except for the prompt shortcut, saved and registered at once. Example: holding Ctrl
        /// and Shift and pressing F5 gives "Ctrl+Shift+F5".
        /// </summary>
        private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_isRecordingShortcut && _activeShortcutButton != null)
            {
                // Maps the active button to its text box; each of the four buttons pairs with one
                // box.
                TextBox activeTextBox = null;
                if (_activeShortcutButton == RecordStartShortcutButton)
                {
                    activeTextBox = StartShortcutTextBox;
                }
                else if (_activeShortcutButton == RecordStopShortcutButton)
                {
                    activeTextBox = StopShortcutTextBox;
                }
                else if (_activeShortcutButton == RecordTranslateShortcutButton)
                {
                    activeTextBox = TranslateShortcutTextBox;
                }
                else if (_activeShortcutButton == RecordPromptShortcutButton)
                {
                    activeTextBox = PromptShortcutInput;
                }
                
                // Only close on Escape key for cancel
                if (e.Key == Key.Escape)
                {
                    _isRecordingShortcut = false;
                    _activeShortcutButton.Content = "Record";
                    e.Handled = true;
                    return;
                }
                
                // With Alt held (and no Ctrl), WPF reports the key as Key.System
                Key pressedKey = e.Key == Key.System ? e.SystemKey : e.Key;

                // Ignore modifier keys by themselves
                if (IsModifierKey(pressedKey))
                {
                    return;
                }
                
                // Modifier state comes from the global keyboard state at this moment, not from the
                // event. The string always lists them in Ctrl, Alt, Shift order whatever the press
                // order: Shift, then Ctrl, then K gives "Ctrl+Shift+K". The Windows keys never
                // appear in it.
                bool hasCtrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
                bool hasAlt = (Keyboard.Modifiers & ModifierKeys.Alt) != 0;
                bool hasShift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
                
                // Build the shortcut string
                string key = ConvertKeyToString(pressedKey);
                string shortcutString = "";
                
                if (hasCtrl) shortcutString += "Ctrl+";
                if (hasAlt) shortcutString += "Alt+";
                if (hasShift) shortcutString += "Shift+";
                
                // Add the key
                shortcutString += key;
                
                Console.WriteLine($"Recording shortcut: {shortcutString}");
                
                // Check if this is a key-only form (no modifiers)
                if (!hasCtrl && !hasAlt && !hasShift)
                {
                    MessageBox.Show("To avoid conflicts with system shortcuts, please use at least one modifier (Ctrl, Alt, or Shift).", 
                        "Modifier Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                
                // Update UI
                activeTextBox.Text = shortcutString;
                
                // Save the shortcut
                Config config = _configManager.GetConfig();
                
                // The config field is chosen by which button started capture; the prompt branch
                // writes nothing to the config.
                if (_activeShortcutButton == RecordStartShortcutButton)
                {
                    config.Shortcuts.StartRecording = shortcutString;
                    Console.WriteLine($"Start recording shortcut set to: {shortcutString}");
                }
                else if (_activeShortcutButton == RecordStopShortcutButton)
                {
                    config.Shortcuts.StopRecording = shortcutString;
                    Console.WriteLine($"Stop recording shortcut set to: {shortcutString}");
                }
                else if (_activeShortcutButton == RecordTranslateShortcutButton)
                {
                    config.Shortcuts.TranslateRecording = shortcutString;
                    Console.WriteLine($"Translate recording shortcut set to: {shortcutString}");
                }
                else if (_activeShortcutButton == RecordPromptShortcutButton)
                {
                    // For custom prompts, we just record the shortcut text and leave Save to the prompt save logic.
                    Console.WriteLine($"Custom prompt shortcut recorded: {shortcutString}");
                }
                
                // Save first, then re-register, so the new combination takes effect at once; the
                // prompt shortcut skips this because its prompt has not been saved yet.
                if (_activeShortcutButton != RecordPromptShortcutButton)
                {
                    _configManager.SaveConfig(config);
                    _appController.RegisterShortcuts();
                    ShowAutoSaveFeedback();
                }
                
                // Update button state
                _isRecordingShortcut = false;
                _activeShortcutButton.Content = "Record";
                _activeShortcutButton = null;
                
                // Marks the final key handled so it is not also typed into the focused control.
                e.Handled = true;
            }
        }
        
        /// <summary>
        /// The Windows keys count as modifiers here, so pressing them alone is skipped, yet they
        /// are never added to the built string.
        /// </summary>
        private bool IsModifierKey(Key key)
        {
            return key == Key.LeftCtrl || key == Key.RightCtrl || 
                   key == Key.LeftAlt || key == Key.RightAlt || 
                   key == Key.LeftShift || key == Key.RightShift || 
                   key == Key.LWin || key == Key.RWin || 
                   key == Key.System;
        }
        
        /// <summary>
        /// Special keys get fixed names; keypad operators get NumPad names so they differ from
        /// main-keyboard symbols, and Key.Back becomes "Backspace". Other keys fall back to the WPF
        /// Key enum name, e.g. Key.A gives "A" and the top-row 1 gives "D1".
        /// </summary>
        private string ConvertKeyToString(Key key)
        {
            switch (key)
            {
                case Key.NumPad0: return "NumPad0";
                case Key.NumPad1: return "NumPad1";
                case Key.NumPad2: return "NumPad2";
                case Key.NumPad3: return "NumPad3";
                case Key.NumPad4: return "NumPad4";
                case Key.NumPad5: return "NumPad5";
                case Key.NumPad6: return "NumPad6";
                case Key.NumPad7: return "NumPad7";
                case Key.NumPad8: return "NumPad8";
                case Key.NumPad9: return "NumPad9";
                case Key.Add: return "NumPadPlus";
                case Key.Subtract: return "NumPadMinus";
                case Key.Multiply: return "NumPadMultiply";
                case Key.Divide: return "NumPadDivide";
                case Key.Decimal: return "NumPadDecimal";
                case Key.F1: return "F1";
                case Key.F2: return "F2";
                case Key.F3: return "F3";
                case Key.F4: return "F4";
                case Key.F5: return "F5";
                case Key.F6: return "F6";
                case Key.F7: return "F7";
                case Key.F8: return "F8";
                case Key.F9: return "F9";
                case Key.F10: return "F10";
                case Key.F11: return "F11";
                case Key.F12: return "F12";
                case Key.Space: return "Space";
                case Key.Enter: return "Enter";
                case Key.Escape: return "Escape";
                case Key.Tab: return "Tab";
                case Key.Back: return "Backspace";
                case Key.Delete: return "Delete";
                case Key.Insert: return "Insert";
                case Key.Home: return "Home";
                case Key.End: return "End";
                case Key.PageUp: return "PageUp";
                case Key.PageDown: return "PageDown";
                case Key.Up: return "Up";
                case Key.Down: return "Down";
                case Key.Left: return "Left";
                case Key.Right: return "Right";
                default:
                    // For regular keys, just use the key name
                    return key.ToString();
            }
        }
        
        /// <summary>
        /// Starting a new capture while another is active resets the old button's label and moves
        /// capture to the new button, so only one button shows "Press..." at a time.
        /// </summary>
        private void StartRecordingShortcut(Button button, TextBox textBox)
        {
            // Reset any existing recording
            if (_isRecordingShortcut && _activeShortcutButton != null)
            {
                _activeShortcutButton.Content = "Record";
            }
            
            // Start new recording session
            _isRecordingShortcut = true;
            _activeShortcutButton = button;
            button.Content = "Press...";
            
            // Focus window to capture key presses
            Focus();
        }
        
        /// <summary>
        /// Copies the saved configuration into the controls, with defaults for missing values, then
        /// refreshes dependent panels and statuses. It also has effects beyond display: it
        /// activates the controller if inactive and re-registers shortcuts, so calling it again
        /// would repeat both.
        /// </summary>
        private void LoadConfigToUI()
        {
            Config config = _configManager.GetConfig();

            // The key goes into a PasswordBox, so it is masked on screen; the save and test
            // handler reads it back through Password.
            ApiKeyInput.Password = config.OpenAIApiKey;

            // Select the saved microphone if available
            if (MicrophoneSelector.Items.Count > 0 && config.SelectedMicId != null)
            {
                foreach (ComboBoxItem item in MicrophoneSelector.Items)
                {
                    if (item.Tag.ToString() == config.SelectedMicId)
                    {
                        MicrophoneSelector.SelectedItem = item;
                        break;
                    }
                }
            }
            
            StartShortcutTextBox.Text = config.Shortcuts.StartRecording;
            StopShortcutTextBox.Text = config.Shortcuts.StopRecording;
            // These defaults are only displayed; with no handlers attached yet they are not
            // written to the config until a later save.
            TranslateShortcutTextBox.Text = config.Shortcuts.TranslateRecording ?? "Ctrl+Alt+T";

            TranscriptionModelSelector.SelectedItem = config.TranscriptionModel ?? "whisper-1";
            TranslationModelSelector.SelectedItem = config.TranslationModel ?? "gpt-4o-mini";
            
            // Load Local Whisper settings
            LocalModelSelector.ItemsSource = _whisperModelManager.GetAvailableModels();
            // If the saved type is not in the available list, WPF leaves SelectedItem null and
            // UpdateLocalModelStatus returns early.
            LocalModelSelector.SelectedItem = config.LocalModelType;

            // Load transcription provider setting
            if (config.TranscriptionMethod == "local")
            {
                ProviderLocal.IsChecked = true;
            }
            else
            {
                ProviderOpenAI.IsChecked = true;
            }

            // Load LLM provider settings
            LlmModelSelector.ItemsSource = _llmModelManager.GetAvailableModelKeys();
            // With no saved local model, the "Llama1B" key is preselected; a key absent from
            // GetAvailableModelKeys leaves no selection.
            LlmModelSelector.SelectedItem = config.LocalLlmModelType ?? "Llama1B";

            if (config.LlmProvider == "local")
            {
                LlmProviderLocal.IsChecked = true;
            }
            else
            {
                LlmProviderCloud.IsChecked = true;
            }

            // These updates run after both provider toggles are set, because
            // UpdateProviderVisibility reads both.
            UpdateProviderVisibility();
            UpdateLocalModelStatus();
            UpdateLlmModelStatus();

            // An empty or null target language shows English.
            TargetLanguageSelector.SelectedItem = !string.IsNullOrEmpty(config.TargetLanguage) ? 
                config.TargetLanguage : "English";
                
            // Check active status and force re-registration if needed
            bool isActive = _appController.IsActive();
            ApplicationActiveCheckbox.IsChecked = isActive;
            
            // Activate if not active
            if (!isActive)
            {
                _appController.Activate();
                ApplicationActiveCheckbox.IsChecked = true;
            }
            
            // Always ensure shortcuts are properly registered on startup
            _appController.RegisterShortcuts();
            
            // Load Custom Prompts
            RefreshCustomPromptsList();
            
            // Initialize License/Premium UI
            InitializeLicenseUI();

            // Load Windows settings
            StartMinimizedCheckbox.IsChecked = config.StartMinimized;
            RunOnStartupCheckbox.IsChecked = config.RunOnStartup;
        }

        /// <summary>
        /// Copies the stored email and key into the inputs, then derives status, buttons and
        /// premium panels from the license manager.
        /// </summary>
        private void InitializeLicenseUI()
        {
            var config = _configManager.GetConfig();
            LicenseEmailInput.Text = config.UserEmail;
            LicenseKeyInput.Text = config.LicenseKey;
            RefreshLicenseStatus();
        }

        /// <summary>
        /// Redraws license and premium UI from LicenseManager.IsLicensed. It is called from the
        /// 30-second timer, tab changes, activation and startup, and only sets control properties,
        /// so repeated calls give the same result. It returns early if the controller or manager is
        /// null.
        /// </summary>
        private void RefreshLicenseStatus()
        {
            if (_appController?.LicenseManager == null) return;

            var lm = _appController.LicenseManager;
            var config = _configManager.GetConfig();

            // Licensed: inputs are locked and refilled from the config so the active credentials
            // stay visible.
            if (lm.IsLicensed)
            {
                LicenseStatusText.Text = "ACTIVATED";
                LicenseStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
                UsagePanel.Visibility = Visibility.Collapsed;
                LicenseInfoText.Visibility = Visibility.Visible;
                LicenseInfoText.Text = "Licensed to: " + config.UserEmail;
                
                ActivateLicenseButton.IsEnabled = false;
                ActivateLicenseButton.Content = "License Active";
                LicenseEmailInput.IsEnabled = false;
                LicenseKeyInput.IsEnabled = false;

                // Show them in the boxes if they weren't before
                LicenseEmailInput.Text = config.UserEmail;
                LicenseKeyInput.Text = config.LicenseKey;
            }
            else
            {
                LicenseStatusText.Text = "FREE";
                LicenseStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 130, 200)); // Blue for free plan
                
                // Hide usage details
                UsagePanel.Visibility = Visibility.Collapsed;
                LicenseInfoText.Visibility = Visibility.Visible;
                LicenseInfoText.Text = "Transcription is unlimited. Upgrade to unlock Translation & Custom Prompts.";
                
                ActivateLicenseButton.IsEnabled = true;
                ActivateLicenseButton.Content = "Activate License";
                LicenseEmailInput.IsEnabled = true;
                LicenseKeyInput.IsEnabled = true;
            }

            // Premium panels follow the same flag on both branches.
            UpdatePremiumPanelsVisibility(lm.IsLicensed);
        }

        /// <summary>
        /// Each premium area has a pair: the real controls get activeVisibility and the promo panel
        /// the opposite, so exactly one of the two shows.
        /// </summary>
        private void UpdatePremiumPanelsVisibility(bool isLicensed)
        {
            var activeVisibility = isLicensed ? Visibility.Visible : Visibility.Collapsed;
            var inactiveVisibility = isLicensed ? Visibility.Collapsed : Visibility.Visible;

            TranslateShortcutLabel.Visibility = activeVisibility;
            TranslateShortcutTextBox.Visibility = activeVisibility;
            RecordTranslateShortcutButton.Visibility = activeVisibility;
            TranslatePromoPanel.Visibility = inactiveVisibility;

            CustomPromptsListGroup.Visibility = activeVisibility;
            CustomEditGroup.Visibility = activeVisibility;
            CustomPromoPanel.Visibility = inactiveVisibility;
        }

        /// <summary>
        /// Inputs are trimmed before the empty check, so whitespace-only values count as missing.
        /// The button stays disabled during the call; finally re-enables it only if still
        /// unlicensed, because on success RefreshLicenseStatus has already set it to the disabled
        /// "License Active" state.
        /// </summary>
        private async void ActivateLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            string email = LicenseEmailInput.Text.Trim();
            string key = LicenseKeyInput.Text.Trim();

            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(key))
            {
                MessageBox.Show("Please enter both Email and License Key.", "Missing Information", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            ActivateLicenseButton.IsEnabled = false;
            ActivateLicenseButton.Content = "Activating...";

            try
            {
                StatusText.Text = "Activating license...";
                // false means activation was refused or could not complete; exceptions go to the
                // catch with their message shown.
                bool success = await _appController.LicenseManager.ActivateLicenseAsync(email, key);
                
                if (success)
                {
                    MessageBox.Show("License activated successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    StatusText.Text = "License activated.";
                }
                else
                {
                    MessageBox.Show("Activation failed. Please check your credentials and internet connection.", "Activation Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    StatusText.Text = "Activation failed.";
                }
                
                // The redraw runs on both outcomes so the UI reflects whatever state activation
                // left.
                RefreshLicenseStatus();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error activating license: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                StatusText.Text = "Error activating license.";
            }
            finally
            {
                if (!_appController.LicenseManager.IsLicensed)
                {
                    ActivateLicenseButton.IsEnabled = true;
                    ActivateLicenseButton.Content = "Activate License";
                }
            }
        }


        /// <summary>
        /// Setting ItemsSource to null first forces a rebind even if GetConfig returns the same
        /// list instance, which WPF would otherwise treat as no change; it also clears the
        /// selection.
        /// </summary>
        private void RefreshCustomPromptsList()
        {
            var config = _configManager.GetConfig();
            CustomPromptsList.ItemsSource = null;
            CustomPromptsList.ItemsSource = config.CustomPrompts;
        }
        
        /// <summary>
        /// Rebuilds the selector from AudioRecorder.ListMicrophones, storing each device Id in Tag.
        /// Items are added in list order, so list index i equals selector index i, which the
        /// restore loop uses. Example: saved id "2" parses to 2; if microphones[1].Id is 2, index 1
        /// is selected. Unparseable or unmatched ids fall back to index 0; an empty device list
        /// leaves nothing selected.
        /// </summary>
        private void LoadMicrophoneList()
        {
            try
            {
                // Clearing resets SelectedIndex to -1, so the restore block below runs after each
                // refresh that finds devices.
                MicrophoneSelector.Items.Clear();
                
                List<MicrophoneInfo> microphones = AudioRecorder.ListMicrophones();
                
                foreach (var mic in microphones)
                {
                    var item = new ComboBoxItem
                    {
                        Content = mic.Name,
                        Tag = mic.Id
                    };
                    
                    MicrophoneSelector.Items.Add(item);
                }
                
                // Select the first microphone if available and none is selected
                if (MicrophoneSelector.SelectedIndex == -1 && MicrophoneSelector.Items.Count > 0)
                {
                    // Check if we have a saved mic ID to select
                    var config = _configManager.GetConfig();
                    if (config.SelectedMicId != null && int.TryParse(config.SelectedMicId, out int savedMicId))
                    {
                        // Find the index of the saved microphone
                        for (int i = 0; i < microphones.Count; i++)
                        {
                            if (microphones[i].Id == savedMicId)
                            {
                                MicrophoneSelector.SelectedIndex = i;
                                break;
                            }
                        }
                    }
                    if (MicrophoneSelector.SelectedIndex == -1)
                    {
                        MicrophoneSelector.SelectedIndex = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading microphone list: {ex.Message}", "Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// Writes all four selector values, skipping any that have no selection, then saves and
        /// re-initialises both the microphone and the transcriber whichever selector changed. The
        /// microphone id is stored as the Tag's string form, which LoadMicrophoneList parses back
        /// to an int.
        /// </summary>
        private void SaveSettingsChange()
        {
            Config config = _configManager.GetConfig();
            
            // Save microphone selection
            if (MicrophoneSelector.SelectedItem is ComboBoxItem selectedMic)
            {
                config.SelectedMicId = selectedMic.Tag.ToString();
            }
            
            // Save language
            if (TargetLanguageSelector.SelectedItem != null)
            {
                // These selectors are bound to string lists, so ToString returns the chosen string
                // itself.
                config.TargetLanguage = TargetLanguageSelector.SelectedItem.ToString();
            }
            
            // Save model selections
            if (TranscriptionModelSelector.SelectedItem != null)
            {
                config.TranscriptionModel = TranscriptionModelSelector.SelectedItem.ToString();
            }
            
            if (TranslationModelSelector.SelectedItem != null)
            {
                config.TranslationModel = TranslationModelSelector.SelectedItem.ToString();
            }
            
            _configManager.SaveConfig(config);
            _appController.InitMicrophone();
            _appController.InitTranscriber(); // Re-init transcriber in case model changed
            
            ShowAutoSaveFeedback();
        }
        
        private void SaveWindowsSettings()
        {
            Config config = _configManager.GetConfig();
            // An indeterminate (null) checkbox is stored as false through GetValueOrDefault.
            config.StartMinimized = StartMinimizedCheckbox.IsChecked.GetValueOrDefault();
            config.RunOnStartup = RunOnStartupCheckbox.IsChecked.GetValueOrDefault();
            _configManager.SaveConfig(config);
            
            // Update startup setting in Windows Registry
            Utilities.SetStartup(config.RunOnStartup);
            
            ShowAutoSaveFeedback();
        }
        
        /// <summary>
        /// Shows a short message and starts a one-shot 2-second timer. The reset happens only if
        /// the text is still exactly "Settings saved", so a newer status set in the meantime, such
        /// as "Testing OpenAI API...", is kept. Each call creates its own timer, which stops itself
        /// after its single tick.
        /// </summary>
        private void ShowAutoSaveFeedback()
        {
            StatusText.Text = "Settings saved";
            
            // Return to normal status after 2 seconds
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2)
            };
            
            timer.Tick += (s, args) => 
            {
                if (StatusText.Text == "Settings saved")
                {
                    StatusText.Text = "Ready";
                }
                timer.Stop();
            };
            
            timer.Start();
        }
        
        /// <summary>
        /// Whitespace-only counts as no key. After confirmation the key is cleared in both the
        /// input and the config, and InitTranscriber runs after the save.
        /// </summary>
        private void DeleteApiKeyButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(ApiKeyInput.Password))
            {
                MessageBox.Show("No API key to delete.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (MessageBox.Show("Are you sure you want to delete the OpenAI API Key? This will prevent any usage of OpenAI models.",
                                "Confirm Delete",
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                ApiKeyInput.Password = string.Empty;
                Config config = _configManager.GetConfig();
                config.OpenAIApiKey = string.Empty;
                _configManager.SaveConfig(config);
                _appController.InitTranscriber(); // Re-init transcriber without API key
                MessageBox.Show("API Key deleted successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                ShowAutoSaveFeedback();
            }
        }

        /// <summary>
        /// The key is saved before testing, so a failed test still leaves it stored, as the failure
        /// message says. The test uses its own transcriber built from the typed key and the
        /// configured model, defaulting to whisper-1, not the controller's instance. The early
        /// return for an empty key still passes through finally, so the button is restored on every
        /// path.
        /// </summary>
        private async void SaveAndTestApiKeyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SaveAndTestApiKeyButton.IsEnabled = false;
                SaveAndTestApiKeyButton.Content = "Testing...";
                StatusText.Text = "Testing OpenAI API...";

                // Check if API key is entered
                if (string.IsNullOrWhiteSpace(ApiKeyInput.Password))
                {
                    MessageBox.Show("Please enter an OpenAI API key first.", 
                        "API Key Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // First save the API key
                Config config = _configManager.GetConfig();
                // The key is stored exactly as typed, without trimming.
                config.OpenAIApiKey = ApiKeyInput.Password;
                _configManager.SaveConfig(config);
                ShowAutoSaveFeedback(); // Show settings saved feedback
                _appController.InitTranscriber();

                // Create OpenAI transcriber for testing
                var transcriber = new OpenAITranscriber(ApiKeyInput.Password, config.TranscriptionModel ?? "whisper-1");

                // Test API
                bool testResult = await transcriber.TestAPIWithSample();

                if (testResult)
                {
                    MessageBox.Show("OpenAI API key saved and verified successfully!", "Test Result", 
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    StatusText.Text = "OpenAI API saved and ready.";
                }
                else
                {
                    MessageBox.Show("OpenAI API test failed. Key saved, but verification failed.", "Test Result", 
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    StatusText.Text = "OpenAI API test failed.";
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error testing OpenAI API: {ex.Message}", "Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
                StatusText.Text = "Error testing OpenAI API.";
            }
            finally
            {
                SaveAndTestApiKeyButton.IsEnabled = true;
                SaveAndTestApiKeyButton.Content = "Save & Test";
            }
        }

        private void Provider_Checked(object sender, RoutedEventArgs e)
        {
            UpdateProviderVisibility();

            // Auto-save provider selection
            Config config = _configManager.GetConfig();
            // ProviderLocal checked means "local"; any other state means "openai".
            config.TranscriptionMethod = ProviderLocal.IsChecked == true ? "local" : "openai";
            _configManager.SaveConfig(config);
            _appController.InitTranscriber();
            ShowAutoSaveFeedback();
        }

        /// <summary>
        /// Panel visibility from both provider choices. The API key panel hides only when both are
        /// local; local transcription with cloud text processing still shows it. Each panel is
        /// null-checked before use, and LlmProviderLocal being null counts as not local.
        /// </summary>
        private void UpdateProviderVisibility()
        {
            bool isLocalWhisper = ProviderLocal.IsChecked == true;
            bool isLlmLocal = LlmProviderLocal != null && LlmProviderLocal.IsChecked == true;
            
            // API Key panel visible if either Transcription OR LLM uses OpenAI
            bool showApiKey = !isLocalWhisper || !isLlmLocal;

            if (OpenAiConfigPanel != null)
                OpenAiConfigPanel.Visibility = showApiKey ? Visibility.Visible : Visibility.Collapsed;
                
            if (OpenAiTranscriptionConfigPanel != null)
                OpenAiTranscriptionConfigPanel.Visibility = isLocalWhisper ? Visibility.Collapsed : Visibility.Visible;
                
            if (LocalWhisperConfigPanel != null)
                LocalWhisperConfigPanel.Visibility = isLocalWhisper ? Visibility.Visible : Visibility.Collapsed;

            // LLM provider panels
            if (LlmCloudConfigPanel != null)
                LlmCloudConfigPanel.Visibility = isLlmLocal ? Visibility.Collapsed : Visibility.Visible;

            if (LlmLocalConfigPanel != null)
                LlmLocalConfigPanel.Visibility = isLlmLocal ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Saves the chosen local model type and refreshes its status; the transcriber is rebuilt
        /// only when local transcription is the active provider.
        /// </summary>
        private void LocalModelSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (LocalModelSelector.SelectedItem != null)
            {
                Config config = _configManager.GetConfig();
                config.LocalModelType = LocalModelSelector.SelectedItem.ToString();
                _configManager.SaveConfig(config);
                
                UpdateLocalModelStatus();
                
                // Re-init transcriber if we are currently using local
                if (ProviderLocal.IsChecked == true)
                {
                    _appController.InitTranscriber();
                }
                ShowAutoSaveFeedback();
            }
        }

        /// <summary>
        /// async void so handlers can call it without awaiting. A downloaded model shows its local
        /// size at once; otherwise a placeholder is shown and the remote size requested.
        /// </summary>
        private async void UpdateLocalModelStatus()
        {
            if (LocalModelSelector.SelectedItem == null) return;

            string modelType = LocalModelSelector.SelectedItem.ToString();
            
            if (_whisperModelManager.IsModelDownloaded(modelType))
            {
                long size = _whisperModelManager.GetLocalModelSize(modelType);
                ModelSizeText.Text = $"({Utilities.FormatFileSize(size)})";
                ModelStatusText.Text = "Downloaded (Ready)";
                ModelStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
                DownloadModelButton.Content = "Redownload";
                ModelDownloadProgress.Visibility = Visibility.Collapsed;
                DeleteModelButton.Visibility = Visibility.Visible;
            }
            else
            {
                ModelSizeText.Text = "(Checking size...)";
                ModelStatusText.Text = "Not Downloaded";
                ModelStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
                DownloadModelButton.Content = "Download";
                ModelDownloadProgress.Visibility = Visibility.Collapsed;
                DeleteModelButton.Visibility = Visibility.Collapsed;

                // Fetch size async
                try
                {
                    // Capture current selection
                    var currentSelection = LocalModelSelector.SelectedItem?.ToString();
                    
                    long size = await _whisperModelManager.GetRemoteModelSizeAsync(modelType);
                    
                    // Only update if selection hasn't changed while loading
                    if (LocalModelSelector.SelectedItem?.ToString() == currentSelection)
                    {
                        // A size of zero or less is shown as unknown.
                        ModelSizeText.Text = size > 0 ? $"({Utilities.FormatFileSize(size)})" : "(Size unknown)";
                    }
                }
                catch 
                {
                    // Failures become "(Size unknown)", with the same stale-selection check
                    // against the model that was requested.
                    if (LocalModelSelector.SelectedItem?.ToString() == modelType)
                    {
                        ModelSizeText.Text = "(Size unknown)";
                    }
                }
            }
        }

        /// <summary>
        /// A false result from DeleteModel is reported as failure; on success the status redraws
        /// and, if local transcription is active, the transcriber is rebuilt.
        /// </summary>
        private void DeleteModelButton_Click(object sender, RoutedEventArgs e)
        {
            if (LocalModelSelector.SelectedItem == null) return;

            string modelType = LocalModelSelector.SelectedItem.ToString();

            if (MessageBox.Show($"Are you sure you want to delete the {modelType} model?", 
                "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                if (_whisperModelManager.DeleteModel(modelType))
                {
                    MessageBox.Show("Model deleted successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    UpdateLocalModelStatus();
                    
                    // Re-init transcriber in case we deleted the active model
                    if (ProviderLocal.IsChecked == true)
                    {
                        _appController.InitTranscriber();
                    }
                }
                else
                {
                    MessageBox.Show("Failed to delete model. It might be in use.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// The folder may not exist before any download; that case shows a message instead of
        /// starting Explorer.
        /// </summary>
        private void OpenModelsFolderButton_Click(object sender, RoutedEventArgs e)
        {
            try 
            {
                string path = _whisperModelManager.GetModelsFolderPath();
                if (System.IO.Directory.Exists(path))
                {
                    System.Diagnostics.Process.Start("explorer.exe", path);
                }
                else
                {
                    MessageBox.Show("Models folder does not exist yet.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch(Exception ex)
            {
                MessageBox.Show($"Error opening folder: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Only the download button is disabled during the transfer; modelType is captured at click
        /// time, so a later change of selection does not change what is downloaded.
        /// </summary>
        private async void DownloadModelButton_Click(object sender, RoutedEventArgs e)
        {
            if (LocalModelSelector.SelectedItem == null)
            {
                MessageBox.Show("Please select a model first.");
                return;
            }

            string modelType = LocalModelSelector.SelectedItem.ToString();
            
            try
            {
                DownloadModelButton.IsEnabled = false;
                ModelStatusText.Text = "Downloading...";
                ModelStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Orange);
                ModelDownloadProgress.Visibility = Visibility.Visible;
                ModelDownloadProgress.Value = 0;

                // Progress<T> captures the UI SynchronizationContext when created here, so this
                // callback runs on the UI thread even if progress is reported from elsewhere.
                // {p:F0} rounds to a whole number, e.g. 42.6 shows "43%".
                var progress = new Progress<double>(p => 
                {
                    ModelDownloadProgress.Value = p;
                    ModelStatusText.Text = $"Downloading... {p:F0}%";
                });

                await _whisperModelManager.DownloadModelAsync(modelType, progress);
                
                MessageBox.Show($"Model {modelType} downloaded successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                UpdateLocalModelStatus();
                
                // Ensure transcriber is initialized if we are active
                if (ProviderLocal.IsChecked == true)
                {
                    _appController.InitTranscriber();
                }
            }
            catch (Exception ex)
            {
                // On failure the progress bar stays visible at its last value and the status reads
                // "Download Failed"; the button is re-enabled in finally.
                MessageBox.Show($"Download failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                ModelStatusText.Text = "Download Failed";
                ModelStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
            }
            finally
            {
                DownloadModelButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Same pattern as Provider_Checked, but reads LlmProviderLocal null-safely, stores "local"
        /// or "openai" and rebuilds the text processor.
        /// </summary>
        private void LlmProvider_Checked(object sender, RoutedEventArgs e)
        {
            var config = _configManager.GetConfig();
            config.LlmProvider = LlmProviderLocal?.IsChecked == true ? "local" : "openai";
            _configManager.SaveConfig(config);

            UpdateProviderVisibility();
            UpdateLlmModelStatus();
            // The text processor is rebuilt whichever provider became checked.
            _appController.InitTextProcessor();
            ShowAutoSaveFeedback();
        }

        /// <summary>
        /// Stores the chosen local language model key; the text processor is rebuilt only while
        /// local text processing is selected.
        /// </summary>
        private void LlmModelSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (LlmModelSelector.SelectedItem == null) return;

            var config = _configManager.GetConfig();
            config.LocalLlmModelType = LlmModelSelector.SelectedItem.ToString();
            _configManager.SaveConfig(config);

            UpdateLlmModelStatus();

            if (LlmProviderLocal?.IsChecked == true)
            {
                _appController.InitTextProcessor();
            }
            ShowAutoSaveFeedback();
        }

        /// <summary>
        /// Works like UpdateLocalModelStatus, but first shows an approximate size from the model
        /// catalogue with a "~" prefix, then replaces it with the remote size only when that is
        /// positive and the selection is unchanged. Fetch errors are swallowed, leaving the
        /// approximate figure in place.
        /// </summary>
        private async void UpdateLlmModelStatus()
        {
            if (LlmModelSelector?.SelectedItem == null) return;

            var modelKey = LlmModelSelector.SelectedItem.ToString();
            var modelInfo = _llmModelManager.GetModelInfo(modelKey);

            // Show description
            if (modelInfo != null && LlmModelDescriptionText != null)
            {
                LlmModelDescriptionText.Text = modelInfo.Description;
            }

            if (_llmModelManager.IsModelDownloaded(modelKey))
            {
                long size = _llmModelManager.GetLocalModelSize(modelKey);
                LlmModelSizeText.Text = $"({Utilities.FormatFileSize(size)})";
                LlmModelStatusText.Text = "Downloaded (Ready)";
                LlmModelStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
                DownloadLlmModelButton.Content = "Redownload";
                LlmModelDownloadProgress.Visibility = Visibility.Collapsed;
                DeleteLlmModelButton.Visibility = Visibility.Visible;
            }
            else
            {
                // Show approximate size before download
                long approxSize = _llmModelManager.GetApproxModelSize(modelKey);
                LlmModelSizeText.Text = approxSize > 0 ? $"(~{Utilities.FormatFileSize(approxSize)})" : "(Checking...)";
                LlmModelStatusText.Text = "Not Downloaded";
                LlmModelStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
                DownloadLlmModelButton.Content = "Download";
                LlmModelDownloadProgress.Visibility = Visibility.Collapsed;
                DeleteLlmModelButton.Visibility = Visibility.Collapsed;

                // Fetch accurate size async
                try
                {
                    var currentSelection = LlmModelSelector.SelectedItem?.ToString();
                    long size = await _llmModelManager.GetRemoteModelSizeAsync(modelKey);

                    if (LlmModelSelector.SelectedItem?.ToString() == currentSelection && size > 0)
                    {
                        LlmModelSizeText.Text = $"({Utilities.FormatFileSize(size)})";
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// The confirmation uses the model's display name when catalogue info exists, otherwise the
        /// raw key.
        /// </summary>
        private void DeleteLlmModelButton_Click(object sender, RoutedEventArgs e)
        {
            if (LlmModelSelector.SelectedItem == null) return;

            var modelKey = LlmModelSelector.SelectedItem.ToString();
            var modelInfo = _llmModelManager.GetModelInfo(modelKey);
            var displayName = modelInfo?.DisplayName ?? modelKey;

            if (MessageBox.Show($"Are you sure you want to delete the {displayName} model?",
                "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                if (_llmModelManager.DeleteModel(modelKey))
                {
                    MessageBox.Show("Model deleted successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    UpdateLlmModelStatus();

                    if (LlmProviderLocal?.IsChecked == true)
                    {
                        _appController.InitTextProcessor();
                    }
                }
                else
                {
                    MessageBox.Show("Failed to delete model.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Unlike the speech-model download, each outcome here ends in UpdateLlmModelStatus, which
        /// collapses the progress bar and resets the status text from what is on disk. Cancellation
        /// is reported apart from other errors.
        /// </summary>
        private async void DownloadLlmModelButton_Click(object sender, RoutedEventArgs e)
        {
            if (LlmModelSelector.SelectedItem == null)
            {
                MessageBox.Show("Please select a model first.");
                return;
            }

            string modelKey = LlmModelSelector.SelectedItem.ToString();
            LlmModelInfo modelInfo = _llmModelManager.GetModelInfo(modelKey);
            string displayName = modelInfo?.DisplayName ?? modelKey;

            try
            {
                DownloadLlmModelButton.IsEnabled = false;
                LlmModelStatusText.Text = "Downloading...";
                LlmModelStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Orange);
                LlmModelDownloadProgress.Visibility = Visibility.Visible;
                LlmModelDownloadProgress.Value = 0;

                var progress = new Progress<double>(p =>
                {
                    LlmModelDownloadProgress.Value = p;
                    LlmModelStatusText.Text = $"Downloading... {p:F0}%";
                });

                await _llmModelManager.DownloadModelAsync(modelKey, progress);

                MessageBox.Show($"{displayName} downloaded successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                UpdateLlmModelStatus();

                if (LlmProviderLocal?.IsChecked == true)
                {
                    _appController.InitTextProcessor();
                }
            }
            catch (OperationCanceledException)
            {
                MessageBox.Show("Download cancelled.", "Cancelled", MessageBoxButton.OK, MessageBoxImage.Warning);
                UpdateLlmModelStatus();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Download failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                UpdateLlmModelStatus();
            }
            finally
            {
                DownloadLlmModelButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Reads the checkbox state at call time, so both Checked and Unchecked can share this
        /// method.
        /// </summary>
        private void ToggleApplicationActive()
        {
            if (ApplicationActiveCheckbox.IsChecked == true)
            {
                _appController.Activate();
            }
            else
            {
                _appController.Deactivate();
            }
        }

        /// <summary>
        /// With App.MinimizeToTray set, closing is cancelled and the window hidden, so the same
        /// instance, with its subscriptions and timers, survives and can be shown again. Otherwise
        /// the close proceeds.
        /// </summary>
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // If MinimizeToTray is true, minimize to tray instead of closing
            if (App.MinimizeToTray)
            {
                e.Cancel = true;
                Hide();
                return;
            }
        }

        private void OpenLogsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The per-user LocalApplicationData folder named EchoWrite is opened; if it does
                // not exist yet, a message is shown instead.
                string appDataFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EchoWrite");
                if (System.IO.Directory.Exists(appDataFolder))
                {
                    System.Diagnostics.Process.Start("explorer.exe", appDataFolder);
                }
                else
                {
                    MessageBox.Show("Logs folder not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening logs folder: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Copies the Content of the selected history item; clipboard access can throw while
        /// another process holds the clipboard, hence the catch.
        /// </summary>
        private void CopyHistoryButton_Click(object sender, RoutedEventArgs e)
        {
            if (HistoryListView.SelectedItem is HistoryItem item)
            {
                try
                {
                    System.Windows.Clipboard.SetText(item.Content);
                    StatusText.Text = "Formatted content copied to clipboard.";
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error copying to clipboard: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                MessageBox.Show("Please select an item to copy.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// After confirmation the manager clears the history; the list is not reloaded here, so it
        /// changes through the HistoryChanged subscription if the manager raises that event.
        /// </summary>
        private void ClearHistoryButton_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Are you sure you want to clear all transcription history? This cannot be undone.", 
                                "Confirm Clear History",
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                _appController.HistoryManager?.ClearHistory();
                StatusText.Text = "History cleared.";
            }
        }

        /// <summary>
        /// Null then reassign forces a rebind, as in RefreshCustomPromptsList.
        /// </summary>
        private void LoadHistory()
        {
            if (_appController?.HistoryManager != null)
            {
                var items = _appController.HistoryManager.GetHistory();
                HistoryListView.ItemsSource = null;
                HistoryListView.ItemsSource = items;
            }
        }

        /// <summary>
        /// SelectionChanged bubbles up from inner selectors such as combo boxes and lists, so
        /// e.Source is checked to react only to the tab control itself. Index 3 is the History tab;
        /// the license refresh runs on every selection change, bubbled ones included.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.Source is TabControl tabControl && tabControl.SelectedIndex == 3) // History Tab
            {
                LoadHistory();
            }
            RefreshLicenseStatus();
        }

        /// <summary>
        /// The event may come from a worker thread, so updates are queued with BeginInvoke without
        /// blocking the raiser. Matching is case-insensitive through ToLower: "Recording" turns the
        /// indicator red and shows the timer; any status outside the four listed turns it blue and
        /// hides the timer.
        /// </summary>
        private void AppController_StatusChanged(object sender, string status)
        {
            // Update UI on the main thread
            Dispatcher.BeginInvoke(() =>
            {
                StatusText.Text = status;
                
                switch (status.ToLower())
                {
                    case "ready":
                        StatusIndicator.Fill = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Colors.Gray);
                        RecordingTimeText.Visibility = Visibility.Collapsed;
                        break;
                    
                    case "recording":
                        StatusIndicator.Fill = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Colors.Red);
                        RecordingTimeText.Visibility = Visibility.Visible;
                        break;
                    
                    case "transcribing":
                        StatusIndicator.Fill = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Colors.Orange);
                        RecordingTimeText.Visibility = Visibility.Collapsed;
                        break;
                    
                    case "error":
                        StatusIndicator.Fill = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Colors.DarkRed);
                        RecordingTimeText.Visibility = Visibility.Collapsed;
                        break;
                    
                    default:
                        StatusIndicator.Fill = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Colors.Blue);
                        RecordingTimeText.Visibility = Visibility.Collapsed;
                        break;
                }
            });
        }

        /// <summary>
        /// Shows mm:ss from the Minutes and Seconds components; hours are dropped, so 1 h 2 min 5 s
        /// shows "02:05".
        /// </summary>
        private void AppController_RecordingProgressChanged(object sender, TimeSpan duration)
        {
            // Update UI on the main thread
            Dispatcher.BeginInvoke(() =>
            {
                RecordingTimeText.Text = $"{duration.Minutes:00}:{duration.Seconds:00}";
            });
        }

        /// <summary>
        /// Selecting a prompt switches the editor to update mode by keeping its Id. A null
        /// selection fails the type test and leaves the editor as it is.
        /// </summary>
        private void CustomPromptsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CustomPromptsList.SelectedItem is CustomPrompt selectedPrompt)
            {
                _editingPromptId = selectedPrompt.Id;
                PromptNameInput.Text = selectedPrompt.Name;
                PromptContentInput.Text = selectedPrompt.Prompt;
                PromptShortcutInput.Text = selectedPrompt.Shortcut;
                
                DeletePromptButton.IsEnabled = true;
                SavePromptButton.Content = "Update";
                ClearPromptButton.Content = "New";
            }
        }

        /// <summary>
        /// Resets to create mode. Setting SelectedItem to null raises SelectionChanged, but that
        /// handler ignores a null selection, so the cleared fields stay empty.
        /// </summary>
        private void ClearPromptInputs()
        {
            _editingPromptId = null;
            PromptNameInput.Text = string.Empty;
            PromptContentInput.Text = string.Empty;
            PromptShortcutInput.Text = string.Empty;
            CustomPromptsList.SelectedItem = null;
            
            DeletePromptButton.IsEnabled = false;
            SavePromptButton.Content = "Save";
            ClearPromptButton.Content = "New";
        }

        /// <summary>
        /// Deletes by Id from the saved list; if no prompt has that Id, nothing is saved and the
        /// editor keeps its contents. RegisterShortcuts runs after SaveConfig, the same order used
        /// wherever a shortcut value changes.
        /// </summary>
        private void DeletePromptButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_editingPromptId)) return;

            if (MessageBox.Show("Are you sure you want to delete this prompt?", 
                                "Confirm Delete",
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                Config config = _configManager.GetConfig();
                var prompt = config.CustomPrompts.Find(p => p.Id == _editingPromptId);
                if (prompt != null)
                {
                    config.CustomPrompts.Remove(prompt);
                    _configManager.SaveConfig(config);
                    _appController.RegisterShortcuts();
                    RefreshCustomPromptsList();
                    ClearPromptInputs();
                }
            }
        }

        /// <summary>
        /// All three fields are required and checked in the order name, content, shortcut, so only
        /// the first missing one is reported. Without _editingPromptId a new prompt with a fresh
        /// GUID is added; otherwise the prompt with that Id is edited in place in the config list.
        /// If that Id is gone, nothing changes, yet the config is still saved and success shown.
        /// </summary>
        private void SavePromptButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(PromptNameInput.Text))
            {
                MessageBox.Show("Please enter a name for the prompt.", "Validation Error", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(PromptContentInput.Text))
            {
                MessageBox.Show("Please enter the prompt content.", "Validation Error", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(PromptShortcutInput.Text))
            {
                MessageBox.Show("Please record a shortcut for this prompt.", "Validation Error", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Config config = _configManager.GetConfig();
            // A null prompt list is replaced with an empty one so Add and Find can run.
            if (config.CustomPrompts == null) config.CustomPrompts = new List<CustomPrompt>();

            if (string.IsNullOrEmpty(_editingPromptId))
            {
                // Create New
                var newPrompt = new CustomPrompt
                {
                    Id = Guid.NewGuid().ToString(),
                    Name = PromptNameInput.Text,
                    Prompt = PromptContentInput.Text,
                    Shortcut = PromptShortcutInput.Text
                };
                config.CustomPrompts.Add(newPrompt);
            }
            else
            {
                // Update Existing
                var existingPrompt = config.CustomPrompts.Find(p => p.Id == _editingPromptId);
                if (existingPrompt != null)
                {
                    existingPrompt.Name = PromptNameInput.Text;
                    existingPrompt.Prompt = PromptContentInput.Text;
                    existingPrompt.Shortcut = PromptShortcutInput.Text;
                }
            }

            _configManager.SaveConfig(config);
            _appController.RegisterShortcuts();
            
            RefreshCustomPromptsList();
            ClearPromptInputs();
            
            MessageBox.Show("Custom prompt saved successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// The check starts after the window has loaded, so its dialog appears over a visible
        /// window.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await CheckForUpdatesAsync();
        }

        /// <summary>
        /// A null result means no update is offered. The download and install start only on Yes;
        /// StatusText is set first so something is shown while the await runs.
        /// </summary>
        private async Task CheckForUpdatesAsync()
        {
            var updateManager = new UpdateManager();
            var updateInfo = await updateManager.CheckForUpdatesAsync();
            
            if (updateInfo != null)
            {
                var result = MessageBox.Show(
                    $"A new version ({updateInfo.Version}) is available. Would you like to update now?",
                    "Update Available",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    StatusText.Text = "Downloading update...";
                    await updateManager.DownloadAndInstallAsync(updateInfo.DownloadUrl);
                }
            }
        }
    }
}
