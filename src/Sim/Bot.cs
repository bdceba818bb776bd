/*
 * Plays the game automatically: each frame Think reads the World and returns an InputState, and
 * Run feeds it to World.Tick. With a target in range it aims, fires in weapon-specific rhythms,
 * holds a distance band while strafing, sidesteps nearby enemy bullets and paths around cover.
 * Without one it walks to free items, chests, affordable shop goods, a stable NPC or the nearest
 * unexplored room. Steer follows a cached A* path over half-unit cells, and Unstick turns the move
 * when the player stops making progress. Run repeats this for a frame budget and returns a text
 * log of floors, death, victory, exceptions or a timeout dump.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Rogue.Sim
{
    public class Bot
    {
        World w;
        /// <summary>
        /// Random stream derived from the run seed, so a given seed replays the same bot choices;
        /// Run also draws the next biome from it.
        /// </summary>
        public readonly Rng rng;
        /// <summary>
        /// Remaining cells to walk, with the next waypoint first; null forces a replan, and Unstick
        /// and Run clear it.
        /// </summary>
        public List<Vector2Int> path;
        public Vector2 lastGoal;
        /// <summary>
        /// Goal cell the cached path was planned for; a different goal cell makes Steer replan.
        /// </summary>
        Vector2Int pathGoal = new Vector2Int(-1, -1);
        /// <summary>
        /// Seconds spent asking to move while barely moving.
        /// </summary>
        float stuckT;
        Vector2 lastPos;
        /// <summary>
        /// Frame counter advanced in combat and while in interact range; its remainders set the
        /// fire, switch and interact rhythms.
        /// </summary>
        int prevKeyFrame;
        /// <summary>
        /// Room the bot has committed to, kept until it is visited or wantMap no longer matches the
        /// current map.
        /// </summary>
        int wantRoom = -1;
        FloorMap wantMap;
        const float Cell = .5f;
        /// <summary>
        /// Earliest world time at which Steer may run FindPath again.
        /// </summary>
        float nextPlan;

        public Bot(World w, ulong seed) { this.w = w; rng = new Rng(seed ^ 0xB07);  }

        public InputState Think()
        {
            var i = new InputState();
            var p = w.player;
            var vis = w.RoomEnemies();
            Enemy target = null; float bd = 1e9f;
            // Nearest visible enemy by squared distance, so no square root is taken per enemy.
            foreach (var e in vis) { var d = (e.pos - p.pos).sqrMagnitude; if (d < bd) { bd = d; target = e; } }
            // The boss overrides the nearest enemy when it is active, in this room and within 12
            // units (squared distance under 144).
            if (w.boss != null && !w.boss.dead && !w.boss.hidden && w.boss.spawnT <= 0 && w.boss.room == w.curRoom && (w.boss.pos - p.pos).sqrMagnitude < 12 * 12) { target = w.boss; bd = (w.boss.pos - p.pos).sqrMagnitude; }

            if (target != null)
            {
                i.aim = World.Torso(target, target.def.scale);
                i.fire = true;
                // The post-increment tests the old count, so firePressed is true at counts 0, 6,
                // 12 and so on.
                i.firePressed = prevKeyFrame++ % 6 == 0;
                // Charge weapons are held for 40 of every 48 frames, then released so the charged
                // shot goes off.
                if (p.W.def.charge) i.fire = prevKeyFrame % 48 < 40;
                // Thrown weapons pulse four frames on and four off; this overrides the charge
                // rhythm.
                if (p.W.def.hold == HoldMode.Throw || p.W.def.hold == HoldMode.Both) i.fire = prevKeyFrame % 8 < 4;
                // With the magazine and reserve both empty, a finite weapon asks for the next
                // weapon every 20th frame.
                if (p.W.mag == 0 && !p.W.Infinite && p.W.ammo == 0 && p.weapons.Count > 1 && prevKeyFrame % 20 == 0) i.next = true;
                var dist = Mathf.Sqrt(bd);
                var toT = (target.pos - p.pos).normalized;
                // strafe
                var perp = World.Rot(toT, 90) * (Mathf.Sin(w.time * .9f) > 0 ? 1 : -1);
                // The range band comes from the weapon: a hand-to-hand weapon with range 2 against
                // a target of radius 0.5 gives opt 2.1 and min 0.8, while other weapons use 5.5
                // and 3.
                float opt = p.W.def.HandToHand ? p.W.def.range * .8f + target.r : 5.5f;
                float min = p.W.def.HandToHand ? p.W.def.range * .4f : 3f;
                // Beyond opt it closes in, inside min it backs off with a half-weight sidestep,
                // and in between it strafes; sin(0.9·time) flips the strafe side about every 3.5
                // seconds.
                i.move = dist > opt ? toT : dist < min ? (-toT + perp * .5f) : perp;
                // open up line
                if (!w.LineClear(World.Torso(p, 1), i.aim, true))
                {
                    // When the shot is blocked, it paths toward the target; Steer only returns a
                    // near-zero vector when already at the goal, and then blending with toT is
                    // used instead.
                    var st = Steer(target.pos);
                    i.move = st.sqrMagnitude > .01f ? st : (i.move + toT).normalized;
                }
                // dodge
                foreach (var b in w.bullets)
                    if (b.enemy && (b.pos - p.pos).magnitude < 1.4f && Vector2.Dot(b.vel, p.pos - b.pos) > 0 && rng.Chance(.08f)) { i.dodge = true; i.move = World.Rot(b.vel.normalized, 90); }
                if (p.dynamite > 2 && vis.Count >= 3 && rng.Chance(.004f)) i.dynamite = true;
                if (p.utility != null && p.utilCharge >= p.utility.rooms && rng.Chance(.01f)) i.utility = true;
                if (p.W.mag == 0) i.reload = true;
                Unstick(ref i);
                if (p.cart != null || p.boat != null) i.dodge = true;
                return i;
            }

            // With nothing to shoot, it aims one unit to the right.
            i.aim = p.pos + Vector2.right;

            // Goals in priority order, first match wins: wanted free items, chests when holding a
            // key, affordable shop goods, then a stable NPC.
            Vector2? goal = null; bool goalInteract = false;
            foreach (var k in w.pickups)
                if (k.kind == PickupKind.Item && k.price == 0 && w.curRoom >= 0 && w.map.RoomAt(k.pos) == w.curRoom && Wants(k)) { goal = k.pos; goalInteract = true; break; }
            if (goal == null)
                foreach (var z in w.chests)
                    if (!z.opened && p.keys > 0 && w.map.RoomAt(z.pos) == w.curRoom) { goal = z.pos; goalInteract = true; break; }
            if (goal == null)
                foreach (var k in w.pickups)
                    if (k.price > 0 && w.curRoom >= 0 && p.gold >= w.Price(k) && w.map.RoomAt(k.pos) == w.curRoom && k.kind != PickupKind.Ammo && (k.kind != PickupKind.Heart || p.hp < p.maxHp) && (k.kind != PickupKind.Item || Wants(k))) { goal = k.pos; goalInteract = true; break; }
            if (goal == null)
                foreach (var n in w.npcs) { if (n.kind == Interact.Stable) { goal = n.pos + Vector2.down * .5f; goalInteract = true; break; } }

            if (goal == null)
            {
                // Walk to next room.
                var tgt = wantRoom >= 0 && wantRoom < w.map.rooms.Count && !w.map.rooms[wantRoom].visited && w.map == wantMap ? w.map.rooms[wantRoom] : null;
                if (tgt == null)
                {
                    float best = 1e9f;
                    foreach (var r in w.map.rooms)
                    {
                        if (!r.discovered || r.visited) continue;
                        if (r.secret && !r.opened) continue;
                        // The boss room is left until it is one of at most one unvisited room; the
                        // count includes the current room if it is not yet visited.
                        if (r.type == RoomType.Boss && Unvisited() > 1) continue;
                        var dd = (r.Center - p.pos).sqrMagnitude;
                        if (dd < best) { best = dd; tgt = r; }
                    }
                }
                // With no candidate left, it falls back to the boss room.
                if (tgt == null) tgt = w.map.rooms[w.map.boss];
                wantRoom = tgt.id;
                wantMap = w.map;
                // Walks to a free spot near the room center, sized for the player radius plus a
                // 0.1 margin.
                goal = w.ClosestFree(tgt.Center, w.player.r + .1f);
            }

            var g = goal.Value;
            lastGoal = g;
            // Interact goals need to be within 0.4 units; room goals count as reached at 1.1.
            float stop = goalInteract ? .4f : 1.1f;
            if ((g - p.pos).magnitude < stop)
            {
                // Presses interact on every 20th frame in range, not every frame.
                if (goalInteract) i.interact = prevKeyFrame++ % 20 == 0;
            }
            else
            {
                i.move = Steer(g);
            }

            Unstick(ref i);
            return i;
        }

        bool Wants(Pickup k)
        {
            if (k.itemKind == ItemKind.Relic) return true;
            // Any weapon is wanted while fewer than 99 are held.
            if (k.itemKind == ItemKind.Weapon && w.player.weapons.Count < 99) return true;
            if (k.itemKind == ItemKind.Utility && w.player.utility == null) return true;
            return false;
        }

        int Unvisited() { int c = 0; foreach (var r in w.map.rooms) if (!r.visited) c++; return c; }

        void Unstick(ref InputState i)
        {
            var p = w.player;
            // Assumes 60 frames per second: each frame moving under 0.02 units while asking to
            // move adds 1/60 second.
            if ((p.pos - lastPos).magnitude < .02f && i.move.sqrMagnitude > .1f) stuckT += 1f / 60; else stuckT = 0;
            lastPos = p.pos;
            // From 0.6 seconds on, every frame turns the move by up to 120° either way and drops
            // the path; past 1.5 the timer resets and the count starts over.
            if (stuckT > .6f) { i.move = World.Rot(i.move, rng.Range(-120f, 120f)); path = null; if (stuckT > 1.5f) stuckT = 0; }
        }

        /// <summary>
        /// Cell (3,-1) has center (1.75,-0.25); CellOf maps (1.6,-0.1) to floor(3.2)=3 and
        /// floor(-0.2)=-1, which is the same cell.
        /// </summary>
        static Vector2 CellPos(Vector2Int c) => new Vector2(c.x * Cell + Cell / 2, c.y * Cell + Cell / 2);
        static Vector2Int CellOf(Vector2 p) => new Vector2Int(Mathf.FloorToInt(p.x / Cell), Mathf.FloorToInt(p.y / Cell));

        Vector2 Steer(Vector2 goal)
        {
            var p = w.player;
            var gc = CellOf(goal);
            // Replans when there is no path, the path is empty or the goal cell changed, but at
            // most every 0.25 seconds; until then it follows the old path or the straight line.
            if (path == null || gc != pathGoal || path.Count == 0)
            {
                if (w.time >= nextPlan)
                {
                    path = FindPath(p.pos, gc);
                    pathGoal = gc;
                    nextPlan = w.time + .25f;
                }
            }
            if (path == null || path.Count == 0) return (goal - p.pos).normalized;
            var c = CellPos(path[0]);
            // A waypoint within 0.22 units counts as reached and is dropped.
            if ((c - p.pos).magnitude < .22f)
            {
                path.RemoveAt(0);
                if (path.Count == 0) return (goal - p.pos).normalized;
                c = CellPos(path[0]);
            }
            return (c - p.pos).normalized;
        }

        // A* over 0.5 unit cells.
        List<Vector2Int> FindPath(Vector2 from, Vector2Int to)
        {
            var start = CellOf(from);
            var s = start;
            float sr = w.player.r;
            // If the start cell is blocked for the player's radius, it searches a 7×7 block for
            // the nearest free cell with a clear line to the start.
            if (w.CircleBlocked(CellPos(s), sr, true))
            {
                float bestD = 1e9f;
                for (int dy = -3; dy <= 3; dy++)
                    for (int dx = -3; dx <= 3; dx++)
                    {
                        var c = new Vector2Int(start.x + dx, start.y + dy);
                        float d = (CellPos(c) - from).sqrMagnitude;
                        if (d < bestD && !w.CircleBlocked(CellPos(c), sr, true) && w.LineClear(from, CellPos(c), false)) { bestD = d; s = c; }
                    }
            }
            var cameFrom = new Dictionary<Vector2Int, Vector2Int>();
            var g = new Dictionary<Vector2Int, int>();
            // Binary min-heap on f = g + h; duplicate entries are allowed, and stale ones are
            // expanded again instead of being skipped.
            var open = new List<KeyValuePair<int, Vector2Int>>(); // poor man's heap
            void Push(int f, Vector2Int c) { open.Add(new KeyValuePair<int, Vector2Int>(f, c)); int i = open.Count - 1; while (i > 0) { int par = (i - 1) / 2; if (open[par].Key <= open[i].Key) break; var t = open[par]; open[par] = open[i]; open[i] = t; i = par; } }
            Vector2Int Pop()
            {
                var r = open[0].Value;
                int last = open.Count - 1;
                open[0] = open[last];
                open.RemoveAt(last);
                int i = 0;
                while (true)
                {
                    int l = i * 2 + 1, rr = l + 1, m = i;
                    if (l < open.Count && open[l].Key < open[m].Key) m = l;
                    if (rr < open.Count && open[rr].Key < open[m].Key) m = rr;
                    if (m == i) break;
                    var t = open[m]; open[m] = open[i]; open[i] = t; i = m;
                }
                return r;
            }
            // Manhattan distance never overestimates with four neighbours of unit cost, so found
            // paths are shortest.
            int H(Vector2Int c) => Mathf.Abs(c.x - to.x) + Mathf.Abs(c.y - to.y);
            cameFrom[s] = s; g[s] = 0;
            Push(H(s), s);
            var dirs = new[] { Vector2Int.right, Vector2Int.left, Vector2Int.up, Vector2Int.down };
            float r2 = w.player.r;
            // Caps the search at 30000 pops; when it runs out, null is returned and Steer falls
            // back to a straight line.
            int budget = 30000;
            bool found = false;
            while (open.Count > 0 && budget-- > 0)
            {
                var cur = Pop();
                if (cur == to) { found = true; break; }
                int ng = g[cur] + 1;
                foreach (var d in dirs)
                {
                    var n = cur + d;
                    // A neighbour is only requeued if this route is strictly cheaper.
                    if (g.TryGetValue(n, out var old) && old <= ng) continue;
                    // The goal cell may be blocked so goals against walls are still reachable.
                    if (n != to && w.CircleBlocked(CellPos(n), r2, true)) continue;
                    g[n] = ng; cameFrom[n] = cur;
                    Push(ng + H(n), n);
                }
            }
            if (!found) return null;
            var raw = new List<Vector2Int>();
            // Walks back from the goal and leaves out s; s is added only when it differs from the
            // start cell, so the bot first moves onto the free cell.
            for (var c = to; c != s; c = cameFrom[c]) raw.Add(c);
            if (s != start) raw.Add(s);
            raw.Reverse();
            return raw;
        }

        /// <summary>
        /// Uses the World's default constructor, with no hero, loadout or difficulty.
        /// </summary>
        public static string Run(ulong seed, int maxMinutes = 30, bool god = false) => Run(seed, null, null, maxMinutes, god);

        public static string Run(ulong seed, HeroDef hero, int[] loadout, int maxMinutes = 30, bool god = false, int difficulty = 1)
        {
            var w = hero != null ? new World(seed, hero, difficulty, null, loadout) { god = god } : new World(seed) { god = god };
            var bot = new Bot(w, seed);
            var log = new System.Text.StringBuilder();
            // At 60 frames per second, 30 minutes gives 108000 frames.
            int frames = maxMinutes * 60 * 60;
            int floorStart = 0;
            for (int t = 0; t < frames; t++)
            {
                try { w.Tick(bot.Think()); }
                catch (System.Exception ex) { log.AppendLine($"EXCEPTION on floor {w.run.floor + 1} ({w.Biome.key}) at {w.run.time:0}s in {w.Room?.type.ToString() ?? "corridor"}: {ex}"); return log.ToString(); }
                // Events are cleared each tick so they do not pile up with nothing reading them.
                w.events.Clear();
                // Nor is there a boss card to read and close, so the intro does not wait for a key.
                w.introWait = false;
                if (w.playerDead) { log.AppendLine($"DIED on floor {w.run.floor + 1} ({w.Biome.key}) after {w.run.time:0}s, kills {w.run.kills}, in {w.Room?.type.ToString() ?? "corridor"}{(w.boss != null ? " vs " + w.boss.def.id + " at " + ((int)(w.boss.Hurt * 100)).ToString() + "%" : "")}"); break; }
                if (w.floorDone)
                {
                    log.AppendLine($"floor {w.run.floor + 1} {w.Biome.key}: cleared in {(t - floorStart) / 60f:0}s, rooms {w.map.rooms.Count}, kills {w.run.kills}, hp {w.player.hp}/{w.player.maxHp}, items [{string.Join(", ", w.run.found)}]");
                    if (w.victory) { log.AppendLine($"VICTORY in {w.run.time:0}s, score {w.run.Score}"); break; }
                    var next = w.NextBiomes();
                    // Picks the next biome with the bot's rng and clears the path, whose cells
                    // belong to the previous floor.
                    w.AdvanceFloor(next[bot.rng.Range(0, next.Count)].key);
                    bot.path = null;
                    floorStart = t;
                }
            }
            var rm = w.Room;
            if (!w.playerDead && !w.victory)
            {
                // On timeout, dumps the room state, enemies, pickups, chests, unvisited rooms and
                // one last decision to show where the bot stalled.
                log.AppendLine($"TIMEOUT on floor {w.run.floor + 1}, room {w.curRoom} {rm?.type.ToString() ?? "corridor"} locked={rm != null && rm.locked} waves={(rm != null ? rm.wavesLeft : 0)}, pos {w.player.pos}, keys {w.player.keys}, gold {w.player.gold}, prompt '{w.prompt}', kills {w.run.kills}");
                foreach (var e in w.enemies)
                    log.AppendLine($"  enemy {e.def.id} @{e.pos} room {e.room} state {e.state} hp {e.hp:0} spawn {e.spawnT:0.0} solid={w.CircleBlocked(e.pos, e.r, true, e.def.flying)}");
                foreach (var k in w.pickups)
                    if (w.map.RoomAt(k.pos) == w.curRoom && (k.kind == PickupKind.Item || k.price > 0)) log.AppendLine($"  pickup {k.kind} {k.itemId} @{k.pos} ${k.price}");
                foreach (var z in w.chests)
                    if (w.map.RoomAt(z.pos) == w.curRoom) log.AppendLine($"  chest @{z.pos} opened={z.opened}");
                foreach (var r in w.map.rooms) if (!r.visited) log.AppendLine($"  unvisited room {r.id} {r.type} discovered={r.discovered} center {r.Center}");
                // This extra Think also advances the bot's counters and rng, which does not matter
                // because the run is over.
                var bi = bot.Think();
                log.AppendLine($"  bot move {bi.move} interact {bi.interact} fire {bi.fire} weapons {w.player.weapons.Count} cur {w.player.W.def.id} mag {w.player.W.mag} ammo {w.player.W.ammo}");
            }
            return log.ToString();
        }
    }
}
