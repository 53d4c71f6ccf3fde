using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Object = UnityEngine.Object;

namespace VContainerFramework.Framework {
    /// <summary>
    /// Bundle-backed loads: the dependencies first, then the asset's own bundle, then the asset.
    /// Every failure hands back the bundle references it took, so none leaks.
    /// </summary>
    public partial class VAssetSystem {
        private async Task<AssetLoadInfo> LoadABUncachedAsync<T>(string path, Action<float> onProgress) where T : Object {
            string abName = _manifest?.GetABnameByAssetPath(path);
            if (string.IsNullOrEmpty(abName)) {
                Debug.LogError("VAssetSystem: AB not found for path: " + path);
                return null;
            }

            float lastProgress = 0f;
            void Report(float value) => ReportProgress(ref lastProgress, onProgress, value);
            var (bundleInfo, deps) = await LoadBundleGraphAsync(abName, Report);
            if (bundleInfo == null) { return null; }

            var request = bundleInfo.Bundle.LoadAssetAsync(path, GetAssetType<T>());
            await AwaitAsyncOp(request, 30f, "加载资源，路径=" + path);
            Report(1f);
            return CreateInfoOrRelease(path, request.asset as T, abName, deps);
        }

        private AssetLoadInfo LoadABSync<T>(string path) where T : Object {
            string abName = _manifest?.GetABnameByAssetPath(path);
            if (string.IsNullOrEmpty(abName)) {
                Debug.LogError("VAssetSystem: AB not found for path: " + path);
                return null;
            }

            var deps = GetCachedDeps(abName);
            for (int i = 0; i < deps.Length; i++) {
                if (LoadBundleSync(deps[i]) == null) {
                    ReleaseAcquiredDependencies(deps, i, true);
                    return null;
                }
            }

            var bundleInfo = LoadBundleSync(abName);
            if (bundleInfo == null) {
                ReleaseAcquiredDependencies(deps, deps.Length, true);
                return null;
            }

            return CreateInfoOrRelease(path, bundleInfo.Bundle.LoadAsset(path, GetAssetType<T>()) as T, abName, deps);
        }

        /// <summary>
        /// Loads every asset of type T in the bundle into results. The lease holds one reference to
        /// the bundle and its dependencies; null means nothing is held.
        /// </summary>
        private async Task<BundleLoadLease> LoadABAllAsync<T>(string abName, List<T> results, Action<float> onProgress = null) where T : Object {
            float lastProgress = 0f;
            void Report(float value) => ReportProgress(ref lastProgress, onProgress, value);
            var (bundleInfo, deps) = await LoadBundleGraphAsync(abName, Report);
            if (bundleInfo == null) { return null; }

            Object[] all;
            lock (_allAssetsCache) { _allAssetsCache.TryGetValue(abName, out all); }
            if (all == null) {
                var request = bundleInfo.Bundle.LoadAllAssetsAsync(typeof(Object));
                await AwaitAsyncOp(request, 30f, "加载全部资源，AssetBundle=" + abName);
                all = request.allAssets;
                lock (_allAssetsCache) { _allAssetsCache[abName] = all; }
            }

            for (int i = 0; i < all.Length; i++) {
                if (all[i] is T asset) { results.Add(asset); }
            }
            Report(1f);
            return new BundleLoadLease { AbName = abName, Dependencies = deps };
        }

        /// <summary>
        /// Loads the dependencies, then the bundle, taking one reference on each; on failure none is
        /// held and the bundle info is null.
        /// </summary>
        private async Task<(BundleInfo info, string[] deps)> LoadBundleGraphAsync(string abName, Action<float> report) {
            var deps = GetCachedDeps(abName);
            for (int i = 0; i < deps.Length; i++) {
                int index = i;
                var dep = await LoadBundleAsync(deps[i], p => report(DEP_WEIGHT * (index + p) / deps.Length));
                if (dep == null) {
                    ReleaseAcquiredDependencies(deps, i, true);
                    return (null, deps);
                }
            }
            report(DEP_WEIGHT);

            var info = await LoadBundleAsync(abName, p => report(DEP_WEIGHT + AB_WEIGHT * p));
            if (info == null) {
                ReleaseAcquiredDependencies(deps, deps.Length, true);
            }
            return (info, deps);
        }

        private AssetLoadInfo CreateInfoOrRelease<T>(string path, T asset, string abName, string[] deps) where T : Object {
            if (asset == null) {
                Debug.LogError("VAssetSystem: asset not found in AB " + abName + ": " + path);
                ReleaseAcquiredBundleGraph(abName, deps, true);
                return null;
            }

            // An info that already existed holds its own references to the graph.
            var info = CreateInfo(path, asset, abName, out bool created);
            if (!created) { ReleaseAcquiredBundleGraph(abName, deps, true); }
            return info;
        }
    }
}
