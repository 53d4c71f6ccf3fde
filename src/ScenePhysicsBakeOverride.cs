/*
 * Component holding one object's bake settings: a bake mode, and a category with a flag for
 * overriding it; only one is allowed per object.
 */
using System.Diagnostics.CodeAnalysis;
using UnityEngine;

namespace VContainerFramework.Framework
{
    /// <summary>
    /// 物理烘焙配置组件（加挂到Unity场景对象上）
    /// </summary>
    [DisallowMultipleComponent]
    [SuppressMessage("ReSharper", "CheckNamespace")]
    public class ScenePhysicsBakeOverride : MonoBehaviour
    {
        public ScenePhysicsBakeMode Mode;
        public bool OverrideCategory;
        public PhysicsCategory Category;
    }
}
