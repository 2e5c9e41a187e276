using System.Text;
using UnityEngine;
using ZALREREN;

namespace Player
{
    /// <summary>The dungeon generators: V1 and V2 make a map on start and on key G; the scene's listener prints
    /// each map they raise (# wall, . hall, D door, L locked door, T key chest, &lt; up stairs, &gt; down stairs).</summary>
    public static class DungeonScene
    {
        public static void Build()
        {
            var v1 = new GameObject("DungeonV1").AddComponent<ZALREREN_RuntimeDungeonGenerator>();
            v1.generateOnKeyG = true;
            v1.OnGenerated += map => Print("V1", map);
            var v2 = new GameObject("DungeonV2").AddComponent<ZALREREN_RuntimeDungeonGeneratorV2>();
            v2.generateOnKeyG = true;
            v2.OnGenerated += map => Print("V2", map);
        }

        private static void Print(string generator, ZALREREN_GeneratedMap map)
        {
            var text = new StringBuilder($"[{generator}] {map.width}x{map.height} seed {map.seed}, entrance {map.entrancePos}, exit {map.exitPos}");
            // Rows are printed from the highest y down, so the top line of the log is y = height -
            // 1.
            for (var y = map.height - 1; y >= 0; y--)
            {
                text.Append('\n');
                // The cell value indexes into this string, so the glyph order must follow the cell
                // enum's values. A value of 7 or more throws.
                for (var x = 0; x < map.width; x++) text.Append(".#DL><T"[(int)map.cells[x, y]]);
            }
            Debug.Log(text);
        }
    }
}
