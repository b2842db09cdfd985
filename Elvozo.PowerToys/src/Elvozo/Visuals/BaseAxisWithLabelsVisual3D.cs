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

// ReSharper disable once CheckNamespace
namespace Elvozo.Visuals;

/// <summary>
/// Base axis with labels visual 3D object
/// </summary>
public abstract class BaseAxisWithLabelsVisual3D : ContentVisual3D
{
    #region Dependency Properties Definitions
    // ReSharper disable InconsistentNaming

    /// <summary>
    /// Defines the Camera dependency property
    /// </summary>
    public static readonly DependencyProperty CameraProperty = DependencyProperty.Register("Camera",
        typeof(BaseCamera),
        typeof(BaseAxisWithLabelsVisual3D),
        new PropertyMetadata(null, OnCameraPropertyChanged));
    
    /// <summary>
    /// Define AxisStartPosition dependency property
    /// </summary>
    public static readonly DependencyProperty AxisStartPositionProperty = DependencyProperty.Register("AxisStartPosition",
        typeof(Point3D),
        typeof(BaseAxisWithLabelsVisual3D),
        new PropertyMetadata(new Point3D(0, 0, 0), OnTicksSettingsChanged));

    /// <summary>
    /// Defines AxisEndPosition dependency property
    /// </summary>
    public static readonly DependencyProperty AxisEndPositionProperty = DependencyProperty.Register("AxisEndPosition",
        typeof(Point3D),
        typeof(BaseAxisWithLabelsVisual3D),
        new PropertyMetadata(new Point3D(0, 100, 0), OnTicksSettingsChanged));

    /// <summary>
    /// Defines RightDirectionVector3D dependency property
    /// </summary>
    public static readonly DependencyProperty RightDirectionVector3DProperty = DependencyProperty.Register("RightDirectionVector3D",
        typeof(Vector3D),
        typeof(BaseAxisWithLabelsVisual3D),
        new PropertyMetadata(new Vector3D(1, 0, 0), OnTicksSettingsChanged));

    /// <summary>
    /// Defines IsRenderingOnRightSideOfAxis dependency property
    /// </summary>
    public static readonly DependencyProperty IsRenderingOnRightSideOfAxisProperty = DependencyProperty.Register("IsRenderingOnRightSideOfAxis",
        typeof(bool),
        typeof(BaseAxisWithLabelsVisual3D),
        new PropertyMetadata(false, OnTicksSettingsChanged));

    /// <summary>
    /// Defines AxisLineThickness dependency property
    /// </summary>
    public static readonly DependencyProperty AxisLineThicknessProperty = DependencyProperty.Register("AxisLineThickness",
        typeof(double),
        typeof(BaseAxisWithLabelsVisual3D),
        new PropertyMetadata(2.0, OnLinePropertyChanged),
        ValidatePositiveNumberPropertyValue);

    /// <summary>
    /// Defines AxisLineColor dependency property
    /// </summary>
    public static readonly DependencyProperty AxisLineColorProperty = DependencyProperty.Register("AxisLineColor",
        typeof(Color),
        typeof(BaseAxisWithLabelsVisual3D),
        new PropertyMetadata(Colors.Black, OnLinePropertyChanged));

    /// <summary>
    /// Defines MinimumValue dependency property
    /// </summary>
    public static readonly DependencyProperty MinimumValueProperty = DependencyProperty.Register("MinimumValue",
        typeof(double),
        typeof(BaseAxisWithLabelsVisual3D),
        new PropertyMetadata(0.0, OnTicksSettingsChanged));

    /// <summary>
    /// Defines MaximumValue dependency property
    /// </summary>
    public static readonly DependencyProperty MaximumValueProperty = DependencyProperty.Register("MaximumValue",
        typeof(double),
        typeof(BaseAxisWithLabelsVisual3D),
        new PropertyMetadata(10.0, OnTicksSettingsChanged));

    /// <summary>
    /// Defines SnapMaximumValueToMajorTicks dependency property
    /// </summary>
    public static readonly DependencyProperty SnapMaximumValueToMajorTicksProperty = DependencyProperty.Register("SnapMaximumValueToMajorTicks",
        typeof(bool),
        typeof(BaseAxisWithLabelsVisual3D),
        new PropertyMetadata(true, OnTicksSettingsChanged));

    /// <summary>
    /// Defines MajorTicksStep dependency property
    /// </summary>
    public static readonly DependencyProperty MajorTicksStepProperty = DependencyProperty.Register("MajorTicksStep",
        typeof(double),
        typeof(BaseAxisWithLabelsVisual3D),
        new PropertyMetadata(1.0, OnTicksSettingsChanged),
        ValidateValidDoublePropertyValue);

    /// <summary>
    /// Defines MinorTicksStep dependency property
    /// </summary>
    public static readonly DependencyProperty MinorTicksStepProperty = DependencyProperty.Register("MinorTicksStep",
        typeof(double),
        typeof(BaseAxisWithLabelsVisual3D),
        new PropertyMetadata(0.5, OnTicksSettingsChanged), 
        ValidateValidDoublePropertyValue);

    /// <summary>
    /// Defines MajorTicksLength dependency property
    /// </summary>
    public static readonly DependencyProperty MajorTicksLengthProperty = DependencyProperty.Register("MajorTicksLength",
        typeof(double),
        typeof(BaseAxisWithLabelsVisual3D),
        new PropertyMetadata(5.0, OnTicksSettingsChanged),
        ValidateValidDoublePropertyValue);

    /// <summary>
    /// Defines MinorTicksLength dependency property
    /// </summary>
    public static readonly DependencyProperty MinorTicksLengthProperty = DependencyProperty.Register("MinorTicksLength",
        typeof(double),
        typeof(BaseAxisWithLabelsVisual3D),
        new PropertyMetadata(2.5, OnTicksSettingsChanged),
        ValidateValidDoublePropertyValue);

    /// <summary>
    /// Defines TicksLineThickness dependency property
    /// </summary>
    public static readonly DependencyProperty TicksLineThicknessProperty = DependencyProperty.Register("TicksLineThickness",
        typeof(double),
        typeof(BaseAxisWithLabelsVisual3D),
        new PropertyMetadata(1.0, OnTicksMultiLinePropertyChanged),
        ValidatePositiveNumberPropertyValue);

    /// <summary>
    /// Defines TicksLineColor dependency property
    /// </summary>
    public static readonly DependencyProperty TicksLineColorProperty = DependencyProperty.Register("TicksLineColor",
        typeof(Color),
        typeof(BaseAxisWithLabelsVisual3D),
        new PropertyMetadata(Colors.Black, OnTicksMultiLinePropertyChanged));

    /// <summary>
    /// Defines ValueDisplayFormatString dependency property
    /// </summary>
    public static readonly DependencyProperty ValueDisplayFormatStringProperty = DependencyProperty.Register("ValueDisplayFormatString",
        typeof(string),
        typeof(BaseAxisWithLabelsVisual3D),
        new PropertyMetadata("F2", OnTicksSettingsChanged));

    /// <summary>
    /// Defines ValueLabelsFontSize dependency property
    /// </summary>
    public static readonly DependencyProperty ValueLabelsFontSizeProperty = DependencyProperty.Register("ValueLabelsFontSize",
        typeof(double),
        typeof(BaseAxisWithLabelsVisual3D),
        new PropertyMetadata(6.0, OnValueLabelsFontSettingsChanged),
        ValidatePositiveNumberPropertyValue);

    /// <summary>
    /// Defines ValueLabelsFontWeight dependency property
    /// </summary>
    public static readonly DependencyProperty ValueLabelsFontWeightProperty = DependencyProperty.Register("ValueLabelsFontWeight",
        typeof(FontWeight),
        typeof(BaseAxisWithLabelsVisual3D),
        new PropertyMetadata(FontWeights.Normal, OnValueLabelsFontSettingsChanged));

    /// <summary>
    /// Defines ValueLabelsBrush dependency property
    /// </summary>
    public static readonly DependencyProperty ValueLabelsBrushProperty = DependencyProperty.Register("ValueLabelsBrush",
        typeof(Brush),
        typeof(BaseAxisWithLabelsVisual3D),
        new PropertyMetadata(Brushes.Black, OnValueLabelsFontSettingsChanged));

    /// <summary>
    /// Defines ValueLabelsPadding dependency property
    /// </summary>
    public static readonly DependencyProperty ValueLabelsPaddingProperty = DependencyProperty.Register("ValueLabelsPadding",
        typeof(double),
        typeof(BaseAxisWithLabelsVisual3D),
        new PropertyMetadata(3.0, OnTicksSettingsChanged),
        ValidateValidDoublePropertyValue);

    /// <summary>
    /// Defines AxisTitleFontSize dependency property
    /// </summary>
    public static readonly DependencyProperty AxisTitleFontSizeSizeProperty = DependencyProperty.Register("AxisTitleFontSize",
        typeof(double),
        typeof(BaseAxisWithLabelsVisual3D),
        new PropertyMetadata(6.0, OnAxisTitleSettingsChanged),
        ValidatePositiveNumberPropertyValue);
    
    /// <summary>
    /// Define AxisTitleFontWeight dependency property
    /// </summary>
    public static readonly DependencyProperty AxisTitleFontWeightProperty = DependencyProperty.Register("AxisTitleFontWeight",
        typeof(FontWeight),
        typeof(BaseAxisWithLabelsVisual3D),
        new PropertyMetadata(FontWeights.Normal, OnAxisTitleSettingsChanged));

    /// <summary>
    /// Defines AxisTitleBrush dependency property
    /// </summary>
    public static readonly DependencyProperty AxisTitleBrushProperty = DependencyProperty.Register("AxisTitleBrush",
        typeof(Brush),
        typeof(BaseAxisWithLabelsVisual3D),
        new PropertyMetadata(Brushes.Black, OnAxisTitleSettingsChanged));

    /// <summary>
    /// Defines FontFamily dependency property.
    /// </summary>
    public static readonly DependencyProperty FontFamilyProperty = TextBlock.FontFamilyProperty.AddOwner(typeof(BaseAxisWithLabelsVisual3D),
            new FrameworkPropertyMetadata(SystemFonts.MessageFontFamily, OnFontFamilyPropertyChanged));

    /// <summary>
    /// Defines AxisTitle dependency property
    /// </summary>
    public static readonly DependencyProperty AxisTitleProperty = DependencyProperty.Register("AxisTitle",
        typeof(string),
        typeof(BaseAxisWithLabelsVisual3D),
        new PropertyMetadata("", OnAxisTitleSettingsChanged));

    /// <summary>
    /// Defines AxisTitlePadding dependency property
    /// </summary>
    public static readonly DependencyProperty AxisTitlePaddingProperty = DependencyProperty.Register("AxisTitlePadding",
        typeof(double),
        typeof(BaseAxisWithLabelsVisual3D),
        new PropertyMetadata(3.0, OnTicksSettingsChanged),
        ValidateValidDoublePropertyValue);
    
    // ReSharper restore InconsistentNaming
    #endregion

    protected List<double> majorTickValues;
    protected List<double> minorTickValues;
    protected List<string> valueLabels;

    protected List<Point3D> minorTickPositions;
    protected List<Point3D> majorTickPositions;
    protected List<Point3D> valueLabelPositions;

    protected bool useCustomMajorTickValues;
    protected bool useCustomMinorTickValues;
    protected bool useCustomValueLabels;

    private BaseCamera _subscribedCamera;
    private Viewport3D _subscribedViewport3D;
    private bool _subscribeViewport3DIfCameraIsNull;

    private bool _needsUpdateLabels;

    private CultureInfo _valueDisplayCulture;
    
    /// <summary>
    /// Gets or sets the Camera property (BaseCamera dependency property). 
    /// </summary>
    public BaseCamera Camera
    {
        get { return (BaseCamera)GetValue(CameraProperty); }
        set { SetValue(CameraProperty, value); }
    }

    protected static void OnCameraPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        var baseAxisWithLabelsVisual3D = (BaseAxisWithLabelsVisual3D)obj;
        baseAxisWithLabelsVisual3D.OnCameraPropertyChanged();
    }

    /// <summary>
    /// Gets or sets the AxisStartPosition dependency property.
    /// It specifies where the axis starts.
    /// </summary>
    public Point3D AxisStartPosition
    {
        get { return (Point3D)GetValue(AxisStartPositionProperty); }
        set { SetValue(AxisStartPositionProperty, value); }
    }

    /// <summary>
    /// Gets or sets the AxisEndPosition dependency property.
    /// </summary>
    public Point3D AxisEndPosition
    {
        get { return (Point3D)GetValue(AxisEndPositionProperty); }
        set { SetValue(AxisEndPositionProperty, value); }
    }

    /// <summary>
    /// Gets or sets the RightDirectionVector3D dependency property.
    /// It specifies the direction of ticks.
    /// </summary>
    public Vector3D RightDirectionVector3D
    {
        get { return (Vector3D)GetValue(RightDirectionVector3DProperty); }
        set { SetValue(RightDirectionVector3DProperty, value); }
    }

    /// <summary>
    /// Gets or sets the IsRenderingOnRightSideOfAxis dependency property.
    /// </summary>
    public bool IsRenderingOnRightSideOfAxis
    {
        get { return (bool)GetValue(IsRenderingOnRightSideOfAxisProperty); }
        set { SetValue(IsRenderingOnRightSideOfAxisProperty, value); }
    }

    /// <summary>
    /// Gets or sets the AxisLineThickness dependency property.
    /// </summary>
    public double AxisLineThickness
    {
        get { return (double)GetValue(AxisLineThicknessProperty); }
        set { SetValue(AxisLineThicknessProperty, value); }
    }

    /// <summary>
    /// Gets or sets the AxisLineColor dependency property.
    /// </summary>
    public Color AxisLineColor
    {
        get { return (Color)GetValue(AxisLineColorProperty); }
        set { SetValue(AxisLineColorProperty, value); }
    }

    /// <summary>
    /// Gets or sets the minimum value on the axis
    /// </summary>
    public double MinimumValue
    {
        get { return (double)GetValue(MinimumValueProperty); }
        set { SetValue(MinimumValueProperty, value); }
    }

    /// <summary>
    /// Gets or sets the maximum value on the axis
    /// </summary>
    public double MaximumValue
    {
        get { return (double)GetValue(MaximumValueProperty); }
        set { SetValue(MaximumValueProperty, value); }
    }

    /// <summary>
    /// Gets or sets the SnapMaximumValueToMajorTicks dependency property
    /// </summary>
    public bool SnapMaximumValueToMajorTicks
    {
        get { return (bool)GetValue(SnapMaximumValueToMajorTicksProperty); }
        set { SetValue(SnapMaximumValueToMajorTicksProperty, value); }
    }

    /// <summary>
    /// Gets or sets the MajorTickStep dependency property.
    /// It specifies in which intervals the tick are displayes a long with the value labels.
    /// </summary>
    public double MajorTicksStep
    {
        get { return (double)GetValue(MajorTicksStepProperty); }
        set { SetValue(MajorTicksStepProperty, value); }
    }

    /// <summary>
    /// Gets or sets the MinorTicksStep dependency property.
    /// It specifies in which intervals the minor ticks are displayed.
    /// </summary>
    public double MinorTicksStep
    {
        get { return (double)GetValue(MinorTicksStepProperty); }
        set { SetValue(MinorTicksStepProperty, value); }
    }

    /// <summary>
    /// Gets or sets the MajorTicksLength dependency property.
    /// It specifies the ticks length in 3D units.
    /// </summary>
    public double MajorTicksLength
    {
        get { return (double)GetValue(MajorTicksLengthProperty); }
        set { SetValue(MajorTicksLengthProperty, value); }
    }

    /// <summary>
    /// Gets or sets the MinorTicksLength dependency property.
    /// It specifies the ticks length in 3D units.
    /// </summary>
    public double MinorTicksLength
    {
        get { return (double)GetValue(MinorTicksLengthProperty); }
        set { SetValue(MinorTicksLengthProperty, value); }
    }
    
    /// <summary>
    /// Gets or sets the TicksLineThickness dependency property.
    /// </summary>
    public double TicksLineThickness
    {
        get { return (double)GetValue(TicksLineThicknessProperty); }
        set { SetValue(TicksLineThicknessProperty, value); }
    }

    /// <summary>
    /// Gets or sets the TicksLineColor dependency property.
    /// </summary>
    public Color TicksLineColor
    {
        get { return (Color)GetValue(TicksLineColorProperty); }
        set { SetValue(TicksLineColorProperty, value); }
    }
    
    /// <summary>
    /// Gets or sets the ValueDisplayFormatString property.
    /// This string is used as FormatString format for the value labels.
    /// Please note that culture info is added automatically. Also, "{0:format}" does not need to be defined, so "F2" is a valid format string.
    /// </summary>
    /// <remarks>
    /// If not specified, the only parameter that must be specified in the given format is the {0} parameter,
    /// which represents the result object.
    /// </remarks>
    public string ValueDisplayFormatString
    {
        get { return (string)GetValue(ValueDisplayFormatStringProperty); }
        set { SetValue(ValueDisplayFormatStringProperty, value); }
    }

    /// <summary>
    /// Gets or sets the ValueLabelsFontSize dependency property.
    /// This dependency property specifies the font size for the value labels.
    /// </summary>
    public double ValueLabelsFontSize
    {
        get { return (double)GetValue(ValueLabelsFontSizeProperty); }
        set { SetValue(ValueLabelsFontSizeProperty, value); }
    }

    /// <summary>
    /// Gets or sets the ValueLabelsFontWeight dependency property.
    /// This dependency property specifies the font weight for the value labels.
    /// </summary>
    public FontWeight ValueLabelsFontWeight
    {
        get { return (FontWeight)GetValue(ValueLabelsFontWeightProperty); }
        set { SetValue(ValueLabelsFontWeightProperty, value); }
    }

    /// <summary>
    /// Gets or sets the ValueLabelsBrush dependency property.
    /// This dependency property specifies the font brush for the value labels.
    /// </summary>
    public Brush ValueLabelsBrush
    {
        get { return (Brush)GetValue(ValueLabelsBrushProperty); }
        set { SetValue(ValueLabelsBrushProperty, value); }
    }

    /// <summary>
    /// Gets or sets the ValueLabelsPadding property.
    /// This is the space between the ticks and the value displays in 3D units.
    /// </summary>
    public double ValueLabelsPadding
    {
        get { return (double)GetValue(ValueLabelsPaddingProperty); }
        set { SetValue(ValueLabelsPaddingProperty, value); }
    }

    /// <summary>
    /// Gets or sets the AxisTitleFontSize dependency property.
    /// This dependency property specifies the font size for the axis title.
    /// </summary>
    public double AxisTitleFontSize
    {
        get { return (double)GetValue(AxisTitleFontSizeSizeProperty); }
        set { SetValue(AxisTitleFontSizeSizeProperty, value); }
    }

    /// <summary>
    /// Gets or sets the AxisTitleFontWeight dependency property.
    /// This dependency property specifies the font weight for the axis title.
    /// </summary>
    public FontWeight AxisTitleFontWeight
    {
        get { return (FontWeight)GetValue(AxisTitleFontWeightProperty); }
        set { SetValue(AxisTitleFontWeightProperty, value); }
    }

    /// <summary>
    /// Gets or sets the AxisTitleBrush dependency property.
    /// This dependency property specifies the font brush for the axis title.
    /// </summary>
    public Brush AxisTitleBrush
    {
        get { return (Brush)GetValue(AxisTitleBrushProperty); }
        set { SetValue(AxisTitleBrushProperty, value); }
    }

    /// <summary>
    /// Gets or sets the FontFamily property
    /// </summary>
    public FontFamily FontFamily
    {
        get { return (FontFamily)GetValue(FontFamilyProperty); }
        set { SetValue(FontFamilyProperty, value); }
    }

    protected static void OnFontFamilyPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        var baseAxisWithLabelsVisual3D = (BaseAxisWithLabelsVisual3D)obj;
        baseAxisWithLabelsVisual3D.OnValueLabelsFontSettingsChanged(args);
        baseAxisWithLabelsVisual3D.OnAxisTitleSettingsChanged(args);
    }
    
    /// <summary>
    /// Gets or sets the AxisTitle dependency property.
    /// This property defines the text that is written next to the start of the axis.
    /// </summary>
    public string AxisTitle
    {
        get { return (string)GetValue(AxisTitleProperty); }
        set { SetValue(AxisTitleProperty, value); }
    }

    /// <summary>
    /// Gets or sets the AxisTitlePadding property.
    /// This defines the distance from the AxisTitle to the axis.
    /// </summary>
    public double AxisTitlePadding
    {
        get { return (double)GetValue(AxisTitlePaddingProperty); }
        set { SetValue(AxisTitlePaddingProperty, value); }
    }

    // ReSharper disable once InconsistentNaming
    /// <summary>
    /// Gets or sets ValueDisplayCulture property.
    /// This property specifies CultureInfo that is used to format the numeric values.
    /// If not specified, then the Thread.CurrentTread.CurrentCulture is used.
    /// </summary>
    public CultureInfo ValueDisplayCulture
    {
        get { return _valueDisplayCulture; }
        set
        {
            if (_valueDisplayCulture == value)
                return;
            
            _valueDisplayCulture = value;
            _needsUpdateLabels = true;
            
            Update();
        }
    }

    private LineVisual3D _axisLineVisual3D;
    /// <summary>
    /// Gets the axis LineVisual3D object
    /// </summary>
    public LineVisual3D AxisLineVisual3D
    {
        get { return _axisLineVisual3D; }
        private set { _axisLineVisual3D = value; }
    }

    private MultiLineVisual3D _ticksMultiLineVisual3D;

    /// <summary>
    /// Gets the ticks MultiLineVisual3D object
    /// </summary>
    public MultiLineVisual3D TicksMultiLineVisual3D
    {
        get { return _ticksMultiLineVisual3D; }
        private set { _ticksMultiLineVisual3D = value; }
    }

    private bool _isAutomaticallySubscribedToCameraChanges;

    /// <summary>
    /// Gets or sets the IsAutomaticallySubscribedToCameraChanges property.
    /// If the Camera is replaced with another one, this property and new camera is automatically subscribed to new camera change events.
    /// If set to false, then subscriptions must be done manually.
    /// </summary>
    public bool IsAutomaticallySubscribedToCameraChanges
    {
        get { return _isAutomaticallySubscribedToCameraChanges; }
        set { _isAutomaticallySubscribedToCameraChanges = value; }
    }

    public BaseAxisWithLabelsVisual3D() : this(null)
    {
    }
    
    public BaseAxisWithLabelsVisual3D(string name) : base(name)
    {
        IsAutomaticallySubscribedToCameraChanges = true;

        AxisLineVisual3D = new LineVisual3D()
        {
            StartPosition = (Point3D)AxisStartPositionProperty.DefaultMetadata.DefaultValue,
            EndPosition = (Point3D)AxisEndPositionProperty.DefaultMetadata.DefaultValue,
            LineThickness = (double)AxisLineThicknessProperty.DefaultMetadata.DefaultValue,
            LineColor = (Color)AxisLineColorProperty.DefaultMetadata.DefaultValue,
        };

        Children.Add(AxisLineVisual3D);

        TicksMultiLineVisual3D = new MultiLineVisual3D()
        {
            LineThickness = (double)TicksLineThicknessProperty.DefaultMetadata.DefaultValue,
            LineColor = (Color)TicksLineColorProperty.DefaultMetadata.DefaultValue,
            Positions = new Point3DCollection()
        };

        Children.Add(TicksMultiLineVisual3D);
    }

    public void Update()
    {
        if (isInitializing)
            return;

        bool updateValues = _needsUpdateLabels;

        if ((majorTickValues == null || valueLabels == null) || updateValues)
            UpdateTickValues();

        if ((majorTickPositions == null || valueLabelPositions == null) || updateValues)
            UpdateTicksMultiLinePositions();

        OnUpdate();
    }

    /// <summary>
    /// Rebuilds the visual object.
    /// </summary>
    protected abstract void OnUpdate();
    
    protected abstract void OnValueLabelsFontSettingsChanged(DependencyPropertyChangedEventArgs args);
    
    protected virtual void OnCameraChanged()
    {
    }

    protected virtual void OnViewport3DSizeChanged()
    {
    }

    protected abstract void OnAxisTitleSettingsChanged(DependencyPropertyChangedEventArgs args);

    protected abstract void OnTicksPositionsChanged();
    
    protected internal void CloneInt(BaseAxisWithLabelsVisual3D clone)
    {
        // copy dependency properties:
        var enumerator = GetLocalValueEnumerator();
        while (enumerator.MoveNext())
        {
            DependencyProperty property = enumerator.Current.Property;
            if (!property.ReadOnly)
                clone.SetValue(property, GetValue(property));
        }

        clone.ValueDisplayCulture = ValueDisplayCulture;
        clone.IsAutomaticallySubscribedToCameraChanges = IsAutomaticallySubscribedToCameraChanges;
        if (useCustomValueLabels)
            clone.SetCustomValueLabels(valueLabels.ToArray());
        if (useCustomMajorTickValues)
            clone.SetCustomMajorTickValues(majorTickValues.ToArray());
        if (useCustomMinorTickValues)
            clone.SetCustomMinorTickValues(minorTickValues.ToArray());
    }
    
    #region Get and Set Tick Values

    /// <summary>
    /// GetValueLabels method returns string[] array of all the text that are displayed as value labels near the ticks.
    /// </summary>
    /// <returns></returns>
    public string[] GetValueLabels()
    {
        UpdateTickValues();
        return valueLabels.ToArray();
    }

    /// <summary>
    /// SetCustomValueLabels enables specifying custom value labels for the ticks.
    /// </summary>
    /// <param name="customValueLabels">array of strings</param>
    /// <remarks>
    /// Note that when setter custom value labels, then all the labels must be specified in the array.
    /// </remarks>
    public void SetCustomValueLabels(string[] customValueLabels)
    {
        if (customValueLabels == null)
        {
            valueLabels.Clear();
        }
        else
        {
            valueLabels = customValueLabels.ToList();
        }

        useCustomValueLabels = true;
        
        UpdateTicksMultiLinePositions();
    }
    
    /// <summary>
    /// GetMajorTickValues method returns double[] array of all the values that represent major ticks positions.
    /// </summary>
    /// <returns></returns>
    public double[] GetMajorTickValues()
    {
        UpdateTickValues();
        return majorTickValues.ToArray();
    }
    
    /// <summary>
    /// SetCustomMajorTickValues enables specifying custom major tick values positions;
    /// </summary>
    /// <param name="customMajorTickValues">array of double values</param>
    /// <remarks>
    /// Note that when setting custom ick values, then all major tick values must be specified in the array.
    /// </remarks>
    public void SetCustomMajorTickValues(double[] customMajorTickValues)
    {
        if (customMajorTickValues == null)
        {
            majorTickValues.Clear();
        }
        else
        {
            majorTickValues = customMajorTickValues.ToList();
        }

        useCustomMajorTickValues = true;

        if (!useCustomValueLabels)
            UpdateTickValues(); // update value labels

        UpdateTicksMultiLinePositions();
    }
    
    /// <summary>
    /// GetMinorTickValues method returns double[] array of all the values that represent minor ticks positions.
    /// </summary>
    /// <returns></returns>
    public double[] GetMinorTickValues()
    {
        UpdateTickValues();
        return minorTickValues.ToArray();
    }

    /// <summary>
    /// SetCustomMinorTickValues enables specifying custom minor tick values positions;
    /// </summary>
    /// <param name="customMinorTickValues">array of double values</param>
    /// <remarks>
    /// Note that when setting custom ick values, then all minor tick values must be specified in the array.
    /// </remarks>
    public void SetCustomMinorTickValues(double[] customMinorTickValues)
    {
        if (customMinorTickValues == null)
        {
            minorTickValues.Clear();
        }
        else
        {
            minorTickValues = customMinorTickValues.ToList();
        }

        useCustomMinorTickValues = true;
        UpdateTicksMultiLinePositions();
    }

    /// <summary>
    /// Gets the maximum value that is used on the axis.
    /// When SnapMaximumValueToMajorTicks is true, the value is increased to the next major tick.
    /// </summary>
    /// <returns></returns>
    public double GetUsedMaximumValue()
    {
        double minValue = MinimumValue;
        double maxValue = MaximumValue;
        if (maxValue < minValue)
        {
            // swap min and max value
            double tmpValue = minValue;
            minValue = maxValue;
            maxValue = tmpValue;
        }

        if (SnapMaximumValueToMajorTicks && MajorTicksStep > 0)
        {
            double mod = (maxValue - minValue) % MajorTicksStep;
            if (!MathUtils.IsZero(mod))
                maxValue += MajorTicksStep - mod;
        }

        return maxValue;
    }

    /// <summary>
    /// Gets the relative position of the given value on the axis.
    /// The returned value will be in the [0 to 1] range where 0 is returned when the given absoluteValue is equal to MinimumValue; and 1 is returned for the MaximumValue.
    /// </summary>
    /// <param name="absoluteValue"></param>
    /// <returns></returns>
    public double GetRelativeValue(double absoluteValue)
    {
        var minValue = MinimumValue;
        var valuesRange = GetValuesRange();

        return (absoluteValue - minValue) / valuesRange;
    }
    #endregion


    protected static bool ValidatePositiveNumberPropertyValue(object value)
    {
        if (value is double && !double.IsNaN((double)value) && !double.IsInfinity((double)value))
        {
            var doubleValue = (double)value;
            return doubleValue >= 0;
        }

        return false;
    }

    protected static bool ValidateValidDoublePropertyValue(object value)
    {
        if (value is double && !double.IsNaN((double)value) && !double.IsInfinity((double)value))
            return true;

        return false;
    }

    protected static void OnLinePropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        var baseAxisWithLabelsVisual3D = (BaseAxisWithLabelsVisual3D)obj;

        if (args.Property == AxisLineThicknessProperty)
        {
            baseAxisWithLabelsVisual3D.AxisLineVisual3D.LineThickness = (double)args.NewValue;
        }
        else if (args.Property == AxisLineColorProperty)
        {
            baseAxisWithLabelsVisual3D.AxisLineVisual3D.LineColor = (Color)args.NewValue;
        }
    }
    
    protected static void OnTicksMultiLinePropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        var baseAxisWithLabelsVisual3D = (BaseAxisWithLabelsVisual3D)obj;

        if (args.Property == TicksLineThicknessProperty)
        {
            baseAxisWithLabelsVisual3D.TicksMultiLineVisual3D.LineThickness = (double)args.NewValue;
        }
        else if (args.Property == TicksLineColorProperty)
        {
            baseAxisWithLabelsVisual3D.TicksMultiLineVisual3D.LineColor = (Color)args.NewValue;
        }
    }

    protected static void OnTicksSettingsChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        var baseAxisWithLabelsVisual3D = (BaseAxisWithLabelsVisual3D)obj;

        if (args.Property == AxisStartPositionProperty)
            baseAxisWithLabelsVisual3D.AxisLineVisual3D.StartPosition = (Point3D)args.NewValue;
        else if (args.Property == AxisEndPositionProperty)
            baseAxisWithLabelsVisual3D.AxisLineVisual3D.EndPosition = (Point3D)args.NewValue;

        if (!baseAxisWithLabelsVisual3D.isInitializing)
        {
            baseAxisWithLabelsVisual3D.UpdateTickValues();
            baseAxisWithLabelsVisual3D.UpdateTicksMultiLinePositions();
        }
        else
        {
            baseAxisWithLabelsVisual3D._needsUpdateLabels = true;
        }
    }
    
    protected static void OnValueLabelsFontSettingsChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        var baseAxisWithLabelsVisual3D = (BaseAxisWithLabelsVisual3D)obj;
        baseAxisWithLabelsVisual3D.OnValueLabelsFontSettingsChanged(args);
    }
    
    protected static void OnAxisTitleSettingsChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        var baseAxisWithLabelsVisual3D = (BaseAxisWithLabelsVisual3D)obj;
        baseAxisWithLabelsVisual3D.OnAxisTitleSettingsChanged(args);
    }
    
    protected virtual void UpdateTickValues()
    {
        if (!useCustomMajorTickValues)
        {
            if (majorTickValues == null)
                majorTickValues = new List<double>();
            else
                majorTickValues.Clear();
        }

        if (!useCustomMinorTickValues)
        {
            if (minorTickValues == null)
                minorTickValues = new List<double>();
            else
                minorTickValues.Clear();
        }

        if (!useCustomValueLabels)
        {
            if (valueLabels == null)
                valueLabels = new List<string>();
            else
                valueLabels.Clear();
        }

        double majorTicksStep = MajorTicksStep;
        double minorTicksStep = MinorTicksStep;

        if (minorTicksStep >= majorTicksStep)
            minorTicksStep = 0; // Do not show minor ticks that would be too close to major ticks

        double valuesRange = GetValuesRange();

        if ((majorTicksStep <= 0 && minorTicksStep <= 0) || MathUtils.IsZero(valuesRange))
        {
            TicksMultiLineVisual3D.Positions.Clear();
            return;
        }

        double pos = 0;
        
        double minimumValue = MinimumValue;

        var valueDisplayFormatString = ValueDisplayFormatString;
        if (!valueDisplayFormatString.Contains("{0"))
        {
            valueDisplayFormatString = "{0:" + valueDisplayFormatString + "}";
        }
        
        var cultureInfo = ValueDisplayCulture;
        
        while (pos <= valuesRange)
        {
            bool isMajorTickValueAdded = false;

            double absoluteValue = pos + minimumValue;

            if (majorTicksStep > 0 && MathUtils.IsZero(pos % majorTicksStep))
            {
                if (!useCustomMajorTickValues)
                    majorTickValues.Add(absoluteValue);

                if (!useCustomValueLabels)
                {
                    string labelString = cultureInfo != null ? string.Format(cultureInfo, valueDisplayFormatString, absoluteValue) : string.Format(valueDisplayFormatString, absoluteValue);
                    valueLabels.Add(labelString);
                }

                isMajorTickValueAdded = true;
            }

            if (!isMajorTickValueAdded && minorTicksStep > 0 && !useCustomMinorTickValues)
            {
                minorTickValues.Add(absoluteValue); // minor ticks are added only if the value is not already added to majorTickValues
            }

            if (minorTicksStep > 0)
                pos += minorTicksStep; // pos is increased by MinorTicksStep so we can display all ticks
            else
                pos += majorTicksStep;
        }

        _needsUpdateLabels = false;
    }

    protected virtual void UpdateTicksMultiLinePositions()
    {
        if (isInitializing)
            return;

        if (majorTickValues == null || minorTickValues == null)
            UpdateTickValues();

        Point3D _startPosition = AxisStartPosition; // Local private variables are used for effective access (without calling auto-generated GetValue method)
        Vector3D lineVector = AxisEndPosition - _startPosition;
        var normalizedLineVector = lineVector;
        normalizedLineVector.Normalize();
        var rightDirectionVector3D = RightDirectionVector3D;
        rightDirectionVector3D.Normalize();

        if (!IsRenderingOnRightSideOfAxis)
            rightDirectionVector3D *= -1;

        double valuesRange = GetValuesRange();

        var ticksMultiLineVisual3DPositions = TicksMultiLineVisual3D.Positions;
        TicksMultiLineVisual3D.Positions = null; // to prevent multiple updates

        ticksMultiLineVisual3DPositions.Clear();

        if (valueLabelPositions == null)
            valueLabelPositions = new List<Point3D>();
        else
            valueLabelPositions.Clear();

        if (minorTickPositions == null)
            minorTickPositions = new List<Point3D>();
        else
            minorTickPositions.Clear();

        if (majorTickPositions == null)
            majorTickPositions = new List<Point3D>();
        else
            majorTickPositions.Clear();

        double minimumValue = MinimumValue;
        double maximumValue = MaximumValue;

        if (maximumValue < minimumValue)
            minimumValue = maximumValue;

        double minorTicksLength = MinorTicksLength;

        if (!MathUtils.IsZero(minorTicksLength))
        {
            // Calculate minor ticks
            foreach (double minorTickValue in minorTickValues)
            {
                double relativeValue = (minorTickValue - minimumValue) / valuesRange;
                if (relativeValue < 0 || relativeValue > 1)
                    continue;

                var minorTickStartPosition = _startPosition + (lineVector * relativeValue);
                var minorTickEndPosition = minorTickStartPosition + (rightDirectionVector3D * minorTicksLength);
            
                ticksMultiLineVisual3DPositions.Add(minorTickStartPosition);
                ticksMultiLineVisual3DPositions.Add(minorTickEndPosition);

                minorTickPositions.Add(minorTickStartPosition);
            }
        }
        
        double majorTicksLength = MajorTicksLength;
        double labelDistance = majorTicksLength + ValueLabelsPadding;
        
        for (int i = 0; i < majorTickValues.Count; i++)
        {
            double majorTickValue = majorTickValues[i];

            double relativeValue = (majorTickValue - minimumValue) / valuesRange;
            var majorTickStartPosition = _startPosition + (lineVector * relativeValue);
            var valueLabelPosition = majorTickStartPosition + (rightDirectionVector3D * labelDistance);

            majorTickPositions.Add(majorTickStartPosition);
            valueLabelPositions.Add(valueLabelPosition);
            
            if (relativeValue < 0 || relativeValue > 1)
                continue;

            if (MathUtils.IsZero(majorTicksLength))
                continue;
            
            var endPosition = majorTickStartPosition + (rightDirectionVector3D * majorTicksLength);
            ticksMultiLineVisual3DPositions.Add(majorTickStartPosition);
            ticksMultiLineVisual3DPositions.Add(endPosition);
        }

        TicksMultiLineVisual3D.Positions = ticksMultiLineVisual3DPositions;

        OnTicksPositionsChanged();
    }

    /// <summary>
    /// GetValuesRange returns the range of values on the axis (used maximum value - minimum value).
    /// </summary>
    /// <returns></returns>
    protected double GetValuesRange()
    {
        var minimumValue = Math.Min(MinimumValue, MaximumValue);
        return GetUsedMaximumValue() - minimumValue;
    }

    protected override void OnIsVisibleChanged(bool newIsActuallyVisible)
    {
        // Force Update - so if the content settings changed while IsVisible == false, it is actually rendered
        if (newIsActuallyVisible)
            Update();

        base.OnIsVisibleChanged(newIsActuallyVisible); // Note that this must be called at the end - not to break savedHiddenContent
    }

    protected override void UpdateContentIfNotInitializing()
    {
        if (isInitializing)
            return;

        if (IsVisible)
        {
            Update();
        }
        else
        {
            savedHiddenContent = null;
        }
    }
    
    private void OnCameraPropertyChanged()
    {
        if (_subscribedCamera != null && (_subscribedCamera != Camera || IsAutomaticallySubscribedToCameraChanges))
            UnsubscribeCamera();

        if (Camera != null && IsAutomaticallySubscribedToCameraChanges)
        {
            Camera.CameraChanged += CameraOnCameraChanged;
            _subscribedCamera = Camera;
            OnCameraChanged();

            SubscribeViewport();
        }
    }
    

    private void UnsubscribeCamera()
    {
        if (_subscribedCamera == null)
            return;

        _subscribedCamera.CameraChanged -= CameraOnCameraChanged;
        _subscribedCamera = null;
    }

    private void SubscribeViewport()
    {
        if (_subscribedViewport3D != null)
            UnsubscribeViewport();

        _subscribeViewport3DIfCameraIsNull = true;

        BaseCamera camera = Camera;
        if (camera != null)
        {
            var viewport3D = camera.TargetViewport3D;
            if (viewport3D != null)
            {
                viewport3D.SizeChanged += OnViewport3DSizeChanged;
                _subscribedViewport3D = viewport3D;

                _subscribeViewport3DIfCameraIsNull = false;
            }
        }
    }
    
    private void UnsubscribeViewport()
    {
        if (_subscribedViewport3D == null)
            return;

        _subscribedViewport3D.SizeChanged -= OnViewport3DSizeChanged;
        _subscribedViewport3D = null;

        _subscribeViewport3DIfCameraIsNull = false;
    }
    

    private void OnViewport3DSizeChanged(object sender, SizeChangedEventArgs args)
    {
        OnViewport3DSizeChanged();
    }

    private void CameraOnCameraChanged(object sender, CameraChangedRoutedEventArgs args)
    {
        if (_subscribeViewport3DIfCameraIsNull)
            SubscribeViewport(); // This can happen when a new camera was created when setting the Camera property

        OnCameraChanged();
    }
}
