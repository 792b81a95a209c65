// Stand-in for the WindowsDisplayAPI package, used on Linux only, where no Windows display exists.
// The displays come from the WINDOWSDISPLAYAPI_DISPLAYS environment variable, one "X,Y,Width,Height"
// a display, separated by ';' (for example "0,0,1920,1080;1920,0,1280,1024").
using System.Drawing;

namespace WindowsDisplayAPI
{
    public class Display
    {
        public DisplaySetting CurrentSetting { get; }

        private Display(DisplaySetting setting)
        {
            CurrentSetting = setting;
        }

        public static IEnumerable<Display> GetDisplays()
        {
            string displays = Environment.GetEnvironmentVariable("WINDOWSDISPLAYAPI_DISPLAYS") ?? "";
            foreach (string display in displays.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int[] values = display.Split(',').Select(int.Parse).ToArray();
                yield return new Display(new DisplaySetting(new Point(values[0], values[1]), new Size(values[2], values[3])));
            }
        }
    }

    public class DisplaySetting
    {
        public DisplaySetting(Point position, Size resolution)
        {
            Position = position;
            Resolution = resolution;
        }

        public Point Position { get; }
        public Size Resolution { get; }
    }
}
