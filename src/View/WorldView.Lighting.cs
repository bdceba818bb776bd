/*
 * Builds the darkness-and-light layer for dark biomes and a few overlay helpers: spacing out name
 * tags, the effect for a marked card, and a held arm. Each frame UpdateLight picks an ambient
 * colour. If it is not white, SetupLightMap lazily builds a second camera that sees only layer 4
 * and renders into a half-size texture, which a multiply quad then lays over the view. LightAt
 * hands out pooled soft sprites on that layer. lightUsed restarts at zero each frame, and any
 * sprites left over are disabled at the end. Flash lights stay in their list across frames until
 * their life runs out.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Rogue.Sim;
using Random = UnityEngine.Random;

namespace Rogue.View
{
    public partial class WorldView : MonoBehaviour
    {
        /// <summary>
        /// Overlap test in x and y only, padded by Gap on every side, so boxes that are merely
        /// close also count. For example, a.min.x = 1.05 against b.max.x = 1.0 still touches,
        /// because 1.05 &lt; 1.08.
        /// </summary>
        static bool Touch(Bounds a, Bounds b)
        {
            const float Gap = 0.08f;
            return a.min.x < b.max.x + Gap && a.max.x > b.min.x - Gap
                && a.min.y < b.max.y + Gap && a.max.y > b.min.y - Gap;
        }
        // Name tags are checked, nearest the player first, against the plates
        // drawn this frame and the tags already placed; a clash shunts the tag
        // up. When the stack runs too high, or does not clear, the tag is hidden.
        void SpaceNameTags()
        {
            // With one tag and no plates there is nothing to clash with, so sorting and placement
            // are skipped. Both lists are still cleared below, so callers must refill them every
            // frame before this runs.
            if (nameTagged.Count > 0
                && (nameTagged.Count > 1 || plateRects.Count > 0))
            {
                Vector2 me = w.player.pos;
                // Sorts by squared distance to the player, so nearer tags claim their spot first
                // and farther ones are the ones shunted.
                nameTagged.Sort((a, b) =>
                    {
                        Vector2 da = (Vector2)a.label.transform.position - me;
                        float l = da.sqrMagnitude;
                        return l.CompareTo(((Vector2)b.label.transform.position
                            - me).sqrMagnitude);
                    });
                // The working list starts with this frame's plates, and each tag that stays
                // visible is added after it is placed.
                var placed = new List<Bounds>(plateRects);
                foreach (Actor a in nameTagged)
                {
                    var box = a.label.GetComponent<MeshRenderer>().bounds;
                    // Bounds.Expand grows the total size, so this adds 0.15 on each side
                    // horizontally and 0.05 vertically.
                    box.Expand(new Vector3(0.3f, 0.1f, 0));
                    float step = 0;
                    bool clear = false;
                    // Each pass moves the box at most once and then rescans every placed box from
                    // the start, because the move may create a new clash. Four passes is the cap.
                    for (int it = 0; it < 4 && !clear; it++)
                    {
                        clear = true;
                        foreach (var o in placed)
                        {
                            if (Touch(box, o))
                            {
                                // Lifts the box's bottom to just above o.max.y + Gap, so Touch no
                                // longer fires against o. For example, o.max.y = 2.0 and box.min.y
                                // = 1.9 gives up = 0.19, putting the bottom at 2.09, past the 2.08
                                // limit.
                                float up = o.max.y + 0.08f - box.min.y + 0.01f;
                                step += up;
                                box.center += Vector3.up * up;
                                clear = false;
                                break;
                            }
                        }
                    }
                    // A hidden tag is not added to placed, so later tags do not have to dodge it.
                    if (!clear || step > 0.95f)
                    {
                        a.label.gameObject.SetActive(false);
                        if (a.tag != null)
                            a.tag.enabled = false;
                        continue;
                    }
                    // The box has already moved; this applies the same total shift to the label
                    // and its tag.
                    if (step > 0)
                    {
                        a.label.transform.position += Vector3.up * step;
                        if (a.tag != null)
                            a.tag.transform.position += Vector3.up * step;
                    }
                    placed.Add(box);
                }
            }
            nameTagged.Clear();
            plateRects.Clear();
        }
        /// <summary>
        /// The card sprite is picked by card &amp; 3 and falls back to a glint sprite. The tint
        /// switch uses card itself, so card 5 shows sprite 1 with the default gold tint.
        /// </summary>
        void MarkedCard(Vector2 p, int card)
        {
            Snd.Play(Snd.Has("Card") ? "Card" : "TypeTick",
                vol: 0.5f, pitch: 1.1f, pitchVar: 0.1f);
            Vector2 at = p + Vector2.up * 0.35f;
            var fx = NewFx(at, Art.TryGet("pj_card_" + (card & 3))
                ?? Art.Get("fx_glint"), life: 0.9f, order: 24000, additive: false);
            fx.s0 = 2.2f;
            fx.s1 = 1.6f;
            fx.vel = Vector3.up * 0.7f;
            fx.spin = 40;
            fx.c1 = new Color(1, 1, 1, 0);
            Color tag = Color.white;
            switch (card)
            {
                case 0: tag = new Color(1, .56f, .3f); break;
                case 1: tag = new Color(.56f, .9f, .44f); break;
                case 2: tag = new Color(1, .5f, .62f); break;
                case 3: tag = new Color(.88f, .88f, 1f); break;
                default: tag = new Color(1, .82f, .38f); break;
            }
            // The flash uses the tint at 0.6 alpha and sorting order 23800, just beneath the card
            // sprite at 24000.
            Flash(p, 2.2f, new Color(tag.r, tag.g, tag.b, .6f),
                0.18f, 23800);
        }

        // ---- dynamic lighting -------------------------------------------

        void HoldArm(Vector2 shoulder, Vector2 grip, int order, bool on)
        {
            // Arm and hand renderers are created once on first use and reused. When on is false
            // they are only disabled.
            if ((armSr == null))
            {
                armSr = LightChild("Arm", transform, Art.SpriteMat, 0);
                armSr.sprite = Art.White;
                handSr = LightChild("Hand", transform, Art.SpriteMat, 0);
                handSr.sprite = Art.White;
            }
            armSr.enabled = handSr.enabled = on;
            if ((!on))
            {
                return;
            }
            // The floor of 0.05 keeps the arm from collapsing to zero scale when the grip sits on
            // the shoulder.
            var reach = grip - shoulder;
            var len = Mathf.Max(0.05f, reach.magnitude);
            var sz = Art.White.bounds.size;
            // The white sprite is centred between the two points, rotated along shoulder-to-grip,
            // and scaled so its width equals the reach. For shoulder (0,0) and grip (0,1), that is
            // the centre (0,0.5), 90 degrees, and length 1.
            armSr.transform.position = (Vector3)((shoulder + grip) * 0.5f);
            armSr.transform.rotation = Quaternion.Euler(0, 0,
                Mathf.Atan2(reach.y, reach.x) * Mathf.Rad2Deg);
            // Dividing by the sprite's own size turns the scale into world units: the arm is 0.094
            // thick and the hand is a 0.125 square.
            armSr.transform.localScale = new Vector3(len / sz.x, 0.094f / sz.y, 1);
            armSr.color = new Color(0.36f, 0.25f, 0.18f);
            // The arm sorts one below the given order and the hand one above, so the hand covers
            // the arm's end.
            armSr.sortingOrder = order - 1;
            handSr.transform.position = (Vector3)grip;
            handSr.transform.rotation = armSr.transform.rotation;
            handSr.transform.localScale = new Vector3(0.125f / sz.x, 0.125f / sz.y, 1);
            handSr.color = new Color(0.86f, 0.65f, 0.5f);
            handSr.sortingOrder = order + 1;
        }

        /// <summary>
        /// SetParent with false keeps the new object at local zero under the parent. Pivot sorting
        /// makes overlap ordering use the object's position rather than its sprite's bounds.
        /// </summary>
        SpriteRenderer LightChild(string name, Transform parent, Material mat, int order)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var spr = go.AddComponent<SpriteRenderer>();
            spr.spriteSortPoint = SpriteSortPoint.Pivot;
            spr.sharedMaterial = mat;
            spr.sortingOrder = order;
            return spr;
        }

        // Soft round falloff, white with smoothstep alpha, bilinear filtering
        Sprite Soft
        {
            // The texture is built on first use and cached in softSprite.
            get
            {
                if ((softSprite != null))
                {
                    return softSprite;
                }
                var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
                tex.filterMode = FilterMode.Bilinear;
                tex.wrapMode = TextureWrapMode.Clamp;
                var cols = new Color32[128 * 128];
                for (int y = 0; y < 128; y++)
                {
                    for (int x = 0; x < 128; x++)
                    {
                        // Pixel centres map to the range -1..1, so the disc touches the texture
                        // edges and the corners fall outside it.
                        float dx = (x + 0.5f) / 128f * 2f - 1f;
                        float dy = (y + 0.5f) / 128f * 2f - 1f;
                        // Alpha is 1 at the centre and 0 at the rim and beyond. The smoothstep on
                        // the next line softens both ends of the ramp.
                        float r = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                        r = r * r * (3f - 2f * r);
                        cols[y * 128 + x] = new Color32(255, 255, 255,
                            (byte)(r * 255));
                    }
                }
                tex.SetPixels32(cols);
                tex.Apply();
                // At 64 pixels per unit the 128-pixel sprite is 2 units wide, so a localScale of
                // radius gives a disc of that world radius.
                return softSprite = Sprite.Create(tex, new Rect(0, 0, 128, 128),
                    new Vector2(0.5f, 0.5f), 64f);
            }
        }
        // Brief bright pool on the lightmap, only while the biome is dark; it
        // fades out over its life.
        public void LightFlash(Vector2 pos, float radius, Color c, float life)
        {
            // DarkBiome is the value set by the last UpdateLight, so flashes requested while the
            // lightmap is off are dropped.
            if (!WorldView.DarkBiome)
            {
                return;
            }
            // The life floor of 0.05 keeps the fade division in UpdateLight from dividing by zero.
            flashLights.Add(new FlashLight { pos = pos, radius = radius, c = c, life = Mathf.Max(0.05f, life) });
        }

        /// <summary>
        /// The pool grows only when more lights are requested this frame than exist. Entries are
        /// never removed, only disabled.
        /// </summary>
        void LightAt(Vector2 pos, float radius, Color c)
        {
            if ((lightUsed >= lightPool.Count))
            {
                var r = LightChild("L", lightRoot, Art.AddMat, 0);
                r.sprite = Soft;
                // Layer 4 is the only layer the light camera renders, and it is masked out of the
                // main camera.
                r.gameObject.layer = 4;
                lightPool.Add(r);
            }
            // Callers dim a light by multiplying its colour, which also scales alpha. Resetting
            // alpha to 1 leaves brightness carried by RGB alone.
            c.a = 1f;
            var res = lightPool[lightUsed++];
            res.enabled = true;
            res.transform.position = (Vector3)pos;
            res.transform.localScale = new Vector3(radius, radius, 1f);
            res.color = c;
        }

        // Camera under the main one, culls only the light layer, renders
        // additive blobs onto a half size RT that a multiply quad lays over the
        // picture. A missing shader turns the lightmap off for good.
        bool SetupLightMap(Camera main)
        {
            // Once the shader has been found missing, every later call returns false without
            // trying again.
            if (lightBroken)
            {
                return false;
            }
            if ((lightCam == null))
            {
                var sh = Shader.Find("Rogue/LightMul");
                if ((sh == null))
                {
                    lightBroken = true;
                    return false;
                }
                lightRoot = new GameObject("Lights").transform;
                lightRoot.SetParent(transform, false);
                var camGo = new GameObject("LightCam");
                // Parenting to the main camera makes the light camera follow it at the same
                // position.
                camGo.transform.SetParent(main.transform, false);
                lightCam = camGo.AddComponent<Camera>();
                lightCam.orthographic = true;
                // The light camera culls only layer 4, and the main camera drops that layer two
                // lines down, so light blobs never appear directly in the picture.
                lightCam.cullingMask = 1 << 4;
                lightCam.clearFlags = CameraClearFlags.SolidColor;
                // A lower depth makes this camera render before the main one, so the texture is
                // ready when the quad is drawn.
                lightCam.depth = main.depth - 5f;
                lightCam.allowHDR = false;
                lightCam.allowMSAA = false;
                lightCam.nearClipPlane = main.nearClipPlane;
                lightCam.farClipPlane = main.farClipPlane;
                // A post stack on the light cam would bloom and vignette the
                // lightmap straight into the quad.
                lightCam.GetUniversalAdditionalCameraData().renderPostProcessing = false;
                main.cullingMask &= ~(1 << 4);
                // The multiply quad sits 5 units in front of the main camera as its child. Its
                // sorting order is changed per frame in UpdateLight.
                lightQuad = LightChild("LightMap", main.transform, new Material(sh), 26500);
                lightQuad.sprite = Art.White;
                lightQuad.transform.localPosition = new Vector3(0, 0, 5);
            }
            // The lightmap is half the screen size, but never under 64 pixels on a side.
            int w = Mathf.Max(64, Screen.width / 2);
            int h = Mathf.Max(64, Screen.height / 2);
            if ((lightRt == null || lightRt.width != w
                || lightRt.height != h))
            {
                // On a resize, the old texture is detached and released before the replacement is
                // made.
                if ((lightRt != null))
                {
                    lightCam.targetTexture = null;
                    lightRt.Release();
                }
                lightRt = (new RenderTexture(w, h, 16, RenderTextureFormat.ARGB32));
                lightRt.filterMode = FilterMode.Bilinear;
                lightRt.wrapMode = TextureWrapMode.Clamp;
                lightCam.targetTexture = lightRt;
                // The texture is also published as a global shader texture, so any shader can
                // sample it by that name.
                Shader.SetGlobalTexture("_RogueLightTex", lightRt);
            }
            return true;
        }

        void UpdateLight(float dt)
        {
            var biome = w.Biome.biome;
            float t = Time.time;
            var mainCam = Camera.main;
            bool town = w.run.town;
            // Town uses its indoor or outdoor dusk. Other places use the biome's ambient colour.
            Color dusk = town ? (Indoors ? DuskIn : DuskOut) : AmbientFor(biome);
            if (town)
            {
                // duskNow starts with zero alpha, so the first town frame jumps straight to the
                // target. After that, each frame keeps exp(-6·dt) of the old colour; at 60 fps
                // that is about 0.905, a move of roughly 9.5% per frame regardless of frame rate.
                duskNow = Color.Lerp(dusk, duskNow.a > 0 ? duskNow : dusk,
                    Mathf.Exp(-6 * dt));
                dusk = duskNow;
            }
            // SetupLightMap runs every dark frame so screen resizes are caught. With a white
            // ambient it is not called at all.
            DarkBiome = dusk != Color.white && mainCam != null
                && SetupLightMap(mainCam);
            // The pool index restarts here, so each frame's lights reuse the pool from the front.
            lightUsed = 0;
            if ((lightCam != null))
            {
                lightCam.enabled = DarkBiome;
                lightQuad.enabled = DarkBiome;
                // In town the quad sorts at 17950 instead of 26500.
                lightQuad.sortingOrder = town ? 17950 : 26500;
            }
            if (DarkBiome)
            {
                lightCam.orthographicSize = mainCam.orthographicSize;
                lightCam.backgroundColor = dusk;
                var pb = Art.White.bounds.size;
                // The quad covers the whole view plus a 2-unit margin. Orthographic size 5 at 16:9
                // gives hh = 12 and hw ≈ 23.3.
                float hh = mainCam.orthographicSize * 2 + 2f;
                float hw = hh * mainCam.aspect + 2f;
                lightQuad.transform.localScale = new Vector3(hw / pb.x,
                    hh / pb.y, 1f);
                // The player, lamp, fire, bullet and flash lights are scaled by s: full strength
                // in the mine, 0.55 elsewhere.
                float s = biome == Biome.Mine ? 1f : 0.55f;
                var warm = new Color(1f, 0.86f, 0.62f);
                if (town)
                {
                    TownLights(mainCam, t);
                }
                if ((!w.playerDead && !town))
                {
                    // The player's light wavers by a few percent from a sine and Perlin noise. It
                    // adds a wide pool and a tighter core at the same spot.
                    float f = 1f + 0.03f * Mathf.Sin(t * 9f)
                        + 0.03f * Mathf.PerlinNoise(t * 4f, 3f);
                    LightAt(w.player.pos + Vector2.up * 0.5f,
                        (biome == Biome.Mine ? 9.5f : 7f) * f, warm * (1f * s));
                    LightAt(w.player.pos + Vector2.up * 0.5f, 4.5f,
                        warm * (0.5f * s));
                }
                foreach (var l in lamps)
                {
                    if ((l.body == null))
                    {
                        continue;
                    }
                    // Each lamp uses its own seed as the noise row, so lamps flicker out of step,
                    // between 0.9 and 1.1.
                    float f = 0.9f + Mathf.PerlinNoise(t * 5f, l.seed) * 0.2f;
                    LightAt((Vector2)l.body.transform.position + Vector2.up * 0.3f,
                        6.5f * f, new Color(1f, 0.78f, 0.5f) * (0.95f * s));
                }
                // Lamp props near the camera, outside town.
                if (!town)
                    foreach (var p in w.props)
                {
                    // Props further than half the view plus 5 units from the camera, on either
                    // axis, are skipped.
                    if (!IsLamp(p)
                        || Mathf.Abs(p.pos.x - mainCam.transform.position.x) >= mainCam.orthographicSize
                        * mainCam.aspect + 5f
                        || Mathf.Abs(p.pos.y - mainCam.transform.position.y) >= mainCam.orthographicSize + 5f)
                    {
                        continue;
                    }
                    float f = 1f + 0.06f * (Mathf.PerlinNoise(t * 4f, p.id) - 0.5f);
                    // A tight pool overhead, a wider soft one along the floor,
                    // brighter in the mine.
                    LightAt(p.pos + Vector2.up * 1.5f, 2.4f * f,
                        new Color(1f, 0.82f, 0.52f) * 0.7f);
                    LightAt(p.pos + Vector2.up * 0.2f, 5.4f * f,
                        new Color(1f, 0.74f, 0.44f) * (biome == Biome.Mine ? 0.8f
                        : 0.62f));
                }
                // Every cart carries a lamp.
                foreach (var c in w.carts)
                {
                    LightAt(c.pos + Vector2.up * 0.2f, 2.8f,
                        new Color(1f, 0.84f, 0.56f) * 0.85f);
                }
                if ((!town))
                {
                    if ((biome == Biome.Forest || biome == Biome.Bayou))
                    {
                        // dappleRoom keeps the last room the player was in while w.Room is null,
                        // so the dapples do not vanish between rooms.
                        var now = w.Room;
                        if ((now != null))
                        {
                            dappleRoom = now;
                        }
                        if ((dappleRoom != null))
                        {
                            // The generator is seeded from the room id, so the same room gives the
                            // same dapple layout every frame. Only the bob animates.
                            uint u = (uint)(dappleRoom.id * 7919 + 13);
                            // The dapple count grows with room size: 5 plus 3 per cell.
                            int dn = 5 + dappleRoom.cells.Count * 3;
                            for (int i = 0; i < dn; i++)
                            {
                                u = u * 1664525u + 1013904223u;
                                // Each step takes bits 8 to 23 of the state and scales them to
                                // 0..1, for x, y and radius.
                                float fx = (u >> 8 & 0xFFFF) / 65535f;
                                u = u * 1664525u + 1013904223u;
                                float fz = (u >> 8 & 0xFFFF) / 65535f;
                                u = u * 1664525u + 1013904223u;
                                float rad = (u >> 8 & 0xFFFF) / 65535f;
                                var lp = new Vector2(
                                    dappleRoom.rect.xMin + fx * dappleRoom.rect.width,
                                    dappleRoom.rect.yMin + fz * dappleRoom.rect.height);
                                float bob = 1f + 0.05f * Mathf.Sin(t * 0.5f + i * 1.7f);
                                // The radius runs from 2.6 to 5.2, then pulses by ±5% with a
                                // per-dapple phase.
                                LightAt(lp, (2.6f + rad * 2.6f) * bob,
                                    new Color(1f, 0.95f, 0.72f)
                                    * (biome == Biome.Bayou ? 0.3f : 0.36f));
                            }
                        }
                    }
                }
                // Enemies glow while spawning, and faintly in the mine; hidden
                // ones stay unlit.
                foreach (var e in w.enemies)
                {
                    if (e.dead || e.hidden)
                    {
                        continue;
                    }
                    // While spawning, bosses get a larger glow than other enemies.
                    if (e.spawnT > 0)
                    {
                        LightAt(e.pos + Vector2.up * 0.3f, e.def.boss ? 5.5f : 3.4f,
                            new Color(1f, 0.72f, 0.62f));
                    }
                    else if ((biome == Biome.Mine))
                    {
                        LightAt(e.pos + Vector2.up * 0.5f, 2.6f,
                            new Color(1f, 0.85f, 0.7f) * 0.25f);
                    }
                }
                foreach (var h in w.hazards)
                {
                    if (h.kind != HazardKind.Fire)
                    {
                        continue;
                    }
                    // Fires pulse between radius 2.9 and 3.5, offset by id so neighbouring fires
                    // differ.
                    LightAt(h.pos, 3.2f + 0.3f * Mathf.Sin(t * 11f + h.id),
                        new Color(1f, 0.6f, 0.3f) * (0.7f * s));
                }
                foreach (var b in w.bullets)
                {
                    if (!b.dead)
                    {
                        LightAt(b.pos, 1.5f,
                            (b.enemy ? new Color(1f, 0.5f, 0.35f) : new Color(1f, 0.9f, 0.6f)) * (0.45f * s));
                    }
                }
                // The loop walks backwards so RemoveAt does not shift entries still to be visited.
                for (int i = flashLights.Count - 1; i >= 0; i--)
                {
                    var f = flashLights[i];
                    f.t += dt;
                    if ((f.t >= f.life))
                    {
                        flashLights.RemoveAt(i);
                        continue;
                    }
                    // Brightness falls linearly to zero over the life. At half life a flash is at
                    // half strength, times s.
                    LightAt(f.pos, f.radius, f.c * ((1f - f.t / f.life) * s));
                }
            }
            else
            {
                // Pending flashes are discarded whenever the lightmap is off.
                flashLights.Clear();
            }
            // Pool entries not claimed this frame are switched off, so lights from earlier frames
            // do not linger.
            for (int i = lightUsed; i < lightPool.Count; i++)
            {
                lightPool[i].enabled = false;
            }
            UpdateCasts();
            foreach (var r in rays)
            {
                r.enabled = false;
            }
        }

        // Ambient floor of the lightmap per biome, white is full daylight.
        static Color AmbientFor(Biome b)
        {
            // White counts as full daylight, which makes UpdateLight skip the lightmap. Biomes not
            // listed here run without it.
            switch (b)
            {
                case Biome.Mine: return new Color(0.62f, 0.6f, 0.66f);
                case Biome.City: return new Color(0.68f, 0.68f, 0.78f);
                case Biome.Forest: return new Color(0.56f, 0.66f, 0.6f);
                case Biome.Bayou: return new Color(0.7f, 0.8f, 0.72f);
                default: return Color.white;
            }
        }

        /// <summary>
        /// Converts 0–255 channels to Unity's 0–1 range, with alpha fixed at 1.
        /// </summary>
        static Color Rgb(int r, int g, int b)
        {
            return new Color(r / 255f, g / 255f, b / 255f, 1f);
        }

        /// <summary>
        /// Each biome returns a fresh OutLook. Fields not set keep their defaults: the fallback
        /// sets only haze and fog, and only Mine and Town set mass, reach, hazeAmt and shade, with
        /// matching haze and fog colours and no wisps.
        /// </summary>
        static OutLook OutLookFor(Biome b)
        {
            switch (b)
            {
                case Biome.Desert: return new OutLook
                {
                    dim = 0.5f,
                    density = 0.45f,
                    haze = Rgb(96, 72, 48),
                    fog = Rgb(226, 196, 150),
                    wispAmt = 0.14f,
                };
                case Biome.Forest: return new OutLook
                {
                    dim = 0.56f,
                    density = 0.6f,
                    haze = Rgb(22, 40, 36),
                    fog = Rgb(120, 150, 140),
                    wispAmt = 0.22f,
                };
                case Biome.Canyon: return new OutLook
                {
                    dim = 0.42f,
                    density = 0.35f,
                    wispAmt = 0.1f,
                    haze = Rgb(88, 46, 36),
                    fog = Rgb(214, 150, 118),
                };
                case Biome.Plantation: return new OutLook
                {
                    dim = 0.5f,
                    density = 0.5f,
                    wispAmt = 0.12f,
                    yard = true,
                    haze = Rgb(84, 66, 46),
                    fog = Rgb(214, 190, 150),
                };
                case Biome.Bayou: return new OutLook
                {
                    dim = 0.58f,
                    density = 0.5f,
                    haze = Rgb(20, 30, 24),
                    fog = Rgb(104, 128, 110),
                    wispAmt = 0.18f,
                };
                case Biome.Fort: return new OutLook
                {
                    dim = 0.5f,
                    density = 0.3f,
                    wispAmt = 0.1f,
                    yard = true,
                    haze = Rgb(92, 84, 70),
                    fog = Rgb(214, 206, 186),
                };
                case Biome.City: return new OutLook
                {
                    dim = 0.54f,
                    density = 0.3f,
                    yard = true,
                    haze = Rgb(30, 30, 40),
                    fog = Rgb(128, 128, 146),
                    wispAmt = 0.26f,
                };
                case Biome.Mine: return new OutLook
                {
                    mass = true,
                    dim = 0.7f,
                    reach = 3.5f,
                    haze = Rgb(10, 9, 14),
                    fog = Rgb(10, 9, 14),
                    hazeAmt = 0.96f,
                    wispAmt = 0,
                    shade = 0.25f,
                };
                case Biome.Town: return new OutLook
                {
                    mass = true,
                    dim = 0.55f,
                    reach = 4,
                    haze = Rgb(16, 10, 7),
                    fog = Rgb(16, 10, 7),
                    hazeAmt = 0.94f,
                    wispAmt = 0,
                    shade = 0.3f,
                };
                default: return new OutLook
                {
                    haze = Rgb(60, 50, 40),
                    fog = Rgb(180, 170, 150),
                };
            }
        }

        /// <summary>
        /// An index outside the room list, such as -1, gives false. It is true only for a real room
        /// that is neither visited nor opened.
        /// </summary>
        bool OutHidden(int room)
        {
            return room >= 0 && room < w.map.rooms.Count
                && !w.map.rooms[room].visited && !w.map.rooms[room].opened;
        }

        /// <summary>
        /// Unity's null check also catches objects that were already destroyed. Destroy is deferred
        /// and used in play mode; DestroyImmediate serves edit mode.
        /// </summary>
        static void OutKill(Object o)
        {
            if ((o == null))
            {
                return;
            }
            if ((Application.isPlaying))
            {
                Destroy(o);
            }
            else
            {
                DestroyImmediate(o);
            }
        }
    }
}
