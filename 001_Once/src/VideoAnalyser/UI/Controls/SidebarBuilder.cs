using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Once.Drawing;
using Once.Drawing.Editing;
using Once.Drawing.Effects;
using Once.Drawing.Rendering;
using Once.Drawing.Timeline;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using Once.VideoAnalyser.UI.Dialogs;
using Once.VideoAnalyser.UI.ViewModels;
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Controls;

internal sealed partial class SidebarBuilder
{
	private const int PausePage = -2;
	private const int SpeedPage = -3;
	private const int TimePage = -4;
	private const double StaticPicturePx = 20;
	private const double StaticFieldMinPx = 70;
	private const double StaticFieldMaxPx = 110;
	private const double StaticFieldGapPx = 12;
	private const double StaticRowGapPx = 5;
	private readonly List<DrawingSymbol> _symbols;
	private readonly object _symbolsLock;
	public required Func<System.Collections.Generic.IReadOnlyList<Once.Drawing.DrawingSymbol>> GetSelection;
	public required Func<System.Guid> GetSelectedBand;
	public required Func<bool> TimeToolArmed;
	public required Func<double> GetDefaultPauseSeconds;
	public required Func<BandKind, double> GetNewPartSeconds;
	public required Action<BandKind, double> SetNewPartSeconds;
	public required Func<BandKind, double> GetDefaultRate;
	public required Action<BandKind, double> SetDefaultRate;
	public required Func<BandKind> GetTimeKind;
	public required Action<BandKind> SetTimeKind;
	public required Func<BandKind, double, double, PauseController.TimeAdd> AddTimeSegment;
	public required Func<BandKind, double, double, PauseController.TimePlan> PlanTimeSegment;
	public required Action<PauseController.TimePlan?> PreviewTimeSegment;
	public required Action<IReadOnlyList<DrawingSymbol>, IDrawingEffect, bool, string, double, Func<bool>> PreviewEdge;
	public Action<IReadOnlyList<DrawingSymbol>, IDrawingEffect, string, double, string, double, Func<bool>> PreviewWhole;
	public Func<bool> EdgePlaying;
	public Action CutEdgePreview;
	public required Action<System.Guid, double> PreviewPartLength;
	public required Func<System.Guid> GetPartUnderPlayhead;
	public required Func<PausesNow> OtherActionsPauses;
	public required Action<double> SetActionPauses;
	public required Action<double> SetAllPauses;
	public required Func<System.Guid, bool> DeleteBand;
	public required Action<DrawingSymbol> SelectSymbol;
	public required Action<System.Guid, double> SegmentSetDuration;
	public required Func<System.Guid, double, double> SegmentLengthFor;
	public required Func<System.Guid, double, bool> SegmentSetRate;
	public required Func<DrawingSymbol> GetStyle;
	public required Action<IReadOnlyList<DrawingSymbol>, IDrawingEffect> Shown;
	public required Func<PauseTimeline> GetPauses;
	public required Func<TimelineTime> GetNow;
	public required Func<bool> IsDragging;
	public required Func<bool> CanEdit;
	public required Action<object> SetPanelVisible;
	public required Action Invalidate;
	public required Func<object> CaptureState;
	public required Action<string, object?, bool> PushUndo;
	public required Action<string, bool> HoldRun;
	public required Func<string, bool> CancelRun;
	public required Action<EditProperty, Action, string, bool, StylePick> CommitEdit;
	public required Action<DrawingSymbol, ActionEditProperty> RunAction;
	public required Func<(double Before, double After)> GetActionWindow;
	public required Action<System.Guid, double> PauseSetDuration;
	public required Action<IReadOnlyList<DrawingSymbol>> EnsureFieldMapping;
	public required Func<Func<DrawingSymbol, DrawingSymbol>, bool> SwapSelectedDesign;
	public required Action<Func<DrawingSymbol, DrawingSymbol>> SwapStyleDesign;
	public required Func<string, bool> IsEffectKindAllowed;
	public required Func<string, bool> IsCategoryLicensed;
	public required Func<DrawingSymbol, bool> IsEditable;
	public required Func<bool> CanLayOnPitch;
	public required Func<bool> TimeControl;
	private Border _panel = null!;
	private StackPanel _stack = null!;
	public int ChangedEventCount;
	public int RebuildCount;
	private TextBox? _textEditor;
	private bool _updatePending;
	private bool _updateQueued;
	private int? _page;
	private Section? _building;
	private DrawingSymbol? _shownSymbol;
	private double? _pointerY;
	private Section? _titledFirst;
	private Control? _chromaIcon;
	private Control? _line3dIcon;
	private Control? _subjectOnlyIcon;
	// The flat icons in the sidebar title rows use one size and one gap, so a title column lines
	// up across every page.
	internal const double IconTitleGap = 4;
	internal const double TitleIconGap = 6;
	internal const double TitleIconSize = 22;
	private IDrawingEffect? _reportedEffect;
	internal const string NodePrefix = "node-";
	private const string AppearanceKey = "Appearance";
	private static Dictionary<(Type Kind, bool Player), string> _categoryOfDesign = null!;
	private List<EditProperty> _properties = null!;
	private const double ColorBlockGap = 8;
	private const double StepButtonWidth = 16;
	internal const double LabelColumn = 72; // centred with the edit column beneath it
	internal const double RowHeight = 32; // one control height for every row
	internal const double CloseRowHeight = 26; // the cluster of small controls between the sections
	internal const double CloseRowGap = 3;
	internal const double CloseEntryHeight = 24;
	internal const double SectionTitleSize = 13;
	private static IBrush? _checker;              // the transparency pattern: a white-and-grey checker
	private const double PaletteSide = 30;         // the default colours across the top of a colour well's box
	private const double PaletteGap = 8;
	private const double SwatchSideMin = 16;
	private const double SwatchSideMax = 22;
	private const double SwatchGap = 4;
	private const double BlockGapPx = 18; // between the page's blocks
	private const double BlockRowGapPx = 10; // between a block's parts
	internal const double NoteGapPx = 34;
	private const double PageTopPx = 13; // between a page's tab row and what follows
	private const double PageAirPx = 5; // the tab row's own air, above and below it
	private const double BreathePx = 7; // a step of the tab row's height
	internal const double TwoUpMinPx = 240; // the narrowest the past-to-visible-range block gets before it joins into one line
	private const float SignScale = 1.35f; // each band sign is its legend sign plus this, so a slim sidebar still reads it
	private const float BandSignPx = 10;
	private const double TabLinePx = 22;
	// A title sits this far above its control, so the control's bottom is the title row's and two
	// titles line up regardless of the glyphs beside them.
	internal const double TitleLiftPx = 1;
	// A vertical mark the height of a field's text.
	internal const double MarkWidthPx = 2, MarkHeightPx = 9;
	internal const double DurationSteps = 1000;
	internal const double FastSteps = 1000;
	internal const double SlowFirst = 2, SlowLast = 18;
	internal const double StaticStepSeconds = 0.1;
	// The rate slope's "x" marks and the duration steps are both this string's precision.
	internal const string FieldFormat = "0.0";
	// "Shine" is fill brightness (ambientcolor), kept under its stored name for saved projects.
	internal const string FillShineKey = "ambientcolor";
	internal const int MaxTextLines = 6; // the most lines a panel text block takes
	private const double CameraSide = 176; // the camera gizmo's box. One side for the assigned view and the view-all, so the two blocks' icons line up.
	private const double CameraButtonSide = 36; // a view button.
	private static ControlTheme? _pickerTheme;
	private static ControlTheme? _colorPickerTheme;
	private const double ThinThumbPx = 16;
	internal const double ChipPx = 24; // the two square steppers at a slider's end are this wide
	internal const double PickerTextWidth = 75.5;
	internal const double PickerGap = 4;
	internal const double PickerPadding = 2;
	internal const double PickerWidth = 177;
	internal const double PickerTileMinHeight = 41;
	private Button? _partDelete;
	private PauseBlock? _pagePauses;
	private PauseBlock? _emptyPauses;
	private PausesNow? _otherActions;
	private StackPanel? _pausesAll;
	private BandKind? _timeKind;
	private System.Guid _pauseShown = System.Guid.Empty;
	private StackPanel? _staticRows;
	private System.Guid _segmentShown;
	private TextBlock? _partEffect;
	private Picker? _partDuration;
	private Picker? _partRate;
	private Border? _partTitleHost;
	private Border? _partRateHost;
	private BandKind _partRateKind;
	private Picker? _newDuration;
	private TextBlock? _refused;
	private Button? _refusedButton;
	private CameraPerspective? _copiedCamera;
	public Action<CameraPerspective>? CameraBegin;
	public Action<CameraPerspective>? CameraTo;
	public Action? CameraEnd;
	public Action<Func<DrawingSymbol, CameraPerspective>?>? CameraSet;
	public Action? RefreshCameraAll;
	private StackPanel? _cameraAll;
	private StackPanel? _sizeAll;
	private AllSizeRow? _thicknessAllRow, _sizeAllRow;
	private AllSizeRow? _pageThicknessAllRow, _pageSizeAllRow;
	private CameraControl? _cameraAllGizmo, _pageCameraGizmo;
	private Action<CameraShown>? _showCameraAll;
	private CameraShown _cameraAllShown = CameraShown.NoCamera;
	public Action<bool>? AllSizeBegin;
	public Func<float, float>? AllSizeTo;
	public Action? AllSizeEnd;
	/// <summary>The key the Appearance category stores the circles' size under.</summary>
	internal const string CirclesSizeKey = "node-size";
	private static System.Collections.Generic.IReadOnlyList<string[]>? _discDesignRows;
	private static string[]? _magnifierShapes;
	private static string[]? _lineShapes;
	private static string[]? _lineShapeCells;
	private const string TextCategory = "Text2D";
	private static string[]? _textDesigns;
	internal const int DesignSide = 29, DesignRow = 36; // the picker tiles match the toolbar's swatches - one pick, one size
	private const string SpotlightCategory = "Spotlight";
	private const string HighlightCategory = "PlayerHighlight";
	private static IReadOnlyList<string> _nodeChoices = new[] { "circle", "square" };
	private DrawingSymbol? _effectPageSymbol;
	private (List<EditProperty> Stroke, List<EditProperty> Fill, List<EditProperty> Ambient, List<EditProperty> Swap)? _effectPage;
	private IDrawingEffect? _effectPageEffect;
	internal const string EffectLabelPrefix = "label-";
	internal const string AmbientKey = "areaambient";
	internal const string SwapFillKey = "swapfill";
	private const string BlendSuffix = "-blend";
	private const float FieldLimit = 10000; // what a panel field spans, so "large" props like a sprite's size fit
	private bool _fillEndsClose;
	/// <summary>The fill part rows that stand close under the row before them.</summary>
	private static readonly HashSet<string> CloseRowLabels = ["DrawSidebar_Width", "DrawSidebar_Angle"];
	private Grid? _opacityRow;
	internal const string DashedKey = "dashed"; // a line drawn apart - the Dashed/Solid swatches' key
	internal const string Line3DKey = "line3d";
	internal const double StyleEndWidth = 34;
	internal const double StyleTileHeight = 34;       // equal to the end column
	internal const double StyleTileScale = 1.275;
	internal const int StylePickerColumns = 3;        // nine into three equal 34px columns
	internal const double StyleCapTileWidth = 34;     // the small caps fit their cell
	internal const double StyleCapPickerWidth = 120;  // their picker stays compact
	internal const double StyleTileLineWidth = 44;
	internal const string StyleMixed = "—";           // a multi-selection's shared label (block style names only)
	private (StylePartKind Kind, NavigationMethod Method)? _styleRefocus; // a full rebuild just happened (playback tick, delete key) with tab/toolbar focus pending
	internal const string RadiusKey = "radius";       // the style editor's two keys, so its row lookups stay literal
	internal const string ThicknessKey = "thickness";
	internal const double PercentColumn = 52;         // centred with the slider tracks
	internal const string ZoomKey = "zoom";
	internal const double ZoomFieldGap = 12;
	/// <summary>The subject-only cutout's flag.</summary>
	internal const string SubjectOnlyKey = "subjectOnly";
	/// <summary>The subject-only glyph's path data: a head over shoulders.</summary>
	internal const string SubjectOnlyFigure = "M4.7,4.6 A3.3,3.3 0 1 1 11.3,4.6 A3.3,3.3 0 1 1 4.7,4.6 Z M1.5,15.5 C1.5,11.2 4.4,9.3 8,9.3 C11.6,9.3 14.5,11.2 14.5,15.5 Z";
	private (string UndoPrefix, bool IsIntro, NavigationMethod Method)? _introOutroRefocus;
	/// <summary>A targeted seek knows its band AND which link is only visible (for exit bands); a
	/// new selection carries no seek, so the header shows now.</summary>
	private (IntroOutroBar.Seek Seek, int Page, List<DrawingSymbol> Members)? _seekNow;
	/// <summary>The intro/outro selection header's bar - rebuilt away by any selection change,
	/// so an in-place Duration refresh skips when the bar is gone.</summary>
	private IntroOutroBar? _shownBar;

	private void CloseBandTyping()
	{
		_partDuration?.CloseTyping();
		_newDuration?.CloseTyping();
		_pagePauses?.Length.CloseTyping();
	}

	/// <summary>
	/// Every reference into the band pages is dropped along with the list of static rows, and any
	/// time or length preview is cleared, so nothing from a page that is gone still draws on the
	/// timeline.
	/// </summary>
	private void DropBandPages()
	{
		_staticRows = null;
		_statics.Clear();
		_partEffect = null;
		_partDuration = _partRate = null;
		_partTitleHost = _partRateHost = null;
		_partDelete = null;
		_newDuration = null;
		_adds.Clear();
		_refused = null;
		_refusedButton = null;
		_pagePauses = null;
		_otherActions = null;
		_kindButtons.Clear();
		PreviewTimeSegment?.Invoke(null);
		PreviewPartLength?.Invoke(System.Guid.Empty, 0);
	}

	public void RefreshBand()
	{
		// The pause page is tried first, then the segment page, then the time page; a page whose
		// band no longer exists falls through and is left as it is.
		if (_staticRows != null)
		{
			var pause = Pauses.Find(_pauseShown);
			if (pause != null)
			{
				ShowPause(pause, false);
				return;
			}
		}
		if (_partTitleHost != null)
		{
			var segment = Pauses.FindSegment(_segmentShown);
			if (segment is not null)
			{
				ShowSegment(segment);
				return;
			}
		}
		if (_page == TimePage)
			ShowPlans();
	}

	/// <summary>
	/// A band is only acted on while nothing is selected on the canvas and the timeline's selected
	/// band is still this one, so a click or a typed value landing after the selection moved
	/// changes nothing.
	/// </summary>
	private bool BandLive(System.Guid band) => GetSelection().Count == 0 && GetSelectedBand() == band;

	private static StackPanel PartPage() => new StackPanel { Spacing = BlockRowGapPx, Margin = new Thickness(0, PageTopPx, 0, 0) };

	/// <summary>
	/// While the user holds the control, the held value is passed through the cut; otherwise the
	/// stored length is shown unchanged.
	/// </summary>
	internal static double ShownPartLength(bool held, double heldValue, double stored, Func<double, double> cut) => held ? cut(heldValue) : stored;

	private StackPanel PartDurationBlock(BandKind? kind, string title, Action<double> write, Action<double> moved)
	{
		var block = new StackPanel { Spacing = BlockRowGapPx };
		block.Children.Add(BlockTitle(kind, title));
		_partDuration = DurationPicker(kind == BandKind.Pause, write, moved);
		// Letting go of the picker drops the length preview; an empty id with zero means no
		// preview.
		_partDuration.Released = () => PreviewPartLength(System.Guid.Empty, 0);
		var picker = _partDuration;
		// The owner pairs "this picker is still the live one" with the band id the page shows, so
		// a picker left over from an earlier build never matches the current one.
		picker.Owner = () => (object)(ReferenceEquals(_partDuration, picker), kind == BandKind.Pause ? _pauseShown : _segmentShown);
		block.Children.Add(_partDuration.View);
		return block;
	}

	internal static string DeleteKey(BandKind kind) => kind switch
	{
		BandKind.Slow => "DeleteSlow",
		BandKind.Fast => "DeleteFast",
		_ => "DeletePause",
	};

	private void PartBottom(StackPanel page, Func<System.Guid> shown, bool statics)
	{
		_partEffect = Note();
		_partEffect.Margin = new Thickness(0, 0, 0, 16);
		page.Children.Add(_partEffect);
		if (statics)
		{
			_staticRows = new StackPanel { Spacing = StaticRowGapPx, Margin = new Thickness(0, 8, 0, 0), IsVisible = false };
			page.Children.Add(_staticRows);
			page.Children.Add(BlockLine());
			page.Children.Add(AdditionalSettings(out _pagePauses));
			page.Children.Add(BlockLine());
		}
		// The click handler given here does nothing; the delete runs from the Click handler added
		// below, once the shown band has been checked.
		var delete = WideButton(PanelButton(Localized(DeleteKey(BandKind.Pause)), () => { }, null));
		_partDelete = delete;
		delete.Margin = new Thickness(0, 8, 0, 0);
		delete.Click += (_, _) =>
		{
			var band = shown();
			// The band id is read when the button is clicked, not when the page is built, so the
			// one button serves every pause or segment the page goes on to show.
			if (BandLive(band))
				DeleteBand(band);
		};
		page.Children.Add(delete);
	}

	private void ShowPartEffect(BandKind kind, double length, double rate)
	{
		if (_partEffect != null)
			_partEffect.Text = EffectText(new PauseController.TimePlan(PauseController.TimeAdd.Added, kind, 0, length, rate, PauseController.TimeCut.None));
	}

	private Control BuildPausePage()
	{
		var page = PartPage();
		page.Children.Add(PartDurationBlock(BandKind.Pause, Localized("PauseDuration"), WritePauseDuration, seconds =>
		{
			ShowPartEffect(BandKind.Pause, seconds, 0);
			var pause = Pauses.Find(_pauseShown);
			if (pause != null)
				PreviewPartLength(pause.Id, seconds);
		}));
		PartBottom(page, () => _pauseShown, true);
		return page;
	}

	private void WritePauseDuration(double seconds)
	{
		if (!BandLive(_pauseShown))
			return;
		var pause = Pauses.Find(_pauseShown);
		if (pause == null)
			return;
		// The pause is looked up again at write time and the edit is skipped if the pause is gone
		// or no longer selected.
		ApplyPlainEdit("pause length", () => PauseSetDuration(pause.Id, seconds));
	}

	private void ShowPause(PauseInterval pause, bool force)
	{
		if (_staticRows == null)
			return;
		bool changed = pause.Id != _pauseShown;
		// Typing into the duration is closed only on a switch to another pause, so a refresh of
		// the same pause keeps a half-typed value.
		if (changed)
			_partDuration?.CloseTyping();
		_pauseShown = pause.Id;
		_partDuration?.Show(pause.Duration);
		// The effect note follows the picker's value when there is one, so it matches what the
		// user is dragging rather than the stored length.
		ShowPartEffect(BandKind.Pause, _partDuration?.Value ?? pause.Duration, 0);
		var statics = StaticsIn(pause);
		ShowPauseTools();
		// The rows are rebuilt only when the pause changes or its drawings differ in order or
		// membership; otherwise the existing fields are refreshed in place, so a field being typed
		// into keeps its editor.
		if (changed || !statics.SequenceEqual(_statics.Select(row => row.Item1)))
		{
			BuildStaticRows(statics);
			return;
		}
		foreach (var (symbol, start, shownFor) in _statics)
		{
			start.Show(StartOf(symbol), force);
			shownFor.Show(ShownForTenths(StartOf(symbol), ShownTiming(symbol).Item1), force);
		}
	}

	private List<DrawingSymbol> StaticsIn(PauseInterval pause)
	{
		lock (_symbolsLock)
		{
			// The list is read under its lock and copied, so the rows are built from a snapshot.
			// Reverse lists the drawings in the opposite order to the stored list.
			return _symbols.Where(symbol => Pauses.HostOf(symbol)?.Id == pause.Id).Reverse().ToList();
		}
	}

	private void BuildStaticRows(List<DrawingSymbol> statics)
	{
		// Seven columns: picture, gap, name taking the rest, gap, start field, gap, shown-for
		// field. The header and the rows share this layout so the captions sit over their fields
		// by column index 4 and 6.
		Grid Row()
		{
			var grid = new Grid();
			grid.ColumnDefinitions.Add(new ColumnDefinition(StaticPicturePx, GridUnitType.Pixel));
			grid.ColumnDefinitions.Add(new ColumnDefinition(6, GridUnitType.Pixel));
			grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
			grid.ColumnDefinitions.Add(new ColumnDefinition(4, GridUnitType.Pixel));
			grid.ColumnDefinitions.Add(FieldColumn());
			grid.ColumnDefinitions.Add(new ColumnDefinition(StaticFieldGapPx, GridUnitType.Pixel));
			grid.ColumnDefinitions.Add(FieldColumn());
			return grid;
		}

		_staticRows!.Children.Clear();
		_statics.Clear();
		// With no drawings in the pause the header is hidden as well, not only left empty.
		_staticRows.IsVisible = statics.Count > 0;
		if (statics.Count == 0)
			return;
		var header = Row();
		var appearsAfter = FieldCaption(Localized("AppearsAfter"));
		var shownForCaption = FieldCaption(Localized("ShownFor"));
		Grid.SetColumn(appearsAfter, 4);
		Grid.SetColumn(shownForCaption, 6);
		header.Children.Add(appearsAfter);
		header.Children.Add(shownForCaption);
		_staticRows.Children.Add(header);
		foreach (var symbol in statics)
		{
			var row = Row();
			var picture = new Picture(StaticPicturePx, StaticPicturePx, (canvas, size) =>
			{
				symbol.DrawPreview(canvas, size);
				if (symbol.GlobalOpacity < 1)
					Once.Drawing.Rendering.Preview.DrawOpacityBadge(canvas, size);
			}, symbol.GetType().Name) { Cursor = new Cursor(StandardCursorType.Hand) };
			var name = new TextBlock
			{
				Text = NameOf(symbol),
				FontSize = 12,
				Foreground = Brushes.White,
				VerticalAlignment = VerticalAlignment.Center,
				TextTrimming = TextTrimming.CharacterEllipsis,
			};
			var nameHost = new Border { Background = Brushes.Transparent, Cursor = new Cursor(StandardCursorType.Hand), Child = name };
			ToolTip.SetTip(nameHost, NameOf(symbol));
			Grid.SetColumn(nameHost, 2);
			picture.PointerPressed += (_, _) => SelectSymbol(symbol);
			nameHost.PointerPressed += (_, _) => SelectSymbol(symbol);
			// Start runs 0 to 600 and shown-for 0.25 to 600, both in 0.1 second steps, so a
			// drawing is always shown for at least a quarter second.
			var start = new EnterField(0, 600, StaticStepSeconds, value => ApplyStaticEdit(symbol, () => SetStart(symbol, value)));
			var shownFor = new EnterField(0.25, 600, StaticStepSeconds, value => ApplyStaticEdit(symbol, () => SetShownFor(symbol, value)));
			start.Show(StartOf(symbol), true);
			shownFor.Show(ShownForTenths(StartOf(symbol), ShownTiming(symbol).Item1), true);
			// Both fields follow whether the drawing can be edited, while its picture and name
			// stay clickable to select it.
			start.Field.IsEnabled = shownFor.Field.IsEnabled = IsEditable(symbol);
			Grid.SetColumn(start.Field, 4);
			Grid.SetColumn(shownFor.Field, 6);
			row.Children.Add(picture);
			row.Children.Add(nameHost);
			row.Children.Add(start.Field);
			row.Children.Add(shownFor.Field);
			_staticRows.Children.Add(row);
			// Each row is kept with its drawing so a later refresh can update the fields without
			// rebuilding them.
			_statics.Add((symbol, start, shownFor));
		}
	}
}
