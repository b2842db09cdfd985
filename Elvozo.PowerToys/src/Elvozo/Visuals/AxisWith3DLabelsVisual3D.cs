using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Elvozo.Cameras;
using Elvozo.Common;

namespace Elvozo.Visuals
{

    /// <summary>
    /// AxisWith3DLabelsVisual3D is used to render axis in 3D space with labels in 3D. This makes it suitable for 3D presentations that also use stereo pair rendering.<br />
    /// </summary>
    /// <remarks>
    /// AxisWith3DLabelsVisual3D can also be used for rendering an horizontal gridline (for this set the AxisType to X).
    /// </remarks>
    /// <seealso cref="AxisType"/>
    /// <seealso cref="AxisStartPosition"/>
    /// <seealso cref="AxisEndPosition"/>
    /// <seealso cref="MinimumValue"/>
    /// <seealso cref="MaximumValue"/>
    /// <seealso cref="MajorTicksOuterLength"/>
    /// <seealso cref="MajorTicksInnerLength"/>
    /// <seealso cref="MajorTicksLength"/>
    /// <seealso cref="MajorTickValues"/>
    /// <seealso cref="ValueLabels"/>
    /// <seealso cref="AxisLabelsGenerator"/>
    /// <seealso cref="MajorTickValuesGenerator"/>
    /// <seealso cref="MinorTicksOuterLength"/>
    /// <seealso cref="MinorTicksInnerLength"/>
    /// <seealso cref="MinorTicksLength"/>
    /// <seealso cref="MinorTickValues"/>
    /// <seealso cref="MinorTickValuesGenerator"/>
    /// <seealso cref="ValueLabelsFontSize"/>
    /// <seealso cref="ValueLabelsFontWeight"/>
    /// <seealso cref="ValueLabelsBrush"/>
    /// <seealso cref="TextDepthOffset"/>
    /// <seealso cref="RenderTextAsBitmap"/>
    /// <seealso cref="ValueLabelsPadding"/>
    /// <seealso cref="AxisTitle"/>
    /// <seealso cref="AxisTitlePadding"/>
    /// <seealso cref="AxisTitleFontSizeSize"/>
    /// <seealso cref="AxisTitleFontSize"/>
    /// <seealso cref="AxisTitleFontWeight"/>
    /// <seealso cref="AxisTitleBrush"/>
    /// <seealso cref="Camera"/>
    /// <seealso cref="IsGridLinesVisible"/>
    /// <seealso cref="GridLinesBrush"/>
    /// <seealso cref="GridLinesThickness"/>
    /// <seealso cref="SkipZeroLabel"/>
    /// <seealso cref="TitleRenderBitmapSize"/>
    /// <seealso cref="ValueLabelsRenderBitmapSize"/>
    /// <seealso cref="AdjustFirstLabelPosition"/>
    /// <seealso cref="AdjustLastLabelPosition"/>
    public class AxisWith3DLabelsVisual3D : BaseAxisWithLabelsVisual3D, IDisposable
    {
        private bool _isAxisTitleInitialized;        
        private Size _valueLabelsRenderBitmapSize;
        private ContentVisual3D _valueLabelsParentModelVisual3D;
        private TextBlockVisual3D _axisTitleTextBlockVisual3D;

        #region Public properties

        /// <summary>
        /// TitleRenderBitmapSize property defines the size of the bitmap that is used to render the a axis title.
        /// <para>
        /// Best quality axis tiles is rendered if the TitleRenderBitmapSize has the same ratio as the axis title.
        /// For example to render a long title like "This is axis title...", then the best results will be
        /// set with TitleRenderBitmapSize=new System.Windows.Size(512, 64).
        /// </para>
        /// <para>
        /// Note that text is scaled to fit the available space so large font sizes define the large values for TitleRenderBitmapSize.
        /// Larger TitleRenderBitmapSize will also consume memory.
        /// </para>
        /// </summary>
        public Size TitleRenderBitmapSize
        {
            get => AxisTitleTextBlockVisual3D.RenderBitmapSize;
            set => AxisTitleTextBlockVisual3D.RenderBitmapSize = value;
        }


        /// <summary>
        /// ValueLabelsRenderBitmapSize property defines the size of the bitmap that is used to render the value labels.
        /// <para>
        /// If for example value labels use digits, then the 128 by 64 bitmap size will be large enough to show the best quality value labels.
        /// For longer labels larger bitmap may be needed. For example to render a long label like "$1,234.56", then the best results will be
        /// set with ValueLabelsRenderBitmapSize=new System.Windows.Size(256, 64).
        /// </para>
        /// <para>
        /// Note that text is scaled to fit the available space so large font sizes define the large values for ValueLabelsRenderBitmapSize.
        /// Larger ValueLabelsRenderBitmapSize will also consume memory.
        /// </para>
        /// </summary>
        public Size ValueLabelsRenderBitmapSize
        {
            get => _valueLabelsRenderBitmapSize;
            set
            {
                if (_valueLabelsRenderBitmapSize == value)
                    return;

                _valueLabelsRenderBitmapSize = value;

                foreach (TextBlockVisual3D textBlockVisual3D in ValueLabelsParentModelVisual3D.Children.OfType<TextBlockVisual3D>())
                    textBlockVisual3D.RenderBitmapSize = value;
            }
        }

        /// <summary>
        /// When axis label text is not displayed (such as the first label at axis start point is empty), the auto calculated axis label position
        /// might be at that empty position and cause the axis label to have a large space between the axis line and the axis labels.
        /// <para>
        /// Set the AdjustFirstLabelPosition to true to automatically adjust the position of the first (non-empty) label to match its size.
        /// With this the axis label will appear next to the axis line.
        /// </para>
        /// </summary>
        public bool AdjustFirstLabelPosition
        {
            get { return (bool)GetValue(AdjustFirstLabelPositionProperty); }
            set { SetValue(AdjustFirstLabelPositionProperty, value); }
        }

        /// <summary>
        /// When axis label text is not displayed (such as the last label at axis end point is empty), the auto calculated axis label position
        /// might be at that empty position and cause the axis label to have a large space between the axis line and the axis labels.
        /// <para>
        /// Set the AdjustLastLabelPosition to true to automatically adjust the position of the last (non-empty) label to match its size.
        /// With this the axis label will appear next to the axis line.
        /// </para>
        /// </summary>
        public bool AdjustLastLabelPosition
        {
            get { return (bool)GetValue(AdjustLastLabelPositionProperty); }
            set { SetValue(AdjustLastLabelPositionProperty, value); }
        }

        /// <summary>
        /// Gets the ContentVisual3D that has child TextBlockVisual3D objects for every axis ticks.
        /// </summary>
        public ContentVisual3D ValueLabelsParentModelVisual3D
        {
            get => _valueLabelsParentModelVisual3D;
            private set => _valueLabelsParentModelVisual3D = value;
        }

        /// <summary>
        /// Gets the TextBlockVisual3D that contains the axis title.
        /// </summary>
        public TextBlockVisual3D AxisTitleTextBlockVisual3D
        {
            get => _axisTitleTextBlockVisual3D;
            private set => _axisTitleTextBlockVisual3D = value;
        }

        public double LabelAdjustmentFactor = 0.45;

        #endregion
        /// <summary>
        /// Initializes a new <see cref="AxisWith3DLabelsVisual3D"/> instance.
        /// </summary>
        public AxisWith3DLabelsVisual3D()
            : this(null)
        {
        }

        /// <summary>
        /// Initializes a new <see cref="AxisWith3DLabelsVisual3D"/> instance.
        /// </summary>
        /// <param name="name">Visual3D name</param>
        public AxisWith3DLabelsVisual3D(string? name)
            : base(name)
        {
            ValueLabelsParentModelVisual3D = new ContentVisual3D();
            Children.Add(ValueLabelsParentModelVisual3D);

            AxisTitleTextBlockVisual3D = new TextBlockVisual3D()
            {
                PositionType = PositionTypes.Top,
                IsBackSidedTextFlipped = true,
                FontSize = AxisTitleFontSize,
                FontWeight = AxisTitleFontWeight,
                Foreground = AxisTitleBrush,
                FontFamily = FontFamily
            };

            // When the DirectX engine is available, render both texts as bitmaps
            if (DxViewportHelper.IsDxEngineAvailable)
            {
                AxisTitleTextBlockVisual3D.RenderBitmapSize = new Size(512, 64);
                _valueLabelsRenderBitmapSize = new Size(128, 64);
            }
            else
            {
                _valueLabelsRenderBitmapSize = Size.Empty;
            }
        }

        protected override void OnCameraChanged()
        {
            Update();
            base.OnCameraChanged();
        }

        /// <summary>
        /// The OnUpdate() from BaseAxisWithLabelsVisual3D sets the position and other properties for ticks and value labels.
        /// </summary>
        protected override void OnUpdate()
        {
            if (Camera == null)
                return;

            FlipAxisTitleIfNeeded();
        }

        private void FlipAxisTitleIfNeeded()
        {
            // Set proper AxisTitle position and PositionType if the camera was moved by user to the other side of the axis

            if (string.IsNullOrEmpty(AxisTitle))
                return;

            var camera = Camera;
            if (camera == null || !camera.IsValid(checkAllProperties: false))
                return;

            var pos1 = AxisTitleTextBlockVisual3D.Position;
            var pos2 = pos1 + RightDirectionVector3D;

            var pos2D1 = camera.Point3DTo2D(pos1);
            var pos2D2 = camera.Point3DTo2D(pos2);

            var pos2DDiffY = pos2D2.Y - pos2D1.Y;

            if (Math.Abs(pos2DDiffY) > 0.1d || !_isAxisTitleInitialized)
            {
                var isUpDown = (pos2DDiffY > 0);
                var isNormalUpDown = (pos2DDiffY > 0 && IsRenderingOnRightSideOfAxis) || (pos2DDiffY < 0 && !IsRenderingOnRightSideOfAxis);

                AxisTitleTextBlockVisual3D.UpDirection = isUpDown ? -RightDirectionVector3D : RightDirectionVector3D;
                AxisTitleTextBlockVisual3D.PositionType = isNormalUpDown ? PositionTypes.Top : PositionTypes.Bottom;

                _isAxisTitleInitialized = true;
            }
        }

        protected override void OnValueLabelsFontSettingsChanged(DependencyPropertyChangedEventArgs args)
        {
            // handle change of FontSize, FontWeight or Foreground

            foreach (TextBlockVisual3D textBlockVisual3D in ValueLabelsParentModelVisual3D.Children.OfType<TextBlockVisual3D>())
            {
                if (args.Property == ValueLabelsFontSizeProperty)
                    textBlockVisual3D.FontSize = (double)args.NewValue;
                else if (args.Property == ValueLabelsFontWeightProperty)
                    textBlockVisual3D.FontWeight = (FontWeight)args.NewValue;
                else if (args.Property == ValueLabelsBrushProperty)
                    textBlockVisual3D.Foreground = (Brush)args.NewValue;
                else if (args.Property == FontFamilyProperty)
                    textBlockVisual3D.FontFamily = (FontFamily)args.NewValue;
            }
        }

        protected override void OnAxisTitleSettingsChanged(DependencyPropertyChangedEventArgs args)
        {
            if (args.Property == AxisTitleFontSizeSizeProperty)
                AxisTitleTextBlockVisual3D.FontSize = (double)args.NewValue;
            else if (args.Property == AxisTitleFontWeightProperty)
                AxisTitleTextBlockVisual3D.FontWeight = (FontWeight)args.NewValue;
            else if (args.Property == AxisTitleBrushProperty)
                AxisTitleTextBlockVisual3D.Foreground = (Brush)args.NewValue;
            else if (args.Property == FontFamilyProperty)
                AxisTitleTextBlockVisual3D.FontFamily = (FontFamily)args.NewValue;
            else if (args.Property == AxisTitleProperty)
            {
                string axisTitle = (string)args.NewValue;

                AxisTitleTextBlockVisual3D.Text = axisTitle;

                if (string.IsNullOrEmpty(axisTitle))
                {
                    if (Children.Contains(AxisTitleTextBlockVisual3D))
                        Children.Remove(AxisTitleTextBlockVisual3D);
                }
                else
                {
                    if (!Children.Contains(AxisTitleTextBlockVisual3D))
                        Children.Add(AxisTitleTextBlockVisual3D);
                }
            }
        }

        // This method updates the axis ticks and value labels
        protected override void OnTicksPositionsChanged()
        {
            // Don't do the below calculations if IsVisible=false
            if (isInitializing || !IsActuallyVisible)
                return;


            if (valueLabelPositions == null)
            {
                UpdateTicksMultiLinePositions();
                return;
            }


            // to prevent instantiation of new TextBlockVisual3D reuse the TextBlockVisual3D objects that were created in previous call
            var existingTextBlockVisual3Ds = ValueLabelsParentModelVisual3D.Children.OfType<TextBlockVisual3D>().ToList();


            Point3D axisStartPoint = AxisStartPosition;
            var axisLineVector = AxisEndPosition - axisStartPoint;
            Vector3D upVector = axisLineVector;
            upVector.Normalize();

            var lookAtVector = RightDirectionVector3D; // vector to right side of the axis
            lookAtVector.Normalize();

            var textDirection = lookAtVector;
            var positionType = PositionTypes.Left;

            if (!IsRenderingOnRightSideOfAxis)
            {
                lookAtVector *= -1;
                positionType = PositionTypes.Right;
            }
            

            var valueRange = GetValuesRange();
            var minimumValue = MinimumValue;
            var maximumValue = MaximumValue; // if the axis is set to be inverse, then the maximum value is at the startPosition

            if (maximumValue < minimumValue)
                minimumValue = maximumValue;


            // remember the maximum height of texts so we can position the axis title textblock
            double valueLabelsMaxHeight = 0;

            if (majorTickValues != null)
            {
                var currentIsVisible = IsVisible;

                var valueLabelsFontSize = ValueLabelsFontSize;
                var valueLabelsFontWeight = ValueLabelsFontWeight;
                var valueLabelsBrush = ValueLabelsBrush;

                bool adjustFirstLabelPosition = AdjustFirstLabelPosition;
                bool adjustLastLabelPosition = AdjustLastLabelPosition;


                int firstNotEmptyLabelIndex = int.MaxValue;
                int lastNotEmptyLabelIndex = int.MinValue;

                if (adjustFirstLabelPosition || adjustLastLabelPosition)
                {
                    // Find index of first and last non empty values

                    for (var i = 0; i < valueLabels.Count; i++)
                    {
                        if (!String.IsNullOrEmpty(valueLabels[i]))
                        {
                            if (i < firstNotEmptyLabelIndex)
                                firstNotEmptyLabelIndex = i;

                            if (i > lastNotEmptyLabelIndex)
                                lastNotEmptyLabelIndex = i;
                        }
                    }
                }

                for (var i = 0; i < majorTickValues.Count; i++)
                {
                    var vRatio = (majorTickValues[i] - minimumValue) / valueRange;

                    if (vRatio < 0 || vRatio > 1)
                        continue; // continue because we can have several MajorTickValues

                    string? labelText;
                    if (valueLabels.Count > i)
                        labelText = valueLabels[i];
                    else
                        labelText = null;

                    var labelPositions = valueLabelPositions;
                    if (labelPositions == null || labelPositions.Count <= i)
                        continue;

                    Point3D currentTextPosition = labelPositions[i];

                    if (!String.IsNullOrEmpty(labelText)) // don't create axisLabels for empty items
                    {
                        var newTextBlock = false;
                        TextBlockVisual3D? textBlockVisual3D = null;
                        Model3D? textContent;

                        // Try to reuse TextBlock from last Update - this improves performance
                        if (existingTextBlockVisual3Ds.Count > 0)
                        {
                            var lastIndex = existingTextBlockVisual3Ds.Count - 1;
                            textBlockVisual3D = existingTextBlockVisual3Ds[lastIndex];
                            existingTextBlockVisual3Ds.RemoveAt(lastIndex);

                            if (textBlockVisual3D == null || textBlockVisual3D.IsDisposed) // It can happen that we dispose existing children in Dispose method
                                textBlockVisual3D = null;
                        }

                        if (textBlockVisual3D == null)
                        {
                            textBlockVisual3D = new TextBlockVisual3D();
                            newTextBlock = true;
                        }

                        // if firstNotEmptyValueIndex or lastNotEmptyValueIndex is used, then modify the first and last value to match text size
                        if (adjustFirstLabelPosition && i == firstNotEmptyLabelIndex)
                        {
                            // Move the label up by about half of the valueLabelsHeight
                            currentTextPosition += upVector * valueLabelsFontSize * LabelAdjustmentFactor;
                        }
                        else if(adjustLastLabelPosition && i == lastNotEmptyLabelIndex)
                        {
                            currentTextPosition -= upVector * valueLabelsFontSize * LabelAdjustmentFactor;
                        }

                        textBlockVisual3D.BeginInit();

                        textBlockVisual3D.Text = labelText;
                        textBlockVisual3D.Position = currentTextPosition;
                        textBlockVisual3D.PositionType = positionType;
                        textBlockVisual3D.TextDirection = textDirection;
                        textBlockVisual3D.UpDirection = upVector;
                        textBlockVisual3D.IsBackSidedTextFlipped = true; // we need to flip the back sided texts

                        textBlockVisual3D.FontSize = valueLabelsFontSize;
                        textBlockVisual3D.FontWeight = valueLabelsFontWeight;
                        textBlockVisual3D.Foreground = valueLabelsBrush;
                        textBlockVisual3D.FontFamily = FontFamily;

                        textBlockVisual3D.Background = Brushes.Transparent;

                        textBlockVisual3D.IsVisible = currentIsVisible;


                        if (!(_valueLabelsRenderBitmapSize.IsEmpty))
                            textBlockVisual3D.RenderBitmapSize = _valueLabelsRenderBitmapSize;


                        textBlockVisual3D.EndInit();


                        textContent = textBlockVisual3D.GetContent();
                        if (textContent == null || textContent.Bounds.IsEmpty)
                        {
                            // In case the text is not yet rendered, call Refresh()
                            textBlockVisual3D.Refresh();

                            textContent = textBlockVisual3D.GetContent();
                        }

                        if (textContent != null)
                        {
                            var textContentBounds = textContent.Bounds;
                            if (!textContentBounds.IsEmpty)
                            {
                                var textLabelBoundsLength = textContentBounds.SizeX * Math.Abs(textDirection.X) +
                                                            textContentBounds.SizeY * Math.Abs(textDirection.Y) +
                                                            textContentBounds.SizeZ * Math.Abs(textDirection.Z);

                                if (valueLabelsMaxHeight < textLabelBoundsLength)
                                    valueLabelsMaxHeight = textLabelBoundsLength;
                            }
                        }

                        if (newTextBlock)
                            ValueLabelsParentModelVisual3D.Children.Add(textBlockVisual3D);
                    }
                }
            }


            // Remove unused TextBlockVisual3D objects
            for (var i = 0; i < existingTextBlockVisual3Ds.Count; i++)
            {
                ValueLabelsParentModelVisual3D.Children.Remove(existingTextBlockVisual3Ds[i]);
                existingTextBlockVisual3Ds[i].Dispose();
            }


            // Set AxisTitleTextBlockVisual3D position
            var axisTitlePosition = axisStartPoint + (axisLineVector * 0.5) + (lookAtVector * (valueLabelsMaxHeight + MajorTicksLength + ValueLabelsPadding + AxisTitlePadding));
            AxisTitleTextBlockVisual3D.Position = axisTitlePosition;
            AxisTitleTextBlockVisual3D.TextDirection = upVector;
            AxisTitleTextBlockVisual3D.UpDirection = lookAtVector;
            AxisTitleTextBlockVisual3D.PositionType = PositionTypes.Bottom;

            FlipAxisTitleIfNeeded();

        }

        public AxisWith3DLabelsVisual3D Clone()
        {
            var newInstance = new AxisWith3DLabelsVisual3D();
            CloneInt(newInstance);

            return newInstance;
        }

        protected override void OnIsVisibleChanged(bool newIsActuallyVisible)
        {
            if (newIsActuallyVisible)
                OnTicksPositionsChanged(); // recalculate positions and size for all ticks - ticks and labels might be rendered with 0 text size if the text was previously hidden

            base.OnIsVisibleChanged(newIsActuallyVisible);
        }

        public void Dispose()
        {
            // It is strongly recommended to call Dispose() method of AxisWith3DLabelsVisual3D if positions of IsVisible properties
            // change often because this will dispose all the child TextBlockVisual3D objects and prevent the from holding references
            // on text and images in their Dispose method.

            try
            {
                if (AxisTitleTextBlockVisual3D != null)
                    AxisTitleTextBlockVisual3D.Dispose();

                if (ValueLabelsParentModelVisual3D != null)
                {
                    foreach (var textBlockVisual3D in ValueLabelsParentModelVisual3D.Children.OfType<TextBlockVisual3D>())
                        textBlockVisual3D.Dispose();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// AdjustFirstLabelPositionProperty dependency property
        /// </summary>
        public static readonly DependencyProperty AdjustFirstLabelPositionProperty =
            DependencyProperty.Register("AdjustFirstLabelPosition", typeof(bool), typeof(AxisWith3DLabelsVisual3D),
                new PropertyMetadata(false, OnTicksSettingsChanged));

        /// <summary>
        /// AdjustLastLabelPositionProperty dependency property
        /// </summary>
        public static readonly DependencyProperty AdjustLastLabelPositionProperty =
            DependencyProperty.Register("AdjustLastLabelPosition", typeof(bool), typeof(AxisWith3DLabelsVisual3D),
                new PropertyMetadata(false, OnTicksSettingsChanged));
    }
}
