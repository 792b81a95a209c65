/*
 * Tests how keyboard shortcuts are imported from the softphone's log, stored in settings, compared
 * and replayed as simulated key strokes. Each test resets the settings to App.config values and
 * clears the recorded strokes, and Dispose deletes the log file. Imported shortcuts use the
 * softphone's key names and recorded ones use another naming; the theory checks that both reach
 * the same virtual key.
 */
using cti_win.Sources.Datas;
using cti_win.Sources.Logic;
using Windows.ApplicationModel.DataTransfer;
using WindowsInput;
using static cti_win.Sources.Logic.ShortcutUtils.Parse3CXLogAndStoreShortcutResultEnum;

namespace cti_win.Tests;

public class ShortcutTests : IDisposable
{
    // Where Parse3CXLogAndStoreShortcutDataAsync looks for the softphone's log.
    private static readonly string Log = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\3CXDesktopApp\logs\main.log";

    /// <summary>
    /// A one-line configuration followed later by a multi-line one; the import must keep the later
    /// block, so Ctrl + F9 wins over F8.
    /// </summary>
    private const string OldConfiguration = "[info] Shortcuts { shortcuts: [ { id: 'openDialer', inputKey: 'F8', commandOrControl: false, alt: false, shift: false, enabled: true, isRegistered: true } ] }";
    private const string NewConfiguration = """
        [info] Shortcuts {
          shortcuts: [
            { id: 'openDialer', inputKey: 'F9', commandOrControl: true, alt: false, shift: false, enabled: true, isRegistered: true }
            { id: 'dropCall', inputKey: 'num5', commandOrControl: false, alt: true, shift: true, enabled: false, isRegistered: true }
          ]
        }
        """;

    public ShortcutTests()
    {
        TestSettings.Reset();
        KeyboardSimulator.Strokes.Clear();
    }

    public void Dispose() => File.Delete(Log);

    /// <summary>
    /// Builds an enabled shortcut as if recorded in the app, using the recorded key naming.
    /// </summary>
    private static Shortcut Recorded(string key, bool ctrl = false, bool alt = false, bool shift = false) =>
        new() { Id = "answerCall", InputKey = key, CommandOrControl = ctrl, Alt = alt, Shift = shift, Enabled = true };

    [Fact]
    public async Task ImportedShortcut_IsPressedWhenThePageAsksForIt()
    {
        // The log mixes ordinary lines with both configurations, in time order.
        File.WriteAllText(Log, $"[10:00:00] start\n{OldConfiguration}\n[10:05:00] changed\n{NewConfiguration}\n[10:06:00] done\n");

        Assert.Equal(SHORTCUT_SAVED, await ShortcutUtils.Parse3CXLogAndStoreShortcutDataAsync());
        var openDialer = ShortcutUtils.GetShortcutFromId("openDialer");
        // On success the message stays empty and exactly one stroke is recorded: Ctrl, then F9 as
        // 0x78.
        Assert.True(ShortcutUtils.SimulateShortcut(openDialer, out string message));

        Assert.Equal("Ctrl + F9", openDialer!.ToStringForTextBox());
        Assert.True(openDialer.From3CX);
        // Every stored shortcut is marked as imported.
        Assert.True(ShortcutUtils.ReadShortcutDataFromSettings()!.Shortcuts!.All(s => s.From3CX));
        Assert.Equal("", message);
        Assert.Equal(new[] { VirtualKeyCode.CONTROL, (VirtualKeyCode)0x78 }, Assert.Single(KeyboardSimulator.Strokes));
        // An id that the imported configuration does not list gives null.
        Assert.Null(ShortcutUtils.GetShortcutFromId("holdResume"));
    }

    [Fact]
    public async Task Import_TellsAMissingLogAnEmptyLogAndALogWithoutShortcuts()
    {
        // Three failures are told apart: no file, an empty file, and lines without any shortcut
        // block; none of them stores shortcut data.
        File.Delete(Log);
        Assert.Equal(SHORTCUT_LOG_NOT_FOUND, await ShortcutUtils.Parse3CXLogAndStoreShortcutDataAsync());
        File.WriteAllText(Log, "");
        Assert.Equal(SHORTCUT_LOG_EMPTY, await ShortcutUtils.Parse3CXLogAndStoreShortcutDataAsync());
        File.WriteAllText(Log, "[10:00:00] start\n[10:00:01] no shortcut here\n");
        Assert.Equal(SHORTCUT_DATA_NOT_FOUND, await ShortcutUtils.Parse3CXLogAndStoreShortcutDataAsync());
        Assert.Null(ShortcutUtils.ReadShortcutDataFromSettings());
    }

    [Fact]
    public void SimulateShortcut_PressesTheModifiersThenTheKeyAndRefusesWhatItCantPress()
    {
        // The imported name num5 is the numeric keypad 5 (0x65), while the recorded Number5 is the
        // top-row 5 (0x35).
        var imported = new Shortcut { Id = "dropCall", InputKey = "num5", Alt = true, Shift = true, Enabled = true, From3CX = true };
        var disabled = Recorded("F2");
        disabled.Enabled = false;

        // Modifiers are pressed before the key, in the order Ctrl, Alt, Shift.
        Assert.True(ShortcutUtils.SimulateShortcut(Recorded("Number5", ctrl: true, alt: true, shift: true), out _));
        Assert.True(ShortcutUtils.SimulateShortcut(imported, out _));
        // A disabled shortcut, a null one and an unknown key name are refused, and none of them
        // adds a stroke, as the two-entry list below shows.
        Assert.False(ShortcutUtils.SimulateShortcut(disabled, out _));
        Assert.False(ShortcutUtils.SimulateShortcut(null, out _));
        Assert.False(ShortcutUtils.SimulateShortcut(Recorded("NoSuchKey", ctrl: true), out string message));

        Assert.Equal("Can't found virtualKey", message);
        Assert.Equal(new[]
        {
            new[] { VirtualKeyCode.CONTROL, VirtualKeyCode.MENU, VirtualKeyCode.SHIFT, (VirtualKeyCode)0x35 },
            new[] { VirtualKeyCode.MENU, VirtualKeyCode.SHIFT, (VirtualKeyCode)0x65 },
        }, KeyboardSimulator.Strokes);
    }

    [Theory]
    [InlineData("A", "A", 0x41)]
    [InlineData("7", "Number7", 0x37)]
    [InlineData("F24", "F24", 0x87)]
    [InlineData("Space", "Space", 0x20)]
    [InlineData("numadd", "Add", 0x6B)]
    public void SoftphoneKeyNames_MapToTheSameKeyAsTheRecordedName(string softphoneKey, string recordedKey, int code)
    {
        // The same Ctrl shortcut in softphone naming must press the same code and compare equal to
        // its recorded twin: "7" matches Number7 and numadd matches Add.
        var imported = new Shortcut { Id = "openDialer", InputKey = softphoneKey, CommandOrControl = true, Enabled = true, From3CX = true };

        Assert.True(ShortcutUtils.SimulateShortcut(imported, out _));
        Assert.Equal(new[] { VirtualKeyCode.CONTROL, (VirtualKeyCode)code }, Assert.Single(KeyboardSimulator.Strokes));
        Assert.Equal(0, imported.CompareTo(Recorded(recordedKey, ctrl: true)));
    }

    [Fact]
    public async Task CopyToClipboard_ThenSimulatePaste_PastesTheText()
    {
        // Copies the number, then sends Ctrl+V as the only stroke; reading the clipboard back
        // checks the copy.
        Assert.True(ShortcutUtils.CopyToClipboard("0612345678"));
        Assert.True(ShortcutUtils.SimulatePaste(out _));

        Assert.Equal("0612345678", await Clipboard.GetContent().GetTextAsync());
        Assert.Equal(new[] { VirtualKeyCode.CONTROL, VirtualKeyCode.VK_V }, Assert.Single(KeyboardSimulator.Strokes));
    }

    [Fact]
    public void CompareTo_IsZeroOnlyForTheSameKeyCombination()
    {
        var ctrlShiftF9 = Recorded("F9", ctrl: true, shift: true);

        // The text form lists the pressed modifiers in Ctrl, Alt, Shift order joined by " + ",
        // then the key.
        Assert.Equal("Ctrl + Shift + F9", ctrlShiftF9.ToStringForTextBox());
        Assert.Equal("Ctrl + Alt + Shift + F9", Recorded("F9", true, true, true).ToStringForTextBox());
        Assert.Equal("F9", Recorded("F9").ToStringForTextBox());
        // CompareTo ignores the id: a different id with the same key and modifiers gives 0, while
        // a changed modifier, a changed key or null gives a non-zero result.
        Assert.Equal(0, ctrlShiftF9.CompareTo(new Shortcut { Id = "dropCall", InputKey = "F9", CommandOrControl = true, Shift = true }));
        Assert.NotEqual(0, ctrlShiftF9.CompareTo(Recorded("F9", ctrl: true)));
        Assert.NotEqual(0, ctrlShiftF9.CompareTo(Recorded("F8", ctrl: true, shift: true)));
        Assert.NotEqual(0, ctrlShiftF9.CompareTo(null));
    }
}
