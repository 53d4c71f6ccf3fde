/*
 * Runs the UI and scene services end to end on bundles written to disk. Files serializes a UI
 * bundle of three prefabs and a config bundle holding the stage table, and LaunchOn points a
 * LaunchObject at that directory. RegisterStages reads the table through the config service and
 * registers each row with the UI service. Each test drives async opens, closes and loads inside
 * Player.Run, which steps frames so animations, destruction and overlays advance. Some tests
 * re-register a stage through RegisterUI to switch its already-open policy or pooling while it is
 * running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using VContainerFramework.Framework;
using VContainerFramework.Unity;
using Xunit;

namespace VContainerFramework.Tests
{
    /// <summary>The game's stages and scenes, run through the services the Launcher's container builds.</summary>
    public class UITests
    {
        private const string LoginPath = "Assets/GameRes/ui/LoginPanel.prefab";
        private const string PopupPath = "Assets/GameRes/ui/ConfirmPopup.prefab";
        private const string BattlePath = "Assets/GameRes/scene/Battle.prefab";
        private const string StagePath = "Assets/Config/Stage.bytes";

        /// <summary>
        /// Writes two bundles. ui.ab holds the login prefab (a LoginPanel set to SlideFromLeft plus
        /// the CanvasGroup whose alpha the close samples), the popup prefab (a ConfirmPopup on a
        /// Canvas with sortingOrder 5) and the battle scene prefab. config.ab holds the stage
        /// table. In the table MainTopPanel has an empty panel class and BattlePanel names a class
        /// that does not exist, so opening either must fail.
        /// </summary>
        private static TestBundles Files() => new TestBundles()
            .Add("ui.ab", null,
                TestBundles.Prefab(LoginPath, TestBundles.Component(typeof(LoginPanel), new { _animationType = "SlideFromLeft" }), TestBundles.Component(typeof(CanvasGroup))),
                TestBundles.Prefab(PopupPath, TestBundles.Component(typeof(ConfirmPopup)), TestBundles.Component(typeof(Canvas), new { sortingOrder = 5 })),
                TestBundles.Prefab(BattlePath, TestBundles.Component(typeof(LobbyScene), new { Label = "battle" })))
            .Add("config.ab", null, TestBundles.Text(StagePath, TablesTests.ConfigTable(
                TablesTests.StageRow((long)VUIStageId.LoginPanel, LoginPath, "LoginPanel", 100, 0, false, true),
                TablesTests.StageRow((long)VUIStageId.RoomPanel, PopupPath, "ConfirmPopup", 200, 0, false, false),
                TablesTests.StageRow((long)VUIStageId.MainTopPanel, LoginPath, "", 100, 0, false, false),
                TablesTests.StageRow((long)VUIStageId.BattlePanel, LoginPath, "NoSuchPanel", 100, 0, false, false))))
            .Write();

        private static LaunchObject Launch() => LaunchOn(Files());

        /// <summary>
        /// Each call builds its own container whose asset loading reads from the directory the
        /// bundles were written to; every test holds it in a using so it is disposed when the test
        /// ends.
        /// </summary>
        private static LaunchObject LaunchOn(TestBundles files) => new LaunchObject(s =>
        {
            s.serverHost = "";
            s.abBasePath = files.Root;
        });

        /// <summary>Registers every StageConfig row of the config table, as a game does.</summary>
        private static IVUISystem RegisterStages(LaunchObject launch)
        {
            // The table is registered first so GetAllConfigs has rows to return; each row id is
            // cast back to VUIStageId, so RegisterUI is keyed by the same ids the tests open.
            var configs = launch.Resolve<IVConfigSystem>();
            configs.RegisterConfig<StageConfig>(StagePath);
            var ui = launch.Resolve<IVUISystem>();
            foreach (var row in configs.GetAllConfigs<StageConfig>()) ui.RegisterUI((VUIStageId)row.id, row);
            return ui;
        }

        /// <summary>
        /// Builds the LoginPanel row by hand so a test can re-register the stage with another
        /// already-open policy or with pooling; the tests below show a later RegisterUI for the
        /// same id taking effect on the next open.
        /// </summary>
        private static StageConfig Login(int alreadyOpen, bool usePool = false) => new StageConfig
        {
            id = (long)VUIStageId.LoginPanel, path = LoginPath, panelClass = "LoginPanel", layer = 100, alreadyOpen = alreadyOpen, usePool = usePool,
        };

        [Fact]
        public void StagesOpenOnTheirLayerWithPresentersAndClose()
        {
            using var launch = Launch();
            var ui = RegisterStages(launch);
            Player.Run(async () =>
            {
                // Not awaited yet, so the loading overlay can be checked while the open is still
                // in flight.
                var opening = ui.OpenAsync(VUIStageId.LoginPanel, VUIParam.Create().Set("user", "ann"));
                Assert.True(LaunchObject.Find("LoadingOverlay").activeSelf);
                // The stand-in does no hit testing; a nested canvas is hit only through its own raycaster.
                Assert.NotNull(LaunchObject.Find("LoadingOverlay").GetComponent<GraphicRaycaster>());
                // Once the open completes the overlay is hidden again.
                await opening;
                Assert.False(LaunchObject.Find("LoadingOverlay").activeSelf);
                var login = ui.GetUI<LoginPanel>();
                // Layer 100 in the table puts the panel under Layer_Panel; the parameter set on
                // open reaches the view, and the presenter is initialized with the same UI and
                // scene services the container resolves.
                Assert.Equal("Layer_Panel", login.transform.parent.gameObject.name);
                Assert.Equal("ann", login.Param.Get<string>("user"));
                var presenter = login.Presenter;
                Assert.True(presenter.Initialized);
                Assert.Same(ui, presenter.UISystem);
                Assert.Same(launch.Resolve<IVAssetSystem>(), login.Assets);
                Assert.Same(launch.Resolve<ISceneSystem>(), presenter.Scenes);

                // Closing disposes the presenter at once, but the view object goes later: Unity's
                // overloaded == reports it as null only after a frame yield.
                await ui.CloseAsync(VUIStageId.LoginPanel);
                Assert.False(ui.IsOpen<LoginPanel>());
                Assert.True(presenter.Disposed);
                await Task.Yield();
                Assert.True(login == null);

                // RoomPanel is layer 200 with ConfirmPopup. Opening it shows the shared PopupMask
                // as a sibling under the popup's parent with sortingOrder 4, one below the popup's
                // 5, so the mask sits just behind the popup and has its own raycaster for clicks.
                await ui.OpenAsync(VUIStageId.RoomPanel);
                var popup = ui.GetUI<ConfirmPopup>();
                var mask = LaunchObject.Find("PopupMask");
                Assert.True(mask.activeSelf);
                Assert.Same(popup.transform.parent, mask.transform.parent);
                Assert.Equal(4, mask.GetComponent<Canvas>().sortingOrder);
                Assert.NotNull(mask.GetComponent<GraphicRaycaster>());
                // A click on the mask's button is forwarded to the open popup and counted once.
                mask.GetComponent<Button>().onClick.Invoke();
                Assert.Equal(1, popup.MaskClicks);

                await ui.OpenAsync(VUIStageId.LoginPanel);
                // CloseTop for the popup type closes only the popup and hides the mask; the login
                // panel on the panel layer stays open.
                await ui.CloseTop(VUIType.Popup);
                Assert.False(ui.IsOpen<ConfirmPopup>());
                Assert.False(mask.activeSelf);
                Assert.True(ui.IsOpen<LoginPanel>());
                await ui.OpenAsync(VUIStageId.RoomPanel);
                // CloseAll closes views on both layers.
                await ui.CloseAll();
                Assert.False(ui.IsOpen<LoginPanel>() || ui.IsOpen<ConfirmPopup>());

                // Three failing opens: an empty panel class, an unknown panel class, and
                // LoadingPanel, which has no row at all.
                await Assert.ThrowsAsync<InvalidOperationException>(() => ui.OpenAsync(VUIStageId.MainTopPanel));
                await Assert.ThrowsAsync<InvalidOperationException>(() => ui.OpenAsync(VUIStageId.BattlePanel));
                await Assert.ThrowsAsync<InvalidOperationException>(() => ui.OpenAsync(VUIStageId.LoadingPanel));
            });
        }

        [Fact]
        public void AlreadyOpenPoliciesPoolAndBackPress()
        {
            using var launch = Launch();
            var ui = RegisterStages(launch);
            Player.Run(async () =>
            {
                // With the table's alreadyOpen value, opening a panel that is already open keeps
                // the same instance and refreshes it once.
                await ui.OpenAsync(VUIStageId.LoginPanel);
                var first = ui.GetUI<LoginPanel>();
                await ui.OpenAsync(VUIStageId.LoginPanel);
                Assert.Same(first, ui.GetUI<LoginPanel>());
                Assert.Equal(1, first.Refreshes);

                // Ignore leaves the open view untouched, so the refresh count stays at 1.
                ui.RegisterUI(VUIStageId.LoginPanel, Login((int)VUIAlreadyOpen.Ignore));
                await ui.OpenAsync(VUIStageId.LoginPanel);
                Assert.Equal(1, first.Refreshes);

                // An extra sibling makes the panel no longer last, so the check below shows
                // BringToFront moving it to the end while also refreshing it.
                new GameObject("Other").transform.SetParent(first.transform.parent, false);
                ui.RegisterUI(VUIStageId.LoginPanel, Login((int)VUIAlreadyOpen.BringToFront));
                await ui.OpenAsync(VUIStageId.LoginPanel);
                Assert.Equal(2, first.Refreshes);
                Assert.Equal(first.transform.parent.childCount - 1, first.transform.GetSiblingIndex());

                // Reopen replaces the view with a new instance; the old one reads as null after a
                // frame yield.
                ui.RegisterUI(VUIStageId.LoginPanel, Login((int)VUIAlreadyOpen.Reopen));
                await ui.OpenAsync(VUIStageId.LoginPanel);
                var second = ui.GetUI<LoginPanel>();
                Assert.NotSame(first, second);
                await Task.Yield();
                Assert.True(first == null);

                // With pooling on, closing plays the slide-out and keeps the object, inactive,
                // instead of destroying it.
                ui.RegisterUI(VUIStageId.LoginPanel, Login((int)VUIAlreadyOpen.Refresh, usePool: true));
                var closing = ui.CloseAsync<LoginPanel>();
                var alphas = new List<float>();
                // Samples the CanvasGroup alpha once per frame until the close task completes, for
                // the ordering check below.
                while (!closing.IsCompleted)
                {
                    alphas.Add(second.GetComponent<CanvasGroup>().alpha);
                    await Task.Yield();
                }

                // The slide-out fades toward 0; the pooled view then reopens in front and on screen.
                Assert.Equal(alphas.OrderByDescending(a => a), alphas);
                Assert.True(second != null && !second.gameObject.activeSelf);
                // Another new sibling pushes the pooled view off the end, so reopening has to move
                // it back to the last index.
                new GameObject("Later").transform.SetParent(second.transform.parent, false);
                await ui.OpenAsync(VUIStageId.LoginPanel);
                while (second.IsAnimating) await Task.Yield();
                Assert.Same(second, ui.GetUI<LoginPanel>());
                Assert.Equal(1, second.PoolGets);
                Assert.Equal(second.transform.parent.childCount - 1, second.transform.GetSiblingIndex());
                Assert.Equal(Vector2.zero, second.GetComponent<RectTransform>().anchoredPosition);
            });

            // Outside Player.Run the Escape key is pressed and frames run until the login panel is
            // closed, so a back press closes the open panel.
            Input.PressKey(KeyCode.Escape);
            Player.RunUntil(() => !ui.IsOpen<LoginPanel>());
        }

        [Fact]
        public void ScenesLoadGoBackResetReloadAndCloseTheirUI()
        {
            using var launch = Launch();
            var ui = RegisterStages(launch);
            var scenes = launch.Resolve<ISceneSystem>();
            var assets = launch.Resolve<IVAssetSystem>() as VAssetSystem;
            // Both scenes use LobbyScene: lobby is registered without a Path, and battle with the
            // battle prefab, whose LobbyScene has Label battle.
            scenes.RegisterScene<LobbyScene>("lobby", new VSceneConfig());
            scenes.RegisterScene<LobbyScene>("battle", new VSceneConfig { Path = BattlePath });
            var events = new List<string>();
            // Each scene event appends one line, so the whole order of loading, progress,
            // unloading and loaded can be compared at once.
            scenes.OnSceneLoading += id => events.Add("loading " + id);
            scenes.OnSceneProgress += (id, p) => events.Add($"progress {id} {p}");
            scenes.OnSceneLoaded += s => events.Add("loaded " + s.SceneId);
            scenes.OnSceneUnloading += s => events.Add("unloading " + s.SceneId);
            scenes.OnSceneUnloaded += s => events.Add("unloaded " + s.SceneId);
            Player.Run(async () =>
            {
                // Data passed to LoadAsync reaches the scene on enter; the scene itself records a
                // single 0.5 progress report, while the loader raises progress 0, 0.5 and 1
                // between loading and loaded.
                await scenes.LoadAsync("lobby", VSceneData.Create().Set("level", 3));
                Assert.Equal(3, scenes.GetCurrentScene<LobbyScene>().Entered.Get<int>("level"));
                Assert.Same(ui, scenes.GetCurrentScene<LobbyScene>().UISystem);
                Assert.Equal(new[] { 0.5f }, scenes.GetCurrentScene<LobbyScene>().Progress);
                Assert.Equal(new[] { "loading lobby", "progress lobby 0", "progress lobby 0.5", "progress lobby 1", "loaded lobby" }, events);
                var fade = UnityEngine.Object.FindObjectOfType<VSceneTransition>();
                // After a finished load the fade transition's canvas is disabled and its image
                // fully transparent.
                Assert.False(fade.GetComponent<Canvas>().enabled);
                Assert.Equal(0f, fade.GetComponent<Image>().color.a);

                await ui.OpenAsync(VUIStageId.LoginPanel);
                // LoginPanel is opened normally and RoomPanel through the global opener; the
                // switch to battle closes the first and keeps the second open.
                await launch.Resolve<IGlobalVUIOpener>().OpenGlobalAsync(VUIStageId.RoomPanel);
                events.Clear();
                await scenes.LoadAsync("battle");
                Assert.Equal("battle", scenes.GetCurrentScene<LobbyScene>().Label);
                // The old scene is unloaded after progress 0 and before 0.5, so the new load has
                // started before the current scene is torn down.
                Assert.Equal(new[] { "loading battle", "progress battle 0", "unloading lobby", "unloaded lobby", "progress battle 0.5", "progress battle 1", "loaded battle" }, events);
                Assert.False(ui.IsOpen<LoginPanel>());
                Assert.True(ui.IsOpen<ConfirmPopup>());

                // GoBackAsync returns to lobby with the data it was first entered with (level 3);
                // ReloadAsync builds a new scene instance with the new data.
                await scenes.GoBackAsync();
                Assert.Equal("lobby", scenes.CurrentSceneId);
                Assert.Equal(3, scenes.GetCurrentScene<LobbyScene>().Entered.Get<int>("level"));
                var before = scenes.CurrentScene;
                await scenes.ReloadAsync(VSceneData.Create().Set("level", 4));
                Assert.NotSame(before, scenes.CurrentScene);
                Assert.Equal(4, scenes.GetCurrentScene<LobbyScene>().Entered.Get<int>("level"));

                // ResetToAsync clears the back history, so the following GoBackAsync stays on
                // battle.
                await scenes.ResetToAsync("battle");
                await scenes.GoBackAsync();
                Assert.Equal("battle", scenes.CurrentSceneId);

                // Two preloads of the same scene add only one reference to its prefab, measured
                // against the count taken before them.
                int refs = assets.GetAssetDebugInfo().Single(a => a.path == BattlePath).refCount;
                await scenes.PreloadAsync("battle");
                await scenes.PreloadAsync("battle");
                Assert.Equal(refs + 1, assets.GetAssetDebugInfo().Single(a => a.path == BattlePath).refCount);

                // Loading an unregistered scene throws VSceneLoadException and leaves the current
                // scene in place.
                await Assert.ThrowsAsync<VSceneLoadException>(() => scenes.LoadAsync("nowhere"));
                Assert.Equal("battle", scenes.CurrentSceneId);
            });
        }

        [Fact]
        public void F12OverlayListsLoadedBundlesAndAssets()
        {
            Player.Quit();
            using var launch = Launch();
            var assets = launch.Resolve<VAssetSystem>();
            // Player.Run returns each load's handle; the handles are released later to start their
            // bundles' recycle countdowns.
            var popup = Player.Run(() => assets.LoadAsync<GameObject>(PopupPath));
            var table = Player.Run(() => assets.LoadAsync<TextAsset>(StagePath));
            Player.Frame();
            // Nothing is drawn until F12 toggles the overlay.
            Assert.DoesNotContain(PopupPath, GUI.Drawn);
            Input.PressKey(KeyCode.F12);
            Player.Frame();
            var drawn = GUI.Drawn;
            int asset = drawn.IndexOf(PopupPath);
            // An asset row lists path, reference count 1 and owning bundle; a bundle row lists its
            // name and two counts, both 1, and bundles are drawn before assets.
            Assert.Equal(new[] { PopupPath, "1", "ui.ab" }, drawn.Skip(asset).Take(3));
            int bundle = drawn.IndexOf("ui.ab");
            Assert.True(bundle < asset);
            Assert.Equal(new[] { "ui.ab", "1", "1" }, drawn.Skip(bundle).Take(3));

            // Two bundles wait to be recycled: the one listed first goes soonest.
            var order = assets.GetBundleDebugInfo().Select(b => b.abName).ToList();
            var waiting = new[] { ("ui.ab", popup), ("config.ab", table) }.OrderBy(w => order.IndexOf(w.Item1)).ToArray();
            // With FixedDeltaTime at 1 each frame advances one second: the first bundle is
            // released, three frames run, the second is released and one more frame runs, so the
            // first has waited four frames and the second one.
            Player.FixedDeltaTime = 1f;
            try
            {
                waiting[0].Item2.Release(false);
                Player.RunFrames(3);
                waiting[1].Item2.Release(false);
                Player.Frame();
            }
            finally
            {
                // Restored in finally so later tests get a zero fixed step even when an assertion
                // throws.
                Player.FixedDeltaTime = 0f;
            }

            drawn = GUI.Drawn;
            // The overlay header carries the soonest countdown, 4.0s; the fifth column of each
            // bundle row is its own countdown, 4.0s and 7.0s, three seconds apart like their
            // release times.
            Assert.Contains(drawn, d => d.Contains("下次回收: 4.0s "));
            Assert.Equal("4.0s", drawn[drawn.IndexOf(waiting[0].Item1) + 4]);
            Assert.Equal("7.0s", drawn[drawn.IndexOf(waiting[1].Item1) + 4]);
        }

        [Fact]
        public void SafeAreaAnchorsFollowTheScreen()
        {
            using var launch = Launch();
            var layer = LaunchObject.Find("Layer_Popup").GetComponent<RectTransform>();
            // The popup layer starts stretched over the whole screen, anchors 0 to 1.
            Assert.Equal((Vector2.zero, Vector2.one), (layer.anchorMin, layer.anchorMax));
            try
            {
                // Insets the safe area by 100 pixels at top and bottom; after one frame the
                // anchors become the inset over the screen height, for example 0.1 and 0.9 on a
                // 1000-pixel screen.
                Screen.safeArea = new Rect(0, 100, Screen.width, Screen.height - 200);
                Player.Frame();
                Assert.Equal(new Vector2(0, 100f / Screen.height), layer.anchorMin);
                Assert.Equal(new Vector2(1, (Screen.height - 100f) / Screen.height), layer.anchorMax);
            }
            finally
            {
                // Restores the full-screen safe area so other tests start unclipped.
                Screen.safeArea = new Rect(0, 0, Screen.width, Screen.height);
            }
        }
    }
}
