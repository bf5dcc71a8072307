/*
 * Margin container filled by PrintLib.GetHardMargins; the four-argument constructor takes left,
 * right, top and bottom, which is not the property order of top, right, bottom and left.
 */
namespace Renrenex.CloudPrint.Client.Backend.Models;

public class Margins
{
    public int Top { get; set; }
    public int Right { get; set; }
    public int Bottom { get; set; }
    public int Left { get; set; }

    public Margins()
    {
    }

    public Margins(int left, int right, int top, int bottom)
    {
        Top = top;
        Right = right;
        Bottom = bottom;
        Left = left;
    }
}
