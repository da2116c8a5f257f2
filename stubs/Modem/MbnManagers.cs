// Stand-in for the Windows Mobile Broadband API coclasses (MbnInterfaceManager, MbnConnectionManager,
// MbnDeviceServicesManager of wwapi/mbnapi) and their connection points, over the modem state file of
// ModemState.cs. Compiled into ZalriNex on non-Windows builds in place of src/MbnApi/MbnCoClasses.cs.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;

namespace MbnApi
{
    public class MbnInterfaceManager : MbnConnectionPointContainer, IMbnInterfaceManager
    {
        public MbnInterfaceManager() : base(typeof(IMbnInterfaceManagerEvents), typeof(IMbnInterfaceEvents),
            typeof(IMbnRegistrationEvents), typeof(IMbnRadioEvents)) { }

        public IMbnInterface GetInterface(string InterfaceID)
        {
            var state = ModemState.Read();
            if (!ModemState.Present(state) || ModemInterface.Id(state) != InterfaceID)
                throw new COMException("The given mobile broadband interface is not present", unchecked((int)0x80070490));
            return ModemInterface.Get(InterfaceID);
        }

        public Array GetInterfaces()
        {
            var state = ModemState.Read();
            return ModemState.Present(state) ? new IMbnInterface[] { ModemInterface.Get(ModemInterface.Id(state)) } : new IMbnInterface[0];
        }
    }

    public class MbnConnectionManager : MbnConnectionPointContainer, IMbnConnectionManager
    {
        public MbnConnectionManager() : base(typeof(IMbnConnectionEvents)) { }
    }

    public class MbnDeviceServicesManager : MbnConnectionPointContainer, IMbnDeviceServicesManager
    {
        public MbnDeviceServicesManager() : base(typeof(IMbnDeviceServicesEvents)) { }

        public IMbnDeviceServicesContext GetDeviceServicesContext(string networkInterfaceID)
        {
            var state = ModemState.Read();
            if (!ModemState.Present(state) || ModemInterface.Id(state) != networkInterfaceID)
                throw new COMException("The given mobile broadband interface is not present", unchecked((int)0x80070490));
            return new AtDeviceServicesContext(networkInterfaceID);
        }
    }

    /// <summary>A manager offers one connection point per event interface; creating one starts the file watch.</summary>
    public abstract class MbnConnectionPointContainer : IConnectionPointContainer
    {
        private readonly Dictionary<Guid, MbnConnectionPoint> points = new Dictionary<Guid, MbnConnectionPoint>();

        protected MbnConnectionPointContainer(params Type[] eventInterfaces)
        {
            foreach (Type t in eventInterfaces)
                points[t.GUID] = new MbnConnectionPoint(t.GUID, this);
            ModemState.StartWatching();
        }

        /// <summary>
        /// Every call throws here, unlike the Windows MBN managers, whose IConnectionPointContainer
        /// implementation returns an enumerator over their connection points.
        /// </summary>
        public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum) { throw new NotSupportedException(); }

        public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
        {
            MbnConnectionPoint point;
            if (!points.TryGetValue(riid, out point))
                throw new COMException("No such connection point", unchecked((int)0x80040200));
            ppCP = point;
        }
    }

    public class MbnConnectionPoint : IConnectionPoint
    {
        private static readonly List<MbnConnectionPoint> all = new List<MbnConnectionPoint>();
        private static int lastCookie;
        private readonly Guid iid;
        private readonly IConnectionPointContainer container;
        private readonly Dictionary<uint, object> sinks = new Dictionary<uint, object>();

        internal MbnConnectionPoint(Guid iid, IConnectionPointContainer container)
        {
            this.iid = iid;
            this.container = container;
            lock (all) all.Add(this);
        }

        public void GetConnectionInterface(out Guid pIID) { pIID = iid; }
        public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC) { ppCPC = container; }

        public void Advise(object pUnkSink, out uint pdwCookie)
        {
            pdwCookie = (uint)Interlocked.Increment(ref lastCookie);
            lock (sinks) sinks[pdwCookie] = pUnkSink;
        }

        public void Unadvise(uint dwCookie)
        {
            lock (sinks)
            {
                if (!sinks.Remove(dwCookie))
                    throw new COMException("Not advised", unchecked((int)0x80040200));
            }
        }

        /// <summary>Every sink advised for the event interface T, on any manager.</summary>
        internal static List<T> Sinks<T>() where T : class
        {
            var result = new List<T>();
            lock (all)
                foreach (var point in all)
                    if (point.iid == typeof(T).GUID)
                        lock (point.sinks)
                            foreach (object sink in point.sinks.Values)
                                if (sink is T) result.Add((T)sink);
            return result;
        }
    }

    /// <summary>
    /// Raises events the way wwansvc does: on its own thread, in order, one queue for the interface
    /// events and one for device-service completions; a sink that throws only fails its own call.
    /// </summary>
    internal static class MbnEvents
    {
        private static readonly EventQueue interfaceEvents = new EventQueue("MBN interface events");
        internal static readonly EventQueue deviceServiceEvents = new EventQueue("MBN device service events");

        public static void RaiseChanges(Dictionary<string, string> before, Dictionary<string, string> after)
        {
            Func<string, bool> changed = key => ModemState.Get(before, key, "") != ModemState.Get(after, key, "");
            bool wasPresent = ModemState.Present(before), isPresent = ModemState.Present(after);
            IMbnInterface iface = ModemInterface.Get(ModemInterface.Id(isPresent ? after : before));
            if (wasPresent && !isPresent)
            {
                Raise<IMbnInterfaceManagerEvents>(s => s.OnInterfaceRemoval(iface));
                return;
            }
            if (!isPresent)
                return;
            if (!wasPresent)
            {
                Raise<IMbnInterfaceManagerEvents>(s => s.OnInterfaceArrival(iface));
                Raise<IMbnInterfaceEvents>(s => s.OnReadyStateChange(iface));
                return;
            }
            if (changed("ready"))
                Raise<IMbnInterfaceEvents>(s => s.OnReadyStateChange(iface));
            if (changed("provider_id") || changed("provider_name"))
                Raise<IMbnInterfaceEvents>(s => s.OnHomeProviderAvailable(iface));
            if (changed("register"))
                Raise<IMbnRegistrationEvents>(s => s.OnRegisterStateChange((IMbnRegistration)iface));
            if (changed("radio_sw") || changed("radio_hw"))
                Raise<IMbnRadioEvents>(s => s.OnRadioStateChange((IMbnRadio)iface));
            if (changed("connected"))
            {
                var connection = new ModemConnection();
                uint requestId = ModemInterface.NextRequestId();
                if (ModemState.Get(after, "connected", "") == "1")
                    Raise<IMbnConnectionEvents>(s => s.OnConnectComplete(connection, requestId, 0));
                else
                    Raise<IMbnConnectionEvents>(s => s.OnDisconnectComplete(connection, requestId, 0));
            }
        }

        public static void Raise<T>(Action<T> call) where T : class { Raise(interfaceEvents, call); }

        internal static void Raise<T>(EventQueue queue, Action<T> call) where T : class
        {
            queue.Post(() =>
            {
                foreach (T sink in MbnConnectionPoint.Sinks<T>())
                {
                    try { call(sink); }
                    catch (Exception e) { Console.WriteLine("MBN stand-in: sink failed: " + e.Message); }
                }
            });
        }

        internal class EventQueue
        {
            private readonly Queue<Action> queue = new Queue<Action>();

            public EventQueue(string name)
            {
                new Thread(Run) { IsBackground = true, Name = name }.Start();
            }

            public void Post(Action action)
            {
                lock (queue) { queue.Enqueue(action); Monitor.Pulse(queue); }
            }

            private void Run()
            {
                while (true)
                {
                    Action action;
                    lock (queue)
                    {
                        while (queue.Count == 0) Monitor.Wait(queue);
                        action = queue.Dequeue();
                    }
                    action();
                }
            }
        }
    }

    /// <summary>The modem's MBN interface; every property is read from the state file when asked.</summary>
    internal class ModemInterface : IMbnInterface, IMbnRadio, IMbnRegistration
    {
        private static readonly Dictionary<string, ModemInterface> interfaces = new Dictionary<string, ModemInterface>();
        private static int lastRequestId;

        public static string Id(Dictionary<string, string> state) { return ModemState.Get(state, "interface_id", ""); }

        public static uint NextRequestId() { return (uint)Interlocked.Increment(ref lastRequestId); }

        public static ModemInterface Get(string id)
        {
            lock (interfaces)
            {
                ModemInterface iface;
                if (!interfaces.TryGetValue(id, out iface))
                    interfaces[id] = iface = new ModemInterface(id);
                return iface;
            }
        }

        private readonly string id;
        private ModemInterface(string id) { this.id = id; }

        private Dictionary<string, string> State()
        {
            var state = ModemState.Read();
            if (!ModemState.Present(state) || Id(state) != id)
                throw new COMException("The specified mobile broadband device is no longer available", unchecked((int)0x80070037));
            return state;
        }

        private static T Parse<T>(string prefix, string value) where T : struct
        {
            T result;
            int number;
            if (int.TryParse(value, out number)) return (T)Enum.ToObject(typeof(T), number);
            return Enum.TryParse(prefix + value.ToUpperInvariant(), out result) ? result : default(T);
        }

        public string InterfaceID { get { return id; } }
        public void _VtblGap1_1() { }
        public void _VtblGap2_1() { }
        public void _VtblGap3_1() { }
        public MBN_READY_STATE GetReadyState() { return Parse<MBN_READY_STATE>("MBN_READY_STATE_", ModemState.Get(State(), "ready", "")); }

        public MBN_PROVIDER GetHomeProvider()
        {
            var state = State();
            // Provider state and data class are fixed values in this stub, whereas Windows fills
            // MBN_PROVIDER with what the device reports.
            return new MBN_PROVIDER { providerID = ModemState.Get(state, "provider_id", ""), providerName = ModemState.Get(state, "provider_name", ""), providerState = 1, dataClass = 0 };
        }

        public MBN_RADIO SoftwareRadioState { get { return Parse<MBN_RADIO>("MBN_RADIO_", ModemState.Get(State(), "radio_sw", "")); } }
        public MBN_RADIO HardwareRadioState { get { return Parse<MBN_RADIO>("MBN_RADIO_", ModemState.Get(State(), "radio_hw", "")); } }
        public MBN_REGISTER_STATE GetRegisterState() { return Parse<MBN_REGISTER_STATE>("MBN_REGISTER_STATE_", ModemState.Get(State(), "register", "")); }
    }

    /// <summary>
    /// This connection object has no members of its own, unlike the Windows connection, which
    /// offers ConnectionID, Connect, Disconnect and GetConnectionState.
    /// </summary>
    internal class ModemConnection : IMbnConnection
    {
    }
}
