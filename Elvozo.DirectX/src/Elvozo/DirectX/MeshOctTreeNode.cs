using System.Collections.Generic;
using SharpDX;

namespace Elvozo.DirectX
{
    public class MeshOctTreeNode
    {
        public readonly MeshOctTree ParentMashOctTree;

        // The size of node in world (3D) coordinates
        public BoundingBox NodeBoundingBox;

        // A bounding box around child nodes and triangles (this is the actual used volume) - this is usually a bit smaller then NodeBoundingBox
        public BoundingBox ActualBoundingBox;

        public bool HasChildTriangles;

        public readonly int NodeLevel;

        public List<MeshOctTreeNode> ChildNodes; // Each node has maximum of 8 child nodes
        public List<int> TriangleIndexes; // null if no triangle is in this node

        public MeshOctTreeNode(MeshOctTree parentMeshOctTree, int nodeLevel, BoundingBox boundingBox)
        {
            ParentMashOctTree = parentMeshOctTree;

            NodeLevel = nodeLevel;

            NodeBoundingBox = boundingBox;
        }

        public DXRayHitTestResult HitTest(ref Ray ray, DXHitTestContext hitTestContext)
        {
            float distanceToRay;
            // ActualBoundingBox only covers triangles that were really added, so a ray that misses
            // it can skip this node and its whole subtree. Nodes that never got a triangle keep a
            // default box here.
            if (!Collision.RayIntersectsBox(ref ray, ref ActualBoundingBox, out distanceToRay))
                return null;

            DXRayHitTestResult hitResult;

            if (ParentMashOctTree.vertexBufferArray != null)
                hitResult = GetTriangleHitPreciseWithPositions(ray, hitTestContext, 0, false);
            else
                hitResult = GetTriangleHitPreciseWithVector3(ray, hitTestContext, 0, false);
            
            if (ChildNodes != null)
            {
                // Child results only replace this node's hit if they are strictly nearer. On equal
                // distance the triangle stored higher in the tree wins.
                float minDistance = hitResult != null ? hitResult.DistanceToRayOrigin : float.MaxValue;

                // Every child whose box the ray hits is visited. No child is skipped because a
                // nearer hit was already found, and children are not sorted by distance.
                for (int i = 0; i < ChildNodes.Count; i++)
                {
                    DXRayHitTestResult childHitResult = ChildNodes[i].HitTest(ref ray, hitTestContext);

                    if (childHitResult != null)
                    {
                        if (childHitResult.DistanceToRayOrigin < minDistance)
                        {
                            hitResult = childHitResult;
                            minDistance = childHitResult.DistanceToRayOrigin;
                        }
                    }
                }
            }

            return hitResult;
        }

        public void GetAllHitResults(ref Ray ray, DXHitTestContext hitTestContext, List<DXRayHitTestResult> hitResults)
        {
            if (hitResults == null)
                throw new System.ArgumentNullException("hitResults");

            float distanceToRay;
            if (!Collision.RayIntersectsBox(ref ray, ref ActualBoundingBox, out distanceToRay))
                return;

            
            int startTriangleIndexInNode = 0;
            DXRayHitTestResult lastHitResult;

            // Each pass returns the first hit at or after startTriangleIndexInNode, not the
            // nearest one. The loop keeps going until a pass finds no hit, so every triangle in
            // this node that the ray hits is collected in list order.
            do 
            {
                if (ParentMashOctTree.vertexBufferArray != null)
                    lastHitResult = GetTriangleHitPreciseWithPositions(ray, hitTestContext, startTriangleIndexInNode, true);
                else
                    lastHitResult = GetTriangleHitPreciseWithVector3(ray, hitTestContext, startTriangleIndexInNode, true);

                if (lastHitResult != null)
                {
                    // The start index is set past each hit, so the same triangle should not come
                    // back twice. This check stops the loop if a pass returns a node-local index
                    // before the current start index. It is only made after the first pass.
                    if (hitResults.Count > 0 && 
                        (lastHitResult.TriangleIndex < startTriangleIndexInNode) &&
                        startTriangleIndexInNode > 0)
                    {
                        // Last searched triangle is same as previous - break
                        break;
                    }
                    else
                    {
                        // The next search starts just after the node-local position of this hit.
                        // This must run before the index is swapped to the original triangle
                        // index, or the search would resume from the wrong place.
                        startTriangleIndexInNode = lastHitResult.TriangleIndex + 1;
                        // GetTriangleHitPrecise* leaves the node-local position in TriangleIndex
                        // when getAll is true. Here it is mapped to the mesh triangle index before
                        // the result is stored.
                        lastHitResult.TriangleIndex = TriangleIndexes[lastHitResult.TriangleIndex]; // get the original triangle index
                        hitResults.Add(lastHitResult);
                    }
                }
            } while (lastHitResult != null);

            // Check child nodes
            if (ChildNodes != null)
            {
                for (int i = 0; i < ChildNodes.Count; i++)
                {
                    ChildNodes[i].GetAllHitResults(ref ray, hitTestContext, hitResults);
                }
            }
        }
            
        /// <summary>
        /// This uses the Möller–Trumbore ray/triangle test on PositionNormalTexture vertices. With
        /// getAll false it returns the nearest hit in front of the ray origin, with TriangleIndex
        /// holding the mesh triangle index. With getAll true it returns the first hit at or after
        /// startTriangleIndex, with TriangleIndex holding the node-local list position. It returns
        /// null when there are no triangles or no hit.
        /// </summary>
        private DXRayHitTestResult GetTriangleHitPreciseWithPositions(Ray ray, DXHitTestContext hitTestContext, int startTriangleIndex, bool getAll)
        {
            var triangleIndexes = TriangleIndexes;

            if (triangleIndexes == null)
                return null;

            int triangleIndexesCount = triangleIndexes.Count;
            if (startTriangleIndex >= triangleIndexesCount)
                return null;


            /////////////////////////////////////////////


            float hitDistance = float.MaxValue;
            int hitTriangleIndex = -1;
            bool isBackFacingHit = false;
            bool onlyFrontFacingTriangles = hitTestContext.HitTestParameters.GetOnlyFrontFacingTriangles;
            DXRayHitTestResult hitResult = null;

            
            int[] indices = ParentMashOctTree.indicesArray;
            PositionNormalTexture[] vertices = ParentMashOctTree.vertexBufferArray;
            
            float rayDirectionX = ray.Direction.X;
            float rayDirectionY = ray.Direction.Y;
            float rayDirectionZ = ray.Direction.Z;

            int localVerticesCount = vertices.Length;
            for (int i = startTriangleIndex; i < triangleIndexesCount; i++)
            {
                // Each triangle takes three consecutive entries in indicesArray. For example,
                // triangle 5 reads indices 15, 16 and 17.
                int i0 = triangleIndexes[i] * 3;

                int index0 = indices[i0];
                int index1 = indices[i0 + 1];
                int index2 = indices[i0 + 2];

                // Check for out of bounds indices
                if (index0 >= localVerticesCount ||
                    index1 >= localVerticesCount ||
                    index2 >= localVerticesCount)
                {
                    // Triangles that point past the end of the vertex array are skipped instead of
                    // throwing. Negative indices are not checked.
                    continue;
                }

                float vector00 = vertices[index0].Position.X;
                float vector01 = vertices[index0].Position.Y;
                float vector02 = vertices[index0].Position.Z;

                float vector10 = vertices[index1].Position.X;
                float vector11 = vertices[index1].Position.Y;
                float vector12 = vertices[index1].Position.Z;

                float vector20 = vertices[index2].Position.X;
                float vector21 = vertices[index2].Position.Y;
                float vector22 = vertices[index2].Position.Z;


                float edge1X = vector10 - vector00;
                float edge1Y = vector11 - vector01;
                float edge1Z = vector12 - vector02;

                float edge2X = vector20 - vector00;
                float edge2Y = vector21 - vector01;
                float edge2Z = vector22 - vector02;


                // Calculate ray cross edge 2
                float rayCrossEdge2X = rayDirectionY * edge2Z - rayDirectionZ * edge2Y;
                float rayCrossEdge2Y = rayDirectionZ* edge2X - rayDirectionX * edge2Z;
                float rayCrossEdge2Z = rayDirectionX * edge2Y - rayDirectionY * edge2X;


                // Get determient (also U1)
                float determinant = edge1X * rayCrossEdge2X + edge1Y * rayCrossEdge2Y + edge1Z * rayCrossEdge2Z;

                // Triangles whose determinant lies within ±1e-6 are skipped before it is inverted,
                // so a ray nearly in the triangle plane or a degenerate, zero-area triangle never
                // divides by a near-zero value.
                if (determinant < 1e-6f && determinant > -1e-6f)
                {
                    continue; // The ray is parallel to the edge - this is no hit
                }



                float inverseDeterminant = 1.0f / determinant;

                // Calculate P-vector and a vector from edge0 to ray.origin
                float rayOriginToVectorX = ray.Position.X - vector00;
                float rayOriginToVectorY = ray.Position.Y - vector01;
                float rayOriginToVectorZ = ray.Position.Z - vector02;


                // Calculate value v
                float v = (rayOriginToVectorX * rayCrossEdge2X + rayOriginToVectorY * rayCrossEdge2Y + rayOriginToVectorZ * rayCrossEdge2Z) * inverseDeterminant;
                
                // Does it hit inside the edges?
                if (v < 0.0f || v > 1.0f)
                    continue;


                // Get first cross product
                float rayOriginToVectorCrossEdge1X = rayOriginToVectorY * edge1Z - rayOriginToVectorZ * edge1Y;
                float rayOriginToVectorCrossEdge1Y = rayOriginToVectorZ * edge1X - rayOriginToVectorX * edge1Z;
                float rayOriginToVectorCrossEdge1Z = rayOriginToVectorX * edge1Y - rayOriginToVectorY * edge1X;


                float u2 = (rayDirectionX * rayOriginToVectorCrossEdge1X + rayDirectionY * rayOriginToVectorCrossEdge1Y + rayDirectionZ * rayOriginToVectorCrossEdge1Z) * inverseDeterminant;
                // Again; does it hit inside
                if (u2 < 0.0f || v + u2 > 1.0f)
                    continue;
                    
                

                // Calculate distance
                float distance = (edge2X * rayOriginToVectorCrossEdge1X + edge2Y * rayOriginToVectorCrossEdge1Y + edge2Z * rayOriginToVectorCrossEdge1Z) * inverseDeterminant;
                

                // Update if last hit distance is lower then maxDistance
                if (distance > 0.0f && (distance < hitDistance || getAll))
                {
                    // Check for back facing
                    float normal0 = vector00 - vector10;
                    float normal1 = vector01 - vector11;
                    float normal2 = vector02 - vector12;

                    float direction0 = vector00 - vector20;
                    float direction1 = vector01 - vector21;
                    float direction2 = vector02 - vector22;

                    float normalCross0 = normal1 * direction2 - normal2 * direction1;
                    float normalCross1 = normal2 * direction0 - normal0 * direction2;
                    float normalCross2 = normal0 * direction1 - normal1 * direction0;

                    // The normal is (v0 - v1) x (v0 - v2), which equals edge1 x edge2. A positive
                    // dot product with the ray direction means the ray meets the triangle from
                    // behind. For example, the counter-clockwise triangle (0,0,0), (1,0,0),
                    // (0,1,0) has normal +Z, so a ray with direction +Z marks it as back facing.
                    bool isBackFacing = (normalCross0 * rayDirectionX + normalCross1 * rayDirectionY + normalCross2 * rayDirectionZ) > 0;

                    // When only front-facing triangles are wanted, a back-facing triangle is
                    // ignored. A farther front-facing triangle behind it can then still be
                    // returned.
                    if (!onlyFrontFacingTriangles || !isBackFacing)
                    {
                        isBackFacingHit = isBackFacing;
                        hitDistance = distance;
                        hitTriangleIndex = i;

                        if (getAll)
                            break; // we just need to know that there is a hit and not the correct hit position
                    }
                }
            }


            if (hitTriangleIndex != -1)
            {
                // The hit point is position + direction * t. It is a true world distance only if
                // the ray direction has unit length.
                hitResult = new DXRayHitTestResult(ray.Position + ray.Direction * hitDistance, null, hitDistance);
                hitResult.IsBackFacing = isBackFacingHit;
                
                if (getAll)
                    hitResult.TriangleIndex = hitTriangleIndex; // this will be changed to original index in GetAllHitResults method
                else
                    hitResult.TriangleIndex = TriangleIndexes[hitTriangleIndex]; // get the original triangle index
            }

            return hitResult;
        }

        /// <summary>
        /// This is the same test as GetTriangleHitPreciseWithPositions, but it reads vertices from
        /// positionsArray. Any change to the math or to the getAll rules must be made in both
        /// methods.
        /// </summary>
        private DXRayHitTestResult GetTriangleHitPreciseWithVector3(Ray ray, DXHitTestContext hitTestContext, int startTriangleIndex, bool getAll)
        {
            if (TriangleIndexes == null)
                return null;

            int triangleIndexesCount = TriangleIndexes.Count;
            if (startTriangleIndex >= triangleIndexesCount)
                return null;


            /////////////////////////////////////////////


            float hitDistance = float.MaxValue;
            int hitTriangleIndex = -1;
            bool isBackFacingHit = false;
            bool onlyFrontFacingTriangles = hitTestContext.HitTestParameters.GetOnlyFrontFacingTriangles;
            DXRayHitTestResult hitResult = null;

            
            int[] indices       = ParentMashOctTree.indicesArray;
            Vector3[] positions = ParentMashOctTree.positionsArray;
            
            float rayDirectionX = ray.Direction.X;
            float rayDirectionY = ray.Direction.Y;
            float rayDirectionZ = ray.Direction.Z;

            int localVerticesCount = positions.Length;
            for (int i = startTriangleIndex; i < triangleIndexesCount; i++)
            {
                int i0 = TriangleIndexes[i] * 3;

                int index0 = indices[i0];
                int index1 = indices[i0 + 1];
                int index2 = indices[i0 + 2];

                // Check for out of bounds indices
                if (index0 >= localVerticesCount ||
                    index1 >= localVerticesCount ||
                    index2 >= localVerticesCount)
                {
                    continue;
                }

                float vector00 = positions[index0].X;
                float vector01 = positions[index0].Y;
                float vector02 = positions[index0].Z;

                float vector10 = positions[index1].X;
                float vector11 = positions[index1].Y;
                float vector12 = positions[index1].Z;

                float vector20 = positions[index2].X;
                float vector21 = positions[index2].Y;
                float vector22 = positions[index2].Z;


                float edge1X = vector10 - vector00;
                float edge1Y = vector11 - vector01;
                float edge1Z = vector12 - vector02;

                float edge2X = vector20 - vector00;
                float edge2Y = vector21 - vector01;
                float edge2Z = vector22 - vector02;


                // Calculate ray cross edge 2
                float rayCrossEdge2X = rayDirectionY * edge2Z - rayDirectionZ * edge2Y;
                float rayCrossEdge2Y = rayDirectionZ * edge2X - rayDirectionX * edge2Z;
                float rayCrossEdge2Z = rayDirectionX * edge2Y - rayDirectionY * edge2X;


                // Get determient (also U1)
                float determinant = edge1X * rayCrossEdge2X + edge1Y * rayCrossEdge2Y + edge1Z * rayCrossEdge2Z;

                if (determinant < 1e-6f && determinant > -1e-6f)
                {
                    continue; // The ray is parallel to the edge - this is no hit
                }



                float inverseDeterminant = 1.0f / determinant;

                // Calculate P-vector and a vector from edge0 to ray.origin
                float rayOriginToVectorX = ray.Position.X - vector00;
                float rayOriginToVectorY = ray.Position.Y - vector01;
                float rayOriginToVectorZ = ray.Position.Z - vector02;


                // Calculate value v
                float v = (rayOriginToVectorX * rayCrossEdge2X + rayOriginToVectorY * rayCrossEdge2Y + rayOriginToVectorZ * rayCrossEdge2Z) * inverseDeterminant;
                
                // Does it hit inside the edges?
                if (v < 0.0f || v > 1.0f)
                    continue;


                // Get first cross product
                float rayOriginToVectorCrossEdge1X = rayOriginToVectorY * edge1Z - rayOriginToVectorZ * edge1Y;
                float rayOriginToVectorCrossEdge1Y = rayOriginToVectorZ * edge1X - rayOriginToVectorX * edge1Z;
                float rayOriginToVectorCrossEdge1Z = rayOriginToVectorX * edge1Y - rayOriginToVectorY * edge1X;


                float u2 = (rayDirectionX * rayOriginToVectorCrossEdge1X + rayDirectionY * rayOriginToVectorCrossEdge1Y + rayDirectionZ * rayOriginToVectorCrossEdge1Z) * inverseDeterminant;
                // Again; does it hit inside
                if (u2 < 0.0f || v + u2 > 1.0f)
                    continue;
                    
                

                // Calculate distance
                float distance = (edge2X * rayOriginToVectorCrossEdge1X + edge2Y * rayOriginToVectorCrossEdge1Y + edge2Z * rayOriginToVectorCrossEdge1Z) * inverseDeterminant;
                

                // Update if last hit distance is lower then maxDistance
                if (distance > 0.0f && (distance < hitDistance || getAll))
                {
                    // Check for back facing
                    float normal0 = vector00 - vector10;
                    float normal1 = vector01 - vector11;
                    float normal2 = vector02 - vector12;

                    float direction0 = vector00 - vector20;
                    float direction1 = vector01 - vector21;
                    float direction2 = vector02 - vector22;

                    float normalCross0 = normal1 * direction2 - normal2 * direction1;
                    float normalCross1 = normal2 * direction0 - normal0 * direction2;
                    float normalCross2 = normal0 * direction1 - normal1 * direction0;

                    bool isBackFacing = (normalCross0 * rayDirectionX + normalCross1 * rayDirectionY + normalCross2 * rayDirectionZ) > 0;

                    if (!onlyFrontFacingTriangles || !isBackFacing)
                    {
                        isBackFacingHit = isBackFacing;
                        hitDistance = distance;
                        hitTriangleIndex = i;

                        if (getAll)
                            break; // we just need to know that there is a hit and not the correct hit position
                    }
                }
            }


            if (hitTriangleIndex != -1)
            {
                hitResult = new DXRayHitTestResult(ray.Position + ray.Direction * hitDistance, null, hitDistance);
                hitResult.IsBackFacing = isBackFacingHit;

                if (getAll)
                    hitResult.TriangleIndex = hitTriangleIndex; // this will be changed to original index in GetAllHitResults method
                else
                    hitResult.TriangleIndex = TriangleIndexes[hitTriangleIndex]; // get the original triangle index
            }

            return hitResult;
        }


        public void AddTriangle(int triangleIndex, ref BoundingBox triangleBoundingBox)
        {
            float triangleMinX = triangleBoundingBox.Minimum.X;
            float triangleMinY = triangleBoundingBox.Minimum.Y;
            float triangleMinZ = triangleBoundingBox.Minimum.Z;
            
            float triangleMaxX = triangleBoundingBox.Maximum.X;
            float triangleMaxY = triangleBoundingBox.Maximum.Y;
            float triangleMaxZ = triangleBoundingBox.Maximum.Z;


            // The first triangle becomes the whole ActualBoundingBox. After that the box only
            // grows to take in each new triangle. Each node along the descent path is updated, so
            // every parent box contains its children's boxes.
            if (!HasChildTriangles)
            {
                HasChildTriangles = true;
                ActualBoundingBox = triangleBoundingBox;
            }
            else
            {
                // Update ActualBoundingBox
                float actualMinX = ActualBoundingBox.Minimum.X;
                float actualMinY = ActualBoundingBox.Minimum.Y;
                float actualMinZ = ActualBoundingBox.Minimum.Z;
                ActualBoundingBox.Minimum = new Vector3(
                    (actualMinX < triangleMinX) ? actualMinX : triangleMinX,
                    (actualMinY < triangleMinY) ? actualMinY : triangleMinY,
                    (actualMinZ < triangleMinZ) ? actualMinZ : triangleMinZ);

                float actualMaxX = ActualBoundingBox.Maximum.X;
                float actualMaxY = ActualBoundingBox.Maximum.Y;
                float actualMaxZ = ActualBoundingBox.Maximum.Z;
                ActualBoundingBox.Maximum = new Vector3(
                    (actualMaxX > triangleMaxX) ? actualMaxX : triangleMaxX,
                    (actualMaxY > triangleMaxY) ? actualMaxY : triangleMaxY,
                    (actualMaxZ > triangleMaxZ) ? actualMaxZ : triangleMaxZ);
            }

            // Recursively go to the lowest node level that is larger then triangle bounding box
            if (NodeLevel != ParentMashOctTree.MaxNodeLevel)
            {
                // Child nodes are created on first use, and all eight are created together.
                // Children that never receive a triangle keep HasChildTriangles false until
                // Optimize removes them.
                if (ChildNodes == null)
                    CreateSubTree();
                
                var childNodesCount = ChildNodes.Count;
                for (int i = 0; i < childNodesCount; i++)
                {
                    // Check if triangle is in this child node
                    if (ChildNodes[i].NodeBoundingBox.Minimum.X <= triangleMinX &&
                        triangleMaxX <= ChildNodes[i].NodeBoundingBox.Maximum.X &&
                        ChildNodes[i].NodeBoundingBox.Minimum.Y <= triangleMinY &&
                        triangleMaxY <= ChildNodes[i].NodeBoundingBox.Maximum.Y &&
                        ChildNodes[i].NodeBoundingBox.Minimum.Z <= triangleMinZ &&
                        triangleMaxZ <= ChildNodes[i].NodeBoundingBox.Maximum.Z)
                    {
                        ChildNodes[i].AddTriangle(triangleIndex, ref triangleBoundingBox);
                        return;
                    }
                }
            }
            
            // At this point we have the correct node where triangle fits
            if (TriangleIndexes == null)
                TriangleIndexes = new List<int>();
            
            TriangleIndexes.Add(triangleIndex);
        }

        /// <summary>
        /// The tree is optimized bottom-up: children are processed before this node looks at how
        /// many children it has.
        /// </summary>
        public void Optimize(bool removeEmptyChildNodes = true, bool moveSingleChildToParent = true)
        {
            if (ChildNodes == null)
                return;

            for (int i = 0; i < ChildNodes.Count; i++)
            {
                ChildNodes[i].Optimize(removeEmptyChildNodes, moveSingleChildToParent);
            }

            if (removeEmptyChildNodes)
            {
                // Remove empty child nodes (maybe nodes have been deleted since the last optimization)
                for (int i = ChildNodes.Count - 1; i >= 0; i--)
                {
                    if (!ChildNodes[i].HasChildTriangles)
                        ChildNodes.RemoveAt(i);
                }
            }

            // If we have one child node, we can move the bounding box to parent and remove the child node
            if (moveSingleChildToParent && ChildNodes.Count == 1)
            {
                // When the only child is merged in, its triangle list is taken over by reference,
                // or its indices are appended to this node's list. Its child nodes are adopted as
                // they are, so their NodeLevel values stay one deeper than their new parent.
                // ActualBoundingBox is left unchanged.
                if (TriangleIndexes == null)
                    TriangleIndexes = ChildNodes[0].TriangleIndexes;
                else if (ChildNodes[0].TriangleIndexes != null)
                    TriangleIndexes.AddRange(ChildNodes[0].TriangleIndexes);

                NodeBoundingBox = ChildNodes[0].NodeBoundingBox;
                // Adopted grandchildren can themselves be a single child. That case is not
                // collapsed again until Optimize is run once more.
                ChildNodes      = ChildNodes[0].ChildNodes;
            }
            else if (ChildNodes.Count == 0)
            {
                // A node with no children left gets null, not an empty list, because other methods
                // test ChildNodes != null.
                ChildNodes = null;
            }
        }

        private void CreateSubTree()
        {
            if (NodeLevel >= ParentMashOctTree.MaxNodeLevel)
            {
                ChildNodes = null;
                return;
            }

            ChildNodes = new List<MeshOctTreeNode>(8);

            // Each child covers half the parent on each axis. For example, a 10×10×10 parent gives
            // 5×5×5 children offset by 0 or 5 on each axis.
            Vector3 childSize = (NodeBoundingBox.Maximum - NodeBoundingBox.Minimum) / 2;

            float expandChildBoundingBoxes = ParentMashOctTree.ExpandChildBoundingBoxes;

            // Create a tree like: x-x, x-y, x-z and similar
            for (int x = 0; x <= 1; x++)
            {
                for (int y = 0; y <= 1; y++)
                {
                    for (int z = 0; z <= 1; z++)
                    {
                        // Children are created in x, y, z loop order, so list index = x*4 + y*2 +
                        // z.
                        Vector3 nodeMin = NodeBoundingBox.Minimum + new Vector3(x * childSize.X, y * childSize.Y, z * childSize.Z);
                        Vector3 nodeMax = nodeMin + childSize;

                        // Expand childBoundingBox  with box size * expandChildBoundingBoxes
                        nodeMin -= (childSize * expandChildBoundingBoxes); // Expand outside
                        nodeMax += (childSize * expandChildBoundingBoxes); // Expand outside

                        // Limit to the size of parent node
                        nodeMin = Vector3.Max(nodeMin, NodeBoundingBox.Minimum);
                        nodeMax = Vector3.Min(nodeMax, NodeBoundingBox.Maximum);

                        MeshOctTreeNode childNode = new MeshOctTreeNode(ParentMashOctTree, NodeLevel + 1, new BoundingBox(nodeMin, nodeMax));
                        ChildNodes.Add(childNode);
                    }
                }
            }
        }

        // This method collects the node count in the specified node level
        public static void CollectNodesCountInLevel(MeshOctTreeNode node, int targetNodeLevel, bool countChildNodes, ref int nodesCount)
        {
            // Check if current node level is one level before - so we can check the count of child nodes
            if (node.NodeLevel == (targetNodeLevel - 1))
            {
                if (node.ChildNodes != null)
                    nodesCount += node.ChildNodes.Count;

                return;
            }


            // If countChildNodes is false, only a node exactly at target-1 can add to the count.
            // Nodes already at or below the target level add nothing.
            if (countChildNodes && (node.NodeLevel < targetNodeLevel - 1))
            {
                // Go trough all child nodes to the right level
                if (node.ChildNodes != null)
                {
                    foreach (var childNode in node.ChildNodes)
                    {
                        CollectNodesCountInLevel(childNode, targetNodeLevel, true, ref nodesCount);
                    }
                }
            }
        }

        // This method collects the bonding box in the specified node level
        public static void CollectBoundingBoxesInLevel(MeshOctTreeNode node, int targetNodeLevel, bool getActualBoundingBox, bool collectOnlyNodesWithTriangles, List<BoundingBox> boundingBoxes)
        {
            if (node.NodeLevel == targetNodeLevel)
            {
                // This is the right level - just return the KD node bounding box
                if (!collectOnlyNodesWithTriangles || node.HasChildTriangles)
                {
                    if (getActualBoundingBox)
                        boundingBoxes.Add(node.ActualBoundingBox);
                    else
                        boundingBoxes.Add(node.NodeBoundingBox);
                }
            }
            else if (node.NodeLevel < targetNodeLevel)
            {
                // Go trough all child nodes to the right level
                if (node.ChildNodes != null)
                {
                    foreach (var childNode in node.ChildNodes)
                    {
                        CollectBoundingBoxesInLevel(childNode, targetNodeLevel, getActualBoundingBox, collectOnlyNodesWithTriangles, boundingBoxes);
                    }
                }
            }
        }

        // This method collects the triangle count in the specified node level - similar to CollectBoundingBoxesInLevel
        public static void CollectNodesTrianglesCountInLevel(MeshOctTreeNode node, int targetNodeLevel, List<int> trianglesCount)
        {
            if (node.NodeLevel == targetNodeLevel)
            {
                // This is the right level - just add the node's triangle count
                if (node.TriangleIndexes != null)
                    trianglesCount.Add(node.TriangleIndexes.Count);
                else
                    trianglesCount.Add(0);
            }
            else if (node.NodeLevel < targetNodeLevel)
            {
                // Go trough all child nodes to the right level
                if (node.ChildNodes != null)
                {
                    foreach (var childNode in node.ChildNodes)
                    {
                        CollectNodesTrianglesCountInLevel(childNode, targetNodeLevel, trianglesCount);
                    }
                }
            }
        }

        // Count the triangles in this node and optionally in child nodes
        public static void GetTrianglesCountInLevel(MeshOctTreeNode node, bool countChildNodes, ref int trianglesCount)
        {
            // This counts triangles stored directly in each node. Each triangle is stored in only
            // one node, so nothing is counted twice.
            if (node.TriangleIndexes != null)
                trianglesCount += node.TriangleIndexes.Count;

            if (countChildNodes && node.ChildNodes != null)
            {
                // Go trough all child nodes
                foreach (var childNode in node.ChildNodes)
                {
                    GetTrianglesCountInLevel(childNode, true, ref trianglesCount);
                }
            }
        }
    }
}
