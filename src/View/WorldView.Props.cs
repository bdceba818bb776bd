/*
 * Each frame, these methods push the simulation's props, chests and hazards into their Unity view
 * objects, fetched by entity id through Get. SyncProp handles special props first, by tag: the
 * trail sign, homes, sites and lots, storefronts, carts and boats, and each of these returns
 * early. Everything else falls through to a generic path that picks the sprite by art name or
 * kind, then adds shadow, burn, hit jitter, rustle and lamp light. Timers kept on the view object
 * (emitT, rustle, openT, wasOpen, fresh) persist between calls, so each method should run once per
 * frame with dt as that frame's elapsed time. The static pickup helpers map a pickup's kind to its
 * sprite, tint and short name, and TwoLines splits long names for display.
 */
using System;
using UnityEngine;
using Rogue.Sim;

namespace Rogue.View
{
    public partial class WorldView : MonoBehaviour
    {
        // ---- moving things --------------------------------------------------------

        void SyncProp(Prop p, float time, float dt)
        {
            // The view object keeps its values from earlier frames, so each branch below rewrites
            // every field it relies on.
            var a = Get(p.id);

            if (p.tag == "trailsign")
            {
                // The standing point is the bottom edge of the prop's box, and Order sorts by that
                // y, so the sign layers with actors by where it meets the ground.
                var snd = new Vector2(p.pos.x, p.pos.y - p.half.y);   // standing = bottom edge
                // If the trail sign art is missing, the generic signpost sprite is used.
                a.sr.sprite = Art.TryGet("prop_trailsign") ?? Art.TryGet("prop_signpost");
                a.go.transform.position = snd;
                a.sr.sortingOrder = Order(snd.y, 0);
                a.sr.color = Color.white;
                Shadow(a, snd, 1.6f, 0f);

                a.label.gameObject.SetActive(true);
                var font = Art.Title;
                var lably = a.label.GetComponent<MeshRenderer>();
                // The font and its material are swapped only when the font differs. The renderer's
                // material must be the font's own material, or the text renders wrong.
                if (a.label.font != font) { a.label.font = font; lably.sharedMaterial = font.material; }
                a.label.text = Loc.T("THE TRAIL");
                a.label.anchor = TextAnchor.MiddleCenter;
                a.label.alignment = TextAlignment.Center;
                a.label.richText = false;
                a.label.color = new Color(0.16f, 0.07f, 0.03f);
                a.label.fontSize = 128;
                a.label.characterSize = 0.032f;
                a.label.transform.position = new Vector3(snd.x, snd.y + 2.53125f, 0f);
                // Drawing the label one order above the sign sprite keeps the text on top of the
                // board.
                lably.sortingOrder = a.sr.sortingOrder + 1;
                // Only the single title label is shown on this sign. The second label and both tag
                // renderers are hidden.
                a.label2.gameObject.SetActive(false);
                if (a.tag != null) a.tag.enabled = false;
                a.tag2.enabled = false;

                // The arrow over the trail head shows only while the sheriff task is not set.
                bool day = !Town.SheriffTask;
                var ar = a.extra;
                ar.enabled = day;
                if (day)
                {
                    // The arrow floats 2.3 units above the trail head. Its x comes from RoadX at
                    // that height, so it tracks the road there.
                    float ey = Town.TrailHead.y + 2.3f;
                    // Brightness pulses between 0.86 and 1.0 at 2.6 radians per second.
                    float bright = 0.93f + 0.07f * Mathf.Sin(time * 2.6f);
                    ar.sprite = Art.TryGet("ui_doorarrow");
                    ar.sharedMaterial = Art.SpriteMat;
                    ar.flipX = false; ar.flipY = true;
                    ar.transform.position = new Vector3(RoadX(ey), ey, 0f);
                    ar.transform.localRotation = Quaternion.identity;
                    ar.transform.localScale = Vector3.one;
                    ar.color = new Color(bright, bright, bright, 1f);
                    ar.sortingOrder = -30696;
                }

                // The lantern glow sits 3.4 units above the standing point and its alpha flickers
                // between 0.17 and 0.27. It sorts just below the sign.
                Light(a, snd + new Vector2(0f, 3.4f), 2.6f,
                      new Color(1f, 0.8f, 0.45f, 0.22f + 0.05f * Mathf.Sin(time * 3.0f)),
                      a.sr.sortingOrder - 1);
                return;
            }

            // "home:" is five characters long, so Substring(5) is the home's name. For example
            // "home:ranch" picks sprite "home_ranch" and pane glow "homeg_ranch".
            if (p.tag != null && p.tag.StartsWith("home:"))
            {
                var home = new Vector2(p.pos.x, p.pos.y - p.half.y);
                a.sr.sprite = Art.TryGet("home_" + p.tag.Substring(5));
                a.go.transform.position = home;
                // This clears any local offset on the sprite, such as the hit jitter the generic
                // path applies.
                a.sr.transform.localPosition = Vector3.zero;
                a.sr.sortingOrder = Order(home.y, 0);
                a.sr.color = Color.white;
                a.shadow.enabled = false;
                PaneGlow(a, "homeg_" + p.tag.Substring(5), a.sr.sortingOrder + 1, time, p.id);
                return;
            }

            // "site:" is five characters and "lot:" is four, which is why the substring start
            // differs. A site stands on its bottom edge and sorts by y. A lot sits 0.05 below its
            // center with the fixed flat order that floor rugs use.
            if (p.tag != null && (p.tag.StartsWith("site:") || p.tag.StartsWith("lot:")))
            {
                bool site = p.tag.StartsWith("site:");
                var spot = site ? new Vector2(p.pos.x, p.pos.y - p.half.y) : new Vector2(p.pos.x, p.pos.y - 0.05f);
                a.sr.sprite = Art.TryGet((site ? "site_" : "lot_") + p.tag.Substring(site ? 5 : 4));
                a.go.transform.position = spot;
                a.sr.transform.localPosition = Vector3.zero;
                a.sr.sortingOrder = site ? Order(spot.y, 0) : -30699;
                a.sr.color = Color.white;
                a.shadow.enabled = false;
                return;
            }

            if (p.tag != null && p.tag.StartsWith("front:"))
            {
                string key = p.tag.Substring(6);
                // The level is 2 once Town.Lvl is at least 1, otherwise 1. For key "bank", that
                // gives "fc_bank_1" and then "fc_bank_2". If that art is missing, the shared
                // storefront sprite is used.
                int level = Town.Lvl(key) >= 1 ? 2 : 1;
                var face = Art.TryGet("fc_" + key + "_" + level) ?? Art.TryGet("sc_storefront");
                var stand = new Vector2(p.pos.x, p.pos.y - p.half.y);
                a.sr.sprite = face;
                a.go.transform.position = stand;
                a.sr.transform.localPosition = Vector3.zero;
                a.sr.sortingOrder = Order(stand.y, 0);
                a.sr.color = Color.white;
                a.shadow.enabled = false;
                PaneGlow(a, "fcg_" + key + "_" + level, a.sr.sortingOrder + 1, time, p.id);

                // The shop sign: its own text or the building's name, fitted to the facade's board.
                var building = Town.Get(key);
                a.label.gameObject.SetActive(true);
                var style = SignStyle(key);
                // The sign text is the style's own text if it has one, else the building's name,
                // else the raw key when Town.Get finds no building.
                string text = style.text ?? (building != null ? building.name : key);
                a.label.text = Loc.T(style.upper ? text.ToUpperInvariant() : text);
                var signFont = Art.FontNamed(style.font);
                var signMr = a.label.GetComponent<MeshRenderer>();
                if (a.label.font != signFont) { a.label.font = signFont; signMr.sharedMaterial = signFont.material; }
                a.label.anchor = TextAnchor.MiddleCenter;
                a.label.color = style.ink;
                // custom means the facade art was found rather than the fallback. wide means that
                // art is more than 300 pixels across.
                bool custom = face != null && face.name.StartsWith("fc_");
                bool wide = custom && face.rect.width > 300f;
                // A custom facade raises the sign 150 or 96 by width, divided by 32. For example,
                // 150/32 = 4.6875 units above the stand point. The fallback storefront uses 1.375.
                float rise = custom ? (face.rect.width > 300f ? 150f : 96f) / 32f : 1.375f;
                float size = wide ? style.size : 0.03f;
                float room = wide ? style.room : 5.4f;
                float width = signMr.bounds.size.x;
                // This rescales from the label's measured width so the text fits room, but never
                // grows past size. For example, characterSize 0.03 with room 5.4 and measured
                // width 7.2 gives 0.0225. If nothing is measured yet (width at most 0.01), size is
                // used directly.
                a.label.characterSize = width > 0.01f ? Mathf.Min(size, a.label.characterSize * room / width) : size;
                rise += wide ? style.dy : 0f;
                var want = new Vector3(stand.x, stand.y + rise, 0f);
                var at = a.label.transform.position;
                var center = signMr.bounds.center;
                // On wide facades, the label moves by the gap between its rendered bounds center
                // and the target. The visible text then centers on the board whatever its anchor.
                // Other signs simply place the transform at want.
                a.label.transform.position = wide && width > 0.01f
                    ? new Vector3(at.x + want.x - center.x, at.y + want.y - center.y, 0f)
                    : want;
                signMr.sortingOrder = a.sr.sortingOrder + 1;
                return;
            }

            if (p.tag == "cart")
            {
                SyncCart(p, a, time, dt);
                return;
            }

            if (p.tag == "boat")
            {
                SyncBoat(p, a, time, dt);
                return;
            }

            // Only the five plant kinds get a sway sequence. Any other kind yields null here.
            string motionAsset = p.kind switch {
                PropKind.Bush => "prop_bush",
                PropKind.Cotton => "prop_cotton",
                PropKind.Pine => "prop_pine",
                PropKind.Cactus => "prop_cactus",
                PropKind.DeadTree => "prop_deadtree",
                _ => null,
            };
            // A placed piece's own art wins: its footprint is its half-extents, so the shadow
            // and standing edge follow it for free.
            Sprite decoration = null;
            // Flipped tables skip their placed art and fall through to the kind-based sprites.
            if (p.art != null && (p.kind != PropKind.Table || !p.flipped))
            {
                string stem = "prop_" + p.art + "_v" + p.variant;
                // Rocks and boulders use a biome-look variant, such as prop_rock_<look>_v2, only
                // when that sprite exists.
                if ((p.art == "rock" || p.art == "boulder") &&
                    Art.TryGet("prop_" + p.art + "_" + w.Biome.Look + "_v" + p.variant) != null)
                    stem = "prop_" + p.art + "_" + w.Biome.Look + "_v" + p.variant;
                // The six-frame loop runs at 4.5 frames per second, offset by id so neighbors
                // don't animate in step. Without a sequence, it uses the still stem, then the art
                // name without a variant.
                var anim = Art.SeqOpt(stem, 6);
                decoration = anim != null ? anim[(int)(time * 4.5f + p.id * 0.7f) % 6] : (Art.TryGet(stem) ?? Art.TryGet("prop_" + p.art));
            }
            // Cacti and dead trees step at 0.5 per second, other plants at 1.3. "& 3" keeps the
            // SwayPattern index at 0 to 3. For example, a bush with id 10 at time 2 gives
            // (int)(2.6 + 3.7) = 6, and 6 & 3 = 2.
            a.sr.sprite = decoration != null ? decoration
                : motionAsset != null ? Art.Seq(motionAsset, 3)[SwayPattern[(int)(time * (p.kind == PropKind.Cactus || p.kind == PropKind.DeadTree ? 0.5f : 1.3f) + p.id * 0.37f) & 3]]
                : Art.Get(PropSprite(p));
            var foot = new Vector2(p.pos.x, p.pos.y - p.half.y);
            a.go.transform.position = foot;
            a.sr.sortingOrder = Order(foot.y, 0);
            SetFlash(a, p.flash > 0f ? 0.9f : 0f, Color.white);

            // Lit and jk art flips by id parity, so copies placed in a row alternate which way
            // they face.
            if (p.art != null && (p.art.StartsWith("lit_") || p.art.StartsWith("jk_")))
                a.sr.flipX = (p.id & 1) == 1;

            bool masked = p.art != null && (p.art.StartsWith("rug_") || p.art.StartsWith("lit_"));   // lies flat on the floor
            bool wallish = p.art != null && p.art.StartsWith("wall_");
            // Flat floor pieces replace the y-based order with a fixed low one.
            if (masked) a.sr.sortingOrder = -30699;
            if (masked || wallish || p.art == "jailbars") a.shadow.enabled = false;
            else Shadow(a, foot + Vector2.up * 0.05f, p.half.x * 2.6f, 0f);
            if (p.burnT > 0f)
            {
                // cook rises from 0 to 1 as burnT goes from 0 to 4. At burnT 2, the tint sits
                // halfway between the charred brown and the warm glow.
                float cook = Mathf.Clamp01(p.burnT / 4f);
                a.sr.color = Color.Lerp(new Color(0.25f, 0.18f, 0.14f), new Color(1f, 0.85f, 0.7f), cook);
                // While burning, an ember spawns every 0.05 s, and 30% of those also spawn a dark
                // smoke puff above it.
                a.emitT -= dt;
                if (a.emitT <= 0f)
                {
                    a.emitT = 0.05f;
                    var c = p.pos + new Vector2(UnityEngine.Random.Range(-p.half.x, p.half.x), UnityEngine.Random.Range(0f, 0.9f));
                    Puff(c, "px", new Color(1f, UnityEngine.Random.Range(0.4f, 0.75f), 0.1f), UnityEngine.Random.Range(0.35f, 0.6f), new Vector2(UnityEngine.Random.Range(-0.3f, 0.3f), UnityEngine.Random.Range(1.2f, 2.2f)), 1.4f, 0.3f, 22000);
                    if (UnityEngine.Random.value < 0.3f)
                        Puff(c + Vector2.up * 0.6f, "px", new Color(0.25f, 0.22f, 0.2f, 0.7f), 1.1f, new Vector2(UnityEngine.Random.Range(-0.2f, 0.2f), 1.2f), 1.6f, 2.4f, 22000);
                }
            }
            // Hit jitter while flashing
            float hitFlashRatio = p.flash > 0f ? ((Time.frameCount & 2) == 0 ? 1f : -1f) / 32f : 0f;
            a.sr.transform.localPosition = new Vector3(hitFlashRatio, 0f, 0f);

            // Bushes rustle when the player pushes through them.
            if (p.kind == PropKind.Bush || p.kind == PropKind.Cotton)
            {
                // This triggers when the player is within about 0.63 units (squared distance 0.4)
                // and moving faster than 1 unit per second.
                if ((w.player.pos - p.pos).sqrMagnitude < 0.4f && w.player.vel.sqrMagnitude > 1f)
                {
                    // Every frame of contact resets rustle to 0.35, so it stays positive during a
                    // push. The sound and particles fire again only after more than 0.35 s without
                    // contact.
                    if (a.rustle <= 0f)                  // once per push window, not once per step
                    {
                        Snd.Play("Sand", 0.12f, 1.5f, 0.06f, 0f);
                        if (p.kind == PropKind.Cotton)
                            Puff(p.pos + Vector2.up * 0.5f, "px", Color.white, 1.2f, UnityEngine.Random.insideUnitCircle + Vector2.up, 0.6f, 0.4f, 22000);
                        else Leaf(p.pos + Vector2.up * 0.4f);
                    }
                    a.rustle = 0.35f;
                }
                a.rustle -= dt;
                // The wobble is 7 degrees at full rustle and fades linearly to zero as rustle runs
                // out.
                a.sr.transform.localRotation = Quaternion.Euler(0f, 0f, a.rustle > 0f ? Mathf.Sin(time * 34f) * 7f * (a.rustle / 0.35f) : 0f);
            }
            // Lamps have their own light
            if (p.kind == PropKind.Lamp)
            {
                // Perlin noise scales the light radius by about 1.0 to 1.2. The light is placed
                // 1.72 units above the foot.
                float flick = 1f + Mathf.PerlinNoise(time * 6f, p.id) * 0.2f;
                Light(a, foot + Vector2.up * 1.72f, 2.6f * flick, new Color(1f, 0.5f, 0.16f, 0.2f), 18000);
            }
        }

        /// <summary>
        /// Kinds with fixed art map straight to a sprite, and any other kind uses the item's own
        /// sprite. Heart shows whiskey art, and Armor reuses a UI heart sprite.
        /// </summary>
        static string PickupSprite(Pickup k) => k.kind switch {
            PickupKind.Coin => "pk_coin",
            PickupKind.Heart => "pk_whiskey",
            PickupKind.Key => "pk_key",
            PickupKind.Dynamite => "pk_dynamite",
            PickupKind.Ammo => "pk_ammo",
            PickupKind.Armor => "ui_heart_armor",
            PickupKind.Paper => "pk_paper",
            _ => k.ItemSprite,
        };

        /// <summary>
        /// Item pickups without a fixed kind color take their tint from their rarity.
        /// </summary>
        static Color PickupColor(Pickup k) => k.kind switch {
            PickupKind.Coin => new Color(1f, 0.82f, 0.3f),
            PickupKind.Heart => new Color(1f, 0.4f, 0.35f),
            PickupKind.Key => new Color(1f, 0.9f, 0.45f),
            PickupKind.Dynamite => new Color(1f, 0.5f, 0.2f),
            PickupKind.Ammo => new Color(0.75f, 0.9f, 1f),
            PickupKind.Armor => new Color(0.6f, 0.75f, 1f),
            PickupKind.Paper => new Color(0.55f, 0.9f, 0.5f),
            _ => Art.C(Content.RarityColor(k.Rarity)),
        };

        static string ShortName(Pickup k) => k.kind switch {
            PickupKind.Heart => "Whiskey",
            PickupKind.Key => "Key",
            PickupKind.Dynamite => "Dynamite",
            PickupKind.Ammo => "Ammo",
            PickupKind.Armor => "Armor",
            PickupKind.Paper => "Paper Dollar",
            _ => k.ItemName,
        };

        // Breaks a long name at the space nearest its middle; widest is the longer line's length.
        static string TwoLines(string s, out int widest)
        {
            // Names of 13 characters or fewer come back unchanged, with widest equal to their
            // length.
            widest = s.Length;
            if (s.Length <= 13) return s;
            int cut = -1;
            for (int i = 0; i < s.Length; i++)
            {
                // This finds the space closest to the middle, and the strict comparison keeps the
                // earlier one on a tie. For "Rusty Old Six Shooter" (21 chars, middle 10), the
                // spaces at 5, 9 and 13 pick 9.
                if (s[i] == ' ' && (cut < 0 || Mathf.Abs(i - s.Length / 2) < Mathf.Abs(cut - s.Length / 2)))
                    cut = i;
            }
            // A long name with no space is returned on one line, and widest stays its full length.
            if (cut < 0) return s;
            // In that example, the lines are "Rusty Old" (9) and "Six Shooter" (11), so widest is
            // 11.
            widest = Mathf.Max(cut, s.Length - cut - 1);
            return s.Substring(0, cut) + "\n" + s.Substring(cut + 1);
        }

        void SyncChest(Chest c, float time, float dt)
        {
            var a = Get(c.id);

            // The lowercased tier name builds the art keys, such as "chest_rare" and
            // "chest_rare_open".
            string tier = c.tier.ToString().ToLower();
            a.sr.color = c.supply ? new Color(0.78f, 0.86f, 0.68f) : Color.white;
            bool open = c.opened;
            // In the five-frame sequence, frame 0 is closed, frames 1 to 3 are opening, and frame
            // 4 is fully open.
            var seq = Art.SeqOpt("chest_" + tier, 5);
            Sprite spr;
            if (seq == null)
                spr = Art.Get(open ? ("chest_" + tier + "_open") : ("chest_" + tier));
            else if (!open)
                spr = seq[0];
            else if (a.openT > 0f)
                spr = seq[Mathf.Clamp(1 + (int)((1f - a.openT / 0.3f) * 4f), 1, 4)];
            else
                spr = seq[4];
            a.sr.sprite = spr;

            a.go.transform.position = c.pos + Vector2.down * 0.35f;

            // The animation starts only on a closed-to-open change seen by this view. fresh
            // suppresses it on the first sync, so a chest that is already open appears open
            // without animating.
            if (c.opened && !a.wasOpen && !a.fresh) a.openT = 0.3f;
            a.wasOpen = open;
            a.fresh = false;
            a.openT = Mathf.Max(0f, a.openT - dt);
            // The chest hops by sin((1 - openT/0.3)π) × 0.28, which peaks halfway through the 0.3
            // s and is zero at rest.
            a.sr.transform.localPosition = new Vector3(0f, Mathf.Sin((1f - a.openT / 0.3f) * Mathf.PI) * 0.28f, 0f);

            a.sr.sortingOrder = Order(c.pos.y - 0.35f, 0);
            Shadow(a, c.pos + Vector2.down * 0.35f, 1.2f, 0f);

            if (!c.opened)
            {
                Color lc = c.supply ? new Color(0.7f, 0.9f, 0.6f)    // medkit crate
                         : Art.C(Content.RarityColor(c.tier));
                // The glow radius is 3.4 for legendary chests, 2.0 for supply crates and 2.6 for
                // the rest, each ±0.2. Alpha is 0.3 for supply, 0.42 for Rare and below, and 0.6
                // above.
                float glow = (c.tier == Rarity.Legendary ? 3.4f : c.supply ? 2.0f : 2.6f) + Mathf.Sin(time * 3f) * 0.2f;
                Light(a, c.pos + Vector2.down * 0.05f, glow,
                      new Color(lc.r, lc.g, lc.b, c.supply ? 0.3f : c.tier <= Rarity.Rare ? 0.42f : 0.6f), a.sr.sortingOrder - 1);

                a.emitT -= dt;
                if (a.emitT <= 0f)
                {
                    // Glints appear at random intervals of 0.3 to 0.9 s, drawn just above the
                    // chest.
                    a.emitT = UnityEngine.Random.Range(0.3f, 0.9f);
                    Puff(c.pos + new Vector2(UnityEngine.Random.Range(-0.4f, 0.4f), UnityEngine.Random.Range(-0.2f, 0.4f)), "fx_glint", lc, 0.5f, Vector2.zero, 1f, 1f, a.sr.sortingOrder + 1);
                }
            }
            else a.glow.enabled = false;
        }

        void SyncHazard(Hazard h, float time, float dt)
        {
            var a = Get(h.id);
            a.go.transform.position = h.pos;
            // Every hazard's material is set on each call before its kind's branch.
            a.sr.sharedMaterial = Art.SpriteMat;

            switch (h.kind)
            {
                case HazardKind.Quicksand:
                {
                    var seq = Art.SeqOpt("hz_quicksand", 4);
                    // The animation runs at 3 frames per second with an id offset, wrapped by & 3.
                    // A dust puff spawns with chance dt × 0.8 per frame, about 0.8 per second.
                    a.sr.sprite = seq != null ? seq[(int)(time * 3f + h.id) & 3] : Art.Get("hz_quicksand");
                    a.sr.transform.localScale = new Vector3(2f, 2f, 1f);
                    a.sr.sortingOrder = -31500;
                    if (UnityEngine.Random.value < dt * 0.8f)
                        Puff(h.pos + UnityEngine.Random.insideUnitCircle * 0.4f, "fx_dust", new Color(0.75f, 0.6f, 0.4f, 0.7f), 0.6f, Vector2.zero, 0.3f, 0.8f, GroundFx);
                    break;
                }
                case HazardKind.Pit:
                    // Pits and water draw no sprite or shadow here.
                    a.sr.sprite = null;
                    a.shadow.enabled = false;
                    break;
                case HazardKind.Water:
                    a.sr.sprite = null;
                    a.shadow.enabled = false;
                    break;
                case HazardKind.Rockfall:
                {
                    var seq = Art.SeqOpt("hz_rockfall", 4);
                    // An unsprung rockfall loops slowly at 2 frames per second, half transparent.
                    // Once sprung, it runs at 14, flashes red and drops debris from 3.5 units up
                    // at about 14 puffs per second.
                    a.sr.sprite = seq != null ? seq[(int)(time * (h.sprung ? 14 : 2) + h.id) & 3] : Art.Get("fx_ring");
                    a.sr.sortingOrder = -31400;
                    a.sr.color = h.sprung
                        ? Color.Lerp(Color.white, new Color(1f, 0.3f, 0.2f), Mathf.Abs(Mathf.Sin(time * 16f)))
                        : new Color(1f, 1f, 1f, 0.55f);
                    if (h.sprung && UnityEngine.Random.value < dt * 14f)
                        Puff(h.pos + new Vector2(UnityEngine.Random.Range(-0.4f, 0.4f), 3.5f), "px", new Color(0.6f, 0.55f, 0.5f), 0.35f, Vector2.down * 9f, 1f, 1f, Above);
                    break;
                }
                case HazardKind.Oil:
                {
                    // A slick picks one of three oil puddles by id % 3, otherwise one of three
                    // whiskey puddles. dc_puddle_0 is the fallback.
                    a.sr.sprite = Art.TryGet((h.slick ? "hz_oil_" : "hz_whiskey_") + (h.id % 3)) ?? Art.Get("dc_puddle_0");
                    a.shadow.enabled = false;
                    // The puddle fades out over its last 0.8 s of life. A life of zero or less
                    // keeps it fully opaque.
                    float fade = h.life > 0f ? Mathf.Clamp01(h.life / 0.8f) : 1f;
                    a.sr.color = new Color(1f, 1f, 1f, fade);
                    a.sr.flipX = (h.id & 1) == 0;
                    // Each puddle sits slightly off its cell and has its own size, so a spill doesn't tile.
                    a.go.transform.position = h.pos + new Vector2((h.id * 37 % 11 - 5) * 0.035f, (h.id * 53 % 9 - 4) * 0.035f);
                    // Width ranges from 1.5 to 1.8 and height from 2.0 to 2.24, both set by id.
                    a.sr.transform.localScale = new Vector3(1.5f + h.id % 4 * 0.1f, 2f + h.id % 3 * 0.12f, 1f);
                    // Orders from -31450 to -31411 give overlapping puddles a fixed stacking by
                    // id.
                    a.sr.sortingOrder = -31450 + h.id % 40;
                    if (UnityEngine.Random.value < dt * 0.35f)
                        Puff(h.pos + UnityEngine.Random.insideUnitCircle * 0.3f, "fx_glint",
                             h.slick ? new Color(0.7f, 0.7f, 0.95f, 0.8f) : new Color(1f, 0.85f, 0.5f, 0.8f),
                             0.35f, Vector2.zero, 1f, 1f, GroundFx);
                    break;
                }
                case HazardKind.Trap:
                    a.sr.sprite = Art.Get(h.sprung ? "hz_trap_closed" : "hz_trap");
                    a.sr.sortingOrder = -31400;
                    // Lethal traps draw 1.35 times larger with a pink tint. Unsprung traps glint
                    // about 0.5 times per second.
                    a.sr.transform.localScale = Vector3.one * (h.lethal ? 1.35f : 1f);
                    a.sr.color = h.lethal ? new Color(1f, 0.82f, 0.78f) : Color.white;
                    if (!h.sprung && UnityEngine.Random.value < dt * 0.5f)
                        Puff(h.pos + UnityEngine.Random.insideUnitCircle * 0.25f, "fx_glint", new Color(0.9f, 0.9f, 1f), 0.35f, Vector2.zero, 1f, 1f, GroundFx);
                    break;
                case HazardKind.Fire:
                {
                    // The fire loops eight frames at 11 frames per second, wrapped by & 7.
                    a.sr.sprite = Art.Seq("hz_fire", 8)[(int)(time * 11f + h.id) & 7];
                    // Sorting at 0.3 below center matches the sprite's local offset of -0.3 set
                    // below.
                    a.sr.sortingOrder = Order(h.pos.y - 0.3f, 0);
                    // The fire fades over its last 0.6 s, and that fade also shrinks the light
                    // radius from its base of 2.8 to 3.5.
                    float fade = h.life > 0f ? Mathf.Clamp01(h.life / 0.6f) : 1f;
                    a.sr.color = new Color(1f, 1f, 1f, fade);
                    a.sr.transform.localPosition = new Vector3(0f, -0.3f, 0f);
                    Light(a, h.pos + Vector2.up * 0.15f, (2.8f + Mathf.PerlinNoise(time * 8f, h.id) * 0.7f) * fade,
                          new Color(1f, 0.5f, 0.15f, 0.45f), a.sr.sortingOrder - 1);
                    a.emitT -= dt;
                    if (a.emitT <= 0f)
                    {
                        // Embers spawn every 0.08 to 0.2 s. A quarter of them add a smoke puff at
                        // a fixed high order.
                        a.emitT = UnityEngine.Random.Range(0.08f, 0.2f);
                        Puff(h.pos + new Vector2(UnityEngine.Random.Range(-0.35f, 0.35f), UnityEngine.Random.Range(0f, 0.4f)), "px", new Color(1f, 0.7f, 0.25f), UnityEngine.Random.Range(0.5f, 1f), new Vector2(UnityEngine.Random.Range(-0.4f, 0.4f), UnityEngine.Random.Range(1.5f, 3f)), 0.5f, 0.15f, Above);
                        if (UnityEngine.Random.value < 0.25f)
                            Puff(h.pos + Vector2.up * 0.6f, "fx_smoke", new Color(0.3f, 0.27f, 0.25f, 0.45f), 1.4f, new Vector2(UnityEngine.Random.Range(-0.3f, 0.3f), 1.3f), 1f, 2f, 23990);
                    }
                    break;
                }
            }
        }
    }
}
