using UnityEngine;

namespace Rogue.Sim
{
    public partial class World
    {
        // ═══ Bullets ═════════════════════════════════════════════════════
        /// <summary>
        /// Puts one bullet in flight; UpdateBullets moves it and lands its hits. dir need not be
        /// normalised. Enemy bullets fly at the hero's and the difficulty's bullet speed, so a
        /// speed of 10 on easy with Sheriff Crane becomes 10 × 0.9 × 0.88.
        /// </summary>
        public Bullet FireBullet(Vector2 from, Vector2 dir, float speed, float damage, bool enemy, float life)
        {
            if (enemy) speed *= player.st.enemyBulletSpeed * DiffBullet;
            var b = new Bullet { id = NewId(), pos = from, start = from, vel = dir.normalized * speed, dmg = damage, enemy = enemy, life = life, life0 = life };
            bullets.Add(b);
            return b;
        }

        /// <summary>A boss pattern's bullet: one half-heart hit, owned by e, drawn as kind (null is the plain enemy ball).</summary>
        Bullet EnemyBullet(Enemy e, Vector2 from, Vector2 dir, float speed, float life, string kind)
        {
            var b = FireBullet(from, dir, speed, 1f, true, life);
            b.owner = e;
            b.proj = kind;
            return b;
        }

        // ═══ Blasts and props ════════════════════════════════════════════
        /// <summary>
        /// A blast of the given radius. Damage falls from full at the centre to half at the edge
        /// and hurts every enemy in reach; hurtsPlayer costs the hero half a heart (blastImmune
        /// saves him). A player blast is scaled by blastSize and blastDmg, opens cracked walls,
        /// and sets off a chain blast on every kill with chainBlast. Player dynamite also bursts
        /// locked chests, leaving only the supplies. Props take at least 10 damage, BlastProof art
        /// none.
        /// </summary>
        public void Explode(Vector2 p, float radius, float damage, bool byPlayer, bool hurtsPlayer = false)
        {
            var st = player.st;
            if (byPlayer) { radius *= st.blastSize; damage *= st.blastDmg; }
            Emit(Ev.Explosion, p, default, radius);
            float Fall(Vector2 at) => Mathf.Lerp(1f, 0.5f, Mathf.Clamp01((at - p).magnitude / radius));
            if (damage > 0)
                foreach (var e in enemies.ToArray())
                {
                    if (e.dead || e.spawnT > 0 || e.hidden || (e.pos - p).magnitude > radius + e.r) continue;
                    HurtEnemy(e, damage * Fall(e.pos), (e.pos - p).normalized * 3f);
                    if (e.dead && byPlayer && st.chainBlast) chain.Add((e.pos, 0.2f));
                }
            if (hurtsPlayer && !st.blastImmune && (player.pos - p).magnitude < radius + player.r) HurtPlayer(1, p, blastBy);
            foreach (var pr in props.ToArray())
                if (!pr.dead && !BlastProof.Contains(pr.art) && pr.Overlaps(p, radius)) DamageProp(pr, Mathf.Max(damage, 10f) * Fall(pr.pos));
            if (blastBy == "self_dynamite")
                foreach (var c in chests.ToArray())
                    if (!c.opened && !c.free && (c.pos - p).magnitude < radius + c.r) { c.supply = true; OpenChest(c); }
            if (!byPlayer || run.town) return;
            foreach (var l in map.links)
            {
                if (!l.sealedShut || l.tiles == null) continue;
                foreach (var t in l.tiles)
                {
                    if (map.Get(t.x, t.y) != Tile.Cracked || (new Vector2(t.x + 0.5f, t.y + 0.5f) - p).magnitude > radius + 0.5f) continue;
                    var room = FloorGen.OpenSecret(map, l);
                    run.secretsFound++;
                    // The nav grid is built again, without the wall that just came down.
                    navMap = null;
                    var mid = l.tiles[l.tiles.Length / 2];
                    Emit(Ev.SecretOpen, new Vector2(mid.x + 0.5f, mid.y + 0.5f), default, 0f, room.vault ? "The vault" : null);
                    if (room.vault) { FillVault(room); Emit(Ev.Vault, room.Center); }
                    break;
                }
            }
        }

        /// <summary>
        /// Wears a destructible prop down; at zero it breaks (Ev.PropBreak carries its kind, Rock
        /// for StoneArt, and its art) and an explosive one goes up in a blast of its own.
        /// </summary>
        void DamageProp(Prop p, float dmg)
        {
            if (p.dead || !p.destructible) return;
            p.hp -= dmg;
            p.flash = 0.1f;
            if (p.hp > 0f) return;
            p.dead = true;
            Emit(Ev.PropBreak, p.pos, default, (float)(StoneArt.Contains(p.art) ? PropKind.Rock : p.kind), p.art);
            if (p.Explosive) Explode(p.pos + Vector2.up * 0.3f, 2f, 20 + run.floor * 3, true, true);
        }

        // ═══ Loot on the ground ══════════════════════════════════════════
        /// <summary>
        /// Lays an item on the ground and marks it seen, so it is not rolled again this run. A
        /// herald legendary puts its banner up when the player walks into its room.
        /// </summary>
        public Pickup SpawnItem(ItemRef it, Vector2 p, bool herald = false)
        {
            run.seen.Add(it.id);
            var k = SpawnPickup(PickupKind.Item, p, 1);
            k.itemKind = it.kind;
            k.itemId = it.id;
            k.herald = herald && it.rarity == Rarity.Legendary;
            return k;
        }

        /// <summary>Spills amount dollars as popped coins: bars of BarValue and nuggets of NuggetValue first, then single coins.</summary>
        public void SpawnGold(Vector2 p, int amount)
        {
            while (amount > 0)
            {
                int v = amount >= BarValue ? BarValue : amount >= NuggetValue ? NuggetValue : 1;
                SpawnPickup(PickupKind.Coin, p, v, true);
                amount -= v;
            }
        }

        public Chest SpawnChest(Vector2 p, Rarity r)
        {
            var c = new Chest { id = NewId(), pos = p, tier = r };
            chests.Add(c);
            return c;
        }

        /// <summary>
        /// Opens a chest: a supply cache tips out ammo and one more supply, any other chest one
        /// item of its tier (a tier better half the time with the Horseshoe Nail) that tumbles to
        /// its foot. Every chest holds up to ChestGoldMax dollars plus its bonus gold.
        /// </summary>
        void OpenChest(Chest c)
        {
            if (c.opened) return;
            c.opened = true;
            run.chestsOpened++;
            var tier = c.tier;
            if (player.st.chestNail && tier < Rarity.Legendary && rng.Chance(0.5f)) tier++;
            Emit(Ev.ChestOpen, c.pos, default, (int)tier);
            if (c.supply)
            {
                SpawnPickup(PickupKind.Ammo, c.pos, 1, true);
                SpawnPickup(rng.Pick(new[] { PickupKind.Heart, PickupKind.Key, PickupKind.Dynamite }), c.pos, 1, true);
            }
            else
            {
                var k = SpawnItem(RandomItem(tier), ClosestFree(c.pos + Vector2.down * 0.9f, 0.35f));
                k.from = c.pos; k.to = k.pos; k.pos = c.pos;
                k.flyT = k.flyDur = 0.45f;
                if (k.Rarity == Rarity.Legendary) Emit(Ev.Legendary, k.to, default, 0f, k.ItemName);
            }
            SpawnGold(c.pos, rng.Range(5, ChestGoldMax + 1) + c.bonusGold);
        }

        /// <summary>
        /// Pushes settled pickups that lie on top of each other apart (items need a tile, the rest
        /// 0.4), 1.5 units a second; wares and pickups in flight stay where they are.
        /// </summary>
        void SpreadPickups(float t)
        {
            for (int i = 0; i < pickups.Count; i++)
            {
                var a = pickups[i];
                if (a.dead || a.price > 0 || a.flyT > 0) continue;
                for (int j = i + 1; j < pickups.Count; j++)
                {
                    var b = pickups[j];
                    if (b.dead || b.price > 0 || b.flyT > 0) continue;
                    float need = a.kind == PickupKind.Item || b.kind == PickupKind.Item ? 1f : 0.4f;
                    var d = b.pos - a.pos;
                    if (d.sqrMagnitude >= need * need) continue;
                    // Two on the very same spot part along a direction taken from the id.
                    var dir = d.sqrMagnitude > 0.0001f ? d.normalized : Rot(Vector2.right, a.id * 137f);
                    Move(ref a.pos, -dir * 1.5f * t, 0.15f, true, false);
                    Move(ref b.pos, dir * 1.5f * t, 0.15f, true, false);
                }
            }
        }

        /// <summary>
        /// Takes a pickup: money, supplies, papers, or an item through AddItem, with Ev.Pickup
        /// (value the PickupKind, text and colour for the float). Taking one prize of a choice
        /// group leaves the rest behind and they vanish, unless Blood Money's bargain is held.
        /// </summary>
        void Collect(Pickup k)
        {
            var p = player;
            k.dead = true;
            string text = PickupName(k);
            uint col = 0xFFFFFFFF;
            switch (k.kind)
            {
                case PickupKind.Coin:
                    p.gold += k.amount;
                    run.goldEarned += k.amount;
                    text = "+$" + k.amount; col = 0xFFFFD060;
                    // Gold Tooth: every $60 picked up is a plate of armor, up to 4.
                    if (p.st.goldArmor)
                        for (p.goldCounter += k.amount; p.goldCounter >= 60; p.goldCounter -= 60) p.armor = Mathf.Min(4, p.armor + 1);
                    break;
                case PickupKind.Heart: Heal(2 * k.amount); col = 0xFFFF6659; break;
                case PickupKind.Key: p.keys += k.amount; col = 0xFFFFE673; break;
                case PickupKind.Dynamite: p.dynamite += k.amount; col = 0xFFFF8033; break;
                case PickupKind.Armor: p.armor = Mathf.Min(4, p.armor + k.amount); col = 0xFF99C0FF; break;
                case PickupKind.Paper: Town.Papers += k.amount; col = 0xFFFFE080; break;
                case PickupKind.Ammo:
                    // A box gives every gun 30% of its reserve; bigger amounts are rounds.
                    foreach (var w in p.weapons)
                        if (!w.Infinite) w.ammo = Mathf.Min(w.def.maxAmmo, w.ammo + (k.amount > 1 ? k.amount : Mathf.CeilToInt(w.def.maxAmmo * 0.3f)));
                    col = 0xFFC0E6FF;
                    break;
                case PickupKind.Item:
                    AddItem(k.itemKind, k.itemId);
                    col = Content.RarityColor(k.Rarity);
                    break;
            }
            Emit(Ev.Pickup, k.pos, default, (float)k.kind, text, col);
            if (k.choice <= 0) return;
            GlassRemember(k);
            if (p.bargain) { p.bargain = false; return; }
            foreach (var o in pickups)
                if (!o.dead && o.choice == k.choice) o.dead = true;
        }

        /// <summary>
        /// Gives the player an item: a gun goes in the belt and into hand, a utility replaces the
        /// one carried (charged), a relic pays its one-off gift and recalculates the stats, and a
        /// heart it adds comes full. The id is marked seen and found.
        /// </summary>
        void AddItem(ItemKind kind, string id)
        {
            var p = player;
            run.seen.Add(id);
            run.found.Add(id);
            if (kind == ItemKind.Weapon)
            {
                p.weapons.Add(new WeaponInst(Content.Weapon(id)));
                SwapTo(p.weapons.Count - 1);
                return;
            }
            if (kind == ItemKind.Utility)
            {
                p.utility = Content.Utility(id);
                p.utilCharge = p.utility.rooms;
                return;
            }
            p.relics.Add(Content.Relic(id));
            if (id == "poncho_buffalo") p.armor = Mathf.Min(4, p.armor + 2);
            if (id == "amulet_peso") p.gold += 50;
            if (id == "amulet_horseshoe") p.keys += 2;
            int had = p.maxHp;
            Recalc();
            if (p.maxHp > had) p.hp += p.maxHp - had;
            if (id == "amulet_compass") ArmVault(true);
        }

        public bool HasRelic(string id) => player.relics.Exists(r => r.id == id);

        // ═══ The hero ════════════════════════════════════════════════════
        /// <summary>
        /// Rebuilds player.st from the hero, the town services, the boons, the relics (each copy
        /// counts) and the difficulty, then maxHp from the hearts (2 halves each; the Diablo
        /// Sombrero caps it at 2 hearts, St. Christopher at 1) and clamps hp to it. Also sets the
        /// magazine multiplier every WeaponInst reads.
        /// </summary>
        void Recalc()
        {
            var p = player;
            var h = p.hero;
            var s = new Stats
            {
                speed = h.speed, rollCd = h.rollCd, reload = h.reload, rollTime = h.rollTime, rate = h.rate,
                enemyBulletSpeed = h.bulletSlow, luck = h.luck,
            };
            var have = run.services;
            if (have.Contains("s_talk")) s.revealMap = true;
            if (have.Contains("s_luck")) s.luck += 0.5f;
            if (have.Contains("g_oil")) s.reload *= 1.2f;
            if (have.Contains("g_hot")) s.dmg *= 1.25f;
            if (have.Contains("d_tonic")) s.bonusHearts += 1;
            if (have.Contains("d_surgeon")) s.bonusHearts += 2;
            foreach (var b in run.boons)
                switch (b)
                {
                    case StatBoon.Heart: s.bonusHearts++; break;
                    case StatBoon.HeartLoss: s.bonusHearts--; break;
                    case StatBoon.Damage: s.dmg *= 1.1f; break;
                    case StatBoon.FireRate: s.rate *= 1.1f; break;
                    case StatBoon.Speed: s.speed *= 1.1f; break;
                    case StatBoon.Reload: s.reload *= 1.1f; break;
                    case StatBoon.Luck: s.luck += 0.5f; break;
                }
            foreach (var r in p.relics)
                switch (r.id)
                {
                    case "poncho_oilskin": s.oilskin = true; break;
                    case "poncho_mourning": s.vengeance = true; break;
                    case "poncho_ghost": s.ghosts = true; break;
                    case "hat_coonskin": s.bulletSpeed *= 1.25f; s.range *= 1.5f; break;
                    case "hat_derby": s.derby = true; break;
                    case "hat_undertaker": s.killStack = true; break;
                    case "hat_devil": s.devil = true; break;
                    case "star_bounty": s.bountyGold++; break;
                    case "star_sheriff": s.bossDmg *= 1.25f; break;
                    case "star_railroad": s.freeChest = true; s.railroadPlus = true; break;
                    case "bullet_wadcutter": s.dmg *= 1.1f; s.knock *= 1.5f; break;
                    case "bullet_twin": s.twinChance += 0.15f; break;
                    case "bullet_poison": s.poison = 1f; break;
                    case "bullet_explosive": s.chainBlast = true; break;
                    case "bullet_judgement": s.judgement = true; break;
                    case "amulet_dice": s.crit += 0.2f; s.dice = true; break;
                    case "amulet_compass": s.compass2 = true; break;
                    case "amulet_bearclaw": s.rateOnKill = true; break;
                    case "amulet_goldtooth": s.goldArmor = true; break;
                    case "amulet_hourglass": s.hourglass = true; break;
                    case "poncho_bear": s.bonusHearts++; s.bearPelt = true; break;
                    case "hat_trapper": s.beastFriend = true; break;
                    case "bullet_brand": s.heat = true; break;
                    case "amulet_gator": s.gator = true; break;
                    case "star_chief": s.badge = true; break;
                    case "amulet_lastbullet": s.lastBullet = true; break;
                    case "amulet_mulebells": s.muleBells = true; break;
                    case "amulet_nail": s.chestNail = true; break;
                    case "bullet_powder": s.powder = true; break;
                    case "poncho_rattleboots": s.rattleBoots = true; break;
                    case "amulet_sleeve": s.sleeve = true; break;
                    case "poncho_pockets": s.magMult = 1.5f; break;
                    case "poncho_coyote": s.coyotePelt = true; break;
                    case "amulet_spurs": s.killRoll = true; break;
                    case "amulet_oldmap": s.oldMap = true; break;
                    case "hat_veil": s.veil = true; break;
                    case "star_notice": s.notice = true; break;
                    case "h_poncho_hat1": s.rollCd *= 0.8f; break;
                    case "h_poncho_hat2": s.rollShot = true; break;
                    case "h_poncho_am1": s.reloadCrit = true; break;
                    case "h_poncho_am2": s.gold *= 1.25f; break;
                    case "h_jim_hat1": s.jimLuck = true; break;
                    case "h_jim_hat2": s.sweetWide = true; break;
                    case "h_jim_am1": s.crit += 0.1f; s.critMult = 2.5f; break;
                    case "h_jim_am2": s.gold *= 1.3f; break;
                    case "h_sadie_hat1": s.mourning = true; break;
                    case "h_sadie_hat2": s.reload *= 1.25f; break;
                    case "h_sadie_am1": s.dmg *= 1.1f; break;
                    case "h_sadie_am2": s.closeRound = true; break;
                    case "h_doc_hat1": s.utilFaster = true; break;
                    case "h_doc_hat2": s.clearHeal = true; break;
                    case "h_doc_am1": s.execute = true; break;
                    case "h_doc_am2": s.calmHand = true; break;
                    case "h_burt_hat1": s.meleeReach = true; break;
                    case "h_burt_hat2": s.navvy = true; break;
                    case "h_burt_am1": s.meleeBlast = true; break;
                    case "h_burt_am2": s.bonusHearts++; break;
                    case "h_crane_hat1": s.floorArmor++; break;
                    case "h_crane_hat2": s.bulletSpeed *= 1.3f; s.range *= 1.3f; break;
                    case "h_crane_am1": s.floorKeys++; break;
                    case "h_crane_am2": s.markFirst = true; break;
                    case "h_mike_hat1": s.blastImmune = true; break;
                    case "h_mike_hat2": s.blastSize *= 1.3f; s.blastDmg *= 1.3f; break;
                    case "h_mike_am1": s.floorDynamite += 2; break;
                    case "h_mike_am2": s.dynaKills = true; break;
                    case "h_tracker_hat1": s.farShot = true; break;
                    case "h_tracker_hat2": s.quietStep = true; break;
                    case "h_tracker_am1": s.dogBite *= 2f; break;
                    case "h_tracker_am2": s.fullDraw = true; break;
                    case "poncho_preacher": s.lastPrayer = true; break;
                    case "hat_lampcap": s.specialSense = true; s.secretSense = true; break;
                    case "star_posse": s.posse = true; break;
                    case "bullet_salt": s.saltSlow = true; break;
                    case "bullet_frag": s.frag2 = true; break;
                    case "amulet_mirror": s.mirrorVolley = true; break;
                    case "amulet_whetstone": s.whet = true; break;
                    case "amulet_glove": s.glove = true; break;
                    case "poncho_apron": s.apron = true; break;
                    case "amulet_knuckles": s.knuckles = true; break;
                    case "amulet_plumb": s.steady = true; break;
                    case "poncho_wool": s.bonusHearts++; break;
                    case "poncho_duster": s.speed *= 1.1f; s.fireImmune = true; s.poisonImmune = true; break;
                    case "poncho_serape": s.rollCd *= 0.6f; s.rollTime *= 1.2f; break;
                    case "poncho_blood": s.bloodPoncho = true; break;
                    case "poncho_stranger": s.fanHammer = true; break;
                    case "hat_bowler": s.bowler = true; break;
                    case "hat_stetson": s.crit += 0.2f; break;
                    case "hat_sombrero": s.sombrero = true; break;
                    case "hat_kepi": s.kepi = true; break;
                    case "hat_tophat": s.tophat = true; s.price *= 0.75f; break;
                    case "hat_blackhat": s.priceOnHead = true; break;
                    case "star_tin": s.tinStar = true; break;
                    case "star_pinkerton": s.agent = true; break;
                    case "star_deputy": s.panic = true; break;
                    case "star_marshal": s.marshal = true; break;
                    case "star_ranger": s.ranger = true; break;
                    case "bullet_hollow": s.dmg *= 1.2f; break;
                    case "bullet_silver": s.silver = true; break;
                    case "bullet_ricochet": s.bounce += 2; s.aimAssist = true; break;
                    case "bullet_buckshot": s.extraPellets += 2; s.rate *= 0.75f; break;
                    case "bullet_incendiary": s.incendiary = true; break;
                    case "bullet_golden": s.golden75 = true; break;
                    case "amulet_rabbitfoot": s.luck += 1f; break;
                    case "amulet_peso": s.peso = true; break;
                    case "amulet_horseshoe": s.horseshoe = true; break;
                    case "amulet_rosary": s.rosary = true; break;
                    case "amulet_wolftooth": s.wolf = true; break;
                    case "amulet_feather": s.glide = true; s.speed *= 1.4f; break;
                    case "amulet_stchristopher": s.medal = true; break;
                    case "amulet_locket": s.bonusHearts++; break;
                    case "flawless_heart": s.bonusHearts++; break;
                    case "flawless_eye": s.dmg *= 1.1f; break;
                }
            // Easy rides out with one more heart.
            if (run.difficulty == Easy) s.bonusHearts++;
            int max = 2 * (h.hearts + s.bonusHearts);
            if (s.devil) max = Mathf.Min(max, 4);
            if (s.medal) max = Mathf.Min(max, 2);
            p.st = s;
            p.maxHp = Mathf.Max(2, max);
            p.hp = Mathf.Min(p.hp, p.maxHp);
            WeaponInst.MagMult = s.magMult;
        }

        /// <summary>
        /// Starts a dodge roll along dir: 0.36 s × rollTime, then a recovery of 0.35 s × rollCd
        /// (2 s with the Duelist's Glove). The Wolf Tooth's first roll in a room goes back from
        /// the aim and sets a wolf on the nearest enemy for half the gun's damage; the Bowler
        /// thumbs a round in and Poncho loads two, from the reserve. Emits Ev.Roll with the direction.
        /// </summary>
        void StartRoll(Vector2 dir)
        {
            var p = player;
            if (p.st.wolf && curRoom >= 0 && wolfRoom != curRoom)
            {
                wolfRoom = curRoom;
                dir = -p.aim;
                Throw("wolf", 1, p.W.def.damage * p.st.dmg * 0.5f);
            }
            p.rollDir = dir;
            p.rollT = p.rollTotal = 0.36f * p.st.rollTime;
            p.rollCd = p.st.glove ? 2f : p.rollTotal + 0.35f * p.st.rollCd;
            trampled.Clear();
            var w = p.W;
            for (int n = (p.st.bowler ? 1 : 0) + (p.hero != null && p.hero.id == "poncho" ? 2 : 0); n > 0 && !w.def.HandToHand && w.mag < w.Cap && (w.Infinite || w.ammo > 0); n--) { w.mag++; if (!w.Infinite) w.ammo--; }
            Emit(Ev.Roll, p.pos, dir);
        }

        // ═══ Progress ════════════════════════════════════════════════════
        /// <summary>Records a boss beaten outside the tutorial: Content.Beaten and one more win for the hero (Meta.Save keeps both).</summary>
        void BossMeta(EnemyDef d)
        {
            Content.Beaten.Add(d.id);
            Content.HeroWins[player.hero.id] = Content.Wins(player.hero.id) + 1;
        }

        /// <summary>
        /// Rides on to the next floor in biomeKey (null: the world picks one of NextBiomes). The
        /// ride heals floorHeal halves, a heart more with the church's Blessing, and a floor
        /// without a legendary raises the trail's legendary pity. NewFloor adds the key to
        /// run.path.
        /// </summary>
        public void AdvanceFloor(string biomeKey)
        {
            if (biomeKey == null)
            {
                var next = NextBiomes();
                if (next.Count > 0) biomeKey = rng.Pick(next).key;
            }
            Heal(player.hero.floorHeal + (run.services.Contains("c_bless") ? 2 : 0));
            if (!run.uniqueThisFloor) run.trailLeg += 1f;
            run.uniqueThisFloor = false;
            NewFloor(run.floor + 1, biomeKey);
        }
    }
}
