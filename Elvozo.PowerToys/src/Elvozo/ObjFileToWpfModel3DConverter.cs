using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using Elvozo.Common.Models;
using Elvozo.ObjFile;
using Elvozo.Utilities;
using Int32Collection = System.Windows.Media.Int32Collection;
using MeshGeometry3D = System.Windows.Media.Media3D.MeshGeometry3D;
using Model3D = System.Windows.Media.Media3D.Model3D;
using PointCollection = System.Windows.Media.PointCollection;

namespace Elvozo
{
    /// <summary>
    /// ObjFileToWpfModel3DConverter can convert <see cref="ObjFileData"/> with <see cref="ObjMesh"/> to a WPF 3D Model3D. 
    /// Converter also read textures and apply them to the 3D model (single textures for each <see cref="ObjMeshGroup"/> with different material).
    /// </summary>
    public class ObjFileToWpfModel3DConverter
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Dictionary<ObjMaterial, Material> _createdMaterials;

        /// <summary>
        /// Gets or sets the Material that will be applied to all 3D models when there will be no material specified in OBJ file.
        /// </summary>
        public Material DefaultMaterial { get; set; }

        /// <summary>
        /// Gets or sets the Material that will be applied to the back side of 3D models..
        /// </summary>
        public Material DefaultBackMaterial { get; set; }


        private bool _invertYTextureCoordinate;
        /// <summary>
        /// Gets or sets a bool that specifies if the Y texture coordinates should be inverted (1-y)
        /// The default value is true that means that all loaded OBJs have inverted textures.
        /// </summary>
        public bool InvertYTextureCoordinate
        {
            get { return _invertYTextureCoordinate; }
            set { _invertYTextureCoordinate = value; }
        }

        private string _texturesDirectory;

        /// <summary>
        /// Gets or sets a path in which textures are searched (including subdirectories). 
        /// If the OBJ file already has specified a path for textures, then this property is ignored.
        /// </summary>
        public string TexturesDirectory
        {
            get { return _texturesDirectory; }
            set { _texturesDirectory = value; }
        }

        /// <summary>
        /// Gets or sets a function that is used to resolve resource names to a Stream.
        /// Stream from the returned function is used to load materials. Path name ends without extension. Extension is always jpg.
        /// If the function is not set (is null) or if it returns null for a material, then the TexturesDirectory property is used to determine location of the texture file.
        /// </summary>
        public Func<string, Stream> ResolveResourceFunc { get; set; }

        private bool _reuseMaterials;
        /// <summary>
        /// Gets or sets a bool value that specifies if a single material should be created for the same meterial name. true by default.
        /// </summary>
        public bool ReuseMaterials
        {
            get { return _reuseMaterials; }
            set { _reuseMaterials = value; }
        }

        private Dictionary<string, Model3D> _namedObjects;
        /// <summary>
        /// Dictionary with named objects that were defined in the OBJ file as "g" or "o"
        /// </summary>
        public Dictionary<string, Model3D> NamedObjects
        {
            get { return _namedObjects; }
            private set { _namedObjects = value; }
        }

        /// <summary>
        /// Gets or sets a ModelVisual3D to which converter can add temporary Visual3Ds (for example the first hierarchy level of GroupModel3D that defines the parent visual).
        /// This property is set when data is exported to GeometryModel3D and the exported model is set to Visual3D.Content property.
        /// Consumers should use this property to add automatically crated Visual3D objects.
        /// </summary>
        public ModelVisual3D ParentModelVisual3D { get; set; }

        private BitmapCacheOption _bitmapCacheOption;
        /// <summary>
        /// Get or sets the BitmapCacheOption which is passed to bitmap texture loader for OBJ material resources.
        /// This property can be used to change the BitmapCacheOption.
        /// The default value is BitmapCacheOption.OnLoad (1).
        /// </summary>
        public BitmapCacheOption BitmapCacheOption
        {
            get { return _bitmapCacheOption; }
            set { _bitmapCacheOption = value; }
        }

        /// <summary>
        /// ObjFileToWpfModel3DConverter can convert <see cref="ObjFileData"/> with <see cref="ObjMesh"/> to a WPF 3D Model3D. 
        /// This class can also read textures and apply them to the 3D model (single textures for each <see cref="ObjMeshGroup"/> with different material).
        /// </summary>
        public ObjFileToWpfModel3DConverter()
        {
            ReuseMaterials = true;
            InvertYTextureCoordinate = true;
            BitmapCacheOption = BitmapCacheOption.OnLoad;

            DefaultMaterial = new DiffuseMaterial(Brushes.Silver);
        }

        /// <summary>
        /// Convert <see cref="ObjFileData"/> (that should contain at least one <see cref="ObjMesh"/> in <see cref="ObjFileData.Meshes"/> property) 
        /// to an WPF 3D Model3D that can be added to a Viewport3D
        /// </summary>
        /// <param name="objFileData"></param>
        /// <returns></returns>
        public Model3D Convert(ObjFileData objFileData)
        {
            Model3DGroup model3DGroup = new Model3DGroup();

            InitializeConverter();

            foreach (ObjMesh meshData in objFileData.Meshes)
            {
                Model3D meshModel3D = GenerateModel3D(meshData, objFileData);

                model3DGroup.Children.Add(meshModel3D);
            }

            if (model3DGroup.Children.Count == 1)
                return model3DGroup.Children[0];

            _createdMaterials.Clear();

            return model3DGroup;
        }

        /// <summary>
        ///  Convert <see cref="ObjMesh"/> to an WPF 3D Model3D that can be added to a Viewport3D
        /// </summary>
        /// <param name="meshData"></param>
        /// <param name="objFileData"></param>
        /// <returns></returns>
        public Model3D Convert(ObjMesh meshData, ObjFileData objFileData)
        {
            InitializeConverter();

            Model3D meshModel3D = GenerateModel3D(meshData, objFileData);

            _createdMaterials.Clear();

            return meshModel3D;
        }

        /// <summary>
        /// Convert <see cref="ObjMaterial"/> definition to a WPF Material
        /// </summary>
        /// <param name="objMaterial">The material that provides diffuse, specular, emissive colors and optional diffuse texture.</param>
        /// <returns>Converted material.</returns>
        public Material Convert(ObjMaterial objMaterial)
        {
            if (objMaterial == null)
            {
                if (DefaultMaterial != null)
                    return DefaultMaterial;

                return null;
            }

            CheckCreatedMaterials();

            Material material;
            if (ReuseMaterials && _createdMaterials.TryGetValue(objMaterial, out material))
                return material;

            MaterialGroup materialGroup = new MaterialGroup();

            DiffuseMaterial diffuseMaterial = null;


            string texturePath = objMaterial.DiffuseTexture;
            if (!String.IsNullOrEmpty(texturePath))
            {
                BitmapImage bitmapImage = null;

                if (ResolveResourceFunc != null)
                {
                    var textureStream = ResolveResourceFunc(texturePath);

                    if (textureStream != null)
                    {
                        bitmapImage = new BitmapImage();
                        bitmapImage.BeginInit();
                        bitmapImage.CacheOption = this.BitmapCacheOption;
                        bitmapImage.StreamSource = textureStream;
                        bitmapImage.EndInit();
                    }
                }

                if (bitmapImage == null)
                {
                    // Try to also change slashes to normal Windows \\ backwards slash
                    string fullTexturePath = GetFullMaterialFileName(texturePath);

                    bool exists = false;

                    if (!fullTexturePath.StartsWith("/")) // User have specified an Uri resource 
                        exists = File.Exists(fullTexturePath);

                    if(exists)
                    {
                        try
                        {
                            Stream textureStream = File.OpenRead(fullTexturePath);

                            bitmapImage = new BitmapImage();
                            bitmapImage.BeginInit();
                            bitmapImage.CacheOption = this.BitmapCacheOption;
                            bitmapImage.StreamSource = textureStream;
                            bitmapImage.EndInit();

                            // Only OnLoad has decoded the bitmap by now; the other cache options read it from the stream later, so for them it stays open
                            if (this.BitmapCacheOption == BitmapCacheOption.OnLoad)
                                textureStream.Dispose();
                        }
                        catch (IOException)
                        {
                            bitmapImage = null;
                        }
                    }
                }

                if (bitmapImage != null)
                {
                    var imgBrush = new ImageBrush(bitmapImage);
                    imgBrush.TileMode = TileMode.Tile; // Comment this to map the image to UV from 0 to 1
                    imgBrush.ViewportUnits = BrushMappingMode.Absolute;

                    if (objMaterial.Alpha < 1)
                        imgBrush.Opacity = objMaterial.Alpha;

                    diffuseMaterial = new DiffuseMaterial(imgBrush);
                    materialGroup.Children.Add(diffuseMaterial);
                }
            }

            if (diffuseMaterial == null)
            {
                var brush = new SolidColorBrush(objMaterial.DiffuseColor);

                if (objMaterial.Alpha < 1)
                    brush.Opacity = objMaterial.Alpha;

                diffuseMaterial = new DiffuseMaterial(brush);
                materialGroup.Children.Add(diffuseMaterial);
            }

            if (objMaterial.SpecularPower > 0 && objMaterial.SpecularColor != Colors.Black)
            {
                var specularMaterial = new SpecularMaterial(new SolidColorBrush(objMaterial.SpecularColor), objMaterial.SpecularPower);
                materialGroup.Children.Add(specularMaterial);
            }

            if (objMaterial.EmissiveColor.R != 0 || objMaterial.EmissiveColor.G != 0 || objMaterial.EmissiveColor.B != 0)
            {
                var emissiveMaterial = new EmissiveMaterial(new SolidColorBrush(objMaterial.EmissiveColor));
                materialGroup.Children.Add(emissiveMaterial);
            }

            if (materialGroup.Children.Count == 1)
                material = materialGroup.Children[0];
            else
                material = materialGroup;


            if (ReuseMaterials)
                _createdMaterials.Add(objMaterial, material);

            if (!string.IsNullOrEmpty(objMaterial.Name))
                material.SetName(objMaterial.Name);

            return material;
        }



        private void InitializeConverter()
        {
            CheckCreatedMaterials();

            NamedObjects = new Dictionary<string, Model3D>();
        }

        private Model3D GenerateModel3D(ObjMesh objMesh, ObjFileData objFileData)
        {
            var meshModel3D = new Model3DGroup();
            
            Point3DCollection points;
            Vector3DCollection normals;
            PointCollection textureCoordinates;
            Int32Collection triangleIndices;
            List<Point3D> objPoints;
            List<Vector3D> objNormals;
            List<Point> objTextureCoordinates;

            int positionIndexesCount;

            Dictionary<int, int> objPolygonIndexesDictionary = null;

            foreach (var objMeshGroup in objMesh.ChildMeshGroups)
            {
                positionIndexesCount = objMeshGroup.PositionIndexes.Count;
                if (positionIndexesCount == 0)
                {
                    // For diagnostics purposes add PolyLine3D children
                    if (objMeshGroup.PolygonIndexes == null || objMeshGroup.PolygonIndexes.Count <= 0 || ParentModelVisual3D == null)
                        continue;

                    AddPolyLine3DsToModel3DGroup(objMeshGroup, objFileData, meshModel3D);
                }

                points = new Point3DCollection(positionIndexesCount);
                triangleIndices = new Int32Collection(positionIndexesCount);

                if (objMeshGroup.NormalIndexes != null && objMeshGroup.NormalIndexes.Count == positionIndexesCount)
                    normals = new Vector3DCollection(positionIndexesCount);
                else
                    normals = null;

                if (objMeshGroup.TextureCoordinateIndexes != null && objMeshGroup.TextureCoordinateIndexes.Count == positionIndexesCount)
                    textureCoordinates = new PointCollection(positionIndexesCount);
                else
                    textureCoordinates = null;




                objPoints = objFileData.Positions;
                objNormals = objFileData.Normals;
                objTextureCoordinates = objFileData.TextureCoordinates;


                if (objMeshGroup.PolygonIndexes != null)
                {
                    // Finding polygon indexes with IndexOf is very slow for big meshes. 
                    // To optimize this, read the index with a dictionary with [objPosition, triangleIndex] pairs.
                    if (objPolygonIndexesDictionary == null)
                        objPolygonIndexesDictionary = new Dictionary<int, int>(positionIndexesCount);
                    else
                        objPolygonIndexesDictionary.Clear();
                }

                for (int j = 0; j < positionIndexesCount; j++)
                {
                    var posIndex = objMeshGroup.PositionIndexes[j];
                    points.Add(new Point3D(objPoints[posIndex].X, objPoints[posIndex].Y, objPoints[posIndex].Z));

                    if (objPolygonIndexesDictionary != null)
                        objPolygonIndexesDictionary[posIndex] = points.Count - 1;

                    if (normals != null)
                    {
                        posIndex = objMeshGroup.NormalIndexes[j];
                        normals.Add(new Vector3D(objNormals[posIndex].X, objNormals[posIndex].Y, objNormals[posIndex].Z));
                    }

                    if (textureCoordinates != null)
                    {
                        posIndex = objMeshGroup.TextureCoordinateIndexes[j];
                        if (InvertYTextureCoordinate) // OBJ textures have inverted Y coordinate
                            textureCoordinates.Add(new Point(objTextureCoordinates[posIndex].X, 1 - objTextureCoordinates[posIndex].Y));
                        else
                            textureCoordinates.Add(new Point(objTextureCoordinates[posIndex].X, objTextureCoordinates[posIndex].Y));
                    }

                    triangleIndices.Add(j);
                }


                var meshGeometry3D = new MeshGeometry3D();
                meshGeometry3D.Positions = points;

                if (normals != null)
                    meshGeometry3D.Normals = normals;

                if (textureCoordinates != null)
                    meshGeometry3D.TextureCoordinates = textureCoordinates;

                meshGeometry3D.TriangleIndices = triangleIndices;


                var polygonIndices = objMeshGroup.PolygonIndexes;

                if (polygonIndices != null && positionIndexesCount > 0)
                {
                    int polygonIndicesCount = polygonIndices.Count;

                    if (polygonIndicesCount > 0)
                    {
                        Int32Collection resultPolygonIndicesCollection;
                        if (objPolygonIndexesDictionary != null)
                        {
                            resultPolygonIndicesCollection = new Int32Collection(polygonIndicesCount);

                            try
                            {
                                for (int pi = 0; pi < polygonIndicesCount; pi++)
                                    resultPolygonIndicesCollection.Add(objPolygonIndexesDictionary[polygonIndices[pi]]);
                            }
                            catch // could happen if there are errors in the OBJ file (this way user will still have a mesh)
                            {
                                resultPolygonIndicesCollection = null;
                            }

                        }
                        else
                        {
                            resultPolygonIndicesCollection = new Int32Collection(polygonIndices);
                        }

                        if (resultPolygonIndicesCollection != null)
                            meshGeometry3D.SetPolygonIndices(resultPolygonIndicesCollection);
                    }
                }


                var material = Convert(objMeshGroup.Material);

                var geometryModel3D = new GeometryModel3D(meshGeometry3D, material);

                if (DefaultBackMaterial != null)
                    geometryModel3D.BackMaterial = DefaultBackMaterial;

                meshModel3D.Children.Add(geometryModel3D);

                var name = objMeshGroup.Name;
                if (!String.IsNullOrEmpty(name))
                {
                    NamedObjects[name] = geometryModel3D; // Update should be used because "g" can appear multiple times in OBJ file (duplicate groups will override each other)
                    geometryModel3D.SetName(name);
                }
            }


            if (meshModel3D.Children.Count == 1) // If there is only one model, then return this model, instead of ModelModel3DGroup wrapper
            {
                var name = objMesh.Name;

                if (!string.IsNullOrEmpty(name))
                {
                    NamedObjects[name] = meshModel3D.Children[0]; // Update should be used because "o" can appear multiple times in OBJ file (duplicate groups will override each other)
                    meshModel3D.Children[0].SetName(name);
                }

                return meshModel3D.Children[0];
            }

            var modelName = objMesh.Name;
            if (!String.IsNullOrEmpty(modelName))
            {
                NamedObjects[modelName] = meshModel3D; // Update should be used because "o" can appear multiple times in OBJ file (duplicate groups will override each other)
                meshModel3D.SetName(modelName);
            }


            return meshModel3D;
        }

        private void AddPolyLine3DsToModel3DGroup(ObjMeshGroup objMeshGroup, ObjFileData objFileData, Model3DGroup meshModel3D)
        {
            List<int> objPolygonIndexes = objMeshGroup.PolygonIndexes;
            var objPolygonIndexesCount = objPolygonIndexes.Count;

            if (objPolygonIndexesCount < 2)
                return;

            Color lineColor;
            if (objMeshGroup.Material != null)
                lineColor = objMeshGroup.Material.DiffuseColor;
            else
                lineColor = ModelUtils.GetMaterialDiffuseColor(DefaultMaterial, Colors.Black, true);

            List<Point3D> objPositions = objFileData.Positions;
            var tempPointCollection = new Point3DCollection();

            int i = 0;
            while (i < objPolygonIndexesCount)
            {
                if ((i + 2 < objPolygonIndexesCount && objPolygonIndexes[i + 2] < 0) || (i + 2 == objPolygonIndexesCount))
                {
                    var p1 = objPositions[objPolygonIndexes[i]];
                    var p2 = objPositions[objPolygonIndexes[i + 1]];

                    var lineModel3D = Models.Line3DFactory.CreateLine3D(p1, p2, 1, lineColor, LineCap.Flat, LineCap.Flat, ParentModelVisual3D);

                    meshModel3D.Children.Add(lineModel3D);

                    i += 3;
                    continue;
                }

                while (i < objPolygonIndexesCount)
                {
                    var currentChildIndex = objPolygonIndexes[i];
                    i++;

                    if (currentChildIndex == -1)  // PolyLine3D is done
                        break;

                    tempPointCollection.Add(objPositions[currentChildIndex]);
                }

                if (tempPointCollection.Count > 1)
                {
                    var lineModel3D = Models.Line3DFactory.CreatePolyLine3D(tempPointCollection, 1, lineColor, false, LineCap.Flat, LineCap.Flat, ParentModelVisual3D);
                    meshModel3D.Children.Add(lineModel3D);
                }

                tempPointCollection.Clear();
            }
        }

        private void CheckCreatedMaterials()
        {
            if (_createdMaterials == null)
                _createdMaterials = new Dictionary<ObjMaterial, Material>();
        }

        private string GetFullMaterialFileName(string materialFileName)
        {
            materialFileName = materialFileName.Replace('/', '\\');

            if (System.IO.Path.IsPathRooted(materialFileName))
                return materialFileName;

            string fullFilePath;
            if (!String.IsNullOrEmpty(TexturesDirectory))
                fullFilePath = Path.Combine(TexturesDirectory, materialFileName);
            else
                fullFilePath = materialFileName;

            return fullFilePath;
        }
    }
}
