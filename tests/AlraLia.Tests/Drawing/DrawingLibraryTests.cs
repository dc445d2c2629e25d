/*
 * Exercises the drawing library without any UI. Every registered symbol makes a JSON round trip
 * carrying an animation, a timeline key and one effect. The other tests cover keyframe and easing
 * interpolation, video-to-presentation time mapping across a pause and a speed segment, undo and
 * redo of two actions, and rendering onto a bitmap.
 */
using Once.Drawing;
using Once.Drawing.Animation;
using Once.Drawing.Rendering;
using Once.Drawing.Serialization;
using Once.Drawing.Symbols.Lines;
using Once.Drawing.Symbols.Players;
using Once.Drawing.Timeline;
using Once.Drawing.Undo;
using SkiaSharp;
using Xunit;

namespace AlraLia.Tests.Drawing;

public class DrawingLibraryTests
{
    [Fact]
    public void EveryRegisteredSymbolSurvivesJsonRoundTripWithEffectAndAnimation()
    {
        Assert.NotEmpty(DrawingSymbolRegistry.Default.All);
        // Each symbol gets the same animation, opacity key and first attachable effect, so losing
        // any of them in serialization fails for that symbol type.
        foreach (var key in DrawingSymbolRegistry.Default.All.Keys)
        {
            var symbol = DrawingSymbolRegistry.Default.Create(key);
            var animation = new KeyframeAnimation { SegmentEasing = EasingKind.InOutCubic, Reference = TimeReference.VideoAbsolute };
            animation.Set([new KeyFrame(2, new SKPoint(0.6f, 0.7f)), new KeyFrame(1, new SKPoint(0.2f, 0.3f))]);
            symbol.Animation = animation;
            symbol.GetOrCreateTimeline().GetOrCreateTrack("opacity", PropertyValueKind.Float)
                .AddOrUpdate(new TimelineTime(1.5, 0.25), PropertyValue.Of(0.5f), KeyInterpolation.EaseOut, "auto");
            foreach (var fxKey in DrawingEffectRegistry.Default.Keys)
            {
                var effect = DrawingEffectRegistry.Default.Create(fxKey);
                // break stops at the first effect that can attach, so each symbol carries at most
                // one effect, and none if no effect accepts it.
                if (effect.CanAttach(symbol)) { symbol.AddEffect(effect); break; }
            }

            string json = SymbolJson.Serialize(symbol);
            var back = SymbolJson.Deserialize(json);

            Assert.IsType(symbol.GetType(), back);
            Assert.Equal(symbol.Effects.Select(e => e.GetType()), back!.Effects.Select(e => e.GetType()));
            var restored = Assert.IsType<KeyframeAnimation>(back.Animation);
            Assert.Equal(animation.Frames, restored.Frames);
            Assert.Equal(EasingKind.InOutCubic, restored.SegmentEasing);
            var frame = Assert.Single(back.Timeline!.FindTrack("opacity")!.Frames);
            Assert.Equal((new TimelineTime(1.5, 0.25), 0.5f, KeyInterpolation.EaseOut, "auto"),
                (frame.Time, frame.Value.Float, frame.Interpolation, frame.Source));
            // Serializing the restored symbol again must give identical text, which catches fields
            // that are dropped or read back with another value.
            Assert.Equal(json, SymbolJson.Serialize(back));
        }
    }

    [Fact]
    public void KeyframesInterpolateAndEaseAtBetweenAndBeyondKeys()
    {
        var animation = new KeyframeAnimation();
        animation.Set([new KeyFrame(1, new SKPoint(0, 0)), new KeyFrame(3, new SKPoint(1, 2))]);
        // Before the first key, the position is that key's, not the fallback (9,9). At t=2,
        // halfway between keys at 1 and 3, linear interpolation gives (0.5, 1). After the last key
        // the position holds at (1, 2).
        Assert.Equal(new SKPoint(0, 0), animation.GetPosition(0, new SKPoint(9, 9)));
        Assert.Equal(new SKPoint(0.5f, 1), animation.GetPosition(2, default));
        Assert.Equal(new SKPoint(1, 2), animation.GetPosition(5, default));
        animation.SegmentEasing = EasingKind.InCubic;
        // With InCubic, the halfway progress 0.5 becomes 0.5³ = 0.125, so X lies 0.125 of the way
        // from 0 to 1.
        Assert.Equal(0.125f, animation.GetPosition(2, default).X, 5);

        var track = new PropertyTimeline().GetOrCreateTrack("size", PropertyValueKind.Float);
        var first = track.AddOrUpdate(new TimelineTime(1), PropertyValue.Of(0f), KeyInterpolation.Linear);
        track.AddOrUpdate(new TimelineTime(3), PropertyValue.Of(10f), KeyInterpolation.Linear);
        Assert.Equal(0f, track.Resolve(new TimelineTime(0), null).Float);
        Assert.Equal(5f, track.Resolve(new TimelineTime(2), null).Float, 4);
        Assert.Equal(10f, track.Resolve(new TimelineTime(4), null).Float);
        first.Interpolation = KeyInterpolation.EaseIn;
        // The first key's interpolation governs the segment after it. EaseIn turns the halfway
        // value 5 into 1.25, which is 0.125 of the range from 0 to 10.
        Assert.Equal(1.25f, track.Resolve(new TimelineTime(2), null).Float, 4);
        first.Interpolation = KeyInterpolation.Step;
        // Step holds the first key's value until the next key, so even at 2.9 the value is still
        // 0.
        Assert.Equal(0f, track.Resolve(new TimelineTime(2.9), null).Float);

        foreach (var kind in Enum.GetValues<EasingKind>())
        {
            // Every easing kind must map 0 to 0 and 1 to 1, so eased segments still start and end
            // at their keys.
            Assert.Equal(0f, kind.Apply(0f), 4);
            Assert.Equal(1f, kind.Apply(1f), 4);
        }
    }

    [Fact]
    public void PauseTimelineMapsVideoToPresentationAcrossPausesAndSpeedSegments()
    {
        var map = new PauseTimeline();
        Assert.True(map.Insert(new PauseInterval { Video = 2, Duration = 3 }));
        Assert.True(map.InsertSegment(SpeedSegment.Create(4, 2, 0.5)));

        // The map has a 3 s pause at video 2 and a half-speed segment from video 4 lasting 2 s.
        // Video 1 maps to 1, and video 2 at 1.5 s into the pause maps to 3.5. Video 3 maps to 3 +
        // 3 = 6, video 5 to 7 + 1/0.5 = 9, and video 7 to 7 + 2/0.5 + 1 = 12.
        Assert.Equal(1, map.ToPresentation(new TimelineTime(1)), 6);
        Assert.Equal(3.5, map.ToPresentation(new TimelineTime(2, 1.5)), 6);
        Assert.Equal(6, map.ToPresentation(new TimelineTime(3)), 6);
        Assert.Equal(9, map.ToPresentation(new TimelineTime(5)), 6);
        Assert.Equal(12, map.ToPresentation(new TimelineTime(7)), 6);
        Assert.Equal(new TimelineTime(2, 1.5), map.FromPresentation(3.5));
        Assert.Equal(5, map.FromPresentation(9).Video, 6);
        Assert.Equal(7, map.FromPresentation(12).Video, 6);
    }

    [Fact]
    public void UndoRedoStackUndoesAndRedoesAMoveAndADelete()
    {
        var symbol = new PlayerCircleSymbol { Position = new SKPoint(0.2f, 0.2f) };
        var document = new List<DrawingSymbol> { symbol };
        var stack = new UndoRedoStack();
        var delta = new SKPoint(0.1f, 0.3f);
        // Each UndoableAction pairs an action with its inverse; the move's inverse moves by the
        // negated delta.
        stack.Perform(new UndoableAction(() => symbol.MoveBy(delta), () => symbol.MoveBy(new SKPoint(-delta.X, -delta.Y)), "move"));
        stack.Perform(new UndoableAction(() => document.Remove(symbol), () => document.Insert(0, symbol), "delete"));
        Assert.Empty(document);

        // Undo runs newest first: undoing the delete puts the symbol back, then undoing the move
        // returns it to x 0.2.
        stack.UndoLast();
        stack.UndoLast();
        Assert.Same(symbol, Assert.Single(document));
        Assert.Equal(0.2f, symbol.Position.X, 5);
        Assert.False(stack.CanUndo);

        // Redo replays in the original order, move then delete, so the symbol ends at y 0.2 + 0.3
        // = 0.5 and is out of the list again.
        stack.Redo();
        stack.Redo();
        Assert.Equal(new SKPoint(0.3f, 0.5f).Y, symbol.Position.Y, 5);
        Assert.Empty(document);
        Assert.False(stack.CanRedo);
    }

    [Fact]
    public void RenderingAPlayerAndALineChangesPixelsOnlyWhereTheyAre()
    {
        using var bitmap = new SKBitmap(400, 200, SKColorType.Rgba8888, SKAlphaType.Premul);
        bitmap.Erase(SKColors.Transparent);
        using var canvas = new SKCanvas(bitmap);
        // Fixed clock values replace the running ones, so any time-dependent drawing is in a set
        // state when the pixels are read.
        var ctx = new RenderContext(canvas, new SKSize(400, 200)) { IntroClockOverride = 100, AmbientClockOverride = 100 };
        var player = new PlayerCircleSymbol { Position = new SKPoint(0.2f, 0.5f) };
        var line = new LineSymbol { Start = new SKPoint(0.6f, 0.3f), End = new SKPoint(0.9f, 0.3f) };

        Assert.Equal(2, LayeredRenderer.Render(ctx, [player, line]));
        canvas.Flush();

        // Converts a normalized point to a pixel of the 400x200 bitmap. For example, (0.75, 0.3)
        // is pixel (300, 60), the middle of the line running from x 240 to 360 at y 60.
        bool Drawn(float x, float y) => bitmap.GetPixel((int)(x * 400), (int)(y * 200)).Alpha > 0;
        Assert.True(Drawn(0.2f, 0.5f) || Drawn(0.2f + player.Radius * 0.9f, 0.5f));
        Assert.True(Drawn(0.75f, 0.3f));
        Assert.False(Drawn(0.02f, 0.02f));
        Assert.False(Drawn(0.45f, 0.9f));
        Assert.False(Drawn(0.75f, 0.9f));
        Assert.False(Drawn(0.97f, 0.5f));
    }
}
