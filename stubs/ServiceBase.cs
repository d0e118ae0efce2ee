// Stand-in for the outside ServiceProcess library, the Windows service host: no service control
// manager exists on this machine, so RunService runs the service in the console: Initialize, then
// "-install" and "-uninstall" call Install / Uninstall and return; otherwise Start, run until Ctrl+C
// (SIGINT) or SIGTERM, then Stop.
using System;
using System.Linq;
using Mono.Unix;
using Mono.Unix.Native;

namespace ServiceProcess
{
    public abstract class ServiceBase
    {
        public static void RunService(string[] args, Type type)
        {
            ServiceBase service = (ServiceBase)Activator.CreateInstance(type);
            if (!service.Initialize(args))
                return;
            if (args.Contains("-install"))
            {
                service.Install();
                return;
            }
            if (args.Contains("-uninstall"))
            {
                service.Uninstall();
                return;
            }
            UnixSignal[] stopSignals = { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) };
            service.Start();
            UnixSignal.WaitAny(stopSignals);
            service.Stop();
        }

        protected abstract bool Initialize(string[] args);
        protected abstract void Start();
        protected abstract void Stop();
        protected abstract void Interrogate();
        protected abstract void Shutdown();
        protected abstract bool Install();
        protected abstract bool Uninstall();
    }
}
