using System;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using WinApplication = System.Windows.Application;

namespace EchoWrite;

/// <summary>
/// Main application class with system tray functionality.
/// </summary>
public partial class App : WinApplication
{
    private NotifyIcon _notifyIcon = null!;
    private ConfigManager _configManager = null!;
    private AppController _appController = null!;
    private MainWindow _mainWindow = null!;
    
    // Whether closing the main window hides it to the tray instead of exiting
    public static bool MinimizeToTray { get; set; } = true;
    
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        
        // Configure LLamaSharp native library loading order
        LLama.Native.NativeLibraryConfig.All.WithCuda(true).WithVulkan(true).WithAutoFallback(true);
        
        // Initialize managers
        _configManager = new ConfigManager();
        // GetConfigManager returns this same ConfigManager instance, so both share one
        // configuration.
        _appController = new AppController(_configManager);
        
        // Create main window first
        _mainWindow = new MainWindow();
        
        // Create notify icon
        CreateNotifyIcon();
        
        // Start hotkey processing
        _appController.Activate();
        
        // Show main window when app starts (unless configured to start minimized)
        if (!_configManager.GetConfig().StartMinimized)
        {
            // The window was already created above; with StartMinimized set, only the tray icon is
            // visible, and Settings or a double-click shows the window.
            ShowMainWindow();
        }
    }
    
    /// <summary>
    /// Create the system tray notify icon.
    /// </summary>
    private void CreateNotifyIcon()
    {
        _notifyIcon = new NotifyIcon();
        
        // A missing resource, a missing file and an unreadable icon all end in the stock
        // application icon, so the tray icon always has an image.
        try
        {
            // Load icon from embedded resource
            var streamInfo = GetResourceStream(new Uri("pack://application:,,,/Resources/app_icon.ico"));
            if (streamInfo != null)
            {
                _notifyIcon.Icon = new Icon(streamInfo.Stream);
            }
            else
            {
                // Fallback: try loading from file path
                string iconPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "app_icon.ico");
                if (System.IO.File.Exists(iconPath))
                {
                    _notifyIcon.Icon = new Icon(iconPath);
                }
                else
                {
                    _notifyIcon.Icon = SystemIcons.Application;
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error setting notify icon: {ex.Message}");
            _notifyIcon.Icon = SystemIcons.Application;
        }
        
        _notifyIcon.Text = "EchoWrite";
        _notifyIcon.Visible = true;
        
        // Create context menu
        _notifyIcon.ContextMenuStrip = new ContextMenuStrip();
        _notifyIcon.ContextMenuStrip.Items.Add("Settings", null, OnSettingsClick);
        // A "-" entry becomes a separator line in the menu.
        _notifyIcon.ContextMenuStrip.Items.Add("-");
        _notifyIcon.ContextMenuStrip.Items.Add("Exit", null, OnExitClick);
        
        // Handle double-click to show main window
        _notifyIcon.DoubleClick += OnNotifyIconDoubleClick;
    }
    
    /// <summary>
    /// Handle settings menu click.
    /// </summary>
    private void OnSettingsClick(object? sender, EventArgs e)
    {
        ShowMainWindow();
    }
    
    /// <summary>
    /// Handle tray icon double-click.
    /// </summary>
    private void OnNotifyIconDoubleClick(object? sender, EventArgs e)
    {
        ShowMainWindow();
    }
    
    /// <summary>
    /// Handle exit menu click - actually exits the application.
    /// </summary>
    private void OnExitClick(object? sender, EventArgs e)
    {
        // Disable tray behavior so window closing actually exits
        MinimizeToTray = false;
        
        // Cleanup app controller resources
        _appController.Cleanup();
        
        // Close the main window if it's open
        if (_mainWindow != null && _mainWindow.IsVisible)
        {
            // MinimizeToTray was cleared just above, so this close ends the window rather than
            // hiding it to the tray.
            _mainWindow.Close();
        }
        
        // Hiding the icon before disposing it takes it out of the tray area at once.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        Shutdown();
    }
    
    /// <summary>
    /// Show the main window.
    /// </summary>
    private void ShowMainWindow()
    {
        // Recreates the window if the field has been cleared.
        if (_mainWindow == null)
        {
            _mainWindow = new MainWindow();
        }
        
        // Ensure window is visible
        if (!_mainWindow.IsVisible)
        {
            _mainWindow.Show();
        }
        
        // Restore if minimized
        if (_mainWindow.WindowState == WindowState.Minimized)
        {
            _mainWindow.WindowState = WindowState.Normal;
        }
        
        // Bring to front and activate
        _mainWindow.Activate();
        // Activate brings the window to the foreground; Focus then gives it keyboard focus.
        _mainWindow.Focus();
    }
    
    /// <summary>
    /// Get the app controller.
    /// </summary>
    public AppController GetAppController()
    {
        // Returns null if called before OnStartup has run, despite the non-nullable field type.
        return _appController;
    }
    
    /// <summary>
    /// Get the config manager.
    /// </summary>
    public ConfigManager GetConfigManager()
    {
        return _configManager;
    }
}
