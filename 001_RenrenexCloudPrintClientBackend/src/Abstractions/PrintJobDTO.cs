namespace Renrenex.CloudPrint.Abstractions;

/// <summary>
/// A print job as the cloud print API hands it out: the image to print as base64 and where and
/// how to print it.
/// </summary>
public class PrintJobDTO
{
    public string PrinterName { get; set; }

    public string PaperName { get; set; }

    public bool? Landscape { get; set; }

    public int Copies { get; set; } = 1;

    public string FileData { get; set; }
}
