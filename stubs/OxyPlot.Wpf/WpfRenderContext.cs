// Stand-in for OxyPlot.Wpf (not served): the render context that turns OxyPlot.Core drawing calls into WPF drawing.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace OxyPlot.Wpf
{
    public class WpfRenderContext : RenderContextBase
    {
        private readonly DrawingContext dc;
        private int clips;

        public WpfRenderContext(DrawingContext dc)
        {
            this.dc = dc;
            RendersToScreen = true;
        }

        public override int ClipCount => clips;

        private static Brush ToBrush(OxyColor c) =>
            c.IsInvisible() ? null : new SolidColorBrush(Color.FromArgb(c.A, c.R, c.G, c.B));

        private static Pen ToPen(OxyColor c, double thickness, double[] dashArray, LineJoin lineJoin)
        {
            if (c.IsInvisible() || thickness <= 0) return null;
            var pen = new Pen(ToBrush(c), thickness);
            if (dashArray != null && dashArray.Length > 0) pen.DashStyle = new DashStyle(dashArray.Select(d => d / thickness), 0);
            pen.LineJoin = lineJoin == LineJoin.Round ? PenLineJoin.Round : lineJoin == LineJoin.Bevel ? PenLineJoin.Bevel : PenLineJoin.Miter;
            return pen;
        }

        private static StreamGeometry Geometry(IList<ScreenPoint> points, bool closed, bool filled)
        {
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                ctx.BeginFigure(new Point(points[0].X, points[0].Y), filled, closed);
                ctx.PolyLineTo(points.Skip(1).Select(p => new Point(p.X, p.Y)).ToList(), true, false);
            }
            g.Freeze();
            return g;
        }

        public override void DrawLine(IList<ScreenPoint> points, OxyColor stroke, double thickness, EdgeRenderingMode edgeRenderingMode, double[] dashArray, LineJoin lineJoin)
        {
            var pen = ToPen(stroke, thickness, dashArray, lineJoin);
            if (pen == null || points == null || points.Count < 2) return;
            dc.DrawGeometry(null, pen, Geometry(points, false, false));
        }

        public override void DrawPolygon(IList<ScreenPoint> points, OxyColor fill, OxyColor stroke, double thickness, EdgeRenderingMode edgeRenderingMode, double[] dashArray, LineJoin lineJoin)
        {
            if (points == null || points.Count < 2) return;
            dc.DrawGeometry(ToBrush(fill), ToPen(stroke, thickness, dashArray, lineJoin), Geometry(points, true, true));
        }

        private static FormattedText Text(string text, OxyColor fill, string fontFamily, double fontSize, double fontWeight) =>
            new FormattedText(text ?? "", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(new FontFamily(fontFamily ?? "Segoe UI"), FontStyles.Normal,
                    FontWeight.FromOpenTypeWeight((int)System.Math.Max(1, System.Math.Min(999, fontWeight))), FontStretches.Normal),
                fontSize > 0 ? fontSize : 12, ToBrush(fill) ?? Brushes.Black, 1.0);

        /// <summary>
        /// maxSize is ignored, so text is never clipped to it, whereas the OxyPlot DrawText
        /// contract clips text to maxSize when one is given.
        /// </summary>
        public override void DrawText(ScreenPoint p, string text, OxyColor fill, string fontFamily, double fontSize, double fontWeight, double rotation, HorizontalAlignment halign, VerticalAlignment valign, OxySize? maxSize)
        {
            if (string.IsNullOrEmpty(text)) return;
            var ft = Text(text, fill, fontFamily, fontSize, fontWeight);
            double dx = halign == HorizontalAlignment.Center ? -ft.Width / 2 : halign == HorizontalAlignment.Right ? -ft.Width : 0;
            double dy = valign == VerticalAlignment.Middle ? -ft.Height / 2 : valign == VerticalAlignment.Bottom ? -ft.Height : 0;
            dc.PushTransform(new TranslateTransform(p.X, p.Y));
            dc.PushTransform(new RotateTransform(rotation));
            dc.DrawText(ft, new Point(dx, dy));
            dc.Pop();
            dc.Pop();
        }

        public override OxySize MeasureText(string text, string fontFamily, double fontSize, double fontWeight)
        {
            if (string.IsNullOrEmpty(text)) return OxySize.Empty;
            var ft = Text(text, OxyColors.Black, fontFamily, fontSize, fontWeight);
            return new OxySize(ft.Width, ft.Height);
        }

        public override void PushClip(OxyRect clippingRectangle)
        {
            dc.PushClip(new RectangleGeometry(new Rect(clippingRectangle.Left, clippingRectangle.Top, clippingRectangle.Width, clippingRectangle.Height)));
            clips++;
        }

        public override void PopClip()
        {
            if (clips == 0) return;
            dc.Pop();
            clips--;
        }
    }
}
