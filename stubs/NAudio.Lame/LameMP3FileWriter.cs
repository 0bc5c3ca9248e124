// Stand-in for the NAudio.Lame package, which the package registry here does not serve.
// It holds only what OpenAITranscriber.ConvertWavToMp3 calls: a write-only stream that takes the
// 32-bit IEEE float samples of an AudioFileReader and hands them to the system's libmp3lame
// (Debian package libmp3lame0), which encodes them into an MP3 file at the given bit rate.
using System;
using System.IO;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace NAudio.Lame
{
    /// <summary>
    /// Write-only stream that encodes IEEE float samples into an MP3 file through libmp3lame.
    /// </summary>
    public class LameMP3FileWriter : Stream
    {
        private const string LameLibrary = "libmp3lame.so.0";

        private readonly FileStream _outStream;
        private readonly int _channels;
        private IntPtr _lame;

        /// <summary>
        /// Creates the MP3 file and sets up the encoder for the given input format.
        /// </summary>
        /// <param name="outFileName">Path of the MP3 file to write.</param>
        /// <param name="format">Format of the samples written: 32-bit IEEE float, mono or stereo.</param>
        /// <param name="bitRate">Bit rate in kbit/s.</param>
        /// <param name="id3">ID3 tag data in the real package; not written by this stand-in.</param>
        public LameMP3FileWriter(string outFileName, WaveFormat format, int bitRate, object id3)
        {
            _channels = format.Channels;
            _lame = lame_init();
            lame_set_in_samplerate(_lame, format.SampleRate);
            lame_set_num_channels(_lame, _channels);
            lame_set_brate(_lame, bitRate);
            if (lame_init_params(_lame) < 0)
            {
                lame_close(_lame);
                _lame = IntPtr.Zero;
                throw new ArgumentException("libmp3lame refused the audio format", nameof(format));
            }
            _outStream = new FileStream(outFileName, FileMode.Create, FileAccess.Write);
        }

        /// <inheritdoc />
        public override void Write(byte[] buffer, int offset, int count)
        {
            float[] samples = new float[count / sizeof(float)];
            Buffer.BlockCopy(buffer, offset, samples, 0, samples.Length * sizeof(float));
            int frames = samples.Length / _channels;
            byte[] mp3 = new byte[frames * 5 / 4 + 7200];
            int written = _channels == 1
                ? lame_encode_buffer_ieee_float(_lame, samples, samples, frames, mp3, mp3.Length)
                : lame_encode_buffer_interleaved_ieee_float(_lame, samples, frames, mp3, mp3.Length);
            if (written < 0)
            {
                throw new IOException($"libmp3lame encoding failed ({written})");
            }
            _outStream.Write(mp3, 0, written);
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            if (_lame != IntPtr.Zero)
            {
                byte[] mp3 = new byte[7200];
                int written = lame_encode_flush(_lame, mp3, mp3.Length);
                if (written > 0)
                {
                    _outStream.Write(mp3, 0, written);
                }
                lame_close(_lame);
                _lame = IntPtr.Zero;
                _outStream.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <inheritdoc />
        public override void Flush() => _outStream.Flush();

        /// <inheritdoc />
        public override bool CanRead => false;

        /// <inheritdoc />
        public override bool CanSeek => false;

        /// <inheritdoc />
        public override bool CanWrite => true;

        /// <inheritdoc />
        public override long Length => throw new NotSupportedException();

        /// <inheritdoc />
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        /// <inheritdoc />
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        /// <inheritdoc />
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        /// <inheritdoc />
        public override void SetLength(long value) => throw new NotSupportedException();

        [DllImport(LameLibrary)]
        private static extern IntPtr lame_init();

        [DllImport(LameLibrary)]
        private static extern int lame_set_in_samplerate(IntPtr lame, int sampleRate);

        [DllImport(LameLibrary)]
        private static extern int lame_set_num_channels(IntPtr lame, int channels);

        [DllImport(LameLibrary)]
        private static extern int lame_set_brate(IntPtr lame, int bitRate);

        [DllImport(LameLibrary)]
        private static extern int lame_init_params(IntPtr lame);

        [DllImport(LameLibrary)]
        private static extern int lame_encode_buffer_ieee_float(IntPtr lame, float[] left, float[] right, int samples, byte[] mp3Buffer, int mp3BufferSize);

        [DllImport(LameLibrary)]
        private static extern int lame_encode_buffer_interleaved_ieee_float(IntPtr lame, float[] interleaved, int samples, byte[] mp3Buffer, int mp3BufferSize);

        [DllImport(LameLibrary)]
        private static extern int lame_encode_flush(IntPtr lame, byte[] mp3Buffer, int mp3BufferSize);

        [DllImport(LameLibrary)]
        private static extern int lame_close(IntPtr lame);
    }
}
