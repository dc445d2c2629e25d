/*
 * Builds, entirely in code, one compact row for a tagged video action. The row holds a caption, an
 * optional action name and an optional selection checkbox, plus thumbs-up, thumbs-down and
 * favourite toggles bound two-way to the view model, an edit button and an optional delete button.
 * The constructor stores the optional commands and flags, makes the view model the DataContext and
 * calls ConstructControl once. The context menu is not built up front: ConstructControl stores a
 * builder delegate in the root panel's Tag, and that delegate first runs when the pointer enters
 * the row. Replacing or changing ActionPlaylists, and in some cases changing IsSelected, clears
 * the menu and runs the builder again, so the menu reflects current playlists and current
 * CanExecute results.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using ReactiveUI.Binding.ObservableForProperty;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.ViewModels;
using Once.VideoAnalyser.UI.Views.Draw;

namespace Once.VideoAnalyser.UI.Views.LiveAnalysis.Controls;

/// <summary>
/// A row for a single VideoActionViewModel. No markup is involved: layout, bindings, tooltips and
/// the context menu all come from the methods below.
/// </summary>
public class TaggedActionMiniPanelControl : UserControl
{
    /// <summary>
    /// Invoked after each context-menu toggle of good, bad or favourite. The toggle buttons in the
    /// row change the same flags through two-way bindings and do not call it.
    /// </summary>
    public Action? TriggerSave;
    /// <summary>
    /// Each command is optional. A null command removes its context-menu entry. For the edit and
    /// delete buttons, a null command leaves the button shown but without a Command.
    /// LaunchEditTaggedActionDialog serves both the edit button and the edit-player menu entry.
    /// </summary>
    private readonly ICommand? LaunchEditTaggedActionDialog;
    private readonly ICommand? PlayActionCommand;
    private readonly ICommand? DoubleClickCommand;
    private readonly ICommand? EditActionCommand;
    private readonly ICommand? GoToDrawViewCommand;
    private readonly ICommand? EditDurationCommand;
    private readonly ICommand? RenameActionCommand;
    private readonly ICommand? DeleteActionCommand;
    private readonly ICommand? AddVideoActionToPlaylistCommand;
    private readonly ICommand? AddSelectedVideoActionToPlaylistCommand;
    private readonly ICommand? CreateNewPlaylistCommand;
    private readonly ICommand? PlayActionWithoutDrawingsCommand;
    private readonly ICommand? DeleteDrawingsCommand;
    private readonly ICommand? ExportSingleActionCommand;
    private readonly ICommand? PlaylistDuplicateVideoActionCommand;
    private readonly ICommand? ReplaceVideoSourceCommand;
    /// <summary>
    /// Backing field for ActionPlaylists. The setter below moves the CollectionChanged subscription
    /// whenever the field changes.
    /// </summary>
    private ObservableCollection<ActionPlaylistViewModel>? actionPlaylists;
    /// <summary>
    /// These flags are read only while ConstructControl builds the tree, so changing the layout
    /// requires a new control.
    /// </summary>
    private readonly bool ShowIsSelectedCheckbox;
    private readonly bool ShowActionName;
    private readonly bool ShowDeleteButton;
    /// <summary>
    /// The root content of the control. Its Tag holds the menu builder delegate, which
    /// RefreshContextMenu, the pointer handler and the IsSelected subscription all read back.
    /// </summary>
    private StackPanel? rootStackPanel;
    public ObservableCollection<ActionPlaylistViewModel>? ActionPlaylists
    {
        get => actionPlaylists;
        set
        {
            // Compares references, so assigning the same collection again does nothing and cannot
            // subscribe the handler twice.
            if (actionPlaylists != value)
            {
                // Unsubscribes from the old collection first, so changes to it no longer rebuild
                // this row's menu.
                actionPlaylists?.CollectionChanged -= OnPlaylistCollectionChanged;
                actionPlaylists = value;
                actionPlaylists?.CollectionChanged += OnPlaylistCollectionChanged;
                // Rebuilds the menu so the playlist submenus list the items of the new collection.
                // The builder is already in the Tag after construction, so this builds a menu
                // immediately, even for a row that has never been hovered.
                RefreshContextMenu();
            }
        }
    }

    /// <summary>
    /// Every kind of change (add, remove, replace, move or reset) triggers a full rebuild. The menu
    /// is never patched item by item.
    /// </summary>
    private void OnPlaylistCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        RefreshContextMenu();
    }
    private void RefreshContextMenu()
    {
        // If ConstructControl has not stored a builder (for example because it returned early on a
        // null view model), there is nothing to rebuild and the method returns.
        if (rootStackPanel?.Tag is not Action constructContextMenu) return;
        // Clearing the menu first is required. The builder uses ??= and would otherwise keep the
        // stale menu.
        rootStackPanel.ContextMenu = null;
        constructContextMenu();
    }
    /// <summary>
    /// Assigned once in the constructor. It is also the DataContext and the parameter passed to
    /// most commands.
    /// </summary>
    private VideoActionViewModel? VideoActionViewModel { get; set; }

    private const string iconOutlineBrush = "|OnceColor-BlueGreyLight";
    private const string IconThumbsUp = "ThumbsUpOutlineIcon|OnceColor-GreenSelected";
    public const string IconThumbsUpChecked = "ThumbsUpFillIcon|OnceColor-Green";
    private const string IconThumbsDown = $"ThumbsDownOutlineIcon|OnceColor-RedDarkOutline";
    private const string IconThumbsDownChecked = "ThumbsDownFillIcon|OnceColor-Red";
    private const string IconFavorite = $"FavoritesOutlineIcon{iconOutlineBrush}";
    private const string IconFavoriteChecked = "FavoritesFillIcon|OnceColor-ActiveListItemText";
    private const string IconNote = $"NoteIcon{iconOutlineBrush}";
    public string IconNotePresent = "NoteIcon|OnceColor-Blue";
    private const string IconAddOrRemovePlayersOrLabels = $"PopupIcon{iconOutlineBrush}";
    private const string IconReplaceAction = "ConvertIcon|OnceColor-BlueGreyLight";
    private const string IconPlayAction = "avares://AlraLia/Resources/Common/Icons/actions-menu/icon-menu-play-action.png";
    private const string IconDrawView = "TelestratorIcon|OnceColor-BlueGreyLight";
    private const string IconEditDuration = "avares://AlraLia/Resources/Common/Icons/actions-menu/icon-menu-edit-duration.png";
    private const string IconRenameAction = "TextIcon|OnceColor-BlueGreyLight";
    private const string IconDeleteAction = "DeleteDrawingIcon|OnceColor-BlueGreyLight";
    /// <summary>
    /// Used as the delete button's DisabledImage, so that image appears when the button is
    /// disabled.
    /// </summary>
    private const string DisabledIconDeleteAction = "DeleteDrawingIcon|OnceColor-CheckboxUncheckedBackground";
    private const string AddIcon = "avares://AlraLia/Resources/Common/Icons/icon-plus-white.png";
    private const string ExportIcon = "avares://AlraLia/Resources/Views/Icons/DrawView/icon-export.png";
    private const string ExportWithDrawingsIcon = "avares://AlraLia/Resources/Views/Icons/DrawView/export-menu/icon-menu-export-with-drawings.png";
    private const string ExportWithoutDrawingsIcon = "avares://AlraLia/Resources/Views/Icons/DrawView/export-menu/icon-menu-export-without-drawings.png";
    private const string IconDuplicateAction = "CopyLinkIcon|OnceColor-BlueGreyLight";
    private const string IconReplaceVideoSource = "replaceIcon|OnceColor-BlueGreyLight";

    /// <summary>
    /// All commands default to null. The flags default to no checkbox, name shown and delete button
    /// shown. The parameters are only stored here; the visual tree is built synchronously at the
    /// end.
    /// </summary>
    public TaggedActionMiniPanelControl(VideoActionViewModel videoAction, ICommand? launchEditTaggedActionDialog = null, ICommand? playActionCommand = null, ICommand? doubleClickCommand = null, ICommand? editActionCommand = null, ICommand? goToDrawViewCommand = null, ICommand? editDurationCommand = null, ICommand? renameActionCommand = null, ICommand? deleteActionCommand = null, ICommand? addVideoActionToPlaylistCommand = null, ICommand? addSelectedVideoActionToPlaylistCommand = null, ICommand? createNewPlaylistCommand = null, ICommand? playActionWithoutDrawingsCommand = null, ICommand? deleteDrawingsCommand = null, ICommand? exportSingleActionCommand = null, ICommand? playlistDuplicateVideoActionCommand = null, ICommand? replaceVideoSourceCommand = null, bool showIsSelectedCheckbox = false, bool showActionName = true, bool showDeleteButton = true)
    {
        LaunchEditTaggedActionDialog = launchEditTaggedActionDialog;
        PlayActionCommand = playActionCommand;
        DoubleClickCommand = doubleClickCommand;
        EditActionCommand = editActionCommand;
        GoToDrawViewCommand = goToDrawViewCommand;
        EditDurationCommand = editDurationCommand;
        RenameActionCommand = renameActionCommand;
        DeleteActionCommand = deleteActionCommand;
        AddVideoActionToPlaylistCommand = addVideoActionToPlaylistCommand;
        AddSelectedVideoActionToPlaylistCommand = addSelectedVideoActionToPlaylistCommand;
        CreateNewPlaylistCommand = createNewPlaylistCommand;
        PlayActionWithoutDrawingsCommand = playActionWithoutDrawingsCommand;
        DeleteDrawingsCommand = deleteDrawingsCommand;
        ExportSingleActionCommand = exportSingleActionCommand;
        PlaylistDuplicateVideoActionCommand = playlistDuplicateVideoActionCommand;
        ReplaceVideoSourceCommand = replaceVideoSourceCommand;
        ShowIsSelectedCheckbox = showIsSelectedCheckbox;
        ShowActionName = showActionName;
        ShowDeleteButton = showDeleteButton;

        VideoActionViewModel = videoAction;
        // DataContext must be set before ConstructControl. The relative bindings (IsPlaying,
        // FormatedInfo, ActionName, IsGood, IsBad, IsFavorite) resolve against it, and the
        // checkbox binding captures it as its explicit Source.
        DataContext = VideoActionViewModel;

        ConstructControl();
    }

    private void ConstructControl()
    {
        // Without a view model, no tree is built and Content stays empty.
        if (VideoActionViewModel == null)
        {
            return;
        }

        // A transparent background, unlike a null one, keeps the whole panel hit-testable. Pointer
        // enter and exit therefore fire over empty parts of the row as well.
        rootStackPanel = new StackPanel { Background = Brushes.Transparent };
        
        // The builder creates a menu only when none exists, then sets placement below the panel,
        // aligned left. Callers that want a fresh menu set ContextMenu to null before invoking it.
        rootStackPanel.Tag = new Action(() =>
        {
            rootStackPanel.ContextMenu ??= CreateContextMenu();
            rootStackPanel.ContextMenu.PlacementTarget = rootStackPanel;
            rootStackPanel.ContextMenu.Placement = PlacementMode.BottomEdgeAlignedLeft;
        });
        // The first pointer entry builds the menu, so rows that are never hovered never create
        // one. Later entries find the existing menu and only reapply its placement.
        rootStackPanel.PointerEntered += (s, e) =>
        {
            if (s is StackPanel sp && sp.Tag is Action construct)
        construct();
        };

        // ContextMenu is now assigned lazily in rootStackPanel.PointerEntered

        VideoActionViewModel!
            .ObservableForProperty(v => v.IsSelected)
            .Subscribe(_ =>
            {
                // Rebuilds only when a selected-actions command exists and a menu has already been
                // built. Rows without a menu get a fresh one on their first hover anyway.
                if (AddSelectedVideoActionToPlaylistCommand != null && rootStackPanel.ContextMenu != null)
                {
                    if (rootStackPanel.Tag is Action construct)
                    {
                        // Clears the menu before invoking the builder, for the same ??= reason as
                        // in RefreshContextMenu.
                        rootStackPanel.ContextMenu = null;
                        construct();
                    }
                }
            });

        // This second PointerEntered handler adds the hover highlight, and PointerExited restores
        // transparency so the row stays hit-testable.
        rootStackPanel.PointerEntered += (s, e) => rootStackPanel.Background = (SolidColorBrush?)Application.Current?.FindResource("OnceColor-GreyInputBackground");
        rootStackPanel.PointerExited += (s, e) => rootStackPanel.Background = Brushes.Transparent;

        // The Auto column holds the optional checkbox, the star column the text, and the fixed
        // 80-unit column the icon buttons.
        var mainGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,80"),
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
        };

        // With the name shown, the row is 36 high for two text lines. Without it, the row is 20
        // high for the caption alone.
        if (ShowActionName)
        {
            mainGrid.Margin = new Thickness(2, 0, 2, 5);
            mainGrid.Height = 36;
        }
        else
        {
            mainGrid.Margin = new Thickness(5, 0, 5, 3);
            mainGrid.Height = 20;
        }
        rootStackPanel.Children.Add(mainGrid);

        // Isselected checkbox
        if (ShowIsSelectedCheckbox)
        {
            // Source is fixed to the DataContext captured now, so the checkbox stays bound to this
            // view model. The two-way mode writes checkbox clicks back to IsSelected, which in
            // turn can trigger the menu rebuild above.
            var checkbox = new CheckboxControl
            {
                [Grid.ColumnProperty] = 0,
                Width = 15,
                Height = 15,
                Margin = new Thickness(4),
                [!CheckboxControl.IsCheckedProperty] = new Binding("IsSelected")
                {
                    Source = DataContext,
                    Mode = BindingMode.TwoWay
                },
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
            };
            mainGrid.Children.Add(checkbox);
        }

        // Not hit-testable, so pointer input falls through to the surrounding grid that handles
        // double taps.
        var captionTextBlock = new TextBlock
        {
            Foreground = (SolidColorBrush?)Application.Current?.FindResource("OnceColor-GreyLight"),
            FontSize = ShowActionName ? 12 : 11,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            FontWeight = Avalonia.Media.FontWeight.Normal,
            TextWrapping = Avalonia.Media.TextWrapping.NoWrap,
            IsHitTestVisible = false,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
        };
        // This binding replaces the initial foreground. For example, IsPlaying true gives
        // OnceColor-GreenSelected, and false gives OnceColor-GreyLight again.
        captionTextBlock.Bind(TextBlock.ForegroundProperty, new Binding
        {
            Path = "IsPlaying",
            Converter = new FuncValueConverter<bool, IBrush>(b => b ? (SolidColorBrush?)Application.Current?.FindResource("OnceColor-GreenSelected") : (SolidColorBrush?)Application.Current?.FindResource("OnceColor-GreyLight"))
        });
        // Shows the view model's FormatedInfo as a single trimmed line.
        captionTextBlock.Bind(TextBlock.TextProperty, new Binding
        {
            Path = "FormatedInfo",
            Mode = BindingMode.TwoWay
        });

        // A Grid with a transparent, hit-testable background, so a double tap anywhere in the text
        // column is caught. The hand cursor marks the column as clickable.
        var textStackPanel = new Grid
        {
            Background = Brushes.Transparent,
            IsHitTestVisible = true,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
        };

        if (ShowActionName)
        {
            // Two equal rows, with the name on top and the caption below. Without the name, the
            // grid has one implicit row holding only the caption.
            textStackPanel.RowDefinitions = new RowDefinitions("*,*");
            var actionNameTextBlock = new TextBlock
            {
                FontSize = 13,
                FontWeight = Avalonia.Media.FontWeight.Medium,
                Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse("#DDE0E1")),
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                [Grid.RowProperty] = 0
            };
            // Turns OnceColor-Green while playing and falls back to the same fixed colour as the
            // initializer otherwise.
            actionNameTextBlock.Bind(TextBlock.ForegroundProperty, new Binding
            {
                Path = "IsPlaying",
                Converter = new FuncValueConverter<bool, IBrush>(b => b ? (SolidColorBrush?)Application.Current?.FindResource("OnceColor-Green") : new SolidColorBrush(Avalonia.Media.Color.Parse("#DDE0E1")))
            });
            actionNameTextBlock.Bind(TextBlock.TextProperty, new Binding
            {
                Path = "ActionName",
                Mode = BindingMode.TwoWay
            });
            textStackPanel.Children.Add(actionNameTextBlock);

            // The caption moves to row 1 only in two-row mode. Otherwise it stays in the default
            // row 0.
            Grid.SetRow(captionTextBlock, 1);
        }
        textStackPanel.Children.Add(captionTextBlock);

        // Info Tooltip
        ToolTip.SetTip(textStackPanel, VideoActionViewModel.VideoActionToolTipInfo);
        // The tooltip content was read once from VideoActionToolTipInfo at build time. The 1100 ms
        // delay matches the icon tooltips.
        ToolTip.SetShowDelay(textStackPanel, 1100);
        ToolTip.SetPlacement(textStackPanel, PlacementMode.Left);

        // Column 1 is the star column, so the text takes whatever width the checkbox and icon
        // columns leave.
        Grid.SetColumn(textStackPanel, 1);
        mainGrid.Children.Add(textStackPanel);

        // DoubleClick command
        textStackPanel.Tag = new Action(() =>
        {
            // Prefers DoubleClickCommand and falls back to PlayActionCommand. With neither set, a
            // double tap does nothing. CanExecute is checked with the view model before Execute.
            var cmd = DoubleClickCommand ?? PlayActionCommand;
            if (cmd == null)
                return;
            if (cmd.CanExecute(VideoActionViewModel))
                cmd.Execute(VideoActionViewModel);
        });
        // The handler reads the action back from the sender's Tag instead of capturing it
        // directly.
        textStackPanel.DoubleTapped += (s, e) =>
        {
            if (s is Control c && c.Tag is Action run)
                run();
        };

        // Thumbs & Favorite section
        var iconSection = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*,*,Auto"),
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right,
        };
        // Placed in the fixed 80-unit column and right-aligned there. The four star columns hold
        // thumbs up, thumbs down, favourite and edit, and the Auto column holds the optional
        // delete button.
        Grid.SetColumn(iconSection, 2);
        Grid.SetRowSpan(iconSection, 2);
        Grid.SetRow(iconSection, 0);
        mainGrid.Children.Add(iconSection);

        // Every icon is 11 units square, with a margin of 4 on the left and 1.5 above and below.
        var size = 11;
        var thickness = new Thickness(4, 1.5, 0, 1.5);

        // Thumbs Up & Down ToggleButtons
        var thumbsUp = new ToggleButtonControl
        {
            Width = size,
            Height = size,
            Margin = thickness,
            UncheckedImage = IconThumbsUp,
            CheckedImage = IconThumbsUpChecked,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
        };
        // Two-way, so clicking the toggle writes IsGood on the view model directly, without
        // TriggerSave.
        thumbsUp.Bind(ToggleButtonControl.IsCheckedProperty, new Binding("IsGood")
        {
            Mode = BindingMode.TwoWay
        });
        ToolTip.SetTip(thumbsUp, Labels.GetLabel("AnalyseWindow_ThumbsUp_ToolTip"));
        ToolTip.SetShowDelay(thumbsUp, 1100);
        ToolTip.SetPlacement(thumbsUp, PlacementMode.LeftEdgeAlignedTop);
        Grid.SetColumn(thumbsUp, 0);
        iconSection.Children.Add(thumbsUp);

        var thumbsDown = new ToggleButtonControl
        {
            Width = size,
            Height = size,
            Margin = thickness,
            UncheckedImage = IconThumbsDown,
            CheckedImage = IconThumbsDownChecked,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
        };
        // Two-way binding to IsBad, independent of IsGood; both can be set at the same time from
        // this row.
        thumbsDown.Bind(ToggleButtonControl.IsCheckedProperty, new Binding("IsBad")
        {
            Mode = BindingMode.TwoWay
        });
        ToolTip.SetTip(thumbsDown, Labels.GetLabel("AnalyseWindow_ThumbsDown_ToolTip"));
        ToolTip.SetShowDelay(thumbsDown, 1100);
        ToolTip.SetPlacement(thumbsDown, PlacementMode.LeftEdgeAlignedTop);
        Grid.SetColumn(thumbsDown, 1);
        iconSection.Children.Add(thumbsDown);

        var favorite = new ToggleButtonControl
        {
            Width = size,
            Height = size,
            Margin = thickness,
            UncheckedImage = IconFavorite,
            CheckedImage = IconFavoriteChecked,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
        };
        // Two-way binding to IsFavorite, in the third icon column.
        favorite.Bind(ToggleButtonControl.IsCheckedProperty, new Binding("IsFavorite")
        {
            Mode = BindingMode.TwoWay
        });
        ToolTip.SetTip(favorite, Labels.GetLabel("AnalyseWindow_Favorite_ToolTip"));
        ToolTip.SetShowDelay(favorite, 1100);
        ToolTip.SetPlacement(favorite, PlacementMode.LeftEdgeAlignedTop);
        Grid.SetColumn(favorite, 2);
        iconSection.Children.Add(favorite);

        // The initial icon depends on HasRemark. The Remark subscription below updates it
        // afterwards. The command parameter is the view model, as in the edit-player menu entry.
        var settingsButton = new ImageButtonControl
        {
            Width = size,
            Height = size,
            Margin = thickness,
            Image = VideoActionViewModel.HasRemark ? "PopupIcon|OnceColor-Blue" : IconAddOrRemovePlayersOrLabels,
            HoverImage = VideoActionViewModel.HasRemark ? "PopupIcon|OnceColor-Blue" : IconAddOrRemovePlayersOrLabels,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
            CommandParameter = VideoActionViewModel
        };
        // Without the command, the button still shows and shows its tooltip but runs nothing.
        if (LaunchEditTaggedActionDialog != null)
            settingsButton.Command = LaunchEditTaggedActionDialog;
        VideoActionViewModel!
            .ObservableForProperty(v => v.Remark)
            .Subscribe(_ =>
            {
                // An empty or null Remark restores the outline icon, and any text switches to the
                // blue icon. Image and HoverImage are set together, so hovering does not change
                // the look.
                if (string.IsNullOrEmpty(VideoActionViewModel!.Remark))
                {
                    settingsButton.Image = settingsButton.HoverImage = IconAddOrRemovePlayersOrLabels;
                }
                else
                {
                    settingsButton.Image = settingsButton.HoverImage = "PopupIcon|OnceColor-Blue";
                }
            });
        ToolTip.SetTip(settingsButton, Labels.GetLabel("AnalyseWindow_EditAction_ToolTip"));
        ToolTip.SetShowDelay(settingsButton, 1100);
        ToolTip.SetPlacement(settingsButton, PlacementMode.LeftEdgeAlignedTop);
        Grid.SetColumn(settingsButton, 3);
        iconSection.Children.Add(settingsButton);

        if (ShowDeleteButton)
        {
            // The hover image swaps the colour suffix for a literal red:
            // DeleteDrawingIcon|OnceColor-BlueGreyLight becomes DeleteDrawingIcon|#FF0000. The
            // button sits in the Auto column 4, which takes no width when the button is absent.
            var deleteButton = new ImageButtonControl
            {
                Width = size,
                Height = size,
                Margin = thickness,
                Image = IconDeleteAction,
                HoverImage = IconDeleteAction.Replace("|OnceColor-BlueGreyLight", "|#FF0000"),
                DisabledImage = DisabledIconDeleteAction,
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                [Grid.ColumnProperty] = 4,
                CommandParameter = VideoActionViewModel
            };
            // Without DeleteActionCommand, the button is still added, just with no command.
            if (DeleteActionCommand != null)
                deleteButton.Command = DeleteActionCommand;
            ToolTip.SetTip(deleteButton, Labels.GetLabel("ActionTemplate_DeleteAction_Button"));
            ToolTip.SetShowDelay(deleteButton, 1100);
            ToolTip.SetPlacement(deleteButton, PlacementMode.LeftEdgeAlignedTop);
            iconSection.Children.Add(deleteButton);
        }

        // Content is assigned only after the whole tree and its subscriptions are set up.
        Content = rootStackPanel;
    }

    /// <summary>
    /// The menu gets the row's DataContext and the custom templates. The order is: three flag
    /// toggles, the single-command entries, an optional separator, the two playlist submenus, then
    /// export. Entries whose command is missing or not executable at build time are left out.
    /// </summary>
    private ContextMenu CreateContextMenu()
    {
        var contextMenu = new ContextMenu()
        {
            DataContext = DataContext,
            Template = CreateContextMenuTemplate()
        };

        // Style for MenuItem inside ContextMenu
        contextMenu.Styles.Add(new Style(x => x.OfType<MenuItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.TemplateProperty, CreateMenuItemTemplate()),
            }
        });

        // Existing Items
        AddContextMenuItem(contextMenu, Labels.GetLabel("VideoActionList_Menu_ToggleGood"),
            new RelayCommand<VideoActionViewModel>(vamv =>
            {
                // Flips the flag on the DataContext that AddContextMenuItem passes as parameter,
                // then asks the owner to save.
                vamv.IsGood = !vamv.IsGood;
                TriggerSave?.Invoke();
            }), IconThumbsUpChecked);

        AddContextMenuItem(contextMenu, Labels.GetLabel("VideoActionList_Menu_ToggleBad"),
            new RelayCommand<VideoActionViewModel>(vamv =>
            {
                // The same pattern for IsBad. Toggling here does not clear IsGood.
                vamv.IsBad = !vamv.IsBad;
                TriggerSave?.Invoke();
            }), IconThumbsDownChecked);

        AddContextMenuItem(contextMenu, Labels.GetLabel("VideoActionList_Menu_ToggleFavorite"),
            new RelayCommand<VideoActionViewModel>(vamv =>
            {
                // The same pattern for IsFavorite.
                vamv.IsFavorite = !vamv.IsFavorite;
                TriggerSave?.Invoke();
            }), IconFavoriteChecked);

        // Each of these entries receives the DataContext (the view model) as its command
        // parameter, and each is omitted when its command is null or not executable.
        AddContextMenuItem(contextMenu, Labels.GetLabel("VideoActionList_Menu_EditPlayer"), LaunchEditTaggedActionDialog, IconAddOrRemovePlayersOrLabels);
        AddContextMenuItem(contextMenu, Labels.GetLabel("VideoActionList_Menu_EditAction"), EditActionCommand, IconReplaceAction);
        AddContextMenuItem(contextMenu, Labels.GetLabel("VideoActionList_Menu_Play"), PlayActionCommand, IconPlayAction);
        AddContextMenuItem(contextMenu, Labels.GetLabel("VideoActionList_Menu_PlayWithoutDrawings"), PlayActionWithoutDrawingsCommand, IconPlayAction);
        AddContextMenuItem(contextMenu, Labels.GetLabel("VideoActionList_Menu_Draw"), GoToDrawViewCommand, IconDrawView);
        AddContextMenuItem(contextMenu, Labels.GetLabel("VideoActionList_Menu_EditTime"), EditDurationCommand, IconEditDuration);
        AddContextMenuItem(contextMenu, Labels.GetLabel("VideoActionList_Menu_Rename"), RenameActionCommand, IconRenameAction);
        AddContextMenuItem(contextMenu, Labels.GetLabel("ReplaceVideoSource_Title"), ReplaceVideoSourceCommand, IconReplaceVideoSource);
        AddContextMenuItem(contextMenu, Labels.GetLabel("VideoActionList_Menu_Duplicate"), PlaylistDuplicateVideoActionCommand, IconDuplicateAction);
        AddContextMenuItem(contextMenu, Labels.GetLabel("VideoActionList_Menu_Delete"), DeleteActionCommand, IconDeleteAction);
        AddContextMenuItem(contextMenu, Labels.GetLabel("VideoActionList_Menu_DeleteDrawings"), DeleteDrawingsCommand, IconDrawView);
        // Checks only that one of the three later commands is non-null, not whether it can
        // execute, so the separator can appear even when those entries are then left out.
        if (ExportSingleActionCommand != null || AddVideoActionToPlaylistCommand != null || AddSelectedVideoActionToPlaylistCommand != null)
        {
            contextMenu.Items.Add(new Avalonia.Controls.Separator
            {
                Background = (SolidColorBrush?)Application.Current?.FindResource("OnceColor-GreyInputBackground")
            });
        }

        // Playlist items
        AddContextMenuForPlaylists(contextMenu, Labels.GetLabel("ActionPlaylist_AddActionToPlaylist"), ActionPlaylists, AddIcon);
        // Unlike the entry above, whose commands act on this row's action, these entries pass only
        // the playlist or a marker string as parameter.
        AddContextMenuForSelectedActionsPlaylists(contextMenu, Labels.GetLabel("ActionPlaylist_AddSelectedActionsToPlaylist"), ActionPlaylists, AddIcon);

        // Export comes last and adds a submenu with the with-drawings and without-drawings
        // choices.
        AddContextMenuForExport(contextMenu, Labels.GetLabel("ExportSingleVideo_Title"), ExportIcon);

        return contextMenu;
    }

    /// <summary>
    /// The popup body is a rounded border (radius 21, width 200 to 500) around an ItemsPresenter.
    /// The PART_ItemsPresenter name is the part name Avalonia's items controls look for when
    /// hosting items.
    /// </summary>
    private static IControlTemplate CreateContextMenuTemplate()
    {
        return new FuncControlTemplate<ContextMenu>((contextMenu, scope) =>
        {
            var borderContainer = new Border
            {
                Background = (SolidColorBrush?)Application.Current?.FindResource("OnceColor-GreyDarkHeader"),
                CornerRadius = new CornerRadius(21),
                MaxWidth = 500,
                MinWidth = 200,
            };

            var itemsPresenter = new ItemsPresenter
            {
                Name = "PART_ItemsPresenter",
                Margin = new Thickness(10, 5, 10, 5)
            };

            borderContainer.Child = itemsPresenter;
            return borderContainer;
        });
    }

    /// <summary>
    /// The template is applied per MenuItem and keeps no shared state. It lays out the icon, header
    /// and optional chevron in three columns, and for items with children it adds the popup that
    /// shows them.
    /// </summary>
    private static IControlTemplate CreateMenuItemTemplate()
    {
        return new FuncControlTemplate<MenuItem>((menuItem, scope) =>
        {
            // The highlight brush is looked up each time the template is applied and captured by
            // the hover handlers below.
            var highlightColor = (SolidColorBrush?)Application.Current?.FindResource("OnceColor-GreenDark");

            var rootGrid = new Grid
            {
                Background = Brushes.Transparent,
            };

            // This border provides the rounded hover background. The hover handlers change its
            // Background directly.
            var border = new Border
            {
                Name = "PART_LayoutRoot",
                Classes = { "rootBorder" },
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(9),
                Margin = new Thickness(0, 1, 0, 1),
                Padding = new Thickness(10, 5, 10, 5),
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
            };

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*, Auto"),
                Background = Brushes.Transparent
            };

            border.Child = grid;

            // The icon column is filled only when Icon is already set when the template is
            // applied. Playlist name items have no icon, so their headers start at column 0.
            if (menuItem.Icon is not null)
            {
                var icon = new ContentPresenter
                {
                    Name = "PART_IconPresenter",
                    Content = menuItem.Icon,
                    VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                    HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 10, 0),
                    [Grid.ColumnProperty] = 0
                };
                grid.Children.Add(icon);
            }

            // Binding to HeaderProperty instead of copying the value lets later header changes
            // show up.
            var label = new ContentPresenter
            {
                Name = "PART_HeaderPresenter",
                [!ContentPresenter.ContentProperty] = menuItem[!MenuItem.HeaderProperty],
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                Foreground = Application.Current?.FindResource("OnceColor-GreyLight") as SolidColorBrush,
                FontSize = 13,
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                [Grid.ColumnProperty] = 1
            };
            grid.Children.Add(label);

            ImageControl? subMenuIndicator = null;
            Popup? popup = null;

            // The child count is read once, when the template is applied. For example, the export
            // item with two children gets a chevron and a popup, while an item with no children
            // has neither.
            if (menuItem.Items is not null && menuItem.Items.Count > 0)
            {
                subMenuIndicator = new ImageControl
                {
                    Name = "PART_ChevronPath",
                    Source = "RightArrowIcon|OnceColor-GreyLight",
                    Width = 12,
                    Height = 12,
                    Margin = new Thickness(10, 0, 0, 0),
                    VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                    HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                    [Grid.ColumnProperty] = 2
                };
                grid.Children.Add(subMenuIndicator);

                // The popup opens to the left of its item, shifted 15 units further left. IsOpen
                // is bound two-way to the MenuItem's IsSelected, so the submenu follows item
                // selection. Light dismiss is off, so clicks outside do not close it by
                // themselves.
                popup = new Popup
                {
                    Name = "PART_Popup",
                    Placement = PlacementMode.Left,
                    HorizontalOffset = -15,
                    PlacementTarget = menuItem,
                    IsLightDismissEnabled = false,
                    WindowManagerAddShadowHint = false,
                    IsHitTestVisible = true,
                    [!Popup.IsOpenProperty] = new Binding("IsSelected") { Source = menuItem, Mode = BindingMode.TwoWay }
                };

                // The popup is parented to the outer grid beside the border, not inside it, so it
                // is not clipped by the border's layout.
                rootGrid.Children.Add(popup);

                // Add a border for the popup content
                var borderContainer = new Border
                {
                    Background = (SolidColorBrush?)Application.Current?.FindResource("OnceColor-GreyDarkHeader"),
                    CornerRadius = new CornerRadius(21),
                    MaxWidth = 400,
                    MinWidth = 200,
                };
                // Same look as the top-level menu body, but with a maximum width of 400.
                popup.Child = borderContainer;

                // Create scrolling container
                var scrollViewer = new ScrollViewer
                {
                    Classes = { "menuscroller" },
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Margin = new Thickness(10, 5, 10, 5)
                };
                // Scrolls vertically when a submenu, such as a long playlist list, exceeds the
                // available height. Horizontal scrolling is disabled, so the content stays within
                // MaxWidth.
                borderContainer.Child = scrollViewer;

                // Inner ItemsPresenter
                var innerItemsPresenter = new ItemsPresenter
                {
                    Name = "PART_ItemsPresenter",
                    Margin = new Thickness(0),
                };
                // The inner presenter carries the PART_ItemsPresenter name, so the item's children
                // are placed inside the scroll viewer.
                scrollViewer.Content = innerItemsPresenter;
            }

            // Hover effects for menu item
            menuItem.PointerEntered += (s, e) =>
            {
                // Change to hover style
                border.Background = highlightColor;
                // On hover, the text turns white against the green highlight.
                label.Foreground = Brushes.White;

                // Convert the subMenuIndicator icon color to white
                if (subMenuIndicator != null)
                {
                    // Only the chevron is recoloured. The item's icon keeps its own colour.
                    subMenuIndicator.SetSourceBrushFromResourcesIfGeometryDrawingIconColor($"OnceColor-White");
                }
            };

            menuItem.PointerExited += (s, e) =>
            {
                // Revert to original style
                border.Background = Brushes.Transparent;
                // Looks up the grey resource again instead of reusing a captured brush.
                label.Foreground = (Application.Current?.FindResource("OnceColor-GreyLight") as SolidColorBrush);

                // Convert the subMenuIndicator icon color back to the original color
                if (subMenuIndicator != null)
                {
                    // Restores the chevron to the same grey used when it was created.
                    subMenuIndicator.SetSourceBrushFromResourcesIfGeometryDrawingIconColor($"OnceColor-GreyLight");
                }
            };

            // The outer grid is returned with the popup (if any) and the visible border as its
            // children.
            rootGrid.Children.Add(border);
            return rootGrid;
        });
    }

    /// <summary>
    /// Adds nothing when there is no DataContext, when the command is null, or when CanExecute is
    /// false with the DataContext. The result is fixed for this build, so a command that becomes
    /// executable later only appears after a rebuild.
    /// </summary>
    private void AddContextMenuItem(ContextMenu contextMenu, string header, ICommand? command, string? iconPath)
    {
        if (DataContext == null || command == null) return;
        if (!command.CanExecute(DataContext)) return;

        var menuItem = new MenuItem
        {
            Header = header,
            Command = command,
            CommandParameter = DataContext
        };

        if (!string.IsNullOrEmpty(iconPath))
        {
            // The 16-unit image is wrapped in a transparent Border, which the item template then
            // places in its icon column.
            menuItem.Icon = new Border
            {
                Background = Brushes.Transparent,
                Child = new Avalonia.Controls.Image
                {
                    Source = StringToIImageResolver.Resolve(iconPath),
                    Width = 16,
                    Height = 16,
                    HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
                }
            };
        }

        // Items are appended, so menu order is the order of the calls in CreateContextMenu.
        contextMenu.Items.Add(menuItem);
    }

    /// <summary>
    /// Requires a DataContext and ExportSingleActionCommand, and CanExecute is checked with the
    /// DataContext. The two child items then send tuples instead, so the command must accept both
    /// forms.
    /// </summary>
    private void AddContextMenuForExport(ContextMenu contextMenu, string header, string? iconPath)
    {
        if (DataContext == null || ExportSingleActionCommand == null)
            return;

        if (!ExportSingleActionCommand.CanExecute(DataContext))
            return;

        // The parent item has no command of its own. It only opens the two-item submenu through
        // the template's popup.
        var exportMenuItem = new MenuItem
        {
            Header = header,
            DataContext = DataContext
        };

        // Sends the tuple (view model, "drawings"). The other child differs only in its
        // "no_drawings" marker.
        var exportWithDrawingsItem = new MenuItem
        {
            Header = Labels.GetLabel("ExportSingleVideo_WithDrawings"),
            Command = ExportSingleActionCommand,
            CommandParameter = (VideoActionViewModel, "drawings"),
            Icon = new Avalonia.Controls.Image
            {
                Source = StringToIImageResolver.Resolve(ExportWithDrawingsIcon),
                Width = 16,
                Height = 16,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            },
        };
        exportMenuItem.Items.Add(exportWithDrawingsItem);

        // Uses the same command as the item above. The string in the tuple is the only thing that
        // tells the two apart.
        var exportWithoutDrawingsItem = new MenuItem
        {
            Header = Labels.GetLabel("ExportSingleVideo_WithoutDrawings"),
            Command = ExportSingleActionCommand,
            CommandParameter = (VideoActionViewModel, "no_drawings"),
            Icon = new Avalonia.Controls.Image
            {
                Source = StringToIImageResolver.Resolve(ExportWithoutDrawingsIcon),
                Width = 16,
                Height = 16,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            }
        };
        exportMenuItem.Items.Add(exportWithoutDrawingsItem);

        // The parent icon is set after the children are added, and the template only reads it when
        // the item is displayed.
        if (!string.IsNullOrEmpty(iconPath))
        {
            exportMenuItem.Icon = new Avalonia.Controls.Image
            {
                Source = StringToIImageResolver.Resolve(iconPath),
                Width = 16,
                Height = 16,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
            };
        }

        contextMenu.Items.Add(exportMenuItem);
    }

    /// <summary>
    /// CanExecute is tested with null, not with the action. Each playlist item passes only the
    /// playlist, and the create item passes the string "Selected". With no playlists and no create
    /// command, the submenu has no children and therefore no chevron or popup.
    /// </summary>
    public void AddContextMenuForSelectedActionsPlaylists(ContextMenu contextMenu, string header, ObservableCollection<ActionPlaylistViewModel>? playlists, string iconPath)
    {
        if (VideoActionViewModel == null || AddSelectedVideoActionToPlaylistCommand == null) return;
        if (!AddSelectedVideoActionToPlaylistCommand.CanExecute(null)) return;
        if (playlists == null) return;

        var addToPlaylistMenuItem = new MenuItem
        {
            Header = header,
            DataContext = DataContext
        };

        // One item per playlist, in collection order, with its header taken from PlaylistName at
        // build time. Renaming a playlist does not update the header unless the menu is rebuilt.
        foreach (var playlist in playlists)
        {
            var playlistMenuItem = new MenuItem
            {
                Header = playlist.PlaylistName,
                Command = AddSelectedVideoActionToPlaylistCommand,
                CommandParameter = playlist
            };
            addToPlaylistMenuItem.Items.Add(playlistMenuItem);
        }

        // Appended after the playlists, so the create entry is always last.
        if (CreateNewPlaylistCommand != null)
        {
            var createNewPlaylistItem = new MenuItem
            {
                Header = Labels.GetLabel("ActionPlaylist_MenuItem_DefaultHeader"),
                Command = CreateNewPlaylistCommand,
                CommandParameter = "Selected"
            };
            addToPlaylistMenuItem.Items.Add(createNewPlaylistItem);
        }

        if (!string.IsNullOrEmpty(iconPath))
        {
            addToPlaylistMenuItem.Icon = new Avalonia.Controls.Image
            {
                Source = StringToIImageResolver.Resolve(iconPath),
                Width = 16,
                Height = 16,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
            };
        }

        contextMenu.Items.Add(addToPlaylistMenuItem);
    }

    /// <summary>
    /// This mirrors the selected-actions variant, but acts on this row's action alone. Each
    /// playlist item passes a (playlist, view model) tuple, and the create item passes the view
    /// model itself.
    /// </summary>
    public void AddContextMenuForPlaylists(ContextMenu contextMenu, string header, ObservableCollection<ActionPlaylistViewModel>? playlists, string iconPath)
    {
        // Both the view model and the command are required. As in the selected variant, CanExecute
        // is tested with null rather than with the action.
        if (VideoActionViewModel == null || AddVideoActionToPlaylistCommand == null) return;
        if (!AddVideoActionToPlaylistCommand.CanExecute(null)) return;
        if (playlists == null) return;

        var addToPlaylistMenuItem = new MenuItem
        {
            Header = header,
            DataContext = DataContext
        };

        foreach (var playlist in playlists)
        {
            // The command receives the playlist and this row's view model together as one tuple.
            var playlistMenuItem = new MenuItem
            {
                Header = playlist.PlaylistName,
                Command = AddVideoActionToPlaylistCommand,
                CommandParameter = (playlist, VideoActionViewModel)
            };
            addToPlaylistMenuItem.Items.Add(playlistMenuItem);
        }

        if (CreateNewPlaylistCommand != null)
        {
            // Passing the view model lets the create command add this action to the new playlist.
            // The selected variant passes the "Selected" marker instead.
            var createNewPlaylistItem = new MenuItem
            {
                Header = Labels.GetLabel("ActionPlaylist_MenuItem_DefaultHeader"),
                Command = CreateNewPlaylistCommand,
                CommandParameter = VideoActionViewModel
            };
            addToPlaylistMenuItem.Items.Add(createNewPlaylistItem);
        }

        if (!string.IsNullOrEmpty(iconPath))
        {
            addToPlaylistMenuItem.Icon = new Avalonia.Controls.Image
            {
                Source = StringToIImageResolver.Resolve(iconPath),
                Width = 16,
                Height = 16,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
            };
        }

        // Added before the selected-actions submenu, because CreateContextMenu calls this method
        // first.
        contextMenu.Items.Add(addToPlaylistMenuItem);
    }
}
