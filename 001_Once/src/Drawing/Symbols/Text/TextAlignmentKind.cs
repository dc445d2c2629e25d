namespace Once.Drawing.Symbols.Text;

/// <summary>The text alignments, named as <see cref="TextBaseSymbol.AlignmentOptions"/> stores them.</summary>
public enum TextAlignmentKind { Left, Center, Right }
