// Stand-in for the two drive providers, Google Drive and OneDrive (the same code on two ports):
// their browser sign-in and token endpoint, and the drive API. Used by the client's DriveService
// (GoogleDriveService, O365Service), and by the pod stand-in that reads the files it presents.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;

namespace StandIn
{
    public class DriveItem
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; }
        public bool IsFolder { get; set; }
        /// <summary>The folder holding it; null for the root.</summary>
        public string ParentId { get; set; }
        public string DriveId { get; set; }
        /// <summary>The bytes of a file; null for a folder.</summary>
        public byte[] Content { get; set; }
    }

    public class DriveAccount
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class DriveToken
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public DateTimeOffset ExpiresAt { get; set; }
    }

    /// <summary>One drive provider's state and API. Lock <see cref="Sync"/> to read the state while the server runs.</summary>
    public class DriveStandIn
    {
        private readonly Func<int> port;

        public DriveStandIn(string providerName, string rootName, string driveId, DriveAccount account, Func<int> port)
        {
            this.ProviderName = providerName;
            this.DriveId = driveId;
            this.Account = account;
            this.port = port;
            this.Root = new DriveItem { Name = rootName, IsFolder = true, DriveId = driveId };
            Items.Add(Root);
            AddFile(Root, "Slides.pptx", Encoding.UTF8.GetBytes("Slides of " + providerName));
            AddFile(Root, "Notes.docx", Encoding.UTF8.GetBytes("Notes of " + providerName));
            var projects = new DriveItem { Name = "Projects", IsFolder = true, ParentId = Root.Id, DriveId = driveId };
            Items.Add(projects);
            AddFile(projects, "Plan.xlsx", Encoding.UTF8.GetBytes("Plan of " + providerName));
        }

        public object Sync { get; } = new object();

        public string ProviderName { get; }
        public string DriveId { get; }
        public int Port => this.port();
        /// <summary>The seeded account every browser sign-in signs in.</summary>
        public DriveAccount Account { get; }
        public DriveItem Root { get; }
        public List<DriveItem> Items { get; } = new List<DriveItem>();
        /// <summary>Authorization code -> the redirect address it was issued for.</summary>
        public Dictionary<string, string> AuthCodes { get; } = new Dictionary<string, string>();
        public List<DriveToken> Tokens { get; } = new List<DriveToken>();

        public DriveItem AddFile(DriveItem folder, string name, byte[] content)
        {
            lock (Sync)
            {
                var item = new DriveItem { Name = name, ParentId = folder.Id, DriveId = DriveId, Content = content };
                Items.Add(item);
                return item;
            }
        }

        public DriveItem FindByName(string name)
        {
            lock (Sync)
                return Items.FirstOrDefault(i => i.Name == name);
        }

        /// <summary>A new token, as a sign-in would give; for tests that skip the browser.</summary>
        public DriveToken IssueToken()
        {
            lock (Sync)
            {
                var token = new DriveToken { AccessToken = Util.NewToken(), RefreshToken = Util.NewToken(), ExpiresAt = DateTimeOffset.Now.AddSeconds(3600) };
                Tokens.Add(token);
                return token;
            }
        }

        public bool IsValidToken(string accessToken)
        {
            lock (Sync)
                return accessToken != null && Tokens.Any(t => t.AccessToken == accessToken && t.ExpiresAt > DateTimeOffset.Now);
        }

        /// <summary>
        /// The file the pod reads: null when unknown, a folder, on another drive than
        /// <paramref name="driveId"/> (when given), or when <paramref name="accessToken"/> is not
        /// null and not a valid token of this drive.
        /// </summary>
        public DriveItem FindFileForPod(string id, string driveId, string accessToken)
        {
            lock (Sync)
            {
                if (accessToken != null && !IsValidToken(accessToken))
                    return null;
                var item = Items.FirstOrDefault(i => i.Id == id && !i.IsFolder);
                return item == null || !string.IsNullOrEmpty(driveId) && driveId != item.DriveId ? null : item;
            }
        }

        private static object Json(DriveItem item) => item.IsFolder
            ? (object)new { item.Id, item.Name, item.IsFolder, item.DriveId }
            : new { item.Id, item.Name, item.IsFolder, item.DriveId, Size = (long)item.Content.Length };

        private DriveItem Item(string id)
        {
            return Items.FirstOrDefault(i => i.Id == id) ?? throw ServiceError.NotFound("ItemNotFound", "No item has this ID.");
        }

        private DriveItem Folder(string id)
        {
            var item = id == "root" ? Root : Item(id);
            if (!item.IsFolder)
                throw new ServiceError(400, "NotAFolder", item.Name + " is not a folder.");
            return item;
        }

        public Reply Handle(Request r)
        {
            lock (Sync)
            {
                if (r.Segments.Length == 0)
                    return null;
                if (r.Segments[0].Equals("oauth", StringComparison.OrdinalIgnoreCase))
                    return OAuth(r);
                if (!r.Segments[0].Equals("drive", StringComparison.OrdinalIgnoreCase))
                    return null;

                // Without a token: the bytes behind the addresses the API gives.
                if (r.Is("GET", "drive", "items", "*", "content"))
                {
                    var file = Item(r.Segments[2]);
                    if (file.IsFolder)
                        throw new ServiceError(400, "NotAFile", file.Name + " is a folder.");
                    return Reply.File(file.Content, "application/octet-stream", file.Name);
                }
                if (r.Is("GET", "drive", "items", "*", "thumbnail", "content"))
                {
                    var file = Item(r.Segments[2]);
                    if (file.IsFolder)
                        throw ServiceError.NotFound("ThumbnailNotFound", "A folder has no thumbnail.");
                    return Reply.File(Util.DrawPng(file.Name, 160, 120, Color.DarkSlateGray), "image/png", file.Id + ".png");
                }

                if (!IsValidToken(r.Bearer))
                    throw ServiceError.Unauthorized();
                if (r.Is("GET", "drive", "me"))
                    return Reply.Json(new { Account.Id, Account.Name });
                if (r.Is("GET", "drive", "items", "root"))
                    return Reply.Json(Json(Root));
                if (r.Is("GET", "drive", "items", "*", "children"))
                {
                    var folder = Folder(r.Segments[2]);
                    return Reply.Json(Items.Where(i => i.ParentId == folder.Id).Select(Json));
                }
                if (r.Is("POST", "drive", "items", "*", "upload"))
                {
                    var folder = Folder(r.Segments[2]);
                    var name = (r.Query["name"] ?? "").Trim();
                    if (name.Length == 0 || name.IndexOfAny(new[] { '/', '\\' }) >= 0)
                        throw ServiceError.BadRequest("name must be a file name.");
                    var existing = Items.FirstOrDefault(i => i.ParentId == folder.Id && string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (existing != null && existing.IsFolder)
                        throw new ServiceError(409, "NameInUse", "A folder has this name.");
                    if (existing != null)
                    {
                        existing.Name = name;
                        existing.Content = r.Body;
                        return Reply.Json(Json(existing));
                    }
                    return Reply.Json(Json(AddFile(folder, name, r.Body)));
                }
                if (r.Is("GET", "drive", "items", "*", "thumbnail"))
                {
                    var item = Item(r.Segments[2]);
                    if (item.IsFolder)
                        throw ServiceError.NotFound("ThumbnailNotFound", "A folder has no thumbnail.");
                    return Reply.Json(new { Url = "http://" + r.Host + "/drive/items/" + item.Id + "/thumbnail/content" });
                }
                return null;
            }
        }

        private Reply OAuth(Request r)
        {
            if (r.Is("GET", "oauth", "authorize"))
            {
                var redirectUri = r.Query["redirect_uri"];
                Uri parsed;
                // Only the presence of client_id is checked here, and any absolute redirect_uri is
                // accepted, while Google Drive and OneDrive accept only a registered client and
                // one of its registered redirect addresses.
                if (r.Query["response_type"] != "code" || string.IsNullOrEmpty(r.Query["client_id"])
                    || string.IsNullOrEmpty(redirectUri) || !Uri.TryCreate(redirectUri, UriKind.Absolute, out parsed))
                    return new Reply
                    {
                        Status = 400,
                        ContentType = "text/html; charset=utf-8",
                        Body = Encoding.UTF8.GetBytes("<html><body>client_id, response_type=code and redirect_uri are required.</body></html>")
                    };
                var code = Util.NewToken();
                // Codes here stay valid until they are used, unlike the providers' authorization
                // codes, which expire after a short time.
                AuthCodes[code] = redirectUri;
                // A code is issued and the browser is sent straight back with no sign-in or
                // consent page, and a state parameter is not passed back, unlike an OAuth 2.0
                // authorization server, which returns the client's state unchanged alongside the
                // code.
                return Reply.Redirect(Reply.AddQuery(redirectUri, "code", code));
            }
            if (r.Is("POST", "oauth", "token"))
            {
                var form = Request.ParseQuery(Encoding.UTF8.GetString(r.Body));
                DriveToken token;
                // The token request is not checked for client_id here, while both providers
                // require the client to identify itself at their token endpoint.
                switch (form["grant_type"])
                {
                    case "authorization_code":
                    {
                        string redirectUri;
                        var code = form["code"] ?? "";
                        if (!AuthCodes.TryGetValue(code, out redirectUri))
                            throw new ServiceError(400, "invalid_grant", "The code is not valid or was already used.");
                        AuthCodes.Remove(code);
                        if (redirectUri != form["redirect_uri"])
                            throw new ServiceError(400, "invalid_grant", "The code was issued for another redirect_uri.");
                        token = IssueToken();
                        break;
                    }
                    case "refresh_token":
                    {
                        var old = Tokens.FirstOrDefault(t => t.RefreshToken == form["refresh_token"])
                            ?? throw new ServiceError(400, "invalid_grant", "The refresh token is not valid.");
                        token = new DriveToken { AccessToken = Util.NewToken(), RefreshToken = old.RefreshToken, ExpiresAt = DateTimeOffset.Now.AddSeconds(3600) };
                        Tokens.Remove(old);
                        Tokens.Add(token);
                        break;
                    }
                    default:
                        throw new ServiceError(400, "unsupported_grant_type", "grant_type must be authorization_code or refresh_token.");
                }
                return Reply.Json(new { access_token = token.AccessToken, refresh_token = token.RefreshToken, expires_in = 3600, token_type = "Bearer" });
            }
            return null;
        }
    }
}
