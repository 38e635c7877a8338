/*
 * Drives SetupForm through its download, hash check, install and start paths on one shared Windows
 * Forms message loop, reading and setting its private members by reflection. Each test gets its
 * own temporary root, which the constructor makes the data folder and working folder and Dispose
 * removes. SPECTRA_SETUP_URL aims the download at a free loopback port, where Serve answers with a
 * scripted HttpListener or nothing listens at all. RunForm shows the form through OnUi and runs a
 * script once Shown has fired, and Until polls conditions without blocking the loop. The tests run
 * one at a time, since the loop, the working folder and the environment variables are
 * process-wide.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// Windows Forms under Mono wants one message loop at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class SetupFormTests : IDisposable
{
    private readonly string _root;
    private readonly string _setupFolder;
    private readonly string _oldDirectory;

    public SetupFormTests()
    {
        // Mono takes LocalApplicationData from XDG_DATA_HOME and ProgramFiles is empty, so the
        // setup folder and the install folder Spectra/ both land in this test's own folder.
        _root = Path.Combine(Path.GetTempPath(), "spectra-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(_root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_root, "data"));
        // XDG_DATA_HOME must already be set here, or _setupFolder would resolve outside this
        // test's root.
        _setupFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Spectra", "Setup");
        _oldDirectory = Environment.CurrentDirectory;
        // With ProgramFiles empty, the install folder is the relative path Spectra, so the tests
        // expect it under _root once _root is the working folder.
        Environment.CurrentDirectory = _root;
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = _oldDirectory;
        // Cleared so that a later test cannot download from this test's stale port.
        Environment.SetEnvironmentVariable("SPECTRA_SETUP_URL", null);
        Directory.Delete(_root, true);
    }

    [Fact]
    public void DialogSpeaksTheUserLanguage()
    {
        OnUi(delegate
        {
            // Each row holds a culture name, then the expected status text and button text.
            foreach (string[] expected in new string[][]
            {
                new string[] { "it-IT", "Preparazione…", "Installa" },
                new string[] { "en-US", "Preparing…", "Install" }
            })
            {
                // Set on the loop thread before construction, since the form's texts are checked
                // straight after it is built.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(expected[0]);
                using (SetupForm form = new SetupForm())
                {
                    Assert.Equal("Spectra", form.Text);
                    Assert.Equal(expected[1], Field<Label>(form, "_status").Text);
                    Assert.Equal(expected[2], Field<Button>(form, "_button").Text);
                    // The form is never shown here, so no preparation runs and the button stays
                    // disabled.
                    Assert.False(Field<Button>(form, "_button").Enabled);
                }
            }
            return Task.FromResult(0);
        });
    }

    [Fact]
    public void HttpErrorOffersRetryAndRetryDeletesAFileThatIsNotTheSetup()
    {
        int requests = 0;
        using (HttpListener server = Serve(delegate (HttpListenerResponse response)
        {
            // Interlocked because the counter is written on the listener's task and read by the
            // test thread.
            if (Interlocked.Increment(ref requests) == 1)
            {
                response.StatusCode = 404;
            }
            else
            {
                // Any body that is not the real setup fails the hash check on Retry.
                byte[] body = Encoding.ASCII.GetBytes("not the setup");
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            }
            response.Close();
        }))
        {
            RunForm(async delegate (SetupForm form)
            {
                Button button = Field<Button>(form, "_button");
                // An enabled button marks the end of an attempt, whether it succeeded or failed.
                await Until(() => button.Enabled);
                Assert.Contains("404", Field<Label>(form, "_status").Text);
                Assert.Equal("Retry", button.Text);
                Assert.False(File.Exists(Path.Combine(_setupFolder, Program.SetupFileName)));

                button.PerformClick();
                await Until(() => button.Enabled);
                Assert.Equal("The downloaded file is not the expected setup: deleted, not started.", Field<Label>(form, "_status").Text);
                Assert.Equal("Retry", button.Text);
            });
        }
        // One request from the form's own preparation and one from Retry.
        Assert.Equal(2, requests);
        // The wildcard also catches any leftover file whose name starts with the setup's name.
        Assert.Empty(Directory.GetFiles(_setupFolder, Program.SetupFileName + "*"));
    }

    [Fact]
    public void DownloadWithoutLengthRunsTheMarqueeAndStillChecksTheHash()
    {
        // Holds the rest of the body back, so the download is still running while the marquee is
        // checked.
        ManualResetEvent marqueeSeen = new ManualResetEvent(false);
        using (HttpListener server = Serve(delegate (HttpListenerResponse response)
        {
            // The first chunk reaches the form before the test has seen the marquee; the rest
            // follows after.
            response.SendChunked = true;
            response.OutputStream.Write(new byte[] { 1, 2, 3 }, 0, 3);
            response.OutputStream.Flush();
            // Bounded so that a failing test cannot hold the listener forever.
            marqueeSeen.WaitOne(TimeSpan.FromSeconds(30));
            response.OutputStream.Write(new byte[] { 4, 5, 6 }, 0, 3);
            response.Close();
        }))
        {
            RunForm(async delegate (SetupForm form)
            {
                ProgressBar bar = Field<ProgressBar>(form, "_bar");
                // A chunked response sends no Content-Length, so the form cannot show a
                // percentage.
                await Until(() => bar.Style == ProgressBarStyle.Marquee);
                marqueeSeen.Set();
                await Until(() => Field<Button>(form, "_button").Enabled);
                Assert.Equal("The downloaded file is not the expected setup: deleted, not started.", Field<Label>(form, "_status").Text);
            });
        }
    }

    [Fact]
    public void SilentInstallThenStartSpectra()
    {
        RunBehindTheHashCheck(async delegate (SetupForm form)
        {
            Button button = Field<Button>(form, "_button");
            Assert.Equal("Spectra is installed.", Field<Label>(form, "_status").Text);
            // The bar ends at its maximum once the install has succeeded.
            Assert.Equal(100, Field<ProgressBar>(form, "_bar").Value);
            Assert.Equal("Start Spectra", button.Text);
            Assert.True(button.Enabled);
            Assert.Single(File.ReadAllLines(Path.Combine(_setupFolder, "install.log")),
                line => line.Contains("Installing the file: " + Path.Combine("Spectra", "Spectra.exe")));

            button.PerformClick();
            // The form hides once it has started Spectra.
            await Until(() => !form.Visible);
        });
        string started = Path.Combine(_root, "Spectra", "started.log");
        // The started process writes its log on its own schedule, so this waits up to 30 seconds
        // for it.
        SpinWait.SpinUntil(() => File.Exists(started), TimeSpan.FromSeconds(30));
        Assert.True(File.Exists(started));
    }

    [Fact]
    public void FailedInstallReportsItsCodeAndLog()
    {
        // A file stands where the installer must make its folder.
        File.WriteAllText(Path.Combine(_root, "Spectra"), string.Empty);
        RunBehindTheHashCheck(delegate (SetupForm form)
        {
            Assert.Equal("The installation failed (code 4). Log: " + Path.Combine(_setupFolder, "install.log"), Field<Label>(form, "_status").Text);
            Assert.Equal("Retry", Field<Button>(form, "_button").Text);
            return Task.FromResult(0);
        });
    }

    // No stand-in can match ExpectedSha256, so once the form's own preparation has failed, the
    // test hands it the installer stand-in as the downloaded setup and runs the install.
    private void RunBehindTheHashCheck(Func<SetupForm, Task> then)
    {
        // Nothing listens on this port, so the form's download fails quickly and offers Retry.
        PointAtLoopback();
        RunForm(async delegate (SetupForm form)
        {
            await Until(() => Field<Button>(form, "_button").Text == "Retry");
            string standIn = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Program.SetupFileName);
            typeof(SetupForm).GetField("_setupPath", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, standIn);
            // Calling InstallAsync directly skips the download and hash check, and awaiting it
            // lets the script see the final state.
            await (Task)typeof(SetupForm).GetMethod("InstallAsync", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
            await then(form);
        });
    }

    // Mono's Windows Forms serves the first thread that runs a message loop only, so all tests
    // share one loop, started once.
    private static readonly SynchronizationContext Ui = StartUi();

    private static SynchronizationContext StartUi()
    {
        SynchronizationContext context = null;
        ManualResetEvent ready = new ManualResetEvent(false);
        Thread thread = new Thread(delegate ()
        {
            // Created on the loop thread itself, so that posted work runs there.
            context = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            // Signals only after the context is set, so Ui is never null once StartUi returns.
            ready.Set();
            Application.Run();
        });
        // A background thread lets the test process exit while Application.Run never returns.
        thread.IsBackground = true;
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.WaitOne();
        return context;
    }

    private static void OnUi(Func<Task> work)
    {
        TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
        // The work runs on the loop, and done carries its result or exception back to the blocked
        // test thread.
        Ui.Post(async delegate
        {
            try
            {
                await work();
                done.SetResult(true);
            }
            catch (Exception ex)
            {
                done.SetException(ex);
            }
        }, null);
        // Blocks only the test thread. An exception from the work surfaces here through Wait.
        Assert.True(done.Task.Wait(TimeSpan.FromSeconds(90)), "the work on the message loop did not end");
    }

    // Shows the form, English, as Program.Main does, and runs the script once the form's own
    // Shown handler has started the preparation.
    private static void RunForm(Func<SetupForm, Task> script)
    {
        OnUi(async delegate
        {
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
            SetupForm form = new SetupForm();
            TaskCompletionSource<bool> shown = new TaskCompletionSource<bool>();
            // Subscribed before Show, so the Shown event cannot be missed.
            form.Shown += delegate { shown.SetResult(true); };
            form.Show();
            await shown.Task;
            try
            {
                await script(form);
            }
            finally
            {
                // The script may already have closed the form, as Start Spectra does.
                if (!form.IsDisposed)
                {
                    form.Close();
                }
            }
        });
    }

    private static async Task Until(Func<bool> condition)
    {
        DateTime deadline = DateTime.Now.AddSeconds(30);
        while (!condition())
        {
            // The failed assertion throws and ends the script after 30 seconds.
            Assert.True(DateTime.Now < deadline, "timed out");
            // The delay resumes on the loop, which keeps handling the form's events between
            // checks.
            await Task.Delay(50);
        }
    }

    private HttpListener Serve(Action<HttpListenerResponse> answer)
    {
        int port = PointAtLoopback();
        HttpListener server = new HttpListener();
        server.Prefixes.Add("http://127.0.0.1:" + port + "/");
        server.Start();
        Task.Run(delegate ()
        {
            while (server.IsListening)
            {
                try
                {
                    // GetContext blocks for the next request, so requests are answered one at a
                    // time, in order.
                    answer(server.GetContext().Response);
                }
                catch (Exception)
                {
                    // The listener was stopped while the test ended.
                }
            }
        });
        // Disposing the listener stops it. GetContext then throws, the exception is swallowed, and
        // the loop ends.
        return server;
    }

    // Points the download at a free loopback port, where nothing listens unless the test serves.
    private static int PointAtLoopback()
    {
        // Port 0 asks the system for a free port, which is released at once for the test's
        // listener or for no one.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable("SPECTRA_SETUP_URL", "http://127.0.0.1:" + port + "/" + Program.SetupFileName);
        return port;
    }

    private static T Field<T>(SetupForm form, string name)
    {
        // GetField returns null for a wrong name, so a renamed field surfaces here as a
        // NullReferenceException.
        return (T)typeof(SetupForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }
}
