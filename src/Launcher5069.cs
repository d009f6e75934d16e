/*
 * Runs a borderless WinForms launcher that reads config.json and a screen-mode ini, lets the
 * player pick a resolution and a window mode, writes those choices back, and starts the game
 * client. When the form is shown it runs the patch step off the UI thread and then probes the
 * login and game ports. A 750 ms timer polls process state to set the play button and to close the
 * launcher once a client is confirmed up. Launching either starts Conquer.exe directly when
 * Loader5069.dll exists, or starts a helper plus a second copy of this executable with
 * --client-core, whose ready file reports the game process id. With --concept the form is rendered
 * offscreen to a PNG, and with --relogin patching is skipped, the splash is closed and the client
 * is relaunched automatically.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Text;

internal sealed class Launcher5069 : Form
{
    /// <summary>
    /// Reads and writes ini values through the kernel32 profile APIs. GetPrivateProfileInt returns
    /// the fallback argument when the key is absent.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern uint GetPrivateProfileInt(string section, string key, int fallback, string path);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool WritePrivateProfileString(string section, string key, string value, string path);
    /// <summary>
    /// ReleaseCapture and SendMessage are used together to let the user drag the borderless window.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, uint m, IntPtr w, IntPtr l);
    /// <summary>
    /// Application base directory. Every file path in this class is combined with it.
    /// </summary>
    private readonly string root;
    /// <summary>
    /// When true, the timer is never started and OnShown returns at once, so the form is only drawn
    /// to a bitmap.
    /// </summary>
    private readonly bool concept;
    private readonly bool relogin;
    private readonly Image artwork, logo;
    /// <summary>
    /// Parsed config.json. LaunchGame changes a few keys and serializes the whole dictionary back,
    /// so keys it does not touch are written out again.
    /// </summary>
    private readonly Dictionary<string, object> config;
    private readonly ComboBox mode = new ComboBox(), size = new ComboBox();
    private readonly Button play = new Button();
    private readonly Label connection = new Label(), notice = new Label();
    private readonly System.Windows.Forms.Timer stateTimer = new System.Windows.Forms.Timer();
    /// <summary>
    /// Defaults apply when config.json has no DefaultServer object. An empty host makes CheckPort
    /// return false, so the server is reported as unavailable.
    /// </summary>
    private string server = "Redux Local", host = "";
    private string ScreenIni { get { return Path.Combine(root, "tools/screen/ScreenMode5069.ini"); } }
    private int loginPort = 9958, gamePort = 5816;
    /// <summary>
    /// UTC time of the last launch. UpdateClientState shows the "opening" state for 25 seconds from
    /// it and then clears it.
    /// </summary>
    private DateTime? launchAt;
    /// <summary>
    /// Stays true until OnShown finishes the patch step, so timer ticks keep the play button
    /// disabled during patching.
    /// </summary>
    private bool updating = true;
    /// <summary>
    /// startupProcess is the --client-core child and directGame is Conquer.exe started directly.
    /// Each is disposed and nulled by UpdateClientState once it has exited.
    /// </summary>
    private Process startupProcess, directGame;
    private readonly Color ink = Color.FromArgb(230, 235, 238), muted = Color.FromArgb(154, 171, 184), gold = Color.FromArgb(216, 182, 112);
    /// <summary>
    /// Parallel arrays indexed by mode.SelectedIndex: index 0 (window) maps to 0 and index 1
    /// (fullscreen) maps to 5.
    /// </summary>
    private static readonly string[] ScreenModes = new[] { "Janela", "Tela cheia" };
    private static readonly int[] ScreenModeValues = new[] { 0, 5 };
    /// <summary>
    /// Hit boxes in client coordinates for the close and minimize glyphs that OnPaint draws.
    /// </summary>
    private static readonly Rectangle CloseArea = new Rectangle(1072, 14, 30, 28), MinArea = new Rectangle(1034, 14, 30, 28);

    /// <summary>
    /// Returns a new Font on every call, and the caller owns it.
    /// </summary>
    private static Font Ui(float size, bool bold = false) { return new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point); }

    private bool Flag(string key, bool fallback = false)
    {
        // Returns the stored value only when it is a JSON boolean. A missing key or a string such
        // as "true" yields the fallback.
        object v; return config.TryGetValue(key, out v) && v is bool ? (bool)v : fallback;
    }

    private Launcher5069(bool isConcept, bool isRelogin = false)
    {
        root = AppDomain.CurrentDomain.BaseDirectory;
        concept = isConcept;
        relogin = isRelogin;
        Text = "Conquer Online 2.0 - Launcher local";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1120, 720);
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Color.FromArgb(14, 25, 36);
        DoubleBuffered = true;
        // Throws if config.json is missing or invalid. The exception reaches the catch in Main,
        // which shows a message box.
        config = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(root, "config.json")));
        object rawServer;
        if (config.TryGetValue("DefaultServer", out rawServer) && rawServer is Dictionary<string, object>)
        {
            var srv = (Dictionary<string, object>)rawServer;
            // Underscores become spaces, so "Redux_Local" becomes "Redux Local".
            if (srv.ContainsKey("ServerName")) server = Convert.ToString(srv["ServerName"]).Replace('_', ' ');
            if (srv.ContainsKey("LoginHost")) host = Convert.ToString(srv["LoginHost"]);
            // Convert.ToInt32 accepts a JSON number or a numeric string. Any other value throws
            // out of the constructor.
            if (srv.ContainsKey("LoginPort")) loginPort = Convert.ToInt32(srv["LoginPort"]);
            if (srv.ContainsKey("GamePort")) gamePort = Convert.ToInt32(srv["GamePort"]);
        }
        artwork = Image.FromFile(Path.Combine(root, "tools/launcher/assets/conquer-world.png"));
        logo = Image.FromFile(Path.Combine(root, "tools/launcher/assets/conquer-logo.png"));
        // If the icon cannot be extracted, the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Path.Combine(root, "Conquer.exe")); } catch { }

        Label("SEU CLIENTE", 768, 76, 300, 22, 10.0f, muted);
        Label("Pronto para jogar", 764, 106, 330, 46, 24.0f, ink, true);
        connection.SetBounds(768, 206, 300, 24); connection.Text = "";
        connection.Font = Ui(10.0f); connection.ForeColor = muted; Controls.Add(connection);
        Label("Resolução", 768, 266, 300, 23, 11.0f, muted);
        size.SetBounds(768, 294, 304, 38); size.Items.AddRange(new object[] { "1024 × 768", "800 × 600" });
        // A stored Size of 800 selects 800 × 600. Any other value, including the 0 used when the
        // ini is absent, selects 1024 × 768.
        int savedSize = File.Exists(ScreenIni) ? (int)GetPrivateProfileInt("Screen", "Size", 0, ScreenIni) : 0;
        size.SelectedIndex = savedSize == 800 ? 1 : 0;
        Styled(size);
        Label("Modo de exibição", 768, 376, 300, 24, 11.0f, muted);
        mode.SetBounds(768, 409, 304, 38); mode.Items.AddRange(ScreenModes);
        int savedScreenMode = File.Exists(ScreenIni) ? (int)GetPrivateProfileInt("Screen", "Mode", -1, ScreenIni) : -1;
        // A stored Mode of -1 or less, or no ini file at all, falls back to the FullScreen flag in
        // config.json. Otherwise 0 or 1 means window and 2 or more means fullscreen, because
        // LaunchGame stores the mode returned by WideRender.Apply (2 or 5) rather than the raw mode
        // value.
        mode.SelectedIndex = savedScreenMode < 0 ? (Flag("FullScreen") ? 1 : 0) : (savedScreenMode >= 2 ? 1 : 0);
        Styled(mode);
        Label("No jogo: Alt+Enter alterna janela e tela cheia", 768, 462, 304, 22, 9.0f, muted);
        play.SetBounds(768, 559, 304, 61); play.Text = "INICIAR JOGO"; play.Font = Ui(14.0f, true);
        play.BackColor = gold; play.ForeColor = Color.FromArgb(24, 30, 33); play.FlatStyle = FlatStyle.Flat;
        play.FlatAppearance.BorderSize = 0; play.FlatAppearance.MouseOverBackColor = Color.FromArgb(235, 204, 145);
        play.Cursor = Cursors.Hand;
        play.Click += (object s, EventArgs e) => LaunchGame(); Controls.Add(play);
        notice.SetBounds(768, 632, 304, 40); notice.Text = "Suas configurações serão aplicadas ao iniciar."; notice.Font = Ui(9.0f); notice.ForeColor = muted; Controls.Add(notice);
        var folder = new LinkLabel(); folder.SetBounds(768, 683, 304, 23); folder.Text = "Abrir pasta do cliente"; folder.Font = Ui(9.0f);
        folder.LinkColor = Color.FromArgb(185, 198, 208); folder.ActiveLinkColor = gold; folder.VisitedLinkColor = folder.LinkColor;
        folder.LinkClicked += (object s, LinkLabelLinkClickedEventArgs e) => Process.Start(new ProcessStartInfo("explorer.exe", root) { UseShellExecute = true }); Controls.Add(folder);
        stateTimer.Interval = 750; stateTimer.Tick += (object s, EventArgs e) => UpdateClientState(); if (!concept) stateTimer.Start();
        // A left press in the top 60 pixels, outside the two glyph boxes, releases mouse capture
        // and sends WM_NCLBUTTONDOWN with HTCAPTION (2), so Windows moves the borderless form as
        // if its title bar were dragged.
        MouseDown += (object s, MouseEventArgs e) => { if (e.Button == MouseButtons.Left && e.Y < 60 && !CloseArea.Contains(e.Location) && !MinArea.Contains(e.Location)) { ReleaseCapture(); SendMessage(Handle, 0xA1, new IntPtr(2), IntPtr.Zero); } };
        // There are no real caption buttons, so close and minimize are hit-tested on every form
        // click.
        MouseClick += (object s, MouseEventArgs e) => { if (CloseArea.Contains(e.Location)) Close(); else if (MinArea.Contains(e.Location)) WindowState = FormWindowState.Minimized; };
    }

    /// <summary>
    /// Makes the combo box owner-drawn so that the dark item colors are used in the list.
    /// </summary>
    private void Styled(ComboBox box)
    {
        box.DropDownStyle = ComboBoxStyle.DropDownList; box.DrawMode = DrawMode.OwnerDrawFixed; box.ItemHeight = 29;
        box.Font = Ui(12.0f); box.BackColor = Color.FromArgb(25, 41, 54); box.ForeColor = ink; box.FlatStyle = FlatStyle.Flat;
        box.DrawItem += (object sender, DrawItemEventArgs e) => {
            // Index is -1 when there is no item to draw, for example when nothing is selected.
            if (e.Index < 0) return;
            using (var bg = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Color.FromArgb(45, 66, 81) : box.BackColor)) e.Graphics.FillRectangle(bg, e.Bounds);
            TextRenderer.DrawText(e.Graphics, Convert.ToString(box.Items[e.Index]), box.Font, e.Bounds, ink, TextFormatFlags.VerticalCenter);
        };
        // The Contains check keeps a second call from adding the same box again.
        if (!Controls.Contains(box)) Controls.Add(box);
    }

    private Label Label(string text, int x, int y, int w, int h, float size, Color color, bool bold = false)
    {
        var label = new Label { Text = text, Font = Ui(size, bold), ForeColor = color, BackColor = Color.Transparent };
        label.SetBounds(x, y, w, h); Controls.Add(label); return label;
    }

    /// <summary>
    /// async void handler. After each await it checks IsDisposed, because the user may close the
    /// window while the background work is still running.
    /// </summary>
    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (concept) return;
        if (!relogin)
        {
            // The controls are hidden during patching so the client cannot be launched mid-update.
            play.Visible = mode.Visible = size.Visible = false;
            notice.Text = "Verificando atualizações...";
            var update = await Task.Run(() => PatchUpdate.Run(root, message =>
            {
                // The progress callback runs on a pool thread, so the text change is marshalled
                // with BeginInvoke. Failures after the handle is gone are ignored.
                try { BeginInvoke(new Action(() => notice.Text = message)); } catch { }
            }));
            if (IsDisposed) return;
            // A failed update only adds a note to the message. Play is still enabled.
            notice.Text = update.Ok ? update.Message : update.Message + " Você ainda pode jogar.";
        }
        // updating must be cleared before UpdateClientState runs, or the button would stay
        // disabled.
        updating = false;
        play.Visible = mode.Visible = size.Visible = true;
        UpdateClientState();
        // Each port probe can block for up to 500 ms, so CheckServer runs on the thread pool.
        bool available = await Task.Run(() => CheckServer());
        if (IsDisposed) return;
        connection.Text = available ? "Servidor disponível" : "Servidor local indisponível";
        connection.ForeColor = available ? Color.FromArgb(158, 199, 165) : muted;
        // Relogin path: close the splash, end any HudSettingsShortcut helpers, pause, then launch
        // without a click.
        if (relogin)
        {
            notice.Text = "Voltando para a tela de login..."; play.Enabled = false; play.Text = "REABRINDO...";
            await Task.Run(new Action(CloseStartupSplash));
            foreach (var helper in Process.GetProcessesByName("HudSettingsShortcut"))
            {
                // Kill or WaitForExit may throw, for example if the process has already exited or
                // access is denied. The handle is disposed either way.
                try { helper.Kill(); helper.WaitForExit(2000); }
                catch { }
                helper.Dispose();
            }
            await Task.Delay(1200);
            if (!IsDisposed) LaunchGame();
        }
    }

    /// <summary>
    /// Runs on every timer tick and right after a launch. Checks in priority order: patching, the
    /// direct game, the ready file, the finished startup child, and finally the plain button state.
    /// </summary>
    private void UpdateClientState()
    {
        if (updating) { play.Enabled = false; return; }
        if (directGame != null)
        {
            // Process caches MainWindowHandle and HasExited, so Refresh is needed to see the
            // current values.
            directGame.Refresh();
            if (directGame.HasExited)
            {
                directGame.Dispose(); directGame = null; launchAt = null;
                notice.Text = "O cliente fechou durante a abertura. Confira tools/loader.log.";
            }
            else if (directGame.MainWindowHandle != IntPtr.Zero)
            {
                Close(); return;
            }
            else
            {
                play.Enabled = false; play.Text = "ABRINDO CLIENTE..."; return;
            }
        }
        if (startupProcess != null && !startupProcess.HasExited)
        {
            // The ready file is named after the startup child's id, for example
            // startup-4312.ready, and holds the game process id as text.
            string readyFile = Path.Combine(root, "tools/launcher/startup-" + startupProcess.Id + ".ready");
            int gameId;
            if (File.Exists(readyFile) && int.TryParse(File.ReadAllText(readyFile), out gameId))
            {
                try
                {
                    // The id is only accepted if it belongs to a live Conquer.exe from this root.
                    // GetProcessById throws ArgumentException for an id that is gone, and
                    // MainModule can throw Win32Exception. Any of these counts as not ready yet.
                    using (var game = Process.GetProcessById(gameId))
                    if (!game.HasExited &&
                        string.Equals(game.MainModule.FileName, Path.Combine(root, "Conquer.exe"), StringComparison.OrdinalIgnoreCase))
                    {
                        // The file is deleted so it cannot be read again later by a process that
                        // reuses the same id.
                        File.Delete(readyFile);
                        Close();
                        return;
                    }
                }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
                catch (System.ComponentModel.Win32Exception) { }
            }
        }
        if (startupProcess != null && startupProcess.HasExited)
        {
            int code = startupProcess.ExitCode; startupProcess.Dispose(); startupProcess = null;
            // Exit code 0 together with any running Conquer process counts as success, even
            // without a ready file.
            if (code == 0 && Process.GetProcessesByName("Conquer").Length > 0)
            { Close(); return; }
            launchAt = null; notice.Text = "A abertura não foi concluída. Confira launcher-startup.log.";
        }
        // Counts any process named Conquer, including clients started outside this launcher.
        bool running = Process.GetProcessesByName("Conquer").Any(p => { p.Dispose(); return true; });
        if (startupProcess != null)
        {
            play.Enabled = false; play.Text = "ABRINDO CLIENTE...";
        }
        else if (running)
        {
            play.Enabled = true; play.Text = "ABRIR OUTRO CLIENTE";
            notice.Text = "Já há um cliente aberto. Este botão abre mais um (multi-cliente).";
            launchAt = null;
        }
        else if (launchAt.HasValue && DateTime.UtcNow - launchAt.Value < TimeSpan.FromSeconds(25))
        {
            play.Enabled = false; play.Text = "ABRINDO CLIENTE...";
        }
        else
        {
            play.Enabled = true; play.Text = "INICIAR JOGO";
            if (launchAt.HasValue)
            {
                notice.Text = "Conclua a abertura na janela do cliente ou tente novamente.";
                launchAt = null;
            }
        }
    }

    /// <summary>
    /// Checks the required files, backs up config.json, writes the chosen settings to config.json
    /// and two ini files, then starts the client by one of two routes. step always names the
    /// current phase, so the error message says what failed.
    /// </summary>
    private void LaunchGame()
    {
        string loader = Path.Combine(root, "ConquerLoader.exe");
        string helper = Path.Combine(root, "tools/hud/HudSettingsShortcut.exe");
        // When Loader5069.dll is present, the loader and the helper are not required.
        bool direct = File.Exists(Path.Combine(root, "Loader5069.dll"));
        if (!direct && (!File.Exists(loader) || !File.Exists(helper)))
        { notice.Text = "Arquivos do cliente incompletos. Confira a pasta do cliente."; return; }
        string step = "backup das configurações";
        try
        {
            string configFile = Path.Combine(root, "config.json");
            string backup = configFile + ".before-own-launcher.bak";
            // The backup is made only once, so it keeps the config from before the first launch.
            if (!File.Exists(backup)) File.Copy(configFile, backup);
            bool wide = size.SelectedIndex == 0;
            config["HighResolution"] = wide;
            config["FHDResolution"] = false;
            // FullScreen is always written as false. The chosen display mode is stored as Mode in
            // the screen ini instead.
            config["FullScreen"] = false;
            config["FPSUnlock"] = false;
            step = "salvar modo de tela";
            Directory.CreateDirectory(Path.GetDirectoryName(ScreenIni));
            WritePrivateProfileString("Screen", "Size", wide ? "1024" : "800", ScreenIni);
            // GameSetup.ini records 2 for 1024 × 768 and 0 for 800 × 600.
            WritePrivateProfileString("ScreenMode", "ScreenModeRecord", wide ? "2" : "0",
                Path.Combine(root, "ini/GameSetup.ini"));
            step = "salvar resolucao da tela cheia";
            // Passes true only for 1024 × 768 with fullscreen. 800 × 600 with fullscreen passes
            // false.
            var fullScreenMode = WideRender.Apply(
                root,
                ScreenIni,
                wide && ScreenModeValues[mode.SelectedIndex] != 0);
            // Window mode writes 0; fullscreen writes the mode WideRender.Apply returned, which
            // the constructor reads back as 2 or more and treats as fullscreen.
            WritePrivateProfileString("Screen", "Mode",
                (ScreenModeValues[mode.SelectedIndex] == 0 ? 0 : fullScreenMode).ToString(), ScreenIni);
            step = "salvar config.json";
            // UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllText(configFile, new JavaScriptSerializer().Serialize(config), new UTF8Encoding(false));
            if (direct)
            {
                step = "abrir o cliente";
                // The Process object is kept so UpdateClientState can watch for the client window
                // or for an early exit.
                directGame = Process.Start(new ProcessStartInfo(Path.Combine(root, "Conquer.exe"), "blacknull")
                { WorkingDirectory = root, UseShellExecute = false });
                // Calls UpdateClientState at once, so the button switches to "opening" without
                // waiting for the next tick.
                launchAt = DateTime.UtcNow; notice.Text = "Abrindo seu cliente com o perfil selecionado."; UpdateClientState();
                return;
            }
            step = "abrir auxiliar Settings";
            // The helper receives the quoted client path. It is not tracked, so its handle is
            // disposed immediately.
            Process.Start(new ProcessStartInfo(helper, "\"" + Path.Combine(root, "Conquer.exe") + "\"")
            { WorkingDirectory = root, UseShellExecute = false, CreateNoWindow = true }).Dispose();
            step = "abrir rotina interna do cliente";
            // Starts this same executable again; Main routes --client-core to ClientStartup.Run.
            // The child's id names the ready file polled later.
            startupProcess = Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--client-core")
            { WorkingDirectory = root, UseShellExecute = false, CreateNoWindow = true });
            launchAt = DateTime.UtcNow; notice.Text = "Abrindo seu cliente com o perfil selecionado."; UpdateClientState();
        }
        catch (Exception ex)
        {
            // For example, a failed save gives "Falha ao salvar config.json." followed by the
            // exception text.
            string message = "Falha ao " + step + ".\r\n\r\n" + ex.Message;
            // A failure to write the log is ignored, so the message box is still shown.
            try { File.AppendAllText(Path.Combine(root, "tools/launcher/launch-error.log"),
                DateTime.Now + " | " + step + Environment.NewLine + ex + Environment.NewLine); }
            catch { }
            notice.Text = "Falha ao " + step + ". Veja o erro completo na janela.";
            play.Enabled = true;
            MessageBox.Show(this, message, "Erro ao iniciar o cliente", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Draws the artwork on the left 728 pixels and a flat panel on the right 392 pixels.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e); Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias; g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        // Source width that matches the 728:720 target at full height. For a 1920×1080 image: 1080
        // × 728 / 720 = 1092, so sourceX = (1920 − 1092) / 2 = 414 and the center is cropped.
        int scaledWidth = (int)(artwork.Height * 728.0f / 720.0f);
        int sourceX = Math.Max(0, (artwork.Width - scaledWidth) / 2);
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        g.DrawImage(artwork, new Rectangle(0, 0, 728, 720), new Rectangle(sourceX, 0, scaledWidth, artwork.Height), GraphicsUnit.Pixel);
        // A top-to-bottom gradient darkens the lower part of the art, and the next fill darkens
        // its left side.
        using (var vignette = new LinearGradientBrush(new Rectangle(0, 0, 728, 720), Color.FromArgb(35, 2, 12, 19), Color.FromArgb(215, 3, 12, 20), 90)) g.FillRectangle(vignette, 0, 0, 728, 720);
        using (var left = new LinearGradientBrush(new Rectangle(0, 0, 728, 720), Color.FromArgb(90, 3, 12, 20), Color.FromArgb(4, 3, 12, 20), 0f)) g.FillRectangle(left, 0, 0, 728, 720);
        using (var panel = new SolidBrush(Color.FromArgb(14, 25, 36))) g.FillRectangle(panel, 728, 0, 392, 720);
        // The 1119×719 border rectangle fits the 1120×720 client, because DrawRectangle covers one
        // pixel beyond its size.
        using (var line = new Pen(Color.FromArgb(55, 70, 79))) { g.DrawLine(line, 728, 0, 728, 720); g.DrawRectangle(line, 0, 0, 1119, 719); g.DrawLine(line, 768, 246, 1072, 246); g.DrawLine(line, 768, 361, 1072, 361); }
        g.DrawImage(logo, new Rectangle(36, 35, 260, 94));
        using (var headline = new Font("Georgia", 36.0f, FontStyle.Regular))
        using (var brush = new SolidBrush(Color.FromArgb(245, 236, 214))) g.DrawString("A jornada\ncontinua.", headline, brush, new RectangleF(45, 423, 640, 130));
        using (var sub = Ui(12.0f))
        using (var brush = new SolidBrush(Color.FromArgb(201, 206, 207))) g.DrawString("Jogue grátis!", sub, brush, new RectangleF(49, 577, 625, 60));
        using (var iconPen = new Pen(Color.FromArgb(171, 188, 199), 1.5f))
        {
        // One dash for minimize and two diagonals for close, placed inside MinArea and CloseArea.
        g.DrawLine(iconPen, 1043, 29, 1055, 29);
        g.DrawLine(iconPen, 1081, 23, 1093, 35);
        g.DrawLine(iconPen, 1093, 23, 1081, 35);
        }
    }

    protected override void Dispose(bool disposing)
    { if (disposing) { stateTimer.Dispose(); artwork.Dispose(); logo.Dispose(); } base.Dispose(disposing); }

    [STAThread]
    private static void Main(string[] args)
    {
        // The --client-core child returns before any form is created.
        if (args.Length > 0 && args[0] == "--client-core")
        {
            ClientStartup.Run();
            return;
        }
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        bool concept = args.Length > 0 && args[0] == "--concept";
        bool relogin = args.Length > 0 && args[0] == "--relogin";
        try
        {
            using (var form = new Launcher5069(concept, relogin))
            {
                if (concept)
                {
                    // Concept mode places the form far offscreen, keeps it out of the taskbar,
                    // pumps messages once, reads Handle to force creation, and saves a PNG to
                    // args[1]. A missing args[1] throws and lands in the catch below.
                    form.StartPosition = FormStartPosition.Manual;
                    form.Location = new Point(-16000, -16000);
                    form.ShowInTaskbar = false;
                    form.Show();
                    Application.DoEvents();
                    IntPtr force = form.Handle;
                    using (var bitmap = new Bitmap(form.ClientSize.Width, form.ClientSize.Height))
                    { form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size)); bitmap.Save(args[1], ImageFormat.Png); }
                    form.Close();
                }
                else Application.Run(form);
            }
        }
        catch (Exception ex)
        {
            // In concept mode errors go to stderr with exit code 1. Otherwise they are shown in a
            // message box.
            if (concept) { Console.Error.WriteLine(ex); Environment.ExitCode = 1; }
            else MessageBox.Show(ex.Message, "Launcher Conquer 2.0", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Returns true only if a TCP connect completes within 500 ms. A blank host, a timeout, or any
    /// exception, such as a refused connection surfacing from EndConnect, returns false.
    /// </summary>
    private static bool CheckPort(string hostname, int port)
    {
        if (string.IsNullOrWhiteSpace(hostname)) return false;
        try
        {
            using (var client = new TcpClient())
            {
                var result = client.BeginConnect(hostname, port, null, null);
                using (result.AsyncWaitHandle)
                {
                    if (!result.AsyncWaitHandle.WaitOne(500)) return false;
                    client.EndConnect(result);
                    return true;
                }
            }
        }
        catch { return false; }
    }

    private bool CheckServer()
    {
        // Both ports must accept a connection. If the login port fails, the game port is not
        // tried, so the worst case is about one second.
        return CheckPort(host, loginPort) && CheckPort(host, gamePort);
    }

    /// <summary>
    /// Records Conquer processes that currently have a main window, then polls every 250 ms, up to
    /// 160 times (about 40 seconds). When one loses its window, it waits 1.5 s and kills it if it
    /// is still windowless. It stops early once any recorded process has exited.
    /// </summary>
    private static void CloseStartupSplash()
    {
        var splashes = new List<int>();
        foreach (var process in Process.GetProcessesByName("Conquer"))
        {
            try { if (process.MainWindowHandle != IntPtr.Zero) splashes.Add(process.Id); } catch { }
            process.Dispose();
        }
        if (splashes.Count == 0) return;
        for (int attempt = 0; attempt < 160; attempt++)
        {
            Thread.Sleep(250);
            foreach (int id in splashes)
            {
                try
                {
                    using (var process = Process.GetProcessById(id))
                    {
                        if (process.HasExited) return;
                        process.Refresh();
                        if (process.MainWindowHandle == IntPtr.Zero)
                        {
                            Thread.Sleep(1500);
                            process.Refresh();
                            if (!process.HasExited && process.MainWindowHandle == IntPtr.Zero)
                                process.Kill();
                            return;
                        }
                    }
                }
                catch (ArgumentException) { return; }
                catch { }
            }
        }
    }
}
