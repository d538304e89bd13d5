/*
 * Starts from one valid request and checks that Request.FromFields returns its fields. Each
 * failing case changes a single piece of that request with Replace and expects a BadRequest
 * carrying a specific Reason.
 */
using Xunit;

namespace Quavito.PcAuth.Tests
{
    public class RequestTests
    {
        const string Bh = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
        const string Valid = "{\"v\":1,\"op\":\"check\",\"t\":\"2026-12-14T09:30Z\",\"n\":\"abcdefghij_klmnopqrs-t\",\"bh\":\"" + Bh + "\"}";

        static ParsedRequest Parse(string json)
        {
            // Parses with the host's own message size limit, Config.MaxMessageBytes.
            return Request.FromFields(JsonReader.ParseFlatObject(json, Config.MaxMessageBytes));
        }

        [Fact]
        public void ValidRequestGivesItsFields()
        {
            ParsedRequest r = Parse(Valid);
            Assert.Equal("check", r.Op);
            Assert.Equal("2026-12-14T09:30Z", r.T);
            Assert.Equal("abcdefghij_klmnopqrs-t", r.N);
            Assert.Equal(Bh, r.Bh);
        }

        /// <summary>
        /// The first case drops bh, leaving four fields. Renaming bh keeps five fields, so it
        /// reports MISSING_BH instead. The nonce goes from 22 to 20 characters, and the hex body
        /// hash must be lowercase.
        /// </summary>
        [Theory]
        [InlineData(",\"bh\":\"" + Bh + "\"", "", "FIELD_COUNT")]
        [InlineData("\"bh\"", "\"bx\"", "MISSING_BH")]
        [InlineData("\"v\":1", "\"v\":2", "BAD_VERSION")]
        [InlineData("\"op\":\"check\"", "\"op\":1", "TYPE_OP")]
        [InlineData("\"op\":\"check\"", "\"op\":\"sign\"", "BAD_OP")]
        [InlineData("2026-12-14", "2026-13-14", "BAD_TIME")]
        [InlineData("_klmnopqrs-t", "_klmnopqrs", "BAD_NONCE")]
        [InlineData("abcdef\"}", "ABCDEF\"}", "BAD_BODYHASH")]
        public void InvalidRequestIsRefused(string from, string to, string reason)
        {
            Assert.Equal(reason, Assert.Throws<BadRequest>(() => Parse(Valid.Replace(from, to))).Reason);
        }
    }
}
