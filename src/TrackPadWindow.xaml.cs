/*
 * Turns local mouse, touch and keyboard input into remote input sent through an IPodClient, and
 * mirrors the client's volume, mute, presentation and session state into the window's controls.
 * OnLoaded resolves the client and starts TryUpdateUIAsync. That method reads the initial state,
 * sizes the desktop area from the remote resolution, wires the input handlers and only then
 * subscribes to pushed changes. Mouse moves over the tracker are sent as absolute remote
 * coordinates, one-finger drags as relative moves, multi-finger drags as scrolls, and touch taps
 * as left clicks. OnUnloaded cancels liveCTS, which TryUpdateUIAsync checks before it subscribes,
 * and then removes the event handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using WhiteboardBase;
using WhiteboardBase.TouchUtils;

using Point = System.Windows.Point;

namespace ClientVelvevo
{
    public partial class TrackPadWindow : BaseWindow
    {
        /// <summary>
        /// Set once in OnLoaded. Every Try* helper checks it for null, so any call made before
        /// loading, or after a failed resolve, does nothing.
        /// </summary>
        private IPodClient podService;
        /// <summary>
        /// Only its cancellation flag is used. OnUnloaded cancels it so that a TryUpdateUIAsync
        /// still awaiting its initial reads does not subscribe to client events after the window
        /// has gone.
        /// </summary>
        private readonly CancellationTokenSource liveCTS;
        /// <summary>
        /// Remote desktop resolution in pixels, taken from TryGetScreenSizeAsync. It stays 0x0
        /// until TryUpdateUIAsync sets it, and that happens before the move handlers that divide by
        /// it are attached.
        /// </summary>
        private Size desktopSize;
        /// <summary>
        /// Last absolute position sent, in remote desktop pixels.
        /// </summary>
        private Point lastSendPosition;

        /// <summary>
        /// These flags track the button handlers below. DesktopArea_ManipulationDelta reads them so
        /// that a one-finger drag made while a button is held is sent as a pressed drag.
        /// </summary>
        private bool isButtonMouseLeftDown;
        private bool isButtonMouseRightDown;

        public TrackPadWindow() : base(true)
        {
            // Created before InitializeComponent so the readonly field exists for both OnLoaded
            // and OnUnloaded.
            liveCTS = new CancellationTokenSource();

            InitializeComponent();
        }

        protected override void OnLoaded()
        {
            base.OnLoaded();

            // With no registered client the window cannot do anything, so it closes straight away.
            podService = ServiceLocator.Default.Resolve<IPodClient>();

            if (podService == null)
            {
                Dispatcher.Invoke(() => MyWindow.TryClose());
                // Returning here skips every subscription and TryUpdateUIAsync, so OnUnloaded
                // later finds podService null.
                return;
            }

            // Removing before adding keeps a second OnLoaded from attaching the connection handler
            // twice.
            podService.IsConnectedChanged -= PodService_IsConnectedChanged;
            podService.IsConnectedChanged += PodService_IsConnectedChanged;

            MaximizeToMainScreen();

            // Paired with the false sent in OnUnloaded, so the menu flag is set only while this
            // window is loaded.
            Messenger.Default.NotifyAsync("SetDesktopMenuClosed", true);

            // Not awaited, so OnLoaded returns while the remote reads run. TryUpdateUIAsync
            // catches and logs its own exceptions.
            TryUpdateUIAsync();
        }

        protected override void OnUnloaded()
        {
            // Cancelling comes before anything else so that a pending TryUpdateUIAsync sees the
            // request at its subscription checks.
            liveCTS?.TryCancel();

            liveCTS?.Dispose();

            if (podService != null)
            {
                podService.IsConnectedChanged -= PodService_IsConnectedChanged;
                podService.VolumeChanged -= PodService_VolumeChanged;
                podService.MicrophoneMutedChanged -= PodService_MicrophoneMutedChanged;
                podService.VolumeMutedChanged -= PodService_VolumeMutedChanged;
                podService.DocumentPresentationChanged -= PodService_DocumentPresentationChanged;
                podService.SessionStateChanged -= PodService_SessionStateChanged;
            }

            Messenger.Default.NotifyAsync("SetDesktopMenuClosed", false);
        }

        /// <summary>
        /// Handles MouseMove on MouseTracker and TouchMove/TouchDown/TouchUp on DesktopArea. Input
        /// is skipped when the primary pointer is touch or more than one touch is over the area,
        /// which leaves those to the manipulation and tap handlers. The position is scaled by the
        /// smaller of the two remote-to-local ratios. For example, with a 1920x1080 desktop and a
        /// 960x540 area the scale is 2, so a point at (100,50) is sent as (200,100).
        /// </summary>
        private async void DesktopArea_InputMove(object sender, InputEventArgs e)
        {
            try
            {
                if (!(PointerHandler.CurrentPrimaryInContactPointerEventArgs?.PointerType == PointerType.Touch ||
                    DesktopArea.TouchesOver?.Count() > 1))
                {
                    Point pos = e.GetPosition(DesktopArea);
                    double scale = Math.Min(this.desktopSize.Width / DesktopArea.RenderSize.Width, this.desktopSize.Height / DesktopArea.RenderSize.Height);
                    lastSendPosition = new Point(pos.X * scale, pos.Y * scale);
                    // Button state is read from the physical mouse rather than from the event,
                    // because touch events carry no button state.
                    bool leftPressingDown = Mouse.PrimaryDevice.LeftButton == MouseButtonState.Pressed;
                    bool rightPressingDown = Mouse.PrimaryDevice.RightButton == MouseButtonState.Pressed;
                    MouseArgs mouseArgs = new MouseArgs
                    {
                        X = lastSendPosition.X,
                        Y = lastSendPosition.Y,
                        IsDown = leftPressingDown || rightPressingDown,
                        IsRight = rightPressingDown
                    };

                    await TrySendAbsoluteMouseAsync(mouseArgs);

                    // Capturing while a button is down keeps MouseMove arriving when a drag leaves
                    // the area, so the remote drag continues. Capture is released on the first
                    // move with no button pressed.
                    if (mouseArgs.IsDown)
                    {
                        if (!DesktopArea.IsMouseCaptured)
                            DesktopArea.CaptureMouse();
                    }
                    else
                    {
                        if (DesktopArea.IsMouseCaptured)
                            DesktopArea.ReleaseMouseCapture();
                    }
                }
            }
            catch (Exception ex)
            {
                // An async void handler must not let an exception escape, so failures are only
                // logged.
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            }
        }

        /// <summary>
        /// Only the sign of Delta matters: any positive value sends 5 and anything else sends -5.
        /// For example, 120 sends 5, while -120 or 0 sends -5.
        /// </summary>
        private async void DesktopArea_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            MouseScrollArgs mouseArgs = new MouseScrollArgs { Y = e.Delta > 0 ? 5 : -5 };
            await TrySendMouseScrollAsync(mouseArgs);
        }

        private void PodService_IsConnectedChanged(object sender, ParamEventArgs<bool> e)
        {
            // A lost connection closes the window, and OnUnloaded then does the cleanup.
            if (!e.Parameter) this.TryClose();
        }

        private void PodService_DocumentPresentationChanged(object sender, ParamEventArgs<PresentationQuery> e)
        {
            TryUpdatePresentationUI(e.Parameter);
        }

        private void PodService_SessionStateChanged(object sender, ParamEventArgs<string> e)
        {
            TryUpdateSessionUI(e.Parameter);
        }

        /// <summary>
        /// Two TryUpdateVolumeUI overloads are in play: this float one moves the slider, and the
        /// bool one used for VolumeMutedChanged shows or hides the mute icon.
        /// </summary>
        private void PodService_VolumeChanged(object sender, ParamEventArgs<float> e)
        {
            TryUpdateVolumeUI(e.Parameter);
        }

        private void PodService_MicrophoneMutedChanged(object sender, ParamEventArgs<bool> e)
        {
            TryUpdateMicrophoneUI(e.Parameter);
        }

        private void PodService_VolumeMutedChanged(object sender, ParamEventArgs<bool> e)
        {
            TryUpdateVolumeUI(e.Parameter);
        }

        /// <summary>
        /// Every toolbar handler follows this pattern: hit testing is turned off while the remote
        /// call runs so repeated clicks cannot start overlapping calls, and finally turns it back
        /// on even when the call throws.
        /// </summary>
        private async void CancelButtonEx_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as FrameworkElement;
            try
            {
                button.IsHitTestVisible = false;
                await TryClosePresentationAsync();
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            }
            finally
            {
                button.IsHitTestVisible = true;
            }
        }

        private async void FocusButtonEx_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as FrameworkElement;
            try
            {
                button.IsHitTestVisible = false;
                await TryFocusPresentationAsync();
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            }
            finally
            {
                button.IsHitTestVisible = true;
            }
        }

        private async void RightArrowButtonEx_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as FrameworkElement;
            try
            {
                button.IsHitTestVisible = false;
                await TrySendRightArrowAsync();
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            }
            finally
            {
                button.IsHitTestVisible = true;
            }
        }

        private async void LeftArrowButtonEx_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as FrameworkElement;
            try
            {
                button.IsHitTestVisible = false;
                await TrySendLeftArrowAsync();
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            }
            finally
            {
                button.IsHitTestVisible = true;
            }
        }

        private async void ExitButtonEx_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as FrameworkElement;
            try
            {
                button.IsHitTestVisible = false;
                await TryEndSessionAsync();
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            }
            finally
            {
                button.IsHitTestVisible = true;
            }
        }

        /// <summary>
        /// Sends typed text together with the current Alt/Ctrl/Shift state. The excluded control
        /// characters come through PreviewKeyDown as raw keys instead, so skipping them here avoids
        /// sending them twice.
        /// </summary>
        private async void TrackPadWindow_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Exclude special keys handled in KeyDown event
            if (e.Text == "\r" || e.Text == "\n" || e.Text == "\t" || e.Text == "\b") return;

            KeyArgs keyArgs = new KeyArgs
            {
                Input = e.Text,
                Alt = Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt),
                Ctrl = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl),
                Shift = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)
            };

            await TrySendKeyAsync(keyArgs);
        }

        private async void TrackPadWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Only these navigation and editing keys are sent from here. Any other key is ignored
            // by this handler and reaches the remote side only if it produces text for
            // PreviewTextInput.
            if (e.Key == Key.Tab
                || e.Key == Key.Home
                || e.Key == Key.End
                || e.Key == Key.Up
                || e.Key == Key.Down
                || e.Key == Key.Left
                || e.Key == Key.Right
                || e.Key == Key.Return
                || e.Key == Key.Back
                || e.Key == Key.Cancel
                || e.Key == Key.Delete
                || e.Key == Key.Insert
                || e.Key == Key.Prior
                || e.Key == Key.Next)
            {
                // The WPF key is turned into its Win32 virtual-key number and sent as a decimal
                // string with IsRawKey set. The arrow buttons further down use the same format.
                string input = KeyInterop.VirtualKeyFromKey(e.Key).ToString();
                KeyArgs keyArgs = new KeyArgs
                {
                    Input = input,
                    IsRawKey = true,
                    Alt = Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt),
                    Ctrl = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl),
                    Shift = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)
                };

                await TrySendKeyAsync(keyArgs);
            }
        }

        /// <summary>
        /// The four button handlers send a press or release with no coordinates and update the
        /// flags read by DesktopArea_ManipulationDelta. The send is not awaited, so the flag
        /// changes at once.
        /// </summary>
        private void ButtonEx_MouseRightButtonDown(object sender, InputEventArgs e)
        {
            MouseArgs mouseArgs = new MouseArgs { IsDown = true, IsRight = true };
            TrySendMouseAsync(mouseArgs);

            isButtonMouseRightDown = true;
        }

        private void ButtonEx_MouseRightButtonUp(object sender, InputEventArgs e)
        {
            MouseArgs mouseArgs = new MouseArgs { IsDown = false, IsRight = true };
            TrySendMouseAsync(mouseArgs);

            isButtonMouseRightDown = false;
        }

        private void ButtonEx_MouseLeftButtonDown(object sender, InputEventArgs e)
        {
            MouseArgs mouseArgs = new MouseArgs { IsDown = true, IsRight = false };
            TrySendMouseAsync(mouseArgs);

            isButtonMouseLeftDown = true;
        }

        private void ButtonEx_MouseLeftButtonUp(object sender, InputEventArgs e)
        {
            MouseArgs mouseArgs = new MouseArgs { IsDown = false, IsRight = false };
            TrySendMouseAsync(mouseArgs);

            isButtonMouseLeftDown = false;
        }

        /// <summary>
        /// Only taps from a touch device become a click: a left press, a 50 ms pause, then a
        /// release using the same args object with IsDown flipped. Mouse taps are ignored here
        /// because DesktopArea_InputMove already sends mouse button state.
        /// </summary>
        private async void DesktopArea_Tap(object sender, ParamRoutedEventArgs<object> e)
        {
            List<TapPoint> taps = e.Parameter as List<TapPoint>;

            if (taps?.Count > 0)
            {
                MousePointerDevice mouseDevice = taps[0].InputSource.Device as MousePointerDevice;
                if (mouseDevice?.PointerType == PointerType.Touch)
                {
                    try
                    {
                        MouseArgs mouseArgs = new MouseArgs { IsDown = true, IsRight = false };
                        await TrySendMouseAsync(mouseArgs);

                        await Task.Delay(50);

                        mouseArgs.IsDown = false;
                        await TrySendMouseAsync(mouseArgs);
                    }
                    catch (Exception ex)
                    {
                        ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
                    }
                }
            }
        }

        private void CopyButtonEx_Click(object sender, RoutedEventArgs e)
        {
            // Tag holds the document URL stored by TryUpdatePresentationUI. When there is no URL,
            // nothing is copied and no prompt is shown.
            if (CopyButton.Tag != null)
            {
                Clipboard.SetText(CopyButton.Tag.ToString());
                PromptDialog.ShowSuccess(this, LanguageDictionary.Default.GetValue("ShareMeetingCopied"));
            }
        }

        private void PresentButtonEx_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the other buttons, this one does not go through podService. It sends the key
            // combination of K with the left Windows key as a modifier via InputInteractor.
            InputInteractor.SendKeyCode(KeyInterop.VirtualKeyFromKey(Key.K),
                new List<int>
                {
                    KeyInterop.VirtualKeyFromKey(Key.LWin)
                });
        }

        private async void ShowPodButtonEx_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as FrameworkElement;
            try
            {
                button.IsHitTestVisible = false;
                await TryShowPodAsync();
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            }
            finally
            {
                button.IsHitTestVisible = true;
            }
        }

        private async void TaskSwitcherButtonEx_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as FrameworkElement;
            try
            {
                button.IsHitTestVisible = false;
                await TryFireTaskSwitcherAsync();
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            }
            finally
            {
                button.IsHitTestVisible = true;
            }
        }

        /// <summary>
        /// One manipulator gives a relative move of the translation divided by a fifth of
        /// MainGrid's width. For example, with a width of 1000 the scale is 200, so a 50-unit move
        /// sends 0.25. Two or more manipulators give a scroll of the translation divided by 3 and
        /// truncated toward zero, so 10 sends 3 and -2 sends 0. Marking the event handled stops it
        /// from bubbling.
        /// </summary>
        private void DesktopArea_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            if(e.Manipulators.Count() == 1)
            {
                double scale = this.MainGrid.ActualWidth / 5;

                MouseArgs mouseArgs = new MouseArgs
                {
                    X = e.DeltaManipulation.Translation.X / scale,
                    Y = e.DeltaManipulation.Translation.Y / scale,
                    IsDown = this.isButtonMouseLeftDown || this.isButtonMouseRightDown,
                    IsRight = this.isButtonMouseRightDown
                };
                

                TrySendMouseAsync(mouseArgs);
            }
            else
            {
                int scale = 3;

                MouseScrollArgs mouseArgs = new MouseScrollArgs
                {
                    X = (int)(e.DeltaManipulation.Translation.X / scale),
                    Y = (int)(e.DeltaManipulation.Translation.Y / scale)
                };

                TrySendMouseScrollAsync(mouseArgs);
            }

            e.Handled = true;
        }

        /// <summary>
        /// Single-touch is enabled so that one finger drives the pointer. Translations are measured
        /// against MainGrid. Scale is allowed, but the delta handler reads only translation.
        /// </summary>
        private void DesktopArea_ManipulationStarting(object sender, ManipulationStartingEventArgs e)
        {
            e.IsSingleTouchEnabled = true;
            e.Mode = ManipulationModes.TranslateX | ManipulationModes.TranslateY | ManipulationModes.Scale;

            e.ManipulationContainer = MainGrid;

            // When a mouse is among the pointers over the area the manipulation is cancelled, so
            // mouse input stays on the absolute path in DesktopArea_InputMove.
            if (DesktopArea.TouchesOver.Any(d => (d as MousePointerDevice)?.PointerType == PointerType.Mouse))
            {
                e.Cancel();
            }

            e.Handled = true;
        }

        private async void MicrophoneButtonEx_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as FrameworkElement;
            try
            {
                button.IsHitTestVisible = false;
                // The icon's visibility stands for the current muted state.
                // TryToggleMicrophoneAsync flips the icon and sends the inverse value, so a
                // visible icon shows unmuted and sends false.
                await TryToggleMicrophoneAsync(MicrophoneOff.IsVisible);
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            }
            finally
            {
                button.IsHitTestVisible = true;
            }
        }

        private async void CameraButtonEx_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as FrameworkElement;
            try
            {
                button.IsHitTestVisible = false;
                await TryToggleCameraAsync();
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            }
            finally
            {
                button.IsHitTestVisible = true;
            }
        }

        private async void ShareButtonEx_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as FrameworkElement;
            try
            {
                button.IsHitTestVisible = false;
                await TryToggleScreenshareAsync();
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            }
            finally
            {
                button.IsHitTestVisible = true;
            }
        }

        private async void VolumeButtonEx_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as FrameworkElement;
            try
            {
                button.IsHitTestVisible = false;
                await TryToggleVolumeAsync(VolumeOff.IsVisible);
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            }
            finally
            {
                button.IsHitTestVisible = true;
            }
        }

        /// <summary>
        /// The volume is sent only when a drag ends. While dragging, TryUpdateVolumeUI(float)
        /// leaves the slider alone, so pushed values cannot move the thumb under the user's finger.
        /// </summary>
        private async void VolumeSlider_DragCompleted(object sender, EventArgs e)
        {
            try
            {
                await TrySetVolumeAsync((float)VolumeSlider.Value);
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            }
        }

        /// <summary>
        /// Order matters. Audio state is read first and then its events are subscribed. Next the
        /// remote resolution is read, the tracker and area are sized, and input handlers are
        /// attached. Presentation and session state come last, then their subscriptions. Any
        /// exception stops the remaining steps and is logged, which can leave input unwired.
        /// </summary>
        private async Task TryUpdateUIAsync()
        {
            try
            {
                var volume = await TryGetVolumeAsync();
                TryUpdateVolumeUI(volume);

                var toggleMicrophone = await TryGetToggleMicrophoneAsync();
                TryUpdateMicrophoneUI(toggleMicrophone);

                var toggleVolume = await TryGetToggleVolumeAsync();
                TryUpdateVolumeUI(toggleVolume);

                // Subscribing after the initial reads keeps a late initial value from overwriting
                // a newer pushed change; a window closed during those reads subscribes nothing.
                if (podService != null && !liveCTS.IsCancellationRequested)
                {
                    podService.VolumeChanged += PodService_VolumeChanged;
                    podService.MicrophoneMutedChanged += PodService_MicrophoneMutedChanged;
                    podService.VolumeMutedChanged += PodService_VolumeMutedChanged;
                }

                // This call never throws. It falls back to a default size, so the sizing below
                // always has a value.
                var size = await TryGetScreenSizeAsync();
                this.desktopSize = size;
                var gridSize = this.TrackerSpacer.RenderSize;
                // DesktopArea takes this size exactly, and MouseTracker adds the spacer's margins
                // around it.
                var newSize = size.TransformSize(gridSize, true);

                MousePointerDevice.RegisterEvents(MainGrid);

                MouseTracker.Width = newSize.Width + TrackerSpacer.Margin.LeftRight();
                MouseTracker.Height = newSize.Height + TrackerSpacer.Margin.TopBottom();

                DesktopArea.Width = newSize.Width;
                DesktopArea.Height = newSize.Height;

                MouseTracker.HorizontalAlignment = HorizontalAlignment.Center;
                MouseTracker.VerticalAlignment = VerticalAlignment.Center;

                MouseTracker.Visibility = Visibility.Visible;

                // These handlers are attached with += and never removed, once per TryUpdateUIAsync
                // run, after desktopSize is set so the scale in DesktopArea_InputMove has a remote
                // size.
                MouseTracker.MouseMove += DesktopArea_InputMove;
                MouseTracker.MouseRightButtonDown += ButtonEx_MouseRightButtonDown;
                MouseTracker.MouseRightButtonUp += ButtonEx_MouseRightButtonUp;
                MouseTracker.MouseWheel += DesktopArea_PreviewMouseWheel;

                DesktopArea.TouchMove += DesktopArea_InputMove;
                DesktopArea.TouchDown += DesktopArea_InputMove;
                DesktopArea.TouchUp += DesktopArea_InputMove;

                PreviewKeyDown += TrackPadWindow_PreviewKeyDown;
                PreviewTextInput += TrackPadWindow_PreviewTextInput;

                // Without IsManipulationEnabled, WPF raises no manipulation events for touch on
                // this element.
                DesktopArea.IsManipulationEnabled = true;
                DesktopArea.ManipulationStarting += DesktopArea_ManipulationStarting;
                DesktopArea.ManipulationDelta += DesktopArea_ManipulationDelta;

                // Tap gestures go to DesktopArea_Tap, which turns touch taps into clicks.
                Gesture.SetIsTapEnabled(DesktopArea, true);
                Gesture.AddTapHandler(DesktopArea, DesktopArea_Tap);

                var presentationQuery = await TryGetPresentationAsync();
                TryUpdatePresentationUI(presentationQuery);

                var sessionState = await TryGetSessionStateAsync();
                TryUpdateSessionUI(sessionState);

                // The same guard as the audio subscriptions, applied again because the window may
                // have unloaded during the two reads above.
                if (podService != null && !liveCTS.IsCancellationRequested)
                {
                    podService.DocumentPresentationChanged += PodService_DocumentPresentationChanged;
                    podService.SessionStateChanged += PodService_SessionStateChanged;
                }
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            }
        }

        /// <summary>
        /// A null query or the Hide state collapses the whole panel. The arrow buttons show only
        /// for .ppt, .pptx or .odp, compared in lower case; for example "Deck.PPTX" gives ".pptx"
        /// and shows them, while a missing file name gives an empty string and hides them.
        /// FocusButton is disabled in both preload states, enabled on ShowSucceed, and left
        /// unchanged in any other state.
        /// </summary>
        private void TryUpdatePresentationUI(PresentationQuery presentationQuery)
        {
            if (presentationQuery == null || presentationQuery.State == PresentationState.Hide)
            {
                PresentationsCnt.Visibility = Visibility.Collapsed;
                return;
            }

            string ext = Path.GetExtension(presentationQuery?.Document?.FileName)?.ToLower() ?? string.Empty;
            bool isPPT = new[] { ".ppt", ".pptx", ".odp" }.Contains(ext);
            ArrowsCnt.Visibility = isPPT ? Visibility.Visible : Visibility.Collapsed;

            if (presentationQuery.State == PresentationState.PreloadSucceed || presentationQuery.State == PresentationState.PreloadFailed)
            {
                FocusButton.IsEnabled = false;
            }
            else if (presentationQuery.State == PresentationState.ShowSucceed)
            {
                FocusButton.IsEnabled = true;
            }

            PresentationsCnt.Visibility = Visibility.Visible;
            // Stores the URL that CopyButtonEx_Click puts on the clipboard. A null URL makes the
            // copy button do nothing.
            CopyButton.Tag = presentationQuery?.Document?.Url;
        }

        private void TryUpdateSessionUI(string sessionState)
        {
            // Comparisons ignore case. ExitButton shows for either state, while camera and share
            // show only for VideoMeetingRunning. A null state hides all three.
            if (string.Equals(sessionState, "VideoMeetingRunning", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(sessionState, "HasCurrentMeeting", StringComparison.OrdinalIgnoreCase))
            {
                ExitButton.Visibility = Visibility.Visible;
            }
            else
            {
                ExitButton.Visibility = Visibility.Collapsed;
            }

            if (string.Equals(sessionState, "VideoMeetingRunning", StringComparison.OrdinalIgnoreCase))
            {
                CameraButton.Visibility = Visibility.Visible;
                ShareButton.Visibility = Visibility.Visible;
            }
            else
            {
                CameraButton.Visibility = Visibility.Collapsed;
                ShareButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// True shows the muted icon. The toggle handlers read that icon's visibility back as the
        /// current state.
        /// </summary>
        private void TryUpdateMicrophoneUI(bool muted)
        {
            if (muted)
            {
                MicrophoneOff.Visibility = Visibility.Visible;
            }
            else
            {
                MicrophoneOff.Visibility = Visibility.Collapsed;
            }
        }

        private void TryUpdateVolumeUI(bool muted)
        {
            if (muted)
            {
                VolumeOff.Visibility = Visibility.Visible;
            }
            else
            {
                VolumeOff.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Skipped while the thumb is dragged, so remote updates do not fight the user. The value
        /// is applied once a later update arrives after the drag.
        /// </summary>
        private void TryUpdateVolumeUI(float volume)
        {
            if (!VolumeSlider.IsDragging)
            {
                VolumeSlider.Value = volume;
            }
        }

        private async Task<Size> TryGetScreenSizeAsync()
        {
            // This default is returned when there is no client, when the device info is null, or
            // when any step below throws, for example when the desktopResolution token is missing.
            Size result = new Size(1920, 1080);

            try
            {
                if (podService != null)
                {
                    JObject deviceInfo = (JObject)await podService.TryGetDeviceInfoAsync();
                    if (deviceInfo != null)
                    {
                        // The token's X and Y are taken as the remote width and height.
                        var desktopResolution = deviceInfo.SelectToken("desktopResolution").ToObject<System.Drawing.Point>();
                        result = new Size(desktopResolution.X, desktopResolution.Y);
                    }
                }
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            }

            return result;
        }

        private async Task<PresentationQuery> TryGetPresentationAsync()
        {
            if (podService != null)
            {
                return await podService.TryGetPresentationAsync();
            }

            return null;
        }

        private async Task<string> TryGetSessionStateAsync()
        {
            if (podService != null)
            {
                return await podService.TryGetSessionStateAsync();
            }

            // With no client the session is reported as "Free", which matches neither meeting
            // state, so TryUpdateSessionUI hides the exit, camera and share buttons.
            return "Free";
        }

        private async Task<bool> TryGetToggleMicrophoneAsync()
        {
            if (podService != null)
            {
                return await podService.TryGetToggleMicrophoneAsync();
            }

            return false;
        }

        private async Task<bool> TryGetToggleVolumeAsync()
        {
            if (podService != null)
            {
                return await podService.TryGetToggleVolumeAsync();
            }

            return false;
        }

        private async Task<float> TryGetVolumeAsync()
        {
            if (podService != null)
            {
                return await podService.TryGetVolumeAsync();
            }

            return 0;
        }

        private async Task TryClosePresentationAsync()
        {
            if (podService != null)
            {
                await podService.TryStopPresentationAsync();
            }
        }

        private async Task TryFocusPresentationAsync()
        {
            if (podService != null)
            {
                await podService.TryFocusPresentationAsync();
            }
        }

        /// <summary>
        /// Sends a raw key in the same decimal virtual-key string form that PreviewKeyDown
        /// produces, with no modifiers set.
        /// </summary>
        private async Task TrySendLeftArrowAsync()
        {
            KeyArgs keyArgs = new KeyArgs
            {
                Input = "37",
                IsRawKey = true
            };

            await TrySendKeyAsync(keyArgs);
        }

        private async Task TryEndSessionAsync()
        {
            if (podService != null)
            {
                await podService.TryEndSessionAsync();
            }
        }

        private async Task TrySendRightArrowAsync()
        {
            KeyArgs keyArgs = new KeyArgs
            {
                Input = "39",
                IsRawKey = true
            };

            await TrySendKeyAsync(keyArgs);
        }

        private async Task TrySendKeyAsync(KeyArgs keyArgs)
        {
            if (podService != null)
            {
                await podService.TrySendKeyAsync(keyArgs);
            }
        }

        /// <summary>
        /// Coordinates here are absolute remote pixels, unlike TrySendMouseAsync, which gets
        /// relative deltas or bare button changes.
        /// </summary>
        private async Task TrySendAbsoluteMouseAsync(MouseArgs mouseArgs)
        {
            if (podService != null)
            {
                await podService.TrySendAbsoluteMouseAsync(mouseArgs);
            }
        }

        private async Task TryShowPodAsync()
        {
            if (podService != null)
            {
                await podService.TryShowPodAsync();
            }
        }

        private async Task TryFireTaskSwitcherAsync()
        {
            if (podService != null)
            {
                await podService.TryFireTaskSwitcherAsync();
            }
        }

        private async Task TrySendMouseAsync(MouseArgs mouseArgs)
        {
            if (podService != null)
            {
                await podService.TrySendMouseAsync(mouseArgs);
            }
        }

        private async Task TrySendMouseScrollAsync(MouseScrollArgs mouseArgs)
        {
            if (podService != null)
            {
                await podService.TrySendMouseScrollAsync(mouseArgs);
            }
        }

        /// <summary>
        /// The icon is updated before the remote call, so it changes at once. A later
        /// MicrophoneMutedChanged event corrects it if the remote state differs.
        /// </summary>
        private async Task TryToggleMicrophoneAsync(bool isMicrophoneMuted)
        {
            if (podService != null)
            {
                TryUpdateMicrophoneUI(!isMicrophoneMuted);
                await podService.TryToggleMicrophoneAsync(!isMicrophoneMuted);
            }
        }

        private async Task TryToggleCameraAsync()
        {
            if (podService != null)
            {
                await podService.TryToggleCameraAsync();
            }
        }

        private async Task TryToggleScreenshareAsync()
        {
            if (podService != null)
            {
                await podService.TryToggleScreenshareAsync();
            }
        }

        /// <summary>
        /// Same update-first order as the microphone toggle, with VolumeMutedChanged bringing the
        /// icon back in line with the remote state.
        /// </summary>
        private async Task TryToggleVolumeAsync(bool isVolumeMuted)
        {
            if (podService != null)
            {
                TryUpdateVolumeUI(!isVolumeMuted);
                await podService.TryToggleVolumeAsync(!isVolumeMuted);
            }
        }

        /// <summary>
        /// Called only when a slider drag completes, with the slider value cast to float.
        /// </summary>
        private async Task TrySetVolumeAsync(float value)
        {
            if (podService != null)
            {
                await podService.TrySetVolumeAsync(value);
            }         
        }

    }
}
