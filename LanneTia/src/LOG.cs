// The driver's log, written from its calls: each entry is one line appended to a file in the
// current folder (its name is not in the files).
using System;
using System.IO;

namespace LanneTia
{
  internal static class LOG
  {
    internal static string fileName = "LanneTia.log";
    static readonly object gate = new object();

    internal static void LogEntry(string entry)
    {
      lock (LOG.gate)
        File.AppendAllText(LOG.fileName, entry + Environment.NewLine);
    }
  }
}
