/*
 * Holds one sample's record: name and ID, the Out and Pre values, a neighbour label, and
 * per-sample arrays whose default lengths come from MainWindow.wnw (Inn, Inn2) and MainWindow.wnc
 * (Lab).
 */
namespace Scanner
{
    public class CVSample
    {
        public string Name { get; set; }
        public string ID { get; set; }

        public double Out { get; set; }
        public int Position { get; set; }
        public double Pre { get; set; }

        public double gH { get; set; }
        public double nH { get; set; }

        public string neighbor { get; set; }

        /// <summary>
        /// The initializers only give default-sized zero arrays, and the setters replace the
        /// reference with whatever array is assigned.
        /// </summary>
        public double[] Inn
        {
            get { return _inn; }
            set { _inn = value; }
        }
        private double[] _inn = new double[MainWindow.wnw];

        public double[] Inn2
        {
            get { return _inn2; }
            set { _inn2 = value; }
        }
        private double[] _inn2 = new double[MainWindow.wnw];

        public double[] Lab { get { return _lab; } set { _lab = value; } }
        private double[] _lab = new double[MainWindow.wnc];

        public int Nc { get; set; }
    }
}
