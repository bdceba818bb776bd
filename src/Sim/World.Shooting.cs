/*
 * Resolves the player's weapon use inside the world simulation. Shoot sets the fire cooldown,
 * spends ammo and multiplies many buffs into one damage factor. It then sends trap weapons to
 * SetTrap, sends hand-to-hand weapons to Slash, or spawns and configures one bullet per projectile
 * through FireBullet. Slash handles a melee swing against enemies, enemy bullets and destructible
 * props. DrawCard, HandName and CallHand collect cards on the player and pay out when five are
 * held, and Rodeo steers the player as a charging bull each tick. The world fields critNow and
 * derbyFx are set by Shoot for one shot, read by Slash and OnHitEffects, and zeroed before Shoot
 * returns from the melee or bullet path.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rogue.Sim
{
    public partial class World
    {
        void Shoot(WeaponInst w, float ch = 0f)
        {
            var p = player;
            var d = w.def;
            var st = p.st;
            // Rate buffs multiply together, and heat adds a quarter per unit. For example, tonic
            // and kepi both active give 1.3 × 1.5 = 1.95 times the base rate. The cooldown below
            // divides by rate, so a higher rate means a shorter wait.
            float rate = st.rate * (st.bloodPoncho && p.hp <= 4 ? 1.5f : 1f) * (p.tonicT > 0 ? 1.3f : 1f) * (p.kepiT > 0 ? 1.5f : 1f) * (p.killRateT > 0 ? 1.3f : 1f) * (p.calmT > 0 ? 1.3f : 1f) * (1 + p.heatT / 4f);
            float iv = d.interval;
            // Mathf.Lerp clamps its t, so the interval runs from 0.22 at zero spin to 0.035 at
            // full spin.
            if (d.special == WeaponSpecial.Gatling) iv = Mathf.Lerp(0.22f, 0.035f, p.gatlingSpin);
            // Reads the magazine before this shot's decrement. With d.mag 10 and w.mag 5, t is 0.5
            // and the interval is 0.64 of base; an empty magazine gives 0.28 of base.
            if (d.special == WeaponSpecial.Ramp) iv = Mathf.Lerp(d.interval, d.interval * 0.28f, 1f - (float)w.mag / d.mag);
            p.fireCd = iv / rate;
            // ch is the charge fraction; at 0.99 or more the shot counts as fully charged.
            bool full = ch >= 0.99f;
            bool thrown = d.hold == HoldMode.Throw && full;
            bool split = d.hold == HoldMode.Both && full;
            // Both flags are taken before the decrement below, so first-shot and last-round
            // bonuses see the magazine as it was before firing.
            bool wasFull = w.mag >= w.Cap;
            bool lastShot = w.mag == 1;
            if (!d.HandToHand) w.mag--;
            w.shots++;
            run.shotsFired++;
            ShopShot();

            // Trap shots have already paid ammo and counted the shot, but skip all damage maths
            // here; SetTrap computes its own bite.
            if (d.special == WeaponSpecial.TrapShot)
            {
                SetTrap(w);
                return;
            }

            // dmg is a multiplier, not final damage. Each bullet later deals weapon damage × dmg,
            // and Slash receives d.damage × dmg.
            float dmg = st.dmg * w.forge * (1 + 0.05f * p.bounty) * (1 + 0.25f * p.apronStacks) * (st.bloodPoncho && p.hp <= 4 ? 1.5f : 1f) * (p.perfectBuff ? 1.25f : 1f) * (st.peso && p.gold >= 100 ? 1.25f : 1f) * (st.tinStar && d.handgun ? 1.3f : 1f) * (st.devil ? 2 : 1);
            bool gold = p.strangerShots > 0;
            if (gold) { dmg *= 3; p.strangerShots--; }
            int pellets = d.pellets;
            int bonus = st.extraPellets;
            float spread = d.spread;
            bool golden75 = false;
            int chain = 0;
            // w.shots has already been incremented, so every fifth shot fires a five-pellet
            // grapeshot at 18 spread and 60% damage.
            if (d.special == WeaponSpecial.LeMat && w.shots % 5 == 0) { pellets = 5; spread = 18; dmg *= 0.6f; 
                Emit(Ev.Text, p.pos + Vector2.up * 1.4f, Vector2.zero, 1, "Grapeshot!", 0xFFFFE0A0); }
            // On the first shot from a full magazine or on the last round, the shot does triple
            // damage, turns golden and chains three times.
            if (d.special == WeaponSpecial.Widowmaker && (wasFull || lastShot)) { golden75 = true; chain = 3; dmg *= 3; }
            // DrawCard returns a factor between 0.55 and 1.45, depending on the card's rank.
            if (d.special == WeaponSpecial.DeadMansHand) dmg *= DrawCard();
            // Scales damage by half the roll, so a roll of 2 keeps the damage unchanged.
            if (d.special == WeaponSpecial.LadyLuck) { int die = rng.Range(1, 7); dmg *= die * 0.5f; Emit(Ev.Dice, p.pos, Vector2.zero, die); }
            if (split) { pellets = 2; w.mag = 0; }
            // w.mag is already one lower here, so the volley is capped at the rounds that were
            // left. Example: 3 rounds before the shot, a roll of 4 gives min(4, 3) = 3 pellets,
            // and perBullet removes the 2 extra rounds, leaving 0.
            if (d.randomVolley) { pellets = Mathf.Min(rng.Range(1, 5), w.mag + 1); if (d.perBullet) w.mag -= pellets - 1; }
            // Fires two barrels only if a round is left after the decrement; with one round in the
            // magazine, pellets becomes 1.
            if (d.bothBarrels) { pellets = Mathf.Min(2, w.mag + 1); w.mag -= pellets - 1; spread = 2.5f; }
            float damage = d.damage, speed = d.speed, range = d.range;
            if (d.hold == HoldMode.Draw || d.hold == HoldMode.Must)
            {
                // A partial draw moves damage from base toward the larger of base and 0.75 ×
                // charged. For example, damage 10, chargedDmg 20 and ch 0.5 give Lerp(10, 15, 0.5)
                // = 12.5, while a full draw gives 20.
                damage = full ? (d.chargedDmg > 0 ? d.chargedDmg : d.damage) : Mathf.Lerp(d.damage, Mathf.Max(d.damage, d.chargedDmg * 0.75f), ch);
                if (d.chargedSpeed > 0) speed = full ? d.chargedSpeed : Mathf.Lerp(d.speed, d.chargedSpeed, ch * 0.6f);
                spread = full ? 0 : d.spread * (1 - ch * 0.8f);
            }
            // Throws use the charged stats with no spread; a pickaxe thrown by a Melee weapon
            // reaches 8.5, any other throw reaches 9.
            if (thrown) { damage = d.chargedDmg; speed = d.chargedSpeed; range = d.special == WeaponSpecial.Melee && d.proj == "pickaxe" ? 8.5f : 9; spread = 0; }
            if (split) damage = d.chargedDmg;
            // A full magazine also forces a crit for firstCrit weapons in the bullet loop.
            if (d.firstCrit && wasFull) damage = d.firstDmg;
            if (d.id == "coyotebow" && full) { pellets = 3; spread = 8; }
            if (d.parallel) { pellets = 2; spread = 0; }
            if (p.lastBulletBuff) { dmg *= 2; p.lastBulletBuff = false; }
            bool steady = st.steady || p.calmT > 0;
            // Steady aim halves the spread of multi-projectile volleys and removes it for single
            // shots; the loop also drops its ±3 jitter.
            if (steady) spread = pellets + bonus > 1 ? spread * 0.5f : 0;
            // The ambush is used up by this shot, and the stillness timer restarts.
            if (st.gator && p.ambush) { dmg *= 3; p.ambush = false; p.stillT = 0; Emit(Ev.Text, p.pos + Vector2.up * 1.8f, Vector2.zero, 0.8f, "Ambush!", 0xFFB8E0A0); }
            if (p.rollBuff) { dmg *= 1.3f; p.rollBuff = false; }
            if (st.fullHpDmg && p.hp >= p.maxHp) dmg *= 1.25f;
            bool melee = d.special == WeaponSpecial.Sabre || d.special == WeaponSpecial.Melee || d.special == WeaponSpecial.Knives || d.special == WeaponSpecial.Boomerang;
            if (st.whet && melee) dmg *= 1.5f;
            if (st.fullDraw && full) dmg *= 1.25f;
            // critNow is extra crit chance for this shot only; a ready quiet shot adds 0.4 and is
            // used up.
            critNow = 0;
            if (p.quietReady) { critNow = 0.4f; p.quietReady = false; }
            // Every fifth shot has an even chance of derbyFx 1, which makes bullets burn, or 2,
            // which gives full poison. OnHitEffects reads the same value on melee hits.
            derbyFx = st.derby && w.shots % 5 == 0 ? (rng.Chance(0.5f) ? 1 : 2) : 0;

            // Flipping p.swing sets which side Slash drags enemies toward. The per-shot fields are
            // cleared after the swing because this path returns early.
            if (d.HandToHand && !thrown)
            {
                p.swing = -p.swing;
                Slash(w, d.damage * dmg);
                derbyFx = 0; critNow = 0;
                return;
            }
            // Bonus projectiles are added only after the melee branch, so twin chance never
            // affects swings.
            if (st.twinChance > 0 && rng.Chance(st.twinChance)) bonus++;
            bool explodes = d.special == WeaponSpecial.Explosive || (d.id == "dynabow" && full);
            bool clip1 = w.Cap == 1;
            // Incendiary is primed on single-round weapons, on the first shot of a full magazine,
            // or on the last round. powderReady is cleared on every bullet shot, whether or not it
            // was used.
            bool incReady = st.incendiary && (clip1 || wasFull || lastShot);
            bool powReady = st.powder && (p.powderReady || clip1);
            p.powderReady = false;
            bool blastCap = explodes || incReady || powReady;
            // Only explosive or cannon weapons scale their blast: incendiary doubles it, powder
            // triples it, and both together give 6×.
            float blastMul = (explodes || d.special == WeaponSpecial.Cannon) ? (incReady ? 2f : 1f) * (powReady ? 3f : 1f) : 1f;
            var origin = p.pos + Vector2.up * 0.5f + p.aim * 0.55f;
            // Indices from pellets upward are the bonus projectiles.
            int count = pellets + bonus;
            for (int i = 0; i < count; i++)
            {
                bool extra = i >= pellets;
                // Several projectiles fan out evenly from -spread to +spread; with count 3 and
                // spread 10 the offsets are -10, 0 and 10, plus jitter unless steady. A single
                // projectile takes a random offset within ±spread.
                float off = count > 1 ? Mathf.Lerp(-spread, spread, count == 1 ? 0.5f : (float)i / (count - 1)) + (steady ? 0 : rng.Range(-3f, 3f)) : rng.Range(-spread, spread);
                var dir = Rot(p.aim, off);
                bool para = d.parallel || split;
                // Parallel and split shots keep one shared heading and only take a random offset
                // from the weapon's base spread. They are separated sideways at spawn instead.
                if (para) { off = steady ? 0 : rng.Range(-d.spread, d.spread); dir = Rot(p.aim, off); }
                // Possible crits come from a pending reload crit, a random roll or firstCrit on a
                // full magazine. The reload crit is cleared after the first projectile, so later
                // pellets only roll. Weapons with bossCrit of 0 or more never crit here.
                bool crit = p.reloadCritReady || rng.Chance(st.crit + critNow + (d.bossCrit >= 0 ? 0 : d.critBonus)) || (d.firstCrit && wasFull);
                bool sure = p.reloadCritReady;
                if (d.bossCrit >= 0) crit = false;
                p.reloadCritReady = false;
                // Bonus projectiles from a single-pellet weapon deal half damage.
                float dm = damage * dmg * (crit ? st.critMult : 1) * (extra && pellets == 1 ? 0.5f : 1);
                bool half = st.dice && rng.Chance(0.2f);
                if (half) dm *= 0.5f;
                // Bullet speed varies randomly by ±6%.
                float spd = speed * st.bulletSpeed * rng.Range(0.94f, 1.06f);
                // Parallel projectiles start 0.13 to the side of the aim line, or 0.24 for a split
                // shot. Index 0 goes to one side and every later index to the other.
                var from = para ? origin + new Vector2(-p.aim.y, p.aim.x) * (split ? 0.24f : 0.13f) * (i == 0 ? 1 : -1) : origin;
                // The final argument is distance over speed. For example, range 9, st.range 1 and
                // spd 18 give 0.5.
                var b = FireBullet(from, dir, spd, dm, false, range * st.range / spd);
                b.wdef = d;
                b.start = from;
                b.sureCrit = sure;
                b.half = half;
                if (d.throughWalls) b.throughWalls = true;
                b.pierce = d.pierce + st.pierce;
                b.bounce = d.bounce + st.bounce;
                b.homing = st.golden75 || st.aimAssist;
                b.turn = st.golden75 ? 5.25f : 2.2f;
                b.crit = crit;
                b.wid = d.id;
                b.special = d.special;
                b.knock = d.knock * st.knock;
                b.golden = golden75 || gold;
                b.chain = chain;
                b.proj = d.proj;
                // Explosive weapons blast with every projectile. An incendiary or powder blast
                // rides only on projectile 0, unless the weapon holds one round.
                b.explode = explodes || (blastCap && (i == 0 || clip1));
                b.blastMul = blastMul;
                b.sureBlast = powReady && b.explode && (i == 0 || clip1);
                b.burns = d.special == WeaponSpecial.Dragon || d.burnsHit || st.silver || derbyFx == 1;
                b.poison = derbyFx == 2 ? 1f : st.poison;
                b.slam = d.special == WeaponSpecial.Mule;
                b.stun = d.special == WeaponSpecial.Spike ? 1.2f : 0f;
                // Read after all magazine decrements, so it marks the bullet that emptied the
                // magazine.
                b.last = w.mag == 0;
                b.knife = d.special == WeaponSpecial.Knives;
                if (d.boltR > 0) b.r = d.boltR;
                if (d.special == WeaponSpecial.Twins)
                {
                    // Twins alternate venom and ember by shot parity; a split shot fires one large
                    // projectile of each.
                    bool piggy = split ? i == 0 : w.shots % 2 == 0;
                    if (piggy) b.poison = 1f; else b.burns = true;
                    b.proj = piggy ? "venom" : "ember";
                    if (split) { b.big = true; b.r = 0.26f; b.knock = 2.5f; }
                }
                if (d.hold == HoldMode.Draw && full && d.proj == "arrow")
                {
                    b.life *= 1.15f;
                    b.big = true;
                }
                // Thrown projectiles switch to Boomerang for a pickaxe or Knives otherwise. The
                // Boomerang setup further down therefore also applies to thrown pickaxes.
                if (thrown && d.proj == "pickaxe") b.special = WeaponSpecial.Boomerang;
                else if (thrown) b.special = WeaponSpecial.Knives;
                // outT holds the outbound travel time, computed the same way as the spawn
                // lifetime, while life is raised to 9.
                if (d.special == WeaponSpecial.Harpoon) { b.outT = range * st.range / spd; b.life = 9; b.bounce = 0; b.homing = false; b.r = 0.2f; }
                if (d.special == WeaponSpecial.Undertaker) b.throughWalls = true;
                if (d.poisons) b.poison = 1f;
                if (d.stunOnHit > 0) b.stun = d.stunOnHit;
                if (crit && st.critPierce) b.pierce++;
                // life0 keeps the outbound lifetime, and the total lifetime is stretched to 2.4
                // times that.
                if (b.special == WeaponSpecial.Boomerang) { b.r = 0.3f; b.life0 = b.life; b.life *= 2.4f; b.bounce = 0; b.homing = false; }
                if (d.special == WeaponSpecial.Cannon) { b.r = 0.28f; b.bounce = 0; b.homing = false; }
                // Runs after the crit pierce bonus, so hooks end with no pierce, bounce or chain.
                if (d.special == WeaponSpecial.Hook) { b.pierce = 0; b.bounce = 0; b.chain = 0; }
                if (st.homing) b.bounce++;
                if (golden75) b.r = 0.2f;
            }
            Emit(Ev.Shot, origin, p.aim, count, d.id, golden75 ? 0xFFFFD040 : split ? 0xFFB0FF80 : 0xFFFFFFFF);
            derbyFx = 0; critNow = 0;
            // The recoil pushes the player opposite the aim, by the weapon's selfKick.
            if (d.selfKick > 0) { p.vel -= p.aim * d.selfKick; Emit(Ev.Recoil, p.pos, -p.aim, d.selfKick); }
            // A throw starts reloading at once.
            if (thrown) StartReload();
        }

        void SetTrap(WeaponInst w)
        {
            var p = player;
            var dir = p.aim;
            // Trap reach is at most 1.7 × 1.3 = 2.21, however high the range stat is.
            float range = 1.7f * Mathf.Min(1.3f, p.st.range);
            float dist = 0;
            // Walks outward in 0.1 steps and stops at the first blocked or pit cell. If the very
            // first step is blocked, dist stays 0 and the trap lands at the player.
            for (float x = 0.1f; x <= range + 0.001f; x += 0.1f)
            {
                var at = p.pos + dir * x;
                if (CircleBlocked(at, 0.34f, true, false) || IsPit(Mathf.FloorToInt(at.x), Mathf.FloorToInt(at.y))) break;
                dist = x;
            }
            var pos = p.pos + dir * dist;
            // Enemies in a strip along the throw are hit: from 0.2 behind the player to just past
            // the trap, and within r + 0.34 sideways, measured with the 2D cross product. Flying
            // enemies are skipped, and bosses and shopkeepers are not pushed.
            foreach (var e in enemies) if (!e.dead && e.spawnT <= 0 && !e.hidden && !e.def.flying)
            {
                var rel = e.pos - p.pos;
                float along = Vector2.Dot(rel, dir);
                if (along < -0.2f || along > dist + e.r + 0.3f) continue;
                if (Mathf.Abs(rel.x * dir.y - rel.y * dir.x) > e.r + 0.34f) continue;
                if (!e.def.boss && e.def.brain != Brain.Shopkeeper) e.vel += dir * 5;
                Emit(Ev.Hit, Torso(e, e.def.scale), dir, 2);
            }
            // Removes an unsprung, non-lethal player trap that lies within about 0.55 of the new
            // spot (squared distance 0.3), so traps do not stack there.
            foreach (var h in hazards) if (h.kind == HazardKind.Trap && h.byPlayer && !h.lethal && !h.sprung)
            {
                var gap = h.pos - pos;
                if (gap.sqrMagnitude < 0.3f) h.dead = true;
            }
            // The bite uses only weapon damage, the damage stat and forge, none of Shoot's other
            // multipliers.
            hazards.Add(new Hazard { id = NewId(), kind = HazardKind.Trap, pos = pos, r = 0.4f, byPlayer = true, life = 20,
                bite = w.def.damage * p.st.dmg * w.forge });
            Emit(Ev.Shot, p.pos + Vector2.up * 0.5f + dir * 0.55f, dir, 1, w.def.id);
            Emit(Ev.Bite, pos, Vector2.zero, 1, "set");
        }

        void Slash(WeaponInst w, float dmg)
        {
            var p = player;
            var d = w.def;
            var from = p.pos + Vector2.up * 0.45f;
            bool wide = d.special == WeaponSpecial.Melee;
            // Melee reach uses the same 1.3 cap on the range stat as traps, and meleeReach adds
            // 25%.
            float reach = d.range * Mathf.Min(1.3f, p.st.range) * (p.st.meleeReach ? 1.25f : 1);
            float half = wide ? d.arc : 40;
            bool crit = p.reloadCritReady || rng.Chance(p.st.crit + critNow + d.critBonus);
            p.reloadCritReady = false;
            int hits = 0;
            Vector2 first = default;
            bool blocked = false;
            float firstR = reach;

            var swung = new List<Enemy>();
            foreach (var e in enemies) if (!e.dead && e.spawnT <= 0 && !e.hidden && InArc(e, from, p.aim, reach, half, out _))
                swung.Add(e);
            // Line-first weapons keep only the enemy nearest the swing origin.
            if (d.lineFirst && swung.Count > 1) { swung.Sort((a, b) => ((a.pos - from).sqrMagnitude).CompareTo((b.pos - from).sqrMagnitude)); swung.RemoveRange(1, swung.Count - 1); }
            foreach (var e in swung)
            {
                var rel = Torso(e, e.def.scale) - from;
                // firstR shrinks to the distance of the struck enemy, which limits the prop check
                // and the length of the slash effect.
                if (d.lineFirst) firstR = Mathf.Min(reach, rel.magnitude);
                if (hits++ == 0) first = Torso(e, e.def.scale);
                // Stacking weapons add damage per earlier stab. For example, dmg 10, stack 2 and 3
                // stabs give 16 before crit, boss and hit bonuses.
                float amt = (dmg + d.stack * e.stabs) * (crit ? p.st.critMult : 1) * (e.def.boss ? p.st.bossDmg : 1) * PlayerHitBonus(e);
                if (d.stack > 0) e.stabs++;
                Emit(Ev.Gore, Torso(e, e.def.scale), rel.normalized, crit ? 2 : 1);
                // Knockback is zero for drag weapons, along the aim for thrusts, and outward from
                // the swing origin otherwise.
                HurtEnemy(e, amt, (d.drag ? Vector2.zero : d.thrust ? p.aim : rel.normalized) * d.knock * p.st.knock * (p.st.knuckles ? 2f : 1f), crit);
                // Sets an angular speed that carries the enemy over 0.2 s to 1.5 × half on the
                // swing side. With half 40, p.swing 1 and a current angle of 10, th is 60 and
                // dragW is 250 degrees per second.
                if (d.drag && !e.dead && !e.def.boss && e != miniBoss)
                {
                    float to = Vector2.SignedAngle(p.aim, e.pos - p.pos);
                    float th = half * 1.5f * p.swing;
                    e.dragT = 0.2f;
                    e.dragW = (th - to) / 0.2f;
                    e.dragC = p.pos;
                    e.telegraph = false;
                }
                // Each kill adds an apron stack, up to 4, and Shoot turns each stack into +25%
                // damage.
                if (e.dead && p.st.apron)
                    p.apronStacks = Mathf.Min(4, p.apronStacks + 1);
                if (!e.dead && p.st.knuckles && !e.def.boss)
                    e.stun = Mathf.Max(e.stun, 0.25f);
                if (e.dead)
                { if (p.st.meleeBlast && !d.lineFirst) Explode(e.pos + Vector2.up * 0.3f, 1.4f, 8 + run.floor * 3, true, false); }
                else
                {
                    if (d.meleeStun > 0 && !e.def.boss) { e.stun = Mathf.Max(e.stun, d.meleeStun); e.telegraph = false; }
                    OnHitEffects(e, false);
                }
            }
            // Enemy bullets near the swing are caught inside a forward strip 0.45 wide for
            // thrusts, or within max(half, 35) + 5 degrees otherwise. The parry event is emitted
            // only once per swing. Reflected bullets fly at least 12 fast and deal damage scaled
            // by floor.
            foreach (var b in bullets) if (b.enemy && !b.dead && (b.pos - from).magnitude < reach + 0.3f)
            {
                bool inSwing = d.thrust
                    ? Mathf.Abs((b.pos - from).x * p.aim.y - (b.pos - from).y * p.aim.x) < 0.45f && Vector2.Dot(b.pos - from, p.aim) > 0
                    : Vector2.Angle(b.pos - from, p.aim) < Mathf.Max(half, 35) + 5;
                if (!inSwing) continue;
                Emit(Ev.Hit, b.pos, p.aim);
                if (!blocked) { blocked = true; Emit(Ev.MeleeHit, b.pos, p.aim, -1, "parry"); }
                if (p.st.meleeReflect)
                { b.enemy = false; b.vel = p.aim * Mathf.Max(12, b.vel.magnitude * 1.3f); b.dmg = 6 + run.floor * 3; }
                else b.dead = true;
            }
            // Loops over a copy, so the props list may change while props are damaged.
            foreach (var prop in props.ToArray()) if (prop.destructible)
            {
                if (d.lineFirst)
                {
                    var rel = prop.pos - from;
                    float along = Vector2.Dot(rel, p.aim);
                    // For line-first weapons, the first prop in list order inside a 0.5-wide strip
                    // up to firstR is hit, and only if no enemy was hit.
                    if (hits > 0 || along < 0 || along > firstR || Mathf.Abs(rel.x * p.aim.y - rel.y * p.aim.x) > 0.5f) continue;
                    DamageProp(prop, dmg);
                    break;
                }
                if ((prop.pos - from).magnitude < reach && Vector2.Angle(prop.pos - from, p.aim) < Mathf.Max(half, 25)) DamageProp(prop, dmg);
            }
            // Navvy gains one stack per enemy hit, up to 5, and its timer resets to 2.
            if (hits > 0 && p.st.navvy) { p.navvyStacks = Mathf.Min(5, p.navvyStacks + hits); p.navvyT = 2; }
            Emit(Ev.Slash, from, p.aim, d.lineFirst ? firstR : reach, d.id);
            // The value adds 100 on a crit, so 3 hits with a crit send 103.
            if (hits > 0) Emit(Ev.MeleeHit, first, p.aim, crit ? 100 + hits : hits, d.id);
        }

        /// <summary>
        /// Returns a multiplier built from conditional bonuses; execute and far shot together give
        /// 1.25 × 1.4 = 1.75. The first non-boss enemy passed in each room also becomes marked as a
        /// side effect.
        /// </summary>
        float PlayerHitBonus(Enemy e)
        {
            var st = player.st;
            float mul = 1f;
            if (st.execute && e.hp < e.maxHp * 0.5f) mul *= 1.25f;
            if (st.farShot && (e.pos - player.pos).magnitude > 7) mul *= 1.4f;
            if (e.vengeT > time) mul *= e.def.boss ? 1.25f : 2f;
            var r = Room;
            if (st.markFirst && r != null && !r.markUsed && !e.def.boss) { r.markUsed = true; e.marked = true; Emit(Ev.Text, Torso(e, e.def.scale) + Vector2.up * 0.9f, Vector2.zero, 1, "WANTED", 0xFFFFD060); }
            return mul;
        }

        /// <summary>
        /// The bullet flag gates the derby and poison effects, so they apply only to melee hits,
        /// which Slash passes as false. Slow keeps the strongest factor, 0.6 for normal enemies or
        /// 0.9 for bosses, and a factor of 0 or less counts as unset.
        /// </summary>
        void OnHitEffects(Enemy e, bool bullet)
        {
            var st = player.st;
            if (e.dead) return;
            if (st.burn > 0 && rng.Chance(st.burn)) e.burn = 3f;
            if (st.brand) e.brand = 4f;
            if (st.saltSlow) { e.slowT = Mathf.Max(e.slowT, 2f); float k = e.def.boss ? 0.9f : 0.6f; if (e.slowK <= 0 || e.slowK > k) e.slowK = k; }
            if (!bullet && derbyFx == 1) e.burn = Mathf.Max(e.burn, 2.5f);
            if (!bullet && derbyFx == 2) e.poison = 3f;
            if (st.cuff > 0 && rng.Chance(st.cuff))
            {
                e.stun = Mathf.Max(e.stun, e.def.boss ? 0.5f : 2f);
                e.telegraph = false;
                Emit(Ev.Text, Torso(e, e.def.scale) + Vector2.up * 0.8f, Vector2.zero, 0.7f, "Cuffed!", 0xFFA8C0F0);
            }
            if (!bullet && st.poison > 0) e.poison = 3;
        }

        /// <summary>
        /// Rank is card / 4 + 2, so card indices 0–51 give ranks 2–14. The factor runs from about
        /// 0.68 at rank 2 to 1.45 at rank 14. The card is added before the hand check, so the fifth
        /// card counts before the hand is cleared.
        /// </summary>
        float DrawCard()
        {
            var p = player;
            int card = rng.Range(0, 52);
            p.cards.Add(card);
            int power = card / 4 + 2;
            Emit(Ev.Card, p.pos, Vector2.zero, card);
            if (p.cards.Count >= 5) CallHand();
            return 0.55f + power / 14f * 0.9f;
        }

        /// <summary>
        /// Cards are ranked by c / 4 + 2, which indexes 2–14, and suited by c % 4. A flush needs
        /// five of one suit. A straight needs exactly one card in each of five consecutive ranks
        /// from 2 upward, so ace-low runs do not count. Two of rank 14 plus two of rank 8 beat
        /// every other hand.
        /// </summary>
        public static string HandName(List<int> cards, out int power)
        {
            var counts = new int[15];
            var suits = new int[4];
            foreach (var c in cards) { counts[c / 4 + 2]++; suits[c % 4]++; }
            int pairs = 0, trips = 0, quads = 0;
            for (int v = 2; v <= 14; v++) { if (counts[v] == 2) pairs++; if (counts[v] == 3) trips++; if (counts[v] == 4) quads++; }
            bool flush = false;
            foreach (var s in suits) if (s == 5) flush = true;
            bool straight = false;
            for (int start = 2; start <= 10; start++)
            {
                bool ok = true;
                for (int k = 0; k < 5; k++) if (counts[start + k] != 1) ok = false;
                if (ok) straight = true;
            }
            if (counts[14] == 2 && counts[8] == 2) { power = 9; return "DEAD MAN'S HAND"; }
            if (straight && flush) { power = 8; return "Straight Flush"; }
            if (quads > 0) { power = 7; return "Four of a Kind"; }
            if (trips > 0 && pairs > 0) { power = 6; return "Full House"; }
            if (flush) { power = 5; return "Flush"; }
            if (straight) { power = 4; return "Straight"; }
            if (trips > 0) { power = 3; return "Three of a Kind"; }
            if (pairs == 2) { power = 2; return "Two Pair"; }
            if (pairs == 1) { power = 1; return "Pair"; }
            power = 0;
            return "High Card";
        }

        /// <summary>
        /// Clears the cards before paying out, so power 0 does nothing more. Base damage d grows
        /// with the floor; on floor 3 it is 12.
        /// </summary>
        void CallHand()
        {
            var p = player;
            var name = HandName(p.cards, out var power);
            p.cards.Clear();
            Emit(Ev.HandCalled, p.pos, Vector2.zero, power, name, power >= 6 ? 0xFFFFC840 : 0xFFF0E0C0);
            float d = 6 + run.floor * 2;
            switch (power)
            {
                case 1: case 2:
                    RingBurst(p.pos + Vector2.up * 0.5f, 8 * power, d, false); break;
                case 3:
                {
                    var pr = NearestEnemy(p.pos, 14);
                    if (pr != null) Explode(pr.pos, 2.4f, d * 4f, true, false);
                    break;
                }
                case 4: RingBurst(p.pos + Vector2.up * 0.5f, 24, d * 1.5f, false); break;
                case 5:
                    foreach (var r in RoomEnemies()) r.burn = 4f;
                    RingBurst(p.pos + Vector2.up * 0.5f, 16, d, false);
                    break;
                // Powers 6–8 hit each room enemy for 4, 6 or 8 times d. Power 9 does 9999 to
                // non-bosses and 150 to bosses. Explode passes zero damage, so all the harm comes
                // from HurtEnemy.
                case 6: case 7: case 8: case 9:
                    foreach (var r in RoomEnemies())
                    {
                        float amt = power == 9 ? (r.def.boss ? 150 : 9999) : d * (power == 8 ? 8 : power == 7 ? 6 : 4);
                        Explode(r.pos, 1.6f, 0, true, false);
                        HurtEnemy(r, amt, Vector2.zero, true);
                    }
                    break;
            }
        }

        /// <summary>
        /// Runs once per tick while charging: keeps the player invulnerable, drives movement itself
        /// and counts down each enemy's ram cooldown. It keeps the current target while it stays
        /// valid, or else picks the nearest eligible enemy in the room.
        /// </summary>
        void Rodeo(Player p, float dt)
        {
            p.chargeT -= dt;
            p.iframes = Mathf.Max(p.iframes, 0.15f);
            p.vel = Vector2.zero;
            foreach (var e in enemies) if (e.ramT > 0) e.ramT -= dt;
            var tgt = p.bullAt;
            if (tgt != null && (tgt.dead || tgt.hidden || tgt.ramT > 0 || tgt.room != curRoom)) tgt = null;
            if (tgt == null)
            {
                float bd = float.MaxValue;
                foreach (var e in enemies)
                {
                    if (e.dead || e.spawnT > 0 || e.hidden || e.ramT > 0 || e.room != curRoom || e.def.brain == Brain.Shopkeeper) continue;
                    float d = (e.pos - p.pos).sqrMagnitude;
                    if (d < bd) { bd = d; tgt = e; }
                }
                p.bullAt = tgt;
            }
            Vector2 goal;
            if (tgt != null) goal = tgt.pos;
            else
            {
                p.bullGoalT -= dt;
                // With no target, a new wander point is picked every 0.9 s or once the player is
                // within about 1.22 of the old one.
                if (p.bullGoalT <= 0 || (p.bullGoal - p.pos).sqrMagnitude < 1.5f)
                {
                    p.bullGoalT = 0.9f;
                    p.bullGoal = Room != null ? RandomFloorIn(Room, 1.6f) : p.pos + Rot(p.chargeDir, 120) * 4;
                }
                goal = p.bullGoal;
            }
            // A single reused Enemy that carries the player's radius and RodeoSpeed, so NavDir can
            // plan the bull's path.
            bullLegs ??= new Enemy { id = p.id, def = new EnemyDef { id = "bull", radius = p.r, speed = RodeoSpeed } };
            bullLegs.pos = p.pos;
            bullLegs.r = p.r;
            var moveTo = NavDir(bullLegs, goal, 1200);
            if (moveTo == Vector2.zero) moveTo = (goal - p.pos).sqrMagnitude > 0.001f ? (goal - p.pos).normalized : p.chargeDir;
            float turn = Vector2.SignedAngle(p.chargeDir, moveTo);
            // Turning is limited to 720 degrees per second. Speed falls linearly to half at a
            // 150-degree turn; a 75-degree turn gives 0.75 speed.
            p.chargeDir = Rot(p.chargeDir, Mathf.Clamp(turn, -720 * dt, 720 * dt)).normalized;
            float spd = RodeoSpeed * Mathf.Lerp(1, 0.5f, Mathf.Abs(turn) / 150);
            // When Move returns true, the heading snaps straight to the navigation direction.
            if (Move(ref p.pos, p.chargeDir * spd * dt, p.r, true, false)) p.chargeDir = moveTo;
            foreach (var e in enemies)
            {
                if (e.dead || e.spawnT > 0 || e.hidden || e.ramT > 0 || e.def.brain == Brain.Shopkeeper) continue;
                if ((e.pos - p.pos).magnitude >= e.r + 0.8f) continue;
                // For one second the enemy cannot be rammed again or chosen as a target. Knockback
                // goes 50 degrees to either side of the charge, chosen by the parity of the enemy
                // id.
                e.ramT = 1f;
                HurtEnemy(e, 24 + run.floor * 4, Rot(p.chargeDir, e.id % 2 == 0 ? 50 : -50) * 8, true);
                if (!e.def.boss) e.stun = Mathf.Max(e.stun, 0.8f);
                Emit(Ev.Charge, e.pos, p.chargeDir);
                if (e == p.bullAt) p.bullAt = null;
            }
            // Enemy bullets within 1 unit of the bull are destroyed.
            foreach (var b in bullets) if (b.enemy && (b.pos - p.pos).magnitude < 1.0f) b.dead = true;
            // When the charge ends, the player gets 0.7 s of invulnerability and is moved to free
            // space if stuck inside a wall.
            if (p.chargeT <= 0)
            {
                p.bullAt = null;
                p.iframes = Mathf.Max(p.iframes, 0.7f);
                if (CircleBlocked(p.pos, p.r, true, false)) p.pos = ClosestFree(p.pos, p.r);
                Emit(Ev.Charge, p.pos, p.chargeDir, 2);
            }
        }

        /// <summary>
        /// Skips dead and still-spawning enemies, but still lists hidden ones.
        /// </summary>
        public List<Enemy> RoomEnemies()
        {
            var list = new List<Enemy>();
            foreach (var e in enemies) if (!e.dead && e.spawnT <= 0 && e.room == curRoom) list.Add(e);
            return list;
        }

        /// <summary>
        /// Spreads n bullets evenly around a circle, so n 8 gives 45-degree steps. Player rings use
        /// 0.9 as the final argument and are golden, while enemy rings use 4.
        /// </summary>
        public void RingBurst(Vector2 c, int n, float dmg, bool enemy, float speed = 13, float offset = 0)
        {
            for (int i = 0; i < n; i++)
            {
                float deg = offset + i * 360f / n;
                var b = FireBullet(c, Rot(Vector2.right, deg), speed, dmg, enemy, enemy ? 4 : 0.9f);
                if (!enemy) b.golden = true;
            }
        }
    }
}
