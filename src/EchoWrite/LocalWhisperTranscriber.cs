using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Whisper.net;

namespace EchoWrite
{
    /// <summary>
    /// Offline transcription with a local Whisper model through Whisper.net
    /// </summary>
    public class LocalWhisperTranscriber : ITranscriber, IDisposable
    {
        private readonly WhisperFactory _factory;
        private readonly WhisperProcessor _processor;
        private readonly string _logFilePath;

        /// <summary>
        /// Loads the model; throws when the file isn't a Whisper model.
        /// </summary>
        /// <param name="modelPath">Path of the ggml model file.</param>
        /// <param name="language">Spoken language, or "auto" to detect it.</param>
        public LocalWhisperTranscriber(string modelPath, string language)
        {
            string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EchoWrite");
            Directory.CreateDirectory(appDataPath);
            _logFilePath = Path.Combine(appDataPath, "local_whisper.log");

            _factory = WhisperFactory.FromPath(modelPath);
            _processor = _factory.CreateBuilder().WithLanguage(language).Build();
            LogMessage($"Model loaded: {modelPath} (language: {language})");
        }

        /// <summary>
        /// Transcribes a 16 kHz mono 16-bit WAV file; returns "" on error.
        /// </summary>
        public async Task<string> TranscribeAsync(string audioFilePath)
        {
            try
            {
                LogMessage($"Transcription requested for: {audioFilePath}");
                var text = new StringBuilder();
                using (var audioStream = File.OpenRead(audioFilePath))
                {
                    await foreach (var segment in _processor.ProcessAsync(audioStream))
                    {
                        text.Append(segment.Text);
                    }
                }
                LogMessage($"Transcription completed. Result length: {text.Length}");
                return text.ToString().Trim();
            }
            catch (Exception ex)
            {
                LogMessage($"Error transcribing locally: {ex.GetType().Name} - {ex.Message}");
                return string.Empty;
            }
        }

        /// <summary>
        /// Frees the model.
        /// </summary>
        public void Dispose()
        {
            _processor.Dispose();
            _factory.Dispose();
        }

        private void LogMessage(string message)
        {
            try
            {
                string logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [LocalWhisperTranscriber] {message}";
                File.AppendAllText(_logFilePath, logEntry + Environment.NewLine);
            }
            catch { }
        }
    }
}
