using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using NAudio.Wave;

namespace EchoWrite
{
    /// <summary>
    /// A capture device, as listed by WinMM
    /// </summary>
    public class MicrophoneInfo
    {
        /// <summary>WinMM device number.</summary>
        public int Id { get; set; }

        /// <summary>Product name of the device.</summary>
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>
    /// Records the microphone into a 16 kHz, mono, 16-bit WAV file in the temp folder
    /// </summary>
    public class AudioRecorder
    {
        private WaveIn _waveIn;
        private WaveFileWriter _writer;
        private Timer _progressTimer;
        private int? _deviceNumber;
        private DateTime _startTime;

        /// <summary>Raised when recording has started.</summary>
        public event EventHandler RecordingStarted;

        /// <summary>Raised when the WAV file is complete.</summary>
        public event EventHandler RecordingStopped;

        /// <summary>Raised about once a second with the elapsed time.</summary>
        public event EventHandler<TimeSpan> RecordingProgress;

        /// <summary>Whether the microphone is being recorded.</summary>
        public bool IsRecording { get; private set; }

        /// <summary>Time since recording started; zero when not recording.</summary>
        public TimeSpan RecordingDuration => IsRecording ? DateTime.Now - _startTime : TimeSpan.Zero;

        /// <summary>The WAV file of the last recording.</summary>
        public string AudioFilePath { get; } = Path.Combine(Path.GetTempPath(), "EchoWrite_recording.wav");

        /// <summary>
        /// Chooses the capture device by its number; anything else keeps the default device.
        /// </summary>
        public void SetMicrophone(string id)
        {
            _deviceNumber = int.TryParse(id, out int deviceNumber) ? deviceNumber : null;
        }

        /// <summary>
        /// Starts recording into AudioFilePath.
        /// </summary>
        public void StartRecording()
        {
            _waveIn = new WaveIn { WaveFormat = new WaveFormat(16000, 16, 1) };
            if (_deviceNumber.HasValue)
            {
                _waveIn.DeviceNumber = _deviceNumber.Value;
            }
            _waveIn.DataAvailable += (s, e) => _writer.Write(e.Buffer, 0, e.BytesRecorded);
            _waveIn.RecordingStopped += WaveIn_RecordingStopped;
            _waveIn.StartRecording();
            // Opened once the device has started, so that one that fails to open leaves no file locked;
            // the first buffer comes a buffer's length later
            _writer = new WaveFileWriter(AudioFilePath, _waveIn.WaveFormat);

            _startTime = DateTime.Now;
            IsRecording = true;
            _progressTimer = new Timer(_ => RecordingProgress?.Invoke(this, RecordingDuration), null, 1000, 1000);
            RecordingStarted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Stops recording; RecordingStopped follows once the file is complete.
        /// </summary>
        public void StopRecording()
        {
            IsRecording = false;
            _progressTimer.Dispose();
            _waveIn.StopRecording();
        }

        private void WaveIn_RecordingStopped(object sender, StoppedEventArgs e)
        {
            _writer.Dispose();
            _waveIn.Dispose();
            RecordingStopped?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Whether any capture device is present.
        /// </summary>
        public static bool IsMicrophoneAvailable()
        {
            return WaveIn.DeviceCount > 0;
        }

        /// <summary>
        /// Lists the capture devices with their numbers and names.
        /// </summary>
        public static List<MicrophoneInfo> ListMicrophones()
        {
            var microphones = new List<MicrophoneInfo>();
            for (int i = 0; i < WaveIn.DeviceCount; i++)
            {
                microphones.Add(new MicrophoneInfo { Id = i, Name = WaveIn.GetCapabilities(i).ProductName });
            }
            return microphones;
        }
    }
}
