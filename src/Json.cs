/*
 * Provides the JSON used on both sides of the relay without external libraries. JsonObj appends
 * keys and escaped values into one StringBuilder and adds the closing brace only when ToString is
 * called. Json.Str escapes every string it writes down to printable ASCII. JsonReader is a
 * hand-written reader limited to one flat object whose values are strings, numbers, booleans or
 * null, which it returns as JValue entries in an ordinal dictionary. Syntax errors, nesting,
 * duplicate keys and leftover text all surface as JsonParseError, which the host maps to
 * BAD_REQUEST.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Quavito.PcAuth
{
    /// <summary>Minimal JSON writer (no external deps).</summary>
    internal sealed class JsonObj
    {
        private readonly StringBuilder sb = new StringBuilder();
        /// <summary>
        /// first suppresses the comma before the opening key; every later Key call prefixes one.
        /// </summary>
        private bool first = true;
        public JsonObj() { sb.Append('{'); }

        /// <summary>
        /// Keys are not checked for duplicates; writing the same key twice emits both members.
        /// </summary>
        private void Key(string k)
        {
            if (!first) sb.Append(',');
            first = false;
            sb.Append(Json.Str(k)).Append(':');
        }
        /// <summary>
        /// A null value is written as the JSON literal null rather than as an empty string, so
        /// callers can pass optional fields unchanged.
        /// </summary>
        public JsonObj S(string k, string v) { Key(k); sb.Append(v == null ? "null" : Json.Str(v)); return this; }
        public JsonObj B(string k, bool v) { Key(k); sb.Append(v ? "true" : "false"); return this; }
        public JsonObj N(string k, long v) { Key(k); sb.Append(v.ToString(CultureInfo.InvariantCulture)); return this; }
        /// <summary>
        /// rawJson is appended without escaping or checks, so the caller must pass a complete JSON
        /// value, as Describe does with a nested JsonObj's ToString.
        /// </summary>
        public JsonObj Raw(string k, string rawJson) { Key(k); sb.Append(rawJson); return this; }
        /// <summary>
        /// Appends the closing brace to a new string and leaves the builder open, so ToString can
        /// be called more than once and further keys can still be added afterwards.
        /// </summary>
        public override string ToString() { return sb.ToString() + "}"; }
    }

    internal static class Json
    {
        public static string Str(string s)
        {
            var b = new StringBuilder(s.Length + 2);
            b.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    default:
                        if (c < 0x20 || c > 0x7e) b.Append("\\u").Append(((int)c).ToString("x4"));
                        else b.Append(c);
                        break;
                }
            }
            b.Append('"');
            return b.ToString();
        }

        /// <summary>
        /// Lowercase, two digits per byte: { 0x0A, 0xFF } becomes "0aff".
        /// </summary>
        public static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>HRESULT as #08x everywhere.</summary>
        public static string HResult(Exception e)
            { return "0x" + e.HResult.ToString("X8", CultureInfo.InvariantCulture); }
    }

    /// <summary>Strict single-level flat JSON object parser (.NET 4.6 has no System.Text.Json).</summary>
    internal sealed class JsonParseError : Exception
    {
        public JsonParseError(string message) : base(message) { }
    }

    internal enum JKind { String, Number, Bool, Null }

    /// <summary>
    /// A tagged value: only the field matching Kind is meaningful, and the others keep 0, null or
    /// false from the private constructor, so readers must check Kind first.
    /// </summary>
    internal sealed class JValue
    {
        public readonly JKind Kind;
        public readonly string Text;     // String
        public readonly double Number;   // Number
        public readonly bool Bool;       // Bool
        private JValue(JKind kind, string text, double number, bool b)
        {
            Kind = kind; Text = text; Number = number; Bool = b;
        }
        public static JValue Of(string s) { return new JValue(JKind.String, s, 0, false); }
        public static JValue Of(double n) { return new JValue(JKind.Number, null, n, false); }
        public static JValue Of(bool b) { return new JValue(JKind.Bool, null, 0, b); }
        /// <summary>
        /// One shared instance stands for every JSON null.
        /// </summary>
        public static readonly JValue NullValue = new JValue(JKind.Null, null, 0, false);
    }

    /// <summary>
    /// Closed-world JSON reader: a single level of object only; nested objects/arrays are
    /// rejected with JsonParseError. Any syntax error also surfaces as JsonParseError.
    /// </summary>
    internal static class JsonReader
    {
        /// <summary>
        /// maxChars bounds the UTF-16 length of the decoded text, not its byte count. Whitespace is
        /// allowed around the object, but anything else after the closing brace fails, e.g. "{}x"
        /// and "{} {}".
        /// </summary>
        public static Dictionary<string, JValue> ParseFlatObject(string text, int maxChars)
        {
            if (text == null) throw new JsonParseError("null input");
            if (text.Length > maxChars) throw new JsonParseError("too long");
            int p = 0;
            SkipWs(text, ref p);
            var obj = ReadObject(text, ref p);
            SkipWs(text, ref p);
            if (p != text.Length) throw new JsonParseError("trailing bytes after object");
            return obj;
        }

        private static Dictionary<string, JValue> ReadObject(string s, ref int p)
        {
            Expect(s, ref p, '{');
            // Ordinal comparison makes keys case-sensitive: "op" and "Op" are distinct keys, not
            // duplicates.
            var dict = new Dictionary<string, JValue>(StringComparer.Ordinal);
            SkipWs(s, ref p);
            // An empty object is accepted only when the closing brace directly follows the opening
            // one, with optional whitespace between. A trailing comma, as in {"a":1,}, fails at
            // the key-string check on the next pass.
            if (Peek(s, p) == '}') { p++; return dict; }
            while (true)
            {
                SkipWs(s, ref p);
                if (Peek(s, p) != '"') throw new JsonParseError("expected key string");
                string key = ReadString(s, ref p);
                SkipWs(s, ref p);
                Expect(s, ref p, ':');
                SkipWs(s, ref p);
                JValue val = ReadValue(s, ref p);
                // The duplicate test runs after the value is parsed, so a bad value under a
                // repeated key reports the value error first.
                if (dict.ContainsKey(key)) throw new JsonParseError("duplicate key");
                dict.Add(key, val);
                SkipWs(s, ref p);
                // Next throws at end of input, so an unclosed object like {"a":1 ends with
                // "unexpected end".
                char c = Next(s, ref p);
                if (c == '}') break;
                if (c != ',') throw new JsonParseError("expected , or }");
            }
            return dict;
        }

        private static JValue ReadValue(string s, ref int p)
        {
            // Dispatches on the first character only; at end of input Peek returns '\0', which
            // falls through to "unexpected value".
            char c = Peek(s, p);
            if (c == '"') return JValue.Of(ReadString(s, ref p));
            if (c == '-' || (c >= '0' && c <= '9')) return JValue.Of(ReadNumber(s, ref p));
            if (c == 't') { ReadLiteral(s, ref p, "true"); return JValue.Of(true); }
            if (c == 'f') { ReadLiteral(s, ref p, "false"); return JValue.Of(false); }
            if (c == 'n') { ReadLiteral(s, ref p, "null"); return JValue.NullValue; }
            if (c == '{' || c == '[') throw new JsonParseError("nested value not allowed");
            throw new JsonParseError("unexpected value");
        }

        private static string ReadString(string s, ref int p)
        {
            Expect(s, ref p, '"');
            var sb = new StringBuilder();
            while (true)
            {
                if (p >= s.Length) throw new JsonParseError("unterminated string");
                char c = s[p++];
                if (c == '"') break;
                if (c == '\\')
                {
                    if (p >= s.Length) throw new JsonParseError("bad escape");
                    char e = s[p++];
                    switch (e)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u': sb.Append(ReadHex4(s, ref p)); break;
                        default: throw new JsonParseError("bad escape char");
                    }
                }
                else
                {
                    if (c < 0x20) throw new JsonParseError("raw control char in string");
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        private static char ReadHex4(string s, ref int p)
        {
            // Needs four characters left and accepts hex digits of either case, so "00E9" and
            // "00e9" both give 'é'.
            if (p + 4 > s.Length) throw new JsonParseError("bad \\u");
            int v = 0;
            for (int i = 0; i < 4; i++)
            {
                char c = s[p++];
                v <<= 4;
                if (c >= '0' && c <= '9') v |= c - '0';
                else if (c >= 'a' && c <= 'f') v |= c - 'a' + 10;
                else if (c >= 'A' && c <= 'F') v |= c - 'A' + 10;
                else throw new JsonParseError("bad hex in \\u");
            }
            return (char)v;
        }

        /// <summary>
        /// Scans the JSON number grammar first and only then parses the scanned span with the
        /// invariant culture. A leading zero ends the integer part, so "01" yields 0 and leaves the
        /// '1' for ReadObject, which fails with "expected , or }". The inputs "1.", "-" and "1e"
        /// fail here.
        /// </summary>
        private static double ReadNumber(string s, ref int p)
        {
            int start = p;
            if (Peek(s, p) == '-') p++;
            if (Peek(s, p) == '0') p++;
            else if (Peek(s, p) >= '1' && Peek(s, p) <= '9') { while (IsDigit(Peek(s, p))) p++; }
            else throw new JsonParseError("bad number");
            if (Peek(s, p) == '.')
            {
                p++;
                if (!IsDigit(Peek(s, p))) throw new JsonParseError("bad fraction");
                while (IsDigit(Peek(s, p))) p++;
            }
            if (Peek(s, p) == 'e' || Peek(s, p) == 'E')
            {
                p++;
                if (Peek(s, p) == '+' || Peek(s, p) == '-') p++;
                if (!IsDigit(Peek(s, p))) throw new JsonParseError("bad exponent");
                while (IsDigit(Peek(s, p))) p++;
            }
            string sub = s.Substring(start, p - start);
            double d;
            if (!double.TryParse(sub, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d))
                throw new JsonParseError("number parse failed");
            // Results are doubles, so integers above 2^53 can lose precision.
            return d;
        }

        private static void ReadLiteral(string s, ref int p, string lit)
        {
            // Matches the whole literal case-sensitively. "nul" at the end of input fails here,
            // while "nullx" passes this check and fails later at the separator check.
            if (p + lit.Length > s.Length || s.Substring(p, lit.Length) != lit) throw new JsonParseError("bad literal");
            p += lit.Length;
        }

        /// <summary>
        /// Only the four JSON whitespace characters are skipped; any other Unicode space causes a
        /// parse error.
        /// </summary>
        private static void SkipWs(string s, ref int p)
        {
            while (p < s.Length && (s[p] == ' ' || s[p] == '\t' || s[p] == '\n' || s[p] == '\r')) p++;
        }
        private static bool IsDigit(char c) { return c >= '0' && c <= '9'; }
        /// <summary>
        /// The '\0' end marker matches none of the characters the callers look for, so end of input
        /// takes their error branch.
        /// </summary>
        private static char Peek(string s, int p) { return p < s.Length ? s[p] : '\0'; }
        private static char Next(string s, ref int p)
        {
            if (p >= s.Length) throw new JsonParseError("unexpected end");
            return s[p++];
        }
        private static void Expect(string s, ref int p, char c)
        {
            // Consumes exactly one expected character, or throws with a message naming it.
            if (p >= s.Length || s[p] != c) throw new JsonParseError("expected '" + c + "'");
            p++;
        }
    }
}
