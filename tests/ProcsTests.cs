/*
 * Checks Procs.Quote against the Windows argument quoting rules, including how backslashes are
 * handled.
 */
using Xunit;

namespace Quavito.PcAuth.Tests
{
    public class ProcsTests
    {
        [Theory]
        [InlineData("plain", "plain")]
        [InlineData("", "\"\"")]
        [InlineData("a b", "\"a b\"")]
        [InlineData("a\\\\\"b", "\"a\\\\\\\\\\\"b\"")]
        [InlineData("C:\\my dir\\\\", "\"C:\\my dir\\\\\\\\\"")]
        public void QuoteFollowsWindowsRules(string arg, string quoted)
        {
            Assert.Equal(quoted, Procs.Quote(arg));
        }
    }
}
