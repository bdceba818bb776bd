using System;
using System.Collections.Generic;
using System.Linq;
using Rogue.Sim;
using UnityEngine;
using Xunit;

namespace Rogue.Tests
{
    /// <summary>Drives a World as GameRoot does: one InputState into Tick per frame, the events read and cleared.</summary>
    static class Drive
    {
        /// <summary>A fresh run on its first floor, standing in the start room, with no props in the way.</summary>
        public static World Start(string hero = "poncho", ulong seed = 7)
        {
            var w = new World(seed, Content.Hero(hero)) { god = true };
            w.props.Clear();
            Frames(w, 1, default);
            return w;
        }

        /// <summary>Ticks n frames with the same input and returns the events they emitted.</summary>
        public static List<SimEvent> Frames(World w, int n, InputState inp)
        {
            var seen = new List<SimEvent>();
            for (int i = 0; i < n; i++)
            {
                w.Tick(inp);
                seen.AddRange(w.events);
                w.events.Clear();
            }
            return seen;
        }

        public static List<SimEvent> Seconds(World w, float s, InputState inp = default) => Frames(w, Mathf.RoundToInt(s * 60f), inp);

        /// <summary>Ticks with no input until done holds (or the limit runs out); the events on the way.</summary>
        public static List<SimEvent> Until(World w, Func<bool> done, float limit = 30f, Action each = null)
        {
            var seen = new List<SimEvent>();
            for (int i = 0; i < limit * 60 && !done(); i++)
            {
                each?.Invoke();
                seen.AddRange(Frames(w, 1, default));
            }
            return seen;
        }

        /// <summary>An enemy that stands still in the player's room, dx to the right of the player.</summary>
        public static Enemy Dummy(World w, float dx, string id = "bandit")
        {
            var e = w.SpawnEnemy(Content.Enemy(id), w.ClosestFree(w.player.pos + Vector2.right * dx, 0.35f), w.curRoom);
            e.stun = 99f;
            return e;
        }

        public static InputState Aim(Vector2 at) => new InputState { aim = at };

        public static InputState Fire(Vector2 at) => new InputState { aim = at, fire = true, firePressed = true };
    }

    public class WorldTests
    {
        // J20: the stick moves the player until a wall stops him, and he stays there.
        [Fact]
        public void WalkingMovesThePlayerUntilAWallStopsHim()
        {
            var w = Drive.Start();
            var p = w.player;
            var from = p.pos;
            var left = new InputState { move = Vector2.left, aim = p.pos + Vector2.left };
            Drive.Seconds(w, 0.5f, left);
            Assert.True(from.x - p.pos.x > 2f, $"walked only from {from} to {p.pos}");
            Drive.Seconds(w, 6f, left);
            var stop = p.pos;
            Drive.Seconds(w, 1f, left);
            Assert.Equal(stop, p.pos);
            Assert.False(w.CircleBlocked(p.pos, p.r, false));
            // Move drops a step that would overlap, so he halts within one frame's step of the wall.
            Assert.True(w.CircleBlocked(p.pos + Vector2.left * 0.1f, p.r, false), $"stopped at {p.pos} with no wall beside");
        }

        // J21: a shot spends a round, puts a bullet in the air and hurts the enemy it is aimed at.
        [Fact]
        public void FiringSpendsARoundAndHurtsTheEnemy()
        {
            var w = Drive.Start();
            var gun = w.player.W;
            var e = Drive.Dummy(w, 4f);
            var aim = World.Torso(e, e.def.scale);
            var ev = Drive.Frames(w, 1, Drive.Fire(aim));
            Assert.Equal(gun.Cap - 1, gun.mag);
            Assert.Contains(ev, x => x.type == Ev.Shot);
            Assert.Contains(w.bullets, b => !b.enemy);
            ev = Drive.Seconds(w, 0.6f, Drive.Aim(aim));
            Assert.Contains(ev, x => x.type == Ev.EnemyHurt);
            Assert.True(e.hp < e.maxHp);
        }

        // J21: R reloads in the gun's time; a second press inside the sweet spot finishes at once
        // with the perfect-reload buff, one outside it makes the reload longer.
        [Fact]
        public void ReloadFillsTheMagazineAndThePerfectReloadIsTimed()
        {
            var w = Drive.Start();
            var p = w.player;
            var gun = p.W;
            var aim = p.pos + Vector2.right * 3f;
            var reload = new InputState { aim = aim, reload = true };

            Drive.Frames(w, 1, Drive.Fire(aim));
            var ev = Drive.Frames(w, 1, reload);
            Assert.True(p.reloading);
            Assert.Contains(ev, x => x.type == Ev.Reload);
            float total = p.reloadTotal;
            Drive.Until(w, () => !p.reloading, 5f);
            Assert.Equal(gun.Cap, gun.mag);
            Assert.InRange(p.reloadT, total - 0.02f, total + 0.02f);
            Assert.False(p.perfectBuff);

            Drive.Frames(w, 1, Drive.Fire(aim));
            Drive.Seconds(w, 0.5f);
            Drive.Frames(w, 1, reload);
            Drive.Until(w, () => p.reloadT / p.reloadTotal >= (World.ReloadSweetStart + World.ReloadSweetEnd) / 2f, 5f);
            ev = Drive.Frames(w, 1, reload);
            Assert.Contains(ev, x => x.type == Ev.PerfectReload);
            Assert.False(p.reloading);
            Assert.Equal(gun.Cap, gun.mag);
            Assert.True(p.perfectBuff);

            Drive.Frames(w, 1, Drive.Fire(aim));
            Drive.Seconds(w, 0.5f);
            Drive.Frames(w, 1, reload);
            Drive.Seconds(w, 0.1f);
            total = p.reloadTotal;
            ev = Drive.Frames(w, 1, reload);
            Assert.Contains(ev, x => x.type == Ev.ReloadFail);
            Assert.True(p.reloading);
            Assert.Equal(total + 0.35f, p.reloadTotal, 3);
        }

        // J21: the next/previous keys and the number keys change the gun in hand.
        [Fact]
        public void SwitchingWeaponChangesTheGunInHand()
        {
            var w = Drive.Start();
            var p = w.player;
            w.DevGive(ItemKind.Weapon, "schofield");
            Assert.Equal(1, p.cur);
            var ev = Drive.Frames(w, 1, new InputState { aim = p.pos + Vector2.right, next = true });
            Assert.Equal(0, p.cur);
            Assert.Contains(ev, x => x.type == Ev.Swap);
            Drive.Seconds(w, 0.2f);
            Drive.Frames(w, 1, new InputState { aim = p.pos + Vector2.right, slot = 2 });
            Assert.Equal("schofield", p.W.def.id);
            Drive.Seconds(w, 0.2f);
            Drive.Frames(w, 1, new InputState { aim = p.pos + Vector2.right, prev = true });
            Assert.Equal("peacemaker", p.W.def.id);
        }

        // J22: the dodge roll carries the player further than a walk, shields him in its middle
        // and cannot be repeated before its cooldown.
        [Fact]
        public void DodgeRollIsFastSafeAndCoolsDown()
        {
            var w = Drive.Start();
            var p = w.player;
            w.god = false;
            var right = new InputState { move = Vector2.right, aim = p.pos + Vector2.right * 5f };
            var from = p.pos;
            var ev = Drive.Frames(w, 1, new InputState { move = Vector2.right, aim = right.aim, dodge = true });
            Assert.True(p.Rolling);
            Assert.Contains(ev, x => x.type == Ev.Roll);
            Drive.Frames(w, 6, right);
            int hp = p.hp;
            w.HurtPlayer(1, p.pos + Vector2.left);
            Assert.Equal(hp, p.hp);
            Drive.Until(w, () => !p.Rolling, 2f);
            float rolled = p.pos.x - from.x;
            Assert.True(rolled > 5f * p.st.speed * p.rollTotal * 1.5f, $"rolled {rolled}");

            ev = Drive.Frames(w, 1, new InputState { move = Vector2.right, aim = right.aim, dodge = true });
            Assert.False(p.Rolling);
            Assert.DoesNotContain(ev, x => x.type == Ev.Roll);
        }

        // J22: a thrown stick of dynamite is spent, lands, bursts and hurts what stands there.
        [Fact]
        public void DynamiteExplodesAndHurts()
        {
            var w = Drive.Start();
            var p = w.player;
            var e = Drive.Dummy(w, 4f, "gunslinger");
            int sticks = p.dynamite;
            Drive.Frames(w, 1, new InputState { aim = e.pos, dynamite = true });
            Assert.Equal(sticks - 1, p.dynamite);
            Assert.Single(w.bombs);
            var ev = Drive.Seconds(w, 2f, Drive.Aim(e.pos));
            Assert.Contains(ev, x => x.type == Ev.Explosion);
            Assert.Empty(w.bombs);
            Assert.True(e.dead || e.hp < e.maxHp);
        }

        // J22: the utility works once charged, then is refused until rooms clear it back (the room
        // test checks the recharge).
        [Fact]
        public void UtilityWorksWhenChargedAndNotAgainUntilRecharged()
        {
            var w = Drive.Start("sadie");
            var p = w.player;
            var e = Drive.Dummy(w, 4f);
            Assert.Equal(p.utility.rooms, p.utilCharge);
            var ev = Drive.Frames(w, 1, new InputState { aim = e.pos, utility = true });
            Assert.Contains(ev, x => x.type == Ev.Smoke);
            Assert.True(e.blind > 0f);
            Assert.Equal(0, p.utilCharge);
            Drive.Seconds(w, 0.5f);
            ev = Drive.Frames(w, 1, new InputState { aim = e.pos, utility = true });
            Assert.DoesNotContain(ev, x => x.type == Ev.Smoke);
            Assert.Contains(ev, x => x.type == Ev.Denied);
        }

        // J23: E at a locked chest spends a key and opens it; the item it drops is taken with E,
        // its gold is picked up by walking over it.
        [Fact]
        public void OpeningAChestAndTakingItsPickups()
        {
            var w = Drive.Start();
            var p = w.player;
            int keys = p.keys, gold = p.gold;
            var c = w.SpawnChest(w.ClosestFree(p.pos + Vector2.right, 0.35f), Rarity.Rare);
            var ev = Drive.Frames(w, 1, new InputState { aim = c.pos, interact = true });
            Assert.True(c.opened);
            Assert.Equal(keys - 1, p.keys);
            Assert.Contains(ev, x => x.type == Ev.ChestOpen);
            Drive.Seconds(w, 1f);
            // The chest's dollars spill at its foot and are drawn in by the player standing there.
            Assert.True(p.gold > gold);
            Assert.Equal(p.gold - gold, w.run.goldEarned);

            var item = w.pickups.Single(k => k.kind == PickupKind.Item && k.from == c.pos);
            for (int i = 0; i < 120 && (item.pos - p.pos).magnitude > 0.5f; i++)
                Drive.Frames(w, 1, new InputState { move = (item.pos - p.pos).normalized, aim = item.pos });
            Assert.False(item.dead);
            ev = Drive.Frames(w, 1, new InputState { aim = item.pos, interact = true });
            Assert.True(item.dead);
            Assert.Contains(ev, x => x.type == Ev.Pickup);
            Assert.Contains(item.itemId, w.run.found);
            Assert.True(p.weapons.Any(g => g.def.id == item.itemId) || p.relics.Any(r => r.id == item.itemId) || p.utility?.id == item.itemId);
        }

        // J24: walking into a combat room locks its doors and brings a wave; when the last enemy
        // of the last wave falls the doors open, the room counts as cleared and the utility charges.
        [Fact]
        public void ARoomLocksOnEntryAndOpensWhenCleared()
        {
            var w = Drive.Start("sadie");
            var p = w.player;
            p.utilCharge = 0;
            var r = w.map.rooms.First(x => x.type == RoomType.Combat);
            p.pos = w.ClosestFree(r.Center, p.r);
            var ev = Drive.Frames(w, 1, default);
            Assert.Equal(r.id, w.curRoom);
            Assert.True(r.locked);
            Assert.Contains(ev, x => x.type == Ev.DoorsLock);
            Assert.All(r.doors, d => Assert.True(w.IsLockedDoor(d.x, d.y)));
            Assert.Contains(w.enemies, e => e.room == r.id);

            ev = Drive.Until(w, () => !r.locked, 60f, () =>
            {
                foreach (var e in w.enemies.ToArray())
                    if (e.room == r.id && !e.dead && e.spawnT <= 0f) w.HurtEnemy(e, 1e4f, default);
            });
            Assert.False(r.locked);
            Assert.True(r.cleared);
            Assert.Contains(ev, x => x.type == Ev.DoorsOpen);
            Assert.Contains(ev, x => x.type == Ev.RoomClear);
            Assert.All(r.doors, d => Assert.False(w.IsLockedDoor(d.x, d.y)));
            Assert.Equal(1, w.run.roomsCleared);
            Assert.Equal(1, p.utilCharge);
        }

        // J27: in every biome the boss room locks and brings its boss, who goes through his phases
        // and dies; the run is marked (bossDead, bossKills, the boss beaten for the hero).
        [Fact]
        public void ABossDiesInEveryBiomeAndTheRunIsMarked()
        {
            foreach (var b in Content.Biomes)
            {
                var w = Drive.Start();
                w.NewFloor(b.stage, b.key);
                Drive.Frames(w, 1, default);
                var p = w.player;
                var room = w.map.rooms[w.map.boss];
                p.pos = w.ClosestFree(room.Center + Vector2.down * 3f, p.r);
                var ev = Drive.Frames(w, 1, default);
                Assert.True(room.locked, b.key);
                Assert.NotNull(w.boss);
                var boss = w.boss;
                Assert.Contains(ev, x => x.type == Ev.BossIntro);
                int wins = Content.Wins(p.hero.id);
                // The boss card is closed as GameRoot closes it when the player presses a key.
                w.introWait = false;
                Drive.Until(w, () => w.run.bossDead, 120f, () =>
                {
                    if (!boss.dead && boss.transT <= 0f && w.introT <= 0f) w.HurtEnemy(boss, boss.maxHp / 5f, default);
                });
                Assert.True(w.run.bossDead, $"{b.key}: {boss.def.id} at {boss.hp}/{boss.maxHp}, phase {boss.phase}");
                Assert.Equal(2, boss.phase);
                Assert.True(boss.dead);
                Assert.Null(w.boss);
                Assert.Equal(1, w.run.bossKills);
                Assert.Contains(boss.def.id, Content.Beaten);
                Assert.Equal(wins + 1, Content.Wins(p.hero.id));
            }
        }

        // J28: AdvanceFloor rides to the next floor of the biome asked for, or of one the world
        // picks among the next ones, healing on the way.
        [Fact]
        public void AdvanceFloorRaisesTheFloor()
        {
            var w = Drive.Start();
            var p = w.player;
            var first = w.map;
            p.hp = 2;
            w.AdvanceFloor("mine");
            Assert.Equal(1, w.run.floor);
            Assert.Equal("mine", w.run.biomeKey);
            Assert.Equal(Biome.Mine, w.Biome.biome);
            Assert.Equal(new[] { "desert", "mine" }, w.run.path);
            Assert.NotSame(first, w.map);
            Assert.Equal(2 + p.hero.floorHeal, p.hp);
            Assert.Equal(w.map.rooms[w.map.start].Center, p.pos);

            var next = w.NextBiomes().Select(x => x.key).ToList();
            w.AdvanceFloor(null);
            Assert.Equal(2, w.run.floor);
            Assert.Contains(w.run.biomeKey, next);
            Assert.Equal(3, w.run.path.Count);
        }

        // J3/J30: the save taken when a floor starts brings the run back on that floor, with the
        // player as he was.
        [Fact]
        public void LoadRestoresTheSavedFloorAndPlayer()
        {
            var w = Drive.Start("crane", 11);
            var p = w.player;
            w.DevGive(ItemKind.Weapon, "schofield");
            w.DevGive(ItemKind.Relic, "hat_stetson");
            p.gold = 77; p.keys = 3; p.hp = 3;
            w.run.kills = 12;
            w.AdvanceFloor("mine");
            var tent = w.npcs.Single(n => n.kind == Interact.SaveTent);
            for (int i = 0; i < 240 && (tent.pos - p.pos).magnitude > 1.2f; i++)
                Drive.Frames(w, 1, new InputState { move = (tent.pos - p.pos).normalized, aim = tent.pos });
            var ev = Drive.Frames(w, 1, new InputState { aim = tent.pos, interact = true });
            Assert.Contains(ev, x => x.type == Ev.Saved);
            var save = w.floorSave;

            var l = World.Load(save);
            Assert.Equal(1, l.run.floor);
            Assert.Equal("mine", l.run.biomeKey);
            Assert.Equal(w.run.path, l.run.path);
            Assert.Equal(w.map.tiles, l.map.tiles);
            Assert.Equal(w.run.seed, l.run.seed);
            Assert.Equal(12, l.run.kills);
            var q = l.player;
            Assert.Equal("crane", q.hero.id);
            Assert.Equal(p.weapons.Select(g => g.def.id), q.weapons.Select(g => g.def.id));
            Assert.Equal(p.relics.Select(r => r.id), q.relics.Select(r => r.id));
            Assert.Equal((p.gold, p.keys, p.hp, p.maxHp, p.cur), (q.gold, q.keys, q.hp, q.maxHp, q.cur));
            Assert.Equal(w.map.rooms[w.map.start].Center, q.pos);
        }
    }
}
