using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Obrotro.VirtApp.Studio.PowerShellManager;

namespace Obrotro.VirtApp.Vda.Launcher
{
    /// <summary>
    /// Finds the value that a hashed launcher parameter stands for: the value whose digest (MD5 of its UTF-16 text,
    /// cut to the hash type's length in bytes) is, in Base64 without padding, the parameter without its padding.
    /// </summary>
    public static class HashCalculator
    {
        public static string FindMatch(string hashParam, string[] items, HashType hashType)
        {
            var wanted = hashParam.TrimEnd('=');
            return items?.FirstOrDefault(item => Hash(item, hashType) == wanted);
        }

        public static string Hash(string item, HashType hashType)
        {
            using (var md5 = MD5.Create())
            {
                var digest = md5.ComputeHash(Encoding.Unicode.GetBytes(item)).Take((int)hashType).ToArray();
                return Convert.ToBase64String(digest).TrimEnd('=');
            }
        }
    }
}
