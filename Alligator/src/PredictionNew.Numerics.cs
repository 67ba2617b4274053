/*
 * Smooths a sampled curve with a Savitzky-Golay filter, interpolates and locates peaks with cubic
 * splines, computes a Pearson correlation, and prepares cross-validation splits and score-space
 * distance statistics. SG gets its weights from SGcoeff, which builds the normal equations of a
 * local polynomial fit and solves them with LUDCMP followed by LUBKSB; those three work on 1-based
 * arrays and leave index 0 untouched. SpLinePeakPos solves for node curvatures with solveTridiag
 * and then scans an even grid for the highest spline value. getCVGroups and meanCenter fill
 * CVGroups objects, and the getHValues overloads fill HValues from a model's weight matrix. SG
 * also writes the shared preoffset and postoffset fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using OfficeOpenXml;
using OfficeOpenXml.Style;

using Accord.Math;
using Accord.Statistics;
using Accord.Statistics.Analysis;
using Accord.MachineLearning;

using MathNet.Numerics.Statistics;

using Scanner;

namespace Alligator
{
    public partial class PredictionNew
    {
        /// <summary>
        /// Returns ia when the two are equal; SGcoeff uses it to bound the walk along each
        /// anti-diagonal of its moment matrix.
        /// </summary>
        int IMin(int ia, int ib)
        {
            if (ia <= ib)
                return ia;
            else
                return ib;
        }

        /// <summary>
        /// Convolves X with a window of m samples to the left and o to the right, using the weights
        /// SGcoeff returns for derivative index n and polynomial order p; X must hold at least wave
        /// samples.
        /// </summary>
        public Single[] SG(Single[] X, int n, int m,
                       int o, int p, int wave)
        {
            // Y is new and zero-filled, so any sample whose window would run past either end of X
            // keeps the value 0.
            Single[] Y = new Single[wave];
            Single[] C = SGcoeff(n, m, o, p);

            int[] D = new int[m + o + 1];
            int lm = m;
            int lo = o;
            int lp = p;
            // D gives the sample offset for each coefficient slot in the order SGcoeff uses: 0,
            // then -1..-m, then a descending run that starts at o. With m = o = 2, D = {0, -1, -2,
            // 2, 1}, which matches the coefficient layout.
            D[0] = 0;
            int ii = 3;
            for (int i = 1; i < lm + 1; i++)
            {
                D[i] = i - ii + 1;
                ii = ii + 2;
            }
            ii = lm - lo + 2;
            for (int i = lm + 1; i < lm + lo + 1; i++)
            {
                D[i] = i - ii + 1;
                ii = ii + 2;
            }
            string s;
            s = "\n Number of left points .......: " + lm + "\n";
            s = s + " Number of right points ......: " + lo + "\n";
            s = s + " Order of smoothing polynomial: " + lp + "\n\n";
            s = s + " Savitzky-Golay Filter Coefficients:\n";
            for (int i = 0; i < lm + lo + 1; i++)
            {
                s = s + "\t " + C[i] + "\t" + D[i] + "\n";
            }

            // Only centres whose full window fits inside X are filtered: with wave = 10 and m = o
            // = 2, Y[2] through Y[7] are computed and Y[0], Y[1], Y[8], Y[9] stay 0.
            for (int i = lm; i < wave - lo; i++)
            {
                Y[i] = 0;
                for (ii = 0; ii < lm + lo + 1; ii++)
                {
                    Y[i] = Y[i] + C[ii] * X[i + D[ii]];
                }
            }
            // Stores how many leading and trailing output samples were left at zero.
            preoffset = lm;
            postoffset = lo;
            return Y;
        }
        /// <summary>
        /// Returns m + o + 1 weights whose order matches the offsets SG builds. They come from a
        /// least-squares fit of a degree-p polynomial over offsets -m..o, keeping only the
        /// coefficient of the x^n term, so n = 0 gives plain smoothing.
        /// </summary>
        private Single[] SGcoeff(int n, int m, int o, int p)
        {
            int lsg = m + o + 1;
            int lsa = m + o;
            int i, j, IFAIL, idid;
            int ii, jj;
            int[] INDX = new int[lsa + 2];
            Single d, arg;
            Single[][] A = new Single[lsa + 2][];
            for (int i1 = 0; i1 < lsa + 2; i1++)
            {
                A[i1] = new Single[lsa + 2];
            }
            Single[] B = new Single[lsa + 2];
            Single[] c = new Single[lsg];
            int pts = m + o + 1;
            int lm = m;
            int lo = o;
            int lp = n;
            int ld = p;
            // Invalid sizes return the all-zero array. Examples are a negative side width, n above
            // p, or p above m + o, where the fit would be underdetermined.
            if ((pts < lm + lo + 1) || (lm < 0) || (lo < 0) || (lp > ld) ||
                    (ld > lsa) || ((lm + lo) < ld))
            {
                return c;
            }
            // Clears the 1-based working region; row and column 0 of A and slot 0 of B and INDX
            // are never used.
            for (i = 1; i <= lsa + 1; i++)
            {
                for (j = 1; j <= lsa + 1; j++)
                {
                    A[i][j] = 0;
                }
                B[i] = 0;
                INDX[i] = 0;
            }
            // For each power i from 0 to 2p, d becomes the sum of k^i over every offset k in
            // -m..o. These are the entries of the normal matrix.
            for (i = 0; i <= 2 * ld; i++)
            {
                d = 0;
                // The offset loops skip k = 0, so the centre point's contribution (0^0 = 1) is
                // added only for the zeroth power.
                if (i == 0)
                {
                    d = 1;
                }
                for (ii = 1; ii <= lo; ii++)
                {
                    d = d + (Single)System.Math.Pow(ii, i);
                }
                for (ii = 1; ii <= lm; ii++)
                {
                    d = d + (Single)System.Math.Pow(-ii, i);
                }

                // Writes d into every cell whose row and column indices (1-based) add up to i + 2,
                // so A is a Hankel matrix of the moments. For p = 2 and i = 2, jj runs -2, 0, 2
                // and fills A[1][3], A[2][2] and A[3][1].
                jj = IMin(i, 2 * ld - i);
                jj = -jj;
                do
                {
                    A[1 + (i + jj) / 2][1 + (i - jj) / 2] = d;
                    jj = jj + 2;
                } while (jj <= IMin(i, 2 * ld - i));
            }
            // Factors the (p+1)-square system in place and records the row swaps in INDX for
            // LUBKSB.
            IFAIL = LUDCMP(A, ld + 1, lsa + 1, INDX);
            for (ii = 1; ii <= ld + 1; ii++)
            {
                B[ii] = 0;
            }
            // A unit right-hand side at position n + 1 makes the solution a row of the inverse
            // normal matrix, namely the one that yields polynomial coefficient n.
            B[lp + 1] = 1;
            B = LUBKSB(A, ld + 1, lsa + 1, INDX, B);
            for (ii = 1; ii <= pts; ii++)
            {
                c[ii - 1] = 0;
            }
            // Each weight is that row evaluated as a polynomial at the offset. For m = o = 2, p =
            // 2, n = 0 the weights are {-3, 12, 17, 12, -3}/35 for offsets -2..2.
            for (ii = -lm; ii <= lo; ii++)
            {
                d = B[1];
                arg = 1;
                for (jj = 1; jj <= ld; jj++)
                {
                    arg = arg * ii;
                    d = d + B[jj + 1] * arg;
                }
                // Maps offset 0 to slot 0, negative offsets to slots 1..m, and positive offsets to
                // the top slots in reverse. For m = o = 2, offset 1 goes to slot 4 and offset 2
                // goes to slot 3, which is the same layout SG's D array uses.
                idid = (pts - ii) % pts + 1;
                c[idid - 1] = d;
            }

            return c;
        }
        /// <summary>
        /// Performs an in-place LU factorisation of the 1-based N-square block of A with scaled
        /// partial pivoting. Afterwards the upper triangle holds U and the part below the diagonal
        /// holds L, whose diagonal is an implied 1. INDX[J] records the row swapped into row J.
        /// </summary>
        private int LUDCMP(Single[][] A, int N, int np, int[] INDX)
        {
            Single SUM, DUM1, AAMAX, TINY = (Single)1.0E-12;
            // VV is indexed 1..N, so N must not exceed 99.
            Single[] VV = new Single[100];
            int J, I, K, IMAX = 0;

            for (I = 1; I <= N; I++)
            {
                AAMAX = 0;
                for (J = 1; J <= N; J++)
                {
                    if (System.Math.Abs(A[I][J]) > AAMAX)
                    {
                        AAMAX = (Single)System.Math.Abs(A[I][J]);
                    }
                }
                // A row whose largest magnitude is below TINY makes the matrix singular; the
                // method returns 1 before A has been changed. Success returns 0.
                if (AAMAX < TINY)
                {
                    return 1;
                }
                VV[I] = 1 / AAMAX;
            }
            
            // Works column by column: first the U entries above the diagonal, then the candidate L
            // entries. The pivot is the row with the largest entry relative to its row's original
            // maximum.
            for (J = 1; J <= N; J++)
            {
                for (I = 1; I < J; I++)
                {
                    SUM = A[I][J];
                    for (K = 1; K < I; K++)
                    {
                        SUM = SUM - A[I][K] * A[K][J];
                    }
                    A[I][J] = SUM;
                }
                AAMAX = 0;
                for (I = J; I <= N; I++)
                {
                    SUM = A[I][J];
                    for (K = 1; K < J; K++)
                    {
                        SUM = SUM - A[I][K] * A[K][J];
                    }
                    A[I][J] = SUM;
                    DUM1 = VV[I] * (Single)System.Math.Abs(SUM);
                    if (DUM1 >= AAMAX)
                    {
                        IMAX = I;
                        AAMAX = DUM1;
                    }
                }
                // Swaps entire rows, including the L values already stored, and carries the row
                // scale along so later pivot choices still use the right scale.
                if (J != IMAX)
                {
                    for (K = 1; K <= N; K++)
                    {
                        DUM1 = A[IMAX][K];
                        A[IMAX][K] = A[J][K];
                        A[J][K] = DUM1;
                    }
                    VV[IMAX] = VV[J];
                }
                INDX[J] = IMAX;
                // A pivot below TINY is replaced by TINY so that dividing by it gives large but
                // finite multipliers instead of a division by zero.
                if ((Single)System.Math.Abs(A[J][J]) < TINY)
                {
                    A[J][J] = TINY;
                }
                if (J != N)
                {
                    DUM1 = 1 / A[J][J];
                    for (I = J + 1; I <= N; I++)
                    {
                        A[I][J] = A[I][J] * DUM1;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Solves the system for right-hand side B using the factors and swaps from LUDCMP. It
        /// overwrites B with the solution and returns that same array.
        /// </summary>
        private Single[] LUBKSB(Single[][] A, int N, int np, int[] INDX, Single[] B)
        {
            int II = 0, LL;
            Single SUM;
            {
                for (int I = 1; I <= N; I++)
                {
                    LL = INDX[I];
                    SUM = B[LL];
                    B[LL] = B[I];
                    // II marks the first nonzero entry of the permuted right-hand side, so the
                    // forward pass skips the leading zeros that contribute nothing.
                    if (II != 0)
                    {
                        for (int J = II; J < I; J++)
                        {
                            SUM = SUM - A[I][J] * B[J];
                        }
                    }
                    else if (SUM != 0.0)
                    {
                        II = I;
                    }
                    B[I] = SUM;
                }
            }
            // Back substitution through U, from the last row upward, dividing by each diagonal
            // entry.
            for (int I = N; I > 0; I--)
            {
                SUM = B[I];
                if (I < N)
                {
                    for (int J = I + 1; J <= N; J++)
                    {
                        SUM = SUM - A[I][J] * B[J];
                    }
                }
                B[I] = SUM / A[I][I];
            }
            return B;
        }

        // ...Interpolate NATURAL cubic SPLINE through NODE
        // ...POINTS (x[i],y[i]), i=0,...,n.
        public Double[] NaturalCubicSpline(Double[] x, Double[] y, Double[] xvalue)
        {
            int j, k, i;

            Double X;
            Double[] yval = new Double[xvalue.Length];
      
            Double[] g = new Double[x.Length + 1];
            Double[] f1 = new Double[x.Length + 1];
            Double[] f2 = new Double[x.Length + 1];
            Double[] f3 = new Double[x.Length + 1];
          
            Double[] h = new Double[x.Length + 1];
            Double[] z = new Double[x.Length + 1];
            Double[] dia = new Double[x.Length + 1];
            Double[] r = new Double[x.Length + 1];
            Double[] u = new Double[x.Length + 1];

            // The spline pieces are stored as g + f1·t + f2·t² + f3·t³, where t is the distance
            // from the left node. The x values must be strictly increasing, because a zero
            // interval width would divide by zero.
            for (i = 0; i < x.Length; i++) g[i] = y[i];
            k = x.Length - 1;
            for (i = 0; i < k; i++) h[i] = x[i + 1] - x[i];
            // u[i] equals 3 times the change in slope at node i: the numerator over h[i]·h[i-1]
            // reduces to (g[i+1]-g[i])/h[i] - (g[i]-g[i-1])/h[i-1].
            for (i = 1; i < k; i++)
                u[i] = 3 * (g[i + 1] * h[i - 1] - g[i] * (x[i + 1] - x[i - 1]) + g[i - 1] * h[i]) /
                    (h[i] * h[i - 1]);
            // Forward elimination of the tridiagonal system for the f2 values. Setting dia[0] = 1
            // and z[0] = 0 forces f2[0] to 0, which is the natural condition at the left end.
            dia[0] = 1; r[0] = 0; z[0] = 0;
            for (i = 1; i < k; i++)
            {
                dia[i] = 2 * (x[i + 1] - x[i - 1]) - h[i - 1] * r[i - 1];
                r[i] = h[i] / dia[i];
                z[i] = (u[i] - h[i - 1] * z[i - 1]) / dia[i];
            };
            // f2[k] is never written, so it keeps its default 0; this gives zero curvature at the
            // right end as well.
            dia[k + 1] = 1; z[k + 1] = 0; f2[k + 1] = 0.0;

            // Back substitution from the right end gives each f2. Each f1 and f3 then follows from
            // the interval width and the two neighbouring f2 values.
            for (i = 0; i <= k - 1; i++)
            {
                j = k - 1 - i;
                f2[j] = z[j] - r[j] * f2[j + 1];
                f1[j] = (g[j + 1] - g[j]) / h[j] - h[j] * (f2[j + 1] + 2 * f2[j]) / 3;
                f3[j] = (f2[j + 1] - f2[j]) / (3 * h[j]);
            }

            // Every interval is tested for every point. A point below x[0] or above the last node
            // matches nothing and stays 0.
            for (k = 0; k < yval.Length; k++)
            {
                for (i = 0; i < x.Length - 1; i++)
                {
                    if (xvalue[k] >= x[i] && xvalue[k] < x[i + 1])
                    {
                        X = xvalue[k] - x[i];
                        yval[k] = g[i] + f1[i] * X + f2[i] * X * X + f3[i] * X * X * X;
                    }
                    else if (xvalue[k] == x[i + 1])
                    {
                        // A point that equals an inner or end node returns that node's y exactly.
                        yval[k] = y[i + 1];
                        
                    }
                }
            }
          
            return yval;
        }

        /// <summary>
        /// Fits a natural cubic spline through the given points and samples it at tnw evenly spaced
        /// positions from tsw to tew. It returns the position of the largest sampled value, or 0
        /// when there are fewer than two points.
        /// </summary>
        public Single SpLinePeakPos(Single[] xCoords, Single[] yCoords, Single tsw, Single tew, int tnw)
        {
            int k = yCoords.Length;
            Single h1, h2, followingYPoints;
            if (k > 1)
            {
                Single[] D = new Single[k];
                Single[] deltaX = new Single[k];

                for (int i = 1; i <= k - 1; i++)
                {
                    deltaX[i] = xCoords[i] - xCoords[i - 1];
                }
                // D holds the second derivative at each node. D[0] and D[k-1] stay 0 (natural
                // ends), so with only two points D is all zero and the spline is the straight line
                // between them.
                if (k > 2)
                {
                    Single[] A = new Single[k - 1];
                    Single[] B = new Single[k - 1];
                    Single[] C = new Single[k - 1];

                    // Row i of the tridiagonal system uses sub h_i/6, diagonal (h_i + h_{i+1})/3,
                    // super h_{i+1}/6, and the right-hand side is the change in slope at node i.
                    for (int i = 1; i <= k - 2; i++)
                    {
                        B[i] = (deltaX[i] + deltaX[i + 1]) / 3.0f;
                        C[i] = deltaX[i + 1] / 6.0f;
                        A[i] = deltaX[i] / 6.0f;
                        D[i] = (yCoords[i + 1] - yCoords[i]) / deltaX[i + 1] - (yCoords[i] - yCoords[i - 1]) / deltaX[i];
                    }
                    solveTridiag(A, B, C, ref D, k - 2);                       
                }          

                Single[] y2 = new Single[tnw];
                Single[] xvalues = new Single[tnw];
                
                Single fX = 0;
                for (int i = 0; i < tnw; i++)
                {
                    // The grid step is (tew - tsw)/(tnw - 1): tsw = 0, tew = 1, tnw = 5 gives 0,
                    // 0.25, 0.5, 0.75, 1.
                    Single x = tsw + (Single)(i) * ((tew - tsw) / (Single)(tnw - 1));
                    xvalues[i] = x;
                    fX = 0;
                    for (int j = 1; j < k; j++)
                    {
                        // A grid point on a shared node matches two intervals, and both give the
                        // node's y. Grid points outside the node range keep y2 = 0.
                        if ((x >= xCoords[j - 1]) && (x <= xCoords[j]))
                        {
                            h1 = x - xCoords[j - 1];
                            h2 =  xCoords[j] - x;
                            // This is the usual cubic spline form with h1 and h2 as the distances
                            // to the left and right nodes; at h1 = 0 it reduces to yCoords[j-1]
                            // and at h2 = 0 to yCoords[j].
                            followingYPoints = (((-D[j - 1] / 6.0f * (h2 + deltaX[j]) * h1 + yCoords[j - 1]) * h2) +
                                (-D[j] / 6.0f * (h1 + deltaX[j]) * h2 + yCoords[j]) * h1) / deltaX[j];
                            fX = followingYPoints;
                            y2[i] = fX;
                        }
                    }
                }
                // p ends as the index of the largest value, the first one on a tie. For y2 = {1,
                // 4, 2, 3, 2} it is 1. If no value is above y2[0], p stays 0 and tsw is returned.
                int p = 0;
                for (int i = 1; i < tnw; i++)
                {
                    if (y2[i] > y2[p])
                    {
                        p = i;
                    }
                }
                return xvalues[p];
            }
            else
                return 0;
        }

        /// <summary>
        /// Solves a tridiagonal system on indices 1..n with the Thomas algorithm. It overwrites sub
        /// with elimination multipliers, diag with modified pivots and b with the solution.
        /// </summary>
        private static void solveTridiag(Single[] sub, Single[] diag, Single[] sup, ref Single[] b, int n)
        {
            for (int i = 2; i <= n; i++)
            {
                sub[i] = sub[i] / diag[i - 1];
                diag[i] = diag[i] - sub[i] * sup[i - 1];
                b[i] = b[i] - sub[i] * b[i - 1];
            }
            // With n = 1 the elimination loop does nothing and the single unknown is b[1]/diag[1].
            b[n] = b[n] / diag[n];

            for (int i = n - 1; i >= 1; i--)
            {
                b[i] = (b[i] - sup[i] * b[i + 1]) / diag[i];
            }
        }

        /// <summary>
        /// Returns the Pearson correlation of the two series, computed entirely in single precision
        /// after converting matrix1 from double.
        /// </summary>
        public Single Correlation(double[] matrix1, Single[] matrix2)
        {
            Single[] values1 = new Single[matrix1.GetLength(0)];
            Single[] values2 = new Single[matrix2.GetLength(0)];
            for (int i = 0; i < matrix1.GetLength(0); i++)
            {
                values1[i] = (Single)matrix1[i];
            }
            for (int i = 0; i < matrix2.GetLength(0); i++)
            {
                values2[i] = (Single)matrix2[i];
            }

            // Lengths are compared only after both copies are made; a mismatch throws
            // ArgumentException.
            if (values1.Length != values2.Length)
                throw new ArgumentException("values must be the same length");

            var sum1 = 0.0f;
            var sumSq1 = 0.0f;
            var sum2 = 0.0f;
            var sumSq2 = 0.0f;
            var sumProd = 0.0f;

            for (int i = 0; i < values1.Length; i++)
            {
                var v1 = values1[i];
                var v2 = values2[i];

                sum1 += v1;
                sumSq1 += v1 * v1;
                sum2 += v2;
                sumSq2 += v2 * v2;
                sumProd += v1 * v2;
            }

            // Population standard deviations (divided by N). A constant series gives 0 here, which
            // makes the result NaN or infinite.
            var std1 = (Single)System.Math.Sqrt(sumSq1 / values1.Length - sum1 * sum1 / values1.Length / values1.Length);
            var std2 = (Single)System.Math.Sqrt(sumSq2 / values1.Length - sum2 * sum2 / values1.Length / values1.Length);

            // The covariance is computed as mean of products minus product of means. For {1,2,3}
            // and {2,4,6}: (28/3 - 8)/(0.8165·1.633) = 1.
            return (sumProd / values1.Length - sum1 * sum2 / values1.Length / values1.Length) / std1 / std2;
        }

        /// <summary>
        /// Subtracts per-column means from the first eqa_nw columns of inputs3 and a mean from
        /// outputs3 column 0, changing both arrays in place. It returns them in a CVGroups together
        /// with the means used.
        /// </summary>
        private CVGroups meanCenter(double[][] inputs3, double[][] outputs3, double[] spec_mean3, double lab_mean3, int eqa_nw)
        {   //  mean center the input data (training spectra)
            CVGroups retCV = new CVGroups();

            // When no means are given they are computed from these rows. When spec_mean3 is
            // supplied, it and lab_mean3 are applied unchanged, so another set can be centred with
            // the same means.
            if (spec_mean3 == null)
            {
                spec_mean3 = new double[eqa_nw];
                lab_mean3 = 0;
                for (int i = 0; i < inputs3.GetLength(0); i++)
                {
                    for (int j = 0; j < eqa_nw; j++)
                    {
                        spec_mean3[j] = spec_mean3[j] + inputs3[i][j];
                    }
                    lab_mean3 = lab_mean3 + outputs3[i][0];
                }
                for (int j = 0; j < eqa_nw; j++)
                {
                    spec_mean3[j] = spec_mean3[j] / inputs3.GetLength(0);
                }
                lab_mean3 = lab_mean3 / inputs3.GetLength(0);
            }
            for (int i = 0; i < inputs3.GetLength(0); i++)
            {
                for (int j = 0; j < eqa_nw; j++)
                {
                    inputs3[i][j] = inputs3[i][j] - spec_mean3[j];
                }
                outputs3[i][0] = outputs3[i][0] - lab_mean3;
            }

            retCV.inputs3 = inputs3;
            retCV.outputs3 = outputs3;
            retCV.spec_mean3 = spec_mean3;
            retCV.lab_mean3 = lab_mean3;
            return retCV;           
        }

        /// <summary>
        /// Splits the first count samples into a held-out group k (inputs2, outputs2, pos2) and the
        /// remainder (inputs3, outputs3, pos3), copying eqa_nw inputs, the output and the Position
        /// of each sample. groups must be positive, because 0 throws on the integer division.
        /// </summary>
        private CVGroups getCVGroups(List<CVSample> cvsamples, int CVtype, int eqa_nw, int groups, int k, int count)
        {
            CVGroups retCV = new CVGroups();
            retCV.count2 = 0;
            retCV.count3 = 0;

            // Interleaved split: sample i is held out when i % groups == k. For count = 7, groups
            // = 3, k = 1, samples 1 and 4 are held out and the other five go to the remainder.
            if (CVtype > 2)
            {
                for (int i = 0; i < count; i++)
                {
                    if (i % groups == k)
                    {
                        retCV.count2 = retCV.count2 + 1;
                    }
                    else
                    {
                        retCV.count3 = retCV.count3 + 1;
                    }
                }
                retCV.inputs2 = new double[retCV.count2][];
                retCV.outputs2 = new double[retCV.count2][];
                retCV.inputs3 = new double[retCV.count3][];
                retCV.outputs3 = new double[retCV.count3][];
                retCV.pos2 = new int[retCV.count2];
                retCV.pos3 = new int[retCV.count3];
                retCV.count2 = 0;
                retCV.count3 = 0;
                for (int i = 0; i < count; i++)
                {
                    if (i % groups == k)
                    {
                        retCV.inputs2[retCV.count2] = new double[eqa_nw];
                        retCV.outputs2[retCV.count2] = new double[1];
                        for (int j = 0; j < eqa_nw; j++)
                        {
                            retCV.inputs2[retCV.count2][j] = cvsamples.ElementAt(i).Inn[j];
                        }
                        retCV.outputs2[retCV.count2][0] = cvsamples.ElementAt(i).Out;
                        retCV.pos2[retCV.count2] = cvsamples.ElementAt(i).Position;
                        retCV.count2 = retCV.count2 + 1;
                    }
                    else
                    {
                        retCV.inputs3[retCV.count3] = new double[eqa_nw];
                        retCV.outputs3[retCV.count3] = new double[1];
                        for (int j = 0; j < eqa_nw; j++)
                        {
                            retCV.inputs3[retCV.count3][j] = cvsamples.ElementAt(i).Inn[j];
                        }
                        retCV.outputs3[retCV.count3][0] = cvsamples.ElementAt(i).Out;
                        retCV.pos3[retCV.count3] = cvsamples.ElementAt(i).Position;
                        retCV.count3 = retCV.count3 + 1;
                    }
                }
            }
            else
            {
                // Contiguous blocks of count / groups samples, with the last group also taking the
                // remainder. For count = 10, groups = 3, groups 0 and 1 hold 0-2 and 3-5 and group
                // 2 holds 6-9.
                retCV.count2 = count / groups;
                if (k == groups - 1)
                    retCV.count2 = retCV.count2 + count % groups;
                retCV.count3 = count - retCV.count2;
                retCV.inputs2 = new double[retCV.count2][];
                retCV.outputs2 = new double[retCV.count2][];
                retCV.inputs3 = new double[retCV.count3][];
                retCV.outputs3 = new double[retCV.count3][];
                retCV.pos2 = new int[retCV.count2];
                retCV.pos3 = new int[retCV.count3];
                retCV.count2 = 0;
                retCV.count3 = 0;
                for (int i = 0; i < count; i++)
                {
                    // The block width comes from inputs2's length. For the last group that
                    // includes the remainder, so this test catches only the tail of the block, and
                    // the next branch takes the rest (6 and 7 in the example above).
                    if (i > (k * retCV.inputs2.GetLength(0)) - 1 && i < ((k + 1) * retCV.inputs2.GetLength(0)))
                    {
                        retCV.inputs2[retCV.count2] = new double[eqa_nw];
                        retCV.outputs2[retCV.count2] = new double[1];
                        for (int j = 0; j < eqa_nw; j++)
                        {
                            retCV.inputs2[retCV.count2][j] = cvsamples.ElementAt(i).Inn[j];
                        }
                        retCV.pos2[retCV.count2] = cvsamples.ElementAt(i).Position;
                        retCV.outputs2[retCV.count2][0] = cvsamples.ElementAt(i).Out;
                        retCV.count2 = retCV.count2 + 1;
                    }
                    else if (k == groups - 1 && i > count - retCV.inputs2.GetLength(0) - 1)
                    {
                        retCV.inputs2[retCV.count2] = new double[eqa_nw];
                        retCV.outputs2[retCV.count2] = new double[1];
                        for (int j = 0; j < eqa_nw; j++)
                        {
                            retCV.inputs2[retCV.count2][j] = cvsamples.ElementAt(i).Inn[j];
                        }
                        retCV.pos2[retCV.count2] = cvsamples.ElementAt(i).Position;
                        retCV.outputs2[retCV.count2][0] = cvsamples.ElementAt(i).Out;
                        retCV.count2 = retCV.count2 + 1;
                    }
                    else
                    {
                        retCV.inputs3[retCV.count3] = new double[eqa_nw];
                        retCV.outputs3[retCV.count3] = new double[1];
                        for (int j = 0; j < eqa_nw; j++)
                        {
                            retCV.inputs3[retCV.count3][j] = cvsamples.ElementAt(i).Inn[j];
                        }
                        retCV.outputs3[retCV.count3][0] = cvsamples.ElementAt(i).Out;
                        retCV.pos3[retCV.count3] = cvsamples.ElementAt(i).Position;
                        retCV.count3 = retCV.count3 + 1;
                    }
                }
            }
            return retCV;
        }

        /// <summary>
        /// For each row, gHs holds running means of the squared factor scores, each divided by that
        /// factor's mean square over these same rows. gH is the mean of those scaled squares over
        /// factors startfactors-1..factors-1. startfactors must be at least 1.
        /// </summary>
        private HValues getHValues(PartialLeastSquaresAnalysis pls, double[][] inputs, int factors, int startfactors)
        {
            HValues retH = new HValues();
            retH.gH = new double[inputs.GetLength(0)];
            retH.gHs = new double[inputs.GetLength(0)][];
            for (int i = 0; i < inputs.GetLength(0); i++)
            {
                retH.gHs[i] = new double[factors];
            }
            retH.nH = new double[inputs.GetLength(0)][];
            for (int i = 0; i < inputs.GetLength(0); i++)
            {
                retH.nH[i] = new double[10];
            }
            double[][] lv = new double[inputs.GetLength(0)][];
            double[] gHd = new double[inputs.GetLength(0)];
            double[] v = new double[factors];
            // Projects each row onto the first factors columns of pls.Weights, summing over
            // pls.NumberOfInputs input columns.
            for (int i = 0; i < inputs.GetLength(0); i++)
            {
                lv[i] = new double[factors];
                for (int j = 0; j < factors; j++)
                {
                    for (int k = 0; k < pls.NumberOfInputs; k++)
                    {
                        lv[i][j] = lv[i][j] + inputs[i][k] * pls.Weights[k][j];
                    }
                }
            }
            // v[j] is the mean square of factor j's scores; a zero value makes the later divisions
            // NaN or infinite.
            for (int j = 0; j < factors; j++)
            {
                for (int i = 0; i < inputs.GetLength(0); i++)
                {
                    v[j] = v[j] + (lv[i][j] * lv[i][j]);
                }
                v[j] = v[j] / inputs.GetLength(0);
            }

            // With scaled squares {1, 4, 1} and startfactors = 2: gHs = {1, 2.5, 2} and gH = (4 +
            // 1)/2 = 2.5.
            for (int i = 0; i < inputs.GetLength(0); i++)
            {
                for (int j = 0; j < factors; j++)
                {
                    gHd[i] = gHd[i] + ((lv[i][j] * lv[i][j]) / v[j]);
                    retH.gHs[i][j] = gHd[i] / (j + 1);
                }
                // Resets the row's running sum so that gH covers only the chosen factor window.
                gHd[i] = 0.0;
                for (int j = (startfactors - 1); j < factors; j++)
                {
                    gHd[i] = gHd[i] + ((lv[i][j] * lv[i][j]) / v[j]);
                }
                gHd[i] = gHd[i] / (factors - startfactors + 1);
                retH.gH[i] = gHd[i];
            }
            return retH;
        }

        /// <summary>
        /// Scores the rows of inputt against the reference rows of inputs, and scales every squared
        /// score or distance by the reference set's per-factor mean square. nH and nN are ten wide,
        /// but only slot 0 is filled.
        /// </summary>
        private HValues getHValues(PartialLeastSquaresAnalysis pls, double[][] inputt, double[][] inputs, int factors, int startfactors)
        {
            HValues retH = new HValues();
            retH.gH = new double[inputt.GetLength(0)];
            retH.gHs = new double[inputt.GetLength(0)][];
            for (int i = 0; i < inputt.GetLength(0); i++)
            {
                retH.gHs[i] = new double[factors];
            }
            retH.nH = new double[inputt.GetLength(0)][];
            for (int i = 0; i < inputt.GetLength(0); i++)
            {
                retH.nH[i] = new double[10];
            }
            retH.nHs = new double[inputt.GetLength(0)][];
            for (int i = 0; i < inputt.GetLength(0); i++)
            {
                retH.nHs[i] = new double[factors];
            }
            retH.nN = new int[inputt.GetLength(0)][];
            for (int i = 0; i < inputt.GetLength(0); i++)
            {
                retH.nN[i] = new int[10];
            }
            double[][] lvt = new double[inputt.GetLength(0)][];
            double[] gHd = new double[inputt.GetLength(0)];
            double[] v = new double[factors];
            for (int i = 0; i < inputt.GetLength(0); i++)
            {
                lvt[i] = new double[factors];
                for (int j = 0; j < factors; j++)
                {
                    for (int k = 0; k < pls.NumberOfInputs; k++)
                    {
                        lvt[i][j] = lvt[i][j] + inputt[i][k] * pls.Weights[k][j];
                    }
                }
            }
            double[][] lv = new double[inputs.GetLength(0)][];
            for (int i = 0; i < inputs.GetLength(0); i++)
            {
                lv[i] = new double[factors];
                for (int j = 0; j < factors; j++)
                {
                    for (int k = 0; k < pls.NumberOfInputs; k++)
                    {
                        lv[i][j] = lv[i][j] + inputs[i][k] * pls.Weights[k][j];
                    }
                }
            }
            for (int j = 0; j < factors; j++)
            {
                for (int i = 0; i < inputs.GetLength(0); i++)
                {
                    v[j] = v[j] + (lv[i][j] * lv[i][j]);
                }
                v[j] = v[j] / inputs.GetLength(0);
            }

            for (int i = 0; i < inputt.GetLength(0); i++)
            {
                double[] gHl = new double[factors];
                Double gWel = 0;
                // gHs[i][j] is the running average over factors 0..j.
                for (int j = 0; j < factors; j++)
                {
                    gHl[j] = gHl[j] + ((lvt[i][j] * lvt[i][j]) / v[j]);
                    gWel = gWel + gHl[j];
                    retH.gHs[i][j] = gWel / (j + 1);
                }
                // gH here is the root mean square of the running means in the window: gHs = {1,
                // 2.5, 2} with startfactors = 2 gives sqrt((6.25 + 4)/2) ≈ 2.26.
                for (int j = (startfactors - 1); j < factors; j++)
                {
                    gHd[i] = gHd[i] + ((retH.gHs[i][j]) * (retH.gHs[i][j]));
                }
                gHd[i] = gHd[i] / (factors - startfactors + 1);
                retH.gH[i] = System.Math.Sqrt(gHd[i]);
            }

            // For each new row, nHs[i][j] for j ≥ 1 is the smallest scaled squared distance to any
            // reference row over the first j factors, divided by j + 1. nHs[i][0] stays 0.
            for (int i = 0; i < inputt.GetLength(0); i++)
            {
                Double dp = 100000;
                int ip = 0;

                for (int j = 1; j < factors; j++)
                {
                    dp = 100000;
                    ip = 0;
                    for (int k = 0; k < inputs.GetLength(0); k++)
                    {
                        Double dt = 0;
                        for (int l = 0; l < j; l++)
                        {
                            dt = dt + ((lvt[i][l] - lv[k][l]) * (lvt[i][l] - lv[k][l])) / v[l];
                        }
                        dt = dt / (j + 1);
                        // Distances of 1e-5 or less are ignored, so a reference row identical to
                        // the new row is never its own neighbour. If no row qualifies, the
                        // starting 100000 is kept.
                        if (dt > 0.00001 && dt < dp)
                        {
                            dp = dt;
                            ip = k;
                        }
                    }
                    retH.nHs[i][j] = dp;
                }
                // The nearest reference row over the factor window is found without the 1e-5
                // exclusion, and the first row wins a tie. Its averaged distance goes to nH[i][0]
                // and its index to nN[i][0]; with no reference rows these stay 100000 and 0.
                Double dm = 100000;
                int im = 0;
                for (int j = 0; j < inputs.GetLength(0); j++)
                {
                    Double d = 0;
                    for (int k = (startfactors - 1); k < factors; k++)
                    {
                        d = d + ((lvt[i][k] - lv[j][k]) * (lvt[i][k] - lv[j][k])) / v[k];
                    }
                    if (d < dm)
                    {
                        dm = d;
                        im = j;
                    }
                }
                retH.nH[i][0] = dm / (factors - startfactors + 1);
                retH.nN[i][0] = im;
            }
            return retH;
        }

        /// <summary>
        /// Computes the same values as the single-set PartialLeastSquaresAnalysis overload, but
        /// reads pls.Weights as a rectangular [input, factor] array.
        /// </summary>
        private HValues getHValues(PLShome pls, double[][] inputs, int factors, int startfactors)
        {
            HValues retH = new HValues();
            retH.gH = new double[inputs.GetLength(0)];
            retH.gHs = new double[inputs.GetLength(0)][];
            for (int i = 0; i < inputs.GetLength(0); i++)
            {
                retH.gHs[i] = new double[factors];
            }
            retH.nH = new double[inputs.GetLength(0)][];
            for (int i = 0; i < inputs.GetLength(0); i++)
            {
                retH.nH[i] = new double[10];
            }
            double[][] lv = new double[inputs.GetLength(0)][];
            double[] gHd = new double[inputs.GetLength(0)];
            double[] v = new double[factors];
            for (int i = 0; i < inputs.GetLength(0); i++)
            {
                lv[i] = new double[factors];
                for (int j = 0; j < factors; j++)
                {
                    for (int k = 0; k < pls.NumberOfInputs; k++)
                    {
                        lv[i][j] = lv[i][j] + inputs[i][k] * pls.Weights[k,j];
                    }
                }
            }
            for (int j = 0; j < factors; j++)
            {
                for (int i = 0; i < inputs.GetLength(0); i++)
                {
                    v[j] = v[j] + (lv[i][j] * lv[i][j]);
                }
                v[j] = v[j] / inputs.GetLength(0);
            }

            for (int i = 0; i < inputs.GetLength(0); i++)
            {
                for (int j = 0; j < factors; j++)
                {
                    gHd[i] = gHd[i] + ((lv[i][j] * lv[i][j]) / v[j]);
                    retH.gHs[i][j] = gHd[i] / (j + 1);
                }
                gHd[i] = 0.0;
                for (int j = (startfactors - 1); j < factors; j++)
                {
                    gHd[i] = gHd[i] + ((lv[i][j] * lv[i][j]) / v[j]);
                }
                gHd[i] = gHd[i] / (factors - startfactors + 1);
                retH.gH[i] = gHd[i];
            }
            return retH;
        }

        /// <summary>
        /// Computes the same values as the two-set PartialLeastSquaresAnalysis overload, including
        /// the 1e-5 exclusion and the root-mean-square gH, but reads pls.Weights as a rectangular
        /// [input, factor] array.
        /// </summary>
        private HValues getHValues(PLShome pls, double[][] inputt, double[][] inputs, int factors, int startfactors)
        {
            HValues retH = new HValues();
            retH.gH = new double[inputt.GetLength(0)];
            retH.gHs = new double[inputt.GetLength(0)][];
            for (int i = 0; i < inputt.GetLength(0); i++)
            {
                retH.gHs[i] = new double[factors];
            }
            retH.nH = new double[inputt.GetLength(0)][];
            for (int i = 0; i < inputt.GetLength(0); i++)
            {
                retH.nH[i] = new double[10];
            }
            retH.nHs = new double[inputt.GetLength(0)][];
            for (int i = 0; i < inputt.GetLength(0); i++)
            {
                retH.nHs[i] = new double[factors];
            }
            retH.nN = new int[inputt.GetLength(0)][];
            for (int i = 0; i < inputt.GetLength(0); i++)
            {
                retH.nN[i] = new int[10];
            }
            double[][] lvt = new double[inputt.GetLength(0)][];
            double[] gHd = new double[inputt.GetLength(0)];
            double[] v = new double[factors];
            for (int i = 0; i < inputt.GetLength(0); i++)
            {
                lvt[i] = new double[factors];
                for (int j = 0; j < factors; j++)
                {
                    for (int k = 0; k < pls.NumberOfInputs; k++)
                    {
                        lvt[i][j] = lvt[i][j] + inputt[i][k] * pls.Weights[k,j];
                    }
                }
            }
            double[][] lv = new double[inputs.GetLength(0)][];
            for (int i = 0; i < inputs.GetLength(0); i++)
            {
                lv[i] = new double[factors];
                for (int j = 0; j < factors; j++)
                {
                    for (int k = 0; k < pls.NumberOfInputs; k++)
                    {
                        lv[i][j] = lv[i][j] + inputs[i][k] * pls.Weights[k,j];
                    }
                }
            }
            for (int j = 0; j < factors; j++)
            {
                for (int i = 0; i < inputs.GetLength(0); i++)
                {
                    v[j] = v[j] + (lv[i][j] * lv[i][j]);
                }
                v[j] = v[j] / inputs.GetLength(0);
            }

            for (int i = 0; i < inputt.GetLength(0); i++)
            {
                double[] gHl = new double[factors];
                Double gWel = 0;
                for (int j = 0; j < factors; j++)
                {
                    gHl[j] = gHl[j] + ((lvt[i][j] * lvt[i][j]) / v[j]);
                    gWel = gWel + gHl[j];
                    retH.gHs[i][j] = gWel / (j + 1);
                }
                for (int j = (startfactors - 1); j < factors; j++)
                {
                    gHd[i] = gHd[i] + ((retH.gHs[i][j]) * (retH.gHs[i][j]));
                }
                gHd[i] = gHd[i] / (factors - startfactors + 1);
                retH.gH[i] = System.Math.Sqrt(gHd[i]);
            }

            for (int i = 0; i < inputt.GetLength(0); i++)
            {
                Double dp = 100000;
                int ip = 0;

                for (int j = 1; j < factors; j++)
                {
                    dp = 100000;
                    ip = 0;
                    for (int k = 0; k < inputs.GetLength(0); k++)
                    {
                        Double dt = 0;
                        for (int l = 0; l < j; l++)
                        {
                            dt = dt + ((lvt[i][l] - lv[k][l]) * (lvt[i][l] - lv[k][l])) / v[l];
                        }
                        dt = dt / (j + 1);
                        if (dt > 0.00001 && dt < dp)
                        {
                            dp = dt;
                            ip = k;
                        }
                    }
                    retH.nHs[i][j] = dp;
                }
                Double dm = 100000;
                int im = 0;
                for (int j = 0; j < inputs.GetLength(0); j++)
                {
                    Double d = 0;
                    for (int k = (startfactors - 1); k < factors; k++)
                    {
                        d = d + ((lvt[i][k] - lv[j][k]) * (lvt[i][k] - lv[j][k])) / v[k];
                    }
                    if (d < dm)
                    {
                        dm = d;
                        im = j;
                    }
                }
                retH.nH[i][0] = dm / (factors - startfactors + 1);
                retH.nN[i][0] = im; 
            }
            return retH;
        }

    }
}
