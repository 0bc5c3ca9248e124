using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace EchoWrite.Tests
{
    /// <summary>
    /// Writes a tiny whisper.cpp model (legacy ggml format) whose decoder always picks " hello".
    /// </summary>
    internal static class TinyWhisperModel
    {
        private const int AudioState = 8;
        private const int TextState = 8;
        private const int Vocab = 51865;
        private const int Layers = 4;

        public static void Write(string path)
        {
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(0x67676d6c);
                foreach (int value in new[] { Vocab, 1500, AudioState, 1, Layers, 40, TextState, 1, Layers, 80, 1 })
                {
                    writer.Write(value);
                }

                writer.Write(80);
                writer.Write(201);
                for (int i = 0; i < 80 * 201; i++)
                {
                    writer.Write(0.01f);
                }

                writer.Write(2);
                foreach (string token in new[] { " hello", " " })
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(token);
                    writer.Write((uint)bytes.Length);
                    writer.Write(bytes);
                }

                int a = AudioState;
                int d = TextState;
                Tensor(writer, "encoder.positional_embedding", a, 1500);
                Tensor(writer, "encoder.conv1.weight", 3, 80, a);
                Tensor(writer, "encoder.conv1.bias", 1, a);
                Tensor(writer, "encoder.conv2.weight", 3, a, a);
                Tensor(writer, "encoder.conv2.bias", 1, a);
                Tensor(writer, "encoder.ln_post.weight", a);
                Tensor(writer, "encoder.ln_post.bias", a);
                for (int layer = 0; layer < Layers; layer++)
                {
                    Block(writer, $"encoder.blocks.{layer}.", a, false);
                }

                Tensor(writer, "decoder.positional_embedding", d, 40);
                Tensor(writer, "decoder.token_embedding.weight", d, Vocab);
                Tensor(writer, "decoder.ln.weight", d);
                Tensor(writer, "decoder.ln.bias", d);
                for (int layer = 0; layer < Layers; layer++)
                {
                    Block(writer, $"decoder.blocks.{layer}.", d, true);
                }
            }
        }

        private static void Block(BinaryWriter writer, string prefix, int n, bool crossAttention)
        {
            Tensor(writer, prefix + "mlp_ln.weight", n);
            Tensor(writer, prefix + "mlp_ln.bias", n);
            Tensor(writer, prefix + "mlp.0.weight", n, 4 * n);
            Tensor(writer, prefix + "mlp.0.bias", 4 * n);
            Tensor(writer, prefix + "mlp.2.weight", 4 * n, n);
            Tensor(writer, prefix + "mlp.2.bias", n);
            var attentions = new List<string> { "attn" };
            if (crossAttention)
            {
                attentions.Add("cross_attn");
            }
            foreach (string attention in attentions)
            {
                Tensor(writer, prefix + attention + "_ln.weight", n);
                Tensor(writer, prefix + attention + "_ln.bias", n);
                Tensor(writer, prefix + attention + ".query.weight", n, n);
                Tensor(writer, prefix + attention + ".query.bias", n);
                Tensor(writer, prefix + attention + ".key.weight", n, n);
                Tensor(writer, prefix + attention + ".value.weight", n, n);
                Tensor(writer, prefix + attention + ".value.bias", n);
                Tensor(writer, prefix + attention + ".out.weight", n, n);
                Tensor(writer, prefix + attention + ".out.bias", n);
            }
        }

        private static void Tensor(BinaryWriter writer, string name, params int[] dims)
        {
            bool half = dims.Length >= 2 && name.EndsWith(".weight");
            byte[] nameBytes = Encoding.ASCII.GetBytes(name);
            writer.Write(dims.Length);
            writer.Write(nameBytes.Length);
            writer.Write(half ? 1 : 0);
            foreach (int dim in dims)
            {
                writer.Write(dim);
            }
            writer.Write(nameBytes);

            int count = 1;
            foreach (int dim in dims)
            {
                count *= dim;
            }
            for (int i = 0; i < count; i++)
            {
                float value = 0f;
                if (name.EndsWith("_ln.weight") || name == "encoder.ln_post.weight" || name == "decoder.ln.bias")
                {
                    value = 1f;
                }
                else if (name == "decoder.token_embedding.weight" && i < TextState)
                {
                    value = 10f;
                }

                if (half)
                {
                    writer.Write((Half)value);
                }
                else
                {
                    writer.Write(value);
                }
            }
        }
    }
}
