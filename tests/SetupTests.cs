/*
 * Checks SetupOptions.Parse for install and uninstall flags. Every bad flag fails with code USAGE
 * and exit 2. PassThrough must rebuild a command-line tail from the options, and
 * Setup.ManifestJson must give the native messaging manifest JSON.
 */
using System.Collections.Generic;
using Xunit;

namespace Quavito.PcAuth.Tests
{
    public class SetupTests
    {
        const string A = "chrome-extension://bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb/";
        const string B = "chrome-extension://cccccccccccccccccccccccccccccccc/";

        [Fact]
        public void ParseReadsInstallFlags()
        {
            SetupOptions o = SetupOptions.Parse(new[] { "install", "--allow-origin", B, "--ui", "--allow-origin", A, "--wait-ms", "0" });
            // Repeated --allow-origin values pile up in the order given, and they are not sorted.
            Assert.Equal(new[] { B, A }, o.Origins);
            Assert.True(o.Ui);
            Assert.Equal(0, o.WaitMs);
        }

        [Fact]
        public void ParseReadsUninstallFlags()
        {
            SetupOptions o = SetupOptions.Parse(new[] { "uninstall", "--quiet", "--confirmed", "--from-copy", "--parent-pid", "42", "--wait-ms", "120000" });
            Assert.True(o.Quiet && o.Confirmed && o.FromCopy);
            Assert.Equal(42, o.ParentPid);
            // 120000 is accepted, while 120001 fails below, so this is the upper bound.
            Assert.Equal(120000, o.WaitMs);
        }

        [Theory]
        [InlineData("--wait-ms")]
        [InlineData("--wait-ms", "120001")]
        [InlineData("--bogus")]
        public void BadFlagsAreUsageErrors(params string[] flags)
        {
            var args = new List<string> { "install" };
            args.AddRange(flags);
            SetupError e = Assert.Throws<SetupError>(() => SetupOptions.Parse(args.ToArray()));
            Assert.Equal("USAGE", e.Code);
            Assert.Equal(2, e.Exit);
        }

        [Fact]
        public void PassThroughQuotesOriginsAndSkipsUiAndDefaultWait()
        {
            SetupOptions o = SetupOptions.Parse(new[] { "install", "--ui", "--allow-origin", "a b" });
            // The result starts with a space so it can be appended to a command. An origin
            // containing a space is quoted. --ui is left out, and --wait-ms is left out when it
            // was never given.
            Assert.Equal(" --allow-origin \"a b\"", o.PassThrough());
        }

        [Fact]
        public void ManifestNamesHostExeAndOrigins()
        {
            var t = new SetupTarget { ExePath = @"C:\Program Files\Quavito\PcAuth\pcauth.exe" };
            // Backslashes in the path come out JSON-escaped, and allowed_origins keeps the list
            // order passed in.
            string m = Setup.ManifestJson(t, new List<string> { B, A });
            Assert.StartsWith("{\"name\":\"com.quavito.pcauth\",", m);
            Assert.Contains(",\"path\":\"C:\\\\Program Files\\\\Quavito\\\\PcAuth\\\\pcauth.exe\",\"type\":\"stdio\",", m);
            Assert.EndsWith(",\"allowed_origins\":[\"" + B + "\",\"" + A + "\"]}", m);
        }
    }
}
