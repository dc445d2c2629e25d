using Once.Drawing.Capabilities;
using Once.Drawing.Editing;
using SkiaSharp;
using static Once.VideoAnalyser.Localization.Loc;

namespace Once.Drawing.Rendering;

/// <summary>
/// <para>
/// A transformation to tilt objects toward the camera. These parameters suffice
/// to describe any camera-like perspective (modulo image resolution), but not
/// all perspectives (not even all with a single vanishing point).
/// </para>
/// I.e., whatever tilt and perspective are given, <see cref="GetMatrix()"/> returns
/// a matrix of the form
/// <c>T(c,s) = [ c ; -s * cos(p) ; 0 ; s ; c * cos(p) ; 0 ; 0 ; 0 ; 1 ]
/// </c> where <c>c = cos(a)</c>, <c>s = sin(a)</c>,
/// <c>a</c> is the tilt angle and
/// <c>p</c> the perspective angle.
/// </summary>
public sealed record CameraPerspective(float Tilt, float Perspective) : IPerspective
{
    public static CameraPerspective AboveGround(float tilt, double distance, double height)
    {
        // Atan2(distance, height) measures the view angle from straight down. The default 50 and
        // 20 gives about 68.2 degrees, which is inside MaxPerspective.
        return Clamped(tilt, (float)(Math.Atan2(distance, height) * 180 / double.Pi));
    }

    /// <summary>
    /// The record constructor does not clamp, so this is the path that keeps both angles in range.
    /// </summary>
    public static CameraPerspective Clamped(float tilt, float perspective)
    {
        return new CameraPerspective(Math.Clamp(tilt, -MaxTilt, MaxTilt), Math.Clamp(perspective, 0, MaxPerspective));
    }

    public const float MaxTilt = 30, MaxPerspective = 80;
    public static readonly CameraPerspective Default = AboveGround(tilt: 0, distance: 50, height: 20);

    /// <summary>
    /// Perspective 0 gives 1 (no squash), and 80 gives about 0.174. Within the clamped range it
    /// stays above zero, so the matrix stays invertible.
    /// </summary>
    public float Squash => (float)Math.Cos(Perspective * double.Pi / 180);

    /// <summary>
    /// The result equals R(a) times diag(1, Squash): y is squashed first, then rotated about the
    /// origin. Its determinant equals Squash.
    /// </summary>
    public SKMatrix GetMatrix()
    {
        double a = Tilt * double.Pi / 180;
        float c = (float)Math.Cos(a);
        float s = (float)Math.Sin(a);
        float k = Squash;
        return new(c, -s * k, 0,
                   s, c * k, 0,
                   0,0,1);
    }

    public static IEnumerable<EditProperty> EditProperties(IPerspectiveAware owner)
    {
        // An owner with no CameraPerspective reads as Default. The first set replaces its
        // perspective with a CameraPerspective.
        CameraPerspective Ensure() => owner.Perspective as CameraPerspective ?? Default;
        yield return new NumberEditProperty(key: "tilt",
                                            name: "Tilt",
                                            get: () => Ensure().Tilt,
                                            set: value => owner.Perspective = Ensure() with { Tilt = Math.Clamp(value, -MaxTilt, MaxTilt) },
                                            min: -MaxTilt,
                                            max: MaxTilt)
        {
            Unit = NumberUnit.Degrees,
            LabelKey = nameof(DrawSidebar_Tilt),
            Group = EditGroup.Camera,
        };
        yield return new NumberEditProperty(key: "perspective",
                                            name: "Perspective",
                                            get: () => Ensure().Perspective,
                                            set: value => owner.Perspective = Ensure() with { Perspective = Math.Clamp(value, 0, MaxPerspective) },
                                            min: 0,
                                            max: MaxPerspective)
        {
            Unit = NumberUnit.Degrees,
            LabelKey = nameof(DrawSidebar_Perspective),
            Group = EditGroup.Camera,
        };
    }
}
