using System;
using System.IO;
using System.Text.Json.Nodes;

namespace Calsavel;

/// <summary>The sign-up the shell shows: one card, reached the first time the
/// program is used. The sign-up itself needs the internet until it is done;
/// after that nothing here asks for the network. The card's own explanation is
/// kept together with the shell's only wording about it, and the country line
/// is every refusal the choice makes.</summary>
public static class SoloSignUp
{
    /// <summary>What the program is, and what the sign-up is for.</summary>
    public const string GateLine =
        "Calsavel CFD simulates the flow of fluids and heat through and around your parts, " +
        "on your PC. To use it, sign up once with your email address: we send you a code to type here. " +
        "This needs the internet once; after that Calsavel CFD works without it. " +
        "Your first month is the full version; after it, Calsavel CFD stays free, " +
        "with no time limit: every feature, for studies up to 100,000 cells, without the AI.";

    /// <summary>The name of the sign-up's pass variable.</summary>
    public const string PassVar = "CALSAVEL_SOLO_SIGNUP_PASS";

    /// <summary>The token last kept in <see cref="KeptFile"/>, so the same one is
    /// not written again.</summary>
    private static string? kept;

    /// <summary>
    /// Stands in for the card in tests; the gate still passes only when Needed has turned false.
    /// </summary>
    internal static System.Func<bool>? TestGate;

    public const string CountryLine = "Calsavel CFD is not available in your country.";

    public const string CountryWhy =
        "Calsavel CFD is offered only in some countries, and the sign-up checks the country it is made from. " +
        "Without a sign-up the program cannot be used.";

    /// <summary>Kept beside the current licence file.</summary>
    public static string KeptFile
        => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(Licence.CurrentFile))!, "signup.json");

    /// <summary>The sign-up is wanted before the first use unless the licence
    /// switch is off, the plan is hooked, or a sign-up is already done.</summary>
    public static bool Needed
        => !SoloLicence.Off && !SoloPlan.Hooked && !Done;

    /// <summary>Whether the machine holds a sign-up of its own: the current
    /// licence, or the kept copy of the sign-up in <see cref="KeptFile"/>.</summary>
    public static bool Done
    {
        get
        {
            try
            {
                var tok = Licence.Current;
                if (Mine(tok))
                {
                    // A valid current licence is copied to KeptFile, so a later start whose
                    // current licence is missing still counts as signed up.
                    Remember(tok);
                    return true;
                }
                // The kept copy counts only if its token is for this machine. A parse or read
                // failure lands in the catch, so Done is false and the card shows again.
                return File.Exists(KeptFile) &&
                       Mine(Licence.Read(JsonNode.Parse(File.ReadAllText(KeptFile))?["token"]?.GetValue<string>()));
            }
            catch (Exception ex) { Log.Write("sign-up: " + ex.Message); return false; }
        }
    }

    /// <summary>A sign-up is this machine's own wherever it came from; one made
    /// for another machine is not.</summary>
    private static bool Mine(Licence.Token? t) => t is not null && t.Machine == Licence.Machine;

    /// <summary>Keep a sign-up made here, so a later use needs the network once
    /// and not every time. Same token already kept, no I/O; write failure, loud
    /// to the log.</summary>
    public static void Remember(Licence.Token? t)
    {
        try
        {
            var tok = Licence.CurrentToken;
            // Nothing is written for a token of another machine or an empty current token. The
            // static kept skips a repeat within one process.
            if (!Mine(t) || string.IsNullOrEmpty(tok) || tok == kept) return;
            // A file already holding the same token is only noted, so every start after the first
            // does no write.
            if (File.Exists(KeptFile) &&
                JsonNode.Parse(File.ReadAllText(KeptFile))?["token"]?.GetValue<string>() == tok)
            { kept = tok; return; }
            // The licence file's folder may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(KeptFile)!);
            Disk.WriteAllText(KeptFile, new JsonObject { ["token"] = tok }.ToJsonString());
            kept = tok;
        }
        catch (Exception ex) { Log.Write("sign-up: keep: " + ex.Message); }
    }

    /// <summary>
    /// Clears the in-process memo so a test sees the file checks again.
    /// </summary>
    internal static void ResetForTest() => kept = null;


    /// <summary>Shown before the program is used, once, while it is needed: this
    /// card and no other, a study card while unsigned -> the sign-up card only.</summary>
    public static bool Gate()
    {
        if (!Needed) return true;
        Log.Write("sign-up: needed before first use: the sign-up card only");
        // In tests the card is skipped, but Needed is still read afterwards, like the real path.
        if (TestGate is not null) return TestGate() && !Needed;
        Ui.CentredOver(null, () => Licence.Show(GateLine));
        // Read again after the card closes. Closing it without a sign-up leaves Needed true, and
        // false here ends the program.
        bool ok = !Needed;
        Log.Write(ok ? "sign-up: done" : "sign-up: closed without one: the program ends");
        return ok;
    }
}
