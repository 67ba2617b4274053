// Replacement for Accord.Neuro (Accord.NET is not served): a feed-forward network of activation
// neurons (weights, threshold, activation function) computed layer by layer.
using Accord.Neuro.Neurons;

namespace Accord.Neuro
{
    public interface IActivationFunction
    {
        double Function(double x);
    }

    /// <summary>f(x) = 1 / (1 + exp(-Alpha x)).</summary>
    public class SigmoidFunction : IActivationFunction
    {
        public SigmoidFunction() : this(2) { }
        public SigmoidFunction(double alpha) { Alpha = alpha; }
        public double Alpha { get; set; }
        public double Function(double x) { return 1.0 / (1.0 + System.Math.Exp(-Alpha * x)); }
    }

    public class ActivationLayer
    {
        public ActivationLayer(int neuronsCount, int inputsCount, IActivationFunction function)
        {
            Neurons = new ActivationNeuron[neuronsCount];
            for (int i = 0; i < neuronsCount; i++)
                Neurons[i] = new ActivationNeuron(inputsCount, function);
        }

        public ActivationNeuron[] Neurons { get; private set; }

        public double[] Compute(double[] input)
        {
            double[] output = new double[Neurons.Length];
            for (int i = 0; i < Neurons.Length; i++)
                output[i] = Neurons[i].Compute(input);
            return output;
        }
    }

    public class ActivationNetwork
    {
        /// <summary>neuronsCount gives the size of each layer; the last layer is the output.</summary>
        public ActivationNetwork(IActivationFunction function, int inputsCount, params int[] neuronsCount)
        {
            InputsCount = inputsCount;
            Layers = new ActivationLayer[neuronsCount.Length];
            for (int i = 0; i < neuronsCount.Length; i++)
                Layers[i] = new ActivationLayer(neuronsCount[i], i == 0 ? inputsCount : neuronsCount[i - 1], function);
        }

        public int InputsCount { get; private set; }
        public ActivationLayer[] Layers { get; private set; }

        public double[] Compute(double[] input)
        {
            double[] output = input;
            foreach (ActivationLayer layer in Layers)
                output = layer.Compute(output);
            return output;
        }
    }
}

namespace Accord.Neuro.Neurons
{
    public class ActivationNeuron
    {
        public ActivationNeuron(int inputs, IActivationFunction function)
        {
            // Weights and Threshold start at zero here, while Accord's neuron constructor fills
            // them with random values, so outputs before the weights are set differ from the
            // library's.
            Weights = new double[inputs];
            ActivationFunction = function;
        }

        public double[] Weights { get; set; }
        public double Threshold { get; set; }
        public IActivationFunction ActivationFunction { get; set; }

        /// <summary>f(sum of Weights[i] * input[i] + Threshold).</summary>
        public double Compute(double[] input)
        {
            double sum = Threshold;
            // Input length is not checked: extra inputs are ignored and too few throw
            // IndexOutOfRangeException, where Accord throws ArgumentException.
            for (int i = 0; i < Weights.Length; i++)
                sum += Weights[i] * input[i];
            return ActivationFunction.Function(sum);
        }
    }
}
