/*
 * Animates indoor NPC activities and overlays ally visuals each frame. SyncIndoor maps an Npc's
 * indoor activity string to a hand prop, a counter prop, a tilt and a body offset, then writes
 * them into the actor's extra and tag2 renderers. The activity timer t2 restarts whenever the
 * activity changes. The emitT countdown, shared with Chatter, throttles particle puffs. SyncAlly
 * either draws a mounted rider on its own or lets SyncEnemy draw the body and then adds the ring,
 * bar, label and ghost tint; AllyRecoil flags the ally nearest a shot.
 */
using System;
using Rogue;
using Rogue.Sim;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace Rogue.View
{
public partial class WorldView : MonoBehaviour
{
    void SyncIndoor(Actor a, Npc n, float time, float dt)
    {
        // A "CH:" prefix marks character art; ch is the name after the prefix and is null
        // otherwise.
        bool isChar = n.sprite.StartsWith("CH:");
        string ch = isChar ? n.sprite.Substring(3) : null;
        // Offsets each NPC's phase by its id, so id 2 runs 1.22 s ahead and neighbours doing the
        // same activity don't move in lockstep.
        float anim = time + n.id * 0.61f;
        // A facing x of exactly zero counts as right (+1).
        float dir = n.face.x >= 0 ? 1f : -1f;
        bool fwd = n.face.y > 0.5f;
        bool act = n.speed > 0f;
        bool sideFace = Mathf.Abs(n.face.x) > 0.5f && Mathf.Abs(n.face.y) < 0.6f;
        // Seated figures have mug and bubble heights lowered by 0.3.
        float sit = n.seated ? -0.3f : 0f;
        // The activity's hash is the step key: a new activity restarts t2 and clears emitT, so
        // timed sequences like pouring start from zero.
        int step = n.indoor.GetHashCode();
        if (a.lastStep != step)
        {
            a.lastStep = step;
            a.t2 = 0f;
            a.emitT = 0f;
        }
        else
            a.t2 += dt;
        // emitT counts down every frame; an emitting branch fires only once it reaches zero and
        // then re-arms it.
        a.emitT -= dt;
        float t = a.t2;

        string hand = null, holder = null;
        Vector2 hoff = default, toff = default;
        float htilt = 0f, heave = 0f;
        Vector2 bob = default;
        // By default the hand prop sorts one below the body when fwd and two above otherwise.
        int hand_order = a.sr.sortingOrder + (fwd ? -1 : 2);
        int holder_order = a.sr.sortingOrder + 2;

        if (act && isChar && Art.Char(ch, n.face, 0) == null)
        {
            // legacy 3-frame cycle for characters we don't have 8-way standing art for
            a.sr.sprite = Art.Char(ch, n.face, -1) ?? a.sr.sprite;
            // The ?? above keeps the current sprite when no fallback frame exists.
            heave = Mathf.Abs(Mathf.Sin(anim * 8f)) * 0.03f;
        }

        switch (n.indoor)
        {
        case "pour_beer": case "pour_rye":
        {
            bool beer = n.indoor == "pour_beer";
            // Beer pours for 2.6 s and rye for 1.3 s, both starting at t = 0.7.
            float pour = beer ? 2.6f : 1.3f;
            var glassOff = new Vector2(-0.3f, -0.41f);
            // Counter props sort from a point 1.6 below the feet, plus 3, so they layer with the
            // bar top rather than the body.
            int gOrder = Order(n.pos.y - 1.6f, 0) + 3;
            float fill = Mathf.Clamp01((t - 0.7f) / pour);
            // Beer glass frames follow fill: at t = 2.0 the fill is 1.3/2.6 = 0.5 and
            // (int)(0.5*3.99) = 1 gives in_pour_1. Using 3.99 keeps a full glass at frame 3.
            holder = beer ? "in_pour_" + Mathf.Min(3, (int)(fill * 3.99f)) : "in_glass";
            toff = glassOff; holder_order = gOrder;
            // The bottle stays until 0.35 s after the pour ends, long enough for its 0.3 s
            // fade-out.
            if (t < 0.7f + pour + 0.35f)
            {
                // bottle eases in, tilts while pouring, then eases away
                float show = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.6f))
                           * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.7f - pour) / 0.3f)));
                hand = "in_bottle";
                // As show rises to 1, the bottle drops 0.2 and tilts 125 degrees.
                hoff = new Vector2(0.03f, 0.44f - 0.2f * show);
                htilt = 125f * show;
                bob = new Vector2(0f, -0.03f * show);
                hand_order = a.sr.sortingOrder + 2;
                // Liquid drips only while the glass is filling, at most one every 0.03 s, drawn
                // just above the glass.
                if (t > 0.7f && fill < 1f && a.emitT <= 0f)
                {
                    a.emitT = 0.03f;
                    Puff(n.pos + new Vector2(-0.3f, 0f), "px", beer ? Beer : Rye,
                         0.14f, new Vector2(0, -1.2f), 1f, 1, gOrder + 1, 0f, 0f);
                }
            }
            break;
        }
        case "slide":
        {
            // Mug slides along the counter (+x), eased so it doesn't pop.
            float mv = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.3f) / 0.9f));
            holder = "in_mug";
            // The mug travels from x -0.3 to 1.25 between t = 0.3 and t = 1.2, then stays put.
            toff = new Vector2(Mathf.Lerp(-0.3f, 1.25f, mv), -0.41f);
            holder_order = Order(n.pos.y - 1.6f, 0) + 3;
            // sin(mv·π) peaks mid-slide, so the body leans most while the mug is moving.
            bob = new Vector2(0.03f * Mathf.Sin(mv * Mathf.PI), -0.02f * Mathf.Sin(mv * Mathf.PI));
            break;
        }
        case "scrub": case "wipe":
        {
            // Wiping works at counter height and sorts like the counter; scrubbing is higher and
            // sorts from 0.8 below.
            float sc = n.indoor == "wipe" ? -0.39f : -0.2f;
            hand = "in_cloth";
            // The vertical term runs at twice the horizontal rate, tracing a small loop.
            hoff = new Vector2(0.3f * Mathf.Sin(anim * 4.6f), sc + 0.04f * Mathf.Cos(anim * 9.2f));
            hand_order = Order(n.pos.y - (n.indoor == "wipe" ? 1.6f : 0.8f), 0) + 3;
            bob = new Vector2(0.02f * Mathf.Sin(anim * 4.6f), -0.03f);
            break;
        }
        case "reach":
            // Only the positive half of the sine lifts, giving a pause between reaches.
            heave = 0.02f * Mathf.Max(0f, Mathf.Sin(anim * 3.5f));
            break;
        case "tray":
            // The tray is shown only while the NPC is loaded.
            if (n.load)
            { hand = "in_tray"; hoff = new Vector2(fwd ? 0f : dir * (sideFace ? 0.2f : 0.16f), 0.56f + Mathf.Abs(Mathf.Sin(anim * 9f)) * 0.02f); }
            break;
        case "serve":
        {
            // lift rises 0 to 1 and back over 2.4 s, lowering the tray 0.2 at its peak.
            float lift = Mathf.Sin(Mathf.Clamp01(t / 2.4f) * Mathf.PI);
            hand = "in_tray"; hoff = new Vector2(0.12f, 0.56f - 0.2f * lift);
            hand_order = Order(n.pos.y - 1.4f, 0) + 3;
            bob = new Vector2(0f, -0.04f * lift);
            break;
        }
        case "mug":
            hand = "in_mug"; hoff = new Vector2(fwd ? 0.2f : dir * 0.2f, 0.46f + Mathf.Abs(Mathf.Sin(anim * 9f)) * 0.02f);
            break;
        case "drink": case "chatdrink":
        {
            // Each drink cycle lasts 6.5 s. dr ramps up over 4.9–5.2 and back down over 6.1–6.4,
            // so ph = 5.05 gives dr = 0.5.
            float ph = anim % 6.5f;
            float dr = ph > 4.9f
                ? Mathf.Clamp01((ph - 4.9f) / 0.3f) * (1 - Mathf.Clamp01((ph - 6.1f) / 0.3f))
                : 0f;
            var up = new Vector2(fwd ? 0.14f : dir * 0.1f, 1.02f + sit);
            Vector2 low; int low_order;
            // The resting mug spot and its sort order depend on pose: facing forward, seated
            // side-on, or otherwise.
            if (fwd && n.seated) { low = new Vector2(0.32f, 1.2f); low_order = Order(n.pos.y + 0.3f, 0) + 3; }
            else if (fwd)       { low = new Vector2(0.42f, 1.2f); low_order = Order(n.pos.y + 0.3f, 0) + 3; }
            else if (n.seated && sideFace) { low = new Vector2(dir * 0.66f, 0.5f); low_order = Order(n.pos.y - 0.5f, 0) + 3; }
            else                { low = new Vector2(dir * 0.22f, 0.5f + sit); low_order = a.sr.sortingOrder + 2; }
            hand = "in_mug";
            hoff = Vector2.Lerp(low, up, dr);
            htilt = (fwd ? 1f : -dir) * 38f * dr;
            // Once the mug is more than halfway raised it takes the near-body order; below that it
            // keeps the resting order.
            hand_order = dr > 0.5f ? a.sr.sortingOrder + (fwd ? -1 : 2) : low_order;
            bob = new Vector2(0f, 0.015f * dr);
            // While drinking, chat bubbles appear only when the mug is resting.
            if (n.indoor == "chatdrink" && dr <= 0f) Chatter(a, n, anim, sit);
            break;
        }
        case "chat":
            Chatter(a, n, anim, sit);
            // Talking heave runs only in the first 1.4 s of each 3.4 s window, the same window
            // Chatter uses.
            heave = Mathf.Sin(anim * 11f) * 0.012f * (anim % 3.4f < 1.4f ? 1f : 0f);
            break;
        case "sing":
            heave = 0.02f * Mathf.Sin(anim * 4.2f);
            if (a.emitT <= 0f)
            {
                // The integer Range(0, 2) yields 0 or 1. Notes float up every 0.5–0.9 s, with px
                // used when the note art is missing.
                a.emitT = UnityEngine.Random.Range(0.5f, 0.9f);
                string nm = "in_note_" + UnityEngine.Random.Range(0, 2);
                Puff(n.pos + new Vector2(UnityEngine.Random.Range(0.15f, 0.45f), 1.35f), Art.TryGet(nm) != null ? nm : "px",
                     new Color(1f, 0.93f, 0.75f, 0.95f), 1.2f,
                     new Vector2(UnityEngine.Random.Range(0.1f, 0.5f), 0.7f), 1f, 1, a.sr.sortingOrder + 3, 0f, 0f);
            }
            break;
        case "waltz":
            // Non-character sprites have no dance frames and are left untouched.
            if (!isChar) break;
            if (n.act)
            {
                // Steps through frames 0–7 at five frames per second, falling back to the standing
                // frame and then to the current sprite.
                a.sr.sprite = Art.Char(ch, n.face, (int)(anim * 5f) & 7) ?? Art.Char(ch, n.face, -1) ?? a.sr.sprite;
                heave = 0.025f * Mathf.Abs(Mathf.Sin(time * 2.7f));
            }
            else
                a.sr.sprite = Art.Char(ch, n.face, -1) ?? a.sr.sprite;
            break;
        case "write":
            bob = new Vector2(0f, -0.02f);
            heave = 0.008f * Mathf.Sin(anim * 7f);
            break;
        case "tend":
        {
            // Every 1.55 s the tool rotates through cloth, spoon and stethoscope; t = 3.2 gives
            // beat 2, the stethoscope.
            int beat = (int)(t / 1.55f) % 3;
            // cycle arcs 0 to 1 to 0 within each beat and drives the hand's dip.
            float cycle = Mathf.Sin(Mathf.Clamp01((t % 1.55f) / 1.55f) * Mathf.PI);
            hand = beat == 0 ? "in_cloth" : beat == 1 ? "in_spoon" : "in_steth";
            hoff = new Vector2(beat == 2 ? -0.02f : -0.34f, 0.08f - 0.3f * cycle);
            hand_order = Order(n.pos.y - 0.8f, 0) + 3;
            // baked tending pose when the character has one
            var clasp = isChar ? Art.TryGet("in_tend_" + ch + "_" + (cycle > 0.45f ? "1" : "0")) : null;
            if (clasp != null) { a.sr.sprite = clasp; bob = new Vector2(0f, -0.1f); }
            else bob = new Vector2(-0.03f, -0.16f - 0.1f * cycle);
            break;
        }
        case "fork":
        {
            float sp = Mathf.Sin(anim * 3.2f);
            hand = "ch_fork"; hoff = new Vector2(dir * 0.12f, 0.5f + 0.1f * sp);
            // The fork tilts 112 degrees at the bottom of the swing and 38 at the top, mirrored by
            // dir.
            htilt = -dir * Mathf.Lerp(112f, 38f, (sp + 1f) * 0.5f);
            heave = Mathf.Max(0f, sp) * 0.03f;
            hand_order = a.sr.sortingOrder + 2;
            // Near the top of a swing it throws four straw bits, then waits at least 0.9 s.
            if (sp > 0.85f && a.emitT <= 0f)
            {
                a.emitT = 0.9f;
                for (int k = 0; k < 4; k++) Puff(n.pos + new Vector2(dir * 0.9f, 1.1f), "px", Straw,
                    UnityEngine.Random.Range(0.5f, 0.8f), new Vector2(dir * UnityEngine.Random.Range(0.3f, 1.4f), UnityEngine.Random.Range(0.6f, 1.6f)),
                    1f, 1, a.sr.sortingOrder + 2, 0f, 6f);
            }
            break;
        }
        case "pump":
        {
            float pm = Mathf.Sin(anim * 6f);
            heave = 0.03f * pm;
            bob = new Vector2(dir * 0.03f, 0f);
            hand = "ch_bucket"; hoff = new Vector2(dir * 0.5f, 0.02f);
            hand_order = a.sr.sortingOrder + 2;
            // Water drips from the bucket on the upper part of each pump stroke, at most every
            // 0.12 s.
            if (pm > 0.6f && a.emitT <= 0f)
            {
                a.emitT = 0.12f;
                Puff(n.pos + new Vector2(dir * 0.62f, 0.62f), "px", Water, 0.3f,
                     new Vector2(0, -1.6f), 1f, 1, a.sr.sortingOrder + 3, 0f, 0f);
            }
            break;
        }
        case "water":
        {
            // A single 2.4 s arc raises the bucket and tips it to -75 degrees; water pours while
            // arc is above 0.7.
            float arc = Mathf.Sin(Mathf.Clamp01(t / 2.4f) * Mathf.PI);
            hand = "ch_bucket"; hoff = new Vector2(0.3f, 0.5f + 0.25f * arc); htilt = -75f * arc;
            hand_order = a.sr.sortingOrder + 1;
            if (arc > 0.7f && a.emitT <= 0f)
            {
                a.emitT = 0.08f;
                Puff(n.pos + new Vector2(0.5f, 0.7f), "px", Water, 0.3f,
                     new Vector2(0.3f, -1.2f), 1f, 1, a.sr.sortingOrder + 2, 0f, 0f);
            }
            break;
        }
        case "carry":
            if (n.load)
            { hand = "ch_bucket"; hoff = new Vector2(fwd ? 0.22f : dir * 0.22f, 0.26f + Mathf.Abs(Mathf.Sin(anim * 9f)) * 0.03f); }
            break;
        }

        if (heave != 0f || bob != default)
        {
            var lt = a.sr.transform;
            // The offset is added to the sprite's current local position, not assigned.
            lt.localPosition += new Vector3(bob.x, bob.y + heave, 0f);
        }

        var tg = a.tag2;
        var tgS = holder != null ? Art.TryGet(holder) : null;
        // tag2 is disabled whenever there is no holder or its art is missing, which hides last
        // frame's prop.
        tg.enabled = tgS != null;
        if (tgS != null)
        {
            tg.sprite = tgS; tg.color = Color.white; tg.flipX = tg.flipY = false;
            tg.sharedMaterial = Art.SpriteMat; tg.drawMode = SpriteDrawMode.Simple;
            tg.transform.position = n.pos + toff;
            tg.transform.rotation = Quaternion.identity;
            tg.transform.localScale = Vector3.one;
            tg.sortingOrder = holder_order;
        }

        var h = a.extra;
        var hS = hand != null ? Art.TryGet(hand) : null;
        h.enabled = hS != null;
        // With no hand prop, extra stays hidden and nothing else needs setting.
        if (hS == null) return;
        h.sprite = hS; h.color = Color.white; h.flipX = h.flipY = false;
        h.sharedMaterial = Art.SpriteMat;
        h.transform.position = n.pos + hoff;
        h.transform.rotation = Quaternion.Euler(0, 0, htilt);
        h.transform.localScale = Vector3.one;
        h.sortingOrder = hand_order;
    }

    /// <summary>
    /// Bubbles only appear in the first 1.4 s of each 3.4 s window, at most one per 0.55 s, on the
    /// side the NPC faces.
    /// </summary>
    void Chatter(Actor a, Npc n, float t, float sit)
    {
        if (a.emitT > 0f || t % 3.4f > 1.4f) return;
        a.emitT = 0.55f;
        Puff(n.pos + new Vector2(n.face.x >= 0 ? 0.3f : -0.3f, 1.5f + sit),
             Art.TryGet("in_chat") != null ? "in_chat" : "px",   // baked bubble; falls back when the file is absent
             new Color(1f, 0.97f, 0.9f, 0.9f), 0.5f, new Vector2(0f, 0.25f),
             1f, 1f, a.sr.sortingOrder + 3, 0f, 0f);
    }

    /// <summary>
    /// Creates a child renderer that sorts by pivot and starts disabled until a caller assigns a
    /// sprite.
    /// </summary>
    SpriteRenderer ItemSr(string name)
    {
        var sr = new GameObject(name).AddComponent<SpriteRenderer>();
        sr.transform.SetParent(transform, false);
        sr.sharedMaterial = Art.SpriteMat;
        sr.spriteSortPoint = SpriteSortPoint.Pivot;
        sr.enabled = false;
        return sr;
    }

    // ---------- Allies ----------

    void SyncAlly(Ally al, float time, float dt)
    {
        // Mounted allies show only the galloping horse-and-rider sprite, drawn 0.4 below the
        // position; the id offset desyncs riders.
        if (al.mounted)
        {
            // no nameplate / shield ring / bar on a rider — just the rider below
            var ra = Get(al.id);
            ra.go.transform.position = al.pos + Vector2.down * 0.4f;
            ra.sr.enabled = true;
            ra.sr.sprite = Art.Seq("horse_ride", 15)[Art.Gallop(time + al.id * 0.07f, 30f)];
            ra.sr.flipX = al.facing < 0;
            ra.sr.color = Color.white;
            ra.sr.sortingOrder = Order(al.pos.y - 0.4f, 0);
            ra.extra.enabled = false;
            ra.bar.enabled = false; ra.barFill.enabled = false;
            ra.glow.enabled = false; ra.line.enabled = false;
            if (ra.label != null) ra.label.gameObject.SetActive(false);
            Shadow(ra, al.pos + Vector2.down * 0.4f, 2.2f, 0f);
            ra.emitT -= dt;
            // A sqrMagnitude above 1 means speed above 1. Dust is kicked backwards every 0.04 s.
            if (ra.emitT <= 0f && al.vel.sqrMagnitude > 1f)
            {
                ra.emitT = 0.04f;
                Dust(al.pos + new Vector2(-0.6f * al.facing, -0.4f), 1, 1.2f, new Vector2(-al.facing, 0) * 2f);
            }
            return;
        }
        // SyncEnemy draws the base body first; everything below adjusts or overlays it.
        SyncEnemy(al, time, dt);
        var a = Get(al.id);
        if (al.down)
        {
            var cs = al.def.sprite.StartsWith("CH:") ? al.def.sprite.Substring(3) : null;
            // Characters with death art freeze on their last death frame; others keep their
            // sprite, and both get a grey tint.
            int dc = cs != null ? Art.DeathCount(cs) : 0;
            var ds = dc > 0 ? Art.CharDeath(cs, new Vector2(al.facing, 0f), dc - 1) : null;
            if (ds != null) a.sr.sprite = ds;
            a.sr.color = new Color(0.82f, 0.8f, 0.78f);
            a.extra.enabled = false; a.bar.enabled = false; a.barFill.enabled = false;
            a.glow.enabled = false; a.line.enabled = false;
            if (a.label != null) a.label.gameObject.SetActive(false);
            return;
        }
        // The nameplate math needs sprite bounds, so invisible or spriteless allies get no
        // overlays.
        if (!a.sr.enabled || a.sr.sprite == null) return;

        var def = al.def;
        // nameplate sits a fixed gap above the head, wherever the feet are
        float top = al.pos.y + a.sr.transform.localPosition.y + a.sr.sprite.bounds.max.y
                  * Mathf.Abs(a.sr.transform.localScale.y) + 0.14f;

        // shield marker: ghosts get a pale icy ring, ally beasts a green one
        var tint = al.ghost ? new Color(0.7f, 0.9f, 1f, 0.55f)
                 : al.kind == "beast" ? new Color(0.6f, 1f, 0.5f, 0.55f)
                 : new Color(1f, 0.85f, 0.4f, 0.6f);
        a.glow.enabled = true;
        a.glow.sprite = Art.Get("fx_ring");
        a.glow.sharedMaterial = Art.SpriteMat;
        // Ring pulses ±0.08 around 1.25 and grows with radius above 0.3; radius 0.45 scales it by
        // 1.5.
        float glowR = (1.25f + 0.08f * Mathf.Sin(time * 4f + al.id)) * Mathf.Max(1f, def.radius / 0.3f);
        a.glow.transform.position = al.pos;
        a.glow.transform.rotation = Quaternion.identity;
        // The ring is squashed to 0.6 height so it reads as a ground ellipse.
        a.glow.transform.localScale = new Vector3(glowR, glowR * 0.6f, 1f);
        a.glow.color = tint;
        a.glow.sortingOrder = GroundFx;

        // health: mortals have a real hp bar; deputies show life over 10, ghosts over 5
        float f = al.mortal ? al.hp / al.maxHp :
                  al.kind == "deputy" ? al.life / 10f :
                  al.ghost ? al.life / 5f : -1f;
        if (f >= 0f)
        {
            f = Mathf.Clamp01(f);
            a.bar.enabled = true;
            a.bar.sprite = Art.White;
            a.bar.color = new Color(0.07f, 0.04f, 0.03f, 0.92f);
            a.bar.transform.position = new Vector3(al.pos.x, top, 0f);
            a.bar.transform.localScale = new Vector3(0.8425f, 0.1625f, 1f);
            // Fixed high orders 18400–18402 keep the bar, fill and label stacked above the world
            // in that order.
            a.bar.sortingOrder = 18400;
            a.barFill.enabled = f > 0f;
            a.barFill.sprite = Art.White;
            a.barFill.color = al.mortal ? new Color(0.45f, 0.7f, 1f) : new Color(1f, 0.82f, 0.35f);
            // The fill is left-anchored: its centre sits half its width right of x-0.39, so f =
            // 0.5 gives width 0.39 centred at x-0.195.
            a.barFill.transform.position = new Vector3(al.pos.x - 0.39f + 0.78f * f * 0.5f, top, 0f);
            a.barFill.transform.localScale = new Vector3(0.78f * f, 0.1f, 1f);
            a.barFill.sortingOrder = 18401;
        }
        else { a.bar.enabled = false; a.barFill.enabled = false; }

        // Ghosts and untitled allies get no nameplate.
        bool lab = !string.IsNullOrEmpty(al.title) && !al.ghost;
        a.label.gameObject.SetActive(lab);
        if (lab)
        {
            a.label.text = Loc.T(al.title);
            a.label.characterSize = 0.058f;
            a.label.color = new Color(1f, 0.9f, 0.62f);
            a.label.anchor = TextAnchor.MiddleCenter;
            a.label.alignment = TextAlignment.Center;
            // The label sits higher when a bar occupies the space above the head.
            a.label.transform.position = new Vector3(al.pos.x, top + (f >= 0 ? 0.26f : 0.1f), 0f);
            a.label.GetComponent<MeshRenderer>().sortingOrder = 18402;
        }

        if (al.ghost)
        {
            // ghosts fade into a pale spirit
            a.sr.color = new Color(0.72f, 0.9f, 1f, 0.5f + 0.1f * Mathf.Sin(time * 5f + al.id));
            a.extra.color = new Color(0.72f, 0.9f, 1f, 0.55f);
            a.shadow.enabled = false;
            SetFlash(a, 0.45f, new Color(0.8f, 0.95f, 1f));
            // A chance of dt·7 per frame yields about seven wisps a second regardless of frame
            // rate.
            if (UnityEngine.Random.value < dt * 7f)
                Puff(al.pos + Vector2.up * UnityEngine.Random.Range(0.2f, 1.2f) + Vector2.right * UnityEngine.Random.Range(-0.3f, 0.3f),
                     "px", new Color(0.75f, 0.92f, 1f, 0.8f), 0.7f, Vector2.up * 0.8f, 0.8f, 0.2f,
                     Order(al.pos.y, 3), 0f, 0f);
        }
        else a.extra.color = Color.white;
    }

    // Nearest ally to a gunshot point recoils.
    void AllyRecoil(Vector2 at)
    {
        // Squared distances avoid a square root; only torsos strictly within 2.5 units qualify,
        // and the first ally wins a tie.
        const float HitArea = 2.5f * 2.5f;
        Ally best = null;
        float bd = HitArea;
        foreach (var al in w.allies)
        {
            float d = (World.Torso(al, al.def.scale) - at).sqrMagnitude;
            if (d < bd) { bd = d; best = al; }
        }
        // Recoil is set only when the ally has an actor in the actors map.
        if (best != null && actors.TryGetValue(best.id, out var a)) a.recoil = 1f;
    }
}
}
