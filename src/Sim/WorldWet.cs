/*
 * Builds lake water for rooms, the skiffs players ride across it and the stilt houses on its
 * banks, and maps each boss's current state to an arm pose with grip and muzzle positions.
 * MakeLake places Water hazards inside a wobbly ellipse, marking them deep only where DeepHere
 * allows, then launches a boat on a floating cell. FordDeepWater then clears the deep flag from
 * any room whose deep water leaves a door unreachable from the player. BoardBoatNear and
 * RollIntoBoat enter a boat through BoardBoat, RideBoat steers it or rolls the player off, and
 * UpdateBoats moves every boat one axis at a time, testing each step with Floats. The player's
 * boat, the cartCd cooldown and boatLeft are shared across these calls, so boarding, leaving and
 * re-solidifying a hull happen in that order over several frames. ArmOf picks a BossArm from the
 * boss brain and state, and ArmGrip, ArmMuzzle and ArmReach turn it into world positions scaled by
 * the enemy's def.scale.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Rogue.Sim {
    public partial class World {
        /// <summary>
        /// Does nothing unless at least one hazard is deep. Each pass flood-fills the walkable
        /// floor reachable from the player. It then finds a room with deep water that has a door
        /// the fill never reached, and turns every deep hazard in that room shallow. Passes repeat
        /// until every door next to deep water can be reached.
        /// </summary>
        void FordDeepWater() {
            bool anyDeep = false;
            foreach (var h in hazards) if (h.deep) { anyDeep = true; break; }
            if (!anyDeep) return;
            int w = map.w, ht = map.h;
            // A pass that does not break clears one room's deep flags, so that room cannot be
            // picked again. That makes rooms.Count clearing passes plus one confirming pass
            // enough; with 3 rooms the loop runs at most 4 times.
            for (int pass = 0; pass < map.rooms.Count + 1; pass++) {
                wetCount = -1; WetSync();                       // deep water changed; rebuild the cached water
                var seen = new bool[w * ht];
                var q = new Queue<int>();
                // The fill starts from the free spot nearest the player, tested with a 0.35
                // radius. Its cell goes into the row-major index y * w + x.
                var start = ClosestFree(player.pos, 0.35f);
                int sx = Mathf.FloorToInt(start.x), sy = Mathf.FloorToInt(start.y);
                seen[sy * w + sx] = true; q.Enqueue(sy * w + sx);
                while (q.Count > 0) {
                    // Decodes the row-major index: with w = 40, i = 85 gives x = 5 and y = 2.
                    int i = q.Dequeue(), x = i % w, y = i / w;
                    for (int d = 0; d < 4; d++) {
                        // d picks the four neighbours in order: 0 is +x, 1 is -x, 2 is +y and 3 is
                        // -y.
                        int nx = x + (d == 0 ? 1 : d == 1 ? -1 : 0), ny = y + (d == 2 ? 1 : d == 3 ? -1 : 0);
                        if (nx < 0 || ny < 0 || nx >= w || ny >= ht || seen[ny * w + nx]) continue;
                        // Deep tiles count as walls here, so the fill measures only what the
                        // player can reach on foot.
                        if (map.Get(nx, ny) != Tile.Floor || pits.Contains(ny * w + nx) || deepTiles.Contains(ny * w + nx)) continue;
                        bool blocked = false;
                        // Tests the neighbour's cell centre with a 0.3 radius. Props tagged "boat"
                        // are skipped, so a moored skiff never seals off a passage.
                        foreach (var p in props)
                            if (p.blocksMove && p.tag != "boat" && p.Overlaps(new Vector2(nx + 0.5f, ny + 0.5f), 0.3f)) { blocked = true; break; }
                        if (blocked) continue;
                        // A cell is marked when it is queued, not when it is dequeued, so each
                        // cell enters the queue once.
                        seen[ny * w + nx] = true; q.Enqueue(ny * w + nx);
                    }
                }
                Room bad = null;                                // first room whose deep water cuts a door off from the player
                foreach (var r in map.rooms) {
                    if (r.secret) continue;
                    bool deep = false;
                    // A room counts as deep when any deep hazard lies inside it according to
                    // RoomAt.
                    foreach (var h in hazards) if (h.deep && map.RoomAt(h.pos) == r.id) { deep = true; break; }
                    if (!deep) continue;
                    // A door cell left false in seen means this room's water cuts that door off
                    // from the player.
                    foreach (var door in r.doors) if (!seen[door.y * w + door.x]) { bad = r; break; }
                    if (bad != null) break;
                }
                if (bad == null) break;
                // Clears every deep hazard in the chosen room, not only the cells that block. The
                // next pass rebuilds the water cache before it fills again.
                foreach (var h in hazards) if (h.deep && map.RoomAt(h.pos) == bad.id) h.deep = false;
            }
            // If the loop ends on its pass limit right after clearing flags, no WetSync has run
            // since that change, so the cache is marked stale once more.
            wetCount = -1;
        }
        /// <summary>
        /// Deep water appears only in Bayou rooms that are not boss rooms, and never during a
        /// tutorial run. MakeLake calls this for every cell, so a whole lake is either deep or
        /// shallow.
        /// </summary>
        bool DeepHere(Room r) => Biome.biome == Rogue.Sim.Biome.Bayou && r.type != RoomType.Boss && !run.tutorial;

        /// <summary>
        /// Probes outward along dir from 0.4 to 3.2 cells in 0.2 steps, 15 probes in all. It
        /// returns the first point where the player's circle is not blocked. On failure, at is left
        /// at from and the result is false.
        /// </summary>
        bool Landing(Vector2 from, Vector2 dir, out Vector2 at) {
            for (float d = 0.4f; d <= 3.2f; d += 0.2f) {
                at = from + dir * d;
                if (!CircleBlocked(at, player.r, true)) return true;
            }
            at = from;
            return false;
        }

        /// <summary>
        /// A boat floats at a point when its centre and two side points at 55% of its half-width
        /// are wet. For half.x = 0.82 those side points sit 0.451 to each side. No other live,
        /// move-blocking prop may overlap the boat's box widened by 70% of its half-size.
        /// </summary>
        bool Floats(Prop b, Vector2 at) {
            if (!Wet(at) || !Wet(at + new Vector2(b.half.x * 0.55f, 0)) || !Wet(at - new Vector2(b.half.x * 0.55f, 0))) return false;
            foreach (var p in props)
                if (p != b && !p.dead && p.blocksMove
                        && Mathf.Abs(p.pos.x - at.x) < p.half.x + b.half.x * 0.7f
                        && Mathf.Abs(p.pos.y - at.y) < p.half.y + b.half.y * 0.7f) return false;
            return true;
        }

        /// <summary>
        /// Lake radii are clamped by the room: a is at most 34% of the room's width, and b at most
        /// 30% of its height. The centre is jittered up to 1.5 cells sideways and 1 cell
        /// vertically, and two random phases shape the wobble of the shoreline.
        /// </summary>
        void MakeLake(Room r) {
            var cc = r.Center;
            // Example: in a room 12 cells wide with a random draw of 6, a = min(4.08, 6) = 4.08.
            float a = Mathf.Min(r.rect.width * 0.34f, rng.Range(4.5f, 7f)), b = Mathf.Min(r.rect.height * 0.3f, rng.Range(2.6f, 3.8f));
            var c = cc + new Vector2(rng.Range(-1.5f, 1.5f), rng.Range(-1f, 1f));
            float ph = rng.Range(0, 6.28f), ph2 = rng.Range(0, 6.28f);
            var Home = new List<Vector2>();
            // The scan box is padded by 2 cells. The wobble can stretch the shoreline by 26%, and
            // with a ≤ 7 that reaches at most 1.82 cells past a, so the padding is enough.
            for (int x = Mathf.FloorToInt(c.x - a - 2); x <= Mathf.CeilToInt(c.x + a + 2); x++)
            for (int y = Mathf.FloorToInt(c.y - b - 2); y <= Mathf.CeilToInt(c.y + b + 2); y++) {
                var p = new Vector2(x + 0.5f, y + 0.5f);
                float ang = Mathf.Atan2(p.y - c.y, p.x - c.x);
                // Sine terms with 3 and 5 lobes keep the radius scale between 0.74 and 1.26.
                float wob = 1 + 0.16f * Mathf.Sin(ang * 3 + ph) + 0.1f * Mathf.Sin(ang * 5 + ph2);
                // These are normalised ellipse coordinates; a cell lies inside the lake when ex² +
                // ey² ≤ 1.
                float ex = (p.x - c.x) / (a * wob), ey = (p.y - c.y) / (b * wob);
                if (ex * ex + ey * ey > 1) continue;                // outside the wobbly shoreline
                if (!r.Contains(p, DeepHere(r) ? 2.2f : 1.2f)) continue;   // deep water keeps a wide shore, shallow water a slim rim
                // Deep lakes keep 3.4 cells clear of doors and shallow lakes 2.6. Cells on rails,
                // off the floor or on pits are skipped.
                if (NearDoor(r, p, DeepHere(r) ? 3.4f : 2.6f) || OnRails(p) || map.Get(x, y) != Tile.Floor || IsPit(x, y)) continue;
                var hit = PropAt(p, 0.45f);
                // An indestructible prop that blocks movement keeps its cell dry. Any other prop
                // under a water cell is flagged dead and swept away after the scan.
                if (hit != null) { if (!hit.destructible && hit.blocksMove) continue; hit.dead = true; }
                // Water already within about 0.32 cells (the square root of 0.1) blocks a new
                // hazard, so overlapping lakes never stack two hazards on one cell.
                bool dup = false; foreach (var o in hazards) if (o.kind == HazardKind.Water && (o.pos - p).sqrMagnitude < 0.1f) dup = true;
                if (dup) continue;
                hazards.Add(new Hazard { id = NewId(), kind = HazardKind.Water, pos = p, r = 0.5f, deep = DeepHere(r) });
                Home.Add(p);
            }
            // Dead props are removed once, after the whole scan, rather than while cells are still
            // being placed.
            props.RemoveAll(p => p.dead);
            if (Home.Count < 14) return;                          // a chip the shoreline swallowed; skip the skiff too
            // The skiff is registered through NewScenery, so it is added to props at once. Its
            // "boat" tag is what FordDeepWater's fill ignores.
            var sb = NewScenery("boat", c, new Vector2(0.82f, 0.3f));
            sb.tag = "boat"; sb.blocksShots = false; sb.axis = Vector2.right;
            var launch = c; float best = -1;
            // Picks the floating cell farthest from the centre, with up to 1.5 cells of random
            // jitter, which favours spots near the shore. best starts at -1, so the first floating
            // cell always wins at least once; if no cell floats, launch stays at c.
            foreach (var cell in Home) {
                if (!Floats(sb, cell)) continue;
                float score = (cell - c).magnitude + rng.Range(0, 1.5f);
                if (score > best) { best = score; launch = cell; }
            }
            sb.pos = launch; boats.Add(sb);
            // If the chosen spot still fails Floats, for example when no cell floated and launch
            // is the centre, the boat is flagged dead and taken out of both props and boats.
            if (!Floats(sb, launch)) { sb.dead = true; props.Remove(sb); boats.Remove(sb); }
            int banditN = rng.Range(1, 3);
            // Makes up to 40 random tries to place banditN stilt houses, so fewer may be placed.
            for (int tries = 0, n = 0; tries < 40 && n < banditN; tries++) {
                var p = Home[rng.Range(0, Home.Count)];
                var dir = (p - c).normalized;
                // A cell exactly at the lake centre has no outward direction, so that try is
                // skipped.
                if (dir == Vector2.zero) continue;
                var q = p;
                // Walks outward in 0.7-cell steps while the point is still wet, at most 6 steps
                // (4.2 cells).
                for (int s = 0; s < 6 && Wet(q); s++) q += dir * 0.7f;
                // Example: q = (10.3, 5.74) snaps to (10.5, 5.5).
                q += dir * 0.4f; q = new Vector2(Mathf.Round(q.x * 2) / 2f, Mathf.Round(q.y * 2) / 2f);   // a half cell past the bank, on the sprite grid
                // A house spot must be dry, at least 2.2 cells inside the room, 4 or more from any
                // door, and free in FreeSpot's test.
                if (Wet(q) || !r.Contains(q, 2.2f) || NearDoor(r, q, 4) || !FreeSpot(r, q, 2.2f, false, 1.4f)) continue;
                // Stilt houses are kept at least 5 cells apart.
                bool tooClose = false; foreach (var o in props) if (o.art == "stilthouse" && (o.pos - q).magnitude < 5) tooClose = true;
                if (tooClose) continue;
                var sh = NewScenery("stilthouse", q, new Vector2(1.05f, 0.42f));
                sh.variant = rng.Range(0, 2); sh.destructible = false;
                n++;
            }
        }

        /// <summary>
        /// New scenery is indestructible with 999 hp and is added to props right away. Its other
        /// fields, such as blocksMove, are left at their Prop defaults for the caller to set.
        /// </summary>
        Prop NewScenery(string art, Vector2 at, Vector2 half) {
            var p = new Prop { id = NewId(), pos = at, art = art, kind = PropKind.Scenery, half = half, destructible = false, hp = 999 };
            props.Add(p); return p;
        }

        /// <summary>
        /// Distance runs from the player's centre to the boat's box and is 0 inside it. Example: a
        /// boat at (5, 5) with half (0.82, 0.3) and the player at (6.2, 5) gives dx = 0.38 and dy =
        /// 0, so d = 0.38. Only a live boat closer than reach is returned.
        /// </summary>
        Prop BoatBeside(Player p, float reach) {
            Prop best = null; float bd = reach;
            foreach (var b in boats) {
                if (b.dead) continue;
                float dx = Mathf.Max(0, Mathf.Abs(b.pos.x - p.pos.x) - b.half.x);
                float dy = Mathf.Max(0, Mathf.Abs(b.pos.y - p.pos.y) - b.half.y);
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                if (d < bd) { bd = d; best = b; }
            }
            return best;
        }

        /// <summary>
        /// The hull stops blocking movement while ridden so the player can sit on it. Setting rollT
        /// to 0 ends any roll in progress, and boatLeft is cleared because the player is on a boat
        /// again.
        /// </summary>
        void BoardBoat(Prop b, Vector2 going) {
            var pl = player;
            pl.boat = b; pl.cartCd = 0.28f; pl.rollT = 0; boatLeft = null;
            b.blocksMove = false;
            b.vel += going * 3;                               // a rolled-in run carries into the hop, like the mine cart
            pl.pos = b.pos; pl.vel = Vector2.zero;
            Emit(Ev.Cart, b.pos, going, 10);
        }

        void LeaveBoat() {
            var pl = player;
            var b = pl.boat;
            if (b == null) return;
            // The 0.45 cooldown is longer than boarding's 0.28, and both boarding paths refuse
            // while cartCd > 0, so the player cannot hop straight back on.
            pl.boat = null; pl.cartCd = 0.45f; boatLeft = b;
            // The hull stays passable until the player is clear of it; UpdateBoats makes it solid again.
        }

        bool BoardBoatNear(Vector2 mv) {
            var pl = player;
            // Returns false and leaves the input alone when the player already rides a boat or
            // cart, is cooling down, or no boats exist.
            if (pl.boat != null || pl.cart != null || pl.cartCd > 0 || boats.Count == 0) return false;
            var b = BoatBeside(pl, pl.r + 1.2f);
            if (b == null) return false;
            // When a boat sits within a step, the press on the hull outranks wading into the open
            // tile beside it; a press that points off that side still lets the player walk away.
            if (mv.sqrMagnitude > 0.01f && Vector2.Dot(mv.normalized, (b.pos - pl.pos).normalized) < 0.2f) return false;
            BoardBoat(b, Vector2.zero);
            return true;
        }

        /// <summary>
        /// Boards only on contact, within 0.16 of the player's radius, and only with a roll pointed
        /// within about 72° of the boat. The boat just left is ignored, so rolling off a hull never
        /// re-boards it.
        /// </summary>
        void RollIntoBoat() {
            var pl = player;
            if (pl.cartCd > 0 || boats.Count == 0) return;
            var b = BoatBeside(pl, pl.r + 0.16f);
            if (b == null || b == boatLeft || Vector2.Dot(pl.rollDir, (b.pos - pl.pos).normalized) < 0.3f) return;
            BoardBoat(b, pl.rollDir);
        }

        void RideBoat(InputState inp, Vector2 mv, float dt) {
            var pl = player; var b = pl.boat;
            if (inp.dodge && pl.cartCd <= 0) {
                // The roll direction comes from the stick first, then the aim, and falls back to
                // straight down.
                var dir = mv.sqrMagnitude > 0.01f ? mv.normalized : pl.aim.sqrMagnitude > 0.01f ? pl.aim.normalized : Vector2.down;
                // From deep water a roll needs a landing point; without one the roll is refused
                // with a short cooldown. boatLanding is filled in by Landing as it searches.
                if (Deep(b.pos) && !Landing(b.pos, dir, out boatLanding)) {
                    pl.cartCd = 0.35f;
                    Emit(Ev.Denied, pl.pos, default, 0, "No shore that way");
                    return;
                }
                // boatRoll records whether the roll began over deep water.
                boatRoll = Deep(b.pos);
                LeaveBoat(); StartRoll(dir);
                return;
            }
            var want = mv.sqrMagnitude > 0.05f ? mv.normalized * BoatMax : Vector2.zero;
            // The boat speeds up toward BoatMax at 11 per second and coasts down at 3.2 per
            // second. At dt = 0.016 that is about 0.18 or 0.05 of velocity change per frame.
            b.vel = Vector2.MoveTowards(b.vel, want, (want == Vector2.zero ? 3.2f : 11f) * dt);
            // Facing only flips when horizontal speed tops 0.3, so a mostly vertical drift keeps
            // its last facing.
            if (Mathf.Abs(b.vel.x) > 0.3f) b.axis = new Vector2(Mathf.Sign(b.vel.x), 0);
        }

        void UpdateBoats(float dt) {
            var pl = player;
            // A player on a dead boat, or a dead player, is put ashore first, so the boat loop
            // below never drags a corpse along.
            if (pl.boat != null && (pl.boat.dead || playerDead)) LeaveBoat();
            // A boat just left turns solid again once the player has boarded one or is clear of its hull.
            if (boatLeft != null && (pl.boat != null || !pl.Rolling && !boatLeft.Overlaps(pl.pos, pl.r * 0.9f))) {
                // When the player has re-boarded the same hull, it stays passable because it is
                // being ridden.
                if (pl.boat != boatLeft) boatLeft.blocksMove = true;
                boatLeft = null;
            }
            foreach (var b in boats) {
                if (b.dead) continue;
                bool ridden = pl.boat == b;
                // Only boats nobody rides slow down on their own, at 2.4 per second.
                if (!ridden) b.vel = Vector2.MoveTowards(b.vel, Vector2.zero, 2.4f * dt);
                // 0.0004 is a speed of 0.02; anything slower is treated as still.
                if (b.vel.sqrMagnitude > 0.0004f) {
                    // x and y move separately, so a boat blocked on one axis still slides along
                    // the other instead of stopping dead. A blocked axis above speed 3 emits a
                    // bump event, and only that axis's velocity is zeroed.
                    var nx = b.pos + new Vector2(b.vel.x * dt, 0);
                    if (Floats(b, nx)) b.pos = nx;
                    else { if (Mathf.Abs(b.vel.x) > 3) Emit(Ev.Cart, b.pos, new Vector2(Mathf.Sign(b.vel.x), 0), 11f); b.vel.x = 0; }
                    var ny = b.pos + new Vector2(0, b.vel.y * dt);
                    if (Floats(b, ny)) b.pos = ny;
                    else { if (Mathf.Abs(b.vel.y) > 3) Emit(Ev.Cart, b.pos, new Vector2(0, Mathf.Sign(b.vel.y)), 11f); b.vel.y = 0; }
                }
                // The rider is placed after both axis moves, so the player ends the frame on the
                // boat's final position and velocity.
                if (ridden) { pl.pos = b.pos; pl.vel = b.vel; pl.safePos = pl.pos; }
            }
        }

        /// <summary>
        /// Shorthand that builds a BossArm from the weapon, hold and flags.
        /// </summary>
        static BossArm Arm(string w, ArmHold h, bool follow = false, string off = null, bool once = false)
            => new BossArm { weapon = w, hold = h, follow = follow, off = off, once = once };

        // Where each state leaves the arm: the hold, the weapon in each hand, whether it tracks
        // the boss's aim, and whether it is thrown once and held.
        public static BossArm ArmOf(Enemy e) {
            // st is -1 while a transition runs; no numeric case matches -1, so those tables fall
            // to their default pose. t is the time spent in the state and splits some states into
            // two poses.
            int st = e.transT > 0 ? -1 : e.state; float t = e.t;
            // A brain with no table here falls through to the default BossArm returned at the end.
            switch (e.def.brain) {
                case Brain.BossTutor:
                    return st == TutorShots ? Arm("bw_peacemaker", ArmHold.Aim)
                                            : Arm("bw_peacemaker", ArmHold.Rest);
                case Brain.BossBandit:
                    switch (st) {
                        case 0: case BanditRoll: return Arm("bw_peacemaker", ArmHold.Twin, off: "bw_peacemaker");
                        case 30: case 41: case 43: return Arm("bw_peacemaker", ArmHold.Twin, follow: true, off: "bw_peacemaker");
                        case 42: return Arm("bw_c_dynamite", ArmHold.Throw, off: "bw_peacemaker");   // pulls the keg, sets it down
                        default: return Arm("bw_peacemaker", ArmHold.Rest, off: "bw_peacemaker");
                    }
                case Brain.BossProphet:
                    switch (st) {
                        case 33: return Arm("bw_staff", ArmHold.Slam);
                        case 28: return Arm("bw_censer", ArmHold.Swing);
                        case 4: return Arm("bw_censer", ArmHold.Spin, follow: true);
                        case 44: return Arm("bw_blunderbuss", ArmHold.Aim);
                        case 45: case 46: return Arm("bw_staff", ArmHold.Raise);
                        default: return Arm("bw_staff", ArmHold.Rest);
                    }
                case Brain.BossVoss:
                    // The fractional part of t3 is dropped, so t3 = 1.7 is phase 1. Phase 0 uses
                    // the colts, phase 1 the sharps, and any other phase the bowie.
                    int ph = (int)e.t3;                  // the duel's phase
                    if (ph == 0) switch (st) {
                        case VLeftRight: case VCrossfire: case VRollFire: return Arm("bw_navycolt", ArmHold.Twin, off: "bw_navycolt");
                        case VFan: return Arm("bw_navycolt", ArmHold.Aim, follow: true);
                        default: return Arm("bw_navycolt", ArmHold.Rest, off: "bw_navycolt");
                    }
                    if (ph == 1) switch (st) {
                        case VBuffalo: case VLever: case VThrough: return Arm("bw_sharps", ArmHold.Aim);
                        case VFallBack: return Arm("bw_sharps", ArmHold.Swing);
                        default: return Arm("bw_sharps", ArmHold.Rest);
                    }
                    switch (st) {
                        case VClose: case VWaltz: case VRollThrough: case VLunge:
                            return Arm("bw_bowie", ArmHold.Swing, off: "bw_bowie");
                        // 322 throws the blade once. 323 holds one bowie with no off-hand weapon.
                        case 322: return Arm("bw_bowie", ArmHold.Throw, once: true, off: "bw_bowie");
                        case 323: return Arm("bw_bowie", ArmHold.Rest);
                        default: return Arm("bw_bowie", ArmHold.Rest, off: "bw_bowie");
                    }
                case Brain.BossMarshal:
                    switch (st) {
                        case 6: case 31: case 50: return Arm("bw_navycolt", ArmHold.Aim);
                        case 49: return Arm("bw_navycolt", ArmHold.Aim, follow: true);
                        case 48: return Arm("bw_winchester", ArmHold.Aim, follow: true);
                        case 47: return Arm("bw_navycolt", ArmHold.Raise);
                        default: return Arm("bw_navycolt", ArmHold.Rest);
                    }
                case Brain.BossDentist:
                    switch (st) {
                        case 15: return Arm("bw_knife", ArmHold.Throw);
                        case 5: return Arm("bw_cards", ArmHold.Spin, follow: true);
                        case 51: case 54: return Arm("bw_cards", ArmHold.Raise);
                        case 52: return Arm("bw_c_ether", ArmHold.Throw);   // draws the pad from his pocket, turns to us
                        case 53: return Arm("bw_forceps", ArmHold.Thrust);
                        default: return Arm("bw_forceps", ArmHold.Rest);
                    }
                case Brain.BossTrapper:
                    switch (st) {
                        case 21: return Arm("bw_c_trap", ArmHold.Throw);       // palms a trap and flings it down
                        case 58: return Arm("bw_hatchet", ArmHold.Throw);
                        // Here one state shows two poses over time: the net is thrown once before
                        // t = 1.05 and the sharps are aimed after it. States 65, 66 and 70 split
                        // the same way.
                        case 60: return t < 1.05f ? Arm("bw_c_net", ArmHold.Throw, once: true) : Arm("bw_sharps", ArmHold.Aim);
                        case 61: return Arm("bw_bowie", ArmHold.Swing);
                        case 62: return Arm("bw_sharps", ArmHold.Aim);
                        case 59: return Arm("bw_sharps", ArmHold.Raise);
                        default: return Arm("bw_sharps", ArmHold.Rest);
                    }
                case Brain.BossColonel:
                    switch (st) {
                        case 29: return Arm("bw_sabre", ArmHold.Thrust);
                        case 63: return Arm("bw_sabre", ArmHold.Swing);
                        case 9: return Arm("bw_c_bottle", ArmHold.Throw, off: "bw_sabre");
                        case 65: return t < 1.0f ? Arm("bw_torch", ArmHold.Throw, once: true) : Arm("bw_lemat", ArmHold.Aim);
                        case 66: return t < 1.4f ? Arm("bw_lemat", ArmHold.Up) : Arm("bw_lemat", ArmHold.Aim);
                        case 64: return Arm("bw_sabre", ArmHold.Raise);
                        default: return Arm("bw_sabre", ArmHold.Rest);
                    }
                case Brain.BossLady:
                    switch (st) {
                        case 7: return Arm("bw_coachgun", ArmHold.Aim);
                        case 67: return Arm("bw_c_teacup", ArmHold.Throw, off: "bw_parasol");
                        case 69: return Arm("bw_parasol_open", ArmHold.Spin, follow: true);
                        case 70: return t < 1.1f ? Arm("bw_parasol", ArmHold.Rest) : Arm("bw_ladyluck", ArmHold.Spin, follow: true);   // reveal spin
                        case 68: case 71: return Arm("bw_parasol", ArmHold.Raise);
                        default: return Arm("bw_parasol", ArmHold.Rest);
                    }
                case Brain.BossBaron:
                    switch (st) {
                        case 10: return Arm("bw_gatling", ArmHold.Hip, follow: true);
                        case 73: return Arm("bw_c_moneybag", ArmHold.Throw, off: "bw_cane");   // a sack of gold, lobbed at the aim
                        case 76: return Arm("bw_c_moneybag", ArmHold.Slam);
                        case 75: return Arm("bw_c_spike", ArmHold.Throw, off: "bw_cane");   // a railroad spike pulled from the coat, thrown overhand
                        case 32: case 72: case 74: return Arm("bw_cane", ArmHold.Raise);
                        default: return Arm("bw_cane", ArmHold.Rest);
                    }
                case Brain.BossChief:
                    switch (st) {
                        case 77: return Arm("bw_truncheon", ArmHold.Swing);
                        case 78: return Arm("bw_truncheon", ArmHold.Raise);
                        case 79: return Arm("bw_shotgun", ArmHold.Aim);
                        case 80: return Arm("bw_navycolt", ArmHold.Up);
                        case 11: case 32: return Arm("bw_truncheon", ArmHold.Raise);
                        default: return Arm("bw_truncheon", ArmHold.Rest);
                    }
                case Brain.BossMiner:
                    switch (st) {
                        case 20: return Arm("bw_pickaxe", ArmHold.Throw, once: true);
                        // With a null weapon, ArmMuzzle falls back to a 0.4-cell muzzle and
                        // ArmReach to a reach of 0.7.
                        case 81: return Arm(null, ArmHold.Push);
                        case 25: case 83: case 84: return Arm("bw_pickaxe", ArmHold.Slam);
                        case 82: return Arm("bw_c_lantern", ArmHold.Throw, once: true, off: "bw_pickaxe");   // lantern palmed off the left hand mid-step
                        default: return Arm("bw_pickaxe", ArmHold.Rest);
                    }
                case Brain.BossPowder:
                    switch (st) {
                        case 85: return Arm("bw_c_keg", ArmHold.Throw, once: true);
                        case 1: case ChainBlast: return Arm("bw_c_dynamite", ArmHold.Throw);
                        default: return Arm("bw_c_dynamite", ArmHold.Rest);
                    }
                case Brain.BossRustler:
                    switch (st) {
                        case 17: return Arm("bw_c_loop", ArmHold.Throw, once: true);
                        case 92: return Arm("bw_c_loop", ArmHold.Spin, follow: true);
                        case 90: return Arm("bw_brand", ArmHold.Swing);
                        case 91: return Arm("bw_schofield", ArmHold.Aim);
                        case 16: case 93: return Arm("bw_schofield", ArmHold.Raise);
                        default: return Arm("bw_schofield", ArmHold.Rest);
                    }
                case Brain.BossMadame:
                    switch (st) {
                        case 18: return Arm("bw_rod", ArmHold.Swing);
                        case 99: return Arm("bw_rod", ArmHold.Swing, follow: true);
                        case 98: return Arm("bw_c_pot", ArmHold.Throw, once: true, off: "bw_rod");
                        case 100: return Arm("bw_c_bait", ArmHold.Throw, once: true, off: "bw_rod");
                        case 3: case 101: return Arm("bw_rod", ArmHold.Raise);
                        default: return Arm("bw_rod", ArmHold.Rest);
                    }
                case Brain.BossGeneral:
                    switch (st) {
                        case 105: case 108: return Arm("bw_cannon", ArmHold.Hip);
                        case 107: return Arm("bw_sabre", ArmHold.Thrust);
                        case 13: return Arm("bw_navycolt", ArmHold.Spin, follow: true);
                        case 19: case 106: return Arm("bw_sabre", ArmHold.Raise);
                        default: return Arm("bw_sabre", ArmHold.Rest);
                    }
                case Brain.BossSergeant:
                    switch (st) {
                        case 12: return Arm("bw_g_mortar", ArmHold.Ground);
                        case 109: return Arm("bw_bayonet", ArmHold.Thrust);
                        case 110: return Arm("bw_c_dynamite", ArmHold.Throw, off: "bw_bayonet");
                        case 111: return Arm("bw_bayonet", ArmHold.Aim, follow: true);
                        case 112: case 113: return Arm("bw_gatling", ArmHold.Hip, follow: true);
                        default: return Arm("bw_bayonet", ArmHold.Rest);
                    }
            }
            return default;
        }

        // The direction to the left of a facing; side flips the left-hand twin.
        static Vector2 ArmLeft(Vector2 g) => new Vector2(-g.y, g.x);

        /// <summary>
        /// The shoulder sits 0.42 × scale above the feet, and most holds offset the hand from it
        /// along the facing g. Up ignores g and only uses the sign of aim.x. Ground puts the hand
        /// 0.6 × scale out from the feet.
        /// </summary>
        public static Vector2 ArmGrip(Enemy e, ArmHold hold, Vector2 g, int side = 1) {
            float sc = e.def.scale;
            var shoulder = e.pos + Vector2.up * (0.42f * sc);
            switch (hold) {
                // Example: with g = (1, 0) and scale 1, side 1 gives s = (0, 0.102) and a grip at
                // pos + (0.2, 0.522). Side -1 gives pos + (0.2, 0.318), so the two hands sit one
                // above the other.
                case ArmHold.Twin: { var s = ArmLeft(g) * (side * 0.17f * sc); s.y *= 0.6f; return shoulder + g * (0.20f * sc) + s; }
                case ArmHold.Hip: return e.pos + Vector2.up * (0.31f * sc) + g * (0.12f * sc);
                case ArmHold.Up: return e.pos + new Vector2((e.aim.x < 0 ? -0.16f : 0.16f) * sc, 0.66f * sc);
                case ArmHold.Thrust: return shoulder + g * (0.30f * sc);
                case ArmHold.Throw: return e.pos + Vector2.up * (0.74f * sc) + g * (0.26f * sc);
                case ArmHold.Ground: return e.pos + g * (0.6f * sc);
                default: return shoulder + g * (0.22f * sc);
            }
        }

        // Front of the barrel; the twin's left hand uses its own weapon when it has one.
        public static Vector2 ArmMuzzle(Enemy e, BossArm arm, Vector2 g, int side = 1) {
            // A thrown object leaves from the hand, so Throw returns the grip. Ground aims its
            // muzzle 0.6 upward.
            var grip = ArmGrip(e, arm.hold, g, side);
            if (arm.hold == ArmHold.Throw) return grip;
            if (arm.hold == ArmHold.Ground) return grip + new Vector2(g.x * 0.15f, 0.6f);
            // The left twin (side < 0) uses the off-hand weapon when one is set, otherwise the
            // main weapon.
            string w = side < 0 && arm.off != null ? arm.off : arm.weapon;
            if (w == null || !BossWeapons.Muzzle.TryGetValue(w, out var m)) m = new Vector2(0.4f, 0);
            // The bayonet's muzzle is pulled back 0.9 cells except during a thrust.
            if (w == "bw_bayonet" && arm.hold != ArmHold.Thrust) m.x -= 0.9f;
            // The side vector is flipped when facing left, so m.y stays on the same screen side.
            // For g = (1, 0) and g = (-1, 0) alike, l is (0, 1).
            var l = g.x >= 0 ? ArmLeft(g) : -ArmLeft(g);
            return grip + g * m.x + l * m.y;
        }

        // Grip-to-muzzle reach in cells, clamped; weapons without a muzzle entry get a fixed reach.
        public static float ArmReach(BossArm arm) {
            // Reach follows only the main weapon. Example: m.x = 0.5 gives 0.85, and m.x = 1.2
            // clamps to 1.1.
            if (arm.weapon == null || !BossWeapons.Muzzle.TryGetValue(arm.weapon, out var m)) return 0.7f;
            return Mathf.Clamp(m.x + 0.35f, 0.6f, 1.1f);
        }
    }
}
