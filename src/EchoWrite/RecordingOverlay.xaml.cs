using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace EchoWrite
{
    /// <summary>
    /// Interaction logic for RecordingOverlay.xaml
    /// </summary>
    public partial class RecordingOverlay : Window
    {
        private DateTime _recordingStartTime;
        private readonly DispatcherTimer _timer;

        public RecordingOverlay()
        {
            InitializeComponent();
            
            // Initialize a timer to update the elapsed time
            _timer = new DispatcherTimer();
            // Elapsed time is recomputed from the start time on each tick, so tick jitter never
            // accumulates in the display.
            _timer.Interval = TimeSpan.FromSeconds(1);
            _timer.Tick += Timer_Tick;
            
            // Add a loaded event to position the window programmatically
            Loaded += (s, e) => PositionWindowAtBottomCenter();
        }
        
        /// <summary>
        /// Positions the window at the bottom center of the primary screen
        /// </summary>
        public void PositionWindowAtBottomCenter()
        {
            // Get primary screen dimensions
            double screenWidth = SystemParameters.PrimaryScreenWidth;
            double screenHeight = SystemParameters.PrimaryScreenHeight;
            
            // Calculate position
            Left = (screenWidth - Width) / 2;
            // Both values are in device-independent units on the primary screen only. Example: a
            // 1920×1080 screen with a 300×120 window gives Left 810 and Top 860.
            Top = screenHeight - Height - 100; // 100px from bottom
        }

        public void StartTimer()
        {
            // The start time must be set before the first update. The immediate call shows 00:00
            // instead of waiting one tick.
            _recordingStartTime = DateTime.Now;
            _timer.Start();
            UpdateElapsedTime();
        }

        public void StopTimer()
        {
            _timer.Stop();
            // Reset timer display to 00:00 for next use
            RecordingTimeText.Text = "00:00";
        }

        private void Timer_Tick(object? sender, EventArgs e)
        {
            UpdateElapsedTime();
        }

        private void UpdateElapsedTime()
        {
            TimeSpan elapsed = DateTime.Now - _recordingStartTime;
            // Minutes come from TotalMinutes, so they do not wrap at an hour. Example: 125 s shows
            // "02:05" and 75 min shows "75:00".
            RecordingTimeText.Text = $"{(int)elapsed.TotalMinutes:00}:{elapsed.Seconds:00}";
        }
        
        /// <summary>
        /// Updates the elapsed time with a specific TimeSpan (useful for external control)
        /// </summary>
        public void UpdateElapsedTime(TimeSpan elapsed)
        {
            RecordingTimeText.Text = $"{(int)elapsed.TotalMinutes:00}:{elapsed.Seconds:00}";
        }
        
        /// <summary>
        /// Switches the overlay to transcription mode - hides recording indicator and shows the loader
        /// </summary>
        public void SwitchToTranscriptionMode()
        {
            // Stop the recording timer
            StopTimer();
            
            // Hide recording-specific elements
            RecordingIndicatorGrid.Visibility = Visibility.Collapsed;
            RecordingTimeText.Visibility = Visibility.Collapsed;
            
            // Show transcription loader and text
            TranscriptionLoaderGrid.Visibility = Visibility.Visible;
            TranscriptionText.Visibility = Visibility.Visible;
            // Clears text left over from a previous transcription or a "Failed" message.
            TranscriptionText.Text = string.Empty;
            
            // Update status text
            StatusText.Text = "Transcribing";
        }
        
        /// <summary>
        /// Switches back to recording mode - shows recording indicator and timer
        /// </summary>
        public void SwitchToRecordingMode()
        {
            // Show recording-specific elements
            RecordingIndicatorGrid.Visibility = Visibility.Visible;
            // This does not start the timer or restore colors after an error. Call StartTimer and
            // ResetToNormalColors separately.
            RecordingTimeText.Visibility = Visibility.Visible;
            
            // Hide transcription elements
            TranscriptionLoaderGrid.Visibility = Visibility.Collapsed;
            TranscriptionText.Visibility = Visibility.Collapsed;
            
            // Update status text
            StatusText.Text = "Recording";
        }
        
        /// <summary>
        /// Switches to error mode with red "Failed" text
        /// </summary>
        public void SwitchToErrorMode(string errorMessage = "Error")
        {
            // Stop any timers
            StopTimer();
            
            // Show the full UI with error state
            RecordingIndicatorGrid.Visibility = Visibility.Collapsed;
            RecordingTimeText.Visibility = Visibility.Collapsed;
            TranscriptionLoaderGrid.Visibility = Visibility.Collapsed;
            TranscriptionText.Visibility = Visibility.Visible;
            TranscriptionText.Text = "Failed";
            // The red brushes stay in place until ResetToNormalColors is called. No other mode
            // switch resets them.
            TranscriptionText.Foreground = new SolidColorBrush(Colors.Red);
            
            // Update status text
            StatusText.Text = errorMessage;
            StatusText.Foreground = new SolidColorBrush(Colors.Red); // Make status text red too
        }
        
        /// <summary>
        /// Sets custom status text for error messages
        /// </summary>
        public void SetStatusText(string status)
        {
            StatusText.Text = status;
        }
        
        /// <summary>
        /// Resets colors back to normal (white status, green transcription)
        /// </summary>
        public void ResetToNormalColors()
        {
            StatusText.Foreground = new SolidColorBrush(Colors.White);
            // RGB 76, 175, 80 is the normal green used for transcription text.
            TranscriptionText.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80)); // Green color
        }
    }
}
