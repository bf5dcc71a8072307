/*
 * Input for PrintLib.GetPrintableArea: the printer to query and the exact, case-sensitive paper
 * name to look up.
 */
namespace Renrenex.CloudPrint.Client.Backend.GetPrintableArea;

public class GetPrintableAreaOptions
{
    public string PrinterName { get; set; }

    public string PaperName { get; set; }
}
