/*
 * Checks the room features of RmsRoomsService as different signed-in users: listing, creating and
 * opening group rooms, searching for users, one-to-one rooms, saving edits, creator-only changes,
 * avatars and leaving. CreateAndOpenRoomAsync creates a group whose only member is a copy of the
 * signed-in user, then fills the room from the created group and from GetRoomMeetingAsync, so
 * callers get a room with its ids, PINs and link set. Each test signs in first through
 * StandInHost.SignInAsync, because the service calls act for RmsService.Default's current user.
 * Switching users between calls is how the tests check rights and membership.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ClientVelvevo.Services;
using Newtonsoft.Json;
using WhiteboardBase;
using Xunit;

namespace ClientVelvevo.Tests
{
    /// <summary>The room jobs, as MyRoomsWindow and RoomControl call RmsRoomsService.</summary>
    public class RoomTests
    {
        /// <summary>Creates a room as MyRoomsWindow.CreateRoomAsync does and opens it as OpenRoomAsync does.</summary>
        private static async Task<RoomInfo> CreateAndOpenRoomAsync()
        {
            // The signed-in user's properties are copied into a new ServiceUser, so the group's
            // member list holds its own object, not RmsService.Default.User.
            var currentUser = new ServiceUser();
            currentUser.CopyPropertiesFrom(RmsService.Default.User);
            var room = new RoomInfo
            {
                IsGroup = true,
                Name = "New Room",
                GroupInfo = new GroupInfo { CreatedbyUserId = currentUser.UserId, Users = new List<ServiceUser> { currentUser } }
            };
            // The local RoomInfo has no server ids yet, so the GroupId, UpdateDate and AvatarDate
            // of the created group are copied into it.
            var created = await RmsRoomsService.Default.CreateGroupAsync(room, CancellationToken.None);
            room.DestinationId = created.GroupId;
            room.UpdateDate = created.UpdateDate;
            room.AvatarDate = created.AvatarDate;

            // With IsGroup true, GetRoomMeetingAsync fetches the group's meeting, whose ids, PINs
            // and SharedLink are copied onto the room.
            var meeting = await RmsRoomsService.Default.GetRoomMeetingAsync(room.DestinationId, room.IsGroup);
            room.MeetingId = meeting.MeetingId;
            room.ClientPin = meeting.Pin;
            room.ModeratorPin = meeting.ModeratorPin;
            room.ShortId = meeting.ShortId;
            room.SharedLink = meeting.SharedLink;
            return room;
        }

        private static async Task<RoomInfo> FindRoomAsync(Guid id)
        {
            // SingleOrDefault gives null when the signed-in user no longer sees the room, and the
            // leave test relies on that.
            return (await RmsRoomsService.Default.GetRoomsAsync(CancellationToken.None)).SingleOrDefault(r => r.DestinationId == id);
        }

        [Fact]
        public async Task Rooms_AreListedAfterSignIn()
        {
            await StandInHost.SignInAsync("bob@example.com", "bob-pass");
            // Team room is expected to belong to the other test user, so the signed-in user is a
            // member but not the CreatedbyUserId.
            var team = (await RmsRoomsService.Default.GetRoomsAsync(CancellationToken.None)).Single(r => r.Name == "Team room");
            Assert.True(team.IsGroup);
            Assert.Equal(team.DestinationId, team.GroupInfo.GroupId);
            // The names are sorted before comparing, so the order in which the server returns
            // members does not matter.
            Assert.Equal(new[] { "Alice Smith", "Bob Jones" }, team.GroupInfo.Users.Select(u => u.DisplayName).OrderBy(n => n));
            Assert.NotEqual(RmsService.Default.User.UserId, team.GroupInfo.CreatedbyUserId);
        }

        [Fact]
        public async Task NewRoom_IsCreatedAndOpensWithItsMeeting()
        {
            await StandInHost.SignInAsync("alice@example.com", "alice-pass");
            var room = await CreateAndOpenRoomAsync();
            Assert.NotEqual(Guid.Empty, room.DestinationId);
            Assert.NotEqual(Guid.Empty, room.MeetingId);
            // The expected formats are a nine-digit ShortId grouped in threes and a four-digit
            // PIN. SharedLink is the relative path /join/ plus the ShortId; the planned-meeting
            // join in MeetingTests puts the server URL in front of it.
            Assert.Matches(@"^\d{3}-\d{3}-\d{3}$", room.ShortId);
            Assert.Matches(@"^\d{4}$", room.ClientPin);
            Assert.NotNull(room.ModeratorPin);
            Assert.Equal("/join/" + room.ShortId, room.SharedLink);

            var listed = await FindRoomAsync(room.DestinationId);
            Assert.Equal(RmsService.Default.User.UserId, listed.GroupInfo.CreatedbyUserId);
        }

        [Fact]
        public async Task FindUsers_MatchesThreeLettersOfANameAndLeavesOutTheSearcher()
        {
            await StandInHost.SignInAsync("alice@example.com", "alice-pass");
            // jon matches part of the other user's surname. ali matches only the searcher's own
            // name and finds nothing, so the searcher is left out of the results.
            var found = await RmsRoomsService.Default.FindUsersAsync("jon", CancellationToken.None);
            Assert.Equal("Bob Jones", Assert.Single(found).DisplayName);
            Assert.Empty(await RmsRoomsService.Default.FindUsersAsync("ali", CancellationToken.None));

            // A found user opens as a one-to-one room, as MyRoomsWindow's search list does.
            var bob = found[0];
            // The found user's id, turned into a Guid and passed with IsGroup false, opens a
            // one-to-one room. That room then appears in the room list with SingleUserInfo set.
            var chat = await RmsRoomsService.Default.GetRoomMeetingAsync(bob.UserId.ToGuid(), false);
            Assert.Matches(@"^\d{4}$", chat.Pin);
            Assert.Contains(await RmsRoomsService.Default.GetRoomsAsync(CancellationToken.None), r => !r.IsGroup && r.SingleUserInfo.UserId == bob.UserId);
        }

        [Fact]
        public async Task SavedEdit_IsReadBackFromTheServer()
        {
            await StandInHost.SignInAsync("alice@example.com", "alice-pass");
            var room = await CreateAndOpenRoomAsync();
            var bob = (await RmsRoomsService.Default.FindUsersAsync("Jones", CancellationToken.None)).Single();

            // As ButtonAddOrUpdateRoom_Click: members, the new invitation e-mails, then the PIN and the group.
            room.GroupInfo.Users = room.GroupInfo.Users.Concat(new[] { bob }).ToList();
            var newEmails = new List<string> { "guest@example.org" };
            // The invitation e-mails are saved in their own call, keyed by the room id as a
            // string, and come back later in GroupInfo.Emails.
            await RmsRoomsService.Default.SetInviteEmailsAsync(room.DestinationId.ToString(), newEmails);
            // The new four-digit PIN is drawn from the ten digit strings. SetChatMeetingDataAsync
            // saves it to the room's meeting, where GetRoomMeetingAsync reads it back below.
            room.ClientPin = StringExtensions.GenerateRandomKey(4, "0", "1", "2", "3", "4", "5", "6", "7", "8", "9");
            await RmsRoomsService.Default.SetChatMeetingDataAsync(room, CancellationToken.None);
            var group = await RmsRoomsService.Default.UpdateGroupAsync(room, CancellationToken.None);
            Assert.Contains(group.Users, u => u.UserId == bob.UserId);

            var listed = await FindRoomAsync(room.DestinationId);
            // A fresh listing returns two members and the invitation list, showing that the server
            // stored both.
            Assert.Equal(2, listed.GroupInfo.Users.Count);
            Assert.Equal(newEmails, listed.GroupInfo.Emails);
            Assert.Equal(room.ClientPin, (await RmsRoomsService.Default.GetRoomMeetingAsync(room.DestinationId, true)).Pin);
        }

        [Fact]
        public async Task MemberWhoIsNotTheCreator_IsRefused()
        {
            await StandInHost.SignInAsync("alice@example.com", "alice-pass");
            var room = await CreateAndOpenRoomAsync();
            var bob = (await RmsRoomsService.Default.FindUsersAsync("Jones", CancellationToken.None)).Single();
            room.GroupInfo.Users.Add(bob);
            await RmsRoomsService.Default.UpdateGroupAsync(room, CancellationToken.None);

            await StandInHost.SignInAsync("bob@example.com", "bob-pass");
            var asBob = await FindRoomAsync(room.DestinationId);
            asBob.Name = "Bob's room";
            // A member who did not create the group gets a ServiceException with the code
            // Forbidden, and SetChatMeetingDataAsync is refused as well.
            var refused = await Assert.ThrowsAsync<ServiceException>(() => RmsRoomsService.Default.UpdateGroupAsync(asBob, CancellationToken.None));
            Assert.Equal("Forbidden", refused.ErrorCode);
            await Assert.ThrowsAsync<ServiceException>(() => RmsRoomsService.Default.SetChatMeetingDataAsync(asBob, CancellationToken.None));
            // The name read back is still the creator's, so the refused update changed nothing.
            Assert.Equal("New Room", (await FindRoomAsync(room.DestinationId)).Name);
        }

        [Fact]
        public void GroupRoomWithoutItsGroupYet_IsCopiedAsOpenRoomAsyncCopiesIt()
        {
            var room = new RoomInfo { IsGroup = true, Name = "New Room" };
            // A group room with no GroupInfo is copied by serialising and deserialising it, and
            // the copy's AvatarDate stays null.
            var copy = JsonConvert.DeserializeObject<RoomInfo>(JsonConvert.SerializeObject(room));
            Assert.Null(copy.AvatarDate);
        }

        [Fact]
        public async Task GroupAvatar_IsUploadedThenDownloaded()
        {
            await StandInHost.SignInAsync("alice@example.com", "alice-pass");
            var room = await CreateAndOpenRoomAsync();
            var picture = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
            // SetGroupAvatarAsync returns the stored date, which the room listing then reports as
            // AvatarDate. Item2 of the downloaded tuple holds the picture bytes.
            var date = await RmsRoomsService.Default.SetGroupAvatarAsync(room.DestinationId, picture, CancellationToken.None);

            Assert.Equal(date, (await FindRoomAsync(room.DestinationId)).AvatarDate);
            Assert.Equal(picture, (await RmsRoomsService.Default.GetGroupAvatarAsync(room.DestinationId, CancellationToken.None)).Item2);
        }

        [Fact]
        public async Task Leaving_RemovesTheMemberAndTheCreatorsLeaveDeletesTheRoom()
        {
            await StandInHost.SignInAsync("alice@example.com", "alice-pass");
            var room = await CreateAndOpenRoomAsync();
            room.GroupInfo.Users.Add((await RmsRoomsService.Default.FindUsersAsync("Jones", CancellationToken.None)).Single());
            await RmsRoomsService.Default.UpdateGroupAsync(room, CancellationToken.None);

            await StandInHost.SignInAsync("bob@example.com", "bob-pass");
            // A member who leaves no longer sees the room, and a second leave by the same member
            // returns false.
            Assert.True(await RmsRoomsService.Default.LeaveChatAsync(room.DestinationId, true));
            Assert.Null(await FindRoomAsync(room.DestinationId));
            Assert.False(await RmsRoomsService.Default.LeaveChatAsync(room.DestinationId, true));

            await StandInHost.SignInAsync("alice@example.com", "alice-pass");
            // Back as the creator, one member remains. The creator's leave then deletes the group
            // from the server's groups, not just the membership.
            Assert.Single((await FindRoomAsync(room.DestinationId)).GroupInfo.Users);
            Assert.True(await RmsRoomsService.Default.LeaveChatAsync(room.DestinationId, true));
            Assert.Null(await FindRoomAsync(room.DestinationId));
            Assert.DoesNotContain(StandInHost.Server.Rms.Groups, g => g.Id == room.DestinationId);
        }
    }
}
