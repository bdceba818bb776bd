/*
 * Turns touch input into game controls. The constructor builds one canvas of stick discs and round
 * word buttons. Update runs each frame: it tests each new touch against the buttons, and a touch
 * that misses them all becomes the left walking stick or the right aiming stick, chosen by screen
 * half. Results land in public fields. The one-shot flags stay set until Consume clears them, so
 * readers must check them before Consume runs. Visible picks which controls show for the map, town
 * and aim mode. Positions and sizes live in parts, are saved to PlayerPrefs, and can be rearranged
 * in an edit mode that takes over Update.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Rogue.Sim;
using UnityEngine;
using UnityEngine.InputSystem.EnhancedTouch;
using UnityEngine.UI;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

namespace Rogue.View
{
    // Touch controls: a stick on the left for walking, one on the right for aiming, round buttons
    // carrying words, and a layout you can drag and resize. "force" shows it off mobile too.
    public class TouchPad
    {
        public static bool On => force || Application.isMobilePlatform;
        public static bool force;

        /// <summary>
        /// Walking vector from the left stick: at most length 1, and zero inside a 0.15 dead zone.
        /// </summary>
        public Vector2 move;
        /// <summary>
        /// fire is a held state. firePressed is set once, on fire's rising edge or by the fire key,
        /// and is cleared by Consume.
        /// </summary>
        public bool fire, firePressed;
        /// <summary>
        /// Set on the frame a button touch begins and left true until something clears them.
        /// Consume clears all of these except pause and mapToggle.
        /// </summary>
        public bool dodge, reload, dynamite, utility, interact, next, pause, mapToggle, snapShot;
        /// <summary>
        /// Kept from the last right-stick push beyond 0.25, so releasing the stick keeps the last
        /// aim.
        /// </summary>
        public Vector2 aimDir = Vector2.right;
        /// <summary>
        /// Negative x means unset. The first free-aim Update places the cursor at 62% of the screen
        /// width and 55% of its height.
        /// </summary>
        public Vector2 cursor = new(-1, -1);
        /// <summary>
        /// Rewritten at the start of every Update. They come from the last active touch in that
        /// frame's loop, or from the tapping touch, because the loop stops at a tap.
        /// </summary>
        public static Vector2 pointer, drag;   // screen space, for the cursor sprite and the map's drag
        public static bool touching;
        public static bool tapped;             // a quick press and release, for the map to look at

        readonly List<Btn> btns = new();
        readonly Canvas canvas;
        readonly RectTransform root;
        RectTransform lBase, lKnob, rBase, rKnob;
        /// <summary>
        /// Screen points where each stick's finger landed. They serve as that stick's centre until
        /// the finger lifts.
        /// </summary>
        Vector2 lFrom, rFrom;
        /// <summary>
        /// rDown and rMoved let a quick, still tap on the aim stick count as a snap shot.
        /// </summary>
        float rDown;
        bool rMoved;
        /// <summary>
        /// fire from the previous frame, used to find the rising edge that sets firePressed.
        /// </summary>
        bool wasFire;

        // One soft disc and one ring all the controls share, so they read as a set.
        static Sprite disc, ring;
        static Sprite Round(bool hollow)
        {
            var t = new Texture2D(96, 96, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            var px = new Color32[96 * 96];
            for (int y = 0; y < 96; y++)
                for (int x = 0; x < 96; x++)
                {
                    // d is the distance of the pixel centre from the texture centre, divided by
                    // the 48-pixel radius. The factor of 24 in the next line makes alpha fall from
                    // 1 to 0 over the outer 1/24 of the radius, about 2 pixels of soft edge.
                    float d = Mathf.Sqrt((x - 48f + .5f) * (x - 48f + .5f) + (y - 48f + .5f) * (y - 48f + .5f)) / 48f;
                    float a = Mathf.Clamp01((1 - d) * 24);
                    // A ring keeps only 0.22 of its alpha inside d = 0.86 and climbs to full
                    // strength near the rim. At d = 0.5, for example, alpha is 1 * 0.22.
                    if (hollow) a *= Mathf.Clamp01((d - .86f) * 24) * .9f + .22f;
                    px[y * 96 + x] = new Color(1, 1, 1, a);
                }
            t.SetPixels32(px); t.Apply();
            // Pivot at the centre with 100 pixels per unit, so the controls can be placed by their
            // centres.
            return Sprite.Create(t, new Rect(0, 0, 96, 96), new Vector2(.5f, .5f), 100);
        }

        public TouchPad()
        {
            // Touch.activeTouches only reports touches once EnhancedTouch support is enabled.
            EnhancedTouchSupport.Enable();
            // Static and built once, so every TouchPad shares the same two textures.
            if (disc == null) { disc = Round(false); ring = Round(true); }
            canvas = UiKit.Canvas("Touch", 12);
            root = (RectTransform)canvas.transform;
            // Touches are read directly from Touch.activeTouches, so the raycaster is switched off
            // and cannot consume the taps.
            canvas.GetComponent<GraphicRaycaster>().enabled = false;   // we read Touch ourselves; this would eat taps

            Vector2 BL = new(0, 0), BR = new(1, 0), TR = new(1, 1);
            float e = UiKit.Edge;

            RectTransform Disc(string name, Vector2 anchor, Vector2 pos, float size, Sprite s, Color c)
            {
                var i = UiKit.Img(root, name, anchor, pos, new Vector2(size, size), c, s);
                i.rectTransform.pivot = new Vector2(.5f, .5f);
                i.raycastTarget = false;   // the map underneath must keep its clicks and drags
                return i.rectTransform;
            }
            // Makes a button: a dark disc, a brass ring and a label. The label starts at 22% of
            // the diameter and can shrink to 10 to fit.
            void B(string id, string label, Vector2 anchor, Vector2 pos, float size)
            {
                var rt = Disc("B_" + id, anchor, pos, size, disc, new Color(.12f, .07f, .04f, .62f));
                UiKit.Img(rt, "Edge", new Vector2(.5f, .5f), Vector2.zero, new Vector2(size, size), new Color(.86f, .66f, .32f, .8f), ring).raycastTarget = false;
                var t = UiKit.Txt(rt, "T", label, Art.Title, Mathf.RoundToInt(size * .22f), new Color(1f, .93f, .78f),
                    new Vector2(.5f, .5f), Vector2.zero, new Vector2(size * .86f, size * .5f), TextAnchor.MiddleCenter);
                t.raycastTarget = false;
                t.resizeTextForBestFit = true; t.resizeTextMinSize = 10; t.resizeTextMaxSize = Mathf.RoundToInt(size * .22f);
                btns.Add(new Btn { rt = rt, im = rt.GetComponent<Image>(), id = id });
            }

            // Stick homes are offsets from the bottom-left corner, pushed in by UiKit.Edge. The
            // aim stick is offset from the bottom-right.
            lBase = Disc("MoveBase", BL, new Vector2(e + 230, e + 230), 300, ring, new Color(1f, .93f, .78f, .5f));
            lKnob = Disc("MoveKnob", BL, new Vector2(e + 230, e + 230), 120, disc, new Color(1f, .93f, .78f, .45f));
            rBase = Disc("AimBase", BR, new Vector2(-e - 470, e + 300), 300, ring, new Color(1f, .7f, .5f, .5f));
            rKnob = Disc("AimKnob", BR, new Vector2(-e - 470, e + 300), 120, disc, new Color(1f, .7f, .5f, .45f));

            // Right thumb cluster, close enough that both thumbs reach. This one is the roll, so it
            // is the biggest; the rest stand back.
            B("dodge", "ROLL", BR, new Vector2(-e - 110, e + 130), 190);
            B("reload", "LOAD", BR, new Vector2(-e - 90, e + 320), 130);
            B("next", "SWAP", BR, new Vector2(-e - 90, e + 460), 120);
            B("dynamite", "TNT", BR, new Vector2(-e - 235, e + 470), 120);
            B("interact", "USE", BR, new Vector2(-e - 300, e + 90), 150);
            B("utility", "ITEM", BR, new Vector2(-e - 480, e + 80), 120);
            // MAP and pause are anchored to the top-right, away from the thumb cluster.
            B("map", "MAP", TR, new Vector2(-e - 350, -e - 60), 110);
            B("pause", "II", TR, new Vector2(-e - 480, -e - 60), 110);

            // The fire key: held down, it keeps firing in free-aim mode.
            B("fire", "FIRE", BR, new Vector2(-e - 240, e + 300), 140);

            // Everything the player can move: the two sticks and the buttons.
            parts.Add(new Part { id = "move", rt = lBase, knob = lKnob });
            // Parts are the movable pieces. The sticks carry their knob along, so moving or
            // scaling a stick moves both discs.
            parts.Add(new Part { id = "aim", rt = rBase, knob = rKnob });
            foreach (var b in btns) parts.Add(new Part { id = b.id, rt = b.rt });
            // home is recorded from the built positions before the saved layout loads, so Reset
            // returns to the built layout and not the saved one.
            foreach (var p in parts) { p.home = p.rt.anchoredPosition; p.pos = p.home; }
            LoadLayout();
        }

        // Positions are anchored offsets in reference pixels, so one saved layout reads the same
        // on any screen and the resolution scaler does the rest.
        readonly List<Part> parts = new();
        /// <summary>
        /// Linear search that returns null for an unknown id. Valid ids are "move", "aim" and the
        /// button ids.
        /// </summary>
        Part Get(string id) { foreach (var p in parts) if (p.id == id) return p; return null; }
        void Apply()
        {
            foreach (var p in parts)
            {
                p.rt.anchoredPosition = p.pos;
                p.rt.localScale = Vector3.one * p.scale;
                if (p.knob != null) { p.knob.anchoredPosition = p.pos; p.knob.localScale = Vector3.one * p.scale; }
            }
        }
        /// <summary>
        /// Entries read "id:x:y:scale;". An entry that lacks four fields, names an unknown part or
        /// fails to parse is skipped, and that part keeps its home. Scale is clamped to 0.6 to 1.6.
        /// An empty key splits into one empty entry, which is skipped the same way.
        /// </summary>
        void LoadLayout()
        {
            foreach (var one in PlayerPrefs.GetString("touch.layout", "").Split(';'))
            {
                var f = one.Split(':');
                if (f.Length != 4) continue;
                var p = Get(f[0]); if (p == null) continue;
                // Invariant culture matches SaveLayout, so a decimal point is read the same on any
                // device locale.
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                if (float.TryParse(f[1], System.Globalization.NumberStyles.Float, inv, out float x)
                    && float.TryParse(f[2], System.Globalization.NumberStyles.Float, inv, out float y)
                    && float.TryParse(f[3], System.Globalization.NumberStyles.Float, inv, out float s))
                { p.pos = new Vector2(x, y); p.scale = Mathf.Clamp(s, .6f, 1.6f); }
            }
            Apply();
        }
        void SaveLayout()
        {
            var s = new StringBuilder();
            // Writes, for example, "fire:-260:320:1.1;". Positions keep one decimal place and
            // scale keeps two.
            foreach (var p in parts) s.Append(FormattableString.Invariant($"{p.id}:{p.pos.x:0.#}:{p.pos.y:0.#}:{p.scale:0.##};"));
            PlayerPrefs.SetString("touch.layout", s.ToString());
            PlayerPrefs.Save();
        }

        // Edit mode: drag a button to move it, resize it, or put it back.
        public bool Editing { get; private set; }
        Canvas editCanvas, editBack;
        Part picked;
        Text editHint;
        Action editDone;
        /// <summary>
        /// The edit canvases are built the first time only. The sorting orders put the dim backdrop
        /// (60) under the pad (61), and the edit buttons (62) on top of both.
        /// </summary>
        public void BeginEdit(Action done)
        {
            editDone = done; Editing = true; picked = null;
            if (editCanvas == null)
            {
                editBack = UiKit.Canvas("TouchEditBack", 11);
                UiKit.Stretch(UiKit.Img(editBack.transform, "Dim", new Vector2(.5f, .5f), Vector2.zero, Vector2.zero,
                    new Color(.05f, .03f, .02f, .85f)).rectTransform);
                editCanvas = UiKit.Canvas("TouchEdit", 62);
                var t = editCanvas.transform;
                editHint = UiKit.Txt(t, "Hint", "Drag the controls where your thumbs want them. Tap one, then make it bigger or smaller.",
                    Art.Body, 30, UiKit.Paper, new Vector2(.5f, .5f), new Vector2(0, 120), new Vector2(1300, 90), TextAnchor.MiddleCenter);
                editHint.horizontalOverflow = HorizontalWrapMode.Wrap;
                UiKit.Btn(t, "Smaller", new Vector2(.5f, .5f), new Vector2(-330, 0), new Vector2(200, 80), () => Resize(-.1f), 28);
                UiKit.Btn(t, "Bigger", new Vector2(.5f, .5f), new Vector2(-110, 0), new Vector2(200, 80), () => Resize(.1f), 28);
                UiKit.Btn(t, "Reset", new Vector2(.5f, .5f), new Vector2(110, 0), new Vector2(200, 80), () => { foreach (var p in parts) { p.pos = p.home; p.scale = 1; } Apply(); }, 28);
                UiKit.Btn(t, "Done", new Vector2(.5f, .5f), new Vector2(330, 0), new Vector2(200, 80), EndEdit, 28);
            }
            editCanvas.gameObject.SetActive(true); editBack.gameObject.SetActive(true);
            canvas.sortingOrder = 61; editBack.sortingOrder = 60;
            Show(true);
            // Passing all = true shows every control, whatever the room would show, so each one
            // can be placed.
            Visible(false, false, true, true);   // the whole board, even the keys you would not see in this room
            Apply();
        }
        /// <summary>
        /// With nothing picked, the roll button is resized. Each press changes scale by 0.1 within
        /// 0.6 to 1.6.
        /// </summary>
        void Resize(float d)
        {
            var p = picked ?? Get("dodge");
            p.scale = Mathf.Clamp(p.scale + d, .6f, 1.6f); Apply();
        }
        void EndEdit()
        {
            Editing = false; picked = null; SaveLayout();
            editCanvas.gameObject.SetActive(false); editBack.gameObject.SetActive(false);
            // Restores the order of 12 given in the constructor.
            canvas.sortingOrder = 12;
            foreach (var b in btns) b.lit = 0;
            // Clearing the cache makes the next Update's Visible call recompute. Without it, the
            // all-controls view from edit mode would remain.
            shownFor = null;
            Show(false);   // back to whatever the room says; Update puts the controls up again
            editDone?.Invoke();
        }
        void UpdateEdit()
        {
            // k is the root's canvas scale. It converts reference pixels into screen pixels for
            // hit radii and back for drags.
            float k = root.localScale.x;
            foreach (var b in btns) b.im.color = Color.Lerp(new Color(.12f, .07f, .04f, .75f), new Color(.9f, .6f, .25f, .9f), (picked != null && picked.rt == b.rt) ? 1 : 0);
            foreach (var t in Touch.activeTouches)
            {
                // HashSet.Add returns true only the first time an id is seen, which marks the
                // frame a touch begins.
                bool begin = known.Add(t.touchId);
                bool up = t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled;
                if (up) known.Remove(t.touchId);
                if (begin)
                {
                    // Picks the part whose centre is nearest, within 0.55 of its scaled width. A
                    // touch that hits no part stops dragging but keeps the last pick, so Bigger
                    // and Smaller still act on it.
                    Part best = null; float bd = float.MaxValue;
                    foreach (var p in parts)
                    {
                        float d = ((Vector2)p.rt.position - t.screenPosition).magnitude;
                        float r = p.rt.rect.width * .55f * p.scale * k;
                        if (d < r && d < bd) { bd = d; best = p; }
                    }
                    if (best != null) picked = best;
                    dragId = best != null ? t.touchId : -1;
                }
                // Skipped on the first frame of the touch. The delta is divided by k so the part
                // follows the finger in reference pixels.
                if (t.touchId == dragId && picked != null && !begin)
                { picked.pos += t.delta / Mathf.Max(.01f, k); Apply(); }
                if (up && t.touchId == dragId) dragId = -1;
            }
        }

        /// <summary>
        /// -1 means no finger holds that stick or the fire key.
        /// </summary>
        int lId = -1, rId = -1, fireId = -1;
        readonly HashSet<int> known = new();
        int dragId = -1;

        string shownFor;
        bool mapShown;
        // Map open: finger drags and taps belong to the map, so both sticks go and only the map key
        // stays. In town the aim stick and the fighting keys go. The fire key shows only in free aim.
        void Visible(bool map, bool town, bool free, bool all = false)
        {
            string key = all ? "all" : map + "/" + town + "/" + free; if (key == shownFor) return;
            shownFor = key; mapShown = map && !all;
            bool aim = all || (!map && !town);
            lBase.gameObject.SetActive(all || !map);   // the stick is the walking, which the map also takes
            lKnob.gameObject.SetActive(all || !map);
            rBase.gameObject.SetActive(aim);
            rKnob.gameObject.SetActive(aim);
            foreach (var b in btns)
            {
                bool show = all || (map ? b.id == "map"
                    : b.id == "fire"      ? free && !town
                    : !(town && (b.id == "reload" || b.id == "next" || b.id == "dynamite" || b.id == "utility")));
                b.rt.gameObject.SetActive(show);
            }
            // Anything held when the shape changes is let go, so nothing strands a stick off-screen.
            lId = rId = fireId = -1;
            move = Vector2.zero; fire = false;
        }
        public void Show(bool on)
        {
            if (canvas.gameObject.activeSelf != on) canvas.gameObject.SetActive(on);
            // Hiding forgets known touches, so a finger still down when the pad shows again starts
            // as a new touch.
            if (!on) { lId = rId = fireId = -1; move = Vector2.zero; fire = false; known.Clear(); }
        }

        public void Update(bool playing)
        {
            touching = false; tapped = false; drag = Vector2.zero;
            foreach (var t in Touch.activeTouches)
            {
                touching = true; pointer = t.screenPosition; drag = t.delta;
                // A tap is a touch that ends within 3% of the screen height from where it began.
                // On 1080 pixels, that is under 32.4 pixels.
                if (t.phase == TouchPhase.Ended && (t.screenPosition - t.startScreenPosition).magnitude < Screen.height * .03f) { tapped = true; break; }
            }
            if (Editing) { UpdateEdit(); return; }
            Show(playing);
            if (!playing) return;
            var r = GameRoot.I;
            bool mapOpen = r != null && r.hud != null && r.hud.MapOpen;
            bool town = r != null && r.world != null && r.world.run.town;
            Visible(mapOpen, town, Settings.aimMode == 2, false);
            bool cursorMode = Settings.aimMode == 2;
            if (cursorMode)
            {
                if (cursor.x < 0) cursor = new Vector2(Screen.width * .62f, Screen.height * .55f);
                // Keeps the cursor inside a margin of 4% of the shorter side, 43.2 pixels on a
                // 1920x1080 screen.
                float m = Mathf.Min(Screen.width, Screen.height) * .04f;
                cursor = new Vector2(Mathf.Clamp(cursor.x, m, Screen.width - m), Mathf.Clamp(cursor.y, m, Screen.height - m));
            }
            float scale = root.localScale.x;
            // Both sticks use this reach, and it scales with the move stick only. With root scale
            // 0.5 and move scale 1.2, reach is 66 screen pixels.
            float reach = 110 * scale * Get("move").scale;   // a full drag is the radius of the LEFT stick only

            // lit fades at 5 per second, so a pressed button glows for about 0.2 seconds.
            foreach (var b in btns) { b.lit = Mathf.MoveTowards(b.lit, 0, Clock.Delta * 5); b.im.color = Color.Lerp(new Color(.12f, .07f, .04f, .62f), new Color(.9f, .6f, .25f, .85f), b.lit); }
            foreach (var t in Touch.activeTouches)
            {
                int id = t.touchId; Vector2 p = t.screenPosition;
                bool begin = known.Add(id);
                bool up = t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled;
                if (begin)
                {
                    Btn hit = null;
                    foreach (var b in btns)
                        if (b.rt.gameObject.activeSelf && ((Vector2)b.rt.position - p).magnitude < b.rt.rect.width * .56f * scale * b.rt.localScale.x) { hit = b; break; }
                    if (hit != null)
                    {
                        hit.lit = 1;
                        switch (hit.id)
                        {
                            case "dodge": dodge = true; break;
                            case "reload": reload = true; break;
                            case "dynamite": dynamite = true; break;
                            case "utility": utility = true; break;
                            case "interact": interact = true; break;
                            case "next": next = true; break;
                            case "pause": pause = true; break;
                            case "map": mapToggle = true; break;
                            case "fire":
                                // Fire is held while this finger stays down.
                                fireId = id;
                                firePressed = true;
                                break;
                        }
                    }
                    else if (!mapShown && p.x >= Screen.width * .45f && rId == -1 && rBase.gameObject.activeSelf)
                    {
                        rId = id; rFrom = p; rBase.position = p; rDown = Clock.Now; rMoved = false;
                    }
                    else if (!mapShown && p.x < Screen.width * .45f && lId == -1)
                    {
                        // Anywhere on the left half can start a stick: a thumb does not have to land on
                        // the pad itself.
                        lId = id; lFrom = p; lBase.position = p;
                    }
                }
                // The id is dropped on release, so a later touch with the same id counts as a new
                // begin.
                if (up) known.Remove(id);
                if (id == fireId && up) fireId = -1;

                if (id == lId)
                {
                    // Divides the displacement by reach and clamps it to length 1. With reach 66,
                    // a finger 33 pixels right gives (0.5, 0).
                    Vector2 d = Vector2.ClampMagnitude((p - lFrom) / reach, 1);
                    move = d.magnitude < .15f ? Vector2.zero : d;
                    lKnob.position = lFrom + d * reach;
                    if (up) { lId = -1; move = Vector2.zero; }
                }
                else if (id == rId)
                {
                    Vector2 d = Vector2.ClampMagnitude((p - rFrom) / reach, 1);
                    if (cursorMode)
                    {
                        // Free aim: pushing drags the reticle along the push, faster the further out.
                        if (d.magnitude > .12f) { cursor += d * d.magnitude * Screen.height * 1.6f * Clock.Delta; rMoved = true; }
                    }
                    else
                    {
                        // A small push turns the aim; pushing most of the way out fires.
                        if (d.magnitude > .25f) { aimDir = d.normalized; rMoved = true; }
                        // Beyond 0.6 the stick fires; coming back inside 0.6 stops it.
                        fire = d.magnitude > .6f;
                    }
                    rKnob.position = rFrom + d * reach;
                    if (up)
                    {
                        // A snap shot needs a release within 0.3 seconds with no push past the
                        // turning threshold.
                        if (!rMoved && Clock.Now - rDown < .30f) snapShot = true;
                        rId = -1;
                        // In free aim, fire comes from the fire key after this loop, so releasing
                        // the stick leaves it alone.
                        if (!cursorMode) fire = false;
                    }
                }
            }
            if (cursorMode)
            {
                float m = Mathf.Min(Screen.width, Screen.height) * .04f;
                cursor = new Vector2(Mathf.Clamp(cursor.x, m, Screen.width - m), Mathf.Clamp(cursor.y, m, Screen.height - m));
                fire = fireId != -1;
            }
            // Catches the rising edge of the stick, and of the fire key in free aim.
            if (fire && !wasFire) firePressed = true;
            wasFire = fire;
            // Idle sticks go back to their layout positions, with each knob centred on its base.
            if (lId == -1) { lBase.anchoredPosition = Get("move").pos; lKnob.position = lBase.position; }
            if (rId == -1) { rBase.anchoredPosition = Get("aim").pos; rKnob.position = rBase.position; }
        }

        public void Consume()
        {
            firePressed = dodge = reload = dynamite = utility = interact = next = snapShot = false;
        }

        /// <summary>The best target near the pointed direction: within 16 units and 40 degrees,
        /// the nearer and the straighter ahead wins.</summary>
        public static bool Toward(World w, Vector2 from, Vector2 dir, out Vector2 at)
        {
            at = default; float best = float.MaxValue; bool got = false;
            // A near-zero direction has no meaningful angle, so there is no target.
            if (dir.sqrMagnitude < .01f) return false;
            dir = dir.normalized;
            foreach (var e in w.enemies)
            {
                if (e.dead || e.spawnT > 0) continue;
                // Aims at a point 0.4 units above each enemy's position, the same point that at
                // receives.
                Vector2 to = e.pos + Vector2.up * .4f - from; float dist = to.magnitude;
                // Skips enemies beyond 16 units, and any enemy whose aim point sits on top of
                // from.
                if (dist > 16 || dist < .01f) continue;
                float ang = Vector2.Angle(dir, to);
                if (ang > 40) continue;
                // Lower is better. An enemy 10 units away straight ahead scores 10; one 6 units
                // away at 30 degrees scores 6 * 1.75 = 10.5. So the straight one wins.
                float score = dist * (1 + ang / 40);   // a target only "close" to the line still prefers the nearer of two
                if (score < best) { best = score; at = e.pos + Vector2.up * .4f; got = true; }
            }
            return got;
        }
        /// <summary>The closest target to the player, within 14 units.</summary>
        public static bool Nearest(World w, out Vector2 at)
        {
            // best starts at 14 squared, so only enemies within 14 units count. The comparison
            // stays squared, with no square root.
            at = default; float best = 14 * 14f; bool got = false;
            foreach (var e in w.enemies)
            {
                if (e.dead || e.spawnT > 0) continue;
                float d2 = (e.pos - w.player.pos).sqrMagnitude;
                if (d2 < best) { best = d2; at = e.pos + Vector2.up * .4f; got = true; }
            }
            return got;
        }

        // Mouse wording swapped for touch wording.
        static readonly Dictionary<string, string> Swap = new()
        {
            { "CLICK A ROOM TO GO THERE", "TAP A ROOM TO GO THERE" },
        };

        public static string Words(string s)
        {
            if (!On || string.IsNullOrEmpty(s)) return s;
            // Matched text gets its touch wording, localized. Other text is localized first and
            // then has its key hints removed.
            if (Swap.TryGetValue(s, out var t)) return Loc.T(t);
            // Strip the keyboard hints.
            return Loc.T(s).Replace("[E] ", "").Replace("  [Space]", "").Replace("  [E]", "").Replace(" [E]", "")
                .Replace("  [Esc]", "").Replace("  [Enter]", "").Replace("  [R]", "");
        }

        /// <summary>
        /// lit runs from 1 on a press down to 0 and blends the button's colour.
        /// </summary>
        class Btn { public RectTransform rt; public Image im; public string id; public float lit; }
        /// <summary>
        /// home is the built position used by Reset. pos and scale are the live layout that is
        /// saved and applied.
        /// </summary>
        class Part { public string id; public RectTransform rt, knob; public Vector2 home, pos; public float scale = 1; }
    }
}
