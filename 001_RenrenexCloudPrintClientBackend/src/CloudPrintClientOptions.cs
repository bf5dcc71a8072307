/*
 * Settings object read through IOptions. Each directory defaults to an environment variable
 * (RES_DIR, BIN_DIR, APP_DIR or LOG_DIR), or to the application's base directory when that
 * variable is unset, and is read once when the object is built. The service endpoints and polling
 * interval have fixed defaults that configuration can replace.
 */
using Renrenex.CloudPrint.Abstractions;

namespace Renrenex.CloudPrint.Client.Backend;

public class CloudPrintClientOptions: ICloudPrintClientConfigurableOptions
{
    /// <summary>
    ///   The Resource Directory for the Cloud Print Client.
    ///  This is different from the Executable directory because this should be where your files are.
    /// </summary>
    public string ResourceDirectory { get; set; } = Environment.GetEnvironmentVariable("RES_DIR") ?? AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    ///    The Executable Directory for the Cloud Print Client
    /// </summary>
    public string ExecutableDirectory { get; set; } = Environment.GetEnvironmentVariable("BIN_DIR") ?? AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// CloudPrintHelperIdRepository keeps its identifier file here and creates this directory when
    /// it is missing.
    /// </summary>
    public string AppDirectory { get; set; } = Environment.GetEnvironmentVariable("APP_DIR") ?? AppDomain.CurrentDomain.BaseDirectory;

    public string UpdateEndpointUri { get; set; }

    public string LogDirectory { get; set; } = Environment.GetEnvironmentVariable("LOG_DIR") ?? AppDomain.CurrentDomain.BaseDirectory;

    public string CloudPrintApiUrl { get; set; } = "https://cloudprintapi.printvendor.example";

    public string AuthenticationApiUri { get; set; } = "https://accounts.printvendor.example";

    /// <summary>
    /// The default of 300 seconds is five minutes.
    /// </summary>
    public int PrintJobPollingIntervalInSeconds { get; set; } = 300;

    public string CloudPrintBackendApiUrl { get; set; } = "http://localhost:33420";
}
