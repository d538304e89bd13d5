/*
 * Checks KeyStore.LooksCleared against fixed status codes: three of them count as signs of a
 * cleared TPM and two do not.
 */
using Xunit;

namespace Quavito.PcAuth.Tests
{
    public class KeyStoreTests
    {
        [Theory]
        [InlineData(0x8028009Fu, true)]
        [InlineData(0x8029040Eu, true)]
        [InlineData(0x802801DFu, true)]
        [InlineData(0x80280081u, false)]
        [InlineData(0x80090016u, false)]
        public void LooksClearedOnlyForClearedTpmCodes(uint code, bool cleared)
        {
            Assert.Equal(cleared, KeyStore.LooksCleared(code));
        }
    }
}
