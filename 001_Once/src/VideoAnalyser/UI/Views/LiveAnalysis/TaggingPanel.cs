/*
 * Builds the tagging screen from a ConfigurationViewModel: a top bar of player and label chips,
 * three action columns (attacking, defending, other) bound to collections on the configuration,
 * and an optional control bar row underneath. Chips toggle their checked state on press, can be
 * renamed or deleted from a context menu, and in settings mode can be dragged to a new position.
 * Action panels can be dragged onto other panels to reorder them or to move them into another
 * category. Inline rename editors share a click-away list that a tunneling pointer handler on the
 * window checks on every press. The same handler ends an in-progress draft chip: StartDraft
 * creates a placeholder view model, the chip template recognises it and opens its editor, and
 * FinalizeDraft commits or discards it.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.ViewModels;
using Once.VideoAnalyser.UI.Views.Configurations;

namespace Once.VideoAnalyser.UI.Views.LiveAnalysis;

public class TaggingPanel : UserControl
{
    /// <summary>
    /// A chip drag starts only once the pointer has moved at least 5 DIPs from the press point on
    /// either axis. For example, a move of (4, 4) keeps the chip armed, while a move of (6, 0)
    /// starts the drag.
    /// </summary>
    private const double ChipDragThreshold = 5.0;

    /// <summary>
    /// Tracks the one new chip being typed. Editor, Header and Chip are filled in when the chip's
    /// container attaches. Finalized is set once, so later Enter, Escape or focus-loss paths do not
    /// commit or discard the draft a second time.
    /// </summary>
    private sealed class DraftState
    {
        public readonly PlayerOrLabelViewModel Vm;
        public TextBox? Editor;
        public TextBlock? Header;
        public Border? Chip;
        public bool Finalized;

        public DraftState(PlayerOrLabelViewModel vm) => Vm = vm;
    }

    /// <summary>
    /// FinalizeDraft decides the outcome from the reason. Enter and Plus need non-blank text and
    /// otherwise leave the draft open. Escape always discards. FocusLoss commits when there is text
    /// and discards when there is none.
    /// </summary>
    private enum DraftFinalizeReason
    {
        Enter,
        Plus,
        Escape,
        FocusLoss,
    }

    private readonly ConfigurationViewModel? _config;
    private readonly Func<ActionTemplateViewModel, ActionTemplateMiniPanelControl>? _actionTemplateFactory;
    private readonly Grid? _controlBarGrid;
    /// <summary>
    /// When set, the add buttons take the new name from this source and create the item at once
    /// instead of opening an inline draft editor.
    /// </summary>
    private readonly Func<string?>? _pullNewName;
    private readonly BindingBase? _addButtonOpacityBinding;
    /// <summary>
    /// When true, templates whose IsVisible is false are still rendered, and pressing a chip does
    /// not toggle its checked state.
    /// </summary>
    private readonly bool _showAllActions;
    private readonly bool _showHeaderSeparator;
    private readonly Action<ActionType>? _onAddActionRequested;
    /// <summary>
    /// Turns on the empty-state hints, the renameable players title, chip drag reordering and the
    /// taller players bar.
    /// </summary>
    private readonly bool _showSettingsExtras;
    /// <summary>
    /// StartDraft never opens a second draft while this one is unfinalized, so at most one open
    /// draft is tracked here.
    /// </summary>
    private DraftState? _activeDraft;
    /// <summary>
    /// Kept so that a press on the players add button does not finalize the draft as a focus loss.
    /// That press goes through StartDraft with the Plus reason instead.
    /// </summary>
    private Border? _playersAddButton;
    /// <summary>
    /// Stored so that the handler can be removed from the same TopLevel it was added to.
    /// </summary>
    private TopLevel? _draftDismissRoot;
    /// <summary>
    /// Pairs each column-header or players-title editor with its cancel action. A press outside a
    /// visible editor runs that action. Chip editors are not listed here and rely on LostFocus and
    /// the draft logic instead.
    /// </summary>
    private readonly List<(Control Control, Action ClickAway)> _renameClickAway = new();

    public TaggingPanel(
        ConfigurationViewModel? config,
        Func<ActionTemplateViewModel, ActionTemplateMiniPanelControl>? actionTemplateFactory,
        Grid? controlBarGrid = null,
        Action? onDetached = null,
        Func<string?>? pullNewName = null,
        BindingBase? addButtonOpacityBinding = null,
        bool showAllActions = false,
        bool showHeaderSeparator = false,
        Action<ActionType>? onAddActionRequested = null,
        bool showSettingsExtras = false)
    {
        _config = config;
        _actionTemplateFactory = actionTemplateFactory;
        _controlBarGrid = controlBarGrid;
        _pullNewName = pullNewName;
        _addButtonOpacityBinding = addButtonOpacityBinding;
        _showAllActions = showAllActions;
        _showHeaderSeparator = showHeaderSeparator;
        _onAddActionRequested = onAddActionRequested;
        _showSettingsExtras = showSettingsExtras;

        // The handler is added once the control is attached, because the TopLevel is only known
        // then. It tunnels, so it sees every press in the window before child controls handle it.
        AttachedToVisualTree += (_, _) =>
        {
            _draftDismissRoot = TopLevel.GetTopLevel(this);
            _draftDismissRoot?.AddHandler(PointerPressedEvent, OnRootPointerPressedForDraft, RoutingStrategies.Tunnel);
        };
        // Removing the handler on detach stops the window from calling into a panel that is no
        // longer shown.
        DetachedFromVisualTree += (_, _) =>
        {
            _draftDismissRoot?.RemoveHandler(PointerPressedEvent, OnRootPointerPressedForDraft);
            _draftDismissRoot = null;
        };
        if (onDetached != null)
            DetachedFromVisualTree += (_, _) => onDetached();

        // Without a configuration only a placeholder text is shown. The window handlers above are
        // still subscribed.
        if (config == null)
        {
            Content = new TextBlock { Text = "No configuration", Foreground = Brushes.White, Margin = new Thickness(20) };
            return;
        }

        // Row 0 holds the players bar, row 1 the action columns and row 2 the optional control
        // bar.
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto, *, Auto"),
        };

        // The bar sets no row, so it lands in row 0.
        grid.Children.Add(CreatePlayersAndLabelsBar());

        // Row 1: three columns
        var actionsGrid = new Grid
        {
            [Grid.RowProperty] = 1,
            ColumnDefinitions = new ColumnDefinitions("*,*,*"),
            RowDefinitions = new RowDefinitions("*"),
            Margin = new Thickness(0, 10)
        };
        // Each column binds to a collection by property name on the configuration. For example,
        // "ActionsAttack" must resolve on ConfigurationViewModel, or the column shows no items.
        actionsGrid.Children.Add(CreateActionColumn(config.GetCategoryName(ActionType.Attacking), "ActionsAttack", 0, ActionType.Attacking));
        actionsGrid.Children.Add(CreateActionColumn(config.GetCategoryName(ActionType.Defending), "ActionsDefend", 1, ActionType.Defending));
        actionsGrid.Children.Add(CreateActionColumn(config.GetCategoryName(ActionType.Other), "ActionsOther", 2, ActionType.Other));
        grid.Children.Add(actionsGrid);

        // The supplied control bar grid becomes the child of a rounded black border in row 2.
        if (_controlBarGrid != null)
        {
            var controlBarRow = new Border
            {
                [Grid.RowProperty] = 2,
                Background = Brushes.Black,
                Padding = new Thickness(5, 8),
                Margin = new Thickness(5, 0, 5, 5),
                CornerRadius = new CornerRadius(7),
                Child = _controlBarGrid
            };
            grid.Children.Add(controlBarRow);
        }

        Content = grid;
    }

    /// <summary>
    /// Creates a hidden editor over a column header; a double-tap in CreateActionColumn shows it.
    /// Enter trims the text, ignores an empty result, stores the name through SetCategoryName and
    /// updates the header. Escape, focus loss and a press elsewhere all restore the header without
    /// saving.
    /// </summary>
    private Control AddHeaderRenameElement(TextBlock header, ActionType actionType)
    {
        var headerRename = new TextBox
        {
            Text = header.Text,
            Margin = new Thickness(13, 8, 30, 7),
            Padding = new Thickness(6),
            FontSize = 14,
            IsVisible = false,
            Classes = { "Once-Textbox" },
            Foreground = Brushes.White,
            FontWeight = FontWeight.Bold,
            CaretBrush = Application.Current?.FindResource("OnceColor-Green") as SolidColorBrush,
            VerticalAlignment = VerticalAlignment.Center
        };

        // Resets the editor to the header's current text, so the next time it opens it starts from
        // the saved name, whether the last edit was committed or cancelled.
        Action exitRename = () =>
        {
            headerRename.Text = header.Text;
            headerRename.IsVisible = false;
            header.IsVisible = true;
        };

        headerRename.KeyBindings.Add(new KeyBinding
        {
            Gesture = new KeyGesture(Key.Enter),
            Command = new RelayCommand(() =>
            {
                // For example, "  Attack  " becomes "Attack". Whitespace-only input becomes empty,
                // so Enter does nothing and the editor stays open.
                var newName = (headerRename.Text ?? string.Empty).Trim();
                if (_config == null || string.IsNullOrEmpty(newName))
                    return;
                _config.SetCategoryName(actionType, newName);
                header.Text = newName;
                exitRename();
            })
        });
        headerRename.KeyBindings.Add(new KeyBinding
        {
            Gesture = new KeyGesture(Key.Escape),
            Command = new RelayCommand(exitRename)
        });

        headerRename.LostFocus += (_, _) => exitRename();
        // Registered so that OnRootPointerPressedForDraft cancels this edit when a press lands
        // outside the editor.
        _renameClickAway.Add((headerRename, exitRename));

        return headerRename;
    }

    /// <summary>
    /// Creates the inline editor for one chip, limited to 30 characters. When myDraft is given and
    /// not yet finalized, Enter, Escape and focus loss route to FinalizeDraft instead of renaming.
    /// Otherwise Enter normalizes the name with DBPlayerOrLabel.NormalizeName, sets it on the view
    /// model and calls SaveChanges. This editor is not added to the click-away list.
    /// </summary>
    private TextBox AddLabelRenameElement(TextBlock header, PlayerOrLabelViewModel playerOrLabel, DraftState? myDraft = null)
    {

        var headerRename = new TextBox
        {
            Text = header.Text,
            Margin = new Thickness(0, 1, -2, 0),
            Padding = new Thickness(2, 2),
            FontSize = 12,
            IsVisible = false,
            BorderThickness = new Thickness(0),
            Classes = { "Once-Textbox" },
            Foreground = Brushes.White,
            FontWeight = FontWeight.Bold,
            CaretBrush = Application.Current?.FindResource("OnceColor-Green") as SolidColorBrush,
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 0,
            MaxLength = 30
        };

        Action exitRename = () =>
        {
            headerRename.Text = header.Text;
            headerRename.IsVisible = false;
            header.IsVisible = true;

            // For an open draft, cancelling means discarding the placeholder chip.
            if (myDraft != null && !myDraft.Finalized)
                FinalizeDraft(myDraft, DraftFinalizeReason.Escape);
        };

        Action commitRename = () =>
        {
            // With blank text, FinalizeDraft returns false and the draft editor stays open for
            // more typing.
            if (myDraft != null && !myDraft.Finalized)
            {
                FinalizeDraft(myDraft, DraftFinalizeReason.Enter);
                return;
            }
            // If the normalized name is empty, the rename is ignored and the editor stays open.
            var newName = DBPlayerOrLabel.NormalizeName(headerRename.Text);
            if (_config == null || string.IsNullOrEmpty(newName))
                return;
            // The closing exitRename call does not finalize anything here, because myDraft is
            // either null or already finalized on this path.
            playerOrLabel.Name = newName;
            _config.SaveChanges();
            header.Text = newName;
            exitRename();
        };

        headerRename.KeyBindings.Add(new KeyBinding
        {
            Gesture = new KeyGesture(Key.Enter),
            Command = new RelayCommand(commitRename)
        });
        headerRename.KeyBindings.Add(new KeyBinding
        {
            Gesture = new KeyGesture(Key.Escape),
            Command = new RelayCommand(exitRename)
        });

        // For an open draft, losing focus commits the draft if it has text and discards it
        // otherwise. For an existing chip, losing focus cancels the rename.
        headerRename.LostFocus += (s, e) =>
        {
            if (myDraft != null && !myDraft.Finalized)
                FinalizeDraft(myDraft, DraftFinalizeReason.FocusLoss);
            else
                exitRename();
        };


        return headerRename;
    }

    /// <summary>
    /// Builds the 20×20 bordered plus button used in the columns and the players bar. Callers
    /// attach the press handler and adjust margin and alignment themselves.
    /// </summary>
    internal static Border CreateAddButton()
    {
        const int iconSize = 10;
        var iconImage = new ImageControl
        {
            Source = "PlusIcon|OnceColor-GreyLight",
            Width = iconSize,
            Height = iconSize,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        var button = new Border
        {
            Width = 20,
            Height = 20,
            Background = Brushes.Transparent,
            BorderBrush = Application.Current?.FindResource("OnceColor-GreyInputBackground") as SolidColorBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Cursor = new Cursor(StandardCursorType.Hand),
            Margin = new Thickness(10, 0, 5, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = iconImage
        };
        // On hover the icon switches to the white colour resource, and on exit it goes back to
        // grey-light.
        button.PointerEntered += (_, _) => iconImage.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-White");
        button.PointerExited += (_, _) => iconImage.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-GreyLight");
        return button;
    }

    /// <summary>
    /// Builds one category column. It has a coloured accent strip, a header that opens a rename
    /// editor on double-tap, an optional add button and a ListBox of action templates bound by
    /// property name. The ListBox supports drag-and-drop reordering, with an optional separator and
    /// empty hint. The returned border is placed in the given grid column.
    /// </summary>
    private Border CreateActionColumn(string title, string itemsSourcePropertyName, int column, ActionType actionType)
    {
        var panel = new Grid
        {
            IsHitTestVisible = true,
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 8)
        };

        // Each category gets its own accent colour, and any other action type falls back to white.
        var background = actionType switch
        {
            ActionType.Attacking => "#049c4a",
            ActionType.Defending => "#ff8904",
            ActionType.Other => "#fbf200",
            _ => "#FFFFFF"
        };
        var rect2 = new Border
        {
            Background = Brush.Parse(background),
            Width = 3,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Stretch,
            CornerRadius = new CornerRadius(7, 0, 0, 0)
        };
        panel.Children.Add(rect2);

        var header = new TextBlock
        {
            Text = title,
            Margin = new Thickness(20, 15, 12, 15),
            FontSize = 14,
            IsHitTestVisible = false,
            Foreground = Brushes.White,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        panel.Children.Add(header);
        var headerRename = AddHeaderRenameElement(header, actionType);
        panel.Children.Add(headerRename);

        // A double-tap anywhere on the header panel switches it into rename mode.
        panel.DoubleTapped += (_, _) =>
        {
            header.IsVisible = false;
            headerRename.IsVisible = true;
            headerRename.Focus();
        };

        var addButton = CreateAddFromSearchButton(actionType);
        if (addButton != null)
        {
            // The add button is bound to the inverse of the editor's visibility, so it disappears
            // while the header is being renamed.
            addButton.Bind(IsVisibleProperty,
                headerRename.GetObservable(IsVisibleProperty, renaming => !renaming));
            panel.Children.Add(addButton);
        }

        var greenDarkColor = Application.Current?.FindResource("OnceColor-GreenDark") as SolidColorBrush;

        // This indicator is shared by every panel in this column. Only one panel shows the green
        // bottom border at a time, because each drag-over clears the previous one first.
        Border? currentDropIndicator = null;
        void ClearDropIndicator()
        {
            // Does nothing to a border when no panel is currently marked.
            currentDropIndicator?.BorderThickness = new Thickness(0);
            currentDropIndicator = null;
        }

        var itemsControl = new ListBox
        {
            Background = Brushes.Transparent,
            Padding = new Thickness(0),
            [!ItemsControl.ItemsSourceProperty] = new Binding(itemsSourcePropertyName) { Source = _config },
            ItemTemplate = new FuncDataTemplate<ActionTemplateViewModel>((item, _) =>
            {
                // Templates hidden from view produce no control unless _showAllActions is set.
                if (item == null || (!item.IsVisible && !_showAllActions))
                    return null;
                var panel = _actionTemplateFactory?.Invoke(item);
                if (panel == null)
                    return null;
                // The drag payload carries the view model itself in the in-process format, plus
                // the name as plain text.
                panel.CreateDragData = () =>
                {
                    var data = new DataTransfer();
                    var dataItem = new DataTransferItem();
                    dataItem.Set(ActionTemplateFormat, item);
                    dataItem.Set(DataFormat.Text, item.Name ?? "action-template");
                    data.Add(dataItem);
                    return data;
                };
                // Only action-template payloads are accepted. The target panel gets a 2 px green
                // bottom border as the drop marker.
                panel.OnDragOverHandler = e =>
                {
                    ClearDropIndicator();
                    if (!e.DataTransfer.Contains(ActionTemplateFormat))
                        return DragDropEffects.None;
                    panel.BorderThickness = new Thickness(0, 0, 0, 2);
                    panel.BorderBrush = greenDarkColor;
                    currentDropIndicator = panel;
                    return DragDropEffects.Move;
                };
                panel.OnDragLeaveHandler = () =>
                {
                    // Clears the marker only if this panel is the one showing it. Otherwise,
                    // leaving a panel after already entering its neighbour would wipe the
                    // neighbour's new marker.
                    if (ReferenceEquals(currentDropIndicator, panel))
                        ClearDropIndicator();
                };
                panel.OnDropHandler = e =>
                {
                    ClearDropIndicator();
                    var templateVm = e.DataTransfer.TryGetValue(ActionTemplateFormat);
                    // A missing payload, or a drop onto the dragged panel itself, is refused.
                    if (templateVm == null || ReferenceEquals(templateVm, item))
                        return false;

                    // A template dragged in from another column first takes this column's action
                    // type and is saved. MoveAction then positions it relative to the target item.
                    // _config is non-null here, because columns are only built after the
                    // constructor's null check.
                    if (templateVm.Type != actionType)
                    {
                        templateVm.Action.ActionType = actionType;
                        _config.SaveChanges();
                    }
                    _config.MoveAction(item, templateVm);
                    return true;
                };
                return panel;
            })
        };

        // Zero padding and stretched content let each template fill the column's width.
        itemsControl.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(ListBoxItem.PaddingProperty, new Thickness(0)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Stretch)
            }
        });
        // Keeps the item presenter transparent on hover, so no highlight appears behind the
        // templates.
        itemsControl.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ListBoxItem.BackgroundProperty, Brushes.Transparent) }
        });
        itemsControl[ScrollViewer.VerticalScrollBarVisibilityProperty] = ScrollBarVisibility.Auto;
        itemsControl[ScrollViewer.HorizontalScrollBarVisibilityProperty] = ScrollBarVisibility.Disabled;
        itemsControl[ScrollViewer.AllowAutoHideProperty] = true;

        // The rows hold the header panel, the optional separator and the list.
        var listInner = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*")
        };
        listInner.Children.Add(panel);
        Grid.SetRow(panel, 0);
        if (_showHeaderSeparator)
        {
            var separator = new Border
            {
                Height = 1,
                Background = Brush.Parse("#2A2A2D"),
                IsHitTestVisible = false,
                Margin = new Thickness(12, 0, 12, 8)
            };
            listInner.Children.Add(separator);
            Grid.SetRow(separator, 1);
        }
        listInner.Children.Add(itemsControl);
        Grid.SetRow(itemsControl, 2);

        // The hint shares the list's row and is not hit-testable, so the list still receives
        // input. Its binding path is built from the property name; for example,
        // "ActionsAttack.Count" equal to 0 makes the hint visible.
        if (_showSettingsExtras)
        {
            var emptyHint = new TextBlock
            {
                Text = Labels.GetLabel("TaggingPanel_EmptyColumnHint"),
                FontSize = 12,
                IsHitTestVisible = false,
                Foreground = Application.Current?.FindResource("OnceColor-GreyLight") as SolidColorBrush,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(12, 0),
                [!IsVisibleProperty] = new Binding(itemsSourcePropertyName + ".Count")
                {
                    Source = _config,
                    Converter = new FuncValueConverter<int, bool>(c => c == 0)
                }
            };
            listInner.Children.Add(emptyHint);
            Grid.SetRow(emptyHint, 2);
        }

        var border = new Border
        {
            [Grid.ColumnProperty] = column,
            Background = Application.Current?.FindResource("OnceColor-GreyDarkHeader") as SolidColorBrush,
            Child = listInner,
            CornerRadius = new CornerRadius(7),
            Margin = new Thickness(5, 0)
        };
        return border;
    }

    /// <summary>
    /// The in-process formats pass the view model as an object within this process. Keeping them
    /// separate means chip drags and action drags are each refused by the other's drop targets.
    /// </summary>
    private static readonly DataFormat<ActionTemplateViewModel> ActionTemplateFormat =
        DataFormat.CreateInProcessFormat<ActionTemplateViewModel>("once.video-analyser.action-template-view-model");

    private static readonly DataFormat<PlayerOrLabelViewModel> PlayerOrLabelFormat =
        DataFormat.CreateInProcessFormat<PlayerOrLabelViewModel>("once.video-analyser.player-or-label-view-model");

    /// <summary>
    /// Creates the editor for the players bar title. Enter stores the raw text under the
    /// "PlayersLabel" app setting, which CreatePlayersAndLabelsBar reads when it builds the title.
    /// Unlike the column headers, the text is not trimmed; only whitespace-only input is rejected.
    /// </summary>
    private Control AddPlayersTitleRenameElement(TextBlock title)
    {
        var titleRename = new TextBox
        {
            Text = title.Text,
            Margin = new Thickness(8, 3, 30, 0),
            Padding = new Thickness(6),
            FontSize = 13,
            IsVisible = false,
            Classes = { "Once-Textbox" },
            Foreground = new SolidColorBrush(Color.Parse("#DDE0E1")),
            FontWeight = FontWeight.SemiBold,
            CaretBrush = Application.Current?.FindResource("OnceColor-Green") as SolidColorBrush,
            VerticalAlignment = VerticalAlignment.Center
        };

        Action exitRename = () =>
        {
            titleRename.Text = title.Text;
            titleRename.IsVisible = false;
            title.IsVisible = true;
        };

        Action commitRename = () =>
        {
            var newName = titleRename.Text;
            if (string.IsNullOrWhiteSpace(newName))
                return;
            AppSettings.Set("PlayersLabel", newName);
            title.Text = newName;
            exitRename();
        };

        titleRename.KeyBindings.Add(new KeyBinding
        {
            Gesture = new KeyGesture(Key.Enter),
            Command = new RelayCommand(commitRename)
        });
        titleRename.KeyBindings.Add(new KeyBinding
        {
            Gesture = new KeyGesture(Key.Escape),
            Command = new RelayCommand(exitRename)
        });
        // Focus loss cancels without saving.
        titleRename.LostFocus += (_, _) => exitRename();
        _renameClickAway.Add((titleRename, exitRename));

        return titleRename;
    }

    /// <summary>
    /// Makes the whole players bar a drop target for chip drags. While a chip is dragged, a caret
    /// drawn on the overlay canvas marks the insertion gap. A drop calls MovePlayer with the
    /// resolved insertion index.
    /// </summary>
    private void AttachChipReorderDropTarget(Border bar, ItemsControl itemsControl, Border dropCaret)
    {
        DragDrop.SetAllowDrop(bar, true);

        // DragLeave also fires when the pointer crosses between the bar's children. Hiding the
        // caret after 80 ms avoids flicker, because a DragOver within that window stops the timer
        // and keeps the caret shown.
        var caretHideTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
        caretHideTimer.Tick += (_, _) =>
        {
            caretHideTimer.Stop();
            dropCaret.IsVisible = false;
        };

        // Returns a chip's bounds in the items control's coordinates. It returns null when the
        // index is out of range, the container is not realized or the point cannot be translated.
        Rect? ItemBounds(int index)
        {
            if (index < 0 || index >= itemsControl.ItemCount)
                return null;
            var container = itemsControl.ContainerFromIndex(index);
            if (container == null)
                return null;
            var origin = container.TranslatePoint(default, itemsControl);
            return origin == null ? null : new Rect(origin.Value, container.Bounds.Size);
        }

        (int insertionIndex, Rect anchor, bool after)? ResolveInsertion(Point p)
        {
            // The nearest chip is chosen by vertical gap first, which is 0 when the pointer is
            // within the chip's height. Ties are broken by horizontal distance to the chip's
            // centre, so in the wrapped layout the row under the pointer wins. For example, a
            // pointer at y = 10 gives every chip spanning y 0–25 a gap of 0, and the one whose
            // centre X is closest is chosen.
            var nearest = -1;
            var nearestDistanceV = double.MaxValue;
            var nearestDistanceH = double.MaxValue;
            var anchor = default(Rect);
            for (var i = 0; i < itemsControl.ItemCount; i++)
            {
                var bounds = ItemBounds(i);
                if (bounds == null)
                    continue;
                var bounds2 = bounds.Value;
                var distanceV = p.Y < bounds2.Y ? bounds2.Y - p.Y
                    : p.Y > bounds2.Bottom ? p.Y - bounds2.Bottom
                    : 0;
                var distanceH = Math.Abs(p.X - bounds2.Center.X);
                if (distanceV < nearestDistanceV || (distanceV == nearestDistanceV && distanceH < nearestDistanceH))
                {
                    nearestDistanceV = distanceV;
                    nearestDistanceH = distanceH;
                    nearest = i;
                    anchor = bounds2;
                }
            }

            // With no realized chips there is no anchor, so an empty bar refuses the drop.
            if (nearest < 0)
                return null;
            // Uses the anchor's left or right half. For example, a chip at X 100 with width 60 has
            // its centre at 130, so a pointer at 140 gives "after" and the index nearest + 1.
            bool after = p.X >= anchor.Center.X;
            return (after ? nearest + 1 : nearest, anchor, after);
        }

        void ShowCaret(Rect anchor, bool after)
        {
            // The 2 px caret is shifted 1 px left so that it straddles the chip edge, and it is
            // clamped at 0. It is inset 2 px from the chip's top and made 5 px shorter than the
            // chip.
            Canvas.SetLeft(dropCaret, Math.Max(0, (after ? anchor.Right : anchor.X) - 1));
            Canvas.SetTop(dropCaret, anchor.Y + 2);
            dropCaret.Height = Math.Max(0, anchor.Height - 5);
            dropCaret.IsVisible = true;
        }

        // Handled events are included, so a drag passing over a chip still reaches the bar.
        // Payloads other than chips get no drop effect.
        bar.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            if (!e.DataTransfer.Contains(PlayerOrLabelFormat))
            {
                e.DragEffects = DragDropEffects.None;
                return;
            }
            caretHideTimer.Stop();
            if (ResolveInsertion(e.GetPosition(itemsControl)) is not { } insertion)
            {
                dropCaret.IsVisible = false;
                e.DragEffects = DragDropEffects.None;
                return;
            }
            ShowCaret(insertion.anchor, insertion.after);
            e.DragEffects = DragDropEffects.Move;
            e.Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);

        // Restarting the timer delays hiding the caret, as described above.
        bar.AddHandler(DragDrop.DragLeaveEvent, (_, _) =>
        {
            caretHideTimer.Stop();
            caretHideTimer.Start();
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);

        bar.AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            caretHideTimer.Stop();
            dropCaret.IsVisible = false;
            var playerOrLabel = e.DataTransfer.TryGetValue(PlayerOrLabelFormat);
            if (playerOrLabel == null)
                return;
            // The insertion point is recomputed at the drop position rather than reused from the
            // last DragOver. _config is non-null here, because the bar is only built after the
            // constructor's null check.
            if (ResolveInsertion(e.GetPosition(itemsControl)) is not { } insertion)
                return;
            _config.MovePlayer(playerOrLabel, insertion.insertionIndex);
            e.Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
    }

    /// <summary>
    /// Returns null when neither a name source nor an add callback is set. On a left press, a blank
    /// or missing pulled name hands the category to _onAddActionRequested. Otherwise a
    /// continuous-recording template is created with that name, added and saved.
    /// </summary>
    private Border? CreateAddFromSearchButton(ActionType actionType)
    {
        if (_pullNewName == null && _onAddActionRequested == null)
            return null;

        var button = CreateAddButton();
        button.HorizontalAlignment = HorizontalAlignment.Right;
        button.Margin = new Thickness(10, 0, 12, 0);
        if (_addButtonOpacityBinding != null)
            button.Bind(OpacityProperty, _addButtonOpacityBinding);
        button.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(button).Properties.IsLeftButtonPressed)
                return;
            var name = _pullNewName?.Invoke();
            if (string.IsNullOrWhiteSpace(name))
            {
                _onAddActionRequested?.Invoke(actionType);
                return;
            }
            var template = new ActionTemplateViewModel(new DBActionTemplate
            {
                Name = name,
                ActionType = actionType
            })
            {
                RecordingType = ActionRecordingType.Continuous,
                Ordinal = _config.AllActions.Count()
            };
            _config.AddAction(template);
            _config.SaveChanges();
        };
        return button;
    }

    /// <summary>
    /// Builds the players bar: chips in a centred wrap panel inside a scroll viewer, with the add
    /// button on the right. In settings mode it also adds a renameable title row, an empty hint and
    /// the drop caret overlay, and it moves the add button so it spans both rows.
    /// </summary>
    private Control CreatePlayersAndLabelsBar()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,auto")
        };

        Border? buttonBorder = null;
        // The add button exists only when there is an external name source or settings mode is on.
        if (_pullNewName != null || _showSettingsExtras)
        {
            buttonBorder = CreateAddButton();
            buttonBorder.Margin = new Thickness(10, 0, 12, 0);
            if (_addButtonOpacityBinding != null)
                buttonBorder.Bind(OpacityProperty, _addButtonOpacityBinding);
            buttonBorder.PointerPressed += (_, e) =>
            {
                if (!e.GetCurrentPoint(buttonBorder).Properties.IsLeftButtonPressed)
                    return;
                // Without an external name source, a press opens an inline draft chip. Otherwise
                // the pulled name is normalized and added directly, and an empty result is
                // ignored.
                if (_pullNewName == null)
                {
                    StartDraft();
                    return;
                }
                var newName = DBPlayerOrLabel.NormalizeName(_pullNewName());
                if (string.IsNullOrEmpty(newName))
                    return;
                var playerDto = new PlayerOrLabelViewModel(new DBPlayerOrLabel { Name = newName });
                _config.AddPlayer(playerDto);
            };
            _playersAddButton = buttonBorder;
            grid.Children.Add(buttonBorder);
            Grid.SetColumn(buttonBorder, 2);
        }

        // The caret exists only in settings mode, and its presence also turns on chip dragging and
        // the bar's drop target.
        Border? dropCaret = null;
        if (_showSettingsExtras)
        {
            dropCaret = new Border
            {
                Width = 2,
                CornerRadius = new CornerRadius(1),
                Background = Application.Current?.FindResource("OnceColor-GreenDark") as IBrush,
                IsVisible = false
            };
        }

        // A plain ItemsControl has no selection of its own; each chip's look comes from its view
        // model's IsChecked.
        var itemsControl = new ItemsControl
        {
            Background = Brushes.Transparent,
            Padding = new Thickness(0),
            [!ItemsControl.ItemsSourceProperty] = new Binding("PlayersAndLabels") { Source = _config },
            ItemTemplate = new FuncDataTemplate<PlayerOrLabelViewModel>((playerOrLabel, _) =>
            {
                if (playerOrLabel == null)
                    return null;

                // The text and colour bindings resolve against the chip's view model, which is set
                // as the DataContext on the border below.
                var textBlock = new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Name"),
                    FontSize = 12,
                    Padding = new Thickness(0),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    [!TextBlock.ForegroundProperty] = new Binding("IsChecked")
                    {
                        Converter = new FuncValueConverter<bool, IBrush>(b =>
                            b ? new SolidColorBrush(Color.Parse("#DDE0E1")) : new SolidColorBrush(Color.Parse("#D3E0E1"))
                        )
                    },
                };
                // This matches the chip for the view model StartDraft just created. StartDraft
                // sets _activeDraft before BeginDraftPlayer, so the draft is already current when
                // this template runs for it.
                var myDraft = ReferenceEquals(playerOrLabel, _activeDraft?.Vm) ? _activeDraft : null;
                var renameTextBox = AddLabelRenameElement(textBlock, playerOrLabel, myDraft);

                var renameGrid = new Grid();
                renameGrid.Children.Add(textBlock);
                renameGrid.Children.Add(renameTextBox);

                var button = new Border
                {
                    Child = renameGrid,
                    Margin = new Thickness(5, 0, 0, 3),
                    MinWidth = 60,
                    Height = 25,
                    Cursor = new Cursor(StandardCursorType.Hand),
                    Padding = new Thickness(12, 0, 12, 0),
                    CornerRadius = new CornerRadius(7),
                    DataContext = playerOrLabel,
                    [!Border.BackgroundProperty] = new Binding("IsChecked")
                    {
                        Converter = new FuncValueConverter<bool, IBrush>(b =>
                        {
                            // A missing colour resource throws instead of silently leaving the
                            // chip without a background.
                            var brush = Application.Current!.FindResource(
                                b ? "OnceColor-GreenDark" : "OnceColor-GreyDarkInputBackground") as IBrush;
                            return brush ?? throw new InvalidOperationException(
                                $"Missing {(b ? "GreenDark" : "GreyDark")} brush");
                        })
                    }
                };
                if (!_showAllActions)
                {
                    button.Cursor = new Cursor(StandardCursorType.Hand);
                    // A left press flips IsChecked, and the bound background and text colour then
                    // follow.
                    button.PointerPressed += (_, e) =>
                    {
                        if (button is not Border || button is not { } element)
                            return;
                        if (!e.GetCurrentPoint(element).Properties.IsLeftButtonPressed)
                            return;
                        if (button.DataContext is not PlayerOrLabelViewModel chip)
                            return;
                        chip.IsChecked = !chip.IsChecked;
                    };
                }
                var contextMenu = new ContextMenu();
                // Delete removes the chip given as the command parameter through RemovePlayer.
                var menuItemDelete = new MenuItem
                {
                    Header = Labels.GetLabel("ActionConfigurationList_Menu_Delete"),
                    Command = new RelayCommand<PlayerOrLabelViewModel>(async playerOrLabel =>
                    {
                        _config.RemovePlayer(playerOrLabel);
                    }), CommandParameter = playerOrLabel,
                };
                contextMenu.Items.Add(menuItemDelete);
                // Rename shows the chip's editor, prefilled with the current name and focused.
                var menuItemRename = new MenuItem
                {
                    Header = Labels.GetLabel("ActionConfigurationList_Menu_Rename"),
                    Command = new RelayCommand<PlayerOrLabelViewModel>(playeOnOrLabel =>
                    {
                        renameTextBox.Text = textBlock.Text;
                        renameTextBox.IsVisible = true;
                        renameTextBox.Focus();
                        textBlock.IsVisible = false;
                    }), CommandParameter = playerOrLabel,
                };
                contextMenu.Items.Add(menuItemRename);
                button.ContextMenu = contextMenu;

                // Per-chip drag state. A press records its position and event arguments, because
                // DoDragDropAsync needs the triggering press event. A later move past the
                // threshold starts the drag.
                if (_showSettingsExtras && dropCaret != null)
                {
                    Point pressOrigin = default;
                    PointerPressedEventArgs? pressArgs = null;
                    var armed = false;
                    var isDragging = false;

                    void Reset()
                    {
                        armed = false;
                        pressArgs = null;
                    }

                    button.PointerPressed += (_, e) =>
                    {
                        if (!e.GetCurrentPoint(button).Properties.IsLeftButtonPressed)
                            return;
                        // No drag is armed while the chip is being renamed or while it is the open
                        // draft.
                        if (renameTextBox.IsVisible || ReferenceEquals(playerOrLabel, _activeDraft?.Vm))
                            return;
                        pressOrigin = e.GetPosition(button);
                        pressArgs = e;
                        armed = true;
                    };
                    // Releasing or losing capture disarms the chip. Leaving the chip disarms it
                    // only when no drag is running, since the pointer leaves the chip during a
                    // drag.
                    button.PointerReleased += (_, _) => Reset();
                    button.PointerCaptureLost += (_, _) => Reset();
                    button.PointerExited += (_, _) =>
                    {
                        if (!isDragging)
                            Reset();
                    };
                    button.PointerMoved += async (_, e) =>
                    {
                        if (!armed || isDragging || pressArgs is not { } args)
                            return;
                        // If the button is no longer held, the earlier press is stale, so the chip
                        // is disarmed.
                        if (!e.GetCurrentPoint(button).Properties.IsLeftButtonPressed)
                        {
                            Reset();
                            return;
                        }
                        var delta = e.GetPosition(button) - pressOrigin;
                        if (Math.Abs(delta.X) < ChipDragThreshold && Math.Abs(delta.Y) < ChipDragThreshold)
                            return;

                        // These flags are set before the await, so PointerMoved events that arrive
                        // during the drag return early instead of starting a second drag.
                        armed = false;
                        isDragging = true;
                        var data = new DataTransfer();
                        var item = new DataTransferItem();
                        item.Set(PlayerOrLabelFormat, playerOrLabel);
                        item.Set(DataFormat.Text, playerOrLabel.Name ?? "player-or-label");
                        data.Add(item);
                        try
                        {
                            await DragDrop.DoDragDropAsync(args, data, DragDropEffects.Move);
                        }
                        finally
                        {
                            // Restores the state and hides the caret however the drag ends,
                            // whether it completes, is cancelled or throws.
                            isDragging = false;
                            Reset();
                            dropCaret.IsVisible = false;
                        }
                    };
                }

                if (myDraft != null)
                {
                    // The check is repeated because the draft may have been finalized or replaced
                    // before this chip attached.
                    button.AttachedToVisualTree += (_, _) =>
                    {
                        if (!ReferenceEquals(_activeDraft, myDraft) || myDraft.Finalized)
                            return;
                        myDraft.Editor = renameTextBox;
                        myDraft.Header = textBlock;
                        myDraft.Chip = button;
                        // The draft editor opens empty with a prompt watermark instead of showing
                        // the placeholder's name.
                        renameTextBox.Text = string.Empty;
                        renameTextBox.Watermark = Labels.GetLabel("TaggingPanel_EnterLabelName");
                        textBlock.IsVisible = false;
                        renameTextBox.IsVisible = true;
                        // Focusing is deferred to a later dispatcher turn, after attachment
                        // finishes, and the draft is checked again in case it ended meanwhile.
                        Dispatcher.UIThread.Post(() =>
                        {
                            if (!ReferenceEquals(_activeDraft, myDraft) || myDraft.Finalized)
                                return;
                            renameTextBox.Focus();
                            button.BringIntoView();
                        });
                    };
                }

                return button;
            }),
            ItemsPanel = new FuncTemplate<Panel>(() => new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            })
        };

        itemsControl.Styles.Add(new Style(x => x.OfType<ContentPresenter>())
        {
            Setters = { new Setter(BackgroundProperty, Brushes.Transparent) }
        });

        // In settings mode, a canvas that is not hit-testable is layered over the chips in the
        // same cell. Positions measured relative to the items control therefore map onto the
        // canvas, and input still reaches the chips.
        Control inner = itemsControl;
        if (dropCaret != null)
        {
            var indicatorCanvas = new Canvas { IsHitTestVisible = false };
            indicatorCanvas.Children.Add(dropCaret);
            var overlay = new Grid();
            overlay.Children.Add(itemsControl);
            overlay.Children.Add(indicatorCanvas);
            inner = overlay;
        }

        // Height is capped at 120; beyond that the chips scroll vertically.
        var scrollViewer = new ScrollViewer
        {
            [Grid.ColumnProperty] = 1,
            Content = inner,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 4, 10, 0),
            MaxHeight = 120,
            AllowAutoHide = true
        };

        grid.Children.Add(scrollViewer);

        Control inner2 = grid;
        if (_showSettingsExtras)
        {
            var emptyHint = new TextBlock
            {
                [Grid.ColumnProperty] = 1,
                Text = Labels.GetLabel("TaggingPanel_EmptyPlayersHint"),
                FontSize = 12,
                IsHitTestVisible = false,
                Foreground = Application.Current?.FindResource("OnceColor-GreyLight") as SolidColorBrush,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(15, 4, 0, 0),
                [!IsVisibleProperty] = new Binding("PlayersAndLabels.Count")
                {
                    Source = _config,
                    Converter = new FuncValueConverter<int, bool>(c => c == 0)
                }
            };
            grid.Children.Add(emptyHint);

            var titleRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                RowDefinitions = new RowDefinitions("Auto,*")
            };
            // An empty stored title falls back to the localized players label.
            var playersLabel = AppSettings.Get("PlayersLabel");
            var header = new Grid
            {
                Background = Brushes.Transparent,
                Children =
                {
                    new TextBlock
                    {
                        Text = string.IsNullOrEmpty(playersLabel) ? Labels.GetLabel("SettingsPlayers") : playersLabel,
                        Margin = new Thickness(15, 8, 12, 6),
                        FontSize = 13,
                        IsHitTestVisible = false,
                        Foreground = new SolidColorBrush(Color.Parse("#DDE0E1")),
                        FontWeight = FontWeight.SemiBold,
                        VerticalAlignment = VerticalAlignment.Center,
                    }
                },
            };
            // Takes the title TextBlock declared inline above, so the rename editor can swap with
            // it.
            var headerTitle = (TextBlock)header.Children[0];
            var titleRename = AddPlayersTitleRenameElement(headerTitle);
            header.Children.Add(titleRename);
            header.DoubleTapped += (_, _) =>
            {
                headerTitle.IsVisible = false;
                titleRename.IsVisible = true;
                titleRename.Focus();
            };
            titleRow.Children.Add(header);
            Grid.SetRow(header, 0);
            titleRow.Children.Add(grid);
            Grid.SetRow(grid, 1);
            // The add button moves out of the chip grid into the title row. There it spans both
            // rows in the right column and is vertically centred.
            if (buttonBorder != null)
            {
                grid.Children.Remove(buttonBorder);
                titleRow.Children.Add(buttonBorder);
                Grid.SetColumn(buttonBorder, 1);
                Grid.SetRow(buttonBorder, 0);
                Grid.SetRowSpan(buttonBorder, 2);
                buttonBorder.VerticalAlignment = VerticalAlignment.Center;
            }
            inner2 = titleRow;
        }

        // The drop target is attached to this whole bar, so chip drops are accepted anywhere on
        // it, including over the title.
        var bar = new Border
        {
            Background = Brushes.Black,
            CornerRadius = new CornerRadius(7),
            Margin = new Thickness(5, 5, 5, 0),
            MinHeight = _showSettingsExtras ? 58 : 0,
            Padding = _showSettingsExtras ? new Thickness(0, 0, 0, 8) : new Thickness(0),
            Child = inner2
        };
        if (dropCaret != null)
            AttachChipReorderDropTarget(bar, itemsControl, dropCaret);
        return bar;
    }

    /// <summary>
    /// If an unfinalized draft exists, pressing plus tries to commit it. When the draft is blank,
    /// the commit is refused and its editor is refocused. In neither case does this press open a
    /// new draft. Otherwise an empty placeholder view model becomes the active draft before
    /// BeginDraftPlayer adds it, which lets the chip template recognise it.
    /// </summary>
    private void StartDraft()
    {
        if (_activeDraft is { Finalized: false } existing)
        {
            if (!FinalizeDraft(existing, DraftFinalizeReason.Plus))
                existing.Editor?.Focus();
            return;
        }
        var placeholderDb = new DBPlayerOrLabel { Name = string.Empty };
        var vm = new PlayerOrLabelViewModel(placeholderDb);
        _activeDraft = new DraftState(vm);
        _config?.BeginDraftPlayer(vm);
    }

    private void OnRootPointerPressedForDraft(object? sender, PointerPressedEventArgs e)
    {
        // Click-away for any open rename editor -> cancel it.
        var src = e.Source as Visual;
        // Every registered editor that is visible is cancelled when the press lands outside it.
        foreach (var (control, clickAway) in _renameClickAway)
        {
            if (control.IsVisible && !IsWithin(src, control))
                clickAway();
        }

        var draft = _activeDraft;
        if (draft == null || draft.Finalized)
            return;
        // A press inside the draft chip or on the add button does not end the draft. The add
        // button's own handler sends that press through StartDraft.
        if (src != null && (IsWithin(src, draft.Chip) || IsWithin(src, _playersAddButton)))
            return; // do not cancel the draft just because the user shifted focus within it
        FinalizeDraft(draft, DraftFinalizeReason.FocusLoss);
    }

    /// <summary>
    /// Returns true when it closes the draft. It returns false when the draft was already
    /// finalized, or when Enter or Plus arrive with blank text. Escape, or any reason with blank
    /// text, discards the draft. Otherwise the normalized name is committed and the header is shown
    /// again. Finalized is set before the configuration calls, so a LostFocus triggered while the
    /// editor hides sees the draft as finalized and does not finalize it again.
    /// </summary>
    private bool FinalizeDraft(DraftState draft, DraftFinalizeReason reason)
    {
        if (draft.Finalized)
            return false;
        var text = draft.Editor?.Text;
        var hasText = !string.IsNullOrWhiteSpace(text);
        if ((reason == DraftFinalizeReason.Enter || reason == DraftFinalizeReason.Plus) && !hasText)
            return false; // Enter/+ with nothing typed: leave the draft as-is (caller may refocus).

        draft.Finalized = true;
        if (reason == DraftFinalizeReason.Escape || !hasText)
        {
            _config?.DiscardDraftPlayer(draft.Vm);
        }
        else
        {
            draft.Vm.Name = DBPlayerOrLabel.NormalizeName(text);
            _config?.CommitDraftPlayer(draft.Vm);
            if (draft.Editor != null)
                draft.Editor.IsVisible = false;
            if (draft.Header != null)
                draft.Header.IsVisible = true;
        }
        // Clears the active draft only if it is still this one.
        if (ReferenceEquals(_activeDraft, draft))
            _activeDraft = null;
        return true;
    }

    /// <summary>
    /// Walks up the visual parents from visual, which itself counts as within. A null visual or a
    /// null ancestor returns false.
    /// </summary>
    private static bool IsWithin(Visual? visual, Visual? ancestor)
    {
        if (ancestor == null)
            return false;
        for (var v = visual; v != null; v = v.GetVisualParent())
        {
            if (ReferenceEquals(v, ancestor))
                return true;
        }
        return false;
    }
}
