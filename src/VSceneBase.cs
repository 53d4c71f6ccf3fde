using System.Threading.Tasks;
using UnityEngine;
using VContainer;
using VContainer.Unity;

namespace VContainerFramework.Framework
{
    public abstract class VSceneBase : MonoBehaviour
    {
        /// <summary>
        /// Set by the framework, not by the scene itself.
        /// </summary>
        public string SceneId { get; internal set; }
        public LifetimeScope Scope { get; internal set; }

        /// <summary>
        /// Write-only to subclasses; reports go through ReportLoadingProgress.
        /// </summary>
        internal System.Action<float> ProgressReporter { private get; set; }

        /// <summary>
        /// Scene 作用域配置（VContainer ConfigureUIScope 模式）
        /// </summary>
        public virtual void ConfigureScope(IContainerBuilder builder) { }

        /// <summary>
        /// 进入 Scene（生命周期钩子）
        /// </summary>
        public virtual Task OnEnterAsync(VSceneData data) => Task.CompletedTask;

        /// <summary>
        /// 退出 Scene（清理资源）
        /// </summary>
        public virtual Task OnExitAsync() => Task.CompletedTask;

        /// <summary>
        /// 加载中断回调（当前 Scene 加载被新 Scene 打断时调用）
        /// 用于清理异步句柄等异步资源
        /// </summary>
        public virtual void OnAbort() { }

        /// <summary>
        /// 加载进度回调（子 Scene 通过 GetComponent 覆盖此方法接收进度更新）
        /// </summary>
        public virtual void OnLoadingProgress(float progress) { }

        protected void ReportLoadingProgress(float progress)
        {
            // Progress is clamped to 0..1, e.g. 1.4 is reported as 1; nothing is sent if no
            // reporter is attached.
            ProgressReporter?.Invoke(Mathf.Clamp01(progress));
        }
    }
}
