/*
 * Holds the game's static catalogue of weapons, relics, utilities, enemies, biomes, riders and
 * deeds, plus the career state that decides what is unlocked, and answers lookups by id. The
 * static constructor finishes the tables in a fixed order: field initializers, AddMore, AddItems2,
 * AddHeroKit, AddBiomes, the boss health ladder, the prop manifests, Overhaul, boss scaling,
 * default weapon descriptions, then ItemsOverhaul. Each step finds entries by id and edits them in
 * place, so an entry must exist before any step touches it, and the last writer of a field wins.
 * BankRun folds a run into Stats; DeedValue previews an unbanked run.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rogue.Sim
{
    /// <summary>
    /// Every table here is shared across the process, and the static constructor completes them
    /// before any member is first used. The lookups hand back the stored definitions themselves,
    /// not copies: the definitions are classes, which is why statements such as Weapon(id).desc =
    /// ... change the entry in the list. So an edit made anywhere, at load or during play, is seen
    /// by every later reader of that id.
    /// </summary>
    public static class Content
    {
        /// <summary>
        /// One taunt per boss, keyed by the boss's enemy id (the same ids as the EnemyDef entries
        /// with boss=true, including boss_tutor and boss_voss). The two-part lines are joined with
        /// + only to keep the source short; each value is a single string.
        /// </summary>
        static readonly Dictionary<string, string> bossLines = new Dictionary<string, string>
        {
            { "boss_tutor",    "Toll road, friend. Two bits a head. Yours included." },
            { "boss_voss",     "Every man you buried on those trails worked for me. "
                             + "I have come to collect." },
            { "boss_bandit",   "You walked a long way to die in my desert, gringo." },
            { "boss_prophet",  "I asked the Lord for rain. He sent me a sinner instead." },
            { "boss_marshal",  "This is my town. The law here is whatever I say it is." },
            { "boss_dentist",  "Sit down. This will only hurt until you stop moving." },
            { "boss_bear",     "*A roar that shakes the needles off the pines.*" },
            { "boss_trapper",  "Mind your step. Everything in these woods is mine, "
                             + "and all of it bites." },
            { "boss_colonel",  "The war is not over, sir. Not on my land." },
            { "boss_lady",     "You are tracking mud across my floor. Hobbs! The good rifle." },
            { "boss_baron",    "Every man has his price. Yours is one bullet." },
            { "boss_chief",    "You are under arrest. Resisting is the part I enjoy." },
            { "boss_miner",    "Nobody leaves my mine with full pockets. Most do not leave at all." },
            { "boss_powder",   "Careful where you shoot, dear. Half of this room is powder." },
            { "boss_rustler",  "That is a fine horse you rode in on. I will take good care of it." },
            { "boss_bison",    "*It paws the ground. The whole canyon hears it.*" },
            { "boss_madame",   "The swamp keeps what it is given, chéri. Tonight I give it you." },
            { "boss_gator",    "*The water goes still. Then it does not.*" },
            { "boss_general",  "Gentlemen, a deserter. Make an example of him." },
            { "boss_sergeant", "On your feet, maggot! Nobody gave you leave to breathe." },
        };
        /// <summary>
        /// Returns the taunt for a boss id, or null when the id has no line, so callers must handle
        /// a missing taunt. A null id is not allowed: Dictionary.TryGetValue throws
        /// ArgumentNullException for a null key.
        /// </summary>
        public static string BossLine(string id)
        {
            string line;
            return bossLines.TryGetValue(id, out line) ? line : null;
        }

        // STARTERS AND ITEMS
        static readonly HashSet<string> Handguns = new HashSet<string> {
            "peacemaker","brother","gamblerpepper","undertakerderr","lonestar",
            "pocket38","lightning","dragoon","buntline","howdah","ladyluck",
            "st_pepper","st_syringe","st_flare","st_derringer","st_pocket",
            "derringer","pepperbox","navycolt","schofield","volcanic","lemat",
            "widowmaker","deadmanshand","twins","thunderer"};

        /// <summary>
        /// Weapons appended to Weapons by AddMore. Several of them (pocket38, sawedoff, bow,
        /// hatchet, henry, lightning, dragoon and most of the legendaries) are retuned field by
        /// field in Overhaul, which runs later, so a value set here is only the final one when
        /// Overhaul leaves that field alone. Entries with no desc get a generated one in the static
        /// constructor.
        /// </summary>
        static readonly List<WeaponDef> MoreWeapons = new List<WeaponDef> {
            new WeaponDef{id="pocket38",name="Pocket .38",rarity=Rarity.Common,desc="Weak shots, quick trigger, quick reload.",damage=3f,interval=0.15f,spread=6f,speed=16f,mag=5,reload=0.8f,maxAmmo=200,range=8f},
            new WeaponDef{id="sawedoff",name="Sawed-Off",rarity=Rarity.Common,damage=2.4f,interval=0.3f,spread=34f,speed=14f,mag=2,reload=1f,maxAmmo=70,pellets=5,range=5f,knock=3f},
            new WeaponDef{id="bow",name="Hunting Bow",rarity=Rarity.Common,damage=9f,interval=0.55f,spread=1f,speed=18f,mag=1,reload=0.25f,maxAmmo=-1,range=13f,pierce=1,proj="arrow"},
            new WeaponDef{id="hatchet",name="Throwing Hatchets",rarity=Rarity.Common,damage=8f,interval=0.5f,spread=2f,speed=12f,mag=2,reload=0.7f,maxAmmo=-1,range=8f,bounce=1,proj="hatchet",special=WeaponSpecial.Knives},
            new WeaponDef{id="henry",name="Henry Rifle",rarity=Rarity.Rare,desc="Sixteen in the tube: a long magazine and a slow reload.",damage=5f,interval=0.24f,spread=2f,speed=23f,mag=16,reload=2f,maxAmmo=200,range=15f},
            new WeaponDef{id="lightning",name="Colt Lightning",rarity=Rarity.Rare,damage=3.6f,interval=0.12f,spread=5f,speed=18f,mag=6,reload=0.9f,maxAmmo=240,auto=true},
            new WeaponDef{id="blunderbuss",name="Blunderbuss",rarity=Rarity.Rare,damage=2.2f,interval=0.6f,spread=44f,speed=13f,mag=1,reload=1.1f,maxAmmo=50,pellets=11,range=5.5f,knock=5f},
            new WeaponDef{id="dragoon",name="Walker Dragoon",rarity=Rarity.Rare,damage=10f,interval=0.42f,spread=2f,speed=20f,mag=6,reload=1.5f,maxAmmo=120,knock=3f},
            new WeaponDef{id="buntline",name="Buntline Special",rarity=Rarity.Rare,damage=6f,interval=0.3f,spread=0f,speed=26f,mag=6,reload=1.1f,maxAmmo=150,range=18f,critBonus=0.2f},
            new WeaponDef{id="elephant",name="Elephant Gun",rarity=Rarity.Epic,damage=30f,interval=0.5f,spread=1f,speed=28f,mag=2,reload=1.6f,maxAmmo=50,range=16f,pierce=2,knock=6f},
            new WeaponDef{id="maresleg",name="Mare's Leg",rarity=Rarity.Epic,damage=6f,interval=0.17f,spread=4f,speed=21f,mag=9,reload=1.2f,maxAmmo=220,auto=true},
            new WeaponDef{id="howdah",name="Howdah Pistol",rarity=Rarity.Epic,damage=12f,interval=0.13f,spread=6f,speed=19f,mag=4,reload=1.3f,maxAmmo=100,knock=3f},
            new WeaponDef{id="dynabow",name="Powder-Keg Bow",rarity=Rarity.Epic,damage=8f,interval=0.7f,spread=1f,speed=17f,mag=1,reload=0.3f,maxAmmo=60,range=12f,proj="firearrow",special=WeaponSpecial.Explosive},
            new WeaponDef{id="dragonsbreath",name="Dragon's Breath",rarity=Rarity.Legendary,damage=3f,interval=0.35f,spread=30f,speed=15f,mag=2,reload=0.9f,maxAmmo=120,pellets=9,range=6.5f,proj="firepellet",special=WeaponSpecial.Dragon},
            new WeaponDef{id="ladyluck",name="Lady Luck",rarity=Rarity.Legendary,damage=6f,interval=0.2f,spread=2f,speed=20f,mag=6,reload=0.9f,maxAmmo=-1,special=WeaponSpecial.LadyLuck},
            new WeaponDef{id="themule",name="The Mule",rarity=Rarity.Legendary,damage=12f,interval=0.45f,spread=2f,speed=20f,mag=5,reload=1.3f,maxAmmo=140,knock=9f,special=WeaponSpecial.Mule},
            new WeaponDef{id="ironhorse",name="Iron Horse",rarity=Rarity.Legendary,damage=14f,interval=0.5f,spread=0f,speed=30f,mag=5,reload=1.6f,maxAmmo=100,range=20f,pierce=99,proj="spike",special=WeaponSpecial.Spike},
            new WeaponDef{id="trapgun",name="Stone's Trap Gun",rarity=Rarity.Legendary,damage=9f,interval=0.45f,spread=1f,speed=16f,mag=3,reload=1.2f,maxAmmo=60,range=9f,special=WeaponSpecial.TrapShot},
            new WeaponDef{id="pickaxe",name="Crowe's Pickaxe",rarity=Rarity.Legendary,damage=9f,interval=0.5f,spread=0f,speed=13f,mag=1,reload=0.45f,maxAmmo=-1,range=8.5f,pierce=99,proj="pickaxe",special=WeaponSpecial.Boomerang},
            new WeaponDef{id="sabre",name="The Colonel's Sabre",rarity=Rarity.Legendary,damage=10f,interval=0.3f,spread=0f,speed=1f,mag=4,reload=0.6f,maxAmmo=-1,range=2.5f,knock=3f,special=WeaponSpecial.Sabre},
            new WeaponDef{id="rod",name="Marguerite's Catfish Rod",rarity=Rarity.Legendary,damage=8f,interval=0.4f,spread=0f,speed=15f,mag=1,reload=0.6f,maxAmmo=-1,range=9.5f,proj="hook",special=WeaponSpecial.Hook},
            new WeaponDef{id="cannon",name="Stroud's Field Piece",rarity=Rarity.Legendary,damage=16f,interval=0.6f,spread=0f,speed=11f,mag=1,reload=1.5f,maxAmmo=40,range=11f,pierce=99,knock=6f,proj="cannonball",special=WeaponSpecial.Cannon},
            new WeaponDef{id="twins",name="The Twins",rarity=Rarity.Legendary,damage=5f,interval=0.16f,spread=3f,speed=20f,mag=12,reload=1.2f,maxAmmo=-1,special=WeaponSpecial.Twins},
        };

        /// <summary>
        /// Relics appended to Relics by AddMore. ItemsOverhaul runs last and rewrites many of these
        /// descriptions through P, so for those ids the text here is never shown; for example
        /// poncho_buffalo ends up as "+2 armor." and amulet_dice as "+20% critical chance...".
        /// </summary>
        static readonly List<RelicDef> MoreRelics = new List<RelicDef> {
            R("poncho_buffalo","Buffalo Robe",Rarity.Common,RelicSlot.Poncho,"Dodge roll travels 25% farther."),
            R("poncho_oilskin","Oilskin Slicker",Rarity.Rare,RelicSlot.Poncho,"Explosions cannot hurt you."),
            R("poncho_mourning","Mourning Shawl",Rarity.Epic,RelicSlot.Poncho,"When you are hit, enemies and their bullets slow to 35% speed for 2.5s."),
            R("poncho_ghost","Ghost Rider's Duster",Rarity.Legendary,RelicSlot.Poncho,"Dodge roll has no recovery: roll again the moment you land. Rolling through an enemy damages it."),
            R("hat_coonskin","Coonskin Cap",Rarity.Common,RelicSlot.Hat,"Bullets fly 25% farther."),
            R("hat_derby","Gambler's Derby",Rarity.Rare,RelicSlot.Hat,"The perfect-reload zone is twice as wide."),
            R("hat_undertaker","Undertaker's Top Hat",Rarity.Epic,RelicSlot.Hat,"Every 12th kill drops a whiskey (heals 1 heart)."),
            R("hat_devil","El Diablo's Sombrero",Rarity.Legendary,RelicSlot.Hat,"Your dodge roll leaves a trail of fire for 3s. Fire cannot hurt you."),
            R("star_bounty","Bounty Hunter's Badge",Rarity.Common,RelicSlot.Star,"+1 gold from every kill."),
            R("star_sheriff","Sheriff's Star",Rarity.Rare,RelicSlot.Star,"+25% damage to bosses."),
            R("star_railroad","Railroad Detective's Shield",Rarity.Epic,RelicSlot.Star,"The first locked chest on every floor opens without a key."),
            R("bullet_wadcutter","Wadcutters",Rarity.Common,RelicSlot.Bullet,"+10% damage and +50% knockback."),
            R("bullet_twin","Double-Charged Loads",Rarity.Rare,RelicSlot.Bullet,"18% chance to fire a second bullet (half damage) for free."),
            R("bullet_poison","Rattler Venom Rounds",Rarity.Rare,RelicSlot.Bullet,"Bullets poison: 10 damage a second for 3s."),
            R("bullet_explosive","Blasting-Cap Rounds",Rarity.Epic,RelicSlot.Bullet,"Every 6th shot explodes on impact."),
            R("bullet_judgement","Judgement Day Rounds",Rarity.Legendary,RelicSlot.Bullet,"Every kill with a bullet fires 6 bullets from the body at the nearest enemies."),
            R("amulet_dice","Loaded Dice",Rarity.Common,RelicSlot.Amulet,"+8% critical chance. Criticals deal x2.5 instead of x2."),
            R("amulet_compass","Brass Compass",Rarity.Common,RelicSlot.Amulet,"Shows the boss, shops and treasure rooms on the map."),
            R("amulet_bearclaw","Bear Claw Necklace",Rarity.Rare,RelicSlot.Amulet,"After a kill: +30% movement speed for 2s."),
            R("amulet_goldtooth","Gold Tooth",Rarity.Rare,RelicSlot.Amulet,"Every $60 you collect gives +1 armor (up to 4)."),
            R("amulet_hourglass","Stagecoach Hourglass",Rarity.Epic,RelicSlot.Amulet,"Your active item recharges one room sooner."),
            R("poncho_bear","Old Scratch's Pelt",Rarity.Legendary,RelicSlot.Poncho,"+1 heart. Any enemy that touches you takes heavy damage and is thrown back."),
            R("hat_trapper","The Trapper King's Cap",Rarity.Legendary,RelicSlot.Hat,"Every enemy you kill leaves a bear trap where it fell. Your traps never bite you."),
            R("bullet_brand","Hollister's Branding Iron",Rarity.Legendary,RelicSlot.Bullet,"Enemies you hit are branded for 4s: branded enemies take +40% damage from everything."),
            R("amulet_gator","Ironjaw's Tooth",Rarity.Legendary,RelicSlot.Amulet,"Stand still for 1s: your next shot deals x3 damage."),
            R("star_chief","The Captain's Shield",Rarity.Legendary,RelicSlot.Star,"Each hit has a 15% chance to cuff the enemy: stunned for 2s (bosses 0.5s)."),
            R("amulet_lastbullet","The Last Bullet",Rarity.Legendary,RelicSlot.Amulet,"If the last round in your magazine kills, the magazine refills instantly and your next shot deals x2 damage."),
        };

        /// <summary>
        /// Utility definitions appended by AddMore. ItemsOverhaul later resets their room counts
        /// and descriptions through SetUtility.
        /// </summary>
        static readonly List<UtilityDef> MoreUtilities = new List<UtilityDef> {
            new UtilityDef{id="beartrap",name="Bear Trap Kit",rarity=Rarity.Common,kind=UtilityKind.BearTrap,rooms=2,sprite="hz_trap"},
            new UtilityDef{id="smoke",name="Smoke Pot",rarity=Rarity.Common,kind=UtilityKind.Smoke,rooms=3,sprite="fx_smoke"},
            new UtilityDef{id="dynabundle",name="Dynamite Bundle",rarity=Rarity.Rare,kind=UtilityKind.DynaBundle,rooms=3,sprite="pk_dynamite"},
            new UtilityDef{id="lasso",name="Lasso",rarity=Rarity.Rare,kind=UtilityKind.Lasso,rooms=1,sprite="pk_key"},
            new UtilityDef{id="tonic",name="Pep Tonic",rarity=Rarity.Rare,kind=UtilityKind.Tonic,rooms=3,sprite="pk_whiskey"},
            new UtilityDef{id="bandolier",name="Bandolier",rarity=Rarity.Epic,kind=UtilityKind.Bandolier,rooms=3,sprite="pk_ammo"},
            new UtilityDef{id="horn",name="Thunderhoof's Horn",rarity=Rarity.Legendary,kind=UtilityKind.Horn,rooms=2,sprite="ut_horn"},
            new UtilityDef{id="deck",name="Marked Deck",rarity=Rarity.Epic,kind=UtilityKind.Deck,rooms=2,sprite="pk_coin"},
        };

        /// <summary>
        /// Enemies appended by AddBiomes, both regular foes used in the biome pools and the
        /// second-trail and second-boss bosses. The gold given to bosses here is replaced there by
        /// the flat 35 for every boss, and boss hp for any boss assigned to a biome is replaced by
        /// the stage ladder in the static constructor and then scaled.
        /// </summary>
        static readonly List<EnemyDef> MoreEnemies = new List<EnemyDef> {
            new EnemyDef{id="scorpion",name="Bark Scorpion",sprite="an_scorpion",brain=Brain.Biter,hp=8,cost=1,speed=3f,radius=0.28f},
            new EnemyDef{id="pistolero",name="Pistolero",sprite="CH:COWHAND",brain=Brain.Gunman,hp=14,cost=3,burst=2,shots=2,spread=16f,fireEvery=2f,bulletSpeed=8f,tint=0xFFE8C8A0},
            new EnemyDef{id="cardsharp",name="Card Sharp",sprite="CH:GAMBLER",brain=Brain.Knifer,hp=13,cost=2,speed=3f,fireEvery=1.7f,bulletSpeed=9.5f,proj="card",tint=0xFFD8C0F0},
            new EnemyDef{id="powderkid",name="Powder Kid",sprite="CH:DEWEY",brain=Brain.Kamikaze,hp=9,cost=2,speed=4.1f,tint=0xFFFFB0A0},
            new EnemyDef{id="claimjumper",name="Claim Jumper",sprite="CH:MINER",brain=Brain.Gunman,hp=15,cost=2,burst=3,fireEvery=2.2f,tint=0xFFC8D0E0},
            new EnemyDef{id="pickman",name="Pick Man",sprite="CH:BLACKSMITH",brain=Brain.Brawler,hp=24,cost=2,speed=2.2f,tint=0xFFD0C0B0},
            new EnemyDef{id="blaster",name="Powder Man",sprite="CH:MINER",brain=Brain.Dynamiter,hp=16,cost=3,fireEvery=2.8f},
            new EnemyDef{id="bat",name="Cave Bat",sprite="an_bat",brain=Brain.Flyer,hp=5,cost=1,speed=3.8f,radius=0.24f,flying=true,fireEvery=1.6f},
            new EnemyDef{id="foreman",name="Shift Foreman",sprite="CH:MCGOWAN",brain=Brain.Officer,hp=20,cost=4,burst=2,fireEvery=2.4f,tint=0xFFE0D0B0},
            new EnemyDef{id="powdermonkey",name="Powder Monkey",sprite="CH:DEWEY",brain=Brain.Kamikaze,hp=10,cost=2,speed=4.2f,tint=0xFFA0A8B8},
            new EnemyDef{id="cougar",name="Cougar",sprite="an_cougar",brain=Brain.Pouncer,hp=16,cost=3,speed=3.4f,radius=0.36f,fireEvery=1.8f},
            new EnemyDef{id="poacher",name="Poacher",sprite="CH:COWHAND",brain=Brain.Rifleman,hp=14,cost=3,fireEvery=2.8f,telegraph=0.9f,bulletSpeed=15f,tint=0xFFB8D0A8},
            new EnemyDef{id="rustler",name="Rustler",sprite="CH:COWHAND",brain=Brain.Bola,hp=16,cost=3,fireEvery=2.6f,bulletSpeed=9f,tint=0xFFF0C8A8},
            new EnemyDef{id="bushwhacker",name="Bushwhacker",sprite="CH:BOONE",brain=Brain.Rifleman,hp=15,cost=3,fireEvery=2.6f,telegraph=0.85f,bulletSpeed=16f,tint=0xFFE0B090},
            new EnemyDef{id="bison",name="Bison",sprite="an_bison",brain=Brain.Brawler,hp=34,cost=4,speed=2.4f,radius=0.6f},
            new EnemyDef{id="desperado",name="Desperado",sprite="CH:BOONE",brain=Brain.Gunman,hp=18,cost=3,burst=4,fireEvery=2.1f,bulletSpeed=9f,spread=8f,tint=0xFFB0A0A0},
            new EnemyDef{id="duelist",name="Duelist",sprite="CH:DOC",brain=Brain.Knifer,hp=18,cost=3,speed=3.2f,fireEvery=1.5f,bulletSpeed=10.5f,tint=0xFFF0E8D8},
            new EnemyDef{id="butler",name="House Guard",sprite="CH:BARKEEP",brain=Brain.Shotgunner,hp=22,cost=3,shots=6,spread=36f,fireEvery=2.4f,speed=2f,tint=0xFFD8D8E8},
            new EnemyDef{id="gator",name="Alligator",sprite="an_gator",brain=Brain.Pouncer,hp=30,cost=4,speed=2f,radius=0.55f,fireEvery=2.2f},
            new EnemyDef{id="moonshiner",name="Moonshiner",sprite="CH:CLANCY",brain=Brain.Bottler,hp=20,cost=3,fireEvery=2.8f,tint=0xFFC0D8B8},
            new EnemyDef{id="riverpirate",name="River Pirate",sprite="CH:JIM",brain=Brain.Knifer,hp=18,cost=3,speed=3f,fireEvery=1.6f,bulletSpeed=10f,tint=0xFFB8C8B0},
            new EnemyDef{id="swamptrapper",name="Swamp Trapper",sprite="CH:DEWEY",brain=Brain.Trapper,hp=20,cost=3,burst=2,fireEvery=2.5f,tint=0xFFA8C8A0},
            new EnemyDef{id="cottonmouth",name="Cottonmouth",sprite="an_snake",brain=Brain.Biter,hp=9,cost=1,speed=3f,radius=0.26f,tint=0xFF88A878},
            new EnemyDef{id="copper",name="Beat Copper",sprite="CH:TOWNSMAN",brain=Brain.Officer,hp=24,cost=4,burst=2,fireEvery=2.2f,bulletSpeed=9f,tint=0xFFA8B8E8},
            new EnemyDef{id="bodyguard",name="Bodyguard",sprite="CH:BLACKSMITH",brain=Brain.Brute,hp=46,cost=5,speed=1.9f,radius=0.4f,fireEvery=2.2f,tint=0xFF9098A8},
            new EnemyDef{id="trooper",name="Trooper",sprite="CH:COWHAND",brain=Brain.Gunman,hp=20,cost=3,burst=3,fireEvery=1.9f,bulletSpeed=9.5f,spread=6f,tint=0xFFA0B4E8},
            new EnemyDef{id="sergeant",name="Sergeant",sprite="CH:MCGOWAN",brain=Brain.Officer,hp=28,cost=4,burst=2,fireEvery=2.2f,bulletSpeed=9.5f,tint=0xFFA0B4E8},
            new EnemyDef{id="cannoncrew",name="Mortar Crew",sprite="CH:BLACKSMITH",brain=Brain.Mortar,hp=26,cost=4,shots=2,fireEvery=3.4f,speed=1.4f,tint=0xFFA0B4E8},
            new EnemyDef{id="saber",name="Cavalry Saber",sprite="CH:JIM",brain=Brain.Brawler,hp=24,cost=3,speed=2.8f,tint=0xFFA0B4E8},
            new EnemyDef{id="sharpshooter",name="Sharpshooter",sprite="CH:TOWNSMAN",brain=Brain.Rifleman,hp=16,cost=3,fireEvery=2.4f,telegraph=0.8f,bulletSpeed=17f,tint=0xFFA0B4E8},
            new EnemyDef{id="boss_prophet",name="Brother Ezekiel, the Desert Prophet",sprite="CH:DOC",brain=Brain.BossProphet,hp=300,boss=true,speed=2.2f,radius=0.55f,scale=2,tint=0xFFF0E0C0},
            new EnemyDef{id="boss_dentist",name="Doc Hargrove, Gambler and Dentist",sprite="CH:GAMBLER",brain=Brain.BossDentist,hp=420,boss=true,speed=2.7f,radius=0.55f,scale=2,tint=0xFFE0D0F0},
            new EnemyDef{id="boss_powder",name="Mother Lode, the Powder Widow",sprite="CH:WIDOW",brain=Brain.BossPowder,hp=420,boss=true,speed=2.3f,radius=0.55f,scale=2,tint=0xFFE0C8B0},
            new EnemyDef{id="boss_trapper",name="Jeremiah Stone, the Trapper King",sprite="CH:DEWEY",brain=Brain.BossTrapper,hp=540,boss=true,speed=2.6f,radius=0.55f,scale=2,tint=0xFFC8D8B8},
            new EnemyDef{id="boss_bison",name="Thunderhoof, the White Bison",sprite="an_bossbison",brain=Brain.BossBison,hp=540,boss=true,speed=3f,radius=0.95f,scale=2},
            new EnemyDef{id="boss_lady",name="Miss Eudora Calhoun, Lady of the House",sprite="CH:WIDOW",brain=Brain.BossLady,hp=660,boss=true,speed=2.4f,radius=0.55f,scale=2,tint=0xFFF0D8E8},
            new EnemyDef{id="boss_gator",name="Old Ironjaw",sprite="an_bossgator",brain=Brain.BossGator,hp=660,boss=true,speed=2.6f,radius=0.95f,scale=2,tint=0xFFC8E0B8},
            new EnemyDef{id="boss_chief",name="Captain Josiah Rourke, Chief of Police",sprite="CH:TOWNSMAN",brain=Brain.BossChief,hp=800,boss=true,speed=2.3f,radius=0.55f,scale=2,tint=0xFFA8B8F0},
            new EnemyDef{id="boss_sergeant",name="Sergeant-Major 'Iron' Kowalski",sprite="CH:BLACKSMITH",brain=Brain.BossSergeant,hp=800,boss=true,speed=1.9f,radius=0.6f,scale=2,tint=0xFFA0B4E8},
            new EnemyDef{id="boss_miner",name="Silas Crowe, the Mine Boss",sprite="CH:BLACKSMITH",brain=Brain.BossMiner,hp=420,boss=true,speed=2.3f,radius=0.55f,scale=2,gold=50,tint=0xFFD8C8B0},
            new EnemyDef{id="boss_rustler",name="Dutch Hollister, King of the Rustlers",sprite="CH:COWHAND",brain=Brain.BossRustler,hp=540,boss=true,speed=2.7f,radius=0.55f,scale=2,gold=50,tint=0xFFF0C090},
            new EnemyDef{id="boss_madame",name="Madame Lenoir, Queen of the Bayou",sprite="CH:WIDOW",brain=Brain.BossMadame,hp=660,boss=true,speed=2.3f,radius=0.55f,scale=2,gold=60,tint=0xFFD8F0D0},
            new EnemyDef{id="boss_general",name="General Ambrose Stroud",sprite="CH:MCGOWAN",brain=Brain.BossGeneral,hp=800,boss=true,speed=2f,radius=0.6f,scale=2,gold=80,tint=0xFFA8B8F0},
        };

        /// <summary>
        /// Second batch of weapons, relics and utilities, appended straight onto the public lists
        /// after AddMore has run. It must run before Overhaul and ItemsOverhaul, which look up
        /// gamblerpepper, bellringer, rattlerifle, amulet_nail, whiskeybarrel and others by id and
        /// would throw if they were absent. A desc of "" here is kept as empty later, because the
        /// default-description pass only fills null.
        /// </summary>
        static void AddItems2()
        {
            // Several texts given here are replaced in Overhaul: gamblerpepper, bellringer,
            // thunderer and stelmo get desc "", and rattlerifle has poisonJump turned off and
            // slowPoison and poisonHop added instead.
            Weapons.AddRange(new[] {
                new WeaponDef{id="brother",name="Peacemaker's Brother",rarity=Rarity.Common,damage=3.2f,interval=0.34f,spread=2f,speed=17f,mag=6,reload=1.1f,maxAmmo=180,parallel=true,desc=""},
                new WeaponDef{id="gamblerpepper",name="Gambler's Pepperbox",rarity=Rarity.Rare,damage=3.4f,interval=0.30f,spread=9f,speed=16f,mag=8,reload=1.2f,maxAmmo=200,randomVolley=true,desc="Four barrels and no telling how many go off: every pull fires one to four bullets."},
                new WeaponDef{id="bellringer",name="Bell Ringer",rarity=Rarity.Rare,damage=4.5f,interval=0.28f,spread=3f,speed=18f,mag=6,reload=1.0f,maxAmmo=180,bell=true,desc="Every third hit on the same man rings his bell: he is stunned for a second."},
                new WeaponDef{id="rattlerifle",name="Rattlesnake Rifle",rarity=Rarity.Epic,damage=6f,interval=0.38f,spread=1f,speed=22f,mag=8,reload=1.6f,maxAmmo=140,range=14f,poisons=true,poisonJump=true,desc="Poisons what it hits. A man who dies poisoned passes it to the nearest one."},
                new WeaponDef{id="huntersharps",name="Buffalo Hunter's Sharps",rarity=Rarity.Epic,damage=34f,interval=1.1f,spread=0f,speed=30f,mag=1,reload=1.4f,maxAmmo=45,range=22f,pierce=99,knock=4f,throughWalls=true,desc="Slow to fire."},
                new WeaponDef{id="stelmo",name="Saint Elmo's Shotgun",rarity=Rarity.Epic,damage=2.6f,interval=0.5f,spread=30f,speed=14f,mag=2,reload=1.1f,maxAmmo=80,pellets=7,range=6f,knock=2f,groundFire=true,proj="firepellet",desc="Burning shot: where the pellets fall, the ground burns for a moment."},
                new WeaponDef{id="spikegun",name="Railroad Spike Gun",rarity=Rarity.Epic,damage=14f,interval=0.55f,spread=1f,speed=20f,mag=3,reload=1.5f,maxAmmo=70,range=12f,knock=7f,proj="spike",pin=true,desc="Pinned enemies are stunned and take 50% more damage."},
                new WeaponDef{id="surveyor",name="The Surveyor",rarity=Rarity.Legendary,damage=8f,interval=0.30f,spread=0f,speed=20f,mag=7,reload=1.2f,maxAmmo=160,range=16f,bounce=1,homeAfterBounce=true,desc="Every bullet glances off the first wall it meets and turns toward the nearest enemy."},
                new WeaponDef{id="coyotebow",name="Coyote's Bow",rarity=Rarity.Legendary,damage=10f,interval=0.2f,spread=0f,speed=20f,mag=1,reload=0.2f,maxAmmo=-1,range=15f,pierce=1,proj="arrow",desc="Hold to draw: the longer you hold, the harder it hits. Fully drawn, three arrows fly at once."},
                new WeaponDef{id="undertakerderr",name="Undertaker's Derringer",rarity=Rarity.Legendary,damage=12f,interval=0.4f,spread=1f,speed=18f,mag=1,reload=0.9f,maxAmmo=90,range=9f,executeLow=true,desc="One bullet. Bosses below 25% health take triple damage instead."},
                new WeaponDef{id="prairiefire",name="The Prairie Fire",rarity=Rarity.Legendary,damage=7f,interval=0.26f,spread=2f,speed=19f,mag=10,reload=1.3f,maxAmmo=220,range=15f,pierce=1,groundFire=true,proj="firepellet",desc="Burning lead: every bullet goes through the first man it hits, and where it strikes a wall or falls, the ground often catches fire."},
                new WeaponDef{id="thunderer",name="The Thunderer",rarity=Rarity.Legendary,damage=4.4f,interval=0.12f,spread=5f,speed=18f,mag=12,reload=1.1f,maxAmmo=420,range=11f,auto=true,critBonus=0.2f,desc="Double action: hold the trigger and it keeps on talking. Twelve in the cylinder, and about one shot in five lands as a critical hit."},
                new WeaponDef{id="hangingjudge",name="The Hanging Judge",rarity=Rarity.Legendary,damage=3.2f,interval=0.5f,spread=24f,speed=15f,mag=2,reload=1.05f,maxAmmo=90,pellets=9,range=7f,knock=7f,pin=true,desc="Ten-gauge court is in session: the blast throws men back, and a man with a wall at his back is pinned to it, stunned, and takes half again."},
                new WeaponDef{id="lonestar",name="The Lone Star",rarity=Rarity.Legendary,damage=15f,interval=0.42f,spread=0f,speed=24f,mag=6,reload=1.35f,maxAmmo=160,range=18f,pierce=3,knock=4f,desc="A four-and-a-half-pound horse pistol. Every ball goes clean through three men and keeps on going."},
            });
            // Of these, amulet_nail, amulet_spurs, amulet_oldmap, poncho_rattleboots,
            // poncho_pockets, bullet_powder and hat_veil are reworded again by ItemsOverhaul, and
            // amulet_oldmap is also raised to Rare there.
            Relics.AddRange(new[] {
                R("amulet_mulebells","Mule Bells",Rarity.Rare,RelicSlot.Amulet,"Every dodge roll ends in a jolt: enemies close by are knocked back and hurt."),
                R("amulet_nail","Horseshoe Nail",Rarity.Rare,RelicSlot.Amulet,"A chest has a 25% chance to hold something one rarity better."),
                R("bullet_powder","Gunpowder Pouch",Rarity.Epic,RelicSlot.Bullet,"Every tenth shot you fire explodes where it hits."),
                R("poncho_rattleboots","Rattlesnake Boots",Rarity.Rare,RelicSlot.Poncho,"Enemies who come close enough to touch you are poisoned."),
                R("amulet_sleeve","Card Sharp's Sleeve",Rarity.Rare,RelicSlot.Amulet,"A 30% chance that a reload is done the moment it starts."),
                R("poncho_pockets","Many-Pocket Bandolier",Rarity.Epic,RelicSlot.Poncho,"Every gun's magazine holds half again as many rounds (10 becomes 15)."),
                R("poncho_coyote","Coyote Pelt",Rarity.Rare,RelicSlot.Poncho,"When the doors lock, gunmen cannot draw a bead on you for the first two seconds."),
                R("amulet_spurs","Silver Spurs",Rarity.Rare,RelicSlot.Amulet,"Dodge rolls go 25% farther, and gold nearby flies to you while you roll."),
                R("amulet_oldmap","Old Map",Rarity.Common,RelicSlot.Amulet,"The chest rooms and the boss's room are on your map from the moment you arrive."),
                R("hat_veil","Widow's Veil",Rarity.Epic,RelicSlot.Hat,"Enemy bullets slow down by 40% when they come within a step of you."),
                R("star_notice","Reward Notice",Rarity.Rare,RelicSlot.Star,"The toughest man in every wave carries double gold, and one time in five a key.")
            });
            // ItemsOverhaul later resets rooms and desc for whiskeybarrel, telegraph, decoyhat,
            // medwagon and stampede through SetUtility, and renames medwagon and stampede.
            Utilities.AddRange(new[] {
                new UtilityDef{id="whiskeybarrel",name="Whiskey Barrel",rarity=Rarity.Rare,kind=UtilityKind.WhiskeyBarrel,rooms=3,sprite="ut_whiskeybarrel",desc="Lobs a lit whiskey keg at the cursor: it bursts where it lands (1.8 tiles) and leaves the ground burning for 6s."},
                new UtilityDef{id="telegraph",name="Telegraph Key",rarity=Rarity.Epic,kind=UtilityKind.Telegraph,rooms=4,sprite="ut_telegraph",desc="STOP. Every enemy in the room stands frozen for two seconds (bosses one); their bullets hang in the air."},
                new UtilityDef{id="decoyhat",name="Decoy Hat",rarity=Rarity.Common,kind=UtilityKind.DecoyHat,rooms=2,sprite="ut_decoyhat",desc="Leaves a hat on a stick where you stand: for four seconds the enemies shoot at it instead of you (bosses are not fooled)."},
                new UtilityDef{id="medwagon",name="Medicine Wagon",rarity=Rarity.Rare,kind=UtilityKind.MedWagon,rooms=4,sprite="ut_medwagon",desc="Heals two hearts, half a heart at a time over about two seconds."},
                new UtilityDef{id="stampede",name="Stampede Whistle",rarity=Rarity.Legendary,kind=UtilityKind.Stampede,rooms=5,sprite="ut_stampede",desc="A herd of cattle thunders across the room from one side to the other, trampling everyone in the way."},
            });
        }

        // RELICS AND ITEMS
        static void ItemsOverhaul()
        {
            // Local shorthand that replaces one relic's description. Relic uses First, so an id
            // that is not in Relics throws InvalidOperationException and stops the static
            // constructor.
            void P(string id, string desc) { Relic(id).desc = desc; }
            // Marks every weapon as a handgun or not from the Handguns set. It runs here, after
            // all weapon lists have been appended, so weapons added by AddMore, AddItems2 and
            // AddHeroKit are covered; a weapon whose id is not in the set gets false.
            foreach (var w in Weapons) w.handgun = Handguns.Contains(w.id);
            // ItemsOverhaul runs after the default-description pass, so this text and every other
            // text set in this method is what players see.
            Weapon("st_syringe").desc = "Poison: 7 damage a second for 3s.";
            // COMMON
            SetUtility("snakeoil", 4, "Heals 1 heart.", null);
            // Each SetUtility call resets both the recharge rooms and the description, replacing the
            // defaults.
            SetUtility("beartrap", 2, "Throw one bear trap at the cursor. Whoever steps in it dies; a boss or a champion takes 40 damage instead. Flyers pass over. It never bites you.");
            // Each SetUtility call here overwrites both the recharge rooms and the description of
            // an existing utility; the utility must already be in Utilities or Utility throws.
            SetUtility("smoke", 3, "Smoke fills the room: gunmen cannot aim or shoot for 4s (bomb throwers, beasts and bosses are not fooled).");
            SetUtility("decoyhat", 2, "Throw a hat on a stick at the cursor: for four seconds the enemies shoot at it instead of you (bosses are not fooled).");
            // RARE
            SetUtility("flash", 4, "Stuns every enemy in the room for 1.5s and erases their bullets. Bosses are not stunned.");
            // The watch keeps its 3 rooms; only its text changes from the initial list entry.
            SetUtility("watch", 3, "Slows enemies and their bullets to 35% speed for 3s.");
            // Dynamite Bundle goes from the 3 rooms set in MoreUtilities to 4.
            SetUtility("dynabundle", 4, "Throw at the cursor: one huge blast (3.5 tiles).");
            // The lasso still gets its rooms and text set before it is flagged below, so its
            // definition stays complete.
            SetUtility("lasso", 1, "Throws a rope at the nearest enemy and hauls it to your feet, stunned for 2.5s (bosses: 1s stun, no pull).");
            // Sets the retired flag on the Lasso definition after its text is updated; the
            // definition itself stays in Utilities, so lookups by "lasso" still succeed.
            Utility("lasso").retired = true;
            // Pep Tonic goes from 3 rooms to 4.
            SetUtility("tonic", 4, "+30% fire rate and +30% movement speed for 6s.");
            // Recharge and text for the keg added in AddItems2.
            SetUtility("whiskeybarrel", 3, "Lob a whiskey keg at the cursor. No blast: it poisons everyone where it lands and leaves a pool of whiskey that catches fire from any flame or explosion.");
            // The fourth argument renames the utility as well: Medicine Wagon becomes Chuckwagon,
            // and ItemName returns the new name.
            SetUtility("medwagon", 3, "The cook throws you something: whiskey, a key or a stick of dynamite; now and then a plate of armor.", "Chuckwagon");
            // tinplate is added in AddHeroKit; this call depends on that method having already
            // run.
            SetUtility("tinplate", 4, "Strap it on: +1 armor.");
            // EPIC
            SetUtility("kerosene", 2, "Throw at the cursor: no blast, only fire. Everyone it lands on burns, and a 3x3 patch stays alight for 6s.");
            // Bandolier goes from 3 rooms to 5.
            SetUtility("bandolier", 5, "Refills all the ammunition of the gun in your hand, and loads it.");
            // Marked Deck keeps 2 rooms and gets its full effect list.
            SetUtility("deck", 2, "Deals a card to every enemy in the room: it burns, it is poisoned, it is stunned for 2s, it is healed, or it grows: half again as fast and as dangerous.");
            // LEGENDARY
            SetUtility("telegraph", 4, "Wire the sheriff: a deputy comes in through the door and fights at your side for 10s.");
            // Bugle goes from 3 rooms to 5. Its name, set to "Kowalski's Bugle" in AddBiomes, is
            // kept because no name is passed.
            SetUtility("bugle", 5, "Four riders cross the room: heavy damage to everything in their path, bullets erased.");
            // Thunderhoof's Horn goes from 2 rooms to 3.
            SetUtility("horn", 3, "Five seconds on a mad bull that nobody steers. It runs down every enemy in the room, one after another, and throws them aside. Nothing can hurt you while it lasts.");
            // Renames Stampede Whistle to Horse Whistle while resetting it to 5 rooms.
            SetUtility("stampede", 5, "Your horse comes at a gallop: ride for 6s, very fast. You can shoot from the saddle, and enemies you ride into are thrown aside.", "Horse Whistle");

            // RELICS
            P("hat_bowler","Every dodge roll thumbs 1 round into the magazine. Single-shot guns reload 50% faster instead.");
            // Stetson's text changes from +12% to +20% critical chance.
            P("hat_stetson","+20% critical chance.");
            // Coonskin Cap's text changes from its MoreRelics wording.
            P("hat_coonskin","Bullets fly 25% faster and 50% farther.");
            // hat_lampcap is defined in AddHeroKit's relic batch.
            P("hat_lampcap","Every special room of the floor is on your map: stores, chest rooms, roadside encounters and the secret room.");
            // Trail Duster's text replaces "+12% movement speed." from the base Relics list.
            P("poncho_duster","+10% movement speed. Fire cannot hurt you, and neither can venom: snakes and scorpions bite in vain.");
            // Buffalo Robe's text changes from a longer roll to armor.
            P("poncho_buffalo","+2 armor.");
            // Tin Star's text changes from per-floor armor to a pistol damage bonus.
            P("star_tin","Pistols and revolvers deal +30% damage.");
            // The wording names all weapons; the base list said "+20% damage.".
            P("bullet_hollow","+20% damage to all weapons.");
            // Wadcutters keeps its numbers; only the wording names all weapons.
            P("bullet_wadcutter","+10% damage to all weapons and +50% knockback.");
            // Silver Peso goes from +$25 and more gold to +$50 and a damage bonus while carrying
            // $100 or more.
            P("amulet_peso","+$50 now. While you carry $100 or more: +25% damage to all weapons.");
            // Lucky Horseshoe keeps its +2 keys and now speaks of keys turning up more often.
            P("amulet_horseshoe","+2 keys. Keys turn up 50% more often.");
            // Loaded Dice gets a higher crit chance and a half-damage chance in place of the
            // bigger crits.
            P("amulet_dice","+20% critical chance. Every bullet has a 20% chance to deal half damage.");
            // Brass Compass goes from showing rooms on the map to pointing to a treasure vault.
            P("amulet_compass","Every floor hides a treasure vault with an item in it. The needle points the way; the wall still has to be blown open.");
            // Whetstone's bonus text goes from +35% to +50%.
            P("amulet_whetstone","Thrown and hand-to-hand weapons deal +50% damage.");
            // Brass Knuckles' knockback text goes from 50% further to twice as far.
            P("amulet_knuckles","Hand-to-hand hits knock enemies back twice as far and stun them for a moment.");
            // Old Map is raised from Common, as created in AddItems2, to Rare. The relic is found
            // by id, so the order of these two lines does not matter.
            Relic("amulet_oldmap").rarity = Rarity.Rare;
            // Old Map now reveals the whole floor except hidden rooms.
            P("amulet_oldmap","The whole floor is on your map from the moment you arrive (hidden rooms are not).");
            // Sombrero's text changes from hazard immunity to a thrown sombrero.
            P("hat_sombrero","The first hit you take in each room throws the sombrero: it spins through 3 enemies and comes back.");
            // Cavalry Kepi's flat +20% fire rate becomes a burst on entering a new room.
            P("hat_kepi","Entering a room for the first time: +50% fire rate for 3s.");
            // Gambler's Derby's wider reload zone becomes a burn-or-poison shot.
            P("hat_derby","Every 5th shot either burns or poisons, an even chance of each.");
            // Oilskin Slicker's explosion immunity becomes an oil trail.
            P("poncho_oilskin","You leave a trail of oil: enemies who step in it slip and go down for 1s, and fire sets it alight. You slide a little yourself.");
            // Rattlesnake Boots' touch poison becomes a ring around the player.
            P("poncho_rattleboots","A rattling ring around you: enemies inside it are poisoned for as long as they stay. Works while you roll.");
            // poncho_preacher is defined in AddHeroKit; the boss_powder signature in AddBiomes
            // points to the weapon "preacher", not to this relic.
            P("poncho_preacher","Last prayer: when you are down to half a heart, heal 1 heart. Once per floor.");
            // Pinkerton Badge's map reveal becomes an ally in boss fights.
            P("star_pinkerton","A Pinkerton agent joins every boss fight with a copy of your gun (25% damage). He draws the boss's eye half the time. He can die.");
            // Deputy's Star's stopped hit becomes a cowering enemy.
            P("star_deputy","In every room one enemy sees the star, runs and cowers in a corner until the rest are dead. He can still be killed.");
            // The wording now says weapon damage; the number stays at +25%.
            P("star_sheriff","+25% weapon damage to bosses.");
            // Silver Bullets' pierce and damage text becomes a burn.
            P("bullet_silver","Bullets set enemies on fire.");
            // Ricochet Rounds keeps two bounces and adds a bend toward enemies.
            P("bullet_ricochet","Bullets bounce off walls twice and bend a little toward enemies.");
            // Double-Charged Loads' text goes from 18% to 15%.
            P("bullet_twin","15% chance to fire a second bullet (half damage) for free.");
            // Rattler Venom Rounds' text goes from 10 to 7 damage a second, the same figure
            // WeaponEffect uses for poisoning weapons.
            P("bullet_poison","Bullets poison: 7 damage a second for 3s.");
            // Rock-Salt Loads' text goes from 30% to 40% and adds the smaller boss slow.
            P("bullet_salt","Hits slow the enemy by 40% for 2s (bosses by 10%).");
            // Mission Rosary's +1 heart and full heal becomes a heal after each boss.
            P("amulet_rosary","Every boss you beat heals you to full.");
            // Wolf Tooth's trample becomes a backward roll and a wolf.
            P("amulet_wolftooth","The first dodge roll in each room goes backward, and a wolf leaps from you at the nearest enemy for half your weapon's damage.");
            // Bear Claw Necklace's movement speed after a kill becomes fire rate.
            P("amulet_bearclaw","After a kill: +30% fire rate for 1.5s.");
            // Horseshoe Nail's text goes from 25% to 50%.
            P("amulet_nail","A chest has a 50% chance to hold something one rarity better.");
            // Silver Spurs' longer roll and gold pull becomes a roll reset on kill.
            P("amulet_spurs","Kill and roll: every kill makes your dodge roll ready at once.");
            // Pocket Mirror's chance to turn a hit aside becomes a volley from every gun carried.
            P("amulet_mirror","When you are hit, every gun you carry fires one bullet in a random direction.");
            // Duelist's Glove's melee reflect becomes a roll reflect with a 2s roll recovery.
            P("amulet_glove","Roll into enemy bullets and they fly back where they came from. Your dodge roll takes 2s to recover.");
            // The Plumb Bob text drops the "single bullets" limit and now covers every bullet.
            P("amulet_plumb","Perfect accuracy: every bullet flies dead straight.");
            // Stovepipe Hat's gold and discount text becomes the store perks.
            P("hat_tophat","A good customer: every store sells one more item, lets you swap one item for another free, and takes 25% off.");
            // Undertaker's Top Hat's whiskey drop becomes a damage stack that resets on being hit.
            P("hat_undertaker","Every kill: +5% damage to all weapons, up to +100%. Resets when you are hit.");
            // The Widow's Veil slowdown now scales by distance instead of a flat 40% within a
            // step.
            P("hat_veil","Enemy bullets slow down as they near you: 10% at 3 tiles, 20% at 2, 40% at 1.");
            // Blood-Red Poncho keeps its numbers; the wording names all weapons.
            P("poncho_blood","At 2 hearts or less: +50% damage to all weapons and +50% fire rate.");
            // Mourning Shawl's slowdown on being hit becomes a vengeance mark.
            P("poncho_mourning","Vengeance: an enemy who hurts you is marked for 2s and takes double damage from your weapons (bosses +25%).");
            // The "(10 becomes 15)" example is dropped from the AddItems2 text.
            P("poncho_pockets","Every gun's magazine holds half again as many rounds.");
            // Butcher's Apron's heal every 5th kill becomes a damage stack.
            P("poncho_apron","Every hand-to-hand kill: +25% damage to all weapons, up to +100%. Resets when you are hit.");
            // Marshal's Star's slower bullets and armor become the warrant.
            P("star_marshal","The warrant: bosses start the fight with 15% less health, and in every room 2 enemies start at half health.");
            // Railroad Detective's Shield keeps its free chest and adds extra gold.
            P("star_railroad","The first locked chest on every floor opens without a key and holds extra gold.");
            // Posse Star's stunned first enemy becomes a rider who joins every third fight.
            P("star_posse","Every third fight one of the riders from the saloon comes along for it, with kit of their own.");
            // Buckshot Loads keeps its extra pellets and adds a fire-rate cost.
            P("bullet_buckshot","Every shot fires two extra pellets (half damage from single-bullet guns). -25% fire rate.");
            // Incendiary Rounds' 30% burn chance becomes exploding first and last bullets.
            P("bullet_incendiary","The first and the last bullet of every magazine explode. A weapon that holds a single round explodes every time, with everything it lets fly at once. A gun that already explodes does it twice as hard.");
            // Blasting-Cap Rounds' every-6th-shot blast becomes a chain blast.
            P("bullet_explosive","Chain blast: an enemy killed by one of your explosions explodes too.");
            // Gunpowder Pouch's every-tenth-shot blast becomes a blast after a perfect reload.
            P("bullet_powder","The first bullet after a perfect reload explodes wherever it strikes: a man, a wall, a crate, or the spot where it runs out. A weapon that holds a single round explodes every time. A gun that already explodes does it three times as hard.");
            // Split-Nose Rounds splinter on every hit instead of only on a kill.
            P("bullet_frag","Every bullet breaks on the enemy it hits into 3 splinters (33% damage each) that turn toward the nearest enemies and carry the bullet's effects.");
            // Eagle Feather's faster bullets and crit become a glide and movement speed.
            P("amulet_feather","You glide: over cover and over pits. +40% movement speed.");
            // St. Christopher Medal's half-heart save becomes a one-heart maximum with a revive.
            P("amulet_stchristopher","Your maximum health drops to 1 heart. Once per run: when you die, you get up after 1s with 1 heart and cannot be hurt for 1.5s.");
            // Stagecoach Hourglass's faster recharge becomes extra boss prizes.
            P("amulet_hourglass","Two of a boss's prizes instead of one. Take your pick; once every room of the floor is cleared, the prizes you left behind stand there again and you may take one more.");
            // The Black Hat's per-kill damage becomes the bounty perk.
            P("hat_blackhat","A price on your head: 25% more enemies in every room, all of them carry double gold, and bosses offer 4 prizes instead of 3.");
            // El Diablo's Sombrero's fire trail becomes double damage with a two-heart cap.
            P("hat_devil","A deal with the devil: all weapons deal double damage, but you can never have more than 2 hearts.");
            // The Trapper King's Cap's bear traps become animal allies with double damage taken.
            P("hat_trapper","Every animal fights on your side. While any of them does, you take double damage.");
            // The Stranger's Poncho's roll-through-a-bullet bonus becomes shots on every reload.
            P("poncho_stranger","Fan the hammer: as every reload starts, three bullets go out on their own at the 3 nearest enemies. They do not miss.");
            // Ghost Rider's Duster's roll with no recovery becomes ghost allies.
            P("poncho_ghost","Dead riders: every enemy you kill gets up as a pale ghost and fights for you for 5s.");
            // The Captain's Shield's stun chance becomes a thrown shield.
            P("star_chief","On entering a room the shield flies from your hand, strikes 3 enemies and comes back. Those it struck take double damage until they die (bosses +25%).");
            // The Golden Bullet's homing, bounce and +30% damage become imperfect homing.
            P("bullet_golden","Every bullet follows the enemy, though not perfectly: now and then one misses.");
            // Hollister's Branding Iron's brand becomes a heat-up fire mode.
            P("bullet_brand","Hold the trigger and the gun heats up: it fires faster and faster for 4s, then overheats and is useless for 1s.");
            // Grandmother's Locket keeps its first sentence and adds the boss effect.
            P("amulet_locket","+1 heart. Once per run: a killing blow restores full health and blasts every enemy in the room. A boss is thrown into its last phase; if it is already there, it dies.");

            // === HEROES ===
            P("h_poncho_hat2","The first shot after a dodge roll deals +30% damage.");
            // Hero relics are created by H in AddHeroKit; these calls only change their text, so
            // rarity and hero tag stay as set there.
            P("h_jim_hat1","Game of chance: every room you clear has a 20% chance to leave $10 more.");
            // Replaces the AddHeroKit wording, which said "shots", with "weapons".
            P("h_sadie_am1","Henry's ring: your weapons hit 10% harder.");
            // Sadie's Locket of Hair goes from a whiskey chance to a round back in the magazine.
            P("h_sadie_am2","Every enemy you kill within 3 tiles puts 1 round back in your magazine.");
            // Stethoscope keeps its number; the wording now says weapon damage.
            P("h_doc_am1","+25% weapon damage to enemies below half health.");
            // Laudanum Vial's speed on being hit becomes fire rate and accuracy.
            P("h_doc_am2","Steady hand: when you are hit, +30% fire rate and perfect accuracy for 3s.");
            // Navvy's Bandana's flat +12% movement speed becomes a stacking bonus from
            // hand-to-hand hits, capped at +30%, which is five stacks of +6%.
            P("h_burt_hat2","Momentum: every hand-to-hand hit gives +6% movement speed for 2s (up to +30%).");
            // Lunch Pail's heal every 4th room becomes a flat extra heart.
            P("h_burt_am2","A square meal: +1 heart.");
            // Singed Derby adds a damage bonus to its bigger explosions.
            P("h_mike_hat2","Your explosions are 30% bigger and deal 30% more damage.");
            // Feathered Band's bear trap becomes a crit bonus after a roll.
            P("h_tracker_hat2","Quiet step: the first shot after a dodge roll has +40% critical chance.");
            // Hawk Feather's crit and extra pierce become a bonus for fully charged shots.
            P("h_tracker_am2","Full draw: fully charged shots deal +25% damage.");

            // flawless_eye comes from AddHeroKit with hero="flawless"; only its text is reworded
            // here.
            P("flawless_eye","A boss beaten without a scratch: +10% damage to all weapons. Stacks: every flawless boss offers it again.");
        }

        #region Biomes

        /// <summary>
        /// Builds the biome data in place: adds MoreEnemies and the final boss, sets bounties and
        /// boss health, links each boss to its prize, renames prizes and bosses, gives character
        /// sprites a skin, fills the first five biomes' stages, perks and pools, and adds the four
        /// second-trail biomes and the final road. It runs after AddHeroKit and before the boss
        /// health ladder in the static constructor.
        /// </summary>
        static void AddBiomes()
        {
            // Overwrites a biome's stage, perk text and enemy pool in one call; the new pool
            // replaces the list from the Biomes initializer. BiomeByKey falls back to Biomes[0],
            // so an unknown key would edit the desert instead of throwing.
            void Set(string key, int stage, string perk, string[] enemies)
            {
                var b = BiomeByKey(key);
                b.stage = stage; b.perk = perk; b.enemies = enemies;
            }
            // Records which weapon opens when the biome is cleared (either boss beaten) and which
            // bonus opens when it is mastered (both beaten); Locked reads these two fields.
            void Unlocks(string key, string weapon, string bonus)
            {
                var b = BiomeByKey(key); b.unlockWeapon = weapon; b.unlockBonus = bonus;
            }
            // MoreEnemies is appended before the bounty loop, the renames and the skin loop below,
            // so its entries are covered by all three.
            Enemies.AddRange(MoreEnemies);
            // The final boss is added on its own. Its hp of 1500 is kept by the stage ladder,
            // which skips FinalKey, but it still takes both boss scalings in the static
            // constructor.
            Enemies.Add(new EnemyDef { id="boss_voss", name="Harlan Voss, the Deacon",
                sprite="CH:GAMBLER", brain=Brain.BossVoss, hp=1500, boss=true,
                speed=3.7f, radius=0.55f, scale=2, tint=0xFFE8E0D8 });
            // Bosses carry a fixed bounty; everybody else pays what they cost.
            foreach (EnemyDef en in Enemies) { if (en.boss) en.gold = 35; else en.gold = en.cost; }
            // For each biome that already names a second boss, the second boss is given the same
            // health as the first.
            foreach (BiomeDef b in Biomes)
            {
                // Biomes without a second boss are skipped, since Enemy(null) would throw.
                if (b.boss2 == null) continue;
                Enemy(b.boss2).hp = Enemy(b.boss).hp;
            }
            // These five first-trail boss values are assigned here, but the ladder in the static
            // constructor runs after this method and sets every biome boss by stage, so these
            // numbers do not survive to play.
            Enemy("boss_bandit").hp = 300;
            Enemy("boss_marshal").hp = 420;
            Enemy("boss_bear").hp = 540;
            Enemy("boss_colonel").hp = 660;
            Enemy("boss_baron").hp = 800;

            // Each boss's own prize.
            var sig = new Dictionary<string, string> {
                { "boss_bandit", "twins" },     { "boss_prophet", "bullet_judgement" },
                { "boss_marshal", "star_ranger" }, { "boss_dentist", "deadmanshand" },
                { "boss_miner", "pickaxe" }, { "boss_powder", "preacher" },
                { "boss_bear", "poncho_bear" }, { "boss_trapper", "trapgun" },
                { "boss_rustler", "themule" }, { "boss_bison", "horn" },
                { "boss_colonel", "sabre" }, { "boss_lady", "ladyluck" },
                { "boss_madame", "rod" }, { "boss_gator", "amulet_gator" },
                { "boss_baron", "gatling" }, { "boss_chief", "star_chief" },
                { "boss_general", "cannon" }, { "boss_sergeant", "bugle" } };
            // Each boss's signature is a weapon, relic or utility id; the pairs match the Unlocks
            // calls below, for example boss_bandit gives twins and boss_prophet gives
            // bullet_judgement, both tied to the desert. Enemy throws if a key is not a known
            // enemy id.
            foreach (var kv in sig) Enemy(kv.Key).signature = kv.Value;
            // The prizes are renamed after the bosses that carry them; ItemName and every other
            // name reader see these names from now on.
            Weapon("twins").name = "El Escorpión's Twins";
            Relic("star_ranger").name = "Marshal Thorne's Star";
            Weapon("deadmanshand").name = "Doc Hargrove's Dead Man's Hand";
            Weapon("preacher").name = "Mother Lode's Powder Gun";
            Weapon("ladyluck").name = "Miss Eudora's Lady Luck";
            Weapon("gatling").name = "The Baron's Gatling";
            Utility("bugle").name = "Kowalski's Bugle";
            Relic("bullet_judgement").name = "Brother Ezekiel's Judgement Rounds";
            // Renames the Bayou boss defined in MoreEnemies; its id, boss_madame, stays the same.
            Enemy("boss_madame").name = "Mad Marguerite, the Catfish Widow";
            Weapon("themule").name = "Hollister's Mule Gun";
            // The existing dynamiter keeps its id and brain; only its display name changes.
            Enemy("dynamiter").name = "Prospector";
            // Character sheets get a skin of their own per enemy.
            foreach (EnemyDef en in Enemies) if (en.sprite.StartsWith("CH:", System.StringComparison.Ordinal))
                 en.skin = "CH:" + (en.boss ? "BOSS" + en.id.Substring(5).ToUpperInvariant()
                                             : "EN" + en.id.ToUpperInvariant());
            // The desert is stage 0 with no perk; its pool grows from the initial four enemies to
            // six with the two MoreEnemies additions.
            Set("desert", 0, "", new[] { "bandit", "rattler", "vulture", "dynamiter", "scorpion", "pistolero" });
            // Stage 1. The perk text names a 40% whiskey chance; the matching data is set two
            // lines below with PickupKind.Heart and 0.4.
            Set("town", 1, "Whiskey turns up more often: 40% chance of a bottle when you clear a room.",
                new[] { "gunslinger", "shotgunner", "drunk", "rifleman", "cardsharp", "powderkid" });
            // Stage 2; the perk text matches extraShrine set below.
            Set("forest", 2, "An extra roadside encounter on the floor.", new[] { "wolf", "trapper", "mountainman", "coyote", "cougar", "poacher" });
            // Stage 3; the perk text matches extraShop set below.
            Set("plantation", 3, "A second shop on the floor.", new[] { "overseer", "hound", "militia", "torcher", "duelist", "butler" });
            // Stage 4; the perk text matches goldMult 1.25 set below.
            Set("city", 4, "Enemies carry 25% more gold.", new[] { "pinkerton", "gatlinggunner", "streetthug", "anarchist", "copper", "bodyguard" });
            // Data behind the town perk: a cleared room drops a Heart pickup with chance 0.4.
            BiomeByKey("town").roomDrop = PickupKind.Heart; BiomeByKey("town").roomDropChance = 0.4f;
            // Data behind the forest perk text.
            BiomeByKey("forest").extraShrine = true;
            // Data behind the plantation perk text.
            BiomeByKey("plantation").extraShop = true;
            // Data behind the city perk: a 1.25 gold multiplier.
            BiomeByKey("city").goldMult = 1.25f;
            // Second bosses.
            BiomeByKey("desert").boss2 = "boss_prophet";
            // The town's second boss is the dentist.
            BiomeByKey("town").boss2 = "boss_dentist";
            // The forest's second boss is the trapper.
            BiomeByKey("forest").boss2 = "boss_trapper";
            // The plantation's second boss is the lady.
            BiomeByKey("plantation").boss2 = "boss_lady";
            // The city's second boss is the chief; FirstTrailDone tests the city, so beating
            // either the baron or the chief completes the first trail.
            BiomeByKey("city").boss2 = "boss_chief";

            // ---- The second trail ----
            Biomes.Add(new BiomeDef { biome=Biome.Mine, key="mine", stage=1,
                name="The Lucky Strike Mine", tagline="Silver in the walls, powder in the kegs, and nobody comes up after dark.",
                perk="Dynamite turns up more often: 25% chance of a stick when you clear a room.",
                roomDrop=PickupKind.Dynamite, roomDropChance=0.25f,
                enemies=new[]{ "claimjumper","pickman","blaster","bat","foreman","powdermonkey" },
                boss="boss_miner", boss2="boss_powder",
                cover=new[]{ "crate","barrel","tnt","rock","crate" },
                decor=new[]{ "rock" }, hazards=new[]{ "rockfall", "tnt" } });
            // Stage 2 of the second trail, so Route(2) returns both forest and canyon.
            Biomes.Add(new BiomeDef { biome=Biome.Canyon, key="canyon", stage=2,
                name="Diablo Canyon", tagline="Red rock, stolen cattle, and a hundred places to shoot a man from.",
                perk="Enemies carry 25% more gold.", goldMult=1.25f,
                enemies=new[]{ "rustler","bushwhacker","bison","scorpion","desperado","cougar" },
                boss="boss_rustler", boss2="boss_bison",
                cover=new[]{ "rock","crate","barrel","wagon","rock" },
                decor=new[]{ "cactus", "deadtree" }, hazards=new[]{ "rockfall", "quicksand" } });
            // Stage 3. Its pool has five enemies, and "water" is listed twice in its hazards.
            Biomes.Add(new BiomeDef { biome=Biome.Bayou, key="bayou", stage=3,
                name="Bayou Noir", tagline="The water is warm, the whiskey is poison, and something is always watching.",
                perk="You find a key at the entrance.", bonusKeys=1,
                enemies=new[]{ "gator","moonshiner","riverpirate","swamptrapper","cottonmouth" },
                boss="boss_madame", boss2="boss_gator",
                cover=new[]{ "crate","barrel","stump","barrel","tnt" },
                decor=new[]{ "bush" }, hazards=new[]{ "water", "water", "trap" } });
            // Stage 4. SecondTrailDone tests this biome, so beating either general or sergeant
            // completes the second trail.
            Biomes.Add(new BiomeDef { biome=Biome.Fort, key="fort", stage=4,
                name="Fort Defiance", tagline="Two hundred rifles behind a log wall, and a general who has never lost.",
                perk="An extra roadside encounter on the floor.", extraShrine=true,
                enemies=new[]{ "trooper","sergeant","cannoncrew","saber","sharpshooter","hound" },
                boss="boss_general", boss2="boss_sergeant",
                cover=new[]{ "crate","barrel","tnt","hay","wagon" },
                decor=new[]{ "barrel" }, hazards=new[]{ "tnt", "fire" } });
            // One weapon and one bonus per biome, matching each biome's two boss signatures. A
            // second-trail biome listed here still gates its items through Locked even while that
            // trail is closed.
            Unlocks("desert","twins","bullet_judgement");
            Unlocks("town","deadmanshand","star_ranger");
            Unlocks("mine","pickaxe","preacher");
            Unlocks("forest","trapgun","poncho_bear");
            Unlocks("canyon","themule","horn");
            Unlocks("plantation","sabre","ladyluck");
            Unlocks("bayou","rod","amulet_gator");
            Unlocks("city","gatling","star_chief");
            Unlocks("fort","cannon","bugle");
            // The final road reuses Biome.Desert with look "desert" but has its own key, FinalKey.
            // Its stage 5 is what makes Route(5) non-empty, so LastStage can become 5 once
            // FinalKnown is true. Its empty enemy pool and lack of a second boss mean
            // BiomeMastered equals BiomeCleared for it.
            Biomes.Add(new BiomeDef { biome=Biome.Desert, key=FinalKey, look="desert", stage=5,
                name="The Hollow Road", tagline="A mile from home. He never gets any closer than this.",
                perk="", enemies=new string[]{}, boss="boss_voss",
                cover=new[]{ "crate", "barrel" },
                decor=new[]{ "barrel" }, hazards=new string[]{} });
        }
        #endregion
        #region Heroes' Weapons and Ammobags

        /// <summary>
        /// Each rider's own guns and trinkets.
        /// </summary>
        static void AddHeroKit()
        {
            // Builds a rider's relic: always Common, tagged with the rider's id in hero. The
            // riders' hatOpts and amuletOpts name these ids, which is how LockedRidersOwn keeps
            // them locked until the rider is unlocked.
            RelicDef H(string hero, string id, string name, RelicSlot slot, string d)
            {
                // R builds the relic and only hero is added afterwards, so every other field
                // matches R's defaults.
                var r = R(id, name, Rarity.Common, slot, d); r.hero = hero; return r;
            }
            // Riders' starting weapons (starter=true) and a few melee and specialty guns. Most of
            // them are retuned in Overhaul; st_longtom, for example, drops from damage 9 to 4.5
            // there. Each rider's weaponOpts[0] becomes the first entry of his weapons array in
            // the static constructor, so these must exist before that line runs.
            Weapons.AddRange(new[]
            {
            new WeaponDef { id="st_longtom", name="Long Tom", rarity=Rarity.Common, starter=true,
                damage=9f, interval=0.50f, spread=0f, speed=24f, mag=6, reload=1.4f, maxAmmo=-1, range=15f, pierce=1 },
            new WeaponDef { id="st_pepper", name="Riverboat Pepperbox", rarity=Rarity.Common, starter=true,
                damage=2.5f, interval=0.10f, spread=13f, speed=15f, mag=5, reload=0.9f, maxAmmo=-1, range=8f, auto=true },
            new WeaponDef { id="st_blunder", name="Widow's Blunderbuss", rarity=Rarity.Common, starter=true,
                damage=2.4f, interval=0.50f, spread=40f, speed=14f, mag=1, reload=0.9f, maxAmmo=-1, pellets=9, range=5f, knock=6f },
            new WeaponDef { id="st_syringe", name="Dart Pistol", rarity=Rarity.Common, starter=true, damage=3f, interval=0.45f, spread=2f, speed=15f,
                mag=3, reload=1f, maxAmmo=-1, range=10f, poisons=true },
            new WeaponDef { id="bowie", name="Bowie Knife", rarity=Rarity.Common,
                damage=6f, interval=0.22f, spread=0f, speed=1f, mag=6, reload=0.4f, maxAmmo=-1, range=1.7f, knock=1f,
                arc=26f, critBonus=0.15f, special=WeaponSpecial.Melee },
            new WeaponDef { id="cleaver", name="Meat Cleaver", rarity=Rarity.Common,
                damage=9f, interval=0.40f, spread=0f, speed=1f, mag=4, reload=0.5f, maxAmmo=-1, range=1.8f, knock=2f, arc=30f, special=WeaponSpecial.Melee },
            new WeaponDef { id="machete", name="Cane Machete", rarity=Rarity.Rare,
                damage=9f, interval=0.30f, spread=0f, speed=1f, mag=5, reload=0.5f, maxAmmo=-1, range=2.2f, knock=2f, arc=34f, special=WeaponSpecial.Melee },
            new WeaponDef { id="lance", name="Cavalry Lance", rarity=Rarity.Rare,
                damage=12f, interval=0.50f, spread=0f, speed=1f, mag=3, reload=0.6f, maxAmmo=-1, range=4f, knock=4f, arc=12f, special=WeaponSpecial.Melee },
            new WeaponDef { id="warclub", name="Gunstock War Club", rarity=Rarity.Rare,
                damage=12f, interval=0.50f, spread=0f, speed=1f, mag=3, reload=0.5f, maxAmmo=-1, range=2.1f, knock=5f, arc=30f, meleeStun=0.7f, special=WeaponSpecial.Melee },
            new WeaponDef { id="prospick", name="Prospector's Pick", rarity=Rarity.Epic,
                damage=20f, interval=0.70f, spread=0f, speed=1f, mag=2, reload=0.6f, maxAmmo=-1, range=2.3f, knock=5f, arc=28f, meleeStun=0.5f, special=WeaponSpecial.Melee },
            new WeaponDef { id="st_hammer", name="Railroad Hammer", rarity=Rarity.Common, starter=true,
                damage=14f, interval=0.60f, spread=0f, speed=1f, mag=3, reload=0.5f, maxAmmo=-1, range=2.4f, knock=5f,
                    arc=38f, meleeStun=0.5f, special=WeaponSpecial.Melee },
            new WeaponDef { id="st_whip", name="Bullwhip", rarity=Rarity.Common, starter=true,
                damage=7f, interval=0.32f, spread=0f, speed=1f, mag=5, reload=0.5f, maxAmmo=-1, range=4.2f, knock=1f,
                    arc=16f, critBonus=0.15f, special=WeaponSpecial.Melee },
            new WeaponDef { id="st_flare", name="Signal Pistol", rarity=Rarity.Common, starter=true,
                damage=9f, interval=0.70f, spread=1f, speed=12f, mag=1, reload=0.8f, maxAmmo=-1, range=10f,
                    proj="firearrow", special=WeaponSpecial.Explosive },
            new WeaponDef { id="st_powder", name="Powder-Horn Gun", rarity=Rarity.Common, starter=true,
                damage=2f, interval=0.40f, spread=26f, speed=14f, mag=2, reload=1.1f, maxAmmo=-1, pellets=6, range=5.5f,
                proj="firepellet", special=WeaponSpecial.Dragon },
            new WeaponDef { id="st_bow", name="Chayton's Bow", rarity=Rarity.Common, starter=true,
                damage=9f, interval=0.55f, spread=1f, speed=18f, mag=1, reload=0.25f, maxAmmo=-1, range=13f, pierce=1,
                proj="arrow" },
            new WeaponDef { id="st_tomahawk", name="Tomahawks", rarity=Rarity.Common, starter=true,
                damage=8f, interval=0.50f, spread=2f, speed=12f, mag=2, reload=0.7f, maxAmmo=-1, range=8f, bounce=1,
                proj="hatchet", special=WeaponSpecial.Knives },
            new WeaponDef { id="harmonica", name="Harmonica Rifle", rarity=Rarity.Rare,
                damage=5f, interval=0.34f, spread=2f, speed=22f, mag=9, reload=1.5f, maxAmmo=180, range=14f,
                special=WeaponSpecial.Ramp },
            new WeaponDef { id="volleygun", name="Volley Gun", rarity=Rarity.Epic,
                damage=6f, interval=0.6f, spread=5f, speed=22f, mag=1, reload=1.6f, maxAmmo=40, pellets=7,
                range=12f, knock=3f },
            new WeaponDef { id="harpoon", name="Whaler's Harpoon Gun", rarity=Rarity.Epic,
                damage=16f, interval=0.6f, spread=0f, speed=20f, mag=1, reload=1.2f, maxAmmo=50, range=14f,
                pierce=99, knock=8f, proj="spike", special=WeaponSpecial.Mule },
            new WeaponDef { id="bolas", name="Bolas", rarity=Rarity.Common,
                damage=4f, interval=0.5f, spread=1f, speed=13f, mag=1, reload=0.5f, maxAmmo=-1, range=9f,
                proj="bola", stunOnHit=2f, special=WeaponSpecial.Knives },
            });
            // Four relics per rider, then shared relics that other code refers to: deed rewards
            // such as hat_lampcap, star_posse, bullet_salt and bullet_frag, the quest coin, and
            // the two flawless rewards. Several are reworded in ItemsOverhaul.
            Relics.AddRange(new[]
            {
                // ---- Poncho ----
                H("poncho","h_poncho_hat1","Dusty Brim",RelicSlot.Hat,"Dodge roll recovers 20% faster."),
                H("poncho","h_poncho_hat2","Flat-Crown Hat",RelicSlot.Hat,"The first shot after a dodge roll deals +50% damage."),
                H("poncho","h_poncho_am1","Lucky Cartridge",RelicSlot.Amulet,"The first shot after every reload is a critical hit."),
                H("poncho","h_poncho_am2","Old Peso",RelicSlot.Amulet,"Enemies drop 25% more gold."),

                // ---- Swifthand Jim ----
                H("jim","h_jim_hat1","Riverboat Bowler",RelicSlot.Hat,"Chests, shops and prizes roll higher rarities."),
                H("jim","h_jim_hat2","Dealer's Visor",RelicSlot.Hat,"The perfect-reload zone is twice as wide."),
                H("jim","h_jim_am1","Ivory Dice",RelicSlot.Amulet,"+10% critical chance. Criticals deal x2.5 instead of x2."),
                H("jim","h_jim_am2","Poker Chip",RelicSlot.Amulet,"Start with $40. Enemies drop 30% more gold."),

                // ---- Sadie the Widow ----
                H("sadie","h_sadie_hat1","Mourning Veil",RelicSlot.Hat,"When you are hit, enemies and their bullets slow to 35% speed for 2.5s."),
                H("sadie","h_sadie_hat2","Black Bonnet",RelicSlot.Hat,"Reloads another 25% faster."),
                H("sadie","h_sadie_am1","Wedding Band",RelicSlot.Amulet,"Henry's ring: your shots hit 10% harder."),
                H("sadie","h_sadie_am2","Locket of Hair",RelicSlot.Amulet,"An enemy killed within 3 tiles of you has a 10% chance to drop a whiskey."),

                // ---- Doctor Holiday ----
                H("doc","h_doc_hat1","Surgeon's Top Hat",RelicSlot.Hat,"Your active item recharges one room sooner."),
                H("doc","h_doc_hat2","Field Cap",RelicSlot.Hat,"Clearing a room at 2 hearts or less heals half a heart."),
                H("doc","h_doc_am1","Stethoscope",RelicSlot.Amulet,"+25% damage to enemies below half health."),
                H("doc","h_doc_am2","Laudanum Vial",RelicSlot.Amulet,"Being hit gives +30% movement speed for 2s."),

                // ---- Big Burt ----
                H("burt","h_burt_hat1","Engineer's Cap",RelicSlot.Hat,"Hand-to-hand swings reach 25% further."),
                H("burt","h_burt_hat2","Navvy's Bandana",RelicSlot.Hat,"+12% movement speed."),
                H("burt","h_burt_am1","Rail Spike",RelicSlot.Amulet,"An enemy killed by a swing bursts and hurts the others around it."),
                H("burt","h_burt_am2","Lunch Pail",RelicSlot.Amulet,"Every 4th room you clear heals half a heart."),

                // ---- Sheriff Crane ----
                H("crane","h_crane_hat1","Sheriff's Stetson",RelicSlot.Hat,"+1 armor at every stop after the first."),
                H("crane","h_crane_hat2","Scout Hat",RelicSlot.Hat,"Your bullets fly 30% faster and 30% farther."),
                H("crane","h_crane_am1","Jailer's Keys",RelicSlot.Amulet,"+1 key at the start of every floor."),
                H("crane","h_crane_am2","Wanted Poster",RelicSlot.Amulet,"The first enemy you hit in each room is marked and takes double damage (not bosses)."),

                // ---- Dyna Mike ----
                H("mike","h_mike_hat1","Miner's Cap",RelicSlot.Hat,"Explosions cannot hurt you."),
                H("mike","h_mike_hat2","Singed Derby",RelicSlot.Hat,"Your explosions are 30% bigger."),
                H("mike","h_mike_am1","Fuse Coil",RelicSlot.Amulet,"+2 dynamite at the start of every floor."),
                H("mike","h_mike_am2","Blasting Cap",RelicSlot.Amulet,"Every 8th enemy you kill drops a stick of dynamite."),

                // ---- Chayton ----
                H("tracker","h_tracker_hat1","Fur Cap",RelicSlot.Hat,"Hits on enemies more than 7 tiles away deal +40% damage."),
                H("tracker","h_tracker_hat2","Feathered Band",RelicSlot.Hat,"Your dodge roll leaves a bear trap where you started."),
                H("tracker","h_tracker_am1","Dog Whistle",RelicSlot.Amulet,"Ash bites twice as hard."),
                H("tracker","h_tracker_am2","Hawk Feather",RelicSlot.Amulet,"+10% critical chance. Critical hits pierce one more enemy."),

                R("poncho_preacher","Preacher's Coat",Rarity.Rare,RelicSlot.Poncho,"At full health: +25% damage."),
                R("hat_lampcap","Candle-Lamp Cap",Rarity.Common,RelicSlot.Hat,"The secret room of every floor is shown on the map."),
                R("star_posse","Posse Star",Rarity.Epic,RelicSlot.Star,"The first enemy of every wave arrives stunned for 3s."),
                R("bullet_salt","Rock-Salt Loads",Rarity.Rare,RelicSlot.Bullet,"Hits slow the enemy by 30% for 2s."),
                R("bullet_frag","Split-Nose Rounds",Rarity.Epic,RelicSlot.Bullet,"A bullet that kills breaks into 3 smaller bullets that fly on."),
                R("amulet_mirror","Pocket Mirror",Rarity.Rare,RelicSlot.Amulet,"20% chance that a hit is turned aside and a shot goes back the way it came."),
                R("amulet_whetstone","Whetstone",Rarity.Common,RelicSlot.Amulet,"Thrown and hand-to-hand weapons deal +35% damage."),
                R("amulet_glove","Duelist's Glove",Rarity.Rare,RelicSlot.Amulet,"Bullets you knock away with a hand-to-hand swing fly back at the enemy."),
                R("poncho_apron","Butcher's Apron",Rarity.Epic,RelicSlot.Poncho,"Every 5th hand-to-hand kill heals half a heart."),
                R("amulet_knuckles","Brass Knuckles",Rarity.Common,RelicSlot.Amulet,"Hand-to-hand hits knock enemies back 50% further and stun them for a moment."),
                R("amulet_plumb","Gunsmith's Plumb Bob",Rarity.Rare,RelicSlot.Amulet,"Perfect accuracy: single bullets fly dead straight."),
                new RelicDef{id="krell_coin",name="Two-Bit's Lucky Quarter",rarity=Rarity.Common,slot=RelicSlot.Amulet,
                    desc="Tobias Krell's lucky quarter, bitten flat. The sheriff in Dusty Hollow might want to see this.",hero="quest"},
                new RelicDef{id="flawless_heart",name="Clean Bill of Health",rarity=Rarity.Legendary,slot=RelicSlot.Amulet,
                    desc="A boss beaten without a scratch: one more heart, for good. Stacks: every flawless boss offers it again.",hero="flawless"},
                new RelicDef{id="flawless_eye",name="Iron Nerve",rarity=Rarity.Legendary,slot=RelicSlot.Star,
                    desc="A boss beaten without a scratch: all your damage +10%. Stacks: every flawless boss offers it again.",hero="flawless"},
            });
            // Added separately because SetUtility("tinplate") in ItemsOverhaul expects it to exist.
            Utilities.Add(new UtilityDef { id="tinplate", name="Boiler Plate",
                rarity=Rarity.Rare, kind=UtilityKind.Plate, rooms=4, sprite="ut_tinplate" });
        }
        #endregion
        #region Weapons, Relics & Items Additionals

        /// <summary>
        /// Runs first in the static constructor. Every later step that looks up pocket38,
        /// poncho_buffalo, beartrap and similar ids depends on these lists having been appended
        /// here.
        /// </summary>
        static void AddMore()
        {
            // AddRange keeps list order, so these entries follow the base weapons; FirstOrDefault
            // lookups such as ItemName find the first entry with a given id.
            Weapons.AddRange(MoreWeapons);
            Relics.AddRange(MoreRelics);
            Utilities.AddRange(MoreUtilities);
        }
        /// <summary>
        /// Retunes weapons by id after all weapon lists are complete and the prop manifests have
        /// loaded. Each Weapon(id) call throws if that id is missing, so removing a weapon from the
        /// tables means removing its lines here too. A desc assigned here, including "", is kept by
        /// the default-description pass, which only fills null.
        /// </summary>
        static void Overhaul()
        {
            // The peacemaker is retuned from damage 4 and interval 0.32 in its list entry.
            var pm = Weapon("peacemaker");
            pm.damage = 5f; pm.reload = 1.1f; pm.maxAmmo = -1;
            pm.interval = 0.3571f;

            // Both derringers get shortReload and a fixed "Short range." text instead of a
            // generated one.
            var st_der = Weapon("st_derringer");
            st_der.damage = 5.3f; st_der.reload = 0.6f; st_der.maxAmmo = -1; st_der.shortReload = true; st_der.desc = "Short range.";
            var st_sg = Weapon("st_scatter");
            // The Mourning Scattergun gets a higher damage figure and keeps its pellet count.
            st_sg.damage = 3.2f; st_sg.reload = 1.0f; st_sg.maxAmmo = -1;
            var st_pocket = Weapon("st_pocket");
            // The Doctor's Pocket Pistol's magazine drops from 5 to 3.
            st_pocket.damage = 3.8f; st_pocket.reload = 0.7f; st_pocket.maxAmmo = -1; st_pocket.mag = 3;
            var st_betsy = Weapon("st_betsy");
            st_betsy.damage = 10.3f; st_betsy.reload = 0.6f; st_betsy.maxAmmo = -1;
            var st_carb = Weapon("st_carbine");
            st_carb.damage = 4.9f; st_carb.reload = 1.3f; st_carb.maxAmmo = -1;
            var derringer = Weapon("derringer");
            // maxAmmo 60 keeps the plain derringer on limited ammunition, unlike the starter
            // above.
            derringer.damage = 7.3f; derringer.reload = 0.7f; derringer.maxAmmo = 60; derringer.shortReload = true; derringer.desc = "Short range.";
            var pepperbox = Weapon("pepperbox");
            pepperbox.damage = 4.5f; pepperbox.reload = 1.0f; pepperbox.maxAmmo = 150;

            // Throwing Knives become single-round autoLoad weapons with a short windup; desc ""
            // blanks the generated text.
            var knife = Weapon("throwknife");
            knife.damage = 5f; knife.reload = 0.3f; knife.maxAmmo = -1; knife.interval = 0.34f;
            knife.mag = 1; knife.autoLoad = true; knife.windup = 0.09f; knife.desc = "";
            var p38 = Weapon("pocket38");
            // Pocket .38 damage rises from 3 to 4.1 and spread widens to 8.
            p38.damage = 4.1f; p38.reload = 0.8f; p38.maxAmmo = 200; p38.spread = 8f;
            var saw = Weapon("sawedoff");
            // Sawed-Off: fewer pellets (5 to 4) each hitting much harder (2.4 to 6.5), with a
            // longer reload.
            saw.damage = 6.5f; saw.reload = 2.2f; saw.maxAmmo = 50; saw.pellets = 4;
            var bow = Weapon("bow");
            // The Hunting Bow becomes a draw weapon: a 0.6s charge takes it from damage 4 and
            // speed 18 to the charged values of 10 and 36 set on the next lines.
            bow.damage = 4f; bow.reload = 0.1f; bow.maxAmmo = 30; bow.hold = HoldMode.Draw; bow.chargeTime = 0.6f;
            bow.chargedDmg = 10f; bow.interval = 0.30f; bow.spread = 7f; bow.speed = 18;
            // pierce 0 removes the piercing given in MoreWeapons.
            bow.chargedSpeed = 36f; bow.mag = 1; bow.autoLoad = true; bow.pierce = 0; bow.desc = "";
            var hatchet = Weapon("hatchet");
            // Throwing Hatchets become a draw weapon too: base damage 6, charged damage 14 after
            // 0.5s.
            hatchet.damage = 6f; hatchet.reload = 0.5f; hatchet.maxAmmo = -1; hatchet.hold = HoldMode.Draw; hatchet.chargeTime = 0.5f;
            hatchet.chargedDmg = 14f; hatchet.chargedSpeed = 17f; hatchet.speed = 10; hatchet.spread = 3;
            // bounce 0 replaces the single bounce from MoreWeapons and sticks is set instead.
            hatchet.interval = 0.5f; hatchet.mag = 1; hatchet.autoLoad = true; hatchet.bounce = 0; hatchet.sticks = true; hatchet.desc = "";
            var brother = Weapon("brother");
            // Peacemaker's Brother gets the same damage, reload and interval as the retuned
            // peacemaker above.
            brother.damage = 5f; brother.reload = 1.1f; brother.maxAmmo = -1; brother.interval = 0.3571f;
            brother.spread = 3f; brother.mag = 6;
            var starandy = Weapon("st_longtom");
            // The starter long gun: 0.38 * 1.0 is simply 0.38.
            starandy.damage = 4.5f; starandy.reload = 1.1f; starandy.maxAmmo = -1; starandy.interval = 0.38f * 1.0f;
            starandy.spread = 2f; starandy.mag = 6; starandy.range = 12f; starandy.pierce = 1; starandy.speed = 20;
            var stpepper = Weapon("st_pepper");
            // Riverboat Pepperbox damage rises from 2.5 to 3.8.
            stpepper.damage = 3.8f; stpepper.reload = 0.9f; stpepper.maxAmmo = -1;
            var stblunder = Weapon("st_blunder");
            // Widow's Blunderbuss damage rises from 2.4 to 2.9.
            stblunder.damage = 2.9f; stblunder.reload = 0.9f; stblunder.maxAmmo = -1;
            var stsyringe = Weapon("st_syringe");
            // The Dart Pistol is renamed Syringe Gun; ItemName returns the new name.
            stsyringe.damage = 3f; stsyringe.reload = 1f; stsyringe.maxAmmo = -1; stsyringe.name = "Syringe Gun";
            stsyringe.desc = "Poison: 7 damage a second for 3s.";
            var stbowie = Weapon("bowie");
            // stack 2 matches the description on the next line; thrust is also switched on.
            stbowie.damage = 7.8f; stbowie.reload = 0.4f; stbowie.maxAmmo = -1; stbowie.thrust = true; stbowie.stack = 2f;
            stbowie.desc = "Each stab into the same enemy deals 2 more damage.";
            var stcleaver = Weapon("cleaver");
            // Meat Cleaver damage rises to 16.5 and its arc widens from 30 to 45.
            stcleaver.damage = 16.5f; stcleaver.reload = 0.5f; stcleaver.maxAmmo = -1; stcleaver.arc = 45;
            var sthammer = Weapon("st_hammer");
            // Railroad Hammer damage rises to 20.7 and its arc widens from 38 to 70.
            sthammer.damage = 20.7f; sthammer.reload = 0.5f; sthammer.maxAmmo = -1;
            sthammer.arc = 70f;
            // The hammer's stun drops from 0.5 to 0.1.
            sthammer.meleeStun = 0.1f;
            sthammer.desc = "Reach: 2.4 tiles.";
            // The starting whip: damage rises from 7 to 12.
            var stwhip = Weapon("st_whip");
            stwhip.damage = 12f; stwhip.reload = 0.5f; stwhip.maxAmmo = -1;
            stwhip.lineFirst = true;
            stwhip.thrust = true;
            // Reach grows from 4.2 to 5.2 and a windup is added.
            stwhip.range = 5.2f; stwhip.windup = 0.11f;
            stwhip.desc = "Long reach.";
            var stflare = Weapon("st_flare");
            // The Signal Pistol is renamed Flare Gun.
            stflare.damage = 3f; stflare.reload = 1.1f; stflare.maxAmmo = -1; stflare.name = "Flare Gun";
            // special None drops the Explosive behaviour from AddHeroKit; burnsHit and the flare
            // projectile take its place.
            stflare.special = WeaponSpecial.None;
            stflare.burnsHit = true; stflare.proj = "flare"; stflare.speed = 14; stflare.skull = false;
            stflare.desc = "";
            var stpowder = Weapon("st_powder");
            stpowder.damage = 2.2f; stpowder.reload = 1.6f; stpowder.maxAmmo = -1;
            // The Powder-Horn Gun changes from Dragon to Explosive with a blast radius of 1 and
            // three pellets instead of six.
            stpowder.special = WeaponSpecial.Explosive; stpowder.proj = "firepellet"; stpowder.pellets = 3; stpowder.explodeR = 1f;
            stpowder.spread = 9f; stpowder.desc = "Short range.";
            var stbow = Weapon("st_bow");
            // Chayton's Bow is given exactly the Hunting Bow's draw numbers, except that it keeps
            // pierce 1.
            stbow.damage = 4f; stbow.reload = 0.1f; stbow.maxAmmo = -1; stbow.hold = HoldMode.Draw; stbow.chargeTime = 0.6f;
            stbow.chargedDmg = 10f; stbow.interval = 0.30f; stbow.spread = 7f; stbow.speed = 18;
            stbow.chargedSpeed = 36f; stbow.mag = 1; stbow.autoLoad = true; stbow.pierce = 1; stbow.desc = "";
            var sthatch = Weapon("st_tomahawk");
            // Tomahawks become a Melee weapon with HoldMode.Throw: a 1.9-tile swing that can be
            // charged and thrown.
            sthatch.damage = 4.6f; sthatch.reload = 0.9f; sthatch.maxAmmo = -1; sthatch.special = WeaponSpecial.Melee; sthatch.hold = HoldMode.Throw;
            sthatch.chargeTime = 0.5f; sthatch.interval = 0.4f; sthatch.arc = 45; sthatch.range = 1.9f; sthatch.chargedDmg = 12f;
            // The tomahawk stops bouncing and sticks, as the hatchet above does.
            sthatch.chargedSpeed = 16; sthatch.bounce = 0; sthatch.sticks = true; sthatch.proj = "hatchet"; sthatch.knock = 1.5f; sthatch.desc = "";
            var bolas = Weapon("bolas");
            // Bolas damage rises from 4 to 15, with a bolt radius and a trip value of 2.
            bolas.damage = 15f; bolas.reload = 0.5f; bolas.maxAmmo = -1; bolas.boltR = .3f;
            bolas.trip = 2f; bolas.autoLoad = true; bolas.windup = 0.1f; bolas.desc = "";
            var navy = Weapon("navycolt");
            // The Navy Colt's first shot gets firstCrit and firstDmg of 6.2 over a base of 4.
            navy.damage = 4f; navy.reload = 1f; navy.maxAmmo = 180; navy.firstCrit = true; navy.firstDmg = 6.2f; navy.desc = "";
            var schof = Weapon("schofield");
            // The Schofield keeps its very quick 0.45 reload.
            schof.damage = 4.4f; schof.reload = 0.45f; schof.maxAmmo = 200;
            var winch = Weapon("winchester");
            // Winchester: magazine cut from 15 to 8.
            winch.damage = 8f; winch.reload = 2.0f; winch.maxAmmo = 100; winch.mag = 8; winch.desc = "Slow reload. Long range.";
            var review = Weapon("shotgun");
            // The Double Barrel, id "shotgun", is retuned here.
            review.damage = 6.5f; review.reload = 2.2f; review.maxAmmo = 50;
            var spencer = Weapon("spencer");
            // auto is set false here, and the semi loop at the end of this method sets it false
            // again along with semi.
            spencer.damage = 6.2f; spencer.reload = 1.5f; spencer.maxAmmo = 60; spencer.auto = false; spencer.mag = 8; spencer.desc = "Long range.";
            var henry = Weapon("henry");
            // The Henry's magazine drops from 16 to 10.
            henry.damage = 6f; henry.reload = 2f; henry.maxAmmo = 100; henry.mag = 10; henry.desc = "Slow reload.";
            var light = Weapon("lightning");
            light.damage = 3f; light.reload = 0.8f; light.maxAmmo = 140;
            // The Lightning's interval drops from 0.12 to 0.1111.
            light.interval = 0.1111f;
            // Its magazine doubles from 6 to 12.
            light.mag = 12; light.desc="";
            var blunder = Weapon("blunderbuss");
            // Blunderbuss damage rises from 2.2 to 4.6 per pellet.
            blunder.damage = 4.6f; blunder.reload = 1.5f; blunder.maxAmmo = 40;
            blunder.range = 6f; blunder.knock = 7f;
            // selfKick 9 is added to the Blunderbuss.
            blunder.selfKick = 9f;
            blunder.desc = "Very wide spread.";
            var dragoon = Weapon("dragoon");
            // closePunch matches the Walker Dragoon's desc, +60% damage within 3 tiles.
            dragoon.damage = 9.2f; dragoon.reload = 1.5f; dragoon.maxAmmo = 120; dragoon.closePunch = true;
            dragoon.desc = "Within 3 tiles: +60% damage and double knockback.";
            var bunt = Weapon("buntline");
            // Buntline's crit bonus goes from 0.2 to 0.4.
            bunt.damage = 6f; bunt.reload = 1.1f; bunt.maxAmmo = 150; bunt.critBonus = 0.4f; bunt.desc = "Long range.";
            var keg = Weapon("gamblerpepper");
            // The Gambler's Pepperbox gets 16 rounds and perBullet; desc "" drops its AddItems2
            // text.
            keg.damage = 7f; keg.reload = 1.2f; keg.maxAmmo = 200; keg.mag = 16; keg.perBullet = true; keg.desc = "";
            var bell = Weapon("bellringer");
            // Bell Ringer damage rises from 4.5 to 6; its AddItems2 text is blanked.
            bell.damage = 6f; bell.reload = 1f; bell.maxAmmo = 120; bell.desc = "";
            var machete = Weapon("machete");
            // Cane Machete damage drops from 9 to 5.5.
            machete.damage = 5.5f; machete.reload = 0.5f; machete.maxAmmo = -1; machete.arc = 37.5f; machete.knock = 1.2f;
            machete.desc = "Reach: 2.2 tiles.";
            var lance = Weapon("lance");
            // The Cavalry Lance becomes a thrust at damage 21.4 with reach 4.
            lance.damage = 21.4f; lance.reload = 0.6f; lance.maxAmmo = -1; lance.range = 4f; lance.interval = 0.6667f; lance.thrust = true;
            lance.desc = "Reach: 4 tiles.";
            var club = Weapon("warclub");
            // War Club damage 16.8, stun cut from 0.7 to 0.3, reach from 2.1 to 2.3.
            club.damage = 16.8f; club.reload = 0.5f; club.maxAmmo = -1; club.meleeStun = 0.3f; club.arc = 40f; club.range = 2.3f;
            club.desc = "Reach: 2.3 tiles. Stuns for 0.3s.";
            var harmonica = Weapon("harmonica");
            // Harmonica Rifle: magazine 9 to 7 and interval 0.34 to 0.24.
            harmonica.damage = 5f; harmonica.reload = 1.4f; harmonica.maxAmmo = 70; harmonica.mag = 7; harmonica.interval = 0.24f; harmonica.desc = "";
            var coach = Weapon("coachgun");
            // The Coach Gun's spread tightens from 30 to 10, to match its new "Tight spread" text.
            coach.damage = 6.1f; coach.reload = 2.2f; coach.maxAmmo = 30; coach.spread = 10f; coach.interval = 0.4f;
            coach.desc = "Tight spread. Short range.";
            var volcanic = Weapon("volcanic");
            // The Volcanic Pistol's damage drops from 3.2 to 3.
            volcanic.damage = 3f; volcanic.reload = 1.6f; volcanic.maxAmmo = 150; volcanic.spread = 5f;
            var lemat = Weapon("lemat");
            // LeMat: magazine 10 to 5.
            lemat.damage = 6.2f; lemat.reload = 1.2f; lemat.maxAmmo = 100; lemat.mag = 5; lemat.desc = "";
            var sharps = Weapon("sharps");
            // aimLine is set on the Sharps.
            sharps.damage = 37.4f; sharps.reload = 1.8f; sharps.maxAmmo = 60; sharps.aimLine = true; sharps.desc = "Long range.";
            var elephant = Weapon("elephant");
            // Elephant Gun damage drops from 30 to 22.5.
            elephant.damage = 22.5f; elephant.reload = 1.8f; elephant.maxAmmo = 50;
            var mares = Weapon("maresleg");
            mares.damage = 6.4f; mares.reload = 1.2f; mares.maxAmmo = 220;
            var howdah = Weapon("howdah");
            // Howdah: magazine 4 to 2 with bothBarrels.
            howdah.damage = 8.5f; howdah.reload = 0.7f; howdah.maxAmmo = 60; howdah.mag = 2; howdah.knock = 2f;
            howdah.bothBarrels = true; howdah.desc = "";
            var ell = Weapon("dynabow");
            // The Powder-Keg Bow is rebuilt as a draw bow: base damage 4, charged damage 14 after
            // 0.6s.
            ell.damage = 4f; ell.reload = 0.4f; ell.maxAmmo = 30; ell.hold = HoldMode.Draw; ell.chargeTime = 0.6f; ell.chargedDmg = 14f; ell.interval = 0.30f;
            // special None and proj "arrow" replace Explosive and "firearrow"; explodeR on the
            // next line carries the blast instead.
            ell.spread = 7f; ell.speed = 18; ell.chargedSpeed = 36f; ell.mag=1; ell.autoLoad=true; ell.pierce=0; ell.special = WeaponSpecial.None; ell.proj = "arrow";
            ell.explodeR = 1.4f; ell.desc="The blast opens cracked walls.";
            var rattle = Weapon("rattlerifle");
            // Turns off the poison hop from AddItems2 and uses slowPoison and poisonHop instead.
            rattle.damage = 6.5f; rattle.reload = 1.6f; rattle.maxAmmo = 80; rattle.poisonJump = false;
            rattle.slowPoison = 3f;
            rattle.poisonHop = 2;
            rattle.desc = "";
            var hsharps = Weapon("huntersharps");
            // Buffalo Hunter's Sharps: damage 45.7 and maxAmmo cut from 45 to 8.
            hsharps.damage = 45.7f; hsharps.reload = 2.2f; hsharps.maxAmmo = 8;
            hsharps.aimLine = true;
            var stelmo = Weapon("stelmo");
            // Saint Elmo's Shotgun: pellets 7 to 5 and spread 30 to 18.
            stelmo.damage = 7.2f; stelmo.reload = 2.2f; stelmo.maxAmmo = 40; stelmo.pellets = 5; stelmo.spread = 18;
            stelmo.desc = "";
            var spike = Weapon("spikegun");
            // Railroad Spike Gun damage rises from 14 to 22.4.
            spike.damage = 22.4f; spike.reload = 1.8f; spike.maxAmmo = 70;
            var pick = Weapon("prospick");
            // The Prospector's Pick loses its stun and gains drag.
            pick.damage = 34.9f; pick.reload = 0.6f; pick.maxAmmo = -1; pick.meleeStun = 0;
            pick.drag = true; pick.desc = "Reach: 2.3 tiles.";
            var volley = Weapon("volleygun");
            // Volley Gun damage rises from 6 to 9.
            volley.damage = 9f; volley.reload = 2.2f; volley.maxAmmo = 30;
            var harpoon = Weapon("harpoon");
            // The harpoon's special changes from Mule to Harpoon, with its own projectile.
            harpoon.damage = 26.6f; harpoon.reload = 1.8f; harpoon.maxAmmo = 50; harpoon.special = WeaponSpecial.Harpoon;
            harpoon.proj = "harpoon"; harpoon.pierce = 99; harpoon.knock = 2f; harpoon.speed = 24;
            harpoon.desc = "The pulled enemy is stunned.";
            var gatling = Weapon("gatling");
            // The Gatling's damage drops from 3.4 to 2.0.
            gatling.damage = 2.0f; gatling.reload = 2.6f; gatling.maxAmmo = 500;
            var widow = Weapon("widowmaker");
            // The Widowmaker's text is blanked and its maxAmmo set to 60.
            widow.damage = 5.1f; widow.reload = 1.2f; widow.maxAmmo = 60; widow.desc="";
            var dmh = Weapon("deadmanshand");
            // Dead Man's Hand damage rises from 4 to 5.2.
            dmh.damage = 5.2f; dmh.reload = 0.8f; dmh.maxAmmo = -1;
            var undertaker = Weapon("undertaker");
            // The Undertaker gets the skull flag; desc "" blanks the generated text.
            undertaker.damage = 11.2f; undertaker.reload = 1.2f; undertaker.maxAmmo = 120; undertaker.skull = true; undertaker.desc="";
            var preacher = Weapon("preacher");
            // Preacher's Coach Gun damage rises from 3.6 to 5.
            preacher.damage = 5f; preacher.reload = 1.8f; preacher.maxAmmo = 140;
            var dragons = Weapon("dragonsbreath");
            // Dragon's Breath damage rises from 3 to 5.2.
            dragons.damage = 5.2f; dragons.reload = 1.8f; dragons.maxAmmo = 120;
            var lucky = Weapon("ladyluck");
            // Lady Luck damage drops from 6 to 4.9.
            lucky.damage = 4.9f; lucky.reload = 0.9f; lucky.maxAmmo = -1;
            var mule = Weapon("themule");
            // The Mule's explicit text keeps the default pass from adding any generated sentence.
            mule.damage = 13.7f; mule.reload = 1.3f; mule.maxAmmo = 140; mule.desc = "Thrown enemies take the damage again and are stunned for 1s.";
            var iron = Weapon("ironhorse");
            // Iron Horse damage drops from 14 to 10.5.
            iron.damage = 10.5f; iron.reload = 1.6f; iron.maxAmmo = 100;
            var trap = Weapon("trapgun");
            // The trap gun's range drops from 9 to 1.7 and its spread to 0.
            trap.damage = 15f; trap.reload = 1.2f; trap.maxAmmo = 60; trap.range = 1.7f; trap.spread = 0f; trap.desc = "A trapped enemy takes the damage and is held for 1.5s. Your traps never hurt you.";
            var pickaxe = Weapon("pickaxe");
            pickaxe.damage = 10.5f; pickaxe.reload = 1.0f; pickaxe.maxAmmo = -1;
            // Crowe's Pickaxe changes from Boomerang to Melee with HoldMode.Throw, the same
            // pattern as the tomahawk.
            pickaxe.special = WeaponSpecial.Melee; pickaxe.hold = HoldMode.Throw;
            pickaxe.chargeTime = 0.5f; pickaxe.interval = 0.45f; pickaxe.arc = 40; pickaxe.range = 2.2f;
            // pierce 99 is kept for the thrown pickaxe.
            pickaxe.chargedDmg = 14f; pickaxe.chargedSpeed = 13f; pickaxe.knock = 3f; pickaxe.pierce = 99;
            pickaxe.proj = "pickaxe"; pickaxe.desc = "Thrown, it flies through every enemy and back.";
            var sabre = Weapon("sabre");
            sabre.damage = 7.1f; sabre.reload = 0.6f; sabre.maxAmmo = -1;
            var rod = Weapon("rod");
            // Catfish Rod damage rises from 8 to 16.4.
            rod.damage = 16.4f; rod.reload = 0.6f; rod.maxAmmo = -1;
            var cannon = Weapon("cannon");
            // Stroud's Field Piece: damage 30, HoldMode.Must with a 0.8s charge, pierce 0 and a
            // blast radius of 1.8.
            cannon.damage = 30f; cannon.reload = 1.8f; cannon.maxAmmo = 25; cannon.hold = HoldMode.Must;
            cannon.chargeTime = 0.8f; cannon.pierce = 0; cannon.explodeR = 1.8f;
            cannon.desc = "The blast opens cracked walls.";
            var twins = Weapon("twins");
            twins.damage = 4f; twins.reload = 1.2f; twins.maxAmmo = 100;
            // The Twins use HoldMode.Both with charged damage 8 over a base of 4.
            twins.hold = HoldMode.Both; twins.chargeTime = 0.6f; twins.chargedDmg = 8f;
            twins.interval = 0.20f; twins.mag = 8;
            twins.desc = "";
            var surv = Weapon("surveyor");
            // The Surveyor: base damage 4 with bounceDmg 10 and range 20.
            surv.damage = 4f; surv.reload = 1.2f; surv.maxAmmo = 80; surv.bounceDmg = 10f; surv.range = 20f;
            surv.desc = "Straight shots are weak.";
            var yak = Weapon("coyotebow");
            // Coyote's Bow is given the same draw numbers as the other bows, keeping pierce 1.
            yak.damage = 4f; yak.reload = 0.1f; yak.maxAmmo = -1; yak.hold = HoldMode.Draw; yak.chargeTime = 0.6f;
            yak.chargedDmg = 10f; yak.interval = 0.30f; yak.spread = 7f; yak.speed = 18;
            yak.chargedSpeed = 36f; yak.mag = 1; yak.autoLoad = true; yak.pierce = 1;
            yak.desc = "A full draw fires 3 arrows.";
            var ude = Weapon("undertakerderr");
            // Undertaker's Derringer: one round per magazine at damage 70.2, maxAmmo 8.
            ude.damage = 70.2f; ude.reload = 2.2f; ude.maxAmmo = 8;
            var prairie = Weapon("prairiefire");
            // The Prairie Fire's damage rises from 7 to 9.4.
            prairie.damage = 9.4f; prairie.reload = 1.3f; prairie.maxAmmo = 220;
            prairie.desc = "Your own fire does not burn you.";
            var thunderer = Weapon("thunderer");
            thunderer.damage = 8f; thunderer.reload = 1.1f; thunderer.maxAmmo = 80;
            // The Thunderer loses its 0.2 crit bonus and gets the lightning flag; its AddItems2
            // text is blanked.
            thunderer.critBonus = 0f;
            thunderer.lightning = true;
            thunderer.desc = "";
            var judge = Weapon("hangingjudge");
            // Weapon returns the same object held in judge, so setting desc through a second
            // lookup is the same as judge.desc.
            Weapon("hangingjudge").desc = "Only +25% against bosses.";
            // pin false removes the pin set in AddItems2; critBonus 0.8 and bossCrit 0.25 go with
            // the "+25% against bosses" text.
            judge.damage = 3.8f; judge.reload = 2.2f; judge.maxAmmo = 40; judge.pin = false; judge.critBonus = 0.8f; judge.bossCrit = .25f;
            var lonestar = Weapon("lonestar");
            // farGrow is set on the Lone Star, to go with "Up to double damage".
            lonestar.damage = 12f; lonestar.reload = 1.35f; lonestar.maxAmmo = 160; lonestar.farGrow = true;
            lonestar.desc = "Up to double damage. Long range.";
            // Last step of Overhaul, so it overrides any earlier auto=true on these ids, for
            // example the Harmonica or Volley Gun. Every listed id must exist or Weapon throws.
            foreach(string id in new[]{"sharps","huntersharps","elephant","winchester","henry","spencer","harmonica",
                "rattlerifle","st_carbine","st_betsy","st_longtom","undertaker","ironhorse","prairiefire","harpoon","volleygun"})
            {var wx=Weapon(id); wx.semi=true; wx.auto=false;} // one shot per tap
        }

        /// <summary>
        /// The base weapon table. AddMore, AddItems2 and AddHeroKit append to it in that order, so
        /// after the static constructor the list holds every weapon; lookups take the first entry
        /// with a matching id.
        /// </summary>
        public static readonly List<WeaponDef> Weapons = new List<WeaponDef> {
            new WeaponDef{id="peacemaker",name="Peacemaker",rarity=Rarity.Common,damage=4f,interval=0.32f,spread=3f,speed=17f,mag=6,reload=1.1f,maxAmmo=-1,starter=true},
            new WeaponDef{id="st_derringer",name="Sleeve Derringer",rarity=Rarity.Common,starter=true,damage=8f,interval=0.18f,spread=2f,speed=16f,mag=2,reload=0.6f,maxAmmo=-1,range=7f},
            new WeaponDef{id="st_scatter",name="Mourning Scattergun",rarity=Rarity.Common,starter=true,damage=2.4f,interval=0.32f,spread=28f,speed=15f,mag=2,reload=1f,maxAmmo=-1,pellets=5,range=5.5f,knock=3f},
            new WeaponDef{id="st_pocket",name="Doctor's Pocket Pistol",rarity=Rarity.Common,starter=true,damage=3f,interval=0.15f,spread=5f,speed=16f,mag=5,reload=0.7f,maxAmmo=-1,range=9f},
            new WeaponDef{id="st_betsy",name="Old Betsy",rarity=Rarity.Common,starter=true,damage=14f,interval=0.7f,spread=0f,speed=26f,mag=1,reload=0.6f,maxAmmo=-1,range=16f,pierce=1,knock=4f},
            new WeaponDef{id="st_carbine",name="Saddle Carbine",rarity=Rarity.Common,starter=true,damage=5f,interval=0.3f,spread=1.5f,speed=22f,mag=7,reload=1.3f,maxAmmo=-1,range=14f},
            new WeaponDef{id="derringer",name="Derringer",rarity=Rarity.Common,damage=8f,interval=0.2f,spread=2f,speed=15f,mag=2,reload=0.7f,maxAmmo=60,range=7f},
            new WeaponDef{id="pepperbox",name="Pepperbox",rarity=Rarity.Common,damage=2.5f,interval=0.11f,spread=12f,speed=15f,mag=5,reload=1f,maxAmmo=150,auto=true},
            new WeaponDef{id="throwknife",name="Throwing Knives",rarity=Rarity.Common,damage=5f,interval=0.34f,spread=1f,speed=13f,mag=3,reload=0.5f,maxAmmo=-1,range=8f,special=WeaponSpecial.Knives},
            new WeaponDef{id="navycolt",name="Navy Colt",rarity=Rarity.Rare,desc="Accurate and quick: a steady all-round revolver.",damage=5.5f,interval=0.22f,spread=1f,speed=20f,mag=6,reload=1f,maxAmmo=180},
            new WeaponDef{id="schofield",name="Schofield",rarity=Rarity.Rare,desc="Very quick reload.",damage=5f,interval=0.2f,spread=3f,speed=18f,mag=6,reload=0.45f,maxAmmo=200},
            new WeaponDef{id="winchester",name="Winchester '73",rarity=Rarity.Rare,damage=6f,interval=0.3f,spread=1f,speed=24f,mag=15,reload=1.8f,maxAmmo=180,range=16f,pierce=1},
            new WeaponDef{id="shotgun",name="Double Barrel",rarity=Rarity.Rare,damage=2.6f,interval=0.35f,spread=22f,speed=15f,mag=2,reload=1.2f,maxAmmo=80,pellets=6,range=6f,knock=3f},
            new WeaponDef{id="spencer",name="Spencer Carbine",rarity=Rarity.Rare,damage=5f,interval=0.16f,spread=4f,speed=21f,mag=7,reload=1.3f,maxAmmo=210,auto=true,range=13f},
            new WeaponDef{id="coachgun",name="Coach Gun",rarity=Rarity.Epic,damage=3f,interval=0.3f,spread=30f,speed=16f,mag=2,reload=0.9f,maxAmmo=90,pellets=9,range=6f,knock=5f},
            new WeaponDef{id="volcanic",name="Volcanic Pistol",rarity=Rarity.Epic,damage=3.2f,interval=0.075f,spread=7f,speed=19f,mag=30,reload=1.6f,maxAmmo=450,auto=true},
            new WeaponDef{id="lemat",name="LeMat Revolver",rarity=Rarity.Epic,damage=5f,interval=0.2f,spread=3f,speed=18f,mag=10,reload=1.4f,maxAmmo=250,special=WeaponSpecial.LeMat},
            new WeaponDef{id="sharps",name="Sharps Buffalo Rifle",rarity=Rarity.Epic,damage=22f,interval=0.9f,spread=0f,speed=32f,mag=1,reload=0.9f,maxAmmo=60,range=22f,pierce=99,knock=4f},
            new WeaponDef{id="gatling",name="The Gatling",rarity=Rarity.Legendary,damage=3.4f,interval=0.2f,spread=6f,speed=20f,mag=120,reload=2.6f,maxAmmo=900,auto=true,special=WeaponSpecial.Gatling},
            new WeaponDef{id="widowmaker",name="The Widowmaker",rarity=Rarity.Legendary,damage=6f,interval=0.2f,spread=1f,speed=20f,mag=6,reload=0.8f,maxAmmo=-1,special=WeaponSpecial.Widowmaker},
            new WeaponDef{id="deadmanshand",name="Dead Man's Hand",rarity=Rarity.Legendary,damage=4f,interval=0.18f,spread=2f,speed=19f,mag=5,reload=0.8f,maxAmmo=-1,special=WeaponSpecial.DeadMansHand},
            new WeaponDef{id="undertaker",name="The Undertaker",rarity=Rarity.Legendary,damage=18f,interval=0.55f,spread=0f,speed=30f,mag=4,reload=1.2f,maxAmmo=120,range=24f,pierce=99,special=WeaponSpecial.Undertaker},
            new WeaponDef{id="preacher",name="Preacher's Coach Gun",rarity=Rarity.Legendary,damage=3.6f,interval=0.3f,spread=26f,speed=16f,mag=2,reload=0.7f,maxAmmo=140,pellets=8,range=7f,knock=5f,special=WeaponSpecial.Preacher},
        };
        /// <summary>
        /// Base relic table, built with R. Later methods append to it, and ItemsOverhaul rewrites
        /// most of these descriptions.
        /// </summary>
        public static readonly List<RelicDef> Relics = new List<RelicDef> {
            R("poncho_wool","Wool Poncho",Rarity.Common,RelicSlot.Poncho,"+1 heart."),
            R("poncho_duster","Trail Duster",Rarity.Common,RelicSlot.Poncho,"+12% movement speed."),
            R("poncho_serape","Saltillo Serape",Rarity.Rare,RelicSlot.Poncho,"Dodge roll recovers 40% faster and travels 20% farther."),
            R("poncho_blood","Blood-Red Poncho",Rarity.Epic,RelicSlot.Poncho,"At 2 hearts or less: +50% damage and fire rate."),
            R("poncho_stranger","The Stranger's Poncho",Rarity.Legendary,RelicSlot.Poncho,"Roll through a bullet: instant reload and your next 3 shots deal x3 damage."),
            R("hat_bowler","Bowler Hat",Rarity.Common,RelicSlot.Hat,"Reload 30% faster."),
            R("hat_stetson","Stetson",Rarity.Common,RelicSlot.Hat,"+12% critical chance."),
            R("hat_sombrero","Sombrero",Rarity.Rare,RelicSlot.Hat,"Immune to quicksand, fire and traps."),
            R("hat_kepi","Cavalry Kepi",Rarity.Rare,RelicSlot.Hat,"+20% fire rate."),
            R("hat_tophat","Stovepipe Hat",Rarity.Epic,RelicSlot.Hat,"+60% gold. Shop prices -30%."),
            R("hat_blackhat","The Black Hat",Rarity.Legendary,RelicSlot.Hat,"+4% damage per kill, up to +100%. Resets when you are hit."),
            R("star_tin","Tin Star",Rarity.Common,RelicSlot.Star,"+1 armor at the start of every floor."),
            R("star_pinkerton","Pinkerton Badge",Rarity.Rare,RelicSlot.Star,"Reveals every room on the map except secret rooms."),
            R("star_deputy","Deputy's Star",Rarity.Rare,RelicSlot.Star,"The first hit you take in each room is stopped."),
            R("star_marshal","Marshal's Star",Rarity.Epic,RelicSlot.Star,"Enemy bullets 25% slower. +1 armor."),
            R("star_ranger","Ranger's Star",Rarity.Legendary,RelicSlot.Star,"Every 8 kills heal half a heart. When hit, fire 16 bullets in a ring and clear nearby shots."),
            R("bullet_hollow","Hollow Points",Rarity.Common,RelicSlot.Bullet,"+20% damage."),
            R("bullet_silver","Silver Bullets",Rarity.Rare,RelicSlot.Bullet,"Bullets pierce one more enemy. +10% damage."),
            R("bullet_ricochet","Ricochet Rounds",Rarity.Rare,RelicSlot.Bullet,"Bullets bounce off walls twice."),
            R("bullet_buckshot","Buckshot Loads",Rarity.Epic,RelicSlot.Bullet,"Every shot fires two extra pellets (half damage from single-bullet guns)."),
            R("bullet_incendiary","Incendiary Rounds",Rarity.Epic,RelicSlot.Bullet,"30% chance to set enemies ablaze."),
            R("bullet_golden","The Golden Bullet",Rarity.Legendary,RelicSlot.Bullet,"Bullets home in on the nearest enemy, bounce off walls once and deal +30% damage."),
            R("amulet_rabbitfoot","Rabbit's Foot",Rarity.Common,RelicSlot.Amulet,"Chests, shops and prizes roll higher rarities."),
            R("amulet_peso","Silver Peso",Rarity.Common,RelicSlot.Amulet,"+$25 now. Enemies drop 30% more gold."),
            R("amulet_horseshoe","Lucky Horseshoe",Rarity.Common,RelicSlot.Amulet,"+2 keys. Cleared rooms drop more pickups."),
            R("amulet_rosary","Mission Rosary",Rarity.Rare,RelicSlot.Amulet,"+1 heart and heal fully."),
            R("amulet_wolftooth","Wolf Tooth",Rarity.Rare,RelicSlot.Amulet,"Your dodge roll tramples enemies for damage."),
            R("amulet_feather","Eagle Feather",Rarity.Epic,RelicSlot.Amulet,"Bullets fly 40% faster and 50% farther. +10% crit."),
            R("amulet_stchristopher","St. Christopher Medal",Rarity.Epic,RelicSlot.Amulet,"Once per run: a killing blow leaves you at half a heart instead."),
            R("amulet_locket","Grandmother's Locket",Rarity.Legendary,RelicSlot.Amulet,"+1 heart. Once per run: a killing blow restores full health and blasts every enemy in the room."),
        };
        /// <summary>
        /// Base utility table. Every entry here is reset by SetUtility in ItemsOverhaul; for
        /// example snakeoil keeps 4 rooms but its text becomes "Heals 1 heart.".
        /// </summary>
        public static readonly List<UtilityDef> Utilities = new List<UtilityDef> {
            new UtilityDef{id="snakeoil",name="Snake Oil",rarity=Rarity.Common,kind=UtilityKind.SnakeOil,rooms=4,sprite="pk_whiskey",desc="Heals a heart. Tastes like turpentine."},
            new UtilityDef{id="flash",name="Flash Powder",rarity=Rarity.Rare,kind=UtilityKind.FlashPowder,rooms=3,sprite="fx_spark",desc="Photographer's magnesium. Stuns everyone, erases bullets."},
            new UtilityDef{id="watch",name="Railroad Watch",rarity=Rarity.Rare,kind=UtilityKind.PocketWatch,rooms=3,sprite="pk_coin",desc="Five seconds where the world runs slow."},
            new UtilityDef{id="kerosene",name="Kerosene Bottle",rarity=Rarity.Epic,kind=UtilityKind.Kerosene,rooms=2,sprite="pj_bottle",desc="Throw it. Light it. Step back."},
            new UtilityDef{id="bugle",name="Cavalry Bugle",rarity=Rarity.Legendary,kind=UtilityKind.Bugle,rooms=3,sprite="horse_top",desc="Sound the charge: riders trample everything in the room."},
        };
        /// <summary>
        /// Base enemy table. The gold values here are replaced in AddBiomes: every boss gets 35 and
        /// every other enemy gets its cost, so the bandit (cost 2) pays 2 and the gunslinger (cost
        /// 2, listed gold 3) also pays 2.
        /// </summary>
        public static readonly List<EnemyDef> Enemies = new List<EnemyDef> {
            new EnemyDef{id="bandit",name="Bandit",sprite="CH:BOONE",brain=Brain.Gunman,hp=12,cost=2,gold=2,burst=3,fireEvery=2.4f},
            new EnemyDef{id="rattler",name="Rattlesnake",sprite="an_snake",brain=Brain.Biter,hp=6,cost=1,gold=1,speed=2.6f,radius=0.26f},
            new EnemyDef{id="vulture",name="Vulture",sprite="an_vulture",brain=Brain.Flyer,hp=7,cost=2,gold=1,speed=3.2f,flying=true},
            new EnemyDef{id="dynamiter",name="Mine Blaster",sprite="CH:MINER",brain=Brain.Dynamiter,hp=14,cost=3,gold=3,fireEvery=3.2f},
            new EnemyDef{id="gunslinger",name="Gunslinger",sprite="CH:GAMBLER",brain=Brain.Gunman,hp=15,cost=2,gold=3,burst=2,shots=1,fireEvery=1.8f,bulletSpeed=8.5f},
            new EnemyDef{id="hunter",name="Bounty Hunter",sprite="CH:BOONE",brain=Brain.Gunman,hp=40,cost=99,gold=8,burst=4,shots=1,fireEvery=0.7f,telegraph=0.35f,speed=3.3f,bulletSpeed=16f,tint=0xFFD8C8B8},
            new EnemyDef{id="hunter_sniper",name="Bounty Hunter (long gun)",sprite="CH:MCGOWAN",brain=Brain.Rifleman,hp=34,cost=99,gold=8,fireEvery=1.1f,telegraph=0.5f,bulletSpeed=32f,speed=2.8f,tint=0xFFD8C8B8},
            new EnemyDef{id="hunter_brawler",name="Bounty Hunter (fists)",sprite="CH:ENBODYGUARD",brain=Brain.Brawler,hp=55,cost=99,gold=8,speed=5.4f,tint=0xFFD8C8B8},
            new EnemyDef{id="shopkeeper",name="The Shopkeeper",sprite="CH:BARKEEP",brain=Brain.Shopkeeper,hp=170,cost=99,gold=0,speed=5.2f,radius=0.4f},
            new EnemyDef{id="shotgunner",name="Shotgun Deputy",sprite="CH:BLACKSMITH",brain=Brain.Shotgunner,hp=20,cost=3,gold=3,shots=6,spread=40f,fireEvery=2.6f,speed=1.9f},
            new EnemyDef{id="drunk",name="Saloon Brawler",sprite="CH:CLANCY",brain=Brain.Brawler,hp=22,cost=2,gold=2,speed=2f},
            new EnemyDef{id="rifleman",name="Rooftop Rifleman",sprite="CH:TOWNSMAN",brain=Brain.Rifleman,hp=12,cost=3,gold=3,fireEvery=3f,telegraph=1f,bulletSpeed=15f},
            new EnemyDef{id="wolf",name="Grey Wolf",sprite="an_wolf",brain=Brain.Biter,hp=12,cost=2,gold=1,speed=3.6f},
            new EnemyDef{id="trapper",name="Trapper",sprite="CH:DEWEY",brain=Brain.Trapper,hp=18,cost=3,gold=3,burst=2,fireEvery=2.6f},
            new EnemyDef{id="mountainman",name="Mountain Man",sprite="CH:MCGOWAN",brain=Brain.Shotgunner,hp=26,cost=3,gold=3,shots=5,spread=34f,fireEvery=2.4f,tint=0xFFC8B8A8},
            new EnemyDef{id="coyote",name="Coyote",sprite="an_coyote",brain=Brain.Biter,hp=8,cost=1,gold=1,speed=3.9f},
            new EnemyDef{id="overseer",name="Overseer",sprite="CH:CRANE",brain=Brain.Brawler,hp=26,cost=3,gold=3,speed=2.3f},
            new EnemyDef{id="hound",name="Bloodhound",sprite="an_hound",brain=Brain.Biter,hp=10,cost=1,gold=1,speed=4f},
            new EnemyDef{id="militia",name="Hired Rifle",sprite="CH:COWHAND",brain=Brain.Rifleman,hp=16,cost=3,gold=3,fireEvery=2.6f,telegraph=0.85f,bulletSpeed=15f},
            new EnemyDef{id="torcher",name="Torch Man",sprite="CH:JIM",brain=Brain.Bottler,hp=18,cost=3,gold=3,fireEvery=3f,tint=0xFFE0C8A8},
            new EnemyDef{id="pinkerton",name="Pinkerton Agent",sprite="CH:BARKEEP",brain=Brain.Gunman,hp=22,cost=3,gold=4,burst=3,shots=1,fireEvery=1.7f,bulletSpeed=9.5f,spread=6f},
            new EnemyDef{id="gatlinggunner",name="Gatling Crew",sprite="CH:BLACKSMITH",brain=Brain.Gatling,hp=34,cost=5,gold=6,fireEvery=4f,speed=1.2f,tint=0xFFA8B0C8},
            new EnemyDef{id="streetthug",name="Bowery Tough",sprite="CH:CLANCY",brain=Brain.Brawler,hp=26,cost=2,gold=3,speed=2.5f,tint=0xFFB8C0D0},
            new EnemyDef{id="anarchist",name="Anarchist Bomber",sprite="CH:MINER",brain=Brain.Dynamiter,hp=18,cost=3,gold=4,fireEvery=2.6f,tint=0xFF9098A8},
            new EnemyDef{id="boss_tutor",name="Tobias \"Two-Bit\" Krell",sprite="CH:BOONE",brain=Brain.BossTutor,hp=300,boss=true,speed=2.2f,radius=0.55f,scale=2,gold=30,tint=0xFFFFC8B8},
            new EnemyDef{id="boss_bandit",name="Ramón \"El Escorpión\" Vega",sprite="CH:BOONE",brain=Brain.BossBandit,hp=260,boss=true,speed=2.4f,radius=0.55f,scale=2,gold=40,tint=0xFFFFD8B0},
            new EnemyDef{id="boss_marshal",name="Marshal Elias Thorne",sprite="CH:CRANE",brain=Brain.BossMarshal,hp=340,boss=true,speed=2.6f,radius=0.55f,scale=2,gold=50},
            new EnemyDef{id="boss_bear",name="Old Scratch, the Grizzly",sprite="an_bossbear",brain=Brain.BossBear,hp=460,boss=true,speed=3f,radius=0.9f,scale=2,gold=50},
            new EnemyDef{id="boss_colonel",name="Colonel Beauregard Calhoun",sprite="CH:DOC",brain=Brain.BossColonel,hp=520,boss=true,speed=2.2f,radius=0.55f,scale=2,gold=60,tint=0xFFF8F0E0},
            new EnemyDef{id="boss_baron",name="Cornelius Vandermeer, Railroad Baron",sprite="CH:GAMBLER",brain=Brain.BossBaron,hp=680,boss=true,speed=1.8f,radius=0.6f,scale=2,gold=80,tint=0xFFE8E0FF},
        };
        /// <summary>
        /// The five first-trail biomes. No stage is set here; AddBiomes assigns 0 to 4 through Set.
        /// Their cover and decor arrays become the base pools that LoadProps extends.
        /// </summary>
        public static readonly List<BiomeDef> Biomes = new List<BiomeDef> {
            new BiomeDef { biome=Biome.Desert, key="desert",
                name="Muerto Desert", tagline="Ninety miles of nothing, and something wants you dead in every mile.",
                enemies=new[]{ "bandit","rattler","vulture","dynamiter" }, boss="boss_bandit",
                cover=new[]{ "rock","crate","barrel","tnt","wagon" },
                decor=new[]{ "cactus","deadtree" }, hazards=new[]{ "quicksand" } },
            new BiomeDef { biome=Biome.Town, key="town",
                name="Perdition, New Mexico", tagline="One church, four saloons, no law worth the name.",
                enemies=new[]{ "gunslinger","shotgunner","drunk","rifleman" }, boss="boss_marshal",
                cover=new[]{ "table","table","crate","barrel","tnt","crate" },
                decor=new[]{ "barrel" }, hazards=new[]{ "tnt" } },
            new BiomeDef { biome=Biome.Forest, key="forest",
                name="The Bitterroot Woods", tagline="Pines older than the Republic. Things live here that don't care for visitors.",
                enemies=new[]{ "wolf","trapper","mountainman","coyote" }, boss="boss_bear",
                cover=new[]{ "stump","rock","crate","bush" },
                decor=new[]{ "pine","bush" }, hazards=new[]{ "trap" } },
            new BiomeDef { biome=Biome.Plantation, key="plantation",
                name="Magnolia Hall Plantation", tagline="White columns, black hearts. The Colonel is receiving guests.",
                enemies=new[]{ "overseer","hound","militia","torcher" }, boss="boss_colonel",
                cover=new[]{ "hay","crate","table","barrel","tnt" },
                decor=new[]{ "cotton" }, hazards=new[]{ "fire" } },
            new BiomeDef { biome=Biome.City, key="city",
                name="St. Louis Rail Yards", tagline="Iron, smoke and money. The man who owns the railroad owns the law.",
                enemies=new[]{ "pinkerton","gatlinggunner","streetthug","anarchist" }, boss="boss_baron",
                cover=new[]{ "crate","barrel","tnt","wagon","crate" },
                decor=new[]{ "barrel" }, hazards=new[]{ "fire","tnt" } },
        };
        /// <summary>
        /// Riders, in the order they are listed. Hero() falls back to Heroes[0], and each rider's
        /// weaponOpts[0] becomes his starting weapon in the static constructor. The three option
        /// arrays feed LoadoutOpts and LockedRidersOwn.
        /// </summary>
        public static readonly List<HeroDef> Heroes = new List<HeroDef> {
            new HeroDef { id="poncho", name="Poncho", sprite="PONCHO", hearts=3, rollTime=1.15f,
                tagline="The all-rounder. Mid range, steady aim, and a roll that carries him farther than anyone's.",
                perk="Dodge roll travels 15% farther and loads 2 rounds into your gun.",
                weaponOpts=new[]{ "peacemaker","st_longtom" }, hatOpts=new[]{ "h_poncho_hat1","h_poncho_hat2" }, amuletOpts=new[]{ "h_poncho_am1","h_poncho_am2" } },
            new HeroDef { id="jim", name="Swifthand Jim", sprite="GAMBLER", hearts=3, keys=2, rate=1.15f,
                tagline="Fast hands, loose aim. Fills the air with lead and trusts his luck for the rest.",
                perk="Fires 15% faster. Starts with 2 keys.",
                weaponOpts=new[]{ "st_pepper","st_derringer" }, hatOpts=new[]{ "h_jim_hat1","h_jim_hat2" }, amuletOpts=new[]{ "h_jim_am1","h_jim_am2" } },
            new HeroDef { id="sadie", name="Sadie the Widow", sprite="WIDOW", hearts=3, reload=1.25f, utility="smoke",
                tagline="Up close or not at all. Walks in under her own smoke and empties both barrels.",
                perk="Reloads 25% faster. Carries a Smoke Pot.",
                weaponOpts=new[]{ "st_scatter","st_blunder" }, hatOpts=new[]{ "h_sadie_hat1","h_sadie_hat2" }, amuletOpts=new[]{ "h_sadie_am1","h_sadie_am2" } },
            new HeroDef { id="doc", name="Doctor Holiday", sprite="HOLIDAY", hearts=3, utility="snakeoil", floorHeal=4,
                tagline="A poor shot with a small gun, and the only one who can patch himself up in the field.",
                perk="Carries Snake Oil. Heals 2 hearts between biomes instead of 1.",
                weaponOpts=new[]{ "st_pocket","st_syringe" }, hatOpts=new[]{ "h_doc_hat1","h_doc_hat2" }, amuletOpts=new[]{ "h_doc_am1","h_doc_am2" } },
            new HeroDef { id="burt", name="Big Burt", sprite="BURT", hearts=5, speed=0.88f,
                tagline="No gun at all. Five hearts, a railroad hammer, and a long walk to get it where it is needed.",
                perk="5 hearts. Fights hand to hand. Moves 12% slower.",
                weaponOpts=new[]{ "st_hammer","st_whip" }, hatOpts=new[]{ "h_burt_hat1","h_burt_hat2" }, amuletOpts=new[]{ "h_burt_am1","h_burt_am2" } },
            new HeroDef { id="crane", name="Sheriff Crane", sprite="CRANE", hearts=3, bulletSlow=0.9f,
                tagline="The long gun. Picks his man from across the room and does not hurry.",
                perk="Enemy bullets fly 10% slower.",
                weaponOpts=new[]{ "st_carbine","st_betsy" }, hatOpts=new[]{ "h_crane_hat1","h_crane_hat2" }, amuletOpts=new[]{ "h_crane_am1","h_crane_am2" } },
            new HeroDef { id="mike", name="Dyna Mike", sprite="MIKE", hearts=2, armor=2, dynamite=6,
                tagline="Everything he owns goes bang. Slow to fire, never has to hit anything exactly.",
                perk="Starts with 6 dynamite and 2 plates of armor.",
                weaponOpts=new[]{ "st_flare","st_powder" }, hatOpts=new[]{ "h_mike_hat1","h_mike_hat2" }, amuletOpts=new[]{ "h_mike_am1","h_mike_am2" } },
            new HeroDef { id="tracker", name="Chayton", sprite="TRACKER", hearts=2, armor=1, dog=true,
                tagline="A quiet bow and a dog called Ash, who picks his own fights and digs up what others walked over.",
                perk="Starts with a plate of armor. Ash the dog attacks on his own; 5% chance per cleared room that he digs up a supply.",
                weaponOpts=new[]{ "st_bow","st_tomahawk" }, hatOpts=new[]{ "h_tracker_hat1","h_tracker_hat2" }, amuletOpts=new[]{ "h_tracker_am1","h_tracker_am2" } },
        };
        /// <summary>
        /// Wins read per rider id; a rider with no entry counts as 0 wins.
        /// </summary>
        public static readonly Dictionary<string, int> HeroWins = new Dictionary<string, int>();
        /// <summary>
        /// Props by name, filled by LoadProps; a later line with the same name replaces the earlier
        /// one.
        /// </summary>
        public static readonly Dictionary<string, PropDef> PropDefs = new Dictionary<string, PropDef>();
        /// <summary>
        /// Prop names that LoadProps never adds to a biome pool, so a manifest that lists them does
        /// not add them a second time.
        /// </summary>
        static readonly HashSet<string> LegacyProps = new HashSet<string> {
            "crate","barrel","tnt","table","table_flipped","rock","hay","stump","bush",
            "wagon","cactus","pine","deadtree","cotton","lamp","tombstone" };
        /// <summary>
        /// Count of regular stages 0 to 4; LastStage uses Stages - 1, which is 4, when the final
        /// road is not in play.
        /// </summary>
        public const int Stages = 5;
        /// <summary>
        /// Ids of defeated bosses; BiomeCleared and BiomeMastered, and through them the unlock and
        /// trail checks, read this set.
        /// </summary>
        public static readonly HashSet<string> Beaten = new HashSet<string>();
        /// <summary>
        /// When true, Locked, LoadoutOpen and HeroLocked all open everything, and both
        /// SecondTrailOpen and FinalKnown report true.
        /// </summary>
        public static bool DevMode = false;
        /// <summary>
        /// Career counters by stat name ("kills", "rooms", "floor" and the like) plus one
        /// "won_&lt;rider id&gt;" key per rider who has won. BankRun writes them, and Stat and
        /// DeedValue read them.
        /// </summary>
        public static readonly Dictionary<string, int> Stats = new Dictionary<string, int>();
        /// <summary>
        /// Ids of completed deeds; Locked treats a deed's reward as locked until its id is in here.
        /// </summary>
        public static readonly HashSet<string> DeedsDone = new HashSet<string>();
        /// <summary>
        /// Kill counts per enemy id, read through KillsOf with 0 for an enemy that has none.
        /// </summary>
        public static readonly Dictionary<string, int> EnemyKills = new Dictionary<string, int>();
        /// <summary>
        /// Each deed tracks one stat against a goal and unlocks one reward id. DeedFor takes the
        /// first deed naming an item, so an item tied to a deed stays locked until that deed is
        /// done; for example "henry" waits for kills_g2 at 300 kills. The list is not sorted by
        /// goal. shop_supply and shop_item are not item ids; ItemName and ItemIcon handle them
        /// specially.
        /// </summary>
        public static readonly List<DeedDef> Deeds = new List<DeedDef> {
            D("kills1","First Blood","Put down 50 men or beasts.","kills",50,"amulet_whetstone"),
            D("rooms1","Trail Hand","Clear 5 rooms.","rooms",5,"hat_lampcap"),
            D("chests1","Lock Picker","Open 2 chests.","chests",2,"amulet_compass"),
            D("gold1","Pocket Money","Earn $75.","gold",75,"amulet_goldtooth"),
            D("boss1","Bounty Paid","Beat a boss.","bosses",1,"star_bounty"),
            D("floor2","Greenhorn No More","Reach the second biome.","floor",2,"hat_coonskin"),
            D("kills2","Gun Hand","Put down 200.","kills",200,"bullet_wadcutter"),
            D("secret1","Something Behind the Wall","Blast your way into a secret room.","secrets",1,"amulet_mirror"),
            D("rooms2","Long Rider","Clear 40 rooms.","rooms",40,"amulet_dice"),
            D("floor3","Halfway to Nowhere","Reach the third biome.","floor",3,"poncho_oilskin"),
            D("chests2","Strongbox Man","Open 12 chests.","chests",12,"hat_derby"),
            D("boss2","Bounty Hunter","Beat 4 bosses.","bosses",4,"star_sheriff"),
            D("gold2","Well Heeled","Earn $750.","gold",750,"bullet_poison"),
            D("floor5","End of the Line","Reach the last biome.","floor",5,"bullet_salt"),
            D("secret2","Powder Monkey","Find 5 secret rooms.","secrets",5,"poncho_preacher"),
            D("kills3","Widow Maker","Put down 500.","kills",500,"amulet_bearclaw"),
            D("win1","Dead Man's Trail","Ride the trail to its end.","wins",1,"star_posse"),
            D("boss3","Scourge of the Territory","Beat 12 bosses.","bosses",12,"bullet_frag"),
            D("rooms3","Saddle Sore","Clear 120 rooms.","rooms",120,"star_railroad"),
            D("gold3","Cattle Baron","Earn $3000.","gold",3000,"amulet_hourglass"),
            D("kills4","Legend of the West","Put down 700.","kills",700,"bullet_explosive"),
            D("heroes4","Every Kind of Trouble","Finish the trail with 4 different riders.","heroWins",4,"poncho_mourning"),
            D("hard1","The Hard Way","Finish the trail on Hard.","hardWins",1,"hat_undertaker"),
            D("kills_g1","Steady Hand","Put down 100.","kills",100,"schofield"),
            D("kills_g2","Gunfighter","Put down 300.","kills",300,"henry"),
            D("kills_g3","Buffalo Hunter","Put down 600.","kills",600,"sharps"),
            D("rooms_g1","Saddle Tramp","Clear 15 rooms.","rooms",15,"winchester"),
            D("rooms_g2","Pathfinder","Clear 90 rooms.","rooms",90,"volcanic"),
            D("chests_g1","Light Fingers","Open 5 chests.","chests",5,"lightning"),
            D("chests_g2","Safecracker","Open 25 chests.","chests",25,"maresleg"),
            D("gold_g1","A Fistful of Dollars","Earn $250.","gold",250,"buntline"),
            D("boss_g1","Double Bounty","Beat 2 bosses.","bosses",2,"dragoon"),
            D("boss_g2","Man Hunter","Beat 8 bosses.","bosses",8,"elephant"),
            D("boss_g3","The Undertaker's Friend","Beat 20 bosses.","bosses",20,"undertaker"),
            D("secret_g1","Tunnel Rat","Find 3 secret rooms.","secrets",3,"dynabow"),
            D("wins_g1","Twice Around","Finish the trail 2 times.","wins",2,"dragonsbreath"),
            D("wins_g2","Old Hand","Finish the trail 5 times.","wins",5,"ironhorse"),
            D("runs_g1","Back in the Saddle","Ride out 5 times.","runs",5,"machete"),
            D("kills5","Thousand Yard Stare","Put down 800.","kills",800,"widowmaker"),
            D("boss4","Every Face on the Wall","Beat 35 bosses.","bosses",35,"undertakerderr"),
            D("wins3","Trail Worn","Finish the trail 10 times.","wins",10,"surveyor"),
            D("gold4","Railroad Money","Earn $7500.","gold",7500,"bullet_golden"),
            D("secret3","Mole","Find 15 secret rooms.","secrets",15,"coyotebow"),
            D("kills_g4","Notches on the Grip","Put down 400.","kills",400,"howdah"),
            D("rooms4","Every Corner of the Territory","Clear 150 rooms.","rooms",150,"huntersharps"),
            D("chests3","Strongbox Collector","Open 50 chests.","chests",50,"amulet_stchristopher"),
            D("chests_g3","Bank Job","Open 100 chests.","chests",100,"volleygun"),
            D("gold_g2","Silver Spurs","Earn $1500.","gold",1500,"hat_tophat"),
            D("boss_g4","Wanted Posters","Beat 6 bosses.","bosses",6,"star_marshal"),
            D("secret_g2","Dynamite Diviner","Find 8 secret rooms.","secrets",8,"kerosene"),
            D("floor4","Deep Country","Reach the fourth biome.","floor",4,"bullet_incendiary"),
            D("runs2","Regular on the Trail","Ride out 15 times.","runs",15,"telegraph"),
            D("runs3","Can't Stay Away","Ride out 30 times.","runs",30,"harpoon"),
            D("hard2","Harder Still","Finish the trail on Hard 3 times.","hardWins",3,"stelmo"),
            D("shop3","Quill's Best Customer","Buy 25 items at general stores.","shopItems",25,"deck"),
            D("buys1","Spendthrift","Buy 40 things at general stores.","buys",40,"bandolier"),
            D("shop1","Regular Customer","Buy 5 items at general stores.","shopItems",5,"shop_supply"),
            D("shop2","Big Spender","Buy 10 items at general stores.","shopItems",10,"shop_item"),
        };
        /// <summary>
        /// Groups deed stats for display: a title, the stat names it covers, and an icon name. "THE
        /// TRAIL" gathers five stats; every other group has one or two.
        /// </summary>
        public static readonly (string title, string[] stats, string mark)[] DeedGroups = {
            ("THE TRAIL", new[] { "floor", "runs", "wins", "hardWins", "heroWins" }, "mm_horse"),
            ("KILLS", new[] { "kills" }, "ui_skull"),
            ("BOSSES", new[] { "bosses" }, "mm_boss"),
            ("ROOMS CLEARED", new[] { "rooms" }, "mm_start"),
            ("SECRET ROOMS", new[] { "secrets" }, "mm_secret"),
            ("CHESTS", new[] { "chests" }, "mm_chest"),
            ("GOLD", new[] { "gold" }, "pk_coin"),
            ("GENERAL STORE", new[] { "shopItems", "buys" }, "mm_shop"),
        };
        // A rider is unlocked by clearing his home biome.
        static readonly Dictionary<string, string> HeroBiome = new Dictionary<string, string> {
            { "jim", "town" }, { "sadie", "plantation" }, { "doc", "city" },
            { "burt", "mine" }, { "crane", "bayou" }, { "mike", "fort" },
        };
        // MAP DATA
        public const string FinalKey = "outskirts";
        #endregion

        #region Loadouts and Props
        /// <summary>
        /// Career wins for one rider; returns 0 for an unknown id or for a rider with no entry.
        /// </summary>
        public static int Wins(string heroId) { int n; return HeroWins.TryGetValue(heroId, out n) ? n : 0; }

        /// <summary>
        /// Index 0 of any slot is always open. Any later option in slot s needs s + 1 wins with
        /// that rider, whatever its index: the second weapon (slot 0) needs 1 win, the second hat
        /// (slot 1) needs 2, the second amulet (slot 2) needs 3.
        /// </summary>
        public static bool LoadoutOpen(HeroDef h, int slot, int index) =>
            index == 0 || DevMode || Wins(h.id) >= slot + 1;

        /// <summary>
        /// Maps a loadout slot to the rider's option list: 0 weapons, 1 hats, and any other value,
        /// including a negative one, amulets.
        /// </summary>
        public static string[] LoadoutOpts(HeroDef h, int slot)
        {
            switch (slot)
            {
                case 0: return h.weaponOpts;
                case 1: return h.hatOpts;
                default: return h.amuletOpts;
            }
        }

        /// <summary>
        /// Unknown ids fall back to Heroes[0], the first rider, so a stale saved id never yields
        /// null.
        /// </summary>
        public static HeroDef Hero(string id) => Heroes.FirstOrDefault(h => h.id == id) ?? Heroes[0];

        /// <summary>
        /// Reads a prop manifest (one prop per line, columns separated by ';'). With <c>pools</c>,
        /// the list is replaced and every biome's cover and decor pools are rebuilt from their base
        /// pools plus the new props that name the biome or "all".
        /// </summary>
        public static void LoadProps(string text, bool pools = true)
        {
            // With pools the manifest replaces the whole table; without it, lines are merged into
            // what is already there.
            if (pools) PropDefs.Clear();
            // Parses numbers the same way whatever the machine's culture, so a value such as "0.5"
            // reads as a half everywhere.
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Splits on '\n' only; the Trim below removes a trailing '\r', so files with CRLF
            // endings parse the same.
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                // Blank lines and lines starting with '#' are skipped as comments.
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                string[] cols = line.Split(';');
                // Lines with fewer than 11 columns are dropped without notice; columns past the
                // eleventh are ignored.
                if (cols.Length < 11) continue;
                // A number that will not parse throws FormatException, and the catch below drops
                // that one line and moves on to the next.
                try
                {
                    // Column order: name; biome keys split by ','; variants; frames; half-size x
                    // and y; then "1" flags for blocksMove, blocksShots and destructible; hp; and
                    // "cover" in the last column. For example
                    // "well;town,all;1;1;0.5;0.5;1;1;0;10;cover" gives a shot-blocking cover prop
                    // for every biome.
                    var p = new PropDef {
                        name = cols[0].Trim(), biomes = cols[1].Split(','),
                        variants = int.Parse(cols[2], inv), frames = int.Parse(cols[3], inv),
                        half = new Vector2(float.Parse(cols[4], inv), float.Parse(cols[5], inv)),
                        blocksMove = cols[6].Trim() == "1", blocksShots = cols[7].Trim() == "1",
                        destructible = cols[8].Trim() == "1", hp = float.Parse(cols[9], inv),
                        cover = cols[10].Trim() == "cover" };
                    // Indexer assignment, not Add, so a repeated name keeps the later line instead
                    // of throwing.
                    PropDefs[p.name] = p;
                }
                catch (FormatException) { }
            }
            // A merge-only call stops here, so props it adds sit in PropDefs but are not placed in
            // any biome pool by this call.
            if (!pools) return;
            // Every biome gets its pools rebuilt, including the second trail and the final road,
            // because AddBiomes has already run when the static constructor loads the manifests.
            foreach (BiomeDef b in Biomes)
            {
                // The first rebuild saves the pools as base pools. Later rebuilds start from that
                // saved copy, so calling LoadProps twice does not add the same props twice.
                if (b.baseCover == null) b.baseCover = b.cover;
                var cover = new List<string>(b.baseCover);
                if (b.baseDecor == null) b.baseDecor = b.decor;
                var decor = new List<string>(b.baseDecor);
                foreach (PropDef p in PropDefs.Values)
                {
                    // Props already used in the built-in pools are not added again.
                    if (LegacyProps.Contains(p.name)) continue;
                    bool here = false;
                    // A prop belongs to a biome when any of its keys, trimmed, is "all" or equals
                    // the biome's key.
                    foreach (string bk in p.biomes)
                        if (bk.Trim() == "all" || bk.Trim() == b.key) here = true;
                    if (!here) continue;
                    // Goes to cover only when the last column says "cover" and it also blocks
                    // shots; a "cover" prop that lets shots through becomes decor.
                    if (p.cover && p.blocksShots) cover.Add(p.name);
                    else decor.Add(p.name);
                }
                // New arrays replace the biome's pools each rebuild; the base arrays are left as
                // they are.
                b.cover = cover.ToArray();
                b.decor = decor.ToArray();
            }
        }
        #endregion

        #region Content Static Constructor
        /// <summary>
        /// Runs once, after every static field initializer, and completes the catalogue. The order
        /// below matters: each step looks up ids created by earlier ones, and later steps overwrite
        /// earlier values (boss hp by the ladder and then scaling, descriptions by Overhaul and
        /// then ItemsOverhaul).
        /// </summary>
        static Content()
        {
            // Sets the invariant culture on this thread and as the default for new threads, so
            // string.Format in WeaponEffect writes decimals with '.' and parsing elsewhere reads
            // them the same way.
            System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            // Adds the More lists first, so AddBiomes and Overhaul can find ids such as ladyluck
            // and pocket38.
            AddMore();
            // Adds the second batch before AddHeroKit and before the retuning steps that look it
            // up.
            AddItems2();
            // Adds rider gear before the next line reads each rider's weaponOpts[0].
            AddHeroKit();
            // Every rider starts with the first gun of his kit.
            foreach (HeroDef h in Heroes) h.weapons = new[] { h.weaponOpts[0] };
            // Needs the weapons, relics and utilities above, because its boss-prize renames look
            // them up by id.
            AddBiomes();
            // Fixed boss health per stage; the final road keeps its own.
            int[] ladder = { 200, 360, 540, 700, 860 };
            // Example: the canyon at stage 2 sets both boss_rustler and boss_bison to 540 before
            // scaling.
            foreach (var b in Biomes)
            {
                // The final road is skipped, so boss_voss keeps the 1500 given in AddBiomes.
                if (b.key == FinalKey) continue;
                // Stage is clamped to 0..4, so a stage outside that range takes the nearest end of
                // the ladder rather than throwing.
                int hp = ladder[Mathf.Clamp(b.stage, 0, ladder.Length - 1)];
                // Overwrites the hp set in AddBiomes for every biome boss.
                Enemy(b.boss).hp = hp;
                // Both bosses of a stage share the same health.
                if (b.boss2 != null) Enemy(b.boss2).hp = hp;
            }
            // Prop manifests from Resources: the first rebuilds the pools, the second only adds props.
            var manifest = Resources.Load<TextAsset>("props_manifest");
            // Resources.Load returns null when the asset is absent; the catalogue then keeps the
            // built-in pools.
            if (manifest != null) LoadProps(manifest.text);
            // The second manifest is loaded after the first.
            var manifest3 = Resources.Load<TextAsset>("props_manifest3");
            // pools: false merges into PropDefs without clearing it and without rebuilding pools,
            // so the first manifest's props stay.
            if (manifest3 != null) LoadProps(manifest3.text, pools: false);
            // Runs after the manifests and before the description pass, so its desc values
            // (including "") take precedence over generated text.
            Overhaul();
            // Bosses 25% up, then 10% more on top.
            foreach (EnemyDef e in Enemies) if (e.boss) e.hp = Mathf.RoundToInt(e.hp * 1.25f);
            // Applied after the 1.25 pass, rounding after each step. A desert boss at 200 becomes
            // 250 and then 275; a stage-1 boss at 360 becomes 450 and then 495. Every boss is
            // scaled, including boss_tutor and boss_voss, which the ladder does not touch.
            foreach (EnemyDef e in Enemies) if (e.boss) e.hp = Mathf.RoundToInt(e.hp * 1.10f);
            // Default descriptions, built from what the weapon does.
            for (int i = 0; i < Weapons.Count; i++)
            {
                // Weapons still lacking a desc after Overhaul get generated text here.
                WeaponDef w = Weapons[i];
                // WeaponEffect is computed for every weapon but only used where desc is null.
                string eff = WeaponEffect(w);
                // Only null is replaced; a desc of "" stays empty.
                w.desc = w.desc ?? eff; // explicit blurbs win
            }
            // Last step, after the description pass, so its utility and relic texts and the
            // handgun flags are final.
            ItemsOverhaul();
        }
        /// <summary>
        /// Builds a short description from a weapon's fields: one special-based sentence, then
        /// poison and stun lines, then a range line. For example a non-HandToHand weapon with no
        /// listed special, no poison and range 16 gives "Long range."
        /// </summary>
        static string WeaponEffect(WeaponDef w)
        {
            // Each appended sentence ends in a space; the Trim at the end removes the last one.
            var parts = new System.Text.StringBuilder();
            // Specials not named in this switch, and those listed with an empty break, add
            // nothing.
            switch (w.special)
            {
                case WeaponSpecial.Gatling: parts.Append("Up to 6x fire rate. "); break;
                case WeaponSpecial.DeadMansHand: parts.Append("Higher cards deal more damage. Better hand, bigger blast. "); break;
                case WeaponSpecial.Explosive: parts.Append("The blast opens cracked walls. "); break;
                case WeaponSpecial.LadyLuck: parts.Append("Damage x0.5 to x3. "); break;
                case WeaponSpecial.Spike: parts.Append("Stuns for 1.2s. "); break;
                case WeaponSpecial.Sabre: parts.Append("Reach: 2.5 tiles. "); break;
                case WeaponSpecial.Hook: parts.Append("Hooked enemies are stunned 1.3s and take +40% damage for 4s. Bosses are only marked. Hook a wall to pull yourself to it. "); break;
                case WeaponSpecial.Cannon: parts.Append("The blast opens cracked walls. "); break;
                // "0.#" keeps one decimal and drops a zero one: range 2.4 gives "Reach: 2.4
                // tiles.", range 4 gives "Reach: 4 tiles.".
                case WeaponSpecial.Melee: parts.Append(string.Format("Reach: {0:0.#} tiles. ", w.range));
                    // The stun sentence is only added when meleeStun is above 0, so a pick with
                    // meleeStun 0 gets no stun text.
                    if (w.meleeStun > 0) parts.Append(string.Format("Stuns for {0:0.#}s. ", w.meleeStun)); break;
                case WeaponSpecial.TrapShot: parts.Append("Your traps never hurt you. "); break;
                // These specials get no text from the switch; their weapons rely on a desc set
                // elsewhere, or on the range line.
                case WeaponSpecial.Dragon: break;
                case WeaponSpecial.Mule: break;
                case WeaponSpecial.Twins: break;
                case WeaponSpecial.Boomerang: break;
                case WeaponSpecial.Ramp: break;
                case WeaponSpecial.Harpoon: break;
            }
            // The poison figure is fixed text; the weapon's own damage value is not used.
            if (w.poisons) parts.Append("Poison: 7 damage a second for 3s. ");
            // Uses the same format as the melee stun, so stunOnHit 2 gives "Stuns for 2s.".
            if (w.stunOnHit > 0) parts.Append(string.Format("Stuns for {0:0.#}s. ", w.stunOnHit));
            // HandToHand weapons get no range sentence at all, since their reach is already
            // stated.
            if (!w.HandToHand)
            {
                // Range 7 or less counts as short and 16 or more as long; anything between, for
                // example 12, adds nothing.
                if (w.range <= 7f) parts.Append("Short range. ");
                else if (w.range >= 16f) parts.Append("Long range. ");
            }
            // A weapon that matches no rule returns "".
            return parts.ToString().Trim();
        }

        /// <summary>
        /// Builds a relic from the five common fields; everything else keeps RelicDef's defaults.
        /// </summary>
        static RelicDef R(string id, string name, Rarity r, RelicSlot s, string d) =>
            new RelicDef { id = id, name = name, rarity = r, slot = s, desc = d };

        // ---------------- LOOKUPS
        public static WeaponDef Weapon(string id) => Weapons.First(w => w.id == id);
        /// <summary>
        /// Weapon, Relic, Utility and Enemy use First and throw InvalidOperationException on an
        /// unknown id, whereas BiomeByKey and Hero fall back to the first entry and the Item*
        /// lookups return a default.
        /// </summary>
        public static RelicDef Relic(string id) => Relics.First(w => w.id == id);
        public static UtilityDef Utility(string id) => Utilities.First(w => w.id == id);
        public static EnemyDef Enemy(string id) => Enemies.First(w => w.id == id);
        /// <summary>
        /// Unknown keys fall back to Biomes[0], the desert, instead of null.
        /// </summary>
        public static BiomeDef BiomeByKey(string key) => Biomes.FirstOrDefault(b => b.key == key) ?? Biomes[0];
        /// <summary>
        /// Builds a new list on each call, holding every biome at that stage: stage 0 gives the
        /// desert alone, stages 1 to 4 give one biome from each trail, stage 5 gives the final
        /// road.
        /// </summary>
        public static List<BiomeDef> Route(int stage) => Biomes.Where(b => b.stage == stage).ToList();
        /// <summary>
        /// A biome's place along the trail, its stage. "home" and other unknown keys stand before
        /// the first stop, at -1.
        /// </summary>
        public static int Ordinal(string biomeKey) => Biomes.FirstOrDefault(b => b.key == biomeKey)?.stage ?? -1;
        /// <summary>
        /// Cleared when either boss is in Beaten; for example beating boss_prophet alone clears the
        /// desert.
        /// </summary>
        public static bool BiomeCleared(BiomeDef b) => Beaten.Contains(b.boss) || (b.boss2 != null && Beaten.Contains(b.boss2));
        /// <summary>
        /// Mastered needs the first boss and, when there is one, the second as well; for a biome
        /// with no second boss, mastered and cleared are the same.
        /// </summary>
        public static bool BiomeMastered(BiomeDef b) => Beaten.Contains(b.boss) && (b.boss2 == null || Beaten.Contains(b.boss2));
        /// <summary>
        /// Checks in order: DevMode opens everything, then rider gear, then deeds, then biome
        /// unlocks. The first rule that names the id decides; an id named by none of them is open.
        /// </summary>
        public static bool Locked(string id)
        {
            if (DevMode) return false;
            if (LockedRidersOwn(id)) return true; // a rider's own kit waits for the rider
            // An item that is a deed reward stays locked until that deed's id is in DeedsDone,
            // whatever the biomes say.
            var d = DeedFor(id);
            if (d != null) return !DeedsDone.Contains(d.id);
            // Biomes are checked in list order and the first one naming the id decides.
            foreach (BiomeDef b in Biomes)
            {
                // The weapon needs the biome cleared (either boss); the bonus below needs it
                // mastered (both).
                if (b.unlockWeapon == id) return !BiomeCleared(b);
                if (b.unlockBonus == id) return !BiomeMastered(b);
            }
            return false;
        }

        /// <summary>
        /// True only when the id belongs to at least one rider and every rider who owns it is still
        /// locked. An id that no rider owns returns false, and Locked goes on to its other checks;
        /// for example "smoke" is Sadie's utility, so it stays locked while she does.
        /// </summary>
        static bool LockedRidersOwn(string id)
        {
            var asRiders = false;
            foreach (HeroDef h in Heroes)
                if (h.utility == id || (h.weapons != null && System.Array.IndexOf(h.weapons, id) >= 0)
                    || (h.relics != null && System.Array.IndexOf(h.relics, id) >= 0)
                    || (h.weaponOpts != null && System.Array.IndexOf(h.weaponOpts, id) >= 0)
                    || (h.hatOpts != null && System.Array.IndexOf(h.hatOpts, id) >= 0)
                    || (h.amuletOpts != null && System.Array.IndexOf(h.amuletOpts, id) >= 0))
                {
                    // One unlocked owner is enough to release the item.
                    if (!HeroLocked(h)) return false; // someone rides them now
                    asRiders = true;
                }
            return asRiders;
        }

        /// <summary>
        /// Two unlocks per biome, cleared and mastered; with the ten biomes present after the
        /// static constructor this is 20.
        /// </summary>
        public static int UnlockTotal => Biomes.Count * 2;
        /// <summary>
        /// Counts one point for each cleared biome and one more for each mastered one: a desert
        /// with only boss_bandit beaten gives 1, both bosses give 2, and the final road gives 2 as
        /// soon as boss_voss is beaten.
        /// </summary>
        public static int UnlockCount
        {
            get
            {
                int n = 0; foreach (BiomeDef b in Biomes) { if (BiomeCleared(b)) n++; if (BiomeMastered(b)) n++; }
                return n;
            }
        }

        /// <summary>
        /// Searches weapons, then utilities, then relics, so a weapon wins over a relic with the
        /// same id. An unknown id is returned as it is.
        /// </summary>
        public static string ItemName(string id)
        {
            // These two ids are deed rewards (shop1 and shop2) with no item entry, so they get
            // fixed labels.
            if (id == "shop_supply") return "Store: third supply";
            if (id == "shop_item") return "Store: third item";
            WeaponDef weaponDef = Weapons.FirstOrDefault(x => x.id == id);
            if (weaponDef != null) return weaponDef.name;
            UtilityDef utilityDef = Utilities.FirstOrDefault(x => x.id == id);
            if (utilityDef != null) return utilityDef.name;
            RelicDef relicDef = Relics.FirstOrDefault(x => x.id == id);

            return relicDef == null ? id : relicDef.name;
        }
        /// <summary>
        /// Same search order as ItemName. Weapons and relics give their Sprite property, utilities
        /// their sprite field; an unknown id gives null.
        /// </summary>
        public static string ItemIcon(string id)
        {
            // Both store rewards share the store icon.
            if (id == "shop_supply" || id == "shop_item") return "mm_shop";
            WeaponDef weaponDef = Weapons.FirstOrDefault(x => x.id == id);
            if (weaponDef != null) return weaponDef.Sprite;
            UtilityDef utilityDef = Utilities.FirstOrDefault(x => x.id == id);
            if (utilityDef != null) return utilityDef.sprite;
            RelicDef relicDef = Relics.FirstOrDefault(x => x.id == id);
            return relicDef == null ? null : relicDef.Sprite;
        }
        /// <summary>
        /// Same search order again; an unknown id gives "" rather than null.
        /// </summary>
        public static string ItemText(string id)
        {
            WeaponDef weaponDef = Weapons.FirstOrDefault(x => x.id == id);
            if (weaponDef != null) return weaponDef.desc;
            UtilityDef utilityDef = Utilities.FirstOrDefault(x => x.id == id);
            if (utilityDef != null) return utilityDef.desc;
            RelicDef relicDef = Relics.FirstOrDefault(x => x.id == id);
            return relicDef == null ? "" : relicDef.desc;
        }
        /// <summary>
        /// Legendary has no case of its own and falls to default, so it shows as "UNIQUE".
        /// </summary>
        public static string RarityName(Rarity r)
        {
            switch (r)
            {
                case Rarity.Common: return "Common";
                case Rarity.Rare: return "Rare";
                case Rarity.Epic: return "Epic";
                default: return "UNIQUE";
            }
        }
        /// <summary>
        /// One packed color per rarity, with default covering Legendary and any other value.
        /// </summary>
        public static uint RarityColor(Rarity r)
        {
            switch (r)
            {
                case Rarity.Common: return 0xFFD8CDB8;
                case Rarity.Rare: return 0xFF6FA8E0;
                case Rarity.Epic: return 0xFFB878E0;
                default: return 0xFFFFC840;
            }
        }
        #endregion

        #region DATA Deeds Hero Items
        // ---------------- DEEDS
        public static int KillsOf(string id) { int n; return EnemyKills.TryGetValue(id, out n) ? n : 0; }
        /// <summary>
        /// Builds a deed from its six fields; used only by the Deeds initializer.
        /// </summary>
        static DeedDef D(string id, string name, string desc, string stat, int goal, string reward) =>
            new DeedDef { id = id, name = name, desc = desc, stat = stat, goal = goal, reward = reward };
        /// <summary>
        /// Linear search; the first deed whose reward matches wins, and null means no deed gates
        /// the item.
        /// </summary>
        public static DeedDef DeedFor(string itemId)
        {
            // Deeds are searched in list order.
            foreach (DeedDef d in Deeds) if (d.reward == itemId) return d;
            return null;
        }
        /// <summary>
        /// Career counter by key, 0 when absent.
        /// </summary>
        public static int Stat(string key) { int v; return Stats.TryGetValue(key, out v) ? v : 0; }
        /// <summary>
        /// Progress toward a deed, counting the live run when it is not yet banked. Once a run is
        /// banked its numbers are already in Stats, so it is not added a second time.
        /// </summary>
        public static int DeedValue(DeedDef d, RunState run, HeroDef hero)
        {
            // The saved career figure comes first; most cases below add the current run on top of
            // it.
            int saved = Stat(d.stat);
            // With no run, or a run already banked, only saved values count; heroWins is never
            // stored under its own key, so it is counted from the "won_" keys instead.
            if (run == null || run.banked)
                return d.stat == "heroWins" ? CountHeroWins() : saved;
            switch (d.stat)
            {
                case "kills": return saved + run.kills;
                case "buys": return saved + run.shopBuys;
                case "shopItems": return saved + run.shopItems;
                case "rooms": return saved + run.roomsCleared;
                case "chests": return saved + run.chestsOpened;
                case "gold": return saved + run.goldEarned;
                case "bosses": return saved + run.bossKills;
                case "secrets": return saved + run.secretsFound;
                // Floor is a best, not a sum, and run.floor counts from 0: a run on its second
                // biome (floor 1) gives 2, enough for "floor2".
                case "floor": return Math.Max(saved, run.floor + 1);
                // The current run counts as a ride even before it is banked; the town is no ride.
                case "runs": return saved + (run.town ? 0 : 1);
                // An unbanked victory adds one win.
                case "wins": return saved + (run.victory ? 1 : 0);
                // Only difficulty 2 counts as Hard here, the same test BankRun uses.
                case "hardWins": return saved + (run.victory && run.difficulty == 2 ? 1 : 0);
                // The current rider counts only on a victory; otherwise only saved riders are
                // counted.
                case "heroWins": return CountHeroWins(run.victory && hero != null ? hero.id : null);
                // Stats not named above give just the saved figure.
                default: return saved;
            }
        }
        /// <summary>
        /// Counts riders with a positive "won_" key, plus the extra rider when he is not already
        /// among them. With won_poncho and won_jim saved, adding sadie gives 3, and adding jim
        /// again gives 2.
        /// </summary>
        static int CountHeroWins(string also = null)
        {
            int n = 0; bool had = false;
            foreach (var kv in Stats)
                if (kv.Key.StartsWith("won_", StringComparison.Ordinal) && kv.Value > 0)
                {
                    n++;
                    if (also != null && kv.Key == "won_" + also) had = true;
                }
            // The extra rider adds one only when no saved key matched him.
            return n + (also != null && !had ? 1 : 0);
        }
        #endregion

        #region Route

        /// <summary>Whether the biome belongs to the second trail.</summary>
        public static bool OnSecondTrail(string biomeKey) =>
            biomeKey == "mine" || biomeKey == "canyon" || biomeKey == "bayou" || biomeKey == "fort";

        /// <summary>First trail: cleared once a boss of the city has fallen.</summary>
        public static bool FirstTrailDone => BiomeCleared(BiomeByKey("city"));

        /// <summary>Second trail: cleared once a boss of the fort has fallen.</summary>
        public static bool SecondTrailDone => BiomeCleared(BiomeByKey("fort"));

        /// <summary>
        /// The second trail opens once the first trail is done. <c>DevMode</c> opens everything.
        /// </summary>
        public static bool SecondTrailOpen => DevMode || FirstTrailDone;
        /// <summary>The final road is known once the "finalKnown" stat is set.</summary>
        public static bool FinalKnown => DevMode || Stat("finalKnown") > 0;
        /// <summary>The final road ends the trail when it is known.</summary>
        public static int LastStage => FinalKnown && Route(5).Count > 0 ? 5 : Stages - 1;
        /// <summary>A rider locked until their home biome is cleared.</summary>
        public static bool HeroLocked(HeroDef h, RunState run = null)
        {
            // Poncho is never locked.
            if (h.id == "poncho" || DevMode) return false;
            // Chayton needs three career wins; an unbanked victorious run counts as one of them,
            // so two saved wins plus the current win unlock him.
            if (h.id == "tracker")
                return Stat("wins") + (run != null && !run.banked && run.victory ? 1 : 0) < 3; // three finished trails
            // Other riders are locked while their home biome is not cleared; a rider with no
            // HeroBiome entry is not locked.
            string b; return HeroBiome.TryGetValue(h.id, out b) && !BiomeCleared(BiomeByKey(b));
        }
        /// <summary>
        /// Matches HeroLocked: Chayton's text names the win count, other riders name the biome to
        /// beat, for example burt gives "Beat The Lucky Strike Mine.", and a rider with no home
        /// biome gets "".
        /// </summary>
        public static string HeroLockText(HeroDef h) =>
            h.id == "tracker" ? "Finish the trail 3 times." :
                (HeroBiome.TryGetValue(h.id, out string b) ? "Beat " + BiomeByKey(b).name + "." : "");

        /// <summary>Banks a finished or abandoned run's career. Only once, and never for the tutorial.</summary>
        public static void BankRun(RunState run, HeroDef hero)
        {
            // Adds to a counter, starting from 0 when the key is absent.
            void Add(string k, int v) { Stats[k] = Stat(k) + v; }
            // Null, already banked and tutorial runs change nothing, so calling this twice for one
            // run counts it once.
            if (run == null || run.banked || run.tutorial) return;

            // Per-run counters are summed into the career.
            Add("kills", run.kills); Add("rooms", run.roomsCleared); Add("chests", run.chestsOpened);
            Add("gold", run.goldEarned); Add("bosses", run.bossKills); Add("buys", run.shopBuys);
            Add("shopItems", run.shopItems); Add("secrets", run.secretsFound);
            // Every banked run counts as one ride; the town test in DeedValue only affects the
            // unbanked preview.
            Add("runs", 1);
            // Floor is kept as the best reached, one-based, the same way DeedValue computes it.
            Stats["floor"] = Math.Max(Stat("floor"), run.floor + 1);
            if (run.victory)
            {
                // Wins, Hard wins and the rider's win mark are only recorded on a victory.
                Add("wins", 1);
                if (run.difficulty == 2) Add("hardWins", 1);
                // Stored as 1, not incremented: CountHeroWins only asks whether the rider has ever
                // won.
                if (hero != null) Stats["won_" + hero.id] = 1;
            }
            // Setting banked last lets DeedValue and HeroLocked stop adding the run on top of
            // Stats.
            run.banked = true;
        }

        /// <summary>
        /// Resets a utility's recharge rooms and text in one call, and renames it only when a name
        /// is given. Utility throws if the id is not in Utilities, so the utility must be added
        /// before this call.
        /// </summary>
        internal static void SetUtility(string id, int rooms, string desc, string name = null)
        {
            UtilityDef u = Utility(id);
            u.rooms = rooms;
            u.desc = desc;
            if (name != null) u.name = name;
        }
        #endregion
    }
}
