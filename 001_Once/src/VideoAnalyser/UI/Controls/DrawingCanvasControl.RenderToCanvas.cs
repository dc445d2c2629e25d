using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Once.Drawing;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.UI.DrawingSymbols;
using Once.VideoAnalyser.UI.Hud;
using SkiaSharp;


namespace Once.VideoAnalyser.UI.Controls
{
    public  partial  class DrawingCanvasControl : UserControl
	{
		public	bool RenderToCanvas( SKCanvas canvas )
		{
			if( canvas == null ) return false;

			if( _isCleanedUp )
				return false;

			// The playhead is read once for this pass
			var play	= Volatile.Read( ref _playhead );
			var video	= play.At.Video;

			using var paint	= new SKPaint { IsAntialias = true };

			var t0 = _perfClock.Elapsed.TotalMilliseconds;
			var sleep	= false;

			// Held for the whole pass, so a queued pass cannot draw into the surface while this one does
			using( _renderTmpLock.EnterScope() )
			{

			  // Checked again under the lock because cleanup may have run while this pass was
			  // waiting for it.
			  if( _isCleanedUp )
				return false;

			var frame	= FrameForPass();
			if( frame == null )
				return false;

			var width	= frame.Width;
			var height	= frame.Height;

			// One long-lived surface, reallocated only on a frame-size change
			if( _renderTmpBitmap == null || _renderTmpBitmap.Width != width || _renderTmpBitmap.Height != height || _renderTmpBitmap.IsNull )
			{
				_renderTmpCanvas?.Dispose();
				_renderTmpBitmap?.Dispose();
				_renderTmpBitmap	= new SKBitmap( width, height, SKImageInfo.PlatformColorType, SKAlphaType.Premul );
				_renderTmpCanvas	= new SKCanvas( _renderTmpBitmap );
			}

			var tmp		= _renderTmpBitmap;
			
			var tmpCanvas = _renderTmpCanvas;

			// Drawing steps may leave saves open; restoring to this count at the end returns the
			// reused canvas to its starting state.
			var saveCount	= tmpCanvas.SaveCount;

			var ambient	= _newAmbientClock.Elapsed.TotalSeconds;

			var realTime	= Volatile.Read( ref _realTimePreview );

			var flow		= Volatile.Read( ref _timelineFlow ) ?? TimelineFlowState.None;

			var (workFloor, workCeiling)	= PauseController.AnchorsOf( Pauses, _pauses.ActionBounds() );

			var ctx = new RenderContext( tmpCanvas, new SKSize( width, height ) )
			{
				BaseImage		= frame,
				AlphaMask		= AlphaForPass(),
				VideoTime		= video,
				SceneTime		= 0,
				AmbientTime		= ambient,
				FrameRate		= VideoFramerate,
				FieldMapping	= _fieldProjection,
				Units			= _units,
				Pauses			= Pauses.IsEmpty ? null : Pauses,
				PauseElapsed	= play.At.Pause,
				PlayheadLive	= play.Playing,
				TimelinePreviewMode	= realTime,
				IntroFloor		= workFloor,
				OutroCeiling	= workCeiling,
			};

			// Read by the key stroke that has no context at hand
			_lastNewCtx	= ctx;

			if( CameraAllDue( ctx.Now, play.Playing ) )
				Avalonia.Threading.Dispatcher.UIThread.Post( RefreshCameraAll );

			var now0	= ctx.Now;

			// A pending restore is consumed once the moment has moved; the last moment follows it only
			// when the pass landed on the restored time
			if( _restoreSeekAt is { } restore && _newLastMoment is { } restored
				&& !Pauses.SameMoment( now0, restored ))
			{
				// Whether the pass landed has to be read before the restore is cleared.
				var landed	= Pauses.SameMoment( now0, restore );

				_restoreSeekAt	= null;

				if( landed )
					_newLastMoment	= now0;
			}

			var moved	= _newLastMoment is { } last && Math.Abs( now0.Video - last.Video ) > Pauses.AtTolerance;

			// Pending edits are moved to the new moment only once, while no drag is under way and
			// no earlier move is still queued. The flag stays set until something else clears it.
			if( _newLastMoment is { } former && !Pauses.SameMoment( now0, former ) && !_newDragging
				&& !Volatile.Read( ref _frameChangeQueued ))
			{
				List<DrawingSymbol> withPending;

				lock( _newPipelineLock )
					withPending	= _newPipelineSymbols.FindAll( symbol => symbol.PendingEditKeys is { Count: > 0 } );

				if( withPending.Count > 0 )
				{
					_frameChangeQueued	= true;

					// The moments are copied into locals so the posted work uses this pass's
					// values and not later ones.
					var from	= former;
					var to		= now0;

					Dispatcher.UIThread.Post( () =>
					{
						foreach( var symbol in withPending )
							symbol.ApplyFrameChange( from, to );

						InvalidateVisual();
					});
				}
			}

			// Creation gestures end when the video time moves by more than the tolerance, except
			// during a drag.
			if( moved && !_newDragging && ( PolyCreationActive || NativeCreationActive ))
				Dispatcher.UIThread.Post( EndGesturesOffFrame );

			// Updated on every pass, so the checks above always compare against the previous pass.
			_newLastMoment	= now0;

			// A snapshot, not the live list
			List<DrawingSymbol> drawSymbols;

			lock( _newPipelineLock )
				drawSymbols	= _newPipelineSymbols.ToList();

			// A fresh placement is drawn like any other new symbol
			var creating	= _creationPreview;

			if( creating != null && !drawSymbols.Contains( creating ))
				drawSymbols.Add( creating );

			// Latched once per pass, as the clock is
			var settledPause	= SettledPause( play, flow, realTime );
			var gone			= FoldedAwayPause( play, flow.Fold );

			// Read once and reused below, where the gizmos need the same value
			var edge	= EdgePreviewAt( ambient );
			var showEdge	= edge != null;

			// Highlighted symbols that are shown are drawn lit in place of their ordinary pass; the
			// ones that are not shown are drawn as lit ghosts
			var litGhosts	= new List<DrawingSymbol>();
			var litRight	= new List<( DrawingSymbol, RenderContext )>();

			if( !showEdge )
				foreach( var symbol in Highlighted( _hoverTarget, Volatile.Read( ref _bandHover ), _timelineHover, _selection ))
				{
					if( !drawSymbols.Contains( symbol ))
						continue;

					if( gone != Guid.Empty && Pauses.HostOf( symbol )?.Id == gone )
						continue;

					var symCtx	= ShownContext( symbol, ctx, settledPause );

					// A symbol shown under a different context is lit with that context. Otherwise
					// it is lit in place if visible, or drawn as a ghost.
					if( symCtx != null && !ReferenceEquals( symCtx, ctx ))
						litRight.Add(( symbol, symCtx ));
					else if( symbol.IsVisible( ctx ))
						litRight.Add(( symbol, ctx ));
					else if( _showGhosts && gone == Guid.Empty && GhostEligible( symbol ))
						litGhosts.Add( symbol );
				}

			var rest	= drawSymbols;

			if( litRight.Count > 0 )
			{
				// Reference equality, so symbols that compare equal by value are still skipped one
				// object at a time.
				var skipped	= new HashSet<DrawingSymbol>( ReferenceEqualityComparer.Instance );

				foreach( var ( symbol, _ ) in litRight )
					skipped.Add( symbol );

				rest	= drawSymbols.FindAll( symbol => !skipped.Contains( symbol ));
			}

			{
				var t1	= _perfClock.Elapsed.TotalMilliseconds;

				var drew	= DrawDrawings( ctx, rest, settledPause, gone, creating, edge );

				_perfNewRenderMs += _perfClock.Elapsed.TotalMilliseconds - t1;

				// Ghosts are left out while a pause is settled or folded away.
				if( settledPause == null && _showGhosts && gone == Guid.Empty )
					DrawGhosts( tmpCanvas, width, height, ctx, drawSymbols );

				var t2	= _perfClock.Elapsed.TotalMilliseconds;

				// Lit symbols are drawn over the ghosts so their thin strokes are not hidden
				foreach( var symbol in litGhosts )
					LayeredRenderer.DrawHighlight( GhostContext( tmpCanvas, ctx, symbol ), symbol, _highlightLook, GhostAlpha );

				if( litRight.Count > 0 )
					drew	+= LayeredRenderer.DrawHighlight( ctx, litRight, _highlightLook, fullLook: active => IsGroupMember( active ));

				_perfHighlightMs += _perfClock.Elapsed.TotalMilliseconds - t2;

			// The mask is asked for on every pass, whatever was drawn above
			var maskWanted	= LayeredRenderer.NeedsPlayersMask( drawSymbols, symbol =>
				ShownContext( symbol, ctx, settledPause ) ?? ctx );
			// Logged only when the request flips, not on every pass.
			if( maskWanted != Volatile.Read( ref _maskWanted ))
				NewLog.Info( "CHROMA ask " + ( maskWanted ? "on" : "off" ));

			Volatile.Write( ref _maskWanted, maskWanted );

			// A mask is queued only while stopped or inside pause time, and only when loading has
			// not failed and no alpha frame is present yet.
			if( maskWanted && ( !play.Playing || play.InPauseTime( Pauses )))
				if( !Volatile.Read( ref sgmLoadFail ) && VideoFrameAsSkiaWithAlpha == null )
					QueueMask( "+" );

			var t5 = _perfClock.Elapsed.TotalMilliseconds;

			DrawShiftRuler( tmpCanvas, width, height, Volatile.Read( ref _shiftRuler ));

			// Under an edge preview the grips would be grabbed against the wrong moment
			if( edge == null )
				DrawNewGizmos( tmpCanvas, width, height, ctx, settledPause, gone );

			// Over the drawing rather than beneath it: a translucent fill drawn first sank under
			// every later layer and left only its outline showing
			DrawSelectionBand( tmpCanvas, width, height, Volatile.Read( ref _band ));

			DrawMoveRubberBand( tmpCanvas, width, height );

			var placement = Volatile.Read( in _placement );

			DrawPlacementSnap( tmpCanvas, width, height, placement );

			DrawPolyCreationChrome( tmpCanvas, width, height, placement );

			_perfGizmoMs	+= _perfClock.Elapsed.TotalMilliseconds - t5;

			var hud	= new SKSize( width, height );

			// The strip's height comes from the note it would wrap to, so the preview is raised
			// clear of one set on two lines rather than drawn behind it
			var noteState	= _noteStripState;
			var noteHeight	= noteState == null ? 0 : _noteStrip.HeightFor( hud, noteState.Text, noteState.Size );

			// The hover tile, read under its lock and drawn above the note strip
			SKBitmap? swatch;
			float? fraction;

			lock( _hoverLock )
			{
				swatch		= _hoverBitmap;
				fraction	= _hoverFraction;
			}

			if( swatch != null && fraction is { } at )
			{
				const float tile	= 512f;
				// The tile keeps the swatch's aspect ratio. A 1024x512 swatch becomes 512x256.
				var tileHeight	= tile * swatch.Height / swatch.Width;
				const float margin	= 8f;

				var left	= at - tile / 2f;
				// The tile is centred on the hover point and held at least 8 px inside both sides.
				// On a 1920-wide frame, left lies between 8 and 1400.
				left	= Math.Max( margin, Math.Min( left, tmp.Width - tile - margin ));

				// The tile sits above the note strip's height, so it stays clear when the note
				// wraps to two lines.
				var top		= tmp.Height - tileHeight - margin - noteHeight;
				var rect	= new SKRect( left, top, left + tile, top + tileHeight );

				tmpCanvas.DrawBitmap( swatch, rect );
				using( var stroke = new SKPaint { Color = new SKColor( 35, 209, 134 ), IsAntialias = true, StrokeWidth = 3, Style = SKPaintStyle.Stroke })
					tmpCanvas.DrawRoundRect( rect, 4, 4, stroke );
			}

			if( noteState is { } hudNote )
				_noteStrip.Draw( tmpCanvas, hud, hudNote.Text, hudNote.Size, NoteStrip.FadeAt( _newAmbientClock.Elapsed.TotalSeconds - hudNote.Since ));

			if( _speedBadgeState is { } badgeState && ctx.Pauses != null )
				if( SpeedBadge.SegmentShown( ctx.Pauses, video ) is { } shownSegment )
					SpeedBadge.Draw( tmpCanvas, hud, shownSegment, badgeState.WithValue, badgeState.WithColor );

			// Another pass is asked for while something animates: drawn symbols when not in
			// real-time preview, an edge preview, or a note that is still fading.
			sleep	= drew > 0 && !realTime || showEdge || ( noteState is { } fading && NoteStrip.FadeAt( _newAmbientClock.Elapsed.TotalSeconds - fading.Since ) < 1f );
			}

			// This runs after the lock block that decides sleep, and just before the finished
			// surface is copied out.
			tmpCanvas.RestoreToCount( saveCount );

			using var pixmap = tmp.PeekPixels();
			using var image = SKImage.FromPixels( pixmap );

			// The pixels are wrapped, not copied, so this must stay inside the lock that keeps the
			// surface from being reallocated.
			canvas.DrawImage( image, SKPoint.Empty, Blit, paint );

			}

			// Perf timing for this render pass
			{
				var t6	= _perfClock.Elapsed.TotalMilliseconds - t0;
				_perfTotalMs	+= t6;

				if( t6 > _perfMaxMs )
					_perfMaxMs	= t6;

				_perfFrames++;

				var nowSeconds	= _perfClock.Elapsed.TotalSeconds;

				// Stats are logged at most once a second, and the shared accumulators are reset
				// after each report.
				if( nowSeconds - _perfWindowStart >= 1.0 && _perfFrames > 0 )
				{
					var wrapMs	= LayeredRenderer.WrapMsAccum;
					LayeredRenderer.WrapMsAccum = 0;

					var wrapCount	= LayeredRenderer.WrapLayerCount;
					// The average wrap area is shown as a percent. An accumulated 1.5 over 3
					// layers shows as 50%.
					var wrapArea	= wrapCount > 0 ? $"{LayeredRenderer.WrapAreaAccum / wrapCount * 100:F0}%" : "-";
					LayeredRenderer.WrapAreaAccum = 0;
					LayeredRenderer.WrapLayerCount = 0;

					var topSymbols	= "-";

					var byType	= LayeredRenderer.SymbolMsAccum;
					if( byType.Count > 0 )
					{
						topSymbols	= string.Join( ' ', byType
							.OrderByDescending( entry => entry.Value )
							.Take( 3 )
							.Select( entry => $"{entry.Key}={entry.Value / _perfFrames:F1}" ));

						byType.Clear();
					}

					var changed	= Interlocked.Exchange( ref _sidebar.ChangedEventCount, 0 );
					var rebuilt	= Interlocked.Exchange( ref _sidebar.RebuildCount, 0 );
					var moves	= Interlocked.Exchange( ref _perfPointerMoves, 0 );
					var band	= Interlocked.Exchange( ref _perfBandTicks, 0 );

					NewLog.Info(
						$"PERF fps={_perfFrames / ( nowSeconds - _perfWindowStart ):F0} " +
						$"avg={_perfTotalMs / _perfFrames:F1}ms max={_perfMaxMs:F1}ms " +
						$"newRender={_perfNewRenderMs / _perfFrames:F1}ms " +
						$"frame={_perfFrameMs / _perfFrames:F1}ms " +
						$"lit={_perfHighlightMs / _perfFrames:F1}ms loop={( sleep ? "on" : "off" )} " +
						$"fx={wrapMs / _perfFrames:F1}ms fxArea={wrapArea} " +
						$"gizmos={_perfGizmoMs / _perfFrames:F1}ms " +
						$"changed={changed} sidebar={rebuilt} moves={moves} " +
						$"band={band * 1000.0 / Stopwatch.Frequency:F2}ms " +
						$"gc={GC.CollectionCount( 0 ) - _perfGc0}/{GC.CollectionCount( 1 ) - _perfGc1}/{GC.CollectionCount( 2 ) - _perfGc2} " +
						$"cpu={( ProcessCpuTime() - _perfCpu0 ).TotalSeconds / ( nowSeconds - _perfWindowStart ):F1}c " +
						$"syms[{topSymbols}] " +
						$"sel={FirstSelected?.GetType().Name ?? "-"} " +
						$"ui={( _panelVisible ? "p" : "-" )}{( EditGestures.AdvancedGizmos ? "g" : "-" )}" +
						$"{( play.Playing ? "P" : "-" )}{( play.InPauseTime( Pauses ) ? "h" : "-" )}" +
						$"{( _showGhosts ? "g" : "-" )}" );

					// Restart the window
					_perfWindowStart = nowSeconds;
					_perfFrames = 0;
					// The GC counts and CPU time are re-baselined so the next window reports only
					// its own activity.
					_perfGc0 = GC.CollectionCount( 0 );
					_perfGc1 = GC.CollectionCount( 1 );
					_perfGc2 = GC.CollectionCount( 2 );
					_perfCpu0 = ProcessCpuTime();
					_perfTotalMs = _perfNewRenderMs = _perfGizmoMs = _perfMaxMs = _perfFrameMs = _perfHighlightMs = 0;
				}
			}

			return sleep;
		}

		// TotalProcessorTime only advances once the process object is refreshed
		private	static TimeSpan ProcessCpuTime()
		{
			_selfProcess.Refresh();

			return _selfProcess.TotalProcessorTime;
		}

		// The pass copies the published frame once per arrival into a buffer it owns, so it never
		// draws from a frame another thread may replace. The copy is counted as frame cost
		private	SKBitmap? FrameForPass()
		{
			var arrival = Volatile.Read( ref _frameArrival );

			var live	= VideoFrameAsSkia;

			if( live == null || live.IsNull )
				return null;

			// The copy is reused until a new arrival is published, so repeated passes on one
			// paused frame pay for the copy only once.
			if( arrival == _frameCopyArrival && _frameCopy != null )
				return _frameCopy;

			var t0	= _perfClock.Elapsed.TotalMilliseconds;

			if( _frameCopy == null || _frameCopy.Width != live.Width || _frameCopy.Height != live.Height )
				_frameCopy	= new SKBitmap( live.Width, live.Height, SKImageInfo.PlatformColorType, SKAlphaType.Opaque );

			using( var dest = new SKCanvas( _frameCopy ))
				dest.DrawBitmap( live, 0f, 0f );

			// dest disposes BEFORE the arrival is recorded
			_frameCopyArrival	= arrival;
			_perfFrameMs		+= _perfClock.Elapsed.TotalMilliseconds - t0;

			return _frameCopy;
		}

		// The alpha plane the chroma substitution resolves against, copied once per source bitmap
		// like the base frame
		private SKBitmap? AlphaForPass()
		{
			var plane	= VideoFrameAsSkiaWithAlpha;

			if( plane == null || plane.IsNull )
			{
				// Forgetting the source makes the next plane that appears get copied, even if it
				// is the same object as before.
				_alphaCopySource	= null;

				return null;
			}

			// The source is matched by reference, so a new bitmap of the same size still gets
			// copied.
			if( ReferenceEquals( plane, _alphaCopySource ) && _alphaCopy != null )
				return _alphaCopy;

			var t0	= _perfClock.Elapsed.TotalMilliseconds;

			if( _alphaCopy == null || _alphaCopy.Width != plane.Width || _alphaCopy.Height != plane.Height )
				_alphaCopy	= new SKBitmap( plane.Width, plane.Height, SKImageInfo.PlatformColorType, SKAlphaType.Premul );

			using( var dest = new SKCanvas( _alphaCopy ))
			{
				// Clearing first keeps the old plane from showing through where the new one is
				// transparent.
				dest.Clear( SKColors.Transparent );
				dest.DrawBitmap( plane, 0, 0 );
			}

			_alphaCopySource	= plane;
			_perfFrameMs		+= _perfClock.Elapsed.TotalMilliseconds - t0;

			return _alphaCopy;
		}

		// A no-op while the server has no process to feed
		private	void QueueMask( string instruction )
		{
			// An add after CompleteAdding would throw, so it is checked here first and caught
			// below.
			if( !runComputeAlphaServer || Q.IsAddingCompleted )
				return;

			try
			{
				Q.TryAdd( instruction );
			}
			catch( InvalidOperationException )
			{
				// CompleteAdding raced in between the check above and the add
			}
		}

		private	void PaintCanvas( SKCanvas canvas )
		{
			// A paint no Render asked for shows the last pass again rather than drawing a new one
			if( Interlocked.Exchange( ref _passWanted, 0 ) == 0 )
			{
				using( _renderTmpLock.EnterScope() )
				{
					if( !_isCleanedUp && _renderTmpBitmap is { } lastPass )
					{
						using var paint	= new SKPaint { IsAntialias = true };
						using var pixmap	= lastPass.PeekPixels();
						using var image	= SKImage.FromPixels( pixmap );

						canvas.DrawImage( image, SKPoint.Empty, Blit, paint );

						return;
					}
				}
			}

			// A true result means animation is still running, so another redraw is posted at
			// background priority.
			if( RenderToCanvas( canvas ))
				Dispatcher.UIThread.Post( InvalidateVisual, DispatcherPriority.Background );
		}

		internal void NoteSizeChanged( int size )
		{
			if( size == _noteSize )
				return;

			_noteSize	= size;
		}

		private void OnAppSettingChanged( string key )
		{
			var isUnits	= string.Equals( key, "DistanceUnit", StringComparison.Ordinal );
			var isNote	= string.Equals( key, "NoteStripFontSize", StringComparison.Ordinal );

			if( !isUnits && !isNote )
				return;

			// Settings may change off the UI thread. The handler runs again on the UI thread
			// before touching state.
			if( !Dispatcher.UIThread.CheckAccess() )
			{
				Dispatcher.UIThread.Post( () => OnAppSettingChanged( key ));

				return;
			}

			if( isNote )
			{
				NoteSizeChanged( NoteStrip.SizeSetting() );

				return;
			}

			var units	= UnitsFromSettings();

			// The view is redrawn only when the units really change.
			if( units.Equals( _units ))
				return;

			_units	= units;
			InvalidateVisual();
		}

		internal static	MeasureUnits UnitsFromSettings()
		{
			string? stored	= null;
			// A failed read is treated the same as a missing setting and falls back to Metric.
			try
			{
				stored	= AppSettings.Get( "DistanceUnit" );
			}
			catch
			{
			}

			// Metric is the default when the setting is absent
			var units	= stored switch
			{
				"1"	=> MeasureUnits.Feet,
				"2"	=> MeasureUnits.Yards,
				_	=> MeasureUnits.Metric,
			};

			// Logged with the raw stored value, because a missing setting looked the same in the log as a chosen Metric
			NewLog.Info( $"UNITS {units.DistanceSuffix}/{units.SpeedSuffix} (DistanceUnit={stored ?? "null"})" );

			return units;
		}

		// The paint is handed to a custom operation drawn by Avalonia's renderer
		public override void Render( DrawingContext context )
		{
			// Set BEFORE the operation is queued, so the paint it runs draws a new pass; see PaintCanvas
			Volatile.Write( ref _passWanted, 1 );

			context.Custom( new CustomDrawOp( new Rect( 0, 0, Width, Height ), PaintCanvas ));

			// Posted at background priority so these updates run after the render and not inside
			// it.
			Dispatcher.UIThread.Post( () =>
			{
				CheckEdgePreview();
				InvalidateVisualForTimeSliders?.Invoke();
				UpdateSymbolBar();
			}, DispatcherPriority.Background );
		}

		// Falls back to the open gate when no gate was assigned
		private	FeatureGate Gate => _gate ?? FeatureGate.Open;
		internal	Border			EditorPanel		=> _sidebar.Panel;
		internal	Control?		CameraAllPanel	=> _sidebar.CameraAllPanel;
		internal	Control?		SizeAllPanel	=> _sidebar.SizeAllPanel;
		internal	Control?		PausesAllPanel	=> _sidebar.PausesAllPanel;

		// The reset lives in the sidebar
		internal	void ResetSizeAll()	=> _sidebar.ResetSizeAll();

		internal	event	Action<bool>?	SelectionShownChanged;
	}
}
