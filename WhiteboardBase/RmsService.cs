using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace WhiteboardBase
{
    /// <summary>
    /// The account on the RMS server at ApplicationManager.Default.RmsServerUrl: sign-in with a
    /// password, two-step codes or an external provider, the signed-in user, avatars and the
    /// account's two-step providers.
    /// </summary>
    public class RmsService : ObservableObject
    {
        private class LoginResult
        {
            public string AccessToken { get; set; }

            public string MfaToken { get; set; }
        }

        private class ChallengeResult : MfaProviderChallenge
        {
            public MfaProviderSetup ProviderSetup { get; set; }
        }

        private RmsUser user;
        private ServiceToken token;

        public static RmsService Default { get; } = new RmsService();

        /// <summary>Raised on every sign-in and sign-out.</summary>
        public event EventHandler UserChanged;

        /// <summary>The signed-in user; null when nobody is.</summary>
        public RmsUser User
        {
            get => this.user;
            private set
            {
                this.user = value;
                OnPropertyChanged();
                UserChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private static string ServerUrl => ApplicationManager.Default.RmsServerUrl.TrimEnd('/') + "/";

        public async Task LoginAsync(CancellationToken cancel)
        {
            var result = await SendAsync<LoginResult>(HttpMethod.Post, "api/Account/Login", new
            {
                UserName = ApplicationManager.Default.RmsUserName,
                Password = ApplicationManager.Default.RmsUserPassword
            }, cancel);
            await CompleteLoginAsync(result, cancel);
        }

        /// <summary>
        /// The message the server refused a sign-in with; null for any other failure, for which
        /// the caller shows its own text.
        /// </summary>
        public string NormalizeLoginErrorMessage(Exception ex)
        {
            return (ex as ServiceException)?.Message;
        }

        /// <summary>The ways the account behind <paramref name="mfaToken"/> can receive its code.</summary>
        public Task<List<MfaProviderChallenge>> SendMfaChallengeAsync(string mfaToken, CancellationToken cancel)
        {
            return SendAsync<List<MfaProviderChallenge>>(HttpMethod.Post, "api/Account/MfaChallenge", new { MfaToken = mfaToken }, cancel);
        }

        /// <summary>Has the server send the two-step code by <paramref name="providerType"/>.</summary>
        public Task RequireMfaCodeAsync(string mfaToken, MfaProviderType providerType, CancellationToken cancel)
        {
            return SendAsync<object>(HttpMethod.Post, "api/Account/MfaSendCode", new { MfaToken = mfaToken, ProviderType = providerType }, cancel);
        }

        public async Task LoginWithMfaCodeAsync(string code, string mfaToken, CancellationToken cancel)
        {
            var result = await SendAsync<LoginResult>(HttpMethod.Post, "api/Account/MfaLogin", new { MfaToken = mfaToken, Code = code }, cancel);
            await CompleteLoginAsync(result, cancel);
        }

        /// <summary>
        /// Shows the server's sign-in page for <paramref name="provider"/> in the browser, calls
        /// <paramref name="onCallback"/> when the page redirects back to this machine, then signs
        /// in with the code the redirect brought.
        /// </summary>
        public async Task LoginWithExternalProviderAsync(OAuthProviderType provider, Action onCallback, CancellationToken cancel)
        {
            var redirect = await Utils.AuthorizeInBrowserAsync(redirectUri => ServerUrl + "account/external?provider=" + provider
                + "&redirect_uri=" + Uri.EscapeDataString(redirectUri), cancel);
            onCallback?.Invoke();
            var result = await SendAsync<LoginResult>(HttpMethod.Post, "api/Account/ExternalLogin", new
            {
                Provider = provider,
                Code = redirect.Item2["code"],
                RedirectUri = redirect.Item1
            }, cancel);
            await CompleteLoginAsync(result, cancel);
        }

        /// <summary>The web application is served by the RMS server.</summary>
        public string GetWebAppServerUrl()
        {
            return ServerUrl;
        }

        public Task<ServiceToken> GetTokenAsync(CancellationToken cancel = default(CancellationToken))
        {
            if (this.token == null)
                throw new InvalidOperationException("Nobody is signed in.");
            return Task.FromResult(this.token);
        }

        public async Task<Tuple<string, byte[], string>> GetUserAvatarAsync(Guid userId, CancellationToken cancel)
        {
            using (var client = CreateClient())
            {
                return await (await client.GetAsync(ServerUrl + "api/GlobalChat/GetUserAvatar/" + userId, cancel)).ReadFileAsync();
            }
        }

        /// <summary>Has the server forget the token, then signs out here; false when the server could not be told.</summary>
        public async Task<bool> TryInvalidateTokenAsync()
        {
            try
            {
                await SendAsync<object>(HttpMethod.Post, "api/Account/Logout", null, CancellationToken.None);
                return true;
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
                return false;
            }
            finally
            {
                Logout();
            }
        }

        public void Logout()
        {
            this.token = null;
            this.User = null;
        }

        public Task<List<MfaProviderInfo>> GetMfaProvidersAsync()
        {
            return SendAsync<List<MfaProviderInfo>>(HttpMethod.Get, "api/Mfa/Providers", null, CancellationToken.None);
        }

        /// <summary>
        /// Starts adding <paramref name="provider"/> to the account: the server sends a code or,
        /// for an authenticator app, gives the setup that is put in provider.ProviderSetup.
        /// </summary>
        public async Task<MfaProviderChallenge> CreateMfaProviderChallengeAsync(MfaProviderInfo provider)
        {
            var result = await SendAsync<ChallengeResult>(HttpMethod.Post, "api/Mfa/Challenge", new { provider.ProviderType }, CancellationToken.None);
            provider.ProviderSetup = result.ProviderSetup;
            return new MfaProviderChallenge { ProviderType = result.ProviderType, MfaToken = result.MfaToken };
        }

        public Task AddMfaProviderAsync(MfaProviderChallenge challenge, string code)
        {
            return SendAsync<object>(HttpMethod.Post, "api/Mfa/Add", new { challenge.MfaToken, Code = code }, CancellationToken.None);
        }

        public Task DeleteMfaProviderAsync(MfaProviderType providerType)
        {
            return SendAsync<object>(HttpMethod.Post, "api/Mfa/Delete", new { ProviderType = providerType }, CancellationToken.None);
        }

        public Task<List<string>> GetMfaBackupCodesAsync()
        {
            return SendAsync<List<string>>(HttpMethod.Get, "api/Mfa/BackupCodes", null, CancellationToken.None);
        }

        public Task<List<string>> ResetMfaBackupCodesAsync()
        {
            return SendAsync<List<string>>(HttpMethod.Post, "api/Mfa/BackupCodes/Reset", null, CancellationToken.None);
        }

        private async Task CompleteLoginAsync(LoginResult result, CancellationToken cancel)
        {
            if (!string.IsNullOrEmpty(result.MfaToken))
                throw new MfaTokenException(result.MfaToken);
            var newToken = new ServiceToken { AccessToken = result.AccessToken };
            using (var client = HttpClientFactory.Create(new BearerDelegatingHandler(newToken.AccessToken)))
            {
                var newUser = await (await client.GetAsync(ServerUrl + "api/Account/CurrentUser", cancel)).ReadResultAsync<RmsUser>(cancel);
                cancel.ThrowIfCancellationRequested();
                this.token = newToken;
                this.User = newUser;
            }
        }

        private HttpClient CreateClient()
        {
            return this.token == null ? new HttpClient() : HttpClientFactory.Create(new BearerDelegatingHandler(this.token.AccessToken));
        }

        private async Task<T> SendAsync<T>(HttpMethod method, string path, object body, CancellationToken cancel)
        {
            using (var client = CreateClient())
            {
                var response = method == HttpMethod.Get
                    ? await client.GetAsync(ServerUrl + path, cancel)
                    : await client.PostAsJsonAsync(ServerUrl + path, body, cancel);
                return await response.ReadResultAsync<T>(cancel);
            }
        }
    }
}
