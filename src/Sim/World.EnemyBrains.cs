/*
 * Runs each enemy type's per-frame behaviour and the sheriff's escorts through town. Each enemy
 * brain is a small state machine on the shared Enemy fields: state 0 moves into place, a call to
 * StartTelegraph is followed by a state-1 wind-up that waits out e.t, and some brains then run a
 * timed dash in state 2 or 9. The e.t field is the main countdown, and t2, t3 and counter are
 * reused in different ways by different brains. SheriffNews and StartSheriffWelcome build an
 * Escort. UpdateEscort then advances it one action per pause through office lines, tour stops and
 * the walk home, while EscortInput steers the player behind him.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Rogue.Sim
{
    public partial class World
    {
        // ── shotgunner ─────────────────────────────────────────────────
        // Walks in to close range, stops, aims, then fires the spread at the
        // player.
        private void Shotgunner(Enemy e, float dt)
        {
            // e.t counts down in every state, and the same timer gates both the start of the
            // wind-up in state 0 and the shot in state 1.
            e.t -= dt;
            var d = (player.pos - e.pos).magnitude;
            switch (e.state)
            {
                case 0: // walking in until the range and the line are right
                    // He stops closing at 3.5 units but can start the wind-up anywhere under 7.
                    // Between 3.5 and 7 he keeps walking and can fire at the same time.
                    if (d > 3.5f) Walk(e, player.pos, e.def.speed, dt);
                    if (e.t <= 0 && d < 7 && SeesPlayer(e))
                    {
                        // The wind-up lasts the type's telegraph time plus 0.1 s.
                        StartTelegraph(e, e.def.telegraph + 0.1f, 1, false);
                    }
                    break;
                case 1: // FIRE spinning up
                    if (e.t <= 0)
                    {
                        e.telegraph = false;
                        // The aim is taken torso to torso at the moment of firing, not tracked
                        // during the wind-up. It sends def.shots pellets across def.spread at 90%
                        // of the type's bullet speed.
                        EnemyFire(e, (Torso(player, 1) - Torso(e, 1)).normalized, e.def.shots, e.def.spread, e.def.bulletSpeed * 0.9f);
                        e.state = 0;
                        // fireEvery is the cooldown before state 0 may start the next wind-up.
                        e.t = e.def.fireEvery;
                    }
                    break;
            }
        }

        // ── rifleman ───────────────────────────────────────────────────
        // Takes up a spot at range and holds it. When he can see you he aims,
        // stops tracking a beat before the shot, and fires once. When he
        // can't, he picks a new spot.
        private void Rifleman(Enemy e, float dt)
        {
            e.t -= dt;
            switch (e.state)
            {
                case 0: // take up a line, then hold it
                    // Nothing in this method lowers t2. When it has run out he asks PickPosition
                    // for a spot with 6 and 10, and keeps that spot for 3 to 4.5 s of t2.
                    if (e.t2 <= 0) { e.target = PickPosition(e, 6, 10); e.t2 = rng.Range(3f, 4.5f); }
                    Walk(e, e.target, e.def.speed, dt);
                    if (e.t <= 0)
                    {
                        if (SeesPlayer(e)) StartTelegraph(e, e.def.telegraph, 1, true);
                        else { e.t = 0.5f; e.t2 = 0; }
                    }
                    break;
                case 1: // aims, then fires
                    // The aim tracks only while more than 0.22 s of the wind-up remain, so the
                    // last 0.22 s is a frozen line the player can step off. With a 0.8 s telegraph
                    // he tracks for the first 0.58 s.
                    if (e.t > 0.22f) e.aim = (Torso(player, 1) - Torso(e, 1)).normalized;
                    if (e.t <= 0)
                    {
                        e.telegraph = false;
                        // The shot is one bullet with no spread, along the frozen aim, at full
                        // bullet speed.
                        EnemyFire(e, e.aim, 1, 0, e.def.bulletSpeed, true);
                        e.state = 0;
                        e.t = e.def.fireEvery;
                    }
                    break;
            }
        }

        // ── lobber (bottler and dynamiter) ──────────────────────────────
        // Holds well back and throws at where the player is going, not where
        // he is: the arc is the whole dodge. The bottler throws a bottle, the
        // dynamiter a stick.
        private void Lobber(Enemy e, float dt)
        {
            e.t -= dt;
            var d = (player.pos - e.pos).magnitude;
            switch (e.state)
            {
                case 0:
                    // Picks a fresh spot with PickPosition(4.5, 7.5) every 2 to 3 s of t2.
                    if (e.t2 <= 0) { e.target = PickPosition(e, 4.5f, 7.5f); e.t2 = rng.Range(2f, 3f); }
                    Walk(e, e.target, e.def.speed, dt);
                    // There is no sight check: anything under 10 units away is a target, since the
                    // throw arcs.
                    if (e.t <= 0 && d < 10)
                    {
                        StartTelegraph(e, 0.5f, 1, false);
                    }
                    break;
                case 1:
                    if (e.t <= 0)
                    {
                        e.telegraph = false;
                        // Leads by half a second of the player's velocity. A player moving at (4,
                        // 0) gets the throw 2 units ahead of him.
                        var at = player.pos + player.vel * 0.5f;
                        // Only the Bottler brain throws a bottle. Any other brain sent here throws
                        // dynamite.
                        var bottle = e.def.brain == Brain.Bottler;
                        // The bomb flies 0.8 s from the thrower's torso to the led point, with a
                        // 0.9 fuse and a 1.6 radius.
                        bombs.Add(new Bomb
                        {
                            id = NewId(), kind = bottle ? BombKind.Bottle : BombKind.Dynamite,
                            from = Torso(e, 1), to = at,
                            dur = 0.8f, fuse = 0.9f, radius = 1.6f, dmg = 0,
                        });
                        e.state = 0;
                        // The cooldown varies by ±20%, so lobbers that start together drift out of
                        // step.
                        e.t = e.def.fireEvery * rng.Range(0.8f, 1.2f);
                    }
                    break;
            }
        }

        // ── brawler ────────────────────────────────────────────────────
        // Strikes are the readable ones: a telegraphed straight charge that
        // only lands if you didn't clear the spot. The hunter's version
        // sidles around you and strikes faster and from further out.
        private void Brawler(Enemy e, float dt)
        {
            e.t -= dt;
            var dv = player.pos - e.pos;
            var d = dv.magnitude;
            // Only the def id "hunter_brawler" gets the faster, weaving variant.
            var burst = e.def.id == "hunter_brawler";
            switch (e.state)
            {
                case 0: // looking for the line
                    if (burst)
                    {
                        // Unit vector toward the player, falling back to Vector2.right when the
                        // two nearly overlap, so the division never hits zero.
                        var right = d > 0.01f ? (player.pos - e.pos) / d : Vector2.right;
                        // Two sines at different speeds, phased by id, give a weave between about
                        // -1.6 and 1.6. No two brawlers sway in step.
                        var orbit = Mathf.Sin(time * 7.5f + e.id * 1.7f) + 0.6f * Mathf.Sin(time * 13.1f + e.id);
                        // The weave is sideways to the line and capped at the smaller of 2.6 and
                        // half the distance. At d = 4 the scale is 2, so the goal swings up to 3.2
                        // units off the direct line, and it narrows as he closes.
                        Walk(e, player.pos + Rot(right, 90) * orbit * Mathf.Min(2.6f, d * 0.5f), e.def.speed, dt);
                    }
                    else Walk(e, player.pos, e.def.speed, dt);
                    // He strikes only inside a band: over 1.2 and under 6.5 for the hunter, under
                    // 5 otherwise. He also needs sight of the player.
                    if (e.t <= 0 && d < (burst ? 6.5f : 5f) && d > 1.2f && SeesPlayer(e))
                    {
                        StartTelegraph(e, burst ? 0.28f : 0.55f, 1, false);
                    }
                    break;
                case 1: // the strike that gave it away
                    // The aim follows the player for the whole wind-up. Its last value becomes the
                    // charge direction.
                    e.aim = (player.pos - e.pos).normalized;
                    if (e.t <= 0)
                    {
                        e.telegraph = false;
                        e.state = 9;
                        // The charge lasts 0.45 s for the hunter and 0.6 s otherwise.
                        e.t = burst ? 0.45f : 0.6f;
                        // In state 9, target holds a direction, not a point.
                        e.target = e.aim;
                    }
                    break;
                case 9: // the charge
                    // At 9.5 units/s for 0.6 s a normal charge covers at most 5.7 units; the
                    // hunter's covers 15 × 0.45 = 6.75. Move's true result is treated as hitting
                    // something.
                    var blocked = Move(ref e.pos, e.target * (burst ? 15f : 9.5f) * dt, e.r, true, false);
                    if (blocked || e.t <= 0)
                    {
                        // A brawler whose counter is 99 dies as its charge ends, with the same hit
                        // event a wall stop gives.
                        if (e.counter == 99) { e.dead = true; Emit(Ev.Hit, e.pos, -e.target, 3, null); break; }
                        e.state = 0;
                        // Recovery before the next strike: 0.7 s for the hunter, 2 s otherwise.
                        e.t = burst ? 0.7f : 2;
                        // Only a charge stopped by something, not one that timed out, stuns for
                        // 0.9 s.
                        if (blocked) { e.stun = 0.9f; Emit(Ev.Hit, e.pos, -e.target, 3, null); }
                    }
                    break;
            }
        }

        // ── biter ──────────────────────────────────────────────────────
        // Circles to one side instead of charging, then bites when close.
        private void Biter(Enemy e, float dt)
        {
            e.t -= dt;
            var d = (player.pos - e.pos).magnitude;
            switch (e.state)
            {
                case 0:
                    // Even ids circle one way and odd ids the other, so a pack splits around the
                    // player.
                    var side = Rot(player.pos - e.pos, 90).normalized * (e.id % 2 == 0 ? 1 : -1);
                    // Outside 2.6 units it heads for a point 1.2 to the side of the player.
                    // Inside, it goes straight in.
                    var goal = d > 2.6f ? player.pos + side * 1.2f : player.pos;
                    Walk(e, goal, e.def.speed, dt);
                    if (e.t <= 0 && d < 2.6f)
                    {
                        // A "rattler" winds up for 0.45 s, and every other biter for 0.32 s.
                        StartTelegraph(e, e.def.id == "rattler" ? 0.45f : 0.32f, 1, false);
                    }
                    break;
                case 1:
                    e.aim = (player.pos - e.pos).normalized;
                    if (e.t <= 0)
                    {
                        e.telegraph = false;
                        e.state = 9;
                        // The bite lunge runs 0.28 s at 10 units/s, at most 2.8 units, just past
                        // the 2.6 trigger range.
                        e.t = 0.28f;
                        e.target = e.aim;
                        Emit(Ev.Bite, e.pos, e.aim);
                    }
                    break;
                case 9:
                    if (Move(ref e.pos, e.target * 10 * dt, e.r, true, false) || e.t <= 0)
                    {
                        e.state = 0;
                        // Random 0.9 to 1.5 s pause, unrelated to fireEvery.
                        e.t = rng.Range(0.9f, 1.5f);
                    }
                    break;
            }
        }

        // ── flyer ──────────────────────────────────────────────────────
        // Off the ground: ignores walls entirely, circles wide so the dive
        // comes from an angle, then commits to a straight line.
        private void Flyer(Enemy e, float dt)
        {
            e.t -= dt;
            switch (e.state)
            {
                case 0:
                    // The orbit point turns 60 degrees per second of time at radius 3.2 around the
                    // player. Each id is offset by 50 degrees, so flyers spread around the ring.
                    var orbit = player.pos + Rot(Vector2.right, time * 60 + e.id * 50) * 3.2f;
                    Walk(e, orbit, e.def.speed, dt);
                    if (e.t <= 0)
                    {
                        // No range or sight check: a flyer winds up whenever its timer runs out.
                        StartTelegraph(e, 0.45f, 1, false);
                    }
                    break;
                case 1:
                    if (e.t <= 0)
                    {
                        e.telegraph = false;
                        e.state = 2;
                        // The dive direction is fixed once, as the wind-up ends.
                        e.target = (player.pos - e.pos).normalized;
                        // Dive length is 0.7 s.
                        e.t = 0.7f;
                        Emit(Ev.Bite, e.pos, e.target);
                    }
                    break;
                case 2:
                    // Move's result is ignored, so the dive always runs its full time, covering
                    // 8.5 × 0.7 = 5.95 units. Its flags differ from the ground lunges'.
                    Move(ref e.pos, e.target * 8.5f * dt, e.r, false, true);
                    if (e.t <= 0)
                    {
                        e.state = 0;
                        // Cooldown is fireEvery scaled by 0.8 to 1.3.
                        e.t = e.def.fireEvery * rng.Range(0.8f, 1.3f);
                    }
                    break;
            }
        }

        // ── gatling crew ───────────────────────────────────────────────
        // Takes up a spot, winds up on the line it aimed at, then sweeps a
        // stream of bullets back and forth across it.
        private void GatlingCrew(Enemy e, float dt)
        {
            e.t -= dt;
            switch (e.state)
            {
                case 0:
                    // Repositions with PickPosition(5, 8) every 4 s of t2.
                    if (e.t2 <= 0) { e.target = PickPosition(e, 5, 8); e.t2 = 4f; }
                    Walk(e, e.target, e.def.speed, dt);
                    if (e.t <= 0 && SeesPlayer(e))
                    {
                        StartTelegraph(e, 0.9f, 1, true);
                    }
                    break;
                case 1:
                    // e.aim isn't written in this method. The sweep centres on whatever it holds
                    // as the wind-up ends, and the stream lasts 2.2 s.
                    if (e.t <= 0) { e.telegraph = false; e.state = 2; e.t = 2.2f; e.counter = 0; e.target = e.aim; }
                    break;
                case 2:
                    // In state 2, t2 is the gap between shots instead of the reposition timer: one
                    // bullet each time it runs out, then it is reset to 0.085.
                    if (e.t2 <= 0)
                    {
                        e.t2 = 0.085f;
                        // The elapsed burst time drives a sine sweep of ±35 degrees. At 2.4 rad/s
                        // the stream swings out to +35, is back on the centre line near 1.31 s,
                        // reaches -35 near 1.96 s, and ends near -29.
                        var tilt = Mathf.Sin((2.2f - e.t) * 2.4f) * 35;
                        // Each round has spread 4 and a fixed speed of 8.5, whatever the type's
                        // bullet speed.
                        EnemyFire(e, Rot(e.target, tilt), 1, 4, 8.5f, true);
                    }
                    // Zeroing t2 makes state 0 pick a new spot on its first frame back.
                    if (e.t <= 0) { e.state = 0; e.t = e.def.fireEvery; e.t2 = 0; }
                    break;
            }
        }

        /// <summary>
        /// Never true for a boss. Otherwise true for the enemy held in miniBoss, or any whose def
        /// id starts with "hunter".
        /// </summary>
        public bool IsMiniBoss(Enemy e) { return !e.def.boss && (e == miniBoss || e.def.id.StartsWith("hunter")); }

        /// <summary>
        /// True for exactly the eight brains listed, false for every other.
        /// </summary>
        private static bool FiresOnTheMove(Brain b)
        {
            return b == Brain.Gunman || b == Brain.Trapper || b == Brain.Shotgunner || b == Brain.Rifleman
                || b == Brain.Dynamiter || b == Brain.Bottler || b == Brain.Bola || b == Brain.Officer;
        }

        // Sidesteps across the player's line, switching sides every so often,
        // backing off when close and edging in when far. A wall flips the side.
        private void Strafe(Enemy e, float dt)
        {
            var to = player.pos - e.pos;
            var d = to.magnitude;
            // Returns early when on top of the player, since the direction below can't be
            // normalised.
            if (d < 0.01f) return;
            to /= d;
            // Time, shifted 0.61 s per id, is cut into 1.4 s slots: even slots go one way and odd
            // slots the other. For id 0 at time 2.0 the slot is 1, so side is -1. While time is
            // before flipT the result is inverted.
            float side = ((((int)((time + e.id * 0.61f) / 1.4f)) & 1) == 0 ? 1 : -1) * (time < e.flipT ? -1 : 1);
            // Sideways motion plus a pull: 0.6 away when closer than 3.5, 0.4 inward when further
            // than 9, none between.
            var dir = Rot(to, 90) * side + (d < 3.5f ? -to * 0.6f : d > 9f ? to * 0.4f : Vector2.zero);
            // Strafing runs at 60% of walk speed, scaled by EnemySlow at the spot and, while slowT
            // is active, by slowK, or 0.7 when slowK isn't positive.
            var speed = e.def.speed * 0.6f * EnemySlow(e.pos) * (e.slowT > 0 ? (e.slowK > 0 ? e.slowK : 0.7f) : 1f);
            var before = e.pos;
            // Counts as blocked only when Move reports a hit and the enemy covered under half the
            // intended distance. Grazing contact doesn't flip him.
            if (Move(ref e.pos, dir.normalized * speed * dt, e.r, true, e.def.flying) && (e.pos - before).magnitude < speed * dt * 0.5f)
            {
                // Toggles: an active flip is cancelled, otherwise he runs reversed for the next
                // 1.1 s.
                e.flipT = time < e.flipT ? 0 : time + 1.1f;
            }
        }

        // ── knifer ─────────────────────────────────────────────────────
        // Keeps a middle distance, circling, and throws a fan of three knives.
        private void Knifer(Enemy e, float dt)
        {
            e.t -= dt;
            var d = (player.pos - e.pos).magnitude;
            switch (e.state)
            {
                case 0:
                    var side = Rot(player.pos - e.pos, 90).normalized * (e.id % 2 == 0 ? 1 : -1);
                    // Three zones: beyond 5.5 walk in, under 3 walk to a point mirrored away from
                    // the player, between them step 2 units sideways.
                    Walk(e, d > 5.5f ? player.pos : d < 3f ? e.pos - (player.pos - e.pos) : e.pos + side * 2f, e.def.speed, dt);
                    if (e.t <= 0 && d < 8 && SeesPlayer(e))
                    {
                        StartTelegraph(e, 0.35f, 1, false);
                    }
                    break;
                case 1:
                    if (e.t <= 0)
                    {
                        e.telegraph = false;
                        // Direction is taken at the moment of the throw, with no tracking during
                        // the wind-up.
                        var dir = (Torso(player, 1) - Torso(e, 1)).normalized;
                        // Knives start 0.35 units out from the torso, along the throw.
                        var at = Torso(e, 1) + dir * 0.35f;
                        for (var i = -1; i <= 1; i++)
                        {
                            // Three knives at -13, 0 and +13 degrees. The projectile falls back to
                            // "knife" when the type sets none.
                            FireBullet(at, Rot(dir, i * 13), e.def.bulletSpeed, 1, true, 4f).proj = e.def.proj ?? "knife";
                        }
                        Emit(Ev.Throw, at, dir);
                        e.state = 0;
                        e.t = e.def.fireEvery * rng.Range(0.8f, 1.2f);
                    }
                    break;
            }
        }

        // ── brute ──────────────────────────────────────────────────────
        // Walks straight in and slams the ground: a ring of bullets, and a
        // hit if you're right on top of him.
        private void Brute(Enemy e, float dt)
        {
            e.t -= dt;
            var d = (player.pos - e.pos).magnitude;
            switch (e.state)
            {
                case 0:
                    Walk(e, player.pos, e.def.speed, dt);
                    // Starts the slam only once the timer is out and the player is within 3.2.
                    if (e.t <= 0 && d < 3.2f)
                    {
                        StartTelegraph(e, 0.8f, 1, false);
                    }
                    break;
                case 1:
                    if (e.t <= 0)
                    {
                        e.telegraph = false;
                        Emit(Ev.Slam, e.pos, Vector2.zero);
                        // Fourteen bullets from the torso.
                        RingBurst(Torso(e, 1), 14, 1, true, 6f, 0);
                        // d is this frame's distance. Only a player within 1.4 at the slam also
                        // takes one point of direct damage.
                        if (d < 1.4f) HurtPlayer(1, e.pos, null);
                        e.state = 0;
                        e.t = e.def.fireEvery;
                    }
                    break;
            }
        }

        // ── officer ────────────────────────────────────────────────────
        // Fights as a gunman, and every seven seconds rallies the rest of
        // the room.
        private void Officer(Enemy e, float dt)
        {
            // Movement and shooting come entirely from the gunman brain. The rally is layered on
            // top and shares its state field.
            Gunman(e, dt);
            e.t3 -= dt;
            // t3 keeps running in every state, but the rally waits for state 0, so it never cuts
            // into a shot and fires on the first idle frame after it is due.
            if (e.t3 <= 0 && e.state == 0)
            {
                e.t3 = 7;
                // Sets rally to 4 on every other living, non-boss enemy in the same room.
                foreach (var o in enemies) if (!o.dead && o != e && o.room == e.room && !o.def.boss) o.rally = 4;
                Emit(Ev.Rally, e.pos, Vector2.zero, 0, "Fire at will!");

                // Once, and only when there's floor to use.
                if (!e.elite && map.rooms[e.room].cells.Count > 1)
                {
                    // Setting elite marks the reinforcements as spent, so later rallies skip this
                    // block.
                    e.elite = true;
                    var b = Biome;
                    for (var i = 0; i < 2; i++)
                    {
                        // Spawns two of the biome's first listed enemy type somewhere on this
                        // room's floor.
                        SpawnEnemy(Content.Enemy(b.enemies[0]), RandomFloorIn(map.rooms[e.room], 1.3f), e.room, 0.9f);
                    }
                }
            }
        }

        // ── kamikaze ───────────────────────────────────────────────────
        // Runs straight at you and goes off when close, or after seven seconds.
        private void Kamikaze(Enemy e, float dt)
        {
            // t3 counts up as time alive. Past 7 s it sets him off anywhere.
            e.t3 += dt;
            var d = (player.pos - e.pos).magnitude;
            switch (e.state)
            {
                case 0:
                    Walk(e, player.pos, e.def.speed, dt);
                    // Either trigger starts the wind-up: within 1.3 units, or alive over 7 s.
                    if (d < 1.3f || e.t3 > 7)
                    {
                        StartTelegraph(e, 0.45f, 1, false);
                    }
                    break;
                case 1:
                    // Unlike the other brains, e.t counts down only during the wind-up.
                    e.t -= dt;
                    if (e.t <= 0)
                    {
                        e.telegraph = false;
                        // The wind-up ends in Kill with no killer passed.
                        Kill(e, null);
                    }
                    break;
            }
        }

        // ── bola thrower ───────────────────────────────────────────────
        // Ranged, no gun in it. Wanders like a shooter and stops to aim when
        // it sees you; the bola binds whatever it hits.
        private void BolaThrower(Enemy e, float dt)
        {
            e.t -= dt;
            switch (e.state)
            {
                case 0:
                    // Picks a fresh spot with PickPosition(4, 7) every 2 to 3 s of t2.
                    if (e.t2 <= 0) { e.target = PickPosition(e, 4f, 7f); e.t2 = rng.Range(2f, 3f); }
                    Walk(e, e.target, e.def.speed, dt);
                    if (e.t <= 0)
                    {
                        if (SeesPlayer(e)) StartTelegraph(e, 0.6f, 1, true);
                        else { e.t = 0.4f; e.t2 = 0; }
                    }
                    break;
                case 1: // AT you: you're his whole aim, so he tracks you
                    // Tracks until 0.2 s remain, then holds that line for the throw.
                    if (e.t > 0.2f) e.aim = (Torso(player, 1) - Torso(e, 1)).normalized;
                    if (e.t <= 0)
                    {
                        e.telegraph = false;
                        var at = Torso(e, 1) + e.aim * 0.35f;
                        // A single projectile at bullet speed, 0.35 ahead of the torso. It is then
                        // marked as a bola, set to root, and given a 0.22 radius.
                        var b = FireBullet(at, e.aim, e.def.bulletSpeed, 1, true, 3f);
                        b.proj = "bola";
                        b.root = true;
                        b.r = 0.22f;
                        Emit(Ev.Throw, at, e.aim);
                        e.state = 0;
                        e.t = e.def.fireEvery;
                    }
                    break;
            }
        }

        // ── lunger ─────────────────────────────────────────────────────
        // Circles wide of you, and commits to a long straight pounce when it
        // has a clear line.
        private void Pouncer(Enemy e, float dt)
        {
            e.t -= dt;
            var d = (player.pos - e.pos).magnitude;
            switch (e.state)
            {
                case 0:
                    var side = Rot(player.pos - e.pos, 90).normalized * (e.id % 2 == 0 ? 1 : -1);
                    // Beyond 5 it heads 2 units to the side of the player. Under 3 it steps 2
                    // sideways and one unit back. Between them it steps 2 sideways from where it
                    // stands.
                    var goal = d > 5 ? player.pos + side * 2f : d < 3 ? e.pos + side * 2f - (player.pos - e.pos).normalized : e.pos + side * 2f;
                    Walk(e, goal, e.def.speed, dt);
                    // Requires a clear line between the two positions rather than SeesPlayer.
                    if (e.t <= 0 && d < 6.5f && LineClear(e.pos, player.pos, false))
                    {
                        StartTelegraph(e, 0.5f, 1, false);
                    }
                    break;
                case 1: // SET
                    // The aim follows the player through the whole wind-up. Its last value is the
                    // pounce direction.
                    e.aim = (player.pos - e.pos).normalized;
                    if (e.t <= 0)
                    {
                        e.telegraph = false;
                        e.state = 9;
                        e.t = 0.45f;
                        e.target = e.aim;
                        Emit(Ev.Bite, e.pos, e.aim);
                    }
                    break;
                case 9: // the pounce
                    // At 13 units/s for up to 0.45 s the pounce covers at most 5.85 units. It
                    // stops early if Move reports a hit.
                    if (Move(ref e.pos, e.target * 13 * dt, e.r, true, false) || e.t <= 0)
                    {
                        e.state = 0;
                        e.t = e.def.fireEvery * rng.Range(0.8f, 1.2f);
                    }
                    break;
            }
        }

        // ── mortar crew ────────────────────────────────────────────────
        // Keeps its distance and lobs a volley: the first shell where you're
        // heading, the rest scattered around you, never outside the room.
        private void MortarCrew(Enemy e, float dt)
        {
            e.t -= dt;
            switch (e.state)
            {
                case 0:
                    // Repositions with PickPosition(6, 10) every 5 s of t2.
                    if (e.t2 <= 0) { e.target = PickPosition(e, 6f, 10f); e.t2 = 5f; }
                    Walk(e, e.target, e.def.speed, dt);
                    if (e.t <= 0)
                    {
                        // No range or sight check: shells fall whenever the timer runs out.
                        StartTelegraph(e, 0.7f, 1, false);
                    }
                    break;
                case 1:
                    if (e.t <= 0)
                    {
                        e.telegraph = false;
                        var rm = map.rooms[e.room];
                        for (var i = 0; i < e.def.shots; i++)
                        {
                            // The first shell lands where you're going; the rest land
                            // around you. Anything outside the room lands on you.
                            var at = i == 0 ? player.pos + player.vel * 0.7f : player.pos + Rot(Vector2.right, rng.Range(0f, 360f)) * rng.Range(1.2f, 3.0f);
                            // The room must contain the point with a 0.5 margin, otherwise the
                            // shell is moved onto the player.
                            if (!rm.Contains(at, 0.5f)) at = player.pos;
                            // Each later shell flies 0.25 s longer: 1.2, 1.45, 1.7 and so on, so
                            // they land one after another.
                            bombs.Add(new Bomb { id = NewId(), kind = BombKind.Shell, from = Torso(e, 1), to = at, dur = 1.2f + i * 0.25f, fuse = 0, radius = 1.4f, dmg = 0 });
                        }
                        // One shot event per volley, not per shell.
                        Emit(Ev.EnemyShot, Torso(e, 1), Vector2.up, 6);
                        e.state = 0;
                        e.t = e.def.fireEvery;
                    }
                    break;
            }
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||. True while an escort exists and isn't heading home, or
        /// whenever arrival is set.
        /// </summary>
        public bool Escorting => escort != null && !escort.home || arrival != null;

        /// <summary>Where the sheriff's eyes are while he talks.</summary>
        public Vector2? EscortLook => escort != null && !escort.home ? escort.look : null;

        // Where the sheriff looks when a line names a place: the trail head,
        // or above a lot's feet.
        private static Vector2 LookAt(string id)
        {
            // For the trail, looks at a point offset from the trail head.
            if (id == "trail") return Town.TrailHead + new Vector2(-1.5f, 2.2f);
            var l = Town.LotOf(id);
            // For a lot, looks 2.2 above its feet line.
            return new Vector2(l.x, l.feet + 2.2f);
        }

        // At the door, facing down the street.
        private Vector2 SheriffDoorStreet => new Vector2(Town.LotOf("sheriff").x, Town.LotOf("sheriff").feet - 1.5f);

        /// <summary>
        /// The welcome escort uses the office lines and the tour. Finishing it records that the
        /// sheriff has been met.
        /// </summary>
        private void StartSheriffWelcome()
        {
            // welcome makes UpdateEscort swap the first line and pay a paper on the second.
            escort = new Escort
            {
                office = OfficeLines, tour = Tour, welcome = true,
                done = () => { Town.SheriffMet = true; Town.Met.Add("sheriff"); },
            };
        }

        // Whatever the sheriff has to tell: a new house, the ledger, or word
        // of the next trail. True while he has something going.
        private bool SheriffNews()
        {
            // An escort already running counts as news, so nothing new is queued over it.
            if (escort != null) return true;

            // New houses come first, one per call, oldest first.
            if (Town.NewBuilt.Count > 0)
            {
                var id = Town.NewBuilt[0];
                var lot = Town.LotOf(id);
                // An entry with no lot or no lines is dropped and the call returns false. The next
                // call moves on to the following entry.
                if (lot == null || !NewHouse.TryGetValue(id, out var lines))
                {
                    Town.NewBuilt.RemoveAt(0);
                    return false;
                }
                // The tour first walks to the street at x = 80.
                var midX = 80f;
                // Stops stay 3.2 below the door row and the lot's feet.
                var streetY = SheriffDoorStreet.y - 3.2f;
                var lotY = lot.feet - 3.2f;
                // Lots left of the middle are approached from their right, others from their left.
                float side = lot.x < midX ? 1 : -1;
                var says = new (string look, string line)[lines.Length];
                // Every line but the last looks at the new house. The last has a null look, so it
                // is spoken from where the sheriff stands.
                for (var i = 0; i < lines.Length; i++) says[i] = (i < lines.Length - 1 ? id : null, lines[i]);
                var none = new (string look, string line)[0];
                // Three stops: out to the street's middle, along it to the lot's row, then beside
                // the lot, where the lines are said.
                escort = new Escort
                {
                    office = new[] { NewHouseOffice },
                    tour = new[]
                    {
                        (new Vector2(midX, streetY), none),
                        (new Vector2(midX, lotY), none),
                        (new Vector2(lot.x + side * 1.3f, lot.feet - 2f), says),
                    },
                    done = () => Town.NewBuilt.Remove(id),
                };
                // Removing the id by value in done means the house is only cleared once the tour
                // ends.
                return true;
            }

            // Shown once, and only while both LedgerSeen and FirstHunt are false.
            if (!Town.LedgerSeen && !Town.FirstHunt)
            {
                var office = new List<string>(LedgerLines);
                // Below 7 papers an extra gift line is slipped in before the last office line.
                var gift = Town.Papers < 7;
                if (gift) office.Insert(office.Count - 1, LedgerGift);
                // giftAt is the inserted line's index: with 4 base lines the list grows to 5, the
                // gift sits at index 3, and Count - 2 is 3.
                escort = new Escort
                {
                    office = office.ToArray(),
                    giftAt = gift ? office.Count - 2 : -1,
                    tour = new (Vector2, (string, string)[])[0],
                    done = () =>
                    {
                        Town.LedgerSeen = true;
                        // Ending the ledger talk opens the ledger menu.
                        Emit(Ev.TownMenu, player.pos, Vector2.zero, 0, "ledger");
                    },
                };
                return true;
            }

            // An empty tour makes UpdateEscort finish right after the office lines.
            var noTour = new (Vector2, (string, string)[])[0];
            // The secondTold stat keeps this from being told twice.
            if (Content.FirstTrailDone && Content.Stat("secondTold") == 0)
            {
                escort = new Escort { office = SecondTrailLines, tour = noTour, done = () => Content.Stats["secondTold"] = 1 };
                return true;
            }
            // Told once both trails are done. Afterwards the map menu opens.
            if (Content.FirstTrailDone && Content.SecondTrailDone && Content.Stat("finalKnown") == 0)
            {
                escort = new Escort
                {
                    office = FinalLines, tour = noTour,
                    done = () =>
                    {
                        Content.Stats["finalKnown"] = 1;
                        Emit(Ev.TownMenu, player.pos, Vector2.zero, 0, "map");
                    },
                };
                return true;
            }
            // Nothing to tell: no escort was started.
            return false;
        }

        private void Say(Vector2 at, string line)
        {
            // The sheriff's look is set 0.8 above the point he speaks from.
            escort.look = at + Vector2.up * 0.8f;
            // The talk event carries the walking sheriff's id, or 0 while he is in the office, and
            // a payload of his name and the line joined by "|".
            Emit(Ev.Talk, at, Vector2.zero, escort.who != null ? escort.who.id : 0, SheriffName + "|" + line);
        }

        // Office lines first, then the walk from stop to stop, then home.
        private void UpdateEscort()
        {
            // Phases in order: home walk, pause, office lines (step -1), tour stops, finish. Each
            // call does at most one action and sets a pause before the next.
            var es = escort;
            if (es.home)
            {
                // The escort ends once he is within about 0.22 units of his goal, or at once if
                // there is no walker. His NPC is removed then.
                if (es.who == null || (es.who.pos - es.who.to).sqrMagnitude < 0.05f)
                {
                    if (es.who != null) npcs.Remove(es.who);
                    escort = null;
                    return;
                }
                // Only his facing is set here. Moving toward to is done elsewhere.
                es.who.face = (es.who.to - es.who.pos).normalized;
                return;
            }
            if (es.wait > 0)
            {
                // DT, not a passed-in delta, runs the pause down.
                es.wait -= DT;
                return;
            }

            // step -1 marks the office phase, before he comes out.
            if (es.step == -1)
            {
                if (es.line < es.office.Length)
                {
                    // Office lines come from the sheriff NPC if one is found, otherwise from the
                    // player's spot.
                    var sheriff = npcs.Find(n => n.kind == Interact.Town && n.talk == "sheriff");
                    // On a welcome, the first line becomes OfficeNoCoin while KrellProof is false.
                    Say(sheriff != null ? sheriff.pos : player.pos, es.welcome && es.line == 0 && !Town.KrellProof ? OfficeNoCoin : es.office[es.line]);
                    // The second welcome line pays one paper, once, guarded by SheriffPaid.
                    if (es.welcome && es.line == 1 && !Town.SheriffPaid)
                    {
                        Town.SheriffPaid = true;
                        Town.Papers++;
                        Emit(Ev.Pickup, player.pos + Vector2.up * 2.2f, Vector2.zero, 2.2f, "+1 Paper Dollar", 0xFFFFE080u);
                    }
                    // The gift line tops papers up to 7. At 3 papers it gives 4 and shows "+4
                    // Paper Dollars". If the player already has 7 by then, nothing is given.
                    if (es.line == es.giftAt && Town.Papers < 7)
                    {
                        var gave = 7 - Town.Papers;
                        Town.Papers = 7;
                        Emit(Ev.Pickup, player.pos + Vector2.up * 2.2f, Vector2.zero, 2.2f, "+" + gave + (gave == 1 ? " Paper Dollar" : " Paper Dollars"), 0xFFFFE080u);
                    }
                    es.line++;
                    // Lines come 0.1 s apart.
                    es.wait = 0.1f;
                    return;
                }
                // With no tour the escort is cleared before done runs. Inside done, Escorting only
                // reads true if arrival is set.
                if (es.tour.Length == 0)
                {
                    escort = null;
                    es.done?.Invoke();
                    return;
                }

                // Out of the office: he steps into the street and you with him.
                var door = SheriffDoorStreet;
                // Leaving the office spawns a walking sheriff NPC at the door, facing down.
                es.who = new Npc
                {
                    id = NewId(), kind = Interact.Town, talk = "sheriff", pos = door, to = door, r = 0.5f,
                    sprite = Town.Get("sheriff").ownerSprite, name = SheriffName, face = Vector2.down,
                };
                npcs.Add(es.who);
                // The player is put just left of the door with no velocity or roll. The current
                // room is recomputed and the town warp cooldown set to 0.7 s.
                player.pos = door + new Vector2(-1.4f, 0.2f);
                player.vel = Vector2.zero;
                player.rollT = 0;
                curRoom = map.RoomAt(player.pos);
                townWarpCd = 0.7f;
                Emit(Ev.Warp, player.pos, Vector2.zero, 1, "sheriff");
                DogToHeel();
                // Reset for the first stop, with a 0.7 s pause before he sets off.
                es.step = 0;
                es.line = 0;
                es.walking = false;
                es.wait = 0.7f;
                es.look = null;
                return;
            }

            // After the last stop, done runs while the escort is still set. Then he heads for a
            // point 1.2 above the door and the home phase takes over.
            if (es.step >= es.tour.Length)
            {
                es.done?.Invoke();
                es.home = true;
                es.who.to = SheriffDoorStreet + Vector2.up * 1.2f;
                es.who.speed = SheriffPace;
                return;
            }

            // Each stop is a position (Item1) and the lines said there (Item2).
            var stop = es.tour[es.step];
            if (!es.walking)
            {
                es.who.to = stop.Item1;
                es.who.speed = SheriffPace;
                es.who.face = (stop.Item1 - es.who.pos).sqrMagnitude > 0.01f ? (stop.Item1 - es.who.pos).normalized : es.who.face;
                // Counts as there within about 0.14 units.
                var there = (es.who.pos - stop.Item1).sqrMagnitude < 0.02f;
                // stuck times how long he has stood at the stop waiting for the player.
                if (there) es.stuck += DT;
                else es.stuck = 0;
                // After 2.5 s waiting, the player is moved straight to the follow slot.
                if (there && es.stuck > 2.5f)
                {
                    player.pos = es.who.pos + FollowOffset;
                    player.vel = Vector2.zero;
                }
                // Once the player is within 0.6 of the follow slot, the sheriff stops and turns to
                // him. walking is set and the stop's lines begin after 0.25 s.
                if (there && (player.pos - (es.who.pos + FollowOffset)).sqrMagnitude < 0.36f)
                {
                    es.stuck = 0;
                    es.who.speed = 0;
                    es.who.face = (player.pos - es.who.pos).normalized;
                    es.walking = true;
                    es.line = 0;
                    es.wait = 0.25f;
                }
                return;
            }

            if (es.line < stop.Item2.Length)
            {
                var (look, line) = stop.Item2[es.line];
                // Say adds 0.8 upward, so 0.8 is taken off here to make the look land exactly on
                // LookAt's point.
                Say(look != null ? LookAt(look) - Vector2.up * 0.8f : es.who.pos, line);
                es.line++;
                es.wait = 0.1f;
                return;
            }
            // Next stop, after a 0.2 s pause, with the look cleared.
            es.step++;
            es.walking = false;
            es.wait = 0.2f;
            es.look = null;
        }

        // While escorted the player follows the sheriff on his own.
        private InputState EscortInput(InputState inp)
        {
            var es = escort;
            // Only the aim of the real input is kept. The player can't move himself during an
            // escort.
            var o = new InputState { aim = inp.aim };
            if (es.who == null) return o;
            var to = es.who.pos + FollowOffset - player.pos;
            var d = to.magnitude;
            // Steers toward the follow slot. Speed scales with distance up to full at 1.1 units,
            // with none inside 0.15: at 0.55 away the stick is at half.
            if (d > 0.15f) o.move = to / d * Mathf.Clamp01(d / 1.1f);
            // facing remembers the last real direction, so the aim doesn't snap when he stops.
            if (o.move.sqrMagnitude > 0.01f) es.facing = o.move.normalized;
            else if (es.walking) es.facing = (es.who.pos - player.pos).normalized;
            // Aim is placed 3 units along the facing from a point 0.5 above the player.
            o.aim = player.pos + Vector2.up * 0.5f + es.facing * 3;
            return o;
        }

        private void PopulateFinal(Room r)
        {
            // The hut lists belong to one map. They are cleared whenever a different map is
            // populated.
            if (hutsOf != map)
            {
                huts.Clear();
                hutsShut.Clear();
                hutsOf = map;
            }
            var c = r.Center;
            // Rooms of the default type become the yard. All others get the road.
            if (r.type == default)
            {
                FinalYard(r, c);
                return;
            }
            FinalRoad(r, c);
        }

        private Npc Townsman(string sprite, string name, Vector2 at, Vector2 face, string line)
        {
            // A chat NPC that stands still, since its goal is its own position. It is added to
            // npcs and returned.
            var n = new Npc { id = NewId(), kind = Interact.Chat, pos = at, to = at, r = 0.5f, sprite = sprite, name = name, talk = line, face = face };
            npcs.Add(n);
            return n;
        }

        // Up to n unowned, unlocked items, best rarity first.
        private List<ItemRef> FinalPicks(ItemKind k, int n)
        {
            // Works from tier 3 down to 0, taking random picks without repeats from each tier's
            // pool until n are found. Runs short if the pools do, and returns empty for n = 0.
            var picks = new List<ItemRef>();
            for (var tier = 3; tier >= 0 && picks.Count < n; tier--)
            {
                var rarity = (Rarity)tier;
                var pool = new List<string>();
                if (k == ItemKind.Weapon)
                {
                    // Weapons must not be starters, locked or already owned.
                    foreach (var w in Content.Weapons)
                        if (w.rarity == rarity && !w.starter && !Content.Locked(w.id) && !Owned(k, w.id)) pool.Add(w.id);
                }
                else
                {
                    // Relics must have no hero set and not be locked or owned.
                    foreach (var relic in Content.Relics)
                        if (relic.rarity == rarity && relic.hero == null && !Content.Locked(relic.id) && !Owned(k, relic.id)) pool.Add(relic.id);
                }
                while (pool.Count > 0 && picks.Count < n)
                {
                    var i = rng.Range(0, pool.Count);
                    picks.Add(new ItemRef { kind = k, id = pool[i], rarity = rarity });
                    pool.RemoveAt(i);
                }
            }
            return picks;
        }
    }
}
