namespace Alligator
{
    /// <summary>
    /// Transfer (STD) model: maps spectra of a source instrument onto the master instrument. For every
    /// data point of the grid sws to ews (interval wis, nws points) the value x becomes c*x^2 + b*x + a.
    /// Read with Alligator.DeSerializeObject, copied into an engine by Alligator.TModel2Nmdl.
    /// </summary>
    public class TModel
    {
        public string sns = "";     // serial number of the source instrument
        public string mns = "";     // master number of the target instrument
        public int nws;
        public float sws;
        public float ews;
        public float wis;
        public float[] a;
        public float[] b;
        public float[] c;
    }
}
