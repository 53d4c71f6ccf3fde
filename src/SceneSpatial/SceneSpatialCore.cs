/*
 * Gathers shared constants and enums for scene spatial data: a data version number, the preferred
 * and actual render backend, content and lightmap classifications, page load states, and a render
 * stats record.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;
using VContainerFramework.Framework;

namespace VContainerFramework.Framework.SceneSpatial
{
    public static class SceneSpatialDataVersion
    {
        public const int Current = 2;
    }

    /// <summary>
    /// The requested backend; unlike SceneSpatialRenderBackendKind it has Auto where Kind has None,
    /// and the values 1 and 2 line up between the two.
    /// </summary>
    public enum SceneSpatialRenderBackendPreference : byte
    {
        Auto = 0,
        CpuInstanced = 1,
        GpuDriven = 2
    }

    public enum SceneSpatialRenderBackendKind : byte
    {
        None = 0,
        CpuInstanced = 1,
        GpuDriven = 2
    }

    public enum SceneSpatialContentKind : byte
    {
        Building = 0,
        Tree = 1,
        Grass = 2,
        Decoration = 3,
        Other = 255
    }

    public enum SceneSpatialLightmapPolicy : byte
    {
        None = 0,
        PerInstance = 1,
        LightProbes = 2
    }

    public enum SceneSpatialPageStatus : byte
    {
        Unloaded = 0,
        Queued = 1,
        Loading = 2,
        Loaded = 3,
        Failed = 4
    }

    public struct SceneSpatialRenderStats
    {
        public int ResidentPages;
        public int VisibleClusters;
        public int SubmittedInstances;
        public int DrawCalls;
    }
}
