/*
 * Nested helper classes of SidebarBuilder hold the per-row state and event handlers behind the
 * sidebar's controls. They cover colour rows with a lazily built picker flyout and preset palette,
 * collapsible section headers, effect on/off rows with thumbnails, choice button groups, fill-part
 * sliders, rows that switch between side-by-side and stacked, and a style part picker. Most
 * handlers write through the owner builder's Commit, Take, HoldRun or ApplyEdit and read back
 * through a Binding. The style picker keeps a snapshot of every member so that a live preview can
 * be undone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SkiaSharp;
using Once.Drawing;
using Once.Drawing.Editing;
using Once.Drawing.Effects;
using Once.Drawing.Serialization;
using Once.Drawing.Timeline;

namespace Once.VideoAnalyser.UI.Controls;

internal sealed partial class SidebarBuilder
{
	private sealed partial class ColorRowState
	{
		/// <summary>
		/// Records the colour to return to on cancel, holds the edit run, and builds the picker
		/// only on the first opening; later openings just move the existing picker to the current
		/// colour.
		/// </summary>
		internal void FlyoutOpening(object a, EventArgs b)
		{
			SKColor v = this.Current();
			this.before = v;
			this.modelBefore.Clear();
			// Only the fill-shine key snapshots each member's own value plus its ambient value,
			// because Cancel restores that key through RestoreModel instead of Apply(before).
			bool flag = this.key == SidebarBuilder.FillShineKey;
			if (flag)
			{
				foreach (DrawingSymbol i in this.builder.Members)
				{
					this.modelBefore.Add((i, i.FindEditProperty(this.key)?.GetBoxed(), i.FindEditProperty(SidebarBuilder.AmbientKey)?.GetBoxed()));
				}
			}
			this.builder.HoldRun(this.run, true);
			if (this.picker == null)
			{
				SidebarBuilder.PickerFill pickerFill = new SidebarBuilder.PickerFill();
				pickerFill.state = this;
				this.picker = new ColorControl
				{
					ColorSpectrumHeight = 100.0,
					IsTitleHorizontal = false,
					IsPickerOnly = true
				};
				this.picker.SetInputBoxLook(SidebarBuilder.PopupField, SidebarBuilder.PopupFieldHover, SidebarBuilder.PopupField, SidebarBuilder.FaceHoverBorder, SidebarBuilder.FaceCorner);
				this.picker.EyeDropColorPicker.IsVisible = false;
				this.picker.LostFocus += this.OnPickerLostFocus;
				// The filling flag is raised around UpdateControlData so that any OnPicked
				// callback fired while the picker loads its initial colour does not Preview it as
				// a user choice.
				pickerFill.filling = true;
				this.picker.UpdateControlData(new Action<string, SKColor>(pickerFill.OnPicked), new Dictionary<string, string>
				{
					[this.key] = this.title
				}, new Dictionary<string, SKColor>
				{
					[this.key] = v
				});
				pickerFill.filling = false;
				// The palette panel is later inserted at the same index 1, which pushes the picker
				// down, so the palette sits above the picker in the custom panel.
				this.custom.Children.Insert(1, this.picker);
				StackPanel stackPanel = new StackPanel
				{
					Spacing = 8.0,
					HorizontalAlignment = HorizontalAlignment.Center
				};
				StackPanel stackPanel2 = stackPanel;
				for (int j = 0; j < SidebarBuilder.Palette.Length; j++)
				{
					SidebarBuilder.PickerSwatch swatch = new SidebarBuilder.PickerSwatch();
					swatch.fill = pickerFill;
					swatch.choice = SidebarBuilder.Palette[j];
					Button button = this.Swatch(null, SidebarBuilder.HexOf(swatch.choice), new Action(swatch.Pick));
					button.Width = (button.Height = SidebarBuilder.PaletteSide);
					this.palette.Add((swatch.choice, button, TimelineUi.Brush(swatch.choice)));
					// A new horizontal row starts at every sixth swatch, giving six per row; for
					// example, 14 palette colours give rows of 6, 6 and 2.
					if (j % 6 == 0)
					{
						stackPanel2.Children.Add(new StackPanel
						{
							Orientation = Orientation.Horizontal,
							Spacing = 8.0
						});
					}
					// Each button goes into the most recent row, which always exists because j = 0
					// creates the first one.
					Avalonia.Controls.Controls children = stackPanel2.Children;
					(children[children.Count - 1] as StackPanel).Children.Add(button);
				}
				this.custom.Children.Insert(1, stackPanel2);
				this.Show(v);
			}
			else
			{
				this.picker.ShowColor(this.key, v);
			}
		}

		/// <summary>
		/// Posting queues the refresh on the UI thread, so it runs after the current focus-change
		/// handling has returned, not inside it.
		/// </summary>
		internal void OnPickerLostFocus(object a, FocusChangedEventArgs b)
		{
			Dispatcher.UIThread.Post(this.RefreshBinding, default(DispatcherPriority));
		}

		internal void RefreshBinding()
		{
			this.builder.Refresh(this.binding, true);
		}

		/// <summary>
		/// When CancelRun does not handle the run, the colour is put back by hand: through
		/// Apply(before) for ordinary keys, or through an ApplyEdit that replays RestoreModel for
		/// fill shine. The binding is then refreshed. The flyout is hidden either way.
		/// </summary>
		internal void Cancel()
		{
			if (!this.builder.CancelRun(this.run))
			{
				if (this.key != SidebarBuilder.FillShineKey)
				{
					this.Apply(this.before);
				}
				else
				{
					this.builder.ApplyEdit(null, this.RestoreModel, this.run, false, null);
				}
				this.builder.Refresh(this.binding, true);
			}
			this.flyout.Hide();
		}

		internal void RestoreModel()
		{
			// A null value or ambient means the property was missing or empty when the flyout
			// opened, so that part is not written back.
			foreach ((DrawingSymbol symbol, object value, object ambient) tuple in this.modelBefore)
			{
				DrawingSymbol item = tuple.symbol;
				if (tuple.value != null)
				{
					item.FindEditProperty(this.key)?.SetBoxed(tuple.value);
				}
				if (tuple.ambient != null)
				{
					item.FindEditProperty(SidebarBuilder.AmbientKey)?.SetBoxed(tuple.ambient);
				}
			}
		}

		/// <summary>
		/// Confirm only closes the flyout and does no writing of its own.
		/// </summary>
		internal void Confirm()
		{
			this.flyout.Hide();
		}

		internal void Put(object value)
		{
			SKColor sklColor = (SKColor)value;
			this.Show(sklColor);
			// The picker is updated unless one of its text boxes has keyboard focus, so a value
			// the user is typing is not overwritten mid-edit.
			if (!(this.picker == null || (this.picker.IsKeyboardFocusWithin && TopLevel.GetTopLevel(this.picker)?.FocusManager?.GetFocusedElement() is TextBox)))
			{
				this.picker.ShowColor(this.key, sklColor);
			}
		}

		/// <summary>
		/// Swatch side is derived from the width left after the label column, and every swatch is
		/// kept square; in a block the row is 8 px taller than one swatch.
		/// </summary>
		internal void Fit(double width)
		{
			double num = SidebarBuilder.SwatchSideFor(width - SidebarBuilder.LabelColumn);
			foreach (Control control in this.swatches.Children)
			{
				control.Width = (control.Height = num);
			}
			if (this.inBlock)
			{
				this.row.Height = num + 8.0;
			}
		}

		internal void RowSizeChanged(object a, SizeChangedEventArgs args)
		{
			// Only width changes refit the swatches, since the side depends on width alone.
			if (args.WidthChanged)
			{
				this.Fit(args.NewSize.Width);
			}
		}
	}

	/// <summary>
	/// Bridges the picker's callback to the row state; while filling is set, callbacks are
	/// swallowed.
	/// </summary>
	private sealed class PickerFill
	{
		public bool filling;
		public SidebarBuilder.ColorRowState state;

		internal void OnPicked(string a, SKColor color)
		{
			if (!this.filling)
			{
				this.state.Preview(color);
			}
		}
	}

	private sealed class PickerSwatch
	{
		public SKColor choice;
		public SidebarBuilder.PickerFill fill;

		internal void Pick()
		{
			// Picking a preset applies it and also moves the picker to match, unlike
			// a row swatch, which goes through Apply without touching the picker.
			SKColor sklColor = this.fill.state.Chosen(this.choice);
			this.fill.state.Preview(sklColor);
			this.fill.state.picker.ShowColor(this.fill.state.key, sklColor);
		}
	}

	private sealed class SectionToggle
	{
		public SidebarBuilder owner;
		public SidebarBuilder.Section section;
		public Button header;
		public string name;

		/// <summary>
		/// A section is expanded unless its key is in the owner's _collapsed set; the header shows
		/// ▾ when open and ▸ when collapsed.
		/// </summary>
		internal void ShowState()
		{
			bool flag = !this.owner._collapsed.Contains(this.section.Key);
			this.section.Body.IsVisible = flag;
			this.header.Content = (flag ? "▾" : "▸") + "  " + this.name;
		}

		internal void OnHeaderClick(object a, RoutedEventArgs b)
		{
			// Remove returns false when the key was absent, so one click toggles: a present key is
			// removed (expand) and an absent key is added (collapse).
			if (!this.owner._collapsed.Remove(this.section.Key))
			{
				this.owner._collapsed.Add(this.section.Key);
			}
			this.ShowState();
		}
	}

	private sealed class EffectScope
	{
		public SidebarBuilder owner;
		public DrawingEffectRegistry registry;
	}

	private sealed class EffectKind
	{
		public string kind;
		public SidebarBuilder.EffectScope scope;
		public Predicate<IDrawingEffect> indexMatch;
		public Func<IDrawingEffect, bool> firstMatch;
		public Action<DrawingSymbol> remove;

		internal object State()
		{
			return SidebarBuilder.EffectOn(this.scope.owner.Symbol, this.kind);
		}

		internal void OpenPage()
		{
			DrawingSymbol current = this.scope.owner.Current;
			if (current != null)
			{
				// The match delegate is created once and cached. FindIndex gives -1 when the
				// symbol has no effect of this kind, and then no page opens.
				int num = current.Effects.ToList<IDrawingEffect>().FindIndex(this.indexMatch ?? (this.indexMatch = new Predicate<IDrawingEffect>(this.MatchesKind)));
				if (num >= 0)
				{
					this.scope.owner.OpenEffectPage(num);
					SidebarBuilder.NewLog.Info("EFFECT page open " + this.kind);
					this.scope.owner.Update();
				}
			}
		}

		internal bool MatchesKind(IDrawingEffect effect)
		{
			return SidebarBuilder.KindOf(effect) == this.kind;
		}

		internal object FirstOfKind()
		{
			// Returns null when the symbol has no effect of this kind, with the predicate cached
			// like indexMatch.
			return this.scope.owner.Symbol.Effects.FirstOrDefault(this.firstMatch ?? (this.firstMatch = new Func<IDrawingEffect, bool>(this.IsKind)));
		}

		internal bool IsKind(IDrawingEffect effect)
		{
			return SidebarBuilder.KindOf(effect) == this.kind;
		}

		internal void RemoveFrom(DrawingSymbol selected)
		{
			SidebarBuilder.RemoveEffectKind(selected, this.kind);
		}
	}

	private sealed class EffectRow
	{
		public Bitmap thumb;
		public Image image;
		public CheckBox checkBox;
		public SidebarBuilder.Binding binding;
		public SidebarBuilder.EffectKind effect;

		internal void ShowThumb(object first)
		{
			Bitmap bitmap = this.thumb;
			// When first is not an effect, for instance null, a fresh effect of this kind from the
			// registry is drawn instead, so the row still has a thumbnail. The old bitmap is
			// disposed only after the image points to the new one.
			this.thumb = SidebarBuilder.EffectThumb(first as IDrawingEffect ?? this.effect.scope.registry.Create(this.effect.kind));
			this.image.Source = this.thumb;
			if (bitmap != null)
			{
				bitmap.Dispose();
			}
		}

		/// <summary>
		/// The current thumbnail is released when the row leaves the visual tree.
		/// </summary>
		internal void OnDetached(object a, VisualTreeAttachmentEventArgs b)
		{
			this.thumb?.Dispose();
		}

		internal void ShowChecked(object value)
		{
			// The value must be a boxed bool; anything else makes the cast throw.
			this.checkBox.IsChecked = new bool?((bool)value);
		}

		internal void OnCheckedChanged(object a, AvaloniaPropertyChangedEventArgs args)
		{
			// Other property changes on the check box are ignored. The change is acted on only
			// when Take accepts it and a current symbol exists; checking adds the kind and
			// unchecking removes it through a cached RemoveFrom delegate.
			if (args.Property == ToggleButton.IsCheckedProperty)
			{
				bool value = this.checkBox.IsChecked.GetValueOrDefault();
				DrawingSymbol drawingSymbol;
				if (this.effect.scope.owner.Take(this.binding, value) && (drawingSymbol = this.effect.scope.owner.Current) != null)
				{
					if (value)
					{
						this.effect.scope.owner.AddEffectKind(this.effect.kind);
					}
					else
					{
						// Builds the text for the log message: the symbol's type name plus the
						// owner's group suffix.
						string text = drawingSymbol.GetType().Name + this.effect.scope.owner.GroupSuffix;
						this.effect.scope.owner.MutateEffects("effect remove", "EFFECT remove " + this.effect.kind + " from " + text, this.effect.remove ?? (this.effect.remove = new Action<DrawingSymbol>(this.effect.RemoveFrom)));
					}
				}
			}
		}
	}

	private sealed class ChoiceButtonsState
	{
		public List<(string choice, Button button)> buttons;
		public bool rim;
		public Thickness normalThickness;
		public IBrush green;
		public SidebarBuilder owner;
		public SidebarBuilder.Binding binding;
		public EnumEditProperty property;

		internal void ShowCurrent(object current)
		{
			// The button whose choice equals the current value is highlighted, and every other one
			// is cleared, either with a rim or with the green fill depending on rim.
			foreach ((string choice, Button button) in this.buttons)
			{
				bool flag = object.Equals(choice, current);
				if (this.rim)
				{
					SidebarBuilder.SetRim(button, flag, this.normalThickness);
				}
				else
				{
					SidebarBuilder.SetLit(button, flag, this.green);
				}
			}
		}
	}

	private sealed class ChoiceButton
	{
		public string key;
		public SidebarBuilder.ChoiceButtonsState choices;

		internal void Pick()
		{
			// The buttons are relit only when Commit reports success, so a refused choice leaves
			// the old highlight.
			bool flag = this.choices.owner.Commit(this.choices.binding, this.key, this.choices.property.Keyable, null);
			if (flag)
			{
				this.choices.ShowCurrent(this.key);
			}
		}
	}

	private sealed class FillPartSlider
	{
		public bool putting;
		public Slider slider;
		public NumberEditProperty part;
		public double scale;
		public TextBlock shown;
		public SidebarBuilder owner;
		public SidebarBuilder.Binding binding;

		internal void Put(float value)
		{
			// The putting flag stops this programmatic slider change from being handled by
			// OnSliderChanged as a user edit and committed again. The value is clamped to the
			// part's range before scaling; for example, with Min 0, Max 1 and scale 100, an input
			// of 1.3 puts the slider at 100. The label still shows the unclamped value.
			this.putting = true;
			try
			{
				this.slider.Value = (double)Math.Clamp(value, this.part.Min, this.part.Max) * this.scale;
			}
			finally
			{
				this.putting = false;
			}
			this.shown.Text = SidebarBuilder.FillPartText(value, this.part.Unit);
		}

		internal void ShowValue(object value)
		{
			this.Put((float)value);
		}

		internal void OnSliderChanged(object a, AvaloniaPropertyChangedEventArgs args)
		{
			// Acts only on Value changes that did not come from Put; the slider position is
			// converted back through FillPartStep before it is shown and committed.
			if (!(this.putting || args.Property != RangeBase.ValueProperty))
			{
				float num = SidebarBuilder.FillPartStep(this.slider.Value, this.part);
				this.shown.Text = SidebarBuilder.FillPartText(num, this.part.Unit);
				this.owner.Commit(this.binding, num, true, null);
			}
		}

		internal string ValueText()
		{
			// Scales the binding's shown value for display with up to two decimals in the
			// invariant culture; for example, 0.125 with scale 100 gives "12.5".
			return ((float)this.binding.Shown * this.scale).ToString("0.##", CultureInfo.InvariantCulture);
		}

		internal void CommitTyped(double value)
		{
			this.owner.Commit(this.binding, (object)SidebarBuilder.FillPartStep(value, this.part), true, null);
			// Re-reads binding.Shown after the commit, so the slider and label show whatever value
			// the binding ended up with.
			this.Put((float)this.binding.Shown);
		}
	}

	private sealed class AdaptiveRow
	{
		/// <summary>
		/// Stays null until the first Lay, so the first call always lays out the grid.
		/// </summary>
		public bool? laid;
		public Grid row;
		public Control second;

		internal void Lay(double widthPx)
		{
			bool flag = SidebarBuilder.SideBySide(widthPx);
			bool? flag2 = this.laid;
			bool flag3 = flag;
			// Nothing is rebuilt when the side-by-side decision has not changed since the last
			// layout.
			bool flag4 = flag2.GetValueOrDefault() == flag3 && flag2 != null;
			if (!flag4)
			{
				this.laid = new bool?(flag);
				// Side by side uses two star columns with an 8 px gap and puts the second control
				// in column 2. Stacked uses one column and three rows with a 6 px gap and puts it
				// in row 2.
				this.row.ColumnDefinitions = new ColumnDefinitions(flag ? "*,8,*" : "*");
				this.row.RowDefinitions = new RowDefinitions(flag ? "Auto" : "Auto,6,Auto");
				Grid.SetColumn(this.second, flag ? 2 : 0);
				Grid.SetRow(this.second, flag ? 0 : 2);
			}
		}

		internal void OnSizeChanged(object a, SizeChangedEventArgs e)
		{
			this.Lay(e.NewSize.Width);
		}
	}

	private sealed partial class StylePartPicker
	{
		public SidebarBuilder owner;
		public SidebarBuilder.StylePart part;
		public Border face;
		public bool open;
		public bool keyFocus;
		public List<HeldStyle> held;
		public Decorator content;
		public Button button;
		public (StylePartKind Kind, NavigationMethod Method) refocus;
		public SidebarBuilder.Binding binding;
		public bool previewRun;
		public Action undoEnd;
		public SidebarBuilder.Binding target;
		public Popup popup;
		public Border frame;

		internal object SharedKey()
		{
			return this.owner.SharedStyleKey(this.part);
		}

		internal Control BuildFace(Button a, INameScope b)
		{
			// Returns the same prebuilt face every time, so the button's content is never rebuilt.
			return this.face;
		}

		internal void ShowRim()
		{
			Border border = this.face;
			IBrush borderBrush;
			// An open popup takes priority over keyboard focus for the rim; with neither, the
			// border is transparent.
			if (!this.open)
			{
				if (!this.keyFocus)
				{
					IBrush transparent = Brushes.Transparent;
					borderBrush = transparent;
				}
				else
				{
					borderBrush = SidebarBuilder.EdgeKeyRim;
				}
			}
			else
			{
				borderBrush = SidebarBuilder.Rim;
			}
			border.BorderBrush = borderBrush;
		}

		internal void OnPointerEntered(object a, PointerEventArgs b)
		{
			this.face.Background = SidebarBuilder.FaceHover;
		}

		internal void OnPointerExited(object a, PointerEventArgs b)
		{
			this.face.Background = Brushes.Transparent;
		}

		internal void OnGotFocus(object a, FocusChangedEventArgs e)
		{
			NavigationMethod navigationMethod = e.NavigationMethod;
			bool flag;
			// Only Tab and directional navigation count as keyboard focus, so focus from a pointer
			// click shows no key rim.
			if (navigationMethod == NavigationMethod.Tab || navigationMethod == NavigationMethod.Directional)
			{
				flag = true;
			}
			else
			{
				flag = false;
			}
			this.keyFocus = flag;
			this.ShowRim();
		}

		internal void OnLostFocus(object a, FocusChangedEventArgs b)
		{
			this.keyFocus = false;
			this.ShowRim();
		}

		internal void ShowValue(object value)
		{
			// Ignored while a preview holds snapshots, so a bound refresh does not replace the
			// previewed look. A null value shows an em dash, and the tooltip and automation name
			// share one text.
			bool flag = this.held != null;
			if (!flag)
			{
				string text = value as string;
				Decorator decorator = this.content;
				Control layoutable;
				if (text != null)
				{
					layoutable = new SidebarBuilder.StyleGlyph(text, this.part.Kind, 1.0);
					layoutable.HorizontalAlignment = HorizontalAlignment.Stretch;
				}
				else
				{
					TextBlock textBlock = new TextBlock();
					textBlock.Text = "—";
					textBlock.Foreground = Brushes.Gainsboro;
					textBlock.FontSize = 13.0;
					layoutable = textBlock;
					layoutable.HorizontalAlignment = HorizontalAlignment.Center;
				}
				decorator.Child = layoutable;
				string tip = SidebarBuilder.StylePartName(this.part.Kind) + ((text == null) ? "" : (": " + SidebarBuilder.LineLabel(text)));
				ToolTip.SetTip(this.button, tip);
				AutomationProperties.SetName(this.button, tip);
			}
		}

		internal void Refocus()
		{
			this.button.Focus(this.refocus.Method, KeyModifiers.None);
		}

		internal void Apply(Action write)
		{
			// The previous Applying value is saved and put back in finally, so nested calls and
			// exceptions leave the flag as it was. The owner is invalidated once all members have
			// been.
			bool applying = this.owner.Applying;
			this.owner.Applying = true;
			try
			{
				write();
				foreach (DrawingSymbol drawingSymbol in this.owner.Members)
				{
					drawingSymbol.Invalidate();
				}
			}
			finally
			{
				this.owner.Applying = applying;
			}
			this.owner.Invalidate();
		}

		internal void Preview(string key)
		{
			// A null key ends the preview. The first non-null key snapshots every member; later
			// keys only apply the new style over the same snapshot.
			if (key == null)
			{
				this.EndPreview();
			}
			else
			{
				if (this.owner.Live(this.binding))
				{
					string partKey = this.part.Property.Key;
					if (this.held == null)
					{
						// Outside style mode, and when editing is allowed, the run for this key is
						// held and an empty edit is committed. previewRun records this so
						// EndPreviewRun can release the hold.
						if (!this.owner.OnStyle && this.owner.CanEdit())
						{
							this.owner.HoldRun(partKey, true);
							this.owner.CommitEdit(null, delegate()
							{
							}, partKey, false, null);
							this.previewRun = true;
						}
						this.held = new List<HeldStyle>();
						if (this.undoEnd == null)
						{
							this.undoEnd = new Action(this.EndPreview);
						}
						// Registers EndPreview as the open preview, so DocumentUndo can end it;
						// TakeHeld clears this only while it still points to this picker's
						// delegate.
						DocumentUndo.OpenPreview = this.undoEnd;
						foreach (DrawingSymbol member in this.owner.Members)
						{
							Action restore = null;
							Action unmark = null;
							EditProperty editProperty = SidebarBuilder.OptionOf(member, partKey);
							object obj;
							if (editProperty == null)
							{
								obj = null;
							}
							else
							{
								// The drawn value is the member's value at the owner's current
								// time, falling back to the stored boxed value when DrawnValue
								// gives null.
								object obj2 = member.DrawnValue(editProperty.Key, this.owner.GetNow(), this.owner.Pauses, editProperty.GetBoxed());
								obj = ((obj2 != null) ? obj2 : editProperty.GetBoxed());
							}
							object drawn = obj;
							// Restore prefers a reflected style component, capturing its current
							// object. Otherwise it captures the option's boxed value and looks the
							// option up again at restore time.
							PropertyInfo component = SidebarBuilder.StyleComponent(member, partKey);
							if (component != null)
							{
								object original = component.GetValue(member);
								restore = delegate()
								{
									component.SetValue(member, original);
								};
							}
							else
							{
								EditProperty property = SidebarBuilder.OptionOf(member, partKey);
								if (property != null)
								{
									object value = property.GetBoxed();
									restore = delegate()
									{
										SidebarBuilder.OptionOf(member, partKey)?.SetBoxed(value);
									};
								}
							}
							PropertyTrack propertyTrack = member.Timeline?.FindTrack(partKey);
							// Members whose track for this key has keyframes and no pending edit
							// are marked pending, and unmark clears only the marks made here.
							if (((propertyTrack != null) ? propertyTrack.Frames : null) != null && propertyTrack.Frames.Count > 0 && !member.HasPendingEdit(partKey))
							{
								member.MarkPendingEdit(partKey);
								unmark = delegate()
								{
									member.ClearPendingEdit(partKey);
								};
							}
							this.held.Add(new HeldStyle(member, restore, unmark, drawn));
						}
					}
					this.Apply(delegate()
					{
						foreach (DrawingSymbol drawingSymbol in this.owner.Members)
						{
							SidebarBuilder.PutStyle(drawingSymbol, partKey, this.part.ValueOf(key));
						}
					});
				}
			}
		}

		internal void Restore(IEnumerable<HeldStyle> restores)
		{
			// Each held member is restored first and then unmarked, inside a single Apply so the
			// whole batch is invalidated together.
			this.Apply(delegate()
			{
				foreach (HeldStyle heldStyle in restores)
				{
					Action restore = heldStyle.Restore;
					if (restore != null)
					{
						restore();
					}
					Action unmark = heldStyle.Unmark;
					if (unmark != null)
					{
						unmark();
					}
				}
			});
		}

		internal List<HeldStyle> TakeHeld()
		{
			// Hands the snapshots to the caller and clears held, so ShowValue resumes and a second
			// EndPreview does nothing.
			List<HeldStyle> result = this.held;
			this.held = null;
			if (this.undoEnd != null && DocumentUndo.OpenPreview == this.undoEnd)
			{
				DocumentUndo.OpenPreview = null;
			}
			return result;
		}

		internal void EndPreviewRun()
		{
			if (this.previewRun)
			{
				this.previewRun = false;
				this.owner.HoldRun(this.part.Property.Key, false);
			}
		}

		/// <summary>
		/// Restores members only when a preview was actually held, then releases the preview run
		/// hold if one was taken.
		/// </summary>
		internal void EndPreview()
		{
			List<HeldStyle> list = this.TakeHeld();
			if (list != null)
			{
				this.Restore(list);
				this.EndPreviewRun();
			}
		}
	}
}
