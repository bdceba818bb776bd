/*
 * Runs the per-floor life of the simulation world. NewFloor snapshots run and player state into a
 * SaveData (MakeSave, read back by Restore), picks the biome, generates the map, resets every
 * per-floor collection and places the player. Tick then advances one fixed step: player, rooms,
 * each enemy, then the remaining updaters, and it removes dead entities last. UpdateRooms handles
 * room entry: it locks combat and boss rooms and feeds waves until ClearRoom unlocks them and
 * hands out rewards. Lock and ClearRoom keep lockedDoors, keyed by y * map.w + x, which Solid
 * reads so that closed doors block movement like walls.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Rogue.Sim
{
    public partial class World
    {
        // ═══ Save ═══
        private SaveData MakeSave(int floor, string biomeKey)
        {
            // Scalar run counters and player stats are copied straight across; the seed is stored
            // as a string and the utility as its id, or null when the player has none.
            var p = player;
            var d = new SaveData
            {
                seed = run.seed.ToString(), hero = p.hero.id, difficulty = run.difficulty,
                floor = floor,
                biomeKey = biomeKey,
                secretsFound = run.secretsFound, kills = run.kills, bossKills = run.bossKills,
                roomsVisited = run.roomsVisited, roomsCleared = run.roomsCleared,
                goldEarned = run.goldEarned, hits = run.hits, chestsOpened = run.chestsOpened,
                shotsFired = run.shotsFired, shopRobbed = run.shopRobbed,
                shopBuys = run.shopBuys, shopItems = run.shopItems, wanted = run.wanted,
                time = run.time, pityLeg = run.pityLeg, pityEpic = run.pityEpic,
                pityRare = run.pityRare, trailLeg = run.trailLeg, encChance = run.encChance,
                contract = run.contract, bounty = run.bounty, bountyDone = run.bountyDone,
                ritesUsed = run.ritesUsed, hunterRaids = run.hunterRaids,
                hp = p.hp, armor = p.armor,
                keys = p.keys, dynamite = p.dynamite, gold = p.gold, cur = p.cur,
                utilCharge = p.utilCharge,
                goldCounter = p.goldCounter, hatKills = p.hatKills, rangerKills = p.rangerKills,
                stChristopherUsed = p.medalUsed,
                locketUsed = p.locketUsed,
                medalBase = p.medalBase, posseRooms = p.posseRooms,
                utility = p.utility != null ? p.utility.id : null
            };
            // The list fields are filled after the initializer, so these calls rely on SaveData
            // creating its own lists; a null list here would throw. NewFloor calls this before
            // appending the new biome to run.path, so the saved path ends at the previous floor.
            d.path.AddRange(run.path);
            d.seen.AddRange(run.seen);
            d.found.AddRange(run.found);
            d.services.AddRange(run.services);
            // Boons are stored as their integer enum values and cast back in Restore, so
            // renumbering StatBoon would change what older saves restore.
            foreach (var b in run.boons) d.boons.Add((int)b);
            foreach (var r in p.relics) d.relics.Add(r.id);
            // Each gun keeps its definition id plus mag, ammo, shots and forge; Restore rebuilds
            // the instance from Content by that id.
            foreach (var w in p.weapons) d.guns.Add(new SavedGun { id = w.def.id, mag = w.mag, ammo = w.ammo, shots = w.shots, forge = w.forge });
            return d;
        }

        /// <summary>
        /// Restore overwrites run counters and the player's inventory from d; it does not set seed,
        /// hero, difficulty, floor or biomeKey.
        /// </summary>
        private void Restore(SaveData d)
        {
            var p = player;
            run.secretsFound = d.secretsFound; run.kills = d.kills; run.bossKills = d.bossKills;
            run.roomsVisited = d.roomsVisited; run.roomsCleared = d.roomsCleared;
            run.goldEarned = d.goldEarned; run.hits = d.hits; run.chestsOpened = d.chestsOpened;
            run.shotsFired = d.shotsFired; run.shopBuys = d.shopBuys; run.shopItems = d.shopItems;
            run.shopRobbed = d.shopRobbed;
            run.wanted = d.wanted; run.time = d.time;
            run.pityLeg = d.pityLeg; run.pityEpic = d.pityEpic; run.pityRare = d.pityRare;
            run.trailLeg = d.trailLeg; run.encChance = d.encChance;
            run.contract = d.contract; run.bounty = d.bounty; run.bountyDone = d.bountyDone;
            run.ritesUsed = d.ritesUsed; run.hunterRaids = d.hunterRaids;
            run.services.Clear();
            // A save with a null services list leaves run.services empty instead of failing.
            if (d.services != null) foreach (var s in d.services) run.services.Add(s);
            run.path.Clear(); run.path.AddRange(d.path);
            run.seen.Clear();
            foreach (var s in d.seen) run.seen.Add(s);
            run.found.Clear(); run.found.AddRange(d.found);
            run.boons.Clear(); foreach (var b in d.boons) run.boons.Add((StatBoon)b);
            p.weapons.Clear();
            foreach (var g in d.guns)
                p.weapons.Add(new WeaponInst(Content.Weapon(g.id))
                { mag = g.mag, ammo = g.ammo, shots = g.shots, forge = g.forge <= 0f ? 1f : g.forge });
            // With no saved guns the hero gets the first weapon in its list, so weapons is never
            // empty here; cur is then clamped into range, e.g. cur 5 with 2 guns becomes 1.
            if (p.weapons.Count == 0) p.weapons.Add(new WeaponInst(Content.Weapon(p.hero.weapons[0])));
            p.cur = Mathf.Clamp(d.cur, 0, p.weapons.Count - 1);
            p.relics.Clear();
            foreach (var r in d.relics) p.relics.Add(Content.Relic(r));
            p.utility = string.IsNullOrEmpty(d.utility) ? null : Content.Utility(d.utility);
            p.utilCharge = d.utilCharge;
            p.keys = d.keys; p.dynamite = d.dynamite; p.gold = d.gold; p.armor = d.armor;
            p.goldCounter = d.goldCounter; p.hatKills = d.hatKills; p.rangerKills = d.rangerKills;
            p.medalUsed = d.stChristopherUsed; p.locketUsed = d.locketUsed;
            p.medalBase = d.medalBase; p.posseRooms = d.posseRooms;
            // Recalc runs before hp is set, so maxHp already reflects the restored relics; hp is
            // then clamped to at least 1, e.g. a saved 0 restores 1 and a saved 12 with maxHp 8
            // restores 8.
            p.hp = 99; Recalc(); p.hp = Mathf.Clamp(d.hp, 1, p.maxHp);
        }

        // ═══ Voyage : la carte est le menu rapide ═══════════════════════
        /// <summary>Déplace le joueur vers une salle déjà explorée et non verrouillée, une fois le boss vaincu.</summary>
        public bool TravelTo(int roomId)
        {
            // Travel is only allowed after the floor boss is dead, while the player is alive, to a
            // valid room other than the current one that has been visited and is not locked.
            if (!run.bossDead || playerDead || roomId < 0 || roomId >= map.rooms.Count || roomId == curRoom) return false;
            var r = map.rooms[roomId];
            if (!r.visited || r.locked) return false;
            // Ev.Travel is emitted twice, at the departure point and again at the arrival point.
            Emit(Ev.Travel, player.pos);
            // The player lands on the nearest free spot to the room centre with 0.35 clearance,
            // and motion and roll are cancelled.
            player.pos = ClosestFree(r.Center, 0.35f);
            player.vel = Vector2.zero;
            player.rollT = 0f;
            curRoom = roomId;
            Emit(Ev.Travel, player.pos);
            return true;
        }

        // ═══ Helpers ═════════════════════════════════════════════════════
        public int NewId() => nextId++;

        public void Emit(Ev t, Vector2 p, Vector2 d = default, float v = 0f, string s = null, uint c = 0xFFFFFFFFu)
        {
            // Events pile up in events; in this file the list is cleared only when Tick returns
            // early for a dead player or a finished floor.
            events.Add(new SimEvent(t, p, d, v, s, c));
        }

        public BiomeDef Biome => Content.BiomeByKey(run.biomeKey);
        /// <summary>
        /// In NewFloor, Final selects FloorGen.Outskirts over normal generation.
        /// </summary>
        public bool Final => !run.town && !run.tutorial && run.biomeKey == "outskirts";

        /// <summary>Les routes qui s'offrent à l'étape suivante.</summary>
        public List<BiomeDef> NextBiomes()
        {
            // changes is the stage index of the next step: floor + 1, or 0 in the tutorial. Past
            // Content.LastStage an empty list means the route ends.
            int changes = run.tutorial ? 0 : run.floor + 1;
            if (changes > Content.LastStage) return new List<BiomeDef>();   // Outskirts = fin
            var all = Content.Route(changes);
            // At stage 1 the second-trail choices are removed until Content.SecondTrailOpen is
            // set.
            if (changes == 1 && !Content.SecondTrailOpen) all = all.FindAll(o => !Content.OnSecondTrail(o.key));
            // From floor 1 on, when there are at least two choices, only those on the current
            // trail are kept; if none match, every choice is offered.
            if (run.tutorial || run.floor < 1 || all.Count < 2) return all;
            // On reste sur sa piste.
            bool onB = Content.OnSecondTrail(run.biomeKey);
            var pair = all.FindAll(o => Content.OnSecondTrail(o.key) == onB);
            return pair.Count > 0 ? pair : all;
        }

        /// <summary>
        /// Null while curRoom is -1, that is, when the player is between rooms.
        /// </summary>
        public Room Room => curRoom < 0 ? null : map.rooms[curRoom];

        // ═══ La piste de la prime ═══════════════════════════════════════
        /// <summary>La contrée où court la prime non capturée — null ailleurs (ville, tuto,
        /// déjà faite ou déjà dépassée).</summary>
        public BiomeDef BountyBiome()
        {
            // No bounty, a finished bounty, the town and the tutorial all give null.
            if (string.IsNullOrEmpty(run.bounty) || run.bountyDone || run.town || run.tutorial) return null;
            var b = Town.BiomeOfBoss(run.bounty);
            // Only a biome at a later stage than the current floor counts; e.g. on floor 2, a
            // bounty biome of stage 2 or lower returns null.
            return b != null && b.stage > run.floor ? b : null;
        }

        /// <summary>Ce choix mène-t-il à elle ? Compte aussi les étapes plus loin sur la même piste.</summary>
        public bool LeadsToBounty(BiomeDef way)
        {
            // True for the bounty biome itself or for an earlier stage on the same trail; e.g. a
            // second-trail bounty at stage 4 makes a second-trail stage-3 way true and a
            // first-trail way false.
            var bb = BountyBiome();
            return bb != null && way != null
                && (bb.key == way.key
                    || (bb.stage > way.stage && Content.OnSecondTrail(bb.key) == Content.OnSecondTrail(way.key)));
        }

        // ═══ Étapes ══════════════════════════════════════════════════════
        public void NewFloor(int floor, string biomeKey = null)
        {
            run.floor = floor;
            var next = Content.Route(floor);
            // The biome is the explicit key, else the first route entry, else "desert"; tutorial
            // and town then override it.
            run.biomeKey = biomeKey ?? (next.Count > 0 ? next[0].key : "desert");
            if (run.tutorial) run.biomeKey = "desert";
            if (run.town) run.biomeKey = "town";
            // The snapshot is taken before generation and before run.path grows, so it holds the
            // state on entering this floor.
            floorSave = MakeSave(floor, run.biomeKey);
            floorSave.tutorial = run.tutorial;
            run.path.Add(run.biomeKey);

            var b = Biome;
            // The boss is picked before the map is built because FloorGen.BossShape is static and
            // is read during generation; without an arena entry it is Round.
            floorBoss = PickFloorBoss();
            FloorGen.BossShape = floorBoss != null && Arenas.TryGetValue(floorBoss, out var ar) ? ar.shape : RoomShape.Round;
            bool shopEnc = false;
            if (!run.town && !run.tutorial)
            {
                // The shop encounter roll uses its own Rng seeded from seed, devSalt and floor, so
                // it does not consume the floor rng.
                var ef = new Rng((run.seed + devSalt ^ 0x3F1D) * 2654435761UL + (ulong)floor * 40503UL + 7UL);
                shopEnc = ef.Chance(Mathf.Clamp01(run.encChance / 100f));
                // encChance is a percentage: a hit halves it and a miss adds 20, capped at 100;
                // e.g. 40 becomes 20 on a hit or 60 on a miss.
                run.encChance = shopEnc ? run.encChance * 0.5f : Mathf.Min(100f, run.encChance + 20f);
            }
            // Map choice goes in order: town, tutorial, final outskirts, then normal generation
            // with the biome's extra chest, shop and shrine flags and the encounter flag.
            map = run.town ? FloorGen.Town() : (run.tutorial ? FloorGen.Tutorial(run.seed) : (Final ? FloorGen.Outskirts(run.seed) : FloorGen.Generate(run.seed + devSalt, floor, b.biome, b.extraChest, b.extraShop, b.extraShrine, shopEnc)));
            // The floor rng is reseeded from seed, devSalt and floor, so one seed gives the same
            // room rolls on a given floor.
            rng = new Rng((run.seed + devSalt) * 31UL + (ulong)floor * 1000003UL + 17UL);

            // Every per-floor entity list and transient timer is reset before Populate so nothing
            // from the previous map survives; curRoom -1 makes the first UpdateRooms pick the room
            // afresh.
            enemies.Clear(); bullets.Clear(); props.Clear(); pickups.Clear();
            chests.Clear(); hazards.Clear(); pits.Clear(); railTiles.Clear(); carts.Clear(); boats.Clear();
            boatLeft = null; player.boat = null; wetCount = -1;
            player.cart = player.passCart = null;
            miniBoss = null; robbed.Clear(); chainedDoors.Clear();
            bombs.Clear(); npcs.Clear(); riders.Clear(); lockedDoors.Clear();
            cannonShots.Clear(); falling.Clear(); shocks.Clear();
            boss = null; floorDone = false; curRoom = -1; run.clearedFloor = 0;
            allies.Clear(); bouncers.Clear(); chain.Clear(); bossAggro = null; swapAlly = null;
            badgeRoom = -1; wolfRoom = -1; player.prayerUsed = false;
            player.horseT = player.horseWait = 0f;
            player.heatT = player.overheatT = 0f;   // un saut de carte ne traîne pas de surchauffe
            player.downT = 0f;
            voss = null; introT = 0f; introWait = false;
            floorClock = -1f; clockLost = clockWon = false; glassLeft = null; glassUsed = false;

            // Each room is populated against the freshly cleared lists.
            foreach (var r in map.rooms) Populate(r);

            // Départ
            var start = map.rooms[map.start];
            player.pos = start.Center;
            player.vel = Vector2.zero;
            player.rollT = 0f;
            FordDeepWater();
            // On the first hunt in town, the church start replaces the start-room centre.
            if (run.town && Town.FirstHunt) player.pos = ClosestFree(Town.ChurchStart, 0.35f);    // il sort de l'église
            arrival = null;
            if (run.town && Town.FirstHunt && !Town.SheriffMet && !Town.Arrived) StartArrival();
            // The start room is marked visited and cleared so UpdateRooms neither locks it nor
            // spawns a wave there; Discover also reveals its linked rooms.
            start.visited = true; start.cleared = true;
            Discover(start);
            run.bossDead = false;
            // Armor is capped at 4: the c_water service adds 1 outside town and tutorial, then
            // floorArmor applies from floor 1 on; e.g. armor 3 with both ends at 4.
            if (!run.town && !run.tutorial && run.services.Contains("c_water")) player.armor = Mathf.Min(4, player.armor + 1);
            player.armor = Mathf.Min(4, player.armor + (floor > 0 ? player.st.floorArmor : 0));
            player.keys += player.st.floorKeys;
            player.dynamite += player.st.floorDynamite;
            RevealRooms();
            ArmVault(false);
            if (dog != null) { dog.pos = ClosestFree(start.Center + Vector2.right * 1.2f, 0.3f); dog.target = null; }
            player.freeChestLeft = true;
            // Bonus propres à la contrée.
            player.dynamite += Biome.bonusDynamite;
            player.keys     += Biome.bonusKeys;

            // deputyUsed is reset on every room of the new map.
            foreach (var r in map.rooms) r.deputyUsed = false;     // le signe frappe de nouveau à chaque contrée

            // The tutorial overrides come after the biome bonuses: free chests become Rare and the
            // others Common, there is no free chest, and the player is given at least 1 key, at
            // least 2 dynamite and 45 gold.
            if (run.tutorial)
            {
                foreach (var c in chests) c.tier = c.free ? Rarity.Rare : Rarity.Common;
                player.freeChestLeft = false;
                player.keys = Mathf.Max(1, player.keys);
                player.dynamite = Mathf.Max(2, player.dynamite);
                player.gold += 45;
            }
        }

        /// <summary>Étape du tuto en cours (ou null) — pour l'aide à l'écran.</summary>
        public string TutorialStep()
        {
            // Returns null outside the tutorial or once the player is dead; a dead boss takes
            // priority over the room mapping.
            if (!run.tutorial || playerDead) return null;
            var r = Room;
            int id = r != null ? r.id : -1;
            if (run.bossDead) return "boss_prize";
            switch (id) {
                // time is world time advanced by Tick, so the start room shows movement help for
                // its first 6 seconds.
                case 0: return time < 6f ? "start_move" : "start_tent";
                case 1: return r.locked ? "fight_controls" : "fight_cleared";
                case 2: return r.locked ? "fight_waves" : "fight_tab";
                case 3:
                    // The key hint stays up while any non-free chest is still unopened.
                    foreach (var c in chests) if (!c.opened && !c.free) return "chest_key";
                    return run.secretsFound == 0 ? "secret_wall" : "secret_after";
                case 6: return "secret_room";
                case 4: return "shop";
                case 5: return "boss";
                default: return "corridor";
            }
        }

        private void Discover(Room r)
        {
            // Only the discovered flags are set here; visited is handled by UpdateRooms.
            r.discovered = true;
            foreach (int li in r.links) map.rooms[li].discovered = true;
        }

        // ═══ Tick ════════════════════════════════════════════════════════
        public void Tick(InputState inp)
        {
            // A dead player or a finished floor freezes the simulation and drops pending events.
            if (playerDead || floorDone) { events.Clear(); return; }
            float dt = DT;
            time += dt;
            run.time += dt;
            // Deeds and the boss warning are checked once every 20 ticks, not every tick.
            if (++deedTick >= 20)
            {
                // L'inventaire des exploits et le spectre du boss.
                deedTick = 0;
                CheckDeeds();
                BossWarning();
            }
            // Ralenti des ennemis.
            if (slowT > 0f) { slowT -= dt; enemyTimeScale = 0.35f; }
            else enemyTimeScale = run.tutorial ? 0.6f : 1f;   // le tuto s'apprend plus lentement
            // edt drives enemies, bombs, cannons, boss effects and burning; the player, bullets
            // and the other updaters use the full dt.
            float edt = dt * enemyTimeScale;

            if (run.town)
            {
                // In town, firing, dynamite and the utility are blocked, and an active arrival or
                // escort can replace the input.
                inp.fire = false; inp.firePressed = false; inp.dynamite = false; inp.utility = false;
                if (arrival != null) { UpdateArrival(inp); if (arrival != null) inp = ArrivalInput(inp); }
                if (escort != null) { UpdateEscort(); if (Escorting) inp = EscortInput(inp); }
                UpdateTown(inp);
            }

            if (campT > 0f)
            {
                campT -= dt;
                // The camp sprite is swapped once, when under 1.2 s remain, and campN is nulled so
                // it is not swapped again.
                if (campT < 1.2f && campN != null) { campN.sprite = Indoor ? "prop_bedroll" : "prop_tent_v0"; campN = null; }
                // While camping, input is reduced to aim only and the player is held still with at
                // least 0.1 s of iframes.
                inp = new InputState { aim = inp.aim };   // À coucher
                player.vel = Vector2.zero;
                player.iframes = Mathf.Max(player.iframes, 0.1f);
            }

            if (voss != null && voss.scene < 5) VossScene(dt);
            if (introT > 0f)
            {
                // Gel d'entrée — rien ne bouge.
                introT -= dt;
                // While introWait is set, introT is held at 0.5 so the freeze lasts until it is
                // released.
                if (introWait && introT < 0.5f) introT = 0.5f;   // il patiente jusqu'au départ
                inp = new InputState { aim = inp.aim };
                player.vel = Vector2.zero;
                player.iframes = Mathf.Max(player.iframes, 0.1f);
            }

            UpdatePlayer(inp, dt);
            UpdateRooms();

            // Indexing against enemies.Count means enemies added during an update are also updated
            // in the same tick.
            for (int i = 0; i < enemies.Count; i++)
            {
                var e = enemies[i];
                // During the intro freeze only the boss acts.
                if (introT > 0f && e != boss) continue;
                // Counts are taken before the update so the bullets, bombs and hazards created by
                // this enemy can be tagged with its id afterwards.
                int nb = bullets.Count, nbo = bombs.Count, nh = hazards.Count;
                acting = e.def.id;
                var realPos = player.pos;
                actingE = e; swapNow = null;
                // For this one update the player position is replaced by the decoy for non-bosses,
                // or by the target returned by BossLooksAt for bosses other than BossVoss, and
                // restored right after.
                if (player.decoyT > 0f && !e.def.boss) { decoySwap = true; player.pos = player.decoyPos; }
                else if (e.def.boss && e.def.brain != Brain.BossVoss && (swapNow = BossLooksAt(e)) != null) { decoySwap = true; player.pos = swapNow.pos; }
                // Grown enemies run at 1.5 times enemy time, and their new bullets are marked
                // heavy.
                UpdateEnemy(e, e.grown ? edt * 1.5f : edt);
                if (decoySwap) { player.pos = realPos; decoySwap = false; }
                acting = null; actingE = null; swapNow = null;
                for (int j = nb; j < bullets.Count; j++)
                    if (bullets[j].enemy && bullets[j].src == null) {
                        bullets[j].src = e.def.id;
                        bullets[j].owner = e;
                        bullets[j].heavy = e.grown;
                    }
                for (int j = nbo; j < bombs.Count; j++) if (!bombs[j].byPlayer && bombs[j].src == null) bombs[j].src = e.def.id;
                for (int j = nh; j < hazards.Count; j++) if (!hazards[j].byPlayer && hazards[j].src == null) hazards[j].src = e.def.id;
            }

            UpdateBullets(dt);
            UpdateBombs(edt);
            UpdateCannons(edt);
            UpdateBossFx(edt);
            UpdateEncounters(dt);
            UpdateReveal(dt);
            UpdateBurning(edt);
            UpdateCarts(dt);
            UpdateBoats(dt);
            // Le butin se vide vers le joueur salle par salle.
            SweepGold(dt);
            UpdateDog(dt);
            foreach (var npcA in npcs)
                if (npcA.speed > 0f) npcA.pos = Vector2.MoveTowards(npcA.pos, npcA.to, npcA.speed * dt);

            UpdateHazards(dt);
            UpdatePickups(dt);
            UpdateRiders(dt);
            // Allies and bouncers stay idle during the intro freeze.
            if (introT <= 0f) { UpdateAllies(dt); UpdateBouncers(dt); }
            UpdateChain(dt);
            UpdateHorse(dt);
            UpdateClock(dt);
            foreach (var pr in props) if (pr.flash > 0f) pr.flash -= dt;

            // Dead entities are removed only after every updater has run, so indices in the enemy
            // loop stay valid during the tick.
            enemies.RemoveAll(e => e.dead);
            bullets.RemoveAll(b => b.dead);
            props.RemoveAll(p => p.dead);
            pickups.RemoveAll(p => p.dead);
            bombs.RemoveAll(b => b.dead);
            hazards.RemoveAll(h => h.dead);
            riders.RemoveAll(r => r.dead);
        }

        // ═══ Salles ══════════════════════════════════════════════════════
        private void UpdateRooms()
        {
            int pr = map.RoomAt(player.pos);
            // Entry and exit use different Contains margins (0.6 and -0.2), and a locked current
            // room is never left through the exit branch.
            if (pr >= 0 && map.rooms[pr].Contains(player.pos, 0.6f) && pr != curRoom)
            {
                curRoom = pr;
                var r = map.rooms[pr];
                // Un objet annoncé se révèle quand on entre dans sa salle.
                foreach (var p in pickups) if (p.herald && !p.dead && map.RoomAt(p.pos) == pr) { p.herald = false; Emit(Ev.Legendary, p.pos, default, 0, p.ItemName); }
                GoodCustomer(r);
                // La tente ne reste qu'à la salle de départ.
                if (pr != map.start) for (int si = npcs.Count - 1; si >= 0; si--)
                        if (npcs[si].kind == Interact.SaveTent) { Emit(Ev.Hit, npcs[si].pos, Vector2.up, 3f); npcs.RemoveAt(si); }
                if (!r.visited)
                {
                    r.visited = true;
                    Discover(r);
                    if (player.st.kepi)
                    {
                        player.kepiT = 3f;   // les chevau-légers chargent
                        Emit(Ev.Text, player.pos + Vector2.up * 1.8f, default, 0.9f, "Charge!", 0xFFA8C0F0);
                    }
                    DogToHeel();
                    run.roomsVisited++;
                    if (r.type == RoomType.Combat || r.guarded)
                    {
                        if (!r.cleared)
                        {
                            // Waves: 1, plus one at 45% from floor 1, plus one at 30% from floor
                            // 3; single-cell rooms are capped at 2, and the tutorial fixes room 2
                            // at 2 and others at 1.
                            r.wavesLeft = 1 + (run.floor >= 1 && rng.Chance(0.45f) ? 1 : 0) + (run.floor >= 3 && rng.Chance(0.3f) ? 1 : 0);
                            // Les salles d'une seule cellule : 2 vagues max.
                            if (r.cells.Count <= 1) r.wavesLeft = Mathf.Min(r.wavesLeft, 2);
                            if (run.tutorial) r.wavesLeft = (r.id == 2) ? 2 : 1;
                            // The pending contract is used up by the first uncleared combat room
                            // entered, which gains a wave and a payout on clear.
                            if (run.contract && r.type == RoomType.Combat)
                            {
                                run.contract = false;
                                r.contract = true;
                                r.wavesLeft++;
                                Emit(Ev.Text, player.pos + Vector2.up * 2f, default, 1.6f, "The contract: they knew you were coming.", 0xFFFFB070);
                            }
                            // The final cap is 3 for rooms of 3 or more cells, else 2; e.g. 3
                            // rolled plus a contract in a two-cell room ends at 2.
                            r.wavesLeft = Mathf.Min(r.wavesLeft, r.cells.Count >= 3 ? 3 : 2);
                            Lock(r);
                            // A hunter arrival takes the place of the first wave.
                            if (!HuntersArrive(r)) SpawnWave(r, false);
                            FirstWaveNerves(r);
                            if (player.st.badge) badgeRoom = r.id;
                            // With posse, every third combat room entered outside the tutorial
                            // summons a rider: posseRooms 3, 6, 9 and so on.
                            if (player.st.posse && !run.tutorial) { player.posseRooms++; if (player.posseRooms % 3 == 0) SummonRider(); }
                            // La peau de coyote aveugle les ennemis de la salle.
                            if (player.st.coyotePelt)
                                foreach (var fe in enemies)
                                    if (!fe.dead && fe.room == r.id) fe.blind = Mathf.Max(fe.blind, 2f + fe.spawnT);
                        }
                    }
                    else if (r.type == RoomType.Boss && !r.cleared)
                    {
                        Lock(r);
                        SpawnBoss(r);
                        if (player.st.badge) badgeRoom = r.id;
                    }
                    else r.cleared = true;
                }
            }
            else if (pr < 0 || !map.rooms[pr].Contains(player.pos, -0.2f))
            {
                if (curRoom >= 0 && !map.rooms[curRoom].locked)
                    curRoom = -1;
            }

            // Vagues suivantes d'une salle verrouillée.
            var cur = Room;
            // When no live enemy of the locked room remains, the next wave spawns; with none left,
            // the room clears.
            if (cur != null && cur.locked)
            {
                bool any = false;
                foreach (var e in enemies) if (!e.dead && e.room == cur.id) { any = true; break; }
                if (!any)
                {
                    if (cur.wavesLeft > 0) SpawnWave(cur, true);
                    else ClearRoom(cur);
                }
            }
            UpdateTutorialGate();
        }

        private void Lock(Room r)
        {
            // lockedAt records run time at locking; the door tiles go into lockedDoors with the
            // same key that Solid uses.
            r.locked = true;
            lockedAt = run.time;
            foreach (var d in r.doors) lockedDoors.Add(d.y * map.w + d.x);
            Emit(Ev.DoorsLock, r.Center);
        }

        /// <summary>Le chien attaque l'ennemi au sol le plus proche de la salle, sinon il suit le joueur.</summary>
        private void UpdateDog(float dt)
        {
            if (dog == null) return;
            Dog d = dog;
            // biteT counts down from 0.7 after each bite, so biting is true for the first 0.25 s.
            d.biteT -= dt;
            d.biting = d.biteT > 0.45f;
            // A target that died, hid or is in another room is dropped and a new one is picked.
            if (d.target != null && (d.target.dead || d.target.hidden || d.target.room != curRoom)) d.target = null;
            if (d.target == null)
            {
                // Cible l'ennemi au sol le plus proche.
                float best = 1e9f;
                foreach (var e in enemies)
                {
                    // Only visible, fully spawned, non-flying enemies in the current room are
                    // candidates; the nearest by squared distance wins.
                    if (e.dead || e.hidden || e.spawnT > 0f || e.room != curRoom || e.def.flying) continue;
                    float dd = (e.pos - d.pos).sqrMagnitude;
                    if (dd < best) { best = dd; d.target = e; }
                }
            }
            Vector2 goal; float mv, stop;
            // Chasing runs at 6.4 and stops at the target's radius plus 0.45.
            if (d.target != null) { goal = d.target.pos; mv = 6.4f; stop = d.target.r + 0.45f; }
            else
            {
                // Sans cible : il se tient derrière le joueur.
                goal = player.pos + new Vector2(-player.aim.x, -player.aim.y) * 1.1f;
                float dd = (goal - d.pos).magnitude;
                mv = dd > 5f ? 8f : 5.2f; stop = 0.5f;
                if (dd > 16f) d.pos = ClosestFree(player.pos + Vector2.right, 0.3f);   // trop loin : il revient près du joueur
            }
            var to = goal - d.pos; float len = to.magnitude;
            d.running = len > stop;
            if (d.running)
            {
                Vector2 m = to / len;
                if (Mathf.Abs(m.x) > 0.1f) d.facing = Mathf.Sign(m.x);
                // One Enemy proxy is created on first use and reused so that the dog moves through
                // the same Walk routine as enemies; its position is copied back afterwards.
                if (dogLegs == null) dogLegs = new Enemy { id = d.id, def = new EnemyDef { id = "dog", radius = d.r, speed = 6f } };
                dogLegs.pos = d.pos; dogLegs.r = d.r;
                Walk(dogLegs, goal, mv, dt);
                d.pos = dogLegs.pos;
            }
            else if (d.target != null && d.biteT <= 0f)
            {
                // Délai entre deux morsures.
                d.biteT = 0.7f;
                // Bite damage is (3.5 + 1.5 × floor) × dogBite; e.g. floor 2 with dogBite 1 deals
                // 6.5.
                HurtEnemy(d.target, (3.5f + run.floor * 1.5f) * player.st.dogBite, to.normalized * 1.5f, false, null);
                Emit(Ev.Bite, d.target.pos, to.normalized, 0f, "dog");
            }
        }

        /// <summary>Le chien revient près du joueur, dans la même salle.</summary>
        private void DogToHeel()
        {
            if (dog == null) return;
            int pr = map.RoomAt(player.pos);
            Room r = pr >= 0 ? map.rooms[pr] : null;
            // Candidate spots fan out around the direction to the room centre, or straight up
            // outside a room or when too close to the centre.
            Vector2 to = r != null ? r.Center - player.pos : Vector2.up;
            to = to.sqrMagnitude > 0.01f ? to.normalized : Vector2.up;
            Vector2 dst = player.pos;
            bool placed = false;
            foreach (float a in new[] { 40f, -40f, 80f, -80f, 0f, 120f, -120f })
            {
                Vector2 c = ClosestFree(player.pos + Rot(to, a) * 1f, 0.3f);
                // Repli dans la même salle : couloir ou vestibule coupé — jamais de l'autre côté du mur.
                if (r != null && map.RoomAt(c) != pr) continue;
                // The first free spot in the player's room within 2 units is taken; otherwise the
                // dog goes to a free spot 1.5 units toward the centre.
                if ((c - player.pos).sqrMagnitude < 4f) { dst = c; placed = true; break; }
            }
            if (!placed && r != null) dst = ClosestFree(Vector2.MoveTowards(player.pos, r.Center, 1.5f), 0.3f);
            dog.pos = dst;
            // The target and bite timer are reset so the dog does not resume an old attack after
            // moving.
            dog.target = null; dog.biteT = 0f;
            Emit(Ev.Hit, dog.pos, Vector2.up, 3f);   // un petit nimbe d'arrivée
        }

        /// <summary>Le butin du combat file vers le joueur peu après la fin du combat.</summary>
        private void SweepGold(float dt)
        {
            if (sweepGold <= 0f) return;
            sweepGold -= dt;
            // The 0.25 s timer set by ClearRoom fires once; after that sweepGold stays at 0 or
            // below and the method returns at once.
            if (sweepGold > 0f) return;
            foreach (var p in pickups)
                if (p.kind == PickupKind.Coin && p.price == 0 && p.flyT <= 0f && map.RoomAt(p.pos) == sweepRoom)
                    { p.magnet = true; p.age = Mathf.Max(p.age, 0.35f); p.vel = Vector2.zero; }
        }

        private void ClearRoom(Room r)
        {
            ChallengeCleared(r);
            r.locked = false;
            r.cleared = true;
            // When the tutorial holds the room, the doors stay in lockedDoors and gateRoom records
            // the room; otherwise they are removed and opened.
            if (TutorialHolds(r)) gateRoom = r.id;   // la porte attend la fin du tuto
            else { foreach (var d in r.doors) lockedDoors.Remove(d.y * map.w + d.x); Emit(Ev.DoorsOpen, r.Center); }
            Emit(Ev.RoomClear, player.pos);
            sweepGold = 0.25f; sweepRoom = r.id;
            run.roomsCleared++;
            run.clearedFloor++;
            // The utility gains one charge per cleared room, up to utility.rooms.
            if (player.utility != null && player.utilCharge < player.utility.rooms) player.utilCharge++;
            // Each finite weapon regains 15% of max ammo, rounded up and capped; e.g. maxAmmo 30
            // gives +5.
            foreach (var w in player.weapons) if (!w.Infinite) w.ammo = Mathf.Min(w.def.maxAmmo, w.ammo + Mathf.CeilToInt(w.def.maxAmmo * 0.15f));
            if (player.st.clearHeal && player.hp <= 4) Heal(1);
            DismissAllies("posse");          // rompu à la fin de la salle
            DismissAllies("beast");
            DismissGhosts();
            if (player.st.jimLuck && rng.Chance(0.2f)) { SpawnGold(r.Center, 10); Emit(Ev.Text, player.pos + Vector2.up * 2f, default, 1.4f, "Game of chance: +$10", 0xFFFFD060); }
            if (player.st.horseshoe && r.type == RoomType.Combat && rng.Chance(0.04f)) SpawnPickup(PickupKind.Key, ClosestFree(r.Center + Vector2.right, 0.35f), 1, false);
            if (dog != null && rng.Chance(0.05f)) { PickupKind[] ds = { PickupKind.Heart, PickupKind.Key, PickupKind.Dynamite, PickupKind.Ammo, PickupKind.Armor }; SpawnPickup(rng.Pick(ds), dog.pos, 1, true); Emit(Ev.Text, dog.pos + Vector2.up * 1.1f, default, 1.4f, "Ash dug something up!", 0xFFFFE0A0); }
            // La contrée dépose parfois un petit quelque chose après un combat.
            if (r.type == RoomType.Combat && Biome.roomDropChance > 0f && rng.Chance(Biome.roomDropChance))
                SpawnPickup(Biome.roomDrop, ClosestFree(player.pos + Rot(Vector2.right, rng.Range(0f, 360f)) * 1.4f, 0.35f), 1, true);
            // The contract pays 30 + 12 × floor; e.g. floor 2 pays 54.
            if (r.contract) { r.contract = false; int pay = 30 + run.floor * 12; SpawnGold(r.Center, pay); Emit(Ev.Text, player.pos + Vector2.up * 2f, default, 1.6f, "Contract paid: $" + pay, 0xFFFFD060); }
            // Supply chance is 11% plus 4% per luck, outside the tutorial; weights 3, 4 and 4
            // choose a key, a dynamite or a common supply chest.
            if (r.type == RoomType.Combat && !run.tutorial && rng.Chance(0.11f + player.st.luck * 0.04f))
            {
                // Petite dotation.
                var at = ClosestFree(r.Center, 0.35f);
                switch (rng.Weighted(3f, 4f, 4f))
                {
                    case 0: SpawnPickup(PickupKind.Key, at, 1, false); break;
                    case 1: SpawnPickup(PickupKind.Dynamite, at, 1, false); break;
                    case 2: SpawnChest(at, Rarity.Common).supply = true; break;
                }
            }
        }

        /// <summary>Triche debug : tue et termine la vague en cours.</summary>
        public void ForceClearRoom()
        {
            // With wavesLeft at 0, once no enemy of the room remains, UpdateRooms clears it
            // instead of spawning another wave.
            foreach (var e in enemies) if (!e.dead && e.room == curRoom) Kill(e, null);
            if (Room != null) Room.wavesLeft = 0;
        }

        // ═══ Occupation de salle de ce monde ═════════════════════════════
        public bool IsPit(int x, int y) => pits.Contains(y * map.w + x);
        public bool Solid(int x, int y)
        {
            // Every tile other than Floor blocks, as do locked door cells stored under the same y
            // × w + x key.
            if (map.Get(x, y) != Tile.Floor) return true;
            return lockedDoors.Contains(y * map.w + x);
        }
        public bool SolidAt(Vector2 p) => Solid(Mathf.FloorToInt(p.x), Mathf.FloorToInt(p.y));
        public bool IsLockedDoor(int x, int y) => lockedDoors.Contains(y * map.w + x);
    }
}
