/*
 * Checks whether the cloud print API can be reached by sending one GET to CloudPrintApiUrl through
 * a plain factory client, with no bearer token or token refresh.
 */
using Microsoft.Extensions.Options;

namespace Renrenex.CloudPrint.Client.Backend.Helpers {
    /// <summary>
    /// Online means the cloud print API answers at all, whatever the status code.
    /// </summary>
    public class ConnectivityHelper {
        private readonly IHttpClientFactory _httpClientFactory;

        private readonly CloudPrintClientOptions _cloudPrintClientOptions;

        public ConnectivityHelper(IHttpClientFactory httpClientFactory, IOptions<CloudPrintClientOptions> cloudPrintClientOptions) {
            this._httpClientFactory = httpClientFactory;
            this._cloudPrintClientOptions = cloudPrintClientOptions.Value;
        }

        public async Task<bool> IsConnectedAsync() {
            using var httpClient = this._httpClientFactory.CreateClient();
            // Ten seconds bounds the wait; a timeout surfaces as TaskCanceledException and counts
            // as offline.
            httpClient.Timeout = TimeSpan.FromSeconds(10);
            try {
                using var response = await httpClient.GetAsync(this._cloudPrintClientOptions.CloudPrintApiUrl);
                // Any status code, 401 or 500 included, counts as online, because GetAsync does
                // not throw on error codes.
                return true;
            } catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException) {
                return false;
            }
        }
    }
}
