using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace EchoWrite.Tests
{
    public class LocalModelTests
    {
        [Fact]
        public async Task LocalTranscription_ReturnsTheModelsText_AndEmptyTextForAMissingFile()
        {
            string modelPath = Path.Combine(TestSetup.DataHome, "ggml-tiny-test.bin");
            TinyWhisperModel.Write(modelPath);
            string wavPath = TestSetup.WriteToneWav("local_recording.wav", 3.0);

            using (var transcriber = new LocalWhisperTranscriber(modelPath, "auto"))
            {
                string text = await transcriber.TranscribeAsync(wavPath);

                Assert.StartsWith("hello hello", text);
                Assert.Equal(text.Trim(), text);
                Assert.All(text.Split(' '), word => Assert.Equal("hello", word));
                Assert.Equal(string.Empty, await transcriber.TranscribeAsync(Path.Combine(TestSetup.DataHome, "missing.wav")));
            }
        }

        [Fact]
        public void LocalTranscriber_RefusesAFileThatIsNotAModel()
        {
            string notAModel = Path.Combine(TestSetup.DataHome, "not-a-model.bin");
            File.WriteAllText(notAModel, "this is not a whisper model");

            Assert.Throws<Whisper.net.WhisperModelLoadException>(() => new LocalWhisperTranscriber(notAModel, "auto"));
        }

        [Fact]
        public async Task LlmModelManager_OffersBothTemplates_AndManagesTheDownloadedFile()
        {
            var manager = new LlmModelManager();
            Assert.Equal(LlmChatTemplate.Llama3, manager.GetModelInfo("Llama1B")!.Template);
            Assert.Contains(manager.GetAvailableModelKeys(), key => manager.GetModelInfo(key)!.Template == LlmChatTemplate.Mistral);

            string path = manager.GetModelPath("Llama1B");
            Assert.Equal(Path.Combine(TestSetup.AppFolder, "Models"), Path.GetDirectoryName(path));
            Assert.False(manager.IsModelDownloaded("Llama1B"));
            Assert.Equal(0, manager.GetLocalModelSize("Llama1B"));
            Assert.False(manager.DeleteModel("Llama1B"));

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, new byte[1234]);
            Assert.True(manager.IsModelDownloaded("Llama1B"));
            Assert.Equal(1234, manager.GetLocalModelSize("Llama1B"));
            Assert.True(manager.DeleteModel("Llama1B"));
            Assert.False(File.Exists(path));

            Assert.Null(manager.GetModelInfo("NoSuchModel"));
            Assert.Equal(0, manager.GetApproxModelSize("NoSuchModel"));
            await Assert.ThrowsAsync<ArgumentException>(() => manager.DownloadModelAsync("NoSuchModel", null));
        }

        [Fact]
        public async Task WhisperModelManager_NamesLargeV3_AndRefusesAnUnknownModel()
        {
            var manager = new WhisperModelManager();

            Assert.Equal("ggml-large-v3.bin", Path.GetFileName(manager.GetModelPath("LargeV3")));
            Assert.Equal("ggml-base.bin", Path.GetFileName(manager.GetModelPath("base")));
            await Assert.ThrowsAsync<ArgumentException>(() => manager.DownloadModelAsync("Huge", null));
        }
    }
}
