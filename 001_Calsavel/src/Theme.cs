namespace Calsavel;

// The program's look on a window made in code: its font, its background and its caption.
internal static class Theme
{
    public static void Apply(Form f)
    {
        f.Font = Card.F(9f);
        f.BackColor = Card.Bg;
        Ui.DarkCaption(f);
    }
}
