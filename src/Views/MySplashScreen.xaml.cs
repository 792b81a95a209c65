/*
 * Runs once the page has loaded: it asks the server whether a newer version exists, then fetches
 * the client URL and stores it in the app settings as CtiUrl, and then raises SplashDone.
 * UpdateAvailable is raised before SplashDone when the server's version, after
 * MyUtils.ConvertToInt, is greater than the app's own. A failed or throwing update check is only
 * logged and does not stop the URL step.
 */
using cti_win.Sources.Datas;
using cti_win.Sources.Logic;
using cti_win.Sources.Utils;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace cti_win.Sources.Views;

/// <summary>
/// Shown first: checks for an update and fetches the client's URL, then tells MainWindow.
/// </summary>
public sealed partial class MySplashScreen : Page
{
    public event EventHandler? SplashDone;
    public event EventHandler? UpdateAvailable;

    public MySplashScreen()
    {
        this.InitializeComponent();
        Loaded += MySplashScreen_Loaded;
    }

    private async void MySplashScreen_Loaded(object sender, RoutedEventArgs e)
    {
        ApiCommunication apiCommunication = new ApiCommunication();
        try
        {
            CheckUpdateResult checkUpdateResult = await apiCommunication.CheckUpdate();
            // Version is compared only when Result is true, and both sides go through
            // MyUtils.ConvertToInt rather than a string comparison.
            if (checkUpdateResult.Result && MyUtils.ConvertToInt(checkUpdateResult.Version) > MyUtils.ConvertToInt(MyUtils.GetAppVersion()))
            {
                Logger.Instance.Debug(this, $"MySplashScreen_Loaded: update available [{checkUpdateResult.Version}]");
                UpdateAvailable?.Invoke(this, EventArgs.Empty);
            }
        }
        catch (Exception ex)
        {
            Logger.Instance.Error(this, "MySplashScreen_Loaded: CheckUpdate", ex);
        }

        // On failure the WebView falls back to DefaultCtiUrl.
        GetUrlResult getUrlResult = await apiCommunication.GetUrl(null);
        if (getUrlResult.Result)
        {
            MyUtils.AddUpdateAppSettings("CtiUrl", getUrlResult.Url);
        }
        else
        {
            Logger.Instance.Error(this, "MySplashScreen_Loaded: GetUrl failed");
        }

        SplashDone?.Invoke(this, EventArgs.Empty);
    }
}
