/*
 * Queues delayed boss attacks (falling rocks, fire drops, slams and growing shockwaves) in the
 * falling and shocks lists, announcing each with an event when it is queued. UpdateBossFx counts
 * these down each tick and resolves them against the player and nearby enemies. UpdateCannons does
 * the same for queued cannon shots, firing only while a boss exists. MeleeArc and Tele act at
 * once: one resolves a swing, the other flags a windup on the enemy.
 */
using UnityEngine;

namespace Rogue.Sim
{
    public partial class World
    {
        void DropRock(Vector2 at, float delay)
        {
            falling.Add(new Falling { pos = at, t = delay });
            Emit(Ev.Target, at, default, delay);                       // it lands on a point, not at anyone's feet — so say where it'll be
        }

        /// <summary>
        /// With warn at 0 the shock event goes out now and UpdateBossFx grows the ring from the
        /// first tick; otherwise that event is emitted when the wait runs out.
        /// </summary>
        void Shockwave(Vector2 at, float max, float speed, float warn = 1.3f)
        {
            shocks.Add(new Shock { pos = at, r = 0.6f, speed = speed, max = max, wait = warn });
            if (warn > 0) Emit(Ev.SpawnMark, at, default, warn);   // mark where it starts before it goes
            else Emit(Ev.Shock, at, new Vector2(speed, 0), max);
        }

        // a melee swing from the enemy: announced as an arc (a full spin when halfAngle >= 179),
        // then checked against the player. Returns whether it hit, for whoever follows it up.
        bool MeleeArc(Enemy e, Vector2 dir, float reach, float halfAngle)
        {
            Emit(Ev.Maul, e.pos + Vector2.up * 0.4f, dir, reach, halfAngle >= 179f ? "spin" : null);
            Vector2 to = player.pos - e.pos;
            // Reach gets 0.3 of slack, and a spin skips the angle test, so reach 2 hits anywhere
            // within 2.3.
            if (to.magnitude > reach + 0.3f || (halfAngle < 179f && Vector2.Angle(to, dir) > halfAngle)) return false;
            HurtPlayer(1, e.pos, null);
            return true;
        }

        void UpdateBossFx(float dt)
        {
            // Walking backwards lets RemoveAt drop a finished entry without skipping the next one.
            for (int i = falling.Count - 1; i >= 0; i--)
            {
                var f = falling[i]; f.t -= dt;
                if (f.t > 0) continue;
                falling.RemoveAt(i);
                if (f.fire)
                {
                    hazards.Add(new Hazard { id = NewId(), kind = HazardKind.Fire, pos = f.pos, life = 3.2f, r = 0.5f });
                    Emit(Ev.Fire, f.pos);
                }
                else if (f.ring > 0)   // a slam: a hit on the spot, then a ring of bullets out of it
                {
                    Emit(Ev.Hit, f.pos, Vector2.up, 1f);
                    // Spokes are evenly spaced from a 22.5° offset: a ring of 4 leaves at 22.5,
                    // 112.5, 202.5 and 292.5 degrees.
                    if ((player.pos - f.pos).magnitude < 0.75f) HurtPlayer(1, f.pos + Vector2.up, boss?.def.id);
                    // spokes
                    for (int k = 0; k < f.ring; k++)
                        FireBullet(f.pos + Vector2.up * 0.3f, Rot(Vector2.right, k * 360f / f.ring + 22.5f), 4.2f, 1f, true, 3f);
                }
                else
                {
                    Emit(Ev.RockFall, f.pos);
                    if ((player.pos - f.pos).magnitude < 0.95f) HurtPlayer(1, f.pos + Vector2.up, boss != null ? boss.def.id : "rockfall");
                    foreach (Enemy o in enemies)   // and on anything else under it
                    {
                        // Only grounded, non-boss enemies that have finished spawning take the 12
                        // damage.
                        if (!o.dead && !o.def.boss && !o.def.flying && o.spawnT <= 0 && (o.pos - f.pos).magnitude < 0.95f) HurtEnemy(o, 12, Vector2.zero, false);
                    }
                }
            }
            for (int i = shocks.Count - 1; i >= 0; i--)
            {
                var s = shocks[i];
                // The ring doesn't grow while waiting; growth starts the tick after the wait
                // crosses zero.
                if (s.wait > 0) { s.wait -= dt; if (s.wait <= 0) Emit(Ev.Shock, s.pos, new Vector2(s.speed, 0), s.max); continue; }
                s.r += s.speed * dt;
                // Only a band 0.38 either side of the wavefront hurts, so standing well inside or
                // outside it is safe, and s.hit limits each shock to one hit.
                if (!s.hit && Mathf.Abs((player.pos - s.pos).magnitude - s.r) < 0.38f && !player.Invulnerable(god))
                { s.hit = true; HurtPlayer(1, s.pos, boss?.def.id); }
                // Removal comes after the hit test, so the final step can still land.
                if (s.r >= s.max) shocks.RemoveAt(i);
            }
        }

        void UpdateCannons(float dt)
        {
            for (int i = cannonShots.Count - 1; i >= 0; i--)
            {
                var c = cannonShots[i]; c.t -= dt;
                if (c.t > 0) continue;
                cannonShots.RemoveAt(i);
                if (boss != null)
                {
                    var b = FireBullet(c.at, c.dir, 13f, 1f, true, 4f);
                    b.proj = "cannonball"; b.r = 0.38f; b.explode = true;
                    Emit(Ev.EnemyShot, c.at, c.dir, 1f, "cannon");
                }
            }
        }

        // windup before an attack
        void Tele(Enemy e, float time, bool line = false)
        {
            e.telegraph = true;
            e.flash = 0.12f;
            e.teleLine = line;
            // The length argument carries the windup time only for line telegraphs, 0 otherwise.
            Emit(Ev.Telegraph, Torso(e, e.def.scale), e.aim, line ? time : 0f);
        }
    }
}
