/*
 * Holds the editor-side parameters for a scene spatial bake as a ScriptableObject asset: grid
 * origin and sizes, per-structure limits, layer filters, output folders, terrain detail options
 * and physics options. OnEnable and OnValidate both go through a one-time upgrade keyed on a
 * hidden serialized version stamp. Validate is a separate check a caller runs before using the
 * values. It tests fields in a fixed order and reports only the first problem, and the physics,
 * terrain-physics and tree checks run only when their toggles are on.
 */
using UnityEngine;

namespace VContainerFramework.Framework.SceneSpatial
{
    [CreateAssetMenu(fileName = "SceneSpatialBakeSettings", menuName = "VContainerFramework/Scene Spatial/Bake Settings")]
    public sealed class SceneSpatialBakeSettings : ScriptableObject
    {
        /// <summary>
        /// Serialized version stamp compared against CurrentSettingsVersion, so an asset saved
        /// before the stamp existed can be upgraded once: such an asset has no value for it and keeps
        /// this initial 0. Hidden so the inspector cannot move it by hand.
        /// </summary>
        [SerializeField] [HideInInspector] private int _settingsVersion;

        public string MapIdOverride = string.Empty;
        public Vector2 OriginXZ = Vector2.zero;
        /// <summary>
        /// [Min] only clamps values edited in the inspector. Validate checks ChunkSize and the
        /// other limits again, including NaN and infinity, because values set from script or stored
        /// in the serialized file are not clamped.
        /// </summary>
        [Min(0.01f)] public float ChunkSize = 128f;
        [Min(1)] public int ChunksPerPage = 2;
        [Min(0.01f)] public float DynamicCellSize = 32f;
        /// <summary>
        /// ~0 sets every bit, so by default every layer passes the static mask.
        /// </summary>
        public LayerMask StaticLayerMask = ~0;
        public bool RequireStatic = true;
        [Min(1)] public int MaxClusterInstances = 1023;
        [Min(1)] public int MaxBvhLeafClusters = 8;
        [Min(1)] public int MaxPageBytes = 1048576;
        public string EditorAssetPrefix = "Assets/GameRes/";
        public string OutputRoot = "Assets/GameRes/SceneSpatial";

        [Header("Terrain Details")]
        public bool BakeTerrainDetails = true;
        [Min(1)] public int MaxTerrainDetailInstances = 250000;

        // ── Physics ──────────────────────────────────────────────────
        [Header("Physics")]
        public bool BakePhysics = true;
        public LayerMask PhysicsLayerMask = ~0;
        public bool PhysicsRequireStatic = true;
        public bool IncludeRendererBoundsFallback = true;
        public ScenePhysicsBakeMode DefaultMeshColliderMode = ScenePhysicsBakeMode.SimplifiedMeshCollider;
        public Vector3Int PhysicsMeshVoxelResolution = new Vector3Int(12, 8, 12);
        [Min(1)] public int MaxCompoundBoxes = 16;
        [Min(0.001f)] public float MinPhysicsShapeSize = 0.05f;
        [Min(1)] public int MaxPhysicsDataBytes = 16 * 1024 * 1024;
        public bool BakeTerrainPhysics = true;
        /// <summary>
        /// The Range slider limits inspector edits to 2..2049. Validate repeats the same bounds,
        /// but only while BakePhysics and BakeTerrainPhysics are both on.
        /// </summary>
        [Range(2, 2049)] public int TerrainHeightmapResolution = 257;
        public bool BakeTerrainTreePhysics = true;
        [Min(0.001f)] public float TerrainTreeCapsuleRadius = 0.8f;
        [Min(0f)] public float TerrainTreeCapsuleCylinderHeight = 8f;
        public string PhysicsOutputRoot = "Assets/GameRes/PhysicsData";

        public bool AllowLightProbeFallback;

        /// <summary>
        /// Assets whose stored _settingsVersion is below this value go through
        /// UpgradeSerializedSettings once, after which the stamp equals this value.
        /// </summary>
        private const int CurrentSettingsVersion = 1;

        private void OnEnable()
        {
            UpgradeSerializedSettings();
        }

        /// <summary>
        /// Also runs in the editor when values change in the inspector. The upgrade returns early
        /// once the asset is stamped, so calling it from both hooks applies it at most once per
        /// asset.
        /// </summary>
        private void OnValidate()
        {
            UpgradeSerializedSettings();
        }

        private void UpgradeSerializedSettings()
        {
            if (_settingsVersion >= CurrentSettingsVersion)
                return;

            // Asset version 0 predates the granular detail toggle.
            BakeTerrainDetails = true;
            MaxTerrainDetailInstances = 250000;
            _settingsVersion = CurrentSettingsVersion;
        }

        /// <summary>
        /// Returns true with error set to null when every applicable rule passes. Otherwise it
        /// returns false at the first failing rule with a message naming that field, and later
        /// fields are not inspected.
        /// </summary>
        public bool Validate(out string error)
        {
            if (!IsFinite(OriginXZ.x) || !IsFinite(OriginXZ.y))
            {
                error = "OriginXZ must be finite.";
                return false;
            }

            if (!IsPositiveFinite(ChunkSize))
            {
                error = "ChunkSize must be finite and greater than zero.";
                return false;
            }

            if (ChunksPerPage <= 0)
            {
                error = "ChunksPerPage must be greater than zero.";
                return false;
            }

            if (!IsPositiveFinite(DynamicCellSize))
            {
                error = "DynamicCellSize must be finite and greater than zero.";
                return false;
            }

            if (MaxClusterInstances <= 0)
            {
                error = "MaxClusterInstances must be greater than zero.";
                return false;
            }

            if (MaxBvhLeafClusters <= 0)
            {
                error = "MaxBvhLeafClusters must be greater than zero.";
                return false;
            }

            if (MaxPageBytes <= 0)
            {
                error = "MaxPageBytes must be greater than zero.";
                return false;
            }

            // With BakeTerrainDetails off, any MaxTerrainDetailInstances value passes, even 0.
            if (BakeTerrainDetails && MaxTerrainDetailInstances <= 0)
            {
                error = "MaxTerrainDetailInstances must be greater than zero.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(OutputRoot))
            {
                error = "OutputRoot must not be empty.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(EditorAssetPrefix))
            {
                error = "EditorAssetPrefix must not be empty.";
                return false;
            }

            // Backslashes become forward slashes and trailing slashes collapse to exactly one, so
            // "Assets\GameRes" and "Assets/GameRes//" both become "Assets/GameRes/". The
            // comparison is ordinal, so a different letter case fails.
            string normalizedPrefix = EditorAssetPrefix.Replace('\\', '/').TrimEnd('/') + "/";
            if (normalizedPrefix != "Assets/GameRes/")
            {
                error = "EditorAssetPrefix must be Assets/GameRes/" +
                        " until the shared AssetBundle root is configurable.";
                return false;
            }

            if (BakePhysics)
            {
                // The product is formed in long so the multiplication cannot overflow int before
                // the comparison. With the default 12, 8, 12 it is 1152.
                if (PhysicsMeshVoxelResolution.x <= 0 ||
                    PhysicsMeshVoxelResolution.y <= 0 ||
                    PhysicsMeshVoxelResolution.z <= 0 ||
                    PhysicsMeshVoxelResolution.x > 64 ||
                    PhysicsMeshVoxelResolution.y > 64 ||
                    PhysicsMeshVoxelResolution.z > 64 ||
                    (long)PhysicsMeshVoxelResolution.x * PhysicsMeshVoxelResolution.y *
                        PhysicsMeshVoxelResolution.z > 262144L)
                {
                    error = "PhysicsMeshVoxelResolution must be positive, no axis may exceed " +
                            "64" +
                            ", and total cells may not exceed " +
                            "262144" + ".";
                    return false;
                }

                if (MaxCompoundBoxes <= 0 ||
                    MaxCompoundBoxes > 256)
                {
                    error = "MaxCompoundBoxes must be between 1 and " +
                            "256" + ".";
                    return false;
                }

                if (!IsPositiveFinite(MinPhysicsShapeSize))
                {
                    error = "MinPhysicsShapeSize must be finite and greater than zero.";
                    return false;
                }

                if (MaxPhysicsDataBytes <= 0)
                {
                    error = "MaxPhysicsDataBytes must be greater than zero.";
                    return false;
                }

                if (BakeTerrainPhysics)
                {
                    if (TerrainHeightmapResolution < 2 ||
                        TerrainHeightmapResolution > 2049)
                    {
                        error = "TerrainHeightmapResolution must be between 2 and 2049.";
                        return false;
                    }
                }

                if (BakeTerrainTreePhysics)
                {
                    // Radius must be positive and finite. The cylinder height may be exactly zero
                    // but not negative, NaN or infinite.
                    if (!IsPositiveFinite(TerrainTreeCapsuleRadius) ||
                        TerrainTreeCapsuleCylinderHeight < 0f ||
                        !IsFinite(TerrainTreeCapsuleCylinderHeight))
                    {
                        error = "Terrain tree capsule dimensions are invalid.";
                        return false;
                    }
                }

                if (string.IsNullOrWhiteSpace(PhysicsOutputRoot))
                {
                    error = "PhysicsOutputRoot must not be empty.";
                    return false;
                }

                // Normalized the same way as the prefix, so the trailing slash makes StartsWith
                // match whole folder names. "Assets/GameRes" itself becomes "Assets/GameRes/" and
                // passes, while "Assets/GameResExtra" becomes "Assets/GameResExtra/" and fails.
                string normalizedPhysicsRoot = PhysicsOutputRoot
                    .Replace('\\', '/')
                    .TrimEnd('/') + '/';
                if (!normalizedPhysicsRoot.StartsWith(normalizedPrefix))
                {
                    error = "PhysicsOutputRoot must be inside EditorAssetPrefix.";
                    return false;
                }
            }

            error = null;
            return true;
        }

        /// <summary>
        /// NaN compares false with every value, so the &gt; 0 test alone already rejects it.
        /// IsFinite adds the rejection of positive infinity.
        /// </summary>
        private static bool IsPositiveFinite(float value)
        {
            return value > 0f && IsFinite(value);
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
