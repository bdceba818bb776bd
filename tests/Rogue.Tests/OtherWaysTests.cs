using System;
using System.Linq;
using Rogue.Sim;
using Rogue.View;
using UnityEngine;
using Xunit;

namespace Rogue.Tests
{
    /// <summary>The other ways in: touch controls and their layout editor, developer mode and its panel, scripted play.</summary>
    public class OtherWaysTests
    {
        // With the pad on (TouchPad.force: nothing but code sets it off mobile), fingers walk, aim, fire and roll.
        [Fact]
        public void TouchPadWalksAimsFiresAndRolls()
        {
            TouchPad.force = true;
            try
            {
                Play.Boot();
                Play.ToTitle();
                StartRun();
                var p = GameRoot.I.world.player;
                var run = GameRoot.I.world.run;
                float x0 = p.pos.x;
                PlayerLoopHost.TouchDown(1, new Vector2(300, 300)); Play.Frames(1);
                PlayerLoopHost.TouchDown(1, new Vector2(420, 300)); Play.Frames(30);
                Assert.True(p.pos.x > x0 + 1f, "the left stick walks right");
                int shots = run.shotsFired;
                PlayerLoopHost.TouchDown(2, new Vector2(1300, 600)); Play.Frames(1);
                PlayerLoopHost.TouchDown(2, new Vector2(1300, 750)); Play.Frames(30);
                Assert.True(run.shotsFired > shots, "the aim stick pushed out fires");
                Assert.True(p.aim.y > 0.9f, "the aim stick turns the aim up");
                PlayerLoopHost.TouchUp(2); Play.Frames(1);
                PlayerLoopHost.TouchDown(3, Centre("ROLL")); Play.Frames(1);
                PlayerLoopHost.TouchUp(3); Play.Frames(1);
                Assert.True(p.rollT > 0, "the ROLL key rolls");
                Assert.Empty(PlayerLoopHost.Exceptions);
            }
            finally { TouchPad.force = false; }
        }

        // Settings > Touch controls opens the layout editor; a dragged, enlarged key is kept in touch.layout and comes back on the next start.
        [Fact]
        public void TouchLayoutEditorKeepsTheLayout()
        {
            TouchPad.force = true;
            try
            {
                Play.Boot();
                Play.ToTitle();
                Play.Button("Settings");
                Play.Button("Touch controls");
                Vector2 from = Centre("ROLL");
                PlayerLoopHost.TouchDown(0, from); Play.Frames(1);
                for (int i = 1; i <= 10; i++) { PlayerLoopHost.TouchDown(0, from + new Vector2(-10, 5) * i); Play.Frames(1); }
                PlayerLoopHost.TouchUp(0); Play.Frames(1);
                Play.Button("Bigger");
                Play.Button("Done");
                Assert.Contains("SETTINGS", Play.Screen);
                Assert.Empty(PlayerLoopHost.Exceptions);

                Play.Reboot();   // the next start, same save folder
                Assert.Contains("dodge:-238:208:1.1;", PlayerPrefs.GetString("touch.layout", ""));
                Play.ToTitle();
                Play.Button("Settings");
                Play.Button("Touch controls");
                Assert.True((Centre("ROLL") - (from + new Vector2(-100, 50))).magnitude < 1f, "the ROLL key is where it was dragged");
            }
            finally { TouchPad.force = false; }
        }

        // Five taps on the SETTINGS heading turn developer mode on (kept in dev.mode); F10 in a run opens the panel, Esc and F10 close it.
        [Fact]
        public void DeveloperModeFromSettingsAndTheF10Panel()
        {
            Play.Boot();
            Play.ToTitle();
            Play.Button("Settings");
            for (int i = 0; i < 5; i++) Play.Button("SETTINGS");
            Play.Button("Back");
            Play.Frames(1);
            Assert.Contains("DEVELOPER MODE", Play.Screen);
            StartRun();
            var root = GameRoot.I;
            Play.Press("f10");
            Assert.True(root.devPanel.Open);
            Assert.Contains("TEST PANEL", Play.Screen);
            Play.Press("escape");
            Assert.False(root.devPanel.Open);
            Play.Frames(1);
            Assert.Equal(GameRoot.State.Play, root.state);
            Play.Press("f10");
            Play.Press("f10");
            Assert.False(root.devPanel.Open);
            Assert.Empty(PlayerLoopHost.Exceptions);
            PlayerLoopHost.Reset();
            Assert.Equal(1, PlayerPrefs.GetInt("dev.mode", 0));
        }

        // The panel's world actions refill, spawn, clear, drop papers, set the bounty, give, and turn on the cheats.
        [Fact]
        public void PanelWorldActionsDoWhatTheyName()
        {
            var w = OpenPanel();
            var p = w.player;
            p.hp = 1; p.keys = 0;
            Play.Button("Refill");
            Assert.Equal(p.maxHp, p.hp);
            Assert.True(p.keys >= 9);
            Play.Button("Spawn enemies");
            Play.Button(Content.Enemies.First(d => !d.boss).name);
            Play.Button("Back");
            Assert.Equal(3, w.enemies.Count(e => !e.dead));
            Play.Button("Clear room");
            Assert.Equal(0, w.enemies.Count(e => !e.dead));
            int papers = w.pickups.Count(k => k.kind == PickupKind.Paper);
            Play.Button("Papers +5");
            Assert.Equal(papers + 5, w.pickups.Count(k => k.kind == PickupKind.Paper));
            Play.Button("Bounty on this boss");
            Assert.Equal(w.floorBoss, w.run.bounty);
            var u = Content.Utilities.Last();
            Play.Button("Give item");
            Play.Button(u.name);
            Play.Button("Back");
            Assert.Equal(u.id, p.utility.id);
            Play.Button("God mode");
            Play.Button("One shot");
            Play.Button("Close");
            Play.Frames(2);
            Assert.True(w.god && w.oneShot);
            Assert.Empty(PlayerLoopHost.Exceptions);
        }

        // The panel's GameRoot actions: go to a place, jump to a biome's boss, replay the title's opening.
        [Fact]
        public void PanelGameRootActionsDoWhatTheyName()
        {
            var w = OpenPanel();
            Play.Button("Go to place");
            Play.Button("Boss door");
            Assert.False(GameRoot.I.devPanel.Open);
            var bossRoom = w.map.rooms[w.map.boss];
            Assert.Contains(bossRoom.doors, d => (new Vector2(d.x + .5f, d.y + .5f) - w.player.pos).magnitude < 3f);

            var b = Content.Biomes[3];
            Play.Press("f10");
            Play.Button("Jump to biome");
            Play.Button(b.name + ": " + Content.Enemy(b.boss).name);
            Play.Frames(2);
            w = GameRoot.I.world;
            Assert.Equal(GameRoot.State.Play, GameRoot.I.state);
            Assert.False(w.run.tutorial);
            Assert.Equal(b.key, w.Biome.key);
            Assert.Equal(b.boss, w.floorBoss);

            Play.Press("f10");
            Play.Button("Replay opening");
            Assert.Equal(GameRoot.State.Title, GameRoot.I.state);
            Play.Frames(90);
            Assert.DoesNotContain("Start Game", Play.Screen);   // the long opening: the menu comes in last
            Play.Frames(240);
            Assert.Contains("Start Game", Play.Screen);
            Assert.Empty(PlayerLoopHost.Exceptions);
        }

        // With autoplay on, the bot fights: three spawned enemies die with no hand on the keys.
        [Fact]
        public void AutoplayPlaysTheFight()
        {
            var w = OpenPanel();
            Play.Button("Spawn enemies");
            Play.Button(Content.Enemies.First(d => !d.boss).name);
            Play.Button("Back");
            Play.Button("Autoplay");
            Play.Button("Close");
            int kills = w.run.kills;
            // The tutorial's camp is rolled afresh each start, so the fight is given up to 20 seconds.
            for (int i = 0; i < 1200 && w.run.kills < kills + 3; i++) Play.Frames(1);
            Assert.True(GameRoot.I.autoplay);
            Assert.True(w.run.kills >= kills + 3, "autoplay killed " + (w.run.kills - kills));
            Assert.Empty(PlayerLoopHost.Exceptions);
        }

        // GameRoot.testInput drives the player each tick, ahead of the keyboard; filmCam gets the camera every frame.
        [Fact]
        public void TestInputDrivesThePlayerAndFilmCamGetsEachFrame()
        {
            Play.Boot(Play.InTown);
            Play.ToTitle();
            Play.Button("Start Game");
            Play.Frames(240);
            var root = GameRoot.I;
            var p = root.world.player;
            int filmed = 0; Camera seen = null;
            root.filmCam = c => { filmed++; seen = c; };
            root.testInput = () => new InputState { move = Vector2.right, aim = p.pos + Vector2.right };
            float x0 = p.pos.x;
            PlayerLoopHost.SetKey("a", true);
            Play.Frames(60);
            PlayerLoopHost.SetKey("a", false);
            Assert.True(p.pos.x > x0 + 1f, "testInput walks right over the held A");
            Assert.Equal(60, filmed);
            Assert.Same(Camera.main, seen);
            Assert.Empty(PlayerLoopHost.Exceptions);
        }

        /// <summary>Start Game from the title (the tutorial on a fresh save) and wait until the run is in play.</summary>
        static void StartRun()
        {
            Play.Button("Start Game");
            for (int i = 0; i < 1200 && GameRoot.I.state != GameRoot.State.Play; i++) Play.Frames(1);
            Play.Frames(120);
            Assert.Equal(GameRoot.State.Play, GameRoot.I.state);
        }

        /// <summary>Boots with developer mode kept on, starts a run and opens the panel with F10.</summary>
        static World OpenPanel()
        {
            Play.Boot(() => PlayerPrefs.SetInt("dev.mode", 1));
            Play.ToTitle();
            StartRun();
            Play.Press("f10");
            Assert.True(GameRoot.I.devPanel.Open);
            return GameRoot.I.world;
        }

        /// <summary>The screen centre of the visible text that reads exactly <paramref name="label"/>.</summary>
        static Vector2 Centre(string label) => PlayerLoopHost.VisibleTexts().First(t => t.shown == label).rect.center;
    }
}
