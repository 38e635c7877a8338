// Stand-in for the installed application Spectra.exe, which cannot be had here: it only records
// that it was started, so that a run can see the "Start Spectra" button did its work.
using System;
using System.IO;

internal static class Program
{
    private static void Main()
    {
        // started.log lies beside the exe, in the install folder, whatever the working folder is.
        string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "started.log");
        File.AppendAllText(log, "Spectra started " + DateTime.Now.ToString("s") + Environment.NewLine);
    }
}
