using System.Linq;
using Rogue.Sim;
using UnityEngine;
using Xunit;

namespace Rogue.Tests
{
    /// <summary>The rules the run's jobs rest on: damage, collision, drops and deeds.</summary>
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
        // boss hit that crosses a third of his health stops on it and starts his next phase, and
        // he takes nothing until the change is over.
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
        }
    }
}
