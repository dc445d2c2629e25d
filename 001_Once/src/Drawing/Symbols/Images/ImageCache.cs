using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using SkiaSharp;

namespace Once.Drawing.Symbols.Images;

/// <summary>
/// Decodes an <see cref="ImageSymbol"/>'s source once and keeps the result. The symbol serializes as the raw source
/// string (a file path or base64), so every instance with the same source shares one decoded image instead of
/// decoding it again.
/// </summary>
public static class ImageCache
{
    private static readonly object _lock = new();
    /// <summary>
    /// Ordinal comparison: keys are paths, base64 or hex hashes, and must match byte for byte.
    /// </summary>
    private static readonly Dictionary<string, SKImage> _images = new(StringComparer.Ordinal);

    /// <summary>
    /// Largest side a decoded image is kept at. Larger images are scaled down on load so their longest side is this
    /// many pixels.
    /// </summary>
    public const int MaxDecodedSide = 2048;

    /// <summary>Decodes <paramref name="source"/>, or returns null when it carries no decodable image.</summary>
    public static SKImage? Get(string source)
    {
        if (string.IsNullOrEmpty(source))
            return null;

        // Sources longer than 1024 chars, which are typically inline base64, are keyed by their
        // SHA-1 so the dictionary does not hold the whole string twice.
        var key = KeyFor(source);
        lock (_lock)
        {
            if (_images.TryGetValue(key, out var cached))
                return cached;
        }

        // Decode outside the lock: it is slow, and a second caller starting the same decode wastes the work but is
        // not wrong (identical bytes, so the kept copy reads the same pixels).
        var image = Load(source);
        lock (_lock)
        {
            if (_images.TryGetValue(key, out var raced))
            {
                // Another caller stored a result first; this copy is dropped so each key only ever
                // maps to one image.
                image?.Dispose();
                return raced;
            }
            // A failed decode stores null, so a bad source is not decoded again on later calls.
            _images[key] = image!;
        }
        return image;
    }

    /// <summary>
    /// Whether <paramref name="source"/> is the encoded bitmap carried inline instead of a file to read.
    /// </summary>
    public static bool IsInline(string source) =>
        !string.IsNullOrEmpty(source) && !File.Exists(source) && LooksLikeBase64(source);

    /// <summary>Encodes an in-memory bitmap into the inline form <see cref="Get"/> decodes.</summary>
    public static string EncodeInline(SKBitmap bitmap)
    {
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return Convert.ToBase64String(data.ToArray());
    }

    private static string KeyFor(string source)
    {
        // Up to 1024 chars the source is its own key, so short paths never collide through
        // hashing.
        if (source.Length <= 1024)
            return source;
        var hash = SHA1.HashData(Encoding.UTF8.GetBytes(source));
        return "sha1:" + Convert.ToHexString(hash);
    }

    private static SKImage? Load(string source)
    {
        try
        {
            SKBitmap? bitmap;
            if (File.Exists(source))
            {
                using var stream = File.OpenRead(source);
                bitmap = SKBitmap.Decode(stream);
            }
            else if (LooksLikeBase64(source))
            {
                bitmap = SKBitmap.Decode(Convert.FromBase64String(source));
            }
            else
            {
                return null;
            }
            if (bitmap is null)
                return null;
            using (bitmap)
            {
                int longest = Math.Max(bitmap.Width, bitmap.Height);
                // Example: 4096 × 1024 gives scale 0.5 and 2048 × 512; each side is floored at 1
                // px for thin images.
                if (longest > MaxDecodedSide)
                {
                    float scale = (float)MaxDecodedSide / longest;
                    var resized = new SKImageInfo(Math.Max(1, (int)(bitmap.Width * scale)), Math.Max(1, (int)(bitmap.Height * scale)));
                    // Linear filtering so the scaled-down image stays smooth.
                    using var scaled = bitmap.Resize(resized, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
                    // If resizing fails, the full-size bitmap is kept instead of returning
                    // nothing.
                    if (scaled is not null)
                    {
                        scaled.SetImmutable();
                        return SKImage.FromBitmap(scaled);
                    }
                }
                bitmap.SetImmutable();
                return SKImage.FromBitmap(bitmap);
            }
        }
        catch
        {
            // Any read or decode failure, including malformed base64, is treated as no image.
            return null;
        }
    }

    private static bool LooksLikeBase64(string text)
    {
        // Only a shape check: a length that is a multiple of 4, at least 8, with base64 alphabet
        // characters; padding position is not checked, so FromBase64String may still throw.
        if (text.Length < 8 || text.Length % 4 != 0)
            return false;
        foreach (var c in text)
        {
            if (!char.IsAsciiLetterOrDigit(c) && c != '+' && c != '/' && c != '=')
                return false;
        }
        return true;
    }
}
