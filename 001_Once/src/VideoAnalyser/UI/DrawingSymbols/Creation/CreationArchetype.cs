namespace Once.VideoAnalyser.UI.DrawingSymbols.Creation;

/// <summary>How a toolbar tool makes its drawing on the canvas.</summary>
public enum CreationArchetype
{
    None,
    ClickPlace,
    DragLine,
    TwoClickMove,
    Poly,
    Freehand,
    Pen,
    Relative,
    Import,
    ODP,
}
