/*
 * Defines the renderer contract: pages are added with an asset and runtime, removed by page
 * coordinate, drawn per camera, and summarized in per-frame stats.
 */
using System;
using UnityEngine;

namespace VContainerFramework.Framework.SceneSpatial
{
    public interface ISceneSpatialRenderBackend : IDisposable
    {
        SceneSpatialRenderBackendKind Kind { get; }
        SceneSpatialRenderStats LastFrameStats { get; }

        bool AddPage(SceneSpatialPageAsset asset, SceneSpatialPageRuntime runtime, out string error);
        void RemovePage(Vector2Int pageCoord);
        void Render(Camera camera);
    }
}
