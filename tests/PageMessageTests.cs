/*
 * Checks how JSON messages from the web page are read into user-info and call-control events, and
 * how replies are written back as JSON. The user-info tests go through the shared user-info
 * singleton, so each one stores its own event before asserting. Malformed input comes back as null
 * rather than throwing. The launch-argument test also round-trips a parameter object through the
 * JSON serializer.
 */
using cti_win.Sources.Datas;
using cti_win.Sources.Logic;
using cti_win.Sources.Utils;
using Newtonsoft.Json;

namespace cti_win.Tests;

public class PageMessageTests
{
    /// <summary>
    /// Extension 101 on a line with no physical phone and a version starting with 20; the other
    /// tests derive failing variants from it by plain string replacement.
    /// </summary>
    private const string UserInfos = """{"event":"getUserInfos","object":{"success":true,"userData":{"extension":"101","physicalPhone":false,"version3CX":"20.0.1234"}}}""";

    [Fact]
    public void GetUserInfosReply_LogsTheUserIn()
    {
        // Parsing and storing are separate steps, and the singleton keeps the very instance it is
        // given, as the Same check below proves.
        var userInfos = WebViewEventsUtils.JSONToUserInfosEvent(UserInfos);
        UserInfos_Singleton.Instance.SetUserInfosEvent(userInfos);

        Assert.True(UserInfos_Singleton.Instance.IsUserLogged());
        Assert.Same(userInfos, UserInfos_Singleton.Instance.GetUserInfosEvent());
        Assert.Equal("101", userInfos!.Object!.UserData.Extension);
        Assert.False(userInfos.Object.UserData.PhysicalPhone);
        Assert.True(userInfos.is3CXV20());
    }

    [Fact]
    public void UserState_IsLoggedOutOnAFailedOrMissingReplyAndV20OnlyFor20()
    {
        // Replacing "true" turns only the success flag false, since it is the message's only true;
        // a reply with success false counts as logged out.
        UserInfos_Singleton.Instance.SetUserInfosEvent(WebViewEventsUtils.JSONToUserInfosEvent(UserInfos.Replace("true", "false")));
        Assert.False(UserInfos_Singleton.Instance.IsUserLogged());
        // A reply with no object, and a null event, both count as logged out as well.
        UserInfos_Singleton.Instance.SetUserInfosEvent(WebViewEventsUtils.JSONToUserInfosEvent("""{"event":"getUserInfos"}"""));
        Assert.False(UserInfos_Singleton.Instance.IsUserLogged());
        UserInfos_Singleton.Instance.SetUserInfosEvent(null);
        Assert.False(UserInfos_Singleton.Instance.IsUserLogged());

        // The version check is not a prefix match on "20": 200.1 fails as well as 18.0.5, and a
        // reply without userData gives false instead of throwing.
        Assert.False(WebViewEventsUtils.JSONToUserInfosEvent(UserInfos.Replace("20.0.1234", "18.0.5"))!.is3CXV20());
        Assert.False(WebViewEventsUtils.JSONToUserInfosEvent(UserInfos.Replace("20.0.1234", "200.1"))!.is3CXV20());
        Assert.False(WebViewEventsUtils.JSONToUserInfosEvent("""{"object":{"success":true}}""")!.is3CXV20());
    }

    [Fact]
    public void CallControlMessages_AreReadWithTheirDefaults()
    {
        // Only fields present in the JSON are set; the make-call object's address type, media type
        // and QoS flag keep their defaults of 1, 8 and false.
        var makeCall = WebViewEventsUtils.JSONToCallControlEvent("""{"event":"makeCall","ctiEvent":"e1","ctiCallId":"c1","makeCallObject":{"ext":"101","number":"0612345678"}}""");
        var disconnect = WebViewEventsUtils.JSONToCallControlEvent("""{"event":"disconnectCall","disconnectCallObject":{"ext":"101","current":true}}""");
        var shortcut = WebViewEventsUtils.JSONToCallControlEvent("""{"event":"shortcut","shortcutData":{"id":"copyFromClipBoard","strToPaste":"0612345678"}}""");

        Assert.Equal(("makeCall", "e1", "c1"), (makeCall!.Event, makeCall.CtiEvent, makeCall.CtiCallId));
        Assert.Equal(("101", "0612345678", 1, 8, false), (makeCall.MakeCallObject!.Ext, makeCall.MakeCallObject.Number,
            makeCall.MakeCallObject.AddressType, makeCall.MakeCallObject.MediaType, makeCall.MakeCallObject.UseQOS));
        Assert.Equal(("disconnectCall", "101", true), (disconnect!.Event, disconnect.DisconnectCallObject!.Ext, disconnect.DisconnectCallObject.Current));
        Assert.Equal(("copyFromClipBoard", "0612345678"), (shortcut!.ShortcutData!.Id, shortcut.ShortcutData.StrToPaste));
        // A truncated object and non-JSON text both parse to null rather than throwing.
        Assert.Null(WebViewEventsUtils.JSONToCallControlEvent("{\"event\":\"makeCall\","));
        Assert.Null(WebViewEventsUtils.JSONToUserInfosEvent("not json"));
    }

    [Fact]
    public void Reply_IsCamelCaseJsonWithoutItsNullFields()
    {
        // Null properties are left out and names come out camel-cased, in the exact order the
        // expected string fixes.
        string json = WebViewEventsUtils.PostMessageDataToJSON(new PostMessageData
        {
            EventFrom = "disconnectCall", CtiEvent = "e1", CtiCallId = "c1", Ext = "101", Current = true, Success = true,
        });

        Assert.Equal("""{"eventFrom":"disconnectCall","ctiEvent":"e1","ctiCallId":"c1","ext":"101","current":true,"success":true}""", json);
    }

    [Fact]
    public void LaunchArguments_GiveTheCallerAndTravelToThePage()
    {
        // Arguments after the first are joined with spaces into the caller name, so a quoted name
        // and the same words passed separately give the same result.
        var named = new GardedexCtiArgs(new[] { "0612345678", "DUPONT Jean" });
        var unquoted = new GardedexCtiArgs(new[] { "0612345678", "DUPONT", "Jean" });
        var numberOnly = new GardedexCtiArgs(new[] { "0612345678" });

        Assert.Equal(("0612345678", "DUPONT Jean"), (named.callerNumber, named.callerName));
        Assert.Equal("DUPONT Jean", unquoted.callerName);
        // Only the number is needed: with no name the caller name is empty, and with no arguments
        // at all the object is invalid.
        Assert.True(numberOnly.IsValid());
        Assert.Equal("", numberOnly.callerName);
        Assert.False(new GardedexCtiArgs(Array.Empty<string>()).IsValid());

        // The underscore-prefixed fields survive a serialize and deserialize round trip, nested
        // argument object included.
        string parameter = JsonConvert.SerializeObject(new WebViewParameter { _updateAvailable = true, _gardedexCtiArgs = named });
        var received = JsonConvert.DeserializeObject<WebViewParameter>(parameter)!;

        Assert.True(received._updateAvailable);
        Assert.Equal(("0612345678", "DUPONT Jean"), (received._gardedexCtiArgs!.callerNumber, received._gardedexCtiArgs.callerName));
    }
}
