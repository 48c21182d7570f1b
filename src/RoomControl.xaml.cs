/*
 * Drives a room details panel that shows one RoomInfo, lets the creator of a group edit its member
 * list and invite emails, and reports outcomes to its host through events. Setting Room resets the
 * panel to the details view and rebuilds the working user and email collections. Edits change only
 * those collections until the save button pushes them to RmsRoomsService. SetVisibleState switches
 * between four views, and the back button walks them in reverse before raising GoBack. Avatar
 * picking and saving share saveCTS, so starting either one cancels the other, while searchCTS
 * debounces user lookups.
 */
using Artefact.Animation;
using ClientVelvevo.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Design;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using WhiteboardBase;

namespace ClientVelvevo
{
	/// <summary>
	/// Interaction logic for RoomControl.xaml
	/// </summary>
	public partial class RoomControl : UserControl
	{
		public event EventHandler GoBack;
		/// <summary>
		/// Raised with true when a save starts, and with false when it finishes or its token is
		/// cancelled.
		/// </summary>
		public event ParamEventHandler<bool> InLoading;
		public event ParamEventHandler<RoomInfo> Saved;
		/// <summary>
		/// Raised by the enter button with the current Room; the control itself does not connect.
		/// </summary>
		public event ParamEventHandler<RoomInfo> ConnectToThisRoom;
		/// <summary>
		/// Carries a localized message when leaving or deleting the room fails.
		/// </summary>
		public event ParamEventHandler<string> ErrorOccurred;
		/// <summary>
		/// Raised just before GoBack, once the service confirms that the room was left or deleted.
		/// </summary>
		public event ParamEventHandler<RoomInfo> Deleted;

		/// <summary>
		/// Every change of Room, including the change to null on unload, runs OnRoomChanged to
		/// reset the panel.
		/// </summary>
		public static readonly DependencyProperty RoomProperty = DependencyProperty.Register(nameof(Room), typeof(RoomInfo), typeof(RoomControl),
																	 new PropertyMetadata(default(RoomInfo), OnRoomChanged));
		public RoomInfo Room
		{
			get { return (RoomInfo)GetValue(RoomProperty); }
			set { SetValue(RoomProperty, value); }
		}

		/// <summary>
		/// Local path of an avatar image stored by ButtonAvatar_Click but not yet uploaded; cleared
		/// when Room changes or after the upload that used it.
		/// </summary>
		private string lastAvatar;
		/// <summary>
		/// Cancels the avatar pick or save in progress; StopSave disposes it and each new operation
		/// creates a fresh source.
		/// </summary>
		private CancellationTokenSource saveCTS;
		/// <summary>
		/// Cancels the pending debounced user search; null when no search is running.
		/// </summary>
		private CancellationTokenSource searchCTS;

		private static void OnRoomChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((RoomControl)d).OnRoomChanged();
		}

		/// <summary>
		/// Resets transient state for the new room: the pending avatar, both overlays and the view.
		/// Only a group created by the signed-in user is editable. For groups the member list is
		/// copied into a new collection, so edits stay local until saved, and the email list starts
		/// empty so that it gathers only newly added addresses.
		/// </summary>
		private void OnRoomChanged()
		{
			lastAvatar = null;
			RequestGrid.Visibility = Visibility.Collapsed;
			ErrorGrid.Visibility = Visibility.Collapsed;
			SetVisibleState(VisibleState.Details);


			if (Room != null)
			{
				// For non-group rooms and a null Room, CanEdit is set false and the previous user
				// and email collections are left as they were.
				if (Room.IsGroup)
				{
					if (Room.GroupInfo.CreatedbyUserId == WhiteboardBase.RmsService.Default.User.UserId)
					{
						CanEdit = true;
					}
					else
					{
						CanEdit = false;
					}

					// A null Users list gives an empty working collection, the same as an empty
					// list.
					if (Room.GroupInfo?.Users?.Any() == true)
					{
						SelectedUsersCollection = new ObservableCollection<ServiceUser>(Room.GroupInfo.Users);
					}
					else
					{
						SelectedUsersCollection = new ObservableCollection<ServiceUser>();
					}
					SelectedEmailsCollection = new ObservableCollection<string>();
				}
				else
				{
					CanEdit = false;
				}
			}
			else
			{
				CanEdit = false;
			}

		}

		public static readonly DependencyProperty CanEditProperty = DependencyProperty.Register(nameof(CanEdit), typeof(bool), typeof(RoomControl),
																	 new PropertyMetadata(false));
		/// <summary>
		/// When editing a group, is it true if the user is a moderator and can change the users and emails of the group chat. Along with some buttons visibility.
		/// </summary>
		public bool CanEdit
		{
			get { return (bool)GetValue(CanEditProperty); }
			private set { SetValue(CanEditProperty, value); }
		}

		/// <summary>
		/// Working copy of the group members, changed by tap-to-add and remove; written to
		/// GroupInfo.Users only on save.
		/// </summary>
		public static readonly DependencyProperty SelectedUsersCollectionProperty =
			   DependencyProperty.Register(nameof(SelectedUsersCollection), typeof(ObservableCollection<ServiceUser>), typeof(RoomControl), new PropertyMetadata(default(ObservableCollection<ServiceUser>)));
		public ObservableCollection<ServiceUser> SelectedUsersCollection
		{
			get { return (ObservableCollection<ServiceUser>)GetValue(SelectedUsersCollectionProperty); }
			private set { SetValue(SelectedUsersCollectionProperty, value); }
		}

		/// <summary>
		/// Addresses added in this session; on save, those not already in GroupInfo.Emails are sent
		/// as invites.
		/// </summary>
		public static readonly DependencyProperty SelectedEmailsCollectionProperty =
			   DependencyProperty.Register(nameof(SelectedEmailsCollection), typeof(ObservableCollection<string>), typeof(RoomControl), new PropertyMetadata(default(ObservableCollection<string>)));
		public ObservableCollection<string> SelectedEmailsCollection
		{
			get { return (ObservableCollection<string>)GetValue(SelectedEmailsCollectionProperty); }
			private set { SetValue(SelectedEmailsCollectionProperty, value); }
		}

		/// <summary>
		/// Read-only to bindings; replaced by TrySearchUsers and cleared when the add-user view
		/// opens.
		/// </summary>
		public static readonly DependencyPropertyKey UsersFoundPropertyKey =
			   DependencyProperty.RegisterReadOnly(nameof(UsersFound), typeof(ObservableCollection<ServiceUser>), typeof(RoomControl), new PropertyMetadata(default(ObservableCollection<ServiceUser>)));
		public static readonly DependencyProperty UsersFoundProperty = UsersFoundPropertyKey.DependencyProperty;
		public ObservableCollection<ServiceUser> UsersFound
		{
			get { return (ObservableCollection<ServiceUser>)GetValue(UsersFoundProperty); }
			private set { SetValue(UsersFoundPropertyKey, value); }
		}


		public RoomControl()
		{
			InitializeComponent();

			this.Unloaded += RoomControl_Unloaded;
			ListBoxFound.ItemTap += ListBoxFound_ItemTap;
		}

		/// <summary>
		/// Clearing Room on unload triggers OnRoomChanged, which drops the pending avatar and
		/// resets the view, so a reloaded control starts fresh.
		/// </summary>
		private void RoomControl_Unloaded(object sender, RoutedEventArgs e)
		{
			if (Room != null)
			{
				Room = null;
			}
		}

		/// <summary>
		/// Back steps out of the innermost view: either add panel returns to Users, Users returns
		/// to Details, and only from Details is GoBack raised.
		/// </summary>
		private void ButtonGoBack_Click(object sender, RoutedEventArgs e)
		{
			if (AddEmailCnt.Visibility == Visibility.Visible)
			{
				SetVisibleState(VisibleState.Users);
			}
			else if (AddUserCnt.Visibility == Visibility.Visible)
			{
				SetVisibleState(VisibleState.Users);
			}
			else if (UsersGrid.Visibility == Visibility.Visible)
			{
				SetVisibleState(VisibleState.Details);
			}
			else
			{
				GoBack?.Invoke(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Asks GenerateRandomKey for a key of length 4 drawn from the ten digit strings and writes
		/// it only to the local RoomInfo.
		/// </summary>
		private void ResetPinButtonEx_Click(object sender, RoutedEventArgs e)
		{
			ButtonEx button = sender as ButtonEx;

			try
			{
				// Turning off hit testing blocks repeated clicks, and finally turns it back on
				// even when an exception is swallowed.
				button.IsHitTestVisible = false;

				string newPin = StringExtensions.GenerateRandomKey(4,
				   "0", "1", "2", "3", "4", "5", "6", "7", "8", "9");

				if (newPin != null)
				{
					Room.ClientPin = newPin;
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				button.IsHitTestVisible = true;
			}
		}

		private void ButtonEnterRoom_Click(object sender, RoutedEventArgs e)
		{
			ButtonEx button = sender as ButtonEx;

			try
			{
				button.IsHitTestVisible = false;

				ConnectToThisRoom?.Invoke(this, new ParamEventArgs<RoomInfo>(Room));
			}
			catch (Exception)
			{
			}
			finally
			{
				button.IsHitTestVisible = true;
			}
		}

		/// <summary>
		/// Adding is keyed by UserId, so tapping a user who is already selected keeps a single
		/// entry but still shows the confirmation.
		/// </summary>
		private void ListBoxFound_ItemTap(object sender, TapItemEventArgs e)
		{
			if (e.Element.DataContext is ServiceUser user)
			{
				if (!SelectedUsersCollection.Any(u => u.UserId == user.UserId))
				{
					SelectedUsersCollection.Add(user);
				}

				ShowInfoMessage(LanguageDictionary.Default.GetValue("MemberAdded"));
			}
		}

		/// <summary>
		/// Builds the invite text from a per-language template. For example, culture "de" reads
		/// de.InviteText.txt, and en.InviteText.txt is used when that file is missing.
		/// </summary>
		private void ButtonCopyShareMeetingLink_Click(object sender, RoutedEventArgs e)
		{
			ButtonEx button = sender as ButtonEx;

			try
			{
				button.IsHitTestVisible = false;

				if (!string.IsNullOrEmpty(Room.SharedLink))
				{
					string inviteTemplateFile = AppBase.Current.CurrentCulture.TwoLetterISOLanguageName + ".InviteText.txt";
					string filePath = FileUtils.GetAbsolutePath("{AppFolder}/MailTemplate/" + inviteTemplateFile);
					string mailBody = null;

					if (!File.Exists(filePath))
					{
						filePath = FileUtils.GetAbsolutePath("{AppFolder}/MailTemplate/en.InviteText.txt");
					}

					if (File.Exists(filePath))
					{
						mailBody = FileUtils.ReadAllText(filePath);
					}

					if (!string.IsNullOrEmpty(mailBody))
					{
						mailBody = mailBody.Replace("{MeetingName}", Room.Name);
						// Trailing slashes are trimmed from the server URL before SharedLink is
						// appended as is.
						mailBody = mailBody.Replace("{MeetingURL}",
							ApplicationManager.Default.RmsServerUrl.TrimEnd('/') + Room.SharedLink);

						mailBody = mailBody.Replace("{ShortID}", Room.ShortId);
						mailBody = mailBody.Replace("{ClientPin}", Room.ClientPin);
						mailBody = mailBody.Replace("{ServerURL}",
							ApplicationManager.Default.RmsServerUrl.TrimEnd('/'));

						string webAppUrl = WhiteboardBase.RmsService.Default.GetWebAppServerUrl();
						// The join link passes ShortId and ClientPin as query parameters to the
						// web app's /join path.
						string webAppJoinLink = $"{webAppUrl.TrimEnd('/')}/join?meetingId={Room.ShortId}&pin={Room.ClientPin}";

						mailBody = mailBody.Replace("{WebAppLink}", webAppJoinLink);
					}

					Clipboard.SetText(mailBody);
					ShowInfoMessage(LanguageDictionary.Default.GetValue("ShareMeetingCopied"));
				}

			}
			catch
			{
			}
			finally
			{
				button.IsHitTestVisible = true;
			}
		}

		/// <summary>
		/// Only opens the confirmation overlay; the Tag "Leave" tells ButtonConfirmRequest_Click
		/// which action to run. The message asks to leave a group or to delete any other room.
		/// </summary>
		private void ButtonLeaveOrDeleteRoom_Click(object sender, RoutedEventArgs e)
		{
			ButtonEx button = sender as ButtonEx;

			try
			{
				button.IsHitTestVisible = false;

				ButtonConfirmRequest.Tag = "Leave";

				RequestMessage.Text = Room.IsGroup
					   ? LanguageDictionary.Default.GetValue("LeaveRoomRequest")
					   : LanguageDictionary.Default.GetValue("DeleteRoomRequest");

				RequestGrid.Visibility = Visibility.Visible;
			}
			catch (Exception)
			{

			}
			finally
			{
				button.IsHitTestVisible = true;
			}
		}

		/// <summary>
		/// Dispatches on the Tag set by the button that opened the overlay; only "Leave", in any
		/// letter case, is handled. After the await, the view returns to Details whether or not the
		/// request succeeded.
		/// </summary>
		private async void ButtonConfirmRequest_Click(object sender, RoutedEventArgs e)
		{
			ButtonEx button = sender as ButtonEx;

			try
			{
				button.IsHitTestVisible = false;

				// LeaveOrDeleteRoom raises GoBack itself on success only.
				if (string.Equals(button.Tag.ToString(), "Leave", StringComparison.OrdinalIgnoreCase))
				{
					await LeaveOrDeleteRoom();

					SetVisibleState(VisibleState.Details);
				}
			}
			catch (Exception)
			{

			}
			finally
			{
				button.IsHitTestVisible = true;
			}
		}

		/// <summary>
		/// Closes both the confirmation overlay and the error overlay.
		/// </summary>
		private void ButtonRejectRequest_Click(object sender, RoutedEventArgs e)
		{
			RequestGrid.Visibility = Visibility.Collapsed;
			ErrorGrid.Visibility = Visibility.Collapsed;
		}

		/// <summary>
		/// Picks an image, stores it locally through RoomAvatar, and stamps the room with a new
		/// AvatarDate. The upload waits for ButtonAddOrUpdateRoom_Click.
		/// </summary>
		private async void ButtonAvatar_Click(object sender, RoutedEventArgs e)
		{
			FrameworkElement button = sender as FrameworkElement;

			// Cancels any running save or earlier pick, because both use saveCTS.
			StopSave();
			saveCTS = new CancellationTokenSource();
			CancellationToken cancel = saveCTS.Token;

			try
			{
				button.IsHitTestVisible = false;
				// The room is kept so that a pick outliving it does not land on the next room.
				RoomInfo room = Room;

				var dialog = new System.Windows.Forms.OpenFileDialog();
				dialog.AutoUpgradeEnabled = true;
				dialog.Filter = LanguageDictionary.Default.GetValue("ImagesDialogFilter");
				if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					string filePath = dialog.FileName;

					FileInfo fileInfo = new FileInfo(filePath);
					// The limit is 1024 * 1024 = 1048576 bytes. A 1048577-byte file shows the
					// error overlay and nothing is stored.
					if (fileInfo.Length > 1024 * 1024)
					{
						var fileSize = "1024 Kb";

						string message = string.Format(LanguageDictionary.Default.GetValue("MaxFileSizeExceeded"), fileSize);
						ErrorMessage.Text = message;

						ErrorGrid.Visibility = Visibility.Visible;

						return;
					}
					// Taken before reading, so the same value goes to the stored image and to
					// Room.AvatarDate.
					var newAvatarDate = DateTimeOffset.Now;

					byte[] data = null;
					// The read runs off the UI thread, and WithCancellation lets a later StopSave
					// abandon the wait.
					await Task.Run(() => data = FileUtils.ReadAllBytes(filePath)).WithCancellation(cancel);

					string avatarPath = await RoomAvatar.SaveAvatarImageAsync(data, newAvatarDate, false, cancel);
					if (Room != room) return;
					lastAvatar = avatarPath;

					Room.AvatarDate = newAvatarDate;
				}
			}
			catch (OperationCanceledException)
			{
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
		/// For an editable group, writes the working users, invites only new emails, pushes meeting
		/// and group data, then uploads any pending avatar and renames its local file. Other rooms
		/// send nothing and raise Saved unchanged. Any exception is logged and Saved is skipped.
		/// </summary>
		private async void ButtonAddOrUpdateRoom_Click(object sender, RoutedEventArgs e)
		{
			FrameworkElement button = sender as FrameworkElement;

			StopSave();
			saveCTS = new CancellationTokenSource();
			CancellationToken cancel = saveCTS.Token;

			try
			{
				button.IsHitTestVisible = false;

				SetInLoading(true);
				// If a later StopSave cancels this save, the registration clears the loading state
				// at once, and finally does not clear it a second time.
				cancel.Register(() => SetInLoading(false));

				RoomInfo room = Room;

				if (room.IsGroup && CanEdit)
				{
					// Snapshot of the pending avatar. A new pick during the awaits may replace
					// lastAvatar, but only the path captured here is uploaded.
					string myAvatar = lastAvatar;
					room.GroupInfo.Users = SelectedUsersCollection.ToList();

					if (room.GroupInfo.Emails == null)
					{
						room.GroupInfo.Emails = new List<string>();
					}

					// Comparison ignores letter case, so an address that differs only in case from
					// a stored one is not invited again.
					var newEmails = SelectedEmailsCollection.Where(m => !room.GroupInfo.Emails.Any(m2 => string.Equals(m2, m, StringComparison.OrdinalIgnoreCase))).ToList();
					if (newEmails.Count > 0)
					{
						// Invites are recorded in GroupInfo.Emails right after sending, so a retry
						// after a later failure filters them out.
						await RmsRoomsService.Default.SetInviteEmailsAsync(room.DestinationId.ToString(), newEmails);

						room.GroupInfo.Emails.AddRange(newEmails);
					}

					await RmsRoomsService.Default.SetChatMeetingDataAsync(room, cancel);

					var groupInfo = await RmsRoomsService.Default.UpdateGroupAsync(room, cancel);
					// The group returned by the server replaces the local GroupInfo, and its
					// UpdateDate is copied to the room.
					room.GroupInfo = groupInfo;
					room.UpdateDate = groupInfo.UpdateDate;

					//if there's a new avatar
					if (!string.IsNullOrEmpty(myAvatar))
					{
						byte[] data = await Task.Run(() => FileUtils.ReadAllBytes(myAvatar));

						var avatarDateTime = await RmsRoomsService.Default.SetGroupAvatarAsync(room.DestinationId, data, cancel);

						// Clears lastAvatar only if no newer pick replaced it in the meantime.
						if (lastAvatar == myAvatar)
						{
							lastAvatar = null;
						}

						// A failed rename is only logged; it stops neither the save nor the Saved
						// event.
						try
						{
							if (File.Exists(myAvatar))
							{
								// The name is the id, an underscore and the Unix seconds of the
								// server's avatar date, so id 42 with 1000 seconds gives
								// 42_1000.png.
								string newFileName = Path.Combine(Path.GetDirectoryName(myAvatar), room.DestinationId.ToString() + "_" + avatarDateTime.ToUnixTimeSeconds().ToString() + ".png");
								await Task.Run(() =>
								{
									// Existence is checked again on the worker thread, because the
									// file can vanish between the first check and the move.
									if (File.Exists(myAvatar))
									{
										File.Move(myAvatar, newFileName);
									}
								});
							}
						}
						catch (Exception ex)
						{
							ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
						}

						room.AvatarDate = avatarDateTime;
					}
					else
					{
						// Without a new upload, the avatar date comes from the server's group
						// data.
						room.AvatarDate = groupInfo.AvatarDate;
					}
				}

				Saved?.Invoke(this, new ParamEventArgs<RoomInfo>(room));
			}
			catch (Exception ex)
			{
				ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
			}
			finally
			{
				button.IsHitTestVisible = true;
				// When cancelled, the registration has already reported false.
				if (!cancel.IsCancellationRequested)
				{
					SetInLoading(false);
				}
			}
		}

		private void ManageUsersButton_Click(object sender, RoutedEventArgs e)
		{
			SetVisibleState(VisibleState.Users);
		}

		private void RemoveSelectedUser_Click(object sender, RoutedEventArgs e)
		{
			if ((sender as FrameworkElement)?.DataContext is ServiceUser selectedUser)
			{
				SelectedUsersCollection.Remove(selectedUser);
			}
		}

		private void ButtonAddUser_Click(object sender, RoutedEventArgs e)
		{
			SetVisibleState(VisibleState.AddUser);
		}

		private void ButtonAddEmail_Click(object sender, RoutedEventArgs e)
		{
			SetVisibleState(VisibleState.AddEmail);
		}

		private void FindTextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			string findQuery = (sender as TextBoxEx).Text;

			// The returned task is not awaited; TrySearchUsers handles its own errors.
			TrySearchUsers(findQuery, TimeSpan.FromMilliseconds(500));
		}

		/// <summary>
		/// Shows a toast built from the DataTemplate named by template. Any toast with the same
		/// name is unloaded first, so only one shows. The new toast slides in from 10 px above
		/// while fading in over 0.5 s, stays 2 s, then fades out over 0.5 s and unloads itself.
		/// </summary>
		private void ShowInfoMessage(string message, string template = "SuccessLinkMessage")
		{
			this.Dispatcher.Invoke(() =>
			{
				var info = mainGrid.FindRecursiveChildByName<ContentControl>(template, 1000);

				if (info != null)
				{
					info.Unload();
				}

				info = new ContentControl
				{
					Name = template,
					ContentTemplate = TryFindResource(template) as DataTemplate,
					HorizontalAlignment = HorizontalAlignment.Center,
					VerticalAlignment = VerticalAlignment.Top,
					Margin = new Thickness(10),
					IsHitTestVisible = false,
					Content = message,
					Opacity = 0,
				};


				info.NormalizeTransformGroup();

				info.Loaded += async (sx, ex) =>
				{
					//show but place an offset
					info.OffsetTo(0, -10);
					info.AutoAlphaCollapsedTo(1, 0.5, AnimationTransitions.SineEaseOut);
					info.OffsetTo(0, 0, 0.5, AnimationTransitions.SineEaseOut);

					await Task.Delay(2000);

					//hide it
					var animation = info.AutoAlphaCollapsedTo(0, 0.5, AnimationTransitions.SineEaseOut);
					animation.OnComplete((EaseObject s2, double e2) =>
					{
						info.Unload();
					});
				};

				mainGrid.Children.Add(info);
			}, System.Windows.Threading.DispatcherPriority.Normal);
		}

		/// <summary>
		/// Passes IsGroup along with the destination id. On failure the host receives a localized
		/// error instead of Deleted and GoBack.
		/// </summary>
		private async Task LeaveOrDeleteRoom()
		{
			if (await RmsRoomsService.Default.LeaveChatAsync(Room.DestinationId, Room.IsGroup))
			{
				Deleted?.Invoke(this, new ParamEventArgs<RoomInfo>(Room));
				GoBack?.Invoke(this, EventArgs.Empty);
			}
			else
			{
				ErrorOccurred?.Invoke(this, new ParamEventArgs<string>(LanguageDictionary.Default.GetValue("ErrorRequestFailed")));
			}
		}

		/// <summary>
		/// Can be called repeatedly: after the first call searchCTS is null and the
		/// null-conditional calls do nothing.
		/// </summary>
		public void StopSearchUsers()
		{
			searchCTS?.TryCancel();
			searchCTS?.Dispose();
			searchCTS = null;
		}

		private async Task TrySearchUsers(string findQuery, TimeSpan? delay = null)
		{
			StopSearchUsers();

			// A query under three characters, or a null one, only cancels the previous search. For
			// example, "ab" sends nothing and leaves UsersFound as it was.
			if (findQuery?.Length >= 3)
			{
				searchCTS = new CancellationTokenSource();
				var cancel = searchCTS.Token;

				try
				{
					if (delay != null)
					{
						// The 500 ms delay debounces typing. Each keystroke cancels the earlier
						// wait through StopSearchUsers, so only the last query reaches the server.
						await Task.Delay(delay.Value, cancel);
					}
					var userResults = await RmsRoomsService.Default.FindUsersAsync(findQuery, cancel);

					// A cancelled wait or request throws and is logged, so UsersFound keeps its
					// earlier results.
					UsersFound = new ObservableCollection<ServiceUser>(userResults);
				}
				catch (Exception ex)
				{
					ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
				}
			}
		}

		/// <summary>
		/// Details and Users never show together, and each add panel opens inside the visible
		/// UsersGrid with the other add panel closed. Entering a view that is not yet visible
		/// resets it: scroll positions for Users, the query and results for AddUser.
		/// </summary>
		private void SetVisibleState(VisibleState state)
		{
			switch (state)
			{
				case VisibleState.Details:

					DetailsGrid.Visibility = Visibility.Visible;
					UsersGrid.Visibility = Visibility.Collapsed;
					AddEmailCnt.Visibility = Visibility.Collapsed;
					AddUserCnt.Visibility = Visibility.Collapsed;
					break;

				case VisibleState.Users:

					// IsVisible is checked rather than Visibility, so the reset also runs when an
					// ancestor hides the grid.
					if (UsersGrid.IsVisible == false)
					{
						SelectedUsers.ScrollToTop();
						SelectedEmails.ScrollToTop();
					}

					DetailsGrid.Visibility = Visibility.Collapsed;
					UsersGrid.Visibility = Visibility.Visible;
					AddEmailCnt.Visibility = Visibility.Collapsed;
					AddUserCnt.Visibility = Visibility.Collapsed;
					break;

				case VisibleState.AddUser:

					if (AddUserCnt.IsVisible == false)
					{
						FindTextBox.Text = "";
						UsersFound?.Clear();
					}

					DetailsGrid.Visibility = Visibility.Collapsed;
					UsersGrid.Visibility = Visibility.Visible;
					AddEmailCnt.Visibility = Visibility.Collapsed;
					AddUserCnt.Visibility = Visibility.Visible;

					FindTextBox.Focus();
					break;

				case VisibleState.AddEmail:

					// The address field is cleared only when the add-email panel opens.
					if (AddEmailCnt.IsVisible == false)
					{
						InviteEmail.Text = "";
					}

					DetailsGrid.Visibility = Visibility.Collapsed;
					UsersGrid.Visibility = Visibility.Visible;
					AddEmailCnt.Visibility = Visibility.Visible;
					AddUserCnt.Visibility = Visibility.Collapsed;

					InviteEmail.Focus();
					break;

				default: break;
			}
		}

		private enum VisibleState
		{
			Details,
			Users,
			AddUser,
			AddEmail,
		}

		/// <summary>
		/// Same pattern as StopSearchUsers, applied to the source shared by saving and avatar
		/// picking.
		/// </summary>
		private void StopSave()
		{
			saveCTS?.TryCancel();
			saveCTS?.Dispose();
			saveCTS = null;
		}

		private void SetInLoading(bool value)
		{
			InLoading?.Invoke(this, new ParamEventArgs<bool>(value));
		}

		/// <summary>
		/// Adds the typed address if it matches the pattern and is not already listed in any letter
		/// case. A non-matching address is ignored and the text is kept.
		/// </summary>
		private void AddEmailButtonEx_Click(object sender, RoutedEventArgs e)
		{
			ButtonEx button = sender as ButtonEx;

			try
			{
				button.IsHitTestVisible = false;

				//check if the email already exists
				if (!string.IsNullOrEmpty(InviteEmail.Text) && Regex.IsMatch(InviteEmail.Text, @"^\w+([-+.']\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*$"))
				{
					// A duplicate still shows the confirmation and clears the field.
					if (!SelectedEmailsCollection.Any(email => string.Equals(email, InviteEmail.Text, StringComparison.OrdinalIgnoreCase)))
					{
						SelectedEmailsCollection.Add(InviteEmail.Text);
					}

					ShowInfoMessage(LanguageDictionary.Default.GetValue("EmailAdded"));

					InviteEmail.Text = "";
					InviteEmail.Focus();
				}
			}
			catch (Exception)
			{

			}
			finally
			{
				button.IsHitTestVisible = true;
			}
		}

		private void RemoveSelectedEmail_Click(object sender, RoutedEventArgs e)
		{
			ButtonEx button = sender as ButtonEx;

			try
			{
				button.IsHitTestVisible = false;

				// The clicked element's DataContext is the address to remove; the first equal
				// entry is dropped.
				if ((sender as FrameworkElement)?.DataContext is string selectedEmail)
				{
					SelectedEmailsCollection.Remove(selectedEmail);
				}
			}
			catch (Exception)
			{

			}
			finally
			{
				button.IsHitTestVisible = true;
			}
		}
	}
}
