using System.Windows;
using System.Windows.Media.Media3D;
using Elvozo.Common;
using Elvozo.Common.Models;
using Elvozo.Models;

namespace Elvozo.Visuals;
/// <summary>
/// LineWithTextVisual3D defines a 3D line visual object with text that is created by using the UsedTextBlockVisual3D object (TextBlockVisual3D).
/// </summary>
/// <remarks>
/// <para>
/// This object is similar to LineWithArrowVisual3D.
/// </para>
/// 
/// <para>
/// The visual is created by the following geometries:
/// <list type="bullet">
///     <item>
///         line with caps between StartPosition and EndPosition
///     </item>
///     <item>
///         text that is positioned in the middle of the line (created by TextBlockVisual3D when UseTextBlockVisual3D is true, otherwise by 3D text).
///     </item>
/// </list>
/// </para>
/// </remarks>
public class LineWithTextVisual3D : BaseLineVisual3D, ILineCapVisual3D
{
    #region Public dependency properties
    /// <summary>
    /// StartPositionProperty
    /// </summary>
    public static readonly DependencyProperty StartPositionProperty =
        DependencyProperty.Register(nameof(StartPosition), typeof(Point3D), typeof(LineWithTextVisual3D),
                                    new PropertyMetadata(new Point3D(0, 0, 0), BaseVisual3D.OnPropertyChanged));

    /// <summary>
    /// EndPositionProperty
    /// </summary>
    public static readonly DependencyProperty EndPositionProperty =
        DependencyProperty.Register(nameof(EndPosition), typeof(Point3D), typeof(LineWithTextVisual3D),
                                    new PropertyMetadata(new Point3D(0, 0, 0), BaseVisual3D.OnPropertyChanged));

    // BaseLineVisual3D defines StartLineCapProperty and EndLineCapCapProperty that are used in this class.

    /// <summary>
    /// TextUpDirectionProperty
    /// </summary>
    public static readonly DependencyProperty TextUpDirectionProperty =
        DependencyProperty.Register(nameof(TextUpDirection), typeof(Vector3D), typeof(LineWithTextVisual3D),
                                    new PropertyMetadata(Constants.UpVector, BaseVisual3D.OnPropertyChanged));

    /// <summary>
    /// TextProperty
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(LineWithTextVisual3D),
                                    new PropertyMetadata("", BaseVisual3D.OnPropertyChanged));

    /// <summary>
    /// FontSizeProperty
    /// </summary>
    public static readonly DependencyProperty FontSizeProperty =
        DependencyProperty.Register(nameof(FontSize), typeof(double), typeof(LineWithTextVisual3D),
                                    new PropertyMetadata(10.0, BaseVisual3D.OnPropertyChanged));

    /// <summary>
    /// UseTextBlockVisual3DProperty
    /// </summary>
    public static readonly DependencyProperty UseTextBlockVisual3DProperty =
        DependencyProperty.Register(nameof(UseTextBlockVisual3D), typeof(bool), typeof(LineWithTextVisual3D),
                                    new PropertyMetadata(false, BaseVisual3D.OnPropertyChanged));
    #endregion


    /// <summary>
    /// Default constructor
    /// </summary>
    public LineWithTextVisual3D()
    {
    }

    /// <summary>
    /// Constructor with setting the name property
    /// </summary>
    /// <param name="name">name</param>
    public LineWithTextVisual3D(string name) : base(name)
    {
    }

    #region Public properties
    /// <summary>
    /// StartPosition
    /// </summary>
    public Point3D StartPosition
    {
        get { return (Point3D)GetValue(StartPositionProperty); }
        set { SetValue(StartPositionProperty, value); }
    }

    /// <summary>
    /// EndPosition
    /// </summary>
    public Point3D EndPosition
    {
        get { return (Point3D)GetValue(EndPositionProperty); }
        set { SetValue(EndPositionProperty, value); }
    }

    public LineCap StartLineCap
    {
        get { return (LineCap)GetValue(StartLineCapProperty); }
        set { SetValue(StartLineCapProperty, value); }
    }

    public LineCap EndLineCap
    {
        get { return (LineCap)GetValue(EndLineCapCapProperty); }
        set { SetValue(EndLineCapCapProperty, value); }
    }

    /// <summary>
    /// TextUpDirection
    /// </summary>
    public Vector3D TextUpDirection
    {
        get { return (Vector3D)GetValue(TextUpDirectionProperty); }
        set { SetValue(TextUpDirectionProperty, value); }
    }

    /// <summary>
    /// Text
    /// </summary>
    public string? Text
    {
        get { return (string?)GetValue(TextProperty); }
        set { SetValue(TextProperty, value); }
    }


    /// <summary>
    /// FontSize
    /// </summary>
    public double FontSize
    {
        get { return (double)GetValue(FontSizeProperty); }
        set { SetValue(FontSizeProperty, value); }
    }

    /// <summary>
    /// UseTextBlockVisual3D
    /// When true UsedTextBlockVisual3D object is created by using WPF visual objects.
    /// When false the object is created by using 3D objects.
    /// </summary>
    public bool UseTextBlockVisual3D
    {
        get { return (bool)GetValue(UseTextBlockVisual3DProperty); }
        set { SetValue(UseTextBlockVisual3DProperty, value); }
    }


    private TextBlockVisual3D? _usedTextBlockVisual3D;

    /// <summary>
    /// UsedTextBlockVisual3D contains reference to actual UsedTextBlockVisual3D.
    /// </summary>
    public TextBlockVisual3D? UsedTextBlockVisual3D
    {
        get { return _usedTextBlockVisual3D; }
        private set { _usedTextBlockVisual3D = value; }
    }
    #endregion



    /// <inheritdoc />
    protected override void CreateModel()
    {
        var lineVector = EndPosition - StartPosition;
        var textPosition = StartPosition + lineVector * 0.5;

        lineVector.Normalize();

        textPosition += TextUpDirection * FontSize / 2;

        if (UseTextBlockVisual3D)
        {
            // Visual objects
            var lineVisual3D = new LineVisual3D()
            {
                StartPosition = StartPosition,
                EndPosition = EndPosition,
                LineThickness = LineThickness,
                LineColor = LineColor,
                StartLineCap = StartLineCap,
                EndLineCap = EndLineCap
            };

            UsedTextBlockVisual3D = new TextBlockVisual3D()
            {
                Text = Text,
                Position = textPosition,
                PositionType = Common.PositionTypes.Center,
                TextDirection = lineVector,
                UpDirection = TextUpDirection,
                Size = new Size(0, FontSize),
                Foreground = new System.Windows.Media.SolidColorBrush(LineColor),
            };

            this.Children.Clear();
            this.Children.Add(lineVisual3D);
            this.Children.Add(UsedTextBlockVisual3D);
            this.Content = null;
        }
        else
        {
            // 3D objects
            var line3D = Line3DFactory.CreateLine3D(StartPosition, EndPosition, LineThickness, LineColor, StartLineCap, EndLineCap, this);
            var text3D = Text3DFactory.CreateCenteredText3D(textPosition, lineVector, TextUpDirection, Text, LineColor, FontSize, LineThickness, this);

            var groupModel = new Model3DGroup();

            if (line3D != null)
                groupModel.Children.Add(line3D);

            if (text3D != null)
                groupModel.Children.Add(text3D);

            this.Content = groupModel;

            this.Children.Clear();
            UsedTextBlockVisual3D = null;
        }
    }
}
