/*
 * Describes a 21 by 15 grid of cells centred on the origin, with x running from -10 to 10 and y
 * from -7 to 7, laid out on the world XZ plane at 2 units per cell. Border cells and cells where
 * both coordinates are even are hard walls. Each of the four corner spawns keeps a 3 by 3 zone
 * clear, and every other interior cell is listed as breakable.
 */
using System.Collections.Generic;
using UnityEngine;
namespace VContainerFramework.Framework.SceneSpatial
{
    public static class QQTangArenaLayout
    {
        public const int Width = 21;
        public const int Height = 15;
        public const float CellSize = 2f;
        public const float BlockVisualGap = 0.04f;

        /// <summary>
        /// Grid y becomes world z, so cell (3, -2) maps to world (6, y, -4).
        /// </summary>
        public static Vector3 CellToWorld(Vector2Int cell, float y = 0f)
            => new Vector3(cell.x * CellSize, y, cell.y * CellSize);

        public static bool IsInside(Vector2Int cell)
            => cell.x >= -10 && cell.x <= 10 && cell.y >= -7 && cell.y <= 7;

        public static bool IsHardWall(Vector2Int cell)
        {
            // Cells off the grid count as hard walls, so callers can treat anything outside as
            // blocked.
            if (!IsInside(cell)) return true;
            if (cell.x == -10 || cell.x == 10 || cell.y == -7 || cell.y == 7)
                return true;
            // Gives a pillar lattice: (2, 4) and (0, 0) are walls, while (1, 4) is open.
            return Mathf.Abs(cell.x) % 2 == 0 && Mathf.Abs(cell.y) % 2 == 0;
        }

        /// <summary>
        /// Checks the 3 by 3 block around each spawn, so (-8, -5) is safe because spawn (-9, -6) is
        /// one step away on both axes.
        /// </summary>
        public static bool IsSpawnSafe(Vector2Int cell)
        {
            // A new array is built on each call, including once per cell during BreakableCells.
            var spawns = SpawnCells();
            for (int i = 0; i < spawns.Length; i++)
                if (Mathf.Abs(cell.x - spawns[i].x) <= 1 && Mathf.Abs(cell.y - spawns[i].y) <= 1)
                    return true;
            return false;
        }

        public static Vector2Int[] SpawnCells()
            => new[]
            {
                new Vector2Int(-9, -6),
                new Vector2Int(9, -6),
                new Vector2Int(-9, 6),
                new Vector2Int(9, 6)
            };

        public static List<Vector2Int> BreakableCells()
        {
            var cells = new List<Vector2Int>();
            // The loops stop one cell short of the edges because the border ring is all hard wall.
            for (int y = -6; y <= 6; y++)
            {
                for (int x = -9; x <= 9; x++)
                {
                    var cell = new Vector2Int(x, y);
                    if (!IsHardWall(cell) && !IsSpawnSafe(cell)) cells.Add(cell);
                }
            }
            return cells;
        }

        public static List<Vector2Int> HardWallCells()
        {
            var cells = new List<Vector2Int>();
            for (int y = -7; y <= 7; y++)
                for (int x = -10; x <= 10; x++)
                {
                    var cell = new Vector2Int(x, y);
                    if (IsHardWall(cell)) cells.Add(cell);
                }
            return cells;
        }
    }
}
