namespace Renrenex.CloudPrint.Abstractions;

/// <summary>
/// One paper a printer takes; Width and Height are in hundredths of an inch.
/// </summary>
public class PaperSize
{
    public string Name { get; set; }

    public int Width { get; set; }

    public int Height { get; set; }
}
