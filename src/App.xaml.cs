using System;
using System.IO;
using System.Windows;
using WhiteboardBase;

namespace ClientVelvevo
{
    /// <summary>
    /// The start: registers the logger and the pod client, has ClientMeetingManager take the
    /// meeting messages and shows the menu bar.
    /// </summary>
    public partial class App : AppBase
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ServiceLocator.Default.Register<ILogger>(new FileLogger(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), this.OwnerCustomizations.AppName, "log.txt")));
            ServiceLocator.Default.Register<IPodClient>(new PodClient());
            ClientMeetingManager.Default.Start();
            new MenuWindow().Show();
        }
    }
}
