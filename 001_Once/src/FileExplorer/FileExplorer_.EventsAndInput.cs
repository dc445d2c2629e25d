/*
 * Wires user input for the file explorer: a table of keyboard shortcuts, macOS trackpad swipes for
 * history navigation, toolbar buttons, opening entries on double-click or Enter, and drag-and-drop
 * of the current selection onto a folder entry. It also declares the error events with their
 * argument type, the trash and backup locations with the rule for which deletes skip the trash,
 * and CheckboxItem, a clickable row that pairs a checkbox glyph, an icon and a label with a filter
 * predicate. The handlers share state on the control, such as isRenameActive, _shortcuts and
 * _lastSwipeNav. RegisterShortcuts must fill _shortcuts before the first key event reaches
 * FileExplorer_KeyDown, because that handler indexes the dictionary directly.
 */
using System.Collections.Concurrent;
using Avalonia.Controls.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Microsoft.Win32;
using Avalonia.Media.Immutable;
using Avalonia.Rendering;
using Avalonia.Controls.Platform;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using DynamicData;
using StorageInterfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

namespace FileExplorer;

public partial class FileExplorer_ : UserControl
{
    /// <summary>
    /// A single-segment path. DeletesOutright tests it with IsPrefixOf, so the trash folder and
    /// every path beneath it match.
    /// </summary>
    public static readonly StorageInterfaces.StoragePath   TrashPath  = new StorageInterfaces.StoragePath(   new List<string>{".trash"});
    
    /// <summary>
    /// DeletesOutright compares this with == rather than IsPrefixOf, so only the backup path itself
    /// takes that branch.
    /// </summary>
    public static readonly StorageInterfaces.StoragePath BackupPath  = new StorageInterfaces.StoragePath(  new List<string>{".backup"});

    /// <summary>
    /// The trash, everything in it and the backup folder are deleted for good; any other item goes
    /// to the trash first.
    /// </summary>
    public static bool DeletesOutright(StorageInterfaces.StoragePath path) => TrashPath.IsPrefixOf(path) || path == BackupPath;

    #region Events

    /// <summary>
    /// FileNotFound is raised by MainFileExplorer_EntryDoubleClick when the item is gone. The
    /// exception message carries the item's path text.
    /// </summary>
    public event EventHandler<ErrorEventArgs> FileNotFound;
    public event EventHandler<ErrorEventArgs> FileAlreadyExists;
    public event EventHandler<ErrorEventArgs> FileNotDeleted;
    public event EventHandler<ErrorEventArgs> RecursionError;

    public event EventHandler<ErrorEventArgs> GenericError;
    public event EventHandler<ErrorEventArgs> InvalidStorageInterface;

    /// <summary>
    /// Carries the exception plus the paths it concerns. The constructor starts EffectedPaths as an
    /// empty list, so handlers can iterate it without a null check, and callers add paths after
    /// construction.
    /// </summary>
    public class ErrorEventArgs : EventArgs
    {
        public Exception Exception { get; set; }

        public List<StorageInterfaces.StoragePath> EffectedPaths { get; set; }

        public ErrorEventArgs(Exception ex)
        {
            Exception = ex;
            EffectedPaths = new List<StorageInterfaces.StoragePath>();
        }
    }

    #region Progressbar

    /// <summary>
    /// A class rather than a double, so several pieces of code can hold one reference and see the
    /// same progress value change.
    /// </summary>
    class ProgressHolder
    {
        public double progress = 0;
    }

    #endregion

    #endregion
}

public partial class FileExplorer_ : UserControl
{
    /// <summary>
    /// Each entry gets its own four handlers. A drag is recognised only by DragAndDropFormat. The
    /// payload string itself is never read: a drop acts on this.SelectedItems.
    /// </summary>
    private void ConfigureDragAndDrop(FileEntry fileEntry)
    {
        fileEntry.AllowDragAndDrop = true;

        fileEntry.DragOverFunction = (target, e) =>
        {
            // Holding Control means copy and anything else means move. Data in any other format
            // gets None, so the drop is refused.
            DragDropEffects effect = e.KeyModifiers.HasFlag(KeyModifiers.Control)
                ? DragDropEffects.Copy
                : DragDropEffects.Move;

            e.DragEffects = e.DataTransfer.Formats.Contains(DragAndDropFormat)
                ? effect
                : DragDropEffects.None;
        };

        // Highlighting is skipped for foreign drags and for a null target. DragLeave mirrors this
        // check so the highlight is cleared only when it could have been set.
        fileEntry.DragEnterFunction = (target, e) =>
        {
            if (!e.DataTransfer.Formats.Contains(DragAndDropFormat) || target == null)
            {
                return;
            }
            target.FakeHighlight = true;
        };
        fileEntry.DragLeaveFunction = (target, e) =>
       {
           if (!e.DataTransfer.Formats.Contains(DragAndDropFormat) || target == null)
           {
               return;
           }
           target.FakeHighlight = false;
       };

        // The selection is captured before the await. The progress bar opens with copy or move
        // text to match the Control flag passed to MoveCopyListLocal. The target folder's cache is
        // cleared after the transfer finishes, and the bar is closed only at the end, so it stays
        // up for the whole operation.
        fileEntry.DragDropFunction = async (target, e) =>
        {
            target.FakeHighlight = false;
            var transferItems = this.SelectedItems;
            this.StartProgressBar(e.KeyModifiers.HasFlag(KeyModifiers.Control) ? this.CopyStatusText : this.MoveStatusText);
            await this.MoveCopyListLocal(transferItems, target.Item.Path, e.KeyModifiers.HasFlag(KeyModifiers.Control));
            mainFileExplorer.ClearCash(target.Item.Path);
            this.EndProgressBar();
            return;
        };
    }

    /// <summary>
    /// A row whose press toggles IsChecked and then raises IsCheckedChanged. Filter is only stored
    /// here, for the owner to read.
    /// </summary>
    internal class CheckboxItem : UserControl
    {
        public event EventHandler<EventArgs> IsCheckedChanged;

        /// <summary>
        /// These brushes are recoloured in place through SetBrushColor instead of being replaced.
        /// That lets the transitions that TransitionDuration attaches to them animate the colour
        /// changes.
        /// </summary>
        readonly Avalonia.Media.SolidColorBrush textBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.Black, 1.0F);
        readonly Avalonia.Media.SolidColorBrush iconBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.Black, 1.0F);
        readonly Avalonia.Media.SolidColorBrush checkBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.Black, 1.0F);

        Avalonia.Controls.Shapes.Path selectionCheckbox;
        Avalonia.Controls.TextBlock textBlock;
        Avalonia.Controls.Shapes.Path iconImage;
        Avalonia.Controls.Border rowBorder;

        string internalName;
        string internalIcon;

        Avalonia.Media.Color hoverColor = Avalonia.Media.Colors.Transparent;
        Avalonia.Media.Color textColor = Avalonia.Media.Colors.Black;
        Avalonia.Media.Color hoverTextColor = Avalonia.Media.Colors.Black;

        Avalonia.Media.Color checkColor = Avalonia.Media.Colors.Black;
        Avalonia.Media.Color uncheckColor = Avalonia.Media.Colors.Black;

        const double rowCornerRadius = 9;
        const double rowPadding = 10;
        const double cellSpacing = 10;
        const double glyphSize = 18;

        bool isPointerOver = false;
        /// <summary>
        /// The colour setters repaint without animation. Only pointer hover and checking animate.
        /// </summary>
        public Avalonia.Media.Color HoverColor
        {
            get
            {
                return hoverColor;
            }
            set
            {
                hoverColor = value;
                UpdateColors(false);
            }
        }

        public Avalonia.Media.Color TextColor
        {
            get
            {
                return textColor;
            }
            set
            {
                textColor = value;
                UpdateColors(false);
            }
        }

        public Avalonia.Media.Color HoverTextColor
        {
            get
            {
                return hoverTextColor;
            }
            set
            {
                hoverTextColor = value;
                UpdateColors(false);
            }
        }

        int transitionDuration = 0;
        /// <summary>
        /// Transitions go only on the text, icon and check brushes. The row background gets a fresh
        /// brush on every hover change, so it switches instantly whatever the duration.
        /// </summary>
        public int TransitionDuration
        {
            get
            {
                return transitionDuration;
            }
            set
            {
                transitionDuration = value;
                FileEntryView.ApplyColorTransition(textBrush, transitionDuration);
                FileEntryView.ApplyColorTransition(iconBrush, transitionDuration);
                FileEntryView.ApplyColorTransition(checkBrush, transitionDuration);
            }
        }

        public Func<FileEntry, bool> Filter { get; set; }

        public Avalonia.Media.Color CheckColor
        {
            get
            {
                return checkColor;
            }
            set
            {
                checkColor = value;
                UpdateIcon(false);
            }
        }

        public Avalonia.Media.Color UncheckColor
        {
            get
            {
                return uncheckColor;
            }
            set
            {
                uncheckColor = value;
                UpdateIcon(false);
            }
        }

        bool isChecked = false;
        /// <summary>
        /// Setting IsChecked animates the checkbox colour but does not raise IsCheckedChanged; only
        /// a pointer press raises it.
        /// </summary>
        public bool IsChecked
        {
            get
            {
                return isChecked;
            }
            set
            {
                isChecked = value;
                UpdateIcon(true);
            }
        }

        /// <summary>
        /// LoadUI must run before UpdateIcon and UpdateColors. Both return early while their
        /// controls are still null, so reversing the order would leave the glyph empty and the
        /// colours unset.
        /// </summary>
        public CheckboxItem(string name, string icon, Func<FileEntry, bool> filter)
        {
            internalName = name;
            internalIcon = icon;
            Filter = filter;
            LoadUI();
            UpdateIcon(false);
            UpdateColors(false);
        }

        private void UpdateIcon(bool animate)
        {
            if (selectionCheckbox == null)
            {
                return;
            }

            // Checking swaps the glyph's geometry between the selected and unselected icons and
            // moves the check brush between checkColor and uncheckColor.
            selectionCheckbox.Data = FileEntryView.GetGeometry(isChecked ? FileEntryView.selectedIcon : FileEntryView.unselectedIcon);

            FileEntryView.SetBrushColor(checkBrush, isChecked ? checkColor : uncheckColor, animate);
        }

        private void UpdateColors(bool animate)
        {
            if (rowBorder == null)
            {
                return;
            }

            // Hover selects both the background and one effective colour, which the label and the
            // icon share. For example, with the pointer over the row, the text and icon fade to
            // hoverTextColor.
            rowBorder.Background = isPointerOver
                ? new Avalonia.Media.SolidColorBrush(hoverColor, 1.0F)
                : Avalonia.Media.Brushes.Transparent;

            var effectiveTextColor = isPointerOver ? hoverTextColor : textColor;

            FileEntryView.SetBrushColor(textBrush, effectiveTextColor, animate);
            FileEntryView.SetBrushColor(iconBrush, effectiveTextColor, animate);
        }

        private void LoadUI()
        {
            Avalonia.Controls.Grid grid = new Avalonia.Controls.Grid();

            // Column 0 holds the auto-sized checkbox and column 1 the icon cell, fixed at
            // glyphSize (18) wide. The label takes the remaining width.
            grid.ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("auto,auto,*");

            // The glyphs are not hit-test visible, so pointer events fall through to rowBorder,
            // which handles hover and press.
            selectionCheckbox = new Avalonia.Controls.Shapes.Path
            {
                Fill = checkBrush,
                Stretch = Avalonia.Media.Stretch.Uniform,
                MaxWidth = glyphSize,
                MaxHeight = glyphSize,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                IsHitTestVisible = false,
                Margin = new Avalonia.Thickness(0, 0, cellSpacing, 0),
            };
            grid.Children.Add(selectionCheckbox);

            iconImage = new Avalonia.Controls.Shapes.Path
            {
                Fill = iconBrush,
                Data = FileEntryView.GetGeometry(internalIcon),
                Stretch = Avalonia.Media.Stretch.Uniform,
                MaxWidth = glyphSize,
                MaxHeight = glyphSize,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                IsHitTestVisible = false,
            };

            // The icon sits in a fixed-width cell. Icons with different aspect ratios, scaled
            // Uniform within 18 by 18, therefore still leave every label starting at the same x.
            var iconCell = new Avalonia.Controls.Grid
            {
                Width = glyphSize,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch,
                IsHitTestVisible = false,
                Margin = new Avalonia.Thickness(0, 0, cellSpacing, 0),
            };
            iconCell.Children.Add(iconImage);
            Avalonia.Controls.Grid.SetColumn(iconCell, 1);
            grid.Children.Add(iconCell);

            textBlock = new Avalonia.Controls.TextBlock
            {
                Text = internalName,
                Foreground = textBrush,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                FontSize = 13,
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
            };
            Avalonia.Controls.Grid.SetColumn(textBlock, 2);
            grid.Children.Add(textBlock);

            rowBorder = new Avalonia.Controls.Border
            {
                Child = grid,
                CornerRadius = new Avalonia.CornerRadius(rowCornerRadius),
                Margin = new Avalonia.Thickness(0, 1, 0, 1),
                Padding = new Avalonia.Thickness(rowPadding),
                Background = Avalonia.Media.Brushes.Transparent,
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
                IsHitTestVisible = true,
            };

            rowBorder.PointerEntered += (s, e) =>
            {
                isPointerOver = true;
                UpdateColors(true);
            };
            rowBorder.PointerExited += (s, e) =>
            {
                isPointerOver = false;
                UpdateColors(true);
            };
            // The toggle goes through the IsChecked property so the glyph updates with animation
            // before listeners are told.
            rowBorder.PointerPressed += (s, e) =>
            {
                IsChecked = !isChecked;
                IsCheckedChanged?.Invoke(this, EventArgs.Empty);
            };

            Content = rowBorder;
        }
    }
}

// Events / Private Functions
public partial class FileExplorer_ : UserControl
{
    // EventHandlers
    private void ConfigureRenameEvents(FileEntry fileEntry)
    {
        // The explorer tracks whether an entry is being renamed. On exit, keyboard focus returns
        // to this control.
        fileEntry.ActivateRenameEvent += FileEntry_ActivateRename;

        fileEntry.ExitRenameEvent += FileEntry_ExitRename;
    }

    private void FileEntry_ActivateRename(object? s, EventArgs e)
    {
        isRenameActive = true;
    }

    private void FileEntry_ExitRename(object? s, EventArgs e)
    {
        isRenameActive = false;
        Focus();
    }
}

public partial class FileExplorer_
{
    /// <summary>
    /// Lookup needs an exact (key, modifiers) pair, so Ctrl+Shift+C does not fall back to Ctrl+C.
    /// cmd is Meta on macOS and Control elsewhere. For example, Ctrl+Shift+Down on Windows gives
    /// (Down, Shift|Control) and calls MoveHighlightIndex(true, true, true). Back with no modifier
    /// goes up a folder, while Back with cmd deletes. Lambdas marked async without an await finish
    /// synchronously and return a completed task.
    /// </summary>
    private void RegisterShortcuts()
    {
        var cmd = GetCommandModifier();

        _shortcuts = new Dictionary<(Key, KeyModifiers), Func<Task>>
        {
            // Copy: Ctrl+C, Move: Ctrl+X
            [(Key.C, cmd)] = async () => Copy(mainFileExplorer.SelectedFileEntry(), true),
            [(Key.X, cmd)] = async () => Copy(mainFileExplorer.SelectedFileEntry(), false),
            [(Key.V, cmd)] = Paste,

            [(Key.Delete, 0)] = () => DeleteShortcut(),
            [(Key.Delete, KeyModifiers.Shift)] = () => DeleteSelected(),

            [(Key.Back, cmd)] = () => DeleteShortcut(),
            [(Key.Back, cmd | KeyModifiers.Shift)] = () => DeleteSelected(),

            [(Key.A, cmd)] = async () => mainFileExplorer.SelectAll(),
            [(Key.Escape, 0)] = async () => mainFileExplorer.DeselectAll(null),

            [(Key.F, cmd)] = async () =>
            {
                searchBox.Focus();
                searchBox.SelectAll();
            },
            [(Key.F5, 0)] = () => RefreshList(),
            [(Key.R, cmd)] = () => RefreshList(),
            [(Key.F2, 0)] = async () =>
            {
                // Renaming starts only when exactly one entry is selected. With none or several,
                // F2 does nothing.
                var fileEntryList = mainFileExplorer.SelectedFileEntry();
                if (fileEntryList.Count == 1)
                {
                    fileEntryList[0].ActivateRename();
                }
            },
            [(Key.Space, 0)] = async () => mainFileExplorer.KeyboardhighlightOperation(false, false), // hide
            [(Key.Space, KeyModifiers.Shift)] = async () => mainFileExplorer.KeyboardhighlightOperation(true, false), // show
            [(Key.Space, cmd)] = async () => mainFileExplorer.KeyboardhighlightOperation(false, true), // only selected hide
            [(Key.Space, KeyModifiers.Shift | cmd)] = async () => mainFileExplorer.KeyboardhighlightOperation(true, true),

            [(Key.Down, 0)] = async () => mainFileExplorer.MoveHighlightIndex(direction: true, false, false),
            [(Key.Down, KeyModifiers.Shift)] = async () => mainFileExplorer.MoveHighlightIndex(direction: true, true, false),
            [(Key.Down, cmd)] = async () => mainFileExplorer.MoveHighlightIndex(direction: true, false, true),
            [(Key.Down, KeyModifiers.Shift | cmd)] = async () => mainFileExplorer.MoveHighlightIndex(direction: true, true, true),
            [(Key.Up, 0)] = async () => mainFileExplorer.MoveHighlightIndex(direction: false, false, false),
            [(Key.Up, KeyModifiers.Shift)] = async () => mainFileExplorer.MoveHighlightIndex(direction: false, true, false),
            [(Key.Up, cmd)] = async () => mainFileExplorer.MoveHighlightIndex(direction: false, false, true),
            [(Key.Up, KeyModifiers.Shift | cmd)] = async () => mainFileExplorer.MoveHighlightIndex(direction: false, true, true),
            [(Key.Up, KeyModifiers.Alt)] = async () => await MoveFolderUp(addHistory: true, false),
            [(Key.Back, 0)] = async () => await MoveFolderUp(addHistory: true, false),
            [(Key.Left, KeyModifiers.Alt)] = async () => NavigationHistory_Undo(),
            [(Key.Right, KeyModifiers.Alt)] = async () => NavigationHistory_Redo(),
            [(Key.Enter, 0)] = async () => 
            {
                var fileEntryList = mainFileExplorer.SelectedFileEntry();
                if (fileEntryList.Count == 1)
                {
                    // Enter reuses the double-click path, so the existence check and the
                    // folder-or-file branching are the same as for a mouse open.
                    await MainFileExplorer_EntryDoubleClick(fileEntryList[0], EventArgs.Empty);
                }
            },
        };
    }

    /// <summary>
    /// Chooses the platform's command key once per registration, so one table serves both macOS and
    /// other systems.
    /// </summary>
    static public KeyModifiers GetCommandModifier()
    {
        return RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
            ? KeyModifiers.Meta
            : KeyModifiers.Control;
    }

    #region MacWorkAround_SwipeGestures

    /// <summary>
    /// After one swipe navigates, further horizontal wheel events are ignored for 400 ms. The burst
    /// of events from a single swipe therefore moves one step in history, not many.
    /// </summary>
    private static readonly TimeSpan SwipeCooldown = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// When ProcesKeyBoardInput is false, the event stays unhandled and continues routing.
    /// Otherwise every key is marked handled, matched or not, before the matching action, if any,
    /// is awaited.
    /// </summary>
    private async Task FileExplorer_KeyDown(object? sender, KeyEventArgs e)
    {
        if (!ProcesKeyBoardInput)
        {
            return;
        }

        e.Handled = true;
        if (_shortcuts.ContainsKey((e.Key, e.KeyModifiers)))
        {
            await _shortcuts[(e.Key, e.KeyModifiers)]();
        }
    }

    /// <summary>
    /// A swipe counts only if the horizontal delta exceeds the vertical one and reaches
    /// SwipeThreshold. For example, dx 0.5 with dy 2 returns unhandled, so ordinary scrolling
    /// continues. Handled is set before the cooldown check, so swallowed events during the cooldown
    /// do not scroll the list either.
    /// </summary>
    private void OnPointerWheelSwipe(object? sender, PointerWheelEventArgs e)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return; // Only intercept on macOS
        }

        var dx = e.Delta.X;
        var dy = e.Delta.Y;

        if (Math.Abs(dx) <= Math.Abs(dy) || Math.Abs(dx) < SwipeThreshold)
        {
            return; // Not a horizontal swipe
        }

        e.Handled = true;

        var now = DateTime.UtcNow;
        if (now - _lastSwipeNav < SwipeCooldown)
        {
            return;
        }

        _lastSwipeNav = now;

        // A positive dx steps back in history and a negative one steps forward. The buttons are
        // refreshed afterwards in both cases.
        if (dx > 0)
        {
            NavigationHistory_Undo();  // Swipe right = back
        }
        else
        {
            NavigationHistory_Redo();   // Swipe left = forward
        }

        UpdateNavigationButtons();
    }

    #endregion

    private void ConnectAllButtonEvents()
    {
        // The filter toggle flips the flag, restyles the button and reapplies the filter before
        // opening the options flyout, so the list reflects the new state while the flyout is
        // shown.
        filterButton.PointerPressed += (s, e) =>
        {
            isFilterActive = !isFilterActive;
            this.UpdateFilterToggleButtonUI();
            this.UpdateFilter();
            filterOptionsListFlyout.ShowAt(filterButton, false);
        };
        searchBox.TextChanged += (s, e) =>
        {
            this.UpdateFilter();
        };

        backButton.PointerPressed += BackButton_PointerPressed;
        forwardButton.PointerPressed += ForwardButton_PointerPressed;
        upButton.PointerPressed += (s, e) => MoveFolderUp(true, false);
        reloadButton.PointerPressed += (s, e) => RefreshList();
        newFolderButton.PointerPressed += (s, e) => CreateNewFolder();
    }

    /// <summary>
    /// Each history step is followed by refreshing the navigation buttons, as the swipe path does
    /// too.
    /// </summary>
    private void ForwardButton_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        NavigationHistory_Redo();

        UpdateNavigationButtons();
    }

    private void BackButton_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        NavigationHistory_Undo();

        UpdateNavigationButtons();
    }

    private void LoadMainFileExplorerEvents()
    {
        mainFileExplorer.StartDragAndDrop += MainFileExplorer_StartDragAndDrop;

        // The async lambda adapts the event to the Task-returning handler, which the Enter
        // shortcut also awaits.
        mainFileExplorer.EntryDoubleClick += async (s, e) =>
        {
            await MainFileExplorer_EntryDoubleClick(s, e);
        };
    }
    #region DoubleClickEvent

    /// <summary>
    /// The sender is cast to FileEntry, so any other non-null sender throws. Existence is checked
    /// with the directory or file query to match the item. A missing item refreshes the list and
    /// raises FileNotFound. A directory is loaded into the view, and a file is passed to OpenFile.
    /// </summary>
    private async Task MainFileExplorer_EntryDoubleClick(object? sender, EventArgs e)
    {
        if (sender == null)
        {
            return;
        }
        var fileEntry = (FileEntry)sender;
        var item = fileEntry.Item;
        var exists = false;

        if (item.IsDirectory)
        {
            exists = await storageInterface.DirectoryExists(item.Path);
        }
        else
        {
            exists = await storageInterface.FileExists(item.Path);

        }
        if (!exists)
        {
            RefreshList();
            FileNotFound?.Invoke(this, new ErrorEventArgs(new Exception(item.Path.ToString())));
            return;
        }
        if (item.IsDirectory)
        {
            LoadStoragePath(item.Path, true, true, false);
        }
        else
        {
            OpenFile.Invoke(fileEntry);
        }
    }



    #endregion

    #region DragAndDrop


    /// <summary>
    /// A string application format that marks drags started inside this explorer. The drag-over,
    /// enter, leave and drop handlers accept only this format.
    /// </summary>
    static public Avalonia.Input.DataFormat<string> DragAndDropFormat = Avalonia.Input.DataFormat.CreateStringApplicationFormat("myapp-item");

    /// <summary>
    /// The payload is the fixed string "selected", and the drop side uses the live selection rather
    /// than this value. Copy and move are both allowed, and mainFileExplorer's flags are reset once
    /// the drag operation completes.
    /// </summary>
    private async void MainFileExplorer_StartDragAndDrop(object sender, PointerPressedEventArgs e)
    {
        var dataTransfer = new DataTransfer();
        var dataTransferItem = new DataTransferItem();
        dataTransferItem.Set(DragAndDropFormat, "selected");

        dataTransfer.Add(dataTransferItem);

        await DragDrop.DoDragDropAsync(e, dataTransfer, DragDropEffects.Copy | DragDropEffects.Move);

        mainFileExplorer.ResetFlags();
    }

    #endregion
}
