using System.Collections.Generic;
using UnityEngine;

namespace Rogue.Sim {
	public partial class World {
		void ShopShot() {
			var r = Room;
			if (r == null || r.type != RoomType.Shop || run.tutorial || r.locked) return;
			Npc keep = null;
			foreach (var n in npcs) if (n.kind == Interact.Shopkeeper && map.RoomAt(n.pos) == r.id) keep = n;
			// The keeper is looked up by kind and room. The last match wins, and a store with no
			// keeper never reacts.
			if (keep == null || time < shopCalm) return;
			// On the trail the shop is a hut: only shots fired under its roof count.
			if (huts.TryGetValue(r.id, out var hut) && !UnderRoof(hut, player.pos)) return;
			// encState counts shots in the store. The first two shots only bring a warning, and
			// the third turns the merchant hostile. shopCalm spaces the shots at least 1.2 s
			// apart, so one burst of fire counts once.
			r.encState++;
			shopCalm = time + 1.2f;
			var mouth = keep.pos + Vector2.up * 2.2f;
			if (r.encState == 1) { Emit(Ev.Talk, keep.pos, default, keep.id, "Barnaby Quill|Mind where you point that, friend. This is a place of business, not a shooting gallery."); return; }
			if (r.encState == 2) { Emit(Ev.Talk, keep.pos, default, keep.id, "Barnaby Quill|That is your last warning. One more shot in my store and you will be paying for it in blood."); return; }
			run.shopRobbed = true;
			// The stock goes with the merchant, and the door locks behind you.
			robbed.Clear();
			// Walks the list backwards so RemoveAt does not skip the next entry. Only priced
			// pickups inside this room are taken, and they are held in robbed until he goes down.
			for (int i = pickups.Count - 1; i >= 0; i--) if (pickups[i].price > 0 && map.RoomAt(pickups[i].pos) == r.id) { robbed.Add(pickups[i]); pickups.RemoveAt(i); }
			// He leaves the npc list before his fighting form spawns, so the room never holds both
			// a talking and a fighting keeper.
			npcs.Remove(keep);
			Emit(Ev.Text, mouth, default, 2.6f, "I warned you.", 0xFFFF6050u);
			Lock(r);
			AddWanted(1);
			miniBoss = SpawnEnemy(Content.Enemy("shopkeeper"), keep.pos, r.id);
			// He comes out from behind the counter on the player's side, unless that way is blocked.
			var step = Mathf.Abs(player.pos.x - keep.pos.x) > 0.3f ? Mathf.Sign(player.pos.x - keep.pos.x) : 1f;
			if (CircleBlocked(keep.pos + new Vector2(step * 2.2f, 0), 0.4f)) step = -step;
			miniBoss.exit = 1;
			miniBoss.exitA = keep.pos + new Vector2(step * 2.2f, 0);
			// The second leg aims 1.2 above the room's center on the chosen side, moved to the
			// nearest free spot so the target cannot be inside a prop.
			miniBoss.exitB = ClosestFree(r.Center + new Vector2(step * 2.2f, 1.2f), 0.45f);
			miniBoss.t = 0.1f; miniBoss.t2 = 3.0f; miniBoss.facing = (int)step;
		}

		// The merchant turned fighter: he runs out from behind the counter, fires
		// buckshot, and sheds his stock as he takes damage.
		void Shopkeeper(Enemy e, float dt) {
			e.t -= dt; e.t2 -= dt; e.t3 -= dt;
			if (e.t3 <= 0) {
				e.t3 = rng.Range(4f, 6.5f);
				Emit(Ev.Text, e.pos + Vector2.up * 2.4f, default, 1.8f, rng.Pick(KeeperLines), 0xFFFF9070u);
			}
			float hp = Mathf.Clamp01(e.hp / e.maxHp);
			// Rage rises in thirds of health. Above 67% it is 0, from 34% to 67% it is 1, and
			// below 34% it is 2. It raises his walk speed, his pellet count and his rate of fire.
			int rage = hp < 0.34f ? 2 : hp < 0.67f ? 1 : 0;

			// First he runs out past the counter; after that he keeps picking new
			// spots to stand at.
			if (e.exit > 0) {
				var to = e.exit == 1 ? e.exitA : e.exitB;
				Move(ref e.pos, Vector2.ClampMagnitude(to - e.pos, 3.6f * dt), e.r);
				var left = to - e.pos;
				if (left.sqrMagnitude < 0.03f || e.t2 <= 0) {
					// The exit runs in two legs, exitA past the counter and then exitB into the
					// room. Either leg ends early when e.t2 runs out, so a blocked path cannot
					// hold him in place.
					e.exit = e.exit == 1 ? 2 : 0;
					// The second leg gets a fresh 3 seconds. Resetting to 0 on finish makes the
					// next frame pick a standing spot straight away.
					e.t2 = e.exit == 0 ? 0 : 3;
					// Once the exit ends he may be standing in a wall. He is pushed to the nearest
					// free spot before normal walking begins.
					if (e.exit == 0 && CircleBlocked(e.pos, e.r, true, false)) e.pos = ClosestFree(e.pos, e.r);
				}
			} else if (e.t2 <= 0 || (e.target - e.pos).magnitude < 0.4f) {
				e.target = HutSide(e, PickPosition(e, 4.5f, 8.5f));
				e.t2 = rng.Range(0.7f, 1.2f);
			}

			var toP = Torso(player) - Torso(e);
			var d = toP.normalized;
			switch (e.state) {
			case 0: // pressing forward
				if (e.exit == 0) Walk(e, e.target, e.def.speed * (1 + 0.12f * rage), dt);
				if (e.t <= 0 && SeesPlayer(e)) StartTelegraph(e, 0.50f, 1, false);
				break;
			case 1: // one shotgun shell
				if (e.t <= 0) {
					e.telegraph = false;
					EnemyFire(e, d, 5 + rage, 34f, 8.5f, false);
					e.counter++;
					// Badly hurt, he fires a second load after every other shot.
					if (rage == 2 && e.counter % 2 == 1) { e.state = 2; e.t = 0.32f; }
					else { e.state = 0; e.t = 1.5f - 0.25f * rage; }
				}
				break;
			default: // the second load
				if (e.t <= 0) { EnemyFire(e, d, 6, 40f, 8.5f, false); e.state = 0; e.t = 1.3f; }
				break;
			}

			// Every tenth of his health lost drops coins, and every third drop a supply too.
			int spill = (int)((1f - hp) * 10);
			// Catches up one coin drop per lost tenth, so a single big hit that takes him from
			// 100% to 65% health spills three drops in one frame. e.spill never goes down, so
			// healing does not repeat a drop.
			while (e.spill < spill) {
				e.spill++;
				for (int i = 0; i < 5; i++) SpawnPickup(PickupKind.Coin, e.pos + Rot(Vector2.right, rng.Range(0f, 360f)) * rng.Range(0.3f, 1.1f), 1, true);
				if (e.spill % 3 == 0) SpawnPickup(rng.Pick(new[] { PickupKind.Heart, PickupKind.Ammo, PickupKind.Dynamite, PickupKind.Key }), e.pos + Rot(Vector2.right, rng.Range(0f, 360f)) * 0.8f, 1, true);
			}
		}

		// A closed store: a hut is shut its own way; otherwise every door is locked
		// and gets a note nailed to it.
		void ClosedShop(Room r) {
			if (huts.TryGetValue(r.id, out var hut)) { ShutHut(r, hut); return; }
			foreach (var d in r.doors) {
				// Doors are keyed by the tile index y * w + x, so each door is added to
				// lockedDoors once per tile.
				lockedDoors.Add(d.y * map.w + d.x);
				var wall = new Vector2(d.x + 0.5f, d.y + 0.5f);
				var faceDir = wall - r.Center;
				faceDir = Mathf.Abs(faceDir.x) > Mathf.Abs(faceDir.y) ? new Vector2(Mathf.Sign(faceDir.x), 0) : new Vector2(0, Mathf.Sign(faceDir.y));
				// A door close to one already chained gets no second note.
				bool chained = false;
				// Doors within sqrt(6), about 2.45 tiles, of a door that already has a note count
				// as one door. Both are still locked, but only the first gets a note.
				foreach (var c in chainedDoors) if ((c - wall).sqrMagnitude < 6) chained = true;
				if (chained) { chainedDoors.Add(wall); continue; }
				npcs.Add(new Npc { id = NewId(), kind = Interact.Chat, pos = wall + faceDir * 0.45f, r = 0.7f, sprite = "prop_closednote", name = "A note nailed to the door", talk = "CLOSED ON ACCOUNT OF A ROBBERY. Word has come down the line about a stranger who shoots up stores. No credit, no service, no exceptions. - The Management" });
				chainedDoors.Add(wall);
			}
		}

		// The merchant is down: one rare piece and two more of the stolen stock drop free.
		void ShopkeeperDown(Enemy e) {
			miniBoss = null;
			AddWanted(1);
			// Items and everything else are shuffled apart, so the drop is at most one Item and
			// two others, never more than three pickups.
			var rare = robbed.FindAll(k => k.kind == PickupKind.Item);
			var coin = robbed.FindAll(k => k.kind != PickupKind.Item);
			rng.Shuffle(rare); rng.Shuffle(coin);
			var pick = new List<Pickup>();
			if (rare.Count > 0) pick.Add(rare[0]);
			for (int i = 0; i < 2 && i < coin.Count; i++) pick.Add(coin[i]);
			for (int i = 0; i < pick.Count; i++) {
				// A zero price makes the pickup free to take. age restarts for the pickup's own
				// timing.
				var k = pick[i]; k.price = 0; k.age = 0;
				// Spreads the drops in a fan 50 degrees apart below him. With three pickups the
				// angles are -50, 0 and 50, each 1.4 away from him.
				k.pos = ClosestFree(e.pos + Rot(Vector2.down, (i - (pick.Count - 1) * 0.5f) * 50f) * 1.4f, 0.3f);
				pickups.Add(k);
			}
			robbed.Clear();
			Emit(Ev.Text, e.pos + Vector2.up * 1.8f, default, 2.2f, "The store is yours.", 0xFFFFD080u);
		}

		// A lot that isn't built is a yard of posts and string.
		void StakeLot(Town.Lot lot) {
			float feet = lot.feet + 0.3f, deep = lot.deep - 1.25f;
			props.Add(new Prop { id = NewId(), kind = PropKind.Scenery, art = "front", tag = "lot:" + lot.id,
				pos = new Vector2(lot.x, feet + 0.05f), half = new Vector2(0.05f, 0.05f), blocksMove = false, blocksShots = false, destructible = false });
			// A stake at each corner.
			var marks = new[] { new Vector2(-1, 0), new Vector2(1, 0), new Vector2(-1, 1), new Vector2(1, 1) };
			foreach (var m in marks) {
				var post = Furn("n_stake", new Vector2(lot.x + m.x * (lot.hw - 0.25f), feet + 0.25f + m.y * (deep - 0.5f)), 0.08f, 0.06f, false);
				post.tag = "lotx:" + lot.id;
			}
		}

		// The building is going up: the stakes come out and its shape stands on the lot.
		void RaiseSite(Town.Lot lot, bool crew) {
			props.RemoveAll(p => p.tag == "lot:" + lot.id || p.tag == "lotx:" + lot.id);
			props.Add(new Prop { id = NewId(), kind = PropKind.Scenery, art = "front", tag = "site:" + lot.id,
				pos = new Vector2(lot.x, lot.feet + lot.deep * 0.5f), half = new Vector2(lot.hw - 0.15f, lot.deep * 0.5f), blocksMove = true, blocksShots = true, destructible = false });
			// A pile of planks at the lot's mouth, and a crew to match.
			var plank = Furn("n_lumber", new Vector2(lot.x - lot.hw + 3.6f, lot.feet - 1.7f), 0.9f, 0.22f, true);
			plank.tag = "sitex:" + lot.id;
			if (crew) SiteCrew(lot);
		}

		// A worker with a chore: one spot to work at, or a round between several.
		Npc Hand(string[] who, string job, string line, Vector2[] pts, Vector2[] face, float[] wait, bool[] load, float speed = 1.2f) {
			var ch = new Chore { id = job, line = line, pts = pts, face = face, wait = wait, load = load, speed = speed };
			// A single-point worker works in place (act), while a multi-point worker roams its
			// round. A default facing falls back to facing down.
			var n = new Npc { id = NewId(), kind = Interact.Chat, pos = pts[0], to = pts[0], r = 0.5f, sprite = who[0], name = who[1], talk = line, chore = job, roam = pts.Length > 1, face = face[0] == default ? Vector2.down : face[0], act = pts.Length == 1 };
			npcs.Add(n); ch.n = n;
			// An in-place worker's first chore timer is staggered 3 to 7 s so a crew does not move
			// in step. A worker on a round waits its first stop's time.
			ch.left = pts.Length == 1 ? 3f + rng.Range(0, 4f) : wait[0];
			chores.Add(ch);
			return n;
		}
		// The crew on a lot being raised: a sawyer, a man at the posts, one carrying
		// planks, and a second at the posts on the wide lots.
		void SiteCrew(Town.Lot lot) {
			Vector2 P(float x, float y) { return new Vector2(lot.x + x, lot.feet + y); }
			// One shared single-entry array serves every single-point worker. Hand takes it by
			// reference, so it must not be changed.
			var loaded = new[] { false };
			var saw = P(-lot.hw + 0.9f, -1.3f);
			Furn("n_sawhorse", saw + new Vector2(0.95f, 0.05f), 0.5f, 0.16f, true).tag = "sitex:" + lot.id;
			Hand(Builders[0], "saw", "Measure twice, cut once. The foreman measures once and has me cut twice.",
				new[] { saw }, new[] { Vector2.right }, new[] { 0f }, loaded);
			Hand(Builders[1], "post", "Four walls by the time you're back, mister. The roof is extra. I'm joking. Mostly.",
				new[] { P(-lot.hw * 0.5f, -0.5f) }, new[] { Vector2.up }, new[] { 0f }, loaded);
			Hand(Builders[2], "plank", "Pine, hauled all the way from Flagstaff. Costs more than I do, so I carry it careful.",
				new[] { P(-lot.hw + 5.1f, -1.75f), P(0, -0.55f) }, new[] { Vector2.left, Vector2.up }, new[] { 1.4f, 1.3f }, new[] { false, true });
			if (lot.hw >= 4.6f)
				Hand(Builders[3], "post", "The sheriff pays by the day, so we build by the day. Don't tell him it's a joke.",
					new[] { P(lot.hw * 0.22f, -0.5f) }, new[] { Vector2.up }, new[] { 0f }, loaded);
		}
		// A building being enlarged: a scaffold beside it, a man at the wall and a sawyer.
		void GrowSite(Town.Lot lot) {
			// The gunsmith and church always grow to the east. Other lots grow toward the street's
			// middle, with x = 80 as the split.
			var side = lot.id == "gunsmith" || lot.id == "church" ? 1f : lot.x < 80 ? 1f : -1f;
			var spot = new Vector2(lot.x + side * (lot.hw + 0.95f), lot.feet + (lot.id == "gunsmith" ? 4.6f : 1.3f));
			Furn("n_scaffold", spot, 0.85f, 0.2f, true).tag = "sitex:" + lot.id;
			var loaded = new[] { false };
			Hand(Builders[4], "post", "New shelves and a back room, and your dollars paying for every nail. Mind the wet paint. There's no paint yet, but mind it.",
				new[] { spot + new Vector2(-0.15f, -0.5f) }, new[] { Vector2.up }, new[] { 0f }, loaded);
			var saw = spot + new Vector2(-0.75f, -1.6f);
			Furn("n_sawhorse", saw + new Vector2(0.95f, 0.05f), 0.5f, 0.16f, true).tag = "sitex:" + lot.id;
			Hand(Builders[5], "saw", "A house is never finished. That's not philosophy, that's how I eat.",
				new[] { saw }, new[] { Vector2.right }, new[] { 0f }, loaded);
		}
		public void TownWorkStarted() {
			if (!run.town || Town.Work == null) return;
			foreach (var lot in Town.Lots) {
				// A lot that already shows site props is skipped, so calling this again does not
				// add a second set of props or crew.
				if (props.Exists(p => p.tag == "sitex:" + lot.id || p.tag == "site:" + lot.id)) continue;
				if (Town.Raising(lot.id)) RaiseSite(lot, true);
				else if (Town.Growing(lot.id)) GrowSite(lot);
			}
		}
		// What was bought in town is handed over as the trail starts.
		void ApplyTown() {
			if (run.tutorial) return;
			var p = player;
			run.bounty = Town.Accepted;
			foreach (var s in Town.Bought) run.services.Add(s);
			var have = run.services;
			// Starting gear is rolled from a generator seeded from the run seed, so the same seed
			// always gives the same gear. The main generator is put back afterwards so later rolls
			// are not shifted.
			var rng = this.rng; this.rng = new Rng(run.seed ^ 0x70A7ul);
			if (have.Contains("st_keys")) p.keys += 2;
			if (have.Contains("st_powder")) p.dynamite += 4;
			// Armor from this purchase never goes above 4.
			if (have.Contains("d_laud")) p.armor = Mathf.Min(4, p.armor + 1);
			if (have.Contains("b_loan")) p.gold += 50;
			if (have.Contains("b_credit")) p.gold += 120;
			if (have.Contains("b_draft")) p.gold += 200;
			if (have.Contains("s_hired")) StartWeapon(Rarity.Rare);
			if (have.Contains("g_rack")) StartWeapon(Rarity.Epic);
			if (have.Contains("st_rare")) StartItem(Rarity.Rare);
			if (have.Contains("h_mustang")) {
				var us = Content.Utilities.FindAll(StarterUtility);
				if (us.Count > 0) { p.utility = this.rng.Pick(us); p.utilCharge = p.utility.rooms; run.seen.Add(p.utility.id); }
			}
			if (have.Contains("h_appa")) { StartWeapon(Rarity.Rare); StartItem(Rarity.Rare); }
			if (have.Contains("h_thor")) { StartWeapon(Rarity.Epic); StartItem(Rarity.Epic); }
			this.rng = rng;
			// Start at full health, after whatever was bought has raised the maximum.
			p.hp = 99; Recalc(); p.hp = p.maxHp;
		}

		// A town room is either the street or the inside of a building.
		void PopulateTown(Room r) {
			if (r.interior == null) PopulateStreet(r);
			else PopulateInside(r);
		}

		// A piece of scenery that is neither placed by the prop rules nor breakable.
		Prop Furn(string art, Vector2 at, float hx, float hy, bool block = true, int variant = 0) {
			// A NaN position means the anchor building isn't built. An unadded Prop is returned so
			// callers can set tag or variant without checking.
			if (IsNowhere(at)) return new Prop();
			var p = new Prop { id = NewId(), kind = PropKind.Scenery, art = art, pos = at, half = new Vector2(hx, hy), blocksMove = block, blocksShots = block, destructible = false, variant = variant };
			props.Add(p);
			return p;
		}

		// One of the town's standing pieces: it can't be broken, and a table is only scenery here.
		Prop TownPiece(string kind, Vector2 at) {
			if (IsNowhere(at)) return new Prop();
			var p = AddProp(kind, at);
			p.destructible = false;
			if (p.kind == PropKind.Table) p.kind = PropKind.Scenery;
			return p;
		}

		static bool IsNowhere(Vector2 v) { return float.IsNaN(v.x) || float.IsNaN(v.y); }

		// The room a block's front opens into, and where that door stands in it.
		Room Inside(string id) { return map.rooms.Find(q => q.interior == id); }
		static Vector2 InsideDoor(Room r) { return new Vector2(r.rect.xMin + r.rect.width * 0.5f, r.rect.yMin + 0.9f); }

		Npc Owner(string id, Vector2 at) {
			var b = Town.Get(id);
			var n = new Npc { id = NewId(), kind = Interact.Town, pos = at, r = 0.5f, sprite = b.ownerSprite, name = b.owner, talk = b.id, index = Town.Buildings.IndexOf(b) };
			npcs.Add(n); return n;
		}
		Npc Folk(string sprite, string name, string line, Vector2 at, Vector2 face = default, bool seated = false) {
			var n = new Npc { id = NewId(), kind = Interact.Chat, pos = at, r = 0.5f, sprite = sprite, name = name, talk = line, face = face == default ? Vector2.down : face, seated = seated };
			// Unlike Furn, the Npc is built before the check, so a caller's .chore assignment
			// still lands on an unadded object.
			if (IsNowhere(at)) return n;
			npcs.Add(n); return n;
		}

		// --- The outdoor block ------------------------------------------------
		void PopulateStreet(Room r) {
			Town.Lot Lt(string id) { return Town.LotOf(id); }
			// Positions next to a building named by id; nowhere when it isn't built.
			bool Up(string id) { return Town.IsBuilt(id); }
			Vector2 At(string id, float dx, float dy) { var k = Lt(id); return Up(id) ? RoadAt(k.x + dx, k.feet + dy) : Nowhere; }
			Vector2 West(string id, float dx, float dy) { var k = Lt(id); return Up(id) ? RoadAt(k.x - k.hw + dx, k.feet + dy) : Nowhere; }
			Vector2 East(string id, float dx, float dy) { var k = Lt(id); return Up(id) ? RoadAt(k.x + k.hw + dx, k.feet + dy) : Nowhere; }

			// The whole street counts as seen and cleared.
			foreach (var z in map.rooms) { z.visited = true; z.discovered = true; z.cleared = true; }

			// Each built lot gets its front and a door in and out; the others show
			// their building work.
			foreach (var lot in Town.Lots) {
				var b = Town.Get(lot.id);
				if (!Town.IsBuilt(lot.id)) {
					// An unbuilt lot that is being raised gets its shape without a crew here.
					// Crews are added later in the street setup, after DealChores.
					if (Town.Raising(lot.id)) RaiseSite(lot, false); else StakeLot(lot);
					continue;
				}
				props.Add(new Prop { id = NewId(), kind = PropKind.Scenery, art = "front", tag = "front:" + b.id,
					pos = new Vector2(lot.x, lot.feet + lot.deep * 0.5f), half = new Vector2(lot.hw - 0.15f, lot.deep * 0.5f), blocksMove = true, blocksShots = true, destructible = false });
				// A door in front of the building leads inside, and one inside leads back out.
				var inside = Inside(lot.id);
				npcs.Add(new Npc { id = NewId(), kind = Interact.Door, pos = new Vector2(lot.x, lot.feet - 0.3f),
					r = 0.5f, sprite = "", name = b.name, talk = lot.id, to = InsideDoor(inside), index = 0 });
				npcs.Add(new Npc { id = NewId(), kind = Interact.Door, pos = new Vector2(inside.rect.xMin + inside.rect.width * 0.5f, inside.rect.yMin - 0.35f),
					r = 0.5f, sprite = "", name = b.name, talk = lot.id, to = new Vector2(lot.x, lot.feet - 1.5f), index = 1 });
			}

			// Unseeded, so horse coats differ from one visit to the next regardless of the run
			// seed.
			var st = new System.Random();
			// The town's horse coats, in a shuffled order.
			var coats = new List<string> { "black", "white", "chestnut", "palomino", "pinto", "dapple" };
			// A Fisher-Yates shuffle of the coat list. i counts down to 1 and j is picked from 0
			// to i.
			for (int i = coats.Count - 1; i > 0; i--) {
				int j = st.Next(i + 1);
				var swap = coats[i]; coats[i] = coats[j]; coats[j] = swap;
			}
			int coat = 0;
			// The lambda captures coat, so every horse after this one, wherever it is created,
			// takes the next coat in order.
			Horse_ = (pos, look) => TownHorse(pos, look, coats, ref coat);
			Furn("trailsign", RoadAt(77.1f, 3.4f), 0.3f, 0.14f, true).tag = "trailsign";
			TownPiece("cowskull", RoadAt(76f, 2.6f));
			TownPiece("lanternpost", RoadAt(75.4f, 8.2f)).variant = 0;
			TownPiece("lanternpost", RoadAt(84.6f, 8.2f)).variant = 0;
			// Every other rider in town roams the street.
			var riders = TownRiders();
			// Only even indices place a rider, so riders sit at points 3, 17, 31 and so on and are
			// staggered in their waits.
			for (int i = 0; i < riders.Count; i += 2) {
				var h = riders[i];
				var p = RoamPoint(i * 7 + 3);
				npcs.Add(new Npc { id = NewId(), kind = Interact.Hero, pos = p, to = p, r = 0.5f, sprite = "CH:" + h.sprite, name = h.name, talk = h.id, roam = true, waitT = 1 + i });
			}
			// The stable end: a haystack, hay bales, a trough and a horse.
			TownPiece("haystack", West("stable", -2.9f, 1.6f));
			TownPiece("hay", West("stable", 0.5f, -1.4f));
			TownPiece("hay", West("stable", 1.4f, -1.9f));
			TownPiece("trough", At("stable", 4.9f, -1.0f));
			var mount = At("stable", 3.2f, -1.2f);
			StableHorse(mount.x, mount.y, 1f, coats, ref coat);
			// The sheriff's ground: a horse tied by, and a board by the door.
			var tied = At("sheriff", 2.9f, -1.6f);
			Hitched(tied, -1);
			TownPiece("wantedboard", East("sheriff", 0.8f, -0.6f));
			Folk("CH:TV01", "Eli Dewey", "Deputy Dewey. Pa says the trail eats men. I say it ain't met the right man yet. Pa says that's what the last one said.", At("sheriff", -2.5f, -0.9f));
			// The merchant's ground: a wagon, crates, feed sacks and a bench.
			TownPiece("wagon", West("store", -2.1f, -1.1f));
			TownPiece("cratestack", West("store", -2.9f, 1.4f));
			TownPiece("crate", West("store", -0.5f, -2.4f));
			Furn("feedsacks", West("store", -4.2f, -2.5f), 0.48f, 0.3f);
			TownPiece("bench", At("store", 3.1f, -0.9f));
			Folk("CH:TV19", "Abner Pruitt", "Forty years I panned that creek. Found enough gold to fill a tooth. Not my tooth, either.", At("store", 3.1f, -0.8f), Vector2.down, true).chore = "whittle";
			// The gunsmith's ground: ammunition crates and a barrel.
			TownPiece("ammocrate", East("gunsmith", 0.8f, 0.8f));
			TownPiece("ammocrate", East("gunsmith", 0.8f, 2.1f));
			TownPiece("barrel", East("gunsmith", 1.8f, 1.3f));
			// The saloon: a horse at the rail, a trough and a row of barrels.
			var tied2 = At("saloon", 3.6f, -1.5f);
			Hitched(tied2, -1);
			TownPiece("trough", West("saloon", 0.9f, -2.2f));
			TownPiece("barrelrow", West("saloon", -2.7f, 1.4f));
			Folk("CH:TV21", "Fergus Clancy", "The Lucky Dollar is named for the only dollar anybody ever won in there. Wanda keeps it in a frame over the bar.", At("saloon", -3.2f, -0.8f), Vector2.right).chore = "swig";
			// Lamps at the bank; a waiting bench and a woodpile at the doctor's.
			TownPiece("lanternpost", At("bank", -2.6f, -0.6f)).variant = 0;
			TownPiece("lanternpost", At("bank", 2.6f, -0.6f)).variant = 0;
			TownPiece("bench", At("doctor", 2.6f, -0.8f));
			TownPiece("woodpile", West("doctor", -2.7f, 1.2f));
			Folk("CH:TV02", "Amos Tibbet", "Third week I've sat here. The doctor says it's nothing. My wife says it's the chair I'm after.", At("doctor", 2.6f, -0.7f), Vector2.down, true).chore = "read";
			// The well yard behind the sheriff's lot.
			var yard = Square;
			TownPiece("well", yard);
			TownPiece("trough", yard + new Vector2(-2.6f, -1.6f));
			TownPiece("watertower", yard + new Vector2(4.4f, 3.6f));
			Folk("CH:TV04", "Tom McGowan", "Best water in the county, this well. Only water in the county, but still.", yard + new Vector2(-1.6f, 0.6f), Vector2.right).chore = "smoke";
			// Lamps by the church.
			TownPiece("lanternpost", At("church", -3.4f, -0.8f)).variant = 0;
			TownPiece("lanternpost", At("church", 3.4f, -0.8f)).variant = 0;
			// A fenced graveyard south of the doctor's: three rows of five graves.
			var yardY = Lt("doctor").feet + Lt("doctor").tall + 1.2f;
			var yardW = Lt("doctor").x - 8.2f;
			// One fence piece per unit across about eleven tiles. It is placed even if the
			// doctor's lot is unbuilt, since Lt does not check.
			for (float x = yardW - 0.8f; x < yardW + 10f; x++) TownPiece("fence", RoadAt(x, yardY));
			int gy = 0;
			foreach (var rowZ in new[] { 1.5f, 3.4f, 5.3f })
				foreach (var colz in new[] { 0f, 2f, 4f, 6f, 8f }) TownPiece(gy++ % 3 == 1 ? "tombstone" : "gravecross", RoadAt(yardW + colz + gy % 2 * 0.3f, yardY + rowZ));
			// A few more graves beside the church.
			foreach (var ax in new[] { 6.6f, 8.6f, 10.6f }) TownPiece("gravecross", At("church", ax, 3.4f));
			TownPiece("tombstone", At("church", 12.6f, 3.4f));
			PopulateEdges();
			DealChores();
			// Building work under way gets its crew.
			foreach (var lot in Town.Lots) {
				if (Town.Raising(lot.id)) SiteCrew(lot);
				else if (Town.Growing(lot.id) && Town.IsBuilt(lot.id)) GrowSite(lot);
			}
			TownLife();
			Litter();
		}
		// A horse tied to one of the block's hitching posts.
		void Hitched(Vector2 at, float look) {
			if (IsNowhere(at)) return;
			TownPiece("hitch", at);
			Horse_(new Vector2(at.x, at.y - 0.12f + 0.04f), look);
		}

		// Open ground behind the sheriff's lot.
		static Vector2 Square { get { var k = Town.LotOf("sheriff"); return new Vector2(k.x - 1, k.feet + k.tall + 5); } }

		// A rail fence around a rectangle, one piece per tile.
		void RailPen(float x0, float y0, float x1, float y1) {
			// Rails sit at tile centers, from x0 + 0.5 until they pass x1, so a 4-wide pen gets
			// four rails along each side.
			for (float x = x0 + 0.5f; x < x1; x++) {
				Furn("railh", new Vector2(x, y0), 0.5f, 0.1f);
				Furn("railh", new Vector2(x, y1), 0.5f, 0.1f);
			}
			for (float y = y0 + 0.5f; y < y1; y++) {
				Furn("railv", new Vector2(x0, y), 0.1f, 0.5f);
				Furn("railv", new Vector2(x1, y), 0.1f, 0.5f);
			}
		}
		// Animals spread over a pen, each kept inside its area.
		void Beasts(string sprite, int count, Rect area, int kinds = 1) {
			for (int i = 0; i < count; i++) {
				// Golden-ratio-like steps spread the animals across the pen without random
				// numbers, so the layout is the same each time.
				var at = new Vector2(Mathf.Lerp(area.xMin, area.xMax, (i * 0.618f + 0.13f) % 1f),
					Mathf.Lerp(area.yMin, area.yMax, (i * 0.377f + 0.2f) % 1f));
				var n = new Npc { id = NewId(), kind = Interact.None, pos = at, to = at, r = 0.4f, sprite = kinds > 1 ? sprite + (i % kinds) : sprite,
					used = true, face = new Vector2(i % 2 == 0 ? 1 : -1, 0), waitT = 1 + i * 1.3f };
				npcs.Add(n);
				penned.Add(new Pen { n = n, area = area });
			}
		}
	}
}
