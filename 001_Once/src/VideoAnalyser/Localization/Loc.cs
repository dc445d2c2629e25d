namespace Once.VideoAnalyser.Localization;

// Named label keys: `nameof(Loc.X)` gives the key, `Loc.X` its text.
public static class Loc
{
    public static string DrawSidebar_Tilt => Labels.GetLabel(nameof(DrawSidebar_Tilt));
    public static string DrawSidebar_Perspective => Labels.GetLabel(nameof(DrawSidebar_Perspective));
}
