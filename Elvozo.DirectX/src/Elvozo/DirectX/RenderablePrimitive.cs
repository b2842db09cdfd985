/*
 * Describes one drawable piece of geometry and issues its Direct3D 11 draw call. The constructors
 * store the topology, the vertex buffer bindings and the index range, and the Change methods can
 * later swap the buffers in place. RenderGeometry binds the vertex buffers, the topology and, if
 * present, the index buffer through the context states manager. It then draws either indexed or
 * non-indexed and reports the call to the scene statistics. SetMaterialSortHash packs a rendering
 * queue index and material state flags into StateSortValue, so primitives with similar GPU state
 * can be sorted next to each other.
 */
using System;
using System.Linq;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.Mathematics.Interop;
using SharpDXBuffer = SharpDX.Direct3D11.Buffer;
using Buffer = SharpDX.Direct3D11.Buffer;
using SharpDX.DXGI;


namespace Elvozo.DirectX
{
    /// <summary>
    /// RenderablePrimitive is used to describe a single object that can be rendered with an effect (effect has the GetRenderableObject method defined as internal).
    /// </summary>
    public class RenderablePrimitive : RenderablePrimitiveBase
    {
        #region Fields
        /// <summary>
        /// This field shows bits that can be used by StateSortValue
        /// </summary>

        public uint StateSortValue;

        /// <summary>
        /// Starts at 0 in every constructor; nothing in this class updates it.
        /// </summary>
        public float Distance; // distance to the camera (used for transparent and background objects)

        /// <summary>
        /// Applied to the context states manager on every RenderGeometry call, so primitives can
        /// alternate topologies without leaking state.
        /// </summary>
        public readonly PrimitiveTopology PrimitiveTopology;
        public readonly InputLayoutType InputLayoutType;
        /// <summary>
        /// The caller's array is stored without a copy and its elements are overwritten by
        /// ChangeVertexBuffer(s), so changes are visible to anyone else holding the same array;
        /// index i is bound to input slot i.
        /// </summary>
        public readonly VertexBufferBinding[] VertexBufferBindings;
        /// <summary>
        /// Passed to DrawIndexed only; non-indexed drawing ignores it.
        /// </summary>
        public readonly int BaseVertexLocation;

        /// <summary>
        /// When null, RenderGeometry uses Draw instead of DrawIndexed. ChangeIndexBuffers rejects
        /// null, so a primitive created without an index buffer can gain one, but the reverse is
        /// not possible.
        /// </summary>
        private Buffer _indexBuffer;

        /// <summary>
        /// Format of the index buffer that is returned by the IndexBuffer property
        /// </summary>
        public readonly Format IndexBufferFormat;
        /// <summary>
        /// With an index buffer this is the first index read; without one, RenderGeometry passes it
        /// to Draw as the first vertex.
        /// </summary>
        public int StartIndexLocation;
        /// <summary>
        /// With no index buffer this value is used as the vertex count; a value of 0 makes
        /// RenderGeometry skip drawing entirely.
        /// </summary>
        public int IndexCount;

        public Bounds Bounds; // These bounds are in Local coords and are not deep-copied from the original model

        /// <summary>
        /// Not read anywhere in this class; it is reset to null by the constructor.
        /// </summary>
        public object Tag;
        #endregion


        #region Constructors
        /// <summary>
        /// All other constructors chain here. A null or an empty bindings array both throw
        /// ArgumentNullException. The primitive starts with an identity world matrix and zero
        /// distance.
        /// </summary>
        public RenderablePrimitive(object originalObject, Material material, PrimitiveTopology primitiveTopology, InputLayoutType inputLayoutType, VertexBufferBinding[] vertexBufferBindings, Buffer indexBuffer, Format indexBufferFormat, int indexCount, int startIndexLocation, int baseVertexLocation)
          :base(material, originalObject)
        {
            // An empty array is rejected because RenderGeometry would otherwise draw with no
            // vertex buffer bound.
            if (vertexBufferBindings == null || vertexBufferBindings.Length == 0)
                throw new ArgumentNullException("vertexBufferBindings", "Cannot create RenderablePrimitive with null or empty vertexBufferBindings");

            PrimitiveTopology = primitiveTopology;
            InputLayoutType = inputLayoutType;
            VertexBufferBindings = vertexBufferBindings;
            _indexBuffer = indexBuffer;
            IndexBufferFormat = indexBufferFormat;
            IndexCount = indexCount;
            StartIndexLocation = startIndexLocation;
            BaseVertexLocation = baseVertexLocation;
            Tag = null;

            // No world matrix is supplied here, so the primitive is treated as already in world
            // space until the matrix constructor overrides this.
            IsWorldMatrixIdentity = true;
            Distance = 0;
        }

        public RenderablePrimitive(object originalObject, Material material, PrimitiveTopology primitiveTopology, InputLayoutType inputLayoutType, VertexBufferBinding[] vertexBufferBindings, Buffer indexBuffer, Format indexBufferFormat, int indexCount, int startIndexLocation, int baseVertexLocation, Bounds bounds)
          : this(originalObject, material, primitiveTopology, inputLayoutType, vertexBufferBindings, indexBuffer, indexBufferFormat, indexCount, startIndexLocation, baseVertexLocation)
        {
            this.Bounds = bounds;
            IsWorldMatrixIdentity = true;
        }

        public RenderablePrimitive(object originalObject, Material material, PrimitiveTopology primitiveTopology, InputLayoutType inputLayoutType, VertexBufferBinding[] vertexBufferBindings, Buffer indexBuffer, Format indexBufferFormat, int indexCount, int startIndexLocation, int baseVertexLocation,
                                   ref SharpDX.Matrix worldMatrix, Bounds bounds)
            : this(originalObject, material, primitiveTopology, inputLayoutType, vertexBufferBindings, indexBuffer, indexBufferFormat, indexCount, startIndexLocation, baseVertexLocation)
        {
            this.Bounds = bounds;

            // The identity flag comes from the matrix itself, so passing an identity matrix here
            // behaves the same as the other constructors.
            IsWorldMatrixIdentity = worldMatrix.IsIdentity;
            WorldMatrix = worldMatrix;
            // Must run after WorldMatrix is assigned so it works from the new matrix rather than
            // the previous value.
            CalculateWorldInverseTransposeMatrix();
        }
        #endregion
        /// <summary>
        /// Gets the index buffer of this primitive.
        /// </summary>
        public SharpDX.Direct3D11.Buffer IndexBuffer
        {
            get { return _indexBuffer; }
        }

        #region RenderGeometry
        /// <summary>
        /// Nothing is drawn when IndexCount is 0, and then no state is changed and no draw call is
        /// reported.
        /// </summary>
        public override void RenderGeometry(RenderingContext renderingContext)
        {
            if (IndexCount == 0)
                return;

            var deviceContext = renderingContext.DeviceContext;
            var contextStatesManager = renderingContext.ContextStatesManager;

            for (var i = 0; i < VertexBufferBindings.Length; i++) // Usually this is executed just once
            {
                contextStatesManager.SetVertexBuffer(i,
                                                     VertexBufferBindings[i].Buffer,
                                                     VertexBufferBindings[i].Stride,
                                                     VertexBufferBindings[i].Offset);
            }

            contextStatesManager.PrimitiveTopology = PrimitiveTopology;

            if (IndexBuffer != null)
            {
                // The offset is always 0; sub-ranges are selected through StartIndexLocation
                // instead.
                contextStatesManager.SetIndexBuffer(IndexBuffer, IndexBufferFormat, 0);

                deviceContext.DrawIndexed(IndexCount, StartIndexLocation, BaseVertexLocation);
            }
            else
            {
                deviceContext.Draw(IndexCount, StartIndexLocation);
            }

            // Report the draw call to the scene statistics
            var renderingStatistics = renderingContext.DXScene.Statistics;
            // Statistics are optional on the scene; the reported count is IndexCount in both the
            // indexed and the non-indexed case.
            if (renderingStatistics != null)
                renderingStatistics.ReportDrawCall(IndexCount);

        }
        #endregion

        
        #region ChangeVertexBuffer & ChangeIndexBuffer
        /// <summary>
        /// Replaces a single slot in place. Only indexes past the end are checked explicitly; the
        /// array length can never change.
        /// </summary>
        public void ChangeVertexBuffer(SharpDX.Direct3D11.VertexBufferBinding newVertexBufferBinding, int vertexBufferBindingIndex = 0)
        {
            if (vertexBufferBindingIndex >= VertexBufferBindings.Length)
                throw new ArgumentOutOfRangeException("vertexBufferBindingIndex");
            
            VertexBufferBindings[vertexBufferBindingIndex] = newVertexBufferBinding;
        }

        public void ChangeVertexBuffers(SharpDX.Direct3D11.VertexBufferBinding[] newVertexBufferBindings)
        {
            if (newVertexBufferBindings == null)
                throw new ArgumentNullException("newVertexBufferBindings");

            int count = newVertexBufferBindings.Length;
            // The bindings array is readonly and shared, so the new bindings must match its
            // length. The elements are then copied into it rather than the reference being
            // replaced.
            if (VertexBufferBindings.Length != count)
                throw new ArgumentException("newVertexBufferBindings array size is not the same as the size of the current VertexBufferBindings array");

            for (int i = 0; i < newVertexBufferBindings.Length; i++)
            {
                VertexBufferBindings[i] = newVertexBufferBindings[i];
            }
        }

        /// <summary>
        /// IndexBufferFormat is readonly, so the new buffer must use the same index format as the
        /// original one.
        /// </summary>
        public void ChangeIndexBuffers(SharpDXBuffer newIndexBuffer, int startIndexLocation, int indexCount)
        {
            if (newIndexBuffer == null)
                throw new ArgumentNullException("newIndexBuffer");

            _indexBuffer = newIndexBuffer;
            StartIndexLocation = startIndexLocation;
            IndexCount = indexCount;
        }
        #endregion



        /// <summary>
        /// This method sets the StateSortValue that can be used to sort RenderableObjects by corresponding materials.
        /// </summary>
        /// <param name="renderingQueueIndex"></param>
        public void SetMaterialSortHash(int renderingQueueIndex)
        {
            // OverrideMaterial takes precedence, so the sort key reflects the material that will
            // actually be used; with no material at all the key is 0.
            var material = OverrideMaterial ?? Material;
            if (material == null)
            {
                StateSortValue = 0;
                return;
            }

            // The lowest 20 bits hold the renderingQueueIndex; the higher bits are boolean state bits
            uint hash = ((uint)renderingQueueIndex) & 1048575u;

            // Bit 20 marks diffuse textures. Example: queue index 3 with diffuse textures and a
            // two-sided material gives 3 | 1048576 | 33554432 = 34603011.
            var diffuseTextureMaterial = material as Materials.IDiffuseTextureMaterial;

            if (diffuseTextureMaterial != null && diffuseTextureMaterial.DiffuseTextures != null)
                hash = hash | 1048576u;

            // Bit 21 is set only when the emissive color is not black.
            var emissiveMaterial = material as Materials.IEmissiveMaterial;
            if (emissiveMaterial != null && emissiveMaterial.EmissiveColor != SharpDX.Color3.Black)
                hash = hash | 2097152u;

           // Bit 23 requires both a positive specular power and a non-black specular color.
           var specularMaterial = material as Materials.ISpecularMaterial;
           if (specularMaterial != null && specularMaterial.SpecularPower > 0 && specularMaterial.SpecularColor != SharpDX.Color3.Black)
               hash = hash | 8388608u;

            // Bit 24 marks back-face materials, bit 25 two-sided materials, and bit 26 materials
            // that do not read the Z buffer.
            if (IsBackFaceMaterial)
                hash = hash | 16777216u;

            var twoSidedMaterial = material as Materials.ITwoSidedMaterial;
            if (twoSidedMaterial != null && twoSidedMaterial.IsTwoSided)
                hash = hash | 33554432u;

            var zBufferStateMaterial = material as Materials.IZBufferStateMaterial;
            if (zBufferStateMaterial != null && zBufferStateMaterial.ReadZBuffer == false)
                hash = hash | 67108864u;


            // Bit 27 groups physically based materials.
            if (material is Materials.PhysicallyBasedMaterial)
                hash |= 134217728u;

            // Line effects
            var effect = material.Effect;
            // Bit 22 marks thick-line effects. Inside this branch bits 23 to 26 are set from
            // line-specific properties and are OR-ed onto any bits already set by the general
            // checks above.
            if (effect != null && effect is Effects.ThickLineEffect)
            {
                hash |= 4194304u;
                
                // Line Materials can have special properties
                var lineMaterial = material as Materials.LineMaterial;
                if (lineMaterial != null)
                {
                    if (lineMaterial.IsPolyLine)
                        hash |= 8388608u;

                    if (lineMaterial.LinePattern != Effects.ThickLineEffect.NoPatternLinePattern) // NoPatternLinePattern (2^16 - 1) enables drawing of whole line
                        hash |= 16777216u;
                }

                if (material is Materials.LineCapMaterial)
                    hash |= 33554432u;
                
                var modelColorLineEffect = effect as Effects.ModelColorLineEffect;
                if (modelColorLineEffect != null && modelColorLineEffect.ReadZBuffer == false)
                    hash |= 67108864u;
            }
            
            // The key is written only after all flags are combined; the early return above is the
            // only other place that assigns it.
            StateSortValue = hash;
        }
    }
}
