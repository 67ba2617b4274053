using System;
using System.Xml.Serialization;

namespace Scanner
{
    /// <summary>
    /// A principal component model of a model set: the grid and math treatment of the spectra and,
    /// per component, its eigenvalue and loadings on the used points. Alligator.PCAModel2nmdl
    /// copies it into an engine for calculatePCA.
    /// </summary>
    [Serializable]
    public class PCAModel
    {
        public string Name { get; set; }
        [XmlElement("Master_number")]
        public string Mn { get; set; }
        [XmlElement("No_of_data_points_in_spectrum")]
        public int Nw { get; set; }
        [XmlElement("First_data_point")]
        public float Sw { get; set; }
        [XmlElement("Last_data_point")]
        public float Ew { get; set; }
        /// <summary>Data point of the detector change, 0 = none.</summary>
        public int Nw1 { get; set; }
        [XmlElement("Scatter_correction")]
        public int Scatter { get; set; }
        [XmlElement("Derivative_settings")]
        public int[] Der { get; set; } = new int[5];
        /// <summary>Every Rf-th point of the treated spectrum is used.</summary>
        public int Rf { get; set; } = 1;
        [XmlElement("Mean_for_MSC_calculation")]
        public float[] Mscmean { get; set; }
        [XmlElement("Mean_of_X_after_math_treatment")]
        public float[] XMean { get; set; }
        [XmlElement("Sd_of_X_after_math_treatment")]
        public float[] XSd { get; set; }
        [XmlElement("Data_points_in_model")]
        public byte[] Oi { get; set; }
        public float[] Eigenvalues { get; set; }
        /// <summary>Loadings, [component][used point].</summary>
        public float[][] Loadings { get; set; }
    }

    /// <summary>A calibration sample of a model; the model classes keep a list of them.</summary>
    [Serializable]
    public class PCASample
    {
    }
}
