/*
 * Builds a flattened shadow mesh of a model or mesh on a bounded plane. A constructor snapshots
 * the source positions and triangle indices, and SetPlane stores the shadow plane and four edge
 * planes. ApplyShadowMatrix then projects every stored position with a light's shadow matrix and
 * trims the result to the plane's rectangle when ClipToPlane is set. Position arrays, the
 * collection and the output mesh are cached and reused between calls, so SetPlane must run before
 * the first ApplyShadowMatrix. Call the matching Update method after the source geometry changes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Elvozo.Visuals;
using Size = System.Windows.Size;

namespace Elvozo.Utilities;
public class PlanarShadowMeshCreator
{
    private Model3D _originalModel3D;
    public Model3D OriginalModel3D
    {
        get { return _originalModel3D; }
        private set { _originalModel3D = value; }
    }

    private MeshGeometry3D _originalMeshGeometry3D;
    public MeshGeometry3D OriginalMeshGeometry3D
    {
        get { return _originalMeshGeometry3D; }
        private set { _originalMeshGeometry3D = value; }
    }

    private bool _clipToPlane;
    public bool ClipToPlane
    {
        get { return _clipToPlane; }
        set { _clipToPlane = value; }
    }

    // To improve performance, we keep all the data
    private Point3D[] _originalPositions;

    private Point3D[] _shadowPositions;
    private Point3DCollection _shadowPosition3dCollection;
    private Int32Collection _shadowTriangleIndices;
    private MeshGeometry3D _shadowMeshGeometry3D;
    private Plane _shadowPlane;
    private Vector3D _planeWidthVector;
    private Plane[] _clippPlanes;

    public PlanarShadowMeshCreator(Model3D model3D)
    {
        if (model3D is null)
            throw new ArgumentNullException("model3D");

        OriginalModel3D = model3D;

        // Each mesh inside the model is merged into one geometry by MeshUtils.CombineAllMeshes
        // before its positions are copied.
        UpdateModel3D();
        // Clipping is on unless the caller turns it off.
        ClipToPlane = true;
    }

    public PlanarShadowMeshCreator(MeshGeometry3D meshGeometry3D)
    {
        if (meshGeometry3D is null)
            throw new ArgumentNullException("meshGeometry3D");

        OriginalMeshGeometry3D = meshGeometry3D;

        SetOriginalPositions(meshGeometry3D);
        ClipToPlane = true;
    }

    /// <summary>
    /// Throws when the instance was built from a Model3D, because only the MeshGeometry3D
    /// constructor sets OriginalMeshGeometry3D; UpdateModel3D has the matching restriction.
    /// </summary>
    public void UpdateMeshGeometry3D()
    {
        if (OriginalMeshGeometry3D is null)
            throw new Exception("OriginalMeshGeometry3D is null");

        SetOriginalPositions(OriginalMeshGeometry3D);
    }

    public void UpdateModel3D()
    {
        if (OriginalModel3D is null)
            throw new Exception("OriginalModel3D is null");

        MeshGeometry3D meshGeometry3D = MeshUtils.CombineAllMeshes(OriginalModel3D);
        SetOriginalPositions(meshGeometry3D);
    }

    private void SetOriginalPositions(MeshGeometry3D meshGeometry3D)
    {
        _originalPositions = new Point3D[meshGeometry3D.Positions.Count];
        meshGeometry3D.Positions.CopyTo(_originalPositions, 0);

        // The index collection is cloned, so later edits to the source mesh's indices only reach
        // the shadow after an Update call.
        _shadowTriangleIndices = meshGeometry3D.TriangleIndices.Clone();
    }


    public void SetPlane(PlaneVisual3D planeVisual3D)
    {
        SetPlane(planeVisual3D.CenterPosition, planeVisual3D.Normal, planeVisual3D.HeightDirection, planeVisual3D.Size);
    }

    public void SetPlane(Point3D planeCenter, Vector3D planeNormal, Vector3D planeHeightVector, System.Windows.Size planeSize)
    {
        planeNormal.Normalize();
        planeHeightVector.Normalize();
        // Width axis is normal × height; for normal (0,1,0) and height (0,0,-1) it is (-1,0,0).
        _planeWidthVector = Vector3D.CrossProduct(planeNormal, planeHeightVector);

        // d is chosen so that normal·center + d = 0; for normal (0,1,0) and center (0,-2,0), d =
        // 2.
        double d = -(planeNormal.X * planeCenter.X + planeNormal.Y * planeCenter.Y + planeNormal.Z * planeCenter.Z);
        _shadowPlane = new Plane(planeNormal, d);

        if (_clippPlanes == null)
            _clippPlanes = new Plane[4];

        // Each pair of edge planes sits half the size from the center, with its vector pointing
        // back toward the center; width 10 puts them at +5 and -5 along the width axis.
        _clippPlanes[0] = new Plane(planeCenter + (_planeWidthVector * planeSize.Width * 0.5), -_planeWidthVector);
        _clippPlanes[1] = new Plane(planeCenter - (_planeWidthVector * planeSize.Width * 0.5), _planeWidthVector);

        _clippPlanes[2] = new Plane(planeCenter + (planeHeightVector * planeSize.Height * 0.5), -planeHeightVector);
        _clippPlanes[3] = new Plane(planeCenter - (planeHeightVector * planeSize.Height * 0.5), planeHeightVector);
    }

    /// <summary>
    /// The direction is normalized here, so callers may pass any non-zero length.
    /// </summary>
    public MeshGeometry3D ApplyShadowMatrix(Vector3D directionalLightDirection)
    {
        directionalLightDirection.Normalize();
        Matrix3D shadowMatrix = _shadowPlane.GetDirectionalLightShadowMatrix(directionalLightDirection);
        return ApplyShadowMatrix(shadowMatrix);
    }

    public MeshGeometry3D ApplyShadowMatrix(Point3D pointLightPosition)
    {
        Matrix3D shadowMatrix = _shadowPlane.GetPointLightShadowMatrix(pointLightPosition);
        return ApplyShadowMatrix(shadowMatrix);
    }

    public MeshGeometry3D ApplyShadowMatrix(Matrix3D shadowMatrix)
    {
        // A null edge-plane array means SetPlane was never called, so the shadow plane is unset.
        if (_clippPlanes is null)
            throw new Exception("No Plane set; call SetPlane before calling ApplyShadowMatrix");

        var originalPositions = _originalPositions;
        int positionsCount = originalPositions.Length;

        // Get or create shadowPositions array
        Point3D[] shadowPositionsArray;
        // The array is reused while the vertex count is unchanged and reallocated when it differs.
        if (_shadowPositions is not null && _shadowPositions.Length == positionsCount)
            shadowPositionsArray = _shadowPositions;
        else
        {
            shadowPositionsArray = new Point3D[positionsCount];
            _shadowPositions = shadowPositionsArray;
        }

        // Apply shadow matrix on each position
        for (int i = 0; i < positionsCount; i++)
        {
            var shadowPosition = shadowMatrix.Transform(originalPositions[i]);
            shadowPositionsArray[i] = shadowPosition;
        }

        // Copy shadow positions to position3dCollection
        if (_shadowPosition3dCollection is null)
            _shadowPosition3dCollection = new Point3DCollection(shadowPositionsArray);
        else
        {
            _shadowPosition3dCollection.Clear();
            for (int i = 0; i < positionsCount; i++)
                _shadowPosition3dCollection.Add(shadowPositionsArray[i]);
        }

        // The same mesh instance is returned on later calls unless slicing replaces it, so a
        // caller's earlier result changes when this method runs again.
        if (_shadowMeshGeometry3D is null)
            _shadowMeshGeometry3D = new MeshGeometry3D();

        var shadowMeshGeometry3D = _shadowMeshGeometry3D;

        shadowMeshGeometry3D.Positions = _shadowPosition3dCollection;
        shadowMeshGeometry3D.TriangleIndices = _shadowTriangleIndices;

        // Every normal is the shadow plane's normal, and the normals are rebuilt only when the
        // vertex count changes.
        if (shadowMeshGeometry3D.Normals is null || shadowMeshGeometry3D.Normals.Count != positionsCount)
        {
            var normals = new Vector3DCollection(positionsCount);
            Vector3D shadowPlaneNormal = _shadowPlane.Normal;
            for (int i = 0; i < positionsCount; i++)
            {
                normals.Add(shadowPlaneNormal);
            }
            shadowMeshGeometry3D.Normals = normals;
        }

        if (ClipToPlane)
        {
            for (int i = 0; i < 4; i++)
            {
                // A Spanning result means the bounds cross this edge plane, so the mesh is sliced.
                // A Back result means nothing remains to show. Any other result keeps the mesh
                // unchanged for the next edge plane.
                Plane.PlaneIntersectionType intersectionType = _clippPlanes[i].GetIntersectionType(shadowMeshGeometry3D.Bounds);
                if (intersectionType == Plane.PlaneIntersectionType.Spanning)
                {
                    shadowMeshGeometry3D = _clippPlanes[i].SliceMeshGeometry3D(shadowMeshGeometry3D);
                    if (shadowMeshGeometry3D is null)
                        break;
                }
                else if (intersectionType == Plane.PlaneIntersectionType.Back)
                {
                    shadowMeshGeometry3D = null;
                    break;
                }
            }
        }

        // When clipping removes everything, an empty mesh is returned instead of null.
        if (shadowMeshGeometry3D is null)
            return new MeshGeometry3D();

        return shadowMeshGeometry3D;
    }
}
