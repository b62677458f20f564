using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace Calsavel
{
    /// <summary>
    /// Things the tool cannot do yet, named the moment they are picked, with what today does instead and when the
    /// feature comes. Not a silent nothing and not a blind "not implemented". One card, the same words wherever a
    /// disabled control reaches: the menu, the sentence under Boundary setting, the Export sheet, the Run result.
    /// </summary>
    public static class Coming
    {
        /// <summary>Test switch: when set, this one card is shown, drawn to the named PNG, and closed.</summary>
        public static string TestSnap;
        /// <summary>
        /// The path is built again on every read and is never cached.
        /// </summary>
        static string WishFile { get { return SoloPaths.Under("wishes.json"); } }

        public sealed class Feature
        {
            public string Key, Title, What, Today, When;
        }

        /// <summary>
        /// Keyed by Key. A duplicate Key makes ToDictionary throw when the class is first used.
        /// </summary>
        public static readonly Dictionary<string, Feature> All = new Feature[]
        {
            new Feature { Key = "rotating", Title = "Rotating parts", When = "when users ask for it",
                What = "An impeller, fan wheel or rotor turning at its rpm about an axis (a frozen rotor first).",
                Today = "A fan is modelled by its curve, at an inlet." },
            new Feature { Key = "assembly", Title = "Studies inside the assembly window", When = "in a coming build",
                What = "The study tree and face picking in the assembly itself, without opening its CFD model.",
                Today = "Open the assembly's STEP file: each solid of it is a body of the part, and the study is set up there." },
            new Feature { Key = "stress", Title = "Wall pressures to Stress Analysis", When = "in a coming build",
                What = "The run's wall pressures become face loads for a stress analysis, linked to the CFD case.",
                Today = "Read the wall pressures from the 3D view or the report and enter them as loads by hand." },
            new Feature { Key = "cloud", Title = "Solving in the cloud", When = "with the pricing",
                What = "Runs too big for this PC on Calsavel's servers, with the time and the price shown before you start.",
                Today = "Runs use this PC's cores." },
            new Feature { Key = "particles", Title = "Particles carried by the flow: dust, droplets, sand", When = "when users ask for it",
                What = "Particles of a size and material released at an inlet and carried by the solved flow: where they go, " +
                       "what share leaves through each outlet, where they hit the walls (separators, cyclones, dust, erosion).",
                Today = "The 3D view's moving particles (Streamlines › look) show massless tracers: where the air goes, not where heavier particles go." },
        }.ToDictionary(f => f.Key);

        /// <summary>Shows the card modally: what it is, when it comes, what today does. Close is the only way out.</summary>
        public static void Show(string key, IWin32Window owner = null)
        {
            Feature f;
            // An unknown key shows nothing and records nothing.
            if (!All.TryGetValue(key, out f)) return;
            using (var box = new PanelForm { Text = "Calsavel: " + f.Title, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Card.Bg, Font = new System.Drawing.Font("Segoe UI", 9.5f),
                StartPosition = FormStartPosition.CenterScreen, ShowInTaskbar = false })
            {
                Ui.AsPanel(box, "Coming: " + f.Title, false);
                var body = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill,
                    Padding = new Padding(Ui.Px(16), Ui.Px(12), Ui.Px(16), Ui.Px(12)) };
                // A When that starts with "when users" gets the fixed "Not scheduled" sentence.
                // Any other When follows "Comes", so "in a coming build" reads "Comes in a coming
                // build."
                body.Controls.Add(Lab(f.When.StartsWith("when users") ? "Not scheduled: it comes when users ask for it." : "Comes " + f.When + ".",
                    true, Card.Fair));
                body.Controls.Add(Lab(f.What));
                body.Controls.Add(Lab("Today: " + f.Today, false, Card.Grey));
                var row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill,
                    Margin = new Padding(0, Ui.Px(10), 0, 0) };
                var ok = Card.Primary("Close");
                ok.Click += (s, e) => box.Close();
                row.Controls.Add(ok);
                body.Controls.Add(row);
                box.Controls.Add(body);
                // The front-most control docks last, so the Fill body takes only the space left by
                // any other docked controls of the box.
                body.BringToFront();
                box.CancelButton = ok;
                // A readable picture, drawn from the live card, so the capture tool and not the composed screenshot judges it.
                if (TestSnap != null)
                {
                    var png = TestSnap;
                    // Cleared at once, so only this card is captured and later cards show
                    // normally.
                    TestSnap = null;
                    box.Shown += (s, e) =>
                    {
                        // Lets layout and painting finish, so the bitmap holds the laid-out card
                        // and not a blank one.
                        Application.DoEvents();
                        using (var bmp = new System.Drawing.Bitmap(box.Width, box.Height))
                        {
                            box.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, box.Width, box.Height));
                            bmp.Save(png);
                            // Closing here ends the modal call below, so a test run never waits
                            // for a click.
                            box.Close();
                        }
                    };
                }
                Ui.Modal(box, owner ?? Ui.Owner);
            }
        }

        /// <summary>
        /// A height of 0 in MaximumSize lets an AutoSize label wrap at 440 px and grow downward. A
        /// null Font keeps the parent's font, and a null colour falls back to Card.Ink.
        /// </summary>
        internal static Label Lab(string t, bool bold = false, System.Nullable<System.Drawing.Color> c = null)
        {
            return new Label { Text = t, AutoSize = true, MaximumSize = new System.Drawing.Size(Ui.Px(440), 0),
                Font = bold ? new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Bold) : null,
                ForeColor = c ?? Card.Ink, Margin = new Padding(0, 0, 0, Ui.Px(8)) };
        }

        /// <summary>Adds a wish to the ruler's queue. Best effort: a read-only machine still sees the card.</summary>
        public static void Record(string key, string why)
        {
            try
            {
                var list = new List<Dictionary<string, string>>();
                // A missing, unreadable or malformed file, or one holding JSON null, starts an
                // empty list. In that case the file is rewritten with this wish alone.
                try { list = JsonSerializer.Deserialize<List<Dictionary<string, string>>>(File.ReadAllText(WishFile)) ?? list; } catch { }
                list.Add(new Dictionary<string, string>
                {
                    ["feature"] = key, ["why"] = why,
                    ["utc"] = DateTime.UtcNow.ToString("u"), ["machine"] = Environment.MachineName
                });
                // The folder may not exist yet on a first wish.
                Directory.CreateDirectory(Path.GetDirectoryName(WishFile));
                Disk.WriteAllText(WishFile, JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true }));
                Log.Write("wish: " + key + " · " + why);
            }
            catch { }
        }

        public static string WishPath { get { return WishFile; } }
    }
}
