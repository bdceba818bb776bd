using System;
using System.Collections.Generic;
using System.Linq;
using Rogue.Sim;
using UnityEngine;
using Xunit;

namespace Rogue.Tests
{
    /// <summary>The rules the run's jobs rest on: damage, collision, bosses, reload, roll, utility, saves, drops and deeds.</summary>
    public class RulesTests
    {
        // An enemy shot takes a plate of armor before any heart, the hit leaves the player safe
        // for a moment, and the last half ends the run and stops the world.
        [Fact]
        public void PlayerDamageTakesArmorFirstAndTheLastHalfEndsTheRun()
        {
            var w = Drive.Start();
            w.god = false;
            var p = w.player;
            p.armor = 1;
            int hp = p.hp;
            void Shot() => w.FireBullet(World.Torso(p) + Vector2.right * 3f, Vector2.left, 10f, 1f, true, 2f);

            Shot();
            var ev = Drive.Seconds(w, 0.5f);
            Assert.Contains(ev, x => x.type == Ev.PlayerHurt);
            Assert.Equal((0, hp), (p.armor, p.hp));
            Shot();
            Drive.Seconds(w, 0.4f);
            Assert.Equal(hp, p.hp);
            Drive.Seconds(w, 0.5f);
            Shot();
            Drive.Seconds(w, 0.5f);
            Assert.Equal(hp - 1, p.hp);

            p.iframes = 0f;
            w.HurtPlayer(p.hp, p.pos + Vector2.right);
            Assert.True(w.playerDead);
            Assert.Equal(0, p.hp);
            float t = w.run.time;
            Drive.Seconds(w, 1f);
            Assert.Equal(t, w.run.time);
        }

        // A hit takes its damage off an enemy and the last one kills it, counted and announced; a
        // stick of dynamite bursts where it lands, hurts who stands there and breaks a locked chest
        // into supplies, never a free one; a boss hit that
        // crosses a third of his health stops on it and starts his next phase, and he takes
        // nothing until the change is over.
        [Fact]
        public void EnemyDamageKillsAndABossStopsAtEachPhase()
        {
            var w = Drive.Start();
            var e = Drive.Dummy(w, 3f);
            w.HurtEnemy(e, 5f, default);
            Assert.Equal(e.maxHp - 5f, e.hp, 3);
            w.HurtEnemy(e, e.hp, default);
            Assert.True(e.dead);
            Assert.Equal(1, w.run.kills);
            var ev = Drive.Frames(w, 1, default);
            Assert.Contains(ev, x => x.type == Ev.EnemyDie);
            Assert.DoesNotContain(e, w.enemies);

            var target = Drive.Dummy(w, 4f, "gunslinger");
            var locked = w.SpawnChest(w.ClosestFree(target.pos + Vector2.up, 0.35f), Rarity.Common);
            var free = w.SpawnChest(w.ClosestFree(target.pos + Vector2.down, 0.35f), Rarity.Common);
            free.free = true;
            Drive.Frames(w, 1, new InputState { aim = target.pos, dynamite = true });
            ev = Drive.Seconds(w, 2f, Drive.Aim(target.pos));
            Assert.Contains(ev, x => x.type == Ev.Explosion);
            Assert.True(target.dead || target.hp < target.maxHp, "the burst hurts");
            Assert.True(locked.opened && locked.supply, "a locked chest bursts into supplies");
            Assert.False(free.opened, "a free chest keeps its item");

            var boss = w.SpawnEnemy(Content.Enemy(w.Biome.boss), w.ClosestFree(w.player.pos + Vector2.left * 3f, 0.6f), w.curRoom);
            w.HurtEnemy(boss, boss.maxHp * 0.5f, default);
            Assert.Equal(boss.maxHp * 2f / 3f, boss.hp, 2);
            Assert.Equal(1, boss.phase);
            Assert.True(boss.transT > 0f);
            w.HurtEnemy(boss, boss.maxHp, default);
            Assert.Equal(boss.maxHp * 2f / 3f, boss.hp, 2);
            Assert.False(boss.dead);
        }

        // Walls: a body thrown hard at a wall stops at it instead of passing, and the free spot
        // nearest a point in a wall lies beside it. Pits: a walker is stopped at the edge, a roll
        // carries him in, and the fall costs half a heart and puts him back on the ground.
        [Fact]
        public void WallsAndPitsStopBodiesAndARollFallsIntoThePit()
        {
            var w = Drive.Start();
            w.god = false;
            var p = w.player;
            var room = w.map.rooms[w.map.start];
            int y = Mathf.FloorToInt(p.pos.y);

            // Thrown at 220 units a second, a body would cross the wall within a frame. (Nobody in
            // the start room moves in the run's first 0.3 s.)
            Drive.Seconds(w, 0.5f);
            var e = w.SpawnEnemy(Content.Enemy("bandit"), new Vector2(room.rect.xMin + 2f, room.rect.yMin + 1.5f), room.id);
            w.HurtEnemy(e, 0.1f, Vector2.left * 100f);
            Drive.Seconds(w, 0.2f);
            Assert.InRange(e.pos.x, room.rect.xMin + e.r, room.rect.xMin + e.r + 0.25f);
            var wall = new Vector2(room.rect.xMin - 0.5f, room.rect.yMin + 1.5f);
            Assert.True(w.CircleBlocked(wall, 0.35f));
            var free = w.ClosestFree(wall, 0.35f);
            Assert.False(w.CircleBlocked(free, 0.35f));
            Assert.InRange((free - wall).magnitude, 0.5f, 1.5f);

            int px = Mathf.FloorToInt(p.pos.x) + 2;
            for (int dy = -2; dy <= 2; dy++)
                for (int dx = 0; dx < 3; dx++) w.pits.Add((y + dy) * w.map.w + px + dx);
            var right = new InputState { move = Vector2.right, aim = p.pos + Vector2.right * 5f };
            Drive.Seconds(w, 1f, right);
            Assert.InRange(p.pos.x, px - p.r - 0.1f, px - p.r);
            Assert.Equal(0f, p.fallT);

            int hp = p.hp;
            var ev = Drive.Frames(w, 1, new InputState { move = Vector2.right, aim = right.aim, dodge = true });
            ev.AddRange(Drive.Seconds(w, 0.3f, right));
            Assert.True(p.fallT > 0f);
            Assert.Contains(ev, x => x.type == Ev.Fall);
            Drive.Until(w, () => p.fallT <= 0f, 2f);
            Drive.Frames(w, 1, default);
            Assert.Equal(hp - 1, p.hp);
            Assert.False(w.IsPit(Mathf.FloorToInt(p.pos.x), Mathf.FloorToInt(p.pos.y)));
            Assert.True(p.pos.x < px);
        }

        // Every biome's boss, each on his own brain, goes through his phases and dies when shot
        // down a fifth of his health at a time.
        [Fact]
        public void EveryBiomesBossGoesThroughHisPhasesAndDies()
        {
            foreach (var b in Content.Biomes)
            {
                var w = Drive.Start();
                w.NewFloor(b.stage, b.key);
                Drive.Frames(w, 1, default);
                var p = w.player;
                p.pos = w.ClosestFree(w.map.rooms[w.map.boss].Center + Vector2.down * 3f, p.r);
                Drive.Frames(w, 1, default);
                var boss = w.boss;
                Assert.NotNull(boss);
                // The boss card is closed as GameRoot closes it when the player presses a key.
                w.introWait = false;
                Drive.Until(w, () => w.run.bossDead, 120f, () =>
                {
                    if (!boss.dead && boss.transT <= 0f && w.introT <= 0f) w.HurtEnemy(boss, boss.maxHp / 5f, default);
                });
                Assert.True(w.run.bossDead, $"{b.key}: {boss.def.id} at {boss.hp}/{boss.maxHp}, phase {boss.phase}");
                Assert.Equal(2, boss.phase);
            }
        }

        // A reload takes the gun's time and fills the magazine without the buff; the second press
        // is the one try at a perfect reload: outside the sweet spot it misses and makes the
        // reload 0.35 s longer, and a press on the mark after it does nothing.
        [Fact]
        public void AReloadTakesItsTimeAndAMissedTryMakesItLonger()
        {
            var w = Drive.Start();
            var p = w.player;
            var gun = p.W;
            var aim = p.pos + Vector2.right * 3f;
            var reload = new InputState { aim = aim, reload = true };

            Drive.Frames(w, 1, Drive.Fire(aim));
            Drive.Frames(w, 1, reload);
            float total = p.reloadTotal;
            Drive.Until(w, () => !p.reloading, 5f);
            Assert.Equal(gun.Cap, gun.mag);
            Assert.InRange(p.reloadT, total - 0.02f, total + 0.02f);
            Assert.False(p.perfectBuff);

            Drive.Frames(w, 1, Drive.Fire(aim));
            Drive.Seconds(w, 0.5f);
            Drive.Frames(w, 1, reload);
            Drive.Seconds(w, 0.1f);
            total = p.reloadTotal;
            var ev = Drive.Frames(w, 1, reload);
            Assert.Contains(ev, x => x.type == Ev.ReloadFail);
            Assert.True(p.reloading);
            Assert.Equal(total + 0.35f, p.reloadTotal, 3);
            Drive.Until(w, () => p.reloadT / p.reloadTotal >= (World.ReloadSweetStart + World.ReloadSweetEnd) / 2f, 5f);
            ev = Drive.Frames(w, 1, reload);
            Assert.DoesNotContain(ev, x => x.type == Ev.PerfectReload);
            Assert.True(p.reloading);
        }

        // The dodge roll carries the player further than a walk, shields him in its middle, loads
        // Poncho's gun with two rounds and cannot be repeated before its cooldown.
        [Fact]
        public void DodgeRollIsFastSafeAndCoolsDown()
        {
            var w = Drive.Start();
            var p = w.player;
            w.god = false;
            var right = new InputState { move = Vector2.right, aim = p.pos + Vector2.right * 5f };
            var roll = new InputState { move = Vector2.right, aim = right.aim, dodge = true };
            var from = p.pos;
            p.W.mag -= 3;
            int mag = p.W.mag;
            Drive.Frames(w, 1, roll);
            Assert.True(p.Rolling);
            Assert.Equal(mag + 2, p.W.mag);
            Drive.Frames(w, 6, right);
            int hp = p.hp;
            w.HurtPlayer(1, p.pos + Vector2.left);
            Assert.Equal(hp, p.hp);
            Drive.Until(w, () => !p.Rolling, 2f);
            float rolled = p.pos.x - from.x;
            Assert.True(rolled > 5f * p.st.speed * p.rollTotal * 1.5f, $"rolled {rolled}");

            var ev = Drive.Frames(w, 1, roll);
            Assert.False(p.Rolling);
            Assert.DoesNotContain(ev, x => x.type == Ev.Roll);
        }

        // The utility short of its charge is refused; each room cleared charges it by one, and
        // the full charge uses it.
        [Fact]
        public void TheUtilityIsRefusedUntilClearedRoomsChargeIt()
        {
            var w = Drive.Start("sadie");
            var p = w.player;
            var use = new InputState { aim = p.pos + Vector2.right * 3f, utility = true };
            p.utilCharge = p.utility.rooms - 1;
            var ev = Drive.Frames(w, 1, use);
            Assert.Contains(ev, x => x.type == Ev.Denied);
            Assert.DoesNotContain(ev, x => x.type == Ev.Smoke);

            var room = w.map.rooms.First(x => x.type == RoomType.Combat);
            p.pos = w.ClosestFree(room.Center, p.r);
            Drive.Frames(w, 1, default);
            Drive.Until(w, () => room.cleared, 60f, w.ForceClearRoom);
            Assert.Equal(p.utility.rooms, p.utilCharge);
            ev = Drive.Frames(w, 1, use);
            Assert.Contains(ev, x => x.type == Ev.Smoke);
        }

        // A new floor heals the rider by his hero's share, and the save taken as it starts (what
        // the tent writes) brings the run back with the rider as he was.
        [Fact]
        public void ANewFloorHealsTheRiderAndItsSaveKeepsHim()
        {
            var w = Drive.Start("crane", 11);
            var p = w.player;
            w.DevGive(ItemKind.Weapon, "schofield");
            w.DevGive(ItemKind.Relic, "hat_stetson");
            p.gold = 77; p.keys = 3; p.hp = 2;
            w.run.kills = 12;
            w.AdvanceFloor("mine");
            Assert.Equal(2 + p.hero.floorHeal, p.hp);

            var l = World.Load(w.floorSave);
            Assert.Equal(12, l.run.kills);
            var q = l.player;
            Assert.Equal("crane", q.hero.id);
            Assert.Equal(p.weapons.Select(g => g.def.id), q.weapons.Select(g => g.def.id));
            Assert.Equal(p.relics.Select(r => r.id), q.relics.Select(r => r.id));
            Assert.Equal((p.gold, p.keys, p.hp, p.maxHp, p.cur), (q.gold, q.keys, q.hp, q.maxHp, q.cur));
        }

        // Gold spills as bars, nuggets and coins that add up to the sum and are drawn in and
        // banked when the player stands near; a heart is left on the ground while health is full
        // and taken once he is hurt.
        [Fact]
        public void GoldDropsAddUpAndPickupsAreTakenWhenTheyHelp()
        {
            var w = Drive.Start();
            var p = w.player;
            int gold = p.gold, n = w.pickups.Count;
            w.SpawnGold(p.pos + Vector2.right, 137);
            var coins = w.pickups.Skip(n).ToList();
            Assert.All(coins, k => Assert.Equal(PickupKind.Coin, k.kind));
            Assert.Equal(new[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 25, 100 }, coins.Select(k => k.amount).OrderBy(a => a));
            Drive.Seconds(w, 2f);
            Assert.All(coins, k => Assert.True(k.dead));
            Assert.Equal(gold + 137, p.gold);
            Assert.Equal(137, w.run.goldEarned);

            var heart = w.SpawnPickup(PickupKind.Heart, p.pos + Vector2.right * 0.3f, 1);
            Drive.Seconds(w, 1f);
            Assert.False(heart.dead);
            p.hp -= 2;
            Drive.Seconds(w, 0.2f);
            Assert.True(heart.dead);
            Assert.Equal(p.maxHp, p.hp);
        }

        // A deed is met during the run: its reward is unlocked with one Ev.Unlock, and only once.
        // The run counts as a ride, the town does not.
        [Fact]
        public void ADeedMetUnlocksItsRewardOnce()
        {
            Content.DevMode = false;
            Content.DeedsDone.Remove("chests1");
            Content.Stats["chests"] = 0;
            Assert.True(Content.Locked("amulet_compass"));
            var w = Drive.Start();
            var p = w.player;
            var ev = Drive.Seconds(w, 0.5f);
            for (int i = 0; i < 2; i++)
            {
                var c = w.SpawnChest(w.ClosestFree(p.pos + Vector2.right, 0.35f), Rarity.Common);
                c.free = true;
                ev.AddRange(Drive.Frames(w, 1, new InputState { aim = c.pos, interact = true }));
                Assert.True(c.opened);
                ev.AddRange(Drive.Seconds(w, 0.5f));
                Assert.Equal(i == 1, ev.Any(x => x.type == Ev.Unlock && x.text == "amulet_compass"));
            }
            ev.AddRange(Drive.Seconds(w, 1f));
            Assert.Single(ev, x => x.type == Ev.Unlock && x.text == "amulet_compass");
            Assert.Contains("chests1", Content.DeedsDone);
            Assert.False(Content.Locked("amulet_compass"));
            Content.Stats["runs"] = 4;
            var rides = Content.Deeds.First(d => d.id == "runs_g1");
            Assert.Equal(5, Content.DeedValue(rides, w.run, p.hero));
            Assert.Equal(4, Content.DeedValue(rides, new RunState(1) { town = true }, p.hero));
            Content.Stats.Remove("runs");
        }
    }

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
}
