// Replacement for Accord.Math.Matrix (Accord.NET is not served): the vector helpers the program calls.
// Partial: other parts of the replacement add their members in files of their own.
namespace Accord.Math
{
    public static partial class Matrix
    {
        /// <summary>Smallest element of the vector.</summary>
        public static double Min(double[] values)
        {
            double min = values[0];
            for (int i = 1; i < values.Length; i++)
                if (values[i] < min) min = values[i];
            return min;
        }
    }
}
