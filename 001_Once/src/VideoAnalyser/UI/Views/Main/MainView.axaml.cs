/*
 * Builds the application's main screen entirely in code: a left column with a logo and a list of
 * modules, a right area that shows the current view, and two empty overlay layers on top. A
 * MainViewModel is created as the DataContext, and the list's items, its selection and the right
 * area's current view all bind to it. Each list item is drawn as a TabViewControl. Two handlers on
 * that control give it an icon and title that match its module type, and stop pointer presses on
 * modules that are not available in the product.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.ViewModels;
using System;

namespace Once.VideoAnalyser.UI.Views.Main;

/// <summary>
/// Only the constructor builds UI; the two handlers are attached to each tab control that the
/// list's item template creates.
/// </summary>
public class MainView : UserControl
{
    /// <summary>
    /// Set inside the object initializer below, so it points to the live navigation control once
    /// the constructor has run.
    /// </summary>
    public ViewNavigationControl moduleNavigationControl;
    public MainView()
    {
        // The style include's base URI is given up front, and the relative Source path below is
        // resolved against it.
        this.Styles.Add(new StyleInclude(new Uri("avares://AlraLia"))
        {
            Source = new Uri($"/Resources/WndMain/WndMainStyles.axaml", UriKind.Relative)
        });
        // The bindings below to Lista2, SelectedModule and CurrentView have no explicit Source, so
        // they resolve against this inherited DataContext.
        DataContext = new MainViewModel();
        Content = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Star)
            },
            Children =
                {
                    new Grid
                    {
                        // The Auto column sizes to the left panel's content but never narrower
                        // than 274, while the Star column gives the rest of the width to the
                        // content area.
                        ColumnDefinitions =
                        {
                            new ColumnDefinition(new GridLength(1, GridUnitType.Auto)){ MinWidth = 274 },
                            new ColumnDefinition(GridLength.Star)
                        },
                        Children =
                        {
                            new Grid {Background = Brush.Parse("#303133"), Children = {
                                    new Grid {Background = Brush.Parse("#303133"), RowDefinitions
                                            =
                                            {
                                                new RowDefinition(new GridLength(64)),
                                                new RowDefinition(GridLength.Star)
                                            }, Children =
                                            {
                                               new ImageControl()
                                               {
                                                   // The value passed to ImageControl's Source is one
                                                   // pipe-separated string, in the same form that is
                                                   // later passed to StringToIImageResolver.Resolve.
                                                   Source ="OnceLogoWordmark|OnceColor-GreyLight",
                                                   Width = 90.0,
                                                   Height = 18.0,
                                                   HorizontalAlignment  = HorizontalAlignment.Center,
                                                   VerticalAlignment  = VerticalAlignment.Center,
                                                   [Grid.RowProperty] = 0
                                               },
                                               new ScrollViewer()
                                               {
                                                   Margin = new Thickness(0),
                                                   ClipToBounds = true,
                                                   VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                                   Content = new ListBox()
                                                   {
                                                       Name = "lbListDetailPages",
                                                       Background = Application.Current.FindResource("OnceColor-Grey") as IBrush,
                                                       BorderThickness  = new Thickness(0),
                                                       Focusable = false,
                                                       [!ItemsControl.ItemsSourceProperty] = new Binding("Lista2"),
                                                       [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedModule")
                                                       {
                                                           Mode = BindingMode.TwoWay,
                                                       },
                                                       [ScrollViewer.VerticalScrollBarVisibilityProperty] = ScrollBarVisibility.Auto,
                                                       Styles =
                                                       {
                                                           new Style(x => x.OfType<ListBoxItem>())
                                                           {
                                                               // Each row's IsEnabled follows IsAvailableInProduct
                                                               // on that row's item. ShowOnDisabled lets a tooltip
                                                               // still appear once the row is disabled, and the
                                                               // ":disabled" style below supplies that tooltip
                                                               // text.
                                                               Setters =
                                                               {
                                                                   new Setter(InputElement.FocusableProperty, false),
                                                                   new Setter(Layoutable.MarginProperty, new Thickness(0)),
                                                                   new Setter(InputElement.IsEnabledProperty,new Binding("IsAvailableInProduct")
                                                                   {
                                                                       Mode = BindingMode.TwoWay,
                                                                   }),
                                                                   new Setter(ToolTip.ShowOnDisabledProperty, true)
                                                               }
                                                           },
                                                           new Style(x => x.OfType<ListBoxItem>().Class(":disabled"))
                                                           {
                                                               Setters =
                                                               {
                                                                   new Setter(ToolTip.TipProperty,Labels.GetLabel("Messages_Info_UpgradeToProVersion"))
                                                               }
                                                           },
                                                           new Style(x => x.OfType<ScrollViewer>())
                                                           {
                                                               Setters =
                                                               {
                                                                   new Setter(Layoutable.MarginProperty, new Thickness(0))
                                                               }
                                                           }
                                                       },
                                                       ItemTemplate = new FuncDataTemplate<ModuleViewModel>((vm, scope) =>
                                                       {
                                                           // Passing false as the template's second argument
                                                           // turns off recycling, so each item gets a fresh
                                                           // TabViewControl and the handlers below are attached
                                                           // once per control. IsSelected is bound two-way to
                                                           // the parent found by the $parent path. IsEnabled
                                                           // binds directly to the template's own view model
                                                           // (Source = vm), not to an inherited context.
                                                           var view = new TabViewControl()
                                                           {
                                                               Name = "tabViewControl",
                                                               FontSize = 18.0,
                                                               FontWeight = FontWeight.Medium,
                                                               IconSize = 24.0,
                                                               [!TabViewControl.IsSelectedProperty] = new Binding("$parent.IsSelected")
                                                               {
                                                                   Mode = BindingMode.TwoWay,
                                                               },
                                                               [!InputElement.IsEnabledProperty] = new Binding("IsAvailableInProduct")
                                                               {
                                                                   Mode = BindingMode.TwoWay,
                                                                   Source = vm
                                                               }
                                                           };
                                                           // These handlers work on the control's DataContext
                                                           // at the time the event fires. This is why icon and
                                                           // title are reset whenever that context changes,
                                                           // rather than read once from vm.
                                                           view.PointerPressed += TabViewControl_PointerPressed;
                                                           view.DataContextChanged += TabViewControl_DataContextChanged;
                                                           // These are starting values matching the
                                                           // NEW_ANALYSIS case.
                                                           // TabViewControl_DataContextChanged overwrites them
                                                           // when the context holds one of the types it
                                                           // handles.
                                                           view.Title = Labels.GetLabel("MainWindow_Label_NewAnalysis");
                                                           // A direct cast, so a resolver result that is not a
                                                           // DrawingImage throws InvalidCastException instead
                                                           // of giving null.
                                                           view.IconSource = (DrawingImage)StringToIImageResolver.Resolve("NewProjectIcon|OnceColor-GreyLight");
                                                           return view;
                                                       }, false)
                                                   },
                                                   [Grid.RowProperty] = 1,
                                                   Styles =
                                                   {
                                                       new Style(x => x.OfType<ScrollBar>().Class("vertical").PropertyEquals(ScrollBar.IsExpandedProperty, true))
                                                       {
                                                           // The right margin of 8 applies only while the
                                                           // vertical scrollbar is expanded, and is removed
                                                           // when it collapses.
                                                           Setters =
                                                           {
                                                               new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 8, 0))
                                                           }
                                                       }
                                                   }
                                               }
                                            }},
                                },
                                [Grid.ColumnProperty] = 0
                            },
                            new Grid
                            {
                                Background = Brush.Parse("#272829"),
                                RowDefinitions =
                                {
                                    new RowDefinition(GridLength.Star)
                                },
                                Children =
                                {
                                    (moduleNavigationControl = new ViewNavigationControl {
                                         Name = "moduleNavigationControl",
                                         Focusable = false,
                                         [!ViewNavigationControl.CurrentViewProperty] = new Binding("CurrentView")
                                         {
                                             Mode = BindingMode.TwoWay,
                                         },
                                         [Grid.RowProperty] = 0
                                     }),
                                },
                                [Grid.ColumnProperty] = 1
                            }
                        },
                        [Grid.RowProperty] = 0
                    },
                    new Grid() { Name="RootOverlay", [Grid.ColumnSpanProperty] = 10, [Grid.RowSpanProperty] = 10 },
                    new Grid() { Name="OverlayGrid", [Grid.ColumnSpanProperty] = 10, [Grid.RowSpanProperty] = 10 }
                }
        };
    }
    /// <summary>
    /// Consumes presses on tabs whose module is not available. All four conditions must hold: the
    /// sender is a TabViewControl, its context is a ModuleViewModel, IsAvailableInProduct is false,
    /// and this view has a DataContext. If any one fails, the event is left as is.
    /// </summary>
    public void TabViewControl_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        if (sender is TabViewControl tabViewControl &&
        tabViewControl.DataContext is ModuleViewModel vm &&
        vm.IsAvailableInProduct == false &&
        DataContext != null)
        {
            // Marking the event handled stops handlers that ignore handled events from acting on
            // this press as it bubbles up.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Runs whenever a tab's DataContext changes. It only goes on when the new context is a
    /// ModuleViewModel, so a null or other context leaves the icon and title as they were.
    /// </summary>
    private void TabViewControl_DataContextChanged(object sender, EventArgs e)
    {
        if (sender is not TabViewControl tabViewControl ||
            tabViewControl.DataContext is not ModuleViewModel tabViewmodel)
        {
            // An early return without resetting anything: a tab whose context becomes null keeps
            // its last icon and title.
            return;
        }

        // The switch has no default case. A ViewType not listed keeps the icon and title it
        // already has, which on a fresh control are the NEW_ANALYSIS defaults set in the template.
        switch (tabViewmodel.Type)
        {
            // Sets the same values the template uses by default, so re-assigning them here has no
            // visible effect on a new control.
            case ViewType.NEW_ANALYSIS:
                // Each case runs the resolver and the label lookup again on every context change.
                // Nothing is cached between calls.
                tabViewControl.IconSource = (DrawingImage)StringToIImageResolver.Resolve("NewProjectIcon|OnceColor-GreyLight");
                tabViewControl.Title = Labels.GetLabel("MainWindow_Label_NewAnalysis");
                break;
            // Every case sets both IconSource and Title, so after any matching type the tab shows
            // a consistent pair.
            case ViewType.PROJECTS:
                tabViewControl.IconSource = (DrawingImage)StringToIImageResolver.Resolve("ProjectsTabIcon|OnceColor-GreyLight");
                tabViewControl.Title = Labels.GetLabel("MainWindow_Label_Projects");
                break;
            // The label key and the icon name differ from the enum name here. Keep the three in
            // step by hand when editing this case.
            case ViewType.COACHBOARD_PROJECTS:
                tabViewControl.IconSource = (DrawingImage)StringToIImageResolver.Resolve("CoachBoardIcon|OnceColor-GreyLight");
                tabViewControl.Title = Labels.GetLabel("MainWindow_Label_Trainings");
                break;
            // The title label key is taken as written in the code and does not follow the enum
            // name, so change it only together with the label resources.
            case ViewType.ACTIONS_AND_PLAYERS:
                tabViewControl.IconSource = (DrawingImage)StringToIImageResolver.Resolve("PlayerTabIcon|OnceColor-GreyLight");
                tabViewControl.Title = Labels.GetLabel("MainWindow_Label_Settings");
                break;
            // The icon and the label are looked up separately, so a missing resource affects only
            // one of them.
            case ViewType.VIKON:
                tabViewControl.IconSource = (DrawingImage)StringToIImageResolver.Resolve("ConvertTabIcon|OnceColor-GreyLight");
                tabViewControl.Title = Labels.GetLabel("MainWindow_Label_Vikon");
                break;
            // Follows the same pattern as the cases above, with a direct DrawingImage cast on the
            // resolver result.
            case ViewType.AUTOCAM:
                tabViewControl.IconSource = (DrawingImage)StringToIImageResolver.Resolve("AutocamIcon|OnceColor-GreyLight");
                tabViewControl.Title = Labels.GetLabel("MainWindow_Label_Autocam");
                break;
            // The last handled type. Adding a new ViewType needs a new case here, or its tab keeps
            // the default icon and title.
            case ViewType.SETTINGS:
                tabViewControl.IconSource = (DrawingImage)StringToIImageResolver.Resolve("SettingsTabIcon|OnceColor-GreyLight");
                tabViewControl.Title = Labels.GetLabel("MainWindow_Label_AppSettings");
                break;
        }
    }
}
