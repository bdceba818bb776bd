using System.IO;
using System.Linq;
using Rogue.Sim;
using Rogue.View;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Rogue.Tests
{
    /// <summary>The run's jobs (move and aim; fire, reload and switch; roll, dynamite and utility; interact; room fights; the
    /// map; pause and forfeit; camp and continue) played through GameRoot with the keys, the mouse and a pad.</summary>
    public class RunTests
    {
        // WASD walks and a wall stops the walk; the mouse turns the aim; a pad's sticks walk and aim over the mouse.
        [Fact]
        public void KeysMouseAndPadMoveAndAim()
        {
            Play.Boot();
            Play.ToTitle();
            var w = Tutorial();
            var p = w.player;
            Vector2 at = p.pos;
            Hold("d", 30);
            Assert.True(p.pos.x > at.x + 1f, "D walks right");
            Hold("d", 60);   // out of the camp, into the passage east
            Hold("w", 60);
            float stop = p.pos.y;
            Hold("w", 30);
            Assert.Equal(stop, p.pos.y);
            Assert.True(w.SolidAt(p.pos + Vector2.up * (p.r + 0.1f)), "the walk ends at the passage's wall");

            PlayerLoopHost.SetMousePosition(Camera.main.WorldToScreenPoint(p.pos + new Vector2(0, -4)));
            Play.Frames(2);
            Assert.True(p.aim.y < -0.9f, "the mouse below turns the aim down: " + p.aim);

            var pad = PlayerLoopHost.AddGamepad();
            at = p.pos;
            pad.SetSticks(new Vector2(0, -1), new Vector2(1, 0));
            Play.Frames(20);
            pad.SetSticks(Vector2.zero, Vector2.zero);
            Assert.True(p.pos.y < at.y - 1f, "the left stick walks down");
            Assert.True(p.aim.x > 0.9f, "the right stick aims right over the mouse: " + p.aim);
            Assert.Empty(PlayerLoopHost.Exceptions);
        }

        // LMB fires a round, R reloads and R again on the mark makes it perfect, the number keys and the wheel switch guns.
        [Fact]
        public void MouseAndKeysFireReloadAndSwitchGuns()
        {
            var w = DevRun();
            var p = w.player;
            Panel("Give weapon", "Next >", "Harmonica Rifle");   // its shots play notes in the view
            Assert.Equal("Harmonica Rifle", p.W.def.name);
            Play.Frames(10);   // the swap's short hold on the trigger
            int mag = p.W.mag, shots = w.run.shotsFired;
            Play.Click(0);
            Play.Frames(5);
            Assert.Equal((mag - 1, shots + 1), (p.W.mag, w.run.shotsFired));
            Assert.Contains(p.W.mag + " / " + p.W.ammo, Play.Screen);
            Play.Press("r");
            Assert.True(p.reloading);
            while (p.reloadT < p.reloadTotal * (World.ReloadSweetStart + World.ReloadSweetEnd) / 2) Play.Frames(1);
            Play.Press("r");
            Assert.True(p.perfectBuff, "R on the mark is a perfect reload");
            Assert.Equal((false, p.W.Cap), (p.reloading, p.W.mag));
            Play.Press("digit1");
            Play.Frames(1);
            Assert.Equal("Peacemaker", p.W.def.name);
            PlayerLoopHost.SetScroll(new Vector2(0, -1));
            Play.Frames(2);
            Assert.Equal("Harmonica Rifle", p.W.def.name);
            Assert.Contains("Harmonica Rifle", Play.Screen);
            Assert.Empty(PlayerLoopHost.Exceptions);
        }

        // RMB while walking rolls, Q throws a stick of dynamite that lands and bursts, Space uses the charged item.
        [Fact]
        public void RollDynamiteAndUtilityFromTheirKeys()
        {
            var w = DevRun();
            var p = w.player;
            PlayerLoopHost.SetKey("d", true);
            Play.Frames(2);
            Play.Click(1);
            PlayerLoopHost.SetKey("d", false);
            Assert.True(p.rollT > 0, "RMB rolls");
            Play.Frames(60);
            int sticks = p.dynamite;
            Play.Press("q");
            var bomb = w.bombs.Single(b => b.byPlayer);
            Assert.Equal(sticks - 1, p.dynamite);
            Play.Frames(120);
            Assert.True(bomb.dead, "the stick bursts");
            Panel("Give item", "Boiler Plate");
            int armor = p.armor;
            Play.Press("space");
            Play.Frames(1);
            Assert.Equal(armor + 1, p.armor);
            Assert.Equal(0, p.utilCharge);
            Assert.Empty(PlayerLoopHost.Exceptions);
        }

        // E at a chest spends the key and opens it, E takes the item it throws out, E at a ware pays for it.
        [Fact]
        public void EOpensAChestTakesTheItemAndBuysAWare()
        {
            var w = DevRun();
            var p = w.player;
            Panel("Go to place", "Chest room");
            var chest = w.chests.OrderBy(c => (c.pos - p.pos).sqrMagnitude).First();
            WalkToPrompt(chest.pos, "[E] Unlock chest");
            int keys = p.keys;
            PressE();
            Play.Frames(60);
            Assert.True(chest.opened);
            Assert.Equal(keys - 1, p.keys);
            var item = w.pickups.Where(k => k.kind == PickupKind.Item && k.price == 0).OrderBy(k => (k.pos - chest.pos).sqrMagnitude).First();
            WalkToPrompt(item.pos, "[E] Take");
            int owned = Owned(p);
            PressE();
            Play.Frames(2);
            Assert.True(item.dead);
            Assert.Equal(owned + 1, Owned(p));

            Panel("Refill", "Go to place", "General Store");
            var ware = w.pickups.Where(k => k.price > 0 && k.kind != PickupKind.Heart).OrderBy(k => (k.pos - p.pos).sqrMagnitude).First();
            WalkToPrompt(ware.pos, "[E] Buy");
            int gold = p.gold, wares = w.pickups.Count(k => k.price > 0);
            PressE();
            Play.Frames(2);
            Assert.Equal(wares - 1, w.pickups.Count(k => k.price > 0));
            Assert.True(p.gold < gold, "the ware is paid for");
            Assert.Empty(PlayerLoopHost.Exceptions);
        }

        // Walking into a fight locks its doors until the waves are shot down, then they open and the room counts as
        // cleared; dynamite thrown at a cracked wall opens the sealed secret room behind it.
        [Fact]
        public void ARoomLocksUntilClearedAndDynamiteOpensTheSecretRoom()
        {
            var w = DevRun();
            var p = w.player;
            Panel("One shot", "God mode", "Go to place", "Next fight");
            var room = w.map.rooms.First(r => r.type == RoomType.Combat && !r.cleared);   // the panel's next fight
            var door = room.doors.OrderBy(d => (new Vector2(d.x + .5f, d.y + .5f) - p.pos).sqrMagnitude).First();
            Play.WalkInto(room.id);
            Assert.True(room.locked, "the room locks behind the rider");
            Assert.True(w.Solid(door.x, door.y), "its door is barred");
            int cleared = w.run.roomsCleared;
            Play.Until(() => room.cleared, 2700, Play.Fight, "the waves shot down");
            Assert.Equal(cleared + 1, w.run.roomsCleared);
            Assert.False(room.locked || w.Solid(door.x, door.y), "the doors open");

            Panel("Go to place", "Secret room");
            var link = w.map.links.Where(l => l.sealedShut && !l.vault).OrderBy(l => (Mid(l) - p.pos).sqrMagnitude).First();
            var secret = w.map.rooms[w.map.rooms[link.b].secret ? link.b : link.a];
            PlayerLoopHost.SetMousePosition(Camera.main.WorldToScreenPoint(Mid(link)));
            Play.Frames(2);
            Play.Press("q");
            Play.Frames(90);
            Assert.Equal(1, w.run.secretsFound);
            Assert.True(secret.opened);
            Assert.All(link.tiles, t => Assert.False(w.Solid(t.x, t.y)));
            Assert.Contains("SECRET ROOM", Play.Screen);
            Assert.Empty(PlayerLoopHost.Exceptions);
        }

        // Tab holds the map open (the sim waits under it); once the boss is down, a click on a visited room there
        // rides the player back to it.
        [Fact]
        public void TabShowsTheMapAndAfterTheBossAClickTravels()
        {
            var w = DevRun();
            var p = w.player;
            Panel("One shot", "God mode");
            PlayerLoopHost.SetKey("tab", true);
            Play.Frames(10);
            float t = w.time;
            Play.Frames(10);
            Assert.True(GameRoot.I.hud.MapOpen);
            Assert.Contains("GUNS", Play.Screen);   // the gear board beside the map
            Assert.Equal(t, w.time);
            Assert.DoesNotContain("CLICK A ROOM", Play.Screen);
            PlayerLoopHost.SetKey("tab", false);
            Play.Frames(2);
            Assert.False(GameRoot.I.hud.MapOpen);

            Play.WalkInto(w.map.boss);
            Play.Frames(90);
            Play.Press("e");   // the wanted card read
            Play.Until(() => w.run.bossDead, 2700, Play.Fight, "the boss shot down");
            Play.Frames(120);
            var start = w.map.rooms[w.map.start];
            Assert.True(start.visited && w.curRoom != start.id);
            PlayerLoopHost.SetKey("tab", true);
            Play.Frames(30);
            Assert.Contains("CLICK A ROOM TO GO THERE", Play.Screen);
            PlayerLoopHost.SetMousePosition(PlayerLoopHost.ScreenRect(MapTile(start.id).rectTransform).center);
            Play.Click(0);
            PlayerLoopHost.SetKey("tab", false);
            Play.Frames(2);
            Assert.Equal(start.id, w.curRoom);
            Assert.Equal(start.id, w.map.RoomAt(p.pos));
            Assert.Empty(PlayerLoopHost.Exceptions);
        }

        // Esc pauses (the ride stands still under the menu) and Esc resumes; Forfeit, confirmed, banks the ride in the
        // log and rides back to town.
        [Fact]
        public void EscPausesAndResumesAndForfeitBanksTheRideInTown()
        {
            Play.Boot(() =>
            {
                Play.InTown();
                Meta.SaveRun(new World(4242, Content.Hero("poncho")).floorSave);   // a ride that made camp
            });
            Play.ToTitle();
            Play.Button("Continue");
            Play.Frames(150);
            var w = GameRoot.I.world;
            var p = w.player;
            Play.Press("escape");
            Assert.Equal(GameRoot.State.Pause, GameRoot.I.state);
            Assert.Contains("PAUSED", Play.Screen);
            Vector2 at = p.pos;
            float t = w.run.time;
            Hold("d", 30);
            Assert.Equal((at, t), (p.pos, w.run.time));
            Play.Press("escape");
            Assert.Equal(GameRoot.State.Play, GameRoot.I.state);
            Hold("d", 30);
            Assert.True(p.pos.x > at.x + 1f, "the ride goes on");

            Play.Press("escape");
            Play.Button("Forfeit");
            Assert.Contains("FORFEIT?", Play.Screen);
            Play.Button("Forfeit");
            for (int i = 0; i < 400 && !GameRoot.I.world.run.town; i++) Play.Frames(1);
            Play.Frames(1);
            Assert.Equal(GameRoot.State.Play, GameRoot.I.state);
            Assert.True(GameRoot.I.world.run.town);
            Assert.Empty(PlayerLoopHost.Exceptions);
            PlayerLoopHost.Reset();   // what the next start reads
            Assert.EndsWith("Forfeited", PlayerPrefs.GetString("meta.log"));
        }

        // E at the camp's tent saves the ride ("RUN SAVED", run.json); after quitting to the title, Continue
        // puts the rider back on that stop, on the same floor built again from the ride's seed.
        [Fact]
        public void TheTentSavesTheRideAndContinueBuildsTheSameFloor()
        {
            string dir = null;
            var w = RideOut(d => dir = d);
            var tent = w.npcs.Single(n => n.kind == Interact.SaveTent);
            WalkToPrompt(tent.pos, "[E] Make camp");
            Play.Press("e");
            Play.Frames(95);
            Assert.Contains("RUN SAVED", Play.Screen);
            Assert.True(File.Exists(Path.Combine(dir, "run.json")));
            var ride = (w.run.seed, w.run.floor, w.run.biomeKey);
            var floor = Floor(w);

            Play.Press("escape");
            Play.Button("Quit to Main Menu");
            Play.Button("Quit");
            Play.Frames(120);
            Assert.Equal(GameRoot.State.Title, GameRoot.I.state);
            Play.Button("Continue");
            Play.Frames(150);
            w = GameRoot.I.world;
            Assert.Equal(GameRoot.State.Play, GameRoot.I.state);
            Assert.Equal(ride, (w.run.seed, w.run.floor, w.run.biomeKey));
            Assert.Equal(floor, Floor(w));
            Assert.Equal(w.map.start, w.curRoom);
            Assert.Empty(PlayerLoopHost.Exceptions);
        }

        /// <summary>A floor's rooms and links as text.</summary>
        private static string Floor(World w) =>
            string.Join(";", w.map.rooms.Select(r => r.type + "@" + r.rect)) + "|" + string.Join(";", w.map.links.Select(l => l.a + "-" + l.b));

        /// <summary>The open map's tile for the room: an Image named Room{id} on the canvas that shows the map's travel line.</summary>
        private static Image MapTile(int room)
        {
            var t = PlayerLoopHost.VisibleTexts().First(v => v.shown.StartsWith("CLICK A ROOM")).text.transform;
            while (t.parent != null) t = t.parent;
            var open = new System.Collections.Generic.Stack<Transform>();
            open.Push(t);
            while (open.Count > 0)
            {
                var n = open.Pop();
                var img = n.GetComponent<Image>();
                if (n.name == "Room" + room && img != null && img.enabled) return img;
                for (int i = 0; i < n.childCount; i++) open.Push(n.GetChild(i));
            }
            return null;
        }

        private static Vector2 Mid(Link l) => new Vector2(l.tiles[l.tiles.Length / 2].x + .5f, l.tiles[l.tiles.Length / 2].y + .5f);

        /// <summary>Walks the route to the spot until the world offers the prompt; the keys have the rider back after.</summary>
        private static void WalkToPrompt(Vector2 to, string prompt)
        {
            var w = GameRoot.I.world;
            Play.Walk(to, () => w.prompt != null && w.prompt.StartsWith(prompt), prompt);
        }

        private static int Owned(Player p) => p.weapons.Count + p.relics.Count + (p.utility != null ? 1 : 0);

        /// <summary>E, a third of a second on: a step into a room or the last use holds E back that long.</summary>
        private static void PressE()
        {
            Play.Frames(20);
            Play.Press("e");
        }

        private static void Hold(string key, int frames)
        {
            PlayerLoopHost.SetKey(key, true);
            Play.Frames(frames);
            PlayerLoopHost.SetKey(key, false);
        }

        /// <summary>From the town (tutorial done, town met), down the road to the trailhead and Ride Out on a new ride.</summary>
        private static World RideOut(System.Action<string> saveDir = null)
        {
            string dir = Play.Boot(Play.InTown);
            saveDir?.Invoke(dir);
            Play.ToTitle();
            Play.Button("Start Game");
            Play.Frames(240);
            PlayerLoopHost.SetKey("s", true);
            for (int i = 0; i < 900 && !GameRoot.I.MenuOver; i++) Play.Frames(1);
            PlayerLoopHost.SetKey("s", false);
            Play.Button("Ride Out");
            Play.Frames(240);
            Assert.Equal(GameRoot.State.Play, GameRoot.I.state);
            Assert.False(GameRoot.I.world.run.town);
            return GameRoot.I.world;
        }

        /// <summary>Start Game on a fresh save: the tutorial, its story skipped with Enter.</summary>
        private static World Tutorial()
        {
            Play.Button("Start Game");
            Play.Frames(60);
            Play.Press("enter");
            Play.Frames(60);
            Assert.Equal(GameRoot.State.Play, GameRoot.I.state);
            return GameRoot.I.world;
        }

        /// <summary>Developer mode kept on: from the tutorial, F10's panel jumps to the Muerto Desert boss's door.</summary>
        private static World DevRun()
        {
            Play.Boot(() => PlayerPrefs.SetInt("dev.mode", 1));
            Play.ToTitle();
            Tutorial();
            Panel("Jump to biome", "Muerto Desert: " + Content.Enemy(Content.Biomes[0].boss).name);
            Play.Frames(30);
            Assert.False(GameRoot.I.world.run.tutorial);
            return GameRoot.I.world;
        }

        /// <summary>F10, then the panel's rows in turn; F10 again if the panel is still open.</summary>
        private static void Panel(params string[] rows)
        {
            if (!GameRoot.I.devPanel.Open) Play.Press("f10");
            foreach (var r in rows) { Play.Button(r); Play.Frames(1); }
            if (GameRoot.I.devPanel.Open) Play.Press("f10");
            Play.Frames(1);
        }
    }
}
