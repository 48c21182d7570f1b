using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;

namespace WhiteboardBase
{
    /// <summary>A window of which only one is open at a time.</summary>
    public interface ISingleWindow
    {
    }

    /// <summary>A window that stays where the program puts it.</summary>
    public interface IFixedWindow
    {
    }

    /// <summary>A window that stays in use whatever else is open.</summary>
    public interface IAlwaysActiveWindow
    {
    }

    /// <summary>
    /// The base of the program's windows: parameterless OnLoaded, OnUnloaded and OnInitialized
    /// to override, isClosing once a close goes ahead, and closing, hiding and showing that never throw.
    /// </summary>
    public class BaseWindow : Window
    {
        protected internal bool isClosing;

        public BaseWindow()
            : this(false)
        {
        }

        /// <param name="topmost">Whether the window stays above the other windows.</param>
        public BaseWindow(bool topmost)
        {
            this.Topmost = topmost;
            this.Loaded += (s, e) => OnLoaded();
            this.Unloaded += (s, e) => OnUnloaded();
            this.SizeChanged += (s, e) => OnSizeChanged(e);
        }

        public IntPtr Handle => new WindowInteropHelper(this).Handle;

        public void TryClose()
        {
            if (this.isClosing)
                return;
            try
            {
                Close();
            }
            catch (InvalidOperationException)
            {
            }
        }

        public void TryHide()
        {
            try
            {
                Hide();
            }
            catch (InvalidOperationException)
            {
            }
        }

        public void TryShow()
        {
            try
            {
                Show();
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>Whether the window was opened with ShowDialog.</summary>
        public bool IsModal()
        {
            return (bool)typeof(Window).GetField("_showingAsDialog", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(this);
        }

        /// <summary>Fills the work area of the primary screen.</summary>
        public void MaximizeToMainScreen()
        {
            var area = SystemParameters.WorkArea;
            this.WindowState = WindowState.Normal;
            this.Left = area.Left;
            this.Top = area.Top;
            this.Width = area.Width;
            this.Height = area.Height;
            this.WindowState = WindowState.Maximized;
        }

        protected virtual void OnLoaded()
        {
        }

        protected virtual void OnUnloaded()
        {
        }

        protected virtual void OnInitialized()
        {
        }

        protected virtual void OnSizeChanged(SizeChangedEventArgs e)
        {
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            OnInitialized();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            if (!e.Cancel)
                this.isClosing = true;
        }
    }

    public static class WindowExtensions
    {
        /// <summary>Lets the window be dragged by any part that does not handle the press itself.</summary>
        public static void MakeDragging(this Window window)
        {
            window.MouseLeftButtonDown += (s, e) =>
            {
                if (e.ButtonState == MouseButtonState.Pressed)
                {
                    try
                    {
                        window.DragMove();
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            };
        }
    }

    /// <summary>
    /// The application: its windows, the owner's settings, the current meeting (IsWhiteboardActive)
    /// and the pod connection, which it hands on to the IPodClient in ServiceLocator.
    /// </summary>
    public class AppBase : Application, INotifyPropertyChanged
    {
        /// <summary>Milliseconds a button's click animation takes.</summary>
        public const int ClickAnimationTime = 150;

        public event PropertyChangedEventHandler PropertyChanged;

        public static new AppBase Current => (AppBase)Application.Current;

        public OwnerCustomizations OwnerCustomizations => OwnerCustomizations.Default;

        public CultureInfo CurrentCulture => CultureInfo.CurrentUICulture;

        /// <summary>Whether the user is in a meeting.</summary>
        public bool IsWhiteboardActive => ApplicationManager.Default.CurrentMeeting.Id != Guid.Empty;

        public bool IsPodClientStarted => ServiceLocator.Default.Resolve<IPodClient>()?.IsConnected ?? false;

        public bool PodCanStartInstantMeeting => ServiceLocator.Default.Resolve<IPodClient>()?.CanStartInstantMeeting ?? true;

        public Task<bool> TryConnectToPodAsync(string url, CancellationToken cancel, Action<Exception> onError)
        {
            var podClient = ServiceLocator.Default.Resolve<IPodClient>();
            return podClient != null ? podClient.TryConnectAsync(url, cancel, onError) : Task.FromResult(false);
        }

        /// <summary>
        /// Creates a window of type <typeparamref name="T"/> with the constructor that takes
        /// <paramref name="args"/>, runs <paramref name="initAction"/> on it and shows it. An
        /// ISingleWindow that is already open is brought forward instead.
        /// </summary>
        public async Task<T> OpenWindowAsync<T>(DispatcherPriority dispatcherPriority = DispatcherPriority.Normal, Action<T> initAction = null, params object[] args)
            where T : Window
        {
            return await this.Dispatcher.InvokeAsync(() =>
            {
                if (typeof(ISingleWindow).IsAssignableFrom(typeof(T)))
                {
                    var open = this.Windows.OfType<T>().FirstOrDefault(w => !(w is BaseWindow b && b.isClosing));
                    if (open != null)
                    {
                        open.Show();
                        open.Activate();
                        return open;
                    }
                }
                var window = (T)Activator.CreateInstance(typeof(T), args ?? new object[0]);
                initAction?.Invoke(window);
                window.Show();
                return window;
            }, dispatcherPriority);
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ApplicationManager.Default.PropertyChanged += ApplicationManager_PropertyChanged;
            SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;
            SystemEvents_DisplaySettingsChanged(null, EventArgs.Empty);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            SystemEvents.DisplaySettingsChanged -= SystemEvents_DisplaySettingsChanged;
            base.OnExit(e);
        }

        private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            ApplicationManager.Default.ScreenBounds = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
        }

        private void ApplicationManager_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ApplicationManager.CurrentMeeting))
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsWhiteboardActive)));
        }
    }
}
