/*
 * Wraps System.Drawing printing, and most methods throw PlatformNotSupportedException off Windows.
 * It lists installed printers with their paper sizes, writes a paper's printable area as JSON to
 * standard output, and prints a job's base64 image. PrintAsync saves the image to a temp file and
 * calls Print, whose PrintPage handler loads it and hands it to DrawTransformedImage. That method
 * takes the hard margins from GetHardMargins, and from GetPrintRectangles a centered destination
 * rectangle clipped to those margins plus the matching source crop.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.Versioning;
using System.Text.Json;
using Renrenex.CloudPrint.Abstractions;
using Renrenex.CloudPrint.Client.Backend.GetPrintableArea;
using Renrenex.CloudPrint.Client.Backend.Models;
using Microsoft.Extensions.Logging;
using Margins = Renrenex.CloudPrint.Client.Backend.Models.Margins;
using PaperSize = System.Drawing.Printing.PaperSize;

namespace Renrenex.CloudPrint.Client.Backend.Print;

public sealed class PrintLib
{
	/// <summary>
	/// Worked example: for an 850x1100 paper with 25 on every side and a 3400x4400 image, the
	/// uncropped rectangle is (0,0,850,1100). Clipping gives (25,25,800,1050), shifting by the
	/// margins gives (0,0,800,1050), and the source crop is (100,100,3200,4200).
	/// </summary>
	public static (RectangleF destRect, Rectangle srcRect) GetPrintRectangles(Rectangle paperArea, Margins hardMargins, int imageWidth, int imageHeight)
	{
		if (!OperatingSystem.IsWindows())
			throw new PlatformNotSupportedException();

		// The image is centered on the whole paper, in paper coordinates, before any margin clip.
		var uncroppedDestRect = GetUncroppedDestPaperRectangle(paperArea, imageWidth, imageHeight);

		// Don't 'print' outside the margins, or else some printers screw up the cropping (see 
		// http://www.3en1.com/smf/index.php?topic=2302.5). However, while we print at fitToPageWidth 
		// (such that one image dimension is exactly the size of 'paperArea'), it can be that that 
		// dimension along with both adjustment sizes exceeds paperArea (see 
		// http://security.stackexchange.com/q/102157#comment158982_102157). Clip the printing 
		// rectangle to not 'print' outside the margins.
		var croppedDestRect = new RectangleF(
			Math.Max(uncroppedDestRect.Left, hardMargins.Left),
			Math.Max(uncroppedDestRect.Top, hardMargins.Top),
			Math.Min(uncroppedDestRect.Width, paperArea.Width - hardMargins.Left - hardMargins.Right),
			Math.Min(uncroppedDestRect.Height, paperArea.Height - hardMargins.Top - hardMargins.Bottom));

		// Again, specify destination points relative to the printable area (don't factor 
		// in the m_HardMarginX/Y.
		var destRect = new RectangleF(
			croppedDestRect.X - hardMargins.Left,
			croppedDestRect.Y - hardMargins.Top,
			croppedDestRect.Width,
			croppedDestRect.Height);

		// Each side the clip cut off is removed from the image in proportion; in the example, 25
		// of 850 units on the left becomes 100 of 3400 pixels.
		var srcRect = GetCroppedSourceRectangle(imageWidth, imageHeight, uncroppedDestRect, croppedDestRect);

		return (destRect, srcRect);
	}

	/// <returns>Destination rectangle of the image (this has to be passed to e.Graphics.DrawImage)</returns>
	private static RectangleF GetUncroppedDestPaperRectangle(Rectangle paperArea, int srcWidth, int srcHeight)
	{
		if (!OperatingSystem.IsWindows())
			throw new PlatformNotSupportedException();

		// destination rectangle (which will get cropped by the printing area)
		float widthRatio = (float)srcWidth / paperArea.Width;
		// Both ratios are image pixels per page unit.
		float heightRatio = (float)srcHeight / paperArea.Height;

		// Example: an 850x1100 paper with a 2400x3000 image gives ratios 2.82 and 2.73, so 3 wins
		// and the image becomes 800x1000 at (25,50). A 3400x4400 image gives 4 for both ratios and
		// fills 850x1100 at (0,0).
		const float MinPageScaling = 3; // 3x2 printing size per page at most

		// The bigger of the ratios is the scaling factor required to stretch the image to fit the image; not supporting scaling up.
		// The minimum page scaling is on the other hand the minimum amount we're allowed to zoom in
		float paperScaling = Math.Max(MinPageScaling, Math.Max(widthRatio, heightRatio));
		// Because the divisor is at least 3, an image never spans more than a third of its pixel
		// count in page units; 300 pixels become 100 units.
		float width = srcWidth / paperScaling;
		float height = srcHeight / paperScaling;

		return new RectangleF(
			(paperArea.Width - width) / 2,
			(paperArea.Height - height) / 2,
			width,
			height);
	}

	/// <summary>
	/// Turns the inset on each side of the clipped rectangle into image pixels by scaling with
	/// image size over uncropped size, and rounds up with Ceiling so partial edge pixels are left
	/// out.
	/// </summary>
	private static Rectangle GetCroppedSourceRectangle(int imageWidth, int imageHeight, RectangleF uncroppedDestRect,
		RectangleF croppedDestRect)
	{
		// We might have to crop parts of the image that won't be printed in the end.
		int srcX = croppedDestRect.Left > uncroppedDestRect.Left ? (int)Math.Ceiling(imageWidth *
			(croppedDestRect.Left - uncroppedDestRect.Left) / uncroppedDestRect.Width) : 0;
		int srcY = croppedDestRect.Top > uncroppedDestRect.Top ? (int)Math.Ceiling(imageHeight *
			(croppedDestRect.Top - uncroppedDestRect.Top) / uncroppedDestRect.Height) : 0;
		int srcOffsetX = croppedDestRect.Right < uncroppedDestRect.Right
			? (int)Math.Ceiling(imageWidth * (uncroppedDestRect.Right - croppedDestRect.Right) / uncroppedDestRect.Width)
			: 0;
		int srcOffsetY = croppedDestRect.Bottom < uncroppedDestRect.Bottom
			? (int)Math.Ceiling(imageHeight * (uncroppedDestRect.Bottom - croppedDestRect.Bottom) / uncroppedDestRect.Height)
			: 0;

		// The width and height are what remains after both insets; in the example, 3400 - 100 -
		// 100 = 3200.
		return new Rectangle(srcX, srcY, imageWidth - srcX - srcOffsetX, imageHeight - srcY - srcOffsetY);
	}

	/// <summary>
	/// Derives the unprintable border from PrintableArea and Bounds, rounding each side up.
	/// Portrait example: Bounds of 850x1100 and a PrintableArea of (25,20,800,1060) give Left 25,
	/// Top 20, Right 850-800-25=25 and Bottom 1100-1060-20=20.
	/// </summary>
	internal static Margins GetHardMargins(PageSettings ps)
	{
		if (!OperatingSystem.IsWindows())
			throw new PlatformNotSupportedException();
		
		// In landscape, the PrintableArea X/Y and Width/Height are read swapped against portrait:
		// Left comes from Y, Top from X, and Right and Bottom use Height and Width against Bounds.
		bool isLandscape = ps.Landscape;
		float explicitLeft = isLandscape ? ps.PrintableArea.Y : ps.PrintableArea.X;
		float explicitTop = isLandscape ? ps.PrintableArea.X : ps.PrintableArea.Y;
		float printableHeight = isLandscape ? ps.PrintableArea.Width : ps.PrintableArea.Height;
		float printableWidth = isLandscape ? ps.PrintableArea.Height : ps.PrintableArea.Width;
		int explicitRight = (int)Math.Ceiling(ps.Bounds.Width - printableWidth - explicitLeft);
		int explicitBottom = (int)Math.Ceiling(ps.Bounds.Height - printableHeight - explicitTop);
		return new Margins
		{
			Left = (int)Math.Ceiling(explicitLeft),
			Right = explicitRight,
			Top = (int)Math.Ceiling(explicitTop),
			Bottom = explicitBottom
		};
	}
	
	/// <summary>
	/// DrawImage reads these three points as the upper-left, upper-right and lower-left corners of
	/// a parallelogram, so this rectangle is drawn unrotated and unskewed.
	/// </summary>
	internal static PointF[] GetDestPoints(RectangleF r) =>
		new[]
		{
			new PointF(r.X, r.Y),
			new PointF(r.X + r.Width, r.Y),
			new PointF(r.X, r.Y + r.Height),
		};

	private static void DrawTransformedImage(Graphics g, Rectangle paperArea, Models.Margins hardMargins, Image img)
	{
		if (!OperatingSystem.IsWindows())
			throw new PlatformNotSupportedException();
		
		var (rt, src) = GetPrintRectangles(paperArea, hardMargins, img.Width, img.Height);

		// this is the only occurrence of DrawImage in the complete codebase
		g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
		// Nearest-neighbor interpolation copies pixels instead of blending them when scaling; src
		// is measured in image pixels, as GraphicsUnit.Pixel states.
		g.DrawImage(image: img, destPoints: GetDestPoints(rt), srcRect: src, GraphicsUnit.Pixel);
	}
	
	/// <summary>
	/// The paper is matched by exact, case-sensitive name, unlike Print, which ignores case; when
	/// nothing matches, ArgumentException is thrown.
	/// </summary>
	public static void GetPrintableArea(GetPrintableAreaOptions options)
	{
		if (!OperatingSystem.IsWindows())
			throw new PlatformNotSupportedException();

		var printerSettings = new PrinterSettings
		{
			PrinterName = options.PrinterName,
		};
		var paperSize = printerSettings.PaperSizes.Cast<PaperSize>()
			.FirstOrDefault(x => x.PaperName == options.PaperName);

		if (paperSize == null)
		{
			throw new ArgumentException($"Can't find paper name {options.PaperName}");
		}

		printerSettings.DefaultPageSettings.PaperSize = paperSize;
		// PrintableArea is read after the paper size is assigned, so it reflects that paper.
		System.Drawing.RectangleF printableArea = printerSettings.DefaultPageSettings.PrintableArea;

		// These are edge coordinates, not margin widths: Right is X plus Width and Bottom is Y
		// plus Height.
		var printableAreaResponse = new PrintableArea(
			printableArea.Top,
			printableArea.Right,
			printableArea.Bottom,
			printableArea.Left);

		// The result is only this camelCase JSON line on standard output; nothing is returned.
		Console.WriteLine(JsonSerializer.Serialize(printableAreaResponse, new JsonSerializerOptions()
		{
			PropertyNamingPolicy = JsonNamingPolicy.CamelCase
		}));
	}

	// based on https://learn.microsoft.com/en-us/dotnet/desktop/winforms/advanced/how-to-send-data-to-a-printer?view=netframeworkdesktop-4.8
	private static bool Print(PrintOptions options, ILogger logger)
	{
		logger.LogInformation("Creating print document");
		// One PrintDocument per job, disposed when Print returns.
		using (var printDocument = new PrintDocument())
		{
			printDocument.PrinterSettings = new PrinterSettings
			{
				PrinterName = options.PrinterName,
				Copies = (short)options.Copies
			};

			// The handler never sets HasMorePages, so a job is one page. Any error, including the
			// OutOfMemoryException that Image.FromFile raises for an unreadable image, is logged,
			// and Print then returns false.
			var drawn = true;
			printDocument.PrintPage += (object sender, PrintPageEventArgs e) =>
			{
				try
				{
					logger.LogInformation("Creating Image From File");
					using (var img = Image.FromFile(options.FilePath))
					{
						logger.LogInformation("Created Image From File");

						logger.LogInformation("Creating paperArea");
						// See http://stackoverflow.com/a/4724240/126014 hence bounds.width instead of visiblearea.width
						var paperArea = new Rectangle(0, 0, e.PageBounds.Width, e.PageBounds.Height);
						logger.LogInformation("Created paperArea");

						logger.LogInformation("Creating DrawTransformedImage");

						// The hard margins come from this page's settings, which QueryPageSettings
						// has just set.
						DrawTransformedImage(e.Graphics, paperArea, GetHardMargins(e.PageSettings), img);

						logger.LogInformation("Created DrawTransformedImage");
					}
				}
				catch (OutOfMemoryException ex)
				{
					logger.LogError(ex, "OOM Error printing");
					drawn = false;
				}
				catch (Exception ex)
				{
					logger.LogError(ex, "Other Error printing");
					drawn = false;
				}
			};
			printDocument.QueryPageSettings += (object sender, QueryPageSettingsEventArgs e) =>
			{
				// A null Landscape means portrait.
				e.PageSettings.Landscape = options.Landscape.GetValueOrDefault();
				// First throws InvalidOperationException when no paper matches, ignoring case;
				// this handler has no try, so that exception leaves printDocument.Print().
				e.PageSettings.PaperSize = printDocument.PrinterSettings.PaperSizes
					.Cast<PaperSize>().First(x => x.PaperName.Equals(options.PaperName, StringComparison.OrdinalIgnoreCase));
			};

			logger.LogInformation("Sending print job");

			// Print() runs the whole page loop, raising QueryPageSettings and then PrintPage,
			// before it returns.
			printDocument.Print();
			logger.LogInformation("Print job sent!");

			// Reached whenever Print() does not throw, so the job was handed off; true means the
			// page was drawn as well.
			return drawn;
		}
	}

	/// <summary>
	/// Builds one PrinterInfo per installed printer name, with DisplayName equal to Name and paper
	/// sizes copied in hundredths of an inch; PrintHostName and PrintHelperId are left for the
	/// caller to set.
	/// </summary>
	public static async Task<List<PrinterInfo>> GetAllPrinters(string dirPath)
	{
		return PrinterSettings.InstalledPrinters.Cast<string>().Select(printerName =>
		{
			var printerSettings = new PrinterSettings
			{
				PrinterName = printerName,
			};

			var papers = printerSettings.PaperSizes
				.Cast<PaperSize>()
				.Select(x => new Renrenex.CloudPrint.Abstractions.PaperSize
				{
					Name = x.PaperName,
					Height = x.Height,
					Width = x.Width,
				}).ToList();

			return new PrinterInfo
			{
				Name = printerName,
				DisplayName = printerName,
				IsDefault = printerSettings.IsDefaultPrinter,
				PaperSizes = papers
			};
		}).ToList();
	}

	public static async Task PrintAsync(PrintJobDTO job, ILogger logger)
	{
		// GetTempFileName creates an empty file with a unique name, which the decoded bytes then
		// overwrite.
		string tempFilePath = Path.GetTempFileName();

		bool printed;
		try
		{
			// Invalid base64 in FileData throws FormatException here, before anything reaches a
			// printer.
			await File.WriteAllBytesAsync(tempFilePath, Convert.FromBase64String(job.FileData));
			logger.LogInformation("Successfully generated file");

			// The call is synchronous, so the temp file stays in place while PrintPage loads it.
			printed = Print(new PrintOptions
			{
				Landscape = job.Landscape,
				PaperName = job.PaperName,
				PrinterName = job.PrinterName,
				FilePath = tempFilePath,
				Copies = job.Copies
			}, logger);
		}
		finally
		{
			try
			{
				// A failed delete is logged and ignored, so cleanup never fails the job. It runs
				// when the job fails too.
				File.Delete(tempFilePath);
			}
			catch (Exception e)
			{
				logger.LogInformation("Failed to clean up!");
			}
		}

		// A page that could not be drawn fails the job, so it is not reported as completed.
		if (!printed) throw new InvalidOperationException("The print job's page could not be drawn");
		logger.LogInformation("Print Job Completed!");
	}
}
