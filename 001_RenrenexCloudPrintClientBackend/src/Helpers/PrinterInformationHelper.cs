/*
 * Sends this print host's report to the cloud print API in one POST to /print-hosts. It uses the
 * WithAuthorizationAndRetry client, so the stored access token goes with the request and a 401
 * leads to one token refresh and one resend. The body is an anonymous object, so its member names
 * come from the property names written here.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Renrenex.CloudPrint.Abstractions;

namespace Renrenex.CloudPrint.Client.Backend.Helpers {
    /// <summary>
    /// Reports this print host and its printers to the cloud print API under the hub connection
    /// id, so the hub knows where to push jobs for these printers.
    /// </summary>
    public class PrinterInformationHelper {
        /// <summary>
        /// The naming policy applies both to the anonymous body's member names and to the members
        /// of each nested PrinterInfo in Printers.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = SnakeCaseNamingPolicy.Instance };

        private readonly IHttpClientFactory _httpClientFactory;
        private readonly CloudPrintClientOptions _cloudPrintClientOptions;

        public PrinterInformationHelper(IHttpClientFactory httpClientFactory, IOptions<CloudPrintClientOptions> cloudPrintClientOptions) {
            this._httpClientFactory = httpClientFactory;
            this._cloudPrintClientOptions = cloudPrintClientOptions.Value;
        }

        public async Task SetPrintHostInfoAsync(string connectionId, Guid printHelperId, string printHostName, string appVersion, List<PrinterInfo> printers) {
            using var httpClient = this._httpClientFactory.CreateClient(HttpClients.WithAuthorizationAndRetry);
            using var response = await httpClient.PostAsJsonAsync($"{this._cloudPrintClientOptions.CloudPrintApiUrl}/print-hosts", new {
                ConnectionId = connectionId,
                PrintHelperId = printHelperId,
                PrintHostName = printHostName,
                AppVersion = appVersion,
                Printers = printers
            }, JsonOptions);
            // A non-success status, after the handler's single retry, reaches the caller as
            // HttpRequestException, and the response body is not read.
            response.EnsureSuccessStatusCode();
        }
    }
}
