using SkiaSharp;

namespace Once.Drawing.Editing;

// target-agnostic editing gestures: a handle lives where it is dragged, and
// the target decides what that means. The handle itself owns no coordinate
// math.
public sealed class EditHandle
{
    /// <summary>
    /// Preview for handles whose result is just where the pointer lands.
    /// </summary>
    public static readonly Func<SKPoint, SKRect> AtPointer = DrawingSymbol.AsPoint;

    public EditHandle(HandleKind kind, SKPoint position, Action<SKPoint> onDrag,
        string? id = null, bool hidden = false, Func<SKPoint, SKRect>? preview = null,
        SKPoint? pivot = null)
    {
        Kind = kind;
        Position = position;
        OnDrag = onDrag;
        Id = id;
        Hidden = hidden;
        Preview = preview;
        Pivot = pivot;
    }

    public HandleKind Kind { get; }
    public SKPoint Position { get; }
    public Action<SKPoint> OnDrag { get; }
    public string? Id { get; }

    // Renderers with their own display modes can show less than every
    // handle offered.
    public bool Hidden { get; }

    // The rectangle the gesture would leave, per pointer position, so the
    // session can show what a release would commit before it commits. Null
    // on handles that commit something other than a rectangle.
    public Func<SKPoint, SKRect>? Preview { get; }

    // What stays put while a resize is in flight.
    public SKPoint? Pivot { get; }
}
