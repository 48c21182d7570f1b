/*
 * Shows a round room avatar: up to two initials over a colour seeded from the room's destination
 * id and, when the room has an avatar date, a PNG cached on disk under a name built from that id
 * and date. Room changes, the Loaded event and AvatarDate changes all lead to LoadAvatar, which
 * cancels the previous load through the shared loadCTS before starting. If the cached file is
 * missing, it downloads it from the group or user avatar service, deletes older files for the same
 * id and writes the new one. SaveAvatarImageAsync writes caller-supplied bytes using the same
 * naming scheme. Both paths do their file work for an id under one semaphore from a static
 * dictionary shared by every instance.
 */
using ClientVelvevo.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.TextFormatting;
using WhiteboardBase;

namespace ClientVelvevo
{
    /// <summary>
    /// Interaction logic for RoomAvatar.xaml
    /// </summary>
    public partial class RoomAvatar : UserControl
    {
        public static readonly DependencyProperty RoomProperty = DependencyProperty.Register(
            nameof(Room), typeof(RoomInfo), typeof(RoomAvatar),
            new PropertyMetadata(OnRoomChanged));

        public RoomInfo Room
        {
            get { return (RoomInfo)GetValue(RoomProperty); }
            set { SetValue(RoomProperty, value); }
        }

        static void OnRoomChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as RoomAvatar).OnRoomChanged(e);
        }
        /// <summary>
        /// Moves the PropertyChanged subscription from the old room to the new one, so AvatarDate
        /// updates are only followed on the current room, then redraws.
        /// </summary>
        void OnRoomChanged(DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue != null)
                (e.OldValue as RoomInfo).PropertyChanged -= Room_PropertyChanged;
            if (e.NewValue != null)
                (e.NewValue as RoomInfo).PropertyChanged += Room_PropertyChanged;

            LoadAvatar();
        }

        public static readonly DependencyProperty StorageFolderProperty = DependencyProperty.Register(
            nameof(StorageFolder), typeof(string), typeof(RoomAvatar));

        public string StorageFolder
        {
            get { return (string)GetValue(StorageFolderProperty); }
            set { SetValue(StorageFolderProperty, value); }
        }

        public RoomAvatar()
        {
            InitializeComponent();

            Loaded += RoomAvatar_Loaded;
            Unloaded += RoomAvatar_Unloaded;
            SizeChanged += RoomAvatar_SizeChanged;
        }
        /// <summary>
        /// Zero sizes are skipped. For a 64×48 control the corner radius is 32, the border is
        /// max(1, 2) = 2 and the text is 16; at width 20 the border stays at the 1 minimum.
        /// </summary>
        void RoomAvatar_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.NewSize.Width > 0 && e.NewSize.Height > 0)
            {
                avatarBg.Clip = new RectangleGeometry
                {
                    RadiusX = e.NewSize.Width / 2,
                    RadiusY = e.NewSize.Height / 2,
                    Rect = new Rect(0, 0, e.NewSize.Width, e.NewSize.Height)
                };
                avatarBorder.CornerRadius = new CornerRadius(e.NewSize.Width / 2);
                avatarBorder.BorderThickness = new Thickness(Math.Max(1, e.NewSize.Width / 32));
                avatarTxt.FontSize = e.NewSize.Height / 3;
                avatarTxt.LineHeight = e.NewSize.Height / 3;
            }
        }

        /// <summary>
        /// Holds the token of the most recent LoadAvatar call; each new load cancels and replaces
        /// it, and unloading cancels and clears it.
        /// </summary>
        CancellationTokenSource loadCTS;
        void RoomAvatar_Unloaded(object sender, RoutedEventArgs e)
        {
            loadCTS?.TryCancel();
            loadCTS?.Dispose();
            loadCTS = null;

            // Unsubscribes when the control is unloaded. OnRoomChanged subscribes again whenever
            // Room changes, and RoomAvatar_Loaded when the control is loaded again.
            if (Room != null)
                Room.PropertyChanged -= Room_PropertyChanged;
        }
        void RoomAvatar_Loaded(object sender, RoutedEventArgs e)
        {
            if (Room != null)
            {
                // Removing before adding keeps the handler attached once when OnRoomChanged
                // already subscribed before the control was loaded.
                Room.PropertyChanged -= Room_PropertyChanged;
                Room.PropertyChanged += Room_PropertyChanged;
            }
            LoadAvatar();
        }
        void Room_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only AvatarDate causes a reload; a change to Name alone leaves the initials as they
            // are until the next load.
            if (e.PropertyName == nameof(RoomInfo.AvatarDate))
            {
                LoadAvatar();
            }
        }
        async void LoadAvatar()
        {
            // Loads before the control is loaded are skipped. RoomAvatar_Loaded loads again once
            // the control is on screen.
            if (!IsLoaded)
                return;

            loadCTS?.TryCancel();
            loadCTS?.Dispose();
            loadCTS = new CancellationTokenSource();
            var cancel = loadCTS.Token;

            // Room is read once so that every step after the awaits works on the same room, even
            // if Room is replaced in the meantime.
            var currentRoom = Room;

            if (currentRoom == null)
            {
                avatarBg.Background = Brushes.LightGray;
                avatarTxt.Text = "";
                avatarImage.Source = null;
                return;
            }

            var roomName = currentRoom.Name ?? "";
            // Only ASCII letters and digits are kept, so "#dev team" becomes "devteam" and shows
            // "DE"; a name with none of them shows no initials.
            roomName = Regex.Replace(roomName, "[^A-Za-z0-9]", "");

            // Seeding with the id's hash gives the same id the same colour within the process;
            // each channel falls between 120 and 219 because the upper bound of Next is exclusive.
            var rnd = new System.Random(currentRoom.DestinationId.GetHashCode());
            var roomBrush = new SolidColorBrush(Color.FromRgb((byte)rnd.Next(120, 220), (byte)rnd.Next(120, 220), (byte)rnd.Next(120, 220)));

            avatarTxt.Text = roomName?.Substring(0, Math.Min(2, roomName?.Length ?? 0)).ToUpper();
            avatarBg.Background = roomBrush;

            if (currentRoom.AvatarDate != null)
            {
                // The date in seconds is part of the name, so id 42 with seconds 100 maps to
                // "42_100.png". A newer AvatarDate therefore misses the existing-file check and
                // triggers a download.
                var fileName = $"{currentRoom.DestinationId}_{currentRoom.AvatarDate.Value.ToUnixTimeSeconds()}.png";
                var storageFolder = FileUtils.GetAbsolutePath(StorageFolder ?? "{Temp}");
                var avatarPath = Path.Combine(storageFolder, fileName);

                // SaveAvatarImageAsync uses the same lowercased id key, so a save and a load for
                // one room never touch its files at the same time.
                var locker = lockerFiles.GetOrAdd(currentRoom.DestinationId.ToString().ToLower(), key =>
                {
                    return new SingleSemaphore();
                });
                try
                {
                    // If the wait is cancelled or fails, the method returns without changing the
                    // picture and without releasing the semaphore it never acquired.
                    await locker.WaitAsync(cancel);
                }
                catch
                {
                    return;
                }
                try
                {
                    var avatarExists = File.Exists(avatarPath);
                    if (!avatarExists)
                    {
                        Tuple<string, byte[], string> response;
                        if (currentRoom.IsGroup)
                            response = await RmsRoomsService.Default.GetGroupAvatarAsync(currentRoom.DestinationId, cancel);
                        else
                            response = await RmsService.Default.GetUserAvatarAsync(currentRoom.DestinationId, cancel);

                        await Task.Run(() =>
                        {
                            if (!Directory.Exists(storageFolder))
                            {
                                Directory.CreateDirectory(storageFolder);
                            }

                            // The pattern matches every cached date for this id, so stale avatars
                            // are removed before the new file is written; cancellation is checked
                            // between deletions.
                            var oldFiles = Directory.GetFiles(storageFolder, $"{currentRoom.DestinationId}_*.png");
                            foreach (var it in oldFiles)
                            {
                                cancel.ThrowIfCancellationRequested();
                                File.Delete(it);
                            }

                            FileUtils.WriteAllBytes(avatarPath, response.Item2);
                        });
                        avatarExists = true;
                    }

                    if (avatarExists)
                    {
                        // Reads the file off the UI thread, then checks the token so a load that
                        // was overtaken does not replace a newer picture.
                        var imageBytes = await Task.Run(() => FileUtils.ReadAllBytes(avatarPath));
                        cancel.ThrowIfCancellationRequested();

                        var image = new BitmapImage();
                        using (var stream = new MemoryStream(imageBytes))
                        {
                            image.BeginInit();
                            // OnLoad decodes the whole image during EndInit, which is what allows
                            // the memory stream to be disposed right after.
                            image.CacheOption = BitmapCacheOption.OnLoad;
                            image.StreamSource = stream;
                            image.EndInit();
                        }

                        avatarImage.Source = image;
                    }
                    else
                    {
                        avatarImage.Source = null;
                    }
                }
                catch (OperationCanceledException) when (cancel.IsCancellationRequested)
                {
                    // A newer load or the unload took over, so the picture is left to it.
                }
                catch (Exception ex)
                {
                    // Any other failure, including a failed download or write, clears the picture
                    // and reports the error; the logger may not be registered, hence the null
                    // check.
                    avatarImage.Source = null;
                    ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
                }
                finally
                {
                    // Runs only after a successful wait, so the semaphore is released on every
                    // path that acquired it.
                    locker.TryRelease();
                }
            }
            else
            {
                avatarImage.Source = null;
            }
        }

        /// <summary>
        /// Writes the given bytes as a PNG under the same id_seconds naming and returns the full
        /// path. Without a Room the id is "newRoomAvatar". Unlike LoadAvatar, a cancelled wait
        /// throws to the caller. With deleteOld, every file for the id is removed first, including
        /// one with the same name, which is then rewritten.
        /// </summary>
        public async Task<string> SaveAvatarImageAsync(byte[] data, DateTimeOffset avatarDate, bool deleteOld, CancellationToken cancel = default)
        {
            var avatarId = Room == null ? "newRoomAvatar" : Room.DestinationId.ToString();
            var fileName = $"{avatarId}_{avatarDate.ToUnixTimeSeconds()}.png";
            var storageFolder = FileUtils.GetAbsolutePath(StorageFolder ?? "{Temp}");
            var avatarPath = Path.Combine(storageFolder, fileName);

            var locker = lockerFiles.GetOrAdd(avatarId.ToLower(), key =>
            {
                return new SingleSemaphore();
            });

            await locker.WaitAsync(cancel);
            try
            {
                await Task.Run(() =>
                {
                    if (!Directory.Exists(storageFolder))
                    {
                        Directory.CreateDirectory(storageFolder);
                    }


                    if (deleteOld)
                    {
                        var oldFiles = Directory.GetFiles(storageFolder, $"{avatarId}_*.png");
                        foreach (var it in oldFiles)
                        {
                            cancel.ThrowIfCancellationRequested();
                            File.Delete(it);
                        }
                    }

                    FileUtils.WriteAllBytes(avatarPath, data);
                });
            }
            finally
            {
                locker.TryRelease();
            }
            return avatarPath;
        }

        /// <summary>
        /// Static, so all instances share one semaphore per lowercased avatar id; GetOrAdd ensures
        /// concurrent callers receive the same entry.
        /// </summary>
        static ConcurrentDictionary<string, SingleSemaphore> lockerFiles = new ConcurrentDictionary<string, SingleSemaphore>();
    }
}
