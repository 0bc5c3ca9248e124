using System;
using System.IO;
using System.Runtime.CompilerServices;
using NAudio.Wave;
using Xunit;

// The tests share one settings folder, so they run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EchoWrite.Tests
{
    internal static class TestSetup
    {
        /// <summary>
        /// The temporary folder that stands for %LocalAppData% in every test.
        /// </summary>
        public static string DataHome { get; } = Path.Combine(Path.GetTempPath(), "EchoWrite.Tests-" + Guid.NewGuid().ToString("N"));

        public static string AppFolder => Path.Combine(DataHome, "EchoWrite");

        [ModuleInitializer]
        internal static void PointLocalAppDataAtTemp()
        {
            // On Linux, .NET takes LocalApplicationData from XDG_DATA_HOME
            Directory.CreateDirectory(AppFolder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        }

        /// <summary>
        /// Writes a tone as the recorder does: 16 kHz, mono, 16-bit.
        /// </summary>
        public static string WriteToneWav(string name, double seconds)
        {
            string path = Path.Combine(DataHome, name);
            using (var writer = new WaveFileWriter(path, new WaveFormat(16000, 16, 1)))
            {
                for (int i = 0; i < (int)(16000 * seconds); i++)
                {
                    writer.WriteSample(0.5f * (float)Math.Sin(2 * Math.PI * 440 * i / 16000));
                }
            }
            return path;
        }
    }
}
