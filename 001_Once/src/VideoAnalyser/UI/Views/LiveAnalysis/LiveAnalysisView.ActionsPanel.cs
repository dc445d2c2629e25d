/*
 * Builds the live-analysis actions panel in code: a wrapping set of player/label toggle buttons,
 * the action-template list with a four-button toolbar above it, and the list of recently tagged
 * actions. Each builder disposes the old content of its host container if that content is
 * disposable, then builds a fresh tree and assigns it, so a builder can be called again to
 * rebuild. Item lists bind by path to the inherited DataContext or read collections from VM.
 * UpdateActionListMaxHeight reads laid-out Bounds, so its result only makes sense after layout.
 */
using System;
using System.Collections.Specialized;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.ViewModels;
using Once.VideoAnalyser.UI.Views.LiveAnalysis.Controls;
using ImageControl = Once.VideoAnalyser.UI.Controls.ImageControl;

namespace Once.VideoAnalyser.UI.Views.LiveAnalysis
{
    public partial class LiveAnalysisView : UserControl
    {
        /// <summary>
        /// Creates PlayerListContainer on first use, then replaces its content with a
        /// height-capped, scrollable wrap of toggle buttons, one for each item of
        /// PlayersAndLabelsList.
        /// </summary>
        void ConstructLabelsAndPlayersListContainer()
        {
            if (PlayerListContainer == null)
                PlayerListContainer = new ContentControl();

            (PlayerListContainer.Content as IDisposable)?.Dispose();

            // ItemsSource is bound by path rather than set from VM, so the list follows whatever
            // DataContext this view inherits.
            var itemsControls = new ItemsControl
            {
                Background = Brushes.Transparent,
                Padding = new Thickness(0),
                [!ItemsControl.ItemsSourceProperty] = new Binding("PlayersAndLabelsList"),
                ItemTemplate = new FuncDataTemplate<PlayerOrLabelViewModel>(
                    (playerOrLabel, scope) =>
                    {
                        // A null item produces no visual instead of an empty button.
                        if (playerOrLabel == null)
                            return null;

                        var text = new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("Name"),
                            FontSize = 12,
                            Padding = new Thickness(0),
                            VerticalAlignment = VerticalAlignment.Center
                        };

                        // The text colour shows the toggle state: IsChecked false maps to the
                        // white resource and true to the green one. The converter looks up the
                        // resource again each time the value changes.
                        text.Bind(TextBlock.ForegroundProperty, new Binding("IsChecked")
                        {
                            Converter = new FuncValueConverter<bool, IBrush>(b =>
                            {
                                if (!b)
                                {
                                    return (SolidColorBrush)Avalonia.Application.Current?.FindResource("OnceColor-White")!;
                                }

                                return (SolidColorBrush)Avalonia.Application.Current?.FindResource("OnceColor-Green")!;
                            }),
                        });


                        // The button's DataContext is set to the item so the click handler can get
                        // the view model back from the sender.
                        var button = new Button
                        {
                            Content = text,
                            Margin = new Thickness(5, 0, 0, 3),
                            Width = 100,
                            Height = 25,
                            Cursor = new Cursor(StandardCursorType.Hand),
                            HorizontalContentAlignment = HorizontalAlignment.Center,
                            VerticalContentAlignment = VerticalAlignment.Center,
                            Padding = new Thickness(2, 0, 2, 0),
                            CornerRadius = new CornerRadius(8),
                            DataContext = playerOrLabel
                        };
                        // A click inverts IsChecked on the view model, and the foreground binding
                        // above reads that property. The plain Button therefore acts as a toggle
                        // without being a ToggleButton.
                        button.Click += (s, e) =>
                        {
                            if (s is Button btn && btn.DataContext is PlayerOrLabelViewModel vm)
                                vm.IsChecked = !vm.IsChecked;
                        };

                        return button;
                    }),

                ItemsPanel = new FuncTemplate<Panel>(() => new WrapPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0),
                }),

                Styles =
                {
                    new Style(x => x.OfType<ContentPresenter>())
                    {
                        // Makes each item presenter transparent so that only the buttons
                        // themselves are painted over the panel background.
                        Setters =
                        {
                            new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent)
                        }
                    }
                },
            };

            // Caps the button area at 120 px. A vertical scrollbar appears only when the wrapped
            // buttons need more height than that.
            var scroll = new ScrollViewer
            {
                Content = itemsControls,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 4, 10, 0),
                MaxHeight = 120,
                AllowAutoHide = true
            };

            PlayerListContainer.Content = scroll;
        }

        /// <summary>
        /// Rebuilds the tagging area as a DockPanel: a top bar docked at the top holds the toolbar,
        /// and the action-template ListBox fills the rest. The ListBox and top bar are kept in
        /// fields because UpdateActionListMaxHeight measures them later.
        /// </summary>
        void ConstructActionTemplateListControl()
        {
            (ActionTaggingButtonsContainer?.Content as IDisposable)?.Dispose();

            var mainPanel = new DockPanel
            {
                Margin = new Thickness(0, 0, 5, 0),
            };

            var topBar = new StackPanel();
            DockPanel.SetDock(topBar, Dock.Top);
            // This reference is what UpdateActionListMaxHeight uses to subtract the toolbar's
            // height.
            _actionsTopBar = topBar;

            // The right margin of -5 cancels mainPanel's right margin of 5, so the toolbar grid
            // reaches the container's right edge while the list keeps the 5 px inset.
            var buttonGrid = new Grid { Height = 40, Margin = new Thickness(0, 10, -5, 0) };
            buttonGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            buttonGrid.Children.Add(CreateActionsToolbarButtons());
            topBar.Children.Add(buttonGrid);

            // ItemTemplate gets the method group ConstructActionTemplateListControl.
            // FuncDataTemplate needs a function that takes an ActionTemplateViewModel and a name
            // scope, so this resolves to that overload, not to this parameterless method.
            // Focusable false keeps the list from taking keyboard focus.
            ActionTaggingButtonsList = new ListBox
            {
                Background = Brushes.Transparent,
                BorderBrush = (SolidColorBrush)Avalonia.Application.Current?.FindResource("OnceColor-ButtonBackgroundDark")!,
                BorderThickness = new Thickness(0, 2, 0, 0),
                Margin = new Thickness(0, 7, 0, 0),
                Focusable = false,
                [!ItemsControl.ItemsSourceProperty] = new Binding("ActionList"),
                ItemsPanel = new FuncTemplate<Panel>(() =>
                    new WrapPanel
                    {
                        Orientation = Orientation.Horizontal
                    }),
                [ScrollViewer.VerticalScrollBarVisibilityProperty] = ScrollBarVisibility.Auto,
                [ScrollViewer.AllowAutoHideProperty] = true,
                ItemTemplate = new FuncDataTemplate<ActionTemplateViewModel>(ConstructActionTemplateListControl)
            };

            // Clears the background of a presenter that sits directly under a presenter with the
            // GroupContainer class, so grouped items draw no backdrop of their own.
            ActionTaggingButtonsList.Styles.Add(
                new Style(x => x.OfType<ContentPresenter>()
                    .Class("GroupContainer").Child().OfType<ContentPresenter>())
                {
                    Setters =
                    {
                        new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent)
                    }
                });

            mainPanel.Children.Add(topBar);
            mainPanel.Children.Add(ActionTaggingButtonsList);

            // Without a container the tree is still built and the fields still point to it, but
            // nothing shows it.
            if (ActionTaggingButtonsContainer != null)
                ActionTaggingButtonsContainer.Content = mainPanel;

            // Runs at once so the limit fits the new tree. Before the first layout all Bounds are
            // 0, which gives 0 - 0 - 0 - 7 = -7 and leaves the list unlimited.
            UpdateActionListMaxHeight();
        }

        /// <summary>
        /// Gives the action ListBox whatever height the actions tab has left after the recent
        /// actions block, the top bar and the 7 px gap, so the list scrolls inside that space. For
        /// example, a 600 tab minus 200 recent minus 50 top bar minus 7 leaves MaxHeight 343.
        /// </summary>
        private void UpdateActionListMaxHeight()
        {
            // Returns without changing anything until all four parts exist, so a call made too
            // early needs a later call to take effect.
            if (ActionTaggingButtonsList == null || _actionsTabContent == null
                || RecentActionsContent == null || _actionsTopBar == null) return;

            double tabContentHeight = _actionsTabContent.Bounds.Height;
            double recentActionsHeight = RecentActionsContent.Bounds.Height;
            double topBarHeight = _actionsTopBar.Bounds.Height;
            // Mirrors the ListBox's top margin of 7; if that margin changes, this constant must
            // change with it.
            const double colGapMargin = 7; // Margin="0,7,0,0"

            // Leave remaining height for ActionTaggingButtonsList within the action tab
            double available = tabContentHeight - recentActionsHeight - topBarHeight - colGapMargin;
            // A zero or negative remainder removes the limit instead of setting an impossible
            // height.
            ActionTaggingButtonsList.MaxHeight = available > 0 ? available : double.PositiveInfinity;
        }

        /// <summary>
        /// Four equal star columns, one button each, from left to right: quick record, open the
        /// tagging panel as a window, open it as a dialog, and stop all recordings.
        /// </summary>
        private Grid CreateActionsToolbarButtons()
        {
            var grid = new Grid
            {
                Background = Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
            };

            // Create 4 equal columns for buttons
            grid.ColumnDefinitions = new ColumnDefinitions("*,*,*,*");

            // Add buttons with their columns and tooltips
            var button1 = CreateAnonRecordingButtonButton();
            Grid.SetColumn(button1, 0);
            grid.Children.Add(button1);

            var button2 = CreateIconBorderButton("WindowPopup", OpenTaggingPanelAsWindow, Localization.Labels.GetLabel("TaggingPanel_OpenAsWindow"), HorizontalAlignment.Center);
            Grid.SetColumn(button2, 1);
            grid.Children.Add(button2);

            var button3 = CreateIconBorderButton("ScissorsLeftIcon", OpenTaggingPanelAsDialog, Localization.Labels.GetLabel("AnalyseWindow_Label_TaggingPanel"), HorizontalAlignment.Center);
            Grid.SetColumn(button3, 2);
            grid.Children.Add(button3);

            var button4 = CreateIconBorderButton("ScissorsRightIcon", () =>
                {
                    // Executes the view model's command with a null parameter to stop every action
                    // currently recording.
                    VM.StopAllActionRecording.Execute(null);
                },
                Localization.Labels.GetLabel("AnalyseWindow_RightScissors_ToolTip"),
                HorizontalAlignment.Center);
            Grid.SetColumn(button4, 3);
            grid.Children.Add(button4);

            return grid;
        }

        /// <summary>
        /// Sends a usage event through LogToRemote before opening the tagging panel, or focusing it
        /// if OpenOrFocusTaggingPanel finds it already open.
        /// </summary>
        private void OpenTaggingPanelAsWindow()
        {
            Once.VideoAnalyser.Infrastructure.AppEditions.VideoAnalyserApplication.LogToRemote("LiveAnalysisView.TaggingPanel", "openWindowButton");
            OpenOrFocusTaggingPanel();
        }

        /// <summary>
        /// While true, pressing the quick-record button shows a warning toast instead of executing
        /// RecordActionCommand.
        /// </summary>
        private bool _isAnonRecordingButtonDisabled;

        /// <summary>
        /// Builds the bordered quick-record button. Unlike CreateIconBorderButton, it has a visible
        /// border and follows VM.NowRecordingActions, turning red while at least one action is
        /// recording.
        /// </summary>
        private Border CreateAnonRecordingButtonButton()
        {
            string image = "AnonRecordingButtonIcon";
            Action action = () => { VM.RecordActionCommand.Execute(null); };

            int height = 20;

            Border border = null;

            // The source string combines an icon name and a colour resource key as
            // "icon|colourKey", and the colour is swapped by rewriting that suffix.
            var iconImage = new ImageControl
            {
                Source = image + "|OnceColor-GreyLight",
                Width = height,
                Height = height,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            border = new Border
            {
                BorderThickness = new Thickness(1),
                BorderBrush = (SolidColorBrush)Avalonia.Application.Current?.FindResource("OnceColor-GreyLight")!,
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(9),
                Width = 28,
                Height = 28,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = iconImage,
                Cursor = new Cursor(StandardCursorType.Hand),
            };

            // Pointer events
            border.PointerEntered += (o, e) =>
            {
                // Hovering switches the icon to the white variant.
                iconImage.Source = image + "|OnceColor-White";
            };

            border.PointerExited += (o, e) =>
            {
                // Leaving the button resets the icon to the grey variant.
                iconImage.Source = image + "|OnceColor-GreyLight";
            };

            border.PointerPressed += (s, e) =>
            {
                // When disabled, the warning text is fetched now and the toast is posted to the UI
                // thread dispatcher rather than shown inside the pointer handler.
                if (_isAnonRecordingButtonDisabled)
                {
                    var toaster = Once.VideoAnalyser.UI.Popups.ToasterManager.Instance;
                    // With no toaster instance, a press on the disabled button has no visible
                    // effect.
                    if (toaster != null)
                    {
                        string message = Localization.Labels.GetLabel("LiveAnalysisView_Analysis_OpenFilePreRecord");
                        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                        {
                            toaster.ShowNotification(NotificationType.Warning, message, 3.0, 100, false);
                        });
                    }
                }
                else
                {
                    action();
                }
            };

            string tooltipText = Localization.Labels.GetLabel("AnalyseWindow_QuickTagging");
            ToolTip.SetTip(border, tooltipText);

            // Subscribe to state changes using INotifyCollectionChanged
            bool previousRecordingState = VM.NowRecordingActions.Count >= 1;
            // Repaints only when recording starts or stops, not on every collection change. Going
            // from 1 to 2 recording actions keeps true and does nothing, while going from 1 to 0
            // flips the state and calls UpdateButtonState. previousRecordingState is a captured
            // local, so each built button tracks its own copy.
            var recordingStateChanged = new NotifyCollectionChangedEventHandler((s, e) =>
            {
                bool currentState = VM.NowRecordingActions.Count >= 1;
                if (currentState != previousRecordingState)
                {
                    previousRecordingState = currentState;
                    UpdateButtonState();
                }
            });
            VM.NowRecordingActions.CollectionChanged += recordingStateChanged;

            // Detaching removes the handler, so the shared collection stops calling
            // UpdateButtonState on a button that a rebuild has replaced.
            border.DetachedFromVisualTree += (s, e) =>
            {
                VM.NowRecordingActions.CollectionChanged -= recordingStateChanged;
            };

            // Sets the starting colours, because the handler reacts only to later changes.
            UpdateButtonState();

            return border;

            // While any action records, the button shows red; otherwise it is back to grey.
            void UpdateButtonState()
            {
                // Because of the "as" cast, a missing resource or one that is not a
                // SolidColorBrush leaves BorderBrush null.
                string colorKey = VM.NowRecordingActions.Count >= 1 ? "OnceColor-Red" : "OnceColor-GreyLight";
                iconImage.Source = image + "|" + colorKey;
                border.BorderBrush = Avalonia.Application.Current?.FindResource(colorKey) as SolidColorBrush;
            }
        }

        /// <summary>
        /// Builds a borderless icon button that shows a grey icon, turns it white on hover and runs
        /// the action on PointerPressed. Because it uses PointerPressed, any pointer button starts
        /// the action, and it does so on press, not on release.
        /// </summary>
        private Border CreateIconBorderButton(string image, Action action, string tooltip, HorizontalAlignment horizontalAlignment = HorizontalAlignment.Center)
        {
            int height = 20;

            var iconImage = new ImageControl
            {
                Source = image + "|OnceColor-GreyLight",
                Width = height,
                Height = height,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            var border = new Border
            {
                BorderThickness = new Thickness(0),
                BorderBrush = Brushes.Transparent,
                Background = Brushes.Transparent,
                Width = 28,
                Height = 28,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = horizontalAlignment,
                Child = iconImage,
                Cursor = new Cursor(StandardCursorType.Hand)
            };

            // Pointer events
            border.PointerEntered += (o, e) =>
            {
                iconImage.Source = image + "|OnceColor-White";
            };

            border.PointerExited += (o, e) =>
            {
                iconImage.Source = image + "|OnceColor-GreyLight";
            };

            border.PointerPressed += (o, e) =>
            {
                action();
            };

            ToolTip.SetTip(border, tooltip);

            return border;
        }

        /// <summary>
        /// Rebuilds the recent-actions block: a separator, then one grid cell that overlays a
        /// placeholder title and the recent items list. The grid's MinHeight keeps room for
        /// TwoRecentActionsPreviewHeight even while the list is empty.
        /// </summary>
        private void CreateRecentActionsList()
        {
            (RecentActionsContent?.Content as IDisposable)?.Dispose();

            var stack = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Avalonia.Thickness(0, 0, 10, 10),
            };

            stack.Children.Add(new Separator
            {
                Background = (SolidColorBrush)Avalonia.Application.Current?.FindResource("OnceColor-ButtonBackgroundDark")!,
                Height = 2,
                Margin = new Thickness(0, 0, 0, 10)
            });

            var resizeContainer = new Grid
            {
                MinHeight = TwoRecentActionsPreviewHeight
            };

            // The placeholder is added only when VM exists, because its binding source is
            // VM.TaggedVideoActions. It is visible only while that collection's Count is 0.
            if (VM != null)
            {
                resizeContainer.Children.Add(new TextBlock
                {
                    Text = Localization.Labels.GetLabel("LiveAnalysisView_RecentTaggedActions_Title"),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = (SolidColorBrush)Avalonia.Application.Current?.FindResource("OnceColor-GreyLight")!,
                    [!Avalonia.Visual.IsVisibleProperty] = new Binding("Count")
                    {
                        Source = VM.TaggedVideoActions,
                        Converter = new FuncValueConverter<int, bool>(count => count == 0)
                    }
                });
            }

            // With a null VM, ItemsSource is null and the list shows nothing.
            var items = new ItemsControl
            {
                Margin = new Thickness(5, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                ItemsSource = VM?.RecentTaggedVideoActions,
                ItemTemplate = new FuncDataTemplate<VideoActionViewModel>(FuncDataTemplate_VideoActionViewModel)
            };

            resizeContainer.Children.Add(items);

            stack.Children.Add(resizeContainer);

            if (RecentActionsContent != null)
                RecentActionsContent.Content = stack;
        }

        /// <summary>
        /// Item template for the recent list: wraps each VideoActionViewModel in a mini panel wired
        /// to the view model's play, edit, draw, duration, rename and delete commands.
        /// VM.SaveChanges is passed as TriggerSave.
        /// </summary>
        TaggedActionMiniPanelControl FuncDataTemplate_VideoActionViewModel(VideoActionViewModel vamv, INameScope nameScope)
        {
            // A null item produces no control.
            if (vamv == null)
                return null;
            return new TaggedActionMiniPanelControl(
                videoAction: vamv,
                launchEditTaggedActionDialog: VM.LaunchEditTaggedActionDialogCommand,
                playActionCommand: VM.VideoActionPlayCommand,
                editActionCommand: VM.EditActionCommand,
                goToDrawViewCommand: VM.ShowDrawViewCommand,
                editDurationCommand: VM.VideoActionEditTimeCommand,
                renameActionCommand: VM.VideoActionRenameCommand,
                deleteActionCommand: VM.VideoActionDeleteCommand
            )
            {
                TriggerSave = VM.SaveChanges
            };
        }
    }
}
