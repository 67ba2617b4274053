/*
 * Plain data classes for spectral series and calibration model sets, with values that are computed
 * when they are read. A Serie holds Sample and Constituent collections, and each Sample carries a
 * lab-value array and a spectrum array. A ModelSet groups collections of several model kinds, and
 * MLRModel holds preprocessing settings, statistics and MLRTerm or NRTerm lists. Counts, joined
 * name lists and range text are rebuilt from the stored collections and arrays on every read, so
 * they never need separate upkeep. Arrays sized by MainWindow.wnc or MainWindow.wnw are allocated
 * when an object is constructed. XmlElement attributes rename members in XML output, and every
 * class except D2Correl is marked Serializable.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;

namespace Scanner
{
    /// <summary>
    /// A series of samples and the constituents measured on them, plus the spectrum layout values
    /// Nw, Sw, Ew and Dc.
    /// </summary>
    [Serializable]
    public class Serie : INotifyPropertyChanged
    {
        public int Position { get; set; }
        public string UID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Group { get; set; }
        public DateTime Created { get; set; }
        /// <summary>
        /// Ns and Nc have no setter and read the collection counts each time, so they always match
        /// the current samples and constituents.
        /// </summary>
        [XmlElement("Number_of_samples")]
        public int Ns { get { return samples.Count; } }
        [XmlElement("Number_of_constituents")]
        public int Nc { get { return constituents.Count; } }
        [XmlElement("Master_number")]
        public string Mn { get; set; }
        [XmlElement("No_of_data_points_in_spectrum")]
        public int Nw { get; set; }
        [XmlElement("First_data_point")]
        public float Sw { get; set; }
        [XmlElement("Last_data_point")]
        public float Ew { get; set; }
        [XmlElement("Detector_change_at_data_point")]
        public int Dc { get; set; }
        public string xUnit { get; set; }
        public string yUnit { get; set; }
        /// <summary>
        /// Always false for a Serie, whatever Source holds.
        /// </summary>
        public bool IsSource { get { return false; } }
        public string Source { get; set; }
        /// <summary>
        /// Starts empty, so an unset Type reads as "spectra" through the getter below.
        /// </summary>
        private string type = "";
        public string Type
        {
            get
            {
                // Both null and "" map to "spectra", and any other stored value comes back
                // unchanged.
                if (type == null || type == "") return "spectra";
                else
                    return type;
            }
            set
            {
                type = value;
            }
        }
        /// <summary>
        /// These are public fields, not properties, and both start as empty collections. Ns, Nc and
        /// Constituents read them directly.
        /// </summary>
        public ObservableCollection<Sample> samples = new ObservableCollection<Sample>();
        public ObservableCollection<Constituent> constituents = new ObservableCollection<Constituent>();

        public string Constituents
        {
            get
            {
                // Builds "name, " for each constituent in collection order and then trims the
                // final separator.
                string str = "";
                for (int i = 0; i < constituents.Count; i++)
                {
                    str += constituents.ElementAt(i).Name + ", ";
                }
                // For the names "Fat" and "Protein" the loop builds "Fat, Protein, " (14 chars),
                // and Substring(0, 12) gives "Fat, Protein". With no constituents the string stays
                // empty and "" is returned.
                if (str.Length > 2) return str.Substring(0, str.Length - 2);
                else return "";
            }
        }

        public Serie()
        {
        }

        /// <summary>
        /// The attribute applies to the compiler-generated delegate field, so binary serialization
        /// of a [Serializable] object skips the subscriber list.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged with the given name. With no subscribers it does nothing.
        /// </summary>
        public void NotifyPropertyChanged(String propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
    }

    /// <summary>
    /// One measured sample, with change notification on Name, Code, Id, Deleted, Lab and Spect.
    /// </summary>
    [Serializable]
    public class Sample : INotifyPropertyChanged
    {
        public int Position { get; set; }

        private string name;
        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                // The event fires only when the value actually changes, so assigning the same
                // string again raises nothing.
                if (value != name)
                {
                    name = value;
                    NotifyPropertyChanged("Name");
                }
            }
        }
        public DateTime Datetime { get; set; }
        private string code;
        public string Code
        {
            get
            {
                return code;
            }
            set
            {
                if (value != code)
                {
                    code = value;
                    NotifyPropertyChanged("Code");
                }
            }
        }
        [XmlElement("Serial_number")]
        public string Sn { get; set; }
        private string id;
        public string Id
        {
            get
            {
                return id;
            }
            set
            {
                if (value != id)
                {
                    id = value;
                    NotifyPropertyChanged("Id");
                }
            }
        }
        /// <summary>
        /// Position, Datetime, Sn and Selected are plain auto-properties and raise no event when
        /// set.
        /// </summary>
        public bool Selected { get; set; }
        private bool deleted;
        public bool Deleted
        {
            get
            {
                return deleted;
            }
            set
            {
                if (value != deleted)
                {
                    deleted = value;
                    NotifyPropertyChanged("Deleted");
                }
            }
        }

        /// <summary>
        /// Sized by MainWindow.wnc when the object is constructed. The setter notifies on every
        /// assignment, but writing into elements of the existing array raises nothing.
        /// </summary>
        private float[] _lab = new float[MainWindow.wnc];
        public float[] Lab
        {
            get { return _lab; }
            set
            {
                _lab = value;
                NotifyPropertyChanged("Lab");
            }
        }

        /// <summary>
        /// Sized by MainWindow.wnw when the object is constructed. As with Lab, only replacing the
        /// whole array raises "Spect".
        /// </summary>
        private float[] _spect = new float[MainWindow.wnw];
        public float[] Spect
        {
            get { return _spect; }
            set
            {
                _spect = value;
                NotifyPropertyChanged("Spect");
            }
        }

        public Sample()
        {
        }

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(String propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
    }

    /// <summary>
    /// Describes one constituent column. Its properties raise no event themselves, so callers must
    /// use NotifyPropertyChanged if listeners need to see changes.
    /// </summary>
    [Serializable]
    public class Constituent : INotifyPropertyChanged
    {
        public int Pos { get; set; }
        public string Name { get; set; }
        public string Unit { get; set; }
        public bool Active { get; set; }
        public bool Categorical { get; set; }

        public Constituent()
        {
        }

        /// <summary>
        /// Copies each argument into the matching property without checking it.
        /// </summary>
        public Constituent(int pos, string name, string unit, bool active, bool categorical)
        {
            Pos = pos;
            Name = name;
            Unit = unit;
            Active = active;
            Categorical = categorical;
        }

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(String propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
    }

    /// <summary>
    /// Holds the same Lab and Spect array shapes as Sample, but it is not marked Serializable and
    /// its setters raise no event.
    /// </summary>
    public class D2Correl : INotifyPropertyChanged
    {
        public string Name { get; set; }

        private float[] _lab = new float[MainWindow.wnc];
        public float[] Lab
        {
            get { return _lab; }
            set
            {
                _lab = value;
            }
        }

        private float[] _spect = new float[MainWindow.wnw];
        public float[] Spect
        {
            get { return _spect; }
            set
            {
                _spect = value;
            }
        }

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(String propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        public D2Correl()
        {
        }
    }

    /// <summary>
    /// A named group of models of several kinds, each kind kept in its own public collection.
    /// </summary>
    [Serializable]
    public class ModelSet : INotifyPropertyChanged
    {
        public int Position { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Group { get; set; }
        [XmlElement("Master_number")]
        public string Mn { get; set; }
        [XmlElement("Number_of_models")]
        public int Nc
        {
            get
            {
                int nc = models.Count;
                if (mlrmodels != null) nc += mlrmodels.Count;
                if (localmodels != null) nc += localmodels.Count;
                if (svmmodels != null) nc += svmmodels.Count;
                if (calcmodels != null) nc += calcmodels.Count;
                return nc;
            }
        }
        public DateTime Created { get; set; }

        /// <summary>
        /// Lists model names in a fixed kind order: PLS, MLR, local, SVM, calc. Unlike
        /// Serie.Constituents, the trailing ", " is kept, so one PLS "Fat" and one MLR "Moisture"
        /// give "Fat, Moisture, ", and an empty set gives "".
        /// </summary>
        public string Constituents
        {
            get
            {
                string str = "";
                if (models != null)
                {
                    for (int i = 0; i < models.Count; i++)
                    {
                        str += models.ElementAt(i).Name + ", ";
                    }
                }
                if (mlrmodels != null)
                {
                    for (int i = 0; i < mlrmodels.Count; i++)
                    {
                        str += mlrmodels.ElementAt(i).Name + ", ";
                    }
                }
                if (localmodels != null)
                {
                    for (int i = 0; i < localmodels.Count; i++)
                    {
                        str += localmodels.ElementAt(i).Name + ", ";
                    }
                }
                if (svmmodels != null)
                {
                    for (int i = 0; i < svmmodels.Count; i++)
                    {
                        str += svmmodels.ElementAt(i).Name + ", ";
                    }
                }
                if (calcmodels != null)
                {
                    for (int i = 0; i < calcmodels.Count; i++)
                    {
                        str += calcmodels.ElementAt(i).Name + ", ";
                    }
                }
                // PCA models add a single marker, not their names, however many there are.
                if (pcamodels != null && pcamodels.Count > 0)
                {
                    str += "(PCA model), ";
                }
                return str;
            }
        }

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(String propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        /// <summary>
        /// Public fields that all start empty, so the null checks above only matter after a caller
        /// or deserializer sets one to null.
        /// </summary>
        public ObservableCollection<PLSModel> models = new ObservableCollection<PLSModel>();
        public ObservableCollection<MLRModel> mlrmodels = new ObservableCollection<MLRModel>();
        public ObservableCollection<LOCALModel> localmodels = new ObservableCollection<LOCALModel>();
        public ObservableCollection<SVMModel> svmmodels = new ObservableCollection<SVMModel>();
        public ObservableCollection<ANNModel> annmodels = new ObservableCollection<ANNModel>();
        public ObservableCollection<CalcModel> calcmodels = new ObservableCollection<CalcModel>();
        public ObservableCollection<PCAModel> pcamodels = new ObservableCollection<PCAModel>();

        public ModelSet()
        {
        }
    }

    /// <summary>
    /// A named model entry carrying only its descriptive fields and a Unit.
    /// </summary>
    [Serializable]
    public class CalcModel : INotifyPropertyChanged
    {
        public string UID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Group { get; set; }
        public string Unit { get; set; }

        public CalcModel()
        {
        }
        /// <summary>
        /// Always reads "Calc", and assigning to it has no effect.
        /// </summary>
        public string Type
        {
            get
            {
                return "Calc";
            }
            set
            {
            }
        }

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(String propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
    }

    /// <summary>
    /// A stored MLR calibration holding its spectral window, preprocessing settings, fit
    /// statistics, and terms used for prediction.
    /// </summary>
    [Serializable]
    public class MLRModel : INotifyPropertyChanged
    {
        public string UID { get; set; }
        public int Position { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Display form of Description, with a note appended when LogValue is set.
        /// </summary>
        public string Description1
        {
            get
            {
                if (LogValue) return Description + " (log transformed y variable)";
                else
                    return Description;
            }
        }
        public string Group { get; set; }
        public DateTime Created { get; set; }
        [XmlElement("Number_of_calibration_samples")]
        public int Ns { get; set; }
        [XmlElement("Number_of_samples_in_calibration_dataset")]
        public int All { get; set; }
        public int OutlierPasses { get; set; }
        public double HOutlier { get; set; }
        public double TOutlier { get; set; }
        public float Mean { get; set; }
        public float Sd { get; set; }
        public float Min { get; set; }
        public float Max { get; set; }
        public string Unit { get; set; }
        public bool LogValue { get; set; }
        [XmlElement("No_of_factors_to_use")]
        public int Factor { get; set; }
        [XmlElement("Mean_nH")]
        public double Mean_nH { get; set; }
        [XmlElement("No_of_CV_groups")]
        public int Cvg { get; set; }
        [XmlElement("Scatter_correction")]
        public int Scatter { get; set; }
        [XmlElement("2. Scatter_correction")]
        public int Scatter2 { get; set; }
        public string ScatterDesc { get; set; }
        [XmlElement("Signal_correction")]
        public int Signal { get; set; }
        [XmlElement("2. Signal_correction")]
        public int Signal2 { get; set; }
        public string Derivative { get; set; }
        [XmlElement("Master_number")]
        public string Mn { get; set; }
        public string Source { get; set; }
        [XmlElement("No_of_data_points_in_model")]
        public int Eqa_nw { get; set; }
        [XmlElement("No_of_data_points_in_spectrum")]
        public int Nw { get; set; }
        public int Rf { get; set; }
        [XmlElement("First_data_point")]
        public float Sw { get; set; }
        [XmlElement("Last_data_point")]
        public float Ew { get; set; }
        public double Bias_adjustment { get; set; }
        /// <summary>
        /// Backing value 0 means unset. The getter turns it into 1, so a slope of exactly 0 can
        /// never be read back.
        /// </summary>
        private double slopeadj = 0;
        public double Slope_adjustment 
        { 
            get
            {
                if (slopeadj == 0) return 1;
                else
                    return slopeadj;
            }
            set
            {
                slopeadj = value;
            }
        }

        public string RepeatSet
        {
            get;
            set;
        }

        /// <summary>
        /// Display form of RepeatSet with RFactor appended. For example, "A" with 1.5 gives "A (F:
        /// 1.5)", and a null or empty RepeatSet gives "".
        /// </summary>
        public string RepeatSet1
        {
            get
            {
                string result = "";
                if (RepeatSet != null && RepeatSet.Length > 0)
                    result = RepeatSet + " (F: " + RFactor + ")";
                return result;
            }
        }

        public float RFactor { get; set; }

        public string key { get; set; }
        public string Owner { get; set; }

        /// <summary>
        /// Six boundaries read as three start/end pairs: [0]-[1], [2]-[3] and [4]-[5].
        /// </summary>
        [XmlIgnore]
        private float[] _range = new float[6];

        public float[] Range
        {
            get
            {
                // A four-value array is widened to six by repeating the last value, and the
                // widened array replaces the stored one. For example, {400, 1100, 1200, 2500}
                // becomes {400, 1100, 1200, 2500, 2500, 2500}.
                if (_range.Length == 4)
                {
                    float[] temp = new float[] { _range[0], _range[1], _range[2], _range[3], _range[3], _range[3] };
                    _range = temp;
                }
                // If the first and last boundaries are within 0.01 of each other, the stored range
                // is treated as empty and the full window from Sw to Ew is returned instead. The
                // default all-zero array always takes this path.
                if (Math.Abs(_range[0] - _range[5]) > 0.01)
                    return _range;
                else
                    return new float[] { Sw, Sw, Sw, Ew, Ew, Ew };
            }
            set
            {
                _range = value;
            }
        }

        /// <summary>
        /// Text form of the stored range. A pair whose boundaries touch is merged with its
        /// neighbour, and the Sw/Ew fallback used by Range is not applied here.
        /// </summary>
        public string Range1
        {
            get
            {
                if (_range == null)
                    return "(unknown)";
                else
                {
                    if (_range.Length == 4)
                    {
                        float[] temp = new float[] { _range[0], _range[1], _range[2], _range[3], _range[3], _range[3] };
                        _range = temp;
                    }
                    // {400, 1100, 1100, 2500, 2500, 2500} meets both equalities and gives "400 -
                    // 2500". {400, 1100, 1200, 2500, 2500, 2500} fails the first test but meets
                    // the third and gives "400 - 1100, 1200 - 2500".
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
        }

        /// <summary>
        /// Der and Der2 each start as five zeros. Their setters replace the array without
        /// notification.
        /// </summary>
        private int[] _der = new int[5];
        [XmlElement("Derivative_settings")]
        public int[] Der
        {
            get { return _der; }
            set { _der = value; }
        }
        /// <summary>
        /// These float and double arrays are sized by MainWindow.wnw at construction. Assigning
        /// through a setter, including during deserialization, replaces the array together with its
        /// length.
        /// </summary>
        private float[] _mscmean = new float[MainWindow.wnw];
        [XmlElement("Mean_for_MSC_calculation")]
        public float[] Mscmean
        {
            get { return _mscmean; }
            set { _mscmean = value; }
        }

        private float[] _emscmean = new float[MainWindow.wnw];
        [XmlElement("Vector_for_EMSC_calculation")]
        public float[] Emscmean
        {
            get { return _emscmean; }
            set { _emscmean = value; }
        }

        private int[] _der2 = new int[5];
        [XmlElement("2.Derivative_settings")]
        public int[] Der2
        {
            get { return _der2; }
            set { _der2 = value; }
        }
        private float[] _mscmean2 = new float[MainWindow.wnw];
        [XmlElement("Mean_for_2.MSC_calculation")]
        public float[] Mscmean2
        {
            get { return _mscmean2; }
            set { _mscmean2 = value; }
        }

        private float[] _emscmean2 = new float[MainWindow.wnw];
        [XmlElement("Vector_for_2.EMSC_calculation")]
        public float[] Emscmean2
        {
            get { return _emscmean2; }
            set { _emscmean2 = value; }
        }

        /// <summary>
        /// XmlArrayItem names each inner float[] element in the XML output. These jagged arrays
        /// start null, unlike the preallocated arrays above.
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
        [XmlElement("Mean_of_X_after_math_treatment")]
        public double[] XMean
        {
            get { return _xmean; }
            set { _xmean = value; }
        }

        /// <summary>
        /// One byte per data point, sized by MainWindow.wnw at construction.
        /// </summary>
        private byte[] _oi = new byte[MainWindow.wnw];
        [XmlElement("Data_points_in_model")]
        public byte[] Oi
        {
            get { return _oi; }
            set { _oi = value; }
        }

        public string Validated { get; set; }
        public float B0 { get; set; }
        public double Sec { get; set; }
        public double R2c { get; set; }
        public double Rmsep { get; set; }
        public double Sep { get; set; }
        public double R2v { get; set; }
        public double Rep { get; set; }

        /// <summary>
        /// Public collection fields that start empty. The terms and nrterms lists carry XmlElement
        /// names.
        /// </summary>
        public ObservableCollection<PCASample> samples = new ObservableCollection<PCASample>();
        [XmlElement("Terms_in_MLR_model")]
        public ObservableCollection<MLRTerm> terms = new ObservableCollection<MLRTerm>();
        [XmlElement("Terms_in_NR_model")]
        public ObservableCollection<NRTerm> nrterms = new ObservableCollection<NRTerm>();

        public MLRModel()
        {
        }

        /// <summary>
        /// Fixed at "MLR" and has no setter.
        /// </summary>
        public string Type
        {
            get
            {
                return "MLR";
            }
        }

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(String propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
    }

    /// <summary>
    /// One term of an MLR equation. Like the other plain classes here, its properties raise no
    /// event on their own.
    /// </summary>
    [Serializable]
    public class MLRTerm : INotifyPropertyChanged
    {
        public float B { get; set; }
        public float Wl { get; set; }
        public float F { get; set; }
        public float Mean { get; set; }
        public float Sd { get; set; }
        public int Dp { get; set; }
        [XmlElement("No_of_factor")]
        public int Fac { get; set; }

        public MLRTerm()
        {
        }

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(String propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
    }

    /// <summary>
    /// One term of an NR model, with Nom* and Denom* fields that mirror each other. Each side has
    /// its own data point, Der, Gap, Smooth and Mean values.
    /// </summary>
    [Serializable]
    public class NRTerm : INotifyPropertyChanged
    {
        public float B { get; set; }
        public float NomWl { get; set; }
        public int NomDp { get; set; }
        public int NomDer { get; set; }
        public int NomGap { get; set; }
        public int NomSmooth { get; set; }
        public float NomMean { get; set; }
        public float DenomWl { get; set; }
        public int DenomDp { get; set; }
        public int DenomDer { get; set; }
        public int DenomGap { get; set; }
        public int DenomSmooth { get; set; }
        public float DenomMean { get; set; }
        [XmlElement("No_of_factor")]
        public int Fac { get; set; }

        public NRTerm()
        {
        }

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(String propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
    }
}
