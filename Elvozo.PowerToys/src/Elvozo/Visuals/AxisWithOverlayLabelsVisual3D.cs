using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;

namespace Elvozo.Visuals;

/// <summary>
/// AxisWithOverlayLabelsVisual3D extends BaseAxisWithLabelsVisual3D by also rendering tick lines and TextBlock 2D overlay elements into a provided 2D overlay WPF Canvas.
/// This also means that the axis title, value tick lines and value labels are not rendered as a 3D object in the 3D scene, but so these elements are clearly visible in 2D.
/// </summary>
public class AxisWithOverlayLabelsVisual3D : BaseAxisWithLabelsVisual3D
{
    /// <summary>
    /// OverlayCanvas Dependency Property
    /// </summary>
    public static readonly DependencyProperty OverlayCanvasProperty =
        DependencyProperty.Register(nameof(OverlayCanvas), typeof(Canvas), typeof(AxisWithOverlayLabelsVisual3D), new PropertyMetadata(null, BaseVisual3D.OnPropertyChanged));

    /// <summary>
    /// Gets or sets the <see cref="Canvas"/> on which the axis labels and title (and tick lines if IsRenderingTickLinesOnOverlay is true)
    /// should be rendered in 2D.
    /// </summary>
    public Canvas? OverlayCanvas
    {
        get => (Canvas?)GetValue(OverlayCanvasProperty);
        set => SetValue(OverlayCanvasProperty, value);
    }

    /// <summary>
    /// IsRenderingTickLinesOnOverlay Dependency Property
    /// </summary>
    public static readonly DependencyProperty IsRenderingTickLinesOnOverlayProperty =
        DependencyProperty.Register(nameof(IsRenderingTickLinesOnOverlay), typeof(bool), typeof(AxisWithOverlayLabelsVisual3D), new PropertyMetadata(false, OnIsRenderingTickLinesOnOverlayPropertyChanged));

    /// <summary>
    /// Gets or sets a value that indicates whether to render tick lines on the overlay Canvas or in 3D scene.
    /// </summary>
    public bool IsRenderingTickLinesOnOverlay
    {
        get => (bool)GetValue(IsRenderingTickLinesOnOverlayProperty);
        set => SetValue(IsRenderingTickLinesOnOverlayProperty, value);
    }

    /// <summary>
    /// Called when IsRenderingTickLinesOnOverlay is changed.
    /// </summary>
    /// <param name="obj">DependencyObject</param>
    /// <param name="args">DependencyPropertyChangedEventArgs</param>
    protected static void OnIsRenderingTickLinesOnOverlayPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        var axisWithOverlayLabelsVisual3D = (AxisWithOverlayLabelsVisual3D)obj;
        axisWithOverlayLabelsVisual3D.OnTicksPositionsChanged();

        // Update
        axisWithOverlayLabelsVisual3D.SetOverlayCanvasInVisibility();
    }
    
    /// <summary>
    /// Gets or sets a value that indicates whether to adjust the label position (to overlap tick line at 50% or almost 90 degrees) for the first label.
    /// </summary>
    public bool AdjustFirstLabelPosition
    {
        get => (bool)GetValue(AdjustFirstLabelPositionProperty);
        set => SetValue(AdjustFirstLabelPositionProperty, value);
    }

    /// <summary>
    /// Gets or sets a value that indicates whether to adjust the label position (to overlap tick line at 50% or almost 90 degrees) for the last label.
    /// </summary>
    public bool AdjustLastLabelPosition
    {
        get => (bool)GetValue(AdjustLastLabelPositionProperty);
        set => SetValue(AdjustLastLabelPositionProperty, value);
    }

    /// <summary>
    /// AdjustFirstLabelPosition Dependency Property
    /// </summary>
    public static readonly DependencyProperty AdjustFirstLabelPositionProperty = DependencyProperty.Register("AdjustFirstLabelPosition", typeof(bool), typeof(AxisWithOverlayLabelsVisual3D),
                                                                                                             new PropertyMetadata(false, OnTicksSettingsChanged));

    /// <summary>
    /// AdjustLastLabelPosition Dependency Property
    /// </summary>
    public static readonly DependencyProperty AdjustLastLabelPositionProperty = DependencyProperty.Register("AdjustLastLabelPosition", typeof(bool), typeof(AxisWithOverlayLabelsVisual3D),
                                                                                                            new PropertyMetadata(false, OnTicksSettingsChanged));

    static AxisWithOverlayLabelsVisual3D()
    {
        // Different default values for 2D overlay rendering
        AxisTitlePaddingProperty.AddOwner(typeof(AxisWithOverlayLabelsVisual3D), new FrameworkPropertyMetadata(10.0));
        ValueLabelsFontSizeProperty.AddOwner(typeof(AxisWithOverlayLabelsVisual3D), new FrameworkPropertyMetadata(12.0));
        AxisTitleFontSizeSizeProperty.AddOwner(typeof(AxisWithOverlayLabelsVisual3D), new FrameworkPropertyMetadata(14.0));
    }

    /// <summary>
    /// List of Lines (if IsRenderingTickLinesOnOverlay is enabled)
    /// </summary>
    protected List<Line>? majorTickOverlayLines;

    /// <summary>
    /// List of Lines (if IsRenderingTickLinesOnOverlay is enabled)
    /// </summary>
    protected List<Line>? minorTickOverlayLines;

    /// <summary>
    /// List of TextBlock elements used to render <see cref="BaseAxisWithLabelsVisual3D.ValueLabels"/>
    /// </summary>
    protected List<TextBlock>? allDataTextBlocks;

    /// <summary>
    /// TextBlock element used to render <see cref="BaseAxisWithLabelsVisual3D.AxisTitle"/>
    /// </summary>
    protected TextBlock? titleTextBlock;

    private Point3D axisStartValuesCenterPoint;
    private Point3D axisEndValuesCenterPoint;
    private bool isOverlayElementsCreated;

    /// <summary>
    /// The amount of X direction adjustment of the first and last label.
    /// Default value is 0.25 (so the label will be moved in the X direction by 25% of the label width).
    /// </summary>
    public double LabelXAdjustmentFactor = 0.25;

    /// <summary>
    /// The amount of Y direction adjustment of the first and last label.
    /// Default value is 0.5 (so the label will be moved in the Y direction by 50% of the label height). 
    /// </summary>
    public double LabelYAdjustmentFactor = 0.5;

    /// <summary>
    /// Initializes a new instance of the <see cref="AxisWithOverlayLabelsVisual3D"/> class.
    /// </summary>
    public AxisWithOverlayLabelsVisual3D()
        : this(null)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AxisWithOverlayLabelsVisual3D"/> class with the specified name.
    /// </summary>
    /// <param name="name">The name of the axis.</param>
    public AxisWithOverlayLabelsVisual3D(string? name) : base(name)
    {
        allDataTextBlocks = new List<TextBlock>();

        titleTextBlock = new TextBlock()
                        {
                            FontSize     = AxisTitleFontSize,
                            FontWeight   = AxisTitleFontWeight,
                            Foreground   = ValueLabelsBrush,
                            FontFamily   = FontFamily
                        };

        SetOverlayCanvasInVisibility();
    }

    /// <summary>
    /// When overridden in derived class, this method is called every time when Camera is changed
    /// </summary>
    protected override void OnCameraChanged()
    {
        Update(); // will call the OnUpdate()
        base.OnCameraChanged();
    }

    /// <summary>
    /// When overridden in derived class, this method is called every time when UpVector is changed
    /// </summary>
    protected override void OnViewport3DSizeChanged()
    {
        Update();
        base.OnViewport3DSizeChanged();
    }

    /// <summary>
    /// Called when a Camera property is changed or when additional update in derived class is required
    /// </summary>
    protected override void OnUpdate()
    {
        var camera = Camera;

        if (!IsActuallyVisible || camera == null || !camera.IsValid())
        {
            ClearOverlayElements();
            return;
        }

        if (!isOverlayElementsCreated)
            OnTicksPositionsChanged();

        UpdateLabelTextBlocksPosition(camera);

        // Set position of title textBlock
        var titleTextBlockPosition = GetTitleTextBlockPosition(camera);
        Canvas.SetLeft(titleTextBlock, titleTextBlockPosition.X);
        Canvas.SetTop(titleTextBlock, titleTextBlockPosition.Y);

        // Add titleTextBlock to OverlayCanvas
        // NOTE:
        //       We do not call ClearOverlayElements because OnUpdate is called every time we update it
        //       This means that we would keep removing and adding the same labels and lines
        var overlayCanvas = OverlayCanvas;
        if (overlayCanvas != null && !overlayCanvas.Children.Contains(titleTextBlock))
            overlayCanvas.Children.Add(titleTextBlock);
    }


    /// <summary>
    /// This method unregisters all UIElements from the <see cref="OverlayCanvas"/> that were added to render tick lines, label texts and title.
    /// </summary>
    public void ClearOverlayElements()
    {
        var overlayCanvas = OverlayCanvas;

        if (overlayCanvas == null)
            return;

        if (titleTextBlock != null)
            overlayCanvas.Children.Remove(titleTextBlock);

        foreach (var textBlock1 in this.allDataTextBlocks)
            overlayCanvas.Children.Remove(textBlock1);

        RemoveTickOverlayLinesFromCanvas();

        // We also need to clear the lines that were again registered as overlay
        // will be recreated with OnTicksPositionsChanged
        isOverlayElementsCreated = false;
    }

    /// <summary>
    /// Called when IsVisible dependency property is changed.
    /// </summary>
    /// <param name="newIsActuallyVisible">New IsActuallyVisible value</param>
    protected override void OnIsVisibleChanged(bool newIsActuallyVisible)
    {
        if (!newIsActuallyVisible)
            ClearOverlayElements();

        base.OnIsVisibleChanged(newIsActuallyVisible);
    }

    /// <summary>
    /// UpdateLabelTextBlocksPosition is called every time the overlayCanvas needs to be (re)updated.
    /// </summary>
    /// <param name="camera"></param>
    protected virtual void UpdateLabelTextBlocksPosition(Elvozo.Cameras.BaseCamera camera)
    {
        if (camera == null || !camera.IsValid())
            return;

        var projectedAxisStartValueCenterPointOrigin = camera.Point3DTo2D(axisStartValuesCenterPoint);
        if (double.IsNaN(projectedAxisStartValueCenterPointOrigin.X))
            return;

        var projectedAxisStartValueCenterPointArrived = camera.Point3DTo2D(axisEndValuesCenterPoint);
        var axisValueCenterPointVector = projectedAxisStartValueCenterPointArrived - projectedAxisStartValueCenterPointOrigin;
        axisValueCenterPointVector.Normalize();

        bool        renderRight             = axisValueCenterPointVector.X > 0.0;
        double      majorTickLength         = this.MajorTicksLength,
                    minorTickLength         = this.MinorTicksLength;
        bool        isOnOverlay             = this.IsRenderingTickLinesOnOverlay;
        double      labelsPadding           = this.ValueLabelsPadding;

        // Move minor tick positions (that are already 3D rendered)
        if (minorTickOverlayLines != null)
        {
            for (int j = 0; j < minorTickOverlayLines.Count; j++)
            {
                Line line = minorTickOverlayLines[j];
                if (line != null)
                {
                    Point3D minorTickPosition        = minorTickPositions[j];
                    Point projectedMinorTickPosition = camera.Point3DTo2D(minorTickPosition);

                    if (double.IsNaN(projectedMinorTickPosition.X) || double.IsNaN(projectedMinorTickPosition.Y))
                    {
                        line.Visibility = Visibility.Hidden;
                        continue;
                    }

                    double lineTailXValue;
                    if (renderRight)
                    {
                        lineTailXValue = projectedMinorTickPosition.X + minorTickLength;
                    }
                    else
                    {
                        lineTailXValue = projectedMinorTickPosition.X - minorTickLength;
                    }

                    line.X1 = projectedMinorTickPosition.X;
                    line.X2 = lineTailXValue;
                    line.Y1 = projectedMinorTickPosition.Y;
                    line.Y2 = projectedMinorTickPosition.Y;
                }
            }
        }

        if (majorTickPositions.Count == 0)
            return;

        // Get the projected direction of the axis values
        // (used to adjust the positions of the first and last labels)
        Point        axisValueCenterProjectedOrigin;
        Point3D      axisValueCenter;
        Point3D      axisValueEnd;
        Vector       projectingVector;
        if (isOnOverlay)
        {
            axisValueCenter = majorTickPositions[0];
            axisValueEnd    = majorTickPositions[majorTickPositions.Count - 1];
        }
        else
        {
            axisValueCenter = valueLabelPositions[0];
            axisValueEnd    = valueLabelPositions[majorTickPositions.Count - 1];
        }
        axisValueCenterProjectedOrigin = camera.Point3DTo2D(axisValueCenter);
        projectingVector = camera.Point3DTo2D(axisValueEnd) - axisValueCenterProjectedOrigin;
        projectingVector.Normalize();

        // Additional adjustment for the first and last labels
        var adjustFirstLabel = AdjustFirstLabelPosition;
        var adjustLastLabel  = AdjustLastLabelPosition;

        var firstLabelIndex = Int32.MaxValue;
        var lastLabelIndex  = Int32.MinValue;

        if (adjustFirstLabel || adjustLastLabel)
        {
            for (int i = 0; i < valueLabelPositions.Count; i++)
            {
                if (allDataTextBlocks.Count > i && allDataTextBlocks[i] != null)
                {
                    if (i < firstLabelIndex)
                        firstLabelIndex = i;

                    if (i > lastLabelIndex)
                        lastLabelIndex = i;
                }
            }
        }
        
        for (int i = 0; i < valueLabelPositions.Count; i++)
        {
            var majorTickLine = (majorTickOverlayLines != null && majorTickOverlayLines.Count > i) ? majorTickOverlayLines[i] : null;
            var labelTextBlock = allDataTextBlocks.Count > i ? allDataTextBlocks[i] : null;


            if (majorTickLine != null || labelTextBlock != null)
            {
                Point3D majorTickPosition;
                if (isOnOverlay)
                {
                    majorTickPosition = majorTickPositions[i];
                }
                else
                {
                    majorTickPosition = valueLabelPositions[i];
                }

                Point projectedMajorTickPosition = camera.Point3DTo2D(majorTickPosition);

                if (double.IsNaN(projectedMajorTickPosition.X) || double.IsNaN(projectedMajorTickPosition.Y))
                {
                    if (labelTextBlock != null)
                        labelTextBlock.Visibility = Visibility.Hidden;

                    if (majorTickLine != null)
                        majorTickLine.Visibility = Visibility.Hidden;

                    continue;
                }

                double textBlockXValue = projectedMajorTickPosition.X;
                if (isOnOverlay)
                {
                    if (renderRight)
                    {
                        textBlockXValue += majorTickLength;
                    }
                    else
                    {
                        textBlockXValue -= majorTickLength;
                    }

                    if (majorTickLine != null)
                    {
                        majorTickLine.X1 = textBlockXValue;
                        majorTickLine.X2 = projectedMajorTickPosition.X;
                        majorTickLine.Y1 = projectedMajorTickPosition.Y;
                        majorTickLine.Y2 = projectedMajorTickPosition.Y;
                    }
                }

                if (labelTextBlock != null)
                {
                    double labelStartXValue;
                    if (renderRight)
                    {
                        labelStartXValue = textBlockXValue;
                        if (isOnOverlay)
                            labelStartXValue += labelsPadding;
                    }
                    else
                    {
                        labelStartXValue = textBlockXValue - labelTextBlock.DesiredSize.Width;
                        if (isOnOverlay)
                            labelStartXValue -= labelsPadding;
                    }

                    double labelStartYValue = projectedMajorTickPosition.Y - labelTextBlock.DesiredSize.Height * 0.5;
                    if (adjustFirstLabel && i == firstLabelIndex)
                    {
                        labelStartXValue += projectingVector.X * ValueLabelsFontSize * LabelXAdjustmentFactor;
                        labelStartYValue += projectingVector.Y * ValueLabelsFontSize * LabelYAdjustmentFactor;
                    }
                    else if (adjustLastLabel && i == lastLabelIndex)
                    {
                        labelStartXValue -= projectingVector.X * ValueLabelsFontSize * LabelXAdjustmentFactor;
                        labelStartYValue -= projectingVector.Y * ValueLabelsFontSize * LabelYAdjustmentFactor;
                    }

                    Canvas.SetLeft(labelTextBlock, labelStartXValue);
                    Canvas.SetTop(labelTextBlock, labelStartYValue);
                    labelTextBlock.Visibility = Visibility.Visible;
                }
            }
        }
    }

    /// <summary>
    /// GetTitleTextBlockPosition returns position and orientation for title textBlock to be rendered in 2D.
    /// </summary>
    /// <param name="camera">camera</param>
    /// <returns>Position (the return value default position is at bottom (at bottom-middle for horizontal axis; left-middle for vertical axis) of the TextBlock)</returns>
    protected virtual Point GetTitleTextBlockPosition(Elvozo.Cameras.BaseCamera camera)
    {
        if (camera == null || !camera.IsValid())
            return new Point(0, 0);
        
        if (!isOverlayElementsCreated)
            OnTicksPositionsChanged();

        var axisStartScreenPosition = camera.Point3DTo2D(AxisStartPosition);
        var axisEndScreenPosition   = camera.Point3DTo2D(AxisEndPosition);
        var axisVector             = axisEndScreenPosition - axisStartScreenPosition;
        axisVector.Normalize();

        var projectedAxisStartValueCenterPointOrigin  = camera.Point3DTo2D(axisStartValuesCenterPoint);
        var projectedAxisStartValueCenterPointArrived = camera.Point3DTo2D(axisEndValuesCenterPoint);

        var arrivedMinusOriginVector = projectedAxisStartValueCenterPointArrived - projectedAxisStartValueCenterPointOrigin;
        arrivedMinusOriginVector.Normalize();

        var renderRight = arrivedMinusOriginVector.X > 0.0;

        int maxLabelIndex = (int)(allDataTextBlocks.Count * 0.66 + 0.5);
        TextBlock textBlock = null;
        for (; textBlock == null && maxLabelIndex < allDataTextBlocks.Count; maxLabelIndex++)
            textBlock = allDataTextBlocks[maxLabelIndex];

        double maxLabelTextBlockWidth;
        double maxLabelTextBlockHeight;
        if (textBlock != null)
        {
            maxLabelTextBlockWidth = textBlock.DesiredSize.Width;
            maxLabelTextBlockHeight = textBlock.DesiredSize.Height;
        }
        else
        {
            maxLabelTextBlockWidth = 30;
            maxLabelTextBlockHeight = 20;
        }

        double titleTextBlockX = projectedAxisStartValueCenterPointArrived.X + arrivedMinusOriginVector.X * AxisTitlePadding + maxLabelTextBlockWidth * arrivedMinusOriginVector.X * Math.Abs(axisVector.Y) + maxLabelTextBlockHeight * arrivedMinusOriginVector.X * Math.Abs(axisVector.X);
        double textBlockHalfWidth = Math.Abs(axisVector.X) * titleTextBlock.DesiredSize.Width * 0.5;
        if (renderRight)
            titleTextBlockX -= textBlockHalfWidth;
        else
            titleTextBlockX -= titleTextBlock.DesiredSize.Width - textBlockHalfWidth;

        double titleTextBlockY = projectedAxisStartValueCenterPointArrived.Y - titleTextBlock.DesiredSize.Height * 0.5 * Math.Abs(axisVector.Y) + arrivedMinusOriginVector.Y * AxisTitlePadding + maxLabelTextBlockWidth * arrivedMinusOriginVector.Y * Math.Abs(axisVector.Y) + maxLabelTextBlockHeight * arrivedMinusOriginVector.Y * Math.Abs(axisVector.X);

        return new Point(titleTextBlockX, titleTextBlockY);
    }

    /// <summary>
    /// This method is called every time when major tick positions (this is a super set that can include minor tick positions) are changed.
    /// This method called by PositionsChanged or when camera or viewport size changes (in Update()).
    /// </summary>
    protected override void OnTicksPositionsChanged()
    {
        var overlayCanvas = OverlayCanvas;
        var camera = Camera;

        if (isInitializing || overlayCanvas == null || !IsActuallyVisible || camera == null || !camera.IsValid())
            return;

        var renderOnOverlayCanvas = IsRenderingTickLinesOnOverlay;

        Brush      lineTicksBrush;
        double     ticksThickness;
        if (renderOnOverlayCanvas)
        {
            lineTicksBrush = new SolidColorBrush(TicksLineColor);
            ticksThickness = TicksLineThickness;

            if (majorTickOverlayLines == null)
            {
                majorTickOverlayLines = new List<Line>(majorTickValues.Count);
                minorTickOverlayLines = new List<Line>(minorTickPositions.Count);
            }
            else
            {
                // We need to clear the lines before we assign new ones
                for (int j = 0; j < majorTickOverlayLines.Count; j++)
                    overlayCanvas.Children.Remove(majorTickOverlayLines[j]);

                for (int k = 0; k < minorTickOverlayLines.Count; k++)
                    overlayCanvas.Children.Remove(minorTickOverlayLines[k]);

                majorTickOverlayLines.Clear();
                minorTickOverlayLines.Clear();
            }
        }
        else
        {
            lineTicksBrush = Brushes.Black;
            ticksThickness = 1;
        }

        if (allDataTextBlocks == null)
        {
            allDataTextBlocks = new List<TextBlock>();
        }
        else
        {
            for (int i = 0; i < allDataTextBlocks.Count; i++)
                overlayCanvas.Children.Remove(allDataTextBlocks[i]);

            allDataTextBlocks.Clear();
        }

        var axisStart = AxisStartPosition;
        var axisEnd  = AxisEndPosition;

        var axisDirection = axisEnd - axisStart;
        axisDirection.Normalize();

        var rightDirection = this.RightDirectionVector3D;
        rightDirection.Normalize();

        if (!IsRenderingOnRightSideOfAxis)
            rightDirection *= -1;

        var axisValueRange = GetValuesRange();
        var minValue       = this.MinimumValue;
        var maxValue       = this.MaximumValue;

        if (maxValue < minValue) // Just a protection
            minValue = maxValue;


        if (renderOnOverlayCanvas)
        {
            // First render minor ticks as lines
            for (int i = 0; i < minorTickPositions.Count; i++)
            {
                var overlayLine = new Line
                {
                    StrokeThickness = ticksThickness, 
                    Stroke          = lineTicksBrush
                };

                overlayCanvas.Children.Add(overlayLine);

                minorTickOverlayLines.Add(overlayLine);
            }
        }

        for (int i = 0; i < majorTickValues.Count; i++)
        {
            double relativeValue = (this.majorTickValues[i] - minValue) / axisValueRange;

            if (!(relativeValue < 0) && !(relativeValue > 1))
            {
                string labelString;
                if (valueLabels.Count > i)
                    labelString = valueLabels[i];
                else
                    labelString = null;

                if (string.IsNullOrEmpty(labelString))
                {
                    allDataTextBlocks.Add(null);
                }
                else
                {
                    var textBlock = new TextBlock()
                    {
                        FontSize   = this.ValueLabelsFontSize,
                        FontWeight = this.ValueLabelsFontWeight,
                        Foreground = this.ValueLabelsBrush,
                        FontFamily = this.FontFamily,
                        Text       = labelString
                    };

                    textBlock.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));

                    overlayCanvas.Children.Add(textBlock);

                    allDataTextBlocks.Add(textBlock);
                }

                if (renderOnOverlayCanvas)
                {
                    var overlayLine = new Line
                    {
                        StrokeThickness = ticksThickness,
                        Stroke          = lineTicksBrush
                    };

                    overlayCanvas.Children.Add(overlayLine);

                    majorTickOverlayLines.Add(overlayLine);
                }
            }
            else
            {
                // Keep the same indexes as valueLabelPositions and majorTickPositions
                allDataTextBlocks.Add(null);

                if (renderOnOverlayCanvas)
                    majorTickOverlayLines.Add(null);
            }
        }

        axisStartValuesCenterPoint = new Point3D((axisStart.X + axisEnd.X) * 0.5,
                                                 (axisStart.Y + axisEnd.Y) * 0.5,
                                                 (axisStart.Z + axisEnd.Z) * 0.5);

        axisEndValuesCenterPoint = axisStartValuesCenterPoint + (rightDirection * (MajorTicksLength + ValueLabelsPadding));

        isOverlayElementsCreated = true;

        // Update / refresh update (in case this is called without camera or viewport size changes)
        Update(); // will call the OnUpdate()
    }


    void SetOverlayCanvasInVisibility()
    {
        if (TicksMultiLineVisual3D == null)
            return;

        TicksMultiLineVisual3D.IsVisible = !IsRenderingTickLinesOnOverlay;

        // Only remove lines if we are not rendering 3D
        if (!IsRenderingTickLinesOnOverlay)
            RemoveTickOverlayLinesFromCanvas();
    }


    void RemoveTickOverlayLinesFromCanvas()
    {
        var overlayCanvas = OverlayCanvas;
        if (overlayCanvas == null)
            return;

        if (majorTickOverlayLines != null)
        {
            // We need to clear the lines before we assign new ones
            for (int j = 0; j < majorTickOverlayLines.Count; j++)
                overlayCanvas.Children.Remove(majorTickOverlayLines[j]);

            majorTickOverlayLines.Clear();
        }

        if (minorTickOverlayLines != null)
        {
            // We need to clear the lines before we assign new ones
            for (int j = 0; j < minorTickOverlayLines.Count; j++)
                overlayCanvas.Children.Remove(minorTickOverlayLines[j]);

            minorTickOverlayLines.Clear();
        }
    }

    /// <summary>
    /// Clone creates a new AxisWithOverlayLabelsVisual3D and sets it properties to the same values as the source axis.
    /// </summary>
    /// <returns>new AxisWithOverlayLabelsVisual3D</returns>
    public AxisWithOverlayLabelsVisual3D Clone()
    {
        var newAxis = new AxisWithOverlayLabelsVisual3D();
        CloneInt(newAxis);
        newAxis.OverlayCanvas = this.OverlayCanvas;

        return newAxis;
    }

    /// <summary>
    /// Called when ValueLabelsXXX dependency property is changed
    /// </summary>
    /// <param name="args"></param>
    protected override void OnValueLabelsFontSettingsChanged(DependencyPropertyChangedEventArgs args)
    {
        foreach (var textBlock in allDataTextBlocks)
        {
            if (textBlock == null)
                continue;

            if (args.Property == ValueLabelsFontSizeProperty)
            {
                textBlock.FontSize = (double)args.NewValue;
            }
            else if (args.Property == ValueLabelsFontWeightProperty)
            {
                textBlock.FontWeight = (FontWeight)args.NewValue;
            }
            else if (args.Property == ValueLabelsBrushProperty)
            {
                textBlock.Foreground = (Brush)args.NewValue;
            }
            else if (args.Property == FontFamilyProperty)
            {
                textBlock.FontFamily = (FontFamily)args.NewValue;
            }
        }
    }

    /// <summary>
    /// Called when AxisTitle/AxisTitleBrush/AxisTitleSizeProperty/AxisTitleFontWeightProperty/AxisTitleFontSizeSize is changed
    /// </summary>
    /// <param name="args"></param>
    protected override void OnAxisTitleSettingsChanged(DependencyPropertyChangedEventArgs args)
    {
        if (args.Property == AxisTitleFontSizeSizeProperty)
        {
            titleTextBlock.FontSize = (double)args.NewValue;
        }
        else if (args.Property == AxisTitleFontWeightProperty)
        {
            titleTextBlock.FontWeight = (FontWeight)args.NewValue;
        }
        else if (args.Property == AxisTitleBrushProperty)
        {
            titleTextBlock.Foreground = (Brush)args.NewValue;
        }
        else if (args.Property == FontFamilyProperty)
        {
            titleTextBlock.FontFamily = (FontFamily)args.NewValue;
        }
        else if (args.Property == AxisTitleProperty)
        {
            titleTextBlock.Text = (string)args.NewValue;
        }

        titleTextBlock.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));

        Update(); // will call the OnUpdate()
    }
}
