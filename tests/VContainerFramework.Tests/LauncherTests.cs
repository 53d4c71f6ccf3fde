/*
 * Starts the Launcher the way a scene does and checks what it brings up: an asset system with its
 * shaders, the UI and scene roots, the outer network proxy, and back-key events. LaunchObject
 * fills a VSettingConfig through a callback and attaches it, together with the Launcher, to one
 * GameObject. It then waits for the scene root and records every log line, so tests can wait for
 * Launcher messages. Disposing it removes the log handler and quits the Player, and the tests
 * expect that to tear down what the launch created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using GameServer;
using UnityEngine;
using VContainer;
using VContainerFramework.Core;
using VContainerFramework.Framework;
using Xunit;

namespace VContainerFramework.Tests
{
    /// <summary>The launch object as the engine's scene holds it: settings, then the Launcher.</summary>
    public sealed class LaunchObject : IDisposable
    {
        public readonly GameObject GameObject;
        public readonly Launcher Launcher;
        public readonly List<string> Logs = new();

        public LaunchObject(Action<VSettingConfig> edit)
        {
            Player.Start();
            Application.logMessageReceived += OnLog;
            var settings = ScriptableObject.CreateInstance<VSettingConfig>();
            edit(settings);
            GameObject = new GameObject("Launch");
            // The object stays inactive while its components are added, so the Launcher's Awake
            // runs only on activation, after the settings reference has been set.
            GameObject.SetActive(false);
            GameObject.AddComponent<VSettingConfigRef>().config = settings;
            Launcher = GameObject.AddComponent<Launcher>();
            GameObject.SetActive(true);
            // The constructor returns only once the scene root exists.
            Player.RunUntil(() => Find("[VSceneRoot]") != null);
        }

        public T Resolve<T>() => Launcher.Container.Resolve<T>();

        /// <summary>
        /// Searches the Transforms by object name and gives null when nothing matches.
        /// </summary>
        public static GameObject Find(string name) => UnityEngine.Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.gameObject.name == name)?.gameObject;

        private void OnLog(string text, string stackTrace, LogType type)
        {
            // The list is locked because log callbacks can arrive on threads other than the
            // test's.
            lock (Logs) Logs.Add(text);
        }

        public void Dispose()
        {
            Application.logMessageReceived -= OnLog;
            Player.Quit();
        }
    }

    public class LauncherTests
    {
        [Fact]
        public void StartsTheServicesFromTheShippedDataAndConnects()
        {
            using var server = new EchoServer(0, 0);
            server.Start();
            NetOuterProxy proxy;
            using (var launch = new LaunchObject(s => s.serverPort = server.WebSocketPort))
            {
                // Waits for the log line that reports a connection to the server's own WebSocket
                // port.
                Player.RunUntil(() => launch.Logs.Contains("[Launcher] connected to ws://127.0.0.1:" + server.WebSocketPort));
                Assert.NotNull(launch.Resolve<IVAssetSystem>().GetShader("VContainerFramework/Blank"));
                Assert.NotNull(LaunchObject.Find("[VUIRoot]").GetComponent<Canvas>());
                Assert.NotNull(LaunchObject.Find("[VSceneRoot]"));
                proxy = launch.Resolve<NetOuterProxy>();
                Assert.False(proxy.Get("127.0.0.1:" + server.WebSocketPort).IsDisposed);

                int backs = 0;
                launch.Resolve<IVEventSystem>().Subscribe(VGameEvent.BackPressed, () => backs++);
                // A frame without a key press raises no event, and one Escape press raises
                // BackPressed exactly once.
                Player.Frame();
                Assert.Equal(0, backs);
                Input.PressKey(KeyCode.Escape);
                Player.Frame();
                Assert.Equal(1, backs);
            }

            // Quitting the Player disposes the proxy and removes the UI root.
            Assert.True(proxy.IsDisposed);
            Assert.Null(LaunchObject.Find("[VUIRoot]"));

            // A port is opened and then closed, so nothing listens on it and a TCP connect to it
            // is refused.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            // The refusal sometimes lands inside the channel's Start, so a listener added after it misses it; a few launches catch that.
            for (int launches = 0; launches < 15; launches++)
            {
                using var launch = new LaunchObject(s => (s.serverPort, s.serverProtocol) = (port, NetworkProtocol.TCP));
                // Each launch must log the failure within five seconds.
                Player.RunUntil(() => launch.Logs.Contains("[Launcher] connect to 127.0.0.1:" + port + " failed"), 5f);
            }
        }

        [Fact]
        public void EmptyHostStillStartsTheRestAndReleasedBundlesGoAfterEightSeconds()
        {
            const string path = "Assets/GameRes/ui/Hero.txt";
            var files = new TestBundles().Add("ui.ab", null, TestBundles.Text(path, new byte[] { 1 })).Write();
            using var launch = new LaunchObject(s =>
            {
                // An empty host makes the endpoint refused, but the launch goes on without the
                // network proxy.
                s.serverHost = "";
                s.abBasePath = files.Root;
            });
            Assert.Contains("[Launcher] network endpoint refused: host is empty", launch.Logs);
            // The proxy is never registered, so resolving it throws.
            Assert.ThrowsAny<Exception>(() => launch.Resolve<NetOuterProxy>());
            Assert.NotNull(LaunchObject.Find("[VUIRoot]"));

            var assets = launch.Resolve<VAssetSystem>();
            var info = Player.Run(() => assets.LoadAsync<TextAsset>(path));
            info.Release(false);
            try
            {
                // With each frame one second long, 7 frames stay under the eight-second delay and
                // keep ui.ab; 2 more frames, 9 in all, pass the delay and ui.ab is unloaded.
                Player.FixedDeltaTime = 1f;
                Player.RunFrames(7);
                Assert.Contains(assets.GetBundleDebugInfo(), b => b.abName == "ui.ab");
                Player.RunFrames(2);
                Assert.DoesNotContain(assets.GetBundleDebugInfo(), b => b.abName == "ui.ab");
            }
            finally
            {
                // Reset in finally because Player state is shared by every test.
                Player.FixedDeltaTime = 0f;
            }
        }
    }
}
