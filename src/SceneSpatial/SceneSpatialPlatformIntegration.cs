/*
 * A loader fetches a page asynchronously from its descriptor, honouring the cancellation token,
 * and returns a disposable lease that exposes the page asset.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace VContainerFramework.Framework.SceneSpatial
{
    public interface ISceneSpatialPageLease : IDisposable
    {
        SceneSpatialPageAsset Asset { get; }
    }

    public interface ISceneSpatialPageLoader
    {
        Task<ISceneSpatialPageLease> LoadAsync(SceneSpatialPageDescriptor descriptor, CancellationToken cancellationToken);
    }
}
