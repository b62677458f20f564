using System;
using Calsavel.CadShape;
using Calsavel.Geo;

namespace Calsavel;

/// <summary>
/// How Solo's worker requests are acted on; replaced in tests so no test starts the real worker.
/// </summary>
public interface IRunner
{
    /// <summary>The runner's own name.</summary>
    string Name { get; }
    /// <summary>
    /// This has no default body, so every runner must supply it. The measure, AI and report
    /// launches below throw NotSupportedException unless overridden.
    /// </summary>
    void BeforeRun();
    /// <summary>Launches a run over the ready job <paramref name="jobDir"/>.</summary>
    IRunHandle Start(string jobDir);
    /// <summary>Launches a measure request <paramref name="requestDir"/>.</summary>
    IRunHandle StartMeasure(string requestDir) =>
        throw new NotSupportedException("This runner cannot measure.");
    /// <summary>Launches the AI over its request <paramref name="requestDir"/>.</summary>
    IRunHandle StartAi(string requestDir) =>
        throw new NotSupportedException("This runner cannot ask the AI.");
    /// <summary>Launches the report maker over the job <paramref name="jobDir"/>.</summary>
    IRunHandle StartReport(string jobDir, string rid)
        => throw new NotSupportedException("This runner cannot make reports.");
    /// <summary>Why <paramref name="jobDir"/>'s report could not be made now, or null.</summary>
    string? ReportRefusal(string jobDir) => null;
}
