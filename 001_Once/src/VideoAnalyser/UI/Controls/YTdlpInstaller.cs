/*
 * Provides an Avalonia control that installs or updates the yt-dlp tool and shows progress as a
 * checklist of steps above a scrolling log. The constructor builds the UI in code. It then shows
 * either a single found row, when the resolver is already present, or the pending steps. Clicking
 * the main button runs InstallYTDLP, which either only updates an existing install or works
 * through the managed steps in order. Each step marks its checklist row by index and forwards tool
 * output to the log through OutputHandler. The shared installCts drives cancellation and also
 * decides whether the second button cancels or closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Localization;
using SkiaSharp;
using static Avalonia.Threading.DispatcherPriority;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>
/// Consumers listen to ComponentInstalled, which can fire several times in one run, once per
/// finished step. They also listen to CloseRequested, which the second button raises when no
/// install is running.
/// </summary>
public class YTdlpInstaller : UserControl
{
    /// <summary>
    /// Non-null only while InstallYTDLP is running. The second button's label and click behaviour
    /// both depend on it, and detaching the control cancels it.
    /// </summary>
    CancellationTokenSource? installCts;
    Button InstallButton;
    Button SecondaryButton;
    StackPanel ItemList;
    TextBlock MessageBox;
    ScrollViewer sv;

    public YTdlpInstaller()
    {
        // LoadUI must run first, because it creates InstallButton, ItemList and the other controls
        // that every later line in the constructor touches.
        LoadUI();

        // When yt-dlp is already found, one Good row replaces the step list and the main button
        // switches to the update label, since a click will then only run the update path.
        if (YtDlpManager.IsResolverInstalledFast)
        {
            var item = new ChecklistItem(Labels.GetLabel("YTDLP_Installer_FoundYtDlp"), ChecklistItem.ItemState.Good);
            AddItem(item);
            isButtonInstallButton = false;
            InstallButton.Content = updateButtonText;
        }
        else
        {
            FillChecklist();
        }

        // Cancels a running install when the control leaves the visual tree, so the background
        // steps stop together with their window.
        DetachedFromVisualTree += (_, _) => installCts?.Cancel();
    }

    public event Action? ComponentInstalled;

    void NotifyComponentInstalled() => ComponentInstalled?.Invoke();
    public event Action? CloseRequested;

    bool isProgramPreinstalled = false;
    /// <summary>
    /// Chooses which of the two labels below the main button shows; the property setters reapply
    /// it, so a label assigned after construction takes effect at once.
    /// </summary>
    bool isButtonInstallButton=true;
    String installButtonText ="Install"; 
    String updateButtonText ="Update"; 
    /// <summary>
    /// Both setters redisplay whichever label isButtonInstallButton selects, so changing the
    /// inactive label does not change what the button shows.
    /// </summary>
    public string InstallButtonText { get { return installButtonText; } set { installButtonText = value; InstallButton.Content = isButtonInstallButton? installButtonText: updateButtonText; } }
    public string UpdateButtonText { get { return updateButtonText; } set { updateButtonText = value; InstallButton.Content = isButtonInstallButton ? installButtonText : updateButtonText; } }
    /// <summary>
    /// Only the main button is toggled. The second button stays enabled throughout, so a running
    /// install can always be cancelled.
    /// </summary>
    bool AreButtonsEnabled
    {
        get => InstallButton.IsEnabled;
        set =>InstallButton.IsEnabled = value;
    }

    /// <summary>
    /// Called when installCts is created and again after it is cleared, which keeps the label in
    /// step with what a click will do.
    /// </summary>
    void UpdateSecondaryButtonRole()
    {
        SecondaryButton.Content = installCts != null
            ? Labels.GetLabel("YTDLP_Installer_CancelButtonText")
            : Labels.GetLabel("YTDLP_Installer_CloseButtonText");
    }

    #region UI
    void LoadUI()
    {
        var ContainerPanel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 10,
            Margin = new Thickness(10)
        };

        ItemList = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 5,
        };
        var list = new Border
        {
            BorderBrush = new SolidColorBrush(Avalonia.Media.Colors.Gray, 1),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10),
            Child = ItemList,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = 80,
        };


        // Log output accumulates here. It sits in a ScrollViewer with a hidden scrollbar inside a
        // fixed 120-pixel border, and AddMessage scrolls it to the end after each line.
        MessageBox = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Bottom };



        sv = new ScrollViewer
        {
            Content = MessageBox,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden,
            VerticalAlignment = VerticalAlignment.Bottom
        };

        var messageBorder = new Border
        {
            BorderBrush = new SolidColorBrush(Avalonia.Media.Colors.Gray, 1),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10),
            Child = sv,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Height = 120,
        };




        // Two equal star columns put the main button on the left and the cancel/close button on
        // the right, each centred in its half.
        var ButtonPanel = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        InstallButton = new Button { Content = installButtonText, Padding = new Thickness(15, 10), HorizontalAlignment = HorizontalAlignment.Center};
        InstallButton.Classes.Add("Once-ButtonGreen");

        Grid.SetColumn(InstallButton, 0);

        // Each click starts a fresh run of InstallYTDLP.
        InstallButton.Click += (s, e) => InstallYTDLP();
        ButtonPanel.Children.Add(InstallButton);


        SecondaryButton = new Button { Content = Labels.GetLabel("YTDLP_Installer_CloseButtonText"), Padding = new Thickness(15, 10), HorizontalAlignment = HorizontalAlignment.Center };
        SecondaryButton.Classes.Add("Once-ButtonGreen");

        Grid.SetColumn(SecondaryButton, 1);
        // While an install is running the click only signals cancellation. The running step then
        // ends through its OperationCanceledException handler.
        SecondaryButton.Click += (s, e) =>
        {
            if (installCts != null)
                installCts.Cancel();
            else
                CloseRequested?.Invoke();
        };
        ButtonPanel.Children.Add(SecondaryButton);

        ContainerPanel.Children.Add(list);
        ContainerPanel.Children.Add(messageBorder);
        ContainerPanel.Children.Add(ButtonPanel);
        Content = ContainerPanel;
    }


    /// <summary>
    /// The row order here defines the indexes 0 to 4 that RunManagedInstallAsync passes to
    /// SetItemState, so adding or reordering rows means changing those indexes too. On unsupported
    /// platforms a single Error row is shown and the install button is disabled.
    /// </summary>
    void FillChecklist()
    {
        if (OncePyManager.IsPlatformSupported)
        {
            AddItem(new ChecklistItem(Labels.GetLabel("YTDLP_Installer_StepPython"), ChecklistItem.ItemState.Waiting));
            AddItem(new ChecklistItem(Labels.GetLabel("YTDLP_Installer_StepVenv"), ChecklistItem.ItemState.Waiting));
            AddItem(new ChecklistItem(Labels.GetLabel("YTDLP_Installer_StepYtDlp"), ChecklistItem.ItemState.Waiting));
            AddItem(new ChecklistItem(Labels.GetLabel("YTDLP_Installer_StepDeno"), ChecklistItem.ItemState.Waiting));
            AddItem(new ChecklistItem(Labels.GetLabel("YTDLP_Installer_StepUpdate"), ChecklistItem.ItemState.Waiting));
        }
        else
        {
            AddItem(new ChecklistItem(Labels.GetLabel("YTDLP_Installer_NotSupported"), ChecklistItem.ItemState.Error));
            InstallButton.IsEnabled = false;
        }
    }



    void AddItem(ChecklistItem item) => ItemList.Children.Add(item);
    /// <summary>
    /// Posts the append to the UI thread at the highest dispatcher priority, so output callbacks
    /// arriving on other threads can call it. Each message is prefixed with a line break, so the
    /// log begins with an empty line.
    /// </summary>
    void AddMessage(string message)
    {
        Dispatcher.UIThread.Post(() =>
        {
            MessageBox.Text += $"\n{message}";
            sv.ScrollToEnd();
        }, MaxValue);
    }


/// <summary>
/// Runs directly rather than through the dispatcher, and it also empties the log text.
/// </summary>
void ClearItems()
    {
        ItemList.Children.Clear();
        MessageBox.Text = "";
    }


#endregion
#region installer


/// <summary>
/// The resolver check is repeated on every click, so a run after a successful install takes the
/// update-only path.
/// </summary>
async Task InstallYTDLP()
{
    installCts = new CancellationTokenSource();
    UpdateSecondaryButtonRole();
    var ct = installCts.Token;

    try
    {
        isProgramPreinstalled =YtDlpManager.IsResolverInstalledFast;
        if (isProgramPreinstalled)
        {
            ClearItems();
            AddItem(new ChecklistItem(Labels.GetLabel("YTDLP_Installer_FoundYtDlp"), ChecklistItem.ItemState.Good));
            var updateItem = new ChecklistItem(Labels.GetLabel("YTDLP_Installer_StepUpdate"), ChecklistItem.ItemState.Running);
            AddItem(updateItem);
            AddMessage(Labels.GetLabel("YTDLP_Installer_StepUpdate"));

            bool updated;
            try
            {
                // Only the updated flag of the result tuple is used; the success and output values
                // are ignored here.
                updated = (await UpdateYTDLP(ct)).updated;
            }
            catch (OperationCanceledException)
            {
                // Cancellation marks the update row as skipped and ends the run; the finally block
                // below still resets installCts.
                updateItem.State = ChecklistItem.ItemState.Skip;
                AddMessage(Labels.GetLabel("YTDLP_Installer_Cancelled"));
                return;
            }

            if (!updated)
            {
                updateItem.State = ChecklistItem.ItemState.Error;
                AddMessage(Labels.GetLabel("YTDLP_Installer_UpdateFailed"));
                return;
            }

            updateItem.State = ChecklistItem.ItemState.Good;
            NotifyComponentInstalled();
            AddMessage(Labels.GetLabel("YTDLP_Installer_AllDone"));
            // UpdateYTDLP re-enables the button in its finally block, so the button is disabled
            // again here after a successful update.
            AreButtonsEnabled = false;
            return;
        }

        // Rebuilds the five pending rows, or the single unsupported row, before the managed steps
        // mark rows by index.
        ClearItems();
        FillChecklist();
        if (OncePyManager.IsPlatformSupported)
            await RunManagedInstallAsync(ct);
    }
    finally
    {
        // installCts is cleared before the source is disposed and the label is updated. The second
        // button therefore reverts to close, and a later click raises CloseRequested instead of
        // touching the disposed source.
        var cts = installCts;
        installCts = null;
        UpdateSecondaryButtonRole();
        cts?.Dispose();
    }
}

/// <summary>
/// Throws a plain Exception when index is negative or not below the number of rows currently in
/// ItemList.
/// </summary>
void SetItemState(int index, ChecklistItem.ItemState state)
{
    if (ItemList.Children.Count <= index || index < 0)
        throw new Exception();
    var item = (ChecklistItem)ItemList.Children[index];
    item.State = state;
}

/// <summary>
/// Runs the steps strictly in order: Python, venv, yt-dlp package, Deno, then update. Each step
/// sets its row to Running, then Good, and raises ComponentInstalled; a false result is turned into
/// an exception so one catch handles both. On failure or cancellation the row is marked, the
/// install button is re-enabled for a retry, and the method returns, leaving later rows Waiting.
/// </summary>
async Task RunManagedInstallAsync(CancellationToken ct)
{
    // Stays disabled for the run; failure, cancellation or UpdateYTDLP's finally block turn it
    // back on.
    AreButtonsEnabled = false;

    // Step 0: Ensure OncePy Python is installed
    try
    {
        SetItemState(0, ChecklistItem.ItemState.Running);
        await OncePyManager.EnsurePythonInstalledAsync(OutputHandler, ct);
        SetItemState(0, ChecklistItem.ItemState.Good);
        NotifyComponentInstalled();
    }
    catch (OperationCanceledException)
    {
        UpdateCancel(0);
        return;
    }
    catch (Exception ex)
    {
        // The exception message goes to the log, so the user sees why the step stopped.
        AddMessage($"OncePy installation failed: {ex.Message}");
        SetItemState(0, ChecklistItem.ItemState.Error);
        AreButtonsEnabled = true;
        return;
    }

    // Step 1: Create venv
    try
    {
        SetItemState(1, ChecklistItem.ItemState.Running);
        var venvOk = await OncePyManager.EnsureVenvAsync(OutputHandler, ct);
        if (!venvOk)
            throw new Exception("venv creation failed");
        SetItemState(1, ChecklistItem.ItemState.Good);
        NotifyComponentInstalled();
    }
    catch (OperationCanceledException)
    {
        UpdateCancel(1);
        return;
    }
    catch (Exception ex)
    {
        AddMessage($"Virtual environment setup failed: {ex.Message}");
        SetItemState(1, ChecklistItem.ItemState.Error);
        AreButtonsEnabled = true;
        return;
    }

    // Step 2: pip install yt-dlp
    try
    {
        SetItemState(2, ChecklistItem.ItemState.Running);
        var success = await YtDlpManager.InstallYtDlpPackageAsync(OutputHandler, ct);
        if (!success)
            throw new Exception("pip install failed");
        SetItemState(2, ChecklistItem.ItemState.Good);
        NotifyComponentInstalled();
    }
    catch (OperationCanceledException)
    {
        UpdateCancel(2);
        return;
    }
    catch (Exception ex)
    {
        AddMessage($"yt-dlp installation failed: {ex.Message}");
        SetItemState(2, ChecklistItem.ItemState.Error);
        AreButtonsEnabled = true;
        return;
    }
    


    // Step 3: Deno
    try
    {
        SetItemState(3, ChecklistItem.ItemState.Running);
        var denoOk = await DenoManager.EnsureInstalledAsync(OutputHandler, ct);
        if (!denoOk)
            throw new Exception("deno install failed");
        SetItemState(3, ChecklistItem.ItemState.Good);
        NotifyComponentInstalled();
    }
    catch (OperationCanceledException)
    {
        UpdateCancel(3);
        return;
    }
    catch (Exception ex)
    {
        AddMessage($"Deno installation failed: {ex.Message}");
        SetItemState(3, ChecklistItem.ItemState.Error);
        AreButtonsEnabled = true;
        return;
    }


    // Step 4: --update
    YtDlpManager.ConfigureEnvironment();
    // The environment is configured just before this try block, outside it, so an exception from
    // that call is not caught by the handlers below.
    try
    {
        AddMessage(Labels.GetLabel("YTDLP_Installer_StepUpdate"));
        SetItemState(4, ChecklistItem.ItemState.Running);

        var updated = (await UpdateYTDLP(ct)).updated;

        if (!updated)
        {
            SetItemState(4, ChecklistItem.ItemState.Error);
            AddMessage(Labels.GetLabel("YTDLP_Installer_UpdateFailed"));
            AreButtonsEnabled = true;
            return;
        }

        SetItemState(4, ChecklistItem.ItemState.Good);
        NotifyComponentInstalled();
    }
    catch (OperationCanceledException)
    {
        UpdateCancel(4);
        return;
    }
    catch
    {
        // No message is logged here; only the row turns to Error and the button is re-enabled.
        SetItemState(4, ChecklistItem.ItemState.Error);
        AreButtonsEnabled = true;
        return;
    }

    // Reached only when all five steps succeeded. The button is disabled again because
    // UpdateYTDLP's finally block re-enabled it.
    AddMessage(Labels.GetLabel("YTDLP_Installer_AllDone"));
    AreButtonsEnabled = false;
}



/// <summary>
/// Wraps YtDlpManager.UpdateAsync, passing OutputHandler for live output and true as its second
/// argument. The main button is disabled for the call and re-enabled in finally whatever the
/// outcome, including cancellation.
/// </summary>
async Task<(bool success, bool updated, string output)> UpdateYTDLP(CancellationToken ct = default)
{
    AreButtonsEnabled = false;
    try
    {
        return await YtDlpManager.UpdateAsync(OutputHandler, true, ct: ct);
    }
    finally
    {
        AreButtonsEnabled = true;
    }
}

/// <summary>
/// Drops null or empty lines from tool output, so the log gets no blank entries beyond the line
/// breaks AddMessage adds itself.
/// </summary>
void OutputHandler(string data)
{
    if (string.IsNullOrEmpty(data))
        return;

    AddMessage(data);
}

/// <summary>
/// Static pass-through, so callers can configure the yt-dlp environment without creating the
/// control.
/// </summary>
public static void SourceEnvironment()
{
    YtDlpManager.ConfigureEnvironment();
}
/// <summary>
/// Shared cancellation path for the managed steps: the row at index becomes Skip and the button is
/// re-enabled so the user can start again.
/// </summary>
void UpdateCancel(int index)
{
    SetItemState(index, ChecklistItem.ItemState.Skip);
    AddMessage(Labels.GetLabel("YTDLP_Installer_Cancelled"));
    AreButtonsEnabled = true;
}
#endregion


#region CheckListItem

/// <summary>
/// One checklist row: a 20-pixel icon column and a text column, where setting State swaps the
/// icon's geometry and colour.
/// </summary>
class ChecklistItem : UserControl
{
    TextBlock textBlock;
    string text;
    Image image;
    ItemState state;


    public string Text
    {
        get => text;
        set
        {
            text = value;
            textBlock.Text = text;
        }
    }
    public ItemState State
    {
        get => state;
        set
        {
            // Each state change builds a new DrawingImage from the matching path data and colour.
            state = value; SetState();
        }
    }

    void SetState()
    {
        switch (state)
        {
            case ItemState.Waiting:
                {
                    image.Source = new DrawingImage
                    {
                        Drawing = new GeometryDrawing
                        {
                            Brush = new SolidColorBrush(WaitingColor),
                            Geometry = StreamGeometry.Parse(WaitingSVGData)
                        }
                    };
                    break;
                }
            case ItemState.Running:
                {
                    image.Source = new DrawingImage
                    {
                        Drawing = new GeometryDrawing
                        {
                            Brush = new SolidColorBrush(RunningColor),
                            Geometry = StreamGeometry.Parse(RunningSVGData)
                        }
                    };
                    break;
                }
            case ItemState.Good:
                {
                    image.Source = new DrawingImage
                    {
                        Drawing = new GeometryDrawing
                        {
                            Brush = new SolidColorBrush(GoodColor),
                            Geometry = StreamGeometry.Parse(GoodSVGData)
                        }
                    };
                    break;
                }
            case ItemState.Error:
                {
                    image.Source = new DrawingImage
                    {
                        Drawing = new GeometryDrawing
                        {
                            Brush = new SolidColorBrush(ErrorColor),
                            Geometry = StreamGeometry.Parse(ErrorSVGData)
                        }
                    };
                    break;
                }
            case ItemState.Skip:
                {
                    image.Source = new DrawingImage
                    {
                        Drawing = new GeometryDrawing
                        {
                            Brush = new SolidColorBrush(SkipColor),
                            Geometry = StreamGeometry.Parse(SkipSVGData)
                        }
                    };
                    break;
                }
        }
    }

    /// <summary>
    /// Waiting is the default enum value, so a new row shows the waiting icon before any state is
    /// assigned.
    /// </summary>
    public enum ItemState
    {
        Waiting,
        Running,
        Good,
        Error,
        Skip,
    }

    readonly String WaitingSVGData = "M9,4 C8.44771525,4 8,3.55228475 8,3 C8,2.44771525 8.44771525,2 9,2 L15,2 C15.5522847,2 16,2.44771525 16,3 C16,3.55228475 15.5522847,4 15,4 L13,4 L13.0000759,5.05821203 C17.2232094,5.55317407 20.5,9.14391931 20.5,13.5 C20.5,18.1944204 16.6944204,22 12,22 C7.30557963,22 3.5,18.1944204 3.5,13.5 C3.5,9.14357789 6.77730429,5.55261122 11.0009171,5.05809571 L11,4 L9,4 Z M12,6.7 C8.2444637,6.7 5.2,9.7444637 5.2,13.5 C5.2,17.2555363 8.2444637,20.3 12,20.3 C15.7555363,20.3 17.8,17.2555363 17.8,13.5 C17.8,9.7444637 15.7555363,6.7 12,6.7 Z M15.7057097,10.1147172 C15.9911246,10.4318027 15.9916097,10.9128849 15.7068343,11.230445 L12.5088385,14.7966104 C12.0118482,15.3508167 11.1596853,15.3971995 10.6054786,14.9002092 L10.5036959,14.7986315 C10.0058594,14.2452822 10.0502542,13.3931731 10.6034575,12.8950666 C10.6391037,12.8629706 10.6764378,12.8328003 10.7153008,12.8046845 L14.5962115,9.99697348 C14.9417992,9.74695222 15.4205047,9.79755182 15.7057097,10.1147172 Z";
    readonly String GoodSVGData = "M1.436,32.804C-0.263,29.088 3.927,25.101 6.894,28.036C9.855,30.966 21.45,45.903 23.325,45.903C24.913,45.903 49.916,9.742 56.589,3.275C59.904,0.062 64.491,2.806 62.641,6.79C58.008,16.768 34.016,50.739 27.864,60.61C25.915,63.738 20.784,63.358 18.671,60.208C15.109,54.899 3.811,37.997 1.436,32.804Z";
    readonly String RunningSVGData = "M14.937,56.704C12.035,60.148 18.618,65.277 21.946,62.047C26.747,57.387 50.097,34.55 50.212,32C50.316,29.687 25.572,7.024 20.037,1.728C17.34,-0.853 11.358,4.296 14.08,7.066C18.141,11.2 37.803,29.916 37.975,32C38.15,34.113 18.691,52.248 14.937,56.704Z";
    readonly String ErrorSVGData = "M18.3 5.71a1 1 0 0 0-1.41 0L12 10.59 7.11 5.7A1 1 0 0 0 5.7 7.11L10.59 12l-4.9 4.89a1 1 0 1 0 1.41 1.41L12 13.41l4.89 4.9a1 1 0 0 0 1.41-1.41L13.41 12l4.9-4.89a1 1 0 0 0-.01-1.4z";
    readonly String SkipSVGData = "M1 0L9 0C9.5522852 0 10 0.44771525 10 1C10 1.5522847 9.5522852 2 9 2L1 2C0.44771525 2 0 1.5522847 0 1C0 0.44771525 0.44771525 1.110223e-16 1 0Z";

    /// <summary>
    /// Colours are built alpha first. Every state uses 255, so all icons are fully opaque.
    /// </summary>
    readonly Color WaitingColor = new Color(255, 176, 180, 183);
    readonly Color RunningColor = new Color(255, 251, 246, 5);
    readonly Color GoodColor = new Color(255, 16, 220, 00);
    readonly Color ErrorColor = new Color(255, 251, 37, 5);
    readonly Color SkipColor = new Color(255, 5, 250, 183);

    /// <summary>
    /// LoadUI must run before SetState and the Text setter, which write to image and textBlock.
    /// SetState first draws the default Waiting icon, then assigning State redraws it for
    /// itemState.
    /// </summary>
    public ChecklistItem(string message, ItemState itemState)
    {
        LoadUI();
        SetState();
        Text = message;
        State = itemState;
    }

    /// <summary>
    /// Leaves the text unset and shows the Waiting icon.
    /// </summary>
    public ChecklistItem()
    {
        LoadUI();
        SetState();
    }

    /// <summary>
    /// Rows are 30 pixels high. The Viewbox caps the icon at 20 pixels and scales each path
    /// uniformly to fit, whatever coordinate range its data uses.
    /// </summary>
    void LoadUI()
    {
        var Panel = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("20,*"),
            Height = 30,
        };

        image = new Image
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        // Viewbox provides aspect ratio preservation
        var imageViewbox = new Viewbox
        {
            Child = image,
            MaxHeight = 20,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Stretch = Avalonia.Media.Stretch.Uniform // maintain aspect ratio
        };

        textBlock = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(5, 0, 0, 0)
        };


        Grid.SetColumn(imageViewbox, 0);
        Panel.Children.Add(imageViewbox);
        Grid.SetColumn(textBlock, 1);
        Panel.Children.Add(textBlock);

        Content = Panel;
    }



}




#endregion
}
