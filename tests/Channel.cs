using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

// The release-channel stand-in over a temporary folder on a port of the tests' own, and a plain
// HTTP server of the same folder for the channel-scheme rule.
public sealed class Channel : IDisposable
{
    public const int Port = 8543, PlainPort = 8544;
    public readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    readonly Process secure, plain;

    public Channel()
    {
        string script = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/channel_server.py"));
        secure = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" {Port} \"{Folder}\"") { UseShellExecute = false });
        plain = Process.Start(new ProcessStartInfo("python3", $"-m http.server {PlainPort} --bind localhost --directory \"{Folder}\"") { UseShellExecute = false });
        for (int i = 0; i < 150; i++)
        {
            try { new TcpClient("localhost", Port).Close(); new TcpClient("localhost", PlainPort).Close(); return; }
            catch (SocketException) { Thread.Sleep(200); }
        }
    }

    public void Dispose()
    {
        secure.Kill();
        plain.Kill();
        Directory.Delete(Folder, true);
    }
}
