using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Media.Media3D;
using SharpDX;

namespace Elvozo.DirectX.Models
{
    /// <summary>
    /// IsolinesInfo reads the line data that an object stored in a Model3D's Tag gives for drawing the model as 3D lines (a geometry provider).
    /// The tag object is read by reflection (its type is not referenced here): it is an isolines object when it has
    /// a LinePositions (IList of Vector3 or Point3D, or a collection of such lists) or MultiPolyLinePositions (collection of such lists) property or field;
    /// the other values (IsConnectedLines, ShareOriginalDataArray, LineColor, LineThickness, DepthOffset, LineCapStart, LineCapEnd) are optional.
    /// The toolkit's line tag (written by its Line3DFactory when WriteLineInfoTag is set) keeps them in its LineInfo
    /// (Line3DInfo: LineColor packed as RGBA uint, LineThickness, IsLineStrip, IsLineClosed, StartLineCap, EndLineCap, MiterLimit).
    /// </summary>
    internal class IsolinesInfo
    {
        public bool IsIsolinesObject { get; private set; }

        public Vector3[] LinePositions { get; private set; }

        public List<Vector3[]> MultiPolyLinePositions { get; private set; }

        public bool IsConnectedLines { get; private set; }

        public bool ShareOriginalDataArray { get; private set; }

        public Color4 LineColor { get; private set; }

        public double LineThickness { get; private set; }

        public double DepthOffset { get; private set; }

        public int LineCapStart { get; private set; }

        public int LineCapEnd { get; private set; }

        public IsolinesInfo(object tagObject)
        {
            LineColor = new Color4(0, 0, 0, 1);
            LineThickness = 1;

            if (tagObject == null)
                return;

            var type = tagObject.GetType();

            var linePositions = GetValue(type, tagObject, "LinePositions");
            LinePositions = ToVector3Array(linePositions);

            if ((GetValue(type, tagObject, "MultiPolyLinePositions") ?? (LinePositions == null ? linePositions : null)) is System.Collections.IEnumerable multiPositions)
            {
                MultiPolyLinePositions = new List<Vector3[]>();
                foreach (var positions in multiPositions)
                {
                    var positionsArray = ToVector3Array(positions);
                    if (positionsArray != null)
                        MultiPolyLinePositions.Add(positionsArray);
                }
            }

            IsIsolinesObject = LinePositions != null || MultiPolyLinePositions != null;
            if (!IsIsolinesObject)
                return;

            // The toolkit's line tag keeps the line settings in its LineInfo
            var lineInfo = GetValue(type, tagObject, "LineInfo");
            if (lineInfo != null)
            {
                tagObject = lineInfo;
                type = lineInfo.GetType();
            }

            IsConnectedLines = GetValue(type, tagObject, "IsConnectedLines") as bool? ?? ToInt(GetValue(type, tagObject, "IsLineStrip")) != 0;
            // SceneNodeFactory passes ShareOriginalDataArray and DepthOffset to ScreenSpaceLineNode as isLineClosed and miterLimit;
            // the toolkit's line tag holds them as IsLineClosed and MiterLimit.
            ShareOriginalDataArray = GetValue(type, tagObject, "ShareOriginalDataArray") as bool? ?? ToInt(GetValue(type, tagObject, "IsLineClosed")) != 0;

            var lineColor = GetValue(type, tagObject, "LineColor");
            if (lineColor is Color4 color4)
                LineColor = color4;
            else if (lineColor is System.Windows.Media.Color wpfColor)
                LineColor = wpfColor.ToColor4();
            else if (lineColor is uint rgbaColor)
                LineColor = new Color(rgbaColor).ToColor4();

            LineThickness = ToDouble(GetValue(type, tagObject, "LineThickness"), 1);
            DepthOffset = ToDouble(GetValue(type, tagObject, "DepthOffset") ?? GetValue(type, tagObject, "MiterLimit"), Elvozo.DirectX.Materials.LineMaterial.DefaultMiterLimit);
            LineCapStart = ToInt(GetValue(type, tagObject, "LineCapStart") ?? GetValue(type, tagObject, "StartLineCap"));
            LineCapEnd = ToInt(GetValue(type, tagObject, "LineCapEnd") ?? GetValue(type, tagObject, "EndLineCap"));
        }

        private static object GetValue(Type type, object tagObject, string propertyName)
        {
            var propertyInfo = type.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
            if (propertyInfo != null)
                return propertyInfo.GetValue(tagObject);

            var fieldInfo = type.GetField(propertyName, BindingFlags.Public | BindingFlags.Instance);
            return fieldInfo != null ? fieldInfo.GetValue(tagObject) : null;
        }

        private static Vector3[] ToVector3Array(object positions)
        {
            if (positions is Vector3[] vector3Array)
                return vector3Array;

            if (positions is IList<Vector3> vector3List)
                return new List<Vector3>(vector3List).ToArray();

            if (positions is IList<Point3D> point3DList)
            {
                var array = new Vector3[point3DList.Count];
                for (int i = 0; i < array.Length; i++)
                    array[i] = point3DList[i].ToVector3();

                return array;
            }

            return null;
        }

        private static double ToDouble(object value, double defaultValue)
        {
            return value is IConvertible convertible ? convertible.ToDouble(System.Globalization.CultureInfo.InvariantCulture) : defaultValue;
        }

        private static int ToInt(object value)
        {
            return value is IConvertible convertible ? convertible.ToInt32(System.Globalization.CultureInfo.InvariantCulture) : 0;
        }
    }

    /// <summary>
    /// Settings of the geometry providers: Model3D objects whose tag object gives line data (see IsolinesInfo) are rendered as DXEngine 3D lines.
    /// </summary>
    internal sealed class GeometryProvidersDiagnostics
    {
        public static readonly GeometryProvidersDiagnostics Instance = new GeometryProvidersDiagnostics();

        /// <summary>When false the tags of Model3D objects are not checked for line data.</summary>
        public bool IsGeometryProvidersEnabled { get; set; }

        /// <summary>DependencyProperty that holds the tag object (null to use FrameworkElement.TagProperty).</summary>
        public System.Windows.DependencyProperty GeometryProvidersTagPropertyDependencyObject { get; set; }

        /// <summary>When false the tag object is cleared after the line node is created from it.</summary>
        public bool KeepProvidersTagObjects { get; set; }

        private GeometryProvidersDiagnostics()
        {
            IsGeometryProvidersEnabled = true;
            KeepProvidersTagObjects = true;
        }

        public void UnregisterLine(Model3D model3D)
        {
            model3D.ClearValue(GeometryProvidersTagPropertyDependencyObject ?? System.Windows.FrameworkElement.TagProperty);
        }

        public void PrintLastGeometryProviderObjectCreationTraceShort()
        {
            Elvozo.DirectX.Logs.Log.Write(Elvozo.DirectX.Logs.LogCategory.Warning, "Geometry provider line data could not be rendered with the current line settings (line caps need hardware accelerated line caps) and the GeometryModel3D has no Geometry.");
        }
    }
}
