/*
 * Hosts the CTI web client in a WebView2 control and connects it to the desktop telephony and
 * keyboard-shortcut features. OnNavigatedTo stores the navigation parameter, and the Loaded
 * handler then wires the control's events and creates the browser environment. Initialization sets
 * the user agent, settings, handlers and permission grants, then loads the configured address. Web
 * messages from that address's origin are routed to user-info handling, TAPI call control or
 * shortcut simulation, and each result is returned to the page through an AppsEventResult script
 * call. Incoming call numbers are passed to the page's callEvent function, or queued until the
 * page's home element exists. The ShowUpdate, GoFullScreen and UserLogged events let the hosting
 * window react.
 */
using cti_win.Sources.Datas;
using cti_win.Sources.Logic;
using cti_win.Sources.TAPI;
using cti_win.Sources.Utils;

using H.NotifyIcon.Core;

using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Input;
using Microsoft.Web.WebView2.Core;
using Windows.Foundation;
using Windows.System;
using Microsoft.Toolkit.Uwp.Notifications;

using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace cti_win.Sources.Views;

public sealed partial class WebView : Page
{
    /// <summary>
    /// Set from the navigation parameter and read in the Loaded handler to decide whether the
    /// update info bar opens.
    /// </summary>
    private bool _updateAvailable = false;
    /// <summary>
    /// Keeps PermissionRequests to a single subscription of its handlers, even though the login
    /// page can be visited many times.
    /// </summary>
    private bool _permissionRequestsAdded = false;
    /// <summary>
    /// Call arguments supplied at launch. They are forwarded to the page after the first completed
    /// navigation and then cleared, so they are sent once.
    /// </summary>
    private GardedexCtiArgs? _launchedGardedexCtiArgs;
    /// <summary>
    /// The last parsed getUserInfos reply. ProcessShortcut reads it to choose the clipboard paste
    /// branch.
    /// </summary>
    private UserInfosEvent? _userInfosEvent;
    /// <summary>
    /// First-in, first-out store of call events that arrived while the page had no home element.
    /// NavigationCompleted drains it.
    /// </summary>
    private Queue<GardedexCtiArgs> _gardedexCtiArgsQueue;
    /// <summary>
    /// Raised when the user clicks the update button on the info bar.
    /// </summary>
    public event EventHandler? ShowUpdate;
    /// <summary>
    /// Carries the page's current full screen state each time that state changes.
    /// </summary>
    public event EventHandler<GoFullScreenArgs>? GoFullScreen;
    /// <summary>
    /// Raised after the login page resets state and after every getUserInfos message, whether or
    /// not a user is logged in.
    /// </summary>
    public event EventHandler? UserLogged;

    public WebView()
    {
        this.InitializeComponent();
        _gardedexCtiArgsQueue = new Queue<GardedexCtiArgs>();

        // Frame navigation calls OnNavigatedTo before the page loads, so _updateAvailable already
        // holds the parameter's value when this runs.
        Page.Loaded += (sender, e) =>
        {
            Logger.Instance.Debug(this, "WebView: Page.Loaded");
            if (_updateAvailable)
            {
                Logger.Instance.Debug(this, $"WebView: _updateAvailable[{_updateAvailable}]");
                UpdateAvailableInfoBar.IsOpen = true;
            }

            // Event handlers are attached before the environment is created, so the
            // CoreWebView2Initialized raised by EnsureCoreWebView2Async is caught. The setup task
            // is not awaited, so the Loaded handler returns at once.
            InitializeWebView();
            _ = SetupWebViewEnv();
        };
    }

    /// <summary>
    /// The parameter is expected to be a JSON text of WebViewParameter. Non-string or empty
    /// parameters are ignored. Malformed JSON is logged and leaves both fields at their current
    /// values.
    /// </summary>
    protected override void OnNavigatedTo(NavigationEventArgs navigationEventArgs)
    {
        Logger.Instance.Debug(this, $"OnNavigatedTo: {navigationEventArgs.Parameter}");
        if (navigationEventArgs.Parameter is not null && navigationEventArgs.Parameter is string args)
        {
            if (!string.IsNullOrEmpty(args))
            {
                WebViewParameter? webViewParameter = null;
                try
                {
                    webViewParameter = JsonConvert.DeserializeObject<WebViewParameter>(args);
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(this, ex.StackTrace);
                }

                if (webViewParameter is not null)
                {
                    _updateAvailable = webViewParameter._updateAvailable;
                    _launchedGardedexCtiArgs = webViewParameter._gardedexCtiArgs;
                }
            }
        }
    }

    /// <summary>
    /// Closes the bar before raising ShowUpdate, so the bar does not remain open behind whatever
    /// the host shows.
    /// </summary>
    private void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        UpdateAvailableInfoBar.IsOpen = false;
        ShowUpdate?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Exceptions from Reload are discarded, so this button gives no error feedback.
    /// </summary>
    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            MyWebView.Reload();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Creates a custom environment so the extra browser argument applies. Both folder arguments
    /// are null, so WebView2 uses its default locations.
    /// </summary>
    private async Task SetupWebViewEnv()
    {
        Logger.Instance.Debug(this, $"SetupWebViewEnv");
        var options = new CoreWebView2EnvironmentOptions() { AdditionalBrowserArguments = "--disable-features=msSmartScreenProtection" };
        string? webView2BrowserExecutableFolder = null;
        var env = await CoreWebView2Environment.CreateWithOptionsAsync(null, webView2BrowserExecutableFolder, options);
        // Binding the environment raises CoreWebView2Initialized, and the rest of the setup
        // continues in MyWebView_CoreWebView2Initialized.
        await MyWebView.EnsureCoreWebView2Async(env);
    }

    /// <summary>
    /// Only subscribes handlers. Each call adds them again, so this is meant to run once per
    /// Loaded.
    /// </summary>
    private void InitializeWebView()
    {
        Logger.Instance.Debug(this, "InitializeWebView");

        // register events
        MyWebView.NavigationStarting += MyWebView_NavigationStarting;
        MyWebView.WebMessageReceived += MyWebView_WebMessageReceived;
        MyWebView.NavigationCompleted += MyWebView_NavigationCompleted;
        MyWebView.CoreWebView2Initialized += MyWebView_CoreWebView2Initialized;
    }

    /// <summary>
    /// Runs once the core browser object exists. The order is user agent, settings, handlers,
    /// permission grants and finally the Source assignment, so every setting is in place before the
    /// first request.
    /// </summary>
    private void MyWebView_CoreWebView2Initialized(WebView2 sender, CoreWebView2InitializedEventArgs args)
    {
        Logger.Instance.Debug(this, "MyWebView_CoreWebView2Initialized");

        Logger.Instance.Debug(this, "MyWebView_CoreWebView2Initialized=> " + MyWebView.CoreWebView2.Settings.UserAgent);
        // Appends the token " apps-cti/" followed by the app version to the default user agent,
        // and every request from the page then carries it.
        MyWebView.CoreWebView2.Settings.UserAgent = MyWebView.CoreWebView2.Settings.UserAgent + " apps-cti/" + MyUtils.GetAppVersion();
        Logger.Instance.Debug(this, "MyWebView_CoreWebView2Initialized=> " + MyWebView.CoreWebView2.Settings.UserAgent);

        // Allow Dev mode to open Edge development tools
        var enableDev = MyUtils.ReadSettingAsBool("EnableDevTools");
        // A missing setting yields null, which is treated as false, so developer tools stay off
        // unless the setting was saved as true.
        MyWebView.CoreWebView2.Settings.AreDevToolsEnabled = enableDev == null ? false : enableDev.Value;
        MyWebView.CoreWebView2.Settings.IsStatusBarEnabled = true;

        // Handle FullScreen
        MyWebView.CoreWebView2.ContainsFullScreenElementChanged += CoreWebView2_ContainsFullScreenElementChanged;

        // Handle New window
        MyWebView.CoreWebView2.NewWindowRequested += CoreWebView2_NewWindowRequested;

        // Ask for permissions
        _ = SetPermissionAsync();

        // Load the URL
        MyWebView.Source = new Uri(GetUrl());
    }

    /// <summary>
    /// Pre-grants microphone and notification permissions for the configured address, so the page
    /// does not prompt for them.
    /// </summary>
    private async Task SetPermissionAsync()
    {
        // Permissions are granted for the exact configured address string. If the setting changes,
        // ClientOriginChanged calls this again for the new address.
        var url = GetUrl();

        Logger.Instance.Debug(this, $"SetPermissionAsync for: {url}");
        // set permission for microphone
        await MyWebView.CoreWebView2.Profile.SetPermissionStateAsync(
            CoreWebView2PermissionKind.Microphone, url,
            CoreWebView2PermissionState.Allow);

        // set permission for notifications
        await MyWebView.CoreWebView2.Profile.SetPermissionStateAsync(
            CoreWebView2PermissionKind.Notifications, url,
            CoreWebView2PermissionState.Allow);

        // Only logs the resulting non-default permission list, which is useful to confirm the
        // grants took effect.
        await CheckPermissionAsync();
    }

    /// <summary>
    /// Reads every non-default permission setting stored in the browser profile and logs its
    /// origin, kind and state.
    /// </summary>
    private async Task CheckPermissionAsync()
    {
        var settings = await MyWebView.CoreWebView2.Profile.GetNonDefaultPermissionSettingsAsync();
        foreach (var setting in settings)
        {
            Logger.Instance.Debug(this, $"setting.PermissionOrigin:{setting.PermissionOrigin} / setting.PermissionKind:{setting.PermissionKind} / setting.PermissionState: {setting.PermissionState}");
        }
    }

    /// <summary>
    /// Shows the progress bar. The bar is hidden again in NavigationCompleted, whatever the
    /// outcome.
    /// </summary>
    private void MyWebView_NavigationStarting(WebView2 sender, CoreWebView2NavigationStartingEventArgs args)
    {
        Logger.Instance.Debug(this, "MyWebView_NavigationStarting: Uri: " + args.Uri);
        MyProgressBar.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Picks one of three branches: a successful load of a login page, any other successful load,
    /// or a failure. After that it forwards any call arguments supplied at launch.
    /// </summary>
    private async void MyWebView_NavigationCompleted(WebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
    {
        Logger.Instance.Debug(this, $"MyWebView_NavigationCompleted: HttpStatusCode: {args.HttpStatusCode} / WebErrorStatus: {args.WebErrorStatus}");
        MyProgressBar.Visibility = Visibility.Collapsed;
        // Runs on every completion, including failed ones. The page's reply arrives later as a
        // getUserInfos web message.
        GetLoggedUserInfos();

        // Matches "login" anywhere in the current address. For example, ".../login?next=x" and
        // ".../#/login" both take this branch.
        if (args.IsSuccess && MyWebView.Source.ToString().Contains("login"))
        {
            Logger.Instance.Debug(this, "MyWebView_NavigationCompleted: LOGIN PAGE");
            // Clears any error bar left by an earlier failed navigation.
            ErrorInfoBar.IsOpen = false;
            // PermissionRequests subscribes its handlers and request filter at the first visit
            // to the login page only.
            await PermissionRequests();

            // Reset previous data saved
            UserInfos_Singleton.Instance.SetUserInfosEvent(null);
            // Reaching the login page means the session ended, so the stored user info and the
            // TAPI state are dropped before UserLogged tells the host.
            TAPI_Singleton.Instance.DoCleanTAPI3();
            UserLogged?.Invoke(this, EventArgs.Empty);
        }
        else if (args.IsSuccess)
        {
            Logger.Instance.Debug(this, "MyWebView_NavigationCompleted: SUCCESS");
            ErrorInfoBar.IsOpen = false;

            // check if mainpage loaded
            if (await IsOnMainPageAsync() && _gardedexCtiArgsQueue is not null && _gardedexCtiArgsQueue.Count > 0)
            {
                Logger.Instance.Debug(this, "MyWebView_NavigationCompleted: event queue is not empty, calling event...");

                while (_gardedexCtiArgsQueue.Count > 0)
                {
                    var gardedexCtiArgs = _gardedexCtiArgsQueue.Dequeue();

                    Logger.Instance.Debug(this, $"CallEventAsync: calling - callEvent({gardedexCtiArgs.callerNumber})");
                    // Serializing the number makes it a quoted JavaScript string literal. For
                    // example, 0612 becomes callEvent("0612"), and a null number becomes
                    // callEvent("").
                    await MyWebView.ExecuteScriptAsync($"callEvent({JsonConvert.SerializeObject(gardedexCtiArgs.callerNumber ?? string.Empty)})");
                }

                _gardedexCtiArgsQueue.Clear();
            }
        }
        else
        {
            Logger.Instance.Debug(this, $"MyWebView_NavigationCompleted: ERROR: {args.WebErrorStatus}");
            // Show InfoBar for error
            ErrorInfoBar.Message = "MyWebViewError".GetLocalized().Replace("ERROR_MSG", $"{args.WebErrorStatus}");
            ErrorInfoBar.IsOpen = true;
        }

        // Runs whatever the navigation outcome. CallEventAsync queues the arguments if the home
        // element is missing, and clearing the field keeps them from being sent twice.
        if (_launchedGardedexCtiArgs is not null)
        {
            Logger.Instance.Debug(this, $"MyWebView_NavigationCompleted: LaunchedGardedexCtiArgs is set, calling JS event...");
            _ = CallEventAsync(_launchedGardedexCtiArgs);
            _launchedGardedexCtiArgs = null;
        }
    }

    /// <summary>
    /// Handles messages the page sends with postMessage. Any exception is logged here, because an
    /// async void handler has no caller to receive it.
    /// </summary>
    private async void MyWebView_WebMessageReceived(WebView2 sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        try
        {
            // Accepts only messages whose scheme, host and port match the configured address. See
            // IsCtiOrigin.
            if (!IsCtiOrigin(args.Source))
            {
                Logger.Instance.Debug(this, $"MyWebView_WebMessageReceived: ignoring message from {args.Source}");
                return;
            }

            // Extract the JSON message sent via window.chrome.webview.postMessage
            var jsonMessage = args.TryGetWebMessageAsString();
            Logger.Instance.Debug(this, $"MyWebView_WebMessageReceived: {jsonMessage}");

            // Routing uses substring tests, and getUserInfos is tested first. A message that
            // contains both getUserInfos and a call keyword therefore goes to user-info handling.
            if (!string.IsNullOrEmpty(jsonMessage) && jsonMessage.Contains("getUserInfos"))
            {
                Logger.Instance.Debug(this, $"MyWebView_WebMessageReceived: EVENT -> getUserInfos received...");
                _userInfosEvent = WebViewEventsUtils.JSONToUserInfosEvent(jsonMessage);
                UserInfos_Singleton.Instance.SetUserInfosEvent(_userInfosEvent);

                // TAPI starts only for a successful reply whose user has no physical phone. Every
                // other case, including a null or failed parse, cleans TAPI instead.
                if (_userInfosEvent != null && _userInfosEvent.Object != null && _userInfosEvent.Object.Success && !_userInfosEvent.Object.UserData.PhysicalPhone)
                {
                    Logger.Instance.Debug(this, $"MyWebView_WebMessageReceived: user ext[{_userInfosEvent.Object.UserData.Extension}] is logged and does not have a physical phone, trying to initialize TAPI...");
                    TAPIUtils.InitializeTAPI(_userInfosEvent.Object.UserData.Extension, false);
                }
                else
                {
                    Logger.Instance.Debug(this, $"MyWebView_WebMessageReceived: user is not logged or has a physical phone, not need for TAPI");
                    TAPI_Singleton.Instance.DoCleanTAPI3();
                }
                // Raised in both branches, so the host refreshes after every user-info update.
                UserLogged?.Invoke(this, EventArgs.Empty);
                return;
            }
            else if (!string.IsNullOrEmpty(jsonMessage) && (jsonMessage.Contains("makeCall") || jsonMessage.Contains("disconnectCall") || jsonMessage.Contains("answerCall") || jsonMessage.Contains("shortcut")))
            {
                Logger.Instance.Debug(this, $"MyWebView_WebMessageReceived: EVENT -> CallControll received...");
                var callControlEvent = WebViewEventsUtils.JSONToCallControlEvent(jsonMessage);
                if (callControlEvent != null)
                {
                    switch (callControlEvent.Event)
                    {
                        case "makeCall":
                        case "disconnectCall":
                        case "answerCall":
                            // Awaited so that call control completes inside this handler's try
                            // block and any exception is logged.
                            await ProcessCallEventAsync(callControlEvent);
                            break;
                        case "shortcut":
                            ProcessShortcut(callControlEvent);
                            break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Instance.Error(this, "MyWebView_WebMessageReceived", ex);
        }
    }

    /// <summary>
    /// Each recognized event with its sub-object posts exactly one result and returns. A null
    /// event, a missing sub-object, an unknown event name or an exception falls through to the
    /// generic failure reply at the end.
    /// </summary>
    private async Task ProcessCallEventAsync(CallControlEvent callControlEvent)
    {
        Logger.Instance.Debug(this, $"ProcessCallEventAsync...");
        try
        {
            if (callControlEvent is not null)
            {
                // Handle Event  
                switch (callControlEvent.Event)
                {
                    case "makeCall":
                        if (callControlEvent.MakeCallObject is not null)
                        {
                            // The extension must be registered with TAPI. Otherwise no call is
                            // attempted and the page receives Success false with an explanatory
                            // message.
                            if (TAPI_Singleton.Instance.IsExtRegistered(callControlEvent.MakeCallObject.Ext) == TAPIResultEnum.TAPI_EXT_REGISTERED)
                            {
                                Logger.Instance.Debug(this, $"ProcessCallEventAsync: Making call from {callControlEvent.MakeCallObject.Ext} to {callControlEvent.MakeCallObject.Number} | CtiEvent[{callControlEvent.CtiEvent}] - CtiCallId[{callControlEvent.CtiCallId}]");
                                // Passes every make-call field from the page straight to TAPI. The
                                // boolean result becomes Success in the reply.
                                var ret = await TAPI_Singleton.Instance.MakeCallAsync(callControlEvent.MakeCallObject.Ext, callControlEvent.MakeCallObject.Number, callControlEvent.MakeCallObject.AddressType, callControlEvent.MakeCallObject.MediaType, callControlEvent.MakeCallObject.UseQOS, callControlEvent.MakeCallObject.QosMediaType, callControlEvent.MakeCallObject.QosServiceLevel);
                                Logger.Instance.Debug(this, $"ProcessCallEventAsync: MakeCall => {ret}");
                                PostMessageData(new PostMessageData()
                                {
                                    EventFrom = "makeCall",
                                    CtiEvent = callControlEvent?.CtiEvent,
                                    CtiCallId = callControlEvent?.CtiCallId,
                                    Ext = callControlEvent.MakeCallObject.Ext,
                                    Number = callControlEvent.MakeCallObject.Number,
                                    Success = ret
                                });
                            }
                            else
                            {
                                Logger.Instance.Debug(this, $"ProcessCallEventAsync: ext[{callControlEvent.MakeCallObject.Ext}] is not registered, MakeCall can't be done | CtiEvent[{callControlEvent.CtiEvent}] - CtiCallId[{callControlEvent.CtiCallId}]");
                                PostMessageData(new PostMessageData()
                                {
                                    EventFrom = "makeCall",
                                    CtiEvent = callControlEvent?.CtiEvent,
                                    CtiCallId = callControlEvent?.CtiCallId,
                                    Ext = callControlEvent.MakeCallObject.Ext,
                                    Number = callControlEvent.MakeCallObject.Number,
                                    Success = false,
                                    Message = $"Ext[{callControlEvent.MakeCallObject.Ext}] is not registered, MakeCall can't be done"
                                });
                            }
                            // Returning here skips the generic failure reply below, so the page
                            // gets one answer per request.
                            return;
                        }
                        break;
                    case "disconnectCall":
                        if (callControlEvent.DisconnectCallObject is not null)
                        {
                            if (TAPI_Singleton.Instance.IsExtRegistered(callControlEvent.DisconnectCallObject.Ext) == TAPIResultEnum.TAPI_EXT_REGISTERED)
                            {
                                Logger.Instance.Debug(this, $"ProcessCallEventAsync: Disconnecting call for {callControlEvent.DisconnectCallObject.Ext} | CtiEvent[{callControlEvent.CtiEvent}] - CtiCallId[{callControlEvent.CtiCallId}]");
                                var ret = false;
                                // When Current is true, the current call is dropped regardless of
                                // extension. The extension is then used only for the registration
                                // check and the reply.
                                if (callControlEvent.DisconnectCallObject.Current)
                                {
                                    ret = await TAPI_Singleton.Instance.DisconnectCurrentCallAsync();
                                }
                                else
                                {
                                    ret = await TAPI_Singleton.Instance.DisconnectCallAsync(callControlEvent.DisconnectCallObject.Ext);
                                }
                                Logger.Instance.Debug(this, $"ProcessCallEventAsync: DisconnectCall => {ret}");
                                // Current is echoed back only on this path. The unregistered reply
                                // omits it.
                                PostMessageData(new PostMessageData()
                                {
                                    EventFrom = "disconnectCall",
                                    CtiEvent = callControlEvent?.CtiEvent,
                                    CtiCallId = callControlEvent?.CtiCallId,
                                    Ext = callControlEvent.DisconnectCallObject.Ext,
                                    Current = callControlEvent.DisconnectCallObject.Current,
                                    Success = ret
                                });
                            }
                            else
                            {
                                Logger.Instance.Debug(this, $"ProcessCallEventAsync: ext[{callControlEvent.DisconnectCallObject.Ext}] is not registered, DisconnectCall can't be done | CtiEvent[{callControlEvent.CtiEvent}] - CtiCallId[{callControlEvent.CtiCallId}]");
                                PostMessageData(new PostMessageData()
                                {
                                    EventFrom = "disconnectCall",
                                    CtiEvent = callControlEvent?.CtiEvent,
                                    CtiCallId = callControlEvent?.CtiCallId,
                                    Ext = callControlEvent.DisconnectCallObject.Ext,
                                    Success = false,
                                    Message = $"Ext[{callControlEvent.DisconnectCallObject.Ext}] is not registered, DisconnectCall can't be done"
                                });
                            }
                            return;
                        }
                        break;
                    case "answerCall":
                        if (callControlEvent.AnswerCallObject is not null)
                        {
                            if (TAPI_Singleton.Instance.IsExtRegistered(callControlEvent.AnswerCallObject.Ext) == TAPIResultEnum.TAPI_EXT_REGISTERED)
                            {
                                Logger.Instance.Debug(this, $"ProcessCallEventAsync: Answering call from {callControlEvent.AnswerCallObject.Ext} | CtiEvent[{callControlEvent.CtiEvent}] - CtiCallId[{callControlEvent.CtiCallId}]");
                                // Answers on the given extension. The boolean result is reported
                                // to the page as Success.
                                var ret = await TAPI_Singleton.Instance.AnswerCallAsync(callControlEvent.AnswerCallObject.Ext);
                                Logger.Instance.Debug(this, $"ProcessCallEventAsync: AnswerCall => {ret}");
                                PostMessageData(new PostMessageData()
                                {
                                    EventFrom = "answerCall",
                                    CtiEvent = callControlEvent?.CtiEvent,
                                    CtiCallId = callControlEvent?.CtiCallId,
                                    Ext = callControlEvent.AnswerCallObject.Ext,
                                    Success = ret
                                });
                            }
                            else
                            {
                                Logger.Instance.Debug(this, $"ProcessCallEventAsync: ext[{callControlEvent.AnswerCallObject.Ext}] is not registered, AnswerCall can't be done | CtiEvent[{callControlEvent.CtiEvent}] - CtiCallId[{callControlEvent.CtiCallId}]");
                                PostMessageData(new PostMessageData()
                                {
                                    EventFrom = "answerCall",
                                    CtiEvent = callControlEvent?.CtiEvent,
                                    CtiCallId = callControlEvent?.CtiCallId,
                                    Ext = callControlEvent.AnswerCallObject.Ext,
                                    Success = false,
                                    Message = $"Ext[{callControlEvent.AnswerCallObject.Ext}] is not registered, AnswerCall can't be done"
                                });
                            }
                            return;
                        }
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Instance.Error(this, "ProcessCallEventAsync", ex);
        }
        // Reached only when no branch returned. The reply uses EventFrom "callEvent" and the
        // placeholder ShortcutId "???".
        PostMessageData(new PostMessageData()
        {
            EventFrom = "callEvent",
            CtiEvent = callControlEvent?.CtiEvent,
            CtiCallId = callControlEvent?.CtiCallId,
            ShortcutId = "???",
            Success = false,
            Message = "Unknown error"
        });
    }

    /// <summary>
    /// Simulates a keyboard shortcut the page asked for and replies with its result. The clipboard
    /// paste case is checked before the configured shortcut lookup.
    /// </summary>
    private void ProcessShortcut(CallControlEvent callControlEvent)
    {
        Logger.Instance.Debug(this, $"ProcessShortcut...");
        try
        {
            if (callControlEvent is not null && callControlEvent.ShortcutData is not null)
            {
                // Special case : Pressing the shortcut won't workl, needs to set the clipboard
                // Check specificaly for copyFromClipBoard
                if (callControlEvent.ShortcutData.Id == "copyFromClipBoard" && !string.IsNullOrEmpty(callControlEvent.ShortcutData.StrToPaste) && _userInfosEvent is not null && _userInfosEvent.is3CXV20())
                {
                    Logger.Instance.Debug(this, $"ProcessShortcut: [3CX V20] Simulating shortcut[copyFromClipBoard], need to fill clipboard with -> {callControlEvent.ShortcutData.StrToPaste}");
                    var copied = ShortcutUtils.CopyToClipboard(callControlEvent.ShortcutData.StrToPaste);
                    Logger.Instance.Debug(this, $"ProcessShortcut: [3CX V20] Simulating shortcut[copyFromClipBoard] => {copied}");

                    Logger.Instance.Debug(this, $"ProcessShortcut: [3CX V20] Simulating PASTE | CtiEvent[{callControlEvent.CtiEvent}] - CtiCallId[{callControlEvent.CtiCallId}]");
                    // strResult carries the simulation's message, and the reply returns it to the
                    // page as Message.
                    var ret = ShortcutUtils.SimulatePaste(out string strResult);
                    PostMessageData(new PostMessageData()
                    {
                        EventFrom = "shortcut",
                        CtiEvent = callControlEvent?.CtiEvent,
                        CtiCallId = callControlEvent?.CtiCallId,
                        ShortcutId = callControlEvent.ShortcutData.Id,
                        Success = ret,
                        Message = strResult
                    });
                    return;// Do nothing, paste is done
                }

                // Looks up the configured shortcut by the id the page sent. A missing or disabled
                // shortcut produces a failure reply naming that id.
                var shortcut = ShortcutUtils.GetShortcutFromId(callControlEvent.ShortcutData.Id);
                if (shortcut is not null && shortcut.Enabled)
                {
                    // Special case : Pressing the shortcut won't workl, needs to set the clipboard
                    // Check specificaly for copyFromClipBoard
                    if (shortcut.Id == "copyFromClipBoard" && !string.IsNullOrEmpty(callControlEvent.ShortcutData.StrToPaste))
                    {
                        Logger.Instance.Debug(this, $"ProcessShortcut: Simulating shortcut[copyFromClipBoard], need to fill clipboard with -> {callControlEvent.ShortcutData.StrToPaste}");
                        var copied = ShortcutUtils.CopyToClipboard(callControlEvent.ShortcutData.StrToPaste);
                        Logger.Instance.Debug(this, $"ProcessShortcut: Simulating shortcut[copyFromClipBoard] => {copied}");
                    }

                    Logger.Instance.Debug(this, $"ProcessShortcut: Simulating shortcut[{shortcut.Id}] -> [{shortcut.ToStringForTextBox()}] | CtiEvent[{callControlEvent.CtiEvent}] - CtiCallId[{callControlEvent.CtiCallId}]");
                    // Sends the shortcut's key combination. The boolean result and strResult
                    // become Success and Message in the reply.
                    var ret = ShortcutUtils.SimulateShortcut(shortcut, out string strResult);
                    PostMessageData(new PostMessageData()
                    {
                        EventFrom = "shortcut",
                        CtiEvent = callControlEvent?.CtiEvent,
                        CtiCallId = callControlEvent?.CtiCallId,
                        ShortcutId = shortcut.Id,
                        Success = ret,
                        Message = strResult
                    });
                    return;
                }
                else
                {
                    Logger.Instance.Debug(this, $"ProcessShortcut: can't find shortcut with id {callControlEvent.ShortcutData.Id} or shortcut is disabled | CtiEvent[{callControlEvent.CtiEvent}] - CtiCallId[{callControlEvent.CtiCallId}]");
                    PostMessageData(new PostMessageData()
                    {
                        EventFrom = "shortcut",
                        CtiEvent = callControlEvent?.CtiEvent,
                        CtiCallId = callControlEvent?.CtiCallId,
                        ShortcutId = callControlEvent.ShortcutData.Id,
                        Success = false,
                        Message = $"Can't find shortcut with id {callControlEvent.ShortcutData.Id} or shortcut is disabled"
                    });
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Instance.Error(this, "ProcessShortcut", ex);
        }
        // Reached when the event or its ShortcutData is null, or after an exception.
        PostMessageData(new PostMessageData()
        {
            EventFrom = "shortcut",
            CtiEvent = callControlEvent?.CtiEvent,
            CtiCallId = callControlEvent?.CtiCallId,
            ShortcutId = "???",
            Success = false,
            Message = "Unknown error"
        });
    }

    /// <summary>
    /// Clears all browsing data of the profile, then reloads so the page starts without stored
    /// data. CoreWebView2 must already exist.
    /// </summary>
    public async Task ClearWebViewCacheAsync()
    {
        Logger.Instance.Debug(this, "ClearWebViewCacheAsync");

        await MyWebView.CoreWebView2.Profile.ClearBrowsingDataAsync();
        MyWebView.Reload();
    }

    /// <summary>
    /// Navigates to the newly configured address first, then grants permissions for it. Grants for
    /// the previous address stay in the profile.
    /// </summary>
    public void ClientOriginChanged()
    {
        Logger.Instance.Debug(this, "ClientOriginChanged");
        MyWebView.Source = new Uri(GetUrl());
        _ = SetPermissionAsync();
    }

    /// <summary>
    /// Toggles developer tools and saves the new state, so the next initialization reads it back.
    /// Does nothing before the core browser exists.
    /// </summary>
    public void EnableDevTools()
    {
        Logger.Instance.Debug(this, $"EnableDevTools");
        if (MyWebView != null && MyWebView.CoreWebView2 != null)
        {
            MyWebView.CoreWebView2.Settings.AreDevToolsEnabled = !MyWebView.CoreWebView2.Settings.AreDevToolsEnabled;
            MyUtils.AddUpdateAppSettings("EnableDevTools", MyWebView.CoreWebView2.Settings.AreDevToolsEnabled);
        }
    }

    /// <summary>
    /// Handles arguments from a clicked toast notification. The first redirect_to_main_page
    /// argument ends processing, so later arguments are not examined.
    /// </summary>
    public void OnToastNotificationActivated(ToastArguments args)
    {
        Logger.Instance.Debug(this, $"OnToastNotificationActivated ARGS: {args}");
        foreach (var arg in args)
        {
            Logger.Instance.Debug(this, $"arg: {arg.Key} / {arg.Value}");

            switch (arg.Key)
            {
                case "open_cti":
                    // open_cti arg is always null
                    break;
                case "redirect_to_main_page":
                    Logger.Instance.Debug(this, $"OnToastNotificationActivated : redirect_to_main_page[{arg.Value}]");
                    // bool.Parse accepts "true" or "false" in any case, with surrounding
                    // whitespace. Any other text throws a FormatException that is not caught here.
                    var doIt = bool.Parse(arg.Value);
                    if (doIt)
                    {
                        Logger.Instance.Debug(this, $"OnToastNotificationActivated : redirecting to main page...");
                        MyWebView.Source = new Uri(GetUrl());
                    }
                    return;
                default:
                    Logger.Instance.Debug(this, $"OnToastNotificationActivated NO ACTION");
                    break;
            }
        }
    }

    /// <summary>
    /// Delivers an incoming caller number to the page at once if the home element exists. Otherwise
    /// it queues the number, and NavigationCompleted sends it later in arrival order.
    /// </summary>
    public async Task CallEventAsync(GardedexCtiArgs gardedexCtiArgs)
    {
        Logger.Instance.Debug(this, $"CallEventAsync: number[{gardedexCtiArgs.callerNumber}]");
        if (!await IsOnMainPageAsync() && _gardedexCtiArgsQueue is not null)
        {
            Logger.Instance.Debug(this, "CallEventAsync: not on main page, caching the event...");
            _gardedexCtiArgsQueue.Enqueue(gardedexCtiArgs);
        }
        else
        {
            Logger.Instance.Debug(this, "CallEventAsync: on main page, proceeding as expected...");
            Logger.Instance.Debug(this, $"CallEventAsync: calling - callEvent({gardedexCtiArgs.callerNumber})");
            await MyWebView.ExecuteScriptAsync($"callEvent({JsonConvert.SerializeObject(gardedexCtiArgs.callerNumber ?? string.Empty)})");
        }
    }

    /// <summary>
    /// Asks the page for its user infos without waiting. The answer comes back through
    /// MyWebView_WebMessageReceived, not as this script's result.
    /// </summary>
    public void GetLoggedUserInfos()
    {
        Logger.Instance.Debug(this, "GetLoggedUserInfos");
        try
        {
            MyWebView.ExecuteScriptAsync($"getUserInfos()");
        }
        catch (Exception ex)
        {
            Logger.Instance.Error(this, "GetLoggedUserInfos", ex);
        }
    }

    /// <summary>
    /// Sends a result object to the page's AppsEventResult function. The work is enqueued on the
    /// page's dispatcher so that it can be called from any thread.
    /// </summary>
    public void PostMessageData(PostMessageData postMessageData)
    {
        Logger.Instance.Debug(this, "PostMessageData");
        try
        {
            DispatcherQueue.TryEnqueue(() =>
             {
                 var json = WebViewEventsUtils.PostMessageDataToJSON(postMessageData);
                 Logger.Instance.Debug(this, $"PostMessageData : json[{json}]");
                 // The JSON text is serialized a second time, so the page receives a string. For
                 // example, {"Success":true} is passed as "{\"Success\":true}".
                 MyWebView.ExecuteScriptAsync($"AppsEventResult({JsonConvert.SerializeObject(json ?? string.Empty)})");
             });
        }
        catch (Exception ex)
        {
            Logger.Instance.Error(this, "PostMessageData", ex);
        }
    }

    /// <summary>
    /// Uses the presence of the element with id "home" as the test for the main page. The script's
    /// JSON result "true" or "false" is parsed, and any exception, such as a missing core, makes
    /// this return false.
    /// </summary>
    public async Task<bool> IsOnMainPageAsync()
    {
        try
        {
            Logger.Instance.Debug(this, $"IsOnMainPageAsync...");
            var id = "home";
            var script = "document.getElementById('" + id + "') !== null;";
            var result = await MyWebView.CoreWebView2.ExecuteScriptAsync(script);
            if (bool.Parse(result))
            {
                Logger.Instance.Debug(this, $"IsOnMainPageAsync: OK");
                return true;
            }
            else
            {
                Logger.Instance.Debug(this, $"IsOnMainPageAsync: KO");
                return false;
            }
        }
        catch (Exception ex)
        {
            Logger.Instance.Error(this, "IsOnMainPageAsync", ex);
        }
        return false;
    }

    /// <summary>
    /// Called from each login page load. Setting the flag before the await means a second call made
    /// during that await also returns early.
    /// </summary>
    private async Task PermissionRequests()
    {
        Logger.Instance.Debug(this, "PermissionRequests");
        if (_permissionRequestsAdded)
        {
            return;
        }
        _permissionRequestsAdded = true;
        await MyWebView.EnsureCoreWebView2Async();
        MyWebView.CoreWebView2.PermissionRequested += CoreWebView2_PermissionRequested;
        // Registers a resource request filter for every address and every resource type.
        MyWebView.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        MyWebView.CoreWebView2.ScriptDialogOpening += CoreWebView2_ScriptDialogOpening;
    }

    /// <summary>
    /// Only logs. The dialog still opens as usual, because the arguments are not changed.
    /// </summary>
    private void CoreWebView2_ScriptDialogOpening(CoreWebView2 sender, CoreWebView2ScriptDialogOpeningEventArgs args)
    {
        Logger.Instance.Debug(this, $"CoreWebView2_ScriptDialogOpening: kind: {args.Kind} / Message: {args.Message}");
    }

    /// <summary>
    /// A deferral lets the decision be made after this handler returns. Requests from the CTI
    /// origin are allowed and saved in the profile. Other requests are left unhandled for
    /// WebView2's default handling.
    /// </summary>
    private void CoreWebView2_PermissionRequested(CoreWebView2 sender, CoreWebView2PermissionRequestedEventArgs args)
    {
        Logger.Instance.Debug(this, "CoreWebView2_PermissionRequested");

        Deferral deferral = args.GetDeferral();
        SynchronizationContext.Current.Post((_) =>
        {
            // Disposing the deferral at the end of the using block completes it and releases the
            // paused request.
            using (deferral)
            {
                Logger.Instance.Debug(this, $"CoreWebView2_PermissionRequested: {args.PermissionKind} / {args.Uri}");
                if (IsCtiOrigin(args.Uri))
                {
                    args.State = CoreWebView2PermissionState.Allow;
                    args.SavesInProfile = true;
                    args.Handled = true;
                }
            }
        }, null);
    }

    private bool IsCtiOrigin(string? uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var source) || !Uri.TryCreate(GetUrl(), UriKind.Absolute, out var cti))
        {
            return false;
        }

        return Uri.Compare(source, cti, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
    }

    /// <summary>
    /// Returns the CtiUrl setting, or DefaultCtiUrl when CtiUrl is null or empty. The result is not
    /// validated here.
    /// </summary>
    private string GetUrl()
    {
        var ctiUrl = MyUtils.ReadSettingAsString("CtiUrl");
        Logger.Instance.Debug(this, $"GetUrl CtiUrl: {ctiUrl}");

        if (string.IsNullOrEmpty(ctiUrl))
        {
            ctiUrl = MyUtils.ReadSettingAsString("DefaultCtiUrl");
            Logger.Instance.Debug(this, $"GetUrl CtiUrl is Empty or NULL using default: {ctiUrl}");
        }

        return ctiUrl;
    }

    /// <summary>
    /// Forwards the page's full screen state, so the host window can resize to match.
    /// </summary>
    private void CoreWebView2_ContainsFullScreenElementChanged(CoreWebView2 sender, object args)
    {
        Logger.Instance.Debug(this, $"CoreWebView2_ContainsFullScreenElementChanged: FULLSCREEN[{MyWebView.CoreWebView2.ContainsFullScreenElement}]");

        var goFullScreenArgs = new GoFullScreenArgs(MyWebView.CoreWebView2.ContainsFullScreenElement);
        GoFullScreen?.Invoke(this, goFullScreenArgs);
    }

    /// <summary>
    /// Marking the event handled stops WebView2 from opening its own popup. Only http and https
    /// addresses are passed to the default browser, and other schemes are dropped. A malformed
    /// address throws in the Uri constructor and is logged.
    /// </summary>
    private void CoreWebView2_NewWindowRequested(CoreWebView2 sender, CoreWebView2NewWindowRequestedEventArgs args)
    {
        Logger.Instance.Debug(this, $"CoreWebView2_NewWindowRequested: [{args.Name} / {args.Uri} / {args.WindowFeatures}]");
        try
        {
            // don't open new window
            args.Handled = true;

            // open default browser with url; other schemes would start whatever handles them
            var uri = new Uri(args.Uri);
            if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            {
                Launcher.LaunchUriAsync(uri);
            }
        }
        catch (Exception ex)
        {
            Logger.Instance.Error(this, "CoreWebView2_NewWindowRequested", ex);
        }
    }

    /// <summary>
    /// Closes the control and its browser process. Exceptions are logged rather than passed to the
    /// caller.
    /// </summary>
    public void Close()
    {
        Logger.Instance.Debug(this, $"Close: trying to closing webView...");
        try
        {
            if (MyWebView != null)
            {
                MyWebView.Close();
            }
        }
        catch (Exception ex)
        {
            Logger.Instance.Error(this, "Close", ex);
        }
    }
}
