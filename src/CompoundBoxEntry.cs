/*
 * One serializable box of a compound shape: a TSVector center and half extents, plus a rotation.
 */
using System;
using UnityEngine;
using VContainerFramework.Core;

namespace VContainerFramework.Framework
{
    [Serializable]
    public struct CompoundBoxEntry
    {
        public TSVector Center;
        public TSVector HalfSize;
        public Quaternion Rotation;
    }
}
