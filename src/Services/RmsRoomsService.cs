using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using WhiteboardBase;

namespace ClientVelvevo.Services
{
    /// <summary>
    /// The signed-in user's rooms on the RMS server: groups and one-to-one chats, their members,
    /// invitations, avatars and meetings. Every call carries the bearer token of RmsService.
    /// </summary>
    public class RmsRoomsService
    {
        public static RmsRoomsService Default { get; } = new RmsRoomsService();

        private static string ServerUrl => ApplicationManager.Default.RmsServerUrl.TrimEnd('/') + "/api/GlobalChat/";

        public Task<List<RoomInfo>> GetRoomsAsync(CancellationToken cancel)
        {
            return GetAsync<List<RoomInfo>>("GetRooms", cancel);
        }

        /// <summary>Creates the group of <paramref name="room"/>, its creator and members included.</summary>
        public Task<GroupInfo> CreateGroupAsync(RoomInfo room, CancellationToken cancel)
        {
            return PostAsync<GroupInfo>("CreateGroup", new
            {
                room.Name,
                room.GroupInfo.Description,
                UserIds = room.GroupInfo.Users.Select(u => u.UserId),
                room.GroupInfo.Emails
            }, cancel);
        }

        public Task<ServiceUser> GetUserProfileAsync(Guid userId)
        {
            return GetAsync<ServiceUser>("GetUserProfile/" + userId, CancellationToken.None);
        }

        /// <summary>The meeting of a group, or of the one-to-one chat with the user <paramref name="destinationId"/>.</summary>
        public Task<MeetingInfo> GetRoomMeetingAsync(Guid destinationId, bool isGroup)
        {
            return GetAsync<MeetingInfo>("GetRoomMeeting/" + destinationId + "?isGroup=" + isGroup, CancellationToken.None);
        }

        /// <summary>Users visible for search whose name, nickname or e-mail holds <paramref name="query"/>.</summary>
        public Task<List<ServiceUser>> FindUsersAsync(string query, CancellationToken cancel)
        {
            return GetAsync<List<ServiceUser>>("FindUsers?query=" + Uri.EscapeDataString(query), cancel);
        }

        public Task SetInviteEmailsAsync(string groupId, List<string> emails)
        {
            return PostAsync<object>("SetInviteEmails", new { GroupId = groupId, Emails = emails }, CancellationToken.None);
        }

        /// <summary>Saves the room's PIN and guest access.</summary>
        public Task SetChatMeetingDataAsync(RoomInfo room, CancellationToken cancel)
        {
            return PostAsync<object>("SetChatMeetingData", new { room.DestinationId, room.IsGroup, Pin = room.ClientPin, room.GuestEnabled }, cancel);
        }

        /// <summary>Saves the group's name, description, style and members; returns the group as the server now holds it.</summary>
        public Task<GroupInfo> UpdateGroupAsync(RoomInfo room, CancellationToken cancel)
        {
            return PostAsync<GroupInfo>("UpdateGroup", new
            {
                GroupId = room.DestinationId,
                room.Name,
                room.GroupInfo.Description,
                room.GroupInfo.GroupStyle,
                UserIds = room.GroupInfo.Users.Select(u => u.UserId)
            }, cancel);
        }

        /// <summary>Uploads the group's avatar; returns its new date.</summary>
        public async Task<DateTimeOffset> SetGroupAvatarAsync(Guid groupId, byte[] data, CancellationToken cancel)
        {
            using (var client = await CreateClientAsync(cancel))
            using (var content = new MultipartFormDataContent())
            using (var fileContent = new ByteArrayContent(data))
            {
                fileContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment") { FileName = "avatar.png" };
                content.Add(fileContent);
                var response = await client.PostAsync(ServerUrl + "SetGroupAvatar/" + groupId, content, cancel);
                return await response.ReadResultAsync<DateTimeOffset>(cancel);
            }
        }

        public async Task<Tuple<string, byte[], string>> GetGroupAvatarAsync(Guid groupId, CancellationToken cancel)
        {
            using (var client = await CreateClientAsync(cancel))
            {
                return await (await client.GetAsync(ServerUrl + "GetGroupAvatar/" + groupId, cancel)).ReadFileAsync();
            }
        }

        /// <summary>
        /// Leaves a group (its creator's leave deletes it) or deletes a one-to-one chat; false when
        /// the server did not do it.
        /// </summary>
        public async Task<bool> LeaveChatAsync(Guid destinationId, bool isGroup)
        {
            try
            {
                await PostAsync<object>("LeaveChat", new { DestinationId = destinationId, IsGroup = isGroup }, CancellationToken.None);
                return true;
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
                return false;
            }
        }

        private static async Task<HttpClient> CreateClientAsync(CancellationToken cancel)
        {
            var token = await RmsService.Default.GetTokenAsync(cancel);
            return HttpClientFactory.Create(new BearerDelegatingHandler(token.AccessToken));
        }

        private static async Task<T> GetAsync<T>(string path, CancellationToken cancel)
        {
            using (var client = await CreateClientAsync(cancel))
            {
                return await (await client.GetAsync(ServerUrl + path, cancel)).ReadResultAsync<T>(cancel);
            }
        }

        private static async Task<T> PostAsync<T>(string path, object body, CancellationToken cancel)
        {
            using (var client = await CreateClientAsync(cancel))
            {
                return await (await client.PostAsJsonAsync(ServerUrl + path, body, cancel)).ReadResultAsync<T>(cancel);
            }
        }
    }
}
