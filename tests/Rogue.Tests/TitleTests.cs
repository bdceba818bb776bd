using System;
using System.IO;
using System.Linq;
using Rogue.Sim;
using Rogue.View;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace Rogue.Tests
{
    /// <summary>The title menu's jobs (start, give up the saved ride, settings, language, delete the save, controls, ledger,
    /// deeds), each run from the title as a player runs it; continuing a saved ride is the camp tent's test in RunTests.</summary>
    public class TitleTests
    {
        // On a fresh save Start Game tells the tutorial's story and rides into it; once the tutorial is done it goes to town.
        [Fact]
        public void StartGameRidesTheTutorialFirstThenToTown()
        {
            Play.Boot();
            Play.ToTitle();
            Play.Button("Start Game");
            Play.Frames(60);
            Assert.Contains("Learning the Ropes", Play.Screen);
            Play.Press("enter");   // any press skips the story
            Play.Frames(60);
            Assert.Equal(GameRoot.State.Play, GameRoot.I.state);
            Assert.True(GameRoot.I.world.run.tutorial);
            Assert.Contains(GameRoot.I.world.Biome.name, Play.Screen);

            Play.Boot(() => PlayerPrefs.SetInt("tutorial.done", 1));
            Play.ToTitle();
            Play.Button("Start Game");
            Play.Frames(200);
            Assert.True(GameRoot.I.world.run.town);
            Assert.Contains("Dusty Hollow", Play.Screen);
            Assert.Empty(PlayerLoopHost.Exceptions);
        }

        // The saved ride's second row asks once; the second click banks the ride as forfeited, deletes the save and goes to town.
        [Fact]
        public void ReturnToTownClickedTwiceGivesUpTheSave()
        {
            string dir = Play.Boot(CampSave);
            Play.ToTitle();
            Play.Button("Return to Town");
            Assert.True(File.Exists(Path.Combine(dir, "run.json")));
            Play.Button("Sure? Click again");
            Play.Frames(150);
            Assert.False(File.Exists(Path.Combine(dir, "run.json")));
            Assert.EndsWith("Forfeited", Meta.RunLog.Last());
            Assert.True(GameRoot.I.world.run.town);
            Assert.Empty(PlayerLoopHost.Exceptions);
        }

        // Each settings row shows its value and steps with its arrow; the values are written and shown again at the next start.
        [Fact]
        public void SettingsRowsStepAndComeBackAtTheNextStart()
        {
            Play.Boot();
            Play.ToTitle();
            Play.Button("Settings");
            var rows = new[] { ("Sound volume", "80%", "90%"), ("Music volume", "55%", "65%"), ("Screen shake", "100%", "125%"),
                ("Display", "Fullscreen", "Windowed"), ("Glow and colour effects", "On", "Off"), ("Damage numbers", "On", "Off"),
                ("Camera zoom", "100%", "125%"), ("Camera follows the cursor", "On", "Off") };
            foreach (var (row, was, now) in rows)
            {
                Assert.Equal(was, Value(row));
                Step(row, ">");
                Assert.Equal(now, Value(row));
            }
            Play.Press("escape");
            Play.Reboot();
            Play.ToTitle();
            Play.Button("Settings");
            foreach (var (row, _, now) in rows) Assert.Equal(now, Value(row));
            Assert.Empty(PlayerLoopHost.Exceptions);
        }

        // Kept settings are read at the start and applied where they work: volumes, window, post-effects, the zoom in a ride.
        [Fact]
        public void KeptSettingsTakeEffectAtTheStart()
        {
            Play.Boot(() =>
            {
                PlayerPrefs.SetFloat("set.volume", .3f); PlayerPrefs.SetFloat("set.music", .2f); PlayerPrefs.SetInt("set.fullscreen", 0);
                PlayerPrefs.SetInt("set.postfx", 0); PlayerPrefs.SetFloat("set.zoom", 2f); PlayerPrefs.SetInt("tutorial.done", 1);
            });
            Assert.Equal((.3f, .2f, false, false), (Snd.master, Snd.musicVolume, Screen.fullScreen, UnityEngine.Object.FindAnyObjectByType<Volume>().enabled));
            Play.ToTitle();
            float title = Camera.main.orthographicSize;
            Play.Button("Start Game");
            Play.Frames(150);
            Assert.Equal(title / 2, Camera.main.orthographicSize, 3);
        }

        // The Language row switches to Turkish: the texts with a loc_tr line redraw at once, on the open screen and the title, and set.lang = 1 is kept.
        [Fact]
        public void TurkishRedrawsTheSettingsAndTheTitle()
        {
            Play.Boot();
            Play.ToTitle();
            Play.Button("Settings");
            Step("Language", ">");
            foreach (var t in new[] { "AYARLAR", "Dil", "Türkçe", "Ses düzeyi", "Açık", "Kayıt dosyasını sil", "Geri  [Esc]" })
                Assert.Contains(t, Play.Screen);
            Assert.DoesNotContain("Sound volume", Play.Screen);
            Play.Button("Geri");
            foreach (var t in new[] { "Oyuna Başla", "Ayarlar", "Defter", "Başarılar", "Çıkış" })
                Assert.Contains(t, Play.Screen);
            PlayerLoopHost.Reset();
            Assert.Equal(1, PlayerPrefs.GetInt("set.lang"));
        }

        // Settings > Delete save file, confirmed: the progress keys and the run save are gone and the title is back at Start Game.
        [Fact]
        public void DeleteSaveFileWipesProgressAndReturnsToTheTitle()
        {
            string dir = Play.Boot(() => { CampSave(); Progress(); });
            Play.ToTitle();
            Play.Button("Settings");
            Play.Button("Delete save file");
            Play.Button("Yes, delete it");
            Play.Frames(30);
            Assert.Equal(GameRoot.State.Title, GameRoot.I.state);
            Assert.Contains("Save file deleted", Play.Screen);
            Play.Button("OK");
            Assert.Contains("Start Game", Play.Screen);
            Assert.False(File.Exists(Path.Combine(dir, "run.json")));
            PlayerLoopHost.Reset();
            foreach (var k in new[] { "tutorial.done", "town.dollars", "meta.deeds", "meta.stats", "town.runs", "hero", "loadout.poncho" })
                Assert.False(PlayerPrefs.HasKey(k), k);
        }

        // Delete save removes what it names and nothing else: the settings, difficulty, developer mode and touch layout stay.
        [Fact]
        public void ResetAllKeepsWhatItDoesNotName()
        {
            PlayerLoopHost.Reset();
            Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", Directory.CreateTempSubdirectory("rogue-test-").FullName);
            Progress();
            PlayerPrefs.SetFloat("set.volume", .4f); PlayerPrefs.SetInt("set.lang", 1); PlayerPrefs.SetInt("difficulty", 2);
            PlayerPrefs.SetInt("dev.mode", 0); PlayerPrefs.SetString("touch.layout", "fire=1,2,1");
            Meta.Save();
            Meta.ResetAll();
            PlayerLoopHost.Reset();
            foreach (var k in new[] { "tutorial.done", "town.dollars", "meta.deeds", "meta.stats", "town.runs", "hero", "loadout.poncho", "town.offers" })
                Assert.False(PlayerPrefs.HasKey(k), k);
            Assert.Equal((.4f, 1, 2, 0, "fire=1,2,1"), (PlayerPrefs.GetFloat("set.volume"), PlayerPrefs.GetInt("set.lang"),
                PlayerPrefs.GetInt("difficulty"), PlayerPrefs.GetInt("dev.mode", -1), PlayerPrefs.GetString("touch.layout")));
        }

        // Settings > Controls shows the controls panel with its lines; Esc closes it.
        [Fact]
        public void ControlsPageShowsItsLinesAndClosesWithEsc()
        {
            Play.Boot();
            Play.ToTitle();
            Play.Button("Settings");
            Play.Button("Controls");
            foreach (var t in new[] { "CONTROLS", "W A S D", "Move", "Reload", "Throw dynamite", "Interact: pick up, open, buy, talk, ride on" })
                Assert.Contains(t, Play.Screen);
            Play.Press("escape");
            Assert.DoesNotContain("CONTROLS", Play.Screen);
            Assert.Contains("Start Game", Play.Screen);
        }

        // The Ledger's tabs: guns by their hover card (an open one named, a locked one marked), the bestiary with met and unmet enemies, the logbook; Esc closes.
        [Fact]
        public void LedgerTabsShowTheirEntriesAndEscCloses()
        {
            Play.Boot(() => PlayerPrefs.SetString("meta.seen", "enemy:bandit,biome:desert"));
            Play.ToTitle();
            Play.Button("Ledger");
            var head = At("RIDERS' OWN");
            string cards = "";
            for (float x = 40; x < 1900; x += 30)
            {
                PlayerLoopHost.SetMousePosition(new Vector2(x, head.center.y - 60));
                Play.Frames(1);
                cards += Play.Screen + "\n";
            }
            Assert.Contains("Peacemaker", cards);
            Assert.Contains("Locked", cards);
            Play.Button("ENEMIES");
            foreach (var t in new[] { "Muerto Desert", "Bandit", "? ? ?" }) Assert.Contains(t, Play.Screen);
            Play.Button("LOGBOOK");
            Assert.Contains("No rides yet.", Play.Screen);
            Play.Press("escape");
            Assert.DoesNotContain("THE LEDGER", Play.Screen);
        }

        // Deeds shows "done / total" and each open deed's progress; Esc closes.
        [Fact]
        public void DeedsPageCountsAndShowsProgress()
        {
            Play.Boot(() => { PlayerPrefs.SetString("meta.deeds", "floor2"); PlayerPrefs.SetString("meta.stats", "runs=3;"); });
            Play.ToTitle();
            Play.Button("Deeds");
            var lines = Play.Screen.Split('\n');
            Assert.Contains("1 / " + Content.Deeds.Count, lines);
            Assert.Contains("Back in the Saddle", lines);
            Assert.Contains("3 / 5", lines);
            Play.Press("escape");
            Assert.DoesNotContain("DEEDS", Play.Screen);
        }

        /// <summary>A ride that reached its second stop and made camp there: what the tent writes (Meta.SaveRun of the floor's save).</summary>
        static void CampSave()
        {
            PlayerPrefs.SetInt("tutorial.done", 1);
            var w = new World(4242, Content.Hero("poncho"));
            w.AdvanceFloor(null);
            Assert.True(Meta.SaveRun(w.floorSave));
        }
        static void Progress()
        {
            PlayerPrefs.SetInt("tutorial.done", 1); PlayerPrefs.SetInt("town.dollars", 7); PlayerPrefs.SetString("meta.deeds", "floor2");
            PlayerPrefs.SetString("meta.stats", "runs=3;"); PlayerPrefs.SetString("town.runs", "x"); PlayerPrefs.SetString("hero", "poncho");
            PlayerPrefs.SetString("loadout.poncho", "1,0,0");
        }
        static Rect At(string shown) => PlayerLoopHost.VisibleTexts().First(t => t.shown == shown).rect;
        /// <summary>Clicks the row's arrow with the mouse.</summary>
        static void Step(string row, string arrow)
        {
            float y = At(row).center.y;
            PlayerLoopHost.SetMousePosition(PlayerLoopHost.VisibleTexts().First(t => t.shown == arrow && Mathf.Abs(t.rect.center.y - y) < 20).rect.center);
            Play.Click(0); Play.Frames(1);
        }
        /// <summary>The value shown right of the row's label.</summary>
        static string Value(string row)
        {
            var r = At(row);
            return PlayerLoopHost.VisibleTexts().First(t => t.rect.xMin > r.xMax && Mathf.Abs(t.rect.center.y - r.center.y) < 20 && t.shown != "<" && t.shown != ">").shown;
        }
    }
}
