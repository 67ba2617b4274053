// Replacement for Accord.Math.Vector (Accord.NET is not served): linear rescaling between two ranges.
namespace Accord.Math
{
    public static class Vector
    {
        /// <summary>Maps value linearly from the range 'from' onto the range 'to'.</summary>
        public static double Scale(double value, DoubleRange from, DoubleRange to)
        {
            return (to.Max - to.Min) * (value - from.Min) / (from.Max - from.Min) + to.Min;
        }

        /// <summary>Maps each element linearly from the range 'from' onto the range 'to'.</summary>
        public static double[] Scale(double[] values, DoubleRange from, DoubleRange to)
        {
            double[] result = new double[values.Length];
            for (int i = 0; i < values.Length; i++)
                result[i] = Scale(values[i], from, to);
            return result;
        }
    }
}
