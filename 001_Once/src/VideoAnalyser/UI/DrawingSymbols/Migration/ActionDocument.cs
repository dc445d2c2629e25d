using System;
using System.Collections.Generic;
using System.Text;
using Once.Drawing;
using Once.Drawing.Rendering;
using Once.Drawing.Serialization;
using Once.Drawing.Timeline;
using Once.VideoAnalyser.Database.db;

namespace Once.VideoAnalyser.UI.DrawingSymbols.Migration;

/// <summary>
/// The one place that decides what a saved action's symbol describes.
///
/// A document, when one is present, is authoritative; the legacy elements
/// are history and are consulted only when no document exists. Consulting
/// the legacy side first would bring back symbols the user deleted and drop
/// symbols the user added.
///
/// FromDocument tells whether the symbols were read from a document or
/// derived from the legacy elements.
/// </summary>
public static class ActionDocument
{
    /// <summary>
    /// The canonical empty document: the bytes a cleared canvas is stored as.
    /// </summary>
    public static readonly string Empty = SymbolJson.SerializeDocument([], null, null);
    /// <summary>
    /// Shares the "NewDrawing" logger with FeatureGate, so both write to one stream.
    /// </summary>
    static readonly NLog.Logger Log = NLog.LogManager.GetLogger("NewDrawing");

    public readonly record struct Result(
        List<DrawingSymbol> Symbols,
        PauseTimeline Pauses,
        /// <summary>Why the document could not be read; null when it loaded.</summary>
        string? Error,
        bool FromDocument,
        /// <summary>The camera the action was saved with, Default when none
        /// could be read.</summary>
        CameraPerspective Camera);

    /// <summary>
    /// Loads the action's symbols. A document, when one is present, is
    /// authoritative; the legacy elements are consulted only as its
    /// predecessor, and only when no document exists. A document this build
    /// cannot read is reported through Error and never replaced silently:
    /// clearing for saving is Clear's business.
    /// </summary>
    /// <param name="action">The action to load; must not be null.</param>
    /// <param name="frameSeconds">The frame duration the pauses are measured in.</param>
    public static Result Load(DBVideoAction action, double frameSeconds)
    {
        ArgumentNullException.ThrowIfNull(action);
        // Any non-null document wins, even the empty one, so a cleared canvas never falls back to
        // the legacy elements.
        if (action.DrawingDocument is { } xml)
        {
            try
            {
                // The 5.0 passed here is independent of frameSeconds, which is set on the pauses
                // only after they are read.
                var (symbols, pauses, unknown, repairs, camera) = SymbolJson.DeserializeDocument(xml, 5.0);
                if (repairs.Count > 0) Log.Warn($"DOCUMENT repaired for action '{action.ActionName}': {string.Join("; ", repairs)}");
                // A document with unknown parts loads nothing rather than dropping them; showing
                // it partly would lose them at the next save.
                if (unknown > 0)
                    return Failure($"{unknown} symbol(s) or effect(s) unknown to this app", frameSeconds);
                pauses.FrameSeconds = frameSeconds;
                return new Result(symbols, pauses, null, FromDocument: true, camera);
            }
            catch (Exception e)
            {
                // A parse failure returns an empty, non-document result with the message; the
                // stored document is left as it was.
                return Failure(e.Message, frameSeconds);
            }
        }

        // Reached only with no document; DrawingElements is assumed non-null here.
        var (symbols2, pauses2, camera2) = LegacyActionConverter.Convert(action.DrawingElements!, action.StartTime, action.EndTime);
        pauses2.FrameSeconds = frameSeconds;
        return new Result(symbols2, pauses2, null, FromDocument: false, camera2);
    }

    /// <summary>True when the action holds the empty document, or no document
    /// and no element.</summary>
    public static bool IsEmpty(DBVideoAction action)
        => action.DrawingDocument is { } document
            ? document == Empty
            : action.DrawingElements is not { Count: > 0 };

    /// <summary>
    /// Replaces the action's drawing with the canonical empty document, for
    /// when the canvas was cleared deliberately. A document outranks the legacy
    /// elements, so clearing only the elements would not change what the
    /// action shows.
    ///
    /// What the action held is logged before it is discarded, with the reason
    /// when this build could not read the document.
    /// </summary>
    public static void Clear(DBVideoAction action)
    {
        // Load runs only to recover a failure reason for the log; the frame rate passed has no
        // effect on what is stored.
        var reason = action.DrawingDocument is { } current ? Load(action, 1.0 / 30).Error : null;
        var held = action.DrawingDocument is { } xml ? $"{xml.Length} chars" : "legacy elements only";
        // The legacy elements are kept; the empty document outranks them, so they stay hidden.
        action.DrawingDocument = Empty;
        if (reason is not null) Log.Warn($"DOCUMENT cleared for action '{action.ActionName}' (not on the canvas): {held} this build could not read ({reason}) replaced by the empty document");
        else Log.Info($"DOCUMENT cleared for action '{action.ActionName}' (not on the canvas): {held} replaced by the empty document");
    }

    /// <summary>
    /// FromDocument is false on a failure even when a document was present, so callers must check
    /// Error to tell the two apart.
    /// </summary>
    static Result Failure(string reason, double frameSeconds)
        => new([], new PauseTimeline { FrameSeconds = frameSeconds }, reason, FromDocument: false, CameraPerspective.Default);
}
