/*
 * Contract for an asset service that has configuration and asynchronous initialisation next to its
 * loading members. It loads assets and sprite atlases by path, instantiates prefabs, unloads
 * single paths or scenes, and releases everything. Loads return VAssetSystem.AssetLoadInfo records
 * rather than raw objects, and several asynchronous variants report progress through a float
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace VContainerFramework.Framework
{
    public interface IVAssetSystem
    {
        /// <summary>
        /// Every parameter has a default, so callers pass only the options they change; useAB
        /// defaults to true and encryptOffset to zero.
        /// </summary>
        void Configure(
            string editorPrefix = null,
            string abBasePath = null,
            ulong encryptOffset = 0UL,
            bool webgl = false,
            string cdnBaseUrl = null,
            string StreamingAssetsPath = null,
            bool useAB = true);

        Task InitializeAsync();

        /// <summary>
        /// Synchronous counterpart of LoadAsync, with the same UnityEngine.Object constraint.
        /// </summary>
        VAssetSystem.AssetLoadInfo Load<T>(string path) where T : UnityEngine.Object;

        Task<VAssetSystem.AssetLoadInfo> LoadAsync<T>(string path) where T : UnityEngine.Object;

        Task<VAssetSystem.AssetLoadInfo> LoadAsync<T>(string path, Action<float> onProgress) where T : UnityEngine.Object;

        Task<List<VAssetSystem.AssetLoadInfo>> LoadAllAsync<T>(string path, Action<float> onProgress = null) where T : UnityEngine.Object;

        Task<VAssetSystem.AssetLoadInfo> LoadSpriteAsync(string atlasPath, string spriteName, Action<float> onProgress = null);

        Task<List<VAssetSystem.AssetLoadInfo>> LoadSpritesAllAsync(string atlasPath, Action<float> onProgress = null);

        GameObject Instantiate(string path, Transform parent = null);

        Task<GameObject> InstantiateAsync(string path, Transform parent = null);

        /// <summary>
        /// Typed variant that returns a Component of type T rather than the GameObject.
        /// </summary>
        T Instantiate<T>(string path, Transform parent = null) where T : Component;

        void Unload(string path);

        Task UnloadSceneAsync(string sceneName);

        void ReleaseAll();

        void Dispose();

        Shader GetShader(string shaderName);

        void WarmUpShaderVariantCollection(string shaderVariantCollectionName);
    }
}
