/*
 * Connects a page streamer to a render backend for one camera. Every Initialize overload ends in
 * the last one, which shuts down earlier state, checks its inputs, picks a backend through the
 * policy, subscribes to streamer events and adds pages already loaded. LateUpdate moves the
 * streamer observer to the camera, ticks it, raises Ready once the load radius is ready, and
 * renders while rendering is active. An update exception, a page the backend refuses or a page
 * whose retries are exhausted goes through Fail, which records the error, shuts down and raises
 * FatalError. The streamer is disposed on shutdown only when it was handed over as owned.
 */
using System;
using UnityEngine;
namespace VContainerFramework.Framework.SceneSpatial
{
    /// <summary>
    /// Renderer for one resident world. The owner of this component decides its
    /// GameObject and teardown policy.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public sealed class SceneSpatialRenderer : MonoBehaviour
    {
        /// <summary>
        /// Raised at most once per initialization, from TryBecomeReady.
        /// </summary>
        public event Action Ready;
        public event Action<string> FatalError;

        [SerializeField] private SceneSpatialRenderBackendPreference _backendPreference;
        /// <summary>
        /// Min only limits the inspector; ConfigureBackend clamps the value separately.
        /// </summary>
        [SerializeField, Min(1f)] private int _minimumGpuInstanceCount = 128;
        /// <summary>
        /// When false, LateUpdate still streams pages and can raise Ready but skips drawing.
        /// </summary>
        [SerializeField] private bool _renderingActive = true;

        private SceneSpatialWorldManifest _manifest;
        private SceneSpatialPageStreamer _streamer;
        private ISceneSpatialRenderBackend _backend;
        private Camera _camera;
        private bool _ownsStreamer;
        private bool _initialized;
        /// <summary>
        /// Reset by every Initialize and Shutdown, so Ready can fire again after re-initialization.
        /// </summary>
        private bool _ready;

        public bool IsInitialized => _initialized;
        public bool IsReady => _ready;
        public bool RenderingActive => _renderingActive;
        public string LastError { get; private set; }
        public string LastPageLoadError { get; private set; }
        public SceneSpatialRenderBackendKind BackendKind => _backend?.Kind ?? SceneSpatialRenderBackendKind.None;
        public SceneSpatialRenderStats LastFrameStats => _backend?.LastFrameStats ?? default;
        public SceneSpatialPageStreamer Streamer => _streamer;

        /// <summary>
        /// Allowed only while uninitialized with no backend, which includes after Shutdown; a count
        /// of 0 becomes 1.
        /// </summary>
        public void ConfigureBackend(
            SceneSpatialRenderBackendPreference preference,
            int minimumGpuInstanceCount = 128)
        {
            if (_initialized || _backend != null)
                throw new InvalidOperationException("The Scene Spatial backend must be configured before initialization.");
            _backendPreference = preference;
            _minimumGpuInstanceCount = Mathf.Max(1, minimumGpuInstanceCount);
        }

        public string BackendSelectionReason { get; private set; }

        /// <summary>
        /// Both GPU key counts report 0 unless the hybrid backend is active.
        /// </summary>
        public int ActiveGpuRenderKeyCount
            => _backend is SceneSpatialHybridRenderBackend hybrid
                ? hybrid.ActiveGpuRenderKeyCount
                : 0;

        public int SupportedGpuRenderKeyCount
            => _backend is SceneSpatialHybridRenderBackend hybrid
                ? hybrid.SupportedGpuRenderKeyCount
                : 0;

        /// <summary>
        /// Takes GPU resources from the manifest; a null manifest passes null resources instead of
        /// throwing here.
        /// </summary>
        public bool Initialize(
            SceneSpatialWorldManifest manifest,
            IVAssetSystem assetSystem,
            Camera camera,
            SceneSpatialPageStreamerSettings settings,
            out string error)
            => Initialize(
                manifest,
                assetSystem,
                camera,
                settings,
                manifest != null ? manifest.GpuResources : null,
                out error);

        /// <summary>
        /// GPU resources are passed explicitly instead of being read from the manifest.
        /// </summary>
        public bool Initialize(
            SceneSpatialWorldManifest manifest,
            IVAssetSystem assetSystem,
            Camera camera,
            SceneSpatialPageStreamerSettings settings,
            SceneSpatialGpuRuntimeResources gpuResources,
            out string error)
        {
            if (assetSystem is null)
            {
                error = "Asset system is null.";
                return false;
            }

            SceneSpatialPageStreamer streamer;
            // Streamer constructor exceptions become an error string rather than propagating.
            try
            {
                streamer = new SceneSpatialPageStreamer(
                    manifest,
                    new SceneSpatialVAssetPageLoader(assetSystem),
                    settings);
            }
            catch (Exception exception)
            {
                error = $"Failed to create the page streamer: {exception.Message}";
                return false;
            }

            // This overload created the streamer, so it passes ownership on and disposes the
            // streamer itself when initialization fails.
            if (Initialize(manifest, streamer, camera, ownsStreamer: true, gpuResources, out error))
                return true;
            streamer.Dispose();
            return false;
        }

        public bool Initialize(
            SceneSpatialWorldManifest manifest,
            SceneSpatialPageStreamer streamer,
            Camera camera,
            bool ownsStreamer,
            out string error)
            => Initialize(
                manifest,
                streamer,
                camera,
                ownsStreamer,
                manifest != null ? manifest.GpuResources : null,
                out error);

        public bool Initialize(
            SceneSpatialWorldManifest manifest,
            SceneSpatialPageStreamer streamer,
            Camera camera,
            bool ownsStreamer,
            SceneSpatialGpuRuntimeResources gpuResources,
            out string error)
        {
            // Shutting down first means a failed re-initialization leaves the renderer
            // uninitialized instead of running on old state.
            Shutdown();
            if (camera == null)
            {
                error = "Scene Spatial renderer requires a camera.";
                return false;
            }
            if (streamer == null || streamer.IsDisposed)
            {
                error = "Scene Spatial renderer requires a live page streamer.";
                return false;
            }

            var selection = SceneSpatialRenderBackendPolicy.Select(_backendPreference);
            if (!selection.Supported)
            {
                error = selection.Reason;
                return false;
            }

            // The manifest is checked by the CPU backend's validation whichever backend is chosen.
            if (!SceneSpatialCpuRenderBackend.ValidateManifest(manifest, out error))
                return false;

            if (!TryCreateBackend(
                    manifest,
                    selection,
                    gpuResources,
                    out var backend,
                    out string selectionReason,
                    out error))
                return false;

            // State is stored only after the backend exists, so every earlier failure leaves the
            // fields as Shutdown left them.
            _manifest = manifest;
            _streamer = streamer;
            _backend = backend;
            _camera = camera;
            _ownsStreamer = ownsStreamer;
            _ready = false;
            LastError = null;
            LastPageLoadError = null;
            BackendSelectionReason = selectionReason;
            _streamer.PageLoaded += OnPageLoaded;
            _streamer.PageUnloaded += OnPageUnloaded;
            _streamer.PageLoadFailed += OnPageLoadFailed;

            // Pages loaded before the subscription above are added here, since their PageLoaded
            // events have already fired.
            for (int i = 0; i < _streamer.LoadedPages.Count; i++)
            {
                var loadedPage = _streamer.LoadedPages[i];
                if (!_backend.AddPage(loadedPage.Asset, loadedPage.Runtime, out error))
                {
                    // A page the backend refuses tears everything down, disposing the backend and
                    // an owned streamer.
                    Shutdown();
                    return false;
                }
            }

            // Set last, so LateUpdate does nothing until every step has succeeded.
            _initialized = true;
            error = null;
            return true;
        }

        public void SetRenderingActive(bool active) => _renderingActive = active;

        /// <summary>
        /// Releases streamer and backend resources while preserving the component itself.
        /// </summary>
        public void Shutdown()
        {
            _initialized = false;
            _ready = false;
            if (_streamer != null)
            {
                // Handlers are removed before disposal, so later streamer events no longer reach
                // this renderer.
                _streamer.PageLoaded -= OnPageLoaded;
                _streamer.PageUnloaded -= OnPageUnloaded;
                _streamer.PageLoadFailed -= OnPageLoadFailed;
            }
            _backend?.Dispose();
            _backend = null;
            // A streamer that was not handed over stays alive for its owner.
            if (_ownsStreamer)
                _streamer?.Dispose();
            _streamer = null;
            _manifest = null;
            _camera = null;
            _ownsStreamer = false;
            BackendSelectionReason = null;
        }

        /// <summary>
        /// A GpuDriven selection with valid resources builds the hybrid backend. A forced GpuDriven
        /// preference turns any hybrid failure or missing resources into an error, while Auto falls
        /// back to the CPU backend with a reason. A CpuInstanced selection goes straight to the CPU
        /// backend.
        /// </summary>
        private bool TryCreateBackend(
            SceneSpatialWorldManifest manifest,
            SceneSpatialRenderBackendSelection selection,
            SceneSpatialGpuRuntimeResources gpuResources,
            out ISceneSpatialRenderBackend backend,
            out string selectionReason,
            out string error)
        {
            backend = null;
            selectionReason = selection.Reason;

            if (selection.Kind == SceneSpatialRenderBackendKind.GpuDriven)
            {
                if (gpuResources != null && gpuResources.IsValid)
                {
                    try
                    {
                        // Forced GpuDriven uses a threshold of 1; Auto uses the configured
                        // minimum, 128 by default, which the reason text describes as resident
                        // instances per RenderKey.
                        int threshold = _backendPreference == SceneSpatialRenderBackendPreference.GpuDriven
                            ? 1
                            : Math.Max(1, _minimumGpuInstanceCount);
                        backend = new SceneSpatialHybridRenderBackend(
                            manifest,
                            gpuResources,
                            threshold);
                        selectionReason =
                            "GPU/CPU hybrid enabled; compatible RenderKeys " +
                            $"use GPU at {threshold}+ resident instances.";
                        error = null;
                        return true;
                    }
                    catch (Exception exception)
                    {
                        if (_backendPreference == SceneSpatialRenderBackendPreference.GpuDriven)
                        {
                            error = $"Failed to create the GPU driven backend: {exception.Message}";
                            return false;
                        }
                        // Leaves the try without returning, so the CPU backend below is built and
                        // this fallback reason is kept.
                        selectionReason = $"GPU backend initialization failed; CPU fallback: {exception.Message}";
                    }
                }
                else if (_backendPreference == SceneSpatialRenderBackendPreference.GpuDriven)
                {
                    error = "GPU driven rendering was forced, but the manifest does not reference complete GPU runtime resources.";
                    return false;
                }
                else
                {
                    selectionReason = "Manifest has no complete GPU runtime resources; CPU instancing selected.";
                }
            }

            try
            {
                backend = new SceneSpatialCpuRenderBackend(manifest);
                error = null;
                return true;
            }
            catch (Exception exception)
            {
                error = $"Failed to create the CPU render backend: {exception.Message}";
                return false;
            }
        }

        /// <summary>
        /// DefaultExecutionOrder(1000) runs this LateUpdate after scripts on the default order, so
        /// the camera position read here is that frame's final one.
        /// </summary>
        private void LateUpdate()
        {
            if (!_initialized || _camera == null || _streamer == null) return;
            try
            {
                // The observer moves before Tick, so loading decisions use the current camera
                // position.
                _streamer.UpdateObserver(_camera.transform.position);
                _streamer.Tick(Time.unscaledTime);
                TryBecomeReady();
                // Tick can raise page events that call Fail and shut down, so _initialized is
                // checked again before drawing.
                if (_initialized && _renderingActive)
                    _backend.Render(_camera);
            }
            catch (Exception exception)
            {
                Fail($"Scene Spatial update failed: {exception.Message}");
            }
        }

        private void OnPageLoaded(SceneSpatialLoadedPage page)
        {
            // Ignores events that arrive once there is no backend.
            if (!_initialized && _backend == null) return;
            if (!_backend.AddPage(page.Asset, page.Runtime, out string error))
            {
                Fail($"Page {page.PageCoord} cannot be rendered: {error}");
                return;
            }
            TryBecomeReady();
        }

        private void TryBecomeReady()
        {
            if (_ready || !_initialized || _streamer == null || !_streamer.IsLoadRadiusReady)
                return;
            _ready = true;
            Ready?.Invoke();
        }

        /// <summary>
        /// The null check covers events that arrive after shutdown.
        /// </summary>
        private void OnPageUnloaded(Vector2Int pageCoord) => _backend?.RemovePage(pageCoord);

        private void OnPageLoadFailed(Vector2Int pageCoord, string error)
        {
            LastPageLoadError = $"Page {pageCoord} failed to load: {error}";
            // A single failure is only recorded; it becomes fatal once the streamer reports
            // retries exhausted for that page.
            if (_streamer != null && _streamer.IsRetryExhausted(pageCoord))
            {
                Fail(LastPageLoadError);
            }
        }

        private void Fail(string error)
        {
            // Returns early once torn down, so one failure chain raises FatalError once.
            if (!_initialized && _backend == null) return;
            LastError = string.IsNullOrWhiteSpace(error)
                ? "Unknown Scene Spatial rendering failure."
                : error;
            // FatalError is raised after Shutdown, so handlers see a torn-down renderer they can
            // initialize again.
            string fatal = LastError;
            Shutdown();
            FatalError?.Invoke(fatal);
        }
        private void OnDestroy() => Shutdown();
    }
}
