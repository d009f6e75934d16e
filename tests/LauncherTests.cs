/*
 * Holds three xUnit test classes that run one at a time, because they share the client folder,
 * started processes and the PATH variable. ClientFolderTests build Launcher5069 through
 * reflection, call its private methods and read its private controls. They restore config.json and
 * delete the generated settings before and after each test. WideRenderTests run WideRender.Apply
 * in a temporary folder. PatchUpdateTests point PatchUpdate.Run at a local HttpListener that
 * serves whatever bytes each test registers by path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The tests' output folder is the client folder: the launcher's root, with the stand-ins of stubs/.
public sealed class ClientFolderTests : IDisposable
{
    /// <summary>
    /// Reaches non-public and static members, since the form is driven through its private fields
    /// and methods.
    /// </summary>
    const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    static string InRoot(string relative) { return Path.Combine(Root, relative); }
    /// <summary>
    /// Read once, when the class is first used; Reset writes it back so a test that edits
    /// config.json can't affect the next.
    /// </summary>
    static readonly string OriginalConfig = File.ReadAllText(InRoot("config.json"));

    /// <summary>
    /// xUnit creates and disposes one instance per test, so each test starts and ends with the
    /// original config and no generated files.
    /// </summary>
    public ClientFolderTests() { Reset(); }
    public void Dispose() { KillClients(); Reset(); }

    static void Reset()
    {
        File.WriteAllText(InRoot("config.json"), OriginalConfig);
        foreach (string file in new[] { "config.json.before-own-launcher.bak", "Conquer.log", "tools/screen/ScreenMode5069.ini", "ini/GameSetup.ini", "ini/GUIWide.ini" })
            File.Delete(InRoot(file));
    }

    /// <summary>
    /// Kills only Conquer processes started from this folder; reading MainModule of others can
    /// throw, and that is ignored.
    /// </summary>
    static void KillClients()
    {
        foreach (Process client in Process.GetProcessesByName("Conquer"))
        {
            try { if (client.MainModule.FileName == InRoot("Conquer.exe")) { client.Kill(); client.WaitForExit(2000); } } catch { }
            client.Dispose();
        }
    }

    /// <summary>
    /// The constructor may be non-public; its two arguments are passed by position, relogin second.
    /// </summary>
    static Launcher5069 NewForm(bool relogin = false)
    {
        return (Launcher5069)Activator.CreateInstance(typeof(Launcher5069), Members, null, new object[] { false, relogin }, null);
    }

    static T Get<T>(object form, string field) { return (T)typeof(Launcher5069).GetField(field, Members).GetValue(form); }
    /// <summary>
    /// Looks the method up on the target's runtime type and returns its boxed result.
    /// </summary>
    static object Call(object target, string method, params object[] args) { return target.GetType().GetMethod(method, Members).Invoke(target, args); }

    /// <summary>
    /// Polls every 50 ms and pumps the message loop each time, so form timers and marshalled
    /// callbacks run while the test waits. The condition is checked once more after the deadline.
    /// </summary>
    static bool WaitFor(Func<bool> done, int seconds)
    {
        for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(50)) { Application.DoEvents(); if (done()) return true; }
        return done();
    }

    /// <summary>
    /// Empty until the log exists; the tests take a marker in it as proof that a client started.
    /// </summary>
    static string ClientLog() { return File.Exists(InRoot("Conquer.log")) ? File.ReadAllText(InRoot("Conquer.log")) : ""; }

    /// <summary>
    /// Runs the launcher executable under mono from the client folder, with stderr captured.
    /// </summary>
    static Process Exe(string args)
    {
        return Process.Start(new ProcessStartInfo("mono", "Launcher5069.exe " + args) { WorkingDirectory = Root, UseShellExecute = false, RedirectStandardError = true });
    }

    [Fact]
    public void ConceptWritesThePictureAndFailsWithoutAPath()
    {
        string output = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
        // With a path the launcher writes a 1120×720 picture and exits 0; without one it exits 1.
        using (Process run = Exe("--concept " + output)) { Assert.True(run.WaitForExit(60000)); Assert.Equal(0, run.ExitCode); }
        using (var picture = new Bitmap(output)) Assert.Equal(new Size(1120, 720), picture.Size);
        File.Delete(output);
        // Stderr is read to the end before waiting, so a full pipe can't stop the child from
        // exiting.
        using (Process run = Exe("--concept")) { run.StandardError.ReadToEnd(); Assert.True(run.WaitForExit(60000)); Assert.Equal(1, run.ExitCode); }
    }

    [Fact]
    public void PlayDirectSavesTheSettingsAndStartsTheClient()
    {
        using (Launcher5069 form = NewForm())
        {
            // Index 1 of each list is what a reopened form shows below as "800 × 600" and "Tela
            // cheia".
            Get<ComboBox>(form, "size").SelectedIndex = 1;
            Get<ComboBox>(form, "mode").SelectedIndex = 1;
            Call(form, "LaunchGame");
            Assert.True(WaitFor(() => ClientLog().Contains("blacknull"), 10));
            using (Process first = Get<Process>(form, "directGame")) { first.Kill(); first.WaitForExit(); }
            // After this second launch the backup still equals the config from before the first
            // one.
            Call(form, "LaunchGame");
            var config = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(InRoot("config.json")));
            Assert.Equal(false, config["HighResolution"]); Assert.Equal(false, config["FHDResolution"]);
            Assert.Equal(false, config["FullScreen"]); Assert.Equal(false, config["FPSUnlock"]);
            Assert.True(config.ContainsKey("DefaultServer"));
            Assert.Equal(OriginalConfig, File.ReadAllText(InRoot("config.json.before-own-launcher.bak")));
            string screen = File.ReadAllText(InRoot("tools/screen/ScreenMode5069.ini"));
            Assert.Contains("Size=800", screen); Assert.Contains("Mode=5", screen);
            Assert.Contains("ScreenModeRecord=0", File.ReadAllText(InRoot("ini/GameSetup.ini")));

            // The client started directly ends before any window: a failed start.
            Process client = Get<Process>(form, "directGame");
            client.Kill(); client.WaitForExit();
            typeof(Launcher5069).GetField("updating", Members).SetValue(form, false);
            Call(form, "UpdateClientState");
            Assert.StartsWith("O cliente fechou durante a abertura", Get<Label>(form, "notice").Text);
        }
        // A fresh form reads the saved choices back.
        using (Launcher5069 again = NewForm())
        {
            Assert.Equal("800 × 600", Get<ComboBox>(again, "size").Text);
            Assert.Equal("Tela cheia", Get<ComboBox>(again, "mode").Text);
        }
    }

    [Fact]
    public void PlayWithoutTheClientFilesWritesNothing()
    {
        // The finally block restores the moved file even when an assertion fails.
        File.Move(InRoot("Loader5069.dll"), InRoot("Loader5069.dll.away"));
        try
        {
            using (Launcher5069 form = NewForm())
            {
                Call(form, "LaunchGame");
                Assert.StartsWith("Arquivos do cliente incompletos", Get<Label>(form, "notice").Text);
            }
            // When the client files are incomplete, none of the settings files are written.
            Assert.False(File.Exists(InRoot("config.json.before-own-launcher.bak")));
            Assert.False(File.Exists(InRoot("tools/screen/ScreenMode5069.ini")));
            Assert.False(File.Exists(InRoot("ini/GameSetup.ini")));
        }
        finally { File.Move(InRoot("Loader5069.dll.away"), InRoot("Loader5069.dll")); }
    }

    [Fact]
    public void ARunningClientOffersAnotherOne()
    {
        // With a client from this folder already running, the play button offers another one and
        // stays enabled.
        using (Process client = Process.Start(new ProcessStartInfo(InRoot("Conquer.exe")) { UseShellExecute = false }))
        using (Launcher5069 form = NewForm())
        {
            try
            {
                typeof(Launcher5069).GetField("updating", Members).SetValue(form, false);
                Call(form, "UpdateClientState");
                Assert.Equal("ABRIR OUTRO CLIENTE", Get<Button>(form, "play").Text);
                Assert.True(Get<Button>(form, "play").Enabled);
            }
            finally { client.Kill(); client.WaitForExit(); }
        }
    }

    [Fact]
    public void ReloginStartsTheClientAgain()
    {
        // The --relogin argument alone starts a client; Dispose's KillClients stops it afterwards.
        using (Process launcher = Exe("--relogin"))
        {
            try { Assert.True(WaitFor(() => ClientLog().Contains("blacknull"), 30)); }
            finally { launcher.Kill(); launcher.WaitForExit(); }
        }
    }

    [Fact]
    public void WindowControlsCloseMinimizeAndOpenTheFolder()
    {
        // A script named explorer.exe, put first on PATH, writes its first argument to a file.
        // That shows which folder the launcher asked to open.
        string bin = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), opened = Path.Combine(bin, "opened");
        Directory.CreateDirectory(bin);
        File.WriteAllText(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\necho \"$1\" > '" + opened + "'\n");
        Process.Start("chmod", "+x " + Path.Combine(bin, "explorer.exe")).WaitForExit();
        string path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        try
        {
            using (Launcher5069 form = NewForm())
            {
                // Without a window manager under Xvfb a shown window can't be iconified: minimize first.
                Call(form, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 1045, 25, 0));
                Assert.Equal(FormWindowState.Minimized, form.WindowState);
                form.Show();
                LinkLabel folder = form.Controls.OfType<LinkLabel>().Single();
                Call(folder, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(folder.Links[0]));
                Assert.True(WaitFor(() => File.Exists(opened) && File.ReadAllText(opened).Trim() == Root, 10));
                // The click at (1085, 25) closes the form, leaving it disposed or hidden.
                Call(form, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 1085, 25, 0));
                Assert.True(form.IsDisposed || !form.Visible);
            }
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); Directory.Delete(bin, true); }
    }

    [Fact]
    public void ServerStatusNeedsBothPorts()
    {
        // Port 0 lets the system pick free ports, and the config then points the launcher at both.
        var login = new TcpListener(IPAddress.Loopback, 0); var game = new TcpListener(IPAddress.Loopback, 0);
        login.Start(); game.Start();
        File.WriteAllText(InRoot("config.json"), "{\"DefaultServer\":{\"LoginHost\":\"127.0.0.1\",\"LoginPort\":" +
            ((IPEndPoint)login.LocalEndpoint).Port + ",\"GamePort\":" + ((IPEndPoint)game.LocalEndpoint).Port + "}}");
        try
        {
            using (Launcher5069 form = NewForm())
            {
                form.Show();
                Label connection = Get<Label>(form, "connection");
                // Waits up to 20 s for the status label to be filled in once the form is shown.
                Assert.True(WaitFor(() => connection.Text != "", 20));
                Assert.Equal("Servidor disponível", connection.Text);
                Assert.Contains(connection, form.Controls.Cast<Control>());
                Assert.True((bool)Call(form, "CheckServer"));
                // With only the login port still open the check fails, so both ports must accept
                // connections.
                game.Stop();
                Assert.False((bool)Call(form, "CheckServer"));
            }
        }
        finally { login.Stop(); game.Stop(); }
    }
}

public sealed class WideRenderTests
{
    static string Read(string root, string file) { return File.ReadAllText(Path.Combine(root, file)); }

    [Fact]
    public void FullScreenAnchorsTheWindowsToTheDisplay()
    {
        // screen.ini doesn't exist at first, so the scale is 1.
        string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), screen = Path.Combine(root, "screen.ini");
        Directory.CreateDirectory(Path.Combine(root, "ini"));
        // The three windows hit Anchor's stretch, bottom and right-edge rules; a return of 2 with
        // 1920×1080 written means the current display mode is 1920×1080.
        File.WriteAllText(Path.Combine(root, "ini/GUI.ini"), "[0-1]\r\nx=0\r\ny=0\r\nw=1024\r\nh=768\r\n[0-2]\r\nx=100\r\ny=600\r\nw=200\r\nh=100\r\n[0-3]\r\nx=900\r\ny=300\r\nw=124\r\nh=50\r\n");
        try
        {
            Assert.Equal(2, WideRender.Apply(root, screen, true));
            Assert.Equal("[0-1]\r\nx=0\r\ny=0\r\nw=1920\r\nh=1080\r\n[0-2]\r\nx=548\r\ny=912\r\nw=200\r\nh=100\r\n[0-3]\r\nx=1796\r\ny=300\r\nw=124\r\nh=50\r\n", Read(root, "ini/GUIWide.ini"));
            Assert.Matches(@"\[ScreenMode\]\s+WideWidth=1920\s+WideHeight=1080", Read(root, "ini/GameSetup.ini"));

            // Windowed play removes both wide keys.
            Assert.Equal(5, WideRender.Apply(root, screen, false));
            Assert.DoesNotContain("Wide", Read(root, "ini/GameSetup.ini"));

            // 1080/1.5 = 720 is raised to 768, and 768×16/9 = 1365.33 → 1365 → 1364, unlike the
            // display, hence 5.
            File.WriteAllText(screen, "[Screen]\r\nWideScale=1.5\r\n");
            Assert.Equal(5, WideRender.Apply(root, screen, true));
            Assert.Matches(@"WideWidth=1364\s+WideHeight=768", Read(root, "ini/GameSetup.ini"));
        }
        finally { Directory.Delete(root, true); }
    }
}

/// <summary>
/// Each test gets its own temporary folder and its own HTTP server, started in the constructor and
/// stopped in Dispose.
/// </summary>
public sealed class PatchUpdateTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    readonly Dictionary<string, byte[]> served = new Dictionary<string, byte[]>();
    readonly HttpListener server = new HttpListener();
    readonly int port;
    readonly Thread listening;

    public PatchUpdateTests()
    {
        Directory.CreateDirectory(root);
        // Binding port 0 and stopping borrows a free port number, since the HttpListener prefix
        // needs a fixed one.
        var free = new TcpListener(IPAddress.Loopback, 0); free.Start(); port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
        server.Prefixes.Add("http://127.0.0.1:" + port + "/"); server.Start();
        // Answers each request from served by absolute path, or with 404. Once the server stops,
        // GetContext throws and IsListening ends the loop.
        listening = new Thread(() =>
        {
            while (server.IsListening)
            {
                try
                {
                    HttpListenerContext context = server.GetContext(); byte[] body;
                    if (served.TryGetValue(context.Request.Url.AbsolutePath, out body)) context.Response.OutputStream.Write(body, 0, body.Length);
                    else context.Response.StatusCode = 404;
                    context.Response.Close();
                }
                catch { }
            }
        });
        listening.Start();
    }

    /// <summary>
    /// Stopping the server unblocks GetContext, so Join returns.
    /// </summary>
    public void Dispose() { server.Stop(); server.Close(); listening.Join(); Directory.Delete(root, true); }

    static string Hash(byte[] data) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }

    /// <summary>
    /// Registers version "3", which Run trims, and the manifest. Each named file is served with the
    /// body "new " + its name under prefix + "files/".
    /// </summary>
    void Serve(string prefix, string manifest, params string[] files)
    {
        served[prefix + "versao.txt"] = Encoding.UTF8.GetBytes("3\n");
        served[prefix + "manifest.txt"] = Encoding.UTF8.GetBytes(manifest);
        foreach (string file in files) served[prefix + "files/" + file] = Encoding.UTF8.GetBytes("new " + file);
    }

    /// <summary>
    /// The hash and size describe content, which need not match what Serve returns for that file.
    /// </summary>
    static string Line(string file, string content) { byte[] data = Encoding.UTF8.GetBytes(content); return Hash(data) + "|" + data.Length + "|" + file + "\n"; }

    [Fact]
    public void DownloadsWhatDiffersAndLeavesTheRest()
    {
        File.WriteAllText(Path.Combine(root, "patch-url.txt"), "http://127.0.0.1:" + port + "/\n");
        File.WriteAllText(Path.Combine(root, "same.txt"), "kept");
        // same.txt already matches and ../out.txt is rejected, so only sub/a.txt is fetched and
        // the count is 1.
        Serve("/", Line("sub/a.txt", "new sub/a.txt") + Line("same.txt", "kept") + Line("../out.txt", "new ../out.txt"), "sub/a.txt", "same.txt", "../out.txt");
        PatchUpdate.Result result = PatchUpdate.Run(root, message => { });
        Assert.True(result.Ok);
        Assert.Equal("1 arquivo(s) atualizado(s) (versão 3).", result.Message);
        Assert.Equal("new sub/a.txt", File.ReadAllText(Path.Combine(root, "sub/a.txt")));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(root, "same.txt")));
        Assert.False(File.Exists(Path.Combine(root, "../out.txt")));
        Assert.Equal("3", File.ReadAllText(Path.Combine(root, "patch-versao.txt")));
    }

    [Fact]
    public void AWrongHashLeavesNothingInPlace()
    {
        // No trailing slash here; Url adds it.
        File.WriteAllText(Path.Combine(root, "patch-url.txt"), "http://127.0.0.1:" + port);
        Serve("/", Line("sub/a.txt", "something else"), "sub/a.txt");
        PatchUpdate.Result result = PatchUpdate.Run(root, message => { });
        Assert.False(result.Ok);
        Assert.Equal("Arquivo corrompido: sub/a.txt. Tente de novo.", result.Message);
        // The side download is deleted after the mismatch, leaving the created sub folder empty.
        Assert.Empty(Directory.GetFiles(Path.Combine(root, "sub")));
    }

    [Fact]
    public void TheAddressComesFromClHookOrIsMissing()
    {
        // Neither patch-url.txt nor CLHook.ini exists yet.
        Assert.Equal("Endereço de atualização não configurado.", PatchUpdate.Run(root, message => { }).Message);
        File.WriteAllText(Path.Combine(root, "CLHook.ini"), "[Hook]\r\nHOST=127.0.0.1:" + port + "\r\n");
        // An empty manifest has no lines, so the run succeeds with nothing updated.
        Serve("/patch/", "");
        PatchUpdate.Result result = PatchUpdate.Run(root, message => { });
        Assert.True(result.Ok);
        Assert.Equal("Cliente atualizado (versão 3).", result.Message);
    }
}
