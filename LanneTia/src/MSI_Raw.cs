/*
 * Declares three serializable enums nested in the partial MSI class, each numbered explicitly from
 * a zero-valued None option.
 */
using System;
using Microsoft.FSharp.Core;

namespace LanneTia
{
    public static partial class MSI
    {
        [Serializable]
        [CompilationMapping(SourceConstructFlags.ObjectType)]
        public enum saveRawDataType
        {
            /// <summary>
            /// Zero is the default for any enum, so an unassigned field of this type reads as None.
            /// </summary>
            None = 0,
            CreateRawDataFile = 1,
            AppendRawDataFile = 2,
            UseRawDataFile = 3
        }
        [Serializable]
        [CompilationMapping(SourceConstructFlags.ObjectType)]
        public enum rawDataSmoothType
        {
            /// <summary>
            /// An unassigned value of this type also reads as None.
            /// </summary>
            None = 0,
            FourPointSmooth = 1,
            FivePointSmooth = 2
        }
        [Serializable]
        [CompilationMapping(SourceConstructFlags.ObjectType)]
        public enum rawDataInterpolationType
        {
            None = 0,
            Linear = 1,
            CubicSplines = 2
        }


    }
}
