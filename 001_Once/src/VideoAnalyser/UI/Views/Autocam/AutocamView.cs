using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.Views.Main;
using Labels = Once.VideoAnalyser.Localization.Labels;
using Microsoft.Win32;
using ResourceManager = Once.VideoAnalyser.Infrastructure.Resources.ResourceManager;
using Once.VideoAnalyser.Infrastructure.AppEditions;


namespace Once.VideoAnalyser.UI.Views.Autocam;

/// <summary>
/// Builds the Autocam page in code and handles its three kinds of clicks: launching an installed
/// Autocam or offering a download, opening a language-specific offline-processing page, and opening
/// a demo video from either sample image.
/// </summary>
public class AutocamView : UserControl
{
    /// <summary>
    /// The four control fields are assigned only inside ConstructControl, so they stay null until
    /// the constructor has called it.
    /// </summary>
    private Button offlineBtn;
    private Button openAutocamBtn;
    private ImageControl originalFootageImg;
    private ImageControl processedFootageImg;

    /// <summary>
    /// Identifier used to build the uninstall subkey names that FindAutocamWindows probes, both
    /// with and without surrounding braces and with and without an "_is1" suffix.
    /// </summary>
    private const string targetKeyName = "F0AADF9A-4F57-4A26-BECB-A95F94B8729F";
    private const string uninstallPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// Executable names tried, in this order, inside a registry InstallLocation, where the first
    /// file that exists wins. The same list is matched case-insensitively against the file name
    /// taken from DisplayIcon.
    /// </summary>
    private static readonly string[] autocamExeNames = { "AutocamGUI.exe", "Once.Autocam.exe", "GUI.exe" };
    /// <summary>
    /// Bundle names looked for under each macOS Applications root; a .app bundle is a directory,
    /// which is why FindAutocamMacOS checks Directory.Exists.
    /// </summary>
    private readonly string[] macAppNames = { "AlraLia Autocam.app" };

    #region Constructor

    public AutocamView()
    {
        // Must run before the event subscriptions below, because it creates the buttons and images
        // they attach to; swapping the order would throw a NullReferenceException.
        ConstructControl();

        DataContext = new ViewModelBase();

        openAutocamBtn.Click += OpenAutocamBtn_Click;
        offlineBtn.Click += OfflineBtn_Click;
        originalFootageImg.PointerPressed += OriginalFootageImg_PointerPressed;
        processedFootageImg.PointerPressed += ProcessedFootageImg_PointerPressed;
    }

    #endregion

    #region Construct Control

    private void ConstructControl()
    {
        Background = Brushes.Transparent;

        // The relative Source is resolved against the avares base Uri, so the stylesheet is loaded
        // from the application's own embedded resources.
        Styles.Add(new StyleInclude(new Uri("avares://AlraLia"))
        {
            Source = new Uri("/Resources/Views/AutocamViewStyles.axaml", UriKind.Relative)
        });

        // grid components definition area
        var component = new Grid
        {
            Name = "MainContainer",
            Background = Application.Current.FindResource("OnceColor-GreyDark") as IBrush
        };



        // Row 0 is a fixed 50-pixel title row. Rows 1 to 4 size to their content and hold, in
        // order, the explanation text, the picture strip, the numbered captions and the buttons.
        var lowerGrid = new Grid
        {
            Margin = new Thickness(0, 50, 0, 0),
            RowDefinitions = new RowDefinitions("50, Auto, Auto, Auto, Auto")
        };

        #region Main title

        var mainTitle = new TextBlock
        {
            Text = Labels.GetLabel("AutocamView_Label_Title"),
            FontSize = 20,
            FontWeight = FontWeight.SemiBold,
            Foreground = Application.Current.FindResource("OnceColor-Green") as IBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(50, 0, 0, 0)
        };

        Grid.SetRow(mainTitle, 0);
        lowerGrid.Children.Add(mainTitle);

        #endregion

        #region Explanation explanation

        var explanationPanel = new StackPanel
        {
            Margin = new Thickness(50, 20, 50, 50)
        };
        Grid.SetRow(explanationPanel, 1);

        explanationPanel.Children.Add(new TextBlock()
        {
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            Text = Labels.GetLabel("AutocamView_Explanation_Line1")
        });
        explanationPanel.Children.Add(new TextBlock()
        {
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            Text = Labels.GetLabel("AutocamView_Explanation_Line2")
        });
        explanationPanel.Children.Add(new TextBlock()
        {
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            Text = Labels.GetLabel("AutocamView_Explanation_Line3")
        });

        lowerGrid.Children.Add(explanationPanel);

        #endregion
        #region Beforeafter images

        // Three star-sized picture columns are separated by two fixed 100-pixel arrow columns.
        // imageLabelsGrid repeats the same definition so each caption lines up under its picture.
        var beforeAfterGrid = new Grid
        {
            Margin = new Thickness(50, 0, 50, 0),
            ColumnDefinitions = new ColumnDefinitions("*, 100, *, 100, *")
        };

        Grid.SetRow(beforeAfterGrid, 2);

        var imageFootage = new Grid();
        Grid.SetColumn(imageFootage, 0);
        imageFootage.Children.Add(new ImageControl()
        {
            Source = "avares://AlraLia/Resources/Views/Icons/AutocamView/field-football.png",
            VerticalAlignment = VerticalAlignment.Top
        });

        beforeAfterGrid.Children.Add(imageFootage);

        var imageArrow1 = new ImageControl()
        {
            Source = "avares://AlraLia/Resources/Views/Icons/AutocamView/icon-arrow-right-green.png",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(20, -20, 20, 0)
        };

        Grid.SetColumn(imageArrow1, 1);

        beforeAfterGrid.Children.Add(imageArrow1);

        // This image and processedFootageImg are the only pictures with a hand cursor, because
        // they are the only ones wired to PointerPressed handlers.
        originalFootageImg = new ImageControl()
        {
            Source = "avares://AlraLia/Resources/Views/Icons/AutocamView/footage-original-shadow.png",
            VerticalAlignment = VerticalAlignment.Top,
            Cursor = new Cursor(StandardCursorType.Hand)
        };

        Grid.SetColumn(originalFootageImg, 2);

        beforeAfterGrid.Children.Add(originalFootageImg);

        var imageArrow2 = new ImageControl()
        {
            Source = "avares://AlraLia/Resources/Views/Icons/AutocamView/icon-arrow-right-green.png",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(20, -20, 20, 0)
        };

        Grid.SetColumn(imageArrow2, 3);

        beforeAfterGrid.Children.Add(imageArrow2);

        processedFootageImg = new ImageControl()
        {
            Source = "avares://AlraLia/Resources/Views/Icons/AutocamView/footage-processed-shadow.png",
            VerticalAlignment = VerticalAlignment.Top,
            Cursor = new Cursor(StandardCursorType.Hand)
        };

        Grid.SetColumn(processedFootageImg, 4);

        beforeAfterGrid.Children.Add(processedFootageImg);

        lowerGrid.Children.Add(beforeAfterGrid);

        #endregion
        #region Image labels

        var imageLabelsGrid = new Grid
        {
            Margin = new Thickness(50, 15, 50, 20),
            ColumnDefinitions = new ColumnDefinitions("*, 100, *, 100, *")
        };

        Grid.SetRow(imageLabelsGrid, 3);

        // Columns 0, 2 and 4 are the picture columns of beforeAfterGrid; the arrow columns 1 and 3
        // stay empty here.
        AddNumberedLabel(imageLabelsGrid, 0, "1.", "AutocamView_Label_Image1");
        AddNumberedLabel(imageLabelsGrid, 2, "2.", "AutocamView_Label_Image2");
        AddNumberedLabel(imageLabelsGrid, 4, "3.", "AutocamView_Label_Image3");

        lowerGrid.Children.Add(imageLabelsGrid);

        #endregion

        #region Buttons

        // The two star rows split the leftover height above and below the buttons, so the offline
        // button (row 1) and the open button (row 2) stay together in the middle.
        var btnGrid = new Grid
        {
            Margin = new Thickness(0, 30, 0, 0),
            RowDefinitions = new RowDefinitions("1*, Auto, Auto, 1*")
        };

        Grid.SetRow(btnGrid, 4);



        #region Offline processing

        var offlineBtnGrid = new Grid
        {
            Margin = new Thickness(0, 10, 0, 0),
        };

        Grid.SetRow(offlineBtnGrid, 1);

        var offlineBtnPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top
        };

        offlineBtn = new Button
        {
            MinHeight = 40,
            Padding = new Thickness(20, 5, 20, 5)
        };

        offlineBtn.Classes.Add("Once-ButtonGreyBorder");

        offlineBtn.Content = new TextBlock()
        {
            Text = Labels.GetLabel("AutocamView_Label_OfflineProcessing"),
            HorizontalAlignment = HorizontalAlignment.Center,
            FontSize = 16,
            FontWeight = FontWeight.Bold
        };

        offlineBtnPanel.Children.Add(offlineBtn);

        offlineBtnGrid.Children.Add(offlineBtnPanel);

        btnGrid.Children.Add(offlineBtnGrid);

        #endregion
        #region Open autoc

        var openBtnGrid = new Grid
        {
            Margin = new Thickness(0, 10, 0, 0),
        };

        Grid.SetRow(openBtnGrid, 2);

        var openBtnPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top
        };

        openAutocamBtn = new Button
        {
            MinHeight = 40,
            Padding = new Thickness(20, 5, 20, 5)
        };

        openAutocamBtn.Classes.Add("Once-ButtonGreen");

        openAutocamBtn.Content = new TextBlock()
        {
            Text = Labels.GetLabel("AutocamView_Label_OpenAutocam"),
            HorizontalAlignment = HorizontalAlignment.Center,
            FontSize = 16,
            FontWeight = FontWeight.Bold
        };

        openBtnPanel.Children.Add(openAutocamBtn);

        openBtnGrid.Children.Add(openBtnPanel);

        btnGrid.Children.Add(openBtnGrid);

        #endregion

        lowerGrid.Children.Add(btnGrid);

        #endregion

        component.Children.Add(lowerGrid);

        this.Content = component;
    }

    /// <summary>
    /// Places one caption into the given column of parent: a 30-pixel column holds the green number
    /// and the rest holds the localized label text, which wraps within the star-sized picture
    /// column.
    /// </summary>
    private static void AddNumberedLabel(Grid parent, int column, string number, string labelKey)
    {
        var container = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("30, *")
        };
        Grid.SetColumn(container, column);

        var numberText = new TextBlock
        {
            Text = number,
            Foreground = Application.Current.FindResource("OnceColor-Green") as IBrush,
            HorizontalAlignment = HorizontalAlignment.Left,
            FontWeight = FontWeight.Bold,
            FontSize = 20,
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(numberText, 0);
        container.Children.Add(numberText);

        var labelText = new TextBlock
        {
            Text = Labels.GetLabel(labelKey),
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Left,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(labelText, 1);
        container.Children.Add(labelText);

        parent.Children.Add(container);
    }

    #endregion

    #region buttons

    /// <summary>
    /// The handler is async void, so any exception that leaves it cannot reach the caller. Each
    /// branch therefore catches and logs errors itself. On a platform that is neither macOS nor
    /// Windows the click does nothing.
    /// </summary>
    private async void OpenAutocamBtn_Click(object sender, RoutedEventArgs e)
    {
        // On macOS a local bundle is preferred; the download dialog is shown only when no bundle
        // is found. Only the download is inside try, so a failure while launching the bundle is
        // not caught here.
        if (OperatingSystem.IsMacOS())
        {
            var localApp = FindAutocamMacOS();
            if (localApp != null)
            {
                VideoAnalyserApplication.Log($"Autocam found, starting: {localApp}");
                TryRunAutocamMacOS(localApp);
                return;
            }

            VideoAnalyserApplication.Log("Autocam not found in Applications, offering download");
            var mainWindow = VideoAnalyserApplication.DialogService.GetViewHolder();
            try
            {
                await Downloader.DownloadAutocamAsync(new UpdateDialog(mainWindow), VideoAnalyserApplication.Log);
            }
            catch (Exception exception)
            {
                VideoAnalyserApplication.Log($"Error while downloading autocam: {exception.Message}");
            }
            return;
        }
        // On Windows the try wraps lookup, launch and download alike, so a failing Process.Start
        // is logged instead of escaping the handler.
        if (OperatingSystem.IsWindows())
        {
            try
            {
                var localApp = FindAutocamWindows();
                if (localApp != null)
                {
                    VideoAnalyserApplication.Log($"Autocam found, starting: {localApp}");
                    // UseShellExecute = true hands the path to the shell, which starts the found
                    // executable as if it had been opened from Explorer.
                    var psi = new ProcessStartInfo
                    {
                        FileName = localApp,
                        UseShellExecute = true
                    };
                    Process.Start(psi);
                    return;
                }

                VideoAnalyserApplication.Log("Autocam not found in registry, offering download");
                var mainWindow = VideoAnalyserApplication.DialogService.GetViewHolder();
                await Downloader.DownloadAutocamAsync(new UpdateDialog(mainWindow), VideoAnalyserApplication.Log);
            }
            catch (Exception exception)
            {
                VideoAnalyserApplication.Log($"Error while opening autocam: {exception.Message}");
            }
            return;
        }
    }

    private void OfflineBtn_Click(object sender, RoutedEventArgs e)
    {
        // Marks the routed click as handled so it does not bubble further up the visual tree.
        e.Handled = true;

        // The language comes from the parent's MainViewModel. If the parent is missing or has
        // another DataContext, the generic page below is opened instead.
        if(Parent != null && Parent.DataContext != null && Parent.DataContext is MainViewModel)
        {
            var viewModel = Parent.DataContext as MainViewModel;
            var langCode = viewModel.SelectedLanguage?.Culture?.TwoLetterISOLanguageName;

            // A null or empty culture code returns without opening any page at all, which differs
            // from the fallback when no view model is found.
            if (string.IsNullOrEmpty(langCode))
            {
                return;
            }

            // Only these seven two-letter codes get a language segment in the path; for example, a
            // "de-DE" culture yields "de". Every other language gets the generic page.
            switch (langCode)
            {
                case "de":
                case "fr":
                case "it":
                case "es":
                case "el":
                case "pt":
                case "pl":
                    OpenLink($"https://vendor.example/{langCode}/autocam/");
                    return;
                default:
                    OpenLink("https://vendor.example/autocam/");
                    return;
            }
        }
        OpenLink("https://vendor.example/autocam/");
    }


    // Opens a link in the browser; on failure, also copies it to the clipboard and tells the user.
    private async void OpenLink(string url)
    {
        // UrlOpener reports success as a bool; on true nothing else happens.
        if (ResourceManager.UrlOpener(url))
        {
            return;
        }

        // Set only after the clipboard write finishes, so the dialog mentions the copied link only
        // when it really was copied.
        bool copied = false;

        try
        {
            // GetTopLevel returns null while the view is not attached to a window; in that case
            // nothing is copied and only the message is shown.
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard != null)
            {
                await clipboard.SetTextAsync(url);
                copied = true;
            }
        }
        catch (Exception exception)
        {
            VideoAnalyserApplication.Log($"Could not copy the link to the clipboard: {exception.Message}");
        }

        try
        {
            // The label is a format string whose placeholder receives the url, so the user can
            // still see the link even when it was not copied.
            var message = string.Format(Labels.GetLabel("AutocamView_LinkCouldNotBeOpened"), url);
            if (copied)
            {
                message += $"\n\n{Labels.GetLabel("VideoExportProgressDialog_LinkIsCopied")}";
            }

            // Errors from the dialog are logged rather than rethrown, because an exception leaving
            // this async void method could not be caught by any caller.
            await VideoAnalyserApplication.DialogService.ShowOkMessageBox("", message);
        }
        catch (Exception exception)
        {
            VideoAnalyserApplication.Log($"Could not show the link message: {exception.Message}");
        }
    }

    #region macOS logic

    /// <summary>
    /// The path is wrapped in quotes inside the argument string, because bundle names contain
    /// spaces that the open command would otherwise split.
    /// </summary>
    private static void TryRunAutocamMacOS(string appPath)
    {
        Process.Start("open", $"\"{appPath}\"");
    }

    /// <summary>
    /// Checks standard macOS Applications folders for the Autocam app bundle.
    /// Returns absolute path or null.
    /// </summary>
    private string FindAutocamMacOS()
    {
        // Roots are searched in this order, and for each root every name in macAppNames is tried,
        // so a system-wide install is found before one in the user's home folder.
        var candidateRoots = new[]
        {
            "/Applications",
            "/System/Applications",
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "/Applications"
        };

        foreach (var root in candidateRoots)
        {
            foreach (var appName in macAppNames)
            {
                var fullPath = Path.Combine(root, appName);
                if (Directory.Exists(fullPath))
                {
                    return fullPath;
                }
            }
        }
        return null;
    }

    #endregion

    #region Windows logic

    /// <summary>
    /// The search order is hive (CurrentUser, then LocalMachine), then registry view (64-bit, then
    /// 32-bit), then the four key names, which gives at most 16 subkeys. For each subkey
    /// InstallLocation is tried before DisplayIcon, and the first file that exists is returned.
    /// </summary>
    private static string FindAutocamWindows()
    {
        // Registry access is Windows-only, so on any other system this returns null before
        // touching the registry.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        // Doubled braces in an interpolated string produce literal braces, so the first two names
        // are the identifier wrapped in "{" and "}", and the last two are the bare identifier.
        var candidateKeyNames = new[]
        {
            $"{{{targetKeyName}}}",
            $"{{{targetKeyName}}}_is1",
            $"{targetKeyName}",
            $"{targetKeyName}_is1",
        };

        var baseKeys = new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine };
        var views = new[] { RegistryView.Registry64, RegistryView.Registry32 };

        foreach (var baseKeyHive in baseKeys)
        {
            foreach (var view in views)
            {
                // The try sits inside both loops, so a failure to open one hive or view is logged
                // and the search goes on with the next one.
                try
                {
                    using var baseKey = RegistryKey.OpenBaseKey(baseKeyHive, view);
                    foreach (var name in candidateKeyNames)
                    {
                        // OpenSubKey returns null when the key is absent, and that candidate name
                        // is simply skipped.
                        using var subKey = baseKey.OpenSubKey(uninstallPath + @"\" + name);
                        if (subKey == null)
                        {
                            continue;
                        }

                        var installLoc = subKey.GetValue("InstallLocation") as string;
                        if (!string.IsNullOrEmpty(installLoc))
                        {
                            foreach (var exeName in autocamExeNames)
                            {
                                var candidate = Path.Combine(installLoc, exeName);
                                if (File.Exists(candidate))
                                {
                                    return candidate;
                                }
                            }
                        }

                        // DisplayIcon is still checked when InstallLocation is set but none of the
                        // executables exists there.
                        var displayIcon = subKey.GetValue("DisplayIcon") as string;
                        if (displayIcon != null)
                        {
                            // DisplayIcon can be "path" or "path,index" or quoted path
                            var iconPath = ParseDisplayIconPath(displayIcon);
                            // The icon path is accepted only if its file name matches one of
                            // autocamExeNames, so an entry pointing at an unrelated icon file is
                            // ignored.
                            if (iconPath != null && autocamExeNames.Contains(Path.GetFileName(iconPath), StringComparer.OrdinalIgnoreCase))
                            {
                                if (File.Exists(iconPath))
                                {
                                    return iconPath;
                                }
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    VideoAnalyserApplication.Log($"Autocam registry lookup failed for {baseKeyHive}/{view}: {exception.Message}");
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Turns a DisplayIcon value into a bare file path, or null if it cannot be parsed. For
    /// example, "\"C:\A\x.exe\",0" gives C:\A\x.exe, and "C:\A\x.exe,2" drops ",2". In
    /// "C:\A,B\x.exe" the text after the last comma is not a number, so the whole value is kept.
    /// </summary>
    private static string ParseDisplayIconPath(string displayIcon)
    {
        if (string.IsNullOrWhiteSpace(displayIcon))
        {
            return null;
        }

        // Handle quoted path like "C:\Path\To\app.exe",0
        string filePath;
        var trimmed = displayIcon.Trim();
        if (trimmed.StartsWith('"'))
        {
            // The search starts at index 1 so that the opening quote is not found again as the
            // closing one.
            var endQuote = trimmed.IndexOf('"', 1);
            if (endQuote < 0)
            {
                return null;
            }

            var after = trimmed.Substring(endQuote + 1).Trim();
            if (after.Length > 0)
            {
                // After a closing quote, only a comma followed by an integer is allowed. A lone
                // comma fails TryParse on the empty rest and, like any other trailing text,
                // returns null.
                if (after[0] != ',' || !int.TryParse(after[1..], out _))
                {
                    return null;
                }
            }

            filePath = trimmed.Substring(1, endQuote - 1);
        }
        else
        {
            var lastComma = trimmed.LastIndexOf(',');
            // lastComma > 0 excludes a comma at index 0, so a value that starts with a comma is
            // never cut down to an empty path.
            filePath = lastComma > 0 && int.TryParse(trimmed[(lastComma + 1)..], out _)
                ? trimmed.Substring(0, lastComma)
                : trimmed;
        }

        // Environment-variable references such as %ProgramFiles% are expanded before use. A value
        // that ends up empty after trimming returns null.
        filePath = Environment.ExpandEnvironmentVariables(filePath.Trim());
        return filePath.Length > 0 ? filePath : null;
    }

    #endregion

    /// <summary>
    /// Opens the demo video of processed footage. Handling the event keeps the press from bubbling
    /// to parent controls.
    /// </summary>
    private void ProcessedFootageImg_PointerPressed(object sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        e.Handled = true;
        OpenLink("https://www.youtube.com/watch?v=L_bKAZTHAH8");
    }

    /// <summary>
    /// Opens the demo video of the original footage, using the same OpenLink fallback of copying
    /// the link and showing a message.
    /// </summary>
    private void OriginalFootageImg_PointerPressed(object sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        e.Handled = true;
        OpenLink("https://www.youtube.com/watch?v=sH9sosmwoaU");
    }

    #endregion
}
