using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Lanvitra.Talnelor.Client.Tests;

/// <summary>
/// The app on the phone stand-in, on a portal stand-in that serves the test's own files: the test reads
/// the phone's screen and types the user's lines.
/// </summary>
sealed class PhoneRun : IDisposable
{
    public const string AskPermission = "alert: درخواست مجوز اعلان";
    public static readonly (string, string) NoNotifications = (AskPermission, "خیر");

    readonly string www = Directory.CreateTempSubdirectory().FullName;
    readonly BlockingCollection<string> screen = [];
    readonly Process portal, phone;
    public readonly string Url;

    public PhoneRun(string home, string version = "1.0")
    {
        Write("index.html", home);
        Write("client/androidversion", version);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";
        portal = Start($"Portal.dll {port} {www}");
        while (!Ready(port))
            Thread.Sleep(100);
        phone = Start("Device.dll");
        phone.OutputDataReceived += (_, e) => { if (e.Data is not null) screen.Add(e.Data); };
        phone.BeginOutputReadLine();
    }

    /// <summary>A portal page whose getNotifications() answers the given counts.</summary>
    public static string Page(string body, string counts = "{}") =>
        $"<html><head><script>function getNotifications() {{ return JSON.stringify({counts}); }}</script></head><body>{body}</body></html>";

    public void Write(string path, string text)
    {
        var file = Path.Combine(www, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
    }

    public void Type(string line) => phone.StandardInput.WriteLine(line);

    /// <summary>
    /// Reads the screen up to the line that holds expected and returns the lines read; on the way, a
    /// dialog that holds the first of a pair is answered with the second.
    /// </summary>
    public List<string> Until(string expected, params (string Dialog, string Answer)[] answers)
    {
        var read = new List<string>();
        while (screen.TryTake(out var line, TimeSpan.FromSeconds(30)))
        {
            read.Add(line);
            if (line.Contains(expected))
                return read;
            foreach (var (dialog, answer) in answers.Where(a => line.Contains(a.Dialog)))
                Type(answer);
        }
        throw new TimeoutException($"The screen never showed \"{expected}\" after:\n{string.Join("\n", read)}");
    }

    Process Start(string arguments) => Process.Start(new ProcessStartInfo("dotnet", arguments)
    {
        WorkingDirectory = AppContext.BaseDirectory,
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
        StandardInputEncoding = new UTF8Encoding(false),
        StandardOutputEncoding = Encoding.UTF8,
        Environment = { ["PORTAL_URL"] = Url, ["Logging__LogLevel__Default"] = "Warning" }
    })!;

    static bool Ready(int port)
    {
        try
        {
            using var client = new TcpClient("127.0.0.1", port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        phone.Kill();
        portal.Kill();
        Directory.Delete(www, true);
    }
}
