/*
 * Shows a strip of storage tabs above a file explorer that lists the analysis project files of one
 * storage repository. The tab control is bound to VideoAnalyserApplication.AnalysisRepos, so tab i
 * is repository i. Selecting a tab connects that repository and loads its storage interface into
 * the explorer; a semaphore lets only one load run at a time, and a cancellation token source
 * replaced on every change stops stale loads. The explorer calls back into this class for each
 * entry: project files are read and their DBVideoAnalysis is kept in the entry's Tag, and the
 * context menus, filters, search and open actions all read that Tag. Opening reads the file again
 * in full, upgrades it and hands it to the navigation service, either as a single live or draw
 * view or as a new combined project built from several files.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ClosedXML.Excel;
using FileExplorer;
using Nornevia;
using Once.VideoAnalyser.DAL.AnalysisRW;
using Once.VideoAnalyser.DAL.Repositories;
using Once.VideoAnalyser.DAL.Upgrade;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Infrastructure.Helpers;
using Once.VideoAnalyser.Infrastructure.Statistics;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.Dialogs.NewAnalysisProject;
using Once.VideoAnalyser.UI.Dialogs.ReplaceVideoSource;
using Once.VideoAnalyser.UI.ViewModels;
using Once.VideoAnalyser.UI.Views.Settings;
using StorageInterfaces;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Xml;
using System.Xml.Linq;
using Control = Avalonia.Controls.Control;
using Path = System.IO.Path;

namespace Once.VideoAnalyser.UI.Views.Projects
{
	/// <summary>
	/// A user control that builds its whole layout in code. Most helpers find the active storage by
	/// using storageControl.SelectedIndex as an index into AnalysisRepos, so they depend on the tab
	/// order matching that list.
	/// </summary>
	public class ProjectsView : UserControl
	{
		/// <summary>
		/// Created in LoadUI. Listing, selection, clipboard, trash and transfers between storages
		/// all go through this explorer.
		/// </summary>
		private FileExplorer_ projectExplorer;
		private readonly ProjectsViewModel viewModel;
		/// <summary>
		/// Tab strip whose ItemsSource is AnalysisRepos. Its SelectedIndex picks the repository
		/// used for loading, saving, renaming titles and zip export.
		/// </summary>
		private TabControl storageControl;
		/// <summary>
		/// The plus button. It is not placed in the header grid; PrepareStorageControl hands it to
		/// every UniformTabPanel it creates as the ReservedChild, so it sits right after the last
		/// tab.
		/// </summary>
		private Border addStorageInterfaceBorder;
		private Image addNewStorageInterface;
		private Button deleteButton;
		private Button openButton;

		/// <summary>
		/// Replaced on each tab change. Cancelling the previous source makes a pending
		/// ShowStorageTabAsync stop while it waits for the gate or right after it connects.
		/// </summary>
		private CancellationTokenSource _refreshCts = new CancellationTokenSource();
		/// <summary>
		/// One permit, so storage loads never overlap: a later ShowStorageTabAsync waits until the
		/// earlier one releases the gate in its finally block.
		/// </summary>
		private readonly SemaphoreSlim _tabLoadGate = new(1, 1);


		#region Definitions
		
		/// <summary>
		/// SVG path data used as the icon for live projects, both on list entries and in the type
		/// filter.
		/// </summary>
		public static readonly string analysisProjectSVG = "M9.091,-0C14.112,-0 18.182,4.07 18.182,9.091C18.182,11.274 17.412,13.278 16.129,14.845L19.734,18.448C20.089,18.803 20.089,19.379 19.734,19.734C19.378,20.089 18.803,20.089 18.447,19.734L14.844,16.131C13.277,17.413 11.274,18.182 9.091,18.182C4.07,18.182 0,14.112 0,9.091C0,4.07 4.07,-0 9.091,-0ZM9,2C5.134,2 2,5.134 2,9C2,12.866 5.134,16 9,16C12.866,16 16,12.866 16,9C16,5.134 12.866,2 9,2ZM7.446,5.576L12.125,8.28C12.354,8.414 12.5,8.693 12.5,9C12.5,9.307 12.354,9.586 12.125,9.719L7.446,12.422C7.241,12.54 7,12.522 6.809,12.377C6.618,12.232 6.501,11.978 6.5,11.704L6.5,6.296C6.501,6.022 6.618,5.768 6.809,5.623C7,5.478 7.241,5.46 7.446,5.576Z";
		
		/// <summary>
		/// SVG path data for the draw project icon and filter entry.
		/// </summary>
		public static readonly string drawProjectSVG = "M16.127,0.542C16.994,-0.199 18.318,-0.18 19.203,0.598L19.395,0.787C20.179,1.651 20.193,2.94 19.482,3.704L11.96,13.568L11.849,13.693L11.706,13.828C11.31,14.166 10.82,14.346 10.32,14.368C10.394,14.73 10.398,15.088 10.32,15.425C10.315,16.381 9.946,17.277 9.275,17.962C8.477,18.781 6.884,19.273 5.245,19.568L4.917,19.624L4.263,19.722L3.619,19.801L3.305,19.835L2.698,19.89L2.129,19.932L1.609,19.962L0.943,19.988L0.324,20C0.172,20.001 -0.083,19.84 0.027,19.752C0.649,19.263 0.866,18.264 0.991,17.122L1.044,16.586L1.166,15.212L1.227,14.678C1.364,13.625 1.607,12.664 2.191,12.07L2.416,11.841C2.94,11.315 3.495,10.864 4.75,10.753L4.831,10.748C5.267,10.668 5.699,10.66 6.119,10.712C6.073,10.114 6.279,9.493 6.749,8.988L15.984,0.677L16.127,0.542ZM8.358,14.882C8.73,13.666 7.315,12.124 5.626,12.583L5.583,12.59C4.97,12.698 4.65,12.931 4.368,13.205L4.144,13.433C3.802,13.787 3.626,14.325 3.502,14.909L3.444,15.204L3.314,15.963L3.26,16.259C3.138,16.89 2.975,17.448 2.617,17.746C2.553,17.799 2.683,17.875 2.765,17.867L3.098,17.831L3.458,17.785L3.739,17.743L4.047,17.693L4.547,17.6L4.897,17.526L5.253,17.441L5.432,17.395C6.328,17.155 7.208,16.809 7.675,16.322C8.069,15.915 8.31,15.406 8.358,14.882ZM17.267,2.234L15.073,4.23C13.221,5.908 11.31,7.624 9.339,9.376L8.149,10.431C7.944,10.616 7.927,10.932 8.112,11.137L9.502,12.442C9.683,12.609 9.952,12.617 10.142,12.474L10.221,12.401L12.304,9.771C14.683,6.752 16.502,4.387 17.76,2.673C17.908,2.412 17.434,2.095 17.267,2.234Z";

		/// <summary>
		/// SVG path data for the combined project icon and filter entry.
		/// </summary>
		public static readonly string combinedProjectSVG = "M11.091,2C16.112,2 20.182,6.07 20.182,11.091C20.182,13.274 19.412,15.278 18.129,16.845L21.734,20.448C22.089,20.803 22.089,21.379 21.734,21.734C21.378,22.089 20.803,22.089 20.447,21.734L16.844,18.131C15.277,19.413 13.274,20.182 11.091,20.182C6.07,20.182 2,16.112 2,11.091C2,6.07 6.07,2 11.091,2ZM11,4C7.134,4 4,7.134 4,11C4,14.866 7.134,18 11,18C14.866,18 18,14.866 18,11C18,7.134 14.866,4 11,4ZM11.556,13.704L11.556,8.296C11.557,8.022 11.674,7.768 11.865,7.623C12.056,7.478 12.297,7.46 12.502,7.576L17.181,10.28C17.41,10.414 17.556,10.693 17.556,11C17.556,11.307 17.41,11.586 17.181,11.719L12.502,14.422C12.297,14.54 12.056,14.522 11.865,14.377C11.674,14.232 11.557,13.978 11.556,13.704ZM11.556,11C11.556,11.307 11.41,11.586 11.181,11.719L6.502,14.422C6.297,14.54 6.056,14.522 5.865,14.377C5.674,14.232 5.557,13.978 5.556,13.704L5.556,8.296C5.557,8.022 5.674,7.768 5.865,7.623C6.056,7.478 6.297,7.46 6.502,7.576L11.181,10.28C11.41,10.414 11.556,10.693 11.556,11Z";
		
		/// <summary>
		/// SVG path data shown on the backup folder entry.
		/// </summary>
		public static readonly string backupSVG = "M3,4 L21,4 C21.552,4 22,4.448 22,5 L22,8 C22,8.552 21.552,9 21,9 L3,9 C2.448,9 2,8.552 2,8 L2,5 C2,4.448 2.448,4 3,4 Z M4,6 L4,7 L20,7 L20,6 L4,6 Z M4,10 L20,10 L20,19 C20,20.105 19.105,21 18,21 L6,21 C4.895,21 4,20.105 4,19 L4,10 Z M6,12 L6,19 L18,19 L18,12 L6,12 Z M9.5,14 L14.5,14 C14.776,14 15,14.224 15,14.5 C15,14.776 14.776,15 14.5,15 L9.5,15 C9.224,15 9,14.776 9,14.5 C9,14.224 9.224,14 9.5,14 Z";
		
		/// <summary>
		/// SVG path data shown on the trash folder entry.
		/// </summary>
		public static readonly string trashSVG = "M14,2 C15.6568542,2 17,3.34314575 17,5 L17,6 L21,6 C21.5128358,6 21.9355072,6.38604019 21.9932723,6.88337887 L22,7 C22,7.55228475 21.5522847,8 21,8 L19.929,8 L19,19 C19,20.5976809 17.75108,21.9036609 16.1762728,21.9949073 L16,22 L8,22 C6.34314575,22 5,20.6568542 5,19 L4.071,8 L3,8 C2.48716416,8 2.06449284,7.61395981 2.00672773,7.11662113 L2,7 C2,6.44771525 2.44771525,6 3,6 L7,6 L7,5 C7,3.40231912 8.24891996,2.09633912 9.82372721,2.00509269 L10,2 L14,2 Z M17.929,8 L6.071,8 L7,19 C7,19.5128358 7.38604019,19.9355072 7.88337887,19.9932723 L8,20 L16,20 C16.5128358,20 16.9355072,19.6139598 16.9932723,19.1166211 L17.929,8 Z M10,10 C10.5522847,10 11,10.4477153 11,11 L11,17 C11,17.5522847 10.5522847,18 10,18 C9.44771525,18 9,17.5522847 9,17 L9,11 C9,10.4477153 9.44771525,10 10,10 Z M14,10 C14.5522847,10 15,10.4477153 15,11 L15,17 C15,17.5522847 14.5522847,18 14,18 C13.4477153,18 13,17.5522847 13,17 L13,11 C13,10.4477153 13.4477153,10 14,10 Z M14,4 L10,4 C9.44771525,4 9,4.44771525 9,5 L9,6 L15,6 L15,5 C15,4.48716416 14.6139598,4.06449284 14.1166211,4.00672773 L14,4 Z";
		
		#endregion


		/// <summary>
		/// Items panel for the storage tabs. It gives every tab the same width and places
		/// ReservedChild after them. ReservedChild lives only in VisualChildren and not in
		/// Children, so it is left out of the tab count and out of the loops over Children.
		/// </summary>
		public class UniformTabPanel : Panel
		{
			private Control reservedChild;

			public Control ReservedChild
			{
				get => reservedChild;
				// The old reserved control is removed from the visual children before the new one
				// is added, so the panel never hosts two. The measure is then invalidated so the
				// new control's width is included.
				set
				{
					// Remove old child if it exists
					if (reservedChild != null)
						VisualChildren.Remove(reservedChild);

					reservedChild = value;
					
					if (reservedChild != null)
						VisualChildren.Add(reservedChild);

					InvalidateMeasure();
				}
			}

			/// <summary>
			/// With no tabs the panel reports zero size and does not measure the reserved control.
			/// Example: tabs 120, 90 and 150 wide plus a 37-wide plus button give 150 × 3 + 37 =
			/// 487, which is then capped at the available width. The height is the tallest of all
			/// the controls.
			/// </summary>
			protected override Size MeasureOverride(Size availableSize)
			{
				if (Children.Count == 0)
					return new Size(0, 0);

				double plusWidth = 0;

				double height = 0;

				if (ReservedChild != null)
				{
					// Measured with infinite width so that DesiredSize is the control's natural
					// width rather than a share of the space.
					ReservedChild.Measure(new Size(double.PositiveInfinity, availableSize.Height));
					plusWidth = ReservedChild.DesiredSize.Width;
					height = ReservedChild.DesiredSize.Height;
				}

				double maxItemWidth = 0;
				
				foreach (var child in Children)
				{
					child.Measure(new Size(double.PositiveInfinity, availableSize.Height));

					maxItemWidth = Math.Max(maxItemWidth, child.DesiredSize.Width);
					height = Math.Max(height, child.DesiredSize.Height);
				}

				// Every tab is sized for the widest one, so the total is the width of the widest
				// tab times the count. Min keeps the request inside the space the parent offers.
				var totalWidth = Math.Min((maxItemWidth * Children.Count) + plusWidth, availableSize.Width);

				return new Size(totalWidth, height);
			}

			/// <summary>
			/// Splits the width that remains after the reserved control evenly. Example: final
			/// width 400 and a plus button 37 wide leave 363; three tabs get 121 each at x = 0, 121
			/// and 242, and the button goes at x = 363. The button's width comes from the last
			/// measure pass.
			/// </summary>
			protected override Size ArrangeOverride(Size finalSize)
			{
				if (Children.Count == 0)
					return finalSize;

				var plusWidth = ReservedChild?.DesiredSize.Width ?? 0;

				var availableWidth = finalSize.Width - plusWidth;

				// Equal width distribution among all children
				double childWidth = Children.Count > 0 ? availableWidth / Children.Count : 0;
				
				// When the reserved control is wider than the final width, the share would be
				// negative. It is clamped to zero so Arrange never gets a negative width.
				if (childWidth < 0) 
					childWidth = 0;

				double currentX = 0;

				foreach (var child in Children)
				{
					child.Arrange(new Rect(currentX, 0, childWidth, finalSize.Height));
					currentX += childWidth;
				}

				// Arrange the plus button after all items
				if (ReservedChild != null)
				{
					ReservedChild.Arrange(new Rect(currentX, 0, plusWidth, finalSize.Height));
				}

				return finalSize;
			}
		}



		/// <summary>
		/// The order of steps matters. The view model and DataContext come first, because menu
		/// items copy DataContext and the handlers use viewModel.DialogService. LoadUI creates
		/// storageControl and projectExplorer before the Prepare methods use them. Last, the
		/// selected tab starts loading with the first token.
		/// </summary>
		public ProjectsView()
        {
			viewModel = new ProjectsViewModel();
			DataContext = viewModel;
			
			LoadUI();
			
			// Loads the view's styles from an application resource, including the classes given to
			// the buttons and storage tabs.
			Styles.Add(new StyleInclude(new Uri("avares://AlraLia"))
			{
				Source = new Uri("avares://AlraLia/Resources/Views/ProjectsViewStyles.axaml")
			});
			
			PrepareStorageControl();
			
			PrepareAddStorageInterface();

			if (storageControl != null)
			{
				// This call is not awaited, so the constructor returns while the repository
				// connects and the list loads.
				ShowStorageTabAsync(storageControl.SelectedIndex, _refreshCts.Token);
			}

			Background = Brushes.Transparent;
			// A transparent background, unlike a null one, is hit-testable in Avalonia. A click on
			// empty space therefore reaches this handler and clears the explorer's selection.
			PointerPressed += (s, e) =>
			{
				projectExplorer?.DeselectAll();
			};

		}


		#region File Explorer

		/// <summary>
		/// Registers the menu conditions and file operations, then sets theme colours and sizes,
		/// filters, templates, the open, search and localisation callbacks, and the file-error
		/// handlers. LoadUI calls this right after creating projectExplorer.
		/// </summary>
		private void LoadFileExplorer()
        {
            AddContexMenuConditionList();
            AddAdditionalOperationConditionList();
			
            projectExplorer.IconTransitionDuration = 250;
            projectExplorer.FileEntryTheme.PrimaryTextColor = Colors.Gray;
            projectExplorer.FileEntryTheme.SecondaryTextColor = Colors.White;
            projectExplorer.FileEntryTheme.PrimarySelectedTextColor = Colors.White;
            projectExplorer.FileEntryTheme.SecondarySelectedTextColor = Colors.White;
			// Leaves room on the sides and above the list; the tab header row sits above it.
			projectExplorer.Margin = new(40, 30, 40, 0);

            projectExplorer.PathRootName = "Local";

            // Uses the explorer's own MoreOptionsCapturesSelected and IsSelectButtonVisible
            // settings for how entries react to the more-options button and the select checkmark.
            projectExplorer.FileEntryTheme.MoreOptionsCapturesSelected = true;
            projectExplorer.FileEntryTheme.IsSelectButtonVisible = false;

            projectExplorer.FileEntryTheme.PrimaryBackgroundColor = Colors.Transparent;
            projectExplorer.FileEntryTheme.SecondaryBackgroundColor = Color.Parse("#191B1C");
            projectExplorer.FileEntryTheme.PrimaryAccentColor = Color.Parse("#191B1C");
            projectExplorer.FileEntryTheme.SecondaryAccentColor = Color.Parse("#202121");

            projectExplorer.FileEntryTheme.IsSelectButtonVisible = true;
            projectExplorer.FileEntryTheme.CheckmarkUnselectedColor = Color.Parse("#4A4C4D");
            projectExplorer.FileEntryTheme.CheckmarkSelectedColor = Color.Parse("#00A75E");
            projectExplorer.PrimaryTextColor = Color.Parse("#DDE0E1");
            projectExplorer.SecondaryTextColor = Color.Parse("#7C8186");
            projectExplorer.AccentColor = Color.Parse("#00A75E");
            projectExplorer.HoverBackgroundColor = Color.Parse("#191B1C");
            projectExplorer.HoverAccentColor = Color.Parse("#006B3C");
            projectExplorer.PopupColor = Color.Parse("#121212");
            projectExplorer.FileEntryTheme.ItemMargine = 3;
            projectExplorer.FileEntryTheme.ItemHeight = 36;
            projectExplorer.FileEntryTheme.CheckmarkHorizontalMargine = (10, 16);

			// Hide files that are neither projects nor folders
			projectExplorer.NegativeFilter = IsNotProjectOrFolder;

			// Filters for drawing and analysis project
			AddItemTypeFilter();

			// Adding a context menu for the file explorer
			projectExplorer.Styles.Add(new Style(x => x.OfType<MenuFlyoutPresenter>())
			{
				Setters = { new Setter(TemplatedControl.TemplateProperty, CreateContextFlyoutTemplate()) }
			});
			
			// Menu item template	
			projectExplorer.Styles.Add(new Style(x => x.OfType<MenuItem>())
			{
				Setters = { new Setter(TemplatedControl.TemplateProperty, CreateMenuItemTemplate()) } 
			});

			// If video project is double clicked, then open it
			projectExplorer.OpenFile += (FileEntry item) =>
			{
				// Live or no Live
				var project = item.Tag as DBVideoAnalysis;

				// The Tag holds a DBVideoAnalysis only when ProjectXMLTestAsync loaded the file.
				// Entries inside the backup folder never open by double click.
				if (project != null && !InBackup(item))
				{
					// The explorer stays disabled while the project opens. It is enabled again
					// when the opening stops before a view is shown.
					projectExplorer.IsEnabled = false;
					// Keyboard input is turned off along with the explorer, so keys cannot act on
					// the list while the project loads. OpenSingleProject turns both back on at
					// each point where it gives up.
					projectExplorer.ListenToKeyBoardInput = false;
					OpenSingleProject(item.Item.Path);
				}
			};

			// Search through filenames and Tags
			projectExplorer.SearchFilter = ProjectExplorerSearchFilter;

			AddProjectExplorerLocalization();
            AddFileHandlingConnections();
		}


		/// <summary>
		/// Folders are always kept. A file is kept only when AnalysisRepository.IsProjectFileName
		/// accepts its name, so other files never show in the list.
		/// </summary>
		private bool IsNotProjectOrFolder(FileEntry fileEntry)
		{
			if (fileEntry.Item.IsDirectory)
				return false;

			return !AnalysisRepository.IsProjectFileName(fileEntry.Item.Path.Name);
		}


		/// <summary>
		/// Matches the display name first, which for projects is the title. For a project entry it
		/// then checks every players-and-labels tag of every action. Both checks ignore case with
		/// the invariant culture. Example: "ab" finds a project titled "Match" when one action
		/// carries the tag "Abc".
		/// </summary>
		private bool ProjectExplorerSearchFilter(FileEntry fileEntry, string inputString)
		{
			if (fileEntry.DisplayName.Contains(inputString, StringComparison.InvariantCultureIgnoreCase))
				return true;

			// Folders, other files and entries whose load failed have no analysis in their Tag, so
			// they can match only by name.
			if (fileEntry.Tag is not DBVideoAnalysis analysis)
				return false;

			// Search players and labels of the video actions
			foreach (var action in analysis.VideoActions)
			{
				foreach (string tag in action.PlayersAndLabels)
				{
					if (tag.Contains(inputString, StringComparison.InvariantCultureIgnoreCase))
						return true;
				}
			}

			return false;
		}


		/// <summary>
		/// Status bar messages, tooltips, and column titles
		/// </summary>
		private void AddProjectExplorerLocalization()
		{
			// Each text comes from Labels by key, so the explorer's fixed texts follow the
			// application's language.
			projectExplorer.BackButtonToolTip = Labels.GetLabel("ProjectExplorer_ToolTip_BackButtonToolTip");
			projectExplorer.ForwardButtonToolTip = Labels.GetLabel("ProjectExplorer_ToolTip_ForwardButtonToolTip");
			projectExplorer.FolderUpButtonToolTip = Labels.GetLabel("ProjectExplorer_ToolTip_FolderUpButtonToolTip");
			projectExplorer.RefreshListButtonToolTip = Labels.GetLabel("ProjectExplorer_ToolTip_RefreshListButtonToolTip");
			projectExplorer.CreateNewFolderToolTip = Labels.GetLabel("ProjectExplorer_ToolTip_CreateNewFolderToolTip");
			projectExplorer.FilterToolTip = Labels.GetLabel("ProjectExplorer_ToolTip_FilterToolTip");
			projectExplorer.FilterOptionsToolTip = Labels.GetLabel("ProjectExplorer_ToolTip_FilterOptionsToolTip");


			// Column titles
			projectExplorer.NameColumnTitleText = Labels.GetLabel("ProjectExplorer_ColumnTitle_NameTitle");
			projectExplorer.DateCreatedColumnTitleText = Labels.GetLabel("ProjectExplorer_ColumnTitle_DateCreatedTitle");
			projectExplorer.DateModifiedTitleText = Labels.GetLabel("ProjectExplorer_ColumnTitle_DateModifiedTitle");
			projectExplorer.ExtraColumnTitleText = Labels.GetLabel("ProjectExplorer_ColumnTitle_ExtraColumnTitle");
			projectExplorer.MoreOptionsColumnTitleText = Labels.GetLabel("ProjectExplorer_ColumnTitle_MoreOptionsTitle");

			// Status bar
			projectExplorer.CopyStatusText = Labels.GetLabel("ProjectExplorer_StatusText_Copy");
			projectExplorer.MoveStatusText = Labels.GetLabel("ProjectExplorer_StatusText_Move");
			projectExplorer.DeleteStatusText = Labels.GetLabel("ProjectExplorer_StatusText_Delete");
			projectExplorer.ProcessingStatusText = Labels.GetLabel("ProjectExplorer_StatusText_Processing");
		}


		/// <summary>
		/// Connects the explorer's confirmation callbacks and error events to the view model's
		/// dialog service. Confirmations choose singular or plural wording from the item count;
		/// each error handler posts its message box to the UI dispatcher.
		/// </summary>
		private void AddFileHandlingConnections()
		{
			// Confirm delete dialog
			projectExplorer.ConfirmDeleteDialog = (async list =>
			{
				// The explorer awaits the yes/no answer and uses it to decide whether the delete
				// goes ahead.
				if (list.Count == 1)
					return await viewModel.DialogService.ShowYesNoDialog(Labels.GetLabel("ProjectExplorer_MessageBox_DeleteSingleItem"));
				else
					return await viewModel.DialogService.ShowYesNoDialog(Labels.GetLabel("ProjectExplorer_MessageBox_DeleteMultipleItems"));
			});

			// Confirm move: Delete dialog
			projectExplorer.ConfirmMoveToTrashDialog = (async list =>
			{
				if (list.Count == 1)
					return await viewModel.DialogService.ShowYesNoDialog(Labels.GetLabel("ProjectExplorer_MessageBox_TrashSingleItem"));
				else
					return await viewModel.DialogService.ShowYesNoDialog(Labels.GetLabel("ProjectExplorer_MessageBox_TrashMultipleItems"));
			});


			// Error handlers
			projectExplorer.RecursionError += ((s, e) =>
			{
				// Posting to the UI dispatcher lets the message box be shown whichever thread
				// raises the event.
				Dispatcher.UIThread.Post(async () =>
				{
					viewModel.DialogService.ShowOkMessageBox(Labels.GetLabel("ProjectExplorer_MessageBox_RecursionErrorTitle"), Labels.GetLabel("ProjectExplorer_MessageBox_RecursionErrorMessage"));
				});
			});

			projectExplorer.GenericError += ((s, e) =>
			{
				Dispatcher.UIThread.Post(async () =>
				{
	                    viewModel.DialogService.ShowOkMessageBox(Labels.GetLabel("ProjectExplorer_MessageBox_GenericErrorTitle"), Labels.GetLabel("ProjectExplorer_MessageBox_GenericErrorMessage"));
				});
			});

			projectExplorer.FileNotFound += async (s, e) =>
			{
				Dispatcher.UIThread.Post(async() =>
				{
                    try
					{
						// The exception message holds either a number of missing files or a
						// description. If it parses as an int, the plural message is shown with
						// the count appended: "4" gives the plural label followed by 4. Otherwise
						// the catch shows the singular message with the text on a new line.
						int missingFilesCount = int.Parse(e.Exception.Message);

						viewModel.DialogService.ShowOkMessageBox(Labels.GetLabel("ProjectExplorer_MessageBox_FileNotFoundErrorTitle"), Labels.GetLabel("ProjectExplorer_MessageBox_MultipleFileNotFoundErrorMessage") + missingFilesCount.ToString());
					}
					catch
					{
						viewModel.DialogService.ShowOkMessageBox(Labels.GetLabel("ProjectExplorer_MessageBox_FileNotFoundErrorTitle"), Labels.GetLabel("ProjectExplorer_MessageBox_SingleFileNotFoundErrorMessage")+"\n"+e.Exception.Message);
					}
				});
			};


			projectExplorer.FileAlreadyExists += async (s, e) =>
			{
				Dispatcher.UIThread.Post(async () =>
				{
					try
					{
						// Same rule as FileNotFound: a numeric message means several existing
						// files and is appended to the plural text; any other message falls to the
						// catch and is shown with the singular text.
						int existingFilesCount = int.Parse(e.Exception.Message);
						
						viewModel.DialogService.ShowOkMessageBox(Labels.GetLabel("ProjectExplorer_MessageBox_FileAlreadyExistsErrorTitle"), Labels.GetLabel("ProjectExplorer_MessageBox_MultipleFileAlreadyExistsErrorMessage") + existingFilesCount.ToString());
					}
					catch
					{
						viewModel.DialogService.ShowOkMessageBox(Labels.GetLabel("ProjectExplorer_MessageBox_FileAlreadyExistsErrorTitle"), Labels.GetLabel("ProjectExplorer_MessageBox_SingleFileAlreadyExistsErrorMessage")+"\n"+ e.Exception.Message);
					}
				});
			};

			projectExplorer.FileNotDeleted += ((s, e) =>
			{
				Dispatcher.UIThread.Post(async () =>
				{
                    viewModel.DialogService.ShowOkMessageBox(Labels.GetLabel("ProjectExplorer_MessageBox_FileNotDeletedErrorTitle"), Labels.GetLabel("ProjectExplorer_MessageBox_FileNotDeletedErrorMessage"));
				});
			});

			projectExplorer.InvalidStorageInterface += ((s, e) =>
			{
				Dispatcher.UIThread.Post(async () =>
				{
					viewModel.DialogService.ShowOkMessageBox(Labels.GetLabel("ProjectExplorer_MessageBox_InvalidStorageInterfaceErrorTitle"), Labels.GetLabel("ProjectExplorer_MessageBox_InvalidStorageInterfaceErrorMessage"));
				});
			});
		}


		/// <summary>
		/// Condition handler for context menu
		/// </summary>
		private void AddContexMenuConditionList()
		{
			// Each condition is paired with the menu it builds, from the narrowest to the
			// broadest. SingleItemCondition and MultipleFilesCondition accept any one or any
			// several entries, so they come after the project, trash and backup checks.
			projectExplorer.ContextMenuInstructions = new List<(Func<List<FileEntry>, bool> condition, Func<List<FileEntry>, MenuFlyout> contextMenu)>
			{
				(NoItemsCondition, NoItemsContextMenu),
				(TrashItemCondition, TrashItemContextMenu),
				(BackupItemCondition, BackupItemContextMenu),
				(SingleProjectFileCondition, SingleProjectContextMenu),
				(SingleItemCondition, SingleItemContextMenu),
				(MultiProjectCondition, MultiProjectMenu),
				(MultipleFolderORProjectCondition, MultipleFolderORProjectMenu),
				(MultipleFilesCondition, MultipleFilesMenu)
			};
		}


		// CONTEXT MENU CONDITIONS *********************************************************************************************
		
		// Create a new folder, or paste
		private bool NoItemsCondition(List<FileEntry> fileEntry)
		{
			// Background context menu
			return fileEntry.Count == 0; 
		}


		/// <summary>
		/// When you right click on the file list TreeView
		/// </summary>
		private MenuFlyout NoItemsContextMenu(List<FileEntry> fileEntry)
		{
			// Offers only New Folder and Paste, since nothing is selected to act on.
			return new MenuFlyout()
			{
				Items =
						{
							AddToContextMenu(Labels.GetLabel("ProjectExplorer_ToolTip_CreateNewFolderToolTip"), "NewFolder", () =>
							{
								projectExplorer.CreateNewFolder();
							}),
							AddToContextMenu(Labels.GetLabel("ProjectExplorer_ContextMenu_Paste"), "ProjectsIcon", () =>
							{
								projectExplorer.Paste();
							})
			
						}
			};
		}


		// Single Project file (Can open, rename, copy, cut, paste ...)
		private bool SingleProjectFileCondition(List<FileEntry> fileEntry)
		{
			// True only for exactly one entry whose Tag holds a loaded analysis.
			if (fileEntry.Count == 1)
			{
				var item = fileEntry[0];

				// Live or no Live
				var dbanalysis = item.Tag as DBVideoAnalysis;

				return dbanalysis != null;
			}

			return false;
		}

		/// <summary>
		/// Builds the full project menu. Resume appears only for live projects; Draw appears for
		/// every project. Then come rename, copy/cut and delete, the export and source-video
		/// submenus, and copy or move to other storages.
		/// </summary>
		private MenuFlyout SingleProjectContextMenu(List<FileEntry> fileEntry)
		{
			var item = fileEntry[0];

			// Live or no Live
			var dbanalysis = item?.Tag as DBVideoAnalysis;

			var menu = new MenuFlyout();

			if (dbanalysis == null || item == null)
				return menu;


			// Menu item - Resume Analysis
			if (dbanalysis.Type == DBVideoAnalysis.TYPE_LIVE)
			{
				menu.Items.Add(AddToContextMenu(Labels.GetLabel("AnalysisList_Menu_ResumeAnalysis"), "AnalyserIcon", () =>
				{
					// Passing true or false sets the view mode directly instead of deriving it
					// from the project type in OpenSingleProject.
					OpenSingleProject(item.Item.Path, true);
				}));
			}

			menu.Items.Add(AddToContextMenu(Labels.GetLabel("AnalysisList_Menu_Draw"), "TelestratorIcon", () =>
			{
				OpenSingleProject(item.Item.Path, false);
			}));

			menu.Items.Add(AddToContextMenu(Labels.GetLabel("AnalysisList_Menu_RenameAnalysis"), "TextIcon", () =>
			{
				item.ActivateRename();
			}));

			AddCopyPasteBlock(menu, fileEntry);

			AddExportMenu(menu, dbanalysis, item);
			
			AddSourceVideoMenu(menu, dbanalysis, item);

			AddCopyMoveInterface(menu, fileEntry);

			return menu;
		}



		// Trash Folder - Can only delete, or empty list 
		private bool TrashItemCondition(List<FileEntry> fileEntry)
		{
			if (fileEntry.Count != 1)
				return false;

			var item = fileEntry[0].Item;

			// Matches the trash folder or the backup folder itself, when it is selected alone.
			// These special folders get only a delete item.
			return item.IsDirectory && (item.Path == FileExplorer_.TrashPath || item.Path == FileExplorer_.BackupPath);
		}


		private MenuFlyout TrashItemContextMenu(List<FileEntry> fileEntry)
		{
			var item = fileEntry[0];

			return new MenuFlyout()
			{
				Items =
						{
							AddToContextMenu(Labels.GetLabel("ProjectExplorer_ContextMenu_Delete"), "DeleteAnalysisIcon", () =>
							{
								// Deletes the folder outright instead of moving it to the trash.
								projectExplorer.DeleteSingleItem(item);
							})
						}
			};
		}



		// Backup Items - can copy and delete
		private bool BackupItemCondition(List<FileEntry> fileEntry)
		{
			// True when every selected entry is inside the backup folder. A selection that mixes
			// backup and other entries is left to the later conditions.
			if (fileEntry.Count > 0)
				return fileEntry.All(InBackup);

			return false;
		}

		private MenuFlyout BackupItemContextMenu(List<FileEntry> fileEntry)
		{
			var menu = new MenuFlyout();

			menu.Items.Add(AddToContextMenu(Labels.GetLabel("ProjectExplorer_ContextMenu_Copy"), "copyIcon", () =>
			{
				// The second argument true means copy; AddCopyPasteBlock passes false for cut.
				// Backup entries can be copied out but not cut.
				projectExplorer.Copy(fileEntry, true);
			}));


			// One entry is deleted by reference. Several use DeleteSelected, which acts on the
			// explorer's selection rather than on the list passed in here.
			if (fileEntry.Count == 1)
			{
				menu.Items.Add(AddToContextMenu(Labels.GetLabel("ProjectExplorer_ContextMenu_Delete"), "DeleteAnalysisIcon", () =>
				{
					projectExplorer.DeleteSingleItem(fileEntry[0]);
				}));
			}
			else
			{
				menu.Items.Add(AddToContextMenu(Labels.GetLabel("ProjectExplorer_ContextMenu_Delete"), "DeleteAnalysisIcon", () =>
				{
					projectExplorer.DeleteSelected();
				}));
			}

			return menu;
		}





		// Take care of the rest of the files

		// Just Copy, paste, rename

		private bool SingleItemCondition(List<FileEntry> fileEntry)
		{
			// Fallback for one entry of any kind that did not match the more specific conditions
			// above.
			return fileEntry.Count == 1;
		}

		private MenuFlyout SingleItemContextMenu(List<FileEntry> fileEntry)
		{
			var item = fileEntry[0];

			var menu = new MenuFlyout();

			menu.Items.Add(AddToContextMenu(Labels.GetLabel("AnalysisList_Menu_RenameAnalysis"), "TextIcon", () =>
			{
				item.ActivateRename();
			}));

			AddCopyPasteBlock(menu, fileEntry);

			AddCopyMoveInterface(menu, fileEntry);

			// Just zip the folders if you like
			if (item.Item.IsDirectory)
			{
				// Only a single folder can be zipped from this menu; a single plain file cannot.
				AddExportToZip(menu);
			}

			return menu;
		}




		// Multiple projects, or combined projects

		private bool MultiProjectCondition(List<FileEntry> fileEntry)
		{
			// Needs at least two entries, and every one must carry a loaded analysis in its Tag.
			if (fileEntry.Count <= 1)
				return false;


			foreach (var fe in fileEntry)
			{
				if (fe.Tag as DBVideoAnalysis == null)
					return false;
			}

			return true;
		}

		private MenuFlyout MultiProjectMenu(List<FileEntry> fileEntry)
		{
			var menu = new MenuFlyout();

			// Every tagged entry is read again in full. A failed read is logged and recorded with
			// a null analysis, so CombinedProjectSelection.Choose can list it as not loaded
			// instead of dropping it unseen.
			menu.Items.Add(AddToContextMenu(Labels.GetLabel("ProjectExplorer_ContextMenu_OpenCombinedProject"), "TelestratorIcon", async () =>
			{
				// Load the selected projects, and open the usable ones as a combined project
				var selected = new List<(string title, DBVideoAnalysis? analysis)>();

				foreach (var fe in fileEntry)
				{
					if (fe.Tag is not DBVideoAnalysis)
						continue;

					DBVideoAnalysis? project = null;
					try
					{
						project = await LoadDBVideoAnalysisFromPath(fe.Item.Path, true);
					}
					catch (Exception ex)
					{
						VideoAnalyserApplication.Log($"Open as combined project: loading {fe.Item.Path} failed: {ex.Message}");
					}

					selected.Add((fe.DisplayName, project));
				}

				// Choose splits the entries into Usable and Skipped. Skipped holds title and
				// reason pairs, and CanOpen decides whether the dialog is shown at all.
				var selection = CombinedProjectSelection.Choose(selected);

				if (selection.Skipped.Count > 0)
				{
					foreach (var (title, reason) in selection.Skipped)
						VideoAnalyserApplication.Log($"Open as combined project: left out \"{title}\", {reason}");

					// The left-out projects are logged and reported before the CanOpen check, so
					// the user sees the message even when nothing opens.
					var lines = selection.MessageLines(
						Labels.GetLabel("ProjectExplorer_CombinedProject_LeftOut"),
						Labels.GetLabel("ProjectExplorer_CombinedProject_NotLoaded"),
						Labels.GetLabel("ProjectExplorer_CombinedProject_NeedsTwo"));

					await viewModel.DialogService.ShowOkMessageBox(
						Labels.GetLabel("ProjectExplorer_ContextMenu_OpenCombinedProject"),
						string.Join("\n", lines));
				}

				if (!selection.CanOpen)
					return;

				// The new-project dialog starts with the usable analyses already listed.
				var vm = new NewAnalysisProjectDialogViewModel
				{
					AnalysisList = selection.Usable
				};

				await OpenCombinedProject(vm);
			}));


			AddCopyPasteBlock(menu, fileEntry);

			AddCopyMoveInterface(menu, fileEntry);

			AddExportToZip(menu);

			return menu;
		}


		// Multiple folders, or a mix of folders and projects, can be copied, moved between
		// storage interfaces, and zipped. As soon as any selected entry is a standalone file,
		// the multiple files menu is used instead.
		private bool MultipleFolderORProjectCondition(List<FileEntry> fileEntry)
		{
			// Example: two folders and a project give true; a folder and a file with no analysis
			// Tag give false, which leaves the selection to MultipleFilesCondition.
			if (fileEntry.Count <= 1)
				return false;

			foreach (var fe in fileEntry)
			{
				if (fe.Item.IsDirectory)
					continue;

				if (fe.Tag as DBVideoAnalysis != null)
					continue;

				return false;
			}

			return true;
		}


		private MenuFlyout MultipleFolderORProjectMenu(List<FileEntry> fileEntry)
		{
			var menu = new MenuFlyout();

			AddCopyPasteBlock(menu, fileEntry);

			AddCopyMoveInterface(menu, fileEntry);

			AddExportToZip(menu);

			return menu;
		}

		/// <summary>
		/// Any selection of two or more entries.
		/// </summary>
		private bool MultipleFilesCondition(List<FileEntry> fileEntry)
		{
			return fileEntry.Count > 1;
		}


		private MenuFlyout MultipleFilesMenu(List<FileEntry> fileEntry)
		{
			var menu = new MenuFlyout();

			AddCopyPasteBlock(menu, fileEntry);

			AddCopyMoveInterface(menu, fileEntry);

			return menu;
		}

		
		/// <summary>
		/// The storage, the selection and the current location are read when the item is clicked,
		/// not when the menu is built. The zip therefore reflects the tab and selection at that
		/// moment.
		/// </summary>
		private void AddExportToZip(MenuFlyout menu)
		{
			menu.Items.Add(AddToContextMenu(Labels.GetLabel("ProjectExplorer_ContextMenu_ExportProjectTozip"), "ImportFileIcon", () =>
			{
				int tabIndex = storageControl.SelectedIndex;

				var repo = VideoAnalyserApplication.AnalysisRepos[tabIndex];

				var storageInterface = repo.GetStorageInterface();

				if (storageInterface == null)
					return;

				SaveToZip(storageInterface, projectExplorer.SelectedItems, projectExplorer.CurrentLocation);
			}));
		}


		/// <summary>
		/// Copy/Cut/Delete for a selection of files
		/// </summary>
		/// <param name="menu"></param>
		/// <param name="fileEntry"></param>
		private void AddCopyPasteBlock(MenuFlyout menu, List<FileEntry> fileEntry)
		{
			// Copy and Cut share the explorer's Copy; the bool picks copy (true) or cut (false).
			// For several entries, DeletesOutright on the first entry's path alone chooses between
			// deleting and trashing the whole selection.
			menu.Items.Add(AddToContextMenu(Labels.GetLabel("ProjectExplorer_ContextMenu_Copy"), "copyIcon", () =>
			{
				projectExplorer.Copy(fileEntry, true);
			}));


			menu.Items.Add(AddToContextMenu(Labels.GetLabel("ProjectExplorer_ContextMenu_Cut"), "ScissorsRightIcon", () =>
			{
				projectExplorer.Copy(fileEntry, false);
			}));


			if (fileEntry.Count == 1)
			{
				var item = fileEntry[0];
				
				if (FileExplorer_.DeletesOutright(item.Item.Path))
				{
					menu.Items.Add(AddToContextMenu(Labels.GetLabel("ProjectExplorer_ContextMenu_Delete"), "DeleteAnalysisIcon", () =>
					{
						projectExplorer.DeleteSingleItem(item);
					}));
				}
				else
				{
					menu.Items.Add(AddToContextMenu(Labels.GetLabel("ProjectExplorer_ContextMenu_Trash"), "DeleteDrawingIcon", () =>
					{
						projectExplorer.MoveSingleItemToTrash(item);
					}));
				}
			}
			else if (fileEntry.Count > 1)
			{
				if (FileExplorer_.DeletesOutright(fileEntry[0].Item.Path))
				{
					menu.Items.Add(AddToContextMenu(Labels.GetLabel("ProjectExplorer_ContextMenu_Delete"), "DeleteAnalysisIcon", () =>
					{
						projectExplorer.DeleteSelected();
					}));
				}
				else
				{
					menu.Items.Add(AddToContextMenu(Labels.GetLabel("ProjectExplorer_ContextMenu_Trash"), "DeleteDrawingIcon", () =>
					{
						projectExplorer.MoveSelectedToTrash();
					}));
				}
			}
		}

		/// <summary>
		/// Adds Copy To and Move To submenus with one item for each other repository. The current
		/// repository is skipped by comparing GetStorageInfo with
		/// VideoAnalyserApplication.AnalysisRepo. The submenu items themselves do nothing; their
		/// children do the work.
		/// </summary>
		private void AddCopyMoveInterface(MenuFlyout menu, List<FileEntry> fileEntry)
		{
			// --- Copy to ---
			var copySubmenu = AddToContextMenu(Labels.GetLabel("ProjectsView_MenuItem_CopyTo"), "copyIcon", () => { });
			// --- Move to ---
			var moveSubmenu = AddToContextMenu(Labels.GetLabel("ProjectsView_MenuItem_MoveTo"), "moveIcon", () => { });

			var repos = VideoAnalyserApplication.AnalysisRepos;
			var current = VideoAnalyserApplication.AnalysisRepo;

			foreach (var repo in repos)
			{
				// skip current repo
				if (repo.GetStorageInfo() == current.GetStorageInfo())
					continue;

				string repoName = repo.GetName();


				// --- Copy actions ---
				copySubmenu.Items.Add(AddToContextMenu(
					repoName,
					"",
					async () =>
					{
						// The target repository is connected before its storage interface is
						// fetched, as in ShowStorageTabAsync.
						await repo.Connect();
						projectExplorer.TransferSelectedFilesBetweenInterfaces(repo.GetStorageInterface());
					}));

				// --- Move actions ---
				moveSubmenu.Items.Add(AddToContextMenu(
					repoName,
					"",
					async () =>
					{
						await repo.Connect();
						// Move deletes the selection only when the transfer returns true, so a
						// failed transfer leaves the originals in place.
						if (await projectExplorer.TransferSelectedFilesBetweenInterfaces(repo.GetStorageInterface()))
						{
							projectExplorer.DeleteSelected();
						}
					}));
			}

			// Both submenus are filled in the same loop and have the same count. They are added
			// only when at least one other repository exists.
			if (copySubmenu.Items.Count > 0)
            {
				// --- Append submenus to the main context menu ---
				menu.Items.Add(copySubmenu);
				menu.Items.Add(moveSubmenu);
			}


		}
		

		/// <summary>
		/// Export submenu. The statistics items are left out for draw projects. Each item reads the
		/// file again in full when clicked, so the export uses the file as it is on the storage at
		/// that moment.
		/// </summary>
		private void AddExportMenu(MenuFlyout menu, DBVideoAnalysis dbVideoAnalysis, FileEntry item)
		{
			// Export Submenu
			var submenu = AddToContextMenu(Labels.GetLabel("ProjectsView_MenuItem_Export"), "ExportAnalysisIcon", () => { });

			// Statistics
			if (CanExecuteExportAnalysisStatisticsCommand(dbVideoAnalysis))
			{
				submenu.Items.Add(AddToContextMenu(Labels.GetLabel("AnalysisList_Menu_ExportStatistics"), "ExportStatisticsIcon", async () =>
				{
					DBVideoAnalysis? newdbVideoAnalysis = await LoadDBVideoAnalysisFromPath(item.Item.Path, true);

					if (newdbVideoAnalysis != null)
						ExportAnalysisStatisticsCommand(newdbVideoAnalysis);
				}));

				submenu.Items.Add(AddToContextMenu(Labels.GetLabel("AnalysisList_Menu_ExportStatisticsHtml"), "ExportStatisticsIcon", async () =>
				{
					DBVideoAnalysis? newdbVideoAnalysis = await LoadDBVideoAnalysisFromPath(item.Item.Path, true);

					if (newdbVideoAnalysis != null)
						AnalysisStatisticsHtml.ExportAndOpen(newdbVideoAnalysis, null);
				}));
			}

			// Analysis
			submenu.Items.Add(AddToContextMenu(Labels.GetLabel("AnalysisList_Menu_ExportAnalysis"), "ExportAnalysisIcon", () =>
			{
				ExportAnalysisCommand(dbVideoAnalysis, item.Item.Path);
			}));


			menu.Items.Add(submenu);
		}

		/// <summary>
		/// Added only when the project has a source video path. Replace Video Source reloads the
		/// project from its path, sets the new path and writes it back through SaveItem, which
		/// keeps the compression that the file name calls for.
		/// </summary>
		private void AddSourceVideoMenu(
			MenuFlyout menu,
			DBVideoAnalysis dbVideoAnalysis,
			FileEntry item)
		{
			if (dbVideoAnalysis == null || string.IsNullOrEmpty(dbVideoAnalysis.VideoFilePath))
				return;

			var submenu = AddToContextMenu(
				Labels.GetLabel("ProjectsView_MenuItem_SourceVideo"), "FolderIcon", () => { });

			// Replace Video Source
			submenu.Items.Add(AddToContextMenu(Labels.GetLabel("ReplaceVideoSource_Title"), "replaceIcon", () =>
			{
				var viewmodel = new ReplaceVideoSourceDialog(
					dbVideoAnalysis.VideoFilePath,
					async (newPath) =>
					{
						var repo = VideoAnalyserApplication.AnalysisRepo;

						var va = await LoadDBVideoAnalysisFromPath(item.Item.Path, true);
						if (va == null)
							return;

						va.VideoFilePath = newPath;

						await SaveItem(va, item.Item.Path);
					});

				VideoAnalyserApplication.DialogService.ShowDialog(viewmodel);
			}));

			var copyMenuItem = BuildCopySourceVideoPathMenuItem(dbVideoAnalysis);
			if (copyMenuItem is not null)
				submenu.Items.Add(copyMenuItem);

			var openMenuItem = BuildOpenSourceVideoMenuItem(dbVideoAnalysis);
			if (openMenuItem is not null)
				submenu.Items.Add(openMenuItem);
				
			var playMenuItem = BuildPlaySourceVideoMenuItem(dbVideoAnalysis);
			if (playMenuItem is not null)
				submenu.Items.Add(playMenuItem);

			menu.Items.Add(submenu);
		}


		private MenuItem? BuildOpenSourceVideoMenuItem(DBVideoAnalysis dbVideoAnalysis)
		{
			if (dbVideoAnalysis == null || string.IsNullOrEmpty(dbVideoAnalysis.VideoFilePath))
				return null;

			return AddToContextMenu(
				Labels.GetLabel("ProjectsView_MenuItem_OpenSource"), "FolderIcon",
				() =>
				{
					// VideoFilePath is read again when the item is clicked, so it is checked again
					// here.
					if (dbVideoAnalysis == null || string.IsNullOrEmpty(dbVideoAnalysis.VideoFilePath))
						return;

					string videoPath = dbVideoAnalysis.VideoFilePath;

					if (!videoPath.StartsWith("http://") && !videoPath.StartsWith("https://"))
					{
						if (!File.Exists(videoPath))
							return;

						var folder = Path.GetDirectoryName(videoPath);
						if (folder == null)
							return;

						// Open the folder that holds the video file
						Process.Start(new ProcessStartInfo
						{
							FileName = folder,
							UseShellExecute = true
						});
					}
					else
					{
						// open link instead
						VideoAnalyser.Infrastructure.Resources.ResourceManager.UrlOpener(videoPath);
					}
				});
		}

		private MenuItem? BuildPlaySourceVideoMenuItem(DBVideoAnalysis dbVideoAnalysis)
		{
			if (dbVideoAnalysis == null || string.IsNullOrEmpty(dbVideoAnalysis.VideoFilePath))
				return null;

			return AddToContextMenu(
				Labels.GetLabel("ProjectsView_MenuItem_PlaySource"), "PlaySelectedActionsIcon",
				() =>
				{
					if (dbVideoAnalysis == null || string.IsNullOrEmpty(dbVideoAnalysis.VideoFilePath))
						return;

					string videoPath = dbVideoAnalysis.VideoFilePath;

					if (!videoPath.StartsWith("http://") && !videoPath.StartsWith("https://"))
					{
						if (!File.Exists(videoPath))
							return;

						VideoAnalyserApplication.NavigationService.PlayVideo(videoPath);
					}
					else
					{
						// play url
						VideoAnalyserApplication.NavigationService.PlayVideo(videoPath);
					}
				});
		}

		/// <summary>
		/// Copies the raw path or link to the clipboard of this view's top level. Nothing happens
		/// if the view is not attached to a window.
		/// </summary>
		private MenuItem? BuildCopySourceVideoPathMenuItem(DBVideoAnalysis dbVideoAnalysis)
		{
			if (dbVideoAnalysis == null || string.IsNullOrEmpty(dbVideoAnalysis.VideoFilePath))
				return null;

			return AddToContextMenu(
				Labels.GetLabel("ProjectsView_MenuItem_CopySourcePath"), "copyIcon",
				async () =>
				{
					IClipboard? clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
					if (clipboard is not null)
						await clipboard.SetTextAsync(dbVideoAnalysis.VideoFilePath);
				});
		}

		/// <summary>
		/// Statistics export is offered for every type except draw projects.
		/// </summary>
		private bool CanExecuteExportAnalysisStatisticsCommand(DBVideoAnalysis parameter)
		{
			// Do not export statistics from draw projects
			if (parameter.Type == DBVideoAnalysis.TYPE_DRAW)
				return false;


			return true;
		}

		/// <summary>
		/// Asks for a target file named after the title, then builds a workbook with
		/// AnalysisStatistics and saves it through ClosedXML. An empty or null selection writes
		/// nothing.
		/// </summary>
		private void ExportAnalysisStatisticsCommand(DBVideoAnalysis parameter)
		{
			string fileName = parameter.Title;

			Dispatcher.UIThread.InvokeAsync(async () =>
			{
				string selectedFile = await viewModel.DialogService.ShowExportAnalysisStatisticsDialog(fileName);

				if (!string.IsNullOrEmpty(selectedFile))
				{
					try
					{
						var repo = VideoAnalyserApplication.AnalysisRepo;

						AnalysisStatistics analysisStatistics = new AnalysisStatistics();
						var workbook = analysisStatistics.Create(parameter);
						workbook.SaveAs(selectedFile);
					}
					catch (Exception ex)
					{
					}
				}
			});
		}

		/// <summary>
		/// Suggests the title as the file name, then reads the project again in full from its
		/// storage path and writes it to the chosen local file with
		/// AnalysisRepository.SaveAnalysisToLocalFile.
		/// </summary>
		private void ExportAnalysisCommand(DBVideoAnalysis parameter, StoragePath path)
		{
			string fileName = parameter.Title;

			Dispatcher.UIThread.InvokeAsync(async () =>
			{
				string selectedFile = await viewModel.DialogService.ShowExportAnalysisToXmlDialog(
					Labels.GetLabel("AnalysisExportXmlDialog_Title"), fileName);

				if (!string.IsNullOrEmpty(selectedFile))
				{
					var repo = VideoAnalyserApplication.AnalysisRepo;

					DBVideoAnalysis? exportData = await LoadDBVideoAnalysisFromPath(path, true);

					if (exportData != null)
						AnalysisRepository.SaveAnalysisToLocalFile(exportData, selectedFile);
				}
			});
		}

		private void AddAdditionalOperationConditionList()
		{
			// Pairs of an async test and the operation that decorates the entry. The project test
			// comes first, the trash and backup tests come before the general folder test, and
			// BasicFileOperationTest always returns true, which makes it the fallback for any
			// other file.
			projectExplorer.AdditionalFileOperations = [
				(ProjectXMLTestAsync, ProjectXMLOperation),
				(BackupFolderOperationTest, BackupFolderOperation),
				(TrashFolderOperationTest, TrashFolderOperation),
				(BasicFolderOperationTest, BasicFolderOperation),
				(BasicFileOperationTest, BasicFileOperation),
			];
		}

		/// <summary>
		/// Reads the project with its actions and stores the result in the entry's tag. Later menus,
		/// filters, search and opening rely on that tag.
		/// </summary>
		private async Task<bool> ProjectXMLTestAsync(FileEntry fileEntry)
		{
			// Returns false for folders and for files whose name is not a project file name.
			// Otherwise the Tag is set to whatever the load returned, null included. An exception
			// returns false and leaves the Tag unchanged.
			if (fileEntry.Item.IsDirectory)
				return false;

			StoragePath path = fileEntry.Item.Path;

			if (!AnalysisRepository.IsProjectFileName(path.Name))
			   return false;


			// Read the whole file: the search looks into its actions
			try
			{
				var dbanalysis = await LoadDBVideoAnalysisFromPath(fileEntry.Item.Path, true);
				fileEntry.Tag = dbanalysis;

				return dbanalysis != null;
			}
			catch
			{
				return false;
			}
		}


		/// <summary>
		/// Reads a project through the storage interface of the selected tab and parses it with
		/// AnalysisRW.Load. Returns null when that tab has no interface. Download and parse errors
		/// are not caught here, so callers handle them.
		/// </summary>
		private async Task<DBVideoAnalysis?> LoadDBVideoAnalysisFromPath(StoragePath path, bool loadFull)
		{
			int tabIndex = storageControl.SelectedIndex;

			var repo = VideoAnalyserApplication.AnalysisRepos[tabIndex];

			var storageInterface = repo.GetStorageInterface();

			if (storageInterface == null)
				return null;
			

			// Choose Full, or Partial load
			using (var memoryStream = new MemoryStream())
			{
				var isGzipped = AnalysisRepository.IsGzippedProjectFileName(path.Name);

				// For plain files, a partial load only reads the start of the file.
				// Gzipped files are always downloaded whole.
				if (!loadFull && !isGzipped)
				{
					// A partial read of a plain file fetches only bytes 0 to 600 of the file; the
					// full-load flag passed to AnalysisRW.Load tells it how much to parse.
					using (var stream = await storageInterface.StreamRange(path, 0L, 600L))
						await stream.CopyToAsync(memoryStream);
				}
				else
				{
					await storageInterface.Download(path, memoryStream);
				}

				// The copy leaves the position at the end, so the stream is rewound before parsing
				// or decompressing.
				memoryStream.Seek(0, SeekOrigin.Begin);

				// Gzipped project file
				if (isGzipped)
				{
					// Decompress and load project file
					using (var decompressionStream = new GZipStream(memoryStream, CompressionMode.Decompress))
						return AnalysisRW.Load(decompressionStream, loadFull);
				}


				// Load project file as is
				return AnalysisRW.Load(memoryStream, loadFull);
			}
		}


		/// <summary>
		/// Handle project files
		/// </summary>
		/// <param name="fileEntry"></param>
		private void ProjectXMLOperation(FileEntry fileEntry)
		{
			// Decorates a project entry from the analysis that the test stored in its Tag. Types
			// other than live, draw and combined keep the explorer's default icon.
			var va = (fileEntry.Tag as DBVideoAnalysis);

			if (va == null)
				return;

			if (!InBackup(fileEntry))
			{
				// A factory: the quick-action grid is built only when the explorer asks for it,
				// and never for backup entries.
				fileEntry.SecondGridContent = () => CreateAnalysisActionsGrid(va, fileEntry.Item.Path);
			}


			// Set icon
			switch (va.Type)
			{
				case DBVideoAnalysis.TYPE_LIVE:
					fileEntry.IconImageData = analysisProjectSVG;
					break;

				case DBVideoAnalysis.TYPE_DRAW:
					fileEntry.IconImageData = drawProjectSVG;
					break;

				case DBVideoAnalysis.TYPE_COMBINED:
					fileEntry.IconImageData = combinedProjectSVG;
					break;
			}

			// Set title
			fileEntry.DisplayName = va.Title;


			// Validate file name - title - when user edits name
			fileEntry.ValidateName = ValidateTitleName;


			if (!InBackup(fileEntry))
			{
				// Renaming a project changes the title inside the file, not the file name, and
				// then refreshes that entry's location so the new title is read back.
				fileEntry.RenameTask = async (s) =>
				{
					// Write the new title into the analysis file on the storage
					await RenameProjectTitleOnDisk(fileEntry.Item.Path, s);

					// Refresh from location, and re-create new list
					await projectExplorer.RefreshListPartial(fileEntry.Item.Path);
				};
			}


			// Date created
			fileEntry.CreatedAt = va.CreationDate;
		}


		// Project title - may be any non-empty text, as long as it has no control characters
		private static string? ValidateTitleName(string name)
		{
			// Returns null when the name is valid, or else a localised error text. Example: "Match
			// 1" passes; "a\tb" fails, because a tab is 0x09, which is at most 0x1F.
			if (string.IsNullOrWhiteSpace(name))
				return Labels.GetLabel("Rename_NameEmpty");

			foreach (char ch in name)
			{
				if (ch <= '\x1F' || ch == '\x7F')
					return Labels.GetLabel("Rename_InvalidCharacters");
			}

			return null;
		}


		// Ordinary file and folder names, as enforced by the storage interface helpers
		private static string? ValidateFilenameName(string name)
		{
			// Maps the storage helpers' result to null for OK, the empty-name text for Empty, and
			// the invalid-characters text for anything else.
			switch (StorageInterfaces.Helpers.ValidateFilename(name))
			{
				case StorageInterfaces.Helpers.EntryNameResult.OK:
					return null;

				case StorageInterfaces.Helpers.EntryNameResult.Empty:
					return Labels.GetLabel("Rename_NameEmpty");

				default:
					return Labels.GetLabel("Rename_InvalidCharacters");
			}
		}


		// Trash folder
		private async Task<bool> TrashFolderOperationTest(FileEntry fileEntry)
		{
			// Matches only the trash folder itself, by comparing its path with
			// FileExplorer_.TrashPath.
			return fileEntry.Item.IsDirectory && fileEntry.Item.Path == FileExplorer_.TrashPath;
		}

		/// <summary>
		/// The name is taken from a Windows label on Windows and from another label elsewhere.
		/// Dates and the more-options button are hidden, and the rename task does nothing, so the
		/// folder keeps its name.
		/// </summary>
		private void TrashFolderOperation(FileEntry fileEntry)
		{
			string trash = "";

			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				// Set title
				trash = Labels.GetLabel("ProjectExplorer_Trash_Win");
			}
			else
			{
				// Set title
				trash = Labels.GetLabel("ProjectExplorer_Trash_Mac");
			}

			fileEntry.DisplayName = trash;
			
			// Set icon
			fileEntry.IconImageData = trashSVG;
			fileEntry.IsCreatedDateVisible = false;
			fileEntry.IsModifiedDateVisible = false;
			fileEntry.IsMoreOptionsButtonVisible = false;
			fileEntry.RenameTask = async (s) =>
			{
			};
		}

		// Backup folder
		private async Task<bool> BackupFolderOperationTest(FileEntry fileEntry)
		{
			// Matches only the backup folder itself, by comparing its path with
			// FileExplorer_.BackupPath.
			return fileEntry.Item.IsDirectory && fileEntry.Item.Path == FileExplorer_.BackupPath;
		}

		/// <summary>
		/// Same treatment as the trash folder: fixed localised name, own icon, no dates or options,
		/// and a rename task that does nothing.
		/// </summary>
		private void BackupFolderOperation(FileEntry fileEntry)
		{
			// Set title
			fileEntry.DisplayName = Labels.GetLabel("ProjectExplorer_Backup");

			// Set icon
			fileEntry.IconImageData = backupSVG;
			fileEntry.IsCreatedDateVisible = false;
			fileEntry.IsModifiedDateVisible = false;
			fileEntry.IsMoreOptionsButtonVisible = false;
			fileEntry.RenameTask = async (s) =>
			{
			};
		}


		// Entries inside the backup folder
		private static bool InBackup(FileEntry fileEntry)
        {
			// True when FileExplorer_.BackupPath is a prefix of the entry's path. Entries inside
			// the backup folder cannot be opened, renamed or given quick actions here.
			return FileExplorer_.BackupPath.IsPrefixOf(fileEntry.Item.Path);
        }


		// Regular folder
		private async Task<bool> BasicFolderOperationTest(FileEntry fileEntry)
		{
			// Any folder that was not matched as trash or backup earlier in the list.
			return fileEntry.Item.IsDirectory;
		}
		
		/// <summary>
		/// Folders are validated like ordinary file names. Outside the backup folder, renaming goes
		/// through the explorer's RenameFileEntry.
		/// </summary>
		private void BasicFolderOperation(FileEntry fileEntry)
		{
			// Set icon
			fileEntry.IconImageData = StringToIImageResolver.GetIconDrawingPath("FiledFolderIcon");


			// Validate file name - folders share the restrictions of ordinary file names
			fileEntry.ValidateName = ValidateFilenameName;


			if (!InBackup(fileEntry))
			{
				// rename task, changes from old to new folder name
				fileEntry.RenameTask = async (s) =>
				{
					await projectExplorer.RenameFileEntry(fileEntry, s);
				};
			}
		}


		// Regular file
		private async Task<bool> BasicFileOperationTest(FileEntry fileEntry)
		{
			// Other
			return true;
		}

		/// <summary>
		/// Files that are neither projects nor special folders keep their file name. Validation and
		/// renaming work as for folders.
		/// </summary>
		private void BasicFileOperation(FileEntry fileEntry)
		{
			// Validate file name
			fileEntry.ValidateName = ValidateFilenameName;


			if (!InBackup(fileEntry))
			{
				fileEntry.RenameTask = async (s) =>
				{
					await projectExplorer.RenameFileEntry(fileEntry, s);
				};
			}
		}

		/// <summary>
		/// Four filters: folders, then live, draw and combined projects. The project filters read
		/// the Tag, so an entry whose file could not be loaded never matches a project type.
		/// </summary>
		private void AddItemTypeFilter()
		{
			// Filter
			Func<FileEntry, int, bool> typefilter = (fe, type) =>
			{
				return fe.Tag is DBVideoAnalysis analysis && analysis.Type == type;
			};


			projectExplorer.UpdateFilterList([
				(Labels.GetLabel("ProjectExplorer_Filter_Folder"), FileEntryView.folderSVG, (fe) =>
				{
					return (fe.Item.IsDirectory);
				}, false),

				(Labels.GetLabel("ProjectExplorer_Filter_AnalysisProject"), analysisProjectSVG, (fe) =>
				{
					return typefilter(fe, DBVideoAnalysis.TYPE_LIVE);
				}, false),
													
				(Labels.GetLabel("ProjectExplorer_Filter_DrawProject"), drawProjectSVG, (fe) =>
				{
					return typefilter(fe, DBVideoAnalysis.TYPE_DRAW);
				}, false),
				
				(Labels.GetLabel("ProjectExplorer_Filter_CombinedProject"), combinedProjectSVG, (fe) =>
				{
					return typefilter(fe, DBVideoAnalysis.TYPE_COMBINED);
				}, false),
			]);
		}

		// *********************************************************************************************************************
		private async Task SaveItem(DBVideoAnalysis va, StoragePath savePath)
		{
			using (var memoryStream = new MemoryStream())
			{
				AnalysisRW.Save(memoryStream, va);

				memoryStream.Seek(0, SeekOrigin.Begin);

				MemoryStream streamToCopy = memoryStream;

				if (AnalysisRepository.IsGzippedProjectFileName(savePath.Name))
				{
					var compressedStream = new MemoryStream();
					// leaveOpen is true so compressedStream stays usable after the GZipStream is
					// disposed. Disposing it writes the last gzip block before the rewind.
					using (var gzipStream = new GZipStream(compressedStream, CompressionLevel.Optimal, true))
					{
						await memoryStream.CopyToAsync(gzipStream);
					}
					compressedStream.Seek(0, SeekOrigin.Begin);
					streamToCopy = compressedStream;
				}

				streamToCopy.Seek(0, SeekOrigin.Begin);

				int tabIndex = storageControl.SelectedIndex;

				var repo = VideoAnalyserApplication.AnalysisRepos[tabIndex];

				var storageInterface = repo.GetStorageInterface();
				if (storageInterface != null)
				{
					await storageInterface.Upload(streamToCopy, savePath);
				}
				streamToCopy.Dispose();
			}
		}

		// Replace the title held within an analysis file on the storage.
		// Works on plain text and gzipped analysis files.
		private async Task RenameProjectTitleOnDisk(StoragePath path, string newTitle)
		{
			if (string.IsNullOrWhiteSpace(newTitle))
				return;

			int tabIndex = storageControl.SelectedIndex;

			bool isGz = AnalysisRepository.IsGzippedProjectFileName(path.Name);

			var storageInterface = VideoAnalyserApplication.AnalysisRepos[tabIndex].GetStorageInterface();
			if (storageInterface == null)
				return;

			using (var downloaded = new MemoryStream())
			{
				await storageInterface.Download(path, downloaded);
				downloaded.Seek(0, SeekOrigin.Begin);

				byte[] xmlBytes;
				if (isGz)
				{
					using (var gz = new GZipStream(downloaded, CompressionMode.Decompress))
					using (var xml = new MemoryStream())
					{
						await gz.CopyToAsync(xml);
						xmlBytes = xml.ToArray();
					}
				}
				else
				{
					xmlBytes = downloaded.ToArray();
				}

				XDocument doc;
				using (var load = new MemoryStream(xmlBytes))
					doc = XDocument.Load(load);

				// Only a document whose root element's local name is "analysis" is rewritten; any
				// other file is left untouched.
				if (doc.Root == null || doc.Root.Name.LocalName != "analysis")
					return;

				doc.Root.SetAttributeValue("title", newTitle);

				byte[] outBytes;
				using (var save = new MemoryStream())
				{
					// Output is indented with tabs and puts each attribute on its own line.
					XmlWriterSettings settings = new XmlWriterSettings { Indent = true, IndentChars = "\t", NewLineOnAttributes = true };
					using (var writer = XmlWriter.Create(save, settings))
						doc.Save(writer);
					outBytes = save.ToArray();
				}

				using (var upload = new MemoryStream())
				{
					if (isGz)
					{
						// leaveOpen keeps the upload stream open. Disposing the gzip stream at the
						// end of this using writes its final block before the stream is rewound
						// and uploaded.
						using (var gz = new GZipStream(upload, CompressionLevel.Optimal, true))
							gz.Write(outBytes, 0, outBytes.Length);
					}
					else
					{
						upload.Write(outBytes, 0, outBytes.Length);
					}

					upload.Seek(0, SeekOrigin.Begin);
					await storageInterface.Upload(upload, path);
				}
			}
		}

		#endregion


		#region UI Questions


		/// <summary>
		/// Two rows: the tab header sized to its content, and the explorer filling the rest. The
		/// tab control is created first because the explorer's menus read storageControl; the
		/// buttons are connected last, once they exist.
		/// </summary>
		private void LoadUI()
		{
			var mainGrid = new Grid()
			{
				Margin = new(0),
				RowDefinitions = new("auto, *"),
				
			};

			Content = mainGrid;

			var filterGrid = AddTabControl();
			mainGrid.Children.Add(filterGrid);

			projectExplorer = new();
			LoadFileExplorer();
			Grid.SetRow(projectExplorer, 1); // row 1
			mainGrid.Children.Add(projectExplorer);

			ConnectButtons();
		}


		/// <summary>
		/// Builds the 64-pixel header: tabs in column 0, then the delete and open buttons on the
		/// right. The plus button is built here but hosted by the tabs' items panel.
		/// </summary>
		private Control AddTabControl()
		{
			// ------------------------------
			// MAIN GRID
			// ------------------------------
			var mainGrid = new Grid
			{
				Height = 64, // Fixed height
				Background = this.FindResource("OnceColor-Grey") as IBrush,
				ColumnDefinitions = new ColumnDefinitions("*, auto, auto")
			};

			// ------------------------------
			// TAB CONTROL
			// ------------------------------
			storageControl = new TabControl
			{
				Margin = new Thickness(0, 0, 0, 0),
				HorizontalAlignment = HorizontalAlignment.Left,
				BorderBrush = this.FindResource("OnceColor-GreyDark") as IBrush
			};

			// No margin around the tab items
			storageControl.Resources["TabControlTopPlacementItemMargin"] = new Thickness(0, 0, 0, 0);


			Grid.SetColumn(storageControl, 0);
			mainGrid.Children.Add(storageControl);
			
			// ------------------------------
			// PLUS BUTTON
			// ------------------------------
			addStorageInterfaceBorder = new Border
			{
				Cursor = new Cursor(StandardCursorType.Hand),
				IsHitTestVisible = true,
				Background = Brushes.Transparent,
				Margin = new Thickness(22, 0, 0, 0),
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center
			};


			Grid.SetColumn(addStorageInterfaceBorder, 1);

			addNewStorageInterface = new Image
			{
				Width = 15,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center
			};


			addNewStorageInterface.Source = StringToIImageResolver.Resolve("PlusIcon|OnceColor-GreyLight");

			addStorageInterfaceBorder.Child = addNewStorageInterface;

			// ------------------------------
			// Action panel
			// ------------------------------
			var actioGrid = new Grid
			{
				Margin = new Thickness(0, 0, 50, 0),
				HorizontalAlignment = HorizontalAlignment.Right,
				ColumnDefinitions = new ColumnDefinitions("auto,auto")
			};
			
			deleteButton = new Button()
			{
				Content = Labels.GetLabel("AnalysisList_Menu_DeleteAnalysis"),
				HorizontalAlignment = HorizontalAlignment.Right,
				Height = 40,
			};

			Grid.SetColumn(deleteButton, 0);

			actioGrid.Children.Add(deleteButton);

			openButton = new Button()
			{
				Content = Labels.GetLabel("ProjectsWindow_Button_Open"),
				BorderThickness = new Thickness(0),
				HorizontalAlignment = HorizontalAlignment.Right,
				Margin = new Thickness(10, 0, 0, 0),
				Height = 40,
			};

			// Style classes from the view's style include give the two buttons their look.
			deleteButton.Classes.Add("Once-DeleteProjectsButton");
			openButton.Classes.Add("Once-OpenProjectsButton"); // Standard button style


			Grid.SetColumn(openButton, 1);

			actioGrid.Children.Add(openButton);
			Grid.SetColumn(actioGrid, 2);
			mainGrid.Children.Add(actioGrid);

			return mainGrid;
		}

		/// <summary>
		/// The Delete button delegates to the explorer's DeleteShortcut; the Open button runs
		/// OpenButtonCommand.
		/// </summary>
		private void ConnectButtons()
        {
			deleteButton.Click += async (s, e) =>
			{
				await projectExplorer.DeleteShortcut();
			};

			openButton.Click += async (s, e) =>
			{
				OpenButtonCommand();
			};
		}
		
		// Open project(s)
		private async Task OpenSingleProject(StoragePath path, bool? isLiveAnalysis = null)
		{
			DBVideoAnalysis? project;
			
			try
			{
				project = await LoadDBVideoAnalysisFromPath(path, true);
			}
			catch (Exception)
			{
				projectExplorer.IsEnabled = true;
				projectExplorer.ListenToKeyBoardInput = true;
				return;
			}
				
			// Project upgrade
			if (project != null)
			{
				// ProjectUpgrade.OpenAndSave receives the current repository and Program.Backup.
				// When it reports Stopped, the project is not opened and a backup-failed message
				// is shown.
				var upgradeResult = await ProjectUpgrade.OpenAndSave(project, path,
																	 VideoAnalyserApplication.AnalysisRepo,
																	 Program.Backup);

				if (upgradeResult.Stopped)
                {
					await viewModel.DialogService.ShowOkMessageBox("", Labels.GetLabel("ProjectsView_Message_BackupFailed"));
					projectExplorer.IsEnabled = true;
					projectExplorer.ListenToKeyBoardInput = true;
					return;
				}
			}


			if (!isLiveAnalysis.HasValue)
			{
				// Type value 3 is handled like TYPE_LIVE.
				if (project?.Type == DBVideoAnalysis.TYPE_LIVE || project?.Type == 3)
				{
					isLiveAnalysis = true;
				}
				else if (project?.Type == DBVideoAnalysis.TYPE_DRAW || project?.Type == DBVideoAnalysis.TYPE_COMBINED)
				{
					isLiveAnalysis = false;
				}
				else
				{
					// For any other type the explorer is turned back on first, so the view is not
					// left disabled by the exception.
					projectExplorer.IsEnabled = true;
					projectExplorer.ListenToKeyBoardInput = true;
					throw new Exception();
				}
			}


			if (!(bool) isLiveAnalysis)
			{
				// Draw, and video play, requires video actions
				if (project?.VideoActions.Count == 0)
				{
					await viewModel.DialogService.ShowOkMessageBox("", Labels.GetLabel("PreviewPlayError"));
					projectExplorer.IsEnabled = true;
					projectExplorer.ListenToKeyBoardInput = true;
					return;
				}
			}

			// Save function
			var repo = VideoAnalyserApplication.AnalysisRepo;

			// Later saves from the opened view write the same project object back to the path it
			// was read from.
			repo.SaveFunction = async () => await repo.Save(project, path);

			if ((bool) isLiveAnalysis)
			{
				viewModel.NavigationService.ShowView("LiveAnalysis", project);
			}
			else
			{
				viewModel.NavigationService.ShowView("Draw", new List<object>() { project });
			}
		}


		// Open the selected project, or several selected projects as a combined project
		public void OpenButtonCommand()
		{
			Dispatcher.UIThread.InvokeAsync(async () =>
			{
				if (projectExplorer.SelectedFileEntry.Count == 0)
				{
					// No project selected
					await viewModel.DialogService.ShowOkMessageBox("", Labels.GetLabel("ProjectsWindow_Mesasage_NoAnalysisSelected"));
					return;
				}


				var vm = new NewAnalysisProjectDialogViewModel();
				vm.AnalysisList = new List<DBVideoAnalysis>();

				foreach (var item in projectExplorer.SelectedFileEntry)
				{
					if (item.Tag is DBVideoAnalysis && !InBackup(item))
					{
						DBVideoAnalysis? dbVideoAnalysis = await LoadDBVideoAnalysisFromPath(item.Item.Path, true);

						if (dbVideoAnalysis != null)
							vm.AnalysisList.Add(dbVideoAnalysis);
					}
				}

				// Not all items could be loaded
				if (vm.AnalysisList.Count != projectExplorer.SelectedFileEntry.Count)
					return;

                if (vm.AnalysisList.Count == 1)
				{
					var path = projectExplorer.SelectedFileEntry[0].Item.Path;

					// A single project is opened by path, so OpenSingleProject reads it again and
					// decides the mode from its type.
					OpenSingleProject(path);
				}
				else
				{
					await OpenCombinedProject(vm);
				}
			});
		}



		/// <summary>
		/// Shows the new-project dialog; a null result means nothing is created. The new project is
		/// saved and shown only when it holds at least one action.
		/// </summary>
		private async Task OpenCombinedProject(NewAnalysisProjectDialogViewModel vm)
		{
			var model = await viewModel.DialogService.ShowNewAnalysisProjectDialog(vm);

			if (model != null)
			{
				var analysis = await CreateAnalysisProject(vm);

				if (analysis != null && analysis.VideoActions != null && analysis.VideoActions.Count > 0)
				{
					var pp = VideoAnalyserApplication.AnalysisRepo;
					// A single-segment path places the file at the repository root, named from the
					// new analysis Id and the repository's extension.
					pp.SaveFunction = async () => await pp.Save(analysis, new StoragePath([analysis.Id + "." + pp.Extension]));
					pp.SaveAll();

					viewModel.NavigationService.ShowView("Draw", new List<object>() { analysis });
				}
				else
				{
					await viewModel.DialogService.ShowOkMessageBox("", "Analysis doesn't have any actions");
				}


			}
		}


		/// <summary>
		/// Builds a new combined analysis titled from the dialog. It takes each source project
		/// listed in the dialog, upgrades it, copies its chosen actions and playlists, and applies
		/// the import options from the dialog.
		/// </summary>
		private static async Task<DBVideoAnalysis?> CreateAnalysisProject(NewAnalysisProjectDialogViewModel vm)
		{
			DBVideoAnalysis analysisResult = DBVideoAnalysis.CreateNew();

			analysisResult.Title = vm.AnalysisName;
			analysisResult.Type = DBVideoAnalysis.TYPE_COMBINED;
			analysisResult.CreationDate = DateTime.Now;
			
			var pp = VideoAnalyserApplication.AnalysisRepo;

			foreach (var vm_a in vm.Lista)
			{
				var dbanalysis = vm_a.VideoAnalysis;
				if (dbanalysis != null)
				{
					// AnalysisUpgrader.Upgrade runs on the thread pool, so the UI stays responsive
					// while each source is upgraded.
					await Task.Run(() => AnalysisUpgrader.Upgrade(dbanalysis));
				}

				// Takes the actions ticked in the dialog. The null-conditional chain gives null
				// when the dialog holds no action list, and then no actions are copied unless
				// ImportAllActions is set.
				var actionlist = vm_a.Actions?.Where(a => a.IsSelected)?.ToList()?.Select(a => a.DBVideoAction)?.ToList();


				// Import video actions
				if (vm_a.ImportAllActions)
				{
					// ImportAllActions replaces the ticked selection with every action of the
					// source project.
					actionlist = dbanalysis?.VideoActions?.ToList();
				}

				if (actionlist != null)
                {
					foreach (var dbaction in actionlist)
					{
						// ImportDrawings decides whether the drawings are copied along with each
						// action.
						var dbActionCopy = DBVideoAction.CreateCopy(dbaction, vm_a.ImportDrawings);

						// Re-apply file location
						if (!string.IsNullOrEmpty(vm_a.VideoAnalysis.VideoFilePath))
						{
							dbActionCopy.VideoFilepath = vm_a.VideoAnalysis.VideoFilePath;
						}

						// Remove some action features
						if (!vm_a.ImportFavoritesGoodBadNotes)
                        {
							// Without ImportFavoritesGoodBadNotes, each copy loses its good, bad
							// and favourite marks and its remark.
							dbActionCopy.IsBad = false;
							dbActionCopy.IsGood = false;
							dbActionCopy.IsFavorite = false;
							dbActionCopy.Remark = "";
                        }


						// Actions with the same name and the same start/end time
						var videoActionsWithSameName = analysisResult.VideoActions.Where((a) =>
						{
							// A conflict needs the same name, start and end each less than 1000 ms
							// apart, and equal whole-second components. Example: 12.3 s against
							// 12.9 s differ by 600 ms and both have Seconds 12, so they match.
							// 12.9 s against 13.1 s differ by only 200 ms but have Seconds 12 and
							// 13, so they do not.
							TimeSpan aStartTime = TimeSpan.FromSeconds(a.StartTime);
							TimeSpan aEndTime = TimeSpan.FromSeconds(a.EndTime);

							TimeSpan newActionStartTime = TimeSpan.FromSeconds(dbActionCopy.StartTime);
							TimeSpan newActionEndTime = TimeSpan.FromSeconds(dbActionCopy.EndTime);


							return a.ActionName == dbActionCopy.ActionName && // Name
									Math.Abs(aStartTime.TotalMilliseconds - newActionStartTime.TotalMilliseconds) < 1000 && // Start time
									aStartTime.Seconds - newActionStartTime.Seconds == 0 &&
								    Math.Abs(aEndTime.TotalMilliseconds - newActionEndTime.TotalMilliseconds) < 1000 && //End time
									aEndTime.Seconds - newActionEndTime.Seconds == 0;
						});


						// Resolve video action name conflicts
						if (videoActionsWithSameName.Any())
						{
							// The generator is given the names of the conflicting actions, and its
							// result becomes the copy's name before the copy is added.
							UniqueNameGenerator generator = new UniqueNameGenerator(
								videoActionsWithSameName.Select(a => a.ActionName).ToList());

							dbActionCopy.ActionName = generator.CreateUniqueName(dbActionCopy.ActionName);

						}

						analysisResult.VideoActions.Add(dbActionCopy);

					}
				}


				// Playlists
				if (vm_a != null && vm_a.ImportPlaylists)
				{
					// Playlists are copied only when ImportPlaylists is set, and their drawings
					// follow ImportDrawings.
					var playlists = dbanalysis?.ActionPlaylists?.ToList();

					if (playlists != null)
					{
						foreach (var playlist in playlists)
						{
							analysisResult.ActionPlaylists.Add(DBActionPlaylist.CreateCopy(playlist,vm_a.ImportDrawings));
						}
					}
				}
			}

			return analysisResult;
		}



		/// <summary>
		/// Builds a clickable row with an 18-pixel icon column and trimmed text, both drawn in the
		/// green resource colour. OnClick runs on pointer press, and hover switches both icon and
		/// text to the other green.
		/// </summary>
		public Control AddQuickAnalysisActions(string svgIcon, string text, Func<Task> OnClick)
        {
			var resumeGrid = new Grid
			{
				Background = Brushes.Transparent,
				Cursor = new Cursor(StandardCursorType.Hand),
				IsHitTestVisible = true,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				ColumnDefinitions = new ColumnDefinitions("18,*")
			};

			var resumeImage = new Image()
			{
				Width = 18,
				Height = 18,
				Margin = new Thickness(0, 0, 0, 0),
				Source = StringToIImageResolver.Resolve(svgIcon + "|OnceColor-GreenSelected")
			};

			resumeGrid.Children.Add(resumeImage);
			
			var resumeTextBlock = new TextBlock
			{
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(3,3,3,3),
				FontSize = 14,
				Text = text,
				TextTrimming = TextTrimming.CharacterEllipsis,
				Foreground = this.FindResource("OnceColor-GreenSelected") as IBrush
			};

			Grid.SetColumn(resumeTextBlock, 1);

			resumeGrid.Children.Add(resumeTextBlock);

			// Handle action
			resumeGrid.PointerPressed += (s, e) =>
			{
				OnClick?.Invoke();
			};

			// Highlight on hover
			resumeGrid.PointerEntered += (s, e) =>
			{
				resumeTextBlock.Foreground = this.FindResource("OnceColor-Green") as IBrush;
				resumeImage.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-Green");
			};

			resumeGrid.PointerExited += (s, e) =>
			{
				resumeTextBlock.Foreground = this.FindResource("OnceColor-GreenSelected") as IBrush;
				resumeImage.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-GreenSelected");
			};

			return resumeGrid;
		}

		/// <summary>
		/// Quick actions for a project entry. Resume is hidden unless the project is live; Draw
		/// shows for every project. Both open the project at the given storage path.
		/// </summary>
		private Grid CreateAnalysisActionsGrid(DBVideoAnalysis dbVideoAnalysis, StoragePath path)
		{
			// Grid with 2 columns
			var grid = new Grid
			{
				ColumnDefinitions = new ColumnDefinitions("120, auto"),
			};
			
			// Resume Analysis - and start video
			var resumeGrid = AddQuickAnalysisActions("AnalyserIcon", Labels.GetLabel("AnalysisList_QuickAction_Analysis"), async () =>
			{
				OpenSingleProject(path, true);
			});

			grid.Children.Add(resumeGrid);

            resumeGrid.IsVisible = dbVideoAnalysis?.Type == DBVideoAnalysis.TYPE_LIVE; 

			// Draw Analysis
			var drawGrid = AddQuickAnalysisActions("TelestratorIcon", Labels.GetLabel("AnalysisList_QuickAction_Drawing"), async () =>
			{
				OpenSingleProject(path, false);
			});

			Grid.SetColumn(drawGrid, 1);
			grid.Children.Add(drawGrid);

			return grid;
		}

		/// <summary>
		/// Sets up the plus button: a 250 ms background transition, hover recolouring of the icon,
		/// a tooltip, and the click that adds a local folder as a new storage.
		/// </summary>
		private void PrepareAddStorageInterface()
		{
			addStorageInterfaceBorder.Transitions = new Transitions
			{
				new BrushTransition
				{
					Duration = TimeSpan.FromMilliseconds(250),
					Easing = new CubicEaseInOut(),
					Property = TemplatedControl.BackgroundProperty,
				}
			};

			// Handle add button click
			addStorageInterfaceBorder.PointerPressed += (async (s, e) =>
			{
				VideoAnalyserApplication.LogToRemote?.Invoke("ProjectsView.AddNewLocalStorageInterface", string.Empty);

				// Check next free storage interface (slots 1 to 8, the ones read at start)
				for (int i = 1; i <= 8; ++i)
				{
					var si = new StorageInterfaceInAppSettingsViewModel(i);
					if (!si.HasValue)
					{
						// Open OS dialog
						var topLevel = TopLevel.GetTopLevel(this);
						if (topLevel == null) break;


						IReadOnlyList<IStorageFolder>? folders;

						try
						{
							folders = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
							{
								Title = "Select Folder",
								AllowMultiple = false
							});
						}
						catch (Exception ex)
						{
							// If the folder picker throws, the error is logged and the scan stops
							// without adding anything.
							VideoAnalyserApplication.Log?.Invoke("Exception at OpenFolderPickerAsync: " + ex.Message);
							break;
						}

						if (folders.Count == 0)
							return;

						string folderPath;

						try
						{
							// Uri.LocalPath throws for relative URIs, so the raw URI text is the
							// fallback.
							folderPath = folders[0].Path.LocalPath;
						}
						catch
						{
							folderPath = folders[0].Path.ToString();
						}

						// Add storage interface item
						var directory = new DirectoryInfo(folderPath);
						var folderName = directory.Name;

						// The folder's name becomes the storage name. A name that fails
						// IsValidFileName or equals "Local" is not stored, and no message is
						// shown.
						if (IsValidFileName(folderName) && !string.Equals("Local", folderName))
						{
							// Stores the name, the fixed text local and the folder path, joined by
							// the <::sep::> separator.
							si.Set(folderName + "<::sep::>local<::sep::>" + folderPath);
						}


						break;
					}
				}
			});

			addStorageInterfaceBorder.PointerEntered += ((s, e) =>
			{
				if (addNewStorageInterface != null && addNewStorageInterface.Source != null)
					addNewStorageInterface.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-White");
			});

			addStorageInterfaceBorder.PointerExited += ((s, e) =>
			{
				if (addNewStorageInterface != null && addNewStorageInterface.Source != null)
					addNewStorageInterface.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-GreyLight");
			});

			ToolTip.SetTip(addStorageInterfaceBorder, Labels.GetLabel("ProjectsView_AddNewStorageInterface_Tooltip"));
		}

		/// <summary>
		/// First rejects names containing characters from Path.GetInvalidFileNameChars. Then it
		/// creates and deletes an empty file of that name in the temp folder; any exception means
		/// invalid. If a file of that name already exists there, no file is created and the name is
		/// accepted.
		/// </summary>
		private bool IsValidFileName(string fileName)
		{
			// quick check for illegal chars
			if (fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
				return false;

			// try creating a small temp file or empty string => invalid
			try
			{
				var temp = Path.Combine(Path.GetTempPath(), fileName);
				if (!File.Exists(temp))
				{
					File.Create(Path.Combine(Path.GetTempPath(), temp)).Dispose();
					File.Delete(Path.Combine(Path.GetTempPath(), temp));
				}
			}
			catch
			{
				return false;
			}

			return true;
		}


		/// <summary>
		/// Hides the tab control when there are no repositories. Otherwise it creates the rename
		/// and delete commands and binds the tabs to AnalysisRepos. It also sets the header
		/// template, the items panel that hosts the plus button, an empty content template and the
		/// selection handler.
		/// </summary>
		private void PrepareStorageControl()
		{
			if (storageControl == null || VideoAnalyserApplication.AnalysisRepos == null)
			{
				if (storageControl != null)
					storageControl.IsVisible = false;

				return;
			}

			// ------------------------ COMMANDS ------------------------



			var renameCmd = new RelayCommand<AnalysisRepository>(r =>
			{
				// Finds the settings slot by the repository's name. The dialog closes only for a
				// name that passes IsValidFileName and is not "Local"; an invalid name leaves it
				// open.
				var tabsp = StorageInterfaceInAppSettingsViewModel.GetFirstByName(r.GetName());
				if (tabsp == null) return;

				var ecRename = new EditStringControl(Labels.GetLabel("ProjectsView_SetStorageInterfaceName"),
										tabsp.CloudRepositoryName,
										(newName) =>
				{
					// validate, i.e., don't allow same name as system names
					if (IsValidFileName(newName) && !string.Equals("Local", newName))
					{
						tabsp.Rename(newName);
						VideoAnalyserApplication.DialogService.CloseDialog();
					}
				},
										VideoAnalyserApplication.Log,
										() => { VideoAnalyserApplication.DialogService.CloseDialog(); },
										"Done", "Close");
				VideoAnalyserApplication.DialogService.ShowDialog(ecRename);
			});

			var deleteCmd = new RelayCommand<AnalysisRepository>(r =>
			{
				// Iterates over a copy, so entries can be removed from AnalysisRepos inside the
				// loop. Every repository with the same name, and every null entry, is removed, and
				// the bound tabs disappear with them.
				foreach (var repo in VideoAnalyserApplication.AnalysisRepos.ToList())
				{
					if (repo == null || r.GetName() == repo.GetName())
						VideoAnalyserApplication.AnalysisRepos.Remove(repo);
				}

				// free up the settings slot
				StorageInterfaceInAppSettingsViewModel.GetFirstByName(r.GetName())?.Set("");
			});


			// --------------------- END OF COMMANDS ---------------------



			// Data context
			storageControl.ItemsSource = VideoAnalyserApplication.AnalysisRepos;

			// Set SelectedItem to match the application's repository, so that the TabControl
			// shows the same database as the one set at application start-up
			storageControl.SelectedItem = VideoAnalyserApplication.AnalysisRepo;
            // For extra safety, also set the index
            storageControl.SelectedIndex = VideoAnalyserApplication.AnalysisRepoIndex;

			// Builds each tab header. Colours can only be wired once the icon is in the visual
			// tree, because the TabItem ancestor exists only then. The wired flag keeps a second
			// attach from subscribing again.
			storageControl.ItemTemplate = new FuncDataTemplate<AnalysisRepository>((repo, scope) =>
			{
				var icon = new Image
				{
					Width = 18,
					Height = 18,
					VerticalAlignment = VerticalAlignment.Center,
				};

				bool wired = false;

				icon.AttachedToVisualTree += (a, b) =>
				{


					TabItem? tabItem = icon.GetVisualAncestors().OfType<TabItem>().FirstOrDefault();

					if (tabItem == null) return;

					// prevent multiple wiring
					if (wired) return;

					wired = true;


					// *************************************   COLOR   *************************************

					var bgBrush = new SolidColorBrush(TabBackgroundColor(tabItem.IsSelected, tabItem.IsPointerOver), 1);

					bgBrush.Transitions = new Transitions
							{
								new ColorTransition
								{
									Property = SolidColorBrush.ColorProperty,
									Duration = TimeSpan.FromMilliseconds(250),
									Easing = new CubicEaseInOut(),
								}
							};

					tabItem.Background = bgBrush;


					// Find the top border
					var border = tabItem.GetVisualDescendants().OfType<Border>().FirstOrDefault(l => l.Name == "PART_TopBorder");

					SolidColorBrush stripBrush = null;

					if (border != null)
					{
						// Transition stuff
						stripBrush = new SolidColorBrush(TabStripColor(tabItem.IsSelected, tabItem.IsPointerOver), 1);

						stripBrush.Transitions = new Transitions
						{
							new ColorTransition
							{
								Property = SolidColorBrush.ColorProperty,
								Duration = TimeSpan.FromMilliseconds(250),
								Easing = new CubicEaseInOut(),
							}
						};

						border.Background = stripBrush;
					}




					// Records whether the open-folder image is loaded. The image is rebuilt only
					// when switching between open and closed; hover changes on an unselected tab
					// just recolour it.
					bool isOpenFolder = false;

					void UpdateColors()
					{
						bgBrush.Color = TabBackgroundColor(tabItem.IsSelected, tabItem.IsPointerOver);

						stripBrush?.Color = TabStripColor(tabItem.IsSelected, tabItem.IsPointerOver);

						if (tabItem.IsSelected)
						{
							if (!isOpenFolder)
							{
								icon.Source = StringToIImageResolver.Resolve("ProjectsFolderOpenIcon|OnceColor-White");
								isOpenFolder = true;
							}
						}
						else
						{
							string color = tabItem.IsPointerOver ? "OnceColor-White" : "OnceColor-GreyLight";

							if (isOpenFolder || icon.Source == null)
							{
								icon.Source = StringToIImageResolver.Resolve("ProjectsFolderClosedIcon|" + color);
								isOpenFolder = false;
							}
							else
							{
								icon.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(color);
							}
						}
					}

					// Changes to IsSelected and IsPointerOver both rerun UpdateColors.
					// GetObservable also emits the current value when subscribed, so the colours
					// are set at once.
					tabItem.GetObservable(TabItem.IsSelectedProperty)
							.Subscribe(_ => UpdateColors());

					tabItem.GetObservable(TabItem.IsPointerOverProperty)
							.Subscribe(_ => UpdateColors());

					UpdateStorageTabDividerClasses();
				};

				// ***************************************************************************************

				// Simple Tab Content
				var textBlock = new TextBlock { Text = repo.GetName(), VerticalAlignment = VerticalAlignment.Center };

				// The title is trimmed with an ellipsis at 98 pixels. The tooltip shows the full
				// name, a dash line of the same length and the storage info; for "Archive" that is
				// seven dashes.
				textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
				textBlock.MaxWidth = 98;
				textBlock.Margin = new(8, 0, 0, 0);

				var toolTipPanel = new StackPanel();
				toolTipPanel.Children.Add(new TextBlock { Foreground = Brushes.Black, Text = repo.GetName(), FontWeight = FontWeight.ExtraBold });
				toolTipPanel.Children.Add(new TextBlock { Foreground = Brushes.Black, Text = new string('-', repo.GetName().Length) });
				toolTipPanel.Children.Add(new TextBlock { Foreground = Brushes.Black, Text = repo.GetStorageInfo() });


				ToolTip.SetTip(textBlock, toolTipPanel);
				// A delay of 8 ms makes the tooltip appear almost at once.
				ToolTip.SetShowDelay(textBlock, 8);


				// Folder icon and title
				var rightSideContent = new StackPanel() { Orientation = Orientation.Horizontal };

				rightSideContent.HorizontalAlignment = HorizontalAlignment.Center;
				rightSideContent.VerticalAlignment = VerticalAlignment.Center;

				rightSideContent.Children.Add(icon);
				rightSideContent.Children.Add(textBlock);

				// ContextMenu with rename and delete
				var grid = new Grid()
				{
					HorizontalAlignment = HorizontalAlignment.Stretch,
					VerticalAlignment = VerticalAlignment.Stretch,
					Tag = repo,
					Background = Brushes.Transparent,
					MaxWidth = 300,
					MinWidth = 100,
					IsHitTestVisible = true,
					Children =
					{
						rightSideContent,
					},
					ContextMenu = new ContextMenu() { Template = CreateContextMenuTemplate(), },
				};

				grid.ContextMenu.Styles.Add(new Style(x => x.OfType<MenuItem>())
				{
					Setters = { new Setter(TemplatedControl.TemplateProperty, CreateMenuItemTemplate()) },
				});

				// The "Local" storage cannot be renamed or deleted; every storage can be exported
				// to zip.
				if (!string.Equals("Local", repo.GetName()))
				{
					grid.ContextMenu.Items.Add(new MenuItem
					{
						Header = Labels.GetLabel("ProjectsView_Menu_Rename"),
						Command = renameCmd,
						CommandParameter = repo
					});
					grid.ContextMenu.Items.Add(new MenuItem
					{
						Header = Labels.GetLabel("ProjectsView_Menu_Delete"),
						Command = deleteCmd,
						CommandParameter = repo
					});
				}

				// Zip folder ...
				grid.ContextMenu.Items.Add(new MenuItem
				{
					Header = Labels.GetLabel("ProjectExplorer_ContextMenu_ExportProjectTozip"),
					Command = new RelayCommand(() =>
					{
						SaveToZip(repo);
					}),
					CommandParameter = repo
				});

				// Each tab accepts drops, so explorer entries can be dragged onto another
				// storage's tab.
				DragDrop.SetAllowDrop(grid, true);
				DragDrop.AddDropHandler(grid, OnTabDrop);
				DragDrop.AddDragOverHandler(grid, OnTabDragOver);

				return grid;
			});

			// The factory runs each time the tab control builds its panel. Every panel gets the
			// same plus button, and the ReservedChild setter moves it into that panel's visual
			// children.
			storageControl.ItemsPanel = new FuncTemplate<Panel>(() => { return new UniformTabPanel() { ReservedChild = addStorageInterfaceBorder }; });
            
			// Tabs have no content of their own; the explorer below shows the selected storage.
			storageControl.ContentTemplate = new FuncDataTemplate<AnalysisRepository>((repo, a) => new Grid(), false);

            storageControl.SelectionChanged += StorageControl_SelectionChanged;

            // Keep colored divider icons synced when tabs are added/removed
            storageControl.ItemsView.CollectionChanged += (_, __) =>
                Dispatcher.UIThread.Post(UpdateStorageTabDividerClasses);
        }

        /// <summary>
        /// Gives the tab just left of the selected one the Once-BeforeSelectedStorageTab class and
        /// clears it from the rest. Example: with tab 2 selected only tab 1 has it; with tab 0
        /// selected none do. Tabs with no container yet are skipped.
        /// </summary>
        private void UpdateStorageTabDividerClasses()
		{
			if (storageControl == null)
				return;

			var selectedIndex = storageControl.SelectedIndex;

			for (int i = 0; i < storageControl.ItemCount; i++)
			{
				if (storageControl.ContainerFromIndex(i) is not TabItem tabItem)
					continue;

                tabItem.Classes.Set("Once-BeforeSelectedStorageTab", i == selectedIndex - 1);
			}
		}

		/// <summary>
		/// Exports a whole storage: a null list and a root path are passed to the zip overload.
		/// </summary>
		private async Task SaveToZip(AnalysisRepository repo)
		{
			var repoInterface = repo.GetStorageInterface();
			
			if (repoInterface == null)
				return;

			await SaveToZip(repoInterface, null, new StoragePath([""]));
		}

        /// <summary>
        /// Asks for a target zip named after the storage. The target must have a local path. The
        /// explorer's ZipFileList then runs on the UI thread, keeping folders and project files and
        /// accepting a file only when it loads as an analysis.
        /// </summary>
        private async Task SaveToZip(StorageInterface repo, List<StorageInterface.DirectoryListItem> list, StoragePath copiedFrom)
        {
			var topLevel = TopLevel.GetTopLevel(this);

			if (topLevel == null) return;

			var file = await topLevel.StorageProvider.SaveFilePickerAsync(
				new FilePickerSaveOptions
				{
					Title = "Save to",
					DefaultExtension = "zip",
					SuggestedFileName = repo.GetName() + ".zip",
					ShowOverwritePrompt = true
				});

			// Cancelled by user
			if (file == null)
				return;

			var path = file.TryGetLocalPath() ?? "";
			file.Dispose();

			if (string.IsNullOrEmpty(path))
				return;

			Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
			{
				int zipResult = await projectExplorer.ZipFileList(list,
																  repo,
																  copiedFrom,
																  path,
																  a => a.IsDirectory || AnalysisRepository.IsProjectFileName(a.Path.Name),
																  item => AnalysisRepository.LoadAnalysisFromLocalFile(item, false) != null);

				string title = "";
				string message = "";

				// ZipFileList's result code picks the label keys. Success (0) also gets a message;
				// a code not listed here leaves message empty and shows nothing.
				switch (zipResult)
                {
					case 0:
						title = "ProjectExplorer_MessageBox_ZipExportOKTitle";
						message = "ProjectExplorer_MessageBox_ZipExportOKMessage";
						break;

					case -1:
						title = "ProjectExplorer_MessageBox_GenericErrorTitle";
						message = "ProjectExplorer_MessageBox_GenericErrorMessage";
						break;

					case -2:
						title = "ProjectExplorer_MessageBox_GenericErrorTitle";
						message = "ProjectExplorer_MessageBox_ZipExportNoProjectsMessage";
						break;

					case -3:
						title = "ProjectExplorer_MessageBox_GenericErrorTitle";
						message = "ProjectExplorer_MessageBox_ZipExportDestinationAccessErrorMessage";
						break;

					case -4:
						title = "ProjectExplorer_MessageBox_GenericErrorTitle";
						message = "ProjectExplorer_MessageBox_SingleFileNotFoundErrorMessage";
						break;

					case -5:
						title = "ProjectExplorer_MessageBox_GenericErrorTitle";
						message = "ProjectExplorer_MessageBox_TempFolderResetMessage";
						break;

					case -6:
						title = "ProjectExplorer_MessageBox_GenericErrorTitle";
						message = "ProjectExplorer_MessageBox_ZipFolderCreationFailed";
						break;
				}


				if (message != string.Empty)
				{
					await viewModel.DialogService.ShowOkMessageBox(
											Labels.GetLabel(title),
											Labels.GetLabel(message));
				}
			});
		}


		/// <summary>
		/// Accepts only the explorer's drag format, dropped on a tab whose Tag is a repository. A
		/// drop on the selected tab's own storage is ignored. The target is connected before its
		/// storage interface is fetched and the selection is transferred.
		/// </summary>
		private async void OnTabDrop(object? sender, DragEventArgs e)
		{
			if (!e.DataTransfer.Formats.Contains(FileExplorer_.DragAndDropFormat))
				return;

			if (sender is not Grid grid || grid.Tag is not AnalysisRepository ar)
				return;

			// don't transfer files inside the user database
			string? newLocation = ar?.GetStorageInfo();
			int index = storageControl.SelectedIndex;
			string currentLocation = VideoAnalyserApplication.AnalysisRepos[index].GetStorageInfo();

			if (newLocation == currentLocation)
				return;


			await ar.Connect();
			var destInterface = ar?.GetStorageInterface();

			if (destInterface != null)
				projectExplorer.TransferSelectedFilesBetweenInterfaces(destInterface);
		}

		/// <summary>
		/// Starts at None and shows Copy only for explorer data dragged over a tab with different
		/// storage info than the selected tab.
		/// </summary>
		private void OnTabDragOver(object sender, DragEventArgs e)
		{
			e.DragEffects = DragDropEffects.None;

			if (!e.DataTransfer.Formats.Contains(FileExplorer_.DragAndDropFormat))
				return;

			if (sender is not Grid grid || grid.Tag is not AnalysisRepository ar)
				return;

			// don't transfer files inside the user database
			string? newLocation = ar?.GetStorageInfo();
			int index = storageControl.SelectedIndex;
			string currentLocation = VideoAnalyserApplication.AnalysisRepos[index].GetStorageInfo();

			e.DragEffects = (newLocation != currentLocation) ? DragDropEffects.Copy : DragDropEffects.None;
		}



		/// <summary>
		/// Stores the new index in AnalysisRepoIndex and refreshes the dividers. It then cancels
		/// and replaces the token source before loading. Example: clicking tab 1 and then tab 2
		/// quickly cancels tab 1's load while it waits for the gate or right after it connects.
		/// </summary>
		private async void StorageControl_SelectionChanged(object? sender, SelectionChangedEventArgs e)
		{
			VideoAnalyserApplication.Log("Selection changed");
            // When the sender is not a TabControl, the index falls back to 0.
            int index = (sender as TabControl)?.SelectedIndex ?? 0;

			if (index < 0 || index >= VideoAnalyserApplication.AnalysisRepos.Count)
				return;
			
			// Update colors
			UpdateStorageTabDividerClasses();

			VideoAnalyserApplication.AnalysisRepoIndex = index;


            // Cancel previous async operation
            _refreshCts.Cancel();
			_refreshCts.Dispose();

			// Create new CancellationTokenSource
			_refreshCts = new CancellationTokenSource();

			await ShowStorageTabAsync(index, _refreshCts.Token);

		}


		/// <summary>
		/// Connects the repository at tabIndex and loads its storage interface into the explorer,
		/// one call at a time. A failed Connect is only logged; the interface is still fetched and
		/// loaded if it exists. Cancellation and other errors end up in the log.
		/// </summary>
		private async Task ShowStorageTabAsync(int tabIndex, CancellationToken ct)
		{
			try
			{
				// Serialize concurrent calls
				await _tabLoadGate.WaitAsync(ct);
				try
				{
					var repos = VideoAnalyserApplication.AnalysisRepos;
					if (projectExplorer == null || tabIndex < 0 || tabIndex >= repos.Count)
						return;

					var repo = repos[tabIndex];

					// 1) Connect BEFORE touching the interface
					var err = await repo.Connect(ct);
					if (!string.IsNullOrEmpty(err))
					{
						VideoAnalyserApplication.Log?.Invoke($"AnalysisRepository<{repo.GetName()}>.Connect failed: {err}");
					}

					// Checked after connecting, so a load that was overtaken by a newer tab
					// selection does not replace the explorer's contents.
					if (ct.IsCancellationRequested) return;

					// 2) Get interface and load UI
					var storageInterface = repo.GetStorageInterface();

					if (storageInterface != null)
						await projectExplorer.LoadStorageInterface(storageInterface);
				}
				finally
				{
					_tabLoadGate.Release();
				}
			}
			catch (OperationCanceledException)
			{
				VideoAnalyserApplication.Log?.Invoke("ShowStorageTabAsync was canceled");
			}
			catch (Exception ex)
			{
				VideoAnalyserApplication.Log?.Invoke("Error in ShowStorageTabAsync: " + ex.Message);
			}
		}

		/// <summary>
		/// Builds a menu item that runs operation through a RelayCommand. The header is set only
		/// when not empty, and the view's DataContext is copied to the item. An empty iconKey gives
		/// no icon, as for storage names in the Copy To and Move To submenus.
		/// </summary>
		private MenuItem AddToContextMenu(string header, string iconKey, Action operation)
		{
			var menuItem = new MenuItem();
			// Create the MenuItem


			// 3. Ny-header:
			if (!string.IsNullOrEmpty(header))
			{
				menuItem.Header = header;
			}

			// 4. DataContext
			if (DataContext != null)
			{
				menuItem.DataContext = DataContext;
			}

			// 5. Command med enkel RelayCommand
			menuItem.Command = new RelayCommand(operation);

			// 6. Ikon med hover-färgbyte
			if (!string.IsNullOrEmpty(iconKey))
			{
				// The icon source combines the icon key and the grey resource colour, separated by
				// "|". Hover switches it to white and back.
				var icon = new ImageControl
				{
					Source = iconKey + "|OnceColor-GreyLight",
					Width = 16,
					Height = 16,
					HorizontalAlignment = HorizontalAlignment.Center,
					VerticalAlignment = VerticalAlignment.Center
				};

				menuItem.Icon = icon;

				menuItem.PointerEntered += (s, e) =>
				{
					icon.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-White");
				};
				menuItem.PointerExited += (s, e) =>
				{
					icon.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-GreyLight");
				};
			}


			// 10. Returnera den nya versionen
			return menuItem;
		}


		/// <summary>
		/// Context menu template for the storage tabs: a rounded border with an ItemsPresenter
		/// named PART_ItemsPresenter, where ContextMenu places its items.
		/// </summary>
		private static IControlTemplate CreateContextMenuTemplate()
		{
			return new FuncControlTemplate<ContextMenu>((contextMenu, scope) =>
			{
				var popupBorder = new Border
				{
					Background = (Application.Current?.FindResource("OnceColor-GreyDarkHeader") as SolidColorBrush),
					CornerRadius = new CornerRadius(16),
					MaxWidth = 500,
					MinWidth = 200
				};

				var itemsPanel = new ItemsPresenter
				{
					Name = $"PART_ItemsPresenter",
					Margin = new Thickness(10, 10, 10, 10)
				};

				popupBorder.Child = itemsPanel;

				return popupBorder;
			});
		}

		/// <summary>
		/// The same rounded look for the explorer's flyouts, applied through the
		/// MenuFlyoutPresenter style in LoadFileExplorer.
		/// </summary>
		private static IControlTemplate CreateContextFlyoutTemplate()
		{
			return new FuncControlTemplate<MenuFlyoutPresenter>((presenter, scope) =>
			{
				var popupBorder = new Border
				{
					Background = (Application.Current?.FindResource("OnceColor-GreyDarkHeader") as SolidColorBrush),
					CornerRadius = new CornerRadius(16),
					MaxWidth = 500,
					MinWidth = 200
				};

				var itemsPanel = new ItemsPresenter
				{
					Name = $"PART_ItemsPresenter",
					Margin = new Thickness(10, 10, 10, 10)
				};

				popupBorder.Child = itemsPanel;

				return popupBorder;
			});
		}


		/// <summary>
		/// Menu item template: a rounded border holding an icon, a header and, for submenus, a
		/// chevron and a popup. The icon is added only if it is set when the template is applied,
		/// which AddToContextMenu ensures.
		/// </summary>
		private static IControlTemplate CreateMenuItemTemplate()
		{
			return new FuncControlTemplate<MenuItem>((menuItem, scope) =>
			{
				// Base highlight color
				var highlightColor = Application.Current?.FindResource("OnceColor-GreenDark") as SolidColorBrush;

				var border = new Border
				{
					Name = "PART_LayoutRoot",
					Classes = { "rootBorder" },
					Background = Brushes.Transparent,
					CornerRadius = new CornerRadius(9),
					Margin = new Thickness(0, 1, 0, 1),
					Padding = new Thickness(10, 10, 10, 10),
					Cursor = new Cursor(StandardCursorType.Hand),
				};

				var contentPanel = new Grid
				{
					ColumnDefinitions = new ColumnDefinitions("Auto,*, Auto"),
					Background = Brushes.Transparent,
				};
				border.Child = contentPanel;

				// Icon
				if (menuItem.Icon != null)
				{
					contentPanel.Children.Add(new ContentPresenter
					{
						Name = "PART_IconPresenter",
						Content = menuItem.Icon,
						VerticalAlignment = VerticalAlignment.Center,
						HorizontalAlignment = HorizontalAlignment.Center,
						Margin = new Thickness(0, 0, 10, 0),
						[Grid.ColumnProperty] = 0
					});
				}

				// Header text
				var label = new ContentPresenter
				{
					Name = "PART_HeaderPresenter",
					Content = menuItem.Header,
					VerticalAlignment = VerticalAlignment.Center,
					Foreground = (Application.Current?.FindResource("OnceColor-GreyLight") as SolidColorBrush),
					FontSize = 13,
					FontWeight = FontWeight.SemiBold,
					[Grid.ColumnProperty] = 1
				};
				contentPanel.Children.Add(label);

				Control subMenuIndicator = null;
				Popup popup = null;

				// Submenu chevron & popup
				if (menuItem.Items?.Count is int c && c > 0)
				{
					// Chevron
					subMenuIndicator = new ImageControl
					{
						Name = "PART_ChevronPath",
						Source = "RightArrowIcon|OnceColor-GreyLight",
						Width = 12,
						Height = 12,
						Margin = new Thickness(10, 0, 0, 0),
						VerticalAlignment = VerticalAlignment.Center,
						HorizontalAlignment = HorizontalAlignment.Center,
						[Grid.ColumnProperty] = 2
					};
					contentPanel.Children.Add(subMenuIndicator);

					// Submenu popup
					popup = new Popup
					{
						Name = "PART_Popup",
						Placement = PlacementMode.RightEdgeAlignedTop, // open to the right
						PlacementConstraintAdjustment = Avalonia.Controls.Primitives.PopupPositioning.PopupPositionerConstraintAdjustment.FlipX,
						HorizontalOffset = 0,
						PlacementTarget = menuItem, // parent MenuItem
						IsLightDismissEnabled = false,
						WindowManagerAddShadowHint = false,
						IsHitTestVisible = true,
						[!Popup.IsOpenProperty] = new Binding("IsSelected") { Source = menuItem, Mode = BindingMode.TwoWay },
					};

					popup.Opened += (s, e) =>
					{
						var topLevel = TopLevel.GetTopLevel(menuItem);

						// Determine which screen the menu item is on
						var screen = topLevel?.Screens?.ScreenFromVisual(menuItem);
						if (screen == null) return;

						// Compute horizontal offset
						var menuItemScreenPos = menuItem.PointToScreen(menuItem.Bounds.TopRight);

						double distanceToRightEdge = screen.WorkingArea.Right - menuItemScreenPos.X;

						// Example: 300 pixels left to the screen edge and a popup 250 wide give
						// 300 < 375, so the offset is −15; with more room it is +15.
						popup.HorizontalOffset = (distanceToRightEdge < popup.Bounds.Width * 1.5) ? -15 : 15;
					};


					var popupBorder = new Border
					{
						Background = (Application.Current?.FindResource("OnceColor-GreyDarkHeader") as SolidColorBrush),
						CornerRadius = new CornerRadius(21),
						MaxWidth = 400,
						MinWidth = 200,
					};

					popup.Child = popupBorder;

					var scrollViewer = new ScrollViewer()
					{
						Classes = { "menuscroller" },
						HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
						VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
						Margin = new(10, 10, 10, 10)
					};

					popupBorder.Child = scrollViewer;

					var itemsPanel = new ItemsPresenter
					{
						Name = $"PART_ItemsPresenter",
						Margin = new Thickness(0, 0, 0, 0)
					};

					scrollViewer.Content = itemsPanel;
				}

				// Pointer handling
				menuItem.PointerEntered += (s, e) =>
				{
					border.Background = highlightColor;
					label.Foreground = Brushes.White;
					(subMenuIndicator as ImageControl)?.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-White");
				};

				menuItem.PointerExited += (s, e) =>
				{
					border.Background = Brushes.Transparent;
					label.Foreground = (Application.Current?.FindResource("OnceColor-GreyLight") as SolidColorBrush);
					(subMenuIndicator as ImageControl)?.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-GreyLight");
				};

				// Attach popup in logical tree
				if (popup != null)
					contentPanel.Children.Add(popup);

				return border;
			});
		}

		#endregion



        /// <summary>
        /// Returns the dark grey colour when the tab is selected or hovered, and the normal grey
        /// otherwise.
        /// </summary>
        internal static Color TabBackgroundColor(bool sel, bool over) =>
            ((SolidColorBrush)Application.Current?.FindResource(sel || over ? "OnceColor-GreyDark" : "OnceColor-Grey")).Color;

        /// <summary>
        /// Green for the selected tab, dark grey for a hovered one, and normal grey otherwise.
        /// Selection wins when both hold.
        /// </summary>
        internal static Color TabStripColor(bool sel, bool over) =>
            ((SolidColorBrush)Application.Current?.FindResource(sel ? "OnceColor-Green" : (over ? "OnceColor-GreyDark" : "OnceColor-Grey"))).Color;
    }
}
