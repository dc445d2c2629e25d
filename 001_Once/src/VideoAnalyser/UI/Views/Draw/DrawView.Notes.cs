/*
 * Builds the notes popup for the draw view in code and handles a few view events: toolbar wheel
 * scrolling, autosave ticks and playlist drag-over. The popup is filled only when `notesControl`
 * exists and the DataContext is a `DrawViewModel`. Its checkboxes and toggle bind two-way to
 * view-model properties, and the toggle also recolours the notes icon. The font-size slider writes
 * to `NoteStrip` only after a half-second timer fires while the pointer is off the slider, so a
 * drag previews sizes without saving each step.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Controls.Converters;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Markup.Xaml.Templates;
using ReactiveUI.Avalonia;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.Hud;

namespace Once.VideoAnalyser.UI.Views.Draw
{
	public partial class DrawView : UserControl
	{
		private void CreateNotesControl()
		{
			// Nothing is built when the icon control is missing or the DataContext is not a
			// `DrawViewModel`; only the default icon source is set in the first case.
			if (notesControl is not null)
			{
				if (notesControl.Source == null)
				{
					notesControl.Source = @"NoteIcon|OnceColor-GreyLight";
				}
				if (DataContext is not null && DataContext is DrawViewModel vm)
				{
					// The icon starts green when remarks are enabled and grey-light otherwise; the
					// subscription further down keeps it in step with the toggle afterwards.
					notesControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(vm.IsActionVideoRemarkEnabled ? "OnceColor-Green" : "OnceColor-GreyLight");

					notesPopup.Styles.Add(new Style(x => x.OfType<TemplatedControl>())
					{
						Setters = { new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent) }
					});

					Border brd = new Border
					{
						Background = GreyDarkColor,
						BorderThickness = new Thickness(1.0),
						BorderBrush = GreyDarkColor,
						CornerRadius = new CornerRadius(5)
					};

					// Eight rows: rows 0 to 5 hold the checkbox and toggle rows, row 6 the
					// font-size slider, and row 7 the speed block.
					Grid contentGrid = new Grid
					{
						RowDefinitions = new RowDefinitions("*,*,*,*,Auto,*,Auto,Auto"),
						Margin = new Thickness(12, 8, 12, 12),
						MinWidth = 184,
						Background = Brushes.Transparent
					};

					brd.Child = contentGrid;

					notesPopup.Child = brd;

					Grid row0Grid = new Grid
					{
						ColumnDefinitions = new ColumnDefinitions("Auto, *"),
						[Grid.RowProperty] = 0,
						Height = 26,
					};

					row0Grid.Children.Add(new CheckboxControl { Height = 15, Width = 15, [Grid.ColumnProperty] = 0, [!CheckboxControl.IsCheckedProperty] = new Avalonia.Data.Binding("IncludeActionVideoNote") { Source = vm, Mode = Avalonia.Data.BindingMode.TwoWay } });
					TextBlock row0Title = SidebarBuilder.RowLabel(Labels.GetLabel("ExportTypeDialog_IncludeNotes"));
					row0Title.Margin = new Thickness(8, 0, 0, 0);
					Grid.SetColumn(row0Title, 1);
					row0Grid.Children.Add(row0Title);
					contentGrid.Children.Add(row0Grid);

					Grid row1Grid = new Grid
					{
						ColumnDefinitions = new ColumnDefinitions("Auto, *"),
						[Grid.RowProperty] = 1,
						Height = 26,
						Margin = new Thickness(0, 3, 0, 0),
					};

					row1Grid.Children.Add(new CheckboxControl { [Grid.ColumnProperty] = 0, Height = 15, Width = 15, [!CheckboxControl.IsCheckedProperty] = new Avalonia.Data.Binding("IncludeActionVideoCategoryName") { Source = vm, Mode = Avalonia.Data.BindingMode.TwoWay } });
					TextBlock row1Title = SidebarBuilder.RowLabel(Labels.GetLabel("ExportTypeDialog_IncludeCategoryNames"));
					row1Title.Margin = new Thickness(8, 0, 0, 0);
					Grid.SetColumn(row1Title, 1);
					row1Grid.Children.Add(row1Title);
					contentGrid.Children.Add(row1Grid);

					Grid row2Grid = new Grid
					{
						ColumnDefinitions = new ColumnDefinitions("Auto, *"),
						[Grid.RowProperty] = 2,
						Height = 26,
						Margin = new Thickness(0, 3, 0, 0),
					};

					row2Grid.Children.Add(new CheckboxControl { [Grid.ColumnProperty] = 0, Height = 15, Width = 15, [!CheckboxControl.IsCheckedProperty] = new Avalonia.Data.Binding("IncludeActionVideoActionName") { Source = vm, Mode = Avalonia.Data.BindingMode.TwoWay } });
					TextBlock row2Title = SidebarBuilder.RowLabel(Labels.GetLabel("ExportTypeDialog_IncludeActionNames"));
					row2Title.Margin = new Thickness(8, 0, 0, 0);
					Grid.SetColumn(row2Title, 1);
					row2Grid.Children.Add(row2Title);
					contentGrid.Children.Add(row2Grid);

					Grid row3Grid = new Grid
					{
						ColumnDefinitions = new ColumnDefinitions("Auto, *"),
						[Grid.RowProperty] = 3,
						Height = 26,
						Margin = new Thickness(0, 3, 0, 0),
					};

					row3Grid.Children.Add(new CheckboxControl { [Grid.ColumnProperty] = 0, Height = 15, Width = 15, [!CheckboxControl.IsCheckedProperty] = new Avalonia.Data.Binding("IncludeActionVideoActionNumber") { Source = vm, Mode = Avalonia.Data.BindingMode.TwoWay } });
					TextBlock row3Title = SidebarBuilder.RowLabel(Labels.GetLabel("ExportTypeDialog_IncludeActionNumbers"));
					row3Title.Margin = new Thickness(8, 0, 0, 0);
					Grid.SetColumn(row3Title, 1);
					row3Grid.Children.Add(row3Title);
					contentGrid.Children.Add(row3Grid);

					Grid row4Grid = new Grid
					{
						ColumnDefinitions = new ColumnDefinitions("Auto, *"),
						[Grid.RowProperty] = 4,
						Height = 26,
						Margin = new Thickness(0, 3, 0, 0),
					};

					row4Grid.Children.Add(new CheckboxControl { [Grid.ColumnProperty] = 0, Height = 15, Width = 15, [!CheckboxControl.IsCheckedProperty] = new Avalonia.Data.Binding("IncludeLabels") { Source = vm, Mode = Avalonia.Data.BindingMode.TwoWay } });
					TextBlock row4Title = SidebarBuilder.RowLabel(Labels.GetLabel("ExportTypeDialog_IncludeExtraLabels"));
					row4Title.Margin = new Thickness(8, 0, 0, 0);
					Grid.SetColumn(row4Title, 1);
					row4Grid.Children.Add(row4Title);
					contentGrid.Children.Add(row4Grid);

					Grid row5Grid = new Grid { [Grid.RowProperty] = 5, ColumnDefinitions = new ColumnDefinitions("Auto, *"), Height = 26, Margin = new Thickness(0, 3, 0, 0) };
					TextBlock row5Title = SidebarBuilder.RowLabel(Labels.GetLabel("DrawView_NotesOverlay_ShowNotes_Title"));
					row5Title.Margin = new Thickness(8, 0, 0, 0);
					Grid.SetColumn(row5Title, 1);
					row5Grid.Children.Add(row5Title);
					ToggleSwitch showOverlayToggleSwitch = new ToggleSwitch
					{
						Margin = new Thickness(0),
						Width = 40,
						OnContent = string.Empty,
						OffContent = string.Empty,
						FontSize = 12,
						Foreground = GreyLightColor,
						HorizontalAlignment = HorizontalAlignment.Left,
						[Grid.ColumnProperty] = 0,
					};
					// The switch has empty on/off content, so both content margins are shrunk to 3
					// to keep the switch compact.
					showOverlayToggleSwitch.Resources["ToggleSwitchPreContentMargin"] = showOverlayToggleSwitch.Resources["ToggleSwitchPostContentMargin"] = new GridLength(3);
					showOverlayToggleSwitch.Bind(
						ToggleSwitch.IsCheckedProperty,
						new Avalonia.Data.Binding("IsActionVideoRemarkEnabled") { Mode = Avalonia.Data.BindingMode.TwoWay, Source = vm });
					row5Grid.Children.Add(showOverlayToggleSwitch);
					// Avalonia's property observable emits the current value on subscribe and then
					// on every change, so the icon colour follows the switch whether the user
					// flips it or the view model changes it.
					_ = showOverlayToggleSwitch.GetObservable(ToggleSwitch.IsCheckedProperty).Subscribe(ac => notesControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(ac == true ? "OnceColor-Green" : "OnceColor-GreyLight"));

					contentGrid.Children.Add(row5Grid);

					Grid fontSizeGrid = new Grid
					{
						[Grid.RowProperty] = 6,
						ColumnDefinitions = new ColumnDefinitions("*,6," + 52.ToString(System.Globalization.CultureInfo.InvariantCulture)),
						Height = 26,
						Margin = new Thickness(0, 3, 0, 0),
					};

					// Snapping to ticks of 1 keeps the value a whole percentage from 50 to 300.
					Slider fontSizeSlider = new Slider
					{
						Minimum = 50,
						Maximum = 300,
						SmallChange = 1,
						LargeChange = 10,
						TickFrequency = 1,
						IsSnapToTickEnabled = true,
						MinWidth = 64,
						Margin = new Thickness(3, 0, 3, 0),
						VerticalAlignment = VerticalAlignment.Center,
						[Grid.ColumnProperty] = 0
					};

					SidebarBuilder.ThinSlider(fontSizeSlider);

					TextBlock fontSizeShown = new TextBlock { Foreground = Brushes.Gainsboro, FontSize = 12, Cursor = new Cursor(StandardCursorType.Ibeam) };

					bool puttingFontSize = false;
					// Rounds before formatting, so a value of 124.6 shows as "125 %".
					void writeSizeBack(double size) => fontSizeShown.Text = (int)Math.Round(size) + " %";
					writeSizeBack(NoteStrip.SizeSetting());

					// Declared first and assigned after, because the tick handler below refers to
					// the timer itself.
					DispatcherTimer fontSizeWrite = null;

					fontSizeWrite = new DispatcherTimer(TimeSpan.FromSeconds(0.5), Avalonia.Threading.DispatcherPriority.Background, delegate
					{
						// While the pointer is still over the slider the timer keeps running and
						// retries every half second, so the size is committed only once the
						// pointer has left.
						if ((bool)fontSizeSlider.GetValue(Slider.IsPointerOverProperty)) return;

						fontSizeWrite.Stop();
						// The flag makes the slider's change handler ignore value changes while
						// the setting is being written back.
						puttingFontSize = true;
						int iv = (int)fontSizeSlider.Value;
						var cv = NoteStrip.SizeSetting();
						// Writes the setting and notifies the canvas only when the whole-number
						// value differs from the stored one; for example 120 against a stored 120
						// changes nothing.
						if (iv != cv)
						{
							NoteStrip.SizeSetting(iv);
							canvasControl?.NoteSizeChanged(iv);
						}
						writeSizeBack(iv);
						puttingFontSize = false;
					});

					// This DispatcherTimer constructor starts the timer at once, so it is stopped
					// here until the slider actually changes.
					fontSizeWrite.Stop();

					fontSizeSlider.PropertyChanged += delegate (object sender, AvaloniaPropertyChangedEventArgs e)
					{
						if (puttingFontSize || e.Property != Slider.ValueProperty) return;

						// Restarting on each change makes the write wait until half a second after
						// the latest movement.
						fontSizeWrite.Start();

						// Only pointer-driven changes preview the size on the video; edits typed into
						// the readout skip this.
						if ((bool)fontSizeSlider.GetValue(Slider.IsPointerOverProperty))
						{
							NoteStrip.ShowSize((int)Math.Round(fontSizeSlider.Value));
						}

						// Updates the readout on every change, including ones that are not yet
						// committed.
						writeSizeBack(((Slider)sender!).Value);
					};

					DetachedFromVisualTree += delegate
					{
						// Stops the timer so no pending tick writes a size after the view has left
						// the visual tree.
						fontSizeWrite.Stop();
					};

					// The readout commits typed values to the slider, and the change then goes
					// through the same debounce as a drag.
					var fontSizeSliderValue = SidebarBuilder.TypedReadout(fontSizeShown, () =>
						fontSizeSlider.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
						v => fontSizeSlider.Value = v,
						minWidth: 52);

					fontSizeSliderValue.VerticalAlignment = VerticalAlignment.Center;

					// Fixes the readout's text boxes at 24 pixels high so they fit within the
					// 26-pixel row.
					foreach (var tb in fontSizeSliderValue.Children.OfType<TextBox>())
					{ tb.MaxHeight = tb.MinHeight = 24; tb.Padding = new Thickness(6, 2, 6, 2); tb.VerticalContentAlignment = VerticalAlignment.Center; }
					Grid.SetColumn(fontSizeSliderValue, 2);

					fontSizeGrid.Children.Add(fontSizeSlider);
					fontSizeGrid.Children.Add(fontSizeSliderValue);

					contentGrid.Children.Add(fontSizeGrid);

					StackPanel speedBlock = new StackPanel { [Grid.RowProperty] = 7 };
					speedBlock.Children.Add(new Border { Height = 1, Background = SidebarBuilder.FaceBorder,
						Margin = new Thickness(0, 6, 0, 0) });
					speedBlock.Children.Add(new TextBlock { Text = Labels.GetLabel("DrawSidebar_TimeSegment"),
						FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White,
						Margin = new Thickness(0, 6, 0, 0) });
					// Each speed row comes from a fresh `NoteSizeSettings` that is given the
					// shared speed block and binds its checkbox to the named view-model property.
					Grid SpeedSettingRow(string property, string labelKey) => new NoteSizeSettings { speedBlock = speedBlock }.AddCheckboxRow(property, labelKey, vm);
					var row = SpeedSettingRow("ShowSpeed", "ExportTypeDialog_IncludeSpeed");
					Grid showValueRow = SpeedSettingRow("ShowSpeedValue", "ExportTypeDialog_IncludeSpeedValue");
					Grid showColorRow = SpeedSettingRow("ShowSpeedColor", "ExportTypeDialog_IncludeSpeedColor");

					((CheckboxControl)row.Children[0]).GetObservable(CheckboxControl.IsCheckedProperty).Subscribe((v) =>
						{
							 showValueRow.IsEnabled = showColorRow.IsEnabled = v;
						});

					contentGrid.Children.Add(speedBlock);
				}
			}
		}

		private void SetupStyles()
		{
			Styles.Add(new StyleInclude(new Uri("avares://AlraLia")) { Source = new Uri("avares://AlraLia/Resources/Views/DrawViewStyles.axaml") });
		}

		private void ToolbarScrolViewer_PointerWheelChanged(object sender, Avalonia.Input.PointerWheelEventArgs e)
		{
			// Marked handled before the null check, so the wheel event never bubbles further even
			// when there is no scroll viewer.
			e.Handled = true;

			if (toolbarScrolViewer != null)
			{
				// Maps vertical wheel motion to horizontal toolbar scrolling: wheel up moves one
				// line left, wheel down one line right, and a zero delta does nothing.
				if(e.Delta.Y > 0)
				{
					toolbarScrolViewer.LineLeft();
				}
				else if (e.Delta.Y < 0)
				{
					toolbarScrolViewer.LineRight();
				}
			}
		}

		private void AutosaveTimer_Tick(object sender, EventArgs e)
		{
			if (this.DataContext is DrawViewModel drw)
			{
				// Saves only while the DataContext is a `DrawViewModel`; otherwise the tick is
				// ignored.
				drw.SaveChanges();
			}
		}

		private void ClearDropIndicator()
		{
			// Hides the indicator and drops the reference, so a second call does nothing.
			if (currentDropIndicator != null)
			{
				currentDropIndicator.IsVisible = false;
				currentDropIndicator = null;
			}
		}

		private void DragEnter(object? sender, Avalonia.Input.DragEventArgs e)
		{
		}

		private void DragOverPlaylist(object? sender, Avalonia.Input.DragEventArgs e)
		{
			// A drag that carries files is offered as a copy.
			if (e.DataTransfer.TryGetFiles() != null)
			{
				e.DragEffects = Avalonia.Input.DragDropEffects.Copy;
			}
			else
			{
				// Without files, the effects already set are reduced to the Link flag alone, which
				// leaves None if linking was not allowed.
				e.DragEffects &= Avalonia.Input.DragDropEffects.Link;
			}
		}
	}
}
