using System.Windows;
using WhiteboardBase;

namespace ClientVelvevo
{
    /// <summary>
    /// The user settings the program reads: the corporate server and the webcam. Without a
    /// corporate server, or with its address left empty, the owner's server is used.
    /// </summary>
    public partial class SettingWindow : PopWindow, ISingleWindow
    {
        public SettingWindow()
        {
            this.InitializeComponent();
            this.MakeDragging();
            this.UseCorporateServer.IsChecked = ApplicationManager.Default.UseCorporateServer;
            this.RmsServerUrl.Text = ApplicationManager.Default.RmsServerUrl;
            this.DisableWebCam.IsChecked = ApplicationManager.Default.DisableWebCam;
        }

        private void ButtonSave_Click(object sender, RoutedEventArgs e)
        {
            bool corporate = this.UseCorporateServer.IsChecked == true && !string.IsNullOrWhiteSpace(this.RmsServerUrl.Text);
            ApplicationManager.Default.UseCorporateServer = corporate;
            ApplicationManager.Default.RmsServerUrl = corporate ? this.RmsServerUrl.Text.Trim() : AppBase.Current.OwnerCustomizations.RmsServerUrl;
            ApplicationManager.Default.DisableWebCam = this.DisableWebCam.IsChecked == true;
            this.TryClose();
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.TryClose();
        }
    }
}
