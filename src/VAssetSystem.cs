using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
#if UNITY_2018_1_OR_NEWER
using UnityEngine.Video;
#endif

namespace VContainerFramework.Framework {
    /// <summary>
    /// 基础资源系统：仅负责 AB 运行时资源加载。
    /// </summary>
    public partial class VAssetSystem : IVAssetSystem, IDisposable {
        // 进度权重
        private const float DEP_WEIGHT = 0.3f;   // 依赖包加载 0.3
        private const float AB_WEIGHT = 0.4f;    // AB包加载 0.4
        private const float ASSET_WEIGHT = 0.3f; // 资源加载 0.3

        private Dictionary<string, BundleInfo> _bundles = new Dictionary<string, BundleInfo>();
        private Dictionary<string, AssetLoadInfo> _assets = new Dictionary<string, AssetLoadInfo>();
        private readonly Dictionary<string, AssetLoadOperation> _assetLoadOperations = new Dictionary<string, AssetLoadOperation>(StringComparer.Ordinal);
        private Dictionary<string, string[]> _depCache = new Dictionary<string, string[]>();
        private Dictionary<string, Shader> _shaderCache = new Dictionary<string, Shader>();
        private Dictionary<string, ShaderVariantCollectionInfo> _svcCache = new Dictionary<string, ShaderVariantCollectionInfo>();

        private bool _initialized;
        private TaskCompletionSource<bool> _initializing;
        private bool _useAB;
        private bool _webgl;
        private string _abBasePath;
        private string _cdnBaseUrl;
        private string _configuredAbBasePath;
        private string _configuredCdnBaseUrl;
        private float _recycleBinDestroyTime = 8f;
        private string _editorPrefix;
        private string _streamingAssetsPath = "StreamingResources/";
        private ulong _encryptOffset;

        // ---- AB Manifest ----
        private VManiFest _manifest;
        private AssetBundle _manifestAB;
        private bool _recycleDirty;

        // WebGL 并发上限为 2, 桌面并发上限为 4
        private ConcurrencyLimiter _downloadLimiter;

        // WebGL 下载重试次数(含首次)
        private const int MAX_RETRIES = 3;
        private const float RETRY_BASE_DELAY_SEC = 1f;
        private readonly Dictionary<string, UnityEngine.Object[]> _allAssetsCache = new Dictionary<string, UnityEngine.Object[]>();

        public void Configure(string editorPrefix = null, string abBasePath = null, ulong encryptOffset = 0, bool webgl = false, string cdnBaseUrl = null, string StreamingAssetsPath = null, bool useAB = true) {
            _useAB = useAB;
            if (!string.IsNullOrEmpty(editorPrefix)) { _editorPrefix = editorPrefix; }
            if (!string.IsNullOrEmpty(StreamingAssetsPath)) { _streamingAssetsPath = StreamingAssetsPath; }
            if (abBasePath != null) { _configuredAbBasePath = abBasePath; }
            _encryptOffset = encryptOffset;
            _webgl = webgl;
            if (cdnBaseUrl != null) { _configuredCdnBaseUrl = cdnBaseUrl; }

            UpdateBundleLocations();
        }

        private void UpdateBundleLocations() {
            _abBasePath = ResolveBundleDirectory(_configuredAbBasePath, _streamingAssetsPath);
            _cdnBaseUrl = ResolveBundleDirectory(_configuredCdnBaseUrl, _streamingAssetsPath);
        }

        public static string ResolveBundleDirectory(string root, string directory) {
            return CombineLocation(string.IsNullOrWhiteSpace(root) ? Application.streamingAssetsPath : root.Trim(), NormalizeStreamingDirectory(directory));
        }
        
        private static string NormalizeStreamingDirectory(string directory) {
            string normalized = string.IsNullOrWhiteSpace(directory) ? "StreamingResources" : directory.Replace('\\', '/').Trim('/');

            if (normalized.StartsWith("Assets/StreamingAssets/", StringComparison.OrdinalIgnoreCase)) {
                normalized = normalized.Substring("Assets/StreamingAssets/".Length);
            } else if (normalized.StartsWith("StreamingAssets/", StringComparison.OrdinalIgnoreCase)) {
                normalized = normalized.Substring("StreamingAssets/".Length);
            }

            return string.IsNullOrWhiteSpace(normalized) ? "StreamingResources" : normalized.Trim('/');
        }

        private static string CombineLocation(string root, string relativeDirectory) {
            if (string.IsNullOrWhiteSpace(root)) { throw new ArgumentException("资源根路径不能为空。", nameof(root)); }
            return root.Replace('\\', '/').TrimEnd('/') + "/" + relativeDirectory.Replace('\\', '/').Trim('/') + "/";
        }

        private static bool IsUriLocation(string location) {
            if (string.IsNullOrWhiteSpace(location)) { return false; }
            return location.StartsWith("jar:", StringComparison.OrdinalIgnoreCase) ||
                   location.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                   location.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                   location.StartsWith("file://", StringComparison.OrdinalIgnoreCase);
        }

        private static string ToRequestUrl(string location) {
            if (IsUriLocation(location)) { return location.Replace('\\', '/'); }
            return new Uri(Path.GetFullPath(location)).AbsoluteUri;
        }

        // ---------------- 初始化 ----------------
        public async Task InitializeAsync() {
            if (_initialized) { return; }
            // A call made while another is still initializing waits for that one.
            if (_initializing != null) { await _initializing.Task; return; }
            _initializing = new TaskCompletionSource<bool>();
            try {
                if (_useAB) {
                    UpdateBundleLocations();
                    _downloadLimiter = new ConcurrencyLimiter(_webgl ? 2 : 4);
                    await InitManifestAsync();
                }

                _initialized = true;
                Debug.Log("VAssetSystem initialized");
                _initializing.SetResult(true);
            } catch (Exception exception) {
                _initializing.SetException(exception);
                throw;
            } finally {
                _initializing = null;
            }
        }

        private async Task InitManifestAsync() {
            Debug.Log("[VAssetSystem] InitManifestAsync: start, webgl=" + _webgl);
            // 读取清单入口，获取实际的清单 AB 名。
            string listUrl;
            string url;
            UnityWebRequest listWr;
            if (_webgl) {
                listUrl = _cdnBaseUrl + "list_manifest.json";
                try {
                    Debug.Log("[VAssetSystem] InitManifestAsync: fetching manifest list from: " + listUrl);
                    using (listWr = UnityWebRequest.Get(listUrl)) {
                        listWr.timeout = 10;
                        var sendOp = listWr.SendWebRequest();
                        await AwaitWebRequestAsync(listWr, sendOp, 10f, null, "读取清单入口，地址=" + listUrl);
                        if (listWr.result == UnityWebRequest.Result.Success && !string.IsNullOrEmpty(listWr.downloadHandler.text)) {
                            url = listWr.downloadHandler.text.Trim();
                            Debug.Log("[VAssetSystem] InitManifestAsync: manifest AB name resolved to: " + url);
                        } else {
                            throw new InvalidOperationException("清单入口读取失败：" + listUrl + "，错误：" + listWr.error);
                        }
                    }
                } catch (Exception exception) {
                    throw new InvalidOperationException("无法读取清单入口：" + listUrl, exception);
                }

                url = _cdnBaseUrl + url;
                Debug.Log("[VAssetSystem] InitManifestAsync: loading manifest from url: " + url);
                using (listWr = UnityWebRequestAssetBundle.GetAssetBundle(url)) {
                    listWr.timeout = 30;
                    var sendOp = listWr.SendWebRequest();
                    await AwaitWebRequestAsync(listWr, sendOp, 30f, null, "下载清单 AssetBundle，地址=" + url);
                    if (listWr.result != UnityWebRequest.Result.Success) {
                        throw new InvalidOperationException("清单 AssetBundle 加载失败：" + url + "，错误：" + listWr.error);
                    }
                    _manifestAB = DownloadHandlerAssetBundle.GetContent(listWr);
                }
            } else {
                string manifestJsonPath = _abBasePath + "list_manifest.json";
                url = ToRequestUrl(manifestJsonPath);
                try {
                    using (listWr = UnityWebRequest.Get(url)) {
                        listWr.timeout = 5;
                        var sendOp = listWr.SendWebRequest();
                        await AwaitWebRequestAsync(listWr, sendOp, 5f, null, "读取清单入口，地址=" + url);
                        if (listWr.result == UnityWebRequest.Result.Success && !string.IsNullOrEmpty(listWr.downloadHandler.text)) {
                            listUrl = listWr.downloadHandler.text.Trim();
                            Debug.Log("[VAssetSystem] InitManifestAsync: manifest AB name from list_manifest.json: " + listUrl);
                        } else {
                            throw new InvalidOperationException("清单入口读取失败：" + url + "，错误：" + listWr.error);
                        }
                    }
                } catch (Exception exception) {
                    throw new InvalidOperationException("无法读取清单入口：" + url, exception);
                }

                listUrl = _abBasePath + listUrl;
                Debug.Log("[VAssetSystem] InitManifestAsync: loading manifest from path: " + listUrl);
                if (IsUriLocation(listUrl)) {
                    using (listWr = UnityWebRequestAssetBundle.GetAssetBundle(listUrl)) {
                        listWr.timeout = 30;
                        var sendOp = listWr.SendWebRequest();
                        await AwaitWebRequestAsync(listWr, sendOp, 30f, null, "下载清单 AssetBundle，地址=" + listUrl);
                        if (listWr.result == UnityWebRequest.Result.Success) {
                            _manifestAB = DownloadHandlerAssetBundle.GetContent(listWr);
                        } else {
                            throw new InvalidOperationException("清单 AssetBundle 加载失败：" + listUrl + "，错误：" + listWr.error);
                        }
                    }
                } else {
                    var cr = AssetBundle.LoadFromFileAsync(listUrl, 0, _encryptOffset);
                    await AwaitAsyncOp(cr, 10f, "加载清单 AssetBundle，路径=" + listUrl);
                    _manifestAB = cr.assetBundle;
                }
            }

            if (_manifestAB == null) {
                throw new InvalidOperationException("清单 AssetBundle 加载结果为空。");
            }

            Debug.Log("[VAssetSystem] InitManifestAsync: manifest AB loaded");
            _manifest = _manifestAB.LoadAsset<VManiFest>("AssetBundleData");
            if (_manifest == null) {
                throw new InvalidOperationException("清单 AssetBundle 中缺少 AssetBundleData。");
            }
            Debug.Log("[VAssetSystem] InitManifestAsync: VManiFest parsed, asset count=" + _manifest.key?.Length);

            // 预加载 Shader
            string shaderAbName = !string.IsNullOrEmpty(_manifest.ShaderBundleName) ? _manifest.ShaderBundleName : "assetbundlesetting/allshaders.assetbundle";
            Debug.Log("[VAssetSystem] InitManifestAsync: shader AB name resolved to: " + shaderAbName);
            try {
                Debug.Log("[VAssetSystem] InitManifestAsync: loading shaders...");
                var shaders = new List<Shader>();
                await LoadABAllAsync<Shader>(shaderAbName, shaders);
                Debug.Log("[VAssetSystem] InitManifestAsync: shaders loaded, count=" + shaders.Count);
                for (int i = 0; i < shaders.Count; i++) {
                    if (shaders[i] != null && !_shaderCache.ContainsKey(shaders[i].name)) {
                        _shaderCache[shaders[i].name] = shaders[i];
                    }
                }
            } catch (Exception e) {
                Debug.LogError("[VAssetSystem] InitManifestAsync: shader load failed: " + e);
            }

            // 预加载 ShaderVariantCollection
            try {
                Debug.Log("[VAssetSystem] InitManifestAsync: loading shader variants...");
                var variants = new List<ShaderVariantCollection>();
                await LoadABAllAsync<ShaderVariantCollection>(shaderAbName, variants);
                Debug.Log("[VAssetSystem] InitManifestAsync: variants loaded, count=" + variants.Count);
                for (int i = 0; i < variants.Count; i++) {
                    if (variants[i] != null && !_svcCache.ContainsKey(variants[i].name)) {
                        var info = new ShaderVariantCollectionInfo {
                            Collection = variants[i],
                            IsWarmUp = true
                        };
                        _svcCache[variants[i].name] = info;
                        variants[i].WarmUp();
                    }
                }
            } catch (Exception e) {
                Debug.LogError("[VAssetSystem] InitManifestAsync: variant load failed: " + e);
            }

            // Shader AB 包常驻
            lock (_bundles) {
                if (_bundles.TryGetValue(shaderAbName, out var shaderBundleInfo)) {
                    shaderBundleInfo.Permanent = true;
                }
            }
            Debug.Log("[VAssetSystem] InitManifestAsync: done");
        }

        // ---------------- 等待辅助 ----------------
        private static async Task AwaitAsyncOp(AsyncOperation op, float timeoutSec, string context, Action<AsyncOperation> onSlow = null) {
            if (op == null) {
                throw new ArgumentNullException(nameof(op), "异步操作不能为空：" + context);
            }
            if (op.isDone) { return; }

            double startedAt = Time.realtimeSinceStartupAsDouble;
            bool warned = false;
            while (!op.isDone) {
                if (!warned && timeoutSec > 0 && Time.realtimeSinceStartupAsDouble - startedAt >= timeoutSec) {
                    warned = true;
                    try {
                        if (onSlow != null) {
                            onSlow(op);
                        } else {
                            Debug.LogWarning(FormatSlowOperationWarning(context, TimeSpan.FromSeconds(timeoutSec), op.GetType().Name, op.progress, op.isDone));
                        }
                    } catch (Exception diagnosticException) {
                        Debug.LogWarning("VAssetSystem: 慢操作诊断回调执行失败，将继续等待真实完成，错误=" + diagnosticException.Message);
                    }
                }
                await Task.Yield();
            }
        }

        internal static async Task AwaitCompletionAsync(Task completion, TimeSpan slowThreshold, Action onSlow) {
            if (completion == null) { throw new ArgumentNullException(nameof(completion)); }
            if (completion.IsCompleted || slowThreshold <= TimeSpan.Zero) {
                await completion;
                return;
            }

            using (var delayCancellation = new CancellationTokenSource()) {
                var delay = Task.Delay(slowThreshold, delayCancellation.Token);
                var awakened = await Task.WhenAny(completion, delay);
                if (awakened == completion || completion.IsCompleted) {
                    delayCancellation.Cancel();
                    await completion;
                    return;
                }

                try {
                    onSlow?.Invoke();
                } catch (Exception diagnosticException) {
                    Debug.LogWarning("VAssetSystem: 慢操作诊断回调执行失败，将继续等待真实完成，错误=" + diagnosticException.Message);
                }
                await completion;
            }
        }

        internal static string FormatSlowOperationWarning(string context, TimeSpan slowThreshold, string operationType,
                                                 float progress, bool isDone) {
            return "VAssetSystem: 异步操作耗时超过预期，将继续等待真实完成，" +
                   string.Format("等待={0:0.###}秒，操作={1}，", slowThreshold.TotalSeconds, context) +
                   string.Format("类型={0}，进度={1:0.###}，isDone={2}", operationType, progress, isDone);
        }

        private static async Task AwaitWebRequestAsync(UnityWebRequest wr, AsyncOperation sendOp,
                                            float timeoutSec, Action<float> onProgress, string context) {
            bool aborted = false;
            var completion = AwaitAsyncOp(
                sendOp,
                timeoutSec,
                context,
                op => {
                    if (wr.isDone) { return; }
                    aborted = true;
                    Debug.LogWarning(FormatSlowOperationWarning(
                        context + "，网络请求将中止",
                        TimeSpan.FromSeconds(timeoutSec),
                        op.GetType().Name,
                        wr.downloadProgress,
                        op.isDone));
                    try {
                        wr.Abort();
                    } catch (Exception abortException) {
                        Debug.LogError("VAssetSystem: 网络请求中止失败，将等待请求自行结束，" +
                            $"操作={context}，错误={abortException}");
                    }
                });
            if (onProgress != null) {
                _ = PollProgressLoop(wr, completion, onProgress);
            }

            await completion;
            if (aborted) {
                throw new TimeoutException("VAssetSystem: 网络请求已在超时后中止，操作=" + context + "，" +
                                           $"结果={wr.result}，错误={wr.error}");
            }
            onProgress?.Invoke(1f);
        }

        // WebGL 下 SendWebRequest 的进度需手动轮询
        private static async Task PollProgressLoop(UnityWebRequest wr, Task completion, Action<float> onProgress) {
            float lastP = 0;
            try {
                while (!completion.IsCompleted && wr != null && !wr.isDone) {
                    float p = wr.downloadProgress;
                    if (p > lastP + 0.01f) {
                        lastP = p;
                        onProgress(p);
                    }
                    await Task.Yield();
                }
            } catch (Exception progressException) {
                Debug.LogWarning("VAssetSystem: 下载进度采样已停止，错误=" + progressException.Message);
            }
        }

        // ---------------- WebGL 加载带重试 ----------------
        private async Task<BundleInfo> LoadBundleWebGLWithRetryAsync(string abName, string url, BundleInfo info, Action<float> onProgress) {
            int attempt = 0;

            while (attempt < MAX_RETRIES) {
                using (var wr = UnityWebRequestAssetBundle.GetAssetBundle(url)) {
                    wr.timeout = 30;
                    var sendOp = wr.SendWebRequest();
                    lock (_bundles) { info.WebRequest = wr; }
                    Exception requestError = null;

                    try {
                        await AwaitWebRequestAsync(
                            wr,
                            sendOp,
                            30f,
                            p => onProgress?.Invoke(p * 0.7f),
                            "下载 AssetBundle，AssetBundle=" + abName + "，地址=" + url);
                    } catch (Exception exception) {
                        requestError = exception;
                        if (!wr.isDone) {
                            wr.Abort();
                        }
                    }

                    lock (_bundles) {
                        if (requestError == null && wr.result == UnityWebRequest.Result.Success) {
                            info.Bundle = DownloadHandlerAssetBundle.GetContent(wr);
                            info.WebRequest = null;
                            return info;
                        }
                        info.WebRequest = null;
                    }

                    attempt++;
                    string err = requestError?.Message ?? wr.error;
                    if (attempt < MAX_RETRIES) {
                        float delay = RETRY_BASE_DELAY_SEC * Mathf.Pow(2f, attempt - 1);
                        Debug.LogWarning("VAssetSystem: AssetBundle 下载失败，将重试，" +
                                         $"次数={attempt}/{MAX_RETRIES}，等待={delay}秒，" +
                                         $"AssetBundle={abName}，地址={url}，错误={err}");
                        double retryAt = Time.realtimeSinceStartupAsDouble + delay;
                        while (Time.realtimeSinceStartupAsDouble < retryAt) {
                            await Task.Yield();
                        }
                    } else {
                        Debug.LogError("VAssetSystem: AssetBundle 下载最终失败，" +
                                       $"次数={MAX_RETRIES}，AssetBundle={abName}，地址={url}，错误={err}");
                    }
                    requestError = null;
                }
            }
            return info;
        }

        public async Task<AssetLoadInfo> LoadAsync<T>(string path) where T : Object {
            return await LoadAsync<T>(path, null);
        }

        public async Task<AssetLoadInfo> LoadAsync<T>(string path, Action<float> onProgress) where T : Object {
            if (!_initialized) { await InitializeAsync(); }

            if (_useAB) {
                return await LoadSharedAsync<T>(path, onProgress, () => LoadABUncachedAsync<T>(path, onProgress));
            }
            return null;
        }

        public AssetLoadInfo Load<T>(string path) where T : Object {
            if (!_initialized) { return null; }

            if (TryRetainLoadedAsset<T>(path, out var cached)) {
                return cached;
            }
            lock (_assetLoadOperations) {
                if (_assetLoadOperations.ContainsKey(path)) {
                    Debug.LogWarning("VAssetSystem: synchronous load skipped while async load is in flight: " + path);
                    return null;
                }
            }

            if (_useAB) {
                return LoadABSync<T>(path);
            }
            return null;
        }

        private async Task<AssetLoadInfo> LoadSharedAsync<T>(string path, Action<float> onProgress,
                                                             Func<Task<AssetLoadInfo>> loader) where T : Object {
            if (string.IsNullOrEmpty(path)) { return null; }
            AssetLoadInfo loadedInfo = null;
            AssetLoadOperation operation = null;
            bool startsLoad = false;
            Type conflictingType = null;
            lock (_assetLoadOperations) {
                if (!TryRetainLoadedAsset<T>(path, out loadedInfo)) {
                    if (TryGetLoadedAssetTypeConflict<T>(path, out conflictingType)) {
                        // 读取端返回 null；当前路径已经通过独立 AB/依赖链取得不同资源类型
                    } else if (_assetLoadOperations.TryGetValue(path, out operation)) {
                        if (operation.AssetType == typeof(T)) {
                            operation.RequestCount++;
                        } else {
                            conflictingType = operation.AssetType;
                        }
                    } else {
                        operation = new AssetLoadOperation { AssetType = typeof(T) };
                        _assetLoadOperations.Add(path, operation);
                        startsLoad = true;
                    }
                }
            }

            if (loadedInfo != null) {
                onProgress?.Invoke(1f);
                return loadedInfo;
            }

            if (conflictingType != null) {
                Debug.LogWarning("VAssetSystem: asset path requested with conflicting types. Path=" + path +
                                 ", loaded/in-flight=" + conflictingType.FullName + ", requested=" + typeof(T).FullName);
                return null;
            }

            if (startsLoad) {
                CompleteSharedLoadAsync(path, operation, loader);
            }
            var loadedByLeader = await operation.Completion.Task;
            onProgress?.Invoke(1f);
            return loadedByLeader;
        }

        private async Task CompleteSharedLoadAsync(string path, AssetLoadOperation operation,
                                                   Func<Task<AssetLoadInfo>> loader) {
            AssetLoadInfo result = null;
            Exception error = null;
            try {
                result = await loader();
            } catch (Exception exception) {
                error = exception;
            }

            lock (_assetLoadOperations) {
                if (result != null && operation.RequestCount > 1) {
                    lock (_assets) {
                        if (_assets.TryGetValue(path, out var loadedInfo) &&
                            loadedInfo == result && loadedInfo.RefCount > 0) {
                            loadedInfo.RefCount += operation.RequestCount - 1;
                        }
                    }
                }
                if (_assetLoadOperations.TryGetValue(path, out var currentOperation) &&
                    currentOperation == operation) {
                    _assetLoadOperations.Remove(path);
                }
            }

            if (error != null) {
                operation.Completion.TrySetException(error);
            } else {
                operation.Completion.TrySetResult(result);
            }
        }

        private bool TryRetainLoadedAsset<T>(string path, out AssetLoadInfo info) where T : Object {
            lock (_assets) {
                if (_assets.TryGetValue(path, out info) && info.RefCount > 0 && info.Asset is T) {
                    info.RefCount++;
                    return true;
                }
            }
            info = null;
            return false;
        }

        private bool TryGetLoadedAssetTypeConflict<T>(string path, out Type loadedType) where T : Object {
            lock (_assets) {
                if (_assets.TryGetValue(path, out var info) && info.RefCount > 0 &&
                    info.Asset != null && !(info.Asset is T)) {
                    loadedType = info.Asset.GetType();
                    return true;
                }
            }
            loadedType = null;
            return false;
        }

        // ---------------- 图集 / 批量资源加载（逗号分隔）----------------
        public async Task<List<AssetLoadInfo>> LoadAllAsync<T>(string path, Action<float> onProgress = null) where T : Object {
            if (!_initialized) { await InitializeAsync(); }
            string abName = path;
            if (_useAB && _manifest != null) {
                abName = _manifest.GetABnameByAssetPath(path);
                if (string.IsNullOrEmpty(abName)) {
                    Debug.LogError("[VAssetSystem] LoadAllAsync: AB not found for path: " + path);
                    return new List<AssetLoadInfo>();
                }
            }

            var results = new List<AssetLoadInfo>();
            var raw = new List<T>();
            var lease = await LoadABAllAsync(abName, raw, onProgress);
            if (lease == null) {
                return results;
            }
            int createdInfoCount = 0;
            for (int i = 0; i < raw.Count; i++) {
                var info = CreateInfo(path + "/" + raw[i].name, raw[i], abName, out bool created);
                if (info != null) {
                    results.Add(info);
                    if (created) { createdInfoCount++; }
                }
            }

            if (createdInfoCount == 0) {
                ReleaseAcquiredBundleGraph(lease.AbName, lease.Dependencies, true);
            } else if (createdInfoCount > 1) {
                // Additional infos retain the already-acquired AB and its complete retained dependency graph together.
                RetainLoadedBundleGraph(lease.AbName, lease.Dependencies, createdInfoCount - 1);
            }
            return results;
        }

        public async Task<AssetLoadInfo> LoadSpriteAsync(string atlasPath, string spriteName, Action<float> onProgress = null) {
            if (!_initialized) { await InitializeAsync(); }

            string abName = atlasPath;
            if (_useAB && _manifest != null) {
                string foundAb = _manifest.GetABnameByAssetPath(atlasPath);
                if (!string.IsNullOrEmpty(foundAb)) { abName = foundAb; }
            }

            var sprites = new List<Sprite>();
            var lease = await LoadABAllAsync(abName, sprites, onProgress);
            if (lease == null) { return null; }
            for (int i = 0; i < sprites.Count; i++) {
                if (sprites[i] != null && sprites[i].name == spriteName) {
                    var info = CreateInfo(atlasPath + "/" + spriteName, sprites[i], abName, out bool created);
                    if (info == null || !created) {
                        ReleaseAcquiredBundleGraph(lease.AbName, lease.Dependencies, true);
                    }
                    return info;
                }
            }

            ReleaseAcquiredBundleGraph(lease.AbName, lease.Dependencies, true);
            Debug.LogError("VAssetSystem: sprite not found in atlas: " + spriteName + " path: " + atlasPath);
            return null;
        }

        public async Task<List<AssetLoadInfo>> LoadSpritesAllAsync(string atlasPath, Action<float> onProgress = null) {
            return await LoadAllAsync<Sprite>(atlasPath, onProgress);
        }

        // ---------------- 实例化（自动引用计数，Destroy 时自动释放）----------------
        public GameObject Instantiate(string path, Transform parent = null) {
            var info = Load<GameObject>(path);
            if (info?.Asset == null) { return null; }
            var instance = UnityEngine.Object.Instantiate(info.Asset, parent) as GameObject;
            if (instance == null) { return null; }
            var comp = instance.GetComponent<VReleaseOnDestroy>();
            if (comp == null) { comp = instance.AddComponent<VReleaseOnDestroy>(); }
            comp.Initialize(info);
            return instance;
        }

        public async Task<GameObject> InstantiateAsync(string path, Transform parent = null) {
            var info = await LoadAsync<GameObject>(path);
            if (info?.Asset == null) { return null; }
            var instance = UnityEngine.Object.Instantiate(info.Asset, parent) as GameObject;
            if (instance == null) { return null; }
            var comp = instance.GetComponent<VReleaseOnDestroy>();
            if (comp == null) { comp = instance.AddComponent<VReleaseOnDestroy>(); }
            comp.Initialize(info);
            return instance;
        }

        public T Instantiate<T>(string path, Transform parent = null) where T : Component {
            var go = Instantiate(path, parent);
            return go != null ? go.GetComponent<T>() : null;
        }

        // ---------------- 释放 ----------------
        private AssetLoadInfo CreateInfo<T>(string path, T asset, string abName = null) where T : Object {
            return CreateInfo(path, asset, abName, out _);
        }

        private AssetLoadInfo CreateInfo<T>(string path, T asset, string abName, out bool created) where T : Object {
            created = false;
            if (asset == null) { return null; }
            lock (_assets) {
                if (_assets.TryGetValue(path, out var info)) {
                    if (!(info.Asset is T)) { return null; }
                    info.RefCount++;
                    return info;
                }
                info = new AssetLoadInfo {
                    Asset = asset,
                    Path = path,
                    AbName = abName,
                    RefCount = 1
                };
                info.Init(this);
                _assets[path] = info;
                created = true;
                if (!string.IsNullOrEmpty(abName)) {
                    lock (_bundles) {
                        if (_bundles.TryGetValue(abName, out var b)) { b.AssetCount++; }
                    }
                }
                return info;
            }
        }

        internal void ReleaseByInfo(AssetLoadInfo info, bool immediate = false) {
            if (info == null) { return; }
            string abName = null;
            lock (_assets) {
                if (!_assets.TryGetValue(info.Path, out var current) || current != info || current.RefCount <= 0) {
                    return;
                }
                info.RefCount--;
                if (info.RefCount <= 0) {
                    _assets.Remove(info.Path);
                    abName = info.AbName;
                }
            }
            if (!string.IsNullOrEmpty(abName)) {
                ReleaseAssetBundleOwnership(abName, immediate);
            }
        }

        public void Unload(string path) {
            lock (_assets) {
                if (_assets.TryGetValue(path, out var info)) {
                    ReleaseByInfo(info, true);
                }
            }
        }

        public async Task UnloadSceneAsync(string sceneName) {
            if (_useAB) {
                string abName = _manifest != null ? _manifest.GetABnameByAssetPath(sceneName) : null;
                if (!string.IsNullOrEmpty(abName)) {
                    lock (_bundles) {
                        if (_bundles.TryGetValue(abName, out var bundleInfo) && bundleInfo.Bundle != null) {
                            bundleInfo.Bundle.Unload(true);
                            _bundles.Remove(abName);
                            _allAssetsCache.Remove(abName);
                        }
                    }
                }
            }

            var scene = SceneManager.GetSceneByName(sceneName);
            if (scene.IsValid() && scene.isLoaded) {
                var op = SceneManager.UnloadSceneAsync(scene);
                if (op != null) { await AwaitAsyncOp(op, 30f, "卸载场景，场景=" + sceneName); }
            }
        }

        // ---------------- Shader / ShaderVariantCollection ----------------
        public Shader GetShader(string shaderName) {
            if (!_useAB || _shaderCache.Count == 0) {
                return Shader.Find(shaderName);
            }
            _shaderCache.TryGetValue(shaderName, out var shader);
            return shader;
        }

        public void WarmUpShaderVariantCollection(string shaderVariantCollectionName) {
            if (_svcCache.TryGetValue(shaderVariantCollectionName, out var info) && !info.IsWarmUp) {
                info.IsWarmUp = true;
                info.Collection.WarmUp();
            }
        }

        // ---------------- 卸载 ----------------
        public void ReleaseAll() {
            lock (_bundles) {
                foreach (var kvp in _bundles) {
                    if (kvp.Value.Bundle != null) { kvp.Value.Bundle.Unload(true); }
                }
                _bundles.Clear();
            }
            lock (_assets) { _assets.Clear(); }
            lock (_depCache) { _depCache.Clear(); }
            lock (_allAssetsCache) { _allAssetsCache.Clear(); }
            _shaderCache.Clear();
            _svcCache.Clear();
            if (_manifestAB != null) { _manifestAB.Unload(true); _manifestAB = null; }
            _manifest = null;
            _initialized = false;
        }

        public void Dispose() {
            lock (_bundles) {
                foreach (var kvp in _bundles) {
                    if (kvp.Value.Bundle != null) { kvp.Value.Bundle.Unload(true); }
                }
                _bundles.Clear();
            }
            lock (_assets) { _assets.Clear(); }
            lock (_allAssetsCache) { _allAssetsCache.Clear(); }
            if (_manifestAB != null) { _manifestAB.Unload(true); }
        }

        // ---------------- 内部方法 ----------------

        private void ReleaseAssetBundleOwnership(string abName, bool immediate) {
            var deps = GetCachedDeps(abName);
            lock (_bundles) {
                if (_bundles.TryGetValue(abName, out var info) && info.AssetCount > 0) {
                    info.AssetCount--;
                }
                ReleaseBundleReferenceNoLock(abName, immediate);
                for (int i = 0; i < deps.Length; i++) {
                    ReleaseBundleReferenceNoLock(deps[i], immediate);
                }
            }
            ProcessRecycleBin();
        }

        private void ReleaseAcquiredBundleGraph(string abName, string[] dependencies, bool immediate) {
            lock (_bundles) {
                ReleaseBundleReferenceNoLock(abName, immediate);
                for (int i = 0; i < dependencies.Length; i++) {
                    ReleaseBundleReferenceNoLock(dependencies[i], immediate);
                }
            }
            ProcessRecycleBin();
        }

        private void ReleaseAcquiredDependencies(string[] dependencies, int count, bool immediate) {
            int releaseCount = Math.Min(count, dependencies.Length);
            lock (_bundles) {
                for (int i = 0; i < releaseCount; i++) {
                    ReleaseBundleReferenceNoLock(dependencies[i], immediate);
                }
            }
            ProcessRecycleBin();
        }

        private void RetainLoadedBundleGraph(string abName, string[] dependencies, int count) {
            if (count <= 0) { return; }
            lock (_bundles) {
                RetainLoadedBundleNoLock(abName, count);
                for (int i = 0; i < dependencies.Length; i++) {
                    RetainLoadedBundleNoLock(dependencies[i], count);
                }
            }
        }

        private void RetainLoadedBundleNoLock(string abName, int count) {
            if (_bundles.TryGetValue(abName, out var bundleInfo) && bundleInfo.Bundle != null) {
                bundleInfo.RefCount += count;
                bundleInfo.RecycleBinPutInTime = -1f;
            }
        }

        private void ReleaseBundleReferenceNoLock(string abName, bool immediate) {
            if (!_bundles.TryGetValue(abName, out var info) || info.RefCount <= 0) { return; }
            info.RefCount--;
            if (info.RefCount == 0 && !info.Permanent) {
                _recycleDirty = true;
                info.RecycleBinPutInTime = immediate ? float.MinValue : Time.realtimeSinceStartup;
            }
        }

        // 回收 RecycleBin 中过期的无引用 AB 包
        internal void ProcessRecycleBin() {
            if (!_recycleDirty) { return; }

            float now = Time.realtimeSinceStartup;
            HashSet<string> staleCandidates = null;
            lock (_bundles) {
                _recycleDirty = false;
                foreach (var kvp in _bundles) {
                    var info = kvp.Value;
                    if (!info.Permanent && info.RecycleBinPutInTime != -1f && info.RefCount <= 0 && !info.IsLoading) {
                        // Keep the flag set until no candidate remains, so candidates still inside the grace period
                        // are checked again on a later pass.
                        _recycleDirty = true;
                        if (now - info.RecycleBinPutInTime > _recycleBinDestroyTime) {
                            staleCandidates ??= new HashSet<string>(StringComparer.Ordinal);
                            staleCandidates.Add(kvp.Key);
                        }
                    }
                }

                if (staleCandidates != null) {
                    // A dependency graph can contain cycles. Complete reachability is required; this also avoids
                    // recursion depth and lock-release windows between discovered edges.
                    var reachable = new Queue<string>();
                    foreach (var entry in _bundles) {
                        var info = entry.Value;
                        if (!staleCandidates.Contains(entry.Key) &&
                            (info.Bundle != null || info.IsLoading || info.RefCount > 0 ||
                             info.RecycleBinPutInTime != -1f)) {
                            reachable.Enqueue(entry.Key);
                        }
                    }

                    while (reachable.Count > 0) {
                        var deps = GetCachedDeps(reachable.Dequeue());
                        foreach (var depName in deps) {
                            if (staleCandidates.Remove(depName)) {
                                reachable.Enqueue(depName);
                            }
                        }
                    }

                    foreach (var id in staleCandidates) {
                        if (_bundles.TryGetValue(id, out var info)) {
                            if (info.Bundle != null) { info.Bundle.Unload(true); }
                            _bundles.Remove(id);
                            _allAssetsCache.Remove(id);
                        }
                    }
                }
            }
        }

        private BundleInfo CreateBundleInfo(string abName) {
            string shaderAbName = !string.IsNullOrEmpty(_manifest?.ShaderBundleName) ? _manifest.ShaderBundleName : "assetbundlesetting/allshaders.assetbundle";
            return new BundleInfo {
                Permanent = string.Equals(abName, shaderAbName, StringComparison.Ordinal)
            };
        }

        // 同步加载单个 AB 包
        private BundleInfo LoadBundleSync(string abName) {
            BundleInfo info;
            lock (_bundles) {
                if (!_bundles.TryGetValue(abName, out info)) {
                    info = CreateBundleInfo(abName);
                    _bundles[abName] = info;
                }
                if (info.Bundle != null) {
                    info.RefCount++;
                    info.RecycleBinPutInTime = -1f;
                    return info;
                }
                if (info.IsLoading) {
                    Debug.LogWarning("VAssetSystem: synchronous bundle load skipped while async load is in flight: " + abName);
                    return null;
                }
                info.IsLoading = true;
                info.RecycleBinPutInTime = -1f;
            }

            if (_webgl || IsUriLocation(_abBasePath)) {
                Debug.LogError("VAssetSystem: URI 资源不支持同步加载：" + abName);
                lock (_bundles) { info.IsLoading = false; }
                return null;
            }

            var bundle = AssetBundle.LoadFromFile(_abBasePath + abName, 0, _encryptOffset);
            lock (_bundles) {
                info.Bundle = bundle;
                info.IsLoading = false;
                if (bundle != null) { info.RefCount++; }
                for (int i = 0; i < info.Waiters.Count; i++) { info.Waiters[i].TrySetResult(bundle != null); }
                info.Waiters.Clear();
            }
            return bundle != null ? info : null;
        }

        private async Task<BundleInfo> LoadBundleAsync(string abName, Action<float> onProgress) {
            TaskCompletionSource<bool> waiter = null;
            bool isLeader = false;
            BundleInfo info;
            lock (_bundles) {
                if (!_bundles.TryGetValue(abName, out info)) {
                    info = CreateBundleInfo(abName);
                    _bundles[abName] = info;
                }
                if (info.Bundle != null) {
                    info.RefCount++;
                    info.RecycleBinPutInTime = -1f;
                    onProgress?.Invoke(1f);
                    return info;
                }
                if (info.IsLoading) {
                    waiter = new TaskCompletionSource<bool>();
                    info.Waiters.Add(waiter);
                } else {
                    info.IsLoading = true;
                    info.RecycleBinPutInTime = -1f;
                    isLeader = true;
                }
            }

            if (waiter != null) {
                if (!await waiter.Task) {
                    onProgress?.Invoke(1f);
                    return null;
                }
                lock (_bundles) {
                    // The leader acquired this request's initial reference; a waiter owns one more.
                    if (_bundles.TryGetValue(abName, out var loadedInfo) && loadedInfo.Bundle != null) {
                        loadedInfo.RefCount++;
                        loadedInfo.RecycleBinPutInTime = -1f;
                        onProgress?.Invoke(1f);
                        return loadedInfo;
                    }
                }
                onProgress?.Invoke(1f);
                return null;
            }
            if (!isLeader) { return null; }
            onProgress?.Invoke(0f);

            bool limiterAcquired = false;
            bool succeeded;
            List<TaskCompletionSource<bool>> waitersToSignal = null;
            try {
                await _downloadLimiter.WaitAsync();
                limiterAcquired = true;
                if (_webgl || IsUriLocation(_abBasePath)) {
                    string url = (_webgl ? _cdnBaseUrl : _abBasePath) + abName;
                    await LoadBundleWebGLWithRetryAsync(
                        abName,
                        url,
                        info,
                        p => onProgress?.Invoke(p * 0.7f));
                    onProgress?.Invoke(0.7f);
                    lock (_bundles) {
                        if (info.Bundle == null) {
                            Debug.LogError("VAssetSystem: load AB failed: " + url);
                        }
                    }
                } else {
                    string p = _abBasePath + abName;
                    var cr = AssetBundle.LoadFromFileAsync(p, 0, _encryptOffset);
                    lock (_bundles) { info.Request = cr; }
                    await AwaitAsyncOp(cr, 30f, "加载 AssetBundle，AssetBundle=" + abName + "，路径=" + p);
                    onProgress?.Invoke(1f);
                    lock (_bundles) { info.Bundle = cr.assetBundle; }
                }
            }
            catch (Exception exception) {
                Debug.LogError("VAssetSystem: bundle load threw for " + abName + ": " + exception);
            }
            finally {
                lock (_bundles) {
                    info.Request = null;
                    info.WebRequest = null;
                    info.IsLoading = false;
                    succeeded = info.Bundle != null;
                    if (succeeded) {
                        info.RefCount++;
                        info.RecycleBinPutInTime = -1f;
                    }
                    if (info.Waiters.Count > 0) {
                        waitersToSignal = new List<TaskCompletionSource<bool>>(info.Waiters);
                        info.Waiters.Clear();
                    }
                }
                if (limiterAcquired) { _downloadLimiter.Release(); }
                if (waitersToSignal != null) {
                    for (int i = 0; i < waitersToSignal.Count; i++) {
                        waitersToSignal[i].TrySetResult(succeeded);
                    }
                }
            }
            onProgress?.Invoke(1f);
            return succeeded ? info : null;
        }

        private static void ReportProgress(ref float lastProgress, Action<float> onProgress, float value) {
            if (onProgress == null) { return; }
            if (value > lastProgress) {
                lastProgress = value;
                onProgress(value);
            }
        }

        // 获取依赖（带缓存）
        private string[] GetCachedDeps(string abName) {
            lock (_depCache) {
                if (_depCache.TryGetValue(abName, out var cached)) { return cached; }
            }

            var manifest = _manifest;
            var depList = manifest != null ? manifest.GetDependencies(abName) : null;
            string[] result;
            if (depList != null && depList.Count > 0) {
                result = depList.ToArray();
            }
            else {
                result = new string[0];
            }

            lock (_depCache) { _depCache[abName] = result; }
            return result;
        }

        // 加载资源类型映射
        private static Type GetAssetType<T>() where T : Object {
            var t = typeof(T);
            if (t == typeof(GameObject)) { return typeof(GameObject); }
            if (t == typeof(Sprite) || t == typeof(Texture)) { return t; }
            if (t == typeof(AudioClip)) { return typeof(AudioClip); }
            if (t == typeof(Material)) { return typeof(Material); }
            if (t == typeof(TextAsset)) { return typeof(TextAsset); }
            if (t == typeof(Shader)) { return typeof(Shader); }
            if (t == typeof(ComputeShader)) { return typeof(ComputeShader); }
            if (t == typeof(Font)) { return typeof(Font); }
            if (t == typeof(ShaderVariantCollection)) { return typeof(ShaderVariantCollection); }
#if UNITY_2018_1_OR_NEWER
            if (t == typeof(VideoClip)) { return typeof(VideoClip); }
#endif
            if (t == typeof(Mesh)) { return typeof(Mesh); }
            if (t == typeof(AnimationClip)) { return typeof(AnimationClip); }
            if (typeof(ScriptableObject).IsAssignableFrom(t)) { return t; }
            return typeof(Object);
        }

        private sealed class AssetLoadOperation {
            public Type AssetType;
            public readonly TaskCompletionSource<AssetLoadInfo> Completion =
                new TaskCompletionSource<AssetLoadInfo>();
            public int RequestCount = 1;
        }

        private sealed class BundleLoadLease {
            public string AbName;
            public string[] Dependencies;
        }

        // ---------------- GetBundleDebugInfo / GetAssetDebugInfo ----------------

        // 返回所有 bundle 的调试信息
        public List<(string abName, int refCount, int assetCount, bool permanent, float recycleBinPutInTime)> GetBundleDebugInfo() {
            var result = new List<(string, int, int, bool, float)>();
            lock (_bundles) {
                foreach (var kvp in _bundles) {
                    result.Add((kvp.Key, kvp.Value.RefCount, kvp.Value.AssetCount, kvp.Value.Permanent,
                        kvp.Value.RecycleBinPutInTime));
                }
            }

            return result;
        }

        // 返回所有已加载资源的调试信息
        public List<(string path, int refCount, string abName)> GetAssetDebugInfo() {
            var result = new List<(string, int, string)>();
            lock (_assets) {
                foreach (var kvp in _assets) { result.Add((kvp.Key, kvp.Value.RefCount, kvp.Value.AbName ?? "-")); }
            }

            return result;
        }

        // ---------------- 内部类 ----------------
        private class BundleInfo {
            public AssetBundle Bundle;
            public AssetBundleCreateRequest Request;
            public UnityWebRequest WebRequest;
            public bool IsLoading;
            public int RefCount;
            public int AssetCount;
            public bool Permanent;

            public float RecycleBinPutInTime = -1f;

            // 等待本次加载完成的任务列表
            public List<TaskCompletionSource<bool>> Waiters = new List<TaskCompletionSource<bool>>();
        }

        public class AssetLoadInfo {
            public Object Asset;
            public string Path;
            public string AbName; // 所属 AB 包名，用于释放时自动归还引用
            public int RefCount;
            internal VAssetSystem _system;

            internal void Init(VAssetSystem system) { _system = system; }

            public void Release(bool immediate = true) { _system?.ReleaseByInfo(this, immediate); }
        }

        private class ShaderVariantCollectionInfo {
            public bool IsWarmUp;
            public ShaderVariantCollection Collection;
        }

        internal sealed class ConcurrencyLimiter {
            private readonly int _max;
            private int _current;
            private readonly object _lock = new object();
            private readonly Queue<TaskCompletionSource<bool>> _queue = new Queue<TaskCompletionSource<bool>>();

            public ConcurrencyLimiter(int max) {
                if (max <= 0) { throw new ArgumentOutOfRangeException(nameof(max)); }
                _max = max;
            }

            internal int CurrentCount { get { lock (_lock) { return _current; } } }
            internal int WaitingCount { get { lock (_lock) { return _queue.Count; } } }

            public Task WaitAsync() {
                lock (_lock) {
                    if (_current < _max) { _current++; return Task.CompletedTask; }
                    var tcs = new TaskCompletionSource<bool>();
                    _queue.Enqueue(tcs);
                    return tcs.Task;
                }
            }

            public void Release() {
                TaskCompletionSource<bool> next = null;
                lock (_lock) {
                    if (_current <= 0) { throw new InvalidOperationException("并发限制器释放次数超过了已获取次数。"); }
                    if (_queue.Count > 0) { next = _queue.Dequeue(); } else { _current--; }
                }
                next?.TrySetResult(true);
            }
        }
    }
}
