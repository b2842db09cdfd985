using System;
using System.Runtime.InteropServices;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;

namespace Elvozo.DirectX
{
    /// <summary>
    /// Class containing common utility methods
    /// </summary>
    public static class CommonUtils
    {
        /// <summary>
        /// CompareMatricesFast method compares two Matrices faster that SharpDX's M1 == M2 (about 6 times faster; about 4 times if m31 and m23 are not compared).
        /// <para>
        /// m13 and m23 are compared because scene rendering needs correct culling, but slightly wrong m23 would destroy the culling.
        /// </para>
        /// </summary>
        /// <param name="m1">Matrix 1</param>
        /// <param name="m2">Matrix 2</param>
        /// <returns>true if matrices are the same</returns>
        public static bool CompareMatricesFast(ref Matrix m1, ref Matrix m2)
        {
            // M14, M24 and M34 are never compared, so matrices that differ only there are reported
            // as equal. Translation and scale are checked first, as they are the most likely to
            // differ.
            return (m1.M41 == m2.M41 && m1.M42 == m2.M42 && m1.M43 == m2.M43) &&
                    (m1.M11 == m2.M11 && m1.M22 == m2.M22 && m1.M33 == m2.M33) &&
                    (m1.M12 == m2.M12 && m1.M13 == m2.M13 && m1.M21 == m2.M21 && m1.M23 == m2.M23 && m1.M31 == m2.M31 && m1.M32 == m2.M32 &&
                     m1.M44 == m2.M44);
        }


        /// <summary>
        /// Method that reads the width and height of the ShaderResourceView's texture
        /// </summary>
        /// <param name="sourceShaderResourceView">ShaderResourceView</param>
        /// <returns>Vector2 with Width and Height</returns>
        public static Vector2 GetTextureSize(ShaderResourceView sourceShaderResourceView)
        {
            // Returns zero for null views, for non-2D dimensions such as cube maps, and when
            // reading the description fails.
            var returnSize = Vector2.Zero;

            if (sourceShaderResourceView == null)
                return returnSize;

            var shaderResourceViewDimension = sourceShaderResourceView.Description.Dimension;
            if (shaderResourceViewDimension == ShaderResourceViewDimension.Texture2D || shaderResourceViewDimension == ShaderResourceViewDimension.Texture2DArray)
            {
                // cube maps has Dimensions = ShaderResourceViewDimension.TextureCube
                Texture2D shaderTexture2D = null;
                Resource textureResource = null;
                try
                {
                    // Reading Resource gives a new managed wrapper that ObjectTracker registers;
                    // the finally block untracks it.
                    textureResource = sourceShaderResourceView.Resource; // This generates an ObjectTracker message - text (Track (Resource) Pointer:39571720  [DXGI.DXGIResource] Not Disposed: 1)

                    // The wrapper is built on the same native pointer, so disposing it releases
                    // the reference taken when Resource was read.
                    shaderTexture2D = new Texture2D(textureResource.NativePointer); // In fromPointer method ObjectTracker's Track and UnTrack are not called

                    var texture2DDescription = shaderTexture2D.Description;
                    returnSize = new Vector2(texture2DDescription.Width, texture2DDescription.Height);
                }
                catch
                {}
                finally
                {
                    // Free Texture2D
                    if (textureResource != null && SharpDX.Configuration.EnableObjectTracking)
                        SharpDX.Diagnostics.ObjectTracker.UnTrack(textureResource); // This generates an ObjectTracker message - text (UnTrack(Resource) Pointer:39571720  [DXGI.DXGIResource] Not Disposed: 1)

                    shaderTexture2D?.Dispose();
                }
            }

            return returnSize;
        }


        /// <summary>
        /// Array types are tested in order with as-casts, which are cheap for the matching type. An
        /// index out of range throws IndexOutOfRangeException.
        /// </summary>
        public static Vector3 GetPositionFromVertexBuffer<T>(T[] vertexBuffer, int index)
            where T : struct
        {
            var pntArray = (object)vertexBuffer as PositionNormalTexture[];
            if (pntArray != null)
                return pntArray[index].Position;

            var v3Array = (object)vertexBuffer as Vector3[];
            if (v3Array != null)
                return v3Array[index];

            var pncArray = (object)vertexBuffer as PositionNormalColor[];
            if (pncArray != null)
                return pncArray[index].Position;

            var pnArray = (object)vertexBuffer as PositionNormal[];
            if (pnArray != null)
                return pnArray[index].Position;


            var ptArray = (object)vertexBuffer as PositionTexture[];
            if (ptArray != null)
                return ptArray[index].Position;


            var ptcArray = (object)vertexBuffer as PositionTextureColor[];
            if (ptcArray != null)
                return ptcArray[index].Position;


            // Any other element type throws, even if it has a Position field.
            throw new InvalidOperationException("Cannot read Position because the vertex buffer type is not supported: " + typeof(T).Name);
        }


        /// <summary>
        /// Reads 3 position vectors from the vertex buffer (can be any array od position vertices - Vector3, PositionNormalTexture, PositionNormalColor, PositionNormal, PositionTexture, PositionTextureColor)
        /// </summary>
        /// <typeparam name="T">any struct that has Vector3 Position field</typeparam>
        /// <param name="vertexBuffer">vertex buffer</param>
        /// <param name="index1">index of the first position</param>
        /// <param name="index2">index of the second position</param>
        /// <param name="index3">index of the third position</param>
        /// <param name="p1">[OUT] returns position 1</param>
        /// <param name="p2">[OUT] returns position 2</param>
        /// <param name="p3">[OUT] returns position 3</param>
        public static void GetPositionsFromVertexBuffer<T>(T[] vertexBuffer, int index1, int index2, int index3, out Vector3 p1, out Vector3 p2, out Vector3 p3)
            where T : struct
        {
            // All three indexes are read from the same array type; a bad index throws before the
            // outputs are set.
            var pntArray = (object)vertexBuffer as PositionNormalTexture[];
            if (pntArray != null)
            {
                p1 = pntArray[index1].Position;
                p2 = pntArray[index2].Position;
                p3 = pntArray[index3].Position;
                return;
            }


            var v3Array = (object)vertexBuffer as Vector3[];
            if (v3Array != null)
            {
                p1 = v3Array[index1];
                p2 = v3Array[index2];
                p3 = v3Array[index3];
                return;
            }


            var pncArray = (object)vertexBuffer as PositionNormalColor[];
            if(pncArray != null)
            {
                p1 = pncArray[index1].Position;
                p2 = pncArray[index2].Position;
                p3 = pncArray[index3].Position;
                return;
            }


            var pnArray = (object)vertexBuffer as PositionNormal[];
            if (pnArray != null)
            {
                p1 = pnArray[index1].Position;
                p2 = pnArray[index2].Position;
                p3 = pnArray[index3].Position;
                return;
            }


            var ptArray = (object)vertexBuffer as PositionTexture[];
            if (ptArray != null)
            {
                p1 = ptArray[index1].Position;
                p2 = ptArray[index2].Position;
                p3 = ptArray[index3].Position;
                return;
            }

            var ptcArray = (object)vertexBuffer as PositionTextureColor[];
            if (ptcArray != null)
            {
                p1 = ptcArray[index1].Position;
                p2 = ptcArray[index2].Position;
                p3 = ptcArray[index3].Position;
                return;
            }


            throw new InvalidOperationException("Cannot read Position because the vertex buffer type is not supported: " + typeof(T).Name);
        }


        /// <summary>
        /// Copies a class or a struct with explicit layout (arrays are marshaled by value) into the bytes array
        /// and then into the constant buffer. When bytes is null, an array as big as the constant buffer is created (and kept by the caller).
        /// </summary>
        internal static void UpdateConstantBuffer(DeviceContext deviceContext, object data, ref byte[] bytes, SharpDX.Direct3D11.Buffer constantBuffer)
        {
            if (bytes == null)
                bytes = new byte[constantBuffer.Description.SizeInBytes];

            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                Marshal.StructureToPtr(data, handle.AddrOfPinnedObject(), false);
            }
            finally
            {
                handle.Free();
            }

            deviceContext.UpdateSubresource(bytes, constantBuffer);
        }
    }
}
