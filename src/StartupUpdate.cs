/*
 * Checks once at startup for a newer release and offers it in a small dialog. Main takes a
 * language code and the parent process id, and holds a per-session mutex so only one copy runs. It
 * reads the installed version and an HTTPS channel address from UpdateChannel.txt beside the
 * executable, then fetches the manifest through ReadManifest. TryOffer accepts the manifest only
 * if it names a higher version and an HTTPS .exe link on the channel's host and port, after which
 * ShowOffer keeps the dialog up until the user acts or the parent exits. Every failure ends
 * silently.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

internal static class StartupUpdate
{
    internal static bool IsVersion(string text, out Version version)
    {
        version = null;
        return Regex.IsMatch(text, @"^[0-9]+\.[0-9]+\.[0-9]+$") && Version.TryParse(text, out version);
    }

    internal static bool TryOffer(string manifest, Version installed, Uri channel, out Version offered, out Uri download)
    {
        offered = null;
        download = null;
        string[] lines = manifest.Trim().Replace("\r\n", "\n").Split('\n');
        // An equal version is no offer: 2.1.0 against an installed 2.1.0 returns false.
        if (lines.Length != 2 || !IsVersion(lines[0].Trim(), out offered) || offered <= installed) return false;
        if (!Uri.TryCreate(lines[1].Trim(), UriKind.Absolute, out download)) return false;

        // Host is compared as a whole string, so a subdomain of the channel host fails, as does
        // any embedded user info.
        return download.Scheme == Uri.UriSchemeHttps && download.UserInfo.Length == 0 && download.Host == channel.Host && download.Port == channel.Port && download.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
    }

    private static string ReadManifest(Uri channel)
    {
        // The buffer holds one byte more than Limit, so filling it proves the body exceeded 4096
        // bytes and yields an empty manifest.
        const int Limit = 4096;
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(channel);
        request.Timeout = 5000;
        request.ReadWriteTimeout = 5000;
        // Redirects are not followed, so a 3xx reply reaches the status check and yields an empty
        // manifest.
        request.AllowAutoRedirect = false;
        request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
        using (Stream stream = response.GetResponseStream())
        {
            if (response.StatusCode != HttpStatusCode.OK) return "";
            byte[] bytes = new byte[Limit + 1];
            int total = 0;
            int read;
            while (total < bytes.Length && (read = stream.Read(bytes, total, bytes.Length - total)) > 0) total += read;
            if (total == bytes.Length) return "";
            // The strict decoder throws on invalid UTF-8, which Main's catch absorbs, and a
            // leading byte-order mark is stripped before parsing.
            return new UTF8Encoding(false, true).GetString(bytes, 0, total).TrimStart('\uFEFF');
        }
    }

    [STAThread]
    private static void Main(string[] args)
    {
        int parentId;
        // args[0] is the language code and args[1] the parent process id; any other shape exits at
        // once.
        if (args.Length != 2 || !int.TryParse(args[1], out parentId)) return;
        try
        {
            using (var parent = Process.GetProcessById(parentId))
            using (var gate = new Mutex(false, "Local\\DataPumpBridge.StartupUpdate"))
            {
            bool acquired;
            // A zero timeout never blocks, so a second copy exits. An abandoned mutex still grants
            // ownership, because its previous holder died without releasing it.
            try { acquired = gate.WaitOne(0); }
            catch (AbandonedMutexException) { acquired = true; }
            if (!acquired) return;
            try
            {
            string[] config = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdateChannel.txt"));
            Version installed, offered;
            Uri channel, download;
            // Lines are not trimmed here, so a trailing space on the version line fails the
            // pattern.
            if (config.Length != 2 || !IsVersion(config[0], out installed) || !Uri.TryCreate(config[1], UriKind.Absolute, out channel) || channel.Scheme != Uri.UriSchemeHttps) return;
            // TLS 1.2 is added to the enabled protocols, and the others are left as they were.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // The parent is checked again after the network call, so no dialog appears once the
            // application has closed.
            if (!TryOffer(ReadManifest(channel), installed, channel, out offered, out download) || parent.HasExited) return;
            ShowOffer(parent, args[0], offered, download);
            }
            finally { gate.ReleaseMutex(); }
            }
        }
        catch (Exception)
        {
        }
    }

    private static void ShowOffer(Process parent, string language, Version offered, Uri download)
    {
        // Any code other than DE or ES falls back to English. The order is message, download,
        // later, error.
        string[] text = language == "DE" ? new[] { "DataPumpBridge {0} ist verfügbar.", "Herunterladen", "Später", "Der Downloadlink konnte nicht geöffnet werden." }
            : language == "ES" ? new[] { "DataPumpBridge {0} está disponible.", "Descargar", "Más tarde", "No se pudo abrir el enlace de descarga." }
            : new[] { "DataPumpBridge {0} is available.", "Download", "Later", "The download link could not be opened." };
        Application.EnableVisualStyles();
        using (var window = new Form())
        using (var timer = new System.Windows.Forms.Timer())
        {
            window.Text = "DataPumpBridge";
            window.AutoScaleMode = AutoScaleMode.Dpi;
            window.Font = SystemFonts.MessageBoxFont;
            window.ClientSize = new Size(400, 118);
            window.FormBorderStyle = FormBorderStyle.FixedDialog;
            window.StartPosition = FormStartPosition.CenterScreen;
            window.MaximizeBox = window.MinimizeBox = false;
            var label = new Label { Text = string.Format(text[0], offered), AutoSize = true, Location = new Point(18, 22) };
            var later = new Button { Text = text[2], DialogResult = DialogResult.Cancel, Location = new Point(272, 68), Size = new Size(110, 30) };
            var get = new Button { Text = text[1], Location = new Point(132, 68), Size = new Size(132, 30) };
            get.Click += delegate
            {
                // On failure the dialog stays open and shows the error text, so Later still works.
                try { Process.Start(new ProcessStartInfo(download.AbsoluteUri) { UseShellExecute = true }); window.Close(); }
                catch (Exception) { label.Text = text[3]; }
            };
            window.Controls.AddRange(new Control[] { label, get, later });
            window.AcceptButton = get;
            window.CancelButton = later;
            timer.Interval = 500;
            // Polls every 500 ms; closing the window ends ShowDialog and disposes both objects.
            timer.Tick += delegate { if (parent.HasExited) window.Close(); };
            timer.Start();
            window.ShowDialog();
        }
    }
}
