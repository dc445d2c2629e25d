/*
 * Builds a sidebar popup grid of style tiles, previews a tile while it is hovered or
 * keyboard-focused, and applies the clicked tile's style to every selected member as a single
 * edit. The button's click and key handlers call Toggle, which builds the tiles. A tile click
 * takes the held preview styles, closes the popup and passes them to Pick, which uses them as the
 * pre-preview values. Close and OnPopupClosed both end the preview, so it stops however the popup
 * goes away. The smaller classes drive an on/off chroma button and format, snap, clamp and push
 * slider values.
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
using Avalonia.Threading;
using Once.Drawing;
using Once.Drawing.Editing;

namespace Once.VideoAnalyser.UI.Controls;

internal sealed partial class SidebarBuilder {
	sealed partial class StylePartPicker {
		/// <summary>Applies the picked style key to every selected member as one edit.</summary>
		internal void Pick (string key, NavigationMethod how, List<HeldStyle>? preview)
		{
			string partKey = part.Property.Key;
			bool live = owner.Live (binding) && owner.Live (target);
			// When not live, or not editable, any preview is rolled back first. Only the not-live
			// case returns; a live but non-editable pick still goes on with no preview.
			if (!live || !owner.CanEdit ()) {
				if (preview != null) {
					Restore (preview);
				}
				preview = null;
				EndPreviewRun ();
				if (!live) {
					return;
				}
			}
			object value = part.ValueOf (key);
			(StylePartKind, NavigationMethod) refocus = (part.Kind, how);
			owner._styleRefocus = refocus;
			Dispatcher.UIThread.Post (() => {
				if (owner._styleRefocus == refocus) {
					owner._styleRefocus = null;
				}
			}, DispatcherPriority.Background);
			EditProperty property = target.Property;
			Dictionary<DrawingSymbol, object?> priors = new ();
			foreach (DrawingSymbol member in owner.Members) {
				EditProperty? option = OptionOf (member, partKey);
				if (option != null) {
					HeldStyle? held = preview?.Find (heldStyle => ReferenceEquals (heldStyle.Member, member));
					// A previewed member's held prior is the value from before the preview.
					// Reading the drawn value instead would record the preview as the undo value.
					priors[member] = held is null
						? member.DrawnValue (option.Key, owner.GetNow (), owner.Pauses, option.GetBoxed ()) ?? option.GetBoxed ()
						: held.Prior;
				}
			}
			// Members whose prior already maps to the picked key need no change. Members with no
			// option are absent from priors, so they are never kept.
			HashSet<DrawingSymbol> kept = priors
				.Where (prior => part.KeyOf (prior.Value) == key)
				.Select (prior => prior.Key)
				.ToHashSet ();
			if (preview != null) {
				// Only unchanged members are restored. Changed members keep their previewed look
				// until the edit below overwrites it.
				Restore (preview
					.Where (heldStyle => !priors.ContainsKey (heldStyle.Member) || kept.Contains (heldStyle.Member))
					.ToList ());
			}
			if (kept.Count < owner.Members.Count) {
				EditProperty first;
				// The owner's own symbol carries the undoable edit with its true prior. If it is
				// already at the key, a stub property only supplies the value, and its setter does
				// nothing.
				if (!kept.Contains (owner.Symbol)) {
					first = Priored (property, priors.TryGetValue (owner.Symbol, out object? earlier) ? earlier : property.GetBoxed ());
				} else {
					first = new EditProperty<object> (property.Kind, property.Key, property.Name, () => value, _ => { }) { Group = property.Group };
				}
				List<(DrawingSymbol, object?)> others = owner.Members
					.Where (member => !kept.Contains (member))
					.Select (member => (member, StyleComponent (member, partKey)?.GetValue (member)))
					.ToList ();
				owner.ApplyEdit (first, () => first.SetBoxed (value), partKey, true, new StylePick (partKey, kept, priors));
				bool applying = owner.Applying;
				// Applying is raised while the other members are updated. The finally block
				// restores the earlier flag even if an update throws.
				owner.Applying = true;
				try {
					foreach ((DrawingSymbol member, object? original) in others) {
						PickedCap (member, partKey, original);
						RecallStyle (member, partKey, original);
					}
				} finally {
					owner.Applying = applying;
				}
			}
			EndPreviewRun ();
			binding.Shown = key;
			ShowValue (key);
			NewLog.Info ($"STYLE {partKey}={key}{owner.GroupSuffix}");
		}

		internal void Close (NavigationMethod how, bool focus = true)
		{
			EndPreview ();
			popup.IsOpen = false;
			if (focus) {
				button.Focus (how);
			}
		}

		internal void OnPopupClosed (object? sender, EventArgs e)
		{
			// Runs on any close, including closes that do not go through Close, so the preview
			// always ends and the rim is redrawn.
			EndPreview ();
			open = false;
			ShowRim ();
		}

		internal void OnDetached (object? sender, VisualTreeAttachmentEventArgs e)
		{
			popup.IsOpen = false;
		}

		/// <summary>Opens the tile grid below the button, or closes it when open.</summary>
		internal void Toggle (NavigationMethod how)
		{
			if (popup.IsOpen) {
				Close (how, true);
				return;
			}
			if (!owner.Live (binding)) {
				return;
			}
			string? shown = binding.Shown as string;
			List<Button> tiles = new ();
			string? hovered = null;
			string? keyed = null;
			bool picked = false;
			UniformGrid grid = new () { Columns = 3, Background = Brushes.Transparent };
			bool inTiles = false;
			// Shows the hovered key, else the keyboard-focused key, else nothing. It stops after a
			// click so the picked style isn't overwritten by a late preview.
			void previewHovered ()
			{
				if (!picked) {
					Preview (hovered ?? keyed);
				}
			}
			// Moving between tiles stays inside the grid, so a tile's exit handler leaves the
			// preview alone and only leaving the grid clears it.
			grid.PointerEntered += (_, _) => inTiles = true;
			grid.PointerExited += (_, _) => {
				inTiles = false;
				if (hovered == null) {
					return;
				}
				hovered = null;
				previewHovered ();
			};
			for (int i = 0; i < part.Keys.Count; i++) {
				string key = part.Keys[i];
				bool chosen = key == shown;
				(Button tile, Border tileFace) = EdgeFace (new StyleGlyph (key, part.Kind, StyleTileScale) {
					HorizontalAlignment = HorizontalAlignment.Center,
					VerticalAlignment = VerticalAlignment.Center
				}, new CornerRadius (4), new Thickness (0), null);
				tile.Height = 34;
				// Line tiles have no fixed width and stretch to fill their column; other kinds are
				// 34-pixel squares.
				if (part.Kind != StylePartKind.Line) {
					tile.Width = 34;
				}
				ToolTip.SetTip (tile, LineLabel (key));
				tile.Margin = new Thickness (2);
				tile.VerticalAlignment = VerticalAlignment.Stretch;
				tile.HorizontalAlignment = HorizontalAlignment.Stretch;
				tile.HorizontalContentAlignment = HorizontalAlignment.Stretch;
				tileFace.BorderBrush = chosen ? Rim : Brushes.Transparent;
				void hover (bool on)
				{
					tileFace.Background = on ? EdgeHover : Brushes.Transparent;
				}
				tile.GotFocus += (_, e) => {
					// Only Tab or arrow focus previews and shows the key rim. Pointer focus leaves
					// that to the hover handlers.
					bool byKeyboard = e.NavigationMethod is NavigationMethod.Tab or NavigationMethod.Directional;
					tileFace.BorderBrush = chosen ? Rim : byKeyboard ? EdgeKeyRim : Brushes.Transparent;
					if (!byKeyboard) {
						return;
					}
					hover (true);
					keyed = key;
					previewHovered ();
				};
				tile.LostFocus += (_, _) => {
					tileFace.BorderBrush = chosen ? Rim : Brushes.Transparent;
					if (!tile.IsPointerOver) {
						hover (false);
					}
					if (keyed == key) {
						keyed = null;
					}
					previewHovered ();
				};
				tile.PointerEntered += (_, _) => {
					hover (true);
					hovered = key;
					previewHovered ();
				};
				tile.PointerExited += (_, _) => {
					// The hover highlight stays on a tile that still holds keyboard focus.
					if (!tile.IsFocused || keyed != key) {
						hover (false);
					}
					if (hovered != key || inTiles) {
						return;
					}
					hovered = null;
					previewHovered ();
				};
				AutomationProperties.SetName (tile, LineLabel (key));
				bool byKeys = false;
				// Both tunnel handlers also see handled events, so the Click handler knows whether
				// Enter/Space or the pointer fired it. It then refocuses the button with the
				// matching method.
				tile.AddHandler (InputElement.PointerPressedEvent, (_, _) => byKeys = false, RoutingStrategies.Tunnel, true);
				tile.AddHandler (InputElement.KeyDownEvent, (_, e) => {
					if (e.Key is Key.Enter or Key.Space) {
						byKeys = true;
					}
				}, RoutingStrategies.Tunnel, true);
				tile.Click += (_, _) => {
					NavigationMethod method = byKeys ? NavigationMethod.Tab : NavigationMethod.Pointer;
					picked = true;
					// The held styles are taken before Close runs EndPreview, and their priors
					// reach Pick.
					List<HeldStyle> held = TakeHeld ();
					Close (method, true);
					Pick (key, method, held);
				};
				int index = i;
				tile.AddHandler (InputElement.KeyDownEvent, (_, e) => {
					// Steps follow the 3-column grid. From index 4, Up gives 1; from index 1, Up
					// gives -2, which is out of range, so focus stays but the key is still
					// handled.
					int step = e.Key switch {
						Key.Right => 1,
						Key.Left => -1,
						Key.Down => 3,
						Key.Up => -3,
						_ => 0
					};
					if (step != 0) {
						int next = index + step;
						if (next >= 0 && next < tiles.Count) {
							tiles[next].Focus (NavigationMethod.Directional);
						}
						e.Handled = true;
						return;
					}
					if (e.Key == Key.Escape) {
						Close (NavigationMethod.Tab, true);
						e.Handled = true;
						return;
					}
					if (e.Key == Key.Tab) {
						Close (NavigationMethod.Tab, true);
						KeyModifiers modifiers = e.KeyModifiers;
						// After closing, the Tab is raised again on the button with its modifiers,
						// so the press carries on from the button.
						Dispatcher.UIThread.Post (() => button.RaiseEvent (new KeyEventArgs {
							RoutedEvent = InputElement.KeyDownEvent,
							Key = Key.Tab,
							KeyModifiers = modifiers,
							Source = button
						}));
						e.Handled = true;
					}
				}, RoutingStrategies.Tunnel);
				grid.Children.Add (tile);
				tiles.Add (tile);
			}
			StackPanel content = new ();
			content.Children.Add (grid);
			Control host = frame.Parent?.Parent as Control ?? frame;
			// A host that has not been measured yet reports zero width, so 268 stands in for
			// sizing.
			double hostWidth = host.Bounds.Width > 0 ? host.Bounds.Width : 268;
			double width = part.Kind == StylePartKind.Line
				? StylePickerWidth (hostWidth)
				: Math.Min (StyleCapPickerWidth, hostWidth);
			Point? anchor = button.TranslatePoint (new Point (button.Bounds.Width / 2, 0), host);
			double center = anchor?.X ?? width / 2;
			// The offset is measured from a popup centred on the button. With center 200, width
			// 240 and a StylePickerLeft of 28, the offset is 28 − 80 = −52.
			popup.HorizontalOffset = StylePickerLeft (center, width, hostWidth) - (center - width / 2);
			popup.Child = new Border {
				Width = width,
				Padding = new Thickness (2),
				Background = EdgePopup,
				BorderBrush = EdgePopupRim,
				BorderThickness = new Thickness (1),
				CornerRadius = new CornerRadius (6),
				BoxShadow = new BoxShadows (new BoxShadow {
					OffsetY = 6,
					Blur = 18,
					Color = Color.FromArgb (128, 0, 0, 0)
				}),
				Child = content
			};
			open = true;
			ShowRim ();
			popup.IsOpen = true;
			// An unknown or missing shown key falls back to the first tile, since IndexOf's -1 is
			// raised to 0.
			int at = shown == null ? 0 : Math.Max (0, part.Keys.ToList ().IndexOf (shown));
			// Focus is posted so the popup's tiles are attached first. Keyboard opening focuses
			// directionally, which previews the current key; pointer opening does not.
			Dispatcher.UIThread.Post (() => {
				if (popup.IsOpen && at < tiles.Count) {
					tiles[at].Focus (how == NavigationMethod.Pointer ? how : NavigationMethod.Directional);
				}
			});
		}

		internal void OnButtonClick (object? sender, RoutedEventArgs e)
		{
			// Clicks bubbling from the button's children are ignored.
			if (e.Source == button) {
				Toggle (NavigationMethod.Pointer);
			}
		}

		internal void OnButtonKeyDown (object? sender, KeyEventArgs e)
		{
			if (e.Source != button) {
				return;
			}
			if (e.Key is Key.Enter or Key.Space) {
				Toggle (NavigationMethod.Tab);
				e.Handled = true;
			}
		}
	}

	sealed class ChromaToggle {
		public Border face = null!;
		public TextBlock text = null!;
		public Border box = null!;
		public SidebarBuilder builder = null!;
		public Binding binding = null!;

		internal Control Template (Button button, INameScope scope)
		{
			// Returns the prebuilt face; the button and name scope are not used.
			return face;
		}

		internal void OnPointerEntered (object? sender, PointerEventArgs e)
		{
			face.Background = IconHover;
		}

		internal void OnPointerExited (object? sender, PointerEventArgs e)
		{
			face.Background = Brushes.Transparent;
		}

		internal void Show (object? on)
		{
			// Only a boxed true counts as on; null or any other value shows the off colour.
			text.Foreground = box.BorderBrush = on is true ? Rim : ChromaOff;
		}

		internal void OnClick (object? sender, RoutedEventArgs e)
		{
			// Sends the inverse of the shown bool and redraws only when Commit reports success.
			if (builder.Commit (binding, !(bool) binding.Shown!, true, null)) {
				Show (binding.Shown);
			}
		}
	}

	sealed class SliderFormat {
		public bool degrees;
		public int decimals;
		public SidebarBuilder builder = null!;
		public float? design;

		internal string Format (float value)
		{
			if (!degrees) {
				return LineNumberText (value, decimals);
			}
			return value.ToString ("0", CultureInfo.InvariantCulture);
		}

		internal string Label (float value)
		{
			if (!degrees) {
				return Format (value);
			}
			return Format (value) + "°";
		}

		internal float Snap (float value)
		{
			if (!degrees) {
				return value;
			}
			// MathF.Round rounds halves to even, so 44.5 snaps to 44.
			return MathF.Round (value);
		}
	}

	sealed partial class SizeSlider {
		public float min;
		public float max;
		public bool putting;
		public Slider slider = null!;
		public TextBlock shown = null!;
		public Binding binding = null!;
		public SliderFormat format = null!;

		internal object Clamp (object? value)
		{
			// Returns a boxed float inside [min, max] whatever form the input had.
			return Math.Clamp (AsSize (value), min, max);
		}

		internal void Put (float value)
		{
			// Putting is true only during the slider assignment, so handlers raised by it can tell
			// the change came from code. The finally block resets the flag even on failure.
			putting = true;
			try {
				slider.Value = value;
			} finally {
				putting = false;
			}
			shown.Text = format.Label (value);
		}

		internal void OnShown (object? value)
		{
			// Expects a boxed float.
			Put ((float) value!);
		}
	}
}
