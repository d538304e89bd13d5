/*
 * Chooses how the pipe worker is hosted. With --console anywhere in the arguments, it runs in the
 * foreground until standard input closes; otherwise PcAuthService hands the same worker to the
 * service manager.
 */
using System;
using System.Security.Cryptography;
using System.ServiceProcess;

namespace Quavito.PcAuth {
// サービス役: --console ならコンソールで、そうでなければ Windows サービスとして動く
internal static class ServiceRole {
    public static int Run(string[] args) {
        bool console = Array.IndexOf(args, "--console") >= 0;
        string pipe = Config.PipeName();
        if (console) {
            new ServiceWorker(pipe).RunConsole();
            return 0;
        }
        // ServiceBase.Run blocks until the service stops, so 0 is returned only after that.
        ServiceBase.Run(new PcAuthService(pipe));
        return 0;
    }
}

internal sealed class PcAuthService : ServiceBase {
    readonly ServiceWorker worker;
    public PcAuthService(string pipeName) {
        this.ServiceName = ServiceText.Name;
        this.CanStop = true;
        this.CanShutdown = true;
        this.CanPauseAndContinue = false;
        this.AutoLog = true;
        this.worker = new ServiceWorker(pipeName);
    }
    protected override void OnStart(string[] args) { worker.Start(); }
    protected override void OnStop() { worker.Stop(); }
    /// <summary>
    /// A system shutdown stops the worker the same way as a normal stop.
    /// </summary>
    protected override void OnShutdown() { worker.Stop(); }
}
}
