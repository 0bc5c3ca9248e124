using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LLama;
using LLama.Common;
using LLama.Native;
using LLama.Sampling;

namespace EchoWrite
{
    /// <summary>
    /// Chat template format for different model families
    /// </summary>
    public enum LlmChatTemplate
    {
        Llama3,
        Mistral
    }

    /// <summary>
    /// A local GGUF instruct model that can be downloaded
    /// </summary>
    public class LlmModelInfo
    {
        /// <summary>Name shown in the settings.</summary>
        public string DisplayName { get; set; } = string.Empty;

        /// <summary>Short description shown in the settings.</summary>
        public string Description { get; set; } = string.Empty;

        /// <summary>File name in the Models folder.</summary>
        public string FileName { get; set; } = string.Empty;

        /// <summary>Download address.</summary>
        public string Url { get; set; } = string.Empty;

        /// <summary>Approximate size in bytes, shown before the download.</summary>
        public long ApproxSize { get; set; }

        /// <summary>Chat template of the model family.</summary>
        public LlmChatTemplate Template { get; set; }
    }

    /// <summary>
    /// Downloads and manages the local LLM models, in the same Models folder as the Whisper models
    /// </summary>
    public class LlmModelManager
    {
        private static readonly Dictionary<string, LlmModelInfo> Models = new Dictionary<string, LlmModelInfo>
        {
            ["Llama1B"] = new LlmModelInfo
            {
                DisplayName = "Llama 3.2 1B Instruct",
                Description = "Small and fast; good for short translations and simple rewrites.",
                FileName = "Llama-3.2-1B-Instruct-Q4_K_M.gguf",
                Url = "https://huggingface.co/bartowski/Llama-3.2-1B-Instruct-GGUF/resolve/main/Llama-3.2-1B-Instruct-Q4_K_M.gguf",
                ApproxSize = 808L * 1024 * 1024,
                Template = LlmChatTemplate.Llama3
            },
            ["Mistral7B"] = new LlmModelInfo
            {
                DisplayName = "Mistral 7B Instruct v0.3",
                Description = "Larger and slower; better quality for translations and custom prompts.",
                FileName = "Mistral-7B-Instruct-v0.3-Q4_K_M.gguf",
                Url = "https://huggingface.co/bartowski/Mistral-7B-Instruct-v0.3-GGUF/resolve/main/Mistral-7B-Instruct-v0.3-Q4_K_M.gguf",
                ApproxSize = 4372L * 1024 * 1024,
                Template = LlmChatTemplate.Mistral
            }
        };

        private readonly string _modelsPath;
        private readonly HttpClient _httpClient;

        /// <summary>
        /// Uses %LocalAppData%/EchoWrite/Models.
        /// </summary>
        public LlmModelManager()
        {
            _modelsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EchoWrite", "Models");
            _httpClient = new HttpClient();
        }

        /// <summary>
        /// Returns the keys of the models in the catalogue.
        /// </summary>
        public IEnumerable<string> GetAvailableModelKeys()
        {
            return Models.Keys;
        }

        /// <summary>
        /// Returns the model's description, or null for an unknown key.
        /// </summary>
        public LlmModelInfo? GetModelInfo(string modelKey)
        {
            return Models.TryGetValue(modelKey, out var info) ? info : null;
        }

        /// <summary>
        /// Returns where the model's file is kept.
        /// </summary>
        public string GetModelPath(string modelKey)
        {
            return Path.Combine(_modelsPath, GetModelInfo(modelKey)?.FileName ?? $"{modelKey}.gguf");
        }

        /// <summary>
        /// Whether the model's file is on disk.
        /// </summary>
        public bool IsModelDownloaded(string modelKey)
        {
            return File.Exists(GetModelPath(modelKey));
        }

        /// <summary>
        /// Size of the downloaded file in bytes, or 0 when it isn't there.
        /// </summary>
        public long GetLocalModelSize(string modelKey)
        {
            string path = GetModelPath(modelKey);
            return File.Exists(path) ? new FileInfo(path).Length : 0;
        }

        /// <summary>
        /// Approximate size in bytes from the catalogue, or 0 for an unknown key.
        /// </summary>
        public long GetApproxModelSize(string modelKey)
        {
            return GetModelInfo(modelKey)?.ApproxSize ?? 0;
        }

        /// <summary>
        /// Size of the remote file in bytes, or 0 when it can't be had.
        /// </summary>
        public async Task<long> GetRemoteModelSizeAsync(string modelKey)
        {
            var info = GetModelInfo(modelKey);
            return info == null ? 0 : await Utilities.GetRemoteFileSizeAsync(_httpClient, info.Url);
        }

        /// <summary>
        /// Downloads the model with percent progress; a partial file is deleted on failure or cancellation.
        /// </summary>
        public async Task DownloadModelAsync(string modelKey, IProgress<double>? progress, CancellationToken cancellationToken = default)
        {
            var info = GetModelInfo(modelKey) ?? throw new ArgumentException($"Unknown model: {modelKey}");
            await Utilities.DownloadFileAsync(_httpClient, info.Url, GetModelPath(modelKey), progress, cancellationToken);
        }

        /// <summary>
        /// Deletes the model's file; false when it wasn't there or couldn't be deleted.
        /// </summary>
        public bool DeleteModel(string modelKey)
        {
            return Utilities.DeleteFile(GetModelPath(modelKey));
        }
    }

    /// <summary>
    /// Translation and custom prompts with a local GGUF model through LLamaSharp
    /// </summary>
    public class LocalLlmTextProcessor : ITextProcessor, IDisposable
    {
        private const int MaxTokens = 1024;

        private readonly LlmModelInfo _modelInfo;
        private readonly LLamaWeights _weights;
        private readonly StatelessExecutor _executor;
        private readonly string _logFilePath;

        /// <summary>
        /// Loads the model; throws when it can't be loaded.
        /// </summary>
        public LocalLlmTextProcessor(string modelPath, LlmModelInfo modelInfo)
        {
            _modelInfo = modelInfo;

            string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EchoWrite");
            Directory.CreateDirectory(appDataPath);
            _logFilePath = Path.Combine(appDataPath, "local_llm.log");

            var parameters = new ModelParams(modelPath) { ContextSize = 4096 };
            _weights = LLamaWeights.LoadFromFile(parameters);
            _executor = new StatelessExecutor(_weights, parameters);
            LogMessage($"Model loaded: {modelInfo.DisplayName}");
        }

        /// <summary>
        /// Translates the text; returns the original text on error.
        /// </summary>
        public Task<string> TranslateTextAsync(string text, string targetLanguage)
        {
            LogMessage($"Translation requested → {targetLanguage}, length: {text.Length}");
            return GenerateAsync($"You are a professional translator. Translate the following text into {targetLanguage}. Return ONLY the translated text.", text);
        }

        /// <summary>
        /// Applies the prompt to the text; returns the original text on error.
        /// </summary>
        public Task<string> ProcessCustomPromptAsync(string text, string prompt)
        {
            LogMessage($"Custom prompt requested. Text length: {text.Length}");
            return GenerateAsync(prompt + OpenAITextProcessor.NoPreambleInstruction, text);
        }

        private async Task<string> GenerateAsync(string instruction, string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            try
            {
                string prompt;
                string endMarker;
                if (_modelInfo.Template == LlmChatTemplate.Llama3)
                {
                    prompt = $"<|start_header_id|>system<|end_header_id|>\n\n{instruction}<|eot_id|>" +
                             $"<|start_header_id|>user<|end_header_id|>\n\n{text}<|eot_id|>" +
                             "<|start_header_id|>assistant<|end_header_id|>\n\n";
                    endMarker = "<|eot_id|>";
                }
                else
                {
                    prompt = $"[INST] {instruction}\n\n{text} [/INST]";
                    endMarker = "</s>";
                }

                var inferenceParams = new InferenceParams
                {
                    MaxTokens = MaxTokens,
                    AntiPrompts = new List<string> { endMarker },
                    SamplingPipeline = new DefaultSamplingPipeline { Temperature = 0.2f }
                };

                var result = new StringBuilder();
                await foreach (var piece in _executor.InferAsync(prompt, inferenceParams))
                {
                    result.Append(piece);
                }

                string output = result.ToString().Replace(endMarker, string.Empty).Trim();
                LogMessage($"Generation completed. Result length: {output.Length}");
                return output;
            }
            catch (Exception ex)
            {
                LogMessage($"Error generating text: {ex.Message}");
                return text;
            }
        }

        /// <summary>
        /// Frees the model.
        /// </summary>
        public void Dispose()
        {
            _weights.Dispose();
        }

        private void LogMessage(string message)
        {
            try
            {
                string logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [LocalLlmTextProcessor] {message}";
                File.AppendAllText(_logFilePath, logEntry + Environment.NewLine);
            }
            catch { }
        }
    }
}
