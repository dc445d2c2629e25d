using System;
using System.Collections.Generic;
using System.Globalization;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure;
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Hud;

/// <summary>
/// The note strip drawn along the bottom of the video: the open action's overlay text (category,
/// name, number, note, labels, as the action asks for them) on a dark band that fades in.
/// </summary>
public sealed class NoteStrip : IDisposable
{
    /// <summary>The setting that holds the strip's font size, in percent of the base size.</summary>
    private const string SizeKey = "NoteStripFontSize";
    private const int DefaultSize = 100;
    private const int MinSize = 50;
    private const int MaxSize = 300;
    /// <summary>How long the strip takes to fade in, in seconds.</summary>
    private const double FadeSeconds = 0.3;
    private const float BaseTextRel = 0.028f;
    private const float PadRel = 0.6f;
    private const int MaxLines = 2;

    private static int? _shown;
    private readonly SKPaint _text = new() { Color = SKColors.White, IsAntialias = true };
    private readonly SKPaint _band = new() { Color = new SKColor(0, 0, 0, 170) };
    private readonly SKFont _font = new();

    /// <summary>The font size in percent: the one being shown while the slider moves, else the stored one.</summary>
    public static int SizeSetting()
    {
        if (_shown is int shown) return shown;
        return int.TryParse(AppSettings.Get(SizeKey), NumberStyles.Integer, CultureInfo.InvariantCulture, out int stored)
            ? Math.Clamp(stored, MinSize, MaxSize) : DefaultSize;
    }

    /// <summary>Stores the font size.</summary>
    public static void SizeSetting(int size) => SaveSize(size);

    /// <summary>Stores the font size and ends any live showing of another.</summary>
    public static void SaveSize(int size)
    {
        _shown = null;
        AppSettings.Set(SizeKey, Math.Clamp(size, MinSize, MaxSize).ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>Shows a size while the slider moves, before it is stored.</summary>
    public static void ShowSize(int size) => _shown = Math.Clamp(size, MinSize, MaxSize);

    /// <summary>The strip's opacity <paramref name="seconds"/> after it appeared, from 0 to 1.</summary>
    public static float FadeAt(double seconds) => (float)Math.Clamp(seconds / FadeSeconds, 0, 1);

    /// <summary>The overlay text the action asks for, or null when it shows none.</summary>
    public static string? TextFor(DBVideoAction? action)
    {
        if (action is null || !action.IncludeOverlayInExport) return null;
        var parts = new List<string>();
        if (action.IncludeCategoryName && !string.IsNullOrWhiteSpace(action.ActionTypeLabel)) parts.Add(action.ActionTypeLabel);
        if (action.IncludeActionName && !string.IsNullOrWhiteSpace(action.ActionName)) parts.Add(action.ActionName);
        if (action.IncludeActionNumber && action.ActionNumber > 0) parts.Add("#" + action.ActionNumber.ToString(CultureInfo.CurrentCulture));
        if (action.IncludeLabels && !string.IsNullOrWhiteSpace(action.LabelsToShowAsString)) parts.Add(action.LabelsToShowAsString);
        if (action.IncludeNotes && !string.IsNullOrWhiteSpace(action.Remark)) parts.Add(action.Remark.Trim());
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    /// <summary>The band's height for the text on a picture of size <paramref name="hud"/>.</summary>
    public float HeightFor(SKSize hud, string text, int size)
    {
        float textSize = TextSize(hud, size);
        int lines = Wrap(text, hud.Width - 2 * textSize * PadRel, textSize).Count;
        return lines * textSize * 1.25f + 2 * textSize * PadRel;
    }

    /// <summary>Draws the band and its text at the bottom of the picture.</summary>
    public void Draw(SKCanvas canvas, SKSize hud, string text, int size, float fade)
    {
        if (fade <= 0 || string.IsNullOrEmpty(text)) return;
        float textSize = TextSize(hud, size);
        float pad = textSize * PadRel;
        var lines = Wrap(text, hud.Width - 2 * pad, textSize);
        float height = HeightFor(hud, text, size);
        _band.Color = _band.Color.WithAlpha((byte)(170 * fade));
        _text.Color = SKColors.White.WithAlpha((byte)(255 * fade));
        canvas.DrawRect(new SKRect(0, hud.Height - height, hud.Width, hud.Height), _band);
        float y = hud.Height - height + pad + textSize;
        foreach (var line in lines)
        {
            canvas.DrawText(line, pad, y, SKTextAlign.Left, _font, _text);
            y += textSize * 1.25f;
        }
    }

    private float TextSize(SKSize hud, int size)
    {
        float textSize = hud.Height * BaseTextRel * size / 100f;
        _font.Size = textSize;
        return textSize;
    }

    /// <summary>Word-wraps the text to the width, at most two lines, the last one cut with an ellipsis.</summary>
    private List<string> Wrap(string text, float width, float textSize)
    {
        _font.Size = textSize;
        var lines = new List<string>();
        string line = "";
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string tried = line.Length == 0 ? word : line + " " + word;
            if (line.Length > 0 && _font.MeasureText(tried) > width)
            {
                lines.Add(line);
                line = word;
            }
            else line = tried;
        }
        if (line.Length > 0) lines.Add(line);
        if (lines.Count > MaxLines)
        {
            string last = lines[MaxLines - 1] + "…";
            lines.RemoveRange(MaxLines - 1, lines.Count - MaxLines + 1);
            lines.Add(last);
        }
        return lines;
    }

    public void Dispose()
    {
        _text.Dispose();
        _band.Dispose();
        _font.Dispose();
    }
}
