// Part of the Accord.NET replacement (stubs/Accord): the Matrix members Scanner.Recipe (and MainWindow.DiagnosticSteps) call.
using System.Globalization;
using System.Linq;

namespace Accord.Math
{
    public static partial class Matrix
    {
        /// <summary>Sum of all elements.</summary>
        public static float Sum(float[] vector)
        {
            float sum = 0;
            for (int i = 0; i < vector.Length; i++)
                sum += vector[i];
            return sum;
        }

        /// <summary>Sum of all elements.</summary>
        public static double Sum(double[] vector)
        {
            double sum = 0;
            for (int i = 0; i < vector.Length; i++)
                sum += vector[i];
            return sum;
        }

        /// <summary>Elements in the given numeric format, separated by one space.</summary>
        public static string ToString(float[] vector, string format)
        {
            return string.Join(" ", vector.Select(v => v.ToString(format, CultureInfo.CurrentCulture)));
        }
    }
}
