/*
 * RenderingQueue is an ordered, replaceable list of draw items with per-queue settings, such as
 * clearing the depth-stencil buffer, transparency and enabling. Add resets an item's cached
 * MaterialFlags before appending it. The constructor rejects multi-threading on any type that is
 * not RenderablePrimitiveRenderingQueue or derived from it. Dispose drops the list. Count,
 * enumeration, Clear, Remove, Replace and ResetCachedMaterialFlags all check for that null list,
 * while Add and the indexer use it directly.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Elvozo.DirectX
{
    public class RenderingQueue : IEnumerable<RenderablePrimitiveBase>, IDisposable
    {
        public readonly string Name;
        public readonly bool UseMultiThreading;
        public readonly bool ContainsTransparentObjects;

        public bool IsRenderedWithCustomRenderingStep { get; set; }

        public bool ClearDepthStencilBufferBeforeRendering { get; set; }
        public bool ClearDepthStencilBufferAfterRendering { get; set; }

        public bool IsRenderingEnabled { get; set; }

        public bool IsDisposed { get; private set; }

        /// <summary>
        /// This is null after Dispose; that is the state the null checks below look for.
        /// </summary>
        protected List<RenderablePrimitiveBase> renderableGeometries;

        public virtual int Count { get { return renderableGeometries == null ? 0 : renderableGeometries.Count; } }

        public virtual RenderablePrimitiveBase this[int index]
        {
            get { return renderableGeometries[index]; }
        }

        public RenderingQueue(string queueName, bool useMultiThreading = false, bool containsTransparentObjects = false)
        {
            this.Name = queueName;
            this.UseMultiThreading = useMultiThreading;
            this.ContainsTransparentObjects = containsTransparentObjects;
            this.IsRenderingEnabled = true;

            // The starting capacity of 50 only preallocates; the list still grows as needed.
            this.renderableGeometries = new List<RenderablePrimitiveBase>(50);

            Type thisType = this.GetType();

            // The runtime type is checked, so a derived queue constructed with multi-threading
            // passes when it derives from RenderablePrimitiveRenderingQueue.
            if (useMultiThreading && thisType != typeof (RenderablePrimitiveRenderingQueue) && !thisType.IsSubclassOf(typeof (RenderablePrimitiveRenderingQueue)))
                throw new DXEngineException("RenderingQueue can support multi-threading only on RenderablePrimitiveRenderingQueue and derived classes and only when AllowedEffectType is set to StandardEffect or ThickLineEffect");
        }

        /// <summary>
        /// Iterating by index and rereading Count at each step means items added during enumeration
        /// are visited. Unlike the List enumerator, changing the list during the loop does not
        /// throw.
        /// </summary>
        public virtual IEnumerator<RenderablePrimitiveBase> GetEnumerator()
        {
            if (this.renderableGeometries == null)
                yield break;

            for (int i = 0; i < this.renderableGeometries.Count; i++)
            {
                yield return this.renderableGeometries[i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public virtual void Clear()
        {
            if (this.renderableGeometries != null)
                this.renderableGeometries.Clear();
        }

        public virtual void ResetCachedMaterialFlags()
        {
            if (this.renderableGeometries != null)
            {
                int count = this.renderableGeometries.Count;
                for (int i = 0; i < count; i++)
                {
                    this.renderableGeometries[i].MaterialFlags = 0;
                }
            }
        }

        /// <summary>
        /// The flags are zeroed so the item starts in this queue with no cached material
        /// parameters.
        /// </summary>
        public virtual void Add(RenderablePrimitiveBase renderable)
        {
            renderable.MaterialFlags = 0;

            this.renderableGeometries.Add(renderable);
        }

        /// <summary>
        /// List.Remove removes only the first matching item and returns false if none is found.
        /// </summary>
        public virtual bool Remove(RenderablePrimitiveBase renderable)
        {
            if (this.renderableGeometries == null)
                return false;

            return this.renderableGeometries.Remove(renderable);
        }

        /// <summary>
        /// Replace swaps in place and keeps the draw order. Only the first match changes: [A, B, A]
        /// with Replace(A, C) becomes [C, B, A]. Unlike Add, it leaves the new item's MaterialFlags
        /// untouched.
        /// </summary>
        public virtual bool Replace(RenderablePrimitiveBase oldRenderablePrimitive, RenderablePrimitiveBase newRenderablePrimitive)
        {
            if (oldRenderablePrimitive == null)
                throw new ArgumentNullException("oldRenderablePrimitive");

            if (newRenderablePrimitive == null)
                throw new ArgumentNullException("newRenderablePrimitive");


            if (this.renderableGeometries == null)
                return false;

            int oldItemIndex = this.renderableGeometries.IndexOf(oldRenderablePrimitive);
            if (oldItemIndex == -1)
                return false;

            this.renderableGeometries[oldItemIndex] = newRenderablePrimitive;

            return true;
        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// IsDisposed is set whether or not disposing is true, but the list is dropped only when
        /// disposing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.renderableGeometries = null;
            }

            this.IsDisposed = true;
        }

        public override string ToString()
        {
            return string.Format("RenderingQueue '{0}'; Items count: {1}", this.Name, this.Count);
        }
    }
}
