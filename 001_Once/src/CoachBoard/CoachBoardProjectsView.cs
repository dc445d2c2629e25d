/*
 * Builds, entirely in code, an Avalonia view that lists coach board trainings: a button bar, a
 * search box, and a list whose rows are generated per training, with a modal panel stacked over
 * the list. InitializeControl builds the control tree first, then sets a
 * CoachBoardProjectsViewModel as DataContext, and only then hands that view model the modal panel.
 * Buttons, search text, selection and the list source bind to that view model, while controls
 * inside each row bind to the row's CoachBoardProjectViewModel. Each row's context menu is filled
 * on its first opening and styled with templates built here. Rename mode shows a text box that
 * takes focus through a shared property-change handler.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Once.CoachBoard.UI.Common;
using Once.VideoAnalyser;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Xml.Serialization;

namespace Once.CoachBoard
{
	/// <summary>
	/// Keeps no data of its own beyond the list and modal panel; trainings, search text and
	/// commands all live on the view model set as DataContext.
	/// </summary>
	public class CoachBoardProjectsView : UserControl
	{
		/// <summary>
		/// Configured once in BuildUI; its rows come from the ItemsSource binding, not from code
		/// here.
		/// </summary>
		private ListBox lstBoxTrainingsView;
		/// <summary>
		/// Created in BuildUI and passed to the view model through GetModalContainer. It shares the
		/// list's grid row, so whatever the view model puts in it covers the list.
		/// </summary>
		private Panel modalContainer;

		/// <summary>
		/// Zero outer margin; the logger, window, grid and flag go unchanged to the view model.
		/// </summary>
		public CoachBoardProjectsView(Action<string> log, Window _CB_window = null, Grid _CB_grid = null, bool isCoachBoardRunFromDrawView = false)
		{
			InitializeControl(new Thickness(0d, 0, 0d, 0d), log, _CB_window, _CB_grid, isCoachBoardRunFromDrawView);
		}

		/// <summary>
		/// Parameterless form: applies a 40 by 10 margin, passes a null logger and leaves the other
		/// view model arguments at their defaults.
		/// </summary>
		public CoachBoardProjectsView()
		{
			InitializeControl(new Thickness(40d, 10d, 40d, 10d), null);
		}

		/// <summary>
		/// Order matters here. BuildUI must run first so modalContainer exists when it is handed
		/// over. The view model must already be the DataContext, because GetModalContainer is
		/// reached through DataContext.
		/// </summary>
		public void InitializeControl(Thickness thickness, Action<string> log, Window _CB_window = null, Grid _CB_grid = null, bool isCoachBoardRunFromDrawView = false)
		{
			BuildUI();

			DataContext = new CoachBoardProjectsViewModel(log, _CB_window, _CB_grid, isCoachBoardRunFromDrawView);

			Margin = thickness;
			(DataContext as CoachBoardProjectsViewModel)?.GetModalContainer(modalContainer);
			// The view subscribes to the same handler used by the rename text boxes. Since the
			// sender here is not a TextBox, the handler does nothing for changes on the view
			// itself.
			PropertyChanged += T_PropertyChanged;
		}

		private void BuildUI()
		{
			Name = "userControl";
			Focusable = true;
			// A transparent brush, unlike a null background, makes empty areas of the control
			// hit-testable for pointer input.
			Background = Brushes.Transparent;

			// --- Load Trainings View Styles ---
			Styles.Add(new StyleInclude(new Uri("avares://AlraLia"))
			{
				Source = new Uri("/Resources/Views/TrainingsViewStyles.axaml", UriKind.Relative)
			});

			// --- Root Grid ---
			var root = new Grid
			{
				Background = Application.Current?.FindResource("OnceColor-GreyDark") as IBrush
			};
			root.RowDefinitions.Add(new RowDefinition(GridLength.Auto)); // ButtonBar
			root.RowDefinitions.Add(new RowDefinition(GridLength.Auto)); // SearchBar
			// The star row takes whatever height the two Auto rows leave. For example, a 600-pixel
			// view with a 60-pixel button bar and the 49-pixel search bar leaves 491 for the list.
			root.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star)); // List + modal

			// --- Button bar (row 0) ---
			root.Children.Add(BuildButtonBar(row: 0));

			// --- Search bar (row 1) ---
			root.Children.Add(BuildSearchBar(row: 1));

			// --- Projects list (row 2) ---
			lstBoxTrainingsView = new ListBox
			{
				Name = "lstBoxTrainingsView",
				BorderBrush = null,
				BorderThickness = new Thickness(0),
				HorizontalAlignment = HorizontalAlignment.Stretch,
				Margin = new Thickness(5, 0, 0, 0),
				Background = Brushes.Transparent
			};
			// Placed in the star row, so the list fills the remaining height and scrolls
			// vertically inside it.
			Grid.SetRow(lstBoxTrainingsView, 2);
			// With horizontal scrolling disabled, rows are measured to the list's width. The star
			// columns in each row then split the visible width, and long names trim instead of
			// scrolling sideways.
			ScrollViewer.SetHorizontalScrollBarVisibility(lstBoxTrainingsView, ScrollBarVisibility.Disabled);
			// Keeps the vertical scrollbar permanently shown instead of letting it hide when idle.
			ScrollViewer.SetAllowAutoHide(lstBoxTrainingsView, false);

			// Both bindings resolve against the view model that InitializeControl assigns after
			// BuildUI returns; until then they have no source.
			lstBoxTrainingsView.Bind(ItemsControl.ItemsSourceProperty, new Binding("FilteredAndOrderedTrainingList"));
			// ListBox.SelectedItem binds two-way by default, so the user's selection is written
			// back to SelectedTraining.
			lstBoxTrainingsView.Bind(ListBox.SelectedItemProperty, new Binding("SelectedTraining"));

			// The template ignores both the item and the scope; every realized row gets a fresh
			// tree from BuildListItem. Unsourced bindings in that tree resolve against the row's
			// CoachBoardProjectViewModel.
			lstBoxTrainingsView.ItemTemplate = new FuncDataTemplate<CoachBoardProjectViewModel>((vm, scope) => BuildListItem());

			root.Children.Add(lstBoxTrainingsView);

			// --- Modal container (row 2, same as list) ---
			modalContainer = new Panel { Name = "ModalContainer" };
			Grid.SetRow(modalContainer, 2);
			// Added after the list in the same cell, so at equal z-index it draws above the list
			// and can cover it.
			root.Children.Add(modalContainer);

			// --- Set content ---
			Content = root;
		}

		/// <summary>
		/// Static because it needs no view state: the buttons reach the view model only through the
		/// inherited DataContext. New and Import sit in the two left Auto columns. Star column 2
		/// pushes Delete and Open to the right edge.
		/// </summary>
		private static Grid BuildButtonBar(int row)
		{
			var grid = new Grid { Margin = new Thickness(20d, 10d, 0, 10d) };
			Grid.SetRow(grid, row);
			grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
			grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
			grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
			grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto)); // Delete
			grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto)); // Open

			// New Training
			var newTrainingButton = new Button
			{
				Classes = { "Once-OpenTrainingsButton" },
				Content = Labels.GetLabel("Training_TrainingsView_NewTrainingTitle"),
				BorderThickness = new Thickness(0d),
				MinHeight = 40d,
				VerticalAlignment = VerticalAlignment.Center,
				HorizontalAlignment = HorizontalAlignment.Left
			};
			newTrainingButton.Bind(Button.CommandProperty, new Binding("ShowNewTrainingDialogCommand"));
			Grid.SetColumn(newTrainingButton, 0);
			grid.Children.Add(newTrainingButton);

			// Import from XML
			var importButton = new Button
			{
				Classes = { "Once-ImportTrainingsButton" },
				Content = Labels.GetLabel("Training_TrainingsView_Import"),
				BorderThickness = new Thickness(0d),
				MinHeight = 40d,
				VerticalAlignment = VerticalAlignment.Center,
				HorizontalAlignment = HorizontalAlignment.Left,
				Margin = new Thickness(10d, 0, 0, 0)
			};
			importButton.Bind(Button.CommandProperty, new Binding("ImportTrainingCommand"));
			Grid.SetColumn(importButton, 1);
			grid.Children.Add(importButton);

			// Delete
			var deleteButton = new Button
			{
				Classes = { "Once-DeleteTrainingsButton" },
				Content = Labels.GetLabel("AnalysisList_Menu_DeleteAnalysis"),
				BorderThickness = new Thickness(0d),
				MinHeight = 40d,
				HorizontalAlignment = HorizontalAlignment.Right,
				Margin = new Thickness(0, 0, 10d, 0)
			};
			// Passes no parameter, so the view model alone determines which trainings this
			// removes.
			deleteButton.Bind(Button.CommandProperty, new Binding("DeleteMultipleTrainingsCommand"));
			Grid.SetColumn(deleteButton, 3);
			grid.Children.Add(deleteButton);

			// Open
			var stackOpenButtons = new Button
			{
				Classes = { "Once-OpenTrainingsButton" },
				Content = Labels.GetLabel("ProjectsWindow_Button_Open"),
				BorderThickness = new Thickness(0d),
				MinHeight = 40d,
				VerticalAlignment = VerticalAlignment.Center,
				HorizontalAlignment = HorizontalAlignment.Left,
				Margin = new Thickness(0, 0, 10d, 0)
			};
			stackOpenButtons.Bind(Button.CommandProperty, new Binding("OpenTrainingCommand"));
			// An empty Binding passes the inherited DataContext itself, the list view model, as
			// the command parameter.
			stackOpenButtons.Bind(Button.CommandParameterProperty, new Binding());
			Grid.SetColumn(stackOpenButtons, 4);
			grid.Children.Add(stackOpenButtons);

			return grid;
		}

		/// <summary>
		/// Two rows: a 1-pixel divider and a 48-pixel search row. Inside the search row, a 48-pixel
		/// icon cell sits left of a star-sized text box that takes the remaining width.
		/// </summary>
		private Grid BuildSearchBar(int row)
		{
			var grid = new Grid { IsVisible = true };
			Grid.SetRow(grid, row);

			grid.RowDefinitions.Add(new RowDefinition(new GridLength(1d)));
			grid.RowDefinitions.Add(new RowDefinition(new GridLength(48d)));

			var divider = new Grid
			{
				Background = Application.Current?.FindResource("OnceColor-Grey") as IBrush
			};
			Grid.SetRow(divider, 0);
			grid.Children.Add(divider);

			var searchRow = new Grid();
			Grid.SetRow(searchRow, 1);
			searchRow.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1d, GridUnitType.Star)));

			var searchContent = new Grid();
			searchContent.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(48d)));
			searchContent.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1d, GridUnitType.Star)));

			// --- Icon cell ---
			var iconCell = new Grid();
			Grid.SetColumn(iconCell, 0);

			iconCell.Children.Add(new Border
			{
				CornerRadius = new CornerRadius(5d, 0d, 0d, 5d),
				BorderBrush = Brushes.Transparent,
				BorderThickness = new Thickness(0d)
			});

			iconCell.Children.Add(new ImageControl
			{
				Width = 16d,
				HorizontalAlignment = HorizontalAlignment.Center,
				Source = (string)Application.Current?.FindResource("icon-search-white") ?? string.Empty
			});

			searchContent.Children.Add(iconCell);

			// --- Search textbox ---
			var searchBox = new TextBox
			{
				Classes = { "Once-SearchTextBox" },
				PlaceholderText = Labels.GetLabel("Training_TrainingsView_SearchTrainings"),
				FontSize = 16
			};
			// TextBox.Text binds two-way by default, so each edit writes the typed text to
			// SearchText on the view model.
			searchBox.Bind(TextBox.TextProperty, new Binding("SearchText"));
			Grid.SetColumn(searchBox, 1);

			searchContent.Children.Add(searchBox);
			searchRow.Children.Add(searchContent);
			grid.Children.Add(searchRow);

			return grid;
		}

		/// <summary>
		/// Builds one row. From the outside in, it nests a CheckboxControl bound to the row's
		/// IsChecked, a clickable container that opens the row in the tactical board, and a two-row
		/// grid carrying the context menu. vm is read when the row is realized and supplies the
		/// commands for bindings that name it as Source. If DataContext is not that type, vm is
		/// null and the key bindings get no command.
		/// </summary>
		private Control BuildListItem()
		{
			CoachBoardProjectsViewModel vm = DataContext as CoachBoardProjectsViewModel;

			// ------------------- CheckboxControl -------------------
			var checkboxControl = new CheckboxControl();
			checkboxControl.Bind(CheckboxControl.IsCheckedProperty, new Binding("IsChecked"));
			checkboxControl.Cursor = new Cursor(StandardCursorType.Hand);
			var clickableContainerControl = new ClickableContainerControl();
			// Source = vm takes the command from the list view model. The empty binding below
			// supplies the row view model as its parameter.
			clickableContainerControl.Bind(ClickableContainerControl.CommandProperty, new Binding("ShowTacticalBoardViewCommand") { Source = vm });
			clickableContainerControl.Bind(ClickableContainerControl.CommandParameterProperty, new Binding());
			// Highlights checked rows: true gives a dark solid brush and false gives transparent,
			// so unchecked rows show the list background.
			clickableContainerControl.Bind(ClickableContainerControl.BackgroundProperty, new Binding("IsChecked")
			{
				Converter = new FuncValueConverter<bool, IBrush>(isChecked =>
					isChecked
						? new SolidColorBrush(Color.Parse("#232425"))
						: Brushes.Transparent
				)
			});

			var border_main = new Grid
			{
				HorizontalAlignment = HorizontalAlignment.Stretch,
				Background = Brushes.Transparent,
				ClipToBounds = true
			};

			// Define rows
			border_main.RowDefinitions.Add(new RowDefinition(new GridLength(1, GridUnitType.Pixel)));
			// Row 0 is a 1-pixel strip for the extended menu; row 1 sizes to the 40-pixel main
			// row.
			border_main.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

			// Each row gets its own ContextMenu. It starts empty and is filled by
			// CoachBoardProjectContextMenu_Opened.
			border_main.ContextMenu = new ContextMenu
			{
				Focusable = false
			};
			border_main.ContextMenu.Opened += CoachBoardProjectContextMenu_Opened; // Add event handler for context menu opening



			#region extended menu
			// 0: Extended Menu
			var extendedMenu = new StackPanel
			{
				Background = Application.Current?.FindResource("OnceColor-Grey") as IBrush
			};
			// Row 0 is one pixel high, so this panel shows only as a thin grey line above each
			// row.
			Grid.SetRow(extendedMenu, 0);
			border_main.Children.Add(extendedMenu);
			#endregion

			#region collapsed menu
			// 1: Main Row (CollapsedMenu)
			var horizontalMenu = new Grid { Height = 40, ClipToBounds = true };
			Grid.SetRow(horizontalMenu, 1);

			// Star weights 8, 1.5, 1, 1 and 1 sum to 12.5. In a 1000-pixel row, column 0 gets 640
			// pixels, column 1 gets 120 and each remaining column 80.
			horizontalMenu.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(8, GridUnitType.Star)));
			horizontalMenu.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1.5, GridUnitType.Star)));
			horizontalMenu.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
			horizontalMenu.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
			horizontalMenu.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));

			#region checkbox
			var horizontal_Grid_checkbox = new Grid();
			Grid.SetColumn(horizontal_Grid_checkbox, 0);
			// A fixed 60-pixel column holds the checkbox; the star column takes the rest for the
			// date and name.
			horizontal_Grid_checkbox.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(60, GridUnitType.Pixel)));
			horizontal_Grid_checkbox.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));

			// The projects checkbox
			var cmbRectContainerProject = new Grid();
			Grid.SetColumn(cmbRectContainerProject, 0);
			var checkBoxProject = new CheckboxControl { Width = 30, Height = 30 };
			// Bound to the same IsChecked as the outer CheckboxControl, so both always show the
			// row's checked state.
			checkBoxProject.Bind(CheckboxControl.IsCheckedProperty, new Binding("IsChecked"));
			cmbRectContainerProject.Children.Add(checkBoxProject);

			#endregion



			horizontal_Grid_checkbox.Children.Add(cmbRectContainerProject);

			// ===================== EDIT CONTROLS =======================
			var textColumn = new Grid();
			Grid.SetColumn(textColumn, 1);
			// The date gets a fixed 190 pixels so names start at the same x in every row; the name
			// column takes what is left.
			textColumn.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(190, GridUnitType.Pixel)));
			textColumn.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));

			// Creation date (static)
			var tbCreationDate = new TextBlock
			{
				VerticalAlignment = VerticalAlignment.Center,
				Foreground = Application.Current?.FindResource("OnceColor-GreyLight") as IBrush,
				Padding = new Thickness(5),
				FontSize = 16
			};
			tbCreationDate.Bind(TextBlock.TextProperty, new Binding("CreationDate"));
			Grid.SetColumn(tbCreationDate, 0);
			textColumn.Children.Add(tbCreationDate);

			// ===================== EDIT CONTROLS =======================

			var editBox = new TextBox
			{
				Height = 30,
				Padding = new Thickness(5),
				Margin = new Thickness(4, 0, 12, 0),
				IsVisible = false
			};
			// Unlike the other row bindings, this one is sourced from the list view model and is
			// two-way. Typing therefore edits the list view model's TrainingName, not a property
			// on the row.
			editBox.Bind(TextBox.TextProperty, new Binding("TrainingName") { Source = vm, Mode = BindingMode.TwoWay });

			// Bind IsVisible. When it becomes visible, we check via PropertyChanged
			editBox.Bind(IsVisibleProperty, new Binding("IsInEditMode"));

			// KeyBinding parameters are plain values, not bindings, so DataContextChanged below
			// fills them in. The order of these two additions fixes index 0 for Enter and index 1
			// for Escape.
			editBox.KeyBindings.Add(new KeyBinding
			{
				Gesture = new KeyGesture(Key.Enter),
				Command = vm?.RenameTrainingCommand
			});
			editBox.KeyBindings.Add(new KeyBinding
			{
				Gesture = new KeyGesture(Key.Escape),
				Command = vm?.ExitRenameModeCommand
			});

			// Runs whenever the box gets or changes its item. It points both key commands at the
			// current row view model, so Enter and Escape always act on the item now shown.
			editBox.DataContextChanged += (s, e) =>
			{
				var dataContext_CB_project = editBox.DataContext;
				editBox.KeyBindings[0].CommandParameter = dataContext_CB_project;
				editBox.KeyBindings[1].CommandParameter = dataContext_CB_project;
			};


			// Leaving the box also runs the rename command, with the row view model as parameter.
			// Nothing happens if the box has no row view model or the list view model has no
			// rename command.
			editBox.LostFocus += (s, e) =>
			{
				var dataContext_CB_project = editBox.DataContext as CoachBoardProjectViewModel;

				if (dataContext_CB_project != null)
				{
					var itemslistBox = DataContext as CoachBoardProjectsViewModel;

					if (itemslistBox?.RenameTrainingCommand != null)
						itemslistBox.RenameTrainingCommand.Execute(dataContext_CB_project);
				}
			};


			// Make sure we subscribe to PropertyChanged so we can detect when IsVisible changes
			editBox.PropertyChanged += T_PropertyChanged;

			// Shares column 1 with the name TextBlock; their opposite IsInEditMode bindings show
			// exactly one of the two.
			Grid.SetColumn(editBox, 1);
			textColumn.Children.Add(editBox);
			// ============================================================

			// Normal TextBlock
			var tbProjectName = new TextBlock
			{
				VerticalAlignment = VerticalAlignment.Center,
				HorizontalAlignment = HorizontalAlignment.Left,
				Foreground = Brushes.White,
				Padding = new Thickness(5),
				FontSize = 16,
				TextTrimming = TextTrimming.CharacterEllipsis,
				TextWrapping = TextWrapping.NoWrap
			};
			tbProjectName.Bind(TextBlock.TextProperty, new Binding("Name"));
			// Inverts IsInEditMode, so the read-only name hides whenever the edit box is shown.
			tbProjectName.Bind(IsVisibleProperty, new Binding("IsInEditMode") { Converter = new FuncValueConverter<bool, bool>(isEdit => !isEdit) });
			Grid.SetColumn(tbProjectName, 1);
			textColumn.Children.Add(tbProjectName);

			horizontal_Grid_checkbox.Children.Add(textColumn);
			horizontalMenu.Children.Add(horizontal_Grid_checkbox);

			// Column 1 holds a button labelled with the edit-training text. It runs
			// ShowNewTrainingDialogCommand on the list view model, with the row view model as
			// parameter.
			var openGridContainer = new Grid();
			Grid.SetColumn(openGridContainer, 1);

			var openButtons = new Button
			{
				Classes = { "Once-TransparentButton" },
				MaxWidth = 130d,
				Margin = new Thickness(0d, 4d, 4d, 4d),
				HorizontalAlignment = HorizontalAlignment.Right,
			};
			openButtons.Bind(Button.CommandProperty, new Binding("ShowNewTrainingDialogCommand") { Source = vm });
			openButtons.Bind(Button.CommandParameterProperty, new Binding());

			openButtons.Content = new TextBlock
			{
				VerticalAlignment = VerticalAlignment.Center,
				Classes = { "Once-TrainingNameLabel" },
				Text = Labels.GetLabel("Training_TrainingsView_EditTrainingTitle"),
				Margin = new Thickness(8d, 0, 12d, 0),
				FontSize = 16
			};
			openGridContainer.Children.Add(openButtons);
			horizontalMenu.Children.Add(openGridContainer);


			// Column 3 runs the same tactical board command as clicking anywhere on the row
			// container.
			var vsplitContainer = new Grid();
			Grid.SetColumn(vsplitContainer, 3);
			var editButtons = new Button
			{
				Classes = { "Once-TransparentButton" },
				MaxWidth = 130d,
				Margin = new Thickness(0d, 4d, 4d, 4d),
				HorizontalAlignment = HorizontalAlignment.Right,
			};
			editButtons.Bind(Button.CommandProperty, new Binding("ShowTacticalBoardViewCommand") { Source = vm });
			editButtons.Bind(Button.CommandParameterProperty, new Binding());
			editButtons.Content = new TextBlock
			{
				VerticalAlignment = VerticalAlignment.Center,
				Classes = { "Once-TrainingNameLabel" },
				Text = Labels.GetLabel("Training_TrainingsView_OpenTrainingTitle"),
				Margin = new Thickness(8d, 0, 12d, 0),
				FontSize = 16
			};
			vsplitContainer.Children.Add(editButtons);
			horizontalMenu.Children.Add(vsplitContainer);
			#endregion
			border_main.Children.Add(horizontalMenu);
			// Assembled from the inside out: the grid goes into the clickable container, which
			// goes into the checkbox control that the template returns as the row root.
			clickableContainerControl.Content = border_main;
			checkboxControl.Content = clickableContainerControl;

			return checkboxControl;
		}

		/// <summary>
		/// Acts only when IsVisible turns true on a TextBox. Focus and caret placement are queued
		/// on the UI thread, so they run after this change notification has returned rather than
		/// inside it.
		/// </summary>
		private void T_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
		{
			// Check if this is the IsVisible property changing
			if (e.Property?.Name == "IsVisible" && (bool)e.NewValue)
			{
				var textBox = sender as TextBox;

				if (textBox != null)
				{
					Dispatcher.UIThread.InvokeAsync(() =>
					{
						textBox.Focus();
						// Places the caret after the last character: text of length 7 gives index
						// 7, and null text gives 0.
						textBox.CaretIndex = textBox.Text?.Length ?? 0;
					});
				}
			}
		}

		/// <summary>
		/// Runs on every opening of a row's menu. The menu's DataContext must be a
		/// CoachBoardProjectViewModel and this view's a CoachBoardProjectsViewModel; otherwise the
		/// handler returns and leaves the menu unchanged.
		/// </summary>
		private void CoachBoardProjectContextMenu_Opened(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			if (sender is not ContextMenu cm)
				return;

			if (cm.DataContext == null
				|| cm.DataContext is not CoachBoardProjectViewModel
				|| DataContext == null
				|| DataContext is not CoachBoardProjectsViewModel)
				return;

			var cbProjectViewmodel = DataContext as CoachBoardProjectsViewModel;
			var cbViewModel = cm.DataContext as CoachBoardProjectViewModel;

			// The menu is filled only on its first opening; later openings reuse the items and
			// point their parameter at the row view model read here.
			if (cm.Items == null || cm.Items.Count == 0)
			{
				// Adds five items in a fixed order: rename, delete, duplicate, XML export and PDF
				// export. Each receives the row view model read above as its parameter.
				AddToContextMenu(cm, Labels.GetLabel("TrainingList_Menu_RenameTraining"), "TextIcon", cbProjectViewmodel.EnterRenameModeCommand, cbViewModel);
				AddToContextMenu(cm, Labels.GetLabel("TrainingList_Menu_DeleteTraining"), "DeleteAnalysisIcon", cbProjectViewmodel.DeleteTrainingCommand, cbViewModel);
				AddToContextMenu(cm, Labels.GetLabel("TrainingList_Menu_DuplicateTraining"), "copyIcon", cbProjectViewmodel.DuplicateTrainingCommand, cbViewModel);
				AddToContextMenu(cm, Labels.GetLabel("TrainingList_Menu_ExportToXmlTraining"), "ExportAnalysisIcon", cbProjectViewmodel.ExportTrainingCommand, cbViewModel);
				AddToContextMenu(cm, Labels.GetLabel("TrainingList_Menu_ExportToPdfTraining"), "NoteIcon", cbProjectViewmodel.ExportTrainingCommandPDF, cbViewModel);
				// The template and item style are set only on this first fill and stay on the menu
				// for later openings.
				cm.Template = CreateContextMenuTemplate();

				// This style applies to every MenuItem inside this menu and replaces its template
				// with the one from CreateMenuItemTemplate.
				cm.Styles.Add(new Style(x => x.OfType<MenuItem>())
				{
					Setters =
					{
						new Setter(TemplatedControl.TemplateProperty, CreateMenuItemTemplate()),
					}
				});
			}
			else
			{
				foreach (var item in cm.Items.OfType<MenuItem>())
					item.CommandParameter = cbViewModel;
			}
		}

		/// <summary>
		/// Adds one MenuItem with an optional header, DataContext, command, name and icon. A
		/// command parameter is set only when a command is given. The icon source is iconKey with a
		/// colour resource key appended. Unless allowColorChangeOnHover is false, pointer enter and
		/// exit switch that colour between white and grey-light.
		/// </summary>
		private static void AddToContextMenu(ContextMenu menu, string header, string iconKey, Command command, object? commandParameter = null, object DataContext = null, bool allowColorChangeOnHover = true, string? itemName = null)
		{
			var menuItem = new MenuItem();
			if (!string.IsNullOrEmpty(header))
				menuItem.Header = header;

			if (DataContext != null)
				menuItem.DataContext = DataContext;

			if (command != null)
			{
				menuItem.Command = command;

				if (commandParameter != null)
					menuItem.CommandParameter = commandParameter;
			}


			if (!string.IsNullOrEmpty(itemName))
				menuItem.Name = itemName;

			menu.Items.Add(menuItem);

			if (!string.IsNullOrEmpty(iconKey))
			{
				var icon = new ImageControl
				{
					Source = iconKey + "|OnceColor-GreyLight",
					Width = 16,
					Height = 16,
					HorizontalAlignment = HorizontalAlignment.Center,
					VerticalAlignment = VerticalAlignment.Center
				};

				menuItem.Icon = icon;

				if (allowColorChangeOnHover)
				{
					menuItem.PointerEntered += (s, e) =>
					{
						icon.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-White");
					};

					menuItem.PointerExited += (s, e) =>
					{
						icon.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-GreyLight");
					};
				}
			}

		}

		/// <summary>
		/// Replaces the menu's look with a rounded border, 200 to 500 pixels wide, around an items
		/// presenter with a 10-pixel margin on every side.
		/// </summary>
		private static IControlTemplate CreateContextMenuTemplate()
		{
			return new FuncControlTemplate<ContextMenu>((contextMenu, scope) =>
			{
				var border = new Border
				{
					Background = Application.Current?.FindResource("OnceColor-GreyDarkHeader") as SolidColorBrush,
					CornerRadius = new CornerRadius(16),
					MaxWidth = 500,
					MinWidth = 200
				};

				// The menu places its items in the presenter carrying this part name; the template
				// shows no other host for them.
				var itemsPresenter = new ItemsPresenter
				{
					Name = "PART_ItemsPresenter",
					Margin = new Thickness(10, 10, 10, 10)
				};

				border.Child = itemsPresenter;
				return border;
			});
		}

		/// <summary>
		/// Builds each item's look when its template is applied: an icon presenter, a header and,
		/// for items that already have children, a chevron plus a submenu popup. Icon and submenu
		/// parts are decided at application time, so an icon or children added later do not create
		/// them.
		/// </summary>
		private static IControlTemplate CreateMenuItemTemplate()
		{
			return new FuncControlTemplate<MenuItem>((menuItem, scope) =>
			{
				var highlightColor = Application.Current?.FindResource("OnceColor-GreenDark") as SolidColorBrush;

				var border = new Grid
				{
					Background = Brushes.Transparent,
				}; // Border going round the controls and hover effect

				var rootBorder = new Border()
				{
					Name = "PART_LayoutRoot",
					Classes = { "rootBorder" },
					Background = Brushes.Transparent,
					CornerRadius = new CornerRadius(9),
					Margin = new Thickness(0, 1, 0, 1),
					Padding = new Thickness(10f, 10, 10, 10),
					Cursor = new Cursor(StandardCursorType.Hand)
				}; // Border going around the grid

				var g = new Grid
				{
					Background = Brushes.Transparent,
				}; // Grid inside border

				g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
				g.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
				g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

				rootBorder.Child = g;


				#region Icon + header
				// --- Icon presenter ---
				if (menuItem.Icon != null)
				{
					var iconPresenter = new ContentPresenter
					{
						Name = "PART_IconPresenter",
						Content = menuItem.Icon,
						VerticalAlignment = VerticalAlignment.Center,
						HorizontalAlignment = HorizontalAlignment.Right,
						Margin = new Thickness(0, 0, 10, 0),
					};
					Grid.SetColumn(iconPresenter, 0);

					g.Children.Add(iconPresenter);
				}

				// --- Header presenter (the menu text) ---
				var label = new ContentPresenter
				{
					Name = "PART_HeaderPresenter",
					[!ContentPresenter.ContentProperty] = menuItem[!MenuItem.HeaderProperty],
					VerticalAlignment = VerticalAlignment.Center,
					Foreground = Application.Current?.FindResource("OnceColor-GreyLight") as SolidColorBrush,
					FontSize = 13,
					FontWeight = FontWeight.SemiBold,
				};
				// The indexer syntax above binds the presenter's Content to the item's Header, so
				// a later header change appears in the menu.
				Grid.SetColumn(label, 1);

				g.Children.Add(label);
				#endregion

				ImageControl subMenuIndicator = null;
				Popup popup = null;


				// Submenu parts are created only if the item already has children when the
				// template is applied.
				if (menuItem.Items != null && menuItem.Items.Count > 0)
				{
					// --- Chevron path (visible only for submenu items) ---
					subMenuIndicator = new ImageControl
					{
						Name = "PART_ChevronPath",
						Source = "RightArrowIcon|OnceColor-GreyLight",
						Width = 12,
						Height = 12,
						Margin = new Thickness(10, 0, 0, 0),
						VerticalAlignment = VerticalAlignment.Center,
						HorizontalAlignment = HorizontalAlignment.Right
					};
					Grid.SetColumn(subMenuIndicator, 2);

					g.Children.Add(subMenuIndicator);

					// --- Flyout popup ---
					popup = new Popup
					{
						Name = "PART_Popup",
						Placement = PlacementMode.RightEdgeAlignedTop,
						PlacementConstraintAdjustment = PopupPositionerConstraintAdjustment.SlideX |
														PopupPositionerConstraintAdjustment.SlideY,
						HorizontalOffset = 0,
						PlacementTarget = menuItem,
						IsLightDismissEnabled = false,
						WindowManagerAddShadowHint = false,
						IsHitTestVisible = true,
						[!Popup.IsOpenProperty] = new Binding("IsSelected")
						{
							Source = menuItem,
							Mode = BindingMode.OneWay
						}
					};


					// The popup's IsOpen follows the item's IsSelected one way, and light dismiss
					// is off, so the popup opens and closes only through selection. The handler
					// below picks which side it opens toward.
					popup.Opened += (s, e) => // Popup offset adjustment so it's not going outside the screen
					{
						// Without a top level or a screen for the item, the handler returns and
						// the offset keeps its previous value.
						var screen = TopLevel.GetTopLevel(menuItem)?.Screens?.ScreenFromVisual(menuItem);

						if (screen == null)
							return;

						// Determine which side to open based on screen edge proximity
						var menuItemPosition = menuItem.PointToScreen(menuItem.Bounds.TopRight);
						// Worked example: with the working area's right edge at 1920 and the
						// item's top-right at x 1700, the distance is 220. For a 200-wide popup,
						// 220 is less than 300, so the offset becomes -15; otherwise it would be
						// 15.
						var distToRight = screen.WorkingArea.Right - menuItemPosition.X;

						popup.HorizontalOffset = distToRight < popup.Bounds.Width * 1.5 ? -15 : 15;
					};


					// --- Clip host ---
					var popupClip = new Border
					{
						Background = Application.Current?.FindResource("OnceColor-GreyDarkHeader") as SolidColorBrush,
						CornerRadius = new CornerRadius(21),
						MaxWidth = 400,
						MinWidth = 200
					};
					popup.Child = popupClip;

					// --- Scroller (for submenu overflow) ---
					var scroller = new ScrollViewer
					{
						Classes = { "menuscroller" },
						HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
						VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
						Margin = new Thickness(10),
					};
					// The border, scroller and items presenter nest so that a long submenu scrolls
					// vertically inside the rounded box, which is at most 400 pixels wide.
					popupClip.Child = scroller;

					// --- Items host ---
					var itemsHost = new ItemsPresenter
					{
						Name = "PART_ItemsPresenter",
						Margin = new Thickness(0),
					};
					scroller.Content = itemsHost;
				}


				#region Icon change on hover

				// These handlers are attached to the item each time this template is applied.
				// Entering highlights the row, whitens the label and the chevron (if any); exiting
				// restores the grey-light look.
				menuItem.PointerEntered += (s, e) =>
				{
					rootBorder.Background = highlightColor;
					label.Foreground = Brushes.White;
					subMenuIndicator?.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-White");
				};
				menuItem.PointerExited += (s, e) =>
				{
					rootBorder.Background = Brushes.Transparent;
					label.Foreground = Application.Current?.FindResource("OnceColor-GreyLight") as SolidColorBrush;
					subMenuIndicator?.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-GreyLight");
				};




				// The outer transparent grid wraps the rounded border, whose margin leaves a
				// 1-pixel gap above and below each item.
				border.Children.Add(rootBorder);
				#endregion
				return border;
			});
		}
	}
}
