/*
 * Defines the serialized payload of one streamed page and the asset that carries it.
 * SceneSpatialPageData stores chunk headers, BVH nodes, render clusters and instances in flat
 * arrays, with start and count fields in the headers, nodes and clusters. It also lists the
 * resource ids the page needs. SceneSpatialPageAsset pairs that data with mesh and material
 * bindings kept in ascending ResourceId order. ValidateResources checks that order and that each
 * binding is complete, and TryGetResource relies on the order for a binary search.
 */
using System;
using UnityEngine;

namespace VContainerFramework.Framework.SceneSpatial
{
    [Serializable]
    public struct SceneSpatialPageResourceBinding
    {
        public int ResourceId;
        public Mesh Mesh;
        public Material Material;
        public string ContentHash;

        public SceneSpatialPageResourceBinding(
            int resourceId,
            Mesh mesh,
            Material material,
            string contentHash)
        {
            ResourceId = resourceId;
            Mesh = mesh;
            Material = material;
            ContentHash = contentHash;
        }
    }

    [Serializable]
    public struct SceneSpatialChunkHeader
    {
        public Vector2Int ChunkCoord;
        public Bounds Bounds;
        public int BvhRootIndex;
        public int BvhNodeStart;
        public int BvhNodeCount;
        public int ClusterStart;
        public int ClusterCount;

        public SceneSpatialChunkHeader(
            Vector2Int chunkCoord,
            Bounds bounds,
            int bvhRootIndex,
            int bvhNodeStart,
            int bvhNodeCount,
            int clusterStart,
            int clusterCount)
        {
            ChunkCoord = chunkCoord;
            Bounds = bounds;
            BvhRootIndex = bvhRootIndex;
            BvhNodeStart = bvhNodeStart;
            BvhNodeCount = bvhNodeCount;
            ClusterStart = clusterStart;
            ClusterCount = clusterCount;
        }

        /// <summary>
        /// Emptiness depends only on BvhNodeCount; ClusterCount is not consulted.
        /// </summary>
        public bool IsEmpty
        {
            get { return BvhNodeCount == 0; }
        }
    }

    [Serializable]
    public struct SceneSpatialBvhNode
    {
        /// <summary>
        /// Marks an unused child slot. IsLeaf and the children checks treat any negative index as
        /// absent, not just this value.
        /// </summary>
        public const int NoChild = -1;

        public Bounds Bounds;
        public int Child0;
        public int Child1;
        public int Child2;
        public int Child3;
        public int ClusterStart;
        public int ClusterCount;

        public SceneSpatialBvhNode(
            Bounds bounds,
            int child0,
            int child1,
            int child2,
            int child3,
            int clusterStart,
            int clusterCount)
        {
            Bounds = bounds;
            Child0 = child0;
            Child1 = child1;
            Child2 = child2;
            Child3 = child3;
            ClusterStart = clusterStart;
            ClusterCount = clusterCount;
        }

        /// <summary>
        /// A node with even one non-negative child is not a leaf, whatever its cluster count.
        /// </summary>
        public bool IsLeaf
        {
            get { return Child0 < 0 && Child1 < 0 && Child2 < 0 && Child3 < 0; }
        }

        /// <summary>
        /// Maps slots 0..3 to the four child fields so callers can loop over slots. Any other slot
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        public int GetChild(int slot)
        {
            switch (slot)
            {
                case 0:
                    return Child0;
                case 1:
                    return Child1;
                case 2:
                    return Child2;
                case 3:
                    return Child3;
                default:
                    throw new ArgumentOutOfRangeException("slot");
            }
        }

        /// <summary>
        /// All four children are set to NoChild, so the result always reports IsLeaf as true.
        /// </summary>
        public static SceneSpatialBvhNode CreateLeaf(Bounds bounds, int clusterStart, int clusterCount)
        {
            return new SceneSpatialBvhNode(
                bounds,
                NoChild,
                NoChild,
                NoChild,
                NoChild,
                clusterStart,
                clusterCount);
        }
    }

    [Serializable]
    public struct SceneSpatialRenderCluster
    {
        public Bounds Bounds;
        public int PrototypeId;
        public int InstanceStart;
        public int InstanceCount;
        public SceneSpatialContentKind ContentKind;
        public uint Flags;

        /// <summary>
        /// When the optional arguments are omitted, ContentKind defaults to Building and Flags to
        /// 0.
        /// </summary>
        public SceneSpatialRenderCluster(
            Bounds bounds,
            int prototypeId,
            int instanceStart,
            int instanceCount,
            SceneSpatialContentKind contentKind = SceneSpatialContentKind.Building,
            uint flags = 0)
        {
            Bounds = bounds;
            PrototypeId = prototypeId;
            InstanceStart = instanceStart;
            InstanceCount = instanceCount;
            ContentKind = contentKind;
            Flags = flags;
        }
    }

    [Serializable]
    public struct SceneSpatialInstance
    {
        public Vector3 Position;
        public Quaternion Rotation;
        public Vector3 Scale;
        public uint SourceId;
        public uint Flags;
        public int LightmapIndex;
        public Vector4 LightmapScaleOffset;

        /// <summary>
        /// When omitted, sourceId and flags are 0, lightmapIndex is -1 and lightmapScaleOffset is
        /// the all-zero vector.
        /// </summary>
        public SceneSpatialInstance(
            Vector3 position,
            Quaternion rotation,
            Vector3 scale,
            uint sourceId = 0,
            uint flags = 0,
            int lightmapIndex = -1,
            Vector4 lightmapScaleOffset = default)
        {
            Position = position;
            Rotation = rotation;
            Scale = scale;
            SourceId = sourceId;
            Flags = flags;
            LightmapIndex = lightmapIndex;
            LightmapScaleOffset = lightmapScaleOffset;
        }

        /// <summary>
        /// Matrix4x4.TRS applies scale, then rotation, then translation to a point, so Scale acts
        /// along the instance's own local axes.
        /// </summary>
        public Matrix4x4 ToMatrix()
        {
            return Matrix4x4.TRS(Position, Rotation, Scale);
        }
    }

    [Serializable]
    public sealed class SceneSpatialPageData
    {
        public Vector2Int PageCoord;
        public Bounds Bounds;
        public int Version = 2;
        public string ContentHash = string.Empty;

        /// <summary>
        /// The arrays start empty rather than null for newly created data.
        /// </summary>
        public SceneSpatialChunkHeader[] Chunks = Array.Empty<SceneSpatialChunkHeader>();
        public SceneSpatialBvhNode[] BvhNodes = Array.Empty<SceneSpatialBvhNode>();
        public SceneSpatialRenderCluster[] Clusters = Array.Empty<SceneSpatialRenderCluster>();
        public SceneSpatialInstance[] Instances = Array.Empty<SceneSpatialInstance>();
        public int[] RequiredResourceIds = Array.Empty<int>();
    }

    [CreateAssetMenu(
        fileName = "SceneSpatialPage",
        menuName = "VContainerFramework/Scene Spatial/Page Asset")]
    public sealed class SceneSpatialPageAsset : ScriptableObject
    {
        public SceneSpatialPageData Data = new SceneSpatialPageData();
        public SceneSpatialPageResourceBinding[] Resources =
            Array.Empty<SceneSpatialPageResourceBinding>();

        /// <summary>
        /// Binary search over Resources, correct only when ids are strictly ascending, which
        /// ValidateResources checks. With ids 3, 7, 12 and a search for 5: middle 1 holds 7, so
        /// high becomes 0. Middle 0 holds 3, so low becomes 1, the loop ends, and false is returned
        /// with a default binding. A null array also returns false.
        /// </summary>
        public bool TryGetResource(int resourceId, out SceneSpatialPageResourceBinding binding)
        {
            SceneSpatialPageResourceBinding[] array = Resources;
            if (array == null)
            {
                binding = default(SceneSpatialPageResourceBinding);
                return false;
            }

            int low = 0;
            int high = array.Length - 1;
            while (low <= high)
            {
                // Finds the midpoint without forming low + high, a sum that could overflow for
                // very large indices.
                int middle = low + ((high - low) >> 1);
                int value = array[middle].ResourceId;
                if (value == resourceId)
                {
                    binding = array[middle];
                    return true;
                }
                if (value < resourceId)
                    low = middle + 1;
                else
                    high = middle - 1;
            }

            binding = default(SceneSpatialPageResourceBinding);
            return false;
        }

        public bool ValidateResources(out string error)
        {
            SceneSpatialPageResourceBinding[] array = Resources;
            if (array == null)
            {
                error = "Page resource bindings are null.";
                return false;
            }

            // Starting at -1 with a <= test means ids must be strictly increasing and
            // non-negative. A duplicate, a descending pair or a negative first id all fail here.
            int previous = -1;
            for (int index = 0; index < array.Length; index++)
            {
                SceneSpatialPageResourceBinding binding = array[index];
                if (binding.ResourceId <= previous)
                {
                    error = "Page resource bindings must be sorted and unique.";
                    return false;
                }

                // Unity's overloaded == also treats destroyed objects and missing asset references
                // as null, so those bindings count as incomplete too.
                if (binding.Mesh == null || binding.Material == null)
                {
                    error = "Page resource binding " + binding.ResourceId + " is incomplete.";
                    return false;
                }

                if (string.IsNullOrWhiteSpace(binding.ContentHash))
                {
                    error = "Page resource binding " + binding.ResourceId + " has no content hash.";
                    return false;
                }

                // Only updated after all checks on this binding pass, so the next id is compared
                // against the last valid one.
                previous = binding.ResourceId;
            }

            error = null;
            return true;
        }
    }
}
