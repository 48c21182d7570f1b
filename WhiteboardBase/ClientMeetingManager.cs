using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace WhiteboardBase
{
    /// <summary>
    /// Joins and leaves meetings on the RMS server for the windows, which ask for it through
    /// Messenger: "JoinToMeeting" (a ServerConnection), "AppJoinPlannedMeeting" (a room's
    /// PlannedMeeting) and "AppCloseCurrentMeeting". The meeting joined becomes
    /// ApplicationManager.Default.CurrentMeeting.
    /// </summary>
    public class ClientMeetingManager
    {
        /// <summary>The name the current meeting was joined with.</summary>
        private string joinedAs;

        public static ClientMeetingManager Default { get; } = new ClientMeetingManager();

        /// <summary>The nickname last used to join a meeting.</summary>
        public string UserNickname { get; private set; }

        public void Start()
        {
            Messenger.Default.RegisterAction(this, "JoinToMeeting",
                new Func<ServerConnection, bool, Action<ActionResult<Meeting>>, Action, CancellationToken, Task>(JoinToMeetingAsync));
            Messenger.Default.RegisterAction(this, "AppJoinPlannedMeeting",
                new Func<PlannedMeeting, bool, Action<ActionResult<Meeting>>, Action, CancellationToken, Task>(JoinPlannedMeetingAsync));
            Messenger.Default.RegisterAction(this, "AppCloseCurrentMeeting", new Func<Task>(CloseCurrentMeetingAsync));
        }

        private Task JoinToMeetingAsync(ServerConnection connection, bool showBlocking, Action<ActionResult<Meeting>> onComplete,
            Action afterBlockingStarted, CancellationToken cancel)
        {
            if (!string.IsNullOrEmpty(connection.UserName))
                this.UserNickname = connection.UserName;
            return JoinAsync(connection.ServerUrl, connection.MeetingId, connection.PIN, this.UserNickname,
                showBlocking, onComplete, afterBlockingStarted, cancel);
        }

        private Task JoinPlannedMeetingAsync(PlannedMeeting meeting, bool showBlocking, Action<ActionResult<Meeting>> onComplete,
            Action afterBlockingStarted, CancellationToken cancel)
        {
            var user = RmsService.Default.User;
            var nickname = string.IsNullOrEmpty(user?.NickName) ? user?.DisplayName ?? this.UserNickname : user.NickName;
            return JoinAsync(meeting.ServerUrl, meeting.Id.ToString(), meeting.ClientPin, nickname,
                showBlocking, onComplete, afterBlockingStarted, cancel);
        }

        /// <summary>
        /// Asks the server for the meeting by its ID or short ID and PIN, leaves the current one and
        /// enters it; the result, or the server's error, goes to <paramref name="onComplete"/>.
        /// </summary>
        private async Task JoinAsync(string serverUrl, string meetingId, string pin, string nickname, bool showBlocking,
            Action<ActionResult<Meeting>> onComplete, Action afterBlockingStarted, CancellationToken cancel)
        {
            try
            {
                if (showBlocking)
                    afterBlockingStarted?.Invoke();
                Meeting meeting;
                using (var client = await CreateClientAsync(cancel))
                {
                    var response = await client.PostAsJsonAsync(serverUrl.TrimEnd('/') + "/api/Meeting/Join",
                        new { MeetingId = meetingId, Pin = pin, Nickname = nickname }, cancel);
                    meeting = await response.ReadResultAsync<Meeting>(cancel);
                }
                cancel.ThrowIfCancellationRequested();
                await CloseCurrentMeetingAsync();
                meeting.ServerUrl = serverUrl;
                this.joinedAs = nickname;
                ApplicationManager.Default.CurrentMeeting = meeting;
                onComplete?.Invoke(new ActionResult<Meeting>(meeting));
            }
            catch (Exception ex)
            {
                onComplete?.Invoke(new ActionResult<Meeting>(null, cancel.IsCancellationRequested ? new OperationCanceledException(cancel) : ex));
            }
        }

        /// <summary>Leaves the current meeting, if there is one.</summary>
        private async Task CloseCurrentMeetingAsync()
        {
            var meeting = ApplicationManager.Default.CurrentMeeting;
            if (meeting.Id == Guid.Empty)
                return;
            ApplicationManager.Default.CurrentMeeting = null;
            try
            {
                using (var client = await CreateClientAsync(CancellationToken.None))
                {
                    await (await client.PostAsJsonAsync(meeting.ServerUrl.TrimEnd('/') + "/api/Meeting/Leave", new { MeetingId = meeting.Id, Nickname = this.joinedAs }))
                        .EnsureServiceSuccessAsync();
                }
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            }
        }

        /// <summary>A client that carries the signed-in user's token, when somebody is signed in.</summary>
        private static async Task<HttpClient> CreateClientAsync(CancellationToken cancel)
        {
            if (RmsService.Default.User == null)
                return new HttpClient();
            var token = await RmsService.Default.GetTokenAsync(cancel);
            return HttpClientFactory.Create(new BearerDelegatingHandler(token.AccessToken));
        }
    }
}
