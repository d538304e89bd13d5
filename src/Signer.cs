/*
 * Checks and signs the fixed-format text built from a parsed request, and verifies signatures
 * against an encoded public key. BuildText joins the fields with '|'. SignChecked runs Check over
 * the ASCII bytes and signs with RSA PKCS#1 v1.5 over SHA-256 only when Check returns null. Verify
 * rebuilds the key through Spki.Parse and checks with the same scheme.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Quavito.PcAuth {
  /// <summary>署名テキストの形。
  ///
  /// BuildText は ParsedRequest を直列化するだけで、形を確かめるのは Check。</summary>
  static class Signer {
    /// <summary>
    /// Upper limit on the signed text in bytes; Check refuses anything longer before the regex
    /// runs.
    /// </summary>
    public const int MaxBytes = 256;

    /// <summary>
    /// Four hyphen-separated groups of four upper-case letters or digits, the layout that Spki.PcId
    /// produces.
    /// </summary>
    private const string PcIdPart =
        "[0-9A-HJKMNP-TV-Z]{4}-[0-9A-HJKMNP-TV-Z]{4}-[0-9A-HJKMNP-TV-Z]{4}-[0-9A-HJKMNP-TV-Z]{4}";

    public static string BuildText(ParsedRequest r, string pcId) {
      return "quavito-pcauth-v1|" + r.Op + "|" + r.T + "|" + r.N + "|" + pcId + "|" + r.Bh;
    }

    // $ は「行の末の改行」まで許してしまう .NET の既定を避けるため文字列全体に \z。
    private static readonly Regex Shape = new Regex(
        @"\Aquavito-pcauth-v1\|([a-z]{1,16})\|([0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}Z)\|([A-Za-z0-9_-]{22})\|("
        + PcIdPart + @")\|([0-9a-f]{64})\z",
        RegexOptions.CultureInvariant);

    private static readonly string[] Ops =
        { "check", "consent", "apply", "link", "remove", "cancel", "portal", "pay" };

    public static string Check(byte[] raw, string ownPcId) {
      if (raw == null || raw.Length == 0) return "EMPTY";
      if (raw.Length > MaxBytes) return "TOO_LONG";
      for (var i = 0; i < raw.Length; i++) {
        // Spaces and control bytes fail here, so a text with a trailing newline is refused before
        // the regex runs.
        if (raw[i] < 0x21 || raw[i] > 0x7e) return "NOT_PRINTABLE_ASCII";
      }
      var s = Encoding.ASCII.GetString(raw);
      var m = Shape.Match(s);
      if (!m.Success) return "BAD_SHAPE";
      // The regex only limits the op to 1–16 lower-case letters; it must also be one of the listed
      // names.
      if (Array.IndexOf(Ops, m.Groups[1].Value) < 0) return "BAD_OP";
      DateTime when;
      // The regex only fixes the digit counts; the exact parse also rejects impossible values such
      // as month 13 or hour 25.
      if (!DateTime.TryParseExact(m.Groups[2].Value, "yyyy'-'MM'-'dd'T'HH':'mm'Z'",
              System.Globalization.CultureInfo.InvariantCulture,
              System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
              out when)) return "BAD_TIME";
      // A null ownPcId skips the PC number comparison; otherwise the fourth group must match
      // exactly, case included.
      if (ownPcId != null && !string.Equals(m.Groups[4].Value, ownPcId, StringComparison.Ordinal)) {
        return "PCID_MISMATCH";
      }
      return null;
    }

    /// <summary>署名する前に確かめ、通った物だけに署名する。
    /// 通らなければ null を返し、reason に理由を入れる。</summary>
    public static byte[] SignChecked(CngKey key, string text, string ownPcId, out string reason) {
      // Characters outside ASCII become '?' when encoded, and Shape never matches '?', so such
      // text ends as BAD_SHAPE instead of being signed.
      var raw = Encoding.ASCII.GetBytes(text);
      reason = Check(raw, ownPcId);
      if (reason != null) return null;
      using (var rsa = new RSACng(key)) {
        return rsa.SignData(raw, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
      }
    }

    /// <summary>SPKI の公開鍵で署名を確かめる。</summary>
    public static bool Verify(byte[] spki, byte[] raw, byte[] sig) {
      byte[] n, e;
      // Parse throws InvalidDataException for any SPKI outside the expected layout, so a malformed
      // key surfaces as an exception rather than as false.
      Spki.Parse(spki, out n, out e);
      var p = new RSAParameters();
      p.Modulus = n; p.Exponent = e;
      using (var rsa = new RSACng()) {
        rsa.ImportParameters(p);
        return rsa.VerifyData(raw, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
      }
    }
  }
}
