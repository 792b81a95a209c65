namespace cti_win.Sources.Datas
{
    /// <summary>
    /// An incoming call from the launch arguments, without the program's path: the caller's
    /// number, then optionally the caller's name, e.g. 0612345678 "DUPONT Jean".
    /// </summary>
    public class GardedexCtiArgs
    {
        public string? callerNumber;
        public string? callerName;

        public GardedexCtiArgs()
        {
        }

        public GardedexCtiArgs(string[] arguments)
        {
            if (arguments.Length > 0)
            {
                callerNumber = arguments[0].Trim();
                callerName = string.Join(" ", arguments.Skip(1)).Trim();
            }
        }

        public bool IsValid()
        {
            return !string.IsNullOrEmpty(callerNumber);
        }
    }

    /// <summary>
    /// What MainWindow hands to the WebView page, as JSON.
    /// </summary>
    public class WebViewParameter
    {
        public bool _updateAvailable;
        public GardedexCtiArgs? _gardedexCtiArgs;
    }
}
