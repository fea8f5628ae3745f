// Stand-in for QuestPDF that draws with PDFsharp: page layout, PDF output, fonts and colours.
using System.Collections.Concurrent;
using System.Globalization;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuestPDF.Drawing;

internal static class Renderer
{
    /// <summary>
    /// Lays every page out first (header and footer repeat, the content flows over as many pages as
    /// it needs), then draws, so page-number spans know the total page count.
    /// </summary>
    public static void Render(IReadOnlyList<PageDescriptor> pages, string filePath)
    {
        SystemFontResolver.Install();
        var measure = XGraphics.CreateMeasureContext(new XSize(10000, 10000), XGraphicsUnit.Point, XPageDirection.Downwards);
        var laidOut = new List<(PageDescriptor Page, Frame Frame, Element Content)>();
        foreach (var page in pages)
        {
            // Page numbers are not known yet: three-digit placeholders size the header and footer.
            var context = new DrawContext(measure, page.Style.Over(TextStyle.Default), 999, 999, true);
            var width = Math.Max(0, page.Dimensions.Width - 2 * page.PageMargin);
            var header = page.HeaderSlot.Measure(width, context).Height;
            var footer = page.FooterSlot.Measure(width, context).Height;
            var frame = new Frame(page.PageMargin, width, header, page.Dimensions.Height - 2 * page.PageMargin - header - footer, footer);
            Element? rest = page.ContentSlot;
            while (rest is not null)
            {
                var (now, later) = rest.Split(width, frame.Content, context);
                laidOut.Add((page, frame, now ?? rest));
                rest = now is null ? null : later;
            }
        }

        using var document = new PdfDocument();
        for (var i = 0; i < laidOut.Count; i++)
        {
            var (page, frame, content) = laidOut[i];
            var pdfPage = document.AddPage();
            pdfPage.Width = XUnit.FromPoint(page.Dimensions.Width);
            pdfPage.Height = XUnit.FromPoint(page.Dimensions.Height);
            using var graphics = XGraphics.FromPdfPage(pdfPage);
            var context = new DrawContext(graphics, page.Style.Over(TextStyle.Default), i + 1, laidOut.Count, false);
            var (margin, width) = (frame.Margin, frame.Width);
            page.HeaderSlot.Draw(new XRect(margin, margin, width, frame.Header), context);
            // Content taller than an empty page is placed anyway and clipped to the content area.
            var state = graphics.Save();
            graphics.IntersectClip(new XRect(margin, margin + frame.Header, width, frame.Content));
            content.Draw(new XRect(margin, margin + frame.Header, width, content.Measure(width, context).Height), context);
            graphics.Restore(state);
            page.FooterSlot.Draw(new XRect(margin, margin + frame.Header + frame.Content, width, frame.Footer), context);
        }

        document.Save(filePath);
    }

    private sealed record Frame(double Margin, double Width, double Header, double Content, double Footer);
}

internal static class Pdf
{
    /// <summary>Any family name works: the resolver below maps every request to the system face.</summary>
    private const string Family = "Arial";

    private static readonly ConcurrentDictionary<(float Size, bool Bold), XFont> Fonts = new();

    /// <summary>Unicode encoding keeps accented letters and dashes right when the text is extracted.</summary>
    public static XFont Font(TextStyle style) =>
        Fonts.GetOrAdd((style.Size ?? 12, style.IsBold == true), key =>
            new XFont(Family, key.Size, key.Bold ? XFontStyleEx.Bold : XFontStyleEx.Regular, new XPdfFontOptions(PdfFontEncoding.Unicode)));

    /// <summary>Distance from the top of a line to its baseline, in points.</summary>
    public static double Ascent(XFont font) => font.GetHeight() * font.CellAscent / font.CellSpace;

    /// <summary>Accepts "#RRGGBB".</summary>
    public static XBrush Brush(string color)
    {
        if (color.Length != 7 || color[0] != '#' || !int.TryParse(color[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
            throw new ArgumentException($"Unsupported colour '{color}'; use #RRGGBB.", nameof(color));
        return new XSolidBrush(XColor.FromArgb(rgb >> 16, (rgb >> 8) & 255, rgb & 255));
    }
}

/// <summary>
/// PDFsharp's Core build finds no fonts by itself, so regular and bold TrueType files are looked up
/// among the system fonts: DejaVu Sans (Linux, package fonts-dejavu-core), else Arial or Segoe UI
/// (Windows). The font files are embedded (as subsets) in every PDF.
/// </summary>
internal sealed class SystemFontResolver : IFontResolver
{
    private static readonly Lock Gate = new();

    private static readonly (string Regular, string Bold)[] Candidates =
        [("DejaVuSans.ttf", "DejaVuSans-Bold.ttf"), ("arial.ttf", "arialbd.ttf"), ("segoeui.ttf", "segoeuib.ttf")];

    private readonly Dictionary<string, byte[]> faces;

    private SystemFontResolver()
    {
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MatchCasing = MatchCasing.CaseInsensitive };
        var roots = FontFolders().Where(Directory.Exists).ToList();
        string? Find(string name) => roots.SelectMany(root => Directory.EnumerateFiles(root, name, options)).FirstOrDefault();

        foreach (var (regular, bold) in Candidates)
        {
            if (Find(regular) is { } regularPath && Find(bold) is { } boldPath)
            {
                faces = new() { ["Regular"] = File.ReadAllBytes(regularPath), ["Bold"] = File.ReadAllBytes(boldPath) };
                return;
            }
        }

        throw new InvalidOperationException(
            "No usable font found for PDF output: install DejaVu Sans (Debian/Ubuntu: apt-get install -y fonts-dejavu-core), or Arial or Segoe UI on Windows.");
    }

    /// <summary>Sets this resolver once, unless the application has already set one.</summary>
    public static void Install()
    {
        lock (Gate)
            GlobalFontSettings.FontResolver ??= new SystemFontResolver();
    }

    public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic) => new(isBold ? "Bold" : "Regular");

    public byte[]? GetFont(string faceName) => faces.GetValueOrDefault(faceName);

    private static string[] FontFolders()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return OperatingSystem.IsWindows()
            ? [Environment.GetFolderPath(Environment.SpecialFolder.Fonts), Path.Combine(local, "Microsoft", "Windows", "Fonts")]
            : ["/usr/share/fonts", "/usr/local/share/fonts", Path.Combine(home, ".local", "share", "fonts"), Path.Combine(home, ".fonts")];
    }
}
