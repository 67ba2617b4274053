using System;
using System.IO;
using System.Text;

namespace Alligator
{
    public partial class Spectra
    {
        /// <summary>
        /// Reads every spectrum of an ISI file, in the layout writeISI writes ("NIR1", ns, nw, sw, ew, then per spectrum
        /// sample name, sample id, second id, product code, day, month, year, date, nw points), into l_spect with the
        /// names, ids, product codes and dates. 0 on success, -1 when missing, -2 when not an ISI file or cut short.
        /// </summary>
        public int readISI(string path)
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
                    spect = new float[nw];
                    l_spect = new float[ns, nw];
                    l_lab = new float[ns, 0];           // the file holds no lab values
                    const_name = new string[0];
                    l_samplename = new string[ns];
                    l_sampleid = new string[ns];
                    ll_dates = new int[ns];
                    l_pcode = new int[ns];
                    l_delete = new int[ns];
                    for (int s = 0; s < ns; s++)
                    {
                        l_samplename[s] = r.ReadString();
                        l_sampleid[s] = r.ReadString();
                        r.ReadString();
                        l_pcode[s] = r.ReadInt32();
                        r.ReadInt32(); r.ReadInt32(); r.ReadInt32();
                        ll_dates[s] = (int)r.ReadInt64();
                        for (int j = 0; j < nw; j++) l_spect[s, j] = r.ReadSingle();
                    }
                }
                return 0;
            }
            catch (Exception)
            {
                return -2;
            }
        }
    }
}
