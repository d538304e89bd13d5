using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using System.ComponentModel;
using Microsoft.Win32.SafeHandles;

namespace Quavito.PcAuth
{
    // Named-pipe helpers for the broker ⇄ host link. The broker is the PIPE SERVER;
    // the host opens the pipe as a client.
    //
    // SDDL:
    //   (D;;GA;;;NU)                         Network logon DENIED
    //   (A;;0x0012019b;;;IU)                 Interactive users read/write
    //   (A;;GA;;;SY) (A;;GA;;;BA)            SYSTEM and Administrators full
    //                                        control
    // The server instance carries FILE_FLAG_FIRST_PIPE_INSTANCE and
    // PIPE_REJECT_REMOTE_CLIENTS.
    internal static class Pipe
    {
        // IU 0x0012019b = read/write/synchronize without FILE_CREATE_PIPE_INSTANCE.
        public const string Sddl = "D:P(D;;GA;;;NU)(A;;0x0012019b;;;IU)(A;;GA;;;SY)(A;;GA;;;BA)";
        /// <summary>
        /// ReadMessage rejects any frame whose declared length is above this before it allocates
        /// the body, so one frame never costs more than 4096 bytes of buffer.
        /// </summary>
        public const int MaxMessageBytes = 4096;

        const uint PIPE_ACCESS_DUPLEX = 0x00000003;
        const uint FILE_FLAG_FIRST_PIPE_INSTANCE = 0x00080000;
        const uint FILE_FLAG_OVERLAPPED = 0x40000000;
        const uint PIPE_TYPE_BYTE = 0;
        const uint PIPE_READMODE_BYTE = 0;
        const uint PIPE_WAIT = 0;
        const uint PIPE_REJECT_REMOTE_CLIENTS = 0x00000008;
        /// <summary>
        /// At most four instances can exist under the name; a further client gets ERROR_PIPE_BUSY,
        /// which Connect waits out.
        /// </summary>
        const uint MaxInstances = 4;
        const uint BufSize = 8192;
        const uint GENERIC_READ = 0x80000000;
        const uint FILE_WRITE_DATA = 0x0002;
        const uint OPEN_EXISTING = 3;
        const uint SECURITY_SQOS_PRESENT = 0x00100000;
        const uint SECURITY_IDENTIFICATION = 0x00010000;
        const int ERROR_PIPE_BUSY = 231;
        const int ERROR_FILE_NOT_FOUND = 2;
        const int ERROR_BROKEN_PIPE = 109;
        const int ERROR_PIPE_NOT_CONNECTED = 233;

        /// <summary>
        /// CreateFileW and CreateNamedPipeW report failure with INVALID_HANDLE_VALUE (-1), not with
        /// zero.
        /// </summary>
        static readonly IntPtr InvalidHandle = new IntPtr(-1);

        // Upper bound on retrying ERROR_FILE_NOT_FOUND while the server (re)creates
        // the pipe; NotFoundSliceMs is the sleep between attempts.
        const int NotFoundRetryMs = 1000;
        /// <summary>
        /// With the 1000 ms bound this gives about 20 attempts before a missing pipe counts as the
        /// broker being down.
        /// </summary>
        const int NotFoundSliceMs = 50;

        [StructLayout(LayoutKind.Sequential)]
        struct SECURITY_ATTRIBUTES { public int nLength; public IntPtr lpSecurityDescriptor; public int bInheritHandle; }

        // ---- P/Invoke ----

        // The SECURITY_ATTRIBUTES is passed BY REF so the marshaller pins it and
        // passes its address.
        [DllImport("kernel32.dll", EntryPoint = "CreateNamedPipeW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr CreateNamedPipeSa(
            string name, uint openMode, uint pipeMode, uint maxInstances,
            uint outBuf, uint inBuf, uint defaultTimeout, ref SECURITY_ATTRIBUTES sa);
        [DllImport("kernel32.dll", EntryPoint = "CreateNamedPipeW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr CreateNamedPipeNoSa(
            string name, uint openMode, uint pipeMode, uint maxInstances,
            uint outBuf, uint inBuf, uint defaultTimeout, IntPtr sa);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr CreateFileW(
            string name, uint access, uint share, IntPtr sa,
            uint disposition, uint flags, IntPtr template);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool WaitNamedPipeW(string name, uint timeout);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll")]
        static extern IntPtr LocalFree(IntPtr p);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool ConvertStringSecurityDescriptorToSecurityDescriptorW(
            string sddl, uint revision, out IntPtr sd, out uint size);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint pid);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool PeekNamedPipe(
            SafePipeHandle pipe, IntPtr buffer, uint size,
            IntPtr read, out uint avail, IntPtr leftThisMessage);

        public static string FullName(string name) { return @"\\.\pipe\" + name; }

        // ---- server creation ----
        public static NamedPipeServerStream CreateServer(string name)
        {
            // FILE_FLAG_FIRST_PIPE_INSTANCE makes creation fail when any process already holds the
            // name, so the server cannot end up sharing a name someone else created first. The
            // overlapped flag matches the isAsync=true passed to the stream below.
            uint openMode = PIPE_ACCESS_DUPLEX
                | FILE_FLAG_FIRST_PIPE_INSTANCE | FILE_FLAG_OVERLAPPED;
            // PIPE_REJECT_REMOTE_CLIENTS refuses clients from other machines even before the
            // DACL's network-logon deny is checked.
            uint pipeMode = PIPE_TYPE_BYTE | PIPE_READMODE_BYTE | PIPE_WAIT
                | PIPE_REJECT_REMOTE_CLIENTS;
            IntPtr sdPtr = IntPtr.Zero;
            try
            {
                uint sz;
                // Revision 1 is SDDL_REVISION_1. The descriptor is freed in the finally block on
                // every path, including when CreateNamedPipeSa fails.
                if (!ConvertStringSecurityDescriptorToSecurityDescriptorW(Sddl, 1, out sdPtr, out sz))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                SECURITY_ATTRIBUTES sa = new SECURITY_ATTRIBUTES();
                sa.nLength = Marshal.SizeOf(typeof(SECURITY_ATTRIBUTES));
                sa.lpSecurityDescriptor = sdPtr;
                sa.bInheritHandle = 0;
                IntPtr h = CreateNamedPipeSa(FullName(name), openMode, pipeMode,
                    MaxInstances, BufSize, BufSize, 0, ref sa);   // default timeout
                if (h == InvalidHandle) throw new Win32Exception(Marshal.GetLastWin32Error());
                // ownsHandle=true hands the handle to the stream, so disposing the stream closes
                // it.
                SafePipeHandle safe = new SafePipeHandle(h, true);
                // isConnected=false: the caller still has to wait for a client to connect before
                // any read or write.
                return new NamedPipeServerStream(
                    PipeDirection.InOut, true, false, safe);
            }
            finally { if (sdPtr != IntPtr.Zero) LocalFree(sdPtr); }
        }

        // ---- connect ----
        // GENERIC_READ|FILE_WRITE_DATA with SECURITY_SQOS_PRESENT|SECURITY_IDENTIFICATION.
        // ERROR_FILE_NOT_FOUND is retried for at most NotFoundRetryMs; ERROR_PIPE_BUSY is
        // waited out with WaitNamedPipe in slices of at most 2 s until waitMs is spent.
        // The server PID comes from GetNamedPipeServerProcessId. null = not connected.
        public static NamedPipeClientStream Connect(string name, out uint serverPid, int waitMs)
        {
            serverPid = 0;
            string full = FullName(name);
            uint access = GENERIC_READ | FILE_WRITE_DATA;
            uint qos = SECURITY_SQOS_PRESENT | SECURITY_IDENTIFICATION;
            IntPtr h = InvalidHandle;
            int remaining = waitMs;
            // The not-found budget is capped by waitMs. For example, waitMs=300 allows six 50 ms
            // sleeps instead of twenty.
            int notFoundLeft = (waitMs < NotFoundRetryMs ? waitMs : NotFoundRetryMs);
            while (true)
            {
                // Share mode 0 and OPEN_EXISTING. The QoS bits go in the flags argument, and
                // SECURITY_IDENTIFICATION lets the server identify the client but not impersonate
                // it. No overlapped flag is set, which matches isAsync=false below.
                h = CreateFileW(full, access, 0, IntPtr.Zero, OPEN_EXISTING,
                                qos, IntPtr.Zero);
                if (h != InvalidHandle) break;
                int err = Marshal.GetLastWin32Error();
                if (err == ERROR_FILE_NOT_FOUND && notFoundLeft > 0)
                {
                    // No process has the name yet (server not created or recreating).
                    Thread.Sleep(NotFoundSliceMs);
                    notFoundLeft -= NotFoundSliceMs;
                    // Not-found sleeps also count against the busy budget, so the total wait stays
                    // near waitMs.
                    remaining -= NotFoundSliceMs;
                }
                else if (err == ERROR_PIPE_BUSY && remaining > 0)
                {
                    // For example, waitMs=5000 gives busy waits of 2000, 2000 and 1000 ms.
                    int slice = remaining < 2000 ? remaining : 2000;
                    // The result is not checked: the next CreateFileW decides, since another
                    // client may take a freed instance first.
                    WaitNamedPipeW(full, (uint)slice);
                    remaining -= slice;
                }
                else return null;   // broker down / timeout
            }
            // The raw handle is closed here because no SafePipeHandle owns it yet.
            if (!GetNamedPipeServerProcessId(h, out serverPid))
            { CloseHandle(h); return null; }
            SafePipeHandle safe = new SafePipeHandle(h, true);
            return new NamedPipeClientStream(
                PipeDirection.InOut, false, true, safe);
        }

        // ---- framing: u32 LE length + body, ≤ MaxMessageBytes ----
        public static byte[] ReadMessage(Stream s) { return ReadMessage(s, -1); }   // -1 = no deadline
        public static byte[] ReadMessage(Stream s, int timeoutMs)
        {
            // timeoutMs<0 reads without a deadline; timeoutMs>=0 bounds the whole
            // frame, and a read that cannot complete within the remaining budget
            // throws TimeoutException.
            Stopwatch sw = timeoutMs >= 0 ? Stopwatch.StartNew() : null;
            byte[] hdr = new byte[4];
            int got = ReadFully(s, hdr, 4, sw, timeoutMs);
            // Zero bytes means a clean close before any header byte. A partial header is treated
            // as corrupt.
            if (got == 0) return null;                       // peer closed
            if (got < 4) throw new InvalidDataException("header_truncated");
            // Little-endian u32 built in a long so a top byte of 0x80 or more cannot go negative.
            // For example, bytes 10 00 00 00 give 16.
            long len = hdr[0] | ((long)hdr[1]<<8) | ((long)hdr[2]<<16) | ((long)hdr[3]<<24);
            if (len < 0 || len > MaxMessageBytes)
                throw new InvalidDataException("message_too_large " + len);
            byte[] body = new byte[(int)len];
            int bg = ReadFully(s, body, (int)len, sw, timeoutMs);
            if (bg < len) throw new InvalidDataException("body_truncated " + bg + "/" + len);
            return body;
        }

        public static void WriteMessage(Stream s, byte[] body)
        {
            int n = body.Length;
            byte[] buf = new byte[4 + n];
            // Same little-endian layout ReadMessage expects. For example, n=300 is written as 2C
            // 01 00 00.
            buf[0] = (byte)(n & 0xff); buf[1] = (byte)((n >> 8) & 0xff);
            buf[2] = (byte)((n >> 16) & 0xff); buf[3] = (byte)((n >> 24) & 0xff);
            Buffer.BlockCopy(body, 0, buf, 4, n);
            // Header and body go out in one Write followed by a Flush.
            s.Write(buf, 0, buf.Length);
            s.Flush();
        }

        // Waits for one of three conditions on an open pipe:
        //   "closed" — the peer disconnected;
        //   "extra"  — further bytes are already queued;
        //   "timeout"— the peer is still connected and sent nothing.
        // Other PeekNamedPipe failures return "error:<code>".
        public static string WaitPeerDone(PipeStream s, int timeoutMs)
        {
            const int ShortPolls = 50;
            Stopwatch sw = Stopwatch.StartNew();
            int polls = 0;
            while (true)
            {
                uint avail;
                bool ok = PeekNamedPipe(s.SafePipeHandle, IntPtr.Zero, 0,
                                        IntPtr.Zero, out avail, IntPtr.Zero);
                if (!ok)
                {
                    int err = Marshal.GetLastWin32Error();
                    if (err == ERROR_BROKEN_PIPE || err == ERROR_PIPE_NOT_CONNECTED)
                        return "closed";
                    return "error:" + err;
                }
                // avail counts bytes queued beyond what has already been read.
                if (avail > 0) return "extra";
                if (sw.ElapsedMilliseconds >= timeoutMs) return "timeout";
                // The first 50 polls sleep 1 ms and later ones 10 ms. The timeout check comes
                // before the sleep, so timeoutMs=0 peeks once.
                Thread.Sleep(polls++ < ShortPolls ? 1 : 10);
            }
        }

        // Bounded read: blocking Read when no deadline (sw == null), else a
        // BeginRead waited for with the frame's remaining millisecond budget so a
        // silent peer cannot stall the loop.
        static int ReadFully(Stream s, byte[] buf, int count, Stopwatch sw, int timeoutMs)
        {
            int pos = 0;
            if (sw == null)
            {
                while (pos < count)
                {
                    int n = s.Read(buf, pos, count - pos);
                    // End of stream stops the loop, and the caller sees a short count.
                    if (n <= 0) break;
                    pos += n;
                }
                return pos;
            }
            while (pos < count)
            {
                long rem = timeoutMs - sw.ElapsedMilliseconds;
                // The budget is shared by the header and body reads of one frame.
                if (rem <= 0) throw new TimeoutException("read_timeout");
                IAsyncResult ar = s.BeginRead(buf, pos, count - pos, null, null);
                if (!ar.AsyncWaitHandle.WaitOne((int)rem))
                {
                    throw new TimeoutException("read_timeout");
                }
                int n2 = s.EndRead(ar);
                if (n2 <= 0) break;
                pos += n2;
            }
            return pos;
        }

        // True when a server holds the name: WaitNamedPipe succeeds, or times out
        // after 50 ms because all instances are busy.
        public static bool Exists(string name)
        {
            if (WaitNamedPipeW(FullName(name), 50)) return true;
            int err = Marshal.GetLastWin32Error();
            // Any other error, such as ERROR_FILE_NOT_FOUND, means no server holds the name.
            return err == 121 /*ERROR_SEM_TIMEOUT*/;
        }

        // Tries to create (and immediately closes) a pipe instance under the name;
        // true if that succeeded, otherwise error holds the Win32 error.
        public static bool CanSquat(string name, out int error)
        {
            // No security attributes, byte mode and no first-instance flag. When the server's pipe
            // exists, this succeeds only if the caller holds FILE_CREATE_PIPE_INSTANCE on it,
            // which the IU entry of Sddl leaves out.
            IntPtr h = CreateNamedPipeNoSa(FullName(name),
                PIPE_ACCESS_DUPLEX, 0, MaxInstances, BufSize, BufSize, 0, IntPtr.Zero);
            error = (h == InvalidHandle) ? Marshal.GetLastWin32Error() : 0;
            if (h != InvalidHandle) { CloseHandle(h); return true; }
            return false;
        }
    }
}
