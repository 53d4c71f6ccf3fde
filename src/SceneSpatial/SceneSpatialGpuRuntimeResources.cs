/*
 * Asset holding the culling compute shader and the lit, unlit and grass shaders that the
 * GPU-driven backend is built from. The constants give the project paths where this asset and each
 * shader are expected.
 */
using UnityEngine;
namespace VContainerFramework.Framework.SceneSpatial
{
    /// <summary>
    /// A manifest is considered GPU-capable only after all four concrete shader
    /// assets are resolved together.
    /// </summary>
    [CreateAssetMenu(fileName = "SceneSpatialGpuRuntimeResources", menuName = "VContainerFramework/Scene Spatial/GPU Runtime Resources")]
    public sealed class SceneSpatialGpuRuntimeResources : ScriptableObject
    {
        public const string DefaultAssetPath = "Assets/GameRes/SceneSpatial/SceneSpatialGpuRuntimeResources.asset";
        public const string DefaultCullingShaderAssetPath = "Assets/GameRes/Shaders/SceneSpatial/SceneSpatialGpuCulling.compute";
        public const string DefaultLitShaderAssetPath = "Assets/GameRes/Shaders/SceneSpatial/SceneSpatialGpuDrivenLit.shader";
        public const string DefaultUnlitShaderAssetPath = "Assets/GameRes/Shaders/SceneSpatial/SceneSpatialGpuDrivenUnlit.shader";
        public const string DefaultGrassShaderAssetPath = "Assets/GameRes/Shaders/SceneSpatial/SceneSpatialGpuDrivenGrass.shader";

        public ComputeShader CullingShader;
        public Shader LitShader;
        public Shader UnlitShader;
        public Shader GrassShader;

        /// <summary>
        /// Uses Unity's overloaded null check, so a missing or destroyed shader reference also
        /// makes the set invalid.
        /// </summary>
        public bool IsValid => CullingShader != null && LitShader != null && UnlitShader != null && GrassShader != null;
    }
}
