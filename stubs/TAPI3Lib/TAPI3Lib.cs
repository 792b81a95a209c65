// Stand-in for the TAPI 3.0 type library (TAPI3Lib, tapi3.dll) on a machine running the 3CX
// Multiline TAPI driver; used on Linux only, where neither exists. Its lines come from the
// TAPI3LIB_ADDRESSES environment variable, named as the driver names them ("101: Alice;102: Bob"),
// read by Initialize. Calls are kept per line; each change of a call's state raises TE_CALLSTATE on
// a line that is registered for notifications, when the event filter lets it through. A call to the
// number of one of these lines rings there (CS_OFFERING) until it is answered; both ends then stay
// joined until either hangs up.
namespace TAPI3Lib
{
    public enum TAPI_EVENT
    {
        TE_CALLNOTIFICATION = 0x4,
        TE_CALLSTATE = 0x8,
        TE_DIGITEVENT = 0x8000,
        TE_GENERATEEVENT = 0x10000,
        TE_PHONEEVENT = 0x200000,
        TE_GATHERDIGITS = 0x800000,
    }

    public enum CALL_STATE
    {
        CS_IDLE = 0,
        CS_INPROGRESS = 1,
        CS_CONNECTED = 2,
        CS_DISCONNECTED = 3,
        CS_OFFERING = 4,
    }

    public enum CALLINFO_STRING
    {
        CIS_CALLERIDNAME = 0,
        CIS_CALLERIDNUMBER = 1,
        CIS_CALLEDIDNAME = 2,
        CIS_CALLEDIDNUMBER = 3,
        CIS_CONNECTEDIDNAME = 4,
        CIS_CONNECTEDIDNUMBER = 5,
        CIS_REDIRECTIONIDNAME = 6,
        CIS_REDIRECTIONIDNUMBER = 7,
        CIS_REDIRECTINGIDNAME = 8,
        CIS_REDIRECTINGIDNUMBER = 9,
        CIS_CALLEDPARTYFRIENDLYNAME = 10,
        CIS_COMMENT = 11,
        CIS_DISPLAYABLEADDRESS = 12,
        CIS_CALLINGPARTYID = 13,
    }

    public enum QOS_SERVICE_LEVEL
    {
        QSL_NEEDED = 1,
        QSL_IF_AVAILABLE = 2,
        QSL_BEST_EFFORT = 3,
    }

    public enum DISCONNECT_CODE
    {
        DC_NORMAL = 0,
        DC_NOANSWER = 1,
        DC_REJECTED = 2,
    }

    public enum ADDRESS_STATE
    {
        AS_INSERVICE = 0,
        AS_OUTOFSERVICE = 1,
    }

    public delegate void ITTAPIEventNotification_EventEventHandler(TAPI_EVENT TapiEvent, object pEvent);

    public interface ITAddress
    {
        string AddressName { get; }
        ADDRESS_STATE State { get; }
        IEnumCall EnumerateCalls();
        ITBasicCallControl CreateCall(string pDestAddress, int lAddressType, int lMediaTypes);
    }

    public interface IEnumAddress
    {
        void Next(uint celt, out ITAddress ppElements, ref uint pceltFetched);
    }

    public interface IEnumCall
    {
        void Next(uint celt, out ITCallInfo ppElements, ref uint pceltFetched);
    }

    public interface ITBasicCallControl
    {
        void Connect(bool fSync);
        void Answer();
        void Disconnect(DISCONNECT_CODE code);
        void SetQOS(int lMediaType, QOS_SERVICE_LEVEL ServiceLevel);
    }

    public interface ITCallInfo
    {
        ITAddress Address { get; }
        CALL_STATE CallState { get; }
        string get_CallInfoString(CALLINFO_STRING CallInfoString);
        void ReleaseUserUserInfo();
    }

    public interface ITCallStateEvent
    {
        ITCallInfo Call { get; }
    }

    public interface ITDigitDetectionEvent
    {
    }

    public interface ITDigitGenerationEvent
    {
    }

    public class TAPIClass
    {
        private readonly List<Line> _lines = new();
        private readonly Dictionary<int, Line> _registrations = new();
        private int _nextToken = 1;
        private bool _initialized;

        public event ITTAPIEventNotification_EventEventHandler? ITTAPIEventNotification_Event_Event;

        public int EventFilter { get; set; }

        public void Initialize()
        {
            string addresses = Environment.GetEnvironmentVariable("TAPI3LIB_ADDRESSES") ?? "";
            foreach (string name in addresses.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                _lines.Add(new Line(this, name));
            }
            _initialized = true;
        }

        public IEnumAddress EnumerateAddresses()
        {
            EnsureInitialized();
            return new Enumerator<ITAddress>(_lines.ToList<ITAddress>());
        }

        /// <summary>
        /// Only the address is used here: the monitor and owner flags, media types and callback
        /// instance are ignored, whereas TAPI applies them to which calls and events the
        /// registration receives.
        /// </summary>
        public int RegisterCallNotifications(ITAddress pAddress, bool fMonitor, bool fOwner, int lMediaTypes, int lCallbackInstance)
        {
            EnsureInitialized();
            if (pAddress is not Line line || !_lines.Contains(line))
            {
                throw new ArgumentException("Unknown address", nameof(pAddress));
            }
            _registrations[_nextToken] = line;
            return _nextToken++;
        }

        public void UnregisterNotifications(int lRegister)
        {
            if (!_registrations.Remove(lRegister))
            {
                throw new ArgumentException("Unknown registration", nameof(lRegister));
            }
        }

        private void EnsureInitialized()
        {
            if (!_initialized)
            {
                throw new InvalidOperationException("TAPI is not initialized");
            }
        }

        internal Line? FindLine(string number)
        {
            return _lines.FirstOrDefault(line => line.Number == number);
        }

        /// <summary>
        /// Only TE_CALLSTATE is ever raised, synchronously inside the call that changed the state.
        /// TAPI also raises TE_CALLNOTIFICATION for a new call on a registered address and delivers
        /// its events asynchronously.
        /// </summary>
        internal void CallStateChanged(Call call)
        {
            if ((EventFilter & (int)TAPI_EVENT.TE_CALLSTATE) != 0 && _registrations.ContainsValue(call.Line))
            {
                ITTAPIEventNotification_Event_Event?.Invoke(TAPI_EVENT.TE_CALLSTATE, new CallStateEvent(call));
            }
        }
    }

    internal class Line : ITAddress
    {
        internal readonly TAPIClass Tapi;
        internal readonly List<Call> Calls = new();

        public Line(TAPIClass tapi, string name)
        {
            Tapi = tapi;
            AddressName = name;
        }

        public string AddressName { get; }
        /// <summary>
        /// Always in service here; TAPI reports the address's actual state.
        /// </summary>
        public ADDRESS_STATE State => ADDRESS_STATE.AS_INSERVICE;
        internal string Number => AddressName.Split(':')[0].Trim();

        public IEnumCall EnumerateCalls()
        {
            return new Enumerator<ITCallInfo>(Calls.ToList<ITCallInfo>());
        }

        public ITBasicCallControl CreateCall(string pDestAddress, int lAddressType, int lMediaTypes)
        {
            Call call = new Call(this, Number, AddressName, pDestAddress);
            Calls.Add(call);
            call.MoveTo(CALL_STATE.CS_IDLE);
            return call;
        }

        internal void Raise(Call call)
        {
            Tapi.CallStateChanged(call);
        }
    }

    internal class Call : ITCallInfo, ITBasicCallControl
    {
        private readonly string _callerNumber;
        private readonly string _callerName;
        private readonly string _destination;
        internal readonly Line Line;
        private Call? _peer;

        public Call(Line line, string callerNumber, string callerName, string destination)
        {
            Line = line;
            _callerNumber = callerNumber;
            _callerName = callerName;
            _destination = destination;
        }

        public ITAddress Address => Line;
        public CALL_STATE CallState { get; private set; }

        internal void MoveTo(CALL_STATE state)
        {
            CallState = state;
            if (state == CALL_STATE.CS_DISCONNECTED)
            {
                Line.Calls.Remove(this);
            }
            Line.Raise(this);
        }

        /// <summary>
        /// fSync is ignored and Connect returns at once; in TAPI a synchronous Connect waits until
        /// the call connects or fails.
        /// </summary>
        public void Connect(bool fSync)
        {
            Expect(CALL_STATE.CS_IDLE);
            MoveTo(CALL_STATE.CS_INPROGRESS);
            Line? called = Line.Tapi.FindLine(_destination);
            if (called != null)
            {
                _peer = new Call(called, _callerNumber, _callerName, _destination) { _peer = this };
                called.Calls.Add(_peer);
                _peer.MoveTo(CALL_STATE.CS_OFFERING);
            }
        }

        public void Answer()
        {
            Expect(CALL_STATE.CS_OFFERING);
            MoveTo(CALL_STATE.CS_CONNECTED);
            _peer?.MoveTo(CALL_STATE.CS_CONNECTED);
        }

        public void Disconnect(DISCONNECT_CODE code)
        {
            if (CallState == CALL_STATE.CS_DISCONNECTED)
            {
                throw new InvalidOperationException("The call is already disconnected");
            }
            MoveTo(CALL_STATE.CS_DISCONNECTED);
            if (_peer != null && _peer.CallState != CALL_STATE.CS_DISCONNECTED)
            {
                _peer.MoveTo(CALL_STATE.CS_DISCONNECTED);
            }
        }

        public void SetQOS(int lMediaType, QOS_SERVICE_LEVEL ServiceLevel)
        {
            // QoS is asked for before the call is connected.
            Expect(CALL_STATE.CS_IDLE);
        }

        public string get_CallInfoString(CALLINFO_STRING CallInfoString)
        {
            switch (CallInfoString)
            {
                case CALLINFO_STRING.CIS_CALLERIDNAME:
                    return _callerName;
                case CALLINFO_STRING.CIS_CALLERIDNUMBER:
                    return _callerNumber;
                case CALLINFO_STRING.CIS_CALLEDIDNUMBER:
                    return _destination;
                default:
                    throw new InvalidOperationException($"{CallInfoString} is not available");
            }
        }

        /// <summary>
        /// Empty here; in TAPI it tells the provider that the call's user-user information has been
        /// handled.
        /// </summary>
        public void ReleaseUserUserInfo()
        {
        }

        private void Expect(CALL_STATE state)
        {
            if (CallState != state)
            {
                throw new InvalidOperationException($"The call is in {CallState}, not {state}");
            }
        }
    }

    internal class CallStateEvent : ITCallStateEvent
    {
        public CallStateEvent(ITCallInfo call)
        {
            Call = call;
        }

        public ITCallInfo Call { get; }
    }

    internal class Enumerator<T> : IEnumAddress, IEnumCall
    {
        private readonly List<T> _items;
        private int _position;

        public Enumerator(List<T> items)
        {
            _items = items;
        }

        private void Next(out T? item, ref uint fetched)
        {
            item = _position < _items.Count ? _items[_position++] : default;
            fetched = item == null ? 0u : 1u;
        }

        /// <summary>
        /// celt is ignored: at most one item comes back per call, whereas TAPI's enumerators fetch
        /// up to celt items.
        /// </summary>
        void IEnumAddress.Next(uint celt, out ITAddress ppElements, ref uint pceltFetched)
        {
            Next(out T? item, ref pceltFetched);
            ppElements = (ITAddress)item!;
        }

        void IEnumCall.Next(uint celt, out ITCallInfo ppElements, ref uint pceltFetched)
        {
            Next(out T? item, ref pceltFetched);
            ppElements = (ITCallInfo)item!;
        }
    }
}
