/*
 * Base for panel screens, tagging UIType as Panel once the base Awake has cached components.
 */
using UnityEngine;

namespace VContainerFramework.Framework
{
    public abstract class VUIPanel : VUIBase
    {
        protected virtual void Awake()
        {
            base.Awake();
            UIType = VUIType.Panel;
        }
    }
}
