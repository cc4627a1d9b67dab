using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

// The dialogs share one display, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// The built CabinetMaker.exe, started under mono as a user would, from a fresh folder of its
// own, with its own HOME and TMPDIR. The HOME's Mono registry names a stand-in browser: a script
// that records its arguments and stays until End() lets it go.
internal sealed class App : IDisposable
{
    public readonly string Root, ExeDir, Home, Temp;
    public Process Process;
    public int Port;
    public string Token;
    public string[] BrowserArgs;
    private readonly string browser;

    public App()
    {
        Root = Path.Combine(Path.GetTempPath(), "cmtest_" + Guid.NewGuid().ToString("N"));
        ExeDir = Path.Combine(Root, "app");
        Home = Path.Combine(Root, "home");
        Temp = Path.Combine(Root, "tmp");
        Directory.CreateDirectory(ExeDir);
        Directory.CreateDirectory(Temp);
        string src = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(src, "src", "CabinetMaker.csproj"))) src = Path.GetDirectoryName(src);
        File.Copy(Path.Combine(src, "src", "bin", "Release", "net48", "CabinetMaker.exe"), Path.Combine(ExeDir, "CabinetMaker.exe"));

        browser = Path.Combine(Root, "browser.sh");
        File.WriteAllText(browser, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$0.tmp\"\nmv \"$0.tmp\" \"$0.args\"\n"
            + "while [ ! -e \"$0.end\" ]; do sleep 0.1; done\n");
        File.SetUnixFileMode(browser, (UnixFileMode)Convert.ToInt32("755", 8));
        string key = Path.Combine(Home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/app paths/chrome.exe");
        Directory.CreateDirectory(key);
        File.WriteAllText(Path.Combine(key, "values.xml"),
            "<values><value name=\"\" type=\"string\">" + browser + "</value></values>");
    }

    public void Start()
    {
        var psi = new ProcessStartInfo("mono", "CabinetMaker.exe") { WorkingDirectory = ExeDir, UseShellExecute = false };
        psi.Environment["HOME"] = Home;
        psi.Environment["TMPDIR"] = Temp;
        Process = Process.Start(psi);
    }

    // Waits for the stand-in browser and reads port and token from its --app URL.
    public void WaitForBrowser()
    {
        string args = browser + ".args";
        for (int i = 0; i < 300 && !File.Exists(args); i++) Thread.Sleep(100);
        BrowserArgs = File.ReadAllLines(args);
        var url = new Uri(BrowserArgs[0].Substring("--app=".Length));
        Port = url.Port;
        Token = url.Query.Substring("?k=".Length);
    }

    public bool BrowserStarted => File.Exists(browser + ".args");

    // Lets the stand-in browser end; the program should then exit by itself.
    public bool End()
    {
        File.WriteAllText(browser + ".end", "");
        return Process.WaitForExit(20000);
    }

    public string Data(params string[] parts) => Path.Combine(ExeDir, "CabinetMaker Data", Path.Combine(parts));

    // One raw HTTP request, so the tests control every header; the server closes each connection.
    public (int Status, string Head, string Body) Send(string method, string path, string body = null,
        string headers = "", bool token = true)
    {
        byte[] data = Encoding.UTF8.GetBytes(body ?? "");
        string head = method + " " + path + " HTTP/1.1\r\nHost: 127.0.0.1:" + Port + "\r\n"
            + (token ? "X-CM-Token: " + Token + "\r\n" : "")
            + (body != null ? "Content-Length: " + data.Length + "\r\n" : "")
            + headers + "\r\n";
        using (var client = new TcpClient("127.0.0.1", Port))
        using (var ns = client.GetStream())
        {
            // A dialog left unanswered fails the test instead of hanging it.
            client.ReceiveTimeout = 30000;
            var request = Encoding.ASCII.GetBytes(head);
            var reply = new MemoryStream();
            // A request the server drops may fail to write, or end with the connection reset.
            try
            {
                ns.Write(request, 0, request.Length);
                ns.Write(data, 0, data.Length);
                ns.CopyTo(reply);
            }
            catch (IOException) { }
            string text = Encoding.UTF8.GetString(reply.ToArray());
            int split = text.IndexOf("\r\n\r\n");
            if (split < 0) return (0, text, "");
            return (int.Parse(text.Split(' ')[1]), text.Substring(0, split), text.Substring(split + 4));
        }
    }

    // Waits for a window of the program by its title and presses keys in it. A key sent while
    // the dialog is still opening can be lost, so the keys go again while the window stays.
    public static void Answer(string title, params string[] keys)
    {
        var psi = new ProcessStartInfo("sh") { UseShellExecute = false };
        psi.ArgumentList.Add("-c");
        psi.ArgumentList.Add("xdotool search --sync --onlyvisible --name \"$0\" >/dev/null; "
            + "while sleep 1; xdotool search --onlyvisible --name \"$0\" windowfocus key \"$@\"; do :; done");
        psi.ArgumentList.Add(title);
        foreach (string key in keys) psi.ArgumentList.Add(key);
        using (var p = Process.Start(psi))
        {
            if (!p.WaitForExit(30000)) p.Kill();
        }
    }

    public void Dispose()
    {
        if (Process != null && !End()) Process.Kill(true);
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
