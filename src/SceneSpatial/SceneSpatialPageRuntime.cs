/*
 * Holds one validated page and answers frustum and box queries against it, returning indices into
 * Data.Clusters. Each Load overload validates before storing the page and calls Unload on failure,
 * so a failed load leaves nothing loaded rather than keeping the previous page. Queries visit each
 * chunk whose bounds pass the test, then walk that chunk's BVH depth first with a reusable integer
 * stack, testing node bounds before the node's clusters. The stack and _stackTop are fields, so
 * every traversal on one instance uses the same storage.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VContainerFramework.Framework.SceneSpatial
{
    public sealed class SceneSpatialPageRuntime
    {
        private SceneSpatialPageData _data;
        private int _stackTop;
        /// <summary>
        /// Grows to the largest BvhNodes count loaded and is never shrunk. Validation rejects
        /// shared children and cycles, so each node is pushed at most once per chunk walk and this
        /// length is enough.
        /// </summary>
        private int[] _queryStack = Array.Empty<int>();

        public SceneSpatialPageRuntime()
        {
        }

        /// <summary>
        /// Throws ArgumentException carrying the validator's message when data fails validation.
        /// </summary>
        public SceneSpatialPageRuntime(SceneSpatialPageData data)
        {
            if (!Load(data, out var error))
                throw new ArgumentException(error, nameof(data));
        }

        public bool IsLoaded => _data != null;
        public SceneSpatialPageData Data => _data;

        public bool Load(SceneSpatialPageAsset asset, out string error)
        {
            if (asset == null)
            {
                Unload();
                error = "Page asset is null.";
                return false;
            }

            // ValidateResources runs before the data validation done by Load(data); the first
            // failure's message is returned.
            if (!asset.ValidateResources(out error)
                || !Load(asset.Data, out error))
            {
                Unload();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Loads the page only after its runtime resources prove the same page contract as the
        /// manifest.
        /// </summary>
        public bool Load(
            SceneSpatialPageAsset asset,
            SceneSpatialWorldManifest manifest,
            out string error)
        {
            if (asset == null)
            {
                Unload();
                error = "Page asset is null.";
                return false;
            }

            // The checks short-circuit in order: asset resources, then page structure, then the
            // resource contract against the manifest. A null manifest makes the last check return
            // false rather than throw.
            if (!asset.ValidateResources(out error)
                || !SceneSpatialPageValidator.Validate(asset.Data, out error)
                || !SceneSpatialPageResourceValidator.Validate(
                    asset.Data, asset.Resources, manifest, out error))
            {
                Unload();
                return false;
            }

            _data = asset.Data;
            // Keeps at least one slot so the root push in a traversal always has room.
            var traversalCapacity = Math.Max(1, asset.Data.BvhNodes.Length);
            if (_queryStack.Length < traversalCapacity)
                _queryStack = new int[traversalCapacity];
            return true;
        }

        public bool Load(SceneSpatialPageData data, out string error)
        {
            if (!SceneSpatialPageValidator.Validate(data, out error))
            {
                Unload();
                return false;
            }

            _data = data;
            var traversalCapacity = Math.Max(1, data.BvhNodes.Length);
            if (_queryStack.Length < traversalCapacity)
                _queryStack = new int[traversalCapacity];
            return true;
        }

        public void Unload()
        {
            _data = null;
            // -1 marks an empty stack; each traversal resets it to 0 before pushing a root.
            _stackTop = -1;
        }

        public bool Validate(out string error)
        {
            return SceneSpatialPageValidator.Validate(_data, out error);
        }

        /// <summary>
        /// Results are appended chunk by chunk in array order and, within a chunk, in depth-first
        /// preorder with Child0 visited first. The list is cleared even when nothing is loaded, and
        /// the return value is the list's count.
        /// </summary>
        public int QueryFrustum(Plane[] planes, List<int> outClusterIndices)
        {
            if (planes == null)
                throw new ArgumentNullException(nameof(planes));
            if (planes.Length == 0)
                throw new ArgumentException(
                    "At least one frustum plane is required.",
                    nameof(planes));
            if (outClusterIndices == null)
                throw new ArgumentNullException(nameof(outClusterIndices));

            outClusterIndices.Clear();
            if (_data == null)
                return 0;

            foreach (var chunk in _data.Chunks)
            {
                // The chunk bounds test rejects a whole chunk before any of its nodes are read.
                if (chunk.IsEmpty || !IntersectsFrustum(planes, chunk.Bounds))
                    continue;
                TraverseFrustum(chunk.BvhRootIndex, planes, outClusterIndices);
            }
            return outClusterIndices.Count;
        }

        public int QueryBounds(Bounds queryBounds, List<int> outClusterIndices)
        {
            if (outClusterIndices == null)
                throw new ArgumentNullException(nameof(outClusterIndices));

            outClusterIndices.Clear();
            if (_data == null)
                return 0;

            foreach (var chunk in _data.Chunks)
            {
                // Unity's Bounds.Intersects counts boxes that only touch as intersecting.
                if (chunk.IsEmpty || !chunk.Bounds.Intersects(queryBounds))
                    continue;
                TraverseBounds(chunk.BvhRootIndex, queryBounds, outClusterIndices);
            }
            return outClusterIndices.Count;
        }

        private void TraverseFrustum(
            int rootIndex,
            Plane[] planes,
            List<int> results)
        {
            _stackTop = 0;
            _queryStack[0] = rootIndex;

            while (_stackTop >= 0)
            {
                var nodeIndex = _queryStack[_stackTop--];
                var node = _data.BvhNodes[nodeIndex];
                if (!IntersectsFrustum(planes, node.Bounds))
                    continue;

                // A node's clusters are tested one by one, so a node that passes may still add
                // nothing. Any node, not only a leaf, can own a cluster range.
                var clusterEnd = node.ClusterStart + node.ClusterCount;
                for (var i = node.ClusterStart; i < clusterEnd; i++)
                {
                    if (IntersectsFrustum(planes, _data.Clusters[i].Bounds))
                        results.Add(i);
                }
                PushChildrenReverse(node);
            }
        }

        private void TraverseBounds(
            int rootIndex,
            Bounds queryBounds,
            List<int> results)
        {
            _stackTop = 0;
            _queryStack[0] = rootIndex;

            while (_stackTop >= 0)
            {
                var nodeIndex = _queryStack[_stackTop--];
                var node = _data.BvhNodes[nodeIndex];
                if (!node.Bounds.Intersects(queryBounds))
                    continue;

                var clusterEnd = node.ClusterStart + node.ClusterCount;
                for (var i = node.ClusterStart; i < clusterEnd; i++)
                {
                    if (_data.Clusters[i].Bounds.Intersects(queryBounds))
                        results.Add(i);
                }
                PushChildrenReverse(node);
            }
        }

        private void PushChildrenReverse(SceneSpatialBvhNode node)
        {
            // Pushing Child3 first leaves Child0 on top, so children pop in index order; -1 slots
            // are skipped.
            for (var i = 3; i >= 0; i--)
            {
                var child = node.GetChild(i);
                if (child >= 0)
                    _queryStack[++_stackTop] = child;
            }
        }

        /// <summary>
        /// Conservative box–plane test. The radius is the box's projected half-extent on the plane
        /// normal, and the box is rejected only when it lies wholly on the negative side of some
        /// plane, that is, when signed distance + radius &lt; 0. Example: extents (1,2,3), normal
        /// (0,1,0), distance 0 and center y -2.5 give -2.5 + 2 = -0.5, so the box is rejected.
        /// Boxes near frustum corners can pass although they lie outside.
        /// </summary>
        private static bool IntersectsFrustum(Plane[] planes, Bounds bounds)
        {
            var center = bounds.center;
            var extents = bounds.extents;

            for (var i = 0; i < planes.Length; i++)
            {
                var normal = planes[i].normal;
                var radius =
                    extents.x * Mathf.Abs(normal.x) +
                    extents.y * Mathf.Abs(normal.y) +
                    extents.z * Mathf.Abs(normal.z);
                var signedDistance = Vector3.Dot(normal, center) + planes[i].distance;

                if (signedDistance + radius < 0f)
                    return false;
            }
            return true;
        }
    }
}
