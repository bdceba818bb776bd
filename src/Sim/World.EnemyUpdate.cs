using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rogue.Sim
{
    public partial class World
    {
        public string DevBounty()
        {
            // Returns null when there is no floor boss or in town.
            if (floorBoss == null || run.town) { return null; }
            run.bounty = floorBoss; run.bountyDone = false;
            return Content.Enemy(floorBoss).name;
        }

        // -- dev: hop around the map in the cheat boxes --

        public List<(string key, string value)> DevPlaces()
        {
            var o = new List<(string, string)>();
            o.Add(("start", "Camp"));
            bool shop = false, chest = false, enc = false, secret = false;
            // Secret vault rooms are left out here because vault has its own entry.
            foreach (var r in map.rooms) { if (r.type == RoomType.Shop) shop = true; if (r.type == RoomType.Treasure) chest = true; if (r.type == RoomType.Encounter) enc = true; if (r.secret && !r.vault) secret = true; }
            if (shop) o.Add(("shop", "General Store"));
            if (chest) o.Add(("chest", "Chest room"));
            if (enc) o.Add(("encounter", "Roadside encounter"));
            if (secret) o.Add(("secret", "Secret room"));
            if (VaultLink != null) o.Add(("vault", "The vault"));
            if (boats.Count > 0) o.Add(("lake", "Lake and boat"));
            foreach (var p in props) { if (p.art == "stilthouse") { o.Add(("stilt", "Stilt house")); break; } }
            foreach (var r in map.rooms) { if (r.type == RoomType.Combat && !r.cleared) { o.Add(("fight", "Next fight")); break; } }
            if (map.boss >= 0) o.Add(("boss", "Boss door"));
            return o;
        }
        public bool DevGoto(string key)
        {
            var p = player;
            // Local helpers capture player p and map; Find returns the first match in room order.
            Room Find(Predicate<Room> ok) { foreach (var r in map.rooms) if (ok(r)) return r; return null; }
            Vector2 Outside(Room r)
            {
                if (r.doors.Count == 0) return r.Center;
                var best = r.doors[0]; float bd = 1e9f;
                foreach (var d in r.doors) { float dd = (new Vector2(d.x + 0.5f, d.y + 0.5f) - p.pos).sqrMagnitude; if (dd < bd) { bd = dd; best = d; } }
                Vector2 c = new Vector2(best.x + 0.5f, best.y + 0.5f);
                // Lands 1.5 beyond the door nearest the player, on the side away from the room
                // centre, so the room is not entered and locked.
                return c + (c - r.Center).normalized * 1.5f;
            }
            Vector2 Before(Link a)
            {
                Vector2 d = new Vector2(a.tiles[1].x + 0.5f, a.tiles[1].y + 0.5f);
                // Aims toward whichever end is not the secret room.
                var dest = map.rooms[map.rooms[a.b].secret ? a.a : a.b];
                return d + (dest.Center - d).normalized * 2.2f;        // just out of the dead end, pointing at the room
            }
            // Leave vehicles and stop all movement timers first, or the teleport would keep riding
            // or rolling from the old spot.
            if (p.cart != null) LeaveCart();
            if (p.boat != null) { LeaveBoat(); boatLeft = null; }
            p.horseT = p.horseWait = p.chargeT = 0; p.rollT = 0; p.vel = Vector2.zero;
            Vector2? dest = null;
            switch (key)
            {
                case "start": dest = map.rooms[map.start].Center; break;
                case "shop": { var r = Find(x => x.type == RoomType.Shop); if (r != null) dest = r.Center + Vector2.down * 2; break; }
                case "chest": { var r = Find(x => x.type == RoomType.Treasure); if (r != null) dest = r.Center + Vector2.down * 1.6f; break; }
                case "encounter": { var r = Find(x => x.type == RoomType.Encounter); if (r != null) dest = r.Center + Vector2.down * 2f; break; }
                case "fight": { var r = Find(x => x.type == RoomType.Combat && !x.cleared); if (r != null) dest = Outside(r); break; }
                case "boss": { var r = map.rooms[map.boss]; dest = Outside(r); break; }
                case "vault":
                {
                    var v = VaultLink; if (v == null || v.tiles == null) break;
                    // Vault trips grant the compass relic when missing.
                    if (!player.st.compass2) AddItem(ItemKind.Relic, "amulet_compass");
                    dest = v.sealedShut ? Before(v) : map.rooms[map.rooms[v.b].vault ? v.b : v.a].Center + Vector2.down * 1.5f; break;
                }
                case "lake":
                    if (boats.Count > 0) dest = boats[0].pos + Vector2.down * 2.5f;
                    break;
                case "stilt":
                    foreach (var pr in props) if (pr.art == "stilthouse") { dest = pr.pos + Vector2.down * 2.2f; break; }
                    break;
                case "secret":
                    // the sealed door is a secret link tagged with its room: it only reads as sealed from that end,
                    // and from the dead-end passage it is always "at" the room itself
                    foreach (var l in map.links)
                        if (!l.vault && l.tiles != null && l.tiles.Length >= 2)
                        {
                            // When both ends are secret, the a end is used.
                            Room s = map.rooms[l.a].secret ? map.rooms[l.a] : map.rooms[l.b].secret ? map.rooms[l.b] : null;
                            if (s != null && !s.vault) { dest = l.sealedShut ? Before(l) : s.Center; break; }
                        }
                    break;
            }
            if (dest == null) return false;
            p.pos = ClosestFree(dest.Value, p.r);
            // A lake drop on water retries 4 below the boat instead of 2.5.
            if (key == "lake" && Wet(p.pos)) p.pos = ClosestFree(boats[0].pos + Vector2.down * 4, p.r);
            // Unopened secret rooms stay hidden from the map.
            foreach (var r in map.rooms) if (!r.secret || r.opened) r.discovered = true;
            return true;
        }
        public void DevFloor(string biomeKey, string boss, bool wantLake = false)
        {
            var b = Content.BiomeByKey(biomeKey);
            if (run.town) run.town = false;
            run.tutorial = false;
            devBoss = boss; if (boss != null) run.bounty = null;       // dev boss rows always get their real boss
            // Up to 12 rerolls for a lake; the run path's last entry is removed each time so the
            // rerolled floor replaces it rather than stacking.
            for (int guard = 0; guard < (wantLake ? 12 : 1); guard++)  // lakes are a coin flip, so the lake row keeps dealing until one turns up
            {
                // A prime step shifts the seed so each reroll differs.
                devSalt += 7919;
                if (run.path.Count > 0) run.path.RemoveAt(run.path.Count - 1);
                NewFloor(b.stage, b.key);
                if (!wantLake || boats.Count > 0) break;
            }
            devBoss = null;
            player.hp = player.maxHp;
        }

        void SpawnWave(Room r, bool later = false)
        {
            Enemy loadi = null;
            r.wavesLeft--;
            var b = Biome;
            // Budget is spent on enemy costs. A guarded room always gets 4; otherwise floor 3 with
            // a roll of 1 and area 370 gives 4 + 6 + 1 + 4 = 15. The area bonus is clamped to
            // 0..7, so small rooms add nothing.
            int budget = r.guarded ? 4 : 4 + run.floor * 2 + rng.Range(0, 3) + Mathf.Clamp((r.area - 150) / 55, 0, 7);
            // Cap on bodies per wave, separate from budget: a one-cell room holds at most 3, two
            // cells 5, larger 6, plus one on hard.
            int cap = (r.cells.Count <= 1 ? 3 : r.cells.Count == 2 ? 5 : 6) + (run.difficulty == 2 ? 1 : 0);   // hard: bigger crowds
            int n = 0;
            if (player.st.priceOnHead && !run.tutorial) { budget = Mathf.CeilToInt(budget * 1.25f); cap = Mathf.CeilToInt(cap * 1.25f); }   // a wanted man brings help
            // Set after the price-on-head boost, so the tutorial always ends up with exactly one
            // of the biome's first enemy, whatever the boost did.
            if (run.tutorial) { budget = Content.Enemy(b.enemies[0]).cost; cap = 1; }   // the tutorial shifts carry one man
            int tries = 0;
            // Three ways out: budget spent, cap reached, or 40 passes. The pass limit keeps a wave
            // from spinning if spawning stalls.
            while (budget > 0 && n < cap && tries++ < 40)
            {
                var opts = new List<EnemyDef>();
                foreach (var ek in b.enemies)
                {
                    var d = Content.Enemy(ek);
                    if (d.cost <= budget && (!run.tutorial || ek == b.enemies[0])) opts.Add(d);
                }
                // Nothing left fits the remaining budget, so a small leftover budget is simply
                // dropped.
                if (opts.Count == 0) break;
                var def = rng.Pick(opts);
                Vector2 pos = r.Center, pp = pos;
                // If all 30 tries land within 4.5 of the player, the last try is kept anyway, so a
                // tight room can still spawn close.
                for (int i = 0; i < 30; i++)                            // far from the player, never on them
                {
                    pos = RandomFloorIn(r, 1.3f); pp = pos - player.pos;
                    if (pp.magnitude > 4.5f) break;
                }
                var sp = SpawnEnemy(def, pos, r.id, later ? 1.5f : 0.9f);
                if (later) Emit(Ev.SpawnMark, pos, default, 1.5f);
                // Only the highest-hp spawn of this wave keeps the mark; ties keep the first one
                // picked.
                if (player.st.notice && (loadi == null || def.hp > loadi.def.hp)) loadi = sp;
                budget -= def.cost;
                n++;
            }
            if (loadi != null)                                          // deputy notice: highlights the biggest
            {
                loadi.noticed = true;
                Emit(Ev.Text, loadi.pos + Vector2.up * 2f, default, 1.4f, "WANTED", 0xFFFFD060u);
            }
        }

        public Enemy SpawnEnemy(EnemyDef def, Vector2 pos, int room, float delay = 0f)
        {
            // This returns before the enemy is counted or sized; whatever BeastFriend makes
            // replaces it, which includes tutorial and floor scaling.
            if (player.st.beastFriend && !def.boss && def.sprite.StartsWith("an_") && !run.town)   // beast friend: a mount instead
                return BeastFriend(def, pos, delay);
            if (Deep(pos)) pos = ClosestFree(pos, def.radius);              // a bad position stays nowhere rather than under rock
            // Floor 5 gives 1 + 5 * 0.22 = 2.1x hp for non-bosses. Bosses skip this floor scale
            // but still take difficulty, the flat 1.2, and the tutorial cut.
            float scale = 1f + run.floor * 0.22f;
            var e = new Enemy
            {
                id = NewId(), def = def, pos = pos, room = room,
                r = def.radius, hp = def.hp * (def.boss ? 1f : scale) * DiffHp * 1.2f * (run.tutorial ? (def.boss ? 0.35f : 0.6f) : 1f), state = 0,
                spawnT = delay, t = rng.Range(0.6f, 1.6f)
            };
            // maxHp is taken from the scaled hp, so later ratios such as the marshal's 0.85 work
            // on the final figure.
            e.maxHp = e.hp;
            // Only non-boss melee chargers get the wind-up; UpdateEnemy returns early while alert
            // is above zero, so this delays their first move.
            if (!def.boss && (def.brain == Brain.Brawler || def.brain == Brain.Biter || def.brain == Brain.Kamikaze || def.brain == Brain.Knifer || def.brain == Brain.Pouncer || def.brain == Brain.Brute))
                e.alert = def.brain == Brain.Kamikaze ? 1.3f : 1.05f;   // a little "aew" before they lunge you
            enemies.Add(e);
            Emit(Ev.Spawn, pos, default, delay);
            return e;
        }

        void SpawnBoss(Room r)
        {
            var b = Biome;
            var def = Content.Enemy(floorBoss ?? b.boss);
            if (run.tutorial) def = Content.Enemy("boss_tutor");
            // A bounty only swaps in when it names one of this biome's two bosses, and never in
            // the tutorial or once collected.
            if (!run.tutorial && !run.bountyDone && run.bounty != null && (run.bounty == b.boss || run.bounty == b.boss2)) def = Content.Enemy(run.bounty);
            var pos = r.Center + Vector2.up * 4;
            // The preferred spot is 4 above centre; if that is outside the room or blocked, any
            // floor point with a 2 margin is used.
            if (!r.Contains(pos, 1f) || CircleBlocked(pos, def.radius, true)) pos = RandomFloorIn(r, 2f);
            boss = SpawnEnemy(def, pos, r.id, 0.45f);
            boss.phase = 0;
            boss.transT = 0;
            // State -1 with introT holds the boss until the title card has shown.
            boss.state = -1;                                            // intro
            boss.t = 0.5f;
            introT = 2.6f;                                              // title card; everyone waits until it is read
            introWait = true;
            // Remembers the hit count at boss start so later code can tell hits taken during this
            // fight.
            bossHitsAt = run.hits;
            // Applied after SpawnEnemy so it cuts from the scaled maximum; maxHp itself stays, so
            // the bar starts at 85%.
            if (player.st.marshal) boss.hp = boss.maxHp * 0.85f;
            if (player.st.agent && !run.tutorial) SummonAgent();
            Emit(Ev.BossIntro, boss.pos, default, Bounty(def), def.name);
            if (def.brain == Brain.BossVoss) VossBegin(boss);
        }

        // ---------- Update ----------

        void UpdateLasso(Enemy e, float dt)
        {
            if (e.ropeT > 0)
            {
                e.ropeT -= dt;
                // Still travelling, so the catch below only runs on the frame the rope lands.
                if (e.ropeT > 0) return;
                // Bosses are only held for 0.3 s and are never reeled; non-bosses get 0.9
                // of reel.
                e.ropeHold = e.def.boss ? 0.3f : 0.9f;
                e.stun = Mathf.Max(e.stun, e.def.boss ? 1f : 2.5f);
                e.vel = Vector2.zero;
                e.telegraph = false;
                Emit(Ev.Hit, e.pos, (player.pos - e.pos).normalized, 3);
            }
            if (e.ropeHold <= 0) return;
            e.ropeHold -= dt;
            // Bosses keep the hold timer ticking but skip the pull entirely.
            if (e.def.boss) return;
            // reel: half the gap to the player per period, so whatever is chasing you catches up and then stops
            Vector2 back = e.pos - player.pos;
            Vector2 want = player.pos + (back.sqrMagnitude > 0.01f ? back.normalized : player.aim) * 0.9f;
            // The pull is capped at 24 units per second toward a point 0.9 from the player on the
            // enemy's own side; at zero distance the player's aim picks the side.
            bool hitting = Move(ref e.pos, Vector2.ClampMagnitude(want - e.pos, 24 * dt), e.r, false, true);
            e.stun = Mathf.Max(e.stun, 2.5f);
            // The reel stops on a wall hit, on arrival, or when the hold runs out, and the enemy
            // is pushed out if it ended up overlapping.
            if (hitting || (want - e.pos).sqrMagnitude < 0.02f || e.ropeHold <= 0) { e.ropeHold = 0; if (CircleBlocked(e.pos, e.r, true)) e.pos = ClosestFree(e.pos, e.r); }
        }
        void UpdateEnemy(Enemy e, float dt)
        {
            if (e.dead) return;
            if (e.flash > 0) e.flash -= dt;
            // Spawning enemies do nothing else, not even status ticks, until their delay runs out.
            if (e.spawnT > 0) { e.spawnT -= dt; return; }
            // Non-bosses in the room just entered freeze for the grace period after lock, so
            // nobody fires at the door.
            if (!e.def.boss && e.room == curRoom && run.time < lockedAt + EnterGrace) return;  // just took the door; room still locks behind you
            if (e.t2 > 0) e.t2 -= dt;
            UpdateLasso(e, dt);
            // drags happen before everything else: being pulled does not cancel
            if (e.reelT > 0)
            {
                e.reelT -= dt;
                Vector2 rt = player.pos; Vector2 rb = e.pos - player.pos; Vector2 rw = rt + rb.normalized * 0.95f;
                // A reel ends on any blocked move or once within 0.1 of its point 0.95 from the
                // player.
                if (Move(ref e.pos, Vector2.ClampMagnitude(rw - e.pos, 15 * dt), e.r, true, e.def.flying) || (rw - e.pos).sqrMagnitude < 0.01f) e.reelT = 0;
                return;
            }
            // burning ticks harder each count, then goes out after the fifth
            if (e.burn > 0)
            {
                // First tick is delayed 0.5s; damage then runs 2, 4, 6, 8, 10, 30 total, and burn
                // clears after the fifth.
                if (e.burnStep == 0 && e.burnTick <= 0) e.burnTick = 0.5f;  // freshly set alight: no instant tick
                e.burnTick -= dt;
                if (e.burnTick <= 0)
                {
                    e.burnTick = 0.5f;
                    e.burnStep++;
                    // dmgKind is set only around the call so HurtEnemy can tag the source, then
                    // cleared so later hits do not inherit it.
                    dmgKind = "burn"; HurtEnemy(e, 2f * e.burnStep, Vector2.zero, false); dmgKind = null;
                    if (e.dead) return;
                    if (e.burnStep >= 5) { e.burn = 0; e.burnStep = 0; e.burnTick = 0; }
                }
            }
            if (e.poison > 0)
            {
                e.poison -= dt;
                e.poisonTick -= dt;
                if (e.poisonTick <= 0)
                {
                    e.poisonTick = 0.5f;
                    // Each half second deals 3.5 scaled by floor: floor 4 gives 3.5 * 1.6 = 5.6
                    // per tick.
                    dmgKind = "poison"; HurtEnemy(e, 3.5f * (1 + 0.15f * run.floor), Vector2.zero, false); dmgKind = null;
                    if (e.dead) return;
                }
            }
            if (e.blind > 0) e.blind -= dt;
            if (e.brand > 0) e.brand -= dt;
            // slowK resets with the timer so a stale factor does not carry into the next slow.
            if (e.slowT > 0) { e.slowT -= dt; if (e.slowT <= 0) e.slowK = 0; }
            if (e.tripT > 0) { e.tripT -= dt; }
            // knockback / grapple drag: slid along then we let go (we skip the rest of thinking while dragged)
            if (e.dragT > 0)
            {
                e.dragT -= dt;
                // Dragged enemies orbit dragC at dragW degrees-per-second through Rot, and skip
                // all thinking until released.
                Vector2 rel = e.pos - e.dragC;                          // swing it around the drag centre
                Vector2 np = e.dragC + Rot(rel, e.dragW * dt);
                Move(ref e.pos, np - e.pos, e.r, true, e.def.flying);
                e.vel = Vector2.zero;
                return;
            }
            if (e.firedT > 0) e.firedT -= dt;
            if (e.slamT > 0) e.slamT -= dt;       // a hammer landed: the next man it hits, even on the same swing, takes it in the face
            if (e.vel.sqrMagnitude > 0.01f)
            {
                bool hit = Move(ref e.pos, e.vel * dt, e.r, true, e.def.flying);
                // a hammer lands a lot harder on whatever it smashes, and it never bounces back
                if (e.slamT > 0 && e.vel.sqrMagnitude > 4)
                {
                    Enemy hitE = null;
                    // A wall hit takes priority; only when Move was not blocked is a touching
                    // live, spawned, visible enemy looked for.
                    if (!hit) foreach (var o in enemies) if (o != e && !o.dead && o.spawnT <= 0 && !o.hidden && (o.pos - e.pos).magnitude < o.r + e.r + 0.05f) { hitE = o; break; }
                    if (hit || hitE != null)
                    {
                        Vector2 dir = e.vel.normalized;
                        float sq = e.slamDmg;
                        // slamT clears so a hammer lands once; the thrown enemy is stunned and
                        // stopped.
                        e.slamT = 0; e.stun = Mathf.Max(e.stun, 1); e.vel = Vector2.zero;
                        Emit(Ev.Hit, e.pos, Vector2.up, 3);
                        Emit(Ev.MeleeHit, Torso(e, e.def.scale), dir, 1, "st_hammer");
                        if (hitE != null) { HurtEnemy(hitE, sq, dir * 2.5f, true); if (!hitE.dead && !hitE.def.boss) { hitE.stun = Mathf.Max(hitE.stun, 0.6f); hitE.telegraph = false; } }
                        else foreach (var pr in props.ToArray()) if (!pr.dead && pr.destructible && pr.Overlaps(e.pos + dir * (e.r + 0.15f), 0.12f)) DamageProp(pr, sq);
                        // The thrown enemy takes the same damage it deals.
                        HurtEnemy(e, sq, Vector2.zero, true);
                        if (e.dead) return;
                    }
                }
                // Knockback bleeds off at 25 units per second squared.
                e.vel = Vector2.MoveTowards(e.vel, Vector2.zero, 25 * dt);      // outlaws sweep their heels through the dust
            }
            // Mini-bosses drop stun entirely, so every stun source above and below has no effect
            // on them.
            if (e.stun > 0 && IsMiniBoss(e)) e.stun = 0;                      // hard to stop at all
            // A held non-boss does nothing else while tethered.
            if (e.ropeHold > 0 && !e.def.boss) { e.telegraph = false; return; }
            if (e.stun > 0) { e.stun -= dt; e.telegraph = false; return; }
            if (e.cower && Cower(e, dt)) return;                               // a frightened cowboy behaves
            Vector2 toP = player.pos - e.pos;
            if (Mathf.Abs(toP.x) > 0.1f) e.facing = Mathf.Sign(toP.x);
            if (!e.telegraph) e.aim = toP.normalized;      // freeze the aim once you've telegraphed, so you can sidestep
            if (e.alert > 0)                               // NPC reaction: a little "aew" / blade sound before the swing
            {
                if (!e.alerted) { e.alerted = true; Emit(Ev.Alert, Torso(e, e.def.scale), default, e.alert, e.def.brain == Brain.Kamikaze ? "fuse" : (e.def.sprite.StartsWith("an_") ? "growl" : "blade")); }
                // The ambush cue plays once; the enemy waits out the whole alert before its brain
                // runs.
                e.alert -= dt; return;
            }
            if (e.rally > 0)                               // cheering: +50% action speed around the boss
            { e.rally -= dt; dt *= 1.5f; }
            switch (e.def.brain)
            {
                case Brain.Shopkeeper: Shopkeeper(e, dt); break;
                case Brain.Gunman:
                case Brain.Trapper: Gunman(e, dt); break;
                case Brain.Knifer: Knifer(e, dt); break;
                case Brain.Brute: Brute(e, dt); break;
                case Brain.Officer: Officer(e, dt); break;
                case Brain.Kamikaze: Kamikaze(e, dt); break;
                case Brain.Bola: BolaThrower(e, dt); break;
                case Brain.Pouncer: Pouncer(e, dt); break;
                case Brain.Mortar: MortarCrew(e, dt); break;
                case Brain.Shotgunner: Shotgunner(e, dt); break;
                case Brain.Rifleman: Rifleman(e, dt); break;
                case Brain.Dynamiter:
                case Brain.Bottler: Lobber(e, dt); break;
                case Brain.Brawler: Brawler(e, dt); break;
                case Brain.Biter: Biter(e, dt); break;
                case Brain.Flyer: Flyer(e, dt); break;
                case Brain.Gatling: GatlingCrew(e, dt); break;
                // Any brain not listed is treated as a boss brain.
                default: BossTick(e, dt); break;
            }
            // fire on the move: gunmen and marksmen slide along their heading while aiming and while they fire, so
            // you have to keep leading them; chargers and sac bombers just come straight at you as always
            if (!e.def.boss && e.state != 0 && e.stun <= 0 && !e.dead && FiresOnTheMove(e.def.brain)) Strafe(e, dt);
            // bear pelt: whatever comes into contact gets clawed back
            if (player.st.bearPelt && player.thornCd <= 0 && (e.pos - player.pos).magnitude < e.r + 0.45f)
            {
                // Thorn damage has its own 0.35s cooldown on the player, shared across all
                // enemies.
                player.thornCd = 0.35f;
                // Falls back to pushing right when the two are on top of each other, to avoid
                // normalising a zero vector.
                Vector2 to = (e.pos - player.pos).sqrMagnitude > 0.001f ? (e.pos - player.pos).normalized : Vector2.right;
                HurtEnemy(e, 15 + run.floor * 3, to * 7f, false); Emit(Ev.Swipe, player.pos + Vector2.up * 0.4f, to);
                if (e.dead) return; if (!e.def.boss) e.stun = Mathf.Max(e.stun, 0.4f);
            }
            // contact damage from melee types, diving flyers and bosses
            if ((e.def.brain == Brain.Brawler || e.def.brain == Brain.Biter || e.def.brain == Brain.BossBear || (e.def.brain == Brain.Flyer && e.state == 2) || e.state == 9 || e.def.boss) && !e.hidden && (e.pos - player.pos).magnitude < e.r + 0.3f)
                HurtPlayer(1, e.pos);
            // enemies cannot overlap each other
            foreach (var o in enemies)
            {
                if (o == e || o.dead || o.spawnT > 0 || o.def.flying != e.def.flying) continue;
                Vector2 d = e.pos - o.pos; float m = d.magnitude, mn = e.r + o.r;
                // Each side moves half the overlap; the other enemy's own update takes the other
                // half. Ground and flying units ignore each other.
                if (m < mn && m > 0.001f) Move(ref e.pos, d / m * (mn - m) * 0.5f, e.r, true, e.def.flying);
            }
        }
        void Walk(Enemy e, Vector2 target, float speed, float dt)
        {
            Vector2 to = target - e.pos;
            float rem = to.magnitude;
            if (rem < 0.1f) return;
            // Slow multiplies with terrain; a slow with no factor set falls back to 0.7.
            float sp = speed * (e.def.flying ? 1f : EnemySlow(e.pos)) * (e.slowT > 0 ? (e.slowK > 0 ? e.slowK : 0.7f) : 1f);
            if (e.def.flying) { Move(ref e.pos, to / rem * sp * dt, e.r, true, true); return; }
            Vector2 dir = NavDir(e, target, 3000);
            if (dir == Vector2.zero) dir = to / rem;
            // stuck watchdog: against a corner the blocked move can leave a walker sliding back and forth in place
            if (time - e.walkAt > 0.25f) { e.lastAt = e.pos; e.stuckT = 0; e.stuckN = 0; e.sideT = 0; }
            e.walkAt = time;
            if (e.sideT > 0)                                     // committed sidestep: the path dir actually opens up
            { e.sideT -= dt; dir = (dir * 0.4f + e.sideDir).normalized; }
            Move(ref e.pos, dir * Mathf.Min(sp * dt, rem), e.r, true);
            e.stuckT += dt;
            if (e.stuckT >= 0.3f)
            {
                // Stuck means moving under 9% of speed-per-second in the 0.3s window while still
                // more than 0.7 from the target.
                if ((e.pos - e.lastAt).magnitude < sp * 0.3f * 0.3f && rem > 0.7f)   // barely moved in 0.3s, still well away: stuck
                {
                    e.stuckN++;
                    e.pathT = 0;                                             // the NavDir cache may be what aimed us at the wall
                    // Turning by stuckN + id alternates left and right each time, and differs
                    // between neighbours.
                    e.sideDir = Rot(dir, (e.stuckN + e.id) % 2 == 0 ? 90 : -90);  // alternate so it cannot oscillate
                    e.sideT = 0.3f;
                }
                else e.stuckN = 0;
                e.lastAt = e.pos;
                e.stuckT = 0;
            }
        }
        float EnemySlow(Vector2 pos)
        {
            foreach (var h in hazards)
            {
                // The first hazard in the list that matches wins; quicksand halves speed, water uses
                // 0.7.
                if (h.kind == HazardKind.Quicksand && (h.pos - pos).magnitude < 0.75f) return 0.5f;
                if (h.kind == HazardKind.Water && Mathf.Abs(h.pos.x - pos.x) < 0.5f && Mathf.Abs(h.pos.y - pos.y) < 0.5f) return 0.7f;
            }
            return 1f;
        }
        void EnemyFire(Enemy e, Vector2 dir, int n, float spread, float speed, bool even = true)
        {
            Vector2 from = Torso(e, e.def.scale) + dir * 0.35f;
            for (int i = 0; i < n; i++)
            {
                // One shot wobbles within a quarter of the spread; several are either fanned
                // evenly edge to edge or scattered.
                float a = n == 1 ? rng.Range(-spread * 0.25f, spread * 0.25f) : even ? Mathf.Lerp(-spread * 0.5f, spread * 0.5f, i / (float)(n - 1)) : rng.Range(-spread * 0.5f, spread * 0.5f);
                // Bullet speed grows 1.5% per floor.
                FireBullet(from, Rot(dir, a), speed * (1f + run.floor * 0.015f), 1f, true, 5f);
            }
            Emit(Ev.EnemyShot, from, dir, n);
        }
        void StartTelegraph(Enemy e, float time, int nextState, bool aimLine = false)
        {
            e.telegraph = true; e.state = nextState; e.t = time; e.flash = 0.12f;
            Emit(Ev.Telegraph, Torso(e, e.def.scale), e.aim, aimLine ? time : 0);
        }
        bool SeesPlayer(Enemy e) { return e.blind <= 0 && LineClear(Torso(e, 1f), Torso(player, 1f), true); }
        Vector2 PickPosition(Enemy e, float minD, float maxD)       // cover near the player, else a ring around them
        {
            // Only cover within 9 of the enemy counts, in its own room, between minD and maxD + 2
            // from the player.
            Prop cover = null; float bestD = 9;
            foreach (var p in props)
            {
                if (!p.blocksShots || map.RoomAt(p.pos) != e.room) continue;
                float d = (p.pos - player.pos).magnitude;
                if (d < minD || d > maxD + 2) continue;
                float dd = (p.pos - e.pos).magnitude;
                if (dd < bestD) { bestD = dd; cover = p; }
            }
            // 30% of the time cover is ignored for a ring spot, so not every gunman hides.
            if (cover != null && rng.Chance(0.7f))
            {
                // stand on the far side of the cover from the player
                Vector2 spot = cover.pos + (cover.pos - player.pos).normalized * (cover.half.magnitude + e.r + 0.25f);
                if (!CircleBlocked(spot, e.r, true)) return spot;
            }
            var room = map.rooms[e.room];
            for (int i = 0; i < 12; i++)
            {
                Vector2 ring = player.pos + Rot(Vector2.right, rng.Range(0f, 360f)) * rng.Range(minD, maxD);
                if (room.Contains(ring, 1f) && !CircleBlocked(ring, e.r, true)) return ring;
            }
            // If all 12 ring tries fail, the enemy keeps its current spot.
            return e.pos;
        }
        void Gunman(Enemy e, float dt)
        {
            e.t -= dt;
            Vector2 to = player.pos - e.pos; float dist = to.magnitude;
            switch (e.state)
            {
                case 0:   // find a spot
                    // Rerolls when the spot timer lapses or the player gets within 3.2, and then
                    // walks 25% faster.
                    if (e.t2 <= 0 || dist < 3.2f) { e.target = PickPosition(e, 5f, 9f); e.from = e.target; e.t2 = rng.Range(2.4f, 3.6f); }
                    Walk(e, e.target, e.def.speed * (dist < 3.2f ? 1.25f : 1f), dt);
                    if (e.t <= 0)
                    {
                        if (SeesPlayer(e)) StartTelegraph(e, e.def.telegraph, 1);
                        else if ((e.pos - e.target).magnitude < 0.5f)                       // got there, still no shot on you: take another way round
                        {
                            to = player.pos - e.pos; var toward = to.normalized;
                            bool swapped = false;                                           // try the near side, then the far side: either flank can be blocked
                            for (int tries = 0; tries < 2 && !swapped; tries++)
                            {
                                // The id's low bit picks which flank is tried first, so paired
                                // gunmen split.
                                var flank = e.pos + Rot(toward, tries == (e.id & 1) ? 90 : -90) * 1.5f;
                                if (!CircleBlocked(flank, e.r, true) && LineClear(flank + Vector2.up * 0.45f, Torso(player, 1f), true))
                                { e.target = flank; e.state = 3; e.t = 1.3f; swapped = true; }   // 3: change spot on the way, already aiming the whole move
                            }
                            if (!swapped) { e.t = 0.5f; e.t2 = 0; }   // boxed in: stay, reroll a spot soon
                        }
                        else e.t = 0.3f;                                                    // still walking
                    }
                    // Every 420 frames in state 0 a trapper drops one trap, while fewer than 30
                    // hazards exist.
                    if (e.def.brain == Brain.Trapper && (e.counter++ % 420) == 200 && hazards.Count < 30)
                        hazards.Add(new Hazard { id = NewId(), kind = HazardKind.Trap, pos = e.pos, r = 0.4f });
                    break;
                case 3:   // switching spot on the way: same walk as case 0, but already target and aiming
                    Walk(e, e.target, e.def.speed * 1.5f, dt);
                    if (SeesPlayer(e) && ((e.pos - e.target).magnitude < 0.25f || e.t < 0.9f))  // there and set up: fire from here
                    { StartTelegraph(e, e.def.telegraph, 1); break; }
                    if (e.t <= 0) { e.state = 0; e.t = 0.4f; e.t2 = 0; }                 // give up on it and reroll
                    break;
                case 1:   // aim line (set once, not tracked)
                    if (e.t <= 0) { e.telegraph = false; e.state = 2; e.counter = e.def.burst; e.t = 0; }
                    break;
                case 2:   // firing
                    if (e.t <= 0)
                    {
                        EnemyFire(e, (Torso(player, 1f) - Torso(e, 1f)).normalized, e.def.shots, e.def.spread, e.def.bulletSpeed);
                        e.t = 0.16f;
                        // After a burst it heads back toward the spot it fired from and waits 0.8
                        // to 1.2 fire periods.
                        if (--e.counter <= 0) { e.state = 0; e.t = e.def.fireEvery * rng.Range(0.8f, 1.2f); e.target = e.from; e.t2 = rng.Range(1.6f, 2.6f); }
                    }
                    break;
            }
        }
    }
}
