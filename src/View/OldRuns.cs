/*
 * Keeps at most 60 past runs, newest first, as one PlayerPrefs string with one run per line and
 * tab-separated fields. Load parses that string; when it is empty it rebuilds runs from the older
 * Meta.RunLog text instead, without saving them. Add reloads the list, puts the new run on top,
 * trims it and rewrites the whole string, so the first Add after an empty key also stores the
 * carried-over runs.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Rogue.View
{
    // Past runs, kept on the device. The first load carries over the older run log.
    public static class OldRuns
    {
        public class Run
        {
            public string hero, biome, how, cause;
            /// <summary>
            /// gold and score are -1 for runs carried over from the older log, which has no such
            /// fields.
            /// </summary>
            public int secs, kills, gold, score;
        }
        const string Key = "town.runs";
        /// <summary>
        /// Add trims to this count, dropping the oldest runs from the end.
        /// </summary>
        const int Max = 60;

        public static List<Run> Load()
        {
            var a = new List<Run>();
            string s = PlayerPrefs.GetString(Key, "");
            // Nothing is saved here; the carried-over runs reach the key only through the next
            // Add.
            if (s.Length == 0)
            {
                // First launch on this file: carry the runs already kept in the log.
                for (int i = Meta.RunLog.Count - 1; i >= 0; i--)
                {
                    var p = Meta.RunLog[i].Split(new[] { "   ·   " }, System.StringSplitOptions.None);
                    if (p.Length < 5) continue;
                    // The time field reads minutes:seconds, so "3:07" gives 3 * 60 + 7 = 187 secs.
                    // With no colon, the seconds stay 0.
                    var t = p[2].Split(':');
                    int mt, ms = 0, kills;
                    int.TryParse(t[0], out mt);
                    if (t.Length > 1) int.TryParse(t[1], out ms);
                    // Kills are taken from the text before the first space; a failed parse leaves
                    // 0.
                    int.TryParse(p[3].Split(' ')[0], out kills);
                    a.Add(new Run { hero = p[0], biome = p[1], secs = mt * 60 + ms, kills = kills, how = p[4],
                                    cause = "", gold = -1, score = -1 });
                }
                return a;
            }
            foreach (string line in s.Split('\n'))
            {
                var p = line.Split('\t');
                // Lines with fewer than eight fields are skipped, which also drops the empty line
                // that an empty split would give.
                if (p.Length < 8) continue;
                var r = new Run { hero = p[0], biome = p[1], how = p[4], cause = p[5] };
                int.TryParse(p[2], out r.secs);
                int.TryParse(p[3], out r.kills);
                int.TryParse(p[6], out r.gold);
                int.TryParse(p[7], out r.score);
                a.Add(r);
            }
            return a;
        }
        public static void Add(Rogue.Sim.World w, string how)
        {
            var runs = Load();
            // cause keeps w.killedBy only when how is exactly "Died"; otherwise it is empty.
            bool won = how == "Died";
            runs.Insert(0, new Run
            {
                hero = w.player.hero.name, biome = w.Biome.name,
                secs = (int)w.run.time, kills = w.run.kills, how = how,
                cause = won ? (w.killedBy ?? "") : "",
                gold = w.run.goldEarned, score = w.run.Score,
            });
            while (runs.Count > Max) runs.RemoveAt(runs.Count - 1);
            var sb = new StringBuilder();
            foreach (var r in runs)
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(r.hero).Append('\t').Append(r.biome).Append('\t').Append(r.secs)
                  .Append('\t').Append(r.kills).Append('\t').Append(r.how).Append('\t')
                  .Append(r.cause).Append('\t').Append(r.gold).Append('\t').Append(r.score);
            }
            PlayerPrefs.SetString(Key, sb.ToString());
        }
    }
}
