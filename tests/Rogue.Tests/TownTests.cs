using System;
using System.Collections.Generic;
using System.Linq;
using Rogue.Sim;
using Rogue.View;
using UnityEngine;
using Xunit;

namespace Rogue.Tests
{
    /// <summary>
    /// The tutorial and the town, played from the title: keys and buttons as the player program gives them,
    /// the walking and aiming through GameRoot.testInput, steered at places read from the world.
    /// </summary>
    public class TownTests
    {
        // The tutorial's lessons, its boss and its stable; tutorial.done is written and the town follows.
        [Fact]
        public void TutorialRunsToItsEndAndTheTownFollows()
        {
            Play.Boot();
            Play.ToTitle();
            Play.Button("Start Game");
            Play.Frames(60);
            Play.Press("enter");
            Play.Frames(30);
            Assert.True(W.run.tutorial);
            Play.Reins();
            Room R(int i) => W.map.rooms[i];
            bool Held(int i) => R(i).doors.Any(d => W.IsLockedDoor(d.x, d.y));

            Play.WalkInto(1);
            Play.Until(() => W.run.shotsFired > 0 && !R(1).locked, 2400, Play.Fight, "room 1 cleared");
            Play.Until(() => !Held(1), 300, () => Roll(R(2).Center), "the roll lesson");
            Play.WalkInto(2);
            Play.Until(() => !R(2).locked, 2400, Play.Fight, "room 2 cleared");
            Play.Until(() => !Held(2), 1200, ReloadLesson, "the reload lesson");

            Play.Walk(R(3).Center);
            var chest = W.chests.First(c => !c.free && W.map.RoomAt(c.pos) == 3);
            Play.Until(() => chest.opened, 600, () => Near(chest.pos, 1.1f) ? Press() : Play.Path(chest.pos), "the chest unlocked");
            var link = W.map.links.First(l => l.sealedShut && l.tiles != null && (l.a == 3 || l.b == 3));
            var mid = link.tiles[link.tiles.Length / 2];
            Vector2 wall = new Vector2(mid.x + 0.5f, mid.y + 0.5f), back = (R(3).Center - wall).normalized;
            Play.Walk(wall + back * 3f);
            Play.Until(() => W.bombs.Count > 0, 30, () => new InputState { aim = wall, dynamite = true }, "the dynamite thrown");
            Play.Walk(wall + back * 7f);
            Play.Until(() => W.run.secretsFound > 0, 300, Play.Idle, "the secret room blown open");
            var hidden = W.chests.First(c => W.map.RoomAt(c.pos) == 6);
            Play.Until(() => hidden.opened, 600, () => Near(hidden.pos, 1.1f) ? Press() : Play.Path(hidden.pos), "the secret chest opened");
            Play.Until(() => !Held(3), 120, Play.Idle, "the treasure lesson");

            Play.Walk(R(4).Center);
            PlayerLoopHost.SetKey("tab", true); Play.Frames(20); PlayerLoopHost.SetKey("tab", false);
            Play.Until(() => !Held(4), 120, Play.Idle, "the gear lesson");

            Play.WalkInto(5);
            Play.Until(() => W.run.bossDead, 6000, Play.Fight, "Two-Bit Krell down");
            var coin = W.pickups.First(k => k.itemId == "krell_coin");
            Play.Until(() => !W.pickups.Contains(coin), 600, () => Near(coin.pos, 0.5f) ? Press() : Toward(coin.pos), "the coin picked up");
            Play.Until(() => W.npcs.Any(n => n.kind == Interact.Stable && n.Arrived), 600, Play.Idle, "the stable horse");
            var horse = W.npcs.First(n => n.kind == Interact.Stable);
            Play.Walk(horse.pos + Vector2.down * 0.8f);
            Use();
            Assert.True(W.floorDone);
            Assert.Equal(1, PlayerPrefs.GetInt("tutorial.done", 0));
            Assert.Equal(1, PlayerPrefs.GetInt("town.krell", 0));   // the coin is the sheriff's proof
            Play.Frames(240);
            Assert.True(W.run.town);
            Assert.True(W.Arriving);
            Assert.Empty(PlayerLoopHost.Exceptions);
        }

        // The wagon ride in (skipped with E), the sheriff's door, his welcome and escort, a townsman's word;
        // what was met is kept.
        [Fact]
        public void ArrivalSheriffWelcomeDoorsAndTalk()
        {
            Play.Boot(() => PlayerPrefs.SetInt("tutorial.done", 1));
            StartTown();
            Assert.True(W.Arriving);
            Play.Frames(90);
            Use();
            Assert.False(W.Arriving);
            Assert.True(Town.Arrived);

            EnterBuilding("sheriff");
            Assert.True(Town.LotOf("sheriff").inside.Contains(new Vector2Int(Mathf.FloorToInt(W.player.pos.x), Mathf.FloorToInt(W.player.pos.y))));
            TalkTo(W.npcs.First(n => n.kind == Interact.Town && n.talk == "sheriff"));
            Assert.Contains("Sheriff Amos Reed", Play.Screen);
            Assert.True(W.Escorting);
            for (int i = 0; i < 200 && W.Escorting; i++) { Play.Press("e"); Play.Frames(25); }
            Assert.False(W.Escorting);
            Assert.True(Town.SheriffMet);

            var eli = W.npcs.First(n => n.name == "Eli Dewey");
            TalkTo(eli);
            Assert.Contains("Eli Dewey", Play.Screen);
            Assert.Contains("Deputy Dewey.", Play.Screen);
            PlayerLoopHost.Reset();
            Assert.Equal(1, PlayerPrefs.GetInt("town.arrived", 0));
            Assert.Equal(1, PlayerPrefs.GetInt("town.sheriffmet", 0));
            Assert.Contains("sheriff", PlayerPrefs.GetString("town.met", "").Split(','));
        }

        // One service bought at the saloon for the next ride; the papers go down and the ride starts with it.
        [Fact]
        public void ServiceBoughtInTownAppliesInTheNextRun()
        {
            Play.Boot(() => { Settled(); PlayerPrefs.SetInt("town.dollars", 3); });
            StartTown();
            EnterBuilding("saloon");
            TalkTo(W.npcs.First(n => n.kind == Interact.Town && n.talk == "saloon"));
            CloseTalk();
            Assert.Contains("The Lucky Dollar Saloon", Play.Screen);
            Play.Button("Loose Talk");
            Play.Button("Pay $1");
            Play.Frames(1);
            Assert.Contains("Paid for. Yours for the next ride.", Play.Screen);
            Assert.Equal("s_talk", PlayerPrefs.GetString("town.bought", ""));
            Assert.Equal(2, PlayerPrefs.GetInt("town.dollars", 0));
            Play.Press("escape");
            LeaveBuilding("saloon");
            RideOut();
            Assert.Contains("s_talk", W.run.services);
            Assert.True(W.player.st.revealMap);
        }

        // A poster taken at the sheriff's desk rides along as the run's bounty; his papers are paid when he falls,
        // and the town keeps them.
        [Fact]
        public void BountyTakenAtTheDeskIsPaidAfterTheBoss()
        {
            Play.Boot(() => { Settled(); PlayerPrefs.SetString("town.offers", "boss_bandit,boss_marshal,boss_bear"); });
            StartTown();
            EnterBuilding("sheriff");
            TalkTo(W.npcs.First(n => n.kind == Interact.Town && n.talk == "sheriff"));
            CloseTalk();
            Play.Button("Thorne");
            Play.Button("Take Bounty");
            Assert.Equal("boss_marshal", Town.Accepted);
            Assert.Equal("boss_marshal", PlayerPrefs.GetString("town.accepted", ""));
            CloseTalk();
            LeaveBuilding("sheriff");
            RideOut();
            Assert.Equal("boss_marshal", W.run.bounty);

            // The marshal waits at the second stop: the developer's jump takes the ride there, to the boss door.
            GameRoot.I.DevJump(Town.BiomeOfBoss("boss_marshal").key, null, false, "boss");
            Play.WalkInto(W.map.boss);
            Play.Until(() => W.boss != null, 300, Play.Idle, "the boss");
            Assert.Equal("boss_marshal", W.boss.def.id);
            W.ForceClearRoom();
            Play.Until(() => W.run.bossDead, 60, Play.Idle, "the boss down");
            Play.Frames(60);
            Assert.Contains("BOUNTY CLEARED", Play.Screen);
            Play.Until(() => !W.pickups.Any(k => k.kind == PickupKind.Paper), 900,
                () => Toward(W.pickups.Where(k => k.kind == PickupKind.Paper).OrderBy(k => (k.pos - W.player.pos).sqrMagnitude).First().pos), "the papers picked up");
            Assert.True(W.run.bountyDone);
            Assert.Null(Town.Accepted);
            Assert.InRange(Town.Papers, Town.Reward("boss_marshal"), Town.Reward("boss_marshal") + 1);   // and one more for a fight without a scratch
            Forfeit(false);
            Assert.Equal(Town.Papers, PlayerPrefs.GetInt("town.dollars", 0));
            Assert.Equal("", PlayerPrefs.GetString("town.accepted", "?"));
        }

        // After the first ride the sheriff opens his ledger; papers paid on a line set the carpenters to work,
        // and the house stands once the next ride is over.
        [Fact]
        public void LedgerInvestmentRaisesABuildingAfterTheRide()
        {
            Play.Boot(() => { Settled(); PlayerPrefs.SetInt("town.ledger", 0); });
            StartTown();
            EnterBuilding("sheriff");
            TalkTo(W.npcs.First(n => n.kind == Interact.Town && n.talk == "sheriff"));
            for (int i = 0; i < 12 && !Play.Screen.Contains("as planned by A. Reed"); i++) { Play.Press("e"); Play.Frames(40); }
            Assert.Contains("Quill's General Store", Play.Screen);
            Play.Button("$7");
            Play.Frames(1);
            Assert.Equal("build:store", Town.Work);
            Assert.Equal("build:store", PlayerPrefs.GetString("town.work", ""));
            Assert.Contains("The carpenters are at work.", Play.Screen);
            Play.Press("escape");
            LeaveBuilding("sheriff");
            RideOut();
            Forfeit(false);
            Assert.Contains("store", PlayerPrefs.GetString("town.built", "").Split(','));
            Assert.Equal("", PlayerPrefs.GetString("town.work", "?"));
        }

        // With both trails ridden the sheriff draws the last stand on the map, and the town's trail map shows.
        [Fact]
        public void TownMapShowsTheTrails()
        {
            Play.Boot(() =>
            {
                Settled();
                PlayerPrefs.SetString("meta.stats", "runs=3;secondTold=1");
                PlayerPrefs.SetString("meta.beaten", Content.BiomeByKey("city").boss + "," + Content.BiomeByKey("fort").boss);
            });
            StartTown();
            EnterBuilding("sheriff");
            TalkTo(W.npcs.First(n => n.kind == Interact.Town && n.talk == "sheriff"));
            for (int i = 0; i < 12 && !Play.Screen.Contains("The Hollow Road"); i++) { Play.Press("e"); Play.Frames(40); }
            string map = Play.Screen;
            foreach (var place in new[] { "The Hollow Road", "St. Louis Rail Yards", "Fort Defiance", "? ? ?" }) Assert.Contains(place, map);
            Play.Button("X");
            Play.Frames(1);
            Assert.DoesNotContain("The Hollow Road", Play.Screen);
        }

        // The stones list the old runs as kept, newest first, nine to a page, and the pager turns.
        [Fact]
        public void GraveyardListsOldRunsAndPages()
        {
            Play.Boot(() =>
            {
                Settled();
                PlayerPrefs.SetString("town.runs", string.Join("\n", Enumerable.Range(1, 10).Select(i => $"Rider{i}\tMuerto Desert\t{60 + i}\t{i}\tDied\tbandit\t10\t{100 * i}")));
            });
            StartTown();
            var church = Town.LotOf("church");
            Play.Walk(new Vector2(church.x + 9f, church.feet + 3.8f));
            Play.Until(() => W.npcs.Any(n => n.kind == Interact.Graves && Near(n.pos, 1.3f)), 60, Play.Idle, "the graveyard voice");
            Use();
            string page = Play.Screen;
            Assert.Contains("The Graveyard", page);
            Assert.Contains("1 / 2", page);
            Assert.True(page.IndexOf("Rider1") < page.IndexOf("Rider2"), page);
            Assert.Contains("Killed by Bandit", page);
            Assert.DoesNotContain("Rider10", page);
            Play.Button(">");
            Play.Frames(1);
            Assert.Contains("2 / 2", Play.Screen);
            Assert.Contains("Rider10", Play.Screen);
            Play.Button("<");
            Play.Frames(1);
            Assert.Contains("1 / 2", Play.Screen);
            // A click on the card's bare edge keeps the stones up; one beside the card goes back to the town.
            ClickAt(new Vector2(350, 540));
            Assert.Contains("The Graveyard", Play.Screen);
            ClickAt(new Vector2(200, 540));
            Assert.DoesNotContain("The Graveyard", Play.Screen);
        }

        // A run that ends goes on top of the stones; the oldest fall off past sixty.
        [Fact]
        public void AnEndedRunGoesOnTopOfTheStones()
        {
            Play.Boot();
            var w = new World(5, Content.Hero("poncho"));
            for (int i = 0; i < 61; i++) Meta.LogRun(w, "Forfeited");
            w.run.kills = 7;
            Meta.LogRun(w, "Died");
            var runs = OldRuns.Load();
            Assert.Equal(60, runs.Count);
            Assert.Equal("Died", runs[0].how);
            Assert.Equal(7, runs[0].kills);
            Assert.Equal("Forfeited", runs[1].how);
        }

        // The trailhead opens hero select; the difficulty and the kit picked there are kept, and the ride starts on
        // floor 0.
        [Fact]
        public void RideOutKeepsHeroLoadoutAndDifficulty()
        {
            Play.Boot(() => { Settled(); PlayerPrefs.SetString("meta.herowins", "poncho=1;"); });
            StartTown();
            Play.Walk(Town.TrailHead + Vector2.up * 4f);
            Play.Until(() => GameRoot.I.MenuOver, 300, () => Play.Path(Town.TrailHead), "hero select at the trailhead");
            Assert.Contains("WHO RIDES OUT?", Play.Screen);
            Play.Button("NORMAL");
            Play.Button("Long Tom");
            Play.Press("enter");
            Play.Frames(10);
            Assert.Equal(GameRoot.State.Play, GameRoot.I.state);
            Assert.False(W.run.town);
            Assert.Equal(0, W.run.floor);
            Assert.Equal(2, W.run.difficulty);
            Assert.Equal("poncho", W.player.hero.id);
            Assert.Equal("Long Tom", W.player.W.def.name);
            Assert.Equal("poncho", PlayerPrefs.GetString("hero", ""));
            Assert.Equal("1,0,0", PlayerPrefs.GetString("loadout.poncho", ""));
            Assert.Equal(2, PlayerPrefs.GetInt("difficulty", 1));
        }

        // A rider met in the street can be picked to ride out next; the town is rebuilt around him, and the E that
        // called him is not pressed again in the new town.
        [Fact]
        public void RiderInTownSwapsTheHero()
        {
            Play.Boot(() =>
            {
                Settled();
                PlayerPrefs.SetString("meta.beaten", Content.BiomeByKey("town").boss);
                PlayerPrefs.SetString("town.place", "80.8,32.2");          // by the first rider's stand in the street
            });
            StartTown("Continue");                                          // back to the town place
            GameRoot.I.testInput = null;
            Play.Press("e");
            Play.Frames(30);
            Assert.True(GameRoot.I.talk.Open);
            Assert.Contains("Swifthand Jim", Play.Screen);
            for (int i = 0; i < 6 && GameRoot.I.talk.Open; i++) { Play.Press("enter"); Play.Frames(15); }   // the Enter that closes the talk chooses nobody
            Assert.Contains("Choose  [Enter]", Play.Screen);
            Play.Press("enter");
            Play.Frames(5);
            Assert.True(W.run.town);
            Assert.Equal("jim", W.player.hero.id);
            Assert.Equal("jim", PlayerPrefs.GetString("hero", ""));
            Assert.Contains(W.npcs, n => n.kind == Interact.Hero && n.talk == "poncho" && Near(n.pos, 1.3f));
            Play.Frames(85);
            Assert.Contains("SWIFTHAND JIM RIDES OUT NEXT", Play.Screen);
            Assert.False(GameRoot.I.talk.Open);
            Assert.False(GameRoot.I.MenuOver);
        }

        // ------------------------------------------------------------------ the town's rules

        [Fact]
        public void ServicesOnePerBuildingAndOnlyWhenOnTheShelf()
        {
            Content.DevMode = false;
            Town.ResetGrowth(); Town.Bought.Clear(); Town.Level.Clear();
            Town.Papers = 10;
            Assert.False(Town.BuyService("s_luck"));                 // the saloon's second line waits for its tier
            Assert.False(Town.BuyService("g_oil"));                  // no gunsmith yet
            Assert.True(Town.BuyService("s_talk"));
            Assert.Equal(9, Town.Papers);
            Town.Tier["saloon"] = 1;
            Assert.False(Town.BuyService("s_luck"));                 // one service per building
            Assert.True(Town.BuyService("c_bless"));
            Town.Papers = 0;
            Town.Bought.Clear();
            Assert.False(Town.BuyService("s_talk"));                 // short of papers
            Town.Tier.Clear(); Town.Level.Clear();
        }

        [Fact]
        public void InvestingRunsOneJobAtATimeAndFinishesAfterTheRide()
        {
            Content.DevMode = false;
            Town.ResetGrowth();
            Town.Papers = 20;
            Assert.True(Town.Invest("store"));
            Assert.Equal(13, Town.Papers);
            Assert.False(Town.Invest("doctor"));                     // one crew
            Assert.False(Town.IsBuilt("store"));
            Town.FinishWork();
            Assert.True(Town.IsBuilt("store"));
            Assert.Contains("store", Town.NewBuilt);
            Assert.Null(Town.Work);
            Town.Papers = 2;
            Assert.False(Town.Invest("doctor"));                     // seven to raise a house
            Town.ResetGrowth();
        }

        [Fact]
        public void SettlingABountyFreesADoneOneAndKeepsAMissedOne()
        {
            Town.Accepted = null;
            Town.SettleBounty(new RunState(1) { bounty = "boss_bear", bountyDone = false });
            Assert.Equal("boss_bear", Town.Accepted);
            Assert.Equal("boss_bear", Town.StillOpen);
            Assert.True(Town.MissedWarn);
            Town.RollOffers(new System.Random(3));
            Assert.DoesNotContain("boss_bear", Town.Offers);
            Town.SettleBounty(new RunState(1) { bounty = "boss_bear", bountyDone = true });
            Assert.Null(Town.Accepted);
            Assert.Null(Town.StillOpen);
            Assert.False(Town.MissedWarn);
        }

        // ------------------------------------------------------------------ driving the rider

        static World W => GameRoot.I.world;

        /// <summary>Past the tutorial, the wagon, the sheriff's welcome and the first ride.</summary>
        static void Settled()
        {
            Play.InTown();
            PlayerPrefs.SetInt("town.ledger", 1);
            PlayerPrefs.SetString("town.built", "sheriff,saloon,church");
            PlayerPrefs.SetString("meta.stats", "runs=1");
        }

        static void StartTown(string start = "Start Game")
        {
            Play.ToTitle();
            Play.Button(start);
            Play.Frames(150);
            Assert.True(W.run.town);
            Play.Reins();
        }

        static InputState Press() => new InputState { aim = W.player.pos + W.player.aim * 3f, interact = true };
        static bool Near(Vector2 at, float d) => (at - W.player.pos).magnitude < d;
        static InputState Toward(Vector2 at) => new InputState { aim = at, move = (at - W.player.pos).normalized };

        /// <summary>One tick with E pressed, then half a second.</summary>
        static void Use()
        {
            int t0 = Play.tick;
            Play.Until(() => Play.tick > t0, 10, Press, "a tick");
            Play.Frames(30);
        }

        static void TalkTo(Npc n)
        {
            // The town's chores and riders wander, so E waits until the prompt names this one (one
            // already talked to offers its service instead).
            Play.Until(() => Near(n.pos, 1.1f) && W.prompt != null && (n.talked || W.prompt.Contains(n.name)), 1800, () => Play.Path(n.pos), "beside " + n.name);
            Use();
            Assert.True(GameRoot.I.talk.Open, "no talk from " + n.name);
        }

        static void ClickAt(Vector2 at)
        {
            PlayerLoopHost.SetMousePosition(at);
            Play.Click(0); Play.Frames(1);
        }

        static void CloseTalk()
        {
            for (int i = 0; i < 6 && GameRoot.I.talk.Open; i++) { Play.Press("e"); Play.Frames(15); }
            Assert.False(GameRoot.I.talk.Open);
        }

        /// <summary>Through the front door of a lot: up to it, then pushing up until the room changes.</summary>
        static void EnterBuilding(string id)
        {
            var door = W.npcs.First(n => n.kind == Interact.Door && n.talk == id && n.index == 0);
            Play.Walk(door.pos + Vector2.down * 0.6f);
            int outside = W.curRoom;
            Play.Until(() => W.curRoom != outside, 120, () => new InputState { aim = door.pos, move = Vector2.up }, "inside " + id);
            Play.Frames(30);
        }

        static void LeaveBuilding(string id)
        {
            var door = W.npcs.First(n => n.kind == Interact.Door && n.talk == id && n.index == 1);
            Play.Walk(door.pos + Vector2.up * 1.2f);
            int inside = W.curRoom;
            Play.Until(() => W.curRoom != inside, 120, () => new InputState { aim = door.pos, move = Vector2.down }, "out of " + id);
            Play.Frames(30);
        }

        /// <summary>From the town to the trailhead, hero select, Enter: a ride on floor 0.</summary>
        static void RideOut()
        {
            Play.Walk(Town.TrailHead + Vector2.up * 4f);
            Play.Until(() => GameRoot.I.MenuOver, 300, () => Play.Path(Town.TrailHead), "hero select at the trailhead");
            Play.Press("enter");
            Play.Frames(10);
            Assert.False(W.run.town);
            Assert.Equal(0, W.run.floor);
        }

        /// <summary>Esc, Forfeit, Forfeit: the ride is settled and saved at once; the town is built only when asked for.</summary>
        static void Forfeit(bool toTown)
        {
            Play.Press("escape");
            Play.Button("Forfeit");
            Play.Button("Forfeit");
            if (!toTown) return;
            Play.Frames(200);
            Assert.True(W.run.town);
        }

        static InputState Roll(Vector2 toward) => new InputState { aim = toward, move = (toward - W.player.pos).normalized, dodge = Play.tick % 30 == 0 };

        /// <summary>One shot, then a reload with the second press on the mark.</summary>
        static InputState ReloadLesson()
        {
            var p = W.player;
            var inp = Play.Idle();
            if (!p.reloading && p.W.mag == p.W.Cap) { inp.fire = inp.firePressed = Play.tick % 2 == 0; return inp; }
            if (!p.reloading) { inp.reload = true; return inp; }
            float f = p.reloadT / p.reloadTotal;
            inp.reload = !p.perfectTried && f > W.SweetStart + 0.02f && f < W.SweetEnd - 0.02f;
            return inp;
        }
    }
}
