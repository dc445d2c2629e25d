namespace Once.Drawing.Editing;

// The editor's standing modifier state.
public static class EditGestures
{
    /// <summary>
    /// When set, resizes mirror around the box centre instead of pinning the opposite side. Handles
    /// read it per pointer move, so toggling mid-drag takes effect immediately.
    /// </summary>
    public static bool SymmetricResize;

    public static bool AutoKeyframe;

    public static bool AdvancedGizmos = true;
}
