/*
 * Runs the town between rides. PopulateEdges fills the outskirts with pens, scenery, livestock and
 * road travelers. PopulateInside furnishes each cut-away building by its interior kind. Each tick,
 * UpdateTownFolk moves penned animals, travelers and roaming folk, and UpdateTown checks the trail
 * head and door fronts to warp the player. UseTownNpc decides which line or menu a town NPC gives,
 * in a fixed order of checks. Route and NextCall build walking paths between built lots. They
 * share the npcs, traffic and penned lists, props, rng, and the townWarpCd and trailArmed state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rogue.Sim
{
    public partial class World
    {
        #region Buildings

        /// <summary>
        /// Clears penned and traffic first, but only appends to npcs and props. Every traveler made
        /// here gets both an Npc and a Traveler entry that point at the same object, which lets
        /// UpdateEdges steer the Npc through its Traveler.
        /// </summary>
        private void PopulateEdges()
        {
            // Spawns a traveler at path[start] that is already heading for the next point. For
            // example, on a 7-point path with start 1 it stands at path[1], aims at path[2] and
            // stores at = 2.
            void Put(string sprite, Vector2[] path, int start, float speed)
            {
                // Wraps start into range so an index past the end still works: 12 on a 10-point
                // path becomes 2. An empty path makes the int modulo throw.
                start %= path.Length;
                Npc n = new Npc
                {
                    id = NewId(),
                    kind = Interact.None,
                    pos = path[start],
                    to = path[(start + 1) % path.Length],
                    r = 0.8f,
                    sprite = sprite,
                    used = true,
                    face = Vector2.right,
                };
                npcs.Add(n);
                // at always indexes the point held in n.to, and UpdateEdges advances both
                // together.
                traffic.Add(new Traveler { n = n, path = path, at = (start + 1) % path.Length, speed = speed });
            }
            penned.Clear(); traffic.Clear();
            // A home's z carries an index that ends up in the tag. The blocker is raised 2.5 above
            // the home's y, which equals its half height.
            foreach (Vector3 h in Town.Homes)
                props.Add(new Prop { id = NewId(), kind = PropKind.Scenery, art = "front",
                    tag = "home:" + (int)h.z, pos = PenAt(h.x, h.y + 2.5f), half = new Vector2(2.75f, 2.5f),
                    blocksMove = true, blocksShots = true, destructible = false });

            // Each RailPen is paired with a Beasts call whose rect sits inside the rails. Here the
            // rails span 42–56 by 9.5–18.5 and the cows' rect spans 44–54 by 11–17.
            RailPen(42.0f, 9.5f, 56.0f, 18.5f);
            Beasts("prop_cow_v", 5, new Rect(44f, 11f, 10f, 6f), 2);
            TownPiece("trough", PenAt(45.6f, 10.6f));
            TownPiece("haystack", PenAt(53.6f, 16.6f));
            TownPiece("hay", PenAt(51.4f, 17.2f));
            Folk("CH:TV22", "Ned Tully", "Five head, and every one of them smarter than the man I bought them from.", PenAt(57.4f, 13.4f), Vector2.left);
            RailPen(42.5f, 31f, 51.5f, 37f);
            Beasts("pig_", 6, new Rect(44f, 32f, 6f, 4f), 2);
            TownPiece("trough", PenAt(48.8f, 35.8f));
            TownPiece("barrel", PenAt(52.4f, 35.4f));
            Furn("bucket", PenAt(52.4f, 33.6f), 0.16f, 0.12f, false, 0);
            Folk("CH:TV07", "Silas Boone", "That black one with the belt is called Governor. He ate my hat, my lunch and part of a Bible.", PenAt(52.8f, 31.8f), Vector2.left);
            TownPiece("woodpile", PenAt(56.6f, 25.2f));
            TownPiece("stump", PenAt(56.9f, 23.4f));
            TownPiece("wagon", PenAt(43.6f, 24.6f));
            TownPiece("well", PenAt(52.6f, 43.4f));
            TownPiece("fence", PenAt(43.2f, 41.6f));
            TownPiece("fence", PenAt(44.2f, 41.6f));
            TownPiece("fence", PenAt(49.8f, 41.6f));
            TownPiece("fence", PenAt(50.8f, 41.6f));
            TownPiece("deadtree", PenAt(41.4f, 50.4f));
            TownPiece("deadtree", PenAt(58.2f, 45.6f));
            TownPiece("cactus", PenAt(40.8f, 28.4f));
            TownPiece("cactus", PenAt(58.4f, 65.4f));
            Beasts("cr_chicken", 4, new Rect(50f, 45.6f, 5f, 2.4f), 1);
            Folk("CH:TV05", "Jasper Cole", "Split that whole pile this morning. Wife says it's the first useful thing I've done since the war, and I missed the war.", PenAt(57.6f, 22.4f), Vector2.left);

            TownPiece("bench", PenAt(48.8f, 59.2f));
            TownPiece("barrel", PenAt(48.6f, 61.6f));

            RailPen(104f, 19f, 116f, 26f);
            Horses(PenAt(107f, 22.4f), 1f, "palomino");
            Horses(PenAt(111.4f, 21f), -1f, "pinto");
            Horses(PenAt(113.4f, 24f), -1f, "black");
            TownPiece("trough", PenAt(105.8f, 24.6f));
            TownPiece("hay", PenAt(114.6f, 20.2f));
            TownPiece("haystack", PenAt(117.8f, 22.4f));
            Folk("CH:TV08", "Walter Finch", "I sell insurance. In this town. You'd think one of us would have learned by now.", PenAt(103f, 10.4f), Vector2.right, false);

            // The float step places fences at 108.6, 109.6, 110.6 and 111.6, four pieces in all,
            // because 112.6 fails the test.
            for (float px = 108.6f; px < 112f; px += 1f) TownPiece("fence", PenAt(px, 8.6f));
            TownPiece("woodpile", PenAt(107.6f, 34f));
            TownPiece("cart", PenAt(117f, 33f));
            TownPiece("deadtree", PenAt(118.4f, 40f));
            TownPiece("cactus", PenAt(102.6f, 27.6f));
            Beasts("cr_chicken", 5, new Rect(108f, 41f, 5f, 3f), 1);

            TownPiece("well", PenAt(111f, 46f));
            TownPiece("barrelrow", PenAt(101.4f, 46.4f));
            TownPiece("stump", PenAt(110.5f, 50.4f));
            TownPiece("woodpile", PenAt(118.4f, 55.4f));
            RailPen(101.5f, 61f, 109.5f, 66.5f);
            Beasts("pig_", 4, new Rect(103f, 62f, 5f, 3.4f), 2);
            TownPiece("trough", PenAt(107.4f, 65.4f));
            TownPiece("deadtree", PenAt(116.6f, 64f));
            TownPiece("cactus", PenAt(119.4f, 11f + 2f));

            // Two road loops at x 43 and x 117. The start indices stagger the two travelers on
            // each loop, so they do not spawn on top of each other.
            Vector2[] a = RoadLoop(43f), b = RoadLoop(117f);
            Put("tr_freight", a, 0, 1.9f);
            Put("tr_rancher", a, 12, 2.5f);
            Put("tr_covered", b, 4, 1.8f);
            Put("tr_vaquero", b, 20, 2.6f);
            // Traveler paths always wrap around, so an out-and-back walk is written by listing the
            // return points again. This walker goes up x 60.4, comes back down, then makes a short
            // detour along y 5.2.
            Put("tr_oldman", new[] { PenAt(60.4f, 6f), PenAt(60.4f, 30f), PenAt(60.4f, 56f),
                PenAt(60.4f, 30f), PenAt(60.4f, 6f), PenAt(47f, 5.2f), PenAt(60.4f, 5.2f) }, 1, 2f);
            Put("tr_drover", new[] { PenAt(99.6f, 8f), PenAt(99.6f, 32f), PenAt(99.6f, 57f), PenAt(99.6f, 32f) }, 2, 2.2f);
        }

        /// <summary>
        /// Horses get no Pen or Traveler entry, so UpdateEdges never moves them. look sets the sign
        /// of the horizontal facing, 1 for right and -1 for left.
        /// </summary>
        private void Horses(Vector2 at, float look, string coat)
        {
            npcs.Add(new Npc { id = NewId(), kind = Interact.None, pos = at,
                r = 1f, sprite = "horse_c_" + coat, used = true, face = new Vector2(look, 0f) });
        }

        private void UpdateEdges(float dt)
        {
            // Pen animals pick a nearby target inside their pen area, walk to it, then idle for a
            // random while.
            foreach (Pen p in penned)
            {
                Npc n = p.n;
                // Counts as wandering while more than 0.1 units (0.01 squared) from the target.
                bool wandering = (n.to - n.pos).sqrMagnitude > 0.01f;
                // Sprites starting with "cr_" walk at 1.4, all other pen animals at 0.55, and any
                // animal at its target stands at 0.
                n.speed = wandering ? (n.sprite.StartsWith("cr_") ? 1.4f : 0.55f) : 0f;
                if (wandering)
                {
                    // Facing changes only when the horizontal gap exceeds 0.05, so a nearly
                    // vertical move keeps the old facing. Sprites starting with "prop_cow" take
                    // the opposite sign: a cow walking right gets face (-1, 0).
                    if (Mathf.Abs(n.to.x - n.pos.x) > 0.05f)
                        n.face = new Vector2(Mathf.Sign(n.to.x - n.pos.x) * (n.sprite.StartsWith("prop_cow") ? -1 : 1), 0f);
                }
                else
                {
                    n.waitT -= dt;
                    if (n.waitT <= 0f)
                    {
                        // The next target is up to ±2.5 in x and ±1.2 in y, clamped into the pen.
                        // For example, x 53.5 plus a roll of 2 gives 55.5, which is clamped to the
                        // pen's xMax of 54.
                        n.waitT = rng.Range(2f, 8f);
                        n.to = new Vector2(Mathf.Clamp(n.pos.x + rng.Range(-2.5f, 2.5f), p.area.xMin, p.area.xMax),
                                           Mathf.Clamp(n.pos.y + rng.Range(-1.2f, 1.2f), p.area.yMin, p.area.yMax));
                    }
                }
            }
            // Travelers follow their looped path, or a visitor routine when flagged, and stop for
            // anything standing in front of them.
            foreach (Traveler r in traffic)
            {
                Npc n = r.n;
                if (r.gone) { VisitorAway(r, dt); continue; }
                // While a pause is counting down the traveler holds still and skips the blocking
                // checks.
                if (r.wait > 0f) { r.wait -= dt; n.speed = 0f; continue; }
                Vector2 to = n.to - n.pos;
                // Arrival radius is about 0.245 (0.06 squared). The frame it arrives, speed is
                // left unchanged and only the target moves on.
                if (to.sqrMagnitude < 0.06f)
                {
                    if (r.visitor) VisitorNext(r); else
                    {
                        r.at = (r.at + 1) % r.path.Length;
                        n.to = r.path[r.at];
                        // at becomes 1 right after path[0] is reached, so every full lap ends with
                        // a 3–7 second pause there.
                        if (r.at == 1) r.wait = rng.Range(3f, 7f);
                    }
                    continue;
                }
                n.face = to.normalized;
                // The player, heroes, town folk and roamers in the box ahead all block the
                // traveler.
                bool blocked = InTheWay(n, player.pos);
                foreach (Npc o in npcs)
                    if (!blocked && (o.kind == Interact.Hero || o.kind == Interact.Town || o.roam) && InTheWay(n, o.pos)) blocked = true;
                bool caught = false;
                // Another traveler only holds this one up when their facings' dot product is above
                // -0.3. Two travelers heading roughly toward each other therefore never wait on
                // one another.
                if (!blocked) foreach (Traveler o in traffic)
                    if (o != r && !o.gone && InTheWay(n, o.n.pos) && Vector2.Dot(o.n.face, n.face) > -0.3f) { caught = true; break; }
                bool stopped = blocked || caught;
                // stuck counts the seconds spent stopped. Once it reaches 6, the traveler moves
                // regardless until the count passes 8.5 and resets to 0, giving about 2.5 seconds
                // of pushing through before blocking applies again.
                if (r.stuck >= 6f) { r.stuck += dt; if (r.stuck > 8.5f) r.stuck = 0f; stopped = false; }
                else r.stuck = stopped ? r.stuck + dt : 0f;
                n.speed = stopped ? 0f : r.speed;
            }
        }

        private static bool InTheWay(Npc n, Vector2 p)
        {
            // Tests whether p lies in a box in front of n: from 0.2 behind to 2.9 ahead along
            // face, and within 0.9 to either side. The side test uses the cross product, which
            // equals the sideways distance only when face has unit length. For example, with face
            // (1, 0) a point 2 ahead and 0.5 up gives ahead 2 and cross 0.5, so it counts as in
            // the way.
            Vector2 w = p - n.pos;
            float ahead = Vector2.Dot(w, n.face);
            return ahead > -0.2f && ahead < 2.9f
                && Mathf.Abs(w.x * n.face.y - w.y * n.face.x) < 0.9f;
        }

        /// <summary>Furnish one of the town's cut-away buildings.</summary>
        private void PopulateInside(Room r)
        {
            // Furniture is placed in room-local coordinates. at() adds the room's lower-left
            // corner, and Hang() places wall art 0.1 below the room's top edge. An interior string
            // that no case names gets no furniture.
            RectInt q = r.rect;
            float ox = q.xMin, oy = q.yMin, w = q.width, h = q.height;
            Vector2 at(float x, float y) => new Vector2(ox + x, oy + y);
            Prop Hang(string art, float x) => Furn(art, at(x, h - 0.1f), 0.3f, 0.06f, false, 0);
            float bk = h - 0.3f;                      // shelves against the back wall
            switch (r.interior)
            {
                case "saloon":     FurnishSaloon(r); break;
                case "store":
                    // Four shelves, mirrored in pairs about the room's middle: 1.4 and 3.6 from
                    // each side wall.
                    float[] xs = { 1.4f, 3.6f, w - 3.6f, w - 1.4f };
                    foreach (float x in xs) Furn("shelves", at(x, bk), 1f, 0.3f, true, 0);
                    Furn("shopcounter", at(w * .5f, h - 2.6f), 1.45f, 0.3f, true, 0);
                    Owner("store", at(w * .5f, h - 1.5f));
                    Hang("wall_clock", w * .5f);
                    Furn("displaycase", at(4.6f, 6.4f), 0.7f, 0.3f, true, 0);
                    Furn("displaycase", at(w - 4.6f, 6.4f), 0.7f, 0.3f, true, 0);
                    Furn("stove", at(w - 1.2f, 5.4f), 0.4f, 0.25f, true, 0);
                    Furn("crackerbarrel", at(w - 3.6f, 3.4f), 0.34f, 0.24f, true, 0);
                    // These two folk face each other, one looking right at w - 4.7 and one looking
                    // left at w - 2.5. The chairs below sit just outside each of them.
                    Folk("CH:TV54", "Ezekiel Marsh",
                        "Don't move that piece. I'm thinking. I've been thinking since Tuesday.",
                        at(w - 4.7f, 3.5f), Vector2.right, true);
                    Folk("CH:TV37", "Judge Orville Babb", "He's been thinking since Tuesday. I've been winning since Monday.", at(w - 2.5f, 3.5f), Vector2.left, true);
                    Furn("chair_r", at(w - 4.85f, 3.56f), 0.2f, 0.14f, false, 0);
                    Furn("chair_l", at(w - 2.35f, 3.56f), 0.2f, 0.14f, false, 0);
                    // Three sacks line the left wall at x 1.2. The loop value is their y, not
                    // their x.
                    foreach (float bx in new[] { 2.6f, 3.8f, 5f }) Furn("shopsacks", at(1.2f, bx), 0.42f, 0.24f, true, 0);
                    Furn("shopbarrel", at(1.2f, 6.4f), 0.3f, 0.22f, true, 0);
                    Furn("feedsacks", at(w - 1.4f, 1.4f), 0.48f, 0.3f, true, 0);
                    Furn("rug_brown", at(w * .5f, 3f), 1f, 0.75f, false, 0);
                    break;
                case "gunsmith":
                    Furn("gunwall", at(3.4f, bk), 1.5f, 0.25f, true, 0);
                    Furn("gunwall", at(w - 3.4f, bk), 1.5f, 0.25f, true, 0);
                    Furn("shopcounter", at(w * .5f, h - 2.6f), 1.45f, 0.3f, true, 0);
                    Owner("gunsmith", at(w * .5f, h - 1.5f));
                    Hang("wall_lamp", w * .5f - 2f);
                    Hang("wall_lamp", w * .5f + 2f);
                    Furn("guncase", at(w * .5f - 2f, 5.6f), 0.7f, 0.3f, true, 0);
                    Furn("guncase", at(w * .5f + 2f, 5.6f), 0.7f, 0.3f, true, 0);
                    Furn("workbench", at(2.4f, 6.4f), 1f, 0.35f, true, 0);
                    Furn("anvil", at(2.2f, 4.2f), 0.38f, 0.22f, true, 0);
                    TownPiece("forge", at(1.8f, 2.2f));
                    TownPiece("ammocrate", at(w - 1.6f, 2.6f));
                    TownPiece("ammocrate", at(w - 1.6f, 3.9f));
                    TownPiece("cratestack", at(w - 1.5f, 6.6f));
                    Folk("CH:TV50", "Wes Harlan", "Waiting on a new mainspring. Ezra says Thursday. Ezra said Thursday last Thursday.", at(w - 4f, 4.4f), new Vector2(-1f, 1f));
                    Furn("rug_brown", at(w * .5f, 2.6f), 1f, 0.75f, false, 0);
                    break;
                case "doctor":     FurnishDoctor(r); break;
                case "bank":
                    Furn("vault", at(w - 3f, bk), 1.1f, 0.3f, true, 0);
                    Furn("tellercage", at(7f, h - 3f), 2f, 0.35f, true, 0);
                    Owner("bank", at(7f, h - 1.8f));
                    Furn("safe", at(1.4f, h - 1f), 0.5f, 0.3f, true, 0);
                    Hang("wall_painting", 3.8f);
                    Furn("desk", at(w - 3.6f, 5.4f), 0.85f, 0.32f, true, 0);
                    Furn("chair_b", at(w - 3.6f, 4.75f), 0.22f, 0.12f, false, 0);
                    Folk("CH:TV53", "Horace Pym", "Every cent in this bank is accounted for. Twice, in the case of Mr. Grey's own cents.", at(w - 3.6f, 4.97f), Vector2.up, true);
                    TownPiece("bench", at(3f, 3.4f));
                    Folk("CH:TV32", "Jack Moody", "Just opening an account. With cattle money. From cattle. That I bought.", at(3f, 3.5f), Vector2.down, true);
                    Furn("plant", at(w * .5f - 2.4f, 1.4f), 0.3f, 0.2f, true, 0);
                    Furn("plant", at(w * .5f + 2.4f, 1.4f), 0.3f, 0.2f, true, 0);
                    Furn("rug_red", at(w * .5f, 4.2f), 1.5f, 1f, false, 0);
                    break;
                case "sheriff":
                    Furn("sheriffdesk", at(5f, h - 3.4f), 0.85f, 0.32f, true, 0);
                    Owner("sheriff", at(5f, h - 2.3f));
                    Hang("wall_posters", 3);
                    Hang("wall_posters", 7.4f);
                    Furn("riflerack", at(8.4f, bk), 0.42f, 0.14f, true, 0);
                    Furn("coffeestove", at(1.2f, h - 1.6f), 0.4f, 0.25f, true, 0);
                    Furn("jailbars", at(w - 3f, 6.6f), 2.9f, 0.14f, true, 0);
                    Furn("cot", at(w - 3f, h - 1.2f), 0.66f, 0.2f, true, 0);
                    // default gives this one a zero facing vector.
                    Folk("CH:TV38", "Otis Blum", "I'm not under arrest. I'm a guest of the county. The county serves breakfast.", at(w - 4.4f, 7.4f), default);
                    TownPiece("bench", at(3.4f, 1.6f));
                    Furn("hatrack", at(0.7f, 3.4f), 0.3f, 0.16f, true, 0);
                    TownPiece("barrel", at(w - 1.2f, 1.4f));
                    break;
                case "church":
                    Hang("wall_cross", w * .5f);
                    Hang("wall_window", 2.2f);
                    Hang("wall_window", 4.4f);
                    Hang("wall_window", w - 4.4f);
                    Hang("wall_window", w - 2.2f);
                    Furn("altar", at(w * .5f, h - 1.4f), 1f, 0.3f, true, 0);
                    Furn("candles", at(w * .5f - 1.6f, h - 1.2f), 0.16f, 0.1f, true, 0);
                    Furn("candles", at(w * .5f + 1.6f, h - 1.2f), 0.16f, 0.1f, true, 0);
                    Furn("pulpit", at(w * .5f - 3.2f, h - 3f), 0.42f, 0.24f, true, 0);
                    Owner("church", at(w * .5f - 3.2f, h - 2.4f));
                    Furn("organ", at(w - 2.2f, h - 1.6f), 0.7f, 0.3f, true, 0);
                    // Three rows of two pews each, mirrored about the aisle: six pews in all.
                    foreach (float y in new[] { 6.4f, 4.6f, 2.8f })
                        foreach (float x in new[] { 3.4f, w - 3.4f })
                            Furn("pew", at(x, y), 1f, 0.3f, true, 0);
                    Folk("CH:TV58", "Widow Hatch", "Three husbands in that yard out there. I pray for each of them. The second one, I pray he stays put.", at(w - 3.4f, 4.9f), Vector2.up, true);
                    Folk("CH:TV60", "Prudence Dell", "Thirty years I have sat in this pew. The sermons got shorter. The pew never got softer.", at(3.4f, 6.7f), Vector2.up, true);
                    Furn("rug_red", at(w * .5f, 4.6f), 1.5f, 1f, false, 0);
                    break;
                case "stable":      FurnishStable(r); break;
            }
        }

        /// <summary>Step through the door and you are in their saloon / store / sheriff's office.</summary>
        private void Warp(Npc door)
        {
            // Puts the player at the door's target point and clears velocity and roll. The two
            // cooldowns keep UpdateTown from warping straight back through the door the player
            // arrives at, since it returns early while townWarpCd is positive.
            Player p = player;
            p.pos = door.to;
            p.vel = Vector2.zero; p.rollT = 0;
            p.interactCd = 0.5f;
            townWarpCd = 0.7f;
            // The current room is looked up again from the new position.
            curRoom = map.RoomAt(p.pos);
            Emit(Ev.Warp, p.pos, Vector2.zero, door.index, door.talk);
            DogToHeel();     // a dog steps out with you, or back with you
        }

        private void UpdateTown(InputState inp)
        {
            // townWarpCd counts down every tick and blocks all trail and door checks until it
            // reaches zero.
            if (!run.town) return;
            townWarpCd -= DT;
            if (townWarpCd > 0f) return;
            // The trail only arms once the player has been more than 2.5 units from the head (6.25
            // squared). Coming back within 1.4 units then fires it, so standing on the head
            // without first walking away does nothing.
            if (!trailArmed && (player.pos - Town.TrailHead).sqrMagnitude > 6.25f) trailArmed = true;
            if (trailArmed && (player.pos - Town.TrailHead).sqrMagnitude < 1.4f * 1.4f) { TakeTrail(); return; }
            Vector2 p = player.pos;
            foreach (Npc n in npcs)
            {
                if (n.kind != Interact.Door) continue;
                float dx = Mathf.Abs(p.x - n.pos.x), dy = p.y - n.pos.y;
                // Doors with index 0 need the player within 0.85 across and between -0.7 and 0.6
                // vertically, while pushing up. Other doors accept up to 1.0 across and down to
                // -1.6. Above that, they need dy under 0.45, or under 0.95 while pushing down. For
                // example, dy 0.7 enters only when move.y is below -0.3.
                bool front = n.index == 0 ? dx < 0.85f && dy > -0.7f && dy < 0.6f && inp.move.y > 0.3f
                                          : dx < 1.0f && dy > -1.6f && (dy < 0.45f || dy < 0.95f && inp.move.y < -0.3f);
                if (!front) continue;
                // Until the sheriff has been found, the other front doors stay shut.
                if (n.index == 0 && Town.SheriffTask && n.talk != "sheriff")
                {
                    // The longer cooldown keeps the notice from firing again on every following
                    // tick.
                    townWarpCd = 1.6f;
                    if (!Escorting) Emit(Ev.Notice, player.pos, Vector2.zero, 3.2f, "You should find the sheriff first before you go knocking on doors.");
                    return;
                }
                Warp(n);
                return;
            }
        }

        private void UseTownNpc(Npc n)
        {
            // Door, grave and hero NPCs are handled first. Every other NPC is looked up as a
            // building owner through its talk id.
            if (n.kind == Interact.Door) { Warp(n); return; }
            if (n.kind == Interact.Graves) { Emit(Ev.TownMenu, player.pos, Vector2.zero, 0, "graveyard"); return; }
            if (n.kind == Interact.Hero)
            {
                if (!Town.BarLine.TryGetValue(n.talk, out string[] line)) line = new[] { "Let's ride." };
                // The first meeting is marked when Met.Add returns true. The meeting line is used
                // only if HeroMeet has one, but the hero counts as met either way.
                if (Town.Met.Add("hero:" + n.talk) && Town.HeroMeet.TryGetValue(n.talk, out string meet))
                    Emit(Ev.Talk, n.pos, Vector2.zero, n.id, n.name + "|" + meet);
                else if (TownTalk.Remark("hero:" + n.talk) is string c0)
                    Emit(Ev.Talk, n.pos, Vector2.zero, n.id, n.name + "|" + c0);
                else
                {
                    // Bar lines cycle by use count: with 3 lines and uses 4, line[1] is spoken.
                    Emit(Ev.Talk, n.pos, Vector2.zero, n.id, n.name + "|" + line[n.uses % line.Length]);
                    n.uses++;
                }
                n.talked = true;
                // A roaming hero stops where he stands, faces the player and waits 5 seconds
                // before walking again.
                if (n.roam) { n.to = n.pos; n.waitT = 5f; n.face = (player.pos - n.pos).normalized; }
                // Once he has had his say the rider can be picked to ride out next: the town's hero
                // select opens on him alone.
                Emit(Ev.TownMenu, n.pos, Vector2.zero, n.index, "hero:" + n.talk);
                return;
            }
            Town.Building b = Town.Get(n.talk);
            if (b == null) return;
            // The sheriff's welcome comes before any other business.
            if (b.id == "sheriff" && Town.SheriffTask && escort == null) { n.talked = true; StartSheriffWelcome(); return; }
            // While the sheriff task is open, any building with a WayToSheriff line only gives
            // that hint and never opens its menu.
            if (Town.SheriffTask && Town.WayToSheriff.TryGetValue(b.id, out string talk))
            { Emit(Ev.Talk, n.pos, Vector2.zero, n.id, b.owner + "|" + talk); return; }
            if (b.id == "sheriff" && Town.PendingReward > 0)
            {
                EnemyDef e = Content.Enemy(Town.PendingBoss);
                // Pays the reward into Papers and clears the pending state, so it is paid once.
                // With paid 1 the text reads "1 paper dollar", and any other amount takes
                // "dollars".
                int paid = Town.PendingReward;
                Town.Papers += paid;
                Town.PendingReward = 0; Town.PendingBoss = null;
                n.talked = true;
                Emit(Ev.Talk, n.pos, Vector2.zero, n.id,
                    b.owner + "|" + $"Well, I'll be. {(e != null ? e.name : "That one")} won't trouble decent folk again. The county owes you, and the county pays: {paid} paper dollar{(paid == 1 ? "" : "s")}, as promised.");
                if (!SheriffNews()) Emit(Ev.TownMenu, n.pos, Vector2.zero, n.index, b.id);     // no news left: open the shop
                return;
            }
            if (b.id == "sheriff" && Town.MissedWarn && Town.StillOpen != null)
            {
                Town.MissedWarn = false; n.talked = true;
                TownTalk.Remarks.Remove("sheriff");
                Emit(Ev.Talk, n.pos, Vector2.zero, n.id, b.owner + "|" + TownTalk.OnMissed(Town.StillOpen));
                if (!SheriffNews()) Emit(Ev.TownMenu, n.pos, Vector2.zero, n.index, b.id);
                return;
            }
            // When SheriffNews returns true, the menu is not opened this time.
            if (b.id == "sheriff" && SheriffNews()) { n.talked = true; return; }
            // Remove returns true only once per promotion. If TierNews has nothing to say, the
            // call falls through to the normal greeting.
            if (b.id != "sheriff" && Town.NewTier.Remove(b.id))   // he came up in the world — names his new line of work
            {
                string news = Town.TierNews(b.id);
                if (news != null)
                {
                    n.talked = true; Town.Met.Add(b.id);
                    Emit(Ev.Talk, n.pos, Vector2.zero, n.id, b.owner + "|" + news);
                    Emit(Ev.TownMenu, n.pos, Vector2.zero, n.index, b.id);
                    return;
                }
            }
            // The greeting is given once until talked is reset, which UpdateTownFolk does when the
            // player walks more than 5 units away.
            if (!n.talked)
            {
                n.talked = true;
                Emit(Ev.Talk, n.pos, Vector2.zero, n.id, b.owner + "|" + Town.Greeting(b, player.hero));
            }
            Emit(Ev.TownMenu, n.pos, Vector2.zero, n.index, b.id);
        }

        private void UpdateTownFolk()
        {
            if (!run.town) return;
            // Order matters: edges, chores, life and indoors run before the roaming pass. That
            // pass then skips any NPC holding a chore.
            UpdateEdges(DT);
            UpdateChores(DT);
            UpdateTownLife(DT);
            UpdateIndoors(DT);
            foreach (Npc n in npcs)
            {
                // 25 is 5 squared, so talked clears beyond 5 units.
                if ((n.kind == Interact.Town || n.kind == Interact.Hero) && n.talked && (n.pos - player.pos).sqrMagnitude > 25f) n.talked = false;
                if (!n.roam || n.chore != null) continue;
                bool walking = (n.to - n.pos).sqrMagnitude > 0.01f;
                n.speed = walking ? 1.6f : 0f;
                if (walking) { n.face = (n.to - n.pos).normalized; continue; }
                n.waitT -= DT;
                if (n.waitT > 0f) continue;
                Vector2 d = n.pos;
                // Tries up to six random roam points for one within 14 units. If none is that
                // close, the last point tried is used anyway.
                for (int t = 0; t < 6; t++)
                {
                    d = RoamPoint(rng.Range(0, 9999));
                    if ((d - n.pos).sqrMagnitude < 14f * 14f) break;
                }
                n.to = d;
                n.waitT = rng.Range(2.5f, 7f);
            }
        }

        private void TakeTrail()
        {
            // Disarming means the player has to walk away and come back before the trail can fire
            // again. The cooldown also blocks doors briefly.
            trailArmed = false;
            townWarpCd = 0.8f;
            if (Town.SheriffTask)
            { if (!Escorting) Emit(Ev.Notice, player.pos, Vector2.zero, 3.2f, "You should find the sheriff first before you ride out."); return; }
            player.vel = Vector2.zero; player.interactCd = 0.6f;
            Emit(Ev.TrailStart, player.pos);
        }

        private List<HeroDef> TownRiders()
        {
            // Lists the heroes that are unlocked, leaving out the one the player is riding with
            // now.
            List<HeroDef> all = new List<HeroDef>();
            foreach (HeroDef h in Content.Heroes)
                if (!Content.HeroLocked(h, null) && h != player.hero) all.Add(h);
            return all;
        }

        /// <summary>
        /// Maps k from 0 upwards onto a strip around the road: x runs from 77.6 to 82.4 and y from
        /// 10 to 53. For example, k 5 gives (79.2, 19).
        /// </summary>
        private static Vector2 RoamPoint(int k) => new Vector2(80f + ((k * 13 % 7) - 3) * 0.8f, 10f + k * 37 % 44);

        private static float WalkDy(string id)
        {
            // Sets how far below a lot's feet the outside step sits for each building.
            switch (id)
            {
                case "stable": return 1.9f;
                case "saloon": return 2.6f;
                case "store": case "doctor": return 2f;
                default: return 2.2f;
            }
        }

        /// <summary>Which side of the road this lot sits on.</summary>
        private static float RoadSide(Town.Lot l) => l.x < 80f ? -1 : 1;

        /// <summary>Where a road step stands for this building: just outside its own door.</summary>
        private static Vector2 DoorStep(Town.Lot l) => new Vector2(l.x, l.feet - 0.45f);
        /// <summary>
        /// Route clamps its road y values to this, so no road waypoint lies above it.
        /// </summary>
        private static float RoadTop => Town.LotOf("church").feet - 2.9f;

        /// <summary>The walk from one spot to another: out the door, across the road, in the door.</summary>
        private List<Vector2> Route(string a, string b, Vector2? from = null)
        {
            // Builds the waypoint list in order. It starts from the given point, or from A's door
            // step and a second step out. It walks the road lane on the starting side, crosses
            // only if B is on the other side, then ends at B's outside step and door step.
            Town.Lot B = Town.LotOf(b);
            List<Vector2> r = new List<Vector2>();
            float fromY, fromSide;
            if (from is Vector2 f)
            {
                fromSide = f.x < Town.RoadX(f.y) ? -1 : 1;
                fromY = Mathf.Min(f.y, RoadTop);
                r.Add(f);
            }
            else
            {
                Town.Lot A = Town.LotOf(a);
                r.Add(DoorStep(A));
                r.Add(new Vector2(A.x, A.feet - WalkDy(A.id)));   // a second step: out before he heads for the road
                fromY = Mathf.Min(A.feet - WalkDy(A.id), RoadTop);
                // When leaving the church, the walker takes the side of the road that B is on.
                fromSide = A.id == "church" ? (B.x < 80f ? -1 : 1) : RoadSide(A);
            }
            float toY = Mathf.Min(B.feet - WalkDy(B.id), RoadTop);
            float toSide = B.id == "church" ? fromSide : RoadSide(B);   // the chapel stands on the line
            // Road points are at most 2.5 apart, with at least two points. For example, fromY 10
            // and toY 22 give n 5, with points at 10, 12.4, 14.8, 17.2, 19.6 and 22.
            int n = Mathf.Max(1, Mathf.CeilToInt(Mathf.Abs(toY - fromY) / 2.5f));
            for (int i = 0; i <= n; i++)
            {
                float y = Mathf.Lerp(fromY, toY, i / (float)n);
                r.Add(new Vector2(Town.RoadX(y) + fromSide * FootLane, y));
            }
            if (toSide != fromSide) r.Add(new Vector2(Town.RoadX(toY) + toSide * FootLane, toY));
            r.Add(new Vector2(B.x, B.feet - WalkDy(B.id)));
            r.Add(DoorStep(B));             // last step in, so he pauses in the doorway
            return r;
        }

        /// <summary>Picks the next built place to call at, other than the one just left.</summary>
        private string NextCall(string was)
        {
            // Saloon and store are listed twice, so they come up twice as often. Up to 40 draws
            // look for a built place other than was. The fallback does not check whether its
            // choice is built.
            string[] opts = { "saloon", "saloon", "store", "store", "bank", "doctor", "gunsmith", "sheriff", "church", "stable" };
            for (int i = 0; i < 40; i++)
            {
                string d = opts[rng.Range(0, opts.Length)];
                if (d != was && Town.IsBuilt(d)) return d;
            }
            return was == "saloon" ? "church" : "saloon";
        }

        #endregion
    }
}
