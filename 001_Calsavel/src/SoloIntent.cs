namespace Calsavel
{
    using System;
    using System.IO.Compression;
    using System.Linq;
    using System.Windows.Forms;

    /// <summary>
    /// What to do with a file that was refused for a heat study, and the offers that still work.
    /// </summary>
    public static class SoloIntent
    {
        #region SoloIntent
        /// <summary>
        /// Asks for Heat to be preselected the next time the new-study dialog shows; taken once by TakePreset.
        /// </summary>
        public static bool PresetHeat;

        /// <summary>Set by the heat refusal's offer; AfterNewStudy opens another STEP file once the dialog is done.</summary>
        internal static bool OpenFileAfter;

        /// <summary>The refusal's line when the file has the part carved out of the fluid.</summary>
        public const string NeedsSolidLine = "A heat study needs the part as a solid body inside the fluid: this file has the part carved out of the fluid.";

        public const string OpenOtherText = "Open another STEP file…";
        public const string HeatWithInside = "Heat can be calculated with this choice (3 Fluid & flow › Heat).";
        public const string HeatNotAround = "Heat is calculated for flow inside a part, not with this choice.";
        public const string MakeHeatText = "Make a heat study of this part…";

        /// <summary>The refusal's "Why" when the model's only body is a block of fluid with the part as its hollow.</summary>
        public static string NeedsSolidWhy(CadShape.SurfaceBody block)
        {
            return "Heat is calculated for solid bodies cooled by a fluid: in Calsavel's box of still air round the part, in a fluid body you modelled round it or through it, or in the fluid Calsavel fills inside a part. The temperatures are those of the solid bodies, which conduct the heat they make." +
                "\n\nIn this file the only body is \"" + (block?.Name) + "\", a block of fluid with the part as its hollow: the part has no body of its own whose temperature could be calculated. Its flow (drag, lift) can be studied as it is." +
                "\n\nFor a heat study, export the part from your CAD as a solid body (with or without the fluid round it) and open that STEP file.";
        }

        /// <summary>The heat refusal for these bodies, or null when a heat study can be made. With a fix, it offers to open another STEP file.</summary>
        public static Calsavel.SoloRefusal.Short HeatRefusal
            (System.Collections.Generic.List<CadShape.SurfaceBody> bodies, System.Action fix)
        {
            // HollowAir gives the fluid block whose hollow is the part; null means a heat study
            // can be made, so there is no refusal.
            CadShape.SurfaceBody block = SoloKind.HollowAir(bodies);
            if (block == null) return null;
            return new Calsavel.SoloRefusal.Short
            {
                Line = NeedsSolidLine,
                FixText = fix != null ? OpenOtherText : null,
                Fix = fix,
                Why = NeedsSolidWhy(block),
            };
        }

        /// <summary>The dialog's Heat radio, shown only in an edition with Heat.</summary>
        public static RadioButton HeatRadio() => new RadioButton
        {
            Text = "Heat: the temperatures of a part cooled by a flow or by still air",
            AutoSize = true,
            UseMnemonic = false,
            AccessibleName = "Heat: the temperatures of a part cooled by a flow or by still air",
            Visible = Edition.Heat,
        };

        /// <summary>Checks a Heat pick against the bodies: where a heat study cannot be made, the refusal is shown; accepting its offer closes the dialog with Cancel, otherwise the previous choice is put back.</summary>
        public static void Hook(RadioButton mIn, RadioButton mOut, RadioButton mHt,
            System.Collections.Generic.List<CadShape.SurfaceBody> bodies, Form f)
        {
            // last remembers the kind radio checked before Heat, so a refused Heat pick can put it
            // back.
            RadioButton last = null;
            // busy keeps this handler from acting again while the refusal is open or the previous
            // choice is being put back.
            bool busy = false;
            mIn.CheckedChanged += delegate { if (mIn.Checked) last = mIn; };
            mOut.CheckedChanged += delegate { if (mOut.Checked) last = mOut; };
            mHt.CheckedChanged += delegate
            {
                if (!mHt.Checked || busy) return;
                // The offer only sets OpenFileAfter; the file is opened by AfterNewStudy once the
                // dialog has closed, not from inside this handler.
                SoloRefusal.Short refusal = HeatRefusal(bodies, () => OpenFileAfter = true);
                if (refusal == null) return;
                busy = true;
                try
                {
                    Log.Write("new study: Heat refused: " + refusal.Line);
                    // A true result means the offer was taken: the dialog closes with Cancel.
                    // Otherwise Heat is unchecked, and when no kind was picked before, nothing
                    // stays checked.
                    if (Ui.Refuse("Heat", refusal, f)) { f.DialogResult = DialogResult.Cancel; f.Close(); }
                    else { mHt.Checked = false; if (last != null) last.Checked = true; }
                }
                finally { busy = false; }
            };
        }

        /// <summary>Takes a pending Heat request: checks the Heat radio when the dialog offers one. Returns whether Heat is checked.</summary>
        public static bool TakePreset(RadioButton mHt)
        {
            if (!PresetHeat) return false;
            // The request is cleared before the visibility test, so it is used up even by a dialog
            // whose edition hides Heat.
            PresetHeat = false;
            if (mHt == null || !mHt.Visible) return false;
            mHt.Checked = true;
            // Checking the radio runs the Hook handler, which may refuse Heat and uncheck it
            // again, so the real state is returned rather than true.
            return mHt.Checked;
        }

        /// <summary>Runs the heat refusal's "Open another STEP file…" once the new-study dialog is done. OpenFileAfter is cleared first so a second call cannot repeat it.</summary>
        internal static void AfterNewStudy()
        {
            if (!OpenFileAfter) return;
            // Cleared before the open, so an exception or a second call cannot open a second file.
            OpenFileAfter = false;
            try
            {
                // A failure to open is logged and never reaches the dialog's caller.
                if (SoloFinder.Shell != null) SoloFinder.Shell.OpenStep();
                else Log.Write("heat refusal: no shell to open a file with");
            }
            catch (Exception e) { Log.Write("heat refusal: open another file: " + e.Message); }
        }

        /// <summary>One line under the kind radios: what the chosen inside/around kind means for Heat. It follows both radios and is hidden in an edition without Heat.</summary>
        public static Label KindHeatLine(RadioButton kIn, RadioButton kOut)
        {
            var l = new Label
            {
                AutoSize = true,
                ForeColor = Ui.Note,
                UseMnemonic = false,
                MaximumSize = new System.Drawing.Size(Ui.Px(560), 0),
                Margin = new System.Windows.Forms.Padding(Ui.Px(18), 0, 0, Ui.Px(2)),
                AccessibleName = "Heat with this choice",
            };
            void Set()
            {
                // With neither kind checked the text is empty, and the line hides.
                l.Text = kOut.Checked ? HeatNotAround
                    : (kIn.Checked ? HeatWithInside : "");
                l.AccessibleName = l.Text;
                l.Visible = Edition.Heat && l.Text.Length > 0;
            }
            kIn.CheckedChanged += delegate { Set(); };
            kOut.CheckedChanged += delegate { Set(); };
            // Run once now so the line matches radios already checked before the handlers were
            // added.
            Set();
            return l;
        }
        #endregion

        #region KnownShape
        /// <summary>The no-heat row's line: a study of the flow around a part has no heat.</summary>
        public static string NoHeatLine => "Heat transfer is not calculated for the flow around a part.";

        /// <summary>The no-heat row's "Why" text.</summary>
        public static string NoHeatWhy =>
            "Heat transfer, and with it gravity, radiation and the sun, is calculated for flow inside a part: a fluid body you modelled with the part's solid bodies in it or round them, the fluid Calsavel fills inside a part, or Calsavel's box of still air round the part. This study is of the flow around a part (drag, lift), which is calculated without heat."
            + "\n\n\"Make a heat study of this part…\" starts New study with Heat chosen. This study stays as it is.";

        /// <summary>The row saying that this study has no heat, with a button to make a heat study of the same part and a "Why?" link that shows the reason. The button sets HeatAsked and closes the dialog with Abort.</summary>
        public static Control NoHeatRow(Form f)
        {
            var row = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Margin = new Padding(0, Ui.Px(10), 0, 0),
                AccessibleName = "Heat",
            };
            var line = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            var word = new Label
            {
                Text = NoHeatLine,
                AutoSize = true,
                UseMnemonic = false,
                ForeColor = Card.Ink,
                Margin = new Padding(0, Ui.Px(7), Ui.Px(6), 0),
                AccessibleName = NoHeatLine,
            };
            Button make = Card.Secondary(MakeHeatText);
            make.AutoSize = true;
            make.UseMnemonic = false;
            make.AccessibleName = MakeHeatText;
            var why = new LinkLabel
            {
                Text = "Why?",
                AutoSize = true,
                Margin = new Padding(Ui.Px(6), Ui.Px(7), 0, 0),
                AccessibleName = "Why? Shows why heat is not calculated here",
            };
            var whyText = new Label
            {
                Text = NoHeatWhy,
                AutoSize = true,
                UseMnemonic = false,
                ForeColor = Ui.Note,
                MaximumSize = new System.Drawing.Size(Ui.Px(540), 0),
                Visible = false,
                Margin = new Padding(0, Ui.Px(4), 0, 0),
                AccessibleName = "Why: the whole text",
            };
            why.LinkClicked += delegate
            {
                // Toggles the full reason under the row; the arrow marks it open.
                whyText.Visible = !whyText.Visible;
                why.Text = whyText.Visible ? "Why? ▾" : "Why?";
            };
            make.Click += delegate
            {
                // Abort keeps this apart from the refusal's Cancel; the caller reads HeatAsked to
                // start New study with Heat.
                HeatAsked = true;
                Log.Write("3 Fluid & flow: Make a heat study of this part…");
                f.DialogResult = DialogResult.Abort;
                f.Close();
            };
            line.Controls.Add(word);
            line.Controls.Add(make);
            line.Controls.Add(why);
            row.Controls.Add(line);
            row.Controls.Add(whyText);
            return row;
        }

        /// <summary>Set when the no-heat row asks for a heat study of the same part.</summary>
        internal static bool HeatAsked;
        #endregion
    }
}
