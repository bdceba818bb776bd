/*
 * Advances every live bullet each tick. Each bullet is aged, steered by its kind (harpoon
 * haul-back, boomerang return, curve, acceleration, enemy seeking, player homing), then moved in
 * sub-steps while walls, props, allies, the player and enemies are tested. Enemy bullets run on
 * enemyTimeScale and can hurt, root or pull the player. Player bullets that touch an enemy go
 * through BulletHitsEnemy, which stacks weapon modifiers, calls HurtEnemy and then decides whether
 * the bullet explodes, chains, pierces or dies. HaulBack, PowderBurst, Lightning and DropTrap are
 * side effects reached from several of these paths. Bullets are only flagged dead here; none are
 * removed from the list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rogue.Sim
{
    public partial class World
    {
        void UpdateBullets(float dt)
        {
            var p = player;
            // rollGrazed stays set until the roll ends, so each roll can grant at most one graze.
            if (!p.Rolling) rollGrazed = false;
            // The player's torso is taken once per tick and used as the target for every seek,
            // return and hit test below.
            var pTorso = Torso(p);
            for (int i = 0; i < bullets.Count; i++)
            {
                var b = bullets[i]; if (b.dead) continue;
                // Enemy bullets use scaled time, e.g. dt .016 with enemyTimeScale .5 gives .008
                // for both aging and motion.
                float bdt = b.enemy ? dt * enemyTimeScale : dt;
                b.life -= bdt;
                if (b.special == WeaponSpecial.Harpoon && !b.enemy)
                {
                    // An outgoing harpoon counts down outT and starts hauling back when it reaches
                    // zero; once returning it flies at a fixed speed of 17 and disappears within
                    // 0.6 of the torso.
                    if (!b.back) { b.outT -= bdt; if (b.outT <= 0) { HaulBack(b); } }
                    else
                    {
                        var to = pTorso - b.pos;
                        if (to.magnitude < 0.6f) { b.dead = true; continue; }
                        b.vel = to.normalized * 17f;
                    }
                }
                // On expiry a player bullet may leave a trap, a cannon blast at half damage, or an
                // .8-damage blast if it is big or sureBlast; an enemy bullet may split.
                if (b.life <= 0) { b.dead = true;
                    if (b.special == WeaponSpecial.TrapShot && !b.enemy) DropTrap(b.pos);
                    if (b.special == WeaponSpecial.Cannon && !b.enemy)
                        Explode(b.pos, b.wdef != null ? b.wdef.explodeR : 2.2f, b.dmg * .5f * b.blastMul, true, false);
                    if (b.explode && !b.enemy && (b.big || b.sureBlast))
                        Explode(b.pos, b.wdef != null ? b.wdef.explodeR : 1.4f, b.dmg * .8f * b.blastMul, true, false);
                    // Stickies stay put when their time runs out
                    if (!b.enemy && b.wdef != null && b.wdef.sticks && b.special != WeaponSpecial.Boomerang)
                        Emit(Ev.Stick, b.pos, b.vel.normalized, 1f, b.proj);
                    if (b.enemy && b.split > 0) SplitShot(b);
                    continue; }
                // Groundfire: the last stretch of a shot's run lights the ground it ends on
                if (!b.enemy && b.wdef != null && b.wdef.groundFire && b.wdef.pellets > 1 && b.life - bdt <= 0
                    && rng.Chance(0.35f) && !SolidAt(b.pos))
                    hazards.Add(new Hazard { id = NewId(), kind = HazardKind.Fire, pos = b.pos, life = 1.6f, r = .4f, byPlayer = true });
                if (b.enemy && p.st.veil)
                {
                    // The veil slows only enemy bullets near the player, in squared-distance
                    // bands: within 1 unit ×.6, within 2 ×.8, within 3 ×.9. Life was already
                    // reduced with the unslowed time, so only waiting and motion are affected.
                    float d0 = (b.pos - pTorso).sqrMagnitude;
                    if (d0 < 1f) bdt *= .6f; else if (d0 < 4f) bdt *= .8f; else if (d0 < 9f) bdt *= .9f;
                }
                // A waiting bullet does not move. It counts down, may re-aim when the wait ends,
                // can still touch the player, and then skips the rest of the step.
                if (b.wait > 0)
                {
                    b.wait -= bdt;
                    // Re-aiming keeps the current speed and only points the velocity at the torso.
                    if (b.wait <= 0 && b.reaim) b.vel = (pTorso - b.pos).normalized * b.vel.magnitude;
                    // Player contact radius is .2 plus the bullet radius, the same test used for
                    // moving bullets.
                    if (b.enemy && ((b.pos - pTorso).magnitude < .2f + b.r) && !p.Invulnerable(god))
                    {
                        b.dead = true;
                        // actingE is set to the bullet's owner only for the HurtPlayer call and
                        // cleared right after.
                        if (b.root) { p.rootT = 1.1f; Emit(Ev.Root, p.pos); }
                        else { actingE = b.owner; HurtPlayer(1, b.pos, b.src); actingE = null; }
                    }
                    continue;
                }
                // Curving rotates the velocity by curve × elapsed time each tick, so a constant
                // curve traces an arc.
                if (b.curve != 0) b.vel = Rot(b.vel, b.curve * bdt);
                // Speed changes by accel per second and is clamped to 1.2–22, e.g. speed 21.9 with
                // accel 10 over .1 s gives 22, not 22.9.
                if (b.accel != 0) b.vel = b.vel.normalized * Mathf.Clamp(b.vel.magnitude + b.accel * bdt, 1.2f, 22f);
                // Enemy seeking turns the velocity at most 1.6 rad per second toward the torso.
                // The magnitude delta of 0 keeps speed unchanged.
                if (b.seekT > 0 && b.enemy) { b.seekT -= bdt; b.vel = Vector3.RotateTowards(b.vel, (pTorso - b.pos).normalized * b.vel.magnitude, 1.6f * bdt, 0); }
                if (b.special == WeaponSpecial.Boomerang)
                {
                    // A boomerang switches to returning once life drops below 1.4 × life0.
                    // Clearing hit lets the return pass strike the same enemies again.
                    if (!b.back && b.life < b.life0 * 1.4f) { b.back = true; b.throughWalls = true; b.hit?.Clear(); }
                    if (b.back)
                    {
                        // An enemy boomerang returns to the boss torso. With no boss its target is
                        // its own position, so the distance is zero and it dies on the next line.
                        var bt = b.enemy ? (boss != null ? Torso(boss, boss.def.scale) : b.pos) : pTorso;
                        var to = bt - b.pos;
                        if (to.magnitude < .5f) { b.dead = true; continue; }
                        // Life is held at least .1 so a returning boomerang cannot expire before
                        // it arrives.
                        b.vel = to.normalized * b.vel.magnitude; b.life = Mathf.Max(b.life, .1f);
                    }
                }
                if (b.homing && !b.enemy)
                {
                    // Homing only steers when an enemy is found within 7 units; the bullet's hit
                    // set is passed in as well.
                    var t = NearestEnemy(b.pos, 7f, null, b.hit);
                    if (t != null)
                    {
                        var to = Torso(t, t.def.scale) - b.pos; var want = to.normalized * b.vel.magnitude;
                        // Homing turns at b.turn radians per second toward the target torso
                        // without changing speed.
                        b.vel = Vector3.RotateTowards(b.vel, want, b.turn * bdt, 0);
                    }
                }
                float segLen = b.vel.magnitude * bdt;
                // Movement is split into steps of at most .18 units to stop fast bullets skipping
                // through thin walls or bodies. For example, speed 20 over .02 s is .4 units,
                // which gives 3 steps of about .133.
                int steps = Mathf.Max(1, Mathf.CeilToInt(segLen / .18f));
                for (int s = 0; s < steps && !b.dead; s++)
                {
                    var np = b.pos + b.vel * (bdt / steps);
                    // Wall handling is checked in this order: boomerang reverses, cannon explodes,
                    // harpoon hauls back, bouncing bullets rebound, anything else dies.
                    if (!b.throughWalls && SolidAt(np))
                    {
                        // PowderBurst fires once and clears sureBlast, so later branches in the
                        // same hit do not blast again.
                        if (b.sureBlast && (b.special == WeaponSpecial.Boomerang || b.special == WeaponSpecial.Harpoon || b.special == WeaponSpecial.Hook)) PowderBurst(b);
                        if (b.special == WeaponSpecial.Boomerang)
                        { b.back = true; b.throughWalls = true; b.hit?.Clear();
                            Emit(Ev.Ricochet, b.pos, -b.vel.normalized); break; }
                        if (b.special == WeaponSpecial.Cannon && !b.enemy)
                        { b.dead = true; Explode(b.pos, b.wdef != null ? b.wdef.explodeR : 2.2f, b.dmg * .5f * b.blastMul, true, false); break; }
                        if (b.special == WeaponSpecial.Harpoon && !b.enemy)
                        { Emit(Ev.Ricochet, b.pos, -b.vel.normalized); HaulBack(b); break; }
                        if (b.bounce > 0 && !b.sureBlast)
                        {
                            b.bounce--;
                            // Each axis is tested on its own: a wall in x flips vx, a wall in y
                            // flips vy, and a diagonal corner hit with neither flag set reverses
                            // the whole velocity.
                            bool xw = SolidAt(new Vector2(np.x, b.pos.y)), yw = SolidAt(new Vector2(b.pos.x, np.y));
                            if (xw) b.vel.x = -b.vel.x;
                            if (yw) b.vel.y = -b.vel.y;
                            if (!xw && !yw) b.vel = -b.vel;
                            // Ricochet Wand: a ball forgets who it's hurt when it rebounds
                            if (b.homing) b.hit?.Clear();
                            // Thunderbolt: a rebound rushes your mark instead of carrying on
                            if (b.wdef != null && b.wdef.homeAfterBounce)
                            {
                                b.homing = true; b.turn = 3.2f; b.life = Mathf.Max(b.life, 1.2f);
                                // Bounce damage scales dmg by bounceDmg/damage, e.g. damage 10,
                                // bounceDmg 25 turns 10 into 25. Setting big prevents it from
                                // applying again on later bounces.
                                if (b.wdef.bounceDmg > 0 && !b.big) { b.big = true; b.dmg *= b.wdef.bounceDmg / Mathf.Max(0.1f, b.wdef.damage); }
                            }
                            Emit(Ev.Ricochet, b.pos, b.vel.normalized); break;
                        }
                        // The hit event's number is 1 for enemy bullets and 0 for player bullets,
                        // and only player bullets pass their weapon id.
                        b.dead = true; Emit(Ev.Hit, b.pos, -b.vel.normalized, b.enemy ? 1 : 0, b.enemy ? null : b.wdef?.id);
                        if (!b.enemy && b.wdef != null && b.wdef.sticks) Emit(Ev.Stick, b.pos, b.vel.normalized, 0, b.proj);
                        if (b.enemy && b.split > 0) SplitShot(b);
                        if (!b.enemy && b.special == WeaponSpecial.Hook)
                        { p.pullT = .45f; p.pullTo = b.pos - b.vel.normalized * .7f; p.rollT = 0;
                            Emit(Ev.Hooked, p.pos, b.pos - p.pos); }
                        if (b.special == WeaponSpecial.TrapShot && !b.enemy) DropTrap(b.pos);
                        // Enemy explosions use a fixed radius of 1.6 and zero blast damage, and
                        // the two flags are swapped compared with player blasts.
                        if (b.explode) Explode(b.pos, b.enemy ? 1.6f : (b.wdef != null ? b.wdef.explodeR : 1.4f),
                            b.enemy ? 0 : b.dmg * .8f * b.blastMul, !b.enemy, b.enemy);
                        break;
                    }
                    // Through-wall bullets that are not returning still die in Wall tiles, checked
                    // directly on the map rather than with SolidAt.
                    if (b.throughWalls && !b.back && map.Get(Mathf.FloorToInt(np.x), Mathf.FloorToInt(np.y)) == Tile.Wall)
                    {
                        if (b.sureBlast) PowderBurst(b);
                        b.dead = true; break;
                    }
                    b.pos = np;
                    // A single-pellet groundfire shot lays a trail. The first step sets the marker
                    // .9 units past the start, then fire drops every .8 units travelled.
                    if (!b.enemy && b.wdef != null && b.wdef.groundFire && b.wdef.pellets == 1)
                    {
                        if (!b.trailOn) { b.trailOn = true; b.trailAt = b.start + b.vel.normalized * .9f; }
                        // The dot product keeps the trail dropping only once the bullet is ahead
                        // of the marker along its heading.
                        if (Vector2.Dot(b.pos - b.trailAt, b.vel) > 0f && (b.pos - b.trailAt).sqrMagnitude >= .8f * .8f)
                        {
                            b.trailAt = b.pos;
                            // Fire lands half a unit below the bullet and is skipped on solid, pit
                            // or wet ground.
                            var gp = b.pos + Vector2.down * .5f;
                            if (!SolidAt(gp) && !IsPit(Mathf.FloorToInt(gp.x), Mathf.FloorToInt(gp.y)) && !Wet(gp))
                                hazards.Add(new Hazard { id = NewId(), kind = HazardKind.Fire, pos = gp, life = 1.5f, r = .4f,
                                    byPlayer = true, own = true });
                        }
                    }
                    // Props are tested at half the bullet radius.
                    var prop = PropAt(b.pos, b.r * .5f);
                    // A boomerang or cannon destroys a destructible prop outright with 999 damage.
                    // An indestructible prop sets off the cannon or turns the boomerang back.
                    if (prop != null && !b.throughWalls && !b.enemy && (b.special == WeaponSpecial.Boomerang || b.special == WeaponSpecial.Cannon))
                    { if (b.sureBlast && b.special == WeaponSpecial.Boomerang) PowderBurst(b);
                        if (prop.destructible) { DamageProp(prop, 999); }
                        else
                        {
                            if (b.special == WeaponSpecial.Cannon) { b.dead = true; Explode(b.pos, b.wdef != null ? b.wdef.explodeR : 2.2f, b.dmg * .5f * b.blastMul, true, false); break; }
                            b.back = true; b.throughWalls = true; b.hit?.Clear();
                        }
                    }
                    else if (prop != null && !b.throughWalls)
                    {
                        // Harpoon flying back home goes over cover so it can come in at you
                        if (!(b.special == WeaponSpecial.Harpoon && b.back))
                        // the shooter's own bullet strikes the cover on its muzzle side, so cover only saves the thing behind it
                        if (b.enemy || !BodyInTheWay(b))
                        {
                            // Enemy bullets deal 1 to the prop and player bullets their own
                            // damage. A harpoon then bursts and hauls back instead of dying.
                            DamageProp(prop, b.enemy ? 1 : b.dmg);
                            if (b.special == WeaponSpecial.Harpoon && !b.enemy) { PowderBurst(b); HaulBack(b); break; }
                            // Hit event kind 2 marks a prop impact.
                            b.dead = true; Emit(Ev.Hit, b.pos, -b.vel.normalized, 2);
                            if (!b.enemy && b.wdef != null && b.wdef.sticks) Emit(Ev.Stick, b.pos, b.vel.normalized, 0, b.proj);
                            if (b.explode) Explode(b.pos, b.enemy ? 1.6f : (b.wdef != null ? b.wdef.explodeR : 1.4f),
                                b.enemy ? 0 : b.dmg * .8f * b.blastMul, !b.enemy, b.enemy);
                            break;
                        }
                    }
                    // Enemy bullets test allies first, then the glove catch, the graze, and
                    // finally player contact.
                    if (b.enemy)
                    {
                        float pd = (b.pos - pTorso).magnitude;
                        foreach (var al in allies)
                        {
                            // Dead, downed, mounted, immortal, spawning or recently hit allies
                            // cannot be struck.
                            if (al.dead || al.down || al.mounted || !al.mortal || al.spawnT > 0 || al.hitCd > 0) continue;
                            // A through bullet survives an ally hit, but the loop still stops
                            // after the first ally struck this step.
                            if ((b.pos - Torso(al)).magnitude < al.r + b.r + .1f) { HurtAlly(al, b.hurt, b.pos); b.dead = !b.through; break; }
                        }
                        if (b.dead) break;
                        // Glove: catch the bob's ball mid-roll and turn it around, hot
                        if (p.Rolling && p.st.glove && pd < 0.8f && Vector2.Dot(p.rollDir, b.vel) < 0)
                        {
                            // The glove turns the bullet into a player shot at least 14 fast or
                            // 1.4× its speed, e.g. 8 becomes 14 and 12 becomes 16.8. Its damage is
                            // 6 + 3 × floor.
                            b.enemy = false; b.vel = -b.vel.normalized * Mathf.Max(14f, b.vel.magnitude * 1.4f);
                            b.dmg = 6 + run.floor * 3; b.golden = true;
                            // Enemy-only behaviours are cleared and hit set to null, so from the
                            // next tick the bullet uses the player-bullet enemy loop against
                            // anyone.
                            b.life = Mathf.Max(b.life, 1.5f); b.hit = null; b.seekT = 0; b.curve = 0; b.accel = 0; b.split = 0;
                            b.root = false; b.pull = false; b.r = 0.12f;
                            Emit(Ev.Ricochet, b.pos, b.vel.normalized, 1f);
                            break;
                        }
                        // A graze needs a roll passing within .6 units, and happens once per roll.
                        if (p.Rolling && pd < .6f && !rollGrazed)
                        {
                            rollGrazed = true;
                            if (p.st.stranger)
                            {
                                p.strangerShots = 3;
                                var sw = p.W;
                                // The Stranger refills the magazine: a reload is finished, an
                                // infinite weapon is filled to Cap, otherwise min(Cap − mag, ammo)
                                // is moved, e.g. Cap 6, mag 2, ammo 3 moves 3.
                                if (p.reloading) FinishReload();
                                else if (sw.Infinite) sw.mag = sw.Cap;
                                else { int f = Mathf.Min(sw.Cap - sw.mag, sw.ammo); sw.mag += f; sw.ammo -= f; }
                                Emit(Ev.Graze, p.pos, default, 0, "The Stranger");
                            }
                        }
                        // A pull shot drags the player to 1.5 units from the boss on the
                        // boss-to-player line, falling back to straight down when the two nearly
                        // overlap.
                        if ((pd < .2f + b.r) && !p.Invulnerable(god))
                        {
                            if (b.pull && boss != null)
                            {
                                var c = boss.pos; var dir = (p.pos - c).sqrMagnitude > .01f ? (p.pos - c).normalized : Vector2.down;
                                p.pullT = .32f; p.pullTo = c + dir * 1.5f; p.rollT = 0; Emit(Ev.Hooked, c, p.pos - c, 1);
                            }
                            else if (b.root) { p.rootT = 1.1f; Emit(Ev.Root, p.pos); }
                            else { actingE = b.owner; HurtPlayer(b.hurt, b.pos - b.vel.normalized, b.src); actingE = null; }
                            b.dead = true; break;
                        }
                    }
                    else foreach (var e in enemies)
                    {
                        // Dead or spawning enemies, and ones this bullet has already hit, are
                        // skipped.
                        if (e.dead || e.spawnT > 0) continue; if (b.hit != null && b.hit.Contains(e)) continue;
                        // Enemy hit radius is e.r plus b.r plus a .12 margin.
                        if ((b.pos - Torso(e, e.def.scale)).magnitude < e.r + b.r + .12f)
                        {
                            BulletHitsEnemy(b, e);
                            // Piercing or chaining leaves the bullet alive, so the same step goes
                            // on to test the remaining enemies.
                            if (b.dead) break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// HaulBack runs once per bullet: it sets return mode, 3 s of life and zero damage, and
        /// reels in every enemy in its hit set except dead ones, bosses and the miniBoss.
        /// </summary>
        void HaulBack(Bullet b)
        {
            if (b.back) return;
            b.back = true; b.throughWalls = true; b.life = 3f; b.dmg = 0;
            if (b.hit != null) foreach (var e in b.hit)
            {
                if (e.dead || e.def.boss || e == miniBoss) continue;
                e.reelT = .9f; e.stun = Mathf.Max(e.stun, 1.3f); e.vel = Vector2.zero; e.telegraph = false;
                Emit(Ev.Hooked, player.pos, e.pos - player.pos);
            }
        }

        /// <summary>
        /// PowderBurst only works for player sureBlast bullets, and clears explode too so no second
        /// blast follows. blastMul is floored at 1.
        /// </summary>
        void PowderBurst(Bullet b)
        {
            if (!b.sureBlast || b.enemy) return; b.sureBlast = false; b.explode = false;
            Explode(b.pos, b.wdef != null ? b.wdef.explodeR : 1.4f, b.dmg * .8f * Mathf.Max(1, b.blastMul), true, false);
        }

        /// <summary>
        /// Applies one player bullet's hit to an enemy, then decides the bullet's fate from its
        /// specials and counters.
        /// </summary>
        void BulletHitsEnemy(Bullet b, Enemy e)
        {
            // A returning harpoon passes through enemies without effect.
            if (b.special == WeaponSpecial.Harpoon && b.back) return;
            (b.hit ??= new()).Add(e);
            // Base damage is scaled by the boss damage stat for bosses and by PlayerHitBonus.
            float dmg = b.dmg * (e.def.boss ? player.st.bossDmg : 1f) * PlayerHitBonus(e);
            var wd = b.wdef; float knock = b.knock;
            if (wd != null)
            {
                // Damage grows with distance from the start, up to double at full range, e.g. 5
                // units of a 10-unit range gives ×1.5.
                if (wd.farGrow) dmg *= 1f + Mathf.Clamp01((b.pos - b.start).magnitude / Mathf.Max(1f, wd.range));   // Hanging Judge: heavier the farther it has gone
                // The distance checked is from the player to the enemy, not from the bullet.
                if (wd.closePunch) { var gc = e.pos - player.pos; if (gc.magnitude < 3f) { dmg *= 1.6f; knock *= 2f; } } // Minties: a cut round at close range
                // A negative bossCrit turns off the crit roll for this weapon and leaves b.crit as
                // it already was.
                if (wd.bossCrit >= 0f && (b.sureCrit || rng.Chance(player.st.crit + (e.def.boss ? wd.bossCrit : wd.critBonus))))
                { b.crit = true; dmg *= player.st.critMult; }
                else if (wd.bossCrit >= 0f) b.crit = false;
                // Overture: a ring goes up at the third strike, and lands big
                if (wd.bell) { if (++e.bellHits % 3 == 0) { knock += 11f; Emit(Ev.Text, Torso(e, e.def.scale) + Vector2.up * .8f, default, .7f, "DING!", 0xFFFFE070u); } }
            }
            // Back Porch "Measured for the box": a shot that leaves a mark under a quarter of the bar ends the man
            if (wd != null && wd.executeLow && e.hp - dmg < e.maxHp * .25f)
            {
                // Bosses take triple damage instead of an execute. Others get hp + 1, enough to
                // take hp below zero.
                if (e.def.boss) dmg *= 3f;
                else { dmg = e.hp + 1f; Emit(Ev.Text, Torso(e, e.def.scale) + Vector2.up * .8f, default, .9f, "Measured for the box", 0xFFD0D0D0u); }
            }
            // Verdictum PIN: a ball that lands where the man can't go takes him off his feet
            if (wd != null && wd.pin && !e.def.boss)
            {
                // The probe point is 1.2 units past the enemy along the bullet's heading.
                var bp = e.pos + b.vel.normalized * 1.2f;
                if (SolidAt(bp) || CircleBlocked(bp, e.r, true, false)) { dmg *= 1.5f; e.stun = Mathf.Max(e.stun, 1.5f); e.telegraph = false; Emit(Ev.Text, Torso(e, e.def.scale) + Vector2.up * .8f, default, .8f, "Pinned!", 0xFFE0C090u); }
            }
            HurtEnemy(e, dmg, b.vel.normalized * knock, b.crit, b);
            if (b.sureBlast && (b.special == WeaponSpecial.Boomerang || b.special == WeaponSpecial.Harpoon || b.special == WeaponSpecial.Hook || b.special == WeaponSpecial.TrapShot))
                PowderBurst(b);
            if (e.dead && b.special == WeaponSpecial.Cannon) Emit(Ev.Gib, Torso(e, e.def.scale), b.vel.normalized, e.def.scale);
            // Lightning sends half of this hit's final damage to each other visible room enemy.
            if (wd != null && wd.lightning) Lightning(e, dmg * .5f);
            if (wd != null && !e.dead)
            {
                // Trip cannot affect bosses or the miniBoss.
                if (wd.trip > 0 && !e.def.boss && e != miniBoss)
                {
                    e.tripT = wd.trip; e.stun = Mathf.Max(e.stun, wd.trip); e.telegraph = false;
                    Emit(Ev.Wrap, e.pos, b.vel.normalized, wd.trip);
                }
                if (wd.slowPoison > 0) { e.slowT = wd.slowPoison; e.slowK = .4f; }
                if (wd.poisonHop > 0)  // that Nunchaku stroke jumps to the next man close by
                {
                    // Poison hops from the latest victim to the nearest new enemy within 4.5, e.g.
                    // poisonHop 2 goes e → A → B, stopping early when none is found.
                    var had = new HashSet<Enemy> { e }; var cur = e;
                    for (int j = 0; j < wd.poisonHop; j++)
                    {
                        var hop = NearestEnemy(cur.pos, 4.5f, cur, had); if (hop == null) break;
                        had.Add(hop); hop.poison = 3; hop.slowT = wd.slowPoison; hop.slowK = .4f;
                        Emit(Ev.Venom, Torso(cur, cur.def.scale), Torso(hop, hop.def.scale) - Torso(cur, cur.def.scale));
                        cur = hop;
                    }
                }
            }
            OnHitEffects(e, true);
            // Splinter fires at most once per bullet, since frag is set first.
            if (player.st.frag2 && !b.frag && b.proj != "judgement" && b.special != WeaponSpecial.Harpoon && b.special != WeaponSpecial.Hook
                && b.special != WeaponSpecial.Boomerang && b.special != WeaponSpecial.Cannon)
            { b.frag = true; Splinter(b, e); }

            // The trap bite adds 15 damage. If that kills, the bullet dies and the rest is
            // skipped.
            if (b.special == WeaponSpecial.TrapShot && !e.dead)
            {
                HurtEnemy(e, 15f, default, false, null);
                if (!e.dead && !e.def.boss) { e.stun = Mathf.Max(e.stun, 1.5f); e.telegraph = false; }
                Emit(Ev.Bite, e.pos, default, 0, "trap");
                if (e.dead) { b.dead = true; return; }
            }
            if (b.special == WeaponSpecial.Hook && !e.dead)
            {
                if (!e.def.boss && e != miniBoss) { e.reelT = .55f; e.stun = Mathf.Max(e.stun, 1.3f); e.vel = Vector2.zero; e.telegraph = false; }
                e.brand = Mathf.Max(e.brand, 4f);
                Emit(Ev.Hooked, player.pos, e.pos - player.pos);
            }
            if (b.burns) e.burn = Mathf.Max(e.burn, 2.5f);
            // A cannon ball always ends on its first enemy with a half-damage blast.
            if (b.special == WeaponSpecial.Cannon)
            {
                b.dead = true;
                Explode(b.pos, wd != null ? wd.explodeR : 2.2f, b.dmg * .5f * b.blastMul, true, false);
                return;
            }
            if (b.special == WeaponSpecial.Harpoon)
            {
                // A harpoon that hits travels only about 1.6 more units before returning, e.g. at
                // speed 16 outT becomes .1 s.
                b.outT = Mathf.Min(b.outT, 1.6f / Mathf.Max(1, b.vel.magnitude));
                return;
            }
            if (b.poison > 0) e.poison = 3;
            if (b.stun > 0 && !e.def.boss) { e.stun = Mathf.Max(e.stun, b.stun); e.telegraph = false; }
            if (b.slam && !e.def.boss) { e.slamT = .5f; e.slamDmg = b.dmg; }
            // The bullet's fate is settled in this order: explode, chain, pierce, otherwise die.
            if (b.explode) { Explode(b.pos, wd != null ? wd.explodeR : 1.4f, b.dmg * .8f * b.blastMul, true, false); b.dead = true; }
            else if (b.chain > 0)
            {
                b.chain--;
                // A Widowmaker drops to a third of its damage and goes through walls when its
                // chain reaches 2, and searches 60 units instead of 9.
                if (b.special == WeaponSpecial.Widowmaker && b.chain == 2) { b.dmg /= 3f; b.throughWalls = true; }
                var next = NearestEnemy(b.pos, b.special == WeaponSpecial.Widowmaker ? 60 : 9, e, b.hit);
                if (next != null)
                {
                    if (b.special == WeaponSpecial.Widowmaker) b.homing = true;
                    // Re-aiming resets life to 1.2 s so the jump can reach its target.
                    b.vel = (Torso(next, next.def.scale) - b.pos).normalized * b.vel.magnitude; b.life = 1.2f;
                    Emit(Ev.Ricochet, b.pos, b.vel.normalized, 1f);
                }
                else b.dead = true;
            }
            else if (b.pierce > 0) b.pierce--;
            else b.dead = true;
        }

        /// <summary>
        /// Deals chain damage to every other visible room enemy, briefly stunning non-bosses.
        /// </summary>
        void Lightning(Enemy from, float dmg)
        {
            foreach (var e in RoomEnemies())
            {
                if (e == from || e.hidden) continue;
                Emit(Ev.Arc, Torso(from, from.def.scale), Torso(e, e.def.scale) - Torso(from, from.def.scale));
                // Only the stun is conditional. dmgKind is set to "arc" for every target so the
                // hurt event carries it, then cleared.
                if (!e.def.boss) e.stun = Mathf.Max(e.stun, .1f); dmgKind = "arc";
                HurtEnemy(e, dmg, default); dmgKind = null;
            }
        }

        void DropTrap(Vector2 at)
        {
            // No trap is placed on solid ground or within .5 units (.25 squared) of an existing
            // trap. Traps last 20 s.
            if (SolidAt(at)) return;
            foreach (var h in hazards) if (h.kind == HazardKind.Trap && (h.pos - at).sqrMagnitude < .25f) return;
            hazards.Add(new Hazard { id = NewId(), kind = HazardKind.Trap, pos = at, r = .4f, byPlayer = true, life = 20 });
        }

        /// <summary>
        /// Applies damage after multipliers and boss phase gates, then knockback, the hurt event
        /// and death.
        /// </summary>
        public void HurtEnemy(Enemy e, float dmg, Vector2 knock, bool crit = false, Bullet src = null)
        {
            if (e.dead || e.spawnT > 0 || e.hidden) return;
            if (oneShot) dmg = 99999f;
            // Brand and mark stack, e.g. 10 on a branded, marked non-boss becomes 28.
            if (e.brand > 0) dmg *= 1.4f;
            if (e.marked) dmg *= e.def.boss ? 1.25f : 2f;
            if (e.def.boss)
            {
                if (e.transT > 0) return;
                // This boss ignores hits while voss is rolling.
                if (e == boss && voss != null) { if (voss.rollT > 0) return; VossHit(e); }
                // Boss phases break at 2/3 and 1/3 of max hp, e.g. maxHp 300 at phase 0 gives 200.
                // A hit that crosses the threshold is capped at it and starts the next phase;
                // phase 2 has no cap.
                float next = e.maxHp * (2 - e.phase) / 3f;
                if (e.phase < 2 && e.hp - dmg <= next) { e.hp = next; e.flash = .09f; Emit(Ev.EnemyHurt, Torso(e, e.def.scale), knock.normalized, dmg, crit ? "crit" : dmgKind); BeginPhase(e); return; }
            }
            // Knockback is multiplied by 2.2 and only moves non-boss, non-shopkeeper enemies.
            e.hp -= dmg; e.flash = .09f; if (!e.def.boss && e.def.brain != Brain.Shopkeeper) e.vel += knock * 2.2f;
            Emit(Ev.EnemyHurt, Torso(e, e.def.scale), knock.normalized, dmg, crit ? "crit" : dmgKind);
            // The bullet is passed to Kill as the source.
            if (e.hp <= 0) Kill(e, src);
        }
    }
}
