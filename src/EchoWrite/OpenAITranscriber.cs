/*
 * Turns an audio file into text through the audio transcriptions endpoint. TranscribeAsync checks
 * that the file exists and prepares an MP3 in the temp folder: an MP3 input is copied there, and
 * anything else is converted with NAudio and LAME. SendAudioToOpenAI then uploads that file as
 * multipart form data along with the configured model name and reads the "text" property of the
 * reply. TestAPIWithSample uses the same upload path with a bundled sample or a generated tone
 * file. All three catch their own exceptions and report failure as an empty string or false.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using NAudio.Wave;
using NAudio.Lame;

namespace EchoWrite
{
    /// <summary>
    /// Service for transcribing audio files using the OpenAI Whisper API
    /// </summary>
    public class OpenAITranscriber : ITranscriber
    {
        private readonly string _apiKey;
        private readonly HttpClient _httpClient;
        private const string AudioApiUrl = "https://api.openai.com/v1/audio/transcriptions";
        private readonly string _logFilePath;
        /// <summary>
        /// The constructor always assigns this field, so the constructor parameter's default is the
        /// value that applies.
        /// </summary>
        private string _transcriptionModel = "whisper-1";

        /// <summary>
        /// A blank key is rejected before anything else. A valid key is kept and set as the default
        /// bearer header for every upload.
        /// </summary>
        public OpenAITranscriber(string apiKey, string transcriptionModel = "whisper-1")
        {
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new ArgumentException("API key must not be empty", nameof(apiKey));

            _apiKey = apiKey;
            _transcriptionModel = transcriptionModel;
            _httpClient = new HttpClient();
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

            // Setup logging
            string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EchoWrite");
            Directory.CreateDirectory(appDataPath);
            _logFilePath = Path.Combine(appDataPath, "openai_transcriber.log");

            // Reset log file content
            try
            {
                // The log is emptied each time an instance is created, so the file holds only
                // entries since the latest construction. If clearing fails, logging simply keeps
                // appending to the existing file.
                File.WriteAllText(_logFilePath, string.Empty);
            }
            catch { }

            // Log startup information for diagnostics
            LogMessage("===============================================");
            LogMessage("🤖 OPENAI TRANSCRIBER INITIALIZED");
            LogMessage("===============================================");
        }

        /// <summary>
        /// Transcribes an audio file using the OpenAI Whisper API
        /// </summary>
        public async Task<string> TranscribeAsync(string audioFilePath)
        {
            try
            {
                LogMessage($"Transcription requested for: {audioFilePath}");
                
                if (!File.Exists(audioFilePath))
                {
                    LogMessage($"Audio file not found: {audioFilePath}");
                    // This throw is caught by the handler at the end of this method, so a missing
                    // file reaches the caller as an empty string, not an exception.
                    throw new FileNotFoundException("Audio file not found", audioFilePath);
                }

                // For OpenAI, convert the WAV to MP3 format
                string mp3FilePath = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(audioFilePath) + ".mp3");
                // The target is the input's base name with .mp3 in the temp folder. When an MP3
                // input already sits there, both paths are the same; for example, <temp>\rec.mp3
                // would map onto itself. The target then becomes rec.copy.mp3, so File.Copy never
                // copies a file onto itself.
                if (string.Equals(Path.GetFullPath(audioFilePath), mp3FilePath, StringComparison.OrdinalIgnoreCase))
                {
                    mp3FilePath = Path.ChangeExtension(mp3FilePath, ".copy.mp3");
                }
                LogMessage($"MP3 output path: {mp3FilePath}");
                
                // ToLower makes the test case-insensitive, so .MP3 also takes the copy branch.
                // Every other extension, not only .wav, goes to ConvertWavToMp3. The copy
                // overwrites any leftover file with the same name.
                if (Path.GetExtension(audioFilePath).ToLower() == ".mp3")
                {
                    // If the file is already MP3, just use it directly
                    File.Copy(audioFilePath, mp3FilePath, true);
                    LogMessage($"Le fichier est déjà au format MP3, copié vers {mp3FilePath}");
                }
                else
                {
                    // Convert WAV to MP3
                    try
                    {
                        LogMessage($"Début de la conversion WAV vers MP3");
                        
                        ConvertWavToMp3(audioFilePath, mp3FilePath);
                        
                        LogMessage($"Fichier WAV converti en MP3: {mp3FilePath}, taille: {new FileInfo(mp3FilePath).Length} octets");
                        
                        // Verify file exists and has content
                        if (!File.Exists(mp3FilePath) || new FileInfo(mp3FilePath).Length == 0)
                        {
                            LogMessage("Le fichier MP3 n'existe pas ou est vide après conversion");
                            // A zero-byte MP3 counts as a failed conversion and is handled like
                            // any other conversion error.
                            throw new Exception("MP3 conversion failed");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogMessage($"Erreur lors de la conversion WAV vers MP3: {ex.Message}");
                        LogMessage($"Stack trace: {ex.StackTrace}");
                        // Rethrowing after logging keeps the conversion details in the log. The
                        // outer catch then turns the failure into an empty result.
                        throw;
                    }
                }

                // Now send to OpenAI API
                return await SendAudioToOpenAI(mp3FilePath);
            }
            catch (Exception ex)
            {
                LogMessage($"Error transcribing with OpenAI: {ex.GetType().Name} - {ex.Message}");
                LogMessage($"Stack trace: {ex.StackTrace}");
                
                // Always return an empty string rather than throwing to ensure UI reset
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads the whole file into memory and posts it as the "file" part, with the model name as
        /// a second part. An error status, an unparsable body or any exception gives an empty
        /// string. Once the reply has been parsed, a file under the temp folder is deleted.
        /// </summary>
        private async Task<string> SendAudioToOpenAI(string audioFilePath)
        {
            try
            {
                // Prepare multipart form content
                using (var content = new MultipartFormDataContent())
                {
                    // Add the audio file
                    byte[] audioBytes = File.ReadAllBytes(audioFilePath);
                    LogMessage($"Taille du fichier audio: {audioBytes.Length} octets");
                    
                    var fileContent = new ByteArrayContent(audioBytes);
                    // The part is always labelled audio/mpeg because every caller passes an MP3: a
                    // copied input, a converted file or the bundled sample.
                    fileContent.Headers.ContentType = new MediaTypeHeaderValue("audio/mpeg");
                    content.Add(fileContent, "file", Path.GetFileName(audioFilePath));
                    
                    // Add model parameter - utiliser le modèle configuré
                    content.Add(new StringContent(_transcriptionModel), "model");
                   
                    LogMessage("Envoi de la requête à l'API OpenAI...");
                    
                    // Send request
                    HttpResponseMessage response = await _httpClient.PostAsync(AudioApiUrl, content);
                    LogMessage($"Statut de la réponse HTTP: {response.StatusCode}");
                    
                    // Parse response
                    var jsonResponse = await response.Content.ReadAsStringAsync();
                    
                    // Log FULL raw response for debugging
                    LogMessage($"--- RAW OPENAI RESPONSE START ---");
                    // The whole body is logged, including the transcribed text on success or the
                    // service's error details on failure.
                    LogMessage(jsonResponse);
                    LogMessage($"--- RAW OPENAI RESPONSE END ---");
                    
                    if (!response.IsSuccessStatusCode)
                    {
                        LogMessage($"Échec de la requête à l'API OpenAI: {response.StatusCode}");
                        LogMessage($"Détails de l'erreur: {jsonResponse}");
                        return string.Empty;
                    }
                    
                    // Parse the JSON response manually for more control
                    string result = string.Empty;
                    try
                    {
                        using (JsonDocument doc = JsonDocument.Parse(jsonResponse))
                        {
                            var root = doc.RootElement;
                            
                            // A missing "text" property leaves the result empty and logs the
                            // reply's top-level property names for diagnosis. A JSON null text
                            // value also yields an empty string through ??.
                            if (root.TryGetProperty("text", out var textElement))
                            {
                                result = textElement.GetString() ?? string.Empty;
                                LogMessage($"Texte extrait du JSON: '{result}'");
                            }
                            else
                            {
                                LogMessage($"Propriété 'text' introuvable dans la réponse JSON");
                                
                                // Dump all available properties for debugging
                                var properties = new System.Collections.Generic.List<string>();
                                foreach (var prop in root.EnumerateObject())
                                {
                                    properties.Add(prop.Name);
                                }
                                LogMessage($"Propriétés disponibles: {string.Join(", ", properties)}");
                            }
                        }
                    }
                    catch (JsonException jsonEx)
                    {
                        // Bad JSON is logged but not rethrown, so execution still reaches the
                        // cleanup below and returns the empty result.
                        LogMessage($"Erreur lors de la désérialisation JSON: {jsonEx.Message}");
                        LogMessage($"Contenu JSON problématique: {jsonResponse}");
                        LogMessage($"Stack trace: {jsonEx.StackTrace}");
                    }
                    
                    // Clean up temporary MP3 file if it's in the temp directory
                    if (audioFilePath.StartsWith(Path.GetTempPath()))
                    {
                        try
                        {
                            File.Delete(audioFilePath);
                            LogMessage($"Fichier audio temporaire supprimé");
                        }
                        catch (Exception cleanEx)
                        {
                            LogMessage($"Erreur lors de la suppression du fichier temporaire: {cleanEx.Message}");
                        }
                    }
                    
                    return result;
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Error sending audio to OpenAI: {ex.GetType().Name} - {ex.Message}");
                LogMessage($"Stack trace: {ex.StackTrace}");
                return string.Empty;
            }
        }

        /// <summary>
        /// Tests the OpenAI API with a sample audio file
        /// </summary>
        public async Task<bool> TestAPIWithSample()
        {
            // Success means only that a non-blank string came back. The bundled sample is tried
            // first, and the generated file is used only when the sample is absent or yields blank
            // text.
            try
            {
                LogMessage("TEST API: Création d'un échantillon audio test");
                
                // Create a simple audio sample
                bool success = false;
                string transcription = string.Empty;
                
                // Tentative 1: Utiliser le fichier statique
                string staticTestAudioPath = Path.Combine(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources"),
                    "test_sample.mp3");
                
                if (File.Exists(staticTestAudioPath))
                {
                    LogMessage($"TEST API: Utilisation du fichier MP3 statique: {staticTestAudioPath}");
                    
                    // Essayons d'abord avec le fichier statique
                    transcription = await SendAudioToOpenAI(staticTestAudioPath);
                    
                    LogMessage($"TEST API: Transcription brute reçue: '{transcription}'");
                    success = !string.IsNullOrWhiteSpace(transcription);
                    
                    if (success)
                    {
                        LogMessage($"TEST API: Succès avec fichier statique. Transcription: {transcription}");
                        return true;
                    }
                    
                    LogMessage("TEST API: Échec avec fichier statique, essai avec un fichier généré...");
                }
                else
                {
                    LogMessage($"TEST API: Fichier MP3 statique non trouvé: {staticTestAudioPath}, utilisation d'un fichier généré");
                }
                
                // Tentative 2: Générer un fichier de test avec plusieurs fréquences
                string tempTestAudioPath = Path.Combine(Path.GetTempPath(), "openai_test.mp3");
                
                // Supprimer tout fichier existant
                if (File.Exists(tempTestAudioPath))
                {
                    // Files left by earlier runs are removed first. A failed delete is ignored
                    // here, and any problem writing the new file surfaces in the catch at the end.
                    try { File.Delete(tempTestAudioPath); } catch { }
                }
                
                // Create a test WAV file with multiple tones
                string testWavPath = Path.Combine(Path.GetTempPath(), "openai_test.wav");
                
                // Supprimer tout fichier existant
                if (File.Exists(testWavPath))
                {
                    try { File.Delete(testWavPath); } catch { }
                }
                
                // The generated audio holds only tones and noise, yet success below still requires
                // a non-blank transcription.
                GenerateTestWavFile(testWavPath);
                
                // Convert to MP3
                ConvertWavToMp3(testWavPath, tempTestAudioPath);
                LogMessage($"TEST API: Fichier MP3 de test créé à {tempTestAudioPath}");
                
                // Send to OpenAI
                transcription = await SendAudioToOpenAI(tempTestAudioPath);
                // The MP3 is not deleted afterwards because SendAudioToOpenAI has already removed
                // it, being under the temp folder, once the reply was parsed.
                LogMessage($"TEST API: Transcription brute reçue: '{transcription}'");
                
                // Clean up temp files
                try 
                {
                    // Only delete the WAV file
                    File.Delete(testWavPath);
                }
                catch { }
                
                // Analyze the result
                success = !string.IsNullOrWhiteSpace(transcription);
                
                LogMessage($"TEST API: Résultat = {success}, Transcription: {transcription}");
                return success;
            }
            catch (Exception ex)
            {
                LogMessage($"TEST API: Erreur - {ex.Message}");
                LogMessage($"TEST API: Stack trace - {ex.StackTrace}");
                // Any exception from generating, converting or sending ends the test as false
                // instead of propagating.
                return false;
            }
        }
        
        /// <summary>
        /// Generates a test WAV file with multiple modulated tones
        /// </summary>
        private void GenerateTestWavFile(string outputPath)
        {
            LogMessage($"Génération d'un fichier WAV de test: {outputPath}");
            
            // With one channel, totalSamples = 44100 × 1 × 3 = 132300, which is three seconds of
            // mono audio.
            const int sampleRate = 44100;
            const int channels = 1;
            const int durationSeconds = 3;
            const int totalSamples = sampleRate * channels * durationSeconds;
            
            // Create a new WAV file
            using (var writer = new WaveFileWriter(outputPath, new WaveFormat(sampleRate, channels)))
            {
                // Create a simple speech-like audio with amplitude modulation
                float[] frequencies = new float[] { 300f, 450f, 600f, 750f };
                // The four amplitudes sum to 1.1. At full envelope with noise, a sample can reach
                // about ±1.15, and the clamp below cuts it back to the ±1 range.
                float[] amplitudes = new float[] { 0.5f, 0.3f, 0.2f, 0.1f };
                
                // Unseeded, so the noise, and therefore the file's bytes, differ on every run.
                Random random = new Random();
                for (int i = 0; i < totalSamples; i++)
                {
                    // Time in seconds for this sample: sample 44100 falls at 1.0 s and the last
                    // one, 132299, just before 3.0 s.
                    float time = (float)i / sampleRate;
                    float sample = 0;
                    
                    // Combine multiple frequencies for more realistic voice-like sound
                    for (int f = 0; f < frequencies.Length; f++)
                    {
                        // Add frequency modulation and amplitude modulation 
                        float freqMod = 1.0f + 0.05f * (float)Math.Sin(time * 2);
                        // freqMod = 1 + 0.05·sin(2t) ranges from 0.95 to 1.05 over a period of
                        // about 3.14 s. The 300 Hz tone therefore drifts between 285 and 315 Hz.
                        float freq = frequencies[f] * freqMod;
                        
                        // Add amplitude envelope (to simulate speech rhythm)
                        float ampEnvelope = 0.5f + 0.5f * (float)Math.Sin(time * 4);
                        // ampEnvelope = 0.5 + 0.5·sin(4t) ranges from 0 to 1 with a period of
                        // about 1.57 s. All four tones swell and fade together about twice in the
                        // three seconds.
                        float amplitude = amplitudes[f] * ampEnvelope;
                        
                        // Calculate sine wave sample
                        sample += amplitude * (float)Math.Sin(2 * Math.PI * freq * time);
                    }
                    
                    // Add small amount of noise for more natural sound
                    sample += 0.05f * (float)(random.NextDouble() * 2 - 1);
                    
                    // Clamp values
                    sample = Math.Max(-1f, Math.Min(1f, sample));
                    
                    // Write sample
                    writer.WriteSample(sample);
                }
            }
            
            LogMessage("Fichier WAV de test généré avec succès");
        }
        
        /// <summary>
        /// Converts a WAV file to MP3 format using NAudio.Lame
        /// </summary>
        private void ConvertWavToMp3(string wavFilePath, string mp3FilePath)
        {
            try {
                // Any format AudioFileReader can open is accepted, so this also serves the non-WAV
                // inputs sent by TranscribeAsync.
                using (var reader = new AudioFileReader(wavFilePath))
                {
                    // The writer takes the reader's own format, so no resampling step is added.
                    // The 128 passed to the writer is the MP3 bitrate in kbps.
                    LogMessage($"Format audio: {reader.WaveFormat}, durée: {reader.TotalTime}");
                    
                    // Write MP3 data
                    using (var writer = new LameMP3FileWriter(mp3FilePath, reader.WaveFormat, 128, null))
                    {
                        LogMessage("Début de la copie des données audio");
                        // The nested using blocks dispose the writer before the reader. This
                        // finishes the MP3 file before TranscribeAsync checks its size.
                        reader.CopyTo(writer);
                        LogMessage("Copie des données audio terminée");
                    }
                }
            }
            catch (Exception ex) {
                LogMessage($"Erreur dans ConvertWavToMp3: {ex.Message}");
                LogMessage($"Stack trace: {ex.StackTrace}");
                // Rethrown after logging so each caller's own handler decides the outcome: an
                // empty string in TranscribeAsync, false in TestAPIWithSample.
                throw;
            }
        }

        /// <summary>
        /// Each message is appended to the log with a millisecond timestamp and echoed to the
        /// console with the class tag. Any failure is ignored, so logging never interrupts a
        /// transcription.
        /// </summary>
        private void LogMessage(string message)
        {
            try
            {
                string logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}";
                File.AppendAllText(_logFilePath, logEntry + Environment.NewLine);
                Console.WriteLine($"[OpenAITranscriber] {message}");
            }
            catch
            {
                // Ignore logging errors
            }
        }
    }
}
