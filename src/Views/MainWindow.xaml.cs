/*
 * Hosts the app's main window. It starts on a splash page, then moves the frame to a web view
 * page, passing an update flag and any launch call arguments as a JSON string. Page events are
 * attached after each navigation and removed before the page is left, so only the current page's
 * handlers are live. Commands show or hide the window, exit, and open one content dialog at a
 * time, hiding any other dialog first. After login by a user without a physical phone, a
 * five-second timer watches an external process and sets up or tears down TAPI as that process
 * appears or disappears. A close asks the user unless Exit has run, and the window bounds are
 * written to app settings on every close.
 */
using CommunityToolkit.Mvvm.Input;
using cti_win.Sources.Datas;
using cti_win.Sources.Logic;
using cti_win.Sources.TAPI;
using cti_win.Sources.Utils;
using cti_win.Sources.Views.UI;
using H.NotifyIcon;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;
using Windows.Foundation;
using Windows.UI.Notifications;
using Windows.Win32.Foundation;
using WinRT.Interop;
using WinUIEx;
using static Windows.Win32.PInvoke;
using SW = Windows.Win32.UI.WindowsAndMessaging.SHOW_WINDOW_CMD;

namespace cti_win.Sources.Views;

/// <summary>
///     An empty window that can be used on its own or navigated to within a Frame.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Tells the caller of OnLaunchedWithArgsAsync whether a launch with arguments was passed to
    /// the web view (EVENT_SHOW_NOTIFICATION) or dropped (EVENT_IGNORED).
    /// </summary>
    public enum LAUNCH_EVENT_RESULT
    {
        EVENT_IGNORED,
        EVENT_SHOW_NOTIFICATION,
    }

    /// <summary>
    /// Last handled state of the watched process. It stays NOT_CHECKED until a poll is handled
    /// successfully, so the first poll always acts, whichever state it finds.
    /// </summary>
    private enum ProcessRunningEnum
    {
        NOT_CHECKED,
        RUNNING,
        NOT_RUNNING,
    }

    /// <summary>
    /// Set by the splash page's UpdateAvailable event and copied into the web view parameter when
    /// the splash finishes. Nothing in this class resets it.
    /// </summary>
    private bool _updateAvailable = false;
    /// <summary>
    /// Set only by Exit. While it is false, every close request is cancelled and the leave dialog
    /// is shown instead.
    /// </summary>
    private bool _exitAsk = false;
    /// <summary>
    /// Arguments from the first launch. They are read once when the splash finishes and then set to
    /// null, so they are never replayed.
    /// </summary>
    private string[] _launchArguments;
    /// <summary>
    /// Each dialog field holds the last instance shown. A new instance is built whenever the
    /// previous one is no longer loaded.
    /// </summary>
    private UpdateContentDialog _updateContentDialog;
    private AboutContentDialog _aboutContentDialog;
    private SettingsContentDialog _settingsContentDialog;
    /// <summary>
    /// Created on the first call toast and reused for every later one.
    /// </summary>
    private ToastNotifierCompat _toastNotifierCompat;

    /// <summary>
    /// Raised at the end of Exit, after the web view has been closed and the tray icon disposed.
    /// </summary>
    public event EventHandler ExitApplication;
    /// <summary>
    /// Static, so every MainWindow instance shares one polling timer. LaunchCheckProcessTimer
    /// leaves it alone while it is enabled.
    /// </summary>
    private static Timer _checkTimer;
    private ProcessRunningEnum _lastProcessRunningEnum = ProcessRunningEnum.NOT_CHECKED;

    /// <summary>
    /// Subscribes to frame navigation before the first Navigate, so Frame_Navigated sees the splash
    /// page and attaches its handlers.
    /// </summary>
    public MainWindow(string[] arguments)
    {        
        _launchArguments = arguments;

        InitializeComponent();

        Closed += MainWindow_Closed;
        Frame.Navigating += Frame_Navigating;
        Frame.Navigated += Frame_Navigated;
        Frame.Navigate(typeof(MySplashScreen));
    }

    /// <summary>
    /// Runs for every close request. Unless Exit has set _exitAsk, the close is cancelled through
    /// Handled and the user is asked what to do. SaveSize runs in both cases, so a cancelled close
    /// still writes the window bounds.
    /// </summary>
    private void MainWindow_Closed(object sender, WindowEventArgs args)
    {
        Logger.Instance.Debug(this, $"MainWindow_Closed: _exitAsk: {_exitAsk}");

        if (!_exitAsk)
        {
            Logger.Instance.Debug(this, "MainWindow_Closed: Asking user what to do.");

            args.Handled = true; // ⇐ do not close if user is not sure
            ShowAskLeave();
        }
        SaveSize();
    }

    /// <summary>
    /// Any open dialog is hidden first, because ShowAsync fails while another content dialog is
    /// open. Primary calls ShowHideWindow, which hides the window if it is visible. Secondary
    /// exits. Any other result, such as dismissing the dialog, leaves the window as it is.
    /// </summary>
    private async void ShowAskLeave()
    {
        HideContentDialog();
        var result = await AskLeaveContentDialog.ShowAsync();
        //* If a content dialog is already open when a ShowAsync request is made, the request will fail with an exception.
        if (result == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
        {
            ShowHideWindow();
        }
        else if (result == Microsoft.UI.Xaml.Controls.ContentDialogResult.Secondary)
        {
            Exit();
        }
    }

    /// <summary>
    /// The update toast built in DoCheckUpdate carries action=ShowUpdateDialog, which opens the
    /// update dialog. Every other activation is forwarded to the web view if it is the current
    /// page, and is dropped otherwise.
    /// </summary>
    public async Task OnToastNotificationActivatedAsync(ToastArguments args)
    {
        Logger.Instance.Debug(this, $"OnToastNotificationActivatedAsync: {args}");

        if (args.Get("action") == "ShowUpdateDialog")
        {
            await ShowUpdateContentDialog();
        }
        else
        {
            if (Frame.Content is WebView myWebView)
            {
                myWebView.OnToastNotificationActivated(args);
            }
        }
    }

    /// <summary>
    /// Handles a later launch that carries call arguments. The event is dropped unless the web view
    /// is the current page, a user is logged in and the arguments are valid. A valid event always
    /// reaches the web view; a toast is shown first when the window is hidden, inactive or off the
    /// main page. For example, a hidden window toasts even if foreground is 1, because Visible is
    /// false.
    /// </summary>
    public async Task<LAUNCH_EVENT_RESULT> OnLaunchedWithArgsAsync(string[] arguments)
    {
        Logger.Instance.Debug(this, $"OnLaunchedWithArgsAsync: {arguments}");

        if (Frame.Content is WebView myWebView)
        {
            if (!UserInfos_Singleton.Instance.IsUserLogged())
            {
                Logger.Instance.Debug(this, $"OnLaunchedWithArgsAsync: user is not logged, ignoring event");
                return LAUNCH_EVENT_RESULT.EVENT_IGNORED;
            }

            GardedexCtiArgs gardedexCtiArgs = new(arguments);
            if (gardedexCtiArgs.IsValid())
            {
                // 1 when the window is active, 0 when it is not, and -1 when the window info
                // cannot be read. Only 0 counts as background here, so -1 behaves like foreground.
                int foreground = IsWindowForeground();
                bool isOnMainPage = await myWebView.IsOnMainPageAsync();

                if (!Visible || foreground == 0 || !isOnMainPage)
                {
                    Logger.Instance.Debug(this, $"OnLaunchedWithArgsAsync: not visible/foreground or not on the main page, showing a toast");
                    // The last flag tells the toast to carry a redirect, because the web view is
                    // not on its main page.
                    ShowCallEventToast(gardedexCtiArgs, Visible, foreground, !isOnMainPage);
                }

                Logger.Instance.Debug(this, $"OnLaunchedWithArgsAsync: visible, passing event to webview...");
                // Runs even after a toast has been shown, so the web view gets the call whether or
                // not the user clicks the toast.
                await myWebView.CallEventAsync(gardedexCtiArgs);
                return LAUNCH_EVENT_RESULT.EVENT_SHOW_NOTIFICATION;
            }
            else
            {
                Logger.Instance.Debug(this, $"OnLaunchedWithArgsAsync: ignoring event");
                return LAUNCH_EVENT_RESULT.EVENT_IGNORED;
            }
        }
        else
        {
            return LAUNCH_EVENT_RESULT.EVENT_IGNORED;
        }
    }

    /// <summary>
    /// Builds a long-duration, high-priority toast showing the caller's number and name. The first
    /// button reads "open the app" when the window is hidden or foreground is 0, and "view the main
    /// page" otherwise, including when foreground is -1. Only ShowUpdateDialog is handled in
    /// OnToastNotificationActivatedAsync, so these arguments go to the web view when an activation
    /// reaches it there.
    /// </summary>
    private void ShowCallEventToast(GardedexCtiArgs gardedexCtiArgs, bool visible, int foreground, bool redirectToMainPage)
    {
        Logger.Instance.Debug(this, $"ShowCallEventToast: gardedexCtiArgs[{gardedexCtiArgs}] -- visible[{visible}] -- foreground[{foreground}] -- redirectToMainPage[{redirectToMainPage}]");

        Logger.Instance.Debug(this, $"MyWebView_WebMessageReceived: INCOMMING CALL MESSAGE");

        if (_toastNotifierCompat == null)
        {
            // The notifier is created once and kept in the field, so later calls skip this step.
            _toastNotifierCompat = ToastNotificationManagerCompat.CreateToastNotifier();
        }

        // redirect_to_main_page comes from bool.ToString, so it holds "True" or "False".
        var xmlPayload = new ToastContentBuilder()
            .SetToastDuration(ToastDuration.Long)
            .AddArgument("action", "IncomingCall")
            .AddArgument("redirect_to_main_page", redirectToMainPage.ToString())

            .AddText($"{ResourceExtensions.GetLocalized("CallIncoming")}")
            .AddText($"{ResourceExtensions.GetLocalized("CallIncomingMessage")} {gardedexCtiArgs.callerNumber} {gardedexCtiArgs.callerName}")

            .AddAppLogoOverride(new Uri("ms-appx:///Images/cti2.png"))

            .AddButton(new ToastButton()
                 .AddArgument("open_cti", "true")
                 .SetContent(!visible || foreground == 0 ? ResourceExtensions.GetLocalized("OpenCti") : ResourceExtensions.GetLocalized("ViewMainPage")) // ⇐ Open app window if not foreground
                 .SetImageUri(!visible || foreground == 0 ? new Uri("ms-appx:///Images/icon-open.png") : new Uri("ms-appx:///Images/icon-main-page.png")) // ⇐ Open app window if not foreground
            )
            .AddButton(new ToastButton()
                .AddArgument("ignore", "true")
                .SetContent(ResourceExtensions.GetLocalized("CallIgnore"))
                .SetImageUri(new Uri("ms-appx:///Images/icon-ignore.png"))
            )
            .GetXml();

        ToastNotification toastNotification = new ToastNotification(xmlPayload);
        // High priority is set on the notification object, outside the builder, before it is
        // shown.
        toastNotification.Priority = ToastNotificationPriority.High;
        _toastNotifierCompat.Show(toastNotification);
    }

    /// <summary>
    /// Starts polling unless an enabled timer already exists. AutoReset keeps the timer firing, and
    /// no member of this class disables it, so once polling starts it runs for the rest of the
    /// process.
    /// </summary>
    private void LaunchCheckProcessTimer()
    {
        if (_checkTimer != null && _checkTimer.Enabled)
        {
            //  ALREADY CHECKING
            return;
        }
        // With a 5000 ms interval, the first check happens five seconds after start, not at once.
        _checkTimer = new Timer(5000);
        _checkTimer.Elapsed += CheckTimer_Elapsed;
        _checkTimer.AutoReset = true;
        _checkTimer.Enabled = true;
    }

    /// <summary>
    /// Runs on a thread-pool thread on each tick. It acts only when the state is new or has never
    /// been handled, so a steady state costs one process lookup per tick. Because the handler is
    /// async void and the timer does not wait for it, a slow TAPI setup can overlap the next tick.
    /// </summary>
    private async void CheckTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
        try
        {
            bool newResult = MyUtils.IsProcessRunning("3CXDesktopApp");
            // Example: last RUNNING and now NOT_RUNNING logs a change and calls
            // HandleProcessRunning. Last RUNNING and now RUNNING returns early.
            ProcessRunningEnum newProcessRunningEnum = newResult ? ProcessRunningEnum.RUNNING : ProcessRunningEnum.NOT_RUNNING;
            if (_lastProcessRunningEnum == ProcessRunningEnum.NOT_CHECKED)
            {
                //  FIRST CHECK
                Logger.Instance.Debug(this, "CheckTimer_Elapsed: first check, process '3CXDesktopApp' is -> " + (newResult ? "RUNNING" : "NOT RUNNING"));
            }
            else if (_lastProcessRunningEnum != newProcessRunningEnum)
            {
                Logger.Instance.Debug(this, $"CheckTimer_Elapsed: process '3CXDesktopApp' has changed, was {_lastProcessRunningEnum} is now {newProcessRunningEnum}");
            }
            else {
                //  SAME AS BEFORE
                return;
            }

            // The state is recorded only once HandleProcessRunning has done its work; a failed
            // TAPI initialization, or an exception, leaves the old state, so the next poll tries
            // again.
            if (await HandleProcessRunning(newProcessRunningEnum))
            {
                _lastProcessRunningEnum = newProcessRunningEnum;
            }

        }
        catch (Exception ex)
        {
            // The error is logged and swallowed, so one failing tick does not stop later ticks,
            // and the recorded state stays as it was.
            Logger.Instance.Error(this, nameof(CheckTimer_Elapsed), ex);
        }
    }

    /// <summary>
    /// This can run on a timer thread, so UI work is sent to the dispatcher below. Returns false
    /// when TAPI could not be set up for the user.
    /// </summary>
    private async Task<bool> HandleProcessRunning(ProcessRunningEnum processRunningEnum) { 
        // Stays true after a cleanup and after the no-TAPI branch. It becomes false only when
        // setup does not return TAPI_EXT_REGISTERED or an exception is thrown; the caller then
        // keeps the old state, so the next tick tries again.
        bool done = true;
        try
        {
            if (processRunningEnum == ProcessRunningEnum.NOT_RUNNING)
            {
                Logger.Instance.Debug(this, $"HandleProcessRunning: process '3CXDesktopApp' is not running, shutting down TAPI...");
                // The process is gone, so TAPI is torn down.
                TAPI_Singleton.Instance.DoCleanTAPI3();
            }
            else if (processRunningEnum == ProcessRunningEnum.RUNNING)
            {
                Logger.Instance.Debug(this, $"HandleProcessRunning: process '3CXDesktopApp' is running, initializing TAPI...");

                UserInfosEvent userInfosEvent = UserInfos_Singleton.Instance.GetUserInfosEvent();

                // Needs a successful user info response whose user has no physical phone. A null
                // anywhere in the chain counts the same as no user, and TAPI is torn down instead.
                if (userInfosEvent != null && userInfosEvent.Object != null && userInfosEvent.Object.UserData != null && userInfosEvent.Object.Success && !userInfosEvent.Object.UserData.PhysicalPhone) {
                    Logger.Instance.Debug(this, $"HandleProcessRunning: user ext[{userInfosEvent.Object.UserData.Extension}] is logged and does not have a physical phone, trying to initialize TAPI...");
                    // Registers the user's extension. Any result other than TAPI_EXT_REGISTERED is
                    // treated as a failure.
                    done = await TAPIUtils.InitializeTAPI(userInfosEvent.Object.UserData.Extension, false) == TAPIResultEnum.TAPI_EXT_REGISTERED;
                } else
                {
                    Logger.Instance.Debug(this, $"HandleProcessRunning: user is not logged or has a physical phone, not need for TAPI");
                    TAPI_Singleton.Instance.DoCleanTAPI3();
                }
            }

            // Queued to the UI thread because this method can run on the timer thread. The
            // settings dialog refreshes its TAPI view only if it is loaded at the moment the
            // queued work runs.
            this.DispatcherQueue.TryEnqueue(() =>
            {
                if (_settingsContentDialog != null && _settingsContentDialog.IsLoaded)
                {
                    _settingsContentDialog.RefreshTAPI();
                }
            });
        } catch (Exception ex)
        {
            Logger.Instance.Error(this, nameof(HandleProcessRunning), ex);
            done = false;
        }
        return done;
    }

    /// <summary>
    /// This removes handlers from the page being left.
    /// </summary>
    private void Frame_Navigating(object sender, NavigatingCancelEventArgs e)
    {
        Logger.Instance.Debug(this, $"Frame_Navigating");

        // frame.Content is still the page being left, so the handlers added in Frame_Navigated are
        // removed here, pairing each += with a -=.
        if (sender is Frame frame && frame.Content is WebView myWebView)
        {
            Logger.Instance.Debug(this, $"Frame_Navigating: Navigating to WebView");

            myWebView.ShowUpdate -= WebView_OnShowUpdate;
            myWebView.GoFullScreen -= WebView_GoFullScreen;
            myWebView.UserLogged -= WebView_UserLogged;
        }
        else if (sender is Frame frame2 && frame2.Content is MySplashScreen mySplashScreen)
        {
            Logger.Instance.Debug(this, $"Frame_Navigating: Navigating to MySplashScreen");

            // Removes both splash handlers, so the splash page cannot raise SplashDone into this
            // window again after navigation.
            mySplashScreen.SplashDone -= MySplashScreen_OnSplashDone;
            mySplashScreen.UpdateAvailable -= MySplashScreen_OnUpdateAvailable;
        }
    }

    private void Frame_Navigated(object sender, NavigationEventArgs e)
    {
        Logger.Instance.Debug(this, $"Frame_Navigated");

        // By now frame.Content is the new page. On the constructor's first navigation this is the
        // splash page, which gets its handlers here.
        if (sender is Frame frame && frame.Content is WebView myWebView)
        {
            Logger.Instance.Debug(this, $"Frame_Navigated: Navigating to WebView");

            myWebView.ShowUpdate += WebView_OnShowUpdate;
            myWebView.GoFullScreen += WebView_GoFullScreen;
            myWebView.UserLogged += WebView_UserLogged;
        }
        else if (sender is Frame frame2 && frame2.Content is MySplashScreen mySplashScreen)
        {
            Logger.Instance.Debug(this, $"Frame_Navigated: Navigated to MySplashScreen");
            
            mySplashScreen.SplashDone += MySplashScreen_OnSplashDone;
            mySplashScreen.UpdateAvailable += MySplashScreen_OnUpdateAvailable;
        }
    }

    private void WebView_OnShowUpdate(object sender, EventArgs e)
    {
        Logger.Instance.Debug(this, $"WebView_OnShowUpdate");

        // Not awaited, so this handler returns while the dialog is still showing.
        ShowUpdateContentDialog();
    }

    /// <summary>
    /// Switches the app window presenter between full screen and the default presenter, as the web
    /// view asks.
    /// </summary>
    private void WebView_GoFullScreen(object sender, GoFullScreenArgs e)
    {
        Logger.Instance.Debug(this, $"WebView_GoFullScreen");

        if (e.GoFullScreen)
        {
            Logger.Instance.Debug(this, $"WebView_GoFullScreen  => GOING FULL SCREEN");

            this.SetWindowPresenter(AppWindowPresenterKind.FullScreen);
        }
        else
        {
            Logger.Instance.Debug(this, $"WebView_GoFullScreen  => GOING DEFAULT");
            this.SetWindowPresenter(AppWindowPresenterKind.Default);
        }
    }

    /// <summary>
    /// Starts process polling only for a successfully logged-in user without a physical phone.
    /// HandleProcessRunning repeats this test on each process change, so the TAPI decision uses the
    /// user info current at that moment.
    /// </summary>
    private void WebView_UserLogged(object sender, EventArgs e)
    {
        Logger.Instance.Debug(this, $"WebView_UserLogged");

        UserInfosEvent userInfosEvent = UserInfos_Singleton.Instance.GetUserInfosEvent();
        if (userInfosEvent != null && userInfosEvent.Object != null && userInfosEvent.Object.Success && userInfosEvent.Object.UserData != null && !userInfosEvent.Object.UserData.PhysicalPhone)
        {
            LaunchCheckProcessTimer();
        }
    }

    /// <summary>
    /// Moves from the splash page to the web view with a JSON string holding the update flag and,
    /// at most once, the launch call arguments. Missing or invalid arguments leave _gardedexCtiArgs
    /// null. If serialization throws, the stack trace is logged and an empty string is passed.
    /// </summary>
    private void MySplashScreen_OnSplashDone(object sender, EventArgs eventArgs)
    {
        Logger.Instance.Debug(this, $"MySplashScreen_OnSplashDone");

        WebViewParameter webViewParameter = new();
        webViewParameter._updateAvailable = _updateAvailable;
        webViewParameter._gardedexCtiArgs = null;
        if (_launchArguments != null && _launchArguments.Length > 0)
        {
            GardedexCtiArgs gardedexCtiArgs = new GardedexCtiArgs(_launchArguments);
            if (gardedexCtiArgs.IsValid())
            {
                webViewParameter._gardedexCtiArgs = gardedexCtiArgs;
            } else
            {
                Logger.Instance.Debug(this, $"MySplashScreen_OnSplashDone: ignoring _launchArguments");
            }

            // Cleared whether the arguments were valid or not, so they apply only to the first
            // splash completion.
            _launchArguments = null;
        } else
        {
            Logger.Instance.Debug(this, $"MySplashScreen_OnSplashDone: no _launchArguments");
        }

        string jsonString = "";
        try
        {
            jsonString = JsonConvert.SerializeObject(webViewParameter);
        }
        catch (Exception ex)
        {
            Logger.Instance.Error(this, ex.StackTrace);
        }

        Logger.Instance.Debug(this, $"MySplashScreen_OnSplashDone: parameter={jsonString}");

        //** NAVIGATE TO WEBVIEW |==> go to WebView & check update inside
        Frame.Navigate(typeof(WebView), jsonString, new Microsoft.UI.Xaml.Media.Animation.SlideNavigationTransitionInfo()
        {
            Effect = Microsoft.UI.Xaml.Media.Animation.SlideNavigationTransitionEffect.FromRight
        });
    }

    /// <summary>
    /// Only records the flag. It is read when the splash finishes, so it reaches the web view only
    /// if this event arrives before SplashDone.
    /// </summary>
    private void MySplashScreen_OnUpdateAvailable(object sender, EventArgs e)
    {
        Logger.Instance.Debug(this, $"MySplashScreen_OnUpdateAvailable");
        _updateAvailable = true;
    }

    /// <summary>
    /// The toolkit's source generator turns each [RelayCommand] method into a generated command
    /// property, such as ShowHideWindowCommand.
    /// </summary>
    [RelayCommand]
    public void ShowHideWindow()
    {
        Logger.Instance.Debug(this, $"ShowHideWindow");

        if (Window.Visible)
        {
            //** MINIMIZE TO SYSTEM TRAY INSTEAD
            Window.Hide();
        }
        else
        {
            Window.Show();
        }
    }

    [RelayCommand]
    public void OpenWindow()
    {
        Logger.Instance.Debug(this, $"OpenWindow");

        // Activation is queued to the dispatcher only when Show reports a change, so an already
        // visible window is not activated again.
        bool change = Window.Show();
        if (change)
        {
            this.DispatcherQueue.TryEnqueue(() =>
            {
                Window.Activate();
            });
        }
    }

    /// <summary>
    /// _exitAsk is set first so that the Closed handler lets the close through without asking. The
    /// web view is closed and the tray icon disposed before ExitApplication is raised.
    /// </summary>
    [RelayCommand]
    public void Exit()
    {
        Logger.Instance.Debug(this, $"Exit");
        _exitAsk = true;

        //* TRY TO CLEAN WEBVIEW BEFORE EXIT
        if (Frame.Content is WebView myWebView)
        {
            Logger.Instance.Debug(this, $"Exit: closing webView");
            myWebView.Close();
        }

        TaskbarIcon.Dispose();
        ExitApplication?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    public void Settings()
    {
        Logger.Instance.Debug(this, $"Settings");

        // The dialog is shown first; if the window is hidden, activation is queued afterwards so
        // the dialog can be seen.
        ShowSettingsContentDialog();

        if (!Window.Visible)
        {
            this.DispatcherQueue.TryEnqueue(() =>
            {
                Window.Activate();
            });
        }
    }

    [RelayCommand]
    public void CheckUpdate()
    {
        Logger.Instance.Debug(this, $"CheckUpdate");

        // When the window is visible, the update dialog is shown. When it is hidden, the check
        // runs in the background and reports an update only by toast. Neither call is awaited.
        if (Window.Visible)
        {
            Logger.Instance.Debug(this, $"CheckUpdate=> VISIBLE");
            ShowUpdateContentDialog();
        }
        else
        {
            Logger.Instance.Debug(this, $"CheckUpdate=> NOT VISIBLE");
            DoCheckUpdate();
        }
    }

    [RelayCommand]
    public void About()
    {
        Logger.Instance.Debug(this, $"About");

        // Same pattern as Settings, but for the about dialog.
        ShowAboutContentDialog();

        if (!Window.Visible)
        {
            this.DispatcherQueue.TryEnqueue(() =>
            {
                Window.Activate();
            });
        }
    }

    /// <summary>
    /// Returns false only when the API check fails; both "no update" and "update available" return
    /// true. Versions are compared as the integers MyUtils.ConvertToInt produces. For example,
    /// current 120 and remote 121 shows the toast, while 121 and 121 does not.
    /// </summary>
    private async Task<bool> DoCheckUpdate()
    {
        Logger.Instance.Debug(this, $"DoCheckUpdate...");
        ApiCommunication apiCommunication = new ApiCommunication();
        CheckUpdateResult checkUpdateResult = await apiCommunication.CheckUpdate();
        if (!checkUpdateResult.Result)
        {
            Logger.Instance.Error(this, $"DoCheckUpdate: FAILED");
            return false;
        }

        int currentVersionInt = MyUtils.ConvertToInt(MyUtils.GetAppVersion());
        int readVersionInt = MyUtils.ConvertToInt(checkUpdateResult.Version);

        Logger.Instance.Debug(this, $"DoCheckUpdate: currentVersionInt [{currentVersionInt}]");
        Logger.Instance.Debug(this, $"DoCheckUpdate: readVersionInt [{readVersionInt}]");
        if (currentVersionInt >= readVersionInt)
        {
            Logger.Instance.Debug(this, $"DoCheckUpdate: No update");
            return true;
        }
        else if (currentVersionInt < readVersionInt)
        {
            Logger.Instance.Debug(this, $"DoCheckUpdate: Update available");
            // OnToastNotificationActivatedAsync matches this toast's action=ShowUpdateDialog
            // argument and opens the update dialog.
            new ToastContentBuilder()
                .AddArgument("action", "ShowUpdateDialog")
                .AddText(ResourceExtensions.GetLocalized("ToastUpdateAvailableTitle"))
                .AddText(ResourceExtensions.GetLocalized("ToastUpdateAvailableMessage"))
                .Show();
            return true;
        }
        return true;
    }

    private async Task ShowUpdateContentDialog()
    {
        // Only one content dialog can show at a time, so the others are hidden first. If the
        // update dialog is still loaded afterwards, no second copy is created.
        HideContentDialog();

        if (_updateContentDialog != null && _updateContentDialog.IsLoaded)
        {
            return;
        }

        // Each showing uses a fresh instance with Page's XamlRoot and the shared default dialog
        // style. Choosing exit inside it hides the dialog and runs Exit.
        _updateContentDialog = new UpdateContentDialog();
        _updateContentDialog.XamlRoot = Page.XamlRoot;
        _updateContentDialog.Style = Microsoft.UI.Xaml.Application.Current.Resources["DefaultContentDialogStyle"] as Style;
        _updateContentDialog.ExitApplication += (sender, e) =>
        {
            Logger.Instance.Debug(this, $"ShowUpdateContentDialog: ExitApplication");
            _updateContentDialog.Hide();
            Exit();
        };

        await _updateContentDialog.ShowAsync();
    }

    private async void ShowAboutContentDialog()
    {
        // Same one-at-a-time pattern as ShowUpdateContentDialog.
        HideContentDialog();

        if (_aboutContentDialog != null && _aboutContentDialog.IsLoaded)
        {
            return;
        }

        _aboutContentDialog = new AboutContentDialog();
        _aboutContentDialog.XamlRoot = Page.XamlRoot;
        _aboutContentDialog.Style = Microsoft.UI.Xaml.Application.Current.Resources["DefaultContentDialogStyle"] as Style;

        await _aboutContentDialog.ShowAsync();
    }

    private async void ShowSettingsContentDialog()
    {
        HideContentDialog();

        if (_settingsContentDialog != null && _settingsContentDialog.IsLoaded)
        {
            return;
        }

        // Each new settings dialog gets handlers that forward cache clearing, client origin
        // changes and dev tools toggles to the web view. These requests are dropped when the web
        // view is not the current page.
        _settingsContentDialog = new SettingsContentDialog();
        _settingsContentDialog.XamlRoot = Page.XamlRoot;
        _settingsContentDialog.Style = Microsoft.UI.Xaml.Application.Current.Resources["DefaultContentDialogStyle"] as Style;
        _settingsContentDialog.ClearCache += async (sender, e) =>
        {
            Logger.Instance.Debug(this, $"ShowSettingsContentDialog: ClearCache");
            
            if (Frame.Content is WebView myWebView) { 
                await myWebView.ClearWebViewCacheAsync();
            }
        };
        _settingsContentDialog.ClientOriginChanged += (sender, e) =>
        {
            Logger.Instance.Debug(this, $"ShowSettingsContentDialog: ClientOriginChanged");

            if (Frame.Content is WebView myWebView)
            {
                myWebView.ClientOriginChanged();
            }
        };
        _settingsContentDialog.EnableDevToolsChanged += (sender, e) =>
        {
            Logger.Instance.Debug(this, $"ShowSettingsContentDialog: EnableDevToolsChanged");

            if (Frame.Content is WebView myWebView)
            {
                myWebView.EnableDevTools();
            }
        };
        await _settingsContentDialog.ShowAsync();
    }

    /// <summary>
    /// Hides each of the four dialogs that is loaded and skips any that is null or unloaded. Every
    /// dialog opener calls this before ShowAsync.
    /// </summary>
    private void HideContentDialog()
    {
        if (AskLeaveContentDialog != null && AskLeaveContentDialog.IsLoaded)
        {
            AskLeaveContentDialog.Hide();
        }
        if (_updateContentDialog != null && _updateContentDialog.IsLoaded)
        {
            _updateContentDialog.Hide();
        }
        if (_aboutContentDialog != null && _aboutContentDialog.IsLoaded)
        {
            _aboutContentDialog.Hide();
        }
        if (_settingsContentDialog != null && _settingsContentDialog.IsLoaded)
        {
            _settingsContentDialog.Hide();
        }
    }

    /// <summary>
    /// Runs on every close attempt. The maximized flag and the AppWindow position and size are
    /// always stored. The DWM frame bounds are stored under the real_ keys only when that query
    /// succeeds, and the Win32 window rectangle and window info are only logged.
    /// </summary>
    private void SaveSize()
    {
        Logger.Instance.Debug(this, $"AppWindow.Position.X: {AppWindow.Position.X}");
        Logger.Instance.Debug(this, $"AppWindow.Position.Y: {AppWindow.Position.Y}");

        Logger.Instance.Debug(this, $"AppWindow.Size.Width: {AppWindow.Size.Width}");
        Logger.Instance.Debug(this, $"AppWindow.Size.Height: {AppWindow.Size.Height}");

        Rect? rect = GetWindowInfo();
        if (rect != null)
        {
            Logger.Instance.Debug(this, $"GetWindowInfo.rect.X: {rect?.X}");
            Logger.Instance.Debug(this, $"GetWindowInfo.rect.Y: {rect?.Y}");
            Logger.Instance.Debug(this, $"GetWindowInfo.rect.Width: {rect?.Width}");
            Logger.Instance.Debug(this, $"GetWindowInfo.rect.Height: {rect?.Height}");
        }

        Rect? windowRect = GetWindowRect();
        if (windowRect != null)
        {
            Logger.Instance.Debug(this, $"GetWindowRect.rect.X: {windowRect?.X}");
            Logger.Instance.Debug(this, $"GetWindowRect.rect.Y: {windowRect?.Y}");
            Logger.Instance.Debug(this, $"GetWindowRect.rect.Width: {windowRect?.Width}");
            Logger.Instance.Debug(this, $"GetWindowRect.rect.Height: {windowRect?.Height}");
        }

        bool windowMaximizedValue = IsMaximized();
        MyUtils.AddUpdateAppSettings("w_maximized", windowMaximizedValue);

        MyUtils.AddUpdateAppSettings("w_left", AppWindow.Position.X);
        MyUtils.AddUpdateAppSettings("w_top", AppWindow.Position.Y);

        MyUtils.AddUpdateAppSettings("w_width", AppWindow.Size.Width);
        MyUtils.AddUpdateAppSettings("w_height", AppWindow.Size.Height);

        Rect? frameBounds = DwmGetWindowAttribute();
        if (frameBounds != null)
        {
            Logger.Instance.Debug(this, $"DwmGetWindowAttribute.rect.X: {frameBounds?.X}");
            Logger.Instance.Debug(this, $"DwmGetWindowAttribute.rect.Y: {frameBounds?.Y}");
            Logger.Instance.Debug(this, $"DwmGetWindowAttribute.rect.Width: {frameBounds?.Width}");
            Logger.Instance.Debug(this, $"DwmGetWindowAttribute.rect.Height: {frameBounds?.Height}");

            // frameBounds is non-null inside this block, so these values are never null.
            MyUtils.AddUpdateAppSettings("real_w_left", frameBounds?.X);
            MyUtils.AddUpdateAppSettings("real_w_top", frameBounds?.Y);

            MyUtils.AddUpdateAppSettings("real_w_width", frameBounds?.Width);
            MyUtils.AddUpdateAppSettings("real_w_height", frameBounds?.Height);
        }
    }

    /// <summary>
    /// Reads DWMWA_EXTENDED_FRAME_BOUNDS, the visible frame, which leaves out the invisible resize
    /// border that GetWindowRect includes. Returns null when the HRESULT fails or the call throws.
    /// </summary>
    private unsafe Rect? DwmGetWindowAttribute()
    {
        try
        {
            HWND hWnd = (HWND)WindowNative.GetWindowHandle(this);
            RECT lpRect = new RECT();
            // The buffer size passed is the marshalled size of RECT, because this attribute writes
            // one RECT.
            var hresult = Windows.Win32.PInvoke.DwmGetWindowAttribute(hWnd, Windows.Win32.Graphics.Dwm.DWMWINDOWATTRIBUTE.DWMWA_EXTENDED_FRAME_BOUNDS, &lpRect, (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(RECT)));
            if (hresult.Succeeded)
            {
                return new Rect(lpRect.X, lpRect.Y, lpRect.Width, lpRect.Height);
            }
        }
        catch (Exception ex)
        {
            Logger.Instance.Error(this, nameof(DwmGetWindowAttribute), ex);
        }
        return null;
    }

    /// <summary>
    /// Window rectangle in screen coordinates from Win32. Returns null if the call fails or throws.
    /// </summary>
    private unsafe Rect? GetWindowRect()
    {
        try
        {
            HWND hWnd = (HWND)WindowNative.GetWindowHandle(this);
            RECT lpRect = new RECT();
            if (Windows.Win32.PInvoke.GetWindowRect(hWnd, out lpRect))
            {
                return new Rect(lpRect.X, lpRect.Y, lpRect.Width, lpRect.Height);
            }
        }
        catch (Exception ex)
        {
            Logger.Instance.Error(this, nameof(GetWindowRect), ex);
        }
        return null;
    }

    /// <summary>
    /// rcWindow from GetWindowInfo, which is the same outer rectangle. Returns null on failure.
    /// </summary>
    private unsafe Rect? GetWindowInfo()
    {
        try
        {
            HWND hWnd = (HWND)WindowNative.GetWindowHandle(this);
            Windows.Win32.UI.WindowsAndMessaging.WINDOWINFO windowInfo = new Windows.Win32.UI.WindowsAndMessaging.WINDOWINFO();
            if (Windows.Win32.PInvoke.GetWindowInfo(hWnd, ref windowInfo))
            {
                RECT rect = windowInfo.rcWindow;
                return new Rect(rect.X, rect.Y, rect.Width, rect.Height);
            }
        }
        catch (Exception ex)
        {
            Logger.Instance.Error(this, nameof(GetWindowInfo), ex);
        }
        return null;
    }

    /// <summary>
    /// Returns 1 when dwWindowStatus equals 1, 0 for any other status, and -1 when GetWindowInfo
    /// fails or throws. Callers test only for 0.
    /// </summary>
    private int IsWindowForeground()
    {
        try
        {
            HWND hWnd = (HWND)WindowNative.GetWindowHandle(this);
            Windows.Win32.UI.WindowsAndMessaging.WINDOWINFO windowInfo = new Windows.Win32.UI.WindowsAndMessaging.WINDOWINFO();
            if (Windows.Win32.PInvoke.GetWindowInfo(hWnd, ref windowInfo))
            {
                Logger.Instance.Info(this, $"IsWindowForeground windowInfo.dwWindowStatus[{windowInfo.dwWindowStatus}]"); // 1 => WS_ACTIVECAPTION [For the window captions, This flag is set if the window is active.]
                if (windowInfo.dwWindowStatus == 1)
                {
                    Logger.Instance.Info(this, $"IsWindowForeground TRUE");
                    return 1;
                }
                else
                {
                    Logger.Instance.Info(this, $"IsWindowForeground FALSE");
                    return 0;
                }   
            }
        }
        catch (Exception ex)
        {
            Logger.Instance.Error(this, nameof(IsWindowForeground), ex);
        }
        return -1;
    }

    /// <summary>
    /// Counts as maximized only when showCmd is SW_SHOWMAXIMIZED. Any other show command, including
    /// minimized, gives false.
    /// </summary>
    private bool IsMaximized()
    {
        try
        {
            HWND hWnd = (HWND)WindowNative.GetWindowHandle(this);
            // WINDOWPLACEMENT needs its length field set before the call; if the call fails, the
            // window is reported as not maximized.
            Windows.Win32.UI.WindowsAndMessaging.WINDOWPLACEMENT windowPlacement = new Windows.Win32.UI.WindowsAndMessaging.WINDOWPLACEMENT();
            windowPlacement.length = (uint)System.Runtime.InteropServices.Marshal.SizeOf<Windows.Win32.UI.WindowsAndMessaging.WINDOWPLACEMENT>();

            if (GetWindowPlacement(hWnd, ref windowPlacement))
            {
                if (windowPlacement.showCmd == SW.SW_SHOWMAXIMIZED)
                {
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Instance.Error(this, nameof(IsMaximized), ex);
        }
        return false;
    }
}
