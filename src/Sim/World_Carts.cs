using System.Collections.Generic;
using UnityEngine;

namespace Rogue.Sim
{
    public partial class World
    {
        /// The kind an Ev.Cart event carries in its value, numbered as the emit sites write it:
        /// boarding a cart (0), a heave against something or the rail's end (2), a push that sets
        /// a cart going (3), a cart running an enemy down (4), boarding a boat (10) and a boat
        /// bumping the shore (11).
        public enum CartEv { Board = 0, Bang = 2, Bump = 3, SpellSplit = 4, Splash = 10, SpellExplode = 11 }

        /// Can a rail go here: an open floor tile, not over a pit, and clear of a door (clearing
        /// the doorway itself matters — a cart parked in it would strand the next room people walk
        /// into). `apart` keeps it that many tiles away from any rail already laid.
        bool RailOk(Room r, int x, int y, int apart)
        {
            // Cell centre. The index y * map.w + x is the same key used by pits and railTiles.
            Vector2 c = new Vector2(x + 0.5f, y + 0.5f);
            if (map.Get(x, y) != Tile.Floor || pits.Contains(y * map.w + x) || !r.Contains(c, 0.6f)
                || NearDoor(r, c, 1.7f)) return false;
            if (r.type == RoomType.Start && (c - r.Center).sqrMagnitude < 2.2f) return false;
            foreach (Npc n in npcs)
            {
                if ((n.pos - c).sqrMagnitude < 4f) return false;   // keeps clear of a person
            }
            // Checks a square of (2*apart+1)² cells. With apart 2 that is 5×5, so rails never run
            // side by side.
            for (int dy = -apart; dy <= apart; dy++)
                for (int dx = -apart; dx <= apart; dx++)
                    if (railTiles.ContainsKey((y + dy) * map.w + x + dx)) return false;
            foreach (Prop p in props)
            {
                if (p.blocksMove && p.Overlaps(c, 0.5f)) return false;
            }
            return true;
        }

        /// Runs of cells a straight line fits, across the room along rows or columns (`across`
        /// picks one, null to take either). Each row/column counts separately — among the longest
        /// one is picked at random so a second cart doesn't always land on the same one.
        List<Vector2Int> StraightLine(Room r, int apart, int least, bool? across = null)
        {
            var found = new List<List<Vector2Int>>();
            for (int acrossPass = 0; acrossPass < 2; acrossPass++)
            {
                bool isAcross = acrossPass == 0;
                if (across.HasValue && across.Value != isAcross) continue;
                // Skips the first and last line of the rect. A row needs i from yMin+1 up to
                // yMax-2.
                int first = isAcross ? r.rect.yMin + 1 : r.rect.xMin + 1, last = isAcross ? r.rect.yMax - 1 : r.rect.xMax - 1;
                int minV = isAcross ? r.rect.xMin : r.rect.yMin, maxV = isAcross ? r.rect.xMax : r.rect.yMax;
                for (int i = first; i < last; i++)
                {
                    var l = new List<Vector2Int>();
                    for (int v = minV; v <= maxV; v++)
                    {
                        Vector2Int q = isAcross ? new Vector2Int(v, i) : new Vector2Int(i, v);
                        // At v == maxV the run is always closed, so a run that reaches the edge is
                        // still counted.
                        if (v < maxV && RailOk(r, q.x, q.y, apart)) l.Add(q);
                        else { if (l.Count >= least) found.Add(l); l = new List<Vector2Int>(); }
                    }
                }
            }
            if (found.Count == 0) return null;
            int best = 0;
            foreach (var l in found) best = Mathf.Max(best, l.Count);
            // any of the longest counts as “longest” — so across identical options it's a coin flip,
            // but a one-cell difference won't pick a stub
            var pool = found.FindAll(l => l.Count >= best * 0.85f);
            return rng.Pick(pool);
        }

        /// Walks `path` to `end`, first along x, then along y — an L by construction.
        static void Walk(List<Vector2Int> path, Vector2Int end)
        {
            Vector2Int p = path[path.Count - 1];
            // Moves one cell per step and appends it. The end cell is added, the start cell is
            // not.
            while (p != end) { if (p.x != end.x) p.x += (int)Mathf.Sign(end.x - p.x); else p.y += (int)Mathf.Sign(end.y - p.y); path.Add(p); }
        }

        /// The longest clear path that turns a corner, over a number of candidate rects in `r`:
        /// `shape` 0 is an L (two strokes), 1 a Z (three), 2 a U (three), 3 an O (four, closed).
        /// Right-angle bends only.
        List<Vector2Int> BentLine(Room r, int shape, int apart)
        {
            List<Vector2Int> best = null;
            for (int tries = 0; tries < 70; tries++)
            {
                int x1 = rng.Range(r.rect.xMin + 1, r.rect.xMax - 6), x2 = rng.Range(x1 + 5, r.rect.xMax - 1);
                int y1 = rng.Range(r.rect.yMin + 1, r.rect.yMax - 5), y2 = rng.Range(y1 + 4, r.rect.yMax - 1);
                // The ranges already make x2 at least x1+5, so this mainly drops cases where Range
                // gives an empty span.
                if (x2 <= x1 + 3 || y2 <= y1 + 2) continue;
                // Skips rects whose half-perimeter is no more than half the current best path
                // length, since they cannot beat it.
                if (best != null && (x2 - x1 + (y2 - y1)) <= best.Count / 2) continue;   // nowhere near long enough to be worth the trace
                var a = new Vector2Int(x1, y1); var b = new Vector2Int(x2, y1); var d = new Vector2Int(x2, y2); var c = new Vector2Int(x1, y2);
                // Random mirroring so the corner and the direction of travel vary from one room to
                // the next.
                if (rng.Chance(0.5f)) { (a, b) = (b, a); (c, d) = (d, c); }
                if (rng.Chance(0.5f)) { (a, c) = (c, a); (b, d) = (d, b); }
                var p = new List<Vector2Int>();
                switch (shape)
                {
                    case 0: p.Add(c); Walk(p, a); Walk(p, b); break;
                    case 1:
                        if (rng.Chance(0.6f)) { int by = rng.Range(x1 + 2, x2 - 1); p.Add(a); Walk(p, new Vector2Int(by, a.y)); Walk(p, new Vector2Int(by, d.y)); Walk(p, d); }
                        else { int bx = rng.Range(y1 + 1, y2); p.Add(a); Walk(p, new Vector2Int(a.x, bx)); Walk(p, new Vector2Int(d.x, bx)); Walk(p, d); }
                        break;
                    case 2: if (rng.Chance(0.5f)) { p.Add(c); Walk(p, a); Walk(p, b); Walk(p, d); } else { p.Add(b); Walk(p, a); Walk(p, c); Walk(p, d); } break;
                    // The O goes back to a. The duplicate a is removed so Lay's loop wrap joins
                    // the last cell to the first.
                    default: p.Add(a); Walk(p, b); Walk(p, d); Walk(p, c); Walk(p, a); p.RemoveAt(p.Count - 1); break;
                }
                // Only checks RailOk for a path that would beat the best, so a shorter candidate
                // is never traced.
                if (best == null || p.Count > best.Count) { bool ok = true; foreach (var q in p) if (!RailOk(r, q.x, q.y, apart)) { ok = false; break; } if (ok) best = p; }
            }
            return best;
        }

        /// Lays a path down as tiles and a spline, and returns it. `loop` joins its last tile back
        /// onto its first.
        Track Lay(List<Vector2Int> path, bool loop)
        {
            int m = path.Count;
            Vector2 C(Vector2Int p) => new Vector2(p.x + 0.5f, p.y + 0.5f);
            var tr = new Track { loop = loop };
            for (int i = 0; i < m; i++)
            {
                bool first = !loop && i == 0, last = !loop && i == m - 1;
                Vector2Int p = path[i];
                Vector2 c = C(p);
                // A path end has no neighbour on one side, so it mirrors the other side. This
                // needs at least two cells, because path[1] must exist.
                Vector2Int prev = first ? p - path[1] : path[(i + m - 1) % m] - p, next = last ? p - path[m - 2] : path[(i + 1) % m] - p;
                string art;
                if (first || last)
                {
                    Vector2Int o = first ? next : prev;
                    art = o.x > 0 ? "rail_end_w" : o.x < 0 ? "rail_end_e" : o.y > 0 ? "rail_end_s" : "rail_end_n";   // faces back along the line
                }
                else if (prev.x == -next.x && prev.y == -next.y) art = prev.x != 0 ? "rail_h" : "rail_v";
                else art = "rail_" + (prev.y + next.y > 0 ? "n" : "s") + (prev.x + next.x > 0 ? "e" : "w");
                railTiles[p.y * map.w + p.x] = art;
                Vector2 off1 = (Vector2)prev * 0.5f, off2 = (Vector2)next * 0.5f;
                // A straight cell adds its two edge midpoints. A corner adds 7 points on a quarter
                // arc between them.
                if (first || last || prev == -next) { tr.Add(c + off1); tr.Add(c + off2); }
                else for (int k = 0; k <= 6; k++) { float a = k / 6f * Mathf.PI / 2; tr.Add(c + off1 + off2 - off2 * Mathf.Cos(a) - off1 * Mathf.Sin(a)); }
            }
            return tr;
        }

        /// Puts a cart somewhere on `tr`, away from doors and away from every other cart already laid.
        Prop PutCart(Room r, Track tr, string art)
        {
            for (int tries = 0; tries < 24; tries++)
            {
                // Keeps to the middle 76% of the track, away from the stop blocks at the ends.
                float s = tr.length * rng.Range(0.12f, 0.88f);
                Vector2 p = tr.Pos(s);
                if (NearDoor(r, p, 2.6f) || (p - r.Center).magnitude < 1.4f) continue;
                // Stays more than 3 units from any other cart (9 is 3 squared).
                bool clash = false; foreach (var c in carts) if ((c.pos - p).sqrMagnitude < 9f) clash = true;
                if (clash) continue;
                var cart = AddProp(art, p);
                cart.pos = p; cart.pushable = true; cart.destructible = false;
                cart.track = tr; cart.s = s; cart.variant = 0;
                cart.tag = "cart"; SetCartShape(cart);
                carts.Add(cart);
                return cart;
            }
            return null;
        }

        static void SetCartShape(Prop c)
        {
            c.axis = c.track.Dir(c.s);
            // The box is wider along the direction of travel, so the box turns with the cart.
            c.half = Mathf.Abs(c.axis.x) >= Mathf.Abs(c.axis.y) ? new Vector2(0.62f, 0.34f) : new Vector2(0.42f, 0.56f);
        }

        void LayTrack(Room r)
        {
            var p = StraightLine(r, 2, 6);
            if (p != null) PutCart(r, Lay(p, false), "minecart");
        }

        /// The rails a room gets, picked at random: a straight, an L, a Z, a U, or an O (closed —
        /// a cart on it runs round rather than stopping at an end).
        void LayRailway(Room r)
        {
            if (r.type == RoomType.Start)   // one straight line, or nothing
            { var p = StraightLine(r, 1, 7); if (p != null) PutCart(r, Lay(p, false), "railcart"); return; }
            if (r.type == RoomType.Boss)   // bare rails across the arena, no carts
            {
                for (int i = 0; i < 2; i++) { var p = StraightLine(r, 4, 10, across: true); if (p != null) Lay(p, false); }
                return;
            }
            if (rng.Chance(0.1f)) return;                                   // a room can just not have one
            // Weighted returns index 0 for the straight option, so pick -1 means straight and 0 to
            // 3 pick the shapes in BentLine.
            int pick = rng.Weighted(new float[] { 34, 14, 16, 14, 22 }) - 1;   // L, Z, U, O, straight
            List<Vector2Int> path = pick >= 0 ? BentLine(r, pick, apart: 1) : null;
            bool loop = path != null && pick == 3;
            // A bent path under 12 cells is swapped for a straight one.
            if (path == null || path.Count < 12) { path = StraightLine(r, 1, 7); loop = false; }   // nowhere big enough to turn — a straight will do
            if (path == null) return;
            var tr = Lay(path, loop);
            if (rng.Chance(0.6f)) { PutCart(r, tr, "railcart"); if (tr.length > 30 && rng.Chance(0.3f)) PutCart(r, tr, "railcart"); }   // a long track sometimes gets a pair
            // in bigger rooms, a few more straight lines elsewhere
            if (r.cells.Count >= 2)
                for (int i = 1; i < Mathf.Min(3, r.cells.Count); i++)
                {
                    var other = StraightLine(r, 2, 9); if (other == null) break;
                    var t2 = Lay(other, false);
                    if (rng.Chance(0.4f)) PutCart(r, t2, "railcart");
                }
        }

        /// Whether a box of half-size `hx`×`hy` around `p` touches any rail tile.
        bool OnRails(Vector2 p, float hx = 0.5f, float hy = 0.5f)
        {
            if (railTiles.Count == 0) return false;
            // Covers every cell the box touches, including cells it only partly overlaps.
            for (int y = Mathf.FloorToInt(p.y - hy); y <= Mathf.FloorToInt(p.y + hy); y++)
                for (int x = Mathf.FloorToInt(p.x - hx); x <= Mathf.FloorToInt(p.x + hx); x++)
                    if (railTiles.ContainsKey(y * map.w + x)) return true;
            return false;
        }

        /// The closest cart whose box is within `reach` of the player's position — boxes, not
        /// radii, so it matches what a *roll* into one gets too.
        Prop CartBeside(Player p, float reach)
        {
            Prop best = null; float bestD = reach;
            foreach (Prop c in carts)
            {
                // Skips the cart the player just left, so he does not board it again while still
                // standing in it.
                if (c.dead || c == p.passCart) continue;
                // Distance from the point to the edge of the box. A point inside the box gives 0.
                float dx = Mathf.Max(0, Mathf.Abs(c.pos.x - p.pos.x) - c.half.x);
                float dy = Mathf.Max(0, Mathf.Abs(c.pos.y - p.pos.y) - c.half.y);
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                if (d < bestD) { bestD = d; best = c; }
            }
            return best;
        }

        void BoardCart(Prop c, Vector2 going)
        {
            player.cart = c; player.cartCd = 0.28f; player.rollT = 0; player.passCart = null;
            c.blocksMove = c.blocksShots = false;                 // and stop being in the way of whoever reads the props list
            // A roll into the cart gives it speed along the rail. Boarding from a standstill
            // (going is zero) adds nothing.
            c.sv += Vector2.Dot(going, c.track.Dir(c.s)) * 5f;
            c.drive = 0; player.driveFrom = Vector2.zero;
            player.pos = c.pos; player.vel = Vector2.zero;
            Emit(Ev.Cart, c.pos, going, 0f);
        }

        void LeaveCart()
        {
            Prop c = player.cart; if (c == null) return;
            player.cart = null;
            player.passCart = c;                                    // still standing in it — doesn't collide with it until he's clear
            player.cartCd = 0.45f;
            c.drive = 0;
            c.blocksMove = c.blocksShots = true;                   // and in the way again once nobody's on it
            foreach (Enemy e in enemies)
            {
                // someone might be standing where the cart came to rest — move them out
                if (!e.dead && !e.def.flying && c.Overlaps(e.pos, e.r * 0.8f)) e.pos = ClosestFree(e.pos, e.r);
            }
        }

        /// Boarding a cart the player is standing beside, no rolling required; if he's moving, he
        /// has to be moving roughly towards the cart.
        bool BoardNear(Vector2 mv)
        {
            if (player.cart != null || player.cartCd > 0 || run.town) return false;
            Prop c = CartBeside(player, player.r + 0.5f);
            if (c == null) return false;
            // Boarding while moving needs the move to point within about 70 degrees of the cart.
            if (mv.sqrMagnitude > 0.01f && Vector2.Dot(mv.normalized, (c.pos - player.pos).normalized) < 0.35f) return false;
            BoardCart(c, Vector2.zero); return true;
        }

        void RollIntoCart()
        {
            if (player.cartCd > 0) return;
            Prop c = CartBeside(player, player.r + 0.16f);    // rolling *into* the side rather than stepping up to it
            if (c == null || Vector2.Dot(player.rollDir, (c.pos - player.pos).normalized) < 0.3f) return;
            BoardCart(c, player.rollDir);
        }

        void RideCart(InputState inp, Vector2 mv)
        {
            var p = player; var c = p.cart;
            p.vel = Vector2.zero;                                   // he isn't moving his own legs
            if (inp.dodge && p.cartCd <= 0)
            {
                Vector2 go = mv.sqrMagnitude > 0.01f ? mv.normalized
                    : Rot(c.axis, Vector2.Dot(Rot(c.axis, 90), p.aim) >= 0 ? 90 : -90);
                LeaveCart(); StartRoll(go); return;   // rolls in the held direction, or off the side he's facing if he isn't holding one
            }
            if (mv.sqrMagnitude < 0.05f) { c.drive = 0; p.driveFrom = Vector2.zero; return; }
            // Keeps the current drive while the input stays within about 37 degrees of where it
            // started and the cart is moving.
            if (c.drive != 0 && p.driveFrom != Vector2.zero && Vector2.Dot(mv.normalized, p.driveFrom) > 0.8f && Mathf.Abs(c.sv) > 0.8f) return;   // already pushing it this way
            float along = Vector2.Dot(mv.normalized, c.axis);
            // pushing across the rails gets dropped, not blended in — the run reads as the whole move rather than most
            // of one and some of the other
            if (Mathf.Abs(along) < 0.35f) { if (c.drive == 0 || Mathf.Abs(c.sv) < 0.8f) c.drive = 0; return; }
            c.drive = along > 0 ? 1 : -1; p.driveFrom = mv.normalized;
        }

        static bool Boxes(Vector2 a, Vector2 ha, Vector2 b, Vector2 hb)
            => Mathf.Abs(a.x - b.x) < ha.x + hb.x - 0.04f && Mathf.Abs(a.y - b.y) < ha.y + hb.y - 0.04f;

        void UpdateCarts(float dt)
        {
            var p = player;
            if (p.cartCd > 0) p.cartCd -= dt;
            // A distance over 1 means something moved him away from the cart, so he is no longer
            // treated as riding it.
            if (p.cart != null && (p.cart.dead || playerDead || (p.pos - p.cart.pos).sqrMagnitude > 1f))
            {         // whatever killed the cart, or a hit that shoved him off — either way
                Vector2 beside = p.pos;
                LeaveCart();   // he's stood up either way, wherever he was
                p.passCart = null; p.pos = beside;
            }
            if (p.passCart != null && !p.Rolling)
            {
                if (p.passCart.Overlaps(p.pos, p.r * 0.8f)) { p.passCart = null; p.pos = ClosestFree(p.pos, p.r); }   // about to bury himself in it — stand up at the side instead
                else p.passCart = null;
            }
            foreach (Prop c in carts)
            {
                if (c.dead) continue;
                Track tr = c.track; Vector2 ax = tr.Dir(c.s);
                bool manned = c == p.cart;
                if (manned)
                {
                    // Braking against the current motion (34) is quicker than speeding up (15).
                    if (c.drive != 0) c.sv = Mathf.MoveTowards(c.sv, c.drive * CartMax, (c.sv * c.drive < 0 ? 34f : 15f) * dt);
                    else { c.sv = Mathf.MoveTowards(c.sv, 0, 6f * dt); }   // coasts a bit before it stops dead
                }
                else
                {
                    // walking into a resting cart along its rail sets it going
                    Vector2 to = c.pos - p.pos;
                    bool push = p.passCart != c && !p.Rolling && Mathf.Abs(to.x) < c.half.x + p.r + 0.12f && Mathf.Abs(to.y) < c.half.y + p.r + 0.12f;
                    float vAlong = Vector2.Dot(p.vel, ax);   // the component of his move that's actually along the rail — across it doesn't bite it
                    // A push only starts a cart that is almost still, and only when he moves
                    // towards it along the rail faster than 1.5.
                    if (push && Mathf.Abs(vAlong) > 1.5f && Mathf.Sign(vAlong) == Mathf.Sign(Vector2.Dot(to, ax)) && Mathf.Abs(c.sv) < 1f)
                    { c.sv = Mathf.Sign(vAlong) * 6f; Emit(Ev.Cart, c.pos, ax * Mathf.Sign(vAlong), 3f); }
                    c.sv = Mathf.MoveTowards(c.sv, 0, 2.5f * dt);
                }
                c.vel = ax * c.sv;
                if (Mathf.Abs(c.sv) < 0.02f) { c.sv = 0; if (manned) { p.pos = c.pos; p.vel = Vector2.zero; } continue; }
                float s1 = c.s + c.sv * dt;
                // a rail's open end is a stop block in the world, not just the edge of the spline
                bool railEnd = false;
                if (!tr.loop)
                {
                    // The cart stops 0.78 from each end of an open track, so it never runs off the
                    // rails.
                    if (s1 < 0.78f) { s1 = 0.78f; railEnd = true; } else if (s1 > tr.length - 0.78f) { s1 = tr.length - 0.78f; railEnd = true; }
                }
                Vector2 newPos = tr.Pos(s1);
                // a loose cart rolling into him shoves him back; if he can't give way, it stops
                bool pushed = false;
                if (!manned && p.passCart != c && p.cart == null && !p.Rolling && Boxes(newPos, c.half, p.pos, new Vector2(p.r, p.r) * 0.8f))
                {
                    Prop keep = p.passCart; p.passCart = c;   // his own body doesn't get blocked by the cart that's shoving him
                    Move(ref p.pos, (p.pos - c.pos).normalized * (Mathf.Abs(c.sv) * dt + 0.03f), p.r);   // he has to step back regardless — the cart isn't going to go around him
                    p.passCart = keep;
                    if (Boxes(newPos, c.half, p.pos, new Vector2(p.r, p.r) * 0.8f)) pushed = true;             // backed against something — can't pass while he's standing there
                }
                for (int i = 0; i < props.Count && !pushed; i++)
                {
                    Prop o = props[i]; if (o == c || o.dead) continue;
                    if (!o.blocksMove && !o.pushable) continue;
                    if (!Boxes(newPos, c.half, o.pos, o.half)) continue;
                    // Bumping a cart ahead passes speed to that cart, and this cart is blocked for
                    // the frame.
                    if (o.pushable && o.track != null) { if (Vector2.Dot(o.pos - c.pos, c.vel) > 0) { o.sv = Vector2.Dot(c.vel, o.track.Dir(o.s)) * 0.9f; pushed = true; } } // hands its speed on to the cart ahead
                    else if (o.destructible) { DamageProp(o, 999); c.sv *= 0.85f; }          // carrying on, slight drag
                    else pushed = true;
                }
                if (pushed || railEnd)
                {                        // blocked or at a stop: bounces back a little if it was fast, else stops
                    if (Mathf.Abs(c.sv) > 2.5f) Emit(Ev.Cart, c.pos, c.vel.normalized, 2f);   // the heave when it lands against something or reaches the end
                    // Above 5 it rebounds at 18% of its speed. Otherwise it stops dead.
                    c.sv = Mathf.Abs(c.sv) > 5f ? -c.sv * 0.18f : 0;
                    if (pushed) { if (manned) p.pos = c.pos; continue; }
                    newPos = tr.Pos(s1);
                }
                // Wraps s into 0 to length on a loop. A negative s also wraps correctly.
                c.s = tr.loop ? ((s1 % tr.length) + tr.length) % tr.length : s1;
                c.pos = newPos; SetCartShape(c);
                if (manned)
                {
                    p.pos = c.pos; p.vel = c.vel;
                    int gx = Mathf.FloorToInt(p.pos.x);
                    if (!IsPit(gx, Mathf.FloorToInt(p.pos.y))) p.safePos = p.pos;   // a rail can run across a pit; that's no place to put him back
                }
                float sp = Mathf.Abs(c.sv);
                foreach (Enemy e in enemies)
                {
                    if (e.dead || e.spawnT > 0 || e.def.flying || !Boxes(c.pos, c.half, e.pos, new Vector2(e.r, e.r))) continue;
                    // Each enemy can be hit by a cart once per 0.5 s. Damage grows with floor and
                    // scales with speed between 0.4x and 1.3x (full damage at speed 8).
                    if (sp > 2.5f && run.time - e.cartAt > 0.5f)      // a fast cart shoves aside and stuns whatever it ploughs through
                    {
                        e.cartAt = run.time;
                        Vector2 away = Rot(c.vel.normalized, Vector2.Dot(Rot(c.vel, 90), e.pos - c.pos) >= 0 ? 55 : -55);   // thrown off to one side, the way it hit them
                        HurtEnemy(e, (22 + run.floor * 6) * Mathf.Clamp(sp / 8f, 0.4f, 1.3f), away * 6f, false);
                        if (!e.def.boss) e.stun = Mathf.Max(e.stun, 0.8f); else c.sv *= 0.3f;   // a boss shrugs the hit and just slows the cart instead
                        Emit(Ev.Cart, e.pos, c.vel.normalized, 4f);
                    }
                    if (!manned && !e.dead)   // a loose cart shoves enemies off its rail
                    {
                        // Treats the cart as passCart so Move does not stop the enemy on the cart
                        // that is pushing it.
                        Prop keep = p.passCart; p.passCart = c;
                        Vector2 away = Rot(c.axis, Vector2.Dot(Rot(c.axis, 90), e.pos - c.pos) >= 0 ? 90 : -90);
                        Move(ref e.pos, away * 5f * dt + c.vel * dt, e.r);
                        p.passCart = keep;
                    }
                }
            }
        }
    }
}
