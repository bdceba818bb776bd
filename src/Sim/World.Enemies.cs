/*
 * Advances one boss by one simulation tick. The boss alternates between an idle state (state -1)
 * and a numbered attack state. While idle it walks to points near the player and counts down to
 * the next attack. During an attack, e.t runs at the current phase's speed and each case uses it
 * as its timeline. Attacks add bullets, bombs, rocks, spawned enemies and events to shared World
 * lists, and use e.counter, e.t2, e.t3, e.aim and e.target as per-attack scratch state. Attack
 * numbers without a case here go to BossMove, and ArmsAfter runs after each attack tick.
 */
using System;
using UnityEngine;

namespace Rogue.Sim
{
    public partial class World
    {
        /// <summary>
        /// Early exits for the intro, the BossVoss brain and phase transitions come first, then
        /// either the idle loop or the current attack's timeline. Attack timing uses dt scaled by
        /// the phase speed, while movement speeds and some countdowns use raw dt.
        /// </summary>
        void BossTick(Enemy e, float dt)
        {
            // The boss's firing origin for this tick, computed once and reused as the source of
            // most shots and bombs below.
            Vector2 tor = Torso(e, 2f);
            // e.armT is advanced before any early return, so it keeps growing during the intro
            // freeze, transitions and the VossTick path.
            e.armT += dt;
            // During the intro, only the enemy stored as boss is frozen: its velocity is zeroed
            // and nothing else runs.
            if (introT > 0 && e == boss) { e.vel = Vector2.zero; return; }
            // Enemies with the BossVoss brain are handled entirely by VossTick and never reach the
            // phase table or the attack switch.
            if (e.def.brain == Brain.BossVoss) { VossTick(e, dt); return; }
            // A positive transition timer pauses the boss, and one shockwave fires only on the
            // tick it crosses zero; for example, transT 0.05 with dt 0.1 ends at -0.05 and fires
            // once.
            if (e.transT > 0)
            {
                e.transT -= dt;
                if (e.transT <= 0) Shockwave(e.pos, 5.5f, 6.5f, 1.3f);
                return;
            }
            // The phase table index is clamped to 0..2, while p keeps the raw e.phase and is what
            // scales counts and timings in the attacks.
            var phases = Phases(e.def);
            var ph = phases[Mathf.Clamp(e.phase, 0, 2)];
            float sp = ph.speed;
            int p = e.phase;

            if (e.state == -1)
            {
                e.t -= dt * sp;
                // When e.t2 has run out, up to 10 random points 4 to 6 units from the player are
                // tried, and the first one inside the room with a 1.5 margin and not blocked
                // becomes the walk target. If all 10 fail, the old target is kept.
                if (e.t2 <= 0)
                {
                    Room rm = map.rooms[e.room];
                    for (int tries = 0; tries < 10; tries++)
                    {
                        var c = player.pos + Rot(Vector2.right, rng.Range(0, 360f)) * rng.Range(4f, 6f);
                        if (rm.Contains(c, 1.5f) && !CircleBlocked(c, e.r, true)) { e.target = c; break; }
                    }
                    // The next re-pick waits for e.t2 to drop from 1.6, whether or not a point was
                    // found; this method only ever sets e.t2 and never decreases it.
                    e.t2 = 1.6f;
                }
                Walk(e, e.target, e.def.speed, dt);
                if (e.t <= 0)
                {
                    // Phase 0 alternates strictly between the first two moves: if the last move
                    // was moves[0] it picks moves[1], otherwise moves[0]. Later phases pick at
                    // random and re-roll up to 4 times to avoid lastMove, so a repeat is still
                    // possible.
                    int pick;
                    if (p == 0 && lastMove == ph.moves[0]) pick = ph.moves[1];
                    else pick = p == 0 ? ph.moves[0] : rng.Pick(ph.moves);
                    for (int t = 0; t < 4 && p > 0 && pick == lastMove; t++) pick = rng.Pick(ph.moves);
                    // lastMove is a World field, not a per-enemy one, so every boss that ticks
                    // through here shares it.
                    lastMove = pick;
                    // Every attack starts with e.t and counter at 0 and the telegraph off; the
                    // cases treat counter 0 as the attack's first tick.
                    e.state = pick; e.t = 0; e.counter = 0; e.telegraph = false;
                }
                return;
            }

            // At(tt) is true on exactly the one tick where e.t crosses tt, meaning pt < tt <= e.t.
            // For example, pt 0.40 advancing by 0.1 to 0.50 fires At(0.45) once. Because pt starts
            // at 0, At(0) can never fire, so time-zero events use counter checks instead.
            float pt = e.t;
            bool At(float tt) => pt < tt && e.t >= tt;
            e.t += dt * sp;
            bool done = false;
            // The aim toward the player is recomputed every tick; cases that lock their aim copy
            // it into e.aim or e.target only during their tracking window.
            Vector2 toP = (Torso(player) - tor);
            Vector2 aimV = toP.normalized;
            var rm2 = map.rooms[e.room];
            // List lengths and the telegraph flag are captured before any attack code runs and
            // handed to ArmsAfter afterward.
            int bulletsAt = bullets.Count, bombsAt = bombs.Count, eventsAt = events.Count;
            bool armer = e.telegraph;

            switch (e.state)
            {
                case 0: // aimed fan
                    // Moving counter from 0 to 1 makes the 0.45 telegraph start only once per
                    // attack.
                    if (e.counter == 0) { e.counter = 1; Tele(e, 0.45f); }
                    if (At(0.45f) || At(1.0f) || At(1.55f) || (p > 0 && At(2.1f)))
                    {
                        e.telegraph = false;
                        // Each volley uses 7 + 2p as its count, so phase 2 passes 11.
                        EnemyFire(e, aimV, 7 + 2 * p, 70f, 7.5f, true);
                    }
                    // Phase 1 and above adds a fourth volley at 2.1, and the attack lasts
                    // 0.55 longer to fit it.
                    done = e.t > 2.2f + (p > 0 ? 0.55f : 0);
                    break;

                case 1: // dynamite rain
                    if (e.counter == 0) { e.counter = 1; Tele(e, 0.4f); }
                    if (At(0.4f))
                    {
                        e.telegraph = false;
                        // There are n = 4 + 2p bombs: the first lands exactly on the player and
                        // the rest on random points 1.2 to 3 units around them. Flight times step
                        // by 0.08, so with p = 1 the six bombs take 0.8 up to 1.2 and land in
                        // sequence.
                        int n = 4 + 2 * p;
                        for (int i = 0; i < n; i++)
                        {
                            Vector2 to = i == 0 ? player.pos : player.pos + Rot(Vector2.right, rng.Range(0, 360f)) * rng.Range(1.2f, 3f);
                            bombs.Add(new Bomb { id = NewId(), kind = BombKind.Dynamite, from = tor, to = to, dur = 0.8f + i * 0.08f, fuse = 0.7f, radius = 1.5f, dmg = 0 });
                        }
                    }
                    done = e.t > 1.7f;
                    break;

                case 2: // wind-up charge × (1,2)
                {
                    // Counter goes from 0 to 1 for the first wind-up and charge, and in phase 2
                    // from 2 to 3 for the second. The second wind-up starts on the tick after the
                    // first charge ends, because counter is set to 2 later in the same tick.
                    if (e.counter == 0 || e.counter == 2) { e.counter++; Tele(e, 0.65f, true); }
                    if (e.counter == 1 || e.counter == 3)
                    {
                        // lock_t is where the current charge's timeline begins: 0 for the first
                        // and 1.6 for the second, which is why the second charge rewinds e.t to
                        // 1.6.
                        float lock_t = e.counter == 1 ? 0f : 1.6f;
                        if (e.t < lock_t + 0.65f)
                        {
                            // Aim follows the player through the 0.65 wind-up, but BossBison stops
                            // tracking after 0.33, which fixes its charge line earlier.
                            if (e.def.brain != Brain.BossBison || e.t < lock_t + 0.33f)
                                e.aim = (player.pos - e.pos).normalized;
                        }
                        else
                        {
                            e.telegraph = false;
                            // Travel is 11.5 units per raw second regardless of phase speed, while
                            // the 1.5 cutoff is measured on the phase-scaled e.t.
                            bool hit = Move(ref e.pos, e.aim * 11.5f * dt, e.r);
                            // Any destructible prop the boss overlaps during the charge takes 999
                            // damage.
                            foreach (var pr in props) if (pr.destructible && pr.Overlaps(e.pos, e.r)) DamageProp(pr, 999);
                            // The charge ends on a wall hit or after 1.5 of travel; only a
                            // wall hit produces the shockwave.
                            if (hit || e.t > lock_t + 1.5f)
                            {
                                if (hit) { Emit(Ev.Slam, e.pos, Vector2.zero, 0); Shockwave(e.pos, 4f + p, 7f, 1.3f); }
                                // Only phase 2 chains a second charge, by rewinding the timeline
                                // to 1.6 with counter 2; phases 0 and 1 finish after one charge.
                                if (e.counter == 1 && p >= 2) { e.counter = 2; e.t = 1.6f; }
                                else done = true;
                            }
                        }
                    }
                    break;
                }

                case 3: // summon henchmen
                    if (At(0.3f))
                    {
                        // cap counts the other living enemies in the boss's room, and n = min(2 +
                        // p, 5 - cap). With p = 1 and 3 allies present, only 2 spawn; with 5 or
                        // more allies, n is zero or negative and nothing spawns.
                        int cap = 0;
                        foreach (var k in enemies) if (!k.dead && k != e && k.room == e.room) cap++;
                        int n = Mathf.Min(2 + p, 5 - cap);
                        for (int i = 0; i < n; i++) SpawnEnemy(Content.Enemy(Minion(e)), RandomFloorIn(rm2, 1.5f), e.room, 0.8f);
                        // The text is emitted only if at least one minion spawned; its wording
                        // depends on the brain, and Animal decides between the roar and the shout.
                        if (n > 0) Emit(Ev.Text, e.pos + Vector2.up * 2.6f, Vector2.zero, 1.2f,
                            e.def.brain == Brain.BossBison ? "*a bellow, and the herd answers*" :
                            e.def.brain == Brain.BossGator ? "*a hiss; the reeds start to move*" :
                            Animal(e) ? "*a roar that brings the pack*" : "Get in here!", 0xFFFFC080u);
                    }
                    done = e.t > 1.0f;
                    break;

                case 4: // ring bursts
                    if (At(0.2f) || At(0.75f) || At(1.3f))
                    {
                        e.counter++;
                        // Each of the three bursts fires 18 + 4p bullets, and the last argument
                        // grows 9, 18, 27 as the counter increments.
                        RingBurst(tor, 18 + 4 * p, 1.0f, true, 6.5f, e.counter * 9);
                        Emit(Ev.EnemyShot, tor, Vector2.right, 18);
                    }
                    done = e.t > 1.7f;
                    break;

                case 5: // spiral × (2+p)
                    // A volley fires whenever e.t2 has run out between 0.3 and 2.8; the 0.075
                    // reset caps the rate, and e.t2 is not decreased in this method.
                    if (e.t > 0.3f && e.t < 2.8f && e.t2 <= 0)
                    {
                        e.t2 = 0.075f;
                        int n = 2 + p;
                        for (int i = 0; i < n; i++)
                        {
                            // n = 2 + p arms are spaced evenly and rotate 150 degrees per unit of
                            // e.t; with p = 1 at e.t = 1.0, they point at 150, 270 and 390
                            // degrees.
                            var b = FireBullet(tor, Rot(Vector2.right, e.t * 150f + i * 360f / n), 6f, 1.0f, true, 5f);
                            if (e.def.brain == Brain.BossDentist) b.proj = "card";
                        }
                        Emit(Ev.EnemyShot, tor, Vector2.right, 1);
                    }
                    done = e.t > 3.0f;
                    break;

                case 6: // bolt volleys
                    // Three shots 0.9 apart; each starts a telegraph, locks aim for 0.5, then
                    // fires at 0.7 after its start.
                    for (int i = 0; i < 3; i++)
                    {
                        float at = i * 0.9f;
                        // At(0) can never fire, so the first shot's telegraph starts from the
                        // counter check and the later two start at a tiny offset after their start
                        // times.
                        if (At(at + 1e-4f) || (i == 0 && e.counter == 0)) { e.counter = 1; Tele(e, 0.7f, true); }
                        if (e.t > at && e.t < at + 0.5f) e.aim = aimV;
                        if (At(at + 0.7f))
                        {
                            e.telegraph = false;
                            FireBullet(tor + e.aim * 0.4f, e.aim, 16f, 1.0f, true, 3f);
                            // From phase 1, each shot gains two slower side bullets 12 degrees
                            // either side of the locked aim.
                            if (p > 0) { FireBullet(tor, Rot(e.aim, 12), 13f, 1.0f, true, 3f); FireBullet(tor, Rot(e.aim, -12), 13f, 1.0f, true, 3f); }
                            Emit(Ev.EnemyShot, tor, e.aim, 3);
                        }
                    }
                    done = e.t > 2.8f;
                    break;

                case 7: // maul swing × 2
                    if (e.counter == 0) { e.counter = 1; Tele(e, 0.5f); }
                    // The first swing at 0.5 clears the telegraph and emits the swipe. The second,
                    // at 0.85, has no telegraph and smaller arguments, and both use this tick's
                    // aim.
                    if (At(0.5f)) { e.telegraph = false; EnemyFire(e, aimV, 11, 80f, 8f, true); Emit(Ev.Swipe, e.pos, aimV, 0); }
                    if (At(0.85f)) EnemyFire(e, aimV, 9, 60f, 6f, true);
                    done = e.t > 1.4f;
                    break;

                case 8: // slam + henchmen
                    if (At(0.1f)) { Emit(Ev.Text, e.pos + Vector2.up * 3, Vector2.zero, 1.2f, "ROOAAARRR", 0xFFFF7050u); Emit(Ev.Slam, e.pos, Vector2.zero, 0); }
                    if (At(0.4f))
                    {
                        Shockwave(e.pos, 6f, 7f, 1.3f);
                        int cap = 0;
                        // Wolves fill toward a cap of 4 other living enemies in the room, at most
                        // 2 per slam: with 3 present only 1 spawns, and with 4 or more none do.
                        foreach (var k in enemies) if (!k.dead && k != e && k.room == e.room) cap++;
                        for (int i = 0; i < Mathf.Min(2, 4 - cap); i++)
                            SpawnEnemy(Content.Enemy("wolf"), RandomFloorIn(rm2, 1.5f), e.room, 0.8f);
                    }
                    done = e.t > 1.4f;
                    break;

                case 9: // dynamite bottles
                    if (e.counter == 0) { e.counter = 1; Tele(e, 0.35f); }
                    if (At(0.4f))
                    {
                        e.telegraph = false;
                        // There are 3 + p bottles: the first lands on the player and the others
                        // 1.5 to 3.5 units around them, each 0.1 longer in flight.
                        for (int i = 0; i < 3 + p; i++)
                        {
                            Vector2 to = player.pos + (i == 0 ? Vector2.zero : Rot(Vector2.right, rng.Range(0, 360f)) * rng.Range(1.5f, 3.5f));
                            bombs.Add(new Bomb { id = NewId(), kind = BombKind.Bottle, from = tor, to = to, dur = 0.7f + i * 0.1f });
                        }
                    }
                    done = e.t > 1.4f;
                    break;

                case 10: // barrel spiral
                    // Here e.target holds a direction, not a point; the aim is refreshed until 0.6
                    // and then frozen for the sweep that starts at 0.8.
                    if (e.counter == 0) { e.counter = 1; Tele(e, 0.8f, true); e.target = aimV; }
                    if (e.t < 0.6f) e.target = aimV;
                    if (e.t > 0.8f && e.t < 3.4f && e.t2 <= 0)
                    {
                        e.telegraph = false; e.t2 = 0.06f;
                        // The stream swings sinusoidally up to 50 degrees either side of the
                        // frozen aim; at e.t = 1.5 the offset is sin(1.54) × 50, about 50. Phase 2
                        // adds a mirror-image stream.
                        float base2 = Mathf.Sin((e.t - 0.8f) * 2.2f) * 50;
                        FireBullet(tor, Rot(e.target, base2), 8.5f, 1f, true, 5f);
                        if (p >= 2) FireBullet(tor, Rot(e.target, -base2), 8.5f, 1f, true, 5f);
                        Emit(Ev.EnemyShot, tor, Rot(e.target, base2), 1);
                    }
                    done = e.t > 3.6f;
                    break;

                case 22: // lunge, then falling rocks
                {
                    const float move = 0.82f;
                    // Three lunges share one timeline in 0.82 slots: n is the current slot,
                    // clamped to 2, and st is the time within it. At e.t = 1.0, n = 1 and st =
                    // 0.18, so the second lunge is winding up with its aim already frozen past
                    // 0.17.
                    int n = Mathf.Min(2, (int)(e.t / move));
                    float st = e.t - n * move;
                    // counter stays one ahead of the slot index, so each new slot restarts the
                    // telegraph and clears e.t3, which marks whether this lunge has already hit a
                    // wall.
                    if (e.counter <= n) { e.counter = n + 1; e.t3 = 0; Tele(e, 0.34f, true); }
                    if (st < 0.34f) { if (st < 0.17f) e.aim = (player.pos - e.pos).normalized; }
                    else if (e.t3 == 0)
                    {
                        e.telegraph = false;
                        bool hit = Move(ref e.pos, e.aim * 13.5f * dt, e.r);
                        foreach (var pr in props) if (pr.destructible && pr.Overlaps(e.pos, e.r)) DamageProp(pr, 999);
                        // A wall hit ends this lunge's movement and drops 2 + p rocks. The first
                        // falls where the player will be 0.4 later and the rest at random floor
                        // points, each 0.16 later than the one before.
                        if (hit)
                        {
                            e.t3 = 1f;
                            Emit(Ev.Slam, e.pos, Vector2.zero, 0);
                            for (int i = 0; i < 2 + p; i++) DropRock(i == 0 ? player.pos + player.vel * 0.4f : RandomFloorIn(rm2, 1.5f), 0.75f + i * 0.16f);
                        }
                    }
                    // After the three slots (3 × 0.82 = 2.46), the boss is left stunned for 2.3 -
                    // 0.35p, which is 1.6 at phase 2.
                    if (e.t > 2.46f) { done = true; e.stun = 2.3f - p * 0.35f; Emit(Ev.Daze, e.pos, Vector2.zero, e.stun); }
                    break;
                }

                case 23: // lunging swipes
                    if (e.counter == 0) { e.counter = 1; Tele(e, 0.45f); }
                    // There are two swipes, or three from phase 1, at 0.45, 0.87 and 1.29. Each
                    // one re-aims at the player, steps 1.3 units forward in a single Move and then
                    // swings.
                    for (int i = 0; i < 2 + (p > 0 ? 1 : 0); i++)
                    {
                        float at = 0.45f + i * 0.42f;
                        if (At(at)) { e.telegraph = false; e.aim = (player.pos - e.pos).normalized; Move(ref e.pos, e.aim * 1.3f, e.r); MeleeArc(e, e.aim, 2.5f, 75); }
                    }
                    done = e.t > 1.5f + (p > 0 ? 0.42f : 0);
                    break;

                case 24: // leap onto your spot
                    if (e.counter == 0)
                    {
                        // The start and landing point are captured once, so the leap lands where
                        // the player stood when it began.
                        e.counter = 1; e.from = e.pos; e.target = player.pos;
                        Tele(e, 0.55f);
                        Emit(Ev.Target, e.target, Vector2.zero, 1.1f);
                    }
                    if (e.t > 0.55f && e.counter == 1)
                    {
                        e.telegraph = false;
                        // The 0.55 flight moves the boss by f, with height sin(f·π) × 2.2 peaking
                        // at 2.2 halfway. At f = 1, counter moves to 2 so the landing effects run
                        // once.
                        float f = Mathf.Clamp01((e.t - 0.55f) / 0.55f);
                        e.pos = Vector2.Lerp(e.from, e.target, f);
                        e.air = Mathf.Sin(f * Mathf.PI) * 2.2f;
                        if (f >= 1)
                        {
                            // A landing spot inside a blocked area is moved to the closest free
                            // spot before the slam effects.
                            e.counter = 2; e.air = 0; if (CircleBlocked(e.pos, e.r, false)) e.pos = ClosestFree(e.pos, e.r);
                            Emit(Ev.Slam, e.pos, Vector2.zero, 0); Shockwave(e.pos, 5f + p, 7f, 1.3f);
                            // Only a player within 1.6 of the landing point takes the direct 1
                            // damage; the shockwave is separate.
                            if ((player.pos - e.pos).magnitude < 1.6f) HurtPlayer(1, e.pos);
                            foreach (var pr in props.ToArray()) if (pr.destructible && pr.Overlaps(e.pos, 1.2f)) DamageProp(pr, 999);
                        }
                    }
                    // Completion needs the landing to have happened, not just the elapsed time.
                    done = e.counter == 2 && e.t > 1.5f;
                    break;

                case 25: // rocks dropped around you
                    if (e.counter == 0) { e.counter = 1; Tele(e, 0.45f); }
                    if (At(0.45f))
                    {
                        e.telegraph = false;
                        Emit(Ev.Slam, e.pos, Vector2.zero, 0);
                        for (int i = 0; i < 5 + 2 * p; i++)
                        {
                            // There are 5 + 2p rocks: the first on the player, the second 0.8
                            // along their current velocity and the rest 1.5 to 4.5 away. Each
                            // falls 0.17 later than the one before.
                            Vector2 to = i == 0 ? player.pos : i == 1 ? player.pos + player.vel * 0.8f : player.pos + Rot(Vector2.right, rng.Range(0, 360f)) * rng.Range(1.5f, 4.5f);
                            // Only the replacement of an out-of-room target is conditional;
                            // DropRock runs for every rock.
                            if (!rm2.Contains(to, 0.5f)) to = RandomFloorIn(rm2, 1f); DropRock(to, 0.8f + i * 0.17f);
                        }
                    }
                    done = e.t > 1.7f;
                    break;

                case 26: // spin slam
                    if (e.counter == 0) { e.counter = 1; Tele(e, 0.55f); Emit(Ev.Target, e.pos, Vector2.zero, 0.55f); }
                    // Both sweeps use e.aim as earlier code left it, because this attack never
                    // updates it. The second sweep and shockwave, at 1.05, happen only in phase 2.
                    if (At(0.55f)) { e.telegraph = false; MeleeArc(e, e.aim, 3.1f, 180); Shockwave(e.pos, 4.2f, 9f, 1.3f); }
                    if (p >= 2 && At(1.05f)) { MeleeArc(e, e.aim, 3.1f, 180); Shockwave(e.pos, 4.2f, 9f, 1.3f); }
                    done = e.t > (p >= 2 ? 1.6f : 1.2f);
                    break;

                case 27: // hidden ambush
                    // Counter 1 is the hidden approach, 2 is the 0.5 warning before surfacing and
                    // 3 is surfaced; the boss hides and slams on the opening tick.
                    if (e.counter == 0) { e.counter = 1; e.hidden = true; e.telegraph = false; Emit(Ev.Slam, e.pos, Vector2.zero, 0); }
                    if (e.counter == 1)
                    {
                        // While hidden, the boss walks toward the player faster each phase; phase
                        // 2 surfaces 0.3 sooner.
                        Walk(e, player.pos, 6.5f + p, dt);
                        // The surfacing time is measured on the phase-scaled e.t, while the 0.5
                        // warning in e.t3 counts down in raw dt.
                        if (e.t > 1.1f + (p >= 2 ? 0 : 0.3f)) { e.counter = 2; e.t2 = 0; e.t3 = 0.5f; Emit(Ev.Target, e.pos, Vector2.zero, 0.5f); }
                    }
                    else if (e.counter == 2)
                    {
                        e.t3 -= dt;
                        if (e.t3 <= 0)
                        {
                            e.counter = 3; e.hidden = false; Emit(Ev.Slam, e.pos, Vector2.zero, 0);
                            // The surfacing strike uses e.aim without refreshing it here.
                            MeleeArc(e, e.aim, 2.3f, 180); Shockwave(e.pos, 4f + p, 7.5f, 1.3f);
                        }
                    }
                    done = e.counter == 3 && e.t > 2.4f;
                    if (done) e.hidden = false;
                    break;

                case 28: // fire lines ×1/3
                    if (e.counter == 0) { e.counter = 1; Tele(e, 0.55f, true); }
                    if (e.t < 0.45f) e.aim = aimV;
                    if (At(0.55f))
                    {
                        e.telegraph = false;
                        // This throws one line straight down the aim, or from phase 1 three lines
                        // at -26, 0 and 26 degrees.
                        int lines = p >= 1 ? 3 : 1;
                        for (int l = 0; l < lines; l++)
                        {
                            Vector2 d = Rot(e.aim, lines == 1 ? 0 : (l - 1) * 26);
                            // Each line places up to 11 fire points 0.95 apart and stops at the
                            // first solid point. Delays step by 0.06, so the fire runs outward and
                            // reaches 10.45 units at 0.66.
                            for (int i = 1; i <= 11; i++)
                            {
                                Vector2 c = e.pos + d * (i * 0.95f);
                                if (SolidAt(c)) break;
                                falling.Add(new Falling { pos = c, t = i * 0.06f, fire = true });
                            }
                        }
                        Emit(Ev.Throw, tor, e.aim, 0, "fire");
                    }
                    done = e.t > 1.6f;
                    break;

                case 29: // lunge strikes ×1/2
                {
                    // Strikes start at 0 and 1.05. Each one telegraphs for 0.5, tracks the player
                    // until 0.42, dashes at 14 per raw second between 0.5 and 0.8, and strikes
                    // once; e.t3 set to 1 blocks a second strike.
                    int strikes = p >= 1 ? 2 : 1;
                    for (int s = 0; s < strikes; s++)
                    {
                        float t0 = s * 1.05f;
                        if ((s == 0 && e.counter == 0) || At(t0 + 1e-4f)) { e.counter = s + 1; e.t3 = 0; Tele(e, 0.5f, true); }
                        if (e.t > t0 && e.t < t0 + 0.42f) e.aim = (player.pos - e.pos).normalized;
                        if (e.t >= t0 + 0.5f && e.t < t0 + 0.8f && e.t3 == 0)
                        {
                            e.telegraph = false;
                            bool hit = Move(ref e.pos, e.aim * 14f * dt, e.r);
                            float close = (player.pos - e.pos).magnitude;
                            // The strike lands early on a wall hit or when the boss gets within
                            // e.r + 0.7 of the player.
                            if (hit || close < e.r + 0.7f) { e.t3 = 1; MeleeArc(e, e.aim, 2.2f, 80); }
                        }
                        // If the dash reached neither a wall nor the player, the strike still
                        // lands at the end of the dash window.
                        if (At(t0 + 0.8f) && e.t3 == 0) { e.t3 = 1; MeleeArc(e, e.aim, 2.2f, 80); }
                    }
                    done = e.t > (p >= 1 ? 2.3f : 1.3f);
                    break;
                }

                case 30: // closing twin streams
                    if (e.counter == 0) { e.counter = 1; Tele(e, 0.45f, true); e.target = aimV; }
                    if (e.t < 0.4f) e.target = aimV;
                    if (e.t > 0.45f && e.t < 2.2f && e.t2 <= 0)
                    {
                        e.telegraph = false; e.t2 = 0.085f;
                        // The two mirrored streams start 48 degrees either side of the frozen aim
                        // and close to -6, so they cross just before the end; at e.t = 1.325 each
                        // is 21 degrees off. Lerp clamps, so the angle never goes past -6.
                        float t = Mathf.Lerp(48, -6, (e.t - 0.45f) / 1.75f);
                        FireBullet(tor, Rot(e.target, t), 9f, 1f, true, 4f);
                        FireBullet(tor, Rot(e.target, -t), 9f, 1f, true, 4f);
                        Emit(Ev.EnemyShot, tor, e.target, 2);
                    }
                    done = e.t > 2.4f;
                    break;

                case 31: // knife fan
                    if (e.counter == 0) { e.counter = 1; Tele(e, 1.05f, true); }
                    // Aim leads the player by 0.12 of their velocity and freezes at 0.9, before
                    // the telegraph ends at 1.05.
                    if (e.t < 0.9f) e.aim = (Torso(player) + player.vel * 0.12f - tor).normalized;
                    for (int i = 0; i < 6; i++) if (At(1.05f + i * 0.09f))
                    {
                        e.telegraph = false;
                        // Six knives 0.09 apart walk across the aim. The offsets (i - 2.5) × (1.2
                        // + p) give -3 to 3 degrees in steps of 1.2 at phase 0, and the spread
                        // widens each phase.
                        FireBullet(tor + e.aim * 0.4f, Rot(e.aim, (i - 2.5f) * (1.2f + p)), 17f, 1f, true, 3f);
                        Emit(Ev.EnemyShot, tor, e.aim, 1);
                    }
                    done = e.t > 2.1f;
                    break;

                case 32: // rally and recruits
                    if (At(0.3f))
                    {
                        Emit(Ev.Text, e.pos + Vector2.up * 2.8f, Vector2.zero, 1.2f,
                            e.def.brain == Brain.BossChief ? "*a long blast on the whistle*" :
                            e.def.brain == Brain.BossBaron ? "DOUBLE PAY! GET HIM!" : "FORWARD, YOU DOGS!");
                        int cap = 0;
                        // Every other living enemy in the room counts toward the cap, gets rally 5
                        // and has its alert cleared. New recruits get rally 6, at most 2 and only
                        // while fewer than 5 others are present.
                        foreach (var k in enemies) if (!k.dead && k != e && k.room == e.room) { cap++; k.rally = 5f; k.alert = 0; }
                        for (int i = 0; i < Mathf.Min(2, 5 - cap); i++)
                            SpawnEnemy(Content.Enemy(Minion(e)), RandomFloorIn(rm2, 1.5f), e.room, 0.8f).rally = 6f;
                    }
                    done = e.t > 1.1f;
                    break;

                case 33: // shockwave ×1/2
                {
                    // The shockwave is started alongside the telegraph; the Slam at 1.3 only
                    // marks the impact.
                    if (e.counter == 0) { e.counter = 1; Tele(e, 1.3f, false); e.vel = Vector2.zero; Shockwave(e.pos, 6.5f + p, 6.5f, 1.3f); }
                    if (At(1.3f)) { e.telegraph = false; Emit(Ev.Slam, e.pos, Vector2.zero, 0); }
                    // From phase 1, a second telegraph and shockwave start at 1.6, their impact is
                    // marked at 2.9, and the attack ends at 3.4 instead of 1.8.
                    if (p >= 1 && At(1.6f)) { Tele(e, 1.3f, false); Shockwave(e.pos, 6.5f + p, 6.5f, 1.3f); }
                    if (p >= 1 && At(2.9f)) { e.telegraph = false; Emit(Ev.Slam, e.pos, Vector2.zero, 0); }
                    done = e.t > (p >= 1 ? 3.4f : 1.8f);
                    break;
                }

                case 18: // hooked shot — drags you in if you're close
                    if (e.counter == 0) { e.counter = 1; Tele(e, 0.6f, true); }
                    if (e.t < 0.5f) e.aim = aimV;
                    // Phase 2 throws a second hook at 1.5; each hook bullet is flagged to pull and
                    // given a 0.26 radius.
                    if (At(0.6f) || (p >= 2 && At(1.5f)))
                    {
                        e.telegraph = false;
                        var h = FireBullet(tor + e.aim * 0.5f, e.aim, 13.5f, 1f, true, 1.1f);
                        h.proj = "hook"; h.pull = true; h.r = 0.26f;
                        Emit(Ev.Throw, tor, e.aim, 0, "hook");
                    }
                    // Once the hook has caught the player, a melee follow-up is scheduled
                    // 0.45 later, measured in unscaled time.
                    if (player.pullT > 0 && e.counter == 1) { e.counter = 2; e.t3 = 0.45f; }
                    // The follow-up starts on any positive player.pullT, not on which bullet
                    // caused it. Counter 3 keeps it to one swing per attack even with two hooks.
                    if (e.counter == 2)
                    {
                        e.t3 -= dt;
                        if (e.t3 <= 0)
                        {
                            e.counter = 3;
                            EnemyFire(e, aimV, 7 + 2 * p, 70f, 7f, true);
                            Emit(Ev.Swipe, e.pos, aimV, 0);
                        }
                    }
                    done = e.t > (p >= 2 ? 2.6f : 1.9f);
                    break;

                case 19: // battery — cannonballs along the walls
                    if (e.counter == 0)
                    {
                        e.counter = 1; Tele(e, 0.5f);
                        Emit(Ev.Text, e.pos + Vector2.up * 2.8f, Vector2.zero, 1.2f,
                            rng.Chance(0.5f) ? "BATTERY... FIRE!" : "GUNNERS! ON MY MARK!");
                        // The 2 + p shots alternate between horizontal lanes (even i) and vertical
                        // lanes (odd i). Shot 0 uses the player's row, shot 1 the player's column
                        // and the rest random lines. Each fires after 1.15 + 0.28i, so the third
                        // fires at 1.71.
                        int shots = 2 + p;
                        for (int i = 0; i < shots; i++)
                        {
                            bool colX = i % 2 == 0;
                            bool up = rng.Chance(0.5f);
                            // up is a coin flip: right or up starts at the min edge, and left or
                            // down starts at the max edge, 1 unit in from it.
                            Vector2 d = colX ? (up ? Vector2.right : Vector2.left) : (up ? Vector2.up : Vector2.down);
                            Vector2 at0 = colX
                                ? new Vector2(up ? rm2.rect.xMin + 1 : rm2.rect.xMax - 1, i == 0 ? player.pos.y : rng.Range(rm2.rect.yMin + 1.5f, rm2.rect.yMax - 1.5f))
                                : new Vector2(i == 1 ? player.pos.x : rng.Range(rm2.rect.xMin + 1.5f, rm2.rect.xMax - 1.5f), up ? rm2.rect.yMin + 1 : rm2.rect.yMax - 1);
                            // A start point inside a wall is stepped along the firing direction,
                            // up to 14 times; if it is still blocked, that shot is dropped.
                            for (int t = 0; t < 14 && CircleBlocked(at0, 0.5f, false); t++) at0 += d;
                            if (!CircleBlocked(at0, 0.5f, false))
                            {
                                cannonShots.Add(new CannonShot { at = at0, dir = d, t = 1.15f + i * 0.28f });
                                Emit(Ev.Lane, at0, d, 1.15f + i * 0.28f);
                                Emit(Ev.CannonFire, at0, d, 1.15f + i * 0.28f);
                            }
                        }
                    }
                    done = e.t > 2.4f;
                    break;

                case 20: // boomerang pickaxe
                    if (e.counter == 0) { e.counter = 1; Tele(e, 0.55f, true); }
                    if (e.t < 0.45f) e.aim = aimV;
                    if (At(0.55f))
                    {
                        e.telegraph = false;
                        // This throws one pickaxe straight along the aim, or from phase 1 two at
                        // -16 and 16 degrees. Each is set as a boomerang with life0 1.3 and radius
                        // 0.34.
                        int n = p >= 1 ? 2 : 1;
                        for (int i = 0; i < n; i++)
                        {
                            var b = FireBullet(tor + e.aim * 0.5f, Rot(e.aim, p >= 1 ? (i == 0 ? -16 : 16) : 0), 9.5f, 1f, true, 2.6f);
                            b.proj = "pickaxe"; b.special = WeaponSpecial.Boomerang; b.life0 = 1.3f; b.r = 0.34f;
                        }
                        Emit(Ev.Throw, tor, e.aim, 0, "pickaxe");
                    }
                    done = e.t > 2.3f;
                    break;

                case 21: // mine layer
                {
                    // n = 4 + 2p mines are thrown one every 0.09 from 0.4. The while loop catches
                    // up, so a long tick can throw several at once; counter holds the next mine's
                    // index plus one.
                    int n = 4 + 2 * p;
                    if (e.counter == 0) { e.counter = 1; Tele(e, 0.4f); }
                    while (e.counter <= n && e.t >= 0.4f + (e.counter - 1) * 0.09f)
                    {
                        int i = e.counter - 1;
                        e.counter++;
                        e.telegraph = false;
                        // Spots are spread evenly around where the player will be 0.5 later, 360/n
                        // apart with ±20 degrees of jitter and 1.5 to 3.1 away. A spot outside the
                        // room or blocked is skipped but still uses up its slot.
                        Vector2 spot = player.pos + player.vel * 0.5f + Rot(Vector2.right, i * 360f / n + rng.Range(-20f, 20f)) * rng.Range(1.5f, 3.1f);
                        if (rm2.Contains(spot, 0.6f) && !CircleBlocked(spot, 0.4f, true))
                        {
                            Vector2 f = tor + aimV * 0.5f;
                            // Flight time is 0.4 plus 0.05 per unit of distance, clamped to
                            // 0.5..0.85, so a 4-unit throw takes 0.6.
                            bombs.Add(new Bomb { id = NewId(), kind = BombKind.Trap, from = f, to = spot, pos = f, dur = Mathf.Clamp(0.4f + (spot - f).magnitude * 0.05f, 0.5f, 0.85f), byPlayer = false, src = e.def.id });
                            Emit(Ev.Throw, tor, (spot - tor).normalized, 0, "trap");
                        }
                    }
                    done = e.t > 1.3f + n * 0.09f;
                    break;
                }

                case 11: // bullet walls with a gap
                    if (e.counter == 0) { e.counter = 1; Tele(e, 0.7f); }
                    if (At(0.7f) || (p >= 2 && At(1.7f)))
                    {
                        e.telegraph = false;
                        // The wall runs across the axis on which the player is farther from the
                        // boss. Bullets start from the room edge on the boss's side and travel
                        // toward the player.
                        bool horiz = Mathf.Abs(player.pos.x - e.pos.x) > Mathf.Abs(player.pos.y - e.pos.y);
                        float lo = horiz ? rm2.rect.yMin + 0.4f : rm2.rect.xMin + 0.4f;
                        float hi = horiz ? rm2.rect.yMax - 0.4f : rm2.rect.xMax - 0.4f;
                        // Lanes are 0.62 apart, and any lane within 1.25 of the gap centre is
                        // skipped. That leaves a hole about 2.5 wide, within 3 of the player and
                        // at least 1.5 from the ends.
                        float gap = Mathf.Clamp((horiz ? player.pos.y : player.pos.x) + rng.Range(-3f, 3f), lo + 1.5f, hi - 1.5f);
                        float shiftDir = horiz ? Mathf.Sign(player.pos.x - e.pos.x) : Mathf.Sign(player.pos.y - e.pos.y);
                        float edge = horiz ? (shiftDir > 0 ? rm2.rect.xMin + 0.5f : rm2.rect.xMax - 0.5f) : (shiftDir > 0 ? rm2.rect.yMin + 0.5f : rm2.rect.yMax - 0.5f);
                        for (float c = lo; c <= hi; c += 0.62f)
                        {
                            if (Mathf.Abs(c - gap) < 1.25f) continue;
                            Vector2 from = horiz ? new Vector2(edge, c) : new Vector2(c, edge);
                            Vector2 d = horiz ? new Vector2(shiftDir, 0) : new Vector2(0, shiftDir);
                            // A start point in a solid tile steps forward up to 12 times, and a
                            // lane still solid after that fires nothing.
                            for (int t = 0; t < 12 && SolidAt(from); t++) from += d;
                            if (!SolidAt(from)) FireBullet(from, d, 4.6f, 1f, true, 7f);
                        }
                        Emit(Ev.EnemyShot, tor, aimV, 12);
                    }
                    done = e.t > (p >= 2 ? 2.6f : 1.6f);
                    break;

                case 12: // shell lobs
                    if (e.counter == 0) { e.counter = 1; Tele(e, 0.5f); }
                    if (At(0.5f))
                    {
                        e.telegraph = false;
                        int n = 3 + 2 * p;
                        for (int i = 0; i < n; i++)
                        {
                            // There are 3 + 2p shells: the first aims 0.6 ahead along the player's
                            // velocity and the rest land 1.5 to 4.5 around. Out-of-room targets
                            // are replaced by a random floor point, and each flight is 0.22 longer
                            // than the last.
                            Vector2 to = i == 0 ? player.pos + player.vel * 0.6f : player.pos + Rot(Vector2.right, rng.Range(0, 360f)) * rng.Range(1.5f, 4.5f);
                            if (!rm2.Contains(to, 0.5f)) to = RandomFloorIn(rm2, 1f);
                            bombs.Add(new Bomb { id = NewId(), kind = BombKind.Shell, from = tor, to = to, dur = 1.1f + i * 0.22f, fuse = 0f, radius = 1.5f, dmg = 0 });
                        }
                        Emit(Ev.EnemyShot, tor, Vector2.up, 6);
                    }
                    done = e.t > 2.0f;
                    break;

                case 13: // drill — 4/6 revolving
                    if (e.counter == 0) { e.counter = 1; Tele(e, 0.6f); }
                    if (e.t > 0.6f && e.t < 3.4f && e.t2 <= 0)
                    {
                        e.telegraph = false; e.t2 = 0.11f;
                        // There are 4 arms, or 6 in phase 2, rotating 34 degrees per unit of e.t
                        // after 0.6, with one volley every 0.11.
                        int arms = p >= 2 ? 6 : 4;
                        for (int i = 0; i < arms; i++)
                            FireBullet(tor, Rot(Vector2.right, (e.t - 0.6f) * 34f + i * 360f / arms), 7.5f, 1f, true, 4f);
                        Emit(Ev.EnemyShot, tor, Vector2.right, 1);
                    }
                    done = e.t > 3.6f;
                    break;

                case 14: // leap slam
                    // This leap matches the leap-onto-your-spot attack, except that it finishes
                    // once the boss has landed and e.t passes 1.6 instead of 1.5.
                    if (e.counter == 0)
                    {
                        e.counter = 1; e.from = e.pos; e.target = player.pos;
                        Tele(e, 0.55f);
                        Emit(Ev.Target, e.target, Vector2.zero, 1.1f);
                    }
                    if (e.t > 0.55f && e.counter == 1)
                    {
                        e.telegraph = false;
                        float f = Mathf.Clamp01((e.t - 0.55f) / 0.55f);
                        e.pos = Vector2.Lerp(e.from, e.target, f);
                        e.air = Mathf.Sin(f * Mathf.PI) * 2.2f;
                        if (f >= 1)
                        {
                            e.counter = 2; e.air = 0; if (CircleBlocked(e.pos, e.r, false)) e.pos = ClosestFree(e.pos, e.r);
                            Emit(Ev.Slam, e.pos, Vector2.zero, 0);
                            Shockwave(e.pos, 5f + p, 7f, 1.3f);
                            if ((player.pos - e.pos).magnitude < 1.6f) HurtPlayer(1, e.pos);
                            foreach (var pr in props.ToArray()) if (pr.destructible && pr.Overlaps(e.pos, 1.2f)) DamageProp(pr, 999);
                        }
                    }
                    done = e.counter == 2 && e.t > 1.6f;
                    break;

                case 15: // knife volley
                    if (e.counter == 0) { e.counter = 1; Tele(e, 0.35f); }
                    // There are 3 + p volleys 0.24 apart, each re-aimed at the player, of five
                    // knives 11 degrees apart. Odd volleys shift 5.5 degrees to fall between the
                    // previous ones, and the end time grows 0.24 per phase to fit.
                    for (int i = 0; i < 3 + p; i++) if (At(0.35f + i * 0.24f))
                    {
                        e.telegraph = false;
                        Vector2 hand = tor + aimV * 0.35f;
                        for (int j = 0; j < 5; j++) { var kb = FireBullet(hand, Rot(aimV, (j - 2) * 11 + (i % 2) * 5.5f), 10.5f, 1f, true, 4f); kb.proj = "knife"; }
                        Emit(Ev.Throw, hand, aimV, 0);
                    }
                    done = e.t > 1.5f + p * 0.24f;
                    break;

                case 16: // stampede
                    if (e.counter == 0)
                    {
                        e.counter = 1; Tele(e, 0.4f);
                        Emit(Ev.Text, e.pos + Vector2.up * 2.6f, Vector2.zero, 1.2f, "STAMPEDE!", 0xFFFFC080u);
                        // 2 + p bison come from one random side. The first runs along the player's
                        // row, clamped 1 from the walls, and the rest along random rows. Start
                        // points are pushed inward up to 12 steps until clear; a start that stays
                        // blocked spawns no bison.
                        int n = 2 + p;
                        bool lr = rng.Chance(0.5f);
                        for (int i = 0; i < n; i++)
                        {
                            float c = i == 0 ? Mathf.Clamp(player.pos.y, rm2.rect.yMin + 1, rm2.rect.yMax - 1) : rng.Range(rm2.rect.yMin + 1f, rm2.rect.yMax - 1f);
                            Vector2 at = new Vector2(lr ? rm2.rect.xMin + 1 : rm2.rect.xMax - 1, c);
                            for (int t = 0; t < 12 && CircleBlocked(at, 0.6f, true); t++) at += lr ? Vector2.right : Vector2.left;
                            if (!CircleBlocked(at, 0.6f, true))
                            {
                                var b = SpawnEnemy(Content.Enemy("bison"), at, e.room, 1f);
                                // The spawned enemy's state fields are preset (state 9, t 2.6,
                                // counter 99, alert 0), and both target and aim are set to the
                                // running direction.
                                b.state = 9; b.t = 2.6f; b.counter = 99; b.alert = 0; b.target = lr ? Vector2.right : Vector2.left; b.aim = b.target;
                                Emit(Ev.Lane, at, b.target, 1);
                            }
                        }
                    }
                    done = e.t > 1.6f;
                    break;

                case 17: // bola
                    if (e.counter == 0) { e.counter = 1; Tele(e, 0.5f, true); }
                    if (e.t < 0.4f) e.aim = aimV;
                    if (At(0.5f) || (p > 0 && At(1.1f)))
                    {
                        e.telegraph = false;
                        Vector2 from = tor + e.aim * 0.4f;
                        // Three bolas fly at -16, 0 and 16 degrees, each flagged to root.
                        // Directions use this tick's aimV while the origin uses e.aim, frozen at
                        // 0.4. From phase 1 they are thrown again at 1.1.
                        for (int i = -1; i <= 1; i++)
                        {
                            var l = FireBullet(from, Rot(aimV, i * 16), 9f, 1f, true, 3f);
                            l.proj = "bola"; l.root = true; l.r = 0.22f;
                        }
                        Emit(Ev.Throw, from, aimV, 0);
                    }
                    done = e.t > 1.7f;
                    break;

                default:
                    // Attack numbers without a case here go to BossMove, which reports whether the
                    // attack is over.
                    done = BossMove(e, dt, pt, p, tor, aimV, rm2);
                    break;
            }

            // ArmsAfter runs after every attack tick, including the BossMove path, but not while
            // idle, during the intro or a transition, or on the VossTick path.
            ArmsAfter(e, tor, bulletsAt, bombsAt, eventsAt, armer);
            // Back to idle with phase-scaled rest: phase 0 waits 1.3 to 1.7, phase 1 waits
            // 0.75 to 1.05, and phase 2 usually waits 0.5 to 0.8, with a chance of 0.22. Airborne
            // and hidden flags are reset here too.
            if (done) { e.state = -1; e.t = p == 0 ? rng.Range(1.3f, 1.7f) : p == 1 ? rng.Range(0.75f, 1.05f) : rng.Chance(0.45f) ? 0.22f : rng.Range(0.5f, 0.8f); e.telegraph = false; e.air = 0; e.hidden = false; }
        }
    }
}
