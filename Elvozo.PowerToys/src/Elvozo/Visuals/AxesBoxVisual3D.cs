/*
 * Draws a labelled axes box around a rectangular volume: a bottom rectangle, partial or closed
 * wire edges, six labelled axes (two per axis type) and grid-like connection lines at the major
 * ticks. It moves the axes as the camera changes, so they sit on the sides of the box that face or
 * flank the viewer. The box is held as four bottom corners and four matching top corners computed
 * from CenterPosition and Size, plus four bottom edges (AxisEdge) that record which corners they
 * join and whether they run along X or Z. On every camera or viewport-size change, Update runs
 * UpdateAxesVisibility and then updates each axis; UpdateAxesVisibility picks edges by
 * AxisShowingStrategy, moves the axis end points, chooses label sides and rebuilds the wire and
 * connection lines. Is3DTextShown swaps all six axes between 3D-label and overlay-label
 * implementations.
 */
using Elvozo.Visuals;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Elvozo.Cameras;
using Elvozo.Common.Cameras;
using Elvozo.Utilities;

namespace Elvozo.Visuals;

/// <summary>
/// The shared corner, screen-position and edge arrays are created once in the constructor and
/// refilled in place, so UpdatePropertiesInChildVisuals must have run before UpdateAxesVisibility
/// reads them.
/// </summary>
public class AxesBoxVisual3D : ContentVisual3D, IDisposable
{

    /// <summary>
    /// The member order matters: the value times two is the index of that kind's first axis in
    /// _allAxes (X gives 0 and 1, Y gives 2 and 3, Z gives 4 and 5).
    /// </summary>
    public enum AxisTypes
    {
        XAxis,
        YAxis,
        ZAxis
    }
    
    /// <summary>
    /// FrontFacingPlanes places axes by the walls nearest the camera in 3D. LeftmostAxis and
    /// RightmostAxis use the bottom corner with the smallest or largest screen X. None skips
    /// repositioning unless a layout is forced or the strategy has just changed.
    /// </summary>
    public enum AxisShowingStrategies
    {
        None,
        FrontFacingPlanes,
        LeftmostAxis,
        RightmostAxis
    }

    /// <summary>
    /// One bottom edge of the box, joining two of the four bottom corners.
    /// UpdatePropertiesInChildVisuals orients X edges from lower to higher X and Z edges from
    /// higher to lower Z. This keeps tick offsets consistent between parallel axes.
    /// </summary>
    private class AxisEdge
    {
        public int startCornerIndex;

        public int endCornerIndex;

        public bool isAlongX;

        /// <summary>
        /// Squared distance from the camera to the edge midpoint. It is filled only by the
        /// FrontFacingPlanes branch and is used there to sort the edges.
        /// </summary>
        public double distanceSquared;

        /// <summary>
        /// The match ignores direction: the pairs (0,3) and (3,0) both match the edge with start 0
        /// and end 3.
        /// </summary>
        public bool Connects(int cornerIndex1, int cornerIndex2)
        {
            if (startCornerIndex != cornerIndex1 || endCornerIndex != cornerIndex2)
            {
                if (startCornerIndex == cornerIndex2)
                {
                    return endCornerIndex == cornerIndex1;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Ascending comparison for Array.Sort, so the nearest edge comes first. Equal distances,
        /// and any comparison involving NaN, give 0.
        /// </summary>
        public static int CompareByDistance(AxisEdge edge1, AxisEdge edge2)
        {
            if (!(edge1.distanceSquared < edge2.distanceSquared))
            {
                return (edge1.distanceSquared > edge2.distanceSquared) ? 1 : 0;
            }

            return -1;
        }

        /// <summary>
        /// Returns a position in the edges array, not a corner index, or -1 when no edge joins the
        /// two corners. After a FrontFacingPlanes sort, an edge's position can differ from the
        /// order in which it was built.
        /// </summary>
        public static int FindEdgeIndex(AxisEdge[] edges, int cornerIndex1, int cornerIndex2)
        {
            for (int i = 0; i < edges.Length; i++)
            {
                if (edges[i].Connects(cornerIndex1, cornerIndex2))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns the first other edge with the same orientation. With two X edges and two Z edges
        /// this is the parallel edge across the box, for example the far X edge for the near one.
        /// Returns -1 when no other edge shares the orientation.
        /// </summary>
        public static int FindOppositeEdgeIndex(AxisEdge[] edges, int edgeIndex)
        {
            bool isAlongX = edges[edgeIndex].isAlongX;
            for (int i = 0; i < edges.Length; i++)
            {
                if (i != edgeIndex && edges[i].isAlongX == isAlongX)
                {
                    return i;
                }
            }

            return -1;
        }
    }
    
    /// <summary>
    /// Defaults to FrontFacingPlanes. CenterPosition and Size both rebuild the corner and edge
    /// tables through UpdatePropertiesInChildVisuals.
    /// </summary>
    public static readonly DependencyProperty AxisShowingStrategyProperty = DependencyProperty.Register("AxisShowingStrategy", typeof(AxesBoxVisual3D.AxisShowingStrategies), typeof(AxesBoxVisual3D), new PropertyMetadata(AxesBoxVisual3D.AxisShowingStrategies.FrontFacingPlanes, AxisShowingStrategyPropertyChanged));
    public static readonly DependencyProperty CenterPositionProperty = DependencyProperty.Register("CenterPosition", typeof(Point3D), typeof(AxesBoxVisual3D), new PropertyMetadata(new Point3D(0.0, 0.0, 0.0), OnPositionSizePropertyChanged));
    /// <summary>
    /// Size is checked by the base validator. Each corner is placed half of each Size component
    /// away from the center.
    /// </summary>
    public static readonly DependencyProperty SizeProperty = DependencyProperty.Register("Size", typeof(Size3D), typeof(AxesBoxVisual3D), new PropertyMetadata(new Size3D(100.0, 100.0, 100.0), OnPositionSizePropertyChanged), BaseVisual3D.ValidateSize3DOneZeroAllowedPropertyValue);
    public static readonly DependencyProperty CameraProperty = DependencyProperty.Register("Camera", typeof(BaseCamera), typeof(AxesBoxVisual3D), new PropertyMetadata(null, OnCameraPropertyChanged));
    /// <summary>
    /// The axis appearance properties reuse the BaseAxisWithLabelsVisual3D identifiers through
    /// AddOwner. This lets OnAxesPropertyChanged forward a change by passing the same
    /// DependencyProperty to SetValue on each axis.
    /// </summary>
    public static readonly DependencyProperty AxisLineThicknessProperty = BaseAxisWithLabelsVisual3D.AxisLineThicknessProperty.AddOwner(typeof(AxesBoxVisual3D), new FrameworkPropertyMetadata(OnAxesPropertyChanged));
    public static readonly DependencyProperty AxisLineColorProperty = BaseAxisWithLabelsVisual3D.AxisLineColorProperty.AddOwner(typeof(AxesBoxVisual3D), new FrameworkPropertyMetadata(OnAxesPropertyChanged));
    public static readonly DependencyProperty MajorTicksLengthProperty = BaseAxisWithLabelsVisual3D.MajorTicksLengthProperty.AddOwner(typeof(AxesBoxVisual3D), new FrameworkPropertyMetadata(OnAxesPropertyChanged));
    public static readonly DependencyProperty MinorTicksLengthProperty = BaseAxisWithLabelsVisual3D.MinorTicksLengthProperty.AddOwner(typeof(AxesBoxVisual3D), new FrameworkPropertyMetadata(OnAxesPropertyChanged));
    public static readonly DependencyProperty TicksLineThicknessProperty = BaseAxisWithLabelsVisual3D.TicksLineThicknessProperty.AddOwner(typeof(AxesBoxVisual3D), new FrameworkPropertyMetadata(OnAxesPropertyChanged));
    public static readonly DependencyProperty TicksLineColorProperty = BaseAxisWithLabelsVisual3D.TicksLineColorProperty.AddOwner(typeof(AxesBoxVisual3D), new FrameworkPropertyMetadata(OnAxesPropertyChanged));
    public static readonly DependencyProperty ValueDisplayFormatStringProperty = BaseAxisWithLabelsVisual3D.ValueDisplayFormatStringProperty.AddOwner(typeof(AxesBoxVisual3D), new FrameworkPropertyMetadata(OnAxesPropertyChanged));
    public static readonly DependencyProperty ValueLabelsFontSizeProperty = BaseAxisWithLabelsVisual3D.ValueLabelsFontSizeProperty.AddOwner(typeof(AxesBoxVisual3D), new FrameworkPropertyMetadata(OnAxesPropertyChanged));
    public static readonly DependencyProperty ValueLabelsFontWeightProperty = BaseAxisWithLabelsVisual3D.ValueLabelsFontWeightProperty.AddOwner(typeof(AxesBoxVisual3D), new FrameworkPropertyMetadata(OnAxesPropertyChanged));
    public static readonly DependencyProperty ValueLabelsBrushProperty = BaseAxisWithLabelsVisual3D.ValueLabelsBrushProperty.AddOwner(typeof(AxesBoxVisual3D), new FrameworkPropertyMetadata(OnAxesPropertyChanged));
    public static readonly DependencyProperty ValueLabelsPaddingProperty = BaseAxisWithLabelsVisual3D.ValueLabelsPaddingProperty.AddOwner(typeof(AxesBoxVisual3D), new FrameworkPropertyMetadata(OnAxesPropertyChanged));
    public static readonly DependencyProperty AxisTitleFontSizeSizeProperty = BaseAxisWithLabelsVisual3D.AxisTitleFontSizeSizeProperty.AddOwner(typeof(AxesBoxVisual3D), new FrameworkPropertyMetadata(OnAxesPropertyChanged));
    public static readonly DependencyProperty AxisTitleFontWeightProperty = BaseAxisWithLabelsVisual3D.AxisTitleFontWeightProperty.AddOwner(typeof(AxesBoxVisual3D), new FrameworkPropertyMetadata(OnAxesPropertyChanged));
    public static readonly DependencyProperty AxisTitleBrushProperty = BaseAxisWithLabelsVisual3D.AxisTitleBrushProperty.AddOwner(typeof(AxesBoxVisual3D), new FrameworkPropertyMetadata(OnAxesPropertyChanged));
    public static readonly DependencyProperty FontFamilyProperty = BaseAxisWithLabelsVisual3D.FontFamilyProperty.AddOwner(typeof(AxesBoxVisual3D), new FrameworkPropertyMetadata(OnAxesPropertyChanged));
    /// <summary>
    /// Bottom lines and per-axis lines are on by default and back lines are off. Any change to
    /// these switches rebuilds all connection lines.
    /// </summary>
    public static readonly DependencyProperty ShowBottomConnectionLinesProperty = DependencyProperty.Register("ShowBottomConnectionLines", typeof(bool), typeof(AxesBoxVisual3D), new PropertyMetadata(true, OnConnectionLinesPropertyChanged));
    public static readonly DependencyProperty ShowBackConnectionLinesProperty = DependencyProperty.Register("ShowBackConnectionLines", typeof(bool), typeof(AxesBoxVisual3D), new PropertyMetadata(false, OnConnectionLinesPropertyChanged));
    public static readonly DependencyProperty ShowXAxisConnectionLinesProperty = DependencyProperty.Register("ShowXAxisConnectionLines", typeof(bool), typeof(AxesBoxVisual3D), new PropertyMetadata(true, OnConnectionLinesPropertyChanged));
    public static readonly DependencyProperty ShowYAxisConnectionLinesProperty = DependencyProperty.Register("ShowYAxisConnectionLines", typeof(bool), typeof(AxesBoxVisual3D), new PropertyMetadata(true, OnConnectionLinesPropertyChanged));
    public static readonly DependencyProperty ShowZAxisConnectionLinesProperty = DependencyProperty.Register("ShowZAxisConnectionLines", typeof(bool), typeof(AxesBoxVisual3D), new PropertyMetadata(true, OnConnectionLinesPropertyChanged));
    /// <summary>
    /// Accepts zero and positive finite numbers only, as checked by
    /// ValidatePositiveNumberPropertyValue.
    /// </summary>
    public static readonly DependencyProperty ConnectionLinesThicknessProperty = DependencyProperty.Register("ConnectionLinesThickness", typeof(double), typeof(AxesBoxVisual3D), new PropertyMetadata(1.0, OnConnectionLinesThicknessPropertyChanged), ValidatePositiveNumberPropertyValue);
    public static readonly DependencyProperty ConnectionLinesColorProperty = DependencyProperty.Register("ConnectionLinesColor", typeof(Color), typeof(AxesBoxVisual3D), new PropertyMetadata(Colors.Black, OnConnectionLinesColorPropertyChanged));
    public static readonly DependencyProperty AdjustFirstAndLastLabelPositionsProperty = DependencyProperty.Register("AdjustFirstAndLastLabelPositions", typeof(bool), typeof(AxesBoxVisual3D), new PropertyMetadata(false, OnAdjustFirstAndLastLabelPositionsPropertyChanged));
    /// <summary>
    /// The default of true matches the AxisWith3DLabelsVisual3D instances created in the
    /// constructor.
    /// </summary>
    public static readonly DependencyProperty Is3DTextShownProperty = DependencyProperty.Register("Is3DTextShown", typeof(bool), typeof(AxesBoxVisual3D), new PropertyMetadata(true, Is3DTextShownPropertyChanged));
    public static readonly DependencyProperty IsWireBoxFullyClosedProperty = DependencyProperty.Register("IsWireBoxFullyClosed", typeof(bool), typeof(AxesBoxVisual3D), new PropertyMetadata(false, IsWireBoxFullyClosedPropertyChanged));
    /// <summary>
    /// Shares the identifier with AxisWithOverlayLabelsVisual3D and is pushed only to overlay-label
    /// axes.
    /// </summary>
    public static readonly DependencyProperty OverlayCanvasProperty = AxisWithOverlayLabelsVisual3D.OverlayCanvasProperty.AddOwner(typeof(AxesBoxVisual3D), new FrameworkPropertyMetadata(OnOverlayCanvasPropertyChanged));
 
    /// <summary>
    /// Camera whose CameraChanged event is currently handled; null when nothing is subscribed.
    /// </summary>
    private Elvozo.Cameras.BaseCamera _usedCamera;

    private Viewport3D _usedViewport3D;

    /// <summary>
    /// Set while the viewport-size subscription could not be made because there was no camera or
    /// TargetViewport3D. OnCameraChanged retries the subscription while this is true.
    /// </summary>
    private bool _subscribeViewport3DIfCameraIsNull;

    /// <summary>
    /// The six axes in the fixed order X1, X2, Y1, Y2, Z1, Z2. SetAxisDataRange and the axis swap
    /// methods rely on this order, and the named axis fields must be refreshed whenever an entry is
    /// replaced.
    /// </summary>
    private BaseAxisWithLabelsVisual3D[] _allAxes;

    /// <summary>
    /// Bottom corners relative to the center: 0 = (-X,+Z), 1 = (+X,+Z), 2 = (+X,-Z), 3 = (-X,-Z).
    /// _boxBackCorners holds the top corners at the same indexes.
    /// </summary>
    private Point3D[] _boxCorners;

    private Point3D[] _boxBackCorners;

    /// <summary>
    /// Corner indexes of the bottom ends of ZAxis1 and ZAxis2. The early-exit checks in
    /// UpdateAxesVisibility compare against these.
    /// </summary>
    private int _cameraClosestCornerIndex;

    private int _cameraFarestCornerIndex;

    /// <summary>
    /// Screen positions of the four bottom corners. They are refreshed by
    /// UpdateCornerScreenPositions and read by the leftmost/rightmost logic and by
    /// UpdateZAxisVisibility.
    /// </summary>
    private Point[] _boxCornersScreenPositions;

    /// <summary>
    /// The four bottom edges. Array.Sort reorders them in FrontFacingPlanes mode, so an index into
    /// this array names a position, not a fixed edge.
    /// </summary>
    private AxisEdge[] _boxWallsInfos;

    /// <summary>
    /// Start corner indexes of the sorted edges from the last FrontFacingPlanes layout. They let
    /// the next layout be skipped when the order has not changed.
    /// </summary>
    private int[] _usedWallIndexes;

    private CultureInfo _valueDisplayCulture;

    private AxisShowingStrategies _lastAxisShowingStrategy;

    /// <summary>
    /// Positions in _boxWallsInfos of the walls that get top wire edges and Z connection lines.
    /// </summary>
    private List<int> _visibleWallIndexes;

    private BaseAxisWithLabelsVisual3D _xAxis1;

    private BaseAxisWithLabelsVisual3D _xAxis2;

    private BaseAxisWithLabelsVisual3D _yAxis1;

    private BaseAxisWithLabelsVisual3D _yAxis2;

    private BaseAxisWithLabelsVisual3D _zAxis1;

    private BaseAxisWithLabelsVisual3D _zAxis2;

    private RectangleVisual3D _bottomRectangleVisual3D;

    private MultiLineVisual3D _wireBoxLinesVisual3D;

    private MultiLineVisual3D _backConnectionLinesVisual3D;

    private bool _isAutomaticallySubscribedToCameraChanges;

    /// <summary>
    /// Bitmap sizes handed to 3D-label axes; both are Size.Empty when the DX engine is not
    /// available.
    /// </summary>
    private Size _titleRenderBitmapSize;

    private Size _valueLabelsRenderBitmapSize;
    
    public AxisShowingStrategies AxisShowingStrategy
    {
        get { return (AxisShowingStrategies)GetValue(AxisShowingStrategyProperty); }
        set { SetValue(AxisShowingStrategyProperty, value); }
    }
    
    static void AxisShowingStrategyPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        var axesBox = (AxesBoxVisual3D)obj;
        // The call is not forced here, but the new strategy differs from _lastAxisShowingStrategy,
        // so UpdateAxesVisibility forces the layout anyway.
        axesBox.UpdateAxesVisibility(false);
    }

    public Point3D CenterPosition
    {
        get { return (Point3D)GetValue(CenterPositionProperty); }
        set { SetValue(CenterPositionProperty, value); }
    }

    public Size3D Size
    {
        get { return (Size3D)GetValue(SizeProperty); }
        set { SetValue(SizeProperty, value); }
    }

    public BaseCamera Camera
    {
        get { return (BaseCamera)GetValue(CameraProperty); }
        set { SetValue(CameraProperty, value); }
    }

    protected static void OnCameraPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        var axesBox = (AxesBoxVisual3D)obj;
        // SubscribeToCameraChanges gives the camera to the axes and may already run Update. The
        // following call still lays out the axes when automatic subscription is off.
        axesBox.SubscribeToCameraChanges();
        axesBox.UpdateAxesVisibility();
    }

    public double AxisLineThickness
    {
        get { return (double)GetValue(AxisLineThicknessProperty); }
        set { SetValue(AxisLineThicknessProperty, value); }
    }

    public Color AxisLineColor
    {
        get { return (Color)GetValue(AxisLineColorProperty); }
        set { SetValue(AxisLineColorProperty, value); }
    }

    public double MajorTicksLength
    {
        get { return (double)GetValue(MajorTicksLengthProperty); }
        set { SetValue(MajorTicksLengthProperty, value); }
    }

    public double MinorTicksLength
    {
        get { return (double)GetValue(MinorTicksLengthProperty); }
        set { SetValue(MinorTicksLengthProperty, value); }
    }

    public double TicksLineThickness
    {
        get { return (double)GetValue(TicksLineThicknessProperty); }
        set { SetValue(TicksLineThicknessProperty, value); }
    }

    public Color TicksLineColor
    {
        get { return (Color)GetValue(TicksLineColorProperty); }
        set { SetValue(TicksLineColorProperty, value); }
    }

    public string ValueDisplayFormatString
    {
        get { return (string)GetValue(ValueDisplayFormatStringProperty); }
        set { SetValue(ValueDisplayFormatStringProperty, value); }
    }

    public double ValueLabelsFontSize
    {
        get { return (double)GetValue(ValueLabelsFontSizeProperty); }
        set { SetValue(ValueLabelsFontSizeProperty, value); }
    }

    public FontWeight ValueLabelsFontWeight
    {
        get { return (FontWeight)GetValue(ValueLabelsFontWeightProperty); }
        set { SetValue(ValueLabelsFontWeightProperty, value); }
    }

    public Brush ValueLabelsBrush
    {
        get { return (Brush)GetValue(ValueLabelsBrushProperty); }
        set { SetValue(ValueLabelsBrushProperty, value); }
    }

    public double ValueLabelsPadding
    {
        get { return (double)GetValue(ValueLabelsPaddingProperty); }
        set { SetValue(ValueLabelsPaddingProperty, value); }
    }

    public double AxisTitleFontSize
    {
        get { return (double)GetValue(AxisTitleFontSizeSizeProperty); }
        set { SetValue(AxisTitleFontSizeSizeProperty, value); }
    }

    public FontWeight AxisTitleFontWeight
    {
        get { return (FontWeight)GetValue(AxisTitleFontWeightProperty); }
        set { SetValue(AxisTitleFontWeightProperty, value); }
    }

    public Brush AxisTitleBrush
    {
        get { return (Brush)GetValue(AxisTitleBrushProperty); }
        set { SetValue(AxisTitleBrushProperty, value); }
    }

    public FontFamily FontFamily
    {
        get { return (FontFamily)GetValue(FontFamilyProperty); }
        set { SetValue(FontFamilyProperty, value); }
    }

    public CultureInfo ValueDisplayCulture
    {
        get { return _valueDisplayCulture; }
        set
        {
            // The value is kept for reading back and is also pushed to the axes that exist now.
            _valueDisplayCulture = value;

            BaseAxisWithLabelsVisual3D[] allAxes = _allAxes;
            foreach (BaseAxisWithLabelsVisual3D baseAxisWithLabelsVisual3D in allAxes)
            {
                baseAxisWithLabelsVisual3D.ValueDisplayCulture = value;
            }
        }
    }

    public bool ShowBottomConnectionLines
    {
        get { return (bool)GetValue(ShowBottomConnectionLinesProperty); }
        set { SetValue(ShowBottomConnectionLinesProperty, value); }
    }

    public bool ShowBackConnectionLines
    {
        get { return (bool)GetValue(ShowBackConnectionLinesProperty); }
        set { SetValue(ShowBackConnectionLinesProperty, value); }
    }

    public bool ShowXAxisConnectionLines
    {
        get { return (bool)GetValue(ShowXAxisConnectionLinesProperty); }
        set { SetValue(ShowXAxisConnectionLinesProperty, value); }
    }

    public bool ShowYAxisConnectionLines
    {
        get { return (bool)GetValue(ShowYAxisConnectionLinesProperty); }
        set { SetValue(ShowYAxisConnectionLinesProperty, value); }
    }

    public bool ShowZAxisConnectionLines
    {
        get { return (bool)GetValue(ShowZAxisConnectionLinesProperty); }
        set { SetValue(ShowZAxisConnectionLinesProperty, value); }
    }

    public double ConnectionLinesThickness
    {
        get { return (double)GetValue(ConnectionLinesThicknessProperty); }
        set { SetValue(ConnectionLinesThicknessProperty, value); }
    }

    static void OnConnectionLinesThicknessPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
    {
        ((AxesBoxVisual3D)o).BackConnectionLinesVisual3D.LineThickness = (double)e.NewValue;
    }

    public Color ConnectionLinesColor
    {
        get { return (Color)GetValue(ConnectionLinesColorProperty); }
        set { SetValue(ConnectionLinesColorProperty, value); }
    }

    static void OnConnectionLinesColorPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
    {
        ((AxesBoxVisual3D)o).BackConnectionLinesVisual3D.LineColor = (Color)e.NewValue;
    }

    public bool AdjustFirstAndLastLabelPositions
    {
        get { return (bool)GetValue(AdjustFirstAndLastLabelPositionsProperty); }
        set { SetValue(AdjustFirstAndLastLabelPositionsProperty, value); }
    }

    protected static void OnAdjustFirstAndLastLabelPositionsPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        var axesBox = (AxesBoxVisual3D)obj;
        bool adjustLabelPosition = (bool)args.NewValue;

        // Each label type is tested and cast before its adjust flags are set. The second loop
        // below sets the 3D-label axes again with the same value.
        BaseAxisWithLabelsVisual3D[] allAxes = axesBox._allAxes;
        foreach (BaseAxisWithLabelsVisual3D baseAxisWithLabelsVisual3D in allAxes)
        {
            if (baseAxisWithLabelsVisual3D is AxisWith3DLabelsVisual3D axisWith3DLabelsVisual3D)
            {
                axisWith3DLabelsVisual3D.AdjustFirstLabelPosition = adjustLabelPosition;
                axisWith3DLabelsVisual3D.AdjustLastLabelPosition = adjustLabelPosition;
            }
            else if (baseAxisWithLabelsVisual3D is AxisWithOverlayLabelsVisual3D axisWithOverlayLabelsVisual3D)
            {
                axisWithOverlayLabelsVisual3D.AdjustFirstLabelPosition = adjustLabelPosition;
                axisWithOverlayLabelsVisual3D.AdjustLastLabelPosition = adjustLabelPosition;
            }
        }
        
        IEnumerable<AxisWith3DLabelsVisual3D> axesWith3DLabels = axesBox._allAxes.OfType<AxisWith3DLabelsVisual3D>();
        foreach (AxisWith3DLabelsVisual3D axis in axesWith3DLabels)
        {
            axis.AdjustFirstLabelPosition = adjustLabelPosition;
            axis.AdjustLastLabelPosition = adjustLabelPosition;
        }
    }

    public bool Is3DTextShown
    {
        get { return (bool)GetValue(Is3DTextShownProperty); }
        set { SetValue(Is3DTextShownProperty, value); }
    }

    static void Is3DTextShownPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        var axesBoxVisual3D = (AxesBoxVisual3D)obj;

        // Each switch method returns early when the axes already have the requested label type.
        if ((bool)args.NewValue)
            axesBoxVisual3D.UpdateTo3D();
        else
            axesBoxVisual3D.UpdateToOverlay();
    }

    public bool IsWireBoxFullyClosed
    {
        get { return (bool)GetValue(IsWireBoxFullyClosedProperty); }
        set { SetValue(IsWireBoxFullyClosedProperty, value); }
    }

    static void IsWireBoxFullyClosedPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        var axesBox = (AxesBoxVisual3D)obj;
        // No lines are rebuilt during initialization. The next UpdateAxesVisibility that reaches
        // CreateWireBoxLines applies the flag.
        if (axesBox.isInitializing)
            return;

        axesBox.CreateWireBoxLines();
    }

    public Canvas OverlayCanvas
    {
        get { return (Canvas)GetValue(OverlayCanvasProperty); }
        set { SetValue(OverlayCanvasProperty, value); }
    }

    protected static void OnOverlayCanvasPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        var axesBox = (AxesBoxVisual3D)obj;

        // Only overlay-label axes take the canvas; 3D-label axes are filtered out.
        IEnumerable<AxisWithOverlayLabelsVisual3D> axesWithLabels = axesBox._allAxes.OfType<AxisWithOverlayLabelsVisual3D>();
        foreach (AxisWithOverlayLabelsVisual3D axis in axesWithLabels)
        {
            axis.OverlayCanvas = (Canvas)args.NewValue;
        }
    }
    
    /// <summary>
    /// The title and visibility properties read and write whichever axis instance is current, so
    /// they follow the axes after Is3DTextShown swaps them.
    /// </summary>
    public string XAxis1Title
    {
        get { return XAxis1.AxisTitle; }
        set { XAxis1.AxisTitle = value; }
    }

    public string XAxis2Title
    {
        get { return XAxis2.AxisTitle; }
        set { XAxis2.AxisTitle = value; }
    }
        
    public string YAxis1Title
    {
        get { return YAxis1.AxisTitle; }
        set { YAxis1.AxisTitle = value; }
    }

    public string YAxis2Title
    {
        get { return YAxis2.AxisTitle; }
        set { YAxis2.AxisTitle = value; }
    }
        
    public string ZAxis1Title
    {
        get { return ZAxis1.AxisTitle; }
        set { ZAxis1.AxisTitle = value; }
    }
       
    public string ZAxis2Title
    {
        get { return ZAxis2.AxisTitle; }
        set { ZAxis2.AxisTitle = value; }
    }

    public bool IsXAxis1Visible
    {
        get { return XAxis1.IsVisible; }
        set { XAxis1.IsVisible = value; }
    }
        
    public bool IsXAxis2Visible
    {
        get { return XAxis2.IsVisible; }
        set { XAxis2.IsVisible = value; }
    }
        
    public bool IsYAxis1Visible
    {
        get { return YAxis1.IsVisible; }
        set { YAxis1.IsVisible = value; }
    }
        
    public bool IsYAxis2Visible
    {
        get { return YAxis2.IsVisible; }
        set { YAxis2.IsVisible = value; }
    }
        
    public bool IsZAxis1Visible
    {
        get { return ZAxis1.IsVisible; }
        set { ZAxis1.IsVisible = value; }
    }
        
    public bool IsZAxis2Visible
    {
        get { return ZAxis2.IsVisible; }
        set { ZAxis2.IsVisible = value; }
    }

    /// <summary>
    /// The setters are private; UpdateTo3D and UpdateToOverlay reassign the backing fields
    /// directly.
    /// </summary>
    public BaseAxisWithLabelsVisual3D XAxis1
    {
        get { return _xAxis1; }
        private set { _xAxis1 = value; }
    }
        
    public BaseAxisWithLabelsVisual3D XAxis2
    {
        get { return _xAxis2; }
        private set { _xAxis2 = value; }
    }
        
    public BaseAxisWithLabelsVisual3D YAxis1
    {
        get { return _yAxis1; }
        private set { _yAxis1 = value; }
    }
        
    public BaseAxisWithLabelsVisual3D YAxis2
    {
        get { return _yAxis2; }
        private set { _yAxis2 = value; }
    }
        
    public BaseAxisWithLabelsVisual3D ZAxis1
    {
        get { return _zAxis1; }
        private set { _zAxis1 = value; }
    }
        
    public BaseAxisWithLabelsVisual3D ZAxis2
    {
        get { return _zAxis2; }
        private set { _zAxis2 = value; }
    }
        
    public RectangleVisual3D BottomRectangleVisual3D
    {
        get { return _bottomRectangleVisual3D; }
        private set { _bottomRectangleVisual3D = value; }
    }
        
    public MultiLineVisual3D WireBoxLinesVisual3D
    {
        get { return _wireBoxLinesVisual3D; }
        private set { _wireBoxLinesVisual3D = value; }
    }
        
    public MultiLineVisual3D BackConnectionLinesVisual3D
    {
        get { return _backConnectionLinesVisual3D; }
        private set { _backConnectionLinesVisual3D = value; }
    }

    /// <summary>
    /// When false, SubscribeToCameraChanges still passes the camera to the axes but does not listen
    /// for camera changes, so the owner must call Update.
    /// </summary>
    public bool IsAutomaticallySubscribedToCameraChanges
    {
        get { return _isAutomaticallySubscribedToCameraChanges; }
        set { _isAutomaticallySubscribedToCameraChanges = value; }
    }

    public Size TitleRenderBitmapSize
    {
        get { return _titleRenderBitmapSize; }
        set
        {
            // Setting the current size does nothing. A new size is stored for axes created later
            // by UpdateTo3D and is pushed only to the existing 3D-label axes.
            if (_titleRenderBitmapSize == value)
                return;

            _titleRenderBitmapSize = value;

            IEnumerable<AxisWith3DLabelsVisual3D> axisWith3DLabels = _allAxes.OfType<AxisWith3DLabelsVisual3D>();
            foreach (AxisWith3DLabelsVisual3D axis in axisWith3DLabels)
            {
                axis.TitleRenderBitmapSize = value;
            }
        }
    }

    public Size ValueLabelsRenderBitmapSize
    {
        get { return _valueLabelsRenderBitmapSize; }
        set
        {
            if (_valueLabelsRenderBitmapSize == value)
                return;

            _valueLabelsRenderBitmapSize = value;

            IEnumerable<AxisWith3DLabelsVisual3D> axisWith3DLabels = _allAxes.OfType<AxisWith3DLabelsVisual3D>();
            foreach (AxisWith3DLabelsVisual3D axis in axisWith3DLabels)
            {
                axis.ValueLabelsRenderBitmapSize = value;
            }
        }
    }
    
    public AxesBoxVisual3D()
        : this(null)
    {
    }

    /// <summary>
    /// Adds the child visuals in a fixed order: bottom rectangle, wire lines, connection lines,
    /// then the six axes. It then creates the corner, screen-position and edge arrays and fills the
    /// corner and edge tables. No axis positions are set here, because UpdateAxesVisibility returns
    /// early while Camera is null.
    /// </summary>
    public AxesBoxVisual3D(string name)
        : base(name)
    {
        IsAutomaticallySubscribedToCameraChanges = true; // by default subscribe to camera changes

        // With the DX engine available, 3D-label axes get explicit title and value bitmap sizes;
        // otherwise Size.Empty is stored and passed on.
        if (DxViewportHelper.IsDxEngineAvailable)
        {
            _titleRenderBitmapSize = new Size(512, 64);
            _valueLabelsRenderBitmapSize = new Size(128, 64);
        }
        else
        {
            _titleRenderBitmapSize = System.Windows.Size.Empty;
            _valueLabelsRenderBitmapSize = System.Windows.Size.Empty;
        }

        // Width runs along +X and height along -Z. Position and Size are set later from the box
        // corners.
        _bottomRectangleVisual3D = new RectangleVisual3D()
        {
            LineThickness = 2.5,
            WidthDirection = new Vector3D(1, 0, 0),
            HeightDirection = new Vector3D(0, 0, -1)
        };

        _wireBoxLinesVisual3D = new MultiLineVisual3D()
        {
            LineThickness = 2,
        };
        _wireBoxLinesVisual3D.Positions = new Point3DCollection();

        _backConnectionLinesVisual3D = new MultiLineVisual3D()
        {
            LineThickness = 1
        };
        _backConnectionLinesVisual3D.Positions = new Point3DCollection();

        // Each axis gets its own title and label side, and the X axes use +Z as the right
        // direction. The axes do not subscribe to the camera themselves because this box's Update
        // calls Update on each of them.
        _xAxis1 = new AxisWith3DLabelsVisual3D() { AxisTitle = "X1-Axis", RightDirectionVector3D = new Vector3D(0, 0, 1), IsAutomaticallySubscribedToCameraChanges = false };
        _xAxis2 = new AxisWith3DLabelsVisual3D() { AxisTitle = "X2-Axis", RightDirectionVector3D = new Vector3D(0, 0, 1), IsRenderingOnRightSideOfAxis = false, IsAutomaticallySubscribedToCameraChanges = false };
        _yAxis1 = new AxisWith3DLabelsVisual3D() { AxisTitle = "Y1-Axis", IsRenderingOnRightSideOfAxis = false, IsAutomaticallySubscribedToCameraChanges = false };
        _yAxis2 = new AxisWith3DLabelsVisual3D() { AxisTitle = "Y2-Axis", IsAutomaticallySubscribedToCameraChanges = false };
        _zAxis1 = new AxisWith3DLabelsVisual3D() { AxisTitle = "Z1-Axis", IsRenderingOnRightSideOfAxis = false, IsAutomaticallySubscribedToCameraChanges = false };
        _zAxis2 = new AxisWith3DLabelsVisual3D() { AxisTitle = "Z2-Axis", IsAutomaticallySubscribedToCameraChanges = false };

        _allAxes = new BaseAxisWithLabelsVisual3D[6];
        _allAxes[0] = _xAxis1;
        _allAxes[1] = _xAxis2;
        _allAxes[2] = _yAxis1;
        _allAxes[3] = _yAxis2;
        _allAxes[4] = _zAxis1;
        _allAxes[5] = _zAxis2;

        Children.Add(_bottomRectangleVisual3D);
        Children.Add(_wireBoxLinesVisual3D);
        Children.Add(_backConnectionLinesVisual3D);
        
        for (var i = 0; i < _allAxes.Length; i++)
        {
            Children.Add(_allAxes[i]);
        }

        // Four entries each: only the bottom corners are projected and only the bottom edges are
        // tracked, and the top corners mirror them by index.
        _boxCorners = new Point3D[4];
        _boxBackCorners = new Point3D[4];
        _boxCornersScreenPositions = new Point[4];
        _boxWallsInfos = new AxisEdge[4];

        for (var i = 0; i < 4; i++)
        {
            _boxWallsInfos[i] = new AxisEdge();
        }

        _usedWallIndexes = new int[4];

        // Only two walls are visible at the same time
        _visibleWallIndexes = new List<int>(3);

        // Fills the corner and edge tables from the default CenterPosition and Size.
        UpdatePropertiesInChildVisuals();
    }

    public BaseAxisWithLabelsVisual3D[] GetAllAxes()
    {
        // Returns a copy, so callers cannot replace entries of the internal array.
        return _allAxes.ToArray();
    }

    public BaseAxisWithLabelsVisual3D[] GetAllVisibleAxes()
    {
        // Filters on each axis's IsVisible, which the showing strategies and UpdateZAxisVisibility
        // change for the Z axes.
        return _allAxes.Where(axis => axis.IsVisible).ToArray();
    }

    /// <summary>
    /// Update method is used to set all the required properties and update the AxesBoxVisual3D visual. 
    /// Update method needs to be called to change the AxesBoxVisual3D appearance.
    /// </summary>
    public void Update()
    {
        // Without a camera there is nothing to lay out. Otherwise the axes are repositioned if
        // needed, then every axis rebuilds its own lines and labels.
        if (Camera == null || isInitializing)
            return;

        UpdateAxesVisibility(false);

        for (var i = 0; i < _allAxes.Length; i++)
        {
            _allAxes[i].Update();
        }
    }

    public void SetAxisDataRange(AxisTypes axis, double minimumValue, double maximumValue, double majorTicksStep, double minorTicksStep, bool snapMaximumValueToMajorTicks = true)
    {
        // Example: AxisTypes.YAxis is 1, so baseIndex is 2 and YAxis1 and YAxis2 (entries 2 and 3)
        // get the range. BeginInit and EndInit group the five property changes on each axis.
        var baseIndex = (int)axis * 2;

        for (var i = baseIndex; i < (baseIndex + 2); i++) // two axes for each axisType
        {
            _allAxes[i].BeginInit();
            _allAxes[i].MinimumValue = minimumValue;
            _allAxes[i].MaximumValue = maximumValue;
            _allAxes[i].MajorTicksStep = majorTicksStep;
            _allAxes[i].MinorTicksStep = minorTicksStep;
            _allAxes[i].SnapMaximumValueToMajorTicks = snapMaximumValueToMajorTicks;
            _allAxes[i].EndInit();
        }

        // Major tick positions follow the range, so the connection lines drawn at those ticks are
        // rebuilt. Axis positions are left as they are.
        UpdateConnectionLines();
    }

    private void UpdateTo3D()
    {
        // The type of XAxis1 stands for all six axes because both swap methods replace all six
        // together.
        if (XAxis1 is AxisWith3DLabelsVisual3D) // if already 3D, return
            return;

        for (var i = 0; i < _allAxes.Length; i++)
        {
            // Overlay-label axes have their overlay elements cleared before removal. For 3D-label
            // axes the cast yields null and the call is skipped.
            var axisWithOverlayLabelsVisual3D = _allAxes[i] as AxisWithOverlayLabelsVisual3D;
            axisWithOverlayLabelsVisual3D?.ClearOverlayElements();

            Children.Remove(_allAxes[i]);
            if (_allAxes[i] is IDisposable disposable)
                disposable.Dispose();
        }

        // The old instance is still in _allAxes[i] when CloneInt copies its settings. It is
        // replaced only after the new axis has been added and updated.
        for (var i = 0; i < 6; i++)
        {
            var newAxis = new AxisWith3DLabelsVisual3D();

            _allAxes[i].CloneInt(newAxis);

            // Set Title and ValueLabels RenderBitmapSize
            newAxis.TitleRenderBitmapSize = _titleRenderBitmapSize;
            newAxis.ValueLabelsRenderBitmapSize = _valueLabelsRenderBitmapSize;

            Children.Add(newAxis);

            newAxis.Update();

            _allAxes[i] = newAxis;
        }

        // The named fields still point to the removed axes until they are reassigned here.
        _xAxis1 = _allAxes[0];
        _xAxis2 = _allAxes[1];
        _yAxis1 = _allAxes[2];
        _yAxis2 = _allAxes[3];
        _zAxis1 = _allAxes[4];
        _zAxis2 = _allAxes[5];
    }

    private void UpdateToOverlay()
    {
        if (XAxis1 is AxisWithOverlayLabelsVisual3D)
            return;

        for (var i = 0; i < _allAxes.Length; i++)
        {
            Children.Remove(_allAxes[i]);
            if (_allAxes[i] is IDisposable disposable)
                disposable.Dispose();
        }

        var overlayCanvas = OverlayCanvas;

        for (var i = 0; i < 6; i++)
        {
            var newAxis = new AxisWithOverlayLabelsVisual3D();

            newAxis.OverlayCanvas = overlayCanvas;

            _allAxes[i].CloneInt(newAxis);

            Children.Add(newAxis);

            newAxis.Update();

            _allAxes[i] = newAxis;
        }

        _xAxis1 = _allAxes[0];
        _xAxis2 = _allAxes[1];
        _yAxis1 = _allAxes[2];
        _yAxis2 = _allAxes[3];
        _zAxis1 = _allAxes[4];
        _zAxis2 = _allAxes[5];
    }

    /// <summary>
    /// Recomputes the eight corners and the four bottom edges, sizes the bottom rectangle and
    /// forces a full layout. Example: center (0,0,0) and size (100,100,100) put corner 0 at
    /// (-50,-50,50) and corner 2 at (50,-50,-50), with the top corners at Y = 50.
    /// </summary>
    private void UpdatePropertiesInChildVisuals()
    {
        Point3D centerPosition = CenterPosition;
        Size3D size = Size;
        
        // There are 8 corner points used to position each axis

        var widthVector = new Vector3D(size.X * 0.5, 0, 0);
        var heightVector = new Vector3D(0, size.Y * 0.5, 0);
        var lengthVector = new Vector3D(0, 0, size.Z * 0.5);

        var centerBottomPointWithLength = centerPosition - heightVector;
        var centerTopPointWithLength = centerPosition + heightVector;

        _boxCorners[0] = centerBottomPointWithLength - widthVector + lengthVector; // left bottom near
        _boxCorners[1] = centerBottomPointWithLength + widthVector + lengthVector; // right bottom near
        _boxCorners[2] = centerBottomPointWithLength + widthVector - lengthVector; // right bottom far
        _boxCorners[3] = centerBottomPointWithLength - widthVector - lengthVector; // left bottom far

        _boxBackCorners[0] = centerTopPointWithLength - widthVector + lengthVector; // left top near
        _boxBackCorners[1] = centerTopPointWithLength + widthVector + lengthVector; // right top near
        _boxBackCorners[2] = centerTopPointWithLength + widthVector - lengthVector; // right top far
        _boxBackCorners[3] = centerTopPointWithLength - widthVector - lengthVector; // left top far

        // Edge i joins corners i and (i + 1) % 4 and is then flipped as needed. With positive
        // sizes this gives edge 0: 0→1 (X), edge 1: 1→2 (Z), edge 2: 3→2 (X, flipped), edge 3: 0→3
        // (Z, flipped). Entries are reassigned by position, so any earlier sort order is
        // discarded.
        for (var i = 0; i < 4; i++)
        {
            AxisEdge wallInfo = _boxWallsInfos[i];

            wallInfo.startCornerIndex = i; // Start corner index
            wallInfo.endCornerIndex = (i + 1) % 4; // End corner index               

            Point3D point1 = _boxCorners[wallInfo.startCornerIndex];
            Point3D point2 = _boxCorners[wallInfo.endCornerIndex];

            Vector3D diff = point2 - point1;

            // When the X length of the edge is greater than its Z length, then the edge is along the X axis
            wallInfo.isAlongX = Math.Abs(diff.X) > Math.Abs(diff.Z); // true - is x axis; false - is z axis

            if (wallInfo.isAlongX)
            {
                // check is point1.X < point2.X - if not switch start and end indexes
                if (point2.X < point1.X)
                {
                    int valueD = wallInfo.startCornerIndex;
                    wallInfo.startCornerIndex = wallInfo.endCornerIndex;
                    wallInfo.endCornerIndex = valueD;
                }
            }
            else
            {
                // check is point1.z > point2.z - if not switch start and end indexes
                if (point2.Z > point1.Z)
                {
                    int valueD = wallInfo.startCornerIndex;
                    wallInfo.startCornerIndex = wallInfo.endCornerIndex;
                    wallInfo.endCornerIndex = valueD;
                }
            }

            _boxWallsInfos[i] = wallInfo;
        }

        // The rectangle is anchored at corner 3 (-X,-Z) and spans the X by Z footprint.
        BottomRectangleVisual3D.Position = _boxCorners[3];
        BottomRectangleVisual3D.Size = new Size(size.X, size.Z);

        // Forced, because the corner and edge tables may have changed even if the camera did not.
        UpdateAxesVisibility(true);
    }

    /// <summary>
    /// Only the bottom corners are compared. On equal distances the lower index wins, and without a
    /// camera corner 0 is returned.
    /// </summary>
    private int FindClosestCorner()
    {
        BaseCamera usedCamera = Camera;

        if (usedCamera == null)
            return 0;

        // Calculate distance of each corner to the camera position
        // Return the closest corner index
        Point3D cameraPosition = usedCamera.GetCameraPosition();

        var closestIndex = 0;
        double closestLengthSquared = double.MaxValue;
        for (var i = 0; i < 4; i++)
        {
            var lengthSquared = (cameraPosition - _boxCorners[i]).LengthSquared;
            if (lengthSquared < closestLengthSquared)
            {
                closestLengthSquared = lengthSquared;
                closestIndex = i;
            }
        }

        return closestIndex;
    }

    private void UpdateCornerScreenPositions()
    {
        BaseCamera usedCamera = Camera;

        if (usedCamera == null)
            return;

        // Without a camera this is skipped and the previous screen positions remain.
        usedCamera.Points3DTo2D(_boxCorners, _boxCornersScreenPositions, null, false);
    }

    private void UpdateAxesVisibility(bool forceUpdate = false)
    {
        // Lays out the six axes for the current camera, correcting the Z axes' right direction
        // first. A change of strategy forces a full layout. After a branch moves the axes, label
        // sides and lines are rebuilt and the strategy is remembered; the early exits inside the
        // branches skip all of that.
        CalculateCorrectRightDirectionToVisibleAxes();
        
        AxisShowingStrategies usedStrategy = AxisShowingStrategy;
        forceUpdate = forceUpdate || usedStrategy != _lastAxisShowingStrategy;
        // With None and no force, the axes stay where they were. With None and force, no branch
        // runs, but label sides, wire lines and connection lines are still rebuilt from the
        // current positions.
        if (usedStrategy == AxisShowingStrategies.None && !forceUpdate)
            return;

        BaseCamera usedCamera = Camera;

        if (usedCamera == null)
            return;

        Point3D cameraPosition = usedCamera.GetCameraPosition();

        UpdateCornerScreenPositions();

        int closestCornerIndex = FindClosestCorner();

        // FrontFacingPlanes: the two walls nearest the camera carry axes on their bottom corners,
        // and the two farthest walls carry axes on their top corners.
        if (usedStrategy == AxisShowingStrategies.FrontFacingPlanes)
        {
            // Sort walls by distance to camera
            for (var i = 0; i < 4; i++)
            {
                AxisEdge wallInfo = _boxWallsInfos[i];
                Point3D wallStartPoint = _boxCorners[wallInfo.startCornerIndex];
                Point3D wallEndPoint = _boxCorners[wallInfo.endCornerIndex];
                Point3D wallCenterPoint = new Point3D((wallStartPoint.X + wallEndPoint.X) * 0.5, (wallStartPoint.Y + wallEndPoint.Y) * 0.5, (wallStartPoint.Z + wallEndPoint.Z) * 0.5); // middle point             
                wallInfo.distanceSquared = (cameraPosition - wallCenterPoint).LengthSquared;
            }

            // After sorting, entries 0 and 1 are the nearest walls and entries 2 and 3 the
            // farthest. AxisEdge is a class, so the distances written above move with their
            // entries.
            Array.Sort(_boxWallsInfos, AxisEdge.CompareByDistance);

            // If sorted wall indexes are the same then there is no need to change axes
            if (!forceUpdate)
            {
                // The start corner indexes act as the fingerprint of the sorted order. When it
                // matches the last layout, only the Z-axis visibility is refreshed.
                var isSameWallIndexes = true;
                for (var i = 0; i < 4; i++)
                {
                    if (_usedWallIndexes[i] != _boxWallsInfos[i].startCornerIndex)
                    {
                        isSameWallIndexes = false;
                        break;
                    }
                }

                if (isSameWallIndexes)
                {
                    UpdateZAxisVisibility();
                    return;
                }
            }
            
            // Update _usedWallIndexes to remember used walls
            for (var i = 0; i < 4; i++)
            {
                _usedWallIndexes[i] = _boxWallsInfos[i].startCornerIndex;
            }

            // Assign XAxis
            int xWallIndex = _boxWallsInfos[0].isAlongX == false ? 1 : 0; // true - is x axis; false - is z axis
            // Of the nearest two walls, the one along X takes XAxis1 on bottom corners; of the
            // farthest two, the one along X takes XAxis2 on top corners. Example: sorted isAlongX
            // values true, false, false, true give xWallIndex 0 and xWallIndex2 3.
            int xWallIndex2 = _boxWallsInfos[2].isAlongX ? 2 : 3; // true - is x axis; false - is z axis

            XAxis1.AxisStartPosition = _boxCorners[_boxWallsInfos[xWallIndex].startCornerIndex];
            XAxis1.AxisEndPosition = _boxCorners[_boxWallsInfos[xWallIndex].endCornerIndex];

            XAxis2.AxisStartPosition = _boxBackCorners[_boxWallsInfos[xWallIndex2].startCornerIndex];
            XAxis2.AxisEndPosition = _boxBackCorners[_boxWallsInfos[xWallIndex2].endCornerIndex];

            // Assign YAxis
            int yWallIndex = _boxWallsInfos[0].isAlongX != false ? 1 : 0; // true - is x axis; false - is z axis
            // The remaining Z-direction walls take YAxis1 (nearest, bottom corners) and YAxis2
            // (farthest, top corners). With the same example, yWallIndex is 1 and yWallIndex2 is
            // 2.
            int yWallIndex2 = _boxWallsInfos[2].isAlongX ? 3 : 2; // true - is x axis; false - is z axis

            YAxis1.AxisStartPosition = _boxCorners[_boxWallsInfos[yWallIndex].startCornerIndex];
            YAxis1.AxisEndPosition = _boxCorners[_boxWallsInfos[yWallIndex].endCornerIndex];

            YAxis2.AxisStartPosition = _boxBackCorners[_boxWallsInfos[yWallIndex2].startCornerIndex];
            YAxis2.AxisEndPosition = _boxBackCorners[_boxWallsInfos[yWallIndex2].endCornerIndex];

            // Assign ZAxis
            _cameraClosestCornerIndex = (closestCornerIndex + 3) % 4;
            _cameraFarestCornerIndex = (closestCornerIndex + 1) % 4;

            // The vertical axes sit on the two bottom corners next to the nearest corner, not on
            // that corner itself. For example, nearest corner 0 puts ZAxis1 at corner 3 and ZAxis2
            // at corner 1.
            ZAxis1.AxisStartPosition = _boxCorners[_cameraClosestCornerIndex];
            ZAxis1.AxisEndPosition = _boxBackCorners[_cameraClosestCornerIndex];

            ZAxis2.AxisStartPosition = _boxCorners[_cameraFarestCornerIndex];
            ZAxis2.AxisEndPosition = _boxBackCorners[_cameraFarestCornerIndex];

            // A forced layout shows both Z axes; UpdateZAxisVisibility may then hide one when
            // labels are overlays.
            if (forceUpdate)
            {
                ZAxis1.IsVisible = true;
                ZAxis2.IsVisible = true;
            }

            // In sorted order these are the two farthest walls, which get wire edges and Z
            // connection lines.
            _visibleWallIndexes.Clear();
            _visibleWallIndexes.Add(2);
            _visibleWallIndexes.Add(3);

            UpdateZAxisVisibility();
        }
        else if (usedStrategy == AxisShowingStrategies.LeftmostAxis || usedStrategy == AxisShowingStrategies.RightmostAxis)
        {
            // Finds the bottom corners with the smallest and largest screen X. The strict
            // comparisons keep the lower index on ties.
            double minimumXPosition = _boxCornersScreenPositions[0].X;
            var minimumCornerIndex = 0;

            double maximumXPosition = minimumXPosition; // at start both are the same
            var maximumCornerIndex = 0;

            for (var i = 1; i < 4; i++)
            {
                double currentXPosition = _boxCornersScreenPositions[i].X;

                if (currentXPosition < minimumXPosition)
                {
                    minimumXPosition = currentXPosition;
                    minimumCornerIndex = i;
                }

                if (currentXPosition > maximumXPosition)
                {
                    maximumXPosition = currentXPosition;
                    maximumCornerIndex = i;
                }
            }

            // If the used corners are the same then there is no need to change axes
            if (!forceUpdate)
            {
                // The layout is left unchanged when the corner that decides it is the one used
                // last time; the other corner is not checked.
                if ((usedStrategy == AxisShowingStrategies.LeftmostAxis && minimumCornerIndex == _cameraClosestCornerIndex) ||
                     (usedStrategy == AxisShowingStrategies.RightmostAxis && maximumCornerIndex == _cameraFarestCornerIndex))
                {
                    // No need to change the visibility and axes
                    return;
                }
            }

            // In both modes ZAxis1 goes to the leftmost bottom corner and ZAxis2 to the rightmost.
            _cameraClosestCornerIndex = minimumCornerIndex;
            _cameraFarestCornerIndex = maximumCornerIndex;

            ZAxis1.AxisStartPosition = _boxCorners[_cameraClosestCornerIndex];
            ZAxis1.AxisEndPosition = _boxBackCorners[_cameraClosestCornerIndex];

            ZAxis2.AxisStartPosition = _boxCorners[_cameraFarestCornerIndex];
            ZAxis2.AxisEndPosition = _boxBackCorners[_cameraFarestCornerIndex];

            int firstWallIndex, secondWallIndex;
            if (usedStrategy == AxisShowingStrategies.LeftmostAxis)
            {
                // Visibility is set only on a forced layout. Later camera moves leave it as it is,
                // and UpdateZAxisVisibility is not called in these modes.
                if (forceUpdate)
                {
                    ZAxis1.IsVisible = true;
                    ZAxis2.IsVisible = false;
                }

                // Takes the two edges leaving the leftmost corner in increasing index order.
                // Example: corner 3 gives edges (3,0) and (0,1). FindEdgeIndex finds each edge
                // regardless of its direction or sort position.
                int cornerIndex1 = minimumCornerIndex;
                int cornerIndex2 = (minimumCornerIndex + 1) % 4;

                firstWallIndex = AxisEdge.FindEdgeIndex(_boxWallsInfos, cornerIndex1, cornerIndex2);

                cornerIndex1 = cornerIndex2;
                cornerIndex2 = (cornerIndex1 + 1) % 4;

                secondWallIndex = AxisEdge.FindEdgeIndex(_boxWallsInfos, cornerIndex1, cornerIndex2);
            }
            else
            {
                if (forceUpdate)
                {
                    ZAxis1.IsVisible = false;
                    ZAxis2.IsVisible = true;
                }

                // The rightmost corner walks backwards instead: corner 1 gives edges (1,0) and
                // (0,3).
                int cornerIndex1 = maximumCornerIndex;
                int cornerIndex2 = (maximumCornerIndex + 3) % 4;

                firstWallIndex = AxisEdge.FindEdgeIndex(_boxWallsInfos, cornerIndex1, cornerIndex2);

                cornerIndex1 = cornerIndex2;
                cornerIndex2 = (cornerIndex1 + 3) % 4;

                secondWallIndex = AxisEdge.FindEdgeIndex(_boxWallsInfos, cornerIndex1, cornerIndex2);
            }

            // Set XAxis
            int xWallIndex, yWallIndex;
            // Of the two edges found, the one along X carries XAxis1 and the other carries YAxis1,
            // both on bottom corners.
            if (_boxWallsInfos[firstWallIndex].isAlongX)
            {
                xWallIndex = firstWallIndex;
                yWallIndex = secondWallIndex;
            }
            else
            {
                xWallIndex = secondWallIndex;
                yWallIndex = firstWallIndex;
            }

            XAxis1.AxisStartPosition = _boxCorners[_boxWallsInfos[xWallIndex].startCornerIndex];
            XAxis1.AxisEndPosition = _boxCorners[_boxWallsInfos[xWallIndex].endCornerIndex];

            // XAxis2 goes on the top corners of the parallel wall across the box. xWallIndex now
            // names that wall and is reused below.
            xWallIndex = AxisEdge.FindOppositeEdgeIndex(_boxWallsInfos, xWallIndex);
            XAxis2.AxisStartPosition = _boxBackCorners[_boxWallsInfos[xWallIndex].startCornerIndex];
            XAxis2.AxisEndPosition = _boxBackCorners[_boxWallsInfos[xWallIndex].endCornerIndex];

            // Set YAxis
            YAxis1.AxisStartPosition = _boxCorners[_boxWallsInfos[yWallIndex].startCornerIndex];
            YAxis1.AxisEndPosition = _boxCorners[_boxWallsInfos[yWallIndex].endCornerIndex];

            yWallIndex = AxisEdge.FindOppositeEdgeIndex(_boxWallsInfos, yWallIndex);
            YAxis2.AxisStartPosition = _boxBackCorners[_boxWallsInfos[yWallIndex].startCornerIndex];
            YAxis2.AxisEndPosition = _boxBackCorners[_boxWallsInfos[yWallIndex].endCornerIndex];

            // The walls across from the axis walls get wire edges and Z connection lines.
            _visibleWallIndexes.Clear();
            _visibleWallIndexes.Add(xWallIndex);
            _visibleWallIndexes.Add(yWallIndex);
        }

        // Label sides depend on the new positions. The direction check runs again, then the lines
        // are rebuilt from the chosen walls and axes.
        UpdateWallsAAndB();
        CalculateCorrectRightDirectionToVisibleAxes();
        CreateWireBoxLines();
        UpdateConnectionLines();

        _lastAxisShowingStrategy = usedStrategy;
    }

    private void UpdateZAxisVisibility()
    {
        if (Is3DTextShown) // when 3D axes are shown always show Z axes
            return;

        // ZAxis1 shows when its corner is left of the next corner on screen; ZAxis2 shows when its
        // corner is right of that same corner. Example in FrontFacingPlanes with nearest corner 0:
        // ZAxis1 at corner 3 shows if corner 3 projects left of corner 0, and ZAxis2 at corner 1
        // shows if corner 1 projects right of it.
        double zAxis1ScreenX = _boxCornersScreenPositions[_cameraClosestCornerIndex].X;
        double zAxis2ScreenX = _boxCornersScreenPositions[(_cameraClosestCornerIndex + 1) % 4].X;

        ZAxis1.IsVisible = zAxis1ScreenX < zAxis2ScreenX;

        double zAxis3ScreenX = _boxCornersScreenPositions[_cameraFarestCornerIndex].X;

        ZAxis2.IsVisible = zAxis3ScreenX > zAxis2ScreenX;
    }

    /// <summary>
    /// Chooses each axis's label side so labels face away from the box. The axis midpoint minus the
    /// box center is projected onto the axis right direction. Example: center (0,0,0), XAxis1 from
    /// (-50,-50,50) to (50,-50,50) with right direction (0,0,1) gives a dot product of 50, so
    /// labels render on the right side, toward +Z.
    /// </summary>
    private void UpdateWallsAAndB()
    {
        Point3D centerPosition = CenterPosition;

        foreach (var axis in Children.OfType<BaseAxisWithLabelsVisual3D>())
        {
            Point3D startPosition = axis.AxisStartPosition;
            Point3D endPosition = axis.AxisEndPosition;

            double dotProduct = Vector3D.DotProduct(new Point3D((startPosition.X + endPosition.X) * 0.5, (startPosition.Y + endPosition.Y) * 0.5, (startPosition.Z + endPosition.Z) * 0.5) - centerPosition, axis.RightDirectionVector3D);

            axis.IsRenderingOnRightSideOfAxis = dotProduct >= 0; // >= to take care if the dotProduct is 0
        }
    }

    /// <summary>
    /// Points the Z axes' labels along whichever of X or Z lies more across the view. Example: look
    /// direction (0,0,-1) gives |dot2| = 1, not below |dot1| = 0, so the direction becomes (1,0,0);
    /// looking along (1,0,0) gives (0,0,1). Label sides are recomputed only when the direction
    /// changes.
    /// </summary>
    private void CalculateCorrectRightDirectionToVisibleAxes()
    {
        BaseCamera usedCamera = Camera;

        if (usedCamera == null)
            return;

        var cameraLookDirection = usedCamera.LookDirection;

        var testVector1 = new Vector3D(1, 0, 0);
        var testVector2 = new Vector3D(0, 0, 1);

        double dotProduct1 = Vector3D.DotProduct(testVector1, cameraLookDirection);
        double dotProduct2 = Vector3D.DotProduct(testVector2, cameraLookDirection);

        if (Math.Abs(dotProduct2) < Math.Abs(dotProduct1))
        {
            if (ZAxis1.RightDirectionVector3D != testVector2) // only if different, set the new direction and update axes
            {
                ZAxis1.RightDirectionVector3D = testVector2;
                ZAxis2.RightDirectionVector3D = testVector2;
                UpdateWallsAAndB();
            }
        }
        else
        {
            if (ZAxis1.RightDirectionVector3D != testVector1) // only if different, set the new direction and update axes
            {
                ZAxis1.RightDirectionVector3D = testVector1;
                ZAxis2.RightDirectionVector3D = testVector1;
                UpdateWallsAAndB();
            }
        }
    }

    /// <summary>
    /// Rebuilds the wire edges from scratch; each pair of added positions forms one segment. The
    /// bottom edges come from the bottom rectangle.
    /// </summary>
    private void CreateWireBoxLines()
    {
        Point3DCollection lineLinesPositions = _wireBoxLinesVisual3D.Positions;
        lineLinesPositions.Clear();

        // Closed box: four top edges plus four vertical edges, which is 16 positions.
        if (IsWireBoxFullyClosed)
        {
            // create two lines for each corner - one on the top and one vertical
            for (var i = 0; i < 4; i++)
            {
                lineLinesPositions.Add(_boxBackCorners[i]);
                lineLinesPositions.Add(_boxBackCorners[(i + 1) % 4]);

                lineLinesPositions.Add(_boxCorners[i]);
                lineLinesPositions.Add(_boxBackCorners[i]);
            }

            return;
        }

        // parts marks corners whose vertical edge is already added, so a corner shared by two
        // walls gets one vertical. Two adjacent walls give two top edges and three verticals. When
        // _visibleWallIndexes is empty, nothing is drawn.
        var parts = new bool[4];

        for (var i = 0; i < _visibleWallIndexes.Count; i++)
        {
            int wallIndex = _visibleWallIndexes[i];

            int startCornerIndex = _boxWallsInfos[wallIndex].startCornerIndex;
            int endCornerIndex = _boxWallsInfos[wallIndex].endCornerIndex;

            lineLinesPositions.Add(_boxBackCorners[startCornerIndex]);
            lineLinesPositions.Add(_boxBackCorners[endCornerIndex]);

            if (!parts[startCornerIndex])
            {
                lineLinesPositions.Add(_boxCorners[startCornerIndex]);
                lineLinesPositions.Add(_boxBackCorners[startCornerIndex]);

                parts[startCornerIndex] = true;
            }

            if (!parts[endCornerIndex])
            {
                lineLinesPositions.Add(_boxCorners[endCornerIndex]);
                lineLinesPositions.Add(_boxBackCorners[endCornerIndex]);

                parts[endCornerIndex] = true;
            }
        }
    }

    /// <summary>
    /// Rebuilds all connection lines into one collection. The X and Y pairs come first, then
    /// horizontal lines on the visible walls at each inner major tick of ZAxis1.
    /// </summary>
    private void UpdateConnectionLines()
    {
        Point3DCollection connectionLinesPositions = _backConnectionLinesVisual3D.Positions;
        connectionLinesPositions.Clear();

        if (ShowXAxisConnectionLines)
            UpdConLinesFor2Axes(XAxis1, XAxis2, ShowBottomConnectionLines, ShowBackConnectionLines);

        if (ShowYAxisConnectionLines)
            UpdConLinesFor2Axes(YAxis1, YAxis2, ShowBottomConnectionLines, ShowBackConnectionLines);

        if (!ShowZAxisConnectionLines)
            return;

        Point3D connectionToZAxisStartPosition = ZAxis1.AxisStartPosition;
        Vector3D axisVector = ZAxis1.AxisEndPosition - connectionToZAxisStartPosition;

        // The range runs from the smaller of MinimumValue and MaximumValue up to
        // GetUsedMaximumValue.
        double axisMinimumValue = Math.Min(ZAxis1.MinimumValue, ZAxis1.MaximumValue);
        double axisUsedDataRange = ZAxis1.GetUsedMaximumValue() - axisMinimumValue;

        double[] majorTickValues = ZAxis1.GetMajorTickValues();
        foreach (double majorTickValue in majorTickValues)
        {
            // Ticks at the ends map to 0 or 1 and would lie on box edges, so they are skipped.
            // Example: range 0 to 100 on a 100-high axis puts tick 25 at relative 0.25, giving
            // tickVector (0,25,0).
            double relativeValue = (majorTickValue - axisMinimumValue) / axisUsedDataRange;
            if (MathUtils.IsZero(relativeValue) || MathUtils.IsOne(relativeValue))
                continue;

            Vector3D tickVector = relativeValue * axisVector;

            for (var i = 0; i < _visibleWallIndexes.Count; i++)
            {
                int wallIndex = _visibleWallIndexes[i];

                int startCornerIndex = _boxWallsInfos[wallIndex].startCornerIndex;
                int endCornerIndex = _boxWallsInfos[wallIndex].endCornerIndex;

                // Each visible wall gets a line along its bottom edge, raised by tickVector.
                Point3D connectionLineStartPosition = _boxCorners[startCornerIndex] + tickVector;
                Point3D connectionLineEndPosition = _boxCorners[endCornerIndex] + tickVector;

                connectionLinesPositions.Add(connectionLineStartPosition);
                connectionLinesPositions.Add(connectionLineEndPosition);
            }
        }
    }

    /// <summary>
    /// Adds lines for one parallel axis pair: axis1 lies on the bottom of a near wall and axis2 on
    /// the top of the opposite wall. Each inner tick gets a floor line from axis1 to the point
    /// under axis2 and a vertical line up to axis2. The tick vector of axis1 fits axis2 only
    /// because both run in the same direction.
    /// </summary>
    private void UpdConLinesFor2Axes(BaseAxisWithLabelsVisual3D axis1, BaseAxisWithLabelsVisual3D axis2, bool showBottomConnectionLines, bool showBackConnectionLines)
    {
        Point3DCollection connectionLinesPositions = _backConnectionLinesVisual3D.Positions;

        Point3D connectionToAxis1StartPosition = axis1.AxisStartPosition;
        Point3D connectionToAxis2StartPosition = axis2.AxisStartPosition;

        Point3D closeBottomStartPosition;

        // closeBottomStartPosition is the floor point under axis2's start. Example: XAxis1
        // starting at (-50,-50,50) and XAxis2 starting at (-50,50,-50) share X, giving
        // (-50,-50,-50). For axes that share Z instead, axis2's X is taken.
        if (MathUtils.IsSame(connectionToAxis1StartPosition.X, connectionToAxis2StartPosition.X))
            closeBottomStartPosition = new Point3D(connectionToAxis1StartPosition.X, connectionToAxis1StartPosition.Y, connectionToAxis2StartPosition.Z);
        else
            closeBottomStartPosition = new Point3D(connectionToAxis2StartPosition.X, connectionToAxis1StartPosition.Y, connectionToAxis1StartPosition.Z);

        Vector3D axisVector = axis1.AxisEndPosition - connectionToAxis1StartPosition;

        double[] majorTickValues = axis1.GetMajorTickValues();

        double axisMinimumValue = Math.Min(axis1.MinimumValue, axis1.MaximumValue);
        double axisUsedDataRange = axis1.GetUsedMaximumValue() - axisMinimumValue;

        for (var i = 0; i < majorTickValues.Length; i++)
        {
            double relativeValue = (majorTickValues[i] - axisMinimumValue) / axisUsedDataRange;
            if (MathUtils.IsZero(relativeValue) || MathUtils.IsOne(relativeValue))
                continue;

            Vector3D tickVector = relativeValue * axisVector;

            // Example with the X axes above and a tick at relative 0.5: tickVector is (50,0,0),
            // the floor line runs from (0,-50,50) to (0,-50,-50), and the back line from
            // (0,-50,-50) to (0,50,-50).
            Point3D connectionLineToAxis1StartPosition = connectionToAxis1StartPosition + tickVector;
            Point3D connectionLineToAxis1EndPosition = closeBottomStartPosition + tickVector;
            Point3D connectionLineToAxis2EndPosition = connectionToAxis2StartPosition + tickVector;

            if (showBottomConnectionLines)
            {
                connectionLinesPositions.Add(connectionLineToAxis1StartPosition);
                connectionLinesPositions.Add(connectionLineToAxis1EndPosition);
            }

            if (showBackConnectionLines)
            {
                connectionLinesPositions.Add(connectionLineToAxis1EndPosition);
                connectionLinesPositions.Add(connectionLineToAxis2EndPosition);
            }
        }
    }

    protected static void OnPositionSizePropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        ((AxesBoxVisual3D)obj).UpdatePropertiesInChildVisuals();
    }

    protected static void OnConnectionLinesPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        var axesBox = (AxesBoxVisual3D)obj;
        // Screen positions are refreshed before the connection lines are rebuilt.
        axesBox.UpdateCornerScreenPositions();
        axesBox.UpdateConnectionLines();
    }

    /// <summary>
    /// Forwards the changed property to every current axis. Line thickness and color also go to the
    /// bottom rectangle and wire lines; connection lines use their own properties.
    /// </summary>
    protected static void OnAxesPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        var axesBox = (AxesBoxVisual3D)obj;
        BaseAxisWithLabelsVisual3D[] allAxes = axesBox._allAxes;
        foreach (BaseAxisWithLabelsVisual3D axis in allAxes)
        {
            axis.SetValue(args.Property, args.NewValue);
        }

        if (args.Property == AxisLineThicknessProperty)
        {
            axesBox.BottomRectangleVisual3D.LineThickness = (double)args.NewValue;
            axesBox.WireBoxLinesVisual3D.LineThickness = (double)args.NewValue;
        }
        else if (args.Property == AxisLineColorProperty)
        {
            axesBox.BottomRectangleVisual3D.LineColor = (Color)args.NewValue;
            axesBox.WireBoxLinesVisual3D.LineColor = (Color)args.NewValue;
        }
    }

    /// <summary>
    /// Accepts any finite double of zero or more. NaN, infinities, negatives and non-double values
    /// fail validation.
    /// </summary>
    protected static bool ValidatePositiveNumberPropertyValue(object value)
    {
        if (value is double doubleValue)
        {
            if (!double.IsNaN(doubleValue) && !double.IsInfinity(doubleValue))
                return doubleValue >= 0;
        }

        return false;
    }


    /// <summary>
    /// Gives Camera to every axis and, when automatic subscription is on, handles its CameraChanged
    /// event and the viewport size. A previous subscription is removed first, so OnCameraChanged is
    /// attached only once even when the same camera is set again. Only with automatic subscription
    /// off does the same camera keep its existing handler.
    /// </summary>
    private void SubscribeToCameraChanges()
    {
        BaseCamera camera = Camera;

        if (_usedCamera != null)
        {
            if (_usedCamera == camera && !IsAutomaticallySubscribedToCameraChanges)
                return;

            UnSubscribeFromCameraChanges();
        }

        for (var i = 0; i < _allAxes.Length; i++)
        {
            _allAxes[i].Camera = camera;
        }

        if (camera != null && IsAutomaticallySubscribedToCameraChanges)
        {
            camera.CameraChanged += new BaseCamera.CameraChangedRoutedEventHandler(OnCameraChanged);
            _usedCamera = camera;
            // Runs a first layout at once instead of waiting for a camera change.
            Update();

            SubscribeToViewport3DSizeChanged();
        }
    }

    private void UnSubscribeFromCameraChanges()
    {
        if (_usedCamera == null)
            return;

        _usedCamera.CameraChanged -= new BaseCamera.CameraChangedRoutedEventHandler(OnCameraChanged);
        _usedCamera = null;
        // Clearing the flag also stops OnCameraChanged from retrying the viewport subscription.
        _subscribeViewport3DIfCameraIsNull = false;
    }

    /// <summary>
    /// Subscribes to the size of the camera's TargetViewport3D. If there is no camera or viewport
    /// yet, the retry flag stays set and OnCameraChanged calls this method again.
    /// </summary>
    private void SubscribeToViewport3DSizeChanged()
    {
        // If we already subscribed, then unsubscribe
        if (_usedViewport3D != null)
            UnSubscribeToViewport3DSizeChanged();

        _subscribeViewport3DIfCameraIsNull = true;

        BaseCamera camera = Camera;
        if (camera != null)
        {
            Viewport3D viewport3D = camera.TargetViewport3D;
            if (viewport3D != null)
            {
                viewport3D.SizeChanged += Viewport3D_SizeChanged;
                _usedViewport3D = viewport3D;

                _subscribeViewport3DIfCameraIsNull = false;
            }
        }
    }

    private void UnSubscribeToViewport3DSizeChanged()
    {
        if (_usedViewport3D == null)
            return;

        _usedViewport3D.SizeChanged -= new SizeChangedEventHandler(Viewport3D_SizeChanged);
        _usedViewport3D = null;
    }

    private void Viewport3D_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // A resize moves the corners' screen positions, which the leftmost/rightmost layout and
        // Z-axis visibility depend on.
        Update();
    }

    private void OnCameraChanged(object sender, CameraChangedRoutedEventArgs e)
    {
        if (_subscribeViewport3DIfCameraIsNull)
            // try to subscribe again
            SubscribeToViewport3DSizeChanged();

        Update();
    }

    /// <summary>
    /// Releases the subscribed camera and viewport events and disposes the axes.
    /// </summary>
    public void Dispose()
    {
        // Exceptions during cleanup are swallowed, and the axes are left in Children.
        try
        {
            UnSubscribeFromCameraChanges();
            UnSubscribeToViewport3DSizeChanged();

            if (_allAxes != null)
            {
                IDisposable[] disposables = _allAxes.OfType<IDisposable>().ToArray();
                foreach (IDisposable disposable in disposables)
                    disposable.Dispose();
            }
        }
        catch
        {
            // ignored
        }
    }
}
