/*
 * Tests the startup update check end to end. Each test writes the installed version and manifest
 * URL to UpdateChannel.txt, serves a manifest from the Channel fixture's folder, runs the private
 * Main on an STA thread by reflection, and waits for its dialog. If a dialog shows, the test reads
 * or clicks its controls through Invoke, then presses Later so Main can return. The fixture's
 * servers are shared by every test, and the constructor restores the default offer and config
 * before each one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class StartupUpdateTests : IClassFixture<Channel>
{
    /// <summary>
    /// Offer is the served manifest, a newer version then a download URL; Config is the installed
    /// version 2.0.0 then the manifest URL, both on Channel.Port.
    /// </summary>
    const string Offer = "2.1.0\nhttps://localhost:8543/setup.exe", Config = "2.0.0\nhttps://localhost:8543/m.txt";
    const string Gate = "Local\\DataPumpBridge.StartupUpdate";
    /// <summary>
    /// Passed as the parent id, so the parent stays alive for the whole test and never closes the
    /// dialog early.
    /// </summary>
    static readonly string Self = Process.GetCurrentProcess().Id.ToString();
    readonly Channel channel;

    /// <summary>
    /// xUnit builds a new instance for each test, so tests that rewrite m.txt or the config cannot
    /// leak into later ones.
    /// </summary>
    public StartupUpdateTests(Channel channel)
    {
        this.channel = channel;
        Serve("m.txt", Offer);
        Configure(Config);
    }

    // The body is written one character a byte.
    void Serve(string file, string body)
    {
        string path = Path.Combine(channel.Folder, file);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, Encoding.GetEncoding(28591).GetBytes(body));
    }

    static void Configure(string text) => File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdateChannel.txt"), text);

    // Runs Main as the program does, on an STA thread.
    static Thread Start(params string[] args)
    {
        // Main is private and static; args is wrapped in object[] so the array is passed as one
        // argument rather than spread out.
        var thread = new Thread(() => typeof(StartupUpdate).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args }));
        // Must be set before Start, and Windows Forms dialogs need an STA thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return thread;
    }

    // The dialog once it is up, or null once Main has returned without one.
    static Form Dialog(Thread main)
    {
        for (var watch = Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < 20; Thread.Sleep(100))
        {
            // A created handle is needed before Invoke can marshal calls to the dialog.
            if (Application.OpenForms.Count > 0 && Application.OpenForms[0].IsHandleCreated) return Application.OpenForms[0];
            if (!main.IsAlive) return null;
        }
        // Neither a dialog nor an exit within 20 seconds of polling every 100 ms.
        throw new TimeoutException();
    }

    /// <summary>
    /// Controls are indexed as 0 message, 1 Download, 2 Later; Invoke runs on Main's thread, which
    /// owns the form.
    /// </summary>
    static string Read(Form form, int control) => (string)form.Invoke(new Func<string>(() => form.Controls[control].Text));

    static void Click(Form form, int control) => form.Invoke(new Action(() => ((Button)form.Controls[control]).PerformClick()));

    // Runs Main, hands its dialog to the test if one comes up, then clicks Later.
    static bool Shows(Action<Form> test, params string[] args)
    {
        var main = Start(args);
        Form form = Dialog(main);
        // Index 2 is Later, which must let Main return within the 5-second Join.
        if (form != null) { test(form); Click(form, 2); }
        Assert.True(main.Join(5000));
        return form != null;
    }

    static bool Shows(params string[] args) => Shows(form => { }, args);

    static string[] Texts(string language)
    {
        string[] texts = null;
        Assert.True(Shows(form => texts = new[] { Read(form, 0), Read(form, 1), Read(form, 2) }, language, Self));
        return texts;
    }

    [Fact]
    public void OffersTheNewerRelease() => Assert.Equal(new[] { "DataPumpBridge 2.1.0 is available.", "Download", "Later" }, Texts("EN"));

    /// <summary>
    /// Lowercase "de" gets English, so language codes match case-sensitively.
    /// </summary>
    [Theory]
    [InlineData("DE", "DataPumpBridge 2.1.0 ist verfügbar.", "Herunterladen", "Später")]
    [InlineData("ES", "DataPumpBridge 2.1.0 está disponible.", "Descargar", "Más tarde")]
    [InlineData("de", "DataPumpBridge 2.1.0 is available.", "Download", "Later")]
    public void SpeaksTheLanguageGiven(string language, string message, string download, string later) => Assert.Equal(new[] { message, download, later }, Texts(language));

    // On Windows the click opens the link; under Debian's Mono 6.8 shell-execute of a URL always
    // throws, so the error text shows and the dialog stays for Later.
    [Fact]
    public void DownloadFailureShowsTheErrorAndKeepsTheDialog()
    {
        // Index 1 is Download; the message label at index 0 takes the error text.
        Assert.True(Shows(form => { Click(form, 1); Assert.Equal("No se pudo abrir el enlace de descarga.", Read(form, 0)); }, "ES", Self));
    }

    [Fact]
    public void LaterEndsMainAndFreesTheMutex()
    {
        Assert.True(Shows("EN", Self));
        using (var gate = new Mutex(false, Gate))
        {
            // A zero-timeout wait succeeds only if Main no longer holds the gate; it is released
            // at once so later tests can take it.
            Assert.True(gate.WaitOne(0));
            gate.ReleaseMutex();
        }
    }

    [Fact]
    public void ParentExitClosesTheDialog()
    {
        // A 60-second sleep stands in for a parent that is killed while the dialog is up.
        using (Process parent = Process.Start("sleep", "60"))
        {
            var main = Start("EN", parent.Id.ToString());
            Assert.NotNull(Dialog(main));
            parent.Kill();
            Assert.True(main.Join(5000));
        }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void OnlyOneCopyRuns(bool abandoned)
    {
        var held = new ManualResetEvent(false);
        var release = new ManualResetEvent(false);
        // A mutex can be released only by the thread that owns it, so one thread both takes and
        // releases it.
        var holder = new Thread(() =>
        {
            var gate = new Mutex(false, Gate);
            gate.WaitOne();
            held.Set();
            if (abandoned) return;
            release.WaitOne();
            gate.ReleaseMutex();
        });
        holder.Start();
        held.WaitOne();
        // The holder's thread must end first, so the gate is abandoned before Main waits on it and
        // Main still shows its dialog.
        if (abandoned) holder.Join();
        Assert.Equal(abandoned, Shows("EN", Self));
        release.Set();
        holder.Join();
    }

    [Theory]
    [InlineData("2.0.0\nhttps://localhost:8543/a.exe", false)]
    [InlineData("1.9.0\nhttps://localhost:8543/a.exe", false)]
    [InlineData("2.1.0", false)]
    [InlineData("+2.1.0\nhttps://localhost:8543/a.exe", false)]
    [InlineData("2.1.0\nhttp://localhost:8543/a.exe", false)]
    [InlineData("2.1.0\nhttps://example.com:8543/a.exe", false)]
    [InlineData("2.1.0\nhttps://x.localhost:8543/a.exe", false)]
    [InlineData("2.1.0\nhttps://localhost:8544/a.exe", false)]
    [InlineData("2.1.0\nhttps://user@localhost:8543/a.exe", false)]
    [InlineData("2.1.0\nhttps://localhost:8543/a.zip", false)]
    [InlineData("2.1.0\r\nhttps://localhost:8543/a.exe\r\n", true)]
    public void TryOfferTakesOnlyAHigherExeOnTheChannel(string manifest, bool taken)
    {
        Version offered;
        Uri download;
        Assert.Equal(taken, StartupUpdate.TryOffer(manifest, new Version(2, 0, 0), new Uri("https://localhost:8543/m.txt"), out offered, out download));
    }

    [Theory]
    [InlineData(new[] { "EN", "", "more" }, Config)]
    [InlineData(new[] { "EN", "x" }, Config)]
    [InlineData(new[] { "EN", "2147483647" }, Config)]
    [InlineData(new[] { "EN", "" }, null)]
    [InlineData(new[] { "EN", "" }, "2.0.0 \nhttps://localhost:8543/m.txt")]
    [InlineData(new[] { "EN", "" }, "2.0.0\nhttp://localhost:8544/h.txt")]
    [InlineData(new[] { "EN", "" }, Config + "\nmore")]
    public void MainRefusesSilently(string[] args, string config)
    {
        // Gives the plain-HTTP config a real higher offer, so its refusal comes from the scheme
        // rule and not from a missing file.
        Serve("h.txt", "2.1.0\nhttps://localhost:8544/setup.exe");
        if (config == null) File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdateChannel.txt"));
        else Configure(config);
        // "" becomes the test's own process id, which cannot be written as an attribute constant.
        Assert.False(Shows(Array.ConvertAll(args, arg => arg == "" ? Self : arg)));
    }

    // The body is padded with spaces to the length asked for.
    [Theory]
    [InlineData("dir", "dir/index.html", Offer, 0, false)]
    [InlineData("missing.txt", "m.txt", Offer, 0, false)]
    [InlineData("m.txt", "m.txt", Offer, 4097, false)]
    [InlineData("m.txt", "m.txt", Offer, 4096, true)]
    [InlineData("m.txt", "m.txt", "2.1.0\nhttps://localhost:8543/\u00FF.exe", 0, false)]
    [InlineData("m.txt", "m.txt", "\u00EF\u00BB\u00BF" + Offer, 0, true)]
    public void MainFetchesTheManifest(string url, string file, string body, int length, bool shown)
    {
        // PadRight with 0 leaves the body as it is; 4096 characters are accepted and 4097 are not.
        Serve(file, body.PadRight(length));
        Configure("2.0.0\nhttps://localhost:8543/" + url);
        Assert.Equal(shown, Shows("EN", Self));
    }
}
