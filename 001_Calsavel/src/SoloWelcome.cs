using Microsoft.Web.WebView2.Core;

namespace Calsavel;

/// <summary>
/// Text and layout for the sign-up welcome card.
/// </summary>
internal static class SoloWelcome
{
    /// <summary>
    /// The caption of the only button left on the card once signed up.
    /// </summary>
    public const string Start = "Start";
    // One licence, one person, on any number of their PCs.
    const string OnePerson = "A licence is for one person, on any of their PCs (activating it here moves it from the other one).";

    public static string Title => "Welcome to Calsavel CFD";

    // Whether a window shows the welcome: at the start, or when the reason given is the
    // welcome text itself, and only while a sign-up is still needed.
    internal static bool Is(string why, bool atStart) => (atStart || why == "Calsavel CFD simulates the flow of fluids and heat through and around your parts, on your PC. To use it, sign up once with your email address: we send you a code to type here. This needs the internet once; after that Calsavel CFD works without it. Your first month is the full version; after it, Calsavel CFD stays free, with no time limit: every feature, for studies up to 100,000 cells, without the AI.") && SoloPlan.NeedsCard;

    // The note under the key field.
    internal static string KeyNote(bool welcome)
        => welcome ? OnePerson
                   : "A licence is for one person, on any of their PCs (activating it here moves it from the other one). A PC that only solves for others needs none.";

    // Turns the card into the signed-up message: everything but the status line is hidden,
    // and one Start button closes the window with OK (Enter and Escape both press it).
    // Pass nulls to leave the card as it was.
    internal static void Done(Form? f, Control? card, Label? status)
    {
        // If any argument is null, the card is left untouched.
        if (f is null || card is null || status is null) return;
        // Layout is suspended so that hiding controls and adding the button do not lay out again
        // at every step. The finally block resumes it even if a step throws.
        card.SuspendLayout();
        try
        {
            // Every control except the status label is hidden, including any added earlier.
            foreach (Control c in card.Controls) if (c != status) c.Visible = false;   // only the words show then
            status.Text = "Signed up. " + SoloPlan.Line();
            status.Font = new System.Drawing.Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Regular);
            status.ForeColor = Card.Ink;
            var ok = Card.Primary(Start);
            // On a modal form, a button with a DialogResult closes the form with that result.
            ok.DialogResult = DialogResult.OK;
            card.Controls.Add(Card.Buttons(new Control[0], new Control[] { ok }));
            f.AcceptButton = ok;                                       // Enter is the way forward, not a second exit
            // Escape is mapped to the same button, so closing the window with Escape also gives
            // OK, not Cancel.
            f.CancelButton = ok;
            // If selecting fails it is ignored; Enter still reaches the button through
            // AcceptButton.
            try { ok.Select(); } catch { }
        }
        finally { card.ResumeLayout(true); }                           // perform the new layout once, at the end
    }
}
