using System.Globalization;
using Rogue.View;
using UnityEngine;
using Xunit;

namespace Rogue.Tests
{
    public class BootTests
    {
        // The engine's start makes GameRoot; splash and notices give way to the title menu.
        [Fact]
        public void BootReachesTheTitleMenu()
        {
            Play.Boot();
            Assert.NotNull(GameRoot.I);
            Play.ToTitle();
            Assert.Equal(GameRoot.State.Title, GameRoot.I.state);
            foreach (var entry in new[] { "DEAD MAN'S", "TRAIL", "Start Game", "Settings", "Ledger", "Deeds", "Quit" })
                Assert.Contains(entry, Play.Screen);
            Assert.Empty(PlayerLoopHost.Exceptions);
        }

        // Back from the town to the title, "Quit" ends the loop; the place in town is kept for the next start.
        [Fact]
        public void QuitEndsTheLoopAndKeepsTheTownPlace()
        {
            Vector2 at = WalkInTown();
            Play.Press("escape");
            Play.Button("Quit to Main Menu");
            Play.Button("Quit");
            Play.Frames(60);
            Assert.Equal(GameRoot.State.Title, GameRoot.I.state);
            Play.Button("Quit");
            Assert.True(PlayerLoopHost.QuitRequested);
            int frame = Time.frameCount;
            Play.Frames(10);
            Assert.Equal(frame, Time.frameCount);
            Assert.Empty(PlayerLoopHost.Exceptions);
            Assert.Equal(Place(at), Kept());
        }

        // A quit while in town (the window closed) keeps the place through OnApplicationQuit.
        [Fact]
        public void QuitInTownKeepsThePlace()
        {
            Vector2 at = WalkInTown();
            Application.Quit();
            Assert.True(PlayerLoopHost.QuitRequested);
            Assert.Empty(PlayerLoopHost.Exceptions);
            Assert.Equal(Place(at), Kept());
        }

        /// <summary>Boots with the tutorial done and the town met, starts the game (the town) and walks right a second.</summary>
        static Vector2 WalkInTown()
        {
            Play.Boot(Play.InTown);
            Play.ToTitle();
            Play.Button("Start Game");
            Play.Frames(240);
            Assert.True(GameRoot.I.world.run.town);
            PlayerLoopHost.SetKey("d", true); Play.Frames(60); PlayerLoopHost.SetKey("d", false);
            return GameRoot.I.world.player.pos;
        }

        static string Place(Vector2 p) => p.x.ToString("0.00", CultureInfo.InvariantCulture) + "," + p.y.ToString("0.00", CultureInfo.InvariantCulture);
        /// <summary>The town place as the next start reads it: PlayerPrefs from the file, not the cache.</summary>
        static string Kept()
        {
            PlayerLoopHost.Reset();
            return PlayerPrefs.GetString("town.place", "");
        }
    }
}
