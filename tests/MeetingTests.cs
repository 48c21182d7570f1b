/*
 * Drives joining and leaving a meeting through Messenger messages, and checks both the reported
 * ActionResult and the shared state in ApplicationManager.Default, ClientMeetingManager.Default
 * and the meeting records on StandInHost.Server. JoinAsync sends a message with the meeting
 * object, a flag, a result callback, a second callback and a cancellation token, and it requires
 * that the second callback ran. Tests that need no current meeting first log out or send
 * AppCloseCurrentMeeting, because these defaults keep their state from one test to the next.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ClientVelvevo.Services;
using WhiteboardBase;
using Xunit;

namespace ClientVelvevo.Tests
{
    /// <summary>The meeting jobs, as ConnectToMeetingWindow2, MyRoomsWindow and the profile window send them through Messenger.</summary>
    public class MeetingTests
    {
        private static async Task<ActionResult<Meeting>> JoinAsync(string message, object meeting, CancellationToken cancel = default(CancellationToken))
        {
            // The discarded read makes the StandInHost.Server getter run before the message is
            // sent; the value itself is not used.
            _ = StandInHost.Server;
            ActionResult<Meeting> result = null;
            var blocked = false;
            await Messenger.Default.NotifyAsync(message, meeting, true, new Action<ActionResult<Meeting>>(r => result = r), new Action(() => blocked = true), cancel);
            // The second callback must have run during the join. If the result callback never ran,
            // the method returns null.
            Assert.True(blocked);
            return result;
        }

        /// <summary>
        /// The meeting id uses the same grouping as the meeting id box: nine digits in groups of
        /// three with a limit of 11 give 123-456-789, the ShortId that the join test looks up.
        /// </summary>
        private static ServerConnection Weekly(string pin) => new ServerConnection
        {
            ServerUrl = ApplicationManager.Default.RmsServerUrl,
            MeetingId = "123456789".FormatToSerialString(3, "-", 11),
            PIN = pin,
            UserName = "Guest Ann"
        };

        [Fact]
        public async Task JoinByIdAndPin_SetsTheCurrentMeeting()
        {
            // Logging out leaves no signed-in user on RmsService.Default, and the nickname is then
            // expected to be the UserName from the connection.
            RmsService.Default.Logout();
            var result = await JoinAsync("JoinToMeeting", Weekly("4321"));
            Assert.Null(result.Error);
            var weekly = StandInHost.Server.Rms.Meetings.Single(m => m.ShortId == "123-456-789");
            Assert.Equal(weekly.Id, result.Result.Id);
            Assert.Equal(weekly.Id, ApplicationManager.Default.CurrentMeeting.Id);
            Assert.Equal("Guest Ann", ClientMeetingManager.Default.UserNickname);
            Assert.Contains(weekly.Participants, p => p.Nickname == "Guest Ann");
        }

        [Fact]
        public async Task WrongPin_IsReportedWithTheServersMessage()
        {
            await Messenger.Default.NotifyAsync("AppCloseCurrentMeeting");
            var result = await JoinAsync("JoinToMeeting", Weekly("0000"));
            Assert.Equal("The PIN is not valid.", result.Error.Message);
            // The test closed any meeting first, so after the refused join CurrentMeeting still
            // has an empty Id.
            Assert.Equal(Guid.Empty, ApplicationManager.Default.CurrentMeeting.Id);
        }

        [Fact]
        public async Task RoomsPlannedMeeting_IsJoined()
        {
            await StandInHost.SignInAsync("bob@example.com", "bob-pass");
            var room = (await RmsRoomsService.Default.GetRoomsAsync(CancellationToken.None)).Single(r => r.Name == "Team room");
            var meeting = await RmsRoomsService.Default.GetRoomMeetingAsync(room.DestinationId, true);

            // As MyRoomsWindow.ConnectToRoomAsync builds it.
            var result = await JoinAsync("AppJoinPlannedMeeting", new PlannedMeeting
            {
                ServerUrl = ApplicationManager.Default.RmsServerUrl,
                Subject = room.Name,
                ClientPin = meeting.Pin,
                Id = meeting.MeetingId,
                ModeratorPin = meeting.ModeratorPin,
                ShortId = meeting.ShortId,
                SharedLink = ApplicationManager.Default.RmsServerUrl.TrimEnd('/') + meeting.SharedLink
            });
            Assert.Null(result.Error);
            Assert.Equal(meeting.MeetingId, ApplicationManager.Default.CurrentMeeting.Id);
        }

        [Fact]
        public async Task CancelledJoin_IsReportedAsCancelled()
        {
            await Messenger.Default.NotifyAsync("AppCloseCurrentMeeting");
            // A token created already cancelled makes the join fail. The error may be
            // OperationCanceledException or a subtype, and no meeting becomes current.
            var result = await JoinAsync("JoinToMeeting", Weekly("4321"), new CancellationToken(true));
            Assert.IsAssignableFrom<OperationCanceledException>(result.Error);
            Assert.Equal(Guid.Empty, ApplicationManager.Default.CurrentMeeting.Id);
        }

        [Fact]
        public async Task Close_LeavesTheMeeting()
        {
            RmsService.Default.Logout();
            var joined = (await JoinAsync("JoinToMeeting", Weekly("4321"))).Result;
            await Messenger.Default.NotifyAsync("AppCloseCurrentMeeting");
            Assert.Equal(Guid.Empty, ApplicationManager.Default.CurrentMeeting.Id);
            // Closing must clear CurrentMeeting and also remove the participant from the server's
            // record of the joined meeting, found by its Id.
            Assert.DoesNotContain(StandInHost.Server.Rms.Meetings.Single(m => m.Id == joined.Id).Participants, p => p.Nickname == "Guest Ann");
        }
    }
}
