// Replacement for Accord.MachineLearning.VectorMachines (Accord.NET is not served): a kernel support
// vector machine scored from its support vectors, and a one-against-one multiclass machine.
using System.Collections.Generic;
using Accord.Statistics.Kernels;

namespace Accord.MachineLearning.VectorMachines
{
    public class SupportVectorMachine<TKernel> where TKernel : IKernel
    {
        public SupportVectorMachine(int inputs, TKernel kernel)
        {
            NumberOfInputs = inputs;
            Kernel = kernel;
        }

        public int NumberOfInputs { get; set; }
        public TKernel Kernel { get; set; }
        public double[][] SupportVectors { get; set; }
        public double[] Weights { get; set; }
        public double Threshold { get; set; }

        /// <summary>Threshold + sum of Weights[i] * k(SupportVectors[i], input).</summary>
        public double Score(double[] input)
        {
            double s = Threshold;
            for (int i = 0; i < SupportVectors.Length; i++)
                s += Weights[i] * Kernel.Function(SupportVectors[i], input);
            return s;
        }
    }

    /// <summary>
    /// One machine per pair of classes: Models[i - 1][j] separates class i (positive score) from class
    /// j (negative score), j &lt; i. Decide eliminates one class per comparison (decision DAG).
    /// </summary>
    public class MulticlassSupportVectorMachine<TKernel> where TKernel : IKernel
    {
        public MulticlassSupportVectorMachine(int inputs, TKernel kernel, int classes)
        {
            NumberOfInputs = inputs;
            NumberOfClasses = classes;
            Models = new SupportVectorMachine<TKernel>[classes - 1][];
            for (int i = 1; i < classes; i++)
            {
                Models[i - 1] = new SupportVectorMachine<TKernel>[i];
                for (int j = 0; j < i; j++)
                    Models[i - 1][j] = new SupportVectorMachine<TKernel>(inputs, kernel);
            }
        }

        public int NumberOfInputs { get; set; }
        public int NumberOfClasses { get; set; }
        public SupportVectorMachine<TKernel>[][] Models { get; set; }

        /// <summary>Score of class i against class j (positive favours i).</summary>
        private double PairScore(int i, int j, double[] input)
        {
            if (i > j) return Models[i - 1][j].Score(input);
            return -Models[j - 1][i].Score(input);
        }

        public int Decide(double[] input)
        {
            List<int> candidates = new List<int>();
            for (int c = 0; c < NumberOfClasses; c++)
                candidates.Add(c);
            while (candidates.Count > 1)
            {
                int i = candidates[0];
                int j = candidates[candidates.Count - 1];
                if (PairScore(i, j, input) > 0)
                    candidates.RemoveAt(candidates.Count - 1);
                else
                    candidates.RemoveAt(0);
            }
            return candidates[0];
        }

        /// <summary>Per class the sum of log-sigmoids of its pairwise scores.</summary>
        public double[] LogLikelihoods(double[] input)
        {
            double[] ll = new double[NumberOfClasses];
            for (int i = 0; i < NumberOfClasses; i++)
                for (int j = 0; j < NumberOfClasses; j++)
                    if (i != j)
                        ll[i] -= System.Math.Log(1 + System.Math.Exp(-PairScore(i, j, input)));
            return ll;
        }

        /// <summary>The log-likelihoods normalised to probabilities that sum to 1.</summary>
        public double[] Probabilities(double[] input)
        {
            double[] ll = LogLikelihoods(input);
            double max = double.NegativeInfinity;
            foreach (double v in ll) if (v > max) max = v;
            double sum = 0;
            double[] p = new double[ll.Length];
            for (int i = 0; i < ll.Length; i++)
            {
                p[i] = System.Math.Exp(ll[i] - max);
                sum += p[i];
            }
            for (int i = 0; i < p.Length; i++)
                p[i] /= sum;
            return p;
        }
    }
}
