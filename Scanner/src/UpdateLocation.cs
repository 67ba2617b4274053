using System;
using System.Collections.Generic;
using System.IO;
using Renci.SshNet;

namespace Scanner
{
    /// <summary>
    /// The update/backup location of the settings (sURL): a folder, or an SFTP server when it is written
    /// "sftp://host[:port]/folder" (user sURLUser, password sURLPassword or the private key file sURLKeyFile).
    /// </summary>
    class UpdateLocation
    {
        public string url, user, password, keyfile;
        public int port = 22;

        public bool IsSftp { get { return url.StartsWith("sftp://", StringComparison.OrdinalIgnoreCase); } }

        SftpClient Connect(out string folder)
        {
            Uri u = new Uri(url);
            folder = Uri.UnescapeDataString(u.AbsolutePath);
            int p = u.Port > 0 ? u.Port : port;
            SftpClient client;
            if (!string.IsNullOrEmpty(keyfile) && File.Exists(keyfile))
                client = string.IsNullOrEmpty(password) ? new SftpClient(u.Host, p, user, new PrivateKeyFile(keyfile))
                    : new SftpClient(u.Host, p, user, new PrivateKeyFile(keyfile, password));
            else client = new SftpClient(u.Host, p, user, password);
            client.Connect();
            return client;
        }

        /// <summary>Copies the files of the location ending in pattern (".export") into folder; returns their local paths.</summary>
        public List<string> Fetch(string pattern, string folder)
        {
            List<string> got = new List<string>();
            if (IsSftp)
            {
                using (SftpClient client = Connect(out string remote))
                {
                    foreach (var f in client.ListDirectory(remote))
                    {
                        if (!f.IsRegularFile || !f.Name.EndsWith(pattern, StringComparison.OrdinalIgnoreCase)) continue;
                        string local = Path.Combine(folder, f.Name);
                        using (FileStream fs = File.Create(local)) client.DownloadFile(f.FullName, fs);
                        got.Add(local);
                    }
                }
            }
            else
            {
                foreach (string f in Directory.GetFiles(url, "*" + pattern))
                {
                    string local = Path.Combine(folder, Path.GetFileName(f));
                    File.Copy(f, local, true);
                    got.Add(local);
                }
            }
            return got;
        }

        /// <summary>Puts the local file into the location under the given name.</summary>
        public void Put(string file, string name)
        {
            if (IsSftp)
            {
                using (SftpClient client = Connect(out string remote))
                using (FileStream fs = File.OpenRead(file))
                    client.UploadFile(fs, remote.TrimEnd('/') + "/" + name, true);
            }
            else File.Copy(file, Path.Combine(url, name), true);
        }
    }
}
