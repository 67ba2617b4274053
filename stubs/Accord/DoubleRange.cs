// Replacement for Accord.DoubleRange (Accord.NET is not served): a closed interval [Min, Max].
namespace Accord
{
    public struct DoubleRange
    {
        public DoubleRange(double min, double max)
        {
            Min = min;
            Max = max;
        }

        public double Min { get; set; }
        public double Max { get; set; }
    }
}
