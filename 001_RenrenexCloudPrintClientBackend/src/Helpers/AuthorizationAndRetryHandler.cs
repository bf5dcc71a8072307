using System.Net;
using System.Net.Http.Headers;

namespace Renrenex.CloudPrint.Client.Backend.Helpers {
    /// <summary>
    /// The handler of the HttpClients.WithAuthorizationAndRetry client: sends the stored access
    /// token as a bearer token and, on a 401, refreshes the tokens once and sends the request once
    /// more.
    /// </summary>
    public class AuthorizationAndRetryHandler : DelegatingHandler {
        private readonly CloudPrintAccessTokenRepository _accessTokenRepository;

        public AuthorizationAndRetryHandler(CloudPrintAccessTokenRepository accessTokenRepository) {
            this._accessTokenRepository = accessTokenRepository;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", this._accessTokenRepository.GetAccessToken());
            var response = await base.SendAsync(request, cancellationToken);
            if (response.StatusCode != HttpStatusCode.Unauthorized || !await this._accessTokenRepository.RefreshTokenAsync()) {
                return response;
            }

            response.Dispose();
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", this._accessTokenRepository.GetAccessToken());
            return await base.SendAsync(request, cancellationToken);
        }
    }
}
