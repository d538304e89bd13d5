using Xunit;

namespace Quavito.PcAuth.Tests
{
    public class JsonTests
    {
        [Theory]
        [InlineData("{\"a\":1,\"a\":2}")]
        [InlineData("{\"a\":[1]}")]
        [InlineData("{\"a\":1,}")]
        [InlineData("{\"a\":1} x")]
        [InlineData("{\"a\":\"x\u0001\"}")]
        [InlineData("{\"a\":01}")]
        [InlineData("{\"a\":1.}")]
        [InlineData("{\"a\":nulL}")]
        public void MalformedObjectIsRefused(string json)
        {
            Assert.Throws<JsonParseError>(() => JsonReader.ParseFlatObject(json, 100));
        }

        [Fact]
        public void InputOverMaxCharsIsRefused()
        {
            // "{}  " is 4 characters against a limit of 3, so it is refused even though only
            // whitespace lies past the limit.
            Assert.Throws<JsonParseError>(() => JsonReader.ParseFlatObject("{}  ", 3));
        }

        [Fact]
        public void UnicodeEscapeDecodes()
        {
            Assert.Equal("\u00e9", JsonReader.ParseFlatObject("{\"a\":\"\\u00E9\"}", 100)["a"].Text);
        }

        [Fact]
        public void WriterEscapesReadBackTheSame()
        {
            const string v = "q\"b\\n\nü";
            // The value mixes a quote, a backslash, a literal backslash-n, a real newline and a
            // non-ASCII letter, so each escape the writer makes must decode back to the same
            // character.
            Assert.Equal(v, JsonReader.ParseFlatObject(new JsonObj().S("k", v).ToString(), 100)["k"].Text);
        }
    }
}
