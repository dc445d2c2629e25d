/*
 * A reusable row control for the file list: the constructor builds the row's controls once and
 * wires pointer, key and drag events that forward to whatever FileEntry is bound. Bind attaches an
 * entry and a theme and subscribes to the entry's Changed event, and Unbind undoes that, so one
 * view can serve many entries in turn. ApplyTheme sets sizes, columns and colour fades, and
 * UpdateState copies the entry's values and selection state into the controls through four shared
 * brushes. Renaming swaps the name text for a text box: StartRename opens it, CommitRename
 * validates and awaits the entry's RenameTask, and EndRename restores the text.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;

namespace FileExplorer
{
    /// <summary>
    /// The row control of the file list, recycled across rows: Bind attaches it to a FileEntry and
    /// the theme, Unbind detaches it.
    /// </summary>
    internal class FileEntryView : UserControl
    {
        // Icons as path data, the form IconImageData and the filter rows use
        public static readonly string folderSVG = "M0,3 C0,1.9 0.9,1 2,1 L7,1 L9,3 L18,3 C19.1,3 20,3.9 20,5 L20,15 C20,16.1 19.1,17 18,17 L2,17 C0.9,17 0,16.1 0,15 Z";
        /// <summary>
        /// These path strings are parsed through GetGeometry, which caches each one.
        /// </summary>
        public static readonly string fileSVG = "M3,0 L11,0 L17,6 L17,20 L3,20 Z M11,0 L11,6 L17,6";
        public static readonly string selectedIcon = "M10,0 A10,10 0 1 1 9.99,0 Z M4.5,10.5 L8.5,14.5 L15.5,7 L14,5.6 L8.5,11.6 L6,9 Z";
        public static readonly string unselectedIcon = "M10,0 A10,10 0 1 1 9.99,0 Z M10,2 A8,8 0 1 0 10.01,2 Z";
        private static readonly string moreOptionsIcon = "M2,0 A2,2 0 1 1 1.99,0 Z M2,7 A2,2 0 1 1 1.99,7 Z M2,14 A2,2 0 1 1 1.99,14 Z";

        /// <summary>
        /// Shared by every view and keyed by the path string itself; nothing in this class removes
        /// entries, so it grows by one per distinct string.
        /// </summary>
        private static readonly Dictionary<string, Geometry> geometries = new();

        /// <summary>
        /// Parses path data once and keeps it, as every row shows the same few icons.
        /// </summary>
        public static Geometry GetGeometry(string pathData)
        {
            // An entry without icon data gets a null geometry, leaving its icon path empty.
            if (string.IsNullOrEmpty(pathData))
                return null;
            if (!geometries.TryGetValue(pathData, out var geometry))
            {
                geometry = Geometry.Parse(pathData);
                geometries[pathData] = geometry;
            }
            return geometry;
        }

        /// <summary>
        /// Colour changes of the brush fade over duration milliseconds; 0 switches them at once.
        /// </summary>
        public static void ApplyColorTransition(SolidColorBrush brush, int duration)
        {
            // Replaces the brush's whole transition list; a duration of 250 gives a quarter-second
            // cubic ease, while 0 or less removes fading.
            brush.Transitions = duration <= 0 ? null : new Transitions
            {
                new ColorTransition
                {
                    Property = SolidColorBrush.ColorProperty,
                    Duration = TimeSpan.FromMilliseconds(duration),
                    Easing = new CubicEaseInOut(),
                },
            };
        }

        /// <summary>
        /// Without animate the brush's transitions are held back, so the colour is set at once.
        /// </summary>
        public static void SetBrushColor(SolidColorBrush brush, Color color, bool animate)
        {
            if (animate)
            {
                brush.Color = color;
                return;
            }
            // The same transition list is put back afterwards, so later animated changes on this
            // brush still fade.
            var transitions = brush.Transitions;
            brush.Transitions = null;
            brush.Color = color;
            brush.Transitions = transitions;
        }

        /// <summary>
        /// Null while unbound; every event handler checks it before forwarding.
        /// </summary>
        private FileEntry entry;
        private FileEntryTheme theme;
        private bool isPointerOver;
        /// <summary>
        /// Guards StartRename, CommitRename and Unbind so a rename opens and closes once.
        /// </summary>
        private bool isRenaming;

        /// <summary>
        /// Each brush is shared by several controls, so setting one colour recolours them all;
        /// secondaryBrush, for instance, colours both date texts and the more button's icon.
        /// </summary>
        private readonly SolidColorBrush backgroundBrush = new(Colors.Transparent);
        private readonly SolidColorBrush primaryBrush = new(Colors.Black);
        private readonly SolidColorBrush secondaryBrush = new(Colors.Black);
        private readonly SolidColorBrush checkBrush = new(Colors.Black);

        private readonly Border rowBorder;
        private readonly Grid rowGrid;
        private readonly Path checkPath;
        private readonly Path iconPath;
        private readonly TextBlock nameText;
        private readonly TextBox renameBox;
        private readonly TextBlock createdText;
        private readonly TextBlock modifiedText;
        private readonly ContentControl extraContent;
        private readonly Border moreButton;

        public Control MoreOptionsButton => moreButton;

        public FileEntryView()
        {
            checkPath = new Path { Fill = checkBrush, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center, Cursor = new Cursor(StandardCursorType.Hand) };
            iconPath = new Path { Fill = primaryBrush, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center };
            nameText = new TextBlock { Foreground = primaryBrush, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            // MinHeight 0 lets the box shrink to the row height the theme sets.
            renameBox = new TextBox { IsVisible = false, VerticalAlignment = VerticalAlignment.Center, MinHeight = 0 };
            createdText = new TextBlock { Foreground = secondaryBrush, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            modifiedText = new TextBlock { Foreground = secondaryBrush, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            // Filled from the entry's SecondGridContent in Bind and shown only when the theme has
            // an optional grid.
            extraContent = new ContentControl { VerticalAlignment = VerticalAlignment.Stretch };
            moreButton = new Border
            {
                Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = new Path { Data = GetGeometry(moreOptionsIcon), Fill = secondaryBrush, Stretch = Stretch.Uniform, Height = 14, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            };

            // The name cell holds the check, the icon and the name; a press there is a press on the
            // item itself, which may start a drag.
            var nameCell = new Grid { ColumnDefinitions = new ColumnDefinitions("auto,auto,*"), Background = Brushes.Transparent };
            // The check stays in the name cell's first column, the default.
            nameCell.Children.Add(checkPath);
            Grid.SetColumn(iconPath, 1);
            nameCell.Children.Add(iconPath);
            // The name text and the rename box share one cell; StartRename and EndRename keep
            // exactly one of them visible.
            var namePanel = new Panel { Children = { nameText, renameBox } };
            Grid.SetColumn(namePanel, 2);
            nameCell.Children.Add(namePanel);

            // The row grid gets its columns from the theme in ApplyTheme, which also moves the
            // more button to the last one.
            rowGrid = new Grid();
            rowGrid.Children.Add(nameCell);
            Grid.SetColumn(createdText, 1);
            rowGrid.Children.Add(createdText);
            Grid.SetColumn(modifiedText, 2);
            rowGrid.Children.Add(modifiedText);
            Grid.SetColumn(extraContent, 3);
            rowGrid.Children.Add(extraContent);
            rowGrid.Children.Add(moreButton);

            rowBorder = new Border { Background = backgroundBrush, Child = rowGrid };
            Content = rowBorder;

            // Only the left button toggles; selection flips before the event is raised so handlers
            // see the new state, and Handled stops the press from also reaching the name cell and
            // row.
            checkPath.PointerPressed += (s, e) =>
            {
                if (entry == null || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
                entry.IsSelected = !entry.IsSelected;
                entry.RaiseSelectionButtonClick(e);
                e.Handled = true;
            };
            // Marked handled so a press on the button does not also count as a press on the row.
            moreButton.PointerPressed += (s, e) =>
            {
                entry?.RaiseMoreOptionsClick(e);
                e.Handled = true;
            };
            // Left unhandled, so the press bubbles on to rowBorder and also raises the empty-space
            // click unless a name-click handler marks it handled.
            nameCell.PointerPressed += (s, e) => entry?.RaiseNameClick(e);
            rowBorder.PointerPressed += (s, e) => entry?.RaiseEmptySpaceClick(e);
            rowBorder.DoubleTapped += (s, e) => entry?.RaiseDoubleTapped(e);
            // Hover changes colour with a fade, unlike the instant update ApplyTheme makes.
            rowBorder.PointerEntered += (s, e) => { isPointerOver = true; UpdateState(true); };
            rowBorder.PointerExited += (s, e) => { isPointerOver = false; UpdateState(true); };

            // Enter commits and Escape closes without renaming; the LostFocus commit that may
            // follow returns at once because EndRename has cleared isRenaming.
            renameBox.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter) { CommitRename(); e.Handled = true; }
                else if (e.Key == Key.Escape) { EndRename(); e.Handled = true; }
            };
            renameBox.LostFocus += (s, e) => CommitRename();

            // Drag events reach the entry only while it allows drag and drop, which Bind also uses
            // to set AllowDrop on the view.
            AddHandler(DragDrop.DragOverEvent, (s, e) => { if (entry?.AllowDragAndDrop == true) entry.DragOverFunction(entry, e); });
            AddHandler(DragDrop.DragEnterEvent, (s, e) => { if (entry?.AllowDragAndDrop == true) entry.DragEnterFunction(entry, e); });
            AddHandler(DragDrop.DragLeaveEvent, (s, e) => { if (entry?.AllowDragAndDrop == true) entry.DragLeaveFunction(entry, e); });
            AddHandler(DragDrop.DropEvent, (s, e) => { if (entry?.AllowDragAndDrop == true) entry.DragDropFunction(entry, e); });
        }

        public void Bind(FileEntry fileEntry, FileEntryTheme entryTheme)
        {
            // Unbinding first drops a previous entry's subscription and any open rename, so a
            // recycled view never reports to two entries.
            Unbind();
            entry = fileEntry;
            theme = entryTheme;
            // The back-reference lets the entry reach its row; Unbind clears it only if no other
            // view has taken the entry since.
            entry.View = this;
            entry.Changed += Entry_Changed;
            DragDrop.SetAllowDrop(this, entry.AllowDragAndDrop);
            // The factory runs on every Bind, so each entry gets its own extra content.
            extraContent.Content = entry.SecondGridContent?.Invoke();
            ApplyTheme();

            // A rename asked for before the row had a view starts now.
            if (entry.PendingRename)
            {
                // Cleared first so the rename starts only once; Post runs StartRename after the
                // current UI work, once the row is bound and themed.
                entry.PendingRename = false;
                Dispatcher.UIThread.Post(StartRename);
            }
        }

        public void Unbind()
        {
            // A no-op when unbound, so Bind can call it every time.
            if (entry == null) return;
            // An open rename is closed without committing, so the typed name is dropped.
            if (isRenaming) EndRename();
            entry.Changed -= Entry_Changed;
            if (entry.View == this) entry.View = null;
            extraContent.Content = null;
            entry = null;
        }

        public void ApplyTheme()
        {
            // Nothing is applied until Bind has supplied a theme.
            if (theme == null) return;

            Height = theme.ItemHeight;
            Margin = new Thickness(0, 0, 0, theme.ItemMargine);
            rowGrid.ColumnDefinitions = theme.ColumnDefinitions;
            // The more button takes the last column: with five theme columns it goes to column 4.
            Grid.SetColumn(moreButton, rowGrid.ColumnDefinitions.Count - 1);
            extraContent.IsVisible = theme.HasOptionalGrid;

            checkPath.Width = checkPath.Height = theme.SelectionCheckboxSize;
            checkPath.Margin = new Thickness(theme.CheckmarkHorizontalMargine.Left, 0, theme.CheckmarkHorizontalMargine.Right, 0);
            iconPath.Width = iconPath.Height = theme.IconImageSize;
            iconPath.Margin = theme.IconImageMargine;

            // Transitions are reset on every theme apply; the UpdateState(false) that follows then
            // sets colours without fading, so a recycled row does not fade from its previous
            // entry's colours.
            foreach (var brush in new[] { backgroundBrush, primaryBrush, secondaryBrush, checkBrush })
                ApplyColorTransition(brush, theme.IconTransitionDuration);

            UpdateState(false);
        }

        private void Entry_Changed(object sender, EventArgs e)
        {
            // Changed may be raised off the UI thread; the update is then posted to it instead of
            // touching controls directly.
            if (Dispatcher.UIThread.CheckAccess()) UpdateState(true);
            else Dispatcher.UIThread.Post(() => UpdateState(true));
        }

        /// <summary>
        /// Shows the entry's values: a selected row takes the accent colour and the selected text
        /// colours; hovering or the list's highlight takes the secondary shade of either.
        /// </summary>
        private void UpdateState(bool animate)
        {
            if (entry == null || theme == null) return;

            nameText.Text = entry.DisplayName;
            // Dates show in local time with the culture's general short pattern; a missing date
            // leaves the cell empty.
            createdText.Text = entry.CreatedAt?.LocalDateTime.ToString("g") ?? string.Empty;
            modifiedText.Text = entry.ModifiedAt?.LocalDateTime.ToString("g") ?? string.Empty;
            iconPath.Data = GetGeometry(entry.IconImageData);

            // Each part shows only when both the entry and the theme allow it.
            checkPath.IsVisible = entry.IsSelectButtonVisible && theme.IsSelectButtonVisible;
            moreButton.IsVisible = entry.IsMoreOptionsButtonVisible && theme.IsMoreOptionsButtonVisible;
            iconPath.IsVisible = entry.IsIconVisible && theme.IsIconVisible;
            createdText.IsVisible = entry.IsCreatedDateVisible && theme.IsCreatedDateVisible;
            modifiedText.IsVisible = entry.IsModifiedDateVisible && theme.IsModifiedDateVisible;
            // An entry's own corner radius overrides the theme's.
            rowBorder.CornerRadius = entry.CornerRadius ?? theme.CornerRadius;

            // FakeHighlight counts like hovering: a selected hovered row takes
            // SecondaryAccentColor, an unselected row with neither takes PrimaryBackgroundColor.
            bool selected = entry.IsSelected;
            bool highlighted = isPointerOver || entry.FakeHighlight;
            SetBrushColor(backgroundBrush, selected
                ? (highlighted ? theme.SecondaryAccentColor : theme.PrimaryAccentColor)
                : (highlighted ? theme.SecondaryBackgroundColor : theme.PrimaryBackgroundColor), animate);
            SetBrushColor(primaryBrush, selected ? theme.PrimarySelectedTextColor : theme.PrimaryTextColor, animate);
            SetBrushColor(secondaryBrush, selected ? theme.SecondarySelectedTextColor : theme.SecondaryTextColor, animate);
            SetBrushColor(checkBrush, selected ? theme.CheckmarkSelectedColor : theme.CheckmarkUnselectedColor, animate);
            // The check icon switches at once, as geometry has no fade.
            checkPath.Data = GetGeometry(selected ? selectedIcon : unselectedIcon);

            nameText.FontWeight = selected ? theme.PrimarySelectedTextFontWeight : theme.PrimaryTextFontWeight;
            createdText.FontWeight = modifiedText.FontWeight = selected ? theme.SecondarySelectedTextFontWeight : theme.SecondaryTextFontWeight;
        }

        public void StartRename()
        {
            if (entry == null || isRenaming) return;
            isRenaming = true;
            // The box opens on the current name, fully selected, so typing replaces it.
            renameBox.Text = entry.DisplayName;
            nameText.IsVisible = false;
            renameBox.IsVisible = true;
            entry.RaiseActivateRename();
            renameBox.Focus();
            renameBox.SelectAll();
        }

        /// <summary>
        /// A name the entry's validator refuses keeps the box open with the reason as its tip; an
        /// unchanged name just closes it.
        /// </summary>
        private async void CommitRename()
        {
            // Returns when the rename already ended, as after Enter followed by lost focus.
            if (entry == null || !isRenaming) return;
            // Held locally because EndRename and the await let the view be rebound to another
            // entry.
            var current = entry;
            string newName = renameBox.Text ?? string.Empty;
            if (newName != current.DisplayName)
            {
                // Only a changed name is validated; no validator, or a null result, accepts it,
                // while an error keeps isRenaming set so Enter or losing focus tries again.
                string error = current.ValidateName?.Invoke(newName);
                if (error != null)
                {
                    ToolTip.SetTip(renameBox, error);
                    return;
                }
            }
            // The box closes before the rename is awaited, so the row does not wait on it.
            EndRename();
            if (newName == current.DisplayName) return;
            try
            {
                // The method is async void, so the catch below keeps a failing RenameTask from
                // escaping to the dispatcher.
                await current.RenameTask(newName);
            }
            catch (Exception)
            {
                // A refused rename leaves the old name, which the next refresh shows.
            }
        }

        private void EndRename()
        {
            isRenaming = false;
            // Clears any reason a refused name left as the tip.
            ToolTip.SetTip(renameBox, null);
            renameBox.IsVisible = false;
            nameText.IsVisible = true;
            entry?.RaiseExitRename();
        }
    }
}
