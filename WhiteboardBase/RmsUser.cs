using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace WhiteboardBase
{
    /// <summary>A user of the RMS server as others see them.</summary>
    public class RmsUserBase : ObservableObject
    {
        private string userId;
        private string displayName;
        private string nickName;
        private DateTimeOffset? avatarDate;
        private DateTimeOffset updateDate;

        /// <summary>The user's Guid, as text.</summary>
        public string UserId { get => this.userId; set => Set(ref this.userId, value); }

        public string DisplayName { get => this.displayName; set => Set(ref this.displayName, value); }

        public string NickName { get => this.nickName; set => Set(ref this.nickName, value); }

        /// <summary>When the avatar last changed; null when the user has none.</summary>
        public DateTimeOffset? AvatarDate { get => this.avatarDate; set => Set(ref this.avatarDate, value); }

        public DateTimeOffset UpdateDate { get => this.updateDate; set => Set(ref this.updateDate, value); }
    }

    /// <summary>The signed-in user, with the profile the profile window edits.</summary>
    public class RmsUser : RmsUserBase
    {
        private string firstName;
        private string lastName;
        private string city;
        private bool visibleForSearch;

        public string FirstName { get => this.firstName; set => Set(ref this.firstName, value); }

        public string LastName { get => this.lastName; set => Set(ref this.lastName, value); }

        public string City { get => this.city; set => Set(ref this.city, value); }

        public bool VisibleForSearch { get => this.visibleForSearch; set => Set(ref this.visibleForSearch, value); }

        /// <summary>The server of the user's profile, avatar and rooms.</summary>
        public string ChatServerUrl { get; set; }

        /// <summary>Whether the user signs in through an external provider.</summary>
        public bool IsExternal { get; set; }

        public bool CanCreateRoom { get; set; }
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum OAuthProviderType
    {
        Google,
        Microsoft,
        Apple
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum MfaProviderType
    {
        Email,
        Sms,
        Authenticator,
        BackupCodes
    }

    public class MfaProvider
    {
        public MfaProviderType ProviderType { get; set; }
    }

    /// <summary>A way to get a two-step code, offered for the two-step token of one sign-in.</summary>
    public class MfaProviderChallenge : MfaProvider
    {
        public string MfaToken { get; set; }
    }

    /// <summary>What an authenticator app needs to be set up.</summary>
    public class MfaProviderSetup
    {
        public string DeepLink { get; set; }

        public string EncodedSecret { get; set; }
    }

    /// <summary>A two-step provider of the signed-in user's account.</summary>
    public class MfaProviderInfo : MfaProvider
    {
        public bool IsActive { get; set; }

        public bool IsBackupCode { get; set; }

        public MfaProviderSetup ProviderSetup { get; set; }
    }

    /// <summary>Thrown when a sign-in needs a second step; Info is its two-step token.</summary>
    public class MfaTokenException : Exception
    {
        public MfaTokenException(string mfaToken)
            : base("A two-step code is required.")
        {
            this.Info = mfaToken;
        }

        public string Info { get; }
    }
}
