/*
 * Draws non-player characters, the dog and passing riders each frame by taking the actor that Get
 * returns for an id and setting its position, sprite frame, flip, tint, sorting order, shadow and
 * effects from the sim objects. SyncNpc checks the npc's kind and sprite in a fixed order and
 * returns early from each branch: the stable horse, doors, sprite-less marks, props and rolling
 * stock, then named characters. Only characters reach NameTag, the chore and indoor hooks and the
 * glints. The fields are view state; here NameTag appends to nameTagged, and actor timers such as
 * t2, emitT and walkT carry animation state between frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rogue.Sim;
using UnityEngine;

namespace Rogue.View
{
    public partial class WorldView : MonoBehaviour
    {
        private readonly Dictionary<int, BossRig> bossRigs = new Dictionary<int, BossRig>();
        private Color duskNow = new Color(0, 0, 0, 0);

        private readonly List<SpriteRenderer> lightPool = new List<SpriteRenderer>();
        private readonly List<FlashLight> flashLights = new List<FlashLight>();
        private readonly Dictionary<Actor, SpriteRenderer> casts = new Dictionary<Actor, SpriteRenderer>();
        private readonly List<SpriteRenderer> rays = new List<SpriteRenderer>();
        private int outRevealed = -1;
        private readonly List<OutCellNode> outCells = new List<OutCellNode>();
        private readonly List<OutCover> outCovers = new List<OutCover>();
        private int pitCount = -1, pitFloor = -1;
        private readonly List<Texture2D> pitTex = new List<Texture2D>();
        private readonly List<HutView> hutViews = new List<HutView>();
        private readonly List<MonteView> monteViews = new List<MonteView>();
        private readonly Dictionary<int, SmithView> smithViews = new Dictionary<int, SmithView>();
        private readonly List<Tuft> tufts = new List<Tuft>();
        private readonly List<Lamp> lamps = new List<Lamp>();
        private readonly List<Critter> critters = new List<Critter>();
        private readonly Dictionary<Sprite, (Sprite idle, Sprite obs)> sat = new Dictionary<Sprite, (Sprite, Sprite)>();
        private int waterKey = -1;
        private readonly List<Texture2D> waterTex = new List<Texture2D>();
        private readonly List<Pool> pools = new List<Pool>();
        private readonly Dictionary<Actor, SpriteRenderer> mirrors = new Dictionary<Actor, SpriteRenderer>();
        private readonly List<(Vector2Int t, SpriteRenderer r)> bars = new List<(Vector2Int, SpriteRenderer)>();
        private readonly List<(Room room, SpriteRenderer sr)> fog = new List<(Room, SpriteRenderer)>();
        private readonly List<(SpriteRenderer sr, Color c, bool lit)> entrances = new List<(SpriteRenderer, Color, bool)>();
        private readonly Dictionary<int, Actor> actors = new Dictionary<int, Actor>();
        private readonly Stack<Actor> pool = new Stack<Actor>();
        private readonly List<int> toFree = new List<int>();
        private readonly Dictionary<int, CartView> cartViews = new Dictionary<int, CartView>();
        private readonly List<Fx> fxs = new List<Fx>();
        private readonly Stack<Fx> fxPool = new Stack<Fx>();
        private int introStep = -1;
        private float swingDur = 0.16f;
        private readonly Dictionary<Vector2Int, SpriteRenderer> chunks = new Dictionary<Vector2Int, SpriteRenderer>();
        private readonly HashSet<int> shopTiles = new HashSet<int>();
        private readonly HashSet<int> porchTiles = new HashSet<int>();
        private readonly List<SpriteRenderer> decals = new List<SpriteRenderer>();
        private float weedT = 4f;
        private readonly List<(Vector2 a, Vector2 b, float half, bool dirt)> mudNearby = new List<(Vector2, Vector2, float, bool)>();
        private readonly Dictionary<int, FloorLook> looks = new Dictionary<int, FloorLook>();
        private readonly int[] tune = new int[7];
        /// <summary>
        /// tuneAt starts equal to the length of tune, one past its last index.
        /// </summary>
        private int tuneAt = 7;
        private float mountFace = 1;
        /// <summary>
        /// NameTag appends an actor each time it enables that actor's plate, so an actor appears
        /// once per call that shows it.
        /// </summary>
        private readonly List<Actor> nameTagged = new List<Actor>();
        private readonly List<Bounds> plateRects = new List<Bounds>();

        /// <summary>
        /// Every branch ends in a return, so a stable horse or a prop never gets a name tag, glints
        /// or a chore pass. Branch order matters: the stable check comes before the empty-sprite
        /// check, and Interact.None comes before the character path.
        /// </summary>
        private void SyncNpc(Npc n, float time, float dt)
        {
            var a = Get(n.id);
            a.go.transform.position = n.pos;
            if (n.kind == Interact.Stable)
            {
                // Same frame machinery as the player: arriving giddy up, resting
                // switches to idle at the step, leaving back up into the run.
                bool fwd = !n.Arrived;
                // The presence of one big-horse frame picks the fallback sequences and a shadow
                // width of 2.8 rather than 2.2.
                bool big = Art.TryGet("horse_big_run_0") != null;
                var skin = Town.Coat(w.run.services);
                // Coat-specific sequences are tried first. If the horse is not big, rear has no
                // fallback and stays null, which turns the weave off.
                var run = Art.SeqOpt("horse_r_" + skin, 15) ?? Art.SeqOpt(big ? "horse_big_run" : "horse_run", 15);
                var stand = Art.SeqOpt("horse_c_" + skin, 4) ?? Art.SeqOpt(big ? "horse_big_idle" : "horse_idle", 4);
                var rear = Art.SeqOpt("horse_w_" + skin, 6) ?? (big ? Art.SeqOpt("horse_big_rear", 6) : null);
                // t2 counts seconds since arrival and is held at 0 while the horse is still
                // moving.
                if (fwd) a.t2 = 0; else a.t2 += dt;
                const float idleEnd = 1.2f, cycle = 6f;
                // The rear plays for 1.2 s on arrival and again every 6 s. At t2=6, (4.8 % 6) -
                // 4.8 = 0 starts it. At t2=7.2, 0 - 4.8 = -4.8 ends it, and g0 stays negative
                // until t2=12.
                float g0 = a.t2 < idleEnd ? a.t2 : (a.t2 - idleEnd) % cycle - (cycle - idleEnd);
                // Picks rear frames 0 to 5 at 0.2 s each, or -1 when no rear is playing.
                int weave = rear != null && g0 >= 0f && g0 < 1.2f ? Mathf.Min(5, (int)(g0 / 0.2f)) : -1;
                // Priority runs gallop while moving, then the rear frame, then a 4-frame stand at
                // 2.5 fps, then a single ride frame.
                a.sr.sprite = fwd && run != null ? run[Art.Gallop(time, 30f)]
                    : weave >= 0 ? rear[weave] : (stand != null ? stand[(int)(time * 2.5f) & 3] : Art.Get("horse_ride_0"));
                // Facing changes only while moving, so the horse keeps its last heading once it
                // rests.
                if (fwd) a.flip = n.to.x < n.pos.x;   // rounds the post and plants it facing the way to town
                a.sr.flipX = a.flip;
                a.sr.sortingOrder = Order(n.pos.y);
                a.sr.color = Color.white;
                Shadow(a, n.pos, big ? 2.8f : 2.2f);
                if (weave == 3 && a.emitT <= 0f)   // a snort in the buckwheat while she nibbles
                {
                    a.emitT = 1f; Snd.Play(Snd.Has("Neigh") ? "Neigh" : "Growl", 0.6f, 1.3f);
                }
                if (!fwd && weave < 0) a.emitT = Mathf.Min(a.emitT, 0f);
                if (fwd) // hooves going, and she's yours; diamond rides above her too
                {
                    a.emitT -= dt;
                    if (a.emitT <= 0f)
                    {
                        // When the horse heads left, side is 1 and dust spawns to its right and
                        // drifts right. Both cases put the dust behind the horse, about 28 puffs a
                        // second.
                        a.emitT = 0.035f; int side = n.to.x < n.pos.x ? 1 : -1;
                        Dust(n.pos + new Vector2(side * UnityEngine.Random.Range(.6f, 1.2f), UnityEngine.Random.Range(-.1f, .2f)), 2, 1.3f, new Vector2(side * 1.5f, .6f));
                    }
                }
                else Light(a, n.pos + Vector2.up * 0.8f, 3.5f, new Color(1f, 0.8f, 0.4f, 0.22f + 0.08f * Mathf.Sin(time * 3f)), a.sr.sortingOrder - 1);
                // The horse returns before NameTag, so it hides both labels and the plate itself.
                a.label2.gameObject.SetActive(false);   // only one nickname at a time
                a.tag.enabled = false;
                return;
            }
            if (n.kind == Interact.Door) { SyncDoor(a, n, time); return; }
            // An npc with no sprite shows only a pulsing light when its index is 0. Adding n.id to
            // the sine phase keeps neighbouring marks out of step.
            if (string.IsNullOrEmpty(n.sprite))
            {
                // a mark for things you walk into: the ladder's steel rungs, the slag swath round a furnace
                a.sr.sprite = null; a.shadow.enabled = false;
                if (n.index == 0)
                    Light(a, n.pos + Vector2.up * 0.5f, 2.2f, new Color(1f, 0.8f, 0.45f, 0.12f + 0.04f * Mathf.Sin(time * 2f + n.id)), Order(n.pos.y) - 1);
                else
                    a.glow.enabled = false;
                return;
            }
            if (n.kind == Interact.None)
            {
                if (n.sprite.StartsWith("tr_"))   // rolling stock: only the lead's head is a moving part, the rest tow straight
                {
                    // A stopped or arrived car holds frame 0.
                    bool running = n.speed > 0f && !n.Arrived;
                    // When the face components are equal, the side view wins.
                    bool horiz = Mathf.Abs(n.face.x) >= Mathf.Abs(n.face.y);
                    bool runner = n.sprite == "tr_freight" || n.sprite == "tr_covered" || n.sprite == "tr_stage" || n.sprite == "tr_buck";
                    // The suffix is _side when horizontal, _front when facing down and _back
                    // otherwise.
                    var frames = Art.SeqOpt(n.sprite + (horiz ? "_side" : n.face.y < 0f ? "_front" : "_back"), 8);
                    // The 8 frames run at 9 fps, offset by id so that cars do not animate in
                    // lockstep.
                    a.sr.sprite = frames != null ? frames[running ? (int)(time * 9f + n.id) & 7 : 0] : null;
                    a.sr.flipX = horiz && n.face.x < 0f; a.sr.color = Color.white;
                    a.glow.enabled = false;
                    a.sr.sortingOrder = Order(n.pos.y);
                    // anchor a touch behind the nose so the tall engine pivots mid-hull, not at its snout
                    Shadow(a, n.pos + ((horiz || !runner) ? Vector2.zero : new Vector2(0, .4f)), runner ? (horiz ? 4.6f : 2.4f) : (horiz ? 2.8f : 1.6f));
                    // The chance per frame is dt times the rate, which gives roughly 3 dust puffs
                    // a second for the larger runners and 1.6 for the others.
                    if (running && UnityEngine.Random.value < dt * (runner ? 3f : 1.6f))
                        Dust(n.pos - n.face * (runner ? 2f : 0.9f), 1, 0.7f, -n.face * 0.4f);
                    // fades out near either end of the line
                    float fade = Mathf.Clamp01(Mathf.Min(n.pos.x - 39.6f, 120.4f - n.pos.x) / 1.8f);
                    if (fade < 1f) { a.sr.color = new Color(1, 1, 1, fade); a.shadow.enabled = false; }
                    return;
                }
                // The big flag picks a 0.9 shadow. prop_cow gets 1.6 and everything else gets 2.8.
                bool big = n.sprite.StartsWith("pig") || n.sprite.StartsWith("cr_");
                var seq = Art.SeqOpt(n.sprite, 4);
                // Critters toddle in place — only the player gaits (SyncActor), so the stable
                // horse is the only free-roamer whose walker state actually shows.
                a.sr.sprite = seq != null ? seq[(int)(time * 2.5f + n.id) & 3] : Art.TryGet(n.sprite);
                a.sr.flipX = n.face.x < 0f;
                a.sr.color = Color.white;
                a.sr.sortingOrder = Order(n.pos.y);
                a.glow.enabled = false;
                Shadow(a, n.pos, big ? 0.9f : (n.sprite.StartsWith("prop_cow") ? 1.6f : 2.8f));
                return;
            }
            // A "CH:" prefix routes drawing through Art.Char, using the name after the
            // three-character prefix.
            bool chr = n.sprite.StartsWith("CH:");
            var actorSeq = chr ? null : Art.SeqOpt(n.sprite, 4);
            NameTag(a, n);
            // Seated npcs draw 0.3 lower. The label height in NameTag follows the same flag.
            a.sr.transform.localPosition = n.seated ? new Vector3(0, -0.3f, 0) : Vector3.zero;
            // only the thrown man walks the shuffle frames; his look-around tics keep the idle sway
            int walk = n.speed > 0f
                ? (int)(time * 9f + n.id) & 7
                : ((time + n.id) % 2.6f < 0.6f && n.face.y < -0.5f ? 3 : -1);
            // MonteCard npcs hold frame 0 while other sequences loop at 6 fps. The fallback is
            // prop_crate, and a character falls back to its front-facing idle frame.
            a.sr.sprite = !chr
                ? (actorSeq != null ? actorSeq[n.kind == Interact.MonteCard ? 0 : (int)(time * 6f + n.id) & 3] : (Art.TryGet(n.sprite) ?? Art.Get("prop_crate")))
                : (Art.Char(n.sprite.Substring(3), n.face, walk) ?? Art.Char(n.sprite.Substring(3), Vector2.down, -1));
            a.sr.flipX = false;
            a.sr.sortingOrder = Order(n.pos.y);
            // Used npcs are tinted grey, and they also lose their glints, light and name tag.
            a.sr.color = n.used ? new Color(0.6f, 0.6f, 0.6f) : Color.white;
            Shadow(a, n.pos, 1.2f);
            // Unused non-character npcs give off a glint at a random interval of 0.4 to 1.0 s,
            // drawn one sorting order above the sprite.
            if (!n.used && !chr)
            {
                a.emitT -= dt;
                if (a.emitT <= 0f)
                {
                    a.emitT = UnityEngine.Random.Range(0.4f, 1.0f);
                    Puff(n.pos + new Vector2(UnityEngine.Random.Range(-0.4f, 0.4f), UnityEngine.Random.Range(0.3f, 1.1f)), "fx_glint", new Color(1f, 0.9f, 0.6f), 0.5f, Vector2.zero, 1f, 1f, a.sr.sortingOrder + 1);
                }
            }
            // The chore and indoor hooks run after the base sprite, tint and shadow are set.
            if (n.chore != null) SyncChore(a, n, time, dt);
            if (n.indoor != null) SyncIndoor(a, n, time, dt);
            if (chr && n.seated && n.face.y < -0.5f) Perch(a, n);
            // Shopkeepers never get the halo, and neither does any used npc.
            if (!n.used && n.kind != Interact.Shopkeeper)
                Light(a, n.pos + Vector2.up * 0.6f, 2.6f, new Color(1f, 0.85f, 0.5f, 0.16f + 0.06f * Mathf.Sin(time * 3f + n.id)), a.sr.sortingOrder - 1);
            else a.glow.enabled = false;
        }

        /// <summary>
        /// Shows the two-line name plate only when the kind maps to a label, the npc has a name and
        /// a "CH:" sprite, and it is unused. Otherwise it hides label, label2 and the plate. Town
        /// npcs take their trade line from Town.Trade(n.talk).
        /// </summary>
        private void NameTag(Actor a, Npc n)
        {
            var label = n.kind switch
            {
                Interact.Town => Town.Trade(n.talk),
                Interact.Shopkeeper => "Storekeeper",
                Interact.Smith => "Blacksmith",
                Interact.Armorer => "Armorer",
                Interact.Doctor => "Doctor",
                Interact.Peddler => "Peddler",
                Interact.Prospector => "Prospector",
                Interact.Widow => "Widow",
                Interact.HighCard => "Gambler",
                Interact.Board => "Clerk",
                _ => null
            };
            bool show = label != null && n.name != null && n.sprite != null && n.sprite.StartsWith("CH:") && !n.used;
            a.label.gameObject.SetActive(show);
            a.label2.gameObject.SetActive(false);
            if (!show) { if (a.tag != null) a.tag.enabled = false; return; }
            // the trade sits in smaller type under the name
            var txt = n.name + "\n<size=34>" + Loc.T(label) + "</size>";
            var font = Art.Title;
            // Both text meshes are set up identically, even though label2 stays hidden. The
            // material is reassigned only when the font actually changes.
            foreach (var tm in new[] { a.label, a.label2 })
            {
                var mr = tm.GetComponent<MeshRenderer>();
                if (tm.font != font) { tm.font = font; mr.sharedMaterial = font.material; }
                tm.fontSize = 48; tm.characterSize = 0.066f;
                tm.anchor = TextAnchor.LowerCenter; tm.alignment = TextAlignment.Center;
                tm.richText = true; tm.text = txt;
            }
            var top = n.pos + Vector2.up * (n.seated ? 1.5f : 1.85f);
            a.label.color = new Color(1f, 0.87f, 0.5f);
            a.label.transform.position = new Vector3(top.x, top.y, 0);
            // The text sorts at 18011, above the plate at 18009.
            a.label.GetComponent<MeshRenderer>().sortingOrder = 18011;
            a.label2.gameObject.SetActive(false);

            // a dark translucent plate stretched to the text's bounds plus a small margin
            var bg = a.label.GetComponent<MeshRenderer>().bounds;
            a.tag.enabled = true;
            a.tag.sprite = Art.Get("px") ?? Art.White;
            a.tag.color = new Color(0, 0, 0, 0.5f);
            a.tag.transform.position = new Vector3(bg.center.x, bg.center.y, 0);
            var ui = a.tag.sprite.bounds.size;
            a.tag.transform.localScale = new Vector3((bg.size.x + 0.30f) / Mathf.Max(0.001f, ui.x),
                (bg.size.y + 0.10f) / Mathf.Max(0.001f, ui.y), 1);
            a.tag.sortingOrder = 18009; // under the text...
            nameTagged.Add(a); // ...and above the actor
        }

        /// <summary>
        /// The art key depends on which dog sprites are loaded, and the an_hound fallback gets a
        /// warm tint. walkT advances 28 frames a second only while running, so the run gait resumes
        /// where it paused.
        /// </summary>
        private void SyncDog(Dog d, float time, float dt)
        {
            var a = Get(d.id);
            a.go.transform.position = d.pos;
            var hound = Art.TryGet("an_dog_side_run_0") != null ? "an_dog" : "an_hound";
            // The hound runs in steady bursts now, so "running" is already a cadence: move the
            // gait on it instead of detouring through the walk frames in between.
            if (d.running) a.walkT += dt * 28f;
            // The dog faces its target, or its facing direction when there is no target or the
            // target is within 0.1 units.
            Vector2 face = d.target != null ? d.target.pos - d.pos : new Vector2(d.facing, 0f);
            if (face.sqrMagnitude < 0.01f) face = new Vector2(d.facing, 0f);
            string anim = d.biting ? "attack" : d.running ? "run" : "idle";
            // Attack holds frame 1 and idle steps at 2 fps.
            int fr = anim == "attack" ? 1 : anim == "run" ? (int)a.walkT : (int)(time * 2f);
            a.sr.sprite = Art.Beast(hound, face, anim, fr, out bool flop);
            a.sr.flipX = flop;
            a.sr.color = hound == "an_dog" ? Color.white : new Color(1f, 0.92f, 0.75f);
            a.sr.transform.localPosition = Vector3.zero;
            a.sr.transform.localScale = Vector3.one;
            a.sr.sortingOrder = Order(d.pos.y);
            Shadow(a, d.pos, 0.8f);
        }

        /// <summary>
        /// Cattle riders use a 12-frame bison run at 30 fps offset by id*5, and others use
        /// horse_ride through Art.Gallop offset by id*0.07 so riders do not move in step. Sprite,
        /// sort order and shadow are all shifted 0.4 down from r.pos. Dust comes every 0.04 s at a
        /// fixed left offset, drifting left whatever the velocity.
        /// </summary>
        void SyncRider(Rider r, float time, float dt)
        {
            var a = Get(r.id);
            var bison = r.cattle ? Art.SeqOpt("an_bison_side_run", 12) : null;
            a.sr.sprite = bison != null ? bison[(int)(time * 30f + r.id * 5) % 12]
                : Art.Seq("horse_ride", 15)[Art.Gallop(time + r.id * 0.07f, 30f)];
            a.sr.flipX = r.vel.x < 0;
            a.go.transform.position = r.pos + Vector2.down * 0.4f;
            a.sr.color = r.cattle ? new Color(0.85f, 0.7f, 0.55f) : new Color(0.75f, 0.8f, 1f);
            a.sr.sortingOrder = Order(r.pos.y - 0.4f);
            Shadow(a, r.pos + Vector2.down * 0.4f, 2.2f);
            a.emitT -= dt;
            if (a.emitT <= 0f)
            {
                a.emitT = 0.04f;
                Dust(r.pos + new Vector2(-0.6f, -0.4f), 1, 1.2f, Vector2.left * 2f);
            }
        }

        /// <summary>
        /// Groups one game object with six sprite renderers, a rope line and three integer
        /// counters. Instances live in bossRigs under an int key, and state starts at -99.
        /// </summary>
        private class BossRig
        {
            public GameObject go;
            public SpriteRenderer main, off, armA, armB, handA, handB;
            public LineRenderer rope;
            public int frame;
            public int n0;
            public int state = -99;
        }

        /// <summary>
        /// Holds a last position, a float and a wheel counter for one cart, stored in cartViews
        /// under an int key.
        /// </summary>
        private class CartView
        {
            public Vector2 last;
            public float run;
            public int wheel;
        }
    }
}
