using System;
using System.Collections.Generic;
using System.Linq;
using SharpDX;

namespace Elvozo.DirectX
{
    /// <summary>
    /// Ray/triangle hit testing over indexed triangle lists, with one overload per vertex layout;
    /// all four overloads share the same algorithm and must be kept in step.
    /// </summary>
    public static class HitTester
    {
        // returns null if there is no hit
        // returns hit result with hit position if there is a hit
        public static DXRayHitTestResult HitTest(Ray      localRay,
                                                 PositionNormalTexture[] vertexBufferArray,
                                                 int[] indexBufferArray,
                                                 bool hitOnlyFrontFacingTriangles,
                                                 int   startTriangleIndex,
                                                 bool getOnlyNextHitTest
                                                )
        {
            if (vertexBufferArray == null || indexBufferArray == null)
                return null;
            
            // The start is given as a triangle index and converted here to an index-buffer offset,
            // so triangle 5 starts at index 15; the returned TriangleIndex is converted back with
            // i / 3.
            startTriangleIndex *= 3;
           
            int indexBufferLength = indexBufferArray.Length;
            // Trailing indices that do not form a whole triangle are ignored, for example a length
            // of 10 is treated as 9, so that i + 2 is always inside the array.
            indexBufferLength = indexBufferLength - (indexBufferLength % 3); // support only full Triangles List

            if (startTriangleIndex >= indexBufferLength)
                return null;

            
            // A NaN, infinite or degenerate ray would produce NaN barycentrics that slip past
            // every comparison, so it is rejected before the loop; only this overload checks this.
            if (!IsValidRay(ref localRay))
                return null;

            
            // Starts at float.MaxValue so that the first accepted t always becomes the current
            // nearest hit.
            float minHitDistance = float.MaxValue;

            int retTriangleIndex = -1;
            bool retIsBackFacing = false;

            float rayDirectionX = localRay.Direction.X;
            float rayDirectionY = localRay.Direction.Y;
            float rayDirectionZ = localRay.Direction.Z;

            // Only the upper bound of each index is checked below, so indices must not be
            // negative.
            int vertexBufferLength = vertexBufferArray.Length;

            for (int i = startTriangleIndex; i < indexBufferLength; i += 3)
            {
                int v0Index = indexBufferArray[i + 0];
                int v1Index = indexBufferArray[i + 1];
                int v2Index = indexBufferArray[i + 2];

                // Make sure that all vertices are in the vertexBufferArray
                if (v0Index >= vertexBufferLength || v1Index >= vertexBufferLength || v2Index >= vertexBufferLength)
                    continue;

                float v0PositionX = vertexBufferArray[v0Index].Position.X;
                float v0PositionY = vertexBufferArray[v0Index].Position.Y;
                float v0PositionZ = vertexBufferArray[v0Index].Position.Z;

                float v1PositionX = vertexBufferArray[v1Index].Position.X;
                float v1PositionY = vertexBufferArray[v1Index].Position.Y;
                float v1PositionZ = vertexBufferArray[v1Index].Position.Z;

                float v2PositionX = vertexBufferArray[v2Index].Position.X;
                float v2PositionY = vertexBufferArray[v2Index].Position.Y;
                float v2PositionZ = vertexBufferArray[v2Index].Position.Z;

                // Calculate the two edge vectors that belong to v0.
                float v0v1x = v1PositionX - v0PositionX;
                float v0v1y = v1PositionY - v0PositionY;
                float v0v1z = v1PositionZ - v0PositionZ;

                float v0v2x = v2PositionX - v0PositionX;
                float v0v2y = v2PositionY - v0PositionY;
                float v0v2z = v2PositionZ - v0PositionZ;
                
                // cross product
                float rayDirection_cross_v0v2_0 = rayDirectionY * v0v2z - rayDirectionZ * v0v2y;
                float rayDirection_cross_v0v2_1 = rayDirectionZ * v0v2x - rayDirectionX * v0v2z;
                float rayDirection_cross_v0v2_2 = rayDirectionX * v0v2y - rayDirectionY * v0v2x;

                // This is the determinant of the system [-dir, e1, e2]; its sign tells which side
                // of the triangle the ray enters, and both signs are kept so that back faces can
                // still be reported.
                float dot = v0v1x * rayDirection_cross_v0v2_0 + v0v1y * rayDirection_cross_v0v2_1 + v0v1z * rayDirection_cross_v0v2_2;
                                
                // If the desired determinant is near zero then don't continue (no "hit").
                if ((dot < 1e-6f) && (dot > -1e-6f))
                    continue;


                // inv determinant
                float idet = 1.0f / dot;

                // ray - v0 vector
                float rayv0x = localRay.Position.X - v0PositionX;
                float rayv0y = localRay.Position.Y - v0PositionY;
                float rayv0z = localRay.Position.Z - v0PositionZ;


                // Barycentric weight of v1; the hit point is (1 - alpha - beta) * v0 + alpha * v1
                // + beta * v2.
                float alpha = (rayv0x * rayDirection_cross_v0v2_0 + rayv0y * rayDirection_cross_v0v2_1 + rayv0z * rayDirection_cross_v0v2_2) * idet;

                // Testing alpha before computing the second cross product skips the remaining work
                // for most misses.
                if (alpha < 0.0f || alpha > 1.0f)
                    continue;
                

                // cross product
                float rayv0_cross_v0v1_0 = rayv0y * v0v1z - rayv0z * v0v1y;
                float rayv0_cross_v0v1_1 = rayv0z * v0v1x - rayv0x * v0v1z;
                float rayv0_cross_v0v1_2 = rayv0x * v0v1y - rayv0y * v0v1x;


                // Barycentric weight of v2.
                float beta = (rayDirectionX * rayv0_cross_v0v1_0 + rayDirectionY * rayv0_cross_v0v1_1 + rayDirectionZ * rayv0_cross_v0v1_2) * idet;

                // Continue if alpha and beta together are larger than 1 (1 = area of the whole triangle)
                if (beta < 0.0f || alpha + beta > 1.0f)
                    continue;


                // Calculate the intersection distance if there is a hit.
                float t = (v0v2x * rayv0_cross_v0v1_0 + v0v2y * rayv0_cross_v0v1_1 + v0v2z * rayv0_cross_v0v1_2) * idet;

                // don't report hit if it is behind ray origin or if the hit is further back
                if (!(t > 0.0f && (t < minHitDistance || getOnlyNextHitTest)))
                    continue;


                // calculate the normal of the triangle
                float v1v0x = v0PositionX - v1PositionX;
                float v1v0y = v0PositionY - v1PositionY;
                float v1v0z = v0PositionZ - v1PositionZ;

                float v2v0x = v0PositionX - v2PositionX;
                float v2v0y = v0PositionY - v2PositionY;
                float v2v0z = v0PositionZ - v2PositionZ;

                float normalX = v1v0y * v2v0z - v1v0z * v2v0y;
                float normalY = v1v0z * v2v0x - v1v0x * v2v0z;
                float normalZ = v1v0x * v2v0y - v1v0y * v2v0x;

                // The normal is (v0 - v1) x (v0 - v2), which equals e1 x e2. A positive dot
                // product with the direction means the ray travels along the normal and so hits
                // the back side.
                bool isBackFacing = normalX * rayDirectionX + normalY * rayDirectionY + normalZ * rayDirectionZ > 0.0f;

                // Continue if the hit triangle is not front facing
                if (hitOnlyFrontFacingTriangles && isBackFacing)
                    continue;

                // We have a Hit!
                minHitDistance = t;

                // Facing and index are stored together with minHitDistance, so the reported result
                // always describes the same triangle.
                retIsBackFacing = isBackFacing;
                retTriangleIndex = i / 3;

                
                // A caller that continues the search passes the triangle after this one as
                // startTriangleIndex; each call therefore returns the next hit in index order, not
                // in distance order.
                if(getOnlyNextHitTest) // getOnlyNextHitTest is used for second and further calls of ray hit testing
                    break;
            }



            if (retTriangleIndex !=  -1)
                return new DXRayHitTestResult(localRay.Position + (localRay.Direction * minHitDistance), minHitDistance)
                        { 
                            TriangleIndex    = retTriangleIndex, 
                            IsBackFacing     = retIsBackFacing
                        };

            return null;
        }

        /// <summary>
        /// Returns true if triangle with points p1, p2, p3 has same orientation as the ray direction
        /// </summary>
        public static bool HasTriangleSameOrientation(Vector3 p1, Vector3 p2, Vector3 p3, Vector3 rayDirection)
        {
            Vector3 v1 = p1 - p2;
            Vector3 v2 = p1 - p3;

            Vector3 n = Vector3.Cross(v1, v2);

            float isFrontFacing = Vector3.Dot(n, rayDirection);

            return isFrontFacing > 0;
        }





        //
        // PositionNormal VERSION
        //


        // returns null if there is no hit
        // returns hit result with hit position if there is a hit
        public static DXRayHitTestResult HitTest(Ray localRay,
                                                 PositionNormal[] vertexBufferArray,
                                                 int[] indexBufferArray,
                                                 bool hitOnlyFrontFacingTriangles,
                                                 int startTriangleIndex,
                                                 bool getOnlyNextHitTest
                                                )
        {
            if (vertexBufferArray == null || indexBufferArray == null)
                return null;

            int indexBufferLength = indexBufferArray.Length;
            indexBufferLength = indexBufferLength - (indexBufferLength % 3); // support only full Triangles List


            // Conversion from a triangle index to an index-buffer offset, done after trimming to
            // whole triangles; the order does not matter since both values are only compared.
            startTriangleIndex *= 3;

            if (startTriangleIndex >= indexBufferLength)
                return null;

            
            // Unlike the PositionNormalTexture overload, this overload does not call IsValidRay,
            // so a NaN ray simply produces no hit.
            float minHitDistance = float.MaxValue;

            int retTriangleIndex = -1;
            bool retIsBackFacing = false; // IsBackfacing is set to true if we hit the triangle backside


            float rayDirectionX = localRay.Direction.X;
            float rayDirectionY = localRay.Direction.Y;
            float rayDirectionZ = localRay.Direction.Z;

            int vertexBufferLength = vertexBufferArray.Length;

            for (int i = startTriangleIndex; i < indexBufferLength; i += 3)
            {
                int v0Index = indexBufferArray[i + 0];
                int v1Index = indexBufferArray[i + 1];
                int v2Index = indexBufferArray[i + 2];

                // Make sure that all vertices are in the vertexBufferArray
                if (v0Index >= vertexBufferLength || v1Index >= vertexBufferLength || v2Index >= vertexBufferLength)
                    continue;


                float v0PositionX = vertexBufferArray[v0Index].Position.X;
                float v0PositionY = vertexBufferArray[v0Index].Position.Y;
                float v0PositionZ = vertexBufferArray[v0Index].Position.Z;

                float v1PositionX = vertexBufferArray[v1Index].Position.X;
                float v1PositionY = vertexBufferArray[v1Index].Position.Y;
                float v1PositionZ = vertexBufferArray[v1Index].Position.Z;

                float v2PositionX = vertexBufferArray[v2Index].Position.X;
                float v2PositionY = vertexBufferArray[v2Index].Position.Y;
                float v2PositionZ = vertexBufferArray[v2Index].Position.Z;


                // Calculate the two edge vectors that belong to v0.
                float v0v1x = v1PositionX - v0PositionX;
                float v0v1y = v1PositionY - v0PositionY;
                float v0v1z = v1PositionZ - v0PositionZ;

                float v0v2x = v2PositionX - v0PositionX;
                float v0v2y = v2PositionY - v0PositionY;
                float v0v2z = v2PositionZ - v0PositionZ;

                // cross product
                float rayDirection_cross_v0v2_0 = rayDirectionY * v0v2z - rayDirectionZ * v0v2y;
                float rayDirection_cross_v0v2_1 = rayDirectionZ * v0v2x - rayDirectionX * v0v2z;
                float rayDirection_cross_v0v2_2 = rayDirectionX * v0v2y - rayDirectionY * v0v2x;
                

                // Determinant of [-dir, e1, e2]; magnitudes below 1e-6 mean the ray is parallel to
                // the plane or the triangle is degenerate.
                float dot = v0v1x * rayDirection_cross_v0v2_0 + v0v1y * rayDirection_cross_v0v2_1 + v0v1z * rayDirection_cross_v0v2_2;


                // If the desired determinant is near zero then don't continue (no "hit").
                if ((dot < 1e-6f) && (dot > -1e-6f))
                    continue;

                
                // inv determinant
                float idet = 1.0f / dot;
                

                // ray - v0 vector
                float rayv0x = localRay.Position.X - v0PositionX;
                float rayv0y = localRay.Position.Y - v0PositionY;
                float rayv0z = localRay.Position.Z - v0PositionZ;

                // The alpha parameterized coordinate from the ray origin
                // The parameterized equation for alpha + beta <= 1 is (1 - alpha - beta) * v0 + alpha * v1 + beta * v2
                // Expand to: localRay.Position + sample_distance * localRay.Direction = (1 - alpha - beta) * v0 + alpha * v1 + beta * v2
                float alpha = (rayv0x * rayDirection_cross_v0v2_0 + rayv0y * rayDirection_cross_v0v2_1 + rayv0z * rayDirection_cross_v0v2_2) * idet;

                if (alpha < 0.0f || alpha > 1.0f) // if alpha is outside 0..1 then there is no need to continue (No Hit).
                    continue;


                // cross product
                float rayv0_cross_v0v1_0 = rayv0y * v0v1z - rayv0z * v0v1y;
                float rayv0_cross_v0v1_1 = rayv0z * v0v1x - rayv0x * v0v1z;
                float rayv0_cross_v0v1_2 = rayv0x * v0v1y - rayv0y * v0v1x;

                
                float beta = (rayDirectionX * rayv0_cross_v0v1_0 + rayDirectionY * rayv0_cross_v0v1_1 + rayDirectionZ * rayv0_cross_v0v1_2) * idet;
                
                if (beta < 0.0f || alpha + beta > 1.0f) // Continue if beta is less than zero or if alpha and beta together are larger than 1 (1 = area of the whole triangle)
                    continue;


                // Calculate the intersection distance if there is a hit.
                float t = (v0v2x * rayv0_cross_v0v1_0 + v0v2y * rayv0_cross_v0v1_1 + v0v2z * rayv0_cross_v0v1_2) * idet;
                
                // don't report hit if it is behind ray origin or if the hit is further back
                if (!(t > 0.0f && (t < minHitDistance || getOnlyNextHitTest)))
                    continue;


                // If there was a hit then calculate the normal of the triangle
                float v1v0x = v0PositionX - v1PositionX;
                float v1v0y = v0PositionY - v1PositionY;
                float v1v0z = v0PositionZ - v1PositionZ;

                float v2v0x = v0PositionX - v2PositionX;
                float v2v0y = v0PositionY - v2PositionY;
                float v2v0z = v0PositionZ - v2PositionZ;

                float normalX = v1v0y * v2v0z - v1v0z * v2v0y;
                float normalY = v1v0z * v2v0x - v1v0x * v2v0z;
                float normalZ = v1v0x * v2v0y - v1v0y * v2v0x;

                // A positive dot product means the triangle is seen from its back side, using the
                // same winding convention as the other overloads.
                bool isBackFacing = normalX * rayDirectionX + normalY * rayDirectionY + normalZ * rayDirectionZ > 0.0f;

                // Continue if the hit triangle is not front facing
                if (hitOnlyFrontFacingTriangles && isBackFacing)
                    continue;

                // We have a Hit!
                minHitDistance = t;

                retIsBackFacing = isBackFacing;
                retTriangleIndex = i / 3;

                
                // The break keeps a continued search moving forward through the triangles in index
                // order.
                if(getOnlyNextHitTest) // getOnlyNextHitTest is used for second and further calls of ray hit testing
                    break;
            }
            
            if (retTriangleIndex != -1)
                return new DXRayHitTestResult(localRay.Position + (localRay.Direction * minHitDistance), minHitDistance)
                        { 
                            TriangleIndex    = retTriangleIndex, 
                            IsBackFacing     = retIsBackFacing
                        };

            return null;
        }








        //
        // Position Texture VERSION
        //


        // returns null if there is no hit
        // returns hit result with hit position if there is a hit
        public static DXRayHitTestResult HitTest(Ray localRay,
                                                 PositionTexture[] vertexBufferArray,
                                                 int[] indexBufferArray,
                                                 bool hitOnlyFrontFacingTriangles,
                                                 int startTriangleIndex,
                                                 bool getOnlyNextHitTest
                                                )
        {
            if (vertexBufferArray == null || indexBufferArray == null)
                return null;

            int indexBufferLength = indexBufferArray.Length;
            indexBufferLength = indexBufferLength - (indexBufferLength % 3); // support only full Triangles List


            startTriangleIndex *= 3;

            if (startTriangleIndex >= indexBufferLength)
                return null;

            
            // The overload for PositionTexture vertices likewise skips IsValidRay.
            float minHitDistance = float.MaxValue;

            int retTriangleIndex = -1;
            bool retIsBackFacing = false; // IsBackfacing is set to true if we hit the triangle backside


            float rayDirectionX = localRay.Direction.X;
            float rayDirectionY = localRay.Direction.Y;
            float rayDirectionZ = localRay.Direction.Z;

            int vertexBufferLength = vertexBufferArray.Length;

            for (int i = startTriangleIndex; i < indexBufferLength; i += 3)
            {
                int v0Index = indexBufferArray[i + 0];
                int v1Index = indexBufferArray[i + 1];
                int v2Index = indexBufferArray[i + 2];

                // Make sure that all vertices are in the vertexBufferArray
                if (v0Index >= vertexBufferLength || v1Index >= vertexBufferLength || v2Index >= vertexBufferLength)
                    continue;


                float v0PositionX = vertexBufferArray[v0Index].Position.X;
                float v0PositionY = vertexBufferArray[v0Index].Position.Y;
                float v0PositionZ = vertexBufferArray[v0Index].Position.Z;

                float v1PositionX = vertexBufferArray[v1Index].Position.X;
                float v1PositionY = vertexBufferArray[v1Index].Position.Y;
                float v1PositionZ = vertexBufferArray[v1Index].Position.Z;

                float v2PositionX = vertexBufferArray[v2Index].Position.X;
                float v2PositionY = vertexBufferArray[v2Index].Position.Y;
                float v2PositionZ = vertexBufferArray[v2Index].Position.Z;


                // Calculate the two edge vectors that belong to v0.
                float v0v1x = v1PositionX - v0PositionX;
                float v0v1y = v1PositionY - v0PositionY;
                float v0v1z = v1PositionZ - v0PositionZ;

                float v0v2x = v2PositionX - v0PositionX;
                float v0v2y = v2PositionY - v0PositionY;
                float v0v2z = v2PositionZ - v0PositionZ;

                // cross product
                float rayDirection_cross_v0v2_0 = rayDirectionY * v0v2z - rayDirectionZ * v0v2y;
                float rayDirection_cross_v0v2_1 = rayDirectionZ * v0v2x - rayDirectionX * v0v2z;
                float rayDirection_cross_v0v2_2 = rayDirectionX * v0v2y - rayDirectionY * v0v2x;
                

                float dot = v0v1x * rayDirection_cross_v0v2_0 + v0v1y * rayDirection_cross_v0v2_1 + v0v1z * rayDirection_cross_v0v2_2;


                // If the desired determinant is near zero then don't continue (no "hit").
                if ((dot < 1e-6f) && (dot > -1e-6f))
                    continue;

                
                // inv determinant
                float idet = 1.0f / dot;
                

                // ray - v0 vector
                float rayv0x = localRay.Position.X - v0PositionX;
                float rayv0y = localRay.Position.Y - v0PositionY;
                float rayv0z = localRay.Position.Z - v0PositionZ;

                // The alpha parameterized coordinate from the ray origin
                // The parameterized equation for alpha + beta <= 1 is (1 - alpha - beta) * v0 + alpha * v1 + beta * v2
                // Expand to: localRay.Position + sample_distance * localRay.Direction = (1 - alpha - beta) * v0 + alpha * v1 + beta * v2
                float alpha = (rayv0x * rayDirection_cross_v0v2_0 + rayv0y * rayDirection_cross_v0v2_1 + rayv0z * rayDirection_cross_v0v2_2) * idet;

                if (alpha < 0.0f || alpha > 1.0f) // if alpha is outside 0..1 then there is no need to continue (No Hit).
                    continue;


                // cross product
                float rayv0_cross_v0v1_0 = rayv0y * v0v1z - rayv0z * v0v1y;
                float rayv0_cross_v0v1_1 = rayv0z * v0v1x - rayv0x * v0v1z;
                float rayv0_cross_v0v1_2 = rayv0x * v0v1y - rayv0y * v0v1x;

                
                float beta = (rayDirectionX * rayv0_cross_v0v1_0 + rayDirectionY * rayv0_cross_v0v1_1 + rayDirectionZ * rayv0_cross_v0v1_2) * idet;
                
                if (beta < 0.0f || alpha + beta > 1.0f) // Continue if beta is less than zero or if alpha and beta together are larger than 1 (1 = area of the whole triangle)
                    continue;


                // Calculate the intersection distance if there is a hit.
                float t = (v0v2x * rayv0_cross_v0v1_0 + v0v2y * rayv0_cross_v0v1_1 + v0v2z * rayv0_cross_v0v1_2) * idet;

                // don't report hit if it is behind ray origin or if the hit is further back
                if (!(t > 0.0f && (t < minHitDistance || getOnlyNextHitTest)))
                    continue;


                // If there was a hit then calculate the normal of the triangle
                float v1v0x = v0PositionX - v1PositionX;
                float v1v0y = v0PositionY - v1PositionY;
                float v1v0z = v0PositionZ - v1PositionZ;

                float v2v0x = v0PositionX - v2PositionX;
                float v2v0y = v0PositionY - v2PositionY;
                float v2v0z = v0PositionZ - v2PositionZ;

                float normalX = v1v0y * v2v0z - v1v0z * v2v0y;
                float normalY = v1v0z * v2v0x - v1v0x * v2v0z;
                float normalZ = v1v0x * v2v0y - v1v0y * v2v0x;

                bool isBackFacing = normalX * rayDirectionX + normalY * rayDirectionY + normalZ * rayDirectionZ > 0.0f;

                // Continue if the hit triangle is not front facing
                if (hitOnlyFrontFacingTriangles && isBackFacing)
                    continue;

                // We have a Hit!
                minHitDistance = t;

                retIsBackFacing = isBackFacing;
                retTriangleIndex = i / 3;

                
                if(getOnlyNextHitTest) // getOnlyNextHitTest is used for second and further calls of ray hit testing
                    break;
            }
            
            if (retTriangleIndex != -1)
                return new DXRayHitTestResult(localRay.Position + (localRay.Direction * minHitDistance), minHitDistance)
                        { 
                            TriangleIndex    = retTriangleIndex, 
                            IsBackFacing     = retIsBackFacing
                        };

            return null;
        }






        //
        // Vector3[] VERSION
        //

        
        // returns null if there is no hit
        // returns hit result with hit position if there is a hit
        public static DXRayHitTestResult HitTest(Ray localRay,
                                                 Vector3[] positionsArray,
                                                 int[] indexBufferArray,
                                                 bool hitOnlyFrontFacingTriangles,
                                                 int startTriangleIndex,
                                                 bool getOnlyNextHitTest
                                                )
        {
            if (positionsArray == null || indexBufferArray == null)
                return null;

            int indexBufferLength = indexBufferArray.Length;
            indexBufferLength = indexBufferLength - (indexBufferLength % 3); // support only full Triangles List


            startTriangleIndex *= 3;

            if (startTriangleIndex >= indexBufferLength)
                return null;

            
            // The overload for bare positions uses the same algorithm as the vertex-struct
            // overloads.
            float minHitDistance = float.MaxValue;

            int retTriangleIndex = -1;
            bool retIsBackFacing = false; // IsBackfacing is set to true if we hit the triangle backside


            float rayDirectionX = localRay.Direction.X;
            float rayDirectionY = localRay.Direction.Y;
            float rayDirectionZ = localRay.Direction.Z;

            int vertexBufferLength = positionsArray.Length;

            for (int i = startTriangleIndex; i < indexBufferLength; i += 3)
            {
                int v0Index = indexBufferArray[i + 0];
                int v1Index = indexBufferArray[i + 1];
                int v2Index = indexBufferArray[i + 2];

                // Make sure that all vertices are in the positionsArray
                if (v0Index >= vertexBufferLength || v1Index >= vertexBufferLength || v2Index >= vertexBufferLength)
                    continue;


                float v0PositionX = positionsArray[v0Index].X;
                float v0PositionY = positionsArray[v0Index].Y;
                float v0PositionZ = positionsArray[v0Index].Z;

                float v1PositionX = positionsArray[v1Index].X;
                float v1PositionY = positionsArray[v1Index].Y;
                float v1PositionZ = positionsArray[v1Index].Z;

                float v2PositionX = positionsArray[v2Index].X;
                float v2PositionY = positionsArray[v2Index].Y;
                float v2PositionZ = positionsArray[v2Index].Z;


                // Calculate the two edge vectors that belong to v0.
                float v0v1x = v1PositionX - v0PositionX;
                float v0v1y = v1PositionY - v0PositionY;
                float v0v1z = v1PositionZ - v0PositionZ;

                float v0v2x = v2PositionX - v0PositionX;
                float v0v2y = v2PositionY - v0PositionY;
                float v0v2z = v2PositionZ - v0PositionZ;

                // cross product
                float rayDirection_cross_v0v2_0 = rayDirectionY * v0v2z - rayDirectionZ * v0v2y;
                float rayDirection_cross_v0v2_1 = rayDirectionZ * v0v2x - rayDirectionX * v0v2z;
                float rayDirection_cross_v0v2_2 = rayDirectionX * v0v2y - rayDirectionY * v0v2x;
                

                float dot = v0v1x * rayDirection_cross_v0v2_0 + v0v1y * rayDirection_cross_v0v2_1 + v0v1z * rayDirection_cross_v0v2_2;


                // If the desired determinant is near zero then don't continue (no "hit").
                if ((dot < 1e-6f) && (dot > -1e-6f))
                    continue;

                
                // inv determinant
                float idet = 1.0f / dot;
                

                // ray - v0 vector
                float rayv0x = localRay.Position.X - v0PositionX;
                float rayv0y = localRay.Position.Y - v0PositionY;
                float rayv0z = localRay.Position.Z - v0PositionZ;

                // The alpha parameterized coordinate from the ray origin
                // The parameterized equation for alpha + beta <= 1 is (1 - alpha - beta) * v0 + alpha * v1 + beta * v2
                // Expand to: localRay.Position + sample_distance * localRay.Direction = (1 - alpha - beta) * v0 + alpha * v1 + beta * v2
                float alpha = (rayv0x * rayDirection_cross_v0v2_0 + rayv0y * rayDirection_cross_v0v2_1 + rayv0z * rayDirection_cross_v0v2_2) * idet;

                if (alpha < 0.0f || alpha > 1.0f) // if alpha is outside 0..1 then there is no need to continue (No Hit).
                    continue;


                // cross product
                float rayv0_cross_v0v1_0 = rayv0y * v0v1z - rayv0z * v0v1y;
                float rayv0_cross_v0v1_1 = rayv0z * v0v1x - rayv0x * v0v1z;
                float rayv0_cross_v0v1_2 = rayv0x * v0v1y - rayv0y * v0v1x;

                
                float beta = (rayDirectionX * rayv0_cross_v0v1_0 + rayDirectionY * rayv0_cross_v0v1_1 + rayDirectionZ * rayv0_cross_v0v1_2) * idet;
                
                if (beta < 0.0f || alpha + beta > 1.0f) // Continue if beta is less than zero or if alpha and beta together are larger than 1 (1 = area of the whole triangle)
                    continue;


                // Calculate the intersection distance if there is a hit.
                float t = (v0v2x * rayv0_cross_v0v1_0 + v0v2y * rayv0_cross_v0v1_1 + v0v2z * rayv0_cross_v0v1_2) * idet;

                // don't report hit if it is behind ray origin or if the hit is further back
                if (!(t > 0.0f && (t < minHitDistance || getOnlyNextHitTest)))
                    continue;


                // If there was a hit then calculate the normal of the triangle
                float v1v0x = v0PositionX - v1PositionX;
                float v1v0y = v0PositionY - v1PositionY;
                float v1v0z = v0PositionZ - v1PositionZ;

                float v2v0x = v0PositionX - v2PositionX;
                float v2v0y = v0PositionY - v2PositionY;
                float v2v0z = v0PositionZ - v2PositionZ;

                float normalX = v1v0y * v2v0z - v1v0z * v2v0y;
                float normalY = v1v0z * v2v0x - v1v0x * v2v0z;
                float normalZ = v1v0x * v2v0y - v1v0y * v2v0x;

                bool isBackFacing = normalX * rayDirectionX + normalY * rayDirectionY + normalZ * rayDirectionZ > 0.0f;

                // Continue if the hit triangle is not front facing
                if (hitOnlyFrontFacingTriangles && isBackFacing)
                    continue;

                // We have a Hit!
                minHitDistance = t;

                retIsBackFacing = isBackFacing;
                retTriangleIndex = i / 3;

                
                if(getOnlyNextHitTest) // getOnlyNextHitTest is used for second and further calls of ray hit testing
                    break;
            }
            
            if (retTriangleIndex != -1)
                return new DXRayHitTestResult(localRay.Position + (localRay.Direction * minHitDistance), minHitDistance)
                        { 
                            TriangleIndex    = retTriangleIndex, 
                            IsBackFacing     = retIsBackFacing
                        };

            return null;
        }

        /// <summary>
        /// Rejects a NaN or infinite origin or direction. The zero check is applied to each
        /// component, so only a zero direction vector is rejected.
        /// </summary>
        internal static bool IsValidRay(ref Ray ray)
        {
            float x = ray.Position.X;
            float y = ray.Position.Y;
            float z = ray.Position.Z;
            if (float.IsNaN(x) || float.IsInfinity(x) || float.IsNaN(y) || float.IsInfinity(y) || float.IsNaN(z) || float.IsInfinity(z))
            {
                return false;
            }
            x = ray.Direction.X;
            y = ray.Direction.Y;
            z = ray.Direction.Z;
            if (float.IsNaN(x) || float.IsInfinity(x) || float.IsNaN(y) || float.IsInfinity(y) || float.IsNaN(z) || float.IsInfinity(z) || (MathUtil.IsZero(x) && MathUtil.IsZero(y) && MathUtil.IsZero(z)))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Collects every hit along the ray by calling GetNextHitResult repeatedly, each call
        /// continuing from the previous result, then sorts the hits by distance and optionally
        /// removes duplicate edge hits. Results are appended to allHitResults, so any entries
        /// already in the list take part in the sorting and de-duplication.
        /// </summary>
        public static void AddAllMeshHitResults(ref Ray localRay, DXHitTestContext hitTestContext, MeshBase mesh, List<DXRayHitTestResult> allHitResults)
        {
            var rayHitObject = mesh as IRayHitTestedObject;
            
            if (rayHitObject == null)
                return;

            // Get the first hit result
            var hitResult = rayHitObject.GetNextHitResult(ref localRay, hitTestContext, null);

            if (hitResult == null)
                return;

            allHitResults.Add(hitResult);


            var lastHitResult = hitResult;

            DXRayHitTestResult newHitResult; 

            // The loop ends when GetNextHitResult returns null, so that method must eventually
            // return null or this loop never ends.
            do
            {
                // Try to get the next hit result
                newHitResult = rayHitObject.GetNextHitResult(ref localRay, hitTestContext, lastHitResult);

                if (newHitResult != null)
                    allHitResults.Add(newHitResult);

                lastHitResult = newHitResult;

            } while (newHitResult != null);


            if (allHitResults.Count > 1)
            {
                // Sort all results by their distance to ray origin
                allHitResults.Sort((a, b) => a.DistanceToRayOrigin.CompareTo(b.DistanceToRayOrigin));

                // Note: ReportAllHitTrianglesWhenEdgeIsHit is used to disable reporting of triangles that have common edge with closest (nearest) hit triangle
                // This can be useful when we want to hit test object, but we do not want to get all edge hits that are in fact only on one surface
                if (!hitTestContext.HitTestParameters.ReportAllHitTrianglesWhenEdgeIsHit && mesh is ITriangularMesh)
                {
                    var triangularMesh = (ITriangularMesh)mesh;

                    // We do all hit tests backwards so that we can remove item without messing the for loop
                    for (int i = allHitResults.Count - 1; i >= 1; i--)
                    {
                        var prevHitTest = allHitResults[i - 1];
                        var currHitTest = allHitResults[i];

                        // Triangles that are on the side or edge of the original Triangle will have the same 
                        // DistanceToRayOrigin with very small precision errors - so we add some small epsilon (0.001f) to compare the distances)
                        if (Math.Abs(prevHitTest.DistanceToRayOrigin - currHitTest.DistanceToRayOrigin) < 0.001f &&
                            MinEdgeDistance(triangularMesh, currHitTest.TriangleIndex, ref currHitTest.HitPosition) < 1E-4 &&
                            MinEdgeDistance(triangularMesh, prevHitTest.TriangleIndex, ref currHitTest.HitPosition) < 1E-4)
                        {
                            allHitResults.RemoveAt(i);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Distance from the hit point to the nearest of the triangle's three edge lines; zero
        /// means the point is on an edge.
        /// </summary>
        internal static float MinEdgeDistance(ITriangularMesh triangularMesh, int triangleIndex, ref Vector3 hitPosition)
        {
            Vector3 p1, p2, p3;
            triangularMesh.GetTrianglePositions(triangleIndex, out p1, out p2, out p3);

            float p1p2 = PointToEdgeDistance(ref hitPosition, ref p1, ref p2);
            float p2p3 = PointToEdgeDistance(ref hitPosition, ref p2, ref p3);
            float p3p1 = PointToEdgeDistance(ref hitPosition, ref p3, ref p1);

            return Math.Min(p1p2, Math.Min(p2p3, p3p1));
        }

        internal static float PointToEdgeDistance(ref Vector3 p, ref Vector3 lp1, ref Vector3 lp2)
        {
            Vector3 v2 = lp1 - lp2;
            Vector3 v1 = p - lp2;

            Vector3 v2xv1 = Vector3.Cross(v2, v1);

            // |a x b| / |b| is the length of a perpendicular component, but here v1 is the vector
            // to the point, not the edge vector. A point equal to lp2 gives 0 / 0 = NaN, which
            // fails the < 1e-4 test.
            float distance = v2xv1.Length() / v1.Length();
            
            return distance;
        }
    }
}
