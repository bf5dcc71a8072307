namespace Renrenex.CloudPrint.Abstractions;

/// <summary>
/// The edges of a paper's printable area, in hundredths of an inch from the paper's top left.
/// </summary>
public class PrintableArea
{
    public PrintableArea(float top, float right, float bottom, float left)
    {
        Top = top;
        Right = right;
        Bottom = bottom;
        Left = left;
    }

    public float Top { get; }

    public float Right { get; }

    public float Bottom { get; }

    public float Left { get; }
}
