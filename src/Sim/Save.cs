/*
 * Holds a run and the player's kit as public fields and lists marked Serializable. It carries many
 * of RunState's counters in flat form, plus hit points, guns, relics and item counters. The seed
 * is kept as a string, and RunState's HashSets become Lists here. Each SavedGun in guns keeps one
 * gun's ammo counts and forge value.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Rogue.Sim
{
    /// <summary>
    /// The run between visits, as serializable data with a schema version.
    /// </summary>
    [System.Serializable]
    public class SaveData
    {
        /// <summary>
        /// The schema version written with each save, starting at 1.
        /// </summary>
        public int version = 1;
        /// <summary>
        /// Kept as a string rather than the ulong that RunState holds.
        /// </summary>
        public string seed;                                  // the run's seed, as the player reads it
        public string hero;                                 // the hero as text
        public int floor, difficulty = 1;
        public string biomeKey;
        public List<string> path = new List<string>();
        public int secretsFound;
        public int kills, bossKills;
        public int roomsVisited, roomsCleared;
        public int goldEarned, hits, chestsOpened;
        public int shotsFired;
        public int shopBuys, shopItems;
        public int wanted;
        public bool shopRobbed;
        public float time;
        public float pityLeg, pityEpic, pityRare;
        public float trailLeg;
        public bool contract;
        public bool tutorial;
        public List<string> seen = new List<string>();
        public List<string> found = new List<string>();
        public List<int> boons = new List<int>();

        public string bounty;
        public bool bountyDone;
        public bool ritesUsed;
        public int hunterRaids;
        public float encChance = 10f;

        public int hp, armor, keys, dynamite, gold;
        public List<string> services = new List<string>();
        public List<SavedGun> guns = new List<SavedGun>();
        public string utility;
        public int cur = 0, utilCharge = 0;
        public List<string> relics = new List<string>();
        public int goldCounter;
        public int hatKills, rangerKills;
        public bool stChristopherUsed, locketUsed;
        public int medalBase;
        public int posseRooms;
    }

    [System.Serializable]
    public class SavedGun
    {
        public string id;
        public int mag, ammo, shots;
        /// <summary>
        /// Defaults to 1, the multiplier at which Gauge ranks damage as stored.
        /// </summary>
        public float forge = 1f;
    }
}
