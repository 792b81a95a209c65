using cti_win.Sources.TAPI;
using TAPI3Lib;
using static cti_win.Sources.TAPI.TAPIResultEnum;

namespace cti_win.Tests;

public class TAPITests : IDisposable
{
    // The 3CX Multiline TAPI driver's ini file; on Linux, a file of that name in the current folder.
    private const string Ini = "C:\\ProgramData\\3CXMultiLineTapi\\3CXTapi.ini";
    private static TAPI_Singleton Tapi => TAPI_Singleton.Instance;
    private readonly List<TAPIEventArgs> _events = new();

    /// <summary>
    /// Two line addresses, each written as "extension: name", which GetExtName returns whole.
    /// </summary>
    static TAPITests() => Environment.SetEnvironmentVariable("TAPI3LIB_ADDRESSES", "101: Alice;102: Bob");

    public TAPITests()
    {
        Tapi.DoCleanTAPI3();
        Tapi.TAPIEvent += OnTAPIEvent;
    }

    public void Dispose()
    {
        Tapi.TAPIEvent -= OnTAPIEvent;
        // Cleaning TAPI leaves the line's calls: hang them up for the next test.
        Tapi.DisconnectCallAsync("101").Wait();
        Tapi.DoCleanTAPI3();
        File.Delete(Ini);
    }

    private void OnTAPIEvent(object sender, TAPIEventArgs e) => _events.Add(e);

    /// <summary>
    /// Writes an ini whose first line names the configured extension, followed by a settings
    /// section, then initializes for ext.
    /// </summary>
    private static async Task<TAPIResultEnum> Initialize(string iniFirstLine, string ext, bool force = false)
    {
        File.WriteAllText(Ini, iniFirstLine + "\n[settings]\n");
        return await TAPIUtils.InitializeTAPI(ext, force);
    }

    /// <summary>
    /// Keeps only call-state events, in arrival order.
    /// </summary>
    private CALL_STATE?[] States() => _events.Where(e => e.tapiEvent == TAPI_EVENT.TE_CALLSTATE).Select(e => e.callState).ToArray();

    [Fact]
    public async Task InitializeTAPI_RegistersTheExtensionThatTheIniNames()
    {
        Assert.Equal(TAPI_EXT_REGISTERED, await Initialize("101", "101"));

        // Only the initialized extension is registered, yet names are known for every address; an
        // unknown one reads as "???".
        Assert.Equal(TAPI_EXT_REGISTERED, Tapi.IsExtRegistered("101"));
        Assert.Equal(TAPI_EXT_NOT_REGISTERED, Tapi.IsExtRegistered("102"));
        Assert.Equal(new[] { "101" }, Tapi.GetListRegisteredExt());
        Assert.Equal("101: Alice", Tapi.GetExtName("101"));
        Assert.Equal("102: Bob", Tapi.GetExtName("102"));
        Assert.Equal("???", Tapi.GetExtName("999"));
        // A forced second initialization keeps a single registration rather than adding a
        // duplicate.
        Assert.Equal(TAPI_EXT_REGISTERED, await Initialize("101", "101", force: true));
        Assert.Equal(new[] { "101" }, Tapi.GetListRegisteredExt());
    }

    [Fact]
    public async Task InitializeTAPI_ReportsTheIniOrTheLineThatStopsIt()
    {
        // Each stopping point has its own result: no ini, an empty ini, an ini naming another
        // extension, and an extension with no address; after them nothing is registered.
        File.Delete(Ini);
        Assert.Equal(INI_FILE_NOT_FOUND, await TAPIUtils.InitializeTAPI("101", false));
        File.WriteAllText(Ini, "");
        Assert.Equal(INI_FILE_EMPTY, await TAPIUtils.InitializeTAPI("101", false));
        Assert.Equal(INI_FILE_NOT_CONFIGURED_FOR_EXT, await Initialize("102", "101"));
        Assert.Equal(TAPI_EXT_NOT_AVAILABLE, await Initialize("999", "999"));
        Assert.Empty(Tapi.GetListRegisteredExt());
    }

    [Fact]
    public async Task MakeCallAsync_PlacesACallThatRaisesItsStates()
    {
        await Initialize("101", "101");

        Assert.True(await Tapi.MakeCallAsync("101", "0612345678"));

        // A new call goes idle, then in progress, and the last event carries the dialled number
        // with ??? as its comment.
        Assert.Equal(new CALL_STATE?[] { CALL_STATE.CS_IDLE, CALL_STATE.CS_INPROGRESS }, States());
        Assert.Contains("[CIS_CALLEDIDNUMBER=0612345678]", _events[^1].callInfoString);
        Assert.Contains("[CIS_COMMENT=???]", _events[^1].callInfoString);
        // An empty number or an unregistered extension gives false.
        Assert.False(await Tapi.MakeCallAsync("101", ""));
        Assert.False(await Tapi.MakeCallAsync("999", "0612345678"));
    }

    [Fact]
    public async Task AnswerAndDisconnect_ActOnTheLinesCallsAndReportTrue()
    {
        await Initialize("101", "101");
        await Tapi.MakeCallAsync("102", "101");

        Assert.False(await Tapi.AnswerCallAsync("102"));
        Assert.True(await Tapi.AnswerCallAsync("101"));
        Assert.Contains("[CIS_CALLERIDNUMBER=102]", _events[^1].callInfoString);
        Assert.True(await Tapi.DisconnectCallAsync("101"));
        // The overload with explicit options also places a call, and the current call can then be
        // hung up without naming its line.
        Assert.True(await Tapi.MakeCallAsync("101", "0698765432", 1, 8, true, 8, (int)QOS_SERVICE_LEVEL.QSL_NEEDED));
        Assert.True(await Tapi.DisconnectCurrentCallAsync());

        // Answering goes from offering to connected, each hang-up adds disconnected, and no idle
        // event comes before offering.
        Assert.Equal(new CALL_STATE?[]
        {
            CALL_STATE.CS_OFFERING, CALL_STATE.CS_CONNECTED, CALL_STATE.CS_DISCONNECTED,
            CALL_STATE.CS_IDLE, CALL_STATE.CS_INPROGRESS, CALL_STATE.CS_DISCONNECTED,
        }, States());
        // Unknown extensions make both operations return false.
        Assert.False(await Tapi.AnswerCallAsync("999"));
        Assert.False(await Tapi.DisconnectCallAsync("999"));
    }

    [Fact]
    public async Task DoCleanTAPI3_LeavesNothingRegistered()
    {
        await Initialize("101", "101");

        // After cleaning, registration, names and calling all behave as they did before
        // initialization.
        Tapi.DoCleanTAPI3();

        Assert.Empty(Tapi.GetListRegisteredExt());
        Assert.Equal(TAPI_EXT_NOT_REGISTERED, Tapi.IsExtRegistered("101"));
        Assert.Equal("???", Tapi.GetExtName("101"));
        Assert.False(await Tapi.MakeCallAsync("101", "0612345678"));
    }
}
