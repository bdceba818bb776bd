using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
namespace Rogue.View
{
    public partial class WorldView : MonoBehaviour
    {
        /// <summary>Spawn a one-shot effect and animate it (sequence frames, tween, velocity, despawn).
        /// Objects are pooled - the same Fx object (and its GameObject/SpriteRenderer) is reused, so a big
        /// chase doesn't churn the GC.</summary>
        private Fx NewFx(Vector2 pos, Sprite s, float life, int order, bool additive = false)
        {
            // A pooled Fx keeps any TextMesh child a previous FloatText gave it, which is why line
            // 36 hides it again.
            var f = fxPool.Count > 0 ? fxPool.Pop() : null;
            if (f == null)
            {
                f = new Fx { go = new GameObject("Fx") };
                f.go.transform.SetParent(fxRoot, false);
                f.sr = f.go.AddComponent<SpriteRenderer>();
                f.sr.spriteSortPoint = SpriteSortPoint.Pivot;
            }
            f.go.SetActive(true);
            // Every field the update loop or callbacks read is reset below, so no earlier use
            // leaks motion, tint, frames or a done callback into this one.
            if (f.tm != null) f.tm.gameObject.SetActive(false);
            f.sr.enabled = true;
            f.sr.sprite = s; f.sr.sortingOrder = order; f.sr.flipX = false; f.sr.flipY = false;
            f.sr.sharedMaterial = additive ? Art.AddMat : Art.SpriteMat;
            f.pos = pos; f.go.transform.position = pos; f.go.transform.rotation = Quaternion.identity;
            f.go.transform.localScale = Vector3.one;
            f.t = 0; f.life = life; f.spin = 0f; f.grav = 0f; f.vel = Vector3.zero;
            f.s0 = 1f; f.s1 = 1f; f.stretch = Vector2.one; f.hop = 0f; f.hopFreq = 6f; f.sway = 0f; f.swayFreq = 3f;
            f.bounce = false; f.floorY = 0f;
            f.c0 = Color.white; f.c1 = Color.white; f.frames = null; f.done = null;
            fxs.Add(f);
            return f;
        }
        private void UpdateFx(float dt)
        {
            // The loop runs backwards so that RemoveAt(i) doesn't shift the entries still to be
            // visited.
            for (int i = fxs.Count - 1; i >= 0; i--)
            {
                var f = fxs[i];
                f.t += dt;
                // u is the 0..1 progress that drives every tween below. A life of zero or less
                // gives u >= 1 (or NaN for 0/0), so such an effect is retired on its first update.
                float u = f.t / f.life;
                if (u >= 1f)
                {
                    // done runs before the object goes back to the pool. It still sees this
                    // frame's pos, and it may spawn new Fx itself (a decal, dust or blood).
                    // Anything it pushes onto fxs is appended past index i, so this backwards loop
                    // won't visit it this frame.
                    f.done?.Invoke(f); // bloodstain, gore scatter, land dust, death -> decal...
                    f.go.SetActive(false);
                    fxPool.Push(f);
                    fxs.RemoveAt(i);
                    continue;
                }
                f.vel.y -= f.grav * dt;
                f.pos += f.vel * dt;
                // The bounce only fires while falling through floorY. Each hit keeps 45% of the
                // vertical speed, 60% of the horizontal and half the spin. For example, a vel.y of
                // -4 becomes 1.8.
                if (f.bounce && f.pos.y < f.floorY && f.vel.y < 0f)
                {
                    f.pos.y = f.floorY; // floor bounce (gore obeys the same floor as the corpse it came from)
                    f.vel.y *= -0.45f; f.vel.x *= 0.6f; f.spin *= 0.5f;
                }
                var p = f.pos;
                // Hop and sway only offset the drawn position. f.pos, which the physics and done
                // callbacks use, stays unshaken.
                if (f.hop > 0f) p.y += Mathf.Abs(Mathf.Sin(f.t * f.hopFreq)) * f.hop;
                if (f.sway > 0f) p.x += Mathf.Sin(f.t * f.swayFreq) * f.sway;
                f.go.transform.position = p;
                if (f.spin != 0f) f.go.transform.Rotate(0, 0, f.spin * dt);
                float s = Mathf.Lerp(f.s0, f.s1, u);
                f.go.transform.localScale = new Vector3(s * f.stretch.x, s * f.stretch.y, 1);
                var col = Color.Lerp(f.c0, f.c1, u);
                // Text effects hide their sprite, so the colour tween goes to the TextMesh instead
                // of the SpriteRenderer.
                if (f.tm != null && f.tm.gameObject.activeSelf) f.tm.color = col; else f.sr.color = col;
                // The frame index is clamped so that u values just under 1 never read past the
                // last frame. For example, with 6 frames and u = 0.99 the index is 5.
                if (f.frames != null) f.sr.sprite = f.frames[Mathf.Min(f.frames.Length - 1, (int)(u * f.frames.Length))];
            }
        }
        // ---- one-shot effects (all inc. vel gravity, sequence playback, tween, rotation) --------------
        public void Puff(Vector2 p, string sprite, Color c, float life, Vector2 vel, float s0 = 1, float s1 = 1,
            int order = 22000, float spin = 0f, float grav = 0f)
        {
            var f = NewFx(p, Art.Get(sprite), life, order);
            f.c0 = c; f.c1 = new Color(c.r, c.g, c.b, 0); f.vel = vel; f.s0 = s0; f.s1 = s1; f.spin = spin; f.grav = grav;
        }
        /// <summary>Additive radial flash (muzzle, explosion, heal, level-up). Additive effects are kept dim on
        /// purpose: in a pitch-dark dungeon you should be able to spot a glowing thing across the room without
        /// the screen whiting out. `size` is the sprite diameter in world units.</summary>
        private void Flash(Vector2 p, float size, Color c, float life, int order = 23800)
        {
            var f = NewFx(p, Art.Glow, life, order, true);
            // Also light the room briefly around the flash.
            LightFlash(p, size * 1.6f, new Color(c.r, c.g, c.b, 1f) * Mathf.Min(1f, c.a * 1.2f),
                Mathf.Max(0.12f, life * 1.5f));
            // The room light above is computed from the caller's alpha before the dark-biome
            // dimming, so only the sprite itself is dimmed.
            if (DarkBiome) c.a *= 0.45f;
            // The flash sprite grows from 0.4 to 0.55 of size. For example, a size of 5 goes from
            // a scale of 2 to 2.75.
            f.c0 = c; f.c1 = new Color(c.r, c.g, c.b, 0); f.s0 = size * 0.4f; f.s1 = size * 0.55f;
        }
        /// <summary>Play a static named effect sequence (fx_<key>_0..n-1) over its life, frame by frame. False if missing (caller falls back).</summary>
        private bool Play(Vector2 p, string prefix, int frames, float life, int order, int scale = 1, float rot = 0f, bool flipX = false)
        {
            var seq = Art.SeqOpt(prefix, frames);
            if (seq == null) return false;
            var f = NewFx(p, seq[0], life, order);
            f.frames = seq; f.s0 = f.s1 = scale; f.sr.flipX = flipX;
            if (rot != 0f) f.go.transform.rotation = Quaternion.Euler(0, 0, rot);
            return true;
        }
        /// <summary>Kick up a few dust motes at `p` (landing, melee, sprint, impacts) - a short sequence if
        /// the dust set is present, else the soft single puff. `size` scales them; `drift` pushes them.</summary>
        private void Dust(Vector2 p, int n, float size, Vector2 drift = default)
        {
            var seq = Art.SeqOpt(size > 0.9f ? "fx_dust_m" : "fx_dust_s", 6);
            // bits is the integer scale for the sequence sprites. It is also passed to the landing
            // ring.
            int bits = size > 1.8f ? 2 : 1;                                    // silhouette px per cell (the 12x art's grain)
            // The count is halved, rounding up, with at least one puff. For example, n = 3 gives 2
            // and n = 1 gives 1.
            n = Mathf.Max(1, (n + 1) / 2);                                     // half as many bigger puffs
            for (int i = 0; i < n; i++)
            {
                var v = drift * 0.6f + UnityEngine.Random.insideUnitCircle * (0.3f + size * 0.5f) + Vector2.up * 0.25f;
                var pos = p + UnityEngine.Random.insideUnitCircle * 0.15f * size;
                if (seq != null)
                {
                    var f = NewFx(pos, seq[0], UnityEngine.Random.Range(0.32f, 0.5f), Order(p.y, -2));
                    f.frames = seq; f.vel = v; f.s0 = f.s1 = bits; f.sr.flipX = UnityEngine.Random.value < 0.5f;
                    f.c0 = f.c1 = new Color(1, 1, 1, 0.9f);
                }
                else Puff(pos, "fx_dust", new Color(0.92f, 0.85f, 0.7f, 0.7f),
                    UnityEngine.Random.Range(0.3f, 0.55f), v, 0.5f * size, 1.3f * size, Order(p.y, -2));
            }
            // Because n was halved above, this ring needs a requested n of 7 or more.
            if (n >= 4) Play(p, "fx_land", 6, 0.38f, GroundFx, bits); // a big landing gets a small dust ring too
        }
        private void Ghost(SpriteRenderer src, Color c, float life)
        {
            // One order below the source, so the afterimage draws behind it.
            var f = NewFx((Vector2)src.transform.position, src.sprite, life, src.sortingOrder - 1);
            f.go.transform.rotation = src.transform.rotation;
            // lossyScale carries the source's world scale and any flip baked into it.
            f.stretch = new Vector2(src.transform.lossyScale.x, src.transform.lossyScale.y);
            f.sr.flipX = src.flipX; f.c0 = c; f.c1 = new Color(c.r, c.g, c.b, 0);
        }
        private void Leaf(Vector2 p)
        {
            for (int i = 0; i < 3; i++)
            {
                var f = NewFx(p + UnityEngine.Random.insideUnitCircle * 0.3f, Art.Get("fx_leaf_" + UnityEngine.Random.Range(0, 3)),
                    UnityEngine.Random.Range(0.8f, 1.4f), Order(p.y, 4));
                f.vel = new Vector3(UnityEngine.Random.Range(-0.8f, 0.8f), UnityEngine.Random.Range(0.2f, 1.2f), 0);
                f.grav = 1.5f; f.spin = UnityEngine.Random.Range(-300, 300); f.sway = 0.15f; f.swayFreq = UnityEngine.Random.Range(4, 8);
                f.c1 = new Color(1, 1, 1, 0);
            }
        }
        /// <summary>Floating number/word above a world position. `size` scales the text (purely
        /// presentational), `rise` is how fast it floats up, `pop` makes it start big and settle.</summary>
        public void FloatText(Vector2 p, string text, Color c, float size = 1f, float life = 1f, float rise = 1f, bool pop = false)
        {
            var f = NewFx(p, null, life, 27000);
            f.sr.enabled = false;
            if (f.tm == null)
            {
                var o = new GameObject("T"); o.transform.SetParent(f.go.transform, false);
                f.tm = o.AddComponent<TextMesh>();
                f.tm.font = Art.Body; f.tm.fontSize = 64; f.tm.anchor = TextAnchor.MiddleCenter;
                var m = o.GetComponent<MeshRenderer>(); m.sharedMaterial = Art.Body.material; m.sortingOrder = 27000;
            }
            f.tm.gameObject.SetActive(true);
            f.tm.text = Loc.T(text);
            f.tm.characterSize = 0.06f * size; f.tm.color = c;
            f.c0 = c; f.c1 = new Color(c.r, c.g, c.b, 0); f.vel = new Vector3(0, rise, 0);
            if (pop) { f.s0 = 1.5f; f.s1 = 0.9f; f.vel = new Vector3(UnityEngine.Random.Range(-0.6f, 0.6f), rise + 1.2f, 0); f.grav = 5f; }
        }
        // ---- world decals (pooled, capped) and the effects built on them --------------------------------
        /// <summary>Stamp a flat sprite on the floor, pooled at a fixed cap (`decalNext` round-robin).
        /// Decals live under `decalRoot`.</summary>
        private SpriteRenderer AddDecal(Sprite s, Vector2 pos, float rot, Color c, int order, bool flipX = false, float scale = 1f)
        {
            SpriteRenderer d;
            // Decals are created one at a time until MaxDecals exist, and none is ever destroyed
            // here.
            if (decals.Count < MaxDecals)
            {
                var o = new GameObject("Decal"); o.transform.SetParent(decalRoot, false);
                d = o.AddComponent<SpriteRenderer>(); d.sharedMaterial = Art.SpriteMat; d.spriteSortPoint = SpriteSortPoint.Pivot;
                decals.Add(d);
            }
            else { d = decals[decalNext]; decalNext = (decalNext + 1) % MaxDecals; }
            d.enabled = true; d.sprite = s; d.color = c; d.sortingOrder = order; d.flipX = flipX;
            d.transform.position = pos; d.transform.rotation = Quaternion.Euler(0, 0, rot); d.transform.localScale = new Vector3(scale, scale, 1);
            return d;
        }
        /// <summary>A fresh bloodstain sprite at `p` (several variants, flipped, rotated).</summary>
        private void Blood(Vector2 p, float scale = 1f)
        {
            var s = Art.TryGet("dc_blood_" + UnityEngine.Random.Range(0, 8)) ?? Art.Get("dc_blood_" + UnityEngine.Random.Range(0, 3));
            AddDecal(s, p + UnityEngine.Random.insideUnitCircle * 0.15f, UnityEngine.Random.Range(0, 4) * 90,
                new Color(1, 1, 1, 0.85f), DecalOrder, UnityEngine.Random.value < 0.5f, scale);
        }
        /// <summary>Eject a brass/shell and let it tumble to rest with a spinning-florets style bounce.</summary>
        private void Casing(Vector2 p, Vector2 aim, bool shell = false)
        {
            var seq = Art.SeqOpt(shell ? "fx_shell" : "fx_casing", 4);
            var f = NewFx(p, seq != null ? seq[0] : Art.Get("fx_casing"), 0.55f, Order(p.y - 0.5f, 2));
            // The side vector is a perpendicular to aim, mirrored by the sign of aim.x so it
            // always points the same screen way relative to the facing.
            var side = new Vector2(-aim.y, aim.x) * (aim.x >= 0 ? 1 : -1); // right of the Q facing
            f.vel = (Vector3)(-aim * UnityEngine.Random.Range(0.5f, 1.5f) + side * UnityEngine.Random.Range(0.5f, 1.5f)) + Vector3.up * UnityEngine.Random.Range(2.5f, 4f);
            f.grav = 16f; f.bounce = true; f.floorY = p.y - 0.45f;
            if (seq != null)
                f.frames = new Sprite[] { seq[0], seq[1], seq[2], seq[3], seq[0], seq[1], seq[2], seq[3], seq[0] };
            else f.spin = UnityEngine.Random.Range(500, 1100);
            var rest = seq != null ? seq[UnityEngine.Random.Range(0, 4)] : Art.Get("fx_casing");
            // The resting sprite is chosen now, so the decal matches whatever variant was rolled
            // for this casing.
            f.done = (x => AddDecal(rest, x.pos, seq != null ? 0 : UnityEngine.Random.Range(0, 360),
                new Color(0.85f, 0.8f, 0.7f), DecalOrder + 5, UnityEngine.Random.value < 0.5f));
        }
        /// <summary>Bits of flesh/bone/armour: fly out, bounce off the corpse's floor, and come to rest as a
        /// scatter (their sprite is re-used in a darker tint). Scatter stops at the drawn floor too.</summary>
        private void Debris(Vector2 p, string sprite, Color c, int n, float speed = 4f)
        {
            for (int i = 0; i < n; i++)
            {
                var f = NewFx(p + Vector2.up * 0.3f, Art.Get(sprite), UnityEngine.Random.Range(0.5f, 0.8f), Order(p.y, 3));
                f.vel = (Vector3)(UnityEngine.Random.insideUnitCircle * speed) + Vector3.up * UnityEngine.Random.Range(2f, 4f);
                f.grav = 14f; f.spin = UnityEngine.Random.Range(-900, 900);
                // Each bit gets its own floor, up to 0.5 below or 0.3 above the hit point, so the
                // landed scatter spreads vertically.
                f.bounce = true; f.floorY = p.y + UnityEngine.Random.Range(-0.5f, 0.3f);
                f.c0 = f.c1 = c;
                // The string is copied into a local for each loop pass, so the closure captures
                // that copy.
                var spr = sprite;
                f.done = (x => AddDecal(Art.Get(spr), x.pos, UnityEngine.Random.Range(0, 360),
                    new Color(c.r * 0.8f, c.g * 0.8f, c.b * 0.8f), DecalOrder + 4, false));
            }
        }
        /// <summary>Blast: bright flash, smoke and embers rising and drifting with the wind, a scorch decal on the floor.</summary>
        private void Explosion(Vector2 p, float radius)
        {
            // The scale is the radius in steps of 1.1, at least 1. For example, a radius of 2.5
            // gives 2.
            int scl = Mathf.Max(1, Mathf.RoundToInt(radius / 1.1f));              // chunky pixel steps
            if (!Play(p, "fx_boom", 10, 0.62f, 23000, scl))
            {
                var f = NewFx(p, Art.Get("fx_explosion_0"), 0.5f, 23000);
                f.frames = Art.Seq("fx_explosion", 6); f.s0 = f.s1 = scl;
            }
            Flash(p, radius * 5f, new Color(1f, 0.75f, 0.35f, 0.95f), 0.28f, 23800);
            if (!Play(p, "fx_shock", 6, 0.34f, GroundFx, scl))
            {
                var rf = NewFx(p, Art.Get("fx_ring"), 0.32f, GroundFx);
                rf.c0 = new Color(1f, 0.9f, 0.7f, 0.8f); rf.c1 = new Color(1f, 0.9f, 0.7f, 0); rf.s0 = 0.5f; rf.s1 = radius * 2.4f;
                rf.stretch = new Vector2(1f, 0.7f);                             // a squashed ring on the ground
            }
            var smoke = Art.SeqOpt("fx_smoke", 6);
            for (int i = 0; i < 6; i++)
            {
                var off = p + UnityEngine.Random.insideUnitCircle * radius * 0.45f;
                var drift = UnityEngine.Random.insideUnitCircle * 0.9f + Vector2.up * 1.3f;
                if (smoke != null)
                {
                    var f = NewFx(off, smoke[0], UnityEngine.Random.Range(0.8f, 1.3f), 22500);
                    f.frames = smoke; f.vel = drift; f.s0 = f.s1 = 2; f.c0 = f.c1 = new Color(0.45f, 0.4f, 0.38f, 0.85f);
                }
                else Puff(off, "fx_smoke", new Color(0.3f, 0.26f, 0.24f, 0.7f), UnityEngine.Random.Range(0.8f, 1.5f), drift, 1f, 2.5f, 22500);
            }
            var emb = Art.SeqOpt("fx_ember", 3);
            for (int i = 0; i < 12; i++)
            {
                var v = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(4f, 10f);
                if (emb != null)
                {
                    var f = NewFx(p, emb[0], UnityEngine.Random.Range(0.4f, 0.8f), 23500);
                    f.frames = emb; f.vel = v; f.grav = 8f;
                }
                else Puff(p, "px", new Color(1f, 0.7f, 0.3f), UnityEngine.Random.Range(0.35f, 0.7f), v, 0.7f, 0.2f, 23500, 0, 8f);
            }
            // The scorch decal scale is the radius in steps of 1.4, at least 1.
            AddDecal(Art.TryGet("dc_scorch_" + UnityEngine.Random.Range(0, 3)) ?? Art.Get("dc_scorch"), p, 0f, new Color(1, 1, 1, 0.9f),
                DecalOrder - 1, UnityEngine.Random.value < 0.5f, Mathf.Max(1, Mathf.RoundToInt(radius / 1.4f)));
        }
        /// <summary>Fade out the corpse decals inside the box centred on `c` (half-extents `half`) with a puff
        /// of dust, and stop falling corpses there from leaving a mark when they land.</summary>
        private void VanishCorpses(Vector2 c, Vector2 half)
        {
            // Corpse body decals are recognised only by their sorting order, DecalOrder + 10. Any
            // other decal stamped at that order would also be vanished here.
            foreach (var d in decals)
                if (d.enabled && d.sortingOrder == DecalOrder + 10)
                {
                    var dp = (Vector2)d.transform.position;
                    if (Mathf.Abs(dp.x - c.x) > half.x || Mathf.Abs(dp.y - c.y) > half.y) continue;
                    var f = NewFx(dp, d.sprite, 0.9f, d.sortingOrder);
                    f.c0 = d.color; f.c1 = new Color(d.color.r, d.color.g, d.color.b, 0);
                    f.sr.flipX = d.flipX; f.stretch = (Vector2)d.transform.localScale; f.go.transform.rotation = d.transform.rotation;
                    Dust(dp, 2, 0.9f, Vector2.up * 0.4f);
                    // Disabling the decal leaves it in the pool. AddDecal will reuse it when the
                    // round-robin reaches it.
                    d.enabled = false;
                }
            // Marks only in-flight corpse falls, picked out as effects that have both frames and a
            // landing callback. Clearing done stops the body decal, blood and thud on landing, and
            // setting c1 to clear alpha fades the falling sprite out instead. The box test here is
            // strict while the decal test above is inclusive, so a corpse exactly on the edge is
            // caught by one and not the other.
            foreach (var f in fxs)
                if (f.done != null && f.frames != null
                    && Mathf.Abs(f.pos.x - c.x) < half.x && Mathf.Abs(f.pos.y - c.y) < half.y)
                { f.done = null; f.c1 = new Color(f.c0.r, f.c0.g, f.c0.b, 0); }
        }
        /// <summary>A monster dies: people with a fall sequence sprawl over its frames; everything else is
        /// tossed up and back and lands on its tile's floor. Either way it leaves a bloodstain, a darkened body
        /// on the floor, a puff of dust and a thud. A boss goes down twice as big.</summary>
        private void Corpse(Vector2 p, string spriteKey, Vector2 dir, uint tint, int kind)
        {
            bool person = spriteKey.StartsWith("CH:");
            // A near-zero direction would leave the side undefined, so a random left or right is
            // picked instead.
            if (dir.sqrMagnitude < 0.01f) dir = UnityEngine.Random.value < 0.5f ? Vector2.right : Vector2.left;
            float side = dir.x >= 0 ? 1f : -1f;
            int scale = kind == 1 ? 2 : 1;                  // a boss goes down twice as big
            float lift = kind == 2 ? 0.9f : 0f;             // a dragon's body is a glide pose: drop it first
            var c = Art.C(tint); var dark = new Color(c.r * 0.74f, c.g * 0.7f, c.b * 0.68f, 1f);
            // groundY is captured before the lift, so a dragon's raised glide pose still lands on
            // its tile.
            float groundY = p.y;                            // the tile's floor; anything that falls past lands here
            string d = person ? spriteKey.Substring(3) : null;
            int fallN = person ? Art.DeathCount(d) : 0;
            if (fallN > 0)                                  // sprawl over real sprites: up, over, and down
            {
                var frames = new Sprite[fallN];
                for (int k = 0; k < fallN; k++) frames[k] = Art.CharDeath(d, -dir, k);
                // Longer fall sequences get more time, 0.68 s against 0.5 s, so the frames don't
                // flash past.
                var f = NewFx(p, frames[0], fallN > 5 ? 0.68f : 0.5f, Order(p.y, 0));
                f.frames = frames; f.c0 = f.c1 = c; f.stretch = new Vector2(scale, scale);
                f.vel = dir * 1.1f;
                f.done = x =>
                {
                    Blood((Vector2)x.pos + Vector2.down * 0.05f, scale);
                    // The last fall frame becomes the body decal. Its order, DecalOrder + 10, is
                    // what VanishCorpses uses to find it.
                    AddDecal(frames[fallN - 1], x.pos, 0f, dark, DecalOrder + 10, false, scale);
                    Dust(x.pos, 3, 0.8f * scale, Vector2.zero);
                    Snd.Play("HitThud", 0.35f, 0.7f, 0.06f, 0);
                };
                return;
            }
            var dead = person ? null : Art.TryGet(spriteKey + "_dead");
            var sprite = person
                                            ? Art.Char(d, new Vector2(-side, -0.2f), -1)
                                : dead ?? Art.Get(spriteKey + "_1");
            var fx = NewFx(p + Vector2.up * lift, sprite, 0.3f, Order(p.y, 0));
            fx.c0 = fx.c1 = c; fx.sr.flipX = !person && side < 0f; fx.stretch = new Vector2(scale, scale);
            fx.vel = new Vector3(dir.x * 3.2f, 2.6f, 0);
            fx.grav = 17f;
            // Only the fallback sprite spins. A dedicated _dead sprite keeps its drawn pose, and
            // its decal is placed unrotated.
            if (dead == null) fx.spin = -side * 300f;
            fx.done = x =>
            {
                // The landing is snapped to groundY rather than the final pos. The 0.3 s toss
                // usually ends below the tile floor, since nothing bounces it.
                var rp = new Vector2(x.pos.x, groundY);
                Blood(rp + Vector2.down * 0.05f, scale);
                AddDecal(sprite, rp, dead != null ? 0f : -side * 90f, dark, DecalOrder + 10,
                    !person && side < 0f, scale);
                Dust(rp, 3, 0.8f * scale, Vector2.zero);
                Snd.Play("HitThud", 0.35f, 0.7f, 0.06f, 0);
            };
        }
    }
}
