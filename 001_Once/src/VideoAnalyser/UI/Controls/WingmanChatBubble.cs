/*
 * Implements a draggable round button laid over a host control that opens a chat page in the
 * system browser on a left click, Enter or Space. Once attached, it follows the host's layout
 * passes and keeps itself in the bottom-right corner until the user drags it, either with the
 * right button or with a left drag past a small threshold; after that the dragged position is only
 * clamped into the host. Hovering shows a tip pill on whichever side of the bubble faces the
 * host's centre, and a small hide button that asks through the application's dialog service
 * whether to hide the bubble until restart or for good. ApplyShown recomputes visibility from the
 * persisted setting, a static session flag and whether a modal dialog is open. It runs again when
 * settings change and when dialogs open or close.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;

using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Core;
using Once.VideoAnalyser.UI.Dialogs;
using AppEditions = Once.VideoAnalyser.Infrastructure.AppEditions;

namespace Once.VideoAnalyser.UI.Controls
{
    // small round chat bubble opening the support chat
    public class WingmanChatBubble : Border
    {
        /// <summary>
        /// OpenChat hands this value unchanged to the operating system shell.
        /// </summary>
        public const string ChatUrl = "https://support-portal.example/helpers/userbase-redirect.html?target_path=chat.html";

        /// <summary>
        /// Side of the square control. The position clamps also use it, so a bubble at posX never
        /// reaches past the host's right edge, and half of it gives the circular corner radius.
        /// </summary>
        private const double ButtonSize = 52.0;
        private const double IconWidth = 29.0;
        private const double DefaultEdgeMargin = 16.0;

        /// <summary>
        /// Distance in host pixels, checked per axis, that a left press may travel before it
        /// becomes a drag. With 4, a move of 5 on X starts a drag, while a move of 3 on both axes
        /// still counts as a click.
        /// </summary>
        private const double DragThreshold = 4.0;
        /// <summary>
        /// Used as the gap between the bubble and the tip pill, as the pill's horizontal padding
        /// and as the spacing between the dialog buttons.
        /// </summary>
        private const double TipGap = 10.0;
        private const double HideSize = 18.0;

        /// <summary>
        /// The bubble's TransformOperationsTransition animates any swap between these two values
        /// over 0.25 seconds.
        /// </summary>
        private static readonly TransformOperations RestTransform = TransformOperations.Parse("scale(1)");
        private static readonly TransformOperations HoverTransform = TransformOperations.Parse("scale(1.06)");
        private static readonly IBrush KeyboardRim = new SolidColorBrush(Color.Parse("#FFC124"));
        private static readonly IBrush PopupBackground = new SolidColorBrush(Color.Parse("#202123"));
        private static readonly IBrush PopupBorder = new SolidColorBrush(Color.Parse("#5C636D"));
        private static readonly IBrush PopupText = new SolidColorBrush(Color.Parse("#E9EAEA"));
        private static readonly BoxShadows PopupShadow = new BoxShadows(new BoxShadow
        {
            OffsetY = 6, Blur = 18, Color = Color.Parse("#80000000"),
        });

        /// <summary>
        /// Static, so it is shared by every instance and only the first constructor resolves it.
        /// </summary>
        private static IImage icon;
        private readonly Cursor handCursor;
        private readonly Cursor dragCursor;
        private readonly Border bubble;
        private readonly Border keyboardRim;
        /// <summary>
        /// Element that had focus before this control took it. GiveFocusBack uses it once and
        /// clears it.
        /// </summary>
        private IInputElement focusBefore;
        private readonly Border tipPill;
        private readonly TextBlock tipLabel;
        private readonly Border hideButton;
        private readonly TranslateTransform tipTranslate;
        /// <summary>
        /// Cached pill width from MeasureTip. RefreshTipLabel clears tipMeasured when the text
        /// changes so the width is measured again.
        /// </summary>
        private bool tipMeasured;
        private double tipWidth;

        /// <summary>
        /// The attachment point this control is positioned in. All positions below are in its
        /// coordinates.
        /// </summary>
        private Control host;
        /// <summary>
        /// Set by the first drag move. From then on, layout passes only clamp the position instead
        /// of snapping it back to the corner.
        /// </summary>
        private bool userPlaced;
        /// <summary>
        /// Top-left offset inside the host, applied as Margin. The left and top alignment make the
        /// margin equal the offset.
        /// </summary>
        private double posX;
        private double posY;
        private bool isDragging;
        private bool isPressed;
        /// <summary>
        /// pressOrigin is in host coordinates and feeds the threshold check. grabOffset is the
        /// press point inside the bubble, so the same spot stays under the cursor while dragging.
        /// </summary>
        private Point pressOrigin;
        private Point grabOffset;

        // one-shot, not persisted (so a restart re-shows)
        private static bool hiddenUntilRestart;
        /// <summary>
        /// AskHowToHide's ForGood path calls through this delegate, and ApplyHideChoice catches any
        /// exception it throws. The static hiddenUntilRestart above is shared by every instance,
        /// and OnAppSettingChanged clears it.
        /// </summary>
        internal static Action<bool> PersistShown = AppSettings.SetWingmanChatShown;

        /// <summary>
        /// Each call builds a new gradient brush centred up and left of the middle, with a radius
        /// slightly under the full size.
        /// </summary>
        private static IBrush MakeBubbleFill()
        {
            var fill = new RadialGradientBrush
            {
                Center = new RelativePoint(0.35, 0.3, RelativeUnit.Relative),
                GradientOrigin = new RelativePoint(0.35, 0.3, RelativeUnit.Relative),
                RadiusX = new RelativeScalar(0.95, RelativeUnit.Relative),
                RadiusY = new RelativeScalar(0.95, RelativeUnit.Relative),
            };
            fill.GradientStops.Add(new GradientStop(Color.Parse("#23D186"), 0.0));
            fill.GradientStops.Add(new GradientStop(Color.Parse("#006E44"), 1.0));
            return fill;
        }

        public WingmanChatBubble()
        {
            handCursor = new Cursor(StandardCursorType.Hand);
            dragCursor = new Cursor(StandardCursorType.DragMove);

            Width = ButtonSize;
            Height = ButtonSize;
            HorizontalAlignment = HorizontalAlignment.Left;
            VerticalAlignment = VerticalAlignment.Top;
            Background = Brushes.Transparent;
            Cursor = handCursor;
            Focusable = true;

            // Only the first bubble resolves the icon; later instances reuse the static image.
            if (icon == null)
            {
                icon = StringToIImageResolver.Resolve("WingmanIcon|#121212");
            }

            // Its corner radius is 52/2+4 = 30, a ring just outside the bubble. It is shown only
            // when focus arrives by Tab or direction keys, and LostFocus hides it.
            keyboardRim = new Border
            {
                CornerRadius = new CornerRadius(ButtonSize / 2.0 + 4.0),
                BorderThickness = new Thickness(2),
                BorderBrush = KeyboardRim,
                IsVisible = false,
            };

            bubble = new Border
            {
                Background = MakeBubbleFill(),
                CornerRadius = new CornerRadius(ButtonSize / 2.0),
                BoxShadow = PopupShadow,
                RenderTransform = RestTransform,
                RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
                Transitions = new Transitions
                {
                    new TransformOperationsTransition
                    {
                        // This transition is what turns SetHovered's instant swap into an
                        // animation.
                        Property = RenderTransformProperty,
                        Duration = TimeSpan.FromSeconds(0.25),
                        Easing = new CubicEaseInOut(),
                    },
                },
                Child = new Panel
                {
                    Children =
                    {
                        new Image
                        {
                            Source = icon,
                            Width = IconWidth,
                            Stretch = Stretch.Uniform,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                        keyboardRim,
                    },
                },
            };

            tipLabel = new TextBlock
            {
                Text = Labels.GetLabel("WingmanChat_Tooltip"),
                Foreground = PopupText,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The automation name mirrors the tip text so the same label is announced.
            // RefreshTipLabel keeps the two in step.
            AutomationProperties.SetName(this, tipLabel.Text);

            tipTranslate = new TranslateTransform();
            // The pill starts hidden and is never hit-test visible, so it takes no pointer input
            // itself. tipTranslate offsets it from the bubble's top-left, which lets it extend
            // outside the 52-pixel control.
            tipPill = new Border
            {
                Background = PopupBackground,
                BorderBrush = PopupBorder,
                BorderThickness = new Thickness(1),
                BoxShadow = PopupShadow,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(TipGap, 6.0, TipGap, 6.0),
                IsVisible = false,
                IsHitTestVisible = false,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                RenderTransform = tipTranslate,
                Child = tipLabel,
            };

            hideButton = MakeHideButton();

            // Children later in the grid draw over earlier ones, so the pill sits above the hide
            // button and the hide button above the bubble.
            var surface = new Grid();
            surface.Children.Add(bubble);
            surface.Children.Add(hideButton);
            surface.Children.Add(tipPill);

            Child = surface;

            PointerPressed += OnPointerPressed;
            PointerMoved += OnPointerMoved;
            PointerReleased += OnPointerReleased;
            PointerCaptureLost += OnPointerCaptureLost;
            // Hover scales the bubble and shows the tip and hide button. Leaving reverses both.
            PointerEntered += (_, _) => { SetHovered(true); ShowHoverUi(); };
            PointerExited += (_, _) => { SetHovered(false); HideHoverUi(); };
            AttachedToVisualTree += OnAttachedToVisualTree;
            DetachedFromVisualTree += OnDetachedFromVisualTree;
            KeyDown += OnKeyDown;
            // The label is refreshed on every focus in case the language changed. focusBefore is
            // recorded only when the previous element was outside this control, or was not a
            // Visual (null included), so moving between the bubble and its hide button keeps the
            // outside target.
            GotFocus += (_, e) =>
            {
                RefreshTipLabel();
                if (e.OldFocusedElement is not Visual oldFocus ||
                    (!ReferenceEquals(oldFocus, this) && !this.IsVisualAncestorOf(oldFocus)))
                {
                    focusBefore = e.OldFocusedElement;
                }
                if (e.NavigationMethod == NavigationMethod.Tab ||
                    e.NavigationMethod == NavigationMethod.Directional)
                {
                    keyboardRim.IsVisible = true;
                }
            };
            LostFocus += (_, _) => keyboardRim.IsVisible = false;

            // Applied at construction so a bubble disabled in settings never shows up.
            ApplyShown();
        }

        /// <summary>
        /// DetachHost runs first so a repeated attach does not leave a second LayoutUpdated
        /// subscription. If the attachment point is not a Control, host stays null, which disables
        /// positioning, hover UI and dragging.
        /// </summary>
        private void OnAttachedToVisualTree(object sender, VisualTreeAttachmentEventArgs e)
        {
            DetachHost();
            if (e.AttachmentPoint is not Control hostControl)
            {
                return;
            }
            host = hostControl;
            host.LayoutUpdated += OnHostLayoutUpdated;

            // Removing before adding keeps exactly one subscription, however many times the
            // control is attached.
            AppSettings.Changed -= OnAppSettingChanged;
            AppSettings.Changed += OnAppSettingChanged;

            var dialogService = AppEditions.VideoAnalyserApplication.DialogService;
            if (dialogService != null)
            {
                dialogService.DialogOpened -= OnDialogChanged;
                dialogService.DialogOpened += OnDialogChanged;
                dialogService.DialogClosed -= OnDialogChanged;
                dialogService.DialogClosed += OnDialogChanged;
            }

            ApplyShown();
        }

        private void OnDetachedFromVisualTree(object sender, VisualTreeAttachmentEventArgs e)
        {
            // Mirrors the attach subscriptions so a detached bubble stops reacting to settings and
            // dialogs.
            AppSettings.Changed -= OnAppSettingChanged;
            var dialogService = AppEditions.VideoAnalyserApplication.DialogService;
            if (dialogService != null)
            {
                dialogService.DialogOpened -= OnDialogChanged;
                dialogService.DialogClosed -= OnDialogChanged;
            }
            DetachHost();
        }

        private void DetachHost()
        {
            // Unsubscribes before clearing, so an old host never calls back into this control.
            if (host != null)
            {
                host.LayoutUpdated -= OnHostLayoutUpdated;
                host = null;
            }
        }

        /// <summary>
        /// Runs after each host layout pass. It is skipped while hidden, without a host, during a
        /// drag, or while the host has no size yet.
        /// </summary>
        private void OnHostLayoutUpdated(object sender, EventArgs e)
        {
            if (!IsVisible || host == null || isDragging)
            {
                return;
            }
            if (host.Bounds.Width <= 0 || host.Bounds.Height <= 0)
            {
                return;
            }

            if (!userPlaced)
            {
                // Default corner: for an 800x600 host the bubble lands at (732, 532). For a host
                // narrower than 68 pixels the result is negative and SetPositionRaw floors it at
                // 0.
                SetPositionRaw(host.Bounds.Width - ButtonSize - DefaultEdgeMargin, host.Bounds.Height - ButtonSize - DefaultEdgeMargin);
            }
            else
            {
                // A user-placed bubble is only pulled back inside. For example, posX 480 in a host
                // that shrank to 500 wide becomes 448. Max(0, ...) keeps the range valid when the
                // host is smaller than the bubble.
                double clampedX = Math.Clamp(posX, 0, Math.Max(0, host.Bounds.Width - ButtonSize));
                double clampedY = Math.Clamp(posY, 0, Math.Max(0, host.Bounds.Height - ButtonSize));
                // Writing only when the clamp changed something avoids setting Margin on every
                // layout pass.
                if (clampedX != posX || clampedY != posY)
                {
                    SetPositionRaw(clampedX, clampedY);
                }
            }

            // A resized host can move the bubble across the host's centre line, so a visible tip
            // is placed again on the correct side.
            if (tipPill.IsVisible)
            {
                ShowHoverUi();
            }
        }

        private void SetPosition(double x, double y)
        {
            // The clamp applies only once a host is known. Without one, the values are stored as
            // given.
            posX = x;
            posY = y;
            if (host != null)
            {
                posX = Math.Clamp(posX, 0, Math.Max(0, host.Bounds.Width - ButtonSize));
                posY = Math.Clamp(posY, 0, Math.Max(0, host.Bounds.Height - ButtonSize));
            }
            ApplyMargin();
        }

        // no clamp - LayoutUpdated clamps next frame once the host has measured
        private void SetPositionRaw(double x, double y)
        {
            // Only negative values are floored here. An oversize value is left for the next layout
            // pass to clamp.
            posX = Math.Max(0, x);
            posY = Math.Max(0, y);
            ApplyMargin();
        }

        private void ApplyMargin()
        {
            // Margin is assigned only when it differs, so an unchanged position causes no property
            // change.
            var target = new Thickness(posX, posY, 0, 0);
            if (Margin != target)
            {
                Margin = target;
            }
        }

        private void SetHovered(bool hovered)
        {
            // Swapping the transform object starts the 0.25 second scale transition set up in the
            // constructor.
            bubble.RenderTransform = hovered ? HoverTransform : RestTransform;
        }

        // hand focus back to where it came from, else to the active view
        private void GiveFocusBack()
        {
            // The stored element is cleared before use so a stale element is never retried later.
            // It is used only if it is still in the visual tree and accepts focus.
            var target = focusBefore;
            focusBefore = null;
            if (target is Visual visual &&
                visual.IsAttachedToVisualTree() &&
                target.Focus(NavigationMethod.Unspecified))
            {
                return;
            }

            // Fallback order: the active view itself, then its first focusable descendant. If no
            // view is found, focus is left where it is.
            var view = ActiveView();
            if (view == null)
            {
                return;
            }
            if (view.Focus(NavigationMethod.Unspecified))
            {
                return;
            }
            FocusManager.FindFirstFocusableElement(view)?.Focus(NavigationMethod.Unspecified);
        }

        private Control ActiveView()
        {
            // Looks in this control's parent Panel for the first ViewNavigationControl and returns
            // the last child of its content panel. The result is null when any step is missing.
            var container = this.GetVisualParent() as Panel;
            var navHost = container?.Children.OfType<ViewNavigationControl>().FirstOrDefault();
            return (navHost?.Content as Panel)?.Children.LastOrDefault();
        }

        // one-time measure only
        private void MeasureTip()
        {
            // The pill is briefly made visible for the measure and hidden again. It is measured
            // with unlimited space for its natural single-line size. The width plus 2, and the
            // height of at least 1, are then fixed so later layouts keep that size.
            if (tipMeasured)
            {
                return;
            }
            tipPill.IsVisible = true;
            tipPill.Measure(Size.Infinity);
            tipWidth = tipPill.DesiredSize.Width + 2;
            tipPill.Width = tipWidth;
            tipPill.Height = Math.Max(1, tipPill.DesiredSize.Height);
            tipPill.IsVisible = false;
            tipMeasured = true;
        }

        // label language can change after first construction
        private void RefreshTipLabel()
        {
            // The hide button's name is always reset. The tip is reset only when its text actually
            // changed.
            AutomationProperties.SetName(hideButton, Labels.GetLabel("WingmanChat_Hide"));
            string text = Labels.GetLabel("WingmanChat_Tooltip");
            if (tipLabel.Text == text)
            {
                return;
            }
            tipLabel.Text = text;
            AutomationProperties.SetName(this, text);
            tipMeasured = false;
            // Setting NaN returns the pill to automatic sizing, so the next MeasureTip measures
            // the new text instead of the old fixed size.
            tipPill.Width = double.NaN;
            tipPill.Height = double.NaN;
        }

        // show the tip and hide button instantly, snap to the bubble's side
        private void ShowHoverUi()
        {
            // Without a host there is no width to pick a side from, and during a drag the hover UI
            // stays hidden.
            if (isDragging || host == null)
            {
                return;
            }
            RefreshTipLabel();
            MeasureTip();

            hideButton.IsVisible = true;
            // The pill goes on the side facing the host's centre. In an 800-wide host, posX 732
            // gives a centre of 758 > 400, so X = -(10 + tipWidth). posX 16 gives 42, so X = 52 +
            // 10 = 62.
            bool pillLeft = posX + ButtonSize / 2 > host.Bounds.Width / 2;
            tipTranslate.X = pillLeft ? -(TipGap + tipWidth) : ButtonSize + TipGap;
            tipTranslate.Y = 0;
            tipPill.IsVisible = true;
        }

        private void HideHoverUi()
        {
            // Both hover elements are hidden together, so they appear and disappear as a pair.
            tipPill.IsVisible = false;
            hideButton.IsVisible = false;
        }

        private Border MakeHideButton()
        {
            // An 18-pixel circle aligned to the top-right of the grid, over the bubble's corner.
            // It is hidden until the hover UI shows it.
            var cross = new Border
            {
                Width = HideSize,
                Height = HideSize,
                CornerRadius = new CornerRadius(HideSize / 2),
                Background = PopupBackground,
                BorderBrush = PopupBorder,
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                IsVisible = false,
                Cursor = handCursor,
                Child = new Avalonia.Controls.Shapes.Path
                {
                    Data = Geometry.Parse("M0,0 L8,8 M8,0 L0,8"),
                    Stroke = PopupText,
                    StrokeThickness = 1.5,
                    StrokeLineCap = PenLineCap.Round,
                    Width = 8,
                    Height = 8,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            AutomationProperties.SetName(cross, Labels.GetLabel("WingmanChat_Hide"));
            cross.PointerPressed += (_, e) =>
            {
                // Only a left press counts. Marking it handled keeps it from reaching the bubble's
                // OnPointerPressed, so it neither starts a press or drag nor opens the chat.
                if (!e.GetCurrentPoint(cross).Properties.IsLeftButtonPressed)
                {
                    return;
                }
                e.Handled = true;
                AskHowToHide();
            };
            return cross;
        }

        private void AskHowToHide()
        {
            // Without a dialog service there is no way to ask, so the bubble is hidden for this
            // session only.
            var dialogs = AppEditions.VideoAnalyserApplication.DialogService;
            if (dialogs == null)
            {
                ApplyHideChoice(HideChoice.UntilRestart);
                return;
            }

            // Focus is handed back before the dialog shows, so it does not stay on a bubble the
            // choice may hide.
            if (IsKeyboardFocusWithin)
            {
                GiveFocusBack();
            }
            // The callback closes the dialog first and then applies the choice. Cancel closes it
            // without changing anything.
            dialogs.ShowDialog(new HideChoiceDialog(choice =>
            {
                dialogs.CloseDialog();
                ApplyHideChoice(choice);
            }));
        }

        /// <summary>
        /// Outcomes of the hide dialog. Cancel is also what the dialog's close button reports.
        /// </summary>
        internal enum HideChoice { Cancel, UntilRestart, ForGood }

        internal void ApplyHideChoice(HideChoice choice)
        {
            // Cancel returns before ApplyShown, so visibility is left untouched.
            switch (choice)
            {
                case HideChoice.UntilRestart:
                    hiddenUntilRestart = true;
                    break;
                case HideChoice.ForGood:
                    try
                    {
                        // If persisting throws, the error is logged and the bubble still hides for
                        // this session through the flag below.
                        PersistShown(false);
                    }
                    catch (Exception ex)
                    {
                        // still hide this session if persisting fails
                        AppEditions.VideoAnalyserApplication.Log("WingmanChatHiddenPersist: " + ex);
                        hiddenUntilRestart = true;
                    }
                    break;
                default:
                    return;
            }
            ApplyShown();
        }

        private void ApplyShown()
        {
            // A failed settings read defaults to shown, and a failed dialog query counts as no
            // modal open.
            bool shown;
            try
            {
                shown = AppSettings.GetWingmanChatShown();
            }
            catch
            {
                shown = true; // settings unreadable - default on
            }
            bool modalOpen;
            try
            {
                modalOpen = AppEditions.VideoAnalyserApplication.DialogService?.IsDialogOpen == true;
            }
            catch
            {
                modalOpen = false;
            }
            // Read before IsVisible changes, since hiding the control can move focus away from it.
            // Focusable follows visibility so a hidden bubble cannot be tabbed to.
            bool hadFocus = IsKeyboardFocusWithin;
            IsVisible = shown && !hiddenUntilRestart && !modalOpen;
            Focusable = IsVisible;
            if (!IsVisible)
            {
                HideHoverUi();
                if (hadFocus)
                {
                    GiveFocusBack();
                }
            }
            else if (IsPointerOver)
            {
                ShowHoverUi();
            }
        }

        private void OnAppSettingChanged(string key)
        {
            // settings - panel or elsewhere -> bring it back after a one-shot hide
            if (key == "WingmanChat.Shown")
            {
                hiddenUntilRestart = false;
            }
            // Changes raised off the UI thread are posted there, because ApplyShown touches
            // control properties.
            if (!Dispatcher.UIThread.CheckAccess())
            {
                Dispatcher.UIThread.Post(ApplyShown);
                return;
            }
            ApplyShown();
        }

        /// <summary>
        /// The argument is ignored. Opening or closing any dialog re-evaluates the modal check in
        /// ApplyShown.
        /// </summary>
        private void OnDialogChanged(object viewModel) => ApplyShown();

        private void OnPointerPressed(object sender, PointerPressedEventArgs e)
        {
            // A right press starts a drag at once and captures the pointer. A left press only arms
            // a click and waits for the threshold. Other buttons are ignored.
            var properties = e.GetCurrentPoint(this).Properties;
            if (properties.IsRightButtonPressed)
            {
                e.Handled = true;
                HideHoverUi();
                isDragging = true;
                grabOffset = e.GetPosition(this);
                e.Pointer.Capture(this);
                Cursor = dragCursor;
                return;
            }

            if (!properties.IsLeftButtonPressed)
            {
                return;
            }
            e.Handled = true;
            isPressed = true;
            // With no host, pressOrigin is taken relative to this control. OnPointerMoved needs a
            // host, though, so such a press can only end as a click.
            pressOrigin = e.GetPosition(host ?? (Visual)this);
            grabOffset = e.GetPosition(this);
            e.Pointer.Capture(this);
        }

        private void OnPointerMoved(object sender, PointerEventArgs e)
        {
            // A left press turns into a drag once either axis moves past DragThreshold from
            // pressOrigin.
            if (!isDragging && isPressed && host != null)
            {
                var current = e.GetPosition(host);
                if (Math.Abs(current.X - pressOrigin.X) > DragThreshold ||
                    Math.Abs(current.Y - pressOrigin.Y) > DragThreshold)
                {
                    isDragging = true;
                    HideHoverUi();
                    Cursor = dragCursor;
                }
            }
            if (!isDragging || host == null)
            {
                return;
            }
            userPlaced = true;
            e.Handled = true;
            var position = e.GetPosition(host);
            // For example, grabOffset (20, 30) with the pointer at (400, 300) in the host gives
            // (380, 270) before clamping.
            SetPosition(position.X - grabOffset.X, position.Y - grabOffset.Y);
        }

        private void OnPointerReleased(object sender, PointerReleasedEventArgs e)
        {
            // The state is read before ResetInteractionState clears it, since the click decision
            // below needs the pre-release values.
            bool wasDragging = isDragging;
            bool wasPressed = isPressed;
            var button = e.InitialPressMouseButton;
            ResetInteractionState();
            e.Pointer.Capture(null);
            e.Handled = true;
            // A click may have focused the bubble, so focus returns to where it was.
            if (IsKeyboardFocusWithin)
            {
                GiveFocusBack();
            }

            // The chat opens only for a left press that never crossed the threshold. A right press
            // sets isDragging immediately, so it never opens the chat.
            if (!wasDragging && wasPressed && button == MouseButton.Left)
            {
                OpenChat();
            }
        }

        private void OnPointerCaptureLost(object sender, PointerCaptureLostEventArgs e)
        {
            // A lost capture ends the interaction. Otherwise isDragging could stay true and keep
            // OnHostLayoutUpdated and the hover UI from running.
            ResetInteractionState();
        }

        private void ResetInteractionState()
        {
            // Clears both flags, restores the hand cursor and shows or hides the hover UI to match
            // where the pointer is now.
            isDragging = false;
            isPressed = false;
            Cursor = handCursor;
            if (IsPointerOver)
            {
                ShowHoverUi();
            }
            else
            {
                HideHoverUi();
            }
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // The key is ignored while hidden, even if the control still receives it.
            if (!IsVisible)
            {
                return;
            }
            // Only Enter and Space act, and they open the chat directly.
            if (e.Key != Key.Enter && e.Key != Key.Space)
            {
                return;
            }
            e.Handled = true;
            OpenChat();
        }

        public static void OpenChat()
        {
            try
            {
                // UseShellExecute lets the operating system open the value with its default
                // handler rather than run it as an executable. Any failure is swallowed.
                Process.Start(new ProcessStartInfo
                {
                    FileName = ChatUrl,
                    UseShellExecute = true,
                });
            }
            catch
            {
                // browser failure isn't worth surfacing
            }
        }

        /// <summary>
        /// Modal dialog offering the three HideChoice values. It reports a single choice to its
        /// callback.
        /// </summary>
        internal sealed class HideChoiceDialog : DialogBase
        {
            private readonly Action<HideChoice> picked;
            /// <summary>
            /// Set by the first Pick, so the callback fires at most once, whether from a button or
            /// the header close button.
            /// </summary>
            private bool done;

            public HideChoiceDialog(Action<HideChoice> picked) : base(Labels.GetLabel("WingmanChat_HideDialog_Title"))
            {
                this.picked = picked;
            }

            /// <summary>
            /// The format label receives three other labels as its arguments, in this order, for
            /// its placeholders.
            /// </summary>
            internal static string Text() => string.Format(
                Labels.GetLabel("WingmanChat_HideDialog_Text"),
                Labels.GetLabel("MainWindow_Label_AppSettings"),
                Labels.GetLabel("SettingsView_Interface_Title"),
                Labels.GetLabel("SettingsView_Interface_ShowWingmanChat"));

            private void Pick(HideChoice choice)
            {
                if (done)
                {
                    return;
                }
                done = true;
                picked(choice);
            }

            protected override void PopulateHeaderContent(Grid headerContentGrid)
            {
                base.PopulateHeaderContent(headerContentGrid);
                // The header close button reports Cancel through the same one-shot Pick.
                AddCloseButtonToHeaderContent(() => Pick(HideChoice.Cancel));
            }

            protected override void PopulateDialogContent(Grid contentGrid)
            {
                // With no grid there is nothing to fill, so the dialog stays empty.
                if (contentGrid == null)
                {
                    return;
                }
                contentGrid.RowDefinitions = new RowDefinitions("Auto");

                var card = CreateCard();
                card.SetValue(Grid.RowProperty, 0);
                contentGrid.Children.Add(card);

                // Two auto rows: the wrapped explanation text in row 0 and the button row in row
                // 1.
                var body = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto") };
                card.Child = body;

                body.Children.Add(new TextBlock
                {
                    [Grid.RowProperty] = 0,
                    FontSize = RegularTextFontSize,
                    Foreground = HeaderTextBlockForeground,
                    FontWeight = DefaultFontWeight,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 20),
                    Text = Text(),
                    TextWrapping = TextWrapping.Wrap,
                });

                var buttons = new StackPanel
                {
                    [Grid.RowProperty] = 1,
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Spacing = TipGap,
                    Background = Brushes.Transparent,
                };
                // Buttons in order: until restart, for good, then cancel. Only the first gets the
                // green style.
                buttons.Children.Add(MakeButton(Labels.GetLabel("WingmanChat_HideDialog_UntilRestart"), HideChoice.UntilRestart, true));
                buttons.Children.Add(MakeButton(Labels.GetLabel("WingmanChat_HideDialog_ForGood"), HideChoice.ForGood, false));
                buttons.Children.Add(MakeButton(Labels.GetLabel("RenameActionDialog_Button_Cancel"), HideChoice.Cancel, false));
                body.Children.Add(buttons);
            }

            private Button MakeButton(string caption, HideChoice choice, bool green)
            {
                // IsTabStop is false for every button here.
                var button = new Button { Content = caption, MinWidth = ButtonMinWidth, Height = ButtonMinHeight, IsTabStop = false };
                if (green)
                {
                    button.Classes.Add("Once-ButtonGreen");
                }
                else
                {
                    button.Classes.Add("Once-ButtonWhite");
                    button.Foreground = Brushes.Black;
                }
                button.Click += (_, _) => Pick(choice);
                return button;
            }

            protected override void SetDialogDimensions()
            {
                // Only the width is bounded, from 300 to 600.
                MinWidth = 300;
                MaxWidth = 600;
            }
        }
    }
}
