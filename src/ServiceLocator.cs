/*
 * Reads the process ID of the running service for comparison with a pipe peer's PID. It requests
 * only connect and query-status rights, less than RealScm asks for. Each service-manager failure,
 * and any state other than running, yields 0 instead of an exception.
 */
using System;
using System.Runtime.InteropServices;

namespace Quavito.PcAuth {
// SCM から実行中サービスの PID を引く。接続先 PID との突き合わせに使う。
internal static class ServiceLocator {
    const uint SC_MANAGER_CONNECT = 0x00000001;
    const uint SERVICE_QUERY_STATUS = 0x00000004;
    const int SC_STATUS_PROCESS_INFO = 0;
    const int SERVICE_RUNNING = 4;

    [StructLayout(LayoutKind.Sequential)]
    struct SERVICE_STATUS_PROCESS {
        public uint dwServiceType;
        public uint dwCurrentState;
        public uint dwControlsAccepted;
        public uint dwWin32ExitCode;
        public uint dwServiceSpecificExitCode;
        public uint dwCheckPoint;
        public uint dwWaitHint;
        public uint dwProcessId;
        public uint dwServiceFlags;
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr OpenSCManagerW(string machine, string database, uint access);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr OpenServiceW(IntPtr scm, string serviceName, uint access);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool QueryServiceStatusEx(IntPtr service, int infoLevel, IntPtr buffer, uint bufSize, out uint needed);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool CloseServiceHandle(IntPtr h);

    // 実稼働中のサービスの PID。取得不能・非実行中は 0。
    public static int ExpectedServerPid() {
        return QueryRunningServicePid(ServiceText.Name);
    }

    // 指定サービスの実行中 PID。取得不能・非実行中は 0。
    static int QueryRunningServicePid(string serviceName) {
        // The handles and the buffer are released in finally, each only if it was obtained, so
        // every early return below still cleans up.
        IntPtr scm = OpenSCManagerW(null, null, SC_MANAGER_CONNECT);
        if (scm == IntPtr.Zero) return 0;
        IntPtr svc = IntPtr.Zero;
        IntPtr buf = IntPtr.Zero;
        try {
            svc = OpenServiceW(scm, serviceName, SERVICE_QUERY_STATUS);
            if (svc == IntPtr.Zero) return 0;
            uint size = (uint)Marshal.SizeOf(typeof(SERVICE_STATUS_PROCESS));
            // The status is written to unmanaged memory and then copied out with PtrToStructure,
            // because this import declares the buffer as a raw pointer.
            buf = Marshal.AllocHGlobal((int)size);
            uint needed;
            if (!QueryServiceStatusEx(svc, SC_STATUS_PROCESS_INFO, buf, size, out needed)) return 0;
            SERVICE_STATUS_PROCESS st = (SERVICE_STATUS_PROCESS)Marshal.PtrToStructure(buf, typeof(SERVICE_STATUS_PROCESS));
            // A stopped or pending service returns 0, so 0 stands for "no running service".
            if (st.dwCurrentState != SERVICE_RUNNING) return 0;
            return (int)st.dwProcessId;
        } finally {
            if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
            if (svc != IntPtr.Zero) CloseServiceHandle(svc);
            if (scm != IntPtr.Zero) CloseServiceHandle(scm);
        }
    }
}
}
