/*
 * Smooths, interpolates and compares data series, splits samples into cross-validation folds, and
 * measures scaled score distances for a partial least squares model. SG gets its filter weights
 * from SGcoeff, which builds a (p+1)-square least-squares normal matrix, factors it with LUDCMP
 * and solves it with LUBKSB; all three use 1-based arrays whose slot 0 is unused. SG also writes
 * the fields preoffset and postoffset, which record how many leading and trailing outputs it
 * leaves at zero. getCVGroups puts the k-th fold in the ...2 members of CVGroups and the rest in
 * the ...3 members, which meanCenter can then center in place. The two getHValues overloads
 * project rows onto the PLS weights and return scaled score distances in HValues.
 */
using Alligator;
using NLog;
using NLog.Config;
using NLog.Targets;
using OxyPlot.Series;
using Accord.Math;
using Accord.MachineLearning;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Scanner
{
    public partial class P1redictionNew
    {

        /// <summary>
        /// Returns the smaller of two ints, and ia when they are equal; SGcoeff uses it to keep
        /// each anti-diagonal inside the normal matrix.
        /// </summary>
        private int IMin(int ia, int ib)
        {
            if (ia <= ib)
            {
                return ia;
            }
            else
            {
                return ib;
            }
        }

        /// <summary>
        /// Each output y[i] is the dot product of the SGcoeff weights with the window
        /// X[i-m]..X[i+o]. Outputs closer than m to the start or o to the end stay 0, and X must
        /// hold at least wave values. n, m, o and p go straight to SGcoeff, so a combination it
        /// rejects gives all-zero weights and an all-zero result.
        /// </summary>
        public float[] SG(float[] X, int n, int m, int o, int p, int wave)
        {
            //*
            //*   This subroutine employs a Savitzky-Golay smooth to calculate the smoothed
            //*   0th, 1st, or 2nd derivatives of the data.
            //*
            //*    PARAMETERS ....
            //*
            //*        X       : an array containing the data
            //*        N       : the derivative to be computed
            //*        M       : number of left points to be used
            //*        O       : number of right points to be used
            //*        P       : order of smoothing polynomial
            //*        WAVE    : number of data points in X
            //*
            //*        INDEX   : an array containing the offset of each filter point
            //*
            //*        C       : an array of the Savitzky-Golay smoothing coefficients.  These coefficients are
            //*                  generated in the subroutine SGCOEFF.
            //*

            float[] y = new float[wave];
            // The weights come back in the same slot order that index is built in below, so c[j]
            // multiplies X[i + index[j]].
            float[] c = SGcoeff(n,  m,  o,  p);
            int[] index = new int[m + o + 1];
            //C
            //C     Adjust index array to appropriate values at the endpoints
            //C
            int mm, oo, pp, k;
            mm = m;
            oo = o;
            pp = p;
            index[0] = 0;
            k = 3;
            // k grows by 2 while i grows by 1, so i - k + 1 equals -i: with m = 3 the left slots
            // get offsets -1, -2, -3.
            for (int i = 1; i < mm + 1; i++)
            {
                index[i] = i - k + 1;
                k = k + 2;
            }
            k = 2;
            for (int i = mm + 1; i < mm + oo + 1; i++)
            {
                // The first right slot i = m+1 gets offset o and the last slot gets offset 1,
                // matching SGcoeff's layout.
                index[i] = mm + oo + 1 - i;
                k = k + 2;
            }
            string info;
            info = "\n Number of left points .......: " + mm.ToString() + "\n";
            info = info + " Number of right points ......: " + oo.ToString() + "\n";
            info = info + " Order of smoothing polynomial: " + pp.ToString() + "\n\n";
            info = info + " Savitzky-Golay Filter Coefficients:\n";
            for (int i = 0; i < mm + oo + 1; i++) info = info + "\t " + c[i].ToString() + "\t" + index[i].ToString() + "\n";
            // The loop runs only where the whole window m..o fits inside X, so X[i + index[j]]
            // stays in range.
            for (int i = mm; i < wave - oo; i++)
            {
                y[i] = 0;
                int j = 0;
                for (; j < mm + oo + 1; j++)
                {
                    y[i] = y[i] + c[j] * X[i + index[j]];
                };
            };
            // Tells callers that y[0..m-1] and y[wave-o..wave-1] were not filtered and hold 0.
            preoffset = mm;
            postoffset = oo;
            return (y);
        }


        //c     Calculate coefficients of Savitzky-Golay filter
        //c
        private float[] SGcoeff(int n, int m, int o, int p)
        {
            // Fits a degree-p polynomial by least squares to the window z = -m..o and returns, for
            // each z, the weight that point gets in polynomial coefficient n of the fit. The
            // normal matrix, the solve vector and indx are 1-based, which is why they are sized
            // dim+2.
            int length = m + o + 1;
            int dim = m + o;

            int d;
            int[] indx = new int[dim + 2];
            float sum, opow;
            float[][] aa = new float[dim + 2][];
            float[] a;

            for (int k = 0; k < dim + 2; k++)
            {
                aa[k] = new float[dim + 2];
            }
            int tm, to, tn, tp;
            int tln,    tdim;
            a = new float[dim + 2];
            float[] om = new float[length];
            tln = m + o + 1;
            tdim = m + o;
            tm = m;
            to = o;
            tn = n;
            tp = p;
            // Returns all-zero weights when m or o is negative, when n exceeds p, or when p
            // exceeds m+o, that is, when the window has fewer points than the polynomial has
            // coefficients.
            if ((((tln < tm + to + 1) || (tm < 0) || (to < 0) || (tn > tp) || (tp > tdim)) || (tm + to < tp)))
            {
                return om;
            }
            else
            {
                //c
                //c     Zero A matrix and B vector
                //c
                for (int i = 1; i <= tdim + 1; i++)
                {
                    for (int j = 1; j <= tdim + 1; j++)
                    {
                        aa[i][j] = 0;
                    }
                    a[i] = 0;
                    indx[i] = 0;
                }
                //c
                //c        Calculate A and B arrays
                //c
                for (int i = 0; i <= 2 * tp; i++)
                {
                    sum = 0.0f;
                    if (i == 0) sum = 1.0f;
                    for (int j = 1; j <= to; j++) sum = sum + (float)Math.Pow(j, i);
                    for (int j = 1; j <= tm; j++) sum = sum + (float)Math.Pow(-j, i);
                    // d = min(i, 2p - i) keeps the anti-diagonal inside the (p+1)-square, and l
                    // steps by 2 so (i+l)/2 and (i-l)/2 are whole. Example p = 2, i = 3: d = 1, l
                    // = -1 and 1, filling cells (2,3) and (3,2).
                    d = IMin(i, 2 * tp - i);
                    int l = -d;
                    do
                    {
                        aa[1 + (i + l) / 2][1 + (i - l) / 2] = sum;
                        l = l + 2;
                    }
                    while (!(l > d));
                }
                //c
                //c     Solve linear equations
                //c
                LUDCMP(aa, tp + 1, tdim + 1, indx);
                for (int i = 1; i <= tp + 1; i++) a[i] = 0;
                // Solving against the unit vector e(n+1) yields column n+1 of the inverse of the
                // symmetric normal matrix, so a[k+1] is the weight of z^k in the formula for
                // fitted coefficient n.
                a[tn + 1] = 1.0f;
                //c
                //c     A holds the coefficients of the polynomial for sum(a(j+m+1)*z**j)
                //c        where z=-m to z=o
                //c

                a = LUBKSB(aa, tp + 1, tdim + 1, indx, a);
                for (int i = 1; i <= tln; i++) om[i - 1] = 0;
                // Evaluates that polynomial at each offset z (opow = z^k) and stores the result at
                // slot (tln - z) % tln: z = 0 goes to om[0], z = -j to om[j] and z = +j to om[tln
                // - j]. Example m = o = 2: z = -2 goes to om[2] and z = 2 to om[3], matching SG's
                // index array.
                for (int i = -tm; i <= to; i++)
                {
                    sum = a[1];
                    opow = 1.0f;
                    for (int k = 1; k <= tp; k++)
                    {
                        opow = opow * i;
                        sum += a[k + 1] * opow;
                    };
                    int no = (tln - i) % tln + 1;
                    om[no - 1] = sum;
                };
                return om;
            };
        }

        /// <summary>
        /// Crout LU decomposition with implicit scaled partial pivoting, done in place on the
        /// 1-based N-square block of A. Afterwards the upper triangle with its diagonal holds U,
        /// and the strict lower triangle holds L, whose unit diagonal is implied. Returns 1 with A
        /// unchanged when some row's largest magnitude is below 1e-12, otherwise 0. vv has 100
        /// slots, so N must stay below 100.
        /// </summary>
        private int LUDCMP(float[][] A, int N, int np, int[] INDX)
        {
            int nmax = 100;
            float aMax, sum, dum, tiny;
            float[] vv = new float[nmax];
            //c     FIND LARGEST ELEMENT IN EACH ROW
            int imax = 0;

            tiny = 1e-12f;

            for (int i = 1; i <= N; i++)
            {
                aMax = 0.0f;

                for (int j = 1; j <= N; j++)
                {
                    if (Math.Abs(A[i][j]) > aMax) aMax = (float)Math.Abs(A[i][j]);
                }
                if (aMax < tiny)
                {
                    return 1;
                };
                // vv keeps each row's reciprocal largest magnitude, so pivots are compared as if
                // every row were scaled to a largest entry of 1.
                vv[i] = 1.0f / aMax;
            }
            //c     HERE IS THE LOOP OVER COLUMNS OF CROUT'S METHOD
            for (int j = 1; j <= N; j++)
            {
                // Entries above the diagonal in column j only need columns 1..j-1, which are
                // already finished in Crout order.
                for (int i = 1; i < j; i++)
                {
                    sum = A[i][j];
                    for (int k = 1; k < i; k++) sum -= A[i][k] * A[k][j];
                    A[i][j] = sum;
                }
                //c     SEARCH FOR LARGEST PIVOT ELEMENT
                aMax = 0.0f;

                for (int i = j; i <= N; i++)
                {
                    sum = A[i][j];
                    for (int k = 1; k < j; k++) sum -= A[i][k] * A[k][j];
                    A[i][j] = sum;
                    dum = vv[i] * (float)Math.Abs(sum);
                    // Because the test is >=, a tie moves the pivot choice to the later row.
                    if (dum >= aMax)
                    {
                        imax = i;
                        aMax = dum;
                    };
                }
                //c     INTERCHANGE ROWS
                if (j != imax)
                {
                    for (int k = 1; k <= N; k++)
                    {
                        dum = A[imax][k];
                        A[imax][k] = A[j][k];
                        A[j][k] = dum;
                    }
                    vv[imax] = vv[j];
                }
                // INDX[j] records which row was swapped into position j; LUBKSB replays these
                // swaps in the same order.
                INDX[j] = imax;

                // A pivot near zero is replaced by 1e-12 so the division below and the one in
                // LUBKSB stay finite.
                if (Math.Abs(A[j][j]) < tiny)
                    A[j][j] = tiny;
                if (j != N)
                {
                    // Divides the entries below the diagonal in column j by the pivot, turning
                    // them into L multipliers; the last column has none.
                    dum = 1.0f / A[j][j];
                    for (int i = j + 1; i <= N; i++) A[i][j] = A[i][j] * dum;
                }
            }
            return 0;
        }

        /// <summary>
        /// Solves A x = B with the result of LUDCMP and its INDX, overwriting B with x and also
        /// returning it. Forward substitution applies each recorded row swap to B as it goes, then
        /// back substitution divides by the diagonal of U.
        /// </summary>
        private float[] LUBKSB(float[][] A, int N, int np, int[] INDX, float[] B)
        {
            //C
            //C     Subroutine LUBKSB is used to solve the set of linear equations 
            //C     AX=B.  The matrix A is the LU decomposed array calculated in subroutine
            //C     LUDCMP.  The vector INDX stores the permutation of the rows of the
            //C     matrix A, used to maximize partial pivot when obtaining the LU
            //C     decomposition of A.  LUBKSB will return the solution as the vector B.
            float sum;
            int ii = 0;
            for (int i = 1; i <= N; i++)
            {
                int ip = INDX[i];
                sum = B[ip];
                B[ip] = B[i];
                // ii is the first row whose permuted right side is nonzero; until then every
                // forward sum is zero and the inner loop is skipped, and afterwards the loop
                // starts at ii. With SGcoeff's unit right side, the rows before the 1 cost
                // nothing.
                if (ii != 0)
                {
                    for (int j = ii; j <= i - 1; j++) sum -= A[i][j] * B[j];
                }
                else if (sum != 0)
                {
                    ii = i;
                }
                B[i] = sum;
            }
            for (int i = N; i >= 1; i--)
            {
                sum = B[i];
                if (i < N)
                {
                    for (int j = i + 1; j <= N; j++) sum -= A[i][j] * B[j];
                }
                B[i] = sum / A[i][i];
            };
            return B;
        }


        /// <summary>
        /// Fits a natural cubic spline, with zero second derivative at both ends, through (x, y)
        /// and evaluates it at each xvalue. x must be ascending, and y needs at least x.Length
        /// values. Results outside [x[0], x[n-1]] stay 0. Example x = {0, 1, 2}, y = {0, 1, 0}:
        /// M[1] = -1.5, interval 0 gets L = 1.5 and cubic term -0.5, so xvalue 0.5 gives 1.5*0.5 -
        /// 0.5*0.125 = 0.6875.
        /// </summary>
        public double[] NaturalCubicSpline(double[] x, double[] y, double[] xvalue)
        {
            //	Calculate first and second derivatives according to Miller 
            //	for points x=x1 to x=xn interpolated from x(i) and y(i), i=1 to n
            //	Yspl contains spline interpolation
            int i, nm, n1;
            double val = 0;
            double x2 = 0;

            int nP = x.Length;
            int n = nP;
            double[] yspl = new double[xvalue.Length];
            double[] Y = new double[n + 1];
            double[] L = new double[n + 1];
            double[] M = new double[n + 1];
            double[] H = new double[n + 1];
            double[] A = new double[n + 1];
            double[] Z = new double[n + 1];
            double[] D = new double[n + 1];
            double[] Q = new double[n + 1];


            for (i = 0; i < n; i++)
            {
                Y[i] = y[i];
            }


            nm = n - 1;
            //	Calculate step sizes
            for (i = 0; i < nm; i++)
            {
                H[i] = x[i + 1] - x[i];
            }

            //	Calculate middle term in equations
            for (i = 1; i < nm; i++) A[i] = 3 * (Y[i + 1] * H[i - 1] - Y[i] * (x[i + 1] - x[i - 1]) + Y[i - 1] * H[i]) / (H[i] * H[i - 1]);

            //	Solve tridiagonal system of equations

            D[0] = 1;
            Z[0] = 0; //	Boundary condition - Natural spline
            Q[0] = 0; //Boundary condition - Natural spline
            // Forward elimination of the tridiagonal system for the quadratic coefficients M: D is
            // the reduced diagonal, Z the reduced super-diagonal ratio and Q the reduced right
            // side.
            for (i = 1; i < nm; i++)
            {
                D[i] = 2 * (x[i + 1] - x[i - 1]) - H[i - 1] * Z[i - 1];
                Z[i] = H[i] / D[i];
                Q[i] = (A[i] - H[i - 1] * Q[i - 1]) / D[i];
            }

            D[n] = 1; //Boundary condition - Natural spline
            Q[n] = 0; //Boundary condition - Natural spline
            M[n] = 0; //Boundary condition - Natural spline
            // Back substitution runs from n1 = n-1 down to 0. Z and Q at n-1 are never set and
            // stay 0, so M[n-1] = 0, the natural end condition, and each lower M uses the M just
            // found above it.
            for (int j = 0; j <= nm; j++)
            {

                //	Calculate cubic spline parameters;
                n1 = nm - j;


                M[n1] = Q[n1] - Z[n1] * M[n1 + 1];
                // L is the first-derivative coefficient and must be computed while H[n1] still
                // holds the step width, because the next line overwrites H[n1] with the cubic
                // coefficient; swapping the two lines would corrupt L.
                L[n1] = (Y[n1 + 1] - Y[n1]) / H[n1] - H[n1] * (M[n1 + 1] + 2 * M[n1]) / 3;
                H[n1] = (M[n1 + 1] - M[n1]) / (3 * H[n1]);


            }

            //	Interpolate at xvalue
            for (int j = 0; j < yspl.Length; j++)
            {
                // Every interval is scanned, not only the first match. A point exactly on an inner
                // knot meets the equality test and also the next interval at offset 0, and both
                // give Y at that knot. A point equal to the last knot takes Y[n-1].
                for (i = 0; i < nm; i++)
                {


                    if (xvalue[j] >= x[i] && xvalue[j] < x[i + 1])
                    {
                        x2 = xvalue[j] - x[i];
                        val = Y[i] + L[i] * x2 + M[i] * x2 * x2 + H[i] * x2 * x2 * x2;
                        yspl[j] = val;
                    }
                    else if (xvalue[j] == x[i + 1])
                    {
                        yspl[j] = Y[i + 1];
                    }


                }
            }
            return yspl;
        }

        /// <summary>
        /// Builds a natural cubic spline through (xCoords, yCoords), samples it at tnw evenly
        /// spaced x from tsw to tew, and returns the sampled x with the largest spline value; with
        /// one point or none it returns 0. xCoords must be ascending. Samples outside the knot
        /// range count as value 0, so a wide range can return an outside x when every spline value
        /// inside is negative.
        /// </summary>
        public float SpLinePeakPos(float[] xCoords, float[] yCoords, float tsw, float tew, int tnw)
        {
            int n = yCoords.Length;
            //$( Wyszukuje maksimum interpolacji cubic splines
            //********** Cubic Splines & Peak Extraction
            //interpolacja cubic splines
            //tsw start range
            //tew end
            //tnw number of new points
            //n number of points
            //)
            if (n > 1)
            {
                // h holds the second derivatives at the knots; h[0] and h[n-1] are never solved
                // for and stay 0, which makes the spline natural. w[i] is the width of the
                // interval from knot i-1 to knot i, and w[0] is unused.
                float[] h = new float[n];
                float[] w = new float[n];

                for (int i = 1; i <= n - 1; i++)
                {
                    w[i] = xCoords[i] - xCoords[i - 1];
                }

                if (n > 2)
                {
                    float[] a = new float[n - 1];
                    float[] d = new float[n - 1];
                    float[] s = new float[n - 1];
                    // Row i of the second-derivative system reads w[i]/6 * h[i-1] +
                    // (w[i]+w[i+1])/3 * h[i] + w[i+1]/6 * h[i+1] = change in slope at knot i. For
                    // positive widths the diagonal exceeds the sum of the off-diagonals, so
                    // elimination without pivoting meets no zero pivot.
                    for (int i = 1; i <= n - 2; i++)
                    {
                        d[i] = (w[i] + w[i + 1]) / 3;
                        s[i] = w[i + 1] / 6;
                        a[i] = w[i] / 6;
                        h[i] = ((yCoords[i + 1] - yCoords[i]) / w[i + 1]) - ((yCoords[i] - yCoords[i - 1]) / w[i]);
                    }

                    // Passes the 1-based unknown count n-2; the solution overwrites h[1..n-2] in
                    // place.
                    solveTridiag(a, d, s, ref h, n - 2);
                }

                float[] r = new float[tnw];
                float[] rx = new float[tnw];

                float ry = 0;

                for (int i = 0; i < tnw; i++)
                {
                    // The step is (tew - tsw)/(tnw - 1), so sample 0 is tsw and sample tnw-1 is
                    // tew; e.g. tsw = 0, tew = 10 and tnw = 11 sample every 1.0.
                    float rxi = tsw + i * ((tew - tsw) / (tnw - 1));

                    rx[i] = rxi;
                    ry = 0;

                    for (int j = 1; j < n; j++)
                    {
                        if (rxi >= xCoords[j - 1] && rxi <= xCoords[j])
                        {
                            float x1 = rxi - xCoords[j - 1];
                            float x2 = xCoords[j] - rxi;
                            // Cubic spline in second-derivative form, with x1 and x2 the distances
                            // to the left and right knots: at x1 = 0 it reduces to yCoords[j-1]
                            // and at x2 = 0 to yCoords[j], so a sample on an inner knot gets the
                            // same value from both intervals.
                            ry = ((-h[j - 1] / 6 * (x2 + w[j]) * x1 + yCoords[j - 1]) * x2 / w[j]) + ((-h[j] / 6 * (x1 + w[j]) * x2 + yCoords[j]) * x1 / w[j]);
                            r[i] = ry;
                        }
                    }
                }

                int max = 0;

                // max moves to any i whose value exceeds the highest seen so far, so the result is
                // the position of the global maximum.
                for (int i = 1; i < tnw; i++)
                {
                    // The strict > keeps the earliest sample when several tie.
                    if (r[i] > r[max]) max = i;
                }

                return rx[max];
            }
            else return 0;

        }

        /// <summary>
        /// Thomas algorithm on 1-based arrays of length at least n+1. The forward pass overwrites
        /// sub with multipliers, diag with the reduced diagonal and b with the reduced right side;
        /// back substitution then leaves the solution in b[1..n]. sub[1] and sup[n] are not read.
        /// The caller's sub and diag are altered and cannot be reused for another right side.
        /// </summary>
        private static void solveTridiag(float[] sub, float[] diag, float[] sup, ref float[] b, int n)
        {
            // solve linear system with tridiagonal n by n matrix a
            // using Gaussian elimination *without* pivoting
            // where   a(i,i-1) = sub[i]
            //         a(i,i)   = diag[i]
            //         a(i,i+1) = sup[i]
            //               b  = right part, overwritten with the solution
            // b[0] is not used
            
            int i;
            for (i = 2; i <= n; i++)
            {
                sub[i] = sub[i] / diag[i - 1];
                diag[i] = diag[i] - sub[i] * sup[i - 1];
                b[i] = b[i] - sub[i] * b[i - 1];
            }
            b[n] = b[n] / diag[n];
            for (i = n - 1; i >= 1; i--)
            {
                //solution b
                b[i] = (b[i] - sup[i] * b[i + 1]) / diag[i];
            }
        }

        /// <summary>
        /// Returns the Pearson correlation, computed in float from one pass of sums as the
        /// covariance divided by both population standard deviations; lengths that differ throw
        /// ArgumentException. mean_x and mean_y hold sums, not means, and pop_sd holds the
        /// covariance. Example x = {1, 2, 3}, y = {2, 4, 6}: sds 0.8165 and 1.633, covariance
        /// 1.333, result 1. A constant series gives 0/0, which is NaN.
        /// </summary>
        public float Correlation(double[] matrix1, float[] matrix2)
        {
            float[] c1 = new float[matrix1.GetLength(0)];
            float[] c2 = new float[matrix2.GetLength(0)];

            for (int i = 0; i < matrix1.GetLength(0); i++) { c1[i] = (float)matrix1[i]; }
            for (int i = 0; i < matrix2.GetLength(0); i++) { c2[i] = (float)matrix2[i]; }


            if (c1.Length != c2.Length)
                throw new ArgumentException("values must be the same length");

            float sum_sq_x = 0;
            float sum_sq_y = 0;
            float sum_coproduct = 0;
            float mean_x = 0;
            float mean_y = 0;
            for (int i = 0; i < c1.Length; i++)
            {
                float x = c1[i];
                float y = c2[i];
                mean_x += x;
                sum_sq_x += x * x;
                mean_y += y;
                sum_sq_y += y * y;
                sum_coproduct = sum_coproduct + x * y;
            }

            var ssX = (float)(Math.Sqrt(sum_sq_x / c1.Length - mean_x * mean_x / c1.Length / c1.Length));
            var ssY = (float)(Math.Sqrt(sum_sq_y / c1.Length - mean_y * mean_y / c1.Length / c1.Length));
            var pop_sd = sum_coproduct / c1.Length - mean_x * mean_y / c1.Length / c1.Length;
            return (float)(pop_sd / ssX / ssY);
        }
        /// <summary>
        /// One cross-validation split: the ...2 members carry the samples of the chosen fold and
        /// the ...3 members all the others, each as input rows, one-element output rows, sample
        /// positions and a count. spec_mean3 and lab_mean3 hold the means that meanCenter removed
        /// from set 3.
        /// </summary>
        struct CVGroups
        {
            public double[][] inputs2;
            public double[][] outputs2;
            public int[] pos2;
            public int count2;

            public double[][] inputs3;
            public double[][] outputs3;
            public int[] pos3;
            public int count3;
            public double[] spec_mean3;
            public double lab_mean3;

        }
        
        /// <summary>
        /// Centers set 3 in place, changing the caller's arrays: it subtracts a mean from each of
        /// the first eqa_nw input columns and from output column 0 of every row. With spec_mean3
        /// null the means come from inputs3 itself; passing means returned by an earlier call
        /// applies that same centering to other rows. Only the set 3 members of the result are
        /// filled.
        /// </summary>
        private CVGroups meanCenter(double[][] inputs3, double[][] outputs3, double[] spec_mean3, double lab_mean3, int eqa_nw)
        {
            CVGroups r = new CVGroups();

            // In this case the lab_mean3 argument is replaced by the computed value. With zero
            // rows the means are 0/0, which is NaN, and no row is changed.
            if (spec_mean3 == null)
            {
                spec_mean3 = new double[eqa_nw];
                lab_mean3 = 0;
                for (int i = 0; i < inputs3.GetLength(0); i++)
                {
                    for (int j = 0; j < eqa_nw; j++)
                    {
                        spec_mean3[j] += inputs3[i][j];
                    } 
                    lab_mean3 +=outputs3[i][0];
                }
                for (int j = 0; j < eqa_nw; j++)
                {
                    spec_mean3[j] /= inputs3.GetLength(0);
                }
                lab_mean3 /= inputs3.GetLength(0);
            }

            for (int i = 0; i < inputs3.GetLength(0); i++)
            {
                for (int j = 0; j < eqa_nw; j++)
                {
                    inputs3[i][j] -= spec_mean3[j];
                }
                outputs3[i][0] -= lab_mean3;
            }

            r.inputs3 = inputs3;
            r.outputs3 = outputs3;
            r.spec_mean3 = spec_mean3;
            r.lab_mean3 = lab_mean3;
            return r;
        }

        /// <summary>
        /// Puts fold k of the first count samples into set 2 and all others into set 3, keeping
        /// sample order and copying eqa_nw inputs, Out and Position for each. Both branches count
        /// first to size the arrays, then reset count2 and count3 and reuse them as write
        /// positions, so the final counts equal the array lengths.
        /// </summary>
        private CVGroups getCVGroups(List<CVSample> cvsamples, int CVtype, int eqa_nw, int groups, int k, int count)
        {
            CVGroups r = new CVGroups();

            r.count2 = 0;
            r.count3 = 0;

            // CVtype above 2 interleaves the folds: sample i belongs to fold i % groups. Example
            // count = 10, groups = 3, k = 1: samples 1, 4 and 7 go to set 2 and the other seven to
            // set 3.
            if (CVtype > 2)
            {
                for (int i = 0; i < count; i++)
                {
                    if (i % groups == k) r.count2 += 1;
                    else r.count3 += 1;
                }
                r.inputs2 = new double[r.count2][];
                r.outputs2 = new double[r.count2][];
                r.inputs3 = new double[r.count3][];
                r.outputs3 = new double[r.count3][];
                r.pos2 = new int[r.count2];
                r.pos3 = new int[r.count3];
                  
                r.count2 = 0;
                r.count3 = 0;
                for (int i = 0; i < count; i++)
                {
                    if (i % groups == k)
                    {
                        r.inputs2[r.count2] = new double[eqa_nw];
                        r.outputs2[r.count2] = new double[1];

                        for (int j = 0; j < eqa_nw; j++)
                        {
                            r.inputs2[r.count2][j] = cvsamples.ElementAt(i).Inn[j];
                        }
                        r.outputs2[r.count2][0] = cvsamples.ElementAt(i).Out;
                        r.pos2[r.count2] = cvsamples.ElementAt(i).Position;
                        r.count2 += 1;
                    }
                    else
                    {
                        r.inputs3[r.count3] = new double[eqa_nw];
                        r.outputs3[r.count3] = new double[1];

                        for (int j = 0; j < eqa_nw; j++)
                        {
                            r.inputs3[r.count3][j] = cvsamples.ElementAt(i).Inn[j];
                        }
                        r.outputs3[r.count3][0] = cvsamples.ElementAt(i).Out;
                        r.pos3[r.count3] = cvsamples.ElementAt(i).Position;
                        r.count3 += 1;
                    }

                }
            }
            else
            {
                // Otherwise the folds are contiguous blocks of count/groups samples, and the last
                // fold also takes the remainder. Example count = 10, groups = 3: fold 0 is samples
                // 0-2, fold 1 is 3-5 and fold 2 is 6-9.
                r.count2 = count / groups;
                if (k == groups - 1)
                {
                    r.count2 += count % groups;
                }
                r.count3 = count - r.count2;
                r.inputs2 = new double[r.count2][];
                r.outputs2 = new double[r.count2][];
                r.inputs3 = new double[r.count3][];
                r.outputs3 = new double[r.count3][];
                r.pos2 = new int[r.count2];
                r.pos3 = new int[r.count3];

                r.count2 = 0;
                r.count3 = 0;

                for (int i = 0; i < count; i++)
                {
                    // The block test uses the current fold's size, which for the last fold
                    // includes the remainder: with count = 10, groups = 3, k = 2 it accepts i from
                    // 8 to 11, so only 8 and 9, and the test below brings in 6 and 7.
                    if (i > k * r.inputs2.GetLength(0) - 1 && i < (k + 1) * r.inputs2.GetLength(0))
                    {
                        r.inputs2[r.count2] = new double[eqa_nw];
                        r.outputs2[r.count2] = new double[1];

                        for (int j = 0; j < eqa_nw; j++)
                        {

                            r.inputs2[r.count2][j] = cvsamples.ElementAt(i).Inn[j];
                        }
                        r.pos2[r.count2] = cvsamples.ElementAt(i).Position;
                        r.outputs2[r.count2][0] = cvsamples.ElementAt(i).Out;
                        r.count2 += 1;
                        continue;
                    }
                    // For the last fold this takes each of the last count2 samples, from index
                    // count - count2 on, so the fold ends at the final sample.
                    if (k == groups - 1 && i > count - r.inputs2.GetLength(0) - 1)
                    {
                        r.inputs2[r.count2] = new double[eqa_nw];
                        r.outputs2[r.count2] = new double[1];

                        for (int j = 0; j < eqa_nw; j++)
                        {
                            r.inputs2[r.count2][j] = cvsamples.ElementAt(i).Inn[j];
                        }
                        r.pos2[r.count2] = cvsamples.ElementAt(i).Position;
                        r.outputs2[r.count2][0] = cvsamples.ElementAt(i).Out;
                        r.count2 += 1;
                        continue;
                    }
                    r.inputs3[r.count3] = new double[eqa_nw];
                    r.outputs3[r.count3] = new double[1];

                    for (int j = 0; j < eqa_nw; j++)
                    {
                        r.inputs3[r.count3][j] = cvsamples.ElementAt(i).Inn[j];
                    }
                    r.outputs3[r.count3][0] = cvsamples.ElementAt(i).Out;
                    r.pos3[r.count3] = cvsamples.ElementAt(i).Position;
                    r.count3 += 1;
                }
            }
            return r;
        }
        /// <summary>
        /// Per-sample measures in PLS score space: gH is an aggregate value, gHs holds a value per
        /// number of factors, nH and nHs hold nearest-training-row distances, and nN holds the
        /// index of that row. nH and nN rows get 10 slots, of which the getHValues methods fill at
        /// most slot 0.
        /// </summary>
        struct HValues
        {
            public double[] gH;
            public double[][] gHs;
            public double[][] nH;
            public double[][] nHs;

            public int[][] nN;
        }

        /// <summary>
        /// Projects each row onto the first factors columns of pls.Weights to get scores, divides
        /// each squared score by that factor's mean squared score over the same rows, and averages.
        /// gHs[k][j] averages over factors 1..j+1, and gH[k] averages over factors
        /// startfactors..factors, counted from 1. nH is left zero, and nHs and nN stay null.
        /// </summary>
        private HValues getHValues(Accord.Statistics.Analysis.PartialLeastSquaresAnalysis pls, double[][] inputs, int factors, int startfactors)
        {
            HValues r = new HValues();

            r.gH = new double[inputs.GetLength(0)];
            r.gHs = new double[inputs.GetLength(0)][];
            for (int i = 0; i < inputs.GetLength(0); i++) r.gHs[i] = new double[factors];
            r.nH = new double[inputs.GetLength(0)][];
            for (int i = 0; i < inputs.GetLength(0); i++) r.nH[i] = new double[10];
            double[][] Ttest = new double[inputs.GetLength(0)][];
            double[] ghsum = new double[inputs.GetLength(0)];
            double[] tstvar = new double[factors];
            for (int k = 0; k < inputs.GetLength(0); k++)
            {
                Ttest[k] = new double[factors];

                for (int j = 0; j < factors; j++)
                {
                    for (int i = 0; i < pls.NumberOfInputs; i++)
                    {
                        // Only the first pls.NumberOfInputs columns of each row are read, and no
                        // centering is applied here.
                        Ttest[k][j] = Ttest[k][j] + inputs[k][i] * pls.Weights[i][j];
                    }
                }
            }
            for (int j = 0; j < factors; j++)
            {
                for (int k = 0; k < inputs.GetLength(0); k++)
                {
                    // tstvar[j] is the plain mean of the squared scores, which equals their
                    // variance only when the scores average to zero, as they do for mean-centered
                    // rows.
                    tstvar[j] += (Ttest[k][j] * Ttest[k][j]);
                }
                tstvar[j] /= inputs.GetLength(0);
            }


            for (int k = 0; k < inputs.GetLength(0); k++)
            {
                for (int j = 0; j < factors; j++)
                {
                    ghsum[k] += (Ttest[k][j] * Ttest[k][j] / tstvar[j]);
                    r.gHs[k][j] = (ghsum[k] / (j + 1));
                }
                // ghsum held the running sum above and must be reset before the range sum. Example
                // factors = 5, startfactors = 3: j runs 2, 3, 4 and the sum is divided by 3.
                ghsum[k] = 0;
                for (int j = startfactors - 1; j < factors; j++)
                {
                    ghsum[k] += (Ttest[k][j] * Ttest[k][j] / tstvar[j]);

                }
                ghsum[k] /= (factors - startfactors + 1);
                r.gH[k] = ghsum[k];
            }
            return r;
        }

        /// <summary>
        /// Scores the test rows inputt and the training rows inputs the same way, but scales by the
        /// mean squared training scores, so test samples are measured against the training spread.
        /// It also finds, for each test row, the nearest training row in scaled score space.
        /// </summary>
        private HValues getHValues(Accord.Statistics.Analysis.PartialLeastSquaresAnalysis pls, double[][] inputt, double[][] inputs, int factors, int startfactors)
        {
            HValues r = new HValues();

            r.gH = new double[inputt.GetLength(0)];
            r.gHs = new double[inputt.GetLength(0)][];
            for (int i = 0; i < inputt.GetLength(0); i++) r.gHs[i] = new double[factors];
            r.nH = new double[inputt.GetLength(0)][];
            for (int i = 0; i < inputt.GetLength(0); i++) r.nH[i] = new double[10];
            r.nHs = new double[inputt.GetLength(0)][];
            for (int i = 0; i < inputt.GetLength(0); i++) r.nHs[i] = new double[factors];
            r.nN = new int[inputt.GetLength(0)][];
            for (int i = 0; i < inputt.GetLength(0); i++) r.nN[i] = new int[10];

            double[][] Ttest = new double[inputt.GetLength(0)][];

            double[] ghsum = new double[inputt.GetLength(0)];
            double[] tstvar = new double[factors];


            for (int k = 0; k < inputt.GetLength(0); k++)
            {
                Ttest[k] = new double[factors];

                for (int j = 0; j < factors; j++)
                {
                    for (int i = 0; i < pls.NumberOfInputs; i++)
                    {
                        Ttest[k][j] = Ttest[k][j] + inputt[k][i] * pls.Weights[i][j];
                    }
                }
            }
            double[][] Ttrain = new double[inputs.GetLength(0)][];
            for (int k = 0; k < inputs.GetLength(0); k++)
            {
                Ttrain[k] = new double[factors];

                for (int j = 0; j < factors; j++)
                {
                    for (int i = 0; i < pls.NumberOfInputs; i++)
                    {
                        Ttrain[k][j] = Ttrain[k][j] + inputs[k][i] * pls.Weights[i][j];
                    }
                }
            }

            for (int j = 0; j < factors; j++)
            {
                for (int k = 0; k < inputs.GetLength(0); k++)
                {
                    tstvar[j] += (Ttrain[k][j] * Ttrain[k][j]);
                }
                tstvar[j] /= inputs.GetLength(0);
            }

            // gHs[k][j] is the running average of the scaled squared scores over factors 1..j+1,
            // as in the other overload, but gH[k] here is the root mean square of those running
            // averages over factors startfactors..factors, not a plain average of the scaled
            // scores.
            for (int k = 0; k < inputt.GetLength(0); k++)
            {
                double[] pH = new double[factors];
                double tgH = 0;
                for (int j = 0; j < factors; j++)
                {
                    pH[j] += (Ttest[k][j]-0) * (Ttest[k][j]-0) / tstvar[j];
                    tgH += pH[j];
                    r.gHs[k][j] = (tgH / (j + 1));
                }

                for (int j = startfactors - 1; j < factors; j++)
                {
                    ghsum[k] += r.gHs[k][j] * r.gHs[k][j];

                }
                ghsum[k] /= (factors - startfactors + 1);
                r.gH[k] = Math.Sqrt(ghsum[k]);
            }

            for (int k = 0; k < inputt.GetLength(0); k++)
            {
                double min = 100000;
                int minj = 0;
                // For each factor count j from 1 to factors-1, nHs[k][j] is the smallest scaled
                // squared distance over the first j factors, divided by j + 1, to any training
                // row. Distances at or below 1e-5 are skipped, so a training row identical to the
                // test row is not its own neighbour. nHs[k][0] stays 0, and when no row qualifies
                // the value is 100000.
                for (int j = 1; j < factors; j++)
                {
                    min = 100000;
                    minj = 0;
                    for (int i = 0; i < inputs.GetLength(0); i++)
                    {
                        double sum = 0;
                        for (int a = 0; a < j; a++)
                        {
                            sum += (Ttest[k][a] - Ttrain[i][a]) * (Ttest[k][a] - Ttrain[i][a]) / tstvar[a];
                        }
                        sum /= (j + 1);
                        if ((sum > 0.00001) && (sum < min))
                        {
                            min = sum;
                            minj = i;
                        }
                    }
                    r.nHs[k][j] = min;
                }
                min = 100000;
                minj = 0;
                // This last search uses only factors startfactors..factors and has no near-zero
                // cutoff, so a duplicate training row gives distance 0. nN[k][0] records the
                // winning index, or 0 when every distance is at least 100000.
                for (int i = 0; i < inputs.GetLength(0); i++)
                {
                    double sum = 0;
                    for (int j = startfactors - 1; j < factors; j++)
                    {
                        sum += (Ttest[k][j] - Ttrain[i][j]) * (Ttest[k][j] - Ttrain[i][j]) / tstvar[j];
                    }
                    if (sum < min)
                    {
                        min = sum;
                        minj = i;
                    }
                }

                r.nH[k][0] = min / (factors - startfactors + 1);
                r.nN[k][0] = minj;
            }

            return r;
        }
    }
}
