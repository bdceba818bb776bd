/*
 * Nested types of the partial World class fall into three groups. Plain state records such as
 * Arrival, Escort, Chore, Round, Traveler, Errand and Voss hold per-actor progress fields. Small
 * helpers such as Pattern, DoorPattern, ChoreList, the job classes, Swing, Gifts and Herd keep a
 * World reference and call back into it to fire bullets, pick floor spots, place furniture or add
 * NPCs. Static position helpers return coordinates unchanged, and RoadLoop strings them into a
 * closed round trip along the town road. SpawnScope and LoadoutScope bundle arguments passed by
 * ref to FreeSpot and PickedOption.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rogue.Sim
{
    public partial class World
    {
        public class Arena
        {
            public RoomShape shape; public string layout;
            public string[] cover; public string edge;
            public int pools;
            /// <summary>
            /// pools arrives as a float and is truncated toward zero when stored, so 2.9 becomes 2.
            /// </summary>
            public Arena(RoomShape shape, string layout,
                         string[] cover, string edge = null, float pools = 0)
            { this.shape = shape; this.layout = layout;
              this.cover = cover; this.edge = edge; this.pools = (int)pools; }
        }

        class Arrival
        {
            public Vector2[] path;
            public int at;
            public int line = -1;
            public float lineT = 1.3f;
            public float pace = 0.55f;
            public float stuck;
            public Vector2 last, facing = Vector2.right;
            public bool begun, paced;
            public float t, len, read;
            public Vector2 from;
        }

        class Falling { public Vector2 pos; public float t; public bool fire;
                        public int ring; }

        public class Shock
        {
            public Vector2 pos; public float r, speed, max, wait;
            public bool hit;
        }

        class CannonShot { public Vector2 at, dir; public float t; }

        class Chore
        {
            public Npc n; public string id, line;
            public Vector2[] pts, face;
            public float[] wait;
            public bool[] load;
            public bool walkAct;
            public int at, sex;
            public float left;
            public System.Action setup;
            public float speed = 1.3f;
            public ChoreColor[] col;
        }

        class Reveal
        {
            public int room, set; public float t;
            public bool prizes, flawless;
        }

        class Escort
        {
            public Npc who;
            public int line, step = -1;
            public bool walking, home;
            public float wait, stuck;
            public Vector2 facing = Vector2.down;
            public Vector2? look;
            public string[] office;
            /// <summary>
            /// Each tour stop is a position paired with a sequence of (face, line) pairs.
            /// </summary>
            public (Vector2 at, (string face, string line)[] say)[] tour;
            public int giftAt = -1;
            public bool welcome;
            public Action done;
        }

        class Round
        {
            public Npc n;
            public Stop[] stops;
            public string walk;
            public int at;
            public float left, speed, held;
            public bool wasTalked, there = true;
        }

        class Waltz
        {
            public Npc a, b;
            public Vector2 c;
            public float t, held;
        }

        public struct ItemRef { public ItemKind kind; public string id; public Rarity rarity; }

        struct Stop { public Vector2 at, face; public float wait; public string act; public int load; }

        class LeftPrize { public ItemRef item; public Vector2 at; public int slot; }

        /// One piece of scenery: what, and where.
        struct Piece
        {
            public string kind; public float x, y;
            public Piece(string k, float x, float y) { kind = k; this.x = x; this.y = y; }
        }

        /// A kind of back room.
        class Theme
        {
            public string name;
            public Piece[][] scenes;
            public string[] groups;
            public string[] edge;
            public int pools;
            public float open = 0;
            public int clumps = 2;
            public bool rails;
            public Theme(string name, Piece[][] scenes, string[] groups, string[] edge)
            { this.name = name; this.scenes = scenes; this.groups = groups; this.edge = edge; }
        }

        /// <summary>
        /// TownAt, PenAt and RoadAt each return their x and y unchanged as a Vector2.
        /// </summary>
        internal static Vector2 TownAt(float x, float y) => new Vector2(x, y);

        /// <summary>
        /// Built and Stands both defer to Town.IsBuilt for the same id.
        /// </summary>
        internal static bool Built(string id) => Town.IsBuilt(id);

        /// <summary>
        /// Every condition must hold. The room check passes a 1.2 margin, and the tile is sampled
        /// at the floored point, so (3.7, 5.2) reads tile (3, 5). The point must also be more than
        /// 2.2 from both the player and the scope's enemy, and have no prop within 0.6.
        /// </summary>
        bool FreeSpot(Vector2 q, ref SpawnScope a)
            => a.r.Contains(q, 1.2f) && map.Get(Mathf.FloorToInt(q.x), Mathf.FloorToInt(q.y)) == Tile.Floor
               && (q - player.pos).magnitude > 2.2f
               && (q - a.e.pos).magnitude > 2.2f
               && PropAt(q, 0.6f) == null;
        internal static Vector2 PenAt(float x, float y) => new Vector2(x, y);
        internal static bool Stands(string id) => Town.IsBuilt(id);
        internal static Vector2 RoadAt(float x, float y) => new Vector2(x, y);

        /// <summary>
        /// Builds a closed loop that starts and ends at x = end. With end &lt; 80 the loop leaves
        /// at y 4.6 and returns at 5.9; otherwise the two heights swap. Going north, the up lane is
        /// sampled at 4.6, 8.6 … 52.6, which is 13 points, and the down lane at 55.4, 51.4 … 7.4,
        /// another 13 points. The loop then closes at 5.9.
        /// </summary>
        internal static Vector2[] RoadLoop(float end)
        {
            var p = new List<Vector2>();
            bool north = end < 80f;
            p.Add(RoadAt(end, north ? 4.6f : 5.9f));
            for (float y = north ? 4.6f : 5.9f; y < 55f; y += 4f)
                p.Add(RoadAt(UpLane(y), y));                         // up this side
            for (float y = 55.4f; y > 6.5f; y -= 4f)
                p.Add(RoadAt(DownLane(y), y));                       // and back down the other
            p.Add(RoadAt(DownLane(north ? 5.9f : 4.6f), north ? 5.9f : 4.6f));
            p.Add(RoadAt(end, north ? 5.9f : 4.6f));
            return p.ToArray();
        }

        /// <summary>
        /// The up and down lanes sit 1.15 either side of the road centre at that height.
        /// Walkers going each way therefore keep apart.
        /// </summary>
        internal static float UpLane(float y) => Town.RoadX(y) + 1.15f;

        internal static float DownLane(float y) => Town.RoadX(y) - 1.15f;

        /// <summary>
        /// Falls back to option 0 when the loadout is null, too short for the slot, or the hero has
        /// no options. Otherwise the stored choice is clamped into range, so 5 with three options
        /// becomes 2.
        /// </summary>
        static int PickedOption(int slot, ref LoadoutScope a) { var o = Content.LoadoutOpts(a.hero, slot); int sel = a.loadout != null && slot < a.loadout.Length ? a.loadout[slot] : 0; return o != null ? Mathf.Clamp(sel, 0, o.Length - 1) : 0; }

        class Pen { public Npc n; public Rect area; }

        class Traveler
        {
            public Npc n;
            public Vector2[] path;
            public int at, stopAt = -1;
            public float speed, wait;
            public bool visitor, gone, passengers;
            public float stopFor, awayMin, awayMax, away, stuck;
            public string hail;
        }

        struct Spot { public float x, y; public Vector2 face; public bool seated; public Spot(float x,float y,Vector2 f,bool s){this.x=x;this.y=y;face=f;seated=s;} }

        class Errand
        {
            public Npc n;
            public List<Vector2> path = new List<Vector2>();
            public int at;
            public float inside, speed, held;
            public string where;
            public bool gone, fromDoor;
        }

        class Voss
        {
            public float t, wait;
            public int line, change;
            public Vector2 door, inward, entry, at, rollDir;
            public Ally mark, mark2;
            public readonly List<Ally> posse = new List<Ally>();
            public readonly List<(Vector2 from, Vector2 to, float at)> rides = new List<(Vector2, Vector2, float)>();
            public readonly List<(Npc n, float at)> horses = new List<(Npc, float)>();
            public int scene = 1, shots = 12;
            public float rollT, rollCd = 2f, hitT, loadT;
            public int hitN;
            public bool allyTurn = true, again, over;
        }

        sealed class Pattern
        {
            public float pt;
            public Enemy e;
            public World world;
            public Room room;
            public Vector2 P, toP, perp;

            /// <summary>
            /// True when x lies in (pt, e.t], that is, when the threshold falls between pt and the
            /// enemy's current time.
            /// </summary>
            internal bool Passed(float x) => pt < x && e.t >= x;

            /// <summary>
            /// Fires through World.FireBullet and then stamps the projectile sprite key on the
            /// returned bullet.
            /// </summary>
            internal Bullet Shoot(Vector2 from, Vector2 dir, float speed, float life = 4f, string proj = null)
            {
                var b = world.FireBullet(from, dir, speed, 1f, true, life);
                b.proj = proj;
                return b;
            }

            /// <summary>
            /// Draws seven random floor points in the room, each with a 1.2 margin, and keeps
            /// whichever lies farthest from P by squared distance.
            /// </summary>
            internal Vector2 FarFromPlayer(int i)
            {
                var best = world.RandomFloorIn(room, 1.2f);
                for (int k = 0; k < 6; k++)
                {
                    var q = world.RandomFloorIn(room, 1.2f);
                    if ((q - P).sqrMagnitude > (best - P).sqrMagnitude) best = q;
                }
                return best;
            }

            /// <summary>
            /// Offsets 1.6 from the enemy along toP, rotated by 70 for i == 0 and by -70
            /// otherwise.
            /// </summary>
            internal Vector2 Flank(int i) => e.pos + World.Rot(toP, i == 0 ? 70 : -70) * 1.6f;

            internal Vector2 Anywhere(int i) => world.RandomFloorIn(room, 1.5f);

            /// <summary>
            /// i == 0 picks the left wall and any other i the right wall. Top or bottom is a coin
            /// flip, and both are inset by 1.5.
            /// </summary>
            internal Vector2 Corner(int i)
                => new Vector2(i == 0 ? room.rect.xMin + 1.5f : room.rect.xMax - 1.5f,
                               world.rng.Chance(0.5f) ? room.rect.yMin + 1.5f : room.rect.yMax - 1.5f);

            /// <summary>
            /// Places points 2.2 ahead along toP and spreads them along perp by (i - 1) * 1.6. So i
            /// = 0, 1 and 2 sit at -1.6, 0 and +1.6.
            /// </summary>
            internal Vector2 InLine(int i) => e.pos + toP * 2.2f + perp * ((i - 1) * 1.6f);
        }

        sealed class DoorPattern
        {
            public List<Vector2Int> ds;
            public Pattern scope;

            /// <summary>
            /// Door indices wrap with i % ds.Count. Each door tile's centre (+0.5) is moved 1.6
            /// toward the room centre, or as far as the centre when it is closer. With no doors the
            /// method returns a random floor point with a 1.5 margin.
            /// </summary>
            internal Vector2 NearDoor(int i)
            {
                if (ds.Count != 0)
                    return Vector2.MoveTowards(new Vector2(ds[i % ds.Count].x + 0.5f, ds[i % ds.Count].y + 0.5f),
                                               scope.room.Center, 1.6f);
                return scope.world.RandomFloorIn(scope.room, 1.5f);
            }
        }

        sealed class ChoreList
        {
            public List<Chore> all;
            public World world;

            /// <summary>
            /// A one-point chore with one zero wait and no load flag. It is added to all before
            /// being returned, so callers can keep configuring the same instance.
            /// </summary>
            internal Chore Stay(string id, string line, Vector2 at, Vector2 face)
            { var c = new Chore { id = id, line = line, pts = new[] { at }, face = new[] { face },
                                  wait = new float[1], load = new bool[1] };
              all.Add(c);
              return c; }

            /// <summary>
            /// A two-point chore whose load flag is false at a and true at b, with a separate wait
            /// and facing at each end.
            /// </summary>
            internal Chore Walk(string id, string line,
                     Vector2 a, Vector2 faceA, float waitA, Vector2 b, Vector2 faceB, float waitB)
            { var c = new Chore { id = id, line = line, pts = new[] { a, b }, face = new[] { faceA, faceB },
                                  wait = new[] { waitA, waitB }, load = new[] { false, true } };
              all.Add(c);
              return c; }

            internal void Laundry() { world.Furn("n_washtub", World.TownAt(109.2f, 30.9f), 0.34f, 0.2f, true, 0); world.Furn("n_clothesline", World.TownAt(112f, 30.6f), 1.3f, 0.1f, false, 0); }
        }

        sealed class StumpJob
        {
            public Chore c;
            public ChoreList list;
            /// <summary>
            /// Each job class places a single prop at a fixed offset from its chore's first point;
            /// the stump sits 0.95 to the right.
            /// </summary>
            internal void Place() { list.world.TownPiece("stump", c.pts[0] + new Vector2(0.95f, 0f)); }
        }

        sealed class GraveJob
        {
            public Chore c;
            public ChoreList list;
            internal void Place() { list.world.Furn("n_grave", c.pts[0] + new Vector2(1.25f, -0.05f), 0.62f, 0.3f, true, 0); }
        }

        sealed class SawJob
        {
            public Chore c;
            public ChoreList list;
            internal void Place() { list.world.Furn("n_sawhorse", c.pts[0] + new Vector2(0.95f, 0.05f), 0.5f, 0.16f, true, 0); }
        }

        sealed class PaintJob
        {
            public Chore c;
            public ChoreList list;
            internal void Place() { list.world.Furn("n_paintcan", c.pts[0] + new Vector2(0.75f, -0.05f), 0.16f, 0.12f, false, 0); }
        }

        sealed class GardenJob
        {
            public Chore c;
            public ChoreList list;
            internal void Place() { list.world.Furn("lit_n_garden", c.pts[0] + new Vector2(1.2f, -0.1f), 0.9f, 0.5f, false, 0); }
        }

        sealed class ChurnJob
        {
            public Chore c;
            public ChoreList list;
            internal void Place() { list.world.Furn("n_churn", c.pts[0] + new Vector2(0.42f, -0.12f), 0.16f, 0.12f, false, 0); }
        }

        sealed class RugJob
        {
            public Chore c;
            public ChoreList list;
            internal void Place() { list.world.Furn("n_rugline", c.pts[0] + new Vector2(1.05f, 0.15f), 0.7f, 0.1f, false, 0); }
        }

        sealed class Swing
        {
            public Vector2 from; public WeaponDef d; public Player p; public float reach, half;

            /// <summary>
            /// along reports a distance even on a miss. For thrust it is the projection of the
            /// target's torso offset on p.aim, and the hit must lie between -0.1 and reach + e.r.
            /// The cross product is the sideways distance when aim has unit length, and it must be
            /// under e.r + 0.28.
            /// </summary>
            internal bool Hits(Enemy e, out float along)
            { var v = World.Torso(e, e.def.scale) - from; along = v.magnitude;
              if (d.thrust) { along = Vector2.Dot(v, p.aim);
                  return along > -0.1f && along < reach + e.r &&
                      Mathf.Abs(v.x * p.aim.y - v.y * p.aim.x) < e.r + 0.28f; }
              // Widens the arc by the angle the target's radius covers at its distance, in degrees
              // (57.29578 per radian). The distance is floored at 0.3, so a near-zero
              // distance cannot blow the angle up.
              float slack = 57.29578f * Mathf.Atan2(e.r + 0.25f, Mathf.Max(0.3f, v.magnitude));
              // Example: e.r 0.35 at distance 2 gives atan2(0.6, 2) ≈ 0.2915 rad ≈ 16.7°. With
              // half at 32.5 the swing then accepts targets up to 49.2° off aim.
              return v.magnitude <= reach + e.r
                  && Vector2.Angle(v, p.aim) <= half + slack; }

            /// <summary>
            /// Orders two enemies by the along value from Hits, ignoring whether either is actually
            /// hit. This makes it usable as a sort comparison, and for thrusts it sorts by depth
            /// along the aim.
            /// </summary>
            internal int Nearer(Enemy a, Enemy b) { float x, y;
                Hits(a, out x); Hits(b, out y); return x.CompareTo(y); }
        }

        sealed class Gifts
        {
            public World world;
            public Player p;

            /// <summary>
            /// Rerolls up to 40 times until a weapon comes up. If none does, nothing is
            /// granted and nothing is marked seen.
            /// </summary>
            internal void RareWeapon(Rarity t)
            {
                var item = world.RandomItem(t, false);
                for (int i = 0; i < 40 && item.kind != ItemKind.Weapon; i++)
                    item = world.RandomItem(t, false);
                if (item.kind == ItemKind.Weapon)
                {
                    p.weapons.Add(new WeaponInst(Content.Weapon(item.id)));
                    world.run.seen.Add(item.id);
                }
            }

            /// <summary>
            /// Same reroll scheme as RareWeapon, but it keeps the first relic that comes up.
            /// </summary>
            internal void RareRelic(Rarity t)
            {
                var item = world.RandomItem(t, false);
                for (int i = 0; i < 40 && item.kind != ItemKind.Relic; i++)
                    item = world.RandomItem(t, false);
                if (item.kind == ItemKind.Relic)
                {
                    p.relics.Add(Content.Relic(item.id));
                    world.run.seen.Add(item.id);
                }
            }

            /// <summary>
            /// Excludes retired and locked utilities and the one the player already carries. When
            /// the player carries none, only the retired and locked checks apply.
            /// </summary>
            internal bool Offered(UtilityDef u) => !u.retired && !Content.Locked(u.id) && (p.utility == null || u.id != p.utility.id);
        }

        sealed class Herd
        {
            public World world;
            public List<string> coats;
            public int coat;

            /// <summary>
            /// Either coordinate being NaN skips the horse entirely. Coats cycle by a running
            /// counter, so with three coats the fourth horse reuses the first, and the horse faces
            /// along x by look.
            /// </summary>
            internal void Horse(float x, float y, float look) {
                if (float.IsNaN(x) || float.IsNaN(y)) return;
                var n = new Npc { id = world.NewId(), kind = Interact.None, pos = World.PenAt(x, y), r = 1f,
                                 sprite = "horse_c_" + coats[coat++ % coats.Count],
                                 used = true, face = new Vector2(look, 0f) };
                world.npcs.Add(n); }

            internal void HorseAt(Vector2 at, float look) {
                Horse(at.x, at.y, look); }
        }

        /// <summary>
        /// Passed by ref to FreeSpot, which reads the room, the world and the enemy to keep clear
        /// of.
        /// </summary>
        struct SpawnScope { public Room r; public World world; public Enemy e; }

        /// <summary>
        /// Carries the hero and the chosen loadout indices for PickedOption.
        /// </summary>
        struct LoadoutScope { public HeroDef hero; public int[] loadout; }
    }
}
