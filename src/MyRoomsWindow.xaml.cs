/*
 * Shows the signed-in user's rooms in a small draggable popup, where the user can search them,
 * open one for editing, create a group room, and join a room's meeting. On load, TryLoadRooms
 * fills RoomsList. Typing runs TrySearchRooms, which rebuilds RoomsFound from local matches and,
 * for longer queries, adds one-to-one rooms for users found on the server. Tapping an entry runs
 * OpenRoomAsync, which puts a copy of the room into the edit panel; that panel's events come back
 * through the RoomControl_ handlers. Each kind of operation owns one cancellation source, and
 * starting it cancels the previous one. SetPanelVisibility decides which of the three panels is
 * shown.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using WhiteboardBase;
using ClientVelvevo.Services;
using System.Collections.ObjectModel;

namespace ClientVelvevo
{
    public partial class MyRoomsWindow : PopWindow, ISingleWindow
    {
        #region Variabili
        /// <summary>
        /// Read by StopClosing while a connection is running: a close is cancelled unless this is
        /// true. ButtonClose_Click and ForceClose set it, and ConnectToRoomAsync clears it when it
        /// starts.
        /// </summary>
        bool userClosed;
        /// <summary>
        /// Read-only dependency property that only this class can set, through the key. Its
        /// metadata flags make every change trigger a new measure, arrange and render pass.
        /// </summary>
        public static readonly DependencyPropertyKey IsBusyPropertyKey = DependencyProperty.RegisterReadOnly("IsBusy", typeof(bool), typeof(MyRoomsWindow), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty IsBusyProperty = IsBusyPropertyKey.DependencyProperty;
        public bool IsBusy { get { return (bool)GetValue(IsBusyProperty); } private set { SetValue(IsBusyPropertyKey, value); } }

        /// <summary>
        /// Screen point given to the second constructor; OnLoaded places the window below it. It
        /// stays at (0,0) when the parameterless constructor is used.
        /// </summary>
        Point callingPoint;
        /// <summary>
        /// One source per kind of operation. Each Stop method cancels and disposes its source and
        /// sets it to null, so at most one load, one search and one connect run at a time. Create
        /// and open share openCTS.
        /// </summary>
        CancellationTokenSource loadCTS;
        CancellationTokenSource openCTS;
        CancellationTokenSource searchCTS;
        CancellationTokenSource connectCTS;
        #endregion

        #region ObservableCollections
        /// <summary>
        /// Replaced as a whole by TryLoadRooms, and changed in place by AddRoomIfNotExists and
        /// RoomControl_Deleted.
        /// </summary>
        public static readonly DependencyPropertyKey RoomsListPropertyKey = DependencyProperty.RegisterReadOnly(nameof(RoomsList), typeof(ObservableCollection<RoomInfo>), typeof(MyRoomsWindow), new PropertyMetadata(null));
        public static readonly DependencyProperty RoomsListProperty = RoomsListPropertyKey.DependencyProperty;
        public ObservableCollection<RoomInfo> RoomsList { get { return (ObservableCollection<RoomInfo>)GetValue(RoomsListProperty); } private set { SetValue(RoomsListPropertyKey, value); } }

        /// <summary>
        /// Search results. TrySearchRooms replaces this for each query and then appends remote user
        /// rooms to the new instance.
        /// </summary>
        public static readonly DependencyPropertyKey RoomsFoundPropertyKey = DependencyProperty.RegisterReadOnly(nameof(RoomsFound), typeof(ObservableCollection<RoomInfo>), typeof(MyRoomsWindow), new PropertyMetadata(null));
        public static readonly DependencyProperty RoomsFoundProperty = RoomsFoundPropertyKey.DependencyProperty;
        public ObservableCollection<RoomInfo> RoomsFound { get { return (ObservableCollection<RoomInfo>)GetValue(RoomsFoundProperty); } private set { SetValue(RoomsFoundPropertyKey, value); } }
        #endregion
        /// <summary>
        /// Builds the XAML and makes the window draggable. It does not create RoomsList or set
        /// callingPoint.
        /// </summary>
        public MyRoomsWindow()
        {
            InitializeComponent();
            this.MakeDragging();
        }

        /// <summary>
        /// Creates an empty RoomsList, so bindings and AddRoomIfNotExists have a collection before
        /// the first load finishes.
        /// </summary>
        public MyRoomsWindow(Point callingPoint) : this()
        {
            this.callingPoint = callingPoint;
            RoomsList = new ObservableCollection<RoomInfo>();
        }

        protected override void OnLoaded()
        {
            base.OnLoaded();
            WhiteboardBase.TouchUtils.MousePointerDevice.RegisterEvents(MainGrid);
            MoveBelowCallingPoint(callingPoint);
            ListBoxRooms.ItemTap += ListBoxRooms_ItemTap;
            ListBoxFound.ItemTap += ListBoxFound_ItemTap;
            SetPanelVisibility(PanelType.RoomsList);
            // Not awaited. The load finishes later and swaps in a new RoomsList; its errors are
            // logged inside the method.
            TryLoadRooms();
        }

        /// <summary>
        /// Undoes OnLoaded: detaches the handlers and this window's Messenger actions, then cancels
        /// any pending open, search or load.
        /// </summary>
        protected override void OnUnloaded()
        {
            base.OnUnloaded();
            Closing -= StopClosing;
            ListBoxRooms.ItemTap -= ListBoxRooms_ItemTap;
            ListBoxFound.ItemTap -= ListBoxFound_ItemTap;
            Messenger.Default.UnregisterAction(this);

            StopOpenRoom();
            StopSearchRooms();
            StopLoadRooms();
        }

        /// <summary>
        /// Attached to Closing only while ConnectToRoomAsync runs, so the window cannot be closed
        /// during a join unless userClosed was set first.
        /// </summary>
        private void StopClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = !userClosed;
        }

        /// <summary>
        /// Sets the flag before closing, so StopClosing lets the close through if it is still
        /// attached.
        /// </summary>
        void ForceClose()
        {
            userClosed = true;
            this.TryClose();
        }

        #region Load/Open/Create Rooms
        /// <summary>
        /// Fetches the rooms from the server and replaces RoomsList with them. A new call cancels a
        /// load that is still running.
        /// </summary>
        private async Task TryLoadRooms()
        {
            StopLoadRooms();
            loadCTS = new CancellationTokenSource();
            var cancel = loadCTS.Token;
            try
            {
                IsBusy = true;
                // The true argument runs the callback on the synchronization context captured
                // here, which is the UI thread, so IsBusy is cleared from that thread when the
                // load is cancelled.
                cancel.Register(() => IsBusy = false, true);

                var result = await RmsRoomsService.Default.GetRoomsAsync(cancel);
                // A null result becomes an empty list. The DP setter replaces the collection, so
                // bindings move to the new instance.
                RoomsList = new ObservableCollection<RoomInfo>(result ?? new List<RoomInfo>());
            }
            catch (Exception ex)
            {
                ILogger log = ServiceLocator.Default.Resolve<ILogger>();
                log?.Error(ex);
            }
            finally
            {
                // On cancellation the registered callback has already cleared IsBusy. After
                // success or any other failure it is cleared here.
                if (!cancel.IsCancellationRequested)
                {
                    IsBusy = false;
                }
            }
        }

        private void StopLoadRooms()
        {
            // After this the field is null, so calling it again, or calling it before any load,
            // does nothing.
            loadCTS?.TryCancel();
            loadCTS?.Dispose();
            loadCTS = null;
        }

        /// <summary>
        /// Creates a group room named "New Room" with a copy of the current user as creator and
        /// only member, saves it on the server, adds it to RoomsList and opens it. Because it
        /// shares openCTS, it cancels a pending open, and a later open cancels it.
        /// </summary>
        async Task CreateRoomAsync()
        {
            StopOpenRoom();
            openCTS = new CancellationTokenSource();
            var cancel = openCTS.Token;
            try
            {
                IsBusy = true;
                cancel.Register(() => IsBusy = false, true);

                // A new ServiceUser filled by CopyPropertiesFrom goes into the member list, not
                // the RmsService user object itself.
                ServiceUser currentUser = new ServiceUser();
                currentUser.CopyPropertiesFrom(RmsService.Default.User);

                var newRoom = new RoomInfo()
                {
                    IsGroup = true,
                    Name = "New Room",
                    GroupInfo = new GroupInfo()
                    {
                        CreatedbyUserId = currentUser.UserId,
                        Users = new List<ServiceUser>() { currentUser }
                    }
                };

                // The GroupId the server returns must become DestinationId before
                // AddRoomIfNotExists is called, because that method matches rooms on DestinationId
                // and IsGroup.
                var result = await RmsRoomsService.Default.CreateGroupAsync(newRoom, cancel);
                newRoom.DestinationId = result.GroupId;
                newRoom.UpdateDate = result.UpdateDate;
                newRoom.AvatarDate = result.AvatarDate;
                AddRoomIfNotExists(newRoom);
                // Not awaited. OpenRoomAsync starts by replacing openCTS, which cancels this
                // method's token, so the finally here skips the IsBusy reset.
                OpenRoomAsync(newRoom);
            }
            catch (Exception ex)
            {
                ILogger log = ServiceLocator.Default.Resolve<ILogger>();
                log?.Error(ex);
            }
            finally
            {
                if (!cancel.IsCancellationRequested)
                {
                    IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Fills in the room's meeting data and shows the room in the edit panel. The room passed
        /// in is changed in place: it gets a user profile (one-to-one rooms only) and the meeting
        /// fields. A new call cancels the previous one, including a create.
        /// </summary>
        private async Task OpenRoomAsync(RoomInfo currentRoom)
        {
            StopOpenRoom();
            openCTS = new CancellationTokenSource();
            var cancel = openCTS.Token;
            try
            {
                IsBusy = true;
                cancel.Register(() => IsBusy = false, true);

                // A one-to-one room needs the other user's profile. The profile is fetched only if
                // it is still missing, for example on a room built from search results that did
                // not carry one.
                if (!currentRoom.IsGroup && currentRoom.SingleUserInfo == null)
                {
                    currentRoom.SingleUserInfo = await RmsRoomsService.Default.GetUserProfileAsync(currentRoom.DestinationId);
                }
                // A room whose DestinationId is Guid.Empty gets no meeting lookup, and its meeting
                // fields are left as they were.
                if (currentRoom.DestinationId != Guid.Empty)
                {
                    var meeting = await RmsRoomsService.Default.GetRoomMeetingAsync(currentRoom.DestinationId, currentRoom.IsGroup);
                    currentRoom.MeetingId = meeting.MeetingId;
                    currentRoom.ClientPin = meeting.Pin;
                    currentRoom.ModeratorPin = meeting.ModeratorPin;
                    currentRoom.ShortId = meeting.ShortId;
                    currentRoom.SharedLink = meeting.SharedLink;
                    currentRoom.GuestEnabled = meeting.GuestEnabled;
                    currentRoom.SharedModeratorLink = meeting.SharedModeratorLink;
                    currentRoom.WebConferenceUrl = meeting.WebConferenceUrl;
                }

                // The JSON round trip gives the edit panel a separate RoomInfo, so edits there do
                // not change the list entry. RoomControl_Saved later merges the saved room back
                // through AddRoomIfNotExists.
                var json = JsonConvert.SerializeObject(currentRoom);
                EditRoomCnt.DataContext = JsonConvert.DeserializeObject<RoomInfo>(json);
                SetPanelVisibility(PanelType.RoomEdit);
            }
            catch (Exception ex)
            {
                ILogger log = ServiceLocator.Default.Resolve<ILogger>();
                log?.Error(ex);
            }
            finally
            {
                if (!cancel.IsCancellationRequested)
                {
                    IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Cancels and releases openCTS, which create and open share.
        /// </summary>
        public void StopOpenRoom()
        {
            openCTS?.TryCancel();
            openCTS?.Dispose();
            openCTS = null;
        }
        #endregion

        #region Search
        /// <summary>
        /// Cancels a pending delay or remote lookup, so it cannot add results later.
        /// </summary>
        public void StopSearchRooms()
        {
            searchCTS?.TryCancel();
            searchCTS?.Dispose();
            searchCTS = null;
        }

        /// <summary>
        /// Resets the search state: clears the box and RoomsFound, then shows the room list again.
        /// </summary>
        public void StopAndClearSearchUsers()
        {
            StopSearchRooms();
            FindTextBox.Text = null;
            RoomsFound?.Clear();
            SetPanelVisibility(PanelType.RoomsList);
        }

        /// <summary>
        /// An empty query returns to the room list. Any other query first shows local matches at
        /// once. From three characters on, it waits for the delay, asks the server for matching
        /// users and appends their one-to-one rooms. Typing "a", "ab", "abc" quickly shows only
        /// local matches for the first two; "abc" waits 500 ms, and another keystroke in that time
        /// cancels the wait. There is no finally, so searching never changes IsBusy.
        /// </summary>
        private async Task TrySearchRooms(string findQuery, TimeSpan? delay = null)
        {
            //Se la stringa cercata è nulla o vuota ritorno alla lista RoomsList
            if (string.IsNullOrEmpty(findQuery))
            {
                StopAndClearSearchUsers();
                return;
            }
            StopSearchRooms();
            searchCTS = new CancellationTokenSource();
            var cancel = searchCTS.Token;
            try
            {
                SetPanelVisibility(PanelType.RoomsFound);

                // Matching ignores case. A room matches on its name, or, for one-to-one rooms
                // only, on the other user's nickname. "== true" treats a null name or nickname as
                // no match.
                var localResult = RoomsList.Where(r => r.Name?.Contains(findQuery, StringComparison.OrdinalIgnoreCase) == true ||
                                                        r.IsGroup == false && r.SingleUserInfo?.NickName?.Contains(findQuery, StringComparison.OrdinalIgnoreCase) == true);
                RoomsFound = new ObservableCollection<RoomInfo>(localResult);
                // Queries shorter than three characters are searched only locally.
                if (findQuery.Length >= 3)
                {
                    if (delay != null)
                        await Task.Delay(delay.Value, cancel);
                    var remoteResult = await RmsRoomsService.Default.FindUsersAsync(findQuery, cancel);
                    // A newer search may have replaced RoomsFound during the lookup. This check
                    // stops stale users from being appended to that newer collection.
                    cancel.ThrowIfCancellationRequested();

                    // Each user becomes a one-to-one room whose DestinationId is the user id
                    // converted by ToGuid, so it can be compared with entries already listed. The
                    // projection is evaluated in the loop below.
                    var roomsFromUsers = remoteResult.Select(u => new RoomInfo()
                    {
                        DestinationId = u.UserId.ToGuid(),
                        IsGroup = false,
                        Name = u.DisplayName,
                        UpdateDate = u.UpdateDate,
                        AvatarDate = u.AvatarDate,
                        SingleUserInfo = u,
                    });

                    foreach (var newRoom in roomsFromUsers)
                    {
                        // Uses the same key as AddRoomIfNotExists. A user whose one-to-one room
                        // was already found locally is not listed twice.
                        if (!RoomsFound.Any(r => r.DestinationId == newRoom.DestinationId && r.IsGroup == newRoom.IsGroup))
                        {
                            RoomsFound.Add(newRoom);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ILogger log = ServiceLocator.Default.Resolve<ILogger>();
                log?.Error(ex);
            }
        }
        #endregion

        #region UIHelpers
        /// <summary>
        /// Shows exactly one of the three content panels. The search box appears only when the user
        /// may create rooms: it is Collapsed otherwise, and Hidden in the edit panel. Leaving the
        /// edit panel sets its DataContext to null, which drops the edited copy.
        /// </summary>
        private void SetPanelVisibility(PanelType panelType)
        {
            switch (panelType)
            {
                case PanelType.RoomsList:
                    SearchUserCnt.Visibility = RmsService.Default.User.CanCreateRoom ? Visibility.Visible : Visibility.Collapsed;
                    RoomsListCnt.Visibility = Visibility.Visible;
                    RoomsFoundCnt.Visibility = Visibility.Hidden;
                    EditRoomCnt.Visibility = Visibility.Hidden;
                    EditRoomCnt.DataContext = null;
                    break;
                case PanelType.RoomsFound:
                    SearchUserCnt.Visibility = RmsService.Default.User.CanCreateRoom ? Visibility.Visible : Visibility.Collapsed;
                    RoomsFoundCnt.Visibility = Visibility.Visible;
                    RoomsListCnt.Visibility = Visibility.Hidden;
                    EditRoomCnt.Visibility = Visibility.Hidden;
                    EditRoomCnt.DataContext = null;
                    break;
                case PanelType.RoomEdit:
                    EditRoomCnt.Visibility = Visibility.Visible;
                    SearchUserCnt.Visibility = Visibility.Hidden;
                    RoomsListCnt.Visibility = Visibility.Hidden;
                    RoomsFoundCnt.Visibility = Visibility.Hidden;
                    break;
            }
        }

        /// <summary>
        /// Same pattern as the other Stop methods, for the join operation.
        /// </summary>
        void StopConnectToRoom()
        {
            connectCTS?.TryCancel();
            connectCTS?.Dispose();
            connectCTS = null;
        }

        /// <summary>
        /// Returns true only when the join's result callback reports no error other than a
        /// cancellation. With no server URL it shows an error and returns false at once. While the
        /// join runs, StopClosing blocks closes, and the window may hide itself. When the join
        /// completes and was not cancelled, the window closes.
        /// </summary>
        async Task<bool> ConnectToRoomAsync(RoomInfo room)
        {
            bool completed = false;
            StopConnectToRoom();
            connectCTS = new CancellationTokenSource();
            var cancel = connectCTS.Token;
            var meetDomain = ApplicationManager.Default.RmsServerUrl;

            try
            {
                if (string.IsNullOrEmpty(meetDomain))
                {
                    ErrorMessage.Text = LanguageDictionary.Default.GetValue("ConnectMeetingUrlNotValid");
                    ErrorGrid.Visibility = Visibility.Visible;
                    return false;
                }
                // Removing before adding keeps a single subscription, even if an earlier
                // connection left the handler attached.
                Closing -= StopClosing;
                Closing += StopClosing;
                userClosed = false;
                IsBusy = true;
                // Unlike the other operations, this callback is registered without the
                // synchronization-context flag.
                cancel.Register(() => IsBusy = false);
                // Pumps pending messages at Background priority so the busy state can render
                // before the join starts.
                await Dispatcher.InvokeAsync(() =>
                {
                    System.Windows.Forms.Application.DoEvents();
                }, System.Windows.Threading.DispatcherPriority.Background);
                cancel.ThrowIfCancellationRequested();

                var plannedMeeting = new PlannedMeeting()
                {
                    ServerUrl = ApplicationManager.Default.RmsServerUrl,
                    Subject = room.Name,
                    ClientPin = room.ClientPin,
                    Id = room.MeetingId,
                    ModeratorPin = room.ModeratorPin,
                    ShortId = room.ShortId,
                    SharedLink = ApplicationManager.Default.RmsServerUrl.TrimEnd('/') + room.SharedLink
                };

                // Runs once the join has started. The window hides only while the whiteboard is
                // active.
                Action afterBlockingStartedAction = () =>
                {
                    if (AppBase.Current.IsWhiteboardActive)
                    {
                        Visibility = Visibility.Hidden;
                    }
                };

                // A real error shows its message and leaves completed false. No error, or a
                // cancellation error, sets completed to true.
                Action<ActionResult<Meeting>> onResult = (resultAction) =>
                {
                    if (resultAction.Error != null && !(resultAction.Error is OperationCanceledException))
                    {
                        IsBusy = false;
                        System.Windows.Forms.Application.DoEvents();
                        ErrorMessage.Text = resultAction.Error.Message;
                        ErrorGrid.Visibility = Visibility.Visible;
                        return;
                    }
                    completed = true;
                };

                await Messenger.Default.NotifyAsync("AppJoinPlannedMeeting", plannedMeeting, true, onResult, afterBlockingStartedAction, cancel);
            }
            catch (Exception ex)
            {
                // Cancellations fail without a message. Any other exception is logged and its
                // message is shown in the error panel.
                completed = false;
                if (!(ex is OperationCanceledException))
                {
                    ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
                    ErrorMessage.Text = ex.Message;
                    ErrorGrid.Visibility = Visibility.Visible;
                }
            }
            finally
            {
                // Closing is allowed again however the join ended.
                Closing -= StopClosing;

                // Brings the window back if the started action hid it and the join did not
                // complete.
                if (Visibility == Visibility.Hidden && !completed)
                {//Il comando di abortire non è arrivato
                    Visibility = Visibility.Visible;
                }

                // A cancelled join leaves the window open and IsBusy to the cancel callback. A
                // successful one closes through ForceClose.
                if (!cancel.IsCancellationRequested)
                {
                    IsBusy = false;
                    if (completed)
                    {
                        ForceClose();
                    }
                }
            }
            return completed;
        }

        /// <summary>
        /// Which content panel SetPanelVisibility shows.
        /// </summary>
        private enum PanelType
        {
            RoomsList,
            RoomsFound,
            RoomEdit
        }
        #endregion

        #region Events

        /// <summary>
        /// Hit testing is turned off until the open finishes, so repeated taps are ignored. A
        /// tapped search result is added to RoomsList before it opens, so a user found on the
        /// server becomes a room in the list.
        /// </summary>
        private async void ListBoxFound_ItemTap(object sender, TapItemEventArgs e)
        {
            try
            {
                ListBoxFound.IsHitTestVisible = false;
                var selectedRoom = e.Element?.DataContext as RoomInfo;
                if (selectedRoom != null)
                {
                    AddRoomIfNotExists(selectedRoom);
                    await OpenRoomAsync(selectedRoom);
                }
            }
            catch (Exception ex)
            {
                ILogger log = ServiceLocator.Default.Resolve<ILogger>();
                log?.Error(ex);
            }
            finally
            {
                ListBoxFound.IsHitTestVisible = true;
            }
        }

        /// <summary>
        /// Takes the room from the OriginalSource's DataContext. The room is already in RoomsList,
        /// so nothing is added.
        /// </summary>
        private async void ListBoxRooms_ItemTap(object sender, TapItemEventArgs e)
        {
            try
            {
                ListBoxRooms.IsHitTestVisible = false;
                var selectedRoom = (e.OriginalSource as FrameworkElement)?.DataContext as RoomInfo;
                if (selectedRoom != null)
                {
                    await OpenRoomAsync(selectedRoom);
                }
            }
            catch (Exception ex)
            {
                ILogger log = ServiceLocator.Default.Resolve<ILogger>();
                log?.Error(ex);
            }
            finally
            {
                ListBoxRooms.IsHitTestVisible = true;
            }
        }

        /// <summary>
        /// Setting userClosed first lets the close through even while a join has StopClosing
        /// attached.
        /// </summary>
        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            userClosed = true;
            this.TryClose();
        }

        /// <summary>
        /// Hides the error panel and clears its text.
        /// </summary>
        private void ButtonCloseError_Click(object sender, RoutedEventArgs e)
        {
            ErrorMessage.Text = string.Empty;
            ErrorGrid.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Errors inside CreateRoomAsync are logged there, so this handler does not catch them.
        /// </summary>
        private async void ButtonNewRoomMenu_Click(object sender, RoutedEventArgs e)
        {
            await CreateRoomAsync();
        }

        /// <summary>
        /// Every keystroke starts a new search and cancels the one before it. The 500 ms delay
        /// applies only to the remote lookup, not to local matching. The call is not awaited.
        /// </summary>
        private void FindTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var findQuery = (sender as TextBoxEx).Text;
            TrySearchRooms(findQuery, TimeSpan.FromMilliseconds(500));
        }

        private void ButtonClearSearch_Click(object sender, RoutedEventArgs e)
        {
            StopAndClearSearchUsers();
        }

        /// <summary>
        /// The edit panel reports a saved room, which is merged into RoomsList.
        /// </summary>
        private void RoomControl_Saved(object sender, ParamEventArgs<RoomInfo> e)
        {
            AddRoomIfNotExists(e.Parameter);
        }

        /// <summary>
        /// Rooms are matched on DestinationId and IsGroup. A new room is appended, the list scrolls
        /// to it, and the method returns true. For a match that is a different object, its
        /// properties are copied onto the existing entry, so the list keeps the same instance and
        /// its bindings. It returns false for any match. For example, a search result for user X
        /// updates an existing one-to-one room X instead of adding a duplicate.
        /// </summary>
        private bool AddRoomIfNotExists(RoomInfo room)
        {
            var existingRoom = RoomsList.FirstOrDefault(r => r.DestinationId == room.DestinationId && r.IsGroup == room.IsGroup);
            if (existingRoom == null)
            {
                RoomsList.Add(room);
                ListBoxRooms.ScrollToBottom();
                return true;
            }
            else
            {
                if (existingRoom != room)
                {
                    existingRoom.CopyPropertiesFrom(room);
                }
            }
            return false;
        }

        /// <summary>
        /// Going back from the edit panel also clears any search, then shows the room list.
        /// </summary>
        private void RoomControl_GoBack(object sender, EventArgs e)
        {
            StopAndClearSearchUsers();
            SetPanelVisibility(PanelType.RoomsList);
        }

        /// <summary>
        /// The bool result is not used. On success ConnectToRoomAsync closes the window itself.
        /// </summary>
        private async void RoomControl_ConnectToThisRoom(object sender, ParamEventArgs<RoomInfo> e)
        {
            await ConnectToRoomAsync(e.Parameter);
        }

        /// <summary>
        /// Shows an error message raised by the edit panel.
        /// </summary>
        private void RoomControl_ErrorOccurred(object sender, ParamEventArgs<string> e)
        {
            ErrorMessage.Text = e.Parameter;
            ErrorGrid.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Removes the entry with the same DestinationId and IsGroup. If no entry matches, a fixed
        /// message is shown in the error panel instead.
        /// </summary>
        private void RoomControl_Deleted(object sender, ParamEventArgs<RoomInfo> e)
        {
            var existingRoom = RoomsList.FirstOrDefault(r => r.DestinationId == e.Parameter.DestinationId && r.IsGroup == e.Parameter.IsGroup);
            if (existingRoom != null)
            {
                RoomsList.Remove(existingRoom);
                return;
            }
            ErrorMessage.Text = "Room non trovata";
            ErrorGrid.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The edit panel sets IsBusy directly, replacing whatever value the window's own
        /// operations last set.
        /// </summary>
        private void RoomControl_InLoading(object sender, ParamEventArgs<bool> e)
        {
            IsBusy = e.Parameter;
        }

        #endregion
    }
}
