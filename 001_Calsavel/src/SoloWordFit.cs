namespace Calsavel;

// The width a label needs to print its longest WORD whole.
public static class SoloWordFit
{
    // `extra` is the padding around the text; Ui.Px(3) more keeps a gap round the longest word.
    public static int Least(Label? words, int extra)
    {
        // No text needs no width.
        if (words is null || string.IsNullOrWhiteSpace(words.Text)) return 0;
        int longest = 0;
        // Empty entries are dropped, so double spaces and line breaks do not count as words.
        foreach (var word in words.Text.Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            longest = Math.Max(longest, System.Windows.Forms.TextRenderer.MeasureText(word, words.Font).Width);
        return extra + longest + Ui.Px(3);
    }
}
