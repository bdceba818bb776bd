using System.Collections.Generic;

namespace Rogue.Sim
{
    // Everything that persists across the rooms of a run.
    public class RunState
    {
        public readonly ulong seed;
        public int floor;
        public string biomeKey = "desert";
        public readonly List<string> path = new List<string>();   // how each floor was reached
        public int secretsFound;
        public int kills, bossKills;
        public int roomsVisited, roomsCleared;
        public int clearedFloor;       // highest floor finished
        public int goldEarned;
        public int hits;               // times the player was struck
        public int chestsOpened;
        public int shotsFired;
        public bool shopRobbed;
        public int wanted;
        public int hunterRaids;
        public int shopBuys, shopItems;
        public float time;
        public bool tutorial;
        public bool town;
        public readonly HashSet<string> services = new HashSet<string>();
        public string bounty;          // today's contract
        public bool bountyDone;
        public bool ritesUsed;
        public bool victory;
        /// <summary>
        /// Check and set this before recording a result.
        /// </summary>
        public bool banked;            // already recorded, so two ways of ending cannot count the run twice
        public float trailLeg;
        public bool contract;
        public bool bossDead;
        public bool uniqueThisFloor;
        public float pityLeg;
        public float pityEpic, pityRare;
        public int difficulty = 1;
        public float encChance = 10f;

        public RunState(ulong seed) { this.seed = seed; }

        /// <summary>The arcade score: every kill counts, bosses count for far more, and getting deeper pays.</summary>
        public int Score => kills * 10 + bossKills * 500 + floor * 1000 + goldEarned + roomsCleared * 25
                            + chestsOpened * 50 + (victory ? 5000 + System.Math.Max(0, (int)(3600f - time)) * 2 : 0);
        public readonly HashSet<string> seen = new HashSet<string>();
        public readonly List<string> found = new List<string>(); // in the order taken
        public readonly List<StatBoon> boons = new List<StatBoon>();

        /// <summary>The seed as a player reads it: at least eight hex digits.</summary>
        public static string SeedText(ulong s) => s.ToString("X8");
    }
}
