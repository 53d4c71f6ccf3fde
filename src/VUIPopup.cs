/*
 * Base for popup screens: tags UIType as Popup during Awake and offers an empty OnMaskClick for
 * subclasses to override.
 */
using UnityEngine;

namespace VContainerFramework.Framework
{
    public abstract class VUIPopup : VUIBase
    {
        protected virtual void Awake()
        {
            base.Awake();
            UIType = VUIType.Popup;
        }

        public virtual void OnMaskClick()
        {
        }
    }
}
