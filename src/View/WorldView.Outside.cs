/*
 * Builds the outdoor scenery around the dungeon map and keeps it in step with play, and rebuilds
 * the pit holes. BuildOutside first tears down anything from a previous build. It then makes a
 * tiled ground texture, a haze field texture holding distances to the visible dungeon (filled by
 * OutField), and full-board quads. It adds one cover mesh per hidden secret room and scatters
 * scenery sprites, parenting each sprite either to a room's cover or to a 16-cell grid node.
 * UpdateOutside uses the fields that build leaves behind (outCells, outCovers, outKept,
 * outFieldPx, outDist) to switch grid nodes by camera view, fade or remove covers by fogFade, and
 * redraw the field when the revealed count changes. UpdatePits flood-fills pit cells into
 * 4-connected groups and passes each group to PaintHole.
 */
using System.Collections.Generic;
using Rogue.Sim;
using UnityEngine;

namespace Rogue.View
{
    public partial class WorldView : MonoBehaviour
    {
        // ------------------------------------------ OUTSIDE -----

        // Build the outdoor board around the map: tiled ground, a haze field, and
        // one cover per hidden room with the scenery standing on it. Without the
        // shaders there is no outdoor board.
        private void BuildOutside()
        {
            // Every field is reset before any early return below, so a failed build leaves nothing
            // from the previous board behind; destroying outRoot also removes its covers, grid
            // nodes and kept scenery.
            foreach (OutCover pc in outCovers) OutKill(pc.mesh);
            if (outRoot != null) OutKill(outRoot.gameObject);
            outCells.Clear();
            outCovers.Clear();
            outRoot = null;
            outKept = null;
            // -1 can never equal a real revealed count, so the first UpdateOutside after a build
            // always recomputes the field.
            outRevealed = -1;
            outLook = null;
            OutKill(outGroundTex);
            OutKill(outFieldTex);
            OutKill(outGroundMat);
            OutKill(outHazeMat);
            OutKill(outQuad);
            outGroundTex = outFieldTex = null;
            outGroundMat = outHazeMat = null;
            outQuad = null;
            if (w == null) return;
            Shader gs = Shader.Find("Rogue/OutsideGround");
            Shader hs = Shader.Find("Rogue/OutsideHaze");
            if (gs == null || hs == null || !gs.isSupported || !hs.isSupported) return;

            bool town = w.run.town;
            RectInt st = Town.Street;
            // The farm rect widens the street by 34 cells left and right and 22 cells down and up;
            // a street at (10,5) sized 20x8 gives a farm at (-24,-17) sized 88x52.
            Rect farm = new(st.xMin - 34, st.yMin - 22, st.width + 68, st.height + 44);
            FloorMap map = w.map;
            BiomePick bp = default;
            bp.biome = town ? Content.BiomeByKey("desert") : w.Biome;
            OutLook look = town ? new OutLook { dim = 0.97f, density = 0.4f, reach = 12f,
                    haze = Rgb(70, 50, 34), fog = Rgb(226, 196, 150), hazeAmt = 0.8f,
                    wispAmt = 0.08f, shade = 0f }
                : OutLookFor(bp.biome.biome);
            outLook = look;
            bp.look = look;

            // The board is the map plus OutMargin cells on every side; outFW and outFH keep the
            // size for OutField.
            int W = outFW = map.w + OutMargin * 2;
            int H = outFH = map.h + OutMargin * 2;
            // The salt depends only on the floor and the low 16 bits of the seed, so a given floor
            // of a given run always lays out the same way; floor 2 with low seed bits 10 gives
            // 15838 + 310 + 5 = 16153.
            int salt = w.run.floor * 7919 + (int)(w.run.seed & 0xFFFFUL) * 31 + 5;

            outRoot = new GameObject("Outside").transform;
            outRoot.SetParent(mapRoot, false);
            outKept = new GameObject("Kept").transform;
            outKept.SetParent(outRoot, false);
            // The property block is created once and reused by every later build and fade.
            if (outMpb == null) outMpb = new MaterialPropertyBlock();

            // If there are no chunks for this look, the build stops with outLook null, and no
            // ground, haze or covers are made.
            List<Color32[]> shelf = bp.look.mass ? bkTops : bkFloors;
            if (shelf == null || shelf.Count == 0) { outLook = null; return; }

            // --- the tiling nobody can see the seam of -------------------------
            Color32[] tex = new Color32[1024 * 1024];
            // The ground texture is a grid of OutSpan-by-OutSpan tiles, each copied row by row
            // from a chunk stored row-major; a tile's chunk depends only on its position and the
            // salt.
            for (int ty = 0; ty < OutSpan; ty++)
                for (int tx = 0; tx < OutSpan; tx++)
                {
                    int pick = Hash(tx * 7 + salt, ty * 13 + 3);
                    // When the low 4 bits of the hash are below 11, or only one chunk exists,
                    // shelf[0] is used. The Count == 1 test also keeps the modulo below from
                    // dividing by zero.
                    Color32[] ch = (pick & 15) < 11 || shelf.Count == 1
                        ? shelf[0] : shelf[1 + (pick >> 5) % (shelf.Count - 1)];
                    // A skipped tile keeps default Color32 pixels, which the alpha pass below
                    // turns into opaque black.
                    if (ch == null || ch.Length < OutSpan * OutSpan) continue;
                    for (int row = 0; row < OutSpan; row++)
                        System.Array.Copy(ch, row * OutSpan, tex,
                            (ty * OutSpan + row) * 1024 + tx * OutSpan, OutSpan);
                }
            // The ground is fully opaque.
            for (int ci = 0; ci < tex.Length; ci++) tex[ci].a = 255;
            // Point filtering keeps pixel edges hard, and Repeat lets the texture tile across the
            // board; Apply with makeNoLongerReadable true drops the CPU-side copy after upload.
            outGroundTex = new Texture2D(1024, 1024, TextureFormat.RGBA32, false)
                { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Repeat };
            outGroundTex.SetPixels32(tex);
            outGroundTex.Apply(false, true);
            outGroundMat = new Material(gs);
            outGroundMat.SetTexture("_MainTex", outGroundTex);
            outGroundMat.SetFloat("_Span", OutSpan);
            outGroundMat.SetFloat("_Alpha", 1f);
            outGroundMat.SetColor("_Tint", new Color(look.dim, look.dim, look.dim, 1f));

            // --- fog beside it --------------------------------------------------
            // One translucent quad, every pixel a distance to the dungeon. Not one
            // per cell.
            outFieldTex = new Texture2D(W, H, TextureFormat.RGBA32, false, true)
                { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            // The pixel and distance buffers are kept as fields so OutField can rerun later
            // without allocating.
            outFieldPx = new Color32[W * H];
            outDist = new float[W * H];
            outHazeMat = new Material(hs);
            outHazeMat.SetTexture("_Field", outFieldTex);
            outHazeMat.SetColor("_Haze", look.haze);
            outHazeMat.SetColor("_Fog", look.fog);
            outHazeMat.SetVector("_Amt", new Vector4(look.hazeAmt, look.wispAmt, look.shade, 6f));
            // _Rect passes the board's lower-left corner in map coordinates and the reciprocal of
            // the board size.
            outHazeMat.SetVector("_Rect", new Vector4(-OutMargin, -OutMargin, 1f / W, 1f / H));
            outHazeMat.SetFloat("_Alpha", 1f);
            // OutField needs outDist, outFieldPx, outFieldTex and outLook, which are all set by
            // this point.
            OutField();

            // --- the ground and haze quads ----------------------------------------
            List<Vector4> homeRects = new() { town
                ? new Vector4(farm.x, farm.y, farm.width, farm.height)
                : new Vector4(-OutMargin, -OutMargin, W, H) };
            // One mesh is shared by the ground and haze layers, which differ only in material and
            // sort order.
            outQuad = OutMesh(homeRects);
            OutLayer("Ground", outRoot, outQuad, outGroundMat, OutGroundOrder);
            OutLayer("Haze", outRoot, outQuad, outHazeMat, OutHazeOrder);

            // --- which outdoor cell belongs to which secret room ---------------
            // Cells of hidden secret rooms belong to that room's cover; any other
            // solid map cell is dungeon ground.
            byte[] kind = new byte[W * H]; // 0 none, 1 ground, 2 own cover, 3 toward, 4 own hole
            short[] toward = new short[W * H];
            // Only map cells are classified here; margin cells start as kind 0.
            for (int ty = 0; ty < map.h; ty++)
                for (int tx = 0; tx < map.w; tx++)
                {
                    bool hole = map.Get(tx, ty) == Tile.Void;
                    int at = (ty + OutMargin) * W + tx + OutMargin;
                    int cv = secretCover == null ? -1 : secretCover[ty * map.w + tx];
                    // A void cell under a hidden cover becomes 4 and a solid one 2. A solid cell
                    // that is not under a hidden cover becomes 1. A void cell outside hidden
                    // covers stays 0.
                    if (cv >= 0 && OutHidden(cv))
                    {
                        kind[at] = (byte)(hole ? 4 : 2);
                        toward[at] = (short)cv;
                    }
                    else if (!hole) kind[at] = 1;
                }
            // Empty cells right beside a hidden room's cells join that room.
            for (int ty = 1; ty < H - 1; ty++)
                for (int tx = 1; tx < W - 1; tx++)
                    if (kind[ty * W + tx] == 0)
                        for (int ny = -1; ny <= 1; ny++)
                            for (int nx = -1; nx <= 1; nx++)
                            {
                                int nidx = (ty + ny) * W + tx + nx;
                                if (kind[nidx] == 2 || kind[nidx] == 4)
                                {
                                    kind[ty * W + tx] = 3;
                                    toward[ty * W + tx] = toward[nidx];
                                }
                            }

            // --- the rooms, and the scenery caught on them ----------------------
            Dictionary<int, OutCover> covers = new();
            Dictionary<int, List<Vector4>> runs = new();
            // Each row is split into horizontal runs of cells (kinds 2 to 4) owned by the same
            // room. For example, cells 4 to 7 of one row owned by room 5 become a single rect at x
            // 4 - OutMargin with width 4; setting tx to x1 skips the cells already taken.
            for (int ty = 0; ty < H; ty++)
                for (int tx = 0; tx < W; tx++)
                {
                    int at = ty * W + tx;
                    if (kind[at] < 2) continue;
                    int r = toward[at];
                    int x1 = tx;
                    while (x1 + 1 < W && kind[ty * W + x1 + 1] >= 2 && toward[ty * W + x1 + 1] == r) x1++;
                    if (!runs.TryGetValue(r, out List<Vector4> rects)) runs[r] = rects = new List<Vector4>();
                    rects.Add(new Vector4(tx - OutMargin, ty - OutMargin, x1 - tx + 1, 1f));
                    tx = x1;
                }
            foreach (KeyValuePair<int, List<Vector4>> rr in runs)
            {
                // Each room gets its own object holding ground and haze layers over its run mesh;
                // the haze sorts 700 above that cover's ground.
                OutCover oc = new() { room = rr.Key, go = new GameObject("Cover" + rr.Key) };
                oc.go.transform.SetParent(outRoot, false);
                oc.mesh = OutMesh(rr.Value);
                oc.ground = OutLayer("Ground", oc.go.transform, oc.mesh, outGroundMat, OutCoverOrder);
                oc.haze = OutLayer("Haze", oc.go.transform, oc.mesh, outHazeMat, OutCoverOrder + 700);
                covers[rr.Key] = oc;
                outCovers.Add(oc);
            }

            // --- scenery ---------------------------------------------------------
            if (!bp.look.mass && bp.look.density > 0f)
            {
                bp.kinds = new List<string>();
                bp.weights = new List<float>();
                bp.total = 0f;
                bp.seenKind = new HashSet<string>();
                AddDecor(bp.biome.decor, ref bp);
                AddDecor(bp.biome.cover, ref bp);
                if (bp.kinds.Count > 0)
                {
                    // Never on dungeon ground. Owned by the room it stands over.
                    bool[] nearRoom = OutDilate(kind, W, H, 32, 18);
                    Dictionary<int, OutCellNode> cells = new();
                    Color tint = new(look.dim, look.dim, look.dim, 1f);
                    // Candidate points sit on a 2-cell grid covering the board.
                    for (int cy = 0; cy * 2f < H; cy++)
                        for (int cx = 0; cx * 2f < W; cx++)
                        {
                            int ch = Hash(cx * 3 + salt, cy * 5 + salt * 7 + 11);
                            float dens = OutNoise(cx / 5f, cy / 5f, salt);
                            // The noise is stretched from 0.25 across 0.55, then eased with
                            // smoothstep, so blobs have soft edges.
                            dens = Mathf.Clamp01((dens - 0.25f) / 0.55f);
                            dens = dens * dens * (3f - 2f * dens);
                            // spot runs from 0.3 to 1.8 times the look's density; with density 0.4
                            // it ranges from 0.12 to 0.72. A point survives when the low 10 bits
                            // of its hash, scaled to 0..1, fall below spot.
                            float spot = look.density * Mathf.Lerp(0.3f, 1.8f, dens);
                            if ((ch & 1023) / 1023f >= spot) continue;
                            // Bits 10 to 17 and 18 to 25 of the hash jitter the point within its
                            // 2x2 square.
                            float wx = cx * 2f + ((ch >> 10) & 255) / 255f * 2f;
                            float wy = cy * 2f + ((ch >> 18) & 255) / 255f * 2f;
                            if (wx < 1f || wy < 1f || wx >= W - 1 || wy >= H - 1) continue;
                            if (!nearRoom[(int)wy * W + (int)wx]) continue;
                            // In town only points inside the farm rect survive, inset 3 cells at
                            // left and right, 1 at the bottom and 6 at the top.
                            if (town && (wx - OutMargin <= farm.xMin + 3f || wx - OutMargin >= farm.xMax - 3f
                                || wy - OutMargin <= farm.yMin + 1f || wy - OutMargin >= farm.yMax - 6f)) continue;
                            // A weighted pick: rem is uniform over the total weight, and weights
                            // are subtracted until it goes negative. With weights 2,1,1 and rem
                            // 2.5 it stops at k = 1. The last kind is taken if rem never drops
                            // below zero.
                            int pick = Hash(cx + 977, cy * 31 + salt);
                            float rem = (pick & 0xFFFF) / 65535f * bp.total;
                            int k = 0;
                            while (k < bp.kinds.Count - 1)
                            {
                                rem -= bp.weights[k];
                                if (rem < 0f) break;
                                k++;
                            }
                            string kd = bp.kinds[k];
                            int variants = Content.PropDefs.TryGetValue(kd, out PropDef pd) ? Mathf.Max(1, pd.variants) : 1;
                            Sprite sp = OutSprite(kd, (pick >> 16) % variants, bp.biome.Look) ?? OutSprite(kd, 0, bp.biome.Look);
                            if (sp == null) continue;
                            float ppu = sp.pixelsPerUnit;
                            // The footprint is the sprite's extent in world units measured from
                            // its pivot, padded by 0.15 and floored to cells. A 32x48 sprite at 32
                            // ppu, pivoted at (16,0) and placed at (10.5,7.2), covers columns
                            // 9..11 and rows 7..8.
                            float fX = wx - sp.pivot.x / ppu, fY = wy - sp.pivot.y / ppu;
                            int fx0 = Mathf.FloorToInt(fX - 0.15f), fx1 = Mathf.FloorToInt(fX + sp.rect.width / ppu + 0.15f);
                            int fy0 = Mathf.FloorToInt(fY - 0.15f), fy1 = Mathf.FloorToInt(fY + sp.rect.height / ppu + 0.15f);
                            if (fx0 < 0 || fy0 < 0 || fx1 >= W || fy1 >= H) continue;
                            // A footprint is rejected if it touches dungeon ground, cells of two
                            // rooms, or room cells mixed with empty cells. An all-empty footprint
                            // leaves want at -1 and makes free scenery. only records whether a
                            // cell of the room itself (kind 2) was touched.
                            bool blind = false, only = false, seen = false;
                            int want = -1;
                            for (int ty = fy0; ty <= fy1 && !blind; ty++)
                                for (int tx = fx0; tx <= fx1; tx++)
                                {
                                    int here = kind[ty * W + tx];
                                    if (here == 0) { seen = true; continue; }
                                    if (here == 1) { blind = true; break; } // dungeon ground holds nothing
                                    int cv = toward[ty * W + tx];
                                    if (want >= 0 && want != cv) { blind = true; break; }
                                    want = cv;
                                    if (here == 2) only = true;
                                }
                            if (blind || (want >= 0 && seen)) continue;
                            float px = wx - OutMargin, py = wy - OutMargin;
                            // Positions snap to 1/32 of a unit.
                            px = Mathf.Round(px * 32f) / 32f;
                            py = Mathf.Round(py * 32f) / 32f;
                            // Lower sprites get higher sort offsets: with H = 100 and wy = 40 the
                            // offset is 180, clamped to 0..620.
                            int so = Mathf.Clamp(Mathf.RoundToInt((H - wy) * 3f), 0, 620);
                            GameObject go = new(kd);
                            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
                            sr.sprite = sp;
                            sr.sharedMaterial = Art.SpriteMat;
                            sr.spriteSortPoint = SpriteSortPoint.Pivot;
                            // Four hash bits vary brightness from 0.92 to 1.04.
                            float sh = 0.92f + ((pick >> 20) & 15) / 15f * 0.12f;
                            sr.color = new Color(tint.r * sh, tint.g * sh, tint.b * sh, 1f);
                            go.transform.position = new Vector3(px, py, 0f);
                            // Scenery on a cover draws just above that cover's ground. Its OutItem
                            // keeps the free-scenery order for later, and keep is set only when
                            // the footprint touched no kind-2 cell.
                            if (want >= 0 && covers.TryGetValue(want, out OutCover oc))
                            {
                                go.transform.SetParent(oc.go.transform, false);
                                sr.sortingOrder = OutCoverOrder + 1 + so;
                                oc.items.Add(new OutItem { sr = sr, order = OutSceneryOrder + so, keep = !only });
                            }
                            else
                            {
                                // Free scenery is grouped into 16x16-cell nodes keyed hy * 1024 +
                                // hx. Nodes start inactive until UpdateOutside finds them in view,
                                // and x0,y0 are stored in map coordinates.
                                sr.sortingOrder = OutSceneryOrder + so;
                                int hx = Mathf.FloorToInt(wx / 16f), hy = Mathf.FloorToInt(wy / 16f);
                                int hk = hy * 1024 + hx;
                                if (!cells.TryGetValue(hk, out OutCellNode cn))
                                {
                                    cn = new OutCellNode { go = new GameObject("Cell" + hx + "_" + hy),
                                        x0 = hx * 16 - OutMargin, y0 = hy * 16 - OutMargin };
                                    cn.go.transform.SetParent(outRoot, false);
                                    cn.go.SetActive(false);
                                    cells[hk] = cn;
                                    outCells.Add(cn);
                                }
                                go.transform.SetParent(cn.go.transform, false);
                            }
                        }
                }
            }
        }
        /// <summary>
        /// Tries "prop_kind_vN" (for rock and boulder, a biome-specific name if one exists), first
        /// with a "_0" suffix and then without; variant 0 finally falls back to plain "prop_kind".
        /// </summary>
        private static Sprite OutSprite(string kind, int variant, string biomeKey)
        {
            string bare = "prop_" + kind + "_v" + variant;
            if (kind == "rock" || kind == "boulder")
            {
                string tiled = "prop_" + kind + "_" + biomeKey + "_v" + variant;
                if (Art.TryGet(tiled) != null || Art.TryGet(tiled + "_0") != null) bare = tiled;
            }
            Sprite s = Art.TryGet(bare + "_0") ?? Art.TryGet(bare);
            return s ?? (variant == 0 ? Art.TryGet("prop_" + kind) : null);
        }
        /// <summary>
        /// Creates a child object that draws the shared mesh with the given material and sort
        /// order, with shadows and light and reflection probes switched off.
        /// </summary>
        private MeshRenderer OutLayer(string name, Transform parent, Mesh mesh, Material mat, int order)
        {
            GameObject go = new(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.sortingOrder = order;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            return mr;
        }
        /// <summary>
        /// Each rect, given as (x, y, width, height), becomes a quad of four corners and two
        /// triangles (0,1,2) and (0,2,3). The mesh carries positions only.
        /// </summary>
        private static Mesh OutMesh(List<Vector4> rects)
        {
            Vector3[] v = new Vector3[rects.Count * 4];
            int[] t = new int[rects.Count * 6];
            for (int i = 0; i < rects.Count; i++)
            {
                Vector4 r = rects[i];
                v[i * 4] = new Vector3(r.x, r.y);
                v[i * 4 + 1] = new Vector3(r.x, r.y + r.w);
                v[i * 4 + 2] = new Vector3(r.x + r.z, r.y + r.w);
                v[i * 4 + 3] = new Vector3(r.x + r.z, r.y);
                t[i * 6] = i * 4; t[i * 6 + 1] = i * 4 + 1; t[i * 6 + 2] = i * 4 + 2;
                t[i * 6 + 3] = i * 4; t[i * 6 + 4] = i * 4 + 2; t[i * 6 + 5] = i * 4 + 3;
            }
            Mesh m = new() { name = "Outside" };
            // 16-bit indices reach only 65535, so larger meshes switch to 32-bit indices.
            if (v.Length > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.vertices = v;
            m.triangles = t;
            m.RecalculateBounds();
            return m;
        }
        /// <summary>
        /// A separable box dilation. Row sweeps mark cells within rx columns of a nonzero kind,
        /// then column sweeps mark cells within ry rows of a row mark. The ±100000 sentinels keep
        /// cells before the first hit unmarked. In a row whose only nonzero cell is 50, rx 32 marks
        /// cells 18..82.
        /// </summary>
        private static bool[] OutDilate(byte[] kind, int W, int H, int rx, int ry)
        {
            bool[] near = new bool[W * H];
            bool[] outp = new bool[W * H];
            for (int ty = 0; ty < H; ty++)
            {
                int b = -100000;
                for (int tx = 0; tx < W; tx++) { if (kind[ty * W + tx] != 0) b = tx; if (tx - b <= rx) near[ty * W + tx] = true; }
                b = 100000;
                for (int tx = W - 1; tx >= 0; tx--) { if (kind[ty * W + tx] != 0) b = tx; if (b - tx <= rx) near[ty * W + tx] = true; }
            }
            for (int tx = 0; tx < W; tx++)
            {
                int b = -100000;
                for (int ty = 0; ty < H; ty++) { if (near[ty * W + tx]) b = ty; if (ty - b <= ry) outp[ty * W + tx] = true; }
                b = 100000;
                for (int ty = H - 1; ty >= 0; ty--) { if (near[ty * W + tx]) b = ty; if (b - ty <= ry) outp[ty * W + tx] = true; }
            }
            return outp;
        }
        // Cell noise, interpolated: blobs are held together instead of speckling.
        private static float OutNoise(float x, float y, int salt)
        {
            // Lattice values come from the hash as 0..1 in 1024 steps and are blended bilinearly,
            // so the result stays within 0..1.
            int x0 = Mathf.FloorToInt(x);
            int y0 = Mathf.FloorToInt(y);
            float fx = x - x0;
            float fy = y - y0;
            // Smoothstep weights remove visible creases at lattice lines.
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            float V(int ix, int iy) => (Hash(ix * 17 + salt, iy * 29 + 101) & 1023) / 1023f;
            return Mathf.Lerp(Mathf.Lerp(V(x0, y0), V(x0 + 1, y0), fx), Mathf.Lerp(V(x0, y0 + 1), V(x0 + 1, y0 + 1), fx), fy);
        }
        // Distance from every outdoor pixel to the visible dungeon, written into
        // the haze field texture.
        private void OutField()
        {
            FloorMap map = w.map;
            int W = outFW, H = outFH;
            float[] dist = outDist;
            // 1e6 stands for "not reached yet".
            for (int i = 0; i < dist.Length; i++) dist[i] = 1e6f;
            // Solid map cells that are not under a hidden cover are the zero-distance sources, so
            // revealed rooms join the visible dungeon.
            for (int ty = 0; ty < map.h; ty++)
                for (int tx = 0; tx < map.w; tx++)
                {
                    if (map.Get(tx, ty) == Tile.Void) continue;
                    int cv = secretCover == null ? -1 : secretCover[ty * map.w + tx];
                    if (cv < 0 || !OutHidden(cv)) dist[(ty + OutMargin) * W + tx + OutMargin] = 0f;
                }
            // A two-pass chamfer transform: the forward pass pulls distances from the left and
            // upper neighbours, the backward pass from the right and lower ones. Diagonals cost
            // 1.41421, so results approximate straight-line distance in cells.
            for (int ty = 0; ty < H; ty++)
                for (int tx = 0; tx < W; tx++)
                {
                    int at = ty * W + tx;
                    float d = dist[at];
                    if (tx > 0) d = Mathf.Min(d, dist[at - 1] + 1f);
                    if (ty > 0)
                    {
                        d = Mathf.Min(d, dist[at - W] + 1f);
                        if (tx > 0) d = Mathf.Min(d, dist[at - W - 1] + 1.41421f);
                        if (tx < W - 1) d = Mathf.Min(d, dist[at - W + 1] + 1.41421f);
                    }
                    dist[at] = d;
                }
            for (int ty = H - 1; ty >= 0; ty--)
                for (int tx = W - 1; tx >= 0; tx--)
                {
                    int at = ty * W + tx;
                    float d = dist[at];
                    if (tx < W - 1) d = Mathf.Min(d, dist[at + 1] + 1f);
                    if (ty < H - 1)
                    {
                        d = Mathf.Min(d, dist[at + W] + 1f);
                        if (tx > 0) d = Mathf.Min(d, dist[at + W - 1] + 1.41421f);
                        if (tx < W - 1) d = Mathf.Min(d, dist[at + W + 1] + 1.41421f);
                    }
                    dist[at] = d;
                }
            // Clamping reach to at least 1 keeps the division below finite.
            float reach = Mathf.Max(1f, outLook.reach);
            for (int i = 0; i < dist.Length; i++)
            {
                bool inside = dist[i] <= 0f;
                // Falloff drops linearly from 255 at distance 0.5 to 0 at 0.5 + reach; with reach
                // 12, distance 6.5 gives 127. Red holds the falloff, and green is 255 only on
                // source cells.
                byte a = inside ? (byte)255 : (byte)(Mathf.Clamp01(1f - (dist[i] - 0.5f) / reach) * 255f);
                outFieldPx[i] = new Color32(a, inside ? (byte)255 : (byte)0, 0, 255);
            }
            outFieldTex.SetPixels32(outFieldPx);
            // Apply without makeNoLongerReadable keeps the texture writable for later reruns.
            outFieldTex.Apply(false);
        }
        private void UpdateOutside()
        {
            // Nothing runs until a build has created the root.
            if (outRoot == null || w == null) return;
            Camera cam = Camera.main;
            if (cam != null)
            {
                Vector2 c = cam.transform.position;
                // The camera's half-extents plus 6 cells; a node is active when its 16-cell square
                // overlaps this box, and SetActive is called only when that changes.
                float y = cam.orthographicSize + 6f;
                float x = cam.orthographicSize * cam.aspect + 6f;
                for (int i = 0; i < outCells.Count; i++)
                {
                    OutCellNode cn = outCells[i];
                    bool on = cn.x0 < c.x + x && cn.x0 + 16f > c.x - x
                        && cn.y0 < c.y + y && cn.y0 + 16f > c.y - y;
                    if (on != cn.on)
                    {
                        cn.on = on;
                        cn.go.SetActive(on);
                    }
                }
            }
            if (outCovers.Count == 0) return;
            int revealed = 0;
            for (int i = 0; i < outCovers.Count; i++)
            {
                OutCover oc = outCovers[i];
                // Hidden covers are counted even after their objects are gone, so the count tracks
                // reveals, not fades.
                if (!OutHidden(oc.room)) revealed++;
                if (oc.go == null) continue;
                // A room outside fogFade reads as 0, which removes its cover at once. Unchanged
                // values are skipped.
                float shown = fogFade != null && oc.room < fogFade.Length ? fogFade[oc.room] : 0f;
                if (shown == oc.shown) continue;
                oc.shown = shown;
                // At zero the cover is destroyed, and nulling go makes later calls skip it. Kept
                // items move to outKept with their world positions and free-scenery order; the
                // others go with the cover.
                if (shown <= 0f)
                {
                    // Kept scenery stays behind on the open ground.
                    for (int k = 0; k < oc.items.Count; k++)
                    {
                        OutItem it = oc.items[k];
                        if (!it.keep || it.sr == null) continue;
                        it.sr.transform.SetParent(outKept, true);
                        it.sr.sortingOrder = it.order;
                    }
                    oc.items.Clear();
                    OutKill(oc.mesh);
                    oc.mesh = null;
                    OutKill(oc.go);
                    oc.go = null;
                }
                else
                {
                    // During a fade the alpha reaches both layers through the shared property
                    // block; only items not kept fade with them, so kept ones stay opaque.
                    outMpb.SetFloat(OutAlphaId, shown);
                    oc.ground.SetPropertyBlock(outMpb);
                    oc.haze.SetPropertyBlock(outMpb);
                    for (int k = 0; k < oc.items.Count; k++)
                    {
                        OutItem it = oc.items[k];
                        if (it.keep || it.sr == null) continue;
                        Color col = it.sr.color;
                        col.a = shown;
                        it.sr.color = col;
                    }
                }
            }
            // The distance field is recomputed only when the number of revealed covers changes.
            if (revealed != outRevealed)
            {
                outRevealed = revealed;
                OutField();
            }
        }
        // ------------------------------------------------------------------ PITS

        // Rebuild the pit holes when the pits or the floor change: each connected
        // group of pit cells is painted as one hole.
        private void UpdatePits()
        {
            // Pits are rebuilt only when the world, the pit count or the floor differs from the
            // last build.
            if (pitWorld == w && pitCount == w.pits.Count && pitFloor == w.run.floor) return;
            pitWorld = w;
            pitCount = w.pits.Count;
            pitFloor = w.run.floor;

            if (pitRoot != null) Destroy(pitRoot.gameObject);
            foreach (Texture2D t in pitTex) Destroy(t);
            pitTex.Clear();
            pitRoot = new GameObject("Pits").transform;
            pitRoot.SetParent(transform, false);

            // left holds unvisited pit cells as y * width + x.
            HashSet<int> left = new(w.pits);
            int width = w.map.w;
            while (left.Count > 0)
            {
                int first = -1;
                foreach (int i in left) { first = i; break; }

                HashSet<Vector2Int> group = new();
                Queue<int> open = new();
                open.Enqueue(first);
                left.Remove(first);
                while (open.Count > 0)
                {
                    int here = open.Dequeue();
                    group.Add(new Vector2Int(here % width, here / width));
                    // left.Remove both tests membership and marks the cell visited, so each pit
                    // joins exactly one group.
                    foreach (int n in new[] { here - 1, here + 1, here - width, here + width })
                        if (left.Remove(n)) open.Enqueue(n);
                }
                PaintHole(group);
            }
        }
        /// <summary>
        /// unchecked lets the multiplications wrap; the low 10 bits give a value in 0..1 in 1024
        /// steps.
        /// </summary>
        private static float PitNoise(int x, int y, int seed)
        {
            unchecked
            {
                int h = x * 374761393 + y * 668265263 + seed * 2147483;
                h = (h ^ (int)((uint)h >> 13)) * 1274126177;
                return (uint)((h ^ (int)((uint)h >> 16)) & 1023) / 1023f;
            }
        }
    }
}
