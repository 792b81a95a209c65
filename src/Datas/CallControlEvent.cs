/*
 * Data shapes for requests coming from the page and the answers sent back. A CallControlEvent
 * names its action and carries that action's details in one of its nullable payload objects (make,
 * disconnect, answer or shortcut). PostMessageData holds the identifiers of the request that was
 * handled, plus a Success flag and a Message.
 */
namespace cti_win.Sources.Datas
{
    /// <summary>
    /// A call-control or shortcut request from the page.
    /// </summary>
    public class CallControlEvent
    {
        public string? Event { get; set; }
        public string? CtiEvent { get; set; }
        public string? CtiCallId { get; set; }
        public MakeCallObject? MakeCallObject { get; set; }
        public DisconnectCallObject? DisconnectCallObject { get; set; }
        public AnswerCallObject? AnswerCallObject { get; set; }
        public ShortcutData? ShortcutData { get; set; }
    }

    public class MakeCallObject
    {
        /// <summary>
        /// The AddressType and MediaType defaults are the same values MakeCallAsync uses when it is
        /// given no arguments: 1 for a phone-number address and 8 for audio.
        /// </summary>
        public string Ext { get; set; } = "";
        public string Number { get; set; } = "";
        // LINEADDRESSTYPE_PHONENUMBER
        public int AddressType { get; set; } = 1;
        // TAPIMEDIATYPE_AUDIO
        public int MediaType { get; set; } = 8;
        /// <summary>
        /// These mirror MakeCallAsync's QoS parameters. There, a QosServiceLevel that matches none
        /// of the three QOS_SERVICE_LEVEL values sets no QoS, even when UseQOS is true.
        /// </summary>
        public bool UseQOS { get; set; }
        public int QosMediaType { get; set; }
        public int QosServiceLevel { get; set; }
    }

    public class DisconnectCallObject
    {
        public string Ext { get; set; } = "";
        public bool Current { get; set; }
    }

    public class AnswerCallObject
    {
        public string Ext { get; set; } = "";
    }

    public class ShortcutData
    {
        public string Id { get; set; } = "";
        public string? StrToPaste { get; set; }
    }

    /// <summary>
    /// The result of a request, posted back to the page's AppsEventResult.
    /// </summary>
    public class PostMessageData
    {
        public string? EventFrom { get; set; }
        public string? CtiEvent { get; set; }
        public string? CtiCallId { get; set; }
        public string? Ext { get; set; }
        public string? Number { get; set; }
        public bool? Current { get; set; }
        public string? ShortcutId { get; set; }
        public bool Success { get; set; }
        public string? Message { get; set; }
    }
}
