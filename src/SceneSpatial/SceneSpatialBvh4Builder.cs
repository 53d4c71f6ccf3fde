/*
 * Builds a flattened four-way bounding volume hierarchy over a range of render clusters. Build
 * checks the range and every cluster's bounds, then fills an index array with source cluster
 * indices. BuildContext recurses over ranges of that array: it merges their bounds, reserves a
 * node slot, and sorts the range by centroid on its longest axis. It then makes either a leaf or
 * an internal node with contiguous child subranges. Node and cluster offsets let the result be
 * placed inside larger shared arrays, so returned node indices are absolute and leaf starts are
 * shifted. One comparer instance, whose axis is reset before each sort, serves the whole build.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VContainerFramework.Framework.SceneSpatial
{
    /// <summary>
    /// Result of a BVH4 build over a render-cluster array.
    /// OrderedClusterIndices is the permutation of source cluster indices that
    /// leaf ranges refer to.
    /// </summary>
    public sealed class SceneSpatialBvhBuildResult
    {
        /// <summary>
        /// Nodes are stored in preorder, so a parent always comes before its children and the root
        /// is at position 0.
        /// </summary>
        public SceneSpatialBvhNode[] Nodes { get; }
        public int[] OrderedClusterIndices { get; }
        /// <summary>
        /// Absolute index, meaning nodeIndexOffset plus 0; it is -1 when no clusters were given.
        /// </summary>
        public int RootIndex { get; }
        public Bounds Bounds { get; }

        internal SceneSpatialBvhBuildResult(
            SceneSpatialBvhNode[] nodes,
            int[] orderedClusterIndices,
            int rootIndex,
            Bounds bounds)
        {
            Nodes = nodes;
            OrderedClusterIndices = orderedClusterIndices;
            RootIndex = rootIndex;
            Bounds = bounds;
        }
    }

    /// <summary>
    /// Builds a deterministic 4-way hierarchy by sorting clusters along the
    /// longest centroid axis and splitting them into two to four equal ranges.
    /// Unused child slots of an internal node are -1.
    /// </summary>
    public static class SceneSpatialBvh4Builder
    {
        public static SceneSpatialBvhBuildResult Build(
            SceneSpatialRenderCluster[] clusters,
            int maxLeafClusters = 8)
        {
            if (clusters is null)
                throw new ArgumentNullException(nameof(clusters));
            // With zero offsets, node and leaf indices refer directly to the returned arrays.
            return Build(
                clusters,
                0,
                clusters.Length,
                maxLeafClusters,
                nodeIndexOffset: 0,
                clusterIndexOffset: 0);
        }

        public static SceneSpatialBvhBuildResult Build(
            SceneSpatialRenderCluster[] clusters,
            int clusterStart,
            int clusterCount,
            int maxLeafClusters,
            int nodeIndexOffset,
            int clusterIndexOffset)
        {
            if (clusters is null)
                throw new ArgumentNullException(nameof(clusters));
            // Comparing against Length - clusterCount avoids overflow in clusterStart +
            // clusterCount; with length 10, start 8 and count 3, 8 > 7 throws.
            if (clusterStart < 0 || clusterCount < 0 ||
                clusterStart > clusters.Length - clusterCount)
                throw new ArgumentOutOfRangeException(
                    nameof(clusterStart),
                    "Source cluster range is invalid.");
            if (maxLeafClusters <= 0)
                throw new ArgumentOutOfRangeException(nameof(maxLeafClusters));
            if (nodeIndexOffset < 0)
                throw new ArgumentOutOfRangeException(nameof(nodeIndexOffset));
            if (clusterIndexOffset < 0)
                throw new ArgumentOutOfRangeException(nameof(clusterIndexOffset));

            if (clusterCount == 0)
                return new SceneSpatialBvhBuildResult(
                    Array.Empty<SceneSpatialBvhNode>(),
                    Array.Empty<int>(),
                    rootIndex: -1,
                    default);

            // Entries are source indices (clusterStart + i), and leaf ranges point at positions in
            // this array, shifted by clusterIndexOffset.
            var ordered = new int[clusterCount];
            for (int i = 0; i < clusterCount; i++)
            {
                int sourceIndex = clusterStart + i;
                var bounds = clusters[sourceIndex].Bounds;
                // Every cluster is checked before any node is built, so a bad cluster throws
                // without a partial tree.
                if (!IsValidBounds(bounds))
                {
                    throw new ArgumentException(
                        $"Cluster {sourceIndex} has invalid bounds.",
                        nameof(clusters));
                }
                ordered[i] = sourceIndex;
            }

            var context = new BuildContext(
                clusters,
                ordered,
                maxLeafClusters,
                nodeIndexOffset,
                clusterIndexOffset);
            int rootIndex = context.BuildNode(0, clusterCount);
            var finalNodes = context.Nodes.ToArray();
            return new SceneSpatialBvhBuildResult(
                finalNodes,
                ordered,
                rootIndex,
                finalNodes[0].Bounds);
        }

        /// <summary>
        /// Accepts only finite centres and extents with no negative extent; a zero extent, such as
        /// a flat box, still passes.
        /// </summary>
        private static bool IsValidBounds(Bounds bounds)
        {
            var center = bounds.center;
            var extents = bounds.extents;
            return IsFinite(center.x) && IsFinite(center.y) && IsFinite(center.z)
                && IsFinite(extents.x) && IsFinite(extents.y) && IsFinite(extents.z)
                && extents.x >= 0f && extents.y >= 0f && extents.z >= 0f;
        }

        private static bool IsFinite(float value)
            => !float.IsNaN(value) && !float.IsInfinity(value);

        private sealed class BuildContext
        {
            private readonly SceneSpatialRenderCluster[] _clusters;
            private readonly int[] _orderedIndices;
            private readonly int _maxLeafClusters;
            private readonly int _nodeIndexOffset;
            private readonly int _clusterIndexOffset;
            private readonly ClusterCentroidComparer _comparer;

            /// <summary>
            /// Local list positions; a node's absolute index is _nodeIndexOffset plus its position
            /// here.
            /// </summary>
            public readonly List<SceneSpatialBvhNode> Nodes;

            public BuildContext(
                SceneSpatialRenderCluster[] clusters,
                int[] orderedIndices,
                int maxLeafClusters,
                int nodeIndexOffset,
                int clusterIndexOffset)
            {
                _clusters = clusters;
                _orderedIndices = orderedIndices;
                _maxLeafClusters = maxLeafClusters;
                _nodeIndexOffset = nodeIndexOffset;
                _clusterIndexOffset = clusterIndexOffset;
                _comparer = new ClusterCentroidComparer(clusters);
                Nodes = new List<SceneSpatialBvhNode>(
                    EstimateNodeCapacity(orderedIndices.Length, maxLeafClusters));
            }

            public int BuildNode(int orderedStart, int count)
            {
                // Bounds are taken before sorting, which is fine because sorting only reorders the
                // same clusters within the range.
                var bounds = CalculateBounds(orderedStart, count);
                int localNodeIndex = Nodes.Count;
                int absoluteNodeIndex = _nodeIndexOffset + localNodeIndex;
                // The placeholder reserves this node's slot ahead of its children, keeping
                // preorder; it is overwritten once the child indices are known.
                Nodes.Add(default);

                if (count <= _maxLeafClusters)
                {
                    // Leaves are sorted too, so a leaf's clusters sit in centroid order along its
                    // own longest axis.
                    int leafAxis = SelectLongestCentroidAxis(orderedStart, count);
                    SortRange(orderedStart, count, leafAxis);
                    Nodes[localNodeIndex] = SceneSpatialBvhNode.CreateLeaf(
                        bounds,
                        _clusterIndexOffset + orderedStart,
                        count);
                    return absoluteNodeIndex;
                }

                int axis = SelectLongestCentroidAxis(orderedStart, count);
                SortRange(orderedStart, count, axis);

                // For 20 clusters with 8 per leaf, ceil(20 / 8) = 3 children of sizes 7, 7 and 6.
                // For 100 clusters the 13 needed is capped at 4 children of 25, and each of those
                // splits again.
                int childCount = Math.Min(4, DivideRoundUp(count, _maxLeafClusters));
                if (childCount < 2) childCount = 2;
                // Slots past childCount keep -1.
                Span<int> childNodeIndices = stackalloc int[4] { -1, -1, -1, -1 };
                int baseCount = count / childCount;
                int remainder = count % childCount;
                int childStart = orderedStart;
                for (int child = 0; child < childCount; child++)
                {
                    // The first remainder children take one extra cluster, so sizes differ by at
                    // most one.
                    int childLength = baseCount + (child < remainder ? 1 : 0);
                    childNodeIndices[child] = BuildNode(childStart, childLength);
                    childStart += childLength;
                }

                // An internal node records its range start with a count of 0, whereas CreateLeaf
                // passes the real count.
                Nodes[localNodeIndex] = new SceneSpatialBvhNode(
                    bounds,
                    childNodeIndices[0],
                    childNodeIndices[1],
                    childNodeIndices[2],
                    childNodeIndices[3],
                    _clusterIndexOffset + orderedStart,
                    0);
                return absoluteNodeIndex;
            }

            private Bounds CalculateBounds(int start, int count)
            {
                // Every range reaching here holds at least one cluster, since a split range has
                // more than maxLeafClusters and baseCount is therefore at least 1.
                var bounds = _clusters[_orderedIndices[start]].Bounds;
                int end = start + count;
                for (int i = start + 1; i < end; i++)
                {
                    var clusterBounds = _clusters[_orderedIndices[i]].Bounds;
                    // Growing the box to both corners of each cluster box makes it cover that box.
                    bounds.Encapsulate(clusterBounds.min);
                    bounds.Encapsulate(clusterBounds.max);
                }
                return bounds;
            }

            private int SelectLongestCentroidAxis(int start, int count)
            {
                var min = _clusters[_orderedIndices[start]].Bounds.center;
                var max = min;
                int end = start + count;
                for (int i = start + 1; i < end; i++)
                {
                    var center = _clusters[_orderedIndices[i]].Bounds.center;
                    min = Vector3.Min(min, center);
                    max = Vector3.Max(max, center);
                }

                // Ties prefer x, then y, then z, so a span of (4, 4, 1) picks x.
                var span = max - min;
                int axis = 0;
                float extent = span.x;
                if (span.y > extent)
                {
                    axis = 1;
                    extent = span.y;
                }
                if (span.z > extent)
                    axis = 2;
                return axis;
            }

            private void SortRange(int start, int count, int axis)
            {
                _comparer.Axis = axis;
                // Array.Sort is not stable, but the comparer's index tie-break still makes the
                // result deterministic.
                Array.Sort(_orderedIndices, start, count, _comparer);
            }

            private static int DivideRoundUp(int value, int divisor)
                => (value + divisor - 1) / divisor;

            /// <summary>
            /// For 100 clusters and 8 per leaf this is 13 leaves plus 5, giving 18 slots; it is
            /// only a starting capacity and the list grows beyond it.
            /// </summary>
            private static int EstimateNodeCapacity(int clusterCount, int maxLeafClusters)
            {
                int leaves = DivideRoundUp(clusterCount, maxLeafClusters);
                return Math.Max(1, leaves + DivideRoundUp(leaves, 3));
            }
        }

        private sealed class ClusterCentroidComparer : IComparer<int>
        {
            private readonly SceneSpatialRenderCluster[] _clusters;
            /// <summary>
            /// Set by SortRange before each sort; all sorts in one build share it.
            /// </summary>
            public int Axis;

            public ClusterCentroidComparer(SceneSpatialRenderCluster[] clusters)
            {
                _clusters = clusters;
            }

            public int Compare(int leftIndex, int rightIndex)
            {
                var left = _clusters[leftIndex].Bounds.center;
                var right = _clusters[rightIndex].Bounds.center;
                int result = Axis switch
                {
                    1 => left.y.CompareTo(right.y),
                    2 => left.z.CompareTo(right.z),
                    _ => left.x.CompareTo(right.x)
                };
                // Equal centroids fall back to source index order, so the comparison is a total
                // order and repeated builds give identical trees.
                return result != 0
                    ? result
                    : leftIndex.CompareTo(rightIndex);
            }
        }
    }
}
