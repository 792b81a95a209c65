/*
 * Event data carrying one read-only flag, set once in the constructor, for a full-screen request.
 */
namespace cti_win.Sources.Utils
{
    public class GoFullScreenArgs : EventArgs
    {
        public bool GoFullScreen { get; }

        public GoFullScreenArgs(bool fullScreen)
        {
            this.GoFullScreen = fullScreen;
        }
    }
}
