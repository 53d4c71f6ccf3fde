/*
 * Decides whether shadows apply for a camera and how far they reach. Under URP it combines the
 * camera's renderShadows flag with the asset's main or additional light shadow support, and
 * otherwise it uses the quality settings. In both cases the distance is capped at the camera's far
 * clip plane.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace VContainerFramework.Framework.SceneSpatial
{
    internal readonly struct SceneSpatialShadowSettings
    {
        public readonly bool Enabled;
        public readonly float Distance;

        public SceneSpatialShadowSettings(bool enabled, float distance)
        {
            Enabled = enabled;
            // Disabled settings always carry distance 0, and a negative distance is clamped to 0.
            Distance = enabled ? Mathf.Max(0f, distance) : 0f;
        }
    }

    internal static class SceneSpatialShadowSettingsResolver
    {
        public static SceneSpatialShadowSettings Resolve(Camera camera)
        {
            if (camera == null || !SystemInfo.supportsShadows)
                return new SceneSpatialShadowSettings(false, 0f);

            if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset urp)
            {
                bool cameraAllowsShadows = true;
                // A camera without URP camera data is treated as allowing shadows.
                if (camera.TryGetComponent(out UniversalAdditionalCameraData cameraData))
                    cameraAllowsShadows = cameraData.renderShadows;

                bool lightingSupportsShadows =
                    urp.supportsMainLightShadows ||
                    urp.supportsAdditionalLightShadows;
                // With a shadow distance of 50, a far plane of 1000 gives 50 and a far plane of 30
                // gives 30.
                float distance = Mathf.Min(urp.shadowDistance, camera.farClipPlane);
                return new SceneSpatialShadowSettings(
                    cameraAllowsShadows && lightingSupportsShadows,
                    distance);
            }

            return new SceneSpatialShadowSettings(
                QualitySettings.shadows != ShadowQuality.Disable,
                Mathf.Min(QualitySettings.shadowDistance, camera.farClipPlane));
        }
    }
}
