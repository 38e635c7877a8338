// Stand-in for the downloaded Inno Setup installer, which cannot be had here. It takes the
// switches that SetupForm.InstallAsync passes, installs the Spectra.exe stand-in into
// <ProgramFiles>/Spectra and logs each copied file as Inno Setup does, with its exit codes.
using System;
using System.IO;

internal static class Program
{
    // Inno Setup's exit code for a fatal error during the installation itself.
    private const int FatalError = 4;

    private static int Main(string[] args)
    {
        string log = null;
        foreach (string arg in args)
        {
            // /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP- need no work here: this stand-in never
            // shows a window or restarts anything.
            if (arg.StartsWith("/LOG=", StringComparison.OrdinalIgnoreCase))
            {
                log = arg.Substring("/LOG=".Length).Trim('"');
            }
        }
        string source = AppDomain.CurrentDomain.BaseDirectory;
        string folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Spectra");
        try
        {
            Log(log, "Setup started: " + string.Join(" ", args));
            Directory.CreateDirectory(folder);
            string target = Path.Combine(folder, "Spectra.exe");
            // The line SetupForm.ReadProgress counts, written before the copy as Inno Setup does.
            Log(log, "Installing the file: " + target);
            File.Copy(Path.Combine(source, "Spectra.exe"), target, true);
            Log(log, "Installation process succeeded.");
            return 0;
        }
        catch (Exception ex)
        {
            Log(log, "Fatal exception during installation: " + ex.Message);
            return FatalError;
        }
    }

    private static void Log(string log, string line)
    {
        // Without /LOG= Inno Setup writes no log, and neither does this stand-in.
        if (log != null)
        {
            File.AppendAllText(log, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "   " + line + Environment.NewLine);
        }
    }
}
