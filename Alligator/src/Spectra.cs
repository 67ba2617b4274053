namespace Alligator
{
    /// <summary>
    /// A set of spectra on one wavelength grid (sw to ew, interval wi, nw points, detector change at
    /// point nw1) with their sample names, ids, dates and lab values. The file read and write
    /// methods are in the other part of the class.
    /// </summary>
    public partial class Spectra
    {
        public int ns;          // number of spectra
        public int nw;          // number of data points per spectrum
        public int nc;          // number of constituents (lab values per spectrum)
        public int nw1;         // data point of the detector change, 0 = none
        public int numseg;      // number of segments (2 with a detector change)
        public int pc;          // product code
        public float sw;        // first data point
        public float ew;        // last data point
        public float wi;        // interval between data points
        public float sw2;       // first data point of the second segment, 0 = none

        public long date;       // seconds since 1970-01-01 (UTC)
        public int[] dates = new int[3];    // day, month, year
        public int[] ll_dates;  // per spectrum, seconds since 1970-01-01
        public int[] l_pcode;   // per spectrum, product code
        public int[] l_delete;  // per spectrum, 1 = marked as deleted

        public float[] spect;           // the current spectrum
        public float[,] l_spect;        // [spectrum, data point]
        public float[,] l_lab;          // [spectrum, constituent]
        public string[] l_samplename;
        public string[] l_sampleid;
        public string[] const_name;

        public string samplename = "";
        public string sampleid = "";
        public string sampleid2 = "";
        public string fileid = "";
        public string fileinfo = "";
        public string mn = "";          // master (model) number of the instrument
        public string sn = "";          // serial number of the instrument
        public string xUnit = "";
        public string yUnit = "";

        public Spectra()
        {
        }

        /// <summary>Room for ns spectra of nw points and the program's maximum number of constituents.</summary>
        public Spectra(int ns, int nw)
        {
            this.ns = ns;
            this.nw = nw;
            spect = new float[nw];
            l_spect = new float[ns, nw];
            l_lab = new float[ns, Scanner.MainWindow.wnc];
            const_name = new string[Scanner.MainWindow.wnc];
            l_samplename = new string[ns];
            l_sampleid = new string[ns];
            ll_dates = new int[ns];
            l_pcode = new int[ns];
            l_delete = new int[ns];
        }
    }
}
