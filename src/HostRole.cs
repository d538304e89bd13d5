/*
 * Relays one browser request to the local service and one reply back. Run reads a single
 * length-prefixed frame from stdin, decodes it as strict UTF-8, parses it as a flat JSON object
 * and validates it with Request.FromFields, so malformed input is answered locally with
 * BAD_REQUEST. A valid request is re-serialized with only v, op, t, n and bh and passed to
 * AskService, which connects to the named pipe, checks the server process id and does one write
 * and one read. The service reply is copied to stdout, and SERVICE_DOWN is sent when that exchange
 * yields nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Quavito.PcAuth
{
    /// <summary>Native Messaging relay. The host holds no keys.</summary>
    internal static class HostRole
    {
        /// <summary>
        /// Returns 0 on every path, errors included; the outcome reaches the browser only as the
        /// JSON reply and reaches the log only as a result kind.
        /// </summary>
        public static int Run(string origin)
        {
            var log = Log.ForRole("host");
            var stdin = Console.OpenStandardInput();
            var stdout = Console.OpenStandardOutput();

            byte[] body;
            try { body = ReadNm(stdin); }
            catch (InvalidDataException)
            {
                Reply(stdout, Error("BAD_REQUEST"));
                log.Write("host", null, "BAD_REQUEST");
                return 0;
            }
            // A null body means stdin closed before any header byte arrived, so nothing is written
            // back.
            if (body == null) { log.Write("host", null, "no_message"); return 0; }

            // Parse & validate in the host too, so front failures need no round-trip.
            ParsedRequest req;
            Dictionary<string, JValue> f;
            try
            {
                string text = Utf8Strict(body);    // invalid UTF-8 -> BAD_REQUEST, not SERVICE_DOWN
                f = JsonReader.ParseFlatObject(text, Config.MaxMessageBytes);
                req = Request.FromFields(f);
            }
            catch (JsonParseError) { Reply(stdout, Error("BAD_REQUEST")); log.Write("host", null, "BAD_REQUEST"); return 0; }
            catch (BadRequest)     { Reply(stdout, Error("BAD_REQUEST")); log.Write("host", null, "BAD_REQUEST"); return 0; }
            catch (DecoderFallbackException) { Reply(stdout, Error("BAD_REQUEST")); log.Write("host", null, "BAD_REQUEST"); return 0; }

            // Forward the raw fields, not the parsed op (a rolling upgrade can skew versions).
            var forward = Encoding.UTF8.GetBytes(
                new JsonObj().N("v", 1).S("op", req.Op).S("t", req.T).S("n", req.N).S("bh", req.Bh).ToString());

            byte[] reply = AskService(forward);
            if (reply == null)
            {
                Reply(stdout, Error("SERVICE_DOWN"));
                log.Write("host", req.Op, "SERVICE_DOWN");
                return 0;
            }
            // The service reply is passed through byte for byte; it is neither parsed nor
            // size-checked here.
            Reply(stdout, reply);
            log.Write("host", req.Op, "relayed");
            return 0;
        }

        /// <summary>Connect, verify SERVER PID = expected, exchange once. null on any failure.</summary>
        private static byte[] AskService(byte[] forward)
        {
            uint serverPid;
            int expected = ServiceLocator.ExpectedServerPid();   // host-side verification — not optional
            if (expected <= 0) return null;                      // fail closed in EVERY build kind
            using (var pipe = Pipe.Connect(Config.PipeName(), out serverPid, 5000))
            {
                if (pipe == null) return null;
                // The connection is dropped unanswered when the process id reported for the pipe's
                // server differs from the expected one, and the caller then reports SERVICE_DOWN.
                if ((int)serverPid != expected) return null;
                try
                {
                    // Exactly one message goes each way per connection; only IOException and
                    // InvalidDataException are turned into null, and other exceptions leave the
                    // method.
                    Pipe.WriteMessage(pipe, forward);
                    return Pipe.ReadMessage(pipe);
                }
                catch (IOException) { return null; }
                catch (InvalidDataException) { return null; }
            }
        }

        // ---- native messaging framing (host <-> browser) ----

        private static byte[] ReadNm(Stream s)
        {
            // Frame layout is a 4-byte little-endian length followed by that many bytes. Example:
            // header 10 00 00 00 gives len 16, and 16 body bytes are then read.
            var hdr = new byte[4];
            int r = ReadFully(s, hdr, 4);
            if (r == 0) return null;                      // normal close
            if (r < 4) throw new InvalidDataException("header_truncated");  // half a frame = protocol error
            long len = hdr[0] | ((long)hdr[1] << 8) | ((long)hdr[2] << 16) | ((long)hdr[3] << 24);
            // len is built from unsigned bytes, so it can't be negative; anything above
            // MaxMessageBytes (4096) is rejected before allocating, e.g. header 01 10 00 00 gives
            // 4097.
            if (len < 0 || len > Config.MaxMessageBytes) throw new InvalidDataException("too_large");
            var body = new byte[(int)len];
            int r2 = ReadFully(s, body, (int)len);
            if (r2 < len) throw new InvalidDataException("body_truncated");
            return body;
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked; it returns less than count
        /// only when Read reports the end of the stream with 0.
        /// </summary>
        private static int ReadFully(Stream s, byte[] buf, int count)
        {
            int off = 0;
            while (off < count)
            {
                int n = s.Read(buf, off, count - off);
                if (n <= 0) break;
                off += n;
            }
            return off;
        }

        /// <summary>Invalid UTF-8 must not be parsed with substituted characters.</summary>
        private static string Utf8Strict(byte[] b)
        {
            // throwOnInvalidBytes=true makes GetString throw DecoderFallbackException, which Run
            // maps to BAD_REQUEST.
            var strict = new UTF8Encoding(false, true);
            return strict.GetString(b);
        }

        private static void Reply(Stream stdout, byte[] body)
        {
            // Writes the same little-endian 4-byte length that ReadNm expects, then the body, and
            // flushes so the frame is not left buffered.
            var hdr = new byte[4];
            hdr[0] = (byte)(body.Length & 0xff);
            hdr[1] = (byte)((body.Length >> 8) & 0xff);
            hdr[2] = (byte)((body.Length >> 16) & 0xff);
            hdr[3] = (byte)((body.Length >> 24) & 0xff);
            stdout.Write(hdr, 0, 4);
            stdout.Write(body, 0, body.Length);
            stdout.Flush();
        }

        private static byte[] Error(string code)
        {
            // Error replies always have the shape {"ok":false,"error":code,"hostVer":...}; for
            // example, Error("SERVICE_DOWN") yields
            // {"ok":false,"error":"SERVICE_DOWN","hostVer":"0.3.3"}.
            return Encoding.UTF8.GetBytes(new JsonObj().B("ok", false).S("error", code).S("hostVer", Config.HostVersion).ToString());
        }
    }
}
