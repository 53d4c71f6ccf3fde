/*
 * MonoBehaviour that holds a VSettingConfig reference so that a scene object can expose the
 * settings asset.
 */
using UnityEngine;
using VContainerFramework.Core;

namespace VContainerFramework.Framework
{
    public class VSettingConfigRef : MonoBehaviour
    {
        public VSettingConfig config;
    }
}
