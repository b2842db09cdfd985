using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Media3D;
using System.Windows.Media.Imaging;
using Elvozo.ObjFile;

namespace Elvozo
{
    /// <summary>
    /// Class that reads .OBJ files and creates WPF 3D objects from them
    /// </summary>
    /// <remarks>
    ///   Create a new instance and call one of the ReadModel3D methods to get a Model3D
    ///   that can be assigned to the Content property of a ModelVisual3D.
    /// 
    ///   Example:
    ///        var reader = new ReaderObj();
    ///        Model3D model3D = reader.ReadModel3D("House.obj");
    ///        modelVisual3D.Content = model3D;
    ///
    ///   The .obj file can also be read from a stream (see the ReadModel3D overloads that take a Stream).
    ///  </remarks>
    public class ReaderObj
    {
        private string _objFileName;
        private string _objDirectoryName;
        private ObjFileData _objFileData;
        private ObjMesh _currentMesh;
        private ObjMeshGroup _currentMeshGroup;

        /// <summary>
        /// Function that is used to resolve resource URI.
        /// This can be used to set a custom function that returns resource streams instead of using files on disk.
        /// </summary>
        public Func<string, Stream> ResolveResourceFunc { get; set; }


        /// <summary>
        /// Parsing warnings/errors.
        /// If IgnoreErrors is true then this property will contain all errors (it is null when there were no errors).
        /// </summary>
        public List<string> Errors { get; private set; }


        /// <summary>
        /// Ignore errors while reading the .obj file.
        /// Default value is true.
        /// </summary>
        public bool IgnoreErrors { get; set; }


        /// <summary>
        /// Detect the encoding when the stream contains byte order marks.
        /// Default value is true.
        /// </summary>
        public bool DetectEncodingFromByteOrderMarks { get; set; }

        /// <summary>
        /// Dictionary that contains named Model3D that were created due to "g" tag in ObjFile.
        /// Each model in the dictionary has GeometryModel3D named in the same was as the key in the dictionary.
        /// </summary>
        public Dictionary<string, Model3D> NamedObjects { get; internal set; }

        /// <summary>
        /// Gets or sets a ModelVisual3D object that WPF 3D model can be added to when it is parsed from ObjFile.
        /// This is useful if we want to show 3D model before the whole file is loaded.
        /// </summary>
        public ModelVisual3D ParentModelVisual3D { get; set; }


        /// <summary>
        /// Read and keep positions of each polygon so those can be later accessed by OriginalPositions property
        /// </summary>
        public bool ReadPolygonIndices { get; set; }


        /// <summary>
        /// Gets or sets the BitmapCacheOption value than indicates if the bitmap is loaded with OnLoad (bitmap is loaded immediately)
        /// or OnDemand (bitmap is loaded only when it is needed).
        /// If 3D models contain a lot of textures, WPF can run out of memory.
        /// Setting this property to OnLoad loads the bitmap immediately. WPF can then try to re-use the same bitmap in different textures if 
        /// the same image file is used in the model (many WPF 3D objects must not use the same MaterialType object but MUST reference the same bitmap source).
        /// Default value is OnLoad.
        /// </summary>
        public BitmapCacheOption BitmapCacheOption { get; set; }

        
        private readonly int[] _faceIndices;

        /// <summary>
        /// Constructor that creates new ReaderObj.
        /// </summary>
        public ReaderObj()
        {
            IgnoreErrors = true;
            DetectEncodingFromByteOrderMarks = true;
            BitmapCacheOption = BitmapCacheOption.OnLoad;
            _faceIndices = new int[3];
        }

        /// <summary>
        ///     Reads the .obj file and the material files that it references and converts it into a Model3D.
        ///     Textures are searched for in the directory of the .obj file.
        /// </summary>
        public Model3D ReadModel3D(string objFileName)
        {
            return ReadModel3D(objFileName, GetDirectoryPath(objFileName), null);
        }


        /// <summary>
        ///     Reads the .obj file and the material files that it references and converts it into a Model3D.
        /// </summary>
        public Model3D ReadModel3D(string objFileName, string texturesDirectory, Material? defaultMaterial)
        {
            if (objFileName == null)
            {
                throw new ArgumentNullException("objFileName");
            }

            ObjFileData objFileData = ReadFile(objFileName);

            ObjFileToWpfModel3DConverter converter = new ObjFileToWpfModel3DConverter();
            converter.TexturesDirectory = texturesDirectory;
            converter.ParentModelVisual3D = this.ParentModelVisual3D;
            converter.BitmapCacheOption = this.BitmapCacheOption;

            if (defaultMaterial != null)
                converter.DefaultMaterial = defaultMaterial;

            Model3D model3D = converter.Convert(objFileData);

            NamedObjects = converter.NamedObjects;

            return model3D;
        }

        /// <summary>
        ///     Reads the .obj data from the stream and converts it into a Model3D.
        ///     Material files are resolved with the resolveResourceFunc.
        /// </summary>
        public Model3D ReadModel3D(Stream objStream, Func<string, Stream>? resolveResourceFunc)
        {
            return ReadModel3D(objStream, resolveResourceFunc, null);
        }


        /// <summary>
        ///     Reads the .obj data from the stream and converts it into a Model3D.
        ///     Material files are resolved with the resolveResourceFunc.
        /// </summary>
        public Model3D ReadModel3D(Stream objStream, Func<string, Stream>? resolveResourceFunc, Material? defaultMaterial)
        {
            if (objStream == null)
            {
                throw new ArgumentNullException("objStream");
            }

            ResolveResourceFunc = resolveResourceFunc;

            ObjFileData objFileData = ReadStream(objStream);

            ObjFileToWpfModel3DConverter converter = new ObjFileToWpfModel3DConverter();
            converter.ResolveResourceFunc = resolveResourceFunc;
            converter.BitmapCacheOption = this.BitmapCacheOption;
            converter.ParentModelVisual3D = this.ParentModelVisual3D;

            if (defaultMaterial != null)
                converter.DefaultMaterial = defaultMaterial;

            Model3D model3D = converter.Convert(objFileData);

            NamedObjects = converter.NamedObjects;

            return model3D;
        }

        public ObjFileData ReadFile(string objFileName)
        {
            _objFileName = objFileName;

            using (Stream stream = FileOpener.OpenStream(objFileName, null, true, out _objDirectoryName))
            {
                using (StreamReader sr = new StreamReader(stream))
                {
                    Read(sr);
                }
            }

            ObjFileData objFileData = _objFileData;

            _objFileData = null;
            _currentMesh = null;
            _currentMeshGroup = null;
            _objFileName = null;

            return objFileData;
        }

        public ObjFileData ReadStream(Stream objStream)
        {
            _objFileName = null;

            using (StreamReader sr = new StreamReader(objStream, this.DetectEncodingFromByteOrderMarks))
            {
                Read(sr);
            }

            ObjFileData objFileData = _objFileData;
            _objFileData = null;
            _currentMesh = null;
            _currentMeshGroup = null;

            return objFileData;
        }


        private void Read(StreamReader streamReader)
        {
            ObjLineParser parser = new ObjLineParser();
            _objFileData = new ObjFileData(10);

            Errors = null;

            _currentMesh = null;
            _currentMeshGroup = null;

            int lineNumber = 0;

            ProcessNewMesh();

            while (!streamReader.EndOfStream)
            {
                try
                {
                    parser.ReadObjLine(streamReader, ref lineNumber);

                    if (parser.IsComment || !parser.HasTokens)
                        continue;

                    switch (parser.Kind)
                    {
                        case ObjLineParser.LineKind.Vertex:
                            _objFileData.Positions.Add(parser.GetPoint3D());
                            break;

                        case ObjLineParser.LineKind.TextureCoordinate:
                            _objFileData.TextureCoordinates.Add(parser.GetPoint());
                            break;

                        case ObjLineParser.LineKind.Normal:
                            _objFileData.Normals.Add(parser.GetVector3D());
                            break;

                        case ObjLineParser.LineKind.Face:
                            // Polygon = "f"
                            ProcessFace(parser);
                            break;

                        case ObjLineParser.LineKind.Line:
                            // LINE = "l"
                            ProcessLine(parser);
                            break;

                        case ObjLineParser.LineKind.MaterialLibrary:
                            // MATERIAL_LIB=mtllib
                            string libName = parser.GetRestOfLine();
                            ParseMaterialFileLite(libName);
                            break;

                        case ObjLineParser.LineKind.Group: // OBJECT_GROUP = "g"
                            string newMeshGroupName = parser.GetRestOfLine();
                            if (_currentMesh == null)
                                ProcessNewMesh();
                            else
                            {
                                if (_currentMeshGroup.PositionIndexes.Count > 0)
                                {
                                    _currentMeshGroup = new ObjMeshGroup();
                                    _currentMesh.ChildMeshGroups.Add(_currentMeshGroup);
                                }
                            }

                            _currentMeshGroup.Name = newMeshGroupName;
                            break;

                        case ObjLineParser.LineKind.Object: // OBJECT_NAME = "o"
                            string newMeshName = parser.GetRestOfLine();

                            // Create a new mesh when there are already some positions in the current mesh.
                            // We do not use _currentMeshName != newMeshName to create a new mesh, because some OBJ files
                            // have multiple "o" lines at the start of the OBJ file.
                            if (_objFileData.Positions.Count > 0)
                                ProcessNewMesh();

                            // in any case set the current (new or first) mesh name
                            _currentMesh.Name = newMeshName;
                            break;

                        case ObjLineParser.LineKind.UseMaterial: // MATERIAL_NAME = "usemtl"
                            string materialName = parser.GetRestOfLine(); // optional
                            if (!_objFileData.MaterialLibrary.TryGetValue(materialName, out ObjMaterial material))
                                ProcessError("Material not found: " + materialName);

                            // If new material is used in the same meshGroup than the first material, than split that mesh into two mesh groups
                            // This is done to enable support of .obj that use the folloging in materials definition:
                            // usemtl mtlPlastic         # use material named 'mtlPlastic'
                            // f  3313// 1960// 1958     # use mtlPlastic on this face
                            // usemtl mtlAluminum        # use material named 'mtlAluminum' from first verex
                            // f  1// 1969 3314//////    # use mtlAluminum on these faces (all faces under this material name until new usemtl command is used)
                            if (_currentMeshGroup.Material != null && _currentMeshGroup.Material != material)
                            {
                                var newMeshGroup = new ObjMeshGroup();
                                newMeshGroup.Name = _currentMesh.Name + " gr " + materialName;
                                _currentMesh.ChildMeshGroups.Add(newMeshGroup);

                                if (_currentMeshGroup.Name == _currentMesh.Name)
                                    _currentMeshGroup.Name = _currentMesh.Name + " gr " + _currentMeshGroup.Material.Name;

                                _currentMeshGroup = newMeshGroup;
                            }

                            _currentMeshGroup.Material = material;
                            break;

                        case ObjLineParser.LineKind.Unknown:
                            ProcessError("Unknown command in line number: " + lineNumber);
                            break;
                    }
                }
                catch (ObjFileException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    ProcessError(new ObjFileException("Error in line " + lineNumber + ": " + ex.Message, ex));
                }
            }
        }

        private void ProcessError(string errorMessage)
        {
            if (!IgnoreErrors)
                throw new ObjFileException(errorMessage);

            if (Errors == null)
                Errors = new List<string>();

            Errors.Add(errorMessage);
        }


        private void ProcessError(Exception ex)
        {
            if (!this.IgnoreErrors)
                throw ex;

            if (Errors == null)
                Errors = new List<string>();

            Errors.Add(ex.Message);
        }


        private void ProcessNewMesh()
        {
            // check if the previous mesh had a name - if not try to find it in mesh or mesh group names
            if (_currentMesh != null && _currentMesh.Name == null)
            {
                if (_currentMesh.ChildMeshGroups.Count > 0 && _currentMesh.ChildMeshGroups[0].Name != null)
                    _currentMesh.Name = _currentMesh.ChildMeshGroups[0].Name;
            }

            _currentMesh = new ObjMesh();

            _currentMeshGroup = new ObjMeshGroup();
            _currentMesh.ChildMeshGroups.Add(_currentMeshGroup);

            _objFileData.Meshes.Add(_currentMesh);
        }

        private void ProcessFace(ObjLineParser parser)
        {
            // type defines if face is a triangle, line or anything else
            int count = parser.TokenCount;

            if (count == 3)
            {
                // triangle: 0,1,2
                ProcessFacePosition(0, parser);
                ProcessFacePosition(1, parser);
                ProcessFacePosition(2, parser);
            }
            else if (count == 4)
            {
                // faces: {0,1,2}, {0,2,3}
                ProcessFacePosition(0, parser);
                ProcessFacePosition(1, parser);
                ProcessFacePosition(2, parser);
                ProcessFacePosition(0, parser);
                ProcessFacePosition(2, parser);
                ProcessFacePosition(3, parser);
            }
            else if (count == 2)
            {
                // line: 0,1,1 (still returns faces: {0,1,1})
                ProcessFacePosition(0, parser);
                ProcessFacePosition(1, parser);
                ProcessFacePosition(1, parser); // duplicate last item so that our count is always 3
            }
            else
            {
                // polygon: 0,1,2 ... n
                for (int f = 1; f < count - 1; f++)
                {
                    ProcessFacePosition(0, parser);
                    ProcessFacePosition(f, parser);
                    ProcessFacePosition(f + 1, parser);
                }
            }

            if (ReadPolygonIndices)
            {
                List<int> polygonIndices = _currentMeshGroup.PolygonIndexes;
                if (polygonIndices == null)
                {
                    polygonIndices = new List<int>(count);
                    _currentMeshGroup.PolygonIndexes = polygonIndices;
                }

                int firstIndex = -1;
                int posCount = _objFileData.Positions.Count;

                for (int f = 0; f < count; f++)
                {
                    parser.GetFaceIndices(f, _faceIndices);
                    int posIndex = _faceIndices[0];

                    if (posIndex <= 0)
                        posIndex = posCount + posIndex;
                    else
                        posIndex--;

                    if (posIndex >= 0 && posIndex != firstIndex)
                    {
                        polygonIndices.Add(posIndex);

                        if (firstIndex == -1)
                            firstIndex = posIndex;
                    }
                }

                if (firstIndex != -1)
                    polygonIndices.Add(firstIndex);
            }
        }


        void ProcessFacePosition(int index, ObjLineParser parser)
        {
            var n = parser.GetFaceIndices(index, _faceIndices);
            if (n == 0) // unparsed
                return;

            var p = _faceIndices[0];
            if (p <= 0)
                p = _objFileData.Positions.Count + p;
            else
                p--;

            if (p < 0)
                return;

            if (n == 1) // position only
            {
                _currentMeshGroup.PositionIndexes.Add(p);
                return;
            }

            int t = _faceIndices[1];
            if (t != int.MinValue)
            {
                if (t < 0)
                    t = _objFileData.TextureCoordinates.Count + t;
                else
                    t--;

                if (t < 0)
                    return;
            }

            int normalIndex;
            if (n > 2)
            {
                normalIndex = _faceIndices[2];
                if (normalIndex != int.MinValue)
                {
                    if (normalIndex < 0)
                        normalIndex = _objFileData.Normals.Count + normalIndex;
                    else
                        normalIndex--;

                    if (normalIndex < 0)
                        return;
                }
            }
            else
                normalIndex = -1;

            _currentMeshGroup.PositionIndexes.Add(p);

            if (t >= 0)
                _currentMeshGroup.TextureCoordinateIndexes.Add(t);

            if (normalIndex >= 0) _currentMeshGroup.NormalIndexes.Add(normalIndex);
        }

        private void ProcessLine(ObjLineParser parser)
        {
            int count = parser.TokenCount;

            // separate the positions of each line with -1
            if (_currentMeshGroup.PolygonIndexes != null && _currentMeshGroup.PolygonIndexes.Count > 0)
                _currentMeshGroup.PolygonIndexes.Add(-1);

            for (int i = 0; i < count; i++)
                ProcessLineFacePosition(i, parser);
        }

        void ProcessLineFacePosition(int index, ObjLineParser parser)
        {
            var n = parser.GetFaceIndices(index, _faceIndices);
            if (n == 0) // unparsed
                return;

            var p = _faceIndices[0];
            if (p <= 0)
                p = _objFileData.Positions.Count + p;
            else
                p--;

            if (p < 0)
                return;

            if (_currentMeshGroup.PolygonIndexes == null)
                _currentMeshGroup.PolygonIndexes= new List<int>(); 

            _currentMeshGroup.PolygonIndexes.Add(p);
        }


        private void ParseMaterialFileLite(string materialLibraryName)
        {
            if (String.IsNullOrEmpty(materialLibraryName))
            {
                ProcessError("Empty name for file with materials");
                return;
            }


            var ms = ResolveResource(materialLibraryName);
            if (ms == null)
            {
                ProcessError("Cannot open material file: " + materialLibraryName);
                return;
            }

            using (ms)
            {
                var sr = new StreamReader(ms);
                ParseMaterialFileLite(sr);
            }
        }


        private void ParseMaterialFileLite(StreamReader streamReader)
        {
            ObjLineParser parser = new ObjLineParser();

            int lineNumber = 0;
            ObjMaterial? currentInfo = null;

            try
            {
                while (!streamReader.EndOfStream)
                {
                    parser.ReadMaterialLine(streamReader, ref lineNumber);
                    if (parser.IsComment || !parser.HasTokens)
                        continue;

                    switch (parser.Kind)
                    {
                        case ObjLineParser.LineKind.NewMaterial:
                            var name = parser.GetRestOfLine();
                            currentInfo = new ObjMaterial(name) ;
                            _objFileData.MaterialLibrary[name] = currentInfo;
                            break;

                        case ObjLineParser.LineKind.DiffuseColor:
                            currentInfo.DiffuseColor = parser.GetColorArgb();
                            break;

                        case ObjLineParser.LineKind.Alpha:  // 'map_Kd' - Diffuse map
                            currentInfo.DiffuseTexture = parser.GetRestOfLine();
                            break;

                        case ObjLineParser.LineKind.SpecularColor:
                            currentInfo.SpecularColor = parser.GetColorRgb();
                            break;

                        case ObjLineParser.LineKind.SpecularPower: // 'map_Ks'
                            currentInfo.SpecularTexture = parser.GetRestOfLine();
                            break;

                        case ObjLineParser.LineKind.EmissiveColor: // 'Ns'
                            currentInfo.SpecularPower = parser.GetFloat();
                            break;

                        case ObjLineParser.LineKind.AmbientColor:
                            currentInfo.EmissiveColor = parser.GetColorRgb();
                            break;

                        case ObjLineParser.LineKind.Transparency:
                            currentInfo.Alpha = parser.GetFloat();
                            break;

                        case ObjLineParser.LineKind.Transmission: // 'Tr'
                            currentInfo.Alpha = 1-parser.GetFloat();
                            break;

                        case ObjLineParser.LineKind.DiffuseTexture:
                            currentInfo.BumpTexture = parser.GetRestOfLine();
                            break;

                        case ObjLineParser.LineKind.Sharpness:
                            currentInfo.AmbientColor = parser.GetColorRgb();
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                ProcessError(new ObjFileException("Error in line " + lineNumber + ": " + ex.Message, ex));
            }
        }
        
        private Stream? ResolveResource(string resourceUri)
        {
            Stream? resultStream;

            if (ResolveResourceFunc != null)
            {
                resultStream = ResolveResourceFunc(resourceUri);
                if (resultStream != null)
                    return resultStream;
            }

            string? fileName = null;

            if (Path.IsPathRooted(resourceUri))
                fileName = resourceUri;
            else if (!string.IsNullOrEmpty(_objFileName))
            {
                string? directory;
                if (!string.IsNullOrEmpty(_objDirectoryName))
                {
                    directory = _objDirectoryName;
                }
                else
                {
                    directory = GetDirectoryPath(_objFileName);
                }

                if (!string.IsNullOrEmpty(directory))
                {
                    fileName = Path.Combine(directory, resourceUri);
                }
            }

            if (fileName != null)
                return FileOpener.OpenStream(fileName, null, false, out _);

            return null;
        }

        private string? GetDirectoryPath(string filePath)
        {
            if (filePath == null)
                return null;

            int lastDirectorySeparatorIndex = filePath.LastIndexOf('\\');
            int lastAltDirectorySeparatorIndex = filePath.LastIndexOf('/');
            int lastActualDirectorySeparatorIndex = Math.Max(lastDirectorySeparatorIndex, lastAltDirectorySeparatorIndex);
            if (lastActualDirectorySeparatorIndex == -1)
                return null;

            string directoryPath = filePath.Substring(0, lastActualDirectorySeparatorIndex + 1);
            return directoryPath;
        }
    }
}
