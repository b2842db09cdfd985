using System;
using System.Collections;
using System.Collections.Generic;
using Elvozo.DirectX.Effects;

namespace Elvozo.DirectX
{
    /// <summary>
    /// A RenderingQueue that stores RenderablePrimitive objects.
    /// This class is used when the objects need to be rendered with StandardEffect or ThickLineEffect but with different materials that still keep using the same main Effect.
    /// </summary>
    public class RenderablePrimitiveRenderingQueue : RenderingQueue
    {
        protected List<RenderablePrimitive> renderablePrimitives;

        private IEnumerator<RenderablePrimitiveBase> _enumerator;
        private readonly Type _allowedEffectType;

        public Type AllowedEffectType
        {
            get { return _allowedEffectType; }
        }

        public override int Count
        {
            get
            {
                if (renderablePrimitives == null)
                    return 0;

                return renderablePrimitives.Count;
            }
        }

        public override RenderablePrimitiveBase this[int index]
        {
            get { return renderablePrimitives[index]; }
        }
        
        /// <summary>
        /// RenderingQueue constructor.
        /// </summary>
        /// <param name="queueName">Name of the RenderingQueue.</param>
        /// <param name="useMultiThreading">Set to true to enable rendering in multiple threads.</param>
        /// <param name="containsTransparentObjects">Set to true if this RenderingQueue contains transparent objects.</param>
        /// <param name="allowedEffectType">Optional Type of the allowed object - if not null then only this type of objects can be added to this RenderingQueue.</param>
        public RenderablePrimitiveRenderingQueue(string queueName, bool useMultiThreading = false, bool containsTransparentObjects = false, Type allowedEffectType = null)
           : base(queueName, useMultiThreading, containsTransparentObjects)
        {
            // Preallocates room for 50 entries to avoid early regrowth.
            renderablePrimitives = new List<RenderablePrimitive>(50); // initial size for 50 material states

            if (allowedEffectType != null)
            {
                if (!typeof (Effect).IsAssignableFrom(allowedEffectType))
                    throw new DXEngineException("allowedEffectType in the RenderablePrimitiveRenderingQueue constructor must be derived from Effect");

                _allowedEffectType = allowedEffectType;
            }

            // Multi-threading needs allowedEffectType to be exactly StandardEffect or
            // ThickLineEffect; a null type with multi-threading also throws.
            if (useMultiThreading && allowedEffectType != typeof(StandardEffect) && allowedEffectType != typeof (ThickLineEffect))
                throw new DXEngineException("RenderingQueue can support multi-threading only when allowedEffectType is set to StandardEffect or ThickLineEffect.");
        }

        /// <summary>
        /// Caches a single enumerator and resets it for each call, so two enumerations at the same
        /// time share one position. Any change to the list nulls the cache, because a List
        /// enumerator fails after the list changes.
        /// </summary>
        public override IEnumerator<RenderablePrimitiveBase> GetEnumerator()
        {
            if (_enumerator == null)
                _enumerator = renderablePrimitives.GetEnumerator();
            else
                _enumerator.Reset();

            return _enumerator;
        }

        public override void ResetCachedMaterialFlags()
        {
            if (renderablePrimitives == null)
                return;

            int cnt = renderablePrimitives.Count;

            for (int i = 0; i < cnt; i++)
                renderablePrimitives[i].MaterialFlags = 0;
        }

        public override void Add(RenderablePrimitiveBase renderable)
        {
            if (renderable == null)
                throw new ArgumentNullException("renderable");

            var renderablePrimitive = renderable as RenderablePrimitive;
            if (renderablePrimitive == null)
                throw new DXEngineException("Only objects derived from RenderablePrimitive can be added to MaterialSortedRenderingQueue: " + (Name ?? GetType().Name));

            // Needs an exact type match, so a subclass of the allowed effect is rejected. A
            // primitive with no material or no effect is accepted.
            if (_allowedEffectType != null && renderablePrimitive.Material != null && renderablePrimitive.Material.Effect != null && _allowedEffectType != renderablePrimitive.Material.Effect.GetType())
                throw new DXEngineException(string.Format("The RenderingQueue '{0}' only accepts RenderablePrimitive with Effect type {1} and not with Effect {2}.", Name ?? GetType().Name, _allowedEffectType, renderablePrimitive.Material.Effect.GetType()));

            // Because a cloned material can be added to the RenderingQueue, we reset the cached material flags here.
            // Cloned materials are usually added to the queue by the DXScene.CloneRenderables method.
            renderablePrimitive.MaterialFlags = 0;

            renderablePrimitives.Add(renderablePrimitive);
            
            // Drops the cached enumerator, because the list changed and a reused enumerator would
            // throw.
            _enumerator = null;
        }

        public override void Clear()
        {
            base.Clear();

            if (renderablePrimitives != null)
                renderablePrimitives.Clear();

            _enumerator = null;
        }

        public override bool Remove(RenderablePrimitiveBase renderable)
        {
            var renderablePrimitive = renderable as RenderablePrimitive;
            if (renderablePrimitives == null || renderablePrimitive == null)
                return false;

            _enumerator = null;
            return renderablePrimitives.Remove(renderablePrimitive);
        }

        public override bool Replace(RenderablePrimitiveBase oldRenderable, RenderablePrimitiveBase newRenderable)
        {
            if (oldRenderable == null)
                throw new ArgumentNullException("oldRenderable");

            if (newRenderable == null)
                throw new ArgumentNullException("newRenderable");

            if (renderablePrimitives == null)
                return false;

            var oldRenderablePrimitive = oldRenderable as RenderablePrimitive;
            var newRenderablePrimitive = newRenderable as RenderablePrimitive;
            if (oldRenderablePrimitive == null || newRenderablePrimitive == null)
                throw new DXEngineException("Only objects derived from RenderablePrimitive can be added to MaterialSortedRenderingQueue");

            // Only the first occurrence is replaced; IndexOf uses the primitive's equality.
            int replaceIndex = renderablePrimitives.IndexOf(oldRenderablePrimitive);
            if (replaceIndex == -1)
                return false;

            renderablePrimitives[replaceIndex] = newRenderablePrimitive;
            _enumerator = null;
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // After dispose the list is null; Count and Remove handle that, but the indexer
                // and Add would throw.
                renderablePrimitives = null;
            }

            base.Dispose(disposing);
        }
    }
}
