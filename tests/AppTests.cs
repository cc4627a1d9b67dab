using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

public class AppTests
{
    /// <summary>
    /// The order matters: Port and Token are set only by WaitForBrowser, so a Send before it would
    /// go to port 0 with no token.
    /// </summary>
    private static App Started()
    {
        var app = new App();
        app.Start();
        app.WaitForBrowser();
        return app;
    }

    [Fact]
    public void StartsBrowserOnOwnProfileServesPageAndCleansUp()
    {
        using (var app = new App())
        {
            // A stale CabinetMaker_ folder left before startup; the check further down shows the
            // program removes it.
            Directory.CreateDirectory(Path.Combine(app.Temp, "CabinetMaker_old"));
            app.Start();
            app.WaitForBrowser();

            Assert.Equal("--app=http://127.0.0.1:" + app.Port + "/?k=" + app.Token, app.BrowserArgs[0]);
            string profile = app.BrowserArgs.Single(a => a.StartsWith("--user-data-dir=")).Substring("--user-data-dir=".Length);
            Assert.StartsWith(Path.Combine(app.Temp, "CabinetMaker_"), profile);
            // The browser profile's Preferences must point downloads at the Exports folder inside
            // the data folder.
            Assert.Contains("\"default_directory\":\"" + app.Data("Exports") + "\"",
                File.ReadAllText(Path.Combine(profile, "Default", "Preferences")));
            Assert.False(Directory.Exists(Path.Combine(app.Temp, "CabinetMaker_old")));

            // The page itself is fetched without the token. The HEAD reply must carry the same
            // head as the GET reply and no body.
            var get = app.Send("GET", "/", token: false);
            Assert.Equal(200, get.Status);
            Assert.Contains("Content-Type: text/html", get.Head);
            Assert.Contains("<title>Cabinet Maker</title>", get.Body);
            var head = app.Send("HEAD", "/", token: false);
            Assert.Equal(get.Head, head.Head);
            Assert.Equal("", head.Body);

            Assert.True(app.End());
            // Once the browser ends, the program removes the profile it created.
            Assert.False(Directory.Exists(profile));
        }
    }

    [Fact]
    public void ProjectsAreListedSkippingCorruptAndDeletedIntoFolder()
    {
        using (var app = Started())
        {
            Assert.Equal(200, app.Send("PUT", "/api/project/p1", "{\"id\":\"p1\",\"name\":\"Kitchen\"}").Status);
            Assert.Equal(200, app.Send("PUT", "/api/project/p2", "{\"id\":\"p2\",\"name\":\"Bath\"}").Status);
            // A truncated JSON file written straight into Projects, which the listing must skip.
            File.WriteAllText(app.Data("Projects", "bad.json"), "{\"id\":\"bad\"");

            var all = JsonDocument.Parse(app.Send("GET", "/api/all").Body).RootElement;
            Assert.Equal(new[] { "p1", "p2" },
                all.GetProperty("projects").EnumerateArray().Select(p => p.GetProperty("id").GetString()).OrderBy(s => s));
            // No prefs have been saved yet, so an empty object comes back.
            Assert.Equal("{}", all.GetProperty("prefs").GetRawText());
            Assert.Equal(app.Data(), all.GetProperty("dataDir").GetString());
            Assert.False(all.GetProperty("readOnly").GetBoolean());

            // Deleting moves the file into Deleted Projects, so its content is still there.
            Assert.Equal(200, app.Send("DELETE", "/api/project/p1").Status);
            Assert.False(File.Exists(app.Data("Projects", "p1.json")));
            Assert.Contains("Kitchen", File.ReadAllText(app.Data("Deleted Projects", "p1.json")));
        }
    }

    [Fact]
    public void PrefsAreStoredAndReturned()
    {
        using (var app = Started())
        {
            Assert.Equal(200, app.Send("PUT", "/api/prefs", "{\"lastProject\":\"p2\"}").Status);
            Assert.Contains("\"prefs\":{\"lastProject\":\"p2\"}", app.Send("GET", "/api/all").Body);
        }
    }

    [Fact]
    public async Task ExportGoesThroughSaveDialog()
    {
        using (var app = Started())
        {
            // Send blocks until the Save dialog is answered, so it runs on another task. The file
            // name is percent-encoded in the header and is saved as "cut list.csv".
            var save = Task.Run(() => app.Send("POST", "/api/save", "Name,Width\r\n", "X-CM-Name: cut%20list.csv\r\n"));
            App.Answer("Save - Cabinet Maker", "Return");
            Assert.Equal("{\"saved\":true,\"path\":\"" + app.Data("Exports", "cut list.csv") + "\"}", (await save).Body);
            Assert.Equal("Name,Width\r\n", File.ReadAllText(app.Data("Exports", "cut list.csv")));

            save = Task.Run(() => app.Send("POST", "/api/save", "{}", "X-CM-Name: p.json\r\n"));
            // Escape cancels the dialog: the reply reports saved:false and no file is written.
            App.Answer("Save - Cabinet Maker", "Escape");
            Assert.Equal("{\"saved\":false}", (await save).Body);
            Assert.False(File.Exists(app.Data("Exports", "p.json")));
        }
    }

    [Fact]
    public void GuardsRejectBadRequests()
    {
        using (var app = Started())
        {
            // The extra Host line follows the one Send always adds.
            Assert.Equal(403, app.Send("GET", "/", headers: "Host: evil.example:" + app.Port + "\r\n").Status);
            Assert.Equal(200, app.Send("GET", "/api/all", headers: "Host: localhost:" + app.Port + "\r\n").Status);
            Assert.Equal(403, app.Send("GET", "/api/all", token: false).Status);
            Assert.Equal(403, app.Send("GET", "/api/all", token: false, headers: "X-CM-Token: wrong\r\n").Status);
            Assert.Equal(400, app.Send("PUT", "/api/project/a.b", "{}").Status);
            Assert.Equal(400, app.Send("PUT", "/api/project/p1", "[1]").Status);
            Assert.Equal(400, app.Send("PUT", "/api/prefs", "x").Status);
            Assert.Equal(405, app.Send("POST", "/", "").Status);
            Assert.Equal(404, app.Send("GET", "/nothing.html").Status);
            // The declared length is 50 × 1024 × 1024 + 1 = 52428801 bytes. No body is sent, so
            // the 413 comes from the header alone.
            Assert.Equal(413, app.Send("PUT", "/api/prefs", headers: "Content-Length: 52428801\r\n").Status);
            // A status of 0 means the reply held no header end, so the server closed the
            // connection on this 70 KiB header without a normal reply.
            Assert.Equal(0, app.Send("GET", "/", headers: "X-Big: " + new string('a', 70 * 1024)).Status);
        }
    }

    [Fact]
    public void ReadOnlyDriveRunsOnThrowawayFolderOrQuits()
    {
        using (var app = new App())
        {
            // A plain file where the data folder belongs keeps the program from creating that
            // folder and sends it down its read-only path.
            File.WriteAllText(app.Data(), "");
            app.Start();
            // The anchored title matches only the program's own prompt. Return takes the default
            // choice, which keeps the program running on a throwaway folder.
            App.Answer("^Cabinet Maker$", "Return");
            app.WaitForBrowser();
            Assert.Equal(200, app.Send("PUT", "/api/project/p1", "{\"id\":\"p1\"}").Status);
            string all = app.Send("GET", "/api/all").Body;
            Assert.Contains("\"projects\":[{\"id\":\"p1\"}]", all);
            Assert.EndsWith("\"dataDir\":\"(not saved - read-only drive)\",\"readOnly\":true}", all);
            Assert.Single(Directory.GetDirectories(app.Temp, "CabinetMaker_nosave_*"));
            Assert.True(app.End());
            Assert.Empty(Directory.GetDirectories(app.Temp, "CabinetMaker_nosave_*"));
        }
        using (var app = new App())
        {
            File.WriteAllText(app.Data(), "");
            app.Start();
            // Tab moves to the other button, and the program then quits without starting the
            // browser.
            App.Answer("^Cabinet Maker$", "Tab", "Return");
            Assert.True(app.Process.WaitForExit(20000));
            Assert.False(app.BrowserStarted);
        }
    }
}
