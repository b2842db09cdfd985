using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

// See http://en.wikipedia.org/wiki/Wavefront_.obj_file
internal class ObjLineParser
{
    private List<TokenSpan> _tokenSpans;

    // _firstTokenStart, _firstTokenLength and _firstTokenChar describe the first token in a line.
    private int _firstTokenStart;             // Start index of the first token in a line.
    private int _firstTokenLength;            // Length of the first token in a line.
    private char _firstTokenChar;             // The first character of the first token in a line
    private char[] _charLine;                 // The content of the line converted to char[]
    private string _line;                     // The line content

    private LineKind _lineTokenType = LineKind.Unknown;

    /// <summary>
    /// Gets the content of the current line.
    /// </summary>
    public string Text
    {
        get { return _line; }
    }

    public LineKind Kind
    {
        get { return _lineTokenType; }
        private set { _lineTokenType = value; }
    }

    public bool HasTokens { get; private set; }

    public bool IsComment { get; private set; }

    public int TokenCount
    {
        get
        {
            if (!HasTokens || IsComment)
                return 0;

            if (_tokenSpans.Count == 0)
                CreateTokenSpans();

            return _tokenSpans.Count;
        }
    }

    public enum LineKind
    {
        Unknown = 0,
        Empty = 1,
        Comment = 2,
        Object = 3,             // o
        Vertex = 4,             // v
        TextureCoordinate = 5,  // vt
        Normal = 6,             // vn
        Group = 7,              // g
        SmoothingGroup = 8,     // s
        Line = 9,               // l
        Face = 10,              // f
        MaterialLibrary = 11,   // mtllib
        UseMaterial = 12,       // usemtl
        NewMaterial = 13,
        DiffuseColor = 14,
        Alpha = 15,
        SpecularColor = 16,
        SpecularPower = 17,
        EmissiveColor = 18,
        AmbientColor = 19,
        Transparency = 20,
        Illumination = 21,
        DiffuseTexture = 22,
        SpecularTexture = 23,
        BumpTexture = 24,
        AmbientTexture = 25,
        Sharpness = 26,
        OpticalDensity = 27,
        Transmission = 28,
        TransmissionFilter = 29
    }

    public ObjLineParser()
    {
        _tokenSpans = new List<TokenSpan>(6);
    }

    /// <summary>
    /// Reads a line of an obj file from the stream reader and determines its kind.
    /// The function sets internal variables that can be retrieved with GetString and other getters.
    /// </summary>
    public void ReadObjLine(StreamReader streamReader, ref int lineNumber)
    {
        ReadLineContent(streamReader, ref lineNumber);
        ParseObjLineKind();
    }

    /// <summary>
    /// Reads a line of a material file from the stream reader and determines its kind.
    /// </summary>
    public void ReadMaterialLine(StreamReader streamReader, ref int lineNumber)
    {
        ReadLineContent(streamReader, ref lineNumber);
        ParseMaterialLineKind();
    }

    #region ReadLine
    private void ReadLineContent(StreamReader streamReader, ref int lineNumber)
    {
        IsComment = false;

        _tokenSpans.Clear();

        _line = streamReader.ReadLine();

        lineNumber++;

        if (_line == null)
        {
            _charLine = null;
            HasTokens = false;
            return;
        }

        // While the end of line has a '\' character
        while (IsFollowingLine(_line))
        {
            _line = _line.Substring(0, _line.Length - 1);

            //Read in the next line
            var line2 = streamReader.ReadLine();
            lineNumber++;

            if (line2 != null)
            {
                _line += line2;
            }
        }

        var lineLength = _line.Length;
        if (lineLength == 0)
        {
            HasTokens = false;
            _charLine = null;
            return;
        }

        _charLine = _line.ToCharArray();
        HasTokens = true;

        _firstTokenLength = 0;

        for (var i = 0; i < lineLength; ++i)
        {
            var currentChar = _charLine[i];

            if (currentChar == ' ' || currentChar == '\t')
            {
                if (_firstTokenLength <= 0)
                    continue;

                break;
            }

            if (_firstTokenLength == 0)
            {
                _firstTokenStart = i;
                _firstTokenLength = 1;
                _firstTokenChar = currentChar;
            }
            else
            {
                _firstTokenLength++;
            }
        }

        if (_firstTokenChar == '#')
        {
            IsComment = true;
        }
    }

    private void ParseObjLineKind()
    {
        // analyse the line type
        if (!HasTokens || IsComment)
            return;

        Kind = LineKind.Unknown;

        switch (_firstTokenChar)
        {
            case 'v':
                if (_firstTokenLength == 1)
                {
                    Kind = LineKind.Vertex;
                    break;
                }

                if (_firstTokenLength == 2)
                {
                    var vt2 = _charLine[_firstTokenStart + 1];

                    if (vt2 == 'n')
                    {
                        Kind = LineKind.Normal;
                    }
                    else if(vt2 == 't')
                    {
                        Kind = LineKind.TextureCoordinate;
                    }
                }
                break;

            case 'f':
                if (_firstTokenLength == 1)
                {
                    Kind = LineKind.Face;
                }
                break;

            case 'l':
                if (_firstTokenLength == 1)
                {
                    Kind = LineKind.Line;
                }
                break;

            case 'o':
                if (_firstTokenLength == 1)
                {
                    Kind = LineKind.Object;
                }
                break;

            case 'g':
                if (_firstTokenLength == 1)
                {
                    Kind = LineKind.Group;
                }
                break;

            case 's':
                if (_firstTokenLength == 1)
                {
                    Kind = LineKind.SmoothingGroup;
                }
                break;

            case 'm':
                if (_firstTokenLength == 6 && (_charLine[_firstTokenStart + 1] == 't' || _charLine[_firstTokenStart + 2] == 'l' || _charLine[_firstTokenStart + 3] == 'l' || _charLine[_firstTokenStart + 4] == 'i' || _charLine[_firstTokenStart + 5] == 'b'))
                {
                    Kind = LineKind.MaterialLibrary;
                }
                break;

            case 'u':
                if (_firstTokenLength == 6 && (_charLine[_firstTokenStart + 1] == 's' || _charLine[_firstTokenStart + 2] == 'e' || _charLine[_firstTokenStart + 3] == 'm' || _charLine[_firstTokenStart + 4] == 't' || _charLine[_firstTokenStart + 5] == 'l'))
                {
                    Kind = LineKind.UseMaterial;
                }
                break;
        }
    }

    private void ParseMaterialLineKind()
    {
        if (!HasTokens || IsComment)
            return;

        var keyword = _line.Substring(_firstTokenStart, _firstTokenLength).ToLower();

        if (keyword == StringResources.Lookup("", 62355))
            Kind = LineKind.NewMaterial;
        else if (keyword == StringResources.Lookup("", 61408))
            Kind = LineKind.DiffuseColor;
        else if (keyword == StringResources.Lookup("", 61357))
            Kind = LineKind.Alpha;
        else if (keyword == StringResources.Lookup("", 58838))
            Kind = LineKind.SpecularColor;
        else if (keyword == StringResources.Lookup("", 59347))
            Kind = LineKind.EmissiveColor;
        else if (keyword == StringResources.Lookup("", 62475))
            Kind = LineKind.SpecularPower;
        else if (keyword == StringResources.Lookup("", 59762))
            Kind = LineKind.AmbientColor;
        else if (keyword == StringResources.Lookup("", 58592))
            Kind = LineKind.Transparency;
        else if (keyword == StringResources.Lookup("", 62382))
            Kind = LineKind.Illumination;
        else if (keyword == StringResources.Lookup("", 61597))
            Kind = LineKind.OpticalDensity;
        else if (keyword == StringResources.Lookup("", 60840))
            Kind = LineKind.Transmission;
        else if (keyword == StringResources.Lookup("", 58022))
            Kind = LineKind.BumpTexture;
        else if (keyword == StringResources.Lookup("", 62814))
            Kind = LineKind.TransmissionFilter;
        else if (keyword == StringResources.Lookup("", 63372))
            Kind = LineKind.Sharpness;
        else if (keyword == StringResources.Lookup("", 58613))
            Kind = LineKind.AmbientTexture;
        else if (keyword == StringResources.Lookup("", 57552) || keyword == StringResources.Lookup("", 58068))
            Kind = LineKind.DiffuseTexture;
        else if (keyword == StringResources.Lookup("", 61444))
            Kind = LineKind.SpecularTexture;
        else
            Kind = LineKind.Unknown;
    }

    private bool IsFollowingLine(string line)
    {
        if (String.IsNullOrEmpty(line))
            return false;

        return (line[line.Length - 1] == '\\');
    }
    #endregion

    public string GetRestOfLine()
    {
        return _line.Substring(_firstTokenStart + _firstTokenLength).Trim();
    }

    public float GetFloat()
    {
        return GetFloat(0);
    }

    public float GetFloat(int tokenIndex)
    {
        if (_tokenSpans.Count == 0)
            CreateTokenSpans();

        return NumberParser.ParseFloat(_charLine, _tokenSpans[tokenIndex].Start, _tokenSpans[tokenIndex].Length);
    }

    public float GetFloatOrDefault(int tokenIndex, float missingFloatValue)
    {
        if (_tokenSpans.Count == 0)
            CreateTokenSpans();

        if (tokenIndex >= _tokenSpans.Count)
            return missingFloatValue;

        return NumberParser.ParseFloat(_charLine, _tokenSpans[tokenIndex].Start, _tokenSpans[tokenIndex].Length);
    }

    public int GetInt(int tokenIndex)
    {
        if (_tokenSpans.Count == 0)
            CreateTokenSpans();

        return NumberParser.ParseInt(_charLine, _tokenSpans[tokenIndex].Start, _tokenSpans[tokenIndex].Length);
    }

    public Point3D GetPoint3D()
    {
        return new Point3D(GetFloat(0), GetFloat(1), GetFloat(2));
    }

    public Vector3D GetVector3D()
    {
        return new Vector3D(GetFloat(0), GetFloat(1), GetFloat(2));
    }

    public Point GetPoint()
    {
        return new Point(GetFloat(0), GetFloat(1));
    }

    public Color GetColorRgb()
    {
        return Color.FromRgb((byte)(GetFloat(0) * 255), (byte)(GetFloat(1) * 255), (byte)(GetFloat(2) * 255));
    }

    public Color GetColorArgb()
    {
        return Color.FromArgb((byte)(GetFloatOrDefault(3, 1) * 255), (byte)(GetFloat(0) * 255), (byte)(GetFloat(1) * 255), (byte)(GetFloat(2) * 255));
    }

    public string GetString(int tokenIndex)
    {
        if (_tokenSpans.Count == 0)
            CreateTokenSpans();

        return _line.Substring(_tokenSpans[tokenIndex].Start, _tokenSpans[tokenIndex].Length);
    }

    /// <summary>
    /// Gets up to three Integers.  Handy for indicies reading.
    /// The Input parameter Indicies is not allocated,
    /// so when used multiple times it will help performance. 
    /// </summary>
    /// <param name="wordNum"></param>
    /// <param name="indexes"></param>
    /// <returns></returns>
    public int GetFaceIndices(int wordNum, int[] indexes)
    {
        var j = 0;

        // Get the words delimited by the first word
        var ptr = _tokenSpans[wordNum].Start;
        var tokenEnd = ptr + _tokenSpans[wordNum].Length;
        var length = 0;
        for (var i = ptr; i < tokenEnd; i++)
        {
            var achar = _charLine[i];

            if (achar != '/')
            {
                length++;
            }
            else
            {
                // a delimiter found
                if (length > 0)
                {
                    indexes[j] = NumberParser.ParseInt(_charLine, ptr, length);
                }
                else
                {
                    indexes[j] = Int32.MinValue; //No assignment was made.
                }
                
                j++;

                ptr = i + 1;
                length = 0;

                //Only allow three
                if (j >= 3)
                    break;
            }
        }

        //Last one
        if (length > 0)
        {
            indexes[j] = NumberParser.ParseInt(_charLine, ptr, length);
            j++;
        }

        return j;
    }

    private void CreateTokenSpans()
    {
        var start = -1;
        var length = 0;

        // Get the words delimited by the first Word
        var end = _charLine.Length;
        var firstTokenEnd = _firstTokenStart + _firstTokenLength;
        for (var i = firstTokenEnd; i < end; i++)
        {
            var achar = _charLine[i];

            if (achar == ' ' || achar == '\t')
            {
                if (length > 0)
                {
                    _tokenSpans.Add(new TokenSpan(start, length));
                    length = 0;
                }
            }
            else if (length == 0)
            {
                start = i;
                length = 1;
            }
            else
            {
                length++;
            }
        } // end for loop

        //Last Word
        if (length > 0)
            _tokenSpans.Add(new TokenSpan(start, length));
    }

    public override string ToString()
    {
        return _line;
    }

    private struct TokenSpan
    {
        public int Start;
        public int Length;

        public TokenSpan(int start, int length)
        {
            this.Start = start;
            this.Length = length;
        }
    }
}

namespace Elvozo.ObjFile
{
    // ObjMaterial class is used to save information from .mtl file
    public class ObjMaterial
    {
        /// <summary>
        /// Name of the material
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets/sets material's alpha.
        /// </summary>
        public float Alpha { get; set; }

        /// <summary>
        /// Gets/sets the name of the diffuse texture.
        /// </summary>
        public string DiffuseTexture { get; set; }

        /// <summary>
        /// Gets/sets the specular power.
        /// </summary>
        public float SpecularPower { get; set; }

        /// <summary>
        /// Gets/sets the name of the specular power texture.
        /// </summary>
        public string SpecularTexture { get; set; }

        /// <summary>
        /// Gets/sets the name of the bump texture.
        /// </summary>
        public string BumpTexture { get; set; }


        /// <summary>
        /// Gets/sets the color of the material's ambient reflection.
        /// </summary>
        public Color AmbientColor { get; set;  }

        /// <summary>
        /// Gets/sets the color of the material's diffuse reflection.
        /// </summary>
        public Color DiffuseColor { get; set;  }

        /// <summary>
        /// Gets/sets the color of the material's emissive reflection.
        /// </summary>
        public Color EmissiveColor { get; set;  }

        /// <summary>
        /// Gets/sets the color of the material's specular reflection.
        /// </summary>
        public Color SpecularColor { get; set; }


        public ObjMaterial()
        {
            Alpha = 1f;
        }

        public ObjMaterial(string name)
            : this()
        {
            Name = name;
        }
    }

    // ObjMesh is used for temporary memory when parsing obj file.
    public class ObjMesh
    {
        /// <summary>
        /// Gets/sets the name of the obj mesh.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Contains a list of child ObjMeshGroup objects.
        /// </summary>
        public List<ObjMeshGroup> ChildMeshGroups { get; private set; }


        public ObjMesh() { ChildMeshGroups = new List<ObjMeshGroup>(); }

        public ObjMesh(string name) : this() { Name = name; }

        public override string ToString()
        {
            return string.Format("ObjMesh {0}", Name ?? "");
        }
    }

    // ObjMeshGroup is used for temporary memory when parsing obj file.
    public class ObjMeshGroup
    {
        /// <summary>
        /// Gets/sets the name of the ObjMeshGroup.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Contains a list of position (vertex) indexes.
        /// </summary>
        public List<int> PositionIndexes { get; private set; }

        /// <summary>
        /// Contains a list of normal indexes.
        /// </summary>
        public List<int> NormalIndexes { get; private set; }

        /// <summary>
        /// Gets texture coordinate indexes.
        /// </summary>
        public List<int> TextureCoordinateIndexes { get; private set; }

        /// <summary>
        /// Gets polygon indexes (indexes to first, second or third indexes). The value of indexed can be -1.
        /// </summary>
        public List<int> PolygonIndexes { get; set; }

        /// <summary>
        /// Gets/sets the material of the ObjMeshGroup.
        /// </summary>
        public ObjMaterial Material { get; set; }


        public ObjMeshGroup()
        {
            PositionIndexes = new List<int>();
            NormalIndexes = new List<int>();
            TextureCoordinateIndexes = new List<int>();
        }

        public ObjMeshGroup(string name) : this() { Name = name; }

        public override string ToString()
        {
            return string.Format("ObjMeshGroup {0}", Name ?? "");
        }
    }
}
