/*
 * Builds a box as a Model3DGroup of six GeometryModel3D children, each one a subdivided plane made
 * by PlaneMesh3D. CreateMultiMaterialBox works out each face center from half the box size and
 * passes CreateSide that center, the outward normal, a height direction, the face size and two
 * cell counts; CreateSide wraps the plane geometry with the face material.
 */
using System.Windows.Media.Media3D;
using Elvozo.Meshes;

namespace Elvozo.Models;

/// <summary>
/// Model3DFactory creates Model3D objects made of several meshes.
/// </summary>
public static class Model3DFactory
{
    /// <summary>
    /// Creates a box as Model3DGroup with one GeometryModel3D for each side, in this order: top, bottom, left, right, front, back.
    /// Each side is divided into the specified number of cells; with isTwoSidedMaterial the side material is also used as back material.
    /// </summary>
    public static Model3DGroup CreateMultiMaterialBox(Point3D centerPosition, Size3D size, int xCellsCount, int yCellsCount, int zCellsCount,
                                                      Material topMaterial, Material bottomMaterial, Material leftMaterial, Material rightMaterial, Material frontMaterial, Material backMaterial,
                                                      bool isTwoSidedMaterial)
    {
        // Shared height direction for the four vertical faces; top and bottom cannot use it
        // because their normal is parallel to it.
        var up = new Vector3D(0, 1, 0);
        // Half extents move each face center out from centerPosition; e.g. size (2, 4, 6) at the
        // origin puts the top center at (0, 2, 0) and the front center at (0, 0, 3).
        double halfX = size.X / 2;
        double halfY = size.Y / 2;
        double halfZ = size.Z / 2;

        var model3DGroup = new Model3DGroup();

        // Top and bottom have normals along Y, so Z serves as their height direction (-Z for top,
        // +Z for bottom); their X by Z size is split by xCellsCount and zCellsCount.
        model3DGroup.Children.Add(CreateSide(centerPosition + new Vector3D(0, halfY, 0), new Vector3D(0, 1, 0), new Vector3D(0, 0, -1), new Size(size.X, size.Z), xCellsCount, zCellsCount, topMaterial, isTwoSidedMaterial));
        model3DGroup.Children.Add(CreateSide(centerPosition + new Vector3D(0, -halfY, 0), new Vector3D(0, -1, 0), new Vector3D(0, 0, 1), new Size(size.X, size.Z), xCellsCount, zCellsCount, bottomMaterial, isTwoSidedMaterial));
        // Left and right faces span Z by Y, so their width is divided by zCellsCount and their
        // height by yCellsCount.
        model3DGroup.Children.Add(CreateSide(centerPosition + new Vector3D(-halfX, 0, 0), new Vector3D(-1, 0, 0), up, new Size(size.Z, size.Y), zCellsCount, yCellsCount, leftMaterial, isTwoSidedMaterial));
        model3DGroup.Children.Add(CreateSide(centerPosition + new Vector3D(halfX, 0, 0), new Vector3D(1, 0, 0), up, new Size(size.Z, size.Y), zCellsCount, yCellsCount, rightMaterial, isTwoSidedMaterial));
        // Front and back faces span X by Y and use xCellsCount and yCellsCount.
        model3DGroup.Children.Add(CreateSide(centerPosition + new Vector3D(0, 0, halfZ), new Vector3D(0, 0, 1), up, new Size(size.X, size.Y), xCellsCount, yCellsCount, frontMaterial, isTwoSidedMaterial));
        model3DGroup.Children.Add(CreateSide(centerPosition + new Vector3D(0, 0, -halfZ), new Vector3D(0, 0, -1), up, new Size(size.X, size.Y), xCellsCount, yCellsCount, backMaterial, isTwoSidedMaterial));

        return model3DGroup;
    }

    private static GeometryModel3D CreateSide(Point3D sideCenterPosition, Vector3D normal, Vector3D heightDirection, Size sideSize, int widthCellsCount, int heightCellsCount, Material material, bool isTwoSidedMaterial)
    {
        var planeMesh3D = new PlaneMesh3D(sideCenterPosition, normal, heightDirection, sideSize, widthCellsCount, heightCellsCount);

        // With a null BackMaterial, WPF draws no back faces, so the side is visible only from
        // outside the box.
        return new GeometryModel3D(planeMesh3D.Geometry, material)
        {
            BackMaterial = isTwoSidedMaterial ? material : null
        };
    }
}
