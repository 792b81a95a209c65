/*
 * Drives the update dialog in three steps. On open it compares the server version with the app
 * version and enables the primary button only when the server's is greater; a click runs the
 * download and check; closing during that run cancels the download. _availableVersion and
 * _updating hold the shared state: the first is set only by a check that finds a newer version,
 * the second blocks a second run and tells Closing that work is in progress. Success raises
 * ExitApplication instead of closing the dialog.
 */
using cti_win.Sources.Datas;
using cti_win.Sources.Logic;
using cti_win.Sources.Utils;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Diagnostics;

namespace cti_win.Sources.Views.UI
{
    /// <summary>
    /// Checks for an update, then downloads, checks and starts its installer, and asks the app to
    /// exit for it.
    /// </summary>
    public sealed partial class UpdateContentDialog : ContentDialog
    {
        public event EventHandler? ExitApplication;

        /// <summary>
        /// One instance serves the check, the hash, the download and its cancellation, so the
        /// progress handler subscribed in the constructor and CancelDownloadUpdate act on the same
        /// download.
        /// </summary>
        private readonly ApiCommunication _apiCommunication = new ApiCommunication();
        private string? _availableVersion;
        private bool _updating;

        public UpdateContentDialog()
        {
            this.InitializeComponent();
            Opened += UpdateContentDialog_Opened;
            PrimaryButtonClick += UpdateContentDialog_PrimaryButtonClick;
            Closing += UpdateContentDialog_Closing;
            _apiCommunication.DownloadProgressChanged += ApiCommunication_DownloadProgressChanged;
        }

        private async void UpdateContentDialog_Opened(ContentDialog sender, ContentDialogOpenedEventArgs args)
        {
            string currentVersion = MyUtils.GetAppVersion();
            CurrentVersionTextBlock.Text = "UpdateCurrentVersion".GetLocalized() + " " + currentVersion;
            try
            {
                CheckUpdateResult checkUpdateResult = await _apiCommunication.CheckUpdate();
                if (!checkUpdateResult.Result)
                {
                    StatusTextBlock.Text = "UpdateCheckFailed".GetLocalized();
                    return;
                }
                ServerVersionTextBlock.Text = "UpdateServerVersion".GetLocalized() + " " + checkUpdateResult.Version;
                // An equal or lower server version leaves the button disabled and
                // _availableVersion null, so a click does nothing.
                if (MyUtils.ConvertToInt(checkUpdateResult.Version) > MyUtils.ConvertToInt(currentVersion))
                {
                    _availableVersion = checkUpdateResult.Version;
                    StatusTextBlock.Text = "UpdateAvailable".GetLocalized();
                    IsPrimaryButtonEnabled = true;
                }
                else
                {
                    StatusTextBlock.Text = "UpdateUpToDate".GetLocalized();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(this, "UpdateContentDialog_Opened", ex);
                StatusTextBlock.Text = "UpdateCheckFailed".GetLocalized();
            }
            finally
            {
                CheckProgressRing.IsActive = false;
            }
        }

        private async void UpdateContentDialog_PrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            // The dialog stays open while the update runs.
            args.Cancel = true;
            if (_availableVersion == null || _updating)
            {
                return;
            }
            // This is set before the first await, so a second click and the Closing handler both
            // see the run as in progress.
            _updating = true;
            IsPrimaryButtonEnabled = false;
            string? error = await RunUpdateAsync(_availableVersion);
            _updating = false;
            // A null result means the installer process was started; the app is then asked to exit
            // while the dialog stays open.
            if (error == null)
            {
                ExitApplication?.Invoke(this, EventArgs.Empty);
                return;
            }
            // error is a resource key such as UpdateHashFailed, localized here for display.
            // Re-enabling the button lets the user retry.
            StatusTextBlock.Text = error.GetLocalized();
            IsPrimaryButtonEnabled = true;
        }

        /// <summary>
        /// Returns the key of the error's string, or null once the installer is started.
        /// </summary>
        private async Task<string?> RunUpdateAsync(string version)
        {
            StatusTextBlock.Text = "UpdateDownloading".GetLocalized();
            // The hash step supplies both the expected hash and the file name that DownloadUpdate
            // needs, so it must run first.
            UpdateHashResult updateHashResult = await _apiCommunication.GetUpdateHash(version);
            if (!updateHashResult.Result)
            {
                return "UpdateHashFailed";
            }
            DownloadProgressBar.Value = 0;
            DownloadProgressBar.Visibility = Visibility.Visible;
            DownloadUpdateResult downloadUpdateResult = await _apiCommunication.DownloadUpdate(version, updateHashResult.FileName);
            if (!downloadUpdateResult.Result)
            {
                return "UpdateDownloadFailed";
            }
            // The hashes are compared ignoring case, so hash text that differs only in letter case
            // still matches. On a mismatch the method returns before the file is started.
            if (!string.Equals(MyUtils.CalculateMD5(downloadUpdateResult.FilePath), updateHashResult.FileHash, StringComparison.OrdinalIgnoreCase))
            {
                Logger.Instance.Error(this, $"RunUpdateAsync: {downloadUpdateResult.FilePath} doesn't match the hash {updateHashResult.FileHash}");
                return "UpdateHashMismatch";
            }
            try
            {
                // UseShellExecute has the shell open the downloaded file through its file type.
                Process.Start(new ProcessStartInfo(downloadUpdateResult.FilePath) { UseShellExecute = true });
                return null;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(this, "RunUpdateAsync: starting the installer", ex);
                return "UpdateInstallFailed";
            }
        }

        private void ApiCommunication_DownloadProgressChanged(ApiCommunication communication, long totalFileSize, long totalBytesDownloaded, double progressPercentage)
        {
            // Progress may be reported off the UI thread, so the controls are updated through the
            // dialog's DispatcherQueue.
            DispatcherQueue.TryEnqueue(() =>
            {
                DownloadProgressBar.Value = progressPercentage;
                DownloadProgressTextBlock.Text = $"{MyUtils.BytesToString(totalBytesDownloaded)} / {MyUtils.BytesToString(totalFileSize)}";
            });
        }

        private void UpdateContentDialog_Closing(ContentDialog sender, ContentDialogClosingEventArgs args)
        {
            if (_updating)
            {
                // _updating stays true for the whole run, including the hash request and the
                // check, not only during the download itself.
                _apiCommunication.CancelDownloadUpdate();
            }
        }
    }
}
