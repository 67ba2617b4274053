/*
 * Takes the n-th order difference of the samples in X, with samples m apart, and centres it. It
 * then smooths the result twice with centred moving averages of widths o and then p. All arrays
 * have length wave. Each stage fills only an inner band of its output array and leaves the ends at
 * zero, because a difference or a window needs neighbours that do not exist near the edges. The
 * fields preoffset and postoffset track that band: they are set from n and m, each smoothing stage
 * widens them by its window's reach, and each stage reads only inside the band the previous stage
 * filled. On return the fields still hold the final margins, so the usable entries of the returned
 * array run from index preoffset to wave - postoffset - 1.
 */
namespace Alligator
{
    public partial class PredictionNew
    {

        /// <summary>
        /// X must hold at least wave samples. With n = 0 the copy reads X[0] to X[wave - 1], and
        /// with n from 1 to 4 the last read is X[(wave - n*m - 1) + n*m], which is again X[wave -
        /// 1]. A value of n outside 0 to 4 matches no case, so the difference array stays all zero.
        /// For o and p, a value outside 1 to 40 (0 included) also matches no case: that stage's
        /// output stays all zero and the margins are left unchanged. X is only read, and a new
        /// array is returned on every call.
        /// </summary>
        public float[] ISIableit(float[] X, int n, int m, int o, int p, int wave)
        {
            // a holds the differenced signal, c the first smoothing of a, and d the second
            // smoothing of c. All three start as zeros, and the edge entries no loop writes keep
            // that value.
            float[] a;
            a = new float[wave];
            float[] c;
            c = new float[wave];
            float[] d;
            d = new float[wave];
            int i;
            // k is an alias for wave and bounds every loop below.
            int k = wave;
            // The margins split a difference's span so the result lands at the centre of the
            // samples it uses. A difference over n*m steps spans n*m + 1 samples, and its value is
            // stored preoffset = floor(n*m / 2) entries after its first sample. Example: n = 2, m
            // = 3 spans X[i] to X[i + 6], with preoffset 3 and postoffset 3, so the value goes to
            // a[i + 3], the middle sample. With n = 1, m = 3 the span has 4 samples, preoffset is
            // 1 and postoffset is 2, so an even span leans toward its start.
            preoffset = n * m / 2;
            // The trailing margin takes the rounded-up half, so preoffset + postoffset always
            // equals n*m. Both fields are assigned at the start of every call, so margins left by
            // an earlier call do not carry over.
            postoffset = (n * m + 1) / 2;

            // offsetset equals n*m. Each difference loop therefore yields wave - n*m values, and
            // none when wave is not larger than n*m.
            int offsetset = preoffset + postoffset;
            switch (n)
            {
                // Order 0 copies X as it is. Here n*m is 0, both margins are 0, and the whole of a
                // counts as filled.
                case 0:
                    for (i = 0; i < k; i++)
                    {
                        a[i] = X[i];
                    }
                    break;
                // First order: each value is X[i] minus the sample m steps later, which is the
                // negative of the usual forward difference. Example: m = 2 and X = {5, 7, 4, 9, 1}
                // give margins 1 and 1. Then a[1] = 5 - 4 = 1, a[2] = 7 - 9 = -2, a[3] = 4 - 1 =
                // 3, and a[0] and a[4] stay 0.
                case 1:
                    for (i = 0; i < k - offsetset; i++)
                    {
                        a[preoffset + i] = X[i] - X[m + i];
                    }
                    break;
                // Second order applies the weights 1, -2, 1 to samples m apart, so a straight line
                // in X yields zero. Example: m = 1 and X = {1, 4, 9, 16} give margins 1 and 1.
                // Then a[1] = 1 - 8 + 9 = 2, a[2] = 4 - 18 + 16 = 2, and a[0] and a[3] stay 0.
                case 2:
                    for (i = 0; i < k - offsetset; i++)
                    {
                        a[preoffset + i] = X[i] - 2 * X[m + i] + X[2 * m + i];
                    }
                    break;
                // Third order applies the weights 1, -3, 3, -1 to samples m apart, so any
                // quadratic in X yields zero. As with first order, the sign is the reverse of the
                // forward difference. Example: m = 2 spans 7 samples, and the margins are 3 and 3.
                case 3:
                    for (i = 0; i < k - offsetset; i++)
                    {
                        a[preoffset + i] = X[i] - 3 * X[m + i] + 3 * X[2 * m + i] - X[3 * m + i];
                    }
                    break;
                // Fourth order applies the weights 1, -4, 6, -4, 1, so any cubic in X yields zero.
                // Example: m = 1 gives margins 2 and 2, so the loop fills a[2] up to a[wave - 3].
                case 4:
                    for (i = 0; i < k - offsetset; i++)
                    {
                        a[preoffset + i] = X[i] - 4 * X[m + i] + 6 * X[2 * m + i] - 4 * X[3 * m + i] + X[4 * m + i];
                    }
                    break;
            }
            // Each case below averages o consecutive entries of a. A window of width o reaches
            // floor((o - 1) / 2) entries back and floor(o / 2) entries forward, and the case adds
            // those two amounts to the margins before its loop. The loop then runs from the new
            // preoffset to wave - postoffset - 1. So the first window starts at the old preoffset
            // and the last ends at wave - old postoffset - 1, every window stays inside the band
            // of a that was filled, and no zero edge entry enters an average.
            switch (o)
            {
                // Width 1 copies all of a, zero edges included, and leaves both margins as they
                // are.
                case 1:
                    for (i = 0; i < k; i++)
                    {
                        c[i] = a[i];
                    }
                    break;
                case 2:
                    // A width-2 window covers only i and i + 1, so the leading margin keeps its
                    // value and only the trailing margin grows by one. Example: after n = 2, m = 3
                    // with wave = 12, a is filled from a[3] to a[8]. This case then fills c[3] to
                    // c[7], and c[7] reads a[8], the last filled entry.
                    preoffset = preoffset;
                    postoffset++;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        // The sum is a float, so dividing by the integer 2 gives a float result
                        // with no rounding to whole numbers. The same holds for every divisor
                        // below.
                        c[i] = (a[i] + a[i + 1]) / 2;
                    }
                    break;
                case 3:
                    // Width 3 is symmetric, one entry on each side, so both margins grow by one.
                    preoffset++;
                    postoffset++;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        // Example: a = {0, 3, 6, 9, 0} with margins 1 and 1 gives new margins 2
                        // and 2. The loop runs only for i = 2, giving c[2] = (3 + 6 + 9) / 3 = 6.
                        c[i] = (a[i - 1] + a[i] + a[i + 1]) / 3;
                    }
                    break;
                case 4:
                    // Even widths above 2 reach one entry further forward than back, so the
                    // trailing margin grows by one more than the leading margin. Width 4 covers i
                    // - 1 to i + 2.
                    preoffset++;
                    postoffset += 2;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        c[i] = (a[i - 1] + a[i] + a[i + 1] + a[i + 2]) / 4;
                    }
                    break;
                case 5:
                    // Width 5 covers i - 2 to i + 2. Example: margins 3 and 3 with wave = 20
                    // become 5 and 5, so c[5] to c[14] are filled. Together their windows read
                    // a[3] to a[16], exactly the band the second-order difference with m = 3
                    // filled.
                    preoffset += 2;
                    postoffset += 2;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        c[i] = (a[i - 2] + a[i - 1] + a[i] + a[i + 1] + a[i + 2]) / 5;
                    }
                    break;
                case 6:
                    // Width 6 covers i - 2 to i + 3. The two margin increases add up to 5, one
                    // less than the width, and that sum is o - 1 in every case.
                    preoffset += 2;
                    postoffset += 3;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        c[i] = (a[i - 2] + a[i - 1] + a[i] + a[i + 1] + a[i + 2] + a[i + 3]) / 6;
                    }
                    break;
                case 7:
                    // Width 7 reaches 3 on each side. If the margins together reach wave, the loop
                    // bound is at or below the start and this stage writes nothing. For example,
                    // wave = 10 with margins 2 and 2 becomes 5 and 5, and the loop does not run.
                    preoffset += 3;
                    postoffset += 3;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        c[i] = (a[i - 3] + a[i - 2] + a[i - 1] + a[i] + a[i + 1] + a[i + 2] + a[i + 3]) / 7;
                    }
                    break;
                case 8:
                    // Width 8 covers i - 3 to i + 4, so preoffset grows by 3 and postoffset by 4.
                    preoffset += 3;
                    postoffset += 4;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        c[i] = (a[i - 3] + a[i - 2] + a[i - 1] + a[i] + a[i + 1] + a[i + 2] + a[i + 3] + a[i + 4]) / 8;
                    }
                    break;
                case 9:
                    // Width 9 reaches 4 on each side. The loop yields wave minus the new margins,
                    // which with incoming margins 3 and 3 and wave = 40 is 40 - 7 - 7 = 26 values,
                    // c[7] to c[32].
                    preoffset += 4;
                    postoffset += 4;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        c[i] = (a[i - 4] + a[i - 3] + a[i - 2] + a[i - 1] + a[i] + a[i + 1] + a[i + 2] + a[i + 3] + a[i + 4]) / 9;
                    }
                    break;
                case 10:
                    // Width 10 covers i - 4 to i + 5. Each result is stored at i, half a step
                    // before the window's true centre, because an even window has no middle entry.
                    preoffset += 4;
                    postoffset += 5;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        c[i] = (a[i - 4] + a[i - 3] + a[i - 2] + a[i - 1] + a[i] + a[i + 1] + a[i + 2] + a[i + 3] + a[i + 4] + a[i + 5]) / 10;
                    }
                    break;
                case 11:
                    preoffset += 5;
                    postoffset += 5;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        c[i] = (a[i - 5] + a[i - 4] + a[i - 3] + a[i - 2] + a[i - 1] + a[i] + a[i + 1] + a[i + 2] + a[i + 3] + a[i + 4] + a[i + 5]) / 11;
                    }
                    break;
                case 12:
                    // Width 12 covers i - 5 to i + 6. Example: with n = 0 the margins start at 0
                    // and become 5 and 6. With wave = 30 that fills c[5] to c[23], 19 values,
                    // which is 30 - 11.
                    preoffset += 5;
                    postoffset += 6;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        c[i] = (a[i - 5] + a[i - 4] + a[i - 3] + a[i - 2] + a[i - 1] + a[i] + a[i + 1] + a[i + 2] + a[i + 3] + a[i + 4] + a[i + 5] + a[i + 6]) / 12;
                    }
                    break;
                case 13:
                    preoffset += 6;
                    postoffset += 6;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        c[i] = (a[i - 6] + a[i - 5] + a[i - 4] + a[i - 3] + a[i - 2] + a[i - 1] + a[i] + a[i + 1] + a[i + 2] + a[i + 3] + a[i + 4] + a[i + 5] + a[i + 6]) / 13;
                    }
                    break;
                case 14:
                    preoffset += 6;
                    postoffset += 7;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        c[i] = (a[i - 6] + a[i - 5] + a[i - 4] + a[i - 3] + a[i - 2] + a[i - 1] + a[i] + a[i + 1] + a[i + 2] + a[i + 3] + a[i + 4] + a[i + 5] + a[i + 6] + a[i + 7]) / 14;
                    }
                    break;
                case 15:
                    // Width 15 reaches 7 on each side. Starting from margins 0 and 0, the loop
                    // runs wave - 14 times, so wave must be at least 15 for any output.
                    preoffset += 7;
                    postoffset += 7;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        c[i] = (a[i - 7] + a[i - 6] + a[i - 5] + a[i - 4] + a[i - 3] + a[i - 2] + a[i - 1] + a[i] + a[i + 1] + a[i + 2] + a[i + 3] + a[i + 4] + a[i + 5] + a[i + 6] + a[i + 7]) / 15;
                    }
                    break;
                case 16:
                    preoffset += 7;
                    postoffset += 8;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        c[i] = (a[i - 7] + a[i - 6] + a[i - 5] + a[i - 4] + a[i - 3] + a[i - 2] + a[i - 1] + a[i] + a[i + 1] + a[i + 2] + a[i + 3] + a[i + 4] + a[i + 5] + a[i + 6] + a[i + 7] + a[i + 8]) / 16;
                    }
                    break;
                case 17:
                    // Width 17 reaches 8 on each side. Every window needs 17 filled entries of a,
                    // so the difference stage must have left at least that many for this case to
                    // write anything.
                    preoffset += 8;
                    postoffset += 8;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        c[i] = (a[i - 8] + a[i - 7] + a[i - 6] + a[i - 5] + a[i - 4] + a[i - 3] + a[i - 2] + a[i - 1] + a[i] + a[i + 1] + a[i + 2] + a[i + 3] + a[i + 4] + a[i + 5] + a[i + 6] + a[i + 7] + a[i + 8]) / 17;
                    }
                    break;
                case 18:
                    preoffset += 8;
                    postoffset += 9;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        c[i] = (a[i - 8] + a[i - 7] + a[i - 6] + a[i - 5] + a[i - 4] + a[i - 3] + a[i - 2] + a[i - 1] + a[i] + a[i + 1] + a[i + 2] + a[i + 3] + a[i + 4] + a[i + 5] + a[i + 6] + a[i + 7] + a[i + 8] + a[i + 9]) / 18;
                    }
                    break;
                case 19:
                    preoffset += 9;
                    postoffset += 9;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        c[i] = (a[i - 9] + a[i - 8] + a[i - 7] + a[i - 6] + a[i - 5] + a[i - 4] + a[i - 3] + a[i - 2] + a[i - 1] + a[i] + a[i + 1] + a[i + 2] + a[i + 3] + a[i + 4] + a[i + 5] + a[i + 6] + a[i + 7] + a[i + 8] + a[i + 9]) / 19;
                    }
                    break;
                case 20:
                    // Width 20 covers i - 9 to i + 10, adding 9 to the leading margin and 10 to
                    // the trailing one.
                    preoffset += 9;
                    postoffset += 10;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        c[i] = (a[i - 9] + a[i - 8] + a[i - 7] + a[i - 6] + a[i - 5] + a[i - 4] + a[i - 3] + a[i - 2] + a[i - 1] + a[i] + a[i + 1] + a[i + 2] + a[i + 3] + a[i + 4] + a[i + 5] + a[i + 6] + a[i + 7] + a[i + 8] + a[i + 9] + a[i + 10]) / 20;
                    }
                    break;
                case 21:
                    // Width 21 reaches 10 on each side. The 21 terms are added in float before the
                    // single division, so large inputs are summed at float precision.
                    preoffset += 10;
                    postoffset += 10;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        c[i] = (a[i - 10] + a[i - 9] + a[i - 8] + a[i - 7] + a[i - 6] + a[i - 5] + a[i - 4] + a[i - 3] + a[i - 2] + a[i - 1] + a[i] + a[i + 1] + a[i + 2] + a[i + 3] + a[i + 4] + a[i + 5] + a[i + 6] + a[i + 7] + a[i + 8] + a[i + 9] + a[i + 10]) / 21;
                    }
                    break;
                case 22:
                    preoffset += 10;
                    postoffset += 11;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        c[i] = (a[i - 10] + a[i - 9] + a[i - 8] + a[i - 7] + a[i - 6] + a[i - 5] + a[i - 4] + a[i - 3] + a[i - 2] + a[i - 1] + a[i] + a[i + 1] + a[i + 2] + a[i + 3] + a[i + 4] + a[i + 5] + a[i + 6] + a[i + 7] + a[i + 8] + a[i + 9] + a[i + 10] + a[i + 11]) / 22;
                    }
                    break;
                case 23:
                    preoffset += 11;
                    postoffset += 11;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        c[i] = (a[i - 11] + a[i - 10] + a[i - 9] + a[i - 8] + a[i - 7] + a[i - 6] + a[i - 5] + a[i - 4] + a[i - 3] + a[i - 2] + a[i - 1] + a[i] + a[i + 1] + a[i + 2] + a[i + 3] + a[i + 4] + a[i + 5] + a[i + 6] + a[i + 7] + a[i + 8] + a[i + 9] + a[i + 10] + a[i + 11]) / 23;
                    }
                    break;
                case 24:
                    preoffset += 11;
                    postoffset += 12;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        c[i] = (a[i - 11] + a[i - 10] + a[i - 9] + a[i - 8] + a[i - 7] + a[i - 6] + a[i - 5] + a[i - 4] + a[i - 3] + a[i - 2] + a[i - 1] + a[i] + a[i + 1] + a[i + 2] + a[i + 3] + a[i + 4] + a[i + 5] + a[i + 6] + a[i + 7] + a[i + 8] + a[i + 9] + a[i + 10] + a[i + 11] + a[i + 12]) / 24;
                    }
                    break;
                case 25:
                    // Width 25 reaches 12 on each side, so with n = 0 and wave = 100 the output is
                    // c[12] to c[87].
                    preoffset += 12;
                    postoffset += 12;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        c[i] = (a[i - 12] + a[i - 11] + a[i - 10] + a[i - 9] + a[i - 8] + a[i - 7] + a[i - 6] + a[i - 5] + a[i - 4] + a[i - 3] + a[i - 2] + a[i - 1] + a[i] + a[i + 1] + a[i + 2] + a[i + 3] + a[i + 4] + a[i + 5] + a[i + 6] + a[i + 7] + a[i + 8] + a[i + 9] + a[i + 10] + a[i + 11] + a[i + 12]) / 25;
                    }
                    break;
                case 26:
                    preoffset += 12;
                    postoffset += 13;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        c[i] = (a[i - 12] + a[i - 11] + a[i - 10] + a[i - 9] + a[i - 8] + a[i - 7] + a[i - 6] + a[i - 5] + a[i - 4] + a[i - 3] + a[i - 2] + a[i - 1] + a[i] + a[i + 1] + a[i + 2] + a[i + 3] + a[i + 4] + a[i + 5] + a[i + 6] + a[i + 7] + a[i + 8] + a[i + 9] + a[i + 10] + a[i + 11] + a[i + 12] + a[i + 13]) / 26;
                    }
                    break;
                case 27:
                    preoffset += 13;
                    postoffset += 13;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        c[i] = (a[i - 13] + a[i - 12] + a[i - 11] + a[i - 10] + a[i - 9] + a[i - 8] + a[i - 7] + a[i - 6] + a[i - 5] + a[i - 4] + a[i - 3] + a[i - 2] + a[i - 1] + a[i] + a[i + 1] + a[i + 2] + a[i + 3] + a[i + 4] + a[i + 5] + a[i + 6] + a[i + 7] + a[i + 8] + a[i + 9] + a[i + 10] + a[i + 11] + a[i + 12] + a[i + 13]) / 27;
                    }
                    break;
                case 28:
                    preoffset += 13;
                    postoffset += 14;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        c[i] = (a[i - 13] + a[i - 12] + a[i - 11] + a[i - 10] + a[i - 9] + a[i - 8] + a[i - 7] + a[i - 6] + a[i - 5] + a[i - 4] + a[i - 3] + a[i - 2] + a[i - 1] + a[i] + a[i + 1] + a[i + 2] + a[i + 3] + a[i + 4] + a[i + 5] + a[i + 6] + a[i + 7] + a[i + 8] + a[i + 9] + a[i + 10] + a[i + 11] + a[i + 12] + a[i + 13] + a[i + 14]) / 28;
                    }
                    break;
                case 29:
                    preoffset += 14;
                    postoffset += 14;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        c[i] = (a[i - 14] + a[i - 13] + a[i - 12] + a[i - 11] + a[i - 10] + a[i - 9] + a[i - 8] + a[i - 7] + a[i - 6] + a[i - 5] + a[i - 4] + a[i - 3] + a[i - 2] + a[i - 1] + a[i] + a[i + 1] + a[i + 2] + a[i + 3] + a[i + 4] + a[i + 5] + a[i + 6] + a[i + 7] + a[i + 8] + a[i + 9] + a[i + 10] + a[i + 11] + a[i + 12] + a[i + 13] + a[i + 14]) / 29;
                    }
                    break;
                case 30:
                    // Width 30 covers i - 14 to i + 15. The same index pattern repeats from width
                    // 2 upward, with the forward reach growing on even widths and the backward
                    // reach on odd ones.
                    preoffset += 14;
                    postoffset += 15;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        c[i] = (a[i - 14] + a[i - 13] + a[i - 12] + a[i - 11] + a[i - 10] + a[i - 9] + a[i - 8] + a[i - 7] + a[i - 6] + a[i - 5] + a[i - 4] + a[i - 3] + a[i - 2] + a[i - 1] + a[i] + a[i + 1] + a[i + 2] + a[i + 3] + a[i + 4] + a[i + 5] + a[i + 6] + a[i + 7] + a[i + 8] + a[i + 9] + a[i + 10] + a[i + 11] + a[i + 12] + a[i + 13] + a[i + 14] + a[i + 15]) / 30;
                    }
                    break;
                case 31:
                    preoffset += 15;
                    postoffset += 15;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        c[i] = (a[i - 15] + a[i - 14] + a[i - 13] + a[i - 12] + a[i - 11] + a[i - 10] + a[i - 9] + a[i - 8] + a[i - 7] + a[i - 6] + a[i - 5] + a[i - 4] + a[i - 3] + a[i - 2] + a[i - 1] + a[i] + a[i + 1] + a[i + 2] + a[i + 3] + a[i + 4] + a[i + 5] + a[i + 6] + a[i + 7] + a[i + 8] + a[i + 9] + a[i + 10] + a[i + 11] + a[i + 12] + a[i + 13] + a[i + 14] + a[i + 15]) / 31;
                    }
                    break;
                case 32:
                    preoffset += 15;
                    postoffset += 16;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        c[i] = (a[i - 15] + a[i - 14] + a[i - 13] + a[i - 12] + a[i - 11] + a[i - 10] + a[i - 9] + a[i - 8] + a[i - 7] + a[i - 6] + a[i - 5] + a[i - 4] + a[i - 3] + a[i - 2] + a[i - 1] + a[i] + a[i + 1] + a[i + 2] + a[i + 3] + a[i + 4] + a[i + 5] + a[i + 6] + a[i + 7] + a[i + 8] + a[i + 9] + a[i + 10] + a[i + 11] + a[i + 12] + a[i + 13] + a[i + 14] + a[i + 15] + a[i + 16]) / 32;
                    }
                    break;
                case 33:
                    // Width 33 reaches 16 on each side, so the margins grow by 32 in total, one
                    // less than the width.
                    preoffset += 16;
                    postoffset += 16;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        c[i] = (a[i - 16] + a[i - 15] + a[i - 14] + a[i - 13] + a[i - 12] + a[i - 11] + a[i - 10] + a[i - 9] + a[i - 8] + a[i - 7] + a[i - 6] + a[i - 5] + a[i - 4] + a[i - 3] + a[i - 2] + a[i - 1] + a[i] + a[i + 1] + a[i + 2] + a[i + 3] + a[i + 4] + a[i + 5] + a[i + 6] + a[i + 7] + a[i + 8] + a[i + 9] + a[i + 10] + a[i + 11] + a[i + 12] + a[i + 13] + a[i + 14] + a[i + 15] + a[i + 16]) / 33;
                    }
                    break;
                case 34:
                    preoffset += 16;
                    postoffset += 17;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        c[i] = (a[i - 16] + a[i - 15] + a[i - 14] + a[i - 13] + a[i - 12] + a[i - 11] + a[i - 10] + a[i - 9] + a[i - 8] + a[i - 7] + a[i - 6] + a[i - 5] + a[i - 4] + a[i - 3] + a[i - 2] + a[i - 1] + a[i] + a[i + 1] + a[i + 2] + a[i + 3] + a[i + 4] + a[i + 5] + a[i + 6] + a[i + 7] + a[i + 8] + a[i + 9] + a[i + 10] + a[i + 11] + a[i + 12] + a[i + 13] + a[i + 14] + a[i + 15] + a[i + 16] + a[i + 17]) / 34;
                    }
                    break;
                case 35:
                    preoffset += 17;
                    postoffset += 17;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        c[i] = (a[i - 17] + a[i - 16] + a[i - 15] + a[i - 14] + a[i - 13] + a[i - 12] + a[i - 11] + a[i - 10] + a[i - 9] + a[i - 8] + a[i - 7] + a[i - 6] + a[i - 5] + a[i - 4] + a[i - 3] + a[i - 2] + a[i - 1] + a[i] + a[i + 1] + a[i + 2] + a[i + 3] + a[i + 4] + a[i + 5] + a[i + 6] + a[i + 7] + a[i + 8] + a[i + 9] + a[i + 10] + a[i + 11] + a[i + 12] + a[i + 13] + a[i + 14] + a[i + 15] + a[i + 16] + a[i + 17]) / 35;
                    }
                    break;
                case 36:
                    preoffset += 17;
                    postoffset += 18;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        c[i] = (a[i - 17] + a[i - 16] + a[i - 15] + a[i - 14] + a[i - 13] + a[i - 12] + a[i - 11] + a[i - 10] + a[i - 9] + a[i - 8] + a[i - 7] + a[i - 6] + a[i - 5] + a[i - 4] + a[i - 3] + a[i - 2] + a[i - 1] + a[i] + a[i + 1] + a[i + 2] + a[i + 3] + a[i + 4] + a[i + 5] + a[i + 6] + a[i + 7] + a[i + 8] + a[i + 9] + a[i + 10] + a[i + 11] + a[i + 12] + a[i + 13] + a[i + 14] + a[i + 15] + a[i + 16] + a[i + 17] + a[i + 18]) / 36;
                    }
                    break;
                case 37:
                    preoffset += 18;
                    postoffset += 18;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        c[i] = (a[i - 18] + a[i - 17] + a[i - 16] + a[i - 15] + a[i - 14] + a[i - 13] + a[i - 12] + a[i - 11] + a[i - 10] + a[i - 9] + a[i - 8] + a[i - 7] + a[i - 6] + a[i - 5] + a[i - 4] + a[i - 3] + a[i - 2] + a[i - 1] + a[i] + a[i + 1] + a[i + 2] + a[i + 3] + a[i + 4] + a[i + 5] + a[i + 6] + a[i + 7] + a[i + 8] + a[i + 9] + a[i + 10] + a[i + 11] + a[i + 12] + a[i + 13] + a[i + 14] + a[i + 15] + a[i + 16] + a[i + 17] + a[i + 18]) / 37;
                    }
                    break;
                case 38:
                    preoffset += 18;
                    postoffset += 19;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        c[i] = (a[i - 18] + a[i - 17] + a[i - 16] + a[i - 15] + a[i - 14] + a[i - 13] + a[i - 12] + a[i - 11] + a[i - 10] + a[i - 9] + a[i - 8] + a[i - 7] + a[i - 6] + a[i - 5] + a[i - 4] + a[i - 3] + a[i - 2] + a[i - 1] + a[i] + a[i + 1] + a[i + 2] + a[i + 3] + a[i + 4] + a[i + 5] + a[i + 6] + a[i + 7] + a[i + 8] + a[i + 9] + a[i + 10] + a[i + 11] + a[i + 12] + a[i + 13] + a[i + 14] + a[i + 15] + a[i + 16] + a[i + 17] + a[i + 18] + a[i + 19]) / 38;
                    }
                    break;
                case 39:
                    preoffset += 19;
                    postoffset += 19;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        c[i] = (a[i - 19] + a[i - 18] + a[i - 17] + a[i - 16] + a[i - 15] + a[i - 14] + a[i - 13] + a[i - 12] + a[i - 11] + a[i - 10] + a[i - 9] + a[i - 8] + a[i - 7] + a[i - 6] + a[i - 5] + a[i - 4] + a[i - 3] + a[i - 2] + a[i - 1] + a[i] + a[i + 1] + a[i + 2] + a[i + 3] + a[i + 4] + a[i + 5] + a[i + 6] + a[i + 7] + a[i + 8] + a[i + 9] + a[i + 10] + a[i + 11] + a[i + 12] + a[i + 13] + a[i + 14] + a[i + 15] + a[i + 16] + a[i + 17] + a[i + 18] + a[i + 19]) / 39;
                    }
                    break;
                case 40:
                    // Width 40 is the largest handled and covers i - 19 to i + 20. Any larger o
                    // matches no case and leaves c all zero.
                    preoffset += 19;
                    postoffset += 20;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        c[i] = (a[i - 19] + a[i - 18] + a[i - 17] + a[i - 16] + a[i - 15] + a[i - 14] + a[i - 13] + a[i - 12] + a[i - 11] + a[i - 10] + a[i - 9] + a[i - 8] + a[i - 7] + a[i - 6] + a[i - 5] + a[i - 4] + a[i - 3] + a[i - 2] + a[i - 1] + a[i] + a[i + 1] + a[i + 2] + a[i + 3] + a[i + 4] + a[i + 5] + a[i + 6] + a[i + 7] + a[i + 8] + a[i + 9] + a[i + 10] + a[i + 11] + a[i + 12] + a[i + 13] + a[i + 14] + a[i + 15] + a[i + 16] + a[i + 17] + a[i + 18] + a[i + 19] + a[i + 20]) / 40;
                    }
                    break;
            }

            // The second smoothing applies the same windows to c, starting from the margins the
            // first smoothing left, so the band shrinks again by p - 1 entries. Example: wave =
            // 20, n = 2, m = 3 and o = 5 leave margins 5 and 5 and c filled from c[5] to c[14]. If
            // o matched no case, c is all zero and so is d, whatever p is.
            switch (p)
            {
                // Width 1 copies c, zero edges included. The returned array then equals c, and the
                // margins stay those of the first smoothing.
                case 1:
                    for (i = 0; i < k; i++)
                    {
                        d[i] = c[i];
                    }
                    break;
                case 2:
                    // As in the first smoothing, a width-2 window needs no entries before i, so
                    // only the trailing margin grows.
                    preoffset = preoffset;
                    postoffset++;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        d[i] = (c[i] + c[i + 1]) / 2;
                    }
                    break;
                case 3:
                    // Width 3 reaches one entry each side. Continuing the example, margins 5 and 5
                    // become 6 and 6, and d[6] to d[13] are filled from c[5] to c[14].
                    preoffset++;
                    postoffset++;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        d[i] = (c[i - 1] + c[i] + c[i + 1]) / 3;
                    }
                    break;
                case 4:
                    // Width 4 covers i - 1 to i + 2. In the running example the margins become 6
                    // and 7 and d[6] to d[12] are filled. d[12] reads c[11] to c[14], the last
                    // filled entry of c.
                    preoffset++;
                    postoffset += 2;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        d[i] = (c[i - 1] + c[i] + c[i + 1] + c[i + 2]) / 4;
                    }
                    break;
                case 5:
                    // Width 5 reaches two entries each side, so both margins grow by 2.
                    preoffset += 2;
                    postoffset += 2;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        d[i] = (c[i - 2] + c[i - 1] + c[i] + c[i + 1] + c[i + 2]) / 5;
                    }
                    break;
                case 6:
                    preoffset += 2;
                    postoffset += 3;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        d[i] = (c[i - 2] + c[i - 1] + c[i] + c[i + 1] + c[i + 2] + c[i + 3]) / 6;
                    }
                    break;
                case 7:
                    // Width 7 reaches 3 on each side. Because both smoothings widen the same
                    // margins, o = 7 followed by p = 7 gives the same margins as one window of
                    // width 13.
                    preoffset += 3;
                    postoffset += 3;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        d[i] = (c[i - 3] + c[i - 2] + c[i - 1] + c[i] + c[i + 1] + c[i + 2] + c[i + 3]) / 7;
                    }
                    break;
                case 8:
                    preoffset += 3;
                    postoffset += 4;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        d[i] = (c[i - 3] + c[i - 2] + c[i - 1] + c[i] + c[i + 1] + c[i + 2] + c[i + 3] + c[i + 4]) / 8;
                    }
                    break;
                case 9:
                    preoffset += 4;
                    postoffset += 4;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        d[i] = (c[i - 4] + c[i - 3] + c[i - 2] + c[i - 1] + c[i] + c[i + 1] + c[i + 2] + c[i + 3] + c[i + 4]) / 9;
                    }
                    break;
                case 10:
                    // Width 10 covers i - 4 to i + 5. The growth of 4 and 5 comes on top of
                    // whatever the difference and the first smoothing added.
                    preoffset += 4;
                    postoffset += 5;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        d[i] = (c[i - 4] + c[i - 3] + c[i - 2] + c[i - 1] + c[i] + c[i + 1] + c[i + 2] + c[i + 3] + c[i + 4] + c[i + 5]) / 10;
                    }
                    break;
                case 11:
                    preoffset += 5;
                    postoffset += 5;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        d[i] = (c[i - 5] + c[i - 4] + c[i - 3] + c[i - 2] + c[i - 1] + c[i] + c[i + 1] + c[i + 2] + c[i + 3] + c[i + 4] + c[i + 5]) / 11;
                    }
                    break;
                case 12:
                    preoffset += 5;
                    postoffset += 6;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        d[i] = (c[i - 5] + c[i - 4] + c[i - 3] + c[i - 2] + c[i - 1] + c[i] + c[i + 1] + c[i + 2] + c[i + 3] + c[i + 4] + c[i + 5] + c[i + 6]) / 12;
                    }
                    break;
                case 13:
                    // Width 13 reaches 6 on each side. If earlier stages left fewer than 13 filled
                    // entries in c, the loop bound falls at or below its start and d stays all
                    // zero.
                    preoffset += 6;
                    postoffset += 6;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        d[i] = (c[i - 6] + c[i - 5] + c[i - 4] + c[i - 3] + c[i - 2] + c[i - 1] + c[i] + c[i + 1] + c[i + 2] + c[i + 3] + c[i + 4] + c[i + 5] + c[i + 6]) / 13;
                    }
                    break;
                case 14:
                    preoffset += 6;
                    postoffset += 7;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        d[i] = (c[i - 6] + c[i - 5] + c[i - 4] + c[i - 3] + c[i - 2] + c[i - 1] + c[i] + c[i + 1] + c[i + 2] + c[i + 3] + c[i + 4] + c[i + 5] + c[i + 6] + c[i + 7]) / 14;
                    }
                    break;
                case 15:
                    preoffset += 7;
                    postoffset += 7;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        d[i] = (c[i - 7] + c[i - 6] + c[i - 5] + c[i - 4] + c[i - 3] + c[i - 2] + c[i - 1] + c[i] + c[i + 1] + c[i + 2] + c[i + 3] + c[i + 4] + c[i + 5] + c[i + 6] + c[i + 7]) / 15;
                    }
                    break;
                case 16:
                    preoffset += 7;
                    postoffset += 8;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        d[i] = (c[i - 7] + c[i - 6] + c[i - 5] + c[i - 4] + c[i - 3] + c[i - 2] + c[i - 1] + c[i] + c[i + 1] + c[i + 2] + c[i + 3] + c[i + 4] + c[i + 5] + c[i + 6] + c[i + 7] + c[i + 8]) / 16;
                    }
                    break;
                case 17:
                    preoffset += 8;
                    postoffset += 8;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        d[i] = (c[i - 8] + c[i - 7] + c[i - 6] + c[i - 5] + c[i - 4] + c[i - 3] + c[i - 2] + c[i - 1] + c[i] + c[i + 1] + c[i + 2] + c[i + 3] + c[i + 4] + c[i + 5] + c[i + 6] + c[i + 7] + c[i + 8]) / 17;
                    }
                    break;
                case 18:
                    preoffset += 8;
                    postoffset += 9;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        d[i] = (c[i - 8] + c[i - 7] + c[i - 6] + c[i - 5] + c[i - 4] + c[i - 3] + c[i - 2] + c[i - 1] + c[i] + c[i + 1] + c[i + 2] + c[i + 3] + c[i + 4] + c[i + 5] + c[i + 6] + c[i + 7] + c[i + 8] + c[i + 9]) / 18;
                    }
                    break;
                case 19:
                    preoffset += 9;
                    postoffset += 9;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        d[i] = (c[i - 9] + c[i - 8] + c[i - 7] + c[i - 6] + c[i - 5] + c[i - 4] + c[i - 3] + c[i - 2] + c[i - 1] + c[i] + c[i + 1] + c[i + 2] + c[i + 3] + c[i + 4] + c[i + 5] + c[i + 6] + c[i + 7] + c[i + 8] + c[i + 9]) / 19;
                    }
                    break;
                case 20:
                    // Width 20 covers i - 9 to i + 10. Example: wave = 100 with incoming margins 0
                    // and 0 fills d[9] to d[89], 81 values, which is 100 - 19.
                    preoffset += 9;
                    postoffset += 10;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        d[i] = (c[i - 9] + c[i - 8] + c[i - 7] + c[i - 6] + c[i - 5] + c[i - 4] + c[i - 3] + c[i - 2] + c[i - 1] + c[i] + c[i + 1] + c[i + 2] + c[i + 3] + c[i + 4] + c[i + 5] + c[i + 6] + c[i + 7] + c[i + 8] + c[i + 9] + c[i + 10]) / 20;
                    }
                    break;
                case 21:
                    preoffset += 10;
                    postoffset += 10;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        d[i] = (c[i - 10] + c[i - 9] + c[i - 8] + c[i - 7] + c[i - 6] + c[i - 5] + c[i - 4] + c[i - 3] + c[i - 2] + c[i - 1] + c[i] + c[i + 1] + c[i + 2] + c[i + 3] + c[i + 4] + c[i + 5] + c[i + 6] + c[i + 7] + c[i + 8] + c[i + 9] + c[i + 10]) / 21;
                    }
                    break;
                case 22:
                    preoffset += 10;
                    postoffset += 11;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        d[i] = (c[i - 10] + c[i - 9] + c[i - 8] + c[i - 7] + c[i - 6] + c[i - 5] + c[i - 4] + c[i - 3] + c[i - 2] + c[i - 1] + c[i] + c[i + 1] + c[i + 2] + c[i + 3] + c[i + 4] + c[i + 5] + c[i + 6] + c[i + 7] + c[i + 8] + c[i + 9] + c[i + 10] + c[i + 11]) / 22;
                    }
                    break;
                case 23:
                    preoffset += 11;
                    postoffset += 11;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        d[i] = (c[i - 11] + c[i - 10] + c[i - 9] + c[i - 8] + c[i - 7] + c[i - 6] + c[i - 5] + c[i - 4] + c[i - 3] + c[i - 2] + c[i - 1] + c[i] + c[i + 1] + c[i + 2] + c[i + 3] + c[i + 4] + c[i + 5] + c[i + 6] + c[i + 7] + c[i + 8] + c[i + 9] + c[i + 10] + c[i + 11]) / 23;
                    }
                    break;
                case 24:
                    preoffset += 11;
                    postoffset += 12;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        d[i] = (c[i - 11] + c[i - 10] + c[i - 9] + c[i - 8] + c[i - 7] + c[i - 6] + c[i - 5] + c[i - 4] + c[i - 3] + c[i - 2] + c[i - 1] + c[i] + c[i + 1] + c[i + 2] + c[i + 3] + c[i + 4] + c[i + 5] + c[i + 6] + c[i + 7] + c[i + 8] + c[i + 9] + c[i + 10] + c[i + 11] + c[i + 12]) / 24;
                    }
                    break;
                case 25:
                    // Width 25 reaches 12 on each side, and the sum of 25 float terms is divided
                    // once by 25.
                    preoffset += 12;
                    postoffset += 12;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        d[i] = (c[i - 12] + c[i - 11] + c[i - 10] + c[i - 9] + c[i - 8] + c[i - 7] + c[i - 6] + c[i - 5] + c[i - 4] + c[i - 3] + c[i - 2] + c[i - 1] + c[i] + c[i + 1] + c[i + 2] + c[i + 3] + c[i + 4] + c[i + 5] + c[i + 6] + c[i + 7] + c[i + 8] + c[i + 9] + c[i + 10] + c[i + 11] + c[i + 12]) / 25;
                    }
                    break;
                case 26:
                    preoffset += 12;
                    postoffset += 13;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        d[i] = (c[i - 12] + c[i - 11] + c[i - 10] + c[i - 9] + c[i - 8] + c[i - 7] + c[i - 6] + c[i - 5] + c[i - 4] + c[i - 3] + c[i - 2] + c[i - 1] + c[i] + c[i + 1] + c[i + 2] + c[i + 3] + c[i + 4] + c[i + 5] + c[i + 6] + c[i + 7] + c[i + 8] + c[i + 9] + c[i + 10] + c[i + 11] + c[i + 12] + c[i + 13]) / 26;
                    }
                    break;
                case 27:
                    preoffset += 13;
                    postoffset += 13;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        d[i] = (c[i - 13] + c[i - 12] + c[i - 11] + c[i - 10] + c[i - 9] + c[i - 8] + c[i - 7] + c[i - 6] + c[i - 5] + c[i - 4] + c[i - 3] + c[i - 2] + c[i - 1] + c[i] + c[i + 1] + c[i + 2] + c[i + 3] + c[i + 4] + c[i + 5] + c[i + 6] + c[i + 7] + c[i + 8] + c[i + 9] + c[i + 10] + c[i + 11] + c[i + 12] + c[i + 13]) / 27;
                    }
                    break;
                case 28:
                    preoffset += 13;
                    postoffset += 14;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        d[i] = (c[i - 13] + c[i - 12] + c[i - 11] + c[i - 10] + c[i - 9] + c[i - 8] + c[i - 7] + c[i - 6] + c[i - 5] + c[i - 4] + c[i - 3] + c[i - 2] + c[i - 1] + c[i] + c[i + 1] + c[i + 2] + c[i + 3] + c[i + 4] + c[i + 5] + c[i + 6] + c[i + 7] + c[i + 8] + c[i + 9] + c[i + 10] + c[i + 11] + c[i + 12] + c[i + 13] + c[i + 14]) / 28;
                    }
                    break;
                case 29:
                    preoffset += 14;
                    postoffset += 14;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        d[i] = (c[i - 14] + c[i - 13] + c[i - 12] + c[i - 11] + c[i - 10] + c[i - 9] + c[i - 8] + c[i - 7] + c[i - 6] + c[i - 5] + c[i - 4] + c[i - 3] + c[i - 2] + c[i - 1] + c[i] + c[i + 1] + c[i + 2] + c[i + 3] + c[i + 4] + c[i + 5] + c[i + 6] + c[i + 7] + c[i + 8] + c[i + 9] + c[i + 10] + c[i + 11] + c[i + 12] + c[i + 13] + c[i + 14]) / 29;
                    }
                    break;
                case 30:
                    preoffset += 14;
                    postoffset += 15;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        d[i] = (c[i - 14] + c[i - 13] + c[i - 12] + c[i - 11] + c[i - 10] + c[i - 9] + c[i - 8] + c[i - 7] + c[i - 6] + c[i - 5] + c[i - 4] + c[i - 3] + c[i - 2] + c[i - 1] + c[i] + c[i + 1] + c[i + 2] + c[i + 3] + c[i + 4] + c[i + 5] + c[i + 6] + c[i + 7] + c[i + 8] + c[i + 9] + c[i + 10] + c[i + 11] + c[i + 12] + c[i + 13] + c[i + 14] + c[i + 15]) / 30;
                    }
                    break;
                case 31:
                    preoffset += 15;
                    postoffset += 15;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        d[i] = (c[i - 15] + c[i - 14] + c[i - 13] + c[i - 12] + c[i - 11] + c[i - 10] + c[i - 9] + c[i - 8] + c[i - 7] + c[i - 6] + c[i - 5] + c[i - 4] + c[i - 3] + c[i - 2] + c[i - 1] + c[i] + c[i + 1] + c[i + 2] + c[i + 3] + c[i + 4] + c[i + 5] + c[i + 6] + c[i + 7] + c[i + 8] + c[i + 9] + c[i + 10] + c[i + 11] + c[i + 12] + c[i + 13] + c[i + 14] + c[i + 15]) / 31;
                    }
                    break;
                case 32:
                    // Width 32 covers i - 15 to i + 16.
                    preoffset += 15;
                    postoffset += 16;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        d[i] = (c[i - 15] + c[i - 14] + c[i - 13] + c[i - 12] + c[i - 11] + c[i - 10] + c[i - 9] + c[i - 8] + c[i - 7] + c[i - 6] + c[i - 5] + c[i - 4] + c[i - 3] + c[i - 2] + c[i - 1] + c[i] + c[i + 1] + c[i + 2] + c[i + 3] + c[i + 4] + c[i + 5] + c[i + 6] + c[i + 7] + c[i + 8] + c[i + 9] + c[i + 10] + c[i + 11] + c[i + 12] + c[i + 13] + c[i + 14] + c[i + 15] + c[i + 16]) / 32;
                    }
                    break;
                case 33:
                    preoffset += 16;
                    postoffset += 16;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        d[i] = (c[i - 16] + c[i - 15] + c[i - 14] + c[i - 13] + c[i - 12] + c[i - 11] + c[i - 10] + c[i - 9] + c[i - 8] + c[i - 7] + c[i - 6] + c[i - 5] + c[i - 4] + c[i - 3] + c[i - 2] + c[i - 1] + c[i] + c[i + 1] + c[i + 2] + c[i + 3] + c[i + 4] + c[i + 5] + c[i + 6] + c[i + 7] + c[i + 8] + c[i + 9] + c[i + 10] + c[i + 11] + c[i + 12] + c[i + 13] + c[i + 14] + c[i + 15] + c[i + 16]) / 33;
                    }
                    break;
                case 34:
                    preoffset += 16;
                    postoffset += 17;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        d[i] = (c[i - 16] + c[i - 15] + c[i - 14] + c[i - 13] + c[i - 12] + c[i - 11] + c[i - 10] + c[i - 9] + c[i - 8] + c[i - 7] + c[i - 6] + c[i - 5] + c[i - 4] + c[i - 3] + c[i - 2] + c[i - 1] + c[i] + c[i + 1] + c[i + 2] + c[i + 3] + c[i + 4] + c[i + 5] + c[i + 6] + c[i + 7] + c[i + 8] + c[i + 9] + c[i + 10] + c[i + 11] + c[i + 12] + c[i + 13] + c[i + 14] + c[i + 15] + c[i + 16] + c[i + 17]) / 34;
                    }
                    break;
                case 35:
                    preoffset += 17;
                    postoffset += 17;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        d[i] = (c[i - 17] + c[i - 16] + c[i - 15] + c[i - 14] + c[i - 13] + c[i - 12] + c[i - 11] + c[i - 10] + c[i - 9] + c[i - 8] + c[i - 7] + c[i - 6] + c[i - 5] + c[i - 4] + c[i - 3] + c[i - 2] + c[i - 1] + c[i] + c[i + 1] + c[i + 2] + c[i + 3] + c[i + 4] + c[i + 5] + c[i + 6] + c[i + 7] + c[i + 8] + c[i + 9] + c[i + 10] + c[i + 11] + c[i + 12] + c[i + 13] + c[i + 14] + c[i + 15] + c[i + 16] + c[i + 17]) / 35;
                    }
                    break;
                case 36:
                    preoffset += 17;
                    postoffset += 18;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        d[i] = (c[i - 17] + c[i - 16] + c[i - 15] + c[i - 14] + c[i - 13] + c[i - 12] + c[i - 11] + c[i - 10] + c[i - 9] + c[i - 8] + c[i - 7] + c[i - 6] + c[i - 5] + c[i - 4] + c[i - 3] + c[i - 2] + c[i - 1] + c[i] + c[i + 1] + c[i + 2] + c[i + 3] + c[i + 4] + c[i + 5] + c[i + 6] + c[i + 7] + c[i + 8] + c[i + 9] + c[i + 10] + c[i + 11] + c[i + 12] + c[i + 13] + c[i + 14] + c[i + 15] + c[i + 16] + c[i + 17] + c[i + 18]) / 36;
                    }
                    break;
                case 37:
                    preoffset += 18;
                    postoffset += 18;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        d[i] = (c[i - 18] + c[i - 17] + c[i - 16] + c[i - 15] + c[i - 14] + c[i - 13] + c[i - 12] + c[i - 11] + c[i - 10] + c[i - 9] + c[i - 8] + c[i - 7] + c[i - 6] + c[i - 5] + c[i - 4] + c[i - 3] + c[i - 2] + c[i - 1] + c[i] + c[i + 1] + c[i + 2] + c[i + 3] + c[i + 4] + c[i + 5] + c[i + 6] + c[i + 7] + c[i + 8] + c[i + 9] + c[i + 10] + c[i + 11] + c[i + 12] + c[i + 13] + c[i + 14] + c[i + 15] + c[i + 16] + c[i + 17] + c[i + 18]) / 37;
                    }
                    break;
                case 38:
                    preoffset += 18;
                    postoffset += 19;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        d[i] = (c[i - 18] + c[i - 17] + c[i - 16] + c[i - 15] + c[i - 14] + c[i - 13] + c[i - 12] + c[i - 11] + c[i - 10] + c[i - 9] + c[i - 8] + c[i - 7] + c[i - 6] + c[i - 5] + c[i - 4] + c[i - 3] + c[i - 2] + c[i - 1] + c[i] + c[i + 1] + c[i + 2] + c[i + 3] + c[i + 4] + c[i + 5] + c[i + 6] + c[i + 7] + c[i + 8] + c[i + 9] + c[i + 10] + c[i + 11] + c[i + 12] + c[i + 13] + c[i + 14] + c[i + 15] + c[i + 16] + c[i + 17] + c[i + 18] + c[i + 19]) / 38;
                    }
                    break;
                case 39:
                    preoffset += 19;
                    postoffset += 19;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        d[i] = (c[i - 19] + c[i - 18] + c[i - 17] + c[i - 16] + c[i - 15] + c[i - 14] + c[i - 13] + c[i - 12] + c[i - 11] + c[i - 10] + c[i - 9] + c[i - 8] + c[i - 7] + c[i - 6] + c[i - 5] + c[i - 4] + c[i - 3] + c[i - 2] + c[i - 1] + c[i] + c[i + 1] + c[i + 2] + c[i + 3] + c[i + 4] + c[i + 5] + c[i + 6] + c[i + 7] + c[i + 8] + c[i + 9] + c[i + 10] + c[i + 11] + c[i + 12] + c[i + 13] + c[i + 14] + c[i + 15] + c[i + 16] + c[i + 17] + c[i + 18] + c[i + 19]) / 39;
                    }
                    break;
                case 40:
                    // Width 40 is the largest handled and covers i - 19 to i + 20. Any larger p
                    // leaves d all zero.
                    preoffset += 19;
                    postoffset += 20;
                    for (i = preoffset; i < k - postoffset; i++)
                    {
                        d[i] = (c[i - 19] + c[i - 18] + c[i - 17] + c[i - 16] + c[i - 15] + c[i - 14] + c[i - 13] + c[i - 12] + c[i - 11] + c[i - 10] + c[i - 9] + c[i - 8] + c[i - 7] + c[i - 6] + c[i - 5] + c[i - 4] + c[i - 3] + c[i - 2] + c[i - 1] + c[i] + c[i + 1] + c[i + 2] + c[i + 3] + c[i + 4] + c[i + 5] + c[i + 6] + c[i + 7] + c[i + 8] + c[i + 9] + c[i + 10] + c[i + 11] + c[i + 12] + c[i + 13] + c[i + 14] + c[i + 15] + c[i + 16] + c[i + 17] + c[i + 18] + c[i + 19] + c[i + 20]) / 40;
                    }
                    break;
            }
            // When n, o and p all match a case, the final preoffset is floor(n*m / 2) + floor((o -
            // 1) / 2) + floor((p - 1) / 2). The final postoffset is ceil(n*m / 2) + floor(o / 2) +
            // floor(p / 2). The number of filled entries is wave - n*m - o - p + 2. Example: wave
            // = 20, n = 2, m = 3, o = 5, p = 4 gives margins 6 and 7 and 20 - 6 - 5 - 4 + 2 = 7
            // values, d[6] to d[12].
            return d;
        }

    }
}
