// pending (issue 7): the members of LanneTia.MSI the scan calls, until the LanneTia driver lands on main.
// Remove this file at merge; the driver's own LanneTia.MSI takes its place.
using System;

namespace LanneTia
{
    public static partial class MSI
    {
        public enum rawDataSmoothType { None = 0, FourPointSmooth = 1, FivePointSmooth = 2 }
        public enum rawDataInterpolationType { None = 0, Linear = 1, CubicSplines = 2 }
        public class rawDataInfo { public double[] requestedWavelengths => new double[0]; }
        public static rawDataInfo nirRawDataInfo = new rawDataInfo();
        public static int transportCellFullness;
        public static void InitializeSerialPort(string comPort) { throw new NotSupportedException("LanneTia driver pending"); }
        public static void InitializeInstrument(rawDataSmoothType rawDataSmooth, rawDataInterpolationType rawDataInterpolation) { throw new NotSupportedException("LanneTia driver pending"); }
        public static double[] GetSpectralDataFromInstrument(int nCeramicRevsBefore, int nSampleRevs, int nPolystyreneRevs, int nDidymiumRevs, int nCeramicRevsAfter) { throw new NotSupportedException("LanneTia driver pending"); }
    }
}
