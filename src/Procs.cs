/*
 * Wraps Win32 process calls for finding, waiting on, terminating and starting processes, plus
 * helpers for comparing paths and quoting command lines. Processes are matched by full image path:
 * FindByImage enumerates every process, resolves each path through ImagePath and compares it with
 * SamePath, and WaitGoneOrKill repeats that scan while matching processes exit, then terminates
 * the ones left. Each native handle opened here is closed in the same method, so callers receive
 * only pids, paths or counts. StartDetached builds a command line in which Quote is expected to
 * have quoted each argument.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace Quavito.PcAuth
{
    internal static class Procs
    {
        const uint PROCESS_TERMINATE = 0x0001;
        const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        const uint SYNCHRONIZE = 0x00100000;
        const uint CREATE_NO_WINDOW = 0x08000000;
        const uint WAIT_OBJECT_0 = 0x00000000;

        /// <summary>
        /// Unicode layout marshals the string fields as UTF-16 for CreateProcessW; StartDetached
        /// sets only cb and leaves every other field zero or null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct STARTUPINFO
        {
            public int cb; public string lpReserved; public string lpDesktop; public string lpTitle;
            public int dwX; public int dwY; public int dwXSize; public int dwYSize;
            public int dwXCountChars; public int dwYCountChars; public int dwFillAttribute;
            public int dwFlags; public short wShowWindow; public short cbReserved2;
            public IntPtr lpReserved2; public IntPtr hStdInput; public IntPtr hStdOutput; public IntPtr hStdError;
        }
        [StructLayout(LayoutKind.Sequential)]
        struct PROCESS_INFORMATION { public IntPtr hProcess; public IntPtr hThread; public int dwProcessId; public int dwThreadId; }

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool QueryFullProcessImageNameW(IntPtr h, uint flags, StringBuilder buf, ref uint size);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool TerminateProcess(IntPtr h, uint code);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern uint WaitForSingleObject(IntPtr h, uint ms);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CreateProcessW(string app, StringBuilder cmd, IntPtr pa, IntPtr ta,
            bool inherit, uint flags, IntPtr env, string dir, ref STARTUPINFO si, out PROCESS_INFORMATION pi);

        public static bool IsAdmin()
        {
            using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }

        public static string SelfPath()
        {
            using (Process p = Process.GetCurrentProcess()) return Path.GetFullPath(p.MainModule.FileName);
        }
        public static int SelfPid() { using (Process p = Process.GetCurrentProcess()) return p.Id; }

        public static bool SamePath(string a, string b)
        {
            if (a == null || b == null) return false;
            // Trailing backslashes are trimmed and case is ignored, so "C:\App\" and "c:\app"
            // compare equal; null on either side is never equal.
            string fa = Path.GetFullPath(a).TrimEnd('\\');
            string fb = Path.GetFullPath(b).TrimEnd('\\');
            return string.Equals(fa, fb, StringComparison.OrdinalIgnoreCase);
        }
        public static bool IsUnder(string path, string dir)
        {
            string p = Path.GetFullPath(path);
            // The appended separator stops "C:\AppX\a.exe" from counting as under "C:\App", and it
            // also means a directory is not under itself.
            string d = Path.GetFullPath(dir).TrimEnd('\\') + "\\";
            return p.StartsWith(d, StringComparison.OrdinalIgnoreCase);
        }

        public static string ImagePath(int pid)
        {
            // Limited query rights are enough to read the image name; if the process cannot be
            // opened or queried the result is null, not an exception.
            IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return null;
            try
            {
                StringBuilder sb = new StringBuilder(1024);
                // n goes in as the buffer size in characters and comes back as the length written,
                // which ToString then uses to cut the result.
                uint n = (uint)sb.Capacity;
                if (!QueryFullProcessImageNameW(h, 0, sb, ref n)) return null;
                return sb.ToString(0, (int)n);
            }
            finally { CloseHandle(h); }
        }

        public static bool IsAlive(int pid)
        {
            if (pid <= 0) return false;
            // A pid that cannot be opened, whether it is gone or inaccessible, counts as not
            // alive.
            IntPtr h = OpenProcess(SYNCHRONIZE, false, pid);
            if (h == IntPtr.Zero) return false;
            // A zero timeout only polls: the handle is signaled once the process has exited, so
            // any result other than WAIT_OBJECT_0 is reported as running.
            try { return WaitForSingleObject(h, 0) != WAIT_OBJECT_0; }
            finally { CloseHandle(h); }
        }

        // All live pids whose image path is exactly `exePath`.
        public static List<int> FindByImage(string exePath)
        {
            // Enumerates every process; excludes self and the
            // system-idle/system pids; unreadable images skipped.
            List<int> hits = new List<int>();
            int self = SelfPid();
            // Each Process is disposed, and an exception while checking one process is swallowed
            // so that it cannot end the scan.
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    if (p.Id == self || p.Id == 0 || p.Id == 4) continue;
                    string img = ImagePath(p.Id);
                    if (img != null && SamePath(img, exePath)) hits.Add(p.Id);
                }
                catch (Exception) { }
                finally { p.Dispose(); }
            }
            return hits;
        }

        // True if pid is gone (or was never alive) within ms.
        public static bool WaitPidExit(int pid, int ms)
        {
            IntPtr h = OpenProcess(SYNCHRONIZE, false, pid);
            // A pid that cannot be opened for any reason, including missing rights, is reported as
            // exited.
            if (h == IntPtr.Zero) return true; // already gone
            // A negative ms is clamped to 0, which makes this a non-blocking check.
            try { return WaitForSingleObject(h, (uint)Math.Max(0, ms)) == WAIT_OBJECT_0; }
            finally { CloseHandle(h); }
        }

        // Wait up to waitMs for all `exePath` processes to exit on their own; then
        // terminate survivors, waiting up to 5 s for each.
        // Returns 0 if none remain, else the count still running.
        public static int WaitGoneOrKill(string exePath, int waitMs, out int found, out int killed)
        {
            killed = 0;
            List<int> pids = FindByImage(exePath);
            found = pids.Count;
            if (found == 0) return 0;
            Stopwatch sw = Stopwatch.StartNew();
            // The scan repeats every 200 ms; when waitMs is 0 or less this loop is skipped and
            // matching processes are terminated straight away.
            while (sw.ElapsedMilliseconds < waitMs)
            {
                pids = FindByImage(exePath);
                if (pids.Count == 0) return 0;
                System.Threading.Thread.Sleep(200);
            }
            pids = FindByImage(exePath);
            foreach (int pid in pids)
            {
                IntPtr h = OpenProcess(PROCESS_TERMINATE | SYNCHRONIZE, false, pid);
                if (h == IntPtr.Zero) continue;
                try
                {
                    // killed counts successful TerminateProcess calls, with exit code 1, even when
                    // the 5 s wait then runs out; pids that cannot be opened are skipped and
                    // appear in the final count.
                    if (TerminateProcess(h, 1)) { WaitForSingleObject(h, 5000); killed++; }
                }
                finally { CloseHandle(h); }
            }
            // A fresh scan gives the result: if found is 2, one process exits during the wait and
            // the other is terminated, then killed is 1 and the result is 0.
            return FindByImage(exePath).Count;
        }

        // Detached, no-console spawn; returns the new process id.
        public static int StartDetached(string exe, string args)
        {
            STARTUPINFO si = new STARTUPINFO();
            si.cb = Marshal.SizeOf(typeof(STARTUPINFO));
            PROCESS_INFORMATION pi;
            // Only the executable is quoted here and args is appended verbatim, so each argument
            // must already be quoted, for example with Quote; CreateProcessW may write into the
            // command-line buffer, so it is a StringBuilder.
            StringBuilder cmd = new StringBuilder("\"" + exe + "\"" + (string.IsNullOrEmpty(args) ? "" : " " + args));
            // No handle inheritance and no console window; the working directory is the
            // executable's own folder.
            bool ok = CreateProcessW(exe, cmd, IntPtr.Zero, IntPtr.Zero, false,
                CREATE_NO_WINDOW, IntPtr.Zero, Path.GetDirectoryName(exe), ref si, out pi);
            if (!ok) throw new Win32Exception(Marshal.GetLastWin32Error());
            // Both returned handles are closed at once, so only the pid goes back to the caller.
            CloseHandle(pi.hThread);
            CloseHandle(pi.hProcess);
            return pi.dwProcessId;
        }

        // Windows-quoting for a single argv element.
        public static string Quote(string a)
        {
            // A non-empty argument with no space, tab or quote is returned unchanged, backslashes
            // included; an empty argument becomes "".
            if (a.Length > 0 && a.IndexOfAny(new char[] { ' ', '\t', '"' }) < 0) return a;
            StringBuilder sb = new StringBuilder("\"");
            int bs = 0;
            foreach (char c in a)
            {
                // Backslashes are counted instead of written, because their treatment depends on
                // what follows: before a quote they are doubled and the quote is escaped, and
                // elsewhere they stay literal.
                if (c == '\\') { bs++; }
                else if (c == '"') { sb.Append('\\', bs * 2 + 1); sb.Append('"'); bs = 0; }
                else { sb.Append('\\', bs); bs = 0; sb.Append(c); }
            }
            // Trailing backslashes are doubled so they cannot escape the closing quote: C:\my dir\
            // becomes "C:\my dir\\".
            sb.Append('\\', bs * 2);
            sb.Append('"');
            return sb.ToString();
        }
    }
}
