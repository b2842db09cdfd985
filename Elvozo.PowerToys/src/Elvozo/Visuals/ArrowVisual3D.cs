using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Elvozo.Meshes;

namespace Elvozo.Visuals;

/// <summary>
/// Defines the ArrowVisual3D.
/// </summary>
public class ArrowVisual3D : BaseModelVisual3D
{
  /// <summary>
  /// StartPositionProperty.
  /// </summary>
  public static readonly DependencyProperty StartPositionProperty =
      DependencyProperty.Register(nameof(StartPosition), typeof(Point3D), typeof(ArrowVisual3D),
          new PropertyMetadata(new Point3D(0, 0, 0), BaseVisual3D.OnPropertyChanged));

  /// <summary>
  /// EndPositionProperty.
  /// </summary>
  public static readonly DependencyProperty EndPositionProperty =
      DependencyProperty.Register(nameof(EndPosition), typeof(Point3D), typeof(ArrowVisual3D),
          new PropertyMetadata(new Point3D(0, 0, 0), BaseVisual3D.OnPropertyChanged));

  /// <summary>
  /// RadiusProperty.
  /// </summary>
  public static readonly DependencyProperty RadiusProperty =
    DependencyProperty.Register(nameof(Radius), typeof(double), typeof(ArrowVisual3D),
        new PropertyMetadata(1.0, BaseVisual3D.OnPropertyChanged));

  /// <summary>
  /// ArrowRadiusProperty.
  /// </summary>
  public static readonly DependencyProperty ArrowRadiusProperty =
    DependencyProperty.Register(nameof(ArrowRadius), typeof(double), typeof(ArrowVisual3D),
        new PropertyMetadata(0.0, BaseVisual3D.OnPropertyChanged));

  /// <summary>
  /// ArrowAngleProperty.
  /// </summary>
  public static readonly DependencyProperty ArrowAngleProperty =
    DependencyProperty.Register(nameof(ArrowAngle), typeof(double), typeof(ArrowVisual3D),
        new PropertyMetadata(60.0, BaseVisual3D.OnPropertyChanged));

  /// <summary>
  /// SegmentsProperty.
  /// </summary>
  public static readonly DependencyProperty SegmentsProperty =
    DependencyProperty.Register(nameof(Segments), typeof(int), typeof(ArrowVisual3D),
        new PropertyMetadata(30, BaseVisual3D.OnPropertyChanged));

  /// <summary>
  /// GenerateTextureCoordinatesProperty.
  /// </summary>
  public static readonly DependencyProperty GenerateTextureCoordinatesProperty =
    DependencyProperty.Register(nameof(GenerateTextureCoordinates), typeof(bool), typeof(ArrowVisual3D),
        new PropertyMetadata(true, BaseVisual3D.OnPropertyChanged));

  /// <summary>
  /// Initializes a new instance of the <see cref="ArrowVisual3D"/> class.
  /// </summary>
  public ArrowVisual3D()
  {
  }

  /// <summary>
  /// Initializes a new instance of the <see cref="ArrowVisual3D"/> class.
  /// </summary>
  /// <param name="name">The name.</param>
  public ArrowVisual3D(string name)
    : base(name)
  {
  }

  /// <summary>
  /// Gets or sets the StartPosition.
  /// </summary>
  public Point3D StartPosition
  {
    get => (Point3D)GetValue(StartPositionProperty);
    set => SetValue(StartPositionProperty, value);
  }

  /// <summary>
  /// Gets or sets the EndPosition.
  /// </summary>
  public Point3D EndPosition
  {
    get => (Point3D)GetValue(EndPositionProperty);
    set => SetValue(EndPositionProperty, value);
  }

  /// <summary>
  /// Gets or sets the Radius.
  /// </summary>
  public double Radius
  {
    get => (double)GetValue(RadiusProperty);
    set => SetValue(RadiusProperty, value);
  }

  /// <summary>
  /// Gets or sets the ArrowRadius.
  /// </summary>
  public double ArrowRadius
  {
    get => (double)GetValue(ArrowRadiusProperty);
    set => SetValue(ArrowRadiusProperty, value);
  }

  /// <summary>
  /// Gets or sets the ArrowAngle.
  /// </summary>
  public double ArrowAngle
  {
    get => (double)GetValue(ArrowAngleProperty);
    set => SetValue(ArrowAngleProperty, value);
  }

  /// <summary>
  /// Gets or sets the Segments.
  /// </summary>
  public int Segments
  {
    get => (int)GetValue(SegmentsProperty);
    set => SetValue(SegmentsProperty, value);
  }

  /// <summary>
  /// Gets or sets the GenerateTextureCoordinates.
  /// </summary>
  public bool GenerateTextureCoordinates
  {
    get => (bool)GetValue(GenerateTextureCoordinatesProperty);
    set => SetValue(GenerateTextureCoordinatesProperty, value);
  }

  /// <summary>
  /// Refreshes the geometry.
  /// </summary>
  protected override void RefreshGeometry()
  {
    var radius = Radius;

    var arrowRadius = ArrowRadius;

    if (arrowRadius == 0)
    {
      arrowRadius = 2 * radius;
    }

    if (arrowRadius < radius)
    {
      arrowRadius = radius;
    }

    var arrowMesh = new ArrowMesh3D(
        StartPosition,
        EndPosition,
        radius,
        arrowRadius,
        ArrowAngle,
        Segments,
        GenerateTextureCoordinates);

    SetGeometry(arrowMesh.Geometry);
  }
}
