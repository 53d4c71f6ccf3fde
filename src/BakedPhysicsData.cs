/*
 * Serializable Unity asset, created from the asset menu, that records a format version, a scene
 * name, one terrain entry and per-body entries.
 */
using System;
using UnityEngine;

namespace VContainerFramework.Framework
{
    /// <summary>
    /// 离线烘焙产物（ScriptableObject，构建时生成）
    /// 包含地形碰撞、对象碰撞盒配置、伙伴运动参数
    /// 由PhysicsBakeService读取，应用到运行时组件
    /// </summary>
    [CreateAssetMenu(menuName = "VContainerFramework/Baked Physics Data")]
    public class BakedPhysicsData : ScriptableObject
    {
        public const int CurrentVersion = 1;

        public int Version;
        public string SceneName;
        public TerrainPhysicsEntry TerrainData;
        /// <summary>
        /// Defaults to an empty array, not null.
        /// </summary>
        public PhysicsBodyEntry[] Bodies = Array.Empty<PhysicsBodyEntry>();
    }
}
