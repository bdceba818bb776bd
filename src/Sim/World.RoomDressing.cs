/*
 * Fills generated rooms with props and hazards, checks that the result stays walkable, and rolls
 * item rarity, picks items, sets prices and spawns pickups. In DressCell, one shuffled list of
 * sockets is shared through a single cursor: scenes use sockets first, then clusters, then pools,
 * so each socket is used at most once. Every prop placement passes through FreeSpot and Crowded
 * before AddProp appends to the shared props list. ValidateRoom depends on that append order,
 * because it pops props off the end until RoomWalkable succeeds. RollRarity updates the run's pity
 * counters, and RandomItem walks down the rarity bands from the rolled one.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Rogue.Sim {
    public partial class World {
        // Dresses a combat cell: theme scenes, clustered detail, pits, lakes and pools.
        void DressCell(Room r, Vector2 cc, bool main) {
            // If the room has no theme, nothing at all is placed: no track, pits, lake or pools.
            var them = roomTheme;
            if (them == null) return;
            // More sockets than we ever plant, in random order.
            var cells = new List<Vector2>();
            // Builds six sockets in a 3x2 grid around the cell centre: x offsets -5.2, 0 and 5.2,
            // y offsets -2.8 and 2.8. With cc=(10,8) they run from (4.8,5.2) to (15.2,10.8).
            for (int ax = -1; ax <= 1; ax++)
                for (int sd = 0; sd < 2; sd++)
                    cells.Add(cc + new Vector2(ax * 5.2f, sd == 0 ? -2.8f : 2.8f));
            // The list is shuffled once and consumed through cur, so a scene that fails to fit
            // still uses up sockets that clusters and pools could have had.
            rng.Shuffle(cells);
            int cur = 0;
            // Track is laid before any prop is placed, so every later OnRails check in FreeSpot
            // and Crowded runs after it.
            if (them.rails && main && Biome.biome != Rogue.Sim.Biome.City) LayTrack(r);
            // The theme's open chance lets a room skip its scenes entirely —
            // the clusters carry the detail.
            if (them.scenes.Length > 0 && !rng.Chance(them.open)) {
                // One to three scenes: one always, one more on a 45% roll, and one more when the
                // room spans two or more cells.
                int n = 1 + (rng.Chance(0.45f) ? 1 : 0) + (r.cells.Count >= 2 ? 1 : 0);
                for (int i = 0; i < n; i++) {
                    var sc = rng.Pick(them.scenes);
                    bool flip = rng.Chance(0.5f);
                    bool placed = false;
                    // Keeps drawing jittered sockets (±0.6 x, ±0.4 y) until the scene's first prop
                    // fits. Once the sockets run out, any remaining scenes are silently dropped.
                    while (cur < cells.Count && !placed) {
                        Vector2 at = cells[cur++] +
                            new Vector2(rng.Range(-0.6f, 0.6f), rng.Range(-0.4f, 0.4f));
                        for (int k = 0; k < sc.Length; k++) {
                            var pc = sc[k];
                            // Each piece is offset from the socket, and flip mirrors the x offset.
                            // The first piece needs 1.4 clearance and keeps link lanes clear.
                            // Later pieces need only 0.5 and may sit on a lane.
                            bool ok = TryProp(r, pc.kind,
                                at + new Vector2(flip ? -pc.x : pc.x, pc.y),
                                k == 0 ? 1.4f : 0.5f, k == 0);
                            // A failed anchor moves on to the next socket. A failed later piece is
                            // just skipped, so a scene can land partly placed.
                            if (k == 0 && !ok) break;            // first prop must fit
                            if (k == 0) placed = true;
                        }
                    }
                }
            }
            // Ambient theme detail: small clustered groups in the open middle.
            // A cluster is the same kind several times over with small offsets,
            // so the room reads as "somebody kept a stack of stumps" rather than
            // one lone stump. Every piece re-checks spacing, so counts never
            // blow the prop budget.
            int want = rng.Range(Mathf.Max(0, them.clumps - 1), them.clumps + 1) +
                (r.cells.Count >= 2 ? 2 : 0) +               // big rooms collect detail
                (Biome.biome == Rogue.Sim.Biome.Bayou || Biome.biome == Rogue.Sim.Biome.Forest ? 1 : 0);
            // The cluster count starts near them.clumps, adds 2 for rooms of two or more cells and
            // 1 in Bayou or Forest. The loop also stops when no sockets are left.
            for (int n = 0; n < want && cur < cells.Count; n++) {
                Vector2 at = cells[cur++];
                string kind = rng.Pick(them.groups);
                // When Wide yields a kind for this group, the socket becomes a wide-piece pair
                // instead of a normal cluster.
                string wide = Wide(kind);
                int pieces = rng.Range(2, 5);
                if (wide != null && pieces >= 2) {
                    // Prop pairs: the wide piece, then a smaller echo beside it.
                    if (TryProp(r, wide, at, 1.6f, true)) {
                        // The wide piece counts as two pieces. For example, pieces=3 leaves one
                        // echo, placed 1.35 to a random side and 0.25 lower.
                        pieces -= 2;
                        if (pieces > 0)
                            TryProp(r, kind,
                                at + new Vector2(rng.Sign() * 1.35f, -0.25f), 0.6f, true);
                    }
                    // Sockets for kinds with a wide form never fall through to the normal cluster,
                    // even when the wide piece failed.
                    continue;
                }
                // If the anchor piece does not fit, the socket is spent and nothing is placed
                // there.
                if (!TryProp(r, kind, at, 1.6f, true)) continue;
                float step = 1f;
                if (Content.PropDefs.TryGetValue(kind, out var cd))
                    step = Mathf.Max(0.8f, cd.half.x * 2f + 0.12f);
                // Pieces alternate sides and move outward: k=1 goes to +step and 0.22 lower, k=2
                // to -step, k=3 to +2*step and 0.22 lower, because (k+1)/2 gives 1, 1, 2. A
                // clearance of step*0.7 is below the spacing, so neighbours pass FreeSpot, and
                // Crowded ignores props of the same kind.
                for (int k = 1; k < pieces; k++)
                    TryProp(r, kind,
                        at + new Vector2((k % 2 == 1 ? 1 : -1) * step * ((k + 1) / 2), (k % 2) * -0.22f),
                        step * 0.7f, true);
            }
            // Combat rooms in some biomes get pits dug into the open middle.
            var bd = Biome;
            // Pits only appear in non-tutorial combat rooms: Mine and Fort get one on a 40% roll,
            // and Canyon gets one, or two on a 45% roll.
            int pits = 0;
            if (!run.tutorial && r.type == RoomType.Combat)
                switch (bd.biome) {
                    case Rogue.Sim.Biome.Mine: case Rogue.Sim.Biome.Fort: pits = rng.Chance(0.4f) ? 1 : 0; break;
                    case Rogue.Sim.Biome.Canyon: pits = rng.Chance(0.45f) ? 2 : 1; break;
                }
            // Each pit gets up to 14 random spots within ±6.5 by ±4 of the cell centre. The first
            // spot where DigPit succeeds ends the search, and if all 14 fail there is no pit.
            for (int n = 0; n < pits; n++)
                for (int t = 0; t < 14; t++)
                    if (DigPit(r, cc + new Vector2(rng.Range(-6.5f, 6.5f),
                        rng.Range(-4f, 4f)))) break;
            // A large bayou arena sometimes gets a lake.
            if (bd.biome == Rogue.Sim.Biome.Bayou && r.type == RoomType.Combat && !run.tutorial &&
                r.rect.width >= 14 && r.rect.height >= 10 && rng.Chance(0.3f))
                MakeLake(r);
            // Pool count is them.pools, plus one in Bayou or Forest, capped by the sockets that
            // scenes and clusters left unused.
            for (int n = 0; n < them.pools + (bd.biome == Rogue.Sim.Biome.Bayou || bd.biome == Rogue.Sim.Biome.Forest ? 1 : 0) && cur < cells.Count; n++) {
                // A pool is a patch of water tiles with ragged corners, merged
                // into one continuous hazard.
                var center = cells[cur++];
                // Snaps the pool origin to a tile centre so its water hazards sit exactly one per
                // tile.
                var org = new Vector2(Mathf.Floor(center.x) + 0.5f,
                    Mathf.Floor(center.y) + 0.5f);
                int pw = rng.Range(2, 5), ph = rng.Range(2, 4);
                for (int a = 0; a < pw; a++)
                    for (int b = 0; b < ph; b++) {
                        // Each of the four corner tiles is dropped on its own 60% roll, which
                        // gives the ragged outline.
                        if ((a == 0 || a == pw - 1) && (b == 0 || b == ph - 1)
                            && rng.Chance(0.6f)) continue;       // corners stay dry
                        var cellC = org + new Vector2(a, b);
                        // In deep rooms the pool keeps a wider margin from the room edge (2.2) and
                        // from doors (3.2).
                        if (!r.Contains(cellC, DeepHere(r) ? 2.2f : 1f)) continue;
                        if (NearDoor(r, cellC, DeepHere(r) ? 3.2f : 2.2f)) continue;
                        if (PropAt(cellC, 0.4f) != null) continue;
                        if (OnRails(cellC, 0.5f, 0.5f)) continue;
                        // Water hazards sit on tile centres one unit apart, so a squared distance
                        // below 0.1 only matches a tile that is already wet. This keeps
                        // overlapping pools from stacking duplicates.
                        bool inside = false;
                        foreach (var hz in hazards)
                            if (hz.kind == HazardKind.Water &&
                                (hz.pos - cellC).sqrMagnitude < 0.1f) inside = true;
                        if (inside) continue;
                        hazards.Add(new Hazard {
                            id = NewId(), kind = HazardKind.Water, pos = cellC,
                            r = 0.5f, deep = DeepHere(r)
                        });
                    }
            }
        }

        /// <summary>
        /// Returns true when p is too close to rails or overlaps any other blocking prop of a
        /// different kind. Kinds missing from the catalog use a default half size of 0.4 by 0.3.
        /// </summary>
        bool Crowded(string kind, Vector2 p) {
            // Pieces of the same kind may touch (that's how clusters form),
            // everything else keeps its distance.
            var half = Content.PropDefs.TryGetValue(kind, out var pd)
                ? pd.half : new Vector2(0.4f, 0.3f);
            if (OnRails(p, half.x + 0.1f, half.y + 0.12f)) return true;
            foreach (var o in props) {
                // Props the player can walk through never crowd anything.
                if (o.art == kind || !o.blocksMove) continue;    // deliberate contact ok
                // This is a box overlap test with extra margins of 0.3 in x and 0.45 in y. A
                // barrel (half 0.3 by 0.22) blocks a new rock (half 0.44 by 0.3) when |dx| < 1.04
                // and |dy| < 0.97.
                if (Mathf.Abs(o.pos.x - p.x) < o.half.x + half.x + 0.3f &&
                    Mathf.Abs(o.pos.y - p.y) < o.half.y + half.y + 0.45f)
                    return true;
            }
            return false;
        }

        /// One planting attempt with the shared guards; returns whether it took.
        bool TryProp(Room r, string kind, Vector2 p,
            float clear, bool keepLanes = true) {
            // The checks run in order: FreeSpot covers room bounds, floor footing, clearance and
            // lanes, then Crowded, then AddProp. Because FreeSpot already demands floor here,
            // AddProp does not relocate the prop.
            if (kind == null || !FreeSpot(r, p, clear, keepLanes)) return false;
            if (Crowded(kind, p)) return false;
            AddProp(kind, p);
            return true;
        }

        // ---- Themed decor along the room's walls ----
        void DecorEdges(Room r, int n) => DecorRun(r, Biome.decor, n);

        /// Themed pieces placed against the walls, some in short runs along them.
        void DecorRun(Room r, string[] kinds, int groups) {
            if (kinds == null || kinds.Length == 0) return;
            // The 60-attempt cap is shared by all groups, so fewer than the requested number can
            // be placed. n only grows when a group's first piece lands.
            for (int n = 0, t = 0; n < groups && t < 60; t++) {
                int ox = rng.Range(r.rect.xMin, r.rect.xMax);
                int oy = rng.Range(r.rect.yMin, r.rect.yMax);
                // The random tile comes from the room's rect, which can overlap other rooms, so
                // only tiles that map to this room are used.
                if (map.RoomAt(new Vector2(ox + 0.5f, oy + 0.5f)) != r.id) continue;
                // Only along a wall: at least one neighbour is not floor.
                bool wallN = map.Get(ox, oy + 1) != Tile.Floor;
                bool wallS = map.Get(ox, oy - 1) != Tile.Floor;
                bool wallW = map.Get(ox - 1, oy) != Tile.Floor;
                bool wallE = map.Get(ox + 1, oy) != Tile.Floor;
                if (!(wallN || wallS || wallW || wallE)) continue;
                var p = new Vector2(ox + 0.5f, oy + 0.5f);
                string kind = rng.Pick(kinds);
                // An inset of 0.3, instead of FreeSpot's default 1.4, lets wall decor sit right
                // against the edge.
                if (!FreeSpot(r, p, 1.5f, true, 0.3f) || Crowded(kind, p)) continue;
                AddProp(kind, p);
                // Some themes set a scene: a short run along the socket.
                var along = wallN || wallS ? Vector2.right : Vector2.up;
                float pitch = 1.05f;
                if (Content.PropDefs.TryGetValue(kind, out var pdx))
                    pitch = Mathf.Max(1f, pdx.half.x * 2f + 0.25f);
                // Kinds in OneOff never get follow-on pieces.
                int more = OneOff.Contains(kind) ? 0 : rng.Range(0, 3);
                for (int k = 1; k <= more; k++) {
                    var q = p + along * pitch * k;
                    int kx = Mathf.FloorToInt(q.x), ky = Mathf.FloorToInt(q.y);
                    // The run stops as soon as a step lands on a tile whose four neighbours are
                    // all floor, meaning it has moved off the wall.
                    if (map.Get(kx, ky + 1) == Tile.Floor && map.Get(kx, ky - 1) == Tile.Floor &&
                        map.Get(kx - 1, ky) == Tile.Floor && map.Get(kx + 1, ky) == Tile.Floor)
                        break;                                           // left the wall
                    // Any blocked step ends the run, so a run never skips a gap.
                    if (!FreeSpot(r, q, pitch * 0.8f, true, 0.3f) || Crowded(kind, q)) break;
                    AddProp(kind, q);
                }
                n++;
            }
        }

        // ---- The checker: walks the result, not the recipe. Proves reachability of
        // every door; while a room fails, the most recently placed props are
        // taken back out. ----
        void ValidateRoom(Room r, int firstProp) {
            // firstProp is the props count from before this room's placement, so props from
            // earlier rooms are never removed. At most 40 props are taken back. Hazards and pits
            // are left as they are.
            for (int tries = 0; tries < 40; tries++) {
                if (RoomWalkable(r)) return;
                if (props.Count <= firstProp) break;
                // This relies on AddProp appending to the end of props.
                props.RemoveAt(props.Count - 1);       // last one placed is the cause
            }
        }

        /// <summary>
        /// Flood-fills a half-unit grid from the room centre and checks that every link mouth is
        /// reached and that enough of the room is open.
        /// </summary>
        bool RoomWalkable(Room r) {
            var c = r.Center;
            // Cell maps a position onto the 0.5 grid and At returns that cell's centre. For
            // example, (3.7,2.2) maps to cell (7,4), whose centre is (3.75,2.25).
            Vector2Int Cell(Vector2 p) {
                return new Vector2Int(Mathf.FloorToInt(p.x / 0.5f), Mathf.FloorToInt(p.y / 0.5f));
            }
            Vector2 At(Vector2Int u) {
                return new Vector2(u.x * 0.5f + 0.25f, u.y * 0.5f + 0.25f);
            }
            // Starts from the nearest free point, so a prop sitting on the centre does not fail
            // the room outright.
            var start = Cell(ClosestFree(c, 0.32f));
            var seenC = new HashSet<Vector2Int> { start };
            var q = new Queue<Vector2Int>(); q.Enqueue(start);
            // walkable INSIDE the room extents; links are tested separately
            var min = Cell(new Vector2(r.cellRect.xMin, r.cellRect.yMin));
            var max = Cell(new Vector2(r.cellRect.xMax, r.cellRect.yMax));
            var nbs = new[] { Vector2Int.right, Vector2Int.left, Vector2Int.up, Vector2Int.down };
            while (q.Count > 0) {
                var cur = q.Dequeue();
                foreach (var d in nbs) {
                    var nx = cur + d;
                    if (nx.x < min.x || nx.y < min.y || nx.x > max.x || nx.y > max.y) continue;
                    if (seenC.Contains(nx)) continue;
                    // A probe of radius 0.32 has to pass, so gaps too narrow for that circle count
                    // as blocked.
                    if (CircleBlocked(At(nx), 0.32f, true)) continue;
                    seenC.Add(nx); q.Enqueue(nx);
                }
            }
            // Every link mouth this room owns: a point just inside the room
            // from the link's stub, which must be reachable.
            foreach (var l in map.links) {
                if (l.a != r.id && l.b != r.id) continue;
                var own = l.a == r.id ? l.cellA : l.cellB;
                var other = l.a == r.id ? l.cellB : l.cellA;
                // The mouth is the link's second tile centre pushed 1.5 cells-worth toward the
                // owning cell. With tile (20,8), own (1,0) and other (0,0), the mouth is (22,8.5).
                var mouth = new Vector2(l.tiles[1].x + 0.5f, l.tiles[1].y + 0.5f)
                            + (Vector2)(own - other) * 1.5f;
                if (!seenC.Contains(Cell(mouth))) return false;
            }
            // Each grid cell is 0.25 square units, so a room with area 200 needs more than 440
            // reached cells.
            return seenC.Count * 0.5f * 0.5f > r.area * 0.55f;
        }

        bool NearDoor(Room r, Vector2 p, float d) {
            foreach (var dc in r.doors)
                if ((new Vector2(dc.x + 0.5f, dc.y + 0.5f) - p).magnitude < d) return true;
            return false;
        }

        /// <summary>
        /// The point must lie inside the room by inset, stand on solid footing, and keep the given
        /// clearance from props, plus fixed distances from hazards, chests and npcs.
        /// </summary>
        bool FreeSpot(Room r, Vector2 p, float clear, bool keepLanes = true, float inset = 1.4f) {
            if (!r.Contains(p, inset)) return false;
            // Placement requires fully solid floor footing with no pit under it.
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++) {
                    // Samples a 3x3 pattern at ±0.3 in x and ±0.25 in y. pits is keyed by
                    // y*map.w+x.
                    int wctx = Mathf.FloorToInt(p.x + dx * 0.3f);
                    int wcty = Mathf.FloorToInt(p.y + dy * 0.25f);
                    if (map.Get(wctx, wcty) != Tile.Floor || pits.Contains(wcty * map.w + wctx))
                        return false;
                }
            // Start rooms keep a 1.2 radius clear around their centre.
            if ((p - r.Center).magnitude < 1.2f && r.type == RoomType.Start) return false;
            if (OnRails(p, 0.45f, 0.4f)) return false;
            foreach (var o in props) if ((o.pos - p).magnitude < clear) return false;
            foreach (var h in hazards) if ((h.pos - p).magnitude < 1f) return false;
            foreach (var x in chests) if ((x.pos - p).magnitude < 1.5f) return false;
            foreach (var v in npcs) if ((v.pos - p).magnitude < 1.6f) return false;
            // Callers that pass keepLanes=false, such as scene followers, skip the route check.
            if (!keepLanes) return true;
            foreach (var l in map.links) {                   // keep every route clear
                if (l.a != r.id && l.b != r.id) continue;
                var own = l.a == r.id ? l.cellA : l.cellB;
                var anchor = new Vector2(l.tiles[1].x + 0.5f, l.tiles[1].y + 0.5f);
                // The route runs from the link's anchor tile to the centre of the owning cell on a
                // 20 by 16 grid. Anything within 1.7 of the nearest point on that segment is
                // rejected.
                var other = new Vector2(own.x * 20 + 10, own.y * 16 + 8);
                var seg = other - anchor;
                // Projects p onto the segment and clamps it to the ends, giving the closest point
                // on the route.
                float t = Mathf.Clamp01(Vector2.Dot(p - anchor, seg) / seg.sqrMagnitude);
                if ((anchor + seg * t - p).magnitude < 1.7f) return false;
            }
            return true;
        }

        // ---- Hazards: a pool is a floor decal, a trap is armed and mean ----

        // Themed hazards per room. Water spreads over several tiles so a pool
        // naturally straddles the room — the fight has to move.
        void PlaceHazards(Room r, int n) {
            var bd = Biome;
            // Tries up to 60 random spots at least 1.5 inside the rect and stops after n hazards.
            for (int i = 0, t = 0; i < n && t < 60; t++) {
                var p = new Vector2(rng.Range(r.rect.xMin + 1.5f, r.rect.xMax - 1.5f),
                    rng.Range(r.rect.yMin + 1.5f, r.rect.yMax - 1.5f));
                if (!FreeSpot(r, p, 1.3f)) continue;
                // When the biome has no hazard names, this returns at once, after a free spot has
                // been found.
                if (bd.hazards.Length == 0) return;          // injected test content
                // Any name not matched below places nothing, but still counts toward n.
                switch (rng.Pick(bd.hazards)) {
                    case "quicksand":
                        hazards.Add(new Hazard { id = NewId(), kind = HazardKind.Quicksand,
                            pos = p, r = 0.8f });
                        break;
                    case "rockfall":
                        hazards.Add(new Hazard { id = NewId(), kind = HazardKind.Rockfall,
                            pos = p, r = 0.8f, t = rng.Range(0, 4f) });
                        break;
                    case "water": {
                        var org = new Vector2(Mathf.Floor(p.x) + 0.5f, Mathf.Floor(p.y) + 0.5f);
                        // Water here is a smaller, unragged block than DressCell's pools, and it
                        // does not check for props on a tile.
                        int pw = rng.Range(2, 4), ph = rng.Range(2, 4);
                        for (int a = 0; a < pw; a++)
                            for (int b = 0; b < ph; b++) {
                                var pp = org + new Vector2(a, b);
                                if (!r.Contains(pp, DeepHere(r) ? 2.2f : 1f)) continue;
                                if (NearDoor(r, pp, DeepHere(r) ? 3.2f : 2f)) continue;
                                // No water on the rails.
                                if (OnRails(pp, 0.5f, 0.5f)) continue;
                                bool inside = false;
                                foreach (var hz in hazards)
                                    if (hz.kind == HazardKind.Water &&
                                        (hz.pos - pp).sqrMagnitude < 0.1f) inside = true;
                                if (inside) continue;
                                hazards.Add(new Hazard { id = NewId(), kind = HazardKind.Water,
                                    pos = pp, r = 0.5f, deep = DeepHere(r) });
                            }
                        break;
                    }
                    case "trap":
                        hazards.Add(new Hazard { id = NewId(), kind = HazardKind.Trap, pos = p, r = 0.4f });
                        break;
                    case "fire":
                        hazards.Add(new Hazard { id = NewId(), kind = HazardKind.Fire, pos = p,
                            r = 0.5f, life = -1 });
                        break;
                    case "tnt":                              // placed as an explosive prop
                        AddProp("tnt", p);
                        break;
                }
                // A water hazard counts as one placement even when every one of its tiles was
                // rejected.
                i++;
            }
        }

        /// <summary>Props across the mouth's centreline: an opening you work
        /// around, not a barricade — one real route survives every shape.</summary>
        void Gate(Room r, Vector2 c, string kind, int pairs) {
            // Uses the middle entry of r.doors. It assumes the room has at least one door.
            var d0 = r.doors[r.doors.Count / 2];
            var door = new Vector2(d0.x + 0.5f, d0.y + 0.5f);
            var dir = door - c;
            // Snaps the direction to its dominant axis, so the gate lines up with the grid.
            // Mathf.Sign(0) is 1.
            dir = Mathf.Abs(dir.x) > Mathf.Abs(dir.y)
                ? new Vector2(Mathf.Sign(dir.x), 0) : new Vector2(0, Mathf.Sign(dir.y));
            var perp = new Vector2(-dir.y, dir.x);
            for (int k = 0; k < pairs; k++)
                for (int sd = -1; sd <= 1; sd += 2) {
                    foreach (float off in new[] { 1.7f, 1.3f, 1f }) {
                        // Rows run outward from the door at 1.1, 3.3 and so on. For each side, the
                        // first of the offsets 1.7, 1.3 and 1.0 that lands on floor outside the
                        // room wins, and the centreline stays open.
                        var p = door + dir * (1.1f + k * 2.2f) + perp * (sd * off);
                        int cx = Mathf.FloorToInt(p.x), cy = Mathf.FloorToInt(p.y);
                        if (map.Get(cx, cy) != Tile.Floor || IsPit(cx, cy)) continue;
                        if (OnRails(p, 0.3f, 0.3f)) continue;
                        if (map.RoomAt(p) == r.id) continue;             // never into the arena
                        if (Mathf.Abs(Vector2.Dot(p - door, perp)) < 0.8f) continue; // flush with the jamb
                        AddProp(kind, p);
                        break;
                    }
                }
        }

        void PropIfFloor(string kind, Vector2 p) {
            int cx = Mathf.FloorToInt(p.x), cy = Mathf.FloorToInt(p.y);
            // Unlike TryProp, this does no spacing, lane or room checks, only floor and a 0.4
            // blocking circle.
            if (map.Get(cx, cy) == Tile.Floor && !CircleBlocked(p, 0.4f)) AddProp(kind, p);
        }

        public Prop AddProp(string kind, Vector2 p) {
            // A prop never lands inside a wall.
            if (map.Get(Mathf.FloorToInt(p.x), Mathf.FloorToInt(p.y)) != Tile.Floor)
                p = ClosestFree(p, 0.4f);
            var o = new Prop { id = NewId(), pos = p, art = kind };
            // Content.PropDefs is the catalog; the kinds below keep their
            // hand-declared numbers, and an unknown name falls back to a crate.
            if (Content.PropDefs.TryGetValue(kind, out var pd))
                o.variant = rng.Range(0, Mathf.Max(1, pd.variants));
            switch (kind) {
                case "crate": o.kind = PropKind.Crate;
                    o.half = new Vector2(0.42f, 0.3f); o.hp = 14; break;
                case "barrel": o.kind = PropKind.Barrel;
                    o.half = new Vector2(0.3f, 0.22f); o.hp = 10; break;
                case "tnt": o.kind = PropKind.Tnt;
                    o.half = new Vector2(0.3f, 0.22f); o.hp = 3; break;
                case "table": o.kind = PropKind.Table;
                    o.half = new Vector2(0.45f, 0.28f); o.hp = 10; o.blocksShots = false; break;
                case "rock": o.kind = PropKind.Rock;
                    o.half = new Vector2(0.44f, 0.3f); o.destructible = false; break;
                case "hay": o.kind = PropKind.Hay;
                    o.half = new Vector2(0.45f, 0.3f); o.hp = 22; break;
                case "stump": o.kind = PropKind.Stump;
                    o.half = new Vector2(0.32f, 0.24f); o.hp = 40; break;
                case "bush": o.kind = PropKind.Bush;
                    o.half = new Vector2(0.42f, 0.3f); o.hp = 6; o.blocksMove = false; break;
                case "wagon": o.kind = PropKind.Wagon;
                    o.half = new Vector2(0.95f, 0.35f); o.hp = 45; break;
                case "cactus": o.kind = PropKind.Cactus;
                    o.half = new Vector2(0.22f, 0.2f); o.destructible = false; break;
                case "pine": o.kind = PropKind.Pine;
                    o.half = new Vector2(0.3f, 0.25f); o.destructible = false; break;
                case "deadtree": o.kind = PropKind.DeadTree;
                    o.half = new Vector2(0.18f, 0.15f); o.destructible = false; break;   // snag: most of it is trunk
                case "cotton": o.kind = PropKind.Cotton;
                    o.half = new Vector2(0.3f, 0.2f); o.hp = 2;
                    o.blocksMove = false; o.blocksShots = false; break;
                case "lamp": o.kind = PropKind.Lamp;
                    o.half = new Vector2(0.1f, 0.1f); o.destructible = false; o.blocksShots = false; break;
                case "barrelrow": o.kind = PropKind.Scenery; o.half = new Vector2(0.62f, 0.24f);
                    o.hp = 22; o.variant = rng.Range(0, 2); break;
                case "haystack": o.kind = PropKind.Scenery; o.half = new Vector2(0.66f, 0.32f);
                    o.hp = 44; o.variant = rng.Range(0, 2); break;
                case "rockpile": o.kind = PropKind.Scenery; o.half = new Vector2(0.9f, 0.42f);
                    o.destructible = false; o.variant = rng.Range(0, 2); break;
                case "anvil": o.kind = PropKind.Scenery; o.half = new Vector2(0.38f, 0.22f);
                    o.destructible = false; o.blocksShots = false; break;
                case "forge": o.kind = PropKind.Scenery; o.half = new Vector2(0.6f, 0.4f);
                    o.destructible = false; break;
                case "montetable": o.kind = PropKind.Scenery; o.half = new Vector2(0.6f, 0.3f);
                    o.destructible = false; o.blocksShots = false; break;
                case "gallerystand": o.kind = PropKind.Scenery; o.half = new Vector2(0.95f, 0.35f);
                    o.destructible = false; break;
                case "bedroll": o.kind = PropKind.Scenery;
                    o.half = new Vector2(0.45f, 0.2f); o.destructible = false;
                    o.blocksMove = false; o.blocksShots = false; break;
                case "targetbottle": o.kind = PropKind.Scenery;      // breaks on one hit
                    o.half = new Vector2(0.2f, 0.25f); o.hp = 1; o.blocksMove = false;
                    o.tag = "target"; o.variant = rng.Range(0, 3); break;
                case "shopcounter": o.kind = PropKind.Scenery;
                    o.half = new Vector2(1.45f, 0.3f); o.destructible = false; o.blocksShots = false; break;
                case "shopbarrel": o.kind = PropKind.Scenery;
                    o.half = new Vector2(0.3f, 0.22f); o.destructible = false; break;
                case "shopsacks": o.kind = PropKind.Scenery;
                    o.half = new Vector2(0.42f, 0.24f); o.destructible = false; break;
                case "shopcrates": o.kind = PropKind.Scenery;
                    o.half = new Vector2(0.44f, 0.3f); o.destructible = false; break;
                case "cot": o.kind = PropKind.Scenery;
                    o.half = new Vector2(0.66f, 0.2f); o.destructible = false;
                    o.blocksShots = false; o.variant = rng.Range(0, 3); break;
                case "medtable": o.kind = PropKind.Scenery;
                    o.half = new Vector2(0.48f, 0.22f); o.destructible = false; o.blocksShots = false; break;
                case "coffin": o.kind = PropKind.Scenery;
                    o.half = new Vector2(0.3f, 0.32f); o.destructible = false; break;
                case "wares": o.kind = PropKind.Scenery;
                    o.half = new Vector2(0.62f, 0.22f); o.destructible = false; o.blocksShots = false; break;
                case "rocker": o.kind = PropKind.Scenery;
                    o.half = new Vector2(0.5f, 0.25f); o.destructible = false; break;
                case "easel": o.kind = PropKind.Scenery;     // blocks movement, not bullets
                    o.half = new Vector2(0.26f, 0.12f); o.destructible = false; o.blocksShots = false; break;
                default:                                        // Content.PropDefs is the catalog
                    // An unknown name, missing from the catalog, switches to crate art and kind.
                    if (pd == null) { o.kind = PropKind.Crate; o.art = "crate"; } else {
                        o.kind = PropKind.Scenery;           // authored stand-alone box
                        o.half = pd.half; o.hp = pd.hp;
                        o.blocksMove = pd.blocksMove; o.blocksShots = pd.blocksShots;
                        o.destructible = pd.destructible;
                        // A shelf of bottles shatters.
                        if (kind == "bottleshelf") { o.destructible = true; o.hp = 3; }
                        // People and livestock can't be shot apart and don't stop bullets.
                        if (kind == "dancer" || kind == "pianist" || kind == "cow") {
                            o.destructible = false; o.blocksShots = false;
                        }
                    }
                    break;
            }
            // Appended last. ValidateRoom removes props from this end.
            props.Add(o);
            return o;
        }

        /// Luck and pity counters pull the curve toward the rarer bands.
        public Rarity RollRarity(int bonus, bool chest = false) {
            // For example, luck 0, bonus 0 and floor 2 give lk 0.06. Without pity, the weights
            // come out at roughly 1.27 legendary, 12.05 epic, 36.05 rare and 50.63 standard.
            float lk = player.st.luck + bonus * 0.2f + run.floor * 0.03f;
            float wLeg = 1.2f * (1f + lk) + run.pityLeg + run.trailLeg;
            float wEpic = 11.5f * (1f + 0.8f * lk) + run.pityEpic;
            float wRare = 35f * (1f + 0.5f * lk) + run.pityRare;
            // Standard keeps at least weight 4 even when luck and pity push the others past 100.
            float wStd = Mathf.Max(4f, 100f - wLeg - wEpic - wRare);
            // The weighted index is cast to Rarity, so the array order must follow the enum order.
            var r = (Rarity)rng.Weighted(new[] { wStd, wRare, wEpic, wLeg });
            // A Legendary result resets via SawUnique. A chest that misses legendary adds 2
            // legendary pity, capped at 10.
            if (r == Rarity.Legendary) SawUnique();
            else if (chest) run.pityLeg = Mathf.Min(10, run.pityLeg + 2);
            if (r == Rarity.Epic) run.pityEpic = 0;
            else if (chest) run.pityEpic = Mathf.Min(25, run.pityEpic + 5);
            if (r == Rarity.Rare) run.pityRare = 0;
            else if (chest && r == Rarity.Common) run.pityRare = Mathf.Min(45, run.pityRare + 15);
            return r;
        }

        void SawUnique() {
            // Clears legendary pity, halves trailLeg and flags a unique for this floor.
            run.pityLeg = 0;
            run.trailLeg *= 0.5f;
            run.uniqueThisFloor = true;
        }

        bool Owned(ItemKind k, string id) {
            if (k == ItemKind.Weapon) {
                foreach (var w in player.weapons) if (w.def.id == id) return true;
            } else if (k == ItemKind.Relic) {
                foreach (var x in player.relics) if (x.id == id) return true;
            } else {
                if (player.utility != null && player.utility.id == id) return true;
            }
            // Anything in run.seen counts as owned, whatever its kind.
            return run.seen.Contains(id);
        }

        public ItemRef RandomItem(Rarity r, bool any = false) {
            // Walks from the requested band down to band 0, returning the first unowned, unlocked
            // item it finds.
            for (int rr = (int)r; rr >= 0; rr--) {
                var band = (Rarity)rr;
                // Unowned first: try all three kinds at this band, starting
                // from a weighted pick, then fall to the band below.
                int first = rng.Weighted(new float[] { 38, 50, 12 });
                for (int off = 0; off < 3; off++) {
                    var kd = (ItemKind)((first + off) % 3);
                    var ids = new List<string>();
                    if (kd == ItemKind.Weapon) {
                        foreach (var w in Content.Weapons)
                            if (w.rarity == band && !w.starter && !Content.Locked(w.id) && !Owned(kd, w.id))
                                ids.Add(w.id);
                    } else if (kd == ItemKind.Relic) {
                        foreach (var x in Content.Relics)
                            if (x.rarity == band && x.hero == null && !Content.Locked(x.id) && !Owned(kd, x.id))
                                ids.Add(x.id);
                    } else {
                        foreach (var u in Content.Utilities)
                            if (u.rarity == band && !u.retired && !Content.Locked(u.id) && !Owned(kd, u.id))
                                ids.Add(u.id);
                    }
                    if (ids.Count > 0)
                        return new ItemRef { kind = kd, id = rng.Pick(ids), rarity = band };
                }
            }
            // If nothing is available in any band, this fixed relic is returned.
            return new ItemRef { kind = ItemKind.Relic, id = "poncho_wool", rarity = Rarity.Common };
        }

        /// <summary>
        /// Price rises 15% per floor. For example, base 41 on floor 3 gives 41 × 1.45 = 59.45,
        /// which rounds to 59.
        /// </summary>
        public int Scaled(int basePrice) => Mathf.RoundToInt(basePrice * (1 + 0.15f * run.floor));
        /// <summary>
        /// Anything that is not Common, Rare or Epic is priced at 112.
        /// </summary>
        int ItemPrice(Rarity r) => Scaled(r switch {
            Rarity.Common => 22, Rarity.Rare => 41,
            Rarity.Epic => 68, _ => 112 });

        // Shared pickup spawner: keeps pickups out of deep water and folds
        // small ammo amounts into a single box.
        public Pickup SpawnPickup(PickupKind k, Vector2 p, int amount, bool pop = false) {
            // Ammo amounts from 2 to 24 become a single unit, while 1 and 25 or more keep their
            // value.
            if (k == PickupKind.Ammo && amount > 1 && amount < 25) amount = 1;   // one box
            if (Deep(p)) p = ClosestFree(p, 0.2f);
            var pk = new Pickup { id = NewId(), kind = k, pos = p, amount = amount };
            // A popped pickup flies off in a random direction at 1.5 to 4 speed.
            if (pop) pk.vel = Rot(Vector2.right, rng.Range(0f, 360f)) * rng.Range(1.5f, 4f);
            pickups.Add(pk);
            return pk;
        }
    }
}
