/*
 * Declares serializable records for scene physics data, one for individual bodies and one for
 * terrain heightmaps, plus enums that classify bodies by category and choose how scene geometry is
 * turned into physics shapes.
 */
using System;
using UnityEngine;
using VContainerFramework.Core;

namespace VContainerFramework.Framework
{
    public enum PhysicsCategory
    {
        Building = 0,
        Ground = 1,
        Trigger = 2
    }

    public enum ScenePhysicsBakeMode
    {
        Auto = 0,
        BoxBounds = 1,
        SimplifiedMeshCollider = 2,
        RawMeshCollider = 3,
        Ignore = 4
    }

    [Serializable]
    public struct PhysicsBodyEntry
    {
        public TSVector Position;
        public Quaternion Rotation;
        public int ShapeType;
        public TSVector ShapeSize;
        public PhysicsCategory Category;
        public bool IsTrigger;
        public int Layer;
        public TSVector[] MeshVertices;
        public int[] MeshTriangles;
        public CompoundBoxEntry[] CompoundBoxes;
    }

    /// <summary>
    /// HeightData holds raw bytes, while SizeX, SizeZ and HeightScale give the terrain's world
    /// extent and vertical scale.
    /// </summary>
    [Serializable]
    public struct TerrainPhysicsEntry
    {
        public int HeightmapResolution;
        public float SizeX;
        public float SizeZ;
        public float HeightScale;
        public TSVector Position;
        public byte[] HeightData;
    }
}
