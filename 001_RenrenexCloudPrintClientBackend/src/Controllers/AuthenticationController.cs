/*
 * Runs the desktop client's OpenID Connect sign-in with PKCE against the configured identity
 * server, which is found through discovery on every request. Login or login-url generates a fresh
 * challenge and builds the authorize URL. The identity server then redirects the browser to
 * Callback, which exchanges the code using the verifier held by the same injected generator,
 * stores the tokens and connects SignalR. Logout and logged-out disconnect and clear the tokens.
 * Each outcome is reported to the Tauri host as an IPC event.
 */
using Renrenex.CloudPrint.Client.Backend.Helpers;
using Renrenex.CloudPrint.Client.Backend.Models;
using IdentityModel.Client;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace Renrenex.CloudPrint.Client.Backend.Controllers {

    [ApiController]
    public class AuthenticationController : Controller {

        private readonly ILogger<AuthenticationController> _logger;

        private readonly OpenIDCodeGenerator _openIdCodeGenerator;

        private readonly SignalRClient _signalRClient;

        private readonly CloudPrintAccessTokenRepository _accessTokenRepository;

        private readonly IHttpClientFactory _httpClientFactory;

        private readonly CloudPrintClientOptions _cloudPrintClientOptions;

        public AuthenticationController(ILogger<AuthenticationController> logger, OpenIDCodeGenerator openIdCodeGenerator,
            SignalRClient signalRClient, CloudPrintAccessTokenRepository accessTokenRepository, 
            IOptions<CloudPrintClientOptions> cloudPrintClientOptions, IHttpClientFactory httpClientFactory) {
            this._logger = logger;
            this._openIdCodeGenerator = openIdCodeGenerator;
            this._signalRClient = signalRClient;
            this._accessTokenRepository = accessTokenRepository;
            this._httpClientFactory = httpClientFactory;
            this._cloudPrintClientOptions = cloudPrintClientOptions.Value;
        }

        [HttpPost("login")]
        public async Task<IActionResult> LoginAsync() {
            // A new challenge is made on every call, so only the most recently built authorize URL
            // can be redeemed in Callback. Under PKCE the verifier read there must match the
            // challenge sent here.
            this._openIdCodeGenerator.GenerateNonceAndChallenge();
            // offline_access asks the identity server for a refresh token, which Callback stores
            // along with the access and identity tokens.
            var scopes = new[] {
                "openid", 
                "CloudPrint", 
                "email",
                "offline_access",
            };

            // The redirect URI must be exactly the one Callback sends in its token request. The
            // select_account prompt asks the provider to show its account chooser even when a
            // session already exists.
            var authUrl = new RequestUrl((await AuthenticationHelper.DiscoverIdentityServerAsync(this._httpClientFactory.CreateClient(), this._cloudPrintClientOptions.AuthenticationApiUri))?.AuthorizeEndpoint)
                .CreateAuthorizeUrl(
                    clientId: AuthenticationHelper.ClientId,
                    responseType: OidcConstants.ResponseTypes.Code,
                    scope: string.Join(' ', scopes),
                    redirectUri: this._cloudPrintClientOptions.CloudPrintBackendApiUrl + "/callback",
                    prompt: "select_account",
                    codeChallenge: this._openIdCodeGenerator.CodeChallenge,
                    codeChallengeMethod: OidcConstants.CodeChallengeMethods.Sha256);

            try {
                // Opens the URL on the local machine instead of returning it. A failure here is
                // answered with status 418 and the exception message.
                AuthenticationHelper.OpenUrl(authUrl);
            }
            catch (Exception ex) {
                this._logger.LogError(ex, "Unexpected error while opening login link");
                return this.StatusCode(StatusCodes.Status418ImATeapot, "Unexpected error occurred while trying to open login link: " + ex.Message);
            }
            
            return this.Ok();
        }

        /// <summary>
        /// Builds the same URL as LoginAsync but returns it for the caller to open. It also
        /// regenerates the challenge, so calling both endpoints leaves only the later URL usable.
        /// </summary>
        [HttpGet("login-url")]
        public async Task<string?> GetLoginUrlAsync() {
            this._openIdCodeGenerator.GenerateNonceAndChallenge();
            var scopes = new[] {
                "openid",
                "CloudPrint",
                "email",
                "offline_access",
            };

            var authUrl = new RequestUrl((await AuthenticationHelper.DiscoverIdentityServerAsync(this._httpClientFactory.CreateClient(), this._cloudPrintClientOptions.AuthenticationApiUri))?.AuthorizeEndpoint)
                .CreateAuthorizeUrl(
                    clientId: AuthenticationHelper.ClientId,
                    responseType: OidcConstants.ResponseTypes.Code,
                    scope: string.Join(' ', scopes),
                    redirectUri: this._cloudPrintClientOptions.CloudPrintBackendApiUrl + "/callback",
                    prompt: "select_account",
                    codeChallenge: this._openIdCodeGenerator.CodeChallenge,
                    codeChallengeMethod: OidcConstants.CodeChallengeMethods.Sha256);
            
            return authUrl;
        }

        [HttpPost("logout")]
        public async Task<IActionResult> LogoutAsync() {
            var discovery = await AuthenticationHelper.DiscoverIdentityServerAsync(this._httpClientFactory.CreateClient(), this._cloudPrintClientOptions.AuthenticationApiUri);
            try {
                // The URL is built before ClearTokens runs because the identity token hint is read
                // from the repository. The post-logout redirect lands on LoggedOut below. If any
                // step throws, the remaining steps are skipped and 400 is returned.
                var authUrl = new RequestUrl(discovery?.EndSessionEndpoint)
                    .CreateEndSessionUrl(
                        idTokenHint: this._accessTokenRepository.GetIdentityToken(),
                        postLogoutRedirectUri: this._cloudPrintClientOptions.CloudPrintBackendApiUrl + "/logged-out");
                
                await this._signalRClient.DisconnectAsync();
                this._accessTokenRepository.ClearTokens();
                AuthenticationHelper.OpenUrl(authUrl);
                TauriHelper.EmitTauriEvent(TauriIPCEvent.LoggedOut);
                return this.Ok();
            } catch (Exception ex) {
                this._logger.LogError(ex, "Error while logging out");
                return this.BadRequest();
            }
        }

        [HttpGet("logged-out")]
        public async Task<ActionResult> LoggedOut() {
            // This is the post-logout redirect target. It repeats the disconnect and the clear so
            // the client ends logged out even if LogoutAsync stopped partway, and the view is
            // returned even when these steps throw.
            try {
                await this._signalRClient.DisconnectAsync();
                this._accessTokenRepository.ClearTokens();
                TauriHelper.EmitTauriEvent(TauriIPCEvent.LoggedOut);
            }
            catch (Exception ex) {
                this._logger.LogError(ex, "Error while logging out");
            }
            return View("LoggedOut");
        }

        [HttpGet("callback")]
        public async Task<ActionResult> Callback() {
            this.HttpContext.Request.Query.TryGetValue("code", out var code);

            var discovery = await AuthenticationHelper.DiscoverIdentityServerAsync(this._httpClientFactory.CreateClient(), this._cloudPrintClientOptions.AuthenticationApiUri);
            // The redirect URI and the code verifier must match the values used to build the
            // authorize URL. Without discovery there is no token endpoint, and the request fails
            // through the IsError branch.
            using var tokenRequest = new AuthorizationCodeTokenRequest {
                Address = discovery?.TokenEndpoint,
                ClientId = AuthenticationHelper.ClientId,
                RedirectUri = this._cloudPrintClientOptions.CloudPrintBackendApiUrl + "/callback",
                GrantType = OidcConstants.GrantTypes.AuthorizationCode,
                Code = code,
                CodeVerifier = this._openIdCodeGenerator.CodeVerifier
            };
            
            using var httpClient = this._httpClientFactory.CreateClient();
            var response = await httpClient.RequestAuthorizationCodeTokenAsync(tokenRequest);

            if (response.IsError) {
                this._logger.LogWarning("Token request failed: {Error} {Description}", response.Error, response.ErrorDescription);
                // On failure an access token that is already stored keeps the LoggedIn view. A
                // cancelled or failed repeat login therefore does not show a logged-out page while
                // an earlier session remains.
                return string.IsNullOrEmpty(this._accessTokenRepository.GetAccessToken()) ? View("LoggedOut") : View("LoggedIn");
            }
            // Tokens are saved before connecting, so a SignalR failure leaves them in place. The
            // host is then told Offline rather than LoggedOut, and a later reconnect can use those
            // tokens.
            this._accessTokenRepository.SetTokens(response.AccessToken, response.RefreshToken, response.IdentityToken);

            try {
                await this._signalRClient.ConnectAsync();
                TauriHelper.EmitTauriEvent(TauriIPCEvent.LoggedIn);
            } catch {
                await this._signalRClient.DisconnectAsync();
                TauriHelper.EmitTauriEvent(TauriIPCEvent.Offline);
            }
            
            return View("LoggedIn");
        }

    }
}
