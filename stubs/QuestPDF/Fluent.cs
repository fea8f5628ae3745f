// Stand-in for QuestPDF that draws with PDFsharp: the fluent API the documents are written with.
using System.Globalization;
using QuestPDF.Drawing;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document : IDocument, IDocumentContainer
{
    private readonly List<PageDescriptor> pages = [];

    private Document()
    {
    }

    public static IDocument Create(Action<IDocumentContainer> handler)
    {
        var document = new Document();
        handler(document);
        return document;
    }

    void IDocumentContainer.Page(Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        pages.Add(page);
    }

    /// <summary>Writes (or overwrites) the file.</summary>
    public void GeneratePdf(string filePath) => Renderer.Render(pages, filePath);
}

/// <summary>Defaults: A4, no margin, 12-point black text.</summary>
public sealed class PageDescriptor
{
    internal PageSize Dimensions { get; private set; } = PageSizes.A4;
    internal float PageMargin { get; private set; }
    internal TextStyle Style { get; private set; } = TextStyle.Empty;
    internal Container HeaderSlot { get; } = new();
    internal Container ContentSlot { get; } = new();
    internal Container FooterSlot { get; } = new();

    public void Size(PageSize size) => Dimensions = size;
    public void Margin(float value) => PageMargin = value;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Style = style(Style);

    /// <summary>Repeated at the top of every page.</summary>
    public IContainer Header() => HeaderSlot;

    /// <summary>Flows over as many pages as it needs.</summary>
    public IContainer Content() => ContentSlot;

    /// <summary>Repeated at the bottom of every page.</summary>
    public IContainer Footer() => FooterSlot;
}

public sealed class ColumnDescriptor
{
    private readonly ColumnElement column;

    internal ColumnDescriptor(ColumnElement column) => this.column = column;

    public void Spacing(float value) => column.Spacing = value;

    public IContainer Item()
    {
        var item = new Container();
        column.Items.Add(item);
        return item;
    }
}

public sealed class RowDescriptor
{
    private readonly RowElement row;

    internal RowDescriptor(RowElement row) => this.row = row;

    public IContainer RelativeItem(float size = 1) => Add(new Track(size, true));
    public IContainer ConstantItem(float size) => Add(new Track(size, false));

    private Container Add(Track track)
    {
        var item = new Container();
        row.Items.Add((item, track));
        return item;
    }
}

public sealed class TableDescriptor
{
    private readonly TableElement table;

    internal TableDescriptor(TableElement table) => this.table = table;

    internal List<Container> HeaderCells { get; } = [];
    internal List<Container> BodyCells { get; } = [];

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new TableColumnsDefinitionDescriptor(table.Columns));

    /// <summary>Header cells are repeated at the top of every page the table runs onto.</summary>
    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(HeaderCells));

    public ITableCellContainer Cell() => TableCellDescriptor.Add(BodyCells);
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly List<Track> columns;

    internal TableColumnsDefinitionDescriptor(List<Track> columns) => this.columns = columns;

    public void ConstantColumn(float width) => columns.Add(new Track(width, false));
    public void RelativeColumn(float size = 1) => columns.Add(new Track(size, true));
}

public sealed class TableCellDescriptor
{
    private readonly List<Container> cells;

    internal TableCellDescriptor(List<Container> cells) => this.cells = cells;

    public ITableCellContainer Cell() => Add(cells);

    internal static ITableCellContainer Add(List<Container> cells)
    {
        var cell = new Container();
        cells.Add(cell);
        return cell;
    }
}

public sealed class TextDescriptor
{
    private readonly TextElement text;

    internal TextDescriptor(TextElement text) => this.text = text;

    public TextSpanDescriptor Span(string? value) => Add(_ => value ?? "");
    public TextSpanDescriptor CurrentPageNumber() => Add(context => context.Page.ToString(CultureInfo.InvariantCulture));
    public TextSpanDescriptor TotalPages() => Add(context => context.TotalPages.ToString(CultureInfo.InvariantCulture));

    private TextSpanDescriptor Add(Func<DrawContext, string> content)
    {
        var span = new TextSpan(content);
        text.Spans.Add(span);
        return new TextSpanDescriptor(span);
    }
}

/// <summary>Styles one span of text; every method returns the descriptor, so calls chain in any order.</summary>
public class TextSpanDescriptor
{
    private readonly TextSpan span;

    internal TextSpanDescriptor(TextSpan span) => this.span = span;

    public TextSpanDescriptor FontSize(float value) => Apply(span.Style.FontSize(value));
    public TextSpanDescriptor Bold() => Apply(span.Style.Bold());
    public TextSpanDescriptor SemiBold() => Apply(span.Style.SemiBold());
    public TextSpanDescriptor FontColor(string color) => Apply(span.Style.FontColor(color));

    private TextSpanDescriptor Apply(TextStyle style)
    {
        span.Style = style;
        return this;
    }
}

/// <summary>Returned by <c>Text(string)</c>: a text block made of one span.</summary>
public sealed class TextBlockDescriptor : TextSpanDescriptor
{
    internal TextBlockDescriptor(TextSpan span) : base(span)
    {
    }
}

public sealed class LineDescriptor
{
    private readonly LineElement line;

    internal LineDescriptor(LineElement line) => this.line = line;

    public LineDescriptor LineColor(string color)
    {
        line.Color = color;
        return this;
    }
}

/// <summary>Each method fills the container and returns the container for what goes inside.</summary>
public static class ContainerExtensions
{
    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);
    public static IContainer Element(this IContainer container, Func<IContainer, IContainer> handler) => handler(container);

    public static IContainer Padding(this IContainer container, float value) => Set(container, new PaddingElement(value, value, value, value));
    public static IContainer PaddingVertical(this IContainer container, float value) => Set(container, new PaddingElement(0, value, 0, value));
    public static IContainer PaddingHorizontal(this IContainer container, float value) => Set(container, new PaddingElement(value, 0, value, 0));
    public static IContainer PaddingTop(this IContainer container, float value) => Set(container, new PaddingElement(0, value, 0, 0));
    public static IContainer Width(this IContainer container, float value) => Set(container, new WidthElement(value));
    public static IContainer Background(this IContainer container, string color) => Set(container, new BackgroundElement(color));
    public static IContainer DefaultTextStyle(this IContainer container, Func<TextStyle, TextStyle> style) => Set(container, new StyleElement(style));

    /// <summary>The content shrinks to its own width and sits at the right, or in the centre.</summary>
    public static IContainer AlignRight(this IContainer container) => Set(container, new AlignElement(1));
    public static IContainer AlignCenter(this IContainer container) => Set(container, new AlignElement(0.5));

    /// <summary>The border is black unless <c>BorderColor</c> follows.</summary>
    public static IContainer Border(this IContainer container, float value) => Set(container, new BorderElement(value, value, value, value));
    public static IContainer BorderBottom(this IContainer container, float value) => Set(container, new BorderElement(0, 0, 0, value));

    /// <summary>Colours the border created by the <c>Border</c> or <c>BorderBottom</c> call just before it.</summary>
    public static IContainer BorderColor(this IContainer container, string color)
    {
        if (container is BorderElement border)
            border.Color = color;
        return container;
    }

    public static ITableCellContainer ColumnSpan(this ITableCellContainer cell, uint columns)
    {
        ((Container)cell).Span = (int)Math.Clamp(columns, 1, int.MaxValue);
        return cell;
    }

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler) => handler(new ColumnDescriptor(Set(container, new ColumnElement())));
    public static void Row(this IContainer container, Action<RowDescriptor> handler) => handler(new RowDescriptor(Set(container, new RowElement())));

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var table = Set(container, new TableElement());
        var descriptor = new TableDescriptor(table);
        handler(descriptor);
        // Cells are grouped into rows only now, because ColumnSpan is set after Cell() returns.
        table.Header = TableElement.ToRows(descriptor.HeaderCells, table.Columns.Count);
        table.Body = TableElement.ToRows(descriptor.BodyCells, table.Columns.Count);
    }

    public static TextBlockDescriptor Text(this IContainer container, string? text)
    {
        var span = new TextSpan(_ => text ?? "");
        Set(container, new TextElement()).Spans.Add(span);
        return new TextBlockDescriptor(span);
    }

    public static void Text(this IContainer container, Action<TextDescriptor> handler) => handler(new TextDescriptor(Set(container, new TextElement())));

    public static LineDescriptor LineHorizontal(this IContainer container, float thickness) => new(Set(container, new LineElement(thickness)));

    /// <summary>
    /// A second element set on the same container replaces the first here, whereas QuestPDF throws
    /// when a single-child container is given another child.
    /// </summary>
    private static T Set<T>(IContainer container, T element) where T : Element
    {
        ((Container)container).Child = element;
        return element;
    }
}
