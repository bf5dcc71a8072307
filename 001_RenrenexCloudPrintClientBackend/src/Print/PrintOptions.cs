/*
 * Carries one print request from PrintAsync to Print; a null Landscape is treated as portrait, and
 * Copies defaults to 1.
 */
namespace Renrenex.CloudPrint.Client.Backend.Print;

public class PrintOptions
{
	public string FilePath { get; set; } = string.Empty;
	public string PrinterName { get; set; } = string.Empty;
	public string PaperName { get; set; } = string.Empty;
	public bool? Landscape { get; set; } = false;
	public int Copies { get; set; } = 1;
}
