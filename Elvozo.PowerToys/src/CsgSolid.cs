using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using Elvozo.Utilities;

/// <summary>
/// Solid that is defined by a list of polygons and can be combined with other solids (union, subtraction and intersection) by using BSP trees.
/// </summary>
class CsgSolid
{
    public List<Polygon> Polygons;

    private BspNode _bspTree;

    public CsgSolid()
    {
    }

    public CsgSolid(List<Polygon> polygons)
    {
        Polygons = polygons;
    }

    /// <summary>
    /// Builds the BSP tree from a copy of the polygons.
    /// </summary>
    public void BuildTree()
    {
        _bspTree = new BspNode(Clone().Polygons);
    }

    public CsgSolid Clone()
    {
        var clonedPolygons = new List<Polygon>(Polygons.Count);

        foreach (var polygon in Polygons)
            clonedPolygons.Add(polygon.Clone());

        return new CsgSolid(clonedPolygons);
    }

    public CsgSolid Union(CsgSolid other)
    {
        var thisTree = _bspTree?.Clone() ?? new BspNode(Clone().Polygons);
        var otherTree = other._bspTree?.Clone() ?? new BspNode(other.Clone().Polygons);

        thisTree.ClipTo(otherTree);
        otherTree.ClipTo(thisTree);
        otherTree.Invert();
        otherTree.ClipTo(thisTree);
        otherTree.Invert();
        thisTree.Build(otherTree.AllPolygons());

        return new CsgSolid(thisTree.AllPolygons());
    }

    public CsgSolid Subtract(CsgSolid other, bool addOtherPolygons = true)
    {
        var thisTree = _bspTree?.Clone() ?? new BspNode(Clone().Polygons);
        var otherTree = other._bspTree?.Clone() ?? new BspNode(other.Clone().Polygons);

        thisTree.Invert();
        thisTree.ClipTo(otherTree);

        if (addOtherPolygons)
        {
            otherTree.ClipTo(thisTree);
            otherTree.Invert();
            otherTree.ClipTo(thisTree);
            otherTree.Invert();
            thisTree.Build(otherTree.AllPolygons());
        }

        thisTree.Invert();

        return new CsgSolid(thisTree.AllPolygons());
    }

    public CsgSolid Intersect(CsgSolid other)
    {
        var thisTree = _bspTree?.Clone() ?? new BspNode(Clone().Polygons);
        var otherTree = other._bspTree?.Clone() ?? new BspNode(other.Clone().Polygons);

        thisTree.Invert();
        otherTree.ClipTo(thisTree);
        otherTree.Invert();
        thisTree.ClipTo(otherTree);
        otherTree.ClipTo(thisTree);
        thisTree.Build(otherTree.AllPolygons());
        thisTree.Invert();

        return new CsgSolid(thisTree.AllPolygons());
    }

    /// <summary>
    /// Polygon object that is defined with a list of points.
    /// </summary>
    public class Polygon
    {
        private const double EPSILON = 1e-05;

        public List<Point3D> vertices;

        public bool hasPlane;

        public Vector3D planeNormal;
        public double planeOffset;

        public Polygon(List<Point3D> points)
        {
            vertices = points;
            UpdatePlane();
        }

        public void UpdatePlane()
        {
            if (vertices == null || vertices.Count < 3)
            {
                hasPlane = false;
                return;
            }

            var v1 = vertices[0];
            var v3 = vertices[1] - vertices[0];
            var v2 = vertices[2] - vertices[0];

            var n = Vector3D.CrossProduct(v3, v2);
            var nDistance = n.Length;

            if (MathUtils.IsZero(nDistance))
            {
                hasPlane = false;
                return;
            }

            planeNormal = n / nDistance;
            planeOffset = -(planeNormal.X * v1.X + planeNormal.Y * v1.Y + planeNormal.Z * v1.Z);
            hasPlane = true;
        }

        public Polygon Clone()
        {
            return new Polygon(new List<Point3D>(vertices));
        }

        public void Invert()
        {
            vertices.Reverse();

            if (hasPlane)
            {
                planeNormal = -planeNormal;
                planeOffset = -planeOffset;
            }
        }


        /// <summary>
        /// Classify a polygon as lying in the plane, in Front, Back or Intersecting a plane.
        /// Polygons in the plane are added to coplanarFrontPolygons (when facing the same direction as the plane) or to coplanarBackPolygons.
        /// Polygons in front are added to frontPolygons and polygons behind to backPolygons.
        /// If the polygon is Intersecting, split it and add the results to frontPolygons and backPolygons.
        /// </summary>
        public void Split(BspNode plane, List<Polygon> coplanarFrontPolygons, List<Polygon> coplanarBackPolygons, List<Polygon> frontPolygons, List<Polygon> backPolygons)
        {
            var points = vertices;
            int pointCount = points.Count;

            if (pointCount < 3)
                throw new Exception("polygon should have at least 3 points.");

            if (!hasPlane)
                UpdatePlane();

            int polygonType = 0;
            if (plane.sideBuffer == null || plane.sideBuffer.Length <= pointCount)
                plane.sideBuffer = new byte[pointCount];

            var planeNormal = plane.planeNormal;
            var normalX = planeNormal.X;
            var normalY = planeNormal.Y;
            var normalZ = planeNormal.Z;
            var planeDist = plane.planeOffset;


            for (int i = 0; i < pointCount; i++)
            {
                var point = points[i];
                var distance = (normalX * point.X + normalY * point.Y + normalZ * point.Z) + planeDist;
                var state = distance < -EPSILON ? (byte)2 : (distance > EPSILON ? (byte)1 : (byte)0);
                polygonType |= state;
                plane.sideBuffer[i] = state;
            }


            switch (polygonType)
            {
                case 0:
                    // Polygon is in the same plane - order poly based on Normal info
                    if (coplanarFrontPolygons != null)
                    {
                        if (Vector3D.DotProduct(planeNormal, this.planeNormal) > 0) // sameDirection
                        {
                            coplanarFrontPolygons.Add(this);
                        }
                        else if (coplanarBackPolygons != null)
                        {
                            coplanarBackPolygons.Add(this);
                        }
                        break;
                    }

                    break;

                case 1: // in front of plane.
                    if (frontPolygons != null)
                    {
                        frontPolygons.Add(this);
                    }
                    break;

                case 2: // behind plane.
                    if (backPolygons != null)
                    {
                        backPolygons.Add(this);
                    }
                    break;

                case 3:
                    var frontPoints = new List<Point3D>();
                    var backPoints = new List<Point3D>();

                    for (int i = 0; i < pointCount; i++)
                    {
                        int next = (i + 1) % pointCount;
                        var currentPointState = plane.sideBuffer[i];
                        var nextPointState = plane.sideBuffer[next];

                        var p = points[i];

                        if (currentPointState != 2)
                            frontPoints.Add(p);

                        if (currentPointState != 1)
                            backPoints.Add(p);

                        if ((currentPointState | nextPointState) == 3)
                        {
                            var v1 = p;
                            var v2 = points[next] - points[i];
                            v2.Normalize();

                            double denom = Vector3D.DotProduct(v2, planeNormal);

                            if (Elvozo.Utilities.MathUtils.IsZero(denom) == false)
                            {
                                double k = (-planeDist - (v1.X * normalX + v1.Y * normalY + v1.Z * normalZ)) / denom;

                                var p0 = v1 + v2 * k;
                                frontPoints.Add(p0);
                                backPoints.Add(p0);
                            }
                        }
                    }

                    if (frontPoints.Count >= 3 && frontPolygons != null)
                        frontPolygons.Add(new Polygon(frontPoints));

                    if (backPoints.Count >= 3 && backPolygons != null)
                        backPolygons.Add(new Polygon(backPoints));
                    break;
            }
        }

        public void Split(BspNode plane, ref List<Polygon> intersectedFrontPolygons, ref List<Polygon> intersectedBackPolygons)
        {
            var points = vertices;
            int pointCount = points.Count;

            if (pointCount < 3)
                throw new Exception("polygon should have at least 3 points.");

            if (!hasPlane)
                UpdatePlane();

            int polygonType = 0;
            if (plane.sideBuffer == null || plane.sideBuffer.Length <= pointCount)
                plane.sideBuffer = new byte[pointCount];

            var planeNormal = plane.planeNormal;
            var normalX = planeNormal.X;
            var normalY = planeNormal.Y;
            var normalZ = planeNormal.Z;
            var planeDist = plane.planeOffset;

            for (int i = 0; i < pointCount; i++)
            {
                var point = points[i];
                var distance = (normalX * point.X + normalY * point.Y + normalZ * point.Z) + planeDist;
                var state = distance < -EPSILON ? (byte)2 : (distance > EPSILON ? (byte)1 : (byte)0);
                polygonType |= state;
                plane.sideBuffer[i] = state;
            }


            switch (polygonType)
            {
                case 0:
                    // Polygon is in the same plane - order poly based on Normal info
                    if (Vector3D.DotProduct(planeNormal, this.planeNormal) > 0) // sameDirection
                    {
                        if (intersectedFrontPolygons == null)
                            intersectedFrontPolygons = new List<Polygon>();

                        intersectedFrontPolygons.Add(this);
                    }
                    else
                    {
                        if (intersectedBackPolygons == null)
                            intersectedBackPolygons = new List<Polygon>();

                        intersectedBackPolygons.Add(this);
                    }

                    break;

                case 1: // in front of plane.
                    if (intersectedFrontPolygons == null)
                        intersectedFrontPolygons = new List<Polygon>();

                        intersectedFrontPolygons.Add(this);
                    break;

                case 2: // behind plane.
                    if (intersectedBackPolygons == null)
                        intersectedBackPolygons = new List<Polygon>();

                    intersectedBackPolygons.Add(this);
                    break;

                case 3:
                    var frontPoints = new List<Point3D>();
                    var backPoints = new List<Point3D>();

                    for (int i = 0; i < pointCount; i++)
                    {
                        int next = (i + 1) % pointCount;
                        var currentPointState = plane.sideBuffer[i];
                        var nextPointState = plane.sideBuffer[next];

                        var p = points[i];

                        if (currentPointState != 2)
                            frontPoints.Add(p);

                        if (currentPointState != 1)
                            backPoints.Add(p);

                        if ((currentPointState | nextPointState) == 3)
                        {
                            var v1 = p;
                            var v2 = points[next] - points[i];
                            v2.Normalize();

                            double denom = Vector3D.DotProduct(v2, planeNormal);

                            if (Elvozo.Utilities.MathUtils.IsZero(denom) == false)
                            {
                                double k = (-planeDist - (v1.X * normalX + v1.Y * normalY + v1.Z * normalZ)) / denom;

                                var p0 = v1 + v2 * k;
                                frontPoints.Add(p0);
                                backPoints.Add(p0);
                            }
                        }
                    }

                    if (frontPoints.Count >= 3)
                    {
                        if (intersectedFrontPolygons == null)
                            intersectedFrontPolygons = new List<Polygon>();

                        intersectedFrontPolygons.Add(new Polygon(frontPoints));
                    }

                    if (backPoints.Count >= 3)
                    {
                        if (intersectedBackPolygons == null)
                            intersectedBackPolygons = new List<Polygon>();

                        intersectedBackPolygons.Add(new Polygon(backPoints));
                    }

                    break;
            }
        }
    }


    /// <summary>
    /// Node of a BSP tree that holds the polygons lying in its plane and the front and back child nodes.
    /// </summary>
    public class BspNode
    {
        public List<Polygon> polygons;

        public bool hasPlane;

        public Vector3D planeNormal;
        public double planeOffset;

        public BspNode front;
        public BspNode back;

        /// <summary>
        /// Reusable buffer with states for all points of the polygon that is cut by this plane.
        /// </summary>
        public byte[] sideBuffer;


        public BspNode()
        {
            polygons = new List<Polygon>();
        }

        /// <summary>
        /// Build a BSP tree out of "polygons". When called on a BSP tree node, the BSP tree is built from the list of polygons that are present at that node.
        /// </summary>
        public BspNode(List<Polygon> polygons)
            : this()
        {
            if (polygons.Count == 1)
                this.polygons = polygons;
            else
                // Subdivide polygons recursively.
                Build(polygons);
        }


        /// <summary>
        /// Deep copy of this BSP tree (nodes and polygons), so that clipping, inverting or building into the copy leaves this tree unchanged.
        /// </summary>
        public BspNode Clone()
        {
            return new BspNode() {polygons = polygons?.ConvertAll(p => p.Clone()), planeNormal = planeNormal, planeOffset = planeOffset, hasPlane = hasPlane, front = front?.Clone(), back = back?.Clone()};
        }

        /// <summary>
        /// Invert all polygons in the BSP tree.
        /// </summary>
        public void Invert()
        {
            if (polygons != null)
                foreach (var poly in polygons)
                    poly.Invert();

            if (hasPlane)
            {
                planeNormal = -planeNormal;
                planeOffset = -planeOffset;
            }

            if (front != null)
                front.Invert();

            if (back != null)
                back.Invert();

            var swap = front;
            front = back;
            back = swap;
        }

        /// <summary>
        /// Recursively remove all polygons in "polygons" that are inside this BSP tree.
        /// </summary>
        public List<Polygon> ClipPolygons(List<Polygon> polygons)
        {
            if (hasPlane == false)
                return new List<Polygon>(polygons);

            List<Polygon> intersectedFrontPolygons = null;
            List<Polygon> intersectedBackPolygons = null;

            int count = polygons.Count;
            for (int i = 0; i < count; i++)
            {
                polygons[i].Split(this, ref intersectedFrontPolygons, ref intersectedBackPolygons);
            }

            if (front != null && intersectedFrontPolygons != null && intersectedFrontPolygons.Count > 0)
                intersectedFrontPolygons = front.ClipPolygons(intersectedFrontPolygons);

            if (back != null && intersectedBackPolygons != null && intersectedBackPolygons.Count > 0)
            {
                intersectedBackPolygons = back.ClipPolygons(intersectedBackPolygons);

                if (intersectedFrontPolygons == null || intersectedFrontPolygons.Count == 0)
                {
                    return intersectedBackPolygons;
                }
                else if (intersectedBackPolygons != null && intersectedBackPolygons.Count > 0)
                {
                    intersectedFrontPolygons.AddRange(intersectedBackPolygons);
                }
            }

            return intersectedFrontPolygons;
        }

        /// <summary>
        /// Remove all polygons in this BSP tree that are inside the other BSP tree.
        /// </summary>
        public void ClipTo(BspNode csgPlane)
        {
            if (polygons != null)
                polygons = csgPlane.ClipPolygons(polygons);

            if (front != null)
                front.ClipTo(csgPlane);

            if (back != null)
                back.ClipTo(csgPlane);
        }

        /// <summary>
        /// Return a list of all polygons in this BSP tree.
        /// </summary>
        public List<Polygon> AllPolygons()
        {
            int childrenCount = GetChildrenPolyCount();
            if (childrenCount == 0)
                return new List<Polygon>();

            var polygonList = new List<Polygon>(childrenCount);
            CollectPolygons(polygonList);

            return polygonList;
        }

        /// <summary>
        /// Adds all polygons in this BSP tree to the resultPolygonList.
        /// </summary>
        public void CollectPolygons(List<Polygon> resultPolygonList)
        {
            if (polygons != null)
                resultPolygonList.AddRange(polygons);

            if (front != null)
                front.CollectPolygons(resultPolygonList);

            if (back != null)
                back.CollectPolygons(resultPolygonList);
        }

        private int GetChildrenPolyCount()
        {
            int count;

            if (polygons != null)
                count = polygons.Count;
            else
                count = 0;

            if (front != null)
                count += front.GetChildrenPolyCount();

            if (back != null)
                count += back.GetChildrenPolyCount();

            return count;
        }

        /// <summary>
        /// Build a BSP tree out of "polygons". When called on a BSP tree node, the BSP tree is built from the list of polygons that are present at that node.
        /// </summary>
        public void Build(List<Polygon> polygons)
        {
            if (polygons == null || polygons.Count == 0)
                return;

            if (!hasPlane)
            {
                if (polygons[0].hasPlane == false)
                    polygons[0].UpdatePlane();

                planeNormal = polygons[0].planeNormal;
                planeOffset = polygons[0].planeOffset;
                hasPlane = polygons[0].hasPlane;
            }

            var frontPolygons = new List<Polygon>();
            var backPolygons = new List<Polygon>();

            if (this.polygons == null) // ClipTo leaves null when all of this node's polygons were clipped away
                this.polygons = new List<Polygon>();

            int count = polygons.Count;
            for (int i = 0; i < count; i++)
            {
                polygons[i].Split(this, this.polygons, this.polygons, frontPolygons, backPolygons);
            }

            // If we have front polygons, make sure there is a front child node - create one if needed.
            if (frontPolygons.Count > 0)
            {
                var frontChildPlane = front;
                if (frontChildPlane == null)
                {
                    frontChildPlane = new BspNode();
                    front = frontChildPlane;
                }

                // SPECIAL CASE: this is much faster then calling Add method in the next if part
                if (frontPolygons.Count == count)
                {
                    if (frontChildPlane.polygons == null || frontChildPlane.polygons.Count == 0)
                        frontChildPlane.polygons = polygons;
                    else
                        frontChildPlane.polygons.AddRange(polygons);
                }
                else
                {
                    frontChildPlane.Build(frontPolygons);
                }
            }

            // If we have back polygons, make sure there is a back child node - create one if needed.
            if (backPolygons.Count > 0)
            {
                var backChildPlane = back;
                if (backChildPlane == null)
                {
                    backChildPlane = new BspNode();
                    back = backChildPlane;
                }

                // SPECIAL CASE: this is much faster then calling Add method in the next if part
                if (backPolygons.Count == count)
                {
                    if (backChildPlane.polygons == null || backChildPlane.polygons.Count == 0)
                        backChildPlane.polygons = polygons;
                    else
                        backChildPlane.polygons.AddRange(polygons);
                }
                else
                {
                    backChildPlane.Build(backPolygons);
                }
            }
        }
    }
}
