/*
 * Computes a 32-bit FNV-1a hash over a string's UTF-16 characters and returns 0 for null.
 */
using Newtonsoft.Json;

namespace ApiModels
{
    internal sealed class FnvHash
    {
        internal static uint ComputeHash(string text)
        {
            if (text == null) return 0;
            uint h = 2166136261;
            for (int i = 0; i < text.Length; i++) h = (uint)((text[i] ^ h) * 16777619);
            return h;
        }
    }
}
