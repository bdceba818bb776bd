/*
 * Plain data records describe weapons, heroes, relics, utilities, enemies, props and biomes, with
 * field initializers supplying defaults when a definition leaves a value out. A few read-only
 * properties derive values from those fields, such as a weapon's headline damage, sprite key and
 * stats text. WeaponInst pairs one WeaponDef with mutable magazine, reserve and shot counters. Its
 * capacity is scaled by the static MagMult, which every instance shares. Ent is an abstract base
 * carrying position, radius, a dead flag and a flash value.
 */
using UnityEngine;

namespace Rogue.Sim
{
    public class WeaponDef
    {
        public string id, name, desc;
        public Rarity rarity;
        public float damage = 3f, interval = 0.3f, spread = 4f, speed = 16f, range = 10f;
        /// <summary>
        /// A negative maxAmmo marks a weapon with no reserve limit, as WeaponInst.Infinite tests
        /// maxAmmo &lt; 0.
        /// </summary>
        public int pellets = 1, mag = 6, maxAmmo = -1;
        public float reload = 1.1f, knock = 1f, arc = 65f;
        public bool auto;
        public int pierce, bounce;
        public WeaponSpecial special;
        public string proj;
        public float critBonus, meleeStun, stunOnHit;
        public bool poisons, starter, parallel, randomVolley, bell, poisonJump, throughWalls,
                    groundFire, pin, homeAfterBounce, executeLow;
        public HoldMode hold;
        public float chargeTime = 0.6f;
        public float chargedDmg, chargedSpeed;
        public bool semi, autoLoad, thrust, lineFirst, handgun, firstCrit, closePunch, farGrow,
                    aimLine, lightning, perBullet, sticks, skull, drag, burnsHit, bothBarrels, shortReload;
        public float firstDmg, bounceDmg, slowPoison, boltR, windup, selfKick, trip, stack;
        public float bossCrit = -1f, explodeR = 1.4f;
        public int poisonHop;

        /// <summary>
        /// Any hold mode other than None makes the weapon a charge weapon.
        /// </summary>
        public bool charge => hold != HoldMode.None;
        /// <summary>
        /// Takes the larger of the volley total and chargedDmg. Example: damage 3, pellets 5,
        /// parallel set gives 3 * 5 * 2 = 30, which beats a chargedDmg of 20.
        /// </summary>
        public float Punch => Mathf.Max(damage * pellets * (parallel || bothBarrels ? 2 : 1), chargedDmg);
        public bool HandToHand => special == WeaponSpecial.Melee || special == WeaponSpecial.Sabre;
        public string Sprite => "wp_" + id;
        /// <summary>
        /// Builds the text through Gauge.Lines, passing this definition and a factor of 1.
        /// </summary>
        public string Stats => Gauge.Lines(this, 1f);
    }

    public class HeroDef
    {
        public string id, name, sprite, perk;
        public int hearts = 3, gold, armor, keys = 1, dynamite = 2;
        public string[] weapons = { "peacemaker" };
        public string[] relics = new string[0];
        public string utility;
        public float speed = 1f, rollCd = 1f, reload = 1f, rollTime = 1f, rate = 1f, bulletSlow = 1f;
        public float luck;
        public int floorHeal = 2;
        public string tagline;
        public string[] weaponOpts, hatOpts, amuletOpts;
        public bool dog;
    }

    public class RelicDef
    {
        public string id, name, desc;
        public Rarity rarity;
        public RelicSlot slot;
        public string hero;
        public string Sprite => "rl_" + id;
    }

    public class UtilityDef
    {
        public string id, name, desc, sprite;
        public Rarity rarity;
        public UtilityKind kind;
        public int rooms;
        public bool retired;
    }

    public class EnemyDef
    {
        public string id, name, sprite;
        public Brain brain;
        public int hp = 10, cost = 2, gold = 2;
        public float speed = 2.2f, radius = 0.32f, fireEvery = 2.2f, telegraph = 0.55f;
        public int burst = 1, shots = 1;
        public float spread = 10f, bulletSpeed = 7f;
        public bool boss, flying;
        public uint tint = 0xFFFFFFFFu;
        public string proj, signature, skin;
        public int scale = 1;
    }

    public class PropDef
    {
        public string name;
        public string[] biomes;
        public bool cover;
        public int variants = 1, frames = 1;
        public Vector2 half = new Vector2(0.4f, 0.3f);
        public bool blocksMove = true, blocksShots = true, destructible = true;
        public float hp = 10f;
    }

    public class BiomeDef
    {
        public Biome biome;
        public string key, name, tagline, look;
        public string[] enemies;
        public string boss, boss2;
        public string[] baseCover, baseDecor, cover, decor, hazards;
        public uint ambient;
        public int stage;
        public string perk;
        public float goldMult = 1f, priceMult = 1f;
        public bool extraChest, extraShop, extraShrine;
        public PickupKind roomDrop;
        public float roomDropChance;
        public int bonusDynamite, bonusKeys;
        public string unlockWeapon, unlockBonus;
        /// <summary>
        /// Uses key when no separate look is set.
        /// </summary>
        public string Look => look ?? key;
    }

    public abstract class Ent
    {
        public int id;
        public Vector2 pos;
        public float r = 0.3f;
        public bool dead;
        public float flash;
    }

    public class WeaponInst
    {
        /// <summary>
        /// Static, so a change applies to every WeaponInst at once through Cap. Magazines already
        /// filled keep their count until they are refilled.
        /// </summary>
        public static float MagMult = 1f;

        public WeaponDef def;
        public int mag, ammo, shots;
        public float forge = 1f;

        public WeaponInst(WeaponDef d)
        {
            def = d;
            // A new instance starts with a full magazine at the capacity in force when it is
            // built.
            mag = Cap;
            // Weapons with infinite reserve store 0 here, because Infinite reads def.maxAmmo and
            // not this field.
            ammo = d.maxAmmo < 0 ? 0 : d.maxAmmo;
        }

        /// <summary>
        /// Melee and sabre weapons ignore MagMult, and a multiplier of 1 or less has no effect.
        /// Above 1 the count rounds up: mag 6 at 1.25 gives 7.5, which becomes 8.
        /// </summary>
        public int Cap => !def.HandToHand && MagMult > 1f ? Mathf.CeilToInt(def.mag * MagMult) : def.mag;
        public bool Infinite => def.maxAmmo < 0;
        /// <summary>
        /// An infinite weapon is never Empty, even with nothing left in its magazine.
        /// </summary>
        public bool Empty => mag <= 0 && !Infinite && ammo <= 0;
    }
}
