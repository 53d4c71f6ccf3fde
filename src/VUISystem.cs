/*
 * Builds and runs a layered Unity UI. Initialize creates a screen-space overlay root canvas with
 * one sorted child canvas per VUILayerType, a dimming mask for popups and a loading overlay. Views
 * are registered by stage id and opened by finding the view class through reflection, then either
 * taking a pooled instance or instantiating the prefab through the asset system. Each opened view
 * gets its open hook called and a child VContainer scope that resolves a presenter named after it.
 * Opens and closes of one class name are coordinated through in-flight OpeningState records,
 * per-view pending close tasks and a global operation version, so a later request supersedes an
 * earlier one. Dispose closes every view, disposes presenter scopes, destroys the objects the
 * system created and clears all state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VContainer;
using VContainer.Unity;
using VContainerFramework.Core;

namespace VContainerFramework.Framework
{
    /// <summary>
    /// None of the shared dictionaries is locked, so every call and every continuation after an
    /// await must run on one thread, such as Unity's main thread.
    /// </summary>
    public class VUISystem : IVUISystem, IGlobalVUIOpener, IDisposable
    {
        private readonly IVAssetSystem _assetSystem;
        private readonly IVEventSystem _eventSystem;

        /// <summary>
        /// Tracks one open that is still in progress for a class name. Later opens and closes of
        /// the same class wait on it instead of starting their own.
        /// </summary>
        private sealed class OpeningState
        {
            /// <summary>
            /// The opener completes this in its finally block whether or not the open succeeded, so
            /// waiters read Error to learn the outcome. RunContinuationsAsynchronously queues the
            /// waiters instead of running them inside TrySetResult, so the opener's bookkeeping
            /// finishes first.
            /// </summary>
            public readonly TaskCompletionSource<bool> Completion =
                new(TaskCreationOptions.RunContinuationsAsynchronously);

            /// <summary>
            /// Completed by CloseByClassNameAsync once the close that waited on this open has
            /// finished, on both its normal and its disposed paths, so an open waiting to reopen is
            /// never left hanging.
            /// </summary>
            public readonly TaskCompletionSource<bool> CloseCompletion =
                new(TaskCreationOptions.RunContinuationsAsynchronously);

            /// <summary>
            /// Set only when the owning open throws. A concurrent open rethrows it wrapped, unless
            /// a close arrived in the meantime.
            /// </summary>
            public Exception Error;
            /// <summary>
            /// Counts close requests that arrived while the open was running. For example, it is 0
            /// when the open starts and a CloseAsync during loading makes it 1. A second open then
            /// sees a value above 0 and waits for that close before reopening.
            /// </summary>
            public int CloseGeneration;
            /// <summary>
            /// The scope under which the presenter's child scope will be created. It is also how
            /// CloseOwnedByScopeAsync finds opens that belong to a closing scope.
            /// </summary>
            public LifetimeScope OwnerScope;
        }

        /// <summary>
        /// The latest requested direction for one class name. Version comes from the global
        /// _operationVersion, so comparing it tells a waiting open whether anything newer has
        /// happened to that class.
        /// </summary>
        private readonly struct OperationIntent
        {
            public OperationIntent(long version, bool wantsOpen)
            {
                Version = version;
                WantsOpen = wantsOpen;
            }

            public long Version { get; }
            public bool WantsOpen { get; }
        }

        // Registration is keyed by the strongly typed stage enum.
        private readonly Dictionary<VUIStageId, string> _uiRegistry = new();
        /// <summary>
        /// Configs are looked up by stage id when opening, and through _classNameToStageId when
        /// closing, to decide on pooling.
        /// </summary>
        private readonly Dictionary<VUIStageId, StageConfig> _uiConfigs = new();
        /// <summary>
        /// Maps panelClass back to the stage id. If two stages share a panelClass, the last
        /// registration wins.
        /// </summary>
        private readonly Dictionary<string, VUIStageId> _classNameToStageId = new();

        /// <summary>
        /// One list per VUIType, ordered from oldest to newest. The last entry is treated as the
        /// top view by back handling, CloseTop, BringToFront and the popup mask.
        /// </summary>
        private readonly Dictionary<VUIType, List<VUIBase>> _activeUIs = new();
        /// <summary>
        /// Released instances are keyed by their concrete view type and capped at MaxPoolSize per
        /// type.
        /// </summary>
        private readonly Dictionary<Type, Stack<VUIBase>> _uiPool = new();
        /// <summary>
        /// The child scope holding each view's presenter. It is disposed when the view is closed.
        /// </summary>
        private readonly Dictionary<VUIBase, LifetimeScope> _uiScopes = new();
        /// <summary>
        /// The scope each view's child scope was created under. An entry is added only after the
        /// presenter has been wired.
        /// </summary>
        private readonly Dictionary<VUIBase, LifetimeScope> _uiOwnerScopes = new();
        /// <summary>
        /// Close work in progress per view, so a second close of the same view waits for the first
        /// one instead of running the teardown twice.
        /// </summary>
        private readonly Dictionary<VUIBase, Task> _closingUIs = new();
        /// <summary>
        /// Keyed by Type.Name, the short name, so two view types with the same short name in
        /// different namespaces share one entry.
        /// </summary>
        private readonly Dictionary<string, OpeningState> _openingUIs = new();
        /// <summary>
        /// Scopes being torn down. An open targeting one of them throws up front, and an open that
        /// finishes loading for one destroys its instance quietly.
        /// </summary>
        private readonly HashSet<LifetimeScope> _closingOwnerScopes = new();
        /// <summary>
        /// The latest intent for each class name, written by MarkOperation.
        /// </summary>
        private readonly Dictionary<string, OperationIntent> _operationIntents = new();
        /// <summary>
        /// Only ever incremented, so the first operation gets version 1 and each later one gets a
        /// larger value.
        /// </summary>
        private long _operationVersion;
        /// <summary>
        /// FindVUIType searches only the loaded assembly with this simple name, and prefixes the
        /// namespace below when a panelClass has no dot.
        /// </summary>
        private const string UnityLayerAssemblyName = "VContainerFramework.Unity";
        private const string UnityLayerNamespace = "VContainerFramework.Unity";
        /// <summary>
        /// When a view is released to a pool that already holds three instances, the view is
        /// destroyed instead of being pooled.
        /// </summary>
        private const int MaxPoolSize = 3;

        /// <summary>
        /// Owner for global opens, and the value _parentScope falls back to when a scene's scope
        /// ends.
        /// </summary>
        private readonly LifetimeScope _rootScope;
        /// <summary>
        /// Owner for ordinary opens. Each open captures it at call time, so changing it later does
        /// not move views that are already open.
        /// </summary>
        private LifetimeScope _parentScope;

        private Canvas _rootCanvas;
        private CanvasScaler _canvasScaler;
        private GameObject _popupMask;
        private GameObject _loadingOverlay;
        /// <summary>
        /// Set only when this system created the object, so Dispose destroys only what it made and
        /// leaves pre-existing scene objects alone.
        /// </summary>
        private GameObject _ownedEventSystem;
        private GameObject _ownedMainCamera;
        private bool _initialized;
        private bool _disposed;

        /// <summary>
        /// Filled by CreateLayers. It is empty before Initialize and after Dispose, so opening
        /// outside that window fails on the layer lookup.
        /// </summary>
        private readonly Dictionary<VUILayerType, Transform> _layers = new();

        /// <summary>
        /// Read only once, in CreateUIRoot, so changing it after Initialize does not affect the
        /// scaler.
        /// </summary>
        public Vector2 ReferenceResolution { get; set; } = new Vector2(1080, 1920);
        /// <summary>
        /// Uses CanvasScaler's blend, where 0 matches width, 1 matches height and 0.5 weights them
        /// equally.
        /// </summary>
        public float MatchWidthOrHeight { get; set; } = 0.5f;

        /// <summary>
        /// Both events are raised through InvokeUIEventSafely, so a throwing subscriber is logged
        /// and does not stop the other subscribers or the open or close itself.
        /// </summary>
        public event Action<VUIBase> OnUIOpened;
        public event Action<VUIBase> OnUIClosed;

        /// <summary>
        /// Opens start under the root scope until a scene sets its own; every VUIType has its
        /// list from here on.
        /// </summary>
        public VUISystem(IVAssetSystem assetSystem, IVEventSystem eventSystem, LifetimeScope rootScope)
        {
            _assetSystem = assetSystem;
            _eventSystem = eventSystem;
            _rootScope = rootScope;
            _parentScope = rootScope;
            foreach (VUIType type in Enum.GetValues(typeof(VUIType)))
                _activeUIs[type] = new List<VUIBase>();
        }

        /// <summary>
        /// Only opens started after this call are owned by the new scope.
        /// </summary>
        public void SetParentScope(LifetimeScope scope)
        {
            if (scope == null) throw new ArgumentNullException(nameof(scope));
            if (_disposed) throw new ObjectDisposedException(nameof(VUISystem));
            _parentScope = scope;
        }

        /// <summary>
        /// Falls back to the root scope only if the ending scope is the current parent. It clears
        /// the scope's closing mark only when no open still in flight targets that scope; otherwise
        /// that open's finally block clears it.
        /// </summary>
        internal void ResetParentScope(LifetimeScope scope)
        {
            if (ReferenceEquals(_parentScope, scope))
                _parentScope = _rootScope;

            if (!_openingUIs.Values.Any(opening => ReferenceEquals(opening.OwnerScope, scope)))
                _closingOwnerScopes.Remove(scope);
        }

        /// <summary>
        /// Calling it again does nothing. The order matters: layers are parented to the root
        /// canvas, the mask needs the Popup layer and the overlay needs the Top layer.
        /// </summary>
        public void Initialize()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(VUISystem));
            if (_initialized) return;
            _initialized = true;

            CreateUIRoot();
            CreateLayers();
            CreatePopupMask();
            CreateLoadingOverlay();

            // Dispose removes this subscription only when _initialized is set.
            _eventSystem.Subscribe(VGameEvent.BackPressed, OnBackPressed);
        }

        private void CreateUIRoot()
        {
            EnsureEventSystem();
            EnsureMainCamera();

            var rootGo = new GameObject("[VUIRoot]");
            rootGo.layer = LayerMask.NameToLayer("UI");

            // DontDestroyOnLoad is allowed only in play mode, so in edit mode the root stays part
            // of the scene.
            if (Application.isPlaying) UnityEngine.Object.DontDestroyOnLoad(rootGo);

            _rootCanvas = rootGo.AddComponent<Canvas>();
            // Overlay mode renders without a camera, which is why worldCamera is cleared.
            _rootCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _rootCanvas.worldCamera = null;
            _rootCanvas.sortingOrder = 0;

            _canvasScaler = rootGo.AddComponent<CanvasScaler>();
            _canvasScaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            _canvasScaler.referenceResolution = ReferenceResolution;
            _canvasScaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            _canvasScaler.matchWidthOrHeight = MatchWidthOrHeight;

            rootGo.AddComponent<GraphicRaycaster>();
        }

        /// <summary>
        /// Reuses any EventSystem already in the scene. The system creates one, and records it as
        /// its own, only when none exists.
        /// </summary>
        private void EnsureEventSystem()
        {
            if (UnityEngine.Object.FindObjectOfType<EventSystem>() != null)
                return;

            var go = new GameObject("EventSystem");
            go.transform.SetParent(null);
            go.AddComponent<EventSystem>();

            // Resolving the Input System module by its assembly-qualified name avoids a
            // compile-time dependency. Type.GetType returns null when that package is not loaded,
            // and the legacy StandaloneInputModule is used instead.
            var uiInputModuleType = Type.GetType(
                "UnityEngine.InputSystem.UI.InputSystemUIInputModule, Unity.InputSystem");
            if (uiInputModuleType != null)
                go.AddComponent(uiInputModuleType);
            else
                go.AddComponent<StandaloneInputModule>();

            if (Application.isPlaying)
                UnityEngine.Object.DontDestroyOnLoad(go);

            _ownedEventSystem = go;
        }

        /// <summary>
        /// Camera.main finds an enabled camera tagged MainCamera. A tagged camera with an
        /// AudioListener is created only when there is none.
        /// </summary>
        private void EnsureMainCamera()
        {
            if (Camera.main != null)
                return;

            var cameraGo = new GameObject("MainCamera");
            cameraGo.tag = "MainCamera";
            cameraGo.transform.SetParent(null);
            cameraGo.AddComponent<Camera>();
            cameraGo.AddComponent<AudioListener>();

            if (Application.isPlaying)
                UnityEngine.Object.DontDestroyOnLoad(cameraGo);

            _ownedMainCamera = cameraGo;
        }

        /// <summary>
        /// Each layer is a nested canvas with overrideSorting, whose sortingOrder is the enum's
        /// numeric value. The enum values therefore define the stacking: a layer with a larger
        /// value draws above one with a smaller value.
        /// </summary>
        private void CreateLayers()
        {
            foreach (VUILayerType layerType in Enum.GetValues(typeof(VUILayerType)))
            {
                var layerGo = new GameObject($"Layer_{layerType}");
                layerGo.layer = LayerMask.NameToLayer("UI");
                layerGo.transform.SetParent(_rootCanvas.transform, false);

                var canvas = layerGo.AddComponent<Canvas>();
                canvas.overrideSorting = true;
                canvas.sortingOrder = (int)layerType;

                // Stretch anchors with zero offsets make each layer fill the root canvas.
                var rect = layerGo.GetComponent<RectTransform>();
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;

                layerGo.AddComponent<GraphicRaycaster>();
                layerGo.AddComponent<VUISafeArea>();

                _layers[layerType] = layerGo.transform;
            }
        }

        /// <summary>
        /// The mask starts inactive under the Popup layer. UpdatePopupMask later moves it under the
        /// parent of the current top popup.
        /// </summary>
        private void CreatePopupMask()
        {
            _popupMask = new GameObject("PopupMask");
            _popupMask.transform.SetParent(_layers[VUILayerType.Popup], false);
            _popupMask.SetActive(false);

            var rect = _popupMask.AddComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            var image = _popupMask.AddComponent<Image>();
            image.color = new Color(0, 0, 0, 0.5f);

            var maskCanvas = _popupMask.AddComponent<Canvas>();
            maskCanvas.overrideSorting = true;
            // This is the order used until a popup opens. UpdatePopupMask then sets it to one
            // below the popup's own canvas order.
            maskCanvas.sortingOrder = -1;
            // A nested canvas is hit-tested only by its own raycaster, so the mask can take clicks.
            _popupMask.AddComponent<GraphicRaycaster>();

            // Clicks on the dimmed area are forwarded to the top popup through OnPopupMaskClick.
            var button = _popupMask.AddComponent<Button>();
            button.onClick.AddListener(OnPopupMaskClick);
        }

        /// <summary>
        /// The overlay starts inactive under the Top layer. While it is shown, its raycast-target
        /// image covers the screen.
        /// </summary>
        private void CreateLoadingOverlay()
        {
            _loadingOverlay = new GameObject("LoadingOverlay");
            _loadingOverlay.transform.SetParent(_layers[VUILayerType.Top], false);
            _loadingOverlay.SetActive(false);

            var rect = _loadingOverlay.AddComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            var image = _loadingOverlay.AddComponent<Image>();
            image.color = new Color(0, 0, 0, 0.3f);
            image.raycastTarget = true;

            var textGo = new GameObject("LoadingText");
            textGo.transform.SetParent(_loadingOverlay.transform, false);
            var textRect = textGo.AddComponent<RectTransform>();
            textRect.anchorMin = new Vector2(0.5f, 0.5f);
            textRect.anchorMax = new Vector2(0.5f, 0.5f);
            textRect.sizeDelta = new Vector2(200, 50);

            // TextMeshPro is reached through reflection so the code compiles without it. When the
            // type cannot be resolved, a legacy Text component is used instead.
            var tmpType = Type.GetType("TMPro.TextMeshProUGUI, Unity.TextMeshPro");
            if (tmpType != null)
            {
                var tmp = textGo.AddComponent(tmpType);
                var textProp = tmpType.GetProperty("text");
                if (textProp != null)
                    textProp.SetValue(tmp, "Loading...");

                var alignmentProp = tmpType.GetProperty("alignment");
                if (alignmentProp != null)
                {
                    // The alignment enum is taken from the same assembly as the text component,
                    // because this code has no compile-time reference to it.
                    var centerAlignment = Enum.Parse(
                        tmpType.Assembly.GetType("TMPro.TextAlignmentOptions"),
                        "Center");
                    alignmentProp.SetValue(tmp, centerAlignment);
                }
            }
            else
            {
                var text = textGo.AddComponent<Text>();
                text.text = "Loading...";
                text.alignment = TextAnchor.MiddleCenter;
                text.fontSize = 32;
                text.color = Color.white;
            }

            // Its own canvas lets the overlay sort on its own within the top layer; its own raycaster
            // lets its image block input to the views below.
            _loadingOverlay.AddComponent<Canvas>();
            _loadingOverlay.AddComponent<GraphicRaycaster>();
        }
        /// <summary>
        /// Registering a stage id again overwrites its path and config. The reverse name map is
        /// filled only for a non-empty panelClass, and OpenAsync throws for a stage that has none.
        /// </summary>
        public void RegisterUI(VUIStageId stageId, StageConfig config)
        {
            _uiRegistry[stageId] = config.path;
            _uiConfigs[stageId] = config;
            if (!string.IsNullOrEmpty(config.panelClass))
                _classNameToStageId[config.panelClass] = stageId;
        }

        /// <summary>
        /// Updates only the path of a stage that was already registered with a panelClass equal to
        /// typeof(T).Name. It therefore has effect only after the stage-id overload has run for
        /// that stage.
        /// </summary>
        [Obsolete("Use RegisterUI(VUIStageId, StageConfig) instead")]
        public void RegisterUI<T>(string prefabPath) where T : VUIBase
        {
            var className = typeof(T).Name;
            if (_classNameToStageId.TryGetValue(className, out var stageId))
                _uiRegistry[stageId] = prefabPath;
            else
                Debug.LogWarning($"[VUISystem] RegisterUI<{className}>: no matching VUIStageId found");
        }

        /// <summary>
        /// Like the path overload, it replaces path and config only for a stage found by the
        /// class's short name. It does not update the reverse name map.
        /// </summary>
        [Obsolete("Use RegisterUI(VUIStageId, StageConfig) instead")]
        public void RegisterUI<T>(StageConfig config) where T : VUIBase
        {
            var className = typeof(T).Name;
            if (_classNameToStageId.TryGetValue(className, out var stageId))
            {
                _uiRegistry[stageId] = config.path;
                _uiConfigs[stageId] = config;
            }
            else
            {
                Debug.LogWarning($"[VUISystem] RegisterUI<{className}>: no matching VUIStageId found");
            }
        }

        /// <summary>
        /// The same lookup as the generic overload, keyed by viewType.Name.
        /// </summary>
        [Obsolete("Use RegisterUI(VUIStageId, StageConfig) instead")]
        public void RegisterUI(Type viewType, StageConfig config)
        {
            var className = viewType.Name;
            if (_classNameToStageId.TryGetValue(className, out var stageId))
            {
                _uiRegistry[stageId] = config.path;
                _uiConfigs[stageId] = config;
            }
            else
            {
                Debug.LogWarning($"[VUISystem] RegisterUI({className}): no matching VUIStageId found");
            }
        }

        /// <summary>
        /// Returns null for a stage that was never registered.
        /// </summary>
        private StageConfig GetConfig(VUIStageId stageId)
        {
            _uiConfigs.TryGetValue(stageId, out var config);
            return config;
        }

        public Task OpenAsync(VUIStageId stageId, VUIParam param = null)
        {
            return OpenAsync(stageId, param, CancellationToken.None);
        }

        public Task OpenAsync(
            VUIStageId stageId,
            VUIParam param,
            CancellationToken cancellationToken)
        {
            // The owner is the parent scope current at this moment.
            return OpenStageAsync(stageId, param, cancellationToken, _parentScope);
        }

        public Task OpenGlobalAsync(
            VUIStageId stageId,
            VUIParam param = null,
            CancellationToken cancellationToken = default)
        {
            // Views opened here are owned by the root scope, so CloseOwnedByScopeAsync for a scene
            // scope does not match them.
            return OpenStageAsync(stageId, param, cancellationToken, _rootScope);
        }

        /// <summary>
        /// A cancellation requested before the call starts ends it quietly. Missing registration,
        /// missing panelClass or an unresolvable view class throw InvalidOperationException before
        /// any loading begins.
        /// </summary>
        private async Task OpenStageAsync(
            VUIStageId stageId,
            VUIParam param,
            CancellationToken cancellationToken,
            LifetimeScope ownerScope)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(VUISystem));
            if (cancellationToken.IsCancellationRequested) return;

            if (!_uiRegistry.TryGetValue(stageId, out var prefabPath))
            {
                throw new InvalidOperationException(
                    $"VUISystem: UI {stageId} is not registered.");
            }

            var config = GetConfig(stageId);
            var className = config?.panelClass;

            if (string.IsNullOrEmpty(className))
            {
                throw new InvalidOperationException(
                    $"VUISystem: StageConfig for {stageId} has no panelClass.");
            }

            var viewType = FindVUIType(className);
            if (viewType == null)
            {
                throw new InvalidOperationException(
                    $"VUISystem: type '{className}' was not found.");
            }

            await OpenInternalAsync(
                viewType,
                prefabPath,
                config,
                param,
                ownerScope,
                cancellationToken);
        }

        /// <summary>
        /// Looks up the stage through the short class name, so it works only if a StageConfig with
        /// that panelClass was registered.
        /// </summary>
        [Obsolete("Use OpenAsync(VUIStageId) instead - type safe + saves GC")]
        public async Task OpenAsync<T>(VUIParam param = null) where T : VUIBase
        {
            var className = typeof(T).Name;

            if (!_classNameToStageId.TryGetValue(className, out var stageId))
                throw new InvalidOperationException($"VUISystem: UI {className} is not registered.");

            await OpenAsync(stageId, param);
        }

        /// <summary>
        /// Bypasses the registry with a config that is never stored, owned by the current parent
        /// scope. When the view is closed, the pooling decision comes from whatever config is
        /// registered under the class name, if there is one.
        /// </summary>
        [Obsolete("Use OpenAsync(VUIStageId) instead - type safe + saves GC")]
        public async Task OpenAsync<T>(string prefabPath, VUIParam param = null) where T : VUIBase
        {
            var className = typeof(T).Name;
            var config = new StageConfig { path = prefabPath, panelClass = className };
            await OpenInternalAsync(typeof(T), prefabPath, config, param);
        }

        /// <summary>
        /// Uses the current parent scope as the owner.
        /// </summary>
        private async Task OpenInternalAsync(
            Type viewType,
            string prefabPath,
            StageConfig config,
            VUIParam param,
            CancellationToken cancellationToken = default)
        {
            await OpenInternalAsync(
                viewType,
                prefabPath,
                config,
                param,
                _parentScope,
                cancellationToken);
        }

        /// <summary>
        /// Records the open intent first, so an earlier operation on this class that is still
        /// waiting sees it has been superseded. When another open of the same class is in flight,
        /// this call waits for it. If no close arrived meanwhile, it rethrows that open's error, or
        /// does nothing when the view is already open. The alreadyOpen policy is not applied on
        /// that path.
        /// </summary>
        private async Task OpenInternalAsync(
            Type viewType,
            string prefabPath,
            StageConfig config,
            VUIParam param,
            LifetimeScope requestedOwner,
            CancellationToken cancellationToken)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(VUISystem));
            if (cancellationToken.IsCancellationRequested) return;
            var className = viewType.Name;
            var operationVersion = MarkOperation(className, true);
            if (requestedOwner != null && _closingOwnerScopes.Contains(requestedOwner))
            {
                throw new InvalidOperationException(
                    $"VUISystem: UI owner scope is closing: {className}");
            }

            if (_openingUIs.TryGetValue(className, out var pendingOpen))
            {
                // The close count is read before waiting. If it is already above 0, a close is
                // queued behind the in-flight open, and this request has to reopen after that
                // close.
                var closeGenerationAtOpen = pendingOpen.CloseGeneration;
                var reopenAfterClose = closeGenerationAtOpen > 0;
                await pendingOpen.Completion.Task;
                if (_disposed) throw new ObjectDisposedException(nameof(VUISystem));
                if (cancellationToken.IsCancellationRequested) return;

                if (pendingOpen.Error != null && !reopenAfterClose)
                {
                    throw new InvalidOperationException(
                        $"VUISystem: concurrent open failed for {className}.",
                        pendingOpen.Error);
                }
                // A newer open or close of this class means this request no longer matters, so it
                // returns without opening.
                if (!IsCurrentOpenOperation(className, operationVersion)) return;

                if (reopenAfterClose)
                {
                    await pendingOpen.CloseCompletion.Task;
                }
                if (!IsCurrentOpenOperation(className, operationVersion)) return;
                // A further close arrived while this call waited, so that close wins.
                if (reopenAfterClose && pendingOpen.CloseGeneration != closeGenerationAtOpen)
                    return;
                // Example: open A loads, a close bumps the count to 1, then this open arrives. It
                // waits for the load and the close, then calls itself again. The in-flight entry
                // is gone by then, so it starts a fresh open.
                if (reopenAfterClose || GetUIByClassName(className) == null)
                {
                    await OpenInternalAsync(
                        viewType,
                        prefabPath,
                        config,
                        param,
                        requestedOwner,
                        cancellationToken);
                }
                return;
            }

            var opening = new OpeningState { OwnerScope = requestedOwner };
            // From here on, opens and closes of this class wait on this record.
            _openingUIs[className] = opening;

            try
            {
                await OpenOwnedAsync(
                    viewType,
                    prefabPath,
                    config,
                    param,
                    cancellationToken,
                    opening.OwnerScope);
            }
            catch (Exception ex)
            {
                opening.Error = ex;
                throw;
            }
            finally
            {
                // Removes the entry only if it is still this call's record, so an entry written by
                // a later open is never dropped.
                if (_openingUIs.TryGetValue(className, out var current) &&
                    ReferenceEquals(current, opening))
                {
                    _openingUIs.Remove(className);
                }

                // Clears the scope's closing mark once no open for it remains. The mark is kept
                // while that scope is still the current parent, so ResetParentScope can clear it
                // instead.
                if (opening.OwnerScope is not null &&
                    !ReferenceEquals(_parentScope, opening.OwnerScope) &&
                    !_openingUIs.Values.Any(other =>
                        ReferenceEquals(other.OwnerScope, opening.OwnerScope)))
                {
                    _closingOwnerScopes.Remove(opening.OwnerScope);
                }

                // Completes last, after cleanup, so waiters find the class no longer marked as in
                // flight.
                opening.Completion.TrySetResult(true);
            }
        }

        /// <summary>
        /// Performs one open. It deals with an existing instance, gets a pooled or newly loaded
        /// instance, calls the view's open hook, wires the presenter and only then tracks the view.
        /// </summary>
        private async Task OpenOwnedAsync(
            Type viewType,
            string prefabPath,
            StageConfig config,
            VUIParam param,
            CancellationToken cancellationToken,
            LifetimeScope ownerScope)
        {
            var className = viewType.Name;
            var existingUI = GetUIByClassName(className);
            // If the existing view is mid-close, this waits for that close and then looks again,
            // so the policy below sees the state after the close.
            if (existingUI != null && _closingUIs.TryGetValue(existingUI, out var closeTask))
            {
                await closeTask;
                if (_disposed) throw new ObjectDisposedException(nameof(VUISystem));
                if (cancellationToken.IsCancellationRequested) return;
                existingUI = GetUIByClassName(className);
            }
            if (existingUI != null)
            {
                // A null config or a missing alreadyOpen field uses the enum member with value 0.
                // Reopen closes the old view immediately and goes on to create a new one, as does
                // any value with no case. The other cases keep the existing view.
                switch ((VUIAlreadyOpen)(config?.alreadyOpen ?? 0))
                {
                    case VUIAlreadyOpen.Refresh:
                        existingUI.Refresh();
                        return;
                    case VUIAlreadyOpen.Reopen:
                        await CloseInternalAsync(existingUI, immediate: true);
                        break;
                    case VUIAlreadyOpen.BringToFront:
                        BringToFront(existingUI);
                        existingUI.Refresh();
                        return;
                    case VUIAlreadyOpen.Ignore:
                        return;
                }
            }

            VUIBase ui;
            var pool = GetPool(viewType);

            // A pooled instance is reused only when the config allows pooling. It is reparented to
            // its layer and made the last sibling, so it draws above its siblings.
            if (config != null && config.usePool && pool.Count > 0)
            {
                ui = pool.Pop();
                ui.gameObject.SetActive(true);
                ui.transform.SetParent(GetLayerRoot(viewType, config), false);
                ui.transform.SetAsLastSibling();
                ui.OnPoolGet();
            }
            else
            {
                var showLoading = config?.showLoading == true;
                if (showLoading) ShowLoading();

                var layerRoot = GetLayerRoot(viewType, config);
                GameObject go;
                try
                {
                    go = await _assetSystem.InstantiateAsync(prefabPath, layerRoot);
                }
                finally
                {
                    // Hidden in finally so a failed or throwing load does not leave the overlay
                    // blocking input.
                    if (showLoading) HideLoading();
                }

                // Disposal or cancellation during the load discards the instance. It is
                // deactivated first because Destroy in play mode is deferred until later in the
                // frame.
                if (_disposed || cancellationToken.IsCancellationRequested)
                {
                    if (go != null)
                    {
                        go.SetActive(false);
                        DestroyOwnedObject(go);
                    }
                    if (_disposed) throw new ObjectDisposedException(nameof(VUISystem));
                    return;
                }

                if (go == null)
                    throw new InvalidOperationException(
                        $"VUISystem: failed to load UI prefab: {prefabPath}");

                // The owner scope began closing while the prefab loaded, so the instance is
                // dropped without an error.
                if (ownerScope is not null && _closingOwnerScopes.Contains(ownerScope))
                {
                    DestroyOwnedObject(go);
                    return;
                }

                // The component is looked up by the exact view type. A prefab carrying a different
                // VUIBase fails here.
                ui = go.GetComponent(viewType) as VUIBase;

                if (ui == null)
                {
                    DestroyOwnedObject(go);
                    throw new InvalidOperationException(
                        $"VUISystem: prefab {prefabPath} is missing {className} component.");
                }
            }

            // The tracking type comes from the class hierarchy, not from config.layer. A popup
            // class placed on another layer is still tracked, masked and backed as a popup.
            ui.UIType = GetUIType(viewType);
            ui.ParentUISystem = this;

            // Checked again because the pooled path skips the earlier check. A cancelled pooled
            // instance is destroyed rather than returned to the pool.
            if (cancellationToken.IsCancellationRequested)
            {
                ui.gameObject.SetActive(false);
                DestroyOwnedObject(ui.gameObject);
                return;
            }

            // Positions the mask before the open hook runs, one canvas order below the new popup.
            if (ui.UIType == VUIType.Popup) UpdatePopupMask(ui);

            try
            {
                ui.InternalOpen(param);
                AutoWirePresenter(viewType, ui, ownerScope);
            }
            catch (Exception ex)
            {
                // Any failure in the open hook or in presenter wiring undoes everything. The scope
                // is disposed, the view is closed immediately, and the mask goes back to the
                // previous top popup, since the new one was never listed. The object is destroyed
                // and the error is rethrown wrapped.
                DisposeChildScope(ui);
                try { ui.InternalClose(immediate: true); }
                catch (Exception cleanupEx)
                {
                    Debug.LogError(
                        $"VUISystem: failed-open cleanup for {className}: {cleanupEx.Message}");
                }
                if (ui.UIType == VUIType.Popup) RestorePopupMask();
                ui.gameObject.SetActive(false);
                DestroyOwnedObject(ui.gameObject);
                throw new InvalidOperationException(
                    $"VUISystem: error opening {className}: {ex.Message}", ex);
            }

            // The view is tracked only after a successful open, so it becomes the top view of its
            // type.
            _activeUIs[ui.UIType].Add(ui);
            InvokeUIEventSafely(OnUIOpened, ui, nameof(OnUIOpened));
        }

        /// <summary>
        /// The static cache keeps only successful lookups, so a failing name is searched and logged
        /// again on every open. Example: "ShopView" becomes "VContainerFramework.Unity.ShopView",
        /// while a name containing a dot is used as written.
        /// </summary>
        private static Type FindVUIType(string className)
        {
            if (_vuiTypeCache.TryGetValue(className, out var cachedType))
                return cachedType;

            var unityLayerAssemblies = AppDomain.CurrentDomain.GetAssemblies()
                .Where(assembly => assembly.GetName().Name == UnityLayerAssemblyName)
                .ToArray();
            // Exactly one assembly with this name must be loaded. With none or several, the lookup
            // gives up and returns null.
            if (unityLayerAssemblies.Length == 0)
            {
                Debug.LogError($"VUISystem: assembly '{UnityLayerAssemblyName}' is not loaded");
                return null;
            }

            if (unityLayerAssemblies.Length > 1)
            {
                var assemblyNames = string.Join(
                    ", ",
                    unityLayerAssemblies.Select(assembly => assembly.FullName));
                Debug.LogError(
                    $"VUISystem: multiple '{UnityLayerAssemblyName}' assemblies loaded: {assemblyNames}");
                return null;
            }

            var typeName = className.IndexOf('.') >= 0
                ? className
                : UnityLayerNamespace + "." + className;
            var unityLayerAssembly = unityLayerAssemblies[0];
            // A case-sensitive lookup that returns null instead of throwing when the type is
            // missing.
            var type = unityLayerAssembly.GetType(typeName, false, false);

            if (type == null)
            {
                Debug.LogError(
                    $"VUISystem: type '{typeName}' not found in assembly " +
                    $"'{unityLayerAssembly.FullName}'");
                return null;
            }

            // Rejects types that are not VUIBase or are abstract, since they could not be taken
            // from a prefab as the view.
            if (!typeof(VUIBase).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError(
                    $"VUISystem: type '{type.AssemblyQualifiedName}' is not a concrete VUIBase");
                return null;
            }

            _vuiTypeCache[className] = type;
            return type;
        }

        /// <summary>
        /// Matches the short type name exactly, across all types in dictionary order, and returns
        /// the first match. Unlike GetUI&lt;T&gt;, subclasses do not match.
        /// </summary>
        private VUIBase GetUIByClassName(string className)
        {
            foreach (var kvp in _activeUIs)
            foreach (var ui in kvp.Value)
                if (ui.GetType().Name == className)
                    return ui;

            return null;
        }

        public async Task CloseAsync<T>(bool immediate = false) where T : VUIBase
        {
            await CloseByClassNameAsync(typeof(T).Name, immediate);
        }

        public async Task CloseAsync(VUIStageId stageId, bool immediate = false)
        {
            var config = GetConfig(stageId);
            // An unregistered stage, or one without a panelClass, is silently a no-op.
            if (config == null || string.IsNullOrEmpty(config.panelClass)) return;
            await CloseByClassNameAsync(config.panelClass, immediate);
        }

        /// <summary>
        /// Records the close intent first so any waiting open of this class stops. If an open is in
        /// flight, the close count is bumped for reopen detection and the close waits for that open
        /// before closing whatever is then open.
        /// </summary>
        private async Task CloseByClassNameAsync(string className, bool immediate)
        {
            MarkOperation(className, false);
            OpeningState pendingOpen = null;
            if (_openingUIs.TryGetValue(className, out pendingOpen))
            {
                pendingOpen.CloseGeneration++;
                await pendingOpen.Completion.Task;
            }
            if (_disposed)
            {
                pendingOpen?.CloseCompletion.TrySetResult(true);
                return;
            }
            var ui = GetUIByClassName(className);
            try
            {
                if (ui != null) await CloseInternalAsync(ui, immediate);
            }
            finally
            {
                pendingOpen?.CloseCompletion.TrySetResult(true);
            }
        }

        /// <summary>
        /// Closes only the newest view of the given type and records a close intent, so a pending
        /// open of that class does not bring it back.
        /// </summary>
        public async Task CloseTop(VUIType uiType, bool immediate = false)
        {
            // The constructor creates a list for every VUIType.
            var list = _activeUIs[uiType];
            if (list.Count > 0)
            {
                var ui = list[^1];
                MarkOperation(ui.GetType().Name, false);
                await CloseInternalAsync(ui, immediate);
            }
        }

        /// <summary>
        /// First closes classes still loading, waiting for each. Then it closes Toasts, Popups and
        /// Panels from newest to oldest. Walking each list backwards keeps the indexes valid while
        /// closes remove entries.
        /// </summary>
        public async Task CloseAll(bool immediate = false)
        {
            var openingNames = _openingUIs.Keys.ToArray();
            foreach (var className in openingNames)
                await CloseByClassNameAsync(className, immediate);

            foreach (var type in new[] { VUIType.Toast, VUIType.Popup, VUIType.Panel })
            {
                var list = _activeUIs[type];
                for (var i = list.Count - 1; i >= 0; i--)
                {
                    MarkOperation(list[i].GetType().Name, false);
                    await CloseInternalAsync(list[i], immediate);
                }
            }
        }

        /// <summary>
        /// Example: an open of A gets version 5, then a close of A gets version 6. When the open
        /// resumes holding 5, IsCurrentOpenOperation is false and it stops.
        /// </summary>
        private long MarkOperation(string className, bool wantsOpen)
        {
            var version = ++_operationVersion;
            _operationIntents[className] = new OperationIntent(version, wantsOpen);
            return version;
        }

        /// <summary>
        /// True only when no later operation has touched this class and the latest one was an open.
        /// </summary>
        private bool IsCurrentOpenOperation(string className, long version)
        {
            return _operationIntents.TryGetValue(className, out var intent) &&
                   intent.Version == version &&
                   intent.WantsOpen;
        }

        /// <summary>
        /// A second close of a view already closing joins the first one. If the second close is
        /// immediate, the view's close is first forced to finish immediately, then the first
        /// close's bookkeeping is awaited.
        /// </summary>
        private async Task CloseInternalAsync(VUIBase ui, bool immediate)
        {
            if (_disposed) return;
            if (_closingUIs.TryGetValue(ui, out var pendingClose))
            {
                if (immediate) await ui.InternalCloseAsync(true);
                await pendingClose;
                return;
            }

            // The pending task is registered before any await, so a concurrent close sees it. A
            // failure completes it with false rather than faulting it, so joined closes never
            // throw because of the first close.
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _closingUIs[ui] = completion.Task;
            try
            {
                await CloseOwnedAsync(ui, immediate);
                completion.TrySetResult(true);
            }
            catch
            {
                completion.TrySetResult(false);
                throw;
            }
            finally
            {
                _closingUIs.Remove(ui);
            }
        }

        /// <summary>
        /// Errors in the view's close hook are logged, not thrown, so tracking and scope cleanup
        /// still run. If Dispose ran during the hook, it has already cleaned up, and nothing else
        /// is done.
        /// </summary>
        private async Task CloseOwnedAsync(VUIBase ui, bool immediate)
        {
            try { await ui.InternalCloseAsync(immediate); }
            catch (Exception ex)
            {
                Debug.LogError($"VUISystem: error closing {ui.GetType().Name}: {ex.Message}");
            }
            if (_disposed) return;

            var ownsScope = _uiScopes.ContainsKey(ui);
            var removedFromActive = false;
            var removedPopup = false;
            foreach (var pair in _activeUIs)
            {
                if (pair.Value.Remove(ui))
                {
                    removedFromActive = true;
                    if (pair.Key == VUIType.Popup) removedPopup = true;
                }
            }

            // A view that is neither tracked nor holding a scope has already been handled, for
            // example by HandleExternalLifecycleEnd, so it is not released a second time.
            if (!removedFromActive && !ownsScope) return;

            // The mask is restored after removal so it targets the remaining top popup.
            // Subscribers are notified after removal, so they no longer find the view open.
            if (removedPopup) RestorePopupMask();
            if (removedFromActive)
                InvokeUIEventSafely(OnUIClosed, ui, nameof(OnUIClosed));
            DisposeChildScope(ui);
            // Unity's overloaded == is true for a destroyed object, so nothing is pooled or
            // destroyed for it.
            if (ui == null) return;

            var config = GetConfigByClassName(ui.GetType().Name);

            // Pooling follows the config registered under the class name. A failing release hook
            // or a full pool leads to destroying the view instead.
            if (config != null && config.usePool)
            {
                var pool = GetPool(ui.GetType());
                var released = true;
                try
                {
                    ui.OnPoolRelease();
                }
                catch (Exception ex)
                {
                    released = false;
                    Debug.LogError(
                        $"VUISystem: pool release failed for " +
                        $"{ui.GetType().Name}: {ex}");
                }
                if (released && pool.Count < MaxPoolSize)
                {
                    ui.gameObject.SetActive(false);
                    pool.Push(ui);
                }
                else
                {
                    DestroyOwnedObject(ui.gameObject);
                }
            }
            else
            {
                DestroyOwnedObject(ui.gameObject);
            }
        }

        /// <summary>
        /// Marks the scope as closing first, so new opens for it throw and loads in flight discard
        /// their instance. It then cancels this scope's opens in flight and closes every tracked
        /// view whose presenter scope was created under it. Arrays are snapshotted because each
        /// close mutates the dictionaries. The closing mark is left in place.
        /// </summary>
        internal async Task CloseOwnedByScopeAsync(LifetimeScope ownerScope, bool immediate = true)
        {
            if (_disposed || ownerScope == null) return;
            _closingOwnerScopes.Add(ownerScope);

            var openingClassNames = _openingUIs
                .Where(pair => ReferenceEquals(pair.Value.OwnerScope, ownerScope))
                .Select(pair => pair.Key)
                .ToArray();
            foreach (var className in openingClassNames)
                await CloseByClassNameAsync(className, immediate);

            var ownedUis = _uiOwnerScopes
                .Where(pair => ReferenceEquals(pair.Value, ownerScope))
                .Select(pair => pair.Key)
                .ToArray();
            foreach (var ui in ownedUis)
            {
                if (ui is not null)
                {
                    MarkOperation(ui.GetType().Name, false);
                    await CloseInternalAsync(ui, immediate);
                }
            }
        }

        /// <summary>
        /// A synchronous counterpart of CloseOwnedByScopeAsync. It blocks on each view's immediate
        /// close, repeats CloseOwnedAsync's bookkeeping and always destroys the view, never pooling
        /// it. It does not wait on opens in flight; those see the closing mark once their load
        /// finishes.
        /// </summary>
        internal void ForceCloseOwnedByScope(LifetimeScope ownerScope)
        {
            if (_disposed || ownerScope == null) return;
            _closingOwnerScopes.Add(ownerScope);

            var ownedUis = _uiOwnerScopes
                .Where(pair => ReferenceEquals(pair.Value, ownerScope))
                .Select(pair => pair.Key)
                .ToArray();
            foreach (var ui in ownedUis)
            {
                if (ui is null) continue;

                MarkOperation(ui.GetType().Name, false);
                try { ui.InternalCloseAsync(true).GetAwaiter().GetResult(); }
                catch (Exception ex)
                {
                    Debug.LogError(
                        $"VUISystem: forced close failed for " +
                        $"{ui.GetType().Name}: {ex}");
                }

                var removedFromActive = false;
                var removedPopup = false;
                foreach (var pair in _activeUIs)
                {
                    if (!pair.Value.Remove(ui)) continue;

                    removedFromActive = true;
                    removedPopup |= pair.Key == VUIType.Popup;
                }
                if (removedPopup) RestorePopupMask();
                if (removedFromActive)
                    InvokeUIEventSafely(OnUIClosed, ui, nameof(OnUIClosed));
                DisposeChildScope(ui);
                if (ui != null && ui.gameObject != null)
                    DestroyOwnedObject(ui.gameObject);
            }
        }

        /// <summary>
        /// Detaches a view whose lifecycle ended outside the system's own close path. It drops
        /// tracking, restores the mask, raises OnUIClosed, disposes the presenter scope and
        /// destroys the object only when asked. It is skipped while a system close for the view is
        /// running, because that close does this work itself.
        /// </summary>
        internal void HandleExternalLifecycleEnd(
            VUIBase ui,
            bool destroyInactiveObject)
        {
            if (_disposed || ui is null) return;
            if (_closingUIs.ContainsKey(ui)) return;

            var removedFromActive = false;
            var removedPopup = false;
            foreach (var pair in _activeUIs)
            {
                if (!pair.Value.Remove(ui)) continue;
                removedFromActive = true;
                removedPopup |= pair.Key == VUIType.Popup;
            }

            var ownsScope = _uiScopes.ContainsKey(ui);
            if (!removedFromActive && !ownsScope) return;

            if (removedPopup) RestorePopupMask();
            if (removedFromActive)
                InvokeUIEventSafely(OnUIClosed, ui, nameof(OnUIClosed));
            DisposeChildScope(ui);
            if (destroyInactiveObject && ui != null && ui.gameObject != null)
                DestroyOwnedObject(ui.gameObject);
        }

        /// <summary>
        /// The presenter type name is the view's short name plus "Presenter", found in any loaded
        /// assembly, so ShopView pairs with ShopViewPresenter. The child scope registers the view
        /// instance under its concrete type, so resolving the presenter injects it. A method named
        /// Initialize, if present, is then invoked with no arguments.
        /// </summary>
        private void AutoWirePresenter(Type viewType, VUIBase view, LifetimeScope ownerScope)
        {
            if (ownerScope == null)
            {
                throw new InvalidOperationException(
                    "VUISystem: presenter scope is unavailable.");
            }

            var viewName = viewType.Name;
            var presenterTypeName = viewName + "Presenter";
            var presenterType = FindType(presenterTypeName);

            if (presenterType == null)
            {
                throw new InvalidOperationException(
                    $"VUISystem: presenter type '{presenterTypeName}' was not found.");
            }

            LifetimeScope childScope = null;
            try
            {
                // Builds the owner scope's container first, because a child cannot be created from
                // an unbuilt scope.
                if (ownerScope.Container == null)
                    ownerScope.Build();

                childScope = ownerScope.CreateChild(builder =>
                {
                    builder.RegisterComponent(view).As(viewType);
                    builder.Register(presenterType, Lifetime.Scoped);
                }, "UIScope");

                if (childScope.Container == null)
                    childScope.Build();

                var presenter = childScope.Container.Resolve(presenterType);
                presenterType.GetMethod("Initialize")?.Invoke(presenter, null);
                // Recorded only after the presenter resolved and initialized, so a failed wiring
                // leaves no mapping behind.
                _uiScopes[view] = childScope;
                _uiOwnerScopes[view] = ownerScope;
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                DisposeOwnedScope(childScope);
                _uiScopes.Remove(view);
                _uiOwnerScopes.Remove(view);
                throw new InvalidOperationException(
                    $"VUISystem: presenter initialization failed for {presenterType?.Name}.",
                    ex);
            }
        }

        /// <summary>
        /// Always removes the owner mapping. A scope that fails to dispose is logged so the rest of
        /// the close continues.
        /// </summary>
        private void DisposeChildScope(VUIBase view)
        {
            _uiOwnerScopes.Remove(view);
            if (_uiScopes.TryGetValue(view, out var scope))
            {
                _uiScopes.Remove(view);
                try { DisposeOwnedScope(scope); }
                catch (Exception ex)
                {
                    Debug.LogError(
                        $"VUISystem: presenter scope cleanup failed for " +
                        $"{view.GetType().Name}: {ex}");
                }
            }
        }

        /// <summary>
        /// GetUI&lt;T&gt; matches with "is T", so subclasses count, and returns the first match in
        /// dictionary order.
        /// </summary>
        public bool IsOpen<T>() where T : VUIBase => GetUI<T>() != null;

        public T GetUI<T>() where T : VUIBase
        {
            foreach (var kvp in _activeUIs)
            foreach (var ui in kvp.Value)
                if (ui is T typedUI)
                    return typedUI;

            return null;
        }

        public List<T> GetAllUI<T>() where T : VUIBase
        {
            var result = new List<T>();
            foreach (var kvp in _activeUIs)
            foreach (var ui in kvp.Value)
                if (ui is T typedUI)
                    result.Add(typedUI);

            return result;
        }

        /// <summary>
        /// Shares the same dictionary as GetPool(Type), so both give the same stack for a type.
        /// </summary>
        private Stack<VUIBase> GetPool<T>() where T : VUIBase
        {
            var type = typeof(T);
            if (!_uiPool.TryGetValue(type, out var pool))
            {
                pool = new Stack<VUIBase>();
                _uiPool[type] = pool;
            }

            return pool;
        }

        private Stack<VUIBase> GetPool(Type type)
        {
            if (!_uiPool.TryGetValue(type, out var pool))
            {
                pool = new Stack<VUIBase>();
                _uiPool[type] = pool;
            }

            return pool;
        }

        private static void InvokeUIEventSafely(
            Action<VUIBase> handlers,
            VUIBase ui,
            string eventName)
        {
            if (handlers == null) return;

            // Invokes each subscriber separately, so one that throws is logged and the rest still
            // run.
            foreach (Action<VUIBase> handler in handlers.GetInvocationList())
            {
                try { handler(ui); }
                catch (Exception ex)
                {
                    Debug.LogError($"VUISystem: {eventName} subscriber failed: {ex}");
                }
            }
        }

        /// <summary>
        /// Moves the view to the end of its list, which makes it the top for back handling and
        /// CloseTop, and to the last sibling of its layer. The popup mask is not moved.
        /// </summary>
        private void BringToFront(VUIBase ui)
        {
            var list = _activeUIs[ui.UIType];
            if (list.Remove(ui))
                list.Add(ui);

            ui.transform.SetAsLastSibling();
        }

        private Transform GetLayerRoot(VUIType uiType)
        {
            var layerType = GetLayerForType(uiType);
            return _layers[layerType];
        }

        private Transform GetLayerRoot(Type viewType, StageConfig config)
        {
            var layerType = GetLayerForType(viewType, config);
            return _layers[layerType];
        }

        private VUILayerType GetLayerForType(VUIType uiType)
        {
            return uiType switch
            {
                VUIType.Panel => VUILayerType.Panel,
                VUIType.Popup => VUILayerType.Popup,
                VUIType.Toast => VUILayerType.Toast,
                _ => VUILayerType.Panel
            };
        }

        /// <summary>
        /// Used when closing to find the pooling setting. A class with no registered stage returns
        /// null, which means it is destroyed.
        /// </summary>
        private StageConfig GetConfigByClassName(string className)
        {
            if (_classNameToStageId.TryGetValue(className, out var stageId))
                return GetConfig(stageId);
            return null;
        }

        /// <summary>
        /// The null-conditional covers calls made after Dispose has cleared the overlay.
        /// </summary>
        private void ShowLoading()
        {
            _loadingOverlay?.SetActive(true);
        }

        private void HideLoading()
        {
            _loadingOverlay?.SetActive(false);
        }

        /// <summary>
        /// These static caches are shared by every instance and are not cleared by Dispose. A name
        /// that FindType once failed to resolve stays unresolved, even if a matching assembly loads
        /// later.
        /// </summary>
        private static readonly Dictionary<string, Type> _typeCache = new();
        private static readonly Dictionary<string, Type> _vuiTypeCache = new();
        private static readonly HashSet<string> _missingTypeCache = new();

        /// <summary>
        /// Tries each loaded assembly in order: first the name as a full type name, then a scan of
        /// all types for that short name. The first hit wins and is cached.
        /// </summary>
        private static Type FindType(string className)
        {
            if (_typeCache.TryGetValue(className, out var cachedType))
                return cachedType;
            if (_missingTypeCache.Contains(className))
                return null;

            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var type = assembly.GetType(className);
                if (type != null)
                {
                    _typeCache[className] = type;
                    return type;
                }

                foreach (var t in assembly.GetTypes())
                    if (t.Name == className)
                    {
                        _typeCache[className] = t;
                        return t;
                    }
            }

            _missingTypeCache.Add(className);
            return null;
        }

        /// <summary>
        /// Example: a popup canvas with order 10 puts the mask at 9, so it dims everything below
        /// the popup but not the popup itself. Sibling index 0 under the popup's parent keeps the
        /// mask behind its siblings.
        /// </summary>
        private void UpdatePopupMask(VUIBase popup)
        {
            var popupCanvas = popup.GetComponent<Canvas>();
            if (popupCanvas != null)
            {
                var maskCanvas = _popupMask.GetComponent<Canvas>();
                maskCanvas.sortingOrder = popupCanvas.sortingOrder - 1;
            }

            _popupMask.transform.SetParent(popup.transform.parent, false);
            _popupMask.transform.SetSiblingIndex(0);
            _popupMask.SetActive(true);
        }

        /// <summary>
        /// After a popup leaves, the mask follows the newest popup still open, or hides when none
        /// remain.
        /// </summary>
        private void RestorePopupMask()
        {
            var popups = _activeUIs[VUIType.Popup];
            if (popups.Count > 0)
            {
                var topPopup = popups[^1];
                UpdatePopupMask(topPopup);
            }
            else
            {
                _popupMask.SetActive(false);
            }
        }

        /// <summary>
        /// Only the newest popup is told, and only when it derives from VUIPopup.
        /// </summary>
        private void OnPopupMaskClick()
        {
            var popups = _activeUIs[VUIType.Popup];
            if (popups.Count > 0 && popups[^1] is VUIPopup popup)
                popup.OnMaskClick();
        }

        /// <summary>
        /// Only the top view of the first non-empty list is asked. When that view declines, the
        /// loop still stops, so a lower layer never gets the back press. An accepted back starts a
        /// non-immediate close that is not awaited.
        /// </summary>
        private void OnBackPressed()
        {
            if (_disposed) return;

            // Priority: Toast > Popup > Panel
            foreach (var type in new[] { VUIType.Toast, VUIType.Popup, VUIType.Panel })
            {
                var list = _activeUIs[type];
                if (list.Count > 0)
                {
                    var ui = list[^1];
                    if (ui.OnBack()) _ = CloseInternalAsync(ui, false);

                    break;
                }
            }
        }

        /// <summary>
        /// Any class that is neither a panel nor a popup goes to the Toast layer.
        /// </summary>
        private VUILayerType GetLayerForType(Type type)
        {
            if (typeof(VUIPanel).IsAssignableFrom(type))
                return VUILayerType.Panel;
            if (typeof(VUIPopup).IsAssignableFrom(type))
                return VUILayerType.Popup;

            return VUILayerType.Toast;
        }

        /// <summary>
        /// config.layer is used only when it is a defined VUILayerType value. Otherwise the layer
        /// follows the class hierarchy.
        /// </summary>
        private VUILayerType GetLayerForType(Type type, StageConfig config)
        {
            if (config != null && Enum.IsDefined(typeof(VUILayerType), config.layer))
                return (VUILayerType)config.layer;

            return GetLayerForType(type);
        }

        /// <summary>
        /// Mirrors GetLayerForType(Type), so any class that is neither a panel nor a popup is
        /// tracked as a Toast.
        /// </summary>
        private static VUIType GetUIType(Type type)
        {
            if (typeof(VUIPanel).IsAssignableFrom(type))
                return VUIType.Panel;
            if (typeof(VUIPopup).IsAssignableFrom(type))
                return VUIType.Popup;

            return VUIType.Toast;
        }

        /// <summary>
        /// Sets _disposed first, so async opens and closes in flight return or throw at their next
        /// check. Views are gathered from the active lists, pools, scopes and closes into one set,
        /// so each is closed immediately exactly once. Destroying the root canvas also removes the
        /// layers, mask, overlay and any views parented to them. Registrations are cleared and
        /// Initialize refuses to run again.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try
            {
                if (_initialized)
                    _eventSystem.Unsubscribe(VGameEvent.BackPressed, OnBackPressed);
            }
            catch (Exception ex)
            {
                Debug.LogError($"VUISystem: back subscription cleanup failed: {ex}");
            }

            if (_popupMask != null)
            {
                var button = _popupMask.GetComponent<Button>();
                if (button != null)
                    button.onClick.RemoveListener(OnPopupMaskClick);
            }

            var uisToClose = new HashSet<VUIBase>();
            foreach (var activeUis in _activeUIs.Values)
            foreach (var ui in activeUis)
                uisToClose.Add(ui);

            foreach (var pooledUis in _uiPool.Values)
            foreach (var ui in pooledUis)
                uisToClose.Add(ui);

            foreach (var ui in _uiScopes.Keys)
                uisToClose.Add(ui);

            foreach (var ui in _closingUIs.Keys)
                uisToClose.Add(ui);

            foreach (var ui in uisToClose)
            {
                if (ui == null) continue;
                try { ui.InternalCloseAsync(true).GetAwaiter().GetResult(); }
                catch (Exception ex)
                {
                    Debug.LogError(
                        $"VUISystem: UI shutdown failed for " +
                        $"{ui.GetType().Name}: {ex}");
                }
            }

            foreach (var scope in _uiScopes.Values.Distinct().ToArray())
            {
                try { DisposeOwnedScope(scope); }
                catch (Exception ex)
                {
                    Debug.LogError($"VUISystem: presenter scope shutdown failed: {ex}");
                }
            }

            var rootObject = _rootCanvas != null ? _rootCanvas.gameObject : null;
            if (rootObject != null)
                DestroyOwnedObject(rootObject);
            if (_ownedEventSystem != null)
                DestroyOwnedObject(_ownedEventSystem);
            if (_ownedMainCamera != null)
                DestroyOwnedObject(_ownedMainCamera);

            foreach (var list in _activeUIs.Values) list.Clear();
            _uiPool.Clear();
            _uiScopes.Clear();
            _uiOwnerScopes.Clear();
            _closingUIs.Clear();
            _openingUIs.Clear();
            _closingOwnerScopes.Clear();
            _operationIntents.Clear();
            _layers.Clear();
            _uiRegistry.Clear();
            _uiConfigs.Clear();
            _classNameToStageId.Clear();

            _parentScope = null;
            _rootCanvas = null;
            _canvasScaler = null;
            _popupMask = null;
            _loadingOverlay = null;
            _ownedEventSystem = null;
            _ownedMainCamera = null;
            OnUIOpened = null;
            OnUIClosed = null;
            _initialized = false;
        }

        /// <summary>
        /// Play mode uses Destroy, which is deferred. Edit mode needs DestroyImmediate because
        /// Destroy is not allowed there.
        /// </summary>
        private static void DestroyOwnedObject(UnityEngine.Object target)
        {
            if (target == null)
                return;

            if (Application.isPlaying)
                UnityEngine.Object.Destroy(target);
            else
                UnityEngine.Object.DestroyImmediate(target);
        }

        /// <summary>
        /// In play mode the scope is disposed through LifetimeScope.Dispose. Outside play mode
        /// DisposeCore releases the container and the scope's GameObject is destroyed immediately,
        /// with Unity's null check first skipping an object that is already gone.
        /// </summary>
        private static void DisposeOwnedScope(LifetimeScope scope)
        {
            if (scope == null)
                return;

            if (Application.isPlaying)
            {
                scope.Dispose();
            }
            else
            {
                scope.DisposeCore();
                if (scope != null)
                    UnityEngine.Object.DestroyImmediate(scope.gameObject);
            }
        }
    }
}
