/*
 * Builds a signing text with Signer.BuildText from a fixed request and a pcId taken from three
 * dummy bytes. The tests then check that Signer.Check returns null for an accepted text, or a
 * reason code for a refused one.
 */
using System.Text;
using Xunit;

namespace Quavito.PcAuth.Tests
{
    public class SignerTests
    {
        /// <summary>
        /// Any byte string gives a pcId here, so three bytes are enough for a stable value.
        /// </summary>
        static readonly string PcId = Spki.PcId(new byte[] { 1, 2, 3 });
        static readonly string Text = Signer.BuildText(new ParsedRequest
        {
            Op = "apply", T = "2026-12-14T09:30Z", N = "abcdefghij_klmnopqrs-t",
            Bh = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef"
        }, PcId);

        static string Check(string text, string pcId)
        {
            return Signer.Check(Encoding.ASCII.GetBytes(text), pcId);
        }

        [Fact]
        public void BuiltTextPassesForItsPcId()
        {
            Assert.Null(Check(Text, PcId));
        }

        [Fact]
        public void NullPcIdSkipsThePcIdCheck()
        {
            // With a null pcId the text from another PC still passes, because only its shape, op
            // and time are checked.
            Assert.Null(Check(Text.Replace(PcId, "0000-0000-0000-0000"), null));
        }

        [Fact]
        public void EmptyAndLongTextAreRefused()
        {
            Assert.Equal("EMPTY", Check("", PcId));
            // One byte over Signer.MaxBytes gives TOO_LONG, even though every character is
            // printable.
            Assert.Equal("TOO_LONG", Check(new string('a', Signer.MaxBytes + 1), PcId));
        }

        /// <summary>
        /// A space counts as not printable here. Changing the prefix version, the op or the month
        /// each gives its own reason.
        /// </summary>
        [Theory]
        [InlineData("|apply|", "|apply |", "NOT_PRINTABLE_ASCII")]
        [InlineData("quavito-pcauth-v1|", "quavito-pcauth-v2|", "BAD_SHAPE")]
        [InlineData("|apply|", "|sign|", "BAD_OP")]
        [InlineData("2026-12-14", "2026-13-14", "BAD_TIME")]
        public void AlteredTextIsRefused(string from, string to, string reason)
        {
            Assert.Equal(reason, Check(Text.Replace(from, to), PcId));
        }

        [Fact]
        public void OtherPcIdIsRefused()
        {
            Assert.Equal("PCID_MISMATCH", Check(Text, "0000-0000-0000-0000"));
        }
    }
}
