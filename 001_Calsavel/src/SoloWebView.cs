using Microsoft.Web.WebView2.Core;

namespace Calsavel;

// Keeps the app's own WebView2 quiet and off the network.
public static class SoloWebView
{
    // Browser switches that stop background traffic:
    //   --disable-domain-reliability  the collector of failed page loads
    //   --no-pings                    hyperlink-auditing pings
    //   --metrics-recording-only      crash/usage reports are not sent
    public const string Args = "--no-proxy-server"
        + " --disable-background-networking"
        + " --disable-component-update"
        + " --disable-sync"
        + " --disable-domain-reliability"
        + " --no-pings"
        + " --disable-client-side-phishing-detection"
        + " --disable-breakpad"
        + " --disable-crash-reporter"
        + " --no-first-run"
        + " --no-default-browser-check"
        + " --disable-default-apps"
        + " --metrics-recording-only"
        + " --disable-field-trial-config"
        + " --disable-background-timer-throttling"   // a throttled viewer would animate slower in the background
        + " --disable-features=msSmartScreenProtection,msEdgeSmartScreen,SafeBrowsing"
        + ",OptimizationHints,Translate,MediaRouter,NetworkTimeServiceQuerying,AutofillServerCommunication"
        + ",CertificateTransparencyComponentUpdater,InterestFeedContentSuggestions,msEdgeTranslate"
        + ",msShoppingTrigger,msEdgeShopping,msWebAssist,msEdgeCollections"
        + ",msDiagnosticData,msExperimentation";

    // The environment options with those switches. They must be set before the
    // environment starts (they cannot be added afterwards).
    public static CoreWebView2EnvironmentOptions Options()
    {
        // The switches go in as extra browser arguments. They take effect only for an environment
        // created from these options.
        var o = new CoreWebView2EnvironmentOptions(Args);
        // Each setting has its own try, so one that fails does not stop the others or the creation
        // of the options.
        try { o.IsCustomCrashReportingEnabled = true; } catch { }   // crash dumps are not sent
        // Tracking Prevention off: the viewer shows no third-party content, so nothing is gained.
        try { o.EnableTrackingPrevention = false; } catch { }
        // A new options object on every call; no state is shared between environments.
        return o;
    }

    // An environment with those options in the given user-data folder.
    public static System.Threading.Tasks.Task<CoreWebView2Environment> CreateAsync(string userDataFolder)
        => CoreWebView2Environment.CreateAsync(userDataFolder: userDataFolder, options: Options());

    // Turns off the settings that would check or store anything, on a WebView2 whose
    // environment comes from elsewhere.
    public static void Quiet(CoreWebView2? c)
    {
        // A null control has nothing to quiet, so there is nothing to do.
        if (c is null) return;
        // Each setting has its own try, so one that fails still lets the later ones be set.
        try { c.Settings.IsReputationCheckingRequired = false; } catch { }
        try { c.Settings.IsPasswordAutosaveEnabled = false; } catch { }     // none in a local page
        try { c.Settings.IsGeneralAutofillEnabled = false; } catch { }
    }
}
