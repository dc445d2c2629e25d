namespace Once.Drawing.Editing;

/// <summary>The sidebar section an edit property is listed under.</summary>
public enum EditGroup { Properties, Node, Appearance, Text, Number, Image, Line, Fill, Opacity, Behaviour, Advanced, Other, Camera }

/// <summary>What kind of editor an edit property needs.</summary>
public enum EditPropertyKind { Number, Toggle, Color, Text, Enum, Choice, Selectable, Variant, Action, ArrowCap, LineStyle, Thickness, Geometry }

/// <summary>What dragging a handle does.</summary>
public enum HandleKind { Move, Resize, Rotate, Point }

/// <summary>How a number property reads.</summary>
public enum NumberUnit { Plain, Pixels, Fraction, Degrees }
