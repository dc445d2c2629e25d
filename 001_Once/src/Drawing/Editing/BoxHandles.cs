/*
 * Builds the resize handles for a rectangle: four corner handles, plus four edge handles when
 * asked. Each handle sits on a corner or an edge midpoint. It carries one closure that maps a
 * pointer position to a new rectangle, and that closure serves both as the preview and, through
 * apply, as the drag action. Every result is measured from the box captured when the handles were
 * built, not from the previous drag event. A positive locked aspect sends the closure to the
 * ratio-keeping paths. EditGestures.SymmetricResize is read at drag time and switches every path
 * from pinning the opposite side to growing about the centre.
 */
using SkiaSharp;

namespace Once.Drawing.Editing;

public static class BoxHandles
{
    public static IEnumerable<EditHandle> For(SKRect box, SKSize minSize, bool edgeHandles, Action<SKRect> apply, float? lockedAspect = null)
    {
        // Corners come in the order top-left, top-right, bottom-right, bottom-left, and an ax or
        // ay of 0 means the left or top side moves.
        yield return Corner(box, minSize, 0, 0, "box-tl", apply, lockedAspect);
        yield return Corner(box, minSize, 1, 0, "box-tr", apply, lockedAspect);
        yield return Corner(box, minSize, 1, 1, "box-br", apply, lockedAspect);
        yield return Corner(box, minSize, 0, 1, "box-bl", apply, lockedAspect);
        if (!edgeHandles)
        {
            yield break;
        }

        // The false flag gives the left and right edges, which move along x; true gives the top
        // and bottom edges, which move along y.
        yield return Edge(box, minSize, false, 0, "box-l", apply, lockedAspect);
        yield return Edge(box, minSize, false, 1, "box-r", apply, lockedAspect);
        yield return Edge(box, minSize, true, 0, "box-t", apply, lockedAspect);
        yield return Edge(box, minSize, true, 1, "box-b", apply, lockedAspect);
    }

    private static EditHandle Corner(SKRect box, SKSize min, int ax, int ay, string id, Action<SKRect> apply, float? lockedAspect)
    {
        var anchor = new SKPoint(ax == 0 ? box.Left : box.Right, ay == 0 ? box.Top : box.Bottom);
        Func<SKPoint, SKRect> resized = draggedTo =>
        {
            // A null, zero or negative ratio falls through to the free resize, where each axis is
            // clamped on its own.
            if (lockedAspect is { } ratio && ratio > 0)
            {
                return LockedCorner(box, min, ax, ay, draggedTo, ratio);
            }

            var (left, right) = ResizeAxis(box.Left, box.Right, ax, draggedTo.X, min.Width);
            var (top, bottom) = ResizeAxis(box.Top, box.Bottom, ay, draggedTo.Y, min.Height);
            return new SKRect(left, top, right, bottom);
        };
        return new EditHandle(HandleKind.Resize, anchor, draggedTo => apply(resized(draggedTo)), id, preview: resized);
    }

    private static EditHandle Edge(SKRect box, SKSize min, bool vertical, int side, string id, Action<SKRect> apply, float? lockedAspect)
    {
        var anchor = vertical
            ? new SKPoint(box.MidX, side == 0 ? box.Top : box.Bottom)
            : new SKPoint(side == 0 ? box.Left : box.Right, box.MidY);
        Func<SKPoint, SKRect> resized = draggedTo =>
        {
            if (lockedAspect is { } ratio && ratio > 0)
            {
                return LockedEdge(box, min, vertical, side, draggedTo, ratio);
            }

            var (left, right) = (box.Left, box.Right);
            var (top, bottom) = (box.Top, box.Bottom);
            if (vertical)
            {
                (top, bottom) = ResizeAxis(box.Top, box.Bottom, side, draggedTo.Y, min.Height);
            }
            else
            {
                (left, right) = ResizeAxis(box.Left, box.Right, side, draggedTo.X, min.Width);
            }

            return new SKRect(left, top, right, bottom);
        };
        return new EditHandle(HandleKind.Resize, anchor, draggedTo => apply(resized(draggedTo)), id, preview: resized);
    }

    // The opposite edge stays put; the moving edge keeps at least min away from it.
    private static (float Lo, float Hi) ResizeAxis(float lo, float hi, int moving, float pointer, float min)
    {
        if (EditGestures.SymmetricResize)
        {
            var mid = (lo + hi) / 2f;
            // If the pointer crosses the centre, the distance goes negative and min/2 takes over.
            // For example, lo 0, hi 100, moving side 1 and pointer at 80 give mid 50 and half 30,
            // so the result is (20, 80).
            var half = Math.Max(min / 2f, moving == 0 ? mid - pointer : pointer - mid);
            return (mid - half, mid + half);
        }

        // With lo 10, hi 110, min 20 and the left side dragged to x 100, the result is Min(100,
        // 90), so the span becomes (90, 110) rather than collapsing.
        return moving == 0
            ? (Math.Min(pointer, hi - min), hi)
            : (lo, Math.Max(pointer, lo + min));
    }

    // The smallest box the ratio can take and still honor both clamps.
    private static float MinWidthAt(SKSize min, float ratio)
        => Math.Max(min.Width, min.Height * ratio);

    // How far past the pinned edge the pointer has travelled.
    private static float Toward(float pin, float pointer, int side) => side == 0 ? pin - pointer : pointer - pin;

    private static SKRect LockedCorner(SKRect box, SKSize min, int ax, int ay, SKPoint pointer, float ratio)
    {
        var minWidth = MinWidthAt(min, ratio);
        if (EditGestures.SymmetricResize)
        {
            // The pointer drives both axes, so pull each toward centre at its
            // own rate and let the wider pull win; clamps then bind both.
            var cx = box.MidX;
            var cy = box.MidY;
            var width = Math.Max(
                Math.Max(2f * Toward(cx, pointer.X, ax), 2f * Toward(cy, pointer.Y, ay) * ratio), minWidth);
            var height = width / ratio;
            return new SKRect(cx - width / 2f, cy - height / 2f, cx + width / 2f, cy + height / 2f);
        }

        // fx and fy are the corner opposite the dragged one, which stays pinned. The axis that
        // pulls farther sets the width, so the box never shrinks under the pointer on either axis.
        var fx = ax == 0 ? box.Right : box.Left;
        var fy = ay == 0 ? box.Bottom : box.Top;
        // For a box of (0,0,100,50), ratio 2, the bottom-right handle and the pointer at (60,40):
        // the x pull is 60 and the y pull is 40×2=80. The width is 80, the height is 40, and the
        // result is (0,0,80,40).
        var widthValue = Math.Max(Math.Max(Toward(fx, pointer.X, ax), Toward(fy, pointer.Y, ay) * ratio), minWidth);
        var heightValue = widthValue / ratio;
        var left = ax == 0 ? fx - widthValue : fx;
        var right = ax == 0 ? fx : fx + widthValue;
        var top = ay == 0 ? fy - heightValue : fy;
        var bottom = ay == 0 ? fy : fy + heightValue;
        return new SKRect(left, top, right, bottom);
    }

    private static SKRect LockedEdge(SKRect box, SKSize min, bool vertical, int side, SKPoint pointer, float ratio)
    {
        var minWidth = MinWidthAt(min, ratio);
        var cx = box.MidX;
        var cy = box.MidY;
        float width, height, left, top;
        if (vertical)
        {
            // edge is the side opposite the dragged one, which stays pinned. The dragged axis sets
            // the size, and the other axis follows the ratio, centred on the box's middle.
            var edge = side == 0 ? box.Bottom : box.Top;
            height = EditGestures.SymmetricResize
                ? Math.Max(2f * Toward(cy, pointer.Y, side), minWidth / ratio)
                : Math.Max(Toward(edge, pointer.Y, side), minWidth / ratio);
            // minWidth/ratio keeps the height clamp consistent with the width clamp, so both
            // minimums hold after the ratio is applied.
            width = height * ratio;
            top = EditGestures.SymmetricResize ? cy - height / 2f : (side == 0 ? edge - height : edge);
            left = cx - width / 2f;
        }
        else
        {
            var edge = side == 0 ? box.Right : box.Left;
            width = EditGestures.SymmetricResize
                ? Math.Max(2f * Toward(cx, pointer.X, side), minWidth)
                : Math.Max(Toward(edge, pointer.X, side), minWidth);
            height = width / ratio;
            left = EditGestures.SymmetricResize ? cx - width / 2f : (side == 0 ? edge - width : edge);
            top = cy - height / 2f;
        }

        return new SKRect(left, top, left + width, top + height);
    }
}
