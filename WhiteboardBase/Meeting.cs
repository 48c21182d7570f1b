using System;

namespace WhiteboardBase
{
    /// <summary>A meeting as the RMS server gives it; Id is empty while the user is in none.</summary>
    public class Meeting
    {
        public Guid Id { get; set; }

        public string ServerUrl { get; set; }

        /// <summary>Whether the meeting's local folders go when it is left.</summary>
        public bool DeleteFoldersOnDispose { get; set; }
    }

    /// <summary>What ConnectToMeetingWindow2 sends to join a meeting by its ID or short ID and PIN.</summary>
    public class ServerConnection
    {
        public string ServerUrl { get; set; }

        public string MeetingId { get; set; }

        public string PIN { get; set; }

        public string UserName { get; set; }
    }

    /// <summary>A room's meeting as MyRoomsWindow sends it to be entered.</summary>
    public class PlannedMeeting
    {
        public Guid Id { get; set; }

        public string ServerUrl { get; set; }

        public string Subject { get; set; }

        public string ShortId { get; set; }

        public string ClientPin { get; set; }

        public string ModeratorPin { get; set; }

        public string SharedLink { get; set; }
    }

    public class ActionResult<T>
    {
        public ActionResult(T result, Exception error = null)
        {
            this.Result = result;
            this.Error = error;
        }

        public T Result { get; }

        public Exception Error { get; }
    }
}
