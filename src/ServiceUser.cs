/*
 * Base user plus moderator and admin flags, and IsSelf, which matches UserId against RmsService's
 * current user, ignoring case.
 */
using System;
using WhiteboardBase;

namespace ClientVelvevo
{
    public class ServiceUser : WhiteboardBase.RmsUserBase
    {
        public bool IsModerator { get; set; }
        public bool IsAdmin { get; set; }
        public bool IsSelf { get { return String.Equals(this.UserId, RmsService.Default.User.UserId, StringComparison.OrdinalIgnoreCase); } }
    }
}
