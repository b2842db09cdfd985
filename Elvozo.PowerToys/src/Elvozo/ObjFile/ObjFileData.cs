using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Media3D;

namespace Elvozo.ObjFile;

/// <summary>
/// ObjFileData represents parsed data from a (.obj file) file.
/// 
/// ObjFileData contains: Positions, Normals, TextureCoordinates, MaterialLibrary and Meshes.
///
/// </summary>
public class ObjFileData
{
    /// <summary>
    /// Creates a new ObjFileData with empty collections.
    /// </summary>
    /// <param name="initialCollectionsCapacity">initial capacity of the Positions, Normals and TextureCoordinates lists</param>
    public ObjFileData(int initialCollectionsCapacity = 10)
    {
        MaterialLibrary = new Dictionary<string, ObjMaterial>();
        Meshes          = new List<ObjMesh>();

        Positions          = new List<Point3D>(initialCollectionsCapacity);
        Normals            = new List<Vector3D>(initialCollectionsCapacity);
        TextureCoordinates = new List<Point>(initialCollectionsCapacity);

    }

    /// <summary>
    /// Positions collection contains a list of all positions that were parsed from a (.obj file) file.
    /// 
    /// Positions are defined with "v" parameter in obj file.
    /// </summary>
    public List<Point3D> Positions { get; private set; }

    /// <summary>
    /// Normals collection contains a list of all normals that were parsed from a (.obj file) file.
    /// 
    /// Normals are defined with "vn" parameter in obj file.
    /// </summary>
    public List<Vector3D> Normals  { get; private set; }

    /// <summary>
    /// TextureCoordinates collection contains a list of all texture coordinates that were parsed from a (.obj file) file.
    /// 
    /// Textures are defined with "vt" parameter in obj file.
    /// </summary>
    public List<Point> TextureCoordinates  { get; private set; }

    /// <summary>
    /// MaterialLibrary is a dictionary that contains all materials from the loaded (.mtl) file.
    /// 
    /// The name of the material is used as a key.
    /// </summary>
    public Dictionary<string, ObjMaterial> MaterialLibrary { get; private set; }

    /// <summary>
    /// Meshes is a list of all mesh objects that were parsed from a (.obj file) file.
    /// </summary>
    public List<ObjMesh> Meshes { get; private set; }
}
