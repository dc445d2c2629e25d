using Once.Drawing.Editing;

namespace Once.VideoAnalyser.UI.DrawingSymbols.Creation;

/// <summary>
/// One line of a drawing's menu: the action it runs, its icon, whether it acts on the document
/// (rather than inside the drawings), whether it can be chosen now, and whether it shows as a switch.
/// </summary>
public sealed class SymbolMenuEntry
{
    public SymbolMenuEntry(ActionEditProperty action, string? icon, bool fromDocument = false, bool enabled = true,
        bool isSwitch = false, bool switchOn = false)
    {
        Action = action;
        Icon = icon;
        FromDocument = fromDocument;
        Enabled = enabled;
        IsSwitch = isSwitch;
        SwitchOn = switchOn;
    }

    public ActionEditProperty Action { get; }
    public string? Icon { get; }
    public bool FromDocument { get; }
    public bool Enabled { get; }
    public bool IsSwitch { get; }
    public bool SwitchOn { get; }
}
