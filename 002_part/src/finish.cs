using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

/// <summary>
/// The window shown once a set-up has done its job. It reads the finish.json
/// the set-up writes, shows a heading and a sentence about where the
/// programme has been placed, and offers to start the programme just
/// installed or to close the window.
/// </summary>
public static class Finish
{
    private const string Name = "Calsavel CFD";
    private const string StartText = "Start " + Name;
    private const string CloseText = "Close";

    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    private static readonly Color Ink = Color.FromArgb(13, 31, 51);
    private static readonly Color Blue = Color.FromArgb(30, 94, 184);
    private static readonly Color Line = Color.FromArgb(221, 228, 236);

    /// <summary>
    /// Every field starts as "", so a missing file or key leaves empty strings and never null; the
    /// checks below all compare with "".
    /// </summary>
    private sealed class Info
    {
        public string Version = "";
        public string AppExe = "";
        public string StartMenu = "";
        public string Desktop = "";
    }

    /// <summary>
    /// Reads the set-up's finish.json. Kept deliberately small here, with no
    /// general parser: the only fields read are the ones under our control.
    /// </summary>
    private static Info Read(string path)
    {
        var i = new Info();
        // With no finish.json the window still opens, with the bare heading and no Start button.
        if (!File.Exists(path)) return i;
        string text = File.ReadAllText(path);
        Func<string, string> get = k =>
        {
            // Takes the first "key": "value" pair anywhere in the text, at any depth. A key whose
            // value is a number, true, false or null gives "". Escaped quotes inside the value
            // stay part of it because the group takes backslash pairs whole.
            var m = Regex.Match(text, "\"" + k + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            return m.Success ? JsonUnescape(m.Groups[1].Value) : "";
        };
        i.Version = get("version");
        i.AppExe = get("app_exe");
        i.StartMenu = get("start_menu");
        i.Desktop = get("desktop_shortcut");
        return i;
    }

    /// <summary>Undoes the JSON escaping of the strings read above.</summary>
    private static string JsonUnescape(string s)
    {
        var b = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // A lone backslash at the very end is kept as it is.
            if (c != '\\' || i + 1 >= s.Length) { b.Append(c); continue; }
            char n = s[++i];
            switch (n)
            {
                case 'n': b.Append('\n'); break;
                case 't': b.Append('\t'); break;
                case 'r': b.Append('\r'); break;
                case 'b': b.Append('\b'); break;
                case 'f': b.Append('\f'); break;
                case 'u':
                    int code;
                    if (i + 4 < s.Length && int.TryParse(s.Substring(i + 1, 4),
                        System.Globalization.NumberStyles.HexNumber, null, out code))
                    { b.Append((char)code); i += 4; }
                    else b.Append('u');
                    break;
                // This covers \", \\ and \/, which stand for the character itself.
                default: b.Append(n); break;
            }
        }
        return b.ToString();
    }

    /// <summary>The heading on the window.</summary>
    private static string Heading(Info i)
    {
        // With version "2.1" this gives "Calsavel CFD 2.1 is installed". With no version it gives
        // "Calsavel CFD is installed".
        return Name + (i.Version != "" ? " " + i.Version : "") + " is installed";
    }

    /// <summary>Where it has been placed, in one sentence the user can find.</summary>
    private static string Sentence(Info i)
    {
        // With no Start menu entry the sentence names the folder instead, and with no folder either
        // there is none. The Desktop is mentioned only together with the Start menu.
        if (i.StartMenu == "") return i.AppExe == "" ? "" : "It is in " + Path.GetDirectoryName(i.AppExe) + ".";
        if (i.Desktop != "") return "You find it in the Start menu and on the Desktop: " + Name + ".";
        return "You find it in the Start menu: " + Name + ".";
    }

    /// <summary>True when the programme itself is on the disk.</summary>
    private static bool HaveApp(Info i)
    {
        // The file must exist now, so the Start button is offered only for a programme on the
        // disk. Describe and Build both rely on this.
        return i.AppExe != "" && File.Exists(i.AppExe);
    }

    /// <summary>
    /// What the window says, headless: the caption, the heading, the sentence
    /// and the buttons, no form shown.
    /// </summary>
    public static string[] Describe(string finishJson)
    {
        var i = Read(finishJson);
        var lines = new List<string>();
        // The same caption as the form's Text. The lines follow the window from top to bottom.
        lines.Add("Calsavel CFD is installed");
        lines.Add(Heading(i));
        lines.Add(Sentence(i));
        if (HaveApp(i)) lines.Add(StartText);
        lines.Add(CloseText);
        return lines.ToArray();
    }

    /// <summary>
    /// Shows the window and returns once the user has closed it; false when
    /// the window could not be shown.
    /// </summary>
    public static bool Show(string finishJson)
    {
        try
        {
            // This must run before any window is made. If it fails, the DPI read below comes out
            // as 96 and s as 1.
            try { SetProcessDPIAware(); }
            catch { }
            Application.EnableVisualStyles();
            var info = Read(finishJson);
            // The scaling of the first screen, obtained by GDI.
            float s;
            // At 144 dpi, s is 1.5.
            using (var gg = Graphics.FromHwnd(IntPtr.Zero)) s = gg.DpiX / 96f;
            using (Form f = Build(info, s, Screen.PrimaryScreen.WorkingArea))
                Application.Run(f);
            return true;
        }
        catch (Exception ex)
        {
            // A window that will not open has not ruined the set-up: the
            // files are in place, the shortcut is where the instructions say.
            Console.WriteLine();
            Console.WriteLine("  (The window could not open: " + ex.Message + ")");
            // Main shows nothing more on false. It only picks the Enter prompt.
            return false;
        }
    }

    /// <summary>Reads an image held inside the set-up file.</summary>
    private static Image Res(string name)
    {
        // The stream stays open: GDI+ reads the image from it for as long as the image is drawn.
        Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        return s != null ? Image.FromStream(s) : null;
    }

    /// <summary>The window's place so that it sits in the middle of the usable area.</summary>
    private static Point Place(Size sz, Rectangle wa)
    {
        // Max keeps the top-left corner inside the area when the window is larger than it. For a
        // 600 x 300 window in a 1920 x 1040 area at 0,0, the window goes to 660,370.
        return new Point(wa.Left + Math.Max(0, (wa.Width - sz.Width) / 2),
                         wa.Top + Math.Max(0, (wa.Height - sz.Height) / 2));
    }

    /// <summary>
    /// Builds the window, every size and gap multiplied with the screen's
    /// scaling s. The window draws nothing itself, so Fit can build one
    /// without showing it and measure what would be drawn.
    /// </summary>
    private static Form Build(Info info, float s, Rectangle wa)
    {
        // The usable width, as this form's own units.
        float avail = Math.Min(520f, wa.Width / s - 40f);
        // The form's own scaling is off because every size is already multiplied by s, and scaling
        // again would double it. For avail, a 1280-pixel area at s = 2 gives 600, which is capped
        // to 520.
        var form = new Form
        {
            Text = "Calsavel CFD is installed",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false,
            StartPosition = FormStartPosition.Manual,
            ShowInTaskbar = true,
            BackColor = Color.White,
            AutoScaleMode = AutoScaleMode.None,
            Font = P("Segoe UI", 10),
            KeyPreview = true,
        };
        // If the icon cannot be read, the window keeps the default icon.
        try { form.Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); }
        catch { }

        // The 24 on the left and right is the 48 taken off avail for the sentence's width.
        var root = new TableLayoutPanel
        {
            ColumnCount = 1, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(Q(24), Q(20), Q(24), Q(20)),
            BackColor = Color.White,
        };

        // The heading, with the icon beside it.
        var head = new FlowLayoutPanel
        {
            AutoSize = true, WrapContents = false,
            Margin = new Padding(0, 0, 0, Q(10)),
        };
        // Without the image the heading stands alone.
        Image ico = Res("koi64.png");
        if (ico != null)
            head.Controls.Add(new PictureBox
            {
                Image = ico, SizeMode = PictureBoxSizeMode.Zoom,
                Size = new Size(Q(48), Q(48)),
                Margin = new Padding(0, 0, Q(12), 0),
            });
        head.Controls.Add(new Label
        {
            Text = Heading(info), Font = P("Segoe UI Semibold", 17), ForeColor = Ink,
            AutoSize = true, Margin = new Padding(0, Q(6), 0, 0),
        });
        root.Controls.Add(head);

        // The sentence. MaximumSize is what lets it break at the window's
        // width.
        root.Controls.Add(new Label
        {
            Text = Sentence(info), Font = P("Segoe UI", 11.5f), ForeColor = Ink,
            MaximumSize = new Size(Q(avail - 48), 0), AutoSize = true,
            Margin = new Padding(0, 0, 0, Q(18)),
        });

        var buttons = new FlowLayoutPanel
        {
            AutoSize = true, WrapContents = false,
            Margin = new Padding(0),
        };
        if (HaveApp(info))
        {
            Button start = Btn(StartText, true);
            // The window closes after the attempt either way. A failed start has already shown its
            // message box by then.
            start.Click += delegate { Launch(info.AppExe); form.Close(); };
            buttons.Controls.Add(start);
            // Enter starts the programme and Esc closes the window.
            form.AcceptButton = start;
        }
        Button close = Btn(CloseText, false);
        close.Click += delegate { form.Close(); };
        buttons.Controls.Add(close);
        form.CancelButton = close;
        root.Controls.Add(buttons);

        form.Controls.Add(root);
        form.AutoSize = true;
        form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // Load comes after AutoSize has set the final size and before the window shows. Manual
        // makes this Location count.
        form.Load += delegate { form.Location = Place(form.Size, wa); };
        // The window comes from a console process, so it is kept on top and activated to stand in
        // front.
        form.TopMost = true;
        form.Shown += delegate { form.Activate(); };
        return form;

        // A font at the scaling: the point size multiplied with it.
        Font P(string family, float pt)
        {
            // Sizes are in pixels so that nothing scales the font a second time. 10 pt at s = 1.5
            // gives 10 × 1.5 × 96 / 72 = 20 px.
            return new Font(family, pt * s * 96f / 72f, FontStyle.Regular,
                            GraphicsUnit.Pixel);
        }

        // A length in the window's own units at the scaling.
        int Q(float v)
        {
            // 24 at s = 1.25 gives 30.
            return (int)Math.Round(v * s);
        }

        // A button at the scaling: blue with white text for the primary one,
        // white with a light outline otherwise, the size according to the
        // text.
        Button Btn(string text, bool primary)
        {
            var b = new Button
            {
                Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(Q(10), Q(4), Q(10), Q(4)),
                Margin = new Padding(0, 0, Q(10), 0),
                FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
            };
            // These colours show because of FlatStyle.Flat.
            b.FlatAppearance.BorderColor = primary ? Blue : Line;
            if (primary)
            {
                b.BackColor = Blue; b.ForeColor = Color.White;
                b.Font = P("Segoe UI Semibold", 10);
            }
            else
            {
                b.BackColor = Color.White; b.ForeColor = Ink;
            }
            return b;
        }
    }

    /// <summary>
    /// Builds the window for the given scaling and working area without
    /// showing it, and lists its size, its place and the faults found:
    /// a window that does not fit, controls outside it and cut texts.
    /// </summary>
    public static string[] Fit(string finishJson, float scale, int waWidth, int waHeight)
    {
        var lines = new List<string>();
        var waRect = new Rectangle(0, 0, waWidth, waHeight);
        using (Form f = Build(Read(finishJson), scale, waRect))
        {
            // This forces layout, so the sizes are final without showing the form.
            f.PerformLayout();
            // Real pixels: the frame around the client area scaled from the
            // current screen's scaling to the one asked for.
            float s;
            using (var gg = Graphics.FromHwnd(IntPtr.Zero)) s = gg.DpiX / 96f;
            // The client area already has the asked scaling; only the frame comes from the current
            // screen. A 16 px frame at current s = 1 and scale 1.5 gives 24 px.
            int w = f.ClientSize.Width + (int)Math.Ceiling((f.Width - f.ClientSize.Width) * scale / s);
            int h = f.ClientSize.Height + (int)Math.Ceiling((f.Height - f.ClientSize.Height) * scale / s);
            // Placed in a working area at 0,0, the same way Show places it.
            Point at = Place(new Size(w, h), waRect);
            lines.Add("window " + w + " x " + h + " at " + at.X + "," + at.Y + " on " + waWidth + " x " + waHeight + ", scale " + scale.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            if (!waRect.Contains(new Rectangle(at, new Size(w, h))))
                lines.Add("fault: the window (" + w + " x " + h + ") does not fit the working area (" + waWidth + " x " + waHeight + ")");
            Measure(f, f, Point.Empty, lines);
        }
        return lines.ToArray();
    }

    /// <summary>
    /// Lists the controls with their element names (text, button, then the
    /// control types), flags the ones that lie outside the form, and flags
    /// texts that are cut.
    /// </summary>
    private static void Measure(Form f, Control parent, Point origin,
                                List<string> lines)
    {
        foreach (Control c in parent.Controls)
        {
            // origin adds up the parents' places, so r is in the form's client coordinates.
            var r = new Rectangle(origin.X + c.Left, origin.Y + c.Top, c.Width, c.Height);
            if (c is Label || c is Button)
            {
                string kind = (c is Button) ? "button" : "text";
                string item = kind + " \"" + c.Text + "\"";
                lines.Add(item + " " + r.Width + " x " + r.Height + " at " + r.X + "," + r.Y);
                if (!f.ClientRectangle.Contains(r))
                    lines.Add("fault: " + item + " lies outside the window");
                // Labels are measured word-wrapped at their own width, so a wrapped text counts as
                // cut only when its height runs short.
                Size need = (c is Button)
                    ? c.GetPreferredSize(Size.Empty)
                    : (((Label)c).UseCompatibleTextRendering
                        ? MeasureCompatible(c)
                        : TextRenderer.MeasureText(c.Text, c.Font,
                            new Size(c.Width, int.MaxValue), TextFormatFlags.WordBreak));
                if (need.Width > c.Width || need.Height > c.Height)
                    lines.Add("fault: " + item + " is cut (it needs " + need.Width + " x " + need.Height + ", it has " + c.Width + " x " + c.Height + ")");
            }
            else if (!f.ClientRectangle.Contains(r))
            {
                lines.Add("fault: a " + c.GetType().Name + " lies outside the window");
            }
            // This descends into every control, so nested panels are checked too.
            Measure(f, c, r.Location, lines);
        }
    }

    /// <summary>
    /// The size the compatible rendering needs for the text in the control's
    /// own width, measured with Graphics.MeasureString.
    /// </summary>
    private static Size MeasureCompatible(Control c)
    {
        // GDI+ measuring is used here to match the compatible rendering of the label.
        using (var g = Graphics.FromHwnd(IntPtr.Zero))
            return Size.Ceiling(g.MeasureString(c.Text, c.Font, c.Width));
    }

    /// <summary>
    /// Starts the installed programme through the shell, in its own folder.
    /// A fault is shown in a message box.
    /// </summary>
    private static void Launch(string file)
    {
        // Set to "1" only for a test run. It appends a line with a sortable timestamp and the path
        // to the temp folder.
        if (Environment.GetEnvironmentVariable("CALSAVEL_FINISH_DRYRUN") == "1")
        {
            // A measuring run of the test: what would have been opened goes
            // to a file, and nothing is opened.
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "calsavel-cfd-finish.log"),
                DateTime.Now.ToString("s") + "  start: " + file + Environment.NewLine);
            return;
        }
        try
        {
            // The programme runs in its own folder, so relative paths in it resolve there.
            Process.Start(new ProcessStartInfo(file)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(file),
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not start it: " + ex.Message, Name,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
