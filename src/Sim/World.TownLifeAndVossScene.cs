using System.Collections.Generic;
using UnityEngine;

namespace Rogue.Sim
{
    public partial class World
    {
        // ---------------------------------------------------------------
        // The town's own life, the tutorial's room gates, and the boss
        // fight's opening scene with the posse.
        // ---------------------------------------------------------------

        // ---------------------------------------------------------- Town life

        void TownLife()
        {
            Vector2 P(float n, float cb) => new(n, cb);
            float In(float cc) => Town.RoadX(cc) + 1.15f;
            float Back(float cg) => Town.RoadX(cg) - 1.15f;

            errands.Clear(); lifeWalks.Clear(); lifeBays.Clear();

            // Each built lot's own walk out to the road, and its doorstep.
            foreach (var lot in Town.Lots)
            {
                if (!Town.IsBuilt(lot.id)) continue;
                float atH = lot.feet - WalkDy(lot.id);
                // The church walk ends on the road's centre line; every other lot's walk stops a
                // foot lane to its own side of the road.
                float atX = Town.RoadX(atH) + (lot.id == "church" ? 0 : RoadSide(lot) * FootLane);
                // A strip from the lot across to the road at the walk's height, widened 0.6 on
                // each end and 0.75 above and below.
                lifeWalks.Add(Rect.MinMaxRect(
                    Mathf.Min(lot.x, atX) - 0.6f, atH - 0.75f,
                    Mathf.Max(lot.x, atX) + 0.6f, atH + 0.75f));
                // The short doorstep strip, running from the walk's height up to the lot's feet.
                lifeWalks.Add(Rect.MinMaxRect(lot.x - 0.7f, atH - 0.6f, lot.x + 0.7f, lot.feet));
            }

            for (int i = 0; i < Walkers.Length; i++)
            {
                var w = Walkers[i];
                var npc = new Npc
                {
                    id = NewId(), kind = Interact.Chat, r = 0.5f,
                    sprite = w[0], name = w[1], talk = w[2],
                    chore = "errand", roam = true, face = Vector2.down,
                };
                // Speeds cycle over three steps: 1.25, 1.37, 1.49, then back to 1.25 for the
                // fourth walker.
                var e = new Errand { n = npc, speed = 1.25f + i % 3 * 0.12f, where = NextCall(null) };
                errands.Add(e);
                // Even-numbered walkers begin indoors, each coming out 2.6 seconds after the one
                // before; starting at 1.5, walker 4 steps out at 11.9.
                if (i % 2 == 0) { e.gone = true; e.inside = 1.5f + i * 2.6f; }
                else
                {
                    // Mid-walk at the start, so the street isn't two long lines
                    StepOut(e);
                    // Starts somewhere inside the walk, never at the door or the last point: at
                    // stays between 1 and Count-1, so pos and to are always two real waypoints.
                    e.at = Mathf.Clamp(rng.Range(2, e.path.Count - 2), 1, e.path.Count - 1);
                    npc.pos = e.path[e.at - 1];
                    npc.to = e.path[e.at];
                }
            }

            // Kept just under RoadTop so the up-road loop below always has a last waypoint that
            // falls short of it.
            float shore = RoadTop - 0.2f;      // a hair off the grid line, not on it

            // The stage comes up the road, waits at its bay by the sheriff's,
            // and goes back down and off the map.
            float y0 = Town.LotOf("sheriff").feet - 1.2f;
            Vector2 stop = P(Town.RoadX(y0) + 3.4f, y0);
            var stage = new List<Vector2> { P(120.4f, 5.9f) };
            // Waypoints every 4 units on the In side until 3.5 short of the bay, so the next fixed
            // bend isn't crowded.
            for (float y = 5.9f; y < y0 - 3.5f; y += 4) stage.Add(P(In(y), y));
            stage.Add(P(In(y0 - 3f), y0 - 3f));         // bends off the grid
            stage.Add(stop + new Vector2(0, -1.8f));
            stage.Add(stop);                            // her bay
            // Index of the bay point; VisitorNext holds the stage here, so nothing may be inserted
            // before it afterwards.
            int atStop = stage.Count - 1;
            stage.Add(P(In(y0 + 3.4f), y0 + 3.4f));     // back onto the road
            for (float y = y0 + 7; y < shore; y += 4) stage.Add(P(In(y), y));
            // The way back starts 0.8 past shore and runs down the Back side, keeping the return
            // lane apart from the way up.
            for (float y = shore + 0.8f; y > 6.5f; y -= 4) stage.Add(P(Back(y), y));
            stage.Add(P(Back(4.6f), 4.6f));              // the side of the road his wheels are on
            stage.Add(P(120.4f, 4.6f));                  // and off the end of it
            var tr1 = Visitor("tr_stage", stage.ToArray(), 2.3f, 38f, 64f, 9f, atStop, 15f);
            tr1.hail = "Dusty Hollow! Ten minutes, and I mean ten!";
            tr1.passengers = true;
            lifeBays.Add(stop);

            if (Town.IsBuilt("store"))
            {
                // With the store built, a freight wagon calls at its own bay
                // below the gunsmith's.
                float y2b = Town.LotOf("gunsmith").feet - 6.6f;
                var bay2 = P(Town.RoadX(y2b) + 3.2f, y2b);
                var path = new List<Vector2> { P(120.4f, 5.9f) };
                for (float y = 5.9f; y < y2b - 3.5f; y += 4) path.Add(P(In(y), y));
                path.Add(P(In(y2b - 3f), y2b - 3f));
                path.Add(bay2 + new Vector2(0, -1.8f));
                path.Add(bay2);
                // Must be read right after the bay is added, the same as atStop above.
                int atBuck = path.Count - 1;
                path.Add(P(In(y2b + 3.2f), y2b + 3.2f));
                path.Add(P(Back(y2b + 4.4f), y2b + 4.4f));
                for (float y = y2b + 0.4f; y > 6.5f; y -= 4) path.Add(P(Back(y), y));
                path.Add(P(Back(4.6f), 4.6f)); path.Add(P(120.4f, 4.6f));
                var tr2 = Visitor("tr_buck", path.ToArray(), 2f, 30f, 55f, 26f, atBuck, 13f);
                tr2.hail = "Quill! Your nails are here. Most of them.";
                lifeBays.Add(bay2);
            }

            // A rider comes in from the other end, stops at a bay below the
            // saloon, and turns back.
            float y3 = Town.LotOf("saloon").feet - 5.6f;
            var bay3 = P(Town.RoadX(y3) - 3.3f, y3);
            var ride = new List<Vector2> { P(39.6f, 4.6f) };
            ride.Add(P(In(4.6f), 4.6f));                                // bend onto the road
            for (float y = 8.6f; y < y3 - 3f; y += 4) ride.Add(P(In(y), y));
            ride.Add(P(In(y3 - 2.4f), y3 - 2.4f));
            ride.Add(bay3 + new Vector2(0, -1.4f));
            ride.Add(bay3);
            int atScout = ride.Count - 1;
            // This rider turns below its bay and goes back down, so it never passes the bay's
            // upper side.
            ride.Add(P(Back(y3 - 3f), y3 - 3f));
            for (float y = y3 - 7; y > 7.5f; y -= 4) ride.Add(P(Back(y), y));
            ride.Add(P(Back(5.9f), 5.9f));
            ride.Add(P(39.6f, 5.9f));
            // 11 is passed as the stop time, so the scout waits at its bay for 11
            // seconds.
            Visitor("tr_scout", ride.ToArray(), 2.5f, 26f, 50f, 17f, atScout, 11f);
            lifeBays.Add(bay3);

            // Another wagon does a slow circuit along the bottom road.
            Visitor("tr_circuit", new[] { P(39.6f, 4.6f), P(60, 4.6f), P(80, 4.6f), P(100, 4.6f), P(120.4f, 4.6f) },
                2.4f, 34f, 60f, 3f, -1, 0f);

            // The two graveyards, one above the doctor's and one beside the
            // church, with a single voice to talk to while inside either.
            var doc = Town.LotOf("doctor"); var ch = Town.LotOf("church");
            // Yard A starts 1.2 above the doctor's roof and 8.2 to its left; both yards are kept
            // for the graveyard voice's check in UpdateTownLife.
            float gy = doc.feet + doc.tall + 1.2f, gx = doc.x - 8.2f;
            graveYardA = Rect.MinMaxRect(gx - 1.2f, gy + 0.4f, gx + 11.4f, gy + 7.2f);
            graveYardB = Rect.MinMaxRect(ch.x + 5.6f, ch.feet + 2.2f, ch.x + 13.8f, ch.feet + 5.4f);
            graves = new Npc
            {
                id = NewId(), kind = Interact.Graves,
                pos = new Vector2(-500, -500), r = 0.5f,
                sprite = "", name = "the graveyard", index = 1,
            };
            // Added once here and never removed; only its position changes.
            npcs.Add(graves);
        }

        /// <summary>One thing that drives the road, out of sight until its first run.</summary>
        Traveler Visitor(string sprite, Vector2[] path, float speed,
                         float awayMin, float awayMax, float firstIn,
                         int stopAt, float stopFor)
        {
            var n = new Npc
            {
                id = NewId(), kind = Interact.None, pos = path[0], to = path[1],
                r = 0.8f, sprite = sprite, used = true,
                face = (path[1] - path[0]).normalized,
            };
            var t = new Traveler
            {
                n = n, path = path, at = 1, speed = speed,
                visitor = true, gone = true, away = firstIn,
                awayMin = awayMin, awayMax = awayMax, stopAt = stopAt, stopFor = stopFor,
            };
            traffic.Add(t);
            return t;
        }

        void VisitorAway(Traveler t, float dt)
        {
            t.away -= dt;
            if (t.away > 0) return;
            var n = t.n;
            // Restarts from the first waypoint every run: at is 1 because path[0] is the spawn
            // point and path[1] the first target, so every path needs at least two points.
            t.gone = false; t.at = 1; t.wait = 0; t.stuck = 0;
            n.pos = t.path[0]; n.to = t.path[1]; n.face = (n.to - n.pos).normalized;
            n.speed = t.speed;
            npcs.Add(n);
        }

        void VisitorNext(Traveler t)
        {
            var n = t.n;
            // At its own bay: stay a while, call out if the player is near,
            // and let a passenger off if it carries any.
            if (t.at == t.stopAt && t.stopFor > 0)
            {
                t.wait = t.stopFor;
                // 225 is 15 squared, so the hail only fires with the player within 15 units.
                if (t.hail != null && (player.pos - n.pos).sqrMagnitude < 225f)
                    Emit(Ev.Slam, n.pos + Vector2.up * 2.8f, default, 3f, t.hail, 0xFFFFE0A0);
                if (t.passengers)
                {
                    // Takes the first errand walker who is indoors; with everyone out, nobody gets
                    // off.
                    var ride = errands.Find(e => e.gone);   // someone who is indoors
                    // The passenger steps off 1.1 to the road side the vehicle isn't on, with a
                    // 0.3 lift.
                    if (ride != null) StepOut(ride, n.pos + new Vector2(n.pos.x > Town.RoadX(n.pos.y) ? -1.1f : 1.1f, 0.3f));
                }
            }
            t.at++;
            // Past the last waypoint, leaves the map and waits a random time between awayMin and
            // awayMax.
            if (t.at >= t.path.Length)
            {
                npcs.Remove(n);
                n.speed = 0;
                t.gone = true;
                t.away = rng.Range(t.awayMin, t.awayMax);       // until it runs again
                return;
            }
            n.to = t.path[t.at];
        }

        void GoIn(Errand e)
        {
            npcs.Remove(e.n);
            e.n.speed = 0;
            e.gone = true;
            // Stays indoors 7 to 22 seconds before StepOut picks the next call.
            e.inside = rng.Range(7f, 22f);
        }

        void StepOut(Errand e, Vector2? from = null)
        {
            var n = e.n;
            // Somewhere else each time: not a loop
            string to = NextCall(e.where);
            e.path = Route(e.where, to, from);
            // Anyone who came off a vehicle, or is leaving the store, walks out carrying
            // something; leaving the doctor's does so half the time.
            n.load = from != null || e.where == "store" || (e.where == "doctor" && rng.Chance(0.5f));
            e.where = to;
            e.at = 1;
            e.gone = false;
            // Only walkers who leave from a door fade in; passengers start fully visible.
            e.fromDoor = from == null;
            // Depends on fromDoor, so it has to be set after it.
            n.fade = e.fromDoor ? 0 : 1;
            n.pos = e.path[0];
            n.to = e.path[1];
            n.face = (n.to - n.pos).normalized;
            n.waitT = 0;
            if (!npcs.Contains(n)) npcs.Add(n);
        }

        void UpdateTownLife(float dt)
        {
            foreach (var e in errands)
            {
                var n = e.n;
                if (e.gone)
                {
                    e.inside -= dt;
                    if (e.inside <= 0) StepOut(e);
                }
                else if (n.waitT > 0)
                {
                    // Held up, talking: stand still and face the player.
                    n.waitT -= dt; n.speed = 0;
                    var f = player.pos - n.pos;
                    if (f.sqrMagnitude > 0.01f) n.face = f.normalized;
                }
                else
                {
                    var to = n.to - n.pos;
                    // Fade out within a stride of the end of the walk, and
                    // fade in within a stride of the door they came out of.
                    float cap = 1f;
                    if (e.path.Count > 0 && e.at >= e.path.Count - 1)
                        cap = Mathf.Min(cap, (e.path[e.path.Count - 1] - n.pos).magnitude / 0.75f);
                    if (e.fromDoor && e.at <= 1) cap = Mathf.Min(cap, (n.pos - e.path[0]).magnitude / 0.75f);
                    n.fade = Mathf.Clamp01(cap);
                    // 0.02 is about 0.14 squared, the distance that counts as reaching a waypoint.
                    if (to.sqrMagnitude < 0.02f)
                    {
                        e.at++;
                        if (e.at >= e.path.Count) GoIn(e);
                        else n.to = e.path[e.at];
                    }
                    else
                    {
                        n.face = to.normalized;
                        // The player standing just ahead, in the way
                        var rel = player.pos - n.pos;
                        float along = Vector2.Dot(rel, n.face);
                        // The player blocks when they are up to 1.3 ahead (or 0.1 behind) and
                        // within 0.6 of the walker's line.
                        bool here = along > -0.1f && along < 1.3f &&
                                    Mathf.Abs(rel.x * n.face.y - rel.y * n.face.x) < 0.6f;
                        // After 1.4 seconds blocked, the walker keeps going and sidesteps for up
                        // to 3 more seconds, then the count resets at 4.4.
                        if (e.held >= 1.4f)
                        {
                            e.held += dt;
                            if (e.held > 4.4f) e.held = 0;   // waited out, walks on
                            // Held up too long: step aside, away from the player
                            if (here)
                            {
                                var side = new Vector2(-n.face.y, n.face.x);
                                // Steps away from the side the player is on, at 0.9 units a
                                // second.
                                n.pos += side * (Vector2.Dot(rel, side) > 0 ? -1 : 1) * dt * 0.9f;
                            }
                            here = false;
                        }
                        else e.held = here ? e.held + dt : 0;
                        n.speed = here ? 0 : e.speed;
                    }
                }
            }

            // The graveyard voice stands by the player while inside either
            // yard, and is off the map otherwise.
            if (graves != null)
            {
                bool near = graveYardA.Contains(player.pos) || graveYardB.Contains(player.pos);
                graves.pos = near ? player.pos + new Vector2(0, 0.95f) : new Vector2(-500, -500);
            }
        }

        // ---------------------- Tutorial: each lesson held in its room

        bool TutorialOwes(Room r)
        {
            if (!run.tutorial || tutorialFree || r == null) return false;
            switch (r.id)
            {
                // Room 0 holds until 5 units have been walked in it, counted at most 0.5 per
                // frame.
                case 0: return tutRoom != 0 || tutWalked < 5;
                // Room 1 wants at least one shot and one roll since entering.
                case 1: return tutRoom != 1 || run.shotsFired == tutShots0 || !tutRolled;
                case 2:
                    if (tutRoom != 2) return true;
                    var gun = player.W;
                    bool fireArm = !gun.def.autoLoad && !gun.def.HandToHand;
                    bool canLoad = gun.Infinite || gun.ammo > 0 || tutReloads > 0;
                    // With a gun that can't be loaded by hand, or has nothing to load, the reload
                    // lesson is dropped and the room opens.
                    if (!fireArm || !canLoad) return false;
                    // Opens after a perfect reload, or after 8 tries even without one.
                    return !tutPerfect && tutReloads < 8;
                case 3:
                    // A secret must be found, and every chest in rooms 3 and 6 opened.
                    if (run.secretsFound == 0) return true;
                    foreach (var c in chests)
                        if (!c.opened && map.RoomAt(c.pos) is 3 or 6) return true;
                    return false;
                case 4: return tutRoom != 4 || !tutGear;
            }
            return false;
        }
        bool TutorialHolds(Room r) => run.tutorial && r != null && !gateDone.Contains(r.id) && TutorialOwes(r);

        void UpdateTutorialGate()
        {
            if (!run.tutorial) return;
            // Cleared every frame, even during the first quarter second, so a gear sighting only
            // counts in the frame it happens.
            bool gear = gearSeen; gearSeen = false;
            // Ignores the first 0.25 seconds while the run settles.
            if (time < 0.25f) return;
            var r = Room;
            if (r != null)
            {
                if (r.id != tutRoom)
                {
                    tutRoom = r.id; tutWalked = 0; tutLast = player.pos;
                    tutShots0 = run.shotsFired; tutReloads = 0;
                    tutRolled = tutPerfect = tutGear = false;
                    tutWasReloading = player.reloading;
                }
                // Each frame adds at most 0.5, so a teleport or jump in position doesn't finish
                // the walking lesson.
                tutWalked += Mathf.Min(0.5f, (player.pos - tutLast).magnitude); tutLast = player.pos;
                if (player.rollT > 0) tutRolled = true;
                // Counts reloads only as they start, not for every frame spent reloading.
                if (player.reloading && !tutWasReloading) tutReloads++;
                tutWasReloading = player.reloading;
                if (player.perfectBuff && tutReloads > 0) tutPerfect = true;
                if (gear) tutGear = true;

                // Checked once per room: after that the room is either gated or in gateDone.
                if (!r.locked && gateRoom != r.id && !gateDone.Contains(r.id))
                {
                    if (TutorialOwes(r))
                    {
                        gateRoom = r.id;
                        // Doors are keyed as y*w+x in the map's grid, the same key the unlock
                        // below removes.
                        foreach (var d in r.doors) lockedDoors.Add(d.y * map.w + d.x);
                        // No effect in the first second, so a room gated at spawn stays quiet.
                        if (time > 1) Emit(Ev.DoorsLock, r.Center);
                    }
                    else gateDone.Add(r.id);
                }
            }
            if (gateRoom < 0) return;

            // Room 3: a spare stick of dynamite while no secret is found and
            // none is left, and a key while a locked chest there still waits.
            var room = map.rooms[gateRoom];
            if (gateRoom == 3)
            {
                // Hands back one stick only when none is held and none is lit, so the secret can
                // still be blown open.
                if (run.secretsFound == 0 && player.dynamite <= 0 && bombs.Count == 0)
                {
                    player.dynamite = 1;
                    Emit(Ev.Text, player.pos + Vector2.up * 1.8f, default, 1.6f, "One more stick of dynamite.", 0xFFFFE0A0);
                }
                if (player.keys <= 0)
                {
                    foreach (var c in chests)
                        if (!c.opened && !c.free && map.RoomAt(c.pos) == 3) { player.keys = 1; break; }
                }
            }
            if (!TutorialOwes(room))
            {
                foreach (var d in room.doors) lockedDoors.Remove(d.y * map.w + d.x);
                // Gates the room for good once its lesson is done, so leaving and coming back
                // won't lock it again.
                Emit(Ev.DoorsOpen, room.Center, default, 0f, null);
                gateDone.Add(gateRoom);
                gateRoom = -1;
            }
        }

        // -------------------------------------------------- The set piece

        public bool VossFight => voss != null;

        void VossBegin(Enemy e)
        {
            voss = new Voss();

            // The posse comes in through the door nearest the player; inward
            // is the axis from that door into the room.
            e.t3 = 0;
            var shed = map.rooms[e.room];
            voss.door = NearestDoor(shed, player.pos);
            // Snaps the door-to-centre direction onto its larger axis, so inward is always one of
            // four unit steps.
            voss.inward = shed.Center - voss.door; voss.inward = Mathf.Abs(voss.inward.x) >= Mathf.Abs(voss.inward.y)
                ? new Vector2(voss.inward.x < 0 ? -1 : 1, 0) : new Vector2(0, voss.inward.y < 0 ? -1 : 1);
        }

        void VossGate(bool open)
        {
            var shed = map.rooms[boss.room];
            if (open)
            {
                foreach (var d in shed.doors) lockedDoors.Remove(d.y * map.w + d.x);
                Emit(Ev.DoorsOpen, shed.Center);
            }
            else Lock(shed);
        }

        List<HeroDef> PosseFor()
        {
            var pool = new List<HeroDef>();
            foreach (var h in Content.Heroes)
                if (h.id != player.hero.id && h.weaponOpts != null
                    && !Content.HeroLocked(h, null)) pool.Add(h);
            while (pool.Count > 4) pool.RemoveAt(rng.Range(0, pool.Count));
            return pool;
        }

        /// <summary>The fight's opening scene: the posse rides in and each says
        /// a line, then Voss speaks. The boss is held idle through introT while
        /// it plays.</summary>
        void VossScene(float dt)
        {
            var v = voss; var b = boss;
            // With the boss gone, the scene is skipped straight to its end.
            if (b == null || b.dead) { v.scene = 5; return; }

            if (v.scene == 1)      // the posse rides in
            {
                // Waits until the intro is nearly over before the posse rides in.
                if (introT > 0.15f) return;
                var pool = PosseFor();
                if (pool.Count == 0) { v.scene = 4; return; }
                var right = new Vector2(-v.inward.y, v.inward.x);
                var room = map.rooms[b.room];
                // Walks from the door inward by 0.5 up to 40 times, at most 20 units, until the
                // point lies inside the room.
                v.entry = v.door; for (int i = 0; i < 40 && !room.Contains(v.entry, 0.6f); i++) v.entry += v.inward * 0.5f;

                // A line, not a column: two near, two back. Each posse member
                // starts mounted outside the door and rides to their place.
                var slots = new[] { new Vector2(3.4f, 2.4f), new Vector2(3.4f, -2.4f),
                                    new Vector2(5.6f, 4.2f), new Vector2(5.6f, -4.2f) };
                for (int i = 0; i < pool.Count; i++)
                {
                    var h = pool[i];
                    var wd = Content.Weapon(h.weaponOpts[0]);
                    var dest = ClosestFree(v.entry + v.inward * slots[i].x + right * slots[i].y, 0.3f);
                    // Each rider waits further back outside the door, 4 units plus 3 more for each
                    // rider after the first.
                    var pause = v.door - v.inward * (4f + i * 3f);
                    var a = AddAlly(AllyDef("CH:" + h.sprite, h.name, 3.4f), dest, "friends", 6f, -1);
                    // Starts back outside the door, mounted
                    a.pos = pause; a.title = h.name;
                    a.gun = wd.HandToHand ? null : wd; a.gunMul = 0.4f;
                    a.melee = false; a.t2 = 6; a.mortal = true;
                    a.mounted = true; a.aim = v.inward;
                    a.facing = Mathf.Sign(v.inward.x == 0 ? 1 : v.inward.x);
                    // counter is reused as the ride stage here, and set back to 0 on dismount.
                    a.heroId = h.id; a.counter = 0;     // 0: riding to the door, 1: to their place
                    v.posse.Add(a);
                    // Rider i waits 0.45 times i seconds before setting off.
                    v.rides.Add((pause, dest, 0.45f * i));
                }
                v.scene = 2; v.t = 0; VossGate(true);
                Emit(Ev.PosseRide, v.door, v.inward, 1f);
                return;
            }

            // Keeps introT from running out while the posse rides and talks.
            introT = Mathf.Max(introT, 0.3f);   // Voss waits while the scene plays
            v.t += dt;
            VossHorses(dt);
            if (v.scene == 2) // riding in
            {
                bool arrived = true;
                for (int i = 0; i < v.posse.Count; i++)
                {
                    var a = v.posse[i]; var (_, dest, waitUntil) = v.rides[i];
                    if (!a.mounted) continue;
                    arrived = false;
                    if (v.t < waitUntil) continue;      // staggered: one by one
                    var start = v.entry + v.inward * 1.2f;   // just inside the door
                    // Counts as at the door once within 0.2 of the point just inside it, along the
                    // inward axis.
                    if (a.counter == 0 && Vector2.Dot(a.pos - start, v.inward) > -0.2f) a.counter = 1;
                    var to = a.counter == 0 ? start : dest;
                    var d = to - a.pos;
                    // Ride to the door, then on to their place, and off the
                    // horse once there.
                    if (a.counter == 0 || d.magnitude > 0.15f)
                    {
                        a.pos = Vector2.MoveTowards(a.pos, to, 10.5f * dt);
                        a.vel = d.normalized * 10.5f; a.aim = d.normalized;
                        if (Mathf.Abs(d.x) > 0.01f) a.facing = Mathf.Sign(d.x);
                    }
                    else
                    {
                        a.mounted = false; a.counter = 0; a.vel = Vector2.zero;
                        // Faces the boss
                        a.aim = (b.pos - a.pos).normalized;
                        // Their horse stands a moment, then is led away
                        var horse = new Npc
                        {
                            id = NewId(), kind = Interact.None,
                            pos = a.pos + new Vector2(-0.9f * a.facing, 0.15f), r = 0.6f,
                            sprite = "horse", face = new Vector2(a.facing, 0),
                        };
                        horse.to = horse.pos;
                        npcs.Add(horse);
                        v.horses.Add((horse, 0.7f));
                        Emit(Ev.Hit, a.pos + Vector2.up * 0.2f, Vector2.up, 3f);
                        // Each dismount resets the beat, so the talk starts 0.9 seconds after the
                        // last one.
                        v.wait = 0.9f;
                    }
                }

                // Anyone still riding after twelve seconds is put in place,
                // and the horses are gone.
                if (v.t > 12f)
                {
                    for (int k = 0; k < v.posse.Count; k++)
                        if (v.posse[k].mounted) { v.posse[k].pos = v.rides[k].Item2; v.posse[k].mounted = false; v.posse[k].counter = 0; }
                    foreach (var h in v.horses) npcs.Remove(h.Item1);
                    v.horses.Clear();
                    arrived = true;
                }

                // Dismount, then the horses are taken away, then the talk.
                if (arrived && v.horses.Count == 0)
                {
                    v.wait -= dt;
                    // Doors close behind the posse just before the talk starts.
                    if (v.wait <= 0) { v.scene = 3; v.line = 0; v.wait = 0; VossGate(false); }
                }
            }
            else if (v.wait > 0) v.wait -= dt;      // a held beat
            else if (v.scene == 3) // the line, one at a time
            {
                if (v.line < v.posse.Count)
                {
                    var a = v.posse[v.line++];
                    // A hero with no line of its own in PosseLines says the stock one.
                    Emit(Ev.Talk, a.pos, default, a.id, $"{a.title}|{(PosseLines.TryGetValue(a.heroId ?? "", out var l) ? l : "I'm with you.")}");
                    v.wait = 0.15f;
                }
                else { v.scene = 4; v.wait = 0.2f; }
            }
            else if (v.scene == 4) // Voss, in his own voice
            {
                Emit(Ev.Talk, b.pos, default, b.id,
                    $"Harlan Voss|{(v.posse.Count > 0 ? VossHello : VossAlone)}");
                Emit(Ev.PosseRide, b.pos);           // and the fight starts
                // The scene ends here; b.t at 0.8 starts the boss's timer.
                v.scene = 5; introT = 0.45f; b.t = 0.8f;
            }
        }

        /// <summary>The horses wait a moment, walk back to the door, then go
        /// out past it and are removed.</summary>
        void VossHorses(float dt)
        {
            var v = voss;
            for (int i = v.horses.Count - 1; i >= 0; i--)
            {
                var (h, wait) = v.horses[i];
                if (wait > 0)
                {
                    wait -= dt;
                    if (wait <= 0)
                    {
                        // Wait 0 marks stage two, walking back to the door; -1 marks stage three,
                        // heading out.
                        wait = 0; h.to = v.entry + v.inward * 1.2f;
                        h.speed = 11f; h.face = -v.inward;
                    }
                    v.horses[i] = (h, wait);
                    continue;
                }
                // Holds the horse until it is within about 0.32 units (0.1 squared) of its target.
                if ((h.pos - h.to).sqrMagnitude >= 0.1f) continue;
                if (wait == 0)
                {
                    h.to = v.door - v.inward * 7f;  // out the way they came
                    v.horses[i] = (h, -1f);
                }
                else
                {
                    npcs.Remove(h);
                    v.horses.RemoveAt(i);
                }
            }
        }

        int PosseStanding()
        {
            int n = 0;
            if (voss != null) foreach (var a in voss.posse) if (!a.dead && !a.down) n++;
            return n;
        }

        Ally VossPick(Ally not = null)
        {
            var up = new List<Ally>();
            foreach (var a in voss.posse) if (!a.dead && !a.down && a != not) up.Add(a);
            if (up.Count == 0) return null;
            // The more of them are standing, the more often one of them is
            // picked over the player.
            return !rng.Chance(Mathf.Clamp01(1f - 0.15f * PosseStanding())) ? rng.Pick(up) : null;
        }

        /// <summary>Who gets the rounds on the next cluster: the player, and
        /// the weakest of the posse, in turn.</summary>
        Ally VossPrey()
        {
            var v = voss;
            // Takes turns: every other call goes to the weakest standing ally, the rest to the
            // player.
            bool at = v.allyTurn; v.allyTurn = !v.allyTurn;
            if (!at) return null;
            Ally weak = null;
            foreach (var a in v.posse)
                if (!a.dead && !a.down && (weak == null || a.hp < weak.hp)) weak = a;
            return weak;
        }

        /// <summary>Where to aim at a target: the ally, or the player when
        /// there is no standing ally.</summary>
        Vector2 MarkPos(Ally a) => a == null || a.dead || a.down ? Torso(player) : Torso(a);
        Vector2 MarkFeet(Ally a) => a == null || a.dead || a.down ? player.pos : a.pos;
        Vector2 MarkVel(Ally a) => a == null || a.dead || a.down ? player.vel : a.vel;
        Bullet VossShot(Vector2 from, Vector2 dir, float speed, int halves = 1, float life = 3)
        {
            var b = FireBullet(from, dir, speed, 1, true, life);
            b.hurt = halves;
            // Each shot is taken off Voss's own count.
            voss.shots--;
            return b;
        }

        /// <summary>A swing that hurts the player and the posse alike inside its cone.</summary>
        bool VossSlash(Enemy e, Vector2 dir, float reach, float halfAngle, int halves = 1)
        {
            Emit(Ev.Maul, e.pos + Vector2.up * 0.4f, dir, reach);
            bool hit = false;
            var d = player.pos - e.pos;
            // Reach gets a 0.3 allowance so a target right at the edge of the swing is still hit.
            if (d.magnitude <= reach + 0.3f && Vector2.Angle(d, dir) <= halfAngle)
            {
                HurtPlayer(halves, e.pos, e.def.id);
                hit = true;
            }
            foreach (var a in voss.posse)       // the posse, too
            {
                if (a.dead || a.down) continue;
                d = a.pos - e.pos;
                if (d.magnitude <= reach + 0.3f && Vector2.Angle(d, dir) <= halfAngle)
                {
                    // The ally's hit cooldown is cleared, so the slash always lands.
                    a.hitCd = 0; HurtAlly(a, halves, e.pos);
                    hit = true;
                }
            }
            return hit;
        }

        /// <summary>Counts the hits landed on him within two seconds of each other.</summary>
        void VossHit(Enemy e)
        {
            var v = voss;
            if (v == null) return;
            // Without a hit in the last two seconds, the count starts over.
            if (v.hitT <= 0) v.hitN = 0;        // a fresh count after a gap
            v.hitN++; v.hitT = 2f;
        }

        public int VossPosse => voss == null ? 0 : voss.posse.Count;

        /// <summary>True while Voss is mid-roll.</summary>
        public bool VossRolling => voss != null && voss.rollT > 0;

        /// <summary>Starts a roll; the cooldown after it shortens with each phase.</summary>
        void VossRoll(Enemy e, Vector2 dir, float time = 0.36f)
        {
            var v = voss;
            v.rollDir = dir.normalized; v.rollT = time;
            v.hitN = 0; v.hitT = 0f;
            // Cooldowns of 2.2, 1.8 and 1.3 seconds for phases 0, 1 and 2 and on.
            v.rollCd = e.phase == 0 ? 2.2f : e.phase == 1 ? 1.8f : 1.3f;
            e.telegraph = false;
            e.aim = v.rollDir;
            Emit(Ev.Roll, e.pos, v.rollDir);
        }

        /// <summary>Cuts into the next phase: his state reset, the enemy bullets cleared, and the phase announced.</summary>
        void VossPhase(Enemy e)
        {
            var v = voss;
            if (v == null) return;
            // Holds the phase change on for 99 seconds, long enough to outlast it.
            e.transT = 99f;
            v.change = 1;
            v.rollT = 0; v.t = 0; v.loadT = 0;
            foreach (var b in bullets)      // a clean air to start the phase
                if (b.enemy) b.dead = true;
            Emit(Ev.BossPhase, e.pos, default, e.phase, PhaseTitle(e));
        }

        /// <summary>Where to look while a phase change is under way: at the boss.</summary>
        public Vector2? VossLook => voss != null && voss.change > 0 && boss != null && !boss.dead
            ? boss.pos : null;
    }
}
