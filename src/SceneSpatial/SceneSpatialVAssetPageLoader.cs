/*
 * Loads a page asset by its descriptor's AssetPath through IVAssetSystem and wraps the result in a
 * lease that holds the load handle. Each failure after the load returns releases the handle before
 * throwing, and disposing the lease releases it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace VContainerFramework.Framework.SceneSpatial
{
    /// <summary>
    /// Adapts the project's async VAssetSystem to a page lease that releases the loaded asset
    /// exactly once.
    /// </summary>
    public sealed class SceneSpatialVAssetPageLoader : ISceneSpatialPageLoader
    {
        private readonly IVAssetSystem _assetSystem;

        public SceneSpatialVAssetPageLoader(IVAssetSystem assetSystem)
        {
            _assetSystem = assetSystem
                ?? throw new ArgumentNullException(nameof(assetSystem));
        }

        public async Task<ISceneSpatialPageLease> LoadAsync(
            SceneSpatialPageDescriptor descriptor,
            CancellationToken cancellationToken)
        {
            // This check runs before the cancellation check, so a bad descriptor throws
            // ArgumentException even when the token is already cancelled.
            if (string.IsNullOrWhiteSpace(descriptor.AssetPath))
                throw new ArgumentException("Page descriptor has no runtime asset path.", nameof(descriptor));

            cancellationToken.ThrowIfCancellationRequested();
            // The token is not passed to LoadAsync, so cancellation is observed only before the
            // call and after it completes.
            var loadInfo = await _assetSystem
                .LoadAsync<SceneSpatialPageAsset>(descriptor.AssetPath);
            if (loadInfo == null || loadInfo.Asset == null)
            {
                loadInfo?.Release(false);
                throw new InvalidOperationException(
                    $"Failed to load Scene Spatial page '{descriptor.AssetPath}'.");
            }

            if (loadInfo.Asset is not SceneSpatialPageAsset pageAsset)
            {
                loadInfo.Release(false);
                throw new InvalidOperationException(
                    $"Asset '{descriptor.AssetPath}' is not a {nameof(SceneSpatialPageAsset)}.");
            }

            // If cancellation arrives during the load, the loaded asset is still released before
            // OperationCanceledException is thrown.
            if (cancellationToken.IsCancellationRequested)
            {
                loadInfo.Release(false);
                cancellationToken.ThrowIfCancellationRequested();
            }

            return new VAssetPageLease(loadInfo, pageAsset);
        }

        private sealed class VAssetPageLease : ISceneSpatialPageLease
        {
            private VAssetSystem.AssetLoadInfo _loadInfo;

            public VAssetPageLease(
                VAssetSystem.AssetLoadInfo loadInfo,
                SceneSpatialPageAsset asset)
            {
                _loadInfo = loadInfo;
                Asset = asset;
            }

            public SceneSpatialPageAsset Asset { get; private set; }

            /// <summary>
            /// Clearing _loadInfo before Release makes any later call return early, so the handle
            /// is released at most once. Asset is null afterwards.
            /// </summary>
            public void Dispose()
            {
                var loadInfo = _loadInfo;
                if (loadInfo == null)
                    return;

                _loadInfo = null;
                Asset = null;
                loadInfo.Release(false);
            }
        }
    }
}
