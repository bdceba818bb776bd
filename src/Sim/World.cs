/*
 * Holds the per-run simulation state for one floor and its town, and shows the logic for bounties,
 * deed and hero unlocks, boss choice, boss-arena dressing, water lookup and the scripted town
 * arrival. PickFloorBoss sets which arena DressArena uses. DressArena adds water hazards before it
 * places cover, so its WaterAt checks can keep cover out of the new ponds. Wet and Deep answer
 * from tile sets that WetSync rebuilds from the hazard list. The arrival runs in a fixed order:
 * StartArrival builds the path and sets `arrival`, then ArrivalInput and UpdateArrival run while
 * Arriving is true, and EndArrival clears it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rogue.Sim
{
    public partial class World
    {
        /// <summary>
        /// Fixed step in seconds. UpdateArrival adds exactly DT to the arrival clock on each call,
        /// so its timings assume one call per step.
        /// </summary>
        public const float DT = 1f / 60f;
        public readonly RunState run;
        public FloorMap map;
        public Rng rng;
        public Player player = new Player();

        int deedTick;
        /// <summary>
        /// Boss arenas keyed by boss id. DressArena falls back to the "boss_bandit" entry when
        /// floorBoss is null or has no entry, and that lookup throws if "boss_bandit" is missing
        /// too.
        /// </summary>
        public static readonly Dictionary<string, Arena> Arenas;
        public string floorBoss;
        Arrival arrival;
        /// <summary>
        /// Narration for the arrival walk. The reading times of all these lines together set how
        /// fast the scripted walk goes.
        /// </summary>
        public static readonly string[] ArrivalLines;
        public readonly List<Prop> boats = new List<Prop>();
        public const float BoatMax = 6.4f;
        const float BoatReach = 1.2f;
        bool boatRoll;
        Vector2 boatLanding;
        Prop boatLeft;
        /// <summary>
        /// Tile indices (y * map.w + x) of water hazards. WetSync fills this set, and deepTiles
        /// gets only the water hazards flagged deep.
        /// </summary>
        readonly HashSet<int> wetTiles = new HashSet<int>();
        readonly HashSet<int> deepTiles = new HashSet<int>();
        /// <summary>
        /// Hazard count at the last rebuild. WetSync compares only this count with hazards.Count to
        /// decide whether to rebuild both tile sets.
        /// </summary>
        int wetCount;
        bool waterOpen;

        /// <summary>
        /// Attack ids 40 to 115. They share one integer space with the moves at 0 to 33 and the
        /// Voss moves at 300 to 330, and Kits mixes all three groups, so a new id must not reuse a
        /// value from another group.
        /// </summary>
        const int BanditRoll = 40, BanditSting = 41, BanditBundle = 42, BanditPinwheel = 43, Locusts = 44, PillarFire = 45, Parting = 46, Posse = 47, Warrant = 48,
                  FanHammer = 49, TrickShot = 50, DealCards = 51, LaughingGas = 52, PullTooth = 53, AllIn = 54, PineShake = 55, Rampage = 56,
                  Earthshaker = 57, Hatchets = 58, WolfWhistle = 59, ThrowNet = 60, Ambush = 61, LongRifle = 62, SabreSweep = 63, Hounds = 64,
                  TorchRing = 65, TenPaces = 66, Teacups = 67, TheHelp = 68, ParasolSpin = 69, Faint = 70, RoseHedge = 71, HiredGuns = 72,
                  GoldRain = 73, Express = 74, RailSpikes = 75, MarketCrash = 76, Truncheon = 77, Dragnet = 78, RiotVolley = 79, WarningShots = 80,
                  OreCart = 81, LanternSmash = 82, Tunnel = 83, StrikeVein = 84, PowderKeg = 85, ChainBlast = 86, PowderTrail = 87, WidowsVeil = 88,
                  BigCharge = 89, BrandingIron = 90, RideCircle = 91, RopeSweep = 92, DynamiteSteer = 93, HornToss = 94, Thunder = 95, HerdCall = 96,
                  DustCircuit = 97, Gumbo = 98, LineWhip = 99, BaitBall = 100, MuddyWaves = 101, DeathRoll = 102, Wake = 103, Jaws = 104, Grapeshot = 105,
                  FiringLine = 106, BugleCharge = 107, ChainShot = 108, Bayonet = 109, Grenades = 110, Drill = 111, Suppress = 112, LastBelt = 113,
                  TutorShots = 114, TutorRush = 115;

        /// <summary>
        /// Each boss brain maps to three phases, and each phase lists its attack ids. A phase may
        /// combine ids from different constant groups, such as Suppress with the V moves.
        /// </summary>
        static readonly Dictionary<Brain, BossPhase[]> Kits = new Dictionary<Brain, BossPhase[]>
        {
            { Brain.BossTutor, new[] { new BossPhase(BanditSting), new BossPhase(BanditBundle, BanditSting), new BossPhase(BanditBundle, BanditPinwheel, BanditSting) } },
            { Brain.BossSergeant, new[] { new BossPhase(LongRifle), new BossPhase(LongRifle, FireLine), new BossPhase(FireLine, Suppress, LongRifle) } },
            { Brain.BossBandit, new[] { new BossPhase(GatlingSweep), new BossPhase(GatlingSweep, FishHook), new BossPhase(FishHook, Knives, GatlingSweep) } },
            { Brain.BossTrapper, new[] { new BossPhase(Pounce, LongRifle), new BossPhase(Pounce, LongRifle, Slam), new BossPhase(FireLine, Hatchets, LongRifle) } },
            { Brain.BossMarshal, new[] { new BossPhase(Deadeye), new BossPhase(Deadeye, TrickShot), new BossPhase(Deadeye, TrickShot, Earthshaker) } },
            { Brain.BossLady, new[] { new BossPhase(Faint), new BossPhase(Faint, ParasolSpin), new BossPhase(ParasolSpin, Hounds, TenPaces) } },
            { Brain.BossBaron, new[] { new BossPhase(GoldRain), new BossPhase(GoldRain, Express), new BossPhase(Express, LastBelt, GoldRain) } },
            { Brain.BossBison, new[] { new BossPhase(Express, WarningShots), new BossPhase(Express, LastBelt, Tunnel), new BossPhase(Tunnel, Express, StrikeVein, WarningShots) } },
            { Brain.BossVoss, new[] { new BossPhase(VBuffalo, VLeftRight, Suppress), new BossPhase(VCrossfire, VBuffalo, VFan), new BossPhase(VClose, VWaltz, VFan) } },
            { Brain.BossRustler, new[] { new BossPhase(LineWhip), new BossPhase(LineWhip, Stampede), new BossPhase(Gumbo, LineWhip, BigCharge) } },
            { Brain.BossGator, new[] { new BossPhase(Jaws), new BossPhase(Jaws, Grapeshot), new BossPhase(Grapeshot, Wake, BaitBall) } },
        };

        public const float PhaseTime = 2.6f;

        /// <summary>
        /// Idle is -1, which sits below every real move id.
        /// </summary>
        const int Idle = -1, Fan = 0, Rain = 1, Charge = 2, Summon = 3, Ring = 4, Spiral = 5, Quick = 6,
                  Swipe = 7, Roar = 8, Bottles = 9, GatlingSweep = 10, Wall = 11, Mortar = 12, Cross = 13,
                  Leap = 14, Knives = 15, Stampede = 16, Lasso = 17, FishHook = 18, Cannonade = 19, PickThrow = 20,
                  Traps = 21, TripleCharge = 22, Maul = 23, Pounce = 24, CaveIn = 25, TailSpin = 26, Submerge = 27,
                  FireLine = 28, Lunge = 29, Akimbo = 30, Deadeye = 31, Rally = 32, Slam = 33;
        int lastMove;

        readonly List<Falling> falling = new List<Falling>();
        public readonly List<Shock> shocks = new List<Shock>();
        readonly List<CannonShot> cannonShots = new List<CannonShot>();

        public const float CartMax = 11f;
        public readonly Dictionary<int, string> railTiles = new Dictionary<int, string>();
        public readonly List<Prop> carts = new List<Prop>();
        readonly List<Chore> chores = new List<Chore>();
        static readonly string[][] Hands = {
            new[]{ "b2c", "bp", "bike", "redhand" }, new[]{ "con_spray", "redhand" },
            new[]{ "new_b2c", "bp", "bike", "redhand" }, new[]{ "new_redhand" },
        };
        /// <summary>
        /// Matches Hands in every row except the second, which lists the rail variants.
        /// </summary>
        static readonly string[][] HandsW = {
            new[]{ "b2c", "bp", "bike", "redhand" }, new[]{ "rail_b2c", "rail_bp" },
            new[]{ "new_b2c", "bp", "bike", "redhand" }, new[]{ "new_redhand" },
        };
        const int ChoresAtOnce = 12;

        bool rollGrazed;

        const float TrapKeepOff = 1.15f, TrapArmTime = 0.7f;

        public const float PurseChance = 0.24f;

        World.Reveal reveal;
        public int bossHitsAt;
        public string devBoss;
        public ulong devSalt;

        public const float HpBoost = 1.2f;

        public const float IntroTime = 2.6f;

        public float introT;
        public bool introWait;

        Escort escort;
        const string SheriffName = "Sheriff Amos Reed";
        const float SheriffPace = 3.6f;
        static readonly string[] OfficeLines;
        const string OfficeNoCoin = "We haven't met. Amos Reed, sheriff of Dusty Hollow. Word came up the south road ahead of you. Two-Bit Krell is in the dirt, and you put him there. Every coach on that road owes you.";
        static readonly (Vector2, (string, string)[])[] Tour;
        static readonly Dictionary<string, string[]> NewHouse;
        const string NewHouseOffice = "Before anything else: put your hat back on. The carpenters finished while you were away, and I want you to see what your money built.";
        static readonly string[] LedgerLines;
        const string LedgerGift = "A house costs seven dollars, and you're short. I've been putting a little by for this town. Whatever you lack of the seven comes out of my own pocket. This once, mind.";

        static readonly string[] SecondTrailLines = {
            "E-mails don't carry all the way out here, so the girls played you straight. Amos is in the office you left at his back: big table, glass doors, and kitchen smell this time.",
            "The cells are at the end of the corridor -- that's the whole of the new jail -- and the marshal at the far one is Earnest Colt. The same one.",
            "The new hall is the north line of the square: the records upstairs, the press down below, and Cole's dodger going up the moment the paste is mixed. Walk him across it.",
        };
        static readonly string[] FinalLines = {
            "The door at the south end of the jail, then. Cole is already packing his bag.",
            "He belongs to the country from the sill. Every day you two spend walking is a mile you don't earn.",
        };
        static readonly UnityEngine.Vector2 FollowOffset = new UnityEngine.Vector2(-1f, 0.1f);

        public UnityEngine.Vector2 vossCrate;

        public const int HutW = 10, HutH = 9;
        public readonly Dictionary<int, RectInt> huts = new Dictionary<int, RectInt>();
        public readonly HashSet<int> hutsShut = new HashSet<int>();
        FloorMap hutsOf;
        readonly List<Round> rounds = new List<Round>();
        readonly List<Waltz> waltzes = new List<Waltz>();
        public readonly List<Ally> allies = new List<Ally>();
        public readonly List<Bouncer> bouncers = new List<Bouncer>();
        Enemy actingE;
        Ally swapAlly, bossAggro, swapNow;
        int aggroState;
        int wolfRoom;
        float critNow;
        int badgeRoom;
        int derbyFx;

        readonly List<(Vector2 p, float t)> chain = new List<(Vector2 p, float t)>();
        public float floorClock;
        public bool clockLost;
        public bool clockWon;

        static readonly Dictionary<string, EnemyDef> allyDefs;
        List<LeftPrize> glassLeft;
        bool glassUsed;
        static readonly Dictionary<string, string[]> LotJunk;
        static readonly string[] AnyJunk;
        static readonly Dictionary<Biome, Theme[]> Themes;
        Theme roomTheme;
        static readonly string[][] PitShapes;
        public const int NuggetValue = 25;
        public const int BarValue = 100;
        public const int ChestGoldMax = 20;
        const float NavStep = 0.5f;
        static readonly float[] NavR;
        int navW, navH;
        int navLockKey, navPropKey;
        public int navVer;
        float navTime;
        FloorMap navMap;
        byte[][] navWall;
        bool[][] navProp;
        bool[] navPropDone;
        float[] navG;
        int[] navFrom;
        int[] navSeen;
        int[] navClosed;
        int navSearch;
        int[] navHeap;
        float[] navHeapF;
        int navHeapN;
        static readonly int[] NavDx;
        static readonly int[] NavDy;
        readonly List<int> navTrail;
        readonly List<Vector2> navScratch;
        static readonly HashSet<string> OneOff;
        public const int ArmorPrice = 50;
        public float monteReady;
        public const float MonteShuffle = 3.1f;
        public const float RattleRing = 1.7f;
        bool glideMove;
        public const int MaxWeapons = 99;
        readonly HashSet<Enemy> trampled = new HashSet<Enemy>();
        public const float ReloadSweetStart = 0.45f;
        public const float ReloadSweetEnd = 0.65f;
        public const float RodeoTime = 5f;
        public const float RodeoSpeed = 12.5f;
        Enemy bullLegs;
        public Enemy miniBoss;
        readonly List<Pickup> robbed = new List<Pickup>();
        float shopCalm;
        static readonly string[] KeeperLines;
        public readonly List<Vector2> chainedDoors = new List<Vector2>();
        static readonly string[][] Builders;
        float townWarpCd;
        static readonly Vector2 Nowhere;
        Action<Vector2, float> Horse_;
        readonly List<Pen> penned = new List<Pen>();
        readonly List<Traveler> traffic = new List<Traveler>();
        static readonly string[][] Regulars;
        bool trailArmed;
        readonly List<Errand> errands = new List<Errand>();
        readonly List<Rect> lifeWalks = new List<Rect>();
        readonly List<Vector2> lifeBays = new List<Vector2>();
        Npc graves;
        Rect graveYardA, graveYardB;
        static readonly string[][] Walkers;
        const float FootLane = 2.1f;
        [NonSerialized] public bool gearSeen;
        [NonSerialized] public bool tutorialFree;
        int gateRoom;
        readonly HashSet<int> gateDone = new HashSet<int>();
        int tutRoom;
        int tutShots0;
        int tutReloads;
        float tutWalked;
        Vector2 tutLast;
        bool tutRolled;
        bool tutPerfect;
        bool tutGear;
        bool tutWasReloading;
        Voss voss;
        /// <summary>
        /// Voss-only move ids. They are kept at 300 and above, well clear of the other two groups,
        /// and the BossVoss entry in Kits draws on them.
        /// </summary>
        const int VLeftRight = 300, VCrossfire = 301, VFan = 302, VRollFire = 303,
                  VBuffalo = 310, VLever = 311, VThrough = 312, VFallBack = 313,
                  VClose = 320, VWaltz = 321, VThrow = 322, VFetch = 323, VRollThrough = 324, VLunge = 325,
                  VLoad = 330;
        static readonly Dictionary<string, string> PosseLines;
        const string VossName = "Harlan Voss";
        const string VossHello = "So this is the hired hand, and friends. You have been expensive. Stand aside, all of you, and I'll only burn half of it.";
        const string VossAlone = "So this is the hired hand. You have been expensive, friend. Stand aside, and I'll only burn half of it.";

        /// <summary>
        /// The def argument does not change the result, because the amount depends only on
        /// run.floor.
        /// </summary>
        public int Bounty(EnemyDef d) { return BountyAt(run.floor); }

        public static int BountyAt(int stop)
        {
            // Integer maths truncates. For stop 0, piece is 45 and the result is 22. For stop 3,
            // piece is 105 and the result is 52.
            int piece = 45 + 20 * stop;
            return piece / 2;
        }

        /// <summary>
        /// Does nothing in the tutorial. Every deed that is not done yet and whose value reaches
        /// its goal is added to DeedsDone and raises one Unlock event with its reward. Being added
        /// to DeedsDone stops it from firing again on later calls.
        /// </summary>
        public void CheckDeeds()
        {
            if (run.tutorial) return;
            foreach (DeedDef d in Content.Deeds)
                if (!Content.DeedsDone.Contains(d.id) && Content.DeedValue(d, run, player.hero) >= d.goal)
                {
                    Content.DeedsDone.Add(d.id);
                    Emit(Ev.Unlock, player.pos, default, 3f, d.reward);
                }
            // The locked-hero list is captured lazily on the first call. A hero unlocked before
            // that call is never in the list and so never raises an event here.
            if (lockedRiders == null)
            {
                lockedRiders = new List<HeroDef>();
                foreach (HeroDef h in Content.Heroes) if (Content.HeroLocked(h, run)) lockedRiders.Add(h);
            }
            // The loop runs backwards so that RemoveAt does not shift a hero it has not yet
            // checked. Each hero raises its Unlock event once and then leaves the list.
            for (int i = lockedRiders.Count - 1; i >= 0; i--) if (!Content.HeroLocked(lockedRiders[i], run))
                {
                    Emit(Ev.Unlock, player.pos, default, 4f, lockedRiders[i].id);
                    lockedRiders.RemoveAt(i);
                }
        }
        List<HeroDef> lockedRiders;

        static string[] K(params string[] k) { return k; }

        /// <summary>
        /// Checks in priority order: town gives no boss, tutorial gives "boss_tutor", then the
        /// devBoss override, then an unfinished bounty that names one of this biome's two bosses,
        /// and last a choice fixed by the run seed and floor.
        /// </summary>
        string PickFloorBoss()
        {
            if (run.town) return null;
            if (run.tutorial) return "boss_tutor";
            if (devBoss != null) return devBoss;
            BiomeDef biome = Biome;
            if (!run.bountyDone && run.bounty != null && (run.bounty == biome.boss || run.bounty == biome.boss2))
                return run.bounty;
            // The ulong products wrap modulo 2^64. The xor-shift folds high bits down into bit 0,
            // so the choice depends on more than the low bits of seed and floor. The same seed and
            // floor always give the same boss.
            ulong h = run.seed * 6364136223846793005ul + (ulong)run.floor * 1442695040888963407ul;
            h ^= h >> 29;
            // A biome with no second boss always gets boss. Otherwise bit 0 of the hash picks
            // boss2 when it is 1 and boss when it is 0.
            if (biome.boss2 == null || (h & 1ul) != 1ul) return biome.boss;
            return biome.boss2;
        }

        /// <summary>
        /// Spot layouts are in units of half the room size, with about ±0.6 spanning the room. A
        /// layout that has no case here, "open" included, leaves spots empty and places no cover.
        /// Ponds are added before cover, so the WaterAt checks below can see the new water.
        /// </summary>
        void DressArena(Room r, Vector2 c)
        {
            Arena arena;
            if (floorBoss == null || !Arenas.TryGetValue(floorBoss, out arena)) arena = Arenas["boss_bandit"];
            float halfW = r.rect.width * 0.5f, halfH = r.rect.height * 0.5f;
            var spots = new List<Vector2>();
            switch (arena.layout)
            {
                case "four":
                    foreach (Vector2 s in new[] { new Vector2(-0.44f, -0.4f), new Vector2(0.44f, -0.4f), new Vector2(-0.44f, 0.4f), new Vector2(0.44f, 0.4f) })
                        spots.Add(s);
                    break;
                case "ring":
                    for (int i = 0; i < 6; i++)
                    {
                        // Six points at 30°, 90°, 150° and so on, on an ellipse of 0.52 by 0.5
                        // half-extents.
                        float ang = (i * 60 + 30) * Mathf.Deg2Rad;
                        spots.Add(new Vector2(Mathf.Cos(ang) * 0.52f, Mathf.Sin(ang) * 0.5f));
                    }
                    break;
                case "rows":
                    foreach (float y in new[] { -0.42f, 0.42f })
                        foreach (float x in new[] { -0.5f, 0f, 0.5f }) spots.Add(new Vector2(x, y));
                    break;
                case "cross":
                    spots.Add(new Vector2(0f, 0.52f));
                    spots.Add(new Vector2(0f, -0.52f));
                    spots.Add(new Vector2(-0.55f, 0f));
                    spots.Add(new Vector2(0.55f, 0f));
                    break;
                case "wall":
                    foreach (float x in new[] { -0.52f, -0.36f, -0.2f, 0.2f, 0.36f, 0.52f })
                        spots.Add(new Vector2(x, rng.Range(-0.04f, 0.04f)));
                    break;
                case "diagonal":
                    {
                        // One coin flip mirrors the whole diagonal, including the two off-line
                        // spots.
                        float sign = rng.Chance(0.5f) ? 1 : -1;
                        foreach (float x in new[] { -0.5f, -0.25f, 0.25f, 0.5f }) spots.Add(new Vector2(x, x * sign * 0.8f));
                        spots.Add(new Vector2(-0.45f, 0.42f * sign));
                        spots.Add(new Vector2(0.45f, -0.42f * sign));
                        break;
                    }
                case "centre":
                    spots.Add(new Vector2(-0.14f, 0f));
                    spots.Add(new Vector2(0.14f, 0f));
                    spots.Add(new Vector2(-0.55f, -0.4f));
                    spots.Add(new Vector2(0.55f, 0.4f));
                    break;
                case "scatter":
                    // These spots draw from rng, so the rng values left for later steps depend on
                    // which layout was chosen.
                    for (int i = 0; i < 7; i++) spots.Add(new Vector2(rng.Range(-0.62f, 0.62f), rng.Range(-0.6f, 0.6f)));
                    break;
            }
            for (int i = 0; i < arena.pools; i++)
            {
                // Pools are spaced evenly by angle with ±25° of jitter. For example, 3 pools
                // centre near 0°, 120° and 240°.
                float ang = (i * 360f / arena.pools + rng.Range(-25f, 25f)) * Mathf.Deg2Rad;
                // Only the "open" layout pulls its pools to a random 25 to 60% of the half-extent.
                // All other layouts put them at 68%.
                float spread = arena.layout == "open" ? rng.Range(0.25f, 0.6f) : 0.68f;
                Pond(r, c + new Vector2(Mathf.Cos(ang) * halfW * spread, Mathf.Sin(ang) * halfH * spread), rng.Range(2, 5), rng.Range(2, 4));
            }
            int coverAt = 0;
            foreach (Vector2 s in spots)
            {
                Vector2 p = c + new Vector2(s.x * halfW, s.y * halfH);
                // Spots within 2.2 units of the centre are dropped, except in the "centre" layout.
                // For example, with halfW 8, the ±0.14 spots land 1.12 units out and would
                // otherwise be rejected.
                if ((p - c).magnitude >= 2.2f || arena.layout == "centre")
                    if (FreeSpot(r, p, 1.5f, false, 1.4f) && !WaterAt(p)) AddProp(arena.cover[coverAt++ % arena.cover.Length], p);
            }
            if (arena.edge != null)
                for (int i = 0; i < 8; i++)
                {
                    if (rng.Chance(0.3f)) continue;
                    float ang = (i * 45f + rng.Range(-12f, 12f)) * Mathf.Deg2Rad;
                    Vector2 p = c + new Vector2(Mathf.Cos(ang) * halfW * 0.86f, Mathf.Sin(ang) * halfH * 0.84f);
                    if (FreeSpot(r, p, 1.2f, false, 1.4f) && !NearDoor(r, p, 3f) && !WaterAt(p)) AddProp(arena.edge, p);
                }
        }

        /// <summary>
        /// Uses a box test, not a circle test: true when a water hazard lies within 0.9 on both
        /// axes. It scans the whole hazard list on every call.
        /// </summary>
        bool WaterAt(Vector2 p)
        {
            foreach (Hazard h in hazards)
                if (h.kind == HazardKind.Water && Mathf.Abs(h.pos.x - p.x) < 0.9f && Mathf.Abs(h.pos.y - p.y) < 0.9f) return true;
            return false;
        }

        /// <summary>
        /// Lays out a grid of w0 by h0 cells, one water hazard per accepted cell. Each corner cell
        /// is dropped at chance 0.6. Cells are also skipped when they are near doors, on props or
        /// rails, within 2.5 of the room centre, or not on a Floor tile.
        /// </summary>
        void Pond(Room r, Vector2 at, int w0, int h0)
        {
            // Flooring and adding 0.5 puts every cell on a tile centre. For example, at (10.3,
            // 7.8) with w0 3 and h0 2, origin is (8.5, 6.5), and the cells run from x 8.5 to 10.5
            // and from y 6.5 to 7.5.
            Vector2 origin = new Vector2(Mathf.Floor(at.x - w0 * 0.5f) + 0.5f, Mathf.Floor(at.y - h0 * 0.5f) + 0.5f);
            for (int x = 0; x < w0; x++)
                for (int y = 0; y < h0; y++)
                {
                    bool corner = (x == 0 || x == w0 - 1) && (y == 0 || y == h0 - 1);
                    if (corner && rng.Chance(0.6f)) continue;
                    Vector2 p = origin + new Vector2(x, y);
                    if (!r.Contains(p, 1f) || NearDoor(r, p, 2.4f) || PropAt(p, 0.4f) != null || OnRails(p, 0.5f, 0.5f)) continue;
                    if ((p - r.Center).magnitude < 2.5f || map.Get(Mathf.FloorToInt(p.x), Mathf.FloorToInt(p.y)) != Tile.Floor) continue;
                    bool taken = false;
                    foreach (Hazard h in hazards)
                        if (h.kind == HazardKind.Water && (h.pos - p).sqrMagnitude < 0.1f) taken = true;
                    if (!taken) hazards.Add(new Hazard { id = NewId(), kind = HazardKind.Water, pos = p, r = 0.5f });
                }
        }

        public bool Arriving => arrival != null;

        /// <summary>
        /// 1.7 seconds plus one second per 24 characters. For example, a 48-character line is shown
        /// for 3.7 seconds.
        /// </summary>
        static float ArrivalRead(string line) { return 1.7f + line.Length / 24f; }

        /// <summary>
        /// The path runs from (42.5, 5.25) to the road, then up the road with one point every 3
        /// units from y 9, then to the side of the sheriff lot. len is the total path length, and
        /// read is 1.3 plus the reading time of every line.
        /// </summary>
        void StartArrival()
        {
            var path = new List<Vector2> { new Vector2(42.5f, 5.25f), new Vector2(Town.RoadX(5.25f) - 0.6f, 5.25f) };
            Town.Lot lot = Town.LotOf("sheriff");
            float stop = lot.feet - 3.4f;
            for (float y = 9f; y < stop - 1.5f; y += 3f) path.Add(new Vector2(Town.RoadX(y) + 0.5f, y));
            path.Add(new Vector2(Town.RoadX(stop) + 0.8f, stop));
            path.Add(new Vector2(lot.x - lot.hw - 0.2f, lot.feet - 2.6f));
            float len = 0f, read = 1.3f;
            for (int i = 1; i < path.Count; i++) len += (path[i] - path[i - 1]).magnitude;
            foreach (string line in ArrivalLines) read += ArrivalRead(line);
            // at starts at 1 because the player is placed on path[0] just below.
            arrival = new Arrival { path = path.ToArray(), at = 1, len = len, read = read, from = path[0] };
            // Scales move input so the walk lasts about as long as the narration. For example, len
            // 60, read 20 and speed 1 give 60/20/5 = 0.6, inside the 0.5 to 0.8 clamp.
            arrival.pace = Mathf.Clamp(len / read / (5f * Mathf.Max(0.5f, player.st.speed)), 0.5f, 0.8f);
            player.pos = arrival.last = path[0];
            player.vel = Vector2.zero;
            player.rollT = 0f;
        }

        /// <summary>
        /// A skip (cut) snaps the player near the final waypoint, refreshes curRoom, sets a 0.7 s
        /// town-warp cooldown and emits a Warp event. Both endings mark Town.Arrived and emit an
        /// empty Narrate event.
        /// </summary>
        void EndArrival(bool cut)
        {
            Arrival a = arrival;
            arrival = null;
            if (cut)
            {
                player.pos = ClosestFree(a.path[a.path.Length - 1], 0.35f);
                player.vel = Vector2.zero;
                player.rollT = 0f;
                curRoom = map.RoomAt(player.pos);
                townWarpCd = 0.7f;
                Emit(Ev.Warp, player.pos, default, 1f, "arrival");
                DogToHeel();
            }
            Town.Arrived = true;
            Emit(Ev.Narrate, player.pos, default, 0f, "");
        }

        void UpdateArrival(InputState inp)
        {
            Arrival a = arrival;
            if (!a.begun)
            {
                a.begun = true;
                DogToHeel();
            }
            a.t += DT;
            // Skip input counts only after the first second of the arrival.
            if (a.t > 1f && (inp.interact || inp.dodge))
            {
                EndArrival(true);
                return;
            }
            // One correction at the first second compares the measured speed (walked/t) with the
            // speed still needed. For example, with pace 0.6, len 60, read 20 and 3 units walked
            // in 1 s, it works out 57/17.8 ≈ 3.2, then 3.2/3 ≈ 1.07, so the new pace is ≈ 0.64.
            if (!a.paced && a.t >= 1f)
            {
                a.paced = true;
                float walked = (player.pos - a.from).magnitude;
                if (walked > 0.5f)
                    a.pace = Mathf.Clamp(a.pace * ((a.len - walked) / Mathf.Max(1f, a.read - a.t - 1.2f)) / (walked / a.t), 0.4f, 0.85f);
            }
            a.lineT -= DT;
            // When the current line's time runs out, the next line is emitted with its reading
            // time as the duration. This stops at the last line.
            if (a.lineT <= 0f && a.line < ArrivalLines.Length - 1)
            {
                a.line++;
                a.lineT = ArrivalRead(ArrivalLines[a.line]);
                Emit(Ev.Narrate, player.pos, default, a.lineT, ArrivalLines[a.line]);
            }
            // Moving less than 0.02 units per step while waypoints remain counts as stuck. After
            // 1.5 s of that, the player is placed at the free spot nearest the next waypoint.
            if ((player.pos - a.last).sqrMagnitude < 0.0004f && a.at < a.path.Length)
            {
                a.stuck += DT;
                if (a.stuck > 1.5f)
                {
                    player.pos = ClosestFree(a.path[a.at], 0.35f);
                    a.stuck = 0f;
                }
            }
            else a.stuck = 0f;
            a.last = player.pos;
            // Ends only when every waypoint is reached and the last line's time has run out,
            // whichever comes later.
            if (a.at >= a.path.Length && a.line >= ArrivalLines.Length - 1 && a.lineT <= 0f) EndArrival(false);
        }

        /// <summary>
        /// Replaces the player's input during the arrival, and the real input is not used. Skipping
        /// every waypoint within 0.35 (sqrt 0.1225) keeps `to` non-zero before it is normalized.
        /// </summary>
        InputState ArrivalInput(InputState inp)
        {
            Arrival a = arrival;
            InputState fake = default;
            while (a.at < a.path.Length && (a.path[a.at] - player.pos).sqrMagnitude < 0.1225f) a.at++;
            if (a.at < a.path.Length)
            {
                Vector2 to = a.path[a.at] - player.pos;
                fake.move = to.normalized * a.pace;
                // Facing eases 12% per step toward the travel direction. Once the path is done, it
                // eases toward (0.75, 0.65).
                a.facing = Vector2.Lerp(a.facing, to.normalized, 0.12f).normalized;
            }
            else a.facing = Vector2.Lerp(a.facing, new Vector2(0.75f, 0.65f), 0.1f).normalized;
            // Aims 3 units along the facing, starting from a point half a unit above the player.
            fake.aim = player.pos + Vector2.up * 0.5f + a.facing * 3f;
            return fake;
        }

        /// <summary>
        /// Rebuilds both tile sets only when the hazard count has changed since the last rebuild.
        /// </summary>
        void WetSync()
        {
            if (wetCount == hazards.Count) return;
            wetCount = hazards.Count;
            wetTiles.Clear();
            deepTiles.Clear();
            foreach (Hazard h in hazards)
                if (h.kind == HazardKind.Water)
                {
                    // Uses the same row-major index as Wet and Deep. For example, with map.w 40, a
                    // hazard at (3.5, 2.2) gets tile 2*40 + 3 = 83.
                    int tile = Mathf.FloorToInt(h.pos.y) * map.w + Mathf.FloorToInt(h.pos.x);
                    wetTiles.Add(tile);
                    if (h.deep) deepTiles.Add(tile);
                }
        }

        public bool Wet(Vector2 q)
        {
            WetSync();
            return wetTiles.Contains(Mathf.FloorToInt(q.y) * map.w + Mathf.FloorToInt(q.x));
        }

        /// <summary>
        /// Every deep tile is also in wetTiles, because both sets are filled in the same pass.
        /// </summary>
        public bool Deep(Vector2 q)
        {
            WetSync();
            return deepTiles.Contains(Mathf.FloorToInt(q.y) * map.w + Mathf.FloorToInt(q.x));
        }

        public int curRoom;
        public float time;
        public float enemyTimeScale;
        public float slowT;
        public string killedBy;
        bool decoySwap;
        string acting, blastBy;
        string dmgKind;

        public bool floorDone;
        public bool playerDead;
        public bool victory;

        public Enemy boss;
        public Pickup nearItem;
        public string prompt;

        readonly HashSet<int> lockedDoors = new HashSet<int>();
        int nextId;
        public bool god;
        public bool oneShot;
        public SaveData floorSave;

        public const float CampTime = 1.5f;
        float campT;
        Npc campN;

        /// <summary>
        /// DifficultyName and DifficultyText each have three entries, matching the values 0 to 2.
        /// </summary>
        public const int Easy = 0, Normal = 1, Hard = 2;
        public static readonly string[] DifficultyName = { "SENSITIVE", "STRAIGHT", "MEAN" };
        public static readonly string[] DifficultyText =
        {
            "When this run was started, on this setting, in the older record:", "When this run was started, in the older record:", "When this run was started, on this setting, in the older record:",
        };

        public Dog dog;
        float lockedAt;
        Enemy dogLegs;

        const float EnterGrace = 0.3f;
        float sweepGold; int sweepRoom;

        public readonly HashSet<int> pits = new HashSet<int>();
        bool pitsOpen;

        static readonly HashSet<string> BlastProof = new() { "sanchez", "cindy", "wrangler_home" };
        static readonly HashSet<string> StoneArt = new() { "corn_home", "priest_beat" };

        public readonly List<Enemy> enemies = new List<Enemy>();
        public readonly List<Bullet> bullets = new List<Bullet>();
        public readonly List<Prop> props = new List<Prop>();
        public readonly List<Pickup> pickups = new List<Pickup>();
        public readonly List<Chest> chests = new List<Chest>();
        public readonly List<Hazard> hazards = new List<Hazard>();
        public readonly List<Bomb> bombs = new List<Bomb>();
        public readonly List<Npc> npcs = new List<Npc>();
        public readonly List<Rider> riders = new List<Rider>();
        public readonly List<SimEvent> events = new List<SimEvent>();
    }
}
