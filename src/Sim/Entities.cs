using System;
using System.Collections.Generic;
using UnityEngine;

// ---------------------------------------------------------------
// ENTITIES — plain C# classes, mutated in place: no allocation per frame
// prop / pickup / chest / hazard / bomb
// ---------------------------------------------------------------
namespace Rogue.Sim
{
    // ---- Player ----
    public class Player : Ent
    {
        /// <summary>
        /// Takes the first hero from Content.Heroes as the default, so that list must hold at least
        /// one entry before a Player is created.
        /// </summary>
        public HeroDef hero = Content.Heroes[0];
        public int hp = 8, maxHp = 8, armor;
        public Vector2 vel;       // pos is in Ent
        public Vector2 aim = Vector2.right;
        public Vector2 rollDir;
        public float iframes, rollT, rollCd;
        public float fireCd, reloadT, reloadTotal;
        public bool reloading;
        public bool perfectTried;
        public bool perfectBuff;
        public List<WeaponInst> weapons = new();
        public int cur;
        /// <summary>
        /// Throws if cur is not a valid index into weapons, so cur must be brought back into range
        /// whenever a weapon is removed.
        /// </summary>
        public WeaponInst W => weapons[cur];
        public UtilityDef utility;
        public int utilCharge;
        public List<RelicDef> relics = new();
        /// <summary>
        /// A run starts with one key and two dynamite; gold and bounty start at zero.
        /// </summary>
        public int keys = 1, dynamite = 2, gold, bounty;
        public int rangerKills, strangerShots, meleeKills;
        public bool stChristopherUsed, locketUsed;
        public float gatlingSpin;
        public float slowT, interactCd;
        public Stats st = new Stats();
        public int swing = 1;
        public List<int> cards = new();     // acquired card ids, in order
        public float tonicT, killSpeedT, fireTrailT;
        /// <summary>
        /// The spot the hero is put back on after a pit fall, so it should only be updated while on
        /// solid ground.
        /// </summary>
        public Vector2 safePos;             // last controlled ground spot, for the pit
        public int goldCounter;             // coins counted for the moneybox
        public int hatKills;
        public bool freeChestLeft;          // the free chest still waits this floor
        public bool lastBulletBuff;         // the shot just fired was a limping last one
        public float rootT;                 // bolas lash, hunter wire, sticky gum
        /// <summary>
        /// Set once when the roll starts, because RollSafe measures elapsed time as rollTotal minus
        /// rollT.
        /// </summary>
        public float rollTotal;             // the roll's length at start, for the early tail
        public float fallT;                 // falling into the pit
        public Vector2 fallAt;
        /// <summary>
        /// Length of the pit fall in seconds; fallT counts it down while Invulnerable stays true.
        /// </summary>
        public const float FallTime = 1f;
        public bool Rolling => rollT > 0f;
        /// <summary>
        /// Safe only in the middle of a roll: at least 0.02 s must have passed and more than 30
        /// percent of rollTotal must remain. With rollTotal 0.5, that runs from rollT 0.48 down to
        /// just above 0.15, so both the first instant and the tail are hittable.
        /// </summary>
        public bool RollSafe => rollT > 0f && rollTotal - rollT >= 0.02f && rollT > rollTotal * 0.3f;
        /// <summary>
        /// The god flag overrides everything; otherwise any running i-frame timer, the safe part of
        /// a roll, or a fall in progress blocks damage.
        /// </summary>
        public bool Invulnerable(bool god) { return god || iframes > 0f || RollSafe || fallT > 0f; }
        public float stillT;                // barefoot, standing
        public float chargeT;               // holding fire on a charged gun
        public float thornCd;               // Brimthorn's breath
        public float pullT;                 // Hangman's Coil — the dead come back
        public float bullGoalT;             // seconds at one spot, for the till cap
        public Enemy bullAt;
        public Vector2 bullGoal;
        public Vector2 pullTo;
        public Vector2 chargeDir;
        public bool ambush, rollBuff;       // the next shot, marked by a paid action
        public bool reloadCritReady;        // a full clip banked at reload: the next shot is near-certain crit
        public int dynaCount;               // the wound's tally of dynamite lit
        public bool holdFire;               // trigger discipline held the fire
        public float holdFireT;             // the roll's still window
        public float bowCharge;             // seconds the Splitstring string is drawn
        public float heldT;                 // held fire there and ready, for the Marksman's
        public float tapQ;                  // Shortstop's queued second shot
        public float tapCharge;             // the Shortstop held for Accosted's bonus shots
        public bool drawing;                // trigger down: the string is coming back to you
        public float semiQ;                 // a semi queues one press for each time it comes round
        public float windT;                 // the Betting Hand's held breath before the shot
        public float medT;                  // the healing fog's tick
        public int medLeft;                 // patch doses left to give the party
        public Vector2 decoyPos;            // the distraction draws them here
        public float decoyT;
        public float toldBy;                // the herald owning your position
        public Prop boat;                   // the tether is the keg's, from the same spot — no tether for the stranger
        public Prop cart;                   // pushed along its track
        public Prop passCart;               // a minecart the play has let you drive — your party, your hand on the wheel
        public float cartCd;
        public Vector2 driveFrom;
        public float horseT, horseWait;     // bolted-riderless clock; rider-waiting clock
        public float kepiT;                 // near a trooper: hat down, eyes on the floor
        public float killRateT;             // the kill window, for the clean-kill flourish
        public float calmT;                 // holding still: dust settles, voices drop
        public float navvyT;                // the wound's work rhythm
        public float heatT;                 // the 100-on meter
        public float overheatT;             // it's broken — standing to cool
        public float downT;                 // bled out — the clock to the other city
        public float oilT;                  // sprinting through enemy fire
        public float rattleT;               // a shot hit — the rattle holds
        public int apronStacks;             // kills inside, for the equipment grind
        public int navvyStacks;             // kills inside in the wound's name
        public int medalBase;               // clean killing before the hit passed
        public int posseRooms;              // rooms carried, for the Posse of Seven
        public bool prayerUsed;             // the Broken Prayer, once
        public bool powderReady;            // a reload that didn't spend
        public bool quietReady;             // unlocked by not firing in a floor
        public bool medalUsed;              // the clean hand, for the story's record
        public bool rerollPress;            // the player wants a fresh shelf — shrine or counter
        public bool bargain;                // next shop's prices fell up front
    }

    // ---- Enemy ----
    // state: 0 idle 1 chase 2 windup 3 attack 4 recover 5 stunned 99 dead
    public class Enemy : Ent
    {
        public EnemyDef def;
        public float hp, maxHp;
        public int state, phase, counter;
        public float t, t2, stun, burn, burnTick, spawnT;
        /// <summary>
        /// Starts at -9 so a timer compared against it already reads as long past on the first
        /// frame.
        /// </summary>
        public float cartAt = -9f;
        public Vector2 vel, aim;
        public Vector2 target;
        public float facing = 1f;
        public float reelT, ropeT, ropeDur, ropeHold; // held in the rancher's swinging rope
        public int burnStep;
        /// <summary>
        /// armT starts at 9 and walkAt at -9 so the first check treats them as long expired.
        /// </summary>
        public float tripT, slowK, dragT, dragW, armT = 9f, walkAt = -9f;
        public Vector2 dragC;
        public int bellHits, stabs;
        public float ramT;                  // kamikaze: the commit before the charge
        public bool poisonJump;             // the poison-jumper's mark, for the pull
        public bool noticed;                // they know: call-outs and the backup read this
        public int exit;                    // discretion-window exit: 0 none 1 door 2 wall
        public Vector2 exitA, exitB;        // the opening the gunbrute put behind it
        public int spill;                   // the dynamite wizard's hands: 0 none 1 scattering 2 dropping
        public bool telegraph;                // casting one's aura: a threat, never the shield
        public bool elite;                    // light: extra cylinder / elder gun
        public bool teleLine;                 // sharpshooter: the cinefire aim line tells the beat
        public float poison, poisonTick;      // on enemies
        public float blind, slamT, slamDmg;   // the trickster's thrown powder
        public float transT;                  // wyvernmaw digs in, wind-up before it kills
        public float air;
        public float rally, t3;               // pardner's call, warden's escort
        public float brand, firedT;           // the pitchfork's hold on a victim
        public float alert;
        public bool alerted;                  // the crowd is raised — the keep stays awake
        public bool hidden;
        public bool marked;
        public float slowT;                   // the wound's gait, on the hit
        public bool cower;                    // the child, until a fallen town
        public bool grown;
        public float vengeT;                  // brawlers past 60 percent hp: grab tells, wind-ups, resets
        public float slipCd;                  // a pickpocket between grabs: away from the belt
        public float cowerT;                  // the crawl, seconds left
        public Vector2 cowerAt;               // where the child curled, for the window check
        // navigation "body"
        public Vector2 from;                // position at start of current state, for lunges
        public Vector2 armDir, gunDir, gunDir2;
        public int armSide, armN;
        public int room;
        public List<Vector2> path;
        public int pathI;
        /// <summary>
        /// Compared with the floor's version so a path built before the links changed gets rebuilt.
        /// </summary>
        public int navVer;                  // bumps when the floor's links change
        public Vector2 pathGoal;             // the target the path was built for
        public float pathT;                  // staleness clock
        public bool pathLost;                // last search gave up: retry later, scattered
        public float stuckT, sideT, flipT;
        public int stuckN;
        public Vector2 lastAt, sideDir;
        /// <summary>
        /// Gives the fraction of health left, where 1 is full; if maxHp is zero it yields NaN or
        /// infinity instead of throwing.
        /// </summary>
        public float Hurt => hp / maxHp;
    }

    // ---- Bullet ----
    public class Bullet
    {
        public Vector2 pos, vel, start;     // start: where it left, for the range falloff
        public float dmg, r = 0.12f, life, outT;
        public bool enemy;                  // enemy bullets hit player
        public bool golden;                 // one-shot everything, smashes walls
        public bool homing;                 // demon orb
        public bool throughWalls;           // demon orb, ghost wyrd — passes the tiles, can still be shot down
        public bool crit, knife;
        /// <summary>
        /// Counts down with each target passed through; the bullet can keep going while it stays
        /// above zero.
        /// </summary>
        public int pierce;                  // remaining
        public int bounce, chain;           // remaining
        public bool through;                // slam: passes walls for its range
        public bool big, sureCrit, sureBlast;  // great's blast, releaser/unction's sure crit and sure blast
        public WeaponSpecial special;
        public string proj;
        /// <summary>
        /// Starts at 1, so every bullet deals one point of damage to the bearer unless this is
        /// changed.
        /// </summary>
        public int hurt = 1;                // temple/ledger: the bearer takes 1
        public float knock = 1f;            // canoe/tiller/shrine: knock speed
        public string wid;                  // who shot it — the last kill's gun
        public float turn = 7f;             // mines: the seek's curve, off their own gait
        public bool explode;                // aspect / bullet dynamite: bursts where it stops
        public float blastMul = 1f;         // the wound's home, well behind the line
        public bool burns;                  // tries to light wood
        public bool slam;                   // escorted: falls at its range
        public bool last;                   // the one left over: dies where it lands
        public bool root;                   // lariat: once on the one it catches
        public bool back;                   // the Alamo coat's 10 percent: flies back
        public bool pull;                   // bear trap's wire: tears the player in
        public float life0;                 // its range, for the trail's fade
        public WeaponDef wdef;              // colour and flare
        public string src;                  // what's shooting at you: null their own bullets, a call for a call-out
        public float wait;                  // held back: the bow's full string, the repeater's hundredth hit
        public float curve, accel;          // degrees a second / /s — the wild meter's jitter
        public float seekT;                 // Duelist's first-shot seek: easing onto the mark, then it's free
        public int split;                  // Splitstring count
        public bool heavy, frag, half, reaim;  // Splitstring: the wide string, unrelted halves, catching up
        public float poison;                // poison damage to the target
        public float stun;                  // stun applied on hit
        public Enemy owner;                 // spawner reference for the demon-orb aftershock
        public bool dead;
        /// <summary>
        /// Must stay the same across the bullet's life, because level gates recognize a bullet by
        /// this value.
        /// </summary>
        public int id;            // stable, for level gates
        /// <summary>
        /// Null until needed; chain lightning uses it so it never strikes the same enemy twice.
        /// </summary>
        public HashSet<Enemy> hit;       // chain lightning
        // trail
        public Vector2 trailAt;
        public bool trailOn;
        public Ally ally;                   // friendly: owner's crew; the steer and the trait keep it their own
    }

    // ---- Prop ---- environment object
    public class Prop : Ent
    {
        public PropKind kind;
        public string art;              // Content.Spr key for drawing (bush etc.)
        public int variant;
        public bool flipped;            // mirrored draw (landscape facing)
        public bool pushable;           // move once, then it's the bandit's cover
        /// <summary>
        /// Half-extents from the centre, so the default footprint is 0.8 by 0.6 tiles.
        /// </summary>
        public Vector2 half = new Vector2(0.4f, 0.3f);
        public float hp = 10f;

        // switch roll-cover behaviour
        public bool blocksMove = true;
        public bool blocksShots = true;
        public bool destructible = true;

        public Vector2 vel;              // zero unless the prop is sliding
        public Vector2 axis;             // the rail direction
        public Track track;              // the loop it rides, or null
        public float s, sv;              // along the loop and its speed
        public int drive;                // the engine behind it: -1 astern, 0 none, 1 ahead
        public string tag;               // the griefing source that put it here, for the award
        public float burnT;

        // what fire eats, the trap's way: wood, burlap, hay, and dry brush
        static readonly HashSet<string> Wood = new HashSet<string>
        {
            "crate","barrel","table","table_flipped","hay","haystack","bush","cotton","pine","birch","deadtree","magnolia",
            "wagon","cart","stool","fence","ropefence","cratestack","barrelrow","woodpile","log","stump","tent","tentarmy",
            "bench","newsstand","hedge","fern","reeds","scrub","cypress","mangrove","canoe","pokertable","longtable",
            "toolbench","bedroll","cottonbale","fallentree","wheel","trough","hitch",
        };
        /// <summary>
        /// Anything explosive is kept out of the flammable set even when its art appears there, so
        /// it goes through the blast path and never the slow burn.
        /// </summary>
        public bool Flammable => Wood.Contains(art) && !Explosive;
        /// <summary>
        /// Counts as explosive when the kind is Tnt or the art is one of the three listed keys,
        /// regardless of kind.
        /// </summary>
        public bool Explosive => kind == PropKind.Tnt || art == "powderkeg" || art == "still" || art == "ammocrate";

        /// <summary>
        /// Overlap test between an axis-aligned box and a circle treated as a square, with both
        /// half-extents padded by rad. Touching edges do not count, because the comparison is
        /// strict.
        /// </summary>
        public bool Overlaps(Vector2 p, float rad)
        {
            return Mathf.Abs(p.x - pos.x) < half.x + rad && Mathf.Abs(p.y - pos.y) < half.y + rad;
        }
    }

    // ---- Pickup ---- world item: heart, coin, ammo, role item, weapon, utility
    public class Pickup : Ent
    {
        public PickupKind kind;
        public ItemKind itemKind;
        public string itemId;
        [NonSerialized] public bool herald;   // the mark hangs on this kill: the caller puts the banner up; the shot never saves
        public int amount = 1;
        public int price;              // shop items
        public int choice;             // card shrine: which world this stands by
        public int choiceSlot;         // card shrine: which face of the show — straight ahead, or behind you
        public float age;
        public bool magnet;
        public Vector2 vel;            // glancing a cover: it slides to a stop
        public Vector2 from, to;       // a barrel given, tumbling to its crate's foot
        public float flyT, flyDur;
        /// <summary>
        /// While the item is in flight, reports where it will land instead of where it is now, so
        /// checks aim at the landing spot.
        /// </summary>
        public Vector2 Rest => flyT > 0f ? to : pos;

        /// <summary>
        /// Anything that is neither a weapon nor a relic is looked up as a utility, so this must
        /// only be read on item pickups whose itemId matches its kind.
        /// </summary>
        public Rarity Rarity
        {
            get
            {
                if (itemKind == ItemKind.Weapon) return Content.Weapon(itemId).rarity;
                if (itemKind == ItemKind.Relic) return Content.Relic(itemId).rarity;
                return Content.Utility(itemId).rarity;
            }
        }
        public string ItemName
        {
            get
            {
                if (itemKind == ItemKind.Weapon) return Content.Weapon(itemId).name;
                if (itemKind == ItemKind.Relic) return Content.Relic(itemId).name;
                return Content.Utility(itemId).name;
            }
        }
        public string ItemDesc
        {
            get
            {
                if (itemKind == ItemKind.Weapon) return Content.Weapon(itemId).desc;
                if (itemKind == ItemKind.Relic) return Content.Relic(itemId).desc;
                return Content.Utility(itemId).desc;
            }
        }
        public string ItemSprite
        {
            get
            {
                if (itemKind == ItemKind.Weapon) return Content.Weapon(itemId).Sprite;
                if (itemKind == ItemKind.Relic) return Content.Relic(itemId).Sprite;
                return Content.Utility(itemId).sprite;
            }
        }
    }

    // ---- Chest ----
    public class Chest : Ent
    {
        public Rarity tier;
        public bool opened;
        public bool free;     // the count's check: no key given up
        public bool supply;   // cover's cache: ammo, not iron
        public int bonusGold;
    }

    // ---- Hazard ---- placed by rooms (spikes, fire, dynamite)
    public class Hazard : Ent
    {
        public HazardKind kind;
        public float t;
        public bool sprung;
        public bool byPlayer;                // dynamite: for the award
        public string src;                   // who lit it, for the confession
        /// <summary>
        /// A negative life means the hazard never expires on its own and only ends when triggered.
        /// </summary>
        public float life = -1;              // <0 = lives forever (until triggered)
        public bool lethal;                  // spikes that fling, debris that hurts both sides
        public bool deep;                    // the canyon: the run's own low hazard
        public bool slick;                   // lubricant: catches a bowl's pitch mid-throw
        public float bite;                   // Deadmarsh tar: how long the mire holds you
        public bool own;                     // a still that hasn't blown: stepping in it lights it
    }

    // ---- Bomb ---- thrown canister (dynamite wizard, player dynamite)
    public class Bomb : Ent
    {
        public BombKind kind;
        public Vector2 from, to;
        /// <summary>
        /// Length of the toss in seconds, 0.7 by default.
        /// </summary>
        public float t, dur = 0.7f;    // toss time
        /// <summary>
        /// The countdown starts only once the bomb has landed, not during the toss.
        /// </summary>
        public float fuse;             // explode this many seconds after landing
        public float radius = 1.8f, dmg = 12f;
        public float height;           // visual arc
        public bool byPlayer, landed;
        public string src;             // a keg: your own name, so the still you burn is yours
        public bool keg;               // tossed while it deals: the fire's beat on landing
    }

    // ---- hired hand: the deputy in his badge, the boat's bounty hunter in his own coat ----
    public class Ally : Enemy
    {
        public string kind;            // "deputy" | "hunter"
        public string title;           // the badge's own country: town, mine, bayou
        public bool mortal;            // dies for good: the dark woman's, unless her coat saves a hunter
        public bool ghost;             // survives a downing and stands back up for the rest of the room
        public bool melee;             // Powder Wolf's pack: runs in, claws, no gun to draw
        public bool down;              // bled out: waits for the room, or the black woman at her coat
        public bool mounted;           // riding Wolf's horse: she keeps her seat out of the room until they're in it
        public string heroId;          // which deputy: darning stitch, reel, long howl
        public WeaponDef gun;
        public float fireT;
        public float hitCd;
        public Enemy mark;             // the Deadshot's offer
        /// <summary>
        /// A negative life means the ally stays until the fight ends; any other value is a
        /// countdown.
        /// </summary>
        public float life = -1f;       // <0 = waits for the fight's end; else her ride runs out
        public float gunMul = 1f;
        /// <summary>
        /// Set to -1 when there is no fixed bay.
        /// </summary>
        public int home = -1;          // the bay (room id) she works out of; -1 her own room, or the street
        public Vector2 walkTo;         // the store's order: walk here, then serve
        public bool arriving;          // still on her feet for the walk
        public float arriveT;          // a pinned storekeeper's security check: seconds on his floor
        public float lostT;            // the chase's clock with no man's eyes on you: to a deputy, none means gone
    }

    // ---- A thrown knife or a bounced bullet — loose in the world, paving another from the crash ----
    public class Bouncer : Ent
    {
        public string kind;            // knife | bullet
        /// <summary>
        /// When this reaches zero the knife or bullet expires.
        /// </summary>
        public int left;               // bounces left; 0 expires somewhere
        // rope bullets: the wire holding it to the rider's hand
        public float dmg, spin;        // the throw's strike; a bullet cannot hurt through the skyward arc
        public Enemy target;           // found by the skyward arc
        public bool home;              // riding the wire back to the sling
        public Vector2 vel;
        // what the bullet hit on the way up: struck going down, never the other way
        public HashSet<Enemy> hit = new HashSet<Enemy>();
    }

    // ---- NPC: shopkeeper, shrine, quest giver ----
    public class Npc : Ent
    {
        public Interact kind;
        public bool used;
        public string sprite;
        // a citizen going somewhere and doing something: speed>0 walks to (or past)
        // `to` — never past its own dwelling room — then idles its chore, carrying,
        // opening, and at a shop switching the little bell on from the stoop
        public Vector2 to;
        public Vector2 face = Vector2.down;
        public float speed;
        public int index;                    // which node its chore belongs to
        public int uses;                     // the poor-box and candle trade: turned coins given so far
        public string name;
        public string talk;                  // what the citizen says to you, once
        public bool talked;
        public bool seated;
        public bool roam;                    // the arrangement came loose: confused, wrong room, eyes until you go
        public float waitT;                  // a chore shorter than the best part of an idle round
        public string chore;                 // what she calls it, said outside her windows
        public bool act;                     // coaxed presently: carries and opens — the one file the counting allows at its child
        public bool load;                    // carries the stroll's giveaway in hand until it's spent
        public string indoor;                // the office she goes indoors to: a notary's silhouette in another room's light
        public float fade = 1f;              // air coming in, not the door opening
        /// <summary>
        /// An NPC with no speed always counts as arrived. A moving one counts as arrived within
        /// about 0.22 tiles of to, since 0.05 is the squared distance.
        /// </summary>
        public bool Arrived => speed <= 0f || (pos - to).sqrMagnitude < 0.05f;
    }

    // ---- the hit and run's dog: Catching him's, Briarpatch's too; none other bites ----
    public class Dog : Ent
    {
        public Enemy target;
        public float biteT;
        public bool running;
        public bool biting;
        public float facing = 1f;
    }

    // ---- desert rider ----
    public class Rider : Ent
    {
        public Vector2 vel;
        public float life;
        public bool cattle;        // the run's window: through once, cripples ambushers
    }

    // ---- events out ----
    public struct SimEvent
    {
        public Ev type;
        public Vector2 pos, dir;
        public float value;
        public string text;
        /// <summary>
        /// The default 0xFFFFFFFF is white; a value of 0 has no special meaning here.
        /// </summary>
        public uint color;          // float text tint; 0xFFFFFFFF = white
        public SimEvent(Ev t, Vector2 p, Vector2 d = default, float v = 0, string s = null, uint c = 0xFFFFFFFF)
        { type = t; pos = p; dir = d; value = v; text = s; color = c; }
    }
}
