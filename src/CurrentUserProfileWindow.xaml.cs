/*
 * A profile window for the signed-in user: it edits profile fields, picks and uploads an avatar,
 * manages MFA providers and backup codes, and signs out. Opening with a calling point snapshots
 * the user's profile fields into oldProfileValues, and each successful save refreshes that
 * snapshot. On unload, any field on RmsService.Default.User that differs from the snapshot is
 * copied back, so changes that were never saved are dropped. Save and avatar picking share one
 * CancellationTokenSource, so starting either cancels the other. A picked avatar is first stored
 * locally, and its path waits in lastAvatar until a save uploads it.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using WhiteboardBase;

namespace ClientVelvevo
{
    /// <summary>
    /// Interaction logic for CurrentUserProfileWindow.xaml
    /// </summary>
    public partial class CurrentUserProfileWindow : PopWindow, ISingleWindow
    {
        /// <summary>
        /// Holds the profile values that unload restores. Only the constructor taking a calling
        /// point fills it at creation; the parameterless constructor leaves it at its defaults
        /// until the first save.
        /// </summary>
        private ProfileValues oldProfileValues = new ProfileValues();
        /// <summary>
        /// Path of a locally saved avatar that has not been uploaded yet. ButtonNewAvatar_Click
        /// sets it, and a successful upload during save clears it; null or empty means nothing is
        /// pending.
        /// </summary>
        private string lastAvatar;
        /// <summary>
        /// At most one live token exists at a time, because each handler calls StopSave before
        /// creating a new source.
        /// </summary>
        CancellationTokenSource saveCTS;
        /// <summary>
        /// Screen point used on load to place the window below it; it is (0,0) when the
        /// parameterless constructor is used.
        /// </summary>
        private Point callingPoint;

        /// <summary>
        /// Registered with a key, so only this class can set it through the private setter, while
        /// XAML and other code can still read and bind it. It defaults to false, and each change
        /// triggers measure, arrange and render.
        /// </summary>
        public static readonly DependencyPropertyKey IsBusyPropertyKey = DependencyProperty.RegisterReadOnly("IsBusy", typeof(bool), typeof(CurrentUserProfileWindow), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly System.Windows.DependencyProperty IsBusyProperty = IsBusyPropertyKey.DependencyProperty;
        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            private set { SetValue(IsBusyPropertyKey, value); }
        }

        public CurrentUserProfileWindow()
        {
            this.InitializeComponent();
            this.MakeDragging();
        }

        /// <summary>
        /// Chains to the parameterless constructor, so InitializeComponent and dragging setup run
        /// before the snapshot is taken.
        /// </summary>
        public CurrentUserProfileWindow(Point callingPoint) : this()
        {
            this.callingPoint = callingPoint;
            // не хорошо на весь объект сразу копировать 
            this.oldProfileValues.CopyPropertiesFrom(RmsService.Default.User);
        }

        protected override void OnLoaded()
        {
            base.OnLoaded();

            WhiteboardBase.TouchUtils.MousePointerDevice.RegisterEvents(this.MainGrid);
            MoveBelowCallingPoint(this.callingPoint);
            
        }

        protected override void OnUnloaded()
        {
            base.OnUnloaded();
            // However the window is closed, edits that were not saved are undone; after a sign-out
            // there is no user left to restore.
            if (RmsService.Default.User != null)
            {
                CloseWindow();
            }
        }

       /// <summary>
       /// The save sequence posts the whole user, stores the server's update date, uploads any
       /// pending avatar, and then re-snapshots. Any exception is logged without a message to the
       /// user, except a failed avatar upload, which shows the generic error.
       /// </summary>
       private async void ButtonSave_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as FrameworkElement;
            // A save or avatar pick that is already running is cancelled before this one takes the
            // shared field.
            this.StopSave();
            saveCTS = new CancellationTokenSource();
            var cancel = saveCTS.Token;
            try
            {
                button.IsHitTestVisible = false;
                this.IsBusy = true;
                // The true argument runs the callback on the captured UI context. When StopSave
                // cancels this token, busy is cleared at once, even if the request is still
                // outstanding.
                cancel.Register(() => {
                    this.IsBusy = false;
                }, true);
                var newDate = await SetCurrentUserProfileAsync(RmsService.Default.User, cancel);
                RmsService.Default.User.UpdateDate = newDate;

                if (! string.IsNullOrEmpty(lastAvatar))
                {
                    // Renames the local avatar file to UserId_unixSeconds.png in the same folder.
                    // For example, a server date 100 seconds after the Unix epoch gives
                    // "<UserId>_100.png". Errors are logged here and do not turn the upload into a
                    // failure.
                    Func<DateTimeOffset, Task> renameAvatarFile = async (newAvatarDate) =>
                    {
                        try
                        {
                            if (System.IO.File.Exists(lastAvatar))
                            {
                                var newFileName = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(lastAvatar),
                                    this.UserAvatar.User.UserId+"_"+newAvatarDate.ToUnixTimeSeconds()+".png");

                                await Task.Run(() => System.IO.File.Move(lastAvatar, newFileName));
                            }
                        }
                        catch (Exception ex)
                        {
                            ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
                        }
                    };
                    // The cancel token is not passed here, so the avatar upload keeps running even
                    // if a newer save is started. Once uploaded, the avatar is no longer pending.
                    if (await TryUpdateAvatarAsync(lastAvatar, renameAvatarFile)) lastAvatar = null;
                    else SetError(LanguageDictionary.Default.GetValue("ErrorRequestFailed"));
                }
                // The snapshot follows the upload, so it holds the server's avatar date.
                oldProfileValues.CopyPropertiesFrom(RmsService.Default.User);
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            }
            finally
            {
                button.IsHitTestVisible = true;
                // If the token was cancelled, the registered callback has already cleared IsBusy.
                // Skipping it here leaves the busy state to whichever operation replaced this one.
                if (!cancel.IsCancellationRequested)
                {
                    this.IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Picks an image, rejects it if it is too large, reads it off the UI thread, and stores a
        /// local copy through UserAvatar. It then records the path in lastAvatar and sets
        /// AvatarDate on the user. Nothing is uploaded until the next save.
        /// </summary>
        private async void ButtonNewAvatar_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as FrameworkElement;
            this.StopSave();
            saveCTS = new CancellationTokenSource();
            var cancel = saveCTS.Token;

            try
            {
                button.IsHitTestVisible = false;
                var dialog = new System.Windows.Forms.OpenFileDialog();
                dialog.AutoUpgradeEnabled = true;
                dialog.Filter = LanguageDictionary.Default.GetValue("ImagesDialogFilter");
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    var filePath = dialog.FileName;

                    System.IO.FileInfo info = new System.IO.FileInfo(filePath);

                    // Проверка размера файла 
                    const int MAX_FILE_SIZE = 1024 * 1024; // 1024 KB
                    // The limit is 1024 * 1024 = 1,048,576 bytes: a file of exactly that size
                    // passes, and one byte more is rejected. The finally block still re-enables
                    // the button after the early return.
                    if (info.Length > MAX_FILE_SIZE)
                    {
                        var error = string.Format(LanguageDictionary.Default
                            .GetValue("MaxFileSizeExceeded"), "1024 Kb");
                        SetError(error);
                        return;
                    }

                    // Local timestamp for the saved copy; a successful upload replaces it with the
                    // server's date.
                    var newAvatarDate = DateTimeOffset.Now;
                    byte[] data = null;
                    await Task.Run(() => data = FileUtils.ReadAllBytes(filePath)).WithCancellation(cancel);

                    lastAvatar = await this.UserAvatar.SaveAvatarImageAsync(data, newAvatarDate, false, cancel);
                    // AvatarDate now differs from the snapshot, so closing without a save reverts
                    // it.
                    RmsService.Default.User.AvatarDate = newAvatarDate;
                }
            }
            catch (OperationCanceledException)
            {
                // A cancelled token means a newer save or pick has taken over, so the handler
                // returns quietly without logging or showing an error.
                return;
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

        private void ButtonCloseError_Click(object sender, RoutedEventArgs e)
        {
            this.errorMessage.Text = string.Empty;
            this.errorGrid.Visibility = System.Windows.Visibility.Hidden;
            // Returns focus to the code box when the MFA activation panel is showing, so the user
            // can type the code again.
            if (this.mfaCode.IsVisible)
            {
                this.mfaCode.Focus();
            }
        }

        /// <summary>
        /// Loads the provider list into SecurityCnt before showing it. On failure the panel stays
        /// hidden and the generic error is shown.
        /// </summary>
        private async void ButtonUserSecurity_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.IsBusy = true;
                this.SecurityCnt.DataContext = await RmsService.Default.GetMfaProvidersAsync();
                this.SecurityCnt.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
                this.SecurityCnt.Visibility = Visibility.Hidden;
                SetError(LanguageDictionary.Default.GetValue("ErrorRequestFailed"));
            }
            finally
            {
                this.IsBusy = false;
            }
        }

        /// <summary>
        /// Back steps out one level at a time: first the activation panel, then the backup codes
        /// panel, and only then the security panel itself.
        /// </summary>
        private void ButtonGoBack_Click(object sender, RoutedEventArgs e)
        {
            if (this.ActivateProviderCnt.IsVisible)
            {
                this.ActivateProviderCnt.Visibility = Visibility.Hidden;
                return;
            }

            if (this.BackupCodesCnt.IsVisible)
            {
                this.BackupCodesCnt.Visibility = Visibility.Hidden;
                return;
            }

            SecurityCnt.Visibility = Visibility.Hidden;
        }

        private async void ButtonResetBackupCodes_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.IsBusy = true;
                this.BackupCodesCnt.DataContext = await RmsService.Default.ResetMfaBackupCodesAsync();
                this.BackupCodesCnt.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
                SetError(LanguageDictionary.Default.GetValue("ErrorRequestFailed"));
            }
            finally
            {
                this.IsBusy = false;
            }
        }

        /// <summary>
        /// Chooses one of three actions from the clicked element's provider info. The backup-code
        /// entry shows its codes, and an active provider is deleted before the list reloads. Any
        /// other provider gets a challenge, shown in the activation panel with a QR code when a
        /// deep link exists.
        /// </summary>
        private async void ButtonToggleProvider_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.IsBusy = true;
                // If the DataContext is not an MfaProviderInfo, providerInfo is null and the next
                // line throws. That lands in the catch below and is reported as a failed request.
                var providerInfo = (sender as FrameworkElement).DataContext as MfaProviderInfo;

                // Показать backup codes
                if (providerInfo.IsBackupCode)
                {
                    BackupCodesCnt.DataContext = await RmsService.Default.GetMfaBackupCodesAsync();
                    BackupCodesCnt.Visibility = Visibility.Visible;
                    // Returning inside the try still runs the finally block, so IsBusy is cleared.
                    return;
                }

                // При уже активном провайдере, нажатие на него удаляет этот провайдер из текущей учетной записи
                if (providerInfo.IsActive)
                {
                    await RmsService.Default.DeleteMfaProviderAsync(providerInfo.ProviderType);
                    this.SecurityCnt.DataContext = await RmsService.Default.GetMfaProvidersAsync();
                    return;
                }

                // Показать активацию провайдера
                this.mfaCode.Text = "";
                this.ActivateProviderCnt.DataContext = await RmsService.Default.CreateMfaProviderChallengeAsync(providerInfo);
                
                // Показать QR код для Google Authenticator или DocsVision Mobile
                if (!string.IsNullOrEmpty(providerInfo.ProviderSetup?.DeepLink))
                {
                    // The generated value is parsed as a Uri and loaded as the QR image. The
                    // encoded secret is shown next to it, so the user can also enter it by hand.
                    var qrCodeUri = Utils.QRCodeGenerate(providerInfo.ProviderSetup.DeepLink, true);
                    this.QrProviderCnt.DataContext = new QrProviderInfo
                    {
                        Image = await ImageUtils.GetBitmapImageFromUriAsync(new Uri(qrCodeUri)),
                        
                        EncodedSecret = providerInfo.ProviderSetup.EncodedSecret
                    };
                    this.QrProviderCnt.Visibility = Visibility.Visible;
                }
                else
                {
                    this.QrProviderCnt.Visibility = Visibility.Hidden;
                }
              
                this.ActivateProviderCnt.Visibility = Visibility.Visible;
                this.mfaCode.Focus();
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
                SetError(LanguageDictionary.Default.GetValue("ErrorRequestFailed"));
            }
            finally
            {
                this.IsBusy = false;
            }
        }

        /// <summary>
        /// Verifies the typed code against the challenge bound to the clicked element. An empty
        /// code throws on purpose, so it takes the same path as a server rejection: the box is
        /// cleared and the generic error is shown. On success the provider list reloads and the
        /// activation panel closes.
        /// </summary>
        private async void ButtonMfaCodeVerification_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.IsBusy = true;
                if (string.IsNullOrEmpty(this.mfaCode.Text))
                {
                    throw new NullReferenceException("Code is empty");
                }

                await RmsService.Default.AddMfaProviderAsync(
                    (sender as FrameworkElement).DataContext as MfaProviderChallenge, this.mfaCode.Text);

                this.SecurityCnt.DataContext = await RmsService.Default.GetMfaProvidersAsync();
                this.ActivateProviderCnt.Visibility = Visibility.Hidden;
            }
            catch (Exception)
            {
                this.mfaCode.Text = "";
                SetError(LanguageDictionary.Default.GetValue("ErrorRequestFailed"));
            }
            finally
            {
                this.IsBusy = false;
            }
        }

        private async void ButtonUserDisconnect_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as FrameworkElement;
            try
            {
                button.IsHitTestVisible = false;
                // Waits for the click animation before the meeting is closed and the window goes
                // away.
                await Task.Delay(AppBase.ClickAnimationTime);

                await Messenger.Default.NotifyAsync("AppCloseCurrentMeeting");

                // External users only get their token invalidated. Other users are logged out,
                // their stored account is cleared, and the server URL is reset to the owner's
                // configured default.
                if (RmsService.Default.User?.IsExternal ?? false)
                {
                    await RmsService.Default.TryInvalidateTokenAsync();
                }
                else
                {
                    RmsService.Default.Logout();
                    ApplicationManager.Default.ClearRmsAccount();
                    ApplicationManager.Default.RmsServerUrl = AppBase.Current.OwnerCustomizations.RmsServerUrl;
                }
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            }
            finally
            {
                button.IsHitTestVisible = true;
                // The window closes even if sign-out throws; the exception is logged.
                this.TryClose();
            }
        }

        /// <summary>
        /// Called from OnUnloaded after confirming that a user still exists. The window is closed
        /// first, and then unsaved edits are reverted.
        /// </summary>
        private void CloseWindow()
        {
            this.TryClose();
            RestoreCurrentProfileValuesIfNecessary();
        }

        private void SetError(string error)
        {
            this.errorMessage.Text = error;
            this.errorGrid.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Copies the snapshot back only when at least one of the six fields differs. Strings
        /// compare by value, and the nullable AvatarDate is equal when both are null.
        /// </summary>
        private void RestoreCurrentProfileValuesIfNecessary()
        {
            if (RmsService.Default.User.NickName != oldProfileValues.NickName
                || RmsService.Default.User.FirstName != oldProfileValues.FirstName
                || RmsService.Default.User.LastName != oldProfileValues.LastName
                || RmsService.Default.User.City != oldProfileValues.City
                || RmsService.Default.User.VisibleForSearch != oldProfileValues.VisibleForSearch
                || RmsService.Default.User.AvatarDate != oldProfileValues.AvatarDate)
            {
                RmsService.Default.User.CopyPropertiesFrom(oldProfileValues);
            }
        }

        /// <summary>
        /// Cancelling fires the callback registered by ButtonSave_Click, which clears busy. The
        /// source is then disposed and the field cleared; when no source exists, nothing happens.
        /// </summary>
        private void StopSave()
        {
            saveCTS?.TryCancel();
            this.saveCTS?.Dispose();
            this.saveCTS = null;
        }
        /// <summary>
        /// Gets a bearer token, posts the whole user as JSON, and returns the server's update date.
        /// A non-success status throws HttpRequestException. TrimEnd removes any trailing slashes
        /// from ChatServerUrl, so the path always joins with a single slash.
        /// </summary>
        public async Task<DateTimeOffset> SetCurrentUserProfileAsync(RmsUser user, CancellationToken cancel = default(CancellationToken))
        {
            var token = await RmsService.Default.GetTokenAsync(cancel);
            using (var handler = new BearerDelegatingHandler(token.AccessToken))
            using (var client = HttpClientFactory.Create(handler))
            {
                var url = user.ChatServerUrl.TrimEnd('/') + "/api/GlobalChat/SetCurrentUserProfile/";
                var response = await client.PostAsJsonAsync(url, user, cancel);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsAsync<DateTimeOffset>(cancel);
            }
        }

        /// <summary>
        /// Returns false instead of throwing for any failure: reading the file, the upload, or
        /// onComplete. onComplete runs before AvatarDate and UpdateDate take the server's date. The
        /// lastAvatar parameter hides the field of the same name.
        /// </summary>
        public async Task<bool> TryUpdateAvatarAsync(string lastAvatar,
            Func<DateTimeOffset, Task> onComplete = null, CancellationToken cancel = default(CancellationToken))
        {
            try
            {
                var data = await Task.Run(() => FileUtils.ReadAllBytes(lastAvatar));
                var newDate = await SetCurrentUserAvatarAsync(data, cancel);
                if (onComplete != null)
                {
                    await onComplete(newDate);
                }
                RmsService.Default.User.AvatarDate = newDate;
                RmsService.Default.User.UpdateDate = newDate;
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Sends the bytes as a single multipart part named avatar.png with a bearer header, and
        /// returns the date the server reports. A non-success status throws.
        /// </summary>
        public async Task<DateTimeOffset> SetCurrentUserAvatarAsync(byte[] byteArray, CancellationToken cancel = default(CancellationToken))
        {
            var token = await RmsService.Default.GetTokenAsync(cancel);
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);
                using (var content = new MultipartFormDataContent())
                using (var fileContent = new ByteArrayContent(byteArray))
                {
                    fileContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment") { FileName = "avatar.png" };
                    content.Add(fileContent);
                    var url = RmsService.Default.User.ChatServerUrl.TrimEnd('/') + "/api/GlobalChat/SetCurrentUserAvatar";
                    var response = await client.PostAsync(url, content, cancel);
                    response.EnsureSuccessStatusCode();
                    return await response.Content.ReadAsAsync<DateTimeOffset>();
                }
            }
        }
    }


    /// <summary>
    /// The six user fields that the window snapshots, compares on unload, and restores.
    /// </summary>
    public class ProfileValues
    {
        public string NickName { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string City { get; set; }

        public bool VisibleForSearch { get; set; }

        public DateTimeOffset? AvatarDate { get; set; }
    }

    /// <summary>
    /// Data for the QR panel: the rendered QR image and the secret it encodes.
    /// </summary>
    public class QrProviderInfo
    {
        public ImageSource Image { get; set; }
        public String EncodedSecret { get; set; }
    }

}
