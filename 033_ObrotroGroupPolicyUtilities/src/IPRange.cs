/*
 * Parses a client address range into inclusive start and end byte arrays. It accepts CIDR
 * notation, a single IPv6 address, an IPv4 dash range, an IPv4 wildcard pattern or a single IPv4
 * address, tried in that order. Text forms are first checked by a regex, then IPAddress.Parse
 * turns them into bytes, and CIDR bounds are derived by masking. Bad input ends in an
 * ArgumentException with a resource message, or in a FormatException from parsing.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Obrotro.GroupPolicy.Utilities.Properties;

namespace Obrotro.GroupPolicy.Utilities
{
    public static class IPRange
    {
        public static void Parse(string range, out byte[] start, out byte[] end)
        {
            Log.Tracer.TraceEntry("IPRange.cs-24 " + range);

            if (string.IsNullOrEmpty(range))
            {
                throw new ArgumentException(Resources.ClientIPErrorEmptyString);
            }

            var index = range.IndexOf('/');
            if (index != -1)
            {
                // range is in CIDR format. (e.g. 192.168.240.37/24 which is equivalent to
                // 192.168.240.0 - 192.168.240.255, or 2001:db8::/32)
                var bits = int.Parse(range.Substring(index + 1), CultureInfo.CurrentCulture);

                start = ToBytes(range.Substring(0, index));
                start = MinValue(start, bits);
                end = MaxValue(start, bits);

                Log.Tracer.TraceExit($"IPRange.cs-38 {index}");
                return;
            }

            // Any colon without a prefix marks an IPv6 address, which is taken as a one-address
            // range.
            if (range.Contains(':'))
            {
                start = ToBytes(range);
                end = start;

                Log.Tracer.TraceExit("IPRange.cs-47");
                return;
            }

            index = range.IndexOf('-');
            if (index != -1)
            {
                // range is in IPv4 dash format. (e.g. 192.168.240.0 - 192.168.240.255)
                var firstAddress = range.Substring(0, index).Trim();
                var secondAddress = range.Substring(index + 1).Trim();

                ValidateIPv4(firstAddress, false);
                ValidateIPv4(secondAddress, false);

                start = ToBytes(firstAddress);
                end = ToBytes(secondAddress);

                for (var octet = 0; octet < 4; octet++)
                {
                    if (start[octet] > end[octet])
                    {
                        Log.Tracer.TraceExit($"IPRange.cs-70 {start[octet]} > {end[octet]}");
                        throw new ArgumentException(Resources.ClientIPErrorBadRange);
                    }

                    if (start[octet] < end[octet])
                    {
                        break;
                    }
                }

                for (var octet = 0; octet < 3; octet++)
                {
                    if (start[octet] < end[octet])
                    {
                        Log.Tracer.TraceExit($"IPRange.cs-83 {start[octet]} < {end[octet]}");
                        throw new ArgumentException(Resources.ClientIPWarning);
                    }
                }

                Log.Tracer.TraceExit($"IPRange.cs-88 {index}");
                return;
            }

            // The regex allows one to three digits per part, so a value like 300 passes here and
            // fails later in IPAddress.Parse.
            ValidateIPv4(range, true);
            if (range.Contains('*'))
            {
                // range is in IPv4 wild-card syntax (e.g. 192.168.240.*)
                if (range.SkipWhile(c => c != '*').Any(char.IsDigit))
                {
                    // can't have numbers after the highest position of *, (e.g. 192.168.*.3 isn't valid)
                    IPAddress.Parse(range);
                }

                start = ToBytes(range.Replace('*', '0'));
                end = ToBytes(range.Replace("*", "255"));

                Log.Tracer.TraceExit("IPRange.cs-103");
                return;
            }

            // range is a single IPv4 address.
            start = ToBytes(range);
            end = start;

            Log.Tracer.TraceExit("IPRange.cs-110");
        }

        private static void ValidateIPv4(string ip, bool allowWildcard)
        {
            var regex = allowWildcard
                ? @"^([0-9]{1,3}|\*)\.([0-9]{1,3}|\*)\.([0-9]{1,3}|\*)\.([0-9]{1,3}|\*)$"
                : @"^([0-9]{1,3})\.([0-9]{1,3})\.([0-9]{1,3})\.([0-9]{1,3})$";

            if (Regex.IsMatch(ip, regex))
            {
                return;
            }

            Log.Tracer.TraceError($"IPRange.cs-136 {ip} {allowWildcard}");
            throw new ArgumentException(Resources.ClientIPErrorInvalid);
        }

        private static byte[] ToBytes(string address)
        {
            Log.Tracer.TraceExit("IPRange.cs-142 " + address);

            return IPAddress.Parse(address).GetAddressBytes()
                            .SkipWhile(b => b == 0) // For compatibility with IPv6
                            .ToArray();
        }

        private static byte[] MinValue(byte[] address, int mask)
        {
            // Keeps the top mask % 8 bits of the boundary byte: for mask 20, 0xFF << 4 leaves
            // 0xF0. The shift binds tighter than &, and a multiple of 8 shifts every bit out,
            // giving 0.
            return Mask(address, mask / 8, b => b & 0xFF << 8 - mask % 8, 0);
        }

        private static byte[] MaxValue(byte[] address, int mask)
        {
            // Sets the low 8 - mask % 8 bits of the boundary byte; a multiple of 8 turns that byte
            // fully to 255.
            return Mask(address, mask / 8, b => b | 0xFF >> mask % 8, 0xFF);
        }

        private static byte[] Mask(byte[] address, int wholeBytes, Func<byte, int> maskMiddle, byte fill)
        {
            var newAddress = new byte[address.Length];
            Array.Copy(address, newAddress, wholeBytes);
            // A prefix that covers every byte, such as /32 on IPv4, leaves the address unchanged,
            // with no boundary byte to mask.
            if (wholeBytes >= newAddress.Length)
            {
                return newAddress;
            }

            newAddress[wholeBytes] = (byte)maskMiddle(address[wholeBytes]);
            for (var i = wholeBytes + 1; i < newAddress.Length; i++)
            {
                newAddress[i] = fill;
            }

            return newAddress;
        }
    }
}
