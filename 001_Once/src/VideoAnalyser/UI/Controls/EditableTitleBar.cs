using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>
/// A double-click-to-rename title bar.
///
/// The caller supplies the binding path of the title and the read/write delegates; this
/// builder owns the <c>TextBlock</c>, the <c>TextBox</c> and all the edit plumbing.
/// </summary>
public static class EditableTitleBar
{
    // Icon + text stack, 34px icon column.
    private const double IconSize = 20;
    private const double IconSpacing = 6;
    private const double IconPadding = 4;
    private const double IconColumnWidth = 34;
    private const double EditBorderThickness = 1;
    private const double EditPaddingX = 6;
    private const double EditPaddingY = 2;

    /// <summary>
    /// Builds the title bar: the rename icon, the bound title text and the edit border
    /// that replaces the text while editing.
    ///
    /// The edit border's MinWidth is ratcheted up while editing, capped at
    /// naturalMinWidth, so the border only ever widens during an edit.
    ///
    /// handle, when given, lets the caller enter edit mode and commit a pending edit.
    /// </summary>
    public static Grid Create(
        Control owner,
        string textBindingPath,
        Func<string> getName,
        Action<string> setName,
        double fontSize = 14,
        IBrush? textForeground = null,
        string iconSource = "FreehandIcon|OnceColor-GreyLight",
        string activeIconSource = "FreehandIcon|OnceColor-Green",
        // Adds an extra, empty column matching the icon cell to the right of the text, so
        // that the Grid's centre is the text centre.
        bool balanceIcon = false,
        // The cap on the edit border's width.
        double naturalMinWidth = 80,
        // Text shown when the bound title is empty. null = no fallback.
        string? emptyTextFallback = null,
        // The caller's edit handle.
        EditableTitleBarHandle? handle = null)
    {
        // Hoisted so the bound display can fall back to emptyTextFallback.
        string? emptyFallback = emptyTextFallback;
        TextBlock titleTextBlock = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(7, 3),
            Foreground = textForeground ?? Brushes.White,
            FontSize = fontSize,
            TextTrimming = TextTrimming.CharacterEllipsis,
            // A converter, so the fallback is only displayed and never written to the bound value.
            [!TextBlock.TextProperty] = new Binding(textBindingPath)
            {
                Converter = emptyFallback is null ? null
                    : new global::Avalonia.Data.Converters.FuncValueConverter<string?, string?>(
                        v => string.IsNullOrWhiteSpace(v) ? emptyFallback : v)
            },
        };

        TextBox titleTextBox = new TextBox
        {
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0),
            Padding = new Thickness(0),
            MinHeight = 0,
            MinWidth = 0,
            Foreground = textForeground ?? Brushes.White,
            CaretBrush = Application.Current?.FindResource("OnceColor-Green") as IBrush
                         ?? Brushes.LimeGreen,
            FontSize = fontSize,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
        };

        Border editBorder = new Border
        {
            BorderThickness = new Thickness(EditBorderThickness),
            BorderBrush = Application.Current?.FindResource("OnceColor-Green") as IBrush
                          ?? Brushes.LimeGreen,
            Background = Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false,
            Padding = new Thickness(EditPaddingX, EditPaddingY),
            CornerRadius = new CornerRadius(4),
            Child = titleTextBox,
        };

        ImageControl editIconImage = new ImageControl
        {
            Source = iconSource,
            Width = IconSize,
            Height = IconSize,
            Margin = new Thickness(0, 0, IconSpacing, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        };

        Border iconBorder = new Border
        {
            Background = Brushes.Transparent,
            Padding = new Thickness(IconPadding),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = editIconImage,
        };

        Grid titleBarRow = new Grid();
        titleBarRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        titleBarRow.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
        // The third column is as wide as the icon column, so the star column is centred in the
        // Grid.
        if (balanceIcon)
            titleBarRow.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(IconColumnWidth)));
        Grid.SetColumn(iconBorder, 0);
        titleBarRow.Children.Add(iconBorder);
        Grid.SetColumn(titleTextBlock, 1);
        titleBarRow.Children.Add(titleTextBlock);
        // The edit border shares column 1 with the text; only one of them is visible at a time.
        Grid.SetColumn(editBorder, 1);
        titleBarRow.Children.Add(editBorder);

        // Drop the TextBox template's own border background and thickness, also on
        // :pointerover and :focus.
        foreach (var borderPath in new Func<Selector, Selector>[]
        {
            s => s.OfType<TextBox>().Template().OfType<Border>(),
            s => s.OfType<TextBox>().Class(":pointerover").Template().OfType<Border>(),
            s => s.OfType<TextBox>().Class(":focus").Template().OfType<Border>(),
        })
        {
            // Scoped to this Grid, so other TextBoxes keep their template border.
            titleBarRow.Styles.Add(new Style(borderPath)
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Brushes.Transparent),
                    new Setter(Border.BorderThicknessProperty, new Thickness(0)),
                }
            });
        }

        // Leaving edit mode moves focus, which raises LostFocus again; the guard makes the
        // re-entrant commit bounce off.
        bool leavingEditMode = false;
        // Reset by BeginEdit for each edit; only grows until the next BeginEdit.
        double editFloor = 0;

        // Ratchet the edit border's floor up to its width, capped at naturalMinWidth.
        editBorder.GetObservable(Visual.BoundsProperty).Subscribe(bounds =>
        {
            // While hidden the border's bounds are stale, so they must not move the floor.
            if (!editBorder.IsVisible)
                return;
            // Example with naturalMinWidth 80: floor 60 and bounds 72 give 72; bounds 95 give 80,
            // never above the cap.
            double floorTo = Math.Min(naturalMinWidth, Math.Max(editFloor, bounds.Width));
            if (floorTo > editFloor)
            {
                editFloor = floorTo;
                editBorder.MinWidth = editFloor;
            }
        });

        // Double-click on the text to edit.
        titleTextBlock.PointerPressed += (s, e) =>
        {
            // Only the second click of a left-button double-click starts editing; a single click
            // on the text does nothing.
            if (e.GetCurrentPoint(s as Control).Properties.IsLeftButtonPressed
                && e.ClickCount == 2)
            {
                e.Handled = true;
                BeginEdit();
            }
        };

        // Clicking away commits rather than cancels; focus stays wherever the click went.
        titleTextBox.LostFocus += (s, e) => CommitNoHide(false);

        titleTextBox.KeyDown += (s, e) =>
        {
            switch (e.Key)
            {
                case Key.Enter:
                    e.Handled = true;
                    CommitNoHide(true);
                    break;
                case Key.Escape:
                    e.Handled = true;
                    // Restored before EndEdit so the LostFocus raised by moving focus finds
                    // nothing new, although the guard already blocks it.
                    titleTextBox.Text = getName();
                    EndEdit(returnFocusToOwner: true);
                    break;
            }
        };

        // A single click on the icon also starts editing.
        iconBorder.PointerPressed += (s, e) =>
        {
            if (e.GetCurrentPoint(s as Control).Properties.IsLeftButtonPressed)
            {
                e.Handled = true;
                BeginEdit();
            }
        };

        if (handle is not null)
        {
            handle.EnterEditMode = () =>
            {
                // Guarded here too so a second request does not reselect the text or reset the
                // width floor.
                if (!editBorder.IsVisible)
                    BeginEdit();
            };
            // No-op when not editing, so callers may call it before saving without checking state.
            handle.CommitPendingEdit = () => { if (editBorder.IsVisible) CommitNoHide(false); };
        }

        return titleBarRow;

        // Conditions the title for edit mode - floor, icon swap, TextBlock out, TextBox in,
        // then focuses the TextBox and selects its text.
        void BeginEdit()
        {
            if (editBorder.IsVisible)
                return;

            // Starts at the resting text width plus 14, so a 40px title gives a 54px floor; a
            // title wider than naturalMinWidth starts at the cap.
            editFloor = Math.Min(naturalMinWidth, titleTextBlock.Bounds.Width + 14);
            editBorder.MinWidth = editFloor;
            editIconImage.Source = activeIconSource;
            titleTextBlock.IsVisible = false;
            titleTextBox.Text = getName();
            editBorder.IsVisible = true;

            titleTextBox.Focus();
            titleTextBox.SelectAll();
        }

        // Restores the resting chrome.
        void EndEdit(bool returnFocusToOwner)
        {
            // Hiding the border and focusing the owner can raise LostFocus on the TextBox; this
            // flag makes that nested commit return at once.
            leavingEditMode = true;

            editBorder.IsVisible = false;
            titleTextBlock.IsVisible = true;
            editIconImage.Source = iconSource;

            if (returnFocusToOwner)
                owner.Focus();

            // Cleared only after the focus move, so any LostFocus it raised has already been
            // ignored.
            leavingEditMode = false;
        }

        // Commits a non-empty trimmed name, otherwise restores the current one, then ends editing.
        void CommitNoHide(bool returnFocusToOwner)
        {
            // Re-entered from LostFocus during EndEdit; without this the name would be read and
            // committed a second time.
            if (leavingEditMode)
                return;

            string? newName = titleTextBox.Text?.Trim();
            // Whitespace-only input trims to empty, so it never reaches setName and the current
            // name is put back instead.
            if (!string.IsNullOrEmpty(newName))
                setName(newName);
            else
                titleTextBox.Text = getName();
            EndEdit(returnFocusToOwner);
        }
    }
}
