namespace Elvozo.Meshes;

/// <summary>
/// Defines how texture coordinates will be generated for the extruded mesh.
/// </summary>
public enum ExtrudeTextureCoordinatesGenerationType
{
    /// <summary>
    /// No texture mapping will be created.
    /// </summary>
    None,

    /// <summary>
    /// Texture coordinates will be generated for the extruded mesh by using the AddTextureCoordinatesOnXBeginAndXEnd method.
    /// This use a texture with "color progress" starting from left (U=0) and progressing to the right (U=1).
    ///
    /// This method add caps at begin and end of the mesh. The left side is duplicated and is used for the bottom-left cap.
    ///
    /// Samples using this texture mapping are: TorusKnotSample (TorusKnotSample_deo-showCode) and FlightLine3DSample.
    /// </summary>
    AddAdditionalPositions,

    /// <summary>
    /// Texture coordinate will be generated as if the path was wrapped around a cylinder.
    /// The end text coordinates are not at U=0 and U=1.
    /// </summary>
    Cylindrical
}
