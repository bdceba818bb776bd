/*
 * Handles the player's pouch utilities, the riders they summon, damage and healing of the player,
 * and the per-tick interaction prompt. UseUtility resets the pouch charge, then switches on the
 * utility kind to queue bombs or riders, set status timers or change enemies, and emits events;
 * kinds with no valid target refund the charge and return early. UpdateRiders moves those riders
 * and lets them hit enemies and cancel enemy bullets. HurtPlayer applies the damage modifiers,
 * then on a lethal hit tries the locket, last rites and medal revives in that order before the
 * player dies. UpdateInteract picks the closest interactable each tick, writes its prompt, and
 * acts only on a press once the interact cooldown has run out; NpcPrompt and the price helpers
 * supply the text.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rogue.Sim
{
    /// <summary>
    /// The simulation: one floor, player, enemies, projectiles.
    /// Update(input) advances the game by one fixed tick and pushes events.
    /// No UnityEngine rendering dependencies live here.
    /// </summary>
    public partial class World
    {
        /// <summary>Cast the overworld trick in the equipped pouch slot. Sized
        /// so every kind finishes inside one room; the cooldown counts in rooms.</summary>
        private void UseUtility(Vector2 aim)
        {
            var p = player;
            var b = p.utility;
            // The cooldown counts rooms upward. With utilFaster a 3-room utility restarts at 1, a
            // one-room head start, while a 1-room utility gets min(1, 0) = 0 and so no head start.
            p.utilCharge = p.st.utilFaster ? Mathf.Min(1, b.rooms - 1) : 0;
            // Clamps the throw to reach along the aim direction: aiming 10 units away with reach 7
            // lands 7 units out, and a closer aim lands exactly on the cursor.
            Vector2 Lob(float reach) { return p.pos + Vector2.ClampMagnitude(aim - p.pos, reach); }

            switch (b.kind)
            {
                case UtilityKind.BearTrap:
                    // Thrown bombs arc from half a unit above the player to the lobbed point over
                    // dur seconds.
                    bombs.Add(new Bomb { id = NewId(), kind = BombKind.Trap, from = p.pos + Vector2.up * .5f,
                        to = Lob(6.5f), pos = p.pos, dur = .5f, byPlayer = true });
                    Emit(Ev.Throw, p.pos, p.aim, 0, "trap"); break;
                case UtilityKind.Smoke:
                    // Only live enemies in the current room are blinded, for 4 seconds.
                    foreach (var e in enemies) if (!e.dead && e.room == curRoom) e.blind = 4;
                    Emit(Ev.Smoke, p.pos, default, 4); break;
                case UtilityKind.DynaBundle:
                    bombs.Add(new Bomb { id = NewId(), kind = BombKind.Dynamite, from = p.pos + Vector2.up * .5f,
                        to = Lob(7), pos = p.pos, dur = .6f, fuse = .7f, byPlayer = true, radius = 3.5f,
                        dmg = 60 + run.floor * 10 });
                    break;
                case UtilityKind.Lasso:
                {
                    var e = NearestEnemy(p.pos, 9);
                    // Setting utilCharge to b.rooms hands the full charge back, and returning here
                    // skips the name popup at the end.
                    if (e == null) { p.utilCharge = b.rooms; Emit(Ev.Denied, p.pos, default, 0, "Nobody in reach"); return; }
                    // Rope time grows with distance, 1/45 s per unit: 9 units gives .2 s, while 2
                    // units gives .044 and is raised to the .07 floor.
                    e.ropeDur = e.ropeT = Mathf.Clamp((e.pos - p.pos).magnitude / 45f, .07f, .2f);
                    Emit(Ev.Lasso, p.pos, e.pos - p.pos, 1); break;
                }
                case UtilityKind.Tonic: p.tonicT = 6; break;
                // Armor is capped at 4 plates, the same cap the armorer checks.
                case UtilityKind.Plate: p.armor = Mathf.Min(4, p.armor + 1); Emit(Ev.Text, p.pos + Vector2.up * 1.9f, default, 1, "+1 armor", 0xFFC0C8E0); break;
                case UtilityKind.Horn:
                    // Falls back to the current facing when the aim is within .1 unit of the
                    // player, so a near-zero vector is never normalized.
                    p.chargeDir = (aim - p.pos).sqrMagnitude > .01f ? (aim - p.pos).normalized : p.aim;
                    // Clearing roll, root and the bull state stops those movements running
                    // alongside the 5-second charge; ramT is reset on every enemy, not only those
                    // in the room.
                    p.chargeT = 5; p.rollT = 0; p.rootT = 0; p.bullAt = null; p.bullGoalT = 0;
                    p.vel = Vector2.zero;
                    foreach (var e in enemies) e.ramT = 0;
                    Emit(Ev.Charge, p.pos, p.chargeDir);
                    break;
                // Fills the magazine to capacity, refills reserve ammo only for weapons that don't
                // have infinite ammo, and cancels any reload in progress.
                case UtilityKind.Bandolier: { var w = p.W; w.mag = w.Cap; if (!w.Infinite) w.ammo = w.def.maxAmmo; p.reloading = false; } break;
                case UtilityKind.Deck:
                {
                    bool anyone = false;
                    // The deck needs at least one enemy in the room that is not hidden.
                    foreach (var e in RoomEnemies()) if (!e.hidden) { anyone = true; break; }
                    if (!anyone) { p.utilCharge = b.rooms; Emit(Ev.Denied, p.pos, default, 0, "Nobody to deal to"); return; }
                    DealMarkedDeck();
                    break;
                }
                case UtilityKind.SnakeOil: Heal(2); break;
                case UtilityKind.WhiskeyBarrel:
                    bombs.Add(new Bomb { id = NewId(), kind = BombKind.Bottle, keg = true, from = p.pos + Vector2.up * .5f,
                        to = Lob(7), dur = .7f, byPlayer = true, radius = 1.8f, dmg = 0 });
                    break;
                case UtilityKind.Telegraph: SummonDeputy(); break;
                case UtilityKind.DecoyHat:
                    // The hat lands at the nearest free spot to the lobbed point and lasts 4
                    // seconds.
                    p.decoyPos = ClosestFree(Lob(7), .3f); p.decoyT = 4;
                    Emit(Ev.Throw, p.pos, p.decoyPos - p.pos, 0, "hat"); break;
                case UtilityKind.MedWagon: CookThrows(); break;
                case UtilityKind.Stampede:
                    // Mounting is refused while the player is in a cart or boat.
                    if (p.cart != null || p.boat != null) { p.utilCharge = b.rooms; Emit(Ev.Denied, p.pos, default, 0, "Not from in here"); return; }
                    p.horseWait = .55f; p.horseT = 0;
                    Emit(Ev.Mount, p.pos, p.aim, 1);
                    break;
                case UtilityKind.PocketWatch: slowT = 3; Emit(Ev.SlowTime, p.pos, default, 3); break;
                case UtilityKind.FlashPowder:
                    // Bosses are exempt from the flash. Stun is raised to 1.5 s, never
                    // shortened, and any windup telegraph is cancelled.
                    foreach (var e in enemies) if (!e.dead && e.room == curRoom && !e.def.boss) { e.stun = Mathf.Max(e.stun, 1.5f); e.telegraph = false; }
                    // Every enemy bullet is removed, including any outside the current room.
                    foreach (var bb in bullets) if (bb.enemy) bb.dead = true;
                    Emit(Ev.Flash, p.pos, default); break;
                case UtilityKind.Kerosene:
                    bombs.Add(new Bomb { id = NewId(), kind = BombKind.Bottle, from = p.pos + Vector2.up * .5f,
                        to = Lob(7), dur = .6f, byPlayer = true, radius = 1.6f });
                    break;
                case UtilityKind.Bugle:
                    var rm = Room;
                    if (rm == null) { p.utilCharge = b.rooms; Emit(Ev.Denied, p.pos, default, 0, "No room to charge"); return; }
                    for (int i = 0; i < 4; i++)
                    {
                        // Spreads four riders evenly from one unit inside the bottom edge to one
                        // unit inside the top: a room 10 high gives offsets 1, 3.67, 6.33 and 9.
                        float yy = rm.rect.yMin + 1 + i * (rm.rect.height - 2) / 3f;
                        // Riders start 2 units left of the room and run right at 12 units/s for 3
                        // s, so they cover 36 units.
                        riders.Add(new Rider { id = NewId(), pos = new Vector2(rm.rect.xMin - 2, yy), vel = new Vector2(12, 0), life = 3, r = .6f });
                    }
                    Emit(Ev.Bugle, p.pos, default);
                    break;
            }
            // Only uses that get past the switch show the utility's name in its rarity color; the
            // denied cases have already returned.
            Emit(Ev.Text, p.pos + Vector2.up * 1.6f, default, 1, b.name, Content.RarityColor(b.rarity));
        }

        private void UpdateRiders(float dt)
        {
            // A rider whose life runs out is flagged dead but still moves and hits on this tick.
            foreach (var r in riders)
            {
                r.pos += r.vel * dt;
                r.life -= dt;
                if (r.life <= 0) r.dead = true;
                foreach (var e in enemies)
                    if (!e.dead && e.spawnT <= 0 && (e.pos - r.pos).magnitude < e.r + .8f && e.t2 <= 0)
                    {
                        // Cattle deal 30 and horsemen 40, plus 8 per floor, so a horseman on floor
                        // 2 deals 56, with knockback 4 along the rider's heading.
                        HurtEnemy(e, (r.cattle ? 30 : 40) + run.floor * 8, r.vel.normalized * 4, false);
                        e.t2 = .5f;
                        // Cattle also stun non-boss enemies for at least .6 s without shortening a
                        // longer stun.
                        if (r.cattle && !e.def.boss) e.stun = Mathf.Max(e.stun, .6f);
                    }
                foreach (var bb in bullets)
                    if (bb.enemy && (bb.pos - r.pos).magnitude < 1) bb.dead = true;
            }
        }

        /// <summary>The boss trips over his own spurs.</summary>
        private void TutorMercy()
        {
            var b = boss;
            // A boss that is already stunned is left alone, so repeated hits don't retrigger the
            // mercy.
            if (b.stun > 0) return;
            b.stun = 4.5f; b.state = -1; b.t = 1.5f;
            b.telegraph = false; b.vel = Vector2.zero;
            foreach (var x in bullets) if (x.enemy) x.dead = true;
            Emit(Ev.Text, b.pos + Vector2.up * 3, default, 2.6f, "*trips over his own spurs*", 0xFFFFE080);
            var rm = map.rooms[b.room];
            for (int i = 0; i < 8; i++)
            {
                // Eight hearts ring the player at 45° steps offset by 22°, alternating 2.2 and 3.3
                // units out; a spot outside the room margin or blocked is swapped for a random
                // floor point.
                var q = player.pos + Rot(Vector2.right, i * 45 + 22) * (2.2f + (i % 2) * 1.1f);
                if (!rm.Contains(q, 1) || CircleBlocked(q, .3f)) q = RandomFloorIn(rm, 1.5f);
                SpawnPickup(PickupKind.Heart, q, 1, true);
            }
        }

        public void HurtPlayer(int halves, Vector2 from, string by = null)
        {
            var p = player;
            // While decoySwap is set, the hit goes to the swapped ally, or is dropped when there
            // is none.
            if (decoySwap)
            {
                if (swapNow != null) HurtAlly(swapNow, halves, from);
                return;
            }
            if (p.Invulnerable(god) || playerDead || p.downT > 0) return;
            // With no explicit source, the current acting attacker's name is used for poison
            // immunity and the death cause.
            string hit = by ?? acting;
            var s = p.st;
            var who = actingE;
            if (s.poisonImmune && (hit == "rattler" || hit == "cottonmouth" || hit == "scorpion")) return;
            // A grown attacker has a 50% chance to add one half heart.
            if (who != null && who.grown && rng.Chance(.5f)) halves++;
            // Doubling comes after the grown bonus, so a 1-half hit that gains a half becomes 4.
            if (s.beastFriend && BeastsWithYou) halves *= 2;
            // A plate absorbs the whole hit whatever its size.
            if (p.armor > 0) p.armor--; else p.hp -= halves;
            if (run.tutorial && boss != null && !boss.dead)
            {
                // In the tutorial with a live boss the player never drops below 1 half, and at 2
                // halves or fewer the boss trips.
                p.hp = Mathf.Max(p.hp, 1);
                if (p.hp <= 2) TutorMercy();
            }
            if (hit != null) killedBy = hit;
            run.hits++;
            p.iframes = 1.1f;
            p.flash = .2f;
            // Any hit wipes the bounty and the apron stacks.
            p.bounty = 0;
            p.apronStacks = 0;
            if (s.mourning) { slowT = Mathf.Max(slowT, 2.5f); Emit(Ev.SlowTime, p.pos, default, 2.5f); }
            if (s.calmHand) p.calmT = 3f;
            if (s.vengeance && who != null && !who.dead)
            {
                who.vengeT = time + 2;
                Emit(Ev.Text, Torso(who, who.def.scale) + Vector2.up * .9f, default, 1, "MARKED", 0xFFD0A0E0);
            }
            Emit(Ev.PlayerHurt, p.pos, (p.pos - from).normalized, halves);
            // Enemy bullets within 1.3 units are cleared so the same volley can't hit again after
            // the i-frames end.
            foreach (var b in bullets)
                if (b.enemy && (b.pos - p.pos).magnitude < 1.3f) b.dead = true;
            // Ranger spirit: being shot empties the chamber.
            if (s.ranger)
            {
                foreach (var b in bullets) if (b.enemy && (b.pos - p.pos).magnitude < 3.5f) b.dead = true;
                RingBurst(p.pos + Vector2.up * .5f, 16, 6 + run.floor * 2, false, 14f);
            }
            var r = Room;
            // The surviving branch ends here; everything after it handles a hit that took hp to 0
            // or below.
            if (p.hp > 0)
            {
                // The sombrero throw fires at most once per room, tracked by the room's deputyUsed
                // flag.
                if (s.sombrero && r != null && !r.deputyUsed) { r.deputyUsed = true; Throw("sombrero", 3, 10 + run.floor * 4); }
                if (s.mirrorVolley) MirrorVolley();
                // Last prayer fires only when the hit leaves exactly 1 half heart, and only once,
                // through prayerUsed.
                if (s.lastPrayer && !p.prayerUsed && p.hp == 1)
                {
                    p.prayerUsed = true;
                    Heal(2);
                    Emit(Ev.Text, p.pos + Vector2.up * 2, default, 1.4f, "Last prayer", 0xFFFFF0C0);
                }
                return;
            }
            // Revives are tried in order: locket, then last rites, then medal, and each is spent
            // once.
            if (HasRelic("amulet_locket") && !p.locketUsed)
            {
                p.locketUsed = true;
                p.hp = p.maxHp;
                p.iframes = 3;
                // A copy of the room's enemies is walked, so killing them inside the loop doesn't
                // alter the sequence being enumerated.
                foreach (var en in new List<Enemy>(RoomEnemies()))
                {
                    Explode(en.pos, 1.4f, 0, true);
                    // Regular enemies take 999. A boss already in phase 2 or later is killed;
                    // otherwise its hp is cut to at most a third and phases are started until it
                    // reaches phase 2.
                    if (!en.def.boss) HurtEnemy(en, 999, Vector2.zero, true);
                    else { en.transT = 0; if (en.phase >= 2) Kill(en); else { en.hp = Mathf.Min(en.hp, en.maxHp / 3f); while (en.phase < 2) BeginPhase(en); } }
                }
                foreach (var b in bullets) if (b.enemy) b.dead = true;
                Emit(Ev.Revive, p.pos, default, 9f, "Grandmother's Locket");
                return;
            }
            // Last rites needs the c_rites service bought this run and revives at 2 halves.
            if (run.services.Contains("c_rites") && !run.ritesUsed)
            {
                run.ritesUsed = true;
                p.hp = 2; p.iframes = 2.5f;
                foreach (var b in bullets) if (b.enemy) b.dead = true;
                Emit(Ev.Revive, p.pos, default, 0, "Last Rites");
                return;
            }
            if (s.medal && !p.medalUsed)
            {
                p.medalUsed = true;
                // The medal leaves the player at 1 half and downed for 1 s, and downT makes the
                // early check ignore further hits during that time.
                p.hp = 1; p.downT = 1f; p.iframes = 1.2f; p.rollT = 0;
                p.vel = Vector2.zero; p.reloading = false;
                foreach (var b in bullets) if (b.enemy) b.dead = true;
            }
            else
            {
                p.hp = 0;
                playerDead = true;
                Emit(Ev.PlayerDie, p.pos, default);
            }
        }

        public void Heal(int halves)
        {
            var p = player;
            // Healing is clamped to maxHp, but the event reports the requested amount, not what
            // was actually restored.
            p.hp = Mathf.Min(p.maxHp, p.hp + halves);
            Emit(Ev.Heal, p.pos, default, halves);
        }

        // ---------- interaction ----------

        private void UpdateInteract(bool press)
        {
            var p = player;
            // The prompt and near item are cleared every tick, so they only show while something
            // is in reach.
            prompt = null;
            nearItem = null;
            object best = null;
            // Anything must be closer than 1.3 units to be picked; Consider keeps shrinking this
            // bound to the closest found so far.
            float bestD = 1.3f;
            void Consider(Vector2 pos, object o)
            {
                var d = (pos - p.pos).magnitude;
                if (d < bestD) { bestD = d; best = o; }
            }
            // In town, chests and pickups are not offered.
            if (!run.town)
            {
                foreach (var ch in chests) if (!ch.opened) Consider(ch.pos, ch);
                // Pickups still in flight are skipped, and only items or priced wares are offered
                // here.
                foreach (var k in pickups) if (k.flyT <= 0 && (k.kind == PickupKind.Item || k.price > 0)) Consider(k.pos, k);
            }
            foreach (var n in npcs)
                if (!n.used && n.kind != Interact.Shopkeeper && n.kind != Interact.None && n.kind != Interact.Door
                    && (n.Arrived || n.roam))
                {
                    // Town NPCs count as 1.2 units closer, and any NPC wins within bestD + .4: an
                    // NPC 1.5 away beats a chest 1.2 away.
                    var d = (n.pos - p.pos).magnitude - (n.kind == Interact.Town ? 1.2f : 0f);
                    if (d < bestD + .4f) { bestD = d; best = n; }
                }
            // Tables are checked after NPCs against the bound an NPC may have set.
            foreach (var pr in props) if (pr.kind == PropKind.Table && !pr.flipped) Consider(pr.pos, pr);
            if (best == null) return;

            if (best is Chest c)
            {
                // The shield opens one locked chest for free while freeChestLeft is still set.
                bool railroad = !c.free && p.st.freeChest && p.freeChestLeft;
                bool open = c.free || railroad;
                prompt = c.free ? "[E] Open chest"
                    : c.supply && p.keys > 0 ? "[E] Unlock supply cache (1 key)"
                    : open ? "[E] Open chest (Railroad Detective's Shield)"
                    : p.keys > 0 ? "[E] Unlock chest (1 key)" : "Locked: needs a key. Dynamite [Q] blows it open, but only the supplies survive";
                // The prompt is written every tick, but acting needs a press and an elapsed
                // cooldown.
                if (!press || p.interactCd > 0) return;
                p.interactCd = .3f;
                if (open)
                {
                    // Using the shield spends its free open, and railroadPlus adds extra supplies
                    // to that chest.
                    if (railroad) { p.freeChestLeft = false; if (p.st.railroadPlus) ExtraSupplies(c); }
                    OpenChest(c);
                }
                else if (p.keys > 0)
                {
                    p.keys--;
                    OpenChest(c);
                }
                else Emit(Ev.Denied, c.pos, default, 0, "Locked");
            }
            else if (best is Pickup k)
            {
                if (k.kind == PickupKind.Item) nearItem = k;
                if (k.price > 0)
                {
                    int price = Price(k);
                    // Whiskey at full health is refused and no gold is spent.
                    bool wasted = k.kind == PickupKind.Heart && p.hp >= p.maxHp;
                    prompt = wasted ? "Whiskey: you are not hurt" : $"[E] Buy {PickupName(k)} for ${price}";
                    var rmS = Room;
                    // Top hat gives one free reroll per shop room, triggered by the reroll press
                    // rather than interact.
                    if (p.st.tophat && k.kind == PickupKind.Item && rmS != null && rmS.type == RoomType.Shop && !rmS.rerollUsed)
                    {
                        prompt += "   ·   [R] Swap it for something else, free";
                        if (p.rerollPress && p.interactCd <= 0)
                        {
                            p.interactCd = .3f;
                            SwapWare(k, rmS);
                            return;
                        }
                    }
                    if (!press || p.interactCd > 0) return;
                    p.interactCd = .3f;
                    if (wasted) Emit(Ev.Denied, k.pos, default, 0, "You are not hurt");
                    else if (p.gold >= price)
                    {
                        p.gold -= price;
                        // Price is zeroed before Collect, so the ware is taken as an ordinary
                        // pickup.
                        k.price = 0;
                        run.shopBuys++;
                        if (k.kind == PickupKind.Item) run.shopItems++;
                        Emit(Ev.Buy, k.pos, default, price);
                        Collect(k);
                    }
                    else Emit(Ev.Denied, k.pos, default, 0, "Not enough money");
                }
                else
                {
                    // With choice > 0, taking one prize leaves the others behind unless the player
                    // has bargain.
                    prompt = k.choice > 0 && !p.bargain ? "[E] Take " + k.ItemName + "  (the other prizes are left behind)" : "[E] Take " + k.ItemName;
                    if (!press || p.interactCd > 0) return;
                    p.interactCd = .3f;
                    Collect(k);
                }
            }
            else if (best is Npc npc)
            {
                prompt = NpcPrompt(npc);
                if (!press || p.interactCd > 0) return;
                p.interactCd = .4f;
                UseNpc(npc);
            }
            else if (best is Prop pr)
            {
                prompt = "[E] Flip the table for cover";
                if (press && p.interactCd <= 0)
                {
                    p.interactCd = .3f;
                    pr.flipped = true;
                    pr.blocksShots = true;
                    // A flipped table blocks shots and has 26 hp.
                    pr.hp = 26;
                    pr.half = new Vector2(.48f, .22f);
                    Emit(Ev.Hit, pr.pos, default);
                }
            }
        }

        /// <summary>After the skill adjustments: the final price of something.</summary>
        public int Price(Pickup k) => Mathf.Max(1, Mathf.RoundToInt(k.price * player.st.price * Biome.priceMult));

        /// <summary>
        /// Any kind not listed is named Gold; paper money takes a plural except when the amount is
        /// 1.
        /// </summary>
        public static string PickupName(Pickup k)
        {
            switch (k.kind)
            {
                case PickupKind.Heart: return "Whiskey (heal)";
                case PickupKind.Key: return "Key";
                case PickupKind.Dynamite: return "Dynamite";
                case PickupKind.Ammo: return "Ammunition";
                case PickupKind.Armor: return "Steel Plate (armor)";
                case PickupKind.Item: return k.ItemName;
                case PickupKind.Paper: return $"+{k.amount} Paper Dollar{(k.amount == 1 ? "" : "s")}";
                default: return "Gold";
            }
        }

        /// <summary>
        /// Smith, gallery and monte costs come from Scaled applied to a base price.
        /// </summary>
        private int SmithPrice => Scaled(40);
        private int GalleryPrice => Scaled(15);
        private int MontePrice => Scaled(20);

        private string NpcPrompt(Npc n)
        {
            // A door with index 0 leads in; any other index steps outside.
            if (n.kind == Interact.Door)
                return n.index == 0 ? "[E] Go into " + n.name : "[E] Step outside";
            if (n.kind == Interact.Graves) return "[E] Read the stones: see your old adventures";
            if (n.kind == Interact.Hero) return "[E] Talk to " + n.name;
            // After the first talk, a town NPC's prompt switches to that NPC's action from
            // Town.Get.
            if (n.kind == Interact.Town) return n.talked ? "[E] " + Town.Get(n.talk).action : "[E] Talk to " + n.name;
            // Dialogue not yet heard comes before the service prompt, and Chat NPCs always offer
            // talk.
            if (n.talk != null && (!n.talked || n.kind == Interact.Chat)) return "[E] Talk to " + n.name;
            switch (n.kind)
            {
                case Interact.Stable: return run.tutorial ? "[E] Ride to Dusty Hollow" : Final ? "[E] Ride into the sunset" : "[E] Mount up and ride on";
                case Interact.SaveTent: return "[E] Make camp: save the run here";
                case Interact.Bargain: return "[E] Blood Money: lose 1 heart for good, take a second prize";
                case Interact.Camp: return "[E] Rest by the fire: heal 2 hearts";
                // A gun with forge above 1 is refused; otherwise the smith offers rework of the
                // held weapon.
                case Interact.Smith: return player.W.forge > 1 ? "The smith has already worked on this gun. Hold another one." : $"[E] Blacksmith: ${SmithPrice} to rework {player.W.def.name}  (+25% damage for good)";
                case Interact.Gallery: return $"[E] Shooting gallery: ${GalleryPrice}. Break 5 bottles in 6 seconds, win a prize";
                case Interact.Monte: return $"[E] Three-card monte: ${MontePrice}. Find the lady, win a prize";
                case Interact.MonteCard: return "[E] Turn this card";
                // Armor is capped at 4, and this price is a fixed 50 rather than scaled.
                case Interact.Armorer: return player.armor >= 4 ? "You can carry no more plate." : $"[E] Armorer: ${50} for a steel plate  (+1 armor)";
                case Interact.Board: return run.wanted > 0 ? $"[E] Pay ${WantedFee} to take your name off the board"
                    : "[E] Take the contract: the next fight has an extra wave and pays a bounty";
                case Interact.Pan: return $"[E] Pan for gold  ({n.uses} left)";
                case Interact.Challenge: return $"[E] Ring the bell: 2 waves in 40 seconds for a prize";
                case Interact.Roulette: return $"[E] Roulette: bet ${Scaled(20)} on red  ({n.uses} left)";
                case Interact.Wheel: return $"[E] Wheel of fortune: ${Scaled(12)} a spin  ({n.uses} left)";
                case Interact.PokerMachine: return $"[E] Poker machine: ${Scaled(8)} a pull  ({n.uses} left)";
                case Interact.Doctor: return $"[E] Doctor: ${Scaled(25)} to heal 3 hearts";
                case Interact.Peddler: return $"[E] Trade 1 key for 3 dynamite  ({n.uses} left)";
                case Interact.Prospector: return "[E] Give 1 dynamite: he blasts the vein and you get the gold";
                case Interact.Widow: return $"[E] Buy her late husband's gun for ${Scaled(30)}";
                case Interact.HighCard: return $"[E] High card: bet ${Scaled(15)}, win double  ({n.uses} left)";
            }
            // Kinds without a prompt return null, so no text is shown for them.
            return null;
        }
    }
}
