using System.Collections.Generic;
using Alligator;
using MahApps.Metro.Controls;

namespace Scanner
{
    /// <summary>
    /// Fields of the window's history, batch and model export/import/print part.
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        string stdfilepath = "";                // folder of the dropped STD file (Batch)
        bool busy_working = false;              // a worker3 run is going on (set by Batch, cleared when it completes)
        string blattname = "";                  // name of the worksheet worker3 is working on
        int run = 0;                            // worker3 job: 0 = worksheet of a dropped .xlsx, 1 = delete marked samples from the ISI file
        Spectra isi = new Spectra();            // spectra of the file being predicted / the worksheet's samples
        float[,] l_erg;                         // [sample, constituent] predicted values of the worksheet
        float[] l_gH;                           // per sample global H of the worksheet
        List<string> ll_infilenames;            // spectra file of each sample of the EQA report
        QuestPDF.Fluent.Document docq;          // EQA report, created by DocStart when reference values exist
        ModelSet modelset;                      // model set read for printing a product
        int posprint = 0;                       // index into calModels of the product being printed
        internal string pathexport;             // folder of the .export packages (set with the other paths at start)
    }
}
