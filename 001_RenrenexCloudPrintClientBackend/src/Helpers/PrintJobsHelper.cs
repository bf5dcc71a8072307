using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Renrenex.CloudPrint.Abstractions;
using Renrenex.CloudPrint.Client.Backend.Print;

namespace Renrenex.CloudPrint.Client.Backend.Helpers {
    /// <summary>
    /// Fetches print jobs from the cloud print API and sends each to its printer through
    /// PrintLib.PrintAsync.
    /// </summary>
    public class PrintJobsHelper {
        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = SnakeCaseNamingPolicy.Instance };

        private readonly IHttpClientFactory _httpClientFactory;
        private readonly CloudPrintHelperIdRepository _printHelperIdRepository;
        private readonly CloudPrintClientOptions _cloudPrintClientOptions;
        private readonly ILogger<PrintJobsHelper> _logger;

        public PrintJobsHelper(IHttpClientFactory httpClientFactory, CloudPrintHelperIdRepository printHelperIdRepository,
            IOptions<CloudPrintClientOptions> cloudPrintClientOptions, ILogger<PrintJobsHelper> logger) {
            this._httpClientFactory = httpClientFactory;
            this._printHelperIdRepository = printHelperIdRepository;
            this._cloudPrintClientOptions = cloudPrintClientOptions.Value;
            this._logger = logger;
        }

        /// <summary>
        /// A job that cannot be fetched or printed is logged, not thrown.
        /// </summary>
        public async Task RetrieveAndPrintJobAsync(Guid jobId) {
            try {
                this._logger.LogInformation("Retrieving print job {JobId}", jobId);
                using var httpClient = this._httpClientFactory.CreateClient(HttpClients.WithAuthorizationAndRetry);
                var job = await httpClient.GetFromJsonAsync<PrintJobDTO>($"{this._cloudPrintClientOptions.CloudPrintApiUrl}/print-jobs/{jobId}", JsonOptions);
                await PrintLib.PrintAsync(job, this._logger);
            } catch (Exception ex) {
                this._logger.LogError(ex, "Error printing job {JobId}", jobId);
            }
        }

        /// <summary>
        /// Prints the jobs that waited for this print host while it was away. A failed fetch is
        /// thrown; a job that fails to print is logged and the others still print.
        /// </summary>
        public async Task GetPendingJobsAndPrintAsync() {
            using var httpClient = this._httpClientFactory.CreateClient(HttpClients.WithAuthorizationAndRetry);
            var jobs = await httpClient.GetFromJsonAsync<List<PrintJobDTO>>(
                $"{this._cloudPrintClientOptions.CloudPrintApiUrl}/print-jobs/pending?print_helper_id={this._printHelperIdRepository.GetPrintHelperId()}", JsonOptions);
            this._logger.LogInformation("{Count} pending print jobs", jobs?.Count ?? 0);
            foreach (var job in jobs ?? new List<PrintJobDTO>()) {
                try {
                    await PrintLib.PrintAsync(job, this._logger);
                } catch (Exception ex) {
                    this._logger.LogError(ex, "Error printing pending job");
                }
            }
        }
    }
}
