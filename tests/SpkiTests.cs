/*
 * Checks Spki, which builds and parses DER SubjectPublicKeyInfo for RSA keys and derives a pcId
 * from those bytes. It covers a round trip of a real 2048-bit key, INTEGER and length encoding,
 * and the exact error messages Parse gives for malformed input.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Xunit;

namespace Quavito.PcAuth.Tests
{
    public class SpkiTests
    {
        // 30 LL | 30 0D 06 09 2A 86 48 86 F7 0D 01 01 01 05 00 | 03 LL 00 30 06 02 01 01 02 01 03
        static byte[] Small() { return Spki.FromRsaParameters(new byte[] { 0x01 }, new byte[] { 0x03 }); }

        [Fact]
        public void RsaKeyRoundTripsAndHasPcId()
        {
            RSAParameters p;
            // Only the public parts are exported, and that is all the key encoding needs.
            using (var rsa = new RSACryptoServiceProvider(2048)) p = rsa.ExportParameters(false);
            byte[] spki = Spki.FromRsaParameters(p.Modulus, p.Exponent);
            byte[] n, e;
            Spki.Parse(spki, out n, out e);
            Assert.Equal(p.Modulus, n);
            Assert.Equal(p.Exponent, e);
            string id = Spki.PcId(spki);
            // Four groups of four characters from the Crockford base32 alphabet, which leaves out
            // I, L, O and U.
            Assert.Matches(new Regex(@"\A[0-9A-HJKMNP-TV-Z]{4}(-[0-9A-HJKMNP-TV-Z]{4}){3}\z"), id);
            Assert.Equal(id, Spki.PcId(Spki.FromRsaParameters(p.Modulus, p.Exponent)));
        }

        [Fact]
        public void IntegerPadsHighByteAndTrimsZeros()
        {
            // 0x80 has its high bit set, so a 0x00 is added to keep it positive, and 00 00 05
            // loses its leading zeros.
            Assert.Equal(new byte[] { 0x02, 0x02, 0x00, 0x80 }, Spki.Integer(new byte[] { 0x80 }));
            Assert.Equal(new byte[] { 0x02, 0x01, 0x05 }, Spki.Integer(new byte[] { 0x00, 0x00, 0x05 }));
        }

        [Fact]
        public void LengthUsesShortAndLongForms()
        {
            // Lengths up to 127 take one byte. 128 needs 0x81 and then one byte, and 256 needs
            // 0x82 and then two bytes.
            Assert.Equal(new byte[] { 0x7F }, Spki.Length(127));
            Assert.Equal(new byte[] { 0x81, 0x80 }, Spki.Length(128));
            Assert.Equal(new byte[] { 0x82, 0x01, 0x00 }, Spki.Length(256));
        }

        [Fact]
        public void ParseRefusesMalformedKeys()
        {
            byte[] trailing = Small().Concat(new byte[] { 0x00 }).ToArray();
            // Puts the outer length in long form (0x81 LL) even though it is under 128, so that
            // length is not minimal.
            byte[] nonMinimal = new byte[] { 0x30, 0x81 }.Concat(Small().Skip(1)).ToArray();
            byte[] otherAlg = Small();
            // Index 14 is the last byte of the rsaEncryption OID in the layout above, and here it
            // is changed from 01 to 0B.
            otherAlg[14] = 0x0B;
            byte[] negative = Small();
            // Length-4 is the modulus value byte. Setting it to 0x81 sets its high bit, so that
            // INTEGER reads as negative.
            negative[negative.Length - 4] = 0x81;
            var cases = new[] {
                new { Spki = trailing, Message = "trailing bytes after SPKI" },
                new { Spki = nonMinimal, Message = "non-minimal length" },
                new { Spki = otherAlg, Message = "not rsaEncryption" },
                new { Spki = negative, Message = "negative INTEGER" } };
            byte[] n, e;
            foreach (var c in cases)
                Assert.Equal(c.Message, Assert.Throws<InvalidDataException>(() => Spki.Parse(c.Spki, out n, out e)).Message);
        }
    }
}
