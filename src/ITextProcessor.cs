using System.Threading.Tasks;

namespace EchoWrite
{
    /// <summary>
    /// Interface for text processing services (e.g., LLM)
    /// </summary>
    public interface ITextProcessor
    {
        /// <summary>
        /// Translates the given text to the target language.
        /// </summary>
        /// <param name="text">The text to translate.</param>
        /// <param name="targetLanguage">The target language.</param>
        /// <returns>The translated text.</returns>
        Task<string> TranslateTextAsync(string text, string targetLanguage);

        /// <summary>
        /// Processes the given text with a custom prompt instruction.
        /// </summary>
        /// <param name="text">The text to process (e.g., selected text).</param>
        /// <param name="prompt">The instruction to apply.</param>
        /// <returns>The processed text.</returns>
        Task<string> ProcessCustomPromptAsync(string text, string prompt);
    }
}
