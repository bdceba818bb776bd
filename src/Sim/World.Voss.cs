/*
 * Runs one boss enemy through its fight each tick and builds a new or loaded world. VossTick
 * counts down shared timers, hands off to VossChange during a phase change, lets an active roll
 * take the whole tick, and otherwise either idles or plays the current move. While idle it dodges,
 * repositions and picks the next move. Each move follows a timeline on e.t, and its events fire
 * through the Is crossing test. VossStart resets the move fields and picks targets for the move;
 * the voss object and lastMove carry state between ticks. The constructor equips the player from a
 * hero definition, and Load rebuilds a world from save data.
 */
using UnityEngine;

namespace Rogue.Sim
{
    public partial class World
    {
        // Phase change: walk to the crate, break it open, then speak the new phase's line.
        void VossChange(Enemy e, float dt)
        {
            // v.change 1 is the walk stage and any other positive value is the standing stage. The
            // walk ends when he is within .5 of the spot or after 6 seconds, so a blocked path
            // cannot stall the change.
            Voss v = voss;
            // The crate position is offset downward by 1.5, so he stops in front of the crate
            // rather than on it.
            var spot = vossCrate + Vector2.down * 1.5f;
            if (v.change == 1)
            {
                var go = spot - e.pos;
                v.t += dt;
                if (go.magnitude > .5f && v.t < 6f)
                {
                    // He walks at 12 for the first .4 seconds, then at 7.5.
                    Walk(e, spot, v.t < .4f ? 12f : 7.5f, dt);
                    e.aim = go.normalized;
                    // Facing only flips when the horizontal part of the path is above .05, so
                    // walking almost straight up or down keeps the last facing.
                    if (Mathf.Abs(go.x) > 0.05f) e.facing = Mathf.Sign(go.x);
                }
                else
                {
                    // On arrival he switches to stage 2, restarts the timer, stops, faces up and
                    // breaks the crate just above its position.
                    v.change = 2;
                    v.t = 0;
                    e.vel = Vector2.zero;
                    e.aim = Vector2.up;
                    Emit(Ev.PropBreak, vossCrate + Vector2.up * .3f, Vector2.up, 0, "crate");
                }
                // Returning here keeps the stage-2 code from running on the tick the stage
                // changes.
                return;
            }
            v.t += dt;
            e.vel = Vector2.zero;
            // e.t3 records the last phase whose line was spoken. The line and the shot refill
            // therefore happen once per phase, .7 seconds into the stage. Phase 1 gets 7 shots;
            // other phases get 99, and the reload check in VossTick only applies below phase 2.
            if (v.t >= .7f && e.t3 < e.phase)
            {
                e.t3 = e.phase;
                v.shots = e.phase == 1 ? 7 : 99;
                Emit(Ev.Text, e.pos + Vector2.up * 3, Vector2.zero, 2.4f,
                     e.phase == 1 ? "Guns are tools. I brought more than one." : "No more lead. Good. I never liked doing this from a distance.",
                     0xFFFF9070u);
                e.aim = (player.pos - e.pos).normalized;
            }
            // At 2.1 seconds he returns to idle (state -1) with a .7 second wait, a 1.5 second
            // roll cooldown and a cleared hit count.
            if (v.t >= 2.1f)
            {
                v.change = 0;
                e.transT = 0; e.state = -1; e.t = .7f; v.rollCd = 1.5f; v.hitN = 0;
            }
        }

        /// <summary>
        /// The first tick creates the shared voss state through VossBegin.
        /// </summary>
        void VossTick(Enemy e, float dt)
        {
            if (voss == null)
            {
                VossBegin(e);
                voss.scene = 5;
            }
            // c is the torso point and is the origin for shots and aiming.
            var c = Torso(e, 2f);
            var room = map.rooms[e.room];
            VossHorses(dt);

            if (voss.hitT > 0) voss.hitT -= dt;
            if (voss.rollCd > 0) voss.rollCd -= dt;
            // While a phase change runs, nothing below happens, including rolls and moves.
            if (voss.change > 0) { VossChange(e, dt); return; }
            // Last stand: phase 2 with hp under 8% of max, for example below 80 when maxHp is
            // 1000.
            var ending = e.phase == 2 && e.hp < e.maxHp * .08f;
            // A running roll takes over the whole tick.
            if (voss.rollT > 0)
            {
                voss.rollT -= dt;
                // An active roll moves him 14 units per second. Returning early also keeps e.t
                // from advancing, so a move that starts with a roll resumes its timeline only
                // after the roll.
                Move(ref e.pos, voss.rollDir * 14f * dt, e.r);
                if (Mathf.Abs(voss.rollDir.x) > 0.05f) e.facing = Mathf.Sign(voss.rollDir.x);
                return;
            }

            // State -1 is idle: dodge, reposition, and start a move once e.t runs out.
            if (e.state == -1)
            {
                bool zoned = false;
                // A player bomb counts as a threat when its landing point is within 2.6 of him;
                // the squared distance check avoids a square root.
                foreach (var b in bombs)
                    if (b.byPlayer && !b.dead && (b.to - e.pos).sqrMagnitude < 2.6f * 2.6f) zoned = true;
                // A nearby bomb or a run of hits makes him roll away; never in the last stand.
                if (!ending && voss.rollCd <= 0 && (voss.hitN >= 3 || zoned))
                {
                    // The roll goes 80 degrees off straight away from the player, on a random
                    // side. If a point 4 units along it is outside the room with a 1.2 margin, he
                    // mirrors to the other side, which is not rechecked.
                    var away = (e.pos - player.pos).normalized;
                    var dir = Rot(away, rng.Chance(.5f) ? 80 : -80);
                    if (!room.Contains(e.pos + dir * 4f, 1.2f))
                        dir = Rot(away, Vector2.SignedAngle(away, dir) > 0 ? -80 : 80);
                    VossRoll(e, dir, .36f);
                    // Capping e.t at .15 makes the next move follow shortly after the roll ends.
                    e.t = Mathf.Min(e.t, .15f);
                    return;
                }

                // Phase 2 passes null to MarkFeet instead of the current mark.
                var prey = e.phase == 2 ? null : voss.mark;
                var mp = MarkFeet(prey);
                var d = mp - e.pos;
                var dist = d.magnitude;
                // Preferred stand-off distance per phase.
                var keep = e.phase == 0 ? 6.5f : e.phase == 1 ? 11f : 2.2f;
                // Every .5 seconds he makes up to 10 random tries for a new target. Each is a
                // point keep plus or minus 1 from the mark, on his side of it, rotated up to 55
                // degrees; for phase 0 that is 5.5 to 7.5 units away. If every try fails, the old
                // target stays.
                e.t2 -= dt;
                if (e.t2 <= 0)
                {
                    e.t2 = .5f;
                    // When he is almost on the mark, Vector2.down is used so the code does not
                    // divide by a near-zero distance.
                    var main = dist > .01f ? d / dist : Vector2.down;
                    for (int k = 0; k < 10; k++)
                    {
                        var want = mp - Rot(main, rng.Range(-55f, 55f)) * (keep + rng.Range(-1f, 1f));
                        if (room.Contains(want, 1.6f) && !CircleBlocked(want, e.r, true)) { e.target = want; break; }
                    }
                }
                // Speed multipliers: phase 0 gives 1.15, phase 1 gives 1, and phase 2 gives 1.6,
                // or .7 in the last stand.
                Walk(e, e.target, e.def.speed * (e.phase == 1 ? 1f : e.phase == 2 ? (ending ? .7f : 1.6f) : 1.15f), dt);
                e.aim = dist > .01f ? d / dist : e.aim;

                e.t -= dt;
                // In phase 1, a player within 3 units cuts the wait short once e.t drops below .9
                // and starts VFallBack.
                if (e.phase == 1 && (player.pos - e.pos).magnitude < 3f && e.t < .9f)
                { VossStart(e, VFallBack); return; }
                if (e.t > 0) return;

                // Out of rounds: reload before the next move.
                if (voss.shots <= 0 && e.phase < 2) { VossStart(e, VLoad); return; }

                // Re-roll a few times to avoid repeating the last move.
                int[] opts = e.phase == 0
                    ? new[] {VLeftRight, VCrossfire, VFan, VRollFire}
                    : e.phase == 1
                        ? new[] {VBuffalo, VLever, VThrough, VBuffalo, VLever}
                        : ending ? new[] {VLunge} : new[] {VClose, VWaltz, VThrow, VRollThrough};
                // The phase 1 list holds VBuffalo and VLever twice, which doubles their odds.
                int pick = rng.Pick(opts);
                // Up to four re-rolls are made while the pick equals lastMove, so a repeat is
                // still possible. A single-entry list is never re-rolled.
                for (int k = 0; k < 4 && pick == lastMove && opts.Length > 1; k++) pick = rng.Pick(opts);
                VossStart(e, pick);
                return;
            }

            // ot is e.t before this tick's advance. Is(t) is true only on the tick where e.t
            // crosses t, so each timed event fires once whatever the frame rate. A long tick can
            // cross several times at once and fire them all.
            float ot = e.t;
            bool Is(float t2) => ot < t2 && e.t >= t2;

            e.t += dt;
            // dn points from the torso to the current mark's position.
            var want2 = (MarkPos(voss.mark) - c);
            var dn = want2.normalized;

            bool done = false;
            switch (e.state)
            {
                // ── Phase 1 ──
                case VLeftRight: // two pistols: alternate shots at both marks while sidestepping
                    {
                        // counter 0 means this is the first tick of the move, when the aim and
                        // telegraph are set up.
                        if (e.counter == 0) { e.counter = 1; e.aim = dn; Tele(e, .28f); }
                        // The sidestep runs across dn. Its side depends on whether the enemy id is
                        // even, so it is the same every time for one enemy.
                        var side = new Vector2(-dn.y, dn.x) * ((e.id % 2 == 0) ? 1 : -1);
                        Move(ref e.pos, side * 3.2f * dt, e.r);
                        // Six shots at .28, .43 and on up to 1.03. They alternate between mark and
                        // mark2, each with up to 2.5 degrees of spread.
                        for (int k = 0; k < 6; k++) if (Is(.28f + k * .15f))
                        {
                            e.telegraph = false;
                            var at = MarkPos(k % 2 == 0 ? voss.mark : voss.mark2);
                            var ad = (at - c).normalized;
                            e.aim = ad;
                            VossShot(c + ad * .5f, Rot(ad, rng.Range(-2.5f, 2.5f)), 16.5f, 1, 3f);
                            Emit(Ev.EnemyShot, c, ad, 3f);
                        }
                        done = e.t > 1.3000001f;
                        break;
                    }
                case VCrossfire: // two volleys from both sides, converging on the marked spot
                    {
                        // .18 seconds before each volley time, the mark's position is locked into
                        // voss.at and a target marker is shown, so the warning comes before the
                        // shots.
                        if (e.counter == 0) { e.counter = 1; e.aim = dn; Tele(e, .45f); }
                        for (int k = 0; k < 2; k++)
                        {
                            float st = .45f + k * .5f;
                            if (Is(st - .18f))
                            {
                                voss.at = MarkPos(voss.mark);
                                Emit(Ev.Target, MarkFeet(voss.mark), Vector2.zero, .5f);
                            }
                            if (Is(st))
                            {
                                e.telegraph = false;
                                var ad = (voss.at - c).normalized;
                                var side = new Vector2(-ad.y, ad.x);
                                // Each volley fires 5 shots from each of two origins, .7 either
                                // side of the torso. For s = 1, the aim points run from 1.4 toward
                                // that side to 4.6 toward the other side, 1.5 apart, so the two
                                // fans cross over the locked spot.
                                for (int s = -1; s <= 1; s += 2)
                                    for (int j = 0; j < 5; j++)
                                    {
                                        var from = c + side * s * .7f;
                                        var to = voss.at - side * s * (j - 2) * 1.5f + side * s * -1.6f;
                                        VossShot(from, (to - from).normalized, 13.5f, 1, 3f);
                                    }
                                Emit(Ev.EnemyShot, c, ad, 4f);
                            }
                        }
                        done = e.t > .9f;
                        break;
                    }
                case VFan: // fans the hammer: a sweep of twelve shots that empties the gun
                    {
                        // counter holds the sweep direction: 1 sweeps one way, 2 mirrors it.
                        if (e.counter == 0) { e.counter = rng.Chance(.5f) ? 1 : 2; e.aim = dn; Tele(e, .45f, true); }
                        // Aim tracks the mark until .38, then stays fixed for the sweep.
                        if (e.t < .38f) e.aim = dn;
                        for (int k = 0; k < 12; k++) if (Is(.45f + k * .06f))
                        {
                            e.telegraph = false;
                            // The twelve shots come every .06 from .45 to 1.11. They step from -35
                            // to +35 degrees in 70/11 degree steps, so k = 11 lands on exactly
                            // +35.
                            float a = (-35f + k * (70f / 11f)) * (e.counter == 1 ? 1 : -1);
                            var ad = Rot(e.aim, a);
                            VossShot(c + ad * .5f, ad, 17.5f, 1, 3f);
                            if (k % 3 == 0) Emit(Ev.EnemyShot, c, ad, 3f);
                        }
                        if (e.t > 1.27f)
                        {
                            // Emptying the gun forces a reload at the next idle in phases below 2.
                            voss.shots = 0;
                            done = true;
                        }
                        break;
                    }
                case VRollFire: // roll aside, then three paired shots
                    {
                        if (e.counter == 0)
                        {
                            e.counter = 1;
                            // The first tick only starts a roll 62 degrees off the mark direction,
                            // mirrored when a point 4 units along it leaves the room. The shot
                            // timeline starts after the roll because rolling stops e.t from
                            // advancing.
                            var dir = Rot(dn, rng.Chance(.5f) ? 62 : -62);
                            if (!room.Contains(e.pos + dir * 4f, 1.2f))
                                dir = Rot(dn, Vector2.SignedAngle(dn, dir) > 0 ? -62 : 62);
                            VossRoll(e, dir, .36f);
                            voss.rollCd = Mathf.Max(voss.rollCd, 1.5f);
                            break;
                        }
                        // Three pairs of shots at .12, .25 and .38, each pair split 6 degrees
                        // either side of dn.
                        for (int k = 0; k < 3; k++) if (Is(.12f + k * .13f))
                        {
                            e.aim = dn;
                            VossShot(c + dn * .5f, Rot(dn, 6f), 16.5f, 1, 3f);
                            VossShot(c + dn * .5f, Rot(dn, -6f), 16.5f, 1, 3f);
                            Emit(Ev.EnemyShot, c, dn, 3f);
                        }
                        if (e.t > .55f)
                        {
                            // Once per move, below 80% hp and with at least 6 shots, the move
                            // restarts from its roll. The again flag blocks a second repeat and is
                            // cleared when the move ends.
                            if (!voss.again && e.hp < e.maxHp * .8f && voss.shots >= 6) { voss.again = true; e.counter = 0; e.t = 0; break; }
                            done = true;
                        }
                        break;
                    }

                // ── Phase 2 ──
                case VBuffalo: // one heavy rifle round that passes through
                    {
                        if (e.counter == 0) { e.counter = 1; e.aim = dn; Tele(e, .7f, true); }
                        // Aim follows the mark until .52 and then locks, leaving .18 seconds
                        // before the shot at .7.
                        if (e.t < .52f) e.aim = dn;
                        e.vel = Vector2.zero;
                        if (Is(.7f))
                        {
                            e.telegraph = false;
                            // The heavy round goes out at 33 and is then given radius .2 and the
                            // through flag.
                            var shot = VossShot(c + e.aim * .7f, e.aim, 33, 2, 3f);
                            shot.r = .2f;
                            shot.through = true;
                            Emit(Ev.EnemyShot, c, e.aim, 6f);
                        }
                        done = e.t > .95f;
                        break;
                    }
                case VLever: // five lever-action shots, each leading the mark
                    {
                        if (e.counter == 0) { e.counter = 1; e.aim = dn; Tele(e, .3f); }
                        e.vel = Vector2.zero;
                        // Shots at .3, .6, .9, 1.2 and 1.5, each only while shots remain.
                        for (int k = 0; k < 5; k++) if (Is(.3f + k * .3f) && voss.shots > 0)
                        {
                            e.telegraph = false;
                            var at = MarkPos(voss.mark);
                            // Lead time is distance over 24, the shot speed. At 12 units that is
                            // .5 seconds, so a mark moving at 4 units per second is led by 4 × .5
                            // × .85 = 1.7 units.
                            float lead = (at - c).magnitude / 24f;
                            var ad = (at + MarkVel(voss.mark) * lead * .85f - c).normalized;
                            e.aim = ad;
                            VossShot(c + ad * .7f, ad, 24, 1, 3f);
                            Emit(Ev.EnemyShot, c, ad, 4f);
                        }
                        done = e.t > 1.92f;
                        break;
                    }
                case VThrough: // stand beyond the second mark and shoot through it at the hero
                    {
                        if (e.counter == 0)
                        {
                            e.counter = 1;
                            // voss.at defaults to his current spot. If mark2 exists and is more
                            // than .5 from the player, he takes a point 6 units beyond mark2 on
                            // the line from the player, when it is clear, so the player, mark2 and
                            // he line up.
                            voss.at = e.pos;
                            if (voss.mark2 != null)
                            {
                                var away = voss.mark2.pos - player.pos;
                                var dd = away.magnitude;
                                if (dd > .5f)
                                {
                                    var spot = voss.mark2.pos + away / dd * 6f;
                                    if (room.Contains(spot, 1.5f) && !CircleBlocked(spot, e.r, true)) voss.at = spot;
                                }
                            }
                        }
                        if (e.counter == 1)
                        {
                            // He walks there for up to 1.3 seconds. He then restarts the timer,
                            // aims at the player's torso and telegraphs the shot at .62.
                            Walk(e, voss.at, 9f, dt);
                            if ((e.pos - voss.at).magnitude < .4f || e.t > 1.3f)
                            { e.counter = 2; e.t = 0; e.aim = (Torso(player, 1f) - c).normalized; Tele(e, .62f, true); }
                            break;
                        }
                        e.vel = Vector2.zero;
                        // Aim keeps tracking the player until .46.
                        if (e.t < .46f) e.aim = (Torso(player, 1f) - c).normalized;
                        if (Is(.62f))
                        {
                            e.telegraph = false;
                            var shot = VossShot(c + e.aim * .7f, e.aim, 31, 2, 3f);
                            shot.r = .2f;
                            shot.through = true;
                            // The round gets one bounce when PosseStanding returns 0.
                            if (PosseStanding() == 0) shot.bounce = 1;
                            Emit(Ev.EnemyShot, c, e.aim, 6f);
                        }
                        done = e.t > 1.25f;
                        break;
                    }
                case VFallBack: // hero too close: strike, pull him in, roll back and fire
                    {
                        var to = player.pos - e.pos; var dn2 = to.normalized;
                        if (e.counter == 0) { e.counter = 1; e.aim = dn2; Tele(e, .25f); }
                        if (Is(.25f))
                        {
                            e.telegraph = false;
                            // If the slash at .25 returns true and the player is not invulnerable,
                            // the player is pulled for .18 seconds to a point 2.4 units along the
                            // aim, which points from him toward the player.
                            if (VossSlash(e, e.aim, 1.7f, 65, 1))
                                if (!player.Invulnerable(god)) { player.pullT = .18f; player.pullTo = player.pos + e.aim * 2.4f; }
                            // He then rolls straight back for .38 seconds. His timer pauses during
                            // the roll, so the .55 volley comes .3 timer-seconds after the roll
                            // ends.
                            VossRoll(e, -e.aim, .38f); voss.rollCd = Mathf.Max(voss.rollCd, 2f);
                        }
                        else if (Is(.55f) && voss.shots > 0)
                        {
                            e.aim = dn2;
                            // Three shots at -10, 0 and 10 degrees, only if shots remain.
                            foreach (float a in new[] {-10f, 0, 10f}) VossShot(c + dn2 * .6f, Rot(dn2, a), 17, 1, 3f);
                            Emit(Ev.EnemyShot, c, dn2, 4f);
                        }
                        done = e.t > .8f; break;
                    }

                // ── Phase 3 ──
                case VClose: // charge down a lane, then two slashes
                    {
                        if (e.counter == 0) { e.counter = 1; e.aim = (MarkFeet(voss.mark) - e.pos).normalized; Tele(e, .36f); Emit(Ev.Lane, e.pos, e.aim, .36f); }
                        // He stands still through the .36 second telegraph and lane warning.
                        if (e.t < .36f) { e.vel = Vector2.zero; break; }
                        if (e.counter == 1)
                        {
                            // He charges at 20 units per second. The charge ends when Move returns
                            // true, when he is within 1.5 of the mark's feet or the player, or
                            // after 1.15 seconds.
                            bool hit = Move(ref e.pos, e.aim * 20 * dt, e.r);
                            bool reached = (MarkFeet(voss.mark) - e.pos).magnitude < 1.5f || (player.pos - e.pos).magnitude < 1.5f;
                            if (!(hit || reached) && !(e.t > 1.15f)) break;
                            // Jumping e.t to 2 starts a new timeline: the slashes land .06 and .2
                            // seconds after the charge ends, and the move ends .5 seconds after
                            // it.
                            e.counter = 2; e.t = 2f;
                            if (hit) Emit(Ev.Slam, e.pos, Vector2.zero, 0);
                            break;
                        }
                        if (Is(2.06f)) VossSlash(e, e.aim, 1.9f, 75, 1);
                        if (Is(2.2f)) VossSlash(e, e.aim, 1.9f, 75, 1);
                        done = e.t > 2.5f; break;
                    }
                case VWaltz: // three steps in, a slash on each, the last one wide
                    {
                        if (e.counter == 0) { e.counter = 1; e.aim = (MarkFeet(voss.mark) - e.pos).normalized; Tele(e, .32f); }
                        for (int k = 0; k < 3; k++)
                        {
                            float at = .32f + k * .32f;
                            // In the .26 seconds before each slash at .32, .64 and .96, he steps
                            // toward the mark's feet at 11 units per second, unless already within
                            // 1.1. He re-aims at the mark on each step.
                            if (e.t > at - .26f && e.t < at)
                            {
                                var to = MarkFeet(voss.mark) - e.pos;
                                if (to.magnitude > 1.1f)
                                {
                                    e.aim = to.normalized;
                                    Move(ref e.pos, e.aim * 11f * dt, e.r);
                                }
                            }
                            if (Is(at))
                            {
                                e.telegraph = false;
                                // The third slash is wider: reach 2.3 and 100 instead of 1.8 and
                                // 60.
                                VossSlash(e, e.aim, k == 2 ? 2.3f : 1.8f, k == 2 ? 100 : 60, 1);
                            }
                        }
                        done = e.t > 1.51f;
                        break;
                    }
                case VThrow: // throws the knife, then goes to fetch it
                    {
                        if (e.counter == 0) { e.counter = 1; e.aim = dn; Tele(e, .38f, true); }
                        e.vel = Vector2.zero;
                        if (e.t < .3f) e.aim = dn;
                        if (Is(.38f))
                        {
                            e.telegraph = false;
                            var d = MarkPos(voss.mark) - c;
                            // The knife flies the mark's distance plus 2.5, capped at 13, for
                            // span/21 seconds at speed 21. A mark 6 units away gives a span of 8.5
                            // and a flight of about .405 seconds.
                            var span = Mathf.Min(d.magnitude + 2.5f, 13f);
                            FireBullet(c + e.aim * .5f, e.aim, 21, 1f, true, span / 21f).proj = "knife";
                            // Where he picks the knife up: the farthest clear spot along the throw.
                            voss.at = e.pos + e.aim * span;
                            // The pickup spot is searched back from the far end in .5 steps down
                            // to 1 unit. If no step is clear, it stays at the far end.
                            for (float t = span; t > 1f; t -= .5f)
                            {
                                var spot = e.pos + e.aim * t;
                                if (room.Contains(spot, .8f) && !CircleBlocked(spot, .3f, true)) { voss.at = spot; break; }
                            }
                            Emit(Ev.Throw, c, e.aim, 1f, "knife");
                        }
                        // keepMark keeps the same mark for the fetch.
                        if (e.t > .7f) { VossStart(e, VFetch, keepMark: true); return; }
                        break;
                    }
                case VFetch: // walk over and pick the knife back up
                    {
                        if (Is(.01f)) Emit(Ev.Target, voss.at, Vector2.zero, 1.2f);
                        var to = voss.at - e.pos;
                        // He walks toward the knife until within .5 or until 2.6 seconds pass.
                        if (to.magnitude > .5f && e.t < 2.6f) { Walk(e, voss.at, 8f, dt); e.aim = to.normalized; break; }
                        // Jumping e.t to 3 leaves a .2 second pause before the move ends at 3.2.
                        if (e.counter == 0) { e.counter = 1; e.t = 3; e.vel = Vector2.zero; }
                        done = e.t > 3.2f;
                        break;
                    }
                case VRollThrough: // roll past the mark, then a quick slash
                    {
                        if (e.counter == 0)
                        {
                            e.counter = 1;
                            var to = MarkFeet(voss.mark) - e.pos;
                            // The roll goes 1.7 past the mark, capped at 8 units. Its
                            // duration is distance divided by the roll speed of 14, so the roll
                            // covers exactly kb.
                            float kb = Mathf.Min(to.magnitude + 1.7f, 8);
                            VossRoll(e, to, kb / 14f);
                            voss.rollCd = Mathf.Max(voss.rollCd, 1.2f);
                            break;
                        }
                        // This tick comes after the roll ends, so the aim toward the mark is taken
                        // from where he landed.
                        if (e.counter == 1)
                        {
                            e.counter = 2; e.t = 0;
                            e.aim = (MarkFeet(voss.mark) - e.pos).normalized;
                            Tele(e, .18f);
                            break;
                        }
                        if (Is(.18f)) { e.telegraph = false; VossSlash(e, e.aim, 1.8f, 55, 1); }
                        done = e.t > .55f;
                        break;
                    }
                case VLunge: // last stand: lunge straight at the hero
                    {
                        if (e.counter == 0) { e.counter = 1; e.aim = (player.pos - e.pos).normalized; Tele(e, .7f); Emit(Ev.Lane, e.pos, e.aim, .7f); }
                        // He slides at 12 units per second between .7 and .95, about 3 units, then
                        // slashes. He stays in the move until 2.2, which leaves a long recovery.
                        if (e.t > .7f && e.t < 0.95f) Move(ref e.pos, e.aim * 12 * dt, e.r);
                        if (Is(0.95f)) { e.telegraph = false; VossSlash(e, e.aim, 1.7f, 60, 1); }
                        done = e.t > 2.2f;
                        break;
                    }
                default:
                    if (e.state == VLoad)
                    {
                        e.vel = Vector2.zero;
                        // Phase 0 refills to 12 shots and later phases to 7 once the load time
                        // from VossStart passes.
                        if (e.t >= voss.loadT)
                        {
                            voss.shots = e.phase == 0 ? 12 : 7;
                            done = true;
                        }
                    }
                    else done = true;
                    break;
            }
            if (done)
            {
                e.state = -1; e.telegraph = false; voss.again = false;
                // Idle wait before the next move: .45–.75 in phase 0, .4–.7 in phase 1, a fixed .9
                // in the last stand, and .22–.45 otherwise.
                e.t = e.phase == 0 ? rng.Range(.45f, 0.75f) : e.phase == 1 ? rng.Range(.4f, .7f) : ending ? .9f : rng.Range(0.22f, .45f);
            }
        }

        void VossStart(Enemy e, int move, bool keepMark = false)
        {
            Voss v = voss;
            // keepMark skips target selection, so a follow-up move such as VFetch keeps the
            // current marks.
            if (!keepMark)
            {
                if (e.phase == 2)
                {
                    // In phase 2 the lunge gets no mark; other moves take the mark from VossPrey,
                    // and mark2 is always cleared.
                    v.mark = move == VLunge ? null : VossPrey();
                    v.mark2 = null;
                }
                else
                {
                    // VFallBack and VThrough start with no mark; every other move takes one from
                    // VossPick. VossPick is given this mark again to choose mark2.
                    v.mark = move == VFallBack || move == VThrough ? null : VossPick(null);
                    v.mark2 = VossPick(v.mark);
                    // VThrough needs a second mark, so it falls back to the first posse member
                    // that is neither dead nor down.
                    if (move == VThrough && v.mark2 == null)
                    {
                        foreach (var a in v.posse)
                            if (!a.dead && !a.down) { v.mark2 = a; break; }
                    }
                }
            }
            // Loading takes 1.2 seconds after a fan in phase 0, 1 second otherwise in phase 0, and
            // 1.3 seconds in later phases.
            if (move == VLoad) v.loadT = e.phase == 0 ? (lastMove == VFan ? 1.2f : 1f) : 1.3f;
            // Every started move is recorded, including loads, fall-backs and fetches, and the
            // idle re-roll compares against it.
            lastMove = move;
            e.state = move;
            e.t = 0;
            e.counter = 0;
            e.telegraph = false;
        }

        // The fight is over: everyone of the posse still down gets back up.
        void VossOver()
        {
            // The over flag makes repeat calls do nothing.
            if (voss == null || voss.over) return;
            voss.over = true;
            foreach (var a in voss.posse)
            {
                // Only posse members who are down but not dead are revived, at hp 1.
                if (!a.dead && a.down)
                {
                    a.down = false;
                    a.hp = 1f;
                    Emit(Ev.Hit, a.pos + Vector2.up * .4f, Vector2.up, 3f);
                }
            }
        }

        /// <summary>
        /// Difficulty 0, 1 and 2 map to .75, 1 and 1.25.
        /// </summary>
        float DiffHp => run.difficulty == 0 ? .75f : run.difficulty == 2 ? 1.25f : 1f;

        /// <summary>
        /// Difficulty 0, 1 and 2 map to .88, 1 and 1.1.
        /// </summary>
        float DiffBullet => run.difficulty == 0 ? .88f : run.difficulty == 2 ? 1.1f : 1f;

        public World(ulong seed, HeroDef hero = null, int difficulty = 1, SaveData load = null, int[] loadout = null, bool tutorial = false, bool town = false)
        {
            // Difficulty is clamped to 0–2, so out-of-range values fall to the nearest end.
            run = new RunState(seed) { difficulty = Mathf.Clamp(difficulty, 0, 2) };
            if (hero == null) hero = Content.Heroes[0];
            var p = player;
            p.id = nextId++;
            p.hero = hero;
            p.r = .3f;
            // A hero with weaponOpts gets one weapon from loadout slot 0; otherwise it gets every
            // listed weapon.
            if (hero.weaponOpts != null)
                p.weapons.Add(new WeaponInst(Content.Weapon(hero.weaponOpts[LoadoutChoice(hero, loadout, 0)])));
            else
                foreach (var w in hero.weapons) p.weapons.Add(new WeaponInst(Content.Weapon(w)));
            // Hat and amulet choices use loadout slots 1 and 2.
            if (hero.hatOpts != null) p.relics.Add(Content.Relic(hero.hatOpts[LoadoutChoice(hero, loadout, 1)]));
            if (hero.amuletOpts != null) p.relics.Add(Content.Relic(hero.amuletOpts[LoadoutChoice(hero, loadout, 2)]));
            foreach (var id in hero.relics) p.relics.Add(Content.Relic(id));
            if (hero.dog) dog = new Dog { id = nextId++, r = .28f };
            if (hero.utility != null)
            {
                p.utility = Content.Utility(hero.utility);
                p.utilCharge = p.utility.rooms;
            }
            p.keys = hero.keys;
            p.dynamite = hero.dynamite;
            p.gold = hero.gold;
            p.armor = hero.armor;
            // A start with the relic h_jim_am2 adds 40 gold on top of the hero's gold.
            foreach (var r in p.relics)
                if (r.id == "h_jim_am2") p.gold += 40;
            // All starting gear is recorded in run.seen.
            foreach (var w in p.weapons) run.seen.Add(w.def.id);
            foreach (var r in p.relics) run.seen.Add(r.id);
            if (p.utility != null) run.seen.Add(p.utility.id);
            p.hp = 99;
            Recalc();
            // hp is filled to the maxHp that Recalc has just worked out from the hero and relics.
            p.hp = p.maxHp;
            run.tutorial = tutorial || load != null && load.tutorial;
            run.town = town;
            // Town setup is applied only to new runs outside the town.
            if (!town && load == null) ApplyTown();
            if (load != null)
            {
                // A loaded run restores its state and opens its saved floor and biome instead of
                // floor 0.
                Restore(load);
                NewFloor(load.floor, load.biomeKey);
                return;
            }
            NewFloor(0, null);
        }

        /// <summary>
        /// The seed is saved as a string and parsed back with ulong.Parse, which throws if the text
        /// is not a valid unsigned number.
        /// </summary>
        public static World Load(SaveData d) => new World(ulong.Parse(d.seed), Content.Hero(d.hero), d.difficulty, d);
    }
}
