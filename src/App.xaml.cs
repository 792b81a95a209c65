using System.Text.RegularExpressions;
using cti_win.Sources.Logic;
using cti_win.Sources.Utils;
using cti_win.Sources.Views;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using Windows.ApplicationModel.Activation;
using Windows.Foundation;
using Windows.Graphics;

namespace cti_win
{
    /// <summary>
    /// Starts the one instance of the app: a second launch hands its activation to the first and
    /// exits.
    /// </summary>
    public static class Program
    {
        private const string InstanceKey = "cti-win";

        [STAThread]
        static void Main(string[] args)
        {
            WinRT.ComWrappersSupport.InitializeComWrappers();
            AppInstance keyInstance = AppInstance.FindOrRegisterForKey(InstanceKey);
            if (!keyInstance.IsCurrent)
            {
                AppActivationArguments activationArguments = AppInstance.GetCurrent().GetActivatedEventArgs();
                // Redirected away from this STA thread, which must not block on it.
                Task.Run(() => keyInstance.RedirectActivationToAsync(activationArguments).AsTask()).Wait();
                return;
            }
            Microsoft.UI.Xaml.Application.Start(p =>
            {
                SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
                _ = new App();
            });
        }
    }

    public partial class App : Application
    {
        private MainWindow? _mainWindow;

        public App()
        {
            InitializeComponent();
        }

        protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            Logger.InitNLog();
            MyUtils.InitLocalSettings();
            MyUtils.DisplayAllSettings(MyUtils.GetAppVersion());
            _ = MyUtils.CheckCtiLinkAsync();

            // A toast activation starts the app with the activator's own argument, not a call.
            string[] arguments = ToastNotificationManagerCompat.WasCurrentProcessToastActivated() ? Array.Empty<string>() : Environment.GetCommandLineArgs().Skip(1).ToArray();
            _mainWindow = new MainWindow(arguments);
            _mainWindow.ExitApplication += (sender, e) =>
            {
                // Closing the window first saves its size and place; Exit has set _exitAsk, so the
                // close goes through.
                _mainWindow.Close();
                Logger.ShutdownNLog();
                Exit();
            };
            RestoreWindowPlacement(_mainWindow.AppWindow);

            AppInstance.GetCurrent().Activated += App_Activated;
            ToastNotificationManagerCompat.OnActivated += toastArgs =>
            {
                ToastArguments toastArguments = ToastArguments.Parse(toastArgs.Argument);
                _mainWindow.DispatcherQueue.TryEnqueue(async () =>
                {
                    if (!toastArguments.Contains("ignore"))
                    {
                        _mainWindow.OpenWindow();
                    }
                    await _mainWindow.OnToastNotificationActivatedAsync(toastArguments);
                });
            };

            // The window's bindings (the tray icon's commands among them) start on its first
            // activation, so it is activated even when it starts in the tray.
            _mainWindow.Activate();
            if (MyUtils.ReadSettingAsBool("StartMinimized") == true)
            {
                _mainWindow.TaskbarIcon.ForceCreate();
                _mainWindow.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, _mainWindow.ShowHideWindow);
            }
        }

        /// <summary>
        /// The saved place and size are used when they lie within the displays.
        /// </summary>
        private static void RestoreWindowPlacement(AppWindow appWindow)
        {
            Rect workingArea = MyUtils.GetWorkingArea(false);
            double? left = MyUtils.ReadSettingAsDouble("w_left");
            double? top = MyUtils.ReadSettingAsDouble("w_top");
            double? width = MyUtils.ReadSettingAsDouble("w_width");
            double? height = MyUtils.ReadSettingAsDouble("w_height");
            if (left != null && top != null && width != null && height != null
                && workingArea.Contains(new Point(left.Value, top.Value))
                && workingArea.Contains(new Point(left.Value + width.Value, top.Value + height.Value)))
            {
                appWindow.MoveAndResize(new RectInt32((int)left.Value, (int)top.Value, (int)width.Value, (int)height.Value));
            }
            if (MyUtils.ReadSettingAsBool("w_maximized") == true && appWindow.Presenter is OverlappedPresenter presenter)
            {
                presenter.Maximize();
            }
        }

        /// <summary>
        /// A second launch's activation, redirected here: its arguments may be an incoming call.
        /// </summary>
        private void App_Activated(object? sender, AppActivationArguments e)
        {
            if (_mainWindow == null || e.Kind != ExtendedActivationKind.Launch || e.Data is not ILaunchActivatedEventArgs launchArgs)
            {
                return;
            }
            // The command line, split as Windows splits it, without the program's path.
            string[] arguments = Regex.Matches(launchArgs.Arguments ?? "", "\"([^\"]*)\"|(\\S+)")
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)
                .SkipWhile(a => a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            // A launch that brings no call shows the running window.
            _mainWindow.DispatcherQueue.TryEnqueue(async () =>
            {
                if (await _mainWindow.OnLaunchedWithArgsAsync(arguments) == MainWindow.LAUNCH_EVENT_RESULT.EVENT_IGNORED)
                {
                    _mainWindow.OpenWindow();
                }
            });
        }
    }
}
