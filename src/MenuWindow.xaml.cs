/*
 * Shows a desktop menu strip as a borderless, always-active window across the top of the monitor
 * work area, with a panel that slides up out of view when closed and back down when open. The
 * IsClosed dependency property drives that slide, and it is set by the toggle button, by messenger
 * commands, by sign-in changes, by whiteboard state, and by a delayed auto-close. A global mouse
 * hook watches clicks while the menu is active, so a click outside the strip schedules a close
 * unless a child window opened from the menu is still loaded. The panel can be dragged sideways
 * within bounds and bounces back when released outside them. The menu's buttons wait out a click
 * animation, then open child windows placed under the clicked button, and several of them first
 * require a pod connection.
 */
namespace ClientVelvevo
{
    using Artefact.Animation;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Media;
    using WhiteboardBase;

    public partial class MenuWindow : BaseWindow, IFixedWindow, IAlwaysActiveWindow
    {
        /// <summary>
        /// Win32 index for the extended window style, read and written by HideFromTaskBar.
        /// </summary>
        private const int GWL_EXSTYLE = -20;
        /// <summary>
        /// Extended style bit for a tool window; tool windows do not get a taskbar button.
        /// </summary>
        private const uint WS_EX_TOOLWINDOW = 0x00000080;

        /// <summary>
        /// SetWindowPos flags: SetPosition moves with SWP_NOSIZE and resizes with SWP_NOMOVE, and
        /// both calls keep the z-order and do not activate the window.
        /// </summary>
        private const int SWP_NOSIZE = 0x0001;
        private const int SWP_NOMOVE = 0x0002;
        private const int SWP_NOZORDER = 0x0004;
        private const int SWP_NOACTIVATE = 0x0010;
        private const int SWP_NOOWNERZORDER = 0x0200;

        /// <summary>
        /// Global mouse hook; it exists only while the desktop menu is active, is created lazily by
        /// ResetGridVisibility and is released by DisposeMouseHook.
        /// </summary>
        private MouseHook mouseHook;

        /// <summary>
        /// Source for the one pending delayed close; scheduling a new close or stopping auto-close
        /// cancels it and replaces it or sets it to null.
        /// </summary>
        private CancellationTokenSource autoCloseCTS;

        /// <summary>
        /// Whether the menu grid is shown and the mouse hook is running; ResetGridVisibility
        /// applies it.
        /// </summary>
        private bool isDesktopMenuActive = true;

        /// <summary>
        /// Windows opened from the menu that are still loaded; while any remain, an outside click
        /// does not auto-close the menu.
        /// </summary>
        private readonly List<Window> children = new List<Window>();

        public event EventHandler IsClosedChanged;

        /// <summary>
        /// Defaults to true, so the menu starts closed; WPF calls OnIsClosedChanged only when the
        /// value actually changes.
        /// </summary>
        public static readonly DependencyProperty IsClosedProperty
            = DependencyProperty.Register("IsClosed", typeof(bool), typeof(MenuWindow),
                new PropertyMetadata(true, OnIsClosedChanged));

        public bool IsClosed
        {
            get { return (bool)GetValue(IsClosedProperty); }
            private set { SetValue(IsClosedProperty, value); }
        }

        private static void OnIsClosedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as MenuWindow)?.OnIsClosedChanged();
        }

        /// <summary>
        /// Animates BorderCnt toward its closed or open offset, keeping its current horizontal
        /// offset, and passes delay as the ease time. When closed, the vertical offset is minus the
        /// tools panel height and its top and bottom margins; for example, a height of 80 with
        /// margins of 5 and 5 gives OffsetY -90. Opening returns OffsetY to 0. Any pending
        /// auto-close is cancelled first, so a close scheduled earlier cannot undo this change.
        /// </summary>
        private void OnIsClosedChanged(double delay = 0.5)
        {
            StopAutoClose();

            if (IsClosed)
            {
                var mt = this.BorderCnt.RenderTransform.Value;
                double x = mt.OffsetX,
                    y = -this.ToolsCnt.ActualHeight - this.ToolsCnt.Margin.Top - this.ToolsCnt.Margin.Bottom;
                ArtefactAnimator.AddEase(this.BorderCnt.RenderTransform, MatrixTransform.MatrixProperty,
                    new Matrix { OffsetX = x, OffsetY = y }, delay, AnimationTransitions.SineEaseOut);
            }
            else
            {
                var mt = this.BorderCnt.RenderTransform.Value;
                ArtefactAnimator.AddEase(this.BorderCnt.RenderTransform, MatrixTransform.MatrixProperty,
                    new Matrix { OffsetX = mt.OffsetX, OffsetY = 0 }, delay, AnimationTransitions.SineEaseOut);
            }
            // Fire the IsClosedChanged event.
            IsClosedChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Passes true to the BaseWindow constructor, then normalizes BorderCnt's transform so that
        /// the manipulation helpers work on a MatrixTransform.
        /// </summary>
        public MenuWindow()
            : base(true)
        {
            InitializeComponent();
            ManipulationUtils.NormalizeMatrixTransform(this.BorderCnt);
        }

        /// <summary>
        /// Clears the owner so that the menu is not tied to another window's lifetime or z-order.
        /// </summary>
        protected override void OnInitialized()
        {
            this.Owner = null;
        }

        /// <summary>
        /// Order matters here: the window is positioned and sized first, UpdateLayout then makes
        /// the Actual sizes valid, and only after that are the centering offset and the
        /// manipulation bounds computed from them.
        /// </summary>
        protected override void OnLoaded()
        {
            base.OnLoaded();

            WhiteboardBase.TouchUtils.MousePointerDevice.RegisterEvents(this.MainGrid);
            this.SetPosition();
            this.ActivateApplicationCommands();
            HideFromTaskBar(this.Handle);
            AppBase.Current.PropertyChanged += this.Application_PropertyChanged;
            ApplicationManager.Default.PropertyChanged += this.ApplicationManager_PropertyChanged;
            RmsService.Default.UserChanged += this.RmsService_UserChanged;
            ResetGridVisibility();

            UpdateLayout();
            // Centers the panel horizontally: with a grid 1920 wide and a panel 400 wide, OffsetX
            // is 960 - 200 = 760.
            this.BorderCnt.RenderTransform = new MatrixTransform(
                new Matrix
                {
                    OffsetX = this.MainGrid.ActualWidth / 2d - this.BorderCnt.ActualWidth / 2d
                }
            );
            // Bounds span X from 50 to width - 50 (50 to 1870 for a 1920 grid) and Y from -height
            // + 10 to +10, which leaves room for the closed position above the window.
            ManipulationUtils.SetManipulationOptions(this.BorderCnt, new ManipulationOptions
            {
                // enable X translation only
                ManipulationModes = ManipulationModes.TranslateX,
                // keep manipulation inside the bounding rectangle
                BoundingMode = BoundingMode.Rectangle,
                LimitInertiaInBounding = true,
                LinearDeceleration = 1d,
                // limit the dragging of item so it won't be moved out of the manipulation bounding rect
                LimitDragInBounding = true,
                // bounds span the window width less a 50 px margin on each side; the top lies above the window, hence the negative Y
                BoundingRect = new Rect(
                    50,
                    -this.MainGrid.ActualHeight + 10,
                    this.MainGrid.ActualWidth - 100,
                    this.MainGrid.ActualHeight
                )
            });
            // Runs when a drag of the panel ends: it clears the in-manipulation flag, brings the
            // panel back inside the bounds if it left them, and then syncs the stored manipulation
            // data to where the panel actually rests.
            EventHandler<ManipulationCompletedEventArgs> elementManipulationCompleted = (sender, e) =>
            {
                this.BorderCnt.SetValue(ManipulationUtils.IsInManipulationPropertyKey, false);
                Action syncToCorrectPosition = () =>
                {
                    // Storing the decomposed transform lets the next drag start from the current
                    // position instead of the one that was stored before.
                    var m = this.BorderCnt.RenderTransform.Value.Decompose2D();
                    this.BorderCnt.SetManipulationData(m);
                    if (this.IsClosed)
                    {
                        // open the menu if its toggle button is out of view
                        var bounds = this.ToolsBtnCnt.GetBounds(this.MainGrid);
                        // When the menu is closed, the toggle button is the only visible part; if
                        // the drag pushed it past either window edge, the menu is opened so that
                        // it can still be reached.
                        if (bounds.Right < 0 || bounds.Left > this.MainGrid.RenderSize.Width)
                        {
                            this.IsClosed = false;
                        }
                    }
                };

                // bounce back if overlapped
                if (this.BorderCnt.IsElementOutsideBounding())
                {
                    // The sync runs as the completion callback, so it reads the position after the
                    // bounce-back has finished.
                    this.BorderCnt.BringsElementInManipulationBoundary(1d, 50, syncToCorrectPosition);
                }
                else
                {
                    syncToCorrectPosition();
                }

                // Marks the event handled so that later handlers on the route do not react to this
                // manipulation.
                e.Handled = true;
            };
            // Inserted at position 0 so that it runs ahead of handlers that are already
            // registered.
            this.BorderCnt.InsertRouteEventHandler(nameof(this.BorderCnt.ManipulationCompleted), elementManipulationCompleted, 0);

            // Snaps the panel to the closed offset with zero duration, because the default value
            // of true never raised the change callback.
            OnIsClosedChanged(0d);

            // Opens the menu at load when it is shown and a user is already signed in.
            if (this.MainGrid.IsVisible && RmsService.Default.User != null)
            {
                IsClosed = false;
            }
        }

        /// <summary>
        /// Opens the menu whenever the signed-in user changes while the grid is visible.
        /// </summary>
        private void RmsService_UserChanged(object sender, EventArgs e)
        {
            if (this.MainGrid.IsVisible)
            {
                IsClosed = false;
            }
        }

        /// <summary>
        /// Undoes what OnLoaded set up: it stops the hook, cancels the pending close and
        /// unsubscribes from the shared singletons so that they do not keep this window alive.
        /// </summary>
        protected override void OnUnloaded()
        {
            base.OnUnloaded();
            DisposeMouseHook();
            StopAutoClose();
            AppBase.Current.PropertyChanged -= this.Application_PropertyChanged;
            ApplicationManager.Default.PropertyChanged -= this.ApplicationManager_PropertyChanged;
            RmsService.Default.UserChanged -= this.RmsService_UserChanged;
        }

        /// <summary>
        /// Adds the tool-window style to the window's extended style so it has no taskbar button. A
        /// zero handle is ignored, and the style is written only when the bit is not already set.
        /// </summary>
        private static void HideFromTaskBar(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero)
            {
                return;
            }
            uint wdExStyle = SystemUtils.GetWindowLong(hwnd, GWL_EXSTYLE);
            uint wdExStyleNew = wdExStyle | WS_EX_TOOLWINDOW;
            if (wdExStyle != wdExStyleNew)
            {
                SystemUtils.SetWindowLong(hwnd, GWL_EXSTYLE, wdExStyleNew);
            }
        }

        /// <summary>
        /// Places the window at the top-left of the monitor work area and then sizes it to the full
        /// work-area width, with its height set to the WPF Height divided by the monitor's dpiY
        /// value. The move and the resize are two separate calls, each with flags that leave the
        /// other property unchanged.
        /// </summary>
        private void SetPosition()
        {
            var monitor = SystemUtils.GetMonitorFromWindow(IntPtr.Zero);
            var dpi = SystemUtils.GetDpiForMonitor(monitor.hmonitor);
            int height = (int)(this.Height / dpi.dpiY);
            int moveFlags = SWP_NOOWNERZORDER | SWP_NOACTIVATE | SWP_NOZORDER | SWP_NOSIZE;
            int sizeFlags = SWP_NOOWNERZORDER | SWP_NOACTIVATE | SWP_NOZORDER | SWP_NOMOVE;
            SystemUtils.SetWindowPos(this.Handle, 0, monitor.monitorInfo.WorkArea.Left, monitor.monitorInfo.WorkArea.Top, 0, 0, moveFlags);
            SystemUtils.SetWindowPos(this.Handle, 0, 0, 0, monitor.monitorInfo.WorkArea.Width, height, sizeFlags);
        }

        /// <summary>
        /// Registers messenger commands: hide during screen capture and show again afterwards,
        /// reactivate when a meeting ends, and set visibility or the closed state on request. The
        /// Invoke calls run synchronously at Send priority, so the change is applied before the
        /// sender continues; the Func variants return the dispatcher task so that the sender can
        /// await it.
        /// </summary>
        private void ActivateApplicationCommands()
        {
            Messenger.Default.RegisterAction(this, "AppScreencaptureStarted", new Action(() =>
            {
                base.Dispatcher.Invoke(() => this.TryHide(), System.Windows.Threading.DispatcherPriority.Send);
            }));
            Messenger.Default.RegisterAction(this, "AppScreencaptureEnded", new Action(() =>
            {
                base.Dispatcher.Invoke(() => this.TryShow(), System.Windows.Threading.DispatcherPriority.Send);
            }));
            Messenger.Default.RegisterAction(this, "AppUserEndMeeting", new Action(() =>
            {
                base.Dispatcher.Invoke(() =>
                {
                    this.isDesktopMenuActive = true;
                    ResetGridVisibility();
                }, System.Windows.Threading.DispatcherPriority.Send);
            }));
            Messenger.Default.RegisterAction(this, "SetDesktopMenuVisible", new Func<bool, Task>((bool visible) =>
            {
                return base.Dispatcher.InvokeAsync(() =>
                {
                    this.isDesktopMenuActive = visible;
                    ResetGridVisibility();
                }).Task;
            }));
            Messenger.Default.RegisterAction(this, "SetDesktopMenuClosed", new Func<bool, Task>((bool closed) =>
            {
                return base.Dispatcher.InvokeAsync(() =>
                {
                    IsClosed = closed;
                }).Task;
            }));
        }

        /// <summary>
        /// Shows or collapses the grid from isDesktopMenuActive. Activating creates and starts the
        /// hook once, and a repeated call keeps the existing hook. Deactivating releases the hook
        /// and cancels any pending close, so a hidden menu cannot be closed by a stale timer.
        /// </summary>
        private void ResetGridVisibility()
        {
            this.MainGrid.Visibility = this.isDesktopMenuActive ? Visibility.Visible : Visibility.Collapsed;
            if (this.isDesktopMenuActive)
            {
                if (this.mouseHook == null)
                {
                    this.mouseHook = new MouseHook();
                    this.mouseHook.MouseDown += new EventHandler<HookMouseEvent>(HookMouseDownEvent);
                    this.mouseHook.Start();
                }
            }
            else
            {
                DisposeMouseHook();
                StopAutoClose();
            }
        }

        /// <summary>
        /// Unsubscribes, disposes and sets the hook to null; it does nothing when no hook exists,
        /// so it can be called repeatedly.
        /// </summary>
        private void DisposeMouseHook()
        {
            if (this.mouseHook != null)
            {
                this.mouseHook.MouseDown -= new EventHandler<HookMouseEvent>(HookMouseDownEvent);
                this.mouseHook.Dispose();
                this.mouseHook = null;
            }
        }

        /// <summary>
        /// Cancels and disposes the pending close, if any, and sets the field to null so that
        /// CloseWithDelay sees no previous source.
        /// </summary>
        private void StopAutoClose()
        {
            this.autoCloseCTS?.TryCancel();
            this.autoCloseCTS?.Dispose();
            this.autoCloseCTS = null;
        }

        /// <summary>
        /// Replaces any pending close with a new one. The empty continuation swallows the
        /// cancellation exception from Task.Delay, so the await always completes, and the token is
        /// then checked to tell a timeout from a cancellation. Only a close that was never
        /// cancelled sets IsClosed.
        /// </summary>
        private async void CloseWithDelay(TimeSpan delay)
        {
            StopAutoClose();
            this.autoCloseCTS = new CancellationTokenSource();
            var cancel = this.autoCloseCTS.Token;
            await Task.Delay(delay, cancel).ContinueWith(t => { });
            if (cancel.IsCancellationRequested)
            {
                return;
            }
            this.IsClosed = true;
        }

        /// <summary>
        /// Handles global mouse-down events while the menu is open. A click outside the grid
        /// schedules a close after 200 ms if no child window is loaded, and a click on the grid
        /// cancels any pending close; clicks are ignored while the menu is closed.
        /// </summary>
        private void HookMouseDownEvent(object sender, HookMouseEvent e)
        {
            if (this.IsClosed)
            {
                return;
            }
            var point = SystemUtils.GetCursorPos(this.MainGrid);
            bool isOnGrid = this.MainGrid.IsPointOverElement(point);
            if (!isOnGrid)
            {
                if (this.children.Count <= 0)
                {
                    // close only when no child window is open
                    CloseWithDelay(TimeSpan.FromMilliseconds(200));
                }
            }
            else
            {
                StopAutoClose();
            }
        }

        /// <summary>
        /// When the whiteboard becomes active, the menu is shown, pending messages are pumped so
        /// the change can render, and a close is scheduled after one second. When the whiteboard
        /// becomes inactive, the menu opens and any pending close is cancelled.
        /// </summary>
        private void Application_PropertyChanged(object s, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(AppBase.IsWhiteboardActive))
            {
                if (AppBase.Current.IsWhiteboardActive)
                {
                    this.isDesktopMenuActive = true;
                    ResetGridVisibility();
                    System.Windows.Forms.Application.DoEvents();
                    CloseWithDelay(TimeSpan.FromMilliseconds(1000));
                }
                else
                {
                    this.IsClosed = false;
                    StopAutoClose();
                }
            }
        }

        /// <summary>
        /// A change of screen bounds repositions the window. A meeting change forces the menu
        /// active unless the new meeting has DeleteFoldersOnDispose set, and then reapplies
        /// visibility in both cases.
        /// </summary>
        private void ApplicationManager_PropertyChanged(object s, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ApplicationManager.ScreenBounds))
            {
                this.SetPosition();
            }
            else if (e.PropertyName == nameof(ApplicationManager.CurrentMeeting))
            {
                if (!ApplicationManager.Default.CurrentMeeting.DeleteFoldersOnDispose)
                {
                    this.isDesktopMenuActive = true;
                }
                ResetGridVisibility();
            }
        }

        /// <summary>
        /// Toggles the menu. Hit testing stays off from the short wait through the slide, and comes
        /// back after a 400 ms wait so that repeated clicks cannot interrupt the animation.
        /// </summary>
        private async void BarButton_Click(object sender, RoutedEventArgs e)
        {
            // Prevent the menu from receiving mouse events until the animation is complete.
            this.IsHitTestVisible = false;
            await Task.Delay(50);
            System.Windows.Forms.Application.DoEvents();
            this.IsClosed = !this.IsClosed;
            // Wait for the animation to finish, then re-activate the menu.
            await Task.Delay(400);
            this.IsHitTestVisible = true;
        }

        private void BorderCnt_PreviewTouchDown(object sender, TouchEventArgs e)
        {
        }

        /// <summary>
        /// Same pattern as the other menu buttons: disable the button, wait for the click
        /// animation, return early if isClosing is set, open the child window under the button, and
        /// track it in children until it unloads. Errors are logged, and the finally block
        /// re-enables the button on every path, including the early returns.
        /// </summary>
        private async void ButtonAvatar_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as System.Windows.Controls.Button;
            try
            {
                button.IsHitTestVisible = false;
                await Task.Delay(AppBase.ClickAnimationTime);
                if (this.isClosing)
                {
                    return;
                }
                var p = this.CalculateChildPosition(sender);
                // The initAction runs on the new window, so it is counted in children before it
                // shows, which stops the auto-close from firing while it is open.
                await AppBase.Current.OpenWindowAsync<CurrentUserProfileWindow>(dispatcherPriority: System.Windows.Threading.DispatcherPriority.Normal, initAction: win =>
                {
                    this.children.Add(win);
                    win.Unloaded += (sx, ex) => this.children.Remove(win);
                }, args: new object[] { p });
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
        /// Opens the sign-in window below the button, with the same disable, delay, track and
        /// re-enable pattern.
        /// </summary>
        private async void ButtonSignIn_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as System.Windows.Controls.Button;
            try
            {
                button.IsHitTestVisible = false;
                await Task.Delay(AppBase.ClickAnimationTime);
                if (this.isClosing)
                {
                    return;
                }
                var p = this.CalculateChildPosition(sender);
                await AppBase.Current.OpenWindowAsync<SignInWindow>(dispatcherPriority: System.Windows.Threading.DispatcherPriority.Normal, initAction: win =>
                {
                    this.children.Add(win);
                    win.Unloaded += (sx, ex) => this.children.Remove(win);
                }, args: new object[] { p });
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
        /// Opens the settings window with no position argument; it is still tracked in children so
        /// that outside clicks do not close the menu.
        /// </summary>
        private async void ButtonSettings_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as System.Windows.Controls.Button;
            try
            {
                button.IsHitTestVisible = false;
                await Task.Delay(AppBase.ClickAnimationTime);
                if (this.isClosing)
                {
                    return;
                }
                await AppBase.Current.OpenWindowAsync<SettingWindow>(dispatcherPriority: System.Windows.Threading.DispatcherPriority.Normal, initAction: win =>
                {
                    this.children.Add(win);
                    win.Unloaded += (sx, ex) =>
                    {
                        this.children.Remove(win);
                    };
                });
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
        /// Acts as a toggle: if the pod client is running it is stopped; otherwise the
        /// instant-meeting check must pass before the pod connection window opens. The alert path
        /// returns early, and the finally block still re-enables the button.
        /// </summary>
        private async void ButtonPod_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as System.Windows.Controls.Button;
            try
            {
                button.IsHitTestVisible = false;
                await Task.Delay(AppBase.ClickAnimationTime);
                if (this.isClosing)
                {
                    return;
                }
                if (AppBase.Current.IsPodClientStarted)
                {
                    // stop
                    await ServiceLocator.Default.Resolve<IPodClient>().TryStopAsync();
                }
                else
                {
                    // start
                    if (!AppBase.Current.PodCanStartInstantMeeting)
                    {
                        PromptDialog.ShowAlert(this, LanguageDictionary.Default.GetValue("CanStartInstantMeetingMessage"));
                        return;
                    }
                    var p = this.CalculateChildPosition(sender);
                    await AppBase.Current.OpenWindowAsync<ConnectToPodWindow2>(dispatcherPriority: System.Windows.Threading.DispatcherPriority.Normal, initAction: win =>
                    {
                        this.children.Add(win);
                        win.Unloaded += (sx, ex) => this.children.Remove(win);
                    }, args: new object[] { p });
                }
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
        /// Opens the meeting connection window positioned below the clicked button.
        /// </summary>
        private async void ButtonConnectToMeeting_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as System.Windows.Controls.Button;
            try
            {
                button.IsHitTestVisible = false;
                await Task.Delay(AppBase.ClickAnimationTime);
                if (this.isClosing)
                {
                    return;
                }
                var p = this.CalculateChildPosition(sender);
                await AppBase.Current.OpenWindowAsync<ConnectToMeetingWindow2>(dispatcherPriority: System.Windows.Threading.DispatcherPriority.Normal, initAction: win =>
                {
                    this.children.Add(win);
                    win.Unloaded += (sx, ex) => this.children.Remove(win);
                }, args: new object[] { p });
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
        /// Opens the rooms window positioned below the clicked button.
        /// </summary>
        private async void ButtonMyRooms_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as System.Windows.Controls.Button;
            try
            {
                button.IsHitTestVisible = false;
                await Task.Delay(AppBase.ClickAnimationTime);
                if (this.isClosing)
                {
                    return;
                }
                var p = this.CalculateChildPosition(sender);
                await AppBase.Current.OpenWindowAsync<MyRoomsWindow>(dispatcherPriority: System.Windows.Threading.DispatcherPriority.Normal, initAction: win =>
                {
                    this.children.Add(win);
                    win.Unloaded += (sx, ex) => this.children.Remove(win);
                }, args: new object[] { p });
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
        /// Without a pod connection, the connection window is opened instead, and when it unloads
        /// with the client now started, this handler runs again and reaches the other branch. With
        /// a connection, the trackpad window opens at Input priority and the menu closes; it is not
        /// added to children.
        /// </summary>
        private async void ButtonController_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as FrameworkElement;
            try
            {
                button.IsHitTestVisible = false;
                await Task.Delay(AppBase.ClickAnimationTime);
                if (this.isClosing)
                {
                    return;
                }
                if (!AppBase.Current.IsPodClientStarted)
                {
                    var p = this.CalculateChildPosition(sender);
                    var podWindow = await AppBase.Current.OpenWindowAsync<ConnectToPodWindow2>(dispatcherPriority: System.Windows.Threading.DispatcherPriority.Normal, initAction: win =>
                    {
                        this.children.Add(win);
                        win.Unloaded += (sx, ex) => this.children.Remove(win);
                    }, args: new object[] { p });
                    // The re-run happens only after a successful connection, so closing the
                    // connection window without connecting does not loop.
                    podWindow.Unloaded += (sx, ex) =>
                    {
                        if (AppBase.Current.IsPodClientStarted)
                        {
                            this.ButtonController_Click(sender, e);
                        }

                    };
                    return;
                }
                else
                {
                    await AppBase.Current.OpenWindowAsync<TrackPadWindow>(dispatcherPriority: System.Windows.Threading.DispatcherPriority.Input);
                    this.IsClosed = true;
                }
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
        /// Requires a pod connection, reached through the same connect-then-retry path as the
        /// controller button, and then the instant-meeting check before opening the apps window.
        /// The position is computed once up front and used for both windows.
        /// </summary>
        private async void ButtonApps_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as FrameworkElement;
            try
            {
                button.IsHitTestVisible = false;
                await Task.Delay(AppBase.ClickAnimationTime);
                if (this.isClosing)
                {
                    return;
                }
                var p = this.CalculateChildPosition(sender);
                if (!AppBase.Current.IsPodClientStarted)
                {
                    var podWindow = await AppBase.Current.OpenWindowAsync<ConnectToPodWindow2>(dispatcherPriority: System.Windows.Threading.DispatcherPriority.Normal, initAction: win =>
                    {
                        this.children.Add(win);
                        win.Unloaded += (sx, ex) => this.children.Remove(win);
                    }, args: new object[] { p });
                    podWindow.Unloaded += (sx, ex) =>
                    {
                        if (AppBase.Current.IsPodClientStarted)
                        {
                            this.ButtonApps_Click(sender, e);
                        }
                    };
                    return;

                }
                if (!AppBase.Current.PodCanStartInstantMeeting)
                {
                    PromptDialog.ShowAlert(this, LanguageDictionary.Default.GetValue("CanStartInstantMeetingMessage"));
                    return;
                }
                await AppBase.Current.OpenWindowAsync<AppsWindow>(dispatcherPriority: System.Windows.Threading.DispatcherPriority.Normal, initAction: win =>
                {
                    this.children.Add(win);
                    win.Unloaded += (sx, ex) => this.children.Remove(win);
                }, args: new object[] { p });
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
        /// Same flow as the apps button, except that PresentWindow opens once the connection exists
        /// and the instant-meeting check passes.
        /// </summary>
        private async void ButtonPresentsAndCollaborates_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as FrameworkElement;
            try
            {
                button.IsHitTestVisible = false;
                await Task.Delay(AppBase.ClickAnimationTime);
                if (this.isClosing)
                {
                    return;
                }
                var p = this.CalculateChildPosition(sender);
                if (!AppBase.Current.IsPodClientStarted)
                {
                    var podWindow = await AppBase.Current.OpenWindowAsync<ConnectToPodWindow2>(dispatcherPriority: System.Windows.Threading.DispatcherPriority.Normal, initAction: win =>
                    {
                        this.children.Add(win);
                        win.Unloaded += (sx, ex) => this.children.Remove(win);
                    }, args: new object[] { p });
                    podWindow.Unloaded += (sx, ex) =>
                    {
                        if (AppBase.Current.IsPodClientStarted)
                        {
                            this.ButtonPresentsAndCollaborates_Click(sender, e);
                        }

                    };
                    return;
                }
                if (!AppBase.Current.PodCanStartInstantMeeting)
                {
                    PromptDialog.ShowAlert(this, LanguageDictionary.Default.GetValue("CanStartInstantMeetingMessage"));
                    return;
                }
                await AppBase.Current.OpenWindowAsync<PresentWindow>(dispatcherPriority: System.Windows.Threading.DispatcherPriority.Normal, initAction: win =>
                {
                    this.children.Add(win);
                    win.Unloaded += (sx, ex) => this.children.Remove(win);
                }, args: new object[] { p });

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
        /// Returns the point in device pixels where a child window should appear. X is the
        /// horizontal center of the clicked element relative to this window, or 0 when the sender
        /// is not a FrameworkElement, and Y is 10 below the panel's height. At 150% scaling, a
        /// center at X 400 with a panel 90 high gives (600, 150).
        /// </summary>
        private Point CalculateChildPosition(object sender)
        {
            // calculate the start position according to the position of button
            double y = this.BorderCnt.ActualHeight + 10;
            var x = sender is FrameworkElement fe ? fe.GetBounds(this).Center().X : 0.0;
            // TransformToDevice converts WPF's device-independent units to physical pixels for the
            // monitor this window is on.
            return PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice.Transform(new Point(x, y));
        }
    }
}
