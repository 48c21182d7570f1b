/*
 * Observable description of a room, either a single destination or a group, carrying the same
 * meeting fields as MeetingInfo plus a client pin, dates and the attached group or user. Each
 * setter returns early on an equal value and otherwise raises OnPropertyChanged. AvatarDate is the
 * only computed member: for group rooms it falls back to the attached GroupInfo and caches what it
 * finds there.
 */
using System;
using WhiteboardBase;

namespace ClientVelvevo
{
    public class RoomInfo : WhiteboardBase.ObservableObject { 
        private Guid _DestinationId;
        /// <summary>
        /// در صورت فردی بودن کاربر مقصد در صورت گروهی بودن نام گروه
        /// </summary>
        public Guid DestinationId
        {
            get { return _DestinationId; }
            set
            {
                // Guid equality applies, so assigning the same id raises nothing; the value is
                // Guid.Empty until it is set.
                if (value == _DestinationId)
                    return;
                _DestinationId = value;
                OnPropertyChanged();
            }
        }

        private bool _IsGroup;
        /// <summary>
        /// نشان می دهد که آیا گروهی هست
        /// </summary>
        public bool IsGroup
        {
            get { return _IsGroup; }
            set
            {
                if (value == _IsGroup)
                    return;
                _IsGroup = value;
                OnPropertyChanged();
            }
        }

        private string _Name;
        public string Name
        {
            get { return _Name; }
            set
            {
                // String == is ordinal and case-sensitive, so a change of letter case alone counts
                // as a change and is announced.
                if (value == _Name)
                    return;
                _Name = value;
                OnPropertyChanged();
            }
        }

        private Guid _MeetingId;
        /// <summary>
        /// شناسه اتاق در سرویس جدید که برای اتصال به اتاق جهت مکالمه کانال ایجاد شده است
        /// </summary>
        public Guid MeetingId
        {
            get { return _MeetingId; }
            set
            {
                if (value == _MeetingId)
                    return;
                _MeetingId = value;
                OnPropertyChanged();
            }
        }

        private string _ShortId;
        public string ShortId
        {
            get { return _ShortId; }
            set
            {
                if (value == _ShortId)
                    return;
                _ShortId = value;
                OnPropertyChanged();
            }
        }

        private string _ModeratorPin;
        public string ModeratorPin
        {
            get { return _ModeratorPin; }
            set
            {
                if (value == _ModeratorPin)
                    return;
                _ModeratorPin = value;
                OnPropertyChanged();
            }
        }

        private bool _GuestEnabled;
        public bool GuestEnabled
        {
            get { return _GuestEnabled; }
            set
            {
                if (value == _GuestEnabled)
                    return;
                _GuestEnabled = value;
                OnPropertyChanged();
            }
        }

        private string _WebConferenceUrl;
        public string WebConferenceUrl
        {
            get { return _WebConferenceUrl; }
            set
            {
                if (value == _WebConferenceUrl)
                    return;
                _WebConferenceUrl = value;
                OnPropertyChanged();
            }
        }

        private string _SharedLink;
        public string SharedLink
        {
            get { return _SharedLink; }
            set
            {
                if (value == _SharedLink)
                    return;
                _SharedLink = value;
                OnPropertyChanged();
            }
        }

        private string _SharedModeratorLink;
        public string SharedModeratorLink
        {
            get { return _SharedModeratorLink; }
            set
            {
                if (value == _SharedModeratorLink)
                    return;
                _SharedModeratorLink = value;
                OnPropertyChanged();
            }
        }

        private string _ClientPin;
        /// <summary>
        /// پین گفت و گوگروهی این کاربر
        /// </summary>
        public string ClientPin { get { return this._ClientPin; } set { if (value == this._ClientPin) return; this._ClientPin = value; OnPropertyChanged(); } }

        private DateTimeOffset _UpdateDate;
        /// <summary>
        /// آخرین تاریخ تغییر مشخصات روم
        /// </summary>
        public DateTimeOffset UpdateDate
        {
            get { return _UpdateDate; }
            set
            {
                // Compared as instants, so an equal moment in another offset is ignored and the
                // stored offset stays.
                if (_UpdateDate == value)
                    return;
                _UpdateDate = value;
                OnPropertyChanged();
            }
        }

        private DateTimeOffset? _AvatarDate;
        /// <summary>
        /// آخرین تاریخ تغییر آواتار
        /// </summary>
        public DateTimeOffset? AvatarDate
        {
            // For a group with no date of its own, the getter copies the group's avatar date on
            // first read; before GroupInfo is set it gives null.
            get
            {
                if (_AvatarDate == null && IsGroup)
                {
                    // The copied value is cached. Once it is non-null, later changes to
                    // GroupInfo.AvatarDate, or a new GroupInfo, are not seen until AvatarDate is
                    // set again; a null copy is retried on the next read. The copy raises no
                    // PropertyChanged.
                    _AvatarDate = GroupInfo?.AvatarDate;
                }
                return _AvatarDate;
            }
            set
            {
                // A null value always passes this check and is announced, even when the field is
                // already null. It also lets a group room pick up its group's date again on the
                // next read. Only an equal non-null date is skipped.
                if (value != null && _AvatarDate == value)
                    return;
                _AvatarDate = value;
                OnPropertyChanged();
            }
        }
        
        private GroupInfo _GroupInfo;
        public GroupInfo GroupInfo
        {
            get { return _GroupInfo; }
            set
            {
                // Assigning the same instance again raises nothing.
                if (_GroupInfo == value)
                    return;
                _GroupInfo = value;
                OnPropertyChanged();
            }
        }

        private ServiceUser _SingleUserInfo;
        public ServiceUser SingleUserInfo
        {
            get { return _SingleUserInfo; }
            set
            {
                // Only the reference is compared, and changes inside the ServiceUser are not
                // forwarded as changes of this room.
                if (_SingleUserInfo == value)
                    return;
                _SingleUserInfo = value;
                OnPropertyChanged();
            }
        }
    }
}
