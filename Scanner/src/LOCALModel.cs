/*
 * Holds one LOCAL calibration model and the LOCALSubmodel entries it owns, as an XML-serializable
 * object with change notification. Most values are stored exactly as set. The figures Rmsep, Sep,
 * Bias, Rpd, Slope, R2, NoSamples, StartFactor and StopFactor are instead read from the submodel
 * in submodels whose Selected is true, so changing the selection changes what the model reports.
 * Get-only members (Description1, RepeatSet1, key1, Owner1, Range1, Type) turn stored values into
 * strings or arrays and are not written by XmlSerializer. Array properties start at sizes taken
 * from MainWindow constants and are replaced whole when assigned.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
namespace Scanner
{
	/// <summary>
	/// The public parameterless constructor and public read/write members let XmlSerializer
	/// round-trip instances. The PropertyChanged event is marked NonSerialized, so binary
	/// serialization skips its handlers.
	/// </summary>
	[Serializable()]
	public class LOCALModel : INotifyPropertyChanged
	{
		public string UID { get; set; }

		// The following properties are stored within the .pls data file itself and may be accessed
		// within the Models collection class	
		public int Position { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		/// <summary>
		/// Adds a fixed suffix only when LogValue is true. Because it has no setter, it is never
		/// written to XML.
		/// </summary>
		public string Description1 { get { if (LogValue) return Description + " (log transformed y variable)"; else return Description; } }
		public DateTime Created { get; set; }
		public string Source { get; set; }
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
		/// Scans every submodel and keeps the value of the last one whose Selected is true. With
		/// none selected it returns -99.9. Example: submodels with Rmsep 0.8 (selected) and 0.6
		/// (not selected) give 0.8; if both were selected, 0.6 would win because it comes later.
		/// </summary>
		public float Rmsep { get
			{
				float t = -99.9f;
				for (int i = 0; i < submodels.Count; i++)
				{
					if (submodels.ElementAt(i).Selected) t = submodels.ElementAt(i).Rmsep;
				}
				return t;
			}
			// Assignments, including those made by XML deserialization, are discarded. Because a
			// setter exists, XmlSerializer still writes the derived value out, and on reading it
			// is derived again from the selected submodel.
			set
			{

			}
		}
		/// <summary>
		/// Sep, Bias, Rpd, Slope and R2 use the same last-selected rule, the same -99.9 sentinel
		/// and the same discarding setter as Rmsep.
		/// </summary>
		public float Sep { get
			{
			float t = -99.9f;
			for (int i = 0; i < submodels.Count; i++)
			{
				if (submodels.ElementAt(i).Selected) t = submodels.ElementAt(i).Sep;
			}
			return t;
			}
			set
			{

			}
		}
		public float Bias
		{
			get
			{
				float t = -99.9f;
				for (int i = 0; i < submodels.Count; i++)
				{
					if (submodels.ElementAt(i).Selected) t = submodels.ElementAt(i).Bias;
				}
				return t;
			}
			set
			{

			}
		}
		public float Rpd { get
				{
			float t = -99.9f;
			for (int i = 0; i < submodels.Count; i++)
			{
				if (submodels.ElementAt(i).Selected) t = submodels.ElementAt(i).Rpd;
			}
			return t;
				}
			set
			{

			}
		}
		/// <summary>
		/// Rer is stored directly rather than read from a submodel, unlike the figures around it.
		/// </summary>
		public float Rer { get; set; }
		public float Slope
		{
			get
			{
				float t = -99.9f;
				for (int i = 0; i < submodels.Count; i++)
				{
					if (submodels.ElementAt(i).Selected) t = submodels.ElementAt(i).Slope;
				}
				return t;
			}
			set
			{

			}
		}
		public float R2 
		{
			get
			{
				float t = -99.9f;
				for (int i = 0; i < submodels.Count; i++)
				{
					if (submodels.ElementAt(i).Selected) t = submodels.ElementAt(i).R2;
				}
				return t;
			}
			set
			{

			}
		}
		[XmlElement("No_of_samples_to_select")]
		public int NoSamples 
		{ 
			get
			{
				// The integer figures NoSamples, StopFactor and StartFactor use -99 as the
				// sentinel when no submodel is selected.
				int t = -99;
				for (int i = 0; i < submodels.Count; i++)
				{
					if (submodels.ElementAt(i).Selected) t = submodels.ElementAt(i).NoSamples;
				}
				return t;
			}
			set
			{

			}
		}
		public int OutlierPasses { get; set; }
		public double HOutlier { get; set; }
		public double TOutlier { get; set; }
		public double Bias_adjustment { get; set; }
		/// <summary>
		/// Zero is the default and is treated as unset, so the getter reports 1 instead. Example:
		/// after setting 0 the getter returns 1; after setting 1.05 it returns 1.05. An actual
		/// factor of zero cannot be read back.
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
		public string RepeatSet { get; set; }
		public string RepeatSet1
		{
			get
			{
				string t = "";
				// Example: RepeatSet "RS1" with RFactor 0.5 gives "RS1 (F: 0.5)". A null or empty
				// RepeatSet gives an empty string whatever RFactor holds.
				if (RepeatSet != null && RepeatSet.Length > 0) t = RepeatSet + " (F: " + RFactor + ")";
				return t;
			}
		}
		public float RFactor { get; set; }
		public int StopFactor
		{
			get
			{
				int t = -99;
				for (int i = 0; i < submodels.Count; i++)
				{
					if (submodels.ElementAt(i).Selected) t = submodels.ElementAt(i).Stopfactor;
				}
				return t;
			}
			set
			{

			}
		}
		public int StartFactor
		{
			get
			{
				int t = -99;
				for (int i = 0; i < submodels.Count; i++)
				{
					if (submodels.ElementAt(i).Selected) t = submodels.ElementAt(i).Startfactor;
				}
				return t;
			}
			set
			{

			}
		}
		/// <summary>
		/// FStartFactor and FStopFactor are plain stored values. They are separate from StartFactor
		/// and StopFactor, which come from the selected submodel.
		/// </summary>
		public int FStartFactor
		{
			get;
			set;
		}
		public int FStopFactor
		{
			get;
			set;
		}
		public int Rf { get; set; }
		[XmlElement("Mean_nH")]
		public double Mean_nH { get; set; }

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
		public string key { get; set; }
		public string Owner { get; set; }
		/// <summary>
		/// Decrypts the stored key using one fixed 32-byte array as both key and IV, splits the
		/// result on '.', and keeps only the first two parts. If the call throws, the empty catch
		/// leaves mdecrypted null and "." is returned. Two empty leading parts give "(free model)".
		/// Example: a decrypted "A.B.C" yields "A.B". The local named key shadows the property,
		/// which is why the property is reached through this.key.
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
				else if (mdecrypted[0] == "" && mdecrypted[1] == "") return "(free model)";
				else return mdecrypted[0] + "." + mdecrypted[1];
			}
		}
		/// <summary>
		/// Applies the same decryption and splitting as key1 to Owner, except that a failed
		/// decryption reports "(unknown)".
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
				else if (mdecrypted[0] == "" && mdecrypted[1] == "") return "(free model)";
				else return mdecrypted[0] + "." + mdecrypted[1];
			}
		}
		/// <summary>
		/// Stores up to three segments as start/end pairs at indices 0-1, 2-3 and 4-5. The default
		/// is six zeros.
		/// </summary>
		float[] _range = new float[6];
		public float[] Range
		{
			get
			{
				// A four-element array is widened to six by repeating its last value, and the
				// widened array replaces the field, so later reads see six elements. Example:
				// {1100, 1500, 1600, 2500} becomes {1100, 1500, 1600, 2500, 2500, 2500}.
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
				// When the first and last values are within 0.01 of each other, as with the
				// all-zero default, a single Sw-to-Ew span is returned as six values. The stored
				// field is left unchanged in that case.
				if (Math.Abs(_range[0] - _range[5]) > 0.01)
					return _range;
				else return new float[] { Sw, Sw, Sw, Ew, Ew, Ew };
			}
			// Stores the reference as given; the widening to six elements happens only when the
			// array is read.
			set
			{
				_range = value;
			}
		}
		/// <summary>
		/// Reads the raw field, so unlike Range it never falls back to Sw and Ew. It repeats the
		/// same four-to-six widening before formatting.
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
					// Equal values at an inner boundary merge neighbouring segments. Example:
					// {1100, 1500, 1600, 2500, 2500, 2500} has r1 != r2 but r3 == r4, giving "1100
					// - 1500, 1600 - 2500". {1100, 1500, 1500, 2500, 2500, 2500} gives "1100 -
					// 2500".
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
		public string Validated { get; set; }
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
		/// <summary>
		/// The default correction and mean arrays are sized by MainWindow.wnw when the object is
		/// created. Deserialization or the setter replaces them with arrays of whatever length is
		/// supplied.
		/// </summary>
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
		/// Each jagged array is written as a wrapper element named after the property, with one
		/// named item element per inner float array.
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
		public double[] XMean
		{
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
		/// XmlSerializer writes a byte array as a single base64 text element rather than one
		/// element per byte.
		/// </summary>
		byte[] _oi = new byte[MainWindow.wnw];
		[XmlElement("Data_points_in_model")]
		public byte[] Oi
		{
			get
			{
				return _oi;
			}
			set
			{
				_oi = value;
			}
		}
		/// <summary>
		/// Returns "LOCAL" where PLSModel returns "PLS". It is get-only, so it is not serialized.
		/// </summary>
		public string Type
		{
			get { return "LOCAL"; }
		}
		[XmlElement("Submodels")]
		public ObservableCollection<LOCALSubmodel> submodels = new ObservableCollection<LOCALSubmodel>();
		[XmlElement("Samples")]
		public ObservableCollection<PCASample> samples = new ObservableCollection<PCASample>();
		/// <summary>
		/// XmlSerializer needs this public parameterless constructor to create instances.
		/// </summary>
		public LOCALModel() { }
		//-------------------------------------------------------------------
		[field: NonSerialized]
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Raises PropertyChanged only when a handler is attached. No member of this class calls
		/// it, so notifications happen only when outside code raises them.
		/// </summary>
		public void NotifyPropertyChanged(String propName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propName));
		}
	}

	/// <summary>
	/// One candidate submodel with its own validation figures. LOCALModel reports the figures of
	/// the last submodel that is selected.
	/// </summary>
	[Serializable()]
	public class LOCALSubmodel : INotifyPropertyChanged
	{
		public int Pos { get; set; }
		public int Startfactor { get; set; }
		public int Stopfactor { get; set; }
		public int NoSamples { get; set; }
		public float Rmsep { get; set; }
		public float Bias { get; set; }
		public float Sep { get; set; }
		public float R2 { get; set; }
		public float Secv { get; set; }
		public float Rpd { get; set; }
		public float Slope { get; set; }
		public float H { get; set; }
		public float Sd { get; set; }
		bool selected = false;
		/// <summary>
		/// Raises PropertyChanged only when the value actually changes, so assigning the same value
		/// twice notifies once. Selecting one submodel does not clear the others.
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

		[XmlElement("Submodels")]
		public ObservableCollection<PCASample> samples = new ObservableCollection<PCASample>();
		public LOCALSubmodel() { }
		//-------------------------------------------------------------------
		[field: NonSerialized]
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Raises PropertyChanged only when a handler is attached; within this class only the
		/// Selected setter calls it.
		/// </summary>
		public void NotifyPropertyChanged(String propName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propName));
		}
	}
}
