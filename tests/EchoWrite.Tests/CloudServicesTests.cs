using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace EchoWrite.Tests
{
    public class CloudServicesTests
    {
        [Fact]
        public async Task CloudTranscription_ConvertsTheRecordingToMp3_AndGivesEmptyTextWhenTheApiIsUnreachable()
        {
            string wavPath = TestSetup.WriteToneWav("cloud_recording.wav", 1.0);
            string mp3Path = Path.Combine(Path.GetTempPath(), "cloud_recording.mp3");
            File.Delete(mp3Path);
            var transcriber = new OpenAITranscriber("sk-test-not-a-real-key");

            string text = await transcriber.TranscribeAsync(wavPath);

            Assert.Equal(string.Empty, text);
            byte[] mp3 = File.ReadAllBytes(mp3Path);
            File.Delete(mp3Path);
            // MPEG audio frame sync: eleven set bits
            Assert.Equal(0xFF, mp3[0]);
            Assert.Equal(0xE0, mp3[1] & 0xE0);
            // One second at 128 kbit/s is about 16 KB
            Assert.InRange(mp3.Length, 8_000, 32_000);

            Assert.Equal(string.Empty, await transcriber.TranscribeAsync(Path.Combine(TestSetup.DataHome, "missing.wav")));
        }

        [Fact]
        public async Task CloudTextProcessor_RefusesEmptyKey_SkipsEmptyText_AndKeepsTheTextWhenTheApiIsUnreachable()
        {
            Assert.Throws<ArgumentException>(() => new OpenAITextProcessor(" "));

            var processor = new OpenAITextProcessor("sk-test-not-a-real-key");

            Assert.Equal(string.Empty, await processor.TranslateTextAsync("", "French"));
            Assert.Equal(string.Empty, await processor.ProcessCustomPromptAsync(" ", "Summarize"));
            Assert.Equal("Bonjour à tous", await processor.TranslateTextAsync("Bonjour à tous", "English"));
            Assert.Equal("make this formal", await processor.ProcessCustomPromptAsync("make this formal", "Rewrite formally"));
        }

        [Fact]
        public void FormatFileSize_PicksTheUnit()
        {
            Assert.Equal("512.0 B", Utilities.FormatFileSize(512));
            Assert.Equal("1.5 KB", Utilities.FormatFileSize(1536));
            Assert.Equal("142.0 MB", Utilities.FormatFileSize(142L * 1024 * 1024));
            Assert.Equal("3.1 GB", Utilities.FormatFileSize(3_300_000_000));
        }

        [Fact]
        public void IsNewerVersion_ComparesWithTheAppVersion()
        {
            Assert.True(Utilities.IsNewerVersion("99.0.0"));
            Assert.False(Utilities.IsNewerVersion("0.9"));
            Assert.False(Utilities.IsNewerVersion("not-a-version"));
        }
    }
}
