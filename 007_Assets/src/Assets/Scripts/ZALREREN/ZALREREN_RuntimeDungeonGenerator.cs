/*
 * Builds a random grid dungeon of cell types and passes it to listeners through OnGenerated,
 * either on Start or when G is pressed. GenerateNew runs a fixed pipeline on one seeded
 * System.Random. It fills the grid with walls, places odd-aligned rooms, carves a depth-first maze
 * through the other odd cells, and joins each room to the maze with doors, one room being chosen
 * for a locked door. It then places a chest that must be reachable without crossing that door, and
 * finally marks the entrance at (1,1) and the exit at the farthest dead end. Later steps read cell
 * types written by earlier ones, so the order matters. Both corridor searches write parent links
 * into the shared came grid, which ReconstructPath reads, so each search must be followed by its
 * reconstruction before the next search starts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZALREREN
{
    /// <summary>
    /// Grid coordinates are [x, y], and up means +y as with Vector2Int.up. Cells at odd x and odd y
    /// are the maze's nodes, and the cells between them are the passages that may be opened.
    /// </summary>
    public class ZALREREN_RuntimeDungeonGenerator : MonoBehaviour
    {
        // ★「新しいダンジョン」が届くイベント
        public event Action<ZALREREN_GeneratedMap> OnGenerated;

        /// <summary>
        /// When false, no rooms are placed and the door and chest steps are skipped, leaving a
        /// plain maze with stairs.
        /// </summary>
        [Header("Room Settings")]
        public bool enableRooms = true;
        /// <summary>
        /// This counts placement attempts, not rooms: attempts that overlap, cover (1,1) or do not
        /// fit are dropped, so fewer rooms can result.
        /// </summary>
        [Range(0, 200)] public int roomTryCount = 60;
        /// <summary>
        /// Chance that an unlocked room gets a second door on another side; at 0.30 roughly three
        /// rooms in ten get two.
        /// </summary>
        [Range(0f, 1f)] public float twoDoorRoomRate = 0.30f;

        /// <summary>
        /// PlaceRooms forces room sizes odd and clamps them to the map. With min 3 and max 7 it
        /// draws 3..7 and rounds even draws down, so 7 is half as likely as 3 or 5. If min and max
        /// end up equal on either axis, no rooms are placed.
        /// </summary>
        [Range(3, 11)] public int roomMinW = 3;
        [Range(3, 11)] public int roomMinH = 3;
        [Range(3, 11)]  public int roomMaxW = 7;
        [Range(3, 11)]  public int roomMaxH = 7;

        [Header("Maze Settings")]
        [Range(5, 20)] public int width  = 15;
        /// <summary>
        /// GenerateNew clamps width and height to 5..20 and lowers even values by one, so 20
        /// becomes 19 and the outer border stays wall.
        /// </summary>
        [Range(5, 20)] public int height = 15;
        /// <summary>
        /// When true, each run draws a fresh seed from UnityEngine.Random. The seed actually used
        /// is returned in the map, so the layout can be rebuilt by passing it back to GenerateNew.
        /// </summary>
        public bool randomSeed = true;
        public int  seed = 12345;
        public bool generateOnKeyG = false; // Gで手動生成したい時だけ使う
        [Header("Debug")]
        public bool generateOnStart = true; 

        /// <summary>
        /// Holds the predecessor links of the latest corridor search, indexed [x, y]. Both search
        /// variants replace it and ReconstructPath walks it, so it is only meaningful between one
        /// search and its reconstruction.
        /// </summary>
        private Node?[,] came;

        private void Start()
        {
            // The event fires once here, so listeners that subscribe after this Start miss the
            // first map.
            if (generateOnStart)
                GenerateAndNotify();
        }
        private void Update()
        {
            // Key polling only happens when generateOnKeyG is set. Each press builds a new map
            // from the inspector settings and raises OnGenerated again.
            if (generateOnKeyG && Input.GetKeyDown(KeyCode.G))
                GenerateAndNotify();
        }

        /// <summary>
        /// Calling this directly does not raise OnGenerated. Every random choice after the seed
        /// comes from rng, so a given seed with the same room settings rebuilds the same map.
        /// </summary>
        public ZALREREN_GeneratedMap GenerateNew(int w, int h, int? specifiedSeed = null)
        {
            int W = Mathf.Clamp(w, 5, 20);
            int H = Mathf.Clamp(h, 5, 20);

            // Even sizes drop by one so the last row and column stay border wall; for example w=16
            // gives W=15, whose maze cells lie at x=1,3,...,13.
            if (W % 2 == 0) W -= 1;
            if (H % 2 == 0) H -= 1;

            // An explicit seed wins over both inspector settings.
            int seedUsed = specifiedSeed ?? (randomSeed ? UnityEngine.Random.Range(int.MinValue, int.MaxValue) : seed);
            var rng = new System.Random(seedUsed);

            var cells = new ZALREREN_DungeonCellType[W, H];
            for (int x = 0; x < W; x++)
                for (int y = 0; y < H; y++)
                    cells[x, y] = ZALREREN_DungeonCellType.Wall;

            // (1,1) is the first odd cell. PlaceRooms refuses any room covering it, so the maze
            // can start there and the entrance can sit there.
            Vector2Int startMaze = new Vector2Int(1, 1);

            List<RectInt> rooms = enableRooms ? PlaceRooms(cells, W, H, rng) : new List<RectInt>();
            // This is null only when no room was placed. Otherwise the chosen room later gets the
            // locked door and is left out of chest placement.
            RectInt? lockedRoom = rooms.Count > 0 ? rooms[rng.Next(rooms.Count)] : (RectInt?)null;

            // Room cells count as visited, so the DFS never enters a room or opens a passage into
            // one; rooms join the maze only through the doors ConnectRooms adds.
            var visited = new bool[W, H];
            for (int x = 0; x < W; x++)
                for (int y = 0; y < H; y++)
                    visited[x, y] = (cells[x, y] == ZALREREN_DungeonCellType.Hall);

            CarveMazeDFS(cells, visited, W, H, startMaze, rng);

            Vector2Int? lockedDoorPos = null;
            // ConnectRooms returns where the locked door went, or null if no side of that room
            // could be connected.
            if (enableRooms && rooms.Count > 0)
            {
                if (lockedRoom.HasValue)
                    lockedDoorPos = ConnectRooms(cells, W, H, rooms, lockedRoom.Value, rng);
                else
                    ConnectRooms(cells, W, H, rooms, null, rng);
            }

            // Runs while the entrance is still plain Hall, because its reachability search does
            // not step onto stair cells.
            if (enableRooms) EnsureKeyAndDoorOrder(cells, W, H, rooms, lockedRoom, ref lockedDoorPos, startMaze, rng);

            Vector2Int entrancePos = startMaze;
            // Extra openings at the entrance are trimmed before the exit search, so distances are
            // measured on the final layout.
            EnsureEntranceDeadEnd(cells, W, H, entrancePos);

            bool found;
            // The exit is the reachable dead end farthest from the entrance, walking on Hall cells
            // only. found is false when no reached Hall other than the entrance has exactly one
            // Hall neighbour.
            Vector2Int exitPos = FindFarthestDeadEnd(cells, W, H, entrancePos, out found);
            // Fallback: take the farthest reachable Hall and open its first Wall neighbour,
            // checked up, down, left, right, as the exit cell. If none of its neighbours is Wall,
            // the farthest cell itself becomes the exit.
            if (!found)
            {
                Vector2Int fallback = FindFarthest(cells, W, H, entrancePos);
                Vector2Int? alcove = MakeAlcoveNear(cells, W, H, fallback);
                exitPos = alcove.HasValue ? alcove.Value : fallback;
            }

            // Stairs are written after every search, because the searches and HallDegree count
            // only Hall, or exclude stairs; writing stairs earlier would change which cells count
            // as reachable or as dead ends.
            cells[entrancePos.x, entrancePos.y] = ZALREREN_DungeonCellType.Upstairs;
            cells[exitPos.x, exitPos.y]       = ZALREREN_DungeonCellType.DownStairs;

            // entranceDir is always North here.
            return new ZALREREN_GeneratedMap
            {
                width  = W,
                height = H,
                seed   = seedUsed,
                entrancePos = entrancePos,
                entranceDir = Ariadne.DungeonDir.North,
                exitPos     = exitPos,
                cells       = cells
            };
        }
        /// <summary>
        /// When randomSeed is set, passing null lets GenerateNew draw the seed itself, so both
        /// paths resolve the seed the same way.
        /// </summary>
        private void GenerateAndNotify()
        {
            int w = width;
            int h = height;

            // randomSeed でなければ固定の seed を渡す
            ZALREREN_GeneratedMap map = GenerateNew(w, h, randomSeed ? (int?)null : seed);

            // With no subscribers the map is still built and then discarded.
            OnGenerated?.Invoke(map);
        }

        // =========================
        // 迷路生成（再帰バックトラッカー）
        // =========================
        void CarveMazeDFS(ZALREREN_DungeonCellType[,] cells, bool[,] visited, int W, int H, Vector2Int start, System.Random rng)
        {
            // Iterative recursive backtracker. The stack holds the current path of odd cells; the
            // top cell extends to one unvisited neighbour two steps away, and a cell with no such
            // neighbour is popped.
            var st = new Stack<Vector2Int>();

            // Carving a cell and marking it visited always happen together, so visited stays in
            // step with cells.
            Action<Vector2Int> MarkCorridor = (pos) =>
            {
                cells[pos.x, pos.y] = ZALREREN_DungeonCellType.Hall;
                visited[pos.x, pos.y] = true;
            };

            // start is already visited only if it lies in a room, which PlaceRooms rules out for
            // (1,1).
            if (!visited[start.x, start.y])
                MarkCorridor(start);

            st.Push(start);

            // Steps of two keep the walk on odd cells; the cell halfway between is the wall that
            // gets opened.
            Vector2Int[] dirs = new Vector2Int[]
            {
                new Vector2Int( 2,  0),
                new Vector2Int(-2,  0),
                new Vector2Int( 0,  2),
                new Vector2Int( 0, -2),
            };

            while (st.Count > 0)
            {
                Vector2Int cur = st.Peek();

                // The four directions are shuffled afresh on every visit, so the first unvisited
                // neighbour tried is random in rng order.
                var cand = new List<Vector2Int>(dirs);
                for (int i = 0; i < cand.Count; i++)
                {
                    int j = rng.Next(i, cand.Count);
                    var tmp = cand[i]; cand[i] = cand[j]; cand[j] = tmp;
                }

                bool advanced = false;

                foreach (var d in cand)
                {
                    int nx = cur.x + d.x;
                    int ny = cur.y + d.y;

                    // Targets must stay inside the border ring; with W=15 the largest allowed x is
                    // 13.
                    if (nx <= 0 || ny <= 0 || nx >= W - 1 || ny >= H - 1) continue;
                    if (visited[nx, ny]) continue;

                    MarkCorridor(new Vector2Int(nx, ny));

                    // Halving the two-step offset gives the passage cell; for example cur (3,5)
                    // with d (2,0) opens (4,5) and moves to (5,5).
                    int mx = cur.x + d.x / 2;
                    int my = cur.y + d.y / 2;
                    cells[mx, my] = ZALREREN_DungeonCellType.Hall;

                    st.Push(new Vector2Int(nx, ny));
                    advanced = true;
                    break;
                }

                // A cell is popped only when all four directions fail, which backtracks one step.
                // When the stack empties, every odd cell linked to start through non-room cells
                // has been carved.
                if (!advanced) st.Pop();
            }
        }

        // =========================
        // 行き止まり探索（入口・出口用）
        // =========================
        Vector2Int FindFarthest(ZALREREN_DungeonCellType[,] cells, int W, int H, Vector2Int from)
        {
            // Breadth-first search over Hall cells only; dist holds step counts, and int.MaxValue
            // means unreached.
            var q = new Queue<Vector2Int>();
            int[,] dist = new int[W, H];
            for (int x = 0; x < W; x++)
                for (int y = 0; y < H; y++)
                    dist[x, y] = int.MaxValue;

            q.Enqueue(from);
            dist[from.x, from.y] = 0;

            // Returns from itself when it has no Hall neighbour. The comparison is strict, so ties
            // at the greatest distance keep the first cell reached.
            Vector2Int best = from;
            int bestDist = 0;

            Vector2Int[] dirs = { new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1) };

            while (q.Count > 0)
            {
                Vector2Int cur = q.Dequeue();

                foreach (var d in dirs)
                {
                    int nx = cur.x + d.x;
                    int ny = cur.y + d.y;
                    if (nx < 0 || ny < 0 || nx >= W || ny >= H) continue;

                    if (cells[nx, ny] != ZALREREN_DungeonCellType.Hall) continue;
                    if (dist[nx, ny] != int.MaxValue) continue;

                    dist[nx, ny] = dist[cur.x, cur.y] + 1;

                    if (dist[nx, ny] > bestDist)
                    {
                        bestDist = dist[nx, ny];
                        best = new Vector2Int(nx, ny);
                    }

                    q.Enqueue(new Vector2Int(nx, ny));
                }
            }
            return best;
        }

        Vector2Int FindFarthestDeadEnd(ZALREREN_DungeonCellType[,] cells, int W, int H, Vector2Int from, out bool found)
        {
            found = false;

            // The same Hall-only search as FindFarthest, run to completion first so the scan below
            // compares finished distances.
            var q = new Queue<Vector2Int>();
            int[,] dist = new int[W, H];
            for (int x = 0; x < W; x++)
                for (int y = 0; y < H; y++)
                    dist[x, y] = int.MaxValue;

            q.Enqueue(from);
            dist[from.x, from.y] = 0;

            Vector2Int best = from;
            int bestDist = 0; // 入口自身（距離0）は出口にしない

            Vector2Int[] dirs = { new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1) };

            while (q.Count > 0)
            {
                Vector2Int cur = q.Dequeue();

                foreach (var d in dirs)
                {
                    int nx = cur.x + d.x;
                    int ny = cur.y + d.y;
                    if (nx < 0 || ny < 0 || nx >= W || ny >= H) continue;

                    if (cells[nx, ny] != ZALREREN_DungeonCellType.Hall) continue;
                    if (dist[nx, ny] != int.MaxValue) continue;

                    dist[nx, ny] = dist[cur.x, cur.y] + 1;
                    q.Enqueue(new Vector2Int(nx, ny));
                }
            }

            // A dead end is a reached Hall with exactly one Hall neighbour; doors, treasure and
            // stairs do not count as neighbours. The scan is x-major and the comparison strict, so
            // equal distances resolve to the lowest x, then the lowest y.
            for (int x = 0; x < W; x++)
            {
                for (int y = 0; y < H; y++)
                {
                    if (cells[x, y] != ZALREREN_DungeonCellType.Hall) continue;
                    if (dist[x, y] == int.MaxValue) continue;

                    int deg = HallDegree(cells, W, H, x, y);
                    if (deg != 1) continue;

                    if (dist[x, y] > bestDist)
                    {
                        bestDist = dist[x, y];
                        best = new Vector2Int(x, y);
                        found = true;
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Counts orthogonal neighbours that are exactly Hall; neighbours off the grid count as
        /// none.
        /// </summary>
        int HallDegree(ZALREREN_DungeonCellType[,] cells, int W, int H, int x, int y)
        {
            int deg = 0;
            var dirs = new Vector2Int[]
            {
                new Vector2Int( 1,  0),
                new Vector2Int(-1,  0),
                new Vector2Int( 0,  1),
                new Vector2Int( 0, -1),
            };

            foreach (var d in dirs)
            {
                int nx = x + d.x;
                int ny = y + d.y;
                if (nx < 0 || ny < 0 || nx >= W || ny >= H) continue;
                if (cells[nx, ny] == ZALREREN_DungeonCellType.Hall) deg++;
            }
            return deg;
        }

        /// <summary>
        /// Tries to leave the entrance with one Hall neighbour. The first open neighbour in up,
        /// down, left, right order is kept. Each other one is walled, and reopened if the cell
        /// beyond it can then no longer be reached from the entrance. If that cell lies off the
        /// grid, the wall stays.
        /// </summary>
        void EnsureEntranceDeadEnd(ZALREREN_DungeonCellType[,] cells, int W, int H, Vector2Int entrance)
        {
            var dirs = new Vector2Int[]
            {
                Vector2Int.up, Vector2Int.down, Vector2Int.left, Vector2Int.right
            };

            var halls = new List<Vector2Int>();
            foreach (var d in dirs)
            {
                var np = entrance + d;
                if (!InBounds(np, W, H)) continue;
                if (cells[np.x, np.y] == ZALREREN_DungeonCellType.Hall) halls.Add(np);
            }

            if (halls.Count <= 1) return;

            for (int i = 1; i < halls.Count; i++)
            {
                var p = halls[i];
                cells[p.x, p.y] = ZALREREN_DungeonCellType.Wall;
                // beyond is two steps from the entrance in the same direction; for example p (2,1)
                // gives (3,1).
                var beyond = p + (p - entrance);
                if (InBounds(beyond, W, H) && !IsReachableIgnoringLocked(cells, W, H, entrance, beyond))
                    cells[p.x, p.y] = ZALREREN_DungeonCellType.Hall;
            }
        }

        /// <summary>
        /// Opens the first Wall neighbour of basePos, in up, down, left, right order, as Hall and
        /// returns it. Returns null when every neighbour is off the grid or not Wall.
        /// </summary>
        Vector2Int? MakeAlcoveNear(ZALREREN_DungeonCellType[,] cells, int W, int H, Vector2Int basePos)
        {
            var dirs = new Vector2Int[]
            {
                Vector2Int.up, Vector2Int.down, Vector2Int.left, Vector2Int.right
            };

            foreach (var d in dirs)
            {
                var p = basePos + d;
                if (!InBounds(p, W, H)) continue;

                if (cells[p.x, p.y] == ZALREREN_DungeonCellType.Wall)
                {
                    cells[p.x, p.y] = ZALREREN_DungeonCellType.Hall;
                    return p;
                }
            }
            return null;
        }

        // =========================
        // 部屋生成（奇数奇数 & 奇数サイズ固定）
        // =========================
        List<RectInt> PlaceRooms(ZALREREN_DungeonCellType[,] cells, int W, int H, System.Random rng)
        {
            // Attempts are capped at 200 even if the field is set higher from code.
            int tryCount = Mathf.Clamp(roomTryCount, 0, 200);
            var rooms = new List<RectInt>();
            // A margin of 0 still leaves a wall column between rooms. Rooms start on odd
            // coordinates with odd sizes, so their exclusive edge is even, and a neighbour
            // starting on the next odd coordinate is one cell away.
            const int margin = 0;

            // Sizes are made odd and kept within W-2 or H-2, and max is never below min.
            int minW = Mathf.Clamp(MakeOdd(roomMinW), 3, W - 2);
            int minH = Mathf.Clamp(MakeOdd(roomMinH), 3, H - 2);
            int maxW = Mathf.Clamp(MakeOdd(roomMaxW), minW, W - 2);
            int maxH = Mathf.Clamp(MakeOdd(roomMaxH), minH, H - 2);

            for (int t = 0; t < tryCount; t++)
            {
                // Ends at once when a size range holds a single value, so equal min and max on
                // either axis produce no rooms.
                if ((maxW - minW) <= 0 || (maxH - minH) <= 0) break;

                int rw = rng.Next(minW, maxW + 1); rw = MakeOdd(rw);
                int rh = rng.Next(minH, maxH + 1); rh = MakeOdd(rh);

                // The limits keep rooms off the border: after x is made odd, the exclusive right
                // edge x+rw is even and at most W-2.
                int xMinLimit = 1, xMaxLimit = W - rw - 2;
                int yMinLimit = 1, yMaxLimit = H - rh - 2;
                // A room too large for the map ends all remaining attempts, not just this one.
                if (xMaxLimit < xMinLimit || yMaxLimit < yMinLimit) break;

                // Rounding down to odd puts the room's first cell on the maze grid; with W=15 and
                // rw=5, x is drawn from 1..8, and a draw of 6 becomes 5.
                int x = rng.Next(xMinLimit, xMaxLimit + 1); x = MakeOdd(x);
                int y = rng.Next(yMinLimit, yMaxLimit + 1); y = MakeOdd(y);

                var rect = new RectInt(x, y, rw, rh);
                if (rect.Contains(new Vector2Int(1, 1))) continue;
                if (IntersectsAnyWithMargin(rect, rooms, margin)) continue;
                // Rooms are carved at once, so later attempts see them both in the list and in the
                // grid.
                if (!AreaIsAll(cells, rect, ZALREREN_DungeonCellType.Wall)) continue;

                for (int i = rect.xMin; i < rect.xMax; i++)
                    for (int j = rect.yMin; j < rect.yMax; j++)
                        cells[i, j] = ZALREREN_DungeonCellType.Hall;

                rooms.Add(rect);
            }
            return rooms;
        }

        /// <summary>
        /// True for an empty rect; the rect must lie inside the grid.
        /// </summary>
        static bool AreaIsAll(ZALREREN_DungeonCellType[,] cells, RectInt rect, ZALREREN_DungeonCellType type)
        {
            for (int x = rect.xMin; x < rect.xMax; x++)
                for (int y = rect.yMin; y < rect.yMax; y++)
                    if (cells[x, y] != type) return false;
            return true;
        }

        /// <summary>
        /// Grows both rectangles by margin on every side and uses RectInt.Overlaps, under which
        /// rectangles that only share an edge do not overlap.
        /// </summary>
        static bool IntersectsAnyWithMargin(RectInt r, List<RectInt> list, int margin)
        {
            var inflated = new RectInt(r.xMin - margin, r.yMin - margin, r.width + margin * 2, r.height + margin * 2);
            foreach (var o in list)
            {
                var op = new RectInt(o.xMin - margin, o.yMin - margin, o.width + margin * 2, o.height + margin * 2);
                if (inflated.Overlaps(op)) return true;
            }
            return false;
        }

        /// <summary>
        /// Positive odd values pass through, even values above 1 drop by one, and every other value
        /// becomes 1; for example 6 gives 5, 2 gives 1, 0 gives 1 and -3 gives 1.
        /// </summary>
        static int MakeOdd(int v)
        {
            if (v % 2 != 1) return (v > 1) ? v - 1 : 1;
            return v;
        }

        /// <summary>
        /// True when p is Wall and shares a side with a cell inside any room. The four ring corners
        /// touch a room only diagonally and return false. FindNearestCorridor uses this to keep new
        /// passages off room walls.
        /// </summary>
        static bool IsRoomBoundaryWall(Vector2Int p, ZALREREN_DungeonCellType[,] cells, List<RectInt> rooms)
        {
            if (cells[p.x, p.y] != ZALREREN_DungeonCellType.Wall) return false;

            foreach (var r in rooms)
            {
                if (p.x >= r.xMin - 1 && p.x <= r.xMax && p.y >= r.yMin - 1 && p.y <= r.yMax)
                {
                    bool touchesInnerSide =
                        (p.x + 1 >= r.xMin && p.x + 1 < r.xMax && p.y >= r.yMin && p.y < r.yMax) ||
                        (p.x - 1 >= r.xMin && p.x - 1 < r.xMax && p.y >= r.yMin && p.y < r.yMax) ||
                        (p.y + 1 >= r.yMin && p.y + 1 < r.yMax && p.x >= r.xMin && p.x < r.xMax) ||
                        (p.y - 1 >= r.yMin && p.y - 1 < r.yMax && p.x >= r.xMin && p.x < r.xMax);

                    if (touchesInnerSide) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 鍵（チェスト）が必ず “扉” より先に取れる位置になるように保証する
        /// </summary>
        void EnsureKeyAndDoorOrder(
            ZALREREN_DungeonCellType[,] cells,
            int W, int H,
            List<RectInt> rooms,
            RectInt? lockedRoom,
            ref Vector2Int? lockedDoorPos,
            Vector2Int entrance, System.Random rng)
        {
            // Sealing first means the checks below see the locked room with only its door as an
            // opening.
            if (lockedRoom.HasValue && lockedDoorPos.HasValue)
                SealLockedRoomExceptDoor(cells, W, H, lockedRoom.Value, lockedDoorPos.Value);

            // Up to eight placements are tried, each starting by turning any earlier chest back
            // into Hall. If all eight fail, the last chest, or no chest, is left as it is.
            for (int tries = 0; tries < 8; tries++)
            {
                for (int x = 0; x < W; x++)
                    for (int y = 0; y < H; y++)
                        if (cells[x, y] == ZALREREN_DungeonCellType.Treasure)
                            cells[x, y] = ZALREREN_DungeonCellType.Hall;

                Vector2Int? chestPos = PickChestPosition(cells, W, H, rooms, lockedRoom, rng);
                if (chestPos.HasValue)
                    cells[chestPos.Value.x, chestPos.Value.y] = ZALREREN_DungeonCellType.Treasure;

                // With a locked door, the chest must be reachable and the locked room must not be.
                // Without one, only the chest's reachability is checked.
                if (lockedRoom.HasValue && lockedDoorPos.HasValue)
                {
                    if (ValidateKeyBeforeDoor(cells, W, H, entrance, lockedRoom.Value, lockedDoorPos.Value, chestPos))
                        return;
                }
                else
                {
                    // Without a chest this branch cannot succeed, so all eight tries run and the
                    // map ends with no Treasure.
                    if (chestPos.HasValue && IsAdjacentReachableIgnoringLocked(cells, W, H, entrance, chestPos.Value))
                        return;
                }
            }
        }

        /// <summary>
        /// Walks the one-cell ring around the room, for example columns 2 and 6 for a room at x
        /// 3..5. The XOR keeps cells on exactly one edge line, skipping the corners. Any Hall there
        /// becomes Wall, while the door cell is left untouched.
        /// </summary>
        void SealLockedRoomExceptDoor(ZALREREN_DungeonCellType[,] cells, int W, int H, RectInt lockedRoom, Vector2Int doorPos)
        {
            for (int x = lockedRoom.xMin - 1; x <= lockedRoom.xMax; x++)
            {
                for (int y = lockedRoom.yMin - 1; y <= lockedRoom.yMax; y++)
                {
                    Vector2Int p = new Vector2Int(x, y);
                    if (!InBounds(p, W, H)) continue;
                    if (p.Equals(doorPos)) continue;

                    if ((x == lockedRoom.xMin - 1 || x == lockedRoom.xMax) != (y == lockedRoom.yMin - 1 || y == lockedRoom.yMax))
                    {
                        if (cells[p.x, p.y] == ZALREREN_DungeonCellType.Hall)
                            cells[p.x, p.y] = ZALREREN_DungeonCellType.Wall;
                    }
                }
            }
        }

        /// <summary>
        /// Candidates are Hall cells of each unlocked room, leaving out the room's outer ring of
        /// cells: a 3x3 room offers only its centre, a 5x3 room the three middle cells of its
        /// centre row. One uniform draw picks among all candidates, so larger rooms are likelier;
        /// null when there are none.
        /// </summary>
        Vector2Int? PickChestPosition(ZALREREN_DungeonCellType[,] cells, int W, int H, List<RectInt> rooms, RectInt? lockedRoom, System.Random rng)
        {
            var candidates = new List<Vector2Int>();

            foreach (var r in rooms)
            {
                if (lockedRoom.HasValue && r.Equals(lockedRoom.Value)) continue;

                for (int x = r.xMin + 1; x < r.xMax - 1; x++)
                {
                    for (int y = r.yMin + 1; y < r.yMax - 1; y++)
                    {
                        if (cells[x, y] == ZALREREN_DungeonCellType.Hall)
                            candidates.Add(new Vector2Int(x, y));
                    }
                }
            }

            if (candidates.Count == 0) return null;
            return candidates[rng.Next(candidates.Count)];
        }

        /// <summary>
        /// Succeeds when, starting from the entrance without crossing walls, locked doors, treasure
        /// or stairs, one can stand beside the chest and beside the locked door but cannot enter
        /// any cell of the locked room. Standing beside the chest is enough, since the chest cell
        /// itself is never entered.
        /// </summary>
        bool ValidateKeyBeforeDoor(
            ZALREREN_DungeonCellType[,] cells,
            int W, int H,
            Vector2Int entrance,
            RectInt lockedRoom,
            Vector2Int lockedDoorPos,
            Vector2Int? chestPos)
        {
            if (!chestPos.HasValue) return false;

            var seen = BFSReachableIgnoringLocked(cells, W, H, entrance);

            if (!HasAdjacentReachableHall(seen, cells, W, H, chestPos.Value)) return false;
            if (!HasAdjacentReachableHall(seen, cells, W, H, lockedDoorPos)) return false;

            for (int x = lockedRoom.xMin; x < lockedRoom.xMax; x++)
                for (int y = lockedRoom.yMin; y < lockedRoom.yMax; y++)
                    if (seen[x, y]) return false;

            return true;
        }

        /// <summary>
        /// Flood fill from from. Wall and LockedDoor block, Treasure and stair cells are not
        /// entered, and every other type, Hall and Door included, is walkable. from itself is
        /// marked even if its own type would block.
        /// </summary>
        bool[,] BFSReachableIgnoringLocked(ZALREREN_DungeonCellType[,] cells, int W, int H, Vector2Int from)
        {
            bool[,] seen = new bool[W, H];
            var q = new Queue<Vector2Int>();

            q.Enqueue(from);
            seen[from.x, from.y] = true;

            Vector2Int[] dirs = { Vector2Int.up, Vector2Int.down, Vector2Int.left, Vector2Int.right };

            while (q.Count > 0)
            {
                Vector2Int cur = q.Dequeue();

                foreach (var d in dirs)
                {
                    Vector2Int np = cur + d;
                    if (!InBounds(np, W, H) || seen[np.x, np.y]) continue;

                    var t = cells[np.x, np.y];
                    if (t == ZALREREN_DungeonCellType.Wall) continue;
                    if (t == ZALREREN_DungeonCellType.LockedDoor) continue;

                    if (t != ZALREREN_DungeonCellType.Treasure &&
                        t != ZALREREN_DungeonCellType.Upstairs &&
                        t != ZALREREN_DungeonCellType.DownStairs)
                    {
                        seen[np.x, np.y] = true;
                        q.Enqueue(np);
                    }
                }
            }

            return seen;
        }

        /// <summary>
        /// Runs a full flood fill per call and reads one cell, so a target that is blocking or
        /// never entered gives false.
        /// </summary>
        bool IsReachableIgnoringLocked(ZALREREN_DungeonCellType[,] cells, int W, int H, Vector2Int from, Vector2Int to)
        {
            var seen = BFSReachableIgnoringLocked(cells, W, H, from);
            return seen[to.x, to.y];
        }

        /// <summary>
        /// Used for the chest, which is never entered itself, so reachable here means a reachable
        /// Hall beside it.
        /// </summary>
        bool IsAdjacentReachableIgnoringLocked(ZALREREN_DungeonCellType[,] cells, int W, int H, Vector2Int from, Vector2Int to)
        {
            var seen = BFSReachableIgnoringLocked(cells, W, H, from);
            return HasAdjacentReachableHall(seen, cells, W, H, to);
        }

        /// <summary>
        /// Only Hall neighbours count; a reachable Door beside pos does not.
        /// </summary>
        bool HasAdjacentReachableHall(bool[,] seen, ZALREREN_DungeonCellType[,] cells, int W, int H, Vector2Int pos)
        {
            Vector2Int[] dirs = { Vector2Int.up, Vector2Int.down, Vector2Int.left, Vector2Int.right };
            foreach (var d in dirs)
            {
                Vector2Int np = pos + d;
                if (!InBounds(np, W, H)) continue;
                if (cells[np.x, np.y] == ZALREREN_DungeonCellType.Hall && seen[np.x, np.y]) return true;
            }
            return false;
        }

        // =========================
        // 部屋接続（通路のみ貫通）
        // =========================
        Vector2Int? ConnectRooms(ZALREREN_DungeonCellType[,] cells, int W, int H, List<RectInt> rooms, RectInt? lockedRoom, System.Random rng)
        {
            // Null or empty rooms give no locked door.
            if (rooms == null || rooms.Count == 0) return null;

            // When no locked room is given, one is drawn here, and it still gets the loose
            // fallback below.
            RectInt lockedTarget = lockedRoom ?? rooms[rng.Next(rooms.Count)];
            Vector2Int? lockedDoorPos = null;

            foreach (var room in rooms)
            {
                bool isLocked = room.Equals(lockedTarget);

                // The locked room always takes one door. rng is drawn only for unlocked rooms,
                // which keeps the draw sequence tied to the seed.
                int exits =
                    isLocked ? 1 :
                    (rng.NextDouble() < twoDoorRoomRate) ? 2 : 1;

                // triedSides holds successes as well as failures, so a second door always goes on
                // a different side from the first.
                var usedSides = new HashSet<Vector2Int>();
                var triedSides = new HashSet<Vector2Int>();

                for (int e = 0; e < exits; e++)
                {
                    var sideOrder = new List<Vector2Int> { Vector2Int.up, Vector2Int.down, Vector2Int.left, Vector2Int.right };
                    Shuffle(sideOrder, rng);

                    bool connectedOnce = false;

                    foreach (var dir in sideOrder)
                    {
                        if (triedSides.Contains(dir)) continue;

                        if (TryConnectRoomSide(cells, W, H, rooms, room, dir, rng, isLocked, out Vector2Int doorPos))
                        {
                            usedSides.Add(dir);
                            triedSides.Add(dir);
                            connectedOnce = true;

                            if (isLocked)
                            {
                                lockedDoorPos = doorPos;
                                break;
                            }
                            else
                            {
                                break;
                            }
                        }
                        else
                        {
                            triedSides.Add(dir);
                            continue;
                        }
                    }

                    // A pass that connects nothing has added every remaining side to triedSides,
                    // so the count reaches four and the room stops taking doors.
                    if (!connectedOnce)
                    {
                        if (triedSides.Count >= 4) break;
                        e--;
                    }
                }
            }

            // If the locked room got no door from the strict search, sides are retried in fixed
            // up, down, left, right order with a search that avoids only this room. That search
            // may cut beside other rooms or end on another room's floor, and its first success
            // becomes the locked door.
            if (!lockedDoorPos.HasValue)
            {
                Vector2Int[] dirs2 = { Vector2Int.up, Vector2Int.down, Vector2Int.left, Vector2Int.right };
                foreach (var dir in dirs2)
                {
                    if (TryConnectRoomSideLoose(cells, W, H, lockedTarget, dir, rng, out Vector2Int doorPos))
                    {
                        lockedDoorPos = doorPos;
                        break;
                    }
                }
            }

            return lockedDoorPos;
        }

        /// <summary>
        /// Picks a cell on one side of the room at an odd coordinate, so the cell just outside lies
        /// on the wall ring, level with a maze row or column; that outside cell must be Wall. A
        /// strict search from it finds the nearest Hall, each Wall on the path is opened, and the
        /// outside cell becomes Door or LockedDoor. For a room at x 3..5 going left, outside is (2,
        /// y) and the goal is (1, y) when that is Hall.
        /// </summary>
        bool TryConnectRoomSide(
            ZALREREN_DungeonCellType[,] cells,
            int W, int H,
            List<RectInt> allRooms,
            RectInt room,
            Vector2Int dir,
            System.Random rng,
            bool locked,
            out Vector2Int doorOut)
        {
            doorOut = default;

            int startX, startY;

            if (dir == Vector2Int.left)
            {
                startX = room.xMin;
                startY = RandomOdd(rng, room.yMin, room.yMax - 1);
            }
            else if (dir == Vector2Int.right)
            {
                startX = room.xMax - 1;
                startY = RandomOdd(rng, room.yMin, room.yMax - 1);
            }
            else if (dir == Vector2Int.up)
            {
                startY = room.yMax - 1;
                startX = RandomOdd(rng, room.xMin, room.xMax - 1);
            }
            else
            {
                startY = room.yMin;
                startX = RandomOdd(rng, room.xMin, room.xMax - 1);
            }

            // If an earlier door or path has already opened the outside cell, this side fails.
            Vector2Int outside = new Vector2Int(startX, startY) + dir;
            if (!InBounds(outside, W, H)) return false;
            if (cells[outside.x, outside.y] != ZALREREN_DungeonCellType.Wall) return false;

            Node? goal = FindNearestCorridor(cells, W, H, outside, room, allRooms);
            if (!goal.HasValue) return false;

            var path = ReconstructPath(goal);
            // The path runs from the goal back to outside; outside is skipped because it gets its
            // door type below.
            foreach (var p in path)
            {
                if (p.Equals(outside)) continue;
                if (cells[p.x, p.y] == ZALREREN_DungeonCellType.Wall)
                    cells[p.x, p.y] = ZALREREN_DungeonCellType.Hall;
            }

            cells[outside.x, outside.y] = locked ? ZALREREN_DungeonCellType.LockedDoor : ZALREREN_DungeonCellType.Door;
            doorOut = outside;
            return true;
        }

        /// <summary>
        /// Places the door the same way as TryConnectRoomSide, but its search avoids only this
        /// room, not other rooms or their walls, and the door is always LockedDoor.
        /// </summary>
        bool TryConnectRoomSideLoose(
            ZALREREN_DungeonCellType[,] cells,
            int W, int H,
            RectInt room,
            Vector2Int dir,
            System.Random rng,
            out Vector2Int doorOut)
        {
            doorOut = default;

            int startX, startY;

            if (dir == Vector2Int.left)
            {
                startX = room.xMin;
                startY = RandomOdd(rng, room.yMin, room.yMax - 1);
            }
            else if (dir == Vector2Int.right)
            {
                startX = room.xMax - 1;
                startY = RandomOdd(rng, room.yMin, room.yMax - 1);
            }
            else if (dir == Vector2Int.up)
            {
                startY = room.yMax - 1;
                startX = RandomOdd(rng, room.xMin, room.xMax - 1);
            }
            else
            {
                startY = room.yMin;
                startX = RandomOdd(rng, room.xMin, room.xMax - 1);
            }

            Vector2Int outside = new Vector2Int(startX, startY) + dir;
            if (!InBounds(outside, W, H)) return false;
            if (cells[outside.x, outside.y] != ZALREREN_DungeonCellType.Wall) return false;

            Node? goal = FindNearestCorridorLoose(cells, W, H, outside, room);
            if (!goal.HasValue) return false;

            var path = ReconstructPath(goal);
            foreach (var p in path)
            {
                if (p.Equals(outside)) continue;
                if (cells[p.x, p.y] == ZALREREN_DungeonCellType.Wall)
                    cells[p.x, p.y] = ZALREREN_DungeonCellType.Hall;
            }

            cells[outside.x, outside.y] = ZALREREN_DungeonCellType.LockedDoor;
            doorOut = outside;
            return true;
        }

        /// <summary>
        /// Breadth-first search from from through Wall cells, skipping the given room, that stops
        /// at the first Hall, which may be a maze cell or another room's floor. Other cell types
        /// neither end nor extend it. from is marked seen but gets no came entry, which is how
        /// ReconstructPath finds the start.
        /// </summary>
        Node? FindNearestCorridorLoose(ZALREREN_DungeonCellType[,] cells, int W, int H, Vector2Int from, RectInt roomToAvoid)
        {
            came = new Node?[W, H];

            var q = new Queue<Vector2Int>();
            bool[,] seen = new bool[W, H];
            q.Enqueue(from);
            seen[from.x, from.y] = true;

            Vector2Int[] dirs = { Vector2Int.up, Vector2Int.down, Vector2Int.left, Vector2Int.right };

            while (q.Count > 0)
            {
                Vector2Int cur = q.Dequeue();

                foreach (var d in dirs)
                {
                    Vector2Int np = cur + d;
                    if (!InBounds(np, W, H) || seen[np.x, np.y]) continue;
                    if (roomToAvoid.Contains(np)) continue;

                    ZALREREN_DungeonCellType t = cells[np.x, np.y];

                    if (t == ZALREREN_DungeonCellType.Hall)
                    {
                        came[np.x, np.y] = new Node { pos = np, prev = cur };
                        return came[np.x, np.y];
                    }

                    if (t == ZALREREN_DungeonCellType.Wall)
                    {
                        came[np.x, np.y] = new Node { pos = np, prev = cur };
                        seen[np.x, np.y] = true;
                        q.Enqueue(np);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Strict search for normal doors: it expands through Wall and stops at the first Hall, but
        /// skips every room's interior and any Wall bordering a room, so new passages never open
        /// into a room or run along one. Because room cells are skipped, the goal Hall always lies
        /// outside rooms.
        /// </summary>
        Node? FindNearestCorridor(ZALREREN_DungeonCellType[,] cells, int W, int H, Vector2Int from, RectInt roomToAvoid, List<RectInt> allRooms)
        {
            came = new Node?[W, H];

            var q = new Queue<Vector2Int>();
            bool[,] seen = new bool[W, H];
            q.Enqueue(from);
            seen[from.x, from.y] = true;

            Vector2Int[] dirs = { Vector2Int.up, Vector2Int.down, Vector2Int.left, Vector2Int.right };

            while (q.Count > 0)
            {
                Vector2Int cur = q.Dequeue();

                foreach (var d in dirs)
                {
                    Vector2Int np = cur + d;
                    if (!InBounds(np, W, H) || seen[np.x, np.y]) continue;

                    bool inRoom = false;
                    foreach (var r in allRooms) if (r.Contains(np)) { inRoom = true; break; }
                    if (inRoom) continue;

                    if (!np.Equals(from) && IsRoomBoundaryWall(np, cells, allRooms)) continue;

                    ZALREREN_DungeonCellType t = cells[np.x, np.y];

                    if (t == ZALREREN_DungeonCellType.Hall)
                    {
                        came[np.x, np.y] = new Node { pos = np, prev = cur };
                        return came[np.x, np.y];
                    }

                    if (t == ZALREREN_DungeonCellType.Wall)
                    {
                        came[np.x, np.y] = new Node { pos = np, prev = cur };
                        seen[np.x, np.y] = true;
                        q.Enqueue(np);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Follows prev links through came from the goal back to the search start, returning cells
        /// goal-first. The start has no came entry, so it is added last and ends the walk; for
        /// example outside (2,3) to goal (1,3) gives [(1,3), (2,3)]. It must run before another
        /// search replaces came.
        /// </summary>
        List<Vector2Int> ReconstructPath(Node? goal)
        {
            var path = new List<Vector2Int>();
            if (!goal.HasValue) return path;

            var cur = goal.Value;

            while (true)
            {
                path.Add(cur.pos);

                if (!cur.prev.HasValue) break;

                var prevPos = cur.prev.Value;
                var prevNode = came[prevPos.x, prevPos.y];

                if (!prevNode.HasValue)
                {
                    path.Add(prevPos);
                    break;
                }

                cur = prevNode.Value;
            }

            return path;
        }

        /// <summary>
        /// Applies PickChestPosition's interior rule to a single room; null when no Hall lies off
        /// its outer ring.
        /// </summary>
        Vector2Int? FindChestPlace(ZALREREN_DungeonCellType[,] cells, RectInt room, System.Random rng)
        {
            var candidates = new List<Vector2Int>();

            for (int x = room.xMin + 1; x < room.xMax - 1; x++)
            {
                for (int y = room.yMin + 1; y < room.yMax - 1; y++)
                {
                    if (cells[x, y] == ZALREREN_DungeonCellType.Hall)
                        candidates.Add(new Vector2Int(x, y));
                }
            }

            if (candidates.Count == 0) return null;
            return candidates[rng.Next(candidates.Count)];
        }

        /// <summary>
        /// Draws in the inclusive range, swapping reversed bounds, then moves an even draw to a
        /// neighbouring odd value: down when above the minimum, up otherwise. For 3..7, draws of 4
        /// and 6 give 3 and 5; for 2..6, a draw of 2 gives 3. When both bounds are the same even
        /// number, the result lies one above the range.
        /// </summary>
        static int RandomOdd(System.Random rng, int minInclusive, int maxInclusive)
        {
            if (minInclusive > maxInclusive)
            {
                int tmp = minInclusive;
                minInclusive = maxInclusive;
                maxInclusive = tmp;
            }

            int v = rng.Next(minInclusive, maxInclusive + 1);
            if (v % 2 != 1)
                v = (v > minInclusive) ? v - 1 : v + 1;

            return v;
        }

        static bool InBounds(Vector2Int p, int W, int H)
            => (p.x >= 0 && p.y >= 0 && p.x < W && p.y < H);

        /// <summary>
        /// In-place Fisher-Yates shuffle: each position i swaps with a random index from i to the
        /// end, giving every order an equal chance.
        /// </summary>
        static void Shuffle<T>(IList<T> list, System.Random rng)
        {
            for (int i = 0; i < list.Count; i++)
            {
                int j = rng.Next(i, list.Count);
                T tmp = list[i];
                list[i] = list[j];
                list[j] = tmp;
            }
        }

        /// <summary>
        /// One search step stored in came: pos is the reached cell and prev the cell it was reached
        /// from; the searches here always set prev.
        /// </summary>
        private struct Node
        {
            public Vector2Int pos;
            public Vector2Int? prev;
        }
    }
}
