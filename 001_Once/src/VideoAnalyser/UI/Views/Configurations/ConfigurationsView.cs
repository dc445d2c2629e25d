/*
 * Builds, in code, an Avalonia view that shows one tab per configuration from a
 * ConfigurationsViewModel and places an add button just right of the last tab. Each tab header can
 * switch between a name label and a rename text box, and has a right-click menu of configuration
 * commands. Each tab body is a TaggingPanel whose action tiles open an action-template dialog
 * through the shared DialogService. New actions and edits to existing actions go through the same
 * dialog, but with different commit, delete and hotkey callbacks. While a dialog is open the view
 * stops taking pointer input, and every callback turns input back on. The two context menus and
 * their items use control templates built in code.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using DynamicData;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.ViewModels;
using Once.VideoAnalyser.UI.Views.LiveAnalysis;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Media.Imaging;

namespace Once.VideoAnalyser.UI.Views.Configurations
{
    public class ConfigurationsView : UserControl
    {
        /// <summary>
        /// Set by CreateConfigurationTabs and read by the LayoutUpdated handler in
        /// AddNewConfigurationGrid, so the tabs must be built first.
        /// </summary>
        TabControl _configurationTabControl;

        /// <summary>
        /// Holds the single uppercase letters A to Z (char codes 65 to 90). Contains is
        /// case-sensitive, so a lowercase "a" is rejected as a hotkey.
        /// </summary>
        private static readonly List<string> AllowedHotKeys =
            Enumerable.Range(65, 26)
                .Select(x => ((char)x).ToString())
                .ToList();

        public ConfigurationsView()
        {
            // A view built with no DataContext gets its own view model. The builders below only
            // bind and add content when the DataContext is a ConfigurationsViewModel, so otherwise
            // the tabs stay empty and the add button is left out.
            if (DataContext == null)
            {
                var vm = new ConfigurationsViewModel();
                object o = vm;
                DataContext = vm;
            }
            ConstructControl();
        }

        private void ConstructControl()
        {
            // Order matters: CreateConfigurationTabs assigns _configurationTabControl, which
            // AddNewConfigurationGrid uses, and the add-button grid is added second so it sits
            // above the tabs in the same cell.
            Grid grid = new Grid();
            grid.Children.Add(CreateConfigurationTabs());
            grid.Children.Add(AddNewConfigurationGrid());
            Content = grid;
            SetupStyles();
        }

        /// <summary>
        /// Returns a top-left grid holding the add button with its menu (new template, import). A
        /// LayoutUpdated handler keeps moving the grid through its Margin so it stays beside the
        /// last tab.
        /// </summary>
        private Grid AddNewConfigurationGrid()
        {
            Grid newConfigurationGrid = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top
            };
            if (DataContext != null)
            {
                var vm = DataContext as ConfigurationsViewModel;
                if (vm != null)
                {
                    // Add configuration button 
                    var addButton = TaggingPanel.CreateAddButton();
                    // The whole TaggingPanel add button is used, but with no margin so the
                    // position worked out below applies to the button itself.
                    addButton.Margin = new Thickness(0); // we only use the button not the actual label
                    var addMenu = new ContextMenu
                    {
                        PlacementTarget = addButton,
                        Placement = PlacementMode.BottomEdgeAlignedLeft,
                        Template = CreateContextMenuTemplate()
                    };
                    // Swaps in the code-built MenuItem template for every item in this menu, so it
                    // looks like the tab context menus.
                    addMenu.Styles.Add(new Style(x => x.OfType<MenuItem>())
                    {
                        Setters =
                        {
                            new Setter(
                                Avalonia.Controls.Primitives.TemplatedControl.TemplateProperty,
                                CreateMenuItemTemplate()
                                )
                        },
                    });
                    addMenu.Items.Add(new MenuItem
                    {
                        Header = Labels.GetLabel("ActionConfigurationList_Menu_NewTemplate"),
                        Command = vm.AddActionConfigurationCommand,
                    });
                    addMenu.Items.Add(new MenuItem
                    {
                        Header = Labels.GetLabel("ActionConfigurationList_Menu_Import"),
                        Command = vm.ImportConfigurationCommand,
                    });

                    // The menu opens only on a left press. Marking the event handled keeps the
                    // press from reaching controls underneath.
                    addButton.PointerPressed += (_, e) =>
                    {
                        if (!e.GetCurrentPoint(addButton).Properties.IsLeftButtonPressed)
                            return;

                        addMenu.Open(addButton);
                        e.Handled = true;
                    };
                    newConfigurationGrid.Children.Add(addButton);

                    // update the margin of addButtonGrid to be next to the tabs
                    _configurationTabControl.LayoutUpdated += (_, __) =>
                    {
                        // Retrieve last tab item
                        TabItem? firstTab = _configurationTabControl.ItemCount > 0 ? _configurationTabControl.ContainerFromIndex(_configurationTabControl.ItemCount - 1) as TabItem : null;
                        if (firstTab == null)
                        {
                            // With no realized tab container (no configurations yet, or not laid
                            // out), a fixed offset keeps the button near the top-left corner.
                            newConfigurationGrid.Margin = new Thickness(12, 11, 0, 0); // fallback
                            return;
                        }

                        // Translate it to ConfigurationsView coordinates
                        var pt = firstTab.TranslatePoint(new Point(firstTab.Bounds.Width, firstTab.Bounds.Height / 2), this);
                        if (pt == null)
                            return;
                        // Example: if the point maps to (300, 21) and the button is 30 high, the
                        // margin becomes (312, 6), so the button sits 12 px right of the tab and
                        // is centred on it vertically.
                        Thickness newMargin = new Thickness(pt.Value.X + 12, pt.Value.Y - (addButton.Height / 2), 0, 0);
                        // Setting Margin starts a new layout pass, which raises LayoutUpdated
                        // again. Assigning only when the value changes stops the handler from
                        // forcing layout forever.
                        if (newConfigurationGrid.Margin != newMargin)
                        {
                            newConfigurationGrid.Margin = newMargin;
                        }
                    };
                }
            }
            return newConfigurationGrid;
        }

        /// <summary>
        /// Creates the TabControl and stores it in the field before binding, so it exists even when
        /// there is no usable view model.
        /// </summary>
        private TabControl CreateConfigurationTabs()
        {
            TabControl configurationTabControl = new TabControl();
            _configurationTabControl = configurationTabControl;
            ConfigurationsViewModel vm = null;
            if (DataContext != null)
            {
                object context = DataContext;
                vm = context as ConfigurationsViewModel;
                if (vm != null)
                {
                    configurationTabControl.Bind(Avalonia.Controls.ItemsControl.ItemsSourceProperty, new Binding("Configurations"));
                    // A two-way binding, so picking a tab sets SelectedConfiguration and a
                    // selection made in the view model moves the selected tab.
                    configurationTabControl.Bind(Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty, new Binding("SelectedConfiguration") { Mode = BindingMode.TwoWay });
                    configurationTabControl.ItemTemplate = new FuncDataTemplate<ConfigurationViewModel>((configuration, scope) =>
                    {
                        return FuncDataTemplate_ItemTemplate_ConfigurationViewModel(configuration, vm, scope);
                    });

                    // The tab body for the selected configuration. Adding an action from the panel
                    // goes to OpenNewActionDialog, and clicking an existing tile goes to the
                    // factory's settings handler.
                    configurationTabControl.ContentTemplate = new FuncDataTemplate<ConfigurationViewModel>((configuration, scope) =>
                    {
                        if (configuration == null)
                            return new Grid();
                        // Init taggingPanel
                        var taggingPanelConfig = new TaggingPanel(
                            configuration,
                            CreateActionTemplateFactory(configuration),
                            showAllActions: true,
                            showHeaderSeparator: true,
                            onAddActionRequested: actionType => OpenNewActionDialog(configuration, actionType),
                            showSettingsExtras: true);

                        return taggingPanelConfig;
                    });
                }
            }
            return configurationTabControl;
        }

        /// <summary>
        /// Closes any open dialog, blocks pointer input on this view, waits 100 ms, then shows the
        /// full action panel. Pointer input comes back only when one of the callbacks runs, since
        /// each one sets IsHitTestVisible to true.
        /// </summary>
        private async void OpenActionTemplateDialog(
            ActionTemplateViewModel avm,
            Action onCommit,
            Action onDelete,
            Action onHotkeyChanged,
            bool focusNameOnOpen = false,
            bool commitPendingNameOnOutsideClick = false)
        {
            VideoAnalyserApplication.DialogService.CloseDialog();
            IsHitTestVisible = false;
            await Task.Delay(100);

            var dialog = new ActionTemplateFullPanelControl(avm, onCommit, onDelete, onHotkeyChanged, focusNameOnOpen);
            var overlay = VideoAnalyserApplication.DialogService.GetDialogContainer();
            // A press whose source is the overlay itself, not the dialog, counts as a click
            // outside and commits, if asked first saving a name still being typed.
            EventHandler<PointerPressedEventArgs> outsidePress = (_, pe) =>
            {
                if (pe.Source == overlay)
                {
                    pe.Handled = true;
                    if (commitPendingNameOnOutsideClick)
                    {
                        dialog.CommitPendingNameEdit();
                    }
                    onCommit();
                }
            };
            if (overlay != null)
            {
                // A transparent background makes the overlay take pointer presses across its whole
                // area.
                overlay.Background = Brushes.Transparent;
                overlay.PointerPressed += outsidePress;
            }
            VideoAnalyserApplication.DialogService.ShowDialog(
                dialog,
                false,
                _ =>
                {
                    if (overlay != null)
                    {
                        // Removes the handler when the dialog closes, so reopening the dialog (as
                        // the hotkey error path does) doesn't pile up handlers on the shared
                        // overlay.
                        overlay.PointerPressed -= outsidePress;
                    }
                });
        }

        /// <summary>
        /// Builds a view model for an action not yet saved and opens the dialog for it. The action
        /// is added to the configuration only on commit, and only when it has a name.
        /// </summary>
        private void OpenNewActionDialog(ConfigurationViewModel cvm, ActionType actionType)
        {
            var avm = new ActionTemplateViewModel(new DBActionTemplate
            {
                Name = Labels.GetLabel("ActionTemplate_NewAction_DefaultName"),
                ActionType = actionType,
            });
            avm.RecordingType = ActionRecordingType.Continuous;
            // Puts the new action after the existing ones: with 5 actions it gets ordinal 5.
            avm.Ordinal = cvm.AllActions.Count();
            Action onCommit = () =>
            {
                IsHitTestVisible = true;
                VideoAnalyserApplication.DialogService.CloseDialog();
                // A blank name drops the new action without adding it. The dialog is already
                // closed and input is back on.
                if (string.IsNullOrWhiteSpace(avm.Name))
                {
                    return;
                }
                // A modifier with no key is not a usable hotkey, so the modifier is cleared before
                // the action is stored.
                if (string.IsNullOrEmpty(avm.RecordingHotkey) && avm.RecordingHotKeyModifier != KeyModifiers.None)
                {
                    avm.RecordingHotKeyModifier = KeyModifiers.None;
                }
                cvm.AddAction(avm);
            };
            Action onDelete = () =>
            {
                IsHitTestVisible = true;
                VideoAnalyserApplication.DialogService.CloseDialog();
            };
            // Declared first so the lambda can pass itself into OpenActionTemplateDialog when it
            // reopens the dialog after an error.
            Action? onHotkeyChanged = null;
            onHotkeyChanged = async () =>
            {
                IsHitTestVisible = true;
                if (string.IsNullOrEmpty(avm.RecordingHotkey))
                {
                    if (avm.RecordingHotKeyModifier != KeyModifiers.None)
                    {
                        avm.RecordingHotKeyModifier = KeyModifiers.None;
                    }
                    return;
                }

                string? errorLabelKey = null;
                // A hotkey must be one letter from AllowedHotKeys. Two characters, or a digit,
                // gives the not-allowed message.
                if (avm.RecordingHotkey.Length > 1 || !AllowedHotKeys.Contains(avm.RecordingHotkey))
                {
                    errorLabelKey = "ActionTemplate_EditAction_Hotkey_NotAllowed";
                }
                else
                {
                    // Looks across the attack, defend and other lists for another action (Id
                    // differs) with the same key and modifier. Ctrl+A and plain A can both be
                    // used, but two plain A hotkeys cannot.
                    if (cvm.ActionsAttack.Where(a => a.Action.Id != avm.Action.Id && a.RecordingHotkey == avm.RecordingHotkey && a.RecordingHotKeyModifier == avm.RecordingHotKeyModifier).Any()
                        || cvm.ActionsDefend.Where(a => a.Action.Id != avm.Action.Id && a.RecordingHotkey == avm.RecordingHotkey && a.RecordingHotKeyModifier == avm.RecordingHotKeyModifier).Any()
                        || cvm.ActionsOther.Where(a => a.Action.Id != avm.Action.Id && a.RecordingHotkey == avm.RecordingHotkey && a.RecordingHotKeyModifier == avm.RecordingHotKeyModifier).Any())
                    {
                        errorLabelKey = "ActionTemplate_EditAction_Hotkey_AlreadyInUse";
                    }
                }

                if (errorLabelKey != null)
                {
                    // Clears the bad key, waits for the message box to close, then reopens the
                    // dialog so editing can go on with the name focus left where it is.
                    avm.RecordingHotkey = string.Empty;
                    await VideoAnalyserApplication.DialogService.ShowOkMessageBox(string.Empty, Labels.GetLabel(errorLabelKey));
                    OpenActionTemplateDialog(
                        avm,
                        onCommit,
                        onDelete,
                        onHotkeyChanged,
                        focusNameOnOpen: false,
                        commitPendingNameOnOutsideClick: true);
                }
            };
            OpenActionTemplateDialog(
                avm,
                onCommit,
                onDelete,
                onHotkeyChanged,
                focusNameOnOpen: true,
                commitPendingNameOnOutsideClick: true);
        }

        /// <summary>
        /// Returns the factory TaggingPanel uses to build a small tile for each existing action. A
        /// tile's settings click opens the full dialog with callbacks that save each change to the
        /// configuration right away.
        /// </summary>
        private Func<ActionTemplateViewModel, ActionTemplateMiniPanelControl> CreateActionTemplateFactory(ConfigurationViewModel cvm)
        {
            Action<ActionTemplateViewModel> ActionTemplateSettings_Click = (avm) =>
            {
                OpenActionTemplateDialog(
                avm,
                onCommit: () =>
                {
                    IsHitTestVisible = true;
                    VideoAnalyserApplication.DialogService.CloseDialog();
                    // Same orphan-modifier rule as for new actions, but here the action already
                    // exists, so the change is saved at once.
                    if (string.IsNullOrEmpty(avm.RecordingHotkey) && avm.RecordingHotKeyModifier != KeyModifiers.None)
                    {
                        avm.RecordingHotKeyModifier = KeyModifiers.None;
                    }
                    cvm.SaveChanges();
                },
                onDelete: () =>
                {
                    IsHitTestVisible = true;
                    VideoAnalyserApplication.DialogService.CloseDialog();
                    // Removes the action, then saves, so the deletion is stored.
                    cvm.RemoveAction(avm);
                    cvm.SaveChanges();
                },
                onHotkeyChanged: () =>
                {
                    IsHitTestVisible = true;
                    if (string.IsNullOrEmpty(avm.RecordingHotkey))
                    {
                        if (avm.RecordingHotKeyModifier != KeyModifiers.None)
                        {
                            avm.RecordingHotKeyModifier = KeyModifiers.None;
                            cvm.SaveChanges();
                        }
                        return;
                    }

                    // A rejected key is cleared and saved. The message box call is not awaited, so
                    // the save happens at once, and unlike the new-action path the dialog is not
                    // reopened.
                    if (avm.RecordingHotkey.Length > 1 || !AllowedHotKeys.Contains(avm.RecordingHotkey))
                    {
                        avm.RecordingHotkey = string.Empty;
                        VideoAnalyserApplication.DialogService.ShowOkMessageBox(string.Empty, Labels.GetLabel("ActionTemplate_EditAction_Hotkey_NotAllowed"));
                        cvm.SaveChanges();
                        return;
                    }

                    // Same duplicate rule as for new actions: same key and same modifier on
                    // another action in any of the three lists.
                    if (cvm.ActionsAttack.Where(a => a.Action.Id != avm.Action.Id && a.RecordingHotkey == avm.RecordingHotkey && a.RecordingHotKeyModifier == avm.RecordingHotKeyModifier).Any()
                        || cvm.ActionsDefend.Where(a => a.Action.Id != avm.Action.Id && a.RecordingHotkey == avm.RecordingHotkey && a.RecordingHotKeyModifier == avm.RecordingHotKeyModifier).Any()
                        || cvm.ActionsOther.Where(a => a.Action.Id != avm.Action.Id && a.RecordingHotkey == avm.RecordingHotkey && a.RecordingHotKeyModifier == avm.RecordingHotKeyModifier).Any())
                    {
                        avm.RecordingHotkey = string.Empty;
                        VideoAnalyserApplication.DialogService.ShowOkMessageBox(string.Empty, Labels.GetLabel("ActionTemplate_EditAction_Hotkey_AlreadyInUse"));
                        cvm.SaveChanges();
                        return;
                    }
                });
            };

            return (item) =>
            {
                // The tile gets the settings handler. Its corners, border and right margin are set
                // here so tiles sit flat side by side.
                var ramp = new ActionTemplateMiniPanelControl(
            item,
            ActionTemplateSettings_Click,
            null,
            false)
                {
                    CornerRadius = new CornerRadius(0),
                    BorderThickness = new Thickness(0),
                    MinHeight = 38,
                    Margin = new Thickness(0, 0, 6, 0),
                    BorderBrush = Application.Current?.FindResource("OnceColor-Grey") as SolidColorBrush
                };
                return ramp;
            };
        }

        /// <summary>
        /// Builds one tab header: a label and a rename text box stacked in one grid cell, with only
        /// one visible at a time based on the configuration's IsInNameEditMode. Double-tap enters
        /// edit mode. Enter, Escape or losing focus leaves it through the parent's commands.
        /// </summary>
        private Grid FuncDataTemplate_ItemTemplate_ConfigurationViewModel(ConfigurationViewModel vm, ConfigurationsViewModel parentVM, INameScope scope)
        {
            var grid = new Grid
            {
                Background = Brushes.Transparent
            };
            grid.DataContext = vm;
            // Add context menu
            if (grid.ContextMenu == null)
            {
                // A newly created grid has no ContextMenu, so each header gets its own menu tied
                // to this configuration.
                grid.ContextMenu = CreateConfigurationContextMenu(vm, parentVM);
                grid.ContextMenu.PlacementTarget = grid;
                grid.ContextMenu.Placement = PlacementMode.BottomEdgeAlignedLeft;
            }
            // The text box binds to NewConfigurationName on the parent view model. All tabs share
            // that one edit buffer, and the rename command is told which configuration to rename
            // through its parameter.
            var editName = new TextBox
            {
                Height = 42,
                Padding = new Thickness(10, 0, 10, 0),
                Name = "PART_EditArea",
                [!TextBox.TextProperty] = new Binding("NewConfigurationName")
                {
                    Source = parentVM,
                    Mode = BindingMode.TwoWay
                },
                Margin = new Thickness(4, 0, 12, 0),
                Foreground = Brushes.White,
                BorderBrush = Avalonia.Application.Current?.FindResource("OnceColor-Green") as IBrush,
                Background = Brushes.Transparent,
                Classes = { "Once-Textbox" },
                CaretBrush = Brushes.White,
                IsVisible = false,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Puts focus and the caret in the box as soon as it turns visible on entering edit
            // mode.
            editName.PropertyChanged += OnTextBoxPropertyChanged;
            // Attach event for lost focus
            grid.LostFocus += (s, e) =>
            {
                if (vm.IsInNameEditMode && editName.IsVisible)
                {
                    parentVM.RenameConfigurationCommand.Execute(vm);
                }
            };
            // Attach Key events
            editName.KeyBindings?.Clear();
            editName.KeyBindings.Add(new KeyBinding()
            {
                Gesture = new KeyGesture(Key.Enter),
                Command = parentVM.RenameConfigurationCommand,
                CommandParameter = vm,
            });
            editName.KeyBindings.Add(new KeyBinding()
            {
                Gesture = new KeyGesture(Key.Escape),
                Command = parentVM.ExitConfigurationRenameModeCommand,
                CommandParameter = vm,
            });
            grid.Children.Add(editName);

            var displayName = new TextBlock
            {
                Height = 42,
                Padding = new Thickness(5, 10, 5, 0),
                [!TextBlock.TextProperty] = new Binding("ConfigurationName"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                Foreground = Brushes.White
            };
            grid.Children.Add(displayName);

            // Attach doubletap event
            grid.DoubleTapped += (s, e) =>
            {
                if (!vm.IsInNameEditMode && displayName.IsVisible)
                {
                    parentVM.EnterConfigurationRenameModeCommand.Execute(vm);
                }
            };
            // ObservableForProperty reports changes only, not the starting value, so the starting
            // visibility set above (box hidden, label shown) assumes the configuration starts
            // outside edit mode.
            vm
                .ObservableForProperty(c => c.IsInNameEditMode)
                .Subscribe(isInEditMode =>
                {
                    if (isInEditMode.Value == true)
                    {
                        editName.IsVisible = true;
                        displayName.IsVisible = false;
                    }
                    else
                    {
                        editName.IsVisible = false;
                        displayName.IsVisible = true;
                    }
                });
            return grid;

            // Builds the header's context menu. An item is added only if its command can run when
            // the menu is built. This check is not repeated later, so the item list does not
            // change afterwards.
            ContextMenu CreateConfigurationContextMenu(ConfigurationViewModel? vm, ConfigurationsViewModel parentVM)
            {
                var contextMenu = new ContextMenu
                {
                    PlacementTarget = grid,
                    DataContext = vm,
                    Template = CreateContextMenuTemplate()
                };
                contextMenu.Styles.Add(new Style(x => x.OfType<MenuItem>())
                {
                    Setters =
                                    {
                                        new Setter(
                                            Avalonia.Controls.Primitives.TemplatedControl.TemplateProperty,
                                            CreateMenuItemTemplate())
                                    },
                });
                void addContextMenuIfCommandExecutable(
                    ContextMenu? contextMenu,
                    string header,
                    ICommand? command,
                    object commandParmeter)
                {
                    if (contextMenu != null && command != null
                        && command.CanExecute(DataContext))
                    {
                        var contextMenuItem = new MenuItem
                        {
                            Header = header,
                            Command = command,
                            CommandParameter = commandParmeter,
                        };
                        contextMenu.Items.Add(contextMenuItem);
                    }
                }
                addContextMenuIfCommandExecutable(contextMenu, Labels.GetLabel("ActionConfigurationList_Menu_Duplicate"), parentVM.DuplicateConfigurationCommand, vm);
                addContextMenuIfCommandExecutable(contextMenu, Labels.GetLabel("ActionConfigurationList_Menu_Delete"), parentVM.DeleteConfigurationCommand, vm);
                addContextMenuIfCommandExecutable(contextMenu, Labels.GetLabel("ActionConfigurationList_Menu_Rename"), parentVM.EnterConfigurationRenameModeCommand, vm);
                addContextMenuIfCommandExecutable(contextMenu, Labels.GetLabel("ActionConfigurationList_Menu_Import"), parentVM.ImportConfigurationCommand, vm);
                addContextMenuIfCommandExecutable(contextMenu, Labels.GetLabel("ActionConfigurationList_Menu_Export"), parentVM.ExportConfigurationCommand, vm);
                return contextMenu;
            }
        }

        /// <summary>
        /// Template for both context menus: a rounded dark border around the presenter that shows
        /// the menu's items.
        /// </summary>
        private IControlTemplate CreateContextMenuTemplate()
        {
            return new FuncControlTemplate<ContextMenu>((contextMenu, scope) =>
            {
                var contextPopup = new Border
                {
                    Background = Avalonia.Application.Current?.FindResource("OnceColor-GreyDarkHeader") as SolidColorBrush,
                    CornerRadius = new CornerRadius(21),
                    MaxWidth = 500,
                    MinWidth = 200,
                    Child = new ItemsPresenter
                    {
                        Name = "PART_ItemsPresenter",
                        Margin = new Thickness(10, 5, 10, 5),
                    },
                };

                return contextPopup;
            });
        }

        /// <summary>
        /// MenuItem template: columns for icon, header and submenu chevron, plus a popup that is
        /// created only when the item has children. The hover highlight is set in code on the
        /// border, not through style classes.
        /// </summary>
        private IControlTemplate CreateMenuItemTemplate()
        {
            return new FuncControlTemplate<MenuItem>((menuItem, scope) =>
            {
                var highlightColor = Application.Current?.FindResource("OnceColor-GreenDark") as SolidColorBrush;
                // Root grid
                var root = new Grid
                {
                    Background = Brushes.Transparent
                };

                // Border with padding (acts like MenuFlyoutItem)
                var border = new Border
                {
                    Name = "PART_LayoutRoot",
                    Classes = { "rootBorder" },
                    Background = Brushes.Transparent,
                    CornerRadius = new CornerRadius(9),
                    Margin = new Thickness(0, 1, 0, 1),
                    Padding = new Thickness(10, 5, 10, 5),
                    Cursor = new Cursor(StandardCursorType.Hand),
                };

                var content = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*, Auto"),
                    Background = Brushes.Transparent,
                };
                border.Child = content;

                // Icon column
                if (menuItem.Icon != null)
                {
                    content.Children.Add(new ContentPresenter
                    {
                        Name = "PART_IconPresenter",
                        Content = menuItem.Icon,
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(0, 0, 10, 0),
                        [Grid.ColumnProperty] = 0
                    });
                }

                // Header
                var label = new ContentPresenter
                {
                    Name = "PART_HeaderPresenter",
                    [!ContentPresenter.ContentProperty] = menuItem[!HeaderedSelectingItemsControl.HeaderProperty],
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = Application.Current?.FindResource("OnceColor-GreyLight") as SolidColorBrush,
                    FontSize = 13,
                    FontWeight = FontWeight.SemiBold,  // optional if you want semibold
                    [Grid.ColumnProperty] = 1
                };
                content.Children.Add(label);

                ImageControl? subMenuIndicator = null;

                // Popup ONLY for submenus
                Popup? popup = null;

                // Items with children get the chevron and a popup. Other items get neither, so
                // their templates have no PART_Popup.
                if (menuItem.Items != null && ((ItemsSourceView)menuItem.Items).Count > 0)
                {
                    // SubMenu indicator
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
                    content.Children.Add(subMenuIndicator);

                    popup = new Popup
                    {
                        Name = "PART_Popup",
                        Placement = PlacementMode.RightEdgeAlignedTop,
                        HorizontalOffset = -15,
                        PlacementTarget = menuItem,
                        IsLightDismissEnabled = false, // Let MenuItem handle submenu if needed
                        WindowManagerAddShadowHint = false,
                        IsHitTestVisible = true,
                        [!Popup.IsOpenProperty] = new Binding("IsSelected")
                        {
                            Source = menuItem,
                            Mode = BindingMode.TwoWay,
                        },
                        Child = new Border
                        {
                            Background = Application.Current?.FindResource("OnceColor-GreyDarkHeader") as SolidColorBrush,
                            CornerRadius = new CornerRadius(21),
                            MaxWidth = 400,
                            MinWidth = 200,
                            Child = new ScrollViewer
                            {
                                Classes = { "menuscroller" },
                                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                                Margin = new Thickness(10, 5, 10, 5),
                                Content = new ItemsPresenter
                                {
                                    Name = "PART_ItemsPresenter",
                                    Margin = new Thickness(0)
                                }
                            },
                        }
                    };

                    root.Children.Add(popup);
                }

                root.Children.Add(border);

                // Highlight (background + some label properties) logic
                border.PointerEntered += (s, e) =>
                {
                    border.Background = highlightColor;
                    label.Foreground = Brushes.White;
                    subMenuIndicator?.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-White");
                };

                border.PointerExited += (s, e) =>
                {
                    border.Background = Brushes.Transparent;
                    label.Foreground = Application.Current?.FindResource("OnceColor-GreyLight") as SolidColorBrush;
                    subMenuIndicator?.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-GreyLight");
                };

                return root;
            });
        }

        /// <summary>
        /// Loads the view's stylesheet from the app assets into this control's own Styles, so those
        /// rules apply only inside this view.
        /// </summary>
        private void SetupStyles()
        {
            Styles.Add(new StyleInclude(new Uri("avares://AlraLia"))
            {
                Source = new Uri("avares://AlraLia/Resources/Views/ConfigurationsViewStyles.axaml")
            });
        }

        /// <summary>
        /// Property changed handler for the textbox in order to focus it and force the text cursor at the end of the text
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnTextBoxPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            // Reacts only when IsVisible or Focusable turns true. Both are boolean properties,
            // which is why NewValue can be cast to bool.
            if (e.Property?.Name == "IsVisible" || e.Property?.Name == "Focusable")
            {
                if ((bool)e.NewValue)
                {
                    if (sender is TextBox textBox)
                    {
                        // Posting to the UI dispatcher runs the focus call after the current
                        // property change is done, when the now-visible box can take focus.
                        Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            textBox.Focus();
                            // Moves the caret to the end of the text: "Match 1" gives index 7, and
                            // empty or null text gives 0.
                            var caretIndex = 0;
                            if (!string.IsNullOrEmpty((sender as TextBox).Text))
                            {
                                caretIndex = (sender as TextBox).Text.Length;
                            }
                            textBox.CaretIndex = caretIndex;
                        });
                    }
                }
            }
        }
    }
}
