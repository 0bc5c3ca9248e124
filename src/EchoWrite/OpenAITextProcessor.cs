/*
 * Sends text to the chat completions endpoint for two tasks, translation and free-form prompting,
 * and returns the model's text. Both public methods follow the same path. Blank input returns an
 * empty string at once. Otherwise the method builds an anonymous payload with a system message and
 * the user text, POSTs it with the bearer key set in the constructor, and reads the first choice's
 * message content from the reply. Any failure on that path, from an error status to malformed
 * JSON, is caught, logged and answered with the caller's original text.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.IO;

namespace EchoWrite
{
    public class OpenAITextProcessor : ITextProcessor
    {
        private readonly HttpClient _httpClient;
        private readonly string _model;
        private readonly string _logFilePath;
        private const string ChatCompletionApiUrl = "https://api.openai.com/v1/chat/completions";

        /// <summary>
        /// Appended to a custom prompt so that only the result comes back.
        /// </summary>
        internal const string NoPreambleInstruction = "\n\nIMPORTANT: Return ONLY the result of the task. Do not include any conversational text like 'Here is the summary:' or 'Sure!'.";

        /// <summary>
        /// A blank key fails at once with ArgumentException rather than on the first request. A
        /// valid key becomes the default Authorization header for every request this instance
        /// sends.
        /// </summary>
        public OpenAITextProcessor(string apiKey, string model = "gpt-4o-mini")
        {
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                throw new ArgumentException("API key must not be empty", nameof(apiKey));
            }

            _model = model;
            _httpClient = new HttpClient();
            _httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
            
            // Setup logging
            string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EchoWrite");
            // CreateDirectory does nothing when the folder already exists. This constructor never
            // truncates the log file, so entries keep accumulating across instances and runs.
            Directory.CreateDirectory(appDataPath);
            _logFilePath = Path.Combine(appDataPath, "text_processor.log");
        }

        public async Task<string> TranslateTextAsync(string text, string targetLanguage)
        {
            try
            {
                LogMessage($"Translation requested → {targetLanguage}, length: {text.Length}");

                // Blank or whitespace-only input returns an empty string rather than the input,
                // and no request is sent. For example, "   " comes back as "".
                if (string.IsNullOrWhiteSpace(text))
                {
                    return String.Empty;
                }

                // JSON mode makes the reply content itself a JSON object. The system prompt names
                // the 'translation' key that the parsing below reads.
                var payload = new
                {
                    model = _model,
                    messages = new[] 
                    {
                        new { role = "system", content = $"You are a professional translator. Translate the following text into {targetLanguage}. Return ONLY the translated text in JSON format with a 'translation' key." },
                        new { role = "user", content = text }
                    },
                    response_format = new { type = "json_object" }
                };

                var jsonPayload = JsonSerializer.Serialize(payload);
                var requestContent = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                
                var response = await _httpClient.PostAsync(ChatCompletionApiUrl, requestContent);
                var responseString = await response.Content.ReadAsStringAsync();

                // Throwing here sends error statuses into the catch below, so the caller never
                // sees the exception, only its own text returned.
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"OpenAI API Error: {response.StatusCode} - {responseString}");
                }

                using (JsonDocument doc = JsonDocument.Parse(responseString))
                {
                    var root = doc.RootElement;
                    string translatedText = null;
                    
                    if (root.TryGetProperty("choices", out var choices) && choices.GetArrayLength() > 0)
                    {
                        var firstChoice = choices[0];
                        if (firstChoice.TryGetProperty("message", out var message) && 
                            message.TryGetProperty("content", out var content))
                        {
                            // Parse the inner JSON
                            using (JsonDocument innerDoc = JsonDocument.Parse(content.GetString()))
                            {
                                // If the key is absent, translatedText stays null. If the content
                                // is not valid JSON, the inner Parse throws and the catch returns
                                // the original text.
                                if (innerDoc.RootElement.TryGetProperty("translation", out var trans))
                                {
                                    translatedText = trans.GetString();
                                }
                            }
                        }
                    }

                    LogMessage($"Translation completed. Result length: {translatedText?.Length ?? 0}");
                    // A reply with no choices, no message, no content or no translation key all
                    // reach this line with null and return the input unchanged.
                    return translatedText ?? text;
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Error translating: {ex.Message}");
                return text; // Return original text on error
            }
        }

        /// <summary>
        /// Follows the same request and parsing path as TranslateTextAsync but without JSON mode.
        /// The system message is the caller's prompt followed by NoPreambleInstruction, and the
        /// first choice's content is returned exactly as sent.
        /// </summary>
        public async Task<string> ProcessCustomPromptAsync(string text, string prompt)
        {
            try
            {
                LogMessage($"Custom prompt requested. Text length: {text.Length}");

                if (string.IsNullOrWhiteSpace(text))
                {
                    return String.Empty;
                }

                // Enforce no preamble
                string systemPrompt = prompt + NoPreambleInstruction;

                var payload = new
                {
                    model = _model,
                    messages = new[] 
                    {
                        new { role = "system", content = systemPrompt },
                        new { role = "user", content = text }
                    }
                };

                var jsonPayload = JsonSerializer.Serialize(payload);
                var requestContent = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                
                var response = await _httpClient.PostAsync(ChatCompletionApiUrl, requestContent);
                var responseString = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"OpenAI API Error: {response.StatusCode} - {responseString}");
                }

                using (JsonDocument doc = JsonDocument.Parse(responseString))
                {
                    var root = doc.RootElement;
                    string resultText = null;
                    
                    if (root.TryGetProperty("choices", out var choices) && choices.GetArrayLength() > 0)
                    {
                        var firstChoice = choices[0];
                        if (firstChoice.TryGetProperty("message", out var message) && 
                            message.TryGetProperty("content", out var content))
                        {
                            resultText = content.GetString();
                        }
                    }

                    LogMessage($"Custom prompt completed. Result length: {resultText?.Length ?? 0}");
                    // A null content or an empty choices array returns the original text, as does
                    // any exception caught below.
                    return resultText ?? text;
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Error processing custom prompt: {ex.Message}");
                return text; // Return original text on error
            }
        }
        
        /// <summary>
        /// Write failures are swallowed so that logging never turns a successful call into an
        /// error. Each line carries a local timestamp to the millisecond and the class tag.
        /// </summary>
        private void LogMessage(string message)
        {
            try
            {
                string logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [OpenAITextProcessor] {message}";
                File.AppendAllText(_logFilePath, logEntry + Environment.NewLine);
            }
            catch { }
        }
    }
}
