// Replacement for the QuestPDF package (not served here): the element tree the fluent calls build, its
// layout into pages (column items and table rows flow onto new pages, Extend takes the rest of a page,
// header/footer on every page) and its drawing with PDFsharp 6.2.4, including the SVG that ScottPlot
// writes (paths, rects, lines, text, clip rects, transforms). Written for this program, not the package's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements
{
    internal class Ctx
    {
        internal XGraphics G;
        internal int Page;
        internal int Total;
        internal TextStyle Style;
    }

    internal abstract class Element
    {
        internal virtual float Measure(Ctx c, float w) => 0;
        internal virtual float NaturalWidth(Ctx c, float w) => w;
        internal virtual void Draw(Ctx c, float x, float y, float w, float h) { }
        internal virtual bool Extends => false;
    }

    internal class Slot : Element, IContainer
    {
        internal Element Child;
        /// <summary>
        /// A second call replaces the element already held, with no error. In QuestPDF, giving a
        /// container that already holds an element another one throws.
        /// </summary>
        internal void Set(Element e) { Child = e; }
        internal override float Measure(Ctx c, float w) => Child?.Measure(c, w) ?? 0;
        internal override float NaturalWidth(Ctx c, float w) => Child?.NaturalWidth(c, w) ?? 0;
        internal override void Draw(Ctx c, float x, float y, float w, float h) => Child?.Draw(c, x, y, w, h);
        internal override bool Extends => Child?.Extends ?? false;
    }

    internal class TableCell : Slot, ITableCellContainer { }

    internal abstract class Decorator : Element
    {
        internal readonly Slot Inner = new Slot();
        internal override float Measure(Ctx c, float w) => Inner.Measure(c, w);
        internal override float NaturalWidth(Ctx c, float w) => Inner.NaturalWidth(c, w);
        internal override void Draw(Ctx c, float x, float y, float w, float h) => Inner.Draw(c, x, y, w, h);
        internal override bool Extends => Inner.Extends;
    }

    internal class PaddingElement : Decorator
    {
        internal readonly float L, T, R, B;
        internal PaddingElement(float l, float t, float r, float b) { L = l; T = t; R = r; B = b; }
        internal override float Measure(Ctx c, float w) => Inner.Measure(c, Math.Max(0, w - L - R)) + T + B;
        internal override float NaturalWidth(Ctx c, float w) => Inner.NaturalWidth(c, Math.Max(0, w - L - R)) + L + R;
        internal override void Draw(Ctx c, float x, float y, float w, float h) => Inner.Draw(c, x + L, y + T, Math.Max(0, w - L - R), Math.Max(0, h - T - B));
    }

    internal class BorderElement : Decorator
    {
        private readonly float t, b;
        internal BorderElement(float t, float b) { this.t = t; this.b = b; }
        internal override void Draw(Ctx c, float x, float y, float w, float h)
        {
            Inner.Draw(c, x, y, w, h);
            if (t > 0) c.G.DrawLine(new XPen(XColors.Black, t), x, y, x + w, y);
            if (b > 0) c.G.DrawLine(new XPen(XColors.Black, b), x, y + h, x + w, y + h);
        }
    }

    internal class AlignElement : Decorator
    {
        private readonly int horizontal;
        internal AlignElement(int horizontal) { this.horizontal = horizontal; }
        internal override void Draw(Ctx c, float x, float y, float w, float h)
        {
            float cw = Math.Min(w, Inner.NaturalWidth(c, w));
            Inner.Draw(c, x + (w - cw) * horizontal / 2f, y, cw, h);
        }
    }

    internal class HeightElement : Decorator
    {
        private readonly float height;
        internal HeightElement(float height) { this.height = height; }
        internal override float Measure(Ctx c, float w) => height;
        internal override void Draw(Ctx c, float x, float y, float w, float h) => Inner.Draw(c, x, y, w, height);
    }

    internal class ExtendElement : Decorator
    {
        internal override bool Extends => true;
    }

    internal class ShowOnceElement : Decorator
    {
        /// <summary>
        /// Content is measured and drawn only while the context's page is 0 or 1, so a ShowOnce
        /// inside content that lands on a later page never appears. QuestPDF's ShowOnce shows the
        /// content on whichever page it is first laid out.
        /// </summary>
        internal override float Measure(Ctx c, float w) => c.Page <= 1 ? Inner.Measure(c, w) : 0;
        internal override void Draw(Ctx c, float x, float y, float w, float h) { if (c.Page <= 1) Inner.Draw(c, x, y, w, h); }
    }

    internal class ColumnElement : Element
    {
        internal readonly List<Slot> Items = new List<Slot>();
        internal float Spacing;
        internal override float Measure(Ctx c, float w) => Items.Sum(i => i.Measure(c, w)) + Spacing * Math.Max(0, Items.Count - 1);
        internal override void Draw(Ctx c, float x, float y, float w, float h)
        {
            float top = y;
            foreach (var item in Items)
            {
                float ih = item.Extends ? Math.Max(item.Measure(c, w), top + h - y) : item.Measure(c, w);
                item.Draw(c, x, y, w, ih);
                y += ih + Spacing;
            }
        }
    }

    /// <summary>Cells placed left to right into the columns, a new row when a row is full.</summary>
    internal class TableElement : Element
    {
        internal readonly List<float> Columns = new List<float>();
        internal readonly List<TableCell> HeaderCells = new List<TableCell>();
        internal readonly List<TableCell> Cells = new List<TableCell>();

        internal class Grid
        {
            internal float[] X, W;
            internal readonly List<float> Rows = new List<float>();
            internal readonly List<(TableCell cell, int row, int col)> Placed = new List<(TableCell, int, int)>();
            internal float Height(int from, int to) { float s = 0; for (int i = from; i < to; i++) s += Rows[i]; return s; }
        }

        internal Grid Layout(Ctx c, float w, List<TableCell> cells)
        {
            var g = new Grid();
            int n = Math.Max(1, Columns.Count);
            g.W = Columns.Count == 0 ? new[] { w } : Columns.ToArray();
            float weights = -g.W.Where(v => v < 0).Sum(), rest = Math.Max(0, w - g.W.Where(v => v > 0).Sum());
            for (int i = 0; i < n; i++) if (g.W[i] < 0) g.W[i] = -g.W[i] / weights * rest;
            g.X = new float[n];
            for (int i = 1; i < n; i++) g.X[i] = g.X[i - 1] + g.W[i - 1];
            for (int i = 0; i < cells.Count; i++)
            {
                int row = i / n, col = i % n;
                if (row == g.Rows.Count) g.Rows.Add(0);
                g.Placed.Add((cells[i], row, col));
                g.Rows[row] = Math.Max(g.Rows[row], cells[i].Measure(c, g.W[col]));
            }
            return g;
        }

        /// <summary>The rows one by one as they go onto pages; an empty body gives one empty group, so the header is drawn.</summary>
        internal static List<(int from, int to)> Groups(Grid g) =>
            g.Rows.Count == 0 ? new List<(int, int)> { (0, 0) } : Enumerable.Range(0, g.Rows.Count).Select(r => (r, r + 1)).ToList();

        internal static void DrawRows(Ctx c, Grid g, int from, int to, float x, float y)
        {
            foreach (var (cell, r, k) in g.Placed)
            {
                if (r < from || r >= to) continue;
                cell.Draw(c, x + g.X[k], y + g.Height(from, r), g.W[k], g.Rows[r]);
            }
        }

        internal override float Measure(Ctx c, float w) => Layout(c, w, HeaderCells).Rows.Sum() + Layout(c, w, Cells).Rows.Sum();

        internal override void Draw(Ctx c, float x, float y, float w, float h)
        {
            var head = Layout(c, w, HeaderCells);
            DrawRows(c, head, 0, head.Rows.Count, x, y);
            var body = Layout(c, w, Cells);
            DrawRows(c, body, 0, body.Rows.Count, x, y + head.Rows.Sum());
        }
    }

    internal enum TextRunKind { Plain, PageNumber, TotalPages }

    internal class TextRun
    {
        internal string Text;
        internal TextRunKind Kind;
        internal TextStyle Style = new TextStyle();
    }

    internal class TextElement : Element
    {
        internal readonly List<TextRun> Runs = new List<TextRun>();

        internal TextRun Add(string text, TextRunKind kind)
        {
            var run = new TextRun { Text = text, Kind = kind };
            Runs.Add(run);
            return run;
        }

        private class Piece { internal string Text; internal XFont Font; internal XColor Color; internal float X, W; }
        private class Line { internal readonly List<Piece> Pieces = new List<Piece>(); internal float W, H; }

        private List<Line> Lines(Ctx c, float width)
        {
            var lines = new List<Line> { new Line() };
            foreach (var run in Runs)
            {
                var style = run.Style.Over(c.Style);
                var font = Fonts.Font(style);
                var color = Paint.Color(style.Color ?? "#000000");
                float lineH = (style.Size ?? 12) * 1.2f;
                string text = run.Kind == TextRunKind.PageNumber ? c.Page.ToString() : run.Kind == TextRunKind.TotalPages ? c.Total.ToString() : run.Text;
                text = text.Replace("\r", "").Replace("\t", "    ");
                var paragraphs = text.Split('\n');
                for (int p = 0; p < paragraphs.Length; p++)
                {
                    if (p > 0) lines.Add(new Line());
                    var line = lines[lines.Count - 1];
                    line.H = Math.Max(line.H, lineH);
                    foreach (var word in SplitKeepSpaces(paragraphs[p]))
                    {
                        float ww = (float)c.G.MeasureString(word, font).Width;
                        if (line.W + ww > width + 0.01f && line.Pieces.Count > 0 && word.Trim().Length > 0)
                        {
                            line = new Line { H = lineH };
                            lines.Add(line);
                        }
                        if (line.Pieces.Count == 0 && word.Trim().Length == 0) continue;
                        line.Pieces.Add(new Piece { Text = word, Font = font, Color = color, X = line.W, W = ww });
                        line.W += ww;
                    }
                }
            }
            return lines;
        }

        private static IEnumerable<string> SplitKeepSpaces(string s)
        {
            int start = 0;
            for (int i = 1; i <= s.Length; i++)
                if (i == s.Length || (s[i] == ' ' && s[i - 1] != ' '))
                {
                    if (i > start) yield return s.Substring(start, i - start);
                    start = i;
                }
        }

        internal override float Measure(Ctx c, float w) => Lines(c, w).Sum(l => l.H);
        internal override float NaturalWidth(Ctx c, float w) => Math.Min(w, Lines(c, w).Max(l => l.W) + 0.5f);

        internal override void Draw(Ctx c, float x, float y, float w, float h)
        {
            foreach (var line in Lines(c, w))
            {
                foreach (var piece in line.Pieces)
                    c.G.DrawString(piece.Text, piece.Font, new XSolidBrush(piece.Color), x + piece.X, y + line.H * 0.1f, XStringFormats.TopLeft);
                y += line.H;
            }
        }
    }

    internal class SvgElement : Element
    {
        private readonly Func<Size, string> svg;
        internal SvgElement(Func<Size, string> svg) { this.svg = svg; }
        internal override float Measure(Ctx c, float w) => w / 2;
        internal override void Draw(Ctx c, float x, float y, float w, float h) => Svg.Draw(c.G, svg(new Size(w, h)), x, y, w, h);
    }

    internal class PageModel
    {
        internal float Width = 595.28f, Height = 841.89f, Left, Right, Top, Bottom;
        internal string Color;
        internal TextStyle Style = new TextStyle { Size = 12, Color = "#000000", Family = "Arial", Weight = 400, Italic = false };
        internal readonly Slot Header = new Slot(), Content = new Slot(), Footer = new Slot();
    }

    internal class DocumentContainer : IDocumentContainer
    {
        internal readonly List<PageModel> Pages = new List<PageModel>();
    }

    internal static class Renderer
    {
        private class OutPage
        {
            internal PageModel Model;
            internal readonly List<Action<Ctx>> Draws = new List<Action<Ctx>>();
        }

        internal static byte[] Render(List<PageModel> models, DocumentMetadata metadata)
        {
            Fonts.Install();
            var measureDoc = new PdfDocument();
            var measure = new Ctx { G = XGraphics.FromPdfPage(measureDoc.AddPage()), Total = 99 };
            var pages = new List<OutPage>();
            foreach (var model in models) Paginate(model, measure, pages);

            var doc = new PdfDocument();
            doc.Info.Title = metadata.Title ?? "";
            doc.Info.Subject = metadata.Subject ?? "";
            doc.Info.Author = metadata.Author ?? "";
            for (int i = 0; i < pages.Count; i++)
            {
                var m = pages[i].Model;
                var page = doc.AddPage();
                page.Width = XUnit.FromPoint(m.Width);
                page.Height = XUnit.FromPoint(m.Height);
                using (var g = XGraphics.FromPdfPage(page))
                {
                    var c = new Ctx { G = g, Page = i + 1, Total = pages.Count, Style = m.Style };
                    if (m.Color != null) g.DrawRectangle(new XSolidBrush(Paint.Color(m.Color)), 0, 0, m.Width, m.Height);
                    float w = m.Width - m.Left - m.Right;
                    float hh = m.Header.Measure(c, w), fh = m.Footer.Measure(c, w);
                    m.Header.Draw(c, m.Left, m.Top, w, hh);
                    m.Footer.Draw(c, m.Left, m.Height - m.Bottom - fh, w, fh);
                    foreach (var draw in pages[i].Draws) draw(c);
                }
            }
            if (doc.PageCount == 0) doc.AddPage();
            using (var ms = new MemoryStream())
            {
                doc.Save(ms, false);
                return ms.ToArray();
            }
        }

        /// <summary>Lays the content out over as many pages as it needs.</summary>
        private static void Paginate(PageModel m, Ctx c, List<OutPage> pages)
        {
            c.Style = m.Style;
            // paddings around the content hold on every page; a column in them flows item by item
            float il = 0, it = 0, ir = 0, ib = 0, spacing = 0;
            Element e = m.Content;
            while (e is Slot || e is PaddingElement)
            {
                if (e is PaddingElement p) { il += p.L; it += p.T; ir += p.R; ib += p.B; e = p.Inner; }
                else e = ((Slot)e).Child;
            }
            var blocks = new List<Slot>();
            if (e is ColumnElement col) { blocks.AddRange(col.Items); spacing = col.Spacing; }
            else { var s = new Slot(); s.Set(e); blocks.Add(s); }

            OutPage page = null;
            float x = 0, w = 0, y = 0, bottom = 0;
            bool empty = true;
            void NewPage()
            {
                page = new OutPage { Model = m };
                pages.Add(page);
                c.Page = pages.Count;
                float fullW = m.Width - m.Left - m.Right;
                x = m.Left + il;
                w = fullW - il - ir;
                y = m.Top + m.Header.Measure(c, fullW) + it;
                bottom = m.Height - m.Bottom - m.Footer.Measure(c, fullW) - ib;
                empty = true;
            }
            NewPage();

            foreach (var block in blocks)
            {
                float gap = empty ? 0 : spacing;
                if (Unwrap(block) is TableElement table)
                {
                    var head = table.Layout(c, w, table.HeaderCells);
                    var body = table.Layout(c, w, table.Cells);
                    float hh = head.Rows.Sum();
                    bool headerHere = false;
                    foreach (var (from, to) in TableElement.Groups(body))
                    {
                        float gh = body.Height(from, to);
                        float need = gh + (headerHere ? 0 : hh + gap);
                        if (y + need > bottom && !empty) { NewPage(); headerHere = false; gap = 0; }
                        if (!headerHere)
                        {
                            y += gap;
                            float hx = x, hy = y;
                            page.Draws.Add(cc => TableElement.DrawRows(cc, head, 0, head.Rows.Count, hx, hy));
                            y += hh;
                            headerHere = true;
                        }
                        float bx = x, by = y;
                        page.Draws.Add(cc => TableElement.DrawRows(cc, body, from, to, bx, by));
                        y += gh;
                        empty = false;
                    }
                    continue;
                }
                // A block that is not a table is measured whole and never split. A long text or a
                // nested column moves to the next page as one piece. QuestPDF splits text lines
                // and nested column items across pages.
                float h = block.Measure(c, w);
                // On a page that is still empty, a block taller than the free space is placed
                // anyway and runs past the bottom margin. QuestPDF throws a layout exception when
                // content cannot fit on any page.
                if (y + gap + h > bottom + 0.01f && !empty) { NewPage(); gap = 0; }
                y += gap;
                if (block.Extends) h = Math.Max(h, bottom - y);
                float dx = x, dy = y, dw = w, dh = h;
                page.Draws.Add(cc => block.Draw(cc, dx, dy, dw, dh));
                y += h;
                empty = false;
            }
        }

        private static Element Unwrap(Element e)
        {
            while (e is Slot s) e = s.Child;
            return e;
        }
    }

    internal static class Paint
    {
        internal static XColor Color(string text)
        {
            if (string.IsNullOrEmpty(text)) return XColors.Black;
            text = text.Trim();
            if (text.StartsWith("#"))
            {
                string h = text.Substring(1);
                if (h.Length == 3) h = string.Concat(h.Select(ch => new string(ch, 2)));
                uint v = uint.Parse(h, NumberStyles.HexNumber);
                if (h.Length == 6) v |= 0xFF000000;
                return XColor.FromArgb((int)(v >> 24), (int)((v >> 16) & 255), (int)((v >> 8) & 255), (int)(v & 255));
            }
            switch (text.ToLowerInvariant())
            {
                case "white": return XColors.White;
                case "red": return XColors.Red;
                case "green": return XColors.Green;
                case "blue": return XColors.Blue;
                case "gray": case "grey": return XColors.Gray;
                default: return XColors.Black;
            }
        }
    }

    /// <summary>Finds TrueType files for the families asked for: the system's font folder, then common
    /// Linux folders; Arial falls back to Liberation Sans or DejaVu Sans.</summary>
    internal class Fonts : IFontResolver
    {
        private static readonly object gate = new object();
        private static bool installed;
        private static readonly Dictionary<string, string> files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal static void Install()
        {
            lock (gate)
            {
                if (installed) return;
                installed = true;
                try { if (GlobalFontSettings.FontResolver == null) GlobalFontSettings.FontResolver = new Fonts(); }
                catch (InvalidOperationException) { }
            }
        }

        internal static XFont Font(TextStyle s)
        {
            bool bold = (s.Weight ?? 400) >= 600, italic = s.Italic ?? false;
            var style = bold && italic ? XFontStyleEx.BoldItalic : bold ? XFontStyleEx.Bold : italic ? XFontStyleEx.Italic : XFontStyleEx.Regular;
            return new XFont(s.Family ?? "Arial", s.Size ?? 12, style);
        }

        private static readonly string[][] candidates =
        {
            new[] { "arial.ttf", "arialbd.ttf", "ariali.ttf", "arialbi.ttf" },
            new[] { "LiberationSans-Regular.ttf", "LiberationSans-Bold.ttf", "LiberationSans-Italic.ttf", "LiberationSans-BoldItalic.ttf" },
            new[] { "DejaVuSans.ttf", "DejaVuSans-Bold.ttf", "DejaVuSans-Oblique.ttf", "DejaVuSans-BoldOblique.ttf" },
            new[] { "Lato-Regular.ttf", "Lato-Bold.ttf", "Lato-Italic.ttf", "Lato-BoldItalic.ttf" },
        };

        private static string Find(string name)
        {
            if (files.Count == 0)
            {
                var dirs = new[] { Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "/usr/share/fonts", "/usr/local/share/fonts",
                                   Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fonts") };
                foreach (var dir in dirs.Where(d => !string.IsNullOrEmpty(d) && Directory.Exists(d)))
                    foreach (var f in Directory.EnumerateFiles(dir, "*.ttf", SearchOption.AllDirectories))
                        if (!files.ContainsKey(Path.GetFileName(f))) files[Path.GetFileName(f)] = f;
            }
            return files.TryGetValue(name, out var path) ? path : null;
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            int want = (isBold ? 1 : 0) + (isItalic ? 2 : 0);
            foreach (var set in candidates)
            {
                if (Find(set[0]) == null) continue;
                if (Find(set[want]) != null) return new FontResolverInfo(set[want]);
                return new FontResolverInfo(set[0], isBold, isItalic);
            }
            var any = Find(files.Keys.FirstOrDefault() ?? "");
            if (any == null) throw new FileNotFoundException("No TrueType font found for " + familyName);
            return new FontResolverInfo(Path.GetFileName(any), isBold, isItalic);
        }

        public byte[] GetFont(string faceName) => File.ReadAllBytes(Find(faceName));
    }

    /// <summary>Draws the SVG subset ScottPlot writes: rect, line, polyline, polygon, circle, path
    /// (M L H V C Q Z), text, g with transform and clip-path to a rect.</summary>
    internal static class Svg
    {
        private static readonly CultureInfo inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Only the listed elements and path commands are drawn. Other commands in a path, such as
        /// arcs, consume their tokens without drawing, and gradients or patterns are ignored.
        /// QuestPDF renders the full SVG through Skia.
        /// </summary>
        internal static void Draw(XGraphics g, string svgText, float x, float y, float w, float h)
        {
            if (string.IsNullOrWhiteSpace(svgText)) return;
            var root = XDocument.Parse(svgText).Root;
            double sw = Num(root, "width", w), sh = Num(root, "height", h);
            var state = g.Save();
            g.IntersectClip(new XRect(x, y, w, h));
            g.TranslateTransform(x, y);
            g.ScaleTransform(w / sw, h / sh);
            var vb = Attr(root, "viewBox");
            if (vb != null)
            {
                var v = Numbers(vb);
                if (v.Length == 4 && v[2] > 0 && v[3] > 0) { g.ScaleTransform(sw / v[2], sh / v[3]); g.TranslateTransform(-v[0], -v[1]); }
            }
            var clips = root.Descendants().Where(d => d.Name.LocalName == "clipPath" && Attr(d, "id") != null)
                            .ToDictionary(d => Attr(d, "id"), d => d.Elements().FirstOrDefault(k => k.Name.LocalName == "rect"));
            Children(g, root, clips);
            g.Restore(state);
        }

        private static void Children(XGraphics g, XElement parent, Dictionary<string, XElement> clips)
        {
            foreach (var e in parent.Elements()) Node(g, e, clips);
        }

        private static void Node(XGraphics g, XElement e, Dictionary<string, XElement> clips)
        {
            string name = e.Name.LocalName;
            if (name == "clipPath" || name == "defs" || name == "title" || name == "desc") return;
            var state = g.Save();
            Transform(g, Attr(e, "transform"));
            var clip = Attr(e, "clip-path");
            if (clip != null && clip.StartsWith("url(#"))
            {
                string id = clip.Substring(5).TrimEnd(')');
                if (clips.TryGetValue(id, out var r) && r != null)
                    g.IntersectClip(new XRect(Num(r, "x", 0), Num(r, "y", 0), Num(r, "width", 0), Num(r, "height", 0)));
            }
            var pen = Pen(e);
            var brush = Brush(e, name == "text" || name == "rect" || name == "path" || name == "polygon" || name == "circle" || name == "ellipse");
            switch (name)
            {
                case "g":
                case "svg":
                    Children(g, e, clips);
                    break;
                case "rect":
                    var rect = new XRect(Num(e, "x", 0), Num(e, "y", 0), Num(e, "width", 0), Num(e, "height", 0));
                    if (brush != null) g.DrawRectangle(brush, rect);
                    if (pen != null) g.DrawRectangle(pen, rect);
                    break;
                case "line":
                    if (pen != null) g.DrawLine(pen, Num(e, "x1", 0), Num(e, "y1", 0), Num(e, "x2", 0), Num(e, "y2", 0));
                    break;
                case "polyline":
                case "polygon":
                    var pts = Numbers(Attr(e, "points") ?? "");
                    var poly = new XGraphicsPath();
                    for (int i = 2; i + 1 < pts.Length; i += 2) poly.AddLine(pts[i - 2], pts[i - 1], pts[i], pts[i + 1]);
                    if (name == "polygon") poly.CloseFigure();
                    Fill(g, pen, name == "polygon" ? brush : null, poly);
                    break;
                case "circle":
                case "ellipse":
                    double rx = name == "circle" ? Num(e, "r", 0) : Num(e, "rx", 0), ry = name == "circle" ? rx : Num(e, "ry", 0);
                    var ell = new XGraphicsPath();
                    ell.AddEllipse(Num(e, "cx", 0) - rx, Num(e, "cy", 0) - ry, 2 * rx, 2 * ry);
                    Fill(g, pen, brush, ell);
                    break;
                case "path":
                    foreach (var figure in PathData(Attr(e, "d") ?? "")) Fill(g, pen, brush, figure);
                    break;
                case "text":
                    string text = string.Concat(e.DescendantNodes().OfType<XText>().Select(t => t.Value)).Trim();
                    if (text.Length == 0 || brush == null) break;
                    var xs = Numbers(Attr(e, "x") ?? "0");
                    var ys = Numbers(Attr(e, "y") ?? "0");
                    var weight = Attr(e, "font-weight");
                    var style = new TextStyle { Size = (float)Num(e, "font-size", 12), Family = Attr(e, "font-family") ?? "Arial", Weight = weight == "bold" || (int.TryParse(weight, out var wt) && wt >= 600) ? 700 : 400 };
                    var font = Fonts.Font(style);
                    double tx = xs.Length > 0 ? xs[0] : 0, ty = ys.Length > 0 ? ys[0] : 0;
                    var anchor = Attr(e, "text-anchor");
                    double tw = g.MeasureString(text, font).Width;
                    if (anchor == "middle") tx -= tw / 2; else if (anchor == "end") tx -= tw;
                    g.DrawString(text, font, brush, tx, ty, XStringFormats.BaseLineLeft);
                    break;
            }
            g.Restore(state);
        }

        private static void Fill(XGraphics g, XPen pen, XBrush brush, XGraphicsPath path)
        {
            if (pen != null && brush != null) g.DrawPath(pen, brush, path);
            else if (pen != null) g.DrawPath(pen, path);
            else if (brush != null) g.DrawPath(brush, path);
        }

        private static XPen Pen(XElement e)
        {
            var stroke = Inherited(e, "stroke");
            if (stroke == null || stroke == "none") return null;
            var color = WithAlpha(Paint.Color(stroke), Inherited(e, "stroke-opacity"), Inherited(e, "opacity"));
            var pen = new XPen(color, double.TryParse(Inherited(e, "stroke-width"), NumberStyles.Float, inv, out var sw) ? sw : 1);
            var dash = Inherited(e, "stroke-dasharray");
            if (dash != null && dash != "none")
            {
                var d = Numbers(dash).Select(v => Math.Max(0.01, v / Math.Max(pen.Width, 0.01))).ToArray();
                if (d.Length > 1) pen.DashPattern = d;
            }
            return pen;
        }

        private static XBrush Brush(XElement e, bool blackByDefault)
        {
            var fill = Inherited(e, "fill");
            if (fill == "none" || (fill == null && !blackByDefault)) return null;
            return new XSolidBrush(WithAlpha(Paint.Color(fill ?? "#000000"), Inherited(e, "fill-opacity"), Inherited(e, "opacity")));
        }

        private static XColor WithAlpha(XColor c, params string[] opacities)
        {
            double a = c.A;
            foreach (var o in opacities)
                if (o != null && double.TryParse(o, NumberStyles.Float, inv, out var v)) a *= v;
            return XColor.FromArgb((int)Math.Round(a * 255), c.R, c.G, c.B);
        }

        private static string Inherited(XElement e, string name)
        {
            for (var k = e; k != null; k = k.Parent)
            {
                var v = Attr(k, name);
                if (v != null) return v;
                if (name.EndsWith("opacity")) return null;
            }
            return null;
        }

        private static void Transform(XGraphics g, string t)
        {
            if (string.IsNullOrEmpty(t)) return;
            foreach (var part in t.Split(')'))
            {
                int open = part.IndexOf('(');
                if (open < 0) continue;
                string op = part.Substring(0, open).Trim().TrimStart(',').Trim();
                var a = Numbers(part.Substring(open + 1));
                switch (op)
                {
                    case "translate": g.TranslateTransform(a[0], a.Length > 1 ? a[1] : 0); break;
                    case "scale": g.ScaleTransform(a[0], a.Length > 1 ? a[1] : a[0]); break;
                    case "rotate": g.RotateTransform(a[0]); break;
                    case "matrix": if (a.Length == 6) g.MultiplyTransform(new XMatrix(a[0], a[1], a[2], a[3], a[4], a[5])); break;
                }
            }
        }

        /// <summary>One path per figure (M starts one), so separate strokes are not joined.</summary>
        private static List<XGraphicsPath> PathData(string d)
        {
            var figures = new List<XGraphicsPath>();
            var path = new XGraphicsPath();
            var tokens = new List<string>();
            int i = 0;
            while (i < d.Length)
            {
                char ch = d[i];
                if (char.IsLetter(ch) && ch != 'e' && ch != 'E') { tokens.Add(ch.ToString()); i++; continue; }
                if (char.IsWhiteSpace(ch) || ch == ',') { i++; continue; }
                int start = i++;
                while (i < d.Length && (char.IsDigit(d[i]) || d[i] == '.' || d[i] == 'e' || d[i] == 'E' || ((d[i] == '-' || d[i] == '+') && (d[i - 1] == 'e' || d[i - 1] == 'E')))) i++;
                tokens.Add(d.Substring(start, i - start));
            }
            double cx = 0, cy = 0, sx = 0, sy = 0;
            char cmd = 'M';
            int k = 0;
            double N() => double.Parse(tokens[k++], inv);
            while (k < tokens.Count)
            {
                if (char.IsLetter(tokens[k][0])) cmd = tokens[k++][0];
                bool rel = char.IsLower(cmd);
                double ox = rel ? cx : 0, oy = rel ? cy : 0;
                switch (char.ToUpper(cmd))
                {
                    case 'M':
                        cx = ox + N(); cy = oy + N(); sx = cx; sy = cy;
                        path = new XGraphicsPath();
                        figures.Add(path);
                        cmd = rel ? 'l' : 'L';
                        break;
                    case 'L': { double nx = ox + N(), ny = oy + N(); path.AddLine(cx, cy, nx, ny); cx = nx; cy = ny; break; }
                    case 'H': { double nx = ox + N(); path.AddLine(cx, cy, nx, cy); cx = nx; break; }
                    case 'V': { double ny = oy + N(); path.AddLine(cx, cy, cx, ny); cy = ny; break; }
                    case 'C':
                        {
                            double x1 = ox + N(), y1 = oy + N(), x2 = ox + N(), y2 = oy + N(), nx = ox + N(), ny = oy + N();
                            path.AddBezier(cx, cy, x1, y1, x2, y2, nx, ny); cx = nx; cy = ny; break;
                        }
                    case 'Q':
                        {
                            double qx = ox + N(), qy = oy + N(), nx = ox + N(), ny = oy + N();
                            path.AddBezier(cx, cy, cx + 2.0 / 3 * (qx - cx), cy + 2.0 / 3 * (qy - cy), nx + 2.0 / 3 * (qx - nx), ny + 2.0 / 3 * (qy - ny), nx, ny);
                            cx = nx; cy = ny; break;
                        }
                    case 'Z':
                        path.CloseFigure(); cx = sx; cy = sy;
                        if (k < tokens.Count && !char.IsLetter(tokens[k][0])) k++;
                        break;
                    default: k++; break;
                }
            }
            return figures;
        }

        private static string Attr(XElement e, string name)
        {
            var a = e.Attribute(name);
            if (a != null) return a.Value;
            var style = e.Attribute("style")?.Value;
            if (style == null) return null;
            foreach (var decl in style.Split(';'))
            {
                int c = decl.IndexOf(':');
                if (c > 0 && decl.Substring(0, c).Trim() == name) return decl.Substring(c + 1).Trim();
            }
            return null;
        }

        private static double Num(XElement e, string name, double fallback)
        {
            var v = Numbers(Attr(e, name) ?? "");
            return v.Length > 0 ? v[0] : fallback;
        }

        private static double[] Numbers(string s) =>
            s.Replace("px", "").Replace("pt", "").Split(new[] { ' ', ',', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
             .Select(v => double.TryParse(v, NumberStyles.Float, inv, out var d) ? d : double.NaN).Where(d => !double.IsNaN(d)).ToArray();
    }
}
