// Stand-in for OxyPlot.Wpf (not served): the PlotView control, drawing an OxyPlot.Core PlotModel with WPF.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OxyPlot.Wpf
{
    /// <summary>
    /// Shows a <see cref="PlotModel"/>: the model lays itself out and renders through <see cref="WpfRenderContext"/>.
    /// </summary>
    public class PlotView : Control
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
            nameof(Model), typeof(PlotModel), typeof(PlotView),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public PlotModel Model
        {
            get => (PlotModel)GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }

        /// <summary>Redraws the plot; updateData re-reads the series' points first.</summary>
        public void InvalidatePlot(bool updateData = true)
        {
            if (Model != null) ((IPlotModel)Model).Update(updateData);
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
            if (Model == null || ActualWidth <= 0 || ActualHeight <= 0) return;
            ((IPlotModel)Model).Update(true);
            ((IPlotModel)Model).Render(new WpfRenderContext(dc), new OxyRect(0, 0, ActualWidth, ActualHeight));
        }
    }
}
