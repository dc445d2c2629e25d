/*
 * Builds the list of rows shown for one drawing symbol on a keyframe timeline, and supports adding
 * keys and displaying values for those rows. With a valid effect index selected, For lists that
 * effect's keyable properties, plus any other tracks already keyed under that effect's key prefix.
 * Otherwise it lists read-only motion rows first, then symbol properties, then geometry
 * properties, then any remaining tracks. Each Row carries a key string, a value kind, an optional
 * existing track and an optional getter for the live value. AddKeyAtPlayhead uses these to write a
 * linear key at the host's current time, capturing state before the change so it can push an undo
 * step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Once.Drawing;
using Once.Drawing.Animation;
using Once.Drawing.Editing;
using Once.Drawing.Effects;
using Once.Drawing.Timeline;
using Once.Drawing.Tracking;
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Controls;

    internal static class TrackRows
    {
        /// <summary>
        /// One line of the timeline; rows with ReadOnly set carry only Label and RefKeys and are
        /// never keyed.
        /// </summary>
        public sealed class Row
        {
            public string Label = "";
            public string Key = "";

            /// <summary>colour chip, for Color rows.</summary>
            public SKColor? Chip;

            /// <summary>
            /// Null when the symbol has no timeline or no track exists yet for Key;
            /// AddKeyAtPlayhead then creates the track.
            /// </summary>
            public PropertyTrack Track;
            public PropertyValueKind Kind;
            /// <summary>
            /// Null for leftover tracks other than "chroma"; AddKeyAtPlayhead then falls back to
            /// resolving the existing track.
            /// </summary>
            public Func<object> GetCurrent;

            /// <summary>shown, but not keyable.</summary>
            public bool ReadOnly;

            /// <summary>Presentation times of the motion keys this row shows.</summary>
            public List<double> RefKeys = new List<double>();
        }

        /// <summary>
        /// Keyframe lists for the symbol's motion: its own animation unless a tracked target
        /// already uses it, then each tracked target's position (or terrain).
        /// </summary>
        public static List<(IReadOnlyList<KeyFrame> Frames, string Label)> MotionRows(DrawingSymbol symbol)
        {
            var rows = new List<(IReadOnlyList<KeyFrame> Frames, string Label)>();
            var targets = symbol is ITrackable trackable
                ? trackable.TrackedTargets
                : (IReadOnlyList<TrackedTarget>)Array.Empty<TrackedTarget>();
            // The object casts force a reference comparison, so the symbol's own animation is
            // skipped only when a tracked target holds that same instance; this avoids listing it
            // twice.
            if (!targets.Any(target => (object)target.Position == (object)symbol.Animation))
                rows.Add((symbol.Animation.Frames, "position (track)"));
            // A suffix is added only when there are several targets, e.g. two targets give
            // "position (track) #0" and "terrain (track) #1" when the second has terrain.
            for (int i = 0; i < targets.Count; i++)
                rows.Add((targets[i].Position.Frames,
                    (targets[i].Terrain != null ? "terrain (track)" : "position (track)")
                    + (targets.Count > 1 ? $" #{i}" : "")));
            return rows;
        }

        /// <summary>
        /// An effectIndex outside the effect list, such as -1, selects the symbol view instead of
        /// the effect view.
        /// </summary>
        public static List<Row> For(DrawingSymbol symbol, int effectIndex, PauseTimeline pauses)
        {
            List<Row> rows = new List<Row>();

            if (effectIndex >= 0 && effectIndex < symbol.Effects.Count)
            {
                IDrawingEffect selected = symbol.Effects[effectIndex];
                string prefix = $"fx:{effectIndex}:";
                // Keys listed from the effect's properties, so the track loop below does not add
                // them again.
                HashSet<string> named = new HashSet<string>();
                foreach (EditProperty property in selected.GetEditProperties())
                {
                    if (!TimelineKeying.KeyableEffectProperty(property)) continue;
                    if (!PropertyValue.TryFromBoxed(property.GetBoxed(), out PropertyValue boxed)) continue;
                    string key = prefix + property.Key;
                    named.Add(key);
                    rows.Add(new Row
                    {
                        Label = property.Name,
                        Key = key,
                        Kind = boxed.Kind,
                        Chip = boxed.Kind == PropertyValueKind.Color ? boxed.Color : null,
                        Track = symbol.Timeline?.FindTrack(key),
                        GetCurrent = property.GetBoxed,
                    });
                }
                // Anything else already keyed under this effect, that currently has no label.
                if (symbol.Timeline != null)
                    foreach (PropertyTrack track in symbol.Timeline.Tracks)
                    {
                        if (named.Contains(track.Key)) continue;
                        // The trailing colon in the prefix keeps "fx:2:" from matching keys of
                        // effect 20, such as "fx:20:x". For example, track "fx:2:radius" with no
                        // listed property becomes the row "radius (fx)".
                        if (!track.Key.StartsWith(prefix, StringComparison.Ordinal)) continue;
                        rows.Add(new Row
                        {
                            Label = track.Key.Substring(prefix.Length) + " (fx)",
                            Key = track.Key,
                            Kind = track.Kind,
                            Track = track,
                        });
                    }
                return rows;
            }

            // Motion rows first — shown, but read-only.
            foreach (var (frames, label) in MotionRows(symbol))
            {
                // Null or empty keyframe lists add no row.
                if (frames == null || frames.Count <= 0) continue;
                Row row = new Row { Label = label, ReadOnly = true };
                foreach (KeyFrame keyFrame in frames)
                    row.RefKeys.Add(pauses.ToPresentation(new TimelineTime(keyFrame.Time, 0)));
                rows.Add(row);
            }
            HashSet<string> handled = new HashSet<string>();
            foreach (EditProperty property in symbol.GetEditProperties())
            {
                if (!PropertyValue.TryFromBoxed(property.GetBoxed(), out PropertyValue value)) continue;
                // Enum properties are listed only when they are an EnumEditProperty marked
                // Keyable; every other kind passes this check.
                if (property.Kind == EditPropertyKind.Enum
                    && !(property is EnumEditProperty enumProperty && enumProperty.Keyable)) continue;
                handled.Add(property.Key);
                rows.Add(new Row
                {
                    Label = property.Name,
                    Key = property.Key,
                    Kind = value.Kind,
                    Chip = value.Kind == PropertyValueKind.Color ? value.Color : null,
                    Track = symbol.Timeline?.FindTrack(property.Key),
                    GetCurrent = property.GetBoxed,
                });
            }
            foreach (EditProperty property in symbol.GetGeometryProperties())
            {
                if (!PropertyValue.TryFromBoxed(property.GetBoxed(), out PropertyValue value)) continue;
                PropertyTrack track = symbol.Timeline?.FindTrack(property.Key);
                // An untracked geometry property whose value equals a fresh default instance of
                // its boxed type, such as a zero-valued struct, is hidden; a property that has a
                // track is always shown.
                if (track == null && object.Equals(value.ToBoxed(),
                        Activator.CreateInstance(value.ToBoxed().GetType()))) continue;
                handled.Add(property.Key);
                rows.Add(new Row
                {
                    Label = property.Name.ToLowerInvariant(),
                    Key = property.Key,
                    Kind = value.Kind,
                    Track = track,
                    GetCurrent = property.GetBoxed,
                });
            }
            // Without a timeline there are no leftover tracks to add.
            if (symbol.Timeline == null) return rows;
            foreach (PropertyTrack track in symbol.Timeline.Tracks)
            {
                if (handled.Contains(track.Key)) continue;
                // Tracks keyed to an effect that still exists belong to the effect view and are
                // skipped. Keys whose effect index is past the end of the list still show here.
                if (DrawingSymbol.TryParseFxKey(track.Key, out int i, out _) && i < symbol.Effects.Count)
                    continue;
                rows.Add(new Row
                {
                    Label = track.Key,
                    Key = track.Key,
                    Kind = track.Kind,
                    Track = track,
                    GetCurrent = track.Key == "chroma"
                        ? (() => (object)symbol.IsChromaKeyOn) : (Func<object>)null,
                });
            }
            return rows;
        }

        /// <summary>Add-key at the playhead for one row. Returns the new key, or null when
        /// there's nothing to key from.</summary>
        public static PropertyKeyFrame AddKeyAtPlayhead(TimelineHost host, DrawingSymbol symbol, Row row)
        {
            // A null Keyable delegate does not block keying, because null compared with false is
            // not equal.
            if (row.ReadOnly || row.Key.Length == 0
                || host.Keyable?.Invoke(symbol, row.Key) == false) return null;
            PauseTimeline pauses = host.GetPauses();
            TimelineTime now = host.Now();
            PropertyValue present;
            // The live value is preferred. Otherwise the existing track is resolved at the current
            // time. Either value goes through TimelineKeying.Drawn before keying, and with neither
            // available nothing is keyed.
            if (PropertyValue.TryFromBoxed(row.GetCurrent?.Invoke(), out present))
                present = TimelineKeying.Drawn(symbol, row.Key, now, pauses, present);
            else if (row.Track != null && row.Track.Frames != null && row.Track.Frames.Count > 0)
                present = TimelineKeying.Drawn(symbol, row.Key, now, pauses,
                    row.Track.Resolve(now, pauses));
            else
                return null;

            // State is captured before the track is created or changed, so the undo step restores
            // the state from before the key.
            object capture = host.CaptureState();
            PropertyTrack track = row.Track ?? symbol.GetOrCreateTimeline()
                .GetOrCreateTrack(row.Key, row.Kind);

            // AddOrUpdate either adds a key at the current time or updates the one there, always
            // with linear interpolation.
            PropertyKeyFrame keyFrame = track.AddOrUpdate(now, present, KeyInterpolation.Linear, null);
            // Clears any pending edit recorded for this key, since the value is now keyed.
            symbol.PendingEditKeys?.Remove(row.Key);
            host.PushUndo("add key", capture, true);
            symbol.Invalidate();
            host.Invalidate();
            return keyFrame;
        }

        /// <summary>The shared display mode if every (track, key) agrees, else null.</summary>
        public static KeyInterpolation? UniformDisplayMode(
            List<(PropertyTrack Track, PropertyKeyFrame Key)> scope)
        {
            // An empty scope leaves shared null, so null means either no keys or mixed modes.
            KeyInterpolation? shared = null;
            foreach ((PropertyTrack track, PropertyKeyFrame keyFrame) in scope)
            {
                // Returns on the first key whose display mode differs from the first one seen.
                KeyInterpolation displayed = TimelineKeying.DisplayMode(track, keyFrame);
                if (shared == null) shared = displayed;
                else if (shared != displayed) return null;
            }
            return shared;
        }

        public static string FormatValue(PropertyValue value)
        {
            switch (value.Kind)
            {
                case PropertyValueKind.Float:
                    // Invariant culture with at most three decimals, e.g. 1.5 gives "1.5" and
                    // 0.12345 gives "0.123".
                    return value.Float.ToString("0.###", CultureInfo.InvariantCulture);
                case PropertyValueKind.Point:
                    return $"({value.Point.X:0.###}, {value.Point.Y:0.###})";
                case PropertyValueKind.Size:
                    return $"{value.Size.Width:0.###} × {value.Size.Height:0.###}";
                case PropertyValueKind.Color:
                    // RGB is written as two-digit hex and alpha in decimal, e.g. opaque red gives
                    // "#FF0000 a255".
                    return $"#{value.Color.Red:X2}{value.Color.Green:X2}{value.Color.Blue:X2}"
                        + $" a{value.Color.Alpha}";
                case PropertyValueKind.Bool:
                    return value.Bool ? "on" : "off";
                case PropertyValueKind.Text:
                    return value.Text;
                default:
                    // Any kind not handled above is shown as a question mark.
                    return "?";
            }
        }
    }
