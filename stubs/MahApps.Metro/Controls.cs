// Replacement for the MahApps.Metro package (not served here): the date/time picker and numeric box the program uses.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls
{
    public enum TimePartVisibility { All, Hour, HourMinute, Visible }
    public enum TimePickerFormat { Long, Short }

    /// <summary>A DatePicker whose selection is read as a DateTime.</summary>
    public class DateTimePicker : DatePicker
    {
        public static readonly RoutedEvent SelectedDateTimeChangedEvent = EventManager.RegisterRoutedEvent(
            nameof(SelectedDateTimeChanged), RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<DateTime?>), typeof(DateTimePicker));

        public event RoutedPropertyChangedEventHandler<DateTime?> SelectedDateTimeChanged
        {
            add { AddHandler(SelectedDateTimeChangedEvent, value); }
            remove { RemoveHandler(SelectedDateTimeChangedEvent, value); }
        }

        /// <summary>
        /// These three are plain properties that nothing here reads, so they change nothing on
        /// screen and cannot take a binding, unlike the MahApps dependency properties that show or
        /// hide the clock and time parts.
        /// </summary>
        public bool IsClockVisible { get; set; } = true;
        public TimePartVisibility PickerVisibility { get; set; }
        public TimePickerFormat SelectedTimeFormat { get; set; }

        public DateTime? SelectedDateTime
        {
            get { return SelectedDate; }
            set { SelectedDate = value; }
        }

        public DateTimePicker()
        {
            SelectedDateChanged += (s, e) =>
            {
                DateTime? old = e.RemovedItems.Count > 0 ? (DateTime?)e.RemovedItems[0] : null;
                RaiseEvent(new RoutedPropertyChangedEventArgs<DateTime?>(old, SelectedDate, SelectedDateTimeChangedEvent));
            };
        }
    }

    /// <summary>A text box holding a number, stepped by Interval with the arrow keys.</summary>
    public class NumericUpDown : TextBox
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(double?), typeof(NumericUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((NumericUpDown)d).ShowValue()));

        public double? Value
        {
            get { return (double?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        /// <summary>
        /// Interval and StringFormat are plain properties here, unlike the MahApps dependency
        /// properties, so a binding cannot target them.
        /// </summary>
        public double Interval { get; set; } = 1;

        string stringFormat = "";
        public string StringFormat
        {
            get { return stringFormat; }
            set { stringFormat = value; ShowValue(); }
        }

        public NumericUpDown()
        {
            LostFocus += (s, e) => ReadValue();
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Up) Step(Interval);
                else if (e.Key == System.Windows.Input.Key.Down) Step(-Interval);
                else if (e.Key == System.Windows.Input.Key.Enter) ReadValue();
            };
        }

        void Step(double d)
        {
            ReadValue();
            Value = (Value ?? 0) + d;
        }

        void ReadValue()
        {
            double v;
            if (double.TryParse(Text, NumberStyles.Float, CultureInfo.CurrentCulture, out v)) Value = v;
            else ShowValue();
        }

        void ShowValue()
        {
            Text = Value.HasValue ? Value.Value.ToString(StringFormat, CultureInfo.CurrentCulture) : "";
        }
    }
}
