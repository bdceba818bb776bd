/*
 * Bakes the dungeon's look into textures for a level. Bake picks the pixel sets for the current
 * biome (or the town), marks shop and porch cells, and then paints every 16×16-cell chunk through
 * BakeChunk. After that it builds the fog texture, the secret-room cover map, the door bars and
 * the entrance glows. BakeChunk picks a source tile for each cell from its hashed coordinates and
 * the cached bk* sets, then shades it pixel by pixel from the neighbouring cells, cuts rounded
 * corners and adds cracks and decals into a texture at 32 pixels per cell. BakeChunk reads the bk*
 * sets, shopTiles and porchTiles that Bake fills, so Rebake only makes sense after a full Bake.
 */
using System.Collections.Generic;
using UnityEngine;
using Rogue.Sim;

namespace Rogue.View
{
    /// <summary>
    /// The dungeon as a flat pixel map. Floors and walls are baked CHUNKS (16×16 cells each),
    /// painted by script into one texture per chunk (base tile · shading · wall face+top).
    /// </summary>
    public partial class WorldView : MonoBehaviour
    {
        // ──────────────────────────────────────────── bake

        void Bake()
        {
            var map = w.map;
            // The town always bakes with the desert art; elsewhere the biome's look string
            // prefixes every art name loaded below.
            string look = w.run.town ? "desert" : w.Biome.Look;
            // The per-level collections are emptied so the bake starts from nothing.
            bars.Clear(); fog.Clear(); chunks.Clear(); looks.Clear();
            bkTown = w.run.town;
            // bkCity is false in town whatever the biome; BakeChunk reads it to brighten rail
            // pixels.
            bkCity = !bkTown && w.Biome.biome == Biome.City;
            bkFloors = PixSet("floor_" + look + "_", 0, 6);
            // The mine look drops floor index 4 when there are at least six floors, so that entry
            // is never picked; its decals drop index 6 in the same way below.
            if (look == "mine" && bkFloors.Count > 5) bkFloors.RemoveAt(4);
            // Index 0 of the tops and the faces is the plain, unnumbered art, with the numbered
            // variants after it. BakeChunk's picks of the form 1 + hash % (Count - 1) rely on this
            // layout.
            bkTops = PixSet("wall_top_" + look + "_", 1, 3); bkTops.Insert(0, Pix("wall_top_" + look));
            bkFaces = PixSet("wall_face_" + look + "_", 1, 8, 32, DoorLike(look));
            bkFaces.Insert(0, Pix("wall_face_" + look));
            // With a single face in the set, the face-variant branch in BakeChunk always falls
            // back to index 0.
            if (w.run.town) bkFaces = new List<Color32[]> { bkFaces[0] };   // the town wall keeps only its plain face
            bkDecal = PixSet("dc_" + look + "_", 0, 10, 16);
            if (look == "mine" && bkDecal.Count > 7) bkDecal.RemoveAt(6);
            // The shop's boards, where the art exists.
            bkShopFloors = Art.TryGet("floor_shop_0") != null ? PixSet("floor_shop_", 0, 4) : null;
            // Each shop set stays null when its first piece of art is missing, and BakeChunk then
            // uses the biome's art for those cells.
            bkPorch = Art.TryGet("floor_porch_0") != null ? PixSet("floor_porch_", 0, 2) : null;
            bkShopTop = Art.TryGet("wall_top_shop") != null ? Pix("wall_top_shop") : null;
            bkShopFaces = null;
            if (Art.TryGet("wall_face_shop") != null)
            {
                // Shop faces follow the biome faces' layout: the plain face at 0 and the numbered
                // variants after it.
                bkShopFaces = PixSet("wall_face_shop_", 1, 6);
                bkShopFaces.Insert(0, Pix("wall_face_shop"));
            }
            // shopTiles and porchTiles hold flat cell indices (y * map.w + x), and BakeChunk looks
            // them up for every cell of every chunk.
            shopTiles.Clear(); porchTiles.Clear();
            foreach (var room in map.rooms)
                if (room.type == RoomType.Shop || room.interior != null)
                {
                    // A shop with a hut uses the hut's tiles; every other such room marks its own floor
                    if (room.type == RoomType.Shop && w.huts.TryGetValue(room.id, out var hf)) HutTiles(hf);
                    else
                    {
                        for (int y = room.cellRect.yMin; y < room.cellRect.yMax; y++)   // every floor cell this room owns
                            for (int x = room.cellRect.xMin; x < room.cellRect.xMax; x++)
                                if (map.Get(x, y) == Tile.Floor && map.RoomAt(new Vector2(x + 0.5f, y + 0.5f)) == room.id) shopTiles.Add(y * map.w + x);
                        foreach (var ln in map.links)
                        {   // the corridor into the room counts as its floor; up to 4 tiles outside become porch
                            // Links that are sealed, have no tiles, or don't touch this room are
                            // skipped.
                            if (ln.sealedShut || ln.tiles == null || (ln.a != room.id && ln.b != room.id)) continue;
                            // step points from this room's cell toward the other room's cell, so
                            // subtracting it walks from a link tile toward the room and adding it
                            // walks away from it.
                            var step = ln.a == room.id ? ln.cellB - ln.cellA : ln.cellA - ln.cellB;
                            foreach (var d in ln.tiles)
                            {
                                // Walking inward, up to 20 floor cells are marked. The walk stops
                                // at the first non-floor cell or the first cell the room itself
                                // owns, so the corridor stub joins the room's own floor.
                                for (int k = 0; k < 20; k++) { var t = d - step * k; if (map.Get(t.x, t.y) != Tile.Floor || map.RoomAt(new Vector2(t.x + .5f, t.y + .5f)) == room.id) break; shopTiles.Add(t.y * map.w + t.x); }
                                // Walking outward, k runs from 1 to 4 and stops at the first cell
                                // that isn't floor.
                                for (int k = 1; k <= 4 && room.type != RoomType.Shop; k++) { var t = d + step * k; if (map.Get(t.x, t.y) != Tile.Floor) break; porchTiles.Add(t.y * map.w + t.x); }   // no porch in front of a shop
                            }
                        }
                    }
                }
            // Town porch rows are laid only when the saloon facade art exists and is narrower than
            // 300 pixels.
            if (w.run.town && Art.TryGet("fc_saloon_1") != null) { var sf = Art.TryGet("fc_saloon_1"); if (sf.rect.width < 300)
                // the two rows in front of each lot's feet take the porch boards
                foreach (var lot in Rogue.Sim.Town.Lots)
                {
                    // Each lot spans lot.x ± 5.5, rounded outward. Lots left of x 76 push their
                    // right edge to at least 77, and lots right of 84 pull their left edge to at
                    // most 83. For lot.x 70 this gives x0 = 64 and x1 = max(76, 77) = 77.
                    int x0 = Mathf.FloorToInt(lot.x - 5.5f), x1 = Mathf.CeilToInt(lot.x + 5.5f);
                    if (lot.x < 76f) x1 = Mathf.Max(x1, Mathf.RoundToInt(77f));
                    else if (lot.x > 84f) x0 = Mathf.Min(x0, Mathf.RoundToInt(83f));
                    // These are the rows feet−2 and feet−1 below the rounded feet line; feet 40
                    // gives rows 38 and 39.
                    for (int y = Mathf.RoundToInt(lot.feet) - 2; y < Mathf.RoundToInt(lot.feet); y++)
                        for (int x = x0; x < x1; x++)
                            if (map.Get(x, y) == Tile.Floor) porchTiles.Add(y * map.w + x);
                }
            }
            // Both run before the chunk loop so the data they prepare is ready when BakeChunk
            // paints.
            BuildMud();
            BuildHeights();
            // A chunk is baked for every 16-cell block that starts inside the map. A map 100 cells
            // wide gives chunk columns 0 to 6, and the last column covers only 4 cells.
            for (int cy = 0; cy * 16 < map.h; cy++)
                for (int cx = 0; cx * 16 < map.w; cx++) BakeChunk(cx, cy);

            // There is one fog texel per cell. Bilinear filtering blends the fog between cells,
            // and clamping keeps the edges from wrapping around.
            fogTex = new Texture2D(map.w, map.h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            fogPx = new Color32[map.w * map.h];
            // fogFade has one entry per room, and each starts at 1.
            fogFade = new float[map.rooms.Count]; for (int i = 0; i < fogFade.Length; i++) fogFade[i] = 1f;
            // secretCover stores, for each cell, the id of the hidden room that covers it, or -1
            // where nothing covers it.
            secretCover = new short[map.w * map.h]; for (int i = 0; i < secretCover.Length; i++) secretCover[i] = -1;
            foreach (var rm in map.rooms)
                if (rm.secret)
                {   // generous cover so the stroke never reveals the room
                    var r = rm.cellRect;
                    // The room rect is widened by one cell on every side and clipped to the map.
                    for (int y = r.yMin - 1; y < r.yMax + 1; y++)
                        for (int x = r.xMin - 1; x < r.xMax + 1; x++)
                            if (x >= 0 && y >= 0 && x < map.w && y < map.h)
                            {
                                int owner = map.roomOf[y * map.w + x];
                                // Cells owned by another room are never covered.
                                if (owner >= 0 && owner != rm.id) continue;
                                if (map.Get(x, y) == Tile.Cracked) continue;   // the cracked cell stays uncovered
                                // Unowned cells outside the rect are covered only when NearRoom
                                // accepts them.
                                if (owner < 0 && !r.Contains(new Vector2Int(x, y)) && !NearRoom(map, x, y, rm.id)) continue;
                                secretCover[y * map.w + x] = (short)rm.id;
                            }
                }
            foreach (var ln in map.links)
                if (ln.vault)
                {   // cover the corridor into a vault
                    // The cover belongs to the vault end of the link: room b when b is a vault,
                    // otherwise room a.
                    int inside = map.rooms[ln.b].vault ? ln.b : ln.a;
                    // far is the centre of cellA's block, taking each block as 20 cells wide and
                    // 16 cells tall.
                    var far = new Vector2Int(ln.cellA.x * 20 + 10, ln.cellA.y * 16 + 8);
                    var step = ln.cellB - ln.cellA;
                    int cn = Mathf.Max(Mathf.Abs(step.x), Mathf.Abs(step.y));
                    if (cn == 0) continue;
                    // step is reduced to a unit direction, and cn keeps the link's length in
                    // blocks.
                    step = new Vector2Int(step.x / cn, step.y / cn);
                    int stride = step.x != 0 ? 20 : 16;
                    // The walk starts just past the middle of cellA's block and covers a band 7
                    // cells wide across the direction of travel. For example, cellA (2,1) and
                    // cellB (3,1) give far (50,24), step (1,0), cn 1 and stride 20, so s runs 11
                    // to 20 and the candidate cells are x 61..70 at y 21..27.
                    for (int k = stride * cn, s = stride / 2 + 1; s <= k; s++)
                        for (int lat = -3; lat <= 3; lat++)
                        {
                            int x = far.x + step.x * s + (step.x == 0 ? lat : 0), y = far.y + step.y * s + (step.y == 0 ? lat : 0);
                            // Cells outside the map or owned by a room are skipped, so the cover
                            // lands only on the corridor between rooms.
                            if (x < 0 || y < 0 || x >= map.w || y >= map.h || map.roomOf[y * map.w + x] >= 0) continue;
                            if (map.Get(x, y) == Tile.Cracked) continue;   // cracked cells stay uncovered
                            secretCover[y * map.w + x] = (short)inside;
                        }
                }

            var fogGO = new GameObject("Fog"); fogGO.transform.SetParent(mapRoot, false);
            fogSr = fogGO.AddComponent<SpriteRenderer>();
            // With the pivot at the lower left and 1 pixel per unit, each fog texel covers exactly
            // one cell in world space.
            fogSr.sprite = Sprite.Create(fogTex, new Rect(0, 0, map.w, map.h), Vector2.zero, 1);
            // Sorting order 19000 draws the fog above the chunks, which are baked at -32000.
            fogSr.sharedMaterial = Art.SpriteMat; fogSr.sortingOrder = 19000;
            UpdateFog(0, true);

            foreach (var rm in map.rooms)
                foreach (var door in rm.doors)   // sprite per door tile
                {
                    // Each door tile gets its own bars sprite, hidden at first; bars pairs each
                    // door with its renderer.
                    var go = new GameObject("Bars"); go.transform.SetParent(mapRoot, false);
                    go.transform.position = new Vector3(door.x + 0.5f, door.y + 0.5f, 0);
                    var sr = go.AddComponent<SpriteRenderer>();
                    sr.sprite = Art.Get("bars_" + look);
                    sr.sortingOrder = Order(door.y, 10);
                    sr.sharedMaterial = Art.SpriteMat;
                    sr.enabled = false;
                    bars.Add((door, sr));
                }
            entrances.Clear();
            foreach (var rm in map.rooms)   // a glow at the middle door of each boss / treasure room
                if ((rm.type == RoomType.Boss || rm.type == RoomType.Treasure) && rm.doors.Count > 0 && !rm.secret)
                {
                    // The middle door is index Count / 2, so 3 doors give index 1 and 2 doors also
                    // give index 1.
                    var d = rm.doors[rm.doors.Count / 2];
                    var go = new GameObject("Entrance"); go.transform.SetParent(mapRoot, false);
                    go.transform.position = new Vector3(d.x + 0.5f, d.y + 0.5f, 0);
                    var sr = go.AddComponent<SpriteRenderer>(); sr.sprite = Art.Glow; sr.sharedMaterial = Art.AddMat; sr.sortingOrder = Order(d.y, -40);
                    bool crit = rm.type == RoomType.Boss;
                    // Boss rooms get the larger 5.5 glow in red, and treasure rooms get a glow of
                    // 4 in amber. The crit flag is stored in entrances alongside the colour.
                    go.transform.localScale = Vector3.one * (crit ? 5.5f : 4f);
                    entrances.Add((sr, crit ? new Color(1, .22f, .1f, .55f) : new Color(1, .8f, .3f, .45f), crit));
                }
        }

        void Rebake(Vector2 p, float radius)
        {
            // Every chunk whose 16-cell square overlaps the square p ± radius is repainted. For
            // example, p (40,10) with radius 8 gives chunk columns 2..3 and rows 0..1.
            int cx0 = Mathf.FloorToInt((p.x - radius) / 16f), cx1 = Mathf.FloorToInt((p.x + radius) / 16f);
            int cy0 = Mathf.FloorToInt((p.y - radius) / 16f), cy1 = Mathf.FloorToInt((p.y + radius) / 16f);
            // Negative chunk indices are dropped before baking.
            for (int cy = cy0; cy <= cy1; cy++) for (int cx = cx0; cx <= cx1; cx++) if (cx >= 0 && cy >= 0) BakeChunk(cx, cy);
        }

        // Town only: the ring of 6 cells around the street rect is baked as floor and never
        // counts as solid wall.
        bool HubRim(int x, int y)
        {
            // Outside the town no cell is rim.
            if (w == null || !w.run.town) return false;
            var s = Rogue.Sim.Town.Street;
            if (x >= s.xMin && x < s.xMax && y >= s.yMin && y < s.yMax) return false;
            // The rim is the band 6 cells wide just outside the street rect; for a street with
            // xMin 70, the rim starts at x 64.
            return x >= s.xMin - 6 && x < s.xMax + 6 && y >= s.yMin - 6 && y < s.yMax + 6;
        }

        void BakeChunk(int cx, int cy)
        {
            var map = w.map;
            // These helpers read the map with rim cells counted as open ground, so a rim cell
            // never acts as a wall when neighbouring cells are shaded.
            bool Solid(int x, int y) => !HubRim(x, y) && (map.Get(x, y) == Tile.Wall || map.Get(x, y) == Tile.Cracked);
            bool Open(int x, int y) => map.Get(x, y) == Tile.Floor || (HubRim(x, y) && map.Get(x, y) != Tile.Void);
            bool Nothing(int x, int y) => map.Get(x, y) == Tile.Void;   // empty abyss (Void), NOT unreached wall (Wall)
            // A chunk made only of Void is not baked and gets no renderer.
            bool any = false;
            for (int y = 0; y < 16 && !any; y++)
                for (int x = 0; x < 16 && !any; x++)
                    if (map.Get(cx * 16 + x, cy * 16 + y) != Tile.Void) any = true;
            if (!any) return;
            var floorSets = bkFloors; var topSets = bkTops; var faceSets = bkFaces; var decSets = bkDecal;
            // Each cell fills a 32×32 pixel block at (tx*32, ty*32) in a texture TW pixels wide.
            // Rows count upward from the bottom of the texture, as Texture2D stores them.
            var px = new Color32[TW * TW];
            for (int ty = 0; ty < 16; ty++)
                for (int tx = 0; tx < 16; tx++)
                {
                    int gx = cx * 16 + tx, gy = cy * 16 + ty;
                    var tile = map.Get(gx, gy);
                    if (tile == Tile.Void) continue;
                    if (HubRim(gx, gy)) tile = Tile.Floor;
                    // h drives every variant pick and every random detail for this cell.
                    int h = Hash(gx, gy);
                    Color32[] src;
                    bool isFloor = tile == Tile.Floor;
                    int gi = gy * map.w + gx;
                    bool shopFloor = isFloor && bkShopFloors != null && shopTiles.Contains(gi);
                    // mudLocal is cleared for every cell and set only for muddy ones, so it never
                    // holds the previous cell's segments.
                    mudLocal = null;
                    // A floor cell is muddy when the trail passes within 1.2 of its centre; shop
                    // floors never get mud.
                    bool muddy = isFloor && !shopFloor && mudSegs != null && MudDist(gx + .5f, gy + .5f) < 1.2f;
                    if (muddy)
                    {
                        // only the trail segments within 2.5 of this tile go to the per-pixel work
                        mudNearby.Clear();
                        var tc = new Vector2(gx + .5f, gy + .5f);
                        foreach (var s in mudSegs)
                        {
                            var sv = s.b - s.a;
                            // tp is the clamped projection of the cell centre onto the segment, so
                            // s.a + sv*tp is the nearest point on it. The Max(1e-4f) guards
                            // against a zero-length segment.
                            float tp = Mathf.Clamp01(Vector2.Dot(tc - s.a, sv) / Mathf.Max(1e-4f, sv.sqrMagnitude));
                            // Keeps a segment when the gap from this tile's centre to the segment,
                            // minus its width, is under 2.5.
                            if ((s.a + sv * tp - tc).magnitude - s.wid >= 2.5f) continue;
                            mudNearby.Add(s);
                        }
                        mudLocal = mudNearby;
                    }
                    bool porch = isFloor && !shopFloor && bkPorch != null && porchTiles.Contains(gi);
                    // faceUnder marks a wall whose cell below is a shop cell, so that wall shows
                    // the shop's face.
                    bool faceUnder = !isFloor && bkShopFaces != null && shopTiles.Contains((gy - 1) * map.w + gx);
                    bool shopTop = false;
                    if (!isFloor && !faceUnder && bkShopTop != null)
                        for (int dy = -1; dy <= 1 && !shopTop; dy++) for (int dx = -1; dx <= 1; dx++) if (shopTiles.Contains((gy + dy) * map.w + gx + dx)) { shopTop = true; break; }
                    // floor, face and top are the pieces used to fill corner cuts; the shop
                    // branches swap them so the cuts blend with the boards.
                    var floor = floorSets[0]; var face = faceSets[0]; var top = topSets[0];
                    if (shopFloor)
                    {
                        // Half the hashes ((h & 7) below 4) give the plain board. The rest pick (h
                        // >> 6) % Count, which can also land on index 0.
                        src = bkShopFloors[(h & 7) < 4 ? 0 : (h >> 6) % bkShopFloors.Count];
                        floor = bkShopFloors[0];
                        if (bkShopFaces != null) face = bkShopFaces[0];
                        if (bkShopTop != null) top = bkShopTop;
                    }
                    else if (porch)
                    {
                        src = bkPorch[(h >> 5) % bkPorch.Count];
                        floor = bkPorch[0];
                    }
                    else if (faceUnder)
                    {
                        bool springPlate = (Hash(gx - 1, gy) >> 4) % 3 == 0;
                        // A plate appears when (h >> 4) % 3 is 0 and the west neighbour's hash
                        // doesn't pass the same test, so two plates never sit side by side.
                        // Cracked walls, and sets with only one face, stay plain.
                        src = bkShopFaces[(h >> 4) % 3 == 0 && !springPlate && bkShopFaces.Count > 1 && tile != Tile.Cracked ? 1 + (h >> 9) % (bkShopFaces.Count - 1) : 0];
                        face = bkShopFaces[0];
                        if (bkShopFloors != null) floor = bkShopFloors[0];
                    }
                    else if (shopTop)
                    {
                        src = bkShopTop;
                        top = bkShopTop;
                        if (bkShopFloors != null) floor = bkShopFloors[0];
                    }
                    else if (isFloor)
                    {
                        // Per-ROOM floor palette: index 0 most of the time, otherwise the room's favourites.
                        var L = LookOf(map.RoomAt(new Vector2(gx + .5f, gy + .5f)));
                        int rr = h & 15, span = floorSets.Count - 1, f5 = (h >> 6) & 7;
                        // With L.odds of 4, rr values 12 to 15 (4 in 16) pick a variant. Then f5
                        // values 0 to 3 choose favA, 4 to 6 choose favB, and 7 chooses a hashed
                        // index, each wrapped by % span into 1..span.
                        src = floorSets[rr < 16 - L.odds || span == 0 ? 0 : 1 + (f5 < 4 ? L.favA : f5 < 7 ? L.favB : (h >> 9)) % span];
                    }
                    else if (Open(gx, gy - 1))
                    {
                        // A face is a wall with open ground directly below it. An r of 14, 15 or
                        // 16 (3 in 17) picks a numbered face unless the west neighbour would also
                        // pick one.
                        int r = (h >> 4) % 17;
                        bool springPlate = (Hash(gx - 1, gy) >> 4) % 17 >= 14;   // west neighbour's plate
                        src = faceSets[r >= 14 && !springPlate && faceSets.Count > 1 && tile != Tile.Cracked ? 1 + (h >> 9) % (faceSets.Count - 1) : 0];
                    }
                    else
                    {
                        // Weighted like the floors: mostly the plain top.
                        src = topSets[(h & 7) < 5 || topSets.Count == 1 ? 0 : 1 + (h >> 5) % (topSets.Count - 1)];
                    }
                    // For a floor cell, pocket means a wall above (gy + 1), plugW and plugE mean
                    // walls to either side, and plugS means a wall below.
                    bool pocket = isFloor && Solid(gx, gy + 1), plugW = isFloor && Solid(gx - 1, gy), plugE = isFloor && Solid(gx + 1, gy), plugS = isFloor && Solid(gx, gy - 1);
                    bool nwIn, neIn, swIn, seIn;
                    // A floor's inner corner sits where two of those walls meet; for example,
                    // walls to the west and above give nwIn.
                    if (isFloor) { nwIn = plugW && pocket; neIn = plugE && pocket; swIn = plugW && plugS; seIn = plugE && plugS; }
                    else
                    {
                        // A wall corner is cut when both side cells and the diagonal between them
                        // are open, which rounds off an outward-pointing wall corner.
                        nwIn = Open(gx - 1, gy) && Open(gx, gy + 1) && Open(gx - 1, gy + 1);
                        neIn = Open(gx + 1, gy) && Open(gx, gy + 1) && Open(gx + 1, gy + 1);
                        swIn = Open(gx - 1, gy) && Open(gx, gy - 1) && Open(gx - 1, gy - 1);
                        seIn = Open(gx + 1, gy) && Open(gx, gy - 1) && Open(gx + 1, gy - 1);
                    }
                    bool anyCorner = nwIn || neIn || swIn || seIn;
                    bool cWest = !isFloor && Nothing(gx - 1, gy) && Nothing(gx, gy + 1), cEast = !isFloor && Nothing(gx + 1, gy) && Nothing(gx, gy + 1), cWS = !isFloor && Nothing(gx - 1, gy) && Nothing(gx, gy - 1), cES = !isFloor && Nothing(gx + 1, gy) && Nothing(gx, gy - 1);   // wall corner meets Void
                    bool anyAbyss = cWest || cEast || cWS || cES;
                    bool inFace = !isFloor && Open(gx, gy - 1);   // open tile hugging this wall's base
                    bool faceInW = inFace && Solid(gx - 1, gy - 1), faceInE = inFace && Solid(gx + 1, gy - 1);
                    bool faceOutW = inFace && !Solid(gx - 1, gy), faceOutE = inFace && !Solid(gx + 1, gy);
                    bool topLight = inFace && Open(gx, gy + 1);
                    bool topShade = !isFloor && !inFace && Open(gx, gy + 1), topShadeW = !isFloor && !inFace && Open(gx - 1, gy), topShadeE = !isFloor && !inFace && Open(gx + 1, gy);
                    // topDown is a wall top sitting directly above a face, with the face's cell
                    // below it open.
                    bool topDown = !isFloor && !inFace && Solid(gx, gy - 1) && Open(gx, gy - 2);
                    // a floor tile with a wall only diagonally above it, on the west / east
                    bool capW = isFloor && !pocket && !plugW && Solid(gx - 1, gy + 1);
                    bool capE = isFloor && !pocket && !plugE && Solid(gx + 1, gy + 1);
                    float topFade = 1f;   // a wall top far from any walkable cell is graded darker
                    if (!isFloor && !inFace)
                    {
                        bool near = false, far = false;
                        // near means an open cell within one column, from two rows below to one
                        // row above. Any other open cell in the 5×5 only sets far. Tops with no
                        // open cell in the 5×5 at all get 0.72.
                        for (int oy = -2; oy <= 2 && !near; oy++) for (int ox = -2; ox <= 2; ox++) if (Open(gx + ox, gy + oy)) { if (Mathf.Abs(ox) <= 1 && oy <= 1 && oy >= -2) { near = true; break; } far = true; }
                        topFade = near ? 1f : far ? 0.86f : 0.72f;
                    }
                    // shifty floors are the cells that nearTall flags, excluding shop floors.
                    bool shifty = isFloor && nearTall != null && nearTall[gi] && !shopFloor;
                    bool dungEdge = isFloor && (pocket || plugW || plugE || plugS || capW || capE || shifty);
                    // railPix is the 32×32 track art for this cell's rail entry, or null when the
                    // cell has none.
                    var railPix = isFloor && w.railTiles.TryGetValue(gi, out var rail) ? RailPix(rail) : null;
                    // Tint and look are needed only where ground is drawn: on floors, and on walls
                    // whose corner cut shows floor.
                    bool surface = isFloor || anyCorner;
                    FloorLook rlook = default; Vector3 rtint = Vector3.one; float rshim = 1;
                    if (surface)
                    {
                        rlook = LookOf(isFloor ? map.RoomAt(new Vector2(gx + .5f, gy + .5f)) : -1);
                        Tone(gx, gy, out rtint, out rshim);   // ONE draw per tile
                    }
                    bool patternOk = isFloor && !shopFloor && !porch;   // not under the shop's or porch's boards
                    for (int oy = 0; oy < 32; oy++)
                        for (int ox = 0; ox < 32; ox++)
                        {
                            var b = src[oy * 32 + ox];
                            if (railPix != null)   // a rail track paints over the tile's own surface
                            {
                                var rt = railPix[oy * 32 + ox];
                                // Opaque track pixels (alpha over 128) replace the surface. In the
                                // city they are brightened by 1.3 on red and green and 1.25 on
                                // blue, capped at 255.
                                if (rt.a > 128) b = bkCity ? new Color32(
                                    (byte)Mathf.Min(255, rt.r * 1.3f), (byte)Mathf.Min(255, rt.g * 1.3f),
                                    (byte)Mathf.Min(255, rt.b * 1.25f), 255) : rt;
                            }
                            float sh = 1f;
                            // Mud and the ground pattern sample at the centre of each 2×2 pixel
                            // block; ox 4 and 5 both use gx + 5/32, which keeps their grain two
                            // pixels wide.
                            if (muddy) b = Mud(b, gx + ((ox & ~1) + 1) / 32f, gy + ((oy & ~1) + 1) / 32f, ox, oy);
                            // Ground applies the cell's tone and pattern to every floor pixel; the
                            // pattern factor is 1 under boards.
                            if (isFloor) b = Ground(b, rtint, rshim, patternOk ? Pattern(rlook, gx + ((ox & ~1) + 1) / 32f, gy + ((oy & ~1) + 1) / 32f) : 1, 255);
                            // ABYSS CUT: where a wall corner meets Void, pixels beyond the corner circle stay transparent
                            if (anyAbyss)
                            {
                                int rx = -1, ry = -1;
                                // Each quadrant has its own circle centre at CornerR or 20 on each
                                // axis. Pixels farther than 11.5 from that centre are dropped, and
                                // pixels between 9.7 and 11.5 are darkened.
                                if (cWest && ox < CornerR && oy > 20) { rx = CornerR; ry = 20; }
                                else if (cEast && ox > 20 && oy > 20) { rx = 20; ry = 20; }
                                else if (cWS && ox < CornerR && oy < CornerR) { rx = CornerR; ry = CornerR; }
                                else if (cES && ox > 20 && oy < CornerR) { rx = 20; ry = CornerR; }
                                if (rx >= 0)
                                {
                                    float cd = Mathf.Sqrt((ox - rx) * (ox - rx) + (oy - ry) * (oy - ry));
                                    // continue leaves px at its default, fully transparent, so
                                    // nothing is drawn past the abyss corner.
                                    if (cd > 11.5f) continue;
                                    if (cd > 9.7f) sh *= 0.7f;
                                }
                            }
                            // Floor cells beside walls are lit by FloorLight; walls are lit by
                            // FaceLight or TopLight.
                            if (dungEdge) sh *= FloorLight(gx, gy, ox, oy, pocket, plugW, plugE, plugS, capW, capE, shifty);
                            else if (!isFloor)
                            {
                                sh *= inFace ? FaceLight(ox, oy, faceInW, faceInE, faceOutW, faceOutE, topLight) : TopLight(ox, oy, topShade, topShadeW, topShadeE, topDown, topFade);
                                int lx = ox > 0 ? ox - 1 : 0, ly = oy < 31 ? oy + 1 : 31;   // emboss against the upper-left neighbour pixel
                                var nb = src[ly * 32 + lx];
                                // The brightness difference with the pixel up and to the left is
                                // divided by 765 (three channels of 255), clamped to ±0.25 and
                                // scaled by 0.45. This shifts the shade by at most ±0.1125.
                                sh += Mathf.Clamp((b.r + b.g + b.b - nb.r - nb.g - nb.b) / 765f, -.25f, .25f) * 0.45f;
                            }
                            // CORNER CUT: a concave in-corner is filled by the crossing wall's face, top or floor
                            if (anyCorner)
                            {
                                int rx = -1, ry = -1;
                                if (nwIn && ox < CornerR && oy > 20) { rx = CornerR; ry = 20; }
                                else if (neIn && ox > 20 && oy > 20) { rx = 20; ry = 20; }
                                else if (swIn && ox < CornerR && oy < CornerR) { rx = CornerR; ry = CornerR; }
                                else if (seIn && ox > 20 && oy < CornerR) { rx = 20; ry = CornerR; }
                                if (rx >= 0)
                                {
                                    float cd = Mathf.Sqrt((ox - rx) * (ox - rx) + (oy - ry) * (oy - ry));
                                    if (cd > 11.5f)
                                    {
                                        if (isFloor)
                                        {
                                            // On a floor, an upper corner (ry 20) takes the wall
                                            // face pixel 21 rows lower, and a lower corner takes
                                            // the wall top. On a wall, the cut shows floor at a
                                            // shade of 0.9.
                                            if (ry > 16) { b = face[Mathf.Clamp(oy - 21, 0, 31) * 32 + ox]; sh = 0.8f; }
                                            else { b = top[oy * 32 + ox]; sh = 1f; }
                                        }
                                        else { b = Ground(floor[oy * 32 + ox], rtint, rshim, 1, 255); sh = 0.9f; }
                                    }
                                    else if (cd > 9.7f) sh *= isFloor ? 0.6f : 0.7f;   // feathered band
                                }
                            }
                            if (sh != 1f)
                            {
                                // For example, in a dungeon with sh 0.7, curb = 0.3 × 0.16 =
                                // 0.048, so red scales by 0.7 × 0.976 and blue by 0.7 × 1.048. An
                                // sh above 1 makes curb negative and warms the colour instead.
                                float curb = Mathf.Clamp(1f - sh, -0.3f, 0.6f) * (bkTown ? 0.42f : 0.16f);   // shade runs cool, light runs warm
                                b = new Color32((byte)Mathf.Clamp(b.r * sh * (1 - curb * 0.5f), 0, 255), (byte)Mathf.Clamp(b.g * sh, 0, 255), (byte)Mathf.Clamp(b.b * sh * (1 + curb), 0, 255), 255);
                            }
                            px[(ty * 32 + oy) * TW + tx * 32 + ox] = b;
                        }
                    if (tile == Tile.Cracked)
                    {   // a dark crack, not transparency
                        // The crack climbs rows 2 to 29 of the tile as a line two pixels wide. Its
                        // column starts at 12 to 19 and drifts by −1, 0 or +1 per row, staying
                        // within 4..27.
                        int yy = 12 + (h & 7);
                        var crev = new Color32(22, 13, 10, 255);
                        for (int tt = 2; tt < 30; tt++)
                        {
                            yy = Mathf.Clamp(yy + ((Hash(gx * 31 + tt, gy * 17) >> 3) % 3 - 1), 4, 27);
                            int pi = (ty * 32 + tt) * TW + tx * 32;
                            px[pi + yy] = crev; px[pi + yy + 1] = crev;
                            // At rows 3, 9, 15, 21 and 27, a four-pixel branch goes left or right,
                            // with its last two pixels one row higher.
                            if (tt % 6 == 3)
                            {   // a branch
                                int dir = ((Hash(gx + tt, gy) & 1) == 0) ? -1 : 1;
                                for (int b = 1; b <= 4; b++) { int yb = Mathf.Clamp(yy + dir * b, 1, 30); px[(ty * 32 + tt + (b > 2 ? 1 : 0)) * TW + tx * 32 + yb] = crev; }
                            }
                        }
                    }
                    // A decal lands on about one in nine plain floor cells. It never goes on
                    // boards, pockets, corner cuts, mud or rails.
                    if (isFloor && !shopFloor && !porch && !pocket && !anyCorner && !muddy && !w.railTiles.ContainsKey(gi) && (h >> 9) % 9 == 0)
                    {   // moss/creep patches
                        var dec = decSets[(h >> 13) % decSets.Count];
                        // The 16×16 decal is offset by 0 to 15 pixels on each axis, so it always
                        // stays within the 32-pixel cell.
                        int dx0 = (h >> 16) & 15, dy0 = (h >> 20) & 15;
                        for (int ty2 = 0; ty2 < 16; ty2++) for (int tx2 = 0; tx2 < 16; tx2++)
                        {
                            var d = dec[ty2 * 16 + tx2]; if (d.a == 0) continue;
                            d = Ground(d, rtint, rshim, 1, d.a);      // the patch reads the ROOM's ground too
                            int pi = (ty * 32 + dy0 + ty2) * TW + tx * 32 + dx0 + tx2;
                            // The decal's alpha weights it over the pixel already painted.
                            px[pi] = Color32.Lerp(px[pi], new Color32(d.r, d.g, d.b, 255), d.a / 255f);
                        }
                    }
                }
            var tex = new Texture2D(TW, TW, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            // Apply(false, true) uploads the texture without mipmaps and drops its CPU-side copy,
            // so script can no longer read its pixels.
            tex.SetPixels32(px); tex.Apply(false, true);
            var key = new Vector2Int(cx, cy);
            // A chunk keeps one renderer for good. On a rebake, the old sprite and its texture are
            // destroyed before the new one is assigned, so repeated rebakes don't pile up
            // textures.
            if (!chunks.TryGetValue(key, out var sr) || sr == null)
            {
                var go = new GameObject($"Chunk{cx}_{cy}"); go.transform.SetParent(mapRoot, false);
                // The chunk sits at (cx*16, cy*16), and sorting order -32000 places it beneath all
                // the other sprites.
                go.transform.position = new Vector3(cx * 16, cy * 16, 0);
                sr = go.AddComponent<SpriteRenderer>(); sr.sortingOrder = -32000; sr.sharedMaterial = Art.SpriteMat;
                chunks[key] = sr;
            }
            else if (sr.sprite != null)
            {
                var old = sr.sprite; sr.sprite = null;
                Object.Destroy(old.texture); Object.Destroy(old);
            }
            // At 32 pixels per unit, each 32-pixel cell block spans exactly one world unit.
            sr.sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), Vector2.zero, 32);
        }

        /// <summary>
        /// Forwards to the town's road x for a given y.
        /// </summary>
        static float RoadX(float y) => Rogue.Sim.Town.RoadX(y);
    }
}
