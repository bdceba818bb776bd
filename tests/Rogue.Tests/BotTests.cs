using System;
using System.IO;
using System.Linq;
using Rogue.Sim;
using Xunit;

namespace Rogue.Tests
{
    /// <summary>Headless play: the world left to run by itself and to the bot, and Bot.Run's soak.</summary>
    public class BotTests
    {
        // Every biome, the tutorial and the town tick through game minutes with no input and with
        // the bot's, without an exception; left to the bot, the fights are fought.
        [Fact]
        public void EveryPlaceTicksForMinutesWithAndWithoutInput()
        {
            Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", Directory.CreateTempSubdirectory("rogue-test-").FullName);
            foreach (bool bot in new[] { false, true })
            {
                foreach (var b in Content.Biomes)
                {
                    var w = new World(3, Content.Heroes[0]) { god = true };
                    w.NewFloor(b.stage, b.key);
                    Soak(w, 90f, bot);
                    if (bot && b.key != Content.FinalKey) Assert.True(w.run.kills > 0, $"{b.key}: nobody fought");
                }
                Soak(new World(3, null, 1, null, null, tutorial: true) { god = true }, 90f, bot);
                Soak(new World(3, null, 1, null, null, town: true), 90f, bot);
            }
        }

        static void Soak(World w, float seconds, bool bot)
        {
            var b = bot ? new Bot(w, 3) : null;
            for (int t = 0; t < seconds * 60 && !w.floorDone; t++)
            {
                w.Tick(bot ? b.Think() : default);
                w.events.Clear();
                w.introWait = false;
            }
        }

        // Bot.Run plays from the first floor over several seeds and riders: its log names each
        // floor cleared and ends in death, victory or the time limit, never an exception.
        [Fact]
        public void BotRunPlaysFloorsAndEndsWithoutAnException()
        {
            var logs = new[]
            {
                Bot.Run(1, 4),
                Bot.Run(2, Content.Hero("burt"), null, 4),
                Bot.Run(3, Content.Hero("tracker"), new[] { 1, 1, 1 }, 4, false, 0),
                Bot.Run(5, Content.Hero("sadie"), null, 6, true),
            };
            foreach (var log in logs)
            {
                Assert.DoesNotContain("EXCEPTION", log);
                var ends = log.Split('\n').Where(l => l.StartsWith("DIED") || l.StartsWith("VICTORY") || l.StartsWith("TIMEOUT")).ToList();
                Assert.True(ends.Count == 1, log);
            }
            Assert.Contains(logs, l => l.Contains("floor 1 desert: cleared"));
        }
    }
}
