/*
 * Generates floor layouts in two stages: rooms first claim whole cells of a grid, then Build
 * carves those rooms and their links into a tile map. Generate retries a freshly seeded
 * TryGenerate. It grows a start, a chain of fights ending in the boss, branch fights, leaf special
 * rooms, a sealed secret and at most one vault, and rejects layouts that break the depth or
 * reachability rules. Hops counts room distance over open links only, so sealed rooms stay out of
 * every depth rule until OpenSecret floors their doorway. Town, Outskirts and Tutorial build fixed
 * layouts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rogue.Sim
{
    /// <summary>
    /// Lays floors out on an 8x7 grid of 20×16-tile cells. A room owns whole cells and is
    /// carved into its own shape inside them.
    /// </summary>
    public static class FloorGen
    {
        /// <summary>
        /// Cell size in tiles; a generated map is GW*CW by GH*CH, 160 by 112 tiles, and cell (x, y)
        /// covers tiles x*CW to x*CW+19 across and y*CH to y*CH+15 vertically.
        /// </summary>
        public const int CW = 20, CH = 16;
        /// <summary>
        /// Grid size in cells; owner, Free and every cell bounds check use these, so cell
        /// coordinates run 0 to 7 in x and 0 to 6 in y.
        /// </summary>
        public const int GW = 8, GH = 7;

        /// <summary>
        /// The four orthogonal steps; rng.Pick and the first-fit vault search index this array, so
        /// reordering it changes the layout a given seed produces.
        /// </summary>
        static readonly Vector2Int[] Dirs = { Vector2Int.right, Vector2Int.left, Vector2Int.up, Vector2Int.down };

        /// <summary>
        /// The room budget grows by two per stage: stage 0 gives 10 and stage 3 gives 16.
        /// TryGenerate spends what is left on combat rooms.
        /// </summary>
        public static int RoomCount(int stage) { return 10 + 2 * stage; }

        public static FloorMap Generate(ulong seed, int floor, Biome biome,
                                        bool extraChest = false, bool extraShop = false, bool extraShrine = false, bool encounter = true)
        {
            // Each attempt reseeds rather than continuing one stream, so a given seed, floor and
            // biome always reach the same first successful attempt and the same map.
            for (int attempt = 0; attempt < 200; attempt++)
            {
                // Because ^ binds looser than *, floor+1, biome and attempt are each scaled by
                // their own constant before being XORed in. Floor is offset by one so floor 0
                // still changes the mix, while attempt 0 adds nothing.
                var m = TryGenerate(new Rng(seed ^ (ulong)(floor + 1) * 0xA24BAED4963EE407UL ^ (ulong)biome * 0x9E3779B1UL ^ (ulong)attempt * 7919UL), floor, biome, extraChest, extraShop, extraShrine, encounter);
                if (m != null) return m;
            }
            // Reached only when TryGenerate returned null for all 200 seeds.
            throw new Exception("FloorGen failed");
        }

        /// <summary>
        /// Returns an index into Footprints. Bosses always take the 2x2 square and every non-combat
        /// room one cell. Combat weights are: single 46, horizontal pair 14, vertical pair 14,
        /// square 50*big and L 100*big, with big rising 0.05 per stage. At stage 0 big is 0.12,
        /// giving weights of 6 and 12 out of a total of 92, so an L comes up about one time in
        /// eight.
        /// </summary>
        static int PickFootprint(Rng rng, RoomType t, int stage)
        {
            if (t == RoomType.Boss) return 3;
            if (t != RoomType.Combat) return 0;
            float big = 0.12f + stage * 0.05f;
            int pick = rng.Weighted(new[] { 46f, 14f, 14f, 100f * big * 0.5f, 100f * big });
            // Weighted pick 4 stands for all L shapes; a second draw chooses which L footprint,
            // from index 4 on.
            return pick >= 4 ? 4 + rng.Range(0, 4) : pick;
        }

        /// <summary>
        /// Picks a silhouette from per-biome weights whose positions follow the RoomShape values,
        /// so a zero weight rules that shape out for the biome. Bosses skip the draw and get
        /// BossShape.
        /// </summary>
        static RoomShape PickShape(Rng rng, RoomType t, Biome b, int footprint)
        {
            if (t == RoomType.Boss) return BossShape;
            float[] w;
            switch (b)
            {
                case Biome.Desert:     w = new[] { 15f, 20f, 25f, 40f }; break;
                case Biome.Town:       w = new[] { 45f, 40f, 15f,  0f }; break;
                case Biome.Mine:       w = new[] {  0f, 10f, 20f, 70f }; break;
                case Biome.Forest:     w = new[] {  0f, 10f, 40f, 50f }; break;
                case Biome.Canyon:     w = new[] {  0f, 20f, 20f, 60f }; break;
                case Biome.Plantation: w = new[] { 35f, 35f, 30f,  0f }; break;
                case Biome.Bayou:      w = new[] {  0f,  5f, 40f, 55f }; break;
                case Biome.City:       w = new[] { 45f, 50f,  5f,  0f }; break;
                default:               w = new[] { 35f, 45f, 20f,  0f }; break;
            }
            var shape = (RoomShape)rng.Weighted(w);
            // Round survives only on footprint 0 (one cell) and 3 (the square); pairs and Ls that
            // draw it get Chamfer instead, after the weighted draw has already been taken.
            if (shape == RoomShape.Round && footprint != 0 && footprint != 3) shape = RoomShape.Chamfer;
            return shape;
        }

        /// <summary>
        /// Builds one candidate layout from rng and returns null on any placement failure or rule
        /// breach, so Generate can retry with another seed. The stage argument receives Generate's
        /// floor number.
        /// </summary>
        static FloorMap TryGenerate(Rng rng, int stage, Biome biome,
                                    bool extraChest, bool extraShop, bool extraShrine, bool encounter)
        {
            // The map spans the whole grid in tiles; rooms are placed on cells first and become
            // tiles only in Build.
            var m = new FloorMap { w = GW * CW, h = GH * CH, biome = biome, gridW = GW, gridH = GH };
            // owner[x, y] holds the id of the room claiming a cell, or -1 while the cell is free.
            // A vault also claims the empty cell between itself and its parent.
            var owner = new int[GW, GH];
            for (int x = 0; x < GW; x++)
                for (int y = 0; y < GH; y++) owner[x, y] = -1;
            // Cells outside the grid count as taken, so every placement stays inside the 8 by 7
            // grid.
            bool Free(Vector2Int c) { return c.x >= 0 && c.y >= 0 && c.x < GW && c.y < GH && owner[c.x, c.y] < 0; }

            int budget = RoomCount(stage);
            var needs = new List<RoomType> { RoomType.Treasure, RoomType.Treasure, RoomType.Shop };
            if (encounter) needs.Add(RoomType.Encounter);
            if (extraChest) needs.Add(RoomType.Treasure);
            if (extraShop) needs.Add(RoomType.Shop);
            if (extraShrine) needs.Add(RoomType.Encounter);
            // Combat rooms left after subtracting two and the special-room count, never fewer than
            // one. Example: stage 0 with only the default encounter has 4 needs, so 10 - 2 - 4 = 4
            // regulars. The secret and the vault are not part of this budget.
            int regulars = Mathf.Max(1, budget - 2 - needs.Count);
            // About 60% of the fights form the chain to the boss, with at least one. With 4
            // regulars, 2.4 rounds to a spine of 2, leaving 2 fights to branch off.
            int spine = Mathf.Max(1, Mathf.RoundToInt(regulars * 0.6f));

            // Places one room of the given type beside parent, or anywhere for the root, trying up
            // to 40 random placements and returning null if none fits. On success it claims the
            // cells in owner, appends the room with id equal to its list index, and records a link
            // from a parent cell to the touching cell. Secret links are sealed and left out of
            // both adjacency lists, so Hops and BeforeBoss never pass through them.
            Room Add(RoomType type, Room parent, bool leafOnly = false)
            {
                for (int attempt = 0; attempt < 40; attempt++)
                {
                    // Secret rooms are always a single cell.
                    int fp = type == RoomType.Secret ? 0 : PickFootprint(rng, type, stage);
                    var shape = Footprints[fp];
                    Vector2Int start, next;
                    // The root takes a random cell from column 1 and row 1 upward, and its start
                    // value is unused because no link is made. Any other room is seeded on a cell
                    // beside a random cell of its parent.
                    if (parent == null) { start = Vector2Int.zero; next = new Vector2Int(rng.Range(1, GW - 1), rng.Range(1, GH - 1)); }
                    else { start = rng.Pick(parent.cells); next = start + rng.Pick(Dirs); }
                    if (!Free(next)) continue;

                    // A random cell of the footprint is pinned to next, so the room can extend in
                    // any direction from the cell that touches the parent. Every shifted cell must
                    // be free or the attempt is dropped.
                    var anchor = rng.Pick(shape);
                    var cells = new List<Vector2Int>();
                    bool ok = true;
                    foreach (var c in shape)
                    {
                        var p = next + c - anchor;
                        if (!Free(p)) { ok = false; break; }
                        cells.Add(p);
                    }
                    if (!ok) continue;

                    // Leaf rooms may touch only their parent: any cell orthogonally next to
                    // another room's cell rejects the placement. With no parent the compared id is
                    // -9, so any neighbour at all rejects.
                    if (leafOnly)
                    {
                        foreach (var cell in cells)
                            foreach (var d in Dirs)
                            {
                                var n = cell + d;
                                if (n.x < 0 || n.y < 0 || n.x >= GW || n.y >= GH) continue;
                                if (owner[n.x, n.y] >= 0 && owner[n.x, n.y] != (parent != null ? parent.id : -9) && !cells.Contains(n)) ok = false;
                            }
                        if (!ok) continue;
                    }

                    // Ids are list indices; Hops, Build, CarveLink and OpenSecret index m.rooms by
                    // id, so rooms are only ever appended.
                    var r = new Room { id = m.rooms.Count, type = type, map = m, cells = cells, secret = type == RoomType.Secret };
                    // Secret rooms take their shape straight from rng.Range(0, 4), ignoring the
                    // biome weights and the Round restriction.
                    r.shape = type == RoomType.Secret ? (RoomShape)rng.Range(0, 4) : PickShape(rng, type, biome, fp);
                    foreach (var c in cells) owner[c.x, c.y] = r.id;
                    m.rooms.Add(r);
                    if (parent != null)
                    {
                        // cellA and cellB are the adjacent cells the corridor joins; CarveLink
                        // later runs it between their centres.
                        m.links.Add(new Link { a = parent.id, b = r.id, cellA = start, cellB = next, sealedShut = r.secret });
                        if (!r.secret) { parent.links.Add(r.id); r.links.Add(parent.id); }
                    }
                    return r;
                }
                return null;
            }

            // ---- Start, a spine of fights and the boss at its end, while the grid is empty ----
            var start0 = Add(RoomType.Start, null);
            if (start0 == null) return null;

            var cur = start0;
            var path = new List<Room> { start0 };
            // Each fight hangs off the previous one, giving a chain in which the i-th fight sits i
            // links from the start.
            for (int i = 0; i < spine; i++)
            {
                cur = Add(RoomType.Combat, cur);
                if (cur == null) return null;
                path.Add(cur);
            }
            // The boss is a leaf off the last fight. No later step picks the boss as a parent, so
            // this stays its only open link and its depth is spine + 1.
            var boss = Add(RoomType.Boss, cur, leafOnly: true);
            if (boss == null) return null;
            // Equals the boss's hop count from the start, since path holds the start plus the
            // spine fights.
            int bossDepth = path.Count;

            // Rooms at least two steps short of the boss, counted from the start
            List<Room> BeforeBoss(List<Room> rooms)
            {
                // Hops is recomputed on each check, so the list includes rooms added since the
                // last call. A child of any listed room sits at most bossDepth - 1 hops out, still
                // short of the boss. The start is at depth 0 and bossDepth is at least 2, so the
                // list is never empty.
                var list = new List<Room>();
                foreach (var r in rooms) if (Hops(m, start0)[r.id] <= bossDepth - 2) list.Add(r);
                return list;
            }

            // The remaining fights branch off rooms well short of the boss
            var all = new List<Room>(path);
            // The remaining regulars branch off any qualifying room, earlier branches included, so
            // branches can chain while they stay at least two hops short of the boss.
            for (int i = 0; i < regulars - spine; i++)
            {
                var r = Add(RoomType.Combat, rng.Pick(BeforeBoss(all)));
                if (r == null) return null;
                all.Add(r);
            }

            // Special rooms in random order, treasure rooms last.
            rng.Shuffle(needs);
            // Sorts every Treasure after the other specials, so the chest scoring below sees all
            // the other rooms already placed.
            needs.Sort((x, y) => (x == RoomType.Treasure ? 1 : 0).CompareTo(y == RoomType.Treasure ? 1 : 0));
            var chestRooms = new List<Room>();
            foreach (var type in needs)
            {
                Room r = null;
                if (type == RoomType.Treasure)
                {
                    // Furthest from the boss and from the other chests first.
                    var fromBoss = Hops(m, boss);
                    // Distance from the boss counts double and distance to each chest already
                    // placed counts triple. A room 3 hops from the boss and 4 from one earlier
                    // chest scores 6 + 12 = 18.
                    int Score(Room h) { int s = fromBoss[h.id] * 2; foreach (var c in chestRooms) s += Hops(m, c)[h.id] * 3; return s; }
                    var ranked = BeforeBoss(all);
                    // Highest score first; each candidate gets three leaf placement tries before
                    // the next one is tried.
                    ranked.Sort((x, y) => Score(y).CompareTo(Score(x)));
                    for (int i = 0; i < ranked.Count && r == null; i++)
                        for (int t = 0; t < 3 && r == null; t++) r = Add(type, ranked[i], leafOnly: true);
                    if (r != null) chestRooms.Add(r);
                }
                // Runs for every type. Non-treasure rooms go on random qualifying parents, and a
                // treasure that failed on every ranked parent gets the same 12 random tries before
                // the layout is given up.
                var spots = BeforeBoss(all);
                for (int t = 0; t < 12 && r == null; t++) r = Add(type, rng.Pick(spots), leafOnly: true);
                if (r == null) return null;
            }

            // A secret off a middle room, sealed behind cracked stone; failing that, off the start.
            Room secret = null;
            var mids = new List<Room>();
            // Special leaves placed above count too, so the secret can hang off a shop or chest
            // room as long as it is two or more hops short of the boss.
            foreach (var r in m.rooms) if (r.type != RoomType.Boss && r.type != RoomType.Start && Hops(m, start0)[r.id] <= bossDepth - 2) mids.Add(r);
            if (mids.Count == 0) mids.Add(start0);
            // The first 15 tries insist on a leaf position; the next 15 accept a secret that
            // touches other rooms.
            for (int t = 0; t < 30 && secret == null; t++) secret = Add(RoomType.Secret, rng.Pick(mids), leafOnly: t < 15);
            for (int t = 0; t < 10 && secret == null; t++) secret = Add(RoomType.Secret, start0, leafOnly: false);   // off something, anything, rather than not having one
            if (secret == null) return null;

            // A vault: one cell two steps out from a middle room, the cell between left empty
            // but taken, sealed shut. At most one per floor.
            {
                // A separate generator, seeded from room count, stage and biome, runs the vault
                // search. The vault also carves with its own generator in Build, so the main rng
                // stream is the same whether or not a vault fits.
                var rng2 = new Rng((ulong)(m.rooms.Count * 7919 + stage * 104729 + (int)biome * 31 + 0x3039));
                var pool = new List<Room>();
                // Open rooms other than the start and boss, at least two hops short of the boss;
                // the secret placed above is excluded.
                foreach (var r in m.rooms) if (r.type != RoomType.Boss && r.type != RoomType.Start && !r.secret && Hops(m, start0)[r.id] <= bossDepth - 2) pool.Add(r);
                rng2.Shuffle(pool);
                Room vault = null;
                foreach (var parent in pool)
                {
                    foreach (var c in parent.cells)
                    {
                        foreach (var d in Dirs)
                        {
                            // away is the gap cell and far the vault's own cell, and both must be
                            // free; unlike Add, nothing checks the vault for touching other rooms.
                            var away = c + d; var far = c + d * 2;
                            if (!Free(away) || !Free(far)) continue;
                            vault = new Room { id = m.rooms.Count, type = RoomType.Secret, map = m, cells = new List<Vector2Int> { far }, secret = true, vault = true, shape = RoomShape.Round };
                            // Both cells are claimed in owner, but only far is among the room's
                            // cells, so Carve floors only far and the corridor crosses the empty
                            // cell.
                            owner[away.x, away.y] = vault.id; owner[far.x, far.y] = vault.id; m.rooms.Add(vault);
                            // The link spans two cells, which CarveLink handles by walking twice
                            // the cell span. Like every secret link, it is sealed and kept out of
                            // the adjacency lists.
                            m.links.Add(new Link { a = parent.id, b = vault.id, cellA = c, cellB = far, sealedShut = true, vault = true });
                            break;
                        }
                        if (vault != null) break;
                    }
                    if (vault != null) break;
                }
            }
            m.start = start0.id;
            m.boss = boss.id;

            // Every open room must be strictly closer to the start than the boss; secrets are
            // skipped, since their depth reads 99. Any breach discards the whole layout.
            var depth = Hops(m, start0);
            foreach (var r in m.rooms)
                if (r != boss && !r.secret && depth[r.id] >= depth[boss.id]) return null;

            // Tiles are carved before encounter names are picked, so carving takes its draws from
            // rng first.
            Build(m, rng);

            // Every encounter is a different room. Spread them out so a floor with two of them has
            // two different games, not one played twice.
            foreach (var r in m.rooms)
                if (r.type == RoomType.Encounter)
                {
                    // Names already assigned are struck out, so each encounter on a floor gets a
                    // different one. needs holds at most two encounters, well within the thirteen
                    // names.
                    var taken = new List<string> { "camp", "smith", "gallery", "monte", "board", "pan", "doctor", "peddler", "prospector", "widow", "highcard", "challenge", "casino" };
                    foreach (var x in m.rooms) if (x.encounter != null) taken.Remove(x.encounter);
                    r.encounter = rng.Pick(taken);
                }

            // Every open room must be reachable on foot, and no secret may be.
            if (!Connected(m)) return null;
            return m;
        }

        /// <summary>
        /// Breadth-first hop counts from one room over the adjacency lists, indexed by room id.
        /// Rooms with no open route, such as sealed secrets and the vault, keep 99.
        /// </summary>
        static int[] Hops(FloorMap m, Room from)
        {
            var d = new int[m.rooms.Count];
            for (int i = 0; i < d.Length; i++) d[i] = 99;
            var queue = new Queue<int>();
            d[from.id] = 0; queue.Enqueue(from.id);
            while (queue.Count > 0)
            {
                int id = queue.Dequeue();
                foreach (int n in m.rooms[id].links)
                    if (d[n] > d[id] + 1) { d[n] = d[id] + 1; queue.Enqueue(n); }
            }
            return d;
        }

        /// <summary>
        /// Turns placed rooms and links into tiles. The order matters: corridors fill only Void
        /// tiles left after every room is carved, and walls are drawn before sealed doorways are
        /// marked.
        /// </summary>
        static void Build(FloorMap m, Rng rng)
        {
            m.tiles = new Tile[m.w * m.h];
            m.roomOf = new short[m.w * m.h];
            for (int i = 0; i < m.roomOf.Length; i++) m.roomOf[i] = -1;

            // The vault carves with a fixed generator, keeping its inset draws out of the shared
            // stream.
            foreach (var r in m.rooms) Carve(m, r, r.vault ? new Rng(977) : rng);
            foreach (var l in m.links) CarveLink(m, l);
            Walls(m);
            // Sealed doorway tiles were left Void by CarveLink and walled by Walls; they end as
            // Cracked, which keeps them out of Connected's flood until OpenSecret floors them.
            foreach (var l in m.links)
                if (l.sealedShut) foreach (var t in l.tiles) m.Set(t.x, t.y, Tile.Cracked);
        }

        /// <summary>
        /// Any Void tile with Floor among its eight neighbours becomes Wall, giving every floor
        /// region a one-tile rim that includes diagonals. Walls are written during the scan, but
        /// only Floor counts as near, so they never spread.
        /// </summary>
        static void Walls(FloorMap m)
        {
            for (int y = 0; y < m.h; y++)
                for (int x = 0; x < m.w; x++)
                    if (m.Get(x, y) == Tile.Void)
                    {
                        bool near = false;
                        for (int dy = -1; dy <= 1 && !near; dy++)
                            for (int dx = -1; dx <= 1 && !near; dx++)
                                if (m.Get(x + dx, y + dy) == Tile.Floor) near = true;
                        if (near) m.tiles[y * m.w + x] = Tile.Wall;
                    }
        }

        /// <summary>
        /// The place you go between runs: a street and the lots round it, all laid out by hand.
        /// </summary>
        public static FloorMap Town()
        {
            // A fixed 272 by 192 map, larger than a generated one, though it records the usual
            // grid size.
            var m = new FloorMap { w = 272, h = 192, biome = Biome.Town, gridW = GW, gridH = GH };
            Room Rect(RectInt rc, string inside)
            {
                // Each lot is one Start-typed room, marked cleared, visited and discovered, whose
                // rect is filled exactly with no silhouette carving.
                var r = new Room { id = m.rooms.Count, type = RoomType.Start, map = m, shape = RoomShape.Rect, interior = inside, cleared = true, visited = true, discovered = true };
                // Its single cell is the grid cell holding the rect's minimum corner.
                r.cells.Add(new Vector2Int(rc.x / CW, rc.y / CH));
                for (int y = rc.yMin; y < rc.yMax; y++)
                    for (int x = rc.xMin; x < rc.xMax; x++) { m.Set(x, y, Tile.Floor); m.roomOf[y * m.w + x] = (short)r.id; }
                // Front door onto the street
                if (inside != null) for (int x = rc.xMin + rc.width / 2 - 1; x <= rc.xMin + rc.width / 2; x++) { m.Set(x, rc.yMin - 1, Tile.Floor); m.roomOf[(rc.yMin - 1) * m.w + x] = (short)r.id; }
                r.rect = rc;
                // cellRect here is the rect grown by two tiles on every side, not whole cells as
                // in Carve.
                r.cellRect = new RectInt(rc.x - 2, rc.y - 2, rc.width + 4, rc.height + 4);
                r.area = rc.width * rc.height;
                r.center = new Vector2(rc.x + rc.width * 0.5f, rc.y + rc.height * 0.5f);
                m.rooms.Add(r);
                return r;
            }
            m.tiles = new Tile[m.w * m.h]; m.roomOf = new short[m.w * m.h];
            for (int i = 0; i < m.roomOf.Length; i++) m.roomOf[i] = -1;

            // The street is created first, so it gets id 0, which start and boss point at below;
            // its centre is replaced by the town start point.
            Rect(Rogue.Sim.Town.Street, null).center = Rogue.Sim.Town.TownStart;
            foreach (var l in Rogue.Sim.Town.Lots) Rect(l.inside, l.id);

            // A wall inside the sheriff's lot, seven tiles in from its east edge, running from
            // six tiles above its bottom to its top.
            var s = Rogue.Sim.Town.LotOf("sheriff").inside;
            // For a lot spanning x 100 to 119 (xMax 120), the wall runs at x 113. roomOf is reset
            // so the wall tiles belong to no room.
            for (int y2 = s.yMin + 6; y2 < s.yMax; y2++) { m.Set(s.xMax - 7, y2, Tile.Wall); m.roomOf[y2 * m.w + s.xMax - 7] = -1; }

            m.start = 0; m.boss = 0;
            // Walls runs after every floor and front-door tile is in, so it rings them all at
            // once.
            Walls(m);
            return m;
        }

        /// <summary>
        /// A hand-built stage: a two-cell start leading east into a three-by-three boss room,
        /// carved the same way as any generated floor.
        /// </summary>
        public static FloorMap Outskirts(ulong seed)
        {
            Vector2Int C(int x, int y) { return new Vector2Int(x, y); }
            // Only Build draws from this generator, for the Carve insets and the boss's chamfer
            // depth.
            var rng = new Rng(seed ^ 0xF1Aul);
            var m = new FloorMap { w = GW * CW, h = GH * CH, biome = Biome.Desert, gridW = GW, gridH = GH };

            // Explicit insets override the type defaults in Carve. The start's cells (1,3) and
            // (2,3) merge into one wide floor across their shared edge.
            var a = new Room { id = 0, type = RoomType.Start, map = m, shape = RoomShape.Rect, insetX = 8, insetY = 1, cells = new List<Vector2Int> { C(1, 3), C(2, 3) } };
            var b = new Room { id = 1, type = RoomType.Boss, map = m, shape = RoomShape.Chamfer, insetX = 10, insetY = 8, cells = new List<Vector2Int> { C(3, 2), C(4, 2), C(5, 2), C(3, 3), C(4, 3), C(5, 3), C(3, 4), C(4, 4), C(5, 4) } };
            m.rooms.Add(a); m.rooms.Add(b);
            // The only link joins the start's east cell to the middle cell of the boss's west
            // column, and both rooms list each other, so Hops sees it.
            m.links.Add(new Link { a = 0, b = 1, cellA = C(2, 3), cellB = C(3, 3) });
            a.links.Add(1); b.links.Add(0);
            m.start = 0; m.boss = 1;
            Build(m, rng);
            return m;
        }

        /// <summary>
        /// The hand-built tutorial floor: a straight run of rooms from the start to the boss,
        /// with a shop before the boss and a secret off the treasure room.
        /// </summary>
        public static FloorMap Tutorial(ulong seed)
        {
            Vector2Int C(int x, int y) { return new Vector2Int(x, y); }
            var rng = new Rng(seed ^ 0x7074ul);
            var m = new FloorMap { w = GW * CW, h = GH * CH, biome = Biome.Desert, gridW = GW, gridH = GH };

            // R appends a room with the next id. L links two rooms, sealing the link and keeping
            // it out of adjacency when b is secret, matching Add so OpenSecret can later open it.
            Room R(RoomType t, RoomShape shape, Vector2Int[] cells) { var r = new Room { id = m.rooms.Count, type = t, map = m, cells = new List<Vector2Int>(cells), secret = t == RoomType.Secret, shape = shape }; m.rooms.Add(r); return r; }
            void L(Room a, Room b, Vector2Int ca, Vector2Int cb) { m.links.Add(new Link { a = a.id, b = b.id, cellA = ca, cellB = cb, sealedShut = b.secret }); if (!b.secret) { a.links.Add(b.id); b.links.Add(a.id); } }

            var start  = R(RoomType.Start,  RoomShape.Chamfer, new[] { C(0, 3) });
            var breathe = R(RoomType.Combat,   RoomShape.Chamfer, new[] { C(1, 3) });
            var smoke  = R(RoomType.Combat,   RoomShape.Chamfer, new[] { C(2, 3) });
            var raise   = R(RoomType.Treasure, RoomShape.Chamfer, new[] { C(3, 3) });
            var wood    = R(RoomType.Shop,     RoomShape.Rect,    new[] { C(4, 3) });
            var wait    = R(RoomType.Boss,     RoomShape.Round,   new[] { C(5, 3), C(6, 3), C(5, 4), C(6, 4) });
            // The secret sits one row off the treasure cell at (3,3), reached only by the sealed
            // link made last.
            var knock   = R(RoomType.Secret,   RoomShape.Cave,    new[] { C(3, 2) });
            L(start, breathe, C(0, 3), C(1, 3));
            L(breathe, smoke, C(1, 3), C(2, 3));
            L(smoke,  raise,  C(2, 3), C(3, 3));
            L(raise,   wood,   C(3, 3), C(4, 3));
            L(wood,    wait,   C(4, 3), C(5, 3));
            L(raise,   knock,  C(3, 3), C(3, 2));
            m.start = start.id; m.boss = wait.id;

            Build(m, rng);
            return m;
        }

        /// <summary>Bosses use this in place of their box.</summary>
        public static RoomShape BossShape = RoomShape.Round;

        /// <summary>
        /// Turns one room's cells into floor tiles. It builds an inset box per cell joined across
        /// shared edges, protects a cross of corridors through the cell centres, cuts the
        /// silhouette and prunes thin strands. Finally it records area, bounds and centre on the
        /// room.
        /// </summary>
        static void Carve(FloorMap m, Room r, Rng rng)
        {
            // Inset from the cell edges, by room type.
            int inX = r.type == RoomType.Boss ? 7 : r.secret ? rng.Range(5, 8) : r.type == RoomType.Combat ? rng.Range(2, 4) : rng.Range(3, 5);
            int inY = r.type == RoomType.Boss ? 6 : r.secret ? rng.Range(4, 6) : r.type == RoomType.Combat ? rng.Range(2, 4) : 3;
            // Rooms with insets of their own use them.
            if (r.insetX >= 0) { inX = r.insetX; inY = r.insetY; }
            // Comes after the explicit-inset check, so shops ignore room insets.
            if (r.type == RoomType.Shop) { inX = 2; inY = 1; }   // shops fill their cells nearly edge to edge

            // 1) Raw footprint from the cells
            var set = new HashSet<Vector2Int>();
            foreach (var c in r.cells)
            {
                // Min is inclusive and max exclusive: with inX 3, cell x=1 covers tiles 23 to 36.
                int minX = c.x * CW + inX, maxX = (c.x + 1) * CW - inX;
                int minY = c.y * CH + inY, maxY = (c.y + 1) * CH - inY;
                // A same-room neighbour to the right or above stretches this box by inX into the
                // next cell, exactly to where that cell's box begins. Cell x=1 then reaches 42 and
                // cell x=2 starts at 43, so the two merge. The left and lower sides are covered by
                // the neighbour's own stretch.
                if (r.cells.Contains(c + Vector2Int.right)) maxX = (c.x + 1) * CW + inX;
                if (r.cells.Contains(c + Vector2Int.up)) maxY = (c.y + 1) * CH + inY;
                for (int y = minY; y < maxY; y++)
                    for (int x = minX; x < maxX; x++) set.Add(new Vector2Int(x, y));
            }

            // Bounds of it all
            int gx0 = int.MaxValue, gy0 = int.MaxValue, gx1 = int.MinValue, gy1 = int.MinValue;
            // Inclusive bounds of the raw footprint, used by every shape cut.
            foreach (var t in set) { gx0 = Mathf.Min(gx0, t.x); gy0 = Mathf.Min(gy0, t.y); gx1 = Mathf.Max(gx1, t.x); gy1 = Mathf.Max(gy1, t.y); }

            // 2) Always keep a 1-cell corridor through every owned cell's middle, so nothing
            // is ever cut off from its doorway no matter how the silhouette is carved
            var keep = new HashSet<Vector2Int>();
            foreach (var c in r.cells)
            {
                // Centre tile of the cell: cell (2,3) gives (50,56).
                int cx = c.x * CW + CW / 2, cy = c.y * CH + CH / 2;
                for (int dy = -1; dy <= 1; dy++)
                    for (int dx = -1; dx <= 1; dx++) keep.Add(new Vector2Int(cx + dx, cy + dy));
                foreach (var d in Dirs)
                    // Only carve a spoke if something is actually on that side -- a neighbour of
                    // this room in that direction, or a vault link doing the same thing with the
                    // far cell left unowned. Spokes on the outer perimeter are pure wall waste.
                    if (r.cells.Contains(c + d) || m.links.Exists(l => (l.cellA == c && l.cellB == c + d) || (l.cellB == c && l.cellA == c + d) || (l.vault && ((l.cellA == c && l.cellB == c + d * 2) || (l.cellB == c && l.cellA == c + d * 2))) ))
                    {
                        // A spoke is three tiles wide and runs from the centre for half a cell, 10
                        // tiles across or 8 vertically, up to the doorway tile that CarveLink
                        // marks.
                        int reach = d.x != 0 ? CW / 2 : CH / 2;
                        for (int i = 0; i <= reach; i++)
                            for (int dx = -1; dx <= 1; dx++)
                                keep.Add(new Vector2Int(cx + d.x * i + (d.x == 0 ? dx : 0), cy + d.y * i + (d.y == 0 ? dx : 0)));
                    }
            }

            // 3) Shape pass: carve the silhouette itself
            var carved = new HashSet<Vector2Int>(set);
            // Centre and half-extents of the footprint's bounding box, treating each tile as a
            // unit square.
            float cx2 = (gx0 + gx1 + 1) * 0.5f, cy2 = (gy0 + gy1 + 1) * 0.5f;
            float ax = (gx1 - gx0 + 1) * 0.5f, ay = (gy1 - gy0 + 1) * 0.5f;
            RoomShape shape = r.type == RoomType.Shop ? RoomShape.Rect : r.shape;
            switch (shape)
            {
                case RoomShape.Round:
                {
                    // Keeps tiles whose centres lie inside an ellipse 0.35 tile larger than the
                    // box on each axis, so edge-middle tiles survive and the corners are lost.
                    carved.RemoveWhere(t => { float ex = (t.x + 0.5f - cx2) / (ax + 0.35f), ey = (t.y + 0.5f - cy2) / (ay + 0.35f); return ex * ex + ey * ey > 1f; });
                    break;
                }
                case RoomShape.Chamfer:
                {
                    // Every corner angled off the same way, by enough to mean it
                    int k = rng.Range(2, 5);
                    // Removes tiles within Manhattan distance k of any box corner; with k = 3 that
                    // is six tiles per corner.
                    carved.RemoveWhere(t => { int dx2 = t.x - gx0, dx3 = gx1 - t.x, dy2 = t.y - gy0, dy3 = gy1 - t.y; return dx2 + dy2 < k || dx3 + dy2 < k || dx2 + dy3 < k || dx3 + dy3 < k; });
                    break;
                }
                case RoomShape.Cave:
                {
                    // Edge tiles bitten away at random, deeper bites rarer, then two smoothing
                    // passes and the corners cut
                    var bites = new List<Vector2Int>();
                    foreach (var t in set)
                    {
                        int depth = 99;
                        // Depth is 1 when an orthogonal neighbour lies outside the raw footprint,
                        // or 2 when the tile two steps away does; otherwise it stays 99 and the
                        // tile is never bitten.
                        for (int r2 = 1; r2 <= 2 && depth == 99; r2++) foreach (var d in Dirs) if (!set.Contains(t + d * r2)) { depth = r2; break; }
                        // Outer edge tiles are bitten half the time and second-row tiles 22% of
                        // the time.
                        if (depth <= 2 && rng.Chance(depth == 1 ? 0.5f : 0.22f)) bites.Add(t);
                    }
                    foreach (var t in bites) carved.Remove(t);
                    // Each smoothing pass rebuilds the shape from the raw footprint: a tile stays
                    // or returns when at least 5 of the 9 tiles in its 3x3 block, itself included,
                    // are carved. This refills lone bites and erodes thin bits.
                    for (int i = 0; i < 2; i++)
                    {
                        var grown = new HashSet<Vector2Int>();
                        foreach (var t in set)
                        {
                            int f = 0;
                            for (int dy = -1; dy <= 1; dy++) for (int dx = -1; dx <= 1; dx++) if (carved.Contains(new Vector2Int(t.x + dx, t.y + dy))) f++;
                            if (f >= 5) grown.Add(t);
                        }
                        carved = grown;
                    }
                    // Then cuts the corner tile and its two edge neighbours at each box corner,
                    // Manhattan distance under 2.
                    carved.RemoveWhere(t => { int a = t.x - gx0, b = gx1 - t.x, c = t.y - gy0, d = gy1 - t.y; return a + c < 2 || b + c < 2 || a + d < 2 || b + d < 2; });
                    break;
                }
            }
            // Keep tiles come back only where the raw footprint has them, so a spoke toward
            // another room's cell stops at the inset edge and the corridor bridges the rest.
            foreach (var t in keep) if (set.Contains(t)) carved.Add(t);   // guarantee stands

            // Drop floor tiles with no neighbour on either side horizontally or vertically,
            // until none are left
            bool changed = true;
            // Drops every non-keep tile that lacks a floor neighbour left or right, or lacks one
            // above or below. Removals can expose new strands, so passes repeat until one changes
            // nothing.
            while (changed)
            {
                changed = false;
                var drop = new List<Vector2Int>();
                foreach (var t in carved)
                {
                    if (keep.Contains(t)) continue;
                    bool h = carved.Contains(t + Vector2Int.left) || carved.Contains(t + Vector2Int.right);
                    bool v = carved.Contains(t + Vector2Int.up) || carved.Contains(t + Vector2Int.down);
                    if (!h || !v) drop.Add(t);
                }
                foreach (var t in drop) { carved.Remove(t); changed = true; }
            }

            // 4) Commit
            gx0 = int.MaxValue; gy0 = int.MaxValue; gx1 = int.MinValue; gy1 = int.MinValue;
            // Bounds are recomputed from what survived, so rect is the carved extent while
            // cellRect covers the whole owned cells.
            foreach (var t in carved)
            {
                m.Set(t.x, t.y, Tile.Floor); m.roomOf[t.y * m.w + t.x] = (short)r.id;
                gx0 = Mathf.Min(gx0, t.x); gy0 = Mathf.Min(gy0, t.y); gx1 = Mathf.Max(gx1, t.x); gy1 = Mathf.Max(gy1, t.y);
            }
            r.area = carved.Count;
            r.rect = new RectInt(gx0, gy0, gx1 - gx0 + 1, gy1 - gy0 + 1);
            int cgx0 = int.MaxValue, cgy0 = int.MaxValue, cgx1 = int.MinValue, cgy1 = int.MinValue;
            foreach (var t in r.cells) { cgx0 = Mathf.Min(cgx0, t.x); cgy0 = Mathf.Min(cgy0, t.y); cgx1 = Mathf.Max(cgx1, t.x); cgy1 = Mathf.Max(cgy1, t.y); }
            // cellRect is in tiles: a room on cells x 3 to 5 and y 2 to 4 gets x 60, y 32, width
            // 60 and height 48.
            r.cellRect = new RectInt(cgx0 * CW, cgy0 * CH, (cgx1 - cgx0 + 1) * CW, (cgy1 - cgy0 + 1) * CH);

            // Centre lands on floor
            var bb = new Vector2(r.rect.x + r.rect.width * 0.5f, r.rect.y + r.rect.height * 0.5f);
            // The box centre is used only when its tile is floor. Otherwise, and for every
            // three-cell room, the first listed cell's centre is used, which the keep block floors
            // whenever it lies inside the raw footprint. Connected later tests this point.
            r.center = carved.Contains(new Vector2Int(Mathf.FloorToInt(bb.x), Mathf.FloorToInt(bb.y)))
                       && r.cells.Count != 3   // three-cell rooms are Ls: they take their first cell's centre
                       ? bb : new Vector2(r.cells[0].x * CW + CW * 0.5f, r.cells[0].y * CH + CH * 0.5f);
        }

        /// <summary>
        /// Cuts a three-wide corridor from cellA's centre to cellB's centre, turning only Void into
        /// Floor so room floor is left alone. The doorway row sits half a cell from cellA's centre:
        /// from a centre at x 50, the doorway is at x 60. Sealed links leave their doorway Void and
        /// record its three tiles for Build and OpenSecret.
        /// </summary>
        static void CarveLink(FloorMap m, Link l)
        {
            var pa = new Vector2Int(l.cellA.x * CW + CW / 2, l.cellA.y * CH + CH / 2);
            // steps is 1 for neighbouring cells and 2 for a vault link. Dividing gives a unit
            // direction, and the walk covers span * steps tiles, centre to centre.
            var dir = l.cellB - l.cellA; int steps = Mathf.Max(Mathf.Abs(dir.x), Mathf.Abs(dir.y));
            dir = new Vector2Int(dir.x / steps, dir.y / steps);
            int span = dir.x != 0 ? CW : CH;
            var tiles = new List<Vector2Int>();
            for (int i = 0; i <= span * steps; i++)
            {
                for (int spread = -1; spread <= 1; spread++)
                {
                    var t = new Vector2Int(pa.x + dir.x * i + (dir.x == 0 ? spread : 0), pa.y + dir.y * i + (dir.y == 0 ? spread : 0));
                    bool doorway = i == span / 2;
                    if (doorway) tiles.Add(t);
                    if (doorway && l.sealedShut) continue;
                    if (m.Get(t.x, t.y) == Tile.Void) m.Set(t.x, t.y, Tile.Floor);
                }
            }
            l.tiles = tiles.ToArray();
            // Open doorways go into both rooms' door lists.
            if (!l.sealedShut) { m.rooms[l.a].doors.AddRange(tiles); m.rooms[l.b].doors.AddRange(tiles); }
        }

        /// <summary>
        /// Rejects a layout whose tiles let the start reach a secret, or fail to reach an open
        /// room.
        /// </summary>
        static bool Connected(FloorMap m)
        {
            // Flood the floor from the start room's centre
            var centre = m.rooms[m.start].center;
            var from = new Vector2Int(Mathf.FloorToInt(centre.x), Mathf.FloorToInt(centre.y));
            var seen = new HashSet<int>();
            var q = new Queue<Vector2Int>();
            q.Enqueue(from); seen.Add(from.y * m.w + from.x);
            while (q.Count > 0)
            {
                var p = q.Dequeue();
                foreach (var d in Dirs)
                {
                    var n = p + d; int k = n.y * m.w + n.x;
                    if (m.Get(n.x, n.y) == Tile.Floor && !seen.Contains(k)) { seen.Add(k); q.Enqueue(n); }
                }
            }
            foreach (var r in m.rooms)
            {
                var c = new Vector2Int(Mathf.FloorToInt(r.center.x), Mathf.FloorToInt(r.center.y));
                bool reach = seen.Contains(c.y * m.w + c.x);
                // Each open room's centre must be reached and no secret's may be, and every centre
                // tile must itself be floor.
                if (r.secret ? reach : !reach) return false;
                if (m.Get(c.x, c.y) != Tile.Floor) return false;
            }
            return true;
        }

        /// <summary>
        /// Opens a sealed link: its doorway tiles become Floor, the rooms join each other's
        /// adjacency so Hops now reaches the secret, and the secret is flagged opened and
        /// discovered. Returns null for a link that is already open. It takes l.b as the secret,
        /// which holds for every sealed link built here.
        /// </summary>
        public static Room OpenSecret(FloorMap m, Link l)
        {
            if (!l.sealedShut) return null;
            l.sealedShut = false;
            foreach (var t in l.tiles) m.Set(t.x, t.y, Tile.Floor);
            var parent = m.rooms[l.a]; var secret = m.rooms[l.b];
            parent.links.Add(secret.id); secret.links.Add(parent.id);
            secret.opened = true; secret.discovered = true;
            return secret;
        }

        /// <summary>
        /// Cell offsets per footprint index from PickFootprint: 0 is a single cell, 1 a horizontal
        /// pair, 2 a vertical pair, 3 the 2x2 square and 4 to 7 the L shapes. Add shifts them so
        /// that one randomly chosen cell lands on the target cell.
        /// </summary>
        static readonly Vector2Int[][] Footprints =
        {
            new[] { new Vector2Int(0, 0) },
            new[] { new Vector2Int(0, 0), new Vector2Int(1, 0) },
            new[] { new Vector2Int(0, 0), new Vector2Int(0, 1) },
            new[] { new Vector2Int(0, 0), new Vector2Int(1, 0), new Vector2Int(0, 1), new Vector2Int(1, 1) },
            new[] { new Vector2Int(0, 0), new Vector2Int(1, 0), new Vector2Int(0, 1) },          // L, NE corner missing
            new[] { new Vector2Int(0, 0), new Vector2Int(1, 0), new Vector2Int(1, 1) },          // L, NW corner missing
            new[] { new Vector2Int(0, 0), new Vector2Int(0, 1), new Vector2Int(1, 1) },          // L, SE corner missing
            new[] { new Vector2Int(1, 0), new Vector2Int(0, 1), new Vector2Int(1, 1) },         // L, SW corner missing
        };
    }
}
