/*
 * Declares two value types nested in MainWindow: MeasurementCondition, which groups the mode
 * flags, version strings, cup type, serial number, wavelength range and step, scan counts,
 * smoothing settings and correction of a measurement, and LineData, which pairs a string with a
 * string array and a count.
 */
using System.Windows;
using System.Windows.Controls;

using Microsoft.Scripting.Hosting;
using IronPython.Hosting;

using System.Data.OleDb;
using MahApps.Metro.Controls.Dialogs;



namespace Scanner {
    public partial class MainWindow : MahApps.Metro.Controls.MetroWindow {
        public struct MeasurementCondition {
            public bool Transflectance;
            public bool Static;
            public bool ExtendedRange;
            public bool TopWindow;
            public string Firmware;
            public string SWVersion;
            public string CupType;
            public string SerialNumber;
            public double StartWavelength;
            public double EndWavelength;
            public double WavelengthIncrement;
            public int SampleScans;
            public int ReferenceScans;
            public int ScanSmoothPt;
            public int ScanSmoothOrder;
            public int FinalSmoothPt;
            public int FinalSmoothOrder;
            public double Correction;
        };

        /// <summary>
        /// As a struct, LineData is copied on assignment, but the copy shares the same Zeilen
        /// array.
        /// </summary>
        private struct LineData {
            public string Zeile;
            public string[] Zeilen;
            public int Anzahl;
        };
    }
}
