/*
 * Describes a support-vector-machine calibration model (SVMModel) built from several candidate
 * fits (SVMSubmodel) kept in submodels. Several headline statistics and hyperparameters on
 * SVMModel store nothing: each read scans submodels and returns the value of the Selected one, or
 * a negative sentinel when none is selected. Changing SVMSubmodel.Selected raises PropertyChanged,
 * but the proxy properties on SVMModel raise no notice of their own. The rest mirrors ANNModel:
 * XML-shaped settings and spectral arrays, display helpers that decrypt key and Owner or format
 * the range, and a trained svm object that XmlSerializer skips.
 */
using Accord.Neuro;
using System;
using Accord.MachineLearning.VectorMachines;
using Accord.Statistics.Kernels;
using System.Linq;
using System.Xml.Serialization;
using System.ComponentModel;

using Alligator;
using Accord.Math;

using System.Collections.ObjectModel;

namespace Scanner
{
    /// <summary>
    /// [Serializable] covers binary formatting, while the XmlElement and XmlIgnore attributes shape
    /// the XmlSerializer output. Get-only members such as NumC, Cost, Gamma and Type are never
    /// written to XML.
    /// </summary>
    [Serializable]
    public class SVMModel : INotifyPropertyChanged
    {

        public string UID { get; set; }
        public int Position { get; set; }

        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Appends the log-transform note when LogValue is true, exactly as in ANNModel.
        /// </summary>
        public string Description1
        {
            get
            {
                if (LogValue)
                    return Description + " (log transformed y variable)";
                else
                    return Description;
            }
        }

        public DateTime Created { get; set; }
        public string Group { get; set; }
        public string Unit { get; set; }
        public bool LogValue { get; set; }

        [XmlElement("Number_of_validation_samples")]
        public int Ns { get; set; }
        public float Mean { get; set; }
        public float Sd { get; set; }
        public float Min { get; set; }
        public float Max { get; set; }
        /// <summary>
        /// Reports the Selected submodel's value. The loop never stops early, so when several are
        /// selected the last one in collection order wins; with submodels 1 and 3 selected,
        /// submodel 3's Secv is returned. With none selected, or an empty list, the result is
        /// -99.9. The empty setter lets XmlSerializer write the value but discards it on load.
        /// </summary>
        public float Secv {
            get
            {

                float val = -99.9f;

                    for (int j = 0; j < submodels.Count; j++)
                        if (submodels.ElementAt(j).Selected)
                            val = submodels.ElementAt(j).Secv;

                return val;
            }
            set { }
        }
        /// <summary>
        /// Same selection rule as Secv, reading each submodel's Sec. The result is -99.9 when
        /// nothing is selected, and a written value is discarded on load.
        /// </summary>
        public float Sec
        {
            get
            {

                float val = -99.9f;

                for (int j = 0; j < submodels.Count; j++)
                    if (submodels.ElementAt(j).Selected)
                        val = submodels.ElementAt(j).Sec;

                return val;
            }
            set { }
        }
        /// <summary>
        /// Same selection rule as Secv, reading the submodel's Bias. Bias_adjustment below is a
        /// separate stored value.
        /// </summary>
        public float Bias
        {
            get
            {

                float val = -99.9f;

                for (int j = 0; j < submodels.Count; j++)
                    if (submodels.ElementAt(j).Selected)
                        val = submodels.ElementAt(j).Bias;

                return val;
            }
            set { }
        }

        /// <summary>
        /// Unlike the proxied statistics around them, Rpd, Rer and Slope are stored on the model
        /// itself and saved directly.
        /// </summary>
        public float Rpd { get; set; }
        public float Rer { get; set; }
        public float Slope { get; set; }
        /// <summary>
        /// Same selection rule as Secv, reading R2, with -99.9 when no submodel is selected.
        /// </summary>
        public float R2
        {
            get
            {

                float val = -99.9f;

                for (int j = 0; j < submodels.Count; j++)
                    if (submodels.ElementAt(j).Selected)
                        val = submodels.ElementAt(j).R2;

                return val;
            }
            set { }
        }
        /// <summary>
        /// Same selection rule as Secv, reading R2c, with -99.9 when no submodel is selected.
        /// </summary>
        public float R2c
        {
            get
            {
                float val = -99.9f;

                for (int j = 0; j < submodels.Count; j++)
                    if (submodels.ElementAt(j).Selected)
                        val = submodels.ElementAt(j).R2c;

                return val;
            }
            set { }
        }
        [XmlElement("No_of_samples_to_select")]
        public int NoSamples { get; set; }
        public int OutlierPasses { get; set; }
        public double TOutlier { get; set; }

        /// <summary>
        /// Get-only, so it is never saved, and it yields -99 when no submodel is selected. When
        /// several are selected, the last one wins.
        /// </summary>
        public int NumC
        {
            get
            {

                int val = -99;

                for (int j = 0; j < submodels.Count; j++)
                    if (submodels.ElementAt(j).Selected)
                        val = submodels.ElementAt(j).NumC;

                return val;
            }
        }
        /// <summary>
        /// Same selection rule, reading Cost, with -99.9 when nothing is selected. It is not saved.
        /// </summary>
        public float Cost
        {
            get
            {

                float val = -99.9f;

                for (int j = 0; j < submodels.Count; j++)
                    if (submodels.ElementAt(j).Selected)
                        val = submodels.ElementAt(j).Cost;

                return val;
            }
        }
        /// <summary>
        /// The sentinel here is -99.99, not the -99.9 used by the other proxies, so a check for
        /// "none selected" must compare against this value.
        /// </summary>
        public float Gamma
        {
            get
            {

                float val = -99.99f;


                for (int j = 0; j < submodels.Count; j++)
                    if (submodels.ElementAt(j).Selected)
                        val = submodels.ElementAt(j).Gamma;

                return val;
            }
        }

        [XmlElement("Mean_nH")]
        public double Mean_nH { get; set; }

        /// <summary>
        /// Element names match ANNModel's, so settings saved by either class share the same XML
        /// tags.
        /// </summary>
        [XmlElement("Scatter_correction")]
        public int Scatter { get; set; }
        [XmlElement("2. Scatter_correction")]
        public int Scatter2 { get; set; }
        public string ScatterDesc { get; set; }

        [XmlElement("Signal_correction")]
        public int Signal { get; set; }
        [XmlElement("2. Signal_correction")]
        public int Signal2 { get; set; }
        public string Database { get; set; }

        [XmlElement("Number_of_samples_in_calibration_dataset")]
        public int Nsdb { get; set; }
        public string Derivative { get; set; }
        public int Rf { get; set; }
        [XmlElement("Master_number")]
        public string Mn { get; set; }
        [XmlElement("No_of_data_points_in_model")]
        public int Eqa_nw { get; set; }
        [XmlElement("No_of_data_points_in_spectrum")]
        public int Nw { get; set; }
        [XmlElement("First_data_point")]
        public float Sw { get; set; }
        [XmlElement("Last_data_point")]
        public float Ew { get; set; }
        public string Source { get; set; }
        public double Bias_adjustment { get; set; }
        /// <summary>
        /// As in ANNModel, a stored 0, including the unset default, reads as the neutral slope 1.
        /// </summary>
        public double Slope_adjustment
        {
            get
            {
                if (slopeadj == 0)
                    return 1;
                else
                    return slopeadj;
            }
            set { slopeadj = value; }
        }
        public string RepeatSet { get; set; }
        /// <summary>
        /// Empty for a null or empty RepeatSet; otherwise RFactor is appended, as in "R1 (F: 0.5)".
        /// </summary>
        public string RepeatSet1
        {
            get
            {
                string val = "";

                if (RepeatSet != null)
                    if (RepeatSet.Length > 0)
                        val = RepeatSet + " (F: " + RFactor + ")";

                return val;
            }
        }
        public float RFactor { get; set; }

        public string key { get; set; }
        public string Owner { get; set; }

        /// <summary>
        /// Same decryption as ANNModel.key1: one repeated-byte 32-byte buffer is passed twice, and
        /// any exception is swallowed into ".". Otherwise the result is "(free model)" for two
        /// empty leading parts, or the first two dot-separated parts.
        /// </summary>
        public string key1
        {
            get
            {
                byte[] vi = Enumerable.Repeat((byte)0x31, 32).ToArray();
                byte[] pass = vi;
                string[] code = null;
                try
                {
                    code = Encryption.SimpleDecrypt(key, pass, pass, 0x0).Split('.');
                }
                catch { }

                if (code == null)
                    return ".";
                else if (code[0] == "" && code[1] == "")
                    return "(free model)";
                else
                    return code[0] + "." + code[1];
            }
        }

        /// <summary>
        /// Same decryption of Owner, returning "(unknown)" when SimpleDecrypt throws.
        /// </summary>
        public string Owner1
        {
            get
            {
                byte[] vi = Enumerable.Repeat((byte)0x31, 32).ToArray();
                byte[] pass = vi;
                string[] code = null;
                try
                {
                    code = Encryption.SimpleDecrypt(Owner, pass, pass, 0x0).Split('.');
                }
                catch { }

                if (code == null)
                    return "(unknown)";
                else if (code[0] == "" && code[1] == "")
                    return "(free model)";
                else
                    return code[0] + "." + code[1];
            }
        }

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged when subscribed. No member of SVMModel calls it, so its proxy
        /// statistics send no change notice when the selection moves.
        /// </summary>
        public void NotifyPropertyChanged(string propName)
        {
            if ((this.PropertyChanged != null))
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        /// <summary>
        /// Same segment joining as ANNModel.Range1 but with no unit appended. For example,
        /// {400,1100,1300,2000,2100,2500} has no equal neighbours and gives "400 - 1100, 1300 -
        /// 2000, 2100 - 2500".
        /// </summary>
        public string Range1
        {
            get
            {
                if (_range == null)
                    return "(unknown)";

                // Widens an older four-value range to six by repeating the last bound, and
                // replaces the field with the result.
                if (_range.Length == 4)
                {
                    float[] _rangeold = new float[6];
                    _rangeold[0] = _range[0];
                    _rangeold[1] = _range[1];
                    _rangeold[2] = _range[2];
                    _rangeold[3] = _range[3];
                    _rangeold[4] = _range[3];
                    _rangeold[5] = _range[3];
                    _range = _rangeold;
                }

                if (_range[1] == _range[2] && _range[3] == _range[4])
                    return _range[0] + " - " + _range[5];
                else if (_range[1] == _range[2])
                    return _range[0] + " - " + _range[3] + ", " + _range[4] + " - " + _range[5];
                else if (_range[3] == _range[4])
                    return _range[0] + " - " + _range[1] + ", " + _range[2] + " - " + _range[5];
                else
                    return _range[0] + " - " + _range[1] + ", " + _range[2] + " - " + _range[3] + ", " + _range[4] + " - " + _range[5];
            }
        }

        private float[] _range = new float[6];
        /// <summary>
        /// Returns the stored six values, or a Sw/Ew single span when the stored bounds are
        /// effectively unset.
        /// </summary>
        public float[] Range
        {
            get
            {
                if (_range.Length == 4)
                {
                    float[] _rangeold = new float[6];
                    _rangeold[0] = _range[0];
                    _rangeold[1] = _range[1];
                    _rangeold[2] = _range[2];
                    _rangeold[3] = _range[3];
                    _rangeold[4] = _range[3];
                    _rangeold[5] = _range[3];
                    _range = _rangeold;
                }

                // First and last bounds within 0.01 count as unset, which includes the default six
                // zeros. The fallback array is built fresh on each read and is not stored.
                if (Math.Abs(_range[0] - _range[5]) > 0.01)
                    return _range;
                else
                    return new float[] { Sw, Sw, Sw, Ew, Ew, Ew };
            }
            set { _range = value; }
        }
        /// <summary>
        /// Public field without XmlIgnore, so the model's sample list is included in its XML.
        /// </summary>
        public ObservableCollection<PCASample> samples = new ObservableCollection<PCASample>();

        public string Validated { get; set; }

        /// <summary>
        /// The backing arrays start at fixed lengths, 5 here and MainWindow.wnw for the spectral
        /// arrays. Loading a file replaces them through the setters.
        /// </summary>
        [XmlElement("Derivative_settings")]
        public int[] Der
        {
            get { return _der; }
            set { _der = value; }
        }
        private int[] _der = new int[5];

        [XmlElement("Mean_for_MSC_calculation")]
        public float[] Mscmean
        {
            get { return _mscmean; }
            set { _mscmean = value; }
        }
        private float[] _mscmean = new float[MainWindow.wnw];

        [XmlElement("Vector_for_EMSC_calculation")]
        public float[] Emscmean
        {
            get { return _emscmean; }
            set { _emscmean = value; }
        }
        private float[] _emscmean = new float[MainWindow.wnw];

        /// <summary>
        /// Each inner float[] gets its own named item element. The jagged arrays stay null until
        /// assigned.
        /// </summary>
        [XmlArrayItem(ElementName = "ScattCorr_Factor", Type = typeof(float[]))]
        public float[][] ScatterCorrection { get; set; }
        [XmlArrayItem(ElementName = "SignalCorr_Factor", Type = typeof(float[]))]
        public float[][] SignalCorrection { get; set; }
        [XmlArrayItem(ElementName = "ScattCorr2_Factor", Type = typeof(float[]))]
        public float[][] ScatterCorrection2 { get; set; }
        [XmlArrayItem(ElementName = "SignalCorr2_Factor", Type = typeof(float[]))]
        public float[][] SignalCorrection2 { get; set; }


        private double[] _xmean = new double[MainWindow.wnw];

        private double[] _xsd = new double[MainWindow.wnw];

        [XmlElement("Data_points_in_model")]
        public byte[] Oi
        {
            get { return _oi; }
            set { _oi = value; }
        }
        private byte[] _oi = new byte[MainWindow.wnw];


        /// <summary>
        /// Fixed tag that tells this model apart from ANNModel's "ANN"; get-only and not saved.
        /// </summary>
        public string Type { get { return "SVM"; } }

        /// <summary>
        /// Skipped by XmlSerializer, so a loaded model has svm null until one is assigned.
        /// </summary>
        [XmlIgnore]
        public SupportVectorMachine<IKernel> svm { get; set; }

        /// <summary>
        /// XmlElement on a collection flattens it: each submodel is written as its own Submodels
        /// element directly inside the model, with no wrapper. The proxy statistics above report
        /// real values only once this list is loaded and an entry has Selected set.
        /// </summary>
        [XmlElement("Submodels")]
        public ObservableCollection<SVMSubmodel> submodels = new ObservableCollection<SVMSubmodel>();

        /// <summary>
        /// Private backing store for Slope_adjustment, saved through that property.
        /// </summary>
        private double slopeadj;
    }

    /// <summary>
    /// One candidate SVM fit, holding its hyperparameters and its calibration and validation
    /// statistics. SVMModel reads these values from whichever submodel is Selected.
    /// </summary>
    [Serializable]
    public class SVMSubmodel : INotifyPropertyChanged
    {
        public int Pos { get; set; }
        public float Bias { get; set; }
        public int NumC { get; set; }
        public int NumG { get; set; }
        public float Cost { get; set; }
        public float Gamma { get; set; }
        public int SV { get; set; }
        public float Sec { get; set; }
        public float R2c { get; set; }
        public float Secv { get; set; }
        public float R2 { get; set; }
        public float BiasCV { get; set; }
        public float Rmsep { get; set; }
        public float Sep { get; set; }
        public float B0 { get; set; }
        public float Rpd { get; set; }

        public float Rer { get; set; }

        /// <summary>
        /// Raises PropertyChanged only on an actual change, so assigning the same value notifies no
        /// one. Nothing here clears the other submodels, so several can be Selected at once, and
        /// SVMModel then uses the last one.
        /// </summary>
        public bool Selected
        {
            get { return selected; }
            set
            {
                if (value != selected)
                {
                    selected = value;
                    NotifyPropertyChanged("Selected");
                }
            }
        }
        private bool selected = false;

        /// <summary>
        /// Not saved to XML, so svm is null after loading until assigned.
        /// </summary>
        [XmlIgnore]
        public SupportVectorMachine<IKernel> svm { get; set; }

        /// <summary>
        /// XmlIgnore keeps this submodel's samples out of the saved file, unlike the model-level
        /// list.
        /// </summary>
        [XmlIgnore]
        public ObservableCollection<PCASample> samples = new ObservableCollection<PCASample>();

        /// <summary>
        /// NonSerialized on the backing field keeps subscribers out of binary serialization.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Within this class, only the Selected setter calls this.
        /// </summary>
        public void NotifyPropertyChanged(string propName)
        {
            if ((this.PropertyChanged != null))
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

    }
}
