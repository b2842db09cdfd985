using System;
using System.Collections.Generic;
using System.Linq;
using SharpDX;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Elvozo.DirectX.Materials;
using Elvozo.DirectX.Utilities;
using Elvozo.Utilities;
using Buffer = SharpDX.Direct3D11.Buffer;
using Point3D = System.Windows.Media.Media3D.Point3D;
using Elvozo.Visuals;
using System.Windows;
using Elvozo.DirectX.Controls;
using SharpDX.Direct3D11;
using Elvozo.DirectX.Logs;
using Elvozo.Common.Models;
using Point = System.Windows.Point;

namespace Elvozo.DirectX.Models
{
    /// <summary>
    /// Static factory that turns WPF Visual3D and Model3D objects into SceneNodes. Registered
    /// creator delegates are tried first; built-in conversion is used only when every matching
    /// delegate returns null.
    /// </summary>
    public static class SceneNodeFactory
    {
        /// <summary>
        /// Created lazily on first registration. Readers copy the reference and index it only under
        /// _lockObj, because registration and removal can run concurrently.
        /// </summary>
        private static List<SceneCreatorInfo> _visual3DToSceneNodeCreators;

        private static readonly object _lockObj = new object();


        // Delegate that can be registered with the SceneNodeFactory.RegisterModel3DToSceneNodeCreator method and is called when creating a SceneNode from Model3D object.
        // If this delegate return null, the default logic is used (defined in SceneNodeFactory).
        public delegate SceneNode Model3DToSceneNodeCreatorDelegate(Model3D model3D, Effect defaultMaterialEffect, DXScene parentDXScene, string name);

        // Delegate that can be registered with the SceneNodeFactory.RegisterVisual3DToSceneNodeCreator method and is called when creating a SceneNode from Visual3D object.
        // If this delegate return null, the default logic is used (defined in SceneNodeFactory).
        public delegate SceneNode Visual3DToSceneNodeCreatorDelegate(Visual3D visual3D, Effect defaultMaterialEffect, DXScene parentDXScene, string name);


        /// <summary>
        /// One registered Visual3D creator. VisualType also matches subclasses, and each VisualType
        /// appears at most once because registering it again replaces the delegate.
        /// </summary>
        private class SceneCreatorInfo
        {
            public Type VisualType;
            public Visual3DToSceneNodeCreatorDelegate CreatorFunction;
        }


        public static SceneNode CreateFromVisual3D(Visual3D visual3D, Effect defaultMaterialEffect, DXScene parentDXScene, Dictionary<object, string> objectNames = null, string name = null)
        {
            if (visual3D == null)
                return null;

            string visualObjectName;
            if (name != null)
                visualObjectName = name;
            else if (objectNames != null)
                objectNames.TryGetValue(visual3D, out visualObjectName);
            else
                visualObjectName = null;

            SceneNode retObject = null;

            Type visualType = visual3D.GetType();

            // The reference is copied once; UnregisterAll only clears this list and never replaces
            // it, so the copy stays the live list.
            List<SceneCreatorInfo> registeredCreators = _visual3DToSceneNodeCreators;

            if (registeredCreators != null && registeredCreators.Count > 0)
            {
                // Call registered creator functions in reverse order so that latest registered is called first
                int index = int.MaxValue;
                // The outer loop resumes the scan after a creator returned null. Each delegate is
                // invoked outside the lock, so a creator may register or unregister creators
                // without deadlocking.
                while (retObject == null && index >= 0)
                {
                    Visual3DToSceneNodeCreatorDelegate creatorFunction = null;

                    lock (_lockObj)
                    {
                        // List could have changed since the while loop started, so we need to get the real count
                        if (index >= registeredCreators.Count)
                            index = registeredCreators.Count - 1;

                        while (index >= 0)
                        {
                            var creatorInfo = registeredCreators[index];
                            index--; // move index to next position in advance

                            var creatorInfoVisual3DType = creatorInfo.VisualType;
                            // IsSubclassOf does not report a type as its own subclass, so exact
                            // equality is checked separately.
                            if (visualType == creatorInfoVisual3DType || visualType.IsSubclassOf(creatorInfoVisual3DType))
                            {
                                // Reads the entry at the saved position while still under the
                                // lock, so it is the same entry whose type was just matched.
                                creatorFunction = registeredCreators[index + 1].CreatorFunction; // index+1: we already have set index to the next element
                                break;
                            }
                        }
                    } // lock end

                    if (creatorFunction != null)
                    {
                        retObject = creatorFunction(visual3D, defaultMaterialEffect, parentDXScene, visualObjectName);

                        if (retObject != null)
                            break;
                    }
                }
            }

            if (retObject == null) // no registered creator function created the SceneNode
            {
                // Only exact types are checked here. Subclasses of these instanced visuals go on
                // to the ModelVisual3D or UIElement3D handling below.
                if (visualType == typeof(InstancedMeshGeometryVisual3D))
                { 
                    retObject = new InstancedMeshGeometry3DNode((InstancedMeshGeometryVisual3D)visual3D, (string)null);
                }
                else if (visualType == typeof(InstancedModelGroupVisual3D))
                {
                    retObject = new InstancedModel3DGroupNode((InstancedModelGroupVisual3D)visual3D, null);
                }
                else if (visualType.FullName == "Elvozo.Visuals.WireframeVisual3D") // Do not include Elvozo.PowerToys.dll reference only for WireframeVisual3D
                {
                    if (parentDXScene == null || parentDXScene.HardwareAccelerate3DLines)
                        retObject = new WpfWireframeVisual3DNode((ModelVisual3D)visual3D, visualObjectName);
                }

                if (retObject == null)
                {
                    var modelVisual3D = visual3D as ModelVisual3D;
                    if (modelVisual3D != null)
                    {
                        var wpfModelVisual3DNode = new WpfModelVisual3DNode(modelVisual3D, objectNames, visualObjectName, null);

                        if (defaultMaterialEffect != null)
                            wpfModelVisual3DNode.MaterialEffect = defaultMaterialEffect;

                        retObject = wpfModelVisual3DNode;
                    }
                    else
                    {
                        var uiElement3D = visual3D as UIElement3D;
                        if (uiElement3D != null)
                        {
                            var wpfUIElement3DNode = new WpfUIElement3DNode(uiElement3D);

                            if (defaultMaterialEffect != null)
                                wpfUIElement3DNode.MaterialEffect = defaultMaterialEffect;

                            retObject = wpfUIElement3DNode;
                        }
                        else
                        {
                            var viewport2DVisual3D = visual3D as Viewport2DVisual3D;
                            if (viewport2DVisual3D != null)
                            {
                                // A Viewport2DVisual3D with no geometry or no visual yields null,
                                // so the caller receives no node.
                                if (viewport2DVisual3D.Geometry != null && viewport2DVisual3D.Visual != null)
                                {
                                    var wpfMaterial = new WpfMaterial(new DiffuseMaterial(new VisualBrush(viewport2DVisual3D.Visual)));

                                    // If Geometry is not a MeshGeometry3D, the cast passes null to
                                    // DXMeshGeometry3D.
                                    var dxMeshGeometry3D = new DXMeshGeometry3D(viewport2DVisual3D.Geometry as MeshGeometry3D, null, null, false, false);
                                    retObject = new MeshObjectNode(dxMeshGeometry3D, wpfMaterial, null);

                                    // The temporary geometry and material are disposed right after
                                    // MeshObjectNode is constructed, so the node must not depend
                                    // on these wrapper objects afterwards.
                                    dxMeshGeometry3D.Dispose();
                                    wpfMaterial.Dispose();
                                }
                            }
                        }
                    }
                }
            }

            // InitializeActionInDXAttributes runs once, after construction and after MaterialEffect has been
            // assigned. Nodes returned by registered creators also get this call.
            var baseWpfNodeObject = retObject as BaseWpfObjectNode;

            if (baseWpfNodeObject != null)
                baseWpfNodeObject.InitializeActionInDXAttributes();

            return retObject;
        }


        // Model3D can be null - in this case null is returned
        public static SceneNode CreateFromModel3D(Model3D model3D, Effect defaultMaterialEffect, DXScene parentDXScene, Dictionary<object, string> objectNames = null, string name = null)
        {
            return CreateFromModel3DInternal(model3D, defaultMaterialEffect, skipCreatorFunctions: false, parentDXScene: parentDXScene, objectNames: objectNames, name: name);
        }


        // Model3D can be null - in this case null is returned
        internal static SceneNode CreateFromModel3DInternal(Model3D model3D, Effect defaultMaterialEffect, bool skipCreatorFunctions, DXScene parentDXScene, Dictionary<object, string> objectNames = null, string name = null)
        {
            if (model3D == null)
                return null;

            string model3DName;
            if (name != null)
                model3DName = name;
            else if (objectNames != null)
                objectNames.TryGetValue(model3D, out model3DName);
            else
                model3DName = null;


            SceneNode retObject;

            var registeredCreators = _model3DToSceneNodeCreators;

            if (!skipCreatorFunctions && registeredCreators != null && registeredCreators.Count > 0)
            {
                // Call creator functions in reverse order so that latest registered is called first
                int index = int.MaxValue;
                // The list holds bare delegates with no type filter, so every registered creator
                // is tried, newest first, until one returns a non-null node.
                while (index >= 0)
                {
                    Model3DToSceneNodeCreatorDelegate creatorFunction = null;

                    lock (_lockObj)
                    {
                        // Clamps the position after the list shrank between iterations. When it
                        // reaches -1 no delegate is picked and the loop ends.
                        if (index >= registeredCreators.Count)
                            index = registeredCreators.Count - 1;

                        if (index >= 0)
                        {
                            creatorFunction = registeredCreators[index];
                            index--; // move index to next position in advance
                        }
                    }

                    if (creatorFunction != null)
                    {
                        retObject = creatorFunction(model3D, defaultMaterialEffect, parentDXScene, model3DName);

                        // A node from a creator skips InitializeActionInDXAttributes, unlike the built-in
                        // paths below.
                        if (retObject != null)
                            return retObject;
                    }
                }
            }

            var geometryModel3D = model3D as GeometryModel3D;

            if (geometryModel3D != null)
            {
                bool hardwareAccelerate3DLines, hardwareAccelerate3DLineCaps, renderConnectedLinesAsDisconnected, renderMultiPolyLinesWithOneDrawCall;

                if (parentDXScene != null)
                {
                    hardwareAccelerate3DLines            = parentDXScene.HardwareAccelerate3DLines;
                    hardwareAccelerate3DLineCaps         = parentDXScene.HardwareAccelerate3DLineCaps;
                    renderConnectedLinesAsDisconnected   = parentDXScene.RenderConnectedLinesAsDisconnected;
                    renderMultiPolyLinesWithOneDrawCall = parentDXScene.RenderMultiPolyLinesWithOneDrawCall;
                }
                else
                {
                    // With no scene, line acceleration, caps and multi-polyline single draw calls
                    // are on by default, and connected lines stay connected.
                    hardwareAccelerate3DLines            = true;
                    hardwareAccelerate3DLineCaps         = true;
                    renderConnectedLinesAsDisconnected   = false;
                    renderMultiPolyLinesWithOneDrawCall = true;
                }

                bool lineGeometryMaterialChanged = false;

                // First check if we have line geometry from Elvozo.Visuals.WireframeVisual3D
                if (hardwareAccelerate3DLines)
                {
                    // When the tag marks isolines but the caps cannot be drawn, no node is
                    // returned and lineGeometryMaterialChanged is true. The flag is then passed to
                    // WpfGeometryModel3DNode.
                    retObject = CreateLineNodeFromModel3DOrNull(model3D, skipCreatorFunctions, renderConnectedLinesAsDisconnected, renderMultiPolyLinesWithOneDrawCall, hardwareAccelerate3DLineCaps, out lineGeometryMaterialChanged);
                    if (retObject != null)
                    {
                        retObject.Name = model3DName;
                        return retObject;
                    }
                }

                // as last: create GeometryModel3DNode from GeometryModel3D
                retObject = new WpfGeometryModel3DNode(geometryModel3D, model3DName, lineGeometryMaterialChanged);
            }
            else
            {
                var model3DGroup = model3D as Model3DGroup;
                if (model3DGroup != null)
                {
                    // A one-entry cache for frozen groups: converting the same frozen group again
                    // reuses the last optimized node as a shared resource instead of rebuilding
                    // it. Weak references keep the cache from holding the group or the node alive.
                    if (model3DGroup.IsFrozen)
                    {
                        // If we have the same frozenModel3DGroup object as in the lastOptimizedModel3DGroupNode, then return a copy of the lastOptimizedModel3DGroupNode.
                        // To create a copy, we call constructor with lastOptimizedModel3DGroupNode as WpfOptimizedModel3DGroupNode sharedSceneResource. Look at SharedDXSceneResource for more info on shared resources.

                        Model3DGroup lastFrozenModel3DGroup = _lastFrozenModel3DGroup != null ? _lastFrozenModel3DGroup.Target as Model3DGroup : null;
                        var lastOptimizedModel3DGroupNode = _lastOptimizedModel3DGroupNode != null ? _lastOptimizedModel3DGroupNode.Target as WpfOptimizedModel3DGroupNode : null;

                        WpfOptimizedModel3DGroupNode newOptimizedModel3DGroupNode;

                        // If we have the same frozenModel3DGroup object as in the lastOptimizedModel3DGroupNode, then we can return a copy of the lastOptimizedModel3DGroupNode.
                        // To create a copy, we call constructor with lastOptimizedModel3DGroupNode as WpfOptimizedModel3DGroupNode sharedSceneResource. Look at SharedDXSceneResource for more info and shared resources.
                        if (lastFrozenModel3DGroup != null && lastOptimizedModel3DGroupNode != null && lastFrozenModel3DGroup == model3DGroup)
                        {
                            // A disposed cached node cannot act as a shared source. The cache is
                            // cleared and a fresh node is built, which then becomes the new cache
                            // entry.
                            if (lastOptimizedModel3DGroupNode.IsDisposed)
                            {
                                // The lastOptimizedModel3DGroupNode is already disposed - we cannot create a new instance based on it.
                                // So reset _lastFrozenModel3DGroup and _lastOptimizedModel3DGroupNode the null and code bellow will use the standard logic to create a new WpfOptimizedModel3DGroupNode.

                                _lastFrozenModel3DGroup        = null;
                                _lastOptimizedModel3DGroupNode = null;

                                newOptimizedModel3DGroupNode   = null;
                            }
                            else
                            {
                                // The shared source must be initialized before the copy
                                // constructor runs, so its resources exist for sharing.
                                if (parentDXScene != null && !lastOptimizedModel3DGroupNode.IsInitialized)
                                    lastOptimizedModel3DGroupNode.InitializeResources(parentDXScene);

                                // The copy is built from the cached node and
                                // defaultMaterialEffect; model3DName is not passed to it.
                                newOptimizedModel3DGroupNode = new WpfOptimizedModel3DGroupNode(lastOptimizedModel3DGroupNode, defaultMaterialEffect);
                            }
                        }
                        else
                        {
                            newOptimizedModel3DGroupNode = null;
                        }

                        // Only freshly built nodes replace the cache; copies leave it as it is.
                        if (newOptimizedModel3DGroupNode == null)
                        {
                            newOptimizedModel3DGroupNode = new WpfOptimizedModel3DGroupNode(model3DGroup, model3DName);

                            _lastFrozenModel3DGroup = new WeakReference(model3DGroup);
                            _lastOptimizedModel3DGroupNode = new WeakReference(newOptimizedModel3DGroupNode);
                        }

                        if (defaultMaterialEffect != null)
                            newOptimizedModel3DGroupNode.MaterialEffect = defaultMaterialEffect;

                        retObject = newOptimizedModel3DGroupNode;
                    }
                    else
                    {
                        retObject = new WpfModel3DGroupNode(model3DGroup, objectNames, model3DName, defaultMaterialEffect);
                    }
                }
                else if (model3D is Light)
                {
                    retObject = new WpfLightNode((Light)model3D, model3DName);
                }
                else
                {
                    // Model3D types other than geometry, groups and lights produce null.
                    retObject = null;
                }
            }

            var baseWpfNodeObject = retObject as BaseWpfObjectNode;

            if (baseWpfNodeObject != null)
                baseWpfNodeObject.InitializeActionInDXAttributes();

            return retObject;
        }

        /// <summary>
        /// Returns a screen-space line node when the Model3D's tag describes isolines. Returns null
        /// when geometry providers are disabled, the tag is absent or not an isolines object, or
        /// line caps are unsupported.
        /// </summary>
        internal static SceneNode CreateLineNodeFromModel3DOrNull(Model3D model3D, bool skipCreatorFunctions, bool renderConnectedLinesAsDisconnected, bool renderMultiPolyLinesWithOneDrawCall, bool hardwareAccelerate3DLineCaps, out bool lineGeometryMaterialChanged)
        {
            lineGeometryMaterialChanged = false;

            if (!GeometryProvidersDiagnostics.Instance.IsGeometryProvidersEnabled)
                return null;


            // First check if we have line geometry from Elvozo.Visuals.WireframeVisual3D

            object model3DTagObject;
            // A custom tag property from diagnostics takes precedence over
            // FrameworkElement.TagProperty.
            if (GeometryProvidersDiagnostics.Instance.GeometryProvidersTagPropertyDependencyObject != null)
                model3DTagObject = model3D.GetValue(GeometryProvidersDiagnostics.Instance.GeometryProvidersTagPropertyDependencyObject);
            else
                model3DTagObject = model3D.GetValue(FrameworkElement.TagProperty);

            if (model3DTagObject != null)
            {
                var isolinesInfo = new IsolinesInfo(model3DTagObject);

                if (isolinesInfo.IsIsolinesObject)
                {
                    lineGeometryMaterialChanged = true;

                    // Without hardware line caps, only lines whose start and end caps are both
                    // Flat can be drawn here. Lines with other caps return null below.
                    if (hardwareAccelerate3DLineCaps || isolinesInfo.LineCapStart == (int)LineCap.Flat && isolinesInfo.LineCapEnd == (int)LineCap.Flat)
                    {
                        SceneNode newDrawingContextLineNode;

                        // The original IsConnectedLines is passed alongside this adjusted flag, so
                        // the node knows the source was connected even when it is rendered as
                        // disconnected segments.
                        bool isConnectedLines = isolinesInfo.IsConnectedLines && !renderConnectedLinesAsDisconnected;

                        var lineCapStart = (LineCap)isolinesInfo.LineCapStart;
                        var lineCapEnd   = (LineCap)isolinesInfo.LineCapEnd;

                        // MultiPolyLinePositions takes precedence over LinePositions when both are
                        // set.
                        if (isolinesInfo.MultiPolyLinePositions != null)
                        {
                            if (renderMultiPolyLinesWithOneDrawCall)
                            {
                                newDrawingContextLineNode = new ScreenSpaceLineNode(isolinesInfo.MultiPolyLinePositions,
                                                                                   isolinesInfo.IsConnectedLines,
                                                                                   isConnectedLines,
                                                                                   isolinesInfo.ShareOriginalDataArray,
                                                                                   isolinesInfo.LineColor,
                                                                                   (float)isolinesInfo.LineThickness,
                                                                                   (float)isolinesInfo.DepthOffset,
                                                                                   lineCapStart,
                                                                                   lineCapEnd,
                                                                                   null);

                                // When skipCreatorFunctions is set, the line node is wrapped so
                                // the result still carries its source Model3D.
                                if (skipCreatorFunctions)
                                {
                                    SceneNode wpfModel3DNode = new SimpleWpfModel3DSceneNode(model3D);
                                    wpfModel3DNode.AddChild(newDrawingContextLineNode);

                                    newDrawingContextLineNode = wpfModel3DNode;
                                }
                            }
                            else
                            {
                                // each polyline is rendered with its own ScreenSpaceLineNode
                                var wpfModel3DNode = new SimpleWpfModel3DSceneNode(model3D);

                                foreach (var linePositionArray in isolinesInfo.MultiPolyLinePositions)
                                {
                                    var newScreenSpaceLineNode = new ScreenSpaceLineNode(linePositionArray,
                                                                                        isolinesInfo.IsConnectedLines,
                                                                                        isConnectedLines,
                                                                                        isolinesInfo.ShareOriginalDataArray,
                                                                                        isolinesInfo.LineColor,
                                                                                        (float)isolinesInfo.LineThickness,
                                                                                        (float)isolinesInfo.DepthOffset,
                                                                                        lineCapStart,
                                                                                        lineCapEnd,
                                                                                        null);

                                    wpfModel3DNode.AddChild(newScreenSpaceLineNode);
                                }

                                newDrawingContextLineNode = wpfModel3DNode;
                            }
                        }
                        else if (isolinesInfo.LinePositions != null)
                        {
                            newDrawingContextLineNode = new ScreenSpaceLineNode(isolinesInfo.LinePositions,
                                                                               isolinesInfo.IsConnectedLines,
                                                                               isConnectedLines,
                                                                               isolinesInfo.ShareOriginalDataArray,
                                                                               isolinesInfo.LineColor,
                                                                               (float)isolinesInfo.LineThickness,
                                                                               (float)isolinesInfo.DepthOffset,
                                                                               lineCapStart,
                                                                               lineCapEnd,
                                                                               null);

                            if (skipCreatorFunctions)
                            {
                                SceneNode wpfModel3DNode = new SimpleWpfModel3DSceneNode(model3D);
                                wpfModel3DNode.AddChild(newDrawingContextLineNode);

                                newDrawingContextLineNode = wpfModel3DNode;
                            }
                        }
                        else
                        {
                            newDrawingContextLineNode = null;
                        }

                        // Unregistering drops the diagnostics entry for this model unless
                        // KeepProvidersTagObjects is set. It also runs when no line node was
                        // created.
                        if (!GeometryProvidersDiagnostics.Instance.KeepProvidersTagObjects)
                            GeometryProvidersDiagnostics.Instance.UnregisterLine(model3D);


                        // Custom attributes are applied only to a bare ScreenSpaceLineNode;
                        // wrapped results skip this step.
                        var drawingContextLineNode = newDrawingContextLineNode as ScreenSpaceLineNode;
                        if (drawingContextLineNode != null)
                        {
                            var dxAttributeCollection = model3D.GetValue(Elvozo.DirectX.Controls.DXView.DXAttributeCollectionProperty) as DXAttributeCollection;
                            if (dxAttributeCollection != null)
                            {
                                var lineMaterial = drawingContextLineNode.LineMaterial as LineMaterial;
                                BaseWpfObjectNode.SetLineMaterialParametersBasedOnDXAttributes(dxAttributeCollection, lineMaterial, -1);
                            }
                        }
                            

                        return newDrawingContextLineNode;
                    }

                    var geometryModel3D = model3D as GeometryModel3D;
                    // An isolines object whose capped lines could not be drawn, and which has no
                    // geometry of its own, would render nothing, so the provider trace is printed.
                    if (geometryModel3D != null && geometryModel3D.Geometry == null)
                        GeometryProvidersDiagnostics.Instance.PrintLastGeometryProviderObjectCreationTraceShort();
                }
            }

            return null;
        }




        /// <summary>
        /// Register <paramref name="creatorFunction"/> delegate that is called from CreateFromVisual3D method when the Visual3D is of a specified type (it is also called if the visual is a subclass of the specified type).
        /// <para>
        /// Registered functions are called in reverse order (so latters registered creatror method is called first).
        /// </para>
        /// </summary>
        /// <param name="visual3DType">The Type for which the creation is handled by the creator function. This type must inherit from Visual3D.</param>
        /// <param name="creatorFunction">Delegate that is called when CreateFromVisual3D method creates a new SceneNode for visuals of type visual3DType. 
        ///                               If the delegate returns null, the SceneNodeFactory's internal logic is used.</param>
        /// <exception cref="System.ArgumentNullException">Throws the ArgumentNullException, if the <paramref name="creatorFunction"/> is null.</exception>
        public static void RegisterVisual3DToSceneNodeCreator(Type visual3DType, Visual3DToSceneNodeCreatorDelegate creatorFunction)
        {
            if (creatorFunction == null)
                throw new ArgumentNullException("creatorFunction");

            // A null visual3DType throws NullReferenceException here. Visual3D itself also fails,
            // because a type is not its own subclass.
            if (!visual3DType.IsSubclassOf(typeof(Visual3D)))
                throw new Exception("Cannot register Visual3D to SceneNode creator for type that does not derive from Visual3D");

            lock (_lockObj)
            {
                if (_visual3DToSceneNodeCreators == null)
                    _visual3DToSceneNodeCreators = new List<SceneCreatorInfo>();

                // Replacing a delegate keeps the entry's original position, so its priority in the
                // newest-first order does not change.
                var existingForType = _visual3DToSceneNodeCreators.FirstOrDefault(p => p.VisualType == visual3DType);
                if (existingForType != null)
                {
                    // replace the existing for the specified type
                    existingForType.CreatorFunction = creatorFunction;
                    return;
                }

                var sceneCreatorInfo = new SceneCreatorInfo() { VisualType = visual3DType, CreatorFunction = creatorFunction };

                _visual3DToSceneNodeCreators.Add(sceneCreatorInfo);
            }
        }


        /// <summary>
        /// UnRegister Custom SceneNode creator delegate
        /// </summary>
        /// <param name="visual3DType">Type for which the creation should not be handled by custom delegate method any more</param>
        /// <returns> Returns true if the function was successfully removed from the list.</returns>
        public static bool UnRegisterVisual3DToSceneNodeCreator(Type visual3DType)
        {
            // Read without the lock; this is safe only because the list, once created, is never
            // set back to null.
            if (_visual3DToSceneNodeCreators == null)
                return false;

            lock (_lockObj)
            {
                // Removes only the first entry whose type matches exactly; registration keeps at
                // most one entry per type.
                for (int i = 0; i < _visual3DToSceneNodeCreators.Count; i++)
                {
                    if (_visual3DToSceneNodeCreators[i].VisualType == visual3DType)
                    {
                        _visual3DToSceneNodeCreators.RemoveAt(i);
                        return true;
                    }
                }
            }

            return false;
        }


        /// <summary>
        /// Removes/Unregister all Visual3D to SceneNode creator functions.
        /// </summary>
        public static void UnregisterAllVisual3DToSceneNodeCreators()
        {
            lock (_lockObj)
            {
                if (_visual3DToSceneNodeCreators != null)
                    _visual3DToSceneNodeCreators.Clear();
            }
        }



        private static List<Model3DToSceneNodeCreatorDelegate> _model3DToSceneNodeCreators;

        /// <summary>
        /// The cache is shared by all callers and is not protected by _lockObj.
        /// </summary>
        private static WeakReference _lastFrozenModel3DGroup; // to be able to check if the provided model3D is exactly the same as in last call to CreateFromModel3D method (then we can return a copy of the lastOptimizedModel3DGroupNode)
        private static WeakReference _lastOptimizedModel3DGroupNode;


        /// <summary>
        /// Register <paramref name="creatorFunction"/> delegate that is called from CreateFromModel3D method when a new SceneNode is created from a Model3D.
        /// </summary>
        /// <param name="creatorFunction">Delegate that is called when CreateFromModel3D method creates a new SceneNode - this Model3DToSceneNodeCreatorDelegate delegate defines the parameters and return type.</param>
        /// <exception cref="System.ArgumentNullException">Throws the ArgumentNullException, if the <paramref name="creatorFunction"/> is null.</exception>

        // Multiple registrations - last registered method is called first
        public static void RegisterModel3DToSceneNodeCreator(Model3DToSceneNodeCreatorDelegate creatorFunction)
        {
            if (creatorFunction == null)
                throw new ArgumentNullException("creatorFunction");

            lock (_lockObj)
            {
                if (_model3DToSceneNodeCreators == null)
                    _model3DToSceneNodeCreators = new List<Model3DToSceneNodeCreatorDelegate>();

                // Registering the same delegate twice is ignored, and it keeps its original
                // priority.
                if (!_model3DToSceneNodeCreators.Contains(creatorFunction))
                    _model3DToSceneNodeCreators.Add(creatorFunction);
            }
        }


        /// <summary>
        /// UnRegister Custom SceneNode creator delegate
        /// </summary>
        /// <param name="creatorFunction">Delegate that was registered with the RegisterModel3DToSceneNodeCreator method.</param>
        /// <returns> Returns true if the function was successfully removed from the list.</returns>
        public static bool UnRegisterModel3DToSceneNodeCreator(Model3DToSceneNodeCreatorDelegate creatorFunction)
        {
            // Read without the lock; the list is never reset to null once created.
            if (_model3DToSceneNodeCreators == null)
                return false;

            lock (_lockObj)
            {
                // Delegate equality compares target and method, so an equal, separately created
                // delegate also removes the entry.
                var index = _model3DToSceneNodeCreators.IndexOf(creatorFunction);

                if (index >= 0)
                {
                    _model3DToSceneNodeCreators.RemoveAt(index);
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Removes/Unregister all Model3D to SceneNode creator functions.
        /// </summary>
        public static void UnregisterAllModel3DToSceneNodeCreators()
        {
            lock (_lockObj)
            {
                if (_model3DToSceneNodeCreators != null)
                    _model3DToSceneNodeCreators.Clear();
            }
        }
    }
}
