/*
 * Plain meeting record of ids, pins, a guest flag and links; unlike RoomInfo, which holds the same
 * fields, it raises no change notifications.
 */
using System;

namespace ClientVelvevo
{
    public class MeetingInfo
    {
        public Guid MeetingId { get; set; }
        public string ShortId { get; set; }
        public string ModeratorPin { get; set; }
        public string Pin { get; set; }
        public bool GuestEnabled { get; set; }
        public string WebConferenceUrl { get; set; }
        public string SharedLink { get; set; }
        public string SharedModeratorLink { get; set; }
    }
}
