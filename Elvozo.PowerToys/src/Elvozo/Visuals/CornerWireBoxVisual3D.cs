using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Media3D;
using Elvozo.Common.Models;
using Elvozo.Models;
using Elvozo.Utilities;

namespace Elvozo.Visuals;

/// <summary>
/// CornerWireBoxVisual3D creates lines at each corner of a box - this is useful for bounding box visualization for example
/// </summary>
public class CornerWireBoxVisual3D : WireBoxVisual3D
{
    /// <summary>
    /// Gets or sets the IsLineLengthPercent.
    /// </summary>
    public bool IsLineLengthPercent
    {
        get { return (bool)GetValue(IsLineLengthPercentProperty); }
        set { SetValue(IsLineLengthPercentProperty, value); }
    }

    // Using a DependencyProperty as the backing store for IsLineLengthPercent.  This enables animation, styling, binding, etc...
    public static readonly DependencyProperty IsLineLengthPercentProperty =
            DependencyProperty.Register("IsLineLengthPercent", typeof(bool),
            typeof(CornerWireBoxVisual3D),
            new PropertyMetadata(true, OnPropertyChanged));

    /// <summary>
    /// Gets or sets the LineLength.
    /// If IsLineLengthPercent is true then LineLength is percent value of the line length (between 0 and 1), otherwise it is the absolute length.
    /// </summary>
    public double LineLength
    {
        get { return (double)GetValue(LineLengthProperty); }
        set { SetValue(LineLengthProperty, value); }
    }

    // Using a DependencyProperty as the backing store for LineLength.  This enables animation, styling, binding, etc...
    public static readonly DependencyProperty LineLengthProperty =
            DependencyProperty.Register("LineLength", typeof(double),
            typeof(CornerWireBoxVisual3D),
            new PropertyMetadata(0.25, OnPropertyChanged));


    /// <summary>
    /// Initializes a new instance of the <see cref="CornerWireBoxVisual3D" /> class.
    /// </summary>
    public CornerWireBoxVisual3D()
    {
    }

    // We need this constructor as for WPF controls
    /// <summary>
    /// Initializes a new instance of the <see cref="CornerWireBoxVisual3D" /> class.
    /// </summary>
    /// <param name="name">User defined name of the visual object that can be latter used in FindNamedVisuals method.</param>
    public CornerWireBoxVisual3D(string name) : base(name)
    {
    }


    /// <summary>
    /// CreateModel overrides BaseVisual3D.CreateModel to actually create the model from the attached dependency properties.
    /// </summary>
    protected override void CreateModel()
    {
        Point3D centerPosition = CenterPosition;
        Size3D size = Size;
        bool isLineLengthPercent = IsLineLengthPercent;
        double lineLength = LineLength;

        if (MathUtils.IsZero(size.X) || MathUtils.IsZero(size.Y) || MathUtils.IsZero(size.Z))
        {
            // Create 2D corners
            var minX = centerPosition.X - size.X / 2;
            var minY = centerPosition.Y - size.Y / 2;
            var minZ = centerPosition.Z - size.Z / 2;

            var maxX = minX + size.X;
            var maxY = minY + size.Y;
            var maxZ = minZ + size.Z;

            // Create positions of the 4 corners
            Point3D p1, p2, p3, p4;
            var coordinates2D = new List<Point3DCollection>();
            
            if (MathUtils.IsZero(size.X))
            {
                p1 = new Point3D(minX, minY, minZ);
                p2 = new Point3D(minX, maxY, minZ);
                p3 = new Point3D(minX, maxY, maxZ);
                p4 = new Point3D(minX, minY, maxZ); 
            }
            else if (MathUtils.IsZero(size.Y))
            {
                p1 = new Point3D(minX, minY, minZ);
                p2 = new Point3D(maxX, minY, minZ);
                p3 = new Point3D(maxX, minY, maxZ);
                p4 = new Point3D(minX, minY, maxZ); 
            }
            else // size.Z
            {
                p1 = new Point3D(minX, minY, minZ);
                p2 = new Point3D(minX, maxY, minZ);
                p3 = new Point3D(maxX, maxY, minZ);
                p4 = new Point3D(maxX, minY, minZ); 
            }

            // Get the directions of the two edges
            Vector3D v1 = p2 - p1;
            var v1Length = v1.Length;
            v1 /= v1Length;

            Vector3D v2 = p3 - p2;
            var v2Length = v2.Length;
            v2 /= v2Length;

            if (isLineLengthPercent)
            {
                v1 *= v1Length * lineLength;
                v2 *= v2Length * lineLength;
            }
            else
            {
                v1 *= lineLength;
                v2 *= lineLength;
            }

            var onePointCollection = new Point3DCollection(3);
            onePointCollection.Add(p1 + v2);
            onePointCollection.Add(p1);
            onePointCollection.Add(p1 + v1);
            coordinates2D.Add(onePointCollection);
            
            onePointCollection = new Point3DCollection(3);
            onePointCollection.Add(p2 - v1);
            onePointCollection.Add(p2);
            onePointCollection.Add(p2 + v2);
            coordinates2D.Add(onePointCollection);
            
            onePointCollection = new Point3DCollection(3);
            onePointCollection.Add(p3 - v2);
            onePointCollection.Add(p3);
            onePointCollection.Add(p3 - v1);
            coordinates2D.Add(onePointCollection);
            
            onePointCollection = new Point3DCollection(3);
            onePointCollection.Add(p4 + v1);
            onePointCollection.Add(p4);
            onePointCollection.Add(p4 - v2);
            coordinates2D.Add(onePointCollection);


            Content = Line3DFactory.CreateLines3D(coordinates2D, LineThickness, LineColor, LineCap.Flat, LineCap.Flat, joinType: 1, miterLimit: 6, isLineClosed: false, parentVisual: this, parentViewport3D: null);

            if (IsSoftwareGeneratedMesh)
                OnGeometryChanged();

            return;
        }
        
        
        Point3DCollection boxEdgePositions = Line3DFactory.CreateBoxCorners(CenterPosition, size);

        // Create lines from the corners
        var coordinates = new Point3DCollection(boxEdgePositions.Count * 2);
        
        for (var i = 0; i < boxEdgePositions.Count; i += 2)
        {
            Point3D p1 = boxEdgePositions[i];
            Point3D p2 = boxEdgePositions[i + 1];

            var lineDirection = p2 - p1;
            var length = lineDirection.Length;
            lineDirection = lineDirection / length;

            Point3D lineEnd1, lineEnd2;
            if (isLineLengthPercent)
            {
                lineEnd1 = p1 + ((length * lineLength) * lineDirection);
                lineEnd2 = p2 - ((length * lineLength) * lineDirection);
            }
            else
            {
                lineEnd1 = p1 + (lineLength * lineDirection);
                lineEnd2 = p2 - (lineLength * lineDirection);
            }

            coordinates.Add(p1);
            coordinates.Add(lineEnd1);

            coordinates.Add(lineEnd2);
            coordinates.Add(p2);
        }

        // Do not freeze coordinated - because of GetPositions and SetPositions methods.
        SetPositions(coordinates, raisePropertyChangedEvent: false);

        Content = Line3DFactory.CreateLines3D(coordinates, LineThickness, LineColor, LineCap.Flat, LineCap.Flat, isLineClosed: false, lineSegmentInfoUri: null, alwaysCreateLine3D: false, parentVisual: this, parentViewport3D: null);
        
        if (IsSoftwareGeneratedMesh)
            OnGeometryChanged();
    }
}
