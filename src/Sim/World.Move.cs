using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rogue.Sim
{
    public partial class World
    {
        /// <summary>
        /// Turns v by deg degrees, counter-clockwise for a positive angle, so Rot(right, 90) is up.
        /// </summary>
        public static Vector2 Rot(Vector2 v, float deg)
        {
            float a = deg * Mathf.Deg2Rad, c = Mathf.Cos(a), s = Mathf.Sin(a);
            return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
        }

        /// <summary>
        /// A walker's ground at one tile: any solid tile, and for a body that does not fly, a pit
        /// (unless a roll or the glide has the pits open) or deep water (unless a roll out of a
        /// boat has the water open).
        /// </summary>
        bool Ground(int x, int y, bool flying)
        {
            if (Solid(x, y)) return true;
            if (flying) return false;
            if (!pitsOpen && !glideMove && IsPit(x, y)) return true;
            return !waterOpen && deepTiles.Contains(y * map.w + x);
        }

        /// <summary>
        /// Whether a circle at p overlaps a tile it may not stand on, or, with props, a prop that
        /// blocks movement. The cart the player has just left (passCart) never blocks, so whoever
        /// it is shoving can step out of it. Flying bodies pass over pits and deep water.
        /// </summary>
        public bool CircleBlocked(Vector2 p, float r, bool props = true, bool flying = false)
        {
            WetSync();
            for (int y = Mathf.FloorToInt(p.y - r); y <= Mathf.FloorToInt(p.y + r); y++)
                for (int x = Mathf.FloorToInt(p.x - r); x <= Mathf.FloorToInt(p.x + r); x++)
                {
                    // The tile's nearest point to p decides, so near a corner the circle must
                    // reach the corner itself.
                    float dx = Mathf.Clamp(p.x, x, x + 1) - p.x, dy = Mathf.Clamp(p.y, y, y + 1) - p.y;
                    if (dx * dx + dy * dy < r * r && Ground(x, y, flying)) return true;
                }
            if (props)
                foreach (Prop o in this.props)
                    if (!o.dead && o.blocksMove && o != player.passCart && o.Overlaps(p, r)) return true;
            return false;
        }

        /// <summary>
        /// Moves a circle by delta, one axis at a time so it slides along walls, in steps of at most
        /// 0.2 so a fast body cannot pass a thin wall. Returns true when any step was blocked. The
        /// flags are those of CircleBlocked.
        /// </summary>
        bool Move(ref Vector2 pos, Vector2 delta, float r, bool props = true, bool flying = false)
        {
            int n = Mathf.Max(1, Mathf.CeilToInt(delta.magnitude / 0.2f));
            Vector2 step = delta / n;
            bool blocked = false;
            for (int i = 0; i < n; i++)
            {
                if (step.x != 0f)
                {
                    var q = new Vector2(pos.x + step.x, pos.y);
                    if (CircleBlocked(q, r, props, flying)) blocked = true; else pos = q;
                }
                if (step.y != 0f)
                {
                    var q = new Vector2(pos.x, pos.y + step.y);
                    if (CircleBlocked(q, r, props, flying)) blocked = true; else pos = q;
                }
            }
            return blocked;
        }

        /// <summary>
        /// The free spot nearest p for a circle of radius r, searched in rings 0.25 apart out to 12
        /// units. With nothing free in reach, p itself comes back.
        /// </summary>
        public Vector2 ClosestFree(Vector2 p, float r = 0.35f)
        {
            if (!CircleBlocked(p, r)) return p;
            for (float d = 0.25f; d <= 12f; d += 0.25f)
            {
                // About one probe per 0.25 of the ring's length, so far rings stay as fine as near ones.
                int n = Mathf.Max(8, Mathf.CeilToInt(2f * Mathf.PI * d / 0.25f));
                for (int i = 0; i < n; i++)
                {
                    Vector2 q = p + Rot(Vector2.right, i * 360f / n) * d;
                    if (!CircleBlocked(q, r)) return q;
                }
            }
            return p;
        }

        /// <summary>
        /// Whether nothing stands on the straight line from a to b. With shots it is a line of fire:
        /// solid tiles and props that stop bullets. Without, it is a walking line: solid tiles, pits,
        /// deep water and props that stop movement.
        /// </summary>
        public bool LineClear(Vector2 a, Vector2 b, bool shots = false)
        {
            WetSync();
            Vector2 d = b - a;
            int n = Mathf.Max(1, Mathf.CeilToInt(d.magnitude / 0.15f));
            for (int i = 0; i <= n; i++)
            {
                Vector2 q = a + d * (i / (float)n);
                int x = Mathf.FloorToInt(q.x), y = Mathf.FloorToInt(q.y);
                if (shots ? Solid(x, y) : Ground(x, y, false)) return false;
                foreach (Prop o in props)
                    if (!o.dead && (shots ? o.blocksShots : o.blocksMove) && o != player.passCart && o.Overlaps(q, 0f)) return false;
            }
            return true;
        }

        /// <summary>
        /// Where an aim line from origin ends: at the first tile a bullet of that kind would stop
        /// on, else at range. Through-wall shots still stop on Wall tiles, as the bullets do.
        /// </summary>
        public Vector2 SightEnd(Vector2 origin, Vector2 dir, float range, bool throughWalls)
        {
            for (float t = 0f; t < range; t += 0.1f)
            {
                Vector2 q = origin + dir * t;
                int x = Mathf.FloorToInt(q.x), y = Mathf.FloorToInt(q.y);
                if (throughWalls ? map.Get(x, y) == Tile.Wall : Solid(x, y)) return q;
            }
            return origin + dir * range;
        }

        /// <summary>
        /// True while the current room is an interior (a building's inside). Code that furnishes
        /// another room must make that room current first (IndoorSwap).
        /// </summary>
        public bool Indoor => Room?.interior != null;

        /// <summary>
        /// The first live prop that stops shots whose box overlaps a circle of radius r at p, or
        /// null. Props that let bullets through (tables until flipped, people, livestock) are not
        /// found.
        /// </summary>
        Prop PropAt(Vector2 p, float r)
        {
            foreach (Prop o in props)
                if (!o.dead && o.blocksShots && o.Overlaps(p, r)) return o;
            return null;
        }

        /// <summary>
        /// A random free point of the room's floor, at least margin from its edge. After 40 misses
        /// it falls back to the free spot nearest the room's centre.
        /// </summary>
        Vector2 RandomFloorIn(Room r, float margin = 1f)
        {
            for (int i = 0; i < 40; i++)
            {
                var q = new Vector2(rng.Range(r.rect.xMin + margin, r.rect.xMax - margin), rng.Range(r.rect.yMin + margin, r.rect.yMax - margin));
                if (r.Contains(q, margin) && !CircleBlocked(q, 0.3f)) return q;
            }
            return ClosestFree(r.Center, 0.3f);
        }

        /// <summary>
        /// The melee test of the player's current weapon, through Swing.Hits. Swing reads the
        /// direction from the player's aim, which is what dir is.
        /// </summary>
        bool InArc(Enemy e, Vector2 from, Vector2 dir, float reach, float halfAngle, out float along)
            => new Swing { from = from, d = player.W.def, p = player, reach = reach, half = halfAngle }.Hits(e, out along);

        /// <summary>
        /// The nearest live, spawned, visible enemy within range of p, leaving out except and any
        /// in skip; null when none.
        /// </summary>
        Enemy NearestEnemy(Vector2 p, float range, Enemy except = null, HashSet<Enemy> skip = null)
        {
            Enemy best = null;
            float bd = range * range;
            foreach (Enemy e in enemies)
            {
                if (e.dead || e.spawnT > 0f || e.hidden || e == except || (skip != null && skip.Contains(e))) continue;
                float d = (e.pos - p).sqrMagnitude;
                if (d < bd) { bd = d; best = e; }
            }
            return best;
        }

        /// <summary>
        /// The direction a walker should take toward target, around walls, pits, deep water and
        /// props. The path comes from an A* over half-tile nodes, at most budget expansions, and is
        /// kept on the walker until it goes stale (pathT), the target moves a unit, or the floor's
        /// walls change (navVer). Zero when the last search failed (pathLost): the caller then
        /// heads straight.
        /// </summary>
        Vector2 NavDir(Enemy e, Vector2 target, int budget)
        {
            NavSync();
            if (e.path == null || e.navVer != navVer || time >= e.pathT || (target - e.pathGoal).sqrMagnitude > 1f)
            {
                e.path ??= new List<Vector2>();
                e.pathLost = !NavSearch(e.pos, target, NavClass(e.r), budget, e.path);
                e.pathGoal = target;
                e.navVer = navVer;
                e.pathI = 0;
                // Replans are scattered by id so a crowd does not search on the same tick.
                e.pathT = time + (e.pathLost ? 0.6f : 0.4f) + (e.id % 7) * 0.03f;
            }
            if (e.pathLost) return Vector2.zero;
            while (e.pathI < e.path.Count - 1 && (e.path[e.pathI] - e.pos).sqrMagnitude < 0.35f * 0.35f) e.pathI++;
            Vector2 to = (e.pathI < e.path.Count ? e.path[e.pathI] : target) - e.pos;
            return to.sqrMagnitude > 1e-6f ? to.normalized : Vector2.zero;
        }

        /// <summary>The smallest nav radius class that fits a body of radius r.</summary>
        static int NavClass(float r)
        {
            for (int k = 0; k < NavR.Length; k++) if (NavR[k] >= r) return k;
            return NavR.Length - 1;
        }

        Vector2 NavAt(int n) => new Vector2((n % navW + 0.5f) * NavStep, (n / navW + 0.5f) * NavStep);

        int NavNode(Vector2 p)
        {
            int i = Mathf.FloorToInt(p.x / NavStep), j = Mathf.FloorToInt(p.y / NavStep);
            return i < 0 || j < 0 || i >= navW || j >= navH ? -1 : j * navW + i;
        }

        /// <summary>
        /// Keeps the nav state in step with the floor: new arrays for a new map (or a blown-open
        /// wall, which drops navMap), and, once a tick, the walls dropped when locked doors, pits or
        /// deep water change and the props redone when the set of blocking props changes. Either
        /// change bumps navVer.
        /// </summary>
        void NavSync()
        {
            if (navMap != map)
            {
                navMap = map;
                navW = Mathf.CeilToInt(map.w / NavStep); navH = Mathf.CeilToInt(map.h / NavStep);
                int n = navW * navH;
                navG = new float[n]; navFrom = new int[n]; navSeen = new int[n]; navClosed = new int[n];
                navHeap = new int[256]; navHeapF = new float[256];
                navWall = new byte[NavR.Length][]; navProp = new bool[NavR.Length][]; navPropDone = new bool[NavR.Length];
                navSearch = 0; navTime = float.NaN;
                navVer++;
            }
            if (navTime == time) return;
            navTime = time;
            WetSync();
            int lk = lockedDoors.Count + 1009 * pits.Count + 1000003 * deepTiles.Count;
            if (lk != navLockKey)
            {
                navLockKey = lk;
                for (int k = 0; k < navWall.Length; k++) navWall[k] = null;
                navVer++;
            }
            int pk = 17;
            foreach (Prop o in props) if (!o.dead && o.blocksMove) pk = pk * 31 + o.id;
            if (pk != navPropKey)
            {
                navPropKey = pk;
                for (int k = 0; k < navPropDone.Length; k++) navPropDone[k] = false;
                navVer++;
            }
        }

        /// <summary>Nodes a body of class k cannot stand on for the ground, built once per change.</summary>
        byte[] NavWalls(int k)
        {
            if (navWall[k] != null) return navWall[k];
            var wall = navWall[k] = new byte[navW * navH];
            for (int n = 0; n < wall.Length; n++)
                if (CircleBlocked(NavAt(n), NavR[k], false)) wall[n] = 1;
            return wall;
        }

        /// <summary>Nodes a body of class k cannot stand on for the props that block movement.</summary>
        bool[] NavProps(int k)
        {
            var blk = navProp[k] ??= new bool[navW * navH];
            if (navPropDone[k]) return blk;
            navPropDone[k] = true;
            Array.Clear(blk, 0, blk.Length);
            float r = NavR[k];
            foreach (Prop o in props)
            {
                if (o.dead || !o.blocksMove) continue;
                int i0 = Mathf.Max(0, Mathf.FloorToInt((o.pos.x - o.half.x - r) / NavStep)), i1 = Mathf.Min(navW - 1, Mathf.FloorToInt((o.pos.x + o.half.x + r) / NavStep));
                int j0 = Mathf.Max(0, Mathf.FloorToInt((o.pos.y - o.half.y - r) / NavStep)), j1 = Mathf.Min(navH - 1, Mathf.FloorToInt((o.pos.y + o.half.y + r) / NavStep));
                for (int j = j0; j <= j1; j++)
                    for (int i = i0; i <= i1; i++)
                        if (o.Overlaps(NavAt(j * navW + i), r)) blk[j * navW + i] = true;
            }
            return blk;
        }

        /// <summary>
        /// A* from the node under from to the node under to, over eight neighbours (diagonals only
        /// where both sides are open, so corners are not cut). The start and goal nodes are exempt
        /// from the blocked test, so a body grazing a wall or a target against one still counts. On
        /// success path holds the turning points and ends on to exactly.
        /// </summary>
        bool NavSearch(Vector2 from, Vector2 to, int k, int budget, List<Vector2> path)
        {
            path.Clear();
            int s = NavNode(from), g = NavNode(to);
            if (s < 0 || g < 0) return false;
            byte[] wall = NavWalls(k);
            bool[] prop = NavProps(k);
            bool Open(int n) => n == g || (wall[n] == 0 && !prop[n]);
            int gx = g % navW, gy = g / navW;
            // Octile distance: never more than the true cost with unit and root-two steps.
            float H(int n)
            {
                int dx = Math.Abs(n % navW - gx), dy = Math.Abs(n / navW - gy);
                return Math.Max(dx, dy) + 0.41421356f * Math.Min(dx, dy);
            }
            navSearch++;
            navHeapN = 0;
            navG[s] = 0f; navFrom[s] = s; navSeen[s] = navSearch;
            NavPush(s, H(s));
            while (navHeapN > 0 && budget-- > 0)
            {
                int c = NavPop();
                if (navClosed[c] == navSearch) continue;
                navClosed[c] = navSearch;
                if (c == g)
                {
                    // Walks back from the goal, keeping only the nodes where the heading turns.
                    path.Add(to);
                    for (int n = navFrom[g], next = g; n != s; next = n, n = navFrom[n])
                        if (navFrom[n] - n != n - next) path.Add(NavAt(n));
                    path.Reverse();
                    return true;
                }
                int cx = c % navW, cy = c / navW;
                for (int d = 0; d < 8; d++)
                {
                    int nx = cx + NavDx[d], ny = cy + NavDy[d];
                    if (nx < 0 || ny < 0 || nx >= navW || ny >= navH) continue;
                    int m = ny * navW + nx;
                    if (!Open(m) || d >= 4 && (!Open(cy * navW + nx) || !Open(ny * navW + cx))) continue;
                    float ng = navG[c] + (d < 4 ? 1f : 1.41421356f);
                    if (navSeen[m] == navSearch && navG[m] <= ng) continue;
                    navSeen[m] = navSearch; navG[m] = ng; navFrom[m] = c;
                    NavPush(m, ng + H(m));
                }
            }
            return false;
        }

        /// <summary>Binary min-heap on f; a node may sit in it twice, the stale copy is skipped when popped.</summary>
        void NavPush(int n, float f)
        {
            if (navHeapN == navHeap.Length) { Array.Resize(ref navHeap, navHeapN * 2); Array.Resize(ref navHeapF, navHeapN * 2); }
            int i = navHeapN++;
            while (i > 0)
            {
                int up = (i - 1) / 2;
                if (navHeapF[up] <= f) break;
                navHeap[i] = navHeap[up]; navHeapF[i] = navHeapF[up];
                i = up;
            }
            navHeap[i] = n; navHeapF[i] = f;
        }

        int NavPop()
        {
            int top = navHeap[0];
            int n = navHeap[--navHeapN];
            float f = navHeapF[navHeapN];
            int i = 0;
            while (true)
            {
                int l = i * 2 + 1;
                if (l >= navHeapN) break;
                if (l + 1 < navHeapN && navHeapF[l + 1] < navHeapF[l]) l++;
                if (f <= navHeapF[l]) break;
                navHeap[i] = navHeap[l]; navHeapF[i] = navHeapF[l];
                i = l;
            }
            navHeap[i] = n; navHeapF[i] = f;
            return top;
        }
    }
}
