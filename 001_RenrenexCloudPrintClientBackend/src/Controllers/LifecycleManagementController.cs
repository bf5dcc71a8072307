/*
 * Handles lifecycle requests from the host: ending the process and re-establishing the SignalR
 * connection. Reconnect checks three things in order: that an access token is stored, that the
 * machine is online, and that the cloud API accepts the token, refreshing it once on a 401. Only
 * after that does it connect SignalR. Each outcome is reported to the Tauri host as a LoggedIn,
 * LoggedOut or Offline event.
 */
using Renrenex.CloudPrint.Client.Backend.Helpers;
using Renrenex.CloudPrint.Client.Backend.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using System.Net;
using System.Net.Http.Headers;

namespace Renrenex.CloudPrint.Client.Backend.Controllers {

    [ApiController]
    public class LifecycleManagementController : ControllerBase {

        private readonly ILogger<LifecycleManagementController> _logger;

        private readonly SignalRClient _signalRClient;

        private readonly CloudPrintAccessTokenRepository _accessTokenRepository;
        private readonly ConnectivityHelper _connectivityHelper;

        private readonly CloudPrintClientOptions _cloudPrintClientOptions;

        private readonly HttpClient _httpClient;

        public LifecycleManagementController(ILogger<LifecycleManagementController> logger, SignalRClient signalRClient, 
            CloudPrintAccessTokenRepository accessTokenRepository, IOptions<CloudPrintClientOptions> cloudPrintClientOptions,
            CloudPrintHelperIdRepository printHelperIdRepository, ConnectivityHelper connectivityHelper, IHttpClientFactory httpClientFactory) {
            this._logger = logger;
            this._signalRClient = signalRClient;
            this._accessTokenRepository = accessTokenRepository;
            this._connectivityHelper = connectivityHelper;
            this._cloudPrintClientOptions = cloudPrintClientOptions.Value;
            // One client is created per controller instance and reused for both smoke-test
            // requests.
            this._httpClient = httpClientFactory.CreateClient();
        }

        [HttpPost("shutdown")]
        public async Task Shutdown() {
            try {
                await this._signalRClient.DisconnectAsync();
            } catch (Exception ex) {
                this._logger.LogError(ex, "Error while shutting down");
            } finally {
                // Placed in finally so the process exits with code 0 whether or not the disconnect
                // throws. The process ends before the action returns.
                Environment.Exit(0);
            }
        }

        [HttpPost("reconnect")]
        public async Task<ActionResult> ReconnectAsync() {
            // An empty or whitespace-only token counts as missing, and the host is told LoggedOut
            // without any network call.
            if (string.IsNullOrWhiteSpace(this._accessTokenRepository.GetAccessToken())) {
                TauriHelper.EmitTauriEvent(TauriIPCEvent.LoggedOut);
                return this.Unauthorized();
            }
            if (!await this._connectivityHelper.IsConnectedAsync()) {
                this._logger.LogWarning("No internet connection detected, cannot reconnect right now");
                TauriHelper.EmitTauriEvent(TauriIPCEvent.Offline);
                return this.StatusCode(StatusCodes.Status503ServiceUnavailable, "No internet connection detected.");
            }
            
            try {
                // A GET to check-for-updates is the probe that the stored token is still accepted.
                // Only a 401 is acted on; any other status, including a server error, falls
                // through to connecting.
                var smokeTestRequest = new HttpRequestMessage {
                    Method = HttpMethod.Get,
                    Headers = {
                        Authorization = new AuthenticationHeaderValue("Bearer", this._accessTokenRepository.GetAccessToken())
                    },
                    RequestUri = new Uri(this._cloudPrintClientOptions.CloudPrintApiUrl + "/check-for-updates")
                };
                var smokeTestResponse = await this._httpClient.SendAsync(smokeTestRequest);
                this._logger.LogInformation("Smoke test response: {StatusCode}", smokeTestResponse.StatusCode);
                if (smokeTestResponse.StatusCode == HttpStatusCode.Unauthorized) {
                    if (await this._accessTokenRepository.RefreshTokenAsync()) {
                        // A new message is built because HttpClient will not send the same
                        // HttpRequestMessage twice. Reading the token again puts the refreshed
                        // value in the header.
                        smokeTestRequest = new HttpRequestMessage {
                            Method = HttpMethod.Get,
                            Headers = {
                                Authorization = new AuthenticationHeaderValue("Bearer", this._accessTokenRepository.GetAccessToken())
                            },
                            RequestUri = new Uri(this._cloudPrintClientOptions.CloudPrintApiUrl + "/check-for-updates")
                        };
                        smokeTestResponse = await this._httpClient.SendAsync(smokeTestRequest);
                        this._logger.LogInformation("Smoke test (after token refresh) response: {StatusCode}", smokeTestResponse.StatusCode);
                        if (smokeTestResponse.StatusCode == HttpStatusCode.Unauthorized) {
                            TauriHelper.EmitTauriEvent(TauriIPCEvent.LoggedOut);
                            return this.Unauthorized();
                        }
                    } else {
                        // The refresh failed, so the stored session is unusable and the host is
                        // told LoggedOut.
                        TauriHelper.EmitTauriEvent(TauriIPCEvent.LoggedOut);
                        return this.Unauthorized();
                    }
                }
            } catch (Exception ex) {
                // Any exception during the probe or the refresh, including a network error, is
                // reported as logged out rather than offline.
                this._logger.LogError(ex, "Error while testing connection and attempting relog");
                TauriHelper.EmitTauriEvent(TauriIPCEvent.LoggedOut);
                return this.Unauthorized();
            }

            // This call runs outside the try, so an exception from it reaches the caller instead
            // of becoming a 401.
            await this._signalRClient.ConnectAsync();
            TauriHelper.EmitTauriEvent(TauriIPCEvent.LoggedIn);
            return this.Ok();
        }
    }
}
