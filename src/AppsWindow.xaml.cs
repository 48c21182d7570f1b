/*
 * Lists applications from the pod client service in a popup and lets the user start one or open a
 * typed address, then opens the track pad window and closes itself. On load it resolves the
 * service, moves below the point it was given, hooks list taps and starts a load that toggles
 * IsBusy and replaces AppsList. While StopClosing handles Closing, any close is refused until
 * ForceClose sets userClosed. Unloading unhooks the handlers and messages and cancels a load that
 * is still running.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using WhiteboardBase;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Threading;
using System.Collections.ObjectModel;

namespace ClientVelvevo
{
    public partial class AppsWindow : PopWindow, ISingleWindow
    {
        /// <summary>
        /// Read-only to callers: the private setter writes through IsBusyPropertyKey, and
        /// TryLoadApps drives it while a load runs.
        /// </summary>
        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            private set { SetValue(IsBusyPropertyKey, value); }
        }
        public static readonly DependencyPropertyKey IsBusyPropertyKey = DependencyProperty.RegisterReadOnly("IsBusy", typeof(bool), typeof(AppsWindow), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty IsBusyProperty = IsBusyPropertyKey.DependencyProperty;

        /// <summary>
        /// Empty after the point constructor; each finished load replaces it with a new collection,
        /// or with null when the service returns null.
        /// </summary>
        public ObservableCollection<PodApplication> AppsList
        {
            get { return (ObservableCollection<PodApplication>)GetValue(AppsListProperty); }
            private set { SetValue(AppsListPropertyKey, value); }
        }
        public static readonly DependencyPropertyKey AppsListPropertyKey = DependencyProperty.RegisterReadOnly("AppsList", typeof(ObservableCollection<PodApplication>), typeof(AppsWindow), new PropertyMetadata(null));
        public static readonly DependencyProperty AppsListProperty = AppsListPropertyKey.DependencyProperty;

        /// <summary>
        /// Set by ForceClose; StopClosing cancels every Closing while it is false.
        /// </summary>
        private bool userClosed = false;
        private Point callingPoint;
        private IPodClient podService;
        public AppsWindow()
        {
            this.InitializeComponent();
            MyWindow.MakeDragging();
        }

        public AppsWindow(Point callingPoint) : this()
        {
            this.callingPoint = callingPoint;
            this.AppsList = new ObservableCollection<PodApplication>();
        }
        /// <summary>
        /// The service must be resolved before TryLoadApps and the tap handler run, because both
        /// call it through podService. The load task is not awaited, so loading finishes while the
        /// apps are still arriving.
        /// </summary>
        protected override void OnLoaded()
        {
            base.OnLoaded();
            podService = ServiceLocator.Default.Resolve<IPodClient>();
            WhiteboardBase.TouchUtils.MousePointerDevice.RegisterEvents(MainGrid);

            this.MoveBelowCallingPoint(this.callingPoint);
            ListBoxApps.ItemTap += ListBoxApps_ItemTap;
            TryLoadApps();
        }

        protected override void OnUnloaded()
        {
            base.OnUnloaded();
            this.Closing -= StopClosing;
            ListBoxApps.ItemTap -= ListBoxApps_ItemTap;
            Messenger.Default.UnregisterAction(this);
            StopLoadApps();
        }

        private void StopClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = !userClosed;
        }


        private void ForceClose()
        {
            userClosed = true;
            this.TryClose();
        }

        private CancellationTokenSource loadCTS = null;
        /// <summary>
        /// Any earlier load is cancelled first, so only the newest call can assign AppsList. When
        /// the load is stopped, the token callback clears IsBusy through the synchronization
        /// context current at registration; otherwise finally clears it, and the
        /// IsCancellationRequested check keeps the two apart.
        /// </summary>
        private async Task TryLoadApps()
        {
            StopLoadApps();
            loadCTS = new CancellationTokenSource();
            CancellationToken cancel = loadCTS.Token;
            try
            {
                this.IsBusy = true;
                cancel.Register(() => this.IsBusy = false, true);
                var apps = await podService.TryGetApplicationsAsync();
                // A load that was stopped while awaiting the service throws here instead of
                // overwriting AppsList.
                cancel.ThrowIfCancellationRequested();
                this.AppsList = apps != null ? new ObservableCollection<PodApplication>(apps) : null;
            }
            catch (Exception ex)
            {
                var logger = ServiceLocator.Default.Resolve<ILogger>();
                // Returning here still runs finally, so IsBusy is reset even without a logger.
                if (logger == null) return;
                logger.Error(ex);
            }
            finally
            {
                if (!cancel.IsCancellationRequested)
                    this.IsBusy = false;
            }
        }
        private void StopLoadApps()
        {
            loadCTS?.TryCancel();
            loadCTS?.Dispose();
            loadCTS = null;
        }

        /// <summary>
        /// Hit testing on the list stays off for the whole operation so that repeated taps cannot
        /// start several apps, and finally turns it back on after a failure too. Taps on items
        /// whose DataContext is not a PodApplication do nothing. On an error the window stays open
        /// and the exception is logged.
        /// </summary>
        private async void ListBoxApps_ItemTap(object sender, TapItemEventArgs e)
        {
            try
            {
                this.ListBoxApps.IsHitTestVisible = false;
                var app = e.Element?.DataContext as WhiteboardBase.PodApplication;
                if (app != null)
                {
                    await podService.TryStartApplicationAsync(app.Id);
                    await AppBase.Current.OpenWindowAsync<TrackPadWindow>(DispatcherPriority.Input);
                    ForceClose();
                }
            }
            catch (Exception ex)
            {
                var logger = ServiceLocator.Default.Resolve<ILogger>();
                if (logger == null) return;
                logger.Error(ex);
            }
            finally
            {
                this.ListBoxApps.IsHitTestVisible = true;
            }
        }

        /// <summary>
        /// Same flow as a list tap, but for the address in UriTextBox. An empty box does nothing,
        /// and only the clicked button is blocked while the call runs.
        /// </summary>
        private async void OpenUrlButtonEx_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as FrameworkElement;
            try
            {
                button.IsHitTestVisible = false;
                string uri = this.UriTextBox.Text;
                if (!string.IsNullOrEmpty(uri))
                {
                    await podService.TryOpenUriAsync(uri);
                    await AppBase.Current.OpenWindowAsync<TrackPadWindow>(DispatcherPriority.Input);
                    ForceClose();
                }
            }
            catch (Exception ex)
            {
                var logger = ServiceLocator.Default.Resolve<ILogger>();
                if (logger == null) return;
                logger.Error(ex);
            }
            finally
            {
                button.IsHitTestVisible = true;
            }
        }
    }
}
