namespace Obrotro.Tests.Part058
{
    using System.IO;
    using Obrotro.PZ.PowerShellManager;
    using Xunit;

    public class StreamStringTests
    {
        /// <summary>A message longer than 32767 bytes, as the broker's package lists get, reads back whole.</summary>
        [Fact]
        public void ReadsBackAMessageLongerThanAnInt16Length()
        {
            string message = new string('x', 20000);
            var stream = new MemoryStream();
            new StreamString(stream).WriteString(message);
            stream.Position = 0;
            Assert.Equal(message, new StreamString(stream).ReadString());
        }
    }
}
