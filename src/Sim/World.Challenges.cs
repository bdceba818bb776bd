/*
 * Builds the two last rooms before the final fight and runs several side systems: wanted heat and
 * bounty-hunter raids, the timed challenge, casino games, mid-fight arena hazards, shop huts and
 * NPC patrol routes. The room builders place props around a centre point and mostly make them
 * indestructible through a local helper. AddWanted, WantedFee and HuntersArrive share run.wanted
 * and run.hunterRaids; once two raids have happened, heat is cleared and no more can be added.
 * Huts are cached per map in huts and hutsShut and wiped when the map changes, so HutSide and
 * InHut only see huts that BuildHut stored for the current floor. The three casino games follow
 * one pattern: charge a scaled price, spend one of the machine's uses, then roll rng for the
 * payout.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rogue.Sim
{
    /// <summary>The simulation. Owns entities and the event stream.</summary>
    public partial class World
    {
        /// <summary>The last camp before the final fight: food, a pick of guns and relics, dynamite, and the town come to see the player off.</summary>
        private void FinalYard(Room r, Vector2 c)
        {
            // Every prop placed through Fix has destructible cleared, so the camp cannot be shot
            // apart.
            Prop Fix(string art, Vector2 at) { Prop p = AddProp(art, at); p.destructible = false; return p; }
            // Half-extents of the room, so offsets like -hw + 1.5f are measured inward from a wall
            // rather than out from the centre.
            float hw = r.rect.width * 0.5f, hh = r.rect.height * 0.5f;
            // The camp: food, no fire.
            Fix("table", c + new Vector2(-0.95f, 2.4f));
            Fix("table", c + new Vector2(0.95f, 2.4f));
            SpawnPickup(PickupKind.Heart, c + new Vector2(-1.1f, 1.5f), 1, false);
            SpawnPickup(PickupKind.Heart, c + new Vector2(0f, 1.5f), 1, false);
            SpawnPickup(PickupKind.Heart, c + new Vector2(1.1f, 1.5f), 1, false);
            // The gun pair: take one.
            var guns = FinalPicks(ItemKind.Weapon, 2);
            for (int i = 0; i < guns.Count; i++)
            {
                // Guns sit 2.6 apart from x = -6.6: slot 0 at -6.6 and slot 1 at -4.0, on the left
                // side near the rifle rack.
                Pickup g = SpawnItem(guns[i], c + new Vector2(-6.6f + i * 2.6f, -0.4f), true);
                // The shared choice id 301 ties the two guns into one group, and choiceSlot is
                // each gun's index within it.
                g.choice = 301; g.choiceSlot = i;
            }
            Fix("riflerack", c + new Vector2(-5.3f, 2.6f));
            // The relic pair: take one.
            var front = FinalPicks(ItemKind.Relic, 2);
            for (int i = 0; i < front.Count; i++)
            {
                // Relics sit at x = 4.0 and 6.6, mirroring the guns on the right. Their choice id
                // 302 keeps them a separate group from the guns.
                Pickup g = SpawnItem(front[i], c + new Vector2(4f + i * 2.6f, -0.4f), true);
                g.choice = 302; g.choiceSlot = i;
            }
            // The dynamite, by a crate.
            Fix("crate", c + new Vector2(0f, -3.6f));
            SpawnPickup(PickupKind.Dynamite, c + new Vector2(-0.9f, -2.6f), 1, false);
            SpawnPickup(PickupKind.Dynamite, c + new Vector2(0.9f, -2.6f), 1, false);
            // A fence ward, along the back wall
            for (float tx = -hw + 1.5f; tx <= hw - 1.5f; tx += 1.9f)
                if (Mathf.Abs(tx) > 2.4f) Fix("fence", c + new Vector2(tx, hh - 1.1f));
            // Cover: wagon at a corner, a crate stack tucked in, hay opposite, feed trough
            Fix("wagon", c + new Vector2(-hw + 3.2f, hh - 2.6f));
            // The wagon, crate stack, haystack and trough line the back wall, set 2.4 to 2.6 in
            // from it, in front of the fence row.
            Fix("cratestack", c + new Vector2(-hw + 5.6f, hh - 2.5f));
            Fix("haystack", c + new Vector2(hw - 3f, hh - 2.5f));
            Fix("trough", c + new Vector2(hw - 5.4f, hh - 2.4f));
            // Barrels and sandbags in the front corners, lanterns on the side walls
            Fix("barrel", c + new Vector2(-hw + 1.6f, -hh + 1.6f));
            Fix("barrel", c + new Vector2(-hw + 2.5f, -hh + 1.5f));
            Fix("sandbags", c + new Vector2(hw - 2.2f, -hh + 1.8f));
            // Three lantern posts: one on the left wall at centre height, two on the right wall at
            // y = ±3.2.
            foreach (Vector2 lp in new[] { new Vector2(-hw + 1.4f, 0f), new Vector2(hw - 1.4f, 3.2f), new Vector2(hw - 1.4f, -3.2f) })
                Fix("lanternpost", c + lp);

            // The town turns out for the last fight: the sheriff at the head.
            Town.Building sher = Town.Get("sheriff");
            // The sheriff goes in by SheriffName rather than a building's owner field. He stands
            // at (0, 3.3), behind the three hearts and between the tables.
            Townsman(sher.ownerSprite, SheriffName, c + new Vector2(0f, 3.3f), Vector2.down,
                "This is everything Dusty Hollow could carry out here. Take a drink, take a gun, take what you like. Voss is on the road past that gap. He does not get one step nearer my town.");
            // The saloon opens up.
            Town.Building sal = Town.Get("saloon");
            Townsman(sal.ownerSprite, sal.owner, c + new Vector2(2.3f, 3.2f), Vector2.down,
                "On the house, every bottle. You can pay me back by coming home. And bring my regulars back with you, they still owe for last week.");
            // Only the gunsmith depends on the town's build state. He stands at x = -9, beside the
            // guns, with Vector2.right passed as his direction, toward them. The sheriff, saloon
            // owner and church owner are placed regardless.
            if (Town.IsBuilt("gunsmith"))
            {
                Town.Building gs = Town.Get("gunsmith");
                Townsman(gs.ownerSprite, gs.owner, c + new Vector2(-9f, 1.3f), Vector2.right,
                    "The two best pieces in my case. I can spare one. Don't ask me which. I've been asking myself all morning.");
            }
            // The church hands out what it has touched
            Town.Building chu = Town.Get("church");
            // The church owner stands at x = 8.9, by the relics, mirroring the gunsmith's place
            // across the room.
            Townsman(chu.ownerSprite, chu.owner, c + new Vector2(8.9f, 1.3f), Vector2.left,
                "Folks emptied their drawers for you. A keepsake can't stop a bullet, child, but take one anyway. They'll want to know it rode with you.");
        }

        /// <summary>The road to the last fight: Voss's crate at the far end, cover in the middle, fences along the walls.</summary>
        private void FinalRoad(Room r, Vector2 c)
        {
            // Same helper as in FinalYard. The cover piles, the barrel and the crate below are
            // placed with AddProp alone, so they skip the destructible = false step.
            Prop Fix(string art, Vector2 at) { Prop p = AddProp(art, at); p.destructible = false; return p; }
            float hw = r.rect.width * 0.5f, hh = r.rect.height * 0.5f;

            // vossCrate keeps the world position of the crate stack at the far end, hh - 4.2 above
            // centre. The "vosscrate" tag marks that one prop among the rest.
            vossCrate = c + new Vector2(0f, hh - 4.2f);
            Prop gate = Fix("cratestack", vossCrate); gate.tag = "vosscrate";
            Fix("wagon", c + new Vector2(-4.2f, hh - 3.6f));
            Fix("wagon", c + new Vector2(4.6f, hh - 4.4f));
            AddProp("barrel", c + new Vector2(-6.4f, hh - 4.4f));
            AddProp("crate", c + new Vector2(6.9f, hh - 3.4f));

            // Cover: four piles of crates with a barrel.
            foreach (Vector2 p in new[] { new Vector2(-0.5f, -0.34f), new Vector2(0.5f, -0.34f), new Vector2(-0.56f, 0.22f), new Vector2(0.56f, 0.22f) })
            {
                // Pile offsets are fractions of the half-size, so cover scales with the room. With
                // hw = 12 and hh = 10, the first pile lands at (-6, -3.4). Each pile is a crate, a
                // barrel 1 to its right, and a crate 0.4 right and 0.9 up.
                Vector2 at = c + new Vector2(p.x * hw, p.y * hh);
                AddProp("crate", at);
                AddProp("barrel", at + new Vector2(1f, 0.1f));
                AddProp("crate", at + new Vector2(0.4f, 0.9f));
            }
            // The haystacks are also placed by fraction, about 60 percent of the way toward the
            // near end.
            Fix("haystack", c + new Vector2(-hw * 0.2f, -hh * 0.62f));
            Fix("haystack", c + new Vector2(hw * 0.22f, -hh * 0.6f));

            // A fence along each side wall, with a gap in the middle
            for (float ty = -hh + 3f; ty <= hh - 6f; ty += 2.1f)
            {
                // Skipping |ty| < 2.2 leaves the middle gap. With hh = 10, ty runs -7, -4.9, -2.8,
                // -0.7, 1.4, 3.5. The values -0.7 and 1.4 are skipped, and the next value, 5.6,
                // passes hh - 6 = 4. That gives four fences a side.
                if (Mathf.Abs(ty) < 2.2f) continue;
                Fix("fence", c + new Vector2(-hw + 1.4f, ty));
                Fix("fence", c + new Vector2(hw - 1.4f, ty));
            }
            Fix("trough", c + new Vector2(hw - 3.2f, -hh + 2.2f));
            Fix("signpost", c + new Vector2(-hw + 3.4f, -hh + 2.4f));
            // One lantern post in each corner; the near pair sits higher (4.4 in) than the far
            // pair (2.4 in).
            foreach (Vector2 lp in new[] { new Vector2(-hw + 2.2f, hh - 2.4f), new Vector2(hw - 2.2f, hh - 2.4f), new Vector2(-hw + 2.2f, -hh + 4.4f), new Vector2(hw - 2.2f, -hh + 4.4f) })
                Fix("lanternpost", c + lp);
        }

        /// <summary>Add heat after a bad deal, capped at three stars. No heat in the tutorial or once the law has been escaped.</summary>
        public void AddWanted(int n)
        {
            // hunterRaids reaching 2 is the escaped state, and HuntersArrive clears heat at that
            // point, so no heat can come back.
            if (run.tutorial || run.hunterRaids >= 2) return;
            int before = run.wanted;
            // The clamp keeps heat in 0..3, and a negative n lowers it. For example, wanted 2 plus
            // n = 5 gives 3.
            run.wanted = Mathf.Clamp(run.wanted + n, 0, 3);
            // The banner shows only when heat actually rose, so n <= 0 or already being at three
            // stars shows nothing.
            if (run.wanted > before) Emit(Ev.Text, player.pos + Vector2.up * 2.6f, default, 2.4f, "WANTED", 0xFFFF4030);
        }

        /// <summary>The price to clear the heat: forty per star, scaled.</summary>
        public int WantedFee => Scaled(40 * run.wanted);

        /// <summary>
        /// The raid chance is 0.3 + 0.2 per star: 50% at one star, 70% at two, 90% at three.
        /// </summary>
        private bool HuntersArrive(Room r)
        {
            // Short-circuiting means rng.Chance is only rolled when the other checks pass, so
            // rooms with no heat do not advance the random stream.
            if (run.wanted <= 0 || run.tutorial || run.hunterRaids >= 2
                || !rng.Chance(0.3f + 0.2f * run.wanted)) return false;
            run.hunterRaids++;
            r.hunters = true;
            // The second raid counts as escaping the law. Clearing heat here, together with the
            // hunterRaids >= 2 checks, ends raids and heat for the run.
            if (run.hunterRaids >= 2) run.wanted = 0; // "escape the law" means surviving the second raid
            string[] kinds = { "hunter_sniper", "hunter", "hunter_brawler" };
            for (int i = 0; i < kinds.Length; i++)
            {
                Vector2 at = r.Center;
                // The minimum distances from the player are 8 for the sniper, 5.5 for the hunter
                // and 3.5 for the brawler.
                float skip = i == 0 ? 8f : i == 1 ? 5.5f : 3.5f; // the sniper starts furthest off
                // Up to 30 random floor points are tried. If none is far enough, the last one
                // tried is used anyway.
                for (int k = 0; k < 30; k++)
                {
                    at = RandomFloorIn(r, 1.3f);
                    if ((at - player.pos).magnitude > skip) break;
                }
                SpawnEnemy(Content.Enemy(kinds[i]), at, r.id, 1.5f);
                Emit(Ev.Spawn, at, default, 1.5f, null);
            }
            // Zero waves left means the three hunters are the room's whole fight.
            r.wavesLeft = 0;
            Emit(Ev.Text, player.pos + Vector2.up * 2.2f, default, 2f, "Bounty hunters!", 0xFFFF7050);
            return true;
        }

        /// <summary>
        /// Seconds left on a running challenge, clamped at 0. Otherwise it returns -1, so a caller
        /// can tell "no timer" apart from "time's up".
        /// </summary>
        public float ChallengeLeft
        {
            get
            {
                Room r = Room;
                return r != null && r.encounter == "challenge" && r.encState == 1 ? Mathf.Max(0f, r.encT) : -1f;
            }
        }

        /// <summary>
        /// encState 1 means the challenge is running, and encT is its 40-second budget. The room is
        /// locked before the first of its two waves spawns.
        /// </summary>
        private void StartChallenge(Room r)
        {
            r.cleared = false;
            r.wavesLeft = 2;
            r.encState = 1;
            r.encT = 40f;
            Emit(Ev.Text, r.Center + Vector2.up * 2f, default, 2f, "Two waves. Forty seconds.", 0xFFFFD080);
            Lock(r);
            SpawnWave(r, false);
        }

        private void ChallengeCleared(Room r)
        {
            // The guard, plus setting encState to 2, makes the reward pay out once per challenge.
            if (r.encounter != "challenge" || r.encState != 1) return;
            // A win counts as fast if any time is left on encT. A fast win drops a rare item; a
            // slow one drops Scaled(25) gold.
            bool fast = r.encT > 0f;
            r.encState = 2;
            if (fast)
            {
                SpawnItem(RandomItem(Rarity.Rare, false),
                          ClosestFree(r.Center + Vector2.down * 1.2f, 0.3f), false);
                Emit(Ev.Text, r.Center + Vector2.up * 2f, default, 2.2f, "Challenge won!", 0xFFFFD080);
            }
            else
            {
                SpawnGold(r.Center + Vector2.down * 1f, Scaled(25));
                Emit(Ev.Text, r.Center + Vector2.up * 2f, default, 2.2f, "Too slow. Take the consolation.", 0xFFFF9070);
            }
        }

        /// <summary>
        /// The three machines allow 6, 5 and 8 plays before they are marked used.
        /// </summary>
        private void PopulateCasino(Room r)
        {
            Vector2 c = r.Center;
            npcs.Add(new Npc { id = NewId(), kind = Interact.Roulette, pos = c + new Vector2(-3.4f, 0.9f),
                               r = 1.1f, sprite = "prop_roulette", uses = 6 });
            npcs.Add(new Npc { id = NewId(), kind = Interact.Wheel, pos = c + new Vector2(0f, 1.9f),
                               r = 0.8f, sprite = "prop_fortunewheel", uses = 5 });
            npcs.Add(new Npc { id = NewId(), kind = Interact.PokerMachine, pos = c + new Vector2(3.3f, 1.3f),
                               r = 0.7f, sprite = "prop_pokermachine", uses = 8 });
            // Two tables for dressing, walk-through and shoot-through
            props.Add(new Prop { id = NewId(), kind = PropKind.Scenery, art = "farotable",
                                 pos = c + new Vector2(-2.8f, -2.3f), half = new Vector2(1.15f, 0.45f),
                                 destructible = false, blocksShots = false });
            // Both tables are Scenery that neither breaks nor blocks shots, so they only dress the
            // room.
            props.Add(new Prop { id = NewId(), kind = PropKind.Scenery, art = "chucklucks",
                                 pos = c + new Vector2(2.9f, -2.1f), half = new Vector2(0.45f, 0.3f),
                                 destructible = false, blocksShots = false });
        }

        private void PlayRoulette(Npc n)
        {
            // Each game checks the scaled price against gold before charging, so a refusal costs
            // nothing and spends no use.
            int buy = Scaled(20);
            if (player.gold < buy) { Emit(Ev.Denied, n.pos, default, 0f, "Not enough money"); return; }
            player.gold -= buy;
            Emit(Ev.Buy, n.pos, default, buy);
            // The use is spent before the outcome is rolled, and reaching zero marks the machine
            // used.
            if (--n.uses <= 0) n.used = true;
            // Range(0, 37) gives the numbers 0 to 36, where 0 always loses.
            int num = rng.Range(0, 37); // European: 0..36
            // The colour is a coin flip separate from the number. Win odds are 36/37 × 0.5, about
            // 48.6%, and a win pays back twice the stake.
            bool red = num != 0 && rng.Chance(0.5f);
            if (num != 0 && red)
            {
                SpawnGold(n.pos + Vector2.down * 1.4f, buy * 2);
                Emit(Ev.Text, n.pos + Vector2.up * 2f, default, 1.8f, $"Red {num}. You win.", 0xFFFFD080);
            }
            else Emit(Ev.Text, n.pos + Vector2.up * 2f, default, 1.8f,
                      num == 0 ? "Zero. The house wins." : $"Black {num}. The house wins.", 0xFFFF9070);
        }

        private void SpinWheel(Npc n)
        {
            int buy = Scaled(12);
            if (player.gold < buy) { Emit(Ev.Denied, n.pos, default, 0f, "Not enough money"); return; }
            player.gold -= buy;
            Emit(Ev.Buy, n.pos, default, buy);
            if (--n.uses <= 0) n.used = true;
            Vector2 land = n.pos + Vector2.down * 1.3f, show = n.pos + Vector2.up * 2.6f;
            // The weights sum to 100, so they read as percentages: nothing 30, double 25, key 12,
            // dynamite 12, heart 12, armor 6, rare item 3. Case 6 falls to default.
            int pick = rng.Weighted(new float[] { 30, 25, 12, 12, 12, 6, 3 });
            switch (pick)
            {
                case 0: Emit(Ev.Text, show, default, 1.6f, "Nothing this time.", 0xFFFF9070); break;
                case 1: SpawnGold(land, buy * 2); Emit(Ev.Text, show, default, 1.6f, "Double your money.", 0xFFFFD080); break;
                case 2: SpawnPickup(PickupKind.Key, land, 1, true); Emit(Ev.Text, show, default, 1.6f, "A key.", 0xFFFFD080); break;
                case 3: SpawnPickup(PickupKind.Dynamite, land, 1, true); Emit(Ev.Text, show, default, 1.6f, "Dynamite.", 0xFFFFD080); break;
                case 4: SpawnPickup(PickupKind.Heart, land, 1, true); Emit(Ev.Text, show, default, 1.6f, "A drink on the house.", 0xFFFFD080); break;
                case 5: SpawnPickup(PickupKind.Armor, land, 1, true); Emit(Ev.Text, show, default, 1.6f, "A plate of armor.", 0xFFFFD080); break;
                default:
                    SpawnItem(RandomItem(Rarity.Rare, false), ClosestFree(land, 0.3f), false);
                    Emit(Ev.Text, show, default, 2f, "The big prize!", 0xFFFFD080);
                    break;
            }
        }

        private void PullPoker(Npc n)
        {
            int buy = Scaled(8);
            if (player.gold < buy) { Emit(Ev.Denied, n.pos, default, 0f, "Not enough money"); return; }
            player.gold -= buy;
            Emit(Ev.Buy, n.pos, default, buy);
            if (--n.uses <= 0) n.used = true;
            // hands, pays and the weights below are parallel arrays indexed by the same pick. The
            // weights sum to 100, so a pair is 25% and four of a kind is 1%.
            string[] hands = { "Nothing.", "A pair.", "Two pair.", "Three of a kind.", "A flush.", "Four of a kind!" };
            int[] pays = { 0, 2, 3, 5, 10, 25 };
            int pick = rng.Weighted(new float[] { 55, 25, 10, 6, 3, 1 });
            // The payout is a multiple of the stake. For example, three of a kind at a price of 8
            // drops 40 gold.
            if (pays[pick] > 0) SpawnGold(n.pos + Vector2.down * 1.2f, buy * pays[pick]);
            Emit(Ev.Text, n.pos + Vector2.up * 2.4f, default, 1.8f, hands[pick], pays[pick] > 0 ? 0xFFFFD080 : 0xFFFF9070);
        }

        private void ArenaShift(Enemy e)
        {
            // An enemy without a valid room index changes nothing.
            if (e.room < 0 || e.room >= map.rooms.Count) return;
            Room r = map.rooms[e.room];
            // A hazard site must be inside the room with a 1.2 margin, on a floor tile, more than
            // 2.2 from both the player and this enemy, and have no prop within 0.6.
            bool Clear(Vector2 p) => r.Contains(p, 1.2f) && map.Get(Mathf.FloorToInt(p.x), Mathf.FloorToInt(p.y)) == Tile.Floor
                && (p - player.pos).magnitude > 2.2f && (p - e.pos).magnitude > 2.2f && PropAt(p, 0.6f) == null;
            Vector2 c = r.Center;
            string msg;
            switch (Biome.biome)
            {
                case Rogue.Sim.Biome.Desert:
                    msg = "The sand opens up.";
                    for (int i = 0; i < 6; i++)
                    {
                        // Six quicksand points on a radius of 5.2, spaced 60 degrees apart
                        // starting at 20 degrees. Points that fail Clear are dropped one by one.
                        Vector2 p = c + Rot(Vector2.right, i * 60f + 20f) * 5.2f;
                        if (Clear(p)) hazards.Add(new Hazard { id = NewId(), kind = HazardKind.Quicksand, pos = p, r = 0.8f });
                    }
                    break;
                case Rogue.Sim.Biome.Mine:
                case Rogue.Sim.Biome.Canyon:
                    msg = "The floor gives way.";
                    {
                        // A pit at each corner: 3x2 cells per site, all-or-nothing per site, rolled back if the room can no longer be crossed.
                        int start = hazards.Count;
                        var added = new List<int>();
                        foreach (var off in new[] { new Vector2(-5.5f, -3.5f), new Vector2(5.5f, -3.5f), new Vector2(-5.5f, 3.5f), new Vector2(5.5f, 3.5f) })
                        {
                            bool ok = true; var cells = new List<Vector2>();
                            for (int j = -1; j < 2; j++)
                                for (int k = 0; k < 2; k++)
                                {
                                    // Flooring and then adding 0.5 puts p at a cell centre. j =
                                    // -1..1 and k = 0..1 give a 3 wide by 2 tall block of cells.
                                    Vector2 p = new Vector2(Mathf.Floor(c.x + off.x) + j + 0.5f, Mathf.Floor(c.y + off.y) + k + 0.5f);
                                    // Pit cells are keyed as y * map.w + x. A cell that is already
                                    // a pit fails the whole site.
                                    if (!Clear(p) || pits.Contains(Mathf.FloorToInt(p.y) * map.w + Mathf.FloorToInt(p.x))) ok = false;
                                    cells.Add(p);
                                }
                            if (!ok) continue;
                            foreach (Vector2 p in cells)
                            {
                                int idx = Mathf.FloorToInt(p.y) * map.w + Mathf.FloorToInt(p.x);
                                pits.Add(idx); added.Add(idx);
                                hazards.Add(new Hazard { id = NewId(), kind = HazardKind.Pit, pos = p, r = 0.5f });
                            }
                        }
                        // If the new pits cut the room so it cannot be crossed, every pit from
                        // this call is removed. Only hazards added after start are removed, since
                        // RemoveRange trims from that index.
                        if (added.Count > 0 && !RoomWalkable(r)) { foreach (int idx in added) pits.Remove(idx); hazards.RemoveRange(start, hazards.Count - start); }
                    }
                    break;
                case Rogue.Sim.Biome.Forest:
                case Rogue.Sim.Biome.Plantation:
                    msg = "Fire takes the edges.";
                    for (int i = 0; i < 16; i++)
                    {
                        // Skipping i = 3, 7, 11 and 15 leaves 12 fires on an 8.5 by 6.5 ellipse,
                        // with four gaps to walk through.
                        if (i % 4 == 3) continue; // leave gaps in the ring
                        Vector2 p = c + new Vector2(Mathf.Cos(i * 22.5f * Mathf.Deg2Rad) * 8.5f, Mathf.Sin(i * 22.5f * Mathf.Deg2Rad) * 6.5f);
                        if (Clear(p)) hazards.Add(new Hazard { id = NewId(), kind = HazardKind.Fire, pos = p, r = 0.5f, life = -1f });
                    }
                    break;
                case Rogue.Sim.Biome.Bayou:
                    msg = "The water rises.";
                    foreach (var off in new[] { new Vector2(-5f, 0f), new Vector2(5f, 0f), new Vector2(0f, -3.5f), new Vector2(0f, 3.5f) })
                        for (int j = -1; j <= 1; j++)
                            for (int k = 0; k < 2; k++)
                            {
                                Vector2 p = new Vector2(Mathf.Floor(c.x + off.x) + j + 0.5f, Mathf.Floor(c.y + off.y) + k + 0.5f);
                                // Water skips the Clear distance and prop checks, so it can rise
                                // under the player, the enemy or a prop.
                                if (r.Contains(p, 1.0f) && map.Get(Mathf.FloorToInt(p.x), Mathf.FloorToInt(p.y)) == Tile.Floor)
                                    hazards.Add(new Hazard { id = NewId(), kind = HazardKind.Water, pos = p, r = 0.5f });
                            }
                    break;
                default:
                    msg = "Barricades!";
                    // One cover art is picked per shift from the biome's list and used for all
                    // four barricades. The two TNT props go on opposite diagonals.
                    string cover = rng.Pick(Biome.cover);
                    foreach (var off in new[] { new Vector2(-6f, 0f), new Vector2(6f, 0f), new Vector2(0f, -4.5f), new Vector2(0f, 4.5f) })
                        if (Clear(c + off)) AddProp(cover, c + off);
                    foreach (var off in new[] { new Vector2(-3.5f, 3f), new Vector2(3.5f, -3f) })
                        if (Clear(c + off)) AddProp("tnt", c + off);
                    break;
            }
            Emit(Ev.Slam, c, default, 0f);
            Emit(Ev.Text, c + Vector2.up * 4.2f, default, 2.4f, msg, 0xFFFFD080);
        }

        private RectInt BuildHut(Room r)
        {
            // One row of huts to a floor, so nothing carries between towns.
            if (hutsOf != map) { huts.Clear(); hutsShut.Clear(); hutsOf = map; }
            const int w = 10, h = 9; // interior 8x7 plus wall
            int cx = Mathf.RoundToInt(r.Center.x), cy = Mathf.RoundToInt(r.Center.y);
            // With the room centre rounded to (20, 30), the hut spans x 15..24 and y 26..34.
            RectInt hut = new RectInt(cx - w / 2, cy - h / 2, w, h);
            // The hut needs two tiles of margin on the left, right and bottom, and one on top. A
            // hut that does not fit returns a zero-size rect.
            if (hut.xMin < r.rect.xMin + 2 || hut.xMax > r.rect.xMax - 2
                || hut.yMin < r.rect.yMin + 2 || hut.yMax > r.rect.yMax - 1) return default;
            // Every tile is checked before any wall is written, so a failed build leaves the map
            // untouched.
            for (int y = hut.yMin; y < hut.yMax; y++)
                for (int x = hut.xMin; x < hut.xMax; x++)
                    if (map.Get(x, y) != Tile.Floor) return default;
            for (int y = hut.yMin; y < hut.yMax; y++)
                for (int x = hut.xMin; x < hut.xMax; x++)
                {
                    bool wall = x == hut.xMin || x == hut.xMax - 1 || y == hut.yMin || y == hut.yMax - 1;
                    // The door cells are cx - 1 and cx, which equal xMin + 4 and xMin + 5. ShutHut
                    // and HutDoor rely on the same offsets.
                    bool door = y == hut.yMin && (x == cx - 1 || x == cx); // open bottom wall, 2 wide
                    if (wall && !door) map.Set(x, y, Tile.Wall);
                }
            huts[r.id] = hut;
            return hut;
        }

        /// <summary>
        /// x = xMin + 5 is the line between the two door cells, and yMin + 0.5 is the middle of the
        /// door row.
        /// </summary>
        public static Vector2 HutDoor(RectInt o) => new Vector2(o.xMin + 5f, o.yMin + 0.5f);

        /// <summary>Whether a point is under a hut's roof, inside its walls.</summary>
        public static bool UnderRoof(RectInt o, Vector2 p) =>
            o.width > 0 && p.x > o.xMin + 1 && p.x < o.xMax - 1 && p.y > o.yMin + 0.5f && p.y < o.yMax - 1;

        /// <summary>A chaser's next stop: a point on the player's side of the hut wall. Inside the hut only if the player is inside that hut; out in the open only if he is out too.</summary>
        private Vector2 HutSide(Enemy e, Vector2 target)
        {
            // Rooms without a hut leave the target unchanged.
            if (!huts.TryGetValue(e.room, out RectInt hut)) return target;
            bool inside = UnderRoof(hut, player.pos);
            // The target is kept if it is on the player's side of the wall and not on top of the
            // enemy. Otherwise up to eight positions from PickPosition are tried.
            if (UnderRoof(hut, target) == inside && (target - e.pos).sqrMagnitude > 0.01f) return target;
            for (int t = 0; t < 8; t++)
            {
                Vector2 p = PickPosition(e, 3.2f, 8.5f);
                if (UnderRoof(hut, p) == inside && (p - e.pos).sqrMagnitude > 0.01f) return p;
            }
            // nothing free on their side: the doorstep on theirs, two strides out
            return ClosestFree(HutDoor(hut) + (inside ? Vector2.up : Vector2.down) * 2f, e.r);
        }

        /// <summary>Whether a world point is under the roof of one of this floor's huts.</summary>
        public bool InHut(Vector2 p)
        {
            // RoomAt gives a negative value off any room, which fails the check before the cache
            // is looked up.
            int ri = map.RoomAt(p);
            return ri >= 0 && huts.TryGetValue(ri, out RectInt hut) && UnderRoof(hut, p);
        }

        private void DressHut(Room r, RectInt o)
        {
            // Everything against the walls, the doorway clear.
            float l = o.xMin + 1, right = o.xMax - 1, t = o.yMin + 1, b = o.yMax - 1;
            AddProp("shopsacks", new Vector2(l + 0.62f, b - 0.75f));
            AddProp("shopcrates", new Vector2(right - 0.62f, b - 0.8f));
            AddProp("shopbarrel", new Vector2(l + 0.45f, t + 2.1f));
            AddProp("shopbarrel", new Vector2(right - 0.45f, t + 2.1f));
            // Stock stacked out front.
            AddProp("shopcrates", new Vector2(o.xMin + 1.5f, o.yMin - 0.45f));
            AddProp("shopbarrel", new Vector2(o.xMax - 1.4f, o.yMin - 0.4f));
            AddProp("shopsacks", new Vector2(o.xMax - 2.4f, o.yMin - 0.42f));
        }

        private void ShutHut(Room r, RectInt o)
        {
            // The door is nailed shut, and a note explains why.
            int cx = o.xMin + 5;
            lockedDoors.Add(o.yMin * map.w + cx - 1);
            lockedDoors.Add(o.yMin * map.w + cx);
            hutsShut.Add(r.id);
            Vector2 door = HutDoor(o);
            // The note stands 0.75 below the door centre, outside the hut, where a player trying
            // the door would be.
            npcs.Add(new Npc { id = NewId(), kind = Interact.Chat, pos = door + Vector2.down * 0.75f,
                               r = 0.7f, sprite = "prop_closednote", name = "A note nailed to the door",
                               talk = "CLOSED ON ACCOUNT OF A ROBBERY. Word has come down the line about a stranger who shoots up stores. No credit, no service, no exceptions. - The Management" });
        }

        // The rota: a short tour route per person, laid out when the room spawns. They act at
        // each stop.
        private static Stop At(Vector2 at, Vector2 face = default, float wait = 0f, string act = null, int load = 0) =>
            new Stop { at = at, face = face, wait = wait, act = act, load = load };

        private void Rounds(Npc n, string walk, float speed, params Stop[] stops)
        {
            // stops must hold at least one entry. The NPC starts at the first stop with no walking
            // target.
            n.to = n.pos = stops[0].at;
            n.speed = 0f; // walking is the rota's business
            // A default face vector means "keep current facing", which is why At defaults face to
            // zero.
            if (stops[0].face != default) n.face = stops[0].face.normalized;
            // The first stop's act is both the indoor state (falling back to "idle") and whether
            // the NPC is acting. The Round's timer starts from that stop's wait.
            n.indoor = stops[0].act ?? "idle";
            n.act = stops[0].act != null;
            rounds.Add(new Round { n = n, stops = stops, walk = walk ?? "walk", speed = speed, left = stops[0].wait });
        }
    }
}
