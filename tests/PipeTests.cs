/*
 * Checks Pipe's framing: a 4-byte little-endian length followed by that many body bytes. An empty
 * stream reads as null, and bad frames throw InvalidDataException.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Quavito.PcAuth.Tests
{
    public class PipeTests
    {
        [Fact]
        public void MessageRoundTripsWithLittleEndianHeader()
        {
            var body = new byte[300];
            body[299] = 7;
            var s = new MemoryStream();
            Pipe.WriteMessage(s, body);
            // 300 is 0x012C, so the header is 2C 01 00 00.
            Assert.Equal(new byte[] { 0x2C, 0x01, 0x00, 0x00 }, s.ToArray().Take(4).ToArray());
            s.Position = 0;
            Assert.Equal(body, Pipe.ReadMessage(s));
        }

        [Fact]
        public void EmptyStreamGivesNull()
        {
            Assert.Null(Pipe.ReadMessage(new MemoryStream()));
        }

        /// <summary>
        /// The cases are a header giving 4097 bytes, a header cut off after 2 of its 4 bytes, and a
        /// header promising 3 bytes when only 1 follows.
        /// </summary>
        [Theory]
        [InlineData(new byte[] { 0x01, 0x10, 0x00, 0x00 })]
        [InlineData(new byte[] { 0x03, 0x00 })]
        [InlineData(new byte[] { 0x03, 0x00, 0x00, 0x00, 0x41 })]
        public void BadFrameThrows(byte[] frame)
        {
            Assert.Throws<InvalidDataException>(() => Pipe.ReadMessage(new MemoryStream(frame)));
        }
    }
}
