using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Calsavel;

/// <summary>
/// What one installed copy may do in the standalone program: Free has no time limit and
/// every feature, for studies up to 100,000 cells, without the AI; FirstMonth is the full
/// version for the first month; PaidCfd is a paid plan with the CFD work only, and PaidBoth
/// a paid plan with both. The level comes from the machine-bound licence token.
/// </summary>
public static class SoloPlan
{
    /// <summary>
    /// Process variable that pins the level for a non-release run (see Hook).
    /// </summary>
    public const string EnvVar = "CALSAVEL_SOLO_PLAN";

    /// <summary>Set by the standalone self-tests so behaviour does not depend on the dev licence.</summary>
    public static SoloLevel? Test { get => SoloLicence.Release ? null : test; set => test = value; }

    /// <summary>Self-test hook: with Test set, whether that run's AI credit is used up.</summary>
    public static bool? TestCreditUsedUp { get => SoloLicence.Release ? null : testUsedUp; set => testUsedUp = value; }

    static SoloLevel? test;
    static bool? testUsedUp;

    /// <summary>
    /// Self-test hooks: the days left (for FirstMonth; null falls back to a 30-day test month)
    /// and the share of credit left, [0, 1] (null falls back to the full credit, and to zero
    /// given TestCreditUsedUp).
    /// </summary>
    public static int? TestDaysLeft;            // process-wide, like Test.

    public static double? TestCreditShare;      // process-wide, like Test.

    /// <summary>The product name a token's list of programs must hold for this program.</summary>
    public const string Product = "standalone";

    /// <summary>
    /// When set, decides IsFree in place of Level; a source that fails reads as not free.
    /// </summary>
    public static Func<bool> Source;

    /// <summary>The first month's AI credit in USD, for a token that does not state its monthly amount.</summary>
    internal const double FirstMonthAiUsd = 2;

    /// <summary>
    /// The one Free definition: every feature, for studies up to 100,000 cells.
    /// </summary>
    public const string FreeWhat = "every feature, for studies up to 100,000 cells, without the AI";

    /// <summary>The Free level in one sentence.</summary>
    public const string FreeLine = "Free, with no time limit: " + FreeWhat + ".";

    /// <summary>One sentence for the one-time change-over notice, when the first
    /// month runs out on a PC that used it: the new level stated, and that nothing is lost.</summary>
    public const string MonthOverLine = "Your first month is over. Calsavel CFD is now free, with no time limit: " + FreeWhat + ".";

    /// <summary>One sentence for the change-over notice when a paid plan has come
    /// to its end on a PC that held it: the new level stated, and that nothing is lost.</summary>
    public const string SubscriptionOverLine = "Your subscription has ended. Calsavel CFD is now free, with no time limit: " + FreeWhat + ".";

    /// <summary>One sentence for when the AI credit is used up: only the AI stops.</summary>
    public const string CreditUsedUpLine = "Your AI credit is used up: only the AI stops, everything else goes on.";

    /// <summary>The AI is paused for first-month users until the 1st: only the AI stops.</summary>
    public const string PoolEmptyLine = "The AI is paused for first-month users until the 1st. Everything else works.";

    /// <summary>Refusal codes for the paused AI pool.</summary>
    public static readonly string[] PoolCodes = ["ai_paused"];

    /// <summary>Sign-up refused for the country it is made from.</summary>
    public const string CountryLine = "Calsavel CFD is not available in your country.";

    /// <summary>
    /// The reason behind CountryLine, shown under the "Why?" link.
    /// </summary>
    public const string CountryWhy = "Calsavel CFD is offered only in some countries, and the sign-up checks the country it is made from. Without a sign-up the program cannot be used.";
    public static readonly string[] CountryCodes = ["signup_country"];

    public static readonly string[] UsedUpCodes = ["ai_cap"];

    public static readonly string[] FullVersionCodes = ["ai_free"];

    public static readonly string[] UnavailableCodes = ["ai_unavailable"];

    public const string NoSignUpLine = "Free, with no time limit: " + FreeWhat + ". Sign up for a first month of the full version, or activate a licence key.";
    public const string AiFullVersionLine = "The AI is part of the full version. Everything else works.";
    public const string AiUnavailableLine = "The AI is not available right now. Everything else works.";

    public const string OnFree = "This PC is on Free: " + FreeWhat + ".";
    public const string ElsewhereLine = "Your sign-up is on another PC of yours. To use it here, click Bring your sign-up to this PC and type the code we email you. This PC is on Free: " + FreeWhat + ".";

    public const string SignUpButton = "Start your first month";
    public const string SignUpTitle = "First month";
    public const string SignUpText = "Sign up with your email: your first month is the full version, with no cell limit and with AI credit. After it, Calsavel CFD stays free, with no time limit: " + FreeWhat + ". No credit card needed.";
    public const string ContinueOnFree = "Continue on Free";

    /// <summary>A non-release run's pinned level and whether its AI credit is used up:
    /// Test when set, else the process variable.</summary>
    static (SoloLevel, bool)? Hook
    {
        get
        {
            if (SoloLicence.Release)
            {
                return null;
            }

            // Test wins over the process variable; an unknown or empty variable gives null, so the
            // level comes from the licence.
            if (test is { } level)
            {
                return (level, testUsedUp ?? false);
            }

            // Trimmed and lower-cased, so " Free " and "FREE" both pin Free.
            return (Environment.GetEnvironmentVariable(EnvVar) ?? "").Trim().ToLowerInvariant() switch
            {
                "first-month" or "firstmonth" or "month" => (SoloLevel.FirstMonth, false),
                "free" => (SoloLevel.Free, false),
                "paid" or "both" or "paid-both" => (SoloLevel.PaidBoth, false),
                "paid-cfd" or "cfd" => (SoloLevel.PaidCfd, false),
                "credit-used-up" or "first-month-credit-used-up" => (SoloLevel.FirstMonth, true),
                "paid-credit-used-up" => (SoloLevel.PaidBoth, true),
                _ => null,
            };
        }
    }

    /// <summary>Whether the level is pinned rather than read from the licence.</summary>
    public static bool Hooked => Hook.HasValue;

    /// <summary>Whether the token is a first-month sign-up rather than a paid licence.</summary>
    static bool IsAccount(Licence.Token t) =>
        t.Tier == "first_month"
        || (t.Tier == "free" && (t.FirstMonthEnds.HasValue || Licence.HasTrialKey))
        || (t.Tier is null && (t.Trial || (t.Status == "expired" && (t.Plan == "Calsavel trial" || Licence.HasTrialKey))));

    /// <summary>When the token's first month ends, if it says.</summary>
    static DateTime? MonthEnds(Licence.Token t) => t.FirstMonthEnds ?? (t.Tier is null ? t.Ends : null);

    /// <summary>The level the licence token on this PC grants at the given time.</summary>
    public static SoloLevel FromLicence(DateTime now)
    {
        Licence.Now(out var tk);
        // A token made for another machine grants nothing here.
        if (tk is null || tk.Machine != Licence.Machine)
        {
            return SoloLevel.Free;
        }

        // A first-month token needs this program in its Full list and a month end still ahead; a
        // token with no end date reads as Free.
        if (tk.Tier == "first_month")
        {
            return tk.Full is not null && Array.IndexOf(tk.Full, Product) >= 0 && MonthEnds(tk) is { } monthEnd && now < monthEnd
                ? SoloLevel.FirstMonth
                : SoloLevel.Free;
        }

        // An untiered trial token ends at Ends, or at CheckBy when it states no end.
        if (tk.Tier is null && tk.Trial)
        {
            return now < (tk.Ends ?? tk.CheckBy) ? SoloLevel.FirstMonth : SoloLevel.Free;
        }

        // Order matters: first-month and trial tokens return above, so only paid tokens turn Free
        // once their check-by time has passed.
        if (now >= tk.CheckBy)
        {
            return SoloLevel.Free;
        }

        if (tk.Tier is not null)
        {
            // A tiered token must list this program, and must not be expired or disabled; an
            // unknown tier reads as Free.
            if (tk.Full is null || Array.IndexOf(tk.Full, Product) < 0)
            {
                return SoloLevel.Free;
            }

            if (tk.Status is "expired" or "disabled")
            {
                return SoloLevel.Free;
            }

            return tk.Tier switch
            {
                "cfd" => SoloLevel.PaidCfd,
                "both" => SoloLevel.PaidBoth,
                _ => SoloLevel.Free,
            };
        }

        // An untiered paid token counts only while active.
        if (tk.Status != "active")
        {
            return SoloLevel.Free;
        }

        // A non-renewing token turns Free at its end; a renewing one is held only by CheckBy
        // above.
        if (!tk.Renews.HasValue && tk.Ends is { } ends && now >= ends)
        {
            return SoloLevel.Free;
        }

        return PaidKind(tk);
    }

    /// <summary>Which paid level a paid token is: CFD only, or both.</summary>
    public static SoloLevel PaidKind(Licence.Token t) =>
        !t.Has("inventor") && !t.Has("both") && (t.Has("cfd-only") || t.Has("cfd_only") || t.Has(Product))
            ? SoloLevel.PaidCfd
            : SoloLevel.PaidBoth;

    /// <summary>The level of this run.</summary>
    public static SoloLevel Level
    {
        get
        {
            if (Hook is { } hook)
            {
                return hook.Item1;
            }

            // With licensing off the run has every feature.
            if (SoloLicence.Off)
            {
                return SoloLevel.PaidBoth;
            }

            try
            {
                return FromLicence(DateTime.UtcNow);
            }
            catch (Exception ex)
            {
                Log.Write("plan: " + ex.Message);
                return SoloLevel.Free;
            }
        }
    }

    /// <summary>
    /// Unlike Test, which is process-wide, this is per async flow, so tests that run in parallel do
    /// not see each other's value.
    /// </summary>
    static readonly AsyncLocal<bool?> testFree = new();

    /// <summary>Self-test hook: when set, what IsFree answers.</summary>
    public static bool? TestFree { get => testFree.Value; set => testFree.Value = value; }

    public static bool IsFree
    {
        get
        {
            // Order: the test hook, then Source, then Level; a Source that throws reads as not
            // free, so the run is full.
            if (TestFree is { } free)
            {
                return free;
            }

            if (Source is null)
            {
                return Level == SoloLevel.Free;
            }

            try
            {
                return Source();
            }
            catch
            {
                return false;
            }
        }
    }

    public static bool IsFirstMonth => Level == SoloLevel.FirstMonth;

    public static bool IsPaid => Level is SoloLevel.PaidCfd or SoloLevel.PaidBoth;

    public static bool PaidCfdOnly => Level == SoloLevel.PaidCfd;

    public static bool PaidBoth => Level == SoloLevel.PaidBoth;

    public static bool Full => !IsFree;

    /// <summary>Whether the AI credit of a level that has one is used up.</summary>
    public static bool CreditUsedUp
    {
        get
        {
            if (Hook is { } hook)
            {
                // A pinned Free level never has credit used up, whatever the hook says.
                return hook.Item1 != SoloLevel.Free && hook.Item2;
            }

            if (SoloLicence.Off || IsFree)
            {
                return false;
            }

            var tk = Licence.Current;
            // The stated share wins over the dollars left; below half a percent, or half a cent,
            // counts as used up.
            if (tk?.CreditShare is { } share)
            {
                return share <= 0.005;
            }

            if (tk?.AiLeftUsd is { } left)
            {
                return left <= 0.005;
            }

            return false;
        }
    }

    public static bool AiAllowed => !IsFree && !CreditUsedUp;

    /// <summary>The days left in the first month, at least one, or null when not in it.</summary>
    public static int? DaysLeft
    {
        get
        {
            if (Hook is { } hook)
            {
                return hook.Item1 == SoloLevel.FirstMonth ? TestDaysLeft ?? 30 : null;
            }

            if (IsFirstMonth && Licence.Current is { } tk && MonthEnds(tk) is { } ends)
            {
                // Rounded up and never below one: 29.1 days shows 30, and 0.2 days shows 1.
                return Math.Max(1, (int)Math.Ceiling((ends - DateTime.UtcNow).TotalDays));
            }

            return null;
        }
    }

    /// <summary>The share of AI credit left, [0, 1], or null when unknown.</summary>
    public static double? CreditShare
    {
        get
        {
            if (Hook is { } hook)
            {
                // A pinned used-up credit reads as zero; otherwise TestCreditShare, else the full
                // credit.
                return hook.Item1 != SoloLevel.Free ? (hook.Item2 ? 0d : TestCreditShare ?? 1d) : null;
            }

            var tk = Licence.Current;
            if (IsFree || tk is null)
            {
                return null;
            }

            if (tk.CreditShare is { } share)
            {
                return Math.Clamp(share, 0d, 1d);
            }

            if (tk.AiLeftUsd is not { } left)
            {
                return null;
            }

            double? month = tk.AiMonthUsd;
            // A first-month token without a monthly amount is measured against FirstMonthAiUsd:
            // 0.5 USD left reads as a share of 0.25.
            if (month is null && (tk.Trial || tk.Status == "first_month"))
            {
                month = FirstMonthAiUsd;
            }

            // A zero or negative monthly amount gives no share, so there is never a division by
            // zero.
            if (month is not { } perMonth || perMonth <= 0)
            {
                return null;
            }

            return Math.Clamp(left / perMonth, 0d, 1d);
        }
    }

    /// <summary>The credit left in words, or null when there is none to tell.</summary>
    public static string CreditLine()
    {
        // The same half-percent threshold as CreditUsedUp, so a used-up credit gets no percentage
        // line.
        if (CreditShare is not { } share || share <= 0.005)
        {
            return null;
        }

        if (share < 0.1)
        {
            return "AI credit left: less than 10 %";
        }

        // Rounded to the nearest ten: 0.34 shows 30 %, 0.35 shows 40 %, and 0.95 shows 100 %.
        var percent = (int)Math.Round(share * 10, MidpointRounding.AwayFromZero) * 10;
        return $"AI credit left: about {percent} %";
    }

    /// <summary>One sentence put on the sub-line of a refused sign-up, per the refusal code,
    /// or null for a code it has no words for.</summary>
    public static string ForCode(string code) =>
        string.IsNullOrWhiteSpace(code) ? null
        : Array.IndexOf(PoolCodes, code) >= 0 ? PoolEmptyLine
        : Array.IndexOf(CountryCodes, code) >= 0 ? CountryLine
        : Array.IndexOf(UsedUpCodes, code) >= 0 ? CreditUsedUpLine
        : Array.IndexOf(FullVersionCodes, code) >= 0 ? AiFullVersionLine
        : Array.IndexOf(UnavailableCodes, code) >= 0 ? AiUnavailableLine
        : code is "seat_moved" ? SeatMovedLine
        : code is "disabled" ? DisabledLine
        : code is "not_licensed" ? NotLicensedLine
        : null;
    public const string SeatMovedLine = "Your licence is now in use on another PC, so this PC is on Free. Activate it here to move it back.";
    public const string DisabledLine = "This licence key is disabled, so this PC is on Free. Everything else works.";
    public const string NotLicensedLine = "Your licence could not be confirmed, so this PC is on Free until the next check. Everything else works.";

    /// <summary>The level of this run in one line.</summary>
    public static string Line()
    {
        switch (Level)
        {
            case SoloLevel.FirstMonth:
            {
                var days = DaysLeft;
                return "First month, the full version" + (days is { } d ? $": {d} day{(d == 1 ? "" : "s")} left" : "") + " · "
                    + (CreditUsedUp ? CreditUsedUpLine : CreditLine() ?? "AI credit left");
            }
            case SoloLevel.PaidBoth:
            case SoloLevel.PaidCfd:
                {
                    // A pinned level shows no email, since the token on file need not match it.
                    var c = Hooked ? null : Licence.Current;
                    var plan = "Licensed · Calsavel CFD" + (c is { Email: not null } ? " · " + c.Email : "");
                    var n = CreditUsedUp ? CreditUsedUpLine : CreditLine();
                    return n is null ? plan : plan + " · " + n;
                }
            default:
                // A pinned Free skips FreeWhy, which reads the real licence and would give its
                // reason.
                return Hooked ? FreeLine : FreeWhy();
        }
    }

    /// <summary>A token's date as a person reads it, in the PC's time zone, with the month spelled out.</summary>
    static string Day(DateTime d) => d.ToLocalTime().ToString("d MMM yyyy", CultureInfo.InvariantCulture);

    /// <summary>Why this PC is on Free, in words: the reason, then what this PC is on.</summary>
    static string FreeWhy()
    {
        var st = Licence.Now(out var tk);
        if (st == Licence.State.None)
        {
            // No licence on file: a trial key means the sign-up is on another PC, else whether
            // this PC ever signed up decides the line.
            return Licence.HasTrialKey ? ElsewhereLine : (SoloSignUp.Done ? FreeLine : NoSignUpLine);
        }
        if (tk is null)
        {
            return "The licence on this PC could not be read: enter your licence key again. This PC is on Free: " + FreeWhat + ".";
        }
        if (st == Licence.State.OtherPc)
        {
            return "Your licence is in use on another PC: activate it here to move it to this PC. This PC is on Free: " + FreeWhat + ".";
        }

        if (tk.Status == "disabled")
        {
            return "This licence key is disabled: enter another licence key. This PC is on Free: " + FreeWhat + ".";
        }

        // An account with no end date is told as over, like one whose end has passed.
        if (IsAccount(tk) && (MonthEnds(tk) is not { } monthEnds || DateTime.UtcNow >= monthEnds))
        {
            var ended = MonthEnds(tk) is { } d ? "Your first month ended on " + Day(d) + ". " : "Your first month is over. ";
            return ended + FreeLine;
        }

        if (DateTime.UtcNow >= tk.CheckBy)
        {
            return $"Your licence was last checked on {Day(tk.Issued)} (it is checked at least every 14 days): until the licence service answers, this PC is on Free: {FreeWhat}.";
        }

        // A current licence whose tier does not carry this program.
        if (tk.Tier is "first_month" or "cfd" or "both")
        {
            if (tk.Full is null || Array.IndexOf(tk.Full, Product) < 0)
            {
                return "Your licence does not include Calsavel CFD. This PC is on Free: " + FreeWhat + ".";
            }
        }
        var ended2 = tk.Ends is { } e ? "Your subscription ended on " + Day(e) + ". " : "Your subscription has ended. ";
        return ended2 + FreeLine;
    }

    /// <summary>Whether licensing is on and this PC has no licence at all on file.</summary>
    public static bool NeedsCard
        => SoloLicence.On && Licence.Now(out _) == Licence.State.None;

    /// <summary>A hidden "Why?" link; clicked, it shows the reason held in its Tag in its place.</summary>
    public static LinkLabel WhyLink(int width)
    {
        // Hidden until a refusal shows it; the zero height in MaximumSize lets the text wrap at
        // width with no height cap.
        LinkLabel link = new()
        {
            Text = WhyWords,
            AutoSize = true,
            Visible = false,
            UseMnemonic = false,
            AccessibleName = "Why? sign-up",
            MaximumSize = new(width, 0),
            Margin = new(0, 0, 0, Ui.Px(6)),
        };
        link.LinkClicked += (_, _) =>
        {
            if (link.Tag is string reason)
            {
                link.Text = reason;
                // An empty link area turns the shown reason into plain text that no longer reacts
                // to clicks.
                link.LinkArea = new(0, 0);
            }
        };
        return link;
    }

    /// <summary>The words of the link that opens the reason.</summary>
    public const string WhyWords = "Why?";

    /// <summary>What a refused sign-up reads: the sentence for its code, else the answer's own
    /// message, else a retry line. A country refusal shows the "Why?" link and leaves only Close.</summary>
    public static void Refused(Licence.Answer a, Label note, LinkLabel why, Button go, Button cancel)
    {
        note.Text = ForCode(a?.Error) ?? a?.Message ?? "The sign-up did not go through: try again in a minute.";
        note.ForeColor = Card.Bad;
        // Only a country refusal shows the link and leaves just Close; any other refusal keeps
        // both buttons.
        var country = a?.Error is not null && Array.IndexOf(CountryCodes, a.Error) >= 0;
        if (why is not null)
        {
            // Text, area and tag are reset on every refusal, since an earlier click replaced the
            // text with the reason.
            why.Text = WhyWords;
            why.LinkArea = new(0, WhyWords.Length);
            why.Tag = CountryWhy;
            why.Visible = country;
        }
        if (!country)
        {
            return;
        }

        go.Visible = false;
        cancel.Text = "Close";
    }

    // ---- the change-over, told once ---------------------------------------------------
    //
    // A first month or a subscription that has ended turns the copy Free; the change-over
    // notice says so once per change-over, recorded in plan.json.

    static string SeenFile => SoloPaths.Under("plan.json");

    /// <summary>The shown record for one change-over, or null when there is nothing to
    /// say: the copy has a level, a month or subscription that has not ended, or the
    /// notice has already been told.</summary>
    public static (string Id, string Line)? ChangeOver()
    {
        if (!IsFree)
        {
            return null;
        }

        // A self-test's level is a set hook, not a token: a Free hook is one change-over.
        if (Hooked)
        {
            // A pinned Free uses one fixed id, so a self-test run is told once per state file.
            return Hook is { Item1: SoloLevel.Free } && !Seen("test:free") ? ("test:free", MonthOverLine) : null;
        }

        Licence.Token tk;
        try
        {
            // Licence.Current may throw; the catch treats that as nothing to tell.
            tk = Licence.Current;
        }
        catch
        {
            return null; // no licence at hand: no notice
        }

        if (tk is null || tk.Machine != Licence.Machine) 
        {
            return null;
        }

        var account = IsAccount(tk);
        // An account whose month is still running has nothing to tell; one with no end date goes
        // on.
        if (account && MonthEnds(tk) is { } endsAt && DateTime.UtcNow < endsAt)
        {
            return null;
        }
        // A paid token is told only when expired, on the free tier, or untiered, non-renewing and
        // past its end.
        if (!account && tk.Status != "expired" && tk.Tier != "free" && !(tk.Tier is null && !tk.Renews.HasValue && tk.Ends is { } e && DateTime.UtcNow >= e))
        {
            return null;
        }

        // The id holds the key and the end date as yyyy-MM-dd, so a later month or subscription on
        // the same key gets its own notice; with no date the id ends in a bare colon.
        var id = (account ? "month:" : "sub:") + tk.Key + ":" + (account ? MonthEnds(tk) : tk.Ends)?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return Seen(id) ? null : (id, account ? MonthOverLine : SubscriptionOverLine);
    }

    static bool Seen(string id)
    {
        try
        {
            // A missing or unreadable file counts as not seen, so the notice may show again.
            return File.Exists(SeenFile) && JsonNode.Parse(File.ReadAllText(SeenFile))?["change_over"]?[id] is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Records one change-over as told (the notice is about to show it). A
    /// state file that cannot be written loses the record, and the notice may repeat.</summary>
    public static void MarkSeen(string id)
    {
        try
        {
            JsonObject state = null;
            try
            {
                if (File.Exists(SeenFile))
                {
                    // A root that is not a JSON object reads as null and is replaced by a fresh
                    // one.
                    state = JsonNode.Parse(File.ReadAllText(SeenFile)) as JsonObject;
                }
            }
            catch
            {
                // An unreadable record is rewritten fresh below.
            }

            state ??= [];
            // A change_over entry that is not an object is replaced, dropping whatever it held.
            if (state["change_over"] is not JsonObject seen)
            {
                state["change_over"] = seen = [];
            }

            // The value is the time told; Seen looks only at whether the key exists.
            seen[id] = DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture);
            Directory.CreateDirectory(Path.GetDirectoryName(SeenFile));
            Disk.WriteAllText(SeenFile, state.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            Log.Write("plan: " + ex.Message);
        }
    }

    /// <summary>Shows a change-over's one line when one is due and not yet told: the
    /// record is taken before the line shows, so it is said once.</summary>
    public static bool ShowChangeOverOnce()
    {
        if (ChangeOver() is not var (id, line))
        {
            return false;
        }
        // Recorded before the notice shows, so a notice cut short is not told again.
        MarkSeen(id);
        Log.Write("plan: the change-over shown (" + id + ")");
        Ui.Notice("Licence", line, true, Ui.Owner);
        return true;
    }
}

public static class SoloPlate
{
    /// <summary>
    /// The perforation count and open fraction of a picked face, for the porous-medium
    /// tool; null with the reason in why when there is none.
    /// </summary>
    public static PorousHoles.Result Measure(object picked, out string why)
    {
        why = null;
        if (picked is not Calsavel.CadShape.Face face)
        {
            why = "That is not a face: click the flat face that has the holes.";
            return null;
        }

        if (face.Doc?.Part is not StepPartModel model)
        {
            why = "The face could not be measured (no part is open).";
            return null;
        }

        JsonObject r;
        try
        {
            r = model.PlateMeasure(face.Id);
        }
        catch (Exception ex)
        {
            why = "The face could not be measured (" + ex.Message + ").";
            return null;
        }

        return FromServer(r, out why);
    }

    /// <summary>
    /// The measure's answer as a result, or the reason it has none.
    /// </summary>
    public static PorousHoles.Result FromServer(JsonObject r, out string why)
    {
        // A reason from the geometry service wins over any numbers in the same answer.
        why = r?["why"]?.GetValue<string>();
        if (why is not null)
        {
            return null;
        }

        // Without holes the answer counts as no answer, even when other fields are there.
        if (r?["holes"] is null)
        {
            why = "The face could not be measured (no answer from the geometry service).";
            return null;
        }

        return new()
        {
            Holes = r["holes"].GetValue<int>(),
            Open = r["open"].GetValue<double>(),
            HoleMm = r["hole_mm"].GetValue<double>(),
            ThickMm = r["thick_mm"].GetValue<double>(),
            FaceCm2 = r["face_cm2"].GetValue<double>(),
        };
    }
}

internal static class SoloQuestionBar
{
    const string QuestionBar = "calsavel:bar";

    /// <summary>Marks the form's last row of buttons as its question bar, once.
    /// Returns whether it acted.</summary>
    internal static bool Mark(Form f)
    {
        // Acts only on a form with one FlowLayoutPanel of at least two rows, none already marked,
        // whose last row is an untagged, non-empty panel of buttons only.
        if (f is { Controls.Count: 1 } && f.Controls[0] is FlowLayoutPanel panel && panel.Controls.Count >= 2 
            && !panel.Controls.Cast<Control>().Any(c => Equals(c.Tag, QuestionBar)) 
            && panel.Controls[^1] is FlowLayoutPanel row && row.Tag is null && row.Controls.Count != 0 
            && row.Controls.Cast<Control>().All(c => c is Button))
        {
            // The tag makes a second call return false, so a form is marked only once.
            row.Tag = QuestionBar;
            return true;
        }

        return false;
    }
}
