/*
 * Signs a user in to a drive provider through the browser, then lists folders, uploads files and
 * fetches thumbnails over that provider's HTTP API. Each provider is a singleton subclass that
 * only supplies its name, its type and two lookups of the owner settings' API and sign-in
 * addresses; the lookups run on each request, so a changed setting is used by the next call. The
 * token won by TryConnectAsync stays in the instance, and each call to the API address goes
 * through CreateClientAsync, which refreshes an expired token and attaches it as a bearer header.
 * While no token is held GetTokenAsync throws, so TryConnectAsync has to succeed first. Opening a
 * folder replaces SelectedItem and refills the shared Items collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace WhiteboardBase
{
    /// <summary>
    /// StringEnumConverter writes and reads the value by its name, such as "OneDrive", not by its
    /// number.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ADProviderType
    {
        GoogleDrive,
        OneDrive
    }

    public enum FolderType
    {
        DriveProvider
    }

    /// <summary>A folder or file of a drive.</summary>
    public class ADManagerItem
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string DriveId { get; set; }

        public bool IsFolder { get; set; }

        public ADProviderType DriveProviderType { get; set; }
    }

    public class ADManagerFile : ADManagerItem
    {
    }

    public class ADThumbnail
    {
        public string Url { get; set; }
    }

    /// <summary>The account signed in to a drive.</summary>
    public class ADUser
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// A drive provider's API, at the addresses of the owner settings: the browser sign-in with a
    /// loopback redirect and its token, the folder being shown (SelectedItem) and its Items,
    /// uploads and thumbnails.
    /// </summary>
    public abstract class DriveService : ObservableObject
    {
        /// <summary>
        /// Sent as client_id both in the browser sign-in address and in every token request.
        /// </summary>
        private const string ClientId = "ClientVelvevo";

        private readonly Func<string> apiUrl;
        private readonly Func<string> authUrl;
        /// <summary>
        /// Null until sign-in; while it is null GetTokenAsync throws and a silent connect returns
        /// false.
        /// </summary>
        private ServiceToken token;
        private ADUser user;
        private ADManagerItem selectedItem;

        protected DriveService(string name, ADProviderType providerType, Func<string> apiUrl, Func<string> authUrl)
        {
            this.Name = name;
            this.ProviderType = providerType;
            this.apiUrl = apiUrl;
            this.authUrl = authUrl;
        }

        public string Name { get; }

        public ADProviderType ProviderType { get; }

        /// <summary>The signed-in account; null until TryConnectAsync succeeds.</summary>
        public ADUser User { get => this.user; private set => Set(ref this.user, value); }

        /// <summary>The folder whose Items are shown.</summary>
        public ADManagerItem SelectedItem { get => this.selectedItem; private set => Set(ref this.selectedItem, value); }

        public ObservableCollection<ADManagerItem> Items { get; } = new ObservableCollection<ADManagerItem>();

        /// <summary>
        /// Signs in (in the browser, unless <paramref name="silent"/>, when only a token already
        /// held is used), reads the account and shows the root folder; false when that fails.
        /// </summary>
        public async Task<bool> TryConnectAsync(bool silent)
        {
            try
            {
                // A token already held skips the browser, so connecting again only re-reads the
                // account and the root folder.
                if (this.token == null)
                {
                    if (silent)
                        return false;
                    // The helper supplies the redirect URI and gets back the redirect; its Item2
                    // holds the returned query values and its Item1 is sent again as redirect_uri
                    // when the code is exchanged.
                    var redirect = await Utils.AuthorizeInBrowserAsync(redirectUri => this.authUrl().TrimEnd('/') + "/authorize?client_id=" + ClientId
                        + "&response_type=code&redirect_uri=" + Uri.EscapeDataString(redirectUri), CancellationToken.None);
                    this.token = await RequestTokenAsync("authorization_code", "code", redirect.Item2["code"], redirect.Item1);
                }
                this.User = await GetAsync<ADUser>("me");
                await OpenFolderAsync(null);
                return true;
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
                return false;
            }
        }

        /// <summary>The token, refreshed first when it has expired and <paramref name="refreshIfExpired"/> is set.</summary>
        public async Task<ServiceToken> GetTokenAsync(bool refreshIfExpired)
        {
            if (this.token == null)
                throw new InvalidOperationException(this.Name + " is not signed in.");
            // Compared with the time worked out when the token arrived; a token that runs out
            // during a request is refreshed only on the next call.
            if (refreshIfExpired && this.token.ExpiresAt <= DateTimeOffset.Now)
                this.token = await RequestTokenAsync("refresh_token", "refresh_token", this.token.RefreshToken, null);
            return this.token;
        }

        /// <summary>Shows <paramref name="folder"/>, or the root folder when it is null.</summary>
        public async Task OpenFolderAsync(ADManagerItem folder)
        {
            // Both requests finish before SelectedItem and Items change, so a failed request
            // leaves the previous folder shown.
            var shown = folder ?? ToItem(await GetAsync<JObject>("items/root"));
            var children = await GetAsync<JArray>("items/" + shown.Id + "/children");
            this.SelectedItem = shown;
            // Clearing and then adding raises one Reset followed by one Add per child, which bound
            // lists see one by one.
            this.Items.Clear();
            foreach (JObject child in children)
                this.Items.Add(ToItem(child));
        }

        public Task ReloadCurrentItemsAsync()
        {
            return OpenFolderAsync(this.SelectedItem);
        }

        /// <summary>Uploads the file at <paramref name="path"/> into <paramref name="folder"/>; throws when that fails.</summary>
        public async Task<ADManagerItem> TryUploadFileAsync(ADManagerItem folder, string path, CancellationToken cancel)
        {
            using (var client = await CreateClientAsync())
            using (var content = new ByteArrayContent(File.ReadAllBytes(path)))
            {
                // The name is escaped so that a space or "&" in it cannot break the query; the
                // whole file is read into memory before the post.
                var response = await client.PostAsync(ApiUrl("items/" + folder.Id + "/upload?name=" + Uri.EscapeDataString(Path.GetFileName(path))), content, cancel);
                return ToItem(await response.ReadResultAsync<JObject>(cancel));
            }
        }

        /// <summary>The thumbnail of <paramref name="item"/>; null when it has none.</summary>
        public async Task<ADThumbnail> TryGetThumbnailsAsync(ADManagerItem item)
        {
            try
            {
                return await GetAsync<ADThumbnail>("items/" + item.Id + "/thumbnail");
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
                return null;
            }
        }

        private string ApiUrl(string path) => this.apiUrl().TrimEnd('/') + "/" + path;

        private ADManagerItem ToItem(JObject json)
        {
            // The answer must carry IsFolder; a folder becomes an ADManagerItem and anything else
            // an ADManagerFile.
            var item = (bool)json["IsFolder"] ? json.ToObject<ADManagerItem>() : json.ToObject<ADManagerFile>();
            // The provider type is not in the answer, so it is stamped from the service that read
            // the item.
            item.DriveProviderType = this.ProviderType;
            return item;
        }

        private async Task<HttpClient> CreateClientAsync()
        {
            // GetTokenAsync(true) refreshes an expired token before the client is built, so each
            // API request carries a current one.
            return HttpClientFactory.Create(new BearerDelegatingHandler((await GetTokenAsync(true)).AccessToken));
        }

        private async Task<T> GetAsync<T>(string path)
        {
            using (var client = await CreateClientAsync())
            {
                return await (await client.GetAsync(ApiUrl(path))).ReadResultAsync<T>();
            }
        }

        private async Task<ServiceToken> RequestTokenAsync(string grantType, string grantName, string grant, string redirectUri)
        {
            // Shared by both grants: a sign-in sends grant_type=authorization_code with code=...,
            // a refresh sends grant_type=refresh_token with refresh_token=..., and only the
            // sign-in adds redirect_uri.
            var form = new Dictionary<string, string> { ["grant_type"] = grantType, [grantName] = grant, ["client_id"] = ClientId };
            if (redirectUri != null)
                form["redirect_uri"] = redirectUri;
            using (var client = new HttpClient())
            using (var content = new FormUrlEncodedContent(form))
            {
                // The token endpoint is called on a plain client, without a bearer header.
                var answer = await (await client.PostAsync(this.authUrl().TrimEnd('/') + "/token", content)).ReadResultAsync<JObject>();
                // A refresh answer without refresh_token keeps the one already held; an expires_in
                // of 3600 gives an ExpiresAt one hour after the answer is read.
                return new ServiceToken
                {
                    AccessToken = (string)answer["access_token"],
                    RefreshToken = (string)answer["refresh_token"] ?? this.token?.RefreshToken,
                    ExpiresAt = DateTimeOffset.Now.AddSeconds((double)answer["expires_in"])
                };
            }
        }
    }

    public class GoogleDriveService : DriveService
    {
        /// <summary>
        /// The constructor is private, so Default is the only instance, and the address lookups
        /// read the owner settings only when a request is made.
        /// </summary>
        private GoogleDriveService()
            : base("GoogleDrive", ADProviderType.GoogleDrive, () => OwnerCustomizations.Default.GoogleDriveApiUrl, () => OwnerCustomizations.Default.GoogleDriveAuthUrl)
        {
        }

        public static GoogleDriveService Default { get; } = new GoogleDriveService();
    }

    public class O365Service : DriveService
    {
        private O365Service()
            : base("OneDrive", ADProviderType.OneDrive, () => OwnerCustomizations.Default.OneDriveApiUrl, () => OwnerCustomizations.Default.OneDriveAuthUrl)
        {
        }

        public static O365Service Default { get; } = new O365Service();
    }
}
