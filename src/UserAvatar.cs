/*
 * Draws a round avatar: a coloured circle with up to two initials, covered by a picture that is
 * cached as a file and downloaded from RmsService when the file for the current avatar date is
 * missing. Setting User, a change to the user's AvatarDate and the control loading each start
 * LoadAvatar, which cancels the previous attempt through loadCTS. A static per-user semaphore
 * makes LoadAvatar and SaveAvatarImageAsync, across all instances, take turns on each user's
 * files, which are named by user id and the avatar date in Unix seconds.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WhiteboardBase;
using System.Linq;
using System.Collections.Concurrent;
using System.IO;
using System.Windows.Media.Imaging;

namespace ClientVelvevo
{
    public partial class UserAvatar : UserControl
    {
        public RmsUserBase User
        {
            get { return (RmsUserBase)GetValue(UserProperty); }
            set { SetValue(UserProperty, value); }
        }
        public static readonly DependencyProperty UserProperty = DependencyProperty.Register("User", typeof(RmsUserBase), typeof(UserAvatar), new PropertyMetadata(new PropertyChangedCallback(OnUserChanged)));

        private static void OnUserChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as UserAvatar).OnUserChanged(e);
        }

        /// <summary>
        /// Moves the PropertyChanged subscription from the old user to the new one so that
        /// AvatarDate edits keep arriving, then redraws. Before Loaded the redraw returns at once,
        /// and Loaded draws instead.
        /// </summary>
        private void OnUserChanged(DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue != null)
            {
                (e.OldValue as RmsUserBase).PropertyChanged -= User_PropertyChanged;
            }
            if (e.NewValue != null)
            {
                (e.NewValue as RmsUserBase).PropertyChanged += User_PropertyChanged;
            }
            LoadAvatar();
        }

        public string StorageFolder
        {
            get { return (string)GetValue(StorageFolderProperty); }
            set { SetValue(StorageFolderProperty, value); }
        }
        public static readonly DependencyProperty StorageFolderProperty = DependencyProperty.Register("StorageFolder", typeof(string), typeof(UserAvatar), new PropertyMetadata(null));

        public UserAvatar()
        {
            this.InitializeComponent();
            this.Loaded += UserAvatar_Loaded;
            this.Unloaded += UserAvatar_Unloaded;
            this.SizeChanged += UserAvatar_SizeChanged;
        }

        /// <summary>
        /// Radii of half the width and height make the clip an ellipse, which is a circle when the
        /// control is square. For a 48 by 48 control the border is 1.5 thick (48/32) and the text
        /// is 16 high (48/3); below 32 wide the border stays at 1. Zero sizes are skipped.
        /// </summary>
        private void UserAvatar_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.NewSize.Width > 0 && e.NewSize.Height > 0)
            {
                avatarBg.Clip = new RectangleGeometry()
                {
                    Rect = new Rect(0, 0, e.NewSize.Width, e.NewSize.Height),
                    RadiusX = e.NewSize.Width / 2,
                    RadiusY = e.NewSize.Height / 2
                };
                avatarBorder.CornerRadius = new CornerRadius(e.NewSize.Width / 2);
                avatarBorder.BorderThickness = new Thickness(Math.Max(1, e.NewSize.Width / 32));
                avatarTxt.FontSize = e.NewSize.Height / 3;
                avatarTxt.LineHeight = e.NewSize.Height / 3;
            }
        }

        /// <summary>
        /// Token source of the newest LoadAvatar run on this instance; cancelling or replacing it
        /// makes an older run stop quietly.
        /// </summary>
        private CancellationTokenSource loadCTS = null;
        /// <summary>
        /// Unloading cancels any download in flight and unhooks the user; Loaded hooks the user
        /// and runs LoadAvatar again if the control returns.
        /// </summary>
        private void UserAvatar_Unloaded(object sender, RoutedEventArgs e)
        {
            loadCTS?.TryCancel();
            loadCTS?.Dispose();
            loadCTS = null;
            if (User != null)
                User.PropertyChanged -= User_PropertyChanged;
        }
        private void UserAvatar_Loaded(object sender, RoutedEventArgs e)
        {
            if (User != null)
            {
                // Removing before adding keeps a single subscription when OnUserChanged already
                // hooked this user before the control loaded.
                User.PropertyChanged -= User_PropertyChanged;
                User.PropertyChanged += User_PropertyChanged;
            }
            LoadAvatar();
        }

        /// <summary>
        /// Keyed by the lower-cased user id, so ids that differ only in case share one lock; being
        /// static, it is shared by every UserAvatar.
        /// </summary>
        static ConcurrentDictionary<string/*RmsUserBase.UserId*/, SingleSemaphore> lockerFiles = new ConcurrentDictionary<string, SingleSemaphore>();
        private async void LoadAvatar()
        {
            if(!IsLoaded)
                return;
            loadCTS?.TryCancel();
            loadCTS?.Dispose();
            loadCTS = new CancellationTokenSource();
            CancellationToken cancel = loadCTS.Token;
            // The user is read once, so a later change of User cannot mix two users' data in this
            // run; that change starts its own run.
            RmsUserBase currentUser = User;
            if (currentUser == null)
            {
                avatarBg.Background = Brushes.LightGray;
                avatarTxt.Text = "";
                avatarImage.Source = null;
            }
            else
            {
                string userName = currentUser.DisplayName ?? "";
                // Only ASCII letters and digits remain. For example, "Jo Smith" becomes "JoSmith"
                // and the initials "JO"; a name with none of these characters shows no initials.
                userName = System.Text.RegularExpressions.Regex.Replace(userName, "[^A-Za-z0-9]", "");
                // Seeding with the hash of the id gives the same colour for the same id within a
                // process. Next excludes its upper bound, so each channel falls in 120..219 and
                // every colour is a mid-to-light tone.
                var r = new Random(currentUser.UserId.GetHashCode());
                var userColor = new SolidColorBrush(Color.FromRgb((byte)r.Next(120, 220), (byte)r.Next(120, 220), (byte)r.Next(120, 220)));
                avatarTxt.Text = userName?.Substring(0, Math.Min(2, userName?.Length ?? 0)).ToUpper();
                avatarBg.Background = userColor;
                if (currentUser.AvatarDate != null)
                {
                    string avatarId = currentUser.UserId;
                    var fileName = avatarId + "_" + currentUser.AvatarDate.Value.ToUnixTimeSeconds().ToString() + ".png";
                    var storageFolder = FileUtils.GetAbsolutePath(StorageFolder ?? "{Temp}");
                    var avatarPath = Path.Combine(storageFolder, fileName);
                    SingleSemaphore locker = lockerFiles.GetOrAdd(currentUser.UserId.ToLower(), key => new SingleSemaphore());
                    // A wait that fails or is cancelled, by a newer run or by unload, ends this
                    // run without touching the display.
                    try
                    {
                        await locker.WaitAsync(cancel);
                    }
                    catch { return; }
                    try
                    {
                        bool exists = File.Exists(avatarPath);
                        if (exists == false)
                        {
                            // UserId must parse as a Guid; otherwise the constructor throws and
                            // the general catch clears the image. Older files of this user,
                            // matched by id_*.png, are deleted before the new bytes are written,
                            // so a newer date replaces the previous file.
                            var response = await RmsService.Default.GetUserAvatarAsync(new Guid(currentUser.UserId), cancel);
                            await Task.Run(() =>
                            {
                                if (!Directory.Exists(storageFolder))
                                    Directory.CreateDirectory(storageFolder);
                                foreach (var old in Directory.GetFiles(storageFolder, avatarId + "_*.png"))
                                {
                                    cancel.ThrowIfCancellationRequested();
                                    File.Delete(old);
                                }
                                FileUtils.WriteAllBytes(avatarPath, response.Item2);
                            });
                            exists = true;
                        }
                        if (exists)
                        {
                            // Read on a worker thread; the cancellation check after it keeps a
                            // stale run from setting the image.
                            var data = await Task.Run(() => FileUtils.ReadAllBytes(avatarPath));
                            cancel.ThrowIfCancellationRequested();
                            BitmapImage bmImg = new BitmapImage();
                            using (MemoryStream ms = new MemoryStream(data))
                            {
                                bmImg.BeginInit();
                                // OnLoad decodes the whole image during EndInit, which is why the
                                // stream can be disposed right afterwards.
                                bmImg.CacheOption = BitmapCacheOption.OnLoad;
                                bmImg.StreamSource = ms;
                                bmImg.EndInit();
                            }
                            avatarImage.Source = bmImg;
                        }
                    }
                    catch (OperationCanceledException) when (cancel.IsCancellationRequested)
                    {
                        // A newer load or the unload took over, so the picture is left to it.
                    }
                    catch (Exception ex)
                    {
                        // On any other failure the image is cleared and the initials and colour
                        // stay visible.
                        avatarImage.Source = null;
                        var logger = ServiceLocator.Default.Resolve<ILogger>();
                        if (logger == null) return;
                        logger.Error(ex);
                    }
                    finally { locker.TryRelease(); }
                }
                else
                {
                    avatarImage.Source = null;
                }
            }
        }

        private void User_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only AvatarDate triggers a redraw; other changes, such as the display name, leave
            // the initials as they are.
            if (e.PropertyName == "AvatarDate")
            {
                LoadAvatar();
            }
        }

        /// <summary>
        /// Writes the given bytes into the same cache with the same naming and lock, so a later
        /// LoadAvatar for that user and date finds the file and skips the download. Without a User,
        /// the id "newUserAvatar" is used. Cancellation before the lock or during the deletes
        /// throws to the caller. Older files are removed only when deleteOld is true, and the
        /// written path is returned.
        /// </summary>
        public async Task<string> SaveAvatarImageAsync(byte[] data, DateTimeOffset avatarDate, bool deleteOld, CancellationToken cancel = default)
        {
            string avatarId = User == null ? "newUserAvatar" : User.UserId;
            var fileName = avatarId + "_" + avatarDate.ToUnixTimeSeconds().ToString() + ".png";
            var storageFolder = FileUtils.GetAbsolutePath(StorageFolder ?? "{Temp}");
            var avatarPath = Path.Combine(storageFolder, fileName);
            SingleSemaphore locker = lockerFiles.GetOrAdd(avatarId.ToLower(), key => new SingleSemaphore());
            await locker.WaitAsync(cancel);
            try
            {
                await Task.Run(() =>
                {
                    if (!Directory.Exists(storageFolder))
                        Directory.CreateDirectory(storageFolder);
                    if (deleteOld)
                    {
                        foreach (var old in Directory.GetFiles(storageFolder, avatarId + "_*.png"))
                        {
                            cancel.ThrowIfCancellationRequested();
                            File.Delete(old);
                        }
                    }
                    FileUtils.WriteAllBytes(avatarPath, data);
                });
            }
            finally { locker.TryRelease(); }
            return avatarPath;
        }
    }


}
