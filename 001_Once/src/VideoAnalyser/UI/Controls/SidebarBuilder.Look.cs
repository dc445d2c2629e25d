using Avalonia;
using Avalonia.Media;
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>
/// The sidebar's look: the faces, rims and popups of its controls in the dark theme, the colour
/// presets of a colour row, and its log.
/// </summary>
internal sealed partial class SidebarBuilder
{
    private static readonly NLog.Logger NewLog = NLog.LogManager.GetLogger("NewDrawing");

    private static IBrush Solid(byte r, byte g, byte b) => new SolidColorBrush(Color.FromRgb(r, g, b));

    private static readonly IBrush LitFallback = Solid(0x1A, 0x9E, 0x66);
    private static readonly IBrush RimFallback = Solid(0x23, 0xD1, 0x86);

    // A control's face, its rim and their hover and pressed shades.
    private static readonly IBrush Face = Solid(0x3A, 0x3C, 0x3E);
    internal static readonly IBrush FaceBorder = Solid(0x4A, 0x4C, 0x4E);
    private static readonly IBrush FaceHover = Solid(0x48, 0x4A, 0x4C);
    internal static readonly IBrush FaceHoverBorder = Solid(0x6A, 0x6C, 0x6E);
    private static readonly IBrush FacePressed = Solid(0x2C, 0x2E, 0x30);
    private static readonly CornerRadius FaceCorner = new(4);
    private static readonly IBrush Hover = FaceHover;
    private static readonly IBrush HoverFill = FaceHover;
    private static readonly IBrush HoverBorder = FaceHoverBorder;
    private static readonly IBrush PressedFill = FacePressed;
    private static readonly IBrush CancelFace = Solid(0xD9, 0xD9, 0xD9);
    private static readonly IBrush IconHover = FaceHover;

    // Popups and the fields inside them.
    private static readonly IBrush PopupFace = Solid(0x27, 0x28, 0x29);
    private static readonly IBrush PopupField = Solid(0x33, 0x35, 0x37);
    private static readonly IBrush PopupFieldHover = Solid(0x40, 0x42, 0x44);

    // The intro/outro strip.
    private static readonly IBrush EdgePill = PopupField;
    private static readonly IBrush EdgeHover = FaceHover;
    private static readonly IBrush EdgeLabel = Brushes.Gainsboro;
    private static readonly IBrush EdgeMuted = Solid(0x8A, 0x8C, 0x8E);
    private static readonly IBrush EdgePopup = PopupFace;
    private static readonly IBrush EdgePopupRim = FaceBorder;
    private static IBrush EdgeKeyRim => Rim;

    // Marks and accents.
    private static IBrush Accent => Rim;
    private static readonly IBrush Dim = Solid(0x5A, 0x5C, 0x5E);
    private static readonly IBrush Hint = Solid(0xA6, 0xAB, 0xAE);
    private static readonly IBrush MarkBrush = Brushes.Gainsboro;
    private static readonly IBrush PlainSwatch = Solid(0xC8, 0xC8, 0xC8);
    private static readonly Thickness BorderLit = new(2);
    /// <summary>A star column in a column definitions string.</summary>
    private const string Star = "*";

    /// <summary>The preset colours of a colour row.</summary>
    private static readonly SKColor[] ColorChoices =
    {
        new(0xFF, 0xFF, 0xFF), new(0xEC, 0x23, 0x10), new(0xFF, 0xD6, 0x00), new(0x23, 0xD1, 0x86), new(0x29, 0xB6, 0xF6),
    };

    /// <summary>The colours offered under the custom picker, six to a row.</summary>
    private static readonly SKColor[] Palette =
    {
        new(0xFF, 0xFF, 0xFF), new(0xBD, 0xBD, 0xBD), new(0x61, 0x61, 0x61), new(0x00, 0x00, 0x00), new(0xEC, 0x23, 0x10), new(0xFF, 0x8F, 0x00),
        new(0xFF, 0xD6, 0x00), new(0x23, 0xD1, 0x86), new(0x00, 0x96, 0x88), new(0x29, 0xB6, 0xF6), new(0x3F, 0x51, 0xB5), new(0x9C, 0x27, 0xB0),
    };
}
