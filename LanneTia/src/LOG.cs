// The driver's log: each entry is one line appended to LanneTia.log in the current folder.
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
