namespace Renrenex.CloudPrint.Abstractions;

/// <summary>
/// Marks the settings of a cloud print client that configuration may replace: where it keeps its files
/// and which services it talks to.
/// </summary>
public interface ICloudPrintClientConfigurableOptions
{
}
