/*
 * Resolves everything that follows an enemy's death and runs several per-tick world updates. Kill
 * marks an enemy dead once, pays out gold and drops, applies the player's on-kill stat effects,
 * and spawns follow-up bullets, explosions or hazards. It hands bosses to BossDefeated, which
 * clears the boss room and arms a Reveal that UpdateReveal then plays out over time as prize
 * spawns. UpdateBombs, UpdateHazards, UpdateBurning and UpdatePickups each advance one kind of
 * world object per tick, and they mark spent objects dead rather than removing them. The Dev
 * methods grant items, refill resources, spawn enemies and drop papers near the player.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Rogue.Sim
{
    public partial class World
    {
        /// <summary>
        /// The e.dead check makes a second call for the same enemy return at once, so no reward is
        /// paid twice. src is the killing bullet when known. With a null src, the death direction
        /// falls back to pointing away from the player, and every bullet-dependent effect below
        /// (frag, last bullet, judgement, weapon specials) is skipped.
        /// </summary>
        public void Kill(Enemy e, Bullet src = null)
        {
            if (e.dead) return;
            e.dead = true;
            run.kills++;
            // The per-definition kill tally in Content is rewritten as its current count from
            // KillsOf plus one.
            Content.EnemyKills[e.def.id] =Content.KillsOf(e.def.id) + 1;
            var p = player;
            // The death direction is the bullet's travel, or away from the player when there is no
            // bullet. The numeric argument is 1 for bosses, 2 for flyers and 0 otherwise.
            Emit(Ev.EnemyDie, e.pos, src == null ? (e.pos - player.pos).normalized : src.vel.normalized,
                e.def.boss ? 1 : e.def.flying ? 2 : 0, e.def.sprite, e.def.tint);
            if (e.def.brain == Brain.Shopkeeper) ShopkeeperDown(e);

            // ---- bounty payout ----
            if (e.def.boss || (!run.tutorial && rng.Chance(PurseChance)))
            {
                // Bosses pay a fixed Bounty. Others pay base gold × 1.3 × the gold stat, doubled
                // under priceOnHead, × the biome multiplier, divided by 1 + 0.15 per floor, then ×
                // a 0.7–1.3 roll. For example, gold 10, stat 1, biome 1 and floor 2 give 10 × 1.3
                // / 1.3 = 10 before the roll.
                int amt = e.def.boss ? Bounty(e.def)
                    : Mathf.RoundToInt(e.def.gold * 1.3f * p.st.gold * (p.st.priceOnHead ? 2 : 1) * Biome.goldMult / (1 + 0.15f * run.floor)
                      * rng.Range(0.7f, 1.3f));
                SpawnGold(e.pos, amt);
            }
            if (!e.def.boss && !run.tutorial)
            {
                // The key chance is 1.5% per kill, or 2.25% with horseshoe. Enemies whose sprite
                // starts with "an_" never drop keys here.
                if (!e.def.sprite.StartsWith("an_")
                    && rng.Chance(p.st.horseshoe ? 0.0225f : 0.015f)) SpawnPickup(PickupKind.Key, e.pos, 1, true);
                // A 0.16% roll gives a 100-value coin with floating text. The 1.6% roll for a
                // 25-value coin is made only when the first roll fails, so one kill never drops
                // both.
                if (rng.Chance(0.0016f))
                {
                    SpawnPickup(PickupKind.Coin, e.pos, 100, true);
                    Emit(Ev.Text, e.pos + Vector2.up * 1.2f, Vector2.zero, 1.2f, "A gold bar!", 0xFFFFD040);
                }
                else if (rng.Chance(0.016f)) SpawnPickup(PickupKind.Coin, e.pos, 25, true);
            }
            // bountyGold spawns that many 1-value coins on every kill, including bosses and
            // tutorial kills.
            for (int i = 0; i < p.st.bountyGold; i++) SpawnPickup(PickupKind.Coin, e.pos, 1, true);

            // ---- relic on-kill ----
            if (p.st.killStack) p.bounty = Mathf.Min(20, p.bounty + 1);
            if (p.st.rateOnKill) p.killRateT = 1.5f;
            if (p.st.killRoll) p.rollCd = 0;
            // For kills within 3 units, one round goes back into the current weapon's magazine.
            // Hand-to-hand weapons are excluded, and mag never goes past Cap.
            if (p.st.closeRound && (e.pos - p.pos).magnitude < 3f && !p.W.def.HandToHand && p.W.mag < p.W.Cap)
                p.W.mag++;
            if (p.st.ghosts && !e.def.boss && e.def.brain != Brain.Shopkeeper)
            {   // cap on concurrent ghosts
                // Living ghost allies are counted first. A new ghost rises only while fewer than 6
                // exist, and bosses and shopkeepers never rise.
                int ghosts = 0;
                foreach (var a in allies) if (!a.dead && a.ghost) ghosts++;
                if (ghosts < 6) RaiseGhost(e);
            }
            // Because of short-circuiting, hatKills only advances while the hat is held; every
            // 12th such kill drops a heart.
            if (p.st.undertakerHat && ++p.hatKills % 12 == 0) SpawnPickup(PickupKind.Heart, e.pos, 1, true);
            if (p.st.speedOnKill) p.killSpeedT = 2f;
            if (p.st.closeWhiskey && !e.def.boss && (e.pos - p.pos).magnitude < 3f && rng.Chance(0.1f))
                SpawnPickup(PickupKind.Heart, e.pos, 1, true);
            // Same pattern as the hat: dynaCount advances only with dynaKills, and every 8th kill
            // drops dynamite.
            if (p.st.dynaKills && ++p.dynaCount % 8 == 0) SpawnPickup(PickupKind.Dynamite, e.pos, 1, true);

            // Frag and judgement bullets cannot trigger frag themselves, so a kill by a fragment
            // never spawns further fragments.
            if (p.st.frag && src != null && src.proj != "frag" && src.proj != "judgement")
            {   // shrapnel: 3 small spread shots onward from the hit spot
                // A near-zero velocity cannot give a usable direction, so the heading falls back
                // to pointing right.
                Vector2 back = src.vel.sqrMagnitude > 0.01f ? src.vel.normalized : Vector2.right;
                for (int i = -1; i <= 1; i++)
                {
                    // Three shots go out at −28, 0 and +28 degrees around the heading, each
                    // dealing 40% of the source damage. The dying enemy is preloaded into each
                    // shot's hit set.
                    var fr = FireBullet(Torso(e, e.def.scale), Rot(back, i * 28), 15f, src.dmg * 0.4f, false, 0.8f);
                    fr.proj = "frag"; fr.hit = new HashSet<Enemy>{e};
                }
            }
            // ---- hat follow-throughs ----
            if (p.st.trapperHat && !e.def.flying && !e.def.boss && !SolidAt(e.pos))
                hazards.Add(new Hazard { id = NewId(), kind = HazardKind.Trap, pos = e.pos, r = 0.4f, byPlayer = true, life = 25f });
            if (p.st.lastBullet && src != null && src.last)
            {
                // Infinite weapons simply refill the magazine. Others move min(missing rounds,
                // reserve) from ammo into mag; for example, Cap 6, mag 1 and ammo 3 move 3 rounds,
                // giving mag 4 and ammo 0.
                var w = p.W; if (w.Infinite) w.mag = w.Cap; else { int need = Mathf.Min(w.Cap - w.mag, w.ammo); w.mag += need; w.ammo -= need; }
                p.reloading = false; // free the newly-loaded rounds immediately
                p.lastBulletBuff = true;
                Emit(Ev.Text, p.pos + Vector2.up * 1.8f, Vector2.zero, 1f, "Last bullet!", 0xFFFFD040);
            }
            if (p.st.judgement && src != null && src.proj != "judgement")
            {
                // hit collects the targets already aimed at. The first three shots pass it to
                // NearestEnemy as exclusions so they spread to different enemies, while the last
                // three may pick a target again.
                var hit = new HashSet<Enemy> { e };
                Vector2 orig = Torso(e, e.def.scale);
                for (int i = 0; i < 6; i++)
                {
                    Enemy tgt = NearestEnemy(orig, 12f, e, i < 3 ? hit : null);
                    // When no enemy is within 12 units, shot i goes out at i × 60 degrees, so an
                    // empty area gets a six-way ring.
                    Vector2 aim = tgt != null ? (Torso(tgt, tgt.def.scale) - orig).normalized : Rot(Vector2.right, i * 60);
                    if (tgt != null) hit.Add(tgt);
                    // Each spark starts 0.3 units out, gets ±6 degrees of jitter and deals 5 + 1.5
                    // per floor. The "judgement" tag stops it from chaining judgement or frag
                    // again.
                    var sp = FireBullet(orig + aim * 0.3f, Rot(aim, rng.Range(-6f, 6f)), 15f, 5 + run.floor * 1.5f, false, 0.9f);
                    sp.golden = true; sp.proj = "judgement"; sp.hit = new HashSet<Enemy> { e };
                }
            }
            if (p.st.blackHat) p.bounty = Mathf.Min(25, p.bounty + 1);
            if (p.st.ranger && ++p.rangerKills % 8 == 0) Heal(1);
            if (src != null && src.special == WeaponSpecial.Preacher)
                Explode(e.pos + Vector2.up * 0.3f, 1.9f, 10 + run.floor * 3, true, false);
            // The tombstone prop is placed only where a 0.4-radius circle at the kill spot is not
            // blocked.
            if (src != null && src.special == WeaponSpecial.Undertaker && !CircleBlocked(e.pos, 0.4f))
                props.Add(new Prop { id = NewId(), kind = PropKind.Tombstone, pos = e.pos, half = new Vector2(0.34f, 0.2f), hp = 30, });
            if (e.def.brain == Brain.Kamikaze)
                Explode(e.pos + Vector2.up * 0.3f, 1.9f, 12, false, true);
            if (e.poisonJump && e.poison > 0f)
            {   // tarantula venom hops — an actual chain
                // The venom jumps to the nearest other enemy within 4.5 units, giving it 3 seconds
                // of poison and poisonJump. That enemy's own death can then pass the venom on
                // again.
                var near = NearestEnemy(e.pos, 4.5f, e);
                if (near != null) { near.poison = 3f; near.poisonJump = true; Emit(Ev.Lasso, e.pos, near.pos - e.pos, 0, null, 0xFFFFFFFF); }
            }

            // ---- noticed enemies pay a bonus ----
            if (e.noticed)
            {
                // This uses the same scaling as the purse, but at ×1.0, without priceOnHead or the
                // random roll, plus a flat 3. It is paid for every noticed enemy, including in the
                // tutorial.
                SpawnGold(e.pos, Mathf.RoundToInt(e.def.gold * 1.0f * p.st.gold * Biome.goldMult / (1 + 0.15f * run.floor)) + 3);
                if (rng.Chance(0.2f)) SpawnPickup(PickupKind.Key, e.pos, 1, true);
            }

            // BossDefeated runs only after all the on-kill effects above have been applied.
            if (e.def.boss) BossDefeated(e);
        }

        /// <summary>
        /// Ends a boss fight. It clears enemy bullets and every other living enemy in the boss's
        /// room, zeroes the room's remaining waves, settles bounty and flawless rewards, then sets
        /// reveal for UpdateReveal to play out.
        /// </summary>
        void BossDefeated(Enemy e)
        {
            run.bossKills++;
            VossOver();
            Emit(Ev.BossDie, e.pos, Vector2.zero, 0f, e.def.name, 0xFFFFFFFF);
            // Every enemy-owned bullet on the map is marked dead, not only the ones in this room.
            foreach (var b in bullets) if (b.enemy) b.dead = true;
            foreach (var other in enemies)
                if (!other.dead && other != e && other.room == e.room)
                {
                    // These enemies are flagged dead directly instead of going through Kill, so
                    // they yield no gold, drops or on-kill effects.
                    other.dead = true;
                    Emit(Ev.EnemyDie, other.pos, (other.pos - e.pos).normalized,
                        other.def.flying ? 2 : 0, other.def.sprite, other.def.tint);
                }
            var room = map.rooms[e.room]; room.wavesLeft = 0;

            if (!run.tutorial) { BossMeta(e.def); }

            // The bounty pays once per run, only when this boss's id matches run.bounty.
            // Town.Accepted is cleared only if it named that same bounty.
            if (!run.tutorial && !run.bountyDone && e.def.id == run.bounty)
            {
                run.bountyDone = true; if (Town.Accepted == run.bounty) Town.Accepted = null;
                DropPapers(e.pos, Town.Reward(e.def.id));
                Emit(Ev.BountyCleared, e.pos, Vector2.zero, Town.Reward(e.def.id), e.def.name, 0xFFFFFFFF);
            }
            // no hits taken during the fight: one more paper
            if (!run.tutorial && run.hits == bossHitsAt) DropPapers(e.pos, 1);

            run.bossDead = true;
            // Allies of the "agent" and "beast" kinds are sent away once the boss is down.
            DismissAllies("agent"); DismissAllies("beast");
            bossAggro = null;
            // Rosary heals straight to full, and the heal event carries the amount restored.
            if (player.st.rosary && player.hp < player.maxHp)
            {
                int n = player.maxHp - player.hp; player.hp = player.maxHp;
                Emit(Ev.Heal, player.pos, Vector2.zero, n, null, 0xFFFFFFFF);
            }
            if (run.tutorial)
            {   // the tutorial boss drops the coin
                SpawnItem(new ItemRef { kind = ItemKind.Relic, id = "krell_coin", rarity = Rarity.Common },
                    e.pos + Vector2.down * 0.4f, false);
                Emit(Ev.Text, e.pos + Vector2.up * 2.4f, Vector2.zero, 2.4f,
                    "He dropped something...", 0xFFFFE080);
            }

            // Starting t at −2.3 delays the first timeline step (t = 0) by 2.3 seconds. Prizes
            // appear only outside the tutorial, before the last stage and while clockLost is
            // false. Flawless means run.hits has not changed since bossHitsAt.
            reveal = new Reveal { room = room.id, t = -2.3f, set = 100 + run.floor,
                prizes = !run.tutorial && run.floor < Content.LastStage && !clockLost,
                flawless = run.hits == bossHitsAt && !run.tutorial };
            // Leftover falling objects, shocks and cannon shots from the fight are discarded.
            falling.Clear();
            shocks.Clear();
            cannonShots.Clear();
            boss = null;
        }

        /// <summary>
        /// Spawns n papers at random angles, 0.2–0.7 units from at, and boosts each one's velocity
        /// by 30%. An n of 0 or less drops nothing.
        /// </summary>
        void DropPapers(Vector2 at, int n)
        {
            for (int i = 0; i < n; i++)
                SpawnPickup(PickupKind.Paper,
                        at + Rot(Vector2.right, rng.Range(0f, 360f)) * rng.Range(0.2f, 0.7f),
                        1, true)
                    .vel *= 1.3f;
        }

        /// <summary>
        /// Plays the post-boss sequence as a timeline on reveal.t. Each step fires on the tick
        /// where t crosses its time, and the last step sets reveal to null.
        /// </summary>
        void UpdateReveal(float dt)
        {
            if (reveal == null) return;
            var room = map.rooms[reveal.room];
            var at = room.Center;
            // Tutorial: nothing more appears until the coin is in hand.
            if (run.tutorial && reveal.t >= 2f && !HasRelic("krell_coin")) return;
            float pt = reveal.t;
            // pt holds t from before the increment, so At is true only on the tick that carries t
            // past x. If one dt spans several thresholds, all of those steps fire on the same
            // tick.
            bool At(float x) { return pt < x && reveal.t >= x; }   // crossed on this tick
            reveal.t += dt;

            // The first reveal event spans half the room's size plus 1 on each axis. It uses 2
            // when flawless prizes follow, and the text "none" when there are no prizes.
            if (At(0)) Emit(Ev.Reveal, at, new Vector2(room.rect.width * 0.5f + 1f, room.rect.height * 0.5f + 1f),
                reveal.flawless && reveal.prizes ? 2 : 0, reveal.prizes ? null : "none", 0xFFFFFFFF);

            // There are three prizes, or four with priceOnHead. Three are spaced 0.45 s apart from
            // 0.6 (0.6, 1.05, 1.5); four are spaced 0.35 s apart (0.6, 0.95, 1.3, 1.65).
            int n = player.st.priceOnHead ? 4 : 3;
            if (reveal.prizes)
                for (int k = 0; k < n; k++)
                    if (At(0.6f + k * (n > 3 ? 0.35f : 0.45f)))
                    {
                        // With r between 0 and 1: below 0.03 is Legendary, 0.03 to 0.45 is Common,
                        // and the rest is Rare, which makes Rare the most likely at about 55%.
                        float r = rng.Range(0f, 1f);
                        // Rolls under 3% are Legendary; the rest are split into Common and Rare
                        // by the threshold.
                        var rare = r < 0.03f ? Rarity.Legendary : r < 0.45f ? Rarity.Common : Rarity.Rare;
                        if (rare == Rarity.Legendary) SawUnique();
                        // Slots sit 0.6 below center at offsets of (k − (n−1)/2) × 2.6; for three
                        // slots these are −2.6, 0 and 2.6.
                        var pos = at + new Vector2((k - (n - 1) * 0.5f) * 2.6f, -0.6f);
                        var pk = SpawnItem(RandomItem(rare), pos, false);
                        // Every prize shares reveal.set as its choice group, and choiceSlot tells
                        // the slots apart.
                        pk.choice = reveal.set; pk.choiceSlot = k;
                        Emit(Ev.Reveal, pos, Vector2.zero, 1f, null, 0xFFFFFFFF);
                    }
            if (reveal.prizes && reveal.flawless)
                for (int k = 0; k < 2; k++)
                    if (At(2.2f + k * 0.5f))
                    {
                        var pos = ClosestFree(at + new Vector2(k == 0 ? -1.4f : 1.4f, -2.8f), 0.35f);
                        var pk = SpawnItem(new ItemRef { kind = ItemKind.Relic,
                            id = k == 0 ? "flawless_heart" : "flawless_eye", rarity = Rarity.Legendary }, pos, false);
                        // Adding 50 puts the two flawless relics in a choice group separate from
                        // the regular prizes.
                        pk.choice = reveal.set + 50; pk.choiceSlot = k;
                        Emit(Ev.Reveal, pos, Vector2.zero, 3f, k == 0 ? "Not a scratch on you" : null, 0xFFFFFFFF);
                    }
            // The closing step comes at 3.4 s when flawless relics are shown, otherwise at 2.1 s.
            if (At(reveal.flawless && reveal.prizes ? 3.4f : 2.1f))
            {
                if (!run.tutorial) SpawnPickup(PickupKind.Heart, ClosestFree(at + new Vector2(0, -2.6f), 0.35f), 1, false);
                // The stable's target is tried 4.2 above center, then 2.8 above, then off to the
                // side; each candidate must lie inside the room with 1.6 of margin.
                var tz = at + Vector2.up * 4.2f;   // prefer above the center
                if (!room.Contains(tz, 1.6f)) tz = at + Vector2.up * 2.8f;
                if (!room.Contains(tz, 1.6f)) tz = at + new Vector2(5, 1.2f); // …or off to one side
                bool east = rng.Chance(0.5f);
                // The horse starts 3 cells outside the room's east or west edge, at the target's
                // height, and moves to tz at speed 10.
                npcs.Add(new Npc
                {
                    id = NewId(), kind = Interact.Stable,
                    pos = new Vector2(east ? room.cellRect.xMax + 3 : room.cellRect.xMin - 3, tz.y), to = tz, speed = 10f,
                    r = 1.2f, sprite = "horse"
                });
                // A bargain NPC appears with a 10% chance, and only when prizes were offered.
                if (reveal.prizes && rng.Chance(0.1f))
                    npcs.Add(new Npc { id = NewId(), kind = Interact.Bargain,
                        pos = ClosestFree(at + new Vector2(-5, -0.6f), 0.35f), r = 0.5f, sprite = "CH:GAMBLER" });
                // Clearing reveal ends the timeline, and UpdateReveal returns early from then on.
                reveal = null;
            }
        }

        /// <summary>
        /// Reads b.split and zeroes it so the split cannot repeat. It then fires that many shots in
        /// an even ring from just behind the bullet, rotated by 11 degrees; split 4 fires at 11,
        /// 101, 191 and 281 degrees. With a split of 0, only the hit event is emitted.
        /// </summary>
        void SplitShot(Bullet b)
        {
            int n = b.split; b.split = 0;
            var c = b.pos - b.vel.normalized * 0.15f;
            for (int i = 0; i < n; i++)
                FireBullet(c, Rot(Vector2.right, i * 360f / n + 11f),
                    5f, 1f, true, 2.6f);
            Emit(Ev.Hit, b.pos, Vector2.up, 1f, null, 0xFFFFFFFF);
        }

        /// <summary>
        /// A bomb in flight moves in a straight line from its start to its target, with a sine arc
        /// up to 1.8 high, and resolves by kind when it lands. Bombs that landed without being
        /// marked dead then burn down their fuse. Player bombs advance by the fixed DT rather than
        /// the dt passed in.
        /// </summary>
        void UpdateBombs(float dt)
        {
            foreach (var b in bombs)
            {
                float d = b.byPlayer ? DT : dt;
                if (!b.landed)
                {
                    b.t += d;
                    // f runs from 0 at launch to 1 at landing, so the arc's height peaks at f =
                    // 0.5.
                    float f = Mathf.Clamp01(b.t / b.dur);
                    b.pos = Vector2.Lerp(b.from, b.to, f);
                    b.height = Mathf.Sin(f * Mathf.PI) * 1.8f;
                    if (f >= 1)
                    {
                        b.landed = true; b.height = 0;
                        // A shell explodes on landing at its radius, with a damage argument of 0.
                        if (b.kind == BombKind.Shell) { b.dead = true; Explode(b.pos, b.radius, 0f, false, true); }
                        else if (b.kind == BombKind.Trap && !b.byPlayer)
                        {   // an enemy trap lands at a set distance from the player
                            b.dead = true;
                            var at = b.pos; var away = at - player.pos;
                            // A trap that lands within TrapKeepOff of the player is pushed out to
                            // exactly that distance. When the two points are under 0.02 apart
                            // (0.0004 squared), a random direction is used instead.
                            if (away.magnitude < TrapKeepOff)
                                at = player.pos + (away.sqrMagnitude > 0.0004f ? away.normalized
                                    : Rot(Vector2.right, rng.Range(0f, 360f))) * TrapKeepOff;
                            if (SolidAt(at) || IsPit(Mathf.FloorToInt(at.x), Mathf.FloorToInt(at.y))
                                || CircleBlocked(at, 0.3f)) at = ClosestFree(at, 0.3f);
                            // If relocation still leaves the trap within 1 unit of the player, no
                            // hazard is made. Otherwise it starts sprung with t at 3.3, and
                            // UpdateHazards re-arms it once t passes 4, about 0.7 s later.
                            if ((at - player.pos).magnitude >= 1f)
                                hazards.Add(new Hazard { id = NewId(), kind = HazardKind.Trap, pos = at,
                                    r = 0.4f, life = 14f, src = b.src, sprung = true, t = 3.3f });
                            Emit(Ev.Hit, at, Vector2.up, 3f, null, 0xFFFFFFFF);
                        }
                        else if (b.kind == BombKind.Trap)
                        {
                            b.dead = true;
                            // A player trap that lands on a solid or pit cell moves to the nearest
                            // free spot. It is lethal and lasts 40 s.
                            var at = (SolidAt(b.pos) || IsPit(Mathf.FloorToInt(b.pos.x), Mathf.FloorToInt(b.pos.y)))
                                ? ClosestFree(b.pos, 0.3f) : b.pos;
                            hazards.Add(new Hazard { id = NewId(), kind = HazardKind.Trap, pos = at,
                                r = 0.45f, byPlayer = true, lethal = true, life = 40f });
                            Emit(Ev.Hit, at, Vector2.up, 3f, null, 0xFFFFFFFF);
                        }
                        else if (b.kind == BombKind.Bottle)
                        {
                            b.dead = true;
                            if (b.keg)
                            {   // the keg poisons everything in range
                                foreach (var x in enemies)
                                {
                                    if (x.dead || x.spawnT > 0 || x.hidden) continue;
                                    // Poison is raised to at least 3 seconds and never shortened.
                                    // The range counts the enemy's own radius.
                                    if ((x.pos - b.pos).magnitude < b.radius + x.r) x.poison = Mathf.Max(x.poison, 3f);
                                }
                                Spill(b.pos, b.radius, false, 14f);
                                Emit(Ev.Slip, b.pos, Vector2.zero, 0, null, 0xFFFFFFFF);
                            }
                            else
                            {
                                // a burning bottle: player bottles scorch enemies in range, then a patch of fire
                                if (b.byPlayer)
                                    foreach (var x in enemies)
                                    {
                                        if (x.dead || x.spawnT > 0 || x.hidden) continue;
                                        if ((x.pos - b.pos).magnitude < b.radius + x.r) x.burn = Mathf.Max(x.burn, 2.5f);
                                    }
                                Emit(Ev.Fire, b.pos, Vector2.zero, 0, null, 0xFFFFFFFF);
                                // Fire patches form a 3×3 grid spaced 0.9 apart. Each of the four
                                // corners is dropped with a 50% chance, and cells inside solid
                                // tiles are skipped.
                                for (int gx = -1; gx <= 1; gx++)
                                for (int gy = -1; gy <= 1; gy++)
                                {
                                    if (Mathf.Abs(gx) + Mathf.Abs(gy) == 2 && rng.Chance(0.5f)) continue; // rounded corners
                                    var c = b.pos + new Vector2(gx, gy) * 0.9f;
                                    if (SolidAt(c)) continue;
                                    hazards.Add(new Hazard { id = NewId(), kind = HazardKind.Fire, pos = c,
                                        life = b.byPlayer ? 6f : 4.5f, byPlayer = b.byPlayer, r = 0.5f });
                                }
                            }
                        }
                    }
                }
                else
                {
                    // The fuse only counts down after landing, using the same DT-or-dt rule as the
                    // flight.
                    b.fuse -= d;
                    if (b.fuse <= 0f)
                    {
                        b.dead = true;
                        // blastBy is set only for the duration of this Explode call and reset to
                        // null right after.
                        blastBy = b.byPlayer ? "self_dynamite" : b.src;
                        Explode(b.pos, b.radius, b.dmg, b.byPlayer, !b.byPlayer);
                        blastBy = null;
                        // The player's own dynamite costs 1 hp within 85% of radius × blastSize,
                        // unless the player has blastImmune.
                        if (b.byPlayer && !player.st.blastImmune && (player.pos - b.pos).magnitude < b.radius * player.st.blastSize * 0.85f)
                            HurtPlayer(1, b.pos, "self_dynamite");
                    }
                }
            }
        }

        /// <summary>
        /// Ages every hazard. A hazard whose positive life runs out is marked dead and skips its
        /// effect that tick; hazards with life 0 or below never expire here.
        /// </summary>
        void UpdateHazards(float dt)
        {
            var p = player;
            for (int e = 0; e < hazards.Count; e++)
            {
                var h = hazards[e];
                h.t += dt;
                if (h.life > 0 && (h.life -= dt) <= 0) { h.dead = true; continue; }
                switch (h.kind)
                {
                    case HazardKind.Trap:
                        if (h.sprung)
                        {
                            // A sprung trap re-arms 4 seconds after it sprang, because t was reset
                            // to 0 at that moment.
                            if (h.t > 4f) h.sprung = false;
                        }
                        else
                        {
                            // Only enemy traps catch the player, within 0.45 units, and not while
                            // rolling or with hazardImmune. Catching the player also stops their
                            // movement.
                            if (!h.byPlayer && !p.st.hazardImmune && !p.Rolling
                                && (p.pos - h.pos).magnitude < 0.45f)
                            {
                                h.sprung = true; h.t = 0;
                                HurtPlayer(1, h.pos, h.src ?? "trap");
                                p.vel = Vector2.zero;
                                Emit(Ev.Bite, h.pos, Vector2.zero, 0, "trap", 0xFFFFFFFF);
                            }
                            foreach (var x in enemies)
                            {
                                // Checking h.sprung inside the loop means that once the trap has
                                // caught the player or an enemy, no further enemies are caught
                                // that tick.
                                if (x.dead || h.sprung || x.def.flying || x.hidden || x.spawnT > 0)
                                    continue;
                                // A normal trap's reach is 0.45. A lethal trap's reach is 0.55
                                // plus half the enemy's radius.
                                if ((x.pos - h.pos).magnitude < (h.lethal ? 0.55f : 0.45f) + (h.lethal ? x.r * 0.5f : 0f))
                                {
                                    // Normal traps ignore bosses; lethal ones catch them but only
                                    // deal 40, and they burn out soon after springing.
                                    if (h.lethal || !x.def.boss)
                                    {
                                        h.sprung = true; h.t = 0;
                                        Emit(Ev.Bite, h.pos, Vector2.zero, 0, "trap", 0xFFFFFFFF);
                                        // A normal trap deals h.bite when it is positive,
                                        // otherwise 15, and stuns for 1.5 s.
                                        if (h.lethal) { HurtEnemy(x, x.def.boss || IsMiniBoss(x) ? 40 : 99999, Vector2.zero, false); h.life = 0.7f; }
                                        else { HurtEnemy(x, h.bite > 0 ? h.bite : 15f, Vector2.zero, false); x.stun = 1.5f; }
                                    }
                                }
                            }
                        }
                        break;
                    case HazardKind.Oil:
                        UpdateOil(h);
                        break;
                    case HazardKind.Rockfall:
                        // Rockfall shows as sprung from 4.2 s and strikes at 5.4 s. It then
                        // restarts from a random 0–1.5 s, so each cycle lasts 3.9 to 5.4 seconds.
                        if (h.t > 4.2f) h.sprung = true;
                        if (h.t > 5.4f)
                        {
                            h.t = rng.Range(0f, 1.5f); h.sprung = false;
                            Emit(Ev.RockFall, h.pos, Vector2.zero, 0, null, 0xFFFFFFFF);
                            // A strike hits the player within 0.85 units, and hits grounded,
                            // spawned, non-boss enemies in the same range for 12.
                            if ((p.pos - h.pos).magnitude < 0.85f) HurtPlayer(1, h.pos + Vector2.up, "rockfall");
                            foreach (var x in enemies)
                                if (!x.dead && !x.def.flying && x.spawnT <= 0 && !x.def.boss
                                    && (x.pos - h.pos).magnitude < 0.85f) HurtEnemy(x, 12, Vector2.zero, false);
                        }
                        break;
                    case HazardKind.Fire:
                        if (!h.own && !p.st.hazardImmune && !p.st.fireImmune && h.src != "oilskin" && (p.pos - h.pos).magnitude < 0.55f)
                            HurtPlayer(1, h.pos, h.src ?? "fire");
                        // Only non-player fires ignite flammable props that have not yet caught
                        // fire.
                        if (!h.byPlayer)
                        {
                            foreach (var x in props)
                                if (!x.dead && x.burnT <= 0 && x.Flammable && x.Overlaps(h.pos, h.r + 0.25f))
                                { x.burnT = rng.Range(3.5f, 5f); Emit(Ev.Fire, x.pos, Vector2.zero, 0f, null, 0xFFFFFFFF); }
                        }
                        // grounded enemies in the flames keep burning a while
                        foreach (var x in enemies)
                            if (!x.dead && !x.def.flying && x.spawnT <= 0 && (x.pos - h.pos).magnitude < 0.6f)
                                x.burn = Mathf.Max(x.burn, 2f);
                        break;
                }
            }
        }

        /// <summary>
        /// A burning prop hurts the player if they are within its half-width plus 0.35. When it
        /// burns out, it turns to ash, and each unburnt flammable prop overlapping it has a 50%
        /// chance to catch, so fire spreads prop by prop.
        /// </summary>
        void UpdateBurning(float dt)
        {
            foreach (var x in props)
            {
                if (x.dead || x.burnT <= 0) continue;
                x.burnT -= dt;
                if ((player.pos - x.pos).magnitude < x.half.x + 0.35f && !player.st.fireImmune && !player.st.hazardImmune)
                    HurtPlayer(1, x.pos, "fire");
                if (x.burnT <= 0f)
                {
                    x.dead = true;
                    Emit(Ev.PropBreak, x.pos, Vector2.zero, (float)x.kind, "ash", 0xFFFFFFFF);
                    foreach (var y in props)
                        if (!y.dead && y.burnT <= 0 && y.Flammable && y.Overlaps(x.pos, x.half.x + 0.5f) && rng.Chance(0.5f))
                            y.burnT = rng.Range(3f, 4.5f);
                }
            }
        }

        /// <summary>
        /// Tossed pickups follow their toss and do nothing else until they land. Loose pickups
        /// slide with friction, drift toward the player, and are collected within 0.6 units.
        /// </summary>
        void UpdatePickups(float dt)
        {
            var p = player;
            SpreadPickups(dt);
            foreach (var k in pickups)
            {
                if (k.flyT > 0)
                {   // the toss: ease in, then land
                    k.flyT -= dt;
                    float f = Mathf.Clamp01(1f - k.flyT / k.flyDur);
                    // This is an ease-out curve, 1 − (1−f)²; halfway through the flight (f = 0.5)
                    // the pickup is 75% of the way there.
                    k.pos = Vector2.Lerp(k.from, k.to, 1 - (1 - f) * (1 - f));
                    if (k.flyT <= 0f)
                    {
                        // A pickup landing on a deep spot moves to the nearest free spot. Age is
                        // raised to at least 0.46, so a landed toss skips the 0.35 s wait below.
                        k.pos = Deep(k.to) ? ClosestFree(k.to, 0.2f) : k.to;
                        k.age = Mathf.Max(k.age, 0.46f);
                    }
                    continue;
                }
                k.age += dt;
                if (k.vel.sqrMagnitude > 0.001f)
                {
                    Move(ref k.pos, k.vel * dt, 0.15f, true, false);
                    // Sliding pickups lose 14 units/s of speed every second until they stop.
                    k.vel = Vector2.MoveTowards(k.vel, Vector2.zero, 14f * dt);
                }

                // Priced pickups and items are never pulled toward the player or auto-collected.
                if (k.price > 0 || k.kind == PickupKind.Item) continue;
                if (k.age < 0.35f) continue; // let the toss arc finish
                float d = (k.pos - p.pos).magnitude;
                // Magnet coins home in from any distance, at 10 + 6 × age units per second.
                if (k.kind == PickupKind.Coin && k.magnet)
                    k.pos = Vector2.MoveTowards(k.pos, p.pos, (10 + k.age * 6f) * dt);
                else if (k.kind == PickupKind.Coin || k.kind == PickupKind.Paper)
                {
                    // Within 2.6 units, coins and paper are pulled at 9 − 2d; d = 2 gives 5
                    // units/s, and d = 0.5 gives 8.
                    if (d < 2.6f) k.pos = Vector2.MoveTowards(k.pos, p.pos, (9f - d * 2f) * dt);
                }
                // d was measured before this tick's pull.
                if (d < 0.6f) TryAutoCollect(k);
            }
        }

        /// <summary>
        /// Declines only three cases: hearts at full hp, armor at 4 or more, and ammo when every
        /// finite weapon is already at max. Everything else is collected.
        /// </summary>
        void TryAutoCollect(Pickup k)
        {
            var p = player;
            switch (k.kind)
            {
                case PickupKind.Heart: if (p.hp >= p.maxHp) return; break;
                case PickupKind.Armor: if (p.armor >= 4) return; break;
                case PickupKind.Ammo:
                    bool need = false;
                    foreach (var w in p.weapons) if (!w.Infinite && w.ammo < w.def.maxAmmo) need = true;
                    if (!need) return; break;
            }
            Collect(k);
        }

        /// <summary>
        /// A utility replaces the current one with full charges. For other non-relic kinds, an
        /// owned weapon with that id becomes current; otherwise the item is added. A relic toggles:
        /// an owned one is removed and stats are recalculated, otherwise it is added. The return
        /// value is a display name, prefixed "- " on removal.
        /// </summary>
        public string DevGive(ItemKind kind, string id)
        {
            var p = player;
            if (kind == ItemKind.Utility)
            {
                p.utility = Content.Utility(id);
                p.utilCharge = p.utility.rooms;
                return p.utility.name;
            }
            if (kind != ItemKind.Relic)
            {
                foreach (var w in p.weapons)
                    if (w.def.id == id) { p.cur = p.weapons.IndexOf(w); p.reloading = false; return w.def.name; }
                AddItem(kind, id); return Content.Weapon(id).name;
            }
            for (int i = 0; i < p.relics.Count; i++)
                if (p.relics[i].id == id)
                {
                    string nm = p.relics[i].name; p.relics.RemoveAt(i);
                    if (id == "amulet_stchristopher") p.medalBase = 0;
                    Recalc();
                    // Hp is clamped after Recalc in case removing the relic lowered maxHp.
                    p.hp = Mathf.Min(p.hp, p.maxHp);
                    if (id == "amulet_compass") ArmVault(true); // up now if in a chest room
                    return "- " + nm;
                }
            AddItem(kind, id);
            return Content.Relic(id).name;
        }

        /// <summary>
        /// Keys and dynamite are raised to at least 9 and never lowered. Gold always gains 500, and
        /// every magazine and finite reserve is filled.
        /// </summary>
        public void DevRefill()
        {
            var p = player;
            p.hp = p.maxHp;
            p.keys = Mathf.Max(p.keys, 9);
            p.dynamite = Mathf.Max(p.dynamite, 9);
            p.gold += 500;
            if (p.utility != null) p.utilCharge = p.utility.rooms;
            foreach (var w in p.weapons) { w.mag = w.Cap; if (!w.Infinite) w.ammo = w.def.maxAmmo; }
            p.reloading = false;
        }

        // the room containing the player, else the current room, else the nearest visible one
        int DevRoom()
        {
            int at = map.RoomAt(player.pos);
            if (at >= 0) return at;
            if (curRoom >= 0) return curRoom;
            int best = -1; float bd = 1e9f;
            foreach (var r in map.rooms)
            {
                float d = (r.Center - player.pos).sqrMagnitude;
                // Secret rooms count only once opened. If no room qualifies, the result stays −1.
                if (d < bd && (!r.secret || r.opened)) { bd = d; best = r.id; }
            }
            return best;
        }

        /// <summary>
        /// Returns how many enemies actually spawned, which is 0 when no room can be found.
        /// </summary>
        public int DevSpawn(string id, int n)
        {
            var def = Content.Enemy(id);
            int ri = DevRoom();
            if (ri < 0) return 0;
            int c = 0;
            for (int i = 0; i < n; i++)
            {
                Vector2 spot = player.pos;
                // Tries up to 24 random spots 3.5–6 units away in the same room; if none is
                // free it falls back to ClosestFree near the player.
                for (int t = 0; t < 24; t++)
                {
                    var d = player.pos + Rot(Vector2.right, rng.Range(0f, 360f)) * rng.Range(3.5f, 6f);
                    // A sample counts only if it falls in the same room and a circle of the
                    // enemy's radius + 0.1 there is unblocked.
                    if (map.RoomAt(d) == ri && !CircleBlocked(d, def.radius + 0.1f, def.flying, def.flying))
                    {
                        spot = d; break;
                    }
                }
                // The spot still being equal to the player's position means none of the 24 samples
                // succeeded.
                if (spot == player.pos)
                    spot = ClosestFree(player.pos + Rot(Vector2.right, rng.Range(0f, 360f)) * 3f, def.radius);
                // Spawns that succeed are alerted at once and counted; a null result from
                // SpawnEnemy is not counted.
                var e = SpawnEnemy(def, spot, ri, 0.5f + i * 0.08f);
                if (e != null)
                {
                    e.alerted = true;
                    c++;
                }
            }
            return c;
        }

        /// <summary>
        /// Drops n papers 1.6 units to the player's right.
        /// </summary>
        public void DevPapers(int n)
        {
            DropPapers(player.pos + Vector2.right * 1.6f, n);
        }
    }
}
