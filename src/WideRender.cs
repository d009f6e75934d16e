/*
 * Works out a render size for full-screen play from the current display and a WideScale setting,
 * and records it in ini/GameSetup.ini. It also writes ini/GUIWide.ini, a copy of ini/GUI.ini whose
 * window rectangles fit that size. Apply reads the scale through the kernel32 profile functions
 * and queries the display with EnumDisplaySettings. It then calls WriteWideGui, which finds each
 * window's x/y/w/h lines and passes them to Anchor, where rules map a rectangle laid out for
 * 1024×768 onto the larger size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

static class WideRender
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern bool WritePrivateProfileString(string section, string key, string value, string path);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern uint GetPrivateProfileString(string section, string key, string fallback,
        StringBuilder value, uint size, string path);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool EnumDisplaySettings(string device, int mode, ref DEVMODE info);

    /// <summary>
    /// Managed copy of the display variant of Win32 DEVMODE. Only PelsWidth and PelsHeight are
    /// read, but every earlier field must match the native layout for their offsets to be right.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public short SpecVersion, DriverVersion, Size, DriverExtra;
        public int Fields;
        public int PositionX, PositionY, Orientation, FixedOutput;
        public short Color, Duplex, YResolution, TTOption, Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
        public short LogPixels;
        public int BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency;
        public int ICMMethod, ICMIntent, MediaType, DitherType, Reserved1, Reserved2;
        public int PanningWidth, PanningHeight;
    }

    /// <summary>
    /// Returns 2 only when the computed size equals the display's current mode; otherwise,
    /// including every case that removes the wide keys, it returns 5.
    /// </summary>
    public static int Apply(string root, string screenIni, bool fullScreen)
    {
        string gameSetup = Path.Combine(root, "ini/GameSetup.ini");
        StringBuilder raw = new StringBuilder(32);
        // A missing file or key yields "1", and unparsable text also falls back to 1.
        GetPrivateProfileString("Screen", "WideScale", "1", raw, 32, screenIni);
        double scale;
        if (!double.TryParse(raw.ToString(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out scale)) scale = 1;

        // Size must hold the struct length before the call; mode -1 asks for the current display
        // settings.
        DEVMODE mode = new DEVMODE { Size = (short)Marshal.SizeOf(typeof(DEVMODE)) };
        // Passing null as the value deletes the key, so these cases leave GameSetup.ini with no
        // wide size at all.
        if (!fullScreen || scale < 1 || !EnumDisplaySettings(null, -1, ref mode) || mode.PelsHeight <= 768)
        {
            WritePrivateProfileString("ScreenMode", "WideWidth", null, gameSetup);
            WritePrivateProfileString("ScreenMode", "WideHeight", null, gameSetup);
            return 5;
        }
        // For a 1920×1080 display, scale 1 gives 1080 and 1920, equal to the display. Scale 1.5
        // gives 720, raised to 768, then 768×1920/1080 = 1365.33 → 1365 → even 1364. Keeping W
        // even makes dx even in Anchor, so dx/2 is exact.
        int height = Math.Max(768, (int)Math.Round(mode.PelsHeight / scale));
        int width = Math.Max(1024, (int)Math.Round(height * (double)mode.PelsWidth / mode.PelsHeight) / 2 * 2);
        WriteWideGui(root, width, height);
        WritePrivateProfileString("ScreenMode", "WideWidth", width.ToString(), gameSetup);
        WritePrivateProfileString("ScreenMode", "WideHeight", height.ToString(), gameSetup);
        return (width == mode.PelsWidth && height == mode.PelsHeight) ? 2 : 5;
    }

    /// <summary>
    /// Shifts a 1024×768-layout rectangle by all, half or none of the spare width dx and height dy.
    /// Windows covering the whole layout stretch to W×H; full-width bars in the lower half move
    /// down and centre. For other windows the first matching rule wins: bottom, top centre, right
    /// edge, screen centre (x above 0), else unmoved. At 1920×1080 (dx 896, dy 312), x=100,y=600
    /// becomes 548,912, and x=900,w=124 becomes 1796.
    /// </summary>
    static int[] Anchor(int x, int y, int w, int h, int W, int H)
    {
        int dx = W - 1024, dy = H - 768;
        if (w >= 1024 && h >= 768) return new[] { 0, 0, W, H };
        if (w >= 1024)
        {
            if (y >= 384) return new[] { x + dx / 2, y + dy, w, h };
            return new[] { x, y, w, h };
        }
        double cx = x + w / 2.0, cy = y + h / 2.0;
        if (y >= 560 || y + h >= 690) return new[] { x + dx / 2, y + dy, w, h };
        if (y < 200 && Math.Abs(cx - 512) <= 200) return new[] { x + dx / 2, y, w, h };
        if (x + w >= 1000 && x >= 512) return new[] { x + dx, y, w, h };
        if (Math.Abs(cx - 512) <= 160 && Math.Abs(cy - 384) <= 200 && x > 0)
            return new[] { x + dx / 2, y + dy / 2, w, h };
        return new[] { x, y, w, h };
    }

    static void WriteWideGui(string root, int W, int H)
    {
        Encoding enc = Encoding.GetEncoding(28591);
        // Splitting on '\n' alone leaves any '\r' at line ends; the same encoding reads and
        // writes, and lines not rewritten are joined back unchanged.
        string[] lines = File.ReadAllText(Path.Combine(root, "ini/GUI.ini"), enc).Split('\n');

        // Only the declared x/y/w/h of each window.
        var rects = new Dictionary<int, Dictionary<char, int>>();
        // Number of the [0-N] section being read, or -1 after any other bracketed line, so keys
        // there are ignored.
        int current = -1;
        var section = new Regex(@"^\[0-(\d+)\]");
        // Matches only at line start; anything after the number is dropped when the line is
        // rewritten.
        var key = new Regex(@"^([xywh])=\s*(-?\d+)");
        for (int i = 0; i < lines.Length; i++)
        {
            if (lines[i].StartsWith("["))
            {
                Match m = section.Match(lines[i]);
                current = m.Success ? int.Parse(m.Groups[1].Value) : -1;
            }
            else if (current >= 0)
            {
                Match m = key.Match(lines[i]);
                if (m.Success)
                {
                    if (!rects.ContainsKey(current)) rects[current] = new Dictionary<char, int>();
                    // Keeps the line index, not the value. A repeated key keeps its last line, and
                    // two sections with the same number merge.
                    rects[current][m.Groups[1].Value[0]] = i;
                }
            }
        }

        foreach (Dictionary<char, int> r in rects.Values)
        {
            // Windows missing any of the four keys are copied unchanged.
            if (r.Count < 4) continue;
            Func<char, int> val = c => int.Parse(key.Match(lines[r[c]]).Groups[2].Value);
            int[] rect = Anchor(val('x'), val('y'), val('w'), val('h'), W, H);
            string chars = "xywh";
            for (int i = 0; i < 4; i++)
            {
                int line = r[chars[i]];
                lines[line] = chars[i] + "=" + rect[i] + (lines[line].EndsWith("\r") ? "\r" : "");
            }
        }
        File.WriteAllText(Path.Combine(root, "ini/GUIWide.ini"), string.Join("\n", lines), enc);
    }
}
