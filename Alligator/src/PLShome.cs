/*
 * Fits a partial least squares model with the NIPALS loop and predicts with it. The constructor
 * works on copies of the inputs and outputs and extracts the factors one after another: for each
 * it iterates weights w, scores t and output loadings q, derives input loadings p, deflates both
 * copies, and stores a rotation column that gives the factor's scores straight from undeflated
 * inputs. Transform reads only that rotation and YLoadings, so it needs a finished constructor.
 */
namespace Alligator
{
    /// <summary>
    /// The engine's own partial least squares fit (NIPALS) for the LOCAL models. The caller centres
    /// inputs and outputs; Transform gives the centred predictions.
    /// </summary>
    public class PLShome
    {
        public int NumberOfInputs;
        public int NumberOfOutputs;
        /// <summary>Input weights, [input, factor].</summary>
        public double[,] Weights;
        public double[,] Loadings;
        /// <summary>Output loadings, [output, factor].</summary>
        public double[,] YLoadings;
        private double[,] rotation; // W (P'W)^-1, [input, factor]

        /// <summary>skip (2 for nPLS) is not used.</summary>
        public PLShome(double[][] inputs, double[][] outputs, int factors, int skip)
        {
            // An empty inputs or outputs array throws here, since row 0 sets the column counts
            // that every row is then read with.
            int n = inputs.Length;
            NumberOfInputs = inputs[0].Length;
            NumberOfOutputs = outputs[0].Length;
            Weights = new double[NumberOfInputs, factors];
            Loadings = new double[NumberOfInputs, factors];
            YLoadings = new double[NumberOfOutputs, factors];
            rotation = new double[NumberOfInputs, factors];

            double[][] x = new double[n][];
            double[][] y = new double[n][];
            for (int i = 0; i < n; i++)
            {
                // Rows are cloned so the deflation below leaves the caller's arrays untouched.
                x[i] = (double[])inputs[i].Clone();
                y[i] = (double[])outputs[i].Clone();
            }

            for (int f = 0; f < factors; f++)
            {
                double[] u = new double[n];
                // The first output column seeds the output score u.
                for (int i = 0; i < n; i++) u[i] = y[i][0];
                double[] t = new double[n];
                double[] w = new double[NumberOfInputs];
                double[] q = new double[NumberOfOutputs];
                // At most 500 passes per factor.
                for (int iter = 0; iter < 500; iter++)
                {
                    // w = X'u / |X'u|, t = Xw
                    double norm = 0;
                    for (int j = 0; j < NumberOfInputs; j++)
                    {
                        w[j] = 0;
                        for (int i = 0; i < n; i++) w[j] += x[i][j] * u[i];
                        norm += w[j] * w[j];
                    }
                    norm = System.Math.Sqrt(norm);
                    // When X'u is zero on the first pass, w, t and q stay zero and this factor
                    // adds nothing in Transform.
                    if (norm == 0) break;
                    for (int j = 0; j < NumberOfInputs; j++) w[j] /= norm;
                    double[] tnew = new double[n];
                    double tt = 0;
                    for (int i = 0; i < n; i++)
                    {
                        for (int j = 0; j < NumberOfInputs; j++) tnew[i] += x[i][j] * w[j];
                        tt += tnew[i] * tnew[i];
                    }
                    // q = Y't / t't, u = Yq / q'q
                    double qq = 0;
                    for (int k = 0; k < NumberOfOutputs; k++)
                    {
                        q[k] = 0;
                        for (int i = 0; i < n; i++) q[k] += y[i][k] * tnew[i];
                        q[k] /= tt;
                        qq += q[k] * q[k];
                    }
                    double change = 0;
                    for (int i = 0; i < n; i++)
                    {
                        change += (tnew[i] - t[i]) * (tnew[i] - t[i]);
                        t[i] = tnew[i];
                        u[i] = 0;
                        for (int k = 0; k < NumberOfOutputs; k++) u[i] += y[i][k] * q[k];
                        if (qq > 0) u[i] /= qq;
                    }
                    // With one output the first pass is already converged, so the loop stops;
                    // otherwise it stops once the squared change of t is at most 1e-20 times t't.
                    if (NumberOfOutputs == 1 || change <= 1e-20 * tt) break;
                }

                // Input loadings p = X't / t't use the final scores; with t't of 0 the sums, which
                // are then all 0, are kept as they are.
                double ttf = 0;
                for (int i = 0; i < n; i++) ttf += t[i] * t[i];
                double[] p = new double[NumberOfInputs];
                for (int j = 0; j < NumberOfInputs; j++)
                {
                    for (int i = 0; i < n; i++) p[j] += x[i][j] * t[i];
                    if (ttf > 0) p[j] /= ttf;
                }
                // deflate X and Y by this factor
                for (int i = 0; i < n; i++)
                {
                    for (int j = 0; j < NumberOfInputs; j++) x[i][j] -= t[i] * p[j];
                    for (int k = 0; k < NumberOfOutputs; k++) y[i][k] -= t[i] * q[k];
                }
                // r_f = (I - w_1 p_1')...(I - w_(f-1) p_(f-1)') w_f, so that the scores are X r_f
                double[] r = (double[])w.Clone();
                for (int b = f - 1; b >= 0; b--)
                {
                    double pr = 0;
                    for (int j = 0; j < NumberOfInputs; j++) pr += Loadings[j, b] * r[j];
                    for (int j = 0; j < NumberOfInputs; j++) r[j] -= Weights[j, b] * pr;
                }
                for (int j = 0; j < NumberOfInputs; j++)
                {
                    Weights[j, f] = w[j];
                    Loadings[j, f] = p[j];
                    rotation[j, f] = r[j];
                }
                for (int k = 0; k < NumberOfOutputs; k++) YLoadings[k, f] = q[k];
            }
        }

        /// <summary>Centred predictions of the (centred) inputs with factors 0 to factor.</summary>
        public double[][] Transform(double[][] inputs, int factor)
        {
            // factor is inclusive, so factor 2 sums three factors; a value at or above the fitted
            // count throws IndexOutOfRangeException, and a negative one returns all-zero
            // predictions.
            double[][] back = new double[inputs.Length][];
            for (int i = 0; i < inputs.Length; i++)
            {
                back[i] = new double[NumberOfOutputs];
                for (int f = 0; f <= factor; f++)
                {
                    double t = 0;
                    // The score comes from the rotation applied to the undeflated input, which
                    // equals the score the deflated data would give.
                    for (int j = 0; j < NumberOfInputs; j++) t += inputs[i][j] * rotation[j, f];
                    for (int k = 0; k < NumberOfOutputs; k++) back[i][k] += t * YLoadings[k, f];
                }
            }
            return back;
        }
    }
}
