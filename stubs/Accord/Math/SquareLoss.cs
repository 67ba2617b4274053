// Replacement for Accord.Math.Optimization.Losses.SquareLoss (Accord.NET is not served):
// the summed squared error per sample, averaged over the samples.
namespace Accord.Math.Optimization.Losses
{
    public class SquareLoss
    {
        private readonly double[][] expected;

        public SquareLoss(double[][] expected)
        {
            this.expected = expected;
        }

        public double Loss(double[][] actual)
        {
            double sum = 0;
            for (int i = 0; i < expected.Length; i++)
                for (int j = 0; j < expected[i].Length; j++)
                {
                    double d = actual[i][j] - expected[i][j];
                    sum += d * d;
                }
            return sum / expected.Length;
        }
    }
}
