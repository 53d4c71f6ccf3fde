/*
 * Minimal player contract with one member, PlayerQuit, and no state.
 */
namespace VContainerFramework.Framework
{
    public interface IPlayer
    {
        /// <summary>退出登录.</summary>
        void PlayerQuit();
    }
}
