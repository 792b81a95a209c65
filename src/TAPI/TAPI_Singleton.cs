/*
 * Wraps TAPI 3 for use with the 3CX Multiline driver. One lazily created instance holds the TAPI
 * object, the addresses it lists, a registration entry per extension and the calls this app has
 * placed, all guarded by _lock. TAPIUtils calls DoCleanTAPI3, then DoInitializeTAPI3, then
 * RegisterExt; IsExtRegistered then reports the outcome stored for that extension. The call
 * methods find an extension's address by name prefix and run their TAPI work on the thread pool.
 * TAPI events reach Event, which logs them and raises TAPIEvent; for call-state changes it also
 * passes the call's state and details. The public methods catch and log exceptions, reporting
 * failure through a return value or a stored status instead of throwing.
 */
using System.Text;
using cti_win.Sources.Logic;
using TAPI3Lib;

namespace cti_win.Sources.TAPI
{
    /// <summary>
    /// 
    /// Requirements : 3CX Multiline Tapi Driver
    /// 
    /// </summary>
    internal partial class TAPI_Singleton
    {
        /// <summary>
        /// Event raises TAPIEvent synchronously, from inside TAPI's event callback, so a slow
        /// subscriber holds up that callback.
        /// </summary>
        public delegate void TAPIEventHandler(object sender, TAPIEventArgs e);
        public event TAPIEventHandler? TAPIEvent;

        /// <summary>
        /// Lazy in its default thread-safe mode creates the single instance on the first read of
        /// Instance, even if several threads read it at once.
        /// </summary>
        private static readonly Lazy<TAPI_Singleton> _instance = new Lazy<TAPI_Singleton>(() => { return new TAPI_Singleton(); });
        public static TAPI_Singleton Instance
        {
            get { return _instance.Value; }
        }

        private TAPI_Singleton()
        {
        }

        /// <summary>
        /// Stays null until InitializeTAPI3 has created and initialised it. RegisterExt checks for
        /// null and records TAPI_NOT_INITIALIZED in that case.
        /// </summary>
        private TAPIClass? _tapiClass;
        /// <summary>
        /// Filled by InitializeTAPI3 and searched by GetExtITAddress.
        /// </summary>
        private readonly List<ITAddress> _listITAddresses = new();
        /// <summary>
        /// Holds one entry per extension that RegisterExt has tried, including failed attempts. A
        /// failure is stored with token -1 so that IsExtRegistered can report the reason.
        /// </summary>
        private readonly Dictionary<string, RegisterToken> _mapRegisterToken = new();
        /// <summary>
        /// Holds only calls placed by MakeCallAsync. DisconnectCurrentCallAsync hangs these up and
        /// empties the list.
        /// </summary>
        private readonly List<ITBasicCallControl> _listBasicCallControl = new(); // Line with calls

        /// <summary>
        /// Guards the TAPI object and the three collections. RegisterExt, GetExtName and the Do*
        /// wrappers wait for it without a limit; the other methods give up after one second.
        /// </summary>
        private readonly Object _lock = new();
        protected virtual void OnTAPIEvent(TAPIEventArgs e)
        {
            TAPIEvent?.Invoke(this, e);
        }

        /// <summary>
        /// The public Do* methods take the lock; the private methods they call assume the lock is
        /// already held.
        /// </summary>
        public bool DoInitializeTAPI3()
        {
            lock (_lock)
            {
                return InitializeTAPI3();
            }
        }

        public bool DoCleanTAPI3()
        {
            lock (_lock)
            {
                return CleanTAPI3();
            }
        }

        /// <summary>
        /// Steps run in this order: forget the placed calls, unregister the tokens, then drop the
        /// addresses. Unregistering needs _tapiClass, which is kept, so the next InitializeTAPI3
        /// reuses it.
        /// </summary>
        private bool CleanTAPI3()
        {
            try
            {
                Logger.Instance.Debug(this, "CleanTAPI3...");
                CleanListBasicCallControl();
                CleanRegisteredToken();
                CleanITAddresses();
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error(this, "CleanTAPI3", e);
            }
            return false;
        }

        private void CleanRegisteredToken()
        {
            try
            {
                Logger.Instance.Debug(this, "CleanRegisteredToken...");
                if (_mapRegisterToken != null)
                {
                    foreach (var item in _mapRegisterToken)
                    {
                        Logger.Instance.Debug(this, $"CleanRegisteredToken: cleaning ext[{item.Key}] token[{item.Value.token} - {item.Value.tapiResultEnum}]");
                        // Each unregister has its own try, so one failure does not stop the
                        // remaining extensions from being unregistered.
                        try
                        {
                            // Only entries recorded as registered with a positive token were
                            // actually registered with TAPI. Entries with -1, stored for failures,
                            // have nothing to unregister.
                            if (_tapiClass != null && item.Value.tapiResultEnum == TAPIResultEnum.TAPI_EXT_REGISTERED && item.Value.token > 0)
                            {
                                _tapiClass.UnregisterNotifications(item.Value.token);
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Instance.Error(this, "CleanRegisteredToken - UnregisterNotifications", e);
                        }
                    }
                    // Cleared after the loop, because changing a Dictionary while enumerating it
                    // throws.
                    _mapRegisterToken.Clear();
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(this, "CleanRegisteredToken", e);
            }
        }

        private void CleanITAddresses()
        {
            try
            {
                Logger.Instance.Debug(this, "CleanITAddresses...");
                _listITAddresses?.Clear();
            }
            catch (Exception e)
            {
                Logger.Instance.Error(this, "CleanITAddresses", e);
            }
        }

        private void CleanListBasicCallControl()
        {
            try
            {
                Logger.Instance.Debug(this, "CleanListBasicCallControl...");
                // Forgets the placed calls without disconnecting them.
                _listBasicCallControl?.Clear();
            }
            catch (Exception e)
            {
                Logger.Instance.Error(this, "CleanListBasicCallControl", e);
            }
        }

        /// <summary>
        /// Returns the outcome stored by RegisterExt, or TAPI_EXT_NOT_REGISTERED if RegisterExt
        /// never ran for this extension. If the lock is not free within one second, it returns
        /// TAPI_UNKNOWN_ERROR, the same as after an exception. TAPIUtils.InitializeTAPI treats any
        /// value other than TAPI_EXT_REGISTERED as "not registered", so a busy lock there leads to
        /// a full clean, re-initialise and register.
        /// </summary>
        public TAPIResultEnum IsExtRegistered(string ext)
        {
            var locked = false;
            try
            {
                TimeSpan tryInterval = TimeSpan.FromMilliseconds(1000);
                // locked becomes true only if the lock was acquired, which is why the finally
                // block exits the lock only in that case.
                Monitor.TryEnter(_lock, tryInterval, ref locked);
                if (locked)
                {
                    if (_mapRegisterToken != null)
                    {
                        if (_mapRegisterToken.ContainsKey(ext))
                        {
                            return _mapRegisterToken[ext].tapiResultEnum;
                        }
                        return TAPIResultEnum.TAPI_EXT_NOT_REGISTERED;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(this, "IsExtRegistered", e);
            }
            finally
            {
                if (locked) Monitor.Exit(_lock);
            }
            return TAPIResultEnum.TAPI_UNKNOWN_ERROR;
        }

        /// <summary>
        /// Does not return the outcome; it stores it in _mapRegisterToken for IsExtRegistered to
        /// read. Example: if no address name starts with "101", the entry for "101" becomes token
        /// -1 with TAPI_EXT_NOT_AVAILABLE.
        /// </summary>
        public void RegisterExt(string extToRegister)
        {
            lock (_lock)
            {
                try
                {
                    Logger.Instance.Debug(this, "RegisterExt: trying to register ext[" + extToRegister + "]...");
                    if (_tapiClass == null)
                    {
                        // Remove comes before Add because Dictionary.Add throws on a duplicate
                        // key, while Remove on a missing key does nothing.
                        _mapRegisterToken.Remove(extToRegister);
                        _mapRegisterToken.Add(extToRegister, new RegisterToken(-1, TAPIResultEnum.TAPI_NOT_INITIALIZED));
                        return;
                    }

                    ITAddress itAddress = GetExtITAddress(extToRegister);
                    if (itAddress == null)
                    {
                        Logger.Instance.Debug(this, "RegisterExt: ext[" + extToRegister + "] is not available for TAPI");
                        _mapRegisterToken.Remove(extToRegister);
                        _mapRegisterToken.Add(extToRegister, new RegisterToken(-1, TAPIResultEnum.TAPI_EXT_NOT_AVAILABLE));
                        return;
                    }

                    // When an earlier entry exists, its notifications are dropped first, so
                    // registering again does not leave the old token registered alongside the new
                    // one.
                    if (_mapRegisterToken.ContainsKey(extToRegister))
                    {
                        Logger.Instance.Debug(this, "RegisterExt: ext[" + extToRegister + "] already registered, unregistering before...");
                        try
                        {
                            if (_mapRegisterToken[extToRegister].tapiResultEnum == TAPIResultEnum.TAPI_EXT_REGISTERED && _mapRegisterToken[extToRegister].token > 0)
                            {
                                _tapiClass.UnregisterNotifications(_mapRegisterToken[extToRegister].token);
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Instance.Error(this, "RegisterExt - unregistering", e);
                        }

                        _mapRegisterToken.Remove(extToRegister);
                    }

                    // Stays -1 if RegisterCallNotifications throws, so the failure entry carries
                    // no usable token.
                    var registerToken = -1;
                    try
                    {
                        // !!! Specific 3CX Implementation: LT_ALLLINES not supported for MultiLine devices
                        registerToken = _tapiClass.RegisterCallNotifications(itAddress, true, true, 8, 1);

                        // The call above asks for monitoring and ownership notifications for audio
                        // calls (media type 8), with callback instance 1. The token it returns is
                        // what UnregisterNotifications takes later.
                        _mapRegisterToken.Add(extToRegister, new RegisterToken(registerToken, TAPIResultEnum.TAPI_EXT_REGISTERED));
                        Logger.Instance.Debug(this, $"RegisterExt: registration succeed for ext[{extToRegister}] / RegisterToken[{registerToken}]");
                        return;
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.Error(this, "RegisterExt", e);
                    }

                    // Reached only when RegisterCallNotifications has thrown.
                    _mapRegisterToken.Add(extToRegister, new RegisterToken(registerToken, TAPIResultEnum.TAPI_EXT_NOT_REGISTER_ERROR));
                    Logger.Instance.Debug(this, $"RegisterExt: registration failed for ext[{extToRegister}] / RegisterToken[{registerToken}]");
                    return;
                }
                catch (Exception e)
                {
                    Logger.Instance.Error(this, "RegisterExt", e);
                }

                _mapRegisterToken.Add(extToRegister, new RegisterToken(-1, TAPIResultEnum.TAPI_UNKNOWN_ERROR));
            }
        }

        /// <summary>
        /// Returns the first address, in listing order, whose name starts with ext, or null if none
        /// matches or the list is empty. Because this is a prefix match, ext "10" also matches an
        /// address named "101 ..." if that address comes first. A null or empty ext matches the
        /// first address that has a name. The caller must hold _lock.
        /// </summary>
        private ITAddress GetExtITAddress(string ext)
        {
            try
            {
                if (_listITAddresses != null && _listITAddresses.Count > 0)
                {
                    foreach (var item in _listITAddresses)
                    {
                        if (item != null && item.AddressName != null)
                            if (item.AddressName.StartsWith(ext ?? "")) { return item; }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(this, "GetExtITAddress", e);
            }
            return null;
        }

        /// <summary>
        /// Lists the extensions whose entry is registered with a positive token. If the lock is not
        /// free within one second, the list is empty, which looks the same as having nothing
        /// registered.
        /// </summary>
        public List<string> GetListRegisteredExt()
        {
            var locked = false;
            List<string> listExt = new List<string>();
            try
            {
                TimeSpan tryInterval = TimeSpan.FromMilliseconds(1000);
                Monitor.TryEnter(_lock, tryInterval, ref locked);
                if (locked)
                {
                    foreach (var item in _mapRegisterToken)
                    {
                        if (item.Value.token > 0 && item.Value.tapiResultEnum == TAPIResultEnum.TAPI_EXT_REGISTERED) { listExt.Add(item.Key); }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(this, "GetListRegisteredExt", e);
            }
            finally
            {
                if (locked) Monitor.Exit(_lock);
            }
            return listExt;
        }

        /// <summary>
        /// Waits for the lock without a time limit. Returns the full name of the matching address,
        /// which starts with ext, or "???" when no address matches or an error occurs.
        /// </summary>
        public String GetExtName(string ext)
        {
            var locked = false;
            try
            {
                Monitor.Enter(_lock, ref locked);
                ITAddress itAddress = GetExtITAddress(ext);
                if (itAddress != null)
                {
                    return itAddress.AddressName;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(this, "GetExtName", e);
            }
            finally
            {
                if (locked) Monitor.Exit(_lock);
            }
            return "???";
        }

        /// <summary>
        /// Runs on the thread pool so that the up-to-one-second lock wait and the blocking TAPI
        /// calls stay off the caller's thread. Returns false on a lock timeout, when no address
        /// matches, when number is empty, when CreateCall gives null, or on any exception.
        /// </summary>
        public async Task<bool> MakeCallAsync(string ext, string number, int addressType = 1, int mediaType = 8, bool useQOS = false, int qosMediaType = 0, int qosServiceLevel = 0)
        {
            return await Task.Run(() =>
            {
                Logger.Instance.Debug(this, "MakeCallAsync...");
                var locked = false;
                try
                {
                    TimeSpan tryInterval = TimeSpan.FromMilliseconds(1000);
                    Monitor.TryEnter(_lock, tryInterval, ref locked);
                    if (locked)
                    {
                        Logger.Instance.Debug(this, $"MakeCallAsync: trying to call [{number}] from ext[{ext}]");
                        ITAddress itAddress = GetExtITAddress(ext);
                        if (itAddress != null && !String.IsNullOrEmpty(number))
                        {
                            // addressType is LINEADDRESSTYPE (by default: LINEADDRESSTYPE_PHONENUMBER = 1)
                            // mediaType is TAPIMEDIATYPE (by default: TAPIMEDIATYPE_AUDIO = 8)
                            var basicCallControl = itAddress.CreateCall(number, addressType, mediaType);
                            if (basicCallControl != null)
                            {
                                // Only the three QOS_SERVICE_LEVEL values set QoS. Any other
                                // qosServiceLevel places the call without QoS.
                                if (useQOS)
                                {
                                    switch (qosServiceLevel)
                                    {
                                        case (int)QOS_SERVICE_LEVEL.QSL_NEEDED:
                                            basicCallControl.SetQOS(qosMediaType, QOS_SERVICE_LEVEL.QSL_NEEDED);
                                            break;
                                        case (int)QOS_SERVICE_LEVEL.QSL_IF_AVAILABLE:
                                            basicCallControl.SetQOS(qosMediaType, QOS_SERVICE_LEVEL.QSL_IF_AVAILABLE);
                                            break;
                                        case (int)QOS_SERVICE_LEVEL.QSL_BEST_EFFORT:
                                            basicCallControl.SetQOS(qosMediaType, QOS_SERVICE_LEVEL.QSL_BEST_EFFORT);
                                            break;
                                    }
                                }

                                // false asks for an asynchronous connect: the method returns
                                // without waiting for the call to be answered, and the call's
                                // progress arrives later as TE_CALLSTATE events in Event.
                                basicCallControl.Connect(false);
                                // Kept so that DisconnectCurrentCallAsync can hang this call up
                                // later.
                                _listBasicCallControl.Add(basicCallControl);
                                return true;
                            }
                            else
                            {
                                Logger.Instance.Debug(this, "MakeCallAsync: ext[" + ext + "] create call failed");
                            }
                        }
                        else
                        {
                            Logger.Instance.Debug(this, "MakeCallAsync: ext[" + ext + "] is not usable or invalid number");
                        }
                    }
                    else
                    {
                        Logger.Instance.Debug(this, $"MakeCallAsync: fail to call [{number}] from ext[{ext}] FAILED_LOCK");
                    }
                }
                catch (Exception e)
                {
                    Logger.Instance.Error(this, "MakeCallAsync", e);
                }
                finally
                {
                    if (locked) Monitor.Exit(_lock);
                }
                return false;
            });
        }

        /// <summary>
        /// Hangs up only the calls this app placed with MakeCallAsync. Each disconnect has its own
        /// try, so a failure does not stop the rest. The list is then emptied and true is returned,
        /// even if it was empty or some disconnects threw. Returns false on a lock timeout or an
        /// exception.
        /// </summary>
        public async Task<bool> DisconnectCurrentCallAsync()
        {
            return await Task.Run(() =>
            {
                Logger.Instance.Debug(this, "DisconnectCurrentCallAsync...");
                var locked = false;
                try
                {
                    TimeSpan tryInterval = TimeSpan.FromMilliseconds(1000);
                    Monitor.TryEnter(_lock, tryInterval, ref locked);
                    if (locked)
                    {
                        Logger.Instance.Debug(this, "DisconnectCurrentCallAsync");
                        if (_listBasicCallControl != null)
                        {
                            foreach (var itBasicCallControl in _listBasicCallControl)
                            {
                                try
                                {
                                    itBasicCallControl?.Disconnect(DISCONNECT_CODE.DC_NORMAL);
                                }
                                catch (Exception e)
                                {
                                    Logger.Instance.Error(this, "DisconnectCurrentCallAsync", e);
                                }
                            }
                            _listBasicCallControl?.Clear();
                            return true;
                        }
                        else
                        {
                            Logger.Instance.Debug(this, "DisconnectCurrentCallAsync: there is no current call");
                        }
                    }
                    else
                    {
                        Logger.Instance.Debug(this, "DisconnectCurrentCallAsync: FAILED_LOCK");
                    }
                }
                catch (Exception e)
                {
                    Logger.Instance.Error(this, "DisconnectCurrentCallAsync", e);
                }
                finally
                {
                    if (locked) Monitor.Exit(_lock);
                }
                return false;
            });
        }

        /// <summary>
        /// Hangs up every call TAPI lists on the extension's address, including calls this app did
        /// not place. Returns true once the enumeration ends, and false when no address matches,
        /// the enumeration is null, the lock is busy or an exception occurs.
        /// </summary>
        public async Task<bool> DisconnectCallAsync(string ext)
        {
            return await Task.Run(() =>
            {
                Logger.Instance.Debug(this, "DisconnectCallAsync...");
                var locked = false;
                try
                {
                    TimeSpan tryInterval = TimeSpan.FromMilliseconds(1000);
                    Monitor.TryEnter(_lock, tryInterval, ref locked);
                    if (locked)
                    {
                        Logger.Instance.Debug(this, "DisconnectCallAsync: ext[" + ext + "]");
                        ITAddress itAddress = GetExtITAddress(ext);
                        if (itAddress != null)
                        {
                            var itEnumCall = itAddress.EnumerateCalls();
                            if (itEnumCall != null)
                            {
                                uint lNumCalls = 0;
                                while (true)
                                {
                                    // Fetches one call per step. lNumCalls comes back as 0 when no
                                    // calls remain, which ends the loop.
                                    itEnumCall.Next(1, out ITCallInfo itCallInfo, ref lNumCalls);
                                    if (lNumCalls == 0)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        // Each call has its own try, so one failed disconnect does
                                        // not stop the remaining calls.
                                        try
                                        {
                                            Logger.Instance.Debug(this, $"DisconnectCallAsync: {itCallInfo.Address.AddressName} - {itCallInfo.Address.State} - {itCallInfo.CallState}");
                                            ((ITBasicCallControl)itCallInfo)?.Disconnect(DISCONNECT_CODE.DC_NORMAL);
                                            itCallInfo.ReleaseUserUserInfo();
                                        }
                                        catch (Exception e)
                                        {
                                            Logger.Instance.Error(this, "DisconnectCallAsync", e);
                                        }
                                    }
                                }
                                return true;
                            }
                        }
                    }
                    else
                    {
                        Logger.Instance.Debug(this, "DisconnectCallAsync: FAILED_LOCK");
                    }
                }
                catch (Exception e)
                {
                    Logger.Instance.Error(this, "DisconnectCallAsync", e);
                }
                finally
                {
                    if (locked) Monitor.Exit(_lock);
                }
                return false;
            });
        }

        /// <summary>
        /// Calls Answer on every call listed on the extension's address, not only on offering ones.
        /// Unlike DisconnectCallAsync there is no try per call, so an exception from one Answer
        /// stops the loop and the method returns false.
        /// </summary>
        public async Task<bool> AnswerCallAsync(string ext)
        {
            return await Task.Run(() =>
            {
                Logger.Instance.Debug(this, "AnswerCallAsync...");
                var locked = false;
                try
                {
                    TimeSpan tryInterval = TimeSpan.FromMilliseconds(1000);
                    Monitor.TryEnter(_lock, tryInterval, ref locked);
                    if (locked)
                    {
                        Logger.Instance.Debug(this, "AnswerCallAsync: ext[" + ext + "]");
                        ITAddress itAddress = GetExtITAddress(ext);
                        if (itAddress != null)
                        {
                            var itEnumCall = itAddress.EnumerateCalls();
                            if (itEnumCall != null)
                            {
                                uint lNumCalls = 0;
                                while (true)
                                {
                                    itEnumCall.Next(1, out ITCallInfo itCallInfo, ref lNumCalls);
                                    if (lNumCalls == 0)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        Logger.Instance.Debug(this, $"AnswerCallAsync: {itCallInfo.Address.AddressName} - {itCallInfo.Address.State} - {itCallInfo.CallState}");
                                        ((ITBasicCallControl)itCallInfo)?.Answer();
                                        itCallInfo.ReleaseUserUserInfo();
                                    }
                                }
                                return true;
                            }
                        }
                    }
                    else
                    {
                        Logger.Instance.Debug(this, "AnswerCallAsync: FAILED_LOCK");
                    }
                }
                catch (Exception e)
                {
                    Logger.Instance.Error(this, "AnswerCallAsync", e);
                }
                finally
                {
                    if (locked) Monitor.Exit(_lock);
                }
                return false;
            });
        }
        /// <summary>
        /// Only writes each call on the extension's address, with its address state and call state,
        /// to the log; it returns nothing. A lock timeout logs FAILED_LOCK.
        /// </summary>
        public void ListCalls(string ext)
        {
            var locked = false;
            try
            {
                TimeSpan tryInterval = TimeSpan.FromMilliseconds(1000);
                Monitor.TryEnter(_lock, tryInterval, ref locked);
                if (locked)
                {
                    ITAddress itAddress = GetExtITAddress(ext);
                    if (itAddress != null)
                    {
                        var itEnumCall = itAddress.EnumerateCalls();
                        if (itEnumCall != null)
                        {
                            uint lNumCalls = 0;
                            while (true)
                            {
                                itEnumCall.Next(1, out ITCallInfo itCallInfo, ref lNumCalls);
                                if (lNumCalls == 0)
                                {
                                    break;
                                }
                                else
                                {
                                    Logger.Instance.Debug(this, $"ListCalls: {itCallInfo.Address.AddressName} - {itCallInfo.Address.State} - {itCallInfo.CallState}");
                                }
                            }
                        }
                    }
                }
                else
                {
                    Logger.Instance.Debug(this, "ListCalls: FAILED_LOCK");
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(this, "ListCalls", e);
            }
            finally
            {
                if (locked) Monitor.Exit(_lock);
            }
        }

        /// <summary>
        /// Looks only for the driver's ini file at this fixed path and takes its presence to mean
        /// the driver is installed.
        /// </summary>
        public bool Is3CXMultilineTAPIInstalled()
        {
            try
            {
                if (File.Exists("C:\\ProgramData\\3CXMultiLineTapi\\3CXTapi.ini"))
                {
                    // 3CX Multiline TAPI driver is installed
                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(this, "Is3CXMultilineTAPIInstalled", e);
            }
            return false;
        }

        /// <summary>
        /// Reads the ini file's first line and treats the file as set for the extension when that
        /// line starts with extToCheck. For example, a first line "101;..." counts as set for both
        /// "10" and "101". A null extToCheck becomes "", which matches any first line. Takes no
        /// lock and touches no shared state.
        /// </summary>
        public async Task<TAPIResultEnum> Check3CXMultilineTAPIConfigFile(string extToCheck)
        {
            try
            {
                Logger.Instance.Debug(this, "Check3CXMultilineTAPIConfigFile: extToCheck[" + extToCheck + "]");

                // Check if "3CX Multiline TAPI driver" is configured with good 3CX ext
                var configurationPath = "C:\\ProgramData\\3CXMultiLineTapi\\3CXTapi.ini";
                if (configurationPath != null && File.Exists(configurationPath))
                {
                    var lines = await File.ReadAllLinesAsync(configurationPath, Encoding.UTF8);
                    // A file with no lines at all is reported separately from a file set for
                    // another extension.
                    if (lines.Length == 0)
                    {
                        Logger.Instance.Debug(this, "Check3CXMultilineTAPIConfigFile: 3CXTapi.ini empty");
                        return TAPIResultEnum.INI_FILE_EMPTY;
                    }

                    if (lines[0] != null)
                        if (lines[0].StartsWith(extToCheck ?? ""))
                        {
                            Logger.Instance.Debug(this, "Check3CXMultilineTAPIConfigFile: 3CXTapi.ini is configured");
                            return TAPIResultEnum.INI_FILE_CONFIGUREF_FOR_EXT;
                        }

                    Logger.Instance.Debug(this, "Check3CXMultilineTAPIConfigFile: 3CXTapi.ini is not configured for the ext[" + extToCheck + "]");
                    return TAPIResultEnum.INI_FILE_NOT_CONFIGURED_FOR_EXT;
                }
                else
                {
                    Logger.Instance.Debug(this, "Check3CXMultilineTAPIConfigFile: 3CXTapi.ini doesn't exists");
                    return TAPIResultEnum.INI_FILE_NOT_FOUND;
                }
            }
            catch (Exception e)
            {
                // Read errors land here and give INI_FILE_UNKNOWN_ERROR, distinct from a missing
                // file.
                Logger.Instance.Error(this, "Check3CXMultilineTAPIConfigFile", e);
            }
            return TAPIResultEnum.INI_FILE_UNKNOWN_ERROR;
        }

        /// <summary>
        /// TAPI calls this for the event types allowed by the EventFilter set in InitializeTAPI3;
        /// it runs without _lock. Only TE_CALLSTATE passes a call state and call details. The other
        /// handled types raise TAPIEvent with a null state and an empty string, and unhandled types
        /// raise nothing.
        /// </summary>
        private void Event(TAPI_EVENT TapiEvent, object pEvent)
        {
            switch (TapiEvent)
            {
                case TAPI_EVENT.TE_CALLNOTIFICATION:
                    Logger.Instance.Debug(this, "Event: [TE_CALLNOTIFICATION] call notification event has occured");
                    OnTAPIEvent(new TAPIEventArgs(TapiEvent, null, ""));
                    break;

                case TAPI_EVENT.TE_DIGITEVENT:
                    ITDigitDetectionEvent digitEvent = (ITDigitDetectionEvent)pEvent;
                    Logger.Instance.Debug(this, $"Event: [TE_DIGITEVENT] Dialed digit {digitEvent}");
                    OnTAPIEvent(new TAPIEventArgs(TapiEvent, null, ""));
                    break;

                case TAPI_EVENT.TE_GENERATEEVENT:
                    ITDigitGenerationEvent digitGenEvent = (ITDigitGenerationEvent)pEvent;
                    Logger.Instance.Debug(this, $"Event: [TE_GENERATEEVENT] Dialed digit {digitGenEvent}");
                    OnTAPIEvent(new TAPIEventArgs(TapiEvent, null, ""));
                    break;

                case TAPI_EVENT.TE_PHONEEVENT:
                    Logger.Instance.Debug(this, "Event: [TE_PHONEEVENT] A phone event !");
                    OnTAPIEvent(new TAPIEventArgs(TapiEvent, null, ""));
                    break;

                case TAPI_EVENT.TE_GATHERDIGITS:
                    Logger.Instance.Debug(this, "Event: [TE_GATHERDIGITS] Gather digit event");
                    OnTAPIEvent(new TAPIEventArgs(TapiEvent, null, ""));
                    break;

                case TAPI_EVENT.TE_CALLSTATE:
                    ITCallStateEvent iTCallStateEvent = (ITCallStateEvent)pEvent;
                    ITCallInfo iTcallInfo = iTCallStateEvent.Call;
                    // Accumulates one "[NAME=value]" piece per field, for example
                    // "[CIS_CALLERIDNUMBER=101]". A field TAPI cannot supply appears as "=???"
                    // instead of stopping the build.
                    var str = "";
                    try
                    {
                        str += ProcessCallInfoString(iTcallInfo, CALLINFO_STRING.CIS_CALLERIDNAME);
                        str += ProcessCallInfoString(iTcallInfo, CALLINFO_STRING.CIS_CALLERIDNUMBER);
                        str += ProcessCallInfoString(iTcallInfo, CALLINFO_STRING.CIS_CALLEDIDNAME);
                        str += ProcessCallInfoString(iTcallInfo, CALLINFO_STRING.CIS_CALLEDIDNUMBER);
                        str += ProcessCallInfoString(iTcallInfo, CALLINFO_STRING.CIS_CONNECTEDIDNAME);
                        str += ProcessCallInfoString(iTcallInfo, CALLINFO_STRING.CIS_CONNECTEDIDNUMBER);
                        str += ProcessCallInfoString(iTcallInfo, CALLINFO_STRING.CIS_REDIRECTIONIDNAME);
                        str += ProcessCallInfoString(iTcallInfo, CALLINFO_STRING.CIS_REDIRECTIONIDNUMBER);
                        str += ProcessCallInfoString(iTcallInfo, CALLINFO_STRING.CIS_REDIRECTINGIDNAME);
                        str += ProcessCallInfoString(iTcallInfo, CALLINFO_STRING.CIS_REDIRECTINGIDNUMBER);
                        str += ProcessCallInfoString(iTcallInfo, CALLINFO_STRING.CIS_CALLEDPARTYFRIENDLYNAME);
                        str += ProcessCallInfoString(iTcallInfo, CALLINFO_STRING.CIS_COMMENT);
                        str += ProcessCallInfoString(iTcallInfo, CALLINFO_STRING.CIS_DISPLAYABLEADDRESS);
                        str += ProcessCallInfoString(iTcallInfo, CALLINFO_STRING.CIS_CALLINGPARTYID);
                        str += ProcessCallInfoString(iTcallInfo, CALLINFO_STRING.CIS_CALLERIDNUMBER);
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.Error(this, "Event", e);
                    }

                    // Only these five states get a log line. Every call state still reaches
                    // OnTAPIEvent below.
                    switch (iTcallInfo.CallState)
                    {
                        case CALL_STATE.CS_INPROGRESS:
                            Logger.Instance.Debug(this, $"Event: [CS_INPROGRESS] Dialing... => {str}");
                            break;
                        case CALL_STATE.CS_CONNECTED:
                            Logger.Instance.Debug(this, $"Event: [CS_CONNECTED] Connected => {str}");
                            break;
                        case CALL_STATE.CS_DISCONNECTED:
                            Logger.Instance.Debug(this, $"Event: [CS_DISCONNECTED] Disconnected => {str}");
                            break;
                        case CALL_STATE.CS_OFFERING:
                            Logger.Instance.Debug(this, $"Event: [CS_OFFERING] A party wants to communicate with you => {str}");
                            break;
                        case CALL_STATE.CS_IDLE:
                            Logger.Instance.Debug(this, $"Event: [CS_IDLE] Call is created => {str}");
                            break;
                    }
                    OnTAPIEvent(new TAPIEventArgs(TapiEvent, iTcallInfo.CallState, str));
                    break;
            }
        }

        /// <summary>
        /// Wraps one call-info field as "[field=value]". If get_CallInfoString throws, for instance
        /// because the field is not set for this call, the value becomes "???".
        /// </summary>
        private static string ProcessCallInfoString(ITCallInfo callInfo, CALLINFO_STRING callInfoString)
        {
            try
            {
                return $"[{callInfoString}={callInfo.get_CallInfoString(callInfoString)}]";
            }
            catch (Exception)
            {
                // do nothing
            }

            return $"[{callInfoString}=???]";
        }
    }


    /// <summary>
    /// Carries the TAPI event type. callState and callInfoString are filled only for TE_CALLSTATE;
    /// otherwise they are null and "".
    /// </summary>
    internal class TAPIEventArgs : EventArgs
    {
        public TAPIEventArgs(TAPI_EVENT tapiEvent, CALL_STATE? callState, string callInfoString)
        {
            this.tapiEvent = tapiEvent;
            this.callState = callState;
            this.callInfoString = callInfoString;
        }

        public TAPI_EVENT tapiEvent { get; set; }
        public CALL_STATE? callState { get; set; } // CS_INPROGRESS (dialing) / CS_CONNECTED / CS_DISCONNECTED

        // https://github.com/Microsoft/Windows-classic-samples/blob/main/Samples/Win7Samples/netds/telephony/tapiuserpref/tapiuserpref_2/tapiuserpref_2.h
        public string callInfoString { get; set; }
    }

    /// <summary>
    /// One RegisterExt outcome. token is the value returned by RegisterCallNotifications, or -1
    /// when none was obtained. Only entries with TAPI_EXT_REGISTERED and a positive token are
    /// unregistered or listed as registered.
    /// </summary>
    class RegisterToken
    {
        public RegisterToken(int token, TAPIResultEnum tapiResultEnum)
        {
            this.token = token;
            this.tapiResultEnum = tapiResultEnum;
        }

        public int token;
        public TAPIResultEnum tapiResultEnum;
    }
}
