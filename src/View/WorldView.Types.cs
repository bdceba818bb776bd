/*
 * Plain data holders nested in WorldView: classes with public fields for effects, lights, outdoor
 * covers, huts, the monte table, the smith, tufts, lamps, critters, pools and actors, plus four
 * structs and an enum. Only the Fx callback field carries behaviour; the rest is state with
 * field-initializer defaults. The classes are shared by reference wherever they are held, while
 * the structs are copied on every assignment.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rogue.View
{
    public partial class WorldView : MonoBehaviour
    {
        class Fx
        {
            public GameObject go;
            public SpriteRenderer sr;
            public TextMesh tm;
            public float t, life, spin, grav, s0, s1, hop, hopFreq, sway, swayFreq, floorY;
            public Vector3 pos, vel;
            public Vector2 stretch;
            public Color c0, c1;
            public Sprite[] frames;
            public bool bounce;
            /// <summary>
            /// The callback receives the effect itself, so one handler can serve many effects.
            /// </summary>
            public Action<Fx> done;
        }
        class FlashLight
        {
            public Vector2 pos;
            public float radius, t, life;
            public Color c;
        }
        class OutLook
        {
            public bool mass, yard;
            public Color haze, fog;
            /// <summary>
            /// A new OutLook starts with these numbers. Its two Color fields start as default,
            /// all-zero colours.
            /// </summary>
            public float dim = 0.58f;
            public float density = 0.25f;
            public float reach = 5.5f;
            public float hazeAmt = 0.82f;
            public float wispAmt = 0.3f;
            public float shade = 0.45f;
        }
        class OutCellNode
        {
            public GameObject go;
            public float x0, y0;
            public bool on;
        }
        class OutItem
        {
            public SpriteRenderer sr;
            public int order;
            public bool keep;
        }
        class OutCover
        {
            public int room;
            public GameObject go;
            public MeshRenderer ground, haze;
            public Mesh mesh;
            /// <summary>
            /// Each cover gets its own list. The field is readonly, so the list can change but
            /// cannot be replaced.
            /// </summary>
            public readonly List<OutItem> items = new List<OutItem>();
            /// <summary>
            /// Starts at -1 before any value is set.
            /// </summary>
            public float shown = -1f;
        }
        class HutView
        {
            public int room;
            public RectInt o;
            public SpriteRenderer roof, door, boards, sign;
            public TextMesh name, signText;
            public float open, swingDir;
            public int side;
            /// <summary>
            /// Starts at 99 instead of 0.
            /// </summary>
            public float swingT = 99f;
        }
        class MonteView
        {
            public Rogue.Sim.Npc dealer;
            public SpriteRenderer cloth;
            public int state;
            public float t;
            public int done;
            /// <summary>
            /// Three slots, all null until filled.
            /// </summary>
            public Rogue.Sim.Npc[] cards = new Rogue.Sim.Npc[3];
            /// <summary>
            /// Each instance gets its own array, starting at 0, 1, 2, so the three entries begin in
            /// order.
            /// </summary>
            public int[] slotOf = { 0, 1, 2 };
            public int lady = 1;
            /// <summary>
            /// One readonly list per table.
            /// </summary>
            public readonly List<Vector2Int> swaps = new List<Vector2Int>();
        }
        class SmithView
        {
            public Vector2 anvil;
            public bool found;
            public SpriteRenderer iron;
            public float lastC;
        }
        class Tuft
        {
            public SpriteRenderer sr;
            public Vector2 pos;
            public Sprite[] frames;
            public float phase, rustle;
        }
        class Lamp
        {
            public SpriteRenderer glow, body;
            public float seed;
            public Sprite[] frames;
            public float speed;
        }
        class Critter
        {
            public SpriteRenderer sr;
            public Sprite[] frames;
            public CritterKind kind;
            public Rogue.Sim.Room room;
            public Vector2 pos, vel, home;
            public float stateT, seed, lift;
            public int state;
        }
        class Pool
        {
            public SpriteRenderer sr;
            public Sprite[] frames;
            public Rect area;
            public int phase;
        }
        class Actor
        {
            public GameObject go;
            public SpriteRenderer sr, shadow, extra, glow, bar, barFill;
            public float hurtT, castT;
            public LineRenderer line;
            public TextMesh label, label2;
            public SpriteRenderer tag, tag2;
            public bool seen, fresh, wasSpawning, wasOpen;
            public Vector2 lastPos;
            public float moveT, walkT, recoil, ghostT, emitT, openT, rustle, t2;
            public bool flip;
            public int lastStep;
            /// <summary>
            /// Each actor has its own property block, so values set for one actor are not shared
            /// with another.
            /// </summary>
            public MaterialPropertyBlock mpb = new MaterialPropertyBlock();
            /// <summary>
            /// Starts at -1 before any value is set.
            /// </summary>
            public float flashSet = -1f;
        }
        /// <summary>
        /// Values run from 0 for Lizard to 6 for Squirrel, in declared order.
        /// </summary>
        enum CritterKind { Lizard, Chicken, Rat, Butterfly, Crow, Dog, Squirrel }
        /// <summary>
        /// A struct, so each assignment copies all seventeen fields.
        /// </summary>
        struct FloorLook
        {
            public float r, g, b, sat, blot, scale, ax, ay, ox, oy, cx, cy, rad;
            public int pattern, favA, favB, odds;
        }
        struct Pane
        {
            public Vector2 at, size;
            public char kind;
        }
        struct Sign
        {
            public string font, text;
            public Color ink;
            public bool upper;
            public float size, dy, room;
        }
        struct Sun
        {
            public Vector2 dir;
            public float len, dark;
        }
    }
}
