/*
 * Runs the per-tick simulation for allied units and several player-side effects in the World
 * partial class. UpdateAllies goes through the ally list each tick. It counts down timers, retires
 * timed or ghost allies, regroups them with the player, picks a target through AllyTarget, and
 * then bites, strafes or shoots. Thrown bouncers, oil and fire hazards, chained explosions, card
 * effects, cowering enemies, the hourglass prize, map reveal, the vault and horse trampling all
 * read and write shared World state such as curRoom, enemies, hazards, pickups and run.floor. Dead
 * allies and bouncers are only flagged inside their loops and are removed in one pass after the
 * loop ends.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Rogue.Sim
{
    public partial class World
    {
        void HurtAlly(Ally a, int halves, Vector2 from)
        {
            // Ignores hits on missing, dead or non-mortal allies, on allies still spawning, and
            // during the 0.45 s cooldown set below, so an ally takes at most one hit per cooldown
            // window.
            if (a == null || a.dead || !a.mortal || a.hitCd > 0 || a.spawnT > 0) return;
            // The damage comes off hp unchanged. For example, hp 4 hit for 2 leaves 2, and a
            // second hit within 0.45 s is dropped.
            a.hitCd = 0.45f; a.hp -= halves; a.flash = 0.09f;
            Emit(Ev.Hit, Torso(a), (a.pos - from).normalized, halves);
            if (a.hp <= 0)
            {
                // Members of voss's posse are knocked down rather than killed. They stay in the
                // list with hp pinned at zero, and UpdateAllies only ticks hitCd for downed
                // allies.
                if (voss != null && voss.posse.Contains(a))
                {
                    a.hp = 0;
                    a.down = true;
                    a.vel = Vector2.zero;
                    a.telegraph = false;
                    Emit(Ev.Text, a.pos + Vector2.up * 1.8f, default, 1.8f, a.title + " is down", 0xFFFF9070u);
                    return;
                }
                // Any other ally dies here; UpdateAllies removes it from the list at the end of
                // its tick.
                a.dead = true;
                // Flying allies pass 2 and ground allies pass 0 as the event's numeric argument.
                Emit(Ev.EnemyDie, a.pos, (a.pos - from).normalized, a.def.flying ? 2 : 0, a.def.sprite, a.def.tint);
                if (a.title != null) Emit(Ev.Text, a.pos + Vector2.up * 1.8f, default, 1.6f, a.title + " is down", 0xFFFF9070u);
            }
        }
        void DismissAllies(string kind)
        {
            // Only flags matching allies as dead; the list is pruned at the end of UpdateAllies.
            foreach (var a in allies)
                if (!a.dead && a.kind == kind)
                {
                    a.dead = true;
                    Emit(Ev.Hit, a.pos + Vector2.up * 0.4f, Vector2.up, 3);
                    // Named allies get a farewell line unless they are ghosts; deputies get their
                    // own line.
                    if (a.title != null && kind != "ghost") Emit(Ev.Text, a.pos + Vector2.up * 1.8f, default, 1.4f, kind == "deputy" ? "Back to the office." : "Until next time.", 0xFFE0D0B0u);
                }
        }
        void AllyWalk(Ally a, Vector2 to, float speed, float dt, int budget = 3000)
        {
            var before = a.pos;
            // Path steering runs only for ground allies, and only when the caller passes a budget
            // other than the default 3000, so the default means a straight walk.
            if (!a.def.flying && budget != 3000) NavDir(a, to, budget);
            Walk(a, to, speed, dt);
            var step = a.pos - before;
            // Aim follows the actual displacement rather than the goal, so a blocked ally keeps
            // its last aim. Horizontal moves under 0.004 leave facing as it was.
            if (step.sqrMagnitude > 1e-6f) { a.aim = step.normalized; if (Mathf.Abs(step.x) > 0.004f) a.facing = Mathf.Sign(step.x); }
        }
        Enemy AllyTarget(Ally a)
        {
            Enemy best = null;
            var bestD = 1e9f;
            foreach (var e in enemies)
                if (!e.dead && e.spawnT <= 0 && !e.hidden && e.room == curRoom)
                {
                    // Score is squared distance plus 400 for cowering enemies. For example, a
                    // cowering enemy 3 units away scores 409 and loses to a normal enemy 20 units
                    // away (400). Returns null when nothing qualifies.
                    var d = (e.pos - a.pos).sqrMagnitude + (e.cower ? 400 : 0);
                    if (d < bestD) { bestD = d; best = e; }
                }
            return best;
        }
        void UpdateAllies(float dt)
        {
            var p = player;
            for (int i = 0; i < allies.Count; i++)
            {
                var a = allies[i];
                if (a.dead) continue;
                if (a.flash > 0) a.flash -= dt;
                // Downed or mounted allies only tick hitCd; every other timer is frozen.
                if (a.down || a.mounted) { a.hitCd -= dt; continue; }
                if (a.firedT > 0) a.firedT -= dt;
                if (a.ghost)
                {
                    // A ghost belongs to its home room. If either the player or the ghost is in a
                    // room index of zero or more other than home, the ghost vanishes. A negative
                    // index does not count.
                    int hr = map.RoomAt(p.pos), ar = map.RoomAt(a.pos);
                    if ((hr >= 0 && hr != a.home) || (ar >= 0 && ar != a.home)) { GhostGone(a); continue; }
                }
                // While spawning, only spawnT counts down; fireT and hitCd wait.
                if (a.spawnT > 0) { a.spawnT -= dt; continue; }
                a.fireT -= dt; a.hitCd -= dt;
                a.room = curRoom;
                // A positive life marks a timed ally; allies starting with life at zero or below
                // never expire here.
                if (a.life > 0)
                {
                    a.life -= dt;
                    if (a.life <= 0 && a.ghost) { GhostGone(a); continue; }
                    if (a.life <= 0)
                    {
                        a.dead = true;
                        Emit(Ev.Hit, a.pos + Vector2.up * 0.4f, Vector2.up, 3);
                        if (a.kind == "deputy") Emit(Ev.Text, a.pos + Vector2.up * 1.8f, default, 1.4f, "Back to the office.", 0xFFE0D0B0u);
                        continue;
                    }
                }
                a.telegraph = false;
                a.state = 0;
                // An arriving ally walks to walkTo at speed 7 and skips combat. It stops arriving
                // within 0.45 of the spot or after 4 s.
                if (a.arriving)
                {
                    var left = a.walkTo - a.pos;
                    a.arriveT += dt;
                    if (left.magnitude < 0.45f || a.arriveT > 4) a.arriving = false;
                    else { AllyWalk(a, a.walkTo, 7f, dt); continue; }
                }
                var off = p.pos - a.pos;
                float pd = off.magnitude;
                // The ally and the player are split when RoomAt gives them different indices.
                bool split = map.RoomAt(a.pos) != map.RoomAt(p.pos);
                if (a.ghost && split) continue;
                // && binds tighter than ||. Ground allies regroup when split and more than 2.5
                // units away, or when more than 16 away in any case; the 7000 budget turns on path
                // steering.
                if (!a.def.flying && (split && pd > 2.5f || pd > 16f))
                {
                    a.mark = null;
                    AllyWalk(a, p.pos, pd > 5 ? 8.5f : 6f, dt, 7000);
                    // lostT grows only while pathLost is set and resets otherwise. Stuck for 0.8
                    // s, or more than 45 units away, the ally is handed to Arrive.
                    a.lostT = a.pathLost ? a.lostT + dt : 0f;
                    if (a.lostT > 0.8f || pd > 45f) Arrive(a);
                    continue;
                }
                // A flyer more than 13 units away is placed beside the player at radius 1.2,
                // rotated by id*67, so several flyers land apart.
                if (a.def.flying && pd > 13f) { a.pos = ClosestFree(p.pos + Rot(Vector2.right, a.id * 67) * 1.2f, a.r); a.mark = null; }
                a.lostT = 0;
                if (a.mark != null && (a.mark.dead || a.mark.hidden || a.mark.room != curRoom)) a.mark = null;
                if (a.mark == null) a.mark = AllyTarget(a);
                var t = a.mark;
                // Chase speed is at least 3, times 1.25 for beasts and ghosts and 1.1 otherwise.
                // For example, def.speed 2 on a plain ally gives 3*1.1 = 3.3.
                var loose = Mathf.Max(3f, a.def.speed) * (a.kind == "beast" || a.ghost ? 1.25f : 1.1f);
                if (t == null)
                {
                    // With no target, the ally idles 1.3 units behind the player's aim. Ids 0, 1
                    // and 2 fan out at -50, 0 and +50, and it only moves when more than 0.6 off
                    // its spot.
                    var wantP = p.pos + Rot(new Vector2(-p.aim.x, -p.aim.y), (a.id % 3 - 1) * 50) * 1.3f;
                    if ((wantP - a.pos).magnitude > 0.6f) AllyWalk(a, wantP, pd > 5 ? 7.5f : 4.6f, dt);
                    continue;
                }
                var to = Torso(t, t.def.scale) - Torso(a);
                float dist = to.magnitude;
                a.aim = dist > 0.01f ? to / dist : a.aim;
                if (Mathf.Abs(to.x) > 0.1f) a.facing = Mathf.Sign(to.x);
                if (a.melee)
                {
                    // Melee reach is both radii plus 0.35. Outside it the ally chases at 1.2 times
                    // loose; inside it bites every 0.75 s for a.t2 damage.
                    float reach = t.r + a.r + 0.35f;
                    if (dist > reach) Walk(a, t.pos, loose * 1.2f, dt);
                    else if (a.fireT <= 0)
                    {
                        a.fireT = 0.75f; a.firedT = 0.25f;
                        HurtEnemy(t, a.t2, a.aim * 1.5f);
                        Emit(Ev.Bite, t.pos, a.aim, 0f, "dog");
                    }
                    continue;
                }
                // Sight line between the two torsos; it gates both the firing below and direct
                // chasing.
                var lane = LineClear(Torso(a), Torso(t, t.def.scale));
                if (a.kind == "friends")
                {
                    // A friend's slot is its index in voss's posse, or 0 when missing. slot & 3
                    // picks one of four bearings around the target.
                    int slot = voss != null ? Mathf.Max(0, voss.posse.IndexOf(a)) : 0;
                    var d = Rot(Vector2.right, new[] { 205f, -25f, 150f, 30f }[slot & 3]);
                    var want = a.pos;
                    var room = map.rooms[t.room];
                    // Tries radii 9.5, 8.5 … 4.5 (six tries) and takes the first point inside the
                    // target's room, with margin 1.3, where the ally's circle is not blocked. If
                    // none fits, want stays at the ally's own position.
                    for (float rad = 9.5f; rad >= 4.5f; rad--)
                    {
                        var c = t.pos + d * rad;
                        if (room.Contains(c, 1.3f) && !CircleBlocked(c, a.r, true)) { want = c; break; }
                    }
                    var off2 = want - a.pos;
                    // Moves when more than 1.4 off the chosen spot. Without a sight line it heads
                    // straight at the target instead.
                    if (off2.magnitude > 1.4f || !lane) Walk(a, lane ? want : t.pos, loose * 1.25f, dt);
                }
                else if (dist > 6.5f || !lane) Walk(a, t.pos, loose, dt);
                else
                {
                    // Under 3 units the ally backs straight off. Otherwise it strafes sideways at
                    // 45% speed, with the side set by id parity and reversed while time < flipT.
                    var dir = dist < 3f ? -a.aim
                        : Rot(a.aim, (a.id % 2 == 0 ? 90 : -90) * (time < a.flipT ? -1 : 1)) * 0.45f;
                    var was = a.pos;
                    if (Move(ref a.pos, dir * loose * dt, a.r, true))
                    {
                        off = a.pos - was;
                        // If the step covered less than half the intended distance, the strafe
                        // reverses for 1.1 s, or an active reversal is cancelled.
                        if (off.magnitude < dir.magnitude * loose * dt * 0.5f) a.flipT = time < a.flipT ? 0 : time + 1.1f;
                    }
                }
                if (a.fireT > 0) continue;
                if (!lane) continue;
                // Friends fire from up to 19 units away, others from up to 13.
                if (dist > (a.kind == "friends" ? 19 : 13)) continue;
                var muz = Torso(a) + a.aim * 0.5f;
                a.firedT = 0.3f;
                if (a.gun != null)
                {
                    var w = a.gun;
                    int n = Mathf.Max(1, w.pellets);
                    for (int k = 0; k < n; k++)
                    {
                        // Several pellets spread evenly from -spread to +spread; for example, 3
                        // pellets with spread 10 go at -10, 0 and +10. A single pellet gets random
                        // jitter within half the spread.
                        var off3 = n > 1 ? Mathf.Lerp(-w.spread, w.spread, k / (float)(n - 1)) : rng.Range(-w.spread, w.spread) * 0.5f;
                        var b = GunBullet(w, muz, Rot(a.aim, off3), w.damage * a.gunMul);
                        b.ally = a;
                    }
                    a.counter++;
                    // counter counts volleys, and every mag-th volley adds the reload time. For
                    // example, interval 0.5, mag 6 and reload 1.2 give 0.575 normally and 1.775 on
                    // every sixth volley.
                    a.fireT = Mathf.Max(0.28f, w.interval) * 1.15f
                        + (a.counter % Mathf.Max(1, w.mag) == 0 ? w.reload : 0);
                    Emit(Ev.EnemyShot, muz, a.aim, n, "ally");
                }
                else
                {
                    // Gunless allies fire one bullet at speed 14 with up to 5 of jitter for a.t2
                    // damage; a ghost's bullets are flagged golden.
                    var b = FireBullet(muz, Rot(a.aim, rng.Range(-5f, 5f)), 14f, a.t2, false, 1f);
                    b.ally = a;
                    b.golden = a.ghost;
                    // The cooldown is half of def.fireEvery, but never below 0.7.
                    a.fireT = Mathf.Max(0.7f, a.def.fireEvery * 0.5f);
                    Emit(Ev.EnemyShot, muz, a.aim, 1, "ally");
                }
            }
            allies.RemoveAll(a => a.dead);
            // Drops the boss's aggro ally once it has died.
            if (bossAggro != null && bossAggro.dead) bossAggro = null;
        }
        Ally BossLooksAt(Enemy e)
        {
            // Returns null unless the aggro ally is alive and done spawning.
            if (bossAggro == null || bossAggro.dead || bossAggro.spawnT > 0) return null;
            // The choice is revisited only when the enemy's state changes. A fresh coin flip
            // happens only if the previous aggroState was -1 or -99; otherwise the earlier
            // swapAlly is kept.
            if (e.state != aggroState)
            {
                if (aggroState == -1 || aggroState == -99)
                    swapAlly = rng.Chance(0.5f) ? bossAggro : null;
                aggroState = e.state;
            }
            return swapAlly;
        }
        /// <summary>Thrown from the player: a wolf bites once, a badge bounces between enemies and comes home.</summary>
        void Throw(string kind, int hits, float dmg)
        {
            // The bouncer starts at the player's torso with no target; UpdateBouncers picks one.
            // hits becomes the count of strikes left.
            bouncers.Add(new Bouncer
            {
                id = NewId(), kind = kind, pos = Torso(player),
                left = hits, dmg = dmg, target = null, home = false,
            });
            Emit(Ev.Throw, player.pos, player.aim, 0f, kind);
        }
        void UpdateBouncers(float dt)
        {
            // badgeRoom holds a pending badge throw for one room. Leaving that room cancels it;
            // the first visible, spawned enemy there triggers it with 3 hits of 8 + 3*floor
            // damage, for example 14 on floor 2.
            if (badgeRoom >= 0)
            {
                if (badgeRoom != curRoom) { badgeRoom = -1; }
                else
                {
                    foreach (var e in enemies)
                        if (!e.dead && e.room == badgeRoom && e.spawnT <= 0 && !e.hidden)
                        { badgeRoom = -1; Throw("badge", 3, 8 + run.floor * 3); break; }
                }
            }
            foreach (var b in bouncers)
            {
                b.spin += dt;
                // A flying bouncer retargets when its target is gone, dead or hidden, but not
                // while heading home.
                if (!b.home && (b.target == null || b.target.dead || b.target.hidden))
                {
                    b.target = null;
                    if (b.left > 0)
                    {
                        float best = 1e9f;
                        foreach (var e in enemies)
                            if (!e.dead && e.spawnT <= 0 && !e.hidden && e.room == curRoom && !b.hit.Contains(e))
                            {
                                var d = (e.pos - b.pos).sqrMagnitude;
                                if (d < best) { best = d; b.target = e; }
                            }
                    }
                    // With no target left, a wolf vanishes and anything else flies back to the
                    // player.
                    if (b.target == null)
                    {
                        // Nothing left to bite.
                        if (b.kind == "wolf") { b.dead = true; continue; }
                        b.home = true;
                    }
                }
                var to = b.home ? Torso(player) : Torso(b.target, b.target.def.scale);
                // near is the distance covered in one tick. A badge at speed 24 with dt 1/60
                // covers 0.4, so it makes contact within 0.65.
                float sp = b.kind == "wolf" ? 16f : 24f, near = sp * dt;
                var off = to - b.pos;
                if (off.magnitude > near + 0.25f) { b.vel = off.normalized * sp; b.pos += b.vel * dt; continue; }
                // A bouncer that reaches the player is finished.
                if (b.home) { b.dead = true; continue; }
                var e2 = b.target;
                var dir = off.sqrMagnitude > 1e-3f ? off.normalized : Vector2.right;
                // Records the strike, spends one hit, and clears the target so the next tick picks
                // a fresh one.
                b.hit.Add(e2); b.left--; b.target = null;
                b.pos = to;
                HurtEnemy(e2, b.dmg, dir * 2.5f);
                if (b.kind == "wolf") { Emit(Ev.Bite, e2.pos, dir, 0f, "dog"); b.dead = true; }
                else
                {
                    Emit(Ev.Hit, to, -dir);
                    // A badge marks any enemy that survives the hit.
                    if (b.kind == "badge" && !e2.dead) { e2.marked = true; Emit(Ev.Text, Torso(e2, e2.def.scale) + Vector2.up * 0.9f, default, 1f, "MARKED", 0xFFA8C0F0u); }
                    if (b.left <= 0) b.home = true;
                }
            }
            bouncers.RemoveAll(x => x.dead);
        }
        void Spill(Vector2 at, float radius, bool slick, float life)
        {
            // Puddles sit on a grid spaced 0.7, with n = radius/0.55 rounded and at least 1. For
            // example, radius 1.5 gives n 3: a 7x7 grid, keeping cells inside the radius that are
            // not solid.
            int n = Mathf.Max(1, Mathf.RoundToInt(radius / 0.55f));
            for (int j = -n; j <= n; j++)
                for (int i = -n; i <= n; i++)
                {
                    var o = at + new Vector2(i, j) * 0.7f;
                    if ((o - at).magnitude > radius || SolidAt(o)) continue;
                    hazards.Add(new Hazard { id = NewId(), kind = HazardKind.Oil, pos = o, r = 0.5f, life = life, byPlayer = true, slick = slick });
                }
        }
        void Ignite(Hazard h)
        {
            // Only oil can ignite. It becomes fire for 4 s with t reset, and src remembers whether
            // the oil was slick.
            if (h.kind != HazardKind.Oil) return;
            h.kind = HazardKind.Fire; h.life = 4f; h.t = 0;
            h.src = h.slick ? "oilskin" : "oil"; h.byPlayer = true;
            Emit(Ev.Fire, h.pos);
        }
        void UpdateOil(Hazard h)
        {
            // Oil catches from any live fire within about 0.89 units (0.8 squared). Fire that came
            // from oil only spreads once its t passes 0.07.
            foreach (var f in hazards)
                if (f.kind == HazardKind.Fire && !f.dead && (f.src != "oil" && f.src != "oilskin" || f.t > 0.07f) && (f.pos - h.pos).sqrMagnitude < 0.8f)
                { Ignite(h); return; }
            // Ground enemies within about 0.55 units (0.3 squared) are checked. A burning enemy
            // ignites the oil; slick oil trips ordinary enemies, with a 3.5 s cooldown for each
            // enemy.
            foreach (var e in enemies)
                if (!e.dead && e.spawnT <= 0 && !e.def.flying && (e.pos - h.pos).sqrMagnitude <= 0.3f)
                {
                    if (e.burn > 0) { Ignite(h); return; }
                    if (h.slick && !e.def.boss && !IsMiniBoss(e) && e.slipCd <= time)
                    {
                        e.slipCd = time + 3.5f;
                        e.tripT = 1f; e.stun = Mathf.Max(e.stun, 1f);
                        e.telegraph = false; e.vel = Vector2.zero;
                        Emit(Ev.Slip, e.pos, new Vector2(e.facing, 0), 1f);
                    }
                }
        }
        void UpdateChain(float dt)
        {
            // Walks the list backwards so RemoveAt does not skip the next entry. An entry still
            // ticking is written back after its timer decrements.
            for (int i = chain.Count - 1; i >= 0; i--)
            {
                var k = chain[i]; k.t -= dt;
                if (k.t > 0) { chain[i] = k; continue; }
                chain.RemoveAt(i);
                // Each expired entry explodes with radius 1.5 for 10 + 3*floor damage.
                Explode(k.p, 1.5f, 10 + run.floor * 3, true);
            }
        }
        /// <summary>Deals a card to each visible enemy in the room: a burn, poison,
        /// a heal, a stun or growth. Five cards, an even draw.</summary>
        void DealMarkedDeck()
        {
            foreach (var e in RoomEnemies())
            {
                if (e.hidden) continue;
                var at = Torso(e, e.def.scale) + Vector2.up * 0.9f;
                // Values 0 to 3 pick the first four cases and 4 falls to default.
                int c = rng.Range(0, 5);
                switch (c)
                {
                    case 0: e.burn = Mathf.Max(e.burn, 3f); Emit(Ev.Text, at, default, 1.2f, "Ace of Flames", 0xFFFF9050u); break;
                    case 1: e.poison = Mathf.Max(e.poison, 3f); Emit(Ev.Text, at, default, 1.2f, "Snake Eyes", 0xFF90E070u); break;
                    // Heals 30% of max health, capped at max.
                    case 2: e.hp = Mathf.Min(e.maxHp, e.hp + e.maxHp * 0.3f); Emit(Ev.Text, at, default, 1.2f, "Queen of Hearts", 0xFFFF80A0u); break;
                    // Minibosses ignore the stun and bosses get only 0.6 s; the card text shows in
                    // every case.
                    case 3: if (!IsMiniBoss(e)) { e.stun = Mathf.Max(e.stun, e.def.boss ? 0.6f : 2f); e.telegraph = false; } Emit(Ev.Text, at, default, 1.2f, "Joker", 0xFFE0E0FFu); break;
                    default: e.grown = true; Emit(Ev.Text, at, default, 1.2f, "King of Clubs", 0xFFFFD060u); break;
                }
                // The event value 100+c tells listeners which card was drawn.
                Emit(Ev.Card, at, default, 100 + c);
            }
        }
        /// <summary>With marshal, two enemies in the room start at half health;
        /// with panic, one of them runs off to hide far from the player.</summary>
        void FirstWaveNerves(Room r)
        {
            var s = player.st;
            if (!s.panic && !s.marshal) return;
            var pool = new List<Enemy>();
            foreach (var e in enemies)
            {
                // Bosses and minibosses never join the pool.
                if (e.dead || e.room != r.id || e.def.boss || IsMiniBoss(e)) continue;
                pool.Add(e);
            }
            rng.Shuffle(pool);
            // iron counts the enemies halved, so a panicking enemy is picked from those not
            // halved.
            int iron = 0;
            if (s.marshal)
                for (; iron < 2 && iron < pool.Count; iron++)
                    pool[iron].hp = Mathf.Max(1f, pool[iron].maxHp * 0.5f);
            // Panic needs at least two candidates and one left unhalved.
            if (s.panic && iron < pool.Count && pool.Count > 1)
            {
                var who = pool[iron];
                var take = who.pos;
                float best = -1;
                // Samples 14 floor points and keeps the one with the best score: distance from the
                // player plus 0.6 times distance from the room centre.
                for (int i = 0; i < 14; i++)
                {
                    var c = RandomFloorIn(r);
                    float d = (c - player.pos).magnitude + (c - r.Center).magnitude * 0.6f;
                    if (d > best) { best = d; take = c; }
                }
                who.cower = true;
                who.cowerAt = take;
                who.cowerT = 4f;
            }
        }
        bool Cower(Enemy e, float dt)
        {
            bool someone = false;
            // Looks for another living, non-cowering enemy in the same room.
            foreach (var x in enemies)
                if (x != e && !x.dead && x.room == e.room && !x.cower)
                { someone = true; break; }
            if (!someone)
            {
                // Alone in the room, there is no cover to go to. Carry on.
                e.cower = false; e.alert = 0.5f; e.alerted = false;
                Emit(Ev.Text, Torso(e, e.def.scale) + Vector2.up * 0.9f, default, 1.2f, "Nowhere left to hide!", 0xFFFFB070u);
                return false;
            }
            e.telegraph = false;
            e.state = 0;
            var to = e.cowerAt - e.pos;
            // Walks at 1.7 times speed until within 0.45 of the spot or until cowerT runs out.
            if (to.magnitude > 0.45f && e.cowerT > 0)
            {
                e.cowerT -= dt;
                e.aim = to.normalized;
                if (Mathf.Abs(to.x) > 0.1f) e.facing = Mathf.Sign(to.x);
                Walk(e, e.cowerAt, e.def.speed * 1.7f, dt);
            }
            else
            {
                // Pins cowerAt to where it stands, so Cowering reports true, and turns to face the
                // player.
                e.cowerAt = e.pos;
                e.aim = (player.pos - e.pos).normalized;
            }
            return true;
        }
        public bool Cowering(Enemy e)
            => e.cower && (e.cowerAt - e.pos).sqrMagnitude < 0.25f;
        bool FloorFought()
        {
            // Any uncleared combat, boss or guarded room, or any living enemy, means the floor is
            // not done.
            foreach (var r in map.rooms)
                if ((r.type == RoomType.Combat || r.type == RoomType.Boss || r.guarded) && !r.cleared) return false;
            foreach (var e in enemies) if (!e.dead) return false;
            return true;
        }
        void GlassRemember(Pickup taken)
        {
            // Fires once, only with the hourglass, and only for a pickup whose choice lies in 100
            // to 149.
            if (!player.st.hourglass || glassUsed || taken.choice < 100 || taken.choice >= 150) return;
            glassUsed = true;
            glassLeft = new List<LeftPrize>();
            // Records every other live item pickup from the same choice group, with its rest
            // position and slot.
            foreach (var p in pickups)
                if (!ReferenceEquals(p, taken) && !p.dead && p.choice == taken.choice && p.kind == PickupKind.Item)
                    glassLeft.Add(new LeftPrize { item = new ItemRef { kind = p.itemKind, id = p.itemId, rarity = p.Rarity }, at = p.Rest, slot = p.choiceSlot });
            // Keeps nothing when no other items were recorded; otherwise the clock is announced
            // only while the floor is still unfought.
            if (glassLeft.Count == 0) glassLeft = null;
            else if (!FloorFought())
                Emit(Ev.Clock, taken.Rest, default, 0f, "Hourglass", uint.MaxValue);
        }
        void UpdateClock(float dt)
        {
            // Waits until the floor is fought and no reveal is active, then respawns the recorded
            // items with choice 300 + floor.
            if (glassLeft == null || reveal != null || !FloorFought()) return;
            foreach (var l in glassLeft)
            {
                var p = SpawnItem(l.item, l.at);
                p.choice = 300 + run.floor; p.choiceSlot = l.slot;
                Emit(Ev.Reveal, l.at, default, 1f);
            }
            Emit(Ev.Clock, glassLeft[0].at, default, 1f, "Hourglass", uint.MaxValue);
            glassLeft = null;
        }
        void RevealRooms()
        {
            var s = player.st;
            // Does nothing in town or without a map; vault rooms are never revealed here.
            if (map == null || run.town) return;
            foreach (var r in map.rooms)
            {
                if (r.vault) continue;
                if ((s.revealMap || s.oldMap) && !r.secret) r.discovered = true;
                if (s.specialSense && (r.secret || r.type == RoomType.Shop || r.type == RoomType.Treasure || r.type == RoomType.Encounter))
                    r.discovered = true;
            }
        }
        void CookThrows()
        {
            var p = player;
            int which = rng.Weighted(30, 30, 30, 10);
            // The weights 30/30/30/10 map to heart, key, dynamite and armor, matching the shout
            // text below.
            var pk = which == 3 ? PickupKind.Armor : which == 2 ? PickupKind.Dynamite : which == 1 ? PickupKind.Key : PickupKind.Heart;
            SpawnPickup(pk, ClosestFree(p.pos + p.aim * 1.2f, 0.35f), 1, true);
            string w = which == 3 ? "A steel plate!" : which == 2 ? "Dynamite!" : which == 1 ? "A key!" : "Whiskey!";
            Emit(Ev.Text, p.pos + Vector2.up * 2f, default, 1.2f, w, 0xFFFFE0A0u);
        }
        /// <summary>
        /// Adds 10 + 2*floor gold, for example 16 on floor 3.
        /// </summary>
        void ExtraSupplies(Chest c) => c.bonusGold = 10 + run.floor * 2;
        /// <summary>
        /// Returns the first link flagged as the vault link, or null.
        /// </summary>
        Link VaultLink { get { foreach (var l in map.links) if (l.vault) return l; return null; } }
        void ArmVault(bool tell)
        {
            var l = VaultLink;
            // Acts only on a sealed vault link with tiles; compass2 seals it with cracked tiles
            // instead of wall.
            if (l == null || !l.sealedShut || l.tiles == null) return;
            var tile = player.st.compass2 ? Tile.Cracked : Tile.Wall;
            foreach (var t in l.tiles) map.Set(t.x, t.y, tile);
            // tiles[1] serves as the link's centre for the rebake event, and for CompassGoal too.
            if (tell) Emit(Ev.Rebake, new Vector2(l.tiles[1].x + 0.5f, l.tiles[1].y + 0.5f), default, 3f);
        }
        public Vector2? CompassGoal
        {
            get
            {
                // Points at the sealed entrance. Once it is open, points at the vault room's
                // centre while any item pickup remains inside.
                if (!player.st.compass2 || run.town || run.tutorial) return null;
                var l = VaultLink;
                if (l == null || l.tiles == null) return null;
                if (l.sealedShut) return new Vector2(l.tiles[1].x + 0.5f, l.tiles[1].y + 0.5f);
                var r = map.rooms[l.b];
                foreach (var p in pickups)
                    if (!p.dead && p.kind == PickupKind.Item && map.RoomAt(p.pos) == r.id) return r.Center;
                return null;
            }
        }
        void FillVault(Room r)
        {
            var c = r.Center;
            // Common rolls are raised to rare. Up to 40 rerolls look for a relic, and the last
            // roll is kept if none turns up.
            var rare = RollRarity(2);
            if (rare == Rarity.Common) rare = Rarity.Rare;
            var gear = RandomItem(rare);
            for (int i = 0; i < 40 && gear.kind != ItemKind.Relic; i++) gear = RandomItem(rare);
            SpawnItem(gear, c);
            for (int i = 0; i < 8; i++)
            {
                // Eight coins in a ring at 45 steps offset by 20, alternating radius 2.1 and 1.5.
                // i = 0 and 4 are worth 25, and spots outside the room are skipped.
                var o = c + Rot(Vector2.right, i * 45 + 20) * (i % 2 == 0 ? 2.1f : 1.5f);
                if (r.Contains(o, 0.4f)) SpawnPickup(PickupKind.Coin, o, i % 4 == 0 ? 25 : 1);
            }
        }
        void UpdateHorse(float dt)
        {
            var p = player;
            // horseWait counts down to mounting. A ride lasts 6 s and cancels any roll or root.
            if (p.horseWait > 0)
            {
                p.horseWait -= dt;
                if (p.horseWait <= 0) { p.horseT = 6f; p.rollT = 0; p.rootT = 0; Emit(Ev.Mount, p.pos, p.aim, 2f); }
                return;
            }
            if (p.horseT <= 0) return;
            p.horseT -= dt;
            // The rider dismounts on timeout or when a cart or boat is in use.
            if (p.horseT <= 0 || p.cart != null || p.boat != null) { p.horseT = 0; Emit(Ev.Mount, p.pos, p.aim, 0f); return; }
            // Tramples only when moving at speed 2 or more (4 squared).
            if (p.vel.sqrMagnitude < 4) return;
            foreach (var e in enemies)
            {
                // e.t2 is set to 0.6 after each trample and checked here, so an enemy is trampled
                // at most once in that window.
                if (e.dead || e.spawnT > 0 || e.hidden || e.t2 > 0) continue;
                if ((e.pos - p.pos).magnitude > e.r + 0.75f) continue;
                var hit = (e.pos - p.pos).sqrMagnitude > 1e-3f ? (e.pos - p.pos).normalized : p.vel.normalized;
                e.t2 = 0.6f;
                // Deals 8 + 3*floor damage, with knockback blending the push-away direction and
                // the horse's heading.
                HurtEnemy(e, 8 + run.floor * 3, (hit + p.vel.normalized * 0.6f).normalized * 9f);
                if (!e.dead && !e.def.boss) { e.stun = Mathf.Max(e.stun, 0.6f); e.telegraph = false; }
                Emit(Ev.MeleeHit, Torso(e, e.def.scale), hit, 1f, "st_hammer");
            }
        }
    }
}
