/*
 * Builds in code a floating editor panel for one action template view model. The panel has a
 * draggable header with an editable title, record mode, duration and hotkey settings, a label list
 * where labels can be added, removed and reordered by dragging, a visibility switch, and OK and
 * delete buttons. Most controls bind straight to the view model, which is also the DataContext, so
 * edits land there as the user makes them. The constructor builds the tree, wires header dragging
 * and, on Loaded, centres the panel before revealing it. While attached, bounds observers cap the
 * panel's height at 80% of the parent and keep it inside the parent. OK, delete and hotkey changes
 * reach the caller only through callbacks.
 */
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Controls.Metadata;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;
using System.Windows.Input;

using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.ViewModels;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.Localization;
using System.Linq;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;

namespace Once.VideoAnalyser.UI.Views.Configurations
{
    /// <summary>
    /// The panel positions itself with a TranslateTransform measured from its parent's top-left
    /// corner rather than through layout. Centring, clamping and the height cap all return early
    /// unless the parent is a Control.
    /// </summary>
    public class ActionTemplateFullPanelControl : UserControl
    {
        // Drag-to-reorder for the assigned labels:
        //   AttachChipDragSource        - tracks a press on a label chip and starts a drag once the
        //                                 pointer has moved past ChipDragThreshold.
        //   AttachChipReorderDropTarget - sits behind the chips, picks the chip nearest the pointer,
        //                                 shows an insertion caret and moves the label on drop.

        public Action<string> Log = Console.WriteLine;

        /// <summary>
        /// Distance in pixels a press must travel on a chip before a drag is started.
        /// </summary>
        private const double ChipDragThreshold = 5;

        /// <summary>
        /// In-process drag format for chip reorders. It is private, so only AttachChipDragSource
        /// puts a payload in it. The drop handlers ignore any drag that lacks it, so text or files
        /// dragged in from elsewhere never reorder labels.
        /// </summary>
        private static readonly Avalonia.Input.DataFormat<ActionLabelDragPayload> ActionLabelFormat =
            Avalonia.Input.DataFormat.CreateInProcessFormat<ActionLabelDragPayload>("once.video-analyser.action-label-drag-payload");

        /// <summary>
        /// Target of every edit in the panel. The constructor also assigns it as DataContext.
        /// Bindings without an explicit Source, such as the record mode radios and the duration
        /// spinners, resolve against that DataContext rather than through this field.
        /// </summary>
        private readonly ActionTemplateViewModel ActionTemplateViewModel;
        /// <summary>
        /// Invoked by the OK button. The panel itself takes no other step on OK.
        /// </summary>
        private readonly Action OnFinished;
        /// <summary>
        /// Invoked by the delete button's command when its parameter is non-null. The panel never
        /// deletes the template itself.
        /// </summary>
        private readonly Action OnDeleteRequested;
        /// <summary>
        /// Raised when the hotkey text changes to a non-empty value, and when the modifier
        /// selection changes while a key is set.
        /// </summary>
        private readonly Action OnHotkeyChanged;
        /// <summary>
        /// When true, the Loaded handler puts the title into edit mode after the panel has been
        /// shown.
        /// </summary>
        private readonly bool FocusNameOnOpen;
        /// <summary>
        /// Passed to EditableTitleBar.Create as its handle. This class only calls EnterEditMode and
        /// CommitPendingEdit through null-conditional calls, so an unset delegate does nothing.
        /// </summary>
        private readonly EditableTitleBarHandle TitleHandle = new EditableTitleBarHandle();

        /// <summary>
        /// Outer frame of the panel and the control's Content. Its Bounds give the panel size used
        /// for centring and clamping, and its MaxHeight holds the height cap.
        /// </summary>
        private Border MainBorder;
        private Border HeaderBorder;
        /// <summary>
        /// Pointer position inside the header when the press happened. The header moves with the
        /// panel, so after each move the pointer sits at this point again relative to the header,
        /// and the value never needs updating while the panel is free to move.
        /// </summary>
        private Point MoveStartPoint;
        private bool IsDraggingPanel;
        private IDisposable ParentBoundsSubscription;    // nullable - disposed on detach
        private IDisposable MainBorderBoundsSubscription; // nullable - disposed on detach
        /// <summary>
        /// Looked up once and reused for the label input frame and every chip background. It is
        /// null when there is no current Application or the resource is not a SolidColorBrush.
        /// </summary>
        private readonly Avalonia.Media.SolidColorBrush InputBackgroundBrush;

        /// <summary>
        /// Carries the source index and the label text together. The drop handler uses both to
        /// confirm the list still holds that label at that index before moving it.
        /// </summary>
        private sealed record ActionLabelDragPayload(int Index, string Label);
        /// <summary>
        /// Ends a header drag and releases the pointer capture taken in
        /// HeaderBorder_PointerPressed.
        /// </summary>
        private void HeaderBorder_PointerReleased(object sender, PointerReleasedEventArgs e)
        {
            IsDraggingPanel = false;
            e.Pointer.Capture(null);
            e.Handled = true;
        }

        /// <summary>
        /// Capture can end without a release reaching the header. Clearing the flag here stops
        /// later moves from dragging the panel.
        /// </summary>
        private void HeaderBorder_PointerCaptureLost(object sender, PointerCaptureLostEventArgs e)
        {
            IsDraggingPanel = false;
        }

        /// <summary>
        /// Starts a panel drag on a left-button press anywhere on the header except the title
        /// editor and its icons.
        /// </summary>
        private void HeaderBorder_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            if (!e.GetCurrentPoint(sender as Control).Properties.IsLeftButtonPressed)
                return;

            // Don't drag when the user's actually clicking the title TextBox or the
            // pencil / save ImageControl - those have their own interaction semantics.
            if (e.Source is TextBox || e.Source is ImageControl || e.Source is Image)
                return;

            // Marking the press handled and capturing the pointer keeps move events coming to the
            // header even when a fast drag takes the pointer outside it.
            e.Handled = true;
            IsDraggingPanel = true;
            e.Pointer.Capture(sender as Control);
            MoveStartPoint = e.GetCurrentPoint(sender as Control).Position;
        }

        /// <summary>
        /// Moves the panel by how far the pointer has drifted from its grab point. Example: grabbed
        /// at (100,20), the pointer now reads (112,17), so the transform shifts by (12,-3) and the
        /// pointer is back at (100,20) relative to the header. When ClampToParent holds the panel
        /// at an edge, the pointer slips from the grab point. The panel then moves again only once
        /// the pointer comes back past that point.
        /// </summary>
        private void HeaderBorder_PointerMoved(object sender, PointerEventArgs e)
        {
            if (!IsDraggingPanel || (sender as Control).Parent == null)
                return;

            e.Handled = true;

            Point delta = e.GetCurrentPoint(sender as Control).Position;

            // Dragging works only on a TranslateTransform. ConstructControl and the Loaded handler
            // both install one.
            if (RenderTransform is not TranslateTransform transform)
                return;

            Point offset = delta - MoveStartPoint;
            transform.X += offset.X;
            transform.Y += offset.Y;
            ClampToParent();
        }

        /// <summary>
        /// Keeps the panel inside its parent by clamping each offset between 0 and the parent size
        /// minus the panel size. Example: a parent 1000 wide and a panel 600 wide hold X between 0
        /// and 400, so 450 becomes 400 and -20 becomes 0. If the panel is wider than the parent,
        /// the upper bound is negative and X ends at 0, pinning the panel to the left edge.
        /// </summary>
        private void ClampToParent()
        {
            if (RenderTransform is not TranslateTransform transform) return;
            if (Parent is not Control parentControl) return;

            // Before layout this size is zero, so an early call only bounds the offset by the
            // parent's full size.
            var panelBounds = MainBorder.Bounds;
            transform.X = Math.Max(0, Math.Min(transform.X, parentControl.Bounds.Width - panelBounds.Width));
            transform.Y = Math.Max(0, Math.Min(transform.Y, parentControl.Bounds.Height - panelBounds.Height));
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);

            // Subscribe to resize events so the panel tracks the parent's size while open.
            var parent = Parent;
            if (parent is not Control parentControl) return;

            // Cap the panel's height to 80% of the parent so the bottom buttons stay visible.
            ApplyHeightCap(parentControl);
            // Avalonia's GetObservable reports the current value when subscribed, so both handlers
            // also run once straight away, on top of the direct ApplyHeightCap call.
            ParentBoundsSubscription = parentControl.GetObservable(Control.BoundsProperty)
                .Subscribe(_ => ApplyHeightCap(parentControl));

            // MainBorder.Bounds is empty until the first layout pass, so re-clamp whenever
            // the border's bounds change.
            MainBorderBoundsSubscription = MainBorder.GetObservable(Control.BoundsProperty)
                .Subscribe(_ => ClampToParent());
        }

        /// <summary>
        /// Dropping both subscriptions stops a detached panel from reacting to its old parent's
        /// resizes. Nulling them lets a later attach start fresh.
        /// </summary>
        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            ParentBoundsSubscription?.Dispose();
            ParentBoundsSubscription = null;
            MainBorderBoundsSubscription?.Dispose();
            MainBorderBoundsSubscription = null;
        }

        /// <summary>
        /// Example: a parent 900 high gives a MaxHeight of 720. A parent of zero height, as before
        /// its first layout, leaves the previous cap in place. The clamp runs either way, because a
        /// parent resize can leave the panel past the parent's edges.
        /// </summary>
        private void ApplyHeightCap(Control parentControl)
        {
            // Caps the panel at 80% of the parent's height.
            if (parentControl.Bounds.Height > 0)
                MainBorder.MaxHeight = 0.80 * parentControl.Bounds.Height;
            ClampToParent();
        }

        /// <summary>
        /// Fields are assigned before ConstructControl because the builders capture the view model,
        /// the input brush, the title handle and the callbacks in closures and bindings. The header
        /// handlers can be wired only after ConstructControl has created HeaderBorder.
        /// </summary>
        public ActionTemplateFullPanelControl(ActionTemplateViewModel atvm, Action onFinished = null,
            Action onDeleteRequested = null, Action onHotkeyChanged = null, bool focusNameOnOpen = false)
        {
            InputBackgroundBrush = Application.Current?.FindResource("OnceColor-GreyDarkInputBackground") as SolidColorBrush;
            DataContext = atvm;
            ActionTemplateViewModel = atvm;
            OnFinished = onFinished;
            OnDeleteRequested = onDeleteRequested;
            OnHotkeyChanged = onHotkeyChanged;
            FocusNameOnOpen = focusNameOnOpen;
            ConstructControl();
            SetStyle();

            // Mouse-drag move anywhere on the header. Title textbox click-to-edit still works
            // because the TextBox is the e.Source; only mouse-down anywhere ELSE on the header
            // initiates a panel drag.
            HeaderBorder.PointerPressed -= HeaderBorder_PointerPressed;
            // Removing each handler before adding it ensures it is attached once. On a newly
            // created border the removal has nothing to remove.
            HeaderBorder.PointerPressed += HeaderBorder_PointerPressed;
            HeaderBorder.PointerMoved -= HeaderBorder_PointerMoved;
            HeaderBorder.PointerMoved += HeaderBorder_PointerMoved;
            HeaderBorder.PointerReleased -= HeaderBorder_PointerReleased;
            HeaderBorder.PointerReleased += HeaderBorder_PointerReleased;
            HeaderBorder.PointerCaptureLost -= HeaderBorder_PointerCaptureLost;
            HeaderBorder.PointerCaptureLost += HeaderBorder_PointerCaptureLost;

            // Start invisible so the user never sees the panel's pre-layout position
            // (TranslateTransform defaults to (0,0) which reads as top-left of playback).
            // Loaded fires after the first layout pass when MainBorder.Width/Height are
            // populated, so centring here uses real bounds; opacity flip reveals the panel.
            Opacity = 0;
            // Centres the panel in its parent. Example: a 1200 by 800 parent and a 600 by 500
            // panel give an offset of (300, 150). A panel larger than its parent gets a negative
            // offset, which ClampToParent raises to 0.
            Loaded += (s, e) =>
            {
                if (Parent is not Control parentControl) return;

                double leftPos = (parentControl.Bounds.Width - MainBorder.Bounds.Width) / 2;
                double topPos = (parentControl.Bounds.Height - MainBorder.Bounds.Height) / 2;

                // Replaces the transform from ConstructControl. The header drag and ClampToParent
                // read RenderTransform each time they run, so they pick up this one.
                RenderTransform = new TranslateTransform(leftPos, topPos);
                ClampToParent();   // safety net in case the natural width/height clip the panel
                Opacity = 1;

                if (FocusNameOnOpen)
                {
                    // Posted at Background priority so that edit mode starts after the Loaded work
                    // and after pending input and render work, not inside the Loaded handler.
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        TitleHandle.EnterEditMode?.Invoke();
                    }, Avalonia.Threading.DispatcherPriority.Background);
                }
            };
        }

        /// <summary>Commits a pending title rename, if any. Used by callers that want to
        /// commit the name before closing the panel.</summary>
        public void CommitPendingNameEdit() => TitleHandle.CommitPendingEdit?.Invoke();

        /// <summary>
        /// Builds the whole visual tree once. Nothing is rebuilt later: changes reach the controls
        /// only through bindings and the handlers attached here.
        /// </summary>
        private void ConstructControl()
        {
            // A zero TranslateTransform is installed up front, so header dragging has a transform
            // to move even before Loaded replaces it.
            RenderTransform = new TranslateTransform();
            Focusable = true;
            IsTabStop = false;
            // Left/Top alignment makes the translate offset count from the parent's top-left
            // corner, which the centring maths and ClampToParent assume.
            HorizontalAlignment = HorizontalAlignment.Left;
            VerticalAlignment = VerticalAlignment.Top;

            // Fixed width of 600. The height follows the content, up to the MaxHeight set in
            // ApplyHeightCap.
            MainBorder = new Border
            {
                Width = 600,
                CornerRadius = new CornerRadius(8),
                Background = Application.Current?.FindResource("OnceColor-GreyInputBackground") as SolidColorBrush
            };

            // Cap MainBorder's height at 80% of the parent visual layer so the panel auto-centres
            // with equal spacing top and bottom. MaxHeight is finalised in ApplyHeightCap once
            // the control is attached to the visual tree (we read the parent's bounds there).

            var grid = new Grid
            {
                RowDefinitions = new RowDefinitions("48,Auto,*,Auto,Auto")
            };
            // Rows: 0 is the 48 px header, 1 the record mode, duration and shortcut row, 2 the
            // labels, 3 the visibility switch and 4 the buttons. Row 2 is the only star row, so it
            // shrinks first when MaxHeight is reached, and the chip ScrollViewer inside it
            // scrolls.
            MainBorder.Child = grid;

            // The title bar reads and writes the view model's Name through the getName and setName
            // delegates and binds its text to the Name path. TitleHandle lets the Loaded handler
            // and CommitPendingNameEdit drive it from outside.
            var titleGrid = Once.VideoAnalyser.UI.Controls.EditableTitleBar.Create(
                owner: this,
                textBindingPath: "Name",
                getName: () => ActionTemplateViewModel.Name,
                setName: name => ActionTemplateViewModel.Name = name,
                fontSize: 16,
                textForeground: null,
                iconSource: "FreehandIcon|OnceColor-GreyLight",
                activeIconSource: "FreehandIcon|OnceColor-Green",
                balanceIcon: true,
                naturalMinWidth: 80,
                emptyTextFallback: null,
                handle: TitleHandle);

            titleGrid.HorizontalAlignment = HorizontalAlignment.Center;
            titleGrid.VerticalAlignment = VerticalAlignment.Center;
            titleGrid.Margin = new Thickness(12, 0, 12, 0);

            HeaderBorder = new Border
            {
                [Grid.RowProperty] = 0,
                Background = Application.Current?.FindResource("OnceColor-Grey") as SolidColorBrush,
                Height = 48,
                CornerRadius = new CornerRadius(8, 8, 0, 0),
                Child = titleGrid
            };

            grid.Children.Add(HeaderBorder);

            // Record mode goes in column 0, duration in column 2 and shortcut in column 4, with 8
            // px spacers between them. The duration column is Auto, so when its border is hidden
            // for continuous recording it takes no width and the two star columns share the row.
            // The spacers stay.
            Grid recordModeSwitchGrid = new Grid
            {
                [Grid.RowProperty] = 1,
                Margin = new Thickness(8, 16, 8, 0),
                ColumnDefinitions = new ColumnDefinitions("*,8,Auto,8,*")
            };

            grid.Children.Add(recordModeSwitchGrid);
            recordModeSwitchGrid.Children.Add(CreateRecordModeBorder());
            recordModeSwitchGrid.Children.Add(CreateDurationEditElement());
            recordModeSwitchGrid.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(5),
                Background = Application.Current?.FindResource("OnceColor-Grey") as SolidColorBrush,
                [Grid.ColumnProperty] = 4,
                Child = new Grid
                {
                    Margin = new Thickness(10),
                    RowDefinitions = new RowDefinitions("48,*,*"),
                    Children =
                    {
                        new TextBlock
                        {
                            Text = Labels.GetLabel("ActionTemplate_EditAction_ActionShortcut_Title"),
                            FontSize = 12,
                            Foreground = (SolidColorBrush)Application.Current?.FindResource("OnceColor-GreyLight"),
                            [Grid.RowProperty] = 0,
                            VerticalAlignment = VerticalAlignment.Center,
                            HorizontalAlignment = HorizontalAlignment.Left
                        },
                        CreateShortcutHotKey(),
                        new TextBlock
                        {
                            [Grid.RowProperty] = 2,
                            TextWrapping = TextWrapping.Wrap,
                            FontSize = 10,
                            Foreground = (SolidColorBrush)Application.Current?.FindResource("OnceColor-GreyLight"),
                            Text = Labels.GetLabel("ActionTemplate_EditAction_ActionShortcut_Caption")
                        }
                    }
                }
            });

            // Each section builder sets its own Grid.Row, so the order of these Add calls does not
            // decide where the sections appear.
            grid.Children.Add(CreateAssignLabelsGrid());

            grid.Children.Add(CreateToogleSwitchGrid());

            grid.Children.Add(CreateButtonGrid());

            Content = MainBorder;
        }

        /// <summary>
        /// Two equal columns: the OK button sits at the left of column 0 and the delete button at
        /// the right of column 1.
        /// </summary>
        private Grid CreateButtonGrid()
        {
            var buttonGrid = new Grid
            {
                [Grid.RowProperty] = 4,
                Margin = new Thickness(8, 16, 8, 16),
                ColumnDefinitions = new ColumnDefinitions("*,*")
            };

            // The command takes the view model as its parameter and only calls OnDeleteRequested.
            // Any confirmation or removal is left to the caller.
            var deleteActionButton = new Button
            {
                [Grid.ColumnProperty] = 1,
                Foreground = (SolidColorBrush)Application.Current?.FindResource("OnceColor-GreyLight"),
                Background = (SolidColorBrush)Application.Current?.FindResource("OnceColor-Grey"),
                CornerRadius = new CornerRadius(4),
                BorderBrush = (SolidColorBrush)Application.Current?.FindResource("OnceColor-GreyLight"),
                BorderThickness = new Thickness(1),
                Content = Labels.GetLabel("ActionTemplate_DeleteAction_Button"),
                FontSize = 11,
                Height = 32,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand),
                Margin = new Thickness(8, 0, 0, 0),
                Classes = { "Once-GreyButton" },
                Command = new RelayCommand<ActionTemplateViewModel>(avm =>
                {
                    if (avm == null) return;
                    OnDeleteRequested?.Invoke();
                }),
                CommandParameter = ActionTemplateViewModel
            };

            var handleActionButton = new Button
            {
                [Grid.ColumnProperty] = 0,
                Height = 32,
                CornerRadius = new CornerRadius(4),
                Content = Labels.GetLabel("ActionTemplate_EditAction_OKButton"),
                FontSize = 11,
                VerticalContentAlignment = VerticalAlignment.Center,
                MinWidth = 64,
                HorizontalAlignment = HorizontalAlignment.Left,
                Classes = { "Once-ButtonGreen" }
            };
            handleActionButton.Click += (s, e) =>
            {
                OnFinished?.Invoke();
            };



            buttonGrid.Children.Add(deleteActionButton);
            buttonGrid.Children.Add(handleActionButton);

            return buttonGrid;
        }
        /// <summary>
        /// A single bordered ToggleSwitch in the first of two Auto columns. It is two-way bound to
        /// IsVisible with an explicit Source, so it does not depend on the inherited DataContext.
        /// </summary>
        private Grid CreateToogleSwitchGrid()
        {
            var toggleGrid = new Grid
            {
                [Grid.RowProperty] = 3,
                Margin = new Thickness(8, 16, 8, 0),
                ColumnDefinitions = new ColumnDefinitions("Auto, Auto")
            };

            var border = new Border
            {
                [Grid.ColumnProperty] = 0,
                CornerRadius = new CornerRadius(5),
                Background = Application.Current?.FindResource("OnceColor-Grey") as SolidColorBrush
            };

            var toggleSwitch = new ToggleSwitch
            {
                Margin = new Thickness(10),
                Content = Labels.GetLabel("ActionTemplate_EditAction_Visible"),
                OnContent = Labels.GetLabel("MessageBoxDialog_ResultYes"),
                OffContent = Labels.GetLabel("MessageBoxDialog_ResultNo"),
                FontSize = 12,
                Foreground = Brushes.White
            };

            toggleSwitch.Bind(ToggleSwitch.IsCheckedProperty, new Avalonia.Data.Binding
            {
                Source = ActionTemplateViewModel,
                Path = nameof(ActionTemplateViewModel.IsVisible),
                Mode = Avalonia.Data.BindingMode.TwoWay
            });

            border.Child = toggleSwitch;
            toggleGrid.Children.Add(border);

            return toggleGrid;
        }
        /// <summary>
        /// Builds the label section: a title row with a short-lived result message, an input row
        /// with a text box and an add button, and the chip list below.
        /// </summary>
        private Grid CreateAssignLabelsGrid()
        {
            Grid assignLabelsGrid = new Grid { [Grid.RowProperty] = 2, Margin = new Thickness(8, 16, 8, 0) };

            Border border = new Border
            {
                CornerRadius = new CornerRadius(5),
                Background = Application.Current?.FindResource("OnceColor-Grey") as SolidColorBrush
            };
            assignLabelsGrid.Children.Add(border);

            Grid grid = new Grid
            {
                Margin = new Thickness(10),
                RowDefinitions = new RowDefinitions("48,Auto,*")
            };
            border.Child = grid;

            Grid inputGrid = new Grid
            {
                [Grid.RowProperty] = 0,
                ColumnDefinitions = new ColumnDefinitions("Auto,*")
            };
            grid.Children.Add(inputGrid);

            inputGrid.Children.Add(new TextBlock
            {
                [Grid.ColumnProperty] = 0,
                Text = Labels.GetLabel("ActionTemplate_EditAction_AssignLabels_Title"),
                Foreground = (SolidColorBrush)Application.Current?.FindResource("OnceColor-GreyLight"),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left
            });

            // Holds the outcome message after an add. When idle it is empty and transparent.
            // AssignLabelFromInputAsync colours and fills it, then resets both 1500 ms later.
            TextBlock resultTextBox = new TextBlock
            {
                [Grid.ColumnProperty] = 1,
                Text = string.Empty,
                Foreground = Brushes.Transparent,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            inputGrid.Children.Add(resultTextBox);

            Grid labelInputGrid = new Grid
            {
                [Grid.RowProperty] = 1,
                ColumnDefinitions = new ColumnDefinitions("*, Auto")
            };
            grid.Children.Add(labelInputGrid);

            Border inputBoxBorder = new Border
            {
                [Grid.ColumnProperty] = 0,
                CornerRadius = new CornerRadius(5, 0, 0, 5),
                Background = InputBackgroundBrush,
                BorderBrush = InputBackgroundBrush,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 10, 0, 10),
                Height = 32,
                Padding = new Thickness(10, 0, 10, 0),
                ClipToBounds = true,
                Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand),
            };

            // MaxLength limits a typed label to 30 characters. The TextBox is transparent inside
            // inputBoxBorder, which supplies the visible background and the rounded left corners.
            TextBox labelInputBox = new TextBox
            {
                Foreground = Brushes.White,
                CaretBrush = Brushes.White,
                FontSize = 11,
                CornerRadius = new CornerRadius(5, 0, 0, 5),
                Background = Brushes.Transparent, // Ensure the TextBox background is transparent to show the border's background
                BorderBrush = InputBackgroundBrush,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Height = 32,
                MaxLength = 30,
                BorderThickness = new Thickness(1),
                PlaceholderText = Labels.GetLabel("ActionTemplate_EditAction_AssignLabels_Watermark")
            };

            // Enter mirrors the add button: add the label, clear the input on success and
            // flash the result message. Escape clears the input.
            async Task AssignLabelFromInputAsync()
            {
                if (ActionTemplateViewModel == null) return;

                // AddExtraLabelToShow decides whether the label is valid; this code only reacts to
                // the result. Any result other than Added or Duplicate selects the empty-label
                // message, so every failure that is not a duplicate is shown as empty input.
                var result = ActionTemplateViewModel.AddExtraLabelToShow(labelInputBox.Text);

                if (result == LabelAddResult.Added)
                {
                    labelInputBox.Text = string.Empty;
                    resultTextBox.Foreground = (SolidColorBrush)Application.Current?.FindResource("OnceColor-Green");
                    resultTextBox.Text = Labels.GetLabel("ActionTemplate_EditAction_AssignLabels_Successfull");
                }
                else
                {
                    resultTextBox.Foreground = Brushes.Red;
                    resultTextBox.Text = result == LabelAddResult.Duplicate
                        ? Labels.GetLabel("ActionTemplate_EditAction_AssignLabels_Unsuccessfull_Exists")
                        : Labels.GetLabel("ActionTemplate_EditAction_AssignLabels_Unsuccessfull_Empty");

                    // A duplicate clears the input; otherwise the typed text stays.
                    if (result == LabelAddResult.Duplicate)
                    {
                        labelInputBox.Text = string.Empty;
                    }
                }

                // The await resumes on the UI thread through Avalonia's synchronisation context,
                // so the message is reset there 1500 ms after this call.
                await Task.Delay(1500);
                resultTextBox.Foreground = Brushes.Transparent;
                resultTextBox.Text = string.Empty;
            }

            // Enter runs the same add as the button, but the task is discarded rather than
            // awaited. The 1500 ms reset still runs on its own.
            var labelInputBoxEnterInvokableCommand = new RelayCommand<ActionTemplateViewModel>(
                    avm => { _ = AssignLabelFromInputAsync(); });

            // Escape only clears the text and shows no result message.
            var labelInputBoxEnterInvokableCommand2 = new RelayCommand<object>(o =>
               {
                   labelInputBox.Text = string.Empty;
               });

            // Key bindings fire only while the TextBox has focus, and only for the bare key.
            // KeyModifiers.None does not match Enter pressed with Shift or Control.
            labelInputBox.KeyBindings.Add(new KeyBinding { Gesture = new KeyGesture(Key.Enter, KeyModifiers.None), Command = labelInputBoxEnterInvokableCommand, CommandParameter = ActionTemplateViewModel });
            labelInputBox.KeyBindings.Add(new KeyBinding { Gesture = new KeyGesture(Key.Escape, KeyModifiers.None), Command = labelInputBoxEnterInvokableCommand2 });

            inputBoxBorder.Child = labelInputBox;
            labelInputGrid.Children.Add(inputBoxBorder);

            Button assignButton = new Button
            {
                [Grid.ColumnProperty] = 1,
                Content = Labels.GetLabel("SettingsView_CloudStorage_Add"),
                MinWidth = 55,
                Height = 32,
                CornerRadius = new CornerRadius(0, 5, 5, 0),
                Classes = { "Once-ButtonGreen" }
            };
            // Handled has to be set before the await. Once the handler yields, event routing has
            // moved on, and setting it afterwards would have no effect.
            assignButton.Click += async (s, e) =>
            {
                e.Handled = true;
                if (s is not Button button) return;

                await AssignLabelFromInputAsync();
            };

            labelInputGrid.Children.Add(assignButton);

            // The chip list goes into the inner grid's star row. ActionTemplateLabels sets row 2
            // on its ScrollViewer.
            grid.Children.Add(ActionTemplateLabels());

            return assignLabelsGrid;
        }
        /// <summary>
        /// Builds the chip list: an ItemsControl that renders each label as a chip in a WrapPanel,
        /// a Canvas overlay holding the drop caret, and a ScrollViewer around both. The same
        /// dropCaret instance is shared by every chip's drag source and by the host's drop target,
        /// which lets a chip hide, when its drag ends, a caret the target showed.
        /// </summary>
        private Control ActionTemplateLabels()
        {
            // Assigned labels are shown as chips in a wrapping row; a chip can be removed with
            // its delete button or dragged to a new position.

            // Insertion caret: a vertical line positioned at the gap where a drop would land.
            // Starts hidden so the empty trailing gap stays clean.
            var dropCaret = new Border
            {
                Width = 2,
                CornerRadius = new CornerRadius(1),
                Background = Application.Current?.FindResource("OnceColor-GreenDark") as SolidColorBrush,
                IsVisible = false,
            };

            var chipsContainer = new ItemsControl();
            // ItemsSource follows ExtraLabelsToShow. Item indexes in this control are the indexes
            // carried by the drag payload and passed to MoveExtraLabelToShow.
            chipsContainer.Bind(ItemsControl.ItemsSourceProperty, new Avalonia.Data.Binding
            {
                Source = ActionTemplateViewModel,
                Path = nameof(ActionTemplateViewModel.ExtraLabelsToShow),
                Mode = Avalonia.Data.BindingMode.TwoWay
            });
            chipsContainer.ItemsPanel = new FuncTemplate<Panel>(() =>
            {
                // Chips grow left-to-right and wrap onto a new line when the row exceeds
                // the available width.
                return new WrapPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
            });
            // One chip per label string: a rounded border holding the trimmed text and a remove
            // button. Removal passes the captured label string, not its position.
            chipsContainer.ItemTemplate = new FuncDataTemplate<string>((x, _) =>
            {
                var tagBorder = new Border
                {
                    Background = InputBackgroundBrush,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    Margin = new Thickness(0, 0, 4, 9),
                    Height = 20,
                    Padding = new Thickness(5),
                    CornerRadius = new CornerRadius(10)
                };

                var tagChipGrid = new Grid
                {
                    Height = 20,
                    ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
                    VerticalAlignment = VerticalAlignment.Stretch
                };
                // MaxWidth 480 with character ellipsis keeps a long label on one chip line inside
                // the 600 px panel.
                var textBlock = new TextBlock
                {
                    [Grid.ColumnProperty] = 0,
                    Foreground = Brushes.White,
                    Text = x,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 10,
                    FontWeight = FontWeight.Bold,
                    MaxWidth = 480,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                var imageChip = new Image
                {
                    Source = StringToIImageResolver.Resolve("DeleteAnalysisIcon|OnceColor-White"),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                };

                var removeButton = new Button
                {
                    [Grid.ColumnProperty] = 1,
                    Content = imageChip,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Foreground = Brushes.White,
                    VerticalAlignment = VerticalAlignment.Center,
                    Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand),
                    Padding = new Thickness(5, 7, 5, 7)
                };

                // Handled stops the click from bubbling. AttachChipDragSource also ignores presses
                // on this button, so clicking it never starts a reorder.
                removeButton.Click += (s, e) =>
                {
                    e.Handled = true;
                    if (s is not Button b) return;
                    if (ActionTemplateViewModel != null)
                        ActionTemplateViewModel.RemoveExtraLabelToShow(x);
                };

                tagChipGrid.Children.Add(textBlock);
                tagChipGrid.Children.Add(removeButton);
                tagBorder.Child = tagChipGrid;

                // Each call gives this chip its own drag state. The ItemsControl and the caret are
                // passed in so the chip can find its index and hide the caret when its drag ends.
                AttachChipDragSource(tagBorder, removeButton, chipsContainer, dropCaret);

                return tagBorder;
            });

            // Non-interactive overlay that renders only the caret. Chips keep DataContext +
            // pointer handlers; this Canvas just paints the drop-position marker on top.
            var caretOverlay = new Canvas
            {
                IsHitTestVisible = false,   // pass-through so drag-over events reach chipsHost
            };
            caretOverlay.Children.Add(dropCaret);

            // Both children fill the Grid's single cell with no margins, so positions relative to
            // chipsContainer are also positions on the caret Canvas. ComputeDrop and ShowCaret
            // rely on that match.
            var chipsHost = new Grid
            {
                // Transparent background so drops in the gaps between and after the chips
                // still reach the host.
                Background = Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            chipsHost.Children.Add(chipsContainer);
            chipsHost.Children.Add(caretOverlay);

            AttachChipReorderDropTarget(chipsHost, chipsContainer, dropCaret);

            // Horizontal scrolling is disabled so the WrapPanel is measured against the available
            // width and wraps. When the star row is squeezed by the height cap, the chips scroll
            // vertically instead.
            var chipsScrollViewer = new ScrollViewer
            {
                [Grid.RowProperty] = 2,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = chipsHost
            };

            return chipsScrollViewer;
        }
        // Chip lifecycle:
        //
        //   PointerPressed (left button, not on the remove button) - arm and remember the press.
        //   PointerMoved - once the press has moved past ChipDragThreshold, start the drag.
        //   PointerMoved without the left button - press cancelled; disarm.
        //   PointerReleased / PointerCaptureLost - disarm.
        //   PointerExited while not dragging - disarm.
        private void AttachChipDragSource(Border chip, Button removeButton, ItemsControl itemsControl, Border dropCaret)
        {
            // Drag state lives in these locals, captured by the handlers below. Each chip
            // therefore has its own copy, and a press on one chip never arms another.
            Point pressOrigin = default;
            PointerPressedEventArgs pressArgs = null;
            bool armed = false;
            bool isDragging = false;

            void Disarm()
            {
                armed = false;
                pressArgs = null;
            }

            chip.PointerPressed += (_, args) =>
            {
                if (!args.GetCurrentPoint(chip).Properties.IsLeftButtonPressed) return;
                // Presses on the remove button (or anything inside it) don't start a drag.
                if (args.Source == removeButton || (args.Source is Visual sourceVisual && removeButton.IsVisualAncestorOf(sourceVisual))) return;

                pressOrigin = args.GetPosition(chip);
                // The press event is kept because DoDragDropAsync needs the pointer event that
                // began the gesture, not a later move.
                pressArgs = args;
                armed = true;
            };

            chip.PointerReleased += (_, _) => Disarm();
            chip.PointerCaptureLost += (_, _) => Disarm();
            // The pointer leaves the chip while a drag runs, so an exit at that point must not
            // disarm.
            chip.PointerExited += (_, _) => { if (!isDragging) Disarm(); };

            chip.PointerMoved += async (_, e) =>
            {
                if (!armed || isDragging || pressArgs is null) return;

                var ptrPoint = e.GetCurrentPoint(chip);
                var ptrProps = ptrPoint.Properties;
                if (!ptrProps.IsLeftButtonPressed) { Disarm(); return; }

                Point currentPosition = e.GetPosition(chip);
                Vector delta = currentPosition - pressOrigin;
                // The drag waits while both axes stay under the threshold. Example: pressed at
                // (10,8), a move to (14,11) is 4 and 3 away and keeps waiting, while a move to
                // (15,8) is 5 away in X and starts the drag.
                if (Math.Abs(delta.X) < ChipDragThreshold && Math.Abs(delta.Y) < ChipDragThreshold)
                    return;


                // The index comes from the chip's container when the drag starts and is checked
                // against the view model's list. A chip that does not map to a current label
                // starts no drag and stays armed.
                var chipIndex = ChipIndexOf(chip, itemsControl);
                if (chipIndex == null) return;

                int index = chipIndex.Value;
                if (index < 0 || index >= ActionTemplateViewModel.ExtraLabelsToShow.Count) return;

                // Clearing armed and setting isDragging before the await stops moves that arrive
                // during the drag from starting a second one.
                armed = false;
                isDragging = true;

                var transferData = new DataTransfer();
                var transferItem = new DataTransferItem();
                var capturedLabel = ActionTemplateViewModel.ExtraLabelsToShow[index];
                // Index and label are recorded together so the drop can ignore a stale drag. Plain
                // text is added alongside, with a fixed fallback when the label is null.
                transferItem.Set(ActionLabelFormat, new ActionLabelDragPayload(index, capturedLabel));
                transferItem.Set(DataFormat.Text, capturedLabel ?? "action-label");
                transferData.Add(transferItem);

                try
                {
                    // Because this handler is an async lambda, the catch is what keeps a failing
                    // drag from throwing out of it. Failures are only written through Log.
                    await DragDrop.DoDragDropAsync(pressArgs, transferData, DragDropEffects.Move);
                }
                catch (Exception ex)
                {
                    Log?.Invoke($"Action label drag failed: {ex}");
                }
                finally
                {
                    // Resets the chip and hides the shared caret however the drag ended, including
                    // drops outside the host, where no Drop handler runs.
                    isDragging = false;
                    Disarm();
                    dropCaret.IsVisible = false;
                }
            };
        }
        // Walks from the chip up to the ItemsControl, returning the index of the
        // ContentPresenter that hosts the chip. ContentPresenter is what ItemsControl wraps
        // each template result in; IndexFromContainer then maps it back to an item index.
        private static int? ChipIndexOf(Control chip, ItemsControl itemsControl)
        {
            for (Visual current = chip; current != null; current = current.GetVisualParent())
            {
                if (current is Avalonia.Controls.Presenters.ContentPresenter presenter)
                {
                    // A ContentPresenter not owned by this ItemsControl yields -1, and the walk
                    // continues upward.
                    int idx = itemsControl.IndexFromContainer(presenter);
                    if (idx >= 0) return idx;
                }
                // Stopping at the ItemsControl keeps the walk from matching presenters higher up
                // the tree. Reaching it without a match gives null.
                if (current == itemsControl)
                    break;
            }
            return null;
        }

        /// <summary>
        /// Attaches drop-target wiring to the chips host so a dragged chip can be dropped at any
        /// other position. DragOver picks the chip nearest the cursor and shows a 2px vertical
        /// caret on the side the drop would land. DragLeave hides the caret after a short delay.
        /// Drop moves the label via <see cref="ActionTemplateViewModel.MoveExtraLabelToShow"/>.
        /// </summary>
        private void AttachChipReorderDropTarget(Control chipsHost, ItemsControl itemsControl, Border dropCaret)
        {
            // Without AllowDrop the host would receive no DragOver or Drop events.
            DragDrop.SetAllowDrop(chipsHost, true);

            // DragLeave starts this timer and DragOver and Drop stop it. Its Tick is the only
            // place that hides the caret after a leave.
            var caretHideTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };

            // Bounds of the chip container at the given index, in itemsControl coordinates;
            // null when the index is out of range or the container isn't realised.
            Rect? ChipBoundsOf(int index)
            {
                // Checks ItemCount rather than the view model list, so indexes match what the
                // ItemsControl currently shows.
                if (index < 0 || index >= itemsControl.ItemCount) return null;
                if (itemsControl.ContainerFromIndex(index) is not Control container) return null;

                // A null result from TranslatePoint, when the two visuals cannot be related, is
                // treated like an unrealised container.
                var origin = container.TranslatePoint(new Point(0, 0), itemsControl);
                return origin is null
                    ? (Rect?)null
                    : new Rect(origin.Value, container.Bounds.Size);
            }

            // Picks the chip closest to the cursor: smallest vertical gap to the chip's row
            // (0 inside it), then smallest horizontal distance to the chip's centre. The drop
            // lands after that chip when the cursor is right of its centre, else before it.
            (int index, Rect anchor, bool drawAfter)? ComputeDrop(Point p)
            {
                int bestIdx = -1;
                double bestCost = double.MaxValue;
                double bestCenterDist = double.MaxValue;
                Rect bestBounds = default;

                // Every chip with known bounds is scored. When both gaps tie, the earlier chip
                // stays best, because only strictly smaller values replace it.
                for (int i = 0; i < itemsControl.ItemCount; i++)
                {
                    var bounds = ChipBoundsOf(i);
                    if (bounds == null) continue;
                    var b = bounds.Value;

                    // Example with chips A (x 0-60, y 0-20), B (x 64-124, y 0-20) and C (x 0-60, y
                    // 29-49). At pointer (70,10), A and B both have a vGap of 0; hGap is 40 for A
                    // and 24 for B, so B wins, and since 70 is left of its centre at 94 the result
                    // is index 1, before B. At pointer (100,25), vGap is 5 for A and B but 4 for
                    // C, so C wins even though it is further sideways; 100 is right of its centre
                    // at 30, giving index 3, after C.
                    double vGap = p.Y < b.Y ? (b.Y - p.Y)
                                 : p.Y > b.Bottom ? (p.Y - b.Bottom)
                                 : 0;
                    double hGap = Math.Abs(p.X - b.Center.X);

                    if (vGap < bestCost)
                    {
                        bestCost = vGap;
                        bestCenterDist = hGap;
                        bestIdx = i;
                        bestBounds = b;
                    }
                    else if (vGap == bestCost && hGap < bestCenterDist)
                    {
                        // Same y-band as the current best - prefer the laterally-nearer chip.
                        bestCenterDist = hGap;
                        bestIdx = i;
                        bestBounds = b;
                    }
                }

                // Null only when no chip has usable bounds, as with an empty list. Callers then
                // hide the caret or ignore the drop.
                if (bestIdx < 0) return null;

                var centre = bestBounds.Center;
                bool drawAfter = p.X >= centre.X;
                // The returned index is an insertion point from 0 to Count in the list as it
                // stands before the move. drawAfter only tells ShowCaret which edge of the anchor
                // chip to mark.
                return (drawAfter ? bestIdx + 1 : bestIdx, bestBounds, drawAfter);
            }

            // Places the 2 px caret on the chosen edge of the anchor chip. Example: for an anchor
            // at x 64, width 60, y 0, height 20, drawn after, left is 124 - 1 = 123, top is 2 and
            // height is 15. The Max calls keep the left position and the height from going
            // negative.
            void ShowCaret(Rect anchor, bool after)
            {
                Canvas.SetLeft(dropCaret, Math.Max(0, (after ? anchor.Right : anchor.X) - 1));
                Canvas.SetTop(dropCaret, anchor.Y + 2);
                dropCaret.Height = Math.Max(0, anchor.Height - 5);

                dropCaret.IsVisible = true;
            }

            // Debounced hide so transient DragLeave events (between chips) don't flicker the
            // caret off and on. Cancelled by the next DragOver or drop.
            caretHideTimer.Tick += (_, _) =>
            {
                caretHideTimer.Stop();
                dropCaret.IsVisible = false;
            };

            // Registered with handledEventsToo, so the host still sees drag events that chips or
            // their children have already marked handled.
            chipsHost.AddHandler(DragDrop.DragOverEvent, (_, e) =>
            {
                // Drags without the chip payload get no drop effect, so outside text or files
                // cannot be dropped here.
                if (!e.DataTransfer.Contains(ActionLabelFormat))
                {
                    e.DragEffects = DragDropEffects.None;
                    return;
                }

                // A DragOver that follows a DragLeave between chips cancels the pending hide,
                // which keeps the caret steady.
                caretHideTimer.Stop();

                // Uses the same point-to-index logic as the Drop handler, in itemsControl
                // coordinates, so the caret marks where the drop would land.
                if (ComputeDrop(e.GetPosition(itemsControl)) is not (var index, var anchor, var after))
                {
                    dropCaret.IsVisible = false;
                    e.DragEffects = DragDropEffects.None;
                    return;
                }

                ShowCaret(anchor, after);
                e.DragEffects = DragDropEffects.Move;
                e.Handled = true;
            }, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);

            // Hiding goes through the UI-thread timer rather than a delayed task so the caret
            // is never touched off the UI thread.
            chipsHost.AddHandler(DragDrop.DragLeaveEvent, (_, __) =>
            {
                // Restarting rather than only starting resets the 80 ms wait on each leave.
                caretHideTimer.Stop();
                caretHideTimer.Start();
            },
            RoutingStrategies.Direct | RoutingStrategies.Bubble, true);

            // The caret is hidden first, so it disappears even when the drop is then ignored.
            chipsHost.AddHandler(DragDrop.DropEvent, (_, e) =>
            {
                caretHideTimer.Stop();
                dropCaret.IsVisible = false;

                var payload = e.DataTransfer.TryGetValue(ActionLabelFormat);

                if (payload is null) return;

                // The drop is ignored when the source index is out of range, or when the list no
                // longer holds the same label there, as happens if labels were added, removed or
                // moved during the drag.
                if (payload.Index < 0 ||
                    payload.Index >= ActionTemplateViewModel.ExtraLabelsToShow.Count ||
                    ActionTemplateViewModel.ExtraLabelsToShow[payload.Index] != payload.Label)
                {
                    return;
                }

                // The target is recomputed at the drop point rather than taken from the caret. The
                // two agree because both come from ComputeDrop.
                if (ComputeDrop(e.GetPosition(itemsControl)) is not (var index, _, _)) return;

                // Passes the source index and the insertion index as computed. A drop after the
                // last chip gives Count, and dropping a chip onto itself gives its own index or
                // the one after it.
                ActionTemplateViewModel.MoveExtraLabelToShow(payload.Index, index);
                e.Handled = true;
            }, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
        }

        /// <summary>
        /// Builds the record mode section with two radio buttons that show and set RecordingType.
        /// Their IsChecked bindings run one-way from the view model through converters. A click
        /// runs a command that writes RecordingType, and the bindings then update both buttons.
        /// </summary>
        private Border CreateRecordModeBorder()
        {
            var border = new Border
            {
                [Grid.ColumnProperty] = 0,
                CornerRadius = new CornerRadius(5),
                Background = Application.Current?.FindResource("OnceColor-Grey") as SolidColorBrush
            };


            Grid main = new Grid()
            {
                Margin = new Thickness(10),
                RowDefinitions = new RowDefinitions("48,*"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
            };

            border.Child = main;

            main.Children.Add(new TextBlock { Text = Labels.GetLabel("ActionTemplate_EditAction_RecordMode_Title"), FontSize = 12, [Grid.RowProperty] = 0, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left, Foreground = (SolidColorBrush)Application.Current?.FindResource("OnceColor-GreyLight") });

            StackPanel recordSwitchPanel = new StackPanel
            {
                [Grid.RowProperty] = 1,
                Orientation = Orientation.Vertical,
                Margin = new Thickness(0, 10, 0, 10),
            };

            main.Children.Add(recordSwitchPanel);


            // With no Source, this binding reads RecordingType from the DataContext inherited from
            // the constructor. Because it is one-way, the radio group unchecking this button never
            // writes back; only the command changes the mode.
            RadioButton continuousRecording = new RadioButton
            {
                GroupName = "RecordModeOptions",
                Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand),
                FontSize = 10,
                Foreground = (SolidColorBrush)Application.Current?.FindResource("OnceColor-GreyLight"),
                Margin = new Thickness(0, 0, 0, 5),
                [!RadioButton.IsCheckedProperty] = new Avalonia.Data.Binding
                {
                    Path = nameof(ActionTemplateViewModel.RecordingType),
                    Converter = new FuncValueConverter<ActionRecordingType, bool>(type => type == ActionRecordingType.Continuous),
                    Mode = Avalonia.Data.BindingMode.OneWay,
                },
                Command = new RelayCommand<ActionTemplateViewModel>(atv =>
                {
                    atv.RecordingType = ActionRecordingType.Continuous;
                }),
                CommandParameter = ActionTemplateViewModel
            };
            // The label's Foreground is bound to the radio button's Foreground, so the colour set
            // by the observer below also recolours the text.
            continuousRecording.Content = new TextBlock
            {
                Text = Labels.GetLabel("ActionTemplate_EditAction_RecordMode_ContinuousMode"),
                [!TextBlock.ForegroundProperty] = new Avalonia.Data.Binding
                {
                    Path = nameof(TextBlock.Foreground),
                    Source = continuousRecording,
                },
                FontSize = 10
            };

            // Turns the button white when checked and grey otherwise. The observable reports the
            // current value when subscribed, so the starting colour matches the initial mode.
            continuousRecording.GetObservable(ToggleButton.IsCheckedProperty).Subscribe(isChecked =>
            {
                continuousRecording.Foreground = isChecked == true ? Brushes.White : Application.Current?.FindResource("OnceColor-GreyLight") as IBrush;
            });

            recordSwitchPanel.Children.Add(continuousRecording);


            // Same scheme as continuousRecording, for Singleclick. Here the text reaches the
            // button's Foreground through an ancestor lookup instead of a direct Source.
            RadioButton singleClickRecording = new RadioButton
            {
                GroupName = "RecordModeOptions",
                Content = new TextBlock
                {
                    Text = Labels.GetLabel("ActionTemplate_EditAction_RecordMode_SingleClickMode"),
                    [!TextBlock.ForegroundProperty] =
                    new Avalonia.Data.Binding
                    {
                        Path = nameof(TextBlock.Foreground),
                        RelativeSource = new Avalonia.Data.RelativeSource(Avalonia.Data.RelativeSourceMode.FindAncestor)
                    },
                    FontSize = 10
                },
                Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand),
                FontSize = 10,
                Foreground = (SolidColorBrush)Application.Current?.FindResource("OnceColor-GreyLight"),
                Margin = new Thickness(0, 0, 0, 5),
                [!RadioButton.IsCheckedProperty] = new Avalonia.Data.Binding
                {
                    Path = nameof(ActionTemplateViewModel.RecordingType),
                    Converter = new FuncValueConverter<ActionRecordingType, bool>(type => type == ActionRecordingType.Singleclick),
                    Mode = Avalonia.Data.BindingMode.OneWay,
                },
                Command = new RelayCommand<ActionTemplateViewModel>(atv =>
                  {
                      atv.RecordingType = ActionRecordingType.Singleclick;
                  }),
                CommandParameter = ActionTemplateViewModel
            };

            singleClickRecording.GetObservable(ToggleButton.IsCheckedProperty).Subscribe(isChecked =>
            {
                singleClickRecording.Foreground = isChecked == true ? Brushes.White : Application.Current?.FindResource("OnceColor-GreyLight") as IBrush;
            });

            recordSwitchPanel.Children.Add(singleClickRecording);

            return border;
        }
        /// <summary>
        /// Builds the two duration spinners inside a border that is shown only while
        /// RecordingTypeIsNotContinuous is true. The border sits in the Auto column 2 of the record
        /// row.
        /// </summary>
        private Border CreateDurationEditElement()
        {
            var durationEditPanel = new Grid
            {
                Margin = new Thickness(10),
                RowDefinitions = new RowDefinitions("48,*,*"),
                Children =
                {
                    new TextBlock{Text = Labels.GetLabel("ActionTemplate_EditAction_Duration_Title"), FontSize = 12, [Grid.RowProperty] = 0, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left, Foreground = (SolidColorBrush)Application.Current?.FindResource("OnceColor-GreyLight") },
                }
            };

            Grid beforeDurationGrid = new Grid { [Grid.RowProperty] = 1, ColumnDefinitions = new ColumnDefinitions("*,*"), Margin = new Thickness(0, 10, 10, 0) };
            durationEditPanel.Children.Add(beforeDurationGrid);

            beforeDurationGrid.Children.Add(new TextBlock { [Grid.ColumnProperty] = 0, Text = Labels.GetLabel("ActionTemplate_EditAction_Duration_StartLabel"), FontSize = 11, Foreground = (SolidColorBrush)Application.Current?.FindResource("OnceColor-GreyLight"), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 20, 0) });
            // Two-way bound to DefaultStart through the DataContext, with a range of 1 to 40.
            // FallbackValue 4 is shown when the path cannot be resolved.
            beforeDurationGrid.Children.Add(new Once.VideoAnalyser.UI.Controls.NumericSpinnerControl { [Grid.ColumnProperty] = 1, Name = "startValueNumericUpDown", [!Once.VideoAnalyser.UI.Controls.NumericSpinnerControl.ValueProperty] = new Avalonia.Data.Binding(nameof(ActionTemplateViewModel.DefaultStart)) { FallbackValue = 4, Mode = Avalonia.Data.BindingMode.TwoWay }, ShowLeadingText = true, LeadingText = "-", Minimum = 1, Maximum = 40, Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand) });

            Grid afterDurationGrid = new Grid { [Grid.RowProperty] = 2, ColumnDefinitions = new ColumnDefinitions("*,*"), Margin = new Thickness(0, 10, 10, 10) };
            durationEditPanel.Children.Add(afterDurationGrid);



            afterDurationGrid.Children.Add(new TextBlock { [Grid.ColumnProperty] = 0, Text = Labels.GetLabel("ActionTemplate_EditAction_Duration_EndLabel"), FontSize = 11, Foreground = (SolidColorBrush)Application.Current?.FindResource("OnceColor-GreyLight"), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 20, 0) });
            // Same settings as the start spinner, bound to DefaultEnd with a plus prefix.
            afterDurationGrid.Children.Add(new Once.VideoAnalyser.UI.Controls.NumericSpinnerControl { [Grid.ColumnProperty] = 1, Name = "end", [!Once.VideoAnalyser.UI.Controls.NumericSpinnerControl.ValueProperty] = new Avalonia.Data.Binding(nameof(ActionTemplateViewModel.DefaultEnd)) { FallbackValue = 4, Mode = Avalonia.Data.BindingMode.TwoWay }, ShowLeadingText = true, LeadingText = "+", Minimum = 1, Maximum = 40, Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand) });



            var border = new Border
            {
                [Grid.ColumnProperty] = 2,
                CornerRadius = new CornerRadius(5),
                Background = Application.Current?.FindResource("OnceColor-Grey") as SolidColorBrush,
                [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding { Path = nameof(ActionTemplateViewModel.RecordingTypeIsNotContinuous), Source = ActionTemplateViewModel },
                Child = durationEditPanel
            };

            return border;
        }

        /// <summary>
        /// Builds the hotkey editor: a one-character text box for the key and a combo box for the
        /// modifier. Both are two-way bound to the view model and both can raise OnHotkeyChanged.
        /// </summary>
        private Grid CreateShortcutHotKey()
        {
            // Enum.GetValues lists the named KeyModifiers values, so each row is a single
            // modifier. Shift is always left out, and Meta is left out on Windows. None shows its
            // enum name; the others use GetModifierDisplayName.
            var keyModifierItems = Enum.GetValues<KeyModifiers>()
                                       .Where(m => m != KeyModifiers.Shift)                              // Shift is not offered
                                       .Where(m => !OperatingSystem.IsWindows() || m != KeyModifiers.Meta) // Meta is not offered on Windows
                                       .Select(m => new { Value = m, Name = m == KeyModifiers.None ? m.ToString() : ActionTemplateViewModel.GetModifierDisplayName(m) })
                                       .ToList();

            // MaxLength 1 keeps the key to one character. The two-way binding writes it to
            // RecordingHotkey.
            var shortcutHotKeyInput = new TextBox
            {
                Foreground = Brushes.White,
                TextAlignment = TextAlignment.Center,
                FontSize = 11,
                CornerRadius = new CornerRadius(5),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                BorderBrush = Brushes.Transparent,
                Margin = new Thickness(10, 0, 0, 0),
                CaretBrush = Brushes.White,
                // The hotkey is a single key.
                MaxLength = 1,
                [!TextBox.TextProperty] = new Avalonia.Data.Binding(nameof(ActionTemplateViewModel.RecordingHotkey))
                {
                    Source = ActionTemplateViewModel,
                    Mode = Avalonia.Data.BindingMode.TwoWay
                }
            };

            shortcutHotKeyInput.DataContext = DataContext;

            shortcutHotKeyInput.IsEnabled = true;
            shortcutHotKeyInput.HorizontalAlignment = HorizontalAlignment.Left;
            shortcutHotKeyInput.VerticalAlignment = VerticalAlignment.Center;

            // Make sure the input can receive focus
            shortcutHotKeyInput.Focusable = true;
            shortcutHotKeyInput.Height = 32;
            shortcutHotKeyInput.Width = 64;
            Grid.SetColumn(shortcutHotKeyInput, 0);

            // Select the current key on focus so the next keystroke replaces it.
            shortcutHotKeyInput.GotFocus += (sender, _) =>
            {
                if (sender is not TextBox textBox) return;
                // Posted at Background priority so the selection is applied after the focus and
                // click handling that would otherwise place the caret and clear it.
                Avalonia.Threading.Dispatcher.UIThread.Post(textBox.SelectAll, Avalonia.Threading.DispatcherPriority.Background);
            };

            // Keep the typed key upper-case.
            shortcutHotKeyInput.TextChanged += (sender, e) =>
            {
                // Empty text returns before OnHotkeyChanged, so clearing the key does not notify
                // listeners.
                var text = shortcutHotKeyInput.Text;
                if (string.IsNullOrEmpty(text))
                {
                    return;
                }

                var uppercaseWhole = text.ToUpperInvariant();
                if (!string.Equals(uppercaseWhole, text, StringComparison.Ordinal))
                {
                    // Assigning the upper-case text raises TextChanged again. In that pass the
                    // text already matches, so it is not rewritten a second time.
                    shortcutHotKeyInput.Text = uppercaseWhole;
                }

                // Notify on every change so listeners re-read the hotkey.
                OnHotkeyChanged?.Invoke();

                // Re-selecting after each change lets the next keystroke replace the key;
                // otherwise MaxLength 1 would block it.
                if (shortcutHotKeyInput.IsFocused)
                {
                    // Select the text so the next keystroke replaces it.
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        shortcutHotKeyInput.SelectAll();
                    }, Avalonia.Threading.DispatcherPriority.Background);
                }
            };

            // Items are the anonymous Value/Name rows built above, and DisplayMember shows Name.
            var keyModifierComboBox = new ComboboxControl
            {
                Foreground = Brushes.White,
                Background = Application.Current?.FindResource("OnceColor-GreyDarkInputBackground") as SolidColorBrush,
                PopupBackground = Application.Current?.FindResource("OnceColor-GreyDarkInputBackground") as SolidColorBrush,
                FontSize = 11,
                CornerRadius = new CornerRadius(5),
                BorderThickness = new Thickness(0),
                BorderBrush = Brushes.Transparent,
                Margin = new Thickness(0, 0, 0, 0),
                Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand),
                [!ComboboxControl.ItemsProperty] = new Avalonia.Data.Binding { Source = keyModifierItems },
                DisplayMember = "Name",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Height = 32,
                Padding = new Thickness(10, 0, 0, 0),
                [Grid.ColumnProperty] = 1,
                [!ComboboxControl.SelectedItemProperty] = new Avalonia.Data.Binding
                {
                    Path = nameof(ActionTemplateViewModel.RecordingHotKeyModifier),
                    Source = ActionTemplateViewModel,
                    Mode = Avalonia.Data.BindingMode.TwoWay,
                    // Maps the modifier to its list row and back.
                    Converter = new FuncValueConverter<object, object>(
                        v => keyModifierItems.FirstOrDefault(x => Equals(x.Value, v)),
                        v =>
                        {
                            // Going forward, a modifier missing from the list, such as Shift, maps
                            // to null and nothing is selected. Going back, Value is read by
                            // reflection because the row type is anonymous, so a null selection
                            // writes null to RecordingHotKeyModifier.
                            var prop = v?.GetType().GetProperty("Value");
                            return prop?.GetValue(v);
                        })
                }
            };

            // Highlight colour for the dropdown rows.
            keyModifierComboBox.HighlightBackground =
                Application.Current?.FindResource("OnceColor-GreyDark") as Avalonia.Media.IBrush;

            // Notify when the modifier changes while a hotkey key is set.
            keyModifierComboBox.GetBindingObservable(ComboboxControl.SelectedItemProperty).Subscribe(v =>
            {
                // Modifier changes notify only while a key is set. A modifier with no key is not
                // reported.
                if (!string.IsNullOrEmpty(ActionTemplateViewModel.RecordingHotkey))
                {
                    OnHotkeyChanged?.Invoke();
                }
            });



            // Column 0 holds the key input and column 1 the modifier combo box. The Border is the
            // visible frame, and the transparent, borderless TextBox added after it in the same
            // column is drawn on top of it.
            var hotKeyPanel = new Grid
            {
                [Grid.RowProperty] = 1,
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                Children =
                {
                    new Border
                    {
                        [Grid.ColumnProperty] = 0,
                        CornerRadius = new CornerRadius(5),
                        Background = Application.Current?.FindResource("OnceColor-GreyDarkInputBackground") as SolidColorBrush,
                        BorderBrush = Application.Current?.FindResource("OnceColor-GreyDarkInputBorder") as SolidColorBrush,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        BorderThickness = new Thickness(1),
                        Margin = new Thickness(0, 10, 10, 10),
                        Height = 32,
                        Width = 64,
                        Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand),
                    },
                    shortcutHotKeyInput,
                    keyModifierComboBox
                }
            };

            return hotKeyPanel;
        }
        /// <summary>
        /// Merges the styles at the given resource URI into this control's own Styles, so they
        /// apply to the controls built in ConstructControl.
        /// </summary>
        private void SetStyle()
        {
            this.Styles.Add(new StyleInclude(new Uri("avares://AlraLia")) { Source = new Uri("avares://AlraLia/Resources/Views/ConfigurationsViewStyles.axaml") });
        }
    }
}
