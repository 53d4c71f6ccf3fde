/*
 * Draws streamed scene pages with Graphics.RenderMeshInstanced, grouping per-instance matrices
 * into one batch per render key for a forward pass and a separate batch per key for a shadow-only
 * pass. The manifest is checked once at construction; pages are then added and removed, and each
 * page holds reference-counted references to per-resource material copies that this backend
 * creates and destroys. Each Render call re-evaluates which prototypes can draw and resets last
 * frame's batches. It then queries every page's clusters against the camera frustum, or against a
 * frustum widened by the shadow distance when shadows are enabled and some prototype casts them.
 * It picks an LOD per instance and appends part matrices. Batches draw as soon as they fill and
 * once more at the end of the frame, forward first, then shadows.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace VContainerFramework.Framework.SceneSpatial
{
    /// <summary>
    /// Renders V2 scene spatial pages through CPU-side instanced draws,
    /// with a separate shadow pass that covers the expanded shadow frustum.
    /// </summary>
    public sealed class SceneSpatialCpuRenderBackend :
        ISceneSpatialRenderBackend, IDisposable
    {
        /// <summary>
        /// Capacity of each batch's matrix array; AppendMatrix issues a draw as soon as a batch
        /// reaches this count, so a render key with 2500 instances in one pass draws as 1023, 1023
        /// and 454.
        /// </summary>
        private const int MaxInstancesPerDraw = 1023;

        /// <summary>
        /// Runtime state for one manifest resource, shared by every page that binds it;
        /// PageRefCount counts those pages and the materials are destroyed when it reaches zero.
        /// </summary>
        private sealed class ResourceRuntime
        {
            /// <summary>
            /// Mesh taken from the binding that created this entry; later bindings with the same id
            /// reuse it.
            /// </summary>
            public Mesh Mesh;
            public Material Material;
            /// <summary>
            /// Created lazily by GetOrCreateTwoSidedShadowMaterial the first time a TwoSided key
            /// flushes a shadow batch.
            /// </summary>
            public Material TwoSidedShadowMaterial;
            public int PageRefCount;
        }

        /// <summary>
        /// Per-page state kept while a page is resident, keyed by page coordinate in _pages.
        /// </summary>
        private sealed class PageContext
        {
            public SceneSpatialPageRuntime Runtime;
            public SceneSpatialPageData Data;
            /// <summary>
            /// Resource ids acquired for this page, in binding order, so RemovePage releases
            /// exactly the references AddPage took.
            /// </summary>
            public int[] ResourceIds;
            /// <summary>
            /// Cluster indices filled by the page runtime's frustum query and reused every frame.
            /// </summary>
            public readonly List<int> VisibleClusters;

            public PageContext(int clusterCapacity)
            {
                // Capacity is the cluster count, at least 1 so a page without clusters still gets
                // a usable list.
                VisibleClusters = new List<int>(Math.Max(1, clusterCapacity));
            }
        }

        /// <summary>
        /// Matrix accumulator for one render key in one pass; ActiveThisFrame keeps the key from
        /// being listed twice in the active id list.
        /// </summary>
        private sealed class RenderBatch
        {
            public readonly Matrix4x4[] Matrices =
                new Matrix4x4[MaxInstancesPerDraw];
            public int Count;
            public bool ActiveThisFrame;
        }

        private readonly SceneSpatialWorldManifest _manifest;
        /// <summary>
        /// Optional predicate on RenderKeyId; when set, parts whose key it rejects are neither
        /// drawn nor counted toward a prototype being active.
        /// </summary>
        private readonly Func<int, bool> _renderKeyFilter;
        /// <summary>
        /// Indexed directly by ResourceId, which ValidateManifest ties to the array position; a
        /// null slot means no resident page uses that resource.
        /// </summary>
        private readonly ResourceRuntime[] _resources;
        /// <summary>
        /// Indexed by RenderKeyId and created on first use; forward and shadow passes keep separate
        /// batches so the same key can be drawn twice with different settings.
        /// </summary>
        private readonly RenderBatch[] _forwardBatches;
        private readonly RenderBatch[] _shadowBatches;
        private readonly Dictionary<Vector2Int, PageContext> _pages =
            new Dictionary<Vector2Int, PageContext>();
        /// <summary>
        /// Camera frustum planes, refilled every Render call into this reused array.
        /// </summary>
        private readonly Plane[] _frustumPlanes = new Plane[6];
        /// <summary>
        /// Copy of the camera planes with each distance widened by the shadow distance; filled only
        /// when expanded shadow work exists.
        /// </summary>
        private readonly Plane[] _shadowFrustumPlanes = new Plane[6];
        /// <summary>
        /// Per-prototype flags recomputed by RefreshActivePrototypes at the start of each frame.
        /// </summary>
        private readonly bool[] _activePrototypes;
        private readonly bool[] _expandedShadowPrototypes;
        /// <summary>
        /// Render key ids with at least one matrix appended this frame, in first-append order,
        /// which is the order FlushPendingBatches draws them.
        /// </summary>
        private readonly List<int> _activeForwardBatchIds =
            new List<int>();
        private readonly List<int> _activeShadowBatchIds =
            new List<int>();
        private bool _disposed;

        /// <summary>
        /// Builds a backend with no render key filter, so every key is eligible.
        /// </summary>
        public SceneSpatialCpuRenderBackend(
            SceneSpatialWorldManifest manifest)
            : this(manifest, null)
        {
        }

        public SceneSpatialCpuRenderBackend(
            SceneSpatialWorldManifest manifest,
            Func<int, bool> renderKeyFilter)
        {
            // Throws rather than returning, so a constructed backend always holds a manifest that
            // passed every check in ValidateManifest.
            if (!ValidateManifest(manifest, out var error))
                throw new ArgumentException(error, nameof(manifest));

            _manifest = manifest;
            _renderKeyFilter = renderKeyFilter;
            _resources = new ResourceRuntime[manifest.Resources.Length];
            _forwardBatches = new RenderBatch[manifest.RenderKeys.Length];
            _shadowBatches = new RenderBatch[manifest.RenderKeys.Length];
            _activePrototypes = new bool[manifest.Prototypes.Length];
            _expandedShadowPrototypes =
                new bool[manifest.Prototypes.Length];
        }

        public SceneSpatialRenderBackendKind Kind =>
            SceneSpatialRenderBackendKind.CpuInstanced;

        /// <summary>
        /// Stats of the most recent Render call; reset to default by Dispose.
        /// </summary>
        public SceneSpatialRenderStats LastFrameStats { get; private set; }

        /// <summary>
        /// Checks what the render path later indexes without bounds checks of its own: ids equal to
        /// their array positions, resource and render key references in range, layers usable as a
        /// mask shift, and LOD thresholds that compare meaningfully. It also rejects features this
        /// backend does not draw, such as per-instance lightmaps, custom or proxy-volume light
        /// probes and LOD fading. Returns on the first failure with a message naming the offending
        /// entry.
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

            // Only version 2 manifests are accepted.
            if (manifest.Version != 2)
            {
                error = "Unsupported Scene Spatial manifest version " +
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

            for (int i = 0; i < manifest.Resources.Length; i++)
            {
                // Resources, render keys and prototypes are looked up by id as array indices, so
                // each entry must sit at its own id.
                if (manifest.Resources[i].ResourceId != i)
                {
                    error = $"Resource {i} is not stored at its ResourceId.";
                    return false;
                }
            }

            for (int i = 0; i < manifest.RenderKeys.Length; i++)
            {
                var key = manifest.RenderKeys[i];
                // Layer must be within 0 to 31 because AccumulateCluster tests it with 1 << Layer
                // against the camera culling mask.
                if (key.RenderKeyId != i ||
                    key.ResourceId < 0 ||
                    key.ResourceId >= manifest.Resources.Length ||
                    key.SubMeshIndex < 0 ||
                    key.Layer < 0 || key.Layer > 31)
                {
                    error = $"RenderKey {i} contains an invalid id, resource, " +
                            "submesh, or layer.";
                    return false;
                }

                if (key.LightmapPolicy ==
                    SceneSpatialLightmapPolicy.PerInstance)
                {
                    error = $"RenderKey {i} requires per-instance lightmaps, " +
                            "which the CPU instanced backend cannot preserve.";
                    return false;
                }

                if (key.LightProbeUsage ==
                        LightProbeUsage.CustomProvided ||
                    key.LightProbeUsage ==
                        LightProbeUsage.UseProxyVolume)
                {
                    error = $"RenderKey {i} requires unsupported custom or " +
                            "proxy-volume light probes.";
                    return false;
                }
            }

            for (int p = 0; p < manifest.Prototypes.Length; p++)
            {
                var prototype = manifest.Prototypes[p];
                if (prototype.PrototypeId != p ||
                    prototype.Lods == null ||
                    prototype.Lods.Length == 0)
                {
                    error = $"Prototype {p} has an invalid id or no LODs.";
                    return false;
                }

                if (prototype.LodFadeMode != LODFadeMode.None ||
                    prototype.AnimateCrossFading)
                {
                    error = $"Prototype {p} requires LOD fading, which is not " +
                            "supported by the CPU backend.";
                    return false;
                }

                for (int l = 0; l < prototype.Lods.Length; l++)
                {
                    var lod = prototype.Lods[l];
                    // A negative or non-finite threshold would make SelectLod's >= comparison
                    // meaningless; an empty Parts array is allowed and simply draws nothing for
                    // that LOD.
                    if (lod.Parts == null ||
                        !IsFinite(lod.ScreenRelativeTransitionHeight) ||
                        lod.ScreenRelativeTransitionHeight < 0f)
                    {
                        error = $"Prototype {p} LOD {l} is invalid.";
                        return false;
                    }

                    for (int part = 0; part < lod.Parts.Length; part++)
                    {
                        int keyId = lod.Parts[part].RenderKeyId;
                        if (keyId < 0 || keyId >= manifest.RenderKeys.Length)
                        {
                            error = $"Prototype {p} LOD {l} part {part} has an " +
                                    "invalid RenderKeyId.";
                            return false;
                        }
                    }
                }
            }

            error = null;
            return true;
        }

        /// <summary>
        /// Makes a page drawable: validates the asset against the manifest, replaces any page
        /// already at the same coordinate, and takes one reference on each resource the page binds.
        /// Returns false with an error instead of throwing, and on failure no reference taken by
        /// this call remains held.
        /// </summary>
        public bool AddPage(
            SceneSpatialPageAsset asset,
            SceneSpatialPageRuntime runtime,
            out string error)
        {
            if (_disposed)
            {
                error = "The Scene Spatial CPU backend is disposed.";
                return false;
            }

            if (asset == null || runtime == null ||
                !runtime.IsLoaded)
            {
                error = "A loaded page asset and runtime are required.";
                return false;
            }

            // The runtime's cluster queries and the asset's cluster and instance arrays must
            // describe the same data, since Render indexes one with results of the other.
            if (!ReferenceEquals(runtime.Data, asset.Data))
            {
                error = "The page runtime does not own the supplied page data.";
                return false;
            }

            if (!SceneSpatialPageResourceValidator.Validate(
                    asset.Data,
                    asset.Resources,
                    _manifest,
                    out error))
                return false;

            var pageCoord = asset.Data.PageCoord;
            // Releasing the old page first means a resource used only by the old page drops to
            // zero and has its materials destroyed before this page recreates them; the old page
            // stays removed even if the new one then fails.
            RemovePage(pageCoord);

            var context = new PageContext(asset.Data.Clusters.Length)
            {
                Runtime = runtime,
                Data = asset.Data,
                ResourceIds = new int[asset.Resources.Length],
            };

            // Counts completed acquisitions so the catch block releases only those; for example,
            // if the third binding throws, the first two are released.
            int acquired = 0;
            try
            {
                for (int i = 0; i < asset.Resources.Length; i++)
                {
                    var binding = asset.Resources[i];
                    AcquireResource(binding);
                    context.ResourceIds[i] = binding.ResourceId;
                    acquired++;
                }

                // Added only after every resource is acquired, so a page in _pages always has all
                // its references.
                _pages.Add(pageCoord, context);
                error = null;
                return true;
            }
            catch (Exception exception)
            {
                for (int i = 0; i < acquired; i++)
                    ReleaseResource(context.ResourceIds[i]);

                error = $"Failed to prepare page {pageCoord}: {exception.Message}";
                return false;
            }
        }

        /// <summary>
        /// Does nothing for an unknown coordinate; otherwise drops one reference per binding, and
        /// resources left with no pages lose their materials.
        /// </summary>
        public void RemovePage(Vector2Int pageCoord)
        {
            if (!_pages.TryGetValue(pageCoord, out var context))
                return;

            _pages.Remove(pageCoord);
            for (int i = 0; i < context.ResourceIds.Length; i++)
                ReleaseResource(context.ResourceIds[i]);
        }

        /// <summary>
        /// Draws one frame for the given camera. Stats are published before the early returns, so a
        /// skipped frame still reports the resident page count with zero draws; the full stats
        /// replace them only after both passes flush.
        /// </summary>
        public void Render(Camera camera)
        {
            var stats = new SceneSpatialRenderStats
            {
                ResidentPages = _pages.Count,
            };
            LastFrameStats = stats;

            if (_disposed || camera == null ||
                !camera.isActiveAndEnabled)
                return;

            // Skips the frame when the filter leaves no prototype with any drawable part.
            if (!RefreshActivePrototypes())
                return;

            try
            {
                // Resets last frame's batches before any new matrix is appended.
                BeginBatches(_forwardBatches, _activeForwardBatchIds);
                BeginBatches(_shadowBatches, _activeShadowBatchIds);
                GeometryUtility.CalculateFrustumPlanes(camera, _frustumPlanes);
                var shadowSettings =
                    SceneSpatialShadowSettingsResolver.Resolve(camera);
                // Expanded shadow work needs shadows enabled for this camera and at least one
                // active prototype with a shadow-casting part.
                bool expandedShadowWork = HasExpandedShadowWork(
                    shadowSettings.Enabled);
                // With shadow work, pages are queried once with the wider planes and each cluster
                // is then retested against the real camera frustum to decide whether it also draws
                // forward.
                var queryPlanes = _frustumPlanes;
                if (expandedShadowWork)
                {
                    BuildExpandedShadowFrustum(shadowSettings.Distance);
                    queryPlanes = _shadowFrustumPlanes;
                }

                foreach (var pair in _pages)
                {
                    var page = pair.Value;
                    page.Runtime.QueryFrustum(queryPlanes, page.VisibleClusters);

                    for (int i = 0; i < page.VisibleClusters.Count; i++)
                    {
                        int clusterIndex = page.VisibleClusters[i];
                        var cluster = page.Data.Clusters[clusterIndex];
                        // Without shadow work the query already used the camera planes, so every
                        // returned cluster is forward-visible.
                        bool visibleForForward = !expandedShadowWork ||
                                                 GeometryUtility.TestPlanesAABB(
                                                     _frustumPlanes,
                                                     cluster.Bounds);
                        // Counts clusters in the camera frustum, whether or not any of their
                        // instances end up drawn.
                        if (visibleForForward)
                            stats.VisibleClusters++;

                        // A cluster seen only by the widened frustum matters just for shadows, so
                        // it is skipped when its prototype has no shadow-casting part.
                        if (!visibleForForward &&
                            !_expandedShadowPrototypes[cluster.PrototypeId])
                            continue;

                        AccumulateCluster(
                            camera,
                            page,
                            clusterIndex,
                            visibleForForward,
                            expandedShadowWork,
                            ref stats);
                    }
                }

                // Draws what remains in batches that did not fill during accumulation: forward
                // first, then shadow.
                FlushPendingBatches(
                    _forwardBatches,
                    _activeForwardBatchIds,
                    camera,
                    false,
                    ref stats);
                FlushPendingBatches(
                    _shadowBatches,
                    _activeShadowBatchIds,
                    camera,
                    true,
                    ref stats);
                LastFrameStats = stats;
            }
            finally
            {
            }
        }

        /// <summary>
        /// Destroys every runtime material directly instead of going through reference counts, and
        /// drops all pages and batches; later AddPage calls fail and Render returns without
        /// drawing. Calling it again does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            _pages.Clear();

            for (int i = 0; i < _resources.Length; i++)
            {
                var resource = _resources[i];
                if (resource == null)
                    continue;

                DestroyMaterial(resource.TwoSidedShadowMaterial);
                DestroyMaterial(resource.Material);
                _resources[i] = null;
            }

            for (int i = 0; i < _forwardBatches.Length; i++)
            {
                _forwardBatches[i] = null;
                _shadowBatches[i] = null;
            }

            _activeForwardBatchIds.Clear();
            _activeShadowBatchIds.Clear();
            LastFrameStats = default;
        }

        /// <summary>
        /// Appends matrices for every instance of one cluster. For each instance it picks an LOD,
        /// then for each part of that LOD applies the filter and camera culling mask, decides
        /// forward and shadow eligibility, and appends the part's world matrix, root times the
        /// part's local-to-root, to the matching batch.
        /// </summary>
        private void AccumulateCluster(
            Camera camera,
            PageContext page,
            int clusterIndex,
            bool visibleForForward,
            bool renderExpandedShadows,
            ref SceneSpatialRenderStats stats)
        {
            var data = page.Data;
            var cluster = data.Clusters[clusterIndex];
            // Prototypes with no part passing the filter are skipped before any per-instance work.
            if (!_activePrototypes[cluster.PrototypeId])
                return;

            var prototype = _manifest.Prototypes[cluster.PrototypeId];
            // Checked so an overflowing start plus count throws instead of wrapping to a small
            // end.
            int end = checked(cluster.InstanceStart + cluster.InstanceCount);
            for (int i = cluster.InstanceStart; i < end; i++)
            {
                var instance = data.Instances[i];
                var rootMatrix = instance.ToMatrix();
                int lodIndex = SelectLod(
                    camera,
                    prototype,
                    rootMatrix,
                    instance.Scale);
                // -1 means the instance is below the last LOD threshold and is culled.
                if (lodIndex < 0)
                    continue;

                var lod = prototype.Lods[lodIndex];
                for (int j = 0; j < lod.Parts.Length; j++)
                {
                    var part = lod.Parts[j];
                    if (_renderKeyFilter != null &&
                        !_renderKeyFilter(part.RenderKeyId))
                        continue;

                    var key = _manifest.RenderKeys[part.RenderKeyId];
                    if ((camera.cullingMask & (1 << key.Layer)) == 0)
                        continue;

                    // ShadowsOnly parts never draw in the forward pass; forward draws are issued
                    // with shadow casting off, so all shadows come from the shadow batches.
                    bool forwardEligible = visibleForForward &&
                        key.ShadowCastingMode !=
                        ShadowCastingMode.ShadowsOnly;
                    // Parts with shadow casting Off never enter the shadow batches.
                    bool expandedShadowEligible =
                        renderExpandedShadows &&
                        (key.ShadowCastingMode ==
                            ShadowCastingMode.On ||
                         key.ShadowCastingMode ==
                            ShadowCastingMode.ShadowsOnly ||
                         key.ShadowCastingMode ==
                            ShadowCastingMode.TwoSided);
                    if (!forwardEligible && !expandedShadowEligible)
                        continue;

                    var resource = _resources[key.ResourceId];
                    // A resource slot can be empty or its mesh gone, and a submesh index past the
                    // mesh's count cannot be drawn, so the part is skipped.
                    if (resource == null ||
                        resource.Mesh == null ||
                        resource.Material == null ||
                        key.SubMeshIndex >= resource.Mesh.subMeshCount)
                        continue;

                    var matrix = rootMatrix * part.LocalToRoot;
                    if (forwardEligible)
                    {
                        AppendMatrix(
                            part.RenderKeyId,
                            matrix,
                            _forwardBatches,
                            _activeForwardBatchIds,
                            camera,
                            false,
                            ref stats);
                    }

                    if (expandedShadowEligible)
                    {
                        AppendMatrix(
                            part.RenderKeyId,
                            matrix,
                            _shadowBatches,
                            _activeShadowBatchIds,
                            camera,
                            true,
                            ref stats);
                    }
                }
            }
        }

        /// <summary>
        /// Clears the count and active flag of each batch touched last frame and empties the list;
        /// batches not in the list were never appended to, so their counts are already zero.
        /// </summary>
        private static void BeginBatches(
            RenderBatch[] batches,
            List<int> activeBatchIds)
        {
            for (int i = 0; i < activeBatchIds.Count; i++)
            {
                var batch = batches[activeBatchIds[i]];
                if (batch == null)
                    continue;

                batch.Count = 0;
                batch.ActiveThisFrame = false;
            }

            activeBatchIds.Clear();
        }

        /// <summary>
        /// Recomputes, per prototype, whether any LOD part passes the render key filter and whether
        /// any such part casts shadows. The LOD loop stops once both flags are set. Returns true
        /// when at least one prototype is active. Because it runs every frame, a filter whose
        /// answers change is picked up on the next Render.
        /// </summary>
        private bool RefreshActivePrototypes()
        {
            bool anyActive = false;
            for (int p = 0; p < _manifest.Prototypes.Length; p++)
            {
                bool active = false;
                bool expandedShadow = false;
                var lods = _manifest.Prototypes[p].Lods;
                for (int l = 0; l < lods.Length && (!active || !expandedShadow); l++)
                {
                    var parts = lods[l].Parts;
                    for (int i = 0; i < parts.Length; i++)
                    {
                        int renderKeyId = parts[i].RenderKeyId;
                        if (_renderKeyFilter != null &&
                            !_renderKeyFilter(renderKeyId))
                            continue;

                        active = true;
                        var shadowMode = _manifest.RenderKeys[renderKeyId].ShadowCastingMode;
                        expandedShadow |=
                            shadowMode == ShadowCastingMode.On ||
                            shadowMode == ShadowCastingMode.ShadowsOnly ||
                            shadowMode == ShadowCastingMode.TwoSided;
                    }
                }

                _activePrototypes[p] = active;
                _expandedShadowPrototypes[p] = expandedShadow;
                anyActive |= active;
            }

            return anyActive;
        }

        /// <summary>
        /// Reads flags set by RefreshActivePrototypes, so it must run after it in the same frame.
        /// </summary>
        private bool HasExpandedShadowWork(bool shadowsEnabled)
        {
            if (!shadowsEnabled)
                return false;

            for (int i = 0; i < _expandedShadowPrototypes.Length; i++)
            {
                if (_expandedShadowPrototypes[i])
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Unity frustum planes face inward and a point is inside when its signed distance is at
        /// least zero, so adding the shadow distance to each plane widens the accepted region by
        /// that amount on every side, near and far included. For example, a point 5 units outside
        /// the left plane with a shadow distance of 8 gets a signed distance of 3 and passes.
        /// Negative distances are clamped to zero.
        /// </summary>
        private void BuildExpandedShadowFrustum(float shadowDistance)
        {
            float distance = Mathf.Max(0f, shadowDistance);
            for (int i = 0; i < _frustumPlanes.Length; i++)
            {
                var plane = _frustumPlanes[i];
                plane.distance += distance;
                _shadowFrustumPlanes[i] = plane;
            }
        }

        /// <summary>
        /// Creates the batch for a render key on first use and lists it as active the first time it
        /// is touched this frame. When an append fills the batch it is drawn at once and its count
        /// reset, but it stays in the active list so later matrices are flushed at the end of the
        /// frame.
        /// </summary>
        private void AppendMatrix(
            int renderKeyId,
            Matrix4x4 matrix,
            RenderBatch[] batches,
            List<int> activeBatchIds,
            Camera camera,
            bool shadowPass,
            ref SceneSpatialRenderStats stats)
        {
            var batch = batches[renderKeyId];
            if (batch == null)
            {
                batch = new RenderBatch();
                batches[renderKeyId] = batch;
            }

            if (!batch.ActiveThisFrame)
            {
                batch.ActiveThisFrame = true;
                activeBatchIds.Add(renderKeyId);
            }

            batch.Matrices[batch.Count++] = matrix;
            if (batch.Count == MaxInstancesPerDraw)
                FlushBatch(renderKeyId, batch, camera, shadowPass, ref stats);
        }

        private void FlushPendingBatches(
            RenderBatch[] batches,
            List<int> activeBatchIds,
            Camera camera,
            bool shadowPass,
            ref SceneSpatialRenderStats stats)
        {
            for (int i = 0; i < activeBatchIds.Count; i++)
            {
                int renderKeyId = activeBatchIds[i];
                FlushBatch(
                    renderKeyId,
                    batches[renderKeyId],
                    camera,
                    shadowPass,
                    ref stats);
            }
        }

        /// <summary>
        /// Issues one instanced draw for the batch's pending matrices and resets the count. Forward
        /// draws use shadow casting Off with the key's shadow receiving and probe settings; shadow
        /// draws use ShadowsOnly, no shadow receiving and no probes, and TwoSided keys switch to
        /// the two-sided shadow material with TwoSided casting.
        /// </summary>
        private void FlushBatch(
            int renderKeyId,
            RenderBatch batch,
            Camera camera,
            bool shadowPass,
            ref SceneSpatialRenderStats stats)
        {
            if (batch == null || batch.Count == 0)
                return;

            var key = _manifest.RenderKeys[renderKeyId];
            var resource = _resources[key.ResourceId];
            if (resource == null ||
                resource.Mesh == null ||
                resource.Material == null ||
                key.SubMeshIndex >= resource.Mesh.subMeshCount)
            {
                // Pending matrices are discarded so the batch does not carry them into a later
                // flush.
                batch.Count = 0;
                return;
            }

            Material material = resource.Material;
            var shadowMode = shadowPass
                ? ShadowCastingMode.ShadowsOnly
                : ShadowCastingMode.Off;
            if (shadowPass && key.ShadowCastingMode == ShadowCastingMode.TwoSided)
            {
                material = GetOrCreateTwoSidedShadowMaterial(resource);
                shadowMode = ShadowCastingMode.TwoSided;
            }

            var renderParams = new RenderParams(material)
            {
                camera = camera,
                layer = key.Layer,
                renderingLayerMask = key.RendererFlags,
                shadowCastingMode = shadowMode,
                receiveShadows = !shadowPass && key.ReceiveShadows,
                lightProbeUsage = shadowPass
                    ? LightProbeUsage.Off
                    : key.LightProbeUsage,
                reflectionProbeUsage = shadowPass
                    ? ReflectionProbeUsage.Off
                    : key.ReflectionProbeUsage,
            };

            Graphics.RenderMeshInstanced(
                in renderParams,
                resource.Mesh,
                key.SubMeshIndex,
                batch.Matrices,
                batch.Count,
                0);
            // SubmittedInstances counts matrices per draw, so an instance drawn both forward and
            // in shadows counts twice.
            stats.DrawCalls++;
            stats.SubmittedInstances += batch.Count;
            batch.Count = 0;
        }

        /// <summary>
        /// The first binding of a resource id copies its material with instancing enabled and
        /// DontSave so it is never saved with a scene, and keeps the binding's mesh; later bindings
        /// only raise the page count and do not replace the mesh or material.
        /// </summary>
        private void AcquireResource(SceneSpatialPageResourceBinding binding)
        {
            var resource = _resources[binding.ResourceId];
            if (resource != null)
            {
                resource.PageRefCount++;
                return;
            }

            var material = new Material(binding.Material);
            material.name = binding.Material.name +
                            " (Scene Spatial V2 Runtime)";
            material.hideFlags = HideFlags.DontSave;
            material.enableInstancing = true;

            _resources[binding.ResourceId] = new ResourceRuntime
            {
                Mesh = binding.Mesh,
                Material = material,
                PageRefCount = 1,
            };
        }

        /// <summary>
        /// Ignores ids with no runtime entry; at zero pages both materials are destroyed and the
        /// slot cleared, so a later AcquireResource builds fresh copies.
        /// </summary>
        private void ReleaseResource(int resourceId)
        {
            var resource = _resources[resourceId];
            if (resource == null)
                return;

            resource.PageRefCount--;
            if (resource.PageRefCount > 0)
                return;

            DestroyMaterial(resource.TwoSidedShadowMaterial);
            DestroyMaterial(resource.Material);
            _resources[resourceId] = null;
        }

        /// <summary>
        /// Returns the cached shadow copy or builds one from the runtime material, disabling each
        /// listed forward, deferred, depth, motion-vector and editor pass so only passes not named
        /// here stay active on the copy, while the forward material is untouched.
        /// </summary>
        private static Material GetOrCreateTwoSidedShadowMaterial(
            ResourceRuntime resource)
        {
            if (resource.TwoSidedShadowMaterial != null)
                return resource.TwoSidedShadowMaterial;

            var material = new Material(resource.Material);
            material.name = resource.Material.name +
                            " (Scene Spatial V2 Two-Sided Shadow)";
            material.hideFlags = HideFlags.DontSave;
            material.enableInstancing = true;
            string[] forwardPasses =
            {
                "ForwardLit",
                "Unlit",
                "GBuffer",
                "Universal2D",
                "SceneSpatialForward",
                "UniversalForward",
                "UniversalForwardOnly",
                "UniversalGBuffer",
                "SRPDefaultUnlit",
                "DepthOnly",
                "DepthNormals",
                "DepthNormalsOnly",
                "MotionVectors",
                "Meta",
                "SceneSelectionPass",
                "ScenePickingPass",
            };
            for (int i = 0; i < forwardPasses.Length; i++)
                material.SetShaderPassEnabled(forwardPasses[i], false);

            resource.TwoSidedShadowMaterial = material;
            return material;
        }

        /// <summary>
        /// Estimates the instance's screen-relative height and returns the first LOD whose
        /// transition height it meets or exceeds, or -1 when it is smaller than every threshold.
        /// Size is LodSize or the largest local bounds axis, times the largest absolute scale axis.
        /// Example: size 2, scale (1, -3, 2), field of view 60 at distance 10 gives diameter 6 over
        /// view height 2·10·tan 30° ≈ 11.55, about 0.52; with LOD bias 1 and thresholds 0.6, 0.3,
        /// 0.1 the result is LOD 1.
        /// </summary>
        private static int SelectLod(
            Camera camera,
            SceneSpatialObjectPrototypeDescriptor prototype,
            Matrix4x4 rootMatrix,
            Vector3 instanceScale)
        {
            float localSize = prototype.LodSize > 0f
                ? prototype.LodSize
                : Mathf.Max(
                    Mathf.Max(prototype.LocalBounds.size.x,
                              prototype.LocalBounds.size.y),
                    prototype.LocalBounds.size.z);
            float scaleMax = Mathf.Max(
                Mathf.Max(Mathf.Abs(instanceScale.x),
                          Mathf.Abs(instanceScale.y)),
                Mathf.Abs(instanceScale.z));
            // The 1e-4 floors here and below keep the ratio finite for zero sizes, zero
            // orthographic size or zero bias.
            float sphereDiameter = Mathf.Max(1e-4f, localSize * scaleMax);

            float screenHeight;
            // Orthographic view height does not depend on distance, so only the camera's
            // orthographic size matters.
            if (camera.orthographic)
            {
                screenHeight = sphereDiameter /
                               Mathf.Max(1e-4f,
                                         2f * camera.orthographicSize);
            }
            else
            {
                var worldReferencePoint = rootMatrix.MultiplyPoint3x4(
                    prototype.LodLocalReferencePoint);
                // Distance is measured from the camera to the transformed LOD reference point and
                // never less than the near plane.
                float distance = Mathf.Max(
                    camera.nearClipPlane,
                    Vector3.Distance(
                        camera.transform.position,
                        worldReferencePoint));
                float worldHeight = 2f * distance *
                                    Mathf.Tan(camera.fieldOfView * 0.5f *
                                              Mathf.Deg2Rad);
                screenHeight = sphereDiameter /
                               Mathf.Max(1e-4f, worldHeight);
            }

            screenHeight *= Mathf.Max(1e-4f, QualitySettings.lodBias);
            var lods = prototype.Lods;
            for (int i = 0; i < lods.Length; i++)
            {
                if (screenHeight >= lods[i].ScreenRelativeTransitionHeight)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Destroy defers destruction and is meant for play mode; edit mode needs DestroyImmediate.
        /// </summary>
        private static void DestroyMaterial(Material material)
        {
            if (material == null)
                return;

            if (Application.isPlaying)
                UnityEngine.Object.Destroy(material);
            else
                UnityEngine.Object.DestroyImmediate(material);
        }

        /// <summary>
        /// True for any value that is neither NaN nor positive or negative infinity.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
