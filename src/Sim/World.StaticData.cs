/*
 * Fills the static lookup tables of the World partial class once, in its static constructor. The
 * tables cover boss arenas and phase kits, scripted dialogue for the town and its trails, rosters
 * of townsfolk, clutter per lot and loose clutter, decoration themes per biome, pit grids,
 * neighbour step offsets and several sets of prop names. Each keyed table is built in a local
 * collection and only then assigned to its static member. Nothing in this file changes a table
 * after that assignment, and the data is shared by every World instance.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Rogue.Sim
{
    public partial class World
    {
        /// <summary>
        /// Runs once, before the first World instance is created or any static member of World is
        /// used, so every table below is ready by then. Every assignment here goes to a static
        /// member, because a static constructor cannot reach instance state. If any step throws,
        /// such as a repeated key passed to Dictionary.Add, the runtime wraps it in
        /// TypeInitializationException and every later use of World fails with that same exception.
        /// </summary>
        static World()
        {
            // Arena table keyed by boss name. Entries go in through Add, so a repeated key throws
            // instead of overwriting an earlier one. Each entry passes a RoomShape, a layout word
            // (four, ring, open, rows, scatter, cross, wall, centre or diagonal), the result of K
            // over one or more prop names, a second prop name that is null for ten of the twenty
            // bosses, and a float.
            Dictionary<string, World.Arena> arenas = new Dictionary<string, World.Arena>();
            arenas.Add("boss_bandit", new World.Arena(RoomShape.Round, "four", K("rock"), "cactus", 0.0f));
            arenas.Add("boss_prophet", new World.Arena(RoomShape.Chamfer, "ring", K("rock", "rockpile"), "deadtree", 0.0f));
            arenas.Add("boss_tutor", new World.Arena(RoomShape.Round, "four", K("crate"), null, 0.0f));
            arenas.Add("boss_voss", new World.Arena(RoomShape.Rect, "open", K("crate"), null, 0.0f));
            arenas.Add("boss_marshal", new World.Arena(RoomShape.Rect, "rows", K("crate", "barrel"), null, 0.0f));
            arenas.Add("boss_dentist", new World.Arena(RoomShape.Chamfer, "scatter", K("table"), null, 0.0f));
            arenas.Add("boss_bear", new World.Arena(RoomShape.Cave, "scatter", K("stump", "bush", "rock"), "pine", 0.0f));
            arenas.Add("boss_trapper", new World.Arena(RoomShape.Round, "cross", K("stump", "crate"), "bush", 0.0f));
            arenas.Add("boss_colonel", new World.Arena(RoomShape.Rect, "wall", K("hay", "haystack"), null, 0.0f));
            arenas.Add("boss_lady", new World.Arena(RoomShape.Chamfer, "centre", K("table", "barrel"), "cotton", 0.0f));
            arenas.Add("boss_baron", new World.Arena(RoomShape.Rect, "diagonal", K("crate", "barrel"), null, 0.0f));
            arenas.Add("boss_chief", new World.Arena(RoomShape.Chamfer, "ring", K("barrel", "crate"), "lanternpost", 0.0f));
            arenas.Add("boss_miner", new World.Arena(RoomShape.Cave, "scatter", K("rock", "rockpile", "crate"), null, 0.0f));
            arenas.Add("boss_powder", new World.Arena(RoomShape.Round, "cross", K("tnt", "crate"), null, 0.0f));
            arenas.Add("boss_rustler", new World.Arena(RoomShape.Chamfer, "diagonal", K("wagon", "hay"), "cactus", 0.0f));
            arenas.Add("boss_bison", new World.Arena(RoomShape.Round, "open", K("rock"), "deadtree", 0.0f));
            // This entry passes 2 as its last value and the next entry passes 4. The other
            // eighteen arenas all pass 0.
            arenas.Add("boss_madame", new World.Arena(RoomShape.Round, "four", K("stump", "barrel"), "bush", 2f));
            arenas.Add("boss_gator", new World.Arena(RoomShape.Cave, "open", K("stump"), "bush", 4f));
            arenas.Add("boss_general", new World.Arena(RoomShape.Rect, "rows", K("barrelrow", "crate"), null, 0.0f));
            arenas.Add("boss_sergeant", new World.Arena(RoomShape.Chamfer, "wall", K("crate", "barrel"), null, 0.0f));
            // Assigned only after all twenty adds succeed. The same twenty boss names appear in
            // the kit table below, where they are keyed by Brain values instead of strings.
            Arenas = arenas;

            // Five arrival lines, stored in the order written. Each line follows on from the one
            // before it, so changing their order changes what the lines say.
            ArrivalLines = new string[]
            {
                "A long road lies behind you, and at the end of it, this: Dusty Hollow.",
                "A handful of roofs and a row of staked lots. A new town, but one that means to grow.",
                "A place like this has more work than hands. Maybe this is where your luck turns.",
                "They say a gang rides these hills, and every one of them has a price on his head.",
                "Clear them out, and there might be a future in it. First things first: you need to see the sheriff.",
            };

            // Phase kits keyed by Brain, with three phases per boss. Two kits are written out in
            // full as BossPhase arrays. The other eighteen go through Kit, which receives three
            // phase names and one array of six ints.
            Dictionary<Brain, BossPhase[]> kits = new Dictionary<Brain, BossPhase[]>();
            // Each phase passes a name, a float and an int array. Here the float is 1.0 in all
            // three phases, and each phase lists a single named value.
            kits.Add(Brain.BossVoss, new BossPhase[]
                {
                    new BossPhase("Two Guns", 1.0f, new int[] { VLeftRight }),
                    new BossPhase("The Long Rifle", 1.0f, new int[] { VBuffalo }),
                    new BossPhase("Cold Steel", 1.0f, new int[] { VClose }),
                });
            // All three phases list the same two values. The float rises 1.0, 1.1, 1.2 from the
            // first phase to the last, which makes this the only kit in the file whose float
            // differs between phases.
            kits.Add(Brain.BossTutor, new BossPhase[]
                {
                    new BossPhase("Road Agent", 1.0f, new int[] { TutorShots, TutorRush }),
                    new BossPhase("Sore Loser", 1.1f, new int[] { TutorShots, TutorRush }),
                    new BossPhase("Last Two Bits", 1.2f, new int[] { TutorShots, TutorRush }),
                });
            // The six ints reach Kit in the order written. Some slots hold literal numbers instead
            // of named constants (0 here, and values such as 4, 6 and 50 further down), and they
            // are passed through exactly as they stand.
            kits.Add(Brain.BossBandit, Kit("The Gunfighter", "Short Fuse", "El Escorpión",
                new int[] { 0, Akimbo, BanditRoll, BanditSting, BanditBundle, BanditPinwheel }));
            kits.Add(Brain.BossProphet, Kit("The Sermon", "Fire and Brimstone", "Revelation",
                new int[] { Slam, FireLine, 4, Locusts, PillarFire, Parting }));
            kits.Add(Brain.BossMarshal, Kit("The Law", "The Posse", "Judge and Jury",
                new int[] { 6, Deadeye, Posse, Warrant, FanHammer, 50 }));
            kits.Add(Brain.BossDentist, Kit("A Friendly Game", "This Won't Hurt", "All In",
                new int[] { Knives, 5, DealCards, LaughingGas, PullTooth, AllIn }));
            kits.Add(Brain.BossBear, Kit("Hungry", "The Pack", "Old Scratch",
                new int[] { Maul, Pounce, 8, PineShake, Rampage, Earthshaker }));
            kits.Add(Brain.BossTrapper, Kit("Snares", "The Hunt", "Skinning Season",
                new int[] { Traps, Hatchets, WolfWhistle, ThrowNet, Ambush, LongRifle }));
            kits.Add(Brain.BossColonel, Kit("Southern Hospitality", "Burn It Down", "Last Stand",
                new int[] { Lunge, 9, SabreSweep, Hounds, TorchRing, TenPaces }));
            kits.Add(Brain.BossLady, Kit("Afternoon Tea", "The Help", "Mistress of the House",
                new int[] { 7, Teacups, TheHelp, ParasolSpin, Faint, RoseHedge }));
            kits.Add(Brain.BossBaron, Kit("Hired Guns", "Heavy Industry", "Everything Has a Price",
                new int[] { HiredGuns, 10, GoldRain, Express, RailSpikes, MarketCrash }));
            kits.Add(Brain.BossChief, Kit("By the Book", "The Whole Precinct", "Off the Books",
                new int[] { Truncheon, Wall, Rally, Dragnet, RiotVolley, WarningShots }));
            kits.Add(Brain.BossMiner, Kit("Company Man", "Cave-In", "Buried Alive",
                new int[] { 20, OreCart, 25, LanternSmash, Tunnel, StrikeVein }));
            kits.Add(Brain.BossPowder, Kit("Short Fuses", "The Whole Magazine", "Widow's Wake",
                new int[] { 1, PowderKeg, ChainBlast, PowderTrail, WidowsVeil, BigCharge }));
            kits.Add(Brain.BossRustler, Kit("Rope Trick", "Stampede", "King of Thieves",
                new int[] { Lasso, BrandingIron, Stampede, RideCircle, RopeSweep, DynamiteSteer }));
            kits.Add(Brain.BossBison, Kit("The Herd Bull", "Thunder", "White Fury",
                new int[] { 2, HornToss, TripleCharge, Thunder, HerdCall, DustCircuit }));
            // Three of this kit's six slots are literal numbers (3, 99, 100), the most of any kit
            // here. Marshal and Miner have two each.
            kits.Add(Brain.BossMadame, Kit("Gone Fishing", "Feeding Time", "The Catfish Widow",
                new int[] { FishHook, Gumbo, 3, 99, 100, MuddyWaves }));
            kits.Add(Brain.BossGator, Kit("Still Water", "The Nest", "Old Ironjaw",
                new int[] { TailSpin, Jaws, Submerge, DeathRoll, Leap, Wake }));
            kits.Add(Brain.BossGeneral, Kit("Artillery", "Firing Line", "No Quarter",
                new int[] { Cannonade, Grapeshot, FiringLine, BugleCharge, Cross, ChainShot }));
            kits.Add(Brain.BossSergeant, Kit("Colour Sergeant", "Fire for Effect", "Hold the Line",
                new int[] { 12, Bayonet, Grenades, Drill, Suppress, LastBelt }));
            // Assigned once all twenty kits are added. A Brain value with no entry has no kit
            // here, and reading one through the dictionary indexer throws KeyNotFoundException, so
            // a guarded lookup is needed for any Brain that might be absent.
            Kits = kits;

            // Eight rows of two strings each: a code string, then a display name. Every row must
            // keep that order and length, since the rows are plain string arrays with no names on
            // their fields.
            Hands = new string[][]
            {
                new[] { "CH:TV09", "Wes Hadley" }, new[] { "CH:TV10", "Harlan Whitlow" },
                new[] { "CH:TV11", "Gus Fenner" }, new[] { "CH:TV03", "Zeke Larkin" },
                new[] { "CH:TV17", "Olaf Lund" }, new[] { "CH:TV18", "Pete Sawyer" },
                new[] { "CH:TV20", "Caleb Dewey" }, new[] { "CH:TV24", "Mick Doolin" },
            };
            // Four more rows in the same code-then-name layout as Hands. They are kept in a
            // separate array instead of being added to Hands, so a pick from Hands can never
            // return one of these rows.
            HandsW = new string[][]
            {
                new[] { "CH:TV25", "Martha Bell" }, new[] { "CH:TV26", "Sarah Pruitt" },
                new[] { "CH:TV27", "Ada Whitlow" }, new[] { "CH:TV28", "Rosa Delgado" },
            };
            // Seven lines for the first office scene. Each line builds on the one before it: the
            // coin, then the pay, the town, the bounty rules, the trail stops and the walk out.
            // Reordering them breaks that sequence.
            OfficeLines = new string[]
            {
                "We haven't met. Amos Reed, sheriff of Dusty Hollow. And that there is Two-Bit Krell's lucky quarter: he bit every coin he ever stole. So you're the one who put him in the dirt. Every coach on the south road owes you.",
                "The county pays for that kind of work. Here's a paper dollar, and don't look at it like that. Paper's good anywhere in Dusty Hollow.",
                "Not that there's much of Dusty Hollow yet. A jail, a saloon and a chapel: that's the town. We're new, and there's more work to do here than there are hands to do it.",
                "Here's how the bounties go. Those posters on my wall are the worst men in the territory. Take one down, and that man will be waiting somewhere along your trail. I see to it he hears you're coming.",
                "The trail has five stops, each worse than the last. A man found at the first stop is worth one paper dollar. At the last, five. Bring him down, come back to this desk, and I count it out.",
                "Come home without him, and the poster's still yours to try again. Whichever way it goes, you come back to this office after every ride. I'll have more to show you than posters.",
                "Come on. I'll walk you down to the trail, and show you what there is of the town on the way.",
            };

            // Tour stops, each a tuple of a world position and the pairs of lot key and line
            // spoken there. All four stops share x = 80.6 and step down in y: 33.2, 21.2, 8.8,
            // 5.4. Most keys reuse lot names from LotJunk, but "trail" appears in neither LotJunk
            // nor NewHouse. The last pair's key is null, so any code reading the first item of a
            // pair has to allow null.
            Tour = new (Vector2, (string, string)[])[]
            {
                (new Vector2(80.6f, 33.2f), new (string, string)[]
                {
                    ("sheriff", "That's my office, the one with the bars in the window. Come by when you want work."),
                    ("saloon", "Across the way, the Lucky Dollar. Wanda Pierce pours, and half the riders in the territory drink at her tables. Buy the right one a drink and he might ride with you."),
                    ("church", "And the chapel at the top of the street. The Reverend buries what the trail sends back."),
                    ("doctor", "See the pegs and the twine up there? That's a doctor's surgery, the day somebody pays for it."),
                }),
                (new Vector2(80.6f, 21.2f), new (string, string)[]
                {
                    ("store", "Staked for a general store, this one. Right now a man rides two days for a box of cartridges and a sack of flour."),
                    ("gunsmith", "And a gunsmith across from it. I have the man. I have the lot. I don't have the lumber."),
                }),
                (new Vector2(80.6f, 8.8f), new (string, string)[]
                {
                    ("stable", "A livery here, a bank over there. On paper. Everything in this town is on paper, in a ledger on my desk."),
                }),
                (new Vector2(80.6f, 5.4f), new (string, string)[]
                {
                    ("trail", "And this is where the trail starts. Ride it far enough and you'll meet every wanted man in the territory."),
                    (null, "Good luck out there, stranger. Bring one in and come straight back to me. I'll pay you, and then I'll show you that ledger."),
                }),
            };

            // Lines for each newly built lot, with three lines under each of five keys: store,
            // doctor, gunsmith, stable and bank. Saloon, sheriff and church have clutter lists in
            // LotJunk but no entry here, so reading one of those through the indexer throws.
            // TryGetValue is needed wherever such a key can arrive.
            Dictionary<string, string[]> newHouse = new Dictionary<string, string[]>();
            newHouse.Add("store", new string[]
            {
                "There she is. Quill's General Store, built with your dollars and my nagging.",
                "Hollis Quill came out from Missouri with a wagon of nails and no place to sell them. Now he has a counter. He'll fit you out for the trail: spare keys to start with, more once his shelves fill.",
                "Go in and shake his hand. And when you've money again, the ledger's on my desk. His shelves don't stock themselves.",
            });
            newHouse.Add("doctor", new string[]
            {
                "Doc Pratt's surgery. Until last week he was pulling teeth off the tailgate of a wagon.",
                "Josiah Pratt, late of the Union Army. He's seen worse than you'll bring him, and he'll send you out harder to kill. Laudanum to begin with. The rest when the ledger says so.",
                "Go on in. Try not to bleed on his new floor.",
            });
            newHouse.Add("gunsmith", new string[]
            {
                "Kane & Sons, Gunsmiths. There are no sons. Ezra says the sign sells better that way.",
                "Ezra Kane can make any iron run smoother. He'll oil your action for a dollar today. Give him a forge worth the name and he'll do a deal more.",
                "Go and meet him. Keep your hands where he can see them. He's a nervous man around loaded strangers.",
            });
            newHouse.Add("stable", new string[]
            {
                "Ortega's Livery. Biggest roof in Dusty Hollow, and the horses got it before the people did. That tells you about this territory.",
                "Lupe Ortega knows horses the way I know liars. Your old nag is in there already, eating on credit. Lupe will hire you something faster, and better stock as the barn fills.",
                "Go say hello. Mind the grey mare. She bites lawmen, and I don't know her views on bounty hunters.",
            });
            newHouse.Add("bank", new string[]
            {
                "The First Bank of Dusty Hollow. A real vault and a real safe. It took two mule teams to get them up the south road.",
                "Thaddeus Grey runs it. He'll lend against a rider's prospects: a small loan now, more when his vault's worth robbing. Don't tell him I put it that way.",
                "Go introduce yourself. Count your fingers after the handshake.",
            });
            // Assigned after all five adds. The keys are lowercase and matched exactly under the
            // default string comparer, so "Store" would not find "store".
            NewHouse = newHouse;

            // Four lines for the ledger scene in spoken order. The five lots named in the second
            // line are the same five keys that NewHouse holds.
            LedgerLines = new string[]
            {
                "Back in one piece, or near enough. Good. Now sit down, I want to show you something.",
                "This is the town ledger. Every line in it is something Dusty Hollow needs and hasn't got: a store, a doctor, a gunsmith, a livery, a bank. I've had the lots staked since spring. What I haven't had is money.",
                "The county pays you in paper dollars. Put them against a line, and the carpenters start the same hour. Ride out, and by the time you're back it stands. One job at a time: I've only the one crew.",
                "You choose what gets built first. It's your money. Have a look.",
            };

            // Two lines, with the second carrying on directly from the first.
            SecondTrailLines = new string[]
            {
                "You rode the whole trail and came back breathing. In this county that makes you the first.",
                "There's a second road out of the desert. South, through the Lucky Strike Mine, and on to Fort Defiance. I kept it off your map until I knew you could finish one. It's on there now.",
            };

            // Four lines for the last briefing. Each refers back to the one before it, so they
            // must stay in this order.
            FinalLines = new string[]
            {
                "Sit down. This one isn't a poster. Every gang you ran to ground, on both trails, paid a cut to the same man. Harlan Voss. They call him the Deacon.",
                "You've cost him two trails' worth of income, and he knows whose town you sleep in. Word is he means to ride on Dusty Hollow himself and burn it, for the lesson.",
                "He won't come while you're here. He'll come when you're at the far end of a trail, tired, and the town thinks it's safe. So that's where we stop him: on the road, just outside town.",
                "I've drawn it on your map. Both trails end there now. And you won't stand alone. Anyone at Wanda's tables who has ridden with you will ride out when the day comes.",
            };
            // A fixed offset of 1.4 units left and 0.25 up. Vector2 is a struct, so each read of
            // this member gives a copy, and changing that copy leaves the stored value as it is.
            FollowOffset = new Vector2(-1.4f, 0.25f);

            // Created empty and given no entries in this file, so every key it will hold comes
            // from adds made somewhere else.
            allyDefs = new Dictionary<string, EnemyDef>();

            // Clutter names for each of eight lot keys. List lengths run from eleven for the
            // saloon down to five for the church. Names can repeat within a list; the saloon list
            // holds "jk_bottles" twice and "lit_glass" twice, so each of those makes up 2 of its
            // 11 entries.
            Dictionary<string, string[]> lotJunk = new Dictionary<string, string[]>();
            lotJunk.Add("saloon", new string[] { "jk_bottles", "jk_bottles", "jk_barrel", "jk_chair", "lit_glass", "lit_glass2", "lit_cards", "lit_stain", "lit_hat", "jk_cans", "lit_glass" });
            lotJunk.Add("sheriff", new string[] { "lit_casings", "lit_casings", "lit_paper_0", "lit_paper_1", "jk_cans", "lit_plank_2", "jk_chair", "lit_hat" });
            lotJunk.Add("store", new string[] { "jk_boxes", "jk_boxes2", "jk_crate", "jk_sack", "lit_paper_0", "lit_plank_0", "jk_barrel", "lit_straw", "jk_boxes2" });
            lotJunk.Add("stable", new string[] { "lit_dung", "lit_dung", "lit_straw", "lit_straw", "jk_wheel", "jk_pail", "lit_plank_1", "jk_barrel", "lit_straw" });
            lotJunk.Add("gunsmith", new string[] { "lit_casings", "lit_casings", "jk_crate", "jk_cans", "jk_boxes2", "lit_plank_2", "lit_ash", "lit_casings" });
            lotJunk.Add("doctor", new string[] { "jk_bottles", "lit_rag", "lit_rag2", "jk_pail", "lit_glass2", "lit_bones", "lit_rag2" });
            lotJunk.Add("bank", new string[] { "lit_paper_0", "lit_paper_1", "lit_casings", "lit_plank_2", "jk_boxes2", "lit_paper_1" });
            lotJunk.Add("church", new string[] { "lit_plank_0", "lit_paper_1", "lit_rag2", "jk_pail", "lit_plank_2" });
            LotJunk = lotJunk;

            // Thirty-one names that belong to no lot, and every one starts with either "lit_" or
            // "jk_". Six names are listed twice (lit_plank_0, lit_plank_1, lit_paper_0, lit_dung,
            // jk_crate, jk_boxes2). Each of those fills 2 of the 31 slots, while every other name
            // fills 1.
            AnyJunk = new string[] { "lit_plank_0", "lit_plank_1", "lit_plank_2", "lit_paper_0", "lit_paper_1", "lit_rag", "lit_rag2", "lit_dung", "lit_dung", "lit_glass", "lit_bones", "lit_ash", "lit_stain", "lit_casings", "lit_hat", "lit_straw", "jk_trash", "jk_cans", "jk_crate", "jk_barrel", "jk_wheel", "jk_pail", "jk_sack", "jk_boxes2", "lit_plank_0", "lit_paper_0", "jk_boxes", "jk_crate", "jk_boxes2", "lit_plank_1", "jk_bottles" };

            // Decoration themes for each of nine biomes: six for Desert, three for City and four
            // for each of the rest. Each Theme receives a name, an array of sets built from S over
            // P calls, and two string arrays. The fields clumps, open, rails and pools are set by
            // object initializer, which runs after the constructor. A theme that leaves a field
            // out keeps whatever Theme itself gives it. Where clumps is set, it is 1 or 3.
            Dictionary<Biome, World.Theme[]> themes = new Dictionary<Biome, World.Theme[]>();
            // The last Desert theme, "open", passes an empty Piece[0][] and sets open = 1f, the
            // highest open value in the file. Canyon has a theme built the same way, so any code
            // using these sets has to handle a theme with no sets at all.
            themes.Add(Rogue.Sim.Biome.Desert, new World.Theme[]
                {
                    new World.Theme("camp", new World.Piece[][]{S(P("campfire", 0f, 0f), P("tent", 0f, 1.6f), P("bedroll", 1.6f, -0.1f), P("crate", -1.6f, 0.2f))},
                        new string[] { "barrel", "crate" }, new string[] { "cactus", "scrub" }) { clumps = 1 },
                    new World.Theme("boneyard", new World.Piece[][]{S(P("ribcage", 0f, 0f), P("bones", 1.6f, -0.4f), P("cowskull", -1.4f, 0.3f)), S(P("gravecross", -1f, 0.2f), P("gravecross", 0f, 0.2f), P("gravecross", 1f, 0.2f))},
                        new string[] { "bones", "rock" }, new string[] { "deadtree", "scrub" }),
                    new World.Theme("rocks", new World.Piece[][]{S(P("mesa", 0f, 0.3f), P("boulder", 1.9f, -0.2f), P("rock", -1.7f, -0.4f))},
                        new string[] { "rock", "boulder" }, new string[] { "cactus", "barrelcactus" }) { clumps = 3 },
                    new World.Theme("ruin", new World.Piece[][]{S(P("adobe", 0f, 0.6f), P("adobe", 2f, 0.6f), P("crate", 0.6f, -0.6f)), S(P("watertower", 0f, 0.6f), P("barrel", 1.3f, -0.2f), P("trough", -1.7f, -0.2f))},
                        new string[] { "rock", "crate" }, new string[] { "cactus", "scrub" }) { clumps = 1 },
                    new World.Theme("wreck", new World.Piece[][]{S(P("wagon", 0f, 0f), P("wheel", 1.8f, -0.5f), P("crate", -1.7f, -0.3f), P("barrel", -1.7f, 0.6f))},
                        new string[] { "crate", "barrel" }, new string[] { "deadtree", "cactus" }) { clumps = 1 },
                    new World.Theme("open", new World.Piece[0][], new string[] { "rock" }, new string[] { "cactus", "scrub", "barrelcactus" }) { clumps = 1, open = 1f },
                });
            // The bunkroom theme sets open = 0.3f. Apart from the two "open" themes, only this one
            // and Fort's drill theme (0.4f) set open at all.
            themes.Add(Rogue.Sim.Biome.Town, new World.Theme[]
                {
                    new World.Theme("saloon", new World.Piece[][]{S(P("pokertable", -1.6f, 0f), P("pokertable", 1.6f, 0f), P("stool", 0f, -0.6f)), S(P("piano", -0.9f, 0.8f), P("pianist", -0.9f, 0.1f), P("dancer", 1.2f, 0.2f), P("dancer", 2.3f, 0.2f)), S(P("barcounter", 0f, 0.5f), P("stool", -1f, -0.3f), P("stool", 0f, -0.3f), P("stool", 1f, -0.3f))},
                        new string[] { "table", "stool" }, new string[] { "bottleshelf", "barrel" }) { clumps = 1 },
                    new World.Theme("storeroom", new World.Piece[][]{S(P("cratestack", -0.9f, 0.3f), P("cratestack", 0.9f, 0.3f), P("barrelrow", 0f, 1.2f)), S(P("barrelrow", -1f, 0.2f), P("barrelrow", 1f, 0.2f), P("crate", 0f, -0.7f))},
                        new string[] { "crate", "barrel" }, new string[] { "barrel", "cratestack" }) { clumps = 3 },
                    new World.Theme("lobby", new World.Piece[][]{S(P("bench", -1.9f, 0f), P("luggage", 0f, 0.1f), P("bench", 1.9f, 0f)), S(P("longtable", 0f, 0f), P("stool", -1.2f, -0.8f), P("stool", 1.2f, -0.8f))},
                        new string[] { "table", "luggage" }, new string[] { "bench", "luggage" }) { clumps = 1 },
                    new World.Theme("bunkroom", new World.Piece[][]{S(P("cot", -1.6f, 0.3f), P("cot", 0f, 0.3f), P("cot", 1.6f, 0.3f)), S(P("cot", -1f, 0.3f), P("cot", 1f, 0.3f), P("luggage", 0f, -0.7f))},
                        new string[] { "crate", "table" }, new string[] { "barrel", "bench" }) { clumps = 1, open = 0.3f },
                });
            themes.Add(Rogue.Sim.Biome.Forest, new World.Theme[]
                {
                    new World.Theme("grove", new World.Piece[][]{S(P("pine", -1.2f, 0.5f), P("pine", 0.9f, 0.9f), P("pine", 0f, -0.6f), P("fern", 1.6f, -0.3f)), S(P("birch", -0.8f, 0.4f), P("birch", 0.6f, 0.7f), P("bush", 0f, -0.4f), P("fern", -1.5f, -0.4f))},
                        new string[] { "bush", "fern", "stump" }, new string[] { "pine", "birch" }) { clumps = 3 },
                    new World.Theme("logging", new World.Piece[][]{S(P("fallentree", 0f, 0f), P("woodpile", 1.9f, 0.5f), P("stump", -1.8f, 0.4f), P("stump", -1.1f, -0.6f)), S(P("log", -0.8f, 0f), P("log", 0.9f, 0.3f), P("woodpile", 0f, 1.1f))},
                        new string[] { "stump", "log" }, new string[] { "pine", "fern" }),
                    new World.Theme("camp", new World.Piece[][]{S(P("campfire", 0f, 0f), P("tent", 0f, 1.6f), P("log", 0f, -1.1f), P("peltrack", 2f, 0.5f)), S(P("cabin", 0f, 1f), P("woodpile", 2.1f, 0.2f), P("peltrack", -2f, 0.2f))},
                        new string[] { "stump", "crate" }, new string[] { "pine", "bush" }) { clumps = 1 },
                    new World.Theme("rocks", new World.Piece[][]{S(P("boulder", 0f, 0f), P("rock", 1.5f, -0.3f), P("fern", -1.2f, 0.3f), P("birch", 0.9f, 0.9f))},
                        new string[] { "rock", "boulder" }, new string[] { "fern", "pine" }) { clumps = 3 },
                });
            // No Plantation theme sets rails or pools. Garden and yard leave clumps unset too.
            themes.Add(Rogue.Sim.Biome.Plantation, new World.Theme[]
                {
                    new World.Theme("garden", new World.Piece[][]{S(P("fountain", 0f, 0f), P("statue", -2.3f, 0.3f), P("statue", 2.3f, 0.3f)), S(P("hedge", -1f, 0f), P("hedge", 0f, 0f), P("hedge", 1f, 0f), P("statue", 0f, 1f))},
                        new string[] { "hedge", "magnolia" }, new string[] { "magnolia", "column" }),
                    new World.Theme("fields", new World.Piece[][]{S(P("cotton", -1.6f, 0.5f), P("cotton", -0.8f, 0.5f), P("cotton", 0f, 0.5f), P("cotton", 0.8f, 0.5f), P("cotton", 1.6f, 0.5f), P("cottonbale", 0f, -0.6f)), S(P("fence", -1f, 0f), P("fence", 0f, 0f), P("fence", 1f, 0f), P("cottonbale", 2.1f, 0.1f))},
                        new string[] { "cotton", "cottonbale" }, new string[] { "fence", "cotton" }) { clumps = 3 },
                    new World.Theme("yard", new World.Piece[][]{S(P("cart", 0f, 0f), P("haystack", 1.9f, 0.1f), P("barrel", -1.5f, -0.2f)), S(P("well", 0f, 0f), P("cottonbale", 1.6f, -0.2f), P("crate", -1.5f, -0.2f))},
                        new string[] { "hay", "crate" }, new string[] { "magnolia", "fence" }),
                    new World.Theme("hall", new World.Piece[][]{S(P("longtable", 0f, 0f), P("column", -2.4f, 0.6f), P("column", 2.4f, 0.6f))},
                        new string[] { "table" }, new string[] { "column", "statue" }) { clumps = 1 },
                });
            // The railyard theme here and the tracks theme under Mine are the only two themes that
            // set rails = true.
            themes.Add(Rogue.Sim.Biome.City, new World.Theme[]
                {
                    new World.Theme("railyard", new World.Piece[][]{S(P("boxcar", 0f, 0.6f), P("luggage", 2.4f, -0.2f), P("signal", -2.2f, 0.2f)), S(P("coalpile", -1f, 0.2f), P("coalpile", 0.7f, 0.4f), P("cratestack", 2.2f, 0.1f))},
                        new string[] { "crate", "barrel" }, new string[] { "signal", "lanternpost" }) { rails = true, clumps = 1 },
                    new World.Theme("street", new World.Piece[][]{S(P("newsstand", 0f, 0.2f), P("bench", 2f, 0f), P("lanternpost", -1.3f, 0.2f)), S(P("fountain", 0f, 0f), P("bench", -2f, 0f), P("bench", 2f, 0f))},
                        new string[] { "barrel", "luggage" }, new string[] { "lanternpost", "hydrant" }) { clumps = 1 },
                    new World.Theme("warehouse", new World.Piece[][]{S(P("cratestack", -0.9f, 0.2f), P("cratestack", 0.9f, 0.2f), P("barrelrow", 0f, 1.1f)), S(P("luggage", -1.2f, 0f), P("luggage", 0f, 0.1f), P("cratestack", 1.6f, 0.1f))},
                        new string[] { "crate", "cratestack" }, new string[] { "barrel", "hydrant" }) { clumps = 3 },
                });
            // Each Mine theme has one or two sets. Tracks and magazine hold a single set each,
            // while cavern and workings hold two.
            themes.Add(Rogue.Sim.Biome.Mine, new World.Theme[]
                {
                    new World.Theme("tracks", new World.Piece[][]{S(P("orepile", -1.7f, 1.3f), P("orepile", -0.8f, 1.5f), P("pickrack", 1.6f, 1.5f))},
                        new string[] { "orepile", "rock" }, new string[] { "beam", "lanternpost" }) { rails = true, clumps = 1 },
                    new World.Theme("cavern", new World.Piece[][]{S(P("stalagmite", -1f, 0.3f), P("stalagmite", 0.4f, 0.6f), P("rockpile", 1.9f, 0f)), S(P("rockpile", 0f, 0f), P("stalagmite", 1.7f, -0.3f), P("rock", -1.5f, -0.4f))},
                        new string[] { "rock", "stalagmite" }, new string[] { "stalagmite", "rock" }) { clumps = 3 },
                    new World.Theme("workings", new World.Piece[][]{S(P("toolbench", 0f, 0.5f), P("pickrack", 1.9f, 0.6f), P("cratestack", -1.9f, 0.3f)), S(P("liftcage", 0f, 0.9f), P("cratestack", 1.8f, 0.1f), P("lanternpost", -1.4f, 0.2f))},
                        new string[] { "crate", "orepile" }, new string[] { "beam", "lanternpost" }),
                    new World.Theme("magazine", new World.Piece[][]{S(P("powderkeg", -0.8f, 0.2f), P("powderkeg", 0f, 0.4f), P("powderkeg", 0.8f, 0.2f), P("cratestack", 0f, 1.3f))},
                        new string[] { "crate", "powderkeg" }, new string[] { "beam", "lanternpost" }) { clumps = 1 },
                });
            // Canyon's last theme repeats the empty-set pattern of Desert's "open" theme, with
            // "boulder" as its one name in the first string array.
            themes.Add(Rogue.Sim.Biome.Canyon, new World.Theme[]
                {
                    new World.Theme("pen", new World.Piece[][]{S(P("ropefence", -1.5f, 1.2f), P("ropefence", -0.5f, 1.2f), P("ropefence", 0.5f, 1.2f), P("ropefence", 1.5f, 1.2f), P("cow", -0.8f, 0.2f), P("cow", 0.9f, 0.4f)), S(P("cow", -1.2f, 0f), P("cow", 0.2f, 0.5f), P("cow", 1.4f, -0.2f), P("trough", 0f, -1.1f))},
                        new string[] { "cow", "hay" }, new string[] { "ropefence", "scrub" }),
                    new World.Theme("camp", new World.Piece[][]{S(P("brandfire", 0f, 0f), P("tent", 0.2f, 1.6f), P("barrel", -1.5f, 0.3f), P("bedroll", 1.6f, -0.2f))},
                        new string[] { "crate", "barrel" }, new string[] { "cactus", "scrub" }) { clumps = 1 },
                    new World.Theme("hoodoos", new World.Piece[][]{S(P("hoodoo", -0.9f, 0.5f), P("hoodoo", 0.8f, 0.2f), P("boulder", 0f, -0.7f)), S(P("rockarch", 0f, 0.6f), P("boulder", 2.3f, -0.2f), P("scrub", -2f, -0.3f))},
                        new string[] { "boulder", "rock" }, new string[] { "cactus", "scrub" }) { clumps = 3 },
                    new World.Theme("open", new World.Piece[0][], new string[] { "boulder" }, new string[] { "cactus", "scrub", "cowskull" }) { clumps = 1, open = 1f },
                });
            // Bayou is the only biome whose themes set pools: 4 for swamp, 1 each for fishcamp and
            // moonshine, and 2 for grove.
            themes.Add(Rogue.Sim.Biome.Bayou, new World.Theme[]
                {
                    new World.Theme("swamp", new World.Piece[][]{S(P("mangrove", -1f, 0.6f), P("mangrove", 1.1f, 0.3f), P("reeds", 0f, -0.6f)), S(P("cypress", 0f, 0.4f), P("reeds", 1.3f, -0.3f), P("reeds", -1.2f, -0.4f))},
                        new string[] { "reeds", "lilypads" }, new string[] { "cypress", "reeds" }) { pools = 4, clumps = 3 },
                    new World.Theme("fishcamp", new World.Piece[][]{S(P("shack", 0f, 0.6f), P("fishrack", 2.1f, 0.2f), P("crabtrap", -1.7f, -0.2f), P("canoe", 0.3f, -1.1f)), S(P("fishrack", -1f, 0.3f), P("fishrack", 0.9f, 0.3f), P("barrel", 0f, -0.6f))},
                        new string[] { "crabtrap", "barrel" }, new string[] { "lanternpost", "reeds" }) { pools = 1, clumps = 1 },
                    new World.Theme("moonshine", new World.Piece[][]{S(P("still", 0f, 0.3f), P("barrelrow", 1.8f, 0.1f), P("crate", -1.5f, -0.1f), P("lanternpost", -1.2f, 0.9f))},
                        new string[] { "barrel", "crate" }, new string[] { "cypress", "lanternpost" }) { pools = 1, clumps = 1 },
                    new World.Theme("grove", new World.Piece[][]{S(P("cypress", -1.1f, 0.5f), P("cypress", 1f, 0.7f), P("log", 0f, -0.5f), P("fern", 1.7f, -0.4f))},
                        new string[] { "stump", "fern" }, new string[] { "cypress", "mangrove" }) { pools = 2, clumps = 3 },
                });
            // The drill theme sets open = 0.4f. Battery is the only Fort theme that leaves clumps
            // unset.
            themes.Add(Rogue.Sim.Biome.Fort, new World.Theme[]
                {
                    new World.Theme("tents", new World.Piece[][]{S(P("tentarmy", -1.1f, 0.4f), P("tentarmy", 1.1f, 0.4f), P("flagpole", 0f, -0.8f)), S(P("tentarmy", -1.1f, 0f), P("tentarmy", 1.1f, 0f), P("campfire", 0f, -1.2f))},
                        new string[] { "crate", "barrel" }, new string[] { "riflerack", "barrel" }) { clumps = 1 },
                    new World.Theme("battery", new World.Piece[][]{S(P("sandbags", -0.8f, 0f), P("sandbags", 0.8f, 0f), P("cannon", 0f, 1f), P("cannonballs", 1.7f, 1.1f)), S(P("cannon", -1f, 0.4f), P("cannon", 1f, 0.4f), P("cannonballs", 0f, -0.4f), P("ammocrate", 2.2f, 0.2f))},
                        new string[] { "sandbags", "cannonballs" }, new string[] { "palisade", "barrel" }),
                    new World.Theme("drill", new World.Piece[][]{S(P("dummy", -1.4f, 0.3f), P("dummy", 0f, 0.3f), P("dummy", 1.4f, 0.3f)), S(P("flagpole", 0f, 0.2f), P("riflerack", -1.7f, 0.5f), P("riflerack", 1.7f, 0.5f))},
                        new string[] { "hay", "dummy" }, new string[] { "riflerack", "palisade" }) { clumps = 1, open = 0.4f },
                    new World.Theme("stores", new World.Piece[][]{S(P("cratestack", -0.9f, 0.2f), P("ammocrate", 0.8f, 0.1f), P("barrelrow", 0f, 1.1f)), S(P("watchtower", 0f, 0.9f), P("cratestack", 1.9f, 0.1f), P("haystack", -1.9f, 0.1f))},
                        new string[] { "crate", "ammocrate" }, new string[] { "palisade", "barrel" }) { clumps = 3 },
                });
            // A biome missing from this dictionary has no themes, and reading it through the
            // indexer throws KeyNotFoundException.
            Themes = themes;

            // Eight character grids of two or three rows, each row 2 to 4 characters long. Within
            // any one grid every row has the same length, so the length of the first row gives the
            // width of the whole grid. Five of the eight grids include '.' cells among the '#'
            // cells.
            PitShapes = new string[][]
            {
                new[] { "###", "###" }, new[] { "##", "##", "##" }, new[] { "####", "####" },
                new[] { "####", ".###" }, new[] { "###.", "####" }, new[] { "##.", "###", "###" },
                new[] { ".##", "###", "##." }, new[] { "###", "###", ".##" },
            };

            // Four values in rising order, ending at 1: 0.36, 0.48, 0.64 and 1 at indices 0 to 3.
            NavR = new[] { 0.36f, 0.48f, 0.64f, 1f };
            // NavDx and NavDy are read as pairs by index. Indices 0 to 3 give the four straight
            // steps (1,0), (-1,0), (0,1), (0,-1), and indices 4 to 7 give the diagonals (1,1),
            // (1,-1), (-1,1), (-1,-1). Both arrays must keep eight entries in this matching order,
            // or the pair at an index stops being a one-cell step. A loop over indices 0 to 3
            // alone covers only the straight steps.
            NavDx = new[] { 1, -1, 0, 0, 1, 1, -1, -1 };
            NavDy = new[] { 0, 0, 1, -1, 1, -1, 1, -1 };

            // A HashSet, so a name repeated in the initializer would be dropped without error,
            // because Add just returns false. The Dictionary.Add calls above throw on a repeat
            // instead. Membership uses exact, case-sensitive matching under the default string
            // comparer.
            OneOff = new HashSet<string>
            {
                "lanternpost", "streetlamp", "lamp", "signpost", "well", "flagpole", "signal",
                "hydrant", "newsstand", "fountain", "watertower", "wantedboard", "campfire",
                "brandfire", "liftcage", "piano", "watchtower", "still", "toolbench",
            };

            // Five lines with no order between them; each one stands alone.
            KeeperLines = new string[]
            {
                "You asked for this!",
                "I warned you, mister!",
                "Nobody robs Barnaby Quill!",
                "That was imported glass!",
                "Get out of my store!",
            };

            // Six rows in the same code-then-name layout as Hands, held in a separate array.
            Builders = new string[][]
            {
                new[] { "CH:TV12", "Sven Halvorsen" }, new[] { "CH:TV16", "Dutch Brandt" },
                new[] { "CH:TV34", "Tobias Reck" }, new[] { "CH:TV39", "Josiah Plumb" },
                new[] { "CH:TV41", "Angus Baird" }, new[] { "CH:TV43", "Lem Cutter" },
            };

            // Both components are NaN, and NaN compares unequal to every float, itself included.
            // Unity's == on Vector2 tests how small the difference between the two vectors is, and
            // that test fails whenever NaN is involved, so v == Nowhere is false even when v was
            // copied from Nowhere. To detect this value, check a component with float.IsNaN.
            Nowhere = new Vector2(float.NaN, float.NaN);

            // Six rows of four strings: a code, a name, one line of speech and a tag, which is
            // "chat", "drink" or "chatdrink" here. Walkers has only three strings per row, so
            // index 3 exists only in these rows.
            Regulars = new string[][]
            {
                new[] { "CH:TV47", "Lucius Vane", "Sit in for a hand, stranger? No? Then stop reading my cards over my shoulder.", "chat" },
                new[] { "CH:TV33", "Hank Dewey", "I'm not drunk. I'm resting my eyes with my mouth open.", "drink" },
                new[] { "CH:TV51", "Virgil Stokes", "Tell Wanda I paid. I didn't. Tell her anyway.", "drink" },
                new[] { "CH:TV40", "Shamus Clancy", "My brother Fergus says I drink too much. My brother Fergus is out there in the street, sober and wrong.", "chatdrink" },
                new[] { "CH:TV46", "Cyrus Pike", "Struck silver in '79. Spent it in here by '80. Best year of my life.", "drink" },
                new[] { "CH:TV42", "Reuben Slade", "I'm a cattle buyer. That's what it says on my card. Don't ask to see the card.", "chat" },
            };

            // Seven rows of code, name and line. Reading index 3 of any of these rows throws
            // IndexOutOfRangeException.
            Walkers = new string[][]
            {
                new[] { "CH:TV23", "Lemuel Short", "Can't stop. The bank shuts at four and my wife opens at five." },
                new[] { "CH:TV06", "Dutch Vogel", "Store, saloon, store, saloon. A man needs a routine." },
                new[] { "CH:TV13", "Isaiah Crane", "I owe the doctor, the doctor owes the bank, the bank owes nobody. I am walking the long way round all three." },
                new[] { "CH:TV15", "Porter Hobbs", "Looking for the sheriff. Not urgently. My mule can stay stolen till after dinner." },
                new[] { "CH:TV14", "Angus Rule", "Every door in this town sticks. I have tried them all twice today." },
                new[] { "CH:TV29", "Clara Finch", "Thread from the store, a word with the Reverend, and something for Walter's nerves. In that order." },
                new[] { "CH:TV30", "Hattie Moss", "I came in on the stage for one night. That was in March." },
            };

            // Posse lines keyed by short lowercase names, with eight keys and one line each. As
            // with the other dictionaries, a repeated key would throw during static
            // initialization.
            Dictionary<string, string> possePit = new Dictionary<string, string>();
            possePit.Add("poncho", "Heard there was a fire planned for Dusty Hollow. Thought I'd come and stand in the way.");
            possePit.Add("jim", "I have a tab at the Lucky Dollar I mean to keep running. Deal me in.");
            possePit.Add("sadie", "I buried a husband in that town. Nobody burns the ground he lies in.");
            possePit.Add("doc", "Somebody will need sewing up before this is over. I mean to see that it's him.");
            possePit.Add("burt", "I laid the rails that brought half that town in. He doesn't get to send it back.");
            possePit.Add("crane", "Reed asked for a rifle on this road. He's getting the best one in the territory.");
            possePit.Add("mike", "I brought everything I had left. Stand well back from me, friend.");
            possePit.Add("tracker", "Ash found his trail two days ago. We've been waiting for you to catch up.");
            PosseLines = possePit;

            // Read together with DifficultyText by index 0 to 2, so both arrays must stay the same
            // length and in the same order. The text at index 1 is an empty string, not null.
            DifficultyName = new string[] { "EASY", "NORMAL", "HARD" };
            DifficultyText = new string[]
            {
                "Enemies have 25% less health, their bullets fly 12% slower, and you start with one more heart.",
                "",
                "Enemies have 25% more health, their bullets fly 10% faster, and every wave brings one more gun.",
            };

            // Matching is exact, which is why "bottleshelf" and "bottleshelf_broken" are both
            // listed: one name never matches the other. This set also shares "campfire",
            // "brandfire" and "wantedboard" with OneOff. The sets are separate, and being in one
            // says nothing about the other.
            BlastProof = new HashSet<string>
            {
                "shopcounter", "shopbarrel", "shopsacks", "shopcrates", "wares", "anvil",
                "forge", "montetable", "gallerystand", "farotable", "chucklucks", "cot",
                "medtable", "coffin", "rocker", "easel", "bedroll", "wantedboard",
                "barcounter", "bottleshelf", "bottleshelf_broken", "dancer", "pianist",
                "cow", "campfire", "brandfire", "front", "stilthouse", "jetty", "lilypads",
                "sluice",
            };

            // Twelve names. "fountain" and "well" also appear in OneOff, and "barrelcactus" is the
            // only cactus name in this set.
            StoneArt = new HashSet<string>
            {
                "rock", "rockpile", "boulder", "stalagmite", "orepile", "coalpile", "column",
                "statue", "fountain", "well", "cannonballs", "barrelcactus",
            };
        }
    }
}
