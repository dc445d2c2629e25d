/*
 * Builds two settings sections entirely in code: a field-mapping section and a yt-dlp section,
 * each filling a Border that the caller passes in. The field-mapping part stores its options
 * control and status line in fields of the class. Each value change writes the mapping, then
 * validates it and recolours the status line. Pressing the accept button saves, writes and then
 * starts the trajectory folder setup. The yt-dlp part is driven almost wholly by bindings to the
 * DataContext, where IsCustomResolverMode decides whether the custom-path panel or the managed
 * panel is shown.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using StorageInterfaces;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Infrastructure.Services;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Controls;

namespace Once.VideoAnalyser.UI.Views.Settings;

public partial class SettingsView : UserControl
{
    // ── SECTION: Field Mapping ──
    private void CreateFieldMappingSection(Border section)
    {
        // A null section returns before anything is built, so the fields assigned below keep their
        // previous values.
        if (section == null) return;

        // The four star rows split the height equally, one per child added below. The grid's
        // tooltip reuses the same label that row 1 displays as text.
        var panel = new Grid
        {
            Margin = new Thickness(25, 20, 0, 20),
            RowDefinitions = new RowDefinitions("*, *, *, *"),
            [ToolTip.TipProperty] = Labels.GetLabel("SettingsView_FieldMapping_Tooltip")
        };
        section.Child = panel;

        var label = new TextBlock
        {
            [Grid.RowProperty] = 0,
            Foreground = Brushes.White,
            FontSize = 14,
            Text = Labels.GetLabel("SettingsView_FieldMapping_Title"),
            FontWeight = FontWeight.Bold
        };
        panel.Children.Add(label);

        var label2 = new TextBlock
        {
            [Grid.RowProperty] = 1,
            Foreground = Brushes.White,
            Text = Labels.GetLabel("SettingsView_FieldMapping_Tooltip"),
            Margin = new Thickness(0, 10, 0, 0)
        };
        panel.Children.Add(label2);

        // Kept in a field because the handlers attached further down reach the control through it.
        fieldMappingOptions = new FieldMappingOptions
        {
            [Grid.RowProperty] = 2,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 10, 0, 0)
        };
        panel.Children.Add(fieldMappingOptions);

        // Starts with no text and default visibility. It is filled only by the ValueChanged
        // handler, so it stays blank until the first change.
        fieldMappingOptionsInfoText = new TextBlock
        {
            [Grid.RowProperty] = 3,
            Foreground = Brushes.White,
            Margin = new Thickness(0, 10, 0, 0)
        };
        panel.Children.Add(fieldMappingOptionsInfoText);

        // The write is awaited before validation runs. Branch order matters: a failed validation
        // hides the line, a matching problem wins next, then allOk, else red. Example:
        // validationSuccessful true, matchingValuesAssignedProperly true, allOk false gives the
        // red "still left to complete" text.
        fieldMappingOptions.ValueChanged += async (sender, e) =>
        {
            await FileDataManagerService.WriteFieldMapping(true);
            if (fieldMappingOptionsInfoText != null)
            {
                FileDataManagerService.FieldMappingValidationResult hasMapping = FileDataManagerService.ValidateFieldMapping();

                // A failed validation shows no error message; it only hides the status line.
                if (!hasMapping.validationSuccessful)
                {
                    fieldMappingOptionsInfoText.IsVisible = false;
                    return;
                }

                fieldMappingOptionsInfoText.IsVisible = true;

                // This check comes before allOk, so yellow is shown even when allOk is also true.
                if (!hasMapping.matchingValuesAssignedProperly)
                {
                    fieldMappingOptionsInfoText.Text = Labels.GetLabel("SettingsView_FieldMapping_MatchingFieldsIssue");
                    // If the resource is missing or is not a brush, the as-cast yields null and
                    // Foreground is set to null.
                    fieldMappingOptionsInfoText.Foreground = Application.Current?.FindResource("OnceColor-Yellow") as IBrush;
                }
                else if (hasMapping.allOk)
                {
                    // optionalsNotAssigned only picks between two success labels; both use the
                    // green brush.
                    fieldMappingOptionsInfoText.Text = Labels.GetLabel(hasMapping.optionalsNotAssigned ?
                        "SettingsView_FieldMapping_AllOkOptionalsExcluded" :
                        "SettingsView_FieldMapping_AllOk");
                    fieldMappingOptionsInfoText.Foreground = Application.Current?.FindResource("OnceColor-Green") as IBrush;
                }
                else
                {
                    fieldMappingOptionsInfoText.Text = Labels.GetLabel("SettingsView_FieldMapping_StillLeftToComplete");
                    fieldMappingOptionsInfoText.Foreground = Application.Current?.FindResource("OnceColor-Red") as IBrush;
                }
            }
        };

        // PointerPressed is used here instead of Click, so the accept logic runs on press rather
        // than on release. The choice is validated and stored first, then written to the file.
        fieldMappingOptions?.btnAcceptChanges?.AddHandler(PointerPressedEvent, async (sender, e) =>
        {
            // Unlike the ValueChanged path, the write here is called without the true argument.
            SaveFieldMappingBtn_PointerPressed(sender, e);
            await FileDataManagerService.WriteFieldMapping();
            // The direct cast throws if the grandparent is not a UserControl, and the double
            // Parent access throws if Parent is null.
            UserControl parent = (UserControl)Parent.Parent;
            // The returned value is discarded, so the handler does not wait on the folder
            // creation.
            _ = new ProgramSetup(false, parent).CreateTrajctoryFolder(Application.Current?.Resources["OnceColor-Green"] as ISolidColorBrush);
        });

        // The null-conditional assignment skips silently when either the options control or its
        // selector is null.
        fieldMappingOptions?.TerrainTypeSelector?.Width = 250;
    }

    // ── SECTION: YT-DLP ──
    private void CreateYTDLPSection(Border section)
    {
        // As in the field-mapping section, a null section means nothing is built.
        if (section == null) return;

        var panel = new StackPanel
        {
            Margin = new Thickness(25, 20, 0, 20)
        };
        section.Child = panel;

        var label1 = new TextBlock
        {
            Foreground = Brushes.White,
            FontSize = 14,
            Text = Labels.GetLabel("SettingsView_YTDLP_Title"),
            FontWeight = FontWeight.Bold
        };
        panel.Children.Add(label1);

        var label2 = new TextBlock
        {
            Foreground = Brushes.White,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0),
            Text = Labels.GetLabel("SettingsView_YTDLP_Tooltip")
        };
        panel.Children.Add(label2);

        // Only supported platforms get a toggle, two-way bound to IsCustomResolverMode. Elsewhere
        // the same title is plain text, so the mode cannot be switched from this view.
        if (OncePyManager.IsPlatformSupported)
        {
            var toggle = new ToggleSwitch
            {
                Margin = new Thickness(0, 10, 0, 0),
                Content = new TextBlock
                {
                    Text = Labels.GetLabel("SettingsView_YTDLP_CustomPathTitle"),
                    Foreground = Brushes.White,
                    FontSize = 13,
                    VerticalAlignment = VerticalAlignment.Center
                },
                [!ToggleButton.IsCheckedProperty] = new Avalonia.Data.Binding("IsCustomResolverMode") { Mode = Avalonia.Data.BindingMode.TwoWay }
            };
            panel.Children.Add(toggle);
        }
        else
        {
            panel.Children.Add(new TextBlock
            {
                Margin = new Thickness(0, 10, 0, 0),
                Foreground = Brushes.White,
                FontSize = 13,
                Text = Labels.GetLabel("SettingsView_YTDLP_CustomPathTitle")
            });
        }

        // The custom part binds visibility to IsCustomResolverMode while managedPanel binds to its
        // negation, so exactly one of the two is visible at any time.
        panel.Children.Add(CreateCustomYtDlpPathPart());

        var managedPanel = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        managedPanel[!IsVisibleProperty] = new Avalonia.Data.Binding("!IsCustomResolverMode");

        // Local function that captures managedPanel and appends one row per call, in call order.
        // The fixed 140 width on the label keeps the bound values aligned in one column.
        void AddVersionRow(string labelKey, string textBinding, string brushBinding, double topMargin)
        {
            var versionRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, topMargin, 0, 0) };
            versionRow.Children.Add(new TextBlock
            {
                Foreground = Brushes.White,
                FontSize = 13,
                Width = 140,
                VerticalAlignment = VerticalAlignment.Center,
                Text = Labels.GetLabel(labelKey)
            });
            var valueText = new TextBlock { FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
            valueText.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(textBinding));
            valueText.Bind(TextBlock.ForegroundProperty, new Avalonia.Data.Binding(brushBinding));
            versionRow.Children.Add(valueText);
            managedPanel.Children.Add(versionRow);
        }

        // The install button goes into the managed panel on every platform. The remove button and
        // the version rows are added only when the platform is supported.
        automaticYtDlpInstallInstructionsBtn = new Button
        {
            Content = Labels.GetLabel("YTDLP_AutomaticInstalationBtnLabel"),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 13,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(16, 8),
            Margin = new Thickness(0, 10, 10, 0),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        automaticYtDlpInstallInstructionsBtn.Classes.Add("Once-ButtonGreen");
        automaticYtDlpInstallInstructionsBtn.Click += AutomaticYtDlpInstallInstructionsBtn_Click;

        var actionsRow = new StackPanel { Orientation = Orientation.Horizontal };
        actionsRow.Children.Add(automaticYtDlpInstallInstructionsBtn);

        if (OncePyManager.IsPlatformSupported)
        {
            var removeYtDlpBtn = new Button
            {
                Content = Labels.GetLabel("SettingsView_YTDLP_RemoveBtnLabel"),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 13,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(16, 8),
                Margin = new Thickness(0, 10, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            removeYtDlpBtn.Classes.Add("Once-ButtonRed");
            // The button's enabled state and action come from the bound command on the
            // DataContext.
            removeYtDlpBtn.Bind(Button.CommandProperty, new Avalonia.Data.Binding("RemoveYtDlpCommand"));
            actionsRow.Children.Add(removeYtDlpBtn);
        }

        managedPanel.Children.Add(actionsRow);

        if (OncePyManager.IsPlatformSupported)
        {
            // The larger top margin of 22 separates the first version row from the buttons; the
            // next rows use 6.
            AddVersionRow("SettingsView_YTDLP_PythonVersionLabel", "PythonVersionText", "PythonVersionBrush", 22);
            AddVersionRow("SettingsView_YTDLP_DenoVersionLabel", "DenoVersionText", "DenoVersionBrush", 6);
            AddVersionRow("SettingsView_YTDLP_YtDlpVersionLabel", "YtDlpVersionText", "YtDlpVersionBrush", 6);
        }

        panel.Children.Add(managedPanel);

        // Falls back to Brushes.Red when the resource lookup returns null or a non-brush. It sits
        // outside managedPanel, so it can show in either mode.
        var ytDlpWarningText = new TextBlock
        {
            Foreground = Application.Current?.FindResource("OnceColor-Red") as IBrush ?? Brushes.Red,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        };
        ytDlpWarningText[!IsVisibleProperty] = new Avalonia.Data.Binding("ShowYtDlpVersionWarning");
        ytDlpWarningText[!TextBlock.TextProperty] = new Avalonia.Data.Binding("YtDlpVersionWarningText");
        panel.Children.Add(ytDlpWarningText);
    }

    /// <summary>
    /// Returns the panel without attaching it; the caller adds it. It is visible only while
    /// IsCustomResolverMode is true.
    /// </summary>
    private StackPanel CreateCustomYtDlpPathPart()
    {
        var part = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        part[!IsVisibleProperty] = new Avalonia.Data.Binding("IsCustomResolverMode");

        // The hint text differs when automatic installation is unsupported on this platform.
        part.Children.Add(new TextBlock
        {
            Foreground = Application.Current?.FindResource("OnceColor-GreyLight") as IBrush,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 0),
            Text = Labels.GetLabel(OncePyManager.IsPlatformSupported
                ? "SettingsView_YTDLP_CustomPathTooltip"
                : "SettingsView_YTDLP_CustomPathTooltipNoAutomatic")
        });

        // The star column gives the text box whatever width remains after the two Auto button
        // columns. MaxWidth 700 caps the row, and the box's MinWidth 320 sets its floor.
        var row = new Grid
        {
            Margin = new Thickness(0, 8, 0, 0),
            MaxWidth = 700,
            HorizontalAlignment = HorizontalAlignment.Left,
            ColumnDefinitions = new ColumnDefinitions("*, Auto, Auto")
        };

        var box = new TextBox
        {
            [Grid.ColumnProperty] = 0,
            Background = Application.Current?.FindResource("OnceColor-GreyDark") as IBrush,
            Foreground = Brushes.White,
            CaretBrush = Brushes.White,
            BorderBrush = Application.Current?.FindResource("OnceColor-GreyLight") as IBrush,
            BorderThickness = new Thickness(1),
            FontSize = 13,
            PlaceholderText = Labels.GetLabel("SettingsView_YTDLP_CustomPathPlaceholder"),
            MinWidth = 320,
            VerticalAlignment = VerticalAlignment.Center
        };
        box.Classes.Add("Once-Textbox");
        // The two-way binding pushes text into CustomYtDlpPathText as the user types. Applying the
        // path is a separate step, done through CommitCustomYtDlpPath below.
        box[!TextBox.TextProperty] = new Avalonia.Data.Binding("CustomYtDlpPathText") { Mode = Avalonia.Data.BindingMode.TwoWay };
        box.KeyDown += (s, e) =>
        {
            // Keys other than Enter return early and keep their normal text-box handling.
            if (e.Key != Key.Enter)
                return;
            // Marking Enter as handled stops the key from travelling further once the commit has
            // been triggered.
            e.Handled = true;
            (DataContext as SettingsViewModel)?.CommitCustomYtDlpPath(true);
        };
        // Commits with false whenever focus leaves. This happens even after an Enter commit, so
        // one value can be committed twice with different flags.
        box.LostFocus += (s, e) =>
        {
            (DataContext as SettingsViewModel)?.CommitCustomYtDlpPath(false);
        };
        row.Children.Add(box);

        var browseBtn = new Button
        {
            [Grid.ColumnProperty] = 1,
            Content = Labels.GetLabel("SettingsView_YTDLP_CustomPathBrowse"),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 13,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(16, 8),
            Margin = new Thickness(10, 0, 0, 0)
        };
        browseBtn.Classes.Add("Once-ButtonGreen");
        // Browsing goes through a Click handler, whereas clearing uses a bound command.
        browseBtn.Click += BrowseCustomYtDlpBtn_Click;
        row.Children.Add(browseBtn);

        var clearBtn = new Button
        {
            [Grid.ColumnProperty] = 2,
            Content = Labels.GetLabel("SettingsView_YTDLP_CustomPathClear"),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 13,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(16, 8),
            Margin = new Thickness(10, 0, 0, 0)
        };
        clearBtn.Classes.Add("Once-ButtonGreen");
        clearBtn.Bind(Button.CommandProperty, new Avalonia.Data.Binding("ClearCustomYtDlpCommand"));
        row.Children.Add(clearBtn);

        part.Children.Add(row);

        var statusText = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0)
        };
        // Both the text and the colour of the status line come from the view model, so this view
        // sets neither directly.
        statusText[!TextBlock.TextProperty] = new Avalonia.Data.Binding("CustomYtDlpStatusText");
        statusText[!TextBlock.ForegroundProperty] = new Avalonia.Data.Binding("CustomYtDlpStatusBrush");
        part.Children.Add(statusText);

        return part;
    }
}
