/*
 * Test doubles for a UI and scene framework: the panel, popup and scene classes override framework
 * hooks only to record calls in public fields. Tests can then check what the framework invoked and
 * injected. The presenter classes take their view through the constructor, and LoginPanelPresenter
 * links itself back to its panel in Initialize. LobbyScene writes enter and exit entries to a
 * static log that all of its instances share.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using VContainer;
using VContainerFramework.Framework;

namespace VContainerFramework.Unity
{
    public class LoginPanel : VUIPanel
    {
        public VUIParam Param;
        /// <summary>
        /// Counts Refresh calls, and nothing here resets it.
        /// </summary>
        public int Refreshes;
        public int PoolGets;
        public LoginPanelPresenter Presenter;
        [Inject] public IVAssetSystem Assets;

        protected override void OnInitialize(VUIParam param) => Param = param;
        public override void Refresh() => Refreshes++;
        public override void OnPoolGet() => PoolGets++;
    }

    public sealed class LoginPanelPresenter : IDisposable
    {
        public readonly LoginPanel View;
        public readonly IVUISystem UISystem;
        public bool Initialized;
        public bool Disposed;
        [Inject] public ISceneSystem Scenes { get; set; }

        public LoginPanelPresenter(LoginPanel view, IVUISystem uiSystem)
        {
            View = view;
            UISystem = uiSystem;
        }

        public void Initialize()
        {
            Initialized = true;
            // The back-link is set only here, so LoginPanel.Presenter stays null until Initialize
            // runs.
            View.Presenter = this;
        }

        public void Dispose() => Disposed = true;
    }

    public class ConfirmPopup : VUIPopup
    {
        public int MaskClicks;
        public override void OnMaskClick() => MaskClicks++;
    }

    public sealed class ConfirmPopupPresenter
    {
        public ConfirmPopupPresenter(ConfirmPopup view)
        {
        }
    }

    public class LobbyScene : VSceneBase
    {
        /// <summary>
        /// Static, so entries from every LobbyScene instance build up in one list until a caller
        /// clears it.
        /// </summary>
        public static readonly List<string> Log = new List<string>();
        public string Label;
        public VSceneData Entered;
        public IVUISystem UISystem;
        public readonly List<float> Progress = new List<float>();

        [Inject]
        private void Construct(IVUISystem uiSystem) => UISystem = uiSystem;

        public override void OnLoadingProgress(float progress) => Progress.Add(progress);

        public override Task OnEnterAsync(VSceneData data)
        {
            Entered = data;
            Log.Add("enter " + SceneId);
            // Reports 0.5 while entering; Progress holds whatever values reach OnLoadingProgress.
            ReportLoadingProgress(0.5f);
            return Task.CompletedTask;
        }

        public override Task OnExitAsync()
        {
            Log.Add("exit " + SceneId);
            return Task.CompletedTask;
        }
    }
}
