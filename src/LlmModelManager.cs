using System.Net.Http;
using System.Text.Json;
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
}
