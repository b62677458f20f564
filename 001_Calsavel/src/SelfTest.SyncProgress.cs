using System;
using System.Windows.Forms;
using System.Text.Json;
using System.Text.Json.Nodes;
using Calsavel.Ai;
using Calsavel.Ai.Internal;
using Calsavel.CadShape;
using Calsavel.Geo;
using Calsavel.Pathway;
using Calsavel.Shell;
using static Calsavel.SoloExamples;
using Calsavel.SoloStages;
using static Calsavel.SoloWindows;
using static Calsavel.StepPartModel;

namespace Calsavel;

static partial class SelfTest
{
    /// <summary>The ideas request body as JSON text: its facts with the fields they
    /// cover, and <c>keptOnly</c> set only when asked for.</summary>
    internal static string IdeasRequest(bool keptOnly = false)
    {
        var named = new JsonObject();
        named["type"] = "ideas";
        named["facts"] = new JsonObject()
        {
            ["internal"] = true,
            ["transient"] = false,
            ["fields"] = new JsonArray("speed", "p")
        };
        // A null value still writes the key, so false yields "keptOnly":null rather than omitting
        // it.
        named["keptOnly"] = keptOnly ? true : null;
        return named.ToJsonString();
    }

    /// <summary>Hands each progress report straight to the sink, one at a time.</summary>
    private sealed class SyncProgress : IProgress<GeoProgress>
    {
        readonly Action<GeoProgress> sink;
        public SyncProgress(Action<GeoProgress> sink) { this.sink = sink; }
        /// <summary>
        /// The lock makes reports from several background threads reach the sink one at a time;
        /// each caller waits until the sink returns.
        /// </summary>
        public void Report(GeoProgress value) { lock (this) sink(value); }
    }
}
