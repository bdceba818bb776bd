/*
 * Drives the indoor routines of furnished town rooms and manages the player's allies. Each frame
 * UpdateIndoors advances two lists that the Furnish methods fill: rounds, in which an NPC walks a
 * looping list of stops and performs at each one, and waltzes, in which two NPCs circle a shared
 * centre unless the player is close or has just talked to them. The Furnish methods place props
 * and NPCs by room-local offsets that are added to the room rectangle's minimum corner. GunBullet
 * turns a weapon definition into a fired bullet scaled by the player's stats. The ally methods
 * build allies from cached definitions, bring summoned ones in at the nearest door, and retire
 * ghosts.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Rogue.Sim
{
    public partial class World
    {
        /// <summary>
        /// Each round and waltz is read into a local, updated, then stored back at the same index,
        /// so fields such as held, at and there carry over to the next frame only through those
        /// stores.
        /// </summary>
        private void UpdateIndoors(float dt)
        {
            // Skips rooms that have no routines; with both lists empty the loops would do nothing
            // anyway.
            if (rounds.Count == 0 && waltzes.Count == 0) return;
            for (int i = 0; i < rounds.Count; i++)
            {
                Round r = rounds[i];
                Npc n = r.n;
                // The stop index always wraps modulo the stop count, so it stays in range, but a
                // round with no stops would throw here.
                Stop s = r.stops[r.at];
                // A chat NPC's talked flag is consumed here, and each new talk freezes the NPC for
                // 4.5 seconds.
                if (n.kind == Interact.Chat && n.talked) { n.talked = false; r.held = 4.5f; }
                // Town NPCs keep their talked flag, so the hold starts only when it turns from
                // false to true; wasTalked remembers the previous frame so that a flag left set
                // does not hold the NPC forever.
                if (n.kind == Interact.Town)
                {
                    if (n.talked && !r.wasTalked) r.held = 5f;
                    r.wasTalked = n.talked;
                }
                // While held, the NPC stands idle facing the player; at and there are untouched,
                // so the routine resumes where it stopped once held falls to zero or below.
                if (r.held > 0)
                {
                    r.held -= dt;
                    n.speed = 0; n.act = false; n.indoor = "idle";
                    Vector2 toP0 = player.pos - n.pos;
                    // Turning is skipped within 0.1 units (squared 0.01), which avoids normalising
                    // a near-zero vector.
                    if (toP0.sqrMagnitude > 0.01f) n.face = toP0.normalized;
                }
                else if (r.there)
                {
                    n.speed = 0;
                    // Pinning the target to the current position keeps the NPC from drifting while
                    // it performs.
                    n.to = n.pos;
                    // A default facing on the stop keeps whatever facing the NPC arrived with.
                    if (s.face != default) n.face = s.face.normalized;
                    n.indoor = s.act ?? "idle"; n.act = s.act != null;
                    r.left -= dt;
                    if (r.left <= 0)
                    {
                        // A positive load sets the carry flag and a negative one clears it; zero
                        // leaves it unchanged.
                        if (s.load != 0) n.load = s.load > 0;
                        // Advances with wraparound: with 5 stops, index 4 goes back to 0, and the
                        // next target comes from the new stop.
                        r.at = (r.at + 1) % r.stops.Length;
                        r.there = false; n.to = r.stops[r.at].at;
                    }
                }
                else
                {
                    Vector2 to = n.to - n.pos;
                    // Arrival means being within about 0.055 units (squared 0.003); the NPC snaps
                    // onto the target and starts the stop's wait countdown.
                    if (to.sqrMagnitude < 0.003f) { n.pos = n.to; n.speed = 0; r.there = true; r.left = s.wait; }
                    else
                    {
                        n.face = to.normalized; n.act = false; n.indoor = r.walk;
                        Vector2 o = player.pos - n.pos;
                        // Facing is a unit vector, so the dot product gives how far ahead the
                        // player stands along the path.
                        float along = Vector2.Dot(o, n.face);
                        // The cross product gives the player's sideways distance from the path.
                        // Example: facing (1,0), player offset (0.8,0.3) gives along 0.8 and
                        // sideways 0.3, both inside the box, so the walker waits.
                        bool inWay = along > -0.1f && along < 1.1f && Mathf.Abs(o.x * n.face.y - o.y * n.face.x) < 0.55f;
                        n.speed = inWay ? 0 : r.speed;
                    }
                }
                rounds[i] = r;
            }

            for (int i = 0; i < waltzes.Count; i++)
            {
                Waltz w = waltzes[i];
                // Talking to either partner clears both flags and pauses the pair for 4.5 seconds.
                if (w.a.talked || w.b.talked) { w.a.talked = w.b.talked = false; w.held = 4.5f; }
                // The pair is engaged when the player is within about 4.69 units of the centre
                // (squared 22) or about 0.89 units of either dancer (squared 0.8).
                bool engaged = (player.pos - w.c).sqrMagnitude < 22f ||
                               (player.pos - w.a.pos).sqrMagnitude < 0.8f || (player.pos - w.b.pos).sqrMagnitude < 0.8f;
                // Speed is always zero because the dancers move only by direct position writes
                // below.
                w.a.speed = w.b.speed = 0;
                if (w.held > 0 || engaged)
                {
                    // While paused, t does not advance, so the dance resumes in the same phase;
                    // held may go negative, which is harmless because only held > 0 is tested.
                    w.held -= dt;
                    w.a.act = w.b.act = false;
                }
                else
                {
                    w.t += dt;
                    // The couple's midpoint traces an ellipse around c with half-axes 1.15 by 0.55
                    // at 0.33 radians per second, about 19 seconds per circuit.
                    Vector2 mid = w.c + new Vector2(Mathf.Cos(w.t * 0.33f) * 1.15f, Mathf.Sin(w.t * 0.33f) * 0.55f);
                    float sp = w.t * 7.2f;
                    // The partners spin around the midpoint at 7.2 radians per second, about 0.87
                    // seconds per turn, on a 0.3 by 0.2 ellipse.
                    Vector2 arm = new(Mathf.Cos(sp) * 0.3f, Mathf.Sin(sp) * 0.2f);
                    // Setting the target equal to the position keeps any walking logic from
                    // pulling the dancers away.
                    w.a.to = w.a.pos = mid + arm;
                    w.b.to = w.b.pos = mid - arm;
                    // The first dancer faces along -arm and the second along arm, so each faces
                    // the other across the midpoint.
                    w.a.face = -arm.normalized;
                    w.b.face = arm.normalized;
                    w.a.act = w.b.act = true;
                }
                waltzes[i] = w;
            }
        }

        /// <summary>
        /// Offsets written as h minus a value are measured back from the rectangle's yMax side,
        /// where the bar, stage and hung wall pieces sit.
        /// </summary>
        private void FurnishSaloon(Room r)
        {
            var b = r.rect;
            float x = b.xMin, y = b.yMin, w = b.width, h = b.height;
            Vector2 P(float px, float py) { return new(x + px, y + py); }
            Prop Hang(string art, float lx)
            {
                return Furn(art, P(lx, h - 0.1f), 0.3f, 0.06f);
            }
            // Returns a room-local seat 1.4 units to one side of a table: side -1 sits left and
            // faces right, +1 sits right and faces left. Example: table at local (18, 7) with side
            // -1 gives (16.6, 7.1).
            Spot Side(Vector2[] tables, int ca, int side)
            {
                Vector2 at = tables[ca];
                // The table's world position is converted back to local because spots are passed
                // through P again when they are filled.
                return new(at.x - x + side * 1.4f, at.y - y + 0.1f, side < 0 ? Vector2.right : Vector2.left, true);
            }

            float by = h - 0.3f;
            Furn("backbar", P(5.4f, by), 2.5f, 0.3f, true);
            Furn("longbar", P(5.4f, h - 3.2f), 2.5f, 0.36f, true);
            Furn("longbar_end", P(8.4f, h - 3.2f), 0.5f, 0.36f, true);
            Npc saloon = Owner("saloon", P(5.4f, h - 2.3f));
            Vector2 sp0 = saloon.pos;
            // Every stop is the owner's own spot facing down, so this routine only changes the
            // action and its duration.
            Rounds(saloon, null, 0f, At(sp0, Vector2.down, 5.4f, "pour_beer"),
                At(sp0, Vector2.down, 2.4f, "slide"), At(sp0, Vector2.down, 3.2f, "wipe"),
                At(sp0, Vector2.down, 4.4f, "pour_rye"), At(sp0, Vector2.down, 2.6f, "wipe"));

            Furn("spittoon", P(2.4f, h - 4.3f), 0.18f, 0.14f);
            Furn("spittoon", P(9.3f, h - 4.6f), 0.18f, 0.14f);
            Furn("hatrack", P(0.7f, h - 1.2f), 0.3f, 0.16f, true);
            Furn("stage", P(w - 4.6f, by - 0.3f), 2f, 0.6f, true);
            Furn("dancerb", P(w - 6.1f, h - 2.5f), 0.22f, 0.16f, true);
            // The returned piece's variant is set to 0 for this stage dancer.
            TownPiece("dancer", P(w - 4.6f, h - 2.8f)).variant = 0;
            Furn("dancerc", P(w - 3.1f, h - 2.5f), 0.22f, 0.16f, true);
            TownPiece("piano", P(w - 9.6f, h - 1.1f));
            TownPiece("pianist", P(w - 9.6f, h - 1.8f));
            Npc singer = Folk("CH:TV56", "Clementine Ward",
                "I know forty songs. They only ever ask for the one about the dead horse.", P(w - 7.8f, h - 2.2f), default);
            singer.indoor = "sing";
            Hang("wall_mounthead", 9.6f);
            Hang("wall_clock", 1.6f);
            Hang("wall_lamp", 11.6f);
            Hang("wall_lamp", w - 7.8f);
            Furn("rug_red", P(12.5f, 6.4f), 1.5f, 1f);
            Furn("rug_brown", P(4.4f, 3f), 1f, 0.75f);
            TownPiece("lamp", P(w - 0.7f, 5.4f));
            TownPiece("lamp", P(0.7f, 4.4f));
            TownPiece("barrel", P(1.1f, 1.2f));
            TownPiece("barrel", P(1.8f, 0.9f));
            TownPiece("cratestack", P(w - 1.6f, 1.5f));

            Vector2[] tables =
            {
                P(18.0f, 7.0f), P(19.6f, 3.6f), P(7.6f, 6.2f), P(4.4f, 3.4f),
            };
            foreach (Vector2 t in tables) Furn("cardtable", t, 0.85f, 0.36f, true);

            // List order matters: the filling loop hands out spots in order and uses the index to
            // interleave heroes with regulars. Entries built with new are already local, and their
            // false flag marks a standing spot with no chair.
            var spots = new List<Spot>
            {
                Side(tables, 0, -1), new(3.6f, h - 3.95f, Vector2.up, false), Side(tables, 0, 1),
                new(0.75f, 6.0f, Vector2.right, false),
                Side(tables, 1, -1), new(w - 0.75f, 7.4f, Vector2.left, false), Side(tables, 1, 1),
                new(5.8f, h - 3.95f, Vector2.up, false),
                Side(tables, 2, -1), new(w * 0.5f + 3.0f, 1.3f, new(-1f, 1f), false),
                new(tables[2].x - x, tables[2].y - y - 0.8f, Vector2.up, true),
                Side(tables, 3, 1), Side(tables, 2, 1), Side(tables, 3, -1),
            };

            var boot = TownRiders();
            var seats = new List<HeroDef>();
            // Only every other rider, starting at index 1, takes a seat; for example, 7 riders
            // fill 3 seats.
            for (int i = 1; i < boot.Count; i += 2) seats.Add(boot[i]);
            // At least 4 regulars, or enough to fill the spots the heroes leave, capped by the
            // size of the Regulars table. With 14 spots and 3 heroes this is min(table size, 11).
            int regs = Mathf.Min(Regulars.Length, Mathf.Max(4, spots.Count - seats.Count));
            int h2 = 0, reg = 0;
            // Stops when the spots run out or both pools are used up; leftover spots stay empty,
            // and heroes or regulars beyond 14 spots are not placed.
            for (int i = 0; i < spots.Count && (h2 < seats.Count || reg < regs); i++)
            {
                // While both pools remain, every third spot (i % 3 == 2) goes to a regular. For
                // example, i = 0 and 1 get heroes and i = 2 gets a regular. Once one pool is
                // empty, the other fills the remaining spots.
                bool hero = h2 < seats.Count && (reg >= regs || i % 3 != 2);
                Spot sp = spots[i];
                Vector2 at = P(sp.x, sp.y);
                // Seated spots facing sideways get a side chair shifted 0.15 units behind the
                // sitter; those facing up get a back chair 0.22 units below.
                if (sp.seated && sp.face.x != 0) Furn(sp.face.x > 0 ? "chair_r" : "chair_l",
                    at + new Vector2(sp.face.x * -0.15f, 0.06f), 0.2f, 0.14f);
                if (sp.seated && sp.face.y > 0) Furn("chair_b", at + new Vector2(0f, -0.22f), 0.22f, 0.12f);
                if (hero)
                {
                    HeroDef hd = seats[h2++];
                    // Heroes become Hero-kind NPCs whose talk key is the hero's id.
                    npcs.Add(new Npc { id = NewId(), kind = Interact.Hero, pos = at, r = 0.5f,
                        sprite = "CH:" + hd.sprite, name = hd.name, talk = hd.id, seated = sp.seated, face = sp.face });
                }
                else
                {
                    string[] rg = Regulars[reg++];
                    Npc n = Folk(rg[0], rg[1], rg[2], at, sp.face, sp.seated);
                    // A fourth entry in a regular's row, when present, overrides its indoor
                    // action.
                    if (rg.Length > 3) n.indoor = rg[3];
                }
            }

            Vector2 tray = P(9.7f, h - 3.3f);
            var nell = Folk("CH:TV57", "Nell Carver", "Mind the tray, sugar. Two beers and a rye, and not one of them is yours.", tray, Vector2.left);
            // The server walks back and forth between the tray and the first two tables, stopping
            // 0.95 units above each table and facing down at it.
            Rounds(nell, "tray", 1.15f,
                At(tray, Vector2.left, 3.2f, "take", 1),
                At(tables[0] + new Vector2(0f, 0.95f), Vector2.down, 2.6f, "serve", -1),
                At(tray, Vector2.left, 3.2f, "take", 1),
                At(tables[1] + new Vector2(0f, 0.95f), Vector2.down, 2.6f, "serve", -1));

            var raney = Folk("CH:TV36", "Dutch Raney", "Three girls on one stage. This town is coming up in the world.",
                P(7.3f, h - 3.95f), Vector2.up);
            // This patron alternates between two drinking spots, for 7 and then 6.5.
            Rounds(raney, "mug", 1.2f, At(P(7.3f, h - 3.95f), Vector2.up, 7f, "drink"),
                At(P(w - 8.4f, h - 4.0f), new(1f, 0.55f), 6.5f, "drink"));

            var toby = Folk("CH:TV52", "Billy Tate", "I can't talk and count at the same time. One, two, three. One, two, three.", P(12.2f, 6.4f), default);
            var ada = Folk("CH:TV59", "Ada Mercer", "He has stepped on my foot nine times. I'm keeping count for the wedding.", P(12.8f, 6.4f), default);
            toby.indoor = ada.indoor = "waltz";
            // The waltz centre sits on the red rug placed at (12.5, 6.4), and the two dancers
            // start 0.6 apart on either side of it.
            waltzes.Add(new Waltz { a = toby, b = ada, c = P(12.5f, 6.5f) });
            Folk("CH:TV48", "Gus Brauer", "I brew it, Wanda waters it, and they still ask for another. Honest work all round.", P(1.4f, 8.1f), Vector2.right).indoor = "chatdrink";
            Folk("CH:TV45", "Cornelius Stagg", "The railroad will be here in two years. I have been saying so for six.", P(2.6f, 8.1f), Vector2.left).indoor = "chat";
        }

        /// <summary>
        /// Six 3-unit stalls fill the first 18 units of width, and the area from ox onward holds
        /// the tack corner; back marks the row of stall rails.
        /// </summary>
        private void FurnishStable(Room r)
        {
            var b = r.rect;
            float x = b.xMin, y = b.yMin;
            Vector2 P(float px, float py) { return new(x + px, y + py); }
            float w = b.width, h = b.height;
            Furn("rug_stablefloor", P(w * 0.5f, 0f), 0f, 0f, false);
            float back = h - 3f;
            float ox = 18f;
            for (int i = 0; i < 8; i++)
                Furn(i < 6 ? "wall_barn" : "wall_barnplain", P(1.5f + i * 3f, h), 0, 0, false, i < 6 ? i & 1 : 0);

            // A null coat leaves that stall empty, with an open gate and straw, so five horses are
            // placed.
            string[] coats = { "dapple", "chestnut", null, "appaloosa", "thoroughbred", "black" };
            string[] styles = { "ns", "ne", "nl", "ns", "nz" };
            // Styles rotate from a random start, counted over horses only. Example: start 3 gives
            // ns, nz, ns, ne, nl.
            int start = rng.Range(0, styles.Length);
            int horse = 0;
            for (int i = 0; i < 6; i++)
            {
                float cx = i * 3f;
                Furn("stallwall", P(cx + 3f, h - 1.5f), 0.12f, 1.5f, true);
                Furn("stallrail", P(cx + 0.5f, back), 0.5f, 0.1f, true);
                Furn("stallrail", P(cx + 2.5f, back), 0.5f, 0.1f, true);
                if (coats[i] == null)
                {
                    Furn("stallgate_in", P(cx + 1.06f, back + 0.05f), 0.1f, 0.05f, false);
                    Furn("strawpile", P(cx + 2.1f, h - 1.2f), 0.5f, 0.2f, false);
                }
                else
                {
                    Furn("stallgate", P(cx + 1.5f, back), 0.5f, 0.1f, true);
                    string st = styles[(start + horse++) % styles.Length];
                    // The two larger styles stand 0.4 further from the yMax side (1.9 instead of
                    // 1.5).
                    bool bigger = st == "nl" || st == "nz";
                    // Horses are non-interactive NPCs, and they face right or left by stall
                    // parity.
                    npcs.Add(new Npc { id = NewId(), kind = Interact.None, pos = P(cx + 1.5f, h - (bigger ? 1.9f : 1.5f)), r = 1f,
                        sprite = "horse_" + st + "_" + coats[i], used = true, face = (i & 1) == 0 ? Vector2.right : Vector2.left });
                    Furn("bucket", P(cx + 2.6f, back + 0.45f), 0.16f, 0.12f, false);
                }
            }
            foreach (int i in new[] { 1, 3, 5 }) Furn("wall_lamp", P(i * 3f, back - 0.14f), 0.1f, 0.02f, false);
            Furn("wall_ladder", P(ox + 0.8f, h - 0.69f), 0.3f, 0.05f, false);
            Furn("wall_lamp", P(ox + 1.6f, h - 0.1f), 0.3f, 0.06f, false);
            Furn("tackwall", P(ox + 4.3f, h - 0.1f), 0.3f, 0.06f, false);
            Furn("blanketrail", P(ox + 2.5f, h - 0.7f), 0.6f, 0.2f, true);
            Furn("saddlerack", P(w - 1.1f, h - 2.2f), 0.5f, 0.3f, true);
            Furn("saddlerack", P(w - 1.1f, h - 3.8f), 0.5f, 0.3f, true);
            Furn("feedbin", P(w - 1.2f, 4.8f), 0.6f, 0.3f, true);
            Furn("feedsacks", P(w - 1.3f, 3.3f), 0.48f, 0.3f, true);
            Furn("groomkit", P(ox + 1.4f, 6.1f), 0.25f, 0.15f, false);
            Npc stanley = Owner("stable", P(ox + 2.6f, 6.9f));
            Rounds(stanley, null, 1.1f, At(P(ox + 2.6f, 6.9f), Vector2.down, 8f),
                At(P(ox - 1.5f, back - 0.7f), Vector2.up, 5f, "look"),
                At(P(ox + 2.6f, 6.9f), Vector2.down, 6f),
                At(P(ox + 2.2f, h - 1.5f), Vector2.up, 4f, "reach"));

            Furn("pumptrough", P(2.6f, 3.6f), 0.8f, 0.3f, true);
            Furn("wheelbarrow", P(8.9f, 6.5f), 0.55f, 0.25f, true);
            TownPiece("haystack", P(16.4f, 1.4f));
            var hay = TownPiece("hay", P(14.6f, 1.3f));
            TownPiece("hay", P(15.4f, 2.5f));
            // The cat is placed just below the hay piece's bottom edge, found from its returned
            // position and half-size.
            Furn("barncat", new(hay.pos.x + 0.1f, hay.pos.y - hay.half.y - 0.03f), 0.1f, 0f, false);
            TownPiece("hay", P(1.2f, 1.3f));
            TownPiece("wheel", P(0.9f, 6.6f));
            TownPiece("barrel", P(w - 1f, 1.2f));

            Vector2 pitch = P(7.6f, h - 1.7f);
            Vector2 den = P(7.6f, back - 0.6f);
            var rook = Folk("CH:TV35", "Toby Larkin", "Six boxes, five horses, one fork. Guess which one of us does the work.", pitch, Vector2.left);
            // Stops with default facing and 0 are pass-through waypoints: UpdateIndoors keeps the
            // current facing for a default face, and a zero wait moves on at the next update.
            Rounds(rook, "carry", 1.25f, At(pitch, Vector2.left, 5.5f, "fork"),
                At(den, default, 0f), At(P(8.1f, 6.4f), Vector2.right, 2.6f, "fork"),
                At(P(4.0f, 3.7f), Vector2.left, 3.4f, "pump", 1), At(P(1.5f, back - 0.6f), Vector2.up, 2.6f, "water", -1), At(den, default, 0f));
        }

        private void FurnishDoctor(Room r)
        {
            var b = r.rect;
            float x = b.xMin, y = b.yMin, w = b.width, h = b.height;
            Vector2 P(float px, float py) { return new(x + px, y + py); }
            Prop Hang(string art, float lx)
            {
                return Furn(art, P(lx, h - 0.1f), 0.3f, 0.06f);
            }
            Furn("medcabinet", P(1.8f, h - 0.3f), 0.75f, 0.3f, true);
            Furn("medcabinet", P(3.6f, h - 0.3f), 0.75f, 0.3f, true);
            Hang("wall_eyechart", 5.5f);
            Hang("wall_anatomy", 7.5f);
            Hang("wall_clock", 8.5f);
            Hang("wall_lamp", 10f);
            Hang("wall_painting", 14.2f);
            Furn("desk", P(w - 4.4f, h - 2.6f), 0.85f, 0.32f, true);
            Furn("optable", P(5.4f, 6.2f), 1f, 0.3f, true);
            Furn("screen", P(7.9f, 6.5f), 0.6f, 0.2f, true);
            Furn("skeleton", P(1f, 5.4f), 0.36f, 0.2f, true);
            Furn("washstand", P(w - 0.8f, h - 2.2f), 0.36f, 0.2f, true);

            float bx = w - 1.9f;
            float[] rows = { 5.5f, 3.6f, 1.7f };
            // Gives each of the three sickbeds its own variant, from the top row to the bottom
            // row.
            int[] faces = { 1, 2, 0 };
            for (int i = 0; i < 3; i++)
                Furn("sickbed", P(bx, rows[i]), 0.66f, 0.2f, true, faces[i]);
            Furn("medtable", P(w - 0.9f, 4.6f), 0.5f, 0.2f, true);
            Furn("bedstool", P(bx - 1.85f, rows[1] - 0.1f), 0.2f, 0.12f, false);
            Folk("CH:TV55", "Abigail Thorne", "He says he's dying. He said that last winter too, and the winter before. I bring soup either way.",
                P(bx - 1.3f, rows[1] - 0.3f), Vector2.right);
            TownPiece("bench", P(3.4f, 2.0f));
            Folk("CH:TV31", "Lem Hobart", "It's only a flesh wound. The flesh is mine, though, and I'm attached to it.", P(3f, 2.1f), Vector2.down, true);
            Furn("plant", P(w * 0.5f + 2.2f, 1f), 0.3f, 0.2f, true);
            Furn("rug_brown", P(w * 0.5f, 3.6f), 1f, 0.75f, false);

            Npc doc = Owner("doctor", P(w - 4.4f, h - 1.6f));
            Vector2 den = doc.pos;
            // beds is a column beside the sickbeds used for walking between rows; deck is the
            // tending spot close to each bed.
            float beds = bx - 2.3f, deck = bx - 0.25f;
            // Zero-wait waypoints route the doctor down the aisle at w - 6.1 and along the beds
            // column, so each bed visit is an in-and-out leg rather than a straight line through
            // the furniture.
            Rounds(doc, null, 1.15f,
                At(den, Vector2.down, 5f, "write"),
                At(P(w - 6.1f, h - 1.6f), default, 0f),
                At(P(w - 6.1f, rows[0] + 0.5f), default, 0f),
                At(P(deck, rows[0] + 0.5f), Vector2.down, 4.6f, "tend"),
                At(P(beds, rows[0] + 0.5f), default, 0f),
                At(P(beds, rows[1] + 0.55f), default, 0f),
                At(P(deck, rows[1] + 0.55f), Vector2.down, 4.6f, "tend"),
                At(P(beds, rows[1] + 0.55f), default, 0f),
                At(P(beds, rows[2] + 0.5f), default, 0f),
                At(P(deck, rows[2] + 0.5f), Vector2.down, 4.6f, "tend"),
                At(P(beds, rows[2] + 0.5f), default, 0f),
                At(P(w - 6.1f, 7.2f), default, 0f),
                At(P(5.4f, 6.85f), Vector2.down, 3.2f, "scrub"),
                At(P(2.7f, h - 1f), Vector2.up, 2.6f, "reach"),
                At(P(w - 6.1f, h - 1.6f), default, 0f));
        }

        private Bullet GunBullet(WeaponDef d, Vector2 from, Vector2 dir, float dmg)
        {
            Stats s = player.st;
            // Speed has a floor of 8. Lifetime is range divided by speed, so the distance
            // travelled is about max(5, range) times the range stat. Example: speed 20,
            // bullet-speed stat 1.2, range 12 and range stat 1 give speed 24 and 0.5 seconds of
            // flight.
            float speed = Mathf.Max(8f, d.speed) * s.bulletSpeed;
            Bullet b = FireBullet(from, dir, speed, dmg, false, Mathf.Max(5f, d.range) * s.range / speed);
            b.wdef = d;
            b.start = from;
            b.wid = d.id;
            b.knock = d.knock;
            // Thrown and hand-to-hand kinds skip projectile art, pierce, bounce, bolt radius and
            // stun, and keep whatever FireBullet set.
            bool thrown = d.special == WeaponSpecial.Harpoon || d.special == WeaponSpecial.Hook
                || d.special == WeaponSpecial.Boomerang || d.special == WeaponSpecial.Cannon
                || d.special == WeaponSpecial.TrapShot || d.HandToHand;
            if (!thrown)
            {
                b.proj = d.proj;
                b.pierce = d.pierce;
                b.bounce = d.bounce;
                if (d.boltR > 0) b.r = d.boltR;
            }
            // The wall, burn, poison, explosive and knife flags are set for every weapon, thrown
            // or not.
            b.throughWalls = d.throughWalls || d.special == WeaponSpecial.Undertaker;
            b.burns = d.special == WeaponSpecial.Dragon || d.burnsHit;
            b.poison = d.poisons ? 1 : 0;
            b.explode = d.special == WeaponSpecial.Explosive;
            b.knife = d.special == WeaponSpecial.Knives;
            if (d.stunOnHit > 0 && !thrown) b.stun = d.stunOnHit;
            return b;
        }

        private static EnemyDef AllyDef(string sprite, string name, float speed = 3.4f)
        {
            // The cache is keyed by sprite alone, so the first call's name and speed are kept for
            // every later call with the same sprite; the dictionary is static and shared by every
            // World.
            if (!allyDefs.TryGetValue(sprite, out EnemyDef d))
                allyDefs[sprite] = d = new EnemyDef { id = "ally_" + sprite, name = name, sprite = sprite, brain = Brain.Gunman,
                    hp = 20, speed = speed, radius = 0.3f, gold = 0, cost = 0 };
            return d;
        }

        private static bool FightsByHand(Brain b)
        {
            return b == Brain.Brawler || b == Brain.Biter || b == Brain.Pouncer
                || b == Brain.Brute || b == Brain.Flyer || b == Brain.Kamikaze;
        }

        private Ally AddAlly(EnemyDef def, Vector2 at, string kind, float hp, float life)
        {
            // The start point is pushed to free space. t2 grows with the floor: floor 2 gives 7.
            var a = new Ally { id = NewId(), def = def, pos = ClosestFree(at, def.radius), room = curRoom,
                r = def.radius, hp = hp, maxHp = hp, kind = kind, life = life, aim = Vector2.down,
                melee = FightsByHand(def.brain), t = 1f, t2 = 4f + run.floor * 1.5f };
            allies.Add(a);
            return a;
        }

        private Vector2 NearestDoor(Room r, Vector2 from)
        {
            // Returns from unchanged when the room is null or has no doors; door tiles are
            // measured from their centres.
            Vector2 best = from;
            float bd = 1e9f;
            if (r != null)
                foreach (Vector2Int d in r.doors)
                {
                    Vector2 c = new(d.x + 0.5f, d.y + 0.5f);
                    float sq = (c - from).sqrMagnitude;
                    if (sq < bd) { bd = sq; best = c; }
                }
            return best;
        }

        // Walk in line: stand at the door, turn for the room, and go for the marker.
        private Ally Arrive(Ally a)
        {
            // The ally is sent toward a random point 1.4 units from the player.
            Room r = Room;
            a.walkTo = ClosestFree(player.pos + Rot(Vector2.right, rng.Range(0f, 360f)) * 1.4f, a.r);
            Vector2 door = NearestDoor(r, player.pos);
            Vector2 into = (r != null ? r.Center : player.pos) - door;
            into = into.sqrMagnitude > 0.01f ? into.normalized : Vector2.down;
            a.pos = door;
            // Steps inward from the door in 0.25-unit steps, up to 4 units, and takes the first
            // unblocked spot.
            for (float k = 0f; k <= 4f; k += 0.25f)
            {
                Vector2 p = door + into * k;
                if (!CircleBlocked(p, a.r, true)) { a.pos = p; break; }
            }
            // If every step was blocked, the ally falls back to free space near the player.
            if (CircleBlocked(a.pos, a.r, true)) a.pos = ClosestFree(player.pos, a.r);
            a.arriving = true;
            a.arriveT = 0;
            a.lostT = 0;
            // Clearing the arrival timers and path makes the ally start this walk fresh.
            a.path = null;
            return a;
        }

        private void SummonDeputy()
        {
            // The deputy has 1 hp and a life of 10; its gun multiplier grows by 0.3 per floor.
            Ally a = Arrive(AddAlly(AllyDef("CH:CRANE", "Deputy"), player.pos, "deputy", 1, 10f));
            a.title = "Deputy";
            a.gun = Content.Weapon("schofield");
            a.gunMul = 1f + 0.3f * run.floor;
            Emit(Ev.Text, player.pos + Vector2.up * 2f, default, 1.6f, "POSSE ON ITS WAY. STOP.", 0xFFFFE0A0u);
        }

        private void SummonAgent()
        {
            WeaponDef gun = player.W.def;
            // The agent has 8 hp and a life of -1, as the posse rider also uses.
            Ally a = Arrive(AddAlly(AllyDef("CH:ENPINKERTON", "Pinkerton Agent"), player.pos, "agent", 8f, -1));
            a.title = "Pinkerton Agent";
            a.mortal = true;
            a.gun = gun;
            // The agent's multiplier is a quarter of the player's damage stat times the weapon's
            // forge value; when the agent fights by hand, t2 takes the scaled weapon damage.
            a.gunMul = 0.25f * player.st.dmg * player.W.forge;
            a.melee = gun.HandToHand;
            if (a.melee) a.t2 = gun.damage * a.gunMul;
            // The agent is set as the target in bossAggro, with aggroState set to -99.
            bossAggro = a;
            aggroState = -99;
            Emit(Ev.Text, player.pos + Vector2.up * 2f, default, 1.6f, "The agency sends a man.", 0xFFC8D0E8u);
        }

        private void SummonRider()
        {
            var pool = new List<HeroDef>();
            // Candidates exclude the player's own hero and any hero without weapon options; with
            // none left, no rider comes.
            foreach (HeroDef h in Content.Heroes)
                if (h.id != player.hero.id && h.weaponOpts != null) pool.Add(h);
            if (pool.Count == 0) return;
            HeroDef hero = rng.Pick(pool);
            WeaponDef gun = Content.Weapon(rng.Pick(hero.weaponOpts));
            Ally a = Arrive(AddAlly(AllyDef("CH:" + hero.sprite, hero.name), player.pos, "posse", 1f, -1));
            a.title = hero.name;
            a.gun = gun;
            a.gunMul = 1f + 0.25f * run.floor;
            a.melee = gun.HandToHand;
            if (a.melee) a.t2 = gun.damage * a.gunMul;
            var say = new List<string> { gun.name };
            if (hero.hatOpts != null) say.Add(Content.Relic(rng.Pick(hero.hatOpts)).name);
            if (hero.amuletOpts != null) say.Add(Content.Relic(rng.Pick(hero.amuletOpts)).name);
            Emit(Ev.Text, player.pos + Vector2.up * 2.7f, default, 2.4f, hero.name + " rides with you", 0xFFFFE0A0u);
            // Item names are stacked 0.4 units apart below the headline.
            for (int i = 0; i < say.Count; i++)
                Emit(Ev.Text, player.pos + Vector2.up * (2.25f - i * 0.4f), default, 2.4f, say[i], 0xFFE0D0B0u);
        }

        private void RaiseGhost(Enemy e)
        {
            Ally a = AddAlly(e.def, e.pos, "ghost", 1f, 5f);
            a.pos = e.pos;                               // it rises where it was struck, not by the player
            a.ghost = true;
            a.facing = e.facing;                         // and looks the way it was looking
            a.spawnT = 0.35f;
            // A ghost killed outside any room (RoomAt below 0) takes the current room as its home.
            a.home = map.RoomAt(e.pos) >= 0 ? map.RoomAt(e.pos) : curRoom;
        }

        private void GhostGone(Ally a)
        {
            // The dead flag makes the GhostGone event fire only once per ally.
            if (a.dead) return;
            a.dead = true;
            Emit(Ev.GhostGone, Torso(a, a.def.scale), default, Mathf.Max(1, a.def.scale), null, uint.MaxValue);
        }

        private void DismissGhosts()
        {
            foreach (Ally a in allies) if (a.ghost) GhostGone(a);
        }

        private Ally BeastFriend(EnemyDef def, Vector2 pos, float delay)
        {
            // Beasts get 2 plus the definition's cost as hp; AddAlly's free-space placement is
            // overridden so the beast appears exactly at pos after the delay.
            Ally a = AddAlly(def, pos, "beast", 2 + def.cost, -1);
            a.pos = pos;
            a.mortal = true;
            a.melee = true;
            a.spawnT = delay;
            a.t2 = 5f + run.floor * 2f;
            Emit(Ev.Spawn, pos, default, delay, null, uint.MaxValue);
            return a;
        }

        public bool BeastsWithYou
        {
            // True while any ally of kind beast is still alive.
            get { foreach (Ally a in allies) if (!a.dead && a.kind == "beast") return true; return false; }
        }
    }
}
