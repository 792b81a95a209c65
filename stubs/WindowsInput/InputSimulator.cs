// Stand-in for the H.InputSimulator package (namespace WindowsInput), used on Linux only. A keyboard
// is a device, so the strokes are recorded in KeyboardSimulator.Strokes instead of being sent.
namespace WindowsInput
{
    public enum VirtualKeyCode
    {
        SHIFT = 0x10,
        CONTROL = 0x11,
        MENU = 0x12,
        VK_V = 0x56,
    }

    public class InputSimulator
    {
        public KeyboardSimulator Keyboard { get; } = new KeyboardSimulator();
    }

    public class KeyboardSimulator
    {
        /// <summary>
        /// Each stroke sent: the modifiers held, in order, then the key.
        /// </summary>
        public static readonly List<VirtualKeyCode[]> Strokes = new();

        public KeyboardSimulator ModifiedKeyStroke(IEnumerable<VirtualKeyCode> modifierKeyCodes, VirtualKeyCode keyCode)
        {
            lock (Strokes)
            {
                Strokes.Add(modifierKeyCodes.Append(keyCode).ToArray());
            }
            return this;
        }

        public KeyboardSimulator ModifiedKeyStroke(VirtualKeyCode modifierKey, VirtualKeyCode keyCode)
        {
            return ModifiedKeyStroke(new[] { modifierKey }, keyCode);
        }
    }
}
