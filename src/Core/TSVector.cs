using System;

namespace VContainerFramework.Core
{
    /// <summary>
    /// Serializable three-component vector value of the baked physics data.
    /// </summary>
    [Serializable]
    public struct TSVector
    {
        public float x;
        public float y;
        public float z;
    }
}
