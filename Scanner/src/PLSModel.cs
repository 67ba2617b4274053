/*
 * Holds a PLS calibration model and its per-factor results (PLSFactor) as an XML-serializable
 * object with change notification. Most settings are stored exactly as set. Sec, Secv and R2 come
 * from the factor in factors whose Selected is true and are kept out of the XML. Ns prefers a live
 * count of samples, or of first-factor scores, over its stored number. Get-only members decrypt
 * key and Owner and match them against the parallel MainWindow.sCodes and sMachines lists, and
 * they format the stored range into segments. PLSFactorBs holds a single B array.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using System.Xml;
using System.ComponentModel;
using System.Linq;

namespace Scanner
{
	/// <summary>
	/// Public read/write members and the parameterless constructor let XmlSerializer round-trip the
	/// model. The in-memory pls analysis and the factor scores' companions are excluded.
	/// </summary>
	[Serializable()]
    public class PLSModel : INotifyPropertyChanged
    {
		public string UID { get; set; }

		// The following properties are stored within the .pls data file itself and may be accessed
		// within the Models collection class	
		public int Position { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		/// <summary>
		/// Adds a fixed suffix only when LogValue is true. Because it has no setter, it is not
		/// serialized.
		/// </summary>
		public string Description1 
		{
			get 
			{
				if (LogValue) return Description + " (log transformed y variable)";
				else return Description;
			}
		}
		public string Group { get; set; }
		public DateTime Created { get; set; }
		int _ns = 0;
		[XmlElement("Number_of_calibration_samples")]
		public int Ns
		{ 
			get
			{ 
				// The stored value is used only as a last resort. Example: with 40 samples, Ns is
				// 40 whatever was set; with no samples and a first factor whose Scores has 35
				// entries, Ns is 35. A PLSFactor built by its constructor has non-null Scores
				// sized by MainWindow.wns, so _ns is reached only after Scores has been set to
				// null.
				if (samples != null && samples.Count > 0) return samples.Count; 
				else if (factors.ElementAt(0).Scores != null) return factors.ElementAt(0).Scores.Length;
				else return _ns;
			}
			set
			{
				_ns = value;
			}
		}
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
		/// <summary>
		/// Stored independently; nothing in this class ties it to the factor marked Selected.
		/// </summary>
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
		[XmlElement("First_data_point")]
		public float Sw { get; set; }
		[XmlElement("Last_data_point")]
		public float Ew { get; set; }
		public double Bias_adjustment { get; set; }
		/// <summary>
		/// Zero means unset, so the getter reports 1. Example: setting 0 reads back as 1, and
		/// setting 0.98 reads back as 0.98.
		/// </summary>
		double slopeadj = 0;
		public double Slope_adjustment
		{
			get
			{
				if (slopeadj == 0) return 1;
				else return slopeadj;
			}
			set
			{
				slopeadj = value;
			}
		}
		public string CalSet { get; set; }
		public string RepeatSet { get; set; }
		public string RepeatSet1 
		{
			get
			{
			    string t = "";
			    // Example: RepeatSet "RS1" with RFactor 2 gives "RS1 (F: 2)". A null or empty
			    // RepeatSet gives an empty string.
			    if (RepeatSet != null && RepeatSet.Length > 0) t = RepeatSet + " (F: " + RFactor + ")";
				return t;
			}
		}
		public float RFactor { get; set; }
		public string key { get; set; }
		public string Owner { get; set; }
		/// <summary>
		/// Decrypts and splits key in the same way as LOCALModel.key1, then looks up the first two
		/// parts among MainWindow.sCodes. With no match it returns the two parts joined; a failed
		/// decryption returns ".".
		/// </summary>
		public string key1
		{
			get
			{
				byte[] key = Enumerable.Repeat((byte)49, 32).ToArray(); 
				byte[] iv = key;
				string[] mdecrypted = null;
				try
				{
					mdecrypted = Encryption.SimpleDecrypt(this.key, iv, iv, 0).Split(new Char[] { '.' });
				}
				catch { }
				if (mdecrypted == null) return ".";
				// Compares only the first two dot-separated parts, and the first match wins. Its
				// index selects the sMachines entry, so the two lists must stay aligned. Example:
				// a decrypted "A.B.x" matching the sCodes entry "A.B.y" at index 2 returns
				// sMachines[2].
				for (int i = 0; i < MainWindow.sCodes.Count; i++)
				{
					string[] s = MainWindow.sCodes[i].Split(new Char[] { '.' });
					if (s[0] + "." + s[1] == mdecrypted[0] + "." + mdecrypted[1])
					{
						return MainWindow.sMachines[i];
					}
				}
				return mdecrypted[0] + "." + mdecrypted[1];
			}
		}
		/// <summary>
		/// Runs the same lookup on Owner. Both a failed decryption and a missing match report
		/// "(unknown)" rather than the raw parts.
		/// </summary>
		public string Owner1
		{
			get
			{
				byte[] key = Enumerable.Repeat((byte)49, 32).ToArray();
				byte[] iv = key;
				string[] mdecrypted = null;
				try
				{
					mdecrypted = Encryption.SimpleDecrypt(Owner, iv, iv, 0).Split(new Char[] { '.' });
				}
				catch { }
				if (mdecrypted == null) return "(unknown)";
				for (int i = 0; i < MainWindow.sCodes.Count; i++)
				{
					string[] s = MainWindow.sCodes[i].Split(new Char[] { '.' });
					if (s[0] + "." + s[1] == mdecrypted[0] + "." + mdecrypted[1])
					{
						return MainWindow.sMachines[i];
					}
				}
				return "(unknown)";
			}
		}
		/// <summary>
		/// Uses the same three start/end pairs as LOCALModel.Range. A four-element array is widened
		/// on read by repeating its last value, and the widened array is written back to the field.
		/// </summary>
		float[] _range = new float[6];
		public float[] Range
		{
			get
			{
				if (_range.Length == 4)
                {
					float[] r = new float[6];
					r[0] = _range[0];
					r[1] = _range[1];
					r[2] = _range[2];
					r[3] = _range[3];
					r[4] = _range[3];
					r[5] = _range[3];
					_range = r;
                }
				// Example: the default six zeros differ by less than 0.01 from end to end, so with
				// Sw 400 and Ew 2500 the getter returns {400, 400, 400, 2500, 2500, 2500}.
				if (Math.Abs(_range[0]- _range[5]) > 0.01) 
					return _range;
				else return new float[] { Sw, Sw, Sw, Ew, Ew, Ew };
			}
			set
			{
				_range = value;
			}
		}
		/// <summary>
		/// Formats the raw field without the Sw/Ew fallback, merging segments whose inner
		/// boundaries are equal. Example: {400, 1000, 1000, 2500, 2500, 2500} gives "400 - 2500".
		/// </summary>
		public string Range1
		{
			get
			{
				if (_range == null) return "(unknown)";
				else
                {
					if (_range.Length == 4)
					{
						float[] r = new float[6];
						r[0] = _range[0];
						r[1] = _range[1];
						r[2] = _range[2];
						r[3] = _range[3];
						r[4] = _range[3];
						r[5] = _range[3];
						_range = r;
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
		}
		int[] _der = new int[5];
		[XmlElement("Derivative_settings")]
		public int[] Der
		{
			get
			{
				return _der;
			}
			set
			{
				_der = value;
			}
		}
		int[] _der2 = new int[5];
		[XmlElement("2.Derivative_settings")]
		public int[] Der2
		{
			get
			{
				return _der2;
			}
			set
			{
				_der2 = value;
			}
		}
		float[] _mscmean = new float[MainWindow.wnw];
		[XmlElement("Mean_for_MSC_calculation")]
		public float[] Mscmean
		{
			get
			{
				return _mscmean;
			}
			set
			{
				_mscmean = value;
			}
		}
		float[] _emscmean = new float[MainWindow.wnw];
		[XmlElement("Vector_for_EMSC_calculation")]
		public float[] Emscmean
		{
			get
			{
				return _emscmean;
			}
			set
			{
				_emscmean = value;
			}
		}
		/// <summary>
		/// Counterparts of Mscmean and Emscmean for the elements tagged "2."; LOCALModel has no
		/// such pair. All four default arrays are sized by MainWindow.wnw until replaced.
		/// </summary>
		float[] _mscmean2 = new float[MainWindow.wnw];
		[XmlElement("Mean_for_2.MSC_calculation")]
		public float[] Mscmean2
		{
			get
			{
				return _mscmean2;
			}
			set
			{
				_mscmean2 = value;
			}
		}
		float[] _emscmean2 = new float[MainWindow.wnw];
		[XmlElement("Vector_for_2.EMSC_calculation")]
		public float[] Emscmean2
		{
			get
			{
				return _emscmean2;
			}
			set
			{
				_emscmean2 = value;
			}
		}
		/// <summary>
		/// Each property is written as a wrapper element with one named item element per inner
		/// float array.
		/// </summary>
		[XmlArrayItem(ElementName = "ScattCorr_Factor", Type = typeof(float[]))]
		public float[][] ScatterCorrection { get; set; }
		[XmlArrayItem(ElementName = "SignalCorr_Factor", Type = typeof(float[]))]
		public float[][] SignalCorrection { get; set; }
		[XmlArrayItem(ElementName = "ScattCorr2_Factor", Type = typeof(float[]))]
		public float[][] ScatterCorrection2 { get; set; }
		[XmlArrayItem(ElementName = "SignalCorr2_Factor", Type = typeof(float[]))]
		public float[][] SignalCorrection2 { get; set; }
		double[] _xmean = new double[MainWindow.wnw];
		[XmlElement("Mean_of_X_after_math_treatment")]
		public double[] XMean { 
			get
            {
				return _xmean;
            }
			set
            {
                _xmean = value;
            }
		}
		/// <summary>
		/// XmlSerializer writes this byte array as one base64 text element.
		/// </summary>
		byte[] _oi = new byte[MainWindow.wnw];
		[XmlElement("Data_points_in_model")]
		public byte[] Oi { 
			get
            {
				return _oi;
            }
			set
            {
                _oi = value;
            }
		}
		public string Validated { get; set; }
		/// <summary>
		/// XmlIgnore keeps this out of the file, unlike LOCALModel's derived figures, and the
		/// setter discards any value. The last factor with Selected true supplies the result. With
		/// none selected, the float sentinel -99.9f widened to double reads as about -99.9000015,
		/// so an exact comparison with the double -99.9 is false.
		/// </summary>
		[XmlIgnore]
		public double Sec
		{
			get
			{
				float t = -99.9f;
				for (int i = 0; i < factors.Count; i++)
				{
					if (factors.ElementAt(i).Selected) t = factors.ElementAt(i).Sec;
				}
				return t;
			}
			set
			{

			}
		}
		/// <summary>
		/// Follows the same selected-factor rule and sentinel as Sec.
		/// </summary>
		[XmlIgnore]
		public double Secv
		{
			get
			{
				float t = -99.9f;
				for (int i = 0; i < factors.Count; i++)
				{
					if (factors.ElementAt(i).Selected) t = factors.ElementAt(i).Secv;
				}
				return t;
			}
			set
			{

			}
		}
		/// <summary>
		/// Follows the same selected-factor rule and sentinel as Sec.
		/// </summary>
		[XmlIgnore]
		public double R2
		{
			get
			{
				float t = -99.9f;
				for (int i = 0; i < factors.Count; i++)
				{
					if (factors.ElementAt(i).Selected) t = factors.ElementAt(i).R2;
				}
				return t;
			}
			set
			{

			}
		}
		/// <summary>
		/// This Accord.NET analysis object exists only in memory. Because of XmlIgnore, a model
		/// loaded from XML has it null.
		/// </summary>
		[XmlIgnore]
		public Accord.Statistics.Analysis.PartialLeastSquaresAnalysis pls { get; set; }
		public PLSModel() { }
        /// <summary>
        /// A public field without XmlElement, so XmlSerializer writes it inside a wrapper element
        /// named samples. While it has items, its count is what Ns reports.
        /// </summary>
        public ObservableCollection<PCASample> samples = new ObservableCollection<PCASample>();
		[XmlElement("Factors_in_PLS_model")]
		public ObservableCollection<PLSFactor> factors = new ObservableCollection<PLSFactor>();
		/// <summary>
		/// Returns "PLS" where LOCALModel returns "LOCAL". It is get-only, so it is not serialized.
		/// </summary>
		public string Type
		{
			get { return "PLS"; }
		}



		#region NOTIFYPROPERTYCHANGED

		//-------------------------------------------------------------------
		[field: NonSerialized]
		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Raises PropertyChanged only when a handler is attached. No member of PLSModel calls it.
		/// </summary>
		public void NotifyPropertyChanged(String propName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propName));
		}
		#endregion

	}

	/// <summary>
	/// Results stored for one factor number (Fac). PLSModel reports Sec, Secv and R2 from the last
	/// factor whose Selected is true.
	/// </summary>
	[Serializable()]
	public class PLSFactor : INotifyPropertyChanged
	{
		[XmlElement("No_of_factor")]
		public int Fac { get; set; }
		public float Sec { get; set; }
		public float R2 { get; set; }
		public float Secv { get; set; }
		public float Rmsep { get; set; }
		public float B0 { get; set; }
		public float Rpd { get; set; }
		public float Rer { get; set; }
		public float Rep { get; set; }
		public float Sdb { get; set; }
		public float RMSEPX { get; set; }
		bool selected = false;
		/// <summary>
		/// Raises PropertyChanged only on an actual change. Selecting one factor does not clear the
		/// others.
		/// </summary>
		public bool Selected
		{
			get
			{
				return selected;
			}
			set
			{
				if (value != selected)
				{
					selected = value;
					NotifyPropertyChanged("Selected");
				}
			}
		}
		[XmlElement("SD_of_scores_in_factor")]
		public double PLSSS { get; set; }
		public double Mean_nH { get; set; }
		float[] _b = new float[MainWindow.wnw];
		public float[] B { 
			get 
			{
				return _b;
			}
			set
			{
				_b = value;
			}
		}
		/// <summary>
		/// Scores is sized by MainWindow.wns, while B, Weights and Loadings use MainWindow.wnw.
		/// PLSModel.Ns reads the length of Scores on the first factor.
		/// </summary>
		double[] _scores = new double[MainWindow.wns];
		public double[] Scores
		{
			get
			{
				return _scores;
			}
			set
			{
				_scores = value;
			}
		}
		double[] _weights = new double[MainWindow.wnw];
		public double[] Weights
		{
			get
			{
				return _weights;
			}
			set
			{
				_weights = value;
			}
		}
		double[] _loadings = new double[MainWindow.wnw];
		public double[] Loadings
		{
			get
			{
				return _loadings;
			}
			set
			{
				_loadings = value;
			}
		}

		/// <summary>
		/// Both collections are XmlIgnore. After loading they hold only the empty collections
		/// created by their initializers.
		/// </summary>
		[XmlIgnore]
		public ObservableCollection<PLSFactorBs> bs = new ObservableCollection<PLSFactorBs>();
		[XmlIgnore]
		public ObservableCollection<PCASample> samples = new ObservableCollection<PCASample>();
		public PLSFactor() { }
		//-------------------------------------------------------------------
		[field: NonSerialized]
		public event PropertyChangedEventHandler PropertyChanged;

		public void NotifyPropertyChanged(String propName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propName));
		}
	}

	/// <summary>
	/// Wraps one B array, initially sized by MainWindow.wnw. Its setter replaces the reference
	/// without raising PropertyChanged.
	/// </summary>
	[Serializable()]
	public class PLSFactorBs : INotifyPropertyChanged
	{
		float[] _b= new float[MainWindow.wnw];
		public float[] B { 
			get 
			{
				return _b;
			}
			set
			{
				_b = value;
			}
		}
		public PLSFactorBs() { }
		//-------------------------------------------------------------------
		[field: NonSerialized]
		public event PropertyChangedEventHandler PropertyChanged;

		public void NotifyPropertyChanged(String propName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propName));
		}
	}
}
