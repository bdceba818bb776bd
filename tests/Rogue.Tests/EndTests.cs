using System;
using Rogue.Sim;
using Rogue.View;
using UnityEngine;
using Xunit;

namespace Rogue.Tests
{
    /// <summary>The end of a floor and of a run: the boss, the stable and the ride, death, victory, deeds and unlocks.</summary>
    public class EndTests
    {
        // The boss's wanted card, the fight through his phases, his fall; the beaten boss is kept.
        [Fact]
        public void BossFightIsWonAndTheBeatenBossIsKept()
        {
            var w = ToBossDoor("desert");
            MeetBoss(w);
            string boss = w.boss.def.id;
            KillBoss(w);
            Play.Frames(300);
            Assert.True(w.run.bossDead);
            Assert.Empty(PlayerLoopHost.Exceptions);

            // The next start reads back what the fight earned, and what it opens (kept with the
            // "Beat a boss" deed's unlock).
            Play.Reboot();
            Assert.Contains(boss, Content.Beaten);
            Assert.Equal(1, Content.Wins("poncho"));
            Assert.True(Content.BiomeCleared(Content.BiomeByKey("desert")));
            Assert.False(Content.Locked("twins"));
        }

        // E at the stable, the route (keys 1-3), the ride card, the next floor.
        [Fact]
        public void StableRouteAndRideLeadToTheNextFloor()
        {
            var w = ToBossDoor("desert", SecondTrailOpen);
            MeetBoss(w);
            KillBoss(w);
            MountUp(w);
            Assert.Equal(GameRoot.State.Reward, GameRoot.I.state);
            Play.Frames(60);
            foreach (var s in new[] { "The trail forks", "[1]", "Perdition, New Mexico", "[2]", "The Lucky Strike Mine" })
                Assert.Contains(s, Play.Screen);
            Play.Press("digit2");
            Assert.Equal(GameRoot.State.Ride, GameRoot.I.state);
            Assert.Contains("The Lucky Strike Mine", Play.Screen);
            Assert.Contains("Muerto Desert", Play.Screen);      // the ride's trail map names the stop behind
            Play.Frames(250);
            Assert.Equal(GameRoot.State.Play, GameRoot.I.state);
            Assert.Same(w, GameRoot.I.world);
            Assert.Equal(1, w.run.floor);
            Assert.Equal(new[] { "desert", "mine" }, w.run.path);
            Assert.Equal("mine", w.run.biomeKey);
            Assert.Empty(PlayerLoopHost.Exceptions);
        }

        // The route screen also takes the arrows and Enter, and a click on a note.
        [Fact]
        public void RouteTakesArrowsAndEnterOrAClickOnANote()
        {
            var w = ToBossDoor("desert", SecondTrailOpen);
            w.floorDone = true;     // as the stable leaves it
            Play.Frames(40);
            Assert.Equal(GameRoot.State.Reward, GameRoot.I.state);
            for (int i = 0; i < 3; i++) { Play.Press("downArrow"); Play.Frames(2); }     // the first note, the second, round to the first
            Play.Press("enter"); Play.Frames(2);
            Assert.Equal(GameRoot.State.Ride, GameRoot.I.state);
            Play.Press("enter"); Play.Frames(2);           // skips the ride
            Assert.Equal("town", w.run.biomeKey);

            w.floorDone = true;
            Play.Frames(40);
            Assert.Equal(GameRoot.State.Reward, GameRoot.I.state);
            Play.Button("[1]");
            Assert.Equal(GameRoot.State.Ride, GameRoot.I.state);
            Play.Frames(250);
            Assert.Equal(2, w.run.floor);
            Assert.Equal(3, w.run.path.Count);
            Assert.Empty(PlayerLoopHost.Exceptions);
        }

        // Death: the end screen, the run banked, R back to town.
        [Fact]
        public void DeathShowsTheEndBanksTheRunAndRGoesBackToTown()
        {
            var w = ToBossDoor("town");
            MeetBoss(w);
            for (int i = 0; i < 400 && GameRoot.I.state != GameRoot.State.End; i++) Play.Frames(10);
            Assert.Equal(GameRoot.State.End, GameRoot.I.state);
            Play.Frames(200);
            foreach (var s in new[] { "DEAD ON THE TRAIL", "Stop 2: Perdition, New Mexico", "SCORE", "Back to Dusty Hollow  [R]", "Main Menu" })
                Assert.Contains(s, Play.Screen);
            Assert.Equal(w.run.Score, PlayerPrefs.GetInt("best"));
            Assert.True(w.run.Score >= 1000);
            Assert.Contains("\tDied\t", PlayerPrefs.GetString("town.runs"));
            Assert.EndsWith("Died", PlayerPrefs.GetString("meta.log"));
            Assert.Contains("runs=1;", PlayerPrefs.GetString("meta.stats"));
            Assert.True(w.run.banked);

            Play.Press("r");
            Play.Frames(30);
            ReadUnlocks();
            Assert.Equal(GameRoot.State.Play, GameRoot.I.state);
            Assert.True(GameRoot.I.world.run.town);
            Assert.Empty(PlayerLoopHost.Exceptions);
        }

        // The last stable: the sunset ride, the thanks, and out to town.
        [Fact]
        public void VictoryRidesIntoTheSunsetToTheThanks()
        {
            var w = ToBossDoor("outskirts", () => PlayerPrefs.SetString("meta.stats", "finalKnown=1;"));
            MeetBoss(w);
            KillBoss(w);
            MountUp(w);
            Assert.Equal(GameRoot.State.Ride, GameRoot.I.state);
            Assert.True(w.run.victory);
            Assert.Contains("And so our riders rode off into the sunset...", Play.Screen);
            Play.Frames(300);
            Assert.Equal(GameRoot.State.End, GameRoot.I.state);
            Play.Frames(200);
            Assert.Contains("THANK YOU FOR PLAYING", Play.Screen);
            Assert.Equal(1, Content.Stat("wins"));
            Assert.Contains("wins=1;", PlayerPrefs.GetString("meta.stats"));
            Assert.EndsWith("Finished the trail", PlayerPrefs.GetString("meta.log"));
            Play.Frames(300);
            Play.Button("Back to Dusty Hollow");
            ReadUnlocks();
            Assert.True(GameRoot.I.world.run.town);
            Assert.Empty(PlayerLoopHost.Exceptions);
        }

        // Deeds and riders earned on the trail, and the trail's end deed, are shown on the way out; the rider can ride.
        [Fact]
        public void DeedsAndARiderUnlockedAreShownOnTheWayOut()
        {
            var w = ToBossDoor("city");
            MeetBoss(w);
            KillBoss(w);
            Play.Frames(300);
            Assert.Contains(" unlocked!", Play.Screen);      // the HUD card of a deed done on the way
            Assert.Contains("It might show up in your next run!", Play.Screen);
            MountUp(w);
            Play.Press("enter");        // skips the last ride
            Play.Frames(60);
            Assert.Equal(GameRoot.State.End, GameRoot.I.state);
            Assert.Contains("TRAIL'S END", Play.Screen);
            Assert.Contains("win1", Content.DeedsDone);
            Assert.Contains("win1", PlayerPrefs.GetString("meta.deeds"));

            Play.Press("r");
            Play.Frames(120);
            Assert.True(GameRoot.I.heroBox.Open);
            Assert.Contains("DEED DONE!", Play.Screen);
            Assert.Contains("Dead Man's Trail", Play.Screen);
            Play.Press("enter");
            Play.Frames(60);
            Assert.True(GameRoot.I.heroBox.Open);
            Assert.Contains("A NEW RIDER JOINS YOU!", Play.Screen);
            Assert.Contains("Doctor Holiday", Play.Screen);
            Play.Press("enter");
            Play.Frames(60);
            Assert.True(GameRoot.I.world.run.town);

            GameRoot.I.OpenTrail();
            Play.Frames(10);
            for (int i = 0; i < Content.Heroes.Count && !Play.Screen.Contains("Doctor Holiday"); i++) { Play.Press("d"); Play.Frames(2); }
            Assert.DoesNotContain("LOCKED", Play.Screen);
            Play.Press("enter");
            Play.Frames(60);
            Assert.Equal("doc", GameRoot.I.world.player.hero.id);
            Assert.Empty(PlayerLoopHost.Exceptions);
        }
        /// <summary>A boss of the city has fallen: the second trail is open.</summary>
        static void SecondTrailOpen() => PlayerPrefs.SetString("meta.beaten", "boss_baron");

        /// <summary>Boots to the title with the town met (and more prefs), then makes the F10 panel's jump to the biome's boss door.</summary>
        static World ToBossDoor(string biome, Action more = null)
        {
            Play.Boot(() => { Play.InTown(); more?.Invoke(); });
            Play.ToTitle();
            GameRoot.I.DevJump(biome, null, false, "boss");
            Play.Frames(2);
            return GameRoot.I.world;
        }
        /// <summary>Sets the rider down inside the boss room, as the panel's places do, and reads the boss card away with Enter.</summary>
        static void MeetBoss(World w)
        {
            w.player.pos = w.ClosestFree(w.map.rooms[w.map.boss].Center + Vector2.down * 3f, w.player.r);
            Play.Frames(10);
            Assert.NotNull(w.boss);
            Assert.True(w.introWait);
            Play.Frames(70);
            Assert.Contains("WANTED — DEAD OR ALIVE", Play.Screen);
            Assert.Contains(w.boss.def.name, Play.Screen);
            Play.Press("enter");
            Play.Frames(2);
            Assert.False(w.introWait);
        }
        /// <summary>Brings the boss down through the game's own damage, a phase at a time; Enter reads any line he says.</summary>
        static void KillBoss(World w)
        {
            for (int i = 0; i < 400 && w.boss != null; i++)
            {
                if (GameRoot.I.talk.Open) { Play.Press("enter"); Play.Frames(15); continue; }
                if (w.boss.transT <= 0) w.HurtEnemy(w.boss, w.boss.maxHp * 0.5f, Vector2.zero);
                Play.Frames(10);
            }
            Assert.Null(w.boss);
        }
        /// <summary>Waits for the horse to stand at the stable, steps up to it and presses E.</summary>
        static void MountUp(World w)
        {
            Npc horse = null;
            for (int i = 0; i < 120 && (horse == null || (horse.to - horse.pos).sqrMagnitude > 0.01f); i++)
            {
                Play.Frames(10);
                horse = w.npcs.Find(n => n.kind == Interact.Stable);
            }
            Assert.NotNull(horse);
            w.player.pos = w.ClosestFree(horse.pos + Vector2.down * 0.5f, w.player.r);
            Play.Frames(5);
            Play.Press("e");
            Play.Frames(5);
            Assert.True(w.floorDone);
        }
        /// <summary>Enter through the unlock boxes shown on the way out of the end screen.</summary>
        static void ReadUnlocks()
        {
            for (int i = 0; i < 20 && GameRoot.I.state == GameRoot.State.End; i++) { Play.Frames(30); Play.Press("enter"); }
            Play.Frames(30);
        }
    }
}
