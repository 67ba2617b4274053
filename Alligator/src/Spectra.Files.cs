using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Alligator
{
    /// <summary>
    /// The spectrum files the window writes. Each writes the current spectrum (spect, nw points from sw to ew).
    ///   .nir (ISI)  little-endian binary: "NIR1", int32 ns, int32 nw, float sw, float ew, then ns records of
    ///               string samplename (12 characters at most), string sampleid, string sampleid2 (BinaryWriter
    ///               strings), int32 pc, int32 day, month, year, int64 date (seconds since 1970, UTC), nw float32.
    ///   .spc        Galactic SPC (new format 0x4B): one evenly spaced float32 subfile, x in nm, y absorbance,
    ///               fileinfo in the log block.
    ///   .csv        one header line "Sample name;Sample ID;&lt;wavelengths&gt;", then one line per spectrum (invariant numbers).
    ///   .mat        MATLAB level 4: matrices samplename, sampleid (text), wavelength and spectrum (1 x nw, double).
    /// </summary>
    public partial class Spectra
    {
        private const string NirMagic = "NIR1";

        private float Wavelength(int i) => nw > 1 ? sw + (ew - sw) * i / (nw - 1) : sw;

        /// <summary>Reads ns, nw, sw and ew of an ISI file. 0 on success, -1 when missing, -2 when not an ISI file.</summary>
        public int readISIhead(string path)
        {
            try
            {
                if (!File.Exists(path)) return -1;
                using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
                {
                    if (Encoding.ASCII.GetString(r.ReadBytes(4)) != NirMagic) return -2;
                    ns = r.ReadInt32();
                    nw = r.ReadInt32();
                    sw = r.ReadSingle();
                    ew = r.ReadSingle();
                }
                return 0;
            }
            catch (Exception)
            {
                return -2;
            }
        }

        private void WriteNirRecord(BinaryWriter w)
        {
            w.Write(samplename.Length > 12 ? samplename.Substring(0, 12) : samplename);
            w.Write(sampleid ?? "");
            w.Write(sampleid2 ?? "");
            w.Write(pc);
            w.Write(dates[0]);
            w.Write(dates[1]);
            w.Write(dates[2]);
            w.Write(date);
            for (int i = 0; i < nw; i++) w.Write(spect[i]);
        }

        /// <summary>
        /// Appends the spectrum to an ISI file (created when missing). 0 on success; the file's point count when it
        /// holds spectra of another length (nothing written); -1 when it can't be written or is not an ISI file.
        /// </summary>
        public int writeISI(string path)
        {
            try
            {
                if (!File.Exists(path)) return writeISIatonce(path);
                Spectra head = new Spectra();
                if (head.readISIhead(path) < 0) return -1;
                if (head.nw != nw) return head.nw;
                using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.ReadWrite))
                using (BinaryWriter w = new BinaryWriter(f))
                {
                    f.Seek(0, SeekOrigin.End);
                    WriteNirRecord(w);
                    f.Seek(4, SeekOrigin.Begin);
                    w.Write(head.ns + 1);
                }
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>Writes an ISI file holding this one spectrum, replacing the file. 0 on success, -1 on failure.</summary>
        public int writeISIatonce(string path)
        {
            try
            {
                using (BinaryWriter w = new BinaryWriter(File.Create(path)))
                {
                    w.Write(Encoding.ASCII.GetBytes(NirMagic));
                    w.Write(1);
                    w.Write(nw);
                    w.Write(sw);
                    w.Write(ew);
                    WriteNirRecord(w);
                }
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        private static void Chars(BinaryWriter w, string s, int n)
        {
            byte[] b = new byte[n];
            byte[] t = Encoding.ASCII.GetBytes(s ?? "");
            Array.Copy(t, b, Math.Min(t.Length, n - 1));
            w.Write(b);
        }

        /// <summary>Writes a new SPC file. 0 on success, -1 when the file exists, -2 when it can't be written.</summary>
        public int writeSPC(string path)
        {
            if (File.Exists(path)) return -1;
            try
            {
                DateTime d = date > 0 ? new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(date).ToLocalTime() : DateTime.Now;
                byte[] log = Encoding.ASCII.GetBytes(fileinfo ?? "");
                using (BinaryWriter w = new BinaryWriter(File.Create(path)))
                {
                    w.Write((byte)0);       // ftflgs: one y, evenly spaced x
                    w.Write((byte)0x4B);    // fversn: new format, little-endian
                    w.Write((byte)5);       // fexper: NIR
                    w.Write((byte)0x80);    // fexp: y as float32
                    w.Write(nw);            // fnpts
                    w.Write((double)sw);    // ffirst
                    w.Write((double)Wavelength(nw - 1)); // flast
                    w.Write(1);             // fnsub
                    w.Write((byte)3);       // fxtype: nanometers
                    w.Write((byte)2);       // fytype: absorbance
                    w.Write((byte)0);       // fztype
                    w.Write((byte)0);       // fpost
                    w.Write(d.Minute | d.Hour << 6 | d.Day << 11 | d.Month << 16 | d.Year << 20); // fdate
                    Chars(w, "", 9);        // fres
                    Chars(w, sn, 9);        // fsource
                    w.Write((short)0);      // fpeakpt
                    w.Write(new byte[32]);  // fspare
                    Chars(w, samplename, 130); // fcmnt
                    Chars(w, "", 30);       // fcatxt
                    w.Write(512 + 32 + 4 * nw); // flogoff
                    w.Write(0);             // fmods
                    w.Write((byte)0);       // fprocs
                    w.Write((byte)0);       // flevel
                    w.Write((short)0);      // fsampin
                    w.Write(0f);            // ffactor
                    Chars(w, "", 48);       // fmethod
                    w.Write(0f);            // fzinc
                    w.Write(0);             // fwplanes
                    w.Write(0f);            // fwinc
                    w.Write((byte)0);       // fwtype
                    w.Write(new byte[187]); // freserv
                    // subfile header
                    w.Write((byte)0); w.Write((byte)0x80); w.Write((short)0);
                    w.Write(0f); w.Write(0f); w.Write(0f); w.Write(0); w.Write(0); w.Write(0f); w.Write(new byte[4]);
                    for (int i = 0; i < nw; i++) w.Write(spect[i]);
                    // log block: 64-byte header, then the text
                    w.Write(64 + log.Length);                       // logsizd
                    w.Write((64 + log.Length + 4095) / 4096 * 4096); // logsizm
                    w.Write(64);                                    // logtxto
                    w.Write(0); w.Write(0);                         // logbins, logdsks
                    w.Write(new byte[44]);
                    w.Write(log);
                }
                return 0;
            }
            catch (Exception)
            {
                return -2;
            }
        }

        /// <summary>
        /// Appends the spectrum as one line to a CSV file (header written when the file is new). 0 on success, -1 when
        /// the file holds another wavelength axis, -2 when it can't be written.
        /// </summary>
        public int writeCSV(string path, string samplename, string sampleid)
        {
            try
            {
                StringBuilder head = new StringBuilder("Sample name;Sample ID");
                for (int i = 0; i < nw; i++) head.Append(';').Append(Wavelength(i).ToString(CultureInfo.InvariantCulture));
                if (File.Exists(path) && new FileInfo(path).Length > 0)
                {
                    using (StreamReader r = new StreamReader(path))
                        if (r.ReadLine() != head.ToString()) return -1;
                }
                else File.WriteAllText(path, head + "\r\n");
                StringBuilder line = new StringBuilder();
                line.Append((samplename ?? "").Replace(";", ",")).Append(';').Append((sampleid ?? "").Replace("\r\n", " ").Replace(";", ","));
                for (int i = 0; i < nw; i++) line.Append(';').Append(spect[i].ToString(CultureInfo.InvariantCulture));
                File.AppendAllText(path, line + "\r\n");
                return 0;
            }
            catch (Exception)
            {
                return -2;
            }
        }

        private static void MatVariable(BinaryWriter w, string name, int type, double[] values)
        {
            byte[] n = Encoding.ASCII.GetBytes(name + "\0");
            w.Write(type);          // 0 numeric, 1 text; little-endian doubles
            w.Write(1);             // mrows
            w.Write(values.Length); // ncols
            w.Write(0);             // imagf
            w.Write(n.Length);      // namlen
            w.Write(n);
            foreach (double v in values) w.Write(v);
        }

        /// <summary>Writes the spectrum as a MATLAB level 4 file, replacing the file. 0 on success, -1 on failure.</summary>
        public int writeMAT(string path)
        {
            try
            {
                double[] x = new double[nw], y = new double[nw];
                for (int i = 0; i < nw; i++) { x[i] = Wavelength(i); y[i] = spect[i]; }
                using (BinaryWriter w = new BinaryWriter(File.Create(path)))
                {
                    MatVariable(w, "samplename", 1, Array.ConvertAll((samplename ?? "").ToCharArray(), c => (double)c));
                    MatVariable(w, "sampleid", 1, Array.ConvertAll((sampleid ?? "").ToCharArray(), c => (double)c));
                    MatVariable(w, "wavelength", 0, x);
                    MatVariable(w, "spectrum", 0, y);
                }
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }
}
