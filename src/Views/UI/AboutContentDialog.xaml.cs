/*
 * Shows the about dialog, with a version line built from the localized AboutVersion label followed
 * by the app version.
 */
using cti_win.Sources.Utils;
using Microsoft.UI.Xaml.Controls;

namespace cti_win.Sources.Views.UI
{
    public sealed partial class AboutContentDialog : ContentDialog
    {
        public AboutContentDialog()
        {
            this.InitializeComponent();
            VersionTextBlock.Text = "AboutVersion".GetLocalized() + " " + MyUtils.GetAppVersion();
        }
    }
}
