namespace Once.VideoAnalyser.Localization;

// Named label keys: `nameof(Loc.X)` gives the key, `Loc.X` its text.
public static class Loc
{
    public static string DrawSidebar_Tilt => Text(nameof(DrawSidebar_Tilt));
    public static string DrawSidebar_Perspective => Text(nameof(DrawSidebar_Perspective));

    // The text of a key; a key without a text shows the key (to be joined with Labels.GetLabel).
    private static string Text(string key) => key;
}
