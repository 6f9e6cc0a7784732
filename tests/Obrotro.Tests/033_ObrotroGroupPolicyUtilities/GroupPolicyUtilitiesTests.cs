/*
 * Checks the group policy utilities through their public calls. VersionTokenDecoder parses tokens,
 * renders them as text, and matches and combines them. IPRange turns range texts into first and
 * last address bytes, or throws with a message. Expr builds filter expression strings. ComStream
 * exposes a .NET stream through COM-style calls that report their counts through unmanaged
 * pointers, which the tests pre-fill with -1 so they can see how many bytes were written.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Obrotro.GroupPolicy.Utilities;
using Xunit;

namespace Obrotro.Tests.Part033
{
    public class GroupPolicyUtilitiesTests
    {
        private const string Token = "P=XD,7.6,7.7,M;S=XD;S=AD";

        [Fact]
        public void VersionTokenDecodesToCanonicalAndAppliesToTexts()
        {
            var nl = Environment.NewLine;
            // The expected text lists each version of the P entry with "W:MS" from the trailing M,
            // then each S entry under Supported Scopes, and finally the source token.
            Assert.Equal("ProductDisplayName_XD" + nl + "  V:7.6 , W:MS" + nl + "  V:7.7 , W:MS" + nl + nl
                         + "Supported Scopes:" + nl + "  XD" + nl + "  AD" + nl + nl + "(from '" + Token + "')",
                VersionTokenDecoder.CreateCanonicalString(Token));
            // Both XD entries merge into one line, and the repeated 5.6 appears once; versions
            // carrying M are shown by their display names.
            Assert.Equal("ProductDisplayName_XA: 6.5; ProductDisplayName_XD: 5.6, VersionDisplayName_XD7_06_MS, VersionDisplayName_XD7_07_MS",
                VersionTokenDecoder.AppliesToStringFromToken(VersionTokenDecoder.CreateFromString("P=XA,6.5;P=XD,5.6,5.6;" + Token)));
        }

        [Fact]
        public void TokensMatchReadAndWrite()
        {
            var a = VersionTokenDecoder.CreateFromString("P=XD,7.6,7.7,M;S=XD;G=Part033A,r");
            var b = VersionTokenDecoder.CreateFromString("P=XD,7.7;S=XD;G=Part033A");
            var c = VersionTokenDecoder.CreateFromString("P=XA;S=XA;G=Part033B");
            // a and b share product XD, version 7.7, scope XD and group Part033A, while c differs
            // in product, scope and group.
            Assert.True(a.Match(b));
            Assert.False(a.Match(c));
            Assert.False(a.Match(VersionTokenDecoder.CreateFromString("P=XD,7.7;S=AD")));
            Assert.True(a.CanRead(b) && b.CanWrite(b));
            // Only the ",r" on a's group differs, and with it a can read b but cannot write it.
            Assert.False(a.CanWrite(b) || a.CanRead(c));
            // The intersection keeps only the shared version 7.7 with M and scope XD, and drops
            // the group.
            Assert.True((a & b) == VersionTokenDecoder.CreateFromString("P=XD,7.7,7.7,M;S=XD"));
            Assert.True((a | c).Match(c));
        }

        [Fact]
        public void EqualTokensAndPairsHoldingNullAreFoundInASet()
        {
            // Tokens parsed separately must give equal hash codes, and a Pair whose first item is
            // null must hash without throwing.
            var tokens = new System.Collections.Generic.HashSet<VersionToken> { VersionTokenDecoder.CreateFromString(Token) };
            Assert.True(tokens.Contains(VersionTokenDecoder.CreateFromString(Token)));
            var pairs = new System.Collections.Generic.HashSet<Pair<string, string>> { new Pair<string, string>(null, "x") };
            Assert.True(pairs.Contains(new Pair<string, string>(null, "x")));
        }

        [Theory]
        [InlineData("192.168.240.37/20", "192.168.240.0", "192.168.255.255")]
        [InlineData("2001:db8::/32", "2001:db8::", "2001:db8:ffff:ffff:ffff:ffff:ffff:ffff")]
        [InlineData("fe80::1", "fe80::1", "fe80::1")]
        [InlineData("10.1.2.3-10.1.2.9", "10.1.2.3", "10.1.2.9")]
        [InlineData("10.1.2.3 - 10.1.2.9", "10.1.2.3", "10.1.2.9")]
        [InlineData("10.1.2.*", "10.1.2.0", "10.1.2.255")]
        [InlineData("10.1.2.3", "10.1.2.3", "10.1.2.3")]
        public void IpRangesParse(string range, string start, string end)
        {
            IPRange.Parse(range, out var first, out var last);
            Assert.Equal(System.Net.IPAddress.Parse(start).GetAddressBytes(), first);
            Assert.Equal(System.Net.IPAddress.Parse(end).GetAddressBytes(), last);
        }

        [Theory]
        [InlineData("", "ClientIPErrorEmptyString")]
        [InlineData("10.1.2.9-10.1.2.3", "ClientIPErrorBadRange")]
        [InlineData("10.1.2.3-10.1.3.3", "ClientIPWarning")]
        [InlineData("10.1.2", "ClientIPErrorInvalid")]
        public void BadIpRangesThrowTheirMessage(string range, string message)
        {
            // A reversed range, a range that runs into another third octet, and a three-part
            // address each throw an ArgumentException whose message is exactly the text given.
            Assert.Equal(message, Assert.Throws<ArgumentException>(() => IPRange.Parse(range, out _, out _)).Message);
        }

        [Fact]
        public void FilterExpressionsBuild()
        {
            var inRange = Expr.IsIpInRange(Expr.StringVar("ip"), new byte[] { 1 }, FAByteArray.Empty);
            var filter = Expr.And(inRange, Expr.Not(Expr.CheckOUMembership(Expr.LiteralString("OU=x"))));
            // The byte array {1} is rendered as its Base64 form AQ==, and an empty array as [].
            Assert.Equal("And( Obrotro.Policy.Templates:IsIpInRange( ip, [AQ==], [] ), Not( Obrotro.Policy.Templates:CheckOUMembership( \"OU=x\" ) ) )", filter.Value);
            Assert.Equal("true", Expr.Or().Value);
            // Or with one argument returns that argument itself, and with none it returns the
            // constant true.
            Assert.Same(inRange, Expr.Or(inRange));
            Assert.Equal("FullArmor.GroupPolicyFramework.FunctionTypes:If(c, 1, 2)", Expr.If<FAInteger>(Expr.BoolVar("c"), 1, 2).Value);
        }

        [Fact]
        public void StreamIsSeenThroughComStream()
        {
            var stream = new MemoryStream();
            // These 8 bytes receive the counts; each Write, Seek and Read below reuses them.
            var count = Marshal.AllocHGlobal(8);
            try
            {
                Marshal.WriteInt64(count, -1);
                var com = new ComStream(stream);
                com.Write(new byte[] { 1, 2, 3 }, 3, count);
                Assert.Equal(3, Marshal.ReadInt32(count));
                // Write stores its count as 32 bits, so the upper half keeps the -1 that was put
                // there first.
                Assert.Equal(-1, Marshal.ReadInt32(count, 4));

                // Origin 0 means from the start; Seek writes the new position as a full 64-bit
                // value.
                com.Seek(1, 0, count);
                Assert.Equal(1L, Marshal.ReadInt64(count));
                var read = new byte[4];
                com.Read(read, 4, count);
                Assert.Equal(2, Marshal.ReadInt32(count));
                // Only the 2 bytes left after position 1 are read, so the rest of the buffer stays
                // zero.
                Assert.Equal(new byte[] { 2, 3, 0, 0 }, read);

                com.Stat(out var stat, 0);
                Assert.Equal(3L, stat.cbSize);
            }
            finally
            {
                Marshal.FreeHGlobal(count);
            }
        }

        [Fact]
        public void ComStreamTakesNoCountPointer()
        {
            var com = new ComStream(new MemoryStream());
            // IntPtr.Zero means no count is reported, and each call still does its work.
            com.Write(new byte[] { 1, 2, 3 }, 3, IntPtr.Zero);
            // The write leaves the position at 3, so the stream has to seek back before the read.
            com.Seek(0, 0, IntPtr.Zero);
            var read = new byte[2];
            com.Read(read, 2, IntPtr.Zero);
            Assert.Equal(new byte[] { 1, 2 }, read);
        }

        [Theory]
        [InlineData(long.MaxValue)]
        [InlineData(-1L)]
        public void ComStreamCopiesTheWholeStreamForTheLargestCount(long cb)
        {
            var target = new MemoryStream();
            new ComStream(new MemoryStream(new byte[] { 1, 2, 3 })).CopyTo(new ComStream(target), cb, IntPtr.Zero, IntPtr.Zero);
            Assert.Equal(new byte[] { 1, 2, 3 }, target.ToArray());
        }

        [Fact]
        public void ComStreamCopyReportsItsCountsInSixtyFourBits()
        {
            var counts = Marshal.AllocHGlobal(16);
            try
            {
                // Both counts are pre-filled with -1, so reading 3 back shows that all 8 bytes of
                // each count were written.
                Marshal.WriteInt64(counts, -1);
                Marshal.WriteInt64(counts, 8, -1);
                new ComStream(new MemoryStream(new byte[] { 1, 2, 3 })).CopyTo(new ComStream(new MemoryStream()), 3, counts, counts + 8);
                Assert.Equal(3L, Marshal.ReadInt64(counts));
                Assert.Equal(3L, Marshal.ReadInt64(counts, 8));
            }
            finally
            {
                Marshal.FreeHGlobal(counts);
            }
        }
    }
}
