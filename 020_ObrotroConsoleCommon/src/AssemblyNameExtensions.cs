/*
 * Formats an assembly name's public key token as a hex string. It returns null when the name has
 * no token, and an empty string for an empty token.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace Obrotro.Console.Common
{
    public static class AssemblyNameExtensions
    {
        public static string GetPublicKeyTokenString(this AssemblyName assemblyName)
        {
            if (assemblyName == null)
            {
                throw new ArgumentNullException("assemblyName");
            }

            var publicKeyToken = assemblyName.GetPublicKeyToken();
            if (publicKeyToken == null)
            {
                return null;
            }

            var builder = new StringBuilder();
            foreach (var t in publicKeyToken)
            {
                // Each byte becomes two lowercase hex digits, so bytes 0x0A and 0xFF give "0aff".
                builder.AppendFormat(CultureInfo.InvariantCulture, "{0:x2}", t);
            }
            return builder.ToString();
        }
    }
}
