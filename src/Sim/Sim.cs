/*
 * Holds the simulation's shared vocabulary: enums naming kinds of weapons, enemies, events, rooms,
 * tiles and interactions, plain data holders for boss arms, boss phases and one frame of input,
 * and Track, a polyline walked by distance. Track is the only type here with behaviour. Add builds
 * it up and keeps a running arc length. Pos and Dir then map any distance along the path to a
 * position or a heading.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rogue.Sim
{
    public enum ArmHold { None, Rest, Aim, Twin, Hip, Up, Swing, Thrust, Throw, Raise, Slam, Spin, Push, Ground }
    public enum Biome { Desert, Town, Forest, Plantation, City, Mine, Canyon, Bayou, Fort }
    public enum BombKind { Dynamite, Bottle, Knife, Shell, Trap }
    public enum Brain
    {
        Gunman, Shotgunner, Rifleman, Dynamiter, Brawler, Biter, Flyer, Trapper, Bottler, Gatling,
        Knifer, Brute, Officer, Kamikaze, Bola, Pouncer, Mortar,
        BossBandit, BossMarshal, BossBear, BossColonel, BossBaron, BossMiner, BossRustler, BossMadame, BossGeneral,
        BossProphet, BossDentist, BossPowder, BossTrapper, BossBison, BossLady, BossGator, BossChief, BossSergeant,
        Shopkeeper, BossTutor, BossVoss
    }
    public enum Ev
    {
        Shot, EnemyShot, Hit, EnemyHurt, EnemyDie, PlayerHurt, PlayerDie, Explosion, Pickup, ChestOpen,
        Roll, Reload, PerfectReload, ReloadFail, SecretOpen, Dice, Smoke, Lasso, BossPhase, Slam,
        Target, Lane, Throw, Root, RockFall, Rally, DoorsLock, DoorsOpen, RoomClear, BossIntro,
        BossDie, Legendary, Telegraph, Text, Heal, Flip, PropBreak, Card, Revive, Bugle,
        Flash, SlowTime, Spawn, Fire, Blocked, Ricochet, Dry, Swap, Buy, Denied,
        HandCalled, Bite, Swipe, Stable, Graze, Unlock, Slash, Charge, Hooked, CannonFire,
        Order, Alert, Shock, Daze, Maul, Encounter, Saved, Travel, SpawnMark, Talk,
        Reveal, TownMenu, Warp, HeroPick, TrailStart, BountyCleared, MeleeHit, Fall, Gore, Gib,
        Stick, Arc, Venom, Windup, Full, Wrap, Recoil, Cart, Mount, Overheat,
        Vault, Rebake, Slip, Clock, Notice, Narrate, PosseRide, GhostGone
    }
    public enum HazardKind { Quicksand, Trap, Fire, Water, Rockfall, Pit, Oil }
    public enum HoldMode { None, Draw, Must, Throw, Both }
    public enum Interact
    {
        None, Stable, Shopkeeper, Bargain, Camp, Smith, Gallery, Monte, MonteCard, Board,
        Pan, SaveTent, Doctor, Peddler, Prospector, Widow, HighCard, Challenge, Roulette, Wheel,
        PokerMachine, Chat, Town, Door, Hero, Trail, Graves, Armorer
    }
    public enum ItemKind { Weapon, Relic, Utility }
    public enum PickupKind { Coin, Heart, Key, Dynamite, Ammo, Armor, Item, Paper }
    public enum PropKind { Crate, Barrel, Tnt, Table, Rock, Hay, Stump, Bush, Wagon, Cactus, Pine, DeadTree, Cotton, Lamp, Tombstone, Scenery }
    public enum Rarity { Common, Rare, Epic, Legendary }
    public enum RelicSlot { Poncho, Hat, Star, Bullet, Amulet }
    public enum RoomShape { Rect, Chamfer, Round, Cave }
    public enum RoomType { Start, Combat, Treasure, Shop, Encounter, Boss, Secret }
    public enum StatBoon { Heart, Damage, FireRate, Speed, Reload, Luck, HeartLoss }
    /// <summary>
    /// Backed by byte, so each tile value takes a single byte.
    /// </summary>
    public enum Tile : byte { Void, Floor, Wall, Cracked }
    public enum UtilityKind
    {
        SnakeOil, PocketWatch, FlashPowder, Kerosene, Bugle, BearTrap, Smoke, DynaBundle, Lasso, Tonic,
        Bandolier, Deck, Horn, Plate, WhiskeyBarrel, Telegraph, DecoyHat, MedWagon, Stampede
    }
    public enum WeaponSpecial
    {
        None, Gatling, Widowmaker, DeadMansHand, Undertaker, Preacher, LeMat, Knives, Explosive, Dragon,
        LadyLuck, Mule, Spike, Twins, Boomerang, Sabre, Hook, Cannon, Melee, Ramp, Harpoon, TrapShot
    }

    public struct BossArm
    {
        public string weapon;
        public string off;
        public ArmHold hold;
        public bool follow;
        public bool once;
    }

    public class BossPhase
    {
        public string title;
        public int[] moves;
        public float speed = 1f;
        public BossPhase(string title, float speed, params int[] moves)
        { this.title = title; this.speed = speed; this.moves = moves; }
        /// <summary>An untitled phase at normal speed.</summary>
        public BossPhase(params int[] moves) : this(null, 1f, moves) { }
    }

    public struct InputState
    {
        public Vector2 move;
        public Vector2 aim;
        public bool fire;
        public bool firePressed;
        public bool dodge;
        public bool reload;
        public bool dynamite;
        public bool utility;
        public bool interact;
        public bool next;
        public bool prev;
        public int slot;
    }
    /// <summary>
    /// A path of straight segments, addressed by distance s along it rather than by point index. It
    /// needs at least two points before Pos or Dir are called.
    /// </summary>
    public class Track
    {
        public readonly List<Vector2> pts = new List<Vector2>();
        /// <summary>
        /// Holds the cumulative distance from the first point to each point in pts and stays
        /// index-aligned with pts. For points (0,0), (3,0), (3,4) it holds 0, 3, 7, and length is
        /// 7.
        /// </summary>
        readonly List<float> at = new List<float>();
        public float length;
        public bool loop;
        public void Add(Vector2 p)
        {
            // A point within 0.001 of the previous one is dropped, so every segment has a nonzero
            // length and Pos never divides by zero.
            if (pts.Count > 0) { float d = (p - pts[pts.Count - 1]).magnitude; if (d < 1e-3f) return; length += d; }
            pts.Add(p); at.Add(length);
        }
        int Seg(ref float s)
        {
            // With loop set, s wraps into [0, length), so 9 on a track 7 long becomes 2; the path
            // only closes back on itself if the last point added equals the first. Without loop, s
            // is clamped to the two ends.
            if (loop) { s %= length; if (s < 0) s += length; } else s = Mathf.Clamp(s, 0f, length);
            int lo = 0, hi = pts.Count - 2;
            // Binary search for the last point whose cumulative distance is at most s, capped at
            // the start of the final segment. The upper midpoint keeps lo = m from stalling. For s
            // = 5 on the 0, 3, 7 track it settles on segment 1.
            while (lo < hi) { int m = (lo + hi + 1) / 2; if (at[m] <= s) lo = m; else hi = m - 1; }
            return lo;
        }
        /// <summary>
        /// Interpolates inside the chosen segment by the share of it already covered. For s = 5
        /// that share is (5 - 3) / (7 - 3) = 0.5, halfway from (3,0) to (3,4), which gives (3,2).
        /// </summary>
        public Vector2 Pos(float s) { int i = Seg(ref s); return Vector2.Lerp(pts[i], pts[i + 1], (s - at[i]) / (at[i + 1] - at[i])); }
        /// <summary>
        /// The heading is constant along each segment, so it jumps at every corner instead of
        /// turning smoothly.
        /// </summary>
        public Vector2 Dir(float s) { int i = Seg(ref s); return (pts[i + 1] - pts[i]).normalized; }
    }
}
