/*
 * Handles the settings view's user interactions, mostly by reading the SettingsViewModel in the
 * view's DataContext and acting on named controls from the markup. Dropped playlist entries are
 * turned into an index pair for the view model's reorder method. Copy actions put a link or
 * machine ID on the window's clipboard and show a short-lived confirmation. Field mapping options
 * are validated before saving, and the status text reports the result. Picking a subcategory
 * scrolls to its section, marks it selected and briefly highlights its border.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Nornevia.Controls;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Controls;

namespace Once.VideoAnalyser.UI.Views.Settings
{
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// The drag payload is the dragged playlist's name, kept under this in-process format so
        /// only this process can read it.
        /// </summary>
        private static readonly DataFormat<string> PlaylistDragFormat =
            DataFormat.CreateInProcessFormat<string>("once.video-analyser.settings.default-playlist");

        /// <summary>
        /// Moves the dragged playlist to the slot of the entry it was dropped on, e.g. with [A, B,
        /// C], dragging C onto A gives oldIndex 2 and newIndex 0. Each guard returns quietly: no
        /// payload, a target without a string DataContext, a drop onto itself, an empty list or a
        /// name not in the list.
        /// </summary>
        private void DropDefaultPlaylist(object? sender, DragEventArgs e)
        {
            var fileName = e.DataTransfer.TryGetValue(PlaylistDragFormat);
            if (sender is not Control targetControl || fileName is null)
            {
                return;
            }

            var targetItem = targetControl.DataContext as string;

            if (targetItem == null)
            {
                return;
            }

            if (fileName == targetItem)
            {
                return;
            }

            // Indexes come from this list, but the move itself goes through the view model in
            // DataContext, so nothing moves when DataContext is another type.
            var playlists = SettingsViewModel.DefaultPlaylists;
            if (playlists is null || playlists.Count == 0)
            {
                return;
            }

            // IndexOf returns the first match, so duplicate names resolve to their first
            // occurrence.
            var oldIndex = playlists.IndexOf(fileName);
            var newIndex = playlists.IndexOf(targetItem);
            if (oldIndex < 0 || newIndex < 0)
            {
                return;
            }

            if (DataContext is SettingsViewModel viewModel)
            {
                viewModel.ReorderDefaultPlaylists(oldIndex, newIndex);
            }
        }

        /// <summary>
        /// Hides the status line by making it transparent and empty rather than by toggling
        /// IsVisible.
        /// </summary>
        private void HideFieldMappingOptionsInfoText()
        {
            fieldMappingOptionsInfoText.Foreground = Brushes.Transparent;
            fieldMappingOptionsInfoText.Text = "";
        }
        private void ShowHelpBtn_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            // Each tuple is title, video source and description; only the first slide has a video
            // and the rest pass an empty string. Escaped "\n" sequences in the localized
            // descriptions become real line breaks.
            var slideTexts = new List<(string Title, string Output, string Description)>
            {
                (
                    Labels.GetLabel("ApplicationTutorial_StartAnalysis_Title"),
                    "https://cdn.videoanalyser.example/assets/videos/default_telestrator_action_video.mp4",
                    Labels.GetLabel("ApplicationTutorial_StartAnalysis_Description").Replace("\\n", Environment.NewLine)
                ),
                (
                    Labels.GetLabel("ApplicationTutorial_TaggingActions_Title"),
                    string.Empty,
                    Labels.GetLabel("ApplicationTutorial_TaggingActions_Description").Replace("\\n", Environment.NewLine)
                ),
                (
                    Labels.GetLabel("ApplicationTutorial_Drawing_Title"),
                    string.Empty,
                    Labels.GetLabel("ApplicationTutorial_Drawing_Description").Replace("\\n", Environment.NewLine)
                ),
                (
                    Labels.GetLabel("ApplicationTutorial_Templates_Title"),
                    string.Empty,
                    Labels.GetLabel("ApplicationTutorial_Templates_Description").Replace("\\n", Environment.NewLine)
                ),
                (
                    Labels.GetLabel("ApplicationTutorial_Export_Title"),
                    string.Empty,
                    Labels.GetLabel("ApplicationTutorial_Export_Description").Replace("\\n", Environment.NewLine)
                ),
                (
                    Labels.GetLabel("ApplicationTutorial_LiveAnalysis_Title"),
                    string.Empty,
                    Labels.GetLabel("ApplicationTutorial_LiveAnalysis_Description").Replace("\\n", Environment.NewLine)
                ),
                (
                    Labels.GetLabel("ApplicationTutorial_CreateTactics_Title"),
                    string.Empty,
                    Labels.GetLabel("ApplicationTutorial_CreateTactics_Description").Replace("\\n", Environment.NewLine)
                ),
                (
                    Labels.GetLabel("ApplicationTutorial_Settings_Title"),
                    string.Empty,
                    Labels.GetLabel("ApplicationTutorial_Settings_Description").Replace("\\n", Environment.NewLine)
                ),
                (
                    Labels.GetLabel("ApplicationTutorial_CombineProjects_Title"),
                    string.Empty,
                    Labels.GetLabel("ApplicationTutorial_CombineProjects_Description").Replace("\\n", Environment.NewLine)
                ),
                (
                    Labels.GetLabel("ApplicationTutorial_Tags_Title"),
                    string.Empty,
                    Labels.GetLabel("ApplicationTutorial_Tags_Description").Replace("\\n", Environment.NewLine)
                )
            };

            // Show opens the window without blocking, so the settings stay usable and every press
            // opens another window.
            SlidesWithVideoWindow slideShowsWindow = new(
                "AlraLia Application Tutorial",
                slideTexts,
                "#303133"
            );

            slideShowsWindow.Show();
        }

        /// <summary>
        /// Handled is set first so the tap does not reach parent handlers; the confirmation tooltip
        /// is opened before the copy, and after the copy it is removed following a two-second
        /// pause.
        /// </summary>
        private async void GeneratedLink_Tapped(object? sender, Avalonia.Input.TappedEventArgs e)
        {
            e.Handled = true;
            if (sender is TextBlock textBlock)
            {
                if (textBlock.DataContext is GeneratedCloudLinksViewModel viewModel)
                {
                    if (!string.IsNullOrEmpty(viewModel.GeneratedLink))
                    {
                        ToolTip.SetTip(textBlock, Labels.GetLabel("GeneratedCloudLink_Copied_Tooltip"));
                        ToolTip.SetIsOpen(textBlock, true);
                        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                        if (clipboard is not null)
                        {
                            await clipboard.SetTextAsync(viewModel.GeneratedLink);
                            await Task.Delay(2000);
                            ToolTip.SetTip(textBlock, null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies the full machine ID and shows a confirmation message for three seconds. The
        /// dispatcher call is not awaited, so the handler returns at once; the message appears even
        /// when no clipboard was found.
        /// </summary>
        private void MachineIdValue_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            e.Handled = true;
            var machineId = string.Empty;
            if (this.DataContext is not null)
            {
                if (DataContext is SettingsViewModel viewModel)
                {
                    if (viewModel.LicenceViewModel != null)
                    {
                        machineId = viewModel.LicenceViewModel.GetFullMachineId();

                        if (!string.IsNullOrEmpty(machineId))
                        {
                            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
                            {
                                var clipboard = Avalonia.Controls.TopLevel.GetTopLevel(this)?.Clipboard;
                                if (clipboard is not null)
                                {
                                    await clipboard.SetTextAsync(machineId);
                                }
                                machineIdMsg.IsVisible = true;
                                machineIdMsg.Text = Labels.GetLabel("SettingsView_Licence_CopyLicenceKeyMessage");
                                await Task.Delay(3000);
                                machineIdMsg.IsVisible = false;
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Any change to the options clears the last validation or save message so it never
        /// describes older input.
        /// </summary>
        private void FieldMappingOptions_Changed(object s, EventArgs e)
        {
            HideFieldMappingOptionsInfoText();
        }

        /// <summary>
        /// ValidateData returns a label key: a non-empty key means invalid input and is shown in
        /// red. A null or empty key, which also occurs when fieldMappingOptions is null, saves and
        /// shows the green confirmation.
        /// </summary>
        private void SaveFieldMappingBtn_PointerPressed(object s, PointerPressedEventArgs e)
        {
            var validationMessageKey = fieldMappingOptions?.ValidateData();

            if (!string.IsNullOrEmpty(validationMessageKey))
            {
                fieldMappingOptionsInfoText.Foreground = Brushes.Red;
                fieldMappingOptionsInfoText.Text = Labels.GetLabel(validationMessageKey);
            }
            else
            {
                fieldMappingOptions?.SaveCurrentSetting();

                // The brush comes from the application resource "OnceColor-Green"; if it is
                // missing or not a SolidColorBrush, the cast yields null.
                fieldMappingOptionsInfoText.Foreground = Application.Current?.FindResource("OnceColor-Green") as SolidColorBrush;
                fieldMappingOptionsInfoText.Text = Labels.GetLabel("SettingsView_FieldMapping_SettingsSaved");
            }
        }

        /// <summary>
        /// The clicked control's DataContext is a SettingsSubcategory naming the section control to
        /// jump to; GetControl throws when no control with that name exists.
        /// </summary>
        public void GeneralSubcategories_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            e.Handled = true;

            if (sender is not null)
            {
                if (sender is Control control)
                {
                    if (control.DataContext is SettingsSubcategory settingsSubcategory)
                    {
                        var subcategoryToScrollTo = this.GetControl<Control>(settingsSubcategory.SubcategoryLinkControlName);

                        // The section's position in the scrolled content (its position relative to
                        // the scroll viewer plus the current offset) becomes the vertical scroll
                        // offset; the horizontal offset is kept.
                        var subcategoryControlToScrollTo = subcategoryToScrollTo.TranslatePoint(new Avalonia.Point(0, 0), settingsContentScroll);
                        if (subcategoryControlToScrollTo != null)
                        {
                            // Worked example: with Offset.Y at 300 and the section 150 below the
                            // viewer's top, the new offset is 450, putting the section at the top
                            // of the viewport.
                            settingsContentScroll.Offset = new Avalonia.Vector(settingsContentScroll.Offset.X, settingsContentScroll.Offset.Y + subcategoryControlToScrollTo.Value.Y);
                        }

                        if (this.DataContext is SettingsViewModel settingsViewModel)
                        {
                            // Keeps a single selection: every subcategory is cleared before the
                            // clicked one is marked.
                            foreach (var generalSubcategory in settingsViewModel.GeneralSubcategories)
                            {
                                generalSubcategory.IsSelected = false;
                            }

                            settingsSubcategory.IsSelected = true;
                        }

                        highLightSubcategory(subcategoryToScrollTo);

                    }
                }
            }
        }

        /// <summary>
        /// Only a Border gets highlighted, with a 2-pixel green border; its original brush comes
        /// back after two seconds. Other control types are left unchanged.
        /// </summary>
        public async void highLightSubcategory(Control c)
        {
            if (c is Border b)
            {
                var originalBrush = b.BorderBrush;
                b.BorderThickness = new Avalonia.Thickness(2);
                b.BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.Green, 1);

                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    await Task.Delay(2000);

                    // Restore original border brush
                    b.BorderBrush = originalBrush;
                });
            }
        }

        /// <summary>
        /// When a TextBox becomes visible, it gets focus and the caret moves to the end of its
        /// text, e.g. "abc" puts the caret at 3. The work is queued on the dispatcher so it runs
        /// after the visibility change has been handled.
        /// </summary>
        private void T_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property?.Name == nameof(TextBox.IsVisible))
            {
                if ((bool)e.NewValue)
                {
                    var t = sender as TextBox;

                    if(t != null)
                    {
                        Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            t.Focus();
                            t.CaretIndex = (sender as TextBox)?.Text?.Length ?? 0;
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Two checks: no character from GetInvalidFileNameChars, then a real create-and-delete of
        /// a file with that name in the temp folder. Any exception, such as a name the file system
        /// refuses, counts as invalid. When a file of that name already exists there, the trial is
        /// skipped and the name counts as valid.
        /// </summary>
        private static bool IsValidFileName(string fileName)
        {
            if (fileName.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
            {
                return false;
            }

            try
            {
                var tempFileFullName = System.IO.Path.Combine(System.IO.Path.GetTempPath(), fileName);
                if (!System.IO.File.Exists(tempFileFullName))
                {
                    System.IO.File.Create(System.IO.Path.Combine(System.IO.Path.GetTempPath(), tempFileFullName)).Dispose();
                    System.IO.File.Delete(System.IO.Path.Combine(System.IO.Path.GetTempPath(), tempFileFullName));
                }
            }
            catch
            {
                return false;
            }

            return true;
        }
    }
}
