using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using ZALREREN;
using Cell = ZALREREN.ZALREREN_DungeonCellType;

namespace Tests
{
    /// <summary>The two grid dungeon generators of the Dungeon scene.</summary>
    public class DungeonTests : PlayerTest
    {
        // Both generators make a map on start and another on key G; the scene prints each one.
        [Fact]
        public void DungeonScene_MakesMapsOnStartAndOnKeyG()
        {
            // The scene prints its maps to the console. Console.Out is captured here and restored
            // in the finally block, so later tests still write to the real stdout even if Start or
            // Type throws.
            var log = new StringWriter();
            var stdout = Console.Out;
            Console.SetOut(log);
            try
            {
                Player.Program.Start("Dungeon");
                Type("key G");
            }
            finally
            {
                Console.SetOut(stdout);
            }
            // The match takes the generator tag, the width and a seed that may be negative. The
            // height is matched but not captured.
            var maps = Regex.Matches(log.ToString(), @"\[(V1|V2)\] (\d+)x\d+ seed (-?\d+)").Select(m => (m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value)).ToList();
            Assert.Equal(new[] { "V1", "V2", "V1", "V2" }, maps.Select(m => m.Item1));
            Assert.Equal(new[] { "15", "21", "15", "21" }, maps.Select(m => m.Item2));
            // The first and third maps are both V1 maps: one made on start and one on key G.
            // Different seeds mean key G draws a new seed.
            Assert.NotEqual(maps[0].Item3, maps[2].Item3);
            Assert.Contains("<", log.ToString());
            Assert.Contains(">", log.ToString());
        }

        /// <summary>
        /// This scans each column in full before the next column. Callers compare against
        /// one-element lists, so the order never matters to them.
        /// </summary>
        private static List<Vector2Int> Find(ZALREREN_GeneratedMap map, Cell type) =>
            (from x in Enumerable.Range(0, map.width) from y in Enumerable.Range(0, map.height) where map.cells[x, y] == type select new Vector2Int(x, y)).ToList();

        /// <summary>Whether a hall next to the cell (or the entrance) is reachable from the entrance without passing a door.</summary>
        private static bool Reachable(ZALREREN_GeneratedMap map, Vector2Int target)
        {
            // The search starts from the entrance and steps only onto Hall cells. Stairs, the
            // chest and the locked door are never entered, so no path passes through a door.
            var seen = new HashSet<Vector2Int> { map.entrancePos };
            var queue = new Queue<Vector2Int>(seen);
            var steps = new[] { Vector2Int.up, Vector2Int.down, Vector2Int.left, Vector2Int.right };
            while (queue.Count > 0)
            {
                var cell = queue.Dequeue();
                foreach (var next in steps.Select(s => cell + s))
                {
                    // Bounds are checked before indexing. seen.Add returns false for a cell
                    // already visited, so each cell is queued at most once.
                    if (next.x < 0 || next.y < 0 || next.x >= map.width || next.y >= map.height || map.cells[next.x, next.y] != Cell.Hall || !seen.Add(next)) continue;
                    queue.Enqueue(next);
                }
            }
            // The target is rarely a Hall cell itself, so the test asks whether one of its four
            // neighbours was reached.
            return steps.Any(s => seen.Contains(target + s));
        }

        // The same seed gives the same map; V1 never puts the exit on the entrance.
        [Fact]
        public void Generators_RepeatTheirMapForASeed_AndSeparateEntranceAndExit()
        {
            var v1 = new GameObject("v1").AddComponent<ZALREREN_RuntimeDungeonGenerator>();
            var v2 = new GameObject("v2").AddComponent<ZALREREN_RuntimeDungeonGeneratorV2>();
            // xUnit compares the two 2D arrays cell by cell.
            Assert.Equal(v1.GenerateNew(15, 15, 7).cells, v1.GenerateNew(15, 15, 7).cells);
            Assert.Equal(v2.GenerateNew(21, 21, 7).cells, v2.GenerateNew(21, 21, 7).cells);
            Assert.NotEqual(v2.GenerateNew(21, 21, 7).cells, v2.GenerateNew(21, 21, 8).cells);

            for (var seed = 0; seed < 40; seed++)
            {
                var map = v1.GenerateNew(15, 15, seed);
                Assert.NotEqual(map.entrancePos, map.exitPos);
                Assert.Equal(new[] { map.entrancePos }, Find(map, Cell.Upstairs));
                Assert.Equal(new[] { map.exitPos }, Find(map, Cell.DownStairs));
            }
        }

        // V2's validation: up and down stairs, the key chest and a locked door reachable from the entrance without
        // passing the door, and the exit too; after its attempts fail, the one-row map Up, chest, locked door, Down.
        [Fact]
        public void V2_MapsPassItsValidation_OrFallBackToTheOneRowMap()
        {
            var v2 = new GameObject("v2").AddComponent<ZALREREN_RuntimeDungeonGeneratorV2>();
            // Seeds 0 to 38 must pass V2's own validation. Seed 39 is the one that ends in the
            // fallback map.
            for (var seed = 0; seed < 39; seed++)
            {
                var map = v2.GenerateNew(21, 21, seed);
                Assert.Equal((Cell.Upstairs, Cell.DownStairs), (map.cells[map.entrancePos.x, map.entrancePos.y], map.cells[map.exitPos.x, map.exitPos.y]));
                Assert.True(Reachable(map, map.exitPos), $"seed {seed}: exit");
                Assert.True(Reachable(map, Find(map, Cell.Treasure).Single()), $"seed {seed}: key chest");
                Assert.True(Reachable(map, Find(map, Cell.LockedDoor).Single()), $"seed {seed}: locked door");
            }

            var fallback = v2.GenerateNew(21, 21, 39);
            var row = Enumerable.Range(0, 21).Select(x => fallback.cells[x, 1]).ToList();
            // Walls and halls are filtered out, which leaves the features of row 1 in order from
            // left to right.
            Assert.Equal(new[] { Cell.Upstairs, Cell.Treasure, Cell.LockedDoor, Cell.DownStairs }, row.Where(c => c != Cell.Hall && c != Cell.Wall));
            // 21 - 2 = 19. Only row 1, between its two border walls, is open; every other cell is
            // wall.
            Assert.Equal(21 - 2, fallback.cells.Cast<Cell>().Count(c => c != Cell.Wall));
        }
    }
}
