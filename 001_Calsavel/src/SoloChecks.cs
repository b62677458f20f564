/*
 * Runs an update or licence check named by the command-line arguments and gathers what it finds
 * into a JsonObject. Done then prints that object indented to standard output, writes it to the
 * file named after --out when one is given, and turns its "ok" field into the exit code. Each
 * check catches any exception as "ok": false with an "error" entry, so a failed check still prints
 * and returns 1.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Calsavel;

/// <summary>
/// Diagnostic checks for a test harness: running the Update and Licence checks and printing what they found.
/// </summary>
public static class SoloChecks
{
    /// <summary>
    /// Prints the answer. A JSON file written beside the output carries the same answer when --out names one.
    /// </summary>
    private static int Done(JsonObject o, string[] args)
    {
        string text = o.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        int at = Array.IndexOf(args, "--out");
        // When --out is the last argument, with no name after it, no file is written and the text
        // is only printed.
        if (at >= 0 && at + 1 < args.Length) File.WriteAllText(args[at + 1], text);
        Console.Out.Write(text); Console.Out.Flush();
        // Exit code 0 only when "ok" holds JSON true; a missing, null or false "ok" gives 1.
        return o["ok"]?.GetValue<bool>() != true ? 1 : 0;
    }

    /// <summary>
    /// Runs the Update check and prints what it found.
    /// </summary>
    public static int UpdateCheck(string[] args)
    {
        JsonObject result = new() { ["url"] = SoloUpdate.Url, ["this_version"] = AddInServer.Ver };
        try
        {
            Update.CheckInBackground();
            // Blocks for up to 30 seconds on the background check. "ok" below needs both the wait
            // to finish in time and Last to be non-null.
            bool done = Update.LastCheck.Wait(TimeSpan.FromSeconds(30));
            Update.Info? info = Update.Last;
            result["finished"] = done;
            result["last"] = info == null ? null : System.Text.Json.JsonSerializer.SerializeToNode(info);
            result["available"] = Update.Available?.version;
            result["required"] = Update.Required;
            result["ok"] = done && info != null;
            if (Update.LastError != null) result["error"] = Update.LastError;
        }
        catch (Exception e)
        {
            result["ok"] = false; result["error"] = e.Message;
        }
        return Done(result, args);
    }

    /// <summary>
    /// Runs the Licence check and prints what it found: the state, the card that would show, and whether a run is allowed.
    /// </summary>
    public static int LicenceCheck(string[] args)
    {
        int at = Array.IndexOf(args, "--licence");
        // Arg(n) reads the n-th argument after the verb: with "--licence trial-verify a b", Arg(1)
        // is a and Arg(2) is b, and past the end it is null. Without --licence, at is -1, so the
        // verb is args[0] and Arg(n) is args[n].
        string? Arg(int n) => at + 1 + n < args.Length ? args[at + 1 + n] : null;
        string verb = at + 1 < args.Length ? args[at + 1] : "state";
        JsonObject result = new() { ["verb"] = verb, ["mode"] = SoloInstall.LicenceMode, ["api"] = Licence.Api };
        try
        {
            switch (verb)
            {
                case "trial-start":
                    Put(result, Licence.TrialStart(Arg(1)).GetAwaiter().GetResult());
                    break;
                case "trial-verify":
                    Put(result, Licence.TrialVerify(Arg(1), Arg(2)).GetAwaiter().GetResult());
                    break;
                case "before-run":
                    // BeforeRun gets false when --mesh is among the arguments. "allowed" is true
                    // only when it returns without throwing; exceptions other than the two caught
                    // here go to the outer catch and set "ok" to false.
                    try { Licence.BeforeRun(!args.Contains("--mesh")); result["allowed"] = true; }
                    catch (Licence.Blocked) { result["allowed"] = false; result["why"] = "blocked (the licence card would show)"; }
                    catch (Exception e) when (e.GetType().Name == "ShownWithoutScreen") { result["allowed"] = false; result["why"] = "blocked: " + e.Message; }
                    // Read after both the allowed and the blocked outcome.
                    result["spent_run_id"] = Licence.TakeSpentRunId();
                    result["ok"] = true;
                    break;
                default:
                    result["ok"] = true;
                    break;
            }
            // Runs after every verb, so the trial verbs also report the licence state as it stands
            // after their call.
            Licence.State state = Licence.Now(out Licence.Token? t);
            result["state"] = state.ToString();
            result["line"] = Licence.Line();
            result["needs_attention"] = Licence.NeedsAttention();
            result["trial"] = t?.Trial;
            result["runs_left"] = t?.RunsLeft;
            result["machine_matches"] = t != null && t.Machine == Licence.Machine;
            // Which part of the product, and what it may do now.
            result["plan"] = SoloPlan.Level.ToString();
            result["full"] = SoloPlan.Full;
            result["ai_allowed"] = SoloPlan.AiAllowed;
            result["signup_needed"] = SoloSignUp.Needed;
            result["release_build"] = true;
            // Reads the non-public static Spki property by reflection; GetProperty gives null when
            // no such property exists, and the entry is then null.
            result["key_spki"] = (string?)typeof(Licence).GetProperty("Spki", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?.GetValue(null);
            result["shop"] = SoloLicence.ShopUrl;
        }
        catch (Exception e)
        {
            result["ok"] = false; result["error"] = e.GetType().Name + ": " + e.Message;
        }
        return Done(result, args);
    }

    private static void Put(JsonObject o, Licence.Answer a)
    {
        o["ok"] = a.Ok; o["error"] = a.Error; o["message"] = a.Message;
        // dev_code is copied only for a successful answer whose body is a JSON object that has
        // that property.
        if (a.Ok && a.Body.ValueKind == JsonValueKind.Object && a.Body.TryGetProperty("dev_code", out JsonElement dev)) o["dev_code"] = dev.ToString();
    }
}
