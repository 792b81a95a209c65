using Windows.System;
using WindowsInput;

namespace cti_win.Sources.Utils
{
    /// <summary>
    /// Maps a stored key name to its key: a key recorded in the settings dialog is VirtualKey's own
    /// name, a key read from the softphone's log is an Electron accelerator name.
    /// </summary>
    public static class VirtualKeyMapper
    {
        private static readonly Dictionary<string, VirtualKey> _acceleratorKeys = new Dictionary<string, VirtualKey>(StringComparer.OrdinalIgnoreCase)
        {
            { "Plus", (VirtualKey)0xBB },
            { "Space", VirtualKey.Space },
            { "Tab", VirtualKey.Tab },
            { "Capslock", VirtualKey.CapitalLock },
            { "Numlock", VirtualKey.NumberKeyLock },
            { "Scrolllock", VirtualKey.Scroll },
            { "Backspace", VirtualKey.Back },
            { "Delete", VirtualKey.Delete },
            { "Insert", VirtualKey.Insert },
            { "Return", VirtualKey.Enter },
            { "Enter", VirtualKey.Enter },
            { "Up", VirtualKey.Up },
            { "Down", VirtualKey.Down },
            { "Left", VirtualKey.Left },
            { "Right", VirtualKey.Right },
            { "Home", VirtualKey.Home },
            { "End", VirtualKey.End },
            { "PageUp", VirtualKey.PageUp },
            { "PageDown", VirtualKey.PageDown },
            { "Escape", VirtualKey.Escape },
            { "Esc", VirtualKey.Escape },
            { "PrintScreen", VirtualKey.Snapshot },
            { "numdec", VirtualKey.Decimal },
            { "numadd", VirtualKey.Add },
            { "numsub", VirtualKey.Subtract },
            { "nummult", VirtualKey.Multiply },
            { "numdiv", VirtualKey.Divide },
        };

        public static VirtualKey? GetVirtualKeyFromString(string? key, bool from3CX)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }
            if (!from3CX)
            {
                // VirtualKey.ToString() gives the name, or the code for a key that has none.
                return Enum.TryParse(key, out VirtualKey recorded) ? recorded : null;
            }
            if (_acceleratorKeys.TryGetValue(key, out VirtualKey virtualKey))
            {
                return virtualKey;
            }
            if (key.Length == 1 && char.IsAsciiLetterOrDigit(key[0]))
            {
                // "A" to "Z" and "0" to "9" have their ASCII code as virtual-key code.
                return (VirtualKey)char.ToUpperInvariant(key[0]);
            }
            if (key.Length == 4 && key.StartsWith("num", StringComparison.OrdinalIgnoreCase) && char.IsAsciiDigit(key[3]))
            {
                return VirtualKey.NumberPad0 + (key[3] - '0');
            }
            if (key.Length > 1 && (key[0] == 'F' || key[0] == 'f') && int.TryParse(key.Substring(1), out int function) && function >= 1 && function <= 24)
            {
                return VirtualKey.F1 + (function - 1);
            }
            return null;
        }

        public static VirtualKeyCode? ToVirtualKeyCode(VirtualKey? virtualKey)
        {
            // Both enums hold the Win32 virtual-key codes.
            return virtualKey == null ? null : (VirtualKeyCode)(int)virtualKey.Value;
        }
    }
}
