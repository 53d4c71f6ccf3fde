/*
 * Declares the world manifest asset and the serializable descriptor types it is built from. The
 * manifest carries the grid layout (origin, chunk size, chunks per page) together with arrays
 * describing pages, render resources, object prototypes and render keys. Prototypes nest LOD
 * descriptors, which nest render part descriptors, and parts and keys refer to each other and to
 * resources by integer ids rather than object references. SceneSpatialClientSettings bundles
 * client options with streamer settings and turns them into a sanitized runtime copy through
 * CreateRuntimeStreamerSettings.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace VContainerFramework.Framework.SceneSpatial
{
    [Serializable]
    public struct SceneSpatialPageDescriptor
    {
        public Vector2Int PageCoord;
        public Bounds Bounds;
        public string AssetPath;
        public string ContentHash;
        public int ChunkCount;
        public int BvhNodeCount;
        public int ClusterCount;
        public int InstanceCount;
        /// <summary>
        /// EstimatedBytes is an int, so a single page's estimate cannot exceed int.MaxValue.
        /// </summary>
        public int EstimatedBytes;

        public SceneSpatialPageDescriptor(
            Vector2Int pageCoord,
            Bounds bounds,
            string assetPath,
            string contentHash,
            int chunkCount,
            int bvhNodeCount,
            int clusterCount,
            int instanceCount,
            int estimatedBytes)
        {
            PageCoord = pageCoord;
            Bounds = bounds;
            AssetPath = assetPath;
            ContentHash = contentHash;
            ChunkCount = chunkCount;
            BvhNodeCount = bvhNodeCount;
            ClusterCount = clusterCount;
            InstanceCount = instanceCount;
            EstimatedBytes = estimatedBytes;
        }
    }

    [Serializable]
    public struct SceneSpatialRenderResourceDescriptor
    {
        public int ResourceId;
        public string Name;
        public string MeshPath;
        public string MeshEditorPath;
        public string MeshName;
        /// <summary>
        /// Both the mesh and the material are identified by four values held side by side: a
        /// runtime path, an editor path, a name and a 64-bit local id.
        /// </summary>
        public long MeshLocalId;
        public string MaterialPath;
        public string MaterialEditorPath;
        public string MaterialName;
        public long MaterialLocalId;
        public string ContentHash;
        public Bounds MeshBounds;

        public SceneSpatialRenderResourceDescriptor(
            int resourceId,
            string name,
            string meshPath,
            string meshEditorPath,
            string meshName,
            long meshLocalId,
            string materialPath,
            string materialEditorPath,
            string materialName,
            long materialLocalId,
            string contentHash,
            Bounds meshBounds)
        {
            ResourceId = resourceId;
            Name = name;
            MeshPath = meshPath;
            MeshEditorPath = meshEditorPath;
            MeshName = meshName;
            MeshLocalId = meshLocalId;
            MaterialPath = materialPath;
            MaterialEditorPath = materialEditorPath;
            MaterialName = materialName;
            MaterialLocalId = materialLocalId;
            ContentHash = contentHash;
            MeshBounds = meshBounds;
        }
    }

    [Serializable]
    public struct SceneSpatialObjectPrototypeDescriptor
    {
        public int PrototypeId;
        public string Name;
        public Bounds LocalBounds;
        public float LodSize;
        public Vector3 LodLocalReferencePoint;
        public LODFadeMode LodFadeMode;
        public bool AnimateCrossFading;
        /// <summary>
        /// Stored exactly as passed, so a null array given to the constructor stays null.
        /// </summary>
        public SceneSpatialLodDescriptor[] Lods;

        public SceneSpatialObjectPrototypeDescriptor(
            int prototypeId,
            string name,
            Bounds localBounds,
            float lodSize,
            Vector3 lodLocalReferencePoint,
            LODFadeMode lodFadeMode,
            bool animateCrossFading,
            SceneSpatialLodDescriptor[] lods)
        {
            PrototypeId = prototypeId;
            Name = name;
            LocalBounds = localBounds;
            LodSize = lodSize;
            LodLocalReferencePoint = lodLocalReferencePoint;
            LodFadeMode = lodFadeMode;
            AnimateCrossFading = animateCrossFading;
            Lods = lods;
        }
    }

    [Serializable]
    public struct SceneSpatialLodDescriptor
    {
        public int LodLevel;
        public float ScreenRelativeTransitionHeight;
        public float FadeTransitionWidth;
        public SceneSpatialRenderPartDescriptor[] Parts;

        public SceneSpatialLodDescriptor(
            int lodLevel,
            float screenRelativeTransitionHeight,
            float fadeTransitionWidth,
            SceneSpatialRenderPartDescriptor[] parts)
        {
            LodLevel = lodLevel;
            ScreenRelativeTransitionHeight = screenRelativeTransitionHeight;
            FadeTransitionWidth = fadeTransitionWidth;
            Parts = parts;
        }
    }

    [Serializable]
    public struct SceneSpatialRenderPartDescriptor
    {
        public int RenderPartId;
        public int RenderKeyId;
        public Matrix4x4 LocalToRoot;
        public Bounds LocalBounds;

        public SceneSpatialRenderPartDescriptor(
            int renderPartId,
            int renderKeyId,
            Matrix4x4 localToRoot,
            Bounds localBounds)
        {
            RenderPartId = renderPartId;
            RenderKeyId = renderKeyId;
            LocalToRoot = localToRoot;
            LocalBounds = localBounds;
        }
    }

    [Serializable]
    public struct SceneSpatialRenderKeyDescriptor
    {
        public int RenderKeyId;
        public int ResourceId;
        public int SubMeshIndex;
        public ShadowCastingMode ShadowCastingMode;
        public bool ReceiveShadows;
        public int Layer;
        public SceneSpatialLightmapPolicy LightmapPolicy;
        public LightProbeUsage LightProbeUsage;
        public ReflectionProbeUsage ReflectionProbeUsage;
        public uint RendererFlags;

        /// <summary>
        /// This constructor fills the remaining fields with explicit values: shadows cast and
        /// received, layer 0, LightmapPolicy None, both probe usages off and flags 0.
        /// default(SceneSpatialRenderKeyDescriptor) differs, because ShadowCastingMode value 0 is
        /// Off and ReceiveShadows is false.
        /// </summary>
        public SceneSpatialRenderKeyDescriptor(
            int renderKeyId,
            int resourceId,
            int subMeshIndex)
        {
            RenderKeyId = renderKeyId;
            ResourceId = resourceId;
            SubMeshIndex = subMeshIndex;
            ShadowCastingMode = ShadowCastingMode.On;
            ReceiveShadows = true;
            Layer = 0;
            LightmapPolicy = SceneSpatialLightmapPolicy.None;
            LightProbeUsage = LightProbeUsage.Off;
            ReflectionProbeUsage = ReflectionProbeUsage.Off;
            RendererFlags = 0;
        }
    }

    [Serializable]
    public sealed class SceneSpatialMapAssets
    {
        public string ManifestPath;
    }

    [Serializable]
    public sealed class SceneSpatialClientSettings
    {
        public bool Enabled = true;
        public int MinimumGpuBatchSize = 128;
        public SceneSpatialPageStreamerSettings Streaming =
            new SceneSpatialPageStreamerSettings();
        public SceneSpatialRenderBackendPreference BackendPreference;

        /// <summary>
        /// Returns a fresh instance on every read, so a caller may change the result without
        /// affecting any other caller.
        /// </summary>
        public static SceneSpatialClientSettings Default
        {
            get { return new SceneSpatialClientSettings(); }
        }

        /// <summary>
        /// Builds a new settings object from Streaming without modifying it, treating a null
        /// Streaming as a default-constructed one. Each copied field is then clamped to a usable
        /// range.
        /// </summary>
        public SceneSpatialPageStreamerSettings CreateRuntimeStreamerSettings()
        {
            SceneSpatialPageStreamerSettings source = Streaming ??
                                                      new SceneSpatialPageStreamerSettings();
            int loadRadius = Math.Max(0, source.LoadRadiusInPages);
            float retryDelay = source.RetryDelaySeconds;
            // NaN, either infinity or a negative delay all become 0, so the returned delay is
            // always finite and non-negative.
            if (float.IsNaN(retryDelay) ||
                float.IsInfinity(retryDelay) ||
                retryDelay < 0f)
            {
                retryDelay = 0f;
            }

            return new SceneSpatialPageStreamerSettings
            {
                LoadRadiusInPages = loadRadius,
                UnloadRadiusInPages = Math.Max(loadRadius, source.UnloadRadiusInPages),
                MaxConcurrentLoads = Math.Max(1, source.MaxConcurrentLoads),
                RetryDelaySeconds = retryDelay,
                MaxLoadAttempts = Math.Max(1, source.MaxLoadAttempts)
            };
        }
    }

    [CreateAssetMenu(
        fileName = "SceneSpatialWorldManifest",
        menuName = "VContainerFramework/Scene Spatial/World Manifest")]
    public sealed class SceneSpatialWorldManifest : ScriptableObject
    {
        /// <summary>
        /// Version defaults to 2 for new manifests, matching the default in SceneSpatialPageData.
        /// </summary>
        public int Version = 2;
        public string MapId = string.Empty;
        public string ContentHash = string.Empty;
        public Bounds WorldBounds;
        public Vector2 OriginXZ;
        /// <summary>
        /// The Min attributes clamp inspector edits only. These grid fields hold the same kinds of
        /// values as the bake settings' OriginXZ, ChunkSize and ChunksPerPage.
        /// </summary>
        [Min(0.01f)] public float ChunkSize = 128f;
        [Min(1)] public int ChunksPerPage = 2;

        public SceneSpatialPageDescriptor[] Pages = Array.Empty<SceneSpatialPageDescriptor>();
        public SceneSpatialRenderResourceDescriptor[] Resources =
            Array.Empty<SceneSpatialRenderResourceDescriptor>();
        public SceneSpatialObjectPrototypeDescriptor[] Prototypes =
            Array.Empty<SceneSpatialObjectPrototypeDescriptor>();
        public SceneSpatialRenderKeyDescriptor[] RenderKeys =
            Array.Empty<SceneSpatialRenderKeyDescriptor>();
        public SceneSpatialGpuRuntimeResources GpuResources;
    }
}
