using System;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using StandIn;
using WhiteboardBase;
using Xunit;

namespace ClientVelvevo.Tests
{
    /// <summary>The account jobs, as SignInWindow, CurrentUserProfileWindow and the avatars call RmsService.</summary>
    public class AccountTests
    {
        [Fact]
        public async Task PasswordSignIn_SignsInOrShowsTheServersMessage()
        {
            // Counts UserChanged raises; the handler is removed in the finally block so that a
            // failed assertion does not leave it attached to the shared RmsService.Default.
            var changes = 0;
            EventHandler counter = (s, e) => changes++;
            RmsService.Default.UserChanged += counter;
            try
            {
                await StandInHost.SignInAsync("alice@example.com", "alice-pass");
                Assert.Equal("Alice Smith", RmsService.Default.User.DisplayName);
                Assert.True(RmsService.Default.User.CanCreateRoom);
                // One password sign-in must raise UserChanged exactly once.
                Assert.Equal(1, changes);

                RmsService.Default.Logout();
                // ThrowsAnyAsync accepts any exception type, because the check that matters is the
                // text NormalizeLoginErrorMessage makes from the refusal.
                var refused = await Assert.ThrowsAnyAsync<Exception>(() => StandInHost.SignInAsync("alice@example.com", "wrong"));
                Assert.Equal("The e-mail or password is not valid.", RmsService.Default.NormalizeLoginErrorMessage(refused));
                Assert.Null(RmsService.Default.User);
                // A connection failure gives null instead of a message for the user.
                Assert.Null(RmsService.Default.NormalizeLoginErrorMessage(new HttpRequestException("No connection")));
            }
            finally
            {
                RmsService.Default.UserChanged -= counter;
            }
        }

        [Fact]
        public async Task TwoStepSignIn_TakesTheCodeSentAndRefusesAnother()
        {
            RmsService.Default.Logout();
            // Carol's sign-in throws MfaTokenException, whose Info is the input
            // SendMfaChallengeAsync needs to list her providers.
            var challenge = await Assert.ThrowsAsync<MfaTokenException>(() => StandInHost.SignInAsync("carol@example.com", "carol-pass"));
            var providers = await RmsService.Default.SendMfaChallengeAsync(challenge.Info, CancellationToken.None);
            var email = providers.Single(p => p.ProviderType == MfaProviderType.Email);
            Assert.Contains(providers, p => p.ProviderType == MfaProviderType.BackupCodes);

            await RmsService.Default.RequireMfaCodeAsync(email.MfaToken, ((MfaProvider)email).ProviderType, CancellationToken.None);
            var code = StandInHost.Server.Rms.LastCodes["carol@example.com"];
            // Picks a code that always differs from the real one: if the code sent is 000000,
            // 111111 is used; otherwise 000000.
            var wrong = code == "000000" ? "111111" : "000000";
            await Assert.ThrowsAsync<ServiceException>(() => RmsService.Default.LoginWithMfaCodeAsync(wrong, email.MfaToken, CancellationToken.None));
            // A refused code must leave no user signed in.
            Assert.Null(RmsService.Default.User);

            await RmsService.Default.LoginWithMfaCodeAsync(code, email.MfaToken, CancellationToken.None);
            Assert.Equal("Carol White", RmsService.Default.User.DisplayName);
        }

        [Fact]
        public async Task ExternalSignIn_CompletesWhenTheBrowserComesBackToTheLoopbackAddress()
        {
            _ = StandInHost.Server;
            RmsService.Default.Logout();
            var calledBack = false;
            await StandInHost.Within(RmsService.Default.LoginWithExternalProviderAsync(OAuthProviderType.Google, () => calledBack = true, CancellationToken.None));
            // The callback passed to LoginWithExternalProviderAsync must have run before the call
            // completed.
            Assert.True(calledBack);
            Assert.Equal("Dave Brown", RmsService.Default.User.DisplayName);
            Assert.True(RmsService.Default.User.IsExternal);

            // A provider with no account of this server's: the page comes back with an error.
            RmsService.Default.Logout();
            await Assert.ThrowsAsync<ServiceException>(() => RmsService.Default.LoginWithExternalProviderAsync(OAuthProviderType.Apple, null, CancellationToken.None));
            Assert.Null(RmsService.Default.User);
        }

        [Fact]
        public async Task AuthenticatorProvider_IsAddedWithAValidCodeAndRemoved()
        {
            await StandInHost.SignInAsync("bob@example.com", "bob-pass");
            var info = (await RmsService.Default.GetMfaProvidersAsync()).Single(p => p.ProviderType == MfaProviderType.Authenticator);
            Assert.False(info.IsActive);

            var challenge = await RmsService.Default.CreateMfaProviderChallengeAsync(info);
            var secret = info.ProviderSetup.EncodedSecret;
            Assert.Contains("secret=" + secret, info.ProviderSetup.DeepLink);
            // The QR image the window shows holds the deep link.
            var qrFile = new Uri(Utils.QRCodeGenerate(info.ProviderSetup.DeepLink, true)).LocalPath;
            using (var image = new Bitmap(qrFile))
            {
                Assert.Equal(info.ProviderSetup.DeepLink, new QrCodeReader().Decode(image));
            }

            // Computes from the secret and the current time the code an authenticator app would
            // show.
            var code = Totp.Compute(secret, DateTimeOffset.UtcNow);
            // Uses the same rule as above to pick a wrong code, which must be refused before the
            // right one is accepted.
            await Assert.ThrowsAsync<ServiceException>(() => RmsService.Default.AddMfaProviderAsync(challenge, code == "000000" ? "111111" : "000000"));
            await RmsService.Default.AddMfaProviderAsync(challenge, code);
            Assert.True((await RmsService.Default.GetMfaProvidersAsync()).Single(p => p.ProviderType == MfaProviderType.Authenticator).IsActive);

            await RmsService.Default.DeleteMfaProviderAsync(MfaProviderType.Authenticator);
            Assert.False((await RmsService.Default.GetMfaProvidersAsync()).Single(p => p.ProviderType == MfaProviderType.Authenticator).IsActive);
        }

        [Fact]
        public async Task BackupCodes_AreReadAndReset()
        {
            await StandInHost.SignInAsync("alice@example.com", "alice-pass");
            var codes = await RmsService.Default.GetMfaBackupCodesAsync();
            Assert.Equal(10, codes.Count);
            // Reading the codes twice must give the same ten codes.
            Assert.Equal(codes, await RmsService.Default.GetMfaBackupCodesAsync());

            var reset = await RmsService.Default.ResetMfaBackupCodesAsync();
            Assert.Equal(10, reset.Count);
            // After a reset, none of the ten new codes may match an old one.
            Assert.Empty(reset.Intersect(codes));
            Assert.True((await RmsService.Default.GetMfaProvidersAsync()).Single(p => p.ProviderType == MfaProviderType.BackupCodes).IsBackupCode);
        }

        [Fact]
        public async Task UserAvatar_IsDownloaded()
        {
            await StandInHost.SignInAsync("bob@example.com", "bob-pass");
            var alice = StandInHost.Server.Rms.FindUser("alice@example.com");
            var avatar = await RmsService.Default.GetUserAvatarAsync(alice.Id, CancellationToken.None);
            // Item2 of the result holds the image bytes and Item3 the content type.
            Assert.Equal(alice.Avatar, avatar.Item2);
            Assert.Equal("image/png", avatar.Item3);

            var bob = StandInHost.Server.Rms.FindUser("bob@example.com");
            // Asking for Bob's avatar must fail with ServiceException, unlike the request for
            // Alice's.
            await Assert.ThrowsAsync<ServiceException>(() => RmsService.Default.GetUserAvatarAsync(bob.Id, CancellationToken.None));
        }

        [Fact]
        public async Task SignOut_ForgetsTheUserAndTheServerTheToken()
        {
            await StandInHost.SignInAsync("alice@example.com", "alice-pass");
            // The access token is kept before sign-out so that the server can be asked about it
            // afterwards.
            var token = (await RmsService.Default.GetTokenAsync()).AccessToken;
            var changed = false;
            EventHandler handler = (s, e) => changed = true;
            RmsService.Default.UserChanged += handler;
            try
            {
                Assert.True(await RmsService.Default.TryInvalidateTokenAsync());
            }
            finally
            {
                RmsService.Default.UserChanged -= handler;
            }
            Assert.True(changed);
            Assert.Null(RmsService.Default.User);
            // Once signed out, the client has no token to give and throws
            // InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => RmsService.Default.GetTokenAsync());

            // A raw client sends the old token straight to CurrentUser. The 401 shows the server
            // no longer accepts it, not only that the client forgot it.
            using (var client = HttpClientFactory.Create(new BearerDelegatingHandler(token)))
            {
                var response = await client.GetAsync(ApplicationManager.Default.RmsServerUrl.TrimEnd('/') + "/api/Account/CurrentUser");
                Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
            }
        }
    }
}
