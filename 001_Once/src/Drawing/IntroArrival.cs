using Once.Drawing.Rendering;

namespace Once.Drawing;

/// <summary>
/// Replay-on-arrival for an intro panel. Entering the instant DrawingTime zone ("the start zone")
/// at least 0.1 s after leaving it re-arms the one-shot intro, which then plays; scrubbing
/// directly from the frozen start frame (the seeker) must not fire it. The replay window lets an
/// entrance larger than the roll-up complete even after a slow resume, while a fast seek away
/// cancels it.
/// </summary>
internal struct IntroArrival
{
	/// <summary>
	/// The replay window: an intro at least 2.5 s long finishes its own roll-up in time; shorter
	/// ones keep genuine return replays animating (up to half a second past the roll-up end).
	/// </summary>
	public static double ReplayWindow(double effectiveIntroSeconds)
		=> Math.Max(2.5, effectiveIntroSeconds + 0.5);

	private const double StartZoneSeconds = 0.1;

	private bool _wasInStartZone;
	private bool _pending;
	private double _arrival;

	/// <summary>
	/// The elapsed time to draw this frame with: frozen at the start frame during a replay
	/// window (rewind scenes animate backwards from the start image), then 3600 once the
	/// entrance finished. Clears the pending replay the moment the intro would have played.
	/// </summary>
	public double Resolve(double local, RenderContext ctx, double replayWindow)
	{
		// The start zone covers local times up to 0.1 s, inclusive.
		var inStartZone = local <= StartZoneSeconds;
		if (ctx.TimelinePreviewMode)
		{
			// Stepping by hand is not a return to the start: no seeker/follower notion here.
			_wasInStartZone = inStartZone;
			_pending = false;
			return local;
		}
		// Only a transition into the zone arms the replay; staying in the zone does not re-arm it.
		if (inStartZone && !_wasInStartZone)
		{
			_arrival = ctx.AmbientTime;
			_pending = true;
		}

		_wasInStartZone = inStartZone;
		if (_pending)
		{
			// Elapsed time is measured on the ambient clock from the arrival, floored at zero, so
			// the intro animates even while the timeline is frozen.
			var since = Math.Max(0, ctx.AmbientTime - _arrival);
			if (since < replayWindow)
				return since;
			_pending = false;
		}
		// The value 3600 stands for a fully finished entrance.
		return 3600;
	}

	/// <summary>
	/// Consumes the pending replay: the frame it was armed on played at the end frames, so the
	/// content counts as already shown.
	/// </summary>
	public void MarkPlayed()
	{
		_pending = false;
		// Marking the zone as occupied means the next frame in the start zone is not treated as a
		// new arrival.
		_wasInStartZone = true;
	}

	/// <summary>
	/// Re-arms the intro: the next time scrubbing reaches the start zone it replays. Called when
	/// playback continues past the end frames (the freeze was left early).
	/// </summary>
	public void Rearm() => _wasInStartZone = false;
}
