using System;
using SkiaSharp;

namespace Once.VideoAnalyser.AI;

/// <summary>A grey-level picture, one float per pixel, row by row.</summary>
public sealed class GrayFrame(int width, int height, float[] pixels)
{
    public int Width { get; } = width;
    public int Height { get; } = height;
    public float[] Pixels { get; } = pixels;

    /// <summary>The grey levels of a frame of <paramref name="depth"/> bytes per pixel in B, G, R order.</summary>
    public static unsafe GrayFrame FromBgr(IntPtr pixels, int height, int width, int depth)
    {
        var gray = new float[width * height];
        byte* p = (byte*)pixels;
        for (int i = 0; i < gray.Length; i++, p += depth)
            gray[i] = 0.114f * p[0] + 0.587f * p[1] + 0.299f * p[2];
        return new GrayFrame(width, height, gray);
    }
}

/// <summary>A single-object tracker: started on a box of one frame, it finds the box in each next frame.</summary>
public interface ITracker
{
    void Init(GrayFrame frame, SKRect box);

    /// <summary>The box in the next frame; false when the object is lost.</summary>
    bool Update(GrayFrame frame, out SKRect box);
}

/// <summary>
/// Template tracker: the box's grey pattern, on a grid of at most CellsAcross cells a side, is
/// searched by normalised cross-correlation around its last place, and slowly blended with what
/// it finds so it follows changes of look.
/// </summary>
public sealed class TrackerCSRT : ITracker
{
    private const int CellsAcross = 32;
    private const float LostBelow = 0.3f;
    private const float Learning = 0.1f;

    private float[] _template = Array.Empty<float>();
    private int _cols, _rows;
    private float _cell;
    private SKRect _box;

    public void Init(GrayFrame frame, SKRect box)
    {
        _box = box;
        _cell = Math.Max(1f, Math.Max(box.Width, box.Height) / CellsAcross);
        _cols = Math.Max(2, (int)Math.Round(box.Width / _cell));
        _rows = Math.Max(2, (int)Math.Round(box.Height / _cell));
        _template = Patch(frame, box.Left, box.Top, _cols, _rows);
        Normalise(_template);
    }

    public bool Update(GrayFrame frame, out SKRect box)
    {
        // The search reaches half the box (at least 4 cells) each way from the last place.
        int reach = Math.Max(4, Math.Max(_cols, _rows) / 2);
        float bestScore = float.MinValue;
        int bestX = 0, bestY = 0;
        // The cells of the whole search area are sampled once; each candidate is a window of them.
        int areaCols = _cols + 2 * reach, areaRows = _rows + 2 * reach;
        var area = Patch(frame, _box.Left - reach * _cell, _box.Top - reach * _cell, areaCols, areaRows);
        var candidate = new float[_template.Length];
        for (int dy = -reach; dy <= reach; dy++)
            for (int dx = -reach; dx <= reach; dx++)
            {
                for (int r = 0; r < _rows; r++)
                    Array.Copy(area, (r + dy + reach) * areaCols + dx + reach, candidate, r * _cols, _cols);
                float score = Normalise(candidate) ? Correlate(candidate) : -1;
                if (score > bestScore)
                {
                    bestScore = score;
                    bestX = dx;
                    bestY = dy;
                }
            }

        if (bestScore < LostBelow)
        {
            box = _box;
            return false;
        }

        _box.Offset(bestX * _cell, bestY * _cell);

        var found = Patch(frame, _box.Left, _box.Top, _cols, _rows);
        if (Normalise(found))
        {
            for (int i = 0; i < _template.Length; i++)
                _template[i] = (1 - Learning) * _template[i] + Learning * found[i];
            Normalise(_template);
        }
        box = _box;
        return true;
    }

    /// <summary>The mean grey of each cell of a cols x rows grid placed at (left, top); outside the frame counts as black.</summary>
    private float[] Patch(GrayFrame frame, float left, float top, int cols, int rows)
    {
        var patch = new float[cols * rows];
        int step = Math.Max(1, (int)(_cell / 2));
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
            {
                float sum = 0;
                int n = 0;
                for (float y = top + r * _cell; y < top + (r + 1) * _cell; y += step)
                    for (float x = left + c * _cell; x < left + (c + 1) * _cell; x += step)
                    {
                        int ix = (int)x, iy = (int)y;
                        if (ix >= 0 && iy >= 0 && ix < frame.Width && iy < frame.Height)
                            sum += frame.Pixels[iy * frame.Width + ix];
                        n++;
                    }
                patch[r * cols + c] = n > 0 ? sum / n : 0;
            }
        return patch;
    }

    /// <summary>Zero mean, unit length; false for a flat patch.</summary>
    private static bool Normalise(float[] values)
    {
        float mean = 0;
        foreach (var v in values) mean += v;
        mean /= values.Length;
        float length = 0;
        for (int i = 0; i < values.Length; i++)
        {
            values[i] -= mean;
            length += values[i] * values[i];
        }
        length = MathF.Sqrt(length);
        if (length < 1e-3f) return false;
        for (int i = 0; i < values.Length; i++) values[i] /= length;
        return true;
    }

    private float Correlate(float[] candidate)
    {
        float sum = 0;
        for (int i = 0; i < candidate.Length; i++) sum += candidate[i] * _template[i];
        return sum;
    }
}
