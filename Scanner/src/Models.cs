/*
 * Plain data types for calibrations. A CalModel holds its settings and a list of ModelFile
 * entries, each ModelFile holds its own list of Const entries describing constituents, and
 * OutputFormat describes an export layout. The classes only store values. CalModel implements
 * INotifyPropertyChanged, but its auto-properties raise nothing themselves, so a change reaches
 * bound views only when code calls NotifyPropertyChanged with the property name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Scanner
{    /// <summary>
     /// Container to store Calibration name and modelfiles
     /// </summary>
    public class CalModel : INotifyPropertyChanged
    {
        public string Name { get; set; }
        public string Group { get; set; }
        public DateTime Created { get; set; }
        public bool IntelliScan { get; set; }   // Is IntelliScan Calibration
        public bool RMS { get; set; }
        public double Limit { get; set; }
        public int ForceLC { get; set; }

        public int RS { get; set; }
        public int SS { get; set; }
        public int PSO { get; set; }
        public string PSOText { get; set; }
        public string PSOText2 { get; set; }

        public int PSSN { get; set; }

        public string PSSNText { get; set; }

        public int PSSNInc { get; set; }

        public string PSSNsn { get; set; }

        /// <summary>
        /// Display prefix for the group: "Wheat" gives "Wheat - " and an empty group gives "".
        /// Group must not be null when this is read.
        /// </summary>
        public string Group1
        {
            get
            {
                if (Group.Length > 0) return Group + " - ";
                else return "";
            }
        }

        /// <summary>
        /// Starts as an empty list, so ModelFiles is never null unless a caller assigns null. The
        /// setter replaces the list reference rather than copying its items.
        /// </summary>
        public List<ModelFile> modelfiles = new List<ModelFile>();
        public string[] PSUDFs { get; set; }

        public List<ModelFile> ModelFiles
        {
            get { return modelfiles; }
            set { modelfiles = value; }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(String propName)
        {
            // Does nothing when no handler is subscribed.
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

    }

    /// <summary>
    /// Properties of modelfiles
    /// </summary>
    public class ModelFile
    {
        public string FileName { get; set; }
        public string PathName { get; set; }
        public string STDName { get; set; }
        public string Code { get; set; }
        public bool CC { get; set; }

        public string PSOFolder { get; set; }
        /// <summary>
        /// The six-argument constructor keeps this empty list. The seven-argument one replaces it
        /// with the caller's list, so both then share the same list object.
        /// </summary>
        public List<Const> constituents = new List<Const>();
        public ModelFile(string fileName, string pathName, string stdName, string code, bool cc, string foldername)
        {
            FileName = fileName;
            PathName = pathName;
            STDName = stdName;
            CC = cc;
            Code = code;
            PSOFolder = foldername;
        }

        public List<Const> Constituents
        {
            get { return constituents; }
            set { constituents = value; }
        }
        public ModelFile(string fileName, string pathName, string stdName, string code, bool cc, string foldername, List<Const> Const)
        {
            FileName = fileName;
            PathName = pathName;
            STDName = stdName;
            CC = cc;
            Code = code;
            PSOFolder = foldername;
            Constituents = Const;
        }

    }
    /// <summary>
    /// Properties of constituent in modelefile
    /// </summary>
    public class Const
    {
        public string Constituent { get; set; }
        public string Name { get; set; }
        public float Bias { get; set; }
        public float Slope { get; set; }
        public string Unit { get; set; }
        public bool Display { get; set; }
        public int Decimals { get; set; }
        public int Position { get; set; }
        public float Lal { get; set; }
        public float Lwl { get; set; }
        public float Uwl { get; set; }
        public float Ual { get; set; }

        /// <summary>
        /// Leaves every property at its default: null strings, zero numbers and Display false.
        /// </summary>
        public Const() { }
        /// <summary>
        /// The argument order puts decimals before display, unlike the property order. The four
        /// trailing floats are stored as Lal, Lwl, Uwl and Ual in that order.
        /// </summary>
        public Const(string Const, string name, float bias, float slope, string unit, int decimals, bool display, int position, float lal, float lwl, float uwl, float ual)
        {
            Constituent = Const;
            Name = name;
            Bias = bias;
            Slope = slope;
            Unit = unit;
            Decimals = decimals;
            Display = display;
            Position = position;
            Lal = lal;
            Lwl = lwl;
            Uwl = uwl;
            Ual = ual;
        }

    }

    /// <summary>
    /// Holds one export layout; no member here checks or interprets these values.
    /// </summary>
    public class OutputFormat
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public int Fileformat { get; set; }
        public string Separator { get; set; }
        public int Orientation { get; set; }
        public string Sequence { get; set; }

    }

}
