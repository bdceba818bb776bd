/*
 * Keeps the player's progress between sessions in PlayerPrefs as flat strings: comma lists,
 * "id=n;" maps, a "|"-joined run log and an "x,y" town place. The run in progress lives separately
 * as JSON in run.json under persistentDataPath. Load rebuilds the Town, TownTalk and Content
 * collections from those keys and finishes with LoadSeen, which rebuilds the seen and fresh sets.
 * Save writes the same collections back, and SettleRun and RideStarted change Town state and then
 * call Save. Most writers return early under dryRun or Content.DevMode, so a rehearsal or a dev
 * session leaves stored progress as it was.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Rogue.Sim;
using UnityEngine;

namespace Rogue.View {
public static class Meta {
    /// <summary>
    /// Keys carry an "enemy:", "boss:" or "biome:" prefix, as built by LoadSeen and SeeWorld.
    /// </summary>
    static readonly HashSet<string> seen = new HashSet<string>();

    /// <summary>
    /// While DevMode is on, every key reports as seen; a null key is otherwise never seen.
    /// </summary>
    public static bool HasSeen(string key) => Content.DevMode || (key != null && seen.Contains(key));

    public static void MarkSeen(string key) {
        // A key already in the set makes Add return false, so repeat calls cost nothing and never
        // rewrite the stored list; each new key rewrites the whole set.
        if (key == null || dryRun || Content.DevMode || !seen.Add(key)) return;
        PlayerPrefs.SetString("meta.seen", string.Join(",", seen));
    }

    /// <summary>
    /// Ids opened outside the deed and biome rules, such as the blue key the Settings title gives
    /// to five quick taps. Kept in "meta.unlocked" by RefreshLocks.
    /// </summary>
    public static readonly HashSet<string> Unlocked = new HashSet<string>();
    /// <summary>
    /// Must be called after changing Unlocked; under dryRun or DevMode nothing is written, so ids
    /// added then last only until the next Load clears and rereads the set.
    /// </summary>
    public static void RefreshLocks() {
        if (dryRun || Content.DevMode) return;
        PlayerPrefs.SetString("meta.unlocked", string.Join(",", Unlocked));
    }
    /// <summary>
    /// A utility counts as owned once its rules open it, or once it is among the Unlocked ids.
    /// </summary>
    public static bool HasUtility(string id) => Unlocked.Contains(id) || !Content.Locked(id);

    // The just-learned lines (yellow) — the run they were learned in, shown once
    // more on the main menu before fading to the ordinary kind
    static readonly HashSet<string> fresh = new HashSet<string>();

    /// <summary>
    /// Unlike HasSeen, DevMode does not make every key fresh.
    /// </summary>
    public static bool IsFresh(string key) => key != null && fresh.Contains(key);
    public static void MarkFresh(string key) {
        // Same guards as MarkSeen: null, rehearsal, DevMode or an already-fresh key leave storage
        // untouched.
        if (key == null || dryRun || Content.DevMode || !fresh.Add(key)) return;
        PlayerPrefs.SetString("meta.fresh", string.Join(",", fresh));
    }
    public static void ClearFresh(string key) {
        // Removing a key that was not fresh returns before writing; DevMode does not block the
        // removal, only dryRun skips the write.
        if (key == null || !fresh.Remove(key) || dryRun) return;
        PlayerPrefs.SetString("meta.fresh", string.Join(",", fresh));
    }

    /// <summary>
    /// Clearing lastWorld and seenDefs makes SeeWorld name the current biome and recheck every
    /// creature again after any Load.
    /// </summary>
    static void LoadSeen() {
        seen.Clear();
        fresh.Clear();
        lastWorld = null;
        seenDefs.Clear();
        foreach (string k in PlayerPrefs.GetString("meta.fresh", "").Split(',')) if (k.Length > 0) fresh.Add(k);
        // The mere presence of the key wins, even if it holds an empty list; the derivation below
        // runs only for saves that never wrote it.
        if (PlayerPrefs.HasKey("meta.seen")) {
            foreach (string k in PlayerPrefs.GetString("meta.seen", "").Split(',')) if (k.Length > 0) seen.Add(k);
            return;
        }
        // an existing save already knows what it knows: deaths, kills and the
        // current ledger stand in for the old session-only learning
        foreach (var e in Content.Enemies)
            if (Content.KillsOf(e.id) > 0 || Town.Deaths.ContainsKey(e.id) || Content.Beaten.Contains(e.id))
                seen.Add((e.boss ? "boss:" : "enemy:") + e.id);
        foreach (var b in Content.Biomes) {
            // A biome counts as known once cleared or once either of its bosses has been seen.
            bool y = Content.BiomeCleared(b) || seen.Contains("boss:" + b.boss) || (b.boss2 != null && seen.Contains("boss:" + b.boss2));
            if (!y) { // or most of what lives there has been met
                int met = 0;
                foreach (var e in b.enemies) if (seen.Contains("enemy:" + e)) met++;
                // Needs a strict majority: with 5 enemies, 3 met gives 6 > 5 and counts, 2 met
                // gives 4 > 5 and does not; with 4 enemies, 2 met gives 4 > 4 and does not. A
                // biome with no enemies never passes here.
                y = met * 2 > b.enemies.Length;
            }
            // and any existing save has already been somewhere
            if (!y && b.stage == 0 && Content.Stat("runs") > 0) y = true;
            if (y) seen.Add("biome:" + b.key);
        }
        // Written only when something was derived, so a save with nothing known keeps no
        // "meta.seen" key and repeats this derivation on the next Load.
        if (seen.Count > 0 && !dryRun)
            PlayerPrefs.SetString("meta.seen", string.Join(",", seen));
    }

    // Called as the player enters a level. Entering a biome is the moment it is
    // named; anything visible on the floor is a creature you have now met.
    static World lastWorld;
    static readonly HashSet<EnemyDef> seenDefs = new HashSet<EnemyDef>();
    /// <summary>
    /// Town runs are skipped entirely; the biome is named once per World object and never during
    /// the tutorial.
    /// </summary>
    public static void SeeWorld(World w) {
        if (w == null || w.run == null || w.run.town) return;
        if (!ReferenceEquals(w, lastWorld)) {
            lastWorld = w;
            if (!w.run.tutorial) MarkSeen("biome:" + w.run.biomeKey);
        }
        var list = w.enemies;
        for (int i = 0; i < list.Count; i++) {
            var e = list[i];
            // Only creatures actually visible count: not still spawning, hidden, dead, in another
            // room or without a def.
            if (e.spawnT > 0 || e.hidden || e.dead || e.room != w.curRoom || e.def == null) continue;
            // seenDefs remembers defs already handled, so this per-frame scan calls MarkSeen at
            // most once per def until LoadSeen clears it.
            if (seenDefs.Add(e.def)) MarkSeen((e.def.boss ? "boss:" : "enemy:") + e.def.id);
        }
    }

    /// <summary>
    /// SubsystemRegistration runs before the first scene loads, so a rehearsal left over from an
    /// earlier Editor play session does not carry into a new one when static fields survive.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void NewSession() { dryRun = false; }

    /// <summary>
    /// Rebuilds all progress from PlayerPrefs, clearing each collection before parsing so repeated
    /// calls replace rather than merge.
    /// </summary>
    public static void Load() {
        Content.DevMode = PlayerPrefs.GetInt("dev.mode", 0) == 1;
        Town.Papers = PlayerPrefs.GetInt("town.dollars", 0);
        Town.Level.Clear(); Town.Deaths.Clear(); Town.Bought.Clear();
        Town.Offers.Clear(); Town.LastOffers.Clear();
        // The trailing ';' written by Save yields an empty last piece, e.g. "forge=2;" splits into
        // "forge=2" and "", and the empty one fails the two-part check and is skipped, as is any
        // non-numeric count.
        foreach (string p in PlayerPrefs.GetString("town.spent", "").Split(';')) {
            string[] kv = p.Split('=');
            if (kv.Length == 2 && int.TryParse(kv[1], out int n)) Town.Level[kv[0]] = n;
        }
        // Ids the current content no longer knows are dropped here.
        foreach (string s in PlayerPrefs.GetString("town.bought", "").Split(',')) if (s.Length > 0 && Town.ServiceById(s) != null) Town.Bought.Add(s);
        foreach (string s in PlayerPrefs.GetString("town.offers", "").Split(',')) if (s.Length > 0 && Content.Enemy(s) != null) Town.Offers.Add(s);
        foreach (string s in PlayerPrefs.GetString("town.lastoffers", "").Split(',')) if (s.Length > 0) Town.LastOffers.Add(s);
        Town.Accepted = PlayerPrefs.GetString("town.accepted", "");
        // Save stores null as an empty string, so an empty value or an unknown enemy id reads back
        // as null.
        if (Town.Accepted.Length == 0 || Content.Enemy(Town.Accepted) == null) Town.Accepted = null;
        Town.StillOpen = PlayerPrefs.GetString("town.stillopen", "");
        if (Town.StillOpen.Length == 0 || Content.Enemy(Town.StillOpen) == null) Town.StillOpen = null;
        Town.MissedWarn = PlayerPrefs.GetInt("town.missed", 0) == 1;
        Town.PendingBoss = PlayerPrefs.GetString("town.pendingboss", "");
        if (Town.PendingBoss.Length == 0) Town.PendingBoss = null;
        Town.PendingReward = PlayerPrefs.GetInt("town.pendingreward", 0);
        Town.Met.Clear();
        foreach (string s in PlayerPrefs.GetString("town.met", "").Split(',')) if (s.Length > 0) Town.Met.Add(s);
        Town.KrellProof = PlayerPrefs.GetInt("town.krell", 0) == 1;
        Town.SheriffMet = PlayerPrefs.GetInt("town.sheriffmet", 0) == 1;
        Town.SheriffPaid = PlayerPrefs.GetInt("town.sheriffpaid", 0) == 1;
        Town.Arrived = PlayerPrefs.GetInt("town.arrived", 0) == 1;
        Town.LastPlace = null;
        var lp = PlayerPrefs.GetString("town.place", "").Split(',');
        // Parsed with the invariant culture to match Save's "0.00" invariant format; anything
        // other than exactly two numbers leaves LastPlace null.
        if (lp.Length == 2 && float.TryParse(lp[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float lpx)
                && float.TryParse(lp[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float lpy))
            Town.LastPlace = new Vector2(lpx, lpy);
        TownTalk.LastRun = PlayerPrefs.GetString("town.lastrun", "");
        TownTalk.Remarks.Clear();
        foreach (string s in PlayerPrefs.GetString("town.remarks", "").Split(',')) if (s.Length > 0) TownTalk.Remarks.Add(s);
        // Offers rolled here are only in memory until the next Save.
        if (Town.Offers.Count == 0) Town.RollOffers(new System.Random());
        Unlocked.Clear();
        foreach (string s in PlayerPrefs.GetString("meta.unlocked", "").Split(',')) if (s.Length > 0) Unlocked.Add(s);
        foreach (string p in PlayerPrefs.GetString("town.deaths", "").Split(';')) {
            string[] kv = p.Split('=');
            if (kv.Length == 2 && int.TryParse(kv[1], out int n)) Town.Deaths[kv[0]] = n;
        }
        Content.Beaten.Clear();
        foreach (string s in PlayerPrefs.GetString("meta.beaten", "").Split(',')) if (s.Length > 0) Content.Beaten.Add(s);
        Content.HeroWins.Clear();
        foreach (string p in PlayerPrefs.GetString("meta.herowins", "").Split(';')) {
            string[] kv = p.Split('=');
            if (kv.Length == 2 && int.TryParse(kv[1], out int n)) Content.HeroWins[kv[0]] = n;
        }
        RunLog.Clear();
        foreach (string s in PlayerPrefs.GetString("meta.log", "").Split('|')) if (s.Length > 0) RunLog.Add(s);
        Content.DeedsDone.Clear();
        foreach (string s in PlayerPrefs.GetString("meta.deeds", "").Split(',')) if (s.Length > 0) Content.DeedsDone.Add(s);
        Content.EnemyKills.Clear();
        foreach (string p in PlayerPrefs.GetString("meta.enemykills", "").Split(';')) {
            string[] kv = p.Split('=');
            if (kv.Length == 2 && int.TryParse(kv[1], out int n)) Content.EnemyKills[kv[0]] = n;
        }
        Content.Stats.Clear();
        foreach (string p in PlayerPrefs.GetString("meta.stats", "").Split(';')) {
            string[] kv = p.Split('=');
            if (kv.Length == 2 && int.TryParse(kv[1], out int n)) Content.Stats[kv[0]] = n;
        }
        // Runs after Town.Deaths, Content.Beaten, Content.Stats and the kill counts are loaded,
        // because its derivation for older saves reads them.
        LoadSeen();
        Town.ResetGrowth();
        // No "town.built" key means the town was never saved; a player with runs behind them gets
        // the whole street built instead of an empty one.
        if (!PlayerPrefs.HasKey("town.built")) {
            // existing runners keep what they know; their empty street is built
            if (Content.Stat("runs") > 0) Town.GrandfatherAll();
        } else {
            foreach (string s in PlayerPrefs.GetString("town.built", "").Split(','))
                if (s.Length > 0 && Town.Get(s) != null) Town.Built.Add(s);
            foreach (string p in PlayerPrefs.GetString("town.tier", "").Split(';')) {
                string[] kv = p.Split('=');
                // Stored tiers are clamped to 0..2, so a stored 5 reads as 2.
                if (kv.Length == 2 && int.TryParse(kv[1], out int n)) Town.Tier[kv[0]] = Mathf.Clamp(n, 0, 2);
            }
            Town.Work = PlayerPrefs.GetString("town.work", "");
            // A work entry without ':' is discarded as null.
            if (Town.Work.Length == 0 || Town.Work.IndexOf(':') < 0) Town.Work = null;
            foreach (string s in PlayerPrefs.GetString("town.newbuilt", "").Split(','))
                if (s.Length > 0 && Town.Built.Contains(s)) Town.NewBuilt.Add(s);
            foreach (string s in PlayerPrefs.GetString("town.newtier", "").Split(','))
                if (s.Length > 0) Town.NewTier.Add(s);
            Town.LedgerSeen = PlayerPrefs.GetInt("town.ledger", 0) == 1;
        }
    }

    // the rehearsal: a run that changes nothing — no papers, no ledger, no log
    public static bool dryRun;

    public static bool DevMode {
        get => Content.DevMode;
        set {
            // Setting the current value does nothing, so Load is not rerun needlessly.
            if (Content.DevMode == value) return;
            Content.DevMode = value;
            // Stored at once so the mode survives a restart; while on, Save and the other writers
            // skip storage, so progress made then is never kept.
            PlayerPrefs.SetInt("dev.mode", value ? 1 : 0);
            PlayerPrefs.Save();
            // turning it off restores whatever was really earned
            if (!value) Load();
        }
    }

    public static readonly List<string> RunLog = new List<string>();
    /// <summary>
    /// Nothing is logged under dryRun or DevMode.
    /// </summary>
    public static void LogRun(World w, string how) {
        if (w == null || dryRun || Content.DevMode) return;
        OldRuns.Add(w, how);  // there before the fall — the run you lost is then yours to find
        var seen = (int)w.run.time;
        // Run time is truncated to whole seconds, e.g. 125.7 becomes 125 and shows as "2:05".
        RunLog.Add($"{w.player.hero.name}   ·   {w.Biome.name}   ·   {seen / 60}:{seen % 60:00}   ·   {w.run.kills} kills   ·   {how}");
        while (RunLog.Count > 12) RunLog.RemoveAt(0);
        PlayerPrefs.SetString("meta.log", string.Join("|", RunLog));
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Deletes every listed progress key plus each hero's loadout and the run file, then Load
    /// rebuilds the defaults; "difficulty" and "dev.mode" are not in the list and survive.
    /// </summary>
    public static void ResetAll() {
        foreach (string k in new[] { "meta.beaten", "meta.herowins", "meta.deeds", "meta.stats", "best", "bestSeed", "hero", "tutorial.done", "meta.log", "town.runs", "town.dollars", "town.spent", "town.deaths", "town.bought", "town.offers", "town.lastoffers", "town.accepted", "town.pendingboss", "town.pendingreward", "town.krell", "town.sheriffmet", "town.sheriffpaid", "town.met", "meta.enemykills", "town.place", "town.arrived", "quest.hailed", "town.built", "town.tier", "town.work", "town.newbuilt", "town.newtier", "town.ledger", "town.stillopen", "town.missed", "town.lastrun", "town.remarks", "meta.seen", "meta.fresh", "meta.unlocked" })
            PlayerPrefs.DeleteKey(k);
        foreach (var h in Content.Heroes) PlayerPrefs.DeleteKey("loadout." + h.id);
        PlayerPrefs.Save();
        // A failed delete is ignored so the reset still reaches Load.
        try { if (HasRun) System.IO.File.Delete(SavePath); } catch (Exception) { }
        Load();
    }

    // --- the run in progress, one place only ----------------------------------
    static string SavePath => System.IO.Path.Combine(Application.persistentDataPath, "run.json");
    public static bool HasRun => System.IO.File.Exists(SavePath);

    /// <summary>
    /// Returns true only once the file has been written; false under dryRun, for null data, or when
    /// the write throws.
    /// </summary>
    public static bool SaveRun(SaveData d) {
        if (dryRun || d == null) return false;
        try { System.IO.File.WriteAllText(SavePath, JsonUtility.ToJson(d));
              return true; }  // on disk — the caller clears the old slot only then
        catch (Exception e) { Debug.LogWarning("Save failed: " + e.Message); return false; }
    }

    // returns the saved run; callers decide when it is safe to delete
    public static SaveData LoadRun() {
        // Null when there is no file or it cannot be read or parsed; the file is left on disk
        // either way.
        try { return HasRun ? JsonUtility.FromJson<SaveData>(System.IO.File.ReadAllText(SavePath)) : null; }
        catch (Exception e) { Debug.LogWarning("Load failed: " + e.Message); return null; }
    }
    public static void ClearRun() {
        if (dryRun) return; // the rehearsal neither reads nor wipes the run in progress
        // Delete errors are swallowed, leaving the file in place.
        try { if (HasRun) System.IO.File.Delete(SavePath); } catch (Exception) { } }

    // presets chosen per hero (0/1 per slot) — remembered where the game closes
    public static int[] Loadout(HeroDef h) {
        // Every slot defaults to 0; a stored list with fewer than three parts leaves the missing
        // slots at 0.
        var l = new int[3];
        string[] p = PlayerPrefs.GetString("loadout." + h.id, "0,0,0").Split(',');
        for (int i = 0; i < 3 && i < p.Length; i++) {
            // A non-numeric part fails TryParse, which leaves 0.
            int.TryParse(p[i], out l[i]);
            l[i] = Mathf.Clamp(l[i], 0, 1);
            // A stored choice the content no longer opens for this hero falls back to 0.
            if (!Content.LoadoutOpen(h, i, l[i])) l[i] = 0;
        }
        return l;
    }
    public static void SetLoadout(HeroDef h, int[] l) {
        // Expects at least three entries and writes them as given, without clamping and regardless
        // of dryRun.
        PlayerPrefs.SetString("loadout." + h.id, l[0] + "," + l[1] + "," + l[2]);
        PlayerPrefs.Save();
    }

    public static bool TutorialDone {
        // A rehearsal always reads as finished with the tutorial and never records a change.
        get => dryRun || PlayerPrefs.GetInt("tutorial.done", 0) == 1;
        set { if (dryRun) return; PlayerPrefs.SetInt("tutorial.done", value ? 1 : 0); PlayerPrefs.Save(); }
    }

    // 0 casual, 1 normal (as built), 2 hardened: more foes met, richer rooms.
    // Applies from the next run; the run in progress keeps what it began with.
    public static int Difficulty {
        // Clamped on read, not on write, so a stored 7 reads as 2 and a stored -1 as 0.
        get => Mathf.Clamp(PlayerPrefs.GetInt("difficulty", 1), 0, 2);
        set { PlayerPrefs.SetInt("difficulty", value); PlayerPrefs.Save(); }
    }

    /// <summary>
    /// Writes every collection Load reads except the seen, fresh and unlocked sets and the run log,
    /// which their own methods write.
    /// </summary>
    public static void Save() {
        if (dryRun || Content.DevMode) return;
        PlayerPrefs.SetString("meta.beaten", string.Join(",", Content.Beaten));
        var w = new System.Text.StringBuilder();
        foreach (var kv in Content.HeroWins) w.Append(kv.Key).Append('=').Append(kv.Value).Append(';');
        PlayerPrefs.SetString("meta.herowins", w.ToString());
        PlayerPrefs.SetString("meta.deeds", string.Join(",", Content.DeedsDone));
        // The builder is reused, so its length is reset before each map.
        w.Length = 0;
        foreach (var kv in Content.Stats) w.Append(kv.Key).Append('=').Append(kv.Value).Append(';');
        PlayerPrefs.SetString("meta.stats", w.ToString());
        PlayerPrefs.SetInt("town.dollars", Town.Papers);
        w.Length = 0;
        foreach (var kv in Town.Level) w.Append(kv.Key).Append('=').Append(kv.Value).Append(';');
        PlayerPrefs.SetString("town.spent", w.ToString());
        PlayerPrefs.SetString("town.bought", string.Join(",", Town.Bought));
        PlayerPrefs.SetString("town.offers", string.Join(",", Town.Offers));
        PlayerPrefs.SetString("town.lastoffers", string.Join(",", Town.LastOffers));
        PlayerPrefs.SetString("town.accepted", Town.Accepted ?? "");
        PlayerPrefs.SetString("town.stillopen", Town.StillOpen ?? "");
        PlayerPrefs.SetInt("town.missed", Town.MissedWarn ? 1 : 0);
        PlayerPrefs.SetString("town.pendingboss", Town.PendingBoss ?? "");
        PlayerPrefs.SetInt("town.pendingreward", Town.PendingReward);
        // Coordinates keep two decimals, e.g. 3.456 is stored as "3.46"; no place is stored as an
        // empty string, which Load reads back as null.
        PlayerPrefs.SetString("town.place", Town.LastPlace.HasValue ? Town.LastPlace.Value.x.ToString("0.00", CultureInfo.InvariantCulture) + "," + Town.LastPlace.Value.y.ToString("0.00", CultureInfo.InvariantCulture) : "");
        PlayerPrefs.SetString("town.met", string.Join(",", Town.Met));
        PlayerPrefs.SetString("town.built", string.Join(",", Town.Built));
        w.Length = 0;
        foreach (var kv in Town.Tier) w.Append(kv.Key).Append('=').Append(kv.Value).Append(';');
        PlayerPrefs.SetString("town.tier", w.ToString());
        PlayerPrefs.SetString("town.work", Town.Work ?? "");
        PlayerPrefs.SetString("town.newbuilt", string.Join(",", Town.NewBuilt));
        PlayerPrefs.SetString("town.newtier", string.Join(",", Town.NewTier));
        PlayerPrefs.SetInt("town.ledger", Town.LedgerSeen ? 1 : 0);
        PlayerPrefs.SetString("town.lastrun", TownTalk.LastRun);
        PlayerPrefs.SetString("town.remarks", string.Join(",", TownTalk.Remarks));
        PlayerPrefs.SetInt("town.krell", Town.KrellProof ? 1 : 0);
        PlayerPrefs.SetInt("town.sheriffmet", Town.SheriffMet ? 1 : 0);
        PlayerPrefs.SetInt("town.sheriffpaid", Town.SheriffPaid ? 1 : 0);
        PlayerPrefs.SetInt("town.arrived", Town.Arrived ? 1 : 0);
        w.Length = 0;
        foreach (var kv in Town.Deaths) w.Append(kv.Key).Append('=').Append(kv.Value).Append(';');
        PlayerPrefs.SetString("town.deaths", w.ToString());
        w.Length = 0;
        foreach (var kv in Content.EnemyKills) w.Append(kv.Key).Append('=').Append(kv.Value).Append(';');
        PlayerPrefs.SetString("meta.enemykills", w.ToString());
        PlayerPrefs.Save();
    }

    // Called when a run ends (death, win, or abandon).
    public static int SettleRun(World w, bool died) {
        // Town visits and rehearsals settle nothing and pay 0.
        if (w == null || w.run.town || dryRun) return 0;
        // A null killer is recorded as "unknown"; deaths count even in the tutorial.
        if (died) Town.RecordDeath(w.killedBy ?? "unknown");
        if (!w.run.tutorial) Town.SettleBounty(w.run);
        if (!w.run.tutorial) Town.FinishWork();
        if (!w.run.tutorial) TownTalk.RunOver(died ? "lost" : (w.run.victory ? "won" : "quit"), new System.Random());
        // every five hundred pieces of eight earns the dollar a night it would buy
        int paid = w.run.tutorial ? 0 : Mathf.Max(0, w.player.gold) / 500;
        Town.Papers += paid;
        Save();
        return paid;
    }

    // Fresh ledger and fresh bulletin, renewed at the moment you ride out.
    // The offer on the board became a commitment when accepted — it stays put;
    // every other post comes down. Nothing on the ride back posts a new entry.
    public static void RideStarted(World w) {
        // Skipped for town visits, the tutorial and rehearsals.
        if (w == null || w.run.town || w.run.tutorial || dryRun) return;
        Town.Bought.Clear();
        Town.StillOpen = null;
        Town.MissedWarn = false;
        // Town.Accepted is not cleared by this method.
        Town.RollOffers(new System.Random());
        Save();
    }
}
}
