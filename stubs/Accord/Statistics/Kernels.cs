// Replacement for Accord.Statistics.Kernels (Accord.NET is not served): the kernel interface and the
// Gaussian kernel a support vector machine evaluates.
namespace Accord.Statistics.Kernels
{
    public interface IKernel
    {
        double Function(double[] x, double[] y);
    }

    /// <summary>k(x, y) = exp(-Gamma * |x - y|^2) with Gamma = 1 / (2 Sigma^2).</summary>
    public struct Gaussian : IKernel
    {
        private double gamma;

        public Gaussian(double sigma)
        {
            gamma = 1.0 / (2 * sigma * sigma);
        }

        public double Function(double[] x, double[] y)
        {
            double d = 0;
            for (int i = 0; i < x.Length; i++)
                d += (x[i] - y[i]) * (x[i] - y[i]);
            return System.Math.Exp(-gamma * d);
        }
    }
}
