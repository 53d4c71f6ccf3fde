/*
 * Defines the UI system contract and its supporting enums. Screens are registered per stage id
 * with a StageConfig, then opened and closed asynchronously, and the opened and closed events pass
 * the affected VUIBase. Older overloads keyed by type or prefab path remain but are marked
 * obsolete in favour of the stage id APIs. The enums describe screen kind, sorting layer, the
 * response when a screen is already open, and the known stage ids.
 */
using System;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using VContainerFramework.Core;

namespace VContainerFramework.Framework
{
    public interface IVUISystem
    {
        event Action<VUIBase> OnUIOpened;
        event Action<VUIBase> OnUIClosed;

        // Current API
        void RegisterUI(VUIStageId stageId, StageConfig config);
        /// <summary>
        /// Obsolete overloads still compile, but each use raises a warning that points callers to
        /// stage id registration.
        /// </summary>
        [System.Obsolete("Use RegisterUI(VUIStageId, StageConfig) instead")]
        void RegisterUI<T>(string prefabPath) where T : VUIBase;
        [System.Obsolete("Use RegisterUI(VUIStageId, StageConfig) instead")]
        void RegisterUI<T>(StageConfig config) where T : VUIBase;
        [System.Obsolete("Use RegisterUI(VUIStageId, StageConfig) instead")]
        void RegisterUI(System.Type viewType, StageConfig config);

        // Preferred UI-first semantic APIs.
        System.Threading.Tasks.Task OpenAsync(VUIStageId stageId, VUIParam param = null);
        /// <summary>
        /// Overload that takes a CancellationToken; in the shorter overload, param defaults to
        /// null.
        /// </summary>
        System.Threading.Tasks.Task OpenAsync(VUIStageId stageId, VUIParam param, System.Threading.CancellationToken cancellationToken);
        [System.Obsolete("Use OpenAsync(VUIStageId) instead")]
        System.Threading.Tasks.Task OpenAsync<T>(VUIParam param = null) where T : VUIBase;
        [System.Obsolete("Use OpenAsync(VUIStageId) instead")]
        System.Threading.Tasks.Task OpenAsync<T>(string prefabPath, VUIParam param = null) where T : VUIBase;
        System.Threading.Tasks.Task CloseAsync<T>(bool immediate = false) where T : VUIBase;
        System.Threading.Tasks.Task CloseAsync(VUIStageId stageId, bool immediate = false);
        System.Threading.Tasks.Task CloseTop(VUIType uiType, bool immediate = false);
        System.Threading.Tasks.Task CloseAll(bool immediate = false);
        bool IsOpen<T>() where T : VUIBase;
        T GetUI<T>() where T : VUIBase;
    }

    public enum VUIType
    {
        Panel,
        Popup,
        Toast
    }

    public enum VUILayerType
    {
        Bottom = 0,
        /// <summary>
        /// Layers are spaced 100 apart, which leaves room for ordering values between them.
        /// </summary>
        Panel = 100,
        Popup = 200,
        Toast = 300,
        Top = 400
    }

    public enum VUIAlreadyOpen
    {
        Refresh, // 刷新：不重复实例化，仅刷新已有界面
        Reopen, // 重开：关闭后重新实例化
        BringToFront, // 置顶：提升到同层级最前
        Ignore, // 忽略：已打开则不做任何操作
    }

    public enum VUIStageId
    {
        /// <summary>
        /// Stage ids have explicit values starting at 12, so each id keeps its number even if
        /// members are reordered.
        /// </summary>
        MainTopPanel = 12,
        LoginPanel = 13,
        BattlePanel = 14,
        RoomPanel = 15,
        BattleRecordPanel = 16,
        Battle21Panel = 17,
        LoadingPanel = 18,
    }
}
