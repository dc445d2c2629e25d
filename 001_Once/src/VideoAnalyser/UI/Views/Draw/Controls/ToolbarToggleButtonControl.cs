/*
 * Builds a toolbar button that shows an icon with an optional dropdown arrow below it, and colors
 * both to show enabled, checked, hovered and popup states. The constructor stores the settings and
 * bindings, builds the visual tree, and defers the press handling and view-model subscription
 * until Initialized. Changes to IsEnabled and IsChecked arrive through OnPropertyChanged, which
 * repaints the icon. The pointer handlers on the icon area and the arrow area recolor each part
 * separately. A press runs Click and then, if a command is set, runs the command on the UI thread
 * after a short delay; otherwise the press flips IsChecked.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Skia;
using Avalonia.Threading;
using Once.VideoAnalyser.UI.Controls;
using ReactiveUI;
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using static Avalonia.Threading.Dispatcher;

namespace Once.VideoAnalyser.UI.Views.Draw.Controls
{
    public class ToolbarToggleButtonControl : UserControl
    {
        //Constructors/////////////////////////////////////////////////////////
        public ToolbarToggleButtonControl(string imageSource, ICommand? command, object? commandParameter, bool showDropdownArrow, string tooltip, Binding? isChecked = null, Binding? isEnabled = null, double? width = null, double? height = null)
        {
            if (!string.IsNullOrEmpty(imageSource))
            {
                ImageSource = StringToIImageResolver.Resolve(imageSource);
            }
            if (width.HasValue)
            {
                this.Width = width.Value;
            }
            if (height.HasValue)
            {
                this.Height = height.Value;
            }
            Command = command;
            CommandParameter = commandParameter;
            ShowDropdownArrow = showDropdownArrow;
            if (!string.IsNullOrEmpty(tooltip))
            {
                ToolTip.SetTip(this, tooltip);
            }

            if (isChecked != null)
            {
                // The bindings are attached before ConstructControl, so any property change they
                // cause now reaches the handlers before the icon exists. ToggleCheckedState then
                // finds no image source and does nothing.
                this.Bind(IsCheckedProperty, isChecked);
            }
            if (isEnabled != null)
            {
                this.Bind(IsEnabledProperty, isEnabled);
            }

            // ConstructControl must run after ImageSource is set, because it binds the inner Image
            // to that property.
            ConstructControl();
            // The press handler and the popup subscription wait for Initialized, which runs after
            // the DataContext has had a chance to be set.
            this.Initialized += ToolbarToogleButtonControl_Initialized;
        }
        static ToolbarToggleButtonControl()
        {
            // IsChecked is registered two-way, so a press that flips it without a command writes
            // back through a bound source.
            IsCheckedProperty = AvaloniaProperty.Register<ToolbarToggleButtonControl, bool>(
          nameof(IsChecked), false, false, BindingMode.TwoWay);
            ShowDropdownArrowProperty = AvaloniaProperty.Register<ToolbarToggleButtonControl, bool>(
          nameof(ShowDropdownArrow), false, false, BindingMode.OneWay);
            CommandProperty = AvaloniaProperty.Register<ToolbarToggleButtonControl, ICommand>(
          nameof(Command), null, false, BindingMode.TwoWay);
            CommandParameterProperty = AvaloniaProperty.Register<ToolbarToggleButtonControl, object>(
          nameof(CommandParameter), null, false, BindingMode.TwoWay);
            ImageSourceProperty = AvaloniaProperty.Register<ToolbarToggleButtonControl, IImage>(
           nameof(ImageSource), null, false, BindingMode.TwoWay);

            // Registering IsEnabled with AffectsRender makes the control redraw whenever the
            // enabled state changes.
            AffectsRender<ToolbarToggleButtonControl>(IsEnabledProperty);
        }

        /// <summary>
        /// A change to IsChecked while the control is disabled is not painted here.
        /// OnIsEnabledChanged paints the current checked state once the control is enabled again.
        /// </summary>
        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == IsEnabledProperty)
            {
                OnIsEnabledChanged();
            }
            else if (change.Property == IsCheckedProperty && IsEnabled)
            {
                ToggleCheckedState();
            }
        }
        //Properties//////////////////////////////////////////////////////////
        /// <summary>Runs on every press on the button, before its command.</summary>
        public Action? Click { get; set; }

        public static readonly StyledProperty<bool> IsCheckedProperty;
        public bool IsChecked
        {
            get { return GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        public static readonly StyledProperty<bool> ShowDropdownArrowProperty;
        public bool ShowDropdownArrow
        {
            get { return GetValue(ShowDropdownArrowProperty); }
            set { SetValue(ShowDropdownArrowProperty, value); }
        }
        public static readonly StyledProperty<ICommand> CommandProperty;
        public ICommand Command
        {
            get { return GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }
        public static readonly StyledProperty<object> CommandParameterProperty;
        public object CommandParameter
        {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }

        //Fields//////////////////////////////////////////////////////////////
        public static readonly StyledProperty<IImage> ImageSourceProperty;
        public IImage ImageSource
        {
            get { return GetValue(ImageSourceProperty); }
            set { SetValue(ImageSourceProperty, value); }
        }
        /// <summary>
        /// The icon Image is created with the field, so it exists before the constructor runs.
        /// ImageBorder and DropdownImage start as empty placeholders that ConstructControl
        /// replaces.
        /// </summary>
        private readonly Image Image = new() { Width = 24, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        private Border ImageBorder = new();
        private Image DropdownImage = new();

        //Initializations/////////////////////////////////////////////////////
        private void ToolbarToogleButtonControl_Initialized(object? sender, EventArgs e)
        {
            // Only presses whose position is within the right and bottom edges of Bounds count.
            // The event is marked handled so that parent controls do not react to it as well.
            this.PointerPressed += (s, b) =>
            {
                //Check if click is self.
                var p = b.GetCurrentPoint(this);
                if (p.Position.X > Bounds.Width || p.Position.Y > Bounds.Height)
                {
                    return;
                }
                b.Handled = true;
                Click?.Invoke();
                if (Command != null)
                {
                    // The command runs 100 ms later on the UI thread instead of inside the press
                    // handler. When a command is set, the control does not change IsChecked
                    // itself.
                    Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        await Task.Delay(100);
                        Command.Execute(CommandParameter);
                    });
                }
                else
                {
                    IsChecked = !IsChecked;
                }
            };
            // The subscription is made only if the DataContext is a DrawViewModel when the control
            // initializes. A DataContext assigned later gets no subscription.
            if (DataContext != null)
            {
                if (DataContext is DrawViewModel vm)
                {
                    vm.ObservableForProperty(x => x.IsPopupVisible)
                    .Subscribe(isPopupVisible =>
                   {
                       if (DropdownImage != null)
                       {
                           //Set dropdown icon to checked.
                           if (isPopupVisible.Value && IsChecked)
                           {
                               ImageControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(DropdownImage, "OnceColor-GreenDark");
                           }
                           else
                           {
                               ImageControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(DropdownImage, "OnceColor-GreyLight");
                           }
                       }
                   });
                }
            }
        }

        /// <summary>
        /// The enabled branch repaints from scratch in this order: checked colors first, then the
        /// default grey arrow, then the hover colors. The hover handlers are called with null
        /// arguments, which works because they never read their arguments.
        /// </summary>
        private void OnIsEnabledChanged()
        {
            if (!IsEnabled)
            {
                SetDisabledIconColors();
            }
            else
            {
                ToggleCheckedState();
                ImageControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(DropdownImage, "OnceColor-GreyLight"); // default color
                if (DropdownImage != null && DropdownImage.IsPointerOver)
                {
                    ArrowGrid_PointerEntered(null, null);
                }
                if (Image != null && Image.IsPointerOver)
                {
                    ImageGrid_PointerEntered(null, null);
                }
            }
        }

        /// <summary>
        /// The disabled color is applied to both images whatever their checked or hover state, and
        /// it stays until the control is enabled again.
        /// </summary>
        private void SetDisabledIconColors()
        {
            ImageControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(Image, "OnceColor-Disabled");
            ImageControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(DropdownImage, "OnceColor-Disabled");
        }

        /// <summary>
        /// This sets the colors for the current IsChecked value rather than flipping it. Checked
        /// gives a white icon on a green-dark rounded background; unchecked gives a grey icon on a
        /// transparent background. It does nothing unless the icon source is a DrawingImage.
        /// </summary>
        private void ToggleCheckedState()
        {
            if (Image != null && Image.Source != null && Image.Source is Avalonia.Media.DrawingImage)
            {
                if (IsChecked)
                {
                    ImageControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(Image, "OnceColor-White");
                    ImageBorder.Background = Application.Current?.FindResource("OnceColor-GreenDark") as Brush;
                }
                else
                {
                    ImageControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(Image, "OnceColor-GreyLight");
                    ImageBorder.Background = Brushes.Transparent;
                }
            }
        }

        private void ConstructControl()
        {
            Grid grid = new Grid();
            grid.Cursor = new Cursor(StandardCursorType.Hand);
            // Row 0 takes the remaining height for the icon, and row 1 has a fixed height of 16
            // for the arrow.
            grid.RowDefinitions = new RowDefinitions("*,16");
            // The transparent background makes the whole 30 by 30 area hit-testable, so hover
            // fires over the icon's empty parts too.
            Grid grid_path = new Grid { [Grid.RowProperty] = 0, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, Background = Avalonia.Media.Brushes.Transparent, Width = 30, Height = 30 };

            // This replaces the placeholder border, and ToggleCheckedState later paints its
            // background. It wraps the 24-wide icon with 4 padding and 4 corner radius.
            ImageBorder = new Border
            {
                CornerRadius = new Avalonia.CornerRadius(4),
                Padding = new Avalonia.Thickness(4),
                Child = Image
            };
            Image.Bind(Image.SourceProperty, new Binding(nameof(ImageSource)) { Source = this, Mode = BindingMode.TwoWay });
            grid_path.Children.Add(ImageBorder);
            grid.Children.Add(grid_path);


            Grid grid_dropdown = new Grid { [Grid.RowProperty] = 1 };
            // The arrow image ignores hit testing, so its transparent parent border gets the
            // pointer events. Its visibility follows ShowDropdownArrow.
            DropdownImage = new Image
            {
                Name = "dropdownImage",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false, // Disable hit testing for the image
                Source = StringToIImageResolver.Resolve("DropDownIcon|OnceColor-GreyLight"),
                [!Avalonia.Controls.Image.IsVisibleProperty] = new Binding(nameof(ShowDropdownArrow)) { Source = this, Mode = BindingMode.TwoWay },
                Width = 8
            };


            Border border_arrow = new Border
            {
                Padding = new Avalonia.Thickness(2),
                Child = DropdownImage,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Background = Avalonia.Media.Brushes.Transparent,
            };
            grid_dropdown.Children.Add(border_arrow);

            grid.Children.Add(grid_dropdown);

            // The icon area and the arrow area have separate hover handlers, so each part lights
            // up on its own.
            grid_path.PointerEntered += ImageGrid_PointerEntered;
            grid_path.PointerExited += ImageGrid_PointerExited;

            border_arrow.PointerEntered += ArrowGrid_PointerEntered;
            border_arrow.PointerExited += ArrowGrid_PointerExited;
            border_arrow.PointerPressed += ArrowGrid_PointerPressed;

            this.Content = grid;

            // This applies the disabled colors to the icons that now exist, because an earlier
            // IsEnabled change could only paint the placeholder images.
            if (!IsEnabled)
            {
                SetDisabledIconColors();
            }
        }

        /// <summary>
        /// Pressing the arrow does nothing without a command. With a command, it runs the command
        /// after 100 ms and then sets the arrow color from the checked state and the DrawViewModel
        /// popup flag as they stand after the command ran.
        /// </summary>
        private void ArrowGrid_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (Command == null)
            {
                return;
            }
            Dispatcher.UIThread.InvokeAsync(async () =>
            {
                await Task.Delay(100);
                Command.Execute(CommandParameter);
                if (DropdownImage.IsVisible && DropdownImage.Source != null && DropdownImage.Source is DrawingImage)
                {
                    //Set dropdown icon to checked.
                    if (IsChecked && DataContext is DrawViewModel vm && vm.IsPopupVisible)
                    {
                        ImageControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(DropdownImage, "OnceColor-GreenDark");
                    }
                    else
                    {
                        ImageControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(DropdownImage, "OnceColor-GreyLight");
                    }
                }
            });
        }

        /// <summary>
        /// The hover colors are skipped while the control is disabled, and also while it is
        /// checked, so the checked colors stay in place.
        /// </summary>
        private void ArrowGrid_PointerExited(object? sender, PointerEventArgs e)
        {
            if (!IsEnabled)
            {
                return;
            }
            if (DropdownImage != null && DropdownImage.Source != null && DropdownImage.Source is DrawingImage && !IsChecked)
            {
                ImageControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(DropdownImage, "OnceColor-GreyLight");
            }
        }

        /// <summary>
        /// Hovering turns an unchecked arrow white, and leaving the arrow area returns it to grey.
        /// </summary>
        private void ArrowGrid_PointerEntered(object? sender, PointerEventArgs e)
        {
            if (!IsEnabled)
            {
                return;
            }
            if (DropdownImage != null && DropdownImage.Source != null && DropdownImage.Source is DrawingImage && !IsChecked)
            {
                ImageControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(DropdownImage, "OnceColor-White");
            }
        }

        /// <summary>
        /// Leaving the icon area returns an unchecked icon to grey, which is the same color
        /// ToggleCheckedState gives an unchecked icon.
        /// </summary>
        private void ImageGrid_PointerExited(object? sender, PointerEventArgs e)
        {
            if (!IsEnabled)
            {
                return;
            }
            //Set icon to grey if not checked.
            if (Image != null && Image.Source != null && Image.Source is DrawingImage && !IsChecked)
            {
                ImageControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(Image, "OnceColor-GreyLight");
            }
        }

        /// <summary>
        /// Hovering turns an unchecked icon white, the same color a checked icon has, but without
        /// the green background.
        /// </summary>
        private void ImageGrid_PointerEntered(object? sender, PointerEventArgs e)
        {
            if (!IsEnabled)
            {
                return;
            }
            //Set icon to white if not checked.
            if (Image != null && Image.Source != null && Image.Source is DrawingImage && !IsChecked)
            {
                ImageControl.SetSourceBrushFromResourcesIfGeometryDrawingIconColor(Image, "OnceColor-White");
            }
        }

    }
}
