/*
 * Ties an asset load handle to a GameObject's lifetime by releasing it when the component is
 * destroyed.
 */
using UnityEngine;
using static VContainerFramework.Framework.VAssetSystem;

namespace VContainerFramework.Framework
{
    public class VReleaseOnDestroy : MonoBehaviour
    {
        private AssetLoadInfo _info;

        public void Initialize(AssetLoadInfo info)
        {
            _info = info;
        }

        private void OnDestroy()
        {
            // Null-conditional, so a component destroyed before Initialize is called releases
            // nothing.
            _info?.Release(true);
        }
    }
}
