/*
 * Runs a pop-up window for connecting to a pod. On load it starts a discovery pass that re-probes
 * saved favourites, then broadcasts a UDP request on each local subnet, probes every address that
 * replies over HTTP, and adds reachable pods to the bound PodUrls list. The user can also connect
 * with a PIN folded into a proximity-server URL, by typing a host or a query URL, by clicking a
 * listed pod, or by scanning a QR code with the webcam control. Favourites live in favoritesPods
 * and are written as JSON under the common application data folder after each change. findCTS
 * bounds one discovery pass and is replaced for each search, while liveCTS lasts as long as the
 * window and is passed to connection attempts; both are cancelled on unload.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Windows.Devices.Radios;
using WhiteboardBase;
using Path = System.IO.Path;

namespace ClientVelvevo
{
    public partial class ConnectToPodWindow2 : PopWindow, ISingleWindow
    {
        /// <summary>
        /// Registered read-only, so IsBusy can be set only through this key, which the private
        /// setter below uses; the metadata flags re-run measure, arrange and render whenever it
        /// flips.
        /// </summary>
        public static readonly DependencyPropertyKey IsBusyPropertyKey = DependencyProperty.RegisterReadOnly("IsBusy", typeof(bool), typeof(ConnectToPodWindow2), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty IsBusyProperty = IsBusyPropertyKey.DependencyProperty;
        /// <summary>
        /// Bound list of pods shown to the user; entries are matched against each other by
        /// ServerUrl, case-insensitively, before adding.
        /// </summary>
        public static readonly DependencyProperty PodUrlsProperty = DependencyProperty.Register("PodUrls", typeof(ObservableCollection<PodInfo>), typeof(ConnectToPodWindow2));

        public bool IsBusy
        {
            get => (bool)GetValue(IsBusyProperty);
            private set => SetValue(IsBusyPropertyKey, value);
        }
        public ObservableCollection<PodInfo> PodUrls { get => (ObservableCollection<PodInfo>)GetValue(PodUrlsProperty); set => SetValue(PodUrlsProperty, value); }

        /// <summary>
        /// Screen point the window is moved below on load; null keeps the default placement.
        /// </summary>
        private Point? callingPoint = null;
        /// <summary>
        /// Window-lifetime token for connect calls and the pod refresh in ConnectPodButton_Click;
        /// it is cancelled and disposed in OnUnloaded.
        /// </summary>
        private readonly CancellationTokenSource liveCTS = new CancellationTokenSource();
        /// <summary>
        /// One source per discovery pass; its cancellation also disposes the pass's UDP client and
        /// resets the status text.
        /// </summary>
        private CancellationTokenSource findCTS = null;
        /// <summary>
        /// Filled by the search pass with the list read from disk, or an empty list when there is
        /// no file or reading fails; the click handlers below read and change it.
        /// </summary>
        private List<PodInfo> favoritesPods = null;
        /// <summary>
        /// True while a discovery pass runs; handlers check it so they leave the searching status
        /// text alone.
        /// </summary>
        private bool searching = false;
        /// <summary>
        /// Cycles from 0 to maxCameraIndex; maxCameraIndex is set from the device count when the
        /// first frame arrives.
        /// </summary>
        private int cameraIndex = 0;
        private int maxCameraIndex = 0;

        public ConnectToPodWindow2()
        {
            // Assigned before InitializeComponent so the collection exists when the XAML bindings
            // attach and when later code calls PodUrls.Add.
            PodUrls = new ObservableCollection<PodInfo>();
            InitializeComponent();

            this.MakeDragging();
        }

        public ConnectToPodWindow2(Point callingPoint) : this()
        {
            this.callingPoint = callingPoint;
        }

        /// <summary>
        /// Discovery is started without awaiting, so the window is usable during the search, which
        /// can run for up to 60 seconds.
        /// </summary>
        protected override async void OnLoaded()
        {
            base.OnLoaded();
            SearchPodAsync().Forget(true);

            WhiteboardBase.TouchUtils.MousePointerDevice.RegisterEvents(MainGrid);

            if (callingPoint.HasValue)
            {
                MoveBelowCallingPoint(callingPoint.Value);
            }

            // isClosing is checked again after this await because the window can close while it
            // waits, and no webcam control should be built then.
            await Task.Delay(100);
            if (!ApplicationManager.Default.DisableWebCam)
            {
                if (isClosing) return;

                // FrameStarted sizes the camera area, decode start and end drive IsBusy, a decoded
                // QR closes the window, and decode errors go to the error panel.
                var webCamControl = new QrWebCamControl();
                webCamControl.FrameStarted += QrWebCamControl_FrameStarted;
                webCamControl.QrDecodedStarted += WebCam_QrDecodedStarted;
                webCamControl.QrDecodedCompleted += WebCam_QrDecodedCompleted;
                webCamControl.QrDecodedError += WebCam_QrDecodedError;

                CamViewer.Child = webCamControl;
            }

            PodPIN.Focus();
        }

        /// <summary>
        /// Cancelling findCTS fires the callbacks registered in SearchPodAsync: the UDP client is
        /// disposed, which ends the receive loop, and the status text is reset. Cancelling liveCTS
        /// aborts pending connect calls.
        /// </summary>
        protected override void OnUnloaded()
        {
            base.OnUnloaded();
            Messenger.Default.UnregisterAction(this);

            findCTS?.TryCancel();
            findCTS?.Dispose();
            findCTS = null;

            liveCTS?.TryCancel();
            liveCTS?.Dispose();
        }

        #region CallBacks
        private void QrWebCamControl_FrameStarted(object sender, Size size)
        {
            // Controls are touched only through Dispatcher.Invoke on the UI thread.
            Dispatcher.Invoke(() =>
            {
                QrWebCamControl webCam = sender as QrWebCamControl;
                maxCameraIndex = webCam.VideoDevices.Count - 1;

                // ImageUtils.TransformSize maps the frame size against a 330 by 330 box, and the
                // result sizes the container.
                Size frameSize = ImageUtils.TransformSize(size, new Size(330, 330), false);
                CamContainer.Width = frameSize.Width;
                CamContainer.Height = frameSize.Height;
                CamContainer.Visibility = Visibility.Visible;

                // The switch button is shown only when more than one video device exists, so that
                // maxCameraIndex is above 0.
                CameraSwitch.Visibility = maxCameraIndex > 0 ? Visibility.Visible : Visibility.Collapsed;
            });
        }

        private void WebCam_QrDecodedStarted(object sender, string e)
        {
            IsBusy = true;
        }

        private void WebCam_QrDecodedCompleted(object sender, QrType? e)
        {
            IsBusy = false;

            // A null QrType means nothing was recognised, and the window stays open; any value
            // closes it.
            if (e.HasValue)
            {
                this.TryClose();
            }
        }

        private void WebCam_QrDecodedError(object sender, System.Exception ex)
        {
            OnConnectionError(ex);
        }

        /// <summary>
        /// The camera index wraps around. With three devices maxCameraIndex is 2, so clicks step 0,
        /// 1, 2, 0. The button ignores hits during the click animation and is re-enabled in
        /// finally, even on an early return or an exception.
        /// </summary>
        private async void CameraSwitch_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement button = sender as FrameworkElement;

            try
            {
                QrWebCamControl webCam = CamContainer.FindRecursiveChild<QrWebCamControl>(null, 1000);
                button.IsHitTestVisible = false;

                await Task.Delay(AppBase.ClickAnimationTime);
                if (isClosing) return;

                if (cameraIndex == maxCameraIndex)
                {
                    cameraIndex = 0;
                }
                else
                {
                    cameraIndex++;
                }

                webCam?.SetCameraIndex(cameraIndex);
            }
            catch { }
            finally { button.IsHitTestVisible = true; }
        }

        protected override void OnSizeChanged(SizeChangedEventArgs e)
        {
            base.OnSizeChanged(e);

            // Skipped before load and while the mouse is captured, so resizing does not fight a
            // drag.
            if (!IsLoaded) return;
            else if (IsMouseCaptured) return;

            // Keeps the window centred horizontally. For example, if the width grows from 400 to
            // 500, Left moves 50 to the left.
            Left -= (e.NewSize.Width - e.PreviousSize.Width) / 2;
        }

        private void ButtonCloseError_Click(object sender, RoutedEventArgs e)
        {
            // Hides and empties the error panel.
            errorMessage.Text = string.Empty;
            errorGrid.Visibility = Visibility.Collapsed;
        }

        //methods
        private void OnConnectionError(System.Exception ex)
        {
            // A ServiceException with code "A602" shows the Bluetooth-hardware-not-found text, and
            // every other exception shows the generic unable-to-connect text. Tag is cleared here,
            // while the Bluetooth checks in ConnectPodButton_Click store the pod's ServerUrl in
            // it.
            errorType.Text = LanguageDictionary.Default.GetValue("LoggerInfo");

            errorGrid.Visibility = Visibility.Visible;
            errorCloseButton.Tag = null;

            if (ex is ServiceException serviceException && serviceException.ErrorCode == "A602")
            {
                errorMessage.Text = LanguageDictionary.Default.GetValue("ProximityBtHardwareNotFound");
            }
            else
            {
                errorMessage.Text = LanguageDictionary.Default.GetValue("CalendarUnable2Connect");
            }
        }

        /// <summary>
        /// The pod comes from the clicked item's DataContext. Bluetooth prerequisites are checked
        /// first, a pod with a query-string ServerUrl is re-probed, and a failed connect is
        /// rethrown so the catch shows the error panel.
        /// </summary>
        private async void ConnectPodButton_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement button = sender as FrameworkElement;

            try
            {
                button.IsHitTestVisible = false;

                await Task.Delay(AppBase.ClickAnimationTime);
                if (isClosing) return;

                PodInfo pod = button?.DataContext as PodInfo;

                // A null pod counts as not needing Bluetooth proximity.
                if (pod?.BleProximityEnabled ?? false)
                {
                    Radio radio = await BluetoothAdvertisementService.Default.GetBluetoothHardwareAsync();
                    // A missing radio and a radio that is not on each show their own message and
                    // return before IsBusy is set or any connection is tried.
                    if (radio is null)
                    {
                        errorType.Text = LanguageDictionary.Default.GetValue("LoggerInfo");
                        errorMessage.Text = LanguageDictionary.Default.GetValue("ProximityBtHardwareNotFound");

                        errorGrid.Visibility = Visibility.Visible;
                        errorCloseButton.Tag = pod?.ServerUrl;
                        return;
                    }
                    else if (radio.State != RadioState.On)
                    {
                        errorType.Text = LanguageDictionary.Default.GetValue("LoggerInfo");
                        errorMessage.Text = LanguageDictionary.Default.GetValue("ProximityBtRadioOff");

                        errorGrid.Visibility = Visibility.Visible;
                        errorCloseButton.Tag = pod?.ServerUrl;
                        return;
                    }
                }


                IsBusy = true;
                // The pod is refreshed through its InternalUrl. If the probe fails it returns
                // null, and pod?.ServerUrl then hands null to the connect call.
                if (pod?.ServerUrl?.Contains("?") ?? false)
                {
                    pod = await TryCheckPodAvailability(pod.InternalUrl, liveCTS.Token);
                }

                System.Exception exception = null;
                // The callback captures the failure so the else branch can rethrow it; "Pod not
                // found" is used only when no exception was reported.
                if (await AppBase.Current.TryConnectToPodAsync(pod?.ServerUrl, liveCTS.Token, ex => exception = ex))
                {
                    this.TryClose();
                }
                else
                {
                    throw exception ?? new System.Exception("Pod not found");
                }
            }
            catch (System.Exception ex)
            {
                OnConnectionError(ex);
            }
            finally
            {
                IsBusy = false;
                button.IsHitTestVisible = true;
            }
        }

        //pod search
        private async Task SearchPodAsync()
        {
            // A previous pass is cancelled and replaced. The new pass is capped at 60 seconds and
            // lasts until that cap, an unload, or an error, because the receive loop stops only on
            // cancellation or a throw from Receive.
            findCTS?.TryCancel();
            findCTS?.Dispose();
            findCTS = new CancellationTokenSource();
            findCTS.CancelAfter(TimeSpan.FromSeconds(60));

            CancellationToken cancelToken = findCTS.Token;

            try
            {
                // The UI context is captured here so pods found on the pool thread can be posted
                // back before they touch PodUrls.
                var context = SynchronizationContext.Current;

                searching = true;
                FindProgress.Text = LanguageDictionary.Default.GetValue("GlobalSearching");
                Loader.Visibility = Visibility.Visible;

                // Passing true runs this callback on the captured UI context, so a timeout or
                // unload resets the status and loader there. The finally below skips its own reset
                // when the token is cancelled.
                cancelToken.Register(() =>
                {
                    searching = false;

                    FindProgress.Text = PodUrls?.Count > 0 ? "" : LanguageDictionary.Default.GetValue("NoPodFound");
                    Loader.Visibility = Visibility.Collapsed;
                }, true);


                favoritesPods = await TryLoadPodsFavorites();

                // Each saved favourite is re-queried so its listing shows live data; an
                // unreachable one keeps its stored entry, but only reachable ones are shown, and
                // entries without an InternalUrl are dropped from the saved list. The probes walk a
                // copy and replace entries in place, so favourites the user stars, unstars or adds
                // meanwhile stay as the user left them.
                if (favoritesPods?.Count > 0)
                {
                    foreach (var pod in favoritesPods.ToList())
                    {
                        if (!string.IsNullOrEmpty(pod.InternalUrl))
                        {
                            PodInfo p = await TryCheckPodAvailability(pod.InternalUrl, cancelToken);
                            int index = favoritesPods.IndexOf(pod);
                            if (p != null && index >= 0)
                            {
                                p.IsFavorite = true;
                                favoritesPods[index] = p;
                                PodUrls.Add(p);
                            }
                        }
                        else favoritesPods.Remove(pod);
                    }

                    // Persists the refreshed entries and the removal of entries without an
                    // InternalUrl.
                    SaveFavoritesPods(this.favoritesPods).Forget(true);
                }

                // The same udpPort is used both for the local bind and as the broadcast
                // destination, so replies arrive on the bound socket.
                byte[] sendbuf = Encoding.ASCII.GetBytes("GetServiceUrl");
                int udpPort = 8035;
                IPEndPoint from = new IPEndPoint(0, 0);
                // Used below to skip a pod whose UserJoined has a different UniqueId. Pods with no
                // joined user, or joined under this id, are listed.
                string userUniqueId = UHWIDEngine.UID;
                Task receiveTask = null;

                UdpClient udpClient = null;
                try
                {
                    udpClient = new UdpClient();
                    udpClient.EnableBroadcast = true;
                    udpClient.Client.Bind(new IPEndPoint(IPAddress.Parse(NetworkUtils.GetLocalIp()), udpPort));
                    // Disposing the client on cancellation makes the blocking Receive throw. The
                    // receive task swallows that, the loop ends, and the await on receiveTask
                    // completes.
                    cancelToken.Register(() =>
                    {
                        udpClient?.Dispose();
                        udpClient = null;
                    });

                    // Runs on a pool thread because Receive blocks. Each reply is reduced with
                    // RightToLast on a comma and must parse as an IP address to be probed.
                    receiveTask = Task.Run(() =>
                    {
                        try
                        {
                            while (!cancelToken.IsCancellationRequested)
                            {
                                byte[] recvBuffer = udpClient.Receive(ref from);
                                string data = Encoding.ASCII.GetString(recvBuffer);

                                if (string.IsNullOrEmpty(data))
                                    continue;

                                IPAddress ip;
                                if (IPAddress.TryParse(data.RightToLast(",", false), out ip))
                                {
                                    PodInfo podInfo = TryCheckPodAvailability("http://" + ip + ":8034", cancelToken).Result;
                                    if (podInfo != null)
                                    {
                                        if (podInfo.UserJoined != null && !string.Equals(userUniqueId, podInfo.UserJoined?.UniqueId, StringComparison.OrdinalIgnoreCase))
                                            continue;

                                        // Adds the pod on the UI thread; posts that arrive after
                                        // cancellation are dropped, and a ServerUrl already
                                        // listed, for example as a favourite, is not added again.
                                        context?.Post(d =>
                                        {
                                            if (cancelToken.IsCancellationRequested)
                                                return;

                                            if (!PodUrls.Any(p => string.Equals(p.ServerUrl, podInfo.ServerUrl, StringComparison.OrdinalIgnoreCase)))
                                                PodUrls.Add(podInfo);
                                        }, null);
                                    }
                                }
                            }
                        }
                        catch (System.Exception)
                        {
                            /* Only for cancelation exception */
                        }
                    });


                    List<string> subnetList = GetLocalSubnet();
                    if (subnetList.Count > 0)
                    {
                        foreach (var subnet in subnetList)
                        {
                            udpClient.Send(sendbuf, sendbuf.Length, subnet + ".255", udpPort);
                        }
                    }

                    else udpClient.Send(sendbuf, sendbuf.Length, "255.255.255.255", udpPort);


                    // Keeps the pass open until the receive loop ends.
                    await receiveTask;
                }
                finally
                {
                    udpClient?.Dispose();
                    udpClient = null;
                }
            }
            catch (System.Exception) { }
            finally
            {
                // Covers passes that end without cancellation, such as a bind or send error, where
                // the registered reset never runs.
                if (!cancelToken.IsCancellationRequested)
                {
                    searching = false;
                    FindProgress.Text = PodUrls.Count > 0 ? "" : LanguageDictionary.Default.GetValue("NoPodFound");
                    Loader.Visibility = Visibility.Collapsed;
                }
            }
        }

        private List<string> GetLocalSubnet()
        {
            List<string> subnetList = new List<string>();

            try
            {
                foreach (var network in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (network.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up)
                        continue;

                    foreach (var gateway in network.GetIPProperties().GatewayAddresses)
                    {
                        if (gateway.Address.ToString() == "0.0.0.0" || !gateway.Address.ToString().Contains("."))
                            continue;

                        subnetList.Add(gateway.Address.ToString().Remove(gateway.Address.ToString().LastIndexOf('.')));
                    }
                }

            }
            catch (System.Exception) { }

            return subnetList;
        }

        /// <summary>
        /// Returns null for an already cancelled token, an empty url, or any failure, including a
        /// timeout, a non-success status or a bad body. Only the part of the url that LeftToFirst
        /// keeps before "?" is requested. The url as passed, query included, is stored in
        /// InternalUrl for later refreshes.
        /// </summary>
        private async Task<PodInfo> TryCheckPodAvailability(string url, CancellationToken token)
        {
            if (token.IsCancellationRequested)
                return null;

            if (string.IsNullOrEmpty(url))
                return null;

            HttpClient httpClient = null;
            CancellationTokenSource cts = new CancellationTokenSource();
            try
            {
                string requestUrl = url.LeftToFirst("?", false);

                // Each probe gets its own 10-second limit.
                cts.CancelAfter(TimeSpan.FromSeconds(10));
                // The outer token is linked so that ending the search also aborts probes in
                // flight.
                token.Register(() => cts?.TryCancel());
                CancellationToken cancellationToken = cts.Token;

                httpClient = new HttpClient();
                HttpResponseMessage response = await httpClient.GetAsync(requestUrl.TrimEnd('/') + "/api/pod", cancellationToken);

                response.EnsureSuccessStatusCode();
                PodInfo podInfo = await response.Content.ReadAsAsync<PodInfo>();

                podInfo.InternalUrl = url;
                return podInfo;
            }
            catch { }
            finally
            {
                cts?.TryCancel();
                cts?.Dispose();
                cts = null;

                httpClient?.Dispose();
                httpClient = null;
            }

            return null;
        }

        private async Task<List<PodInfo>> TryLoadPodsFavorites()
        {
            try
            {
                string path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                // Same path that SaveFavoritesPods writes to: CommonApplicationData, then the app
                // name, then pod_list.json.
                string filePath = path + @"\" + AppBase.Current.OwnerCustomizations.AppName + @"\pod_list.json";

                if (File.Exists(filePath))
                {
                    // The file is read on a pool thread; a missing file or any exception falls
                    // through to an empty list.
                    return await Task.Run(() => FileUtils.ReadFrom<List<PodInfo>>(filePath));
                }
            }
            catch { }

            return new List<PodInfo>();
        }

        //manage by url
        private async void TogglePodManualDataGrid_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement button = sender as FrameworkElement;

            try
            {
                // Showing the manual-entry panel hides the add button and focuses the entry box;
                // hiding it clears the typed text and puts focus back on the PIN box.
                button.IsHitTestVisible = false;

                await Task.Delay(AppBase.ClickAnimationTime);

                if (PodManualDataGrid.Visibility == Visibility.Collapsed)
                {
                    PodManualDataGrid.Visibility = Visibility.Visible;
                    AddPodManualButton.Visibility = Visibility.Collapsed;

                    PodManualData.Focus();
                }
                else
                {
                    PodManualDataGrid.Visibility = Visibility.Collapsed;
                    AddPodManualButton.Visibility = Visibility.Visible;

                    PodManualData.Text = string.Empty;
                    PodPIN.Focus();
                }
            }
            catch (System.Exception) { }
            finally
            {
                button.IsHitTestVisible = true;
            }
        }

        /// <summary>
        /// An empty PIN just closes the manual-entry panel; a failed connect shows the error panel.
        /// </summary>
        private async void ConnectWithPin_Click(object sender, RoutedEventArgs e)
        {
            string pin = PodPIN.Text.Trim();

            try
            {
                if (!string.IsNullOrEmpty(pin))
                {
                    IsBusy = true;

                    // The PIN is sent as a query value, for example pin ABC gives
                    // "{ProximityServerUrl}?s=r3&k=ABC&t=" followed by the ClientType as an
                    // integer.
                    pin = $"{AppBase.Current.OwnerCustomizations.ProximityServerUrl}?s=r3&k={pin}&t={(int)AppBase.Current.OwnerCustomizations.ClientType}";

                    if (await AppBase.Current.TryConnectToPodAsync(pin, liveCTS.Token, OnConnectionError))
                    {
                        Close();
                    }
                    else
                    {
                        throw new System.Exception("Pod not found");
                    }
                }
                else
                {
                    PodManualDataGrid.Visibility = Visibility.Collapsed;
                    AddPodManualButton.Visibility = Visibility.Visible;
                }
            }
            catch (System.Exception ex)
            {
                OnConnectionError(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Text with a non-empty query string is treated as a full connection URL. Anything else is
        /// taken as a host and probed on port 8034, and a reachable pod is marked favourite, listed
        /// and saved.
        /// </summary>
        private async void AddPod_Click(object sender, RoutedEventArgs e)
        {
            string url = PodManualData.Text.Trim();

            try
            {
                if (!string.IsNullOrEmpty(url))
                {
                    IsBusy = true;
                    string queryString = url?.Contains("?") == true ? url.RightToLast("?", true) : null;

                    if (!string.IsNullOrEmpty(queryString))
                    {
                        if (await AppBase.Current.TryConnectToPodAsync(url, liveCTS.Token, OnConnectionError))
                        {
                            Close();
                        }
                        else
                        {
                            throw new System.Exception("Pod not found");
                        }
                        return;
                    }

                    // CancellationToken.None leaves the probe bounded only by its own 10-second
                    // limit.
                    PodInfo podInfo = await TryCheckPodAvailability("http://" + url + ":8034", CancellationToken.None);
                    if (podInfo != null)
                    {
                        podInfo.IsFavorite = true;

                        if (!PodUrls.Any(p => string.Equals(p.ServerUrl, podInfo.ServerUrl, StringComparison.OrdinalIgnoreCase)))
                            PodUrls.Add(podInfo);

                        // The favourites list is saved only when the pod is new to it, matched by
                        // ServerUrl.
                        if (!favoritesPods.Any(p => string.Equals(p.ServerUrl, podInfo.ServerUrl, StringComparison.OrdinalIgnoreCase)))
                        {
                            favoritesPods.Add(podInfo);
                            SaveFavoritesPods(favoritesPods).Forget(false);
                        }

                        // Clears a stale "no pod found" text when no search is writing the status.
                        if (!searching)
                            FindProgress.Text = string.Empty;

                        return;
                    }
                    else throw new System.Exception("Pod not found");
                }
                else
                {
                    PodManualDataGrid.Visibility = Visibility.Collapsed;
                    AddPodManualButton.Visibility = Visibility.Visible;
                }
            }
            catch (System.Exception ex)
            {
                OnConnectionError(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Toggles a pod's favourite status by ServerUrl. Removing takes the pod off the visible
        /// list and drops every favourite with that ServerUrl; adding marks it favourite and keeps
        /// it listed. Both cases save the list.
        /// </summary>
        private void RemoveOrAddPod_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement button = sender as FrameworkElement;

            if (button.DataContext is PodInfo pod)
            {
                if (favoritesPods.Any(p => string.Equals(p.ServerUrl, pod.ServerUrl, StringComparison.OrdinalIgnoreCase)))
                {
                    PodUrls.Remove(pod);

                    if (favoritesPods.RemoveAll(p => string.Equals(p.ServerUrl, pod.ServerUrl, StringComparison.OrdinalIgnoreCase)) > 0)
                        SaveFavoritesPods(favoritesPods).Forget(true);

                    // Shows "no pod found" when the removal left the list empty and no search is
                    // running.
                    if (!searching)
                        FindProgress.Text = PodUrls.Count > 0 ? "" : LanguageDictionary.Default.GetValue("NoPodFound");
                }
                else
                {
                    pod.IsFavorite = true;
                    favoritesPods.Add(pod);
                    SaveFavoritesPods(favoritesPods).Forget(true);
                }
            }
        }

        /// <summary>
        /// Writes the given list on a pool thread to the file TryLoadPodsFavorites reads; write
        /// errors are swallowed.
        /// </summary>
        private async Task SaveFavoritesPods(List<PodInfo> list)
        {
            try
            {
                string path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string filePath = path + @"\" + AppBase.Current.OwnerCustomizations.AppName + @"\pod_list.json";

                await Task.Run(() => FileUtils.WriteTo(filePath, list));
            }
            catch { }
        }

        private void PodPIN_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBoxEx textBox = sender as TextBoxEx;

            // Reformats only when characters were added, so deleting never triggers reformatting.
            if (e.Changes.FirstOrDefault()?.AddedLength > 0)
            {
                int caretIndex = textBox.CaretIndex;
                bool isTextEndsPosition = caretIndex == textBox.Text.Length;

                textBox.Text = textBox.Text.FormatToSerialString(3, "-", 7);
                // A caret that was at the end moves to the new end, since formatting can change
                // the length; otherwise it keeps its old index.
                textBox.CaretIndex = isTextEndsPosition ? textBox.Text.Length : caretIndex;
            }
        }
        #endregion
    }
}
