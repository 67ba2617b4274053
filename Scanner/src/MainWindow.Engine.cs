using System.Collections.Generic;

namespace Scanner
{
    /// <summary>
    /// Sizes and licence tables the model classes and the engine read from the window.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>Data points per spectrum of the instrument; set when the instrument reports its grid.</summary>
        public static int wnw = 4200;
        /// <summary>Most constituents a spectra set or sample holds.</summary>
        public static int wnc = 100;
        /// <summary>Most calibration samples a model factor holds scores for.</summary>
        public static int wns = 10000;
        /// <summary>Licence codes ("machine.number....") and, at the same index, the machine names.</summary>
        public static List<string> sCodes = new List<string>();
        public static List<string> sMachines = new List<string>();
    }
}
