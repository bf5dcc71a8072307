/*
 * Lists the printers on the local machine over HTTP by delegating to PrintLib, which is given the
 * configured executable directory.
 */
using Renrenex.CloudPrint.Abstractions;
using Renrenex.CloudPrint.Client.Backend.Print;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace Renrenex.CloudPrint.Client.Backend.Controllers {
    [ApiController]
    public class PrinterController : ControllerBase {
        
        private readonly ILogger<PrinterController> _logger;

        private readonly CloudPrintClientOptions _cloudPrintClientOptions;

        public PrinterController(ILogger<PrinterController> logger, IOptions<CloudPrintClientOptions> cloudPrintClientOptions) {
            this._logger = logger;
            this._cloudPrintClientOptions = cloudPrintClientOptions.Value;
        }

        /// <summary>
        /// Every call queries the printers again, since this controller keeps no cached list.
        /// </summary>
        [HttpGet("get-printers")]
        public async Task<List<PrinterInfo>> GetPrintersAsync() {
            this._logger.LogInformation("Getting Printers");
            return await PrintLib.GetAllPrinters(_cloudPrintClientOptions.ExecutableDirectory);
        }
    }
}
