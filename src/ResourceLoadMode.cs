/*
 * Selects between loading assets as resources or from asset bundles.
 */
using UnityEngine;

namespace VContainerFramework.Framework
{
    public enum ResourceLoadMode
    {
        eAssetResource,
        eAssetbundle
    }
}
