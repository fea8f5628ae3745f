// Stand-in for QuestPDF that draws with PDFsharp: the layout elements behind the fluent API.
// Each element measures itself for a width, draws into a rectangle, and splits into the part that
// fits on the current page and the part moved to the next one.
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Drawing;

/// <summary>Inherited text style and page numbers; Fresh means the space is the top of an empty page.</summary>
internal sealed record DrawContext(XGraphics Graphics, TextStyle Style, int Page, int TotalPages, bool Fresh);

internal abstract class Element
{
    protected const double Tolerance = 0.01;

    public abstract XSize Measure(double width, DrawContext context);

    public abstract void Draw(XRect area, DrawContext context);

    /// <summary>
    /// Returns the part drawn in the given height and the part left for the next page; an element
    /// that fits whole returns itself as Now. An element that cannot be split moves as a whole,
    /// except at the top of an empty page, where it is placed anyway so layout always advances.
    /// </summary>
    public virtual (Element? Now, Element? Later) Split(double width, double height, DrawContext context) =>
        context.Fresh || Measure(width, context).Height <= height + Tolerance ? (this, null) : (null, this);
}

/// <summary>A slot with at most one child; the decorating elements derive from it.</summary>
internal class Container : Element, ITableCellContainer
{
    public Element? Child { get; set; }
    public int Span { get; set; } = 1;

    protected virtual (double Left, double Top, double Right, double Bottom) Inset => default;

    protected virtual double ChildWidth(double width) => width;

    protected virtual DrawContext ChildContext(DrawContext context) => context;

    public override XSize Measure(double width, DrawContext context)
    {
        var (left, top, right, bottom) = Inset;
        var size = Child?.Measure(Math.Max(0, ChildWidth(width) - left - right), ChildContext(context)) ?? default;
        return new XSize(size.Width + left + right, size.Height + top + bottom);
    }

    public override void Draw(XRect area, DrawContext context)
    {
        var (left, top, right, bottom) = Inset;
        var inner = new XRect(area.X + left, area.Y + top, Math.Max(0, ChildWidth(area.Width) - left - right), Math.Max(0, area.Height - top - bottom));
        Child?.Draw(inner, ChildContext(context));
    }

    /// <summary>Splits the child; both parts keep this element's decoration (padding, border, style).</summary>
    public override (Element? Now, Element? Later) Split(double width, double height, DrawContext context)
    {
        if (Child is null)
            return base.Split(width, height, context);
        var (left, top, right, bottom) = Inset;
        var (now, later) = Child.Split(Math.Max(0, ChildWidth(width) - left - right), height - top - bottom, ChildContext(context));
        if (later is null)
            return (this, null);
        return now is null ? (null, this) : (With(now), With(later));
    }

    private Container With(Element child)
    {
        var copy = (Container)MemberwiseClone();
        copy.Child = child;
        return copy;
    }
}

internal sealed class PaddingElement(double left, double top, double right, double bottom) : Container
{
    protected override (double Left, double Top, double Right, double Bottom) Inset => (left, top, right, bottom);
}

internal sealed class WidthElement(double width) : Container
{
    protected override double ChildWidth(double available) => Math.Min(width, available);

    public override XSize Measure(double available, DrawContext context) => new(Math.Min(width, available), base.Measure(available, context).Height);
}

/// <summary>Gives the child its own measured size and places it by the factor (0.5 centre, 1 right).</summary>
internal sealed class AlignElement(double factor) : Container
{
    public override void Draw(XRect area, DrawContext context)
    {
        var size = Measure(area.Width, context);
        var width = Math.Min(size.Width, area.Width);
        base.Draw(new XRect(area.X + (area.Width - width) * factor, area.Y, width, size.Height), context);
    }
}

internal sealed class BackgroundElement(string color) : Container
{
    public override void Draw(XRect area, DrawContext context)
    {
        context.Graphics.DrawRectangle(Pdf.Brush(color), area);
        base.Draw(area, context);
    }
}

/// <summary>Draws the border inside the edges of its area, over the child, without taking space.</summary>
internal sealed class BorderElement(double left, double top, double right, double bottom) : Container
{
    public string Color { get; set; } = "#000000";

    public override void Draw(XRect area, DrawContext context)
    {
        base.Draw(area, context);
        XRect[] sides = [new(area.X, area.Y, area.Width, top), new(area.X, area.Bottom - bottom, area.Width, bottom),
            new(area.X, area.Y, left, area.Height), new(area.Right - right, area.Y, right, area.Height)];
        foreach (var side in sides.Where(side => side.Width > 0 && side.Height > 0))
            context.Graphics.DrawRectangle(Pdf.Brush(Color), side);
    }
}

internal sealed class StyleElement(Func<TextStyle, TextStyle> style) : Container
{
    protected override DrawContext ChildContext(DrawContext context) => context with { Style = style(TextStyle.Empty).Over(context.Style) };
}

internal sealed class LineElement(double thickness) : Element
{
    public string Color { get; set; } = "#000000";

    public override XSize Measure(double width, DrawContext context) => new(width, thickness);

    public override void Draw(XRect area, DrawContext context) => context.Graphics.DrawRectangle(Pdf.Brush(Color), area.X, area.Y, area.Width, thickness);
}

/// <summary>Items stacked with spacing between them; splits between items, or inside the item that crosses the page end.</summary>
internal sealed class ColumnElement : Element
{
    public List<Element> Items { get; private init; } = [];
    public double Spacing { get; set; }

    public override XSize Measure(double width, DrawContext context)
    {
        var sizes = Items.Select(item => item.Measure(width, context)).ToList();
        return sizes.Count == 0 ? default : new XSize(sizes.Max(size => size.Width), sizes.Sum(size => size.Height) + Spacing * (sizes.Count - 1));
    }

    public override void Draw(XRect area, DrawContext context)
    {
        var y = area.Y;
        foreach (var item in Items)
        {
            var height = item.Measure(area.Width, context).Height;
            item.Draw(new XRect(area.X, y, area.Width, height), context);
            y += height + Spacing;
        }
    }

    public override (Element? Now, Element? Later) Split(double width, double height, DrawContext context)
    {
        var used = 0.0;
        for (var i = 0; i < Items.Count; i++)
        {
            used += i > 0 ? Spacing : 0;
            var (now, later) = Items[i].Split(width, height - used, context with { Fresh = context.Fresh && i == 0 });
            if (later is null)
            {
                used += Items[i].Measure(width, context).Height;
                continue;
            }

            if (now is null && i == 0)
                return (null, this);
            var placed = Items.Take(i).Concat(now is null ? [] : [now]).ToList();
            return (new ColumnElement { Items = placed, Spacing = Spacing }, new ColumnElement { Items = [later, .. Items.Skip(i + 1)], Spacing = Spacing });
        }

        return (this, null);
    }
}

internal readonly record struct Track(float Size, bool Relative)
{
    /// <summary>Constant tracks keep their size; relative ones share what is left in proportion.</summary>
    public static double[] Widths(IReadOnlyList<Track> tracks, double available)
    {
        var free = Math.Max(0, available - tracks.Where(track => !track.Relative).Sum(track => track.Size));
        var relative = tracks.Where(track => track.Relative).Sum(track => track.Size);
        return tracks.Select(track => track.Relative ? (relative > 0 ? free * track.Size / relative : 0) : track.Size).ToArray();
    }

    /// <summary>Full width when any track is relative, otherwise the sum of the constant sizes.</summary>
    public static double Extent(IReadOnlyList<Track> tracks, double available) =>
        tracks.Any(track => track.Relative) ? available : Math.Min(available, tracks.Sum(track => track.Size));
}

/// <summary>Items side by side, all as tall as the tallest; a row is never split across pages.</summary>
internal sealed class RowElement : Element
{
    public List<(Container Item, Track Track)> Items { get; } = [];

    private List<Track> Tracks => Items.Select(item => item.Track).ToList();

    public override XSize Measure(double width, DrawContext context)
    {
        var widths = Track.Widths(Tracks, width);
        return new XSize(Track.Extent(Tracks, width), Items.Select((item, i) => item.Item.Measure(widths[i], context).Height).DefaultIfEmpty(0).Max());
    }

    public override void Draw(XRect area, DrawContext context)
    {
        var widths = Track.Widths(Tracks, area.Width);
        var x = area.X;
        for (var i = 0; i < Items.Count; i++)
        {
            Items[i].Item.Draw(new XRect(x, area.Y, widths[i], area.Height), context);
            x += widths[i];
        }
    }
}

/// <summary>Cells filled left to right, row by row; splits between rows and repeats the header rows on each part.</summary>
internal sealed class TableElement : Element
{
    public List<Track> Columns { get; } = [];
    public List<Container[]> Header { get; set; } = [];
    public List<Container[]> Body { get; set; } = [];

    /// <summary>A cell that does not fit in what is left of the current row starts the next row.</summary>
    public static List<Container[]> ToRows(List<Container> cells, int columns)
    {
        var rows = new List<List<Container>>();
        var used = columns;
        foreach (var cell in cells)
        {
            cell.Span = Math.Min(cell.Span, Math.Max(1, columns));
            if (used + cell.Span > columns)
            {
                rows.Add([]);
                used = 0;
            }

            rows[^1].Add(cell);
            used += cell.Span;
        }

        return rows.Select(row => row.ToArray()).ToList();
    }

    public override XSize Measure(double width, DrawContext context)
    {
        var widths = Track.Widths(Columns, width);
        return new XSize(Track.Extent(Columns, width), Header.Concat(Body).Sum(row => RowHeight(row, widths, context)));
    }

    public override void Draw(XRect area, DrawContext context)
    {
        var widths = Track.Widths(Columns, area.Width);
        var y = area.Y;
        foreach (var row in Header.Concat(Body))
        {
            var height = RowHeight(row, widths, context);
            foreach (var (cell, x, width) in Place(row, widths))
                cell.Draw(new XRect(area.X + x, y, width, height), context);
            y += height;
        }
    }

    public override (Element? Now, Element? Later) Split(double width, double height, DrawContext context)
    {
        var widths = Track.Widths(Columns, width);
        var used = Header.Sum(row => RowHeight(row, widths, context));
        var count = 0;
        for (; count < Body.Count; count++)
        {
            var next = RowHeight(Body[count], widths, context);
            if (used + next > height + Tolerance)
                break;
            used += next;
        }

        // Not even the header and one row fit: the table moves to the next page, unless this one is empty.
        if (count == 0 && Body.Count > 0 || used > height + Tolerance)
        {
            if (!context.Fresh)
                return (null, this);
            count = Math.Min(1, Body.Count);
        }

        return count == Body.Count ? (this, null) : (With(Body[..count]), With(Body[count..]));
    }

    private TableElement With(List<Container[]> body)
    {
        var copy = (TableElement)MemberwiseClone();
        copy.Body = body;
        return copy;
    }

    private static double RowHeight(Container[] row, double[] widths, DrawContext context) =>
        Place(row, widths).Select(cell => cell.Cell.Measure(cell.Width, context).Height).DefaultIfEmpty(0).Max();

    private static IEnumerable<(Container Cell, double X, double Width)> Place(Container[] row, double[] widths)
    {
        var column = 0;
        var x = 0.0;
        foreach (var cell in row)
        {
            var width = widths.Skip(column).Take(cell.Span).Sum();
            yield return (cell, x, width);
            column += cell.Span;
            x += width;
        }
    }
}

internal sealed record TextSpan(Func<DrawContext, string> Content)
{
    public TextStyle Style { get; set; } = TextStyle.Empty;
}

/// <summary>Spans laid out in lines, wrapped at spaces (words wider than a line at characters); never split across pages.</summary>
internal sealed partial class TextElement : Element
{
    public List<TextSpan> Spans { get; } = [];

    public override XSize Measure(double width, DrawContext context)
    {
        var lines = Layout(width, context);
        return new XSize(lines.Select(line => line.Width).DefaultIfEmpty(0).Max(), lines.Sum(line => line.Height));
    }

    public override void Draw(XRect area, DrawContext context)
    {
        var y = area.Y;
        foreach (var line in Layout(area.Width, context))
        {
            foreach (var run in line.Runs)
                context.Graphics.DrawString(run.Text, run.Font, Pdf.Brush(run.Color), area.X + run.X, y + line.Ascent);
            y += line.Height;
        }
    }

    [GeneratedRegex(@"\n|[^\S\n]+|\S+")]
    private static partial Regex Tokens();

    private List<Line> Layout(double width, DrawContext context)
    {
        var lines = new List<Line> { new() };
        foreach (var span in Spans)
        {
            var style = span.Style.Over(context.Style);
            var font = Pdf.Font(style);
            double WidthOf(string text) => context.Graphics.MeasureString(text, font).Width;
            void Add(string text, bool visible) => lines[^1].Add(text, font, style.Color!, WidthOf(text), visible);

            foreach (var token in Tokens().Matches(span.Content(context)).Select(match => match.Value))
            {
                if (token == "\n")
                {
                    // The empty run gives a blank line its height.
                    Add("", false);
                    lines.Add(new Line());
                }
                else if (char.IsWhiteSpace(token[0]))
                {
                    if (lines[^1].Runs.Count > 0)
                        Add(token, false);
                }
                else
                {
                    if (lines[^1].Width > 0 && lines[^1].End + WidthOf(token) > width + Tolerance)
                        lines.Add(new Line());
                    var rest = token;
                    while (rest.Length > 1 && WidthOf(rest) > width + Tolerance)
                    {
                        var length = 1;
                        while (length < rest.Length - 1 && WidthOf(rest[..(length + 1)]) <= width + Tolerance)
                            length++;
                        Add(rest[..length], true);
                        lines.Add(new Line());
                        rest = rest[length..];
                    }

                    Add(rest, true);
                }
            }
        }

        return lines.Where(line => line.Runs.Count > 0).ToList();
    }

    private sealed record Run(string Text, XFont Font, string Color, double X, double Width);

    private sealed class Line
    {
        public List<Run> Runs { get; } = [];
        public double Height { get; private set; }
        public double Ascent { get; private set; }
        public double Width { get; private set; }
        public double End => Runs.Count == 0 ? 0 : Runs[^1].X + Runs[^1].Width;

        /// <summary>Adjacent text in the same font and colour is merged into one run; trailing spaces do not count in Width.</summary>
        public void Add(string text, XFont font, string color, double width, bool visible)
        {
            if (Runs.Count > 0 && Runs[^1] is var last && last.Font == font && last.Color == color)
                Runs[^1] = last with { Text = last.Text + text, Width = last.Width + width };
            else
                Runs.Add(new Run(text, font, color, End, width));
            (Height, Ascent) = (Math.Max(Height, font.GetHeight()), Math.Max(Ascent, Pdf.Ascent(font)));
            Width = visible ? End : Width;
        }
    }
}
