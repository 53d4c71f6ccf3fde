/*
 * Contract for opening a UI stage globally and asynchronously, with optional parameters and
 * cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace VContainerFramework.Framework
{
    public interface IGlobalVUIOpener
    {
        Task OpenGlobalAsync(
            VUIStageId stageId,
            VUIParam param = null,
            CancellationToken cancellationToken = default);
    }
}
