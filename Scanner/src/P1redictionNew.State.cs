/*
 * Holds the state of a prediction object as public fields. These include arrays grouped by
 * equation, preprocessing, outlier limits, Accord models and per-sample results, and most of them
 * start null. Two nested structs bundle cross-validation groups and H values as jagged arrays. A
 * background worker's completion handler logs that the prediction thread stopped and resets the
 * running flag, showing the error message first if the work failed. The empty constructor leaves
 * every field at its declared initial value.
 */
using Accord.MachineLearning.VectorMachines;
using Accord.Neuro;
using Alligator;
using Alligator.Properties;
using Microsoft.CSharp.RuntimeBinder;
using MQTTnet;
using MQTTnet.Client;
using MQTTnet.Protocol;
using Newtonsoft.Json;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;
using RDotNet;
using Scanner.devices.FTIR;
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Dynamic;
using System.Printing;
using System.Security.Cryptography;
using System.Windows;

namespace Scanner
{
    public partial class P1redictionNew
    {
        public bool GCflag = false;

        /// <summary>
        /// A value type: copying a CVGroups copies only the array references, so both copies share
        /// the same inputs, outputs and position arrays.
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
        /// In default(HValues) every member is null, so each array must be assigned before it is
        /// read.
        /// </summary>
        public struct HValues
        {
            public double[] gH;
            public double[][] gHs;

            public double[][] nH;
            public double[][] nHs;
            public int[][] nN;
        }




        /// <summary>
        /// These arrays stay null until assigned, and reading an element before then throws
        /// NullReferenceException.
        /// </summary>
        public int[] nw = null;
        public float[]
            sw = null,
            ew = null,
            wi = null;
        public int nc = 0;

        /// <summary>
        /// nwp starts at 100 while swp, ewp and wip start at zero.
        /// </summary>
        public int nwp = 100;
        public float swp = 0,
            ewp = 0,
            wip = 0;
        public string snp = "";
        public string mnp = "";

        public int nws = 0;
        public float sws = 0,
            ews = 0,
            wis = 0;
        public string sns = "";
        public string mns = "";

        public string fileid = "";


        public string modelName = "";



        public string[] sn = null;
        public string[] mn = null;

        public string[] nameeqa = null;
        public string[] eqaformular = null;
        public string[] unit = null;
        public int[] eqa_ns = null;
        public int[] eqa_nw = null;
        public float[]
            eqa_mean = null,
            eqa_sd = null;
        public int[] scatt = null;
        public int[] scatt2 = null;
        public int[] signal = null;
        public int[] signal2 = null;
        public string[] ScatterDesc = null;
        public string[] Derivative = null;

        public int[]
            fact = null,
            factor = null,
            StartFactor = null,
            StopFactor = null,
            FStartFactor = null,
            FStopFactor = null;

        public double[]
            TOutlier = null,
            HOutlier = null;

        public int[,] der = null;
        public float[][] mscmean = null;
        public float[][] emscmean = null;
        public int[,] der2 = null;
        public float[][] mscmean2 = null;
        public float[][] emscmean2 = null;
        private float[] emscmean1 = null;
        public float[][][] V = null;
        public char[][] oi = null;

        public int[] cvg = null;
        public bool[] nr = null;
        public float[] bias = null,
            slope = null;
        public float[][] b0 = null;
        public float[][] eqa_sec = null;
        public float[][] eqa_r2 = null;
        public float[][] eqa_secv = null;

        public float[][][] bs = null;
        public int[][] dp = null,
            dndp = null;

        public int[][] nder = null;
        public int[][] dnder = null;
        public int[][] ngap = null;
        public int[][] dngap = null;
        public int[][] nsm = null;
        public int[][] dnsm = null;

        public int     preskip = 0,
            postskip = 0;

        /// <summary>
        /// Private counterparts of the public preskip and postskip, so only this class can set
        /// them.
        /// </summary>
        private int preskip_STD = 0,
            postskip_STD = 0;
        public int preoffset = 0,
            postoffset = 0;
        public int[] rf = null;
        public bool[] std_flag = null;

        public bool PCA = false;
        public int pcascatt = 0;
        /// <summary>
        /// Allocated with five slots at construction, unlike most arrays here, which start null.
        /// </summary>
        public int[] pcader = new int[5];

        public int fullwave = 0;
        public int pcasamples = 0;
        public int pcafactor = 0;
        /// <summary>
        /// Each array has a fixed 4200 elements from construction, so valid indexes are 0 to 4199
        /// and an index of 4200 or more throws IndexOutOfRangeException.
        /// </summary>
        public float[]
            pcamean = new float[4200],
            pcasd = new float[4200],
            pcamscmean = new float[4200],
            pcaemscmean = new float[4200];

        public float  Hfactor = 0;

        public float[][] pls1mean = null;
        public char[] pcaoi = null;
        public float[][] r = null;
        public float[] Eigenvalues = null;
        public float[][][] weights = null;
        public float[][][] cscores = null;
        public string[][] calsamples = null;

        public Serie[] database = null;
        public Spectra[] l_db = null;
       
        public Serie[] rserie = null;
        public float[] rfactor = null;
        
        public int[] NoSamples = null;
        public int[] OutlierPasses = null;

        public double[]
            TOutl = null,
            HOutl = null,
            jinn = null;

        /// <summary>
        /// Same fixed 4200-element sizing as the pca arrays, allocated once per instance.
        /// </summary>
        public float[] filestd = new float[4200],
            filestdb = new float[4200],
            filestdc = new float[4200],
            stdshift = new float[4200];

        public float[] erg = null;
        public float[][][] l_erg = null;

        public float H = 0;
        public float[][][] l_H = null,
            l_nH = null;
        public string[][][] l_Neighbor = null;
        public float[][][] l_scores = null;

		/// <summary>
		/// H values default to two decimal places.
		/// </summary>
		public int HDecimals = 2;
        public bool zeroing = false;
        public bool[] logValue = null;
        public bool b_DetailedLOCALOutput = false;

        /// <summary>
        /// Empty handler, so progress reports from the worker have no visible effect.
        /// </summary>
        private void worker41_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            
        }

        /// <summary>
        /// Runs once the background work ends, whether it finished normally or threw. An exception
        /// from the work arrives in e.Error rather than being rethrown here.
        /// </summary>
        private void worker41_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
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

        /// <summary>
        /// Static, so one value is shared by every instance of the class.
        /// </summary>
        private static string epsonout = "";

        public bool SuppressHs = false;
        /// <summary>
        /// Cleared by worker41_RunWorkerCompleted on both the error path and the normal path.
        /// </summary>
        public bool running = false;
        public bool newdata = false;

        public string woutput = "";

        /// <summary>
        /// Comma by default; a public field, so callers can replace it.
        /// </summary>
        public string separator = ",";

		/// <summary>
		/// Arrays of Accord models, null until assigned; each entry holds its own trained machine
		/// or network.
		/// </summary>
		public SupportVectorMachine<Accord.Statistics.Kernels.IKernel>[] svm = null;
		public ActivationNetwork[] network = null;
        public string[] UID = null;
        public Alligator.TModel[] TModel = null;
		public float[][] range = null;
		public float[][] XMean = null;
		public float[][] XSd = null;
		public float[][] XdeMean = null;
		public double[][] Minx = null;
		public double[][] Maxx = null;
		public float[] YMin = null;
		public float[] YMax = null;

		/// <summary>
		/// Sets nothing itself. Fields keep their declared values, so the 4200-element arrays and
		/// pcader are the only arrays allocated at construction.
		/// </summary>
		public P1redictionNew()
        {
            
        }
    }

}
