/*
 * Builds text dumps of the scene for debugging: the rendering queues with their settings and
 * items, the scene-node tree with per-type and per-origin counts, and the rendering steps. The
 * Dump methods write those strings to DebugOutput. Everything here only reads scene state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SharpDX;

namespace Elvozo.DirectX
{
    public partial class DXScene
    {

        #region debug/dump helper methods
        /// <summary>
        /// Method enables to get a string containing details about content of all the rendering queues.
        /// </summary>
        /// <param name="dumpEmptyRenderingQueues">if set to true, empty rendering queues are also dumped.</param>
        /// <returns>System.String.</returns>
        public string GetRenderingQueuesDumpString(bool dumpEmptyRenderingQueues = false)
        {
            // Both the overview and the per-item details are included.
            return GetRenderingQueuesDumpString(dumpEmptyRenderingQueues, showOverview: true, showItemsInQueue: true);
        }

        /// <summary>
        /// Method enables to get a string containing details about content of all the rendering queues.
        /// </summary>
        /// <param name="dumpEmptyRenderingQueues">if set to true, empty rendering queues are also dumped.</param>
        /// <param name="showOverview">specifies whether to add overview text info for each rendering queue.</param>
        /// <param name="showItemsInQueue">specifies whether to add info about each item in rendering queue.</param>
        /// <returns>System.String.</returns>
        public string GetRenderingQueuesDumpString(bool dumpEmptyRenderingQueues, bool showOverview, bool showItemsInQueue)
        {
            // Writes an overview block with one aligned line per queue and its flags, then a
            // details block with one line per item. Empty queues are left out of the details
            // unless requested, and only when there is no overview.
            var stringBuilder = new StringBuilder();

            // Enum.GetNames and Enum.GetValues both return entries sorted by underlying value, so
            // index i in one array matches index i in the other.
            var renderablePrimitiveRenderingFlagsNames = Enum.GetNames(typeof(RenderablePrimitiveBase.RenderablePrimitiveRenderingFlags));
            var renderablePrimitiveRenderingFlagsValues = (RenderablePrimitiveBase.RenderablePrimitiveRenderingFlags[])Enum.GetValues(typeof(RenderablePrimitiveBase.RenderablePrimitiveRenderingFlags));

            if (showOverview)
            {
                stringBuilder.AppendLine("RenderingQueues OVERVIEW:");

                // The overview needs at least one queue, because Enumerable.Max throws on an empty
                // sequence. The two maxima set the column widths.
                int maxNameLength = RenderingQueues.Max(t => t.Name.Length);
                int maxCountLength = RenderingQueues.Max(t => t.Count.ToString().Length);

                foreach (RenderingQueue renderingQueue in RenderingQueues)
                {
                    var count = renderingQueue.Count;
                    var countString = count.ToString();

                    // The count column is padded after the number. For example, with a widest
                    // count of 3 digits, "12" is followed by two spaces so the flags that follow
                    // line up.
                    stringBuilder.AppendFormat("  {0} {1} items{2}", (renderingQueue.Name + ":").PadRight(maxNameLength + 1), countString, new string(' ', maxCountLength + 1 - countString.Length));

                    if (!renderingQueue.IsRenderingEnabled)
                        stringBuilder.Append(" IsRenderingEnabled:False");

                    if (renderingQueue.UseMultiThreading)
                        stringBuilder.Append(" UseMultiThreading");
                    

                    if (renderingQueue.ContainsTransparentObjects)
                        stringBuilder.Append(" ContainsTransparentObjects");

                    var renderablePrimitiveRenderingQueue = renderingQueue as RenderablePrimitiveRenderingQueue;
                    if (renderablePrimitiveRenderingQueue != null && renderablePrimitiveRenderingQueue.AllowedEffectType != null)
                        stringBuilder.Append(" AllowedEffectType:").Append(renderablePrimitiveRenderingQueue.AllowedEffectType.Name);


                    // The cast is made from the RenderablePrimitiveRenderingQueue variable, so
                    // only queues of that type that also implement ISortedRenderingQueue show
                    // their sorting settings.
                    var sortedRenderingQueue = renderablePrimitiveRenderingQueue as ISortedRenderingQueue;
                    if (sortedRenderingQueue != null)
                        stringBuilder.Append(" SortingType:").Append(sortedRenderingQueue.SortingType).Append(" IsSortingEnabled:").Append(sortedRenderingQueue.IsSortingEnabled);


                    if (renderingQueue.ClearDepthStencilBufferBeforeRendering)
                        stringBuilder.Append(" ClearDepthStencilBufferBeforeRendering");
                    if (renderingQueue.ClearDepthStencilBufferAfterRendering)
                        stringBuilder.Append(" ClearDepthStencilBufferAfterRendering");

                    stringBuilder.AppendLine();
                }
            }

            if (showItemsInQueue)
            {
                if (showOverview)
                    stringBuilder.AppendLine();

                stringBuilder.AppendLine("RenderingQueues DETAILS:");

                foreach (RenderingQueue renderingQueue in RenderingQueues)
                {
                    // With the overview shown, its counts already list empty queues, so they are
                    // skipped here. Without it they are skipped only when dumpEmptyRenderingQueues
                    // is false.
                    if (renderingQueue.Count == 0 && (showOverview || dumpEmptyRenderingQueues == false)) 
                        continue;

                    // Without the overview the count goes into each queue header instead.
                    if (showOverview)
                        stringBuilder.Append(renderingQueue.Name).AppendLine(":");
                    else
                        stringBuilder.AppendFormat("{0} (count: {1})\r\n", renderingQueue.Name, renderingQueue.Count);

                    int index = 0;
                    // Every item in a queue is expected to be a RenderablePrimitiveBase, and the
                    // index numbers items within each queue.
                    foreach (RenderablePrimitiveBase primitiveBase in renderingQueue)
                    {
                        Material usedMaterial;
                        string materialDetails;
                        // An override material takes precedence and is labeled as such, so the
                        // line shows the material actually used.
                        if (primitiveBase.OverrideMaterial != null)
                        {
                            usedMaterial = primitiveBase.OverrideMaterial;
                            materialDetails = "OverrideMaterial: ";
                        }
                        else
                        {
                            usedMaterial = primitiveBase.Material;
                            materialDetails = "Material: ";
                        }
                        if (usedMaterial != null)
                        {
                            materialDetails += string.Format("{0} ({1})", usedMaterial.GetType().Name, usedMaterial.Id);
                            if (usedMaterial.Effect != null)
                                materialDetails += string.Format(" OverrideEffect: {0}", usedMaterial.Effect.GetType().Name);
                        }
                        else
                        {
                            materialDetails += "<null>";
                        }

                        string type = primitiveBase.GetType().Name;
                        string worldMatrix;
                        // The world matrix is reduced to the shortest readable form: Identity, a
                        // pure translation, a scale with optional translation, or all 16 values
                        // with one decimal. For example, M11 = M22 = M33 = 2 with M41 = 5 and no
                        // other off-diagonal values gives "Scale(2 2 2) Translate(5 0 0)".
                        // Invariant culture keeps the decimal point the same on all systems.
                        if (primitiveBase.IsWorldMatrixIdentity)
                        {
                            worldMatrix = "Identity";
                        }
                        else
                        {
                            var worldMatrixValue = primitiveBase.WorldMatrix;
                            // The upper 3x3 block must be identity and the last column must be (0,
                            // 0, 0, 1). Only the translation row may differ.
                            if (worldMatrixValue.M11 == 1 && worldMatrixValue.M12 == 0 && worldMatrixValue.M13 == 0 && worldMatrixValue.M14 == 0 &&
                                worldMatrixValue.M21 == 0 && worldMatrixValue.M22 == 1 && worldMatrixValue.M23 == 0 && worldMatrixValue.M24 == 0 &&
                                worldMatrixValue.M31 == 0 && worldMatrixValue.M32 == 0 && worldMatrixValue.M33 == 1 && worldMatrixValue.M34 == 0 &&
                                                                                                                       worldMatrixValue.M44 == 1)
                            {
                                worldMatrix = String.Format(CultureInfo.InvariantCulture, "Translate({0} {1} {2})", worldMatrixValue.M41, worldMatrixValue.M42, worldMatrixValue.M43);
                            }
                            else if (worldMatrixValue.M12 == 0 && worldMatrixValue.M13 == 0 && worldMatrixValue.M14 == 0 &&
                                     worldMatrixValue.M21 == 0 && worldMatrixValue.M23 == 0 && worldMatrixValue.M24 == 0 &&
                                     worldMatrixValue.M31 == 0 && worldMatrixValue.M32 == 0 && worldMatrixValue.M34 == 0 &&
                                                                                               worldMatrixValue.M44 == 1)
                            {
                                // The diagonal entries are the scale factors, and a zero
                                // translation row leaves out the Translate part.
                                if (worldMatrixValue.M41 == 0 && worldMatrixValue.M42 == 0 && worldMatrixValue.M43 == 0)
                                    worldMatrix = String.Format(CultureInfo.InvariantCulture, "Scale({0} {1} {2})", worldMatrixValue.M11, worldMatrixValue.M22, worldMatrixValue.M33);
                                else
                                    worldMatrix = String.Format(CultureInfo.InvariantCulture, "Scale({0} {1} {2}) Translate({3} {4} {5})", worldMatrixValue.M11, worldMatrixValue.M22, worldMatrixValue.M33, worldMatrixValue.M41, worldMatrixValue.M42, worldMatrixValue.M43);
                            }
                            else
                            {
                                worldMatrix = String.Format(CultureInfo.InvariantCulture,
                                    "[{0:0.0} {1:0.0} {2:0.0} {3:0.0}][{4:0.0} {5:0.0} {6:0.0} {7:0.0}][{8:0.0} {9:0.0} {10:0.0} {11:0.0}][{12:0.0} {13:0.0} {14:0.0} {15:0.0}]",
                                    worldMatrixValue.M11, worldMatrixValue.M12, worldMatrixValue.M13, worldMatrixValue.M14,
                                    worldMatrixValue.M21, worldMatrixValue.M22, worldMatrixValue.M23, worldMatrixValue.M24,
                                    worldMatrixValue.M31, worldMatrixValue.M32, worldMatrixValue.M33, worldMatrixValue.M34,
                                    worldMatrixValue.M41, worldMatrixValue.M42, worldMatrixValue.M43, worldMatrixValue.M44);
                            }
                        }


                        // Hidden items are still listed, with this marker.
                        string isVisibleText = (primitiveBase.RenderingFlags & RenderablePrimitiveBase.RenderablePrimitiveRenderingFlags.IsVisible) == 0 ? "(IsVisible=false) " : "";

                        var renderableObjectNodePrimitive = primitiveBase as RenderableObjectNodePrimitive;

                        // Items that belong to an object node show their instance count, material
                        // flags and owning node. Plain renderable primitives show their original
                        // object and mesh. Any other type shows only its material and matrix.
                        if (renderableObjectNodePrimitive != null)
                        {
                            stringBuilder.AppendFormat(" {0,3}   {1} ", index, type);
                            stringBuilder.Append(isVisibleText);

                            var renderableInstancedObjectsPrimitive = primitiveBase as RenderableInstancedObjectsPrimitive;
                            if (renderableInstancedObjectsPrimitive != null)
                                stringBuilder.AppendFormat("instances count: {0,4}; ", renderableInstancedObjectsPrimitive.InstancesCount);

                            // The sort value and material flags are written in hex. A missing
                            // parent node is shown as Id -1.
                            stringBuilder.AppendFormat("indices count: {0,4}; {1}; StateSortValue: 0x{2:X}; MaterialFlags: 0x{3:X2}; World: {4};  ParentObjectNode: Id: {5}: {6}",
                                renderableObjectNodePrimitive.IndexCount, materialDetails, renderableObjectNodePrimitive.StateSortValue, renderableObjectNodePrimitive.MaterialFlags, worldMatrix, renderableObjectNodePrimitive.ParentObjectNode != null ? renderableObjectNodePrimitive.ParentObjectNode.Id.ToString() : "-1", (renderableObjectNodePrimitive.ParentObjectNode != null ? renderableObjectNodePrimitive.ParentObjectNode.ToString() : ""));
                        }
                        else
                        {
                            var renderablePrimitive = primitiveBase as RenderablePrimitive;

                            if (renderablePrimitive != null)
                            {
                                string originalObjectId;
                                DXResourceBase originalObjectAsResourceBase;

                                // The original object is shown by its ToString, followed by its Id
                                // when it is a DXResourceBase.
                                if (renderablePrimitive.OriginalObject != null)
                                {
                                    originalObjectId = renderablePrimitive.OriginalObject.ToString();
                                    originalObjectAsResourceBase = renderablePrimitive.OriginalObject as DXResourceBase;
                                    if (originalObjectAsResourceBase != null)
                                        originalObjectId += String.Format("({0})", originalObjectAsResourceBase.Id);
                                }
                                else
                                {
                                    originalObjectId = "<null>";
                                }

                                stringBuilder.AppendFormat(" {0,3}   {1} {2}indices count: {3}; ", index, type, isVisibleText, renderablePrimitive.IndexCount);
                                // The start index appears only when the primitive draws from an
                                // offset into a shared index buffer.
                                if (renderablePrimitive.StartIndexLocation > 0)
                                    stringBuilder.AppendFormat(" StartIndexLocation: {0}", renderablePrimitive.StartIndexLocation);

                                stringBuilder.AppendFormat(" {0}; {1}; StateSortValue: 0x{2:X}; OriginalObject: {3}",
                                    materialDetails, worldMatrix, renderablePrimitive.StateSortValue, originalObjectId);

                                var renderableMeshPrimitive = renderablePrimitive as RenderableMeshPrimitive;
                                // The sub-mesh position is found with Array.IndexOf and reads -1
                                // if the sub-mesh is not in the mesh's array.
                                if (renderableMeshPrimitive != null && renderableMeshPrimitive.SubMesh != null)
                                    stringBuilder.AppendFormat(" (Mesh.Id: {0}; SubMesh index: {1})", renderableMeshPrimitive.MeshBase.Id, Array.IndexOf(renderableMeshPrimitive.MeshBase.SubMeshes, renderableMeshPrimitive.SubMesh));
                            }
                            else
                            {
                                stringBuilder.AppendFormat(" {0,3}   {1} material: {2}; {3}", index, type, materialDetails, worldMatrix);
                            }
                        }

                        stringBuilder.Append(";   RenderingFlags: ");
                        RenderablePrimitiveBase.RenderablePrimitiveRenderingFlags renderingFlags = primitiveBase.RenderingFlags;
                        // Every flag whose bits are all present in the value is listed by name. A
                        // zero-valued name never matches, because AND with 0 gives 0.
                        for (int i = 0; i < renderablePrimitiveRenderingFlagsValues.Length; i++)
                        {
                            if ((renderingFlags & renderablePrimitiveRenderingFlagsValues[i]) != 0)
                                stringBuilder.Append(renderablePrimitiveRenderingFlagsNames[i]).Append(' ');
                        }
                        stringBuilder.AppendLine();

                        index++;
                    }
                }
            }


            // Either block writes its header, so this text appears only when both blocks are
            // turned off.
            if (!dumpEmptyRenderingQueues && stringBuilder.Length == 0)
            {
                stringBuilder.AppendFormat("No objects in {0} RenderingQueues", RenderingQueues.Count);
            }

            return stringBuilder.ToString();
        }


        /// <summary>
        /// Returns a string that contains information about all scene objects in this DXScene.
        /// <para>Note that with large scenes the generated string can contain over 10.000 lines of text.</para>
        /// </summary>
        /// <returns>String with details about SceneNodes in this DXScene.</returns>
        public string GetSceneNodesDumpString(bool showBounds = true, bool showTransform = true, bool showDirtyFlags = true, bool showStatistics = true)
        {
            // Material info is included here, and mesh info by the default of the other overload.
            return GetSceneNodesDumpString(showBounds, showTransform, showDirtyFlags, showStatistics, showMaterialInfo: true);
        }

        /// <summary>
        /// Returns a string that contains information about all scene objects in this DXScene.
        /// <para>Note that with large scenes the generated string can contain over 10.000 lines of text.</para>
        /// </summary>
        /// <returns>String with details about SceneNodes in this DXScene.</returns>
        public string GetSceneNodesDumpString(bool showBounds, bool showTransform, bool showDirtyFlags, bool showStatistics, bool showMaterialInfo, bool showMeshInfo = true)
        {
            // Without a root node a fixed message is returned instead of an empty dump.
            if (RootNode == null)
                return "RootNode is null";

            var stringBuilder = new StringBuilder();

            // The creation-place counts are collected only when statistics are requested.
            Dictionary<string, int> usageCountByCreationPlace;
            if (showStatistics)
                usageCountByCreationPlace = new Dictionary<string, int>();
            else
                usageCountByCreationPlace = null;

            RecursiveWriteNodeDetails(RootNode, 0, stringBuilder, showBounds, showTransform, showDirtyFlags, showMaterialInfo, showMeshInfo, usageCountByCreationPlace);

            if (showStatistics)
            {
                var statistics = GetSceneNodeStatisticsString(RootNode);

                stringBuilder.AppendLine();
                stringBuilder.Append(statistics);

                stringBuilder.AppendLine();

                stringBuilder.AppendLine("Original objects used to create SceneNodes:");

                // The recursive writer adds at least the root's entry, with "Other" as the
                // fallback, so the key set is never empty here.
                int maxKeyLength = usageCountByCreationPlace.Keys.Select(x => x.Length).Max();

                foreach (KeyValuePair<string, int> keyValuePair in usageCountByCreationPlace)
                    stringBuilder.AppendFormat("{0}: {1}\r\n", keyValuePair.Key.PadRight(maxKeyLength), keyValuePair.Value);
            }

            return stringBuilder.ToString();
        }
        
        /// <summary>
        /// Writes one line per node, indented by nestingLevel spaces, which grows by 4 per level.
        /// When a dictionary is passed, it also counts each node under the word that follows ")
        /// from " in its details text.
        /// </summary>
        private void RecursiveWriteNodeDetails(SceneNode sceneNode, int nestingLevel, StringBuilder stringBuilder, bool showBounds, bool showTransform, bool showDirtyFlags, bool showMaterialInfo, bool showMeshInfo, Dictionary<string, int> usageCountByCreationPlace)
        {
            if (sceneNode == null)
                return;

            string nodeDetails = sceneNode.GetDetailsText(showBounds, showTransform, showDirtyFlags, showMaterialInfo, showMeshInfo);

            if (usageCountByCreationPlace != null)
            {
                // Find the text after ") from " and insert it into usageCountByCreationPlace collection
                if (_findCreationPlaceRegularExpression == null)
                    _findCreationPlaceRegularExpression = new Regex(@"(?<=\)\sfrom\s).+?(?=\s)", RegexOptions.Compiled);

                // The regex matches the shortest run of characters after ") from " that is
                // followed by whitespace. For details text "Box (3) from Model3D x" the match is
                // "Model3D". When the word is not followed by whitespace there is no match, and
                // the node is counted as Other. The compiled regex is created lazily and shared by
                // all scenes.
                var fromMatch = _findCreationPlaceRegularExpression.Match(nodeDetails);

                string creationPlace;
                if (fromMatch.Success)
                    creationPlace = fromMatch.Value;
                else
                    creationPlace = null;

                if (string.IsNullOrEmpty(creationPlace))
                    creationPlace = @"Other";

                int categoryUsageCount;
                // The node's origin is counted once, creating the dictionary entry on first use.
                if (usageCountByCreationPlace.TryGetValue(creationPlace, out categoryUsageCount))
                    usageCountByCreationPlace[creationPlace] = categoryUsageCount + 1;
                else
                    usageCountByCreationPlace[creationPlace] = 1;
            }

            // Append(' ', n) writes n spaces, so the text indentation follows the tree depth.
            stringBuilder.Append(' ', nestingLevel).Append(nodeDetails).AppendLine();

            foreach (SceneNode childSceneNode in sceneNode.ChildNodes)
                RecursiveWriteNodeDetails(childSceneNode, nestingLevel + 4, stringBuilder, showBounds, showTransform, showDirtyFlags, showMaterialInfo, showMeshInfo, usageCountByCreationPlace);
        }

        /// <summary>
        /// Counts nodes by their exact runtime type and adds a TOTAL line. The caller passes a
        /// non-null root, so the type dictionary has at least one entry for the width calculation.
        /// </summary>
        private string GetSceneNodeStatisticsString(SceneNode rootNode)
        {
            if (rootNode == null)
                return "rootNode is null";

            var typesCountDictionary = new Dictionary<Type, int>();
            RecursiveCountSceneNodes(rootNode, typesCountDictionary);
            int totalCount = 0;

            var stringBuilder = new StringBuilder();
            int maxKeyLength = typesCountDictionary.Keys.Select(x => x.Name.Length).Max();

            stringBuilder.AppendLine("SceneNodes statistics by type:");
            foreach (KeyValuePair<Type, int> keyValuePair in typesCountDictionary)
            {
                stringBuilder.AppendFormat("{0}: {1}\r\n", keyValuePair.Key.Name.PadRight(maxKeyLength), keyValuePair.Value);
                totalCount += keyValuePair.Value;
            }
            stringBuilder.AppendFormat("{0}: {1}\r\n", "TOTAL".PadRight(maxKeyLength), totalCount);

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Subclasses are counted under their own type, not under their base types.
        /// </summary>
        private void RecursiveCountSceneNodes(SceneNode sceneNode, Dictionary<Type, int> typesCountDictionary)
        {
            if (sceneNode == null)
                return;

            var sceneNodeType = sceneNode.GetType();
            int count;
            if (!typesCountDictionary.TryGetValue(sceneNodeType, out count))
                count = 0;

            typesCountDictionary[sceneNodeType] = count + 1;

            foreach (SceneNode childSceneNode in sceneNode.ChildNodes)
                RecursiveCountSceneNodes(childSceneNode, typesCountDictionary);
        }

        /// <summary>
        /// Returns a string with all rendering steps.
        /// </summary>
        /// <returns>String with rendering steps</returns>
        public string GetRenderingStepsDumpString()
        {
            // One line is written per step, in list order, using each step's ToString.
            var sb = new StringBuilder();
            foreach (RenderingStepBase step in RenderingSteps)
            {
                sb.AppendLine(step.ToString());
            }
            return sb.ToString();
        }


        /// <summary>
        /// Logs the user message with the DXEngine logger.
        /// </summary>
        /// <param name="message">Message to log.</param>
        public void LogUserMessage(string message)
        {
        }


        /// <summary>
        /// DumpRenderingQueues helper method writes the rendering queues dump string to the debug output.
        /// </summary>
        public void DumpRenderingQueues()
        {
            // Empty queues are left out of this dump.
            DebugOutput.WriteLine(GetRenderingQueuesDumpString(false));
        }

        /// <summary>
        /// DumpSceneNodes helper method writes the scene nodes dump string to the debug output.
        /// </summary>
        /// <param name="showBounds">if set to true, bounds are shown.</param>
        /// <param name="showTransform">if set to true, transformations are shown.</param>
        /// <param name="showDirtyFlags">if set to true, dirty flags are shown.</param>
        public void DumpSceneNodes(bool showBounds = true, bool showTransform = true, bool showDirtyFlags = true)
        {
            // Statistics are always included. Material and mesh details follow the defaults of the
            // underlying overloads.
            DebugOutput.WriteLine(GetSceneNodesDumpString(showBounds, showTransform, showDirtyFlags, showStatistics: true));
        }


        /// <summary>
        /// DumpRenderingSteps helper method writes the rendering steps dump string to the debug output.
        /// </summary>
        public void DumpRenderingSteps()
        {
            // Writes the rendering steps dump to the debug output.
            DebugOutput.WriteLine(GetRenderingStepsDumpString());
        }
        #endregion
    }
}
