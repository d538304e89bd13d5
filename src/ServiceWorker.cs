/*
 * Runs a named-pipe server on a background thread that answers one signing request per connection.
 * For each client it reads a message, parses it, opens the key, signs, writes a JSON reply, waits
 * for the peer and disconnects before accepting the next one. Start and Stop bracket the thread;
 * Stop sets the stopping flag and makes a throwaway connection so the blocked accept returns. The
 * opened key and any key failure are cached under keyLock, which the pipe thread and Stop share.
 * Handle maps each failure to an error-code reply, or to no reply at all for unexpected errors.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Quavito.PcAuth {

// サービス(LocalSystem)。名パイプで待ち受けて署名を返す。
internal sealed class ServiceWorker {
    /// <summary>
    /// ReadTimeoutMs bounds reading a request after a client connects; ReplyReadTimeoutMs bounds
    /// waiting for the peer after the reply is written.
    /// </summary>
    const int ReadTimeoutMs = 3000;
    const int ReplyReadTimeoutMs = 2000;
    readonly string pipeName;
    readonly Log log;
    KeyHandle cachedKey;             // 開いた鍵のキャッシュ
    string cachedKeyFailure;         // 鍵起因の失敗コードのキャッシュ
    DateTime cachedKeyFailureUntil;
    static readonly TimeSpan KeyFailureHold = TimeSpan.FromSeconds(30);  // 鍵起因の失敗キャッシュの保持
    Thread thread;
    /// <summary>
    /// Marked volatile so the pipe thread sees a Stop made from another thread without locking.
    /// </summary>
    volatile bool stopping;
    readonly object keyLock = new object();

    public ServiceWorker(string pipeName) {
        this.pipeName = pipeName;
        this.log = Log.ForRole("service");
    }

    public void Start() {
        stopping = false; // 同じインスタンスを再度 Start する時のために戻しておく
        thread = new Thread(Loop);
        thread.IsBackground = true;
        thread.Name = "pcauth-pipe";
        thread.Start();
    }

    public void Stop() {
        stopping = true;
        // ブロック中の WaitForConnection を起こす
        try {
            uint serverPid = 0;
            // The connection is discarded at once; it exists only so that WaitForConnection
            // returns and the loop sees the stopping flag.
            NamedPipeClientStream wake = Pipe.Connect(pipeName, out serverPid, 1000);
            if (wake != null) wake.Dispose();
        } catch { }
        // The join is bounded at 5 s. The key is disposed only when the worker has ended; a
        // request still running after the join keeps its key until the process exits.
        bool ended = thread == null || thread.Join(5000);
        lock (keyLock) {
            if (ended && cachedKey != null) { cachedKey.Dispose(); cachedKey = null; }
        }
    }

    public bool Alive {
        get { return thread != null && thread.IsAlive; }
    }

    // --console: 標準入力が閉じるまで動かす
    public void RunConsole() {
        Start();
        // One JSON line announces readiness with the pipe name, process ID and build kind, flushed
        // so that a parent reading stdout sees it at once.
        Console.Out.WriteLine(new JsonObj().S("event","ready").S("pipe",pipeName).N("pid",Pid()).S("build",Config.BuildKind).ToString());
        Console.Out.Flush();
        try {
            Stream st = Console.OpenStandardInput();
            byte[] b = new byte[16];
            // The input bytes are discarded; only end of stream (Read returning 0) or an IO error
            // ends the wait.
            while (st.Read(b, 0, b.Length) > 0) { }
        } catch (System.IO.IOException) { }
        Stop();
        Console.Out.WriteLine(new JsonObj().S("event","stopped").B("workerAlive",Alive).ToString());
        Console.Out.Flush();
    }

    void Loop() {
        NamedPipeServerStream server = null;
        int errStreak = 0;
        try {
        try {
        // Each iteration serves one connection. The server stream is reused across clients and
        // recreated only after an error.
        while (!stopping) {
            try {
                if (server == null) server = Pipe.CreateServer(pipeName);
                server.WaitForConnection();
                // The wake-up connection made by Stop lands here and is dropped without being
                // read.
                if (stopping) break;
                byte[] req;
                try { req = Pipe.ReadMessage(server, ReadTimeoutMs); }
                catch (System.IO.InvalidDataException) { req = null; }
                if (req != null) {
                    string op, kind;
                    byte[] resp = Handle(req, out op, out kind);
                    string wait = null;
                    if (resp != null) {
                        Pipe.WriteMessage(server, resp);
                        wait = Pipe.WaitPeerDone(server, ReplyReadTimeoutMs);
                    }
                    log.Write("service", op, kind);
                    // A peer that closed normally is not logged; any other wait result adds a
                    // second log line.
                    if (wait != null && wait != "closed")
                        log.Write("service", op, "reply_wait:" + wait);
                }
                try {
                    if (server.IsConnected) server.Disconnect();
                } catch { }
                errStreak = 0;
            } catch (Exception e) {
                // After any error the stream is disposed, and a new one is created on the next
                // pass.
                if (server != null) { try { server.Dispose(); } catch { } }
                server = null;
                if (stopping) break;
                bool ioError = e is System.IO.IOException || e is System.TimeoutException;
                // Logging is throttled to the first error of a streak and then every 100th, that
                // is at errStreak 0, 100 and 200.
                if (errStreak % 100 == 0)
                    log.Write("service", null, e is System.TimeoutException ? "read_timeout" : "pipe_retry:" + e.GetType().Name);
                errStreak++;
                // IO and timeout errors retry at once for the first three in a row. From the
                // fourth, the delay is 100 ms times the streak, reaching 1 s at 10 and 2 s past
                // 20. Other errors always sleep, for example 100 ms on the first.
                if (!ioError || errStreak > 3) Thread.Sleep(errStreak > 20 ? 2000 : 100 * Math.Min(errStreak, 10));
            }
        }
        } catch (Exception e) {
            // Reached only if the error handling itself throws. The process then exits with 1
            // rather than staying up with no listening thread, unless a stop is in progress.
            log.Write("service", null, "worker_error:" + e.GetType().Name);
            if (!stopping) Environment.Exit(1);
        }
        } finally {
            if (server != null) { try { server.Dispose(); } catch { } }
        }
    }

    // 戻り値: 回答 JSON(null=返さない)
    byte[] Handle(byte[] request, out string op, out string resultKind) {
        // op stays null when the request cannot be parsed, and is logged that way.
        op = null;
        ParsedRequest req;
        try {
            string s = Utf8Strict(request);
            Dictionary<string, JValue> f = JsonReader.ParseFlatObject(s, Config.MaxMessageBytes);
            req = Request.FromFields(f);
            op = req.Op;
        } catch (JsonParseError) {
            resultKind = "BAD_REQUEST";
            return Error("BAD_REQUEST");
        } catch (BadRequest) {
            resultKind = "BAD_REQUEST";
            return Error("BAD_REQUEST");
        } catch (DecoderFallbackException) {
            resultKind = "BAD_REQUEST";
            return Error("BAD_REQUEST");
        } catch (Exception) {
            resultKind = "BAD_REQUEST";
            return Error("BAD_REQUEST");
        }
        KeyHandle kh;
        byte[] pub;
        string pcId, text;
        // For failures while opening the key or building the text, a KeyFailure returns its own
        // code and any cryptographic exception is reported as TPM_OFF.
        try {
            kh = GetKey();
            pub = KeyStore.PublicSpki(kh.Key);
            pcId = Spki.PcId(pub);
            text = Signer.BuildText(req, pcId);
        } catch (KeyFailure kf) {
            resultKind = kf.Code;
            return Error(kf.Code);
        } catch (CryptographicException) {
            resultKind = "TPM_OFF";
            return Error("TPM_OFF");
        } catch (Exception e) {
            resultKind = "internal_error:" + e.GetType().Name;
            return null; // 回答は返さない
        }
        byte[] sig;
        string reason;
        try {
            // When Sim.Has reports sign-fail for Config.TpmSim(), a CryptographicException is
            // thrown here, and the catch below turns it into TPM_OFF.
            if (Sim.Has(Config.TpmSim(), "sign-fail")) throw new CryptographicException("simulated: signing failed after the key was opened");
            sig = Signer.SignChecked(kh.Key, text, pcId, out reason);
            // A null signature from SignChecked is answered as BAD_REQUEST.
            if (sig == null) { resultKind = "BAD_REQUEST"; return Error("BAD_REQUEST"); }
        } catch (CryptographicException) {
            resultKind = "TPM_OFF";
            return Error("TPM_OFF");
        } catch (Exception e) {
            resultKind = "internal_error:" + e.GetType().Name;
            return null;
        }
        resultKind = "ok";
        JsonObj ok = new JsonObj().B("ok",true).S("pcId",pcId).S("pub",Convert.ToBase64String(pub))
            .S("keyType",kh.KeyType).S("tpm",kh.TpmState).S("sig",Convert.ToBase64String(sig)).S("hostVer",Config.HostVersion);
        // prev is included only when the handle carries one that differs from the current pcId.
        if (kh.Prev != null && kh.Prev != pcId) ok.S("prev",kh.Prev);
        return Encoding.UTF8.GetBytes(ok.ToString());
    }

    // 開いた鍵はキャッシュする。鍵起因の失敗は KeyFailureHold の間キャッシュして同じコードを返す
    KeyHandle GetKey() {
        lock (keyLock) {
            // A key that opened successfully stays cached until Stop disposes it.
            if (cachedKey != null) return cachedKey;
            // A failure is replayed for 30 s. For example, after a failure at t=0, requests up to
            // t=30 s get the same code without touching the store, and the first request after
            // that tries again.
            if (cachedKeyFailure != null && DateTime.UtcNow < cachedKeyFailureUntil)
                throw new KeyFailure(cachedKeyFailure, "cached");
            cachedKeyFailure = null;
            List<string> notes = new List<string>();
            try {
                cachedKey = KeyStore.Get(true, notes);
                if (cachedKey.Recreated) log.Write("service", null, "key_recreated:" + cachedKey.RecreateReason);
                else if (cachedKey.Check == "ok-on-recheck") log.Write("service", null, "key_ok_on_recheck");
                return cachedKey;
            } catch (KeyFailure kf) {
                cachedKeyFailure = kf.Code;
                cachedKeyFailureUntil = DateTime.UtcNow + KeyFailureHold;
                if (kf.Kind != null) log.Write("service", null, "key_failure:" + kf.Kind);
                throw;
            } finally {
                // The notes collected by KeyStore.Get are logged whether it succeeded or failed.
                foreach (string n in notes) log.Write("service", null, n);
            }
        }
    }

    static byte[] Error(string code) {
        return Encoding.UTF8.GetBytes(new JsonObj().B("ok",false).S("error",code).S("hostVer",Config.HostVersion).ToString());
    }
    static string Utf8Strict(byte[] b) {
        return new UTF8Encoding(false, true).GetString(b); // 不正な UTF-8 は例外
    }
    static int Pid() { using (Process p = Process.GetCurrentProcess()) return p.Id; }
}
}
