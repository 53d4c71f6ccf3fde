/*
 * Checks one page's internal structure without consulting any manifest. After version, page
 * bounds, null arrays and the sorted, non-negative RequiredResourceIds, it walks the chunks in
 * order. ValidateChunkRanges claims each chunk's node and cluster ranges in owner arrays, and the
 * page bounds must contain the chunk. ValidateChunkTree then walks the chunk's BVH from its root,
 * proving it is a tree that reaches every node and references each chunk cluster once. Whole-array
 * passes afterwards demand that every node, cluster and instance has exactly one owner, and that
 * cluster and instance values are finite and in range. The first failure sets error and returns
 * false.
 */
using System;
using UnityEngine;

namespace VContainerFramework.Framework.SceneSpatial
{
    /// <summary>
    /// Runtime contract check for one page. Every BVH node and cluster belongs to exactly one chunk;
    /// ownership is one-way: page -> chunk -> BVH/cluster -> instance.
    /// </summary>
    public static class SceneSpatialPageValidator
    {
        /// <summary>
        /// Per-axis slack used by Contains.
        /// </summary>
        private const float BoundsEpsilon = 0.001f;

        public static bool Validate(SceneSpatialPageData data, out string error)
        {
            if (data == null)
            {
                error = "Page data is null.";
                return false;
            }
            if (data.Version != 2)
            {
                error = $"Unsupported page version {data.Version}; expected {2}.";
                return false;
            }
            if (!IsValidBounds(data.Bounds))
            {
                error = "Page bounds contain invalid values.";
                return false;
            }
            if (data.Chunks == null || data.BvhNodes == null || data.Clusters == null
                || data.Instances == null || data.RequiredResourceIds == null)
            {
                error = "Page arrays must not be null.";
                return false;
            }

            // Starting at -1 means the first id must be at least 0 and each later id strictly
            // larger, so {0, 0} and {-1} both fail.
            var previousResource = -1;
            for (var i = 0; i < data.RequiredResourceIds.Length; i++)
            {
                var resourceId = data.RequiredResourceIds[i];
                if (resourceId <= previousResource)
                {
                    error = "RequiredResourceIds must be sorted, unique, and non-negative.";
                    return false;
                }
                previousResource = resourceId;
            }

            // Each owner array holds -1 for an unclaimed slot, otherwise the index of the chunk,
            // BVH node or cluster that claimed it. A second claim on a slot is reported as a
            // duplicate.
            var nodeOwner = CreateOwnerArray(data.BvhNodes.Length);
            var clusterOwner = CreateOwnerArray(data.Clusters.Length);
            var clusterReferenceOwner = CreateOwnerArray(data.Clusters.Length);
            var instanceOwner = CreateOwnerArray(data.Instances.Length);
            // nodeVisited and the stack are reused by all chunks. This works because chunk node
            // ranges are disjoint and children are confined to their own chunk's range, so one
            // chunk's walk never meets another chunk's nodes.
            var nodeVisited = new byte[data.BvhNodes.Length];
            // A node is pushed only while it is unvisited and is marked at once, so the stack
            // never holds more entries than there are nodes.
            var traversalStack = new int[Math.Max(1, data.BvhNodes.Length)];

            for (var chunkIndex = 0; chunkIndex < data.Chunks.Length; chunkIndex++)
            {
                var chunk = data.Chunks[chunkIndex];
                // Ranges are claimed before the root is read, and the root is read only after
                // IndexInRange has placed it inside the chunk's valid node range.
                if (!ValidateChunkRanges(data, chunk, chunkIndex, nodeOwner, clusterOwner, out error))
                    return false;
                if (!Contains(data.Bounds, chunk.Bounds))
                {
                    error = $"Chunk {chunkIndex} bounds are not contained by page bounds.";
                    return false;
                }

                // A chunk with no nodes must also have no clusters and a root of -1. Its empty
                // ranges have still been claimed above.
                if (chunk.BvhNodeCount == 0)
                {
                    if (chunk.BvhRootIndex != -1 || chunk.ClusterCount != 0)
                    {
                        error = $"Empty chunk {chunkIndex} must use root -1 and contain no clusters.";
                        return false;
                    }
                    continue;
                }

                if (!IndexInRange(chunk.BvhRootIndex, chunk.BvhNodeStart, chunk.BvhNodeCount))
                {
                    error = $"Chunk {chunkIndex} root index is outside its BVH node range.";
                    return false;
                }
                if (!Contains(chunk.Bounds, data.BvhNodes[chunk.BvhRootIndex].Bounds))
                {
                    error = $"Chunk {chunkIndex} bounds do not contain its BVH root bounds.";
                    return false;
                }
                if (!ValidateChunkTree(data, chunk, chunkIndex, nodeVisited, clusterReferenceOwner, traversalStack, out error))
                    return false;
            }

            // Catches nodes and clusters that fall between chunk ranges; nodes that are claimed
            // but unreachable were already caught per chunk.
            for (var i = 0; i < nodeOwner.Length; i++)
            {
                if (nodeOwner[i] < 0)
                {
                    error = $"BVH node {i} is not owned by any chunk.";
                    return false;
                }
            }
            for (var i = 0; i < clusterOwner.Length; i++)
            {
                if (clusterOwner[i] < 0)
                {
                    error = $"Cluster {i} is not owned by any chunk.";
                    return false;
                }
                if (clusterReferenceOwner[i] < 0)
                {
                    error = $"Cluster {i} is not referenced by any BVH node.";
                    return false;
                }

                var cluster = data.Clusters[i];
                if (!IsValidBounds(cluster.Bounds))
                {
                    error = $"Cluster {i} bounds contain invalid values.";
                    return false;
                }
                if (cluster.PrototypeId < 0)
                {
                    error = $"Cluster {i} has a negative PrototypeId.";
                    return false;
                }
                // Unlike chunk and node ranges, a cluster must hold at least one instance.
                if (cluster.InstanceCount <= 0 || !IsRangeValid(
                    cluster.InstanceStart,
                    cluster.InstanceCount,
                    data.Instances.Length))
                {
                    error = $"Cluster {i} has an invalid instance range.";
                    return false;
                }

                var instanceEnd = cluster.InstanceStart + cluster.InstanceCount;
                // Instance ranges of different clusters must not overlap. Together with the pass
                // below, this means each instance belongs to exactly one cluster.
                for (var instance = cluster.InstanceStart; instance < instanceEnd; instance++)
                {
                    if (instanceOwner[instance] >= 0)
                    {
                        error = $"Instance {instance} is referenced by more than one cluster.";
                        return false;
                    }
                    instanceOwner[instance] = i;
                }
            }

            for (var i = 0; i < instanceOwner.Length; i++)
            {
                if (instanceOwner[i] < 0)
                {
                    error = $"Instance {i} is not referenced by any cluster.";
                    return false;
                }
                if (!IsValidInstance(data.Instances[i]))
                {
                    error = $"Instance {i} contains invalid transform values.";
                    return false;
                }
            }

            error = null;
            return true;
        }

        /// <summary>
        /// Checks a chunk's bounds and ranges, then marks every node and cluster in them with
        /// chunkIndex. A slot that is already marked means two chunks overlap. Example: chunk 0
        /// with nodes [0,4) and chunk 1 starting at node 3 fail at node 3.
        /// </summary>
        private static bool ValidateChunkRanges(
            SceneSpatialPageData data,
            SceneSpatialChunkHeader chunk,
            int chunkIndex,
            int[] nodeOwner,
            int[] clusterOwner,
            out string error)
        {
            if (!IsValidBounds(chunk.Bounds))
            {
                error = $"Chunk {chunkIndex} bounds contain invalid values.";
                return false;
            }
            if (!IsRangeValid(chunk.BvhNodeStart, chunk.BvhNodeCount, data.BvhNodes.Length))
            {
                error = $"Chunk {chunkIndex} has an invalid BVH node range.";
                return false;
            }
            if (!IsRangeValid(chunk.ClusterStart, chunk.ClusterCount, data.Clusters.Length))
            {
                error = $"Chunk {chunkIndex} has an invalid cluster range.";
                return false;
            }

            var nodeEnd = chunk.BvhNodeStart + chunk.BvhNodeCount;
            for (var i = chunk.BvhNodeStart; i < nodeEnd; i++)
            {
                if (nodeOwner[i] >= 0)
                {
                    error = $"BVH node {i} is owned by more than one chunk.";
                    return false;
                }
                nodeOwner[i] = chunkIndex;
            }

            var clusterEnd = chunk.ClusterStart + chunk.ClusterCount;
            for (var i = chunk.ClusterStart; i < clusterEnd; i++)
            {
                if (clusterOwner[i] >= 0)
                {
                    error = $"Cluster {i} is owned by more than one chunk.";
                    return false;
                }
                clusterOwner[i] = chunkIndex;
            }

            error = null;
            return true;
        }

        /// <summary>
        /// Iterative depth-first walk from the chunk root, tracking a state for each node. Each
        /// node needs finite bounds, a cluster range inside the chunk's range, and bounds that
        /// contain its clusters and children; each cluster can be claimed by only one node.
        /// Children must be packed from slot 0, lie in the chunk's node range and be unvisited when
        /// found, which rejects cycles and shared children. Afterwards every chunk node must have
        /// been reached and every chunk cluster referenced.
        /// </summary>
        private static bool ValidateChunkTree(
            SceneSpatialPageData data,
            SceneSpatialChunkHeader chunk,
            int chunkIndex,
            byte[] nodeVisited,
            int[] clusterReferenceOwner,
            int[] stack,
            out string error)
        {
            // nodeVisited: 0 = unvisited, 2 = queued, 1 = processed.
            var stackTop = 0;
            stack[0] = chunk.BvhRootIndex;
            // The root is queued without checking its prior state. If a node later lists the root
            // as a child, the root's processed state triggers the cycle error.
            nodeVisited[chunk.BvhRootIndex] = 2;

            var visitedCount = 0;
            while (stackTop >= 0)
            {
                var nodeIndex = stack[stackTop--];
                if (nodeVisited[nodeIndex] != 2)
                {
                    error = $"Chunk {chunkIndex} BVH contains a cycle or a shared child at node {nodeIndex}.";
                    return false;
                }
                nodeVisited[nodeIndex] = 1;
                visitedCount++;

                var node = data.BvhNodes[nodeIndex];
                if (!IsValidBounds(node.Bounds))
                {
                    error = $"BVH node {nodeIndex} bounds contain invalid values.";
                    return false;
                }
                if (!IsRangeInsideRange(
                    node.ClusterStart,
                    node.ClusterCount,
                    chunk.ClusterStart,
                    chunk.ClusterCount))
                {
                    error = $"BVH node {nodeIndex} cluster range is outside chunk {chunkIndex}.";
                    return false;
                }

                var clusterEnd = node.ClusterStart + node.ClusterCount;
                for (var i = node.ClusterStart; i < clusterEnd; i++)
                {
                    if (clusterReferenceOwner[i] >= 0)
                    {
                        error = $"Cluster {i} is referenced by more than one BVH node.";
                        return false;
                    }
                    if (!Contains(node.Bounds, data.Clusters[i].Bounds))
                    {
                        error = $"BVH node {nodeIndex} bounds do not contain cluster {i}.";
                        return false;
                    }
                    clusterReferenceOwner[i] = nodeIndex;
                }

                // Once a -1 slot is seen, any later non-negative child fails. Example: children
                // (5, -1, 7, -1) fail at slot 2, while (5, 7, -1, -1) pass. Negative values other
                // than -1 fail outright.
                var sawInvalidChild = false;
                for (var route = 0; route < 4; route++)
                {
                    var child = node.GetChild(route);
                    if (child < 0)
                    {
                        if (child != -1)
                        {
                            error = $"BVH node {nodeIndex} has invalid negative child {child}.";
                            return false;
                        }
                        sawInvalidChild = true;
                        continue;
                    }
                    if (sawInvalidChild)
                    {
                        error = $"BVH node {nodeIndex} child indices must be packed from Child0.";
                        return false;
                    }
                    if (!IndexInRange(child, chunk.BvhNodeStart, chunk.BvhNodeCount))
                    {
                        error = $"BVH node {nodeIndex} child {child} is outside chunk {chunkIndex}.";
                        return false;
                    }
                    if (!Contains(node.Bounds, data.BvhNodes[child].Bounds))
                    {
                        error = $"BVH node {nodeIndex} bounds do not contain child {child}.";
                        return false;
                    }
                    // A child that is already queued or processed means two parents or a loop.
                    // Checking here keeps each node pushed at most once.
                    if (nodeVisited[child] != 0)
                    {
                        error = $"Chunk {chunkIndex} BVH contains a cycle or a shared child at node {child}.";
                        return false;
                    }

                    nodeVisited[child] = 2;
                    stack[++stackTop] = child;
                }
            }

            // Compares the number of processed nodes with the chunk's node count. Example: in a
            // chunk of 3 nodes whose root lists only one child, 2 nodes are processed, so one node
            // is unreachable.
            if (visitedCount != chunk.BvhNodeCount)
            {
                error = $"Chunk {chunkIndex} has unreachable BVH nodes.";
                return false;
            }

            var chunkClusterEnd = chunk.ClusterStart + chunk.ClusterCount;
            for (var i = chunk.ClusterStart; i < chunkClusterEnd; i++)
            {
                if (clusterReferenceOwner[i] < 0)
                {
                    error = $"Chunk {chunkIndex} cluster {i} is not referenced by its BVH.";
                    return false;
                }
            }

            error = null;
            return true;
        }

        /// <summary>
        /// -1 is the unclaimed marker that the &gt;= 0 and &lt; 0 checks test for.
        /// </summary>
        private static int[] CreateOwnerArray(int length)
        {
            var owners = new int[length];
            for (var i = 0; i < owners.Length; i++)
                owners[i] = -1;
            return owners;
        }

        /// <summary>
        /// Accepts the half-open range [start, start + count) within [0, arrayLength). The
        /// subtraction is done in long so start + count cannot overflow. An empty range at the end
        /// (start == arrayLength, count 0) is allowed; start 10, count 0 with length 8 fails
        /// because 8 - 10 &lt; 0.
        /// </summary>
        private static bool IsRangeValid(int start, int count, int arrayLength)
        {
            return start >= 0 && count >= 0 && count <= arrayLength - (long)start;
        }

        /// <summary>
        /// Uses long arithmetic as well. Example: node range (4, 3) ends at 7, which fits inside
        /// chunk range (2, 6) ending at 8. An empty range may sit exactly at the owner's end.
        /// </summary>
        private static bool IsRangeInsideRange(int start, int count, int ownerStart, int ownerCount)
        {
            if (start < ownerStart || count < 0)
                return false;
            var end = (long)start + count;
            var ownerEnd = (long)ownerStart + ownerCount;
            return end <= ownerEnd;
        }

        /// <summary>
        /// True for start &lt;= index &lt; start + count; a count of zero matches nothing.
        /// </summary>
        private static bool IndexInRange(int index, int start, int count)
        {
            return index >= start && index < (long)start + count;
        }

        /// <summary>
        /// Compares min and max corners per axis with BoundsEpsilon of slack, so an inner box may
        /// extend up to 0.001 beyond each face.
        /// </summary>
        private static bool Contains(Bounds outer, Bounds inner)
        {
            var outerMin = outer.min;
            var outerMax = outer.max;
            var innerMin = inner.min;
            var innerMax = inner.max;
            return innerMin.x >= outerMin.x - BoundsEpsilon
                && innerMin.y >= outerMin.y - BoundsEpsilon
                && innerMin.z >= outerMin.z - BoundsEpsilon
                && innerMax.x <= outerMax.x + BoundsEpsilon
                && innerMax.y <= outerMax.y + BoundsEpsilon
                && innerMax.z <= outerMax.z + BoundsEpsilon;
        }

        /// <summary>
        /// Negative extents are rejected in addition to NaN and infinity.
        /// </summary>
        private static bool IsValidBounds(Bounds bounds)
        {
            var center = bounds.center;
            var extents = bounds.extents;
            return IsFinite(center.x)
                && IsFinite(center.y)
                && IsFinite(center.z)
                && IsFinite(extents.x)
                && IsFinite(extents.y)
                && IsFinite(extents.z)
                && extents.x >= 0f
                && extents.y >= 0f
                && extents.z >= 0f;
        }

        /// <summary>
        /// LightmapIndex values below -1 are rejected, and every vector and quaternion component
        /// must be finite.
        /// </summary>
        private static bool IsValidInstance(SceneSpatialInstance instance)
        {
            var position = instance.Position;
            var rotation = instance.Rotation;
            var scale = instance.Scale;
            var lightmap = instance.LightmapScaleOffset;
            return IsFinite(position.x)
                && IsFinite(position.y)
                && IsFinite(position.z)
                && IsFinite(rotation.x)
                && IsFinite(rotation.y)
                && IsFinite(rotation.z)
                && IsFinite(rotation.w)
                && IsFinite(scale.x)
                && IsFinite(scale.y)
                && IsFinite(scale.z)
                && instance.LightmapIndex >= -1
                && IsFinite(lightmap.x)
                && IsFinite(lightmap.y)
                && IsFinite(lightmap.z)
                && IsFinite(lightmap.w);
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
