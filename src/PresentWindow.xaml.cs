/*
 * Lets the user pick a cloud drive provider, browse or drop files into it, preview one file and
 * then start a presentation or collaboration of that file through the pod client, after which it
 * opens the track pad window and closes itself. OnLoaded resolves the pod client and builds the
 * FileManager. A provider button runs SelectRootFolder, and a selection or a drop runs
 * TryOpenFileAsync, which shows the preview panel. The present and collaborate handlers then read
 * the item that TryOpenFileAsync put at SelectedItems[0]. IsBusy tracks pending work, liveCTS is
 * cancelled on unload, and a lost pod connection closes the window.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using WhiteboardBase;
using System.Windows.Threading;
using System.IO;

namespace ClientVelvevo
{
    /// <summary>
    /// Lógica de interacción para PresentWindow.xaml
    /// </summary>
    public partial class PresentWindow : PopWindow, ISingleWindow
    {
        /// <summary>
        /// Read-only dependency property with a default of false; only this class can change it,
        /// through the private setter. The metadata flags make a change trigger a new measure,
        /// arrange and render, so busy indicators bound to it refresh.
        /// </summary>
        public static readonly DependencyPropertyKey IsBusyPropertyKey = DependencyProperty.RegisterReadOnly(nameof(IsBusy), typeof(bool), typeof(PresentWindow), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty IsBusyProperty = IsBusyPropertyKey.DependencyProperty;

        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            private set { this.SetValue(IsBusyPropertyKey, value); }
        }

        /// <summary>
        /// Holds the default (0,0) when the parameterless constructor is used, and OnLoaded then
        /// skips positioning; a caller passing exactly (0,0) is therefore treated as if no point
        /// was given.
        /// </summary>
        private Point callingPoint;

        private FileManager fileManager;

        private IPodClient podService;

        /// <summary>
        /// Created in the constructor and cancelled and disposed in OnUnloaded; its token is passed
        /// to uploads and is checked before the track pad is opened.
        /// </summary>
        private readonly CancellationTokenSource liveCTS;

        public PresentWindow()
        {
            liveCTS = new CancellationTokenSource();

            InitializeComponent();

            this.MakeDragging();
        }

        /// <summary>
        /// Chains to the parameterless constructor, so the token source and the XAML components
        /// exist before the point is stored.
        /// </summary>
        public PresentWindow(Point callingPoint)
            : this()
        {
            this.callingPoint = callingPoint;
        }

        protected override void OnLoaded()
        {
            base.OnLoaded();

            podService = ServiceLocator.Default.Resolve<IPodClient>();
            // Without a registered pod client nothing can be presented, so the window closes at
            // once and the file manager is never built.
            if (podService == null)
            {
                Dispatcher.Invoke(() => { this.TryClose(); });
                return;
            }

            // Removing the handler before adding it keeps exactly one subscription if OnLoaded
            // runs more than once.
            podService.IsConnectedChanged -= PodService_IsConnectedChanged;
            podService.IsConnectedChanged += PodService_IsConnectedChanged;

            WhiteboardBase.TouchUtils.MousePointerDevice.RegisterEvents(this.MainGrid);

            if (callingPoint != new Point())
            {
                this.MoveBelowCallingPoint(callingPoint);
            }

            // Stays true until the file manager raises RootFolderLoaded, whose handler below
            // clears it.
            IsBusy = true;
            fileManager = new FileManager
            {
                MultiSelectEnabled = false,
                IsDragOutEnabled = false,
                ShowMeetingFolders = false,
                ShowPolls = false,
                HideLateralMenu = true,
                SelectButtonText = LanguageDictionary.Default.GetValue("SelectFile"),
                AllowedExtensions = new string[] { }
            };

            fileManager.RootFolderLoaded += (sx, ex) =>
            {
                IsBusy = false;
            };

            // Only the first selected item is used, and the "as" cast turns any item that is not
            // an ADManagerFile into null, which TryOpenFileAsync ignores.
            fileManager.ItemsSelected += async (sx, items) =>
            {
                if (items?.Count > 0)
                {
                    await TryOpenFileAsync(items[0] as ADManagerFile);
                }
            };
            this.ContentPanel.Child = fileManager;
        }

        private async void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's Tag carries the provider name that SelectRootFolder compares
            // against the services' names.
            string providerType = (sender as Button).Tag.ToString(null);
            await SelectRootFolder(providerType);
        }

        /// <summary>
        /// Any name other than the Google Drive service's is treated as O365Service, and
        /// providerType is rewritten to that name. A connect attempt is made only when no user is
        /// signed in. The root folder is then chosen by FolderType.DriveProvider and a TypeOptions
        /// match; with no match, SelectedRootFolder becomes null.
        /// </summary>
        private async Task SelectRootFolder(string providerType)
        {
            if (providerType == GoogleDriveService.Default.Name)
            {
                if (GoogleDriveService.Default.User == null)
                    await GoogleDriveService.Default.TryConnectAsync(false);
            }
            else
            {
                providerType = O365Service.Default.Name;
                if (O365Service.Default.User == null)
                    await O365Service.Default.TryConnectAsync(false);
            }

            // show the provider's root folder
            this.fileManager.ViewModel.SelectedRootFolder =
                this.fileManager.ViewModel.RootFolders.FirstOrDefault(f =>
                f.FolderType == FolderType.DriveProvider && Equals(f.TypeOptions, providerType));
            // show content browser
            this.FilesSelectorCnt.Tag = providerType;
            // Tag records the provider so ContentPanel_Drop later knows where to upload.
            this.FilesSelectorCnt.Visibility = Visibility.Visible;
            // hide selector
            this.ProviderSelectorCnt.Visibility = Visibility.Collapsed;
            // Resize window

            var oldWidth = this.Width;
            // The window is enlarged for the browser, and Left is shifted by half the growth so it
            // grows on both sides. For example, an old width of 400 gives (654 − 400) / 2 = 127,
            // so Left moves 127 to the left.
            this.Width = 654;
            this.MinWidth = 654;
            this.Height = 600;
            // center horizontally
            this.Left -= (this.Width - oldWidth) / 2;
        }

        /// <summary>
        /// Parameter carries the new connection state, and false means the pod client disconnected.
        /// </summary>
        private void PodService_IsConnectedChanged(object sender, ParamEventArgs<bool> e)
        {
            if (!e.Parameter)
            {
                this.TryClose();
            }
        }

        protected override void OnUnloaded()
        {
            // Cancelling here makes running uploads see the token, and makes the present and
            // collaborate handlers throw at their cancellation check instead of opening the track
            // pad.
            liveCTS?.TryCancel();

            liveCTS?.Dispose();

            if (podService != null)
            {
                podService.IsConnectedChanged -= PodService_IsConnectedChanged;
            }
        }

        private async void ContentPanel_Drop(object sender, DragEventArgs e)
        {
            try
            {
                IsBusy = true;

                // If no provider was chosen, Tag is unset, isGoogle is false and uploads go to
                // O365Service.
                bool isGoogle = Equals(FilesSelectorCnt.Tag, GoogleDriveService.Default.Name);
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                    // Dropped paths are uploaded one at a time into the provider's SelectedItem,
                    // each honouring the window's cancellation token.
                    foreach (string f in files)
                    {
                        if (isGoogle)
                        {
                            await GoogleDriveService.Default.TryUploadFileAsync(GoogleDriveService.Default.SelectedItem, f, liveCTS.Token);
                        }
                        else
                        {
                            await O365Service.Default.TryUploadFileAsync(O365Service.Default.SelectedItem, f, liveCTS.Token);
                        }
                    }
                    if (isGoogle)
                    {
                        await GoogleDriveService.Default.ReloadCurrentItemsAsync();
                        // The list is reloaded first so the new file can be found. Only a single
                        // dropped file is previewed; with several, nothing is opened.
                        if (files.Length == 1)
                        {
                            // Matching is by bare file name, ignoring case: a drop of
                            // C:\docs\Deck.pptx matches an item named "deck.PPTX". If no item
                            // matches, file is null and TryOpenFileAsync returns without doing
                            // anything.
                            ADManagerItem file = GoogleDriveService.Default.Items.FirstOrDefault(itm => string.Equals(itm.Name, Path.GetFileName(files[0]), StringComparison.OrdinalIgnoreCase));
                            await TryOpenFileAsync(file);
                        }
                    }
                    else
                    {
                        await O365Service.Default.ReloadCurrentItemsAsync();
                        if (files.Length == 1)
                        {
                            ADManagerItem file = O365Service.Default.Items.FirstOrDefault(itm => string.Equals(itm.Name, Path.GetFileName(files[0]), StringComparison.OrdinalIgnoreCase));
                            await TryOpenFileAsync(file);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var logger = ServiceLocator.Default.Resolve<ILogger>();
                logger?.Error(ex);
            }
            finally
            {
                // Runs even after a logged failure, so the busy state never stays on.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Hit testing is disabled during the click animation to block repeat clicks, and the
        /// handler stops if isClosing became set during the delay. The file comes from
        /// SelectedItems[0], which TryOpenFileAsync filled.
        /// </summary>
        private async void PresentButtonEx_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as FrameworkElement;

            try
            {
                button.IsHitTestVisible = false;

                await Task.Delay(AppBase.ClickAnimationTime);

                if (isClosing)
                {
                    return;
                }

                this.PresentationModeCnt.Visibility = Visibility.Collapsed;
                this.FilePreviewImage.ImageUri = null;

                IsBusy = true;

                var file = (ADManagerFile)this.fileManager.SelectedItems[0];

                if (podService != null)
                {
                    switch (file.DriveProviderType)
                    {
                        case ADProviderType.OneDrive:
                            {
                                ServiceToken token = null;
                                try
                                {
                                    // A token failure is only logged; the presentation is still
                                    // requested with a null AccessToken.
                                    token = await O365Service.Default.GetTokenAsync(true);
                                }
                                catch (Exception ex)
                                {
                                    var logger = ServiceLocator.Default.Resolve<ILogger>();
                                    logger?.Error(ex);
                                }


                                var documentInfo = new DocumentInfo()
                                {
                                    DriveId = file.DriveId,
                                    Id = file.Id,
                                    AccessToken = token?.AccessToken
                                };

                                await podService.TryStartOneDrivePresentationAsync(documentInfo);
                            }
                            break;

                        // Google Drive needs only the file Id. A provider type matching neither
                        // case starts nothing, but the track pad still opens.
                        case ADProviderType.GoogleDrive:
                            {
                                var gFile = new GoogleDriveItem()
                                {
                                    Id = file.Id
                                };

                                await podService.TryStartGoogleDrivePresentationAsync(gFile);
                            }
                            break;
                    }
                }

                // Throws if the window was unloaded during the awaits; the catch logs it and skips
                // the track pad and close.
                this.liveCTS.Token.ThrowIfCancellationRequested();

                await OpenTrackPadAsync();
                this.TryClose();
            }
            catch (Exception ex)
            {
                var logger = ServiceLocator.Default.Resolve<ILogger>();
                logger?.Error(ex);
            }
            finally
            {
                IsBusy = false;
                // Re-enabled in every outcome, including the early return when closing.
                button.IsHitTestVisible = true;
            }
        }

        /// <summary>
        /// Follows the same steps as PresentButtonEx_Click, but asks the pod client for a
        /// collaboration session instead of a presentation.
        /// </summary>
        private async void CollaborateButtonEx_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as FrameworkElement;

            try
            {
                button.IsHitTestVisible = false;

                await Task.Delay(AppBase.ClickAnimationTime);

                if (isClosing)
                {
                    return;
                }

                this.PresentationModeCnt.Visibility = Visibility.Collapsed;
                this.FilePreviewImage.ImageUri = null;

                IsBusy = true;
                var file = (ADManagerFile)this.fileManager.SelectedItems[0];
                if (podService != null)
                {
                    switch (file.DriveProviderType)
                    {
                        case ADProviderType.OneDrive:
                            {
                                ServiceToken token = null;
                                try
                                {
                                    // As in the present handler, a failed token fetch is logged
                                    // and the request goes ahead without an access token.
                                    token = await O365Service.Default.GetTokenAsync(true);
                                }
                                catch (Exception ex)
                                {
                                    var logger = ServiceLocator.Default.Resolve<ILogger>();
                                    logger?.Error(ex);
                                }



                                var documentInfo = new DocumentInfo()
                                {
                                    DriveId = file.DriveId,
                                    Id = file.Id,
                                    AccessToken = token?.AccessToken
                                };

                                await podService.TryStartOneDriveCollaborationAsync(documentInfo);
                            }
                            break;

                        case ADProviderType.GoogleDrive:
                            {
                                var gFile = new GoogleDriveItem()
                                {
                                    Id = file.Id
                                };

                                await podService.TryStartGoogleDriveCollaborationAsync(gFile);
                            }
                            break;
                    }
                }

                // Stops here if the window was unloaded while the session request was pending, so
                // the track pad is not opened.
                this.liveCTS.Token.ThrowIfCancellationRequested();

                await OpenTrackPadAsync();
                this.TryClose();
            }
            catch (Exception ex)
            {
                var logger = ServiceLocator.Default.Resolve<ILogger>();
                logger?.Error(ex);
            }
            finally
            {
                IsBusy = false;
                button.IsHitTestVisible = true;
            }
        }

        /// <summary>
        /// Hides the preview panel and clears its image; the selection in the file manager is left
        /// unchanged.
        /// </summary>
        private void CancelButtonEx_Click(object sender, RoutedEventArgs e)
        {
            this.PresentationModeCnt.Visibility = Visibility.Collapsed;
            this.FilePreviewImage.ImageUri = null;
        }

        private async Task OpenTrackPadAsync()
        {
            // The track pad window opens at Input dispatcher priority before the
            // "SetDesktopMenuClosed" message is sent with true.
            await AppBase.Current.OpenWindowAsync<TrackPadWindow>(DispatcherPriority.Input);
            await Messenger.Default.NotifyAsync("SetDesktopMenuClosed", true);
        }

        /// <summary>
        /// A null item returns at once, and the finally block still clears IsBusy. The selection is
        /// replaced by this one item, so the present and collaborate handlers find it at index 0.
        /// </summary>
        private async Task TryOpenFileAsync(ADManagerItem item)
        {
            try
            {
                if (item == null)
                {
                    return;
                }

                IsBusy = true;

                fileManager.SelectedItems.Clear();
                fileManager.SelectedItems.Add(item);

                ADThumbnail thumbnail = null;
                // Provider types other than OneDrive and Google Drive leave thumbnail null, so the
                // preview is hidden.
                switch (item.DriveProviderType)
                {
                    case ADProviderType.OneDrive:
                        thumbnail = await O365Service.Default.TryGetThumbnailsAsync(item);
                        break;
                    case ADProviderType.GoogleDrive:
                        thumbnail = await GoogleDriveService.Default.TryGetThumbnailsAsync(item);
                        break;
                }

                if (thumbnail != null)
                {
                    this.FilePreviewImage.ImageUri = thumbnail.Url.ToUri();
                    // The image is shown only after its URI has finished loading, so an empty
                    // frame is not displayed.
                    await this.FilePreviewImage.WaitLoadUriAsync();
                    this.FilePreviewImage.Visibility = Visibility.Visible;
                }
                else
                {
                    this.FilePreviewImage.Visibility = Visibility.Collapsed;
                }

                IsBusy = false;
                // The mode panel appears even without a thumbnail. If an exception is thrown
                // earlier, it stays hidden and the error is only logged.
                this.PresentationModeCnt.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                var logger = ServiceLocator.Default.Resolve<ILogger>();
                logger?.Error(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
