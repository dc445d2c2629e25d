/*
 * Builds a new-analysis-project overlay entirely in code, with a name text box, a start button, a
 * back icon and a horizontally scrolling list of analysis projects. Each project shows import
 * checkboxes and a nested tree of action groups, actions and sub-actions. The constructor first
 * registers shared resources and styles, then builds the visual tree, then starts tracking the
 * DataContext. Nearly everything reaches the view model through bindings resolved against the
 * DataContext. Only the back icon calls the view model directly, through the cached field. The
 * item templates nest from project to action group to action to an inline sub-action template.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.ViewModels;
using Once.VideoAnalyser.UI.Views.Draw;
using System;

namespace Once.VideoAnalyser.UI.Dialogs.NewAnalysisProject
{
    /// <summary>
    /// Overlay view whose controls are bound to property names of its DataContext and, inside the
    /// lists, of each item's view model, so those names must match the view model members.
    /// </summary>
    public class NewAnalysisProjectDialog : UserControl
    {
        /// <summary>
        /// Cached typed DataContext, refreshed on every DataContext change; it is null until then
        /// and whenever the DataContext is not a NewAnalysisProjectDialogViewModel.
        /// </summary>
        private NewAnalysisProjectDialogViewModel _viewModel;

        public NewAnalysisProjectDialog()
        {
            // Resources and styles are registered on this control before the visual tree is
            // created and assigned to Content.
            SetupStyles();
            ConstructControl();

            // The handler is attached after construction, so the field is only filled by later
            // DataContext changes, such as when the dialog's view model is assigned.
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, EventArgs e)
        {
            // The `as` cast yields null for any other DataContext type, which turns the back-icon
            // handler into a no-op instead of throwing.
            _viewModel = DataContext as NewAnalysisProjectDialogViewModel;
        }

        private void SetupStyles()
        {
            // Replaces this control's own resource dictionary with one that merges the shared
            // common resources, so brushes and similar keys resolve for this control and its
            // children.
            Resources = new ResourceDictionary()
        {
            MergedDictionaries =
            {
            new ResourceInclude(new Uri("avares://AlraLia"))
            {
                Source = new Uri("avares://AlraLia/Resources/Common/CommonResources.axaml"),
            },
            },
        };
            // Adding the include to this control's Styles applies the common styles, such as the
            // Once-Textbox and Once-ButtonGreen classes used below, to this control and its
            // descendants.
            Styles.Add(new StyleInclude(new Uri("avares://AlraLia"))
            {
                Source = new Uri("avares://AlraLia/Resources/Common/CommonStyles.axaml"),
            });
        }

        private void ConstructControl()
        {
            // The outer grid holds a semi-transparent layer containing two children in the same
            // cell: a vertically centred content band and, drawn on top at the top-left corner,
            // the back icon.
            Content = new Grid
            {
                Children =
            {
                new Grid
                {
                    // The bottom margin of 1 leaves a one-pixel strip of the outer grid uncovered
                    // by this layer.
                    Background = Brush.Parse("#AA000000"),
                    Opacity = 0.98,
                    Margin = new Thickness(0, 0, 0, 1),
                    Children =
                    {
                        new Border
                        {
                            // The band's inner grid uses five rows (four sized to content, the
                            // last taking the rest) and eight equal columns. The name box spans
                            // columns 1 to 6, leaving one empty column on each side, while the
                            // title and the list span all eight.
                            VerticalAlignment = VerticalAlignment.Center,
                            Background = Brush.Parse("#E5000000"),
                            RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
                            Child = new Grid
                            {
                                VerticalAlignment = VerticalAlignment.Center,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                Margin = new Thickness(0, 24),
                                RowDefinitions = new RowDefinitions("Auto, Auto, Auto, Auto, *"),
                                ColumnDefinitions = new ColumnDefinitions("1*, 1*, 1*, 1*, 1*, 1*, 1*, 1*"),
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // The row is not set, so the title sits in row 0, and its
                                        // 40-pixel bottom margin separates it from the name box.
                                        [Grid.ColumnProperty] = 0,
                                        [Grid.ColumnSpanProperty] = 8,
                                        HorizontalAlignment = HorizontalAlignment.Center,
                                        Text = Labels.GetLabel("GSLabel"),
                                        VerticalAlignment = VerticalAlignment.Center,
                                        FontSize = 26,
                                        Foreground = Brush.Parse("#FFEAEAEA"),
                                        Margin = new Thickness(0, 0, 0, 40)
                                    },

                                    // Action Block container
                                    new Grid
                                    {
                                        [Grid.ColumnProperty] = 1,
                                        [Grid.RowProperty] = 1,
                                        [Grid.ColumnSpanProperty] = 6,
                                        RowDefinitions = new RowDefinitions("40"),
                                        Children =
                                        {
                                            new Grid
                                            {
                                                // The container grid defines a single 40-pixel row,
                                                // which fixes the height of the name box including
                                                // its 4-pixel margin.
                                                [Grid.RowProperty] = 0,
                                                Margin = new Thickness(0),
                                                Children =
                                                {
                                                    new TextBox
                                                    {
                                                        // Text is bound two-way to AnalysisName, and Also
                                                        // attaches a second binding on the same instance.
                                                        // That binding maps IsValidAnalysisName to the
                                                        // border brush, giving a transparent border when
                                                        // true and a red one when false. So an invalid name
                                                        // is flagged without any code in this view.
                                                        Classes = { "Once-Textbox" },
                                                        [!TextBox.TextProperty] = new Binding("AnalysisName") { Mode = BindingMode.TwoWay },
                                                        Watermark = Labels.GetLabel("NewAnalysisDialog_Placeholder_Title"),
                                                        Margin = new Thickness(4),
                                                        Padding = new Thickness(10, 0, 0, 0),
                                                        VerticalAlignment = VerticalAlignment.Stretch,
                                                        HorizontalAlignment = HorizontalAlignment.Stretch,
                                                        Background = Brushes.White,
                                                        FontSize = 20,
                                                    }.Also(textBox => textBox.Bind(
                                                        TemplatedControl.BorderBrushProperty,
                                                        new Binding("IsValidAnalysisName")
                                                        {
                                                            Mode = BindingMode.TwoWay,
                                                            Converter = new FuncValueConverter<bool, IBrush>(
                                                                isValid => isValid ? Brushes.Transparent : Brushes.Red)
                                                        }))
                                                },
                                            },
                                        },
                                    },

                                    new Grid
                                    {
                                        [Grid.RowProperty] = 2,
                                        [Grid.ColumnProperty] = 1,
                                        [Grid.ColumnSpanProperty] = 2,
                                        Children =
                                            {
                                                new Button
                                                {
                                                    // A Binding with no path binds to the DataContext
                                                    // itself, so CreateAnalysisCommand receives the
                                                    // dialog's view model as its parameter. The
                                                    // command's CanExecute, if any, controls whether the
                                                    // button is enabled.
                                                    [Grid.RowProperty] = 2,
                                                    [Grid.ColumnProperty] = 1,
                                                    [Grid.ColumnSpanProperty] = 2,
                                                    Content = Labels.GetLabel("GSStartButton"),
                                                    Classes = { "Once-ButtonGreen" },
                                                    Margin = new Thickness(5, 16, 5, 24),
                                                    VerticalAlignment = VerticalAlignment.Center,
                                                    [!Button.CommandProperty] = new Binding("CreateAnalysisCommand"),
                                                    [!Button.CommandParameterProperty] = new Binding(),
                                                    FontSize = 13,
                                                    BorderThickness = new Thickness(0),
                                                    Padding = new Thickness(16, 8),
                                                },
                                            },
                                    },

                                    // List of Analyses
                                    new ScrollViewer
                                    {
                                        [Grid.RowProperty] = 3,
                                        [Grid.ColumnSpanProperty] = 8,
                                        Height = 700,
                                        HorizontalScrollBarVisibility = ScrollBarVisibility.Visible,
                                        Content = new ListBox
                                        {
                                            [!ItemsControl.ItemsSourceProperty] = new Binding("Lista"),
                                            Background = Brushes.Transparent,
                                            BorderThickness = new Thickness(0),
                                            ItemsPanel = new FuncTemplate<Panel>(() => new StackPanel
                                            {
                                                Orientation = Orientation.Horizontal
                                            }),
                                            ItemTemplate = CreateAnalysisProjectItemTemplate()
                                        }
                                    }
                                }

                            }
                        },
                        new Grid
                        {
                            VerticalAlignment = VerticalAlignment.Top,
                            HorizontalAlignment = HorizontalAlignment.Left,
                            Background = Brushes.Transparent,
                            Cursor = new Cursor(StandardCursorType.Hand),
                            Children =
                            {
                                new ImageControl
                                {
                                    // The icon path is read from application resources as a
                                    // string. It is null when there is no current application, the
                                    // key is missing, or the resource is not a string.
                                    Source = Application.Current?.FindResource("icon-back") as string,
                                    Width = 24,
                                    HorizontalAlignment = HorizontalAlignment.Left,
                                    VerticalAlignment = VerticalAlignment.Top,
                                    Margin = new Thickness(12),
                                }
                            }
                        }
                        .Also(grid => grid.PointerPressed += (_, _) =>
                        {
                            // The grid's transparent background makes its whole area hit-testable,
                            // so a press anywhere on it closes the dialog. The null-conditional
                            // calls make this do nothing when no view model or command is set. The
                            // command is given a null parameter.
                            _viewModel?.CloseDialogCommand?.Execute(null);
                        })
                    }
                }
            }
            };
        }

        /// <summary>
        /// Template for each AnalysisProjectViewModel in the Lista collection. The vm argument is
        /// not used, because every value comes from bindings resolved against the item's
        /// DataContext.
        /// </summary>
        private IDataTemplate CreateAnalysisProjectItemTemplate()
        {
            return new FuncDataTemplate<AnalysisProjectViewModel>(
        (vm, _) =>
        {
            // The project's name sits above a grid of four import checkboxes and a fifth row
            // holding that project's action groups.
            var stack = new StackPanel { Margin = new Thickness(5) };

            // Nombre del Análisis
            var nameBlock = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("AnalysisName"),
                FontWeight = FontWeight.Bold,
                Foreground = Brushes.White,
                MaxWidth = 250,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 0, 10)
            };
            // The name is trimmed with an ellipsis beyond 250 pixels, which keeps each project
            // column in the horizontal list to a bounded width.
            stack.Children.Add(nameBlock);

            // Layout de checks
            var listGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("*, *, *, *, *"),
                Children =
{
    CreateCheckRow(0, new Binding("ImportFavoritesGoodBadNotes") { Mode = BindingMode.TwoWay },
        Labels.GetLabel("NewAnalysisProjectDialog_Label_ImportFavoritesGoodBadNotes")),
    CreateCheckRow(1, new Binding("ImportDrawings") { Mode = BindingMode.TwoWay },
        Labels.GetLabel("NewAnalysisProjectDialog_Label_ImportDrawings")),
    CreateCheckRow(2, new Binding("ImportPlaylists") { Mode = BindingMode.TwoWay },
        Labels.GetLabel("NewAnalysisProjectDialog_Label_ImportPlaylists")),
    CreateCheckRow(3, new Binding("ImportAllActions") { Mode = BindingMode.TwoWay },
        Labels.GetLabel("NewAnalysisProjectDialog_Label_ImportAllActions")),

    // Panel de acciones agrupadas
    new ItemsControl
    {
        [Grid.RowProperty] = 4,
        [!ItemsControl.ItemsSourceProperty] = new Binding("ActionGroups"),
        Margin = new Thickness(0, 0, 0, 20),
        ItemTemplate = CreateActionGroupItemTemplate()
    }
}
            };

            // All five rows use star sizing, so the grid divides its height among them in equal
            // shares.
            stack.Children.Add(listGrid);

            // A fresh control tree is returned for each item the list realizes.
            return stack;
        });
        }

        /// <summary>
        /// Builds one checkbox-and-label row at the given grid row. Only the Path and Mode of the
        /// passed binding are copied into a new Binding, so the caller's instance is never attached
        /// to a control. For example, row 1 with "ImportDrawings" and TwoWay binds the checkbox
        /// two-way to that project's ImportDrawings.
        /// </summary>
        private static Grid CreateCheckRow(int row, Binding isCheckedBinding, string label)
        {
            var grid = new Grid
            {
                [Grid.RowProperty] = row,
                Margin = new Thickness(0, 0, 0, 10),
                ColumnDefinitions = new ColumnDefinitions("25, *"),
                Children =
        {
            new CheckboxControl
            {
                // The 25-pixel first column holds the 20-pixel checkbox, and the label wraps in
                // the remaining star column.
                [Grid.ColumnProperty] = 0,
                Width = 20,
                Height = 20,
                [!CheckboxControl.IsCheckedProperty] = new Binding(isCheckedBinding.Path)
                {
                    Mode = isCheckedBinding.Mode
                },
                VerticalAlignment = VerticalAlignment.Center
            },
            new TextBlock
            {
                [Grid.ColumnProperty] = 1,
                Text = label,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(5,0,0,0)
            }
        }
            };

            return grid;
        }

        /// <summary>
        /// Template for each ActionGroupNode. It shows a header with a selection checkbox, an
        /// expand/collapse toggle and the title, above a list of the group's actions.
        /// </summary>
        private IDataTemplate CreateActionGroupItemTemplate()
        {
            return new FuncDataTemplate<ActionGroupNode>((group, _) =>
            {
                var mainPanel = new StackPanel
                {
                    Orientation = Orientation.Vertical,
                    Margin = new Thickness(10, 0, 0, 10)
                };

                // ActionGroup Header
                var headerGrid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("30, 30, *"),
                    Children =
            {
                new CheckboxControl
                {
                    // Two-way binding lets checking the header write IsSelected back to the group
                    // node. Any effect on the group's actions depends on ActionGroupNode.
                    [Grid.ColumnProperty] = 0,
                    Width = 20,
                    Height = 20,
                    [!CheckboxControl.IsCheckedProperty] = new Binding("IsSelected") { Mode = BindingMode.TwoWay },
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
                new ToggleButtonControl
                {
                    [Grid.ColumnProperty] = 1,
                    Width = 20,
                    UncheckedImage = Application.Current?.FindResource("icon-expand") as string,
                    CheckedImage = Application.Current?.FindResource("icon-collapse") as string,
                    [!ToggleButtonControl.IsCheckedProperty] = new Binding("ShowActions") { Mode = BindingMode.TwoWay },
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
                new TextBlock
                {
                    [Grid.ColumnProperty] = 2,
                    [!TextBlock.TextProperty] = new Binding("Title"),
                    FontWeight = FontWeight.Bold,
                    Foreground = Brushes.White,
                    Margin = new Thickness(5, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                }
            }
                };

                mainPanel.Children.Add(headerGrid);

                // Visibility and the toggle are both bound to ShowActions. When the toggle is
                // unchecked, the actions panel is hidden, and checking it shows the panel again.
                var actionsPanel = new Grid
                {
                    Margin = new Thickness(10, 5, 0, 0),
                    [!Visual.IsVisibleProperty] = new Binding("ShowActions"),
                    Children =
            {
                new ItemsControl
                {
                    // Each realized group calls CreateActionItemTemplate, so every group gets its
                    // own template instance for its Actions.
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Actions"),
                    ItemTemplate = CreateActionItemTemplate()
                }
            }
                };

                mainPanel.Children.Add(actionsPanel);

                return mainPanel;
            });
        }

        /// <summary>
        /// Template for a VideoActionViewModel. It shows a checkbox and the action name, then that
        /// action's own Actions as an indented list of time entries.
        /// </summary>
        private IDataTemplate CreateActionItemTemplate()
        {
            return new FuncDataTemplate<VideoActionViewModel>((action, _) =>
            {
                StackPanel mainPanel = new StackPanel
                {
                    Orientation = Orientation.Vertical,
                    Margin = new Thickness(5, 0, 0, 0)
                };

                // The header uses a 25-pixel checkbox column and a star column for the name,
                // matching the import rows above.
                Grid headerGrid = new Grid { Margin = new Thickness(0, 5, 0, 0), ColumnDefinitions = new ColumnDefinitions("25, *"), };
                // No binding mode is given here, unlike the group checkbox, so the direction of
                // IsSelected follows the default mode registered for
                // CheckboxControl.IsCheckedProperty.
                headerGrid.Children.Add(
                    new CheckboxControl
                    {
                        [!CheckboxControl.IsCheckedProperty] = new Binding("IsSelected"),
                        Width = 20,
                        Height = 20,
                        VerticalAlignment = VerticalAlignment.Center
                    });


                headerGrid.Children.Add(
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("ActionName"),
                    Foreground = Brushes.White,
                    VerticalAlignment = VerticalAlignment.Center,
                    [Grid.ColumnProperty] = 1,
                    Margin = new Thickness(5, 0, 0, 0)
                }

                );
                // The header is added before the sub-action list, so it always appears above the
                // list in the vertical panel.
                mainPanel.Children.Add(headerGrid);

                // Sub-actions come from the action's own Actions collection, and each is rendered
                // with an inline template typed as VideoActionViewModel. Setting Focusable to
                // false keeps the ItemsControl itself out of keyboard focus.
                var subActionsPanel = new ItemsControl()
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Actions"),
                    Focusable = false,
                    ItemTemplate = new FuncDataTemplate<VideoActionViewModel>((subAction, _) =>
                    {
                        // The left margin of 20 indents each sub-action row beneath its parent
                        // action.
                        var sub = new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Margin = new Thickness(20, 5, 0, 0)
                        };

                        var subGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("25, *") };

                        var checkBox = new CheckboxControl
                        {
                            [!CheckboxControl.IsCheckedProperty] = new Binding("IsSelected"),
                            Width = 20,
                            Height = 20,
                            VerticalAlignment = VerticalAlignment.Center,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            [Grid.ColumnProperty] = 0
                        };
                        subGrid.Children.Add(checkBox);

                        // Sub-actions show FormatedTimeInfo instead of a name, so each row is
                        // labelled by its timing.
                        var header = new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("FormatedTimeInfo"),
                            Foreground = Brushes.White,
                            VerticalAlignment = VerticalAlignment.Center,
                            [Grid.ColumnProperty] = 1,
                            Margin = new Thickness(5, 0, 0, 0)
                        };
                        subGrid.Children.Add(header);

                        sub.Children.Add(subGrid);

                        // Each sub-action row is a horizontal panel holding one grid, and it is
                        // rebuilt for every realized item.
                        return sub;
                    })
                };

                // The sub-action list is added last in the action's vertical panel, directly below
                // the action header.
                mainPanel.Children.Add(subActionsPanel);

                return mainPanel;
            });
        }
    }

    /// <summary>
    /// Helper extensions used by the control-building code above.
    /// </summary>
    internal static class Extensions
    {
        /// <summary>
        /// Runs the block on the value and returns that same value. This lets statements such as
        /// extra bindings or event subscriptions be chained inside an object initializer. For
        /// example, a TextBox passed through Also still ends up in the Children collection after
        /// the block has bound its border brush.
        /// </summary>
        public static T Also<T>(this T self, Action<T> block)
        {
            block(self);
            return self;
        }
    }
}
