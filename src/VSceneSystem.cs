/*
 * Keeps one active scene, built from a registered prefab path or component type, and swaps it
 * through one load pipeline. That pipeline builds an inactive candidate, fades the overlay out,
 * and tears the previous scene down (exit, UI close, scope dispose, root destroy). It then builds
 * a child scope for the candidate, activates and enters it, commits it as current, updates history
 * and fades in. Each load captures a generation number, and every await checkpoint compares it so
 * that Dispose can cancel a running load by making its next check throw. The in-flight candidate
 * is tracked in fields so that either the load's catch block or Dispose cleans it up, and only
 * once. Initialize, or the first load, creates the scene container and the overlay.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using VContainer;
using VContainer.Unity;

#nullable enable

namespace VContainerFramework.Framework
{
    public class VSceneSystem : ISceneSystem, IDisposable
    {
        private readonly IVAssetSystem _assetSystem;
        /// <summary>
        /// Null when no UI system was passed or it is not a VUISystem, and then every UI cleanup
        /// and scope-parenting step is skipped.
        /// </summary>
        private readonly VUISystem? _uiSystem;
        /// <summary>
        /// When null, scenes get no child scope and their Scope stays null.
        /// </summary>
        private LifetimeScope? _parentScope;
        private VSceneBase? _currentScene;
        private GameObject? _currentSceneRoot;
        private GameObject? _sceneContainer;

        private VSceneTransition? _transition;

        private string? _currentSceneId;
        private VSceneData? _lastData;
        private bool _isLoading;
        private bool _disposed;
        /// <summary>
        /// Incremented at each load start and by Dispose; a load whose captured value no longer
        /// matches treats itself as cancelled.
        /// </summary>
        private int _loadGeneration;
        /// <summary>
        /// Holds 0 when nothing is tracked; loads start at 1, so 0 never matches a running load.
        /// </summary>
        private int _loadingCandidateGeneration;
        private VSceneBase? _loadingCandidateScene;
        private GameObject? _loadingCandidateRoot;
        /// <summary>
        /// Set just before the candidate is activated; cleanup calls OnAbort only when this is
        /// true.
        /// </summary>
        private bool _loadingCandidateActivated;

        public bool IsLoading => _isLoading;
        public VSceneBase? CurrentScene => _currentScene;
        public string? CurrentSceneId => _currentSceneId;

        public event Action<string>? OnSceneLoading;
        public event Action<string, float>? OnSceneProgress;
        public event Action<VSceneBase>? OnSceneLoaded;
        public event Action<VSceneBase>? OnSceneUnloading;
        public event Action<VSceneBase>? OnSceneUnloaded;

        /// <summary>
        /// Filled only by PreloadAsync and released in Dispose; loading instantiates by path and
        /// does not read it.
        /// </summary>
        private readonly Dictionary<string, VAssetSystem.AssetLoadInfo> _prefabCache = new Dictionary<string, VAssetSystem.AssetLoadInfo>();
        private readonly Dictionary<string, VSceneConfig> _registry = new Dictionary<string, VSceneConfig>();
        private readonly Dictionary<Type, string> _typeToId = new Dictionary<Type, string>();
        private readonly Dictionary<string, Type> _sceneTypes = new Dictionary<string, Type>();
        private readonly VSceneStack _stack = new VSceneStack();

        public VSceneSystem(IVAssetSystem assetSystem, IVUISystem? uiSystem = null)
        {
            _assetSystem = assetSystem;
            // The "as" cast yields null for any other implementation.
            _uiSystem = uiSystem as VUISystem;
        }

        public void Initialize()
        {
            ThrowIfDisposed();
            // A non-null overlay marks the system as initialized, so repeated calls do nothing.
            if (_transition != null)
            {
                return;
            }

            _sceneContainer = new GameObject("[VSceneRoot]");
            if (Application.isPlaying)
            {
                // DontDestroyOnLoad is only allowed in play mode.
                UnityEngine.Object.DontDestroyOnLoad(_sceneContainer);
            }

            // The overlay is not parented to the scene container, so Dispose destroys it
            // separately; in play mode AddComponent runs its Awake at once, so Hide below acts on
            // an initialized overlay.
            var trObj = new GameObject("[VSceneTransition]");
            _transition = trObj.AddComponent<VSceneTransition>();
            // Ensure transition overlay is hidden on initialize so it does not show at startup.
            _transition.Hide();
        }

        public void SetParentScope(LifetimeScope scope)
        {
            _parentScope = scope;
        }

        /// <summary>
        /// Re-registering an id overwrites its config and type, and the config's SceneId is
        /// rewritten. Registering the same T under a second id remaps T to the newest id, while the
        /// old id stays loadable.
        /// </summary>
        public void RegisterScene<T>(string sceneId, VSceneConfig config) where T : VSceneBase
        {
            config.SceneId = sceneId;
            _registry[sceneId] = config;
            _typeToId[typeof(T)] = sceneId;
            _sceneTypes[sceneId] = typeof(T);
        }

        public Task LoadAsync(string sceneId, VSceneData? data = null)
        {
            return LoadInternalAsync(sceneId, data ?? new VSceneData(), SceneHistoryMode.PushCurrent);
        }

        /// <summary>
        /// An unregistered type gives a faulted task rather than a synchronous throw.
        /// </summary>
        public Task LoadAsync<T>(VSceneData? data = null) where T : VSceneBase
        {
            if (!_typeToId.TryGetValue(typeof(T), out var sceneId))
            {
                return Task.FromException(new VSceneLoadException(typeof(T).Name, $"VSceneSystem: type {typeof(T).Name} not registered"));
            }

            return LoadInternalAsync(sceneId, data ?? new VSceneData(), SceneHistoryMode.PushCurrent);
        }

        public Task ResetToAsync(string sceneId, VSceneData? data = null)
        {
            // History is cleared only after the new scene has been committed.
            return LoadInternalAsync(sceneId, data ?? new VSceneData(), SceneHistoryMode.Clear);
        }

        public async Task GoBackAsync()
        {
            // The entry is popped first and loaded with SkipCurrent, so the scene being left is
            // not pushed back onto history.
            if (!_stack.TryPop(out var targetId, out var targetData))
            {
                Debug.LogWarning("VSceneSystem: no previous scene in stack");
                return;
            }

            try
            {
                await LoadInternalAsync(targetId, targetData, SceneHistoryMode.SkipCurrent);
            }
            catch
            {
                // Restores the popped entry when the load fails, so a failed GoBack leaves history
                // as it was.
                _stack.Push(targetId, targetData);
                throw;
            }
        }

        public async Task ReloadAsync(VSceneData? data = null)
        {
            if (_currentScene == null)
            {
                return;
            }

            // Uses PushCurrent, so reloading scene A with data D2 pushes A with its old data; a
            // later GoBack returns to A with that old data. A null argument becomes a fresh
            // VSceneData, not the previous data.
            await LoadInternalAsync(_currentSceneId!, data ?? new VSceneData(), SceneHistoryMode.PushCurrent);
        }

        public async Task PreloadAsync(string sceneId)
        {
            ThrowIfDisposed();
            // Unregistered ids are logged rather than thrown, unlike loads.
            if (!_registry.TryGetValue(sceneId, out var config))
            {
                Debug.LogError($"VSceneSystem: scene {sceneId} not registered");
                return;
            }

            if (_prefabCache.ContainsKey(sceneId))
            {
                return;
            }

            var loaded = await _assetSystem!.LoadAsync<GameObject>(config.Path);
            // Dispose already released the cache during the await, so this handle is released here
            // and the call fails.
            if (_disposed)
            {
                loaded?.Release();
                throw new ObjectDisposedException(nameof(VSceneSystem));
            }
            // A null result or a null asset caches nothing and reports no error.
            if (loaded?.Asset != null)
            {
                // An overlapping preload of the same id may have cached its handle during the await.
                if (_prefabCache.ContainsKey(sceneId))
                {
                    loaded.Release();
                    return;
                }
                _prefabCache[sceneId] = loaded;
                // A prefab without the component is still cached; loading can later add the
                // registered type.
                if (loaded.Asset is GameObject go && go.GetComponent<VSceneBase>() == null)
                {
                    Debug.LogWarning($"VSceneSystem: prefab {config.Path} has no VSceneBase component");
                }
            }
        }

        public T? GetCurrentScene<T>() where T : VSceneBase => _currentScene as T;

        /// <summary>
        /// Runs one transition. Before the previous scene is torn down, a failure leaves it current
        /// and hides the overlay. After that point, a failure leaves no current scene and the
        /// overlay black. _isLoading is always reset in finally.
        /// </summary>
        private async Task LoadInternalAsync(string sceneId, VSceneData data, SceneHistoryMode historyMode)
        {
            ThrowIfDisposed();
            if (_isLoading)
            {
                // The message names the scene already current, not the one being requested.
                throw new VSceneLoadException(sceneId, $"VSceneSystem: already loading {_currentSceneId}");
            }

            if (!_registry.TryGetValue(sceneId, out var config))
            {
                throw new VSceneLoadException(sceneId, $"VSceneSystem: scene {sceneId} not registered");
            }

            if (_transition == null)
            {
                Initialize();
            }

            // Captured locally; each EnsureLoadActive below throws once Dispose has bumped the
            // shared counter.
            int loadGeneration = ++_loadGeneration;
            _isLoading = true;
            VSceneBase? candidateScene = null;
            bool candidateEnterStarted = false;
            GameObject? candidateRoot;
            string? previousSceneId;
            VSceneData? previousData;

            try
            {
                var prevScene = _currentScene;
                var prevRoot = _currentSceneRoot;
                // Captured before the teardown below clears the fields, for the history push at
                // commit.
                previousSceneId = _currentSceneId;
                previousData = _lastData;

                OnSceneLoading?.Invoke(sceneId);
                OnSceneProgress?.Invoke(sceneId, 0f);
                // Listeners may dispose the system, so a check follows each listener call and each
                // await.
                EnsureLoadActive(loadGeneration, sceneId);

                (candidateRoot, candidateScene) = await CreateCandidateAsync(sceneId, config, loadGeneration);
                // CreateCandidateAsync destroys its own objects on failure, so nothing needs
                // tracking until it returns.
                TrackLoadingCandidate(loadGeneration, candidateScene, candidateRoot);
                EnsureLoadActive(loadGeneration, sceneId);
                candidateScene.SceneId = sceneId;
                var progressScene = candidateScene;
                // The lambda captures progressScene because candidateScene is set to null at
                // commit.
                candidateScene.ProgressReporter = progress =>
                {
                    OnSceneProgress?.Invoke(sceneId, progress);
                    progressScene.OnLoadingProgress(progress);
                };

                // Teardown and the build of the new scene happen behind the fully black overlay.
                await _transition!.FadeOut(config.FadeOut);
                EnsureLoadActive(loadGeneration, sceneId);

                // Keeps the first failure among exit, UI close and scope dispose. Every teardown
                // step still runs, and the error is thrown only after the old root has been
                // destroyed.
                System.Exception? previousExitFailure = null;
                if (!(prevScene is null))
                {
                    // Captured because prevScene.Scope is set to null before teardown finishes.
                    var previousScope = prevScene.Scope;
                    try
                    {
                        // Listener exceptions are logged and never abort the load.
                        OnSceneUnloading?.Invoke(prevScene);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError($"VSceneSystem: unloading listener failed for {previousSceneId}: {ex.Message}");
                    }
                    EnsureLoadActive(loadGeneration, sceneId);

                    try
                    {
                        await prevScene.OnExitAsync();
                    }
                    catch (Exception ex)
                    {
                        previousExitFailure = ex;
                    }
                    EnsureLoadActive(loadGeneration, sceneId);

                    try
                    {
                        if (_uiSystem != null)
                        {
                            await _uiSystem.CloseOwnedByScopeAsync(previousScope, immediate: true);
                        }
                    }
                    catch (Exception ex)
                    {
                        previousExitFailure ??= ex;
                        Debug.LogError($"VSceneSystem: scene UI cleanup failed for {previousSceneId}: {ex.Message}");
                    }
                    EnsureLoadActive(loadGeneration, sceneId);

                    _uiSystem?.ResetParentScope(previousScope);
                    try
                    {
                        DisposeSceneScope(previousScope);
                    }
                    catch (Exception ex)
                    {
                        previousExitFailure ??= ex;
                        Debug.LogError($"VSceneSystem: scene scope cleanup failed for {previousSceneId}: {ex.Message}");
                    }
                    finally
                    {
                        prevScene.Scope = null;
                    }
                    try
                    {
                        OnSceneUnloaded?.Invoke(prevScene);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError($"VSceneSystem: unloaded listener failed for {previousSceneId}: {ex.Message}");
                    }
                    EnsureLoadActive(loadGeneration, sceneId);
                }

                // The old root is destroyed and the current fields are cleared even when exit
                // failed, so from here on no scene is current.
                if (prevRoot != null)
                {
                    DestroySceneObject(prevRoot);
                }
                _currentSceneRoot = null;
                _currentScene = null;
                _currentSceneId = null;
                _lastData = null;

                if (previousExitFailure != null)
                {
                    // Thrown after teardown, so the catch below destroys the still-inactive
                    // candidate and leaves the overlay black.
                    throw new VSceneLoadException(
                        sceneId,
                        $"VSceneSystem: previous scene {previousSceneId} failed while exiting.",
                        previousExitFailure);
                }

                if (_parentScope != null)
                {
                    // The child scope registers the candidate instance and lets it add its own
                    // registrations while it is still inactive.
                    LifetimeScope? scopeBuilder = null;
                    try
                    {
                        scopeBuilder = _parentScope.CreateChild(builder =>
                        {
                            builder.RegisterComponent(candidateScene);
                            candidateScene.ConfigureScope(builder);
                        }, "SceneScope");
                        EnsureLoadActive(loadGeneration, sceneId);
                        candidateScene.Scope = scopeBuilder;

                        _uiSystem?.SetParentScope(scopeBuilder);
                        // Cleared once ownership has moved to candidateScene.Scope. If
                        // EnsureLoadActive throws after CreateChild, scopeBuilder is still set and
                        // finally disposes the orphan scope.
                        scopeBuilder = null;
                    }
                    finally
                    {
                        DisposeSceneScope(scopeBuilder);
                    }
                }

                // Set before activation, so any failure from here on calls OnAbort or OnExitAsync
                // on the candidate.
                _loadingCandidateActivated = true;
                candidateRoot.SetActive(true);
                EnsureLoadActive(loadGeneration, sceneId);

                var enteredData = data ?? new VSceneData();
                // Set before the await, so a throw inside OnEnterAsync triggers OnExitAsync rather
                // than OnAbort during cleanup.
                candidateEnterStarted = true;
                await candidateScene.OnEnterAsync(enteredData);
                EnsureLoadActive(loadGeneration, sceneId);

                // Commit point; clearing the tracking means later failures (listeners, fade-in) no
                // longer treat this scene as a candidate.
                _currentScene = candidateScene;
                _currentSceneRoot = candidateRoot;
                _currentSceneId = sceneId;
                _lastData = enteredData;
                ClearLoadingCandidate(loadGeneration);

                if (historyMode == SceneHistoryMode.Clear)
                {
                    _stack.Clear();
                }
                else if (historyMode == SceneHistoryMode.PushCurrent && !string.IsNullOrEmpty(previousSceneId))
                {
                    _stack.Push(previousSceneId!, previousData);
                }

                candidateScene.ProgressReporter = null;
                var committedScene = candidateScene;
                // With the local set to null and tracking cleared, the catch below can no longer
                // exit or destroy the committed scene.
                candidateScene = null;
                try
                {
                    OnSceneProgress?.Invoke(sceneId, 1f);
                    OnSceneLoaded?.Invoke(committedScene);
                }
                catch (Exception ex)
                {
                    Debug.LogError($"VSceneSystem: completion listener failed for {sceneId}: {ex.Message}");
                }
                EnsureLoadActive(loadGeneration, sceneId);

                // Fade-in failure must not look like a failed scene load. The scene is already
                // active, current, and owned; make the transition visually recoverable.
                try
                {
                    await _transition!.FadeIn(config.FadeIn);
                    EnsureLoadActive(loadGeneration, sceneId);
                }
                catch (Exception ex)
                {
                    // Cancellation takes precedence: this throws to the outer catch instead of
                    // logging the fade error.
                    EnsureLoadActive(loadGeneration, sceneId);
                    Debug.LogError($"VSceneSystem: fade-in failed for {sceneId}: {ex.Message}");
                    TryHideTransition();
                }
            }
            catch (Exception ex)
            {
                // Cleanup partially entered candidate first. This also closes UI registered
                // by OnEnterAsync while the candidate scope still exists.
                if (candidateEnterStarted && OwnsLoadingCandidate(loadGeneration, candidateScene))
                {
                    try
                    {
                        await candidateScene!.OnExitAsync();
                    }
                    catch (Exception cleanupEx)
                    {
                        Debug.LogError($"VSceneSystem: candidate cleanup failed for {sceneId}: {cleanupEx.Message}");
                    }
                }
                else if (OwnsLoadingCandidate(loadGeneration, candidateScene) && _loadingCandidateActivated)
                {
                    AbortSceneForCleanup(candidateScene, "candidate");
                }

                // Closes the candidate's UI asynchronously while its scope still exists. The
                // forced close in CleanupCandidate then covers anything left.
                if (OwnsLoadingCandidate(loadGeneration, candidateScene) && !(candidateScene!.Scope is null) && _uiSystem != null)
                {
                    try
                    {
                        await _uiSystem.CloseOwnedByScopeAsync(candidateScene.Scope, immediate: true);
                    }
                    catch (Exception cleanupEx)
                    {
                        Debug.LogError($"VSceneSystem: candidate UI cleanup failed for {sceneId}: {cleanupEx.Message}");
                    }
                }

                // Succeeds only if Dispose has not already taken the candidate, so its scope and
                // root are destroyed exactly once.
                if (TryTakeLoadingCandidate(loadGeneration, out var failedScene, out var failedRoot))
                {
                    CleanupCandidate(failedScene, failedRoot);
                }

                // Keep the overlay black while no scene is current; otherwise hide it.
                if (_currentScene == null || _currentSceneRoot == null)
                {
                    TrySetTransitionBlack();
                }
                else
                {
                    TryHideTransition();
                }
                
                // Non-scene exceptions are wrapped, keeping the original as inner; logging is
                // skipped after Dispose, but the error is still thrown.
                var error = ex as VSceneLoadException ?? new VSceneLoadException(sceneId, $"VSceneSystem: error loading scene {sceneId}: {ex.Message}", ex);
                if (!_disposed) Debug.LogError($"{error.Message}\n{ex.StackTrace}");
                throw error;
            }
            finally
            {
                _isLoading = false;
            }
        }

        /// <summary>
        /// Overlay errors are logged and swallowed so they cannot replace the load error being
        /// thrown.
        /// </summary>
        private void TrySetTransitionBlack()
        {
            try
            {
                _transition?.SetBlack();
            }
            catch (Exception transitionEx)
            {
                Debug.LogException(transitionEx);
            }
        }

        private void TryHideTransition()
        {
            try
            {
                _transition?.Hide();
            }
            catch (Exception transitionEx)
            {
                Debug.LogException(transitionEx);
            }
        }

        /// <summary>
        /// Returns an inactive root and its scene component. A prefab path is instantiated;
        /// otherwise an empty object gets the registered type. On failure it destroys what it
        /// created.
        /// </summary>
        private async Task<(GameObject instance, VSceneBase scene)> CreateCandidateAsync(
            string sceneId,
            VSceneConfig config,
            int loadGeneration)
        {
            GameObject? instance = null;
            EnsureLoadActive(loadGeneration, sceneId);

            if (!string.IsNullOrEmpty(config.Path))
            {
                if (_assetSystem == null)
                {
                    throw new VSceneLoadException(sceneId, "VSceneSystem: asset system is unavailable");
                }

                // Instantiate under an inactive staging root so Awake/OnEnable do not run yet.
                // This lets SceneScope resolve VUISystem/other secondary DI before services run.
                var stagingRoot = new GameObject($"[SceneStaging:{sceneId}]");
                stagingRoot.transform.SetParent(_sceneContainer!.transform, worldPositionStays: false);
                stagingRoot.SetActive(false);
                try
                {
                    instance = await _assetSystem.InstantiateAsync(config.Path, stagingRoot.transform);
                    EnsureLoadActive(loadGeneration, sceneId);

                    if (instance != null)
                    {
                        // Deactivated before reparenting; moving it under the active container
                        // would otherwise activate it and run Awake early.
                        instance.SetActive(false);
                        instance.transform.SetParent(_sceneContainer!.transform, worldPositionStays: false);
                    }
                }
                catch
                {
                    // Covers cancellation after instantiation, where the instance exists but is
                    // not yet returned to the caller.
                    if (instance != null)
                    {
                        DestroySceneObject(instance);
                    }
                    throw;
                }
                finally
                {
                    // Always destroyed; by now the instance has been moved out, or it was
                    // destroyed on failure.
                    DestroySceneObject(stagingRoot);
                }

                if (instance == null)
                {
                    throw new VSceneLoadException(sceneId, $"VSceneSystem: failed to load scene prefab: {config.Path}");
                }

                instance.SetActive(false);

                var sceneBase = instance.GetComponent<VSceneBase>();
                // A prefab without the component gets the type registered for this id, if any.
                if (sceneBase == null && _sceneTypes.TryGetValue(sceneId, out var compType))
                {
                    sceneBase = instance.AddComponent(compType) as VSceneBase;
                }

                if (sceneBase == null)
                {
                    DestroySceneObject(instance);
                    throw new VSceneLoadException(
                        sceneId,
                        $"VSceneSystem: prefab {config.Path} missing VSceneBase component and no registered type for {sceneId}");
                }

                return (instance, sceneBase);
            }

            if (!_sceneTypes.TryGetValue(sceneId, out var type))
            {
                throw new VSceneLoadException(sceneId, $"VSceneSystem: scene type for {sceneId} not registered");
            }

            // No prefab path: the scene is an empty object with the registered component type.
            instance = new GameObject($"[Scene:{sceneId}]");
            instance.transform.SetParent(_sceneContainer!.transform);
            // Deactivated before AddComponent, so the scene component's Awake waits for activation
            // in the load pipeline.
            instance.SetActive(false);

            var scene = instance.AddComponent(type) as VSceneBase;
            if (scene == null)
            {
                DestroySceneObject(instance);
                throw new VSceneLoadException(sceneId, $"VSceneSystem: unable to create scene type {type.Name}");
            }

            return (instance, scene);
        }

        private void TrackLoadingCandidate(int generation, VSceneBase scene, GameObject root)
        {
            _loadingCandidateGeneration = generation;
            _loadingCandidateScene = scene;
            _loadingCandidateRoot = root;
            _loadingCandidateActivated = false;
        }

        /// <summary>
        /// True only for the same generation and the same instance. It is false after commit, after
        /// Dispose took the candidate, or for a null scene.
        /// </summary>
        private bool OwnsLoadingCandidate(int generation, VSceneBase? scene)
        {
            return _loadingCandidateGeneration == generation && ReferenceEquals(_loadingCandidateScene, scene);
        }

        /// <summary>
        /// Hands the tracked candidate to the caller and clears the fields, so a second take in the
        /// same generation returns true with null values.
        /// </summary>
        private bool TryTakeLoadingCandidate(int generation, out VSceneBase? scene, out GameObject? root)
        {
            if (_loadingCandidateGeneration != generation)
            {
                scene = null;
                root = null;
                return false;
            }

            scene = _loadingCandidateScene;
            root = _loadingCandidateRoot;
            ClearLoadingCandidate(generation);
            return true;
        }

        private void ClearLoadingCandidate(int generation)
        {
            if (_loadingCandidateGeneration != generation)
            {
                return;
            }

            _loadingCandidateGeneration = 0;
            _loadingCandidateScene = null;
            _loadingCandidateRoot = null;
            _loadingCandidateActivated = false;
        }

        /// <summary>
        /// Passes only while not disposed and while no later generation has started; otherwise it
        /// ends the load by throwing.
        /// </summary>
        private void EnsureLoadActive(int generation, string sceneId)
        {
            if (!_disposed && generation == _loadGeneration)
            {
                return;
            }

            throw new VSceneLoadException(
                sceneId,
                $"VSceneSystem: scene load {sceneId} was cancelled because the scene system was disposed.");
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(VSceneSystem));
            }
        }

        /// <summary>
        /// Synchronously force-closes the scene's UI, disposes its scope and destroys its root.
        /// Each step is guarded, so a failing step does not skip the later ones.
        /// </summary>
        private void CleanupCandidate(VSceneBase? scene, GameObject? root)
        {
            if (!(scene is null))
            {
                scene.ProgressReporter = null;

                var candidateScope = scene.Scope;
                try
                {
                    _uiSystem?.ForceCloseOwnedByScope(candidateScope);
                }
                catch (Exception ex)
                {
                    Debug.LogError($"VSceneSystem: candidate UI cleanup failed: {ex.Message}");
                }
                _uiSystem?.ResetParentScope(candidateScope);
                try
                {
                    DisposeSceneScope(candidateScope);
                }
                catch (Exception ex)
                {
                    Debug.LogError($"VSceneSystem: candidate scope cleanup failed: {ex.Message}");
                }
                scene.Scope = null;
            }

            if (root != null)
            {
                DestroySceneObject(root);
            }
        }

        private static void AbortSceneForCleanup(VSceneBase? scene, string context)
        {
            if (scene is null)
            {
                return;
            }

            try
            {
                scene.OnAbort();
            }
            catch (Exception ex)
            {
                Debug.LogError($"VSceneSystem: {context} abort cleanup failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Play mode defers destruction to the end of the frame; edit mode must destroy
        /// immediately.
        /// </summary>
        private static void DestroySceneObject(UnityEngine.Object? target)
        {
            if (target == null)
            {
                return;
            }

            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(target);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(target);
            }
        }

        private static void DisposeSceneScope(LifetimeScope? scope)
        {
            if (scope is null)
            {
                return;
            }

            // In play mode, disposing the scope is enough to tear it down.
            if (Application.isPlaying)
            {
                scope.Dispose();
                return;
            }

            // Outside play mode, tear both the container and its owning GameObject down synchronously.
            scope.DisposeCore();
            // Unity's overloaded equality is false when the scope component was already destroyed
            // by DisposeCore.
            if (scope != null)
            {
                UnityEngine.Object.DestroyImmediate(scope.gameObject);
            }
        }

        /// <summary>
        /// Runs once. It bumps the generation so any awaiting load throws at its next checkpoint,
        /// then cleans up the in-flight candidate and the current scene synchronously.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _loadGeneration++;
            _isLoading = false;

            // Clean up the partially-built candidate of an unfinished load, if any.
            var loadingCandidate = _loadingCandidateScene;
            var loadingCandidateRoot = _loadingCandidateRoot;
            // Copied before the tracking fields are cleared, so the load's catch finds nothing to
            // take and cannot clean up a second time.
            bool loadingCandidateActivated = _loadingCandidateActivated;
            _loadingCandidateGeneration = 0;
            _loadingCandidateScene = null;
            _loadingCandidateRoot = null;
            _loadingCandidateActivated = false;
            if (loadingCandidateActivated)
            {
                // OnAbort runs only for a candidate that was already activated; a staged, inactive
                // one is simply destroyed.
                AbortSceneForCleanup(loadingCandidate, "loading candidate");
            }
            CleanupCandidate(loadingCandidate, loadingCandidateRoot);

            if (!(_currentScene is null))
            {
                AbortSceneForCleanup(_currentScene, "current scene");
                _currentScene.ProgressReporter = null;
                try
                {
                    _uiSystem?.ForceCloseOwnedByScope(_currentScene.Scope);
                }
                catch (Exception ex)
                {
                    Debug.LogError($"VSceneSystem: current UI cleanup failed: {ex.Message}");
                }
                _uiSystem?.ResetParentScope(_currentScene.Scope);
                try
                {
                    DisposeSceneScope(_currentScene.Scope);
                }
                catch (Exception ex)
                {
                    Debug.LogError($"VSceneSystem: current scope cleanup failed: {ex.Message}");
                }
                _currentScene.Scope = null;
            }

            if (_sceneContainer != null)
            {
                // The current root is a child of the container, so destroying the container
                // removes it too; the else covers a root without a container.
                DestroySceneObject(_sceneContainer);
            }
            else if (_currentSceneRoot != null)
            {
                DestroySceneObject(_currentSceneRoot);
            }

            if (_transition != null)
            {
                DestroySceneObject(_transition.gameObject);
            }

            _currentScene = null;
            _currentSceneRoot = null;
            _currentSceneId = null;
            _lastData = null;
            _sceneContainer = null;
            _transition = null;

            foreach (var info in _prefabCache.Values)
            {
                // Releases every preloaded handle; PreloadAsync releases any handle that arrives
                // after this.
                info?.Release(true);
            }

            _prefabCache.Clear();
        }

        /// <summary>
        /// PushCurrent records the left scene after a successful load, SkipCurrent leaves history
        /// alone, and Clear empties it.
        /// </summary>
        private enum SceneHistoryMode
        {
            PushCurrent,
            SkipCurrent,
            Clear
        }
    }
}
