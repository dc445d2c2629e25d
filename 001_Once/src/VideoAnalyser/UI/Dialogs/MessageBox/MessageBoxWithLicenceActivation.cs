/*
 * A licence activation message box that shows a message, a licence token entry row, a warning line
 * and two buttons that open account and purchase links. It shares one licence activation view
 * model with the rest of the app, so the token text, warning text and visibility, and the active
 * state all come from that view model through bindings. The constructor sets the view model's
 * close callback, and that callback completes the caller's task and closes the dialog. The header
 * close button goes through the same callback. The confirm button switches between activate and
 * deactivate whenever the view model's active flag changes.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.Windows.LicenceActivation;
using ReactiveUI.Binding.ObservableForProperty;
using System.Linq;
using Avalonia.Interactivity;

namespace Once.VideoAnalyser.UI.Dialogs.MessageBox;

public class MessageBoxWithLicenceActivation : DialogBase
{
    /// <summary>
    /// Shared view model. Its close callback is overwritten by this dialog, so whatever callback it
    /// had before is replaced while the dialog exists.
    /// </summary>
    private WndLicenceActivationViewModel vm;
    private string text;
    /// <summary>
    /// Completed with true when the dialog closes through the view model's close callback, so an
    /// awaiting caller resumes.
    /// </summary>
    TaskCompletionSource<object> Result;

    public MessageBoxWithLicenceActivation(WndLicenceActivationViewModel vm, string title, string text, TaskCompletionSource<object> tcs) : base(title)
    {
        this.text = text;
        this.vm = vm;
        // A first close callback that only closes the dialog; setOnClose below replaces it with
        // one that also completes Result.
        vm.OnClose = (o) =>
        {
            VideoAnalyserApplication.DialogService.CloseDialog(null);
        };
        Result = tcs;

        // Runs before content is built, so the country is already chosen when any bound controls
        // first read it.
        fillInLicenceData();

        setOnClose();
    }

    protected override void PopulateHeaderContent(Grid headerContentGrid)
    {
        base.PopulateHeaderContent(headerContentGrid);
        // Goes through the view model's callback rather than closing directly, so a header close
        // completes Result just like a close requested by the view model.
        AddCloseButtonToHeaderContent(() =>
        {
            vm.OnClose?.Invoke(null);
        },1);
    }

    /// <summary>
    /// Preselects the country whose Name equals the user's country exactly. If no entry matches,
    /// FirstOrDefault sets SelectedCountry to null. An empty or null user country leaves the
    /// selection as it was.
    /// </summary>
    void fillInLicenceData()
    {
        string userCountry = VideoAnalyserApplication.UserBaseManager.UserCountry;

        if (!string.IsNullOrEmpty(userCountry) && vm != null)
        {
            if (vm != null)
                vm.SelectedCountry = vm.Countries
                    .Where(c => c.Name == userCountry)
                    .FirstOrDefault();
        }
    }

    /// <summary>
    /// Replaces the callback set in the constructor. TrySetResult is used so that a second close,
    /// for example header then view model, does not throw on an already completed task.
    /// </summary>
    void setOnClose()
    {
        if (vm != null)
        {
            vm.OnClose = (string msg) =>
            {
                Result.TrySetResult(true);
                VideoAnalyserApplication.DialogService.CloseDialog(null);
            };
        }
    }

    /// <summary>
    /// Builds a one-row card whose inner grid stacks the message, the token row, the warning line
    /// and the link buttons in rows 0 to 3.
    /// </summary>
    protected override void PopulateDialogContent(Grid contentGrid)
    {
        if (contentGrid == null)
        {
            return;
        }

        contentGrid.RowDefinitions = new RowDefinitions("Auto");

        var card = CreateCard();
        card.SetValue(Grid.RowProperty, 0);
        contentGrid.Children.Add(card);

        var cardGrid = new Grid()
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto")
        };

        card.Child = cardGrid;

        cardGrid.Children.Add(new TextBlock()
        {
            [Grid.RowProperty] = 0,
            FontSize = RegularTextFontSize,
            Foreground = LabelTextBlockForeground,
            FontWeight = DefaultFontWeight,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Avalonia.Thickness(0, 0, 0, 20),
            Text = text,
            TextWrapping = TextWrapping.Wrap,
        });

        // Key icon column fixed at 48 px, with the rest split 2:1. In a 600 px row that leaves
        // 552, giving 368 for the token box and 184 for the button.
        Grid gbGrid = new()
        {
            [Grid.RowProperty] = 1,
            Background = Brushes.Transparent,
            ColumnDefinitions = new ColumnDefinitions("48, 2*,*"),
            Margin = new Avalonia.Thickness(0, 0, 0, 20),
        };

        var keyBorder = new Border()
        {
            CornerRadius = new Avalonia.CornerRadius(5, 0, 0, 5),
            Background = InputFieldBackgroud,
            Child = new ImageControl()
            {
                Source = "KeyIcon|OnceColor-GreyLight",
                HorizontalAlignment = HorizontalAlignment.Center,
                Width = 16,
            },
            [Grid.ColumnProperty] = 0
        };

        gbGrid.Children.Add(keyBorder);
        
        // Two-way edits reach vm.Token through the binding. In Avalonia a MaxLength of 0 means no
        // length limit.
        textBox = new TextBox()
        {
            [!TextBox.TextProperty] = new Binding() { Source = vm, Path = nameof(vm.Token) },
            Classes = { "Once-TextboxDark", "Once-Textbox" },
            MaxLength = 0,
            Watermark = "XXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX",
            Background = InputFieldBackgroud,
            Padding = new Avalonia.Thickness(15, 0, 0, 0),
            Focusable = true,
            CornerRadius = new Avalonia.CornerRadius(0)
        };

        WindowLicenceActivation.EnableSafePaste(textBox);

        gbGrid.Children.Add(new Border()
        {
            [Grid.ColumnProperty] = 1,
            Background = InputFieldBackgroud,
            Child = textBox,
            Margin = new Avalonia.Thickness(1, 0, 0, 0)
        });
        
        // Must exist before SetButton runs, because SetButton writes to confirmBtn directly.
        confirmBtn = new Button() 
        {
            [Grid.ColumnProperty] = 2,
            MinWidth = ButtonMinWidth,
            Height = ButtonMinHeight,
            CornerRadius = new Avalonia.CornerRadius(0,5,5,0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        
        // ObservableForProperty skips the current value by default, so this call sets the initial
        // look and command, and the subscription below handles only later changes.
        SetButton(vm.IsLicenceActive);

        vm.ObservableForProperty(l => l.IsLicenceActive).Subscribe(v =>
            {
                SetButton(v.Value);
            });

        gbGrid.Children.Add(confirmBtn);

        cardGrid.Children.Add(gbGrid);

        // Shown only while the view model flags a warning, and its text follows WarningMessage.
        var messageGrid = new Border()
        {
            [Grid.RowProperty] = 2,
            Margin = new Avalonia.Thickness(0, 0, 0, 20),
            [!IsVisibleProperty] = new Binding() { Source = vm, Path = nameof(vm.IsWarningMessageVisible) },
            Child = new TextBlock()
            {
                [!TextBlock.TextProperty] = new Binding() { Source = vm, Path = nameof(vm.WarningMessage) },
                FontSize = RegularTextFontSize,
                Foreground = Brushes.Red,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
            }
        };

        cardGrid.Children.Add(messageGrid);

        var grid = new Grid() { [Grid.RowProperty] = 3, ColumnDefinitions = new ColumnDefinitions("*, *") };
        cardGrid.Children.Add(grid);

        var managementButton = new Button() 
        { 
            [Grid.ColumnProperty] = 0, 
            Content = Labels.GetLabel("WndLicenceActivationView_Button_BtnAccountManagement"),
            HorizontalAlignment = HorizontalAlignment.Right,
            MinWidth = ButtonMinWidth,
            Height = ButtonMinHeight,
            Classes = { "Once-ButtonGreenBorder" },
            Background = Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Center,
            Command = vm.OpenAccountManagmentUrlCommand,
            Margin = new Avalonia.Thickness(0,0,10,0)
        };

        var managementButton2 = new Button()
        {
            [Grid.ColumnProperty] = 1,
            Content = Labels.GetLabel("StartBuy"),
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = ButtonMinWidth,
            Height = ButtonMinHeight,
            Classes = { "Once-ButtonGreenBorder" },
            Background = Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Center,
            Command = vm.OpenLicencingUrlCommand,
            Margin = new Avalonia.Thickness(10, 0, 0, 0)
        };

        grid.Children.Add(managementButton);
        grid.Children.Add(managementButton2);
        
    }

    /// <summary>
    /// Classes are cleared first so the green and white styles never both apply. In the active
    /// state the foreground is forced to black and the button runs the deactivate command. In the
    /// inactive state the local foreground is cleared so the green style's own colour shows again,
    /// and the button runs the activate command.
    /// </summary>
    private void SetButton(bool isActive)
    {
        confirmBtn.Classes.Clear();

        if (isActive)
        {

            confirmBtn.Classes.Add("Once-ButtonWhite");
            confirmBtn.Foreground = Brushes.Black;
            confirmBtn.Content = Labels.GetLabel("StartDeactivate");
            confirmBtn.Command = vm.DeactivateLicenceCommand;
        }
        else
        {
            confirmBtn.Classes.Add("Once-ButtonGreen");
            confirmBtn.ClearValue(TemplatedControl.ForegroundProperty);
            confirmBtn.Content = Labels.GetLabel("StartActivate");
            confirmBtn.Command = vm.ActivateLicenceCommand;
        }

    }

    /// <summary>
    /// Lets the dialog size to its content within a width of 300 to 600.
    /// </summary>
    protected override void SetDialogDimensions()
    {
        MinWidth = 300;
        MaxWidth = 600;
    }

    /// <summary>
    /// Loads the licence activation window's styles so the Once-Textbox and button classes used
    /// above resolve.
    /// </summary>
    protected override void SetupStyles() => Styles.Add(new StyleInclude(new System.Uri("avares://AlraLia"))
    {
        Source = new System.Uri("avares://AlraLia/Resources/WndLicenceActivation/WndLicenceActivationStyles.axaml")
    });

    private TextBox textBox;
    private Button confirmBtn;
}
