/*
 * Turns WPF 3D scenes, models, materials, transforms, meshes and matrices into readable text for
 * debug output. The hierarchy path works in two steps: the recursive GetHierarchyNodes overloads
 * flatten a Viewport3D, Visual3D or Model3D tree into a pre-ordered list of depth-tagged entries,
 * and GetATree renders that list as indented lines. The model-info path summarizes a
 * GeometryModel3D or Model3DGroup, using CollectModelCounters for recursive totals and
 * GetModelGroupTree for a nested listing. Matrix text is a four-by-four grid built by FormatTable,
 * and FormatMatricesHorizontally sets several grids side by side. Debug.Write calls are
 * conditional on DEBUG, so defining it here keeps the Dump methods working in every build.
 */
#define DEBUG

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

using System.Windows;
using System.Windows.Input;

#pragma warning disable 1591

namespace Elvozo.Utilities
{
	/// <summary>
	/// The Dumper class can be used to convert 3D objects to test that can be written to the output window (with Trace command).
	/// <para>
	/// Typical usage is to write the Viewport3D object that are defined in XAML:
	/// </para>
	/// <code>
	/// string viewportText = Elvozo.Utilities.Dumper.GetObjectHierarchyString(viewport3D);
	/// Trace.WriteLine(viewportText);
	/// </code>
	/// </summary>
	public static class Dumper
	{
		/// <summary>
		/// Puts the viewport at depth 0 and each of its Children at depth 1. Viewport3D is not a
		/// Visual3D, so it gets its own row with no info text before the Visual3D walker takes
		/// over.
		/// </summary>
		public static string GetObjectHierarchyString(Viewport3D viewport3D)
		{
			var flattenObjesList = new List<HierarchyEntry>();

			var viewport3DNode = new HierarchyEntry(0, typeof(Viewport3D), viewport3D.Name, null);
			flattenObjesList.Add(viewport3DNode);

			foreach (var child in viewport3D.Children)
				GetHierarchyNodes(child, flattenObjesList, 1);

			// Parents are added before their descendants, so GetATree can show the tree through
			// indentation alone.
			return GetATree(flattenObjesList);
		}

		/// <summary>
		/// The visual itself becomes the root row at depth 0.
		/// </summary>
		public static string GetObjectHierarchyString(Visual3D visual3D)
		{
			var flattenObjesList = new List<HierarchyEntry>();
			GetHierarchyNodes(visual3D, flattenObjesList, 0);

			return GetATree(flattenObjesList);
		}

		public static string GetObjectHierarchyString(Model3D model3D)
		{
			var flattenObjesList = new List<HierarchyEntry>();
			GetHierarchyNodes(model3D, flattenObjesList, 0);

			return GetATree(flattenObjesList);
		}

		/// <summary>
		/// Renders one line per entry: Depth times four spaces, the type's short name, the name in
		/// brackets when non-empty, four spaces, then any info. For example, an entry at depth 2
		/// named Box with no info gives eight spaces, the type name, " [Box]" and four trailing
		/// spaces. A null or empty list returns an empty string.
		/// </summary>
		private static string GetATree(List<HierarchyEntry> flattenObjesList)
		{
			if (flattenObjesList == null || flattenObjesList.Count == 0)
				return "";

			var sb = new StringBuilder();

			foreach (var treeNodeItem in flattenObjesList)
			{
				sb.Append(GetIndentText(treeNodeItem.Depth * 4));

				sb.Append(treeNodeItem.ObjectType.Name);

				if (!string.IsNullOrEmpty(treeNodeItem.ObjectName))
					sb.Append(" [").Append(treeNodeItem.ObjectName).Append("]");

				// This gap is written even when Info is empty, so such lines end in four spaces.
				sb.Append("    ");

				if (!string.IsNullOrEmpty(treeNodeItem.Info))
					sb.Append(treeNodeItem.Info);

				sb.AppendLine();
			}

			return sb.ToString();
		}

		/// <summary>
		/// One flattened tree row. Depth is the nesting level, which is later multiplied by four to
		/// get the indent width.
		/// </summary>
		private class HierarchyEntry
		{
			public HierarchyEntry(int depth, Type objectType, string objectName, string info)
			{
				Depth       = depth;
				ObjectType  = objectType;
				ObjectName  = objectName;
				Info        = info;
			}

			public int  Depth;
			public Type ObjectType;
			public string ObjectName;
			public string Info;
		}

		/// <summary>
		/// Adds a row for the visual and then recurses one level deeper into what the visual holds.
		/// A ModelVisual3D contributes its Content model first and then its child visuals. A
		/// BaseUIElement3D contributes its Model, and a ContainerUIElement3D its Children. Other
		/// Visual3D types end the branch there.
		/// </summary>
		private static void GetHierarchyNodes(Visual3D visual3D, List<HierarchyEntry> targetList, int indentLevel)
		{
			var modelVisual3D = visual3D as ModelVisual3D;

			var treeViewItem = new HierarchyEntry(indentLevel, visual3D.GetType(), visual3D.GetName(), null);

			var infoStr = "";

			// The null-conditional yields null for visuals that are not BaseVisual3D, so only a
			// visibility flag that is explicitly false gets reported.
			if ((visual3D as Elvozo.Visuals.BaseVisual3D)?.IsVisible == false)
				infoStr += "IsVisible: false";

			// Only non-identity transforms are written, which keeps the lines of untransformed
			// visuals short.
			if (visual3D.Transform != null)
			{
				var matrix3D = visual3D.Transform.Value;
				if (!matrix3D.IsIdentity)
					infoStr += String.Format(CultureInfo.InvariantCulture, "Transform: {0}", visual3D.Transform.Value);
			}

			treeViewItem.Info = infoStr;

			// The row is added before recursing so that a parent always precedes its children in
			// the flattened list.
			targetList.Add(treeViewItem);

			if (modelVisual3D != null)
			{
				if (modelVisual3D.Content != null)
					GetHierarchyNodes(modelVisual3D.Content, targetList, indentLevel + 1);

				foreach (var child in modelVisual3D.Children)
					GetHierarchyNodes(child, targetList, indentLevel + 1);
			}
			else
			{
				var uiElement3D = visual3D as Elvozo.UIElements.BaseUIElement3D;
				if (uiElement3D != null)
				{
					// The recursive call reads model3D.GetType() right away, so Model must be set
					// for visuals on this path.
					GetHierarchyNodes(uiElement3D.Model, targetList, indentLevel + 1);
				}
				else if (visual3D is ContainerUIElement3D containerUIElement3D)
				{
					foreach (var child in containerUIElement3D.Children)
						GetHierarchyNodes(child, targetList, indentLevel + 1);
				}
			}
		}

		/// <summary>
		/// Adds the model's row first, so a group's row comes before its children's rows. The same
		/// entry object then receives its Info at the end. Geometry models report materials and
		/// mesh counts, groups report their child count and recurse, and lights report position,
		/// direction and color. Any other Model3D type keeps a null Info.
		/// </summary>
		private static void GetHierarchyNodes(Model3D model3D, List<HierarchyEntry> childrenCollection, int indentLevel)
		{
			var treeViewItem = new HierarchyEntry(indentLevel, model3D.GetType(), model3D.GetName(), null);

			childrenCollection.Add(treeViewItem);

			var infoSb = new StringBuilder();

			if (model3D is GeometryModel3D geometryModel3D)
			{
				if (geometryModel3D.Material != null)
				{
					infoSb.Append("Material: ");
					infoSb.Append(GetMaterialText(geometryModel3D.Material));
					infoSb.Append("    ");
				}

				if (geometryModel3D.BackMaterial != null)
				{
					infoSb.Append("Back: ");
					infoSb.Append(GetMaterialText(geometryModel3D.BackMaterial));
					infoSb.Append("    ");
				}

				infoSb.Append("Mesh: ");

				if (geometryModel3D.Geometry is MeshGeometry3D meshGeometry3D)
				{
					// A missing collection prints as "null", so it can be told apart from an empty
					// one.
					infoSb.AppendFormat("positions [{0}]", meshGeometry3D.Positions == null ? "null" : meshGeometry3D.Positions.Count.ToString());

					// The second bracket is the index count divided by three with integer
					// division, so 12 indices print "triangles [12], points [4]" and 13 indices
					// also give 4.
					if (meshGeometry3D.TriangleIndices == null)
						infoSb.AppendFormat("    triangles [null]");
					else
						infoSb.AppendFormat("    triangles [{0}], points [{1}]", meshGeometry3D.TriangleIndices.Count, meshGeometry3D.TriangleIndices.Count / 3);

					infoSb.AppendFormat("    normals [{0}]    tex-coords [{1}]", meshGeometry3D.Normals == null ? "null" : meshGeometry3D.Normals.Count.ToString(), meshGeometry3D.TextureCoordinates == null ? "null" : meshGeometry3D.TextureCoordinates.Count.ToString());
				}
				else
				{
					// Geometry that is null or not a MeshGeometry3D yields "Mesh: null".
					infoSb.Append("null");
				}
			}
			else if (model3D is Model3DGroup model3Dgroup)
			{
				// The children's rows are appended now, directly after this group's row, and the
				// group's own info string is attached afterwards.
				infoSb.AppendFormat("Children [{0}]", model3Dgroup.Children.Count);

				foreach (var child in model3Dgroup.Children)
					GetHierarchyNodes(child, childrenCollection, indentLevel + 1);
			}
			else if (model3D is Light light)
			{
				// SpotLight derives from PointLightBase, so a spot light gets both a Position and
				// a Direction entry. An AmbientLight reaches only the Color part.
				var pointLight = light as PointLightBase;
				if (pointLight != null)
					infoSb.AppendFormat(CultureInfo.InvariantCulture, "Position: {0}    ", pointLight.Position);

				var directionaLight = light as DirectionalLight;
				if (directionaLight != null)
					infoSb.AppendFormat(CultureInfo.InvariantCulture, "Direction: {0}    ", directionaLight.Direction);

				var spotLight = light as SpotLight;
				if (spotLight != null)
					infoSb.AppendFormat(CultureInfo.InvariantCulture, "Direction: {0}    ", spotLight.Direction);

				infoSb.Append("    Color: ").Append(light.Color.ToString());
			}

			// Bounds and transform are added only when some type-specific text exists, so a model
			// type outside the three branches gets no info even if it is transformed.
			if (infoSb.Length > 0)
			{
				if (!model3D.Bounds.IsEmpty)
				{
					var center = model3D.Bounds.GetCenterPosition();
					// All six values are shown with one decimal; for example, a size of 10, 2, 4
					// reads "size: 10.0, 2.0, 4.0".
					infoSb.AppendFormat(CultureInfo.InvariantCulture, "  center: {0:0.0}, {1:0.0}, {2:0.0}    size: {3:0.0}, {4:0.0}, {5:0.0}", center.X, center.Y, center.Z, model3D.Bounds.SizeX, model3D.Bounds.SizeY, model3D.Bounds.SizeZ);
				}

				if (model3D.Transform != null)
				{
					if (!model3D.Transform.Value.IsIdentity)
						infoSb.AppendFormat(CultureInfo.InvariantCulture, "    Transform: {0}", model3D.Transform.Value);
				}

				treeViewItem.Info = infoSb.ToString();
			}
		}



		/// <summary>
		/// No name lookup is done, so the name slot in the header stays empty.
		/// </summary>
		public static string GetModelInfoString(Model3D model)
		{
			return GetModelInfoString(model, null);
		}

		/// <summary>
		/// Finds a display name by scanning namedObjects for the first entry whose value is this
		/// model and shows that key in brackets. A geometry model with a mesh gets one summary
		/// line. A group gets recursive totals plus a nested tree. Anything else yields "[no
		/// model]", including a GeometryModel3D whose geometry is not a MeshGeometry3D.
		/// </summary>
		public static string GetModelInfoString(Model3D model, Dictionary<string, object> namedObjects)
		{
			string result;

			string objectName = "";
			if (namedObjects != null)
			{
				foreach (var pair in namedObjects)
				{
					// Both operands are typed as object here, so == compares references, and an
					// equal but distinct object does not match.
					if (pair.Value == model)
					{
						objectName = string.Format("[{0}]", pair.Key);
						break;
					}
				}
			}
            
			if (model is GeometryModel3D gModel)
			{
				var meshGeometry3D = gModel.Geometry as MeshGeometry3D;
				if (meshGeometry3D != null)
				{
					// Missing collections count as 0 here, whereas the hierarchy view prints
					// "null". The transform is rendered with a four-space indent, so its text
					// starts with spaces inside the brackets.
					result = String.Format(CultureInfo.InvariantCulture, "GeometryModel3D {0}    bounds [ {1} ]    Positions [{2}]    TriangleIndices [{3}]    TextureCoordinates [{4}]    Normals [{5}]    Material [{6}]    BackMaterial [{7}]    Transfrom: [{8}]",
						objectName,
						GetBoundsText(model.Bounds),
						meshGeometry3D.Positions != null ? meshGeometry3D.Positions.Count : 0,
						meshGeometry3D.TriangleIndices != null ? meshGeometry3D.TriangleIndices.Count : 0,
						meshGeometry3D.TextureCoordinates != null ? meshGeometry3D.TextureCoordinates.Count : 0,
						meshGeometry3D.Normals != null ? meshGeometry3D.Normals.Count : 0,
						GetMaterialText(gModel.Material),
						GetMaterialText(gModel.BackMaterial),
						GetTransformText(model.Transform, 4));
				}
				else
				{
					result = "[no model]";
				}
			}
			else if (model is Model3DGroup group)
			{
				// The totals count the group itself in ModelsGroups, so a group holding one
				// subgroup reports 2.
				var counters = CollectModelCounters(group);
				result = String.Format(CultureInfo.InvariantCulture, "Model3DGroup {0}    bounds [ {1} ]    ModelGroups [{2}]    GeometryModels [{3}]    Positions [{4}]    TriangleIndices [{5}]    TextureCoordinates [{6}]    Normals [{7}]    Transfrom: [{8}]",
					objectName,
					GetBoundsText(model.Bounds),
					counters.ModelsGroups,
					counters.GeometryModels,
					counters.Positions,
					counters.TriangleIndices,
					counters.TextureCoordinates,
					counters.Normals,
					GetTransformText(model.Transform, 4));

				result += "\r\n" + GetModelGroupTree(group, namedObjects);
			}
			else
			{
				result = "[no model]";
			}

			return result;
		}

		/// <summary>
		/// Inverts namedObjects into an object-to-name map so that each tree node needs only one
		/// lookup. Null values are skipped because they cannot be dictionary keys. When two names
		/// refer to the same object, the one enumerated later wins.
		/// </summary>
		private static string GetModelGroupTree(Model3DGroup model3DGroup, Dictionary<string, object> namedObjects)
		{
			Dictionary<object, string> reverseNamedObjectsDictionary;
			if (namedObjects != null)
			{
				reverseNamedObjectsDictionary = new Dictionary<object, string>();
				
				foreach (var pair in namedObjects)
				{
					if (pair.Value == null)
						continue;

					reverseNamedObjectsDictionary[pair.Value] = pair.Key;
				}
			}
			else
			{
				reverseNamedObjectsDictionary = null;
			}

			var sb = new StringBuilder();
			sb.AppendLine("Model3DGroup tree:").AppendLine("======================");

			GetModelGroupTree(sb, model3DGroup, reverseNamedObjectsDictionary);

			sb.AppendLine("======================");

			return sb.ToString();
		}

		/// <summary>
		/// Lists child groups first. Each gets a padded title line, its own recursive listing and a
		/// dashed separator. Only then are this group's geometry models listed. Geometry models
		/// without a MeshGeometry3D, and other model types such as lights, are left out.
		/// </summary>
		private static void GetModelGroupTree(StringBuilder sb, Model3DGroup model3DGroup, Dictionary<object, string> namedObjects)
		{
			foreach (var model3D in model3DGroup.Children)
			{
				if (model3D is Model3DGroup model3DChildGroup)
				{
					var info = string.Format("({0} children)", model3DChildGroup.Children.Count);
					var title = GetModelName(model3DChildGroup, namedObjects) + ":";

					// The title is padded to 26 characters and the child count right-aligned in
					// 42, so a short name gives a 68-character line. A longer title is not cut; it
					// just pushes the count to the right.
					title = title.PadRight(26);
					info = info.PadLeft(42);

					sb.AppendLine(string.Format("{0}{1}", title, info));

					GetModelGroupTree(sb, model3DChildGroup, namedObjects);

					sb.AppendLine("--------------------");
				}
			}

			foreach (var model3D in model3DGroup.Children)
			{
				if (model3D is GeometryModel3D gm)
				{
					if (gm.Geometry is MeshGeometry3D meshGeometry)
					{
						// The name is padded to 25 characters to line up the count columns, and a
						// missing collection prints as 0.
						sb.AppendFormat("{0}  positions: {1}     triangles: {2}    texture: {3}    normals: {4}\r\n", GetModelName(gm, namedObjects).PadRight(25),
							meshGeometry.Positions != null ? meshGeometry.Positions.Count : 0,
							meshGeometry.TriangleIndices != null ? meshGeometry.TriangleIndices.Count : 0,
							meshGeometry.TextureCoordinates != null ? meshGeometry.TextureCoordinates.Count : 0,
							meshGeometry.Normals != null ? meshGeometry.Normals.Count : 0);
					}
				}
			}
		}


		/// <summary>
		/// Picks a name in this order: the namedObjects entry, then the GetName result, then the
		/// type's short name. Because the last step is always available, the result is never null.
		/// </summary>
		private static string GetModelName(Model3D model3D, Dictionary<object, string> namedObjects)
		{
			string name = null;
			if (namedObjects != null)
				namedObjects.TryGetValue(model3D, out name);

			if (name == null)
			{
				name = model3D.GetName();
				if (name == null)
				{
					name = model3D.GetType().Name;
				}
			}

			return name;
		}

		/// <summary>
		/// Running totals filled in by CollectModelCountersEx. The four mesh fields are summed
		/// collection sizes across all mesh models, not counts of unique values.
		/// </summary>
		public class ModelGroupCounters
		{
			public int Positions;
			public int TriangleIndices;
			public int TextureCoordinates;
			public int Normals;

			public int ModelsGroups;
			public int GeometryModels;
		}

		/// <summary>
		/// Starts from zero totals and walks the model recursively; a null model returns all zeros.
		/// </summary>
		public static ModelGroupCounters CollectModelCounters(Model3D model3D)
		{
			var modelGroupCounters = new ModelGroupCounters()
			{
				ModelsGroups = 0,
				GeometryModels = 0,

				Normals = 0,
				Positions = 0,
				TextureCoordinates = 0,
				TriangleIndices = 0
			};

			// ModelGroupCounters is a class, so every level of the recursion adds to this one
			// instance.
			CollectModelCountersEx(model3D, ref modelGroupCounters);

			return modelGroupCounters;
		}

		/// <summary>
		/// Only a GeometryModel3D with MeshGeometry3D geometry counts as a geometry model, and
		/// lights and other types add nothing. A group counts itself and then each of its children,
		/// so nested groups at any depth are included.
		/// </summary>
		private static void CollectModelCountersEx(Model3D model3D, ref ModelGroupCounters modelGroupCounters)
		{
			if (model3D == null)
				return;

			var gm = model3D as GeometryModel3D;
			if (gm != null)
			{
				var meshGeometry3D = gm.Geometry as MeshGeometry3D;
				if (meshGeometry3D != null)
				{
					modelGroupCounters.Positions += meshGeometry3D.Positions == null ? 0 : meshGeometry3D.Positions.Count;
					modelGroupCounters.TriangleIndices += meshGeometry3D.TriangleIndices == null ? 0 : meshGeometry3D.TriangleIndices.Count;
					modelGroupCounters.TextureCoordinates += meshGeometry3D.TextureCoordinates == null ? 0 : meshGeometry3D.TextureCoordinates.Count;
					modelGroupCounters.Normals += meshGeometry3D.Normals == null ? 0 : meshGeometry3D.Normals.Count;

					modelGroupCounters.GeometryModels++;
				}
			}
			else
			{
				var group = model3D as Model3DGroup;
				if (group != null)
				{
					modelGroupCounters.ModelsGroups++;

					foreach (var child in group.Children)
						CollectModelCountersEx(child, ref modelGroupCounters);
				}
			}
		}

		/// <summary>
		/// Each center value is the position plus half the size on that axis; for example, X 2 with
		/// SizeX 4 gives 4.
		/// </summary>
		public static string GetBoundsText(Rect3D bounds)
		{
			return String.Format(CultureInfo.InvariantCulture, "position = {0} {1} {2}, size = {3}  {4}  {5} (center = {6}  {7}  {8})",
				bounds.X, bounds.Y, bounds.Z,
				bounds.SizeX, bounds.SizeY, bounds.SizeZ,
				bounds.X + bounds.SizeX / 2,
				bounds.Y + bounds.SizeY / 2,
				bounds.Z + bounds.SizeZ / 2);
		}

		/// <summary>
		/// Describes a material according to its type, and MaterialGroup children are described
		/// recursively. Unrecognized material types fall back to their own ToString.
		/// </summary>
		public static string GetMaterialText(Material material)
		{
			string text;

			if (material == null)
			{
				text = "[null]";
			}

			else if (material is DiffuseMaterial diffuse)
				text = "Diffuse (" + GetBrushText(diffuse.Brush);

			else if (material is EmissiveMaterial emissive)
				text = "Emissive (" + GetBrushText(emissive.Brush);

			else if (material is SpecularMaterial specularMaterial)
				text = String.Format(CultureInfo.InvariantCulture, "Specular (Power: {0}, Color: {1}, brush: {2})", specularMaterial.SpecularPower, specularMaterial.Color.ToString(), GetBrushText(specularMaterial.Brush));

			else if (material is MaterialGroup materialGroup)
			{
				var materialsTextB = new StringBuilder();
				materialsTextB.Append("Material group (");

				for (int i = 0; i < materialGroup.Children.Count; i++)
				{
					// Each child text ends with "; " and " and " goes between children, so
					// children A and B give "Material group (A;  and B; )".
					materialsTextB.Append(GetMaterialText(materialGroup.Children[i])).Append("; ");

					if (i < materialGroup.Children.Count - 1)
						materialsTextB.Append(" and ");
				}

				materialsTextB.Append(")");

				text = materialsTextB.ToString();
			}

			else
				text = material.ToString();

			return text;
		}

		/// <summary>
		/// A solid brush prints its A, R, G and B bytes. An image brush prints a file path when its
		/// source is a BitmapImage with an absolute UriSource, or the source's ToString for other
		/// image sources. Any other brush, or an image brush with no path found, prints its type
		/// name. Opacity is appended when it is not exactly 1.
		/// </summary>
		private static string GetBrushText(Brush brush)
		{
			string result = null;

			if (brush == null)
			{
				return "[null]";
			}

			var solidColorBrush = brush as SolidColorBrush;
			if (solidColorBrush != null)
			{
				result = String.Format("Color: [{0}  {1}  {2}  {3}]", solidColorBrush.Color.A, solidColorBrush.Color.R, solidColorBrush.Color.G, solidColorBrush.Color.B);
			}
			else
			{
				var imageBrush = brush as ImageBrush;
				if (imageBrush != null)
				{
					var bitmapImage = imageBrush.ImageSource as BitmapImage;
					if (bitmapImage != null)
					{
						// LocalPath is read only for absolute URIs because it throws on relative
						// ones. If it still fails, the empty catch leaves result null, so the
						// type-name fallback below applies.
						if (bitmapImage.UriSource != null && bitmapImage.UriSource.IsAbsoluteUri)
						{
							try
							{
								result = "file: " + bitmapImage.UriSource.LocalPath;
							}
							catch{}
						}
					}
					else if (imageBrush.ImageSource != null)
					{
						result = "file: " + imageBrush.ImageSource.ToString();
					}
				}

				if (result == null)
					result = brush.GetType().Name;
			}

			// For example, an opacity of 0.5 adds " opacity: 0.50".
			if (brush.Opacity != 1)
				result += String.Format(CultureInfo.InvariantCulture, " opacity: {0:0.00}", brush.Opacity);

			return result;
		}
		
		/// <summary>
		/// Uses zero indent. A simple transform gives a single line, and a group gives its combined
		/// matrix followed by each child indented four more spaces.
		/// </summary>
		public static string GetTransformText(Transform3D transfrom)
		{
			return GetTransformText(transfrom, 0);
		}

		/// <summary>
		/// Each level starts with indent spaces. A Transform3DGroup shows its combined Value matrix
		/// and then recurses into each child with indent + 4, adding a CRLF after each, so nested
		/// groups step further right.
		/// </summary>
		private static string GetTransformText(Transform3D transform3D, int indent)
		{
			string text;

			if (transform3D == null)
				text = GetIndentText(indent) + "[null]";

			else if (transform3D is Transform3DGroup transform3DGroup)
			{
				text = String.Format(CultureInfo.InvariantCulture, "{0}Transform3DGroup ({1} transforms):\r\n{0}{2}", GetIndentText(indent), transform3DGroup.Children.Count, GetMatrix3DText(transform3DGroup.Value, GetIndentText(indent), "\r\n", 2));

				foreach (var child in transform3DGroup.Children)
					text += GetTransformText(child, indent + 4) + "\r\n";
			}
			else if (transform3D is TranslateTransform3D transform3D1)
				text = String.Format(CultureInfo.InvariantCulture, "{0}Translate:  x: {1:0.000}  y: {2:0.000}  z: {3:0.000}", GetIndentText(indent), transform3D1.OffsetX, transform3D1.OffsetY, transform3D1.OffsetZ);

			else if (transform3D is ScaleTransform3D scaleTransform3D)
				text = String.Format(CultureInfo.InvariantCulture, "{0}Scale:  x: {1:0.000}  y: {2:0.000}  z: {3:0.000}    center: {4:0.000}  {5:0.000}  {6:0.000}", GetIndentText(indent), scaleTransform3D.ScaleX, scaleTransform3D.ScaleY, scaleTransform3D.ScaleZ, scaleTransform3D.CenterX, scaleTransform3D.CenterY, scaleTransform3D.CenterZ);

			else if (transform3D is RotateTransform3D rotateTransfrom)
			{
				// The rotation details depend on the Rotation type: axis and angle with two
				// decimals, quaternion components with three, or otherwise the rotation's own
				// ToString.
				text = String.Format(CultureInfo.InvariantCulture, "{0}Rotate:  center: {1:0.000}  {2:0.000}  {3:0.000}  ", GetIndentText(indent), rotateTransfrom.CenterX, rotateTransfrom.CenterY, rotateTransfrom.CenterZ);

				if (rotateTransfrom.Rotation is AxisAngleRotation3D axisAngleRotation3D)
				{
					text += String.Format(CultureInfo.InvariantCulture, "    Axis-angle:  axis: {0:0.00} {1:0.00} {2:0.00}   angle: {3:0.00}", axisAngleRotation3D.Axis.X, axisAngleRotation3D.Axis.Y, axisAngleRotation3D.Axis.Z, axisAngleRotation3D.Angle);
				}
				else if (rotateTransfrom.Rotation is QuaternionRotation3D quaternionRotation3D)
				{
					text += String.Format(CultureInfo.InvariantCulture, "    Quaternion:  ( {0:0.000} {1:0.000} {2:0.000} {3:0.000} )", quaternionRotation3D.Quaternion.X, quaternionRotation3D.Quaternion.Y, quaternionRotation3D.Quaternion.Z, quaternionRotation3D.Quaternion.W);
				}
				else
				{
					text += "    " + rotateTransfrom.Rotation.ToString();
				}
			}
			else if (transform3D is MatrixTransform3D matrixTransform3D)
			{
				text = String.Format(CultureInfo.InvariantCulture, "{0}MatrixTransform3D:\r\n{1}", GetIndentText(indent), GetMatrix3DText(matrixTransform3D.Matrix, GetIndentText(indent), "\r\n", 2));
			}
			else
			{
				// Unrecognized transform types get no indent prefix.
				text = "Unknown transformation:  " + transform3D.ToString();
			}

			return text;
		}

		/// <summary>
		/// Returns indentLevel spaces, and 0 returns the empty string. indentLevel must not be
		/// negative, because the string constructor rejects a negative count.
		/// </summary>
		private static string GetIndentText(int indentLevel)
		{
			if (indentLevel == 0)
				return String.Empty;

			return new string(' ', indentLevel);
		}

		
		/// <summary>
		/// Retrieve the formatted text about 3D matrix to be shown.
		/// </summary>
		/// <param name="matrix">Matrix</param>
		/// <param name="numberOfDecimals">Optional: number of decimals to show</param>
		/// <returns>string</returns>
		public static string GetMatrix3DText(Matrix3D matrix, int numberOfDecimals = 2)
		{
			return GetMatrix3DText(matrix, String.Empty, Environment.NewLine, numberOfDecimals);
		}

		/// <summary>
		/// Retrieve the formatted text about 3D matrix to be shown.
		/// </summary>
		/// <param name="matrix">Matrix</param>
		/// <param name="indentText">string that is added at the beginning of each row of matrix text</param>
		/// <param name="newlineText">string that is added at the end of line - default is "\r\n"</param>
		/// <param name="numberOfDecimals">Optional: number of decimals to show (used in format string "f2")</param>
		/// <returns>string</returns>
		public static string GetMatrix3DText(Matrix3D matrix, string indentText, string newlineText, int numberOfDecimals = 2)
		{
			// A non-positive count falls back to 2, so zero decimals cannot be requested. With 3,
			// the format is "f3" and 1 prints as "1.000".
			if (numberOfDecimals <= 0)
				numberOfDecimals = 2;

			string formatString = "f" + numberOfDecimals.ToString(); // must build the format string this way because the 2 is static format someDouble.ToString("f2")

			// Builds four rows in Matrix3D layout, with OffsetX, OffsetY and OffsetZ in the first
			// three cells of the last row. Each column is right-aligned to its widest cell and
			// followed by two spaces, including the last column. A maxColumnWidth of 0 means no
			// cell is truncated. Every row starts with indentText and ends with newlineText.
			return FormatTable(new[]
			{
				new[]
				{
					matrix.M11.ToString(formatString, CultureInfo.InvariantCulture),
					matrix.M12.ToString(formatString, CultureInfo.InvariantCulture),
					matrix.M13.ToString(formatString, CultureInfo.InvariantCulture),
					matrix.M14.ToString(formatString, CultureInfo.InvariantCulture)
				},

				new[]
				{
					matrix.M21.ToString(formatString, CultureInfo.InvariantCulture),
					matrix.M22.ToString(formatString, CultureInfo.InvariantCulture),
					matrix.M23.ToString(formatString, CultureInfo.InvariantCulture),
					matrix.M24.ToString(formatString, CultureInfo.InvariantCulture)
				},


				new[]
				{
				matrix.M31.ToString(formatString, CultureInfo.InvariantCulture),
				matrix.M32.ToString(formatString, CultureInfo.InvariantCulture),
				matrix.M33.ToString(formatString, CultureInfo.InvariantCulture),
				matrix.M34.ToString(formatString, CultureInfo.InvariantCulture)
				},


				new[]
				{
					matrix.OffsetX.ToString(formatString, CultureInfo.InvariantCulture),
					matrix.OffsetY.ToString(formatString, CultureInfo.InvariantCulture),
					matrix.OffsetZ.ToString(formatString, CultureInfo.InvariantCulture),
					matrix.M44.ToString(formatString, CultureInfo.InvariantCulture)
				}
			}, maxColumnWidth: 0, columnSeparator: "  ", separatorLineChar: '\0', rowPrefix: indentText, rowSuffix: newlineText, isRightAligned: true);
		}


		#region GetDumpString, Dump and DumpMeshInitializationCode

		/// <summary>
		/// GetModelDumpString
		/// </summary>
		/// <param name="model">Model3D</param>
		/// <returns>string</returns>
		public static string GetDumpString(Model3D model)
		{
			return Dumper.GetModelInfoString(model);
		}

		/// <summary>
		/// GetMaterialDumpString
		/// </summary>
		/// <param name="material">Material</param>
		/// <returns>string</returns>
		public static string GetDumpString(Material material)
		{
			return Dumper.GetMaterialText(material);
		}

		/// <summary>
		/// GetGeometry3DDumpString
		/// </summary>
		/// <param name="geometry">Geometry3D</param>
		/// <returns>string</returns>
		public static string GetDumpString(Geometry3D geometry)
		{
			// Uses no line limit (-1) and "####0.00", which prints at least one integer digit and
			// exactly two decimals, so 3.14159 shows as 3.14 and 0.5 as 0.50.
			return GetDumpString(geometry, -1, "####0.00");
		}

		/// <summary>
		/// GetGeometry3DDumpString
		/// </summary>
		/// <param name="geometry">Geometry3D</param>
		/// <param name="valuesStringFormat">Specifies the formatting used for string creation</param>
		/// <returns>string</returns>
		public static string GetDumpString(Geometry3D geometry, string valuesStringFormat)
		{
			return GetDumpString(geometry, -1, valuesStringFormat);
		}


		/// <summary>
		/// GetGeometry3DDumpString
		/// </summary>
		/// <param name="geometry">Geometry3D</param>
		/// <param name="maxLineCount">Maximum output line count</param>
		/// <param name="valuesStringFormat">Specifies the formatting used for string creation</param>
		/// <returns>string</returns>
		public static string GetDumpString(Geometry3D geometry, int maxLineCount, string valuesStringFormat)
		{
			// Writes one line per triangle corner in index order: the corner number, the position
			// index, the position, and the normal and texture coordinate stored at that same index
			// when present. Geometry that is not a MeshGeometry3D gives an empty string.
			var meshGeometry = geometry as MeshGeometry3D;
			if (meshGeometry == null)
				return "";

			var sb = new StringBuilder();
			sb.Append("#INDEX:        POINT       NORMAL      TEXTURE\n");

			bool hasNormals          = meshGeometry.Normals            != null && meshGeometry.Normals.Count > 0;
			bool hasTextureCoordinates = meshGeometry.TextureCoordinates != null && meshGeometry.TextureCoordinates.Count > 0;

			if (hasNormals)
				sb.Append("            [ NORMAL   ]   ");

			if (hasTextureCoordinates)
				sb.Append("     [ TEXTURE   ]   ");

			sb.AppendLine();

			var triangleIndices = GetTriangleIndices(meshGeometry);
			for (var colIndex = 0; colIndex < triangleIndices.Count; colIndex++)
			{
				var pointIndex  = triangleIndices[colIndex];
				var point       = meshGeometry.Positions[pointIndex];
				// The coordinate strings come from ToString(valuesStringFormat) with no culture,
				// so their decimal separator follows the current culture even though the
				// surrounding format uses the invariant one.
				sb.AppendFormat(CultureInfo.InvariantCulture, "#{0:0}:   [{1:0}]   [ {2} {3} {4} ]   ", (colIndex), pointIndex, (point.X).ToString(valuesStringFormat), (point.Y).ToString(valuesStringFormat), (point.Z).ToString(valuesStringFormat));

				// The index check skips normals or texture coordinates when their collection is
				// shorter than Positions, rather than indexing past its end.
				if (hasNormals && pointIndex < meshGeometry.Normals.Count)
				{
					var vector = meshGeometry.Normals[pointIndex];
					sb.AppendFormat(CultureInfo.InvariantCulture, "[ {0} {1} {2} ]   ", (vector.X).ToString(valuesStringFormat), (vector.Y).ToString(valuesStringFormat), (vector.Z).ToString(valuesStringFormat));
				}

				if (hasTextureCoordinates && pointIndex < meshGeometry.TextureCoordinates.Count)
				{
					var uv = meshGeometry.TextureCoordinates[pointIndex];
					sb.AppendFormat(CultureInfo.InvariantCulture, "[ {0} {1} ]", (uv.X).ToString(valuesStringFormat), (uv.Y).ToString(valuesStringFormat));
				}

				sb.AppendLine();

				// Corners 2, 5, 8 and so on close a triangle, so an extra blank line follows each
				// of them.
				if (colIndex % 3 == 2)
					sb.Append(Environment.NewLine);

				// With maxLineCount 10, the check is first true at corner 9, so corners 0 to 9
				// (ten lines) are written before the notice that gives the total corner count.
				if (maxLineCount > 0 && colIndex + 2 > maxLineCount) // +2 because pointIndex starts at zero
				{
					sb.AppendLine().AppendFormat("OUTPUT LIMITED TO {0} POINTS, {1} TOTAL POINTS", maxLineCount, triangleIndices.Count);
					break;
				}
			}

			// These trailing notes say which per-vertex data is absent; a mesh that has both gets
			// no note.
			if (!hasNormals && !hasTextureCoordinates)
				sb.AppendLine(" [ NO NORMALS ]   [ NO TEXTURE COORD. ]");
			else if (!hasNormals)
				sb.AppendLine(" [ NO NORMALS ]");
			else if (!hasTextureCoordinates)
				sb.AppendLine(" [ NO TEXTURE COORD. ]");

			return sb.ToString();
		}

		/// <summary>
		/// DumpMeshInitializationCode
		/// </summary>
		/// <param name="geometry">Geometry3D</param>
		public static void DumpMeshInitializationCode(Geometry3D geometry)
		{
			// Uses "####0.00" for debug output, whereas GetMeshInitializationCode on its own
			// defaults to "f3".
			DumpMeshInitializationCode(geometry, "####0.00");
		}

		/// <summary>
		/// GetMeshInitializationCode
		/// </summary>
		/// <param name="geometry">Geometry3D</param>
		/// <returns>string</returns>
		public static string GetMeshInitializationCode(Geometry3D geometry)
		{
			return GetMeshInitializationCode(geometry, "f3");
		}

		/// <summary>
		/// GetMeshInitializationCode
		/// </summary>
		/// <param name="geometry">Geometry3D</param>
		/// <param name="valuesStringFormat">Specifies the formatting used for string creation</param>
		/// <returns>string</returns>
		public static string GetMeshInitializationCode(Geometry3D geometry, string valuesStringFormat)
		{
			// Emits C# source text that rebuilds the mesh: Positions, then TriangleIndices, then
			// TextureCoordinates and Normals. Items are separated by "," plus CRLF, and the last
			// item ends with a plain newline, giving the text the form of array initializers.
			var meshGeometry = geometry as MeshGeometry3D;
			if (meshGeometry == null)
				return "";

			var sb = new StringBuilder();

			sb.AppendLine("MeshGeometry3D mesh = new MeshGeometry3D();");
			sb.AppendLine().AppendLine("// Set MeshGeometry3D.Positions:").AppendLine("mesh.Positions = new Point3DCollection(new[");
			sb.AppendLine("{");

			for (var i = 0; i < meshGeometry.Positions.Count; i++)
			{
				// Values are formatted with the current culture, so their decimal separator
				// follows that culture.
				sb.AppendFormat(CultureInfo.InvariantCulture, "    new Point3D({0},\t{1},\t{2})", (meshGeometry.Positions[i].X).ToString(valuesStringFormat), (meshGeometry.Positions[i].Y).ToString(valuesStringFormat), (meshGeometry.Positions[i].Z).ToString(valuesStringFormat)); //item
				if (i < meshGeometry.Positions.Count - 1)
					sb.Append(",\r\n");
				else
					sb.AppendLine();
			}

			sb.AppendLine("});");



			sb.AppendLine().AppendLine("// Set MeshGeometry3D.TriangleIndices:").AppendLine("mesh.TriangleIndices = new Int32Collection(new[");
			sb.AppendLine("{");

			// When TriangleIndices is null, the sequential indices from GetTriangleIndices are
			// written. Three are read per line, so the index count is expected to be a multiple of
			// three.
			var triangleIndices = GetTriangleIndices(meshGeometry);
			for (var i = 0; i < triangleIndices.Count; i += 3)
			{
				sb.AppendFormat("    {0},  {1},  {2}", triangleIndices[i], triangleIndices[i + 1], triangleIndices[i + 2]);

				if (i < triangleIndices.Count - 1)
					sb.Append(",\r\n");
				else
					sb.AppendLine();
			}

			sb.AppendLine("});");



			// Optional sections are written only when the collection is non-null and non-empty, so
			// the generated code leaves those properties unset otherwise.
			if (meshGeometry.TextureCoordinates != null && meshGeometry.TextureCoordinates.Count > 0)
			{
				sb.AppendLine().AppendLine("// Set MeshGeometry3D.TextureCoordinates:").AppendLine("mesh.TextureCoordinates = new PointCollection(new[");
				sb.AppendLine("{");

				for (var i = 0; i < meshGeometry.TextureCoordinates.Count; i++)
				{
					sb.AppendFormat(CultureInfo.InvariantCulture, "    new Point({0},\t{1})", (meshGeometry.TextureCoordinates[i].X).ToString(valuesStringFormat), (meshGeometry.TextureCoordinates[i].Y).ToString(valuesStringFormat));

					if (i < meshGeometry.TextureCoordinates.Count - 1)
						sb.Append(",\r\n");
					else
						sb.AppendLine();
				}

				sb.AppendLine("});");
			}



			if (meshGeometry.Normals != null && meshGeometry.Normals.Count > 0)
			{
				sb.AppendLine().AppendLine("// Set MeshGeometry3D.Normals:").AppendLine("mesh.Normals = new Vector3DCollection(new[");
				sb.AppendLine("{");

				for (var i = 0; i < meshGeometry.Normals.Count; i++)
				{
					sb.AppendFormat(CultureInfo.InvariantCulture, "    new Vector3D({0},\t{1},\t{2})", (meshGeometry.Normals[i].X).ToString(valuesStringFormat), (meshGeometry.Normals[i].Y).ToString(valuesStringFormat), (meshGeometry.Normals[i].Z).ToString(valuesStringFormat));

					if (i < meshGeometry.Normals.Count - 1)
						sb.Append(",\r\n");
					else
						sb.AppendLine();
				}

				sb.AppendLine("});");
			}

			return sb.ToString();
		}

		/// <summary>
		/// When TriangleIndices is set, the mesh's own collection is returned rather than a new
		/// one, so callers must not modify it. The built collection has its capacity set to
		/// Positions.Count up front.
		/// </summary>
		private static Int32Collection GetTriangleIndices(MeshGeometry3D mesh)
		{
			if (mesh.TriangleIndices != null)
				return mesh.TriangleIndices;


			// Else:
			// If TriangleIndices are not set, than the next 3 points are part of one triangle.
			// We create a TriangleIndices collection that contains triangle indices

			var triangleIndices = new Int32Collection(mesh.Positions.Count);
			for (int i = 0; i < mesh.Positions.Count; i++)
			{
				triangleIndices.Add(i);
			}

			return triangleIndices;
		}

		#endregion





		/// <summary>
		/// Formats a set of Matrix3D objects into a horizontal format that
		/// lays them out as :
		///        [ 1.00 0.00 0.00 0.00 ] [ 2.00 0.00 0.00 0.00 ]
		///        [ 0.00 1.00 0.00 0.00 ] [ 0.00 2.00 0.00 0.00 ]
		///        [ 0.00 0.00 1.00 0.00 ] [ 0.00 0.00 2.00 0.00 ]
		///        [ 0.00 0.00 0.00 1.00 ] [ 0.00 0.00 0.00 2.00 ]
		/// </summary>
		/// <param name="matrices">The matrix3D to format</param>
		/// <param name="matrixTitles">Optional titles for each matrix</param>
		/// <param name="indentString">Optional indent string to start each line with</param>
		/// <param name="numberOfDecimals">Optional: number of decimals to show (used in format string "f2")</param>
		/// <returns></returns>
		public static string FormatMatricesHorizontally(Matrix3D[] matrices, string[] matrixTitles = null, string indentString = null, int numberOfDecimals = 2)
		{
			// Generate a result array
			string[] result = new string[matrices.Length];

			// Holds how far the previous title ran past its matrix block. The next matrix is
			// shifted right by that amount so that the columns stay aligned.
			int indentation = 0;
			for (int matrixIndex = 0; matrixIndex < matrices.Length; matrixIndex++)
			{
				string indentationAmount;
				if (matrixIndex == 0)
					indentationAmount = indentString ?? ""; // first row is without leading spaces
				else
					indentationAmount = "  ";

				// Every row of the following matrix gets these extra spaces, because
				// CreateTextWithOutputColumns joins lines without padding.
				if (indentation > 0)
					indentationAmount += new string(' ', indentation);

				var newFormatOutput = GetMatrix3DText(matrices[matrixIndex], indentationAmount, "\r\n", numberOfDecimals);

				// also display matrix title if matrixTitles are defined
				if ((matrixTitles != null) && (matrixTitles.Length > matrixIndex))
				{
					int firstRowMatrixLength = GetFirstRowLength(newFormatOutput);

					// After an overrun the title keeps only the two-space prefix, because the
					// previous title has already used up the extra width.
					if (indentation > 0)
						indentationAmount = "  ";

					var title = indentationAmount + matrixTitles[matrixIndex];

					// With identity matrices at two decimals, each row is 24 characters wide.
					// Title 0 of length 30 overruns by 6, so matrix 1's rows become 32 wide. Title
					// 1 is then padded to 32 - 6 = 26, and both output lines total 56 characters.
					if (title.Length > firstRowMatrixLength)
					{
						indentation = title.Length - firstRowMatrixLength;
					}
					else
					{
						title = title.PadRight(firstRowMatrixLength - indentation);
						indentation = 0;
					}

					newFormatOutput = title + "\r\n" + newFormatOutput;
				}

				result[matrixIndex] = newFormatOutput;
			}

			return CreateTextWithOutputColumns(result);
		}

		/// <summary>
		/// Splits each block on CRLF and joins line i of every block into output line i, so the
		/// blocks sit side by side; null blocks are skipped. Nothing is padded here, so the blocks
		/// line up only when each block's lines share one width, as the padded matrix rows and
		/// titles do.
		/// </summary>
		private static string CreateTextWithOutputColumns(params string[] items)
		{
			string[][] splitArray = new string[items.Length][];
			int splitArrayLength = 0;

			for (int i = 0; i < items.Length; i++)
			{
				if (items[i] != null)
				{
					splitArray[i] = items[i].Split(new[] { "\r\n" }, StringSplitOptions.None);
					if (splitArrayLength < splitArray[i].Length)
						splitArrayLength = splitArray[i].Length;
				}
			}

			StringBuilder sb = new StringBuilder();
			// The output has as many lines as the longest block. Where a shorter block has run out
			// of lines, the blocks after it shift left on those lines.
			for (int i = 0; i < splitArrayLength; i++)
			{
				for (int item = 0; item < items.Length; item++)
				{
					if ((items[item] != null) &&
						(splitArray[item].Length > i))
					{
						sb.Append(splitArray[item][i]);
					}
				}
				sb.AppendLine();
			}

			return sb.ToString();
		}

		/// <summary>
		/// Returns the length of the longest non-empty CRLF-separated line. In matrix text every
		/// row has the same width, so this equals the width of the first row.
		/// </summary>
		private static int GetFirstRowLength(string content)
		{
			return content
					.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries)
					.Max(a => a.Length);
		}

		/// <summary>
		/// Works in two passes. The first pass finds each column's widest cell; null cells count as
		/// 0 and rows may differ in length. The second pass pads each cell to its column width,
		/// left- or right-aligned, and follows every cell, including the last, with
		/// columnSeparator. When separatorLineChar is not '\0', a rule of that character spanning
		/// each column width is written under the first row.
		/// </summary>
		internal static string FormatTable(IList<string[]> rows, int maxColumnWidth, string columnSeparator = "  ", char separatorLineChar = '\0', string rowPrefix = "", string rowSuffix = "\r\n", bool isRightAligned = false)
		{
			var columnWidths = new List<int>();

			foreach (var row in rows)
			{
				while (columnWidths.Count < row.Length)
					columnWidths.Add(0);

				for (int i = 0; i < row.Length; i++)
				{
					int cellLength = row[i] == null ? 0 : row[i].Length;
					if (cellLength > columnWidths[i])
						columnWidths[i] = cellLength;
				}
			}

			// A limit applies only when it is above 3, so the "..." cut below always keeps a
			// non-negative length. With a limit of 8, a 10-character cell becomes its first 5
			// characters plus "...".
			if (maxColumnWidth > 3)
			{
				for (int i = 0; i < columnWidths.Count; i++)
				{
					if (columnWidths[i] > maxColumnWidth)
						columnWidths[i] = maxColumnWidth;
				}
			}

			var sb = new StringBuilder();

			for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
			{
				var row = rows[rowIndex];

				if (!string.IsNullOrEmpty(rowPrefix))
					sb.Append(rowPrefix);

				for (int i = 0; i < row.Length; i++)
				{
					string cellText = row[i] ?? "";
					// The index is always in range, because the first pass grew columnWidths to
					// match the longest row.
					int columnWidth = columnWidths[i];

					if (cellText.Length < columnWidth)
					{
						if (isRightAligned)
							sb.Append(' ', columnWidth - cellText.Length).Append(cellText);
						else
							sb.Append(cellText).Append(' ', columnWidth - cellText.Length);
					}
					else if (cellText.Length == columnWidth)
					{
						sb.Append(cellText);
					}
					else
					{
						sb.Append(cellText.Substring(0, columnWidth - 3)).Append("...");
					}

					sb.Append(columnSeparator);
				}

				sb.Append(rowSuffix);

				// The rule line ends with AppendLine rather than rowSuffix.
				if (rowIndex == 0 && separatorLineChar != '\0')
				{
					for (int i = 0; i < row.Length; i++)
					{
						sb.Append(separatorLineChar, columnWidths[i]);
						sb.Append(columnSeparator);
					}

					sb.AppendLine();
				}
			}

			return sb.ToString();
		}

		/// <summary>
		/// Calls IndentText with keepExistingIndent false, so leading indent characters already in
		/// the text are replaced rather than kept.
		/// </summary>
		internal static string IndentLines(string text, char indentChar, int indentCount)
		{
			return IndentText(text, indentChar, indentCount, false);
		}

		internal static string PrependIndentLines(string text, char indentChar, int indentCount)
		{
			return IndentText(text, indentChar, indentCount, false);
		}

		/// <summary>
		/// Walks the text line by line using Environment.NewLine. Each line gets indentCount copies
		/// of indentChar, and unless keepExistingIndent is set, any leading run of indentChar is
		/// skipped first. For example, "  a" + NewLine + "b" with two spaces gives "  a" + NewLine
		/// + "  b". Null or empty text is returned as is.
		/// </summary>
		private static string IndentText(string text, char indentChar, int indentCount, bool keepExistingIndent)
		{
			if (string.IsNullOrEmpty(text))
				return text;

			int textLength = text.Length;
			var sb = new StringBuilder(textLength + 50);

			int position = 0;
			int lineStart = 0;

			while (position < textLength)
			{
				if (indentCount > 0)
					sb.Append(indentChar, indentCount);

				if (!keepExistingIndent)
				{
					while (position < textLength && text[position] == indentChar)
						position++;

					lineStart = position;
				}

				// Reached when the rest of the text is only indent characters; the indent already
				// appended is kept. Text ending in a newline stops at the loop condition instead,
				// so no indent follows the final break.
				if (position >= textLength)
					break;

				// Only Environment.NewLine counts as a line break, so on Windows a lone "\n" stays
				// inside the current line.
				int newLineIndex = text.IndexOf(Environment.NewLine, position);
				if (newLineIndex == -1)
				{
					sb.Append(text, lineStart, textLength - lineStart);
					break;
				}

				position = newLineIndex + Environment.NewLine.Length;

				sb.Append(text, lineStart, position - lineStart);
				lineStart = position;
			}

			return sb.ToString();
		}

		/// <summary>
		/// Null text is ignored before it reaches Debug.Write.
		/// </summary>
		internal static void WriteDebug(string text)
		{
			if (text == null)
				return;

			Debug.Write(text);
		}


		/// <summary>
		/// Dump matrix using Debug.Write
		/// </summary>
		/// <param name="matrix"></param>
		/// <param name="numberOfDecimals">Optional: number of decimals to show</param>
		public static void DumpMatrix3D(Matrix3D matrix, int numberOfDecimals = 2)
		{
			// The decimal count goes through GetMatrix3DText, so values of 0 or less print with
			// two decimals.
			Debug.Write(GetMatrix3DText(matrix, numberOfDecimals));
		}

		/// <summary>
		/// Write the matrix text in the Output window
		/// </summary>
		/// <param name="matrix">The Matrix3D to dump.</param>
		public static void Dump(Matrix3D matrix)
		{
			Debug.Write(GetMatrix3DText(matrix));
		}

		/// <summary>
		/// Write the model info text in the Output window
		/// </summary>
		/// <param name="model">The Model3D to dump.</param>
		public static void Dump(Model3D model)
		{
			Debug.Write(GetModelInfoString(model));
		}

		/// <summary>
		/// Write the mesh data in the Output window
		/// </summary>
		/// <param name="geometry">Geometry3D to dump</param>
		public static void Dump(Geometry3D geometry)
		{
			Debug.Write(GetDumpString(geometry));
		}

		/// <summary>
		/// Dump
		/// </summary>
		/// <param name="geometry">Geometry3D</param>
		/// <param name="valuesStringFormat">Specifies the output format used for each numeric value. Eq: F4, F5</param>
		public static void Dump(Geometry3D geometry, string valuesStringFormat)
		{
			Debug.Write(GetDumpString(geometry, -1, valuesStringFormat));
		}

		/// <summary>
		/// DumpMeshInitializationCode
		/// </summary>
		/// <param name="geometry">Geometry3D</param>
		/// <param name="valuesStringFormat">Specifies the formatting used for string creation</param>
		public static void DumpMeshInitializationCode(Geometry3D geometry, string valuesStringFormat)
		{
			Debug.Write(GetMeshInitializationCode(geometry, valuesStringFormat));
		}
    }
}
