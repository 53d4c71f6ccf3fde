// Stand-in for the Unity engine's rendering enums and pipeline types: plain values that the
// project reads and a test sets.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly
    }

    public enum LightProbeUsage
    {
        Off = 0,
        BlendProbes = 1,
        UseProxyVolume = 2,
        CustomProvided = 4
    }

    public enum ReflectionProbeUsage
    {
        Off,
        BlendProbes,
        BlendProbesAndSkybox,
        Simple
    }

    public enum GraphicsDeviceType
    {
        Direct3D11 = 2,
        OpenGLES3 = 11,
        Metal = 16,
        OpenGLCore = 17,
        Direct3D12 = 18,
        Vulkan = 21,
        Null = 4
    }

    public abstract class RenderPipelineAsset : ScriptableObject
    {
    }

    public static class GraphicsSettings
    {
        /// <summary>
        /// Settable here and returns what was last set; in Unity it is read-only and reports the
        /// active pipeline asset.
        /// </summary>
        public static RenderPipelineAsset currentRenderPipeline { get; set; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public bool supportsMainLightShadows { get; set; } = true;
        public bool supportsAdditionalLightShadows { get; set; }
        public float shadowDistance { get; set; } = 50f;
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderShadows = true;
    }
}
