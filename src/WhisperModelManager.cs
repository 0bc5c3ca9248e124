using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace EchoWrite
{
    public class WhisperModelManager
    {
        private readonly string _modelsPath;
        private readonly HttpClient _httpClient;
        
        // URLs for HuggingFace ggml models
        private const string BaseUrl = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/";
        
        public enum WhisperModelType
        {
            Tiny,
            Base,
            Small,
            Medium,
            LargeV3
        }

        public WhisperModelManager()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string appFolder = Path.Combine(appData, "EchoWrite");
            _modelsPath = Path.Combine(appFolder, "Models");
            
            Directory.CreateDirectory(_modelsPath);
            _httpClient = new HttpClient();
        }

        public string GetModelPath(string modelType)
        {
            if (Enum.TryParse(modelType, true, out WhisperModelType type))
            {
                return GetModelPath(type);
            }
            return Path.Combine(_modelsPath, $"ggml-{modelType.ToLower()}.bin");
        }

        public string GetModelPath(WhisperModelType type)
        {
            string filename;
            if (type == WhisperModelType.LargeV3)
            {
                filename = "ggml-large-v3.bin";
            }
            else
            {
                filename = $"ggml-{type.ToString().ToLower()}.bin";
            }
            return Path.Combine(_modelsPath, filename);
        }

        public bool IsModelDownloaded(string modelType)
        {
            return File.Exists(GetModelPath(modelType));
        }

        public async Task DownloadModelAsync(string modelType, IProgress<double>? progress, CancellationToken cancellationToken = default)
        {
            if (Enum.TryParse(modelType, true, out WhisperModelType type))
            {
                await DownloadModelAsync(type, progress, cancellationToken);
            }
            else
            {
                throw new ArgumentException($"Unknown model type: {modelType}");
            }
        }

        public async Task DownloadModelAsync(WhisperModelType type, IProgress<double>? progress, CancellationToken cancellationToken = default)
        {
            string filename;
            if (type == WhisperModelType.LargeV3)
            {
                filename = "ggml-large-v3.bin";
            }
            else
            {
                filename = $"ggml-{type.ToString().ToLower()}.bin";
            }
            
            string url = BaseUrl + filename;
            string destinationPath = GetModelPath(type);
            
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);

            try
            {
                using (var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                {
                    response.EnsureSuccessStatusCode();

                    var totalBytes = response.Content.Headers.ContentLength;

                    using (var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken))
                    using (var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                    {
                        var totalRead = 0L;
                        var buffer = new byte[8192];
                        var isMoreToRead = true;

                        do
                        {
                            var read = await contentStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
                            if (read == 0)
                            {
                                isMoreToRead = false;
                            }
                            else
                            {
                                await fileStream.WriteAsync(buffer, 0, read, cancellationToken);
                                totalRead += read;

                                if (totalBytes.HasValue)
                                {
                                    progress?.Report((double)totalRead / totalBytes.Value * 100);
                                }
                            }
                        }
                        while (isMoreToRead);
                    }
                }
            }
            catch (Exception)
            {
                // Clean up partial file
                if (File.Exists(destinationPath))
                {
                    try { File.Delete(destinationPath); } catch { }
                }
                throw;
            }
        }

        public long GetLocalModelSize(string modelType)
        {
            try
            {
                string path = GetModelPath(modelType);
                if (File.Exists(path))
                {
                    return new FileInfo(path).Length;
                }
            }
            catch
            {
                // Ignore errors
            }
            return 0;
        }

        public async Task<long> GetRemoteModelSizeAsync(string modelType)
        {
             if (!Enum.TryParse(modelType, true, out WhisperModelType type)) return 0;

             string filename;
             if (type == WhisperModelType.LargeV3)
             {
                 filename = "ggml-large-v3.bin";
             }
             else
             {
                 filename = $"ggml-{type.ToString().ToLower()}.bin";
             }
             
             string url = BaseUrl + filename;
             
             try
             {
                 using (var request = new HttpRequestMessage(HttpMethod.Head, url))
                 {
                     using (var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                     {
                         if (response.IsSuccessStatusCode && response.Content.Headers.ContentLength.HasValue)
                         {
                             return response.Content.Headers.ContentLength.Value;
                         }
                     }
                 }
             }
             catch
             {
                 // Ignore errors, return 0
             }
             return 0;
        }

        public bool DeleteModel(string modelType)
        {
            try
            {
                string path = GetModelPath(modelType);
                if (File.Exists(path))
                {
                    File.Delete(path);
                    return true;
                }
            }
            catch
            {
                // Ignore errors
            }
            return false;
        }

        public string GetModelsFolderPath()
        {
            return _modelsPath;
        }

        public IEnumerable<string> GetAvailableModels()
        {
            return Enum.GetNames(typeof(WhisperModelType));
        }
    }
}
