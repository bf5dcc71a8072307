namespace Renrenex.CloudPrint.Abstractions;

/// <summary>
/// The settings of a cloud print client that configuration may replace: where it keeps its files
/// and which services it talks to.
/// </summary>
public interface ICloudPrintClientConfigurableOptions
{
    string AppDirectory { get; set; }

    string CloudPrintApiUrl { get; set; }

    string AuthenticationApiUri { get; set; }

    string CloudPrintBackendApiUrl { get; set; }
}
