/*
 * Creates the TAPI 3 object on first use and rebuilds the list of TAPI addresses that extensions
 * are later matched against. It runs under the singleton's lock, called through DoInitializeTAPI3.
 */
using cti_win.Sources.Logic;
using TAPI3Lib;

namespace cti_win.Sources.TAPI
{
    internal partial class TAPI_Singleton
    {
        /// <summary>
        /// Creates and initialises TAPI once, then lists its addresses anew. Called under _lock.
        /// </summary>
        private bool InitializeTAPI3()
        {
            try
            {
                Logger.Instance.Debug(this, "InitializeTAPI3...");
                // The TAPI object is created only once. Later calls, such as the one after
                // CleanTAPI3, reuse it together with its event handler, so Event is not subscribed
                // a second time.
                if (_tapiClass == null)
                {
                    // The object is stored in _tapiClass only after Initialize and the handler
                    // subscription have succeeded, so a throw here leaves _tapiClass null and the
                    // next call starts over.
                    TAPIClass tapiClass = new TAPIClass();
                    tapiClass.Initialize();
                    // The events that Event handles.
                    tapiClass.EventFilter = (int)(TAPI_EVENT.TE_CALLNOTIFICATION | TAPI_EVENT.TE_CALLSTATE | TAPI_EVENT.TE_DIGITEVENT
                        | TAPI_EVENT.TE_GENERATEEVENT | TAPI_EVENT.TE_PHONEEVENT | TAPI_EVENT.TE_GATHERDIGITS);
                    tapiClass.ITTAPIEventNotification_Event_Event += new ITTAPIEventNotification_EventEventHandler(Event);
                    _tapiClass = tapiClass;
                }

                // Emptied first so that addresses from an earlier call are not listed twice.
                _listITAddresses.Clear();
                IEnumAddress enumAddress = _tapiClass.EnumerateAddresses();
                uint fetched = 0;
                while (true)
                {
                    // Fetches one address per call. fetched comes back as 0 once the enumeration
                    // has no more addresses, which ends the loop.
                    enumAddress.Next(1, out ITAddress itAddress, ref fetched);
                    if (fetched == 0)
                    {
                        break;
                    }
                    Logger.Instance.Debug(this, $"InitializeTAPI3: address [{itAddress.AddressName}]");
                    _listITAddresses.Add(itAddress);
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error(this, "InitializeTAPI3", e);
            }
            // Reached after an exception. The address list may then hold only the addresses read
            // before the failure.
            return false;
        }
    }
}
