namespace Calsavel;

/// <summary>The AI study window: a chat that proposes a study plan and runs it on Go.</summary>
public sealed class AiStudyWindow : PanelForm
{
}
