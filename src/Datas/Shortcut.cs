using cti_win.Sources.Utils;

namespace cti_win.Sources.Datas
{
    /// <summary>
    /// One softphone shortcut: its Id is the action (the TextBox name in the settings dialog), and
    /// InputKey is an Electron accelerator name when From3CX, else VirtualKey's own name.
    /// </summary>
    public class Shortcut
    {
        public string Id { get; set; } = "";
        public string InputKey { get; set; } = "";
        public bool CommandOrControl { get; set; }
        public bool Alt { get; set; }
        public bool Shift { get; set; }
        public bool Enabled { get; set; }
        public bool IsRegistered { get; set; }
        public bool From3CX { get; set; }

        /// <summary>
        /// For example "Ctrl + Shift + F9".
        /// </summary>
        public string ToStringForTextBox()
        {
            List<string> parts = new List<string>();
            if (CommandOrControl)
            {
                parts.Add("Ctrl");
            }
            if (Alt)
            {
                parts.Add("Alt");
            }
            if (Shift)
            {
                parts.Add("Shift");
            }
            parts.Add(InputKey);
            return string.Join(" + ", parts);
        }

        /// <summary>
        /// 0 when both press the same key with the same modifiers, whatever their Id and however
        /// the key is named.
        /// </summary>
        public int CompareTo(Shortcut? other)
        {
            if (other == null)
            {
                return 1;
            }
            return string.CompareOrdinal(Combination(this), Combination(other));
        }

        private static string Combination(Shortcut shortcut)
        {
            string key = VirtualKeyMapper.GetVirtualKeyFromString(shortcut.InputKey, shortcut.From3CX)?.ToString() ?? shortcut.InputKey;
            return $"{shortcut.CommandOrControl}{shortcut.Alt}{shortcut.Shift}{key}";
        }
    }

    public class ShortcutsData
    {
        public List<Shortcut>? Shortcuts { get; set; }
        public bool ModifiedByCTI { get; set; }
    }
}
