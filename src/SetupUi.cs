/*
 * Shows the setup dialogs through the Win32 message box and decides whether setup runs in this
 * process or in an elevated copy of itself. Welcome asks for confirmation, then installs directly
 * when already an administrator, or relaunches with the runas verb and returns the child's exit
 * code. RelaunchElevated maps its own failures to exit codes 1 and 4. Every box is ownerless and
 * forced to the foreground, and the done dialogs pick the information or error icon by whether the
 * result code is null.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Quavito.PcAuth {
  // 入れる人へ話しかける窓。
  static class SetupUi {
    /// <summary>
    /// MessageBox style flags that are OR-ed together; MB_OK is zero, so it adds nothing to a
    /// combination.
    /// </summary>
    private const uint MB_OK = 0u;
    private const uint MB_YESNO = 4u;
    private const uint MB_ICONERROR = 16u;
    private const uint MB_ICONWARNING = 48u;
    private const uint MB_ICONINFORMATION = 64u;
    private const uint MB_DEFBUTTON2 = 256u;
    private const uint MB_SETFOREGROUND = 65536u;

    private const int IDYES = 6;

    /// <summary>
    /// Win32 error reported when the user declines the elevation prompt; RelaunchElevated turns it
    /// into exit code 4.
    /// </summary>
    private const int ERROR_CANCELLED = 1223;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "MessageBoxW")] private static extern int MessageBoxW(IntPtr owner, string text, string caption, uint type);
    [DllImport("kernel32.dll")] private static extern uint GetConsoleProcessList(uint[] list, uint count);
    [DllImport("kernel32.dll")] private static extern bool FreeConsole();

    // この窓だけで動いていたら console を手放す。
    public static void DetachConsoleIfOwned() {
      try {
        var list = new uint[4];
        // console が自分一つだけなら、この窓で作られたものと見なす。
        var n = GetConsoleProcessList(list, (uint)list.Length);
        // The call returns the full count even when it exceeds the four-slot buffer, so a console
        // shared with a parent shell gives a count above 1 and is kept.
        if (n == 1) FreeConsole();
      } catch (Exception) {
        // 無くても動く。
      }
    }

    private static int Box(string text, string title, uint type) {
      // There is no owner window, so MB_SETFOREGROUND is added to every box to bring it to the
      // front.
      return MessageBoxW(IntPtr.Zero, text, title, type | MB_SETFOREGROUND);
    }

    // 窓の出し分け（迎える / 入れる / 消す）。
    public static int Welcome() {
      // Runs before any dialog, so a console that exists only for this process is released first.
      DetachConsoleIfOwned();
      // The installed version is read only to fill the replacement sentence; null leaves that
      // sentence out.
      var from = Setup.InstalledVersion(SetupTarget.Prod());
      // Any answer but Yes, including closing the box, returns 0 before anything is installed.
      if (Box(SetupTexts.InstallBody(from), SetupTexts.InstallTitle, MB_YESNO | MB_ICONINFORMATION)
          != IDYES) return 0;
      if (Procs.IsAdmin()) {
        var o = new SetupOptions();
        o.Ui = true;
        return Setup.Install(o);
      }
      // Without admin rights, the elevated copy receives install --ui and this process waits for
      // its exit code.
      return RelaunchElevated("install --ui");
    }

    /// <summary>管理者として自分自身を起こし直し、その終わりの値を返す。</summary>
    public static int RelaunchElevated(string args) {
      var psi = new ProcessStartInfo(Procs.SelfPath(), args);
      psi.UseShellExecute = true; // runas は ShellExecute でないと使えない
      psi.Verb = "runas";
      try {
        using (var p = Process.Start(psi)) {
          // With ShellExecute, Process.Start can return null when no new process is started; that
          // is reported as exit code 1.
          if (p == null) return 1;
          p.WaitForExit();
          return p.ExitCode;
        }
      } catch (Win32Exception e) {
        // A declined prompt shows a notice and returns 4; every other start failure is rethrown to
        // the caller.
        if (e.NativeErrorCode == ERROR_CANCELLED) {
          Box(SetupTexts.UacCancelledBody,
              SetupTexts.DoneTitle, MB_OK | MB_ICONINFORMATION | MB_SETFOREGROUND);
          return 4;
        }
        throw;
      }
    }

    public static bool ConfirmUninstall() {
      // The second button (No) is the default, so pressing Enter does not uninstall; only Yes
      // returns true.
      return Box(SetupTexts.UninstallBody, SetupTexts.UninstallTitle,
          MB_OK | MB_YESNO | MB_DEFBUTTON2 | MB_ICONWARNING | MB_SETFOREGROUND)
          == IDYES;
    }

    // 終わった事をお知らせする窓。
    public static void InstallDone(string code) {
      // A null code means success and gets the information icon; any code switches to the error
      // icon and the hint text.
      Box(SetupTexts.InstallDoneBody(code), SetupTexts.DoneTitle,
          MB_OK | (code == null ? MB_ICONINFORMATION : MB_ICONERROR) | MB_SETFOREGROUND);
    }

    public static void UninstallDone(string code, bool pendingReboot) {
      Box(SetupTexts.UninstallDoneBody(code, pendingReboot), SetupTexts.DoneTitle,
          MB_OK | (code == null ? MB_ICONINFORMATION : MB_ICONERROR) | MB_SETFOREGROUND);
    }
  }
}
