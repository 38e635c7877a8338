/*
 * Downloads an installer, checks its SHA-256 against a fixed value, runs it silently and reports
 * progress in a small bilingual window. When the window is shown, PrepareAsync calls
 * DownloadAsync, then HashMatches, then InstallAsync. While the installer runs, a timer reads its
 * log file to show how many files have been copied. Any failure goes to Fail, which clears
 * _setupPath, so the button then acts as Retry and downloads again. After a successful install,
 * the same button starts the installed program.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

internal static class Program
{
    internal const string SetupUrl = "https://downloads.example/spectra/downloads/Spectra-Setup-0.1.61.exe";
    internal const string SetupFileName = "Spectra-Setup-0.1.61.exe";
    /// <summary>
    /// HashMatches compares this case-insensitively against the digest written as 64 hex characters
    /// with no separators.
    /// </summary>
    internal const string ExpectedSha256 = "3AE0520985C781E4892629AF62483C3B6037CFDA030EA19CB28AC5F15DCA8F5B";

    [STAThread]
    private static void Main()
    {
        // This is set before the form exists, so every download made later negotiates TLS 1.2.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new SetupForm());
    }
}

internal sealed class SetupForm : Form
{
    private readonly bool _italian;
    private readonly string _folder;
    private readonly string _log;
    private readonly Label _title;
    private readonly Label _status;
    private readonly ProgressBar _bar;
    private readonly Button _button;
    private readonly System.Windows.Forms.Timer _poll;
    private string _setupPath;

    public SetupForm()
    {
        // Matches "it", "it-IT", "it-CH" and any other name starting with "it". Every other
        // culture gets the English texts from Text_.
        _italian = CultureInfo.CurrentUICulture.Name.StartsWith("it", StringComparison.OrdinalIgnoreCase);
        _folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Spectra", "Setup");
        _log = Path.Combine(_folder, "install.log");

        Text = "Spectra";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new System.Drawing.Size(440, 170);
        Font = new System.Drawing.Font("Segoe UI", 9F);

        _title = new Label
        {
            Left = 20,
            Top = 18,
            Width = 400,
            Height = 24,
            Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Bold),
            Text = "Spectra"
        };
        _status = new Label
        {
            Left = 20,
            Top = 50,
            Width = 400,
            Height = 40,
            Text = Text_("Preparazione…", "Preparing…")
        };
        _bar = new ProgressBar
        {
            Left = 20,
            Top = 96,
            Width = 400,
            Height = 14,
            Style = ProgressBarStyle.Continuous
        };
        _button = new Button
        {
            Left = 300,
            Top = 124,
            Width = 120,
            Height = 30,
            Enabled = false,
            Text = Text_("Installa", "Install")
        };
        // The button is disabled until PrepareAsync either succeeds or calls Fail.
        _button.Click += delegate { OnButtonClick(); };

        Controls.Add(_title);
        Controls.Add(_status);
        Controls.Add(_bar);
        Controls.Add(_button);

        // This is a WinForms timer, so Tick runs on the UI thread and ReadProgress can set labels
        // directly. Only InstallAsync and Fail start or stop it.
        _poll = new System.Windows.Forms.Timer();
        _poll.Interval = 400;
        _poll.Tick += delegate { ReadProgress(); };

        // Preparation begins only once the window is visible, so the first status texts are seen.
        // PrepareAsync catches its own exceptions.
        Shown += async delegate { await PrepareAsync(); };
    }

    private string Text_(string italian, string english)
    {
        return _italian ? italian : english;
    }

    private async Task PrepareAsync()
    {
        try
        {
            _status.Text = Text_("Download in corso…", "Downloading…");
            _setupPath = await DownloadAsync();
            // On a mismatch the file is removed and _setupPath is cleared before throwing, so a
            // retry downloads again instead of running the rejected file.
            if (!HashMatches(_setupPath))
            {
                File.Delete(_setupPath);
                _setupPath = null;
                throw new InvalidDataException(Text_(
                    "Il file scaricato non è il setup atteso: eliminato, non avviato.",
                    "The downloaded file is not the expected setup: deleted, not started."));
            }
            _status.Text = Text_("Pronto. L'installazione parte ora.", "Ready. The installation starts now.");
            await InstallAsync();
        }
        catch (Exception ex)
        {
            Fail(ex.Message);
        }
    }

    /// <summary>
    /// Two roles, chosen by _setupPath: null means Retry (Fail clears it), non-null means the
    /// install succeeded. Disabling first stops a second click from starting a parallel run.
    /// </summary>
    private async void OnButtonClick()
    {
        _button.Enabled = false;
        if (_setupPath == null)
        {
            await PrepareAsync();
            return;
        }
        string app = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Spectra", "Spectra.exe");
        // If the program is not at that path, the window just closes without starting anything.
        if (File.Exists(app))
        {
            ProcessStartInfo info = new ProcessStartInfo(app);
            info.UseShellExecute = true;
            Process.Start(info);
        }
        Close();
    }

    private static bool HashMatches(string path)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream read = File.OpenRead(path))
        {
            // BitConverter yields uppercase pairs joined by dashes ("3A-E0-…"). Removing the
            // dashes gives the 64-character form of the constant.
            string actual = BitConverter.ToString(sha.ComputeHash(read)).Replace("-", string.Empty);
            return string.Equals(actual, Program.ExpectedSha256, StringComparison.OrdinalIgnoreCase);
        }
    }

    private async Task<string> DownloadAsync()
    {
        Directory.CreateDirectory(_folder);
        string target = Path.Combine(_folder, Program.SetupFileName);
        // Data goes to the .part file and is renamed only after the stream ends, so an interrupted
        // download never leaves a file under the final name.
        string partial = target + ".part";
        using (HttpClient client = new HttpClient())
        {
            client.Timeout = TimeSpan.FromMinutes(15);
            // ResponseHeadersRead returns once headers arrive, so the body streams and progress
            // can update. The SPECTRA_SETUP_URL environment variable replaces the built-in URL,
            // but the hash check still applies to whatever arrives.
            using (HttpResponseMessage response = await client.GetAsync(
                Environment.GetEnvironmentVariable("SPECTRA_SETUP_URL") ?? Program.SetupUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                // Without a Content-Length the total is 0, the bar switches to marquee and its
                // value is never set.
                long total = response.Content.Headers.ContentLength ?? 0;
                _bar.Style = total > 0 ? ProgressBarStyle.Continuous : ProgressBarStyle.Marquee;
                using (Stream content = await response.Content.ReadAsStreamAsync())
                using (FileStream file = new FileStream(
                    partial, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
                {
                    byte[] buffer = new byte[65536];
                    long done = 0;
                    int read;
                    while ((read = await content.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await file.WriteAsync(buffer, 0, read);
                        done += read;
                        if (total > 0)
                        {
                            // Example: 30,000,000 of 60,000,000 bytes gives 50. The product is
                            // computed as a long, and the cap at 100 covers a body longer than the
                            // declared length.
                            _bar.Value = (int)Math.Min(100, done * 100 / total);
                        }
                    }
                }
            }
        }
        // File.Move throws if the destination exists, so a file from an earlier run is deleted
        // first.
        if (File.Exists(target))
        {
            File.Delete(target);
        }
        File.Move(partial, target);
        return target;
    }

    private async Task InstallAsync()
    {
        Directory.CreateDirectory(_folder);
        // The old log is removed so ReadProgress counts only lines written by this run.
        if (File.Exists(_log))
        {
            File.Delete(_log);
        }
        // The log path is quoted so a profile folder containing spaces stays one argument.
        string arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP- /LOG=\"" + _log + "\"";
        _bar.Style = ProgressBarStyle.Marquee;
        _poll.Start();
        int code;
        // With UseShellExecute false the executable is started directly with these arguments.
        using (Process process = Process.Start(new ProcessStartInfo(_setupPath, arguments) { UseShellExecute = false }))
        {
            if (process == null)
            {
                throw new InvalidOperationException(Text_("Il setup non è partito.", "The setup did not start."));
            }
            // The blocking wait runs on the thread pool to keep the window responsive. The await
            // resumes on the UI thread, so the control updates below are made there.
            await Task.Run(new Action(process.WaitForExit));
            code = process.ExitCode;
        }
        _poll.Stop();
        // One last read after the timer stops shows the final count before the result text
        // replaces it.
        ReadProgress();
        if (code == 0)
        {
            _bar.Style = ProgressBarStyle.Continuous;
            _bar.Value = 100;
            _status.Text = Text_("Spectra è installato.", "Spectra is installed.");
            _button.Text = Text_("Avvia Spectra", "Start Spectra");
            _button.Enabled = true;
        }
        else
        {
            Fail(string.Format(Text_(
                "L'installazione non è riuscita (codice {0}). Log: {1}",
                "The installation failed (code {0}). Log: {1}"), code, _log));
        }
    }

    /// <summary>
    /// Rereads the whole log on each call and counts lines containing the marker text.
    /// FileShare.ReadWrite lets it open the log while the installer still holds it for writing. An
    /// IOException just skips this tick, and the next tick tries again.
    /// </summary>
    private void ReadProgress()
    {
        try
        {
            if (!File.Exists(_log))
            {
                return;
            }
            using (FileStream stream = new FileStream(
                _log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream))
            {
                int seen = 0;
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.IndexOf("Installing the file", StringComparison.Ordinal) >= 0)
                    {
                        seen++;
                    }
                }
                _status.Text = string.Format(Text_("Installazione in corso… file copiati: {0}", "Installing… files copied: {0}"), seen);
            }
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// Stopping the timer keeps a pending tick from overwriting the error message. Clearing
    /// _setupPath makes the next click run PrepareAsync from the start.
    /// </summary>
    private void Fail(string message)
    {
        _poll.Stop();
        _bar.Style = ProgressBarStyle.Continuous;
        _bar.Value = 0;
        _status.Text = message;
        _button.Text = Text_("Riprova", "Retry");
        _button.Enabled = true;
        _setupPath = null;
    }
}
