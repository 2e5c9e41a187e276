/*
 * Holds one generated dungeon map: its size, seed, entrance position and facing, exit position,
 * and a grid of cell types.
 */
using UnityEngine;

namespace ZALREREN
{
    // セルの種類（Ariadne の MapAttributeDefine と同じ並び）
    public enum ZALREREN_DungeonCellType
    {
        Hall,
        Wall,
        Door,
        LockedDoor,
        DownStairs,
        Upstairs,
        Treasure,
    }

    // 生成結果：cells は [x, y]
    public class ZALREREN_GeneratedMap
    {
        public int width;
        public int height;
        public int seed;
        public Vector2Int entrancePos;
        public Ariadne.DungeonDir entranceDir;
        public Vector2Int exitPos;
        /// <summary>
        /// Indexed cells[x, y], with x below width and y below height.
        /// </summary>
        public ZALREREN_DungeonCellType[,] cells;
    }
}
