using System.Collections.Generic;
using System.Globalization;
using Rogue.Sim;
using UnityEngine;

namespace Rogue.View
{
    // Living the fiction: smiths work their anvils, lanterns flicker, stores get signs,
    // tufts of grass sway, critters roam the rooms; walls and fronts throw sun shade.
    public partial class WorldView : MonoBehaviour
    {
        void SyncSmiths(float time, float dt)
        {
            foreach (var n in w.npcs)
            {
                if (n.kind != Interact.Smith || !actors.TryGetValue(n.id, out var ai)) continue;
                if (!smithViews.TryGetValue(n.id, out var sv))
                {
                    sv = new SmithView();
                    // best holds a squared distance, so anvils are searched within about 2.55
                    // tiles; with none found the smith never swings and keeps no hot iron.
                    float best = 6.5f;                                                       // the nearest anvil within reach
                    foreach (var p in w.props)
                        if (p.art == "anvil" && (p.pos - n.pos).sqrMagnitude < best)
                        {
                            best = (p.pos - n.pos).sqrMagnitude;
                            sv.anvil = p.pos;
                            sv.found = true;
                        }
                    var hot = Art.TryGet("fx_hotiron");
                    // The glowing workpiece is made once when the smith's view is first built; if
                    // the art or rooms2Root is missing then, it is never added later.
                    if (sv.found && hot != null && rooms2Root != null) sv.iron = Make2("HotIron", hot, sv.anvil, 0, null);
                    smithViews[n.id] = sv;
                }
                var ham = Art.TryGet("ch_hammer");
                if (!sv.found || ham == null) continue;
                const float pd = 0.625f, pg = 1.25f, ps = 0.15f;
                int dir = sv.anvil.x >= n.pos.x ? 1 : -1;
                Vector2 hitP = sv.anvil + new Vector2(-dir * 0.1f, 0.58f);                  // the striking corner
                Vector2 strapP = n.pos + new Vector2(dir * 0.34f, 0.78f);                   // his hand, behind his right shoulder
                // Squared distance, so the hammer rests when the player is within about 1.55
                // tiles; the clang below carries up to 12 tiles.
                bool near = (w.player.pos - n.pos).sqrMagnitude < 2.4f;
                var tr = ai.extra; tr.enabled = true; tr.sprite = ham; tr.color = Color.white; tr.flipX = tr.flipY = false;
                tr.sharedMaterial = Art.SpriteMat; tr.transform.localScale = Vector3.one;
                tr.sortingOrder = ai.sr.sortingOrder + 1;                                   // ... covering his head as his hand goes over it
                if (near)                                                                    // face it: at rest, head down
                {
                    tr.transform.position = n.pos + new Vector2(dir * 0.28f, 0.5f);
                    tr.transform.rotation = Quaternion.Euler(0, 0, 180f - dir * 12f);
                    sv.lastC = 0;
                }
                else
                {
                    // u is the phase within one swing, 0..1 at pg swings per second; the per-id
                    // offset keeps neighbouring smiths out of step.
                    float u = (time * pg + n.id * 0.31f) % 1f;
                    // Every fourth whole swing is a flourish with the hammer held high, and the
                    // strike test below skips it so no sparks or clang fire.
                    bool showman = (int)(time * pg + n.id * 0.31f) % 4 == 3;                // a stage beat — it rides the hammer up
                    // Swing phases as fractions of the 0.8 s cycle: raise over the first 0.5, slam
                    // down over the next 0.12, then a small damped ring on the anvil for the rest.
                    float r = showman ? 0.15f
                        : u < pd / pg ? Mathf.SmoothStep(0, 1, u / (pd / pg))
                        : u < (pd + ps) / pg ? 1 - (u - pd / pg) / (ps / pg)
                        : 0.04f * Mathf.Max(0, Mathf.Sin((u - (pd + ps) / pg) * 26f)) * (1 - u);   // stuck: iron rings on iron
                    Vector2 seg = hitP - strapP; float ang = Mathf.Atan2(seg.y, seg.x) * Mathf.Rad2Deg - 90;
                    tr.transform.position = strapP + new Vector2(-dir * 0.1f, 0.14f) * r;
                    tr.transform.rotation = Quaternion.Euler(0, 0, ang + dir * 105f * r);
                    ai.sr.transform.localPosition = new Vector3(0, r * 0.03f, 0);           // the working body quivers
                    // A strike fires on the frame where u crosses the impact point from below;
                    // lastC holds the previous phase and is reset to 0 while the player is near,
                    // so the first swing after leaving can still strike.
                    if (!showman && u >= (pd + ps) / pg && sv.lastC < (pd + ps) / pg)       // He struck! — sparks up off the iron, and a ring of clang
                    {
                        for (int i = 0; i < 6; i++)
                            Puff(hitP, "px", new Color(1f, 0.72f, 0.25f), Random.Range(0.25f, 0.45f),
                                new Vector2(Random.Range(-2.2f, 2.2f), Random.Range(1f, 3f)), 0.7f, 0.2f, ai.sr.sortingOrder + 3, 0f, 8f);
                        if ((w.player.pos - n.pos).sqrMagnitude < 12f * 12f)   // He's working — hear him strike
                            Snd.Play(Snd.Has("MeleeClang") ? "MeleeClang" : "HammerCock", 0.16f, 1.55f, 0.1f, 0f);
                    }
                    sv.lastC = u;
                }
                if (sv.iron != null)                                                        // the workpiece rests on the anvil, or dips to the quench
                {
                    sv.iron.transform.position = hitP + new Vector2(dir * 0.12f, -0.02f);
                    sv.iron.flipX = dir > 0;
                    sv.iron.sortingOrder = Order(sv.anvil.y - 0.22f, 0) + 1;
                    float glow = 0.82f + 0.18f * Mathf.Sin(time * 5f + n.id);
                    sv.iron.color = new Color(1f, glow, glow, 1);
                }
            }
        }
        void Scare(Vector2 at) { scarePos = at; scareT = 1.2f; }

        // ------------------------------------------------------------------
        // STREETS alive with small business: tufts of grass swaying,
        // lanterns flickering on the walls, signs in the city, shops dressed out.
        void BuildScenery()
        {
            tufts.Clear(); lamps.Clear(); critters.Clear();
            var map = w.map;
            var b = w.Biome;
            string look = b.Look;
            var root = new GameObject("Scenery").transform; root.SetParent(mapRoot, false);
            // the sway sets of this look's grass
            var tuftAnim = new List<Sprite[]>();
            for (int i = 0; i < 4; i++)
            {
                var seq = Art.SeqOpt($"sc_tuft_{look}_{i}", 6);                             // extended sway set where drawn
                if (seq != null && Art.TryGet($"sc_tuft_{look}_{i}_5") != null) tuftAnim.Add(seq);
                else if (i < 2) tuftAnim.Add(Art.Seq($"sc_tuft_{look}_{i}", 3));
            }
            // wild tufts out where weather and feet haven't been (denser off the cleared yards)
            int tufInt = b.biome switch { Biome.Desert => 15, Biome.Town => 42, Biome.Forest => 6,
                Biome.Plantation => 9, Biome.Mine => 40, Biome.Canyon => 14, Biome.Bayou => 6, Biome.Fort => 26, _ => 48 };
            for (int y = 0; y < map.h; y++)
                for (int x = 0; x < map.w; x++)
                {
                    // Tiles are keyed as y*map.w + x, the same index shopTiles and porchTiles use;
                    // store and porch floors stay bare.
                    if (map.Get(x, y) != Tile.Floor || shopTiles.Contains(y * map.w + x) || porchTiles.Contains(y * map.w + x)) continue;
                    if (b.biome == Biome.Town && w.Indoor) continue;
                    int h = Hash(x + 91, y + 17);
                    // Only about one in tufInt eligible floor tiles gets a tuft; the hash makes
                    // the layout the same every time a map is built.
                    if (h % tufInt != 0) continue;
                    var p = new Vector2(x + 0.2f + ((h >> 8) & 15) / 16f * 0.6f, y + 0.15f + ((h >> 12) & 15) / 16f * 0.6f);
                    // tuftAnim must not be empty here; the fallback loads at least the first two
                    // plain sway sets for that reason.
                    var seq = tuftAnim[(h >> 5) % tuftAnim.Count];
                    var tr = Make("Tuft", seq[1], p, Order(p.y), root);
                    tufts.Add(new Tuft { sr = tr, pos = p, frames = seq, phase = ((h >> 16) % 100) * 0.1f });
                }

            // lanterns on the streets: wall faces above a walkable tile, a couple per block
            if (b.biome == Biome.Town || b.biome == Biome.Plantation || b.biome == Biome.City
                || b.biome == Biome.Mine || b.biome == Biome.Fort)
                for (int y = 1; y < map.h; y++)
                    for (int x = 0; x < map.w; x++)
                    {
                        if (map.Get(x, y) != Tile.Wall || map.Get(x, y - 1) != Tile.Floor) continue;
                        // The same hash tests decide lantern spots here and sign spots below, with
                        // the %6 test inverted there, so a sign never lands on a lantern wall.
                        if ((Hash(x, y) >> 4) % 17 >= 14 || Hash(x + 5, y + 3) % 6 != 0 || HutWall(x, y) || HubRim(x, y)) continue;
                        var p = new Vector2(x + 0.5f, y + 0.12f);
                        var body = Make("Lantern", Art.Get("sc_lantern"), p, Order(p.y), root);
                        var glow = MakeMat("LanternGlow", Art.Glow, new Vector2(x + 0.5f, y + 0.4f), 18000, Art.AddMat, root);
                        glow.color = new Color(1f, 0.5f, 0.16f, 0.17f);
                        lamps.Add(new Lamp { glow = glow, body = body, frames = Art.SeqOpt("sc_lantern", 4), speed = 7f, seed = (x * 7 + y * 13) % 50 });
                    }

            // in the City a lit sign now and then, along the walls
            if (b.biome == Biome.City && !w.run.town)
                for (int y = 1; y < map.h; y++)
                    for (int x = 0; x < map.w; x++)
                    {
                        if (map.Get(x, y) != Tile.Wall || map.Get(x, y - 1) != Tile.Floor) continue;
                        int k = Hash(x + 11, y + 29);
                        if (k % 19 != 0 || (Hash(x, y) >> 4) % 17 >= 14 || Hash(x + 5, y + 3) % 6 == 0) continue;
                        if (shopTiles.Contains((y - 1) * map.w + x) || HutWall(x, y)) continue;
                        string pref = "sc_sign_";
                        int sk = (k >> 4) % 4;
                        var signs = Art.SeqOpt(pref + sk, 4); if (signs == null) continue;
                        var p = new Vector2(x + 0.5f, y + 0.05f);
                        var sr = Make("Sign", signs[0], p, Order(p.y), root);
                        lamps.Add(new Lamp { body = sr, frames = signs, speed = 3f, seed = (x * 5 + y * 3) % 40 });
                    }

            // a rug on the store floor, where drawn
            foreach (var r in map.rooms) if (r.type == RoomType.Shop)
                {
                    var rugIcon = Art.TryGet("dc_shop_rug");
                    if (rugIcon != null) Make("Rug", rugIcon, r.Center + new Vector2(0, -1f), -30699, root);
                }
            // a store gets dressed out: a storefront, or a hanging sign board over its door
            foreach (var ln in map.links)
            {
                if (ln.sealedShut || ln.tiles == null || ln.tiles.Length < 3) continue;
                bool aShop = map.rooms[ln.a].type == RoomType.Shop, bShop = map.rooms[ln.b].type == RoomType.Shop;
                if (!aShop && !bShop) continue;
                if (w.huts.ContainsKey(aShop ? ln.a : ln.b)) continue;                       // huts dress their own
                // Unit step from the shop side of the link to the other side, pointing away from
                // the store.
                var outside = aShop ? (Vector2)(ln.cellB - ln.cellA) : (Vector2)(ln.cellA - ln.cellB);
                var doorP = new Vector2(ln.tiles[1].x + 0.5f, ln.tiles[1].y + 0.5f);
                // storefront art where drawn; else the store reads as a store: hanging sign with lettering
                var front = Art.TryGet("sc_storefront"); var boardG = Art.TryGet("sc_storeboard");
                SpriteRenderer board;
                float sgnY;
                if (outside.y != 0 && front != null)                                                // display window on the outer wall, sign over it
                {
                    var fp = doorP + new Vector2(0, outside.y < 0 ? -0.5f : 0.5f);
                    board = Make("StoreFront", front, fp, Order(fp.y, 20), root);
                    sgnY = 1.375f;
                }
                else if (boardG != null)
                {
                    // a hanging sign on an iron bracket, over the doorway — a real store board
                    var bp = outside.x != 0 ? doorP + new Vector2(outside.x * 3.2f, 1.62f) : doorP + new Vector2(0, outside.y * 2.2f + 0.2f);
                    board = Make("StoreBoard", boardG, bp, 18200, root);                            // above the walls and tenant art
                    sgnY = 0.5f;
                    var post = Art.TryGet("sc_storepost");                                          // mast and crossarm pair it to the wall
                    if (post != null && outside.x != 0)
                        foreach (float d in new[] { 1.1f, 4.6f })
                        {
                            var pp = doorP + new Vector2(outside.x * d, 1.45f);
                            Make("StorePost", post, pp, Order(pp.y), root);
                        }
                }
                else continue;
                var ts = new GameObject("StoreText"); ts.transform.SetParent(board.transform, false);
                ts.transform.localPosition = new Vector3(0, sgnY, 0);
                var t = ts.AddComponent<TextMesh>(); t.font = Art.Title; t.fontSize = 64; t.characterSize = 0.05f;
                t.anchor = TextAnchor.MiddleCenter; t.text = Loc.T("GENERAL STORE"); t.color = new Color(0.20f, 0.09f, 0.05f);
                var mr = ts.GetComponent<MeshRenderer>(); mr.sharedMaterial = Art.Title.material; mr.sortingOrder = board.sortingOrder + 1;
            }

            // ---- the lived-in dressing: critters about the rooms ----
            // a few per room, deterministic
            foreach (var r in map.rooms)
            {
                if (r.type == RoomType.Boss || r.type == RoomType.Shop || r.secret || r.interior != null) continue;
                int nSigns = Hash(r.id * 7 + 3, w.run.floor + 11) % 3;
                int minSign = b.biome == Biome.Forest || b.biome == Biome.Plantation ? 1 : 0;
                // Forest and plantation rooms always get at least one critter; others get 0 to 2
                // from the hash.
                for (int i = minSign + nSigns, k = 0; k < i; k++)
                {
                    int h = Hash(r.id * 31 + k, 77 + w.run.floor);
                    CritterKind crk;
                    if (h % 5 == 0 && !w.Indoor) crk = CritterKind.Crow;
                    else crk = b.biome switch
                    {
                        Biome.Desert => CritterKind.Lizard, Biome.Town => w.Indoor ? CritterKind.Dog : CritterKind.Chicken,
                        Biome.City => CritterKind.Rat, Biome.Mine => CritterKind.Rat, Biome.Canyon => CritterKind.Lizard,
                        Biome.Fort => CritterKind.Chicken,                                            // a garrison clucks
                        Biome.Bayou => CritterKind.Butterfly, Biome.Forest => CritterKind.Butterfly, _ => (h & 64) != 0 ? CritterKind.Chicken : CritterKind.Squirrel
                    };
                    var rp = new Vector2(r.rect.xMin + 1.2f + ((h >> 3) % 100) / 100f * (r.rect.width - 2.4f),
                        r.rect.yMin + 1.2f + ((h >> 11) % 100) / 100f * (r.rect.height - 2.4f));
                    // A spawn point blocked by terrain is dropped, not moved, so a room can end up
                    // with fewer critters.
                    if (w.CircleBlocked(rp, 0.3f, true)) continue;
                    var seq = crk switch { CritterKind.Lizard => Art.Seq("cr_lizard", 2), CritterKind.Chicken => Art.Seq("cr_chicken", 4),
                        CritterKind.Rat => Art.Seq("cr_rat", 2), CritterKind.Butterfly => Art.Seq($"cr_butterfly{(h >> 5) % 3}", 2),
                        CritterKind.Dog => Art.Seq("cr_dog", 4), CritterKind.Squirrel => Art.Seq("cr_squirrel", 2), _ => Art.Seq("cr_crow", 4) };
                    critters.Add(new Critter { sr = Make("Critter", seq[0], rp, Order(rp.y), root), frames = seq, kind = crk,
                        room = r, pos = rp, home = rp, seed = ((h >> 7) % 100) * 0.1f, stateT = 1 + ((h >> 9) % 30) * 0.1f,
                        lift = crk == CritterKind.Butterfly ? 0.6f : 0f });
                }
            }
            BuildRooms2();
        }

        static Vector2 WorldRot(Vector2 v, float deg) => World.Rot(v, deg);

        // Spatial depth: wall relief, cast shadows, a lit floor ramp.
        static Sun SunOf(Biome b, bool town)
        {
            Sun S(float x, float y, float len, float dark) => new Sun { dir = new Vector2(x, y).normalized, len = len, dark = dark };
            if (town) return S(0.9f, -0.42f, 1.15f, 0.44f);      // day is day — but hills and houses make shade
            return b switch
            {
                Biome.Desert => S(0.72f, -0.70f, 0.80f, 0.34f),  // noon: short stubby shadow hugging the feet
                Biome.Town => S(0.80f, -0.60f, 0.95f, 0.36f),    // warm shadows out of the hills
                Biome.Plantation => S(0.88f, -0.48f, 1.20f, 0.36f),
                Biome.Canyon => S(0.85f, -0.52f, 1.30f, 0.40f),
                Biome.Fort => S(0.75f, -0.66f, 0.90f, 0.36f),
                Biome.City => S(0.70f, -0.70f, 0.80f, 0.30f),    // grid at noon: short hard lines, little hiding
                Biome.Forest => S(0.70f, -0.70f, 0.70f, 0.26f),  // canopy: thin light
                Biome.Bayou => S(0.75f, -0.66f, 0.75f, 0.26f),   // fog: shade soft and pale
                _ => S(0.60f, -0.80f, 0.55f, 0.30f),             // night: shadows under the moon
            };
        }
        // Height relief: walls and building fronts are taller, and the SAME sun is walked
        // through it per shadow — feet stand in the shade of whatever is between them and
        // the light source.
        void BuildHeights()
        {
            var map = w.map;
            sun = SunOf(w.Biome.biome, w.run.town);
            // The height grid is half-tile resolution: each map tile owns four cells, indexed (y*2
            // + (k>>1)) * hW + x*2 + (k&1).
            hW = map.w * 2; hH = map.h * 2;
            heights = new float[hW * hH];
            for (int y = 0; y < map.h; y++)
                for (int x = 0; x < map.w; x++)
                {
                    var t = map.Get(x, y);
                    if (t != Tile.Wall && t != Tile.Cracked) continue;
                    if (HubRim(x, y)) continue;                  // the Hall's basebar wall stands at the natural wall line
                    // All four half-tile cells of a wall tile take the full wall height.
                    for (int k = 0; k < 4; k++) heights[(y * 2 + (k >> 1)) * hW + x * 2 + (k & 1)] = WallH;
                }
            foreach (var p in w.props)
                if (p.tag != null && (p.tag.StartsWith("front:") || p.tag.StartsWith("home:")))
                {
                    // the front's MASSING: second-storey walls behind the
                    // arches/pillars — the sun throws the facade's shadow back over the ground below it
                    bool qh = p.tag.StartsWith("front:");
                    float ht = qh ? 3.7f : 2.7f, halfW = qh ? p.half.x - (p.tag == "front:doctor" ? 0.9f : 0.45f) : 2f;
                    float h2 = qh ? p.half.y * 2 - 1.7f : 3f;
                    float top = p.pos.y - p.half.y;
                    // Massing bounds are rounded to half-tile cells and clamped to the grid in the
                    // loops below, so a front near the map edge writes only its in-bounds part;
                    // Max keeps a taller wall already there.
                    var xa = Mathf.RoundToInt((p.pos.x - halfW) * 2f); var xb = Mathf.RoundToInt((p.pos.x + halfW) * 2f);
                    var ya = Mathf.RoundToInt((top + 0.5f) * 2f); var yb = Mathf.RoundToInt((top + h2) * 2f);   // back edge of the massing
                    for (int yy = Mathf.Max(0, ya); yy < Mathf.Min(hH, yb); yy++)
                        for (int xx = Mathf.Max(0, xa); xx < Mathf.Min(hW, xb); xx++)
                            heights[yy * hW + xx] = Mathf.Max(heights[yy * hW + xx], ht);
                }
            // a shadow that can't start above its own ground can't start at all: only floor within one
            // worst-case arc of a column the sun could actually read is walked
            nearTall = new bool[map.w * map.h];
            float maxH = w.run.town ? 3.7f : WallH;                  // walls and pillars both
            // Longest possible shadow vector: for the town sun, dir ≈ (0.906, -0.423) times
            // 3.7*1.15 gives about (3.85, -1.80), so cx = 5, cy = 3.
            var mx = sun.dir * (maxH * sun.len);
            int cx = Mathf.CeilToInt(Mathf.Abs(mx.x)) + 1, cy = Mathf.CeilToInt(Mathf.Abs(mx.y)) + 1;
            for (int y = 0; y < map.h; y++)
                for (int x = 0; x < map.w; x++)
                {
                    if (map.Get(x, y) != Tile.Floor) continue;
                    bool near = false;
                    for (int dy = 0; dy <= cy && !near; dy++)
                        for (int dx = 0; dx <= cx && !near; dx++)
                        {
                            int sx = x - dx, sy = y + dy;
                            if (sx < 0 || sy >= map.h) continue;
                            for (int k = 0; k < 4 && !near; k++) near = heights[(sy * 2 + (k >> 1)) * hW + sx * 2 + (k & 1)] > 0;
                        }
                    nearTall[y * map.w + x] = near;
                }
        }
        // Shade 0..1 where the sun is cut off by the relief, marched back toward the light.
        float ShadeAt(float x, float y)
        {
            if (heights == null) return 0;
            int cx = (int)x, cy = (int)y;
            // nearTall was filled by BuildHeights, so a floor with no tall cell within one
            // worst-case shadow reach returns 0 without marching; tiles outside the map also read
            // as unshaded.
            if (cx < 0 || cy < 0 || cx >= w.map.w || cy >= w.map.h || !nearTall[cy * w.map.w + cx]) return 0;
            float maxH = (w.run.town ? 3.7f : WallH) * sun.len;      // walls and pillars both
            float accum = 0;
            // Marches back toward the sun in 0.14 steps up to the tallest possible height times
            // sun.len; each sample reads the half-tile height grid, and the walk stops at the grid
            // edge or once shade passes 0.9.
            for (float t = 0.07f; t < maxH; t += 0.14f)
            {
                int X = (int)((x - sun.dir.x * t) * 2), Y = (int)((y - sun.dir.y * t) * 2);
                if (X < 0 || Y < 0 || X >= hW || Y >= hH) break;
                float h = heights[Y * hW + X] * sun.len;
                if (h <= t) continue;
                // Shade is stronger the closer the occluder is: at t = 0.07 under a wall whose
                // scaled height is 2, s = 1 - 0.5*0.07/2 ≈ 0.98, then fades to 0 as t nears h
                // within the last 0.45.
                float s = 1 - 0.5f * t / h;
                s *= Mathf.Clamp01((h - t) / 0.45f);
                if (s > accum) { accum = s; if (accum > 0.9f) break; }
            }
            return accum;
        }
        float FloorLight(int X, int Y, int px, int py, bool sTop, bool sLeft, bool sRight, bool sBot, bool dTL, bool dTR, bool shade)
        {
            float m = 1;
            if (sTop && py > 11) m *= 1f - 0.34f * Q((py - 11) / 20f);               // a crest on the floor presses down the light behind it
            else if (!sTop && (dTL || dTR))                                            // open ground against a wall corner dims too
            {
                float d = 99;
                if (dTL) d = Mathf.Min(d, Mathf.Sqrt(px * px + (31 - py) * (31 - py)));
                if (dTR) d = Mathf.Min(d, Mathf.Sqrt((31 - px) * (31 - px) + (31 - py) * (31 - py)));
                if (d < 14) m *= 1f - 0.22f * Q((14 - d) / 14f);
            }
            if (sLeft && px < 10) m *= 1f - 0.20f * Q((10 - px) / 10f);
            if (sRight && px > 22) m *= 1f - 0.16f * Q((px - 22) / 10f);
            if (sBot && py < 5) m *= 1f - 0.14f * ((5 - py) / 5f);
            // Samples shade at the centre of each 2x2 pixel block of the 32-pixel tile, so shading
            // steps in half-pixel pairs to match the sprite grid.
            if (shade) m *= 1f - sun.dark * ShadeAt(X + (((px & ~1) + 1) / 32f), Y + (((py & ~1) + 1) / 32f));
            return m;
        }

        // snapped to eighths, so a gradient lands on a few palette steps
        static float Q(float t) { t = Mathf.Clamp01(t); return Mathf.Round(t * t * 8f) / 8f; }
        static float FaceLight(int px, int py, bool jutL, bool jutR, bool endL, bool endR, bool noLip)
        {
            // Brightness rises in 4-pixel bands up the face, from 0.74 at the bottom to about 1.04
            // at py 28.
            float v = 0.74f + 0.30f * (Mathf.Floor(py / 4f) * 4f / 28f);
            if (py < 4) v *= 0.78f; else if (py < 7) v *= 0.9f;                          // the shadowed under-lip
            if (!noLip)
            {
                if (py >= 30) v *= 1.34f; else if (py >= 27) v *= 0.72f; else if (py >= 24) v *= 0.88f;     // a ledge's face: lit toe, shaded short side
            }
            if (jutL && px < 16) v *= 0.52f + 0.48f * (px / 2 * 2) / 16f;
            if (jutR && px > 24) v *= 1f - 0.24f * Q((px - 24) / 8f);
            if (endL) { if (px < 2) v *= 1.24f; else if (px < 3) v *= 1.08f; }           // a wall end against open ground
            if (endR) { if (px > 29) v *= 0.62f; else if (px > 26) v *= 0.82f; }
            return v;
        }
        // a wall cell's own top: the crest, the lit short-sides, and the
        // shaded lip over the drop
        static float TopLight(int px, int py, bool oN, bool oW, bool oE, bool lip, float back)
        {
            float m = 1.08f;
            if (oN) { if (py >= 30) m *= 0.74f; else if (py >= 27) m *= 0.90f; }
            if (oW) { if (px < 2) m *= 1.3f; else if (px < 4) m *= 1.12f; }              // a wall end against open ground
            if (oE) { if (px > 29) m *= 0.6f; else if (px > 26) m *= 0.78f; else if (px > 22) m *= 0.92f; }   // a wall end against open ground
            if (lip) { if (py < 2) m *= 1.32f; else if (py < 4) m *= 1.12f; }
            return m * back;
        }

        // the darken of the cast pass; the plain sprite material where the shader is missing
        static Material CastMat
        {
            get
            {
                if (castMat == null)
                {
                    var sh = Shader.Find("Rogue/Cast");
                    // Cached once; with the shader absent, casts draw with the plain sprite
                    // material.
                    castMat = sh != null ? new Material(sh) : Art.SpriteMat;
                }
                return castMat;
            }
        }

        bool Indoors => w.Room?.interior != null;                   // walking a stage — huts and store floors
        void UpdateCasts()                                           // every object on the world shadows itself in its own sprite
        {
            bool stage = w.run.town && Indoors;
            // The cast offset is capped so town shadows stay at most 1.15 long and others 0.95; on
            // indoor town stages it is a fixed short 0.35.
            var la = sun.dir * (stage ? 0.35f : Mathf.Min(sun.len, w.run.town ? 1.15f : 0.95f));
            Shader.SetGlobalVector("_RogueSun", new Vector4(la.x, la.y, 2.6f, 0));
            foreach (var kv in actors)
            {
                var a = kv.Value;
                bool vis = a.go.activeSelf && a.shadow.enabled && a.sr.enabled && a.sr.sprite != null;
                // A cast child is created only once the actor is first visible, then kept and
                // toggled on later frames.
                if (!casts.TryGetValue(a, out var c))
                {
                    if (!vis) continue;
                    c = LightChild("Cast", a.go.transform, CastMat, -30990);
                    casts[a] = c;
                }
                c.enabled = vis;
                if (!vis) continue;
                c.sprite = a.sr.sprite; c.flipX = a.sr.flipX; c.flipY = a.sr.flipY;
                var tr = a.sr.transform;
                c.transform.position = tr.position; c.transform.rotation = tr.rotation; c.transform.localScale = tr.localScale;
                float shade = stage ? 0 : ShadeAt(tr.position.x, tr.position.y);   // town stages are floors under a roof: no relief to read
                // Dark biomes outside town use a fixed cast alpha; relief shade weakens the
                // actor's own cast by up to 80% so shadows don't double up.
                c.color = new Color(0.07f, 0.03f, 0.04f, ((DarkBiome && !w.run.town) ? 0.24f : sun.dark * 0.85f) * (1 - 0.8f * shade));
            }
        }

        static System.Collections.Generic.List<Pane> PanesOf(string sprite)
        {
            if (panes == null)
            {
                panes = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Pane>>();
                // Parsed once and cached for all callers; a missing resource leaves an empty
                // table, so every lookup returns null.
                var ta = UnityEngine.Resources.Load<UnityEngine.TextAsset>("facade_lights");
                if (ta != null)
                    foreach (var raw in ta.text.Split('\n'))
                    {
                        var s = raw.Trim().Split(';');
                        float N(int i) => float.Parse(s[i], System.Globalization.CultureInfo.InvariantCulture);
                        // N reads fields lazily, so this length check runs before any parse; a
                        // line needs a key, four numbers and a kind character.
                        if (s.Length < 6) continue;
                        if (!panes.TryGetValue(s[0], out var lst)) panes[s[0]] = lst = new System.Collections.Generic.List<Pane>();
                        lst.Add(new Pane { at = new UnityEngine.Vector2(N(1), N(2)), size = new UnityEngine.Vector2(N(3), N(4)), kind = s[5][0] });
                    }
            }
            return panes.TryGetValue(sprite, out var ls) ? ls : null;
        }
    }
}
