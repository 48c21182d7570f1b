// Stand-in for the RMS server (accounts, password / two-step / external sign-in, profiles, avatars,
// rooms and groups, user search, invitations, meetings, and the web pages the client links to).
// Used by the client's RmsService, RmsRoomsService, ClientMeetingManager and the profile window.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    public class RmsUserRecord
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Email { get; set; }
        /// <summary>Null for an external user.</summary>
        public string Password { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string NickName { get; set; }
        public string City { get; set; }
        public bool VisibleForSearch { get; set; }
        public bool CanCreateRoom { get; set; }
        public bool IsExternal { get; set; }
        /// <summary>The provider an external user signs in through ("Google", ...).</summary>
        public string ExternalProvider { get; set; }
        public byte[] Avatar { get; set; }
        public DateTimeOffset? AvatarDate { get; set; }
        public DateTimeOffset UpdateDate { get; set; } = DateTimeOffset.Now;
        /// <summary>The active two-step providers among "Email", "Sms" and "Authenticator".</summary>
        public HashSet<string> ActiveProviders { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The base32 secret of the active authenticator; null when none.</summary>
        public string AuthenticatorSecret { get; set; }
        /// <summary>The unused backup codes.</summary>
        public List<string> BackupCodes { get; } = new List<string>();

        public string UserId => Id.ToString();
        public string DisplayName => (FirstName + " " + LastName).Trim();
    }

    /// <summary>A sign-in waiting for its two-step code.</summary>
    public class RmsMfaSignIn
    {
        public Guid UserId { get; set; }
        /// <summary>The last code sent (by e-mail or SMS) for this sign-in.</summary>
        public string SentCode { get; set; }
    }

    /// <summary>A two-step provider being added to an account (/api/Mfa/Challenge, then /api/Mfa/Add).</summary>
    public class RmsMfaSetup
    {
        public Guid UserId { get; set; }
        public string ProviderType { get; set; }
        public string SentCode { get; set; }
        public string Secret { get; set; }
    }

    public class RmsExternalCode
    {
        public string Provider { get; set; }
        public string RedirectUri { get; set; }
        public Guid UserId { get; set; }
    }

    public class RmsParticipant
    {
        public string Nickname { get; set; }
        /// <summary>Null for a guest.</summary>
        public Guid? UserId { get; set; }
    }

    public class RmsMeeting
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string ShortId { get; set; }
        public string Subject { get; set; }
        public string Pin { get; set; }
        /// <summary>Only group meetings have one.</summary>
        public string ModeratorPin { get; set; }
        public bool GuestEnabled { get; set; }
        public List<RmsParticipant> Participants { get; } = new List<RmsParticipant>();
    }

    public class RmsGroup
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string Description { get; set; }
        public Guid CreatedBy { get; set; }
        /// <summary>The members, creator included.</summary>
        public List<Guid> Members { get; } = new List<Guid>();
        public List<string> Emails { get; } = new List<string>();
        public int GroupStyle { get; set; }
        public byte[] Avatar { get; set; }
        public DateTimeOffset? AvatarDate { get; set; }
        public DateTimeOffset UpdateDate { get; set; } = DateTimeOffset.Now;
        public RmsMeeting Meeting { get; set; }
    }

    /// <summary>A one-to-one chat between two users, with its meeting.</summary>
    public class RmsChat
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid UserA { get; set; }
        public Guid UserB { get; set; }
        public DateTimeOffset UpdateDate { get; set; } = DateTimeOffset.Now;
        public RmsMeeting Meeting { get; set; }

        public bool Has(Guid user) => UserA == user || UserB == user;
        public Guid Other(Guid user) => UserA == user ? UserB : UserA;
    }

    /// <summary>RFC 6238 codes: HMAC-SHA1, 30-second steps, 6 digits.</summary>
    public static class Totp
    {
        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        public static string Compute(string base32Secret, DateTimeOffset time)
        {
            return ComputeStep(Base32Decode(base32Secret), time.ToUnixTimeSeconds() / 30);
        }

        /// <summary>Whether <paramref name="code"/> is the code of the step of <paramref name="time"/> or of the step before or after.</summary>
        public static bool Verify(string base32Secret, string code, DateTimeOffset time)
        {
            if (string.IsNullOrEmpty(base32Secret) || string.IsNullOrEmpty(code))
                return false;
            var key = Base32Decode(base32Secret);
            var step = time.ToUnixTimeSeconds() / 30;
            for (var delta = -1; delta <= 1; delta++)
                if (ComputeStep(key, step + delta) == code)
                    return true;
            return false;
        }

        public static string NewSecret() => Base32Encode(Util.RandomBytes(20));

        public static string Base32Encode(byte[] data)
        {
            var result = new StringBuilder();
            int buffer = 0, bits = 0;
            foreach (var b in data)
            {
                buffer = (buffer << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    result.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
                    bits -= 5;
                }
            }
            if (bits > 0)
                result.Append(Alphabet[(buffer << (5 - bits)) & 31]);
            return result.ToString();
        }

        public static byte[] Base32Decode(string text)
        {
            var result = new List<byte>();
            int buffer = 0, bits = 0;
            foreach (var c in text.ToUpperInvariant())
            {
                if (c == '=' || c == ' ' || c == '-')
                    continue;
                var value = Alphabet.IndexOf(c);
                if (value < 0)
                    throw new FormatException("Not a base32 text.");
                buffer = (buffer << 5) | value;
                bits += 5;
                if (bits >= 8)
                {
                    result.Add((byte)(buffer >> (bits - 8)));
                    bits -= 8;
                }
            }
            return result.ToArray();
        }

        private static string ComputeStep(byte[] key, long step)
        {
            var counter = BitConverter.GetBytes(step);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(counter);
            byte[] hash;
            using (var hmac = new HMACSHA1(key))
                hash = hmac.ComputeHash(counter);
            var offset = hash[hash.Length - 1] & 0x0f;
            var binary = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
            return (binary % 1000000).ToString("D6");
        }
    }

    /// <summary>The RMS stand-in's state and API. Lock <see cref="Sync"/> to read the state while the server runs.</summary>
    public class RmsStandIn
    {
        public static readonly string[] ProviderTypes = { "Email", "Sms", "Authenticator", "BackupCodes" };

        private readonly StandInServer server;

        public RmsStandIn(StandInServer server)
        {
            this.server = server;
            Seed();
        }

        public object Sync { get; } = new object();

        public List<RmsUserRecord> Users { get; } = new List<RmsUserRecord>();
        public List<RmsGroup> Groups { get; } = new List<RmsGroup>();
        public List<RmsChat> Chats { get; } = new List<RmsChat>();
        /// <summary>Every meeting: the standalone ones and those of the groups and chats.</summary>
        public List<RmsMeeting> Meetings { get; } = new List<RmsMeeting>();
        /// <summary>Access token -> user id.</summary>
        public Dictionary<string, Guid> Tokens { get; } = new Dictionary<string, Guid>();
        /// <summary>Two-step token of a sign-in -> that sign-in.</summary>
        public Dictionary<string, RmsMfaSignIn> MfaTokens { get; } = new Dictionary<string, RmsMfaSignIn>();
        /// <summary>Two-step token of a provider being added -> that setup.</summary>
        public Dictionary<string, RmsMfaSetup> MfaSetups { get; } = new Dictionary<string, RmsMfaSetup>();
        /// <summary>Code of an external sign-in (/account/external) -> what it was issued for.</summary>
        public Dictionary<string, RmsExternalCode> ExternalCodes { get; } = new Dictionary<string, RmsExternalCode>();
        /// <summary>User e-mail (any case) -> the last two-step code sent to that user by e-mail or SMS.</summary>
        public Dictionary<string, string> LastCodes { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public RmsUserRecord FindUser(string email)
        {
            lock (Sync)
                return Users.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));
        }

        public RmsUserRecord FindUser(Guid id)
        {
            lock (Sync)
                return Users.FirstOrDefault(u => u.Id == id);
        }

        public RmsGroup FindGroup(string name)
        {
            lock (Sync)
                return Groups.FirstOrDefault(g => g.Name == name);
        }

        /// <summary>Signs <paramref name="user"/> in directly: a new access token.</summary>
        public string IssueToken(RmsUserRecord user)
        {
            lock (Sync)
            {
                var token = Util.NewToken();
                Tokens[token] = user.Id;
                return token;
            }
        }

        private void Seed()
        {
            var alice = new RmsUserRecord
            {
                Email = "alice@example.com", Password = "alice-pass", FirstName = "Alice", LastName = "Smith", NickName = "alice",
                City = "Springfield", CanCreateRoom = true, VisibleForSearch = true
            };
            alice.Avatar = Util.DrawPng("AS", 96, 96, Color.SteelBlue);
            alice.AvatarDate = alice.UpdateDate;
            var bob = new RmsUserRecord { Email = "bob@example.com", Password = "bob-pass", FirstName = "Bob", LastName = "Jones", NickName = "bob", VisibleForSearch = true };
            var carol = new RmsUserRecord { Email = "carol@example.com", Password = "carol-pass", FirstName = "Carol", LastName = "White", NickName = "carol" };
            carol.ActiveProviders.Add("Email");
            carol.BackupCodes.AddRange(NewBackupCodes());
            var dave = new RmsUserRecord { Email = "dave@example.com", FirstName = "Dave", LastName = "Brown", NickName = "dave", IsExternal = true, ExternalProvider = "Google" };
            Users.AddRange(new[] { alice, bob, carol, dave });

            var team = new RmsGroup { Name = "Team room", Description = "Alice and Bob's room", CreatedBy = alice.Id };
            team.Members.Add(alice.Id);
            team.Members.Add(bob.Id);
            team.Meeting = NewMeeting(team.Name, true);
            Groups.Add(team);

            Meetings.Add(new RmsMeeting { ShortId = "123-456-789", Subject = "Weekly meeting", Pin = "4321", GuestEnabled = true });
        }

        private static IEnumerable<string> NewBackupCodes() => Enumerable.Range(0, 10).Select(_ => Util.Digits(8));

        /// <summary>A new meeting with a unique short id and random PINs, added to Meetings.</summary>
        private RmsMeeting NewMeeting(string subject, bool withModeratorPin)
        {
            string shortId;
            do
            {
                var digits = Util.Digits(9);
                shortId = digits.Substring(0, 3) + "-" + digits.Substring(3, 3) + "-" + digits.Substring(6, 3);
            }
            while (Meetings.Any(m => m.ShortId == shortId));
            var meeting = new RmsMeeting { ShortId = shortId, Subject = subject, Pin = Util.Digits(4) };
            if (withModeratorPin)
            {
                do
                    meeting.ModeratorPin = Util.Digits(4);
                while (meeting.ModeratorPin == meeting.Pin);
            }
            Meetings.Add(meeting);
            return meeting;
        }

        private void Send(RmsUserRecord user, string providerType, string code)
        {
            LastCodes[user.Email] = code;
            this.server.Log("Two-step code for " + user.Email + " by " + providerType + ": " + code);
        }

        private static string CanonicalProvider(string providerType)
        {
            var found = ProviderTypes.FirstOrDefault(p => string.Equals(p, providerType, StringComparison.OrdinalIgnoreCase));
            return found ?? throw ServiceError.BadRequest("Unknown two-step provider: " + providerType + ".");
        }

        private static string NormalizeCode(string code) => (code ?? "").Replace(" ", "").Replace("-", "").Trim();

        private RmsUserRecord Caller(Request request)
        {
            Guid id;
            if (request.Bearer == null || !Tokens.TryGetValue(request.Bearer, out id))
                throw ServiceError.Unauthorized();
            return Users.First(u => u.Id == id);
        }

        /// <summary>The sign-in answer: an access token, or a two-step token when the user has an active provider.</summary>
        private JObject SignIn(RmsUserRecord user)
        {
            if (user.ActiveProviders.Count > 0)
            {
                var mfaToken = Util.NewToken();
                MfaTokens[mfaToken] = new RmsMfaSignIn { UserId = user.Id };
                return new JObject { ["MfaToken"] = mfaToken };
            }
            var token = Util.NewToken();
            Tokens[token] = user.Id;
            return new JObject { ["AccessToken"] = token };
        }

        public Reply Handle(Request request)
        {
            lock (Sync)
                return Route(request);
        }

        private Reply Route(Request r)
        {
            // The web application's pages and the external provider's sign-in page.
            if (r.Is("GET", "account", "external"))
                return ExternalSignInPage(r);
            if (r.Is("GET", "account", "forgotpassword"))
                return Reply.Html("Forgotten password", "<p>Enter your e-mail address to receive a link that resets your password.</p>"
                    + "<form><input type=\"email\" name=\"email\"><button>Send</button></form>");
            if (r.Is("GET", "join") || r.Is("GET", "join", "*"))
                return JoinPage(r);

            // Account
            if (r.Is("POST", "api", "Account", "Login"))
                return Login(r);
            if (r.Is("POST", "api", "Account", "MfaChallenge"))
                return MfaChallenge(r);
            if (r.Is("POST", "api", "Account", "MfaSendCode"))
                return MfaSendCode(r);
            if (r.Is("POST", "api", "Account", "MfaLogin"))
                return MfaLogin(r);
            if (r.Is("POST", "api", "Account", "ExternalLogin"))
                return ExternalLogin(r);
            if (r.Is("GET", "api", "Account", "CurrentUser"))
                return CurrentUser(r);
            if (r.Is("POST", "api", "Account", "Logout"))
            {
                Caller(r);
                Tokens.Remove(r.Bearer);
                return Reply.Empty();
            }

            // Two-step providers of the signed-in user
            if (r.Is("GET", "api", "Mfa", "Providers"))
                return MfaProviders(Caller(r));
            if (r.Is("POST", "api", "Mfa", "Challenge"))
                return MfaSetupChallenge(r);
            if (r.Is("POST", "api", "Mfa", "Add"))
                return MfaAdd(r);
            if (r.Is("POST", "api", "Mfa", "Delete"))
                return MfaDelete(r);
            if (r.Is("GET", "api", "Mfa", "BackupCodes"))
            {
                var user = Caller(r);
                if (user.BackupCodes.Count == 0)
                    user.BackupCodes.AddRange(NewBackupCodes());
                return Reply.Json(user.BackupCodes);
            }
            if (r.Is("POST", "api", "Mfa", "BackupCodes", "Reset"))
            {
                var user = Caller(r);
                user.BackupCodes.Clear();
                user.BackupCodes.AddRange(NewBackupCodes());
                return Reply.Json(user.BackupCodes);
            }

            // Profile and rooms
            if ((r.Method == "GET" || r.Method == "POST") && (r.Segments.Length == 3 || r.Segments.Length == 4)
                && r.Segments[0].Equals("api", StringComparison.OrdinalIgnoreCase) && r.Segments[1].Equals("GlobalChat", StringComparison.OrdinalIgnoreCase))
                return GlobalChat(r, r.Segments[2], r.Segments.Length == 4 ? r.Segments[3] : null);

            // Meetings
            if (r.Is("POST", "api", "Meeting", "Join"))
                return JoinMeeting(r);
            if (r.Is("POST", "api", "Meeting", "Leave"))
                return LeaveMeeting(r);
            return null;
        }

        // ---- Account ----

        private Reply Login(Request r)
        {
            var user = Users.FirstOrDefault(u => string.Equals(u.Email, (r.Str("UserName") ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            if (user != null && user.IsExternal)
                throw new ServiceError(400, "ExternalAccount", "This account signs in with " + user.ExternalProvider + ": use the " + user.ExternalProvider + " button.");
            if (user == null || user.Password != r.Str("Password"))
                throw new ServiceError(400, "InvalidCredentials", "The e-mail or password is not valid.");
            return Reply.Json(SignIn(user));
        }

        private RmsMfaSignIn PendingSignIn(Request r)
        {
            RmsMfaSignIn signIn;
            var token = r.Str("MfaToken");
            if (token == null || !MfaTokens.TryGetValue(token, out signIn))
                throw new ServiceError(400, "InvalidMfaToken", "The two-step sign-in is unknown or has ended; sign in again.");
            return signIn;
        }

        private Reply MfaChallenge(Request r)
        {
            var token = r.Str("MfaToken");
            var user = Users.First(u => u.Id == PendingSignIn(r).UserId);
            var providers = ProviderTypes.Where(p => p == "BackupCodes" ? user.BackupCodes.Count > 0 : user.ActiveProviders.Contains(p));
            return Reply.Json(providers.Select(p => new { ProviderType = p, MfaToken = token }));
        }

        private Reply MfaSendCode(Request r)
        {
            var signIn = PendingSignIn(r);
            var user = Users.First(u => u.Id == signIn.UserId);
            var provider = CanonicalProvider(r.Required("ProviderType"));
            if (provider == "BackupCodes" ? user.BackupCodes.Count == 0 : !user.ActiveProviders.Contains(provider))
                throw new ServiceError(400, "ProviderNotActive", "This account does not use " + provider + " for two-step sign-in.");
            if (provider == "Email" || provider == "Sms")
            {
                signIn.SentCode = Util.Digits(6);
                Send(user, provider, signIn.SentCode);
            }
            return Reply.Empty();
        }

        private Reply MfaLogin(Request r)
        {
            var signIn = PendingSignIn(r);
            var user = Users.First(u => u.Id == signIn.UserId);
            var code = NormalizeCode(r.Str("Code"));
            var fits = code.Length > 0 && (code == signIn.SentCode
                || user.ActiveProviders.Contains("Authenticator") && Totp.Verify(user.AuthenticatorSecret, code, DateTimeOffset.UtcNow));
            if (!fits && code.Length > 0 && user.BackupCodes.Remove(code))
                fits = true;
            if (!fits)
                throw new ServiceError(400, "InvalidCode", "The code is not valid.");
            MfaTokens.Remove(r.Str("MfaToken"));
            var token = Util.NewToken();
            Tokens[token] = user.Id;
            return Reply.Json(new { AccessToken = token });
        }

        private Reply ExternalSignInPage(Request r)
        {
            var provider = r.Query["provider"];
            var redirectUri = r.Query["redirect_uri"];
            Uri parsed;
            if (string.IsNullOrEmpty(redirectUri) || !Uri.TryCreate(redirectUri, UriKind.Absolute, out parsed))
                return new Reply { Status = 400, ContentType = "text/html; charset=utf-8", Body = Encoding.UTF8.GetBytes("<html><body>redirect_uri is missing or not an address.</body></html>") };
            var user = Users.FirstOrDefault(u => u.IsExternal && string.Equals(u.ExternalProvider, provider, StringComparison.OrdinalIgnoreCase));
            if (user == null)
                return Reply.Redirect(Reply.AddQuery(redirectUri, "error", "access_denied", "error_description", "No " + provider + " account can sign in here."));
            var code = Util.NewToken();
            ExternalCodes[code] = new RmsExternalCode { Provider = user.ExternalProvider, RedirectUri = redirectUri, UserId = user.Id };
            return Reply.Redirect(Reply.AddQuery(redirectUri, "code", code));
        }

        private Reply ExternalLogin(Request r)
        {
            RmsExternalCode issued;
            var code = r.Str("Code") ?? "";
            if (!ExternalCodes.TryGetValue(code, out issued))
                throw new ServiceError(400, "InvalidCode", "The sign-in code is not valid or was already used.");
            ExternalCodes.Remove(code);
            if (!string.Equals(issued.Provider, r.Str("Provider"), StringComparison.OrdinalIgnoreCase) || issued.RedirectUri != r.Str("RedirectUri"))
                throw new ServiceError(400, "InvalidCode", "The sign-in code was issued for another provider or address.");
            return Reply.Json(SignIn(Users.First(u => u.Id == issued.UserId)));
        }

        private Reply CurrentUser(Request r)
        {
            var user = Caller(r);
            return Reply.Json(new
            {
                user.UserId,
                user.DisplayName,
                user.NickName,
                user.FirstName,
                user.LastName,
                user.City,
                user.VisibleForSearch,
                user.AvatarDate,
                user.UpdateDate,
                ChatServerUrl = "http://" + r.Host + "/",
                user.IsExternal,
                user.CanCreateRoom
            });
        }

        // ---- Two-step providers ----

        private Reply MfaProviders(RmsUserRecord user)
        {
            return Reply.Json(ProviderTypes.Select(p => new
            {
                ProviderType = p,
                IsActive = p == "BackupCodes" ? user.BackupCodes.Count > 0 : user.ActiveProviders.Contains(p),
                IsBackupCode = p == "BackupCodes"
            }));
        }

        private Reply MfaSetupChallenge(Request r)
        {
            var user = Caller(r);
            var provider = CanonicalProvider(r.Required("ProviderType"));
            if (provider == "BackupCodes")
                throw ServiceError.BadRequest("Backup codes are not added: they are read from /api/Mfa/BackupCodes.");
            var setup = new RmsMfaSetup { UserId = user.Id, ProviderType = provider };
            object providerSetup = null;
            if (provider == "Authenticator")
            {
                setup.Secret = Totp.NewSecret();
                providerSetup = new
                {
                    DeepLink = "otpauth://totp/ClientVelvevo:" + user.Email + "?secret=" + setup.Secret + "&issuer=ClientVelvevo",
                    EncodedSecret = setup.Secret
                };
            }
            else
            {
                setup.SentCode = Util.Digits(6);
                Send(user, provider, setup.SentCode);
            }
            var token = Util.NewToken();
            MfaSetups[token] = setup;
            return Reply.Json(new { ProviderType = provider, MfaToken = token, ProviderSetup = providerSetup });
        }

        private Reply MfaAdd(Request r)
        {
            var user = Caller(r);
            RmsMfaSetup setup;
            var token = r.Str("MfaToken") ?? "";
            if (!MfaSetups.TryGetValue(token, out setup) || setup.UserId != user.Id)
                throw new ServiceError(400, "InvalidMfaToken", "The provider challenge is unknown or has ended.");
            var code = NormalizeCode(r.Str("Code"));
            var fits = code.Length > 0 && (setup.Secret != null ? Totp.Verify(setup.Secret, code, DateTimeOffset.UtcNow) : code == setup.SentCode);
            if (!fits)
                throw new ServiceError(400, "InvalidCode", "The code is not valid.");
            MfaSetups.Remove(token);
            user.ActiveProviders.Add(setup.ProviderType);
            if (setup.Secret != null)
                user.AuthenticatorSecret = setup.Secret;
            user.UpdateDate = DateTimeOffset.Now;
            return Reply.Empty();
        }

        private Reply MfaDelete(Request r)
        {
            var user = Caller(r);
            var provider = CanonicalProvider(r.Required("ProviderType"));
            if (provider == "BackupCodes")
                user.BackupCodes.Clear();
            else
                user.ActiveProviders.Remove(provider);
            if (provider == "Authenticator")
                user.AuthenticatorSecret = null;
            return Reply.Empty();
        }

        // ---- Profile, rooms and groups ----

        private object ServiceUser(RmsUserRecord user, bool isModerator = false) => new
        {
            user.UserId,
            user.DisplayName,
            user.NickName,
            user.AvatarDate,
            user.UpdateDate,
            IsModerator = isModerator,
            IsAdmin = false
        };

        private object GroupInfo(RmsGroup group) => new
        {
            GroupId = group.Id,
            CreatedbyUserId = group.CreatedBy.ToString(),
            group.Description,
            group.AvatarDate,
            group.UpdateDate,
            Users = group.Members.Select(id => Users.FirstOrDefault(u => u.Id == id)).Where(u => u != null).Select(u => ServiceUser(u, u.Id == group.CreatedBy)),
            group.Emails,
            group.GroupStyle
        };

        private RmsGroup Group(Guid id)
        {
            return Groups.FirstOrDefault(g => g.Id == id) ?? throw ServiceError.NotFound("GroupNotFound", "No room has this ID.");
        }

        private static Guid ParseId(string text, string what)
        {
            Guid id;
            if (!Guid.TryParse(text, out id))
                throw ServiceError.BadRequest(what + " must be an id.");
            return id;
        }

        private static void CreatorOnly(RmsGroup group, RmsUserRecord user)
        {
            if (group.CreatedBy != user.Id)
                throw ServiceError.Forbidden("Only the room's creator can change it.");
        }

        /// <summary>The members: the ids given plus <paramref name="always"/>; an unknown id is a 400.</summary>
        private List<Guid> MemberIds(IEnumerable<string> userIds, Guid always)
        {
            var result = new List<Guid> { always };
            foreach (var text in userIds)
            {
                var id = ParseId(text, "UserIds");
                if (!Users.Any(u => u.Id == id))
                    throw new ServiceError(400, "UserNotFound", "No user has the ID " + text + ".");
                if (!result.Contains(id))
                    result.Add(id);
            }
            return result;
        }

        private static void AddEmails(List<string> target, IEnumerable<string> emails)
        {
            foreach (var email in emails.Select(e => e?.Trim()).Where(e => !string.IsNullOrEmpty(e)))
                if (!target.Any(e => string.Equals(e, email, StringComparison.OrdinalIgnoreCase)))
                    target.Add(email);
        }

        private Reply GlobalChat(Request r, string action, string argument)
        {
            // The avatars of users are shown to anyone.
            if (r.Method == "GET" && action.Equals("GetUserAvatar", StringComparison.OrdinalIgnoreCase) && argument != null)
            {
                var owner = Users.FirstOrDefault(u => u.Id == ParseId(argument, "The user"));
                if (owner?.Avatar == null)
                    throw ServiceError.NotFound("AvatarNotFound", "This user has no avatar.");
                return Reply.File(owner.Avatar, "image/png", owner.UserId + ".png");
            }

            var user = Caller(r);
            var get = r.Method == "GET";
            switch (action.ToLowerInvariant() + (argument == null ? "" : "/") + (get ? " get" : " post"))
            {
                case "setcurrentuserprofile post":
                {
                    if (r.Field("NickName") != null)
                        user.NickName = r.Str("NickName");
                    if (r.Field("FirstName") != null)
                        user.FirstName = r.Str("FirstName");
                    if (r.Field("LastName") != null)
                        user.LastName = r.Str("LastName");
                    if (r.Field("City") != null)
                        user.City = r.Str("City");
                    user.VisibleForSearch = r.Bool("VisibleForSearch") ?? user.VisibleForSearch;
                    user.UpdateDate = DateTimeOffset.Now;
                    return Reply.Json(user.UpdateDate);
                }
                case "setcurrentuseravatar post":
                    user.Avatar = r.FirstFilePart();
                    user.AvatarDate = user.UpdateDate = DateTimeOffset.Now;
                    return Reply.Json(user.AvatarDate);
                case "getrooms get":
                {
                    var rooms = new List<object>();
                    foreach (var group in Groups.Where(g => g.Members.Contains(user.Id)))
                        rooms.Add(new { DestinationId = group.Id, IsGroup = true, group.Name, group.UpdateDate, group.AvatarDate, GroupInfo = GroupInfo(group) });
                    foreach (var chat in Chats.Where(c => c.Has(user.Id)))
                    {
                        var other = Users.First(u => u.Id == chat.Other(user.Id));
                        rooms.Add(new
                        {
                            DestinationId = other.Id, IsGroup = false, Name = other.DisplayName,
                            UpdateDate = chat.UpdateDate > other.UpdateDate ? chat.UpdateDate : other.UpdateDate,
                            other.AvatarDate, SingleUserInfo = ServiceUser(other)
                        });
                    }
                    return Reply.Json(rooms);
                }
                case "creategroup post":
                {
                    if (!user.CanCreateRoom)
                        throw ServiceError.Forbidden("This account cannot create rooms.");
                    var group = new RmsGroup { Name = r.Required("Name"), Description = r.Str("Description"), CreatedBy = user.Id };
                    group.Members.AddRange(MemberIds(r.StrList("UserIds"), user.Id));
                    AddEmails(group.Emails, r.StrList("Emails"));
                    group.Meeting = NewMeeting(group.Name, true);
                    Groups.Add(group);
                    return Reply.Json(GroupInfo(group));
                }
                case "getuserprofile/ get":
                {
                    var found = Users.FirstOrDefault(u => u.Id == ParseId(argument, "The user"));
                    return Reply.Json(ServiceUser(found ?? throw ServiceError.NotFound("UserNotFound", "No user has this ID.")));
                }
                case "getroommeeting/ get":
                    return RoomMeeting(r, user, ParseId(argument, "The room"));
                case "findusers get":
                {
                    var query = (r.Query["query"] ?? "").Trim();
                    Func<string, bool> holds = text => text != null && text.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
                    var found = query.Length == 0 ? new List<RmsUserRecord>() : Users.Where(u => u.Id != user.Id && u.VisibleForSearch
                        && (holds(u.DisplayName) || holds(u.NickName) || holds(u.Email))).ToList();
                    return Reply.Json(found.Select(u => ServiceUser(u)));
                }
                case "setinviteemails post":
                {
                    var group = Group(r.RequiredGuid("GroupId"));
                    CreatorOnly(group, user);
                    AddEmails(group.Emails, r.StrList("Emails"));
                    group.UpdateDate = DateTimeOffset.Now;
                    return Reply.Empty();
                }
                case "setchatmeetingdata post":
                {
                    var meeting = MeetingOf(user, r.RequiredGuid("DestinationId"), r.Bool("IsGroup") ?? false, true, false);
                    var pin = r.Str("Pin")?.Trim();
                    if (string.IsNullOrEmpty(pin))
                        throw new ServiceError(400, "InvalidPin", "The PIN is not valid.");
                    meeting.Pin = pin;
                    meeting.GuestEnabled = r.Bool("GuestEnabled") ?? meeting.GuestEnabled;
                    return Reply.Empty();
                }
                case "updategroup post":
                {
                    var group = Group(r.RequiredGuid("GroupId"));
                    CreatorOnly(group, user);
                    var members = MemberIds(r.StrList("UserIds"), group.CreatedBy);
                    group.Name = r.Required("Name");
                    group.Description = r.Str("Description");
                    group.GroupStyle = (int)(r.Number("GroupStyle") ?? group.GroupStyle);
                    group.Members.Clear();
                    group.Members.AddRange(members);
                    group.Meeting.Subject = group.Name;
                    group.UpdateDate = DateTimeOffset.Now;
                    return Reply.Json(GroupInfo(group));
                }
                case "setgroupavatar/ post":
                {
                    var group = Group(ParseId(argument, "The room"));
                    CreatorOnly(group, user);
                    group.Avatar = r.FirstFilePart();
                    group.AvatarDate = group.UpdateDate = DateTimeOffset.Now;
                    return Reply.Json(group.AvatarDate);
                }
                case "getgroupavatar/ get":
                {
                    var group = Group(ParseId(argument, "The room"));
                    if (!group.Members.Contains(user.Id))
                        throw ServiceError.Forbidden("Only the room's members can see it.");
                    if (group.Avatar == null)
                        throw ServiceError.NotFound("AvatarNotFound", "This room has no avatar.");
                    return Reply.File(group.Avatar, "image/png", group.Id + ".png");
                }
                case "leavechat post":
                    return LeaveChat(user, r.RequiredGuid("DestinationId"), r.Bool("IsGroup") ?? false);
            }
            return null;
        }

        /// <summary>
        /// The meeting of a group (members only; creator only when <paramref name="change"/>) or of
        /// the chat with the user <paramref name="destinationId"/>, made when <paramref name="create"/>.
        /// </summary>
        private RmsMeeting MeetingOf(RmsUserRecord user, Guid destinationId, bool isGroup, bool change, bool create)
        {
            if (isGroup)
            {
                var group = Group(destinationId);
                if (change)
                    CreatorOnly(group, user);
                else if (!group.Members.Contains(user.Id))
                    throw ServiceError.Forbidden("Only the room's members can see it.");
                return group.Meeting;
            }
            var other = Users.FirstOrDefault(u => u.Id == destinationId) ?? throw ServiceError.NotFound("UserNotFound", "No user has this ID.");
            if (other.Id == user.Id)
                throw ServiceError.BadRequest("A chat is with another user.");
            var chat = Chats.FirstOrDefault(c => c.Has(user.Id) && c.Has(other.Id));
            if (chat == null)
            {
                if (!create)
                    throw ServiceError.NotFound("ChatNotFound", "There is no chat with this user.");
                chat = new RmsChat { UserA = user.Id, UserB = other.Id, Meeting = NewMeeting(user.DisplayName + " & " + other.DisplayName, false) };
                Chats.Add(chat);
            }
            return chat.Meeting;
        }

        private Reply RoomMeeting(Request r, RmsUserRecord user, Guid destinationId)
        {
            bool isGroup;
            if (!bool.TryParse(r.Query["isGroup"] ?? "false", out isGroup))
                throw ServiceError.BadRequest("isGroup must be True or False.");
            var meeting = MeetingOf(user, destinationId, isGroup, false, true);
            var moderator = isGroup && Group(destinationId).CreatedBy == user.Id;
            return Reply.Json(new
            {
                MeetingId = meeting.Id,
                meeting.ShortId,
                meeting.Pin,
                ModeratorPin = moderator ? meeting.ModeratorPin : null,
                SharedLink = "/join/" + meeting.ShortId,
                meeting.GuestEnabled,
                WebConferenceUrl = "http://" + r.Host + "/join?meetingId=" + meeting.ShortId,
                SharedModeratorLink = moderator ? "/join/" + meeting.ShortId + "?pin=" + meeting.ModeratorPin : null
            });
        }

        private Reply LeaveChat(RmsUserRecord user, Guid destinationId, bool isGroup)
        {
            if (isGroup)
            {
                var group = Group(destinationId);
                if (!group.Members.Contains(user.Id))
                    throw ServiceError.NotFound("GroupNotFound", "You are not in this room.");
                if (group.CreatedBy == user.Id)
                {
                    Groups.Remove(group);
                    Meetings.Remove(group.Meeting);
                }
                else
                {
                    group.Members.Remove(user.Id);
                    group.UpdateDate = DateTimeOffset.Now;
                }
                return Reply.Empty();
            }
            var chat = Chats.FirstOrDefault(c => c.Has(user.Id) && c.Has(destinationId))
                ?? throw ServiceError.NotFound("ChatNotFound", "There is no chat with this user.");
            Chats.Remove(chat);
            Meetings.Remove(chat.Meeting);
            return Reply.Empty();
        }

        // ---- Meetings ----

        private RmsMeeting FindMeeting(string meetingId)
        {
            Guid id;
            var text = (meetingId ?? "").Trim();
            var meeting = Guid.TryParse(text, out id) ? Meetings.FirstOrDefault(m => m.Id == id) : null;
            if (meeting == null)
            {
                var compact = new string(text.Where(c => c != '-' && !char.IsWhiteSpace(c)).ToArray());
                meeting = compact.Length == 0 ? null : Meetings.FirstOrDefault(m => m.ShortId.Replace("-", "") == compact);
            }
            return meeting ?? throw ServiceError.NotFound("MeetingNotFound", "No meeting has this ID.");
        }

        /// <summary>The caller when a bearer token is sent (an unknown one is a 401), else null.</summary>
        private RmsUserRecord OptionalCaller(Request r) => r.HasAuthorization ? Caller(r) : null;

        private Reply JoinMeeting(Request r)
        {
            var user = OptionalCaller(r);
            var meeting = FindMeeting(r.Str("MeetingId"));
            var pin = (r.Str("Pin") ?? "").Trim();
            var pinFits = string.IsNullOrEmpty(meeting.Pin) ? pin.Length == 0 || pin == meeting.ModeratorPin
                : pin == meeting.Pin || !string.IsNullOrEmpty(meeting.ModeratorPin) && pin == meeting.ModeratorPin;
            if (!pinFits)
                throw new ServiceError(400, "InvalidPin", "The PIN is not valid.");
            if (user == null && !meeting.GuestEnabled)
                throw new ServiceError(403, "GuestsNotAllowed", "This meeting does not let guests in: sign in to join it.");
            var nickname = r.Str("Nickname");
            if (string.IsNullOrWhiteSpace(nickname))
                nickname = user == null ? "Guest" : string.IsNullOrEmpty(user.NickName) ? user.DisplayName : user.NickName;
            meeting.Participants.Add(new RmsParticipant { Nickname = nickname, UserId = user?.Id });
            return Reply.Json(new { Id = meeting.Id, meeting.ShortId, meeting.Subject, DeleteFoldersOnDispose = false });
        }

        private Reply LeaveMeeting(Request r)
        {
            OptionalCaller(r);
            var meeting = FindMeeting(r.Str("MeetingId"));
            var nickname = r.Str("Nickname");
            var participant = meeting.Participants.FirstOrDefault(p => p.Nickname == nickname);
            if (participant != null)
                meeting.Participants.Remove(participant);
            return Reply.Empty();
        }

        // ---- Pages ----

        private Reply JoinPage(Request r)
        {
            var meetingId = r.Segments.Length == 2 ? r.Segments[1] : r.Query["meetingId"];
            var pin = r.Query["pin"];
            var meeting = string.IsNullOrEmpty(meetingId) ? null
                : Meetings.FirstOrDefault(m => m.ShortId.Replace("-", "") == meetingId.Replace("-", "").Replace(" ", ""));
            var body = meeting == null
                ? "<p>No meeting has the ID " + WebUtility.HtmlEncode(meetingId ?? "") + ".</p>"
                : "<p>Meeting: " + WebUtility.HtmlEncode(meeting.Subject) + " (" + meeting.ShortId + ")</p>"
                  + "<form><input name=\"meetingId\" value=\"" + meeting.ShortId + "\"><input name=\"pin\" value=\""
                  + WebUtility.HtmlEncode(pin ?? "") + "\"><input name=\"nickname\" placeholder=\"Your name\"><button>Join</button></form>";
            return Reply.Html("Join a meeting", body);
        }
    }
}
