/*
 * Builds the town's mud paths as a list of line segments and measures the distance to them,
 * derives a cached colour and texture look for each room from hashed seeds, and blends ground
 * pixels with value noise. It also recycles actor GameObjects through a pool and drives the
 * per-frame sync. MudDist reads mudLocal when it is set, otherwise the segments that BuildMud left
 * in mudSegs. During Sync, every actor starts the frame unseen and Get marks it seen again. Any
 * actor that is still unseen after the sync calls is deactivated and pushed back onto the pool.
 */
using System.Collections.Generic;
using UnityEngine;
using Rogue.Sim;

namespace Rogue.View
{
    /// <summary>Presents sim state every frame. Entities are persistent: one sibling GameObject per sim id.</summary>
    public partial class WorldView : MonoBehaviour
    {
        void BuildMud()
        {
            // Outside a town, mudSegs stays null. Each tuple holds two endpoints, a width that
            // MudDist subtracts from the distance, and a paved flag.
            mudSegs = null;
            if (!w.run.town) return;
            mudSegs = new List<(Vector2 from, Vector2 to, float width, bool paved)>();

            // The main road runs in 1.5-unit steps from y = 0 to 0.2 short of the church front,
            // following RoadX. For example, if church.feet is 10, then end is 9.8 and steps =
            // ceil(6.53) = 7, giving points at 1.5 through 9.0 and then 9.8.
            Town.Lot church = Town.LotOf("church");
            Vector2 prev = new Vector2(RoadX(0f), 0f);
            float end = church.feet - 0.2f;
            int steps = Mathf.CeilToInt(end / 1.5f);
            for (int i = 1; i <= steps; i++)
            {
                // The last step is clamped to end, so the road stops exactly there rather than at
                // the next multiple of 1.5.
                float fy = i == steps ? end : i * 1.5f;
                Vector2 next = new Vector2(RoadX(fy), fy);
                mudSegs.Add((prev, next, 1.7f + 0.35f * Mathf.Sin(fy * 0.71f), true));
                prev = next;
            }

            // This adds a cross street near y = 5.2 from x = 39 to 121 in 41 two-unit pieces. Both
            // ends of each piece use the same sine, so neighbouring pieces share their endpoints.
            for (float x = 39f; x < 121f; x += 2f)
            {
                mudSegs.Add((new Vector2(x, 5.2f + 0.25f * Mathf.Sin(x * 0.5f)),
                             new Vector2(x + 2f, 5.2f + 0.25f * Mathf.Sin((x + 2f) * 0.5f)),
                             1.05f + 0.12f * Mathf.Sin(x * 1.3f), true));
            }

            // Each home gets a two-leg, width-0.5 path from its lane through a bend to just below
            // the door. Homes west of x = 80 use the lane at 60.4, and the rest use 99.6.
            foreach (Vector3 home in Town.Homes)
            {
                Vector2 door = new Vector2(home.x, home.y - 0.1f);
                float lane = home.x < 80f ? 60.4f : 99.6f;
                Vector2 bend = new Vector2(Mathf.Lerp(home.x, lane, 0.35f), home.y - 2.3f);
                Vector2 start = new Vector2(lane, home.y - 2.6f);
                mudSegs.Add((start, bend, 0.5f, false));
                mudSegs.Add((bend, door, 0.5f, false));
            }

            // These are the two lanes themselves: 28 pieces each from y = 5 to 61, wobbling 0.3
            // sideways.
            foreach (float lx in new float[] { 60.4f, 99.6f })
            {
                for (float q = 5f; q < 60f; q += 2f)
                {
                    mudSegs.Add((new Vector2(lx + 0.3f * Mathf.Sin(q * 0.4f), q),
                                 new Vector2(lx + 0.3f * Mathf.Sin((q + 2f) * 0.4f), q + 2f),
                                 0.62f, false));
                }
            }

            foreach (Town.Lot lot in Town.Lots)
            {
                // The church already sits at the end of the main road. Lots that are neither built
                // nor being raised get no path.
                if (lot.id == "church") continue;
                if (!Town.IsBuilt(lot.id) && !Town.Raising(lot.id)) continue;
                float fy = lot.feet - 4.2f;
                Vector2 from = new Vector2(RoadX(fy), fy);
                Vector2 ctrl = new Vector2(lot.x + (80f - lot.x) * 0.25f, lot.feet - 2.6f);
                Vector2 to = new Vector2(lot.x, lot.feet - 0.15f);
                Vector2 last = from;
                // t runs i/10, so the curve only reaches the lot door when the count is 10; a
                // smaller count stops the path short of the door.
                for (int i = 1; i <= 10; i++)
                {
                    float t = i / 10f;
                    float s = 1f - t;
                    // Quadratic Bezier from the road through ctrl to the lot front; ctrl leans
                    // toward x = 80 by 0.25.
                    Vector2 p = s * s * from + 2f * s * t * ctrl + t * t * to;
                    // The width tapers from 1.05 at the road to 0.75 at the door.
                    mudSegs.Add((last, p, Mathf.Lerp(1.05f, 0.75f, t), false));
                    last = p;
                }
            }
        }

        /// <summary>
        /// This returns the distance from (x, y) to the nearest segment minus that segment's width,
        /// so the value is negative inside mud. With no segments it returns 99. For example, a
        /// segment from (0,0) to (2,0) with width 0.5 gives 0.5 at the point (1,1).
        /// </summary>
        float MudDist(float x, float y)
        {
            float best = 99f;
            Vector2 p = new Vector2(x, y);
            foreach (var (from, to, width, _) in mudLocal ?? mudSegs)
            {
                Vector2 d = to - from;
                // The projection onto the segment is clamped to its ends. The Max keeps a
                // zero-length segment from dividing by zero.
                float t = Mathf.Clamp01(Vector2.Dot(p - from, d) / Mathf.Max(0.0001f, d.sqrMagnitude));
                float dist = (from + d * t - p).magnitude - width;
                if (dist < best) best = dist;
            }
            return best;
        }

        /// <summary>
        /// Each room's look is computed once per run seed and floor and then cached in looks. A
        /// negative room means "outside any room", and that look, like every look in town, is
        /// plain.
        /// </summary>
        FloorLook LookOf(int room)
        {
            if (looks.TryGetValue(room, out FloorLook look)) return look;
            bool plain = room < 0 || bkTown;
            int h = Hash(room * 131 + 17, (int)(w.run.seed & 65535ul) + w.run.floor * 977);
            // U(k) is a deterministic value in [0,1] for each index k, so each property below gets
            // its own independent draw.
            float U(int k) { return (Hash(h + k * 7919, k * 31 + 3) & 1023) / 1023f; }

            // A non-plain room dims by 0.92 to 1.08 times FloorDim. The warmth of ±0.07 raises red
            // and lowers blue.
            float dim = bkTown ? 1f : FloorDim * (plain ? 1f : 0.92f + 0.16f * U(1));
            float warm = plain ? 0f : (U(2) - 0.5f) * 0.14f;
            look.r = dim * (1f + warm);
            look.g = dim * (1f + warm * 0.3f);
            look.b = dim * (1f - warm);
            look.sat = bkTown ? 1f : plain ? 0.9f : 0.78f + 0.27f * U(3);
            // The multiplier 3.999 keeps U = 1 from reaching 4, so patterns run from 0 to 3. The
            // same applies to 5.999 for odds, which then runs from 2 to 7.
            look.pattern = plain ? -1 : (int)(U(4) * 3.999f);
            look.blot = 0.12f + 0.12f * U(5);
            look.scale = 0.16f + 0.26f * U(6);
            float angle = U(7) * Mathf.PI;
            look.ax = Mathf.Cos(angle);
            look.ay = Mathf.Sin(angle);
            look.ox = U(8) * 97f;
            look.oy = U(9) * 97f;
            look.favA = (int)(U(10) * 64f);
            look.favB = (int)(U(11) * 64f);
            look.odds = plain ? 5 : 2 + (int)(U(12) * 5.999f);
            // Only real rooms get a centre and radius for the radial pattern. The radius is at
            // least 3. Otherwise cx, cy and rad keep the default value from the failed lookup.
            if (!plain && room < w.map.rooms.Count)
            {
                Room r = w.map.rooms[room];
                look.cx = r.center.x;
                look.cy = r.center.y;
                look.rad = Mathf.Max(3f, Mathf.Min(r.rect.width, r.rect.height) * 0.5f);
            }
            looks[room] = look;
            return look;
        }

        /// <summary>
        /// This averages the looks of every floor tile in the 5×5 block around (X, Y), so colours
        /// blend across room borders over about two tiles. For example, 10 floor tiles in room A
        /// and 5 in room B weight A at 2/3. Each tile is looked up at its centre.
        /// </summary>
        void Tone(int X, int Y, out Vector3 rgb, out float sat)
        {
            FloorMap map = w.map;
            rgb = Vector3.zero;
            sat = 0f;
            int n = 0;
            for (int dy = -2; dy <= 2; dy++)
            {
                for (int dx = -2; dx <= 2; dx++)
                {
                    if (map.Get(X + dx, Y + dy) != Tile.Floor) continue;
                    FloorLook look = LookOf(map.RoomAt(new Vector2(X + dx + 0.5f, Y + dy + 0.5f)));
                    rgb += new Vector3(look.r, look.g, look.b);
                    sat += look.sat;
                    n++;
                }
            }
            // A block with no floor takes the outside look unchanged.
            if (n == 0)
            {
                FloorLook outside = LookOf(-1);
                rgb = new Vector3(outside.r, outside.g, outside.b);
                sat = outside.sat;
                return;
            }
            rgb /= n;
            sat /= n;
        }

        /// <summary>
        /// This returns a brightness multiplier: plain looks give 1, and a noise value of 0.62 also
        /// maps to 1.
        /// </summary>
        static float Pattern(FloorLook L, float x, float y)
        {
            if (L.pattern < 0) return 1f;
            float v;
            switch (L.pattern)
            {
                case 0:
                    v = Noise(x * L.scale + L.ox, y * L.scale + L.oy) * 0.65f
                      + Noise(x * L.scale * 2.7f + L.oy, y * L.scale * 2.7f + L.ox) * 0.35f;
                    break;
                // These are streaks that are stretched along the direction (ax, ay) and narrow
                // across it.
                case 1:
                {
                    float along = x * L.ax + y * L.ay;
                    float across = -x * L.ay + y * L.ax;
                    v = Noise(along * L.scale * 0.35f + L.ox, across * L.scale * 3.2f + L.oy) * 0.7f
                      + Noise(along * 1.1f + L.oy, across * 1.1f) * 0.3f;
                    break;
                }
                case 2:
                    v = Noise(x * L.scale * 1.5f + L.ox, y * L.scale * 1.5f + L.oy);
                    // This turns the noise into three flat brightness steps.
                    v = v > 0.62f ? 0.12f : v > 0.52f ? 0.4f : 0.78f;
                    break;
                default:
                {
                    // This is a radial falloff from the room centre, measured in room radii.
                    float r = Mathf.Sqrt((x - L.cx) * (x - L.cx) + (y - L.cy) * (y - L.cy)) / L.rad;
                    v = Mathf.Clamp01(1.05f - r * 0.6f) * 0.75f + Noise(x * 0.8f + L.ox, y * 0.8f + L.oy) * 0.25f;
                    break;
                }
            }
            // The result is quantised to 28ths. For example, v = 1 and blot = 0.2 give 1.167, then
            // 32.68 × 28 rounds to 33, which yields 33/28 ≈ 1.179.
            return Mathf.Round((1f + (v - 0.62f) * L.blot * 2.2f) * 28f) / 28f;
        }

        /// <summary>
        /// This pulls each channel toward luma by sat: 0 gives grey, 1 keeps the colour and values
        /// above 1 boost it. It then scales each channel by tone and f, clamps to 0–255 and passes
        /// alpha through.
        /// </summary>
        static Color32 Ground(Color32 c, Vector3 tone, float sat, float f, byte a = 255)
        {
            float luma = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
            return new Color32(
                (byte)Mathf.Clamp((luma + (c.r - luma) * sat) * tone.x * f, 0f, 255f),
                (byte)Mathf.Clamp((luma + (c.g - luma) * sat) * tone.y * f, 0f, 255f),
                (byte)Mathf.Clamp((luma + (c.b - luma) * sat) * tone.z * f, 0f, 255f),
                a);
        }

        /// <summary>
        /// This is value noise with hashed corner values in [0,1], blended with the smoothstep 3t²
        /// − 2t³. It has no seed, so callers vary it with offsets.
        /// </summary>
        static float Noise(float x, float y)
        {
            float R(int ix, int iy) { return (Hash(ix * 7 + 13, iy * 11 + 5) & 1023) / 1023f; }
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float tx = x - x0, ty = y - y0;
            tx = tx * tx * (3f - 2f * tx);
            ty = ty * ty * (3f - 2f * ty);
            return Mathf.Lerp(Mathf.Lerp(R(x0, y0), R(x0 + 1, y0), tx),
                              Mathf.Lerp(R(x0, y0 + 1), R(x0 + 1, y0 + 1), tx), ty);
        }

        Color32 Mud(Color32 sand, float x, float y, int px, int py)
        {
            float dist = MudDist(x, y);
            // The edge threshold wobbles by roughly ±0.65, so the mud border is ragged rather than
            // following the segment width.
            float edge = (Noise(x * 0.9f, y * 0.9f) - 0.5f) * 0.9f + (Noise(x * 3.1f + 40f, y * 3.1f) - 0.5f) * 0.4f;
            if (dist > edge) return sand;
            // Points more than 0.7 inside the edge are wet.
            Color32 c = dist < edge - 0.7f ? MudWet : MudCol;
            // These are two wheel ruts about 0.72 either side of the road centre line, 0.09 wide,
            // broken where the noise falls low.
            if (Mathf.Abs(Mathf.Abs(x - RoadX(y)) - 0.72f) < 0.09f && dist < edge - 0.3f && Noise(x * 2f, y * 0.6f + 9f) > 0.3f)
                c = MudRut;
            float wet = Noise(x * 0.55f + 50f, y * 0.55f + 20f);
            // Patches where the low-frequency wet noise exceeds 0.8 become puddles. The band up to
            // 0.815 forms a rut-coloured rim, and sparse hashed cells get highlights.
            if (dist < edge - 0.45f && wet > 0.8f)
            {
                if (wet < 0.815f)
                    c = MudRut;
                else if (((Hash((int)(x * 4f) + 3, (int)(y * 10f)) & 7) == 0 && wet > 0.83f)
                      || ((Hash((int)(x * 16f) + 3, (int)(y * 16f)) & 31) == 0 && wet < 0.84f))
                    c = PuddleHi;
                else
                    c = Puddle;
            }
            else if (dist < edge - 0.2f && (Hash((int)(x * 16f), (int)(y * 16f)) & 63) == 0)
            {
                c = MudRut;
            }
            // Blending at 0.84 lets a little sand show through every mud colour.
            return Color32.Lerp(sand, c, 0.84f);
        }

        /// <summary>
        /// This mixes two ints into a non-negative int. The unsigned shifts keep the sign bit from
        /// spreading, and the final mask clears it.
        /// </summary>
        static int Hash(int x, int y)
        {
            int h = x * 73856093 ^ y * 19349663;
            h = (h ^ (int)((uint)h >> 13)) * 1540483477;
            return (h ^ (int)((uint)h >> 15)) & int.MaxValue;
        }

        /// <summary>
        /// Each call allocates a new array, and an unknown biome gets an empty one.
        /// </summary>
        static int[] DoorLike(string biome)
        {
            switch (biome)
            {
                case "desert": return new int[] { 3, 6 };
                case "town": return new int[] { 2, 3, 6, 7 };
                case "plantation": return new int[] { 4 };
                case "city": return new int[] { 4, 7 };
                case "mine": return new int[] { 2, 5 };
                case "canyon": return new int[] { 2 };
                case "bayou": return new int[] { 3 };
                case "fort": return new int[] { 2 };
                default: return new int[0];
            }
        }

        /// <summary>
        /// This loads prefix + i for i in [from, to), skipping indices in skip, and stops at the
        /// first missing or unreadable sprite. For example, from 0 to 5 with skip {2} and sprite 3
        /// missing yields sprites 0 and 1. A blank size×size image is added only when nothing
        /// loaded and from is 0, otherwise the set can be empty.
        /// </summary>
        static List<Color32[]> PixSet(string prefix, int from, int to, int size = 32, int[] skip = null)
        {
            var set = new List<Color32[]>();
            for (int i = from; i < to; i++)
            {
                if (skip != null && System.Array.IndexOf(skip, i) >= 0) continue;
                Sprite sprite = Art.TryGet(prefix + i);
                if (sprite == null || !sprite.texture.isReadable) break;
                set.Add(sprite.texture.GetPixels32());
            }
            if (set.Count == 0 && from == 0) set.Add(new Color32[size * size]);
            return set;
        }

        static Color32[] Pix(string key, int size = 32)
        {
            Sprite sprite = Art.Get(key);
            // A missing or unreadable sprite yields a blank size×size image.
            if (sprite == null || !sprite.texture.isReadable) return new Color32[size * size];
            return sprite.texture.GetPixels32();
        }

        Actor Get(int id)
        {
            // A pooled actor keeps whatever its last owner set, so everything below is reset to a
            // neutral state. Each layer is disabled until a sync call turns it on.
            if (!actors.TryGetValue(id, out Actor a))
            {
                a = pool.Count > 0 ? pool.Pop() : NewActor();
                a.go.SetActive(true);
                a.sr.enabled = true;
                a.sr.transform.localRotation = Quaternion.identity;
                a.sr.transform.localPosition = Vector3.zero;
                a.sr.transform.localScale = Vector3.one;
                a.sr.color = Color.white;
                a.sr.flipX = false;
                a.sr.flipY = false;
                a.sr.sharedMaterial = Art.BodyMat;
                a.shadow.enabled = false;
                a.extra.enabled = false;
                a.glow.enabled = false;
                a.line.enabled = false;
                a.label.gameObject.SetActive(false);
                a.bar.enabled = false;
                a.barFill.enabled = false;
                a.tag.enabled = false;
                a.tag2.enabled = false;
                a.label2.gameObject.SetActive(false);
                a.bar.sharedMaterial = Art.SpriteMat;
                a.barFill.sharedMaterial = Art.SpriteMat;
                a.bar.color = Color.white;
                a.barFill.color = Color.white;
                a.bar.transform.localRotation = Quaternion.identity;
                a.barFill.transform.localRotation = Quaternion.identity;
                a.label.characterSize = 0.07f;
                a.label.color = Color.white;
                a.extra.flipY = false;
                a.extra.transform.localRotation = Quaternion.identity;
                a.extra.transform.localScale = Vector3.one;
                a.extra.color = Color.white;
                a.tag2.transform.localRotation = Quaternion.identity;
                a.tag2.transform.localScale = Vector3.one;
                a.extra.sharedMaterial = Art.SpriteMat;
                a.glow.sharedMaterial = Art.SpriteMat;
                a.glow.transform.localRotation = Quaternion.identity;
                a.glow.transform.localPosition = Vector3.zero;
                // Setting flashSet to −1 first makes sure SetFlash writes 0, since the equality
                // check would otherwise skip it.
                a.flashSet = -1f;
                SetFlash(a, 0f, Color.white);
                // The fresh flag makes Moving seed lastPos from the first position instead of
                // measuring a jump from the old owner's spot.
                a.fresh = true;
                a.wasSpawning = false;
                a.wasOpen = false;
                a.moveT = a.walkT = a.recoil = a.ghostT = a.emitT = a.openT = a.rustle = 0f;
                a.lastStep = -1;
                actors[id] = a;
            }
            // Marking the actor seen keeps Sync from freeing it this frame.
            a.seen = true;
            return a;
        }

        Actor NewActor()
        {
            // The child renderers are created under the actor in this order and sort by their
            // pivot. The line and labels get fixed high sorting orders so they draw above world
            // sprites.
            var a = new Actor { go = new GameObject("Actor") };
            SpriteRenderer Child(string name)
            {
                var go = new GameObject(name);
                go.transform.SetParent(a.go.transform, false);
                var sr = go.AddComponent<SpriteRenderer>();
                sr.spriteSortPoint = SpriteSortPoint.Pivot;
                sr.sharedMaterial = Art.SpriteMat;
                return sr;
            }
            a.go.transform.SetParent(entRoot, false);
            a.shadow = Child("Shadow");
            a.shadow.sprite = Art.Get("fx_shadow");
            a.glow = Child("Glow");
            a.sr = Child("Body");
            a.sr.sharedMaterial = Art.BodyMat;
            a.extra = Child("Extra");
            a.bar = Child("Bar");
            a.barFill = Child("BarFill");
            a.tag = Child("Tag");
            a.tag2 = Child("Tag2");

            var lineGo = new GameObject("Line");
            lineGo.transform.SetParent(a.go.transform, false);
            a.line = lineGo.AddComponent<LineRenderer>();
            a.line.positionCount = 2;
            a.line.useWorldSpace = true;
            a.line.widthMultiplier = 0.05f;
            a.line.sharedMaterial = Art.AddMat;
            a.line.sortingOrder = 25000;
            a.line.numCapVertices = 0;

            var labelGo = new GameObject("Label");
            labelGo.transform.SetParent(a.go.transform, false);
            a.label = labelGo.AddComponent<TextMesh>();
            a.label.font = Art.Body;
            a.label.fontSize = 48;
            a.label.characterSize = 0.07f;
            a.label.anchor = TextAnchor.MiddleCenter;
            var labelMr = labelGo.GetComponent<MeshRenderer>();
            labelMr.sharedMaterial = Art.Body.material;
            labelMr.sortingOrder = 26000;

            var label2Go = new GameObject("Label2");
            label2Go.transform.SetParent(a.go.transform, false);
            a.label2 = label2Go.AddComponent<TextMesh>();
            a.label2.font = Art.Title;
            a.label2.fontSize = 48;
            a.label2.characterSize = 0.085f;
            a.label2.anchor = TextAnchor.MiddleCenter;
            var label2Mr = label2Go.GetComponent<MeshRenderer>();
            label2Mr.sharedMaterial = Art.Title.material;
            label2Mr.sortingOrder = 26000;
            return a;
        }

        /// <summary>
        /// The caller removes the id from actors, and Get reactivates and resets the actor on
        /// reuse.
        /// </summary>
        void Free(Actor a)
        {
            a.go.SetActive(false);
            a.seen = false;
            pool.Push(a);
        }

        void SetFlash(Actor a, float f, Color c)
        {
            // The block is rewritten only when f changes. A call with the same f but a new colour
            // leaves the old colour in place.
            if (Mathf.Approximately(a.flashSet, f)) return;
            a.flashSet = f;
            a.sr.GetPropertyBlock(a.mpb);
            a.mpb.SetFloat("_Flash", f);
            a.mpb.SetColor("_FlashColor", c);
            a.sr.SetPropertyBlock(a.mpb);
        }

        void Shadow(Actor a, Vector2 feet, float width, float lift = 0f)
        {
            a.shadow.enabled = true;
            a.shadow.transform.position = new Vector3(feet.x, feet.y - 0.05f, 0f);
            // The shadow shrinks 15% and fades 25% per unit of lift, with scale floored at half
            // size. For example, lift 2 gives scale 0.7 × width and alpha 0.5, and alpha reaches 0
            // at lift 4.
            float s = width * Mathf.Clamp(1f - lift * 0.15f, 0.5f, 1f);
            a.shadow.transform.localScale = new Vector3(s, s, 1f);
            a.shadow.sortingOrder = -31000;
            a.shadow.color = new Color(1f, 1f, 1f, Mathf.Clamp01(1f - lift * 0.25f));
        }

        void Light(Actor a, Vector2 pos, float size, Color c, int order)
        {
            a.glow.enabled = true;
            a.glow.sprite = Art.Glow;
            a.glow.sharedMaterial = Art.AddMat;
            a.glow.transform.position = pos;
            a.glow.transform.rotation = Quaternion.identity;
            // Only half of LightMul's excess is applied to the size: LightMul 2 makes a glow 1.5×
            // larger. Dark biomes cut glow alpha to 30%.
            size *= 1f + (LightMul - 1f) * 0.5f;
            a.glow.transform.localScale = new Vector3(size * 0.5f, size * 0.5f, 1f);
            a.glow.color = new Color(c.r, c.g, c.b, Mathf.Min(1f, c.a * (DarkBiome ? 0.3f : 1f)));
            a.glow.sortingOrder = order;
        }

        /// <summary>
        /// This reports movement for 0.12 s after the last step over 0.004 units, so brief stops
        /// don't break the walk. Speed divides by at least 1/60 s to avoid spikes on tiny frames. A
        /// fresh actor measures zero movement on its first call.
        /// </summary>
        bool Moving(Actor a, Vector2 pos, float dt, out float speed)
        {
            speed = 0f;
            if (a.fresh)
            {
                a.lastPos = pos;
                a.fresh = false;
            }
            float moved = (pos - a.lastPos).magnitude;
            if (moved > 0.004f)
            {
                a.moveT = 0.12f;
                if (dt > 0f) speed = moved / Mathf.Max(dt, 1f / 60f);
            }
            else
            {
                a.moveT -= dt;
            }
            a.lastPos = pos;
            return a.moveT > 0f;
        }

        public void Sync(float dt)
        {
            if (w == null) return;
            UpdateLight(dt);
            // Clearing seen here lets Get mark every actor touched this frame, and the sweep below
            // frees the rest.
            foreach (Actor actor in actors.Values) actor.seen = false;
            float now = Time.time;

            foreach (var (cell, barSr) in bars)
                barSr.enabled = w.IsLockedDoor(cell.x, cell.y);

            UpdateFog(dt, false);
            UpdateOutside();

            // The decoy renderer is created once, and it fades out over the last half second of
            // decoyT.
            if (decoySr == null)
            {
                decoySr = new GameObject("Decoy").AddComponent<SpriteRenderer>();
                decoySr.transform.SetParent(transform, false);
                decoySr.sharedMaterial = Art.SpriteMat;
                decoySr.spriteSortPoint = SpriteSortPoint.Pivot;
            }
            decoySr.enabled = w.player.decoyT > 0f;
            if (decoySr.enabled)
            {
                decoySr.sprite = Art.TryGet("ut_decoyhat");
                decoySr.transform.position = w.player.decoyPos;
                decoySr.transform.localScale = Vector3.one * 1.5f;
                decoySr.sortingOrder = Order(w.player.decoyPos.y, 0);
                decoySr.color = new Color(1f, 1f, 1f, Mathf.Clamp01(w.player.decoyT * 2f));
            }

            for (int i = 0; i < entrances.Count; i++)
            {
                var (sr, col, burning) = entrances[i];
                float pulse = burning ? 0.7f + 0.3f * Mathf.Sin(now * 3.2f) : 0.8f + 0.2f * Mathf.Sin(now * 2f + i);
                sr.color = new Color(col.r, col.g, col.b, col.a * pulse);
                // Random.value < dt × 3 gives about three glints per second on average,
                // independent of frame rate. Burning entrances emit embers at about four per
                // second instead.
                if (!burning && UnityEngine.Random.value < dt * 3f)
                    Puff((Vector2)sr.transform.position + UnityEngine.Random.insideUnitCircle * 0.9f, "fx_glint", new Color(1f, 0.9f, 0.5f), 0.7f, Vector2.up * 0.6f, 1f, 1f, 22000, 0f, 0f);
                if (burning && UnityEngine.Random.value < dt * 4f)
                    Puff((Vector2)sr.transform.position + UnityEngine.Random.insideUnitCircle * 1.1f, "px", new Color(1f, 0.35f, 0.1f), 0.9f, Vector2.up * 1.2f, 1f, 0.4f, 22000, 0f, 0f);
            }

            SyncPlayer(now, dt);
            Meta.SeeWorld(w);
            foreach (Enemy enemy in w.enemies) SyncEnemy(enemy, now, dt);
            BossArmsEnd();
            foreach (Ally ally in w.allies) SyncAlly(ally, now, dt);
            foreach (Bouncer bouncer in w.bouncers) SyncBouncer(bouncer, now, dt);
            foreach (Bullet bullet in w.bullets) SyncBullet(bullet, now, dt);
            foreach (Prop prop in w.props) SyncProp(prop, now, dt);
            foreach (Pickup pickup in w.pickups) SyncPickup(pickup, now, dt);
            foreach (Chest chest in w.chests) SyncChest(chest, now, dt);
            foreach (Hazard hazard in w.hazards) SyncHazard(hazard, now, dt);
            foreach (Bomb bomb in w.bombs) SyncBomb(bomb, now, dt);
            foreach (Npc npc in w.npcs) SyncNpc(npc, now, dt);
            foreach (Rider rider in w.riders) SyncRider(rider, now, dt);
            SyncItemKit(now, dt);
            SpaceNameTags();
            if (w.dog != null) SyncDog(w.dog, now, dt);

            // Ids are collected first because removing entries from actors while iterating over it
            // would throw.
            toFree.Clear();
            foreach (var kv in actors)
                if (!kv.Value.seen) toFree.Add(kv.Key);
            foreach (int id in toFree)
            {
                Free(actors[id]);
                actors.Remove(id);
            }

            UpdatePits();
            UpdateWater(now);
            UpdateScenery(now, dt);
            SyncRooms2(now, dt);
            Ambient(now, dt);
            UpdateFx(dt);
        }

        /// <summary>
        /// This picks a step sound key by biome and falls back to "Footstep" when Snd lacks that
        /// key.
        /// </summary>
        string StepSound()
        {
            string key;
            switch (w.Biome.biome)
            {
                case Biome.Town:
                case Biome.Bayou:
                    key = "Step_wood";
                    break;
                case Biome.Forest:
                case Biome.Plantation:
                    key = "Step_grass";
                    break;
                case Biome.Mine:
                case Biome.City:
                    key = "Step_stone";
                    break;
                default:
                    key = "Step_dirt";
                    break;
            }
            if (!Snd.Has(key)) return "Footstep";
            return key;
        }
    }
}
