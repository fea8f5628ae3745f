// Stand-in for QuestPDF that draws with PDFsharp: settings, shared types and helpers.
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    public static class Settings
    {
        /// <summary>Must be set before a document is generated, as QuestPDF requires.</summary>
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType
    {
        Community,
    }

    /// <summary>A slot in the layout tree; the extension methods in QuestPDF.Fluent fill it.</summary>
    public interface IContainer;

    public interface ITableCellContainer : IContainer;

    public interface IDocumentContainer
    {
        void Page(Action<PageDescriptor> handler);
    }

    public interface IDocument
    {
        void GeneratePdf(string filePath);
    }

    /// <summary>A page size in points.</summary>
    public sealed record PageSize(float Width, float Height)
    {
        public PageSize Landscape() => new(Math.Max(Width, Height), Math.Min(Width, Height));
    }

    /// <summary>Text settings; unset values are inherited from the enclosing style.</summary>
    public sealed record TextStyle
    {
        internal static readonly TextStyle Empty = new();
        internal static readonly TextStyle Default = new() { Size = 12, IsBold = false, Color = "#000000" };

        internal float? Size { get; init; }
        internal bool? IsBold { get; init; }
        internal string? Color { get; init; }

        public TextStyle FontSize(float value) => this with { Size = value };

        public TextStyle Bold() => this with { IsBold = true };

        /// <summary>Drawn with the bold face: only a regular and a bold face are embedded.</summary>
        public TextStyle SemiBold() => this with { IsBold = true };

        public TextStyle FontColor(string color) => this with { Color = color };

        internal TextStyle Over(TextStyle parent) =>
            new() { Size = Size ?? parent.Size, IsBold = IsBold ?? parent.IsBold, Color = Color ?? parent.Color };
    }
}

namespace QuestPDF.Helpers
{
    public static class Colors
    {
        public static class Grey
        {
            public const string Darken1 = "#757575";
            public const string Lighten2 = "#EEEEEE";
        }
    }

    public static class PageSizes
    {
        public static readonly PageSize A4 = new(595.4f, 841.9f);
        public static readonly PageSize A5 = new(419.6f, 595.4f);
    }
}
