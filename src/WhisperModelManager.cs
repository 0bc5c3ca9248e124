/*
 * Finds, downloads, sizes and deletes whisper.cpp model files in the EchoWrite Models folder under
 * local application data. Each string overload parses the model name into WhisperModelType without
 * regard to case, and the enum member picks the file name. The local path and the remote address
 * under BaseUrl therefore share one file name. Downloads, remote size checks and deletions go
 * through Utilities with the one shared HttpClient.
 */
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
        
        /// <summary>
        /// Member names, lowercased, form the file names ggml-&lt;name&gt;.bin, except LargeV3,
        /// which maps to ggml-large-v3.bin.
        /// </summary>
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
            
            // Creating the folder up front lets downloads write into it; an existing folder is
            // left as it is.
            Directory.CreateDirectory(_modelsPath);
            _httpClient = new HttpClient();
        }

        public string GetModelPath(string modelType)
        {
            // The parse also accepts numeric strings, so "small" and "2" both resolve to Small.
            if (Enum.TryParse(modelType, true, out WhisperModelType type))
            {
                return GetModelPath(type);
            }
            // Names outside the enum still get a path, such as "foo" giving ggml-foo.bin, instead
            // of failing.
            return Path.Combine(_modelsPath, $"ggml-{modelType.ToLower()}.bin");
        }

        public string GetModelPath(WhisperModelType type)
        {
            string filename;
            // The plain lowercase rule would give ggml-largev3.bin; the same special case appears
            // in both download and remote-size code and must stay in step with this one.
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
                // Unlike GetModelPath, downloading has no fallback for names outside the enum.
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
            
            // The remote and local names come from the same rule, e.g. Base fetches ggml-base.bin
            // into Models/ggml-base.bin.
            string url = BaseUrl + filename;
            string destinationPath = GetModelPath(type);
            
            await Utilities.DownloadFileAsync(_httpClient, url, destinationPath, progress, cancellationToken);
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
            // Reached both when the file is missing and when building the path or reading it
            // threw, so 0 covers both cases.
            return 0;
        }

        public async Task<long> GetRemoteModelSizeAsync(string modelType)
        {
             // Names outside the enum report 0 without making a request.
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
             
             return await Utilities.GetRemoteFileSizeAsync(_httpClient, url);
        }

        public bool DeleteModel(string modelType)
        {
            return Utilities.DeleteFile(GetModelPath(modelType));
        }

        public string GetModelsFolderPath()
        {
            return _modelsPath;
        }

        public IEnumerable<string> GetAvailableModels()
        {
            // Names come in declaration order, Tiny to LargeV3, and each one parses back through
            // the string overloads.
            return Enum.GetNames(typeof(WhisperModelType));
        }
    }
}
