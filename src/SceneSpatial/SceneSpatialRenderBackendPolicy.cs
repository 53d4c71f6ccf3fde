/*
 * Picks a render backend kind from a preference and the graphics device's capabilities. A device
 * without instancing gets an unsupported result. A GpuDriven preference needs GPU-driven-capable
 * hardware or is refused. Auto uses GpuDriven when the hardware allows and CPU instancing
 * otherwise, and every result carries a reason string for callers to show.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace VContainerFramework.Framework.SceneSpatial
{
    public readonly struct SceneSpatialRenderBackendSelection
    {
        public SceneSpatialRenderBackendSelection(SceneSpatialRenderBackendKind kind, bool supported, string reason)
        {
            Kind = kind;
            Supported = supported;
            // A null reason becomes empty, so Reason is never null.
            Reason = reason ?? string.Empty;
        }

        public SceneSpatialRenderBackendKind Kind { get; }
        public bool Supported { get; }
        public string Reason { get; }
    }

    public static class SceneSpatialRenderBackendPolicy
    {
        public static SceneSpatialRenderBackendSelection Select(SceneSpatialRenderBackendPreference preference)
        {
            if (!SystemInfo.supportsInstancing)
                return new SceneSpatialRenderBackendSelection(
                    SceneSpatialRenderBackendKind.None,
                    false,
                    "The current graphics device does not support GPU instancing.");

            bool hardwareCapable = IsGpuDrivenHardwareCapable();
            if (preference == SceneSpatialRenderBackendPreference.GpuDriven)
                return new SceneSpatialRenderBackendSelection(
                    hardwareCapable ? SceneSpatialRenderBackendKind.GpuDriven : SceneSpatialRenderBackendKind.None,
                    hardwareCapable,
                    hardwareCapable ? "GPU driven rendering is supported." : "The current graphics device does not meet the GPU driven requirements.");

            // Auto without capable hardware, and any other preference, falls through to CPU
            // instancing.
            if (preference == SceneSpatialRenderBackendPreference.Auto && hardwareCapable)
                return new SceneSpatialRenderBackendSelection(
                    SceneSpatialRenderBackendKind.GpuDriven,
                    true,
                    "GPU driven hardware is available; runtime batch thresholds decide GPU versus CPU rendering.");

            return new SceneSpatialRenderBackendSelection(
                SceneSpatialRenderBackendKind.CpuInstanced,
                true,
                "CPU instancing is supported on the current graphics device.");
        }

        /// <summary>
        /// Needs compute shaders, indirect argument buffers, shader level 45 or higher, and one of
        /// the four listed graphics APIs; any other device type returns false even when the feature
        /// flags pass.
        /// </summary>
        public static bool IsGpuDrivenHardwareCapable()
        {
            if (!SystemInfo.supportsInstancing ||
                !SystemInfo.supportsComputeShaders ||
                !SystemInfo.supportsIndirectArgumentsBuffer ||
                SystemInfo.graphicsShaderLevel < 45)
                return false;

            var deviceType = SystemInfo.graphicsDeviceType;
            return
                deviceType is
                    GraphicsDeviceType.Direct3D11 or
                    GraphicsDeviceType.Direct3D12 or
                    GraphicsDeviceType.Vulkan or
                    GraphicsDeviceType.Metal;
        }
    }
}
