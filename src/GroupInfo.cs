/*
 * Observable record of a group: its id, creator, description, avatar and update dates, style
 * number, members and e-mail addresses. Each scalar setter returns early on an equal value and
 * otherwise raises OnPropertyChanged. The two lists are never null, and they change without any
 * notification.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using WhiteboardBase;

namespace ClientVelvevo
{
    public class GroupInfo:ObservableObject
    {
        public GroupInfo() { }

        private Guid _GroupId;
        public Guid GroupId
        {
            get { return _GroupId; }
            set
            {
                if (value == _GroupId)
                    return;
                _GroupId = value;
                OnPropertyChanged();
            }
        }

        private string _CreatedbyUserId;
        public string CreatedbyUserId
        {
            get { return _CreatedbyUserId; }
            set
            {
                if (value == _CreatedbyUserId)
                    return;
                _CreatedbyUserId = value;
                OnPropertyChanged();
            }
        }

        private string _Description;
        public string Description
        {
            get { return _Description; }
            set
            {
                if (value == _Description)
                    return;
                _Description = value;
                OnPropertyChanged();
            }
        }

        private DateTimeOffset? _AvatarDate;
        /// <summary>
        /// آخرین تاریخ تغییر آواتار
        /// </summary>
        public DateTimeOffset? AvatarDate
        {
            get { return _AvatarDate; }
            set
            {
                // Lifted equality treats two nulls as equal, so clearing a date that is already
                // empty raises nothing. RoomInfo reads this value as the avatar date of a group
                // room.
                if (value == _AvatarDate)
                    return;
                _AvatarDate = value;
                OnPropertyChanged();
            }
        }

        private DateTimeOffset _UpdateDate;
        public DateTimeOffset UpdateDate
        {
            get { return _UpdateDate; }
            set
            {
                // DateTimeOffset equality compares instants, so the same moment given with another
                // offset counts as unchanged, and the stored offset is kept.
                if (value == _UpdateDate)
                    return;
                _UpdateDate = value;
                OnPropertyChanged();
            }
        }

        private List<ServiceUser> _Users;
        /// <summary>
        /// A read creates an empty list on demand, and assigning null stores a fresh empty list, so
        /// callers can add without a null check. Neither path raises PropertyChanged, and neither
        /// does editing the list.
        /// </summary>
        public List<ServiceUser> Users
        {
            get
            {
                if (_Users == null)
                    _Users = new List<ServiceUser>();
                return _Users;
            }
            set
            {
                if (value == null)
                    _Users = new List<ServiceUser>();
                else
                    _Users = value;
            }
        }

        private List<string> _Emails;
        public List<string> Emails
        {
            get
            {
                if (_Emails == null)
                    _Emails = new List<string>();
                return _Emails;
            }
            set
            {
                if (value == null)
                    _Emails = new List<string>();
                else
                    _Emails = value;
            }
        }

        /// <summary>
        /// A plain number with no range check; any change to it is announced.
        /// </summary>
        private int _GroupStyle;
        public int GroupStyle
        {
            get { return _GroupStyle; }
            set
            {
                if (value == _GroupStyle)
                    return;
                _GroupStyle = value;
                OnPropertyChanged();
            }
        }
    }
}
