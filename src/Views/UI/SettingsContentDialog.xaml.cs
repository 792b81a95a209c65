/*
 * Shows and edits the app's settings: launch at startup through the packaged StartupTask,
 * start-minimized and dev-tools flags, the client origin, TAPI line status with test-call
 * controls, and keyboard shortcuts. When the dialog loads, each Refresh method copies stored
 * settings or singleton state into its controls. Each user handler writes the change and then
 * calls the matching Refresh, so the controls show what was actually stored. Shortcut edits share
 * one cached ShortcutsData, which is loaded by RefreshShortcuts, changed in memory by key capture
 * or clearing, and written back whole. Clearing the cache, a changed client origin and toggling
 * dev tools are passed to the host through events instead of being acted on here.
 */
using cti_win.Sources.Datas;
using cti_win.Sources.Logic;
using cti_win.Sources.TAPI;
using cti_win.Sources.Utils;
using H.NotifyIcon.EfficiencyMode;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Storage.Pickers;

namespace cti_win.Sources.Views.UI
{
    public sealed partial class SettingsContentDialog : ContentDialog
    {
        public bool clearCache;
        /// <summary>
        /// Raised by ClearCacheButton_Click with EventArgs.Empty. The dialog clears nothing itself,
        /// so a subscriber has to do the work.
        /// </summary>
        public event EventHandler ClearCache;
        /// <summary>
        /// Raised only at the end of DoGetUrl, after both ClientOrigin and CtiUrl have been saved.
        /// It is not raised when the lookup or either save fails.
        /// </summary>
        public event EventHandler ClientOriginChanged;
        /// <summary>
        /// Raised on every click of DevToolsCheckBox. This dialog writes no EnableDevTools setting;
        /// RefreshEnableDevTools only reads it, so a subscriber must read or store the new state.
        /// </summary>
        public event EventHandler EnableDevToolsChanged;

        private UserInfosEvent _userInfosEvent;
        /// <summary>
        /// Cached copy of the stored shortcut data. It is null until RefreshShortcuts reads
        /// settings, and it is replaced on each refresh. Key capture and clearing edit this object
        /// and then write the whole object back.
        /// </summary>
        private ShortcutsData _shortcutsData;

        public SettingsContentDialog()
        {
            // Must run before anything below touches the named XAML controls.
            this.InitializeComponent();

            // https://learn.microsoft.com/en-us/uwp/api/windows.ui.xaml.controls.contentdialog?view=winrt-26100#remarks
            Loaded += SettingsContentDialog_Loaded;
            // Opened and Closing only log. All control setup happens in Loaded.
            Opened += SettingsContentDialog_Opened;
            Closing += SettingsContentDialog_Closing;
        }

        private void SettingsContentDialog_Closing(ContentDialog sender, ContentDialogClosingEventArgs args)
        {
            Logger.Instance.Debug(this, "SettingsContentDialog_Closing");
        }

        private void SettingsContentDialog_Opened(ContentDialog sender, ContentDialogOpenedEventArgs args)
        {
            Logger.Instance.Debug(this, "SettingsContentDialog_Opened");
        }

        private void SettingsContentDialog_Loaded(object sender, RoutedEventArgs e)
        {
            Logger.Instance.Debug(this, "SettingsContentDialog_Loaded");
            // CheckLaunchAtStartup is async void and is not awaited. The remaining refreshes run
            // first, and the startup checkbox is updated when StartupTask.GetAsync completes.
            CheckLaunchAtStartup();
            RefreshStartMinimized();
            RefreshClientOrigin();
            RefreshEnableDevTools();
            RefreshTAPI();
            RefreshShortcuts();
            RefreshRegisteredExt();
        }

        /// <summary>
        /// Check/update toggle switch based on launch at startup value
        /// </summary>
        private async void CheckLaunchAtStartup()
        {
            // The id passed to GetAsync must match the startup task declared in the package
            // manifest. Otherwise no usable task comes back and the checkbox is left as XAML set
            // it.
            StartupTask? startupTask = await StartupTask.GetAsync("StartupTaskID");
            if (startupTask != null)
            {
                Logger.Instance.Debug(this, $"CheckLaunchAtStartup: startupTask.State: {startupTask.State}");
                // Only Enabled checks the box; the three disabled states uncheck it. A state not
                // listed, such as EnabledByPolicy, leaves the checkbox unchanged.
                switch (startupTask.State)
                {
                    case StartupTaskState.Disabled:
                        Logger.Instance.Debug(this, "CheckLaunchAtStartup: Disabled");
                        this.StartupCheckBox.IsChecked = false;
                        break;
                    case StartupTaskState.DisabledByUser:
                        Logger.Instance.Debug(this, "CheckLaunchAtStartup: Task is disabled and user must enable it manually.");
                        this.StartupCheckBox.IsChecked = false;
                        break;
                    case StartupTaskState.DisabledByPolicy:
                        Logger.Instance.Debug(this, "CheckLaunchAtStartup: Startup disabled by group policy, or not supported on this device.");
                        this.StartupCheckBox.IsChecked = false;
                        break;
                    case StartupTaskState.Enabled:
                        Logger.Instance.Debug(this, "CheckLaunchAtStartup: Startup is enabled.");
                        this.StartupCheckBox.IsChecked = true;
                        break;
                    default:
                        break;
                }

                // Enable the StartupCheckBox checkbox;
                // when a user chooses to uncheck the checkbox, the click event handler
                // will call SetLaunchAtStartup.
                this.StartupCheckBox.IsEnabled = true;
            }
        }

        /// <summary>
        /// A missing setting reads as null, which counts as off because of the comparison with
        /// true.
        /// </summary>
        private void RefreshStartMinimized()
        {
            bool? isMinimized = MyUtils.ReadSettingAsBool("StartMinimized");
            StartMinimizedToggle.IsOn = (isMinimized == true);
        }

        private void RefreshClientOrigin()
        {
            // If no item equals the stored origin, including when the setting is missing, the loop
            // finishes and the current selection stays as it is.
            string currentClientOrigin = MyUtils.ReadSettingAsString("ClientOrigin");
            for (int i = 0; i < ClientOriginComboBox.Items.Count; i++)
            {
                // Only string items are compared. Returning on the first match means duplicate
                // entries select the lowest index.
                if (ClientOriginComboBox.Items[i] is string origin
                    && origin == currentClientOrigin)
                {
                    // Setting SelectedIndex raises ComboBox_SelectionChanged. That handler does
                    // nothing here because the new value equals the stored one.
                    ClientOriginComboBox.SelectedIndex = i;
                    return;
                }
            }
        }

        /// <summary>
        /// Shows the logged-in user's extension, its line's name and its TAPI state.
        /// </summary>
        public void RefreshTAPI()
        {
            UserInfosEvent? userInfosEvent = UserInfos_Singleton.Instance.GetUserInfosEvent();
            // Every link of the user-info chain is checked, so with no successful login the status
            // text is cleared and no TAPI call is made.
            if (userInfosEvent == null || userInfosEvent.Object == null || !userInfosEvent.Object.Success || userInfosEvent.Object.UserData == null)
            {
                this.TAPILoggedUserTextBlock.Text = "TAPINoUserLogged".GetLocalized();
                this.TAPIStatusTextBlock.Text = "";
                return;
            }
            string ext = userInfosEvent.Object.UserData.Extension;
            this.TAPILoggedUserTextBlock.Text = $"{ext} - {TAPI_Singleton.Instance.GetExtName(ext)}";
            // The result of IsExtRegistered is turned into text with ToString and used as a
            // resource key for GetLocalized.
            this.TAPIStatusTextBlock.Text = TAPI_Singleton.Instance.IsExtRegistered(ext).ToString().GetLocalized();
        }

        private void RefreshShortcuts()
        {
            // Reset first so that a failed read leaves no stale data. If the cache stays null,
            // HandleKeyBoardEvent creates a new ShortcutsData on the next capture.
            _shortcutsData = null;
            try
            {
                UserInfosEvent userInfosEvent = UserInfos_Singleton.Instance.GetUserInfosEvent();
                // For a user on 3CX V20 the import info bar is hidden. Nothing in this dialog
                // reopens it.
                if (userInfosEvent != null && userInfosEvent.is3CXV20())
                {
                    ImportShortcutInfoBar.IsOpen = false;
                }

                _shortcutsData = ShortcutUtils.ReadShortcutDataFromSettings();
                if (_shortcutsData != null && _shortcutsData.Shortcuts != null)
                {
                    // Shortcut Ids match TextBox names; HandleKeyBoardEvent and
                    // ShortcutTextBox_TextChanged store textBox.Name as the Id. Unknown Ids are
                    // skipped, and boxes with no stored shortcut keep their XAML text.
                    foreach (Shortcut shortcut in _shortcutsData.Shortcuts)
                    {
                        switch (shortcut.Id)
                        {
                            case "openDialer":
                                // Setting Text raises ShortcutTextBox_TextChanged. That handler
                                // acts only on empty text, so a loaded shortcut is not rewritten.
                                this.openDialer.Text = shortcut.ToStringForTextBox();
                                break;

                            case "copyFromClipBoard":
                                this.copyFromClipBoard.Text = shortcut.ToStringForTextBox();
                                break;

                            case "answerCall":
                                this.answerCall.Text = shortcut.ToStringForTextBox();
                                break;

                            case "blindTransfer":
                                this.blindTransfer.Text = shortcut.ToStringForTextBox();
                                break;

                            case "attendedTransfer":
                                this.attendedTransfer.Text = shortcut.ToStringForTextBox();
                                break;

                            case "holdResume":
                                this.holdResume.Text = shortcut.ToStringForTextBox();
                                break;

                            case "divertToVoiceMail":
                                this.divertToVoiceMail.Text = shortcut.ToStringForTextBox();
                                break;

                            case "dropCall":
                                this.dropCall.Text = shortcut.ToStringForTextBox();
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure is only logged. _shortcutsData may then be null or hold what was read
                // before the exception.
                Logger.Instance.Error(this, "RefreshShortcuts:", ex);
            }
        }

        private void RefreshRegisteredExt()
        {
            // The list is rebuilt rather than merged. SelectedIndex -1 makes GetSelectedExt return
            // "" until the user picks an entry again.
            TestExtComboBox.Items.Clear();
            TestExtComboBox.SelectedIndex = -1;
            foreach (string extNumber in TAPI_Singleton.Instance.GetListRegisteredExt())
            {
                // Items are the texts from GetExtName, not bare numbers. GetSelectedExt takes the
                // part before the first ':' as the extension, so it relies on that text starting
                // with the number and a colon.
                TestExtComboBox.Items.Add(TAPI_Singleton.Instance.GetExtName(extNumber));
            }
        }

        /// <summary>
        /// Enables or disables the startup task based on the value of IsChecked property of checkbox.
        /// </summary>
        /// <param name="enable">Value corresponding to the state of the checkbox in UI.</param>
        private async void SetLaunchAtStartup(bool enable)
        {
            // The method is async void, so callers cannot await it. Errors are logged in the
            // catch, and the finally block always re-reads the real state.
            try
            {
                Logger.Instance.Debug(this, "SetLaunchAtStartup");
                this.ErrorInfoBar.IsOpen = false;
                // The checkbox is disabled while the request runs so that the user cannot send
                // overlapping requests. CheckLaunchAtStartup turns it back on only when it gets a
                // startup task.
                this.StartupCheckBox.IsEnabled = false;

                StartupTask? startupTask = await StartupTask.GetAsync("StartupTaskID");
                if (startupTask != null)
                {
                    Logger.Instance.Debug(this, $"SetLaunchAtStartup: startupTask.State: {startupTask.State}");
                    switch (startupTask.State)
                    {
                        case StartupTaskState.Enabled:
                            // Task is enabled
                            if (!enable)
                            {
                                Logger.Instance.Debug(this, "SetLaunchAtStartup: Disabling...");
                                // Disable takes effect without a prompt. The box is then re-synced
                                // from the new state in the finally block.
                                startupTask.Disable();
                            }
                            else if (enable)
                            {
                                // do nothing
                                Logger.Instance.Debug(this, "SetLaunchAtStartup: Nothing to do...");
                            }
                            break;
                        case StartupTaskState.Disabled:
                            if (enable)
                            {
                                Logger.Instance.Debug(this, "SetLaunchAtStartup: Enabling...");
                                //Task is disabled but can be enabled.
                                await startupTask.RequestEnableAsync();
                            }
                            else if (!enable)
                            {
                                // do nothing
                                Logger.Instance.Debug(this, "SetLaunchAtStartup: Nothing to do...");
                            }
                            break;
                        // In this state the app cannot enable the task itself. Asking to enable
                        // shows a message about the user's choice; asking to disable shows the
                        // generic message.
                        case StartupTaskState.DisabledByUser:
                            // Task is disabled and user must enable it manually.
                            if (enable)
                            {
                                Logger.Instance.Debug(this, "SetLaunchAtStartup: Unable to change state of startup task via the application.");
                                this.ErrorInfoBar.Message = "StartUpErrorDisabledByUser".GetLocalized();
                                this.ErrorInfoBar.Severity = InfoBarSeverity.Error;
                                this.ErrorInfoBar.IsClosable = true;
                                this.ErrorInfoBar.IsOpen = true;
                            }
                            else if (!enable)
                            {
                                Logger.Instance.Debug(this, "SetLaunchAtStartup: Unable to change state of startup task.");
                                this.ErrorInfoBar.Message = "StartUpErrorDefault".GetLocalized();
                                this.ErrorInfoBar.Severity = InfoBarSeverity.Error;
                                this.ErrorInfoBar.IsClosable = true;
                                this.ErrorInfoBar.IsOpen = true;
                            }
                            break;
                        // Group policy controls the task, so both directions show the same generic
                        // error.
                        case StartupTaskState.DisabledByPolicy:
                            if (enable)
                            {
                                Logger.Instance.Debug(this, "SetLaunchAtStartup: Unable to change state of startup task via the application.");
                                this.ErrorInfoBar.Message = "StartUpErrorDefault".GetLocalized();
                                this.ErrorInfoBar.Severity = InfoBarSeverity.Error;
                                this.ErrorInfoBar.IsClosable = true;
                                this.ErrorInfoBar.IsOpen = true;
                            }
                            else if (!enable)
                            {
                                Logger.Instance.Debug(this, "SetLaunchAtStartup: Unable to change state of startup task via the application.");
                                this.ErrorInfoBar.Message = "StartUpErrorDefault".GetLocalized();
                                this.ErrorInfoBar.Severity = InfoBarSeverity.Error;
                                this.ErrorInfoBar.IsClosable = true;
                                this.ErrorInfoBar.IsOpen = true;
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(this, "SetLaunchAtStartup: Exception: ", ex);
            }
            finally
            {
                // Runs after every branch and after the catch. Example: the user checks the box
                // while the state is DisabledByUser; the error bar opens and this re-read unchecks
                // the box again.
                CheckLaunchAtStartup();
            }
        }

        private void RefreshEnableDevTools()
        {
            // A null setting, meaning the value is missing, shows as unchecked.
            bool? enableDevTools = MyUtils.ReadSettingAsBool("EnableDevTools");
            if (enableDevTools == true)
                this.DevToolsCheckBox.IsChecked = true;
            else
                this.DevToolsCheckBox.IsChecked = false;
        }

        private void ClearCacheButton_Click(object sender, RoutedEventArgs e)
        {
            ClearCache?.Invoke(this, EventArgs.Empty);
        }

        private void StartupCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // A null IsChecked, as on a three-state checkbox, is treated as a request to disable.
            SetLaunchAtStartup(this.StartupCheckBox.IsChecked ?? false);
        }

        private void StartMinimizedToggle_Toggled(object sender, RoutedEventArgs e)
        {
            // The comparison makes the handler a no-op when IsOn already matches the stored value,
            // such as after RefreshStartMinimized set it. This keeps a refresh from saving again.
            bool isMinimized = MyUtils.ReadSettingAsBool("StartMinimized") ?? false;
            if (this.StartMinimizedToggle.IsOn != isMinimized)
            {
                if (!MyUtils.AddUpdateAppSettings("StartMinimized", this.StartMinimizedToggle.IsOn))
                {
                    this.ErrorInfoBar.Message = "Error while saving settings (CODE 3).";
                    this.ErrorInfoBar.Severity = InfoBarSeverity.Error;
                    this.ErrorInfoBar.IsClosable = true;
                    this.ErrorInfoBar.IsOpen = true;
                }
                // Called after both success and failure. On a failed save the toggle goes back to
                // the stored value.
                RefreshStartMinimized();
            }
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string currentClientOrigin = MyUtils.ReadSettingAsString("ClientOrigin");
            // A non-string or empty selection becomes "", which is then compared with the stored
            // origin like any other value.
            string newClientOrigin = this.ClientOriginComboBox.SelectedValue as string ?? "";
            // When RefreshClientOrigin reselects the stored value, the two strings match and only
            // the progress bar is hidden, so selection changes made by code start no request.
            if (!currentClientOrigin.Equals(newClientOrigin))
            {
                this.ClientOriginProgressBar.Visibility = Visibility.Visible;
                this.ErrorInfoBar.IsOpen = false;
                // DoGetUrl is not awaited. The progress bar stays visible until it finishes, and
                // DoGetUrl hides it on every path.
                DoGetUrl(newClientOrigin);
            }
            else
            {
                this.ClientOriginProgressBar.Visibility = Visibility.Collapsed;
            }
        }

        private async Task<bool> DoGetUrl(string newClientOrigin)
        {
            Logger.Instance.Debug(this, "DoGetUrl...");
            ApiCommunication apiCommunication = new ApiCommunication();
            // The chosen origin is resolved into a CTI URL before anything is saved. The origin is
            // only stored once a URL exists for it.
            GetUrlResult getUrlResult = await apiCommunication.GetUrl(newClientOrigin);
            if (!getUrlResult.Result)
            {
                Logger.Instance.Error(this, "DoGetUrl: FAILED");
                this.ClientOriginProgressBar.Visibility = Visibility.Collapsed;
                this.ErrorInfoBar.Message = "Error while changing the client origin.";
                this.ErrorInfoBar.Severity = InfoBarSeverity.Error;
                this.ErrorInfoBar.IsClosable = true;
                this.ErrorInfoBar.IsOpen = true;
                // The combobox goes back to the still-stored origin. The SelectionChanged this
                // causes finds equal values and ends without a new request.
                RefreshClientOrigin();
                return false;
            }
            Logger.Instance.Debug(this, "DoGetUrl: OK, saving settings...");
            this.ClientOriginProgressBar.Visibility = Visibility.Collapsed;
            this.ErrorInfoBar.IsOpen = false;
            // ClientOrigin is saved before CtiUrl. If the second save fails, the new origin stays
            // stored, the old URL remains, and ClientOriginChanged is not raised.
            if (!MyUtils.AddUpdateAppSettings("ClientOrigin", newClientOrigin))
            {
                this.ErrorInfoBar.Message = "Error while saving settings (CODE 1).";
                this.ErrorInfoBar.Severity = InfoBarSeverity.Error;
                this.ErrorInfoBar.IsClosable = true;
                this.ErrorInfoBar.IsOpen = true;
                return false;
            }
            if (!MyUtils.AddUpdateAppSettings("CtiUrl", getUrlResult.Url))
            {
                this.ErrorInfoBar.Message = "Error while saving settings (CODE 2).";
                this.ErrorInfoBar.Severity = InfoBarSeverity.Error;
                this.ErrorInfoBar.IsClosable = true;
                this.ErrorInfoBar.IsOpen = true;
                return false;
            }
            Logger.Instance.Debug(this, "DoGetUrl: Saving settings done.");

            // fire event if possible
            ClientOriginChanged?.Invoke(this, EventArgs.Empty);

            // Reselects the now-stored origin. The bool result of DoGetUrl is ignored by its only
            // caller.
            RefreshClientOrigin();

            return true;
        }

        private void DevKeyboardAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
        {

            Logger.Instance.Debug(this, "DevKeyboardAccelerator_Invoked");
            // A hidden toggle: each press of the accelerator flips DevBorder between visible and
            // collapsed. Handled stops the key from being processed further.
            if (this.DevBorder.Visibility == Visibility.Visible)
            {
                this.DevBorder.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.DevBorder.Visibility = Visibility.Visible;
            }
            args.Handled = true;
        }

        private void OpenLogButton_Click(object sender, RoutedEventArgs e)
        {
            OpenLog(true);
        }

        private void OpenLogFolderButton_Click(object sender, RoutedEventArgs e)
        {
            OpenLog(false);
        }

        /// <summary>
        /// When file is true the log file is opened; otherwise the folder that holds the logs is
        /// opened.
        /// </summary>
        private void OpenLog(bool file)
        {
            // Disposing the Process only frees this handle. The viewer or Explorer window that was
            // started keeps running.
            using (Process fileopener = new Process())
            {

                ProcessStartInfo startInfo = new ProcessStartInfo(file ? Logger.GetLogFilePath() : Logger.GetLogPath());
                try
                {
                    // Shell execute is needed to open a document or folder path with its
                    // associated program instead of running it as an executable.
                    startInfo.UseShellExecute = true;
                    fileopener.StartInfo = startInfo;
                    fileopener.EnableRaisingEvents = true;
                    fileopener.Start();
                }
                catch (Exception ex)
                {
                    // A failure to open is logged and also shown to the user, together with the
                    // exception message.
                    Logger.Instance.Error(this, "OpenLogFile:", ex);
                    this.ErrorInfoBar.Message = "Error opening the log: " + ex.Message;
                    this.ErrorInfoBar.Severity = InfoBarSeverity.Error;
                    this.ErrorInfoBar.IsClosable = true;
                    this.ErrorInfoBar.IsOpen = true;
                }
            }
        }

        private void DevToolsCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // fire event if possible
            EnableDevToolsChanged?.Invoke(this, EventArgs.Empty);
        }

        private void TAPIInitButton_Click(object sender, RoutedEventArgs e)
        {
            // Not awaited. InitTAPIAsync catches its own exceptions and resets the UI in its
            // finally block.
            InitTAPIAsync();
        }

        private async Task InitTAPIAsync()
        {
            // Earlier messages, the setup link and the progress state are reset before each
            // attempt.
            this.TAPIProgress.Visibility = Visibility.Visible;
            this.Error3CXInfoBar.Message = "";
            this.Error3CXInfoBar.IsOpen = false;
            this.TAPIHyperlinkButton.Visibility = Visibility.Collapsed;
            try
            {
                UserInfosEvent userInfosEvent = UserInfos_Singleton.Instance.GetUserInfosEvent();
                // Without a successful login there is no extension to initialise. The return still
                // goes through the finally block, which refreshes again.
                if (userInfosEvent == null || userInfosEvent.Object == null || !userInfosEvent.Object.Success)
                {
                    this.TAPIProgress.Visibility = Visibility.Collapsed;
                    RefreshTAPI();
                    return;
                }
                // The logged-in user's extension is initialised, and the result enum decides which
                // message is shown.
                TAPIResultEnum result = await TAPIUtils.InitializeTAPI(userInfosEvent.Object.UserData.Extension, true);
                switch (result)
                {
                    // Only the two INI-file results also show TAPIHyperlinkButton. All other
                    // failures show the message alone.
                    case TAPIResultEnum.INI_FILE_NOT_CONFIGURED_FOR_EXT:
                        this.Error3CXInfoBar.IsOpen = true;
                        // The enum member's name is used as the resource key for the localized
                        // message.
                        this.Error3CXInfoBar.Message = result.ToString().GetLocalized();
                        this.Error3CXInfoBar.Severity = InfoBarSeverity.Error;
                        this.Error3CXInfoBar.IsClosable = true;
                        this.TAPIHyperlinkButton.Visibility = Visibility.Visible;
                        break;

                    case TAPIResultEnum.INI_FILE_NOT_FOUND:
                        this.Error3CXInfoBar.IsOpen = true;
                        this.Error3CXInfoBar.Message = result.ToString().GetLocalized();
                        this.Error3CXInfoBar.Severity = InfoBarSeverity.Error;
                        this.Error3CXInfoBar.IsClosable = true;
                        this.TAPIHyperlinkButton.Visibility = Visibility.Visible;
                        break;

                    case TAPIResultEnum.TAPI_NOT_INITIALIZED:
                    case TAPIResultEnum.TAPI_EXT_NOT_AVAILABLE:
                    case TAPIResultEnum.TAPI_EXT_NOT_REGISTERED:
                    case TAPIResultEnum.TAPI_EXT_NOT_REGISTER_ERROR:
                    case TAPIResultEnum.INI_FILE_CONFIGUREF_FOR_EXT:
                    case TAPIResultEnum.INI_FILE_UNKNOWN_ERROR:
                    // Each failure result not handled above, including values added to the enum
                    // later, falls to this generic error display.
                    default:
                        this.Error3CXInfoBar.IsOpen = true;
                        this.Error3CXInfoBar.Message = result.ToString().GetLocalized();
                        this.Error3CXInfoBar.Severity = InfoBarSeverity.Error;
                        this.Error3CXInfoBar.IsClosable = true;
                        break;
                    // Success opens no bar. The refreshed status in the finally block shows the
                    // result.
                    case TAPIResultEnum.TAPI_EXT_REGISTERED:
                        break;
                }

            }
            catch (Exception ex)
            {
                Logger.Instance.Error(this, "InitTAPIAsync", ex);
            }
            finally
            {
                // Runs on every path, including the early return and exceptions.
                // RefreshRegisteredExt rebuilds the test list, which also clears any selected test
                // extension.
                this.TAPIProgress.Visibility = Visibility.Collapsed;
                RefreshTAPI();
                RefreshRegisteredExt();
            }
        }

        private void Dev3CXKeyboardAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
        {

            Logger.Instance.Debug(this, "Dev3CXKeyboardAccelerator_Invoked");
            // Same hidden toggle as DevKeyboardAccelerator_Invoked, but for the 3CX test panel.
            if (this.Dev3CXBorder.Visibility == Visibility.Visible)
            {
                this.Dev3CXBorder.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.Dev3CXBorder.Visibility = Visibility.Visible;
            }
            args.Handled = true;
        }

        private void RefreshRegisteredExtButton_Click(object sender, RoutedEventArgs e)
        {
            RefreshRegisteredExt();
        }

        /// <summary>
        /// Gets the extension number from the selected display text. Example: "102 : Sales" gives
        /// "102". When nothing is selected, or the text is empty, it returns "".
        /// </summary>
        private string GetSelectedExt()
        {
            try
            {
                if (TestExtComboBox.SelectedIndex != -1)
                {
                    string selectedExt = TestExtComboBox.SelectedValue as string;
                    if (!string.IsNullOrEmpty(selectedExt))
                    {
                        // Text without ':' makes IndexOf return -1, so Substring throws. The catch
                        // logs this and the method returns "".
                        return selectedExt.Substring(0, selectedExt.IndexOf(":")).Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(this, "GetSelectedExt", ex);
            }
            return "";
        }
        private void MakeCallButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string ext = GetSelectedExt();
                if (!string.IsNullOrEmpty(ext))
                {
                    // The call is not awaited, so this catch only sees exceptions thrown before
                    // the call returns.
                    TAPI_Singleton.Instance.MakeCallAsync(ext, this.MakeCallTextBox.Text);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(this, "MakeCallButton_Click", ex);
            }
        }

        private void DisconnectCurrentCallButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Needs no selected extension, so this button works even when the test list is
                // empty.
                TAPI_Singleton.Instance.DisconnectCurrentCallAsync();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(this, "DisconnectCurrentCallButton_Click", ex);
            }
        }

        private void DisconnectCallButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string ext = GetSelectedExt();
                if (!string.IsNullOrEmpty(ext))
                {
                    // As in MakeCallButton_Click, nothing is sent when no extension is selected.
                    TAPI_Singleton.Instance.DisconnectCallAsync(ext);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(this, "DisconnectCallButton_Click", ex);
            }
        }

        private void AnswerButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string ext = GetSelectedExt();
                if (!string.IsNullOrEmpty(ext))
                {
                    TAPI_Singleton.Instance.AnswerCallAsync(ext);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(this, "AnswerButton_Click", ex);
            }
        }

        /// <summary>
        /// KeyUp, PreviewKeyUp and KeyDown are all marked handled so that the TextBox never applies
        /// normal editing to a shortcut field.
        /// </summary>
        private void ShortcutTextBox_KeyUp(object sender, KeyRoutedEventArgs e)
        {
            e.Handled = true;
        }

        private void ShortcutTextBox_PreviewKeyUp(object sender, KeyRoutedEventArgs e)
        {
            e.Handled = true;
        }

        private void ShortcutTextBox_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            e.Handled = true;
        }

        private void ShortcutTextBox_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Capture runs in PreviewKeyDown, and every key handler marks the event handled. Typed
            // characters therefore never reach the TextBox, and its Text changes only when
            // HandleKeyBoardEvent sets it, or empties it on a bare Back.
            HandleKeyBoardEvent(sender as TextBox, e);
            e.Handled = true;
        }

        /// <summary>
        /// TextChanged: Will triggered when the user press BACK to clear the textbox
        /// This event add the possibilitty to remove a keyboard shortcut
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ShortcutTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Also raised when code sets Text, from RefreshShortcuts or a successful capture.
            // Those set non-empty text, so only an empty box leads to a removal.
            Logger.Instance.Debug(this, "ShortcutTextBox_TextChanged");

            // Check cleared textbox, in this case clear the keyboard shortcut record
            TextBox textBox = (TextBox)sender;

            if (string.IsNullOrEmpty(textBox.Text))
            {
                Logger.Instance.Debug(this, "ShortcutTextBox_TextChanged : value was cleared for [" + textBox.Name + "] removing shortcut from settings.");
                // Removal stores a disabled record with the box's Id instead of dropping the
                // entry, so the saved data keeps a record marked Enabled false.
                Shortcut shortcutToRemove = new Shortcut();
                shortcutToRemove.Id = textBox.Name;
                shortcutToRemove.Enabled = false;
                shortcutToRemove.IsRegistered = false;
                shortcutToRemove.From3CX = false;
                if (_shortcutsData != null && _shortcutsData.Shortcuts != null)
                {
                    // Only the first record with this Id is removed. The break is needed because
                    // changing the list while the foreach enumerates it would throw on the next
                    // step.
                    foreach (Shortcut shortcut in _shortcutsData.Shortcuts)
                    {
                        if (shortcut.Id == shortcutToRemove.Id)
                        {
                            _shortcutsData.Shortcuts.Remove(shortcut);
                            break;
                        }
                    }
                    _shortcutsData.ModifiedByCTI = true;
                    _shortcutsData.Shortcuts.Add(shortcutToRemove);
                }
                // Runs even when the cache is null, in which case that null is what gets written.
                ShortcutUtils.WriteShortcutDataIntoSettings(_shortcutsData);
            }
        }

        /// <summary>
        /// Builds a Shortcut from the modifier keys held during this key event plus the pressed
        /// key, checks it against the others, then stores it and shows it.
        /// </summary>
        private void HandleKeyBoardEvent(TextBox textBox, KeyRoutedEventArgs e)
        {
            if (textBox != null)
            {
                Shortcut shortcutCaptured = new Shortcut();
                // Reads the live state of each modifier key on this thread, so keys pressed
                // earlier and still held count for this event. Menu is the Alt key.
                if (InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down))
                {
                    shortcutCaptured.CommandOrControl = true;
                }

                if (InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Menu).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down))
                {
                    shortcutCaptured.Alt = true;
                }

                if (InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down))
                {
                    shortcutCaptured.Shift = true;
                }

                // A held Windows key cancels the capture completely. Nothing is recorded and the
                // text stays the same.
                if (InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.LeftWindows).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down)
                    || InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.RightWindows).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down))
                {
                    //we have keyDown but it is a windows event, return (will be captured for modifiers)
                    e.Handled = true;
                    return;
                }

                // The key press of a modifier by itself is ignored. Example: pressing Ctrl then D
                // raises this event twice; the Control press returns here, and the D press is
                // recorded with CommandOrControl set and InputKey "D".
                if (e.Key == Windows.System.VirtualKey.Control 
                    || e.Key == Windows.System.VirtualKey.Shift 
                    || e.Key == Windows.System.VirtualKey.Menu)
                {
                    //we have keyDown but it is a modifier event, return (will be captured for other keys)
                    e.Handled = true;
                    return;
                }

                // Example: F5 alone is recorded, while A alone falls to the last branch and is
                // discarded.
                if (shortcutCaptured.CommandOrControl == false
                    && shortcutCaptured.Shift == false
                    && shortcutCaptured.Alt == false)
                {
                    // With no Ctrl, Alt or Shift held, only F1 to F24 are accepted alone. Any other
                    // bare key is swallowed without being recorded, so the textbox keeps its
                    // previous text.
                    if (e.Key >= Windows.System.VirtualKey.F1 && e.Key <= Windows.System.VirtualKey.F24)
                    {
                        //we authorize these keys without combination
                    }
                    else if (e.Key == Windows.System.VirtualKey.Back)
                    {
                        // Back alone clears the box, and TextChanged removes the shortcut
                        textBox.Text = "";
                        e.Handled = true;
                        return;
                    }
                    else
                    {
                        //we will not authorize theses keys without combination
                        e.Handled = true;
                        return;
                    }
                }

                // InputKey is the VirtualKey member name, for example "F5" or "D".
                shortcutCaptured.InputKey = e.Key.ToString();
                shortcutCaptured.Id = textBox.Name;
                shortcutCaptured.Enabled = true;
                shortcutCaptured.IsRegistered = true;
                shortcutCaptured.From3CX = false;

                try
                {
                    // Check record identical id
                    if (_shortcutsData != null && _shortcutsData.Shortcuts != null)
                    {
                        // A combination that CompareTo rates as equal to another box's shortcut is
                        // dropped without any message. The same combination may be assigned again
                        // to its own box.
                        foreach (Shortcut anotherShortcut in _shortcutsData.Shortcuts)
                        {
                            if (anotherShortcut.CompareTo(shortcutCaptured) == 0)
                            {
                                if (anotherShortcut.Id != shortcutCaptured.Id)
                                {
                                    // this key is already registered for another feature
                                    e.Handled = true;
                                    return;
                                }
                            }
                        }
                    }

                    // Change or remove ?
                    if (_shortcutsData == null)
                    {
                        // With no loaded data a new object is created, holding only this shortcut.
                        _shortcutsData = new ShortcutsData()
                        {
                            ModifiedByCTI = true,
                            Shortcuts = new List<Shortcut>()
                        };
                        _shortcutsData.Shortcuts.Add(shortcutCaptured);
                    }
                    else
                    {
                        if (_shortcutsData.Shortcuts == null)
                        {
                            _shortcutsData.Shortcuts = new List<Shortcut>();
                        }
                        // Update
                        foreach (Shortcut shortcut in _shortcutsData.Shortcuts)
                        {
                            if (shortcut.Id == shortcutCaptured.Id)
                            {
                                _shortcutsData.Shortcuts.Remove(shortcut);
                                break;
                            }
                        }
                        _shortcutsData.ModifiedByCTI = true;
                        _shortcutsData.Shortcuts.Add(shortcutCaptured);
                    }

                    // The box shows the new combination only if the write succeeds. On failure the
                    // in-memory cache has changed but the text keeps its old value.
                    if (ShortcutUtils.WriteShortcutDataIntoSettings(_shortcutsData))
                    {
                        textBox.Text = shortcutCaptured.ToStringForTextBox();
                    }

                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(this, "HandleKeyBoardEvent", ex);
                }
            }
            // Reached after a successful capture, after a caught error, or when the sender was not
            // a TextBox. The early returns above set Handled themselves.
            e.Handled = true;
        }

        private void ImportShortcutInfoBarButton_Click(object sender, RoutedEventArgs e)
        {
            // Not awaited. The task catches its own exceptions and restores the UI in its finally
            // block.
            DoParse3CXAndStoreShortcutDataAsync(); //fire and forget
        }

        private async Task DoParse3CXAndStoreShortcutDataAsync()
        {
            try
            {
                this.ShortcutProgress.Visibility = Visibility.Visible;
                this.ErrorShortcutInfoBar.Message = "";
                this.ErrorShortcutInfoBar.IsOpen = false;
                this.TAPIHyperlinkButton.Visibility = Visibility.Collapsed;

                // Each result of the 3CX log parse maps to one localized message. Only
                // SHORTCUT_SAVED is shown as informational; a missing or empty log share one
                // message, and values not listed fall to the generic import error.
                switch (await ShortcutUtils.Parse3CXLogAndStoreShortcutDataAsync())
                {
                    case ShortcutUtils.Parse3CXLogAndStoreShortcutResultEnum.SHORTCUT_SAVED:
                        {
                            this.ErrorShortcutInfoBar.Message = "ShortcutsImportLogSuccess".GetLocalized();
                            this.ErrorShortcutInfoBar.Severity = InfoBarSeverity.Informational;
                            this.ErrorShortcutInfoBar.IsClosable = true;
                            this.ErrorShortcutInfoBar.IsOpen = true;
                            break;
                        }
                    case ShortcutUtils.Parse3CXLogAndStoreShortcutResultEnum.SHORTCUT_LOG_NOT_FOUND:
                    case ShortcutUtils.Parse3CXLogAndStoreShortcutResultEnum.SHORTCUT_LOG_EMPTY:
                        {
                            this.ErrorShortcutInfoBar.Message = "ShortcutsImportAppsNotInstalled".GetLocalized();
                            this.ErrorShortcutInfoBar.Severity = InfoBarSeverity.Error;
                            this.ErrorShortcutInfoBar.IsClosable = true;
                            this.ErrorShortcutInfoBar.IsOpen = true;
                            break;
                        }
                    case ShortcutUtils.Parse3CXLogAndStoreShortcutResultEnum.SHORTCUT_DATA_NOT_FOUND:
                        {
                            this.ErrorShortcutInfoBar.Message = "ShortcutsImportLogEmpty".GetLocalized();
                            this.ErrorShortcutInfoBar.Severity = InfoBarSeverity.Error;
                            this.ErrorShortcutInfoBar.IsClosable = true;
                            this.ErrorShortcutInfoBar.IsOpen = true;
                            break;
                        }
                    case ShortcutUtils.Parse3CXLogAndStoreShortcutResultEnum.SHORTCUT_UNKNOWN_ERROR:
                    default:
                        {
                            this.ErrorShortcutInfoBar.Message = "ShortcutsImportError".GetLocalized();
                            this.ErrorShortcutInfoBar.Severity = InfoBarSeverity.Error;
                            this.ErrorShortcutInfoBar.IsClosable = true;
                            this.ErrorShortcutInfoBar.IsOpen = true;
                            break;
                        }
                }

            }
            catch (Exception ex)
            {
                Logger.Instance.Error(this, "DoParse3CXAndStoreShortcutDataAsync", ex);
            }
            finally
            {
                // Always reloads the cache and text boxes from settings, so imported shortcuts
                // show and _shortcutsData matches what was stored.
                this.ShortcutProgress.Visibility = Visibility.Collapsed;
                RefreshShortcuts();
            }
        }

    }
}
