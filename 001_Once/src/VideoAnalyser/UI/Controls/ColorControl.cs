using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>
/// A control allowing for easy and fast color selection
/// </summary>
internal class ColorControl : UserControl
{
  #region Fields

  private double panelCornerRadius = 30;
  #endregion

  #region Public Adjustable Properties

  #region Color Setting
  
  /// <summary>
  /// Gets the select box control specific to a platform. Used by a <see cref="ColorControl"/> to allow for color selection from the users computer screens
  /// </summary>
  public EyeDropColorPicker EyeDropColorPicker { get => eyeDropColorPicker; }
  
  #endregion
  
  #region UI Look 
  /// <summary>
  /// Gets or sets whether or not the panel for drawing a preview of a drawing <br />
  /// True = Panel is visible and can draw <br />
  /// False = Panel is hidden
  /// </summary>
  public bool IsDrawingPreviewVisible
  {
    get => previewCanvas.IsVisible;
    set => previewCanvas.IsVisible = value;
  }
  /// <summary>
  /// True hides the palette panel (drawing preview and colour lists), leaving only the spectrum,
  /// sliders and text boxes
  /// </summary>
  public bool IsPickerOnly
  {
    get => !panelBorder1.IsVisible;
    set => panelBorder1.IsVisible = !value;
  }
  /// <summary>
  /// Gets/Sets the radius of the round panels shaping around the control
  /// </summary>
  public double PanelCornerRadius {
    get => panelCornerRadius;
    set {
      panelCornerRadius = value;
      // Both borders share one radius. PanelDistanceOffset may later split the corners again.
      panelBorder1.CornerRadius = new CornerRadius(panelCornerRadius);
      panelBorder2.CornerRadius = new CornerRadius(panelCornerRadius);
    }
  }
  /// <summary>
  /// True = The <see cref="ColorControl"/> will align all titles, and they become horizontal so they don't take up as much height<br />
  /// False = The <see cref="ColorControl"/> will align the titles above the color palettes
  /// </summary>
  public bool IsTitleHorizontal
  {
    get { return isTitleHorizontal; }
    set {
      isTitleHorizontal = value;
      if (isTitleHorizontal) {
        double maxWidth = 0;
        // The widest title sets a shared width so all palettes line up in a column. With no lists,
        // maxWidth stays 0.
        foreach (ColorList list in colorPaletteList) {
          if (maxWidth < list.TitleWidth) {
            maxWidth = list.TitleWidth;
          }
        }
        
        foreach (ColorList list in colorPaletteList) {
          list.AligeTitle(true, maxWidth);
        }
      } else {
        foreach (ColorList list in colorPaletteList) {
          list.AligeTitle(false, 0);
        }
      }
    }
  }
  /// <summary>
  /// Gets/Sets the distance between the color palette panel and the main panel for the color spectrum, making it look like the main panel has been lifted up or down
  /// </summary>
  /// <remarks>
  /// Positive values lift the main panel up<br />
  /// Negative values drop it down
  /// </remarks>
  public double PanelDistanceOffset
  {
    get => panelDistanceOffset;
    set {
      // The stored offset is the given value minus 10, so a value of 10 gives an offset of 0 and
      // the default 10 top margin. The getter returns this shifted number, not the value that was
      // set.
      panelDistanceOffset = value - 10;
      if (panelDistanceOffset < 0) {
        // Example: value 5 gives an offset of -5 and a top margin of 5. Value -5 gives an offset
        // of -15; the margin would be -5, so it is clamped to 0.
        double topMargin = 10+panelDistanceOffset;
        if (topMargin<0) topMargin =0;
        panelBorder2.Margin = new Thickness(10, topMargin, 10, 10);
        // Padding starts growing only once the margin is used up. Offset -15 gives paddingTop 5,
        // and offset -10 or above gives 0 or less.
        double paddingTop = -panelDistanceOffset-10;
        if (paddingTop > 0) { //falling behind the color palette panel, on/off switch based on this bool
          // When the main panel sinks behind the palette panel, only the outer corners stay round
          // so the two borders look like one shape. The negative top padding pulls the content up
          // over the palette panel.
          panelBorder1.CornerRadius = new CornerRadius(panelCornerRadius,0);
          panelBorder2.CornerRadius = new CornerRadius(0,panelCornerRadius);
          panelBorder2.Padding = new Thickness(0, -paddingTop,0,0); 
        } else {
          // Reassigning the property puts full rounded corners back on both borders, undoing the
          // split corners set above.
          PanelCornerRadius = panelCornerRadius;
          panelBorder2.Padding = new Thickness(0); 
        }
      } else {
        // Same reset as above. With a non-negative offset the gap widens: offset 5 gives a top
        // margin of 15.
        PanelCornerRadius = panelCornerRadius;
        panelBorder2.Padding = new Thickness(0);
        panelBorder2.Margin = new Thickness(10, 10+panelDistanceOffset, 10, 10);
      }
    }
  }
  /// <summary>
  /// Gets/Sets the indicator color of the currently selected palette color
  /// </summary>
  public Color SelectionIndicatorColor
  {
    get => selectionIndicatorColor;
    set {
      selectionIndicatorColor = value;
      foreach (ColorList color in colorPaletteList) {
        color.SelectedColor = selectionIndicatorColor;
      }
    }
  }
  /// <summary>
  /// Applied to every palette list in UpdateList, so it must be set before that call to take effect
  /// at startup.
  /// </summary>
  Color selectionIndicatorColor = Colors.Red;
  
  /// <summary>
  /// Gets/Sets the default color of all text labels shown
  /// </summary>
  public Color DefaultLabelColor
  {
    get => defaultLabelColor;
    set {
      defaultLabelColor = value;
      foreach (ColorList color in colorPaletteList) {
        color.DefaultLabelColor = defaultLabelColor;
      }
      foreach (TextBlock block in labelList) {
        block.Foreground = new SolidColorBrush(defaultLabelColor);
      }
    }
  }
  Color defaultLabelColor = Colors.Black;
  /// <summary>
  /// Gets/Sets whether or not a selected color indicator is a circle or just a single line
  /// </summary>
  public bool CircleSelectedHighlight
  {
    get => circleSelectedHighlight;
    set {
      circleSelectedHighlight = value;
      foreach (ColorList color in colorPaletteList) {
        color.CircleSelectedHighlight = circleSelectedHighlight;
      }
      // Re-running the IsTitleHorizontal setter recomputes title widths, which can change with the
      // highlight style.
      IsTitleHorizontal = isTitleHorizontal; //must refresh some stuff
    }
  }
  bool circleSelectedHighlight = true;
  /// <summary>
  /// Gets/Sets whether or not the color of a color is changed as a selected color highlight
  /// </summary>
  public bool TextColorSelectedHighlight
  {
    get => textColorSelectedHighlight;
    set {
      textColorSelectedHighlight = value;
      foreach (ColorList color in colorPaletteList) {
        color.TextColorSelectedHighlight = textColorSelectedHighlight;
      }
    }
  }
  bool textColorSelectedHighlight = true;
  
  /// <summary>
  /// Gets/Sets the height of the hue/transparency spectrum on the main panel
  /// </summary>
  public double ColorSpectrumHeight
  {
    get => colorSpectrum.Height;
    set => colorSpectrum.Height = value;
  }
  
  /// <summary>
  /// Gets/Sets the maximum height of the color palette panel <br />
  /// If the panel becomes bigger than this value, a scroll bar appears indicating more things are present
  /// </summary>
  public double MaximumColorPaletteHeight
  {
    get => maximumColorPaletteHeight;
    set {
      maximumColorPaletteHeight = value;
      foreach (ColorList color in colorPaletteList) {
        color.MaximumColorPalettePanelSize = maximumColorPaletteHeight;
      }
    }
  }
  /// <summary>
  /// Also copied into every new list by UpdateList.
  /// </summary>
  double maximumColorPaletteHeight = 40;
  

  #region Settable Colors
  /// <summary>
  /// The color of a preview's selected highlight ring
  /// </summary>
  public SKColor SelectedHighlightColorRing = SKColors.Cyan;
  /// <summary>
  /// The color of a preview's selected color ring
  /// </summary>
  public SKColor SelectedColorRing = SKColors.Blue;
  /// <summary>
  /// The color of a preview's highlight ring
  /// </summary>
  public SKColor HighlightColor = SKColors.White;
  /// <summary>
  /// The color of a preview's preview color ring
  /// </summary>
  public SKColor ColorRing = SKColors.Gray;
  #endregion
  
  #endregion
  
  #endregion
  #region Elements
    Border panelBorder1;
  Border panelBorder2;

  StackPanel ColorPickerPanel;
  Border previewColor;
  SkiaCanvas previewCanvas;
  StackPanel colorPalettePanel;
  List<ColorList> colorPaletteList;

  private EyeDropColorPicker eyeDropColorPicker;
  bool valueLock;
  IBrush inputBorderBrush = new SolidColorBrush(Colors.Transparent);

  TextBox[] RGBBox = new TextBox[4];
  System.Action<string, SKColor> setColor;
  List<TextBlock> labelList = new List<TextBlock>();
  int selectedColorPaletteIndex = -1;
  #endregion
  #region Main Panel
    StackPanel mainPanel;
    
    ColorPickerSpectrum colorSpectrum;
    HueSlider hueColorSlider;
    TransparencySlider transparencySlider;
    #region Background Panel
    ColorList recentColors;
    ColorList pinnedColors;
    #endregion
  #endregion
  #region Public Properties
  /// <summary>
  /// Gets/Sets whether or not the titles of all <see cref="ColorList"/> elements should shown side by side with them, or on a seperate line of the above stacked <see cref="ColorList"/> 
  /// </summary>
  bool isTitleHorizontal;
  /// <summary>
  /// Gets/Sets the visibility of the transparency slider in the control
  /// </summary>
  public bool IsTransparencySliderVisible
  {
    get => transparencySlider.IsVisible;
    set => transparencySlider.IsVisible = value;
  }
  /// <summary>
  /// Gets/Sets whether or not there is a pop up miniature preview showing the transparency of the color
  /// </summary>
  public bool TransparencySliderPopupPreview 
  { 
    get => transparencySlider.DrawPreview;
    set => transparencySlider.DrawPreview = value;
  }
  /// <summary>
  /// Gets/Sets whether or not there is a pop up miniature preview showing the hue of the color
  /// </summary>
  public bool HueColorSliderPopupPreview
  {
    get => hueColorSlider.DrawPreview;
    set => hueColorSlider.DrawPreview = value;
  }

  /// <summary>
  /// Gets/Sets whether or not the preview color should be visible next to the eye dropper
  /// </summary>
  public bool IsPreviewColorVisible
  {
    get => previewColor.IsVisible;
    set => previewColor.IsVisible = value;
  }

  /// <summary>
  /// Gets/Sets the color of the panel behind the color spectrum panel and the color palette panel
  /// </summary>
  public IBrush PanelBackgroundColor
  {
    get => panelBackgroundColor;
    set {
      panelBackgroundColor = value;
      panelBorder1.Background = panelBackgroundColor;
      panelBorder2.Background = panelBackgroundColor;
    }
  }
  private IBrush panelBackgroundColor;
  /// <summary>
  /// Gets/Sets the distance between the background panel and the main panel for the color spectrum, making it look like the main panel has been lifted up or down
  /// </summary>
  double panelDistanceOffset;


  #endregion
  #region Constructor
  /// <summary>
  /// Creates a <see cref="ColorControl"/>. Use <see cref="UpdateControlData"/> to setup the control's data like color palette options, preview drawing and instructions on receiving these inputs.
  /// </summary>
  public ColorControl()
  {
    // Order matters. LoadUI creates every element, SetupData fills colorPaletteList and the
    // setColor delegate, and only then can UpdateAllColors index into them.
    LoadUI();
    Content = mainPanel;
    Focusable = true; //click to exit textbox input area
    SetupData();
    // Events are connected only after this call, so this first update raises no handlers.
    UpdateAllColors(Colors.Red);//this is the only value set to any kind of color; updates all sliders and colors shown.
    ConnectEventHandlers();
  }
  #endregion
  #region Private Methods
  
  /// <summary>
  /// Initializes the UI of the control
  /// </summary>
  private void LoadUI()
  {
    mainPanel = new StackPanel {Background=Brushes.Transparent };
    LoadPanel1UI();
    LoadPanel2UI();
  }
  
  /// <summary>
  /// Initializes the <see cref="ColorList"/> list panel UI in the control
  /// </summary>
  private void LoadPanel1UI()
  {
    StackPanel panel1 = new StackPanel{Background=Brushes.Transparent};
    panelBorder1 = new Border {
      CornerRadius=new CornerRadius(panelCornerRadius),
      Child=panel1,
      Background =panelBackgroundColor,
      Margin=new Thickness(10, 10, 10, 0),
      Padding=new Thickness(20, 15)
    };
    mainPanel.Children.Add(panelBorder1);
    
    //preview panel
    previewCanvas = new SkiaCanvas();
    previewCanvas.Height = 90; previewCanvas.Width = 90; previewCanvas.Margin = new Thickness(0, 0, 0, 10);
    panel1.Children.Add(previewCanvas);
    
    colorPalettePanel = new StackPanel{Background=Brushes.Transparent};
    panel1.Children.Add(colorPalettePanel);
    
  }
  /// <summary>
  /// Initializes the color panel for the <see cref="ColorControl"/>
  /// </summary>
  private void LoadPanel2UI()
  {
    ColorPickerPanel = new StackPanel{Margin=new Thickness(10), Background=Brushes.Transparent};
    panelBorder2 = new Border{
      CornerRadius=new CornerRadius(panelCornerRadius),
      Child=ColorPickerPanel,
      Background=panelBackgroundColor,
      Margin=new Thickness(10)
    };
    mainPanel.Children.Add(panelBorder2);
    //color spectrum
    colorSpectrum = new ColorPickerSpectrum();
    colorSpectrum.Height = 200;
    ColorPickerPanel.Children.Add(colorSpectrum);
    
    //panel with color light reflection on left, color preview, eye dropper tool, vertical panel for sliders on the right
    Grid colorPreviewAndControlsPanel = new Grid();
    colorPreviewAndControlsPanel.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Auto));
    colorPreviewAndControlsPanel.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Auto));
    colorPreviewAndControlsPanel.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
    colorPreviewAndControlsPanel.Margin = new Thickness(0, 3, 0, 5);
    ColorPickerPanel.Children.Add(colorPreviewAndControlsPanel);
    
    //preview
    float circleDiameter = 30;
    previewColor = new Border {
      Width=circleDiameter,
      Height=circleDiameter,
      CornerRadius=new CornerRadius(circleDiameter/2),
      Background=Brushes.AliceBlue,
      Margin=new Thickness(10, 0)
    };
    Grid.SetColumn(previewColor, 0);
    colorPreviewAndControlsPanel.Children.Add(previewColor);
    
    //eye drop color picker
    eyeDropColorPicker = new EyeDropColorPicker();
    eyeDropColorPicker.Width=circleDiameter; eyeDropColorPicker.Height=circleDiameter;
    Grid.SetColumn(eyeDropColorPicker, 1);
    colorPreviewAndControlsPanel.Children.Add(eyeDropColorPicker);
    
    //sliders
    StackPanel slidersPanel = new StackPanel{
      Orientation = Orientation.Vertical,
      HorizontalAlignment = HorizontalAlignment.Stretch,
      VerticalAlignment = VerticalAlignment.Center
    };
    hueColorSlider = new HueSlider(); 
    slidersPanel.Children.Add(hueColorSlider);
    transparencySlider = new TransparencySlider(); 
    slidersPanel.Children.Add(transparencySlider);
    Grid.SetColumn(slidersPanel, 2);
    colorPreviewAndControlsPanel.Children.Add(slidersPanel);
    //text input panel for integer text reading
    Grid RBGTextInputGrid = new Grid {
      ColumnDefinitions=new ColumnDefinitions("1.5*,1*,1*,1*,1*"),
      RowDefinitions =new RowDefinitions("auto,auto")
    };
    // Index 0 is the hex box and 1 to 3 are R, G and B. Other code relies on this order in RGBBox.
    for (int i = 0; i < 4; i++) {
      AddColorInputText(i, RBGTextInputGrid);
    }
    ColorPickerPanel.Children.Add(RBGTextInputGrid);
    //Color palettes
    
    Color[] background = {Colors.Transparent};
    recentColors = new ColorList("Recent colors", background, false);
    recentColors.ColorRingSize = 5;
    recentColors.PointerPressed += ColorPaletteList_PointerPressed;
    recentColors.MaximumColorPalettePanelSize = 50;
    pinnedColors = new ColorList("Pinned colors", background, false);
    pinnedColors.ColorRingSize = 5;
    //example pinned color
    pinnedColors.SetColorPalet([Colors.Transparent]);
    pinnedColors.PointerPressed += ColorPaletteList_PointerPressed;
    pinnedColors.MaximumColorPalettePanelSize = 50;
  }
  
  /// <summary>
  /// Adds a title text label with it's corresponding text input box for the r/g/b or hex values of a color in the <see cref="ColorControl"/>
  /// </summary>
  /// <param name="index">0 = hex, 1 = R, 2 = G, 3 = B</param>
  private void AddColorInputText(int index, Grid grid)
  {
    //label creation
    string[] labelNames = {"Hex", "R", "G", "B"};
    TextBlock label = new TextBlock{
      Text=labelNames[index],
      Margin=new Thickness(5, 0, 0, 0),
      Foreground=new SolidColorBrush(defaultLabelColor)
    };
    //textbox creation
    TextBox textBox =new TextBox {HorizontalAlignment=HorizontalAlignment.Stretch, BorderThickness=new Thickness(1), MinWidth=10, Height=10 };
    // For hex, the grid holding "#" and the box is placed in the layout, but RGBBox still holds
    // the text box itself.
    Control toAdd = textBox; //hex has a "#" behind it, others don't need this
    if (index == 0) { //adding a "#" behind the hex input box
      Grid grid2 = new Grid{ ColumnDefinitions=new ColumnDefinitions("auto,*")};
        
      TextBlock hex= new TextBlock{
        Text="#", 
        HorizontalAlignment=HorizontalAlignment.Center, 
        VerticalAlignment=VerticalAlignment.Center,
        FontSize =20,
        Foreground =new SolidColorBrush(defaultLabelColor),
        Margin=new Thickness(0, 0, 3, 0),
        Padding= new Thickness(0)
      };
      // The "#" label is added to labelList so DefaultLabelColor recolors it too.
      labelList.Add(hex);
      Grid.SetColumn(hex, 0);
      Grid.SetColumn(textBox, 1);
      grid2.Children.Add(hex);
      grid2.Children.Add(textBox);
      toAdd = grid2;
    }
    //Formatting stuff
    toAdd.Margin = new Thickness(2, 4, 0, 0);
    Grid.SetColumn(label, index);
    Grid.SetColumn(toAdd, index);
    Grid.SetRow(label, 0);
    Grid.SetRow(toAdd, 1);
    
    //add to grid
    RGBBox[index] = textBox;
    labelList.Add(label);
    grid.Children.Add(label);
    grid.Children.Add(toAdd);
  }
  
  /// <summary>
  /// Sets up the <see cref="ColorControl"/>'s initial settings and local data lists
  /// </summary>
  private void SetupData()
  {
    PanelBackgroundColor = Brushes.LightGray;
    // The pickers start at red, the same color the constructor then applies through
    // UpdateAllColors.
    colorSpectrum.HsvColor = new HsvColor(Colors.Red);
    hueColorSlider.HsvColor = new HsvColor(Colors.Red);
      transparencySlider.hsvColor = new HsvColor(Colors.Red);
    colorPaletteList = new List<ColorList>();
    // An empty delegate lets UpdateAllColors call setColor before UpdateControlData supplies a
    // real one.
    setColor = ((s, c) => {});
    
    // The placeholder keys match in both dictionaries, as UpdateControlData requires for its own
    // input.
    Dictionary<string, string> displayName = new Dictionary<string, string> {
      {"k1", "Color1"},
      {"k2", "Color2"},
      {"k3", "Color3"},
      {"k4", "Background1"},
      {"k5", "Background2"},
      { "k6", "Highlight"}
      };
    Dictionary<string, SKColor> colorKey = new Dictionary<string, SKColor> {
      {"k1", SKColors.Red},
      {"k2", SKColors.Blue},
      {"k3", SKColors.Green},
      {"k4", SKColors.Orange},
      {"k5", SKColors.Red},
      {"k6", SKColors.Blue},
    };
    UpdateList(displayName, colorKey);
    
  }
  
  /// <summary>
  /// Connects all events for the control
  /// </summary>
  private void ConnectEventHandlers()
  {
    colorSpectrum.ColorChange += ColorChanged;
    hueColorSlider.ColorChange += ColorChanged;
    transparencySlider.ColorChange += ColorChanged;
    eyeDropColorPicker.ColorChange += ColorChanged;
    //color textInputs
    for (int i = 0; i < RGBBox.Length; i++) {
      RGBBox[i].TextChanged += RGB_TextChanged;
      RGBBox[i].KeyDown += RGB_KeyPress;
    }
  }
  
  /// <summary>
  /// Event handler for color pickers for when the color changes
  /// </summary>
  private void ColorChanged(object? sender, EventArgs e)
  {
    // UpdateAllColors sets the spectrum, sliders and text boxes, which raise change events again.
    // This flag stops those echoes from starting a second update.
    if (valueLock) return;
    // The eye dropper supplies a full color. The other pickers each hold only part of it, so their
    // color is rebuilt from all three.
    if (sender == eyeDropColorPicker) {
      UpdateAllColors(eyeDropColorPicker.PickedColor);
      return;
    }
    Color_ValueChangedFromGui();
  }
  
  /// <summary>
  /// Event handler for RGB or Hex text input. Handles controlling text input to be of a specific format
  /// </summary>
  private void RGB_KeyPress(object? sender, KeyEventArgs e)
  {
    String symbol = e.KeySymbol;
    //looking for enter to exit
    bool handled = false; //avalonia ignores entering ~ characters
    // Keys with no symbol, such as arrows, are marked handled, so the box does not receive them.
    if (string.IsNullOrEmpty(symbol)) {
      handled=true;
    }
    else if (e.Key == Key.Return || e.Key == Key.Enter || e.Key == Key.Escape) {
      // Moving focus to the control itself takes it off the text box. The Focusable setting in the
      // constructor makes this possible.
      Focus(NavigationMethod.Unspecified);
      handled=true;
    }
    //allow only numbers on non hex textbox
    else if (sender != RGBBox[0])
    {
      // Digits and decimal separators pass through. A separator still fails byte parsing later and
      // turns the border red.
      bool isNumber = Char.IsNumber(symbol[0]);
      bool isStop = symbol[0]=='.'||symbol[0]==',';
      handled= !(isNumber||isStop);
    }
      
    e.Handled = handled; //don't enter text if not allowed not
  }
  
  /// <summary>
  /// Event handler for RGB or Hex text input. Handles converting it to a color and updating the color if valid, or marking it as invalid visually if invalid
  /// </summary>
  private void RGB_TextChanged(object? sender, TextChangedEventArgs e)
  {
    if (valueLock) return;
    //hex box edit
    TextBox? textBox = sender as TextBox;
    if (textBox == null) return;
    // Only typing by the user counts. Text set in code, while the box lacks focus, is ignored.
    if (!textBox.IsFocused) return;
    try {
      // A null text is routed to the catch so the box gets the red invalid border.
      if (textBox.Text == null) throw new Exception();
      Color rgbcolor;
      if (textBox == RGBBox[0]) { //color hex input box
        bool validSyntax=false;
        validSyntax = Color.TryParse(textBox.Text, out rgbcolor);
        if (!validSyntax) {//missing "#"
          // A bare hex string of 6 digits (RGB) or 8 digits (ARGB) is retried with a leading "#".
          // Other lengths stay invalid.
          if (textBox.Text.Length ==8 || textBox.Text.Length == 6) {
            validSyntax = Color.TryParse("#" + textBox.Text, out rgbcolor);
          }
        }
        if (!validSyntax) {//still invalid after checking for missing "#"
          throw new Exception();
        }
        UpdateAllColors(rgbcolor);
      }
      else { //color rgb box
        // Only checks that the edited box holds 0 to 255. Values like "256", "1.5" or "" throw and
        // mark the box red.
        byte.Parse(textBox.Text);//will cause exception if not a number
        Color_ValueChangedFromRGB();
      }
      textBox.BorderBrush = inputBorderBrush;
    }
    catch (Exception) {
      textBox.BorderBrush = new SolidColorBrush(Colors.Red);
    }
  }

  /// <summary>
  /// Event handler for when a color is updated via the gui (spectrum, hue slider, transparency slider), and sets all color values to the updated color
  /// </summary>
  private void Color_ValueChangedFromGui()
  {
    double hue = hueColorSlider.Value;
    double transparency = transparencySlider.Value;
    HsvColor c1 = colorSpectrum.HsvColor;
    
    // The alpha comes from the transparency slider, the hue from the hue slider, and saturation
    // and value from the spectrum. The first argument is alpha.
    HsvColor newColor = new HsvColor(transparency, hue, c1.S, c1.V);
    UpdateAllColors(newColor);
  }
  
  /// <summary>
  /// Event handler for updating all colors from the color list to match the current color <br />
  ///  Called after updating the current color
  /// </summary>
  private void Color_ValueChangedFromRGB()
  {
    Color customColor;
    try {
      //transparency is hardcoded for now
      byte r = byte.Parse(RGBBox[1].Text);
      byte g = byte.Parse(RGBBox[2].Text);
      byte b = byte.Parse(RGBBox[3].Text);
      // Colors typed as RGB are always fully opaque.
      customColor = new Color(255, r, g, b);
    }
    catch (Exception)
    {
      return;
    }
    UpdateAllColors(customColor);
  }

  /// <summary>
  /// Private method that updates all colors in the control based on the given color
  /// </summary>
  private void UpdateAllColors(Color color)
  {
    UpdateAllColors(new HsvColor(color));
  }
  
  /// <summary>
  /// Private method that updates all colors in the control based on the given color
  /// </summary>
  private void UpdateAllColors(HsvColor color)
  {
    valueLock = true;
    //Updating inner slider controls
    
    colorSpectrum.HsvColor = color;
    hueColorSlider.HsvColor = color;
    transparencySlider.HsvColor = color;
    
    //update all RGB values
    Color customColor = color.ToRgb();
    previewColor.Background = new SolidColorBrush(customColor); //preview ball
    bool newIncludesTransparency = false;
    // An alpha pair is written only if the hex box currently holds 8 characters and the slider is
    // below 0.995. Example: a typed "80FF0000" keeps "#80FF0000", while "#FF0000" stays 7
    // characters and stays RGB.
    if (RGBBox[0].Text != null && RGBBox[0].Text.Length == 8 && transparencySlider.Value<.995) {//theres a transparency value
      newIncludesTransparency = true;
    }
    string HexValue = newIncludesTransparency 
        ? $"#{customColor.A:X2}{customColor.R:X2}{customColor.G:X2}{customColor.B:X2}" 
        : $"#{customColor.R:X2}{customColor.G:X2}{customColor.B:X2}";
    // These assignments happen under valueLock, so they do not re-enter RGB_TextChanged as edits.
    RGBBox[0].Text = HexValue;
    RGBBox[1].Text = customColor.R.ToString();
    RGBBox[2].Text = customColor.G.ToString();
    RGBBox[3].Text = customColor.B.ToString();
    // Any valid new color clears red error borders left by earlier bad input in every box.
    for (int i = 0; i < RGBBox.Length; i++) { //resetting border color to transparent
      RGBBox[i].BorderBrush = inputBorderBrush;
    }
    //making sure there is a color palette option first
    if (colorPaletteList.Count>0) {
      //update color selected button UI
      colorPaletteList[selectedColorPaletteIndex].Color = customColor;
      //setting the color to meet the requirements
      string key = colorPaletteList[selectedColorPaletteIndex].keyName;
      // Both Avalonia's packed value and the SKColor constructor use ARGB order, so the color
      // passes across unchanged.
      setColor.Invoke(key, new SKColor(customColor.ToUInt32()));
      // The preview is redrawn after setColor, so the drawing delegate sees the new color.
      previewCanvas.InvalidateVisual(); //updating preview
    }
    valueLock = false;
  }
  
  /// <summary>
  /// An event handler for when a user clicks a preview color in a color list <br />
  /// Sets the main color spectrums color based on what option they chose
  /// </summary>
  private void ColorPaletteList_PointerPressed(object? sender, PointerPressedEventArgs e)
  {
    ColorList? c = sender as ColorList;
    if (c == null) return;
    // A press outside any color swatch is ignored.
    if (!c.ContainsPoint) return;
    if (c.Tag != null) {//enables this to handle any different colorboxes with tags
      // The Tag holds the list's position in colorPaletteList, assigned in UpdateList. Untagged
      // lists are the recent and pinned lists.
      int index = (int)c.Tag;
      // Exactly one named palette is marked selected. The recent and pinned choices are cleared so
      // only one selection shows.
      colorPaletteList[selectedColorPaletteIndex].IsSelected = false;//deselecting previous color
      selectedColorPaletteIndex = index;
      colorPaletteList[selectedColorPaletteIndex].IsSelected = true;//selecting new color
      //deselecting other ui's selections
      recentColors.DeselectColor();
      pinnedColors.DeselectColor();
    }
    else { //color selection from some other lists - deselect all other relevant 
      // Recent and pinned colors do not change which named palette is selected. The picked color
      // is applied to that palette.
      if (sender == recentColors) {
        pinnedColors.DeselectColor();
      } else {
        recentColors.DeselectColor();
      }
    }
    UpdateAllColors(c.Color);
  }
  #endregion
  #region Public Methods
  /// <summary>
  /// Sets up the <see cref="ColorControl"/>'s preview to draw using an <see cref="SKCanvas"/> based delegate
  /// </summary>
  /// <param name="DrawPreview">The delegate of a method that draws onto a given <see cref="SKCanvas"/>, creating a preview with the given canvases colors.<br />
  /// Example: "DrawPreview(SKCanvas canvas)"</param>
  /// <param name="Setcolor">The delegate of a method that alters the colors being used to draw the SKCanvas preview<br/>
  /// Example: "Setcolor("color1", skcolor)"</param>
  /// <param name="DispalyName">The key value pair of a key name and the name of the color shown for that color on the control display </param>
  /// <param name="ColorKey">The key value pair of a color key name and the color to be altered for the preview at that key value</param>
  public void UpdateControlData(Action<SKCanvas> DrawPreview, Action<string, SKColor> Setcolor, Dictionary<string, string> DispalyName, Dictionary<string, SKColor> ColorKey)
  {
    // Checks run before any state changes, so invalid input leaves the previous delegates and
    // lists in place.
    UpdateControlDataErrorChecks(DrawPreview, Setcolor, DispalyName, ColorKey);
    //update local delegates
    previewCanvas.RenderToCanvas = DrawPreview;
    previewCanvas.InvalidateVisual();
    // setColor is replaced before UpdateList and UpdateAllColors, so the new delegate receives the
    // first color.
    setColor = Setcolor;
    UpdateList(DispalyName, ColorKey);
    // After reloading, the first key's color drives the pickers and is reported back through
    // setColor.
    UpdateAllColors(colorPaletteList[0].Color);
  }

  /// <summary>
  /// <see cref="UpdateControlData(Action{SKCanvas}, Action{string, SKColor}, Dictionary{string, string}, Dictionary{string, SKColor})"/> without a drawing preview.
  /// </summary>
  public void UpdateControlData(Action<string, SKColor> Setcolor, Dictionary<string, string> DispalyName, Dictionary<string, SKColor> ColorKey)
  {
    UpdateControlData(canvas => { }, Setcolor, DispalyName, ColorKey);
  }

  /// <summary>
  /// Selects the palette of key and shows color in the pickers, without reporting it back
  /// through the Setcolor delegate.
  /// </summary>
  public void ShowColor(string key, SKColor color)
  {
    int index = colorPaletteList.FindIndex(list => list.keyName == key);
    if (index < 0) return;
    colorPaletteList[selectedColorPaletteIndex].IsSelected = false;
    selectedColorPaletteIndex = index;
    colorPaletteList[selectedColorPaletteIndex].IsSelected = true;
    var report = setColor;
    setColor = (s, c) => { };
    UpdateAllColors(new Color(color.Alpha, color.Red, color.Green, color.Blue));
    setColor = report;
  }

  /// <summary>
  /// Gives the hex and RGB text boxes the look of the surrounding panel: background, background
  /// under the pointer and while focused, border and corners.
  /// </summary>
  public void SetInputBoxLook(IBrush background, IBrush hoverBackground, IBrush focusedBackground, IBrush border, CornerRadius corner)
  {
    inputBorderBrush = border;
    foreach (TextBox box in RGBBox) {
      box.Background = background;
      box.Resources["TextControlBackgroundPointerOver"] = hoverBackground;
      box.Resources["TextControlBackgroundFocused"] = focusedBackground;
      box.BorderBrush = border;
      box.CornerRadius = corner;
    }
  }

  private void UpdateControlDataErrorChecks(Action<SKCanvas> DrawPreview, Action<string, SKColor> Setcolor, Dictionary<string, string> DispalyName, Dictionary<string, SKColor> ColorKey)
  {
    if (DrawPreview == null || Setcolor == null || DispalyName == null || ColorKey == null)
      throw new Exception("Input elements must not be null");
    // UpdateList and the call to colorPaletteList[0] need at least one entry.
    if (DispalyName.Count == 0) throw new Exception("DispalyName is empty");
    if (ColorKey.Count == 0) throw new Exception("ColorKey is empty");
    // Equal counts plus every display key being present in ColorKey means the two dictionaries
    // hold the same key set.
    if (DispalyName.Count != ColorKey.Count) //enforce same key usage in dictionaries. A dispalyName is useless without a color attached, and Colorkeys are useless without a user friendly display name
      throw new Exception("DispalyName size does not match ColorKey size");
    foreach (string key in DispalyName.Keys) {
      if (!ColorKey.ContainsKey(key)) throw new Exception("DispalyName and ColorKey don't have matching keys");
    }
  }
  #endregion
  #region Color Palette Lists

  private void UpdateList(Dictionary<string, string> DispalyName, Dictionary<string, SKColor> ColorKey)
  {
    //color palette options
    Color Darkred = new Color(255, 192, 0, 0);
    Color LightGreen = new Color(255, 146, 208, 80);
    Color Green = new Color(255, 0, 176, 80);
    Color Purple = new Color(255, 0, 32, 96);
    Color[] defaultColorPalette = 
      {Colors.White, Colors.Black, Darkred, Colors.Red, Colors.Orange, Colors.Yellow, LightGreen, Green, Colors.SkyBlue, Colors.Blue, Purple, Colors.Purple};
    //indexing colors
    selectedColorPaletteIndex = 0;
    //adding a panel
    colorPaletteList.Clear();
    colorPalettePanel.Children.Clear();
        
    foreach (string keyname in DispalyName.Keys) { //creates a color pallet for each one
      ColorList colorPalet = new ColorList(DispalyName[keyname], defaultColorPalette, true);
      colorPalettePanel.Children.Add(colorPalet);
      SKColor colorInKey = ColorKey[keyname];
      // SKColor channels are copied one by one into an Avalonia color, including alpha.
      colorPalet.Color = new Color(colorInKey.Alpha, colorInKey.Red, colorInKey.Green, colorInKey.Blue);
      // The Tag is read before Add, so it equals this list's index in colorPaletteList.
      colorPalet.Tag = colorPaletteList.Count; //index used when a color is clicked
      colorPalet.PointerPressed += ColorPaletteList_PointerPressed;
      colorPalet.keyName = keyname;
          
      // Each new list takes the current style settings, so values set earlier through the
      // properties carry over after a rebuild.
      colorPalet.SelectedHighlightColorRing=SelectedHighlightColorRing;
      colorPalet.SelectedColorRing = SelectedColorRing;
      colorPalet.HighlightColor = HighlightColor;
      colorPalet.ColorRing = ColorRing;
      // Named palettes use ring size 13. The recent and pinned lists use 5.
      colorPalet.ColorRingSize = 13;
      colorPalet.SelectedColor = selectionIndicatorColor;
      colorPalet.DefaultLabelColor = defaultLabelColor;
      colorPalet.CircleSelectedHighlight = circleSelectedHighlight;
      colorPalet.TextColorSelectedHighlight = textColorSelectedHighlight;
      colorPalet.MaximumColorPalettePanelSize = maximumColorPaletteHeight;
      colorPaletteList.Add(colorPalet);
    }
    //selecting first color
    colorPaletteList[0].IsSelected = true;
    
    // The palette lists were just rebuilt, so the title alignment is applied again and the widest
    // title is measured across the new lists.
    IsTitleHorizontal = isTitleHorizontal; //must refresh some stuff

  }
    
  #endregion
}
