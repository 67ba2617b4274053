/*
 * Smooths a series of samples with a moving average, then optionally takes a finite-difference
 * derivative, and writes the result back into the input array. NRableit runs two passes in a fixed
 * order. First the o switch averages X1 into a zero-filled float buffer. Then the n switch
 * differences that buffer, with step m, into a zero-filled double buffer, which is cast back into
 * X1. The class fields preoffset and postoffset are reset on entry and raised by any pass whose
 * window needs room past an end, so only indices inside those margins are computed and the rest
 * come back as zero.
 */
using System;
using System.Data.SqlClient;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Alligator;
using System.Timers;
using System.Windows.Interop;
using ScottPlot;

namespace Alligator
{
    public partial class PredictionNew
    {
        /// <summary>
        /// Parameter o selects the smoothing window, n the derivative order and m the derivative
        /// step. wave is the count of samples processed, so X1 must hold at least wave values. When
        /// wave is shorter than a window, the loops run zero times and their output stays zero. An
        /// o with no matching case leaves the smoothing buffer zeroed, and an n with no case makes
        /// the whole output zero.
        /// </summary>
        public float[] NRableit(float[] X1, int n, int m, int o, int wave)
        {
            float[] spectreNRName2 = new float[wave];
            // Smoothing output. A new float array starts at zero, and each case writes only the
            // indices its window can reach, so the skipped margins at both ends stay zero.
            float[] spectre1NRName3 = new float[wave];


            int jj;

            int waveLength = wave;

            // These are class fields, and each case adds to them rather than assigning, so they
            // must be reset on every call or margins from an earlier call would carry over.
            preoffset = 0;
            postoffset = 0;
            int offset = preoffset + postoffset;

            // o picks the window: 0 copies; 1 through 40 give a centred window of 2o + 1 points;
            // 200, 400 and so on up to 1400 give an even window of o / 100 points that reaches one
            // sample further right than left.
            switch (o)
            {
                // No smoothing: copies the first wave values and leaves both offsets at zero, so
                // this pass zeroes no edge of the result.
                case 0:// --- нет 
                    for (jj = 0; jj < waveLength; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = X1[jj];
                    }
                    break;
                // Two-point mean of jj and jj+1 with no left reach, so only the last entry stays
                // zero. X1 = [1, 3, 5, 7] with wave 4 gives [2, 4, 6, 0].
                case 200:// --- 2 точки 
                    // Unary plus, so this assigns zero outright instead of adding; the value
                    // matches the reset above.
                    preoffset = +0;
                    postoffset = postoffset + 1;

                    // Starting at preoffset and stopping before wave - postoffset keeps every
                    // read, from jj - preoffset through jj + postoffset, inside 0 to wave - 1.
                    // Every averaging loop below uses this bound.
                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj] + X1[jj + 1]) / 2;
                    }
                    break;
                // Centred three-point mean with one zero at each end. X1 = [1, 2, 6, 2, 1] with
                // wave 5 gives [0, 3, 3.333, 3, 0].
                case 1:// --- 3 точки 

                    preoffset = preoffset + 1;
                    postoffset = postoffset + 1;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        // Dividing the sum by the point count keeps a constant input unchanged.
                        // All averaging cases sum in float before they divide.
                        spectre1NRName3[jj] = (X1[jj - 1] + X1[jj] + X1[jj + 1]) / 3;
                    }
                    break;
                // Four points from jj-1 to jj+2, one more on the right, so one zero leads and two
                // trail. With wave 6 only jj = 1, 2 and 3 are filled, and [0, 4, 8, 4, 0, 0] gives
                // 4 at index 1.
                case 400:// --- 2+2 точки
                    preoffset = preoffset + 1;
                    postoffset = postoffset + 2;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2]) / 4;
                    }
                    break;
                // Centred five points, with two zeros at each end. Wave 5 fills index 2 alone,
                // with the mean of all five inputs.
                case 2:// --- 5 точек
                    preoffset = preoffset + 2;
                    postoffset = postoffset + 2;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2]) / 5;
                    }
                    break;
                // Six points from jj-2 to jj+3, leaving two leading and three trailing zeros. Wave
                // 6 fills only index 2.
                case 600:// --- 3+3 точки
                    preoffset = preoffset + 2;
                    postoffset = postoffset + 3;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3]) / 6;
                    }
                    break;
                // Centred seven points, with three zeros at each end. Wave 10 fills jj = 3 through
                // 6, four entries.
                case 3:// --- 7 точек
                    preoffset = preoffset + 3;
                    postoffset = postoffset + 3;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3]) / 7;
                    }
                    break;
                // Eight points from jj-3 to jj+4. Wave 10 fills jj = 3, 4 and 5, because the loop
                // stops below 10 - 4 = 6.
                case 800:// --- 4+4 точки
                    preoffset = preoffset + 3;
                    postoffset = postoffset + 4;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4]) / 8;
                    }
                    break;
                // Centred nine points. Wave 9 fills index 4 alone; a constant input c returns c
                // there, with zeros elsewhere.
                case 4:// --- 9 точек
                    preoffset = preoffset + 4;
                    postoffset = postoffset + 4;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 4] + X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4]) / 9;
                    }
                    break;
                // Ten points from jj-4 to jj+5, with four zeros in front and five behind. Wave 10
                // fills index 4 only.
                case 1000:// --- 5+5 точек 
                    preoffset = preoffset + 4;
                    postoffset = postoffset + 5;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 4] + X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4] + X1[jj + 5]) / 10;
                    }
                    break;
                // Centred eleven points, with five zeros at each end. Wave 100 fills jj = 5
                // through 94, ninety entries.
                case 5: //--- 11 точек
                    preoffset = preoffset + 5;
                    postoffset = postoffset + 5;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 5] + X1[jj - 4] + X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4] + X1[jj + 5]) / 11;
                    }
                    break;
                // Twelve points from jj-5 to jj+6. Wave 12 is the shortest input that yields a
                // value, at index 5.
                case 1200:
                    // --- 6+6 точек 
                    preoffset = preoffset + 5;
                    postoffset = postoffset + 6;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 5] + X1[jj - 4] + X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4] + X1[jj + 5] + X1[jj + 6]) / 12;
                    }
                    break;
                // Centred thirteen points. The first filled index is 6 and the last is wave - 7,
                // so wave must be at least 13.
                case 6://--- 13 точек
                    preoffset = preoffset + 6;
                    postoffset = postoffset + 6;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 6] + X1[jj - 5] + X1[jj - 4] + X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4] + X1[jj + 5] + X1[jj + 6]) / 13;
                    }
                    break;
                // Largest even window: fourteen points from jj-6 to jj+7, with six leading and
                // seven trailing zeros. Wave 14 fills index 6 only, because the loop stops below
                // 14 - 7 = 7.
                case 1400:
                    // --- 7+7 точек 
                    preoffset = preoffset + 6;
                    postoffset = postoffset + 7;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 6] + X1[jj - 5] + X1[jj - 4] + X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4] + X1[jj + 5] + X1[jj + 6] + X1[jj + 7]) / 14;
                    }
                    break;
                // Centred fifteen points, with seven zeros at each end. Wave 20 fills jj = 7
                // through 12, six entries.
                case 7:// --- 15 точек
                    preoffset = preoffset + 7;
                    postoffset = postoffset + 7;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {

                        spectre1NRName3[jj] = (X1[jj - 7] + X1[jj - 6] + X1[jj - 5] + X1[jj - 4] + X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4] + X1[jj + 5] + X1[jj + 6] + X1[jj + 7]) / 15;
                    }
                    break;
                // Centred seventeen points, with eight zeros at each end. A wave of 16 or less
                // leaves the loop empty and the smoothing output all zero.
                case 8:// --- 17 точек
                    preoffset = preoffset + 8;
                    postoffset = postoffset + 8;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 8] + X1[jj - 7] + X1[jj - 6] + X1[jj - 5] + X1[jj - 4] + X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4] + X1[jj + 5] + X1[jj + 6] + X1[jj + 7] + X1[jj + 8]) / 17;
                    }
                    break;
                // Centred nineteen points. Wave 19 gives a single value at index 9, the mean of
                // the whole input.
                case 9:// --- 19 точек
                    preoffset = preoffset + 9;
                    postoffset = postoffset + 9;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 9] + X1[jj - 8] + X1[jj - 7] + X1[jj - 6] + X1[jj - 5] + X1[jj - 4] + X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4] + X1[jj + 5] + X1[jj + 6] + X1[jj + 7] + X1[jj + 8] + X1[jj + 9]) / 19;
                    }
                    break;
                // Centred twenty-one points, with ten zeros at each end. Wave 50 fills jj = 10
                // through 39, thirty entries.
                case 10:// --- 21 точек
                    preoffset = preoffset + 10;
                    postoffset = postoffset + 10;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 10] + X1[jj - 9] + X1[jj - 8] + X1[jj - 7] + X1[jj - 6] + X1[jj - 5] + X1[jj - 4] + X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4] + X1[jj + 5] + X1[jj + 6] + X1[jj + 7] + X1[jj + 8] + X1[jj + 9] + X1[jj + 10]) / 21;
                    }
                    break;
                // Centred twenty-three points. Each end keeps eleven zeros, twenty-two in all, so
                // wave 30 leaves eight filled entries, jj = 11 through 18.
                case 11:// --- 23 точек
                    preoffset = preoffset + 11;
                    postoffset = postoffset + 11;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 11] + X1[jj - 10] + X1[jj - 9] + X1[jj - 8] + X1[jj - 7] + X1[jj - 6] + X1[jj - 5] + X1[jj - 4] + X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4] + X1[jj + 5] + X1[jj + 6] + X1[jj + 7] + X1[jj + 8] + X1[jj + 9] + X1[jj + 10] + X1[jj + 11]) / 23;
                    }
                    break;
                // Centred twenty-five points, with twelve zeros at each end. Wave 100 fills jj =
                // 12 through 87, seventy-six entries.
                case 12:// --- 25 точек
                    preoffset = preoffset + 12;
                    postoffset = postoffset + 12;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 12] + X1[jj - 11] + X1[jj - 10] + X1[jj - 9] + X1[jj - 8] + X1[jj - 7] + X1[jj - 6] + X1[jj - 5] + X1[jj - 4] + X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4] + X1[jj + 5] + X1[jj + 6] + X1[jj + 7] + X1[jj + 8] + X1[jj + 9] + X1[jj + 10] + X1[jj + 11] + X1[jj + 12]) / 25;
                    }
                    break;
                // Centred twenty-seven points, with thirteen zeros at each end. Wave 27 fills
                // index 13 only.
                case 13:// --- 27 точек
                    preoffset = preoffset + 13;
                    postoffset = postoffset + 13;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 13] + X1[jj - 12] + X1[jj - 11] + X1[jj - 10] + X1[jj - 9] + X1[jj - 8] + X1[jj - 7] + X1[jj - 6] + X1[jj - 5] + X1[jj - 4] + X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4] + X1[jj + 5] + X1[jj + 6] + X1[jj + 7] + X1[jj + 8] + X1[jj + 9] + X1[jj + 10] + X1[jj + 11] + X1[jj + 12] + X1[jj + 13]) / 27;
                    }
                    break;
                // Centred twenty-nine points, with fourteen zeros at each end. Wave 40 fills jj =
                // 14 through 25, twelve entries.
                case 14:// --- 29 точек
                    preoffset = preoffset + 14;
                    postoffset = postoffset + 14;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 14] + X1[jj - 13] + X1[jj - 12] + X1[jj - 11] + X1[jj - 10] + X1[jj - 9] + X1[jj - 8] + X1[jj - 7] + X1[jj - 6] + X1[jj - 5] + X1[jj - 4] + X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4] + X1[jj + 5] + X1[jj + 6] + X1[jj + 7] + X1[jj + 8] + X1[jj + 9] + X1[jj + 10] + X1[jj + 11] + X1[jj + 12] + X1[jj + 13] + X1[jj + 14]) / 29;
                    }
                    break;
                // Centred thirty-one points, with fifteen zeros at each end. Wave 64 fills jj = 15
                // through 48, thirty-four entries.
                case 15:// --- 31 точки
                    preoffset = preoffset + 15;
                    postoffset = postoffset + 15;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 15] + X1[jj - 14] + X1[jj - 13] + X1[jj - 12] + X1[jj - 11] + X1[jj - 10] + X1[jj - 9] + X1[jj - 8] + X1[jj - 7] + X1[jj - 6] + X1[jj - 5] + X1[jj - 4] + X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4] + X1[jj + 5] + X1[jj + 6] + X1[jj + 7] + X1[jj + 8] + X1[jj + 9] + X1[jj + 10] + X1[jj + 11] + X1[jj + 12] + X1[jj + 13] + X1[jj + 14] + X1[jj + 15]) / 31;
                    }
                    break;
                // Centred thirty-three points, with sixteen zeros at each end. A wave of 32 or
                // less leaves every entry zero, since the loop start 16 is not below 32 - 16.
                case 16:// --- 33 точки
                    preoffset = preoffset + 16;
                    postoffset = postoffset + 16;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 16] + X1[jj - 15] + X1[jj - 14] + X1[jj - 13] + X1[jj - 12] + X1[jj - 11] + X1[jj - 10] + X1[jj - 9] + X1[jj - 8] + X1[jj - 7] + X1[jj - 6] + X1[jj - 5] + X1[jj - 4] + X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4] + X1[jj + 5] + X1[jj + 6] + X1[jj + 7] + X1[jj + 8] + X1[jj + 9] + X1[jj + 10] + X1[jj + 11] + X1[jj + 12] + X1[jj + 13] + X1[jj + 14] + X1[jj + 15] + X1[jj + 16]) / 33;
                    }
                    break;
                // Centred thirty-five points, with seventeen zeros at each end. Wave 36 fills jj =
                // 17 and 18.
                case 17:// --- 35 точки
                    preoffset = preoffset + 17;
                    postoffset = postoffset + 17;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 17] + X1[jj - 16] + X1[jj - 15] + X1[jj - 14] + X1[jj - 13] + X1[jj - 12] + X1[jj - 11] + X1[jj - 10] + X1[jj - 9] + X1[jj - 8] + X1[jj - 7] + X1[jj - 6] + X1[jj - 5] + X1[jj - 4] + X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4] + X1[jj + 5] + X1[jj + 6] + X1[jj + 7] + X1[jj + 8] + X1[jj + 9] + X1[jj + 10] + X1[jj + 11] + X1[jj + 12] + X1[jj + 13] + X1[jj + 14] + X1[jj + 15] + X1[jj + 16] + X1[jj + 17]) / 35;
                    }
                    break;
                // Centred thirty-seven points, with eighteen zeros at each end. Wave 100 fills jj
                // = 18 through 81, sixty-four entries.
                case 18:// --- 37 точки
                    preoffset = preoffset + 18;
                    postoffset = postoffset + 18;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 18] + X1[jj - 17] + X1[jj - 16] + X1[jj - 15] + X1[jj - 14] + X1[jj - 13] + X1[jj - 12] + X1[jj - 11] + X1[jj - 10] + X1[jj - 9] + X1[jj - 8] + X1[jj - 7] + X1[jj - 6] + X1[jj - 5] + X1[jj - 4] + X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4] + X1[jj + 5] + X1[jj + 6] + X1[jj + 7] + X1[jj + 8] + X1[jj + 9] + X1[jj + 10] + X1[jj + 11] + X1[jj + 12] + X1[jj + 13] + X1[jj + 14] + X1[jj + 15] + X1[jj + 16] + X1[jj + 17] + X1[jj + 18]) / 37;
                    }
                    break;
                // Centred thirty-nine points, with nineteen zeros at each end. Wave 39 fills index
                // 19 only.
                case 19:// --- 39 точек
                    preoffset = preoffset + 19;
                    postoffset = postoffset + 19;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 19] + X1[jj - 18] + X1[jj - 17] + X1[jj - 16] + X1[jj - 15] + X1[jj - 14] + X1[jj - 13] + X1[jj - 12] + X1[jj - 11] + X1[jj - 10] + X1[jj - 9] + X1[jj - 8] + X1[jj - 7] + X1[jj - 6] + X1[jj - 5] + X1[jj - 4] + X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4] + X1[jj + 5] + X1[jj + 6] + X1[jj + 7] + X1[jj + 8] + X1[jj + 9] + X1[jj + 10] + X1[jj + 11] + X1[jj + 12] + X1[jj + 13] + X1[jj + 14] + X1[jj + 15] + X1[jj + 16] + X1[jj + 17] + X1[jj + 18] + X1[jj + 19]) / 39;
                    }
                    break;
                // Centred forty-one points, with twenty zeros at each end. Wave 50 fills jj = 20
                // through 29, ten entries.
                case 20:// --- 41 точка
                    preoffset = preoffset + 20;
                    postoffset = postoffset + 20;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 20] + X1[jj - 19] + X1[jj - 18] + X1[jj - 17] + X1[jj - 16] + X1[jj - 15] + X1[jj - 14] + X1[jj - 13] + X1[jj - 12] + X1[jj - 11] + X1[jj - 10] + X1[jj - 9] + X1[jj - 8] + X1[jj - 7] + X1[jj - 6] + X1[jj - 5] + X1[jj - 4] + X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4] + X1[jj + 5] + X1[jj + 6] + X1[jj + 7] + X1[jj + 8] + X1[jj + 9] + X1[jj + 10] + X1[jj + 11] + X1[jj + 12] + X1[jj + 13] + X1[jj + 14] + X1[jj + 15] + X1[jj + 16] + X1[jj + 17] + X1[jj + 18] + X1[jj + 19] + X1[jj + 20]) / 41;
                    }
                    break;
                // Centred forty-three points, with twenty-one zeros at each end. Wave 43 is the
                // shortest input that yields a value, at index 21.
                case 21:// --- 43 точек
                    preoffset = preoffset + 21;
                    postoffset = postoffset + 21;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 21] + X1[jj - 20] + X1[jj - 19] + X1[jj - 18] + X1[jj - 17] + X1[jj - 16] + X1[jj - 15] + X1[jj - 14] + X1[jj - 13] + X1[jj - 12] + X1[jj - 11] + X1[jj - 10] + X1[jj - 9] + X1[jj - 8] + X1[jj - 7] + X1[jj - 6] + X1[jj - 5] + X1[jj - 4] + X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4] + X1[jj + 5] + X1[jj + 6] + X1[jj + 7] + X1[jj + 8] + X1[jj + 9] + X1[jj + 10] + X1[jj + 11] + X1[jj + 12] + X1[jj + 13] + X1[jj + 14] + X1[jj + 15] + X1[jj + 16] + X1[jj + 17] + X1[jj + 18] + X1[jj + 19] + X1[jj + 20] + X1[jj + 21]) / 43;
                    }
                    break;
                // Centred forty-five points, with twenty-two zeros at each end. Wave 60 fills jj =
                // 22 through 37, sixteen entries.
                case 22:// --- 45 точек
                    preoffset = preoffset + 22;
                    postoffset = postoffset + 22;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 22] + X1[jj - 21] + X1[jj - 20] + X1[jj - 19] + X1[jj - 18] + X1[jj - 17] + X1[jj - 16] + X1[jj - 15] + X1[jj - 14] + X1[jj - 13] + X1[jj - 12] + X1[jj - 11] + X1[jj - 10] + X1[jj - 9] + X1[jj - 8] + X1[jj - 7] + X1[jj - 6] + X1[jj - 5] + X1[jj - 4] + X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4] + X1[jj + 5] + X1[jj + 6] + X1[jj + 7] + X1[jj + 8] + X1[jj + 9] + X1[jj + 10] + X1[jj + 11] + X1[jj + 12] + X1[jj + 13] + X1[jj + 14] + X1[jj + 15] + X1[jj + 16] + X1[jj + 17] + X1[jj + 18] + X1[jj + 19] + X1[jj + 20] + X1[jj + 21] + X1[jj + 22]) / 45;
                    }
                    break;
                // Centred forty-seven points, with twenty-three zeros at each end. Wave 50 fills
                // jj = 23, 24, 25 and 26.
                case 23:// --- 47 точек
                    preoffset = preoffset + 23;
                    postoffset = postoffset + 23;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 23] + X1[jj - 22] + X1[jj - 21] + X1[jj - 20] + X1[jj - 19] + X1[jj - 18] + X1[jj - 17] + X1[jj - 16] + X1[jj - 15] + X1[jj - 14] + X1[jj - 13] + X1[jj - 12] + X1[jj - 11] + X1[jj - 10] + X1[jj - 9] + X1[jj - 8] + X1[jj - 7] + X1[jj - 6] + X1[jj - 5] + X1[jj - 4] + X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4] + X1[jj + 5] + X1[jj + 6] + X1[jj + 7] + X1[jj + 8] + X1[jj + 9] + X1[jj + 10] + X1[jj + 11] + X1[jj + 12] + X1[jj + 13] + X1[jj + 14] + X1[jj + 15] + X1[jj + 16] + X1[jj + 17] + X1[jj + 18] + X1[jj + 19] + X1[jj + 20] + X1[jj + 21] + X1[jj + 22] + X1[jj + 23]) / 47;
                    }
                    break;
                // Centred forty-nine points, with twenty-four zeros at each end. Wave 200 fills jj
                // = 24 through 175, one hundred fifty-two entries.
                case 24:// --- 49 точек
                    preoffset = preoffset + 24;
                    postoffset = postoffset + 24;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 24] + X1[jj - 23] + X1[jj - 22] + X1[jj - 21] + X1[jj - 20] + X1[jj - 19] + X1[jj - 18] + X1[jj - 17] + X1[jj - 16] + X1[jj - 15] + X1[jj - 14] + X1[jj - 13] + X1[jj - 12] + X1[jj - 11] + X1[jj - 10] + X1[jj - 9] + X1[jj - 8] + X1[jj - 7] + X1[jj - 6] + X1[jj - 5] + X1[jj - 4] + X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4] + X1[jj + 5] + X1[jj + 6] + X1[jj + 7] + X1[jj + 8] + X1[jj + 9] + X1[jj + 10] + X1[jj + 11] + X1[jj + 12] + X1[jj + 13] + X1[jj + 14] + X1[jj + 15] + X1[jj + 16] + X1[jj + 17] + X1[jj + 18] + X1[jj + 19] + X1[jj + 20] + X1[jj + 21] + X1[jj + 22] + X1[jj + 23] + X1[jj + 24]) / 49;
                    }
                    break;
                // Centred fifty-one points, with twenty-five zeros at each end. Wave 51 fills
                // index 25 only.
                case 25:// --- 51 точек
                    preoffset = preoffset + 25;
                    postoffset = postoffset + 25;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 25] + X1[jj - 24] + X1[jj - 23] + X1[jj - 22] + X1[jj - 21] + X1[jj - 20] + X1[jj - 19] + X1[jj - 18] + X1[jj - 17] + X1[jj - 16] + X1[jj - 15] + X1[jj - 14] + X1[jj - 13] + X1[jj - 12] + X1[jj - 11] + X1[jj - 10] + X1[jj - 9] + X1[jj - 8] + X1[jj - 7] + X1[jj - 6] + X1[jj - 5] + X1[jj - 4] + X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4] + X1[jj + 5] + X1[jj + 6] + X1[jj + 7] + X1[jj + 8] + X1[jj + 9] + X1[jj + 10] + X1[jj + 11] + X1[jj + 12] + X1[jj + 13] + X1[jj + 14] + X1[jj + 15] + X1[jj + 16] + X1[jj + 17] + X1[jj + 18] + X1[jj + 19] + X1[jj + 20] + X1[jj + 21] + X1[jj + 22] + X1[jj + 23] + X1[jj + 24] + X1[jj + 25]) / 51;
                    }
                    break;
                // Centred fifty-three points, with twenty-six zeros at each end. Wave 60 fills jj
                // = 26 through 33, eight entries.
                case 26:// --- 53 точки
                    preoffset = preoffset + 26;
                    postoffset = postoffset + 26;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 26] + X1[jj - 25] + X1[jj - 24] + X1[jj - 23] + X1[jj - 22] + X1[jj - 21] + X1[jj - 20] + X1[jj - 19] + X1[jj - 18] + X1[jj - 17] + X1[jj - 16] + X1[jj - 15] + X1[jj - 14] + X1[jj - 13] + X1[jj - 12] + X1[jj - 11] + X1[jj - 10] + X1[jj - 9] + X1[jj - 8] + X1[jj - 7] + X1[jj - 6] + X1[jj - 5] + X1[jj - 4] + X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4] + X1[jj + 5] + X1[jj + 6] + X1[jj + 7] + X1[jj + 8] + X1[jj + 9] + X1[jj + 10] + X1[jj + 11] + X1[jj + 12] + X1[jj + 13] + X1[jj + 14] + X1[jj + 15] + X1[jj + 16] + X1[jj + 17] + X1[jj + 18] + X1[jj + 19] + X1[jj + 20] + X1[jj + 21] + X1[jj + 22] + X1[jj + 23] + X1[jj + 24] + X1[jj + 25] + X1[jj + 26]) / 53;
                    }
                    break;
                // Centred fifty-five points, with twenty-seven zeros at each end. A wave of 54 or
                // less leaves every entry zero.
                case 27:// --- 55 точек
                    preoffset = preoffset + 27;
                    postoffset = postoffset + 27;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 27] + X1[jj - 26] + X1[jj - 25] + X1[jj - 24] + X1[jj - 23] + X1[jj - 22] + X1[jj - 21] + X1[jj - 20] + X1[jj - 19] + X1[jj - 18] + X1[jj - 17] + X1[jj - 16] + X1[jj - 15] + X1[jj - 14] + X1[jj - 13] + X1[jj - 12] + X1[jj - 11] + X1[jj - 10] + X1[jj - 9] + X1[jj - 8] + X1[jj - 7] + X1[jj - 6] + X1[jj - 5] + X1[jj - 4] + X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4] + X1[jj + 5] + X1[jj + 6] + X1[jj + 7] + X1[jj + 8] + X1[jj + 9] + X1[jj + 10] + X1[jj + 11] + X1[jj + 12] + X1[jj + 13] + X1[jj + 14] + X1[jj + 15] + X1[jj + 16] + X1[jj + 17] + X1[jj + 18] + X1[jj + 19] + X1[jj + 20] + X1[jj + 21] + X1[jj + 22] + X1[jj + 23] + X1[jj + 24] + X1[jj + 25] + X1[jj + 26] + X1[jj + 27]) / 55;
                    }
                    break;
                // Centred fifty-seven points, with twenty-eight zeros at each end. Wave 100 fills
                // jj = 28 through 71, forty-four entries.
                case 28:// --- 57 точек
                    preoffset = preoffset + 28;
                    postoffset = postoffset + 28;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 28] + X1[jj - 27] + X1[jj - 26] + X1[jj - 25] + X1[jj - 24] + X1[jj - 23] + X1[jj - 22] + X1[jj - 21] + X1[jj - 20] + X1[jj - 19] + X1[jj - 18] + X1[jj - 17] + X1[jj - 16] + X1[jj - 15] + X1[jj - 14] + X1[jj - 13] + X1[jj - 12] + X1[jj - 11] + X1[jj - 10] + X1[jj - 9] + X1[jj - 8] + X1[jj - 7] + X1[jj - 6] + X1[jj - 5] + X1[jj - 4] + X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4] + X1[jj + 5] + X1[jj + 6] + X1[jj + 7] + X1[jj + 8] + X1[jj + 9] + X1[jj + 10] + X1[jj + 11] + X1[jj + 12] + X1[jj + 13] + X1[jj + 14] + X1[jj + 15] + X1[jj + 16] + X1[jj + 17] + X1[jj + 18] + X1[jj + 19] + X1[jj + 20] + X1[jj + 21] + X1[jj + 22] + X1[jj + 23] + X1[jj + 24] + X1[jj + 25] + X1[jj + 26] + X1[jj + 27] + X1[jj + 28]) / 57;
                    }
                    break;
                // Centred fifty-nine points, with twenty-nine zeros at each end. Wave 60 fills jj
                // = 29 and 30.
                case 29:// --- 59 точек
                    preoffset = preoffset + 29;
                    postoffset = postoffset + 29;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 29] + X1[jj - 28] + X1[jj - 27] + X1[jj - 26] + X1[jj - 25] + X1[jj - 24] + X1[jj - 23] + X1[jj - 22] + X1[jj - 21] + X1[jj - 20] + X1[jj - 19] + X1[jj - 18] + X1[jj - 17] + X1[jj - 16] + X1[jj - 15] + X1[jj - 14] + X1[jj - 13] + X1[jj - 12] + X1[jj - 11] + X1[jj - 10] + X1[jj - 9] + X1[jj - 8] + X1[jj - 7] + X1[jj - 6] + X1[jj - 5] + X1[jj - 4] + X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4] + X1[jj + 5] + X1[jj + 6] + X1[jj + 7] + X1[jj + 8] + X1[jj + 9] + X1[jj + 10] + X1[jj + 11] + X1[jj + 12] + X1[jj + 13] + X1[jj + 14] + X1[jj + 15] + X1[jj + 16] + X1[jj + 17] + X1[jj + 18] + X1[jj + 19] + X1[jj + 20] + X1[jj + 21] + X1[jj + 22] + X1[jj + 23] + X1[jj + 24] + X1[jj + 25] + X1[jj + 26] + X1[jj + 27] + X1[jj + 28] + X1[jj + 29]) / 59;
                    }
                    break;
                // Centred sixty-one points, with thirty zeros at each end. Wave 61 fills index 30
                // only.
                case 30:// --- 61 точка
                    preoffset = preoffset + 30;
                    postoffset = postoffset + 30;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 30] + X1[jj - 29] + X1[jj - 28] + X1[jj - 27] + X1[jj - 26] + X1[jj - 25] + X1[jj - 24] + X1[jj - 23] + X1[jj - 22] + X1[jj - 21] + X1[jj - 20] + X1[jj - 19] + X1[jj - 18] + X1[jj - 17] + X1[jj - 16] + X1[jj - 15] + X1[jj - 14] + X1[jj - 13] + X1[jj - 12] + X1[jj - 11] + X1[jj - 10] + X1[jj - 9] + X1[jj - 8] + X1[jj - 7] + X1[jj - 6] + X1[jj - 5] + X1[jj - 4] + X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4] + X1[jj + 5] + X1[jj + 6] + X1[jj + 7] + X1[jj + 8] + X1[jj + 9] + X1[jj + 10] + X1[jj + 11] + X1[jj + 12] + X1[jj + 13] + X1[jj + 14] + X1[jj + 15] + X1[jj + 16] + X1[jj + 17] + X1[jj + 18] + X1[jj + 19] + X1[jj + 20] + X1[jj + 21] + X1[jj + 22] + X1[jj + 23] + X1[jj + 24] + X1[jj + 25] + X1[jj + 26] + X1[jj + 27] + X1[jj + 28] + X1[jj + 29] + X1[jj + 30]) / 61;
                    }
                    break;
                // Centred sixty-three points, with thirty-one zeros at each end. Wave 128 fills jj
                // = 31 through 96, sixty-six entries.
                case 31:// --- 63 точки
                    preoffset = preoffset + 31;
                    postoffset = postoffset + 31;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 31] + X1[jj - 30] + X1[jj - 29] + X1[jj - 28] + X1[jj - 27] + X1[jj - 26] + X1[jj - 25] + X1[jj - 24] + X1[jj - 23] + X1[jj - 22] + X1[jj - 21] + X1[jj - 20] + X1[jj - 19] + X1[jj - 18] + X1[jj - 17] + X1[jj - 16] + X1[jj - 15] + X1[jj - 14] + X1[jj - 13] + X1[jj - 12] + X1[jj - 11] + X1[jj - 10] + X1[jj - 9] + X1[jj - 8] + X1[jj - 7] + X1[jj - 6] + X1[jj - 5] + X1[jj - 4] + X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4] + X1[jj + 5] + X1[jj + 6] + X1[jj + 7] + X1[jj + 8] + X1[jj + 9] + X1[jj + 10] + X1[jj + 11] + X1[jj + 12] + X1[jj + 13] + X1[jj + 14] + X1[jj + 15] + X1[jj + 16] + X1[jj + 17] + X1[jj + 18] + X1[jj + 19] + X1[jj + 20] + X1[jj + 21] + X1[jj + 22] + X1[jj + 23] + X1[jj + 24] + X1[jj + 25] + X1[jj + 26] + X1[jj + 27] + X1[jj + 28] + X1[jj + 29] + X1[jj + 30] + X1[jj + 31]) / 63;
                    }
                    break;
                // Centred sixty-five points, with thirty-two zeros at each end. Wave 70 fills jj =
                // 32 through 37, six entries.
                case 32:// --- 65 точек
                    preoffset = preoffset + 32;
                    postoffset = postoffset + 32;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 32] + X1[jj - 31] + X1[jj - 30] + X1[jj - 29] + X1[jj - 28] + X1[jj - 27] + X1[jj - 26] + X1[jj - 25] + X1[jj - 24] + X1[jj - 23] + X1[jj - 22] + X1[jj - 21] + X1[jj - 20] + X1[jj - 19] + X1[jj - 18] + X1[jj - 17] + X1[jj - 16] + X1[jj - 15] + X1[jj - 14] + X1[jj - 13] + X1[jj - 12] + X1[jj - 11] + X1[jj - 10] + X1[jj - 9] + X1[jj - 8] + X1[jj - 7] + X1[jj - 6] + X1[jj - 5] + X1[jj - 4] + X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4] + X1[jj + 5] + X1[jj + 6] + X1[jj + 7] + X1[jj + 8] + X1[jj + 9] + X1[jj + 10] + X1[jj + 11] + X1[jj + 12] + X1[jj + 13] + X1[jj + 14] + X1[jj + 15] + X1[jj + 16] + X1[jj + 17] + X1[jj + 18] + X1[jj + 19] + X1[jj + 20] + X1[jj + 21] + X1[jj + 22] + X1[jj + 23] + X1[jj + 24] + X1[jj + 25] + X1[jj + 26] + X1[jj + 27] + X1[jj + 28] + X1[jj + 29] + X1[jj + 30] + X1[jj + 31] + X1[jj + 32]) / 65;
                    }
                    break;
                // Centred sixty-seven points, with thirty-three zeros at each end. Wave 67 fills
                // index 33 only.
                case 33:// --- 67 точек
                    preoffset = preoffset + 33;
                    postoffset = postoffset + 33;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 33] + X1[jj - 32] + X1[jj - 31] + X1[jj - 30] + X1[jj - 29] + X1[jj - 28] + X1[jj - 27] + X1[jj - 26] + X1[jj - 25] + X1[jj - 24] + X1[jj - 23] + X1[jj - 22] + X1[jj - 21] + X1[jj - 20] + X1[jj - 19] + X1[jj - 18] + X1[jj - 17] + X1[jj - 16] + X1[jj - 15] + X1[jj - 14] + X1[jj - 13] + X1[jj - 12] + X1[jj - 11] + X1[jj - 10] + X1[jj - 9] + X1[jj - 8] + X1[jj - 7] + X1[jj - 6] + X1[jj - 5] + X1[jj - 4] + X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4] + X1[jj + 5] + X1[jj + 6] + X1[jj + 7] + X1[jj + 8] + X1[jj + 9] + X1[jj + 10] + X1[jj + 11] + X1[jj + 12] + X1[jj + 13] + X1[jj + 14] + X1[jj + 15] + X1[jj + 16] + X1[jj + 17] + X1[jj + 18] + X1[jj + 19] + X1[jj + 20] + X1[jj + 21] + X1[jj + 22] + X1[jj + 23] + X1[jj + 24] + X1[jj + 25] + X1[jj + 26] + X1[jj + 27] + X1[jj + 28] + X1[jj + 29] + X1[jj + 30] + X1[jj + 31] + X1[jj + 32] + X1[jj + 33]) / 67;
                    }
                    break;
                // Centred sixty-nine points, with thirty-four zeros at each end. Wave 100 fills jj
                // = 34 through 65, thirty-two entries.
                case 34:// --- 69 точек
                    preoffset = preoffset + 34;
                    postoffset = postoffset + 34;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 34] + X1[jj - 33] + X1[jj - 32] + X1[jj - 31] + X1[jj - 30] + X1[jj - 29] + X1[jj - 28] + X1[jj - 27] + X1[jj - 26] + X1[jj - 25] + X1[jj - 24] + X1[jj - 23] + X1[jj - 22] + X1[jj - 21] + X1[jj - 20] + X1[jj - 19] + X1[jj - 18] + X1[jj - 17] + X1[jj - 16] + X1[jj - 15] + X1[jj - 14] + X1[jj - 13] + X1[jj - 12] + X1[jj - 11] + X1[jj - 10] + X1[jj - 9] + X1[jj - 8] + X1[jj - 7] + X1[jj - 6] + X1[jj - 5] + X1[jj - 4] + X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4] + X1[jj + 5] + X1[jj + 6] + X1[jj + 7] + X1[jj + 8] + X1[jj + 9] + X1[jj + 10] + X1[jj + 11] + X1[jj + 12] + X1[jj + 13] + X1[jj + 14] + X1[jj + 15] + X1[jj + 16] + X1[jj + 17] + X1[jj + 18] + X1[jj + 19] + X1[jj + 20] + X1[jj + 21] + X1[jj + 22] + X1[jj + 23] + X1[jj + 24] + X1[jj + 25] + X1[jj + 26] + X1[jj + 27] + X1[jj + 28] + X1[jj + 29] + X1[jj + 30] + X1[jj + 31] + X1[jj + 32] + X1[jj + 33] + X1[jj + 34]) / 69;
                    }
                    break;
                // Centred seventy-one points, with thirty-five zeros at each end. Wave 72 fills jj
                // = 35 and 36.
                case 35:// --- 71 точка
                    preoffset = preoffset + 35;
                    postoffset = postoffset + 35;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 35] + X1[jj - 34] + X1[jj - 33] + X1[jj - 32] + X1[jj - 31] + X1[jj - 30] + X1[jj - 29] + X1[jj - 28] + X1[jj - 27] + X1[jj - 26] + X1[jj - 25] + X1[jj - 24] + X1[jj - 23] + X1[jj - 22] + X1[jj - 21] + X1[jj - 20] + X1[jj - 19] + X1[jj - 18] + X1[jj - 17] + X1[jj - 16] + X1[jj - 15] + X1[jj - 14] + X1[jj - 13] + X1[jj - 12] + X1[jj - 11] + X1[jj - 10] + X1[jj - 9] + X1[jj - 8] + X1[jj - 7] + X1[jj - 6] + X1[jj - 5] + X1[jj - 4] + X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4] + X1[jj + 5] + X1[jj + 6] + X1[jj + 7] + X1[jj + 8] + X1[jj + 9] + X1[jj + 10] + X1[jj + 11] + X1[jj + 12] + X1[jj + 13] + X1[jj + 14] + X1[jj + 15] + X1[jj + 16] + X1[jj + 17] + X1[jj + 18] + X1[jj + 19] + X1[jj + 20] + X1[jj + 21] + X1[jj + 22] + X1[jj + 23] + X1[jj + 24] + X1[jj + 25] + X1[jj + 26] + X1[jj + 27] + X1[jj + 28] + X1[jj + 29] + X1[jj + 30] + X1[jj + 31] + X1[jj + 32] + X1[jj + 33] + X1[jj + 34] + X1[jj + 35]) / 71;
                    }
                    break;
                // Centred seventy-three points, with thirty-six zeros at each end. Wave 80 fills
                // jj = 36 through 43, eight entries.
                case 36:// --- 73 точки
                    preoffset = preoffset + 36;
                    postoffset = postoffset + 36;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 36] + X1[jj - 35] + X1[jj - 34] + X1[jj - 33] + X1[jj - 32] + X1[jj - 31] + X1[jj - 30] + X1[jj - 29] + X1[jj - 28] + X1[jj - 27] + X1[jj - 26] + X1[jj - 25] + X1[jj - 24] + X1[jj - 23] + X1[jj - 22] + X1[jj - 21] + X1[jj - 20] + X1[jj - 19] + X1[jj - 18] + X1[jj - 17] + X1[jj - 16] + X1[jj - 15] + X1[jj - 14] + X1[jj - 13] + X1[jj - 12] + X1[jj - 11] + X1[jj - 10] + X1[jj - 9] + X1[jj - 8] + X1[jj - 7] + X1[jj - 6] + X1[jj - 5] + X1[jj - 4] + X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4] + X1[jj + 5] + X1[jj + 6] + X1[jj + 7] + X1[jj + 8] + X1[jj + 9] + X1[jj + 10] + X1[jj + 11] + X1[jj + 12] + X1[jj + 13] + X1[jj + 14] + X1[jj + 15] + X1[jj + 16] + X1[jj + 17] + X1[jj + 18] + X1[jj + 19] + X1[jj + 20] + X1[jj + 21] + X1[jj + 22] + X1[jj + 23] + X1[jj + 24] + X1[jj + 25] + X1[jj + 26] + X1[jj + 27] + X1[jj + 28] + X1[jj + 29] + X1[jj + 30] + X1[jj + 31] + X1[jj + 32] + X1[jj + 33] + X1[jj + 34] + X1[jj + 35] + X1[jj + 36]) / 73;
                    }
                    break;
                // Centred seventy-five points, with thirty-seven zeros at each end. A wave of 74
                // or less leaves every entry zero.
                case 37:// --- 75 точек
                    preoffset = preoffset + 37;
                    postoffset = postoffset + 37;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 37] + X1[jj - 36] + X1[jj - 35] + X1[jj - 34] + X1[jj - 33] + X1[jj - 32] + X1[jj - 31] + X1[jj - 30] + X1[jj - 29] + X1[jj - 28] + X1[jj - 27] + X1[jj - 26] + X1[jj - 25] + X1[jj - 24] + X1[jj - 23] + X1[jj - 22] + X1[jj - 21] + X1[jj - 20] + X1[jj - 19] + X1[jj - 18] + X1[jj - 17] + X1[jj - 16] + X1[jj - 15] + X1[jj - 14] + X1[jj - 13] + X1[jj - 12] + X1[jj - 11] + X1[jj - 10] + X1[jj - 9] + X1[jj - 8] + X1[jj - 7] + X1[jj - 6] + X1[jj - 5] + X1[jj - 4] + X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4] + X1[jj + 5] + X1[jj + 6] + X1[jj + 7] + X1[jj + 8] + X1[jj + 9] + X1[jj + 10] + X1[jj + 11] + X1[jj + 12] + X1[jj + 13] + X1[jj + 14] + X1[jj + 15] + X1[jj + 16] + X1[jj + 17] + X1[jj + 18] + X1[jj + 19] + X1[jj + 20] + X1[jj + 21] + X1[jj + 22] + X1[jj + 23] + X1[jj + 24] + X1[jj + 25] + X1[jj + 26] + X1[jj + 27] + X1[jj + 28] + X1[jj + 29] + X1[jj + 30] + X1[jj + 31] + X1[jj + 32] + X1[jj + 33] + X1[jj + 34] + X1[jj + 35] + X1[jj + 36] + X1[jj + 37]) / 75;
                    }
                    break;
                // Centred seventy-seven points, with thirty-eight zeros at each end. Wave 77 fills
                // index 38 only.
                case 38:// --- 77 точек
                    preoffset = preoffset + 38;
                    postoffset = postoffset + 38;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 38] + X1[jj - 37] + X1[jj - 36] + X1[jj - 35] + X1[jj - 34] + X1[jj - 33] + X1[jj - 32] + X1[jj - 31] + X1[jj - 30] + X1[jj - 29] + X1[jj - 28] + X1[jj - 27] + X1[jj - 26] + X1[jj - 25] + X1[jj - 24] + X1[jj - 23] + X1[jj - 22] + X1[jj - 21] + X1[jj - 20] + X1[jj - 19] + X1[jj - 18] + X1[jj - 17] + X1[jj - 16] + X1[jj - 15] + X1[jj - 14] + X1[jj - 13] + X1[jj - 12] + X1[jj - 11] + X1[jj - 10] + X1[jj - 9] + X1[jj - 8] + X1[jj - 7] + X1[jj - 6] + X1[jj - 5] + X1[jj - 4] + X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4] + X1[jj + 5] + X1[jj + 6] + X1[jj + 7] + X1[jj + 8] + X1[jj + 9] + X1[jj + 10] + X1[jj + 11] + X1[jj + 12] + X1[jj + 13] + X1[jj + 14] + X1[jj + 15] + X1[jj + 16] + X1[jj + 17] + X1[jj + 18] + X1[jj + 19] + X1[jj + 20] + X1[jj + 21] + X1[jj + 22] + X1[jj + 23] + X1[jj + 24] + X1[jj + 25] + X1[jj + 26] + X1[jj + 27] + X1[jj + 28] + X1[jj + 29] + X1[jj + 30] + X1[jj + 31] + X1[jj + 32] + X1[jj + 33] + X1[jj + 34] + X1[jj + 35] + X1[jj + 36] + X1[jj + 37] + X1[jj + 38]) / 77;
                    }
                    break;
                // Centred seventy-nine points, with thirty-nine zeros at each end. Wave 100 fills
                // jj = 39 through 60, twenty-two entries.
                case 39:// --- 79 точек
                    preoffset = preoffset + 39;
                    postoffset = postoffset + 39;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 39] + X1[jj - 38] + X1[jj - 37] + X1[jj - 36] + X1[jj - 35] + X1[jj - 34] + X1[jj - 33] + X1[jj - 32] + X1[jj - 31] + X1[jj - 30] + X1[jj - 29] + X1[jj - 28] + X1[jj - 27] + X1[jj - 26] + X1[jj - 25] + X1[jj - 24] + X1[jj - 23] + X1[jj - 22] + X1[jj - 21] + X1[jj - 20] + X1[jj - 19] + X1[jj - 18] + X1[jj - 17] + X1[jj - 16] + X1[jj - 15] + X1[jj - 14] + X1[jj - 13] + X1[jj - 12] + X1[jj - 11] + X1[jj - 10] + X1[jj - 9] + X1[jj - 8] + X1[jj - 7] + X1[jj - 6] + X1[jj - 5] + X1[jj - 4] + X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4] + X1[jj + 5] + X1[jj + 6] + X1[jj + 7] + X1[jj + 8] + X1[jj + 9] + X1[jj + 10] + X1[jj + 11] + X1[jj + 12] + X1[jj + 13] + X1[jj + 14] + X1[jj + 15] + X1[jj + 16] + X1[jj + 17] + X1[jj + 18] + X1[jj + 19] + X1[jj + 20] + X1[jj + 21] + X1[jj + 22] + X1[jj + 23] + X1[jj + 24] + X1[jj + 25] + X1[jj + 26] + X1[jj + 27] + X1[jj + 28] + X1[jj + 29] + X1[jj + 30] + X1[jj + 31] + X1[jj + 32] + X1[jj + 33] + X1[jj + 34] + X1[jj + 35] + X1[jj + 36] + X1[jj + 37] + X1[jj + 38] + X1[jj + 39]) / 79;
                    }
                    break;
                // Widest window: eighty-one points, each value a float sum of 81 terms divided by
                // 81, with forty zeros at each end. Wave 81 fills index 40 only.
                case 40:// --- 81 точка
                    preoffset = preoffset + 40;
                    postoffset = postoffset + 40;

                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre1NRName3[jj] = (X1[jj - 40] + X1[jj - 39] + X1[jj - 38] + X1[jj - 37] + X1[jj - 36] + X1[jj - 35] + X1[jj - 34] + X1[jj - 33] + X1[jj - 32] + X1[jj - 31] + X1[jj - 30] + X1[jj - 29] + X1[jj - 28] + X1[jj - 27] + X1[jj - 26] + X1[jj - 25] + X1[jj - 24] + X1[jj - 23] + X1[jj - 22] + X1[jj - 21] + X1[jj - 20] + X1[jj - 19] + X1[jj - 18] + X1[jj - 17] + X1[jj - 16] + X1[jj - 15] + X1[jj - 14] + X1[jj - 13] + X1[jj - 12] + X1[jj - 11] + X1[jj - 10] + X1[jj - 9] + X1[jj - 8] + X1[jj - 7] + X1[jj - 6] + X1[jj - 5] + X1[jj - 4] + X1[jj - 3] + X1[jj - 2] + X1[jj - 1] + X1[jj] + X1[jj + 1] + X1[jj + 2] + X1[jj + 3] + X1[jj + 4] + X1[jj + 5] + X1[jj + 6] + X1[jj + 7] + X1[jj + 8] + X1[jj + 9] + X1[jj + 10] + X1[jj + 11] + X1[jj + 12] + X1[jj + 13] + X1[jj + 14] + X1[jj + 15] + X1[jj + 16] + X1[jj + 17] + X1[jj + 18] + X1[jj + 19] + X1[jj + 20] + X1[jj + 21] + X1[jj + 22] + X1[jj + 23] + X1[jj + 24] + X1[jj + 25] + X1[jj + 26] + X1[jj + 27] + X1[jj + 28] + X1[jj + 29] + X1[jj + 30] + X1[jj + 31] + X1[jj + 32] + X1[jj + 33] + X1[jj + 34] + X1[jj + 35] + X1[jj + 36] + X1[jj + 37] + X1[jj + 38] + X1[jj + 39] + X1[jj + 40]) / 81;
                    }
                    break;
            }
            // Zero-filled derivative buffer. Indices outside the chosen loop range, or every index
            // when n has no case, stay zero here and reach X1 as zeros.
            double[] spectre2NRName5 = new double[wave];
            // Repoints rather than copies, so the derivative reads the smoothed values together
            // with their zero margins. preoffset and postoffset still describe those margins.
            spectreNRName2 = spectre1NRName3;

            // n picks the derivative order, 0 through 4, and m the spacing in samples between
            // stencil points. A larger m spreads the stencil and widens the zeroed edges.
            switch (n)
            {
                case 0:
                    // Order zero copies the smoothed values unchanged into the double buffer,
                    // keeping the smoothing margins.
                    for (jj = 0; jj < waveLength; jj = jj + 1)
                    {
                        spectre2NRName5[jj] = spectreNRName2[jj];
                    }
                    break;
                // Central difference over 2m samples. After three-point smoothing of [1, 2, 6, 2,
                // 1] to [0, 3, 3.333, 3, 0] with m = 1, preoffset becomes 2 and the loop bound is
                // 5 - 1 - 1 = 3, so only index 2 is filled, with (3 - 3) / 2 = 0.
                case 1://первая производная
                    // Raised before the loop so the first jj - m read lands on the first smoothed
                    // value, not in the leading zeros.
                    preoffset = preoffset + m;
                    // Subtracting m keeps jj + m below the trailing zeros. postoffset is raised
                    // only after the loop, so this bound does not count m twice.
                    for (jj = preoffset; jj < waveLength - postoffset - m; jj = jj + 1)
                    {
                        // The divisor is an int, so this is float division: m = 0 gives 0 / 0,
                        // which is NaN across the loop range rather than an exception.
                        spectre2NRName5[jj] = (spectreNRName2[m + jj] - spectreNRName2[jj - m]) / (2 * m);
                    }
                    // Records the m trailing entries this pass leaves zero, on top of the
                    // smoothing margin.
                    postoffset = postoffset + m;
                    break;
                // Centred second difference with step 2m, divided by 2 to the power 2m: 4 for m =
                // 1, 16 for m = 2, 64 for m = 3. Unsmoothed [0, 1, 4, 9, 16] with m = 1 fills only
                // index 2, with (0 - 8 + 16) / 4 = 2.
                case 2://вторая производная 
                    // Raised by 2m so the backward read jj - 2m stays past the leading zeros.
                    preoffset = preoffset + 2 * m;
                    for (jj = preoffset; jj < waveLength - postoffset - 2 * m; jj = jj + 1)
                    {
                        // Math.Pow returns double, so this division runs in double. With m = 0 the
                        // numerator cancels and the result is zero.
                        spectre2NRName5[jj] = (spectreNRName2[jj - 2 * m] - 2 * spectreNRName2[jj] + spectreNRName2[2 * m + jj]) / (Math.Pow(2, 2 * m));
                    }
                    postoffset = postoffset + 2 * m;
                    break;
                // Forward third difference: reads jj through jj + 3m and stores the result at the
                // left end, jj, so preoffset is not raised. The divisor, 3 to the power 3m, is 27
                // for m = 1. Unsmoothed [0, 1, 8, 27] with m = 1 fills index 0 with (27 - 24 + 3 -
                // 0) / 27 ≈ 0.222.
                case 3://третья производная
                    postoffset = postoffset + 3 * m;
                    // postoffset already holds the 3m reach here, so the last read, jj + 3m,
                    // stays before the zeros that smoothing left at the back.
                    for (jj = preoffset; jj < waveLength - postoffset; jj = jj + 1)
                    {
                        spectre2NRName5[jj] = (spectreNRName2[3 * m + jj] - 3 * spectreNRName2[2 * m + jj] + 3 * spectreNRName2[m + jj] - spectreNRName2[jj]) / (Math.Pow(3, 3 * m));
                    }
                    postoffset = postoffset + 3 * m;
                    break;
                // Forward fourth difference with weights 1, -4, 6, -4, 1, stored at jj and divided
                // by 4 to the power m (4 for m = 1, 16 for m = 2). Unsmoothed samples of x^4 for x
                // = 0 through 8, with m = 1, fill only index 4: 256 - 2500 + 7776 - 9604 + 4096 =
                // 24, which over 4 gives 6.
                case 4://четвертая производная 
                    // Raised by 4m although the stencil reads only forward, so the 4m entries just
                    // after the smoothing margin also stay zero in this case.
                    preoffset = preoffset + 4 * m;
                    // Subtracting 4m keeps the farthest read, jj + 4m, below the trailing zeros.
                    for (jj = preoffset; jj < waveLength - postoffset - 4 * m; jj = jj + 1)
                    {
                        spectre2NRName5[jj] = (spectreNRName2[jj] - 4 * spectreNRName2[m + jj] + 6 * spectreNRName2[2 * m + jj] - 4 * spectreNRName2[3 * m + jj] + spectreNRName2[4 * m + jj]) / (Math.Pow(4, m));
                    }
                    // Counts the 4m trailing entries the loop did not reach.
                    postoffset = postoffset + 4 * m;
                    break;
            }
            // Narrows each double back to float and overwrites the caller's array in place,
            // margins included, so the input values are gone after the call.
            for (jj = 0; jj < waveLength; jj = jj + 1)
            {

                X1[jj] = (float)(spectre2NRName5[jj]);

            }
            // Returns the same array object that was passed in, not a new one.
            return X1;
        }
    }
}
