using System;
using System.Threading.Tasks;

namespace VContainerFramework.Framework
{
    /// <summary>
    /// 场景管理系统接口
    /// 支持场景栈管理，可以在新场景之间返回
    /// </summary>
    public interface ISceneSystem
    {
        /// <summary>
        /// Binds a scene ID to scene type T and its config; IDs must be registered before they are
        /// loaded.
        /// </summary>
        void RegisterScene<T>(string sceneId, VSceneConfig config) where T : VSceneBase;

        /// <summary>
        /// 加载场景（压入栈中）
        /// 卸载当前场景，加载新场景，可以返回
        /// </summary>
        /// <param name="sceneId">场景ID</param>
        /// <param name="data">场景数据</param>
        Task LoadAsync(string sceneId, VSceneData data = null);

        /// <summary>
        /// 加载场景（压入栈中）
        /// 卸载当前场景，加载新场景，可以返回
        /// </summary>
        /// <typeparam name="T">场景类型</typeparam>
        /// <param name="data">场景数据</param>
        Task LoadAsync<T>(VSceneData data = null) where T : VSceneBase;

        /// <summary>
        /// 重置到目标场景（清空历史栈）
        /// </summary>
        /// <param name="sceneId">场景ID</param>
        /// <param name="data">场景数据</param>
        Task ResetToAsync(string sceneId, VSceneData data = null);

        /// <summary>
        /// 预加载场景
        /// </summary>
        /// <param name="sceneId">场景ID</param>
        Task PreloadAsync(string sceneId);

        /// <summary>
        /// 重新加载当前场景
        /// </summary>
        /// <param name="data">场景数据</param>
        Task ReloadAsync(VSceneData data = null);

        /// <summary>
        /// 返回上一个场景（从栈中弹出当前场景）
        /// </summary>
        Task GoBackAsync();

        /// <summary>
        /// 当前是否正在加载场景
        /// </summary>
        bool IsLoading { get; }

        /// <summary>
        /// 当前场景
        /// </summary>
        VSceneBase CurrentScene { get; }

        /// <summary>
        /// 当前场景ID
        /// </summary>
        string CurrentSceneId { get; }

        /// <summary>
        /// 获取当前场景（指定类型）
        /// </summary>
        T GetCurrentScene<T>() where T : VSceneBase;

        /// <summary>场景开始加载.</summary>
        event Action<string> OnSceneLoading;

        /// <summary>场景加载进度.</summary>
        event Action<string, float> OnSceneProgress;

        /// <summary>场景已加载.</summary>
        event Action<VSceneBase> OnSceneLoaded;

        /// <summary>场景开始卸载.</summary>
        event Action<VSceneBase> OnSceneUnloading;

        /// <summary>场景已卸载.</summary>
        event Action<VSceneBase> OnSceneUnloaded;
    }
}
