using System.Threading.Tasks;

namespace EchoWrite
{
    /// <summary>
    /// Interface for speech-to-text transcription
    /// </summary>
    public interface ITranscriber
    {
        /// <summary>
        /// Transcribes an audio file into text.
        /// </summary>
        /// <param name="audioFilePath">Path to the audio file (e.g., MP3, WAV).</param>
        /// <returns>The transcribed text.</returns>
        Task<string> TranscribeAsync(string audioFilePath);
    }
}
