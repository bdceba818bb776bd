/*
 * Keeps the town's state in static fields and runs its economy between rides. Paper dollars
 * (Papers) buy one service per building, and they also pay to raise or grow buildings through the
 * sheriff's ledger. Invest takes the money and records a single job in Work, and a later
 * FinishWork call completes that job. PlanFor, CanInvest and CheapestLine read Built, Tier and
 * NewBuilt to work out what each building offers next. RollOffers draws boss bounties from the
 * biomes in Content, and SettleBounty carries an unfinished bounty into the next visit. Quest
 * ranks the next goal from these flags, while Greeting, the dialogue tables and the lot and road
 * geometry feed the town's scenes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rogue.Sim
{
    /// <summary>
    /// Static, so every field is one copy shared by the whole game; ResetGrowth and GrandfatherAll
    /// are the bulk resets of building state shown here.
    /// </summary>
    public static class Town
    {
        /// <summary>
        /// Paper dollars, the town's currency. BuyService and Invest each check it against a cost
        /// and subtract only when the purchase goes through, so neither drives it negative from a
        /// non-negative start.
        /// </summary>
        public static int Papers;

        /// <summary>
        /// Service spending summed per building id and written by BuyService; Spent reads a missing
        /// entry as 0.
        /// </summary>
        public static readonly Dictionary<string, int> Level = new Dictionary<string, int>();
        /// <summary>
        /// Death count per cause, filled by RecordDeath.
        /// </summary>
        public static readonly Dictionary<string, int> Deaths = new Dictionary<string, int>();
        // One service per building, buyable once
        public static readonly HashSet<string> Bought = new HashSet<string>();
        /// <summary>
        /// The boss names on the board now, at most three; each RollOffers call replaces them.
        /// </summary>
        public static readonly List<string> Offers = new List<string>();
        // Bosses offered lately, so a roll does not name the same men again
        public static readonly List<string> LastOffers = new List<string>();
        /// <summary>
        /// SettleBounty clears it when a ride finishes this same bounty and sets it when a ride
        /// leaves its bounty unfinished; RollOffers keeps it out of the pool.
        /// </summary>
        public static string Accepted;     // the boss on offer, if you took one
        public static bool KrellProof;
        public static bool Arrived;
        /// <summary>
        /// Until this is set, SheriffTask and Quest keep sending a first-time player to the
        /// sheriff.
        /// </summary>
        public static bool SheriffMet;     // has spoken to him
        public static bool SheriffPaid;
        /// <summary>
        /// Directions to the sheriff's office as told by each other building's owner, keyed by
        /// building id; the sheriff has no entry.
        /// </summary>
        public static readonly Dictionary<string, string> WayToSheriff = new Dictionary<string, string> {
            { "saloon",   "The sheriff? Honey, look out my front door. The office straight across the street, the one with the star on it. Go see Amos first, then come back thirsty." },
            { "gunsmith", "Sheriff's office? Next building up the street, same side as me, across from the Lucky Dollar. I don't open the case for a man Reed hasn't laid eyes on." },
            { "store",    "You want the sheriff? Head up the street one building and cross over. If you're looking at the Lucky Dollar, turn around. I'll be open when you're done." },
            { "doctor",   "Sheriff Reed? Down the street, the far side, facing the saloon. You're walking and you're not bleeding, so I can wait. He'd rather not." },
            { "bank",     "The sheriff's office is two buildings up, on this same side, past the gunsmith's. Do see him first. The bank prefers to know its strangers." },
            { "church",   "Seeking the sheriff, my child? Straight down the street from my door, halfway to the trail, across from that saloon. Confess to him first. I keep longer hours." },
            { "stable",   "Sheriff Reed? Up the street past the store, then across, facing the Lucky Dollar. Nobody takes a horse out of here till he's had a look at them." }
        };
        public static string PendingBoss;
        public static int PendingReward;

        /// <summary>
        /// Threshold on the "runs" stat: below it, Greeting still uses the Again line, and once the
        /// stat reaches 3 a known owner falls through to the hero line or the hello.
        /// </summary>
        const int RidesToBeKnown = 3;

        /// <summary>
        /// Service id of the stable's free default horse. It costs 0, BuyService refuses it, and
        /// IsOn counts it as ridden whenever no other horse is bought.
        /// </summary>
        public const string Nag = "h_nag";
        /// <summary>
        /// True only on the first hunt and only until the sheriff has been spoken to.
        /// </summary>
        public static bool SheriffTask => FirstHunt && !SheriffMet;
        /// <summary>
        /// Within a building, the order of entries (the Nag aside) is the tier index that TierIndex
        /// and PlanFor use, so reordering changes what each tier unlocks. The number is the paper
        /// cost, and only the stable's entries carry a group.
        /// </summary>
        public static readonly List<Service> Services = new List<Service> {
            S("s_talk",   "saloon",   "Loose Talk",          "Every map is known",                               1),
            S("s_luck",   "saloon",   "Lucky Coin",          "Better finds",                                     2),
            S("s_hired",  "saloon",   "Hired Gun",           "Ride out with a Rare gun",                         3),
            S("g_oil",    "gunsmith", "Oiled Action",        "Reload 20% faster",                                1),
            S("g_hot",    "gunsmith", "Hot Loads",           "+25% damage",                                      2),
            S("g_rack",   "gunsmith", "Gun from the Rack",   "Ride out with an Epic gun",                        3),
            S("st_keys",  "store",    "Spare Keys",          "+2 keys",                                          1),
            S("st_powder","store",    "Powder Box",          "+4 dynamite",                                      2),
            S("st_rare",  "store",    "Rare Find",           "Ride out with a Rare charm",                       3),
            S("d_laud",   "doctor",   "Laudanum",            "+1 armor",                                         1),
            S("d_tonic",  "doctor",   "Tonic",               "+1 heart",                                         2),
            S("d_surgeon","doctor",   "Surgeon's Kit",       "+2 hearts",                                        3),
            S("b_loan",   "bank",     "Small Loan",          "+$50",                                             1),
            S("b_credit", "bank",     "Letter of Credit",    "+$120",                                            2),
            S("b_draft",  "bank",     "Bank Draft",          "+$200",                                            3),
            S("c_bless",  "church",   "Blessing",            "Heal 1 more heart between stops",                  1),
            S("c_water",  "church",   "Holy Water",          "+1 armor at every stop",                           2),
            S("c_rites",  "church",   "Last Rites",          "Survive one killing blow",                         3),
            S(Nag,        "stable",   "Old Nag",             "You start with no bonuses",                        0, "horse"),
            S("h_mustang","stable",   "Mustang",             "Start with a random active item",                  1, "horse"),
            S("h_appa",   "stable",   "Appaloosa",           "Start with a Rare gun and a Rare passive item",    2, "horse"),
            S("h_thor",   "stable",   "Thoroughbred",        "Start with an Epic gun and an Epic passive item",  3, "horse")
        };

        /// <summary>
        /// Paper dollars spent on a building so far; 0 when it has no entry.
        /// </summary>
        public static int Spent(string id) => Level.TryGetValue(id, out int n) ? n : 0;
        /// <summary>
        /// Collapses spending into level 0 or 1: a spend of 2 gives 0, and 3 or more gives 1.
        /// </summary>
        public static int Lvl(string id) => Spent(id) >= 3 ? 1 : 0;
        //By which horse you ride out on
        public static string Coat(ICollection<string> services) => services == null ? "dapple" : services.Contains("h_thor") ? "thoroughbred" : services.Contains("h_appa") ? "appaloosa" : services.Contains("h_mustang") ? "chestnut" : "dapple";
        /// <summary>
        /// The Nag has no purchase of its own: it reads as on exactly while no service sharing its
        /// group is in Bought. Every other service is on once bought.
        /// </summary>
        public static bool IsOn(Service s) => s.id == Nag ? !Services.Exists(o => o.group == s.group && Bought.Contains(o.id)) : Bought.Contains(s.id);
        /// <summary>
        /// Short builder for the Services table; g is the group, left null for every entry except
        /// the horses.
        /// </summary>
        static Service S(string id, string b, string n, string d, int c, string g = null) => new Service { id = id, building = b, name = n, desc = d, cost = c, group = g };

        /// <summary>
        /// Static description of a building: owner, sprite, action label, hello line, three effect
        /// lines in rising order, and lines aimed at particular heroes.
        /// </summary>
        public class Building
        {
            public string id, name, owner, ownerSprite, action, hello;
            /// <summary>
            /// This default array is replaced by the one B passes in.
            /// </summary>
            public string[] effect = new string[3];
            public int[] cost = { 4, 10 };
            /// <summary>
            /// The owner's line for each hero, keyed by hero id; Greeting reaches it only after the
            /// other choices fail.
            /// </summary>
            public Dictionary<string, string> toHero = new Dictionary<string, string>();
        }

        /// <summary>
        /// One purchasable perk: its id, the owning building's id, display name and text, optional
        /// group and paper cost.
        /// </summary>
        public class Service { public string id, building, name, desc, group; public int cost; }

        /// <summary>
        /// FindAll returns a new list, so PlanFor and TierIndex can strip the Nag from the result
        /// without touching Services.
        /// </summary>
        public static List<Service> ServicesOf(string building) => Services.FindAll(s => s.building == building);
        /// <summary>
        /// A service is buyable once its building stands and the building's tier has reached the
        /// service's index. For example, a saloon at tier 0 unlocks only Loose Talk (index 0), and
        /// at tier 1 Lucky Coin (index 1) opens too. DevMode unlocks everything, and the Nag needs
        /// only a built stable.
        /// </summary>
        public static bool Unlocked(Service s) => IsBuilt(s.building) && (Content.DevMode || s.id == Nag || !(TierOf(s.building) < TierIndex(s)));
        /// <summary>
        /// Position among the building's services with the Nag removed, so for the stable Mustang
        /// is 0, Appaloosa 1 and Thoroughbred 2. IndexOf gives -1 for a service missing from the
        /// list, such as the Nag itself, and Max turns that into 0.
        /// </summary>
        public static int TierIndex(Service s) { var l = ServicesOf(s.building); l.RemoveAll(o => o.id == Nag); return Mathf.Max(0, l.IndexOf(s)); }
        /// <summary>
        /// DevMode counts every building as standing.
        /// </summary>
        public static bool IsBuilt(string id) => Content.DevMode || Built.Contains(id);
        /// <summary>
        /// A building with no entry sits at tier 0.
        /// </summary>
        public static int TierOf(string id) => Tier.TryGetValue(id, out int t) ? t : 0;

        /// <summary>
        /// Null for an unknown id.
        /// </summary>
        public static Service ServiceById(string id) => Services.Find(s => s.id == id);
        /// <summary>
        /// The building's first bought service, or null; a non-null result blocks any further
        /// purchase at that building.
        /// </summary>
        public static Service TakenFrom(string building) => Services.Find(o => o.building == building && Bought.Contains(o.id));
        /// <summary>
        /// Pays for a service and records it. Returns false and changes nothing when any check
        /// fails.
        /// </summary>
        public static bool BuyService(string id)
        {
            Service s = ServiceById(id);
            // Refused for an unknown id, the free Nag, a service still locked by tier, too few
            // papers, or a building that has already sold a service.
            if (s == null || id == Nag || !Unlocked(s) || Papers < s.cost || TakenFrom(s.building) != null) return false;
            Papers -= s.cost;
            Bought.Add(id);
            // A building's Level grows by what was spent on its services, so Lvl turns to 1 once
            // that sum reaches 3. Example: a cost-3 service alone is enough.
            Level[s.building] = Spent(s.building) + s.cost;
            return true;
        }

        /// <summary>
        /// True while any building in LedgerOrder still has a build or grow step left. The sheriff
        /// is not in LedgerOrder, so its plan never counts.
        /// </summary>
        public static bool LedgerOpenLines { get { foreach (string b in LedgerOrder) if (!PlanFor(b).done) return true; return false; } }

        //The bosses and the stage they stand at, two to a biome where there are two
        public static List<(string boss, int town)> AllBosses()
        {
            var l = new List<(string boss, int town)>();
            foreach (BiomeDef b in Content.Biomes)
            {
                // && binds tighter than ||, so this skips a Town-biome "town" entry that has no
                // boss, and skips any "outskirts" entry whatever its boss.
                if (b.biome == Biome.Town && b.key == "town" && b.boss == null || b.key == "outskirts") continue;
                // The tuple's town field carries the biome's stage; a biome with both boss and
                // boss2 adds two entries at the same stage.
                if (b.boss != null) l.Add((b.boss, b.stage));
                if (b.boss2 != null) l.Add((b.boss2, b.stage));
            }
            return l;
        }

        //The biome a boss names: the first whose boss this is
        public static BiomeDef BiomeOfBoss(string boss) => Content.Biomes.Find(b => b.boss == boss || b.boss2 == boss);
        /// <summary>
        /// The bounty in papers is the boss's stage plus one, so a stage-2 boss pays 3; a name
        /// matching no biome pays 1.
        /// </summary>
        public static int Reward(string boss) { BiomeDef b = BiomeOfBoss(boss); return (b == null ? 0 : b.stage) + 1; }

        public static Vector2? LastPlace;
        /// <summary>
        /// Set by SettleBounty when the last ride ended with its bounty unfinished, and cleared at
        /// the start of every SettleBounty call.
        /// </summary>
        public static bool MissedWarn;
        public static string StillOpen;   // the bounty taken and still out there after the last ride

        /// <summary>
        /// The bounty still being hunted but no longer on the board: Accepted first, else
        /// StillOpen, each only if Offers does not list it. For example, if Accepted is X and X is
        /// in Offers while StillOpen Y is not, the result is Y.
        /// </summary>
        public static string Carried => Accepted != null && !Offers.Contains(Accepted) ? Accepted : StillOpen != null && !Offers.Contains(StillOpen) ? StillOpen : null;

        /// <summary>
        /// Replaces the board with up to three distinct bosses drawn with r.
        /// </summary>
        public static void RollOffers(System.Random r)
        {
            // Past offers are kept as a rolling list of at most nine names (3 * 3).
            // The oldest are dropped first, so a boss can come back after about three rolls.
            LastOffers.AddRange(Offers); while (LastOffers.Count > 3 * 3) LastOffers.RemoveAt(0);
            // Offers must be copied into LastOffers before this clear; otherwise the names just
            // shown could be drawn again at once.
            Offers.Clear();
            // Only the boss names go into the pool; their stages are dropped.
            List<string> pool = AllBosses().ConvertAll(x => x.Item1);
            // The accepted boss is also kept off the board. When the pool runs short, fewer than
            // three offers are made, possibly none.
            pool.RemoveAll(x => LastOffers.Contains(x) || x == Accepted);
            // Each pick is removed from the pool, so the names on the board never repeat.
            for (int i = 0; i < 3 && pool.Count > 0; i++) { int j = r.Next(pool.Count); Offers.Add(pool[j]); pool.RemoveAt(j); }
        }

        // resolve a ride's bounty: done clears it, still open keeps it taken and warns
        public static void SettleBounty(RunState run)
        {
            // Reset first, so a ride with no bounty, or with a finished one, leaves no warning or
            // leftover from the ride before.
            StillOpen = null; MissedWarn = false;
            if (run == null || string.IsNullOrEmpty(run.bounty)) return;
            // A finished bounty clears Accepted only when it names the same boss; a different
            // Accepted is kept.
            if (run.bountyDone) { if (Accepted == run.bounty) Accepted = null; return; }
            // An unfinished bounty stays taken as both Accepted and StillOpen, so Carried reports
            // it after the next RollOffers unless it is offered again.
            Accepted = StillOpen = run.bounty;
            MissedWarn = true;
        }

        /// <summary>
        /// True until the "runs" stat leaves zero.
        /// </summary>
        public static bool FirstHunt => Content.Stat("runs") == 0;

        /// <summary>
        /// Builds a Building from its parts; a later line for the same hero id overwrites an
        /// earlier one.
        /// </summary>
        static Building B(string id, string name, string owner, string sprite, string action, string[] effect, string hello, params (string, string)[] lines)
        {
            var b = new Building { id = id, name = name, owner = owner, ownerSprite = sprite, action = action, effect = effect, hello = hello };
            foreach (var l in lines) b.toHero[l.Item1] = l.Item2;
            return b;
        }

        /// <summary>
        /// Eight buildings. Each effect array runs from the plain state upward, in the same order
        /// Perk uses for its levels.
        /// </summary>
        public static readonly List<Building> Buildings = new List<Building>
        {
            B("saloon","The Lucky Dollar Saloon","Wanda Pierce","CH:TOWNLADY","Talk business",
                new[] { "Riders drink and talk here.", "Every ride starts with $25 from the house.", "Every ride starts with $60 from the house." },
                "Sit anywhere, sugar. Every rider who ever lived through the trail has drunk at that bar. Pick who rides out, and come back alive to pay your tab.",
                ("poncho","Poncho, you still owe me for the window you went through in June. Ride out, earn it, come back."),
                ("jim","Jim Swifthand. My girls count their fingers after you shake their hands, you know that?"),
                ("sadie","Sadie, honey, the black suits you. I hope it never has to stop suiting you."),
                ("doc","Doctor. The last man you stitched up in here paid me in chickens. Live ones."),
                ("burt","Burt, use the door this time. I mean it. The door."),
                ("crane","Sheriff Crane. Drinks are on the house when you are on duty. You are never on duty."),
                ("mike","Mike, the last time you lit a cigar in here the piano lost three keys."),
                ("tracker","Chayton. You never drink, you never gamble, and you still tip. You are the strangest man I know.")),

            B("gunsmith","Kane & Sons, Gunsmiths","Ezra Kane","CH:BLACKSMITH","Look over the guns",
                new[] { "Guns mended, filed and oiled while you wait.", "Your starting gun hits 10% harder.", "Your starting gun hits 20% harder." },
                "Kane. No sons, the sign came with the building. Bring me paper dollars and I'll file the action on the iron you ride out with.",
                ("poncho","That Peacemaker of yours has more notches than a cattle fence. I'll true the barrel for you."),
                ("jim","You hold that pistol like a deck of cards, Jim. Fast. Loose. Someday it'll slip."),
                ("sadie","Your husband bought that shotgun here. Good gun. He just never learned to duck."),
                ("doc","A doctor who carries a pocket pistol. Sensible. Cuts down on the paperwork."),
                ("burt","That hammer is not a firearm, Burt. I don't care what you hit with it."),
                ("crane","Sheriff, the county still owes me for twelve rifles. I'm just saying it out loud."),
                ("mike","No, Mike, I won't build you a gun that shoots dynamite. Not again."),
                ("tracker","That bow is better made than anything in my shop. Don't tell anyone I said so.")),

            B("store","Quill's General Store","Hollis Quill","CH:BARKEEP","Browse the shelves",
                new[] { "Nothing on credit.", "Every ride starts with an extra key.", "Every ride starts with an extra key and a stick of dynamite." },
                "Hollis Quill. My brother Barnaby runs stores up the trail, so mind your manners out there; word travels between Quills.",
                ("poncho","Poncho. You are the reason I keep the cheap whiskey on the low shelf."),
                ("jim","Last time you were in here, Jim, a deck of cards walked out with you."),
                ("sadie","Black cloth, ma'am? I set some aside when I heard you were back."),
                ("doc","Your laudanum came in, Doctor. Same as last week. And the week before."),
                ("burt","Duck your head, Burt. That lamp cost me two dollars."),
                ("crane","Sheriff, I know my brother wrote to you about a robbery. I'm not him. I don't press charges."),
                ("mike","No blasting powder for you, Mike. Not after the outhouse."),
                ("tracker","Coffee and salt again, Chayton? You're the easiest customer I have.")),

            B("doctor","Dr. Pratt, Physician","Dr. Josiah Pratt","CH:DOC","See the doctor",
                new[] { "A plain country practice.", "You ride out with one more heart.", "You ride out with two more hearts." },
                "Pratt. I trained in Philadelphia and I have regretted coming west every day since. Pay me in paper dollars and I'll build you a sturdier constitution.",
                ("poncho","Hold still, Poncho. Your scars have scars."),
                ("jim","Your hands shake, Jim. Not much. Enough that I notice. Lay off the coffee."),
                ("sadie","Grief is a wound too, Mrs. Sadie. It just does not show on my instruments."),
                ("doc","Doctor Holiday. We disagree about mercury and we disagree about whiskey. Sit down anyway."),
                ("burt","Your heart sounds like a locomotive, Burt. A strong one. I'm almost jealous."),
                ("crane","Sheriff, you'd heal faster if you stopped riding out on the day I stitch you."),
                ("mike","I took eleven splinters out of you last spring, Mike. Keep the dynamite farther from your face."),
                ("tracker","You set your own arm last winter, Chayton. Better than I would have.")),

            B("bank","First Bank of Dusty Hollow","Thaddeus Grey","CH:TOWNSMAN","Speak to the banker",
                new[] { "Money in, nothing out.", "10% of the gold you earn on a ride waits for you at the start of the next.", "20% of the gold you earn on a ride waits for you at the start of the next." },
                "Thaddeus Grey. This bank has never been robbed, and I intend to keep it that way. Leave a little of what you earn with me; it'll be there when you ride out again.",
                ("poncho","Mr. Poncho. Your account has three dollars in it and a button. I don't know how the button got in."),
                ("jim","I have counted the vault twice since you walked in, Mr. Swifthand."),
                ("sadie","Your late husband's account is closed, Mrs. Sadie. Yours is open whenever you like."),
                ("doc","Doctor, your note from Philadelphia came back. They want their scalpels returned."),
                ("burt","Please don't lean on the counter, Mr. Burt. It is new."),
                ("crane","Sheriff, a pleasure. A guard at the door costs less than a robbery."),
                ("mike","Mr. Mike, the vault is made of iron. Please stop looking at it like that."),
                ("tracker","You have never deposited a cent, Mr. Chayton, yet you come in every week. Is it the chairs?")),

            B("sheriff","Sheriff's Office & Jail","Sheriff Amos Reed","CH:BOONE","Read the board",
                new[] { "The bounty board and the county records.", "A price on your head drops by one at every new stop.", "Boss bounties pay 25% more." },
                "Amos Reed, sheriff of Dusty Hollow, such as it is. The board shows every bounty you have collected. Pay the county and I'll make the law go easier on you out there.",
                ("poncho","Poncho, I have six wanted posters with your face on them and none of them are for anything you did. Ride careful."),
                ("jim","Jim, I'm watching you. I'm always watching you."),
                ("sadie","I am sorry about Henry, Sadie. I am sorrier about the men who did it. You'll find them."),
                ("doc","Doc, the last man you patched up in my cell walked out of here on his own legs. That was the problem."),
                ("burt","Burt, if you could stop throwing men through my door, I'd stop having to fix my door."),
                ("crane","Crane. Two sheriffs in one office. One of us should be out there. It's you."),
                ("mike","Mike, the jail is made of wood. Wood, Mike. Remember that."),
                ("tracker","Chayton, you found the Dawson boys in two days. It took me two months. Want a badge?")),

            B("church","Dusty Hollow Chapel","Reverend Matthias Hale","CH:ENBUTLER","Speak with the Reverend",
                new[] { "A cross, a tent and a graveyard that keeps growing.", "Between stops on the trail you heal an extra heart.", "You start every stop with a plate of armor." },
                "Reverend Hale. I bury the riders who don't come back, and I keep count of what put them there. Give to the chapel and the Lord, or at least the chapel, will watch over you.",
                ("poncho","Poncho, you have been buried in that graveyard four times by my count. You keep climbing out."),
                ("jim","Gambling is a sin, Jim. Losing at it is a lesson."),
                ("sadie","Henry rests easy, Sadie. Under the cottonwood, where you asked."),
                ("doc","Doctor, we have an understanding: you keep them breathing, I take over when you can't."),
                ("burt","Burt, you are welcome in church. You are less welcome in the pews. Mind the bench."),
                ("crane","Sheriff, I said a prayer for you. Then another one for the men you were after."),
                ("mike","Mike, the bell tower is NOT a powder magazine."),
                ("tracker","Your people and mine pray to different gods, Chayton. I suspect they both want you home alive.")),

            B("stable","Ortega Livery & Stable","Lupe Ortega","CH:COWHAND","Saddle up",
                new[] { "Your Old Nag waits in the stall.", "A Mustang joins the stable.", "An Appaloosa joins the stable." },
                "Lupe Ortega. I keep the horses and the horses keep you alive. Choose your mount and ride out; the trail starts at my gate.",
                ("poncho","Your horse has been eating my hay for a month, Poncho. She is in better shape than you."),
                ("jim","Jim, the horse you won from me at cards ran home to me. Horses are honest."),
                ("sadie","Henry's mare still waits by the gate, Sadie. Every morning."),
                ("doc","I set a horse's leg last week better than the last doctor set mine. No offence, Doctor."),
                ("burt","Burt, I found you a horse that can carry you. It is mostly a cart."),
                ("crane","The county horse is lame again, Sheriff. Take one of mine."),
                ("mike","No dynamite in the saddlebags, Mike. The horses can smell it."),
                ("tracker","Chayton, you ride better without a saddle than most men do with one.")),
        };

        /// <summary>
        /// Looks a building up by id; null when none matches.
        /// </summary>
        public static Building Get(string id)
        {
            return Buildings.Find(b => b.id == id);
        }

        /// <summary>
        /// Every building costs HouseCost (7) to raise; the id is not used.
        /// </summary>
        public static int BuildCost(string id) => HouseCost;
        /// <summary>
        /// Cost to reach a tier: 3 for tier 1 and 6 for tier 2.
        /// </summary>
        public static int GrowCost(int tier) => tier > 1 ? 6 : 3;
        /// <summary>
        /// True while the pending job raises this building; Growing does the same check for a tier
        /// step.
        /// </summary>
        public static bool Raising(string id) => Work == "build:" + id;
        public static bool Growing(string id) => Work == "grow:" + id;
        //For Ui and OwnerPage: what the next thing here is, and what to charge for it
        public class Plan { public string building; public bool build, done, underWay, waiting; public int cost; public Service gives; public string Id => (build ? "build:" : "grow:") + building; }
        /// <summary>
        /// Works out the next ledger step for a building. An unbuilt building plans a build at
        /// HouseCost that gives its first service. A built one plans a grow to tier t+1 at
        /// GrowCost, giving the service at that index, or is done at tier 2 or when no service
        /// remains. For example, the store at tier 0 plans a grow for 3 that gives Powder Box, at
        /// tier 1 one for 6 that gives Rare Find, and at tier 2 it is done.
        /// </summary>
        public static Plan PlanFor(string id)
        {
            var p = new Plan { building = id };
            var l = ServicesOf(id); l.RemoveAll(o => o.id == Nag);
            // A building whose list is empty once the Nag is removed, like the sheriff, plans a
            // build that gives nothing.
            if (!IsBuilt(id)) { p.build = true; p.cost = BuildCost(id); p.gives = l.Count > 0 ? l[0] : null; }
            else
            {
                int t = TierOf(id);
                // A built building with no services, like the sheriff, has l.Count 0 and is done
                // at once.
                if (t >= 2 || t + 1 >= l.Count) { p.done = true; return p; }
                p.cost = GrowCost(t + 1); p.gives = l[t + 1];
                // A building raised since the last visit must be announced before it can grow;
                // CanInvest refuses while it waits.
                p.waiting = NewBuilt.Contains(id);
            }
            // Done plans return early, so underWay is worked out only for a build or grow step.
            p.underWay = Work == p.Id;
            return p;
        }
        /// <summary>
        /// One job at a time: any pending Work blocks every investment.
        /// </summary>
        public static bool CanInvest(Plan p) => p != null && !p.done && !p.waiting && Work == null && Papers >= p.cost;
        /// <summary>
        /// Charges the plan's cost up front and records its Id as the pending job; nothing changes
        /// in Built or Tier until FinishWork runs.
        /// </summary>
        public static bool Invest(string building)
        {
            Plan p = PlanFor(building);
            if (!CanInvest(p)) return false;
            Papers -= p.cost; Work = p.Id;
            return true;
        }
        /// <summary>
        /// Set by Invest, read by Raising, Growing, PlanFor and Quest, and cleared by FinishWork,
        /// GrandfatherAll and ResetGrowth.
        /// </summary>
        public static string Work; // null | "build:store" | "grow:saloon"
        /// <summary>
        /// FinishWork adds to it without duplicates. Quest announces its first entry, and while an
        /// id is listed here PlanFor marks that building's plan as waiting.
        /// </summary>
        public static readonly List<string> NewBuilt = new List<string>();  // raised since the last visit, announced once
        /// <summary>
        /// Buildings that gained a tier through FinishWork; cleared by GrandfatherAll and
        /// ResetGrowth.
        /// </summary>
        public static readonly HashSet<string> NewTier = new HashSet<string>();
        /// <summary>
        /// Until this is set, Quest asks for a report to the sheriff.
        /// </summary>
        public static bool LedgerSeen;              // has read the ledger at the desk
        // Who is here, a roof each
        public static readonly HashSet<string> Built = new HashSet<string> { "sheriff", "saloon", "church" };
        /// <summary>
        /// FinishWork caps every entry at 2, and GrandfatherAll sets each building to 2.
        /// </summary>
        public static readonly Dictionary<string, int> Tier = new Dictionary<string, int>();  // building id: 0..2

        // what each owner says once a building has grown, one line per tier
        static readonly Dictionary<string, string[]> GrownLines = new Dictionary<string, string[]> {
            { "saloon",   new[] { "The carpenters are out of my hair at last. There's a faro table in the back now, and a lucky coin for a rider who buys the house a round.",
                                  "Rooms upstairs now, sugar, and men who pay for them with what they carry. I've a fine gun behind the bar with your name on it, for a price." } },
            { "gunsmith", new[] { "The new forge draws like a chimney ought to. I can load you hot now: more powder, same brass. Stand well back from yourself.",
                                  "The rack's finally up. Proper guns, not the ones I fix. Pay and take your pick. Well, I'll pick. You pay." } },
            { "store",    new[] { "The powder shed's built, well away from the stove this time. Dynamite by the box now, friend.",
                                  "Got a back room now, for the things I don't put in the window. Curios. Charms. Ask, and bring money." } },
            { "doctor",   new[] { "My dispensary is finished. I can mix a proper tonic now. Tastes like a boot, works like a mule.",
                                  "The operating room is done, and the instruments came up from St. Louis. I can do real work on you before you ride. You'll thank me later, if at all." } },
            { "bank",     new[] { "The new counting room is open. The bank is now prepared to write letters of credit, for a customer of standing. Or failing that, for you.",
                                  "The big vault is in. With that much iron behind me I can write a draft that will be honoured anywhere west of Kansas City." } },
            { "church",   new[] { "The new font is set, my child, and the well it draws from is blessed. Holy water for the road, if you will carry it.",
                                  "The bell tower stands. I may now offer the last rites before you ride, in the hope they are wasted." } },
            { "stable",   new[] { "New stalls, new horses. I have an Appaloosa back there that will carry more than you deserve.",
                                  "The long barn is finished. Come and see the Thoroughbred. Do not pet him. He knows what he is worth." } },
        };
        public const int HouseCost = 7;    // raises a building
        /// <summary>
        /// Completes the pending job and does nothing when no job is pending. Work is expected in
        /// Invest's kind:id form and is split at its first colon. A build adds the id to Built and,
        /// once only, to NewBuilt; any other kind raises the tier by one, capped at 2, and marks
        /// NewTier.
        /// </summary>
        public static void FinishWork()
        {
            if (Work == null) return;  // nothing under way
            int c = Work.IndexOf(':'); string kind = Work.Substring(0, c), id = Work.Substring(c + 1);
            if (kind == "build") { Built.Add(id); if (!NewBuilt.Contains(id)) NewBuilt.Add(id); }
            else { Tier[id] = Mathf.Min(2, TierOf(id) + 1); NewTier.Add(id); }
            Work = null;
        }
        /// <summary>
        /// Puts the town in its finished state: every building raised to tier 2 and every owner
        /// met, with no job, news or unread ledger left.
        /// </summary>
        public static void GrandfatherAll()
        {
            foreach (var b in Buildings) { Built.Add(b.id); Tier[b.id] = 2; Met.Add(b.id); }
            Work = null; NewBuilt.Clear(); NewTier.Clear(); LedgerSeen = true;
        }
        /// <summary>
        /// Returns to the three founding buildings at tier 0 with no job or news; Met, Bought,
        /// Level and Papers are left as they are.
        /// </summary>
        public static void ResetGrowth() { Built.Clear(); foreach (string b in Founding) Built.Add(b); Tier.Clear(); Work = null; NewBuilt.Clear(); NewTier.Clear(); LedgerSeen = false; }

        /// <summary>
        /// The owner's line for the building's current tier: tier 1 gives the first GrownLines
        /// entry and tier 2 the second. Tier 0, or a building without lines such as the sheriff,
        /// gives null.
        /// </summary>
        public static string TierNews(string id)
        {
            int t = TierOf(id);
            return GrownLines.TryGetValue(id, out string[] l) && t >= 1 && t <= l.Length ? l[t - 1] : null;
        }
        static bool IsFounding(string id) => System.Array.IndexOf(Founding, id) >= 0;
        //The town's own quest: what to do next, as a title and a second line
        public static void Quest(out string key, out string a, out string b)
        {
            key = null; a = b = "";
            if (!SheriffMet && FirstHunt) { key = "sheriff"; a = "Find the sheriff"; return; }
            if (FirstHunt) { key = "hunt"; a = "Start your hunt"; return; }
            // Only the first new building is named; the others wait for later calls.
            if (NewBuilt.Count > 0) { key = "new:" + NewBuilt[0]; a = "See the sheriff"; b = "Something new in town"; return; }
            foreach (string s in Built)
                if (!Met.Contains(s) && s != "sheriff" && !IsFounding(s)) { key = "meet:" + s; a = "Meet " + Get(s).owner; b = Get(s).name; return; }
            if (!LedgerSeen) { key = "report"; a = "Report to the sheriff"; return; }
            if (Work != null) { key = "ride"; a = "Ride out"; b = "Done when you are back"; return; }
            // With every ledger building built and grown, there is no goal.
            if (!LedgerOpenLines) return;
            // CheapestLine skips waiting plans, so when every open line is waiting it returns 999
            // and the goal falls through to earning.
            if (Papers >= CheapestLine) { key = "invest"; a = "Invest in the town"; b = "At the sheriff's desk"; return; }
            key = "earn"; a = "Bring in a bounty"; b = "The town needs dollars";
        }
        //Cheapest line the ledger has left to buy
        public static int CheapestLine { get { int c = 999; foreach (string b in LedgerOrder) { Plan p = PlanFor(b); if (!p.done && !p.waiting) c = Mathf.Min(c, p.cost); } return c; } }
        /// <summary>
        /// The buildings standing from the start; Quest's meet goal also skips them.
        /// </summary>
        public static readonly string[] Founding = { "sheriff", "saloon", "church" };
        /// <summary>
        /// The order the ledger lists buildings in; the sheriff has no line here.
        /// </summary>
        public static readonly string[] LedgerOrder = { "store", "doctor", "gunsmith", "stable", "bank", "saloon", "church" };

        /// <summary>
        /// Map width and height.
        /// </summary>
        public const int MapW = 272;
        public const int MapH = 192;
        /// <summary>
        /// The street area, x 39 to 120 and y 1 to 69, since RectInt's max is exclusive.
        /// </summary>
        public static readonly RectInt Street = new RectInt(39, 1, 82, 69);
        /// <summary>
        /// Centre line of the street: one row of lots sits near x 70 and the other near x 89.
        /// </summary>
        public const float StreetX = 80f;
        /// <summary>
        /// Default half width of a lot.
        /// </summary>
        public const float LotHalf = 5.5f;

        /// <summary>
        /// Wobbling road centre for a given y: two sine waves add at most 0.8 + 0.55 = 1.35 either
        /// side of StreetX. For example, y = 0 gives 80 + 0 + sin(1.0) * 0.55, about 80.46.
        /// </summary>
        public static float RoadX(float y) => StreetX + Mathf.Sin(y * 0.37f) * 0.8f + Mathf.Sin(y * 0.13f + 1.0f) * 0.55f;

        /// <summary>
        /// Short perk text for a building at level lv, clamped to 0..2 so an out-of-range level
        /// reads as the nearest end; an unknown id gives an empty string.
        /// </summary>
        public static string Perk(string id, int lv)
        {
            switch (id)
            {
                case "saloon":   return new[] { "Riders drink here", "+$25 every ride", "+$60 every ride" }[Mathf.Clamp(lv, 0, 2)];
                case "gunsmith": return new[] { "The work bench", "Starting gun +10% damage", "Starting gun +20% damage" }[Mathf.Clamp(lv, 0, 2)];
                case "store":    return new[] { "Nothing on credit", "+1 key every ride", "+1 key and +1 dynamite" }[Mathf.Clamp(lv, 0, 2)];
                case "doctor":   return new[] { "A country practice", "+1 heart", "+2 hearts" }[Mathf.Clamp(lv, 0, 2)];
                case "bank":     return new[] { "Money in, nothing out", "Keeps 10% of your gold", "Keeps 20% of your gold" }[Mathf.Clamp(lv, 0, 2)];
                case "sheriff":  return new[] { "The bounty board", "Wanted -1 at every stop", "Boss bounties +25%" }[Mathf.Clamp(lv, 0, 2)];
                case "church":   return new[] { "A plain chapel", "+1 heart healed between stops", "+1 armor at every stop" }[Mathf.Clamp(lv, 0, 2)];
                case "stable":   return new[] { "Old Nag", "Mustang", "Appaloosa" }[Mathf.Clamp(lv, 0, 2)];
                default:         return "";
            }
        }

        /// <summary>
        /// The owner's trade title for a building id; empty when the id is unknown.
        /// </summary>
        public static string Trade(string id)
        {
            switch (id)
            {
                case "saloon":   return "Saloon Keeper";
                case "gunsmith": return "Gunsmith";
                case "store":    return "Storekeeper";
                case "doctor":   return "Physician";
                case "bank":     return "Banker";
                case "sheriff":  return "Sheriff";
                case "church":   return "Preacher";
                case "stable":   return "Livery Owner";
                default:         return "";
            }
        }

        //One lot for every building: where it stands on the street, and where its inside is drawn
        public class Lot { public string id; public float x, feet; public RectInt inside; public float hw = LotHalf, deep = 9.2f, tall = 10.7f; }
        /// <summary>
        /// One lot per building: x places it across the street, feet along it, and hw is its half
        /// width. Every inside rect lies at y 112 or more, beyond the Street rect and within MapH.
        /// </summary>
        public static readonly List<Lot> Lots = new List<Lot> {
            new Lot { id = "stable",   x = 69.5f, feet = 11f,   hw = LotHalf, deep = 10.1f, tall = 11.6f, inside = new RectInt(10, 112, 24, 11) },
            new Lot { id = "bank",     x = 89.6f, feet = 13.4f, hw = 4.69f,   deep = 8f,    tall = 9.5f,  inside = new RectInt(80, 112, 14, 9) },
            new Lot { id = "store",    x = 70.9f, feet = 25.5f, hw = 5f,      deep = 8.3f,  tall = 9.85f, inside = new RectInt(150, 112, 14, 9) },
            new Lot { id = "gunsmith", x = 88.2f, feet = 26.3f, hw = 4.25f,   deep = 7.4f,  tall = 8.9f,  inside = new RectInt(220, 112, 14, 9) },
            new Lot { id = "saloon",   x = 70.2f, feet = 38.6f, hw = LotHalf, deep = 9.2f,  tall = 10.7f, inside = new RectInt(10, 162, 24, 13) },
            new Lot { id = "sheriff",  x = 90.4f, feet = 38f,   hw = 4.25f,   deep = 6.9f,  tall = 8.4f,  inside = new RectInt(80, 162, 16, 9) },
            new Lot { id = "doctor",   x = 71.6f, feet = 52.6f, hw = 3.875f,  deep = 6.7f,  tall = 8.2f,  inside = new RectInt(150, 162, 16, 10) },
            new Lot { id = "church",   x = 81.2f, feet = 57.4f, hw = 4.56f,   deep = 10.5f, tall = 12f,   inside = new RectInt(220, 162, 14, 11) },
        };
        /// <summary>
        /// Eight positions beside the street, four with x below StreetX and four above it.
        /// </summary>
        public static readonly Vector3[] Homes = {
            new Vector3(52f, 24.5f, 2f), new Vector3(47f, 43f, 1f), new Vector3(54.5f, 50f, 0f), new Vector3(44.5f, 60f, 3f),
            new Vector3(107f, 11.5f, 3f), new Vector3(112f, 33f, 1f), new Vector3(105.5f, 45f, 0f), new Vector3(114f, 55f, 2f)
        };
        /// <summary>
        /// Both start points sit on the street centre line, with the trail head nearer the low-y
        /// end than the town start.
        /// </summary>
        public static readonly Vector2 TrailHead = new Vector2(StreetX, 1.9f);
        public static readonly Vector2 TownStart = new Vector2(StreetX, 8.6f);
        /// <summary>
        /// The church start shares the church lot's x and lies just short of its feet value (57.4).
        /// </summary>
        public static readonly Vector2 ChurchStart = new Vector2(81.2f, 55.8f);

        /// <summary>
        /// Null for an id without a lot.
        /// </summary>
        public static Lot LotOf(string id) => Lots.Find(l => l.id == id);

        /// <summary>
        /// Greeting adds to it on an owner's first entry, GrandfatherAll fills it, and Quest looks
        /// here for owners still to meet.
        /// </summary>
        public static readonly HashSet<string> Met = new HashSet<string>();  // who has been greeted, for the first-sight lines
        //What each hero says at the bar, roughly in character
        public static readonly Dictionary<string, string[]> BarLine = new Dictionary<string, string[]> {
            { "poncho", new[] { "Sit down, amigo. Or don't. Either way I ride the minute somebody points me at trouble.", "Wanda says I owe her for a window. I say the window was in my way.", "Out there it's dust, lead and bad men. In here it's dust, whiskey and worse men." } },
            { "jim",    new[] { "Cut the deck? No? Smart man. Then let's go win something that isn't a card game.", "I never cheat. I just remember every card, and every card remembers me.", "Luck is a lady, friend. Mine just happens to carry a derringer." } },
            { "sadie",  new[] { "I am not here for the whiskey. I am here because the men who killed Henry are still out there.", "People say black suits me. I'd rather it didn't.", "Henry taught me to shoot. He said I'd never need to. He was wrong about a lot of things." } },
            { "doc",    new[] { "I have a cough, a bottle and a medical license from a state that no longer recognises it. Shall we?", "Every man I patch up out there, I meet again in here. Usually on the floor.", "Diagnosis: lead poisoning. Prescription: return the favour." } },
            { "burt",   new[] { "Wanda says if I break one more chair I drink standing up. So. Are we going?", "I hit a man so hard last spring he's still apologising.", "Guns are fine. But a hammer never jams." } },
            { "crane",  new[] { "The badge says I keep the peace. The peace is out there somewhere, under a great many outlaws.", "Reed keeps the jail. I keep it full.", "Twenty years a lawman. Nineteen of them in the saddle, one in the hospital." } },
            { "mike",   new[] { "Don't sit too close. Six sticks in my coat, and the fuses are a little short.", "Every problem in this territory has the same answer. It goes boom.", "I've still got all ten fingers. I count them every morning, just to be sure." } },
            { "tracker",new[] { "The trail is cold. It is not empty. I will read it for you.", "Ash smells the bandits a mile off. I smell them at two. We are a good pair.", "Your town is loud. The desert is louder, if you know how to listen." } },
        };
        //Named for the shop a hero is standing at and has not met yet
        public static readonly Dictionary<string, string> FirstMeet = new Dictionary<string, string> {
            { "saloon",   "New face. I like to know whose boots are on my floor. Wanda Pierce: the place is mine, the rules are mine, and the first rule is you pay before you bleed." },
            { "gunsmith", "Don't know you. Ezra Kane. The sign says sons; there aren't any, the sign came with the building. Lay what you carry on the counter, barrel toward the wall." },
            { "store",    "Haven't seen you before. Hollis Quill. My brother Barnaby runs the stores up the trail, so mind your manners out there; word travels between Quills." },
            { "doctor",   "A new patient, or you soon will be. Josiah Pratt. I trained in Philadelphia and I have regretted coming west every day since." },
            { "bank",     "I don't believe you have an account with us. Thaddeus Grey. This bank has never been robbed. I mention it to everyone new." },
            { "sheriff",  "Amos Reed, sheriff of Dusty Hollow, such as it is. I like to put a name to a stranger before I put it on a poster." },
            { "church",   "A stranger, and upright. Most I meet here are only one of the two. Reverend Hale. I bury the ones who don't come back, and I keep count of what put them there." },
            { "stable",   "You're not from here; there's too much road on those boots. Lupe Ortega. I keep the horses, and the horses keep you alive." },
        };
        /// <summary>
        /// Greeting uses these while the runs stat is below RidesToBeKnown, unless a TownTalk
        /// remark comes first.
        /// </summary>
        public static readonly Dictionary<string, string> Again = new Dictionary<string, string> {
            { "saloon",   "Back already, stranger? Then it's the whiskey or the trouble. I sell one and throw out the other." },
            { "gunsmith", "You again. Still got all your fingers. That's good business for both of us." },
            { "store",    "Stranger's back. Twice makes you a customer. Three times and I learn your name." },
            { "doctor",   "Still walking. Good. Keep that up and I can go home to Philadelphia." },
            { "bank",     "Good day. You were in before. I counted the vault after you left. Nothing personal; I count it after everyone." },
            { "sheriff",  "Back again. Good. The board's where you left it, and so are the men on it." },
            { "church",   "You came back on your own feet. I'll leave your row empty a while longer." },
            { "stable",   "The horses remember you. They remember who brings sugar, too. That's not a hint. It is a hint." },
        };

        //What each hero says on meeting someone new
        public static readonly Dictionary<string, string> HeroMeet = new Dictionary<string, string> {
            { "poncho", "We haven't met. They call me Poncho. It's the poncho." },
            { "jim",    "Don't believe I've had the pleasure. Jim. Fast hands, honest face. Keep an eye on both." },
            { "sadie",  "You're new. So was I, once. Sadie. Don't ask about the black." },
            { "doc",    "A fresh pair of lungs. They call me Doc. I'd shake your hand, but you'd want to wash yours after." },
            { "burt",   "Burt. You're new. New folk get the strong chairs. I took the strong chairs." },
            { "crane",  "Crane. I'm looking at you the way I look at everyone. Don't take it personal till I stand up." },
            { "mike",   "Mike. Don't smoke near me, friend. We've only just met." },
            { "tracker","I saw your tracks before I saw you. I am Chayton. You walk heavy on the left." },
        };

        //What an owner says on entering: first meeting, a remark, an early return, then a line for the hero
        public static string Greeting(Building b, HeroDef hero)
        {
            // Met.Add returns true only the first time, so the first entry marks the owner as met
            // whether or not a FirstMeet line exists, and that line can be returned once at most.
            if (Met.Add(b.id) && FirstMeet.TryGetValue(b.id, out string first)) return first;
            // A TownTalk remark, when there is one, takes precedence over the repeat and hero
            // lines.
            string remark = TownTalk.Remark(b.id);
            if (remark != null) return remark;
            if (Content.Stat("runs") < RidesToBeKnown && Again.TryGetValue(b.id, out string again)) return again;
            // The last resort is the owner's line for this hero, else the general hello; a null
            // hero always gets the hello.
            return hero != null && b.toHero.TryGetValue(hero.id, out string line) ? line : b.hello;
        }

        //The deaths, by cause
        public static void RecordDeath(string cause)
        {
            // A null cause is not counted.
            if (cause == null) return;
            // Starts a new cause at 1 and adds one to a known cause.
            Deaths[cause] = Deaths.TryGetValue(cause, out int n) ? n + 1 : 1;
        }
    }
}
