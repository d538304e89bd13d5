/*
 * Installs, configures, starts, stops, queries and deletes one Windows service through the
 * advapi32 service control API, implementing IServiceManager. Each public method opens the service
 * control manager, opens the service by ServiceText.Name, and closes both handles in nested
 * finally blocks. OpenSvc turns a missing service into IntPtr.Zero, so callers can treat absence
 * as an ordinary result. Failed Win32 calls become SetupError values carrying a code and the last
 * Win32 error, apart from specific error numbers that each method tolerates. Start and Stop block
 * by polling the status through WaitState, and CreateOrUpdate also applies the description and
 * restart-on-failure settings.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace Quavito.PcAuth {

// 実 SCM 叩き。create/start/stop/delete/state/pid を advapi32 で。
internal sealed class RealScm : IServiceManager {

    /// <summary>
    /// Thin wrapper over the advapi32 service control API for the single service "QuavitoPcAuth".
    /// Every public method opens and closes its own SCM handle, so no handle outlives a call.
    /// </summary>
    const uint SC_MANAGER_ALL_ACCESS = 0xF003F;
    const uint SERVICE_ALL_ACCESS = 0xF01FF;
    const uint SERVICE_WIN32_OWN_PROCESS = 0x00000010;
    const uint SERVICE_AUTO_START = 2;
    const uint SERVICE_ERROR_NORMAL = 1;
    const uint SERVICE_CONTROL_STOP = 1;
    const int SC_STATUS_PROCESS_INFO = 0;
    const uint SERVICE_CONFIG_DESCRIPTION = 1;
    const uint SERVICE_CONFIG_FAILURE_ACTIONS = 2;
    const int ERROR_SERVICE_DOES_NOT_EXIST = 1060;
    const int ERROR_SERVICE_NOT_ACTIVE = 1062;
    const int ERROR_SERVICE_ALREADY_RUNNING = 1056;
    const int ERROR_SERVICE_MARKED_FOR_DELETE = 1072;
    const int ERROR_SERVICE_EXISTS = 1073;

    /// <summary>
    /// Output buffer for ControlService; Stop only supplies it so the call has somewhere to write,
    /// and never reads its fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct SERVICE_STATUS {
        public uint dwServiceType;
        public uint dwCurrentState;
        public uint dwControlsAccepted;
        public uint dwWin32ExitCode;
        public uint dwServiceSpecificExitCode;
        public uint dwCheckPoint;
        public uint dwWaitHint;
    }
    /// <summary>
    /// Layout returned by QueryServiceStatusEx at info level 0. The field order must match the
    /// native struct, because Query passes this struct's managed size as the buffer size.
    /// </summary>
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
    /// <summary>
    /// Passed by ref to ChangeServiceConfig2W; with CharSet.Unicode the string marshals as a
    /// wide-character pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SERVICE_DESCRIPTION {
        public string lpDescription;
    }
    /// <summary>
    /// lpsaActions points at unmanaged memory that SetRestartOnFailure fills and then frees,
    /// because an array cannot be embedded in this struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SERVICE_FAILURE_ACTIONS {
        public uint dwResetPeriod;
        public string lpRebootMsg;
        public string lpCommand;
        public uint cActions;
        public IntPtr lpsaActions;
    }
    [StructLayout(LayoutKind.Sequential)]
    struct SC_ACTION {
        public int Type; // SC_ACTION_RESTART=1
        public uint Delay;
    }
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr OpenSCManagerW(string machine, string database, uint access);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr OpenServiceW(IntPtr scm, string name, uint access);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr CreateServiceW(IntPtr scm, string name, string display, uint access,
        uint type, uint start, uint error, string binPath, string group, IntPtr tag,
        string deps, string account, string password);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool ChangeServiceConfigW(IntPtr svc, uint type, uint start, uint error,
        string binPath, string group, IntPtr tag, string deps, string account, string password, string display);
    /// <summary>
    /// Two managed signatures share one entry point, one per info struct, so each call marshals the
    /// right layout by ref.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "ChangeServiceConfig2W")]
    static extern bool ChangeDescription(IntPtr svc, uint level, ref SERVICE_DESCRIPTION info);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "ChangeServiceConfig2W")]
    static extern bool ChangeFailureActions(IntPtr svc, uint level, ref SERVICE_FAILURE_ACTIONS info);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool StartServiceW(IntPtr svc, uint argc, IntPtr argv);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool ControlService(IntPtr svc, uint control, out SERVICE_STATUS status);
    [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "QueryServiceStatusEx")]
    static extern bool QueryServiceStatusEx(IntPtr svc, int level, out SERVICE_STATUS_PROCESS buf, uint size, out uint needed);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool DeleteService(IntPtr svc);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool CloseServiceHandle(IntPtr h);

    /// <summary>
    /// Full access is requested because this class both creates and deletes services. A failure
    /// throws SCM_OPEN.
    /// </summary>
    static IntPtr OpenScm() {
        IntPtr h = OpenSCManagerW(null, null, SC_MANAGER_ALL_ACCESS);
        if (h == IntPtr.Zero) throw new SetupError("SCM_OPEN", 1, Marshal.GetLastWin32Error());
        return h;
    }
    /// <summary>
    /// Returns IntPtr.Zero only for error 1060 (service does not exist) and throws on every other
    /// failure, so Zero always means the service is absent.
    /// </summary>
    static IntPtr OpenSvc(IntPtr scm) {
        IntPtr h = OpenServiceW(scm, ServiceText.Name, SERVICE_ALL_ACCESS);
        if (h == IntPtr.Zero) {
            int e = Marshal.GetLastWin32Error();
            if (e == ERROR_SERVICE_DOES_NOT_EXIST) return IntPtr.Zero;
            throw new SetupError("SCM_OPEN_SERVICE", 1, e);
        }
        return h;
    }
    static SERVICE_STATUS_PROCESS Query(IntPtr svc) {
        SERVICE_STATUS_PROCESS st;
        uint needed;
        if (!QueryServiceStatusEx(svc, SC_STATUS_PROCESS_INFO, out st,
                (uint)Marshal.SizeOf(typeof(SERVICE_STATUS_PROCESS)), out needed))
            throw new SetupError("SCM_QUERY", 1, Marshal.GetLastWin32Error());
        return st;
    }
    /// <summary>
    /// Maps the dwCurrentState values this file checks to text. Any other value, for example 7,
    /// becomes "other:7".
    /// </summary>
    static string StateText(uint s) {
        switch (s) {
            case 1: return "stopped";
            case 2: return "start_pending";
            case 3: return "stop_pending";
            case 4: return "running";
            default: return "other:" + s;
        }
    }

    public bool Exists() {
        IntPtr scm = OpenScm();
        try {
            IntPtr svc = OpenSvc(scm);
            if (svc == IntPtr.Zero) return false;
            CloseServiceHandle(svc);
            return true;
        } finally { CloseServiceHandle(scm); }
    }
    public string State() {
        IntPtr scm = OpenScm();
        try {
            IntPtr svc = OpenSvc(scm);
            // A missing service reports "absent" instead of throwing.
            if (svc == IntPtr.Zero) return "absent";
            try {
                return StateText(Query(svc).dwCurrentState);
            } finally { CloseServiceHandle(svc); }
        } finally { CloseServiceHandle(scm); }
    }
    public int Pid() {
        IntPtr scm = OpenScm();
        try {
            IntPtr svc = OpenSvc(scm);
            if (svc == IntPtr.Zero) return 0;
            try {
                SERVICE_STATUS_PROCESS st = Query(svc);
                // Any state other than running (4) yields 0, so callers can read 0 as "no
                // process".
                return st.dwCurrentState == 4 ? (int)st.dwProcessId : 0;
            } finally { CloseServiceHandle(svc); }
        } finally { CloseServiceHandle(scm); }
    }
    // 状態を 200ms ごとに問い合わせ、want になるか waitMs を過ぎるまで待つ
    static bool WaitState(IntPtr svc, uint want, int waitMs) {
        Stopwatch sw = Stopwatch.StartNew();
        for (;;) {
            // The state is checked before the deadline, so a service already in the wanted state
            // returns true even when waitMs is 0. With waitMs 1000 there are roughly six or seven
            // queries before false is returned. Query errors propagate as SetupError.
            if (Query(svc).dwCurrentState == want) return true;
            if (sw.ElapsedMilliseconds > waitMs) return false;
            Thread.Sleep(200);
        }
    }
    public void Stop(int waitMs) {
        IntPtr scm = OpenScm();
        try {
            IntPtr svc = OpenSvc(scm);
            if (svc == IntPtr.Zero) return;
            try {
                SERVICE_STATUS_PROCESS st = Query(svc);
                if (st.dwCurrentState == 1) return; // stopped
                SERVICE_STATUS status;
                // A service already in stop_pending (3) gets no second stop control and is only
                // waited on. Error 1062 means it stopped between the query and the control, and is
                // treated as success.
                if (st.dwCurrentState != 3 && !ControlService(svc, SERVICE_CONTROL_STOP, out status)) {
                    int e = Marshal.GetLastWin32Error();
                    if (e != ERROR_SERVICE_NOT_ACTIVE) throw new SetupError("SERVICE_STOP", 1, e);
                }
                // The timeout carries Win32 code 0 because no API call failed.
                if (!WaitState(svc, 1, waitMs)) throw new SetupError("SERVICE_STOP_TIMEOUT", 1, 0);
            } finally { CloseServiceHandle(svc); }
        } finally { CloseServiceHandle(scm); }
    }
    // 作成:自動開始 表示名 mivadex PC認証 説明文 障害時は再起動 削除マーク済みなら最大 15 秒まで作成を再試行する
    public bool CreateOrUpdate(string binPath) {
        IntPtr scm = OpenScm();
        try {
            // created is the return value, and it also decides whether the existing configuration
            // must be overwritten below.
            bool created = false;
            IntPtr svc = OpenSvc(scm);
            if (svc == IntPtr.Zero) {
                Stopwatch sw = Stopwatch.StartNew();
                for (;;) {
                    // Under CreateService a null account means LocalSystem, which is the same
                    // account the update path sets explicitly.
                    svc = CreateServiceW(scm, ServiceText.Name, "mivadex PC認証", SERVICE_ALL_ACCESS,
                        SERVICE_WIN32_OWN_PROCESS, SERVICE_AUTO_START, SERVICE_ERROR_NORMAL,
                        binPath, null, IntPtr.Zero, null, null, null);
                    if (svc != IntPtr.Zero) { created = true; break; }
                    int e = Marshal.GetLastWin32Error();
                    if (e == ERROR_SERVICE_EXISTS) { // 並行で他が登録した
                        svc = OpenSvc(scm);
                        // If the reopen after 1073 still finds nothing, control falls through to
                        // the check below, which throws SERVICE_CREATE with 1073.
                        if (svc != IntPtr.Zero) break;
                    }
                    // Only 1072 (marked for delete) is retried, every 500 ms. For example, a
                    // deletion still pending after 15 s ends the loop with SERVICE_CREATE.
                    if (e != ERROR_SERVICE_MARKED_FOR_DELETE || sw.ElapsedMilliseconds > 15000)
                        throw new SetupError("SERVICE_CREATE", 1, e);
                    Thread.Sleep(500); // 削除マーク済みは消えるまで作成できない
                }
            }
            try {
                // 登録済みのサービスは設定値を上書きする
                if (!created && !ChangeServiceConfigW(svc, SERVICE_WIN32_OWN_PROCESS, SERVICE_AUTO_START, SERVICE_ERROR_NORMAL,
                        binPath, null, IntPtr.Zero, null, "LocalSystem", null, "mivadex PC認証"))
                    throw new SetupError("SERVICE_CONFIG", 1, Marshal.GetLastWin32Error());
                // The description and failure actions are applied on both paths, whether the
                // service was just created or was updated.
                SERVICE_DESCRIPTION d = new SERVICE_DESCRIPTION();
                d.lpDescription = ServiceText.Description;
                ChangeDescription(svc, SERVICE_CONFIG_DESCRIPTION, ref d);
                SetRestartOnFailure(svc);
                return created; // true=新規作成 / false=登録済み
            } finally { CloseServiceHandle(svc); }
        } finally { CloseServiceHandle(scm); }
    }
    // SC_ACTION 配列: 1 回目・2 回目とも 5 秒後に再起動 / リセット期間 24 時間(返却値の比較はしない)
    static void SetRestartOnFailure(IntPtr svc) {
        // Two identical actions are written into one unmanaged block; with an 8-byte SC_ACTION,
        // the entries sit at offsets 0 and 8.
        const int ActionCount = 2;
        int sz = Marshal.SizeOf(typeof(SC_ACTION));
        IntPtr arr = Marshal.AllocHGlobal(sz * ActionCount);
        try {
            for (int i = 0; i < ActionCount; i++)
                Marshal.StructureToPtr(new SC_ACTION { Type = 1, Delay = 5000 }, new IntPtr(arr.ToInt64() + i * sz), false);
            SERVICE_FAILURE_ACTIONS fa = new SERVICE_FAILURE_ACTIONS();
            fa.dwResetPeriod = 86400;
            fa.cActions = ActionCount;
            fa.lpsaActions = arr;
            ChangeFailureActions(svc, SERVICE_CONFIG_FAILURE_ACTIONS, ref fa);
        } finally { Marshal.FreeHGlobal(arr); }
    }
    public void Start(int waitMs) {
        IntPtr scm = OpenScm();
        try {
            IntPtr svc = OpenSvc(scm);
            // Unlike Stop and Delete, a missing service is an error here, reported with Win32 code
            // 0.
            if (svc == IntPtr.Zero) throw new SetupError("SERVICE_MISSING", 1, 0);
            try {
                if (!StartServiceW(svc, 0, IntPtr.Zero)) {
                    int e = Marshal.GetLastWin32Error();
                    // Error 1056 (already running) is accepted, so calling Start twice is
                    // harmless; the wait for state 4 still follows.
                    if (e != ERROR_SERVICE_ALREADY_RUNNING) throw new SetupError("SERVICE_START", 1, e);
                }
                if (!WaitState(svc, 4, waitMs)) throw new SetupError("SERVICE_START_TIMEOUT", 1, 0);
            } finally { CloseServiceHandle(svc); }
        } finally { CloseServiceHandle(scm); }
    }
    public void Delete() {
        IntPtr scm = OpenScm();
        try {
            IntPtr svc = OpenSvc(scm);
            if (svc == IntPtr.Zero) return;
            try {
                if (!DeleteService(svc)) {
                    int e = Marshal.GetLastWin32Error();
                    // 1072 means an earlier delete is still pending. The service disappears once
                    // its handles close, which is why CreateOrUpdate retries on that code.
                    if (e != ERROR_SERVICE_MARKED_FOR_DELETE) throw new SetupError("SERVICE_DELETE", 1, e);
                }
            } finally { CloseServiceHandle(svc); }
        } finally { CloseServiceHandle(scm); }
    }
}
}
