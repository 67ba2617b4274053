using System;
using System.ComponentModel;
using System.Globalization;

namespace Alligator
{
    /// <summary>
    /// The engine's cross-validation split and distance structures, transfer and PCA arrays, error texts,
    /// log folder and the handlers of the LOCAL prediction worker.
    /// </summary>
    public partial class PredictionNew
    {
        /// <summary>
        /// One cross-validation split, pairing the inputs and outputs of two groups with the
        /// original positions and counts of each.
        /// </summary>
        public struct CVGroups
        {

            public int x;
            public int y;
            public double[][] inputs2;
            public double[][] outputs2;
            public double[][] inputs3;
            public double[][] outputs3;
            public double[] spec_mean3;
            public double lab_mean3;
            public int[] pos2;
            public int[] pos3;
            public int count2;
            public int count3;
        }

        /// <summary>
        /// Holds distance values: one global set and per-sample neighbour sets, with the indices of
        /// those neighbours.
        /// </summary>
        public struct HValues
        {
            public double[] gH;
            public double[][] gHs;

            public double[][] nH;
            public double[][] nHs;
            public int[][] nN;
        }

        public string sns = "";
        public string mns = "";

        /// <summary>
        /// Five derivative settings are kept for the PCA step, allocated up front rather than
        /// loaded as null.
        /// </summary>
        public int[] pcader = new int[5];
        public float[]
            pcamean = new float[4200],
            pcasd = new float[4200],
            pcamscmean = new float[4200];

        public float[] filestd = new float[4200],
            filestdb = new float[4200],
            filestdc = new float[4200];

        public string woutput = "";

        /// <summary>Text of the last error of a check or prediction.</summary>
        public string errormessage = "";
        public string errormessage2 = "";
        /// <summary>Folder of the detailed LOCAL output workbook.</summary>
        public string logdir = "";

        private void worker41_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            
        }

        private void worker41_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // This handler is called when the prediction worker finishes, whether it succeeded,
            // failed or was cancelled.
            System.Console.Out.WriteLine("LOCAL prediction thread stopped");

            // A failure in the background prediction is shown to the user, and running is reset
            // to false on that path as well.
            if (e.Error != null)
            {
                running = false;
                System.Windows.MessageBox.Show(e.Error.Message);
                return;
            }

            // A run that completed without an error clears the running flag here.
            running = false;
        }
    }
}
