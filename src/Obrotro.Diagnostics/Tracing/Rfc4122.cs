using System;
using System.Security.Cryptography;
using System.Text;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>Name-based GUIDs as RFC 4122 section 4.3 makes them (version 5, SHA-1).</summary>
    public static class Rfc4122
    {
        /// <summary>The name space of URLs (RFC 4122, appendix C).</summary>
        private static readonly Guid UrlNamespace = new Guid("6ba7b811-9dad-11d1-80b4-00c04fd430c8");

        public static Guid GenerateGuidFromName(string name)
        {
            byte[] space = ToNetworkOrder(UrlNamespace.ToByteArray());
            byte[] text = Encoding.UTF8.GetBytes(name);
            byte[] input = new byte[space.Length + text.Length];
            Buffer.BlockCopy(space, 0, input, 0, space.Length);
            Buffer.BlockCopy(text, 0, input, space.Length, text.Length);

            byte[] hash;
            using (var sha1 = SHA1.Create())
            {
                hash = sha1.ComputeHash(input);
            }

            byte[] guid = new byte[16];
            Array.Copy(hash, guid, 16);
            guid[6] = (byte)((guid[6] & 0x0F) | 0x50);
            guid[8] = (byte)((guid[8] & 0x3F) | 0x80);
            return new Guid(ToNetworkOrder(guid));
        }

        /// <summary>Swaps the first three fields between Guid's byte order and network order (both ways).</summary>
        private static byte[] ToNetworkOrder(byte[] bytes)
        {
            Array.Reverse(bytes, 0, 4);
            Array.Reverse(bytes, 4, 2);
            Array.Reverse(bytes, 6, 2);
            return bytes;
        }
    }
}
