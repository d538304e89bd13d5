/*
 * Encodes an RSA public key as DER SubjectPublicKeyInfo, decodes such bytes back to modulus and
 * exponent, and derives the PC number from them. FromRsaParameters nests the values through
 * Integer, Length, Tlv and Concat. Parse walks the same layout with ReadTag and
 * ReadUnsignedInteger and rejects any deviation, including non-minimal lengths and integers. PcId
 * hashes the whole encoding, so the number depends on every byte FromRsaParameters emits.
 */
using System;
using System.Security.Cryptography;

namespace Quavito.PcAuth {
  /// <summary>公開鍵の形。
  ///
  /// RSA の公開鍵を SubjectPublicKeyInfo（DER）にし、またほどく。
  /// PcId の計算もここで行う。</summary>
  static class Spki {
    // SEQUENCE{ rsaEncryption, NULL }
    private static readonly byte[] RsaAlgId = new byte[] {
      48,13,6,9,42,134,72,134,247,13,1,1,1,5,0
    };

    /// <summary>
    /// Inputs are unsigned big-endian and Integer trims and sign-pads them, so extra leading zeros
    /// in modulus or exponent do not change the output or the PC number.
    /// </summary>
    public static byte[] FromRsaParameters(byte[] modulus, byte[] exponent) {
      if (modulus == null || modulus.Length == 0) throw new ArgumentException("modulus is empty");
      if (exponent == null || exponent.Length == 0) throw new ArgumentException("exponent is empty");
      var rsaPub = Tlv(0x30, Concat(Integer(modulus), Integer(exponent)));
      var bitString = Tlv(0x03, Concat(new byte[] { 0x00 }, rsaPub));
      return Tlv(0x30, Concat(RsaAlgId, bitString));
    }

    /// <summary>
    /// Crockford base-32 alphabet of 32 symbols with no I, L, O or U; a 5-bit value is used
    /// directly as the index.
    /// </summary>
    private const string Crockford = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>符号なしの整数を DER の INTEGER にする。先頭のゼロは詰め、
    /// 先頭が負にならないよう、必要なら 0x00 を足す。</summary>
    public static byte[] Integer(byte[] unsignedBigEndian) {
      var i = 0;
      while (i < unsignedBigEndian.Length - 1 && unsignedBigEndian[i] == 0) i++;
      var vlen = unsignedBigEndian.Length - i;
      var padToPositive = (unsignedBigEndian[i] & 0x80) != 0;
      var v = new byte[vlen + (padToPositive ? 1 : 0)];
      Buffer.BlockCopy(unsignedBigEndian, i, v, padToPositive ? 1 : 0, vlen);
      return Tlv(0x02, v);
    }

    /// <summary>DER の長さ。128 未満の値はそのまま一バイト、128 以上はロング形。</summary>
    public static byte[] Length(int n) {
      if (n < 0) throw new ArgumentOutOfRangeException("n");
      // Example: 300 needs two octets, giving 0x82, 0x01, 0x2C; 127 stays 0x7F, and 128 becomes
      // 0x81, 0x80.
      if (n < 128) return new byte[] { (byte)n };
      var octets = 0;
      for (var v = n; v > 0; v >>= 8) octets++;
      var o = new byte[1 + octets];
      o[0] = (byte)(0x80 | octets);
      for (var i = 0; i < octets; i++) o[octets - i] = (byte)((n >> (8 * i)) & 0xff);
      return o;
    }

    /// <summary>
    /// Writes the tag byte, then the DER length of the value, then the value itself.
    /// </summary>
    private static byte[] Tlv(byte tag, byte[] value) {
      var len = Length(value.Length);
      var o = new byte[1 + len.Length + value.Length];
      o[0] = tag;
      Buffer.BlockCopy(len, 0, o, 1, len.Length);
      Buffer.BlockCopy(value, 0, o, 1 + len.Length, value.Length);
      return o;
    }

    private static byte[] Concat(byte[] a, byte[] b) {
      var o = new byte[a.Length + b.Length];
      Buffer.BlockCopy(a, 0, o, 0, a.Length);
      Buffer.BlockCopy(b, 0, o, a.Length, b.Length);
      return o;
    }

    /// <summary>SPKI を n, e にほどく。SPKI はこの形でしか受け取らない。</summary>
    public static void Parse(byte[] spki, out byte[] modulus, out byte[] exponent) {
      var p = 0;
      // ReadTag leaves p at the content start and returns the content end, so that end must equal
      // the input length.
      var end = ReadTag(spki, ref p, 0x30);
      if (end != spki.Length) throw new System.IO.InvalidDataException("trailing bytes after SPKI");
      // The algorithm identifier is compared byte for byte with RsaAlgId rather than parsed, so
      // any other algorithm or parameter encoding fails; each index is bounds-checked before it is
      // read.
      var algEnd = p + RsaAlgId.Length;
      for (var i = 0; i < RsaAlgId.Length; i++) {
        if (p + i >= spki.Length || spki[p + i] != RsaAlgId[i]) {
          throw new System.IO.InvalidDataException("not rsaEncryption");
        }
      }
      p = algEnd;
      var bsEnd = ReadTag(spki, ref p, 0x03);
      // The BIT STRING must end where the outer SEQUENCE ends and must hold at least the
      // unused-bits byte.
      if (bsEnd != end || p >= bsEnd) throw new System.IO.InvalidDataException("bad BIT STRING length");
      if (spki[p] != 0x00) throw new System.IO.InvalidDataException("unused bits must be 0");
      p += 1;
      // The inner SEQUENCE must fill the rest of the BIT STRING, and p must land on its end after
      // the two INTEGERs, so extra fields are refused.
      var keyEnd = ReadTag(spki, ref p, 0x30);
      if (keyEnd != bsEnd) throw new System.IO.InvalidDataException("bad RSAPublicKey length");
      modulus = ReadUnsignedInteger(spki, ref p);
      exponent = ReadUnsignedInteger(spki, ref p);
      if (p != keyEnd) throw new System.IO.InvalidDataException("trailing bytes in RSAPublicKey");
    }

    /// <summary>
    /// Checks the tag at p and reads the DER length, then returns the content's end offset with p
    /// moved to the content start.
    /// </summary>
    private static int ReadTag(byte[] d, ref int p, byte tag) {
      if (p >= d.Length || d[p] != tag) throw new System.IO.InvalidDataException("unexpected tag");
      p += 1;
      if (p >= d.Length) throw new System.IO.InvalidDataException("truncated");
      int len;
      var first = (int)d[p++];
      if (first < 0x80) {
        len = first;
      } else {
        var octets = first & 0x7f;
        // At most three length octets keep len below 2^24, so the shifts cannot overflow an int.
        if (octets == 0 || octets > 3) throw new System.IO.InvalidDataException("bad length form");
        if (d.Length - p < octets) throw new System.IO.InvalidDataException("truncated length");
        // DER minimal-length rules apply: no leading zero octet, and long form only for lengths of
        // 128 or more, so 81 05 is refused.
        if (d[p] == 0x00) throw new System.IO.InvalidDataException("non-minimal length");
        len = 0;
        for (var i = 0; i < octets; i++) len = (len << 8) | d[p++];
        if (len < 0x80) throw new System.IO.InvalidDataException("non-minimal length");
      }
      // Checked against the bytes remaining, so the returned end never lies past the array.
      if (len > d.Length - p) throw new System.IO.InvalidDataException("length beyond data");
      return p + len;
    }

    private static byte[] ReadUnsignedInteger(byte[] d, ref int p) {
      var end = ReadTag(d, ref p, 0x02);
      var len = end - p;
      if (len == 0) throw new System.IO.InvalidDataException("empty INTEGER");
      if ((d[p] & 0x80) != 0) throw new System.IO.InvalidDataException("negative INTEGER");
      // A leading 0x00 is allowed only when the next byte has its top bit set: 02 02 00 81 is
      // accepted, but 02 02 00 01 is refused.
      if (len > 1 && d[p] == 0x00 && (d[p + 1] & 0x80) == 0) {
        throw new System.IO.InvalidDataException("non-minimal INTEGER");
      }
      // That sign byte is dropped, so 02 02 00 81 yields {0x81} and 02 01 00 yields {0x00}; this
      // undoes the padding Integer adds.
      var start = (d[p] == 0x00 && len > 1) ? p + 1 : p;
      var o = new byte[end - start];
      Buffer.BlockCopy(d, start, o, 0, o.Length);
      p = end;
      return o;
    }

    /// <summary>PcId の作り。SHA-256 の先頭 10 バイトを Crockford 32 で。</summary>
    public static string PcId(byte[] spki) {
      byte[] d;
      using (var sha = SHA256.Create()) d = sha.ComputeHash(spki);
      var head = new byte[10];
      Buffer.BlockCopy(d, 0, head, 0, 10);
      var s = Base32Crockford(head);
      // 80 bits give exactly 16 characters, split into four groups of four, 19 characters with the
      // hyphens.
      return s.Substring(0, 4) + "-" + s.Substring(4, 4) + "-" + s.Substring(8, 4) + "-" + s.Substring(12, 4);
    }

    /// <summary>Crockford の 32 文字で書く。10 バイト（80 bit）だと 16 文字ちょうど。</summary>
    public static string Base32Crockford(byte[] data) {
      var o = new System.Text.StringBuilder();
      var buffer = 0;
      var bits = 0;
      foreach (var b in data) {
        buffer = (buffer << 8) | b;
        bits += 8;
        while (bits >= 5) {
          // Takes the top five of the pending bits, most significant first.
          o.Append(Crockford[(buffer >> (bits - 5)) & 31]);
          bits -= 5;
        }
        // Keeps only the leftover bits, so buffer stays small however long the input is.
        buffer &= (1 << bits) - 1;
      }
      // Remaining bits are padded with zeros on the right. Example: {0xFF} gives index 31 ('Z'),
      // then 7 shifted left by 2 gives 28 ('W'), so the result is ZW.
      if (bits > 0) o.Append(Crockford[(buffer << (5 - bits)) & 31]);
      return o.ToString();
    }

    public static bool SameBytes(byte[] a, byte[] b) {
      // Two nulls count as different; otherwise the lengths and every byte must match.
      if (a == null || b == null || a.Length != b.Length) return false;
      for (var i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
      return true;
    }
  }
}
