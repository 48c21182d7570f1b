using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace WhiteboardBase
{
    public class ButtonEx : Button
    {
    }

    public class CheckBoxEx : CheckBox
    {
    }

    public class TextBoxEx : TextBox
    {
        /// <summary>The text, for a box that holds a PIN or a password.</summary>
        public string Password => this.Text;

        public void SetPassword(string password)
        {
            this.Text = password;
        }
    }

    public class TapItemEventArgs : RoutedEventArgs
    {
        public TapItemEventArgs(FrameworkElement element)
            : base(null, element)
        {
            this.Element = element;
        }

        /// <summary>The container of the item that was tapped; its DataContext is the item.</summary>
        public FrameworkElement Element { get; }
    }

    /// <summary>A list that raises ItemTap when one of its items is clicked or tapped.</summary>
    public class ListBoxEx : ListBox
    {
        public ListBoxEx()
        {
            // A release the list or an item has already handled still taps the item.
            AddHandler(Mouse.MouseUpEvent, new MouseButtonEventHandler(OnMouseUp), true);
        }

        public event EventHandler<TapItemEventArgs> ItemTap;

        public void ScrollToBottom()
        {
            if (this.Items.Count > 0)
                ScrollIntoView(this.Items[this.Items.Count - 1]);
        }

        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && ContainerFromElement(this, e.OriginalSource as DependencyObject) is ListBoxItem item)
                ItemTap?.Invoke(this, new TapItemEventArgs(item));
        }
    }

    /// <summary>A slider that tells when its thumb is being dragged and when a drag ends.</summary>
    public class SliderEx : Slider
    {
        public event EventHandler DragCompleted;

        public bool IsDragging { get; private set; }

        protected override void OnThumbDragStarted(DragStartedEventArgs e)
        {
            base.OnThumbDragStarted(e);
            this.IsDragging = true;
        }

        protected override void OnThumbDragCompleted(DragCompletedEventArgs e)
        {
            base.OnThumbDragCompleted(e);
            this.IsDragging = false;
            DragCompleted?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>An image shown from a URI, whose loading can be awaited.</summary>
    public class ImageEx : Image
    {
        public static readonly DependencyProperty ImageUriProperty = DependencyProperty.Register(nameof(ImageUri), typeof(Uri), typeof(ImageEx),
            new PropertyMetadata(null, (d, e) => ((ImageEx)d).OnImageUriChanged()));

        private TaskCompletionSource<bool> loading = CompletedLoad();

        public Uri ImageUri
        {
            get => (Uri)GetValue(ImageUriProperty);
            set => SetValue(ImageUriProperty, value);
        }

        /// <summary>Completes when the image of ImageUri has loaded or failed to.</summary>
        public Task WaitLoadUriAsync() => this.loading.Task;

        private static TaskCompletionSource<bool> CompletedLoad()
        {
            var done = new TaskCompletionSource<bool>();
            done.SetResult(true);
            return done;
        }

        private void OnImageUriChanged()
        {
            this.loading.TrySetResult(false);
            if (this.ImageUri == null)
            {
                this.Source = null;
                this.loading = CompletedLoad();
                return;
            }
            var load = new TaskCompletionSource<bool>();
            this.loading = load;
            var image = new BitmapImage();
            image.DownloadCompleted += (s, e) => load.TrySetResult(true);
            image.DownloadFailed += (s, e) => load.TrySetResult(false);
            image.DecodeFailed += (s, e) => load.TrySetResult(false);
            image.BeginInit();
            image.UriSource = this.ImageUri;
            image.EndInit();
            this.Source = image;
            if (!image.IsDownloading)
                load.TrySetResult(true);
        }
    }

    public static class PromptDialog
    {
        public static void ShowAlert(Window owner, string message)
        {
            MessageBox.Show(owner, message, AppBase.Current.OwnerCustomizations.AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public static void ShowSuccess(Window owner, string message)
        {
            MessageBox.Show(owner, message, AppBase.Current.OwnerCustomizations.AppName, MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
