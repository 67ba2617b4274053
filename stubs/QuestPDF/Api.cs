// Replacement for the QuestPDF package (not served here): the fluent members the program calls, written from
// its callers. Each call adds an element to a tree (Render.cs) that is laid out into pages and drawn with
// PDFsharp 6.2.4 when the document is generated. Not the package's code; no licence gate.
using System;
using System.Collections.Generic;
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    public static class Settings
    {
        /// <summary>
        /// Nothing in this stub reads this value, so a document is generated whether or not it is
        /// set. The QuestPDF package throws when a document is generated without a licence type
        /// set.
        /// </summary>
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Professional }

    public enum Unit { Point, Centimetre, Millimetre }

    /// <summary>How an image takes its space; the program asks for the full width.</summary>
    public enum ImageScaling { FitWidth }

    public interface IContainer { }

    public interface IDocumentContainer { }

    public readonly struct Size
    {
        public Size(float width, float height) { Width = width; Height = height; }
        public float Width { get; }
        public float Height { get; }
    }

    public class DocumentMetadata
    {
        public string Title { get; set; }
        public string Subject { get; set; }
        public string Author { get; set; }
    }

    /// <summary>Font settings of a text run; each fluent call gives a new style.</summary>
    public class TextStyle
    {
        internal float? Size;
        internal string Color;
        internal string Family;
        internal int? Weight;
        internal bool? Italic;

        public static TextStyle Default => new TextStyle();

        internal TextStyle With(Action<TextStyle> change)
        {
            var s = (TextStyle)MemberwiseClone();
            change(s);
            return s;
        }

        /// <summary>This style with the unset parts taken from <paramref name="parent"/>.</summary>
        internal TextStyle Over(TextStyle parent)
        {
            if (parent == null) return this;
            return new TextStyle
            {
                Size = Size ?? parent.Size,
                Color = Color ?? parent.Color,
                Family = Family ?? parent.Family,
                Weight = Weight ?? parent.Weight,
                Italic = Italic ?? parent.Italic
            };
        }
    }

    internal static class Units
    {
        internal static float ToPoints(this float value, Unit unit)
        {
            switch (unit)
            {
                case Unit.Centimetre: return value * 72f / 2.54f;
                case Unit.Millimetre: return value * 72f / 25.4f;
                default: return value;
            }
        }
    }
}

namespace QuestPDF.Helpers
{
    public class PageSize
    {
        public PageSize(float width, float height, Unit unit = Unit.Point)
        {
            Width = width.ToPoints(unit);
            Height = height.ToPoints(unit);
        }
        public float Width { get; }
        public float Height { get; }
        public PageSize Portrait() => new PageSize(Math.Min(Width, Height), Math.Max(Width, Height));
    }

    public static class PageSizes
    {
        public static PageSize A4 => new PageSize(210, 297, Unit.Millimetre);
    }

    /// <summary>Colours as #RRGGBB text, as the fluent members take them.</summary>
    public static class Colors
    {
        public const string White = "#FFFFFF";
    }
}

namespace QuestPDF.Fluent
{
    public class Document
    {
        private readonly Action<IDocumentContainer> handler;
        private DocumentMetadata metadata = new DocumentMetadata();

        private Document(Action<IDocumentContainer> handler) { this.handler = handler; }

        /// <summary>Keeps the composition; it runs when the document is generated.</summary>
        public static Document Create(Action<IDocumentContainer> handler) => new Document(handler);

        public Document WithMetadata(DocumentMetadata metadata)
        {
            this.metadata = metadata ?? new DocumentMetadata();
            return this;
        }

        public void GeneratePdf(string filePath)
        {
            var container = new DocumentContainer();
            handler(container);
            System.IO.File.WriteAllBytes(filePath, Renderer.Render(container.Pages, metadata));
        }
    }

    public class PageDescriptor
    {
        internal readonly PageModel Model = new PageModel();

        public void Size(PageSize pageSize) { Model.Width = pageSize.Width; Model.Height = pageSize.Height; }
        public void Margin(float value, Unit unit = Unit.Point) { MarginTop(value, unit); MarginBottom(value, unit); MarginLeft(value, unit); MarginRight(value, unit); }
        public void MarginLeft(float value, Unit unit = Unit.Point) => Model.Left = value.ToPoints(unit);
        public void MarginRight(float value, Unit unit = Unit.Point) => Model.Right = value.ToPoints(unit);
        public void MarginTop(float value, Unit unit = Unit.Point) => Model.Top = value.ToPoints(unit);
        public void MarginBottom(float value, Unit unit = Unit.Point) => Model.Bottom = value.ToPoints(unit);
        public void PageColor(string color) => Model.Color = color;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Model.Style = style(TextStyle.Default).Over(Model.Style);
        public IContainer Header() => Model.Header;
        public IContainer Content() => Model.Content;
        public IContainer Footer() => Model.Footer;
    }

    public static class PageExtensions
    {
        public static void Page(this IDocumentContainer document, Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            ((DocumentContainer)document).Pages.Add(page.Model);
        }
    }

    public class ColumnDescriptor
    {
        internal readonly ColumnElement Column = new ColumnElement();
        public void Spacing(float value, Unit unit = Unit.Point) => Column.Spacing = value.ToPoints(unit);
        public IContainer Item()
        {
            var item = new Slot();
            Column.Items.Add(item);
            return item;
        }
    }

    public class TableColumnsDefinitionDescriptor
    {
        internal readonly List<float> Columns = new List<float>();
        public void ConstantColumn(float width, Unit unit = Unit.Point) => Columns.Add(width.ToPoints(unit));
        /// <summary>A share of the width the constant columns leave, kept as a negative weight until layout.</summary>
        public void RelativeColumn(float size = 1) => Columns.Add(-size);
    }

    public interface ITableCellContainer : IContainer { }

    public class TableCellDescriptor
    {
        private readonly List<TableCell> cells;
        internal TableCellDescriptor(List<TableCell> cells) { this.cells = cells; }
        public ITableCellContainer Cell()
        {
            var cell = new TableCell();
            cells.Add(cell);
            return cell;
        }
    }

    public class TableDescriptor
    {
        internal readonly TableElement Table = new TableElement();
        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler)
        {
            var d = new TableColumnsDefinitionDescriptor();
            handler(d);
            Table.Columns.AddRange(d.Columns);
        }
        public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Table.HeaderCells));
        public ITableCellContainer Cell() => new TableCellDescriptor(Table.Cells).Cell();
    }

    /// <summary>A run of text (or a page number) whose style the fluent calls change.</summary>
    public class TextSpanDescriptor
    {
        internal readonly TextRun Run;
        internal TextSpanDescriptor(TextRun run) { Run = run; }
        public TextSpanDescriptor FontSize(float value) { Run.Style = Run.Style.With(s => s.Size = value); return this; }
        public TextSpanDescriptor Bold() { Run.Style = Run.Style.With(s => s.Weight = 700); return this; }
    }

    public class TextDescriptor
    {
        internal readonly TextElement Text = new TextElement();
        public TextSpanDescriptor Span(string text) => new TextSpanDescriptor(Text.Add(text ?? "", TextRunKind.Plain));
        public TextSpanDescriptor CurrentPageNumber() => new TextSpanDescriptor(Text.Add("", TextRunKind.PageNumber));
        public TextSpanDescriptor TotalPages() => new TextSpanDescriptor(Text.Add("", TextRunKind.TotalPages));
    }

    public static class TextStyleExtensions
    {
        public static TextStyle FontSize(this TextStyle style, float value) => style.With(s => s.Size = value);
    }

    /// <summary>The container calls: each wraps the slot's content in one more element.</summary>
    public static class ContainerExtensions
    {
        private static IContainer Wrap(IContainer container, Decorator decorator)
        {
            ((Slot)container).Set(decorator);
            return decorator.Inner;
        }

        public static IContainer Padding(this IContainer c, float value, Unit unit = Unit.Point) { var v = value.ToPoints(unit); return Wrap(c, new PaddingElement(v, v, v, v)); }
        public static IContainer PaddingHorizontal(this IContainer c, float value, Unit unit = Unit.Point) { var v = value.ToPoints(unit); return Wrap(c, new PaddingElement(v, 0, v, 0)); }
        public static IContainer PaddingVertical(this IContainer c, float value, Unit unit = Unit.Point) { var v = value.ToPoints(unit); return Wrap(c, new PaddingElement(0, v, 0, v)); }
        public static IContainer PaddingTop(this IContainer c, float value, Unit unit = Unit.Point) => Wrap(c, new PaddingElement(0, value.ToPoints(unit), 0, 0));

        public static IContainer BorderTop(this IContainer c, float value) => Wrap(c, new BorderElement(value, 0));
        public static IContainer BorderBottom(this IContainer c, float value) => Wrap(c, new BorderElement(0, value));

        public static IContainer AlignCenter(this IContainer c) => Wrap(c, new AlignElement(1));
        public static IContainer AlignRight(this IContainer c) => Wrap(c, new AlignElement(2));

        public static IContainer Height(this IContainer c, float value, Unit unit = Unit.Point) => Wrap(c, new HeightElement(value.ToPoints(unit)));
        public static IContainer Extend(this IContainer c) => Wrap(c, new ExtendElement());
        public static IContainer ShowOnce(this IContainer c) => Wrap(c, new ShowOnceElement());

        public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
        {
            var d = new ColumnDescriptor();
            handler(d);
            ((Slot)c).Set(d.Column);
        }

        public static void Table(this IContainer c, Action<TableDescriptor> handler)
        {
            var d = new TableDescriptor();
            handler(d);
            ((Slot)c).Set(d.Table);
        }

        public static TextSpanDescriptor Text(this IContainer c, string text)
        {
            var d = new TextDescriptor();
            ((Slot)c).Set(d.Text);
            return d.Span(text);
        }

        public static void Text(this IContainer c, Action<TextDescriptor> handler)
        {
            var d = new TextDescriptor();
            handler(d);
            ((Slot)c).Set(d.Text);
        }

        /// <summary>An image the handler makes as SVG text for the size the layout grants, asked for when the page is drawn.</summary>
        public static void Image(this IContainer c, ImageScaling style, Func<Size, string> handler) => ((Slot)c).Set(new SvgElement(handler));
    }
}
