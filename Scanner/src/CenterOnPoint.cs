/*
 * Keeps a Canvas child centred on a chosen point. Setting the attached CenterPoint value positions
 * the element at once and hooks its SizeChanged event, so each later resize recomputes Canvas.Left
 * and Canvas.Top from the stored point and the new size.
 */
using System.Windows;
using System.Windows.Controls;

namespace Scanner
{
    public class CenterOnPoint
    {
        public static readonly DependencyProperty CenterPointProperty =
            DependencyProperty.RegisterAttached("CenterPoint", typeof(Point), typeof(CenterOnPoint),
                new PropertyMetadata(default(Point), OnPointChanged));

        public static void SetCenterPoint(UIElement element, Point value)
        {
            element.SetValue(CenterPointProperty, value);
        }

        public static Point GetCenterPoint(UIElement element)
        {
            return (Point)element.GetValue(CenterPointProperty);
        }

        private static void OnPointChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The element must be a FrameworkElement; any other UIElement passed to SetCenterPoint
            // fails this cast.
            var uiElement = (FrameworkElement)d;
            // Removing before adding keeps exactly one SizeChanged handler however often the point
            // changes.
            uiElement.SizeChanged -= OnSizeChanged;
            uiElement.SizeChanged += OnSizeChanged;
            var point = (Point)e.NewValue;
            // Offsets by half the current size: point (100, 50) with a 40x20 element gives Left
            // 80, Top 40. Before the first layout ActualWidth is 0, so the corner sits on the
            // point until SizeChanged corrects it.
            uiElement.SetValue(Canvas.LeftProperty, point.X - uiElement.ActualWidth / 2.0);
            uiElement.SetValue(Canvas.TopProperty, point.Y - uiElement.ActualHeight / 2.0);
        }

        private static void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            var uiElement = (FrameworkElement)sender;
            var point = GetCenterPoint(uiElement);
            uiElement.SetValue(Canvas.LeftProperty, point.X - e.NewSize.Width / 2.0);
            uiElement.SetValue(Canvas.TopProperty, point.Y - e.NewSize.Height / 2.0);
        }
    }
}
