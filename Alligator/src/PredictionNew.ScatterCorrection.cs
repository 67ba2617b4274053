using System;
using System.Linq;

namespace Alligator
{
    /// <summary>
    /// Stateless preprocessing routines. Every routine that takes spect changes the caller's array
    /// in place and returns that same array. The wave argument is the number of points used and
    /// must not exceed any array length.
    /// </summary>
    public partial class PredictionNew
    {
        // Multiple Scatter Correction  
        public float[] msc(float[] X, float[] Xmean, int wave)
        {
            // Fits Xmean ≈ M[0] + M[1]·X by least squares and returns X mapped through that line,
            // so the result lies on the scale of Xmean. A constant X makes S_3 singular, Inverse
            // returns zeros, and the result is all zeros.
            int index = 0;
            double[,] S_1 = new double[wave, 2];
            double[,] S_t = new double[2, wave];
            double[,] S_2 = new double[2, wave];
            double[,] S_3 = new double[2, 2];
            double[,] S_4 = new double[2, 2];
            float[] X_msc = new float[wave];
            double[] M = new double[2];

            // S.1

            while (index < wave)
            {
                S_1[index, 0] = 1;
                S_1[index, 1] = X[index];
                index++;
            }

            // S.2
            index = 0;
            while (index < wave)
            {
                S_t[0, index] = S_1[index, 0];
                S_t[1, index] = S_1[index, 1];
                index++;
            }

            // S.3
            index = 0;
            while (index < wave)
            {
                S_3[0, 0] = S_3[0, 0] + S_t[0, index] * S_1[index, 0];
                S_3[0, 1] = S_3[0, 1] + S_t[0, index] * S_1[index, 1];
                S_3[1, 0] = S_3[1, 0] + S_t[1, index] * S_1[index, 0];
                S_3[1, 1] = S_3[1, 1] + S_t[1, index] * S_1[index, 1];
                index++;
            }

            // S.4
            S_4 = Inverse(S_3, 2);

            // S_2 = (SᵀS)⁻¹Sᵀ, the least-squares solver. S_2 starts at zero, so the sums build it
            // fresh.
            index = 0;
            while (index < wave)
            {
                S_2[0, index] = S_2[0, index] + S_4[0, 0] * S_t[0, index] + S_4[0, 1] * S_t[1, index];
                S_2[1, index] = S_2[1, index] + S_4[1, 0] * S_t[0, index] + S_4[1, 1] * S_t[1, index];
                index++;
            }

            // S.5
            M[0] = 0.0;
            M[1] = 0.0;
            for (int i = 0; i < wave; i++)
            {
                M[0] = M[0] + S_2[0, i] * Xmean[i];
                M[1] = M[1] + S_2[1, i] * Xmean[i];
            }

            for (int i = 0; i < wave; i++)
            {
                X_msc[i] = X[i] * (float)M[1] + (float)M[0];
            }


            return X_msc;
        }


        // expanded multiple scatter correction
        public float[] emsc(float[] X, float[] Xmean, float[] Xi, int wave)
        {
            // Fits X ≈ M[0] + M[1]·Xmean + M[2]·Xi. It then removes the offset and the Xi term and
            // divides by the multiplicative factor M[1]. A singular fit leaves M all zero, and the
            // division then yields infinity or NaN at every point.
            int index = 0;
            double[,] S_1 = new double[wave, 3];
            double[,] S_t = new double[3, wave];
            double[,] S_2 = new double[3, wave];
            double[,] S_3 = new double[3, 3];
            double[,] S_4 = new double[3, 3];
            float[] X_msc = new float[wave];
            double[] M = new double[3];

            // S.1

            while (index < wave)
            {
                S_1[index, 0] = 1;
                S_1[index, 1] = Xmean[index];
                S_1[index, 2] = Xi[index];
                index++;
            }

            // S.2
            index = 0;
            while (index < wave)
            {
                S_t[0, index] = S_1[index, 0];
                S_t[1, index] = S_1[index, 1];
                S_t[2, index] = S_1[index, 2];
                index++;
            }

            // S.3

            index = 0;
            while (index < wave)
            {
                S_3[0, 0] = S_3[0, 0] + S_t[0, index] * S_1[index, 0];
                S_3[0, 1] = S_3[0, 1] + S_t[0, index] * S_1[index, 1];
                S_3[0, 2] = S_3[0, 2] + S_t[0, index] * S_1[index, 2];

                S_3[1, 0] = S_3[1, 0] + S_t[1, index] * S_1[index, 0];
                S_3[1, 1] = S_3[1, 1] + S_t[1, index] * S_1[index, 1];
                S_3[1, 2] = S_3[1, 2] + S_t[1, index] * S_1[index, 2];

                S_3[2, 0] = S_3[2, 0] + S_t[2, index] * S_1[index, 0];
                S_3[2, 1] = S_3[2, 1] + S_t[2, index] * S_1[index, 1];
                S_3[2, 2] = S_3[2, 2] + S_t[2, index] * S_1[index, 2];
                index++;
            }

            // S.4
            S_4 = Inverse(S_3, 3);

            index = 0;
            while (index < wave)
            {
                S_2[0, index] = S_2[0, index] + S_4[0, 0] * S_t[0, index] + S_4[0, 1] * S_t[1, index] + S_4[0, 2] * S_t[2, index];
                S_2[1, index] = S_2[1, index] + S_4[1, 0] * S_t[0, index] + S_4[1, 1] * S_t[1, index] + S_4[1, 2] * S_t[2, index];
                S_2[2, index] = S_2[2, index] + S_4[2, 0] * S_t[0, index] + S_4[2, 1] * S_t[1, index] + S_4[2, 2] * S_t[2, index];
                index++;
            }

            // S.5
            M[0] = 0.0;
            M[1] = 0.0;
            M[2] = 0.0;
            for (int i = 0; i < wave; i++)
            {
                M[0] = M[0] + S_2[0, i] * X[i];
                M[1] = M[1] + S_2[1, i] * X[i];
                M[2] = M[2] + S_2[2, i] * X[i];
            }

            for (int i = 0; i < wave; i++)
            {
                // Subtract before dividing, because M[0] and M[2] were fitted on the unscaled X.
                X_msc[i] = (X[i] - (float)M[0] - (float)M[2] * Xi[i]) / (float)M[1];
            }


            return X_msc;
        }


        /// <summary>
        /// Gauss-Jordan inversion on an n×2n augmented copy; a itself is left unchanged.
        /// </summary>
        public double[,] Inverse(double[,] a, int n)
        {
            //declare variables
            int i, j, k, l;
            bool h = false;
            double t, m, p;

            int limit_product = 1;
            double[,] x = new double[n, n];

            double[,] b = new double[n, 2 * n];

            //process the set of equations in a by formation of an augmented matrix by 
            //concatenating an n x n unit identity matrix
            l = 0;
            p = 0.01;

            //fill matrix b so that b contains matrix a joined with the identity matrix
            for (i = 0; i < n; i++)
            {
                for (j = 0; j < n; j++)
                {
                    b[i, j] = a[i, j];
                    b[i, n + j] = 0;
                    if (i == j) b[i, n + j] = 1;
                }
            }

            k = 0;

            do
            {
                p = Math.Abs(b[k, k]);
                // limit_product is always 1, so partial pivoting always runs: the row with the
                // largest magnitude in column k is swapped up.
                if (limit_product == 1)     //case for set of equations which has atleast one solution
                {
                    l = k;
                    for (i = k + 1; i < n; i++)
                        if (Math.Abs(b[i, k]) > p)
                        {
                            p = Math.Abs(b[i, k]);
                            l = i;

                        }
                }
                // The cut-off is an absolute 0.01, so scaling the input matrix down can trip it
                // even when the matrix has an inverse.
                if (p < 0.01)
                {
                    h = true;
                }
                if (h)
                    break;
                if (limit_product == 1)     //case for set of equations which has atleast one solution
                {
                    // Columns left of k are already zero in rows k and l, so the swap starts at
                    // column k.
                    if (l != k) for (j = k; j < 2 * n; j++)
                        {
                            t = b[k, j];
                            b[k, j] = b[l, j];
                            b[l, j] = t;
                        } //row interchanging if the k'th pivotal element is less than the l'th pivotal element
                }

                t = b[k, k];
                for (j = k; j < 2 * n; j++)
                    b[k, j] = b[k, j] / t;
                // Clears column k in every other row, above and below. This leaves the identity in
                // the left half and the inverse in the right half.
                for (i = 0; i < n; i++)
                {
                    if (i != k)
                    {
                        m = -b[i, k];
                        for (j = k; j < 2 * n; j++)
                            b[i, j] = b[i, j] + m * b[k, j]; //modifying the remaining part of the augmented matrix
                    }
                }

                k = k + 1;
            } while (k < n);

            // On failure every entry is zero, so callers get an all-zero matrix rather than an
            // exception.
            if (h)
            {
                for (i = 0; i < n; i++)
                {
                    for (j = 0; j < n; j++)
                    {
                        x[i, j] = 0;
                    }

                }
                return x;
            }

            else
            {//copying the right-half of matrix b which is the inverse matrix
                for (i = 0; i < n; i++)
                {
                    for (j = 0; j < n; j++)
                    {
                        x[i, j] = b[i, n + j];
                    }

                }
                return x;
            }
        }


        // if we want to mature the data first we can start with the standart normal vector
        public float[] snv(float[] spect, int wave)
        {
            // Only divides by the sample standard deviation (n-1); unlike snvorig, the mean is not
            // subtracted. A constant spectrum or wave 1 divides by zero and yields infinity or
            // NaN.
            double sd;

            double mean_spec = 0;


            for (int g = 0; g < wave; g++)
            {
                mean_spec = mean_spec + spect[g];
            }
            mean_spec = mean_spec / wave;


            sd = 0;

            for (int g = 0; g < wave; g++)
            {
                sd = sd + ((mean_spec - spect[g]) * (mean_spec - spect[g]));
            }
            sd = Math.Sqrt(sd / ((wave) - 1));

            for (int g = 0; g < wave; g++)
            {
                spect[g] = (float)(spect[g] / sd);
            }
            return spect;


        }

        // if we want to mature the data first we can start with the standart normal vector
        public float[] snvorig(float[] spect, int wave)
        {
            // Example: {1,2,3} has mean 2 and sample sd sqrt(2/2) = 1, giving {-1,0,1}.
            double sd;
            double mean_spec = 0;


            for (int g = 0; g < wave; g++)
            {
                mean_spec = mean_spec + spect[g];
            }
            mean_spec = mean_spec / wave;


            sd = 0;

            for (int g = 0; g < wave; g++)
            {
                sd = sd + ((mean_spec - spect[g]) * (mean_spec - spect[g]));
            }

            // if the sd == 0 can not normilze the data so return the spect without change
            if (sd == 0)
            {
                // Reached by a constant spectrum and by wave 1, so the wave-1 divisor below is
                // never zero.
                return (spect);
            }

            else
            {
                sd = Math.Sqrt(sd / ((wave) - 1));
                for (int g = 0; g < wave; g++)
                {
                    spect[g] = (float)((spect[g] - mean_spec) / sd);
                }
                return spect;
            }
        }

        // if we want to mature the data first we can start with the detrend vector
        public float[] detrend(float[] spect, int wave)
        {
            // Needs wave >= 2; with one point both denominators below are zero.
            float[] x = new float[wave];
            float[] x2 = new float[wave];
            double[] x4 = new double[wave];
            double sum_x2, d, b;
            double[] z = new double[wave];
            double sum_x = 0, sum_x4 = 0;
            double sum_z = 0, sum_xz = 0, sum_x2z = 0;
            sum_x2 = 0;
            double sum_z2 = 0;
            double D, v;
            for (int g = 0; g < wave; g++)
            {
                // Indices are centred on zero, so sum_x is 0, D reduces to sum_xz/sum_x2 and v to
                // the mean. For wave 5: x = -2..2, x2 = {4,1,0,1,4}, sum_x2 = 10.
                x[g] = g - ((float)(wave - 1) / 2);
                x2[g] = (float)(x[g] * x[g]);
                x4[g] = (double)(x2[g] * x2[g]);
                sum_x = sum_x + (double)x[g];
                sum_x2 = sum_x2 + (double)x2[g];
                // This accumulates x^4; for wave 5 it is 34, the denominator of the quadratic fit.
                sum_x2z = sum_x2z + (x2[g] * x2[g]);
                sum_z = sum_z + (double)spect[g];
                sum_z2 = sum_z2 + spect[g] * spect[g];
                sum_xz = sum_xz + spect[g] * x[g];
            }

            D = ((wave) * sum_xz - (sum_x * sum_z)) / (((wave) * sum_x2) - (sum_x * sum_x));
            v = ((sum_z - D * sum_x) / wave);

            b = 0;
            // Now we have the constant line variables and we can remove the
            // y coordinate of the line from the spectra to correctt it
            for (int g = 0; g < wave; g++)
            {
                z[g] = spect[g] - ((x[g] * D) + v);
                b = b + (z[g] * x2[g]);
            }
            // b is the least-squares coefficient of x² alone, fitted to the residual of the linear
            // fit with no constant term.
            b = b / sum_x2z;

            // as a last step we remove the parabolic area to get rid of the intensity fluctuations in the spectra
            for (int g = 0; g < wave; g++)
            {
                spect[g] = (float)((float)z[g] - (x2[g] * (float)b));
            }
            return spect;
        }

        // if we want to mature the data first we can start with the continuum removed method
        public float[] cr(float[] spect, int wave)
        {
            double[] a1 = new double[wave];
            double[] r = new double[wave];
            int[] cc = new int[wave];
            double minimum;
            int minpos1;

            // Both end points are always continuum vertices; needs wave >= 2.
            cc[0] = 1;
            cc[wave - 1] = 1;
            minimum = 0;
            minpos1 = 0;
            for (int g = 0; g < wave; g++)
            {
                a1[g] = spect[0] + (((float)g / (float)(wave - 1)) * (spect[wave - 1] - spect[0]));
                r[g] = spect[g] - a1[g];
                // minimum starts at 0, so only points below the line are recorded; with none,
                // minpos1 stays 0.
                if (r[g] < minimum)
                {
                    minpos1 = g;
                    minimum = r[g];
                }
            }

            cc[minpos1] = 1;

            // Each pass makes the deepest point below the current continuum a new vertex, until no
            // residual is negative. icr updates cc and a1 in place.
            while (Accord.Math.Matrix.Min(r) < 0)
            {
                r = icr(spect, a1, cc, wave, minpos1);
                minimum = 0;
                for (int g = 0; g < wave; g++)
                {
                    if (r[g] < minimum)
                    {
                        minpos1 = g;
                        minimum = r[g];
                    }
                }
            }

            for (int g = 0; g < wave; g++)
            {
                // Equals spect/a1 - 1, so points on the continuum become 0; a1 must be nonzero
                // everywhere.
                spect[g] = (spect[g] - (float)a1[g]) / (float)(a1[g]);
            }
            return spect;
        }

        // this method comes in hand if we dont want to use vector normalization or autoscale
        public float[] normalize(float[] spect, int wave)
        {
            // denom is the root of the sum of squares of the raw, uncentred spectrum. Example:
            // {3,4} gives denom 5 and mean 3.5, so {-0.1, 0.1}. Only an all-zero spectrum is
            // returned unchanged.
            double mean_spec = 0;
            double denom = 0;

            // first calculate the mean of the specta
            for (int g = 0; g < wave; g++)
            {
                mean_spec = mean_spec + (double)spect[g];
                denom = denom + spect[g] * spect[g];
            }
            mean_spec = mean_spec / wave;
            // if denominator is 0 dont do anything
            if (denom == 0)
            {
                return (spect);
            }
            else
            {
                // else calculate the denominator and subtract the mean from the specta and devide with the denom
                denom = Math.Sqrt(denom);

                for (int g = 0; g < wave; g++)
                {
                    spect[g] = (float)((spect[g] - mean_spec) / denom);
                }

                return spect;
            }
        }

        // autscal the data with their cross sectional Xmean and std
        public float[] autoscale(float[] spect, float[] Xmean, float[] Xsd, int wave)
        {
            // Uses per-point column statistics; a zero in Xsd gives infinity or NaN at that point.
            for (int g = 0; g < wave; g++)
            {
                spect[g] = (float)((spect[g] - Xmean[g]) / Xsd[g]);
            }
            return spect;
        }

        // this method adds the point minpos1 to the continuum, draws lines to its neighbouring
        // continuum points and then it calculates the difference 
        public double[] icr(float[] spect, double[] mspect, int[] loc, int wave, int minpos1)
        {
            // Writes the new vertex into loc and mspect, which are the caller's arrays, and
            // re-interpolates only the two segments beside it.
            int minpos;
            int minpos2;
            double[] dif = new double[wave];
            loc[minpos1] = 1;
            mspect[minpos1] = spect[minpos1];

            minpos = 0;
            // Stops before 0; minpos defaults to 0, which cr always marks as a vertex.
            for (int g = minpos1 - 1; g > 0; g--)
            {
                if (loc[g] == 1)
                {
                    minpos = g;
                    break;
                }
            }
            // cr always sets loc[wave-1], so a vertex is found unless minpos1 is the last point,
            // in which case the loop after it does not run.
            minpos2 = wave;
            for (int g = minpos1 + 1; g < wave; g++)
            {
                if (loc[g] == 1)
                {
                    minpos2 = g;
                    break;
                }
            }

            for (int g = minpos + 1; g < minpos1; g++)
            {
                // Example: vertices at 0 and 4 put g = 2 at fraction 0.5 along the segment.
                mspect[g] = mspect[minpos] + ((float)(g - minpos) / (float)(minpos1 - minpos)) * (mspect[minpos1] - mspect[minpos]);
            }
            for (int g = minpos1 + 1; g < minpos2; g++)
            {
                mspect[g] = mspect[minpos1] + ((float)(g - minpos1) / (float)(minpos2 - minpos1)) * (mspect[minpos2] - mspect[minpos1]);
            }

            for (int g = 0; g < wave; g++)
            {
                dif[g] = spect[g] - mspect[g];
            }
            return dif;

        }
    }
}
