/*
 * Opens, creates, checks and recreates the RSA-2048 signing key, and records TPM use in the
 * registry. Get first reads the TBS state. With no TPM it uses the software provider, unless a
 * registry mark or a Platform Crypto Provider key shows the TPM was used before. With a working
 * TPM it opens or creates the key there and proves it by exporting the public part and signing. A
 * failing key is recreated only for cleared-TPM codes, and only after a probe key signs, a second
 * check fails and no recreate started within the last hour.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32;

namespace Quavito.PcAuth
{
    // --- キーストア ------------------------------------------------------------
    // 秘密鍵はPCP（TPM2.0）に置く。TPMが無いときはソフトウェアKSPへ落とす。
    // RSA-2048固定。

    internal static class KeyStore
    {
        public static CngProvider Pcp { get { return pcp; } }
        public static CngProvider Soft { get { return CngProvider.MicrosoftSoftwareKeyStorageProvider; } }
        public const string PcpName = "Microsoft Platform Crypto Provider";
        public const string MarkValue = "tpm";
        public const string PrevSuffix = ".prev";         // 再生成前の鍵のPC-ID
        public const string RecreatedAtSuffix = ".recreatedAt"; // 直近再生成のUTC時刻
        public const string RecreateReasonSuffix = ".recreateReason";
        /// <summary>
        /// Recover treats only these two codes, after LooksCleared folds their variants in, as a
        /// sign of a cleared TPM.
        /// </summary>
        public const uint TPM_20_E_INTEGRITY = 0x8028009F;
        public const uint TPM_E_PCP_WRONG_PARENT = 0x8029040E;

        private static readonly CngProvider pcp = new CngProvider(PcpName);
        /// <summary>
        /// Minimum time between two recreate attempts for the same key, checked against the stored
        /// .recreatedAt value.
        /// </summary>
        private static readonly TimeSpan RecreateGap = TimeSpan.FromHours(1);

        /// <summary>
        /// Silent forbids any UI prompt, and MachineKey is added only when Config.UseMachineKey is
        /// true. Create uses the same scope, so Exists, Open and Create all look in one store.
        /// </summary>
        private static CngKeyOpenOptions OpenOpt()
        {
            CngKeyOpenOptions o = CngKeyOpenOptions.Silent;
            if (Config.UseMachineKey()) o |= CngKeyOpenOptions.MachineKey;
            return o;
        }

        /// <summary>通常経路: PCPの既存鍵 / 無ければ生成 / TPMが無ければソフトキー。</summary>
        public static KeyHandle Get(bool allowCreate, List<string> notes)
        {
            return Get(Config.KeyName(), allowCreate, Config.TpmSim(), notes);
        }

        /// <summary>
        /// Returns an open handle or throws KeyFailure. TBS states other than "none" and "ok" throw
        /// TPM_OFF with kind tbs_&lt;state&gt;. notes collects non-fatal events such as failed
        /// registry writes and may be null.
        /// </summary>
        public static KeyHandle Get(string name, bool allowCreate, string sim, List<string> notes)
        {
            // TBSの状態でPCPへ行くかを先に分ける
            TpmInfo tpm = Tpm.Read();
            string tbs = tpm.State;
            // Simulation tokens can force the TBS state to none or error before the branch below.
            if (Sim.Has(sim, "no-tpm")) tbs = "none";
            else if (Sim.Has(sim, "tbs-error")) tbs = "error";
            if (tbs == "none")
            {
                // Throws rather than opening or creating a software key under the same name when
                // this PC shows earlier TPM use; the detail names the trace, e.g. "mark+pcp-key".
                string used = TpmUsedBefore(name);
                if (used != null)
                    throw new KeyFailure("TPM_OFF", "tbs_none_with_trace",
                        "tbs=none but this PC used a TPM key before (" + used + ")");
                // The software path skips the self-test, the registry mark and the prev lookup, so
                // Mark and Prev stay null on it.
                KeyHandle s = OpenOrCreate(Soft, name, allowCreate, "soft", "none");
                s.Check = s.Created ? "new" : "ok";
                return s;
            }
            if (tbs != "ok")
                throw new KeyFailure("TPM_OFF", "tbs_" + tbs, "tbs state=" + tbs + " rc=0x" + tpm.TbsResult.ToString("X8"));
            CngProvider p = Sim.Has(sim, "tpm-off") ? simMissing : Pcp;
            Stopwatch sw = Stopwatch.StartNew();
            bool hasKey;
            // Any CryptographicException from the existence query is treated as the provider being
            // unusable, not as a missing key.
            try { hasKey = CngKey.Exists(name, p, OpenOpt()); }
            catch (CryptographicException e) { throw new KeyFailure("TPM_OFF", "provider_failed", "platform provider failed " + Json.HResult(e)); }
            if (!hasKey)
            {
                // The two-argument KeyFailure leaves Kind null.
                if (!allowCreate) throw new KeyFailure("NO_KEY", "key not found in " + p.Provider);
                KeyHandle created = new KeyHandle();
                created.KeyType = MarkValue;
                created.TpmState = "ok";
                // overwrite is false here, so a key that appeared under this name after the check
                // makes Create fail instead of being replaced.
                try { created.Key = Create(p, name, false); }
                catch (CryptographicException e) { throw new KeyFailure("TPM_OFF", "create_failed", "create failed " + Json.HResult(e)); }
                created.Created = true;
                created.Check = "new";
                // 退役した鍵のprevを新しい鍵へ持ち越さない
                if (ReadMarkText(name + PrevSuffix) != null && DeleteExtra(name, PrevSuffix, sim, notes))
                    Note(notes, "prev_cleared:key_missing");
                // Elapsed time covers the existence check and the creation, but not the registry
                // writes that follow.
                created.ElapsedMs = sw.ElapsedMilliseconds;
                // WriteMark returns "present", "written" or "error:<exception type>". Only the
                // last is noted, e.g. as mark_write_failed:mark:UnauthorizedAccessException.
                created.Mark = WriteMark(name, sim);
                if (created.Mark.StartsWith("error:", StringComparison.Ordinal)) Note(notes, "mark_write_failed:mark:" + created.Mark.Substring(6));
                created.Prev = PrevFor(name, created.Key);
                return created;
            }

            // 既存鍵を一度当てて判定する
            OldCheck first = CheckOld(p, name, sim);
            KeyHandle done;
            // Code 0 means the open, the public-key export and the test signature all succeeded.
            // Any failure goes to Recover, which either returns a handle or throws.
            if (first.Code == 0)
                done = first.ToHandle("ok");
            else
                done = Recover(p, name, first, sim, allowCreate, notes);
            // On this path the elapsed time also includes the check, probe and recreate steps.
            done.ElapsedMs = sw.ElapsedMilliseconds;
            done.Mark = WriteMark(name, sim);
            // マークが書けなかったときは記録する
            if (done.Mark.StartsWith("error:", StringComparison.Ordinal)) Note(notes, "mark_write_failed:mark:" + done.Mark.Substring(6));
            // Prev is non-null only when a stored retired PC-ID differs from the key now in hand,
            // as happens right after a recreate.
            done.Prev = PrevFor(name, done.Key);
            return done;
        }

        /// <summary>
        /// Result of one pass of CheckOld. On success Key is open and Code is 0; on failure Key is
        /// null, Code holds the HRESULT and Stage names the step that failed.
        /// </summary>
        private sealed class OldCheck
        {
            public CngKey Key;
            public string PcId;
            public uint Code;
            public string Stage;

            /// <summary>
            /// The caller takes ownership of Key through the returned handle.
            /// </summary>
            public KeyHandle ToHandle(string check)
            {
                KeyHandle h = new KeyHandle();
                h.Key = Key;
                h.KeyType = MarkValue;
                h.TpmState = "ok";
                h.Created = false;
                h.Check = check;
                return h;
            }
        }

        /// <summary>既存鍵の実体確認。公開鍵の取得に加えて署名まで当てる。</summary>
        private static OldCheck CheckOld(CngProvider p, string name, string sim)
        {
            OldCheck res = new OldCheck();
            CngKey k = null;
            // Stage is advanced before each step, so a failure reason records where it stopped,
            // e.g. 0x8028009F/sign.
            res.Stage = "open";
            try
            {
                k = CngKey.Open(name, p, OpenOpt());
                res.Stage = "pub";
                res.PcId = Spki.PcId(PublicSpki(k));
                res.Stage = "sign";
                SelfTestSign(k, Sim.OldKeyFailure(sim));
                res.Key = k;
                res.Code = 0;
                return res;
            }
            catch (CryptographicException e)
            {
                // The partly checked key is released here; only the success path hands k to the
                // caller.
                if (k != null) k.Dispose();
                // HRESULTs are cast to uint so they compare against constants like 0x8028009F. A
                // zero HRESULT is forced to a nonzero code because Code 0 means success.
                res.Code = (uint)e.HResult;
                if (res.Code == 0) res.Code = 0x80004005; // E_FAIL
                return res;
            }
        }

        /// <summary>
        /// 壊れた鍵の扱い。クリアされたTPMのコードでなければ鍵を残す。<para/>
        /// 作成が許されるときはプローブ鍵で鍵基盤を確かめ、もう一度当ててから作り直す。
        /// </summary>
        private static KeyHandle Recover(CngProvider p, string name, OldCheck first, string sim, bool allowCreate, List<string> notes)
        {
            // reason has the form <code>/<stage>, e.g. 0x8028009F/sign, and is reused as the kind
            // suffix and as the stored recreate reason.
            string reason = Hex(first.Code) + "/" + first.Stage;
            if (!LooksCleared(first.Code))
                throw new KeyFailure("TPM_OFF", "old_key_failed:" + reason,
                    "old key failed " + reason + " (not a cleared-TPM code: keep the key)");
            // The probe runs only when a recreate could follow. It shows the provider can still
            // create and sign before the old key is written off.
            if (allowCreate)
            {
                string probe = Probe(p, sim);
                if (probe != null)
                    throw new KeyFailure("TPM_OFF", "probe_failed:" + probe,
                        "old key failed " + reason + " and the probe key failed " + probe);
            }
            // 作る前にもう一度当てる
            OldCheck refetch = CheckOld(p, name, sim);
            // A key that works on the second try is kept and marked ok-on-recheck, with Created
            // false.
            if (refetch.Code == 0) return refetch.ToHandle("ok-on-recheck");
            // The second failure must also look cleared, though not necessarily with the same code
            // as the first.
            if (!LooksCleared(refetch.Code))
                throw new KeyFailure("TPM_OFF", "old_key_failed:" + Hex(refetch.Code) + "/" + refetch.Stage,
                    "old key failed again with another code");
            if (!allowCreate)
                throw new KeyFailure("TPM_OFF", "cleared_no_create", "the key looks cleared but creating is not allowed");
            // 直近1時間内に再生成が始まっていたら繰り返さない。未来の時刻は無視する
            string at = ReadMarkText(name + RecreatedAtSuffix);
            DateTime prev;
            // Example: a stored 10:00Z with now at 10:30Z gives 30 minutes, which is under the
            // gap, so this throws recreated_recently; at 11:05Z it proceeds. A stored time ahead
            // of now is noted and does not block.
            if (TryReadTime(at, out prev))
            {
                DateTime now = DateTime.UtcNow;
                if (now < prev) Note(notes, "recreate_gap_ignored:future");
                else if (now - prev < RecreateGap)
                    throw new KeyFailure("TPM_OFF", "recreated_recently", "a recreate was started less than " + RecreateGap.TotalMinutes + " minutes ago");
            }
            else if (at != null) Note(notes, "recreate_gap_ignored:unreadable");
            // The PC-ID comes from whichever check got past the public-key stage. If both checks
            // failed at open it is null, and any stored prev is removed instead.
            string retired = first.PcId != null ? first.PcId : refetch.PcId;
            if (retired == null || !WriteExtra(name, PrevSuffix, retired, sim, notes))
                DeleteExtra(name, PrevSuffix, sim, notes); // 書けないときは古いIDを残さない
            // The timestamp and reason are written before the create, so a create that then fails
            // still counts toward the one-hour gap; write failures here are only noted.
            WriteExtra(name, RecreatedAtSuffix, DateTime.UtcNow.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'", CultureInfo.InvariantCulture), sim, notes);
            WriteExtra(name, RecreateReasonSuffix, reason, sim, notes);
            CngKey created;
            // overwrite is true, so the new key replaces the failing one under the same name.
            try { created = Create(p, name, true); }
            catch (CryptographicException e) { throw new KeyFailure("TPM_OFF", "recreate_failed:" + Json.HResult(e), "recreate failed " + Json.HResult(e)); }
            // The new key must sign before it is returned. If it can't, its handle is disposed,
            // but the persisted key stays under the name.
            try { SelfTestSign(created, Sim.NewKeyFailure(sim)); }
            catch (CryptographicException e)
            {
                created.Dispose();
                throw new KeyFailure("TPM_OFF", "recreated_key_failed:" + Json.HResult(e), "the recreated key cannot sign " + Json.HResult(e));
            }
            KeyHandle h = new KeyHandle();
            h.Key = created;
            h.KeyType = MarkValue;
            h.TpmState = "ok";
            h.Created = true;
            h.Recreated = true;
            h.RecreateReason = reason;
            h.Check = "recreated";
            return h;
        }

        /// <summary>
        /// Folds related TPM codes onto a base code before comparing. When the top 20 bits are
        /// 0x80280 and bit 0x80 is set, only the low six bits are kept on top of 0x80280080.
        /// Example: 0x802800DF becomes 0x8028009F, which matches TPM_20_E_INTEGRITY.
        /// </summary>
        public static bool LooksCleared(uint code)
        {
            if ((code & 0xFFFFF000) == 0x80280000 && (code & 0x80) != 0) code = 0x80280080 | (code & 0x3F);
            return code == TPM_20_E_INTEGRITY || code == TPM_E_PCP_WRONG_PARENT;
        }

        /// <summary>使い捨てのプローブ鍵を作って署名し、鍵基盤の状態を調べる。</summary>
        private static string Probe(CngProvider p, string sim)
        {
            // A fresh random name on each call keeps the probe from colliding with the real key or
            // with an earlier probe.
            string pname = "quavito-pcauth-probe-" + Guid.NewGuid().ToString("N");
            CngKey probe;
            try { probe = Create(p, pname, false); }
            catch (CryptographicException e) { return "create:" + Json.HResult(e); }
            try
            {
                SelfTestSign(probe, Sim.ProbeFailure(sim));
                return null;
            }
            catch (CryptographicException e) { return "sign:" + Json.HResult(e); }
            finally
            {
                // The probe is deleted from the provider on every path; if Delete throws, the
                // handle is still disposed.
                try { probe.Delete(); } catch (CryptographicException) { probe.Dispose(); }
            }
        }

        /// <summary>
        /// Signs a SHA-256 hash of a fixed ASCII string with PKCS#1 v1.5 padding. Only the success
        /// of signing is checked, and the signature is zeroed and dropped. A nonzero simCode throws
        /// first, as a CryptographicException carrying that HRESULT.
        /// </summary>
        private static void SelfTestSign(CngKey k, uint simCode)
        {
            if (simCode != 0) throw new CryptographicException((int)simCode);
            byte[] h;
            using (SHA256 s = SHA256.Create()) h = s.ComputeHash(System.Text.Encoding.ASCII.GetBytes("quavito-pcauth-selftest"));
            using (RSACng r = new RSACng(k))
            {
                byte[] sig = r.SignHash(h, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                Array.Clear(sig, 0, sig.Length);
            }
        }

        /// <summary>
        /// Keys are created with no export allowed and for signing only, with a 2048-bit length
        /// passed as the 4-byte integer that BitConverter gives.
        /// </summary>
        private static CngKey Create(CngProvider p, string name, bool overwrite)
        {
            CngKeyCreationParameters cp = new CngKeyCreationParameters();
            cp.Provider = p;
            CngKeyCreationOptions o = Config.UseMachineKey() ? CngKeyCreationOptions.MachineKey : CngKeyCreationOptions.None;
            if (overwrite) o |= CngKeyCreationOptions.OverwriteExistingKey;
            cp.KeyCreationOptions = o;
            cp.ExportPolicy = CngExportPolicies.None; // 秘密鍵の取得口を置かない
            cp.KeyUsage = CngKeyUsages.Signing;        // 署名専用
            cp.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(2048), CngPropertyOptions.None));
            return CngKey.Create(CngAlgorithm.Rsa, name, cp);
        }

        // PC-IDの形
        private static readonly System.Text.RegularExpressions.Regex PcIdShape =
            new System.Text.RegularExpressions.Regex(@"\A[0-9A-HJKMNP-TV-Z]{4}-[0-9A-HJKMNP-TV-Z]{4}-[0-9A-HJKMNP-TV-Z]{4}-[0-9A-HJKMNP-TV-Z]{4}\z",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>
        /// The stored value counts only if it matches PcIdShape: four hyphen-joined groups of four
        /// characters drawn from digits and capital letters other than I, L, O and U. It is
        /// returned only when it differs from the current key's PC-ID. If the current public key
        /// can't be read, the result is null.
        /// </summary>
        private static string PrevFor(string name, CngKey k)
        {
            string v = ReadMarkText(name + PrevSuffix);
            if (v == null || !PcIdShape.IsMatch(v)) return null;
            string cur;
            try { cur = Spki.PcId(PublicSpki(k)); }
            catch (CryptographicException) { return null; }
            return string.Equals(v, cur, StringComparison.Ordinal) ? null : v;
        }

        /// <summary>
        /// Accepts only the exact yyyy-MM-ddTHH:mm:ssZ form that Recover writes, read as UTC.
        /// Anything else returns false, and Recover notes it as unreadable.
        /// </summary>
        private static bool TryReadTime(string s, out DateTime t)
        {
            t = DateTime.MinValue;
            if (s == null) return false;
            return DateTime.TryParseExact(s, "yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'",
                CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t);
        }

        /// <summary>
        /// Uppercase eight-digit form with a 0x prefix, e.g. 0x8028009F.
        /// </summary>
        public static string Hex(uint v) { return "0x" + v.ToString("X8", CultureInfo.InvariantCulture); }

        // --- 使用マーク ------------------------------------------------------

        private static string TpmUsedBefore(string name)
        {
            // Returns null, "mark", "pcp-key" or "mark+pcp-key", depending on which traces of
            // earlier TPM use exist.
            string used = ReadMark(name) == MarkValue ? "mark" : null;
            try { if (CngKey.Exists(name, Pcp, OpenOpt())) used = used == null ? "pcp-key" : used + "+pcp-key"; }
            catch (CryptographicException) { /* 問い合わせの失敗はPCPの痕跡とはみなさない */ }
            return used;
        }

        public static string ReadMark(string name) { return ReadMarkText(name); }

        /// <summary>
        /// Returns null when the subkey or value is missing, when the value is not a string, or
        /// when access fails; callers cannot tell these cases apart.
        /// </summary>
        public static string ReadMarkText(string valueName)
        {
            try
            {
                using (RegistryKey k = Config.MarkHive().OpenSubKey(Config.MarkSubKey()))
                {
                    if (k == null) return null;
                    return k.GetValue(valueName) as string; // null・文字列以外は無し
                }
            }
            catch (SecurityException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (IOException) { return null; }
        }

        /// <summary>
        /// Returns "written", or "error:" plus the exception type name, e.g.
        /// error:SecurityException.
        /// </summary>
        private static string WriteMarkText(string valueName, string value)
        {
            try
            {
                // CreateSubKey opens the subkey or creates it, so the first write also creates the
                // path.
                using (RegistryKey k = Config.MarkHive().CreateSubKey(Config.MarkSubKey()))
                    k.SetValue(valueName, value, RegistryValueKind.String);
                return "written";
            }
            catch (SecurityException e) { return "error:" + e.GetType().Name; }
            catch (UnauthorizedAccessException e) { return "error:" + e.GetType().Name; }
            catch (IOException e) { return "error:" + e.GetType().Name; }
        }

        /// <summary>
        /// Returns null on success, including when the value or the subkey is absent; otherwise it
        /// returns the exception type name without a prefix.
        /// </summary>
        private static string DeleteMarkValue(string valueName)
        {
            try
            {
                using (RegistryKey k = Config.MarkHive().OpenSubKey(Config.MarkSubKey(), true))
                {
                    if (k != null && k.GetValue(valueName) != null) k.DeleteValue(valueName, false);
                }
                return null;
            }
            catch (SecurityException e) { return e.GetType().Name; }
            catch (UnauthorizedAccessException e) { return e.GetType().Name; }
            catch (IOException e) { return e.GetType().Name; }
        }

        /// <summary>
        /// Suffixed values sit beside the mark as &lt;name&gt;&lt;suffix&gt;, e.g.
        /// quavito-pcauth-v1.prev. A failure is noted as
        /// mark_write_failed:&lt;suffix&gt;:&lt;type&gt;, with the error: prefix stripped.
        /// </summary>
        private static bool WriteExtra(string name, string suffix, string value, string sim, List<string> notes)
        {
            string r = Sim.Has(sim, "mark-fail:" + suffix) ? "error:simulated" : WriteMarkText(name + suffix, value);
            if (r == "written") return true;
            Note(notes, "mark_write_failed:" + suffix + ":" + (r.StartsWith("error:", StringComparison.Ordinal) ? r.Substring(6) : r));
            return false;
        }

        /// <summary>
        /// Mirrors WriteExtra for deletions and notes failures as
        /// mark_delete_failed:&lt;suffix&gt;:&lt;type&gt;.
        /// </summary>
        private static bool DeleteExtra(string name, string suffix, string sim, List<string> notes)
        {
            string r = Sim.Has(sim, "mark-delete-fail:" + suffix) ? "simulated" : DeleteMarkValue(name + suffix);
            if (r == null) return true;
            Note(notes, "mark_delete_failed:" + suffix + ":" + r);
            return false;
        }

        private static void Note(List<string> notes, string kind) { if (notes != null) notes.Add(kind); }

        /// <summary>
        /// Writes the mark only when it isn't already "tpm", so a repeated call makes one read and
        /// returns "present".
        /// </summary>
        private static string WriteMark(string name, string sim)
        {
            if (ReadMark(name) == MarkValue) return "present";
            if (Sim.Has(sim, "mark-fail:mark")) return "error:simulated";
            return WriteMarkText(name, MarkValue);
        }

        /// <summary>リセット用（{name}.prev／.recreatedAt／.recreateReasonも削る）。
        /// 別のValueだけあるキーを消さない（親ごと消すのは、このツールのキーが他に無い場合だけ）。</summary>
        public static string DeleteMark(string name)
        {
            // Removes the mark and its three suffixed values, then removes the subkey only if no
            // other values or subkeys remain. Returns "absent" when the main value was missing,
            // even if suffixed values were deleted; "deleted" when it was removed; or
            // "error:<type>".
            try
            {
                string r;
                using (RegistryKey k = Config.MarkHive().OpenSubKey(Config.MarkSubKey(), true))
                {
                    if (k == null) return "absent";
                    if (k.GetValue(name) == null) r = "absent";
                    else { k.DeleteValue(name, false); r = "deleted"; }
                    foreach (string suffix in new string[] { PrevSuffix, RecreatedAtSuffix, RecreateReasonSuffix })
                        if (k.GetValue(name + suffix) != null) k.DeleteValue(name + suffix, false);
                    // Returning inside the using closes the key; the subkey is deleted only after
                    // the handle has been closed.
                    if (k.ValueCount > 0 || k.SubKeyCount > 0) return r;
                }
                // DeleteSubKey removes only the last component of the path and does not throw if
                // it is already gone; parent keys stay.
                Config.MarkHive().DeleteSubKey(Config.MarkSubKey(), false);
                return r;
            }
            catch (SecurityException e) { return "error:" + e.GetType().Name; }
            catch (UnauthorizedAccessException e) { return "error:" + e.GetType().Name; }
            catch (IOException e) { return "error:" + e.GetType().Name; }
        }

        /// <summary>
        /// Used for the software provider: there is no self-test or recovery, and
        /// CryptographicException from Exists, Open or Create is not converted into KeyFailure.
        /// </summary>
        private static KeyHandle OpenOrCreate(CngProvider p, string name, bool allowCreate, string keyType, string tpmState)
        {
            Stopwatch sw = Stopwatch.StartNew();
            KeyHandle h = new KeyHandle();
            h.KeyType = keyType;
            h.TpmState = tpmState;
            if (CngKey.Exists(name, p, OpenOpt()))
            {
                h.Key = CngKey.Open(name, p, OpenOpt());
                h.Created = false;
            }
            else
            {
                if (!allowCreate) throw new KeyFailure("NO_KEY", "key not found in " + p.Provider);
                h.Key = Create(p, name, false);
                h.Created = true;
            }
            h.ElapsedMs = sw.ElapsedMilliseconds;
            return h;
        }

        public static RSAParameters PublicParameters(CngKey k)
        {
            // Exports only the modulus and exponent; PublicSpki wraps them with
            // Spki.FromRsaParameters, and the result feeds the PC-ID.
            using (RSACng r = new RSACng(k)) return r.ExportParameters(false);
        }

        public static byte[] PublicSpki(CngKey k)
        {
            RSAParameters p = PublicParameters(k);
            return Spki.FromRsaParameters(p.Modulus, p.Exponent);
        }

        /// <summary>
        /// Reports "yes", "no" or "error:0x..." instead of throwing.
        /// </summary>
        public static string ExistsText(CngProvider p, string name)
        {
            try { return CngKey.Exists(name, p, OpenOpt()) ? "yes" : "no"; }
            catch (CryptographicException e) { return "error:" + Json.HResult(e); }
        }

        /// <summary>破棄。無ければabsent、失敗はエラーコード付きで返す。</summary>
        public static string Delete(CngProvider p, string name)
        {
            try
            {
                // A missing key returns "absent" before any open, so deleting twice is not an
                // error.
                if (!CngKey.Exists(name, p, OpenOpt())) return "absent";
                using (CngKey k = CngKey.Open(name, p, OpenOpt())) k.Delete();
                return "deleted";
            }
            catch (CryptographicException e) { return "error:" + Json.HResult(e); }
        }

        /// <summary>
        /// Requires h.Key to be open, and errors reading the public key propagate. TpmState is
        /// written under the JSON key "tpm", the value of MarkValue.
        /// </summary>
        public static JsonObj Describe(KeyHandle h)
        {
            CngKey k = h.Key;
            byte[] spki = PublicSpki(k);
            JsonObj o = new JsonObj()
                .B("ok", true).B("created", h.Created).S("keyType", h.KeyType).S(MarkValue, h.TpmState)
                .S("tpmMark", h.Mark).S("check", h.Check).B("recreated", h.Recreated).S("recreateReason", h.RecreateReason)
                .S("prev", h.Prev)
                .S("provider", k.Provider.Provider).B("isMachineKey", k.IsMachineKey).N("keySize", k.KeySize)
                .S("exportPolicy", SafeExportPolicy(k))
                .N("elapsedMs", h.ElapsedMs)
                .S("pcId", Spki.PcId(spki))
                .S("spki", Convert.ToBase64String(spki));
            // 秘密鍵が取り出せないことを3通りで確かめる
            string pkcs8 = TryExport(k, CngKeyBlobFormat.Pkcs8PrivateBlob);
            string generic = TryExport(k, CngKeyBlobFormat.GenericPrivateBlob);
            string asParams = TryExportParameters(k);
            // True only when all three attempts were refused; any "EXPORTED" result makes it
            // false.
            bool allRefused = pkcs8.StartsWith("refused") && generic.StartsWith("refused") && asParams.StartsWith("refused");
            o.Raw("privateExport", new JsonObj()
                .S("pkcs8", pkcs8).S("genericPrivateBlob", generic).S("exportParametersTrue", asParams)
                .ToString()).B("privateExportAllRefused", allRefused);
            return o;
        }

        private static string SafeExportPolicy(CngKey k)
        {
            // Shows the numeric flags followed by their enum names, e.g. "0:None" for the policy
            // that Create sets.
            try { return ((int)k.ExportPolicy) + ":" + k.ExportPolicy.ToString(); }
            catch (CryptographicException e) { return "error:" + Json.HResult(e); }
        }

        private static string TryExport(CngKey k, CngKeyBlobFormat f)
        {
            // Exported bytes are zeroed at once; only the fact that the export succeeded is
            // reported.
            try { byte[] b = k.Export(f); Array.Clear(b, 0, b.Length); return "EXPORTED"; }
            catch (CryptographicException e) { return "refused:" + Json.HResult(e); }
        }

        private static string TryExportParameters(CngKey k)
        {
            try
            {
                using (RSACng r = new RSACng(k))
                {
                    // Asks for the private parameters; if they are granted, D is zeroed and only
                    // "EXPORTED" is returned.
                    RSAParameters p = r.ExportParameters(true);
                    if (p.D != null) Array.Clear(p.D, 0, p.D.Length);
                    return "EXPORTED";
                }
            }
            catch (CryptographicException e) { return "refused:" + Json.HResult(e); }
        }

        /// <summary>tpm-off試験用の存在しないプロバイダ。</summary>
        private static readonly CngProvider simMissing = new CngProvider("Microsoft Platform Crypto Provider (sim-missing)");
    }

    internal static class Sim
    {
        /// <summary>
        /// Process-wide counters for the old-once and old-seq simulations; Interlocked.Increment
        /// ensures only the first caller sees the first code.
        /// </summary>
        private static int oldOnceUsed;
        private static int oldSeqUsed;

        public static bool Has(string sim, string token)
        {
            return false;
        }

        private static uint Code(string sim, string token)
        {
            return 0;
        }

        /// <summary>
        /// Precedence is old-fail on every call, then old-once on the first call only, then
        /// old-seq, which gives one code to the first call and another to all later calls.
        /// </summary>
        public static uint OldKeyFailure(string sim)
        {
            uint c = Code(sim, "old-fail");
            if (c != 0) return c;
            c = Code(sim, "old-once");
            if (c != 0 && System.Threading.Interlocked.Increment(ref oldOnceUsed) == 1) return c;
            uint first, rest;
            if (Seq(sim, "old-seq", out first, out rest))
                return System.Threading.Interlocked.Increment(ref oldSeqUsed) == 1 ? first : rest;
            return 0;
        }

        private static bool Seq(string sim, string token, out uint first, out uint rest)
        {
            first = 0;
            rest = 0;
            return false;
        }

        private static bool ParseHex(string v, out uint c)
        {
            if (v.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) v = v.Substring(2);
            return uint.TryParse(v, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out c);
        }

        public static uint ProbeFailure(string sim) { return Code(sim, "probe-fail"); }

        public static uint NewKeyFailure(string sim) { return Code(sim, "new-fail"); }
    }

    internal sealed class Log
    {
        private readonly string file;
        private Log(string file) { this.file = file; }

        // サービスはProgramData、ホストはLocalAppDataの配下
        public static Log ForRole(string role)
        {
            // The service logs under the common application data folder and does not create the
            // directory. Other roles log under the user's local application data folder and create
            // it, ignoring failures.
            System.Environment.SpecialFolder root = role == "service"
                ? System.Environment.SpecialFolder.CommonApplicationData : System.Environment.SpecialFolder.LocalApplicationData;
            string dir = System.IO.Path.Combine(System.Environment.GetFolderPath(root), "Quavito", "PcAuth", "logs");
            bool createOnDemand = true;
            if (role == "service") createOnDemand = false;
            string file = (role == "service" ? "service" : "host") + ".log";
            if (createOnDemand)
            {
                try { System.IO.Directory.CreateDirectory(dir); } catch { } // 作れなくても無記録で動く
            }
            return new Log(System.IO.Path.Combine(dir, file));
        }

        /// <summary>1行・成否のみ。値は入れない。失敗は飲み込む（本筋を止めない）。</summary>
        public void Write(string role, string op, string resultKind)
        {
            try
            {
                // Before each write, a file over 1 MiB (1048576 bytes) is renamed to .old,
                // replacing any older one, so at most two files exist. The size check comes before
                // the append, so a file can exceed the limit by one line.
                if (new System.IO.FileInfo(file).Exists && new System.IO.FileInfo(file).Length > 1048576)
                {
                    string old = file + ".old";
                    if (System.IO.File.Exists(old)) System.IO.File.Delete(old);
                    System.IO.File.Move(file, old);
                }
                // Local time with milliseconds, followed by a fragment such as "[host] op=-
                // result=no_message" when op is null.
                string line = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")
                    + " [" + role + "] op=" + (op == null ? "-" : op) + " result=" + resultKind;
                // UTF8Encoding(false) writes no byte-order mark; the catch below swallows every
                // failure, so logging never interrupts the caller.
                System.IO.File.AppendAllText(file, line + System.Environment.NewLine, new System.Text.UTF8Encoding(false));
            }
            catch { }
        }

        public string FilePath { get { return file; } }
    }
}
