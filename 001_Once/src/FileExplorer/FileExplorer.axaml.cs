/*
 * Builds and drives the file explorer's bottom progress panel, its breadcrumb location bar, its
 * theme recoloring and its text box styles. AddProgressBarBlock creates the hidden panel and
 * stores its parts in fields. StartProgressBar then shows the panel, replaces the shared
 * cancellation source and blocks input to controlGrid. EndProgressBar hides the panel and restores
 * input, and UpdateProgress posts bar changes to the UI thread. UpdateCurrentLocation rebuilds one
 * clickable block per path level from currentLocation, and each block also accepts drag-and-drop
 * to move or copy the selected items into its location. UpdateUITheme reapplies the current colors
 * to all of these parts.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using KeyboardNavigation = Avalonia.Input.KeyboardNavigation;
using Microsoft.VisualBasic;
using ReactiveUI;
using StorageInterfaces;
using System;
using System.Linq;
using System.Threading;


namespace FileExplorer
{
    public partial class FileExplorer_ : UserControl
    {
        /// <summary>
        /// Must run before StartProgressBar, EndProgressBar, UpdateProgress or
        /// UpdateProgressBarColors, because those use the fields assigned here. Returns the outer
        /// border for the caller to place in the layout.
        /// </summary>
        public Control AddProgressBarBlock()
        {

            // Three auto-height rows: row 0 holds the cancel button, row 1 holds the status text
            // and the percentage (left and right aligned in the same row), and row 2 holds the
            // bar.
            Grid progressBarStack = new Grid
            {
                RowDefinitions = new RowDefinitions("auto,auto,auto"),
                Margin = new Thickness(18.0, 5.0)
            };



            // The icon data sits in Tag, and the image's color is set through the UpdateIconImage
            // calls below.
            cancelTransferButtonImage = new Image
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Stretch = Stretch.Uniform,
                Tag = cancelIconSVGData,
                Margin = new Thickness(3.0)
            };
            int bsize = 20;
            // A 20 by 20 button at the right of row 0. The negative right margin of 15 pushes it
            // past the grid's edge into the 18-unit side margin of progressBarStack.
            cancelTransferButton = new Border
            {
                Width = bsize,
                Height = bsize,
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(4.0),
                Child = cancelTransferButtonImage,
                HorizontalAlignment = HorizontalAlignment.Right,
                IsHitTestVisible = true,
                Margin = new Thickness(0,0,-15,10)
                
            };
            // Pressing the button cancels whatever operation currently holds cts. Hovering swaps
            // the icon between the primary and secondary text colors.
            cancelTransferButton.PointerPressed += (s, e) => {CancelOperation();};
            cancelTransferButton.PointerEntered += (s, e) => {UpdateIconImage(cancelTransferButtonImage, PrimaryTextColor);};
            cancelTransferButton.PointerExited += (s, e) => {UpdateIconImage(cancelTransferButtonImage, SecondaryTextColor);};
            progressBarStack.Children.Add(cancelTransferButton);




            // TextBlocks
            progressBarOperationText = new TextBlock
            {
                Foreground = new SolidColorBrush(Colors.Black),
                HorizontalAlignment = HorizontalAlignment.Left,
                Text = "Copying...",
            };
            // Row 1 is shared with progressBarOperationProgress, which is right aligned, so the
            // two texts sit at opposite ends.
            Grid.SetRow(progressBarOperationText, 1);
            progressBarStack.Children.Add(progressBarOperationText);

            progressBarOperationProgress = new TextBlock
            {
                Foreground = new SolidColorBrush(Colors.Black),
                HorizontalAlignment = HorizontalAlignment.Right,
                Text = "0"
            };
            Grid.SetRow(progressBarOperationProgress, 1);
            progressBarStack.Children.Add(progressBarOperationProgress);

            // progressbar
            progressBar = new ProgressBar
            {
                Minimum = 0,
                Maximum = 1,
                Value = 0.5,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Height = 20,
                IsHitTestVisible = false,
                BorderThickness = new Thickness(1),
                Foreground = new SolidColorBrush(AccentColor),
                Margin = new Thickness(0,5,0,0)
            };
            // Maximum is 1, so progress values are fractions from 0 to 1. The initial 0.5 is reset
            // to 0 by StartProgressBar before the panel is ever shown.
            Grid.SetRow(progressBar, 2);
            progressBarStack.Children.Add(progressBar);


            // main border
            progressBarBlock = new Border
            {
                CornerRadius = new CornerRadius(10),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(15),
                Width = 600,
                Child = progressBarStack,
                IsVisible = false
            };
            // Colors the new panel at once, so it matches the theme before any UpdateUITheme call.
            UpdateProgressBarColors();
            return progressBarBlock;
        }

        /// <summary>
        /// Builds new brushes from the current theme colors. It runs on creation and again from
        /// UpdateUITheme.
        /// </summary>
        private void UpdateProgressBarColors()
        {
            progressBarBlock.Background = new SolidColorBrush(PopupColor);
            progressBarOperationText.Foreground = new SolidColorBrush(PrimaryTextColor);
            progressBarOperationProgress.Foreground = new SolidColorBrush(PrimaryTextColor);

            progressBar.Foreground = new SolidColorBrush(AccentColor);
            progressBar.Background = new SolidColorBrush(HoverBackgroundColor);


            UpdateIconImage(cancelTransferButtonImage, SecondaryTextColor);

        }

        private void CancelOperation()
        {
            // The token is cancelled first, so running work sees the cancellation before the UI is
            // reset.
            cts.Cancel();
            // The flag is read before EndProgressBar, because EndProgressBar sets it to false.
            // After a cancelled transfer the list is refreshed, and after a cancelled list load it
            // is not.
            bool wasLoadingFilelist = activelyLoadingFileList;
            EndProgressBar();
            if (!wasLoadingFilelist)
            {
                RefreshList();
            }


        }

        private void StartProgressBar(string state)
        {
            // Overwrite is needed here: without it, the check in UpdateProgress would keep a
            // higher value left over from the last operation.
            UpdateProgress(0, true);
            // The old source is cancelled before being replaced, so an earlier operation still
            // holding the old token also stops.
            cts.Cancel();
            cts = new CancellationTokenSource();
            progressBarOperationText.Text = state;
            progressBarBlock.IsVisible = true;
            // Disabling hit testing blocks clicks during the operation, and it also makes
            // ProcesKeyBoardInput false.
            controlGrid.IsHitTestVisible = false;
        }


        private void EndProgressBar()
        {
            // Clearing the flag here means any later cancel is treated as a transfer cancel, which
            // triggers a refresh.
            activelyLoadingFileList = false;
            controlGrid.IsHitTestVisible = true;
            progressBarBlock.IsVisible = false;
            UpdateProgress(0, true);

        }
        /// <summary>
        /// Queues the change on the UI thread, so background work may call it directly. Without
        /// overwrite, smaller values are ignored and the bar never moves back: 0.4 after 0.6 is
        /// dropped. The text rounds the value, so 0.456 becomes 45.6 and shows as "46%".
        /// </summary>
        private void UpdateProgress(double value, bool overwrite = false)
        {
          
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (!overwrite && value < progressBar.Value)
                {
                    return;
                }
                progressBar.Value = value;
                progressBarOperationProgress.Text = (value * 100).ToString("0") + "%";
            });
        }

        private void EnableDisableNavigationButton(Border button, bool isEnabled)
        {
            // Tag must hold the button's Image. The method returns early when there is no tag or
            // the state is already set, which skips a redundant icon update.
            if (button.Tag == null || button.IsEnabled == isEnabled)
            {
                return;
            }
            button.IsEnabled = isEnabled;
            Image imageControl = (Image)button.Tag;
            // The image's IsEnabled is set as well as the button's before its icon is updated.
            imageControl.IsEnabled = isEnabled;
            UpdateIconImage(imageControl);
        }

        /// <summary>
        /// Reapplies the current theme colors to all of the control's parts, including rebuilding
        /// the text box styles and the progress panel brushes.
        /// </summary>
        private void UpdateUITheme()
        {
            UpdateIconImage(backButtonImage);
            UpdateIconImage(forwardButtonImage);
            UpdateIconImage(upButtonImage);
            UpdateIconImage(reloadButtonImage);
            UpdateIconImage(newFolderImage);
            UpdateIconImage(filterButtonImage);
            UpdateIconImage(filterOptionsButtonImage);
            UpdateSearcIcon();
            // One brush instance is created here and shared by every button border, the search
            // box, the header separator and related parts.
            backButton.BorderBrush = new SolidColorBrush(SecondaryTextColor);
            forwardButton.BorderBrush = backButton.BorderBrush;
            upButton.BorderBrush = backButton.BorderBrush;
            reloadButton.BorderBrush = backButton.BorderBrush;
            newFolderButton.BorderBrush = backButton.BorderBrush;
            filterButton.BorderBrush = backButton.BorderBrush;
            filterOptionsButton.BorderBrush = backButton.BorderBrush;
            searchBox.BorderBrush = backButton.BorderBrush;
            filterOptionsListBorder.Background = new SolidColorBrush(PopupColor);
            UpdateFilterToggleButtonUI();
            UpdateFilterListUI();
            UpdateColumnTitle(NameColumnGroup);
            UpdateColumnTitle(DateCreatedColumnGroup);
            UpdateColumnTitle(DateModifiedColumnGroup);
            ExtraColumnTitle.Foreground = new SolidColorBrush(primaryTextColor);
            MoreOptionsColumnTitle.Foreground = new SolidColorBrush(primaryTextColor);
            listHeaderSeperator.Background = backButton.BorderBrush;
            UpdateCurrentLocation();
            ApplyTextBoxStyle();
            UpdateProgressBarColors();

        }

        private void UpdateNavigationButtons()
        {
            // Back is enabled when index > 0, and forward when a later entry exists. With 3
            // entries, index 1 gives 1 < 2 (enabled), and index 2 gives 2 < 2 (disabled). Up is
            // disabled at a root.
            EnableDisableNavigationButton(backButton, historyIndex > 0);
            EnableDisableNavigationButton(forwardButton, historyIndex < navigationHistory.Count - 1);
            EnableDisableNavigationButton(upButton, !currentLocation.IsRoot);
        }

        // textboxes
        private void ApplyTextBoxStyle()
        {

            // The styles are rebuilt as new objects on every call, so the previous instances must
            // be removed or they would pile up. On the first call nothing has been added yet, so
            // removal is skipped.
            if (!firstLoad)
            {
                Styles.Remove(normalTextBoxStyle);
                Styles.Remove(pointeroverTextBoxStyle1);
                Styles.Remove(pointeroverTextBoxStyle2);
                Styles.Remove(focusWithinTextBoxStyle1);
                Styles.Remove(focusWithinTextBoxStyle2);
                Styles.Remove(watermarkTextBoxStyle2);
                Styles.Remove(watermarkTextBoxStyle3);
                Styles.Remove(invalidTextBoxStyle);
            }

            UpdateTextBoxStyle();
            firstLoad = false;

            // Added after UpdateTextBoxStyle, so the added instances carry the current colors.
            Styles.Add(normalTextBoxStyle);
            Styles.Add(pointeroverTextBoxStyle1);
            Styles.Add(pointeroverTextBoxStyle2);
            Styles.Add(focusWithinTextBoxStyle1);
            Styles.Add(focusWithinTextBoxStyle2);
            Styles.Add(watermarkTextBoxStyle2);
            Styles.Add(watermarkTextBoxStyle3);
            Styles.Add(invalidTextBoxStyle);
        }
        /// <summary>
        /// Creates eight styles from the current theme colors, and they take effect only once
        /// ApplyTextBoxStyle adds them. Selectors on the TextBox itself set text and caret colors,
        /// Template().OfType&lt;Border&gt; targets the template's border, and
        /// Template().OfType&lt;TextBlock&gt; targets the placeholder text.
        /// </summary>
        private void UpdateTextBoxStyle()
        {
            normalTextBoxStyle = new Style(x => x.OfType<TextBox>())
            {
                Setters =
                {
                    new Setter(TextBox.ForegroundProperty, new SolidColorBrush(SecondaryTextColor)),
                    new Setter(TextBox.BackgroundProperty, Brushes.Transparent),
                    new Setter(TextBox.BorderBrushProperty, new SolidColorBrush(SecondaryTextColor)),
                    new Setter(TextBox.PlaceholderForegroundProperty, new SolidColorBrush(SecondaryTextColor))
                }
            };
            pointeroverTextBoxStyle1 = new Style(x => x.OfType<TextBox>().Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TextBox.ForegroundProperty, new SolidColorBrush(PrimaryTextColor)),
                    new Setter(TextBox.CaretBrushProperty, new SolidColorBrush(AccentColor))
                }
            };
            pointeroverTextBoxStyle2 = new Style(x => x.OfType<TextBox>().Class(":pointerover").Template().OfType<Border>())
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Brushes.Transparent),
                    new Setter(Border.BorderBrushProperty, new SolidColorBrush(PrimaryTextColor))
                }
            };
            focusWithinTextBoxStyle1 = new Style(x => x.OfType<TextBox>().Class(":focus"))
            {
                Setters =
                {
                    new Setter(TextBox.ForegroundProperty, new SolidColorBrush(PrimaryTextColor)),
                    new Setter(TextBox.CaretBrushProperty, new SolidColorBrush(AccentColor))
                }
            };
            focusWithinTextBoxStyle2 = new Style(x => x.OfType<TextBox>().Class(":focus").Template().OfType<Border>())
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Brushes.Transparent),
                    new Setter(Border.BorderBrushProperty, new SolidColorBrush(AccentColor))
                }
            };
            // Uses a plain class, not a pseudo-class, so any TextBox given the "invalid" class
            // gets a fixed red border whatever the theme.
            invalidTextBoxStyle = new Style(x => x.OfType<TextBox>().Class("invalid").Template().OfType<Border>())
            {
                Setters =
                {
                    new Setter(Border.BorderBrushProperty, new SolidColorBrush(Color.Parse("#EC2310")))
                }
            };
            watermarkTextBoxStyle2 = new Style(x => x.OfType<TextBox>().Class(":pointerover").Template().OfType<TextBlock>())
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, new SolidColorBrush(SecondaryTextColor)),
                }
            };
            watermarkTextBoxStyle3 = new Style(x => x.OfType<TextBox>().Class(":focus").Template().OfType<TextBlock>())
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, new SolidColorBrush(SecondaryTextColor)),
                }
            };
        }

        // Locationbar
        private void UpdateCurrentLocation()
        {
            // The bar is rebuilt from scratch on every call.
            pathBoxContent.Children.Clear();

            // With an empty PathRootName the root block itself reads "/", so no separator is
            // placed before the first segment. For segments ["a","b"] the blocks are "/", "a",
            // separator, "b". With a root name "R" they are "R", separator, "a", separator, "b".
            bool isFirst = PathRootName == string.Empty; // if there is no path root name show first location block

            // get root storageLocation
            StoragePath rootLocation = currentLocation;
            // Walks up through Directory until it reaches a location with IsRoot set, which
            // becomes the first block's target.
            while (!rootLocation.IsRoot)
            {
                rootLocation = rootLocation.Directory;
            }
            pathBoxContent.Children.Add(AddPathBlock(PathRootName != string.Empty? PathRootName : "/", rootLocation));

            foreach (string dirString in currentLocation.Segments)
            {
                if (!isFirst)
                {
                    pathBoxContent.Children.Add(new TextBlock
                    {
                        Text = "/",
                        Foreground = new SolidColorBrush(secondaryTextColor),
                        VerticalAlignment = VerticalAlignment.Center,
                        FontSize = 25
                    });
                }
                isFirst = false;
                // Each block's location is the root plus the segments so far, so clicking the "a"
                // block navigates to root/a.
                rootLocation = rootLocation.Append(dirString);
                pathBoxContent.Children.Add(AddPathBlock(dirString, rootLocation));

            }

        }



        /// <summary>
        /// The StoragePath is stored in Tag, where the click and drop handlers read it back.
        /// </summary>
        private Border AddPathBlock(string name, StoragePath location)
        {

            TextBlock textBlock = new()
            {
                Text = name,
                IsHitTestVisible = false,
                Foreground = new SolidColorBrush(secondaryTextColor),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(3, 0)
            };

            Border border = new()
            {
                Background = Brushes.Transparent,
                IsHitTestVisible = true,
                Child = textBlock,
                VerticalAlignment = VerticalAlignment.Stretch,
                Margin = new Thickness(1, 1),
                CornerRadius = new CornerRadius(buttonCornerRadius),
                Tag = location
            };



            // Hover effect
            border.PointerEntered += PathBlock_HighlightChange;
            border.PointerExited += PathBlock_HighlightChange;

            // Click event (navigate to this path)
            border.PointerPressed += PathBlock_PointerPressed;

            // support dran and drop
            #region dran and drop
            Avalonia.Input.DragDrop.SetAllowDrop(border, true);
            // The async lambda awaits PathBlock_OnDrop, so the progress panel stays up until the
            // move or copy finishes.
            Avalonia.Input.DragDrop.AddDropHandler(border, async (s, e) =>
            {
                await PathBlock_OnDrop(s, e);
            });
            Avalonia.Input.DragDrop.AddDragEnterHandler(border, PathBlock_OnDragEnter);
            Avalonia.Input.DragDrop.AddDragLeaveHandler(border, PathBlock_OnDragLeave);
            Avalonia.Input.DragDrop.AddDragOverHandler(border, PathBlock_OnDragOver);
            #endregion




            return border;
        }




        //PathBlock callbacks
        private void PathBlock_HighlightChange(object? sender, PointerEventArgs e)
        {
            // Used for both pointer enter and pointer exit, and IsPointerOver tells which one
            // happened.
            if (sender == null) { return; }
            Border border = (Border)sender;

            PathBlockHighlight(border, border.IsPointerOver);
        }
        private void PathBlock_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            if (sender == null) { return; }

            Border border = (Border)sender;
            if (border.Tag == null) { return; }

            // Navigates to the location stored in the clicked block.
            StoragePath location = (StoragePath)border.Tag;
            LoadStoragePath(location, true, true, false);

        }

        /// <summary>
        /// Ctrl held at drop means copy, otherwise move. The items selected in mainFileExplorer go
        /// to the block's location under the progress panel, then ClearCash is called for the
        /// target.
        /// </summary>
        private async System.Threading.Tasks.Task PathBlock_OnDrop(object sender, DragEventArgs e)
        {


            // Ignores drops whose data lacks the explorer's own DragAndDropFormat.
            if (!e.DataTransfer.Formats.Contains(DragAndDropFormat) || sender == null)
            {
                return;
            }

            var border = (Border)sender;
            bool copy = e.KeyModifiers.HasFlag(KeyModifiers.Control);
            var target = (StoragePath)border.Tag;


            StartProgressBar(copy ? CopyStatusText : MoveStatusText);
            await MoveCopyListLocal(mainFileExplorer.SelectedItems(), target, copy);
            mainFileExplorer.ClearCash(target);

            EndProgressBar();
        }

        /// <summary>
        /// The highlight appears only for drags carrying the explorer's own format.
        /// </summary>
        private void PathBlock_OnDragEnter(object? sender, DragEventArgs e)
        {
            if (!e.DataTransfer.Formats.Contains(DragAndDropFormat) || sender == null)
            {
                return;
            }
            var border = (Border)sender;

            PathBlockHighlight(border, true);

        }

        /// <summary>
        /// Mirrors PathBlock_OnDragEnter: only drags in the explorer's own format clear the
        /// highlight.
        /// </summary>
        private void PathBlock_OnDragLeave(object? sender, DragEventArgs e)
        {
            if (!e.DataTransfer.Formats.Contains(DragAndDropFormat) || sender == null)
            {
                return;
            }
            var border = (Border)sender;

            PathBlockHighlight(border, false);

        }

        /// <summary>
        /// The feedback matches the choice in PathBlock_OnDrop: Copy with Ctrl, Move without it,
        /// and None for data in any other format.
        /// </summary>
        private void PathBlock_OnDragOver(object? sender, DragEventArgs e)
        {
            var effect = e.KeyModifiers.HasFlag(KeyModifiers.Control) ? DragDropEffects.Copy : DragDropEffects.Move;
            e.DragEffects = e.DataTransfer.Formats.Contains(DragAndDropFormat) ? effect: DragDropEffects.None ;
        }

        /// <summary>
        /// The child is cast to TextBlock, as built by AddPathBlock.
        /// </summary>
        private void PathBlockHighlight(Border border, bool highlight)
        {

            border.Background = highlight ? new SolidColorBrush(hoverBackgroundColor) : Brushes.Transparent;

            if (border.Child == null) { return; }
            ((TextBlock)border.Child).Foreground = new SolidColorBrush(highlight ? accentColor : secondaryTextColor);
        }


        /// <summary>
        /// Keys are processed only when listening is enabled, no rename is active, the search box
        /// is unfocused and no progress operation has locked controlGrid.
        /// </summary>
        private bool ProcesKeyBoardInput { get => ListenToKeyBoardInput && !isRenameActive && !searchBox.IsFocused && controlGrid.IsHitTestVisible; }
    }
}
