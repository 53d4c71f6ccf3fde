/*
 * Exercises the asset system end to end over bundles that TestBundles writes into a temporary
 * folder: loading, reference counting, unloading along with dependencies, instantiation, failure
 * cases and loading over HTTP. Each test builds its files, configures a VAssetSystem on them
 * through CreateAssetSystem, and drives the asynchronous calls to completion with Player.Run.
 * Bundle reference counts are read through GetBundleDebugInfo. The shaders bundle stays loaded the
 * whole time, so assertions about unloading name only the ui and common bundles. FileServer serves
 * the same folder over loopback HTTP for the WebGL path and records every path it is asked for.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using VContainerFramework.Framework;
using Xunit;

namespace VContainerFramework.Tests
{
    public class AssetTests
    {
        /// <summary>
        /// Both paths map to ui.ab in the manifest, and ui.ab depends on common.ab.
        /// </summary>
        private const string HeroPath = "Assets/GameRes/ui/Hero.txt";
        private const string PrefabPath = "Assets/GameRes/ui/Hero.prefab";

        /// <summary>
        /// Builds ui.ab with a dependency on common.ab, and writes every file behind offset zero
        /// bytes; the first test expects the bytes 72 and 105 to read back as "Hi".
        /// </summary>
        private static TestBundles HeroBundles(int offset) => new TestBundles(offset)
            .Add("common.ab", null, TestBundles.Text("Assets/GameRes/common/Base.txt", new byte[] { 1 }))
            .Add("ui.ab", new[] { "common.ab" }, TestBundles.Text(HeroPath, new byte[] { 72, 105 }), TestBundles.Prefab(PrefabPath))
            .Write();

        /// <summary>
        /// Maps each loaded bundle's name to its reference count, so a bundle missing from the
        /// result is unloaded; ToDictionary throws if two entries share a name.
        /// </summary>
        private static Dictionary<string, int> BundleRefs(VAssetSystem assets) => assets.GetBundleDebugInfo().ToDictionary(b => b.abName, b => b.refCount);

        [Fact]
        public void LoadsCountsAndUnloadsBundlesBehindTheEncryptOffset()
        {
            var files = HeroBundles(offset: 16);
            var assets = files.CreateAssetSystem();
            Player.Run(async () =>
            {
                // Initialization loads the shader bundle, so the shader can be found by name
                // before any asset is loaded.
                await assets.InitializeAsync();
                Assert.Equal("Blank/Unlit", assets.GetShader("Blank/Unlit").name);

                var progress = new List<float>();
                // The callback records every progress report, and the test expects the values to
                // never decrease and to end at exactly 1.
                var info = await assets.LoadAsync<TextAsset>(HeroPath, progress.Add);
                Assert.Equal("Hi", ((TextAsset)info.Asset).text);
                Assert.Equal(1f, progress.Last());
                Assert.Equal(progress.OrderBy(p => p), progress);
                // Loading an asset that is already loaded returns the same record with its count
                // raised to 2, while each bundle still holds only one reference for that asset.
                var again = assets.Load<TextAsset>(HeroPath);
                Assert.Same(info, again);
                Assert.Equal(2, info.RefCount);
                Assert.Equal(1, BundleRefs(assets)["ui.ab"]);
                Assert.Equal(1, BundleRefs(assets)["common.ab"]);

                // Dropping one of two references keeps the bundle; dropping the last one unloads
                // ui.ab together with its dependency common.ab, while shaders.ab stays.
                again.Release();
                Assert.Contains("ui.ab", BundleRefs(assets).Keys);
                info.Release();
                Assert.DoesNotContain("ui.ab", BundleRefs(assets).Keys);
                Assert.DoesNotContain("common.ab", BundleRefs(assets).Keys);
                Assert.Contains("shaders.ab", BundleRefs(assets).Keys);

                // A path that isn't in the manifest gives null rather than throwing, and so does a
                // type that doesn't match the stored asset.
                Assert.Null(await assets.LoadAsync<TextAsset>("Assets/GameRes/ui/Missing.txt"));
                Assert.Null(await assets.LoadAsync<GameObject>(HeroPath));

                // The instance comes back active and carries a VReleaseOnDestroy component, and
                // destroying it is expected to release the prefab.
                var go = await assets.InstantiateAsync(PrefabPath);
                Assert.True(go.activeInHierarchy);
                Assert.NotNull(go.GetComponent<VReleaseOnDestroy>());
                Assert.Single(assets.GetAssetDebugInfo());
                UnityEngine.Object.Destroy(go);
                // Destroy takes effect later, so the test yields before it expects the prefab
                // record and its bundle to be gone.
                await Task.Yield();
                await Task.Yield();
                Assert.Empty(assets.GetAssetDebugInfo());
                Assert.DoesNotContain("ui.ab", BundleRefs(assets).Keys);
            });

            // Two loads at startup share one initialization.
            var startup = files.CreateAssetSystem();
            int initializations = 0;
            // Counts the initialization log line, so a second initialization would make the count
            // 2.
            Application.LogCallback onLog = (text, _, _) => initializations += text == "VAssetSystem initialized" ? 1 : 0;
            Application.logMessageReceived += onLog;
            try
            {
                Player.Run(async () =>
                {
                    // Neither load is preceded by InitializeAsync, so each one starts
                    // initialization itself; they must share it and return the same record.
                    var loads = await Task.WhenAll(startup.LoadAsync<TextAsset>(HeroPath), startup.LoadAsync<TextAsset>(HeroPath));
                    Assert.Same(loads[0], loads[1]);
                });
            }
            finally
            {
                // The handler is removed in finally, so a failed run leaves nothing attached to
                // the global log event.
                Application.logMessageReceived -= onLog;
            }
            Assert.Equal(1, initializations);
        }

        [Fact]
        public void ManifestLookupsAnswerWhileAnotherThreadReinitializesThem()
        {
            // This thread keeps reading the manifest while a worker re-runs both Init calls in a
            // loop, so every lookup must see complete data at whatever point the writer has
            // reached.
            var manifest = ScriptableObject.CreateInstance<VManiFest>();
            var paths = new[] { "ui.ab" };
            var deps = new[] { new VListData { Data = new List<string> { "common.ab" } } };
            manifest.InitAssetBundleData(paths, deps);
            manifest.InitMainFestData(new[] { HeroPath }, paths);
            using var stop = new CancellationTokenSource();
            var reinit = Task.Run(() =>
            {
                while (!stop.IsCancellationRequested)
                {
                    manifest.InitAssetBundleData(paths, deps);
                    manifest.InitMainFestData(new[] { HeroPath }, paths);
                }
            });
            try
            {
                // The reads run for two seconds to give the race many chances to show.
                var until = DateTime.UtcNow.AddSeconds(2);
                while (DateTime.UtcNow < until)
                {
                    Assert.Equal(deps[0].Data, manifest.GetDependencies("ui.ab"));
                    Assert.Equal("ui.ab", manifest.GetABnameByAssetPath(HeroPath));
                }
            }
            finally
            {
                // Cancelling and waiting in finally stops the worker even when an assertion fails.
                stop.Cancel();
                reinit.Wait();
            }
        }

        [Fact]
        public void WrongOffsetOrMissingBundleLeavesNoReference()
        {
            var files = HeroBundles(offset: 16);
            // With common.ab deleted, every load of a ui asset fails at its dependency.
            File.Delete(Path.Combine(files.Folder, "common.ab"));
            var assets = files.CreateAssetSystem();
            Player.Run(async () =>
            {
                await assets.InitializeAsync();
                // Both load paths give null and leave no asset record and no bundle reference
                // behind; shaders.ab is left out of the check because initialization holds it.
                Assert.Null(await assets.LoadAsync<TextAsset>(HeroPath));
                Assert.Null(assets.Load<TextAsset>(HeroPath));
                Assert.Empty(assets.GetAssetDebugInfo());
                Assert.All(assets.GetBundleDebugInfo().Where(b => b.abName != "shaders.ab"), b => Assert.Equal(0, b.refCount));
            });

            var wrongOffset = new VAssetSystem();
            // The files are written behind 16 bytes but read with offset 0, so the manifest bundle
            // can't be parsed and initialization throws.
            wrongOffset.Configure(null, files.Root, 0, false, null, "StreamingResources/", true);
            var error = Assert.Throws<InvalidOperationException>(() => Player.Run(wrongOffset.InitializeAsync));
            Assert.Contains("清单 AssetBundle", error.Message);
        }

        [Fact]
        public void WebGlLoadsOverHttpAndRetriesARefusedBundle()
        {
            var files = HeroBundles(offset: 0);
            // Every request for common.ab is answered with 404.
            using var server = new FileServer(files.Root, refuse: "common.ab");
            var assets = files.CreateAssetSystem(webgl: true, cdnBaseUrl: server.Url);
            Player.Run(async () =>
            {
                await assets.InitializeAsync();
                Assert.NotNull(assets.GetShader("Blank/Unlit"));
                var info = await assets.LoadAsync<TextAsset>("Assets/GameRes/common/Base.txt");
                Assert.Null(info);
                // Three requests for the refused bundle show that the load retries before it gives
                // up.
                Assert.Equal(3, server.Requests.Count(r => r.EndsWith("common.ab")));
                // ui.ab depends on common.ab, so loading the hero fails as well.
                Assert.Null(await assets.LoadAsync<TextAsset>(HeroPath));
                Assert.Empty(assets.GetAssetDebugInfo());
            }, timeoutSeconds: 60);

            // Once the server serves the bundle again, the same asset system loads the hero, so
            // the earlier failure is not kept.
            server.Refuse = null;
            Player.Run(async () =>
            {
                var info = await assets.LoadAsync<TextAsset>(HeroPath);
                Assert.Equal("Hi", ((TextAsset)info.Asset).text);
            });
        }
    }

    /// <summary>Serves a folder over http on loopback; one file name can be refused with 404.</summary>
    public sealed class FileServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string root;
        /// <summary>
        /// Holds every requested path in the order it arrived; ServeAsync adds to it under a lock
        /// on the list.
        /// </summary>
        public readonly List<string> Requests = new();
        /// <summary>
        /// A path ending in this text is answered with 404; it is volatile because the test changes
        /// it while the serving task reads it.
        /// </summary>
        public volatile string Refuse;

        public FileServer(string root, string refuse = null)
        {
            this.root = root;
            Refuse = refuse;
            // The listener binds to a port that was found free a moment earlier.
            int port = FreePort();
            Url = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(Url);
            listener.Start();
            // The serving loop runs on the thread pool and ends when Dispose closes the listener.
            _ = Task.Run(ServeAsync);
        }

        public string Url { get; }

        public static int FreePort()
        {
            // Binding to port 0 lets the system choose an unused port, and stopping the probe
            // frees that port for the caller.
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once the listener is closed, and that ends the loop.
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                // The URL path without its leading slash is the file's name relative to root, for
                // example common.ab.
                string path = context.Request.Url.AbsolutePath.TrimStart('/');
                lock (Requests) Requests.Add(path);
                string file = Path.Combine(root, path);
                // A refused suffix wins even over a file that exists, and a missing file also gets
                // 404.
                if ((Refuse != null && path.EndsWith(Refuse)) || !File.Exists(file))
                {
                    context.Response.StatusCode = 404;
                }
                else
                {
                    byte[] body = File.ReadAllBytes(file);
                    await context.Response.OutputStream.WriteAsync(body);
                }

                // Closing the response sends it and completes the request in both branches.
                context.Response.Close();
            }
        }

        public void Dispose() => listener.Close();
    }
}
