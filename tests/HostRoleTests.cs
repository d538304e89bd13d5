/*
 * Runs the built host with a chrome-extension origin as its only argument and checks its replies.
 * A request that fails validation, an oversized length header and a body that is not valid UTF-8
 * all get the same framed BAD_REQUEST reply, and closed stdin gets no output. Every one of these
 * runs must still exit 0. A second class checks that bad command lines exit 2 and print a usage
 * line on stderr.
 */
using System.Text;
using Xunit;

namespace Quavito.PcAuth.Tests
{
    public class HostRoleTests
    {
        const string Origin = "chrome-extension://aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa/";
        /// <summary>
        /// The exact expected reply bytes, framed with the same 4-byte length prefix, so the
        /// comparison pins field order and the reported host version as well as the error code.
        /// </summary>
        static readonly byte[] BadRequestFrame =
            PcauthProcess.Frame(Encoding.ASCII.GetBytes("{\"ok\":false,\"error\":\"BAD_REQUEST\",\"hostVer\":\"0.3.3\"}"));

        static byte[] Host(byte[] stdin)
        {
            byte[] stdout;
            string stderr;
            Assert.Equal(0, PcauthProcess.Run(Origin, stdin, out stdout, out stderr));
            return stdout;
        }

        [Fact]
        public void InvalidRequestGetsBadRequest()
        {
            Assert.Equal(BadRequestFrame, Host(PcauthProcess.Frame(Encoding.ASCII.GetBytes("{\"v\":1}"))));
        }

        [Fact]
        public void OversizedHeaderGetsBadRequest()
        {
            // Read little-endian, this header gives a length of 0x1001 = 4097, and no body follows
            // it.
            Assert.Equal(BadRequestFrame, Host(new byte[] { 0x01, 0x10, 0x00, 0x00 }));
        }

        [Fact]
        public void InvalidUtf8GetsBadRequest()
        {
            // The 0xFF byte can never appear in valid UTF-8, so the frame is well formed but its
            // body cannot be decoded as text.
            Assert.Equal(BadRequestFrame, Host(PcauthProcess.Frame(new byte[] { 0x7b, 0x22, 0xff, 0x22, 0x3a, 0x31, 0x7d })));
        }

        [Fact]
        public void ClosedStdinGivesNoOutput()
        {
            // Empty stdin means the first read finds end-of-stream at once, and the host writes
            // nothing yet still exits 0.
            Assert.Empty(Host(new byte[0]));
        }
    }

    public class ProgramArgumentTests
    {
        [Theory]
        [InlineData("bogus")]
        [InlineData("install --wait-ms 120001")]
        public void BadArgumentsPrintUsage(string args)
        {
            byte[] stdout;
            string stderr;
            // "bogus" is no known command, and 120001 is one above the largest --wait-ms that
            // SetupTests shows being accepted.
            Assert.Equal(2, PcauthProcess.Run(args, new byte[0], out stdout, out stderr));
            Assert.StartsWith("usage: pcauth ", stderr);
        }
    }
}
