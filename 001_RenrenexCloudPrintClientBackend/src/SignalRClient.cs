/*
 * Keeps this machine's link to the cloud print hub through one HubConnection to CloudPrintApiUrl
 * plus /cloud-print, authorized with the token from CloudPrintAccessTokenRepository. ConnectAsync
 * stops any earlier session, starts, reports this host's printers under the new connection id and
 * then prints pending jobs. Afterwards the hub can ask for printer info again or push a job id to
 * print. A closed connection emits TauriIPCEvent.Offline through TauriHelper. Every printer report
 * is tagged with the helper id and the machine name.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Renrenex.CloudPrint.Client.Backend.Helpers;
using Renrenex.CloudPrint.Client.Backend.Print;
using Renrenex.CloudPrint.Client.Backend.Models;
using Microsoft.Extensions.Options;
using System.Net.Http;
using Renrenex.CloudPrint.Abstractions;

namespace Renrenex.CloudPrint.Client.Backend;

public class SignalRClient
{
    private readonly HubConnection _hubConnection;
    private readonly CloudPrintClientOptions _cloudPrintClientOptions;
    private readonly ILogger<SignalRClient> _logger;

    private readonly PrintJobsHelper _printJobsHelper;
    private readonly PrinterInformationHelper _printerInformationHelper;
    private readonly CloudPrintHelperIdRepository _printHelperIdRepository;

    /// <summary>
    /// Captured once, when the client is built.
    /// </summary>
    private readonly string _printHostName = Environment.MachineName;

    public SignalRClient(
        CloudPrintAccessTokenRepository accessTokenRepository,
        CloudPrintHelperIdRepository printHelperIdRepository,
        IOptions<CloudPrintClientOptions> cloudPrintClientOptions,
        ILogger<SignalRClient> logger,
        PrintJobsHelper printJobsHelper,
        PrinterInformationHelper printerInformationHelper
    )
    {
        _cloudPrintClientOptions = cloudPrintClientOptions.Value;
        _logger = logger;

        _printHelperIdRepository = printHelperIdRepository;
        _printJobsHelper = printJobsHelper;
        _printerInformationHelper = printerInformationHelper;

        _hubConnection = new HubConnectionBuilder()
            .WithUrl(new Uri($"{_cloudPrintClientOptions.CloudPrintApiUrl}/cloud-print"), options =>
            {
                // The delegate runs whenever the connection authenticates, so a token changed in
                // the repository is used on the next start.
                options.AccessTokenProvider = () => Task.FromResult(accessTokenRepository.GetAccessToken());
            })
            .Build();

        // Close Event
        _hubConnection.Closed += (_) =>
        {
            // No automatic reconnect is configured, so the connection stays down until
            // ConnectAsync is called again.
            _logger.LogInformation("SignalR connection closed");
            TauriHelper.EmitTauriEvent(TauriIPCEvent.Offline);
            return Task.CompletedTask;
        };
        
        // Client Events
        // Client GetPrinterInfo
        _hubConnection.On("GetPrinterInfo", async () =>
        {
            try
            {
                _logger.LogInformation("Running GetPrinterInfo");

                // ConnectionId is null while the connection is not connected, and the report needs
                // it, so nothing is sent then.
                if (_hubConnection?.ConnectionId is null)
                {
                    _logger.LogWarning("Unable to send printers! No signalR connection");
                    return;
                }

                // This is the same report that ConnectAsync sends; a missing APP_VER is sent as an
                // empty string.
                await _printerInformationHelper.SetPrintHostInfoAsync(
                    _hubConnection.ConnectionId,
                    _printHelperIdRepository.GetPrintHelperId(),
                    _printHostName,
                    Environment.GetEnvironmentVariable("APP_VER") ?? "",
                    await GetPrintersAsync());
            }
            catch (Exception e)
            {
                // Errors are logged here and not passed back to the hub.
                _logger.LogError(e, "Error in GetPrinterInfo");
            }
        });

        // Client Print
        _hubConnection.On<Guid>("Print", async (jobId) =>
        {
            // Fetching and printing the job are delegated to PrintJobsHelper, and this handler
            // catches no errors itself.
            await _printJobsHelper.RetrieveAndPrintJobAsync(jobId);
        });
    }

    public async Task ConnectAsync()
    {
        try
        {
            // StartAsync works only from the disconnected state, so any earlier session is stopped
            // first; a failure here is logged and the start is still attempted.
            await DisconnectAsync();
        }
        catch (Exception e)
        {
            _logger.LogWarning(e,"Error while disconnecting before connecting");
        }

        try
        {
            _logger.LogInformation("Connecting to SignalR");
            await _hubConnection.StartAsync();
            _logger.LogInformation("SignalR Connected!");

            // Printers are reported only after the start, once a ConnectionId exists.
            var printers = await GetPrintersAsync();

            await _printerInformationHelper.SetPrintHostInfoAsync(
                _hubConnection.ConnectionId,
                _printHelperIdRepository.GetPrintHelperId(),
                _printHostName,
                Environment.GetEnvironmentVariable("APP_VER") ?? "",
                printers);

            // Pending jobs are printed only after the host info has been sent.
            await _printJobsHelper.GetPendingJobsAndPrintAsync();
        }
        catch (Exception e)
        {
            // A failure in the start, the report or the pending jobs lands here; the connection is
            // stopped on a best-effort basis, Offline is emitted, and the error is rethrown to the
            // caller.
            _logger.LogError(e, "Error while connecting to SignalR");
            try
            {
                await DisconnectAsync();
            }
            catch
            {
                // Swallow the exception
            }
            TauriHelper.EmitTauriEvent(TauriIPCEvent.Offline);
            throw;
        }
    }

    private async Task<List<PrinterInfo>> GetPrintersAsync()
    {
        // ExecutableDirectory is passed through to PrintLib.GetAllPrinters.
        var availablePrinters = await PrintLib.GetAllPrinters(_cloudPrintClientOptions.ExecutableDirectory);

        _logger.LogInformation("{Count} Printers retrieved", availablePrinters.Count());

        foreach (var printer in availablePrinters)
        {
            // PrintLib leaves the host name and helper id unset, so both are stamped here.
            printer.PrintHostName = _printHostName;
            printer.PrintHelperId = _printHelperIdRepository.GetPrintHelperId();
        }

        return availablePrinters;
    }

    public async Task DisconnectAsync()
    {
        try
        {
            _logger.LogInformation("Disconnecting from SignalR");
            await _hubConnection.StopAsync();
            _logger.LogInformation("SignalR Disconnected!");
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error when disconnecting to SignalR");
            // Rethrown; ConnectAsync catches this when it calls the method before starting.
            throw;
        }
    }
}
