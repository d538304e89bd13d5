/*
 * Picks a role from the first argument and checks incoming request objects. Main starts the
 * native-messaging host, the service, the setup screen, or install or uninstall; bad setup
 * arguments lead to the usage text with exit code 2, and any uncaught exception leads to exit code
 * 1. Request.FromFields takes a JSON object that has already been parsed and either returns a
 * ParsedRequest or throws BadRequest with a short reason code that names the first failed check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;

namespace Quavito.PcAuth
{
    // ---------------------------------------------------------------- Program
    // pcauth.exe entry point.
    //
    //   pcauth.exe chrome-extension://<id>/                      NM host
    //   pcauth.exe service [--console]                           service
    //   pcauth.exe install [--allow-origin <origin>]... [--ui]   install
    //   pcauth.exe uninstall [--quiet]                           uninstall
    //   pcauth.exe                                               setup screen
    //
    // Role selection is argv[0]; unparsable install/uninstall argv prints usage.
    internal static class Program
    {
        static int Main(string[] args)
        {
            try
            {
                // The origin test is an ordinal prefix match on args[0] alone, made before the
                // other roles are tried.
                if (args.Length > 0 && args[0].StartsWith("chrome-extension://", StringComparison.Ordinal))
                    return HostRole.Run(args[0]);
                if (args.Length > 0 && args[0] == "service")
                    return ServiceRole.Run(args);
                // No args = the setup window.
                if (args.Length == 0) return SetupUi.Welcome();
                if (args[0] == "install" || args[0] == "uninstall")
                {
                    SetupOptions opts;
                    // A SetupError from parsing is reported only as usage text; any other
                    // exception goes to the outer handler.
                    try { opts = SetupOptions.Parse(args); }
                    catch (SetupError) { return Usage(); }
                    return args[0] == "install" ? Setup.Install(opts) : Setup.Uninstall(opts);
                }
                return Usage();
            }
            catch (Exception e)
            {
                // Only the exception type and Json.HResult(e) are printed, not the message or the
                // stack.
                Console.Error.WriteLine("EXCEPTION " + e.GetType().FullName + " " + Json.HResult(e));
                return 1;
            }
        }

        static int Usage()
        {
            Console.Error.WriteLine("usage: pcauth <chrome-extension://.../> | service [--console] | install [--allow-origin <origin>]... [--ui] | uninstall [--quiet] | (no args = setup screen)");
            return 2;
        }

        /// <summary>
        /// Writes one JSON document per line and flushes it so that a reader of stdout receives it
        /// at once; the exit code is always 0.
        /// </summary>
        static int Out(JsonObj j)
        {
            Console.Out.WriteLine(j.ToString());
            Console.Out.Flush();
            return 0;
        }

        static JsonObj Info()
        {
            return new JsonObj()
                .B("ok", true)
                .S("build", Config.BuildKind)
                .S("hostVer", Config.HostVersion)
                .S("pipe", Config.PipeName())
                .S("keyName", Config.KeyName())
                .S("clr", Environment.Version.ToString())
                .B("is64", Environment.Is64BitProcess);
        }

    }

    // ------------------------------------------------------------- Request parsing
    internal sealed class ParsedRequest
    {
        public string Op;
        public string T;
        public string N;
        public string Bh;
    }

    internal static class Request
    {
        static readonly string[] Ops = { "check", "consent", "apply", "link", "remove", "cancel", "portal", "pay" };
        /// <summary>
        /// \A and \z anchor the whole string, so unlike $ they do not match a trailing newline; t
        /// has minute precision and a literal Z.
        /// </summary>
        static readonly Regex TimeRe = new Regex(@"\A[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}Z\z", RegexOptions.CultureInvariant);
        static readonly Regex NonceRe = new Regex(@"\A[A-Za-z0-9_-]{22}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// The body hash must be 64 hex digits in lower case; upper case fails as BAD_BODYHASH.
        /// </summary>
        static readonly Regex BhRe = new Regex(@"\A[0-9a-f]{64}\z", RegexOptions.CultureInvariant);
        static readonly Regex OpRe = new Regex(@"\A[a-z]{1,16}\z", RegexOptions.CultureInvariant);

        public static ParsedRequest FromFields(Dictionary<string, JValue> f)
        {
            // Exactly five entries are required, so an extra key fails here even when every
            // required key is present; the checks then run in order: missing key, version, types,
            // then the op, time, nonce and body-hash formats.
            if (f.Count != 5) throw new BadRequest("FIELD_COUNT");
            RequireKeys(f, "v", "op", "t", "n", "bh");
            JValue v = f["v"];
            // v must be a JSON number equal to 1; the string "1" fails as BAD_VERSION.
            if (v.Kind != JKind.Number || v.Number != 1) throw new BadRequest("BAD_VERSION");
            string op = AsString(f, "op");
            string t = AsString(f, "t");
            string n = AsString(f, "n");
            string bh = AsString(f, "bh");
            // The regex checks the shape and the Ops list checks the value, so a well-formed op
            // that is not in the list still fails with BAD_OP.
            if (!OpRe.IsMatch(op) || Array.IndexOf(Ops, op) < 0) throw new BadRequest("BAD_OP");
            // The regex accepts any digits in each position, and ValidUtc rejects impossible
            // values such as month 13 or minute 61.
            if (!TimeRe.IsMatch(t) || !ValidUtc(t)) throw new BadRequest("BAD_TIME");
            if (!NonceRe.IsMatch(n)) throw new BadRequest("BAD_NONCE");
            if (!BhRe.IsMatch(bh)) throw new BadRequest("BAD_BODYHASH");
            ParsedRequest r = new ParsedRequest();
            r.Op = op; r.T = t; r.N = n; r.Bh = bh;
            return r;
        }

        static void RequireKeys(Dictionary<string, JValue> f, params string[] keys)
        {
            // Reason codes name the missing key in upper case, for example MISSING_BH.
            foreach (string k in keys)
                if (!f.ContainsKey(k)) throw new BadRequest("MISSING_" + k.ToUpperInvariant());
        }
        static string AsString(Dictionary<string, JValue> f, string key)
        {
            JValue v = f[key];
            // Presence has already been checked, so only the type can fail here, giving codes such
            // as TYPE_OP.
            if (v.Kind != JKind.String) throw new BadRequest("TYPE_" + key.ToUpperInvariant());
            return v.Text;
        }
        static bool ValidUtc(string t)
        {
            DateTime dt;
            return DateTime.TryParseExact(t, "yyyy'-'MM'-'dd'T'HH':'mm'Z'",
                CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dt);
        }
    }

    internal sealed class BadRequest : Exception
    {
        public readonly string Reason;
        public BadRequest(string reason) : base(reason) { Reason = reason; }
    }
}
