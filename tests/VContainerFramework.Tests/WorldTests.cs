/*
 * Exercises the scene-spatial world from bundles to draw calls. WorldBundles writes a manifest and
 * three pages, each page in its own bundle so bundle reference counts show which pages are
 * resident. The streaming test moves a camera across them through SceneSpatialRenderer and
 * VAssetSystem. Other tests build pages in memory with WorldData, render them through the CPU,
 * GPU-driven and hybrid backends while reading back the recorded Graphics submissions, and check
 * the bake validators, grid math, arena layout and terrain lookups directly. QualitySettings and
 * SystemInfo changes are reset in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathUtil;
using UnityEngine;
using UnityEngine.Rendering;
using VContainerFramework.Framework;
using VContainerFramework.Framework.SceneSpatial;
using Xunit;

namespace VContainerFramework.Tests
{
    public class WorldTests
    {
        /// <summary>
        /// Page coordinates five pages apart along x; their instances sit at world x 5, 55 and 105,
        /// and the camera is moved to those x values to reach each page in turn.
        /// </summary>
        private static readonly Vector2Int Near = new Vector2Int(0, 0);
        private static readonly Vector2Int Far = new Vector2Int(5, 0);
        private static readonly Vector2Int Broken = new Vector2Int(10, 0);

        private static Camera CameraAt(Vector3 position)
        {
            var camera = new GameObject("Camera").AddComponent<Camera>();
            camera.transform.position = position;
            return camera;
        }

        /// <summary>
        /// Radii of 0 keep only the camera's own page loaded; failed loads retry with no delay, up
        /// to three attempts.
        /// </summary>
        private static SceneSpatialPageStreamerSettings Streaming() => new SceneSpatialPageStreamerSettings
        {
            LoadRadiusInPages = 0, UnloadRadiusInPages = 0, RetryDelaySeconds = 0f, MaxLoadAttempts = 3,
        };

        /// <summary>A manifest and three page assets in bundles; the third page's hash does not match.</summary>
        private static TestBundles WorldBundles()
        {
            var manifest = WorldData.Manifest("RockMat");
            var near = WorldData.Page(manifest, Near, (0, new Vector3(5, 0, 8)));
            var far = WorldData.Page(manifest, Far, (0, new Vector3(55, 0, 8)));
            var broken = WorldData.Page(manifest, Broken, (0, new Vector3(105, 0, 8)));
            // Only the broken page's hash is altered, so loading it fails validation against its
            // manifest descriptor.
            broken.Data.ContentHash = "stale";
            return new TestBundles()
                .Add("world.ab", null, WorldData.Asset(WorldData.ManifestPath, manifest))
                .Add("page_near.ab", null, WorldData.Asset(WorldData.PagePath(Near), near))
                .Add("page_far.ab", null, WorldData.Asset(WorldData.PagePath(Far), far))
                .Add("page_broken.ab", null, WorldData.Asset(WorldData.PagePath(Broken), broken))
                .Write();
        }

        /// <summary>
        /// FirstOrDefault yields 0 when the bundle is no longer listed, so an unloaded page reads
        /// as 0 references.
        /// </summary>
        private static int BundleRefs(VAssetSystem assets, string bundle) =>
            assets.GetBundleDebugInfo().Where(b => b.abName == bundle).Select(b => b.refCount).FirstOrDefault();

        [Fact]
        public void PagesStreamAroundTheCameraThroughTheAssetSystem()
        {
            var files = WorldBundles();
            using var launch = new LaunchObject(s => { s.serverHost = ""; s.abBasePath = files.Root; });
            var assets = launch.Resolve<VAssetSystem>();
            // The manifest is loaded through the same asset system the renderer later streams
            // pages from.
            var manifest = (SceneSpatialWorldManifest)Player.Run(() => assets.LoadAsync<SceneSpatialWorldManifest>(WorldData.ManifestPath)).Asset;
            var camera = CameraAt(new Vector3(5, 1, 1));
            var renderer = new GameObject("World").AddComponent<SceneSpatialRenderer>();
            int ready = 0;
            string fatal = null;
            renderer.Ready += () => ready++;
            renderer.FatalError += e => fatal = e;

            Assert.True(renderer.Initialize(manifest, assets, camera, Streaming(), out string error), error);
            // With the default SystemInfo capabilities the renderer picks CPU instancing.
            Assert.Equal(SceneSpatialRenderBackendKind.CpuInstanced, renderer.BackendKind);
            Player.RunUntil(() => ready > 0);
            // Ready fires once the near page is loaded, which holds one reference on its bundle.
            Assert.Equal(1, BundleRefs(assets, "page_near.ab"));
            // Clears earlier submissions so only the next frame's draws are checked.
            Graphics.TakeSubmissions();
            Player.Frame();
            Assert.Contains(Graphics.TakeSubmissions(), s => s.Kind == "RenderMeshInstanced");
            Assert.Equal(1, renderer.LastFrameStats.ResidentPages);

            // Moving to x 55 loads the far page and unloads the near one, releasing the near
            // bundle's reference.
            camera.transform.position = new Vector3(55, 1, 1);
            Player.RunUntil(() => renderer.Streamer.GetStatus(Far) == SceneSpatialPageStatus.Loaded);
            Assert.Equal(SceneSpatialPageStatus.Unloaded, renderer.Streamer.GetStatus(Near));
            Assert.Equal(0, BundleRefs(assets, "page_near.ab"));
            Assert.Equal(1, BundleRefs(assets, "page_far.ab"));

            // The broken page fails validation; the error arrives through FatalError, the renderer
            // is no longer initialized, the failed page's bundle is released, and Ready has not
            // fired again.
            camera.transform.position = new Vector3(105, 1, 1);
            Player.RunUntil(() => fatal != null);
            Assert.Equal($"Page {Broken} failed to load: Page validation failed: Manifest descriptor does not match page {Broken}.", fatal);
            Assert.False(renderer.IsInitialized);
            Assert.Equal(0, BundleRefs(assets, "page_broken.ab"));
            Assert.Equal(1, ready);

            // A streamer whose load radius is already complete: Ready fires on the next LateUpdate.
            var streamer = new SceneSpatialPageStreamer(manifest, new SceneSpatialVAssetPageLoader(assets), Streaming());
            // Ticks a separate streamer by hand until its load radius is loaded, then hands it to
            // Initialize; IsReady stays false until one frame runs, and Ready then brings the
            // counter to 2.
            Player.RunUntil(() =>
            {
                streamer.Tick(new Vector3(5, 1, 1), Time.unscaledTime);
                return streamer.IsLoadRadiusReady;
            });
            camera.transform.position = new Vector3(5, 1, 1);
            Assert.True(renderer.Initialize(manifest, streamer, camera, true, out error), error);
            Assert.False(renderer.IsReady);
            Player.Frame();
            Assert.True(renderer.IsReady);
            Assert.Equal(2, ready);
        }

        /// <summary>
        /// Loads one page at Near into a runtime and a CPU backend, asserting each step so a
        /// failure shows its error text.
        /// </summary>
        private static (SceneSpatialCpuRenderBackend backend, SceneSpatialPageAsset page) CpuWorld(params (int, Vector3)[] instances)
        {
            var manifest = WorldData.Manifest("RockMat");
            var page = WorldData.Page(manifest, Near, instances);
            var runtime = new SceneSpatialPageRuntime();
            Assert.True(runtime.Load(page, manifest, out string error), error);
            var backend = new SceneSpatialCpuRenderBackend(manifest);
            Assert.True(backend.AddPage(page, runtime, out error), error);
            return (backend, page);
        }

        [Fact]
        public void CpuInstancingDrawsVisibleInstancesAtTheirLod()
        {
            Player.Start();
            var camera = CameraAt(new Vector3(5, 1, 0));
            try
            {
                // Shadows off: one instanced draw of sub-mesh 0 with shadow casting off.
                QualitySettings.shadows = ShadowQuality.Disable;
                var (backend, page) = CpuWorld((0, new Vector3(5, 0, 8)));
                Graphics.TakeSubmissions();
                backend.Render(camera);
                var draw = Assert.Single(Graphics.TakeSubmissions());
                Assert.Equal(("RenderMeshInstanced", 0, ShadowCastingMode.Off), (draw.Kind, draw.Index, draw.Params.shadowCastingMode));
                var instance = page.Data.Instances[0];
                // The drawn matrix is the instance's TRS followed by a one-unit upward
                // translation, so the part is drawn one unit above its root.
                Assert.Equal(Matrix4x4.TRS(instance.Position, instance.Rotation, instance.Scale) * Matrix4x4.Translate(Vector3.up), Assert.Single(draw.Matrices));
                Assert.Equal(new SceneSpatialRenderStats { ResidentPages = 1, VisibleClusters = 1, SubmittedInstances = 1, DrawCalls = 1 }, backend.LastFrameStats);

                // Far away the object fills less of the screen and takes LOD1 (sub-mesh 1).
                var (farBackend, _) = CpuWorld((0, new Vector3(5, 0, 8)));
                // A fresh backend renders the same page from z -30, 38 units from the instance at
                // z 8 instead of 8.
                camera.transform.position = new Vector3(5, 1, -30);
                farBackend.Render(camera);
                Assert.Equal(1, Assert.Single(Graphics.TakeSubmissions()).Index);

                // Behind the camera nothing is drawn.
                camera.transform.position = new Vector3(5, 1, 20);
                // The instance at z 8 is 12 units behind a camera at z 20, and the visible-cluster
                // count drops to 0.
                backend.Render(camera);
                Assert.Empty(Graphics.TakeSubmissions());
                Assert.Equal(0, backend.LastFrameStats.VisibleClusters);

                // With shadows on, the same instance is drawn twice, once with shadow casting off
                // and once as a shadows-only pass, counted as two draw calls.
                QualitySettings.shadows = ShadowQuality.All;
                camera.transform.position = new Vector3(5, 1, 0);
                backend.Render(camera);
                Assert.Equal(new[] { ShadowCastingMode.Off, ShadowCastingMode.ShadowsOnly }, Graphics.TakeSubmissions().Select(s => s.Params.shadowCastingMode));
                Assert.Equal(2, backend.LastFrameStats.DrawCalls);
            }
            finally
            {
                // Restores the global quality setting and destroys the camera even when an
                // assertion fails.
                QualitySettings.shadows = ShadowQuality.All;
                UnityEngine.Object.DestroyImmediate(camera.gameObject);
            }
        }

        private static SceneSpatialGpuRuntimeResources GpuResources()
        {
            // Each shader has the forward pass name and the contract property at 1, so the
            // GPU-driven backend can use its materials; the compute shader exposes the culling
            // kernel.
            Shader Gpu(string name) => new Shader
            {
                name = name,
                passNames = new[] { SceneSpatialGpuDrivenRenderBackend.MaterialForwardPass },
                floatDefaults = { [SceneSpatialGpuDrivenRenderBackend.MaterialContractProperty] = 1f },
            };
            var resources = ScriptableObject.CreateInstance<SceneSpatialGpuRuntimeResources>();
            resources.CullingShader = new ComputeShader { kernels = new[] { SceneSpatialGpuDrivenRenderBackend.CullingKernelName } };
            resources.LitShader = Gpu(SceneSpatialGpuDrivenRenderBackend.GpuLitShaderName);
            resources.UnlitShader = Gpu(SceneSpatialGpuDrivenRenderBackend.GpuUnlitShaderName);
            resources.GrassShader = Gpu(SceneSpatialGpuDrivenRenderBackend.GpuGrassShaderName);
            return resources;
        }

        [Fact]
        public void HybridSendsLargeSupportedKeysToTheGpuAndTheRestToCpuInstancing()
        {
            Player.Start();
            var camera = CameraAt(new Vector3(5, 1, 0));
            // Under the default capabilities Auto selects CPU instancing; once compute shaders,
            // indirect argument buffers, shader level 50 and Vulkan are reported, it selects the
            // GPU-driven backend.
            Assert.Equal(SceneSpatialRenderBackendKind.CpuInstanced, SceneSpatialRenderBackendPolicy.Select(SceneSpatialRenderBackendPreference.Auto).Kind);
            SystemInfo.supportsComputeShaders = true;
            SystemInfo.supportsIndirectArgumentsBuffer = true;
            SystemInfo.graphicsShaderLevel = 50;
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
            QualitySettings.shadows = ShadowQuality.Disable;
            try
            {
                Assert.Equal(SceneSpatialRenderBackendKind.GpuDriven, SceneSpatialRenderBackendPolicy.Select(SceneSpatialRenderBackendPreference.Auto).Kind);
                var manifest = WorldData.Manifest("RockMat", "ToonMat", "PebbleMat");
                // Three RockMat instances, one ToonMat and one PebbleMat; ToonMat then gets a
                // shader without the GPU contract.
                var page = WorldData.Page(manifest, Near,
                    (0, new Vector3(4, 0, 8)), (0, new Vector3(5, 0, 8)), (0, new Vector3(6, 0, 8)),
                    (1, new Vector3(5, 0, 7)),
                    (2, new Vector3(5, 0, 6)));
                page.Resources[1].Material.shader = new Shader { name = "Custom/Toon" };
                var runtime = new SceneSpatialPageRuntime();
                Assert.True(runtime.Load(page, manifest, out string error), error);
                var resources = GpuResources();

                // Built with 2 as its last argument: four render keys are supported, but only two
                // are active on the GPU.
                using var hybrid = new SceneSpatialHybridRenderBackend(manifest, resources, 2);
                Assert.True(hybrid.AddPage(page, runtime, out error), error);
                Assert.Equal(4, hybrid.SupportedGpuRenderKeyCount);
                Assert.Equal(2, hybrid.ActiveGpuRenderKeyCount);
                Graphics.TakeSubmissions();
                hybrid.Render(camera);
                var submitted = Graphics.TakeSubmissions();

                // Both dispatches cull 3 candidates, the three RockMat instances; ToonMat and the
                // single PebbleMat instance go to CPU instancing on layers 1 and 2.
                var dispatch = submitted.Where(s => s.Kind == "Dispatch").ToList();
                Assert.Equal(2, dispatch.Count);
                Assert.All(dispatch, d => Assert.Equal(3, d.Values["_SceneSpatialCandidateCount"]));
                var indirect = submitted.Where(s => s.Kind == "RenderMeshIndirect").ToList();
                Assert.All(indirect, d => Assert.Equal(0, d.Params.layer));
                // The RockMat LOD0 draw is the one whose indirect arguments begin with index count
                // 36; its instance buffer holds three non-default records.
                var lod0 = indirect.Single(d => d.Params.material.name.StartsWith("RockMat") && ((uint[])d.Arguments.Contents)[0] == 36);
                var records = ((GraphicsBuffer)lod0.Values[SceneSpatialGpuDrivenRenderBackend.InstancesBufferName]).Contents.Cast<object>().Where(r => !r.Equals(Activator.CreateInstance(r.GetType()))).ToList();
                Assert.Equal(3, records.Count);
                // The culling sphere sits where the part is drawn: one unit above its root, scaled by 2.
                Assert.All(records, r => Assert.Equal(2f, ((Vector4)r.GetType().GetField("Bounds").GetValue(r)).y, 3));
                // Unity's indexed indirect arguments are index count, instance count, start index,
                // base vertex and start instance: the other draw uses 12 indices starting at index
                // 36, right after LOD0's 36, with base vertex 8 and an instance count of 0 as
                // submitted.
                Assert.Equal(new uint[] { 12, 0, 36, 8, 0 }, (uint[])indirect.Single(d => d != lod0).Arguments.Contents);

                var instanced = submitted.Where(s => s.Kind == "RenderMeshInstanced").ToList();
                Assert.Equal(new[] { 1, 2 }, instanced.Select(s => s.Params.layer).OrderBy(l => l));
                // Submitted instances count 3 for each of the two GPU draws plus one each for the
                // ToonMat and PebbleMat CPU draws.
                Assert.Equal(3 + 3 + 1 + 1, hybrid.LastFrameStats.SubmittedInstances);

                // A standalone GPU-driven backend explains why key 2 (ToonMat) is refused, and
                // reports key 4 as supported yet not rendered on the GPU.
                using var gpu = new SceneSpatialGpuDrivenRenderBackend(manifest, resources.CullingShader, resources.LitShader, resources.UnlitShader, 2, resources.GrassShader);
                Assert.True(gpu.AddPage(page, runtime, out error), error);
                Assert.False(gpu.IsRenderKeySupported(2));
                Assert.Equal("Material 'ToonMat' uses unsupported shader 'Custom/Toon'.", gpu.GetRenderKeySupportReason(2));
                Assert.False(gpu.ShouldRenderOnGpu(4));
                Assert.True(gpu.IsRenderKeySupported(4));
            }
            finally
            {
                // Puts SystemInfo back to the values the first Auto check relied on.
                SystemInfo.supportsComputeShaders = false;
                SystemInfo.supportsIndirectArgumentsBuffer = false;
                SystemInfo.graphicsShaderLevel = 35;
                SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
                QualitySettings.shadows = ShadowQuality.All;
                UnityEngine.Object.DestroyImmediate(camera.gameObject);
            }
        }

        [Fact]
        public void BakeToolsBuildTreesTheValidatorsAcceptAndRefuseBrokenPages()
        {
            // Forty unit clusters on an 8 by 5 grid, x 1 to 8 and z 1 to 5, built with at most
            // four clusters per leaf, so the tree needs more than four nodes and must reference
            // every cluster exactly once.
            var clusters = Enumerable.Range(0, 40).Select(i => new SceneSpatialRenderCluster(new Bounds(new Vector3(1 + i % 8, 0, 1 + i / 8), Vector3.one), 0, i, 1)).ToArray();
            var bvh = SceneSpatialBvh4Builder.Build(clusters, maxLeafClusters: 4);
            Assert.True(bvh.Nodes.Length > 4);
            Assert.Equal(Enumerable.Range(0, 40), bvh.OrderedClusterIndices.OrderBy(i => i));
            var bounds = new Bounds(new Vector3(5, 0, 5), new Vector3(10, 10, 10));
            // One chunk covers all BVH nodes and all 40 clusters; the page bounds span 0 to 10 on
            // x and z and -5 to 5 on y.
            var data = new SceneSpatialPageData
            {
                Bounds = bounds,
                Chunks = new[] { new SceneSpatialChunkHeader(Vector2Int.zero, bounds, bvh.RootIndex, 0, bvh.Nodes.Length, 0, 40) },
                BvhNodes = bvh.Nodes,
                Clusters = bvh.OrderedClusterIndices.Select(i => clusters[i]).ToArray(),
                Instances = clusters.Select(c => new SceneSpatialInstance(c.Bounds.center, Quaternion.identity, Vector3.one)).ToArray(),
            };
            Assert.True(SceneSpatialPageValidator.Validate(data, out string error), error);
            int leaf = Array.FindIndex(data.BvhNodes, n => n.IsLeaf);
            // The moved cluster spans 8.9 to 9.9 on x and z and 3.5 to 4.5 on y, still inside the
            // page bounds but outside its leaf, so validation fails on that node.
            data.Clusters[data.BvhNodes[leaf].ClusterStart].Bounds = new Bounds(new Vector3(9.4f, 4, 9.4f), Vector3.one);
            Assert.False(SceneSpatialPageValidator.Validate(data, out error));
            Assert.Equal($"BVH node {leaf} bounds do not contain cluster {data.BvhNodes[leaf].ClusterStart}.", error);

            var manifest = WorldData.Manifest("RockMat");
            var page = WorldData.Page(manifest, Near, (0, new Vector3(5, 0, 5)));
            Assert.True(SceneSpatialPageResourceValidator.Validate(page.Data, page.Resources, manifest, out error), error);
            // A changed binding hash is refused against the manifest.
            page.Resources[0].ContentHash = "other";
            Assert.False(SceneSpatialPageResourceValidator.Validate(page.Data, page.Resources, manifest, out error));
            Assert.Equal("Page resource binding 0 hash does not match manifest.", error);
            // With RequiredResourceIds emptied and no bindings, ResourceId 0 is still reported
            // missing, so the requirement does not come from RequiredResourceIds alone.
            page.Data.RequiredResourceIds = Array.Empty<int>();
            Assert.False(SceneSpatialPageResourceValidator.Validate(page.Data, Array.Empty<SceneSpatialPageResourceBinding>(), manifest, out error));
            Assert.Equal("Page is missing required ResourceId 0.", error);

            var settings = ScriptableObject.CreateInstance<SceneSpatialBakeSettings>();
            Assert.True(settings.Validate(out error), error);
            // A backslash prefix under Assets/GameRes is accepted, a prefix under Assets/Art is
            // refused, and a NaN chunk size fails with its own message.
            settings.EditorAssetPrefix = "Assets\\GameRes\\";
            Assert.True(settings.Validate(out error), error);
            settings.EditorAssetPrefix = "Assets/Art/";
            Assert.False(settings.Validate(out error));
            settings.EditorAssetPrefix = "Assets/GameRes/";
            settings.ChunkSize = float.NaN;
            Assert.False(settings.Validate(out error));
            Assert.Equal("ChunkSize must be finite and greater than zero.", error);

            // With origin 0 and chunk size 10, x -0.5 floors to chunk -1 and z -10.5 to chunk -2;
            // with two chunks per page both give page -1, whose first chunk is (-2, -2), so the
            // chunk's place in the page is (1, 0).
            var chunk = SceneSpatialGridMath.WorldToChunk(new Vector3(-0.5f, 3, -10.5f), new Vector2(0, 0), 10f);
            Assert.Equal(new Vector2Int(-1, -2), chunk);
            var pageCoord = SceneSpatialGridMath.ChunkToPage(chunk, 2);
            Assert.Equal(new Vector2Int(-1, -1), pageCoord);
            Assert.Equal(new Vector2Int(1, 0), SceneSpatialGridMath.ChunkToLocalInPage(chunk, 2));
            Assert.Equal(chunk, SceneSpatialGridMath.PageToFirstChunk(pageCoord, 2) + SceneSpatialGridMath.ChunkToLocalInPage(chunk, 2));
            // Page -1 with two chunks of 10 starts at world -20, and the point (-20, -20) on that
            // edge maps back to the same page.
            Assert.Equal(new Vector2(-20, -20), SceneSpatialGridMath.PageToWorldOrigin(pageCoord, Vector2.zero, 10f, 2));
            Assert.Equal(pageCoord, SceneSpatialGridMath.WorldToPage(new Vector3(-20, 0, -20), Vector2.zero, 10f, 2));
        }

        [Fact]
        public void ArenaLayoutRulesAndTerrainHeightLookups()
        {
            // Cells at x -10 and x 11 and the even-even cell (2, -4) are hard walls; the odd-x
            // cell (1, 2) is not.
            Assert.True(QQTangArenaLayout.IsHardWall(new Vector2Int(-10, 3)));
            Assert.True(QQTangArenaLayout.IsHardWall(new Vector2Int(11, 0)));
            Assert.True(QQTangArenaLayout.IsHardWall(new Vector2Int(2, -4)));
            Assert.False(QQTangArenaLayout.IsHardWall(new Vector2Int(1, 2)));
            Assert.True(QQTangArenaLayout.IsSpawnSafe(new Vector2Int(-8, -5)));
            Assert.False(QQTangArenaLayout.IsSpawnSafe(new Vector2Int(-7, -6)));
            var breakable = QQTangArenaLayout.BreakableCells();
            // Breakable cells are the 19 by 13 interior minus its 9 by 7 hard cells and 4 * 3
            // spawn-safe cells, none of them a wall or spawn cell; hard walls are the 21 by 15
            // grid minus the interior's open cells.
            Assert.Equal(19 * 13 - 9 * 7 - 4 * 3, breakable.Count);
            Assert.DoesNotContain(breakable, c => QQTangArenaLayout.IsHardWall(c) || QQTangArenaLayout.IsSpawnSafe(c));
            Assert.Equal(21 * 15 - (19 * 13 - 9 * 7), QQTangArenaLayout.HardWallCells().Count);
            // Cell (3, -2) maps to world x 6 and z -4, twice its coordinates, with y 1.
            Assert.Equal(new Vector3(6, 1, -4), QQTangArenaLayout.CellToWorld(new Vector2Int(3, -2), 1f));

            var terrain = ScriptableObject.CreateInstance<TerrainInfoData>();
            terrain.MaxX = 4;
            terrain.MaxY = 3;
            // Read with raw values on a scale of 1000, the scales are 2 on x and 2.5 on z, and the
            // 4 by 3 grid holds 0 to 11 in row-major order.
            terrain.scaleX = new LFloat { rawValue = 2000 };
            terrain.scaleZ = new LFloat { rawValue = 2500 };
            terrain.Data = Enumerable.Range(0, 12).Select(i => new LFloat { rawValue = i * 1000 }).ToArray();
            // Reading [5, 3] applies the scales: 5 / 2 = 2.5 and 3 / 2.5 = 1.2 give cell (2, 1),
            // index 1 * 4 + 2 = 6, raw 6000; with false the indices are used as they are, so (3,
            // 2) gives index 2 * 4 + 3 = 11.
            Assert.Equal(6000, terrain[5, 3].rawValue);
            Assert.Equal(11000, terrain[3, 2, false].rawValue);
            // The setter writes by grid index: (1, 2) lands at 2 * 4 + 1 = 9.
            terrain[1, 2] = new LFloat { rawValue = 42 };
            Assert.Equal(42, terrain.Data[9].rawValue);
        }
    }
}
