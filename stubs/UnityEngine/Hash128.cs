// Stand-in for UnityEngine.Hash128 (Unity engine): a 128-bit hash of a text, written as 32 hex digits. The bits are the
// MD5 of the text's UTF-8 bytes (Unity uses SpookyHash): stable from run to run, not the engine's values.
using System;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    public struct Hash128
    {
        private byte[] bytes;

        public static Hash128 Compute(string data) => new Hash128 { bytes = MD5.HashData(Encoding.UTF8.GetBytes(data)) };

        public override string ToString() => Convert.ToHexString(bytes ?? new byte[16]).ToLowerInvariant();
    }
}
