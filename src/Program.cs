/*
 * Runs a desktop app whose pages are embedded in the EXE and served over a loopback-only HTTP
 * server to a browser window. Main allows one instance per session. Run then prepares the data
 * folders, picks a random token and a free port, starts the accept thread, and launches a browser
 * on a throwaway profile, waiting until that browser's processes are gone. Each connection is
 * parsed on a pool thread, checked against the Host header, and routed to Static or to Api. Api
 * requires the token that was placed in the launch URL, and serializes project and prefs file
 * access through FileLock. Main's finally stops the listener and deletes the temp folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// All state lives in static fields. Run sets the paths, Token, Port and ProfileDir before any
/// request can arrive, and request threads only read them afterward.
/// </summary>
internal static class Program
{
    private const string AppName = "Cabinet Maker";
    /// <summary>
    /// Every temp folder this app creates starts with this prefix: per-run profiles and read-only
    /// data folders. CleanupStaleProfiles deletes any temp folder that matches it.
    /// </summary>
    private const string TempPrefix = "CabinetMaker_";

    /// <summary>
    /// Cleared in Main's finally. It is volatile so the accept thread sees the change once
    /// Listener.Stop makes AcceptTcpClient throw.
    /// </summary>
    private static volatile bool Running = true;
    private static string DataDir;
    private static string ProjectDir;
    private static string DeletedDir;
    private static string ExportDir;
    private static string PrefsFile;
    private static string ProfileDir;
    /// <summary>
    /// 32 hex characters from a GUID. It is the URL key, the required X-CM-Token value, and (first
    /// 12 characters) the profile folder suffix.
    /// </summary>
    private static string Token;
    /// <summary>
    /// Non-null only in read-only mode; CleanupProfile deletes it on exit.
    /// </summary>
    private static string TempDataDir;
    private static bool ReadOnlyMode;
    /// <summary>
    /// Written by the save-dialog thread after a successful save and read by the next dialog, so
    /// later saves open in the same folder.
    /// </summary>
    private static string LastSaveDir;
    /// <summary>
    /// Assigned by the OS because the listener binds port 0. The Host check compares against this
    /// exact number.
    /// </summary>
    private static int Port;
    private static TcpListener Listener;
    /// <summary>
    /// Serializes project and prefs reads and writes across request threads. This stops the listing
    /// from reading a file mid-replace, and stops two writes to one file from colliding on its
    /// shared ".tmp" name.
    /// </summary>
    private static readonly object FileLock = new object();
    /// <summary>
    /// Allows 1 to 64 letters, digits, underscores or hyphens. With no dots or slashes allowed, an
    /// id cannot leave ProjectDir: "kitchen_1" passes, "../x" fails.
    /// </summary>
    private static readonly Regex IdRx = new Regex("^[A-Za-z0-9_-]{1,64}$");

    [STAThread]
    private static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        // Single instance: one app, one browser window, one tab
        bool created;
        // The "Local\" name scopes the mutex to the current session. created is false when another
        // process already owns it, and the using keeps ownership until Main returns.
        using (new Mutex(true, "Local\\CabinetMaker_SingleInstance_v1", out created))
        {
            if (!created)
            {
                MessageBox.Show("Cabinet Maker is already running.", AppName,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                // Returns only after the browser processes are gone or the fallback window is
                // closed.
                Run();
            }
            catch (OperationCanceledException)
            {
                // user chose not to continue without saving - exit quietly
            }
            catch (Exception ex)
            {
                MessageBox.Show("Cabinet Maker could not start:\n\n" + ex.Message, AppName,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Cleared before Stop so the accept loop treats the exception from the stopped
                // listener as shutdown and exits, rather than retrying.
                Running = false;
                try { if (Listener != null) Listener.Stop(); } catch { }
                // Also runs when Run fails partway, so any temp folder created so far is removed.
                CleanupProfile();
            }
        }
    }

    private static void Run()
    {
        // Removes profile folders left behind by earlier runs; folders still in use fail to delete
        // and are skipped. Done before SetupDataDir, whose read-only temp folder shares the prefix.
        CleanupStaleProfiles();
        SetupDataDir();

        Token = Guid.NewGuid().ToString("N");

        // Loopback only, so no other machine can connect. Port 0 lets the OS choose a free port.
        Listener = new TcpListener(IPAddress.Loopback, 0);
        Listener.Start();
        Port = ((IPEndPoint)Listener.LocalEndpoint).Port;

        var thread = new Thread(AcceptLoop);
        // A background thread, so it does not keep the process alive after Main returns.
        thread.IsBackground = true;
        thread.Start();

        // Built after Port and Token are set; Handle and Api check these same values on every
        // request.
        string url = "http://127.0.0.1:" + Port + "/?k=" + Token;
        string browser = FindBrowser();

        if (browser != null)
        {
            // The browser runs on an isolated, per-run profile (never the user's main
            // profile); its Preferences file is written before launch.
            ProfileDir = Path.Combine(Path.GetTempPath(), TempPrefix + Token.Substring(0, 12));
            Directory.CreateDirectory(ProfileDir);
            // Needs both ProfileDir and ExportDir set, which is why it follows SetupDataDir and
            // the profile folder creation.
            SeedBrowserPrefs();

            // --app opens the URL in a window without browser toolbars, and --user-data-dir points
            // at the per-run profile. Both values are quoted because the temp path may contain
            // spaces.
            string args = string.Join(" ", new string[] {
                "--app=\"" + url + "\"",
                "--user-data-dir=\"" + ProfileDir + "\"",
                "--no-first-run",
                "--no-default-browser-check",
                "--disable-sync",
                "--disable-extensions",
                "--disable-background-mode",
                "--disable-component-update",
                "--disable-default-apps",
                // keep Edge quiet: no sidebars, hub apps, sign-in prompts or translate bar
                "--disable-features=msEdgeSidebarV2,msHubApps,EdgeCollections,msImplicitSignin,msUndersideButton,Translate",
                "--window-size=1400,900",
                "--new-window"
            });
            var psi = new ProcessStartInfo(browser, args);
            // Starts the executable directly so the argument string is passed as given.
            psi.UseShellExecute = false;
            var proc = Process.Start(psi);
            // Browsers hand the window off to an existing process and exit, so we cannot rely
            // on waiting for that process. We stay up around every process launched from this
            // exact profile folder until none remain. The folder name is a unique per-run
            // token, so no other Edge/Chrome process can be mistaken for one of ours.
            proc.WaitForExit();
            // Loops on one-second waits until no process carries the profile path; the 7-day cap
            // only bounds the loop.
            WaitForProfileProcesses(TimeSpan.FromDays(7)); // normally a moment; effectively "until you quit"
        }
        else
        {
            // Opens the URL through the shell's default handler. No profile is created here, so
            // ProfileDir stays null and CleanupProfile skips it.
            Process.Start(url); // fall back to the default browser, still with the random URL
            // Blocks until the form closes, which keeps the listener serving requests meanwhile.
            Application.Run(new RunningForm(url));
        }
        // Pauses briefly before Main's finally stops the listener and deletes folders.
        Thread.Sleep(400);
    }

    // Projects, deleted projects, exports and prefs live in "CabinetMaker Data" next to
    // the EXE. If that folder cannot be written, the user may go on with a throwaway
    // temp folder that is removed on exit.
    private static void SetupDataDir()
    {
        // Resolves the folder of the running EXE, so the data folder travels with the program.
        string exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        DataDir = Path.Combine(exeDir, "CabinetMaker Data");
        // CanWrite also creates the folder, so a writable location exists afterward.
        if (!CanWrite(DataDir))
        {
            var answer = MessageBox.Show("Cabinet Maker can't write to:\n\n" + DataDir
                + "\n\nThe drive may be read-only or write-protected."
                + "\n\nContinue anyway? Projects you open or create will NOT be saved.",
                AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
            if (answer != DialogResult.Yes)
                throw new OperationCanceledException();
            ReadOnlyMode = true;
            // The name starts with TempPrefix, so a later run's CleanupStaleProfiles removes it if
            // this run's cleanup did not.
            TempDataDir = Path.Combine(Path.GetTempPath(),
                TempPrefix + "nosave_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            // Every path below derives from DataDir, so in read-only mode all saves land in the
            // throwaway folder.
            DataDir = TempDataDir;
        }

        ProjectDir = Path.Combine(DataDir, "Projects");
        DeletedDir = Path.Combine(DataDir, "Deleted Projects");
        ExportDir = Path.Combine(DataDir, "Exports");
        PrefsFile = Path.Combine(DataDir, "prefs.json");
        // DeletedDir is not created here; the DELETE handler creates it on first use.
        Directory.CreateDirectory(ProjectDir);
        Directory.CreateDirectory(ExportDir);
    }

    // Browser downloads and "Save as" start in the exports folder, and the welcome page is skipped.
    private static void SeedBrowserPrefs()
    {
        // Windows paths contain backslashes that must be doubled inside a JSON string: C:\X
        // becomes C:\\X.
        string dir = JsonEscape(ExportDir);
        string prefs = "{\"download\":{\"default_directory\":\"" + dir + "\",\"prompt_for_download\":true,\"directory_upgrade\":true}," +
                       "\"savefile\":{\"default_directory\":\"" + dir + "\"}," +
                       "\"browser\":{\"has_seen_welcome_page\":true}}";
        string defaultDir = Path.Combine(ProfileDir, "Default");
        Directory.CreateDirectory(defaultDir);
        // UTF8Encoding(false) writes no byte-order mark ahead of the JSON.
        File.WriteAllText(Path.Combine(defaultDir, "Preferences"), prefs, new UTF8Encoding(false));
    }

    private static bool CanWrite(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            // A random file name avoids clashing with any existing file, and the file is removed
            // right after the write succeeds.
            string probe = Path.Combine(dir, ".write-test-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch
        {
            // Any failure (create, write or delete) counts as not writable.
            return false;
        }
    }

    private static void CleanupStaleProfiles()
    {
        try
        {
            foreach (string d in Directory.GetDirectories(Path.GetTempPath(), TempPrefix + "*"))
            {
                // Folders that fail to delete are skipped; the outer catch covers an unreadable
                // temp directory.
                try { Directory.Delete(d, true); } catch { }
            }
        }
        catch { }
    }

    private static void AcceptLoop()
    {
        while (Running)
        {
            try
            {
                // Blocks until a client connects, then hands the socket to a pool thread so a slow
                // client never stalls accepting.
                var client = Listener.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(Handle, client);
            }
            catch
            {
                // While still running, an error is ignored and the loop accepts again.
                if (!Running) break;
            }
        }
    }

    // ---------------------------------------------------------------- HTTP

    private static void Handle(object state)
    {
        // One request per connection: every response sends "Connection: close" and the client is
        // disposed afterward.
        var client = (TcpClient)state;
        try
        {
            // With a 15-second read timeout, a client that stalls mid-request makes a read throw.
            // The outer catch then drops the connection.
            client.ReceiveTimeout = 15000;
            using (client)
            {
                using (var ns = client.GetStream())
                {
                    // read header block
                    var headerBytes = new MemoryStream();
                    int b;
                    // Holds the last four bytes read. Shifting left by 8 in a 32-bit uint drops
                    // the oldest byte, so after 0D 0A 0D 0A it equals 0x0D0A0D0A.
                    uint window = 0;
                    while ((b = ns.ReadByte()) != -1)
                    {
                        headerBytes.WriteByte((byte)b);
                        window = (window << 8) | (uint)b;
                        if (window == 0x0D0A0D0A) break; // CRLF CRLF
                        // Headers larger than 64 KiB end the connection without a response.
                        if (headerBytes.Length > 64 * 1024) return;
                    }
                    string head = Encoding.ASCII.GetString(headerBytes.ToArray());
                    // The block ends in a blank line, so Split yields trailing empty strings.
                    // These have no colon and are skipped below.
                    string[] lines = head.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                    // "GET /index.html HTTP/1.1" gives req[0] = "GET" and req[1] = "/index.html".
                    string[] req = lines[0].Split(' ');
                    if (req.Length < 2) return;
                    string method = req[0].ToUpperInvariant();
                    string path = req[1];

                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 1; i < lines.Length; i++)
                    {
                        int c = lines[i].IndexOf(':');
                        if (c > 0) headers[lines[i].Substring(0, c).Trim()] = lines[i].Substring(c + 1).Trim();
                    }

                    // body
                    byte[] body = new byte[0];
                    string cl;
                    if (headers.TryGetValue("Content-Length", out cl))
                    {
                        // Bodies are capped at 50 MiB.
                        int len = int.Parse(cl);
                        if (len < 0 || len > 50 * 1024 * 1024) { Respond(ns, 413, "text/plain", "Too large"); return; }
                        body = new byte[len];
                        int off = 0;
                        // Reads until len bytes arrive or the stream ends; if it ends early, the
                        // rest of the array stays zero.
                        while (off < len) { int r = ns.Read(body, off, len - off); if (r <= 0) break; off += r; }
                    }

                    // Host check (DNS rebinding defense)
                    string host;
                    headers.TryGetValue("Host", out host);
                    // Both name and port must match exactly. A missing Host header leaves host
                    // null and is refused.
                    if (host != "127.0.0.1:" + Port && host != "localhost:" + Port)
                    {
                        Respond(ns, 403, "text/plain", "Forbidden"); return;
                    }

                    // strip query string
                    string route = path;
                    int q = route.IndexOf('?');
                    if (q >= 0) route = route.Substring(0, q);
                    // Decoded only after the query is cut, so an encoded "?" stays part of the
                    // route: "/api/project/a%5Fb?x=1" becomes "/api/project/a_b".
                    route = Uri.UnescapeDataString(route);

                    // Case-sensitive prefix match. Only /api/ routes require the token; static
                    // pages do not.
                    if (route.StartsWith("/api/")) Api(ns, method, route, headers, body);
                    else Static(ns, method, route);
                }
            }
        }
        catch { }
    }

    // The pages are embedded in the EXE as resources named "web" + path.
    private static void Static(Stream ns, string method, string path)
    {
        // HEAD goes through the same path as GET, so it gets identical headers including
        // Content-Length, but no body.
        if (method != "GET" && method != "HEAD") { Respond(ns, 405, "text/plain", "Method not allowed"); return; }
        if (path == "/" || path == "") path = "/index.html";
        // "/" maps to "/index.html", whose resource name is "web/index.html".
        string resource = "web" + path;
        using (Stream res = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
        {
            if (res == null) { Respond(ns, 404, "text/plain", "Not found"); return; }
            var ms = new MemoryStream();
            res.CopyTo(ms);
            // The content type comes from the path's extension.
            Respond(ns, 200, Mime(path), ms.ToArray(), method == "HEAD");
        }
    }

    // ---------------------------------------------------------------- API

    private static void Api(Stream ns, string method, string path, Dictionary<string, string> headers, byte[] body)
    {
        string t;
        // The header must be present and equal the run's token exactly (ordinal comparison).
        if (!headers.TryGetValue("X-CM-Token", out t) || t != Token)
        {
            Respond(ns, 403, "text/plain", "Forbidden");
            return;
        }

        // Builds {"projects":[...],"prefs":{...},"dataDir":"...","readOnly":bool} by pasting raw
        // file text without parsing it.
        if (path == "/api/all" && method == "GET")
        {
            StringBuilder sb = new StringBuilder("{\"projects\":[");
            bool first = true;
            lock (FileLock)
            {
                // Leftover ".tmp" files from WriteAtomic end in ".tmp" and do not match this
                // pattern.
                foreach (string f in Directory.GetFiles(ProjectDir, "*.json"))
                {
                    string text;
                    try { text = File.ReadAllText(f, Encoding.UTF8).Trim(); }
                    catch { continue; }
                    // Guard against a half-written or corrupt file: skip it
                    if (!text.StartsWith("{") || !text.EndsWith("}")) continue;
                    if (!first) sb.Append(',');
                    sb.Append(text);
                    first = false;
                }
                sb.Append("],\"prefs\":");
                // A missing or malformed prefs file becomes "{}".
                string prefs = File.Exists(PrefsFile) ? File.ReadAllText(PrefsFile, Encoding.UTF8).Trim() : "";
                sb.Append((prefs.StartsWith("{") && prefs.EndsWith("}")) ? prefs : "{}");
            }
            // In read-only mode, placeholder text is shown instead of the temp folder path.
            sb.Append(",\"dataDir\":\"").Append(JsonEscape(ReadOnlyMode ? "(not saved - read-only drive)" : DataDir)).Append("\"");
            sb.Append(",\"readOnly\":").Append(ReadOnlyMode ? "true" : "false").Append('}');
            Respond(ns, 200, "application/json", sb.ToString());
            return;
        }

        if (path == "/api/save" && method == "POST")
        {
            string fileName;
            headers.TryGetValue("X-CM-Name", out fileName);
            // The header is URL-decoded and then sanitized; if it is absent, the name defaults to
            // "export.txt".
            fileName = SafeFileName(Uri.UnescapeDataString(fileName ?? "export.txt"));
            // Blocks this request thread until the user closes the dialog.
            string saved = SaveWithDialog(fileName, body);
            Respond(ns, 200, "application/json",
                saved == null ? "{\"saved\":false}"
                              : "{\"saved\":true,\"path\":\"" + JsonEscape(saved) + "\"}");
            return;
        }

        if (path == "/api/prefs" && method == "PUT")
        {
            if (!LooksLikeJsonObject(body)) { Respond(ns, 400, "text/plain", "Bad JSON"); return; }
            // Validated only by its first and last characters; written while holding FileLock.
            lock (FileLock) WriteAtomic(PrefsFile, body);
            Respond(ns, 200, "application/json", "{\"ok\":true}");
            return;
        }

        if (path.StartsWith("/api/project/"))
        {
            string id = path.Substring("/api/project/".Length);
            if (!IdRx.IsMatch(id)) { Respond(ns, 400, "text/plain", "Bad id"); return; }
            // The id check above keeps this path directly inside ProjectDir.
            string file = Path.Combine(ProjectDir, id + ".json");
            // PUT creates the project or replaces it.
            if (method == "PUT")
            {
                if (!LooksLikeJsonObject(body)) { Respond(ns, 400, "text/plain", "Bad JSON"); return; }
                lock (FileLock) WriteAtomic(file, body);
                Respond(ns, 200, "application/json", "{\"ok\":true}");
                return;
            }
            // DELETE moves the file to Deleted Projects, replacing an earlier deleted copy with
            // the same id. A missing file still answers ok.
            if (method == "DELETE")
            {
                lock (FileLock)
                {
                    if (File.Exists(file))
                    {
                        Directory.CreateDirectory(DeletedDir);
                        string dest = Path.Combine(DeletedDir, id + ".json");
                        if (File.Exists(dest)) File.Delete(dest);
                        File.Move(file, dest);
                    }
                }
                Respond(ns, 200, "application/json", "{\"ok\":true}");
                return;
            }
        }

        // Also reached for any other method on a project path.
        Respond(ns, 404, "text/plain", "Not found");
    }

    // ---------------------------------------------------------------- helpers

    private static string SafeFileName(string name)
    {
        // Each invalid character becomes '_', and leading dots are then stripped: "../a.csv"
        // becomes "_a.csv", ".x" becomes "x".
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        name = name.Trim().TrimStart('.');
        // A name that ends up empty falls back to "export.txt".
        return name.Length == 0 ? "export.txt" : name;
    }

    // A system Save As dialog, opened on top of everything. Runs on its own STA thread
    // (WinForms dialogs need one) and starts in the last folder used, else the exports
    // folder. Returns the path that was actually saved, or null on Cancel or failure.
    private static string SaveWithDialog(string fileName, byte[] data)
    {
        string result = null;
        // The lambda writes result, and Join below makes the value visible to the calling thread.
        var t = new Thread(() =>
        {
            // A hidden, topmost, off-screen owner form: keeps the dialog above the app window
            // and places no taskbar button.
            using (var owner = new Form())
            {
                owner.TopMost = true;
                owner.ShowInTaskbar = false;
                owner.StartPosition = FormStartPosition.Manual;
                // Far off-screen and 1x1 in size, so the owner itself is never seen.
                owner.Location = new System.Drawing.Point(-32000, -32000);
                owner.Size = new System.Drawing.Size(1, 1);
                owner.Show();
                owner.Activate();

                using (var dlg = new SaveFileDialog())
                {
                    string ext = Path.GetExtension(fileName).ToLowerInvariant();
                    // "cut.csv" gives the filter "CSV spreadsheet (*.csv)|*.csv|All files
                    // (*.*)|*.*". A name without an extension gives "File (*)|*".
                    string label = ext == ".json" ? "Cabinet Maker project (*.json)" :
                                   ext == ".csv"  ? "CSV spreadsheet (*.csv)" :
                                   ext == ".svg"  ? "SVG drawing (*.svg)" :
                                   "File (*" + ext + ")";
                    dlg.Filter = label + "|*" + ext + "|All files (*.*)|*.*";
                    dlg.FileName = fileName;
                    dlg.InitialDirectory = (LastSaveDir != null && Directory.Exists(LastSaveDir))
                        ? LastSaveDir : ExportDir;
                    dlg.OverwritePrompt = true;
                    // Restores the process's current directory after the dialog; LastSaveDir
                    // separately records the folder that was chosen.
                    dlg.RestoreDirectory = true;
                    dlg.Title = "Save - Cabinet Maker";

                    if (dlg.ShowDialog(owner) == DialogResult.OK)
                    {
                        try
                        {
                            // Writes the request body bytes exactly as received.
                            File.WriteAllBytes(dlg.FileName, data);
                            LastSaveDir = Path.GetDirectoryName(dlg.FileName);
                            result = dlg.FileName;
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(owner, "Could not save the file:\n\n" + ex.Message,
                                AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }
                // Closing the owner ends this thread's work; Join then returns in the caller.
                owner.Close();
            }
        });
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        t.Join();
        return result;
    }

    private static bool LooksLikeJsonObject(byte[] body)
    {
        string s = Encoding.UTF8.GetString(body).Trim();
        // Checks only the first and last non-space characters, so "{}" passes and "[1]" does not.
        return s.StartsWith("{") && s.EndsWith("}");
    }

    private static void WriteAtomic(string file, byte[] data)
    {
        string tmp = file + ".tmp";
        // Writing to the side file first means a failed write leaves the existing file intact. The
        // temp file sits in the same folder, on the same volume, so File.Replace and File.Move can
        // swap it in.
        File.WriteAllBytes(tmp, data);
        if (File.Exists(file))
            File.Replace(tmp, file, null);
        else
            File.Move(tmp, file);
    }

    private static string JsonEscape(string s)
    {
        // Escapes only backslash and double quote, which is what Windows paths need: C:\Data
        // becomes C:\\Data.
        return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    private static string Mime(string path)
    {
        // Unknown extensions get "application/octet-stream"; together with nosniff, the browser
        // does not guess another type.
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".html": return "text/html; charset=utf-8";
            case ".js": return "text/javascript; charset=utf-8";
            case ".css": return "text/css; charset=utf-8";
            case ".svg": return "image/svg+xml";
            case ".png": return "image/png";
            case ".ico": return "image/x-icon";
            case ".json": return "application/json";
            default: return "application/octet-stream";
        }
    }

    private static void Respond(Stream ns, int code, string type, string text)
    {
        // Text bodies are sent as UTF-8.
        Respond(ns, code, type, Encoding.UTF8.GetBytes(text), false);
    }

    private static void Respond(Stream ns, int code, string type, byte[] data, bool headOnly)
    {
        string reason;
        switch (code)
        {
            case 200: reason = "OK"; break;
            case 400: reason = "Bad Request"; break;
            case 403: reason = "Forbidden"; break;
            case 404: reason = "Not Found"; break;
            case 405: reason = "Method Not Allowed"; break;
            // Any other code, such as 413, gets the reason "Error".
            default: reason = "Error"; break;
        }
        string head = "HTTP/1.1 " + code + " " + reason + "\r\n" +
                      "Content-Type: " + type + "\r\n" +
                      "Content-Length: " + data.Length + "\r\n" +
                      "Cache-Control: no-store\r\n" +
                      "X-Content-Type-Options: nosniff\r\n" +
                      "Connection: close\r\n\r\n";
        byte[] h = Encoding.ASCII.GetBytes(head);
        ns.Write(h, 0, h.Length);
        if (!headOnly) ns.Write(data, 0, data.Length);
        ns.Flush();
    }

    // ---------------------------------------------------------------- browsers

    private static string FindBrowser()
    {
        // Tries msedge.exe before chrome.exe. Each is looked up in the per-user registry, then
        // machine-wide, before the fixed install paths below.
        string[] exes = new string[] { "msedge.exe", "chrome.exe" };
        foreach (string exe in exes)
        {
            foreach (RegistryKey root in new RegistryKey[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                try
                {
                    using (RegistryKey k = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe))
                    {
                        if (k != null)
                        {
                            // The key's default value holds the executable path, sometimes wrapped
                            // in quotes, which are trimmed before checking that the file exists.
                            string v = k.GetValue("") as string;
                            if (!string.IsNullOrEmpty(v) && File.Exists(v.Trim('"'))) return v.Trim('"');
                        }
                    }
                }
                catch { }
            }
        }

        string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string[] candidates = new string[] {
            Path.Combine(pf86, @"Microsoft\Edge\Application\msedge.exe"),
            Path.Combine(pf,   @"Microsoft\Edge\Application\msedge.exe"),
            Path.Combine(pf,   @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(pf86, @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(local, @"Google\Chrome\Application\chrome.exe")
        };
        // Returns the first candidate that exists; null means Run falls back to the default
        // browser.
        foreach (string c in candidates) if (File.Exists(c)) return c;
        return null;
    }

    // Processes launched from our unique profile folder. Command lines are
    // read with a query scoped to browser executables only.
    private static List<Process> ProfileProcesses()
    {
        var found = new List<Process>();
        // No profile was created in the fallback path, so there is nothing to match.
        if (ProfileDir == null) return found;
        try
        {
            using (var searcher = new ManagementObjectSearcher(
                "SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name='msedge.exe' OR Name='chrome.exe'"))
            {
                foreach (ManagementObject mo in searcher.Get())
                {
                    string cmd = mo["CommandLine"] as string;
                    if (cmd == null) continue;
                    // A process belongs to this run when its command line contains the profile
                    // path, compared case-insensitively.
                    if (cmd.IndexOf(ProfileDir, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // A process that exited between the query and this call makes GetProcessById
                    // throw; it is skipped.
                    try { found.Add(Process.GetProcessById(Convert.ToInt32(mo["ProcessId"]))); }
                    catch { }
                }
            }
        }
        catch { }
        return found;
    }

    private static void WaitForProfileProcesses(TimeSpan max)
    {
        DateTime deadline = DateTime.Now + max;
        while (DateTime.Now < deadline)
        {
            var procs = ProfileProcesses();
            // Returns as soon as a fresh query finds no matching process.
            if (procs.Count == 0) return;
            foreach (var p in procs)
            {
                // Waits up to one second per process, then queries again, so helper processes
                // started later are also caught.
                try { p.WaitForExit(1000); } catch { }
            }
        }
    }

    // Run after every browser process that used the profile is gone. Retries
    // because the browser can release files a moment after its process exits.
    private static void CleanupProfile()
    {
        // Read-only mode's temp data folder is removed first, independent of the profile.
        if (TempDataDir != null)
        {
            try { Directory.Delete(TempDataDir, true); } catch { }
        }
        if (ProfileDir == null || !Directory.Exists(ProfileDir)) return;

        // Up to 20 attempts 300 ms apart, about 6 seconds. After the seventh failure (i == 6)
        // matching processes are ended, once.
        for (int i = 0; i < 20; i++)
        {
            try
            {
                Directory.Delete(ProfileDir, true);
                return;
            }
            catch
            {
                // If processes tied to this folder still hold it, end them
                if (i == 6)
                {
                    foreach (var p in ProfileProcesses())
                    {
                        try { p.Kill(); } catch { }
                    }
                }
            }
            Thread.Sleep(300);
        }
    }

    // Shown when no supported browser was found and the default browser was used:
    // keeps the app alive until the user quits.
    private class RunningForm : Form
    {
        public RunningForm(string url)
        {
            Text = AppName;
            // Uses the EXE's own icon for the window.
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new System.Drawing.Size(420, 150);

            var label = new Label();
            label.Text = "Cabinet Maker is running in your web browser.\n\nKeep this window open while you work. Click Quit when you are done.";
            label.Location = new System.Drawing.Point(16, 14);
            label.Size = new System.Drawing.Size(390, 70);

            var openAgain = new Button();
            openAgain.Text = "Open again";
            openAgain.Location = new System.Drawing.Point(200, 104);
            openAgain.Size = new System.Drawing.Size(100, 30);
            // Reopens the same tokened URL in the default browser.
            openAgain.Click += (s, e) => Process.Start(url);

            var quit = new Button();
            quit.Text = "Quit";
            quit.Location = new System.Drawing.Point(306, 104);
            quit.Size = new System.Drawing.Size(100, 30);
            // Closing the form ends Application.Run, so Run returns and shutdown proceeds.
            quit.Click += (s, e) => Close();

            Controls.Add(label);
            Controls.Add(openAgain);
            Controls.Add(quit);
        }
    }
}
