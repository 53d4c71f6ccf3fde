/*
 * Renders the instances described by a world manifest through GPU frustum and LOD culling and
 * indirect draws, with one render group per render key. The constructor checks the graphics
 * device, the manifest, the culling kernel, the 112-byte instance record layout and the
 * replacement shaders. AddPage validates a loaded page and decides which render keys it can draw.
 * It then builds per-key instance records, acquires reference-counted runtime materials per
 * resource, and files the records in each group under the page coordinate; RemovePage undoes
 * exactly what AddPage registered. Each Render call sets camera parameters on the shared compute
 * shader once, rebuilds only dirty groups, culls into append buffers, copies the visible count
 * into indirect arguments and issues separate forward and shadow draws. Dispose releases group
 * buffers before destroying the runtime materials.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace VContainerFramework.Framework.SceneSpatial
{
    public sealed class SceneSpatialGpuDrivenRenderBackend :
        ISceneSpatialRenderBackend,
        IDisposable
    {
        /// <summary>
        /// ValidateComputeShader requires a kernel with exactly this name, and it must have a
        /// one-dimensional thread group.
        /// </summary>
        public const string CullingKernelName = "CullFrustumLod";
        /// <summary>
        /// A material counts as GPU-native only if it declares this float and its value is at least
        /// 0.5. CreateRuntimeMaterial writes 1 into converted materials so they pass the same test.
        /// </summary>
        public const string MaterialContractProperty = "_SceneSpatialGpuDrivenContract";
        /// <summary>
        /// IsMaterialCompatible rejects any material whose shader has no pass with this name.
        /// </summary>
        public const string MaterialForwardPass = "SceneSpatialForward";
        /// <summary>
        /// This name is bound both on the culling kernel and in each group's property blocks, so
        /// the compute pass and the draw shaders read the same instance buffer.
        /// </summary>
        public const string InstancesBufferName = "_SceneSpatialInstances";
        /// <summary>
        /// The kernel appends visible record indices into the buffer bound under this name, and the
        /// draw reads the same buffer through the property block.
        /// </summary>
        public const string VisibleIndicesBufferName = "_SceneSpatialVisibleIndices";
        /// <summary>
        /// Matrix4x4 is 64 bytes and each of the three Vector4 fields is 16 bytes, so 64 + 48 =
        /// 112. The constructor checks that GpuInstanceData marshals to exactly this size.
        /// </summary>
        public const int InstanceStride = 112;
        /// <summary>
        /// The two URP source shaders below are the only non-native shaders that
        /// CanCreateRuntimeMaterial will convert. Names are compared ordinally, so they must match
        /// exactly.
        /// </summary>
        public const string UrpLitShaderName = "Universal Render Pipeline/Lit";
        public const string UrpUnlitShaderName = "Universal Render Pipeline/Unlit";
        /// <summary>
        /// Replacement shaders passed to the constructor must carry these exact names, or
        /// ValidateReplacementShader rejects them.
        /// </summary>
        public const string GpuLitShaderName = "VContainer/Scene Spatial/GPU Driven Lit";
        public const string GpuUnlitShaderName = "VContainer/Scene Spatial/GPU Driven Unlit";
        /// <summary>
        /// Materials on this source shader are converted to the grass replacement, which is only
        /// possible when one was supplied.
        /// </summary>
        public const string GrassShaderName = "VContainer/GrassInstanced";
        public const string GpuGrassShaderName =
            "VContainer/Scene Spatial/GPU Driven Grass";

        /// <summary>
        /// The five uints are index count, instance count, index start, base vertex and start
        /// instance, in the order RebuildGroup fills them.
        /// </summary>
        private const int IndirectArgumentCount = 5;
        /// <summary>
        /// This is byte offset 4, the second uint, which is the instance-count slot that
        /// GraphicsBuffer.CopyCount overwrites every frame.
        /// </summary>
        private const int IndirectInstanceCountByteOffset = sizeof(uint);
        /// <summary>
        /// CullGroup splits each group into dispatches so that no single Dispatch exceeds this many
        /// thread groups in X.
        /// </summary>
        private const int MaximumDispatchGroupsX = 65535;

        /// <summary>
        /// Property IDs are resolved once per type rather than hashing the names on every bind.
        /// </summary>
        private static readonly int InstancesBufferId = Shader.PropertyToID(
            InstancesBufferName);
        private static readonly int VisibleIndicesBufferId = Shader.PropertyToID(
            VisibleIndicesBufferName);
        private static readonly int CandidateOffsetId = Shader.PropertyToID(
            "_SceneSpatialCandidateOffset");
        private static readonly int CandidateCountId = Shader.PropertyToID(
            "_SceneSpatialCandidateCount");
        private static readonly int FrustumPlanesId = Shader.PropertyToID(
            "_SceneSpatialFrustumPlanes");
        private static readonly int CameraPositionId = Shader.PropertyToID(
            "_SceneSpatialCameraPosition");
        private static readonly int LodParamsId = Shader.PropertyToID(
            "_SceneSpatialLodParams");
        private static readonly int FrustumPaddingId = Shader.PropertyToID(
            "_SceneSpatialFrustumPadding");

        /// <summary>
        /// The manifest is held for the backend's lifetime; render key, resource and prototype ids
        /// index its arrays directly, which ValidateManifest guarantees.
        /// </summary>
        private readonly SceneSpatialWorldManifest _manifest;
        private readonly ComputeShader _cullingShader;
        private readonly Shader _litReplacementShader;
        private readonly Shader _unlitReplacementShader;
        private readonly Shader _grassReplacementShader;
        /// <summary>
        /// This value is at least 1. Render keys with fewer resident candidates than this are not
        /// drawn here; see ShouldRenderOnGpu.
        /// </summary>
        private readonly int _minimumGpuInstanceCount;
        private readonly int _cullingKernel;
        /// <summary>
        /// This is the X thread count of the culling kernel, between 1 and 1024, and it is used to
        /// size dispatches.
        /// </summary>
        private readonly int _threadGroupSizeX;
        /// <summary>
        /// Entries are indexed by ResourceId and stay null while no resident page has acquired that
        /// resource.
        /// </summary>
        private readonly ResourceRuntime[] _resources;
        /// <summary>
        /// Entries are indexed by RenderKeyId, with one group per manifest render key, created in
        /// the constructor and never replaced.
        /// </summary>
        private readonly RenderGroup[] _groups;
        /// <summary>
        /// Entries start as Unknown (the enum's zero value). They are set to Unsupported in the
        /// constructor when the descriptor fails, or resolved from a page's material in
        /// ResolvePageRenderKeySupport.
        /// </summary>
        private readonly RenderKeySupportState[] _renderKeySupport;
        /// <summary>
        /// An entry holds the failure reason for an Unsupported key and stays null for Supported or
        /// still Unknown keys.
        /// </summary>
        private readonly string[] _renderKeySupportReasons;
        private bool _disposed;

        /// <summary>
        /// This records what each resident page acquired, so RemovePage and re-adding a page can
        /// undo exactly those groups and resource references.
        /// </summary>
        private readonly Dictionary<Vector2Int, PageContext> _pages =
            new Dictionary<Vector2Int, PageContext>();
        /// <summary>
        /// The plane arrays are reused every frame to avoid per-frame allocation. The Vector4 form
        /// packs the plane normal into xyz and the distance into w.
        /// </summary>
        private readonly Plane[] _frustumPlanes = new Plane[6];
        private readonly Vector4[] _frustumPlaneVectors = new Vector4[6];
        /// <summary>
        /// This list is reused by RebuildGroup to concatenate every page's records before uploading
        /// them.
        /// </summary>
        private readonly List<GpuInstanceData> _uploadScratch =
            new List<GpuInstanceData>();

        /// <summary>
        /// Validation runs before any field is assigned, so a throwing constructor leaves nothing
        /// allocated. An unsupported device gives NotSupportedException, a bad argument gives
        /// ArgumentException, and a record layout mismatch gives InvalidOperationException.
        /// </summary>
        public SceneSpatialGpuDrivenRenderBackend(
            SceneSpatialWorldManifest manifest,
            ComputeShader cullingShader,
            Shader litReplacementShader,
            Shader unlitReplacementShader,
            int minimumGpuInstanceCount = 1,
            Shader grassReplacementShader = null)
        {
            string hardwareError;
            if (!IsHardwareSupported(out hardwareError))
            {
                throw new NotSupportedException(hardwareError);
            }

            string manifestError;
            if (!ValidateManifest(manifest, out manifestError))
            {
                throw new ArgumentException(manifestError, nameof(manifest));
            }

            int kernel;
            int threadGroupSizeX;
            string kernelError;
            if (!ValidateComputeShader(
                cullingShader,
                out kernel,
                out threadGroupSizeX,
                out kernelError))
            {
                throw new ArgumentException(kernelError, nameof(cullingShader));
            }

            // Marshal.SizeOf reports the sequential layout of the struct. If a field is added or
            // reordered so the size differs from 112, construction fails instead of uploading
            // misaligned records.
            var instancePayloadSize = Marshal.SizeOf(typeof(GpuInstanceData));
            if (instancePayloadSize != InstanceStride)
            {
                throw new InvalidOperationException(
                    "Scene Spatial GPU instance layout does not match the " +
                    $"{InstanceStride}-byte shader contract.");
            }

            string litError;
            if (!ValidateReplacementShader(
                litReplacementShader,
                GpuLitShaderName,
                out litError))
            {
                throw new ArgumentException(
                    litError,
                    nameof(litReplacementShader));
            }

            string unlitError;
            if (!ValidateReplacementShader(
                unlitReplacementShader,
                GpuUnlitShaderName,
                out unlitError))
            {
                throw new ArgumentException(
                    unlitError,
                    nameof(unlitReplacementShader));
            }

            // The grass shader is optional. When it is null, grass source materials later resolve
            // as Unsupported in CanCreateRuntimeMaterial instead of failing here.
            if (grassReplacementShader != null)
            {
                string grassError;
                if (!ValidateReplacementShader(
                        grassReplacementShader,
                        GpuGrassShaderName,
                        out grassError))
                {
                    throw new ArgumentException(
                        grassError,
                        nameof(grassReplacementShader));
                }
            }

            _manifest = manifest;
            _cullingShader = cullingShader;
            _litReplacementShader = litReplacementShader;
            _unlitReplacementShader = unlitReplacementShader;
            _grassReplacementShader = grassReplacementShader;
            // A minimum of 0 or a negative value becomes 1, so a render key with no candidates is
            // never drawn.
            _minimumGpuInstanceCount = Math.Max(1, minimumGpuInstanceCount);
            _cullingKernel = kernel;
            _threadGroupSizeX = threadGroupSizeX;
            _resources = new ResourceRuntime[manifest.Resources.Length];
            _groups = new RenderGroup[manifest.RenderKeys.Length];
            _renderKeySupport =
                new RenderKeySupportState[manifest.RenderKeys.Length];
            _renderKeySupportReasons = new string[manifest.RenderKeys.Length];

            // Descriptor-level problems such as lightmaps, probes or two-sided shadows are known
            // up front and mark the key Unsupported at once. Material-dependent support stays
            // Unknown until a page supplies the material.
            for (var i = 0; i < _groups.Length; i++)
            {
                _groups[i] = new RenderGroup(manifest.RenderKeys[i]);

                string supportError;
                if (!ValidateRenderKeyCompatibility(
                        manifest.RenderKeys[i],
                        out supportError))
                {
                    _renderKeySupport[i] = RenderKeySupportState.Unsupported;
                    _renderKeySupportReasons[i] = supportError;
                }
            }
        }

        public SceneSpatialRenderBackendKind Kind =>
            SceneSpatialRenderBackendKind.GpuDriven;

        /// <summary>
        /// Each Render call first resets this to hold only ResidentPages. Draw and instance counts
        /// appear only when the render loop finishes.
        /// </summary>
        public SceneSpatialRenderStats LastFrameStats { get; private set; }

        public int RenderKeyCount => _renderKeySupport.Length;

        /// <summary>
        /// This increments once each time a key moves from Unknown to resolved during AddPage. It
        /// does not change otherwise.
        /// </summary>
        public int RenderKeySupportRevision { get; private set; }

        public int MinimumGpuInstanceCount => _minimumGpuInstanceCount;

        /// <summary>
        /// Both Unknown and Unsupported return false, so a key never seen on a page is not treated
        /// as drawable.
        /// </summary>
        public bool IsRenderKeySupported(int renderKeyId)
        {
            ValidateRenderKeyId(renderKeyId);
            return _renderKeySupport[renderKeyId] ==
                   RenderKeySupportState.Supported;
        }

        /// <summary>
        /// This returns true for both Supported and Unsupported, and false only while the key is
        /// still Unknown.
        /// </summary>
        public bool IsRenderKeySupportResolved(int renderKeyId)
        {
            ValidateRenderKeyId(renderKeyId);
            return _renderKeySupport[renderKeyId] !=
                   RenderKeySupportState.Unknown;
        }

        /// <summary>
        /// Both support and a resident candidate count are required. For example, with a minimum of
        /// 64, a supported key with 40 resident candidates returns false and Render skips it.
        /// </summary>
        public bool ShouldRenderOnGpu(int renderKeyId)
        {
            ValidateRenderKeyId(renderKeyId);
            return IsRenderKeySupported(renderKeyId) &&
                   _groups[renderKeyId].CandidateCount >=
                       _minimumGpuInstanceCount;
        }

        /// <summary>
        /// A Supported key yields an empty string. An Unsupported key yields its stored reason. An
        /// Unknown key has a null reason, so the fallback message is returned.
        /// </summary>
        public string GetRenderKeySupportReason(int renderKeyId)
        {
            ValidateRenderKeyId(renderKeyId);
            return _renderKeySupport[renderKeyId] ==
                   RenderKeySupportState.Supported
                ? string.Empty
                : _renderKeySupportReasons[renderKeyId] ??
                  "The RenderKey has not been resolved from a resident page.";
        }

        /// <summary>
        /// This returns a snapshot; later page loads that resolve more keys do not update an array
        /// already returned.
        /// </summary>
        public bool[] CreateRenderKeySupportMask()
        {
            var mask = new bool[_renderKeySupport.Length];
            for (var i = 0; i < mask.Length; i++)
            {
                mask[i] = IsRenderKeySupported(i);
            }

            return mask;
        }

        /// <summary>
        /// The policy check comes first, so its message is reported even if indirect argument
        /// buffers are also missing.
        /// </summary>
        public static bool IsHardwareSupported(out string error)
        {
            if (!SceneSpatialRenderBackendPolicy.IsGpuDrivenHardwareCapable())
            {
                error =
                    "The current graphics device does not meet the Scene " +
                    "Spatial GPU driven requirements.";
                return false;
            }

            if (!SystemInfo.supportsIndirectArgumentsBuffer)
            {
                error =
                    "The current graphics device does not support indirect " +
                    "argument buffers.";
                return false;
            }

            error = null;
            return true;
        }

        /// <summary>
        /// Only version 2 is accepted. Every id is checked to equal its array index, because the
        /// backend indexes resources, render keys and prototypes by id with no lookup.
        /// </summary>
        public static bool ValidateManifest(
            SceneSpatialWorldManifest manifest,
            out string error)
        {
            if (manifest == null)
            {
                error = "Scene Spatial manifest is null.";
                return false;
            }

            if (manifest.Version != 2)
            {
                error =
                    "Unsupported Scene Spatial manifest version " +
                    $"{manifest.Version}.";
                return false;
            }

            if (manifest.Pages == null ||
                manifest.Resources == null ||
                manifest.Prototypes == null ||
                manifest.RenderKeys == null)
            {
                error = "Scene Spatial manifest arrays must not be null.";
                return false;
            }

            // Storing each resource at its own id lets _resources[ResourceId] and the
            // RenderKey.ResourceId checks below work as plain array indexing.
            for (var resourceId = 0; resourceId < manifest.Resources.Length; resourceId++)
            {
                if (manifest.Resources[resourceId].ResourceId != resourceId)
                {
                    error =
                        $"Resource {resourceId} is not stored at its " +
                        "ResourceId.";
                    return false;
                }
            }

            // The layer must be between 0 and 31 because Render tests it with 1 << Layer against
            // the camera's 32-bit culling mask.
            for (var renderKeyId = 0; renderKeyId < manifest.RenderKeys.Length; renderKeyId++)
            {
                var renderKey = manifest.RenderKeys[renderKeyId];
                if (renderKey.RenderKeyId != renderKeyId ||
                    renderKey.ResourceId < 0 ||
                    renderKey.ResourceId >= manifest.Resources.Length ||
                    renderKey.SubMeshIndex < 0 ||
                    renderKey.Layer < 0 ||
                    renderKey.Layer > 31)
                {
                    error =
                        $"RenderKey {renderKeyId} contains an invalid id, " +
                        "resource, submesh, or layer.";
                    return false;
                }
            }

            for (var prototypeId = 0; prototypeId < manifest.Prototypes.Length; prototypeId++)
            {
                var prototype = manifest.Prototypes[prototypeId];
                if (prototype.PrototypeId != prototypeId ||
                    prototype.Lods == null ||
                    prototype.Lods.Length == 0)
                {
                    error =
                        $"Prototype {prototypeId} has an invalid id or " +
                        "no LODs.";
                    return false;
                }

                // Any fade mode or animated cross-fade is rejected, because instance records carry
                // only a hard LOD band.
                if (prototype.LodFadeMode != LODFadeMode.None ||
                    prototype.AnimateCrossFading)
                {
                    error =
                        $"Prototype {prototypeId} requires LOD fading, " +
                        "which is not part of the GPU shader contract.";
                    return false;
                }

                if (!IsFinite(prototype.LodSize))
                {
                    error =
                        $"Prototype {prototypeId} has an invalid LOD " +
                        "size.";
                    return false;
                }

                // Thresholds must be finite, non-negative and non-increasing. For example, 0.6,
                // 0.3, 0.1 passes and equal neighbours pass, but 0.3 then 0.6 fails because 0.6 is
                // greater than the previous 0.3.
                var previousThreshold = float.MaxValue;
                for (var lodIndex = 0; lodIndex < prototype.Lods.Length; lodIndex++)
                {
                    var lod = prototype.Lods[lodIndex];
                    var threshold = lod.ScreenRelativeTransitionHeight;
                    if (lod.Parts == null ||
                        !IsFinite(threshold) ||
                        threshold < 0f ||
                        threshold > previousThreshold)
                    {
                        error =
                            $"Prototype {prototypeId} LOD {lodIndex} " +
                            "has invalid parts or transition ordering.";
                        return false;
                    }

                    for (var partIndex = 0; partIndex < lod.Parts.Length; partIndex++)
                    {
                        var renderKeyId = lod.Parts[partIndex].RenderKeyId;
                        if (renderKeyId < 0 ||
                            renderKeyId >= manifest.RenderKeys.Length)
                        {
                            error =
                                $"Prototype {prototypeId} LOD " +
                                $"{lodIndex} part {partIndex} has an invalid " +
                                "RenderKeyId.";
                            return false;
                        }
                    }

                    // The threshold is carried forward so the next LOD is compared against this
                    // one. BuildPageRecords uses the same pairing to form each LOD's band.
                    previousThreshold = threshold;
                }
            }

            error = null;
            return true;
        }

        /// <summary>
        /// Rejects render state that cannot be represented by the split GPU
        /// forward/shadow passes without changing visibility or shading.
        /// </summary>
        public static bool ValidateRenderKeyCompatibility(
            SceneSpatialRenderKeyDescriptor key,
            out string error)
        {
            // Each check reads only the descriptor, so the result is fixed per key and the
            // constructor can evaluate it once.
            if (key.LightmapPolicy != SceneSpatialLightmapPolicy.None)
            {
                error =
                    $"RenderKey {key.RenderKeyId} requires " +
                    $"{key.LightmapPolicy} lighting, which is not part " +
                    "of the GPU instance contract.";
                return false;
            }

            if (key.LightProbeUsage != LightProbeUsage.Off)
            {
                error =
                    $"RenderKey {key.RenderKeyId} requires per-instance " +
                    "light probes, which the GPU backend cannot preserve.";
                return false;
            }

            if (key.ReflectionProbeUsage != ReflectionProbeUsage.Off)
            {
                error =
                    $"RenderKey {key.RenderKeyId} requires per-instance " +
                    "reflection probes, which the GPU backend cannot preserve.";
                return false;
            }

            // Off, On and ShadowsOnly pass; only TwoSided is rejected here.
            if (key.ShadowCastingMode == ShadowCastingMode.TwoSided)
            {
                error =
                    $"RenderKey {key.RenderKeyId} requires two-sided " +
                    "shadows. The split GPU forward/shadow path cannot " +
                    "preserve that raster state safely.";
                return false;
            }

            error = null;
            return true;
        }

        /// <summary>
        /// This overload discards which render key failed.
        /// </summary>
        public static bool ValidatePageCompatibility(
            SceneSpatialPageAsset asset,
            SceneSpatialWorldManifest manifest,
            out string error)
        {
            int renderKeyId;
            return ValidatePageCompatibility(
                asset,
                manifest,
                out renderKeyId,
                out error);
        }

        /// <summary>
        /// This check is stricter than AddPage. Every render key reachable from any LOD of any
        /// cluster in the page must already use a GPU-native material, whereas AddPage also accepts
        /// URP materials it can convert. incompatibleRenderKeyId stays -1 unless a specific key
        /// caused the failure.
        /// </summary>
        public static bool ValidatePageCompatibility(
            SceneSpatialPageAsset asset,
            SceneSpatialWorldManifest manifest,
            out int incompatibleRenderKeyId,
            out string error)
        {
            incompatibleRenderKeyId = -1;
            if (!ValidateManifest(manifest, out error))
            {
                return false;
            }

            if (asset == null || asset.Data == null)
            {
                error = "Scene Spatial page asset or data is null.";
                return false;
            }

            if (!SceneSpatialPageResourceValidator.Validate(
                asset.Data,
                asset.Resources,
                manifest,
                out error))
            {
                return false;
            }

            // Keys from every LOD are collected, not only the LODs likely to be visible, because
            // the GPU selects the LOD per instance at cull time.
            var usedRenderKeyIds = new HashSet<int>();
            var clusters = asset.Data.Clusters;
            for (var i = 0; i < clusters.Length; i++)
            {
                var prototype = manifest.Prototypes[clusters[i].PrototypeId];
                for (var lodIndex = 0; lodIndex < prototype.Lods.Length; lodIndex++)
                {
                    var parts = prototype.Lods[lodIndex].Parts;
                    for (var partIndex = 0; partIndex < parts.Length; partIndex++)
                    {
                        usedRenderKeyIds.Add(parts[partIndex].RenderKeyId);
                    }
                }
            }

            // The keys come from a HashSet, so when several keys fail, which one is reported is
            // not fixed.
            foreach (var renderKeyId in usedRenderKeyIds)
            {
                var renderKey = manifest.RenderKeys[renderKeyId];
                SceneSpatialPageResourceBinding binding;
                if (!asset.TryGetResource(
                    renderKey.ResourceId,
                    out binding))
                {
                    incompatibleRenderKeyId = renderKeyId;
                    error =
                        $"RenderKey {renderKeyId} has no page binding for " +
                        $"resource {renderKey.ResourceId}.";
                    return false;
                }

                // A submesh index at or past the mesh's subMeshCount is rejected here.
                // RebuildGroup and Render would otherwise read index ranges that do not exist.
                if (binding.Mesh == null ||
                    renderKey.SubMeshIndex >= binding.Mesh.subMeshCount)
                {
                    incompatibleRenderKeyId = renderKeyId;
                    error =
                        $"RenderKey {renderKeyId} references missing mesh " +
                        "data or an invalid submesh.";
                    return false;
                }

                string materialError;
                if (!IsMaterialCompatible(binding.Material, out materialError))
                {
                    incompatibleRenderKeyId = renderKeyId;
                    error =
                        $"RenderKey {renderKeyId} is not GPU compatible: " +
                        materialError;
                    return false;
                }
            }

            error = null;
            return true;
        }

        /// <summary>
        /// There are four checks in order: the material and shader exist, the device supports the
        /// shader, the contract marker is set, and the forward pass exists.
        /// </summary>
        public static bool IsMaterialCompatible(
            Material material,
            out string error)
        {
            if (material == null || material.shader == null)
            {
                error = "The material or its shader is missing.";
                return false;
            }

            if (!material.shader.isSupported)
            {
                error =
                    $"Shader '{material.shader.name}' is not supported " +
                    "on the current graphics device.";
                return false;
            }

            // A missing property and a stored value below 0.5 both fail. For example, 0 fails and
            // 1 passes.
            if (!material.HasProperty(MaterialContractProperty) ||
                material.GetFloat(MaterialContractProperty) < 0.5f)
            {
                error =
                    $"Material '{material.name}' does not declare the " +
                    "_SceneSpatialGpuDrivenContract marker.";
                return false;
            }

            if (material.FindPass(MaterialForwardPass) < 0)
            {
                error =
                    $"Material '{material.name}' has no " +
                    $"{MaterialForwardPass} pass.";
                return false;
            }

            error = null;
            return true;
        }

        /// <summary>
        /// The steps run in order: validate, resolve key support, build records, drop any previous
        /// page at the same coordinate, acquire resources, register records per group, and finally
        /// register the page. Any failure before the old page is removed leaves that page resident.
        /// </summary>
        public bool AddPage(
            SceneSpatialPageAsset asset,
            SceneSpatialPageRuntime runtime,
            out string error)
        {
            if (_disposed)
            {
                error = "The Scene Spatial GPU backend is disposed.";
                return false;
            }

            if (asset == null || runtime == null || !runtime.IsLoaded)
            {
                error =
                    "A loaded page asset and runtime are required.";
                return false;
            }

            // The runtime must hold this very data instance, not an equal copy.
            if (!ReferenceEquals(runtime.Data, asset.Data))
            {
                error =
                    "The page runtime does not own the supplied page data.";
                return false;
            }

            if (!SceneSpatialPageResourceValidator.Validate(
                asset.Data,
                asset.Resources,
                _manifest,
                out error))
            {
                return false;
            }

            // Support must be resolved first, because BuildPageRecords skips every part whose key
            // is not Supported.
            if (!ResolvePageRenderKeySupport(asset, out error))
            {
                return false;
            }

            // BuildPageRecords can throw on a checked overflow or an out-of-range instance index.
            // That is reported as a failed add, and the existing page stays untouched.
            Dictionary<int, GpuInstanceData[]> recordsByRenderKey;
            try
            {
                recordsByRenderKey = BuildPageRecords(asset.Data);
            }
            catch (Exception exception)
            {
                error =
                    "Failed to build GPU records for page " +
                    $"{asset.Data.PageCoord}: {exception.Message}";
                return false;
            }

            var pageCoord = asset.Data.PageCoord;
            // The old page is released before new references are taken. If it was the only user of
            // a resource, that material is destroyed here and created again below.
            RemovePage(pageCoord);

            // Only resources of keys that produced at least one record are acquired. Unsupported
            // keys yield no records, so their materials are never converted.
            var resourceIdsNeeded = new HashSet<int>();
            foreach (var renderKeyId in recordsByRenderKey.Keys)
            {
                resourceIdsNeeded.Add(
                    _manifest.RenderKeys[renderKeyId].ResourceId);
            }

            var context = new PageContext
            {
                ResourceIds = new int[resourceIdsNeeded.Count],
                RenderKeyIds = new int[recordsByRenderKey.Count]
            };
            var acquiredResourceCount = 0;
            var preparedRenderKeyCount = 0;

            try
            {
                // Acquisition follows the page's own binding order. Each acquired id is recorded
                // at once, so a throw partway through knows exactly how many references to return.
                for (var i = 0; i < asset.Resources.Length; i++)
                {
                    var binding = asset.Resources[i];
                    if (!resourceIdsNeeded.Contains(binding.ResourceId))
                    {
                        continue;
                    }

                    AcquireResource(binding);
                    context.ResourceIds[acquiredResourceCount] =
                        binding.ResourceId;
                    acquiredResourceCount++;
                }

                // SetPage marks each touched group dirty, so the next Render re-uploads its
                // buffers.
                foreach (var pair in recordsByRenderKey)
                {
                    _groups[pair.Key].SetPage(pageCoord, pair.Value);
                    context.RenderKeyIds[preparedRenderKeyCount++] = pair.Key;
                }

                // The page is registered only after every step has succeeded. On failure, _pages
                // never mentions it, and the catch block below undoes the partial work.
                _pages.Add(pageCoord, context);
                error = null;
                return true;
            }
            catch (Exception exception)
            {
                // The rollback removes the group records that were added and releases only the
                // resource references taken so far, using the two counters.
                for (var i = 0; i < preparedRenderKeyCount; i++)
                {
                    _groups[context.RenderKeyIds[i]].RemovePage(pageCoord);
                }

                for (var i = 0; i < acquiredResourceCount; i++)
                {
                    ReleaseResource(context.ResourceIds[i]);
                }

                error =
                    $"Failed to prepare GPU page {pageCoord}: " +
                    exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Unknown coordinates are ignored. Each group the page touched drops its records and frees
        /// its GPU buffers if no candidates remain. Each acquired resource loses one reference, and
        /// its material is destroyed at zero.
        /// </summary>
        public void RemovePage(Vector2Int pageCoord)
        {
            PageContext context;
            if (!_pages.TryGetValue(pageCoord, out context))
            {
                return;
            }

            _pages.Remove(pageCoord);
            for (var i = 0; i < context.RenderKeyIds.Length; i++)
            {
                _groups[context.RenderKeyIds[i]].RemovePage(pageCoord);
            }

            for (var i = 0; i < context.ResourceIds.Length; i++)
            {
                ReleaseResource(context.ResourceIds[i]);
            }
        }

        public void Render(Camera camera)
        {
            // Stats are published before any early return, so a skipped frame still reports the
            // resident page count with zero draws.
            var stats = new SceneSpatialRenderStats
            {
                ResidentPages = _pages.Count
            };
            LastFrameStats = stats;

            if (_disposed || camera == null || !camera.isActiveAndEnabled)
            {
                return;
            }

            try
            {
                // Camera-wide planes and LOD parameters are set once on the shared compute shader.
                // CullGroup then sets only per-group bindings and padding.
                SetFrameCullingParameters(camera);
                var shadowSettings =
                    SceneSpatialShadowSettingsResolver.Resolve(camera);
                for (var renderKeyId = 0; renderKeyId < _groups.Length; renderKeyId++)
                {
                    var group = _groups[renderKeyId];
                    // The group is skipped when it is ineligible or its layer bit is clear. For
                    // example, layer 8 tests mask bit 256.
                    if (!ShouldRenderOnGpu(renderKeyId) ||
                        (camera.cullingMask &
                         (1 << group.Descriptor.Layer)) == 0)
                    {
                        continue;
                    }

                    // Eligible keys have at least one resident candidate, so a missing resource or
                    // mesh means the shared state is inconsistent. The exception propagates to the
                    // caller.
                    var resource = _resources[group.Descriptor.ResourceId];
                    if (resource == null ||
                        resource.Mesh == null ||
                        resource.Material == null)
                    {
                        throw new InvalidOperationException(
                            $"RenderKey {renderKeyId} has no resident GPU " +
                            "resource.");
                    }

                    if (group.Descriptor.SubMeshIndex >=
                        resource.Mesh.subMeshCount)
                    {
                        throw new InvalidOperationException(
                            $"RenderKey {renderKeyId} references invalid " +
                            "submesh data.");
                    }

                    // Buffers are rebuilt lazily, only after SetPage or RemovePage changed this
                    // group's records since its last upload.
                    if (group.Dirty)
                    {
                        RebuildGroup(group, resource.Mesh);
                    }

                    // The forward draw runs for Off and On casting modes. ShadowsOnly groups have
                    // no forward buffers at all, so it is skipped for them.
                    if (group.Descriptor.ShadowCastingMode !=
                        ShadowCastingMode.ShadowsOnly)
                    {
                        // The forward list is culled with zero frustum padding.
                        CullGroup(
                            group,
                            group.VisibleIndicesBuffer,
                            0f);
                        // The append counter is copied into the instance-count slot of the
                        // arguments, so the draw uses the GPU-side visible count without any CPU
                        // readback.
                        GraphicsBuffer.CopyCount(
                            group.VisibleIndicesBuffer,
                            group.IndirectArgumentsBuffer,
                            IndirectInstanceCountByteOffset);

                        // The forward draw casts no shadows itself, because shadows come from the
                        // separate shadow draw, which has its own culled index list.
                        var renderParams = new RenderParams(resource.Material)
                        {
                            worldBounds = group.DrawBounds,
                            matProps = group.Properties,
                            shadowCastingMode = ShadowCastingMode.Off,
                            receiveShadows = group.Descriptor.ReceiveShadows,
                            layer = group.Descriptor.Layer,
                            camera = camera,
                            lightProbeUsage = group.Descriptor.LightProbeUsage,
                            reflectionProbeUsage =
                                group.Descriptor.ReflectionProbeUsage,
                            renderingLayerMask =
                                group.Descriptor.RendererFlags
                        };

                        Graphics.RenderMeshIndirect(
                            in renderParams,
                            resource.Mesh,
                            group.IndirectArgumentsBuffer,
                            1,
                            0);
                        stats.DrawCalls++;
                    }

                    // A shadow draw happens for On and ShadowsOnly, and only when the resolved
                    // shadow settings are enabled for this camera.
                    if (group.Descriptor.ShadowCastingMode !=
                            ShadowCastingMode.Off &&
                        shadowSettings.Enabled)
                    {
                        // Shadow culling writes into its own index buffer, with the resolved
                        // shadow distance as padding, so it never overwrites the forward list
                        // drawn above.
                        CullGroup(
                            group,
                            group.ShadowVisibleIndicesBuffer,
                            shadowSettings.Distance);
                        GraphicsBuffer.CopyCount(
                            group.ShadowVisibleIndicesBuffer,
                            group.ShadowIndirectArgumentsBuffer,
                            IndirectInstanceCountByteOffset);

                        // The shadow draw uses ShadowsOnly and turns receiving shadows and probes
                        // off, because it contributes only to shadow maps.
                        var renderParams = new RenderParams(resource.Material)
                        {
                            worldBounds = group.DrawBounds,
                            matProps = group.ShadowProperties,
                            shadowCastingMode = ShadowCastingMode.ShadowsOnly,
                            receiveShadows = false,
                            layer = group.Descriptor.Layer,
                            camera = camera,
                            lightProbeUsage = LightProbeUsage.Off,
                            reflectionProbeUsage = ReflectionProbeUsage.Off,
                            renderingLayerMask =
                                group.Descriptor.RendererFlags
                        };

                        Graphics.RenderMeshIndirect(
                            in renderParams,
                            resource.Mesh,
                            group.ShadowIndirectArgumentsBuffer,
                            1,
                            0);
                        stats.DrawCalls++;
                    }

                    // This counts resident candidates, not visible ones, because the culled counts
                    // stay on the GPU.
                    stats.SubmittedInstances += group.CandidateCount;
                }

                // Full stats replace the initial ones only after every group has been submitted.
                LastFrameStats = stats;
            }
            finally
            {
            }
        }

        /// <summary>
        /// A second call does nothing. Pages are cleared without per-page release, because every
        /// group buffer and runtime material is freed directly below.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _pages.Clear();

            // Drop every associated buffer before destroying the materials it
            // references.
            for (var i = 0; i < _groups.Length; i++)
            {
                _groups[i].Dispose();
            }

            for (var i = 0; i < _resources.Length; i++)
            {
                var resource = _resources[i];
                if (resource == null)
                {
                    continue;
                }

                DestroyMaterial(resource.Material);
                _resources[i] = null;
            }

            // Afterwards AddPage refuses new pages and Render returns at once, because _disposed
            // is set.
            _uploadScratch.Clear();
            LastFrameStats = default(SceneSpatialRenderStats);
        }

        /// <summary>
        /// The kernel must exist and have a one-dimensional group of 1 to 1024 threads. For
        /// example, numthreads(64,1,1) passes, while (8,8,1) fails because sizeY is not 1.
        /// </summary>
        private static bool ValidateComputeShader(
            ComputeShader shader,
            out int kernel,
            out int threadGroupSizeX,
            out string error)
        {
            kernel = -1;
            threadGroupSizeX = 0;

            if (shader == null)
            {
                error = "Scene Spatial GPU culling shader is null.";
                return false;
            }

            if (!shader.HasKernel(CullingKernelName))
            {
                error =
                    $"Compute shader '{shader.name}' has no " +
                    $"{CullingKernelName} kernel.";
                return false;
            }

            try
            {
                kernel = shader.FindKernel(CullingKernelName);
                uint sizeX;
                uint sizeY;
                uint sizeZ;
                shader.GetKernelThreadGroupSizes(
                    kernel,
                    out sizeX,
                    out sizeY,
                    out sizeZ);
                if (sizeX == 0u ||
                    sizeX > 1024u ||
                    sizeY != 1u ||
                    sizeZ != 1u)
                {
                    error =
                        $"Compute kernel {CullingKernelName} must use a " +
                        "one-dimensional thread group of 1..1024 threads.";
                    return false;
                }

                // The size is already limited to 1024, so the checked cast cannot overflow.
                threadGroupSizeX = checked((int)sizeX);
                error = null;
                return true;
            }
            catch (Exception exception)
            {
                error =
                    "Failed to inspect the Scene Spatial culling kernel: " +
                    exception.Message;
                return false;
            }
        }

        private bool ResolvePageRenderKeySupport(
            SceneSpatialPageAsset asset,
            out string error)
        {
            // Resolve only RenderKeys used by this page. The result is stable
            // for the shared material/mesh source and is retained across page
            // transitions, avoiding repeated draw-time shader validation.
            var usedRenderKeyIds = new HashSet<int>();
            var clusters = asset.Data.Clusters;
            for (var i = 0; i < clusters.Length; i++)
            {
                var prototype = _manifest.Prototypes[clusters[i].PrototypeId];
                for (var lodIndex = 0; lodIndex < prototype.Lods.Length; lodIndex++)
                {
                    var parts = prototype.Lods[lodIndex].Parts;
                    for (var partIndex = 0; partIndex < parts.Length; partIndex++)
                    {
                        usedRenderKeyIds.Add(parts[partIndex].RenderKeyId);
                    }
                }
            }

            // Keys already Unsupported, including those rejected by their descriptor in the
            // constructor, are left as they are and never re-examined.
            foreach (var renderKeyId in usedRenderKeyIds)
            {
                if (_renderKeySupport[renderKeyId] ==
                    RenderKeySupportState.Unsupported)
                {
                    continue;
                }

                var renderKey = _manifest.RenderKeys[renderKeyId];
                SceneSpatialPageResourceBinding binding;
                if (!asset.TryGetResource(renderKey.ResourceId, out binding))
                {
                    error =
                        $"RenderKey {renderKeyId} has no page binding for " +
                        $"resource {renderKey.ResourceId}.";
                    return false;
                }

                // Support depends on whether this page's bound material is native or convertible,
                // not on the descriptor.
                var canCreate = CanCreateRuntimeMaterial(
                    binding.Material,
                    out string reason);
                var resolved = canCreate
                    ? RenderKeySupportState.Supported
                    : RenderKeySupportState.Unsupported;

                // The first page to use an Unknown key fixes its state and bumps the revision.
                if (_renderKeySupport[renderKeyId] ==
                    RenderKeySupportState.Unknown)
                {
                    _renderKeySupport[renderKeyId] = resolved;
                    _renderKeySupportReasons[renderKeyId] =
                        canCreate ? null : reason;
                    RenderKeySupportRevision++;
                }
                else if (_renderKeySupport[renderKeyId] != resolved)
                {
                    error =
                        $"RenderKey {renderKeyId} resolved to inconsistent " +
                        "material compatibility across pages.";
                    return false;
                }
            }

            error = null;
            return true;
        }

        private static bool ValidateReplacementShader(
            Shader shader,
            string expectedName,
            out string error)
        {
            // The name must match exactly before any material is made from the shader.
            if (shader == null)
            {
                error =
                    $"Required replacement shader '{expectedName}' is " +
                    "null.";
                return false;
            }

            if (!string.Equals(
                shader.name,
                expectedName,
                StringComparison.Ordinal))
            {
                error =
                    $"Replacement shader '{shader.name}' must be " +
                    $"'{expectedName}'.";
                return false;
            }

            Material probeMaterial = null;
            try
            {
                // A throwaway material lets the contract and pass checks run against the shader.
                // The finally block destroys it on success, failure and throw alike.
                probeMaterial = new Material(shader);
                return IsMaterialCompatible(probeMaterial, out error);
            }
            catch (Exception exception)
            {
                error =
                    $"Failed to inspect replacement shader '{expectedName}': " +
                    exception.Message;
                return false;
            }
            finally
            {
                DestroyMaterial(probeMaterial);
            }
        }

        /// <summary>
        /// Indicates whether a source page material can be converted to a GPU
        /// draw without changing its visible material semantics.
        /// </summary>
        private bool CanCreateRuntimeMaterial(
            Material source,
            out string error)
        {
            // Native GPU materials need no conversion. When this check fails, its error is
            // replaced by the checks below.
            if (IsMaterialCompatible(source, out error))
            {
                return true;
            }

            if (source == null || source.shader == null)
            {
                error = "The source material or its shader is missing.";
                return false;
            }

            var shaderName = source.shader.name;
            var isLit = string.Equals(
                shaderName,
                UrpLitShaderName,
                StringComparison.Ordinal);
            var isUnlit = string.Equals(
                shaderName,
                UrpUnlitShaderName,
                StringComparison.Ordinal);
            var isGrass = IsGrassSourceShader(shaderName);

            if (!isLit && !isUnlit && !isGrass)
            {
                error =
                    $"Material '{source.name}' uses unsupported shader " +
                    $"'{shaderName}'.";
                return false;
            }

            // For grass, only the render queue and the replacement's availability are checked.
            // Keywords are not inspected, because CreateRuntimeMaterial drops every grass keyword
            // except alpha test.
            if (isGrass)
            {
                if (source.renderQueue > 2500)
                {
                    error =
                        $"Grass material '{source.name}' is transparent or " +
                        "has an unsupported render queue.";
                    return false;
                }

                if (_grassReplacementShader == null ||
                    !_grassReplacementShader.isSupported)
                {
                    error =
                        $"GPU grass replacement for material '{source.name}'" +
                        " is not available on the current graphics device.";
                    return false;
                }

                error = null;
                return true;
            }

            // The material must declare _Surface and be opaque (a value below 0.5) with a queue of
            // at most 2500. For example, the alpha-test queue 2450 passes and 3000 fails.
            if (!source.HasProperty("_Surface") ||
                source.GetFloat("_Surface") >= 0.5f ||
                source.renderQueue > 2500)
            {
                error =
                    $"Material '{source.name}' is transparent or has an " +
                    "unsupported render queue.";
                return false;
            }

            if (isLit && source.IsKeywordEnabled("_PARALLAXMAP"))
            {
                error =
                    $"Material '{source.name}' uses parallax mapping, " +
                    "which the GPU replacement shader does not implement.";
                return false;
            }

            // Every enabled keyword must be convertible. Unlit sources may carry only
            // _ALPHATEST_ON.
            var keywords = source.shaderKeywords;
            for (var i = 0; i < keywords.Length; i++)
            {
                if (!IsSupportedSourceKeyword(keywords[i], isLit))
                {
                    error =
                        $"Material '{source.name}' uses unsupported " +
                        $"keyword '{keywords[i]}'.";
                    return false;
                }
            }

            // The replacement is chosen by source shader and must run on the current device.
            var replacement = isLit
                ? _litReplacementShader
                : _unlitReplacementShader;
            if (replacement == null || !replacement.isSupported)
            {
                error =
                    $"GPU replacement for material '{source.name}' is not " +
                    "available on the current graphics device.";
                return false;
            }

            error = null;
            return true;
        }

        /// <summary>
        /// Creates the runtime material used by the GPU draw. Native GPU
        /// materials are cloned unchanged; compatible URP materials are
        /// copied onto an equivalent GPU-native shader.
        /// </summary>
        private Material CreateRuntimeMaterial(Material source)
        {
            string error;
            // Native materials are cloned with instancing on, and their properties and keywords
            // are kept as they are.
            if (IsMaterialCompatible(source, out error))
            {
                var nativeClone = new Material(source);
                nativeClone.name =
                    source.name + " (Scene Spatial V2 GPU Runtime)";
                nativeClone.hideFlags = HideFlags.DontSave;
                nativeClone.enableInstancing = true;
                return nativeClone;
            }

            // This throws when conversion is impossible. AcquireResource calls it inside AddPage's
            // try block, so the add rolls back.
            if (!CanCreateRuntimeMaterial(source, out error))
            {
                throw new InvalidOperationException(error);
            }

            var isLit = string.Equals(
                source.shader.name,
                UrpLitShaderName,
                StringComparison.Ordinal);
            var isGrass = IsGrassSourceShader(source.shader.name);
            var replacement = isGrass
                ? _grassReplacementShader
                : isLit
                    ? _litReplacementShader
                    : _unlitReplacementShader;
            var material = new Material(replacement);
            material.name =
                source.name + " (Scene Spatial V2 GPU Runtime)";
            material.hideFlags = HideFlags.DontSave;

            // The properties are copied first, and the replacement shader is assigned again
            // afterwards. The contract marker is then forced to 1 so the final compatibility check
            // sees it.
            material.CopyPropertiesFromMaterial(source);
            material.shader = replacement;
            material.SetFloat(MaterialContractProperty, 1f);

            material.renderQueue = source.renderQueue;
            material.doubleSidedGI = source.doubleSidedGI;
            material.globalIlluminationFlags =
                source.globalIlluminationFlags;
            material.enableInstancing = true;

            // Only whitelisted keywords carry over. Grass sources carry none, and alpha test is
            // then set explicitly below.
            var supportedKeywords = new List<string>();
            if (!isGrass)
            {
                var keywords = source.shaderKeywords;
                for (var i = 0; i < keywords.Length; i++)
                {
                    if (IsSupportedSourceKeyword(keywords[i], isLit))
                    {
                        supportedKeywords.Add(keywords[i]);
                    }
                }
            }

            material.shaderKeywords = supportedKeywords.ToArray();
            // Grass always uses alpha test. URP sources get it when _AlphaClip is present and at
            // least 0.5.
            if (isGrass ||
                (source.HasProperty("_AlphaClip") &&
                 source.GetFloat("_AlphaClip") >= 0.5f))
            {
                material.EnableKeyword("_ALPHATEST_ON");
            }
            else
            {
                material.DisableKeyword("_ALPHATEST_ON");
            }

            // A final check confirms that the replacement declares the contract marker and forward
            // pass. A failing material is destroyed before the throw, so nothing is left behind.
            if (!IsMaterialCompatible(material, out error))
            {
                DestroyMaterial(material);
                throw new InvalidOperationException(error);
            }

            return material;
        }

        public static bool IsGrassSourceShader(string shaderName)
        {
            return string.Equals(
                shaderName,
                GrassShaderName,
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Recognizes only rendering keywords whose state can be expressed by
        /// the GPU replacement shaders.
        /// </summary>
        public static bool IsSupportedSourceKeyword(
            string keyword,
            bool isLit)
        {
            // Null or empty entries are ignored and accepted.
            if (string.IsNullOrEmpty(keyword))
            {
                return true;
            }

            if (string.Equals(
                keyword,
                "_ALPHATEST_ON",
                StringComparison.Ordinal))
            {
                return true;
            }

            // For unlit sources, nothing beyond alpha test is accepted.
            if (!isLit)
            {
                return false;
            }

            switch (keyword)
            {
                case "_SPECULARHIGHLIGHTS_OFF":
                case "_ENVIRONMENTREFLECTIONS_OFF":
                case "_SPECULAR_SETUP":
                case "_NORMALMAP":
                case "_DETAIL_MULX2":
                case "_DETAIL_SCALED":
                case "_EMISSION":
                case "_CLEARCOAT":
                case "_CLEARCOATMAP":
                case "_OCCLUSIONMAP":
                case "_SMOOTHNESS_TEXTURE_ALBEDO_CHANNEL_A":
                case "_METALLICSPECGLOSSMAP":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// This guards every public per-key query. Ids outside 0 to RenderKeyCount - 1 throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private void ValidateRenderKeyId(int renderKeyId)
        {
            if (renderKeyId < 0 || renderKeyId >= _renderKeySupport.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(renderKeyId));
            }
        }

        /// <summary>
        /// One record is produced for every instance, every LOD and every supported part. For
        /// example, 100 instances of a prototype with two LODs of one part each yield 100 records
        /// under each LOD's render key. Keys with no supported parts are absent from the result.
        /// </summary>
        private Dictionary<int, GpuInstanceData[]> BuildPageRecords(
            SceneSpatialPageData data)
        {
            var builders = new Dictionary<int, List<GpuInstanceData>>();

            for (var i = 0; i < data.Clusters.Length; i++)
            {
                var cluster = data.Clusters[i];
                var prototype =
                    _manifest.Prototypes[cluster.PrototypeId];
                // A positive LodSize is used as given. Otherwise the largest local bounds
                // dimension is used, so a 2 by 5 by 3 prototype measures 5.
                var lodObjectSize = prototype.LodSize > 0f
                    ? prototype.LodSize
                    : Mathf.Max(
                        prototype.LocalBounds.size.x,
                        prototype.LocalBounds.size.y,
                        prototype.LocalBounds.size.z);
                // The checked sum turns overflowing cluster ranges into an exception. AddPage
                // reports that as a failed page build.
                var instanceEnd = checked(
                    cluster.InstanceStart + cluster.InstanceCount);
                for (var instanceIndex = cluster.InstanceStart;
                     instanceIndex < instanceEnd;
                     instanceIndex++)
                {
                    var instance = data.Instances[instanceIndex];
                    var localToWorld = instance.ToMatrix();
                    // The largest absolute scale axis is used. For example, scale (2, -3, 1) gives
                    // 3, so a LOD size of 5 becomes 15 in the world.
                    var instanceScale = Mathf.Max(
                        Mathf.Abs(instance.Scale.x),
                        Mathf.Abs(instance.Scale.y),
                        Mathf.Abs(instance.Scale.z));
                    var lodObjectSizeInWorld = Mathf.Max(
                        0.0001f,
                        lodObjectSize * instanceScale);
                    // The reference point moves with the instance, not with each part, so every
                    // part of an instance shares one LOD reference.
                    var lodLocalReferencePoint =
                        localToWorld.MultiplyPoint3x4(
                            prototype.LodLocalReferencePoint);
                    var previousThreshold = float.MaxValue;

                    for (var lodIndex = 0;
                         lodIndex < prototype.Lods.Length;
                         lodIndex++)
                    {
                        var lod = prototype.Lods[lodIndex];
                        var threshold =
                            lod.ScreenRelativeTransitionHeight;
                        for (var partIndex = 0; partIndex < lod.Parts.Length; partIndex++)
                        {
                            var part = lod.Parts[partIndex];
                            // Unsupported parts are skipped, but previousThreshold is still
                            // advanced below, so later LOD bands keep their manifest bounds.
                            if (!IsRenderKeySupported(part.RenderKeyId))
                            {
                                continue;
                            }

                            List<GpuInstanceData> builder;
                            if (!builders.TryGetValue(part.RenderKeyId, out builder))
                            {
                                builder = new List<GpuInstanceData>();
                                builders.Add(part.RenderKeyId, builder);
                            }

                            // The part's root-relative transform is composed with the instance
                            // matrix. The bounding sphere is built in world space from that
                            // result.
                            var partLocalToWorld =
                                localToWorld * part.LocalToRoot;
                            var worldBounds = CreateWorldBoundingSphere(
                                part.LocalBounds,
                                partLocalToWorld);
                            // LodRange holds the band between this LOD's threshold and the
                            // previous one. For thresholds 0.6, 0.3, 0.1 the bands are (0.6,
                            // MaxValue), (0.3, 0.6) and (0.1, 0.3).
                            builder.Add(new GpuInstanceData
                            {
                                LocalToWorld = partLocalToWorld,
                                Bounds = worldBounds,
                                LodReferenceAndSize =
                                    new Vector4(
                                        lodLocalReferencePoint.x,
                                        lodLocalReferencePoint.y,
                                        lodLocalReferencePoint.z,
                                        lodObjectSizeInWorld),
                                LodRange =
                                    new Vector4(
                                        threshold,
                                        previousThreshold,
                                        0f,
                                        0f)
                            });
                        }

                        previousThreshold = threshold;
                    }
                }
            }

            // The lists are frozen into arrays, which RenderGroup stores per page and RebuildGroup
            // concatenates.
            var result = new Dictionary<int, GpuInstanceData[]>(
                builders.Count);
            foreach (var pair in builders)
            {
                result.Add(pair.Key, pair.Value.ToArray());
            }

            return result;
        }

        private void SetFrameCullingParameters(Camera camera)
        {
            GeometryUtility.CalculateFrustumPlanes(camera, _frustumPlanes);
            for (var i = 0; i < _frustumPlanes.Length; i++)
            {
                var plane = _frustumPlanes[i];
                _frustumPlaneVectors[i] = new Vector4(
                    plane.normal.x,
                    plane.normal.y,
                    plane.normal.z,
                    plane.distance);
            }

            var position = camera.transform.position;
            // The projection metric is 2 tan(fov/2) for perspective cameras and 2 × size for
            // orthographic ones. For example, a 60 degree fov gives about 1.1547, and size 5 gives
            // 10. It is clamped to 0.0001 or more.
            var projectionMetric = camera.orthographic
                ? Mathf.Max(0.0001f, 2f * camera.orthographicSize)
                : Mathf.Max(
                    0.0001f,
                    2f * Mathf.Tan(
                        camera.fieldOfView * 0.5f * Mathf.Deg2Rad));
            _cullingShader.SetVectorArray(
                FrustumPlanesId,
                _frustumPlaneVectors);
            _cullingShader.SetVector(
                CameraPositionId,
                new Vector4(
                    position.x,
                    position.y,
                    position.z,
                    1f));
            // LodParams packs the projection metric, the LOD bias, an orthographic flag (1 or 0)
            // and the near plane. The bias and near plane are clamped to 0.0001 or more.
            _cullingShader.SetVector(
                LodParamsId,
                new Vector4(
                    projectionMetric,
                    Mathf.Max(0.0001f, QualitySettings.lodBias),
                    camera.orthographic ? 1f : 0f,
                    Mathf.Max(0.0001f, camera.nearClipPlane)));
        }

        /// <summary>
        /// Records from all resident pages are concatenated and uploaded, the indirect arguments
        /// template and draw bounds are rebuilt, and both property blocks are rebound. Render only
        /// calls this for keys with at least one candidate, which CalculateDrawBounds needs.
        /// </summary>
        private void RebuildGroup(RenderGroup group, Mesh mesh)
        {
            _uploadScratch.Clear();
            foreach (var pair in group.RecordsByPage)
            {
                _uploadScratch.AddRange(pair.Value);
            }

            // A mismatch means the group's count has drifted from the records it holds. The upload
            // stops before sizing buffers from the wrong count.
            if (_uploadScratch.Count != group.CandidateCount)
            {
                throw new InvalidOperationException(
                    $"RenderKey {group.Descriptor.RenderKeyId} candidate " +
                    "ownership is inconsistent.");
            }

            EnsureGroupBuffers(group);
            group.InstanceBuffer.SetData(
                _uploadScratch,
                0,
                0,
                group.CandidateCount);

            // The template takes the submesh's index count, start and base vertex. Instance count
            // and start instance begin at 0, and CopyCount fills in the real count every frame.
            group.IndirectArguments[0] = mesh.GetIndexCount(
                group.Descriptor.SubMeshIndex);
            group.IndirectArguments[1] = 0u;
            group.IndirectArguments[2] = mesh.GetIndexStart(
                group.Descriptor.SubMeshIndex);
            group.IndirectArguments[3] = mesh.GetBaseVertex(
                group.Descriptor.SubMeshIndex);
            group.IndirectArguments[4] = 0u;

            // Forward and shadow arguments receive the same template. Either buffer is null when
            // its pass does not exist for this casting mode.
            if (group.IndirectArgumentsBuffer != null)
            {
                group.IndirectArgumentsBuffer.SetData(
                    group.IndirectArguments);
            }
            if (group.ShadowIndirectArgumentsBuffer != null)
            {
                group.ShadowIndirectArgumentsBuffer.SetData(
                    group.IndirectArguments);
            }

            group.DrawBounds = CalculateDrawBounds(_uploadScratch);
            // The property blocks are cleared and rebound, because EnsureGroupBuffers may have
            // replaced the buffers they referenced.
            group.Properties.Clear();
            group.Properties.SetBuffer(
                InstancesBufferId,
                group.InstanceBuffer);
            if (group.VisibleIndicesBuffer != null)
            {
                group.Properties.SetBuffer(
                    VisibleIndicesBufferId,
                    group.VisibleIndicesBuffer);
            }
            group.ShadowProperties.Clear();
            group.ShadowProperties.SetBuffer(
                InstancesBufferId,
                group.InstanceBuffer);
            if (group.ShadowVisibleIndicesBuffer != null)
            {
                group.ShadowProperties.SetBuffer(
                    VisibleIndicesBufferId,
                    group.ShadowVisibleIndicesBuffer);
            }
            group.Dirty = false;
        }

        /// <summary>
        /// Existing buffers are reused when the capacity still fits and every buffer needed by the
        /// active passes exists. Otherwise all buffers are released and reallocated at the next
        /// power of two, so 300 candidates get 512 slots. Buffers never shrink while candidates
        /// remain.
        /// </summary>
        private static void EnsureGroupBuffers(RenderGroup group)
        {
            // Keep the visible and shadow indirect contracts independent.
            var hasForwardPass =
                group.Descriptor.ShadowCastingMode !=
                ShadowCastingMode.ShadowsOnly;
            var hasShadowPass =
                group.Descriptor.ShadowCastingMode !=
                ShadowCastingMode.Off;
            var hasBuffersForPasses =
                (!hasForwardPass ||
                 (group.VisibleIndicesBuffer != null &&
                  group.IndirectArgumentsBuffer != null)) &&
                (!hasShadowPass ||
                 (group.ShadowVisibleIndicesBuffer != null &&
                  group.ShadowIndirectArgumentsBuffer != null));

            if (group.CandidateCount <= group.Capacity &&
                group.InstanceBuffer != null &&
                hasBuffersForPasses)
            {
                return;
            }

            group.ReleaseBuffers();
            var capacity = Mathf.NextPowerOfTwo(group.CandidateCount);
            // When the power-of-two result is not positive, the capacity falls back to the exact
            // candidate count.
            if (capacity <= 0)
            {
                capacity = group.CandidateCount;
            }

            try
            {
                group.InstanceBuffer = new GraphicsBuffer(
                    GraphicsBuffer.Target.Structured,
                    capacity,
                    InstanceStride);
                if (hasForwardPass)
                {
                    group.VisibleIndicesBuffer = new GraphicsBuffer(
                        GraphicsBuffer.Target.Append,
                        capacity,
                        sizeof(uint));
                    group.IndirectArgumentsBuffer = new GraphicsBuffer(
                        GraphicsBuffer.Target.IndirectArguments,
                        1,
                        IndirectArgumentCount * sizeof(uint));
                }
                if (hasShadowPass)
                {
                    group.ShadowVisibleIndicesBuffer =
                        new GraphicsBuffer(
                            GraphicsBuffer.Target.Append,
                            capacity,
                            sizeof(uint));
                    group.ShadowIndirectArgumentsBuffer =
                        new GraphicsBuffer(
                            GraphicsBuffer.Target.IndirectArguments,
                            1,
                            IndirectArgumentCount * sizeof(uint));
                }

                group.Capacity = capacity;
            }
            catch
            {
                // A failed allocation frees any buffers already created, so the group is left with
                // none and will retry on the next rebuild.
                group.ReleaseBuffers();
                throw;
            }
        }

        /// <summary>
        /// Culling runs for one group and one pass. The append counter is reset, padding is clamped
        /// to zero or more, the kernel is bound to this group's records and the chosen visible
        /// list, and dispatches run in chunks.
        /// </summary>
        private void CullGroup(
            RenderGroup group,
            GraphicsBuffer visibleIndicesBuffer,
            float frustumPadding)
        {
            visibleIndicesBuffer.SetCounterValue(0u);
            _cullingShader.SetFloat(
                FrustumPaddingId,
                Mathf.Max(0f, frustumPadding));
            _cullingShader.SetBuffer(
                _cullingKernel,
                InstancesBufferId,
                group.InstanceBuffer);
            _cullingShader.SetBuffer(
                _cullingKernel,
                VisibleIndicesBufferId,
                visibleIndicesBuffer);

            // Each dispatch covers at most group size × 65535 records. With 64 threads that is
            // 4,194,240, so 5,000,000 candidates take two dispatches: 65535 groups, then 805,760
            // records in 12,590 groups.
            var maxInstancesPerDispatch = checked(
                _threadGroupSizeX *
                MaximumDispatchGroupsX);
            var offset = 0;
            while (offset < group.CandidateCount)
            {
                // Offset and count tell the kernel which slice it covers. The last group of a
                // chunk may have threads beyond count.
                var count = Math.Min(
                    maxInstancesPerDispatch,
                    group.CandidateCount - offset);
                var groups = (count + _threadGroupSizeX - 1) /
                             _threadGroupSizeX;
                _cullingShader.SetInt(CandidateOffsetId, offset);
                _cullingShader.SetInt(CandidateCountId, count);
                _cullingShader.Dispatch(_cullingKernel, groups, 1, 1);
                offset += count;
            }
        }

        /// <summary>
        /// A resident resource just gains a page reference. Otherwise the runtime material is
        /// created first and stored only on success, so a throw leaves the slot null. The mesh from
        /// the first acquiring binding is kept.
        /// </summary>
        private void AcquireResource(SceneSpatialPageResourceBinding binding)
        {
            var resource = _resources[binding.ResourceId];
            if (resource != null)
            {
                resource.PageRefCount++;
                return;
            }

            var runtimeMaterial = CreateRuntimeMaterial(binding.Material);
            _resources[binding.ResourceId] = new ResourceRuntime
            {
                Mesh = binding.Mesh,
                Material = runtimeMaterial,
                PageRefCount = 1
            };
        }

        /// <summary>
        /// Ids with no resident entry are ignored. The runtime material is destroyed when the last
        /// page reference goes.
        /// </summary>
        private void ReleaseResource(int resourceId)
        {
            var resource = _resources[resourceId];
            if (resource == null)
            {
                return;
            }

            resource.PageRefCount--;
            if (resource.PageRefCount > 0)
            {
                return;
            }

            DestroyMaterial(resource.Material);
            _resources[resourceId] = null;
        }

        /// <summary>
        /// The bounding sphere is centred on the transformed centre. Its radius is the length of
        /// the world-space half extents, obtained by projecting the local extents through the
        /// absolute matrix entries. For example, unit extents under a uniform scale of 2 give (2,
        /// 2, 2), a radius of about 3.464.
        /// </summary>
        private static Vector4 CreateWorldBoundingSphere(
            Bounds localBounds,
            Matrix4x4 localToWorld)
        {
            var center = localToWorld.MultiplyPoint3x4(localBounds.center);
            var extents = localBounds.extents;
            var worldExtents = new Vector3(
                Mathf.Abs(localToWorld.m00) * extents.x +
                Mathf.Abs(localToWorld.m01) * extents.y +
                Mathf.Abs(localToWorld.m02) * extents.z,
                Mathf.Abs(localToWorld.m10) * extents.x +
                Mathf.Abs(localToWorld.m11) * extents.y +
                Mathf.Abs(localToWorld.m12) * extents.z,
                Mathf.Abs(localToWorld.m20) * extents.x +
                Mathf.Abs(localToWorld.m21) * extents.y +
                Mathf.Abs(localToWorld.m22) * extents.z);

            return new Vector4(
                center.x,
                center.y,
                center.z,
                Mathf.Max(0.0001f, worldExtents.magnitude));
        }

        /// <summary>
        /// The draw bounds form the axis-aligned box enclosing every record's sphere. There must be
        /// at least one record, because records[0] is read without a check.
        /// </summary>
        private static Bounds CalculateDrawBounds(List<GpuInstanceData> records)
        {
            var first = records[0].Bounds;
            var firstRadius = Vector3.one * first.w;
            var min = new Vector3(
                first.x,
                first.y,
                first.z) - firstRadius;
            var max = new Vector3(
                first.x,
                first.y,
                first.z) + firstRadius;

            for (var i = 1; i < records.Count; i++)
            {
                var sphere = records[i].Bounds;
                var radius = Vector3.one * sphere.w;
                var center = new Vector3(
                    sphere.x,
                    sphere.y,
                    sphere.z);
                min = Vector3.Min(min, center - radius);
                max = Vector3.Max(max, center + radius);
            }

            var result = new Bounds();
            result.SetMinMax(min, max);
            return result;
        }

        /// <summary>
        /// Play mode defers destruction with Destroy. Edit mode has to use DestroyImmediate.
        /// </summary>
        private static void DestroyMaterial(Material material)
        {
            if (material == null)
            {
                return;
            }

            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(material);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(material);
            }
        }

        private static bool IsFinite(float value)
        {
            // NaN and both infinities are rejected.
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private enum RenderKeySupportState : byte
        {
            /// <summary>
            /// Unknown is zero, so a freshly allocated support array starts with every key
            /// unresolved.
            /// </summary>
            Unknown = 0,
            Supported = 1,
            Unsupported = 2
        }

        private sealed class ResourceRuntime
        {
            public Mesh Mesh;
            public Material Material;
            /// <summary>
            /// This counts resident pages that acquired the resource, not render keys or instances.
            /// </summary>
            public int PageRefCount;
        }

        private sealed class PageContext
        {
            /// <summary>
            /// ResourceIds and RenderKeyIds hold only what AddPage actually acquired or registered
            /// for the page, which RemovePage undoes.
            /// </summary>
            public int[] ResourceIds;
            public int[] RenderKeyIds;
        }

        /// <summary>
        /// A group holds per-key state: records per resident page, the total candidate count, GPU
        /// buffers sized by capacity, and property blocks for the forward and shadow draws.
        /// </summary>
        private sealed class RenderGroup : IDisposable
        {
            public readonly SceneSpatialRenderKeyDescriptor Descriptor;
            public readonly Dictionary<Vector2Int, GpuInstanceData[]> RecordsByPage =
                new Dictionary<Vector2Int, GpuInstanceData[]>();
            public readonly MaterialPropertyBlock Properties =
                new MaterialPropertyBlock();
            public readonly MaterialPropertyBlock ShadowProperties =
                new MaterialPropertyBlock();
            /// <summary>
            /// This is the CPU-side template copied into both indirect argument buffers on each
            /// rebuild.
            /// </summary>
            public readonly uint[] IndirectArguments =
                new uint[IndirectArgumentCount];

            public GraphicsBuffer InstanceBuffer;
            public GraphicsBuffer VisibleIndicesBuffer;
            public GraphicsBuffer IndirectArgumentsBuffer;
            public GraphicsBuffer ShadowVisibleIndicesBuffer;
            public GraphicsBuffer ShadowIndirectArgumentsBuffer;
            public Bounds DrawBounds;
            public int CandidateCount;
            public int Capacity;
            /// <summary>
            /// Dirty starts true, so the first Render after records arrive uploads them.
            /// </summary>
            public bool Dirty = true;

            public RenderGroup(SceneSpatialRenderKeyDescriptor descriptor)
            {
                Descriptor = descriptor;
            }

            /// <summary>
            /// Any earlier records for the coordinate are replaced. Empty or null records leave the
            /// page absent, so it adds nothing to CandidateCount.
            /// </summary>
            public void SetPage(
                Vector2Int pageCoord,
                GpuInstanceData[] records)
            {
                RemovePage(pageCoord);
                if (records == null || records.Length == 0)
                {
                    return;
                }

                RecordsByPage.Add(pageCoord, records);
                CandidateCount = checked(
                    CandidateCount + records.Length);
                Dirty = true;
            }

            /// <summary>
            /// When the count reaches zero, the buffers are freed at once, rather than kept for the
            /// next page.
            /// </summary>
            public void RemovePage(Vector2Int pageCoord)
            {
                GpuInstanceData[] removed;
                if (!RecordsByPage.TryGetValue(pageCoord, out removed))
                {
                    return;
                }

                RecordsByPage.Remove(pageCoord);
                CandidateCount -= removed.Length;
                Dirty = true;
                if (CandidateCount == 0)
                {
                    ReleaseBuffers();
                }
            }

            /// <summary>
            /// Both property blocks are cleared as well, since they would otherwise still point at
            /// disposed buffers.
            /// </summary>
            public void ReleaseBuffers()
            {
                if (InstanceBuffer != null)
                {
                    InstanceBuffer.Dispose();
                }
                if (VisibleIndicesBuffer != null)
                {
                    VisibleIndicesBuffer.Dispose();
                }
                if (IndirectArgumentsBuffer != null)
                {
                    IndirectArgumentsBuffer.Dispose();
                }
                if (ShadowVisibleIndicesBuffer != null)
                {
                    ShadowVisibleIndicesBuffer.Dispose();
                }
                if (ShadowIndirectArgumentsBuffer != null)
                {
                    ShadowIndirectArgumentsBuffer.Dispose();
                }

                InstanceBuffer = null;
                VisibleIndicesBuffer = null;
                IndirectArgumentsBuffer = null;
                ShadowVisibleIndicesBuffer = null;
                ShadowIndirectArgumentsBuffer = null;
                Capacity = 0;
                DrawBounds = default(Bounds);
                Properties.Clear();
                ShadowProperties.Clear();
            }

            /// <summary>
            /// All records and the count are dropped along with the buffers.
            /// </summary>
            public void Dispose()
            {
                RecordsByPage.Clear();
                CandidateCount = 0;
                ReleaseBuffers();
            }
        }

        /// <summary>
        /// The stride and field order are part of the GPU record contract.
        /// </summary>
        private struct GpuInstanceData
        {
            /// <summary>
            /// The matrix is the part's local-to-world transform, 64 bytes.
            /// </summary>
            public Matrix4x4 LocalToWorld;
            /// <summary>
            /// Bounds holds the world sphere: centre in xyz, radius in w.
            /// </summary>
            public Vector4 Bounds;
            /// <summary>
            /// LodReferenceAndSize holds the world LOD reference point in xyz and the world LOD
            /// size in w.
            /// </summary>
            public Vector4 LodReferenceAndSize;
            /// <summary>
            /// LodRange holds the band's lower threshold in x and upper threshold in y, with zw
            /// unused and set to zero.
            /// </summary>
            public Vector4 LodRange;
        }
    }
}
