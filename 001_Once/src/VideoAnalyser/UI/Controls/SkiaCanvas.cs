/*
 * Implements three Skia-drawn Avalonia controls for picking colours. SkiaCanvas hands whatever
 * delegate sits in RenderToCanvas to a custom draw operation sized to its bounds. ColorList lays
 * out a title row above a strip of rounded swatches on such a canvas, inside a Viewbox. Pointer
 * events hit-test the swatch paths to track a hover index and a selected index, and the paint
 * delegate redraws the rings from those indices. With control colours enabled, two extra swatches
 * follow the list: transparent and custom. ColorPickerSpectrum is a saturation/value square for a
 * fixed hue, drawn with two gradients, where dragging moves a cursor and raises ColorChange.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Rendering.SceneGraph;
using SkiaSharp;
using System;


namespace Once.VideoAnalyser.UI.Controls
{
    /// <summary>
    /// Usercontrol drawing surface to draw stuf on Skia Canvas
    /// </summary>
    public class SkiaCanvas : UserControl
    {
        /// <summary>
        /// Wraps the whole control bounds in one custom draw op that calls the current
        /// RenderToCanvas delegate. Replacing the delegate does not repaint by itself, so a caller
        /// must still invalidate the visual.
        /// </summary>
        public override void Render(DrawingContext context)
        {
            // The rect starts at 0,0, so delegates draw in the control's own coordinates.
            context.Custom(new CustomDrawOp(new Rect(0, 0, this.Bounds.Width, this.Bounds.Height), RenderToCanvas));

        }


        /// <summary>
        /// Skia Canvas
        /// </summary>
        public Action<SKCanvas> RenderToCanvas = (SKCanvas canvas) => { };



    }

    public class ColorList : UserControl
    {
        Grid mainPanel;
        StackPanel horizontalTitlePanel;
        Image selectedLeft;
        Image selectedRight;
        TextBlock titleTextBlock;
        Viewbox colorPaletViewbox;
        SkiaCanvas colorDraw;
        public string keyName;
        bool isSelected = false;
        /// <summary>
        /// Holds one path per swatch in canvas units: list colours first, then the transparent and
        /// custom swatches when control colours are on. Painting and hit-testing share these same
        /// paths, so what is drawn is also what is clickable.
        /// </summary>
        SKPath[] colorShape;//Hover and selection detection
        /// <summary>
        /// Holds the list colours in SKColor form with their alpha kept, so Color's setter only
        /// matches an exact ARGB value.
        /// </summary>
        SKColor[] skcolorList;
        /// <summary>
        /// The red diagonal, the checker squares and the plus sign are built once per SetColorPalet
        /// call and are already offset to their swatch's position.
        /// </summary>
        SKPath transparentLine;
        SKPath transparentDecoration;
        SKPath customColorDecoration;

        /// <summary>
        /// The setter writes straight to the Viewbox, so it only works after the constructor has
        /// built the layout; during construction the Viewbox takes its initial limit from the
        /// getter.
        /// </summary>
        public double MaximumColorPalettePanelSize
        {
            get
            {
                return maximumColorPalettePanelSize;
            }
            set
            {
                maximumColorPalettePanelSize = value;
                colorPaletViewbox.MaxHeight = maximumColorPalettePanelSize;
            }
        }

        public double TitleWidth
        {
            get
            {
                // Measures against a fixed 300 by 300 space, so any title wider than 300 is
                // reported as at most that.
                horizontalTitlePanel.Measure(new Size(300, 300));
                return horizontalTitlePanel.DesiredSize.Width;
            }
        }

        /// <summary>
        /// Becomes true when the title row is pressed or the pointer handler sees a highlighted
        /// swatch, and is cleared when the pointer leaves the swatches.
        /// </summary>
        public bool ContainsPoint
        {
            get; private set;
        }


        /// <summary>
        /// Path data, parsed by StreamGeometry, for the marker images on both sides of the title.
        /// </summary>
        string selectedGlyphicon = "M12.978,1.594C15.288,1.594 17.437,2.289 19.227,3.48C22.271,5.506 24.278,8.967 24.278,12.894C24.278,19.131 19.215,24.194 12.978,24.194C6.742,24.194 1.678,19.131 1.678,12.894C1.678,6.657 6.742,1.594 12.978,1.594Z";
        double maximumColorPalettePanelSize = 200;
        /// <summary>
        /// Gap around each swatch: with radius 30, every swatch cell is (30+8)*2 = 76 units wide
        /// and the canvas is 76 units tall.
        /// </summary>
        int margine = 8;
        public SKColor SelectedHighlightColorRing = SKColors.Cyan;
        public SKColor SelectedColorRing = SKColors.Blue;
        public SKColor HighlightColor = SKColors.White;
        public SKColor ColorRing = SKColors.Gray;
        public int ColorRingSize = 10;
        int baseShaperadius = 30;
        /// <summary>
        /// -1 means no swatch. 0 to length-1 are list colours, length is the transparent swatch and
        /// length+1 is the custom swatch.
        /// </summary>
        int highlightIndex = -1;
        int selectedColorIndex = -1;
        bool isCircleSelectedHighlight = true;
        bool isTextColorSelectedHighlight = true;
        Color selectedColor = Colors.Red;
        Color defaultLabelColor = Colors.Black;

        public bool IsSelected
        {
            get
            {
                return isSelected;
            }
            set
            {
                isSelected = value;
                // A single DrawingImage is shared by both marker images; a transparent brush hides
                // the glyph without changing the layout.
                DrawingImage DI = new DrawingImage
                {
                    Drawing = new GeometryDrawing
                    {
                        Brush = new SolidColorBrush(isSelected ? selectedColor : Colors.Transparent, 1),
                        Geometry = StreamGeometry.Parse(selectedGlyphicon)
                    }
                };

                selectedLeft.Source = DI;
                // The label takes the selected colour only when both text highlighting and
                // selection are on.
                titleTextBlock.Foreground = new SolidColorBrush(isTextColorSelectedHighlight && isSelected ? selectedColor : defaultLabelColor, 1);
                selectedRight.Source = DI;
            }
        }

        public bool CircleSelectedHighlight
        {

            get
            {
                return isCircleSelectedHighlight;
            }
            set
            {
                isCircleSelectedHighlight = value;
                // Hiding the markers removes their width, so the text gets its own side margins
                // instead.
                selectedLeft.IsVisible = isCircleSelectedHighlight;
                selectedRight.IsVisible = isCircleSelectedHighlight;
                titleTextBlock.Margin = isCircleSelectedHighlight ? new Thickness(0) : new Thickness(5, 0, 8, 0);
            }
        }

        public bool TextColorSelectedHighlight
        {
            get
            {
                return isTextColorSelectedHighlight;
            }
            set
            {
                isTextColorSelectedHighlight = value;
                // Assigning IsSelected to itself re-runs its setter, which rebuilds the markers
                // and the label brush with the new settings. The two setters below rely on the
                // same step.
                IsSelected = isSelected;
            }
        }

        public Color SelectedColor
        {
            get
            {
                return selectedColor;
            }
            set
            {
                selectedColor = value;
                IsSelected = isSelected;
            }
        }

        public Color DefaultLabelColor
        {
            get
            {
                return defaultLabelColor;
            }
            set
            {
                defaultLabelColor = value;
                IsSelected = isSelected;
            }
        }

        /// <summary>
        /// Grey level for every R, G and B channel of the checker squares drawn on the white
        /// transparent swatch.
        /// </summary>
        const byte shadeOfGray = 229;

        SKPaint transparentStrikeLine = new SKPaint
        {
            StrokeWidth = 10,
            Style = SKPaintStyle.Stroke,
            Color = SKColors.Red,
        };

        SKPaint transparentSecondColorTielSquare = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            Color = new SKColor(shadeOfGray, shadeOfGray, shadeOfGray)
        };

        bool hasControlColors;

        /// <summary>
        /// Edge of one checker square. With radius 30 the swatch holds 60/10 = 6 squares per side.
        /// </summary>
        int tielSquareSize = 10;

        /// <summary>
        /// Maps the selected index back to a colour. -1 gives Black. A list index gives that colour
        /// forced to full alpha. With control colours on, index length gives Transparent and
        /// length+1 gives CustomColor. Any other index gives Blue.
        /// </summary>
        public Color Color
        {
            get
            {
                if (selectedColorIndex > -1)
                {
                    if (selectedColorIndex < skcolorList.Length)
                    {
                        return new Color(255, skcolorList[selectedColorIndex].Red, skcolorList[selectedColorIndex].Green, skcolorList[selectedColorIndex].Blue);
                    }
                    else if (hasControlColors)
                    {
                        if (selectedColorIndex == skcolorList.Length)
                        {
                            return Colors.Transparent;
                        }
                        else if (selectedColorIndex == skcolorList.Length + 1)
                        {
                            return CustomColor;
                        }
                    }

                }
                else
                {
                    return Colors.Black;
                }
                return Colors.Blue;
            }

            set
            {
                // The comparison uses all four channels, so a list colour with alpha below 255
                // only matches a value with that same alpha.
                SKColor input = new SKColor(value.ToUInt32());
                for (int i = 0; i < skcolorList.Length; i++)
                {
                    if (input == skcolorList[i])
                    {
                        selectedColorIndex = i;
                        colorDraw.InvalidateVisual();
                        return;
                    }
                }

                // A colour not in the list changes nothing unless control colours are on. Then
                // Transparent selects the transparent swatch and any other value becomes the
                // custom swatch's fill.
                if (hasControlColors)
                {
                    if (value == Colors.Transparent)
                    {
                        selectedColorIndex = skcolorList.Length;
                        colorDraw.InvalidateVisual();
                    }
                    else
                    {
                        selectedColorIndex = skcolorList.Length + 1;
                        CustomColor = value;
                        colorDraw.InvalidateVisual();
                    }

                }
            }
        }

        /// <summary>
        /// Fill of the custom swatch. Color's setter replaces it with any unlisted colour, and the
        /// next repaint shows the new fill.
        /// </summary>
        Color CustomColor = Colors.LightGray;

        public void DeselectColor()
        {
            selectedColorIndex = -1;
            colorDraw.InvalidateVisual();
        }

        /// <summary>
        /// The order matters: hasControlColors must be set before AddList builds the swatch paths,
        /// and colorDraw only exists after AddList, so the event hooks come last.
        /// </summary>
        public ColorList(string titleName, Color[] colorList, bool controlColors)
        {
            this.hasControlColors = controlColors;
            AddList(titleName, colorList);
            Content = mainPanel;
            Focusable = true;
            colorDraw.PointerMoved += ColorDraw_PointerMoved;
            // One handler serves move, exit and press, so hover, leaving and clicking all go
            // through the same hit-test and repaint logic.
            colorDraw.PointerExited += ColorDraw_PointerMoved;
            colorDraw.PointerPressed += ColorDraw_PointerMoved;
        }

        private void ColorDraw_PointerMoved(object sender, PointerEventArgs e)
        {
            int pos;
            // When the pointer has left the canvas while a swatch was highlighted, the handler
            // clears the highlight, repaints and stops. If nothing was highlighted, it falls
            // through to the hit-test.
            if (colorDraw.IsPointerOver == false)
            {
                pos = -1;
                ContainsPoint = false;
                if (pos != highlightIndex)
                {
                    highlightIndex = pos;
                    colorDraw.InvalidateVisual();
                    return;
                }
            }

            // Takes the position relative to colorDraw, which is the space the swatch paths are
            // built in.
            PointerPoint PP = e.GetCurrentPoint(colorDraw);

            pos = GetColorIndexFromPosition(PP.Position);
            if (highlightIndex != -1)

            {
                ContainsPoint = true;
            }
            else
            {
                ContainsPoint = false;
            }



            bool invalidate = false;
            if (pos != highlightIndex)
            {
                highlightIndex = pos;
                invalidate = true;
            }

            // Selection happens on press and also on any move with the left button held, so
            // dragging across swatches selects each one in turn. A miss (-1) never clears the
            // selection.
            if (PP.Properties.IsLeftButtonPressed)
            {
                if (selectedColorIndex != pos && pos != -1)
                {
                    selectedColorIndex = pos;
                    invalidate = true;
                }
            }
            // Repaints only when the hover or selected index actually changed, so ordinary pointer
            // motion inside one swatch costs nothing.
            if (invalidate)
            {
                colorDraw.InvalidateVisual();
            }
        }

        /// <summary>
        /// Returns the first list swatch containing the point. Only if none does are the two
        /// control swatches tried, at indices length and length+1. A point in the gaps gives -1.
        /// </summary>
        private int GetColorIndexFromPosition(Point cursorLocation)
        {
            int pos = -1;
            for (int i = 0; i < skcolorList.Length; i++)
            {
                if (colorShape[i].Contains((float)cursorLocation.X, (float)cursorLocation.Y))
                {
                    pos = i;
                    break;
                }
            }
            if (hasControlColors && pos == -1)
            {
                if (colorShape[skcolorList.Length].Contains((float)cursorLocation.X, (float)cursorLocation.Y))
                {
                    pos = skcolorList.Length;
                }
                else if (colorShape[skcolorList.Length + 1].Contains((float)cursorLocation.X, (float)cursorLocation.Y))
                {
                    pos = skcolorList.Length + 1;
                }
            }
            return pos;
        }



        /// <summary>
        /// Rebuilds the shapes and colours for a new list and reuses the existing canvas when there
        /// is one. Because the size and delegate are reset here but nothing is invalidated, the
        /// caller relies on the resulting layout change to repaint.
        /// </summary>
        public void SetColorPalet(Color[] colorList)
        {
            if (colorDraw == null)
            {
                colorDraw = new SkiaCanvas();
            }

            //split the colorPalet
            colorShape = new SKPath[colorList.Length + (hasControlColors ? 2 : 0)];

            SKPath baseShapePath = new SKPath();

            // Worked example with radius 30 and margin 8: each cell is 76 units wide. Swatch i is
            // a 60 by 60 rounded square centred at (38 + 76*i, 38).
            float baseShapWidht = (float)(baseShaperadius + margine) * 2;

            baseShapePath.AddRoundRect(new SKRoundRect(new SKRect(-baseShaperadius, -baseShaperadius, baseShaperadius, baseShaperadius), 10f), SKPathDirection.Clockwise);

            for (int i = 0; i < colorShape.Length; i++)
            {

                colorShape[i] = new SKPath();
                // The base rect is centred on the origin, so the offset places its centre in the
                // middle of cell i.
                colorShape[i].AddPath(baseShapePath, margine + baseShaperadius + baseShapWidht * i, baseShaperadius + margine);
                if (hasControlColors)
                {
                    // Control swatches are always the last two shapes: the transparent one at
                    // length-2 and the custom one at length-1.
                    if (i == colorShape.Length - 2)
                    {
                        SKPath transparentShapePath = new SKPath();
                        // Runs from the cell's bottom-left (0,60) to its top-right (60,0). The
                        // offset below only adds the margin because this path starts at the
                        // corner, not the centre.
                        transparentShapePath.MoveTo(0, baseShaperadius * 2);
                        transparentShapePath.LineTo(baseShaperadius * 2, 0);
                        transparentLine = new SKPath();
                        transparentLine.AddPath(transparentShapePath, margine + (baseShapWidht) * i, margine, SKPathAddMode.Append);


                        transparentShapePath = new SKPath();

                        int amount = (baseShaperadius * 2) / tielSquareSize;
                        for (int x = 0; x < amount; x++)
                        {
                            for (int y = 0; y < amount; y++)
                            {
                                // With 6 squares per side, (x + 5y) % 2 has the same parity as (x
                                // + y), which gives a regular checkerboard: (0,0) filled, (1,0)
                                // empty, (0,1) empty, (1,1) filled.
                                if ((x + y * (amount - 1)) % 2 == 0)
                                {
                                    int posX = tielSquareSize * x;
                                    int posY = tielSquareSize * y;
                                    SKRect HR = new SKRect(posX, posY, posX + tielSquareSize, posY + tielSquareSize);
                                    transparentShapePath.AddRect(HR, SKPathDirection.Clockwise);
                                }
                            }
                        }

                        transparentDecoration = new SKPath();
                        transparentDecoration.AddPath(transparentShapePath, margine + (baseShapWidht) * i, margine, SKPathAddMode.Append);






                    }

                    if (i == colorShape.Length - 1)
                    {
                        //custom color
                        SKPath CC = new SKPath();
                        int size = 10;
                        // Two 20-unit strokes crossing at the swatch centre (30,30 before the
                        // offset) form the plus sign on the custom swatch.
                        CC.MoveTo(baseShaperadius + size, baseShaperadius);
                        CC.LineTo(baseShaperadius - size, baseShaperadius);

                        CC.MoveTo(baseShaperadius, baseShaperadius + size);
                        CC.LineTo(baseShaperadius, baseShaperadius - size);

                        customColorDecoration = new SKPath();
                        customColorDecoration.AddPath(CC, margine + (baseShapWidht) * i, margine, SKPathAddMode.Append);
                    }
                }


            }

            skcolorList = new SKColor[colorList.Length];
            for (int i = 0; i < colorList.Length; i++)
            {
                skcolorList[i] = new SKColor(colorList[i].ToUInt32());
            }

            // With 5 list colours plus the two control swatches, this gives a canvas of 7 * 76 =
            // 532 by 76. The Viewbox then scales it to fit.
            colorDraw.Width = baseShapWidht * colorShape.Length;
            colorDraw.Height = baseShaperadius * 2 + margine * 2;
            colorDraw.RenderToCanvas = PaintColor;

        }



        private void AddList(string titleName, Color[] colorList)
        {

            //create list header
            horizontalTitlePanel = new StackPanel();
            // A transparent background rather than none makes the whole title row hit-testable,
            // not just the text, so presses anywhere on it reach the handler below.
            horizontalTitlePanel.Background = Brushes.Transparent;
            horizontalTitlePanel.Orientation = Avalonia.Layout.Orientation.Horizontal;
            Grid.SetRow(horizontalTitlePanel, 0);
            Grid.SetColumn(horizontalTitlePanel, 0);

            titleTextBlock = new TextBlock();
            titleTextBlock.Text = titleName;
            titleTextBlock.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;

            // Only marks the list as containing the point; selection state is not changed here.
            horizontalTitlePanel.PointerPressed += (object s, PointerPressedEventArgs e) =>
            {
                ContainsPoint = true;


            };


            DrawingImage DI = new DrawingImage
            {
                Drawing = new GeometryDrawing
                {
                    Brush = new SolidColorBrush(Colors.Transparent, 1),
                    Geometry = StreamGeometry.Parse(selectedGlyphicon)
                }
            };

            // The markers scale the glyph down to 8 by 8 units, and the same transparent
            // DrawingImage starts in both until IsSelected is set.
            float selectedIconSize = 8f;
            selectedLeft = new Image();
            selectedLeft.Source = DI;
            selectedLeft.Width = selectedIconSize;
            selectedLeft.Height = selectedIconSize;
            selectedLeft.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            selectedLeft.IsVisible = true;
            selectedLeft.Margin = new Thickness(0, 0, 5, 0);

            selectedRight = new Image();
            selectedRight.Source = DI;
            selectedRight.Width = selectedIconSize;
            selectedRight.Height = selectedIconSize;
            selectedRight.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            selectedRight.IsVisible = true;
            selectedRight.Margin = new Thickness(5, 0);

            horizontalTitlePanel.Children.Add(selectedLeft);
            horizontalTitlePanel.Children.Add(titleTextBlock);
            horizontalTitlePanel.Children.Add(selectedRight);

            //create list main section
            mainPanel = new Grid();
            // Row 0 sizes to the title and row 1 takes the remaining height for the swatches in
            // the default stacked layout.
            mainPanel.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Auto));
            mainPanel.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));
            mainPanel.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));

            mainPanel.Background = Brushes.Transparent;


            mainPanel.Children.Add(horizontalTitlePanel);


            // Created before SetColorPalet so that colorDraw exists by the time it is placed into
            // the Viewbox two lines below.
            colorPaletViewbox = new Viewbox { MaxHeight = this.MaximumColorPalettePanelSize, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
            mainPanel.Children.Add(colorPaletViewbox);

            SetColorPalet(colorList);
            colorPaletViewbox.Child = colorDraw;
            Grid.SetRow(colorPaletViewbox, 1);
        }


        /// <summary>
        /// Horizontal mode puts the title in a fixed-width first column and the right-aligned
        /// swatches beside it in row 0. Passing the same width to several lists lines up their
        /// swatch strips. The other mode returns to one column with the swatches under the title.
        /// </summary>
        public void AligeTitle(bool isTitleHorizontal, double width)
        {
            if (isTitleHorizontal)
            {
                mainPanel.ColumnDefinitions.Clear();
                mainPanel.ColumnDefinitions.Add(new ColumnDefinition(width, GridUnitType.Pixel));
                mainPanel.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
                colorPaletViewbox.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
                Grid.SetRow(colorPaletViewbox, 0);
                Grid.SetColumn(colorPaletViewbox, 1);
            }
            else
            {
                mainPanel.ColumnDefinitions.Clear();
                mainPanel.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
                colorPaletViewbox.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
                Grid.SetRow(colorPaletViewbox, 1);
                Grid.SetColumn(colorPaletViewbox, 0);
            }
        }



        private void PaintColor(SKCanvas canvas)
        {
            // Paints are rebuilt on each repaint, so changes to ColorRing or ColorRingSize take
            // effect on the next draw.
            SKPaint strokePaint = new SKPaint
            {
                StrokeWidth = ColorRingSize,
                Style = SKPaintStyle.Stroke,
                Color = ColorRing,
                IsAntialias = true
            };

            SKPaint fillPaint = new SKPaint
            {
                Style = SKPaintStyle.Fill,
                IsAntialias = true
            };

            for (int i = 0; i < skcolorList.Length; i++)
            {
                fillPaint.Color = skcolorList[i];
                strokePaint.Color = GetRingColor(i);
                // The ring is stroked before the fill. The fill covers the inner half of the
                // centred stroke, so with a ring size of 10 only 5 units show outside each swatch.
                canvas.DrawPath(colorShape[i], strokePaint);
                canvas.DrawPath(colorShape[i], fillPaint);
            }

            if (hasControlColors)
            {
                fillPaint.Color = SKColors.White;


                //transparent
                canvas.Save();
                strokePaint.Color = GetRingColor(skcolorList.Length);
                canvas.DrawPath(colorShape[skcolorList.Length], strokePaint);
                canvas.DrawPath(colorShape[skcolorList.Length], fillPaint);
                canvas.ClipPath(colorShape[skcolorList.Length], SKClipOperation.Intersect);
                canvas.DrawPath(transparentDecoration, transparentSecondColorTielSquare);
                canvas.DrawPath(transparentLine, transparentStrikeLine);
                canvas.Restore();


                SKPaint customPaint = new SKPaint
                {
                    StrokeWidth = 3,
                    Style = SKPaintStyle.Stroke,
                    Color = SKColors.Gray,
                };

                // The custom swatch shows CustomColor with its own alpha and a gray plus sign
                // drawn on top.
                fillPaint.Color = new SKColor(CustomColor.ToUInt32());
                strokePaint.Color = GetRingColor(skcolorList.Length + 1);
                canvas.DrawPath(colorShape[skcolorList.Length + 1], strokePaint);
                canvas.DrawPath(colorShape[skcolorList.Length + 1], fillPaint);
                canvas.DrawPath(customColorDecoration, customPaint);
            }




        }



        /// <summary>
        /// Priority order: selected and hovered, then selected, then hovered, then the plain ring.
        /// Index -1 never matches a real swatch.
        /// </summary>
        private SKColor GetRingColor(int index)
        {
            if (index == selectedColorIndex && index == highlightIndex)
            {
                return SelectedHighlightColorRing;
            }
            if (index == selectedColorIndex)
            {
                return SelectedColorRing;
            }
            if (index == highlightIndex)
            {
                return HighlightColor;
            }
            return ColorRing;
        }

    }




    /// <summary>
    /// Saturation runs along x and value along y; the hue stays whatever HsvColor was given, red by
    /// default.
    /// </summary>
    class ColorPickerSpectrum : UserControl
    {
        public event EventHandler<EventArgs> ColorChange;

        public ColorPickerSpectrum()
        {
            HsvColor = new HsvColor(Colors.Red);
            Focusable = false;
            this.PointerMoved += ColorPickerSpectrum_PointerMoved;
            // Only a left-button press starts a drag. Moves are ignored until then, and any
            // release ends the drag.
            PointerPressed += ColorPickerSpectrum_PointerPressed;
            PointerReleased += ColorPickerSpectrum_PointerReleased;

        }

        private void ColorPickerSpectrum_PointerReleased(object sender, PointerReleasedEventArgs e)
        {
            isPointerPressed = false;
        }

        bool isPointerPressed;
        private void ColorPickerSpectrum_PointerPressed(object sender, PointerPressedEventArgs e)
        {

            PointerPoint currentPoint = e.GetCurrentPoint(this);
            if (currentPoint.Properties.IsLeftButtonPressed)
            {
                isPointerPressed = true;
                setColorToPosition((float)currentPoint.Position.X, (float)currentPoint.Position.Y);
            }
        }

        private void ColorPickerSpectrum_PointerMoved(object sender, PointerEventArgs e)
        {
            if (isPointerPressed)
            {
                PointerPoint currentPoint = e.GetCurrentPoint(this);
                setColorToPosition((float)currentPoint.Position.X, (float)currentPoint.Position.Y);
            }
        }



        private int Margine = 15;

        /// <summary>
        /// Uses the size cached by the last Render, so a press before the first render works
        /// against a zero size. Worked example at 230 by 130: the content area is 200 by 100, and a
        /// click at (115, 40) becomes (100, 25), giving S = 0.5 and V = 0.75.
        /// </summary>
        void setColorToPosition(float x, float y)
        {
            SKRect ContentArea = new SKRect(Margine, Margine, localWidth - Margine, localHeight - Margine);

            //border checking
            if (x < Margine)
            {
                // Clamping keeps S and V within 0 to 1 when dragging outside the square.
                x = Margine;
            }
            if (y < Margine)
            {
                y = Margine;
            }
            if (x > localWidth - Margine)
            {
                x = localWidth - Margine;
            }
            if (y > localHeight - Margine)
            {
                y = localHeight - Margine;
            }

            // contentarea xywh are margine + this localwidth height  width height 
            x -= Margine;
            y -= Margine;
            float S = x / ContentArea.Width;
            float V = 1f - y / ContentArea.Height;

            // Keeps the current hue and sets alpha to 1. Assigning the property already
            // invalidates, so the next call repeats that request.
            HsvColor = new HsvColor(1, HsvColor.H, S, V);
            InvalidateVisual();
            ColorChange?.Invoke(this, null);

        }

        public int ColorPickerCornerRadius { get; set; } = 10;
        HsvColor hsvColor;

        public HsvColor HsvColor
        {
            get
            {
                return hsvColor;
            }
            set
            {
                hsvColor = value;
                InvalidateVisual();
            }
        }


        float localWidth;
        float localHeight;
        /// <summary>
        /// Caches the bounds for pointer mapping before drawing, so the mapping always follows the
        /// size of the last frame drawn.
        /// </summary>
        public override void Render(DrawingContext context)
        {
            localWidth = (float)Bounds.Width;
            localHeight = (float)Bounds.Height;
            context.Custom(new CustomDrawOp(new Rect(0, 0, Bounds.Width, Bounds.Height), RenderToCanvas));
        }

        public void RenderToCanvas(SKCanvas canvas)
        {
            DrawBackground(canvas);
            DrawCursor(canvas);
        }

        private void DrawBackground(SKCanvas canvas)
        {
            SKRect ContentArea = new SKRect(Margine, Margine, localWidth - Margine, localHeight - Margine);
            SKRoundRect rr = new SKRoundRect(ContentArea, ColorPickerCornerRadius);

            //de drager heeft zelf geen kleur, dat is het oorspronkelijke swatch hsv computen
            //aan de hand v de S en V wordn de huidige kleu bepaalde
            Color C = (new HslColor(1, HsvColor.H, 1, 0.5)).ToRgb();

            SKPaint backgroundPaint = new SKPaint();
            backgroundPaint.Style = SKPaintStyle.Fill;
            backgroundPaint.Shader = SKShader.CreateLinearGradient(new SKPoint(ContentArea.Left, ContentArea.Top),
                                                                     new SKPoint(ContentArea.Right, ContentArea.Top),
                new SKColor[] { SKColors.White, new SKColor(C.ToUInt32()) },
                    new float[] { 0, 1f },
                    SKShaderTileMode.Repeat);
            canvas.DrawRoundRect(rr, backgroundPaint);

            SKPaint blackAndtransparent = new SKPaint();
            blackAndtransparent.Style = SKPaintStyle.Fill;
            // The second layer goes from opaque black at the bottom to clear at the top, darkening
            // the white-to-hue layer. Top-left is white, top-right the pure hue and the bottom
            // edge black.
            blackAndtransparent.Shader = SKShader.CreateLinearGradient(new SKPoint(ContentArea.Left, ContentArea.Bottom),
                                                                     new SKPoint(ContentArea.Left, ContentArea.Top),
                                                                    new SKColor[] { SKColors.Black, SKColors.Black.WithAlpha(0) },
                                                                     new float[] { 0f, 1f },
                                                                     SKShaderTileMode.Repeat);
            canvas.DrawRoundRect(rr, blackAndtransparent);

        }

        private void DrawCursor(SKCanvas canvas)
        {
            SKRect ContentArea = new SKRect(Margine, Margine, localWidth - Margine, localHeight - Margine);
            // This is the inverse of setColorToPosition. In the 230 by 130 example, S 0.5 and V
            // 0.75 give a cursor at (115, 40), where the click was.
            float x = (float)HsvColor.S * ContentArea.Width + Margine;
            float y = ((1f - (float)HsvColor.V) * ContentArea.Height) + Margine;
            float radius = 10;
            SKPaint fillpaint = new SKPaint();
            fillpaint.Style = SKPaintStyle.Fill;
            // The cursor fill ignores the colour's alpha so it always stays visible.
            fillpaint.Color = new SKColor(HsvColor.ToRgb().ToUInt32()).WithAlpha(255);
            canvas.DrawCircle(x, y, radius, fillpaint);


            SKPaint borderPaint = new SKPaint
            {
                StrokeWidth = 2,
                Style = SKPaintStyle.Stroke,
                Color = SKColors.Black,
                IsAntialias = true
            };

            // A 2-unit black ring with a 1.5-unit white ring drawn over it leaves a dark edge on
            // both sides, so the cursor shows on light and dark areas.
            canvas.DrawCircle(x, y, radius, borderPaint);

            borderPaint.StrokeWidth = 1.5f;
            borderPaint.Color = SKColors.White;


            canvas.DrawCircle(x, y, radius, borderPaint);
        }

    }



}
