/*
 * Maps world XZ positions to integer chunk coordinates, and chunks to pages, local slots and world
 * origins, on one grid anchored at originXZ. World-to-chunk floors (position − origin) /
 * chunkSize. Chunk-to-page uses FloorDivide and chunk-to-local uses PositiveModulo, so page * n +
 * local == chunk holds even for negative coordinates. The inverse path multiplies back: page →
 * first chunk → world origin. Each public entry point validates its size or divisor before
 * computing.
 */
using System;
using UnityEngine;

namespace VContainerFramework.Framework.SceneSpatial
{
    /// <summary>
    /// Shared integer-domain grid arithmetic.
    /// Negative values use mathematical floor division so every world position maps to one stable
    /// chunk/page coordinate.
    /// </summary>
    public static class SceneSpatialGridMath
    {
        /// <summary>
        /// World Y is ignored, and worldPosition.z is measured against originXZ.y. Example: x =
        /// -0.5, origin 0, chunkSize 10 gives floor(-0.05) = -1, not 0.
        /// </summary>
        public static Vector2Int WorldToChunk(Vector3 worldPosition, Vector2 originXZ, float chunkSize)
        {
            ValidateCellSize(chunkSize, nameof(chunkSize));

            return new Vector2Int(
                Mathf.FloorToInt((worldPosition.x - originXZ.x) / chunkSize),
                Mathf.FloorToInt((worldPosition.z - originXZ.y) / chunkSize));
        }

        /// <summary>
        /// Same mapping for a position already projected to XZ, where worldXZ.y carries world Z.
        /// </summary>
        public static Vector2Int WorldToChunk(Vector2 worldXZ, Vector2 originXZ, float chunkSize)
        {
            ValidateCellSize(chunkSize, nameof(chunkSize));

            return new Vector2Int(
                Mathf.FloorToInt((worldXZ.x - originXZ.x) / chunkSize),
                Mathf.FloorToInt((worldXZ.y - originXZ.y) / chunkSize));
        }

        public static Vector2Int ChunkToPage(Vector2Int chunkCoord, int chunksPerPage)
        {
            ValidateDivisor(chunksPerPage, nameof(chunksPerPage));
            return new Vector2Int(
                FloorDivide(chunkCoord.x, chunksPerPage),
                FloorDivide(chunkCoord.y, chunksPerPage));
        }

        /// <summary>
        /// Example with chunksPerPage 4: chunk -1 lies in page -1 at local slot 3, and chunk 4 lies
        /// in page 1 at slot 0. Every component is in [0, chunksPerPage).
        /// </summary>
        public static Vector2Int ChunkToLocalInPage(Vector2Int chunkCoord, int chunksPerPage)
        {
            ValidateDivisor(chunksPerPage, nameof(chunksPerPage));
            return new Vector2Int(
                PositiveModulo(chunkCoord.x, chunksPerPage),
                PositiveModulo(chunkCoord.y, chunksPerPage));
        }

        /// <summary>
        /// Returns the unique absolute chunk that contains the page local origin.
        /// Chunk and page coordinates are part of one globally consistent infinite grid.
        /// </summary>
        public static Vector2Int PageToFirstChunk(Vector2Int pageCoord, int chunksPerPage)
        {
            ValidateDivisor(chunksPerPage, nameof(chunksPerPage));
            // checked makes a product beyond the int range throw OverflowException instead of
            // wrapping to a distant chunk.
            checked
            {
                return new Vector2Int(
                    pageCoord.x * chunksPerPage,
                    pageCoord.y * chunksPerPage);
            }
        }

        public static Vector2Int WorldToPage(
            Vector3 worldPosition,
            Vector2 originXZ,
            float chunkSize,
            int chunksPerPage)
        {
            return ChunkToPage(WorldToChunk(worldPosition, originXZ, chunkSize), chunksPerPage);
        }

        /// <summary>
        /// Returns the chunk's minimum XZ corner, which is the inverse of the floor in
        /// WorldToChunk.
        /// </summary>
        public static Vector2 ChunkToWorldOrigin(Vector2Int chunkCoord, Vector2 originXZ, float chunkSize)
        {
            ValidateCellSize(chunkSize, nameof(chunkSize));
            return new Vector2(
                originXZ.x + chunkCoord.x * chunkSize,
                originXZ.y + chunkCoord.y * chunkSize);
        }

        public static Vector2 PageToWorldOrigin(
            Vector2Int pageCoord,
            Vector2 originXZ,
            float chunkSize,
            int chunksPerPage)
        {
            return ChunkToWorldOrigin(PageToFirstChunk(pageCoord, chunksPerPage), originXZ, chunkSize);
        }

        public static int FloorDivide(int value, int positiveDivisor)
        {
            ValidateDivisor(positiveDivisor, nameof(positiveDivisor));

            // C# integer division truncates toward zero, so a negative value with a nonzero
            // remainder is one above the floor. Example: -1 / 4 gives quotient 0 and remainder -1,
            // so the result is -1. -4 / 4 stays -1 because its remainder is 0.
            var quotient = value / positiveDivisor;
            var remainder = value % positiveDivisor;
            return remainder >= 0 ? quotient : quotient - 1;
        }

        public static int PositiveModulo(int value, int positiveDivisor)
        {
            ValidateDivisor(positiveDivisor, nameof(positiveDivisor));
            var remainder = value % positiveDivisor;
            // Shifts C#'s sign-following remainder into [0, divisor): -1 % 4 = -1 becomes 3.
            return remainder >= 0 ? remainder : remainder + positiveDivisor;
        }

        private static void ValidateCellSize(float value, string parameterName)
        {
            // NaN fails every comparison, so it needs its own test; positive infinity would pass
            // the value <= 0f test.
            if (value <= 0f || float.IsNaN(value) || float.IsInfinity(value))
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    "Cell size must be finite and greater than zero.");
        }

        private static void ValidateDivisor(int value, string parameterName)
        {
            if (value <= 0)
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    "Divisor must be greater than zero.");
        }
    }
}
