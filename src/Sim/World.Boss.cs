/*
 * Runs one step of a boss's current attack pattern, chosen by e.state, and returns true once that
 * pattern is over; an unknown state ends at once. Each pattern is a timeline keyed on e.t. AtT
 * fires a one-off event on the single call where the span from pt to e.t crosses its threshold,
 * while comparisons such as e.t < x cover ongoing actions. e.counter set to nonzero on the first
 * call guards one-time setup and later marks stages. e.t2 acts as a fire-rate gate, and e.t3,
 * e.target, e.aim and e.from hold per-pattern scratch values. Patterns act by adding to the shared
 * bullets, bombs and falling lists and by emitting Ev events.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Rogue.Sim
{
    public partial class World
    {
        // ------------------------------------------------- boss attack patterns
        // Each case returns true when the pattern is finished.

        bool BossMove(Enemy e, float dt, float pt, int ph, Vector2 torso, Vector2 aimP, Room room)
        {
            // Player position, read once per call, so patterns that aim at P track the player
            // until they copy it into e.target.
            Vector2 P = player.pos;
            // Capital Torso is the player's point from World.Torso; the lowercase parameter torso
            // is the origin this method fires the boss's shots from.
            Vector2 Torso = World.Torso(player, 1f);
            // Unit direction to the player. Within 0.1 units (squared distance .01) normalizing is
            // unstable, so it falls back to straight down.
            Vector2 toP = (P - e.pos).sqrMagnitude > .01f ? (P - e.pos).normalized : Vector2.down;
            // aimP turned 90 degrees counterclockwise, (x, y) to (-y, x); used for sidesteps,
            // flank spawns and line formations.
            Vector2 perp = new Vector2(-aimP.y, aimP.x);

            // True only when pt < t <= e.t. Example: pt .58 and e.t .62 give true for t .6; on the
            // next call pt is .62, so the same threshold reports false.
            bool AtT(float t) => pt < t && e.t >= t;
            // Shorthand that returns the new Bullet so a pattern can then set curve, wait, split
            // and similar fields.
            Bullet Bul(Vector2 pos, Vector2 dir, float speed, float life, string kind) => EnemyBullet(e, pos, dir, speed, life, kind);

            // Each case begins its own timeline. A check of e.counter == 0 with an immediate write
            // of 1 makes that setup run once per pattern.
            switch (e.state)
            {
                // Aimed volleys: a fixed 0.6 s wind-up and then one EnemyFire per slot.
                case 114:
                {
                    // Example: ph 1 gives n 4, with shots at .6, 1.05, 1.5 and 1.95 s.
                    int n = 3 + ph;
                    if (e.counter == 0) { e.counter = 1; Tele(e, .6f, true); }
                    // n shots, spaced 0.45 s apart after the 0.6 s wind-up. Phase
                    // raises both the shot count and the last EnemyFire argument.
                    for (int i = 0; i < n; i++) if (AtT(.6f + i * .45f)) { e.telegraph = false; EnemyFire(e, aimP, 1, 0, 7 + ph, true); }
                    // Ends 0.5 s after the last slot; for n 4 that is after 2.9 s.
                    return e.t > .6f + n * .45f + .5f;
                }
                // Charge. counter 1 is the run, 2 means the charge hit something and 3 means it
                // timed out.
                case 115:
                    if (e.counter == 0) { e.counter = 1; Tele(e, .8f, true); }
                    if (e.counter == 1)
                    {
                        // Aim follows the player until .55 s, then stays fixed for the last .25 s
                        // of the wind-up, so the player can step aside.
                        if (e.t < .55f) e.aim = (player.pos - e.pos).normalized;
                        if (e.t >= .8f)
                        {
                            e.telegraph = false;
                            // A true result from Move is treated as a collision: slam, a dizzy
                            // text, then e.t jumps to 10 so the end check waits until 11.5, giving
                            // 1.5 s of stun.
                            if (Move(ref e.pos, e.aim * (9.5f + ph) * dt, e.r))
                            {
                                Emit(Ev.Slam, e.pos);
                                Emit(Ev.Text, e.pos + Vector2.up * 3, Vector2.zero, 1.4f, "*sees stars*", 0xFFFFE080);
                                e.counter = 2; e.t = 10;
                            }
                            else if (e.t > 2.1f) { e.counter = 3; e.t = 20; }
                        }
                        // Stays unfinished for as long as the charge runs.
                        return false;
                    }
                    // After a jump, e.t is far past any earlier threshold. Only the end time of
                    // the branch taken matters: 11.5 after a hit, 20.5 after a timeout.
                    return e.counter == 2 ? e.t > 11.5f : e.t > 20.5f;
                case 40:
                {
                    // Phase 2 and up repeat the sidestep-and-fire twice, 0.8 s apart.
                    int reps = ph >= 2 ? 2 : 1;
                    for (int i = 0; i < reps; i++)
                    {
                        // Each rep starts at i * 0.8 s.
                        float t0 = i * .8f;
                        // The counter test starts rep 0 on the very first call even if AtT missed
                        // its 1e-4 threshold. The sidestep side is the perp line, flipped at
                        // random.
                        if (AtT(t0 + 1e-4f) || (i == 0 && e.counter == 0)) { e.counter = i + 1; Tele(e, .35f, false); e.target = Rot(perp, i == 0 ? 0 : 180) * (rng.Chance(.5f) ? 1 : -1); }
                        // Slides for 0.4 s at 8.5 units/s, about 3.4 units unless Move is blocked.
                        if (e.t > t0 + .35f && e.t < t0 + .75f) Move(ref e.pos, e.target * 8.5f * dt, e.r);
                        // Two spread volleys per rep, at .45 and .7 s into it.
                        if (AtT(t0 + .45f) || AtT(t0 + .7f)) { e.telegraph = false; EnemyFire(e, aimP, 3, 26, 9, true); }
                    }
                    // 1.2 s with one rep, 2.0 s with two.
                    return e.t > .8f * reps + .4f;
                }
                // Two mirrored fans of four curving bullets.
                case 41:
                    if (e.counter == 0) { e.counter = 1; Tele(e, .5f, false); }
                    // Phase 2 and up add a second fan pair at 1.1 s.
                    if (AtT(.5f) || (ph >= 2 && AtT(1.1f)))
                    {
                        e.telegraph = false;
                        // s = -1 and 1 pick the side. Offsets run 62, 68, 74 and 80 degrees, and
                        // curve takes the opposite sign of the side so each fan bends the other
                        // way.
                        for (int s = -1; s <= 1; s += 2)
                            for (int i = 0; i < 4; i++)
                                Bul(torso, Rot(aimP, s * (62 + i * 6)), 7, 3.6f, null).curve = -s * 58;
                        Emit(Ev.EnemyShot, torso, aimP, 8);
                    }
                    // Runs longer in phase 2 to leave room for the second volley.
                    return e.t > (ph >= 2 ? 1.8f : 1.3f);
                // Dynamite thrown at where the player stood when the pattern began, then four
                // smaller blasts around that spot.
                case 42:
                {
                    // e.target copies P here, so the player's later movement does not change where
                    // the bombs land.
                    if (e.counter == 0) { e.counter = 1; Tele(e, .4f, false); e.target = P; }
                    if (AtT(.4f)) { e.telegraph = false; bombs.Add(new Bomb { id = NewId(), kind = BombKind.Dynamite, from = torso, to = e.target, dur = .8f, fuse = .55f, radius = 1.8f, dmg = 0 }); }
                    // Four secondary bombs, 2.4 units out at 45, 135, 225 and 315 degrees, each
                    // jittered up to 15 degrees.
                    if (AtT(1.8f))
                    {
                        for (int i = 0; i < 4; i++)
                        {
                            var p = e.target + Rot(Vector2.right, 45 + i * 90 + rng.Range(-15f, 15f)) * 2.4f;
                            // Spots closer than 0.5 to the room edge get no bomb, so fewer than
                            // four may appear.
                            if (room.Contains(p, .5f)) bombs.Add(new Bomb { id = NewId(), kind = BombKind.Dynamite, from = e.target, to = p, dur = .45f, fuse = .55f, radius = 1.3f, dmg = 0 });
                        }
                    }
                    return e.t > 3;
                }
                // Double spiral: one arm pair turns one way and a slower pair turns the other,
                // both keyed to the aim fixed at setup.
                case 43:
                    if (e.counter == 0) { e.counter = 1; Tele(e, .45f, false); e.target = aimP; }
                    // e.t2 gates the bursts: one burst each time it is at or below zero, and the
                    // burst resets it to 0.1.
                    if (e.t > .45f && e.t < 2.45f && e.t2 <= 0)
                    {
                        e.telegraph = false; e.t2 = .1f;
                        // The first angle grows 170 degrees per second and the second falls 95 per
                        // second; over the 2 s window that is 340 and -190 degrees.
                        float ang = (e.t - .45f) * 170, ang2 = -(e.t - .45f) * 95;
                        // Each burst sends two opposite bullets on each arm, four in all, and the
                        // second pair is offset a further 90 degrees.
                        for (int i = 0; i < 2; i++) { Bul(torso, Rot(e.target, ang + i * 180), 6.2f, 4, null); Bul(torso, Rot(e.target, ang2 + 90 + i * 180), 4.6f, 4, null); }
                        Emit(Ev.EnemyShot, torso, Rot(e.target, ang), 1);
                    }
                    return e.t > 2.7f;
                // One spread of homing pellets after a line of text.
                case 44:
                    if (e.counter == 0) { e.counter = 1; Tele(e, .5f, false); Emit(Ev.Text, e.pos + Vector2.up * 2.8f, Vector2.zero, 1.2f, "And the locusts came.", 0xFFFFC080); }
                    if (AtT(.5f))
                    {
                        e.telegraph = false;
                        // 10 pellets plus 2 per phase.
                        int n = 10 + 2 * ph;
                        // Angles step evenly from -80 to 80. For n 10 the step is 160 / 9, about
                        // 17.8 degrees. n is at least 10, so n - 1 never reaches zero.
                        for (int i = 0; i < n; i++) { var b = Bul(torso, Rot(aimP, Mathf.Lerp(-80, 80, i / (float)(n - 1))), 4.2f, 4.6f, "pellet"); b.seekT = 1.3f; }
                        Emit(Ev.EnemyShot, torso, aimP, n);
                    }
                    return e.t > 1.7f;
                // Fire cells in a plus shape around the player, all placed on the first call.
                case 45:
                {
                    if (e.counter == 0)
                    {
                        e.counter = 1; Tele(e, .3f, false);
                        var cells = new List<Vector2> { P };
                        // Center plus four arms of two cells each gives 9 cells.
                        for (int ring = 1; ring <= 2; ring++) { cells.Add(P + Vector2.right * ring); cells.Add(P + Vector2.left * ring); cells.Add(P + Vector2.up * ring); cells.Add(P + Vector2.down * ring); }
                        // Phase 2 and up add 8 diagonal cells pulled in to 0.8 scale, for 17 in
                        // all.
                        if (ph >= 2) for (int ring = 1; ring <= 2; ring++) { cells.Add(P + new Vector2(ring, ring) * .8f); cells.Add(P + new Vector2(-ring, ring) * .8f); cells.Add(P + new Vector2(ring, -ring) * .8f); cells.Add(P + new Vector2(-ring, -ring) * .8f); }
                        // Cells outside the room margin or on solid tiles are skipped. Each one
                        // falls after 1 s and shows a marker.
                        foreach (var c in cells) if (room.Contains(c, .4f) && !SolidAt(c)) { falling.Add(new Falling { pos = c, t = 1, fire = true }); Emit(Ev.Target, c, Vector2.zero, 1); }
                    }
                    return e.t > 1.6f;
                }
                // Walls of bullets from the top and bottom edges with a safe lane at the player's
                // x.
                case 46:
                    if (e.counter == 0) { e.counter = 1; Tele(e, .6f, false); Emit(Ev.Text, e.pos + Vector2.up * 2.8f, Vector2.zero, 1.2f, "The waters part for the righteous.", 0xFFFFC080); }
                    // Phase 2 and up fire a second wave at 1.9 s, aimed at the player's x at that
                    // moment.
                    if (AtT(.6f) || (ph >= 2 && AtT(1.9f)))
                    {
                        e.telegraph = false;
                        // The lane center is clamped at least 1.5 inside the side walls, so the
                        // lane never touches an edge.
                        float cx = Mathf.Clamp(P.x, room.rect.xMin + 1.5f, room.rect.xMax - 1.5f);
                        // Columns every .62 units, inset .4 from each side.
                        for (float wx = room.rect.xMin + .4f; wx <= room.rect.xMax - .4f; wx += .62f)
                        {
                            // Columns within 1.25 of the lane center are skipped, leaving a gap
                            // about 2.5 wide.
                            if (Mathf.Abs(wx - cx) < 1.25f) continue;
                            // Inward moves each spawn point from the edge in the given direction.
                            // The bottom row uses b2 because b is not used here.
                            Vector2 a = Inward(new Vector2(wx, room.rect.yMax - .5f), Vector2.down), b2 = Inward(new Vector2(wx, room.rect.yMin + .5f), Vector2.up);
                            if (!SolidAt(a)) Bul(a, Vector2.down, 3.6f, 7, null);
                            if (!SolidAt(b2)) Bul(b2, Vector2.up, 3.6f, 7, null);
                        }
                        Emit(Ev.EnemyShot, torso, Vector2.up, 10);
                    }
                    // Runs longer in phase 2 to cover the second wave.
                    return e.t > (ph >= 2 ? 3.2f : 2.2f);
                // Calls in two shotgunners.
                case 47:
                    if (AtT(.3f))
                    {
                        Emit(Ev.Text, e.pos + Vector2.up * 2.8f, Vector2.zero, 1.2f, "Deputies! Earn your pay!");
                        var ds = room.doors;
                        // With doors, helpers cycle through them by i modulo the door count. With
                        // none, they appear 1.5 units to either side of the boss along perp.
                        CallIn(e, "shotgunner", 2, i => ds.Count > 0 ? (Vector2)ds[i % ds.Count] : e.pos + perp * (i == 0 ? 1.5f : -1.5f));
                    }
                    return e.t > 1.1f;
                // Sniper shot: a long wind-up that marks the player, then a tight three-round
                // burst at the fixed mark.
                case 48:
                    // e.t3 is reset to 0 so the first blink fires on the first call.
                    if (e.counter == 0) { e.counter = 1; Tele(e, 1.5f, true); e.t3 = 0; }
                    // Before 1.25 s the mark follows the player and blinks a hazard every
                    // 0.3 s. After that the target is frozen.
                    if (e.t < 1.25f)
                    {
                        e.target = P;
                        // e.t3 counts down by dt here and restarts at .3 after each blink.
                        e.t3 -= dt;
                        if (e.t3 <= 0) { e.t3 = .3f; Emit(Ev.Target, P, Vector2.zero, .35f); }
                    }
                    // A final, longer marker at the spot that is now fixed.
                    if (AtT(1.25f)) Emit(Ev.Target, e.target, Vector2.zero, .45f);
                    // Shots at 1.7, 1.82 and 1.94 s, angled -3, 0 and 3 degrees.
                    for (int i = 0; i < 3; i++)
                        if (AtT(1.7f + i * .12f))
                        {
                            e.telegraph = false;
                            // Aims half a unit above the mark, measured from the boss's own point.
                            Vector2 dir = (e.target + Vector2.up * .5f - torso).normalized;
                            // Spawns .4 along the shot line so the bullet starts clear of the
                            // boss.
                            Bul(torso + dir * .4f, Rot(dir, (i - 1) * 3), 17, 3, null);
                            Emit(Ev.EnemyShot, torso, dir, 1);
                        }
                    return e.t > 2.3f;
                // Fan of single shots fired one after another, all keyed to the aim fixed at
                // setup.
                case 49:
                {
                    if (e.counter == 0) { e.counter = 1; Tele(e, .45f, true); e.target = aimP; }
                    // 6 shots 0.1 s apart, or 12 in phase 2 and up.
                    for (int i = 0; i < (ph >= 2 ? 12 : 6); i++)
                        if (AtT(.45f + i * .1f))
                        {
                            e.telegraph = false;
                            // The first six shots step outward. The rest use 11 - i, so the
                            // second half walks back over the same angles.
                            int k = i < 6 ? i : 11 - i;
                            // Angle is -40 + 16k, so k 0 to 5 covers -40 to 40. Example: i 7 gives
                            // k 4 and 24 degrees.
                            Vector2 d = Rot(e.target, -40 + k * 16);
                            Bul(torso + d * .4f, d, 11.5f, 3, null);
                            Emit(Ev.EnemyShot, torso, d, 1);
                        }
                    return e.t > (ph >= 2 ? 1.8f : 1.2f);
                }
                // Three volleys of three bouncing shots.
                case 50:
                    if (e.counter == 0) { e.counter = 1; Tele(e, .5f, true); }
                    for (int r = 0; r < 3; r++)
                        if (AtT(.5f + r * .4f))
                        {
                            e.telegraph = false;
                            // Shots at -38, 0 and 38 degrees, each allowed two bounces.
                            for (int s = -1; s <= 1; s++) Bul(torso, Rot(aimP, s * 38), 9.5f, 4.5f, null).bounce = 2;
                            Emit(Ev.EnemyShot, torso, aimP, 3);
                        }
                    return e.t > 1.9f;
                // Five cards hang in an arc, then fly one by one.
                case 51:
                    if (AtT(.3f))
                    {
                        for (int i = 0; i < 5; i++)
                        {
                            // Arc at 1.5 units from the boss, from -60 to 60 degrees in steps of
                            // 30 around aimP.
                            Vector2 c = torso + Rot(aimP, -60 + i * 30) * 1.5f;
                            // Each card waits .55 s plus .22 s per index. Adding the wait to life
                            // keeps the full 4 s of flight after it, and reaim is set on each
                            // card.
                            if (!SolidAt(c)) { var b = Bul(c, aimP, 12, 4, "card"); b.wait = .55f + i * .22f; b.life += b.wait; b.reaim = true; }
                        }
                    }
                    return e.t > 1.9f;
                // Random spray of slowing pellets, shown with a bottle throw.
                case 52:
                    if (e.counter == 0) { e.counter = 1; Tele(e, .45f, false); }
                    if (AtT(.45f))
                    {
                        e.telegraph = false;
                        // 4 + ph pellets within 55 degrees of the aim, at speeds 4.5 to 7. The
                        // negative accel slows them.
                        for (int i = 0; i < 4 + ph; i++) { var b = Bul(torso, Rot(aimP, rng.Range(-55f, 55f)), rng.Range(4.5f, 7f), 5.5f, "pellet"); b.accel = -3.2f; b.r = .3f; }
                        Emit(Ev.Throw, torso, aimP, 0, "bottle");
                    }
                    return e.t > 1.4f;
                // Short dash and then a slam.
                case 53:
                    if (e.counter == 0) { e.counter = 1; Tele(e, .5f, true); }
                    // Aim follows the player until .45 s and is held for the last .05 s of
                    // wind-up.
                    if (e.t < .45f) e.aim = toP;
                    // Dashes from .5 to .8 s at 13 units/s, about 3.9 units.
                    if (e.t > .5f && e.t < .8f) { e.telegraph = false; Move(ref e.pos, e.aim * 13 * dt, e.r); }
                    if (AtT(.85f))
                    {
                        // A 180 degree arc of reach 1.9 along the dash, plus 8 pellets every 45
                        // degrees starting at 22.
                        MeleeArc(e, e.aim, 1.9f, 180);
                        for (int i = 0; i < 8; i++) Bul(torso, Rot(Vector2.right, i * 45 + 22), 5.5f, 3, "pellet");
                    }
                    return e.t > 1.6f;
                // Ring of twelve gold pieces that hang and then fly.
                case 54:
                    if (AtT(.35f))
                    {
                        for (int i = 0; i < 12; i++)
                        {
                            // Placed every 30 degrees, 2.2 units from the boss.
                            Vector2 c = torso + Rot(Vector2.right, i * 30) * 2.2f;
                            // Waits start at .75 s and grow .06 s per piece, so they leave one
                            // after another around the ring.
                            if (!SolidAt(c)) { var b = Bul(c, Vector2.right, 8.5f, 4, "gold"); b.wait = .75f + i * .06f; b.life += b.wait; b.reaim = true; }
                        }
                    }
                    return e.t > 2.1f;
                // Ground slam that drops a ring of rocks around the boss.
                case 55:
                    if (e.counter == 0) { e.counter = 1; Tele(e, .45f, false); }
                    if (AtT(.45f))
                    {
                        e.telegraph = false;
                        Emit(Ev.Slam, e.pos);
                        // 8 rocks plus 2 per phase, evenly spaced from a random starting angle.
                        int n = 8 + 2 * ph;
                        float baseDir = rng.Range(0f, 360f);
                        for (int i = 0; i < n; i++)
                        {
                            // Each rock lands at a random radius from 2.4 to 3.3.
                            Vector2 c = e.pos + Rot(Vector2.right, baseDir + i * 360f / n) * rng.Range(2.4f, 3.3f);
                            // The per-rock delay grows .04 per index, so the ring lands as a
                            // sweep.
                            if (room.Contains(c, .4f) && !SolidAt(c)) DropRock(c, .7f + i * .04f);
                        }
                    }
                    return e.t > 1.6f;
                // Four short dashes in slots of .55 s each.
                case 56:
                {
                    // Current slot from e.t, capped at 3. Example: e.t 1.2 gives 1.2 / .55 = 2.18,
                    // so k 2 and local time lt .1.
                    int k = Mathf.Min(3, (int)(e.t / .55f));
                    float lt = e.t - k * .55f;
                    // counter <= k starts each slot once. Dashes alternate between 32 and -32
                    // degrees off the player line.
                    if (e.counter <= k) { e.counter = k + 1; Tele(e, .2f, true); e.aim = Rot(toP, k % 2 == 0 ? 32 : -32); }
                    // Each dash runs from .2 to .5 s into its slot at 11.5 units/s.
                    if (lt > .2f && lt < .5f) { e.telegraph = false; Move(ref e.pos, e.aim * 11.5f * dt, e.r); }
                    // A narrow 70 degree swipe at .5 s into the slot, toward where the player is
                    // now and not along the dash.
                    if (AtT(k * .55f + .5f)) MeleeArc(e, toP, 2, 70);
                    // Slot 3 is never left because of the cap, and the pattern ends at 2.5 s.
                    return e.t > 2.5f;
                }
                // Leap and land twice, each landing sending lines of rocks outward.
                case 57:
                    if (e.counter == 0) { e.counter = 1; Tele(e, .8f, false); }
                    // e.air follows e.t up to .8 during the wind-up.
                    if (e.t < .8f) e.air = Mathf.Min(.8f, e.t);
                    for (int r = 0; r < 2; r++)
                        if (AtT(.8f + r * .8f))
                        {
                            e.telegraph = false;
                            // e.air returns to 0 on each landing. Landings come at .8 and 1.6 s.
                            e.air = 0;
                            Emit(Ev.Slam, e.pos);
                            for (int i = 0; i < 4; i++)
                            {
                                // Four lines; the second landing rotates them by 45 degrees.
                                Vector2 d = Rot(Vector2.right, i * 90 + r * 45);
                                // Seven rocks per line, one unit apart. The line stops at the
                                // first solid cell.
                                for (int k = 1; k <= 7; k++)
                                {
                                    Vector2 c = e.pos + d * k;
                                    if (SolidAt(c)) break;
                                    // Delay .35 + .08k, so the far end lands last: .43 s at k 1,
                                    // .91 s at k 7.
                                    DropRock(c, .35f + k * .08f);
                                }
                            }
                        }
                    return e.t > 2.6f;
                // Pair of curving hatchets, twice from phase 1 on.
                case 58:
                    if (e.counter == 0) { e.counter = 1; Tele(e, .45f, false); }
                    if (AtT(.45f) || (ph >= 1 && AtT(.9f)))
                    {
                        e.telegraph = false;
                        // Thrown at 50 degrees to either side with curve of the opposite sign.
                        for (int s = -1; s <= 1; s += 2) { var b = Bul(torso, Rot(aimP, s * 50), 8, 3, "hatchet"); b.curve = -s * 52; b.r = .26f; }
                        Emit(Ev.Throw, torso, aimP, 0, "hatchet");
                    }
                    return e.t > 1.5f;
                // Whistles in two wolves.
                case 59:
                    if (AtT(.3f))
                    {
                        Emit(Ev.Text, e.pos + Vector2.up * 2.6f, Vector2.zero, 1.2f, "*a sharp whistle*", 0xFFFFC080);
                        // They appear 3 units from the player, at 90 degrees to either side of the
                        // boss-to-player line.
                        CallIn(e, "wolf", 2, i => P + Rot(toP, i == 0 ? 90 : -90) * 3f);
                    }
                    return e.t > 1;
                // Net of bolas that closes on a fixed point, then a spread.
                case 60:
                    if (e.counter == 0) { e.counter = 1; Tele(e, .4f, false); e.target = P; }
                    if (AtT(.4f))
                    {
                        e.telegraph = false;
                        for (int i = 0; i < 12; i++)
                        {
                            // Twelve bolas every 30 degrees, 2.6 from the target.
                            Vector2 c = e.target + Rot(Vector2.right, i * 30) * 2.6f;
                            // Each moves toward the target after a .45 s wait, with root set.
                            if (!SolidAt(c)) { var b = Bul(c, e.target - c, 3, 2.4f, "bola"); b.root = true; b.wait = .45f; b.life += b.wait; }
                        }
                        Emit(Ev.Throw, torso, aimP, 0, "net");
                    }
                    // Spread fired at 1.45 s, after the net has had time to close.
                    if (AtT(1.45f)) EnemyFire(e, aimP, 5, 40, 8, true);
                    return e.t > 2f;
                // Burrow and ambush.
                case 61:
                    // The boss hides on the first call. counter 1 is the tunnel run, 2 the pause
                    // before coming up and 3 after the strike.
                    if (e.counter == 0) { e.counter = 1; e.hidden = true; Emit(Ev.Slam, e.pos); }
                    if (e.counter == 1)
                    {
                        // Heads for a point 1.6 units short of the player along the boss-to-player
                        // line.
                        Walk(e, P - toP * 1.6f, 8.5f, dt);
                        // At .95 s the boss stops moving and a marker shows where it will rise.
                        if (e.t > .95f) { e.counter = 2; Emit(Ev.Target, e.pos, Vector2.zero, .45f); }
                    }
                    // Rises at 1.4 s with a 90 degree swipe of reach 2.2.
                    if (e.counter == 2 && e.t > 1.4f) { e.counter = 3; e.hidden = false; MeleeArc(e, toP, 2.2f, 90); }
                    // hidden is cleared again on the way out, so the boss is never left hidden
                    // when the pattern ends.
                    if (e.t > 2f) { e.hidden = false; return true; }
                    return false;
                // Aimed rifle shot that leads the player.
                case 62:
                    if (e.counter == 0) { e.counter = 1; Tele(e, 1.2f, true); }
                    // Aims at the player's point plus .1 s of velocity until 1 s, then holds for
                    // the last .2 s.
                    if (e.t < 1) e.aim = (Torso + player.vel * .1f - torso).normalized;
                    if (AtT(1.2f))
                    {
                        e.telegraph = false;
                        // A heavy slug at speed 19 along the aim, plus two lighter shots 9 degrees
                        // to either side.
                        Bul(torso + e.aim * .4f, e.aim, 19, 3, "slug").r = .24f;
                        Bul(torso, Rot(e.aim, 9), 14, 3, null);
                        Bul(torso, Rot(e.aim, -9), 14, 3, null);
                        Emit(Ev.EnemyShot, torso, e.aim, 3);
                    }
                    return e.t > 1.9f;
                // Lunge with a wide swipe and a shot spread.
                case 63:
                    if (e.counter == 0) { e.counter = 1; Tele(e, .55f, false); }
                    if (AtT(.55f))
                    {
                        e.telegraph = false;
                        // The full 1.2-unit lunge is one Move call, not scaled by dt, so it
                        // happens at once.
                        Move(ref e.pos, toP * 1.2f, e.r);
                        MeleeArc(e, toP, 2.6f, 100);
                        EnemyFire(e, toP, 9, 120, 7, true);
                        Emit(Ev.Swipe, e.pos, toP);
                    }
                    return e.t > 1.3f;
                // Calls in two hounds, 1.5 units to either side of the boss.
                case 64:
                    if (AtT(.3f))
                    {
                        Emit(Ev.Text, e.pos + Vector2.up * 2.8f, Vector2.zero, 1.2f, "Loose the dogs!");
                        CallIn(e, "hound", 2, i => e.pos + perp * (i == 0 ? 1.5f : -1.5f));
                    }
                    return e.t > 1;
                // Ring of fire around the player with a two-cell gap.
                case 65:
                    if (e.counter == 0)
                    {
                        e.counter = 1; Tele(e, .4f, false); e.target = P;
                        // Each of the 14 slots spans 360 / 14, about 25.7 degrees.
                        int gap = rng.Range(0, 14);
                        for (int i = 0; i < 14; i++)
                        {
                            // The chosen slot and the next, wrapping past 13 to 0, stay free,
                            // leaving an exit.
                            if (i == gap || i == (gap + 1) % 14) continue;
                            Vector2 c = P + Rot(Vector2.right, i * 360f / 14f) * 3f;
                            if (room.Contains(c, .4f) && !SolidAt(c)) { falling.Add(new Falling { pos = c, t = .8f, fire = true }); Emit(Ev.Target, c, Vector2.zero, .8f); }
                        }
                    }
                    // Spread fired at 1.25 s while the ring is burning.
                    if (AtT(1.25f)) EnemyFire(e, aimP, 3, 20, 8.5f, true);
                    return e.t > 1.8f;
                // Counted draw: backs off during the count, then three fast shots.
                case 66:
                    if (AtT(.2f)) Emit(Ev.Text, e.pos + Vector2.up * 2.8f, Vector2.zero, .6f, "ONE...", 0xFFFFC080);
                    if (AtT(.8f)) Emit(Ev.Text, e.pos + Vector2.up * 2.8f, Vector2.zero, .6f, "TWO...", 0xFFFFC080);
                    // The last word starts a .2 s telegraph.
                    if (AtT(1.4f)) { Emit(Ev.Text, e.pos + Vector2.up * 2.8f, Vector2.zero, .6f, "THREE!", 0xFFFF7050); Tele(e, .2f, true); }
                    // Backs away at 2.6 units/s until "THREE".
                    if (e.t < 1.4f) Move(ref e.pos, -toP * 2.6f * dt, e.r);
                    // Shots at 1.6, 1.73 and 1.86 s along aimP at speed 15.
                    for (int i = 0; i < 3; i++)
                        if (AtT(1.6f + i * .13f))
                        {
                            e.telegraph = false;
                            Bul(torso, aimP, 15, 3, null);
                            Emit(Ev.EnemyShot, torso, aimP, 1);
                        }
                    return e.t > 2.2f;
                // Three bottles thrown at and around the player; each splits.
                case 67:
                    if (e.counter == 0) { e.counter = 1; Tele(e, .4f, false); }
                    if (AtT(.4f))
                    {
                        e.telegraph = false;
                        for (int i = 0; i < 3; i++)
                        {
                            // The first lands on the player, the others at random spots 1.2 to 2.6
                            // away.
                            Vector2 c = P + (i == 0 ? Vector2.zero : Rot(Vector2.right, rng.Range(0f, 360f)) * rng.Range(1.2f, 2.6f));
                            float dist = (c - torso).magnitude;
                            // dist/7 is the flight time at speed 7, with 0.3 as the floor.
                            // Dividing by 0.9 adds about 11 percent. Example: dist 3.5 gives
                            // 0.5/0.9 ≈ 0.56 s.
                            Bul(torso, c - torso, 7, Mathf.Max(.3f, dist / 7f) / .9f, "bottle").split = 6 + ph;
                        }
                        Emit(Ev.Throw, torso, aimP, 0, "bottle");
                    }
                    return e.t > 1.6f;
                // Calls in two butlers behind the boss.
                case 68:
                    if (AtT(.3f))
                    {
                        Emit(Ev.Text, e.pos + Vector2.up * 2.8f, Vector2.zero, 1.2f, "Hobbs! See this gentleman out.");
                        // They appear 1.5 behind the boss, away from the player, offset 1 to
                        // either side.
                        CallIn(e, "butler", 2, i => e.pos - toP * 1.5f + perp * (i == 0 ? 1f : -1f));
                    }
                    return e.t > 1;
                // Three-arm rotating spiral of curving bullets.
                case 69:
                    if (e.counter == 0) { e.counter = 1; Tele(e, .4f, false); }
                    // Bursts from .4 to 2.2 s, gated by e.t2 at .13 s.
                    if (e.t > .4f && e.t < 2.2f && e.t2 <= 0)
                    {
                        e.telegraph = false;
                        e.t2 = .13f;
                        // Arms are 120 degrees apart and turn 115 degrees per second from e.t,
                        // each bullet with curve 42.
                        for (int i = 0; i < 3; i++) Bul(torso, Rot(Vector2.right, e.t * 115 + i * 120), 5, 4.5f, null).curve = 42;
                        Emit(Ev.EnemyShot, torso, Vector2.right, 1);
                    }
                    return e.t > 2.4f;
                // Feigned faint followed by two rings.
                case 70:
                    if (AtT(.1f)) Emit(Ev.Text, e.pos + Vector2.up * 2.6f, Vector2.zero, 1, "Oh! I feel quite faint...", 0xFFFFC080);
                    // e.air is held at 0 until 1.1 s.
                    if (e.t < 1.1f) e.air = 0;
                    if (AtT(1.1f)) { RingBurst(torso, 16, 1, true, 5.5f, 0); Emit(Ev.EnemyShot, torso, Vector2.right, 16); }
                    // Same ring again except for the last argument, 11.25, which is half of 360 /
                    // 16.
                    if (AtT(1.45f)) RingBurst(torso, 16, 1, true, 5.5f, 11.25f);
                    return e.t > 2;
                // Two walls of spikes that close on a fixed point, each with a random gap.
                case 71:
                {
                    if (e.counter == 0) { e.counter = 1; Tele(e, .5f, false); e.target = P; }
                    if (AtT(.5f))
                    {
                        e.telegraph = false;
                        // If the player is more to the side than above or below, the walls run
                        // vertically; otherwise horizontally. across is along with x and y
                        // swapped.
                        Vector2 along = Mathf.Abs(toP.x) > Mathf.Abs(toP.y) ? Vector2.up : Vector2.right, across = new Vector2(along.y, along.x);
                        for (int side = -1; side <= 1; side += 2)
                        {
                            // Each wall picks its own gap center within 2.5 of the target.
                            float gap = rng.Range(-2.5f, 2.5f);
                            // Spikes every .6 from -4.5 to 4.5 along the wall.
                            for (float a = -4.5f; a <= 4.5f; a += .6f)
                            {
                                // Skipping within .8 of the gap center leaves an opening about 1.6
                                // wide.
                                if (Mathf.Abs(a - gap) < .8f) continue;
                                // The walls sit 2.4 to either side of the target. Each spike moves
                                // toward the target line after a .8 s wait.
                                Vector2 c = e.target + along * a + across * side * 2.4f;
                                if (room.Contains(c, .3f) && !SolidAt(c)) { var b = Bul(c, -across * side, 3, 2.2f, "spike"); b.wait = .8f; b.life += b.wait; }
                            }
                        }
                    }
                    return e.t > 2.3f;
                }
                // Calls in two pinkertons 1.8 out, 60 degrees to either side of the player line.
                case 72:
                    if (AtT(.3f))
                    {
                        Emit(Ev.Text, e.pos + Vector2.up * 2.8f, Vector2.zero, 1.2f, "Gentlemen, earn your wages.");
                        CallIn(e, "pinkerton", 2, i => e.pos + Rot(toP, i == 0 ? 60 : -60) * 1.8f);
                    }
                    return e.t > 1.1f;
                // Gold rain from the top edge with a safe gap near the player.
                case 73:
                    if (e.counter == 0) { e.counter = 1; Tele(e, .4f, false); Emit(Ev.Text, e.pos + Vector2.up * 2.8f, Vector2.zero, 1.2f, "Have some money, friend!", 0xFFFFC080); }
                    // Phase 2 and up add a second rain at 1.7 s.
                    if (AtT(.4f) || (ph >= 2 && AtT(1.7f)))
                    {
                        e.telegraph = false;
                        // Gap center is the player's x jittered by up to 1.5 and clamped at least
                        // 1.5 inside the walls.
                        float gapX = Mathf.Clamp(P.x + rng.Range(-1.5f, 1.5f), room.rect.xMin + 1.5f, room.rect.xMax - 1.5f);
                        // Coins every 1.05 units; those within 1.2 of the gap center are skipped.
                        for (float x = room.rect.xMin + .5f; x <= room.rect.xMax - .5f; x += 1.05f)
                        {
                            if (Mathf.Abs(x - gapX) < 1.2f) continue;
                            Vector2 c = Inward(new Vector2(x, room.rect.yMax - .5f), Vector2.down);
                            // Random waits of .2 to .7 s make the coins fall unevenly.
                            if (!SolidAt(c)) { var b = Bul(c, Vector2.down, 5, 6, "gold"); b.wait = rng.Range(.2f, .7f); b.life += b.wait; }
                        }
                    }
                    return e.t > (ph >= 2 ? 3f : 2f);
                // Train: a lane of cannonballs across the room at the player's height.
                case 74:
                    if (e.counter == 0)
                    {
                        e.counter = 1; Tele(e, .4f, false);
                        // Coming from the left when the player is right of center, so the lane
                        // crosses the longer half of the room.
                        bool fromLeft = P.x > room.Center.x;
                        // The spawn point sits .6 in from the side wall, with y clamped 1 inside
                        // the room. Inward then moves it in from that wall.
                        e.target = Inward(new Vector2(fromLeft ? room.rect.xMin + .6f : room.rect.xMax - .6f, Mathf.Clamp(P.y, room.rect.yMin + 1, room.rect.yMax - 1)), fromLeft ? Vector2.right : Vector2.left);
                        // e.from keeps the travel direction for the shots fired later.
                        e.from = fromLeft ? Vector2.right : Vector2.left;
                        Emit(Ev.Lane, e.target, e.from, 1.3f);
                        Emit(Ev.Text, e.pos + Vector2.up * 2.8f, Vector2.zero, 1.2f, "*a train whistle*", 0xFFFFC080);
                    }
                    // Nine cannonballs from 1.3 s, one every .07 s.
                    for (int i = 0; i < 9; i++)
                        if (AtT(1.3f + i * .07f)) Bul(e.target, e.from, 12, 3, "cannonball").r = .4f;
                    return e.t > 2.4f;
                // Spike mines at and around the player.
                case 75:
                    if (e.counter == 0) { e.counter = 1; Tele(e, .35f, false); }
                    if (AtT(.35f))
                    {
                        e.telegraph = false;
                        for (int i = 0; i < 3; i++)
                        {
                            // The first is on the player, the others 1.8 to 3 units away in random
                            // directions.
                            Vector2 c = P + (i == 0 ? Vector2.zero : Rot(Vector2.right, rng.Range(0f, 360f)) * rng.Range(1.8f, 3f));
                            if (room.Contains(c, .5f) && !SolidAt(c))
                            {
                                // Speed .01 and life .1 keep the spike in place. Its wait of 1,
                                // 1.25 or 1.5 s is added to life, and split is 8.
                                var b = Bul(c, Vector2.up, .01f, .1f, "spike");
                                b.wait = 1 + i * .25f;
                                b.life += b.wait;
                                b.split = 8;
                                // The marker lasts as long as the wait before that spike acts.
                                Emit(Ev.Target, c, Vector2.zero, b.wait);
                            }
                        }
                    }
                    return e.t > 2.1f;
                // Coins burst out, slow down, then all turn on the player.
                case 76:
                    if (AtT(.4f))
                    {
                        // 16 coins every 22.5 degrees, slowing by 10 per second from 8.5, tagged
                        // with wid "crash".
                        for (int i = 0; i < 16; i++) { var b = Bul(torso, Rot(Vector2.right, i * 22.5f), 8.5f, 5, "gold"); b.accel = -10; b.wid = "crash"; }
                        Emit(Ev.EnemyShot, torso, Vector2.right, 16);
                    }
                    if (AtT(1.4f))
                    {
                        // At 1.4 s every live bullet with the tag is aimed at the player's point
                        // at speed 8. Clearing the tag keeps a later pass from picking it up
                        // again.
                        foreach (var b in bullets)
                            if (!b.dead && b.wid == "crash") { b.accel = 0; b.vel = (Torso - b.pos).normalized * 8; b.wid = null; }
                    }
                    return e.t > 2;
                // Three stepping swipes .4 s apart.
                case 77:
                    if (e.counter == 0) { e.counter = 1; Tele(e, .4f, false); }
                    for (int i = 0; i < 3; i++)
                        if (AtT(.4f + i * .4f))
                        {
                            e.telegraph = false;
                            // Each step is an instant .9-unit move toward the player, then a 70
                            // degree swipe.
                            Move(ref e.pos, toP * .9f, e.r);
                            MeleeArc(e, toP, 2, 70);
                        }
                    return e.t > 1.7f;
                // Ring of bullets around the player that converge after a pause.
                case 78:
                    if (e.counter == 0)
                    {
                        e.counter = 1; Tele(e, .4f, false);
                        // Slot width is 22.5 degrees, at radius 5.
                        int gap = rng.Range(0, 16);
                        for (int i = 0; i < 16; i++)
                        {
                            // Skips the chosen slot, the next one and the slot directly opposite,
                            // leaving two openings.
                            if (i == gap || i == (gap + 1) % 16 || i == (gap + 8) % 16) continue;
                            Vector2 c = P + Rot(Vector2.right, i * 22.5f) * 5f;
                            // Each waits .6 s, then travels toward where the player stood at setup
                            // at speed 3.2, with life 2.2 after the wait.
                            if (!SolidAt(c)) { var b = Bul(c, P - c, 3.2f, 2.2f, null); b.wait = .6f; b.life += b.wait; }
                        }
                    }
                    return e.t > 2.2f;
                // Three wide spreads, alternate ones turned 6 degrees.
                case 79:
                    if (e.counter == 0) { e.counter = 1; Tele(e, .4f, true); }
                    for (int i = 0; i < 3; i++)
                        if (AtT(.4f + i * .35f)) { e.telegraph = false; EnemyFire(e, Rot(aimP, i % 2 == 0 ? 0 : 6), 5, 50, 8, true); }
                    return e.t > 1.6f;
                // Warning shots that fall at and around the player.
                case 80:
                    if (e.counter == 0)
                    {
                        e.counter = 1;
                        Emit(Ev.EnemyShot, torso, Vector2.up, 5);
                        Emit(Ev.Text, e.pos + Vector2.up * 2.8f, Vector2.zero, 1, "Warning shots!", 0xFFFFC080);
                        for (int i = 0; i < 5; i++)
                        {
                            // The first lands on the player; the others are about every 72
                            // degrees, jittered by 15, at 1.6 to 2.8.
                            Vector2 c = i == 0 ? P : P + Rot(Vector2.right, i * 72 + rng.Range(-15f, 15f)) * rng.Range(1.6f, 2.8f);
                            // Each lands .12 s after the one before, starting at .9 s, and ring is
                            // set to 4. The marker lasts the same time.
                            if (room.Contains(c, .4f) && !SolidAt(c)) { falling.Add(new Falling { pos = c, t = .9f + i * .12f, ring = 4 }); Emit(Ev.Target, c, Vector2.zero, .9f + i * .12f); }
                        }
                    }
                    return e.t > 1.9f;
                // Heavy bouncing rock from a cart.
                case 81:
                    if (e.counter == 0) { e.counter = 1; Tele(e, .6f, true); }
                    // Aim held from .5 s onward, so a second throw in phase 2 reuses the same aim.
                    if (e.t < .5f) e.aim = aimP;
                    if (AtT(.6f) || (ph >= 2 && AtT(1.2f)))
                    {
                        e.telegraph = false;
                        // Starts .6 out along the aim. Radius .48 and three bounces.
                        var b = Bul(torso + e.aim * .6f, e.aim, 8.5f, 5, "rock");
                        b.r = .48f;
                        b.bounce = 3;
                        Emit(Ev.Throw, torso, e.aim, 0, "cart");
                    }
                    return e.t > (ph >= 2 ? 1.9f : 1.4f);
                // Firebomb bottle with a ring of fire cells.
                case 82:
                    if (e.counter == 0) { e.counter = 1; Tele(e, .4f, false); e.target = P; }
                    if (AtT(.4f))
                    {
                        e.telegraph = false;
                        // The bottle flies to the target snapshot over .7 s.
                        bombs.Add(new Bomb { id = NewId(), kind = BombKind.Bottle, from = torso, to = e.target, dur = .7f });
                        for (int i = 0; i < 6; i++)
                        {
                            // Six fire cells in a ring of radius 1.7 around the thrown
                            // bottle.
                            Vector2 c = e.target + Rot(Vector2.right, i * 60) * 1.7f;
                            if (room.Contains(c, .4f) && !SolidAt(c)) { falling.Add(new Falling { pos = c, t = 1.3f, fire = true }); Emit(Ev.Target, c, Vector2.zero, 1.3f); }
                        }
                    }
                    return e.t > 1.8f;
                // Burrow to the player and come up with a burst.
                case 83:
                    if (e.counter == 0) { e.counter = 1; e.hidden = true; Emit(Ev.Slam, e.pos); }
                    if (e.counter == 1)
                    {
                        // Follows the player's live position at 7 units/s until 1.1 s.
                        Walk(e, P, 7, dt);
                        if (e.t > 1.1f) { e.counter = 2; Emit(Ev.Target, e.pos, Vector2.zero, .5f); }
                    }
                    if (e.counter == 2 && e.t > 1.6f)
                    {
                        e.counter = 3; e.hidden = false; Emit(Ev.Slam, e.pos);
                        // A 180 degree swipe of reach 1.8 plus 10 rocks every 36 degrees starting
                        // at 18.
                        MeleeArc(e, toP, 1.8f, 180);
                        for (int i = 0; i < 10; i++) Bul(torso, Rot(Vector2.right, i * 36 + 18), 6.5f, 3, "rock");
                    }
                    if (e.t > 2.4f) { e.hidden = false; return true; }
                    return false;
                // Three rock fissures spreading from the boss.
                case 84:
                    if (e.counter == 0) { e.counter = 1; Tele(e, .5f, true); }
                    // Aim held from .4 s.
                    if (e.t < .4f) e.aim = toP;
                    if (AtT(.5f))
                    {
                        e.telegraph = false;
                        Emit(Ev.Slam, e.pos);
                        // Lines at -30, 0 and 30 degrees from the aim.
                        for (int s = -1; s <= 1; s++)
                        {
                            Vector2 d = Rot(e.aim, s * 30);
                            // Up to 9 rocks .9 apart per line, each line stopping at the first
                            // solid cell. Delays run .22 to .78 s.
                            for (int k = 1; k <= 9; k++)
                            {
                                Vector2 c = e.pos + d * (k * .9f);
                                if (SolidAt(c)) break;
                                DropRock(c, .15f + k * .07f);
                            }
                        }
                    }
                    return e.t > 1.7f;
                // Keg thrown along the aim that explodes and splits.
                case 85:
                    if (e.counter == 0) { e.counter = 1; Tele(e, .45f, true); }
                    if (e.t < .4f) e.aim = aimP;
                    if (AtT(.45f))
                    {
                        e.telegraph = false;
                        // Slow heavy shot: speed 5.2, life 2.3, radius .36, explode set and split
                        // 10.
                        var b = Bul(torso, e.aim, 5.2f, 2.3f, "dynamite");
                        b.r = .36f;
                        b.explode = true;
                        b.split = 10;
                        Emit(Ev.Throw, torso, e.aim, 0, "keg");
                    }
                    return e.t > 1.4f;
                // Chain of dynamite along the line to the player.
                case 86:
                    if (e.counter == 0) { e.counter = 1; Tele(e, .4f, true); }
                    if (AtT(.4f))
                    {
                        e.telegraph = false;
                        for (int k = 0; k < 7; k++)
                        {
                            // Each bomb is 1.25 farther out, from 1.4, and swerves up to .7 to the
                            // side with sin(k * 1.3).
                            Vector2 c = e.pos + toP * (1.4f + k * 1.25f) + perp * Mathf.Sin(k * 1.3f) * .7f;
                            // The chain stops at the first cell outside the room or on a solid
                            // tile; later bombs are dropped too.
                            if (!room.Contains(c, .4f) || SolidAt(c)) break;
                            // Fuses grow .2 per bomb, so the chain goes off in order from the boss
                            // outward.
                            bombs.Add(new Bomb { id = NewId(), kind = BombKind.Dynamite, from = torso, to = c, dur = .45f, fuse = .35f + k * .2f, radius = 1.3f, dmg = 0 });
                        }
                    }
                    return e.t > 2.5f;
                // Circles the player's starting spot, leaving fire.
                case 87:
                    // e.t3 starts at the bearing from the player to the boss, in degrees, so the
                    // orbit begins where the boss stands.
                    if (e.counter == 0) { e.counter = 1; e.target = P; e.t3 = Mathf.Atan2(e.pos.y - P.y, e.pos.x - P.x) * Mathf.Rad2Deg; }
                    if (e.t < 1.8f)
                    {
                        // The bearing turns 150 degrees per second.
                        e.t3 += 150 * dt;
                        // Moves toward the orbit point of radius 3.4, capped at 8 units/s. The
                        // orbit center is the snapshot, not the live player.
                        Move(ref e.pos, Vector2.ClampMagnitude(e.target + Rot(Vector2.right, e.t3) * 3.4f - e.pos, 8 * dt), e.r);
                        // Drops a fire cell under the boss when the e.t2 gate allows, resetting it
                        // to .14.
                        if (e.t2 <= 0) { e.t2 = .14f; if (!SolidAt(e.pos)) falling.Add(new Falling { pos = e.pos, t = .55f, fire = true }); }
                    }
                    return e.t > 2.2f;
                case 88:
                {
                    // Vanishes in smoke, leaves three charges around the player and reappears
                    // elsewhere.
                    if (e.counter == 0)
                    {
                        e.counter = 1; e.hidden = true; Emit(Ev.Explosion, e.pos, Vector2.zero, .8f);
                        float baseDir = rng.Range(0f, 360f);
                        // Charges sit 1.8 from the player, 120 degrees apart from a random start.
                        // They drop in place over .05 s with a 1.25 s fuse.
                        for (int i = 0; i < 3; i++) { Vector2 c = P + Rot(Vector2.right, baseDir + i * 120) * 1.8f; if (room.Contains(c, .4f) && !SolidAt(c)) bombs.Add(new Bomb { id = NewId(), kind = BombKind.Dynamite, from = c + Vector2.up * .2f, to = c, dur = .05f, fuse = 1.25f, radius = 1.5f, dmg = 0 }); }
                        // RandomFloorIn picks where the boss comes back.
                        e.target = RandomFloorIn(room, 2f);
                    }
                    if (e.t < 1.5f) Walk(e, e.target, 9, dt);
                    // Visible again after 1.6 s, but the pattern runs until 2.1 s.
                    if (e.t > 1.6f) { e.hidden = false; return e.t > 2.1f; }
                    return false;
                }
                // Plants a large charge under itself and walks away from the player.
                case 89:
                    if (e.counter == 0)
                    {
                        // e.target keeps the blast point before the boss moves.
                        e.counter = 1; e.target = e.pos;
                        Emit(Ev.Text, e.pos + Vector2.up * 2.8f, Vector2.zero, 1.4f, "Run, dearie.", 0xFFFF9070);
                        Emit(Ev.Lane, e.target, Vector2.zero, 2.1f);
                        Emit(Ev.Target, e.target, Vector2.zero, 2.1f);
                        // A marker bomb with fuse 99 and radius .1 sits on the blast point.
                        bombs.Add(new Bomb { id = NewId(), kind = BombKind.Dynamite, from = e.pos + Vector2.up * .2f, to = e.pos, dur = .05f, fuse = 99, radius = .1f, dmg = 0 });
                    }
                    // Backs away at 3.5 units/s until 1.9 s.
                    if (e.t < 1.9f) Move(ref e.pos, -toP * 3.5f * dt, e.r);
                    if (AtT(2.1f))
                    {
                        // The marker bomb is found by a landing point within about .22 of the
                        // blast point (squared .05) and a fuse over 50, then removed.
                        foreach (var b in bombs) if ((b.to - e.target).sqrMagnitude < .05f && b.fuse > 50) b.dead = true;
                        Emit(Ev.Explosion, e.target, Vector2.zero, 4.2f);
                        // The player is hurt within 3.6 units, a slightly larger radius than the
                        // prop check below.
                        if ((P - e.target).magnitude < 3.6f) HurtPlayer(1, e.target);
                        // Copying props first lets DamageProp change the list without breaking the
                        // loop.
                        foreach (var p in props.ToArray())
                            if (p.destructible && p.Overlaps(e.target, 3.4f)) DamageProp(p, 999);
                    }
                    return e.t > 2.6f;
                // Fiery dash leaving a trail, ending in a swipe.
                case 90:
                    if (e.counter == 0) { e.counter = 1; Tele(e, .45f, true); }
                    if (e.t < .4f) e.aim = toP;
                    if (e.t > .45f && e.t < .8f)
                    {
                        e.telegraph = false;
                        Move(ref e.pos, e.aim * 12 * dt, e.r);
                        // Trail cells every .08 s with a short .15 s fall time.
                        if (e.t2 <= 0) { e.t2 = .08f; falling.Add(new Falling { pos = e.pos, t = .15f, fire = true }); }
                    }
                    // Swipe at .82 s, just after the dash window closes at .8.
                    if (AtT(.82f)) MeleeArc(e, e.aim, 1.8f, 80);
                    return e.t > 1.4f;
                // Rides in a circle around the player, firing.
                case 91:
                    if (e.counter == 0)
                    {
                        e.counter = 1; e.target = P; e.t3 = Mathf.Atan2(e.pos.y - P.y, e.pos.x - P.x) * Mathf.Rad2Deg;
                        Emit(Ev.Text, e.pos + Vector2.up * 2.6f, Vector2.zero, 1, "Yee-haw!", 0xFFFFC080);
                    }
                    if (e.t < 2.2f)
                    {
                        // The bearing turns 125 degrees per second around the live player position
                        // at radius 4, with speed capped at 9.
                        e.t3 += 125 * dt;
                        Move(ref e.pos, Vector2.ClampMagnitude(P + Rot(Vector2.right, e.t3) * 4f - e.pos, 9 * dt), e.r);
                        if (e.t2 <= 0)
                        {
                            // The gap between shots shrinks with phase: .32 at phase 0, .26 at
                            // phase 2.
                            e.t2 = .32f - ph * .03f;
                            Bul(torso, aimP, 9, 3, null);
                            Emit(Ev.EnemyShot, torso, aimP, 1);
                        }
                    }
                    return e.t > 2.4f;
                // Rope sweep: a rotating line of short-lived bolas.
                case 92:
                    if (e.counter == 0)
                    {
                        e.counter = 1; Tele(e, .5f, false);
                        Emit(Ev.Text, e.pos + Vector2.up * 2.6f, Vector2.zero, .9f, "*the rope starts to sing*", 0xFFFFC080);
                        Emit(Ev.Target, e.pos, Vector2.zero, .5f);
                    }
                    if (e.t > .5f && e.t < 2f)
                    {
                        e.telegraph = false;
                        // Turns 330 degrees per second from aimP, 495 degrees over the 1.5 s
                        // window.
                        float ang = (e.t - .5f) * 330;
                        for (int k = 1; k <= 5; k++)
                        {
                            // Five points .62 apart out from the boss; the rope ends at the first
                            // solid cell.
                            Vector2 c = torso + Rot(aimP, ang) * (k * .62f);
                            if (SolidAt(c)) break;
                            // Each bola lives .045 s, so the line is redrawn on each step rather
                            // than carried forward.
                            Bul(c, Vector2.right, .01f, .045f, "bola");
                        }
                    }
                    return e.t > 2.2f;
                // Releases a charging bison toward the player.
                case 93:
                    if (e.counter == 0)
                    {
                        e.counter = 1; Tele(e, .4f, false);
                        Emit(Ev.Text, e.pos + Vector2.up * 2.6f, Vector2.zero, 1.2f, "Git along, little dogie!", 0xFFFFC080);
                        Vector2 at = e.pos + toP * 1.2f;
                        // Skipped entirely if there is no room for a circle of radius .6 in front
                        // of the boss.
                        if (!CircleBlocked(at, .6f, true, false))
                        {
                            var bison = SpawnEnemy(Content.Enemy("bison"), at, e.room, .6f);
                            // The bison starts in state 9 with its own timers preset, counter 99
                            // and alert 0, and faces the player line.
                            bison.state = 9;
                            bison.t = 2.4f;
                            bison.counter = 99;
                            bison.alert = 0;
                            bison.target = toP;
                            bison.aim = toP;
                            Emit(Ev.Lane, at, toP, 1);
                            Vector2 to = at + toP * 7f;
                            // Dynamite is thrown 7 units ahead, or to a random floor spot if that
                            // point lies outside the room.
                            if (!room.Contains(to, .5f)) to = RandomFloorIn(room, 1f);
                            bombs.Add(new Bomb { id = NewId(), kind = BombKind.Dynamite, from = at, to = to, dur = 1.1f, fuse = .8f, radius = 1.8f, dmg = 0 });
                        }
                    }
                    return e.t > 1.6f;
                case 94:
                    // Rocks dropped at and around the player.
                    if (e.counter == 0) { e.counter = 1; Tele(e, .45f, false); }
                    if (AtT(.45f))
                    {
                        e.telegraph = false;
                        // 3 + ph rocks. The first lands on the player and the rest 1.2 to 2.8
                        // away.
                        for (int i = 0; i < 3 + ph; i++)
                        {
                            Vector2 c = i == 0 ? P : P + Rot(Vector2.right, rng.Range(0f, 360f)) * rng.Range(1.2f, 2.8f);
                            // Delays grow .12 per rock, from .8 s.
                            if (room.Contains(c, .4f) && !SolidAt(c)) DropRock(c, .8f + i * .12f);
                        }
                    }
                    return e.t > 1.6f;
                // Three stomps with widening shockwaves.
                case 95:
                    if (e.counter == 0) { e.counter = 1; Tele(e, .6f, false); }
                    for (int i = 0; i < 3; i++)
                        if (AtT(.6f + i * .5f))
                        {
                            e.telegraph = false;
                            Emit(Ev.Slam, e.pos);
                            // Radii 3.5, 5.1 and 6.7, .5 s apart.
                            Shockwave(e.pos, 3.5f + i * 1.6f, 7, .55f);
                        }
                    return e.t > 2.6f;
                // Two bison charge across the room, one on each axis.
                case 96:
                    if (AtT(.2f))
                    {
                        Emit(Ev.Text, e.pos + Vector2.up * 2.6f, Vector2.zero, 1.2f, "*a bellow, and the herd answers*", 0xFFFFC080);
                        for (int i = 0; i < 2; i++)
                        {
                            // The first runs horizontally toward the player's side of center, the
                            // second vertically.
                            Vector2 dir = i == 0 ? (P.x > room.Center.x ? Vector2.right : Vector2.left) : (P.y > room.Center.y ? Vector2.up : Vector2.down);
                            // Each starts 1 in from the wall opposite its run direction, lined up
                            // with the player.
                            Vector2 at = i == 0
                                ? new Vector2(dir.x > 0 ? room.rect.xMin + 1 : room.rect.xMax - 1, P.y)
                                : new Vector2(P.x, dir.y > 0 ? room.rect.yMin + 1 : room.rect.yMax - 1);
                            // Shifts one unit along the run up to 12 times until a .6 circle fits.
                            // If none fits, that bison is skipped.
                            for (int k = 0; k < 12 && CircleBlocked(at, .6f, true, false); k++) at += dir;
                            if (!CircleBlocked(at, .6f, true, false))
                            {
                                var bison = SpawnEnemy(Content.Enemy("bison"), at, e.room, 1f);
                                bison.state = 9;
                                bison.t = 2.6f;
                                bison.counter = 99;
                                bison.alert = 0;
                                bison.target = dir;
                                bison.aim = dir;
                                Emit(Ev.Lane, at, dir, 1);
                            }
                        }
                    }
                    return e.t > 1.6f;
                // Runs from corner to corner, leaving pellets that re-aim.
                case 97:
                    // e.t3 counts corners reached; modulo 4 gives the next target.
                    if (e.counter == 0) { e.counter = 1; e.t3 = 0; }
                    if (e.t < 2.6f)
                    {
                        RectInt rect = room.rect;
                        // Order: bottom-left, bottom-right, top-right, top-left, each 1.5 inside
                        // the room.
                        Vector2 corner = new[]
                        {
                            new Vector2(rect.xMin + 1.5f, rect.yMin + 1.5f),
                            new Vector2(rect.xMax - 1.5f, rect.yMin + 1.5f),
                            new Vector2(rect.xMax - 1.5f, rect.yMax - 1.5f),
                            new Vector2(rect.xMin + 1.5f, rect.yMax - 1.5f),
                        }[(int)e.t3 % 4];
                        // Moves to the next corner when Move reports true or the boss is within .4
                        // of the corner.
                        if (Move(ref e.pos, Vector2.ClampMagnitude(corner - e.pos, 9.5f * dt), e.r) || (corner - e.pos).magnitude < .4f) e.t3++;
                        if (e.t2 <= 0)
                        {
                            e.t2 = .16f;
                            // A pellet every .16 s that waits .55 s before flying, with reaim set.
                            var b = Bul(e.pos + Vector2.up * .3f, P - e.pos, 2.6f, 3.5f, "pellet");
                            b.wait = .55f;
                            b.life += b.wait;
                            b.reaim = true;
                        }
                    }
                    return e.t > 2.8f;
                // Falling pots at and around the player.
                case 98:
                    if (e.counter == 0) { e.counter = 1; Tele(e, .4f, false); }
                    if (AtT(.4f))
                    {
                        e.telegraph = false;
                        Emit(Ev.Throw, torso, aimP, 0, "pot");
                        // 1 + ph pots. Later ones land 2.2 from the player in random directions,
                        // .2 s after the one before.
                        for (int i = 0; i < 1 + ph; i++)
                        {
                            Vector2 c = i == 0 ? P : P + Rot(Vector2.right, rng.Range(0f, 360f)) * 2.2f;
                            if (room.Contains(c, .4f) && !SolidAt(c)) { falling.Add(new Falling { pos = c, t = .9f + i * .2f, ring = 8 }); Emit(Ev.Target, c, Vector2.zero, .9f + i * .2f); }
                        }
                    }
                    return e.t > 1.7f;
                // Fast sweeping spray keyed to the aim fixed at setup.
                case 99:
                    if (e.counter == 0) { e.counter = 1; Tele(e, .45f, false); e.target = aimP; }
                    if (e.t > .45f && e.t < .85f && e.t2 <= 0)
                    {
                        e.telegraph = false;
                        // A .025 s gate gives up to about 16 bullets over the .4 s sweep.
                        e.t2 = .025f;
                        // Angle goes from -75 to 75 as e.t moves from .45 to .85.
                        float ang = Mathf.Lerp(-75, 75, (e.t - .45f) / .4f);
                        // Life .55 at speed 9 limits the reach to about 5 units.
                        Bul(torso, Rot(e.target, ang), 9, .55f, null);
                    }
                    // Phase 2 and up sweep back from 75 to -75 between 1 and 1.4 s.
                    if (ph >= 2 && e.t > 1 && e.t < 1.4f && e.t2 <= 0)
                    {
                        e.t2 = .025f;
                        float ang = Mathf.Lerp(75, -75, (e.t - 1) / .4f);
                        Bul(torso, Rot(e.target, ang), 9, .55f, null);
                    }
                    return e.t > (ph >= 2 ? 1.7f : 1.2f);
                // Bait: pellets circle near the player, then all close in.
                case 100:
                    if (AtT(.3f))
                    {
                        // The circle center is up to 3 units from the boss toward the player.
                        Vector2 center = Vector2.MoveTowards(torso, Torso, 3f);
                        for (int i = 0; i < 8; i++)
                        {
                            Vector2 d = Rot(Vector2.right, i * 45);
                            Vector2 c = center + d * 1.2f;
                            // Eight pellets on a circle of radius 1.2, each moving along the
                            // tangent. 191 is about 4 / 1.2 radians in degrees, the turn rate of a
                            // circle of that radius at speed 4. Tag wid "bait".
                            if (!SolidAt(c)) { var b = Bul(c, new Vector2(-d.y, d.x), 4, 4, "pellet"); b.curve = 191; b.wid = "bait"; }
                        }
                        Emit(Ev.Throw, torso, aimP, 0, "bait");
                    }
                    if (AtT(1.6f))
                    {
                        // At 1.6 s every live bait bullet stops curving and heads for the player
                        // at 8. The tag is cleared so it is not retargeted.
                        foreach (var b in bullets)
                            if (!b.dead && b.wid == "bait") { b.curve = 0; b.vel = (Torso - b.pos).normalized * 8; b.wid = null; }
                    }
                    return e.t > 2;
                // Three walls of pellets from one side, each with a random gap.
                case 101:
                    // e.from points right when the player is right of center; the walls start at
                    // the opposite side and move toward them.
                    if (e.counter == 0) { e.counter = 1; e.from = P.x > room.Center.x ? Vector2.right : Vector2.left; Tele(e, .5f, false); }
                    for (int r = 0; r < 3; r++)
                        if (AtT(.5f + r * .75f))
                        {
                            e.telegraph = false;
                            float x = e.from.x > 0 ? room.rect.xMin + .5f : room.rect.xMax - .5f;
                            // Gap center is random but at least 1.5 inside the top and bottom.
                            float gapY = rng.Range(room.rect.yMin + 1.5f, room.rect.yMax - 1.5f);
                            // Pellets every .6; those within .85 of the gap are skipped, leaving
                            // an opening about 1.7 tall.
                            for (float y = room.rect.yMin + .4f; y <= room.rect.yMax - .4f; y += .6f)
                            {
                                if (Mathf.Abs(y - gapY) < .85f) continue;
                                Vector2 c = Inward(new Vector2(x, y), e.from);
                                if (!SolidAt(c)) Bul(c, e.from, 3.4f, 8, "pellet");
                            }
                        }
                    return e.t > 2.6f;
                // Two long, narrow lunging thrusts.
                case 104:
                    if (e.counter == 0) { e.counter = 1; Tele(e, .45f, true); }
                    for (int i = 0; i < 2; i++)
                        if (AtT(.45f + i * .5f))
                        {
                            e.telegraph = false;
                            // A sudden lunge of 1.5 units rather than a slide.
                            Move(ref e.pos, toP * 1.5f, e.r);
                            // A 45 degree arc with reach 3.2, the longest and narrowest swipe in
                            // this method.
                            MeleeArc(e, toP, 3.2f, 45);
                        }
                    return e.t > 1.6f;
                // Charge spraying pellets to both sides.
                case 102:
                    if (e.counter == 0) { e.counter = 1; Tele(e, .5f, true); }
                    // Aim held from .45 s.
                    if (e.t < .45f) e.aim = toP;
                    if (e.t > .5f && e.t < 1.5f)
                    {
                        e.telegraph = false;
                        bool hit = Move(ref e.pos, e.aim * 8 * dt, e.r);
                        // Side pellets every .1 s, at right angles to the charge.
                        if (e.t2 <= 0)
                        {
                            e.t2 = .1f;
                            Vector2 side = new Vector2(-e.aim.y, e.aim.x);
                            Bul(e.pos + Vector2.up * .3f, side, 5, 2.5f, "pellet");
                            Bul(e.pos + Vector2.up * .3f, -side, 5, 2.5f, "pellet");
                        }
                        // A collision jumps e.t to 1.5, closing the charge window and leaving .3 s
                        // before the end.
                        if (hit) { e.t = 1.5f; Emit(Ev.Slam, e.pos); }
                    }
                    return e.t > 1.8f;
                // Weaving underground run that lays mines, then surfaces.
                case 103:
                    if (e.counter == 0) { e.counter = 1; e.hidden = true; Emit(Ev.Slam, e.pos); }
                    if (e.counter == 1)
                    {
                        // The destination swings up to 60 degrees either side of the player line,
                        // .5 from the player, as sin(e.t * 5) changes.
                        Vector2 c = P + Rot(toP, Mathf.Sin(e.t * 5) * 60) * .5f;
                        Walk(e, c, 6.5f, dt);
                        if (e.t2 <= 0)
                        {
                            e.t2 = .22f;
                            // A near-stationary pellet every .22 s that waits .9 s, with split 4,
                            // under a marker of the same length.
                            var b = Bul(e.pos + Vector2.up * .2f, Vector2.up, .01f, .05f, "pellet");
                            b.wait = .9f;
                            b.life += b.wait;
                            b.split = 4;
                            Emit(Ev.Target, e.pos, Vector2.zero, .9f);
                        }
                        // Surfaces at 1.7 s with a 120 degree swipe of reach 2.3.
                        if (e.t > 1.7f)
                        {
                            e.counter = 2; e.hidden = false; Emit(Ev.Slam, e.pos);
                            MeleeArc(e, toP, 2.3f, 120);
                        }
                    }
                    return e.t > 2.4f;
                // Cannon blast of random pellets.
                case 105:
                    if (e.counter == 0) { e.counter = 1; Tele(e, .6f, true); }
                    if (e.t < .5f) e.aim = aimP;
                    if (AtT(.6f) || (ph >= 2 && AtT(1.3f)))
                    {
                        e.telegraph = false;
                        // 16 pellets within 45 degrees of the aim at speeds 4 to 9.
                        for (int i = 0; i < 16; i++) Bul(torso + e.aim * .5f, Rot(e.aim, rng.Range(-45f, 45f)), rng.Range(4f, 9f), 3, "pellet");
                        Emit(Ev.EnemyShot, torso, e.aim, 16, "cannon");
                    }
                    return e.t > (ph >= 2 ? 1.9f : 1.3f);
                // Calls in three troopers in a line across the aim.
                case 106:
                    if (AtT(.3f))
                    {
                        Emit(Ev.Text, e.pos + Vector2.up * 2.8f, Vector2.zero, 1.2f, "FORM A LINE!");
                        // Offsets -1.4, 0 and 1.4 along perp.
                        CallIn(e, "trooper", 3, i => e.pos + perp * ((i - 1) * 1.4f));
                    }
                    return e.t > 1.2f;
                // Bugle charge with side fire, ending in a swipe.
                case 107:
                    if (e.counter == 0) { e.counter = 1; Tele(e, .6f, true); Emit(Ev.Text, e.pos + Vector2.up * 2.8f, Vector2.zero, 1, "*a bugle sounds the charge*", 0xFFFFC080); }
                    if (e.t < .5f) e.aim = toP;
                    if (e.t > .6f && e.t < 1.4f)
                    {
                        e.telegraph = false;
                        bool hit = Move(ref e.pos, e.aim * 12.5f * dt, e.r);
                        if (e.t2 <= 0)
                        {
                            e.t2 = .09f;
                            Vector2 side = new Vector2(-e.aim.y, e.aim.x);
                            Bul(torso, side, 3.2f, 3, null);
                            Bul(torso, -side, 3.2f, 3, null);
                        }
                        // Ends early on a collision or when within 1.2 of the player: e.t jumps to
                        // 1.4, closing the window, and the swipe fires.
                        if (hit || (P - e.pos).magnitude < 1.2f) { e.t = 1.4f; MeleeArc(e, e.aim, 2, 90); }
                    }
                    return e.t > 1.9f;
                // Volleys of five in a row across the aim, the outer two heavier.
                case 108:
                {
                    if (e.counter == 0) { e.counter = 1; Tele(e, .5f, true); }
                    // Two volleys, or three in phase 2 and up, .55 s apart.
                    for (int i = 0; i < (ph >= 2 ? 3 : 2); i++)
                        if (AtT(.5f + i * .55f))
                        {
                            e.telegraph = false;
                            for (int k = -2; k <= 2; k++)
                            {
                                bool big = k == -2 || k == 2;
                                // Muzzles step .4 along perp from -0.8 to 0.8; all five fly
                                // parallel along aimP.
                                var b = Bul(torso + perp * (k * .4f), aimP, 5.5f, 4, big ? "cannonball" : "pellet");
                                if (big) b.r = .3f;
                            }
                            Emit(Ev.EnemyShot, torso, aimP, 1, "cannon");
                        }
                    return e.t > (ph >= 2 ? 2.2f : 1.7f);
                }
                // Two dash-slashes, .75 s apart.
                case 109:
                    for (int r = 0; r < 2; r++)
                    {
                        float at = r * .75f;
                        // Rep 0 also starts through counter == 0, like the sidestep pattern, in
                        // case AtT misses the 1e-4 threshold on the first call.
                        if (AtT(at + 1e-4f) || (r == 0 && e.counter == 0)) { e.counter = r + 1; Tele(e, .45f, true); }
                        // Aim follows the player for .4 s of each rep, then is held through the
                        // dash.
                        if (e.t > at && e.t < at + .4f) e.aim = toP;
                        if (e.t > at + .45f && e.t < at + .65f) { e.telegraph = false; Move(ref e.pos, e.aim * 12 * dt, e.r); }
                        // A 30 degree thrust of reach 2.4 just after each dash ends.
                        if (AtT(at + .66f)) MeleeArc(e, e.aim, 2.4f, 30);
                    }
                    return e.t > 1.8f;
                // Three bouncing grenades that split.
                case 110:
                    if (e.counter == 0) { e.counter = 1; Tele(e, .4f, false); }
                    if (AtT(.4f))
                    {
                        e.telegraph = false;
                        for (int s = -1; s <= 1; s++)
                        {
                            // Lives 1.5, 1.7 and 1.9 for s = -1, 0 and 1, so the three end at
                            // different times.
                            var b = Bul(torso, Rot(aimP, s * 25), 7, 1.5f + (s + 1) * .2f, "dynamite");
                            b.bounce = 2;
                            b.split = 8;
                            b.r = .2f;
                        }
                        Emit(Ev.Throw, torso, aimP, 0, "grenade");
                    }
                    return e.t > 2.2f;
                // Advancing drill: walks at the player and fires sideways lines on command.
                case 111:
                    if (e.t < 2.4f)
                    {
                        Walk(e, P, 2.2f, dt);
                        for (int i = 0; i < 4; i++)
                            if (AtT(.3f + i * .55f))
                            {
                                // Even calls give f 1 and "LEFT!", odd ones -1 and "RIGHT!", 0.55
                                // s apart.
                                int f = i % 2 == 0 ? 1 : -1;
                                Emit(Ev.Text, e.pos + Vector2.up * 2.6f, Vector2.zero, .5f, f > 0 ? "LEFT!" : "RIGHT!", 0xFFFFC080);
                                Vector2 dir = new Vector2(-toP.y, toP.x) * f;
                                // Five bullets spaced .45 along the player line, from -0.9 to 0.9,
                                // all moving sideways as a short wall.
                                for (int k = 0; k < 5; k++) Bul(torso + toP * ((k - 2) * .45f), dir, 6, 3, null);
                            }
                    }
                    return e.t > 2.6f;
                // Leading shots with a pause each second.
                case 112:
                    if (e.counter == 0) { e.counter = 1; Tele(e, .5f, true); }
                    if (e.t > .5f && e.t < 2.4f && e.t2 <= 0)
                    {
                        e.t2 = .1f;
                        // Skips when floor(e.t * 3) mod 3 is 2, the last third of each second.
                        // Example: e.t .7 gives 2 and is skipped; e.t 1.1 gives 3, mod 3 is 0, and
                        // fires.
                        if ((int)(e.t * 3) % 3 != 2)
                        {
                            e.telegraph = false;
                            // Leads the player by 0.3 seconds of velocity.
                            Vector2 d = (Torso + player.vel * .3f - torso).normalized;
                            Bul(torso, d, 10, 3, null);
                            Emit(Ev.EnemyShot, torso, d, 1);
                        }
                    }
                    return e.t > 2.6f;
                // Single-arm spiral of speeding bullets.
                case 113:
                    if (e.counter == 0) { e.counter = 1; Tele(e, .45f, false); e.target = aimP; }
                    if (e.t > .45f && e.t < 2.3f && e.t2 <= 0)
                    {
                        e.telegraph = false;
                        e.t2 = .05f;
                        // Turns 290 degrees per second from the aim fixed at setup, one bullet per
                        // .05 s gate.
                        Vector2 d = Rot(e.target, (e.t - .45f) * 290);
                        // Starts slow at 3.5 and speeds up with accel 4.
                        Bul(torso, d, 3.5f, 4, null).accel = 4;
                        Emit(Ev.EnemyShot, torso, d, 1);
                    }
                    return e.t > 2.5f;
                // Any state without a case reports done at once.
                default:
                    return true;
            }
        }
    }
}
