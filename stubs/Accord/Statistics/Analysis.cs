// Replacement for Accord.Statistics.Analysis (Accord.NET is not served): the analysis objects as the
// program holds them. The program reads a PCA's eigenvalues, means and component vectors (filled by
// whoever builds the model) and sizes a PLS analysis it does not fit; only those members are here.
namespace Accord.Statistics.Analysis
{
    public enum AnalysisMethod
    {
        Center
    }

    public enum PartialLeastSquaresAlgorithm
    {
        NIPALS,
        SIMPLS
    }

    public class PartialLeastSquaresAnalysis
    {
        public PartialLeastSquaresAnalysis(AnalysisMethod method = AnalysisMethod.Center,
            PartialLeastSquaresAlgorithm algorithm = PartialLeastSquaresAlgorithm.NIPALS)
        {
            Method = method;
            Algorithm = algorithm;
        }

        public AnalysisMethod Method { get; set; }
        public PartialLeastSquaresAlgorithm Algorithm { get; set; }
        public int NumberOfLatentFactors { get; set; }
        public int NumberOfInputs { get; set; }
        /// <summary>Input weights, indexed [input][factor].</summary>
        public double[][] Weights { get; set; }
    }

    public class PrincipalComponentAnalysis
    {
        public double[] Eigenvalues { get; set; }
        public double[] Means { get; set; }
        /// <summary>Component vectors, indexed [component][input].</summary>
        public double[][] ComponentVectors { get; set; }
    }
}
