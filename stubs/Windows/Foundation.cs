// Stand-in for the Windows runtime's Windows.Foundation.Rect and Windows.System.VirtualKey (with
// the Win32 virtual-key codes); compiled into the tests only.
namespace Windows.Foundation
{
    public struct Rect
    {
        /// <summary>
        /// Negative widths and heights are accepted here, whereas the Windows projection of Rect
        /// throws on them.
        /// </summary>
        public Rect(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }

        /// <summary>
        /// Grows to hold rect too. A 0 by 0 rect is not empty: its origin stays inside.
        /// </summary>
        public void Union(Rect rect)
        {
            double left = Math.Min(X, rect.X);
            double top = Math.Min(Y, rect.Y);
            double right = Math.Max(X + Width, rect.X + rect.Width);
            double bottom = Math.Max(Y + Height, rect.Y + rect.Height);
            X = left;
            Y = top;
            Width = right - left;
            Height = bottom - top;
        }
    }
}

namespace Windows.System
{
    public enum VirtualKey
    {
        None = 0,
        Back = 8,
        Tab = 9,
        Enter = 13,
        Shift = 16,
        Control = 17,
        Menu = 18,
        CapitalLock = 20,
        Escape = 27,
        Space = 32,
        PageUp = 33,
        PageDown = 34,
        End = 35,
        Home = 36,
        Left = 37,
        Up = 38,
        Right = 39,
        Down = 40,
        Snapshot = 44,
        Insert = 45,
        Delete = 46,
        Number0 = 48, Number1, Number2, Number3, Number4, Number5, Number6, Number7, Number8, Number9,
        A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftWindows = 91,
        RightWindows = 92,
        NumberPad0 = 96, NumberPad1, NumberPad2, NumberPad3, NumberPad4, NumberPad5, NumberPad6, NumberPad7, NumberPad8, NumberPad9,
        Multiply = 106,
        Add = 107,
        Subtract = 109,
        Decimal = 110,
        Divide = 111,
        F1 = 112, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15, F16, F17, F18, F19, F20, F21, F22, F23, F24,
        NumberKeyLock = 144,
        Scroll = 145,
    }
}
