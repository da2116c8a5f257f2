// Stand-in for the Windows service control manager's power and session notifications
// (SERVICE_CONTROL_POWEREVENT, SERVICE_CONTROL_SESSIONCHANGE), which mono-service does not deliver.
// While the service runs under mono-service it polls, every 200 ms, the same files the SystemEvents and
// PowrProf stand-ins read:
//  - $STANDIN_HOME/power/state: "suspend" delivers OnPowerEvent(Suspend), "resume" OnPowerEvent(ResumeAutomatic);
//  - $STANDIN_HOME/session/switch: a SessionChangeReason name (SessionLogon, SessionLogoff, SessionLock, ...),
//    optionally followed by a session id, delivers OnSessionChange with that reason;
// each write of the file (content or time changed) is one notification, given only when the service's
// CanHandlePowerEvent / CanHandleSessionChangeEvent is set, as the control manager does.
// Compiled into ZalriNex on non-Windows builds only; it hooks mono-service's ServiceBase.RunService
// callback from a module initializer, so the service's own code is unchanged.
using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace PrivaLor.StandIn
{
    internal class ServiceControlStandIn
    {
        private readonly Delegate runService;
        private ServiceBase[] services;
        private string powerSeen, sessionSeen;

        private ServiceControlStandIn(Delegate runService)
        {
            this.runService = runService;
        }

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Hook()
        {
            var field = typeof(ServiceBase).GetField("RunService", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            var original = field == null ? null : field.GetValue(null) as Delegate;
            if (original == null)
            {
                return; // not started by mono-service
            }
            var standIn = new ServiceControlStandIn(original);
            field.SetValue(null, Delegate.CreateDelegate(field.FieldType, standIn, "Run"));
        }

        private static string PathOf(params string[] parts)
        {
            var home = Environment.GetEnvironmentVariable("STANDIN_HOME");
            if (string.IsNullOrEmpty(home))
            {
                home = Path.Combine(Path.GetTempPath(), "standin");
            }
            return Path.Combine(home, Path.Combine(parts));
        }

        private static string Stamp(string path)
        {
            try
            {
                return File.Exists(path) ? File.GetLastWriteTimeUtc(path).Ticks + ":" + File.ReadAllText(path).Trim() : null;
            }
            catch (IOException)
            {
                return null;
            }
        }

        private void Run(ServiceBase[] services)
        {
            this.services = services;
            powerSeen = Stamp(PathOf("power", "state"));
            sessionSeen = Stamp(PathOf("session", "switch"));
            using (new Timer(_ => Poll(), null, 200, 200))
            {
                runService.DynamicInvoke(new object[] { services });
            }
        }

        private void Poll()
        {
            lock (this)
            {
                PollOnce();
            }
        }

        private void PollOnce()
        {
            var power = Stamp(PathOf("power", "state"));
            if (power != null && power != powerSeen)
            {
                powerSeen = power;
                var word = power.Substring(power.IndexOf(':') + 1).ToLowerInvariant();
                PowerBroadcastStatus? status = word == "suspend" ? PowerBroadcastStatus.Suspend
                    : word == "resume" ? PowerBroadcastStatus.ResumeAutomatic : (PowerBroadcastStatus?)null;
                foreach (var service in services)
                {
                    if (status.HasValue && service.CanHandlePowerEvent)
                    {
                        Call(service, "OnPowerEvent", status.Value);
                    }
                }
            }

            var session = Stamp(PathOf("session", "switch"));
            if (session != null && session != sessionSeen)
            {
                sessionSeen = session;
                var words = session.Substring(session.IndexOf(':') + 1).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                SessionChangeReason reason;
                int id = 1;
                if (words.Length > 0 && Enum.TryParse(words[0], true, out reason) && (words.Length < 2 || int.TryParse(words[1], out id)))
                {
                    var description = Activator.CreateInstance(typeof(SessionChangeDescription),
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { reason, id }, null);
                    foreach (var service in services)
                    {
                        if (service.CanHandleSessionChangeEvent)
                        {
                            Call(service, "OnSessionChange", description);
                        }
                    }
                }
            }
        }

        private static void Call(ServiceBase service, string name, object argument)
        {
            try
            {
                typeof(ServiceBase).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, new[] { argument });
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine(name + ": " + e.InnerException);
            }
        }
    }
}
