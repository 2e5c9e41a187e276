/*
 * Builds a random tile dungeon at runtime and hands it to OnGenerated listeners, either on Start
 * or when G is pressed. GenerateNew forces an odd grid size and seeds one System.Random. For up to
 * maxAttempts it places separated rooms, joins them with L-shaped corridors along a spanning tree
 * of room pairs, adds a few loop corridors that avoid one leaf room, and puts a LockedDoor on that
 * room's tree corridor. It then links the entrance at (1,1), drops a Treasure that can be reached
 * without crossing doors, and sets DownStairs at the farthest suitable dead end. ValidateAll
 * checks that both stairs exist and that the exit can be reached, plus the treasure and a door
 * when a door exists; a failure resets the grid and retries, and if no attempt passes a fixed
 * single-row map is returned. All layout choices come from that one rng, so the same seed and
 * settings reproduce a map.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZALREREN
{
    /// <summary>
    /// Start and Update only decide when to generate. GenerateNew holds all the layout logic, reads
    /// the inspector fields below and writes no instance state between calls.
    /// </summary>
    public class ZALREREN_RuntimeDungeonGeneratorV2 : MonoBehaviour
    {
        [Header("Grid Size")]
        [Range(9, 31)] public int width = 21;
        [Range(9, 31)] public int height = 21;

        /// <summary>
        /// When true the seed field is ignored and each call draws a new seed. The seed actually
        /// used is still stored in the returned map, so passing it back to GenerateNew replays the
        /// layout.
        /// </summary>
        public bool randomSeed = true;
        public int seed = 12345;

        [Header("Rooms")]
        [Range(3, 32)] public int roomTryCount = 64;
        /// <summary>
        /// PlaceRooms rounds the room sizes down to odd with MakeOdd, so 4 becomes 3 and 9 stays 9.
        /// The minimums are then raised to at least 3.
        /// </summary>
        [Range(4, 12)] public int minRoomW = 5;
        [Range(4, 12)] public int minRoomH = 5;
        [Range(4, 16)] public int maxRoomW = 9;
        [Range(4, 16)] public int maxRoomH = 9;

        [Tooltip("追加の回廊（ループ）をいくつ加えるか（MSTに対して）")]
        [Range(0, 8)] public int extraCorridorCount = 2;

        [Range(0f, 1f)] public float fillMazeRate = 0.35f;
        [Header("Post Fill Maze (optional)")]
        public bool fillMazeGaps;

        [Header("Control")]
        [Range(1, 50)] public int maxAttempts = 15;
        public bool fallbackWithKeyLock = true;
        public bool generateOnKeyG;

        [Header("Debug")]
        public bool generateOnStart = true;

        /// <summary>
        /// Raised only by GenerateAndNotify; calling GenerateNew directly returns a map without
        /// notifying anyone.
        /// </summary>
        public event Action<ZALREREN_GeneratedMap> OnGenerated;

        private void Start()
        {
            if (generateOnStart) GenerateAndNotify();
        }

        private void Update()
        {
            // GetKeyDown is true only on the frame the key goes down, so holding G generates once.
            if (generateOnKeyG && Input.GetKeyDown(KeyCode.G))
                GenerateAndNotify();
        }

        public void GenerateAndNotify()
        {
            // Passing null lets GenerateNew draw a fresh seed; otherwise the inspector seed is
            // used.
            var map = GenerateNew(width, height, randomSeed ? (int?)null : seed);
            OnGenerated?.Invoke(map);
        }

        // =========================
        //  ここから生成ロジック
        // =========================
        public ZALREREN_GeneratedMap GenerateNew(int w, int h, int? specifiedSeed = null)
        {
            // Clamp first, then force odd dimensions: 20 becomes 19 while 9 and 31 stay. Because 9
            // is already odd, the grid never shrinks below 9.
            int W = Mathf.Clamp(w, 9, 31), H = Mathf.Clamp(h, 9, 31);
            if ((W & 1) == 0) W--;
            if ((H & 1) == 0) H--;

            // An explicit seed wins. Otherwise UnityEngine.Random supplies one only when
            // randomSeed is set. Every later choice draws from rng, so the same seed and settings
            // give the same map.
            int usedSeed = specifiedSeed ?? (randomSeed ? UnityEngine.Random.Range(int.MinValue, int.MaxValue) : seed);
            var rng = new System.Random(usedSeed);

            var cells = new ZALREREN_DungeonCellType[W, H];
            for (int x = 0; x < W; x++) for (int y = 0; y < H; y++) cells[x, y] = ZALREREN_DungeonCellType.Wall;

            // Retries keep drawing from the same rng, so each attempt differs but the whole
            // sequence is still fixed by usedSeed.
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                var rooms = PlaceRooms(W, H, rng);
                // With fewer than two rooms there is no pair to connect, so the attempt is
                // skipped. Nothing has been carved yet, so the grid needs no reset.
                if (rooms.Count < 2) continue;

                // RectInt max bounds are exclusive, so exactly the room's width-by-height cells
                // become Hall.
                foreach (var r in rooms)
                    for (int x = r.rect.xMin; x < r.rect.xMax; x++)
                        for (int y = r.rect.yMin; y < r.rect.yMax; y++)
                            cells[x, y] = ZALREREN_DungeonCellType.Hall;

                // Edges hold indexes into rooms. They drive both the corridor carving and the
                // choice of the locked leaf room below.
                var edges = BuildMSTEdges(rooms, rng);
                // まずは MST の全エッジを通常経路として掘る
                CarveEdgesAsCorridors(cells, rooms, edges, rng, lockedRoomIndex: -1, out _);

                // ロック部屋候補（末端）を選ぶ
                int lockedIdx = PickLockedRoomIndex(rooms, edges, rng);

                // ループ（追加回廊）を作る：ロック部屋は避けて掘る
                AddExtraEdges(cells, rooms, edges, rng, extraCorridorCount, lockedIdx);
                
                // 入口をどこか通路へつなぐ（入口近傍だけ）
                var entrance = new Vector2Int(1, 1);
                // Digs an L-shaped corridor toward the nearest room center and then makes the
                // entrance Hall. The entrance only becomes Upstairs after the exit has been
                // placed.
                EnsureEntranceConnection(cells, W, H, rooms, entrance, rng);

                // ロック部屋だけは「ドア制約付き」で接続し直す
                Vector2Int? lockedDoorPos;
                // With an empty edge list nothing is carved. The call only sets lockedDoorPos to
                // null, which stays null unless a parent edge is found next.
                CarveEdgesAsCorridors(cells, rooms, new List<(int a, int b)>(), rng, lockedIdx, out lockedDoorPos);
                // Returns the first spanning-tree edge that touches the locked room; for a leaf
                // room that is its only tree edge.
                var lockedEdge = FindEdgeToParent(rooms, edges, lockedIdx);
                if (lockedEdge.HasValue)
                {
                    // Turns one corridor cell of that edge into LockedDoor. Its position is kept
                    // so that the exit search can stay clear of it.
                    lockedDoorPos = PlaceLockedDoor(cells, rooms, lockedEdge.Value, rng);
                }

                // 鍵・宝箱：入口から到達できる場所（ドア通過不可）に置く
                PlaceKeyChest(cells, W, H, entrance, rooms, lockedIdx, rng);
                // The spawn is a Hall next to the entrance, or the nearest Hall reached by digging
                // a new corridor. It is the start point for the exit search.
                var spawn = FindSpawnNearEntrance(cells, W, H, entrance);

                // 出口：デッドエンドもあり
                bool foundDeadEnd;
                // Searches dead ends reachable from spawn over Hall cells only, so the treasure
                // and the locked door block the walk and the exit lands on the side reachable
                // without the key. Dead ends within two steps of the door are passed over.
                var exitPos = FindFarthestDeadEndAvoiding(cells, W, H, spawn, lockedDoorPos, out foundDeadEnd);

                // 上の検索でも見つからなかったら：通路から少し枝を生やしてでも出口を作る
                if (!foundDeadEnd)
                {
                    // No eligible dead end was found: take the Hall farthest from spawn and open a
                    // wall cell next to it, so the exit sits in a one-cell alcove.
                    var farthestHall = FindFarthest(cells, W, H, spawn);
                    var extended = MakeAlcoveNear(cells, W, H, farthestHall);
                    if (extended.HasValue)
                        exitPos = extended.Value;
                    else
                        exitPos = farthestHall; // どうしてもダメなら最遠の通路
                }

                // 印
                cells[entrance.x, entrance.y] = ZALREREN_DungeonCellType.Upstairs;
                // The exit overwrites a Hall cell, and the entrance mark just above replaces the
                // Hall set by EnsureEntranceConnection.
                cells[exitPos.x, exitPos.y] = ZALREREN_DungeonCellType.DownStairs;

                // 障害物対策：入口は向こう1マスが Hall
                EnsureAdjacencyForSpecials(cells, W, H, entrance);
                // 宝箱が無ければ置き直す
                if (!HasTreasure(cells, W, H))
                {
                    // 再配置を試みる（孤立ならスキップ）
                    PlaceKeyChest(cells, W, H, entrance, rooms, lockedIdx, rng);
                }

                // 検証
                if (!ValidateAll(cells, W, H, entrance))
                {
                    // 失敗したら盤面を壁に戻して再生成
                    for (int x = 0; x < W; x++) for (int y = 0; y < H; y++) cells[x, y] = ZALREREN_DungeonCellType.Wall;
                    continue;
                }

                return new ZALREREN_GeneratedMap
                {
                    width = W,
                    height = H,
                    seed = usedSeed,
                    entrancePos = entrance,
                    entranceDir = Ariadne.DungeonDir.North, // 必要に応じて
                    exitPos = exitPos,
                    cells = cells
                };
            }

            // フォールバック
            var fb = new ZALREREN_DungeonCellType[W, H];
            // Fallback map: one straight corridor along row 1 from x 1 to W-2, with walls
            // everywhere else.
            for (int x = 0; x < W; x++) for (int y = 0; y < H; y++) fb[x, y] = ZALREREN_DungeonCellType.Wall;
            int ty = 1;
            for (int x = 1; x < W - 1; x++) fb[x, ty] = ZALREREN_DungeonCellType.Hall;
            var upos = new Vector2Int(1, ty);
            var tpos = new Vector2Int(Mathf.Clamp(3, 1, W - 2), ty);
            // For W=9 this gives Upstairs at x 1, Treasure at x 3, LockedDoor at x 5 and
            // DownStairs at x 7. The treasure therefore lies before the door and the exit after
            // it.
            var kpos = new Vector2Int(Mathf.Max(W - 4, 3), ty);
            var dpos = new Vector2Int(W - 2, ty);
            if (kpos.x >= dpos.x - 1) kpos = new Vector2Int(Mathf.Max(dpos.x - 2, 3), ty);
            fb[upos.x, upos.y] = ZALREREN_DungeonCellType.Upstairs;
            fb[tpos.x, tpos.y] = ZALREREN_DungeonCellType.Treasure;
            fb[kpos.x, kpos.y] = ZALREREN_DungeonCellType.LockedDoor;
            fb[dpos.x, dpos.y] = ZALREREN_DungeonCellType.DownStairs;
            // Every special here already touches a Hall in the row, so for these positions the
            // call leaves the grid unchanged.
            EnsureAdjacencyForSpecials(fb, W, H, upos);

            return new ZALREREN_GeneratedMap
            {
                width = W,
                height = H,
                seed = usedSeed,
                entrancePos = upos,
                entranceDir = Ariadne.DungeonDir.North,
                exitPos = dpos,
                cells = fb
            };
        }

        // ===== 部屋配置 =====
        private List<ZALREREN_Room> PlaceRooms(int W, int H, System.Random rng)
        {
            int trials = roomTryCount;
            // Bounds are rounded down to odd; with minW 5 and maxW 9, only widths 5, 7 or 9 can
            // come out.
            int minW = MakeOdd(minRoomW), maxW = MakeOdd(maxRoomW);
            int minH = MakeOdd(minRoomH), maxH = MakeOdd(maxRoomH);
            if (minW < 3) minW = 3; if (minH < 3) minH = 3;

            var rooms = new List<ZALREREN_Room>();
            var placed = new List<RectInt>();

            for (int t = 0; t < trials; t++)
            {
                // Next has an exclusive upper bound, so the draw spans minW..maxW. If minW exceeds
                // maxW the bound becomes minW+1 and minW is always drawn. An even draw rounds
                // down, so 6 becomes 5.
                int rw = MakeOdd(rng.Next(minW, Math.Max(minW + 1, maxW + 1)));
                int rh = MakeOdd(rng.Next(minH, Math.Max(minH + 1, maxH + 1)));
                // Origins run from 1 to W-rw-2, so the room's last column is at most W-3. That
                // keeps column 0 and the last two columns as wall and keeps the door cell at xMax
                // inside the grid. With W=21 and rw=9, rx is drawn from 1..10.
                int x0a = 1, x0b = W - rw - 2;
                int y0a = 1, y0b = H - rh - 2;
                // A size that leaves no valid origin stops all remaining tries, not just this one;
                // for example W=9 with rw=7 gives x0b=0.
                if (x0b < x0a || y0b < y0a) break;

                // MakeOdd only lowers an even value by one and the range starts at 1, so the
                // origin stays in range and lands on an odd coordinate.
                int rx = MakeOdd(rng.Next(x0a, x0b + 1));
                int ry = MakeOdd(rng.Next(y0a, y0b + 1));

                var rect = new RectInt(rx, ry, rw, rh);
                // Both rectangles grow by the margin and RectInt.Overlaps uses strict comparisons.
                // Rooms therefore keep at least two wall cells between them along a separating
                // axis: a room covering x 1..5 rules out any room starting before x 8.
                if (!IntersectsAny(rect, placed, 1))
                {
                    placed.Add(rect);
                    // The center uses integer halving: rx 1 with width 5 gives center x 3, the
                    // middle cell of an odd-width room.
                    rooms.Add(new ZALREREN_Room { rect = rect, center = new Vector2Int(rx + rw / 2, ry + rh / 2) });
                }
            }
            return rooms;
        }

        // ===== MST（全点ペア距離でクラスカル法） =====
        private List<(int a, int b)> BuildMSTEdges(List<ZALREREN_Room> rooms, System.Random rng)
        {
            int n = rooms.Count;
            var rawEdges = new List<(int a, int b, int w)>();
            for (int i = 0; i < n; i++)
            {
                for (int j = i + 1; j < n; j++)
                {
                    int dx = Mathf.Abs(rooms[i].center.x - rooms[j].center.x);
                    int dy = Mathf.Abs(rooms[i].center.y - rooms[j].center.y);
                    // Manhattan distance between the two centers plus a 0..3 jitter, so near-equal
                    // pairs are ordered differently for each seed. Weights stay around 60 or
                    // below, so the subtraction comparator below cannot overflow.
                    int w = dx + dy + rng.Next(0, 4);
                    rawEdges.Add((i, j, w));
                }
            }
            // Sorted by ascending weight, so cheaper pairs are considered first when the tree is
            // built.
            rawEdges.Sort((a, b) => a.w - b.w);

            var uf = new UF(n);
            var mstEdges = new List<(int a, int b)>();
            foreach (var e in rawEdges)
            {
                // A pair is kept only when uf.Same is false for it. Unite is called before moving
                // on, so later pairs see the updated grouping.
                if (!uf.Same(e.a, e.b))
                {
                    uf.Unite(e.a, e.b);
                    mstEdges.Add((e.a, e.b));
                }
            }
            return mstEdges;
        }

        // ===== エッジを回廊として掘る =====
        private void CarveEdgesAsCorridors(
            ZALREREN_DungeonCellType[,] cells,
            List<ZALREREN_Room> rooms,
            List<(int a, int b)> edges,
            System.Random rng,
            int lockedRoomIndex,
            out Vector2Int? lockedDoorPos)
        {
            // Always cleared first; the edges are then carved in list order through
            // CarveRoomToRoom.
            lockedDoorPos = null;

            foreach (var e in edges)
            {
                int ia = e.a, ib = e.b;

                CarveRoomToRoom(cells, rooms[ia], rooms[ib]);
            }
        }
        // ===== ループ用の追加回廊：ロック部屋を避けて掘る =====
        private void AddExtraEdges(
            ZALREREN_DungeonCellType[,] cells,
            List<ZALREREN_Room> rooms,
            List<(int a, int b)> mst,
            System.Random rng,
            int extra,
            int lockedRoomIdx)
        {
            int n = rooms.Count;
            // Nothing to add with fewer than two rooms or a count of zero or less.
            if (n < 2 || extra <= 0) return;

            var candidates = new List<(int,int)>();
            var used = new HashSet<(int,int)>();
            // Tree edges are stored as (smaller, larger), so the i<j pairs below can be tested
            // against them regardless of edge direction.
            foreach (var e in mst) used.Add((Mathf.Min(e.Item1, e.Item2), Mathf.Max(e.Item1, e.Item2)));

            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                {
                    var e = (i, j);
                    if (!used.Contains(e)) candidates.Add(e);
                }

            // Shuffling with the shared rng makes the chosen subset of non-tree pairs depend on
            // the seed.
            Shuffle(candidates, rng);

            int added = 0;
            foreach (var c in candidates)
            {
                // locked部屋に絡むエッジは避ける
                if (lockedRoomIdx >= 0 && (c.Item1 == lockedRoomIdx || c.Item2 == lockedRoomIdx))
                    continue;

                // Corridors are carved in shuffled order until extra is reached. If the candidates
                // run out first, fewer loops are added.
                CarveRoomToRoom(cells, rooms[c.Item1], rooms[c.Item2]);
                added++;
                if (added >= extra) break;
            }
        }

        private void CarveRoomToRoom(ZALREREN_DungeonCellType[,] cells, ZALREREN_Room a, ZALREREN_Room b)
        {
            // Each door cell is the wall just outside a room, on the side facing the other room's
            // center.
            var da = PickDoorOnSide(a, b.center);
            var db = PickDoorOnSide(b, a.center);

            // da から db へ L 字
            var cur = da;
            // Carves the start cell, then the horizontal leg to db's column, then the vertical
            // leg. For example, da (6,3) to db (12,7) fills x 6..12 on row 3, then y 4..7 on
            // column 12.
            CarveHall(cells, cur);
            int sx = Math.Sign(db.x - cur.x);
            while (cur.x != db.x) { cur = new Vector2Int(cur.x + sx, cur.y); CarveHall(cells, cur); }
            int sy = Math.Sign(db.y - cur.y);
            while (cur.y != db.y) { cur = new Vector2Int(cur.x, cur.y + sy); CarveHall(cells, cur); }
        }

        private Vector2Int PickDoorOnSide(ZALREREN_Room r, Vector2Int toward)
        {
            // Uses the left or right side when the horizontal gap is at least the vertical one, so
            // an exact diagonal goes horizontal.
            bool horizontal = Mathf.Abs(toward.x - r.center.x) >= Mathf.Abs(toward.y - r.center.y);
            if (horizontal)
            {
                // xMax is the first column past the room and xMin-1 the last column before it. The
                // row is clamped off the room's first and last rows. For example, room (1,1,5,5)
                // facing (15,3) gives (6,3).
                int x = (toward.x >= r.center.x) ? r.rect.xMax : r.rect.xMin - 1;
                int y = Mathf.Clamp(toward.y, r.rect.yMin + 1, r.rect.yMax - 2);
                return new Vector2Int(x, y);
            }
            else
            {
                int y = (toward.y >= r.center.y) ? r.rect.yMax : r.rect.yMin - 1;
                int x = Mathf.Clamp(toward.x, r.rect.xMin + 1, r.rect.xMax - 2);
                return new Vector2Int(x, y);
            }
        }

        // ===== ロック部屋：末端（ツリー次数1）側に置く =====
        private (int a, int b)? FindEdgeToParent(List<ZALREREN_Room> rooms, List<(int a, int b)> edges, int leafIdx)
        {
            // Returns the first edge in list order that contains leafIdx, or null when no edge
            // touches it.
            foreach (var e in edges)
                if (e.a == leafIdx || e.b == leafIdx) return e;
            return null;
        }

        private int PickLockedRoomIndex(List<ZALREREN_Room> rooms, List<(int a, int b)> edges, System.Random rng)
        {
            int n = rooms.Count;
            // Guard for zero or one room; the generator only calls this after at least two rooms
            // were placed.
            if (n <= 1) return 0;

            var deg = new int[n];
            // Counts degrees over the tree edges; a degree of 1 marks a leaf room.
            foreach (var e in edges) { deg[e.a]++; deg[e.b]++; }

            var leaves = new List<int>();
            for (int i = 0; i < n; i++) if (deg[i] == 1) leaves.Add(i);
            // With no leaf available, any room index is picked at random.
            if (leaves.Count == 0) return rng.Next(n);
            return leaves[rng.Next(leaves.Count)];
        }

        private Vector2Int? PlaceLockedDoor(ZALREREN_DungeonCellType[,] cells, List<ZALREREN_Room> rooms, (int a, int b) edge, System.Random rng)
        {
            var A = rooms[edge.a];
            var B = rooms[edge.b];

            // These are the same door cells CarveRoomToRoom used, so the walk below retraces the
            // corridor already carved for this edge.
            var da = PickDoorOnSide(A, B.center);  // ※Aの出口
            var db = PickDoorOnSide(B, A.center);  // ※Bの出口

            // da→db のL字をたどり、どちらの部屋にも含まれない最初の1マスを扉にする
            var cur = da;
            // Stepping starts after da, so the first cell checked is one step from da: with da
            // (6,3) heading toward (12,7), the door goes at (7,3). The door therefore sits near
            // room a's end even when b is the locked room.
            var sx = Math.Sign(db.x - cur.x);
            while (cur.x != db.x)
            {
                var next = new Vector2Int(cur.x + sx, cur.y);
                if (!A.rect.Contains(next) && !B.rect.Contains(next))
                {
                    cells[next.x, next.y] = ZALREREN_DungeonCellType.LockedDoor;
                    return next;
                }
                cur = next;
            }
            var sy = Math.Sign(db.y - cur.y);
            while (cur.y != db.y)
            {
                var next = new Vector2Int(cur.x, cur.y + sy);
                if (!A.rect.Contains(next) && !B.rect.Contains(next))
                {
                    cells[next.x, next.y] = ZALREREN_DungeonCellType.LockedDoor;
                    return next;
                }
                cur = next;
            }
            // Reached only when every stepped cell lies inside one of the two rooms.
            return null;
        }

        // ===== 鍵・宝箱：入口から「ドアを通らず」到達できる場所に置く =====
        private Vector2Int? PlaceKeyChest(
            ZALREREN_DungeonCellType[,] cells, int W, int H, Vector2Int entrance,
            List<ZALREREN_Room> rooms, int lockedIdx, System.Random rng)
        {
            // Reachability from the entrance without passing walls, locked doors or special tiles.
            var seen = BFSReachableIgnoringLocked(cells, W, H, entrance);
            var spots = new List<Vector2Int>();

            for (int i = 0; i < rooms.Count; i++)
            {
                if (i == lockedIdx) continue;
                var r = rooms[i].rect;
                // Only cells one step inside the room's border qualify; a 5x5 room at (1,1) offers
                // x and y values of 2..4.
                for (int x = r.xMin + 1; x < r.xMax - 1; x++)
                    for (int y = r.yMin + 1; y < r.yMax - 1; y++)
                    {
                        if (x <= 0 || y <= 0 || x >= W - 1 || y >= H - 1) continue;
                        // The cell must still be plain Hall and reachable, so a cell that already
                        // holds treasure or another special is never chosen again.
                        if (cells[x, y] != ZALREREN_DungeonCellType.Hall) continue;
                        if (!seen[x, y]) continue;
                        spots.Add(new Vector2Int(x, y));
                    }
            }
            // When no spot exists the map is left without treasure. The caller retries once, and
            // ValidateAll rejects a locked door that has no treasure.
            if (spots.Count == 0) return null;
            var pos = spots[rng.Next(spots.Count)];
            cells[pos.x, pos.y] = ZALREREN_DungeonCellType.Treasure;
            return pos;
        }

        // ===== スポーン補助 =====
        private Vector2Int FindSpawnNearEntrance(ZALREREN_DungeonCellType[,] cells, int W, int H, Vector2Int entrance)
        {
            // Checks the four neighbours in up (+y), right, left, down order and returns the first
            // Hall.
            foreach (var d in new[] { Vector2Int.up, Vector2Int.right, Vector2Int.left, Vector2Int.down })
            {
                var p = entrance + d;
                if (InBounds(p, W, H) && cells[p.x, p.y] == ZALREREN_DungeonCellType.Hall)
                    return p;
            }
            // Otherwise digs an L-shaped corridor from the entrance to the nearest Hall found
            // through walls.
            var found = FindNearestHall(cells, W, H, entrance);
            if (found.HasValue)
            {
                DigCorridor(cells, entrance, found.Value);
                return found.Value;
            }
            // 最終フォールバック：入口の右を掘る
            var anchor = new Vector2Int(2, 1);
            // Last resort when no Hall can be reached at all: open (2,1) and use it as the spawn.
            cells[anchor.x, anchor.y] = ZALREREN_DungeonCellType.Hall;
            return anchor;
        }

        private Vector2Int? FindNearestHall(ZALREREN_DungeonCellType[,] cells, int W, int H, Vector2Int from)
        {
            var seen = new bool[W, H];
            var q = new Queue<Vector2Int>();
            // BFS that expands only through Wall cells and returns the first Hall it touches,
            // meaning the Hall fewest wall steps away. Any other tile type stops the search in
            // that direction. Returns null when no Hall can be reached.
            q.Enqueue(from); seen[from.x, from.y] = true;
            Vector2Int[] dirs = { Vector2Int.up, Vector2Int.down, Vector2Int.left, Vector2Int.right };
            while (q.Count > 0)
            {
                var c = q.Dequeue();
                foreach (var d in dirs)
                {
                    var n = c + d;
                    if (!InBounds(n, W, H) || seen[n.x, n.y]) continue;
                    if (cells[n.x, n.y] == ZALREREN_DungeonCellType.Hall) return n;
                    if (cells[n.x, n.y] == ZALREREN_DungeonCellType.Wall)
                    {
                        q.Enqueue(n); seen[n.x, n.y] = true;
                    }
                }
            }
            return null;
        }

        private void DigCorridor(ZALREREN_DungeonCellType[,] cells, Vector2Int a, Vector2Int b)
        {
            // The start cell a is not carved. Every cell after it, including b, becomes Hall,
            // moving along x first and then y.
            var cur = a;
            int sx = Math.Sign(b.x - cur.x);
            while (cur.x != b.x) { cur = new Vector2Int(cur.x + sx, cur.y); CarveHall(cells, cur); }
            int sy = Math.Sign(b.y - cur.y);
            while (cur.y != b.y) { cur = new Vector2Int(cur.x, cur.y + sy); CarveHall(cells, cur); }
        }

        // ===== 出口：最遠点／デッドエンド（ロックドア回避） =====
        private Vector2Int FindFarthest(ZALREREN_DungeonCellType[,] cells, int W, int H, Vector2Int from)
        {
            var q = new Queue<Vector2Int>();
            var dist = new int[W, H];
            for (int x = 0; x < W; x++) for (int y = 0; y < H; y++) dist[x, y] = int.MaxValue;

            q.Enqueue(from); dist[from.x, from.y] = 0;
            // BFS over Hall cells from `from`, which need not be Hall itself. The first cell to
            // reach a new greatest distance wins ties, and `from` is returned when no Hall is
            // reachable.
            var goal = from; int best = 0;
            Vector2Int[] dirs = { Vector2Int.right, Vector2Int.left, Vector2Int.up, Vector2Int.down };

            while (q.Count > 0)
            {
                var c = q.Dequeue();
                foreach (var d in dirs)
                {
                    var n = c + d;
                    if (!InBounds(n, W, H)) continue;
                    if (cells[n.x, n.y] != ZALREREN_DungeonCellType.Hall) continue;
                    if (dist[n.x, n.y] != int.MaxValue) continue;

                    dist[n.x, n.y] = dist[c.x, c.y] + 1;
                    if (dist[n.x, n.y] > best) { best = dist[n.x, n.y]; goal = n; }
                    q.Enqueue(n);
                }
            }
            return goal;
        }

        /// <summary>
        /// Distances come from a BFS over Hall cells. The goal is the reachable Hall with exactly
        /// one Hall neighbour and the largest distance, with ties going to the first cell in
        /// x-then-y scan order. found stays false and `from` is returned when no such cell exists.
        /// </summary>
        private Vector2Int FindFarthestDeadEnd(ZALREREN_DungeonCellType[,] cells, int W, int H, Vector2Int from, out bool found)
        {
            found = false;
            // BFS
            var q = new Queue<Vector2Int>();
            var dist = new int[W, H];
            for (int x = 0; x < W; x++) for (int y = 0; y < H; y++) dist[x, y] = int.MaxValue;

            q.Enqueue(from); dist[from.x, from.y] = 0;
            Vector2Int[] dirs = { Vector2Int.right, Vector2Int.left, Vector2Int.up, Vector2Int.down };

            while (q.Count > 0)
            {
                var c = q.Dequeue();
                foreach (var d in dirs)
                {
                    var n = c + d;
                    if (!InBounds(n, W, H)) continue;
                    if (cells[n.x, n.y] != ZALREREN_DungeonCellType.Hall) continue;
                    if (dist[n.x, n.y] != int.MaxValue) continue;
                    dist[n.x, n.y] = dist[c.x, c.y] + 1;
                    q.Enqueue(n);
                }
            }

            // デッドエンド（隣接Hallが1）の最大距離
            var goal = from; int best = -1;
            for (int x = 0; x < W; x++)
                for (int y = 0; y < H; y++)
                {
                    if (cells[x, y] != ZALREREN_DungeonCellType.Hall) continue;
                    if (dist[x, y] == int.MaxValue) continue;
                    if (HallDegree(cells, W, H, x, y) == 1)
                    {
                        if (dist[x, y] > best) { best = dist[x, y]; goal = new Vector2Int(x, y); found = true; }
                    }
                }
            return goal;
        }

        /// <summary>
        /// Same search as FindFarthestDeadEnd with one extra filter: when avoidNear has a value,
        /// dead ends within Manhattan distance 2 of it are skipped.
        /// </summary>
        private Vector2Int FindFarthestDeadEndAvoiding(
            ZALREREN_DungeonCellType[,] cells,
            int W,
            int H,
            Vector2Int from,
            Vector2Int? avoidNear,
            out bool found)
        {
            found = false;

            // BFSで距離を出す
            var q = new Queue<Vector2Int>();
            var dist = new int[W, H];
            for (int x = 0; x < W; x++)
                for (int y = 0; y < H; y++)
                    dist[x, y] = int.MaxValue;

            q.Enqueue(from);
            dist[from.x, from.y] = 0;

            Vector2Int[] dirs = { Vector2Int.right, Vector2Int.left, Vector2Int.up, Vector2Int.down };
            while (q.Count > 0)
            {
                var c = q.Dequeue();
                foreach (var d in dirs)
                {
                    var n = c + d;
                    if (!InBounds(n, W, H)) continue;
                    // Only Hall is entered, so LockedDoor, Treasure and stairs block the walk and
                    // cells behind the door get no distance.
                    if (cells[n.x, n.y] != ZALREREN_DungeonCellType.Hall) continue;
                    if (dist[n.x, n.y] != int.MaxValue) continue;

                    dist[n.x, n.y] = dist[c.x, c.y] + 1;
                    q.Enqueue(n);
                }
            }

            // デッドエンドのうち「ロック扉の近く以外」で最も遠い場所を探す
            var best = from;
            int bestDist = -1;

            for (int x = 0; x < W; x++)
            {
                for (int y = 0; y < H; y++)
                {
                    if (cells[x, y] != ZALREREN_DungeonCellType.Hall) continue;
                    if (dist[x, y] == int.MaxValue) continue;
                    // The dead-end test counts Hall neighbours only, so a Hall beside the treasure
                    // or the door can still qualify.
                    if (HallDegree(cells, W, H, x, y) != 1) continue;

                    var p = new Vector2Int(x, y);

                    // ロック扉からマンハッタン距離2以内は除外
                    if (avoidNear.HasValue && WithinManhattan(p, avoidNear.Value, 2))
                        continue;

                    // The strict comparison keeps the first cell in x-then-y order among equal
                    // distances.
                    if (dist[x, y] > bestDist)
                    {
                        bestDist = dist[x, y];
                        best = p;
                        found = true;
                    }
                }
            }

            return best;
        }

        private static bool WithinManhattan(Vector2Int a, Vector2Int b, int d)
        {
            // The bound is inclusive: with d=2 and b at (7,3), the cells (8,4) and (7,5) are
            // within range but (7,6) is not.
            return (Mathf.Abs(a.x - b.x) + Mathf.Abs(a.y - b.y)) <= d;
        }

        // ===== 宝箱の存在チェック ==============
        private bool HasTreasure(ZALREREN_DungeonCellType[,] cells, int W, int H)
        {
            for (int x = 0; x < W; x++)
                for (int y = 0; y < H; y++)
                    if (cells[x, y] == ZALREREN_DungeonCellType.Treasure) return true;
            return false;
        }

        // ===== 特殊タイルの隣に必ず通路を確保（障害物対策） =====
        private void EnsureAdjacencyForSpecials(ZALREREN_DungeonCellType[,] cells, int W, int H, Vector2Int entrance)
        {
            // All specials are collected before any change, so a wall opened for one special can
            // already satisfy a later one in the loop.
            var specials = new List<Vector2Int>();
            for (int x = 0; x < W; x++)
                for (int y = 0; y < H; y++)
                {
                    var c = cells[x, y];
                    if (c == ZALREREN_DungeonCellType.Upstairs || c == ZALREREN_DungeonCellType.DownStairs ||
                        c == ZALREREN_DungeonCellType.LockedDoor || c == ZALREREN_DungeonCellType.Treasure)
                        specials.Add(new Vector2Int(x, y));
                }

            foreach (var s in specials)
            {
                if (HasAdjacentHall(cells, W, H, s)) continue;

                // Unit step toward the entrance on each axis. For example, s (9,5) with entrance
                // (1,1) gives (-1,-1), so (8,5) and then (9,4) are tried before the fixed four
                // directions. For the entrance itself this is (0,0).
                var outward = new Vector2Int(
                    Mathf.Clamp(entrance.x - s.x, -1, 1),
                    Mathf.Clamp(entrance.y - s.y, -1, 1)
                );
                var candidates = new List<Vector2Int>();
                if (outward.x != 0) candidates.Add(new Vector2Int(s.x + (outward.x > 0 ? 1 : -1), s.y));
                if (outward.y != 0) candidates.Add(new Vector2Int(s.x, s.y + (outward.y > 0 ? 1 : -1)));
                candidates.Add(new Vector2Int(s.x + 1, s.y));
                candidates.Add(new Vector2Int(s.x - 1, s.y));
                candidates.Add(new Vector2Int(s.x, s.y + 1));
                candidates.Add(new Vector2Int(s.x, s.y - 1));

                foreach (var c in candidates)
                {
                    if (!InBounds(c, W, H)) continue;
                    // Only the first in-bounds Wall candidate is opened. If every candidate is out
                    // of bounds or not a wall, the special is left as it is.
                    if (cells[c.x, c.y] == ZALREREN_DungeonCellType.Wall)
                    {
                        cells[c.x, c.y] = ZALREREN_DungeonCellType.Hall;
                        break;
                    }
                }
            }
        }

        private bool HasAdjacentHall(ZALREREN_DungeonCellType[,] cells, int W, int H, Vector2Int s)
        {
            if (s.x + 1 < W && cells[s.x + 1, s.y] == ZALREREN_DungeonCellType.Hall) return true;
            if (s.x - 1 >= 0 && cells[s.x - 1, s.y] == ZALREREN_DungeonCellType.Hall) return true;
            if (s.y + 1 < H && cells[s.x, s.y + 1] == ZALREREN_DungeonCellType.Hall) return true;
            if (s.y - 1 >= 0 && cells[s.x, s.y - 1] == ZALREREN_DungeonCellType.Hall) return true;
            return false;
        }

        private int HallDegree(ZALREREN_DungeonCellType[,] cells, int W, int H, int x, int y)
        {
            int deg = 0;
            // Counts orthogonal Hall neighbours with bounds checks; other tile types, specials
            // included, don't count.
            if (x + 1 < W && cells[x + 1, y] == ZALREREN_DungeonCellType.Hall) deg++;
            if (x - 1 >= 0 && cells[x - 1, y] == ZALREREN_DungeonCellType.Hall) deg++;
            if (y + 1 < H && cells[x, y + 1] == ZALREREN_DungeonCellType.Hall) deg++;
            if (y - 1 >= 0 && cells[x, y - 1] == ZALREREN_DungeonCellType.Hall) deg++;
            return deg;
        }

        // ===== 検証 =====
        private bool ValidateAll(ZALREREN_DungeonCellType[,] cells, int W, int H, Vector2Int entrance)
        {
            bool hasUp = false, hasDown = false, hasTreasure = false, hasLocked = false;
            // If a type appears more than once, down and treasure keep the last position in scan
            // order.
            Vector2Int down = default, treasure = default;
            var lockedPositions = new List<Vector2Int>();

            for (int x = 0; x < W; x++)
                for (int y = 0; y < H; y++)
                {
                    var c = cells[x, y];
                    if (c == ZALREREN_DungeonCellType.Upstairs) hasUp = true;
                    else if (c == ZALREREN_DungeonCellType.DownStairs) { hasDown = true; down = new Vector2Int(x, y); }
                    else if (c == ZALREREN_DungeonCellType.Treasure) { hasTreasure = true; treasure = new Vector2Int(x, y); }
                    else if (c == ZALREREN_DungeonCellType.LockedDoor) { hasLocked = true; lockedPositions.Add(new Vector2Int(x, y)); }
                }

            if (!hasUp || !hasDown) return false;
            // A locked door without any treasure on the map fails.
            if (hasLocked && !hasTreasure) return false;

            if (hasLocked && hasTreasure)
            {
                // 入口（ドア通過不可）から宝箱に隣接する通路へ到達できるか
                var reachNoDoor = BFSReachableIgnoringLocked(cells, W, H, entrance);
                // The search never enters the treasure itself, so the test is whether a reachable
                // Hall touches it.
                if (!HasAdjacentReachableHall(reachNoDoor, cells, W, H, treasure)) return false;
            }

            // 入口から（ドア通過不可で）出口に隣接する通路へ到達できるか
            var reachForKey = BFSReachableIgnoringLocked(cells, W, H, entrance);
            // The exit must be reachable the same way, without crossing a locked door; maps
            // without a door still get this check.
            if (!HasAdjacentReachableHall(reachForKey, cells, W, H, down)) return false;

            // ロック扉の少なくとも1つに、入口から到達できる隣接通路があるか
            if (hasLocked)
            {
                // At least one locked door must touch a Hall reachable from the entrance.
                bool doorReachable = false;
                foreach (var lp in lockedPositions)
                {
                    if (HasAdjacentReachableHall(reachForKey, cells, W, H, lp))
                    {
                        doorReachable = true;
                        break;
                    }
                }
                if (!doorReachable) return false;
            }

            return true;
        }

        private bool[,] BFSReachableIgnoringLocked(ZALREREN_DungeonCellType[,] cells, int W, int H, Vector2Int from)
        {
            var seen = new bool[W, H];
            var q = new Queue<Vector2Int>();
            // The start cell is marked even when it is Upstairs, so the search can leave it.
            q.Enqueue(from); seen[from.x, from.y] = true;

            Vector2Int[] dirs = { Vector2Int.up, Vector2Int.down, Vector2Int.left, Vector2Int.right };
            while (q.Count > 0)
            {
                var c = q.Dequeue();
                foreach (var d in dirs)
                {
                    var n = c + d;
                    if (!InBounds(n, W, H) || seen[n.x, n.y]) continue;

                    var t = cells[n.x, n.y];
                    if (t == ZALREREN_DungeonCellType.Wall || t == ZALREREN_DungeonCellType.LockedDoor) continue;
                    // Treasure, stairs and Door are never entered or marked, so they end paths: in
                    // a row Hall, Treasure, Hall, only the first Hall is reached from the left.
                    // Hall and any other type are walked through.
                    if (t != ZALREREN_DungeonCellType.Treasure && t != ZALREREN_DungeonCellType.Upstairs &&
                        t != ZALREREN_DungeonCellType.DownStairs && t != ZALREREN_DungeonCellType.Door)
                    {
                        seen[n.x, n.y] = true; q.Enqueue(n);
                    }
                }
            }
            return seen;
        }

        private bool HasAdjacentReachableHall(bool[,] seen, ZALREREN_DungeonCellType[,] cells, int W, int H, Vector2Int target)
        {
            foreach (var d in new[] { Vector2Int.up, Vector2Int.down, Vector2Int.left, Vector2Int.right })
            {
                var p = target + d;
                if (!InBounds(p, W, H)) continue;
                if (cells[p.x, p.y] != ZALREREN_DungeonCellType.Hall) continue;
                // True when some orthogonal neighbour of target is a Hall that the given search
                // reached.
                if (seen[p.x, p.y]) return true;
            }
            return false;
        }

        // ===== 入口接続（スポーン付近のみ） =====
        private void EnsureEntranceConnection(ZALREREN_DungeonCellType[,] cells, int W, int H, List<ZALREREN_Room> rooms, Vector2Int entrance, System.Random rng)
        {
            // ここでは最短の部屋へ向けて入口から少し伸ばす
            int best = int.MaxValue; Vector2Int bestC = default;
            for (int i = 0; i < rooms.Count; i++)
            {
                var p = rooms[i].center;
                int d = Mathf.Abs(p.x - entrance.x) + Mathf.Abs(p.y - entrance.y);
                // Picks the nearest room center by Manhattan distance to the entrance; the strict
                // comparison keeps the first room on ties.
                if (d < best) { best = d; bestC = p; }
            }

            // entranceの右を掘ってから部屋へ
            DigCorridor(cells, entrance + Vector2Int.right, bestC);
            // entrance はひとまず Hall（後で Upstairs にする）
            cells[entrance.x, entrance.y] = ZALREREN_DungeonCellType.Hall;
        }

        // ===== Utilities =====
        private static void CarveHall(ZALREREN_DungeonCellType[,] cells, Vector2Int p)
        {
            cells[p.x, p.y] = ZALREREN_DungeonCellType.Hall;
        }

        private static bool IntersectsAny(RectInt r, List<RectInt> list, int margin)
        {
            var e = new RectInt(r.xMin - margin, r.yMin - margin, r.width + margin * 2, r.height + margin * 2);
            foreach (var o in list)
            {
                var oe = new RectInt(o.xMin - margin, o.yMin - margin, o.width + margin * 2, o.height + margin * 2);
                if (e.Overlaps(oe)) return true;
            }
            return false;
        }

        private static int MakeOdd(int v)
        {
            // Odd positive values pass unchanged. Anything at or below 1 that fails the test
            // becomes 1, and even values above 1 drop by one, so 8 becomes 7.
            if (v % 2 == 1) return v;
            return (v <= 1) ? 1 : (v - 1);
        }

        private static bool InBounds(Vector2Int p, int W, int H)
        {
            return p.x >= 0 && p.y >= 0 && p.x < W && p.y < H;
        }

        private static void Shuffle<T>(IList<T> list, System.Random rng)
        {
            for (int i = 0; i < list.Count; i++)
            {
                // Fisher–Yates shuffle: Next's exclusive bound lets j equal i, so every order is
                // equally likely for a given rng.
                int j = rng.Next(i, list.Count);
                (list[i], list[j]) = (list[j], list[i]);
            }
        }

        // ===== 行き止まりが無い場合に生やす補助 =====
        private Vector2Int? MakeAlcoveNear(ZALREREN_DungeonCellType[,] cells, int W, int H, Vector2Int basePos)
        {
            foreach (var d in new[] { Vector2Int.up, Vector2Int.down, Vector2Int.left, Vector2Int.right })
            {
                var p = basePos + d;
                if (!InBounds(p, W, H)) continue;
                // Opens the first Wall neighbour in up (+y), down, left, right order and returns
                // it. Returns null when basePos is surrounded by non-walls or by the grid edge.
                if (cells[p.x, p.y] != ZALREREN_DungeonCellType.Wall) continue;

                cells[p.x, p.y] = ZALREREN_DungeonCellType.Hall;
                return p;
            }
            return null;
        }
    }
}
