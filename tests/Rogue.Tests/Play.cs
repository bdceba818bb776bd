using System;
using System.IO;
using Rogue.Sim;
using Rogue.View;
using UnityEngine;
using Xunit;

// The game keeps static state (GameRoot.I, Content, Meta, Town, Settings): test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rogue.Tests
{
    /// <summary>Boots the game on the Unity stand-in and drives it as the player program (stubs/Player) does.</summary>
    static class Play
    {
        /// <summary>A fresh scene and PERSISTENT_DATA_PATH folder; <paramref name="prefs"/> may write PlayerPrefs before the boot.</summary>
        public static string Boot(Action prefs = null)
        {
            PlayerLoopHost.Reset();
            string dir = Directory.CreateTempSubdirectory("rogue-test-").FullName;
            Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", dir);
            if (prefs != null) { prefs(); PlayerPrefs.Save(); }
            PlayerLoopHost.Boot(typeof(World).Assembly, typeof(GameRoot).Assembly);
            return dir;
        }
        public static void Frames(int n) => PlayerLoopHost.Frames(n);
        public static void Press(string key) { PlayerLoopHost.SetKey(key, true); PlayerLoopHost.Frame(); PlayerLoopHost.SetKey(key, false); }
        public static void Button(string label) => Assert.True(PlayerLoopHost.ClickButton(label), "no active button \"" + label + "\"\n" + Screen);
        public static string Screen => PlayerLoopHost.ScreenText();
        /// <summary>Prefs for a save past the tutorial, the town's arrival and the sheriff's welcome.</summary>
        public static void InTown()
        {
            PlayerPrefs.SetInt("tutorial.done", 1);
            PlayerPrefs.SetInt("town.arrived", 1);
            PlayerPrefs.SetInt("town.sheriffmet", 1);
        }
        /// <summary>Skips the logo and the notices with Enter, then waits for the title menu to fade in.</summary>
        public static void ToTitle() { Frames(60); Press("enter"); Frames(90); Press("enter"); Frames(240); }
    }
}
