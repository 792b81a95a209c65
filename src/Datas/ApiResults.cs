namespace cti_win.Sources.Datas
{
    /// <summary>
    /// The client's URL as the server's URL entry point gives it.
    /// </summary>
    public class GetUrlResult
    {
        public string Url { get; set; } = "";
        public bool Result { get; set; }
    }

    /// <summary>
    /// The newest version that the server offers.
    /// </summary>
    public class CheckUpdateResult
    {
        public string Version { get; set; } = "";
        public bool Result { get; set; }
    }

    /// <summary>
    /// The installer's MD5 and file name, from the server's "hash:file" answer.
    /// </summary>
    public class UpdateHashResult
    {
        public string FileHash { get; set; } = "";
        public string FileName { get; set; } = "";
        public bool Result { get; set; }
    }

    /// <summary>
    /// Where the downloaded installer was written.
    /// </summary>
    public class DownloadUpdateResult
    {
        public string FilePath { get; set; } = "";
        public bool Result { get; set; }
    }
}
