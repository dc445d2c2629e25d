/*
 * Builds parts of the settings screen in code and binds them to a SettingsViewModel taken from
 * DataContext: the application-log section, the list of storages, the licence warning banner and
 * the generated share links. Each builder checks that DataContext is a SettingsViewModel, and most
 * also check their target container, before building anything. A builder then replaces its
 * container border's Child with a newly built Grid, so running it again rebuilds that part rather
 * than adding to it. The log actions read the file with ResourceManager.ReadLogFile, and each
 * reports a failure by writing to the application log and showing a message box.
 * SetupAfterInitialization attaches the licence close callback and then builds the share links and
 * the warning banner, so DataContext has to be set before it runs.
 */
using Once.CoachBoard.Data;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Infrastructure.Resources;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Controls;
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace Once.VideoAnalyser.UI.Views.Settings
{
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// Fills the given section with a three-row grid: a title, a description, and a third row
        /// shared by an "empty" message and the file list. Their visibility bindings are
        /// HasLogFiles and its negation, so only one of them shows at a time. Returns without
        /// changing the section when the section or the view model is missing. vm only serves as
        /// that guard, because the bindings resolve through the inherited DataContext.
        /// </summary>
        private void CreateApplicationLogsSection(Border section)
        {
            SettingsViewModel? vm = DataContext as SettingsViewModel;
            if (section == null || vm == null)
                return;

            Grid contentGrid = new Grid
            {
                Margin = new Thickness(25, 20, 25, 20),
                RowDefinitions = new RowDefinitions("Auto, Auto, *")
            };
            // Assigning Child replaces whatever the section held before, so calling this method
            // again rebuilds the section instead of stacking new content on the old.
            section.Child = contentGrid;

            contentGrid.Children.Add(new TextBlock
            {
                [Grid.RowProperty] = 0,
                Text = Labels.GetLabel("SettingsView_Logs_Title"),
                FontWeight = FontWeight.Bold,
                FontSize = 14
            });

            contentGrid.Children.Add(new TextBlock
            {
                [Grid.RowProperty] = 1,
                Text = Labels.GetLabel("SettingsView_Logs_Description"),
                Foreground = Application.Current?.FindResource("OnceColor-GreyLight") as IBrush,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 15)
            });

            // This message and the list below both sit in row 2, the star row, which gives them
            // whatever height the title and description leave.
            contentGrid.Children.Add(new TextBlock
            {
                [Grid.RowProperty] = 2,
                Text = Labels.GetLabel("SettingsView_Logs_Empty"),
                Foreground = Application.Current?.FindResource("OnceColor-GreyLight") as IBrush,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Top,
                [!IsVisibleProperty] = new Binding("!HasLogFiles")
            });

            ItemsControl logFilesList = new ItemsControl
            {
                [Grid.RowProperty] = 2,
                [!ItemsControl.ItemsSourceProperty] = new Binding("LogFiles"),
                [!IsVisibleProperty] = new Binding("HasLogFiles")
            };
            contentGrid.Children.Add(logFilesList);

            // The template is set after the list has been added to the grid. Each LogFileViewModel
            // item becomes a row built by CreateLogFileRow, and the null-forgiving operator
            // asserts that this call returns a control.
            logFilesList.ItemTemplate = new FuncDataTemplate<LogFileViewModel>((logFile, _) => CreateLogFileRow(logFile)!);
        }

        /// <summary>
        /// Builds a 12x12 icon inside a rounded border with a hand cursor, placed in the given grid
        /// column. The icon source joins the icon name and a colour resource with a pipe, so an
        /// icon "X" becomes "X|OnceColor-Green". Hovering swaps the icon brush to the selected
        /// green and back, and a tap awaits onTapped with this border.
        /// </summary>
        private static Border CreateLogActionButton(string icon, int column, string tooltip,
            Func<Border, Task> onTapped)
        {
            ImageControl image = new ImageControl
            {
                Source = icon + "|OnceColor-Green",
                Height = 12,
                Width = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            Border border = new Border
            {
                [Grid.ColumnProperty] = column,
                BorderBrush = Application.Current?.FindResource("OnceColor-Disabled") as IBrush,
                BorderThickness = new Thickness(1),
                Background = Brushes.Transparent,
                Padding = new Thickness(4),
                CornerRadius = new CornerRadius(5),
                Margin = new Thickness(10, 0, 0, 0),
                Child = image,
                Cursor = new Cursor(StandardCursorType.Hand)
            };

            // This is the initial tooltip; CopyLogToClipboard overwrites it on the same border and
            // then restores it.
            ToolTip.SetTip(border, tooltip);

            border.PointerEntered += (s, e) => image.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-GreenSelected");
            border.PointerExited += (s, e) => image.SetSourceBrushFromResourcesIfGeometryDrawingIconColor("OnceColor-Green");

            border.Tapped += async (s, e) =>
            {
                // Handled is set before the await, while the event is still being routed; setting
                // it after the await would come too late to stop the tap from bubbling to parent
                // controls.
                e.Handled = true;
                await onTapped(border);
            };

            return border;
        }

        /// <summary>
        /// Reads the whole log into one string first, so a read error is reported before the
        /// clipboard is touched. It then copies the text and, for 2000 ms, swaps the button's
        /// tooltip to the "copied" label before restoring the "copy" label. When no top level or
        /// clipboard is available, it returns without a message.
        /// </summary>
        private async Task CopyLogToClipboard(LogFileViewModel logFile, Border button)
        {
            string content;
            try
            {
                content = ResourceManager.ReadLogFile(logFile.FilePath);
            }
            catch (Exception ex)
            {
                // The failure is logged with the file path and also shown to the user; the method
                // then stops, so the clipboard keeps its previous contents.
                VideoAnalyserApplication.Log($"SettingsView|Cannot read log '{logFile.FilePath}': {ex.Message}");
                await VideoAnalyserApplication.DialogService.ShowOkMessageBox(
                    Labels.GetLabel("SettingsView_Error_Title"),
                    Labels.GetLabel("SettingsView_Logs_ReadFailed"));
                return;
            }

            // TopLevel.GetTopLevel gives null while the view is not attached to a window, and in
            // that case nothing is copied.
            IClipboard? clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard == null)
                return;

            await clipboard.SetTextAsync(content);

            ToolTip.SetTip(button, Labels.GetLabel("SettingsView_Logs_Copied_Tooltip"));
            ToolTip.SetIsOpen(button, true);
            // The await returns control to the UI, so the tooltip stays open for about two seconds
            // while input keeps working.
            await Task.Delay(2000);
            ToolTip.SetIsOpen(button, false);
            ToolTip.SetTip(button, Labels.GetLabel("SettingsView_Logs_Copy_Tooltip"));
        }

        /// <summary>
        /// Asks for a destination through the platform save dialog, suggesting the log's own file
        /// name and a .txt default, then writes the log text there. If the dialog is cancelled, or
        /// the chosen file has no local path, the method ends without a message.
        /// </summary>
        private async Task SaveLogToFile(LogFileViewModel logFile)
        {
            TopLevel? topLevel = TopLevel.GetTopLevel(this);
            if (topLevel == null)
                return;

            Avalonia.Platform.Storage.IStorageFile? file = await topLevel.StorageProvider.SaveFilePickerAsync(
                new Avalonia.Platform.Storage.FilePickerSaveOptions
                {
                    Title = Labels.GetLabel("SettingsView_Logs_SaveDialog_Title"),
                    SuggestedFileName = logFile.FileName,
                    DefaultExtension = "txt",
                    ShowOverwritePrompt = true,
                    FileTypeChoices = new[]
                    {
                        new Avalonia.Platform.Storage.FilePickerFileType("Log file")
                        {
                            Patterns = new[] { "*.txt" }
                        }
                    }
                });

            if (file == null)
                return;

            // TryGetLocalPath can give null for storage items that are not on the local file
            // system, and File.WriteAllText needs a real path.
            string? destinationPath = file.TryGetLocalPath();
            if (string.IsNullOrEmpty(destinationPath))
                return;

            try
            {
                // Reading and writing share one try block, so a missing source log and an
                // unwritable destination produce the same log entry and SaveFailed dialog.
                // WriteAllText replaces an existing file; the picker's overwrite prompt has
                // already asked the user about that.
                File.WriteAllText(destinationPath, ResourceManager.ReadLogFile(logFile.FilePath));
            }
            catch (Exception ex)
            {
                VideoAnalyserApplication.Log($"SettingsView|Cannot save log '{logFile.FilePath}' to '{destinationPath}': {ex.Message}");
                await VideoAnalyserApplication.DialogService.ShowOkMessageBox(
                    Labels.GetLabel("SettingsView_Error_Title"),
                    Labels.GetLabel("SettingsView_Logs_SaveFailed"));
            }
        }

        /// <summary>
        /// Runs the setup that follows loading. If the licence view model has no close callback
        /// yet, this attaches one that refreshes the licence info; the null check stops a repeat
        /// call from replacing a callback that is already set. The share links are built only when
        /// a SettingsViewModel is present, while ConstructWarningBorder is always called and does
        /// its own checks.
        /// </summary>
        private void SetupAfterInitialization()
        {
            SettingsViewModel? vm = DataContext as SettingsViewModel;
            if (vm != null)
            {
                if (vm.LicenceViewModel != null && vm.LicenceViewModel.OnClose == null)
                {
                    vm.LicenceViewModel.OnClose = msg =>
                    {
                        // The msg argument is ignored, so any close of the licence view triggers a
                        // refresh.
                        vm.RefreshLicenceInfo();
                    };
                }

                ConstructCloudLinks();
            }

            ConstructWarningBorder();
        }

        /// <summary>
        /// Builds the licence-expiry banner inside warningBorder. It first asks the licence view
        /// model to recompute the expiry warning. It then binds the border's visibility and a red,
        /// wrapping text to the warning properties, so the banner follows later changes in the view
        /// model. Nothing happens without a SettingsViewModel, a licence view model and the
        /// warningBorder control.
        /// </summary>
        private void ConstructWarningBorder()
        {
            if (this.DataContext == null)
                return;

            SettingsViewModel? vm = DataContext as SettingsViewModel;
                if(vm != null && vm.LicenceViewModel != null && warningBorder != null)
                {
                    // Runs before the bindings are created, so they read the newly computed state
                    // when first attached.
                    vm.LicenceViewModel.CheckIfLicenceIsExpiredAndSetWarningMessage();

                warningBorder.Margin = new Thickness(0, 0, 20, 0);
                warningBorder.Background = Brushes.Transparent;
                // The binding paths are relative to the inherited DataContext, so they go through
                // the settings view model to its LicenceViewModel.
                warningBorder.Bind(IsVisibleProperty, new Binding("LicenceViewModel.IsWarningMessageVisible"));

                TextBlock warningMessage = new TextBlock
                {
                    [!TextBox.TextProperty] = new Binding("LicenceViewModel.WarningMessage"),
                    FontSize = 16,
                    Foreground = Brushes.Red,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center
                };
                warningBorder.Child = warningMessage;
                }
        }

        /// <summary>
        /// Fills cloudStorage with three rows: a title, the list of configured storages, and two
        /// "add" links, one for cloud storage and one for local storage. The list binds
        /// CloudStorageSettings with vm as an explicit Source, so it does not depend on the
        /// inherited DataContext. Each row shows the storage name and, depending on the item's
        /// flags, an edit button in column 1 and a delete button in column 2; the star column
        /// pushes both buttons to the right.
        /// </summary>
        private void ConstructCloudStorage()
        {
            SettingsViewModel? vm = DataContext as SettingsViewModel;
            if (vm == null || cloudStorage == null)
                return;

            Grid contentGrid = new Grid
            {
                Margin = new Thickness(25, 20, 25, 20),
                RowDefinitions = new RowDefinitions("Auto, Auto, Auto")
            };
            cloudStorage.Child = contentGrid;

            // Only a column is set here, so the title falls into row 0 by default.
            TextBlock cloudStorageTitle = new TextBlock
            {
                [Grid.ColumnProperty] = 0,
                Text = Labels.GetLabel("SettingsView_CloudStorage_Title"),
                FontWeight = FontWeight.Bold,
                FontSize = 14,
                Margin = new Thickness(0, 0, 0, 15)
            };
            contentGrid.Children.Add(cloudStorageTitle);

            ItemsControl cloudStorageRepoList = new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = new Binding("CloudStorageSettings") { Source = vm, Mode = BindingMode.TwoWay },
                [Grid.RowProperty] = 1
            };

            // Inside this template, vm is the lambda parameter and hides the outer settings view
            // model, so Name, the flags and all handlers receive the storage item.
            cloudStorageRepoList!.ItemTemplate = new FuncDataTemplate<StorageInterfaceInAppSettingsViewModel>((vm, scope) =>
            {
                Grid rowGrid = new Grid
                {
                    Margin = new Thickness(0, 0, 0, 10),
                    Children =
                    {
                        new TextBlock
                        {
                            [Grid.ColumnProperty] = 0,
                            Text = vm.Name,
                            VerticalAlignment = VerticalAlignment.Center,
                            HorizontalAlignment = HorizontalAlignment.Left
                        }
                    },
                    ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto")
                };

                // Delete always goes in column 2. When a row has no edit button, the Auto column 1
                // collapses, so delete buttons still line up at the right edge.
                if (vm.AllowsInAppDeletion)
                {
                    Border deleteButton = new Border
                    {
                        [Grid.ColumnProperty] = 2,
                        BorderBrush = Application.Current?.FindResource("OnceColor-Red") as IBrush,
                        BorderThickness = new Thickness(1),
                        Background = Brushes.Transparent,
                        Padding = new Thickness(2),
                        CornerRadius = new CornerRadius(2),
                        Margin = new Thickness(10, 0, 0, 0),
                        Child = new AvaloniaPathIconHelper
                        {
                            Source = "DeleteIcon",
                            Stroke = Application.Current?.FindResource("OnceColor-Red") as IBrush,
                            Fill = Brushes.Transparent,
                            Height = 20,
                            Width = 20,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center
                        },
                        Cursor = new Cursor(StandardCursorType.Hand)
                    };

                    // PointerPressed fires on press rather than on release, and marking it handled
                    // keeps the press from reaching the row or the list. The hover handlers are
                    // attached to the icon, not to the border, so hover reacts only while the
                    // pointer is over the icon itself.
                    deleteButton.PointerPressed += (obj, e) =>
                    {
                        e.Handled = true;
                        DeleteCloudStorageRepoPointerPressed(vm, e);
                    };

                    (deleteButton.Child as AvaloniaPathIconHelper)!.PointerEntered += (obj, e) => DeleteCloudStorageRepoPointerEntered(vm, deleteButton, e);
                    (deleteButton.Child as AvaloniaPathIconHelper)!.PointerExited += (obj, e) => DeleteCloudStorageRepoPointerExited(vm, deleteButton, e);

                    rowGrid.Children.Add(deleteButton);
                }

                if (vm.AllowsInAppSettingsChangesInPreferences)
                {
                    Border editButton = new Border
                    {
                        [Grid.ColumnProperty] = 1,
                        BorderBrush = Application.Current?.FindResource("OnceColor-Disabled") as IBrush,
                        BorderThickness = new Thickness(1),
                        Background = Brushes.Transparent,
                        Padding = new Thickness(5, 2, 5, 2),
                        CornerRadius = new CornerRadius(3),
                        Margin = new Thickness(10, 0, 0, 0),
                        Child = new TextBlock
                        {
                            Text = Labels.GetLabel("ConfigureStoragesView_EditButton"),
                            Foreground = Application.Current?.FindResource("OnceColor-Disabled") as IBrush,
                            VerticalAlignment = VerticalAlignment.Center
                        },
                        Cursor = new Cursor(StandardCursorType.Hand)
                    };

                    // Follows the same pattern as delete: the press is handled at the border,
                    // hover is tracked on the inner text, and the handlers receive both the item
                    // and the button.
                    editButton.PointerPressed += (obj, e) =>
                    {
                        e.Handled = true;
                        EditCloudStorageRepoPointerPressed(vm, editButton, e);
                    };

                    (editButton.Child as TextBlock)!.PointerEntered += (obj, e) => EditCloudStorageRepoPointerEntered(vm, editButton, e);
                    (editButton.Child as TextBlock)!.PointerExited += (obj, e) => EditCloudStorageRepoPointerExited(vm, editButton, e);

                    rowGrid.Children.Add(editButton);
                }

                return rowGrid;
            }); 

            contentGrid.Children.Add(cloudStorageRepoList);

            //
            // Constructing the buttons to add a new cloud storage.
            //
            Grid addNewCloudStorageGrid = new Grid
            {
                [Grid.RowProperty] = 2,
                Background = Brushes.Transparent,
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
                Margin = new Thickness(0, 15, 0, 0),
            };

            // The icon source uses the same "name|colour resource" form as the log buttons and
            // starts in grey light; the hover handlers receive it together with its label.
            ImageControl addCloudIcon = new ImageControl
            {
                Source = "CloudStorageIcon|OnceColor-GreyLight",
                Width = 16,
                Height = 16,
                Margin = new Thickness(0, 0, 10, 0)
            };

            TextBlock addCloudLabel = new TextBlock
            {
                Text = Labels.GetLabel("SettingsView_CloudStorage_AddNewRepo"),
                Foreground = Application.Current?.FindResource("OnceColor-GreyLight") as IBrush,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };

            // The transparent background makes the whole panel hit-testable, including the gap
            // between icon and text. Without a background, pointer events in that gap would not
            // reach the panel.
            StackPanel addCloudContainer = new StackPanel
            {
                [Grid.ColumnProperty] = 0,
                Orientation = Orientation.Horizontal,
                Children =
                {
                    addCloudIcon,
                    addCloudLabel
                },
                Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand),
                HorizontalAlignment = HorizontalAlignment.Left
            };

            addCloudContainer.PointerEntered += (s, e) => AddCloudPointerEntered(addCloudIcon, addCloudLabel);
            addCloudContainer.PointerExited += (s, e) => AddCloudPointerExited(addCloudIcon, addCloudLabel);
            // Unlike the row buttons, this press is not marked handled.
            addCloudContainer.PointerPressed += (s, e) => AddCloudPointerPressed();

            ImageControl addLocalRepoIcon = new ImageControl
            {
                Source = "LocalStorageIcon|OnceColor-GreyLight",
                Width = 16,
                Height = 16,
                Margin = new Thickness(0, 0, 10, 0)
            };

            TextBlock addLocalRepoLabel = new TextBlock
            {
                Text = Labels.GetLabel("SettingsView_LocalStorage_AddNewRepo"),
                Foreground = Application.Current?.FindResource("OnceColor-GreyLight") as IBrush,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Mirrors the cloud link in column 1, with a 15-pixel left margin separating the two
            // links.
            StackPanel addLocalContainer = new StackPanel
            {
                [Grid.ColumnProperty] = 1,
                Orientation = Orientation.Horizontal,
                Children =
                {
                    addLocalRepoIcon,
                    addLocalRepoLabel
                },
                Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(15, 0, 0, 0)
            };

            addLocalContainer.PointerEntered += (s, e) => AddLocalStoragePointerEntered(addLocalRepoIcon, addLocalRepoLabel);
            addLocalContainer.PointerExited += (s, e) => AddLocalStoragePointerExited(addLocalRepoIcon, addLocalRepoLabel);
            addLocalContainer.PointerPressed += (s, e) => AddLocalStoragePointerPressed();

            addNewCloudStorageGrid.Children.Add(addCloudContainer);
            addNewCloudStorageGrid.Children.Add(addLocalContainer);

            contentGrid.Children.Add(addNewCloudStorageGrid);
        }

        /// <summary>
        /// Builds the share-links section: a title, a details block and the list of generated links
        /// go into a three-row grid, which then becomes cloudShareLinks' child. The generated list
        /// places itself in row 2.
        /// </summary>
        private void ConstructCloudLinks()
        {
            SettingsViewModel? vm = DataContext as SettingsViewModel;
            if (vm == null)
                return;

            Grid contentGrid = new Grid
            {
                Margin = new Thickness(25, 20, 25, 20),
                RowDefinitions = new RowDefinitions("Auto, Auto, Auto")
            };
            contentGrid.Children.Add(CloudLinksTitle());
            contentGrid.Children.Add(ConstructCloudLinksDetails());
            contentGrid.Children.Add(ConstructGeneratedLinks());

            cloudShareLinks.Child = contentGrid;
        }

        /// <summary>
        /// Returns a grid placed in row 2 that holds a list bound to GeneratedLinks, with vm as an
        /// explicit Source; each item becomes a CloudLinkRow. The false passed to FuncDataTemplate
        /// turns off recycling, so each item gets a new control instead of reusing one built for
        /// another item.
        /// </summary>
        private Grid ConstructGeneratedLinks()
        {
            SettingsViewModel? vm = DataContext as SettingsViewModel;
            Grid generatedLinkGrid = new Grid
            {
                [Grid.RowProperty] = 2,
                Margin = new Thickness(0, 0, 0, 15),
            };
            ItemsControl linkList = new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = new Binding("GeneratedLinks") { Source = vm }
            };

            generatedLinkGrid.Children.Add(linkList);

            linkList!.ItemTemplate = new FuncDataTemplate<GeneratedCloudLinksViewModel>((vm, scope) => new CloudLinkRow(vm)!, false);

            return generatedLinkGrid;
        }
    }
}
