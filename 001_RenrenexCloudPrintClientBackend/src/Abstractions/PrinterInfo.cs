namespace Renrenex.CloudPrint.Abstractions;

/// <summary>
/// A printer of a print host as reported to the cloud print API.
/// </summary>
public class PrinterInfo
{
    public string Name { get; set; }

    public string DisplayName { get; set; }

    public bool IsDefault { get; set; }

    public List<PaperSize> PaperSizes { get; set; } = new();

    public string PrintHostName { get; set; }

    public Guid PrintHelperId { get; set; }
}
