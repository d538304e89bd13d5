/*
 * Test helper that starts the real host executable with given arguments and stdin bytes, then
 * returns its exit code, stdout bytes and stderr text. On Mono the executable is launched through
 * the mono command. Frame builds input with the host's own Pipe.WriteMessage, so these tests
 * depend on the framing that PipeTests checks.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Quavito.PcAuth.Tests
{
    /// <summary>Starts the built pcauth.exe as a browser or a shell would (through mono on Mono).</summary>
    internal static class PcauthProcess
    {
        public static int Run(string args, byte[] stdin, out byte[] stdout, out string stderr)
        {
            // The assembly that defines HostRole is the host executable itself, so this gives its
            // path.
            string exe = typeof(HostRole).Assembly.Location;
            // The Mono.Runtime type exists only when running on Mono.
            bool mono = Type.GetType("Mono.Runtime") != null;
            var psi = new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\" " + args : args);
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (var p = Process.Start(psi))
            {
                // Stderr is drained in the background before stdin is written and stdout is read,
                // so a child that fills its stderr pipe cannot stall while the test blocks on
                // stdout.
                var err = p.StandardError.ReadToEndAsync();
                p.StandardInput.BaseStream.Write(stdin, 0, stdin.Length);
                // Closing stdin gives the child end-of-stream, which the host needs before it can
                // finish and close stdout.
                p.StandardInput.Close();
                var o = new MemoryStream();
                p.StandardOutput.BaseStream.CopyTo(o);
                p.WaitForExit();
                stdout = o.ToArray();
                stderr = err.Result;
                return p.ExitCode;
            }
        }

        /// <summary>A 4-byte little-endian length, then the body.</summary>
        public static byte[] Frame(byte[] body)
        {
            var s = new MemoryStream();
            Pipe.WriteMessage(s, body);
            return s.ToArray();
        }
    }
}
