namespace Calsavel;

/// <summary>The cores a run on this PC uses: the user's setting, never more than the machine has.</summary>
public static class SoloCores
{
    public static int Used
    {
        get
        {
            int machine = Math.Max(1, Environment.ProcessorCount);
            try { return Math.Max(1, Math.Min(UserSettings.Load().Cores, machine)); }
            catch { return machine; }
        }
    }
}
