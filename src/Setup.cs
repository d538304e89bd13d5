/*
 * Shared setup pieces. SetupError carries a result code, an exit code and a Win32 error out of
 * installer steps such as RealScm. SetupNames holds the fixed names, registry keys and origin
 * pattern, and SetupTarget groups the paths, registry root and service manager for an
 * installation.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Quavito.PcAuth {
// セットアップ(インストール)の共通部品
internal sealed class SetupError : Exception {
    public readonly string Code;
    public readonly int Exit;
    public readonly int Win32;
    /// <summary>
    /// Code doubles as the exception message. Win32 is 0 when no API error applies, as with the
    /// timeouts in RealScm.
    /// </summary>
    public SetupError(string code, int exit, int win32) : base(code) { Code = code; Exit = exit; Win32 = win32; }
    public SetupError(string code, int exit) : this(code, exit, 0) { }
}

internal static class SetupNames {
    public const string HostName = "com.quavito.pcauth"; // HOST_NAME 値
    public const string StoreOrigin = "chrome-extension://aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa/";
    public const string ExeName = "pcauth.exe";
    public const string ManifestName = "com.quavito.pcauth.json";
    public const string ChromeHostKey = @"SOFTWARE\Google\Chrome\NativeMessagingHosts\com.quavito.pcauth";
    public const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\QuavitoPcAuth";
    public const string DisplayName = "mivadex PC認証アプリ";
    public const string Publisher = "mivadex";
    public const string AboutUrl = "https://quavito.com/";
    public const string PrivacyUrl = "https://quavito.com/privacy/";
    public const string SupportUrl = "https://quavito.com/support/";
    // 拡張機能のオリジン: ID は a-p の 32 文字
    public static readonly Regex OriginRe = new Regex(@"\Achrome-extension://[a-p]{32}/\z", RegexOptions.CultureInvariant);
}

// 導入先(パス・レジストリ・SCM)の組
internal sealed class SetupTarget {
    /// <summary>
    /// Dry marks a dry run with Sandbox as its root; Prod leaves both off.
    /// </summary>
    public bool Dry;
    public string Sandbox;
    public string RegLeaf;
    public string InstallDir;
    public string ExePath;
    public string ManifestPath;
    public string DataDir;
    public string TempRoot;
    /// <summary>
    /// The service manager is chosen per target; Prod uses RealScm.
    /// </summary>
    public IServiceManager Scm;
    public RegistryKey OpenRoot(bool create) {
        // Always returns the 64-bit view of HKLM, so keys written from a 32-bit process are not
        // redirected.
        return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
    }
    /// <summary>
    /// Yields " --dry-run " plus the quoted sandbox path, or an empty string in production.
    /// </summary>
    public string DryArgs() { return Dry ? " --dry-run " + Procs.Quote(Sandbox) : ""; }
    public string Mode { get { return Dry ? "dry-run" : "prod"; } }
    public static SetupTarget Prod() {
        SetupTarget t = new SetupTarget();
        t.Dry = false; t.Sandbox = null; t.RegLeaf = null;
        t.InstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Quavito", "PcAuth");
        t.DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quavito", "PcAuth");
        t.TempRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp");
        // Finish must run after InstallDir is set, because ExePath and ManifestPath are derived
        // from it.
        t.Finish();
        t.Scm = new RealScm();
        return t;
    }
    void Finish() {
        ExePath = Path.Combine(InstallDir, SetupNames.ExeName);
        ManifestPath = Path.Combine(InstallDir, SetupNames.ManifestName);
    }
}
}
