/*
 * Draws each page through a GPU-driven backend and a CPU instancing backend side by side. The CPU
 * backend gets a filter that turns away any render key the GPU backend claims, so each batch is
 * drawn by one path. Pages go to the GPU backend first and then the CPU one, and a CPU failure
 * rolls back the GPU add so both hold the same pages. Render runs GPU then CPU and merges their
 * frame stats.
 */
using System;
using UnityEngine;

namespace VContainerFramework.Framework.SceneSpatial
{
    /// <summary>
    /// Composite runtime backend whose lifetime is owned by a caller-owned
    /// SceneSpatialRenderer. It wraps the GPU-driven backend and uses its
    /// RenderKey gate to prevent the CPU fallback from also rendering a batch
    /// selected for the GPU.
    /// </summary>
    public sealed class SceneSpatialHybridRenderBackend : ISceneSpatialRenderBackend
    {
        private readonly SceneSpatialGpuDrivenRenderBackend _gpu;
        private readonly SceneSpatialCpuRenderBackend _cpu;
        private bool _disposed;
        public SceneSpatialHybridRenderBackend(SceneSpatialWorldManifest manifest, SceneSpatialGpuRuntimeResources resources, int minimumGpuInstanceCount)
        {
            // Incomplete resources throw before any GPU backend is created.
            if (resources == null || !resources.IsValid)
                throw new ArgumentException("Complete Scene Spatial GPU runtime resources are required.", nameof(resources));
            _gpu = new SceneSpatialGpuDrivenRenderBackend(
                manifest,
                resources.CullingShader,
                resources.LitShader,
                resources.UnlitShader,
                minimumGpuInstanceCount,
                resources.GrassShader);
            // If the CPU backend throws, the already built GPU backend is disposed before the
            // exception propagates.
            try
            {
                // The filter admits a render key to the CPU path only when ShouldRenderOnGpu
                // returns false for it.
                _cpu = new SceneSpatialCpuRenderBackend(manifest, renderKeyId => !_gpu.ShouldRenderOnGpu(renderKeyId));
            }
            catch
            {
                _gpu.Dispose();
                throw;
            }
        }
        /// <summary>
        /// Reports GpuDriven even though the CPU backend draws some keys as well.
        /// </summary>
        public SceneSpatialRenderBackendKind Kind => SceneSpatialRenderBackendKind.GpuDriven;
        public SceneSpatialRenderStats LastFrameStats { get; private set; }
        public int MinimumGpuInstanceCount => _gpu.MinimumGpuInstanceCount;
        /// <summary>
        /// Both counters scan every render key on each read; this one counts keys the GPU path
        /// supports, and the next counts keys ShouldRenderOnGpu accepts right now.
        /// </summary>
        public int SupportedGpuRenderKeyCount
        {
            get
            {
                int count = 0;
                for (int renderKeyId = 0; renderKeyId < _gpu.RenderKeyCount; renderKeyId++)
                    if (_gpu.IsRenderKeySupported(renderKeyId)) count++;
                return count;
            }
        }
        public int ActiveGpuRenderKeyCount
        {
            get
            {
                int count = 0;
                for (int renderKeyId = 0; renderKeyId < _gpu.RenderKeyCount; renderKeyId++)
                    if (_gpu.ShouldRenderOnGpu(renderKeyId)) count++;
                return count;
            }
        }
        public bool AddPage(SceneSpatialPageAsset asset, SceneSpatialPageRuntime runtime, out string error)
        {
            if (_disposed)
            {
                error = "The Scene Spatial hybrid backend is disposed.";
                return false;
            }
            if (!_gpu.AddPage(asset, runtime, out error))
                return false;
            if (_cpu.AddPage(asset, runtime, out error))
                return true;
            // Undoes the GPU add so the two backends stay in step; the error returned is the CPU
            // backend's.
            _gpu.RemovePage(asset.Data.PageCoord);
            return false;
        }
        public void RemovePage(Vector2Int pageCoord)
        {
            if (_disposed)
                return;
            _gpu.RemovePage(pageCoord);
            _cpu.RemovePage(pageCoord);
        }
        public void Render(Camera camera)
        {
            if (_disposed)
                return;
            _gpu.Render(camera);
            _cpu.Render(camera);
            var gpu = _gpu.LastFrameStats;
            var cpu = _cpu.LastFrameStats;
            // Resident pages and visible clusters take the maximum because both backends see the
            // same pages, while instances and draw calls add up because the work is split, for
            // example 3 GPU draws plus 5 CPU draws gives 8.
            LastFrameStats = new SceneSpatialRenderStats
            {
                ResidentPages = System.Math.Max(gpu.ResidentPages, cpu.ResidentPages),
                VisibleClusters = System.Math.Max(gpu.VisibleClusters, cpu.VisibleClusters),
                SubmittedInstances = gpu.SubmittedInstances + cpu.SubmittedInstances,
                DrawCalls = gpu.DrawCalls + cpu.DrawCalls
            };
        }
        public void Dispose()
        {
            if (_disposed)
                return;
            // The flag is set first, so repeated Dispose calls and later AddPage, RemovePage or
            // Render calls return early.
            _disposed = true;
            _gpu.Dispose();
            _cpu.Dispose();
            LastFrameStats = default;
        }
    }
}
