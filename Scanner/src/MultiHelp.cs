/*
 * Holds plain data classes. A Component carries string attributes, a copied double array,
 * regression variables and an array of SpectralMath2 operations, and each operation is a name with
 * string arguments. The Add methods create their dictionary on first use and overwrite an existing
 * key. findOperation and getOp read the treatments array, so it must be assigned before they are
 * called.
 */
using Alligator;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace Scanner
{
    public class SpectralMath2
    {
        public string Operation
        { get; set; }
        public Dictionary<string, string> Args = null;

        /// <summary>
        /// Args starts null and is created here on the first call, so a SpectralMath2 with no
        /// arguments keeps Args null.
        /// </summary>
        public void AddArg(string key, string value)
        {
            if (Args == null)
            {
                Args = new Dictionary<string, string>();
            }
            Args[key] = value;
        }

    }


    public class Component
    {
        public string Name { get; set; }
        public Dictionary<string, string> attrs = null;
        public double[] dpB = null;

        public SpectralMath2[] treatments
        { get; set; }

        public Dictionary<string, object> regr_vars = new Dictionary<string, object>();

        /// <summary>
        /// Copies the input into a new array, so later changes to the caller's array do not reach
        /// dpB; a null input throws before anything is assigned.
        /// </summary>
        public void setB(double[] inB)
        {
            dpB = new double[inB.Count()];

            Array.Copy(inB, dpB, inB.Count());
        }

        public void AddAttr(string key, string value)
        {
            if (attrs == null)
            {
                attrs = new Dictionary<string, string>();
            }
            attrs[key] = value;
        }

        /// <summary>
        /// regr_vars is created at construction, but it is a public field, so this check restores
        /// it if it was set to null.
        /// </summary>
        public void AddReg(string key, Object value)
        {
            if (regr_vars == null)
            {
                regr_vars = new Dictionary<string, Object>();
            }
            regr_vars[key] = value;
        }

        /// <summary>
        /// Linear scan that returns the first operation whose name matches and skips null entries;
        /// with duplicate names, later ones are never returned.
        /// </summary>
        public SpectralMath2 findOperation(string operation)
        {
            for (var a = 0; a < treatments.Count(); a++)
            {
                if (treatments[a] != null && treatments[a].Operation == operation)
                {
                    // Found it
                    return treatments[a];
                }
            }
            // Not found
            return null;
        }
        /// <summary>
        /// Only the upper bound is checked: with three treatments, an idx of 3 returns null instead
        /// of throwing.
        /// </summary>
        public SpectralMath2 getOp(int idx)
        {
            if (idx < treatments.Count())
            {
                return treatments[idx];
            }
            return null;
        }

    }
}
