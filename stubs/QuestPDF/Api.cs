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
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community, Professional, Enterprise }

    public enum Unit { Point, Centimetre, Millimetre, Inch, Meter, Feet, Mil }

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
        public string Keywords { get; set; }
        public string Creator { get; set; }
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
                case Unit.Inch: return value * 72f;
                case Unit.Meter: return value * 7200f / 2.54f;
                case Unit.Feet: return value * 72f * 12f;
                case Unit.Mil: return value * 72f / 1000f;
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
        public PageSize Landscape() => new PageSize(Math.Max(Width, Height), Math.Min(Width, Height));
        public PageSize Portrait() => new PageSize(Math.Min(Width, Height), Math.Max(Width, Height));
    }

    public static class PageSizes
    {
        public static PageSize A3 => new PageSize(297, 420, Unit.Millimetre);
        public static PageSize A4 => new PageSize(210, 297, Unit.Millimetre);
        public static PageSize A5 => new PageSize(148, 210, Unit.Millimetre);
        public static PageSize Letter => new PageSize(8.5f, 11f, Unit.Inch);
    }

    /// <summary>Colours as #RRGGBB text, as the fluent members take them.</summary>
    public static class Colors
    {
        public const string White = "#FFFFFF";
        public const string Black = "#000000";
        public const string Transparent = "#00FFFFFF";

        public static class Grey
        {
            public const string Lighten3 = "#E0E0E0";
            public const string Medium = "#9E9E9E";
            public const string Darken2 = "#616161";
        }

        public static class DeepSkyBlue
        {
            public const string Lighten3 = "#80DFFF";
            public const string Medium = "#00A5E0";
            public const string Darken2 = "#0077A8";
        }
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
            System.IO.File.WriteAllBytes(filePath, GeneratePdf());
        }

        public void GeneratePdf(System.IO.Stream stream)
        {
            var bytes = GeneratePdf();
            stream.Write(bytes, 0, bytes.Length);
        }

        public byte[] GeneratePdf()
        {
            var container = new DocumentContainer();
            handler(container);
            return Renderer.Render(container.Pages, metadata);
        }
    }

    public class PageDescriptor
    {
        internal readonly PageModel Model = new PageModel();

        public void Size(PageSize pageSize) { Model.Width = pageSize.Width; Model.Height = pageSize.Height; }
        public void Size(float width, float height, Unit unit = Unit.Point) { Model.Width = width.ToPoints(unit); Model.Height = height.ToPoints(unit); }
        public void Margin(float value, Unit unit = Unit.Point) { MarginVertical(value, unit); MarginHorizontal(value, unit); }
        public void MarginVertical(float value, Unit unit = Unit.Point) { MarginTop(value, unit); MarginBottom(value, unit); }
        public void MarginHorizontal(float value, Unit unit = Unit.Point) { MarginLeft(value, unit); MarginRight(value, unit); }
        public void MarginLeft(float value, Unit unit = Unit.Point) => Model.Left = value.ToPoints(unit);
        public void MarginRight(float value, Unit unit = Unit.Point) => Model.Right = value.ToPoints(unit);
        public void MarginTop(float value, Unit unit = Unit.Point) => Model.Top = value.ToPoints(unit);
        public void MarginBottom(float value, Unit unit = Unit.Point) => Model.Bottom = value.ToPoints(unit);
        public void PageColor(string color) => Model.Color = color;
        public void DefaultTextStyle(TextStyle style) => Model.Style = style.Over(Model.Style);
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

    public class RowDescriptor
    {
        internal readonly RowElement Row = new RowElement();
        public void Spacing(float value, Unit unit = Unit.Point) => Row.Spacing = value.ToPoints(unit);
        public IContainer ConstantItem(float size, Unit unit = Unit.Point) => Row.Add(size.ToPoints(unit), 0);
        public IContainer RelativeItem(float size = 1) => Row.Add(0, size);
        public IContainer AutoItem() => Row.Add(-1, 0);
    }

    public class TableColumnsDefinitionDescriptor
    {
        internal readonly List<(float constant, float relative)> Columns = new List<(float, float)>();
        public void ConstantColumn(float width, Unit unit = Unit.Point) => Columns.Add((width.ToPoints(unit), 0));
        public void RelativeColumn(float width = 1) => Columns.Add((0, width));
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

    public static class TableCellExtensions
    {
        public static ITableCellContainer ColumnSpan(this ITableCellContainer cell, uint value) { ((TableCell)cell).ColumnSpan = (int)Math.Max(1, value); return cell; }
        public static ITableCellContainer RowSpan(this ITableCellContainer cell, uint value) { ((TableCell)cell).RowSpan = (int)Math.Max(1, value); return cell; }
    }

    /// <summary>A run of text (or a page number) whose style the fluent calls change.</summary>
    public class TextSpanDescriptor
    {
        internal readonly TextRun Run;
        internal TextSpanDescriptor(TextRun run) { Run = run; }
        public TextSpanDescriptor Style(TextStyle style) { Run.Style = style.Over(Run.Style); return this; }
        public TextSpanDescriptor FontSize(float value) { Run.Style = Run.Style.With(s => s.Size = value); return this; }
        public TextSpanDescriptor FontColor(string color) { Run.Style = Run.Style.With(s => s.Color = color); return this; }
        public TextSpanDescriptor FontFamily(string family) { Run.Style = Run.Style.With(s => s.Family = family); return this; }
        public TextSpanDescriptor Bold() { Run.Style = Run.Style.With(s => s.Weight = 700); return this; }
        public TextSpanDescriptor SemiBold() { Run.Style = Run.Style.With(s => s.Weight = 600); return this; }
        public TextSpanDescriptor NormalWeight() { Run.Style = Run.Style.With(s => s.Weight = 400); return this; }
        public TextSpanDescriptor Italic(bool value = true) { Run.Style = Run.Style.With(s => s.Italic = value); return this; }
    }

    public class TextDescriptor
    {
        internal readonly TextElement Text = new TextElement();
        public void AlignLeft() => Text.Align = 0;
        public void AlignCenter() => Text.Align = 1;
        public void AlignRight() => Text.Align = 2;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Text.Style = style(TextStyle.Default);
        public TextSpanDescriptor Span(string text) => new TextSpanDescriptor(Text.Add(text ?? "", TextRunKind.Plain));
        public TextSpanDescriptor Line(string text) => Span((text ?? "") + "\n");
        public TextSpanDescriptor CurrentPageNumber() => new TextSpanDescriptor(Text.Add("", TextRunKind.PageNumber));
        public TextSpanDescriptor TotalPages() => new TextSpanDescriptor(Text.Add("", TextRunKind.TotalPages));
    }

    public class ImageDescriptor
    {
        internal readonly ImageElement Image;
        internal ImageDescriptor(ImageElement image) { Image = image; }
        public ImageDescriptor FitWidth() { Image.Scaling = ImageScaling.FitWidth; return this; }
        public ImageDescriptor FitHeight() { Image.Scaling = ImageScaling.FitHeight; return this; }
        public ImageDescriptor FitArea() { Image.Scaling = ImageScaling.FitArea; return this; }
    }

    public static class TextStyleExtensions
    {
        public static TextStyle FontSize(this TextStyle style, float value) => style.With(s => s.Size = value);
        public static TextStyle FontColor(this TextStyle style, string color) => style.With(s => s.Color = color);
        public static TextStyle FontFamily(this TextStyle style, string family) => style.With(s => s.Family = family);
        public static TextStyle Bold(this TextStyle style) => style.With(s => s.Weight = 700);
        public static TextStyle SemiBold(this TextStyle style) => style.With(s => s.Weight = 600);
        public static TextStyle Italic(this TextStyle style, bool value = true) => style.With(s => s.Italic = value);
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
        public static IContainer PaddingLeft(this IContainer c, float value, Unit unit = Unit.Point) => Wrap(c, new PaddingElement(value.ToPoints(unit), 0, 0, 0));
        public static IContainer PaddingTop(this IContainer c, float value, Unit unit = Unit.Point) => Wrap(c, new PaddingElement(0, value.ToPoints(unit), 0, 0));
        public static IContainer PaddingRight(this IContainer c, float value, Unit unit = Unit.Point) => Wrap(c, new PaddingElement(0, 0, value.ToPoints(unit), 0));
        public static IContainer PaddingBottom(this IContainer c, float value, Unit unit = Unit.Point) => Wrap(c, new PaddingElement(0, 0, 0, value.ToPoints(unit)));

        public static IContainer Border(this IContainer c, float value) => Wrap(c, new BorderElement(value, value, value, value));
        public static IContainer BorderLeft(this IContainer c, float value) => Wrap(c, new BorderElement(value, 0, 0, 0));
        public static IContainer BorderTop(this IContainer c, float value) => Wrap(c, new BorderElement(0, value, 0, 0));
        public static IContainer BorderRight(this IContainer c, float value) => Wrap(c, new BorderElement(0, 0, value, 0));
        public static IContainer BorderBottom(this IContainer c, float value) => Wrap(c, new BorderElement(0, 0, 0, value));
        public static IContainer Background(this IContainer c, string color) => Wrap(c, new BackgroundElement(color));

        public static IContainer AlignLeft(this IContainer c) => Wrap(c, new AlignElement(0, null));
        public static IContainer AlignCenter(this IContainer c) => Wrap(c, new AlignElement(1, null));
        public static IContainer AlignRight(this IContainer c) => Wrap(c, new AlignElement(2, null));
        public static IContainer AlignTop(this IContainer c) => Wrap(c, new AlignElement(null, 0));
        public static IContainer AlignMiddle(this IContainer c) => Wrap(c, new AlignElement(null, 1));
        public static IContainer AlignBottom(this IContainer c) => Wrap(c, new AlignElement(null, 2));

        public static IContainer Width(this IContainer c, float value, Unit unit = Unit.Point) => Wrap(c, new SizeElement(value.ToPoints(unit), null));
        public static IContainer Height(this IContainer c, float value, Unit unit = Unit.Point) => Wrap(c, new SizeElement(null, value.ToPoints(unit)));
        public static IContainer AspectRatio(this IContainer c, float ratio) => Wrap(c, new AspectRatioElement(ratio));
        public static IContainer Extend(this IContainer c) => Wrap(c, new ExtendElement());
        public static IContainer ShowOnce(this IContainer c) => Wrap(c, new ShowOnceElement());
        public static IContainer ScaleToFit(this IContainer c) => Wrap(c, new ScaleToFitElement());

        public static void Element(this IContainer c, Action<IContainer> handler) => handler(c);

        public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
        {
            var d = new ColumnDescriptor();
            handler(d);
            ((Slot)c).Set(d.Column);
        }

        public static void Row(this IContainer c, Action<RowDescriptor> handler)
        {
            var d = new RowDescriptor();
            handler(d);
            ((Slot)c).Set(d.Row);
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

        public static ImageDescriptor Image(this IContainer c, byte[] imageData) => SetImage(c, new ImageElement(() => new System.IO.MemoryStream(imageData)));
        public static ImageDescriptor Image(this IContainer c, string filePath) => SetImage(c, new ImageElement(() => System.IO.File.OpenRead(filePath)));

        private static ImageDescriptor SetImage(IContainer c, ImageElement image)
        {
            ((Slot)c).Set(image);
            return new ImageDescriptor(image);
        }

        /// <summary>SVG text drawn into the space the element gets.</summary>
        public static void Svg(this IContainer c, string svg) => ((Slot)c).Set(new SvgElement(size => svg));

        /// <summary>SVG text made for the size the layout grants, asked for when the page is drawn.</summary>
        public static void Svg(this IContainer c, Func<Size, string> svg) => ((Slot)c).Set(new SvgElement(svg));
    }
}
