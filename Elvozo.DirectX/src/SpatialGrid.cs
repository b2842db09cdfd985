/*
 * Buckets vertex positions into a cubic grid with CellsPerAxis cells along each axis spanning a
 * bounding box. AddVertices maps each position to a cell, clamps it into range and appends the
 * vertex's array index and a GridPoint made from its position to two parallel per-cell lists,
 * created only when a cell first receives a vertex.
 */
using System.Collections.Generic;
using System;
using SharpDX;
using Elvozo.DirectX;

internal class SpatialGrid
{
    BoundingBox _bbox;
    int _count;
    int _divInAllDim;
    List<int>[, ,] _cellIndices;
    /// <summary>
    /// Parallel to _cellIndices: in each cell the j-th entry comes from the vertex with the j-th
    /// index, and both lists are null for a cell no vertex has reached.
    /// </summary>
    List<GridPoint>[, ,] _cellEntries;
    int _defaultCapacity;


    public BoundingBox Bounds
    {
        get { return _bbox; }
        private set { _bbox = value; }
    }

    public int ItemCount
    {
        get { return _count; }
        private set { _count = value; }
    }

    public int CellsPerAxis
    {
        get { return _divInAllDim; }
        private set { _divInAllDim = value; }
    }

    public List<int>[, ,] CellIndices
    {
        get { return _cellIndices; }
        private set { _cellIndices = value; }
    }

    public List<GridPoint>[, ,] CellEntries
    {
        get { return _cellEntries; }
        private set { _cellEntries = value; }
    }

    /// <summary>
    /// Read only when a cell's lists are first created, so changing it later affects only cells
    /// that are still empty.
    /// </summary>
    public int ListCapacity
    {
        get { return _defaultCapacity; }
        set { _defaultCapacity = value; }
    }

    public SpatialGrid(int divInAllDim, BoundingBox bbox)
    {
        Bounds = bbox;
        CellsPerAxis = divInAllDim;
        CellIndices = new List<int>[divInAllDim, divInAllDim, divInAllDim];
        CellEntries = new List<GridPoint>[divInAllDim, divInAllDim, divInAllDim];
        ListCapacity = 16;
    }

    public void AddVertices(PositionNormalTexture[] vertexDataArray)
    {
        float startX = Bounds.Minimum.X;
        float startY = Bounds.Minimum.Y;
        float startZ = Bounds.Minimum.Z;

        // Cells per world unit; X bounds 0 to 10 with 4 cells give 0.4, so x = 7.5 maps to cell 3.
        float scaleX = CellsPerAxis / (Bounds.Maximum.X - Bounds.Minimum.X);
        float scaleY = CellsPerAxis / (Bounds.Maximum.Y - Bounds.Minimum.Y);
        float scaleZ = CellsPerAxis / (Bounds.Maximum.Z - Bounds.Minimum.Z);

        int oneLess = CellsPerAxis - 1;

        int length = vertexDataArray.Length;

        for (int i = 0; i < length; i++)
        {
            Vector3 position = vertexDataArray[i].Position;

            // The cast truncates toward zero, so a position slightly below the minimum, such as -1
            // giving -0.4, still lands in cell 0.
            int x = (int)((position.X - startX) * scaleX);
            int y = (int)((position.Y - startY) * scaleY);
            int z = (int)((position.Z - startZ) * scaleZ);

            // Positions on or past the maximum are pulled into the last cell: x = 10 gives 4,
            // clamped to 3; points outside the box are kept, not rejected.
            x = Math.Min(oneLess, Math.Max(0, x));
            y = Math.Min(oneLess, Math.Max(0, y));
            z = Math.Min(oneLess, Math.Max(0, z));


            List<int> indices = CellIndices[x, y, z];
            List<GridPoint> entries = CellEntries[x, y, z];

            if (indices == null)
            {
                indices = new List<int>(ListCapacity);
                CellIndices[x, y, z] = indices;

                entries = new List<GridPoint>(ListCapacity);
                CellEntries[x, y, z] = entries;
            }

            // i counts from zero within this call, so vertices from a second call reuse the same
            // index numbers while ItemCount keeps growing.
            indices.Add(i);
            entries.Add(new GridPoint(position));
        }

        ItemCount += length;
    }
}
