/*
 * Installs and uninstalls a native messaging host service. Install checks elevation and directory
 * ownership, stops the service and any running host processes, then writes the executable and
 * manifest. It then registers the host key and an uninstall entry, and creates or updates the
 * service and starts it. Uninstall removes the same pieces, first handing off to a copy in a temp
 * folder when it runs from inside the install directory, and it schedules delete-on-reboot for
 * files it cannot remove. Each command prints one JSON line on stdout, and every exception goes
 * through Fail. The static dataReady flag is set true only by EnsureDataDir and decides whether
 * WriteInstallLog writes anything.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace Quavito.PcAuth {
    /// <summary>
    /// Parsed command-line switches. WaitMs starts at 15000 ms, and Origins keeps every
    /// --allow-origin value in order, duplicates included; Install's Origins removes duplicates
    /// later.
    /// </summary>
    internal sealed class SetupOptions {
        public bool Ui, Quiet, Confirmed, FromCopy;
        public int ParentPid;
        public string DryRun;
        public int WaitMs = 15000;
        public List<string> Origins = new List<string>();

        /// <summary>
        /// Reads switches from index 1, so args[0] is never treated as a switch. Any unknown token,
        /// missing value or out-of-range number throws SetupError USAGE with exit 2. For example,
        /// "--wait-ms 200000" fails because the ceiling is 120000.
        /// </summary>
        public static SetupOptions Parse(string[] args) {
            var o = new SetupOptions();
            for (int i = 1; i < args.Length; i++) {
                string a = args[i];
                switch (a) {
                    case "--ui": o.Ui = true; break;
                    case "--quiet": o.Quiet = true; break;
                    case "--confirmed": o.Confirmed = true; break;
                    case "--from-copy": o.FromCopy = true; break;
                    case "--allow-origin": o.Origins.Add(Next(args, ref i)); break;
                    case "--parent-pid": o.ParentPid = Int(Next(args, ref i), 1, int.MaxValue); break;
                    case "--wait-ms": o.WaitMs = Int(Next(args, ref i), 0, 120000); break;
                    default: throw new SetupError("USAGE", 2);
                }
            }
            return o;
        }
        /// <summary>
        /// Returns the token after a value-taking switch and moves i past it, so the value is not
        /// read again as a switch. Throws USAGE when the switch is the last token.
        /// </summary>
        static string Next(string[] args, ref int i) {
            if (i + 1 >= args.Length) throw new SetupError("USAGE", 2);
            return args[++i];
        }
        /// <summary>
        /// Accepts only whole numbers in the inclusive range [min, max]. "--parent-pid 0" is
        /// rejected because its minimum is 1.
        /// </summary>
        static int Int(string s, int min, int max) {
            int v;
            if (!int.TryParse(s, out v) || v < min || v > max) throw new SetupError("USAGE", 2);
            return v;
        }
        /// <summary>昇格・退避コピーへ渡す引数。--ui は渡さない。</summary>
        public string PassThrough() {
            // The result begins with a space so it can be appended straight after a verb. For
            // example, Origins ["a"] and WaitMs 5000 give " --allow-origin <quoted a> --wait-ms
            // 5000". WaitMs is left out when it equals 15000. --quiet, --confirmed, --from-copy
            // and --parent-pid are not included; callers add them where needed.
            var sb = new StringBuilder();
            foreach (var o in Origins) sb.Append(" --allow-origin ").Append(Procs.Quote(o));
            if (WaitMs != 15000) sb.Append(" --wait-ms ").Append(WaitMs);
            if (DryRun != null) sb.Append(" --dry-run ").Append(Procs.Quote(DryRun));
            return sb.ToString();
        }
    }

    internal static class Setup {
        /// <summary>
        /// These SIDs serve two uses: CheckOwner compares folder owners against them, and SafeAcl
        /// grants them access. SidUsers appears only in the ACL, with read-and-execute rights.
        /// </summary>
        static readonly SecurityIdentifier SidSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        static readonly SecurityIdentifier SidAdmins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        static readonly SecurityIdentifier SidUsers = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
        static readonly SecurityIdentifier SidTrustedInstaller =
            new SecurityIdentifier("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464");

        /// <summary>
        /// Returns SetupTarget.Prod() whatever the options are, so the dry-run flag checked below
        /// (t.Dry) comes from the target.
        /// </summary>
        static SetupTarget Target(SetupOptions o) { return SetupTarget.Prod(); }

        /// <summary>
        /// Writes one JSON line and flushes it. An IOException, such as a closed stdout, is
        /// swallowed so that reporting cannot fail the command. It returns 0 in every case.
        /// </summary>
        static int Out(JsonObj j) {
            try { Console.Out.WriteLine(j.ToString()); Console.Out.Flush(); }
            catch (IOException) {}
            return 0;
        }

        // ---------------- install ----------------

        /// <summary>このプロセスがデータ置き場を確保したか。ログを書く前に見る。</summary>
        static bool dataReady;

        /// <summary>MoveFileExW で原子的に置き換える。</summary>
        const uint MOVEFILE_REPLACE_EXISTING = 0x1, MOVEFILE_DELAY_UNTIL_REBOOT = 0x4, MOVEFILE_WRITE_THROUGH = 0x8;
        /// <summary>
        /// SetLastError lets WriteAtomic read the failure code. ScheduleDelete passes a null target
        /// with MOVEFILE_DELAY_UNTIL_REBOOT, which asks Windows to delete the source at the next
        /// boot.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern bool MoveFileExW(string from, string to, uint flags);

        public static int Install(SetupOptions o) {
            var steps = new List<string>();
            SetupTarget t = null;
            // Reset on every call, so the log stays closed until EnsureDataDir succeeds in this
            // run.
            dataReady = false;
            try {
                t = Target(o);
                if (o.Ui) SetupUi.DetachConsoleIfOwned();
                // Elevation is checked before anything on disk is touched. With --ui, the process
                // relaunches itself elevated with the same pass-through switches and returns that
                // result; otherwise it fails with exit 3.
                if (!t.Dry && !Procs.IsAdmin()) {
                    if (o.Ui) return SetupUi.RelaunchElevated("install --ui" + o.PassThrough());
                    throw new SetupError("NEED_ADMIN", 3);
                }
                if (!t.Dry && Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
                    throw new SetupError("WRONG_BITNESS", 1);

                var origins = Origins(o);
                string self = Procs.SelfPath();
                // When the running exe is already the installed one, bytes stays null and the copy
                // step reports "same-file". Otherwise the whole file is read into memory now,
                // before anything is stopped or changed.
                bool same = Procs.SamePath(self, t.ExePath);
                byte[] bytes = same ? null : File.ReadAllBytes(self);

                // リパースポイント検査
                CheckNotReparse(Path.GetDirectoryName(t.InstallDir));
                // The parent is checked before the install folder. A path that does not exist
                // passes, because CheckNotReparse returns early.
                CheckNotReparse(t.InstallDir);
                // 既存の置き場の持ち主を確かめる（実行中のユーザーも可）
                if (!t.Dry)
                    foreach (var p in new[] { Path.GetDirectoryName(t.InstallDir), t.InstallDir })
                        if (Directory.Exists(p)) CheckOwner(p, "DIR_UNSAFE", true);
                // EnsureDataDir can throw DATA_DIR_UNSAFE or DIR_UNSAFE. Only after it succeeds
                // can WriteInstallLog write anything.
                string data = EnsureDataDir(t);
                steps.Add("data=" + data);

                string before = t.Scm.State();
                // True for any service state other than absent or stopped. For example,
                // before="running" gives stoppedService=true.
                bool stopped = before != "absent" && before != "stopped";
                if (stopped) StopAndWait(t);
                int hosts, killed;
                // Waits up to WaitMs for processes running from ExePath and reports how many were
                // found and killed. If any are still alive, install aborts with HOST_STUCK before
                // the install folder is changed.
                int live = Procs.WaitGoneOrKill(t.ExePath, o.WaitMs, out hosts, out killed);
                steps.Add("before=" + before + " stopped=" + stopped + " hosts=" + hosts + " killed=" + killed + " left=" + live);
                if (live > 0) throw new SetupError("HOST_STUCK", 1);

                Directory.CreateDirectory(t.InstallDir);
                // Leftover .new and .old- files from earlier runs are removed before ReplaceFile
                // reuses those names.
                CleanLeftovers(t);
                string copied = same ? "same-file" : ReplaceFile(t, t.ExePath, bytes);
                WriteAtomic(t.ManifestPath, Encoding.ASCII.GetBytes(ManifestJson(t, origins) + "\n"));
                steps.Add("copied=" + copied);
                // Runs after the manifest is written, so EstimatedSize counts both files.
                WriteUninstallEntry(t);
                WriteHostReg(t);
                // CreateOrUpdate returns true when a new service was created. The service is only
                // started after the exe, manifest and registry entries are in place.
                bool created = t.Scm.CreateOrUpdate(BinPath(t));
                t.Scm.Start(30000);
                int pid = t.Scm.Pid();
                steps.Add("service=" + (created ? "created" : "updated") + " state=" + t.Scm.State());
                WriteInstallLog(t, "install ok " + string.Join(" / ", steps.ToArray()));

                Out(new JsonObj()
                    .B("ok", true).S("op", "install").S("mode", t.Mode)
                    .S("version", Config.HostVersion)
                    .S("before", before).B("stoppedService", stopped)
                    .N("hostsFound", hosts).N("hostsKilled", killed)
                    .S("copied", copied).N("origins", origins.Count)
                    .S("service", created ? "created" : "updated").S("serviceState", t.Scm.State()).N("servicePid", pid)
                    .S("data", data).S("installDir", t.InstallDir));
                if (o.Ui) SetupUi.InstallDone(null);
                return 0;
            } catch (Exception e) {
                // t is still null if Target threw, and Fail handles that case.
                return Fail("install", e, t, steps, o.Ui);
            }
        }

        /// <summary>
        /// The pid is read before Stop so the process can still be waited on afterwards. A pid of 0
        /// or less skips the wait.
        /// </summary>
        static void StopAndWait(SetupTarget t) {
            int pid = t.Scm.Pid();
            t.Scm.Stop(30000);
            if (pid > 0) Procs.WaitPidExit(pid, 15000);
        }

        /// <summary>
        /// Maps the exception to an error code and exit code. A SetupError keeps its own code, exit
        /// and Win32 value. UnauthorizedAccessException becomes ACCESS_DENIED. IOException and its
        /// subclasses become IO_ERROR, carrying the HResult. Win32Exception becomes WIN32, carrying
        /// the native code. Anything else becomes UNEXPECTED:&lt;type name&gt;. All mapped cases
        /// exit 1.
        /// </summary>
        static int Fail(string op, Exception e, SetupTarget t, List<string> steps, bool ui) {
            var se = e as SetupError;
            string code;
            int exit;
            int w32 = 0;
            if (se != null) { code = se.Code; exit = se.Exit; w32 = se.Win32; }
            else if (e is UnauthorizedAccessException) { code = "ACCESS_DENIED"; exit = 1; }
            else if (e is IOException) { code = "IO_ERROR"; exit = 1; w32 = e.HResult; }
            else if (e is Win32Exception) { code = "WIN32"; exit = 1; w32 = ((Win32Exception)e).NativeErrorCode; }
            else { code = "UNEXPECTED:" + e.GetType().Name; exit = 1; }
            // USAGE and NEED_ADMIN are not logged. Other codes are logged only if dataReady was
            // already set.
            if (t != null && code != "USAGE" && code != "NEED_ADMIN")
                WriteInstallLog(t, op + " failed " + code + " w32=" + w32 + " / " + string.Join(" / ", steps.ToArray()));
            Out(new JsonObj().B("ok", false).S("op", op).S("error", code).N("win32", w32)
                .S("mode", t == null ? null : t.Mode).S("steps", string.Join(" / ", steps.ToArray())));
            // The UI result dialog is skipped for USAGE. An uninstall failure never reports a
            // pending reboot.
            if (ui && code != "USAGE") {
                if (op == "install") SetupUi.InstallDone(code);
                else SetupUi.UninstallDone(code, false);
            }
            return exit;
        }

        /// <summary>
        /// The store origin always comes first. Each extra origin must match OriginRe, or the whole
        /// install fails with BAD_ORIGIN and exit 2. Repeats are dropped, so ["x","x"] becomes
        /// [store, x], and passing the store origin again adds nothing.
        /// </summary>
        static List<string> Origins(SetupOptions o) {
            var list = new List<string>();
            list.Add(SetupNames.StoreOrigin);
            foreach (string a in o.Origins) {
                if (!SetupNames.OriginRe.IsMatch(a)) throw new SetupError("BAD_ORIGIN", 2);
                if (!list.Contains(a)) list.Add(a);
            }
            return list;
        }

        static string BinPath(SetupTarget t) {
            // The exe path is quoted so a path with spaces stays one token, and the service is
            // launched with the "service" verb.
            return "\"" + t.ExePath + "\" service";
        }

        /// <summary>native messaging の manifest を組み立てる。</summary>
        public static string ManifestJson(SetupTarget t, List<string> origins) {
            // The origins array is built by hand from Json.Str values and inserted with Raw, so it
            // is written as a JSON array and not escaped as one string. For example, two origins
            // give ["a","b"].
            var allowed = new StringBuilder("[");
            for (int i = 0; i < origins.Count; i++) {
                if (i > 0) allowed.Append(',');
                allowed.Append(Json.Str(origins[i]));
            }
            allowed.Append(']');
            return new JsonObj()
                .S("name", SetupNames.HostName)
                .S("description", "Quavito PC認証アプリ（このPCの番号と署名を返すだけ）")
                .S("path", t.ExePath).S("type", "stdio")
                .Raw("allowed_origins", allowed.ToString()).ToString();
        }

        static void WriteHostReg(SetupTarget t) {
            using (RegistryKey root = t.OpenRoot(true))
            using (RegistryKey k = root.CreateSubKey(SetupNames.ChromeHostKey)) {
                // The key's default value points at the manifest file path.
                k.SetValue("", t.ManifestPath, RegistryValueKind.String);
            }
        }

        static void WriteUninstallEntry(SetupTarget t) {
            // Only files that exist are counted. EstimatedSize is in KB, rounded up: 1025 bytes
            // gives 2.
            long size = 0;
            foreach (string f in new[] { t.ExePath, t.ManifestPath })
                if (File.Exists(f)) size += new FileInfo(f).Length;
            string exe = "\"" + t.ExePath + "\"";
            using (RegistryKey root = t.OpenRoot(true))
            using (RegistryKey k = root.CreateSubKey(SetupNames.UninstallKey)) {
                k.SetValue("DisplayName", "Quavito PC認証アプリ", RegistryValueKind.String);
                k.SetValue("DisplayVersion", Config.HostVersion, RegistryValueKind.String);
                k.SetValue("Publisher", "Quavito", RegistryValueKind.String);
                k.SetValue("InstallLocation", t.InstallDir, RegistryValueKind.String);
                k.SetValue("DisplayIcon", t.ExePath + ",0", RegistryValueKind.String);
                // DryArgs is appended so that running uninstall from the entry uses the same mode
                // as the install.
                k.SetValue("UninstallString", exe + " uninstall" + t.DryArgs(), RegistryValueKind.String);
                k.SetValue("QuietUninstallString", exe + " uninstall --quiet" + t.DryArgs(), RegistryValueKind.String);
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                k.SetValue("EstimatedSize", (int)((size + 1023) / 1024), RegistryValueKind.DWord);
                k.SetValue("URLInfoAbout", "https://quavito.example/", RegistryValueKind.String);
                k.SetValue("HelpLink", "https://quavito.example/support/", RegistryValueKind.String);
                k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"), RegistryValueKind.String);
            }
        }

        public static string InstalledVersion(SetupTarget t) {
            // Returns null when the root key, the subkey or a string DisplayVersion is missing,
            // and also on any exception.
            try {
                using (RegistryKey root = t.OpenRoot(false)) {
                    if (root == null) return null;
                    using (RegistryKey k = root.OpenSubKey(SetupNames.UninstallKey, false))
                        return k == null ? null : k.GetValue("DisplayVersion") as string;
                }
            } catch (Exception) {
                return null;
            }
        }

        static void WriteAtomic(string path, byte[] bytes) {
            // The bytes go to a side file first, overwriting any stale .new file. A first install
            // then does a plain move. An existing file is replaced in one MoveFileExW call with
            // write-through, and a failure throws REPLACE_FAILED with the last Win32 error.
            string tmp = path + ".new";
            File.WriteAllBytes(tmp, bytes);
            if (!File.Exists(path)) { File.Move(tmp, path); return; }
            if (!MoveFileExW(tmp, path, MOVEFILE_REPLACE_EXISTING | MOVEFILE_WRITE_THROUGH))
                throw new SetupError("REPLACE_FAILED", 1, System.Runtime.InteropServices.Marshal.GetLastWin32Error());
        }

        // ---------------- uninstall ----------------

        public static int Uninstall(SetupOptions o) {
            // Order of uninstall: confirm, elevate, and hand off if needed; stop the service and
            // host processes, then delete the service; then remove the host key, files and logs.
            // The uninstall entry goes last, so if a file step throws FILE_LOCKED, the entry is
            // kept and uninstall can be run again.
            var steps = new List<string>();
            SetupTarget t = null;
            // Here the UI is on unless --quiet is given; install turns the UI on only with --ui.
            bool ui = !o.Quiet;
            dataReady = false;
            try {
                t = Target(o);
                if (ui) SetupUi.DetachConsoleIfOwned();
                // Confirmation is asked only once. Setting Confirmed makes PassThrough's caller
                // send --confirmed on relaunch, so the elevated process does not ask again.
                if (ui && !o.Confirmed) {
                    // 取り消しは cancelled として exit 0 で返す
                    if (!SetupUi.ConfirmUninstall()) { Out(new JsonObj().B("ok", true).S("op", "uninstall").B("cancelled", true)); return 0; }
                    // 確認済みとして続ける（昇格後は再確認しない）
                    o.Confirmed = true;
                }
                if (!t.Dry && !Procs.IsAdmin()) {
                    if (ui) return SetupUi.RelaunchElevated("uninstall --confirmed" + o.PassThrough());
                    throw new SetupError("NEED_ADMIN", 3);
                }

                string self = Procs.SelfPath();
                // Running from inside InstallDir would keep the exe locked during deletion. A copy
                // started with --from-copy skips this branch, so the handoff happens only once.
                if (!o.FromCopy && Procs.IsUnder(self, t.InstallDir)) {
                    // 置き場の中から動いているなら、一時フォルダのコピーに引き継ぐ
                    string copyDir = Path.Combine(t.TempRoot, "QuavitoPcAuth-uninstall-" + Guid.NewGuid().ToString("N"));
                    if (Directory.Exists(copyDir) || File.Exists(copyDir)) throw new SetupError("TEMP_UNSAFE", 1);
                    if (t.Dry) {
                        // ドライランでは ACL を付けない
                        Directory.CreateDirectory(copyDir);
                    } else {
                        CheckNotReparse(t.TempRoot);
                        // The folder is created with SafeAcl and then checked again for a reparse
                        // point and its owner. A folder that does not pass is rejected before the
                        // exe is copied into it.
                        Directory.CreateDirectory(copyDir, SafeAcl());
                        CheckNotReparse(copyDir);
                        CheckOwner(copyDir, "TEMP_UNSAFE", false);    // 持ち主の怪しいフォルダにコピーを置かない
                    }
                    string copyExe = Path.Combine(copyDir, SetupNames.ExeName);
                    File.WriteAllBytes(copyExe, File.ReadAllBytes(self));
                    // The copy is told this process's pid so it can wait for this process to exit,
                    // and it gets the quiet flag and the pass-through switches.
                    string args = "uninstall --from-copy --confirmed --parent-pid " + Procs.SelfPid()
                                + (o.Quiet ? " --quiet" : "") + o.PassThrough();
                    int pid = Procs.StartDetached(copyExe, args);
                    // This process only reports the handoff and the copy's pid; the copy does the
                    // actual removal.
                    Out(new JsonObj().B("ok", true).S("op", "uninstall").S("mode", t.Mode).B("handedOff", true).N("copyPid", pid));
                    return 0;
                }
                // 呼び出し元のプロセスが終わるまで待つ
                if (o.ParentPid > 0) Procs.WaitPidExit(o.ParentPid, 30000);

                // 鍵は消さない。
                string before = t.Scm.State();
                if (before != "absent" && before != "stopped") StopAndWait(t);
                int hosts, killed;
                int live = Procs.WaitGoneOrKill(t.ExePath, o.WaitMs, out hosts, out killed);
                // Delete is called only when the service existed in some form.
                if (before != "absent") t.Scm.Delete();
                steps.Add("service=" + before + " hosts=" + hosts + " killed=" + killed + " left=" + live);

                bool hostReg = DeleteKey(t, SetupNames.ChromeHostKey);
                string files = DeleteInstallFiles(t);
                string logs = DeleteLogs(t);
                bool entry = DeleteKey(t, SetupNames.UninstallKey);
                // A copy schedules its own exe for deletion at reboot, and schedules its folder
                // only if that succeeded. "left" means scheduling failed or this is a dry run; "-"
                // means no copy is involved.
                string selfCopy = o.FromCopy ? (ScheduleDelete(t, self) ? "pending_reboot" : "left") : "-";
                if (o.FromCopy && selfCopy == "pending_reboot") ScheduleDelete(t, Path.GetDirectoryName(self));
                steps.Add("files=" + files + " logs=" + logs);

                // Key existence and the mark are only reported here.
                string keyPcp = KeyStore.ExistsText(KeyStore.Pcp, Config.KeyName());
                string keySoft = KeyStore.ExistsText(KeyStore.Soft, Config.KeyName());
                string mark = KeyStore.ReadMark(Config.KeyName()) == KeyStore.MarkValue ? "yes" : "no";
                Out(new JsonObj().B("ok", true).S("op", "uninstall").S("mode", t.Mode).S("before", before)
                    .N("hostsFound", hosts).N("hostsKilled", killed).B("hostReg", hostReg)
                    .S("files", files).S("logs", logs).B("entry", entry).S("selfCopy", selfCopy)
                    .S("keyPcp", keyPcp).S("keySoft", keySoft).S("mark", mark));
                // The UI is told a reboot is pending only when install files were scheduled, not
                // when just the copy was.
                if (ui) SetupUi.UninstallDone(null, files == "pending_reboot");
                return 0;
            } catch (Exception e) {
                return Fail("uninstall", e, t, steps, ui);
            }
        }

        /// <summary>
        /// Returns true only when the subkey existed and its whole tree was deleted, and false when
        /// the root or the subkey is missing.
        /// </summary>
        static bool DeleteKey(SetupTarget t, string sub) {
            using (RegistryKey root = t.OpenRoot(false)) {
                if (root == null) return false;
                using (RegistryKey k = root.OpenSubKey(sub, false)) { if (k == null) return false; }
                root.DeleteSubKeyTree(sub, false);
                return true;
            }
        }

        /// <summary>本体と manifest を消す。消せないものは rename して再起動時の削除を予約する。
        /// 戻り値: deleted / pending_reboot / absent / dir_not_empty。</summary>
        static string DeleteInstallFiles(SetupTarget t) {
            if (!Directory.Exists(t.InstallDir)) return "absent";
            bool pending = false;
            var names = new List<string>();
            names.Add(t.ExePath);
            names.Add(t.ManifestPath);
            names.Add(t.ManifestPath + ".new");
            // The wildcard also collects leftover pcauth.exe.new and .old- files. Names are
            // compared as exact strings when collected.
            foreach (string f in Directory.GetFiles(t.InstallDir, "pcauth.exe*")) if (!names.Contains(f)) names.Add(f);
            foreach (string f in names) {
                if (!File.Exists(f)) continue;
                if (TryDelete(f)) continue;
                // 開いているファイルは rename して再インストールのパスを空ける
                string old = f + ".old-" + DateTime.UtcNow.Ticks.ToString();
                try { File.Move(f, old); } catch (IOException) { old = f; }
                if (!ScheduleDelete(t, old)) throw new SetupError("FILE_LOCKED", 1);
                pending = true;
            }
            // The folder is also scheduled for deletion and left in place for now, since it still
            // holds files.
            if (pending) {
                ScheduleDelete(t, t.InstallDir);   // フォルダも再起動時に消す
                return "pending_reboot";
            }
            // Deletes are not recursive. Any unknown entry leaves the folder in place with
            // dir_not_empty, and the parent is removed only when it is empty too.
            if (Directory.GetFileSystemEntries(t.InstallDir).Length > 0) return "dir_not_empty";
            Directory.Delete(t.InstallDir, false);
            string parent = Path.GetDirectoryName(t.InstallDir);
            if (Directory.Exists(parent) && Directory.GetFileSystemEntries(parent).Length == 0) Directory.Delete(parent, false);
            return "deleted";
        }

        /// <summary>
        /// Only the four known log names are removed, and failures are ignored. Folders are removed
        /// from the inside out, stopping at the first one that is not empty. For example, an extra
        /// file in logs returns dir_not_empty and keeps both DataDir and its parent.
        /// </summary>
        static string DeleteLogs(SetupTarget t) {
            string logDir = Path.Combine(t.DataDir, "logs");
            if (!Directory.Exists(logDir)) return "absent";
            if (!DataDirSafe(t)) return "skipped-unsafe";      // 安全でないフォルダには触らない
            foreach (string f in new[] { "service.log", "service.log.old", "install.log", "install.log.old" })
                TryDelete(Path.Combine(logDir, f));
            foreach (string d in new[] { logDir, t.DataDir, Path.GetDirectoryName(t.DataDir) }) {
                if (!Directory.Exists(d)) continue;
                if (Directory.GetFileSystemEntries(d).Length > 0) return "dir_not_empty";
                Directory.Delete(d, false);
            }
            return "deleted";
        }

        /// <summary>本体ファイルを置く。通常は原子的な差し替え、使用中なら旧版を rename して退かし、
        /// 消せなければ再起動時の削除を予約する。</summary>
        static string ReplaceFile(SetupTarget t, string dest, byte[] bytes) {
            // Returns written for a new file and replaced for an in-place MoveFileExW swap. If the
            // swap fails, the old file is renamed to .old-<ticks>, the new one is moved into
            // place, and the backup is deleted or scheduled for deletion at reboot; that path
            // returns replaced-locked.
            string src = dest + ".new";
            File.WriteAllBytes(src, bytes);
            if (!File.Exists(dest)) { File.Move(src, dest); return "written"; }
            // MoveFileExW で原子的に置き換える
            if (MoveFileExW(src, dest, MOVEFILE_REPLACE_EXISTING | MOVEFILE_WRITE_THROUGH)) return "replaced";
            string backup = dest + ".old-" + DateTime.UtcNow.Ticks.ToString();
            File.Move(dest, backup);
            File.Move(src, dest);
            if (!TryDelete(backup)) ScheduleDelete(t, backup);   // 使用中なら再起動時に消す
            return "replaced-locked";
        }

        static bool TryDelete(string f) {
            // Returns true when the file was deleted or was already missing, and false on IO or
            // access errors. Other exceptions are passed on to the caller.
            try { if (File.Exists(f)) File.Delete(f); return true; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>再起動時の削除を予約する（PendingFileRenameOperations）。ドライランでは予約しない。</summary>
        static bool ScheduleDelete(SetupTarget t, string path) {
            // In a dry run nothing is scheduled and the result is false, so callers report "left"
            // or throw FILE_LOCKED.
            if (t.Dry) return false;
            return MoveFileExW(path, null, MOVEFILE_DELAY_UNTIL_REBOOT);
        }

        /// <summary>置き場に残った .new / .old- のファイルを消す。</summary>
        static void CleanLeftovers(SetupTarget t) {
            if (!Directory.Exists(t.InstallDir)) return;
            // The pattern requires a dot after the exe name, and only names ending in .new or
            // containing .old- are removed, for example pcauth.exe.new or pcauth.exe.old-<ticks>.
            // Delete failures are ignored.
            foreach (string f in Directory.GetFiles(t.InstallDir, "pcauth.exe.*")) {
                string n = Path.GetFileName(f);
                if (n.EndsWith(".new", StringComparison.OrdinalIgnoreCase) || n.IndexOf(".old-", StringComparison.OrdinalIgnoreCase) >= 0)
                    TryDelete(f);
            }
        }

        /// <summary>データ置き場（親・本体・logs）を確かめ、無ければ作って ACL を揃える。
        /// 戻り値: secured / dry-run(acl-skipped)。</summary>
        static string EnsureDataDir(SetupTarget t) {
            string vendor = Path.GetDirectoryName(t.DataDir);
            string logDir = Path.Combine(t.DataDir, "logs");
            string[] dirs = { vendor, t.DataDir, logDir };
            // All three levels are checked before any are created, so a foreign owner or reparse
            // point stops the install with nothing created.
            foreach (string d in dirs) {
                CheckNotReparse(d);
                if (!t.Dry && Directory.Exists(d)) CheckOwner(d, "DATA_DIR_UNSAFE", false);
            }
            // A dry run creates the folders with inherited permissions and still opens the log.
            if (t.Dry) { Directory.CreateDirectory(logDir); dataReady = true; return "dry-run(acl-skipped)"; }
            foreach (string d in dirs) {
                if (!Directory.Exists(d)) Directory.CreateDirectory(d, SafeAcl());
                // SafeAcl is applied again to folders that already existed, so their owner and
                // rules are reset on every install.
                Directory.SetAccessControl(d, SafeAcl());
            }
            dataReady = true;
            return "secured";
        }

        /// <summary>データ置き場がリパースポイントでなく、持ち主が安全かを確かめる。</summary>
        static bool DataDirSafe(SetupTarget t) {
            // Runs the same checks as EnsureDataDir but turns a SetupError into false. Other
            // exceptions still propagate.
            try {
                foreach (string d in new[] { Path.GetDirectoryName(t.DataDir), t.DataDir, Path.Combine(t.DataDir, "logs") }) {
                    CheckNotReparse(d);
                    if (!t.Dry && Directory.Exists(d)) CheckOwner(d, "DATA_DIR_UNSAFE", false);
                }
                return true;
            } catch (SetupError) {
                return false;
            }
        }

        static void CheckNotReparse(string dir) {
            // Looks only at the given path's own attributes; callers pass each level separately. A
            // missing path passes.
            if (!Directory.Exists(dir) && !File.Exists(dir)) return;
            if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0)
                throw new SetupError("DIR_UNSAFE", 1);
        }

        /// <summary>持ち主が SYSTEM・Administrators・TrustedInstaller であることを確かめる。
        /// allowSelf なら実行中のユーザーも通す。</summary>
        static void CheckOwner(string d, string code, bool allowSelf) {
            // Reads only the owner section, as a SID. Ownership by anyone else, or an owner that
            // is not a SID, throws the given code with exit 1.
            IdentityReference o = Directory.GetAccessControl(d, AccessControlSections.Owner).GetOwner(typeof(SecurityIdentifier));
            var sid = o as SecurityIdentifier;
            bool ok = sid != null && (sid.Equals(SidSystem) || sid.Equals(SidAdmins) || sid.Equals(SidTrustedInstaller));
            if (!ok && sid != null && allowSelf) using (var me = WindowsIdentity.GetCurrent()) ok = me.User != null && sid.Equals(me.User);
            if (!ok) throw new SetupError(code, 1);
        }

        static DirectorySecurity SafeAcl() {
            // Inheritance from the parent is cut and not copied. SYSTEM and Administrators get
            // full control, and Users get read-and-execute, all inherited by subfolders and files.
            var acl = new DirectorySecurity();
            // 持ち主は Administrators
            acl.SetOwner(SidAdmins);
            acl.SetAccessRuleProtection(true, false);   // 継承を切る
            const InheritanceFlags inh = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            acl.AddAccessRule(new FileSystemAccessRule(SidSystem, FileSystemRights.FullControl, inh, PropagationFlags.None, AccessControlType.Allow));
            acl.AddAccessRule(new FileSystemAccessRule(SidAdmins, FileSystemRights.FullControl, inh, PropagationFlags.None, AccessControlType.Allow));
            acl.AddAccessRule(new FileSystemAccessRule(SidUsers, FileSystemRights.ReadAndExecute, inh, PropagationFlags.None, AccessControlType.Allow));
            return acl;
        }

        // ---------------- ログ ----------------

        static void WriteInstallLog(SetupTarget t, string line) {
            try {
                if (!dataReady) return;        // データ置き場を確保していなければ書かない
                string logDir = Path.Combine(t.DataDir, "logs");
                if (!Directory.Exists(logDir)) return;
                string f = Path.Combine(logDir, "install.log");
                // Above 262144 bytes the log is rotated: the old .old file is replaced, so at most
                // two log files are kept.
                if (File.Exists(f) && new FileInfo(f).Length > 262144) {
                    string old = f + ".old";
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(f, old);
                }
                // Each line carries a local timestamp, the mode and the host version, and is
                // written as UTF-8 without a BOM.
                File.AppendAllText(f, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + t.Mode + "] v" + Config.HostVersion + " " + line + Environment.NewLine, new UTF8Encoding(false));
            } catch (Exception) {}   // ログの失敗でコマンドを落とさない
        }
    }
}
