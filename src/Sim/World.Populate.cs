/*
 * Fills generated rooms with content and scatters the town's junk. Populate is the entry point: it
 * sends the town, the final level and vaults to their own paths, then branches on the room type to
 * stock shops, dress combat rooms and lay out secret rewards, and finally passes the prop count
 * taken before dressing to ValidateRoom. Partitions and DigPit both change the shared map or pit
 * set, then use the Reach flood fill before and after each change to undo any change that cuts
 * floor off. Litter draws from its own fixed-seed generator and places every piece through one
 * filter, Put. The remaining methods add extra shop wares and fire golden or fragment bullets
 * through GunBullet and FireBullet.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rogue.Sim
{
  public partial class World
  {
    /// <summary>
    /// Adds one extra priced item to a shop room. The guard lets it run only once per room, only
    /// when the player's stats have tophat set, and never in a robbed shop or in the tutorial.
    /// </summary>
    private void GoodCustomer(Room r)
    {
      if (r.type != RoomType.Shop || r.shopBonus || !player.st.tophat || run.shopRobbed || run.tutorial)
      {
        return;
      }
      // The flag is set before anything is placed, so any later call for this room returns at the
      // guard.
      r.shopBonus = true;
      // Finds the rightmost live, priced item pickup in this room and counts such pickups in n;
      // right starts at the room centre, so it is never left of the centre.
      float right = r.Center.x;
      int n = 0;
      foreach (Pickup k in pickups)
      {
        if (!k.dead && k.price > 0 && k.kind == PickupKind.Item && map.RoomAt(k.pos) == r.id)
        {
          right = Mathf.Max(right, k.pos.x);
          n++;
        }
      }
      // Uses the same rarity bump as the first item slot on the shop shelf, and records the id in
      // run.seen like the shelf items.
      ItemRef it = RandomItem(RollRarity(1, false), true);
      run.seen.Add(it.id);
      // The new ware goes 2.9 to the right of the rightmost item, which matches the item spacing
      // on the shelf. With items at x=20 and 22.9 it lands at 25.8; in a room with no items it
      // goes to the centre.
      Vector2 p = new Vector2(n == 0 ? r.Center.x : right + 2.9f, r.Center.y + 0.3f);
      // Because && binds tighter than ||, this falls back when the spot is outside the room by the
      // 0.5 margin, or when the room has a hut and a point half a tile to the right is not under
      // its roof. The fallback is the nearest free spot to a point just below the centre.
      if (!r.Contains(p, 0.5f) || huts.TryGetValue(r.id, out RectInt t) && !UnderRoof(t, p + Vector2.right * 0.5f))
      {
        p = ClosestFree(new Vector2(r.Center.x, r.Center.y - 1f), 0.35f);
      }
      // An age of 99 matches the shelf stock placed in Populate.
      pickups.Add(new Pickup { id = NewId(), kind = PickupKind.Item, itemKind = it.kind, itemId = it.id, price = ItemPrice(it.rarity), pos = p, age = 99f });
      Emit(Ev.Text, p + Vector2.up * 1.4f, default, 1.8f, "For a good customer", 0xFFFFE0A0u);
    }

    // The reroll is once per room: the ware is swapped for a fresh roll at its own rarity's price.
    private void SwapWare(Pickup k, Room r)
    {
      r.rerollUsed = true;
      // The new rarity is rolled fresh with the same bump as the bonus ware, so it does not depend
      // on the old ware's rarity.
      ItemRef it = RandomItem(RollRarity(1, false), true);
      run.seen.Add(it.id);
      k.itemKind = it.kind;
      k.itemId = it.id;
      k.price = ItemPrice(it.rarity);
      Emit(Ev.Buy, k.pos, default);
      Emit(Ev.Text, k.pos + Vector2.up * 1.4f, default, 1.4f, "Something else, then.", 0xFFFFE0A0u);
    }

    /// The pocket mirror: each gun fires a golden shot at a random heading.
    private void MirrorVolley()
    {
      Player p = player;
      foreach (WeaponInst w in p.weapons)
      {
        // Hand-to-hand weapons do not join the volley.
        if (!w.def.HandToHand)
        {
          // Damage is the weapon's base damage times the player's dmg stat times the forge factor,
          // the same formula FanTheHammer uses. The heading is uniform over 0 to 360 degrees and
          // ignores the aim.
          GunBullet(w.def, Torso(p), Rot(Vector2.right, rng.Range(0f, 360f)), w.def.damage * p.st.dmg * w.forge).golden = true;
        }
      }
      Emit(Ev.Blocked, p.pos, default(Vector2), 0f, "Pocket Mirror!");
    }

    /// <summary>
    /// Fires up to three golden homing shots from the held weapon, each at a different enemy,
    /// picked nearest-first.
    /// </summary>
    private void FanTheHammer()
    {
      Player p = player;
      WeaponInst w = p.W;
      // Each target is added to marked after it is chosen, so a later pass skips it and no enemy
      // is shot twice.
      HashSet<Enemy> marked = new HashSet<Enemy>();
      for (int i = 0; i < 3; i++)
      {
        Enemy best = null;
        // 1e9 is a sentinel squared distance that any real enemy beats.
        float bd = 1e9f;
        foreach (Enemy e in enemies)
        {
          // An enemy qualifies only if it is alive, has finished spawning, is not hidden and is in
          // the current room.
          if (!e.dead && e.spawnT <= 0f && !e.hidden && e.room == curRoom && !marked.Contains(e))
          {
            float d = (e.pos - p.pos).sqrMagnitude;
            if (d < bd)
            {
              bd = d;
              best = e;
            }
          }
        }
        // If fewer than three enemies qualify, the loop stops early. With none, no bullet is fired
        // and no event is sent.
        if (best == null)
        {
          break;
        }
        marked.Add(best);
        // The muzzle sits 0.4 along the aim from the torso. The shot direction is the raw offset
        // to the target's torso.
        Vector2 from = Torso(p) + p.aim * 0.4f;
        Bullet b = GunBullet(w.def, from, Torso(best, best.def.scale) - from, w.def.damage * p.st.dmg * w.forge);
        b.homing = true;
        b.turn = 40f;
        // These shots pass through walls, never bounce and live at least 1.6, so they can reach a
        // target behind cover.
        b.throughWalls = true;
        b.golden = true;
        b.life = Mathf.Max(b.life, 1.6f);
        b.bounce = 0;
      }
      // A single Shot event carries the number of shots fired.
      if (marked.Count > 0)
      {
        Emit(Ev.Shot, Torso(p) + p.aim * 0.55f, p.aim, marked.Count, w.def.id, 0xFFFFD040u);
      }
    }

    /// <summary>
    /// Splits bullet b, which has hit enemy e, into three homing fragments that carry its effects.
    /// </summary>
    private void Splinter(Bullet b, Enemy e)
    {
      // seen starts with e, so no fragment chooses the struck enemy as its target.
      System.Collections.Generic.HashSet<Enemy> seen = new System.Collections.Generic.HashSet<Enemy> { e };
      // A bullet that has almost stopped (speed at or below 0.1) has no usable direction, so the
      // fan falls back to pointing right.
      Vector2 heading = b.vel.sqrMagnitude > 0.01f ? b.vel.normalized : Vector2.right;
      for (int i = 0; i < 3; i++)
      {
        // Each fragment aims at the nearest other enemy within 9 that no earlier fragment has
        // claimed.
        Enemy other = NearestEnemy(b.pos, 9f, e, seen);
        // With no target, the fragments fan at -40, 0 and +40 degrees around the heading for i =
        // 0, 1 and 2.
        Vector2 dir = other != null ? (Torso(other, other.def.scale) - b.pos).normalized : Rot(heading, (i - 1) * 40f);
        if (other != null)
        {
          seen.Add(other);
        }
        // Fragment speed is 90% of the parent's but at least 13, and damage is a third. A parent
        // at speed 20 with damage 30 gives fragments at 18 with damage 9.9.
        Bullet s = FireBullet(b.pos, dir, Mathf.Max(13f, b.vel.magnitude * 0.9f), b.dmg * 0.33f, false, 0.9f);
        s.frag = true;
        s.proj = "frag";
        s.r = 0.09f;
        s.wdef = b.wdef;
        s.wid = b.wid;
        s.start = b.pos;
        s.poison = b.poison;
        s.burns = b.burns;
        s.stun = b.stun;
        s.crit = b.crit;
        s.knock = b.knock * 0.5f;
        s.golden = b.golden;
        s.homing = true;
        s.turn = 9f;
        // Each fragment's hit set also starts with e, the same exclusion that seen applies to
        // targeting.
        s.hit = new System.Collections.Generic.HashSet<Enemy> { e };
      }
    }

    /// Scatters junk around the stock town from a fixed seed: beside each lot, along the road's
    /// shoulders, and across the street - never in houses, doorways, pens, walks or bays.
    private void Litter()
    {
      // A fixed seed gives the same layout every time, apart from the game rng. Each draw, even on
      // a failed try, moves the sequence, so reordering any draw below changes the whole layout.
      System.Random rnd = new System.Random(1890);
      System.Collections.Generic.List<Town.Lot> lots = Town.Lots;
      Town.Lot church = Town.LotOf("church");
      Town.Lot bank = Town.LotOf("doctor");
      // A no-litter rectangle beside the lot returned for "doctor". It spans from 9.4 left of the
      // lot's x to 2 right of it, and from 0.6 above the lot's top to 7.6 above it.
      Rect yard = new Rect(bank.x - 9.4f, bank.feet + bank.tall + 0.6f, 11.4f, 7f);
      Rect[] pens = { new Rect(42f, 9.5f, 14f, 9f), new Rect(42.5f, 31f, 9f, 6f), new Rect(104f, 19f, 12f, 7f), new Rect(101.5f, 61f, 8f, 5.5f) };
      RectInt st = Town.Street;
      // R returns a uniform float from a toward v.
      float R(float a, float v) => a + (float)rnd.NextDouble() * (v - a);
      // A lot covers hw (plus the pad) on each side of its x, and from its feet up to feet+tall.
      // Homes use a fixed half-width of 2.75 and a height of 5.6.
      bool InHouse(Vector2 p, float pad)
      {
        foreach (Town.Lot l in lots)
        {
          if (Mathf.Abs(p.x - l.x) < l.hw + pad && p.y > l.feet - pad && p.y < l.feet + l.tall + pad)
          {
            return true;
          }
        }
        foreach (Vector3 h in Town.Homes)
        {
          if (Mathf.Abs(p.x - h.x) < 2.75f + pad && p.y > h.y - pad && p.y < h.y + 5.6f + pad)
          {
            return true;
          }
        }
        return false;
      }
      // The doorway strip is 1.6 either side of the lot's x, from 3.8 below its feet to 0.3 above
      // them.
      bool DoorWay(Vector2 p)
      {
        foreach (Town.Lot l in lots)
        {
          if (Mathf.Abs(p.x - l.x) < 1.6f && p.y < l.feet + 0.3f && p.y > l.feet - 3.8f)
          {
            return true;
          }
        }
        return false;
      }
      // Below the church's feet, the road follows RoadX with a half-width of 2.3. The fixed band
      // at y=5.2, the lines at x=60.4 and x=99.6, and a radius of 4 around TrailHead (16 squared)
      // also count as road.
      bool OnRoad(Vector2 p, float pad)
      {
        if (p.y < church.feet && Mathf.Abs(p.x - Town.RoadX(p.y)) < 2.3f + pad)
        {
          return true;
        }
        return Mathf.Abs(p.y - 5.2f) < 1.4f + pad || Mathf.Abs(p.x - 60.4f) < 1f + pad || Mathf.Abs(p.x - 99.6f) < 1f + pad || (p - Town.TrailHead).sqrMagnitude < 16f;
      }
      // Props tagged front: or home: are ignored here. Any other prop blocks by an inflated box
      // test, and NPCs block within rad+0.9.
      bool Crowded(Vector2 p, float rad)
      {
        foreach (Prop o in props)
        {
          if (o.tag != null && (o.tag.StartsWith("front:") || o.tag.StartsWith("home:")))
          {
            continue;
          }
          if (Mathf.Abs(p.x - o.pos.x) < rad + o.half.x + 0.25f && Mathf.Abs(p.y - o.pos.y) < rad + o.half.y + 0.35f)
          {
            return true;
          }
        }
        foreach (Npc n in npcs)
        {
          if ((n.pos - p).sqrMagnitude < (rad + 0.9f) * (rad + 0.9f))
          {
            return true;
          }
        }
        return false;
      }
      // Runs the cheap checks first and places the piece only if every check passes. The return
      // value lets callers count successes only.
      bool Put(string art, Vector2 p)
      {
        bool lit = art.StartsWith("lit_");
        // "lit_" art gets a fixed small size. It skips the doorway, road, pen, walk and bay
        // checks, but the street bounds, floor, house, yard and crowding checks still apply to it.
        var size = lit ? (half: 0.3f, rad: 0.15f, edge: false) : JunkSize(art);
        // Keeps every piece at least 1.5 inside the street rectangle.
        if (p.x < st.xMin + 1.5f || p.x > st.xMax - 1.5f || p.y < st.yMin + 1.5f || p.y > st.yMax - 1.5f)
        {
          return false;
        }
        if (map.Get(Mathf.FloorToInt(p.x), Mathf.FloorToInt(p.y)) != Tile.Floor)
        {
          return false;
        }
        if (InHouse(p, size.half + 0.1f) || yard.Contains(p))
        {
          return false;
        }
        if (!lit)
        {
          // Pieces flagged edge keep the road clear by their full half-extent; the others use a
          // fixed 0.1.
          if (DoorWay(p) || OnRoad(p, size.edge ? size.half : 0.1f))
          {
            return false;
          }
          foreach (Rect q in pens)
          {
            if (q.Contains(p))
            {
              return false;
            }
          }
          foreach (Rect q in lifeWalks)
          {
            if (q.Contains(p))
            {
              return false;
            }
          }
          // Each bay blocks 1.5 plus the half-extent to either side, from 2.6 below its point to
          // 4.4 above it.
          foreach (Vector2 b in lifeBays)
          {
            if (Mathf.Abs(p.x - b.x) < 1.5f + size.half && p.y > b.y - 2.6f && p.y < b.y + 4.4f)
            {
              return false;
            }
          }
        }
        if (Crowded(p, lit ? 0.1f : size.half))
        {
          return false;
        }
        Furn(art, p, size.half, size.rad, size.edge);
        return true;
      }
      foreach (Town.Lot l in lots)
      {
        string[] list = LotJunk[l.id];
        // Twelve pieces for the bank and church lots, twenty for the others, with at most eight
        // tries per wanted piece (160 for twenty). A lot with no room ends short rather than
        // looping forever.
        int want = l.id == "bank" || l.id == "church" ? 12 : 20;
        for (int i = 0, tries = 0; i < want && tries < want * 8; tries++)
        {
          // One draw in four comes from the shared AnyJunk list instead of the lot's own list.
          string art = rnd.Next(4) == 0 ? AnyJunk[rnd.Next(AnyJunk.Length)] : list[rnd.Next(list.Length)];
          bool lit = art.StartsWith("lit_");
          int z = rnd.Next(10);
          Vector2 p;
          float sd = rnd.Next(2) == 0 ? -1 : 1;
          // Six draws in ten place the piece in front of the lot, just below its feet. The rest go
          // beside it, up its height. "lit_" art may stand further out in both cases.
          if (z < 6)
          {
            p = new Vector2(l.x + sd * R(1.9f, l.hw + 1.6f), l.feet - (lit ? R(0.3f, 2.4f) : R(0.3f, 0.9f)));
          }
          else
          {
            p = new Vector2(l.x + sd * (l.hw + R(0.5f, lit ? 2.4f : 1.2f)), l.feet + R(-0.4f, l.tall - 1.5f));
          }
          if (Put(art, p))
          {
            i++;
          }
        }
        float side = rnd.Next(2) == 0 ? -1 : 1;
        // One trash piece per lot gets a single attempt, and a failed placement is not retried.
        Put("jk_trash", new Vector2(l.x + side * (l.hw + 0.8f), l.feet + R(1.5f, l.deep - 1f)));
      }
      // Up to 48 pieces along the road's shoulders within 400 tries. Non-"lit_" art that lands
      // within 2.2 of the centreline is thrown away before Put runs.
      for (int n = 0, tries = 0; n < 48 && tries < 400; tries++)
      {
        float y = R(7f, church.feet - 2f);
        float side = rnd.Next(2) == 0 ? -1 : 1;
        Vector2 p = new Vector2(Town.RoadX(y) + side * R(0.3f, 4f), y);
        string art = AnyJunk[rnd.Next(AnyJunk.Length)];
        if (Mathf.Abs(p.x - Town.RoadX(p.y)) < 2.2f && !art.StartsWith("lit_"))
        {
          continue;
        }
        if (Put(art, p))
        {
          n++;
        }
      }
      // Up to 80 pieces anywhere in the street, 2 inside its edges, within 700 tries.
      for (int pl = 0, tries = 0; pl < 80 && tries < 700; tries++)
      {
        Vector2 p = new Vector2(R(st.xMin + 2, st.xMax - 2), R(st.yMin + 2, st.yMax - 2));
        if (Put(AnyJunk[rnd.Next(AnyJunk.Length)], p))
        {
          pl++;
        }
      }
    }

    // One shape per junk family: footprint half-extent, a collision radius, and whether placement
    // keeps the road shoulder clear by the full footprint.
    private static (float half, float rad, bool edge) JunkSize(string art)
    {
      switch (art)
      {
        case "jk_boxes": return (0.5f, 0.3f, true);
        case "jk_boxes2": return (0.45f, 0.28f, true);
        case "jk_crate": return (0.36f, 0.24f, true);
        case "jk_barrel": return (0.38f, 0.22f, true);
        case "jk_wheel": return (0.38f, 0.2f, true);
        case "jk_trash": return (0.46f, 0.24f, true);
        case "jk_chair": return (0.3f, 0.2f, false);
        // Any art not listed gets the small, non-edge shape.
        default: return (0.22f, 0.13f, false);
      }
    }
    private void Populate(Room r)
    {
      BiomeDef biome = Biome;
      Vector2 c = r.Center;
      // The prop count before dressing is passed to ValidateRoom. The town and final paths return
      // before that call, and so do vaults.
      int tut0 = props.Count;
      if (run.town)
      {
        PopulateTown(r);
        return;
      }
      if (Final)
      {
        PopulateFinal(r);
        return;
      }
      if (r.vault)
      {
        return;
      }
      switch (r.type)
      {
        case RoomType.Start:
          if (!run.tutorial)
          {
            // The save tent goes at the nearest free spot to a point left of and above the centre,
            // except in the tutorial.
            npcs.Add(new Npc { id = NewId(), kind = Interact.SaveTent, pos = ClosestFree(c + new Vector2(-3f, 1.6f), 0.9f), r = 0.9f, sprite = "prop_tentkit" });
          }
          if (biome.biome == Rogue.Sim.Biome.City)
          {
            LayRailway(r);
          }
          DecorEdges(r, 3);
          break;
        case RoomType.Combat:
          if (biome.biome == Rogue.Sim.Biome.City)
          {
            LayRailway(r);
          }
          // Taken again after the railway, so only the props added below count toward the per-cell
          // quota.
          tut0 = props.Count;
          if (!run.tutorial && (biome.biome == Rogue.Sim.Biome.Town || biome.biome == Rogue.Sim.Biome.Plantation || biome.biome == Rogue.Sim.Biome.City || biome.biome == Rogue.Sim.Biome.Fort || biome.biome == Rogue.Sim.Biome.Mine))
          {
            Partitions(r);
          }
          // roomTheme is shared state. It is null when the biome has no themes, and then edge
          // decor comes from the biome.
          roomTheme = Themes.TryGetValue(biome.biome, out Theme[] list) ? rng.Pick(list) : null;
          for (int i = 0; i < r.cells.Count; i++)
          {
            // Room cells are 20 by 16 tiles, so this passes each cell's centre; cell (1,0) gives
            // (30,8). The first cell is flagged.
            DressCell(r, new Vector2(r.cells[i].x * 20 + 10f, r.cells[i].y * 16 + 8f), i == 0);
          }
          // Dressing never gates the room: a tight room simply runs with what it has.
          for (int t = 0; props.Count - tut0 < 3 * r.cells.Count && t < 150; t++)
          {
            // Tops up cover until there are three new props per cell, so a two-cell room wants
            // six, giving up after 150 attempts.
            TryProp(r, rng.Pick(biome.cover), RandomFloorIn(r, 2f), 1.8f, true);
          }
          PlaceHazards(r, rng.Range(0, 1 + r.cells.Count));
          DecorRun(r, roomTheme != null ? roomTheme.edge : biome.decor, rng.Range(1, 3) * r.cells.Count);
          break;
        case RoomType.Treasure:
          SpawnChest(c, RollRarity(1, true));
          DecorEdges(r, 2);
          if (r.doors.Count > 0 && !run.tutorial)
          {
            Gate(r, c, "lanternpost", 1);
          }
          break;
        case RoomType.Secret:
          {
            // The weights total 100, so pick 0 has a 24% chance. The tutorial always takes pick 0,
            // and pick 0 falls to the default branch.
            int pick = run.tutorial ? 0 : rng.Weighted(new[] { 24f, 16f, 16f, 16f, 14f, 14f });
            r.encounter = "secret" + pick;
            switch (pick)
            {
              default:
                // A free chest is Legendary 12% of the time and Epic otherwise, ringed by six
                // single coins at 60° steps.
                Chest chest = SpawnChest(c, rng.Chance(0.12f) ? Rarity.Legendary : Rarity.Epic);
                chest.free = true;
                for (int i = 0; i < 6; i++)
                {
                  SpawnPickup(PickupKind.Coin, c + Rot(Vector2.right, i * 60f) * 1.3f, 1);
                }
                SpawnPickup(PickupKind.Armor, c + new Vector2(-1.6f, -0.9f), 1);
                SpawnPickup(PickupKind.Heart, c + new Vector2(1.6f, -0.9f), 1);
                break;
              case 1:
                Vector2 sp = c + new Vector2(0f, 0.2f);
                for (int i = 0; i < 1; i++)
                {
                  Rarity rr2 = rng.Chance(0.33f) ? Rarity.Rare : Rarity.Epic;   // quest-grade riches: a found gun rolls rare/epic, not common
                  ItemRef u = RandomItem(rr2, false);
                  // Rerolls up to 30 times for a weapon. If none turns up, the last roll is
                  // spawned whatever its kind.
                  for (int t = 0; t < 30 && u.kind != ItemKind.Weapon; t++)
                  {
                    u = RandomItem(rr2, false);
                  }
                  SpawnItem(u, sp, false);
                }
                SpawnPickup(PickupKind.Ammo, c + new Vector2(-1.1f, -1.1f), 1);
                SpawnPickup(PickupKind.Ammo, c + new Vector2(1.1f, -1.1f), 1);
                PropIfFloor("crate", c + new Vector2(-2.6f, 1.2f));
                PropIfFloor("crate", c + new Vector2(2.6f, 1.2f));
                break;
              case 2:
                for (int i = 0; i < 4; i++)
                {
                  // Four 25-coin piles on the diagonals, eight single coins in an inner ring, and
                  // a 25% chance of a 100-coin pile at the centre.
                  SpawnPickup(PickupKind.Coin, c + Rot(Vector2.right, 45f + i * 90f) * 1.5f, 25);
                }
                for (int i = 0; i < 8; i++)
                {
                  SpawnPickup(PickupKind.Coin, c + Rot(Vector2.right, i * 45f) * 0.8f, 1);
                }
                if (rng.Chance(0.25f))
                {
                  SpawnPickup(PickupKind.Coin, c, 100);
                }
                break;
              case 3:
                // Sixty percent of the time this lays out a free supply chest with a key and
                // dynamite. Otherwise it lays out a key, dynamite and either a heart (35%) or
                // ammo.
                if (rng.Chance(0.6f))
                {
                  Chest snk = SpawnChest(c + Vector2.up * 0.6f, Rarity.Common);
                  snk.free = true;
                  snk.supply = true;
                  SpawnPickup(PickupKind.Key, c + new Vector2(-1.2f, -0.8f), 1);
                  SpawnPickup(PickupKind.Dynamite, c + new Vector2(1.2f, -0.8f), 1);
                }
                else
                {
                  bool heart = rng.Chance(0.35f);
                  SpawnPickup(PickupKind.Key, c + new Vector2(-1.3f, -0.2f), 1);
                  SpawnPickup(heart ? PickupKind.Heart : PickupKind.Ammo, c + new Vector2(0f, -0.9f), 1);
                  SpawnPickup(PickupKind.Dynamite, c + new Vector2(1.3f, -0.2f), 1);
                }
                PropIfFloor("barrel", c + new Vector2(-2.4f, 1.2f));
                PropIfFloor("barrel", c + new Vector2(2.4f, 1.2f));
                break;
              case 4:
                // The campfire is an interactable NPC placed directly, with no free-spot search.
                npcs.Add(new Npc { id = NewId(), kind = Interact.Camp, pos = c + Vector2.up * 0.2f, r = 0.5f, sprite = "prop_campfire_v0" });
                PropIfFloor("bedroll", c + new Vector2(1.7f, 0.3f));
                PropIfFloor("crate", c + new Vector2(-1.9f, 0.9f));
                SpawnItem(RandomItem(Rarity.Rare, false), c + new Vector2(0f, -1.5f), false);
                SpawnPickup(PickupKind.Heart, c + new Vector2(-1.5f, -1f), 1);
                break;
              case 5:
                // The item is Legendary 25% of the time and Epic otherwise, with four single coins
                // around it.
                SpawnItem(RandomItem(rng.Chance(0.25f) ? Rarity.Legendary : Rarity.Epic, false), c + Vector2.down * 0.3f, false);
                for (int i = 0; i < 4; i++)
                {
                  SpawnPickup(PickupKind.Coin, c + Rot(Vector2.right, 30f + i * 90f) * 1.6f, 1);
                }
                break;
            }
            break;
          }
        case RoomType.Shop:
          {
            // A hut around the counter when the room fits one; otherwise barrels dress the room.
            RectInt hut = BuildHut(r);
            if (run.shopRobbed)
            {
              // A robbed shop gets only the closed dressing: no keeper, counter or stock.
              ClosedShop(r);
            }
            else
            {
              npcs.Add(new Npc { id = NewId(), kind = Interact.Shopkeeper, pos = c + Vector2.up * 3.1f, sprite = "CH:BARKEEP", name = "Barnaby Quill" });
              AddProp("shopcounter", c + Vector2.up * 2.3f);
              // A width above 0 means BuildHut made a hut; its width is also read below to move
              // the rows.
              if (hut.width > 0)
              {
                DressHut(r, hut);
              }
              else
              {
                DecorRun(r, new[] { "shopbarrel", "shopsacks", "shopcrates" }, 3);
              }
              List<Pickup> stock = new List<Pickup>
              {
                new Pickup { kind = PickupKind.Heart, price = Scaled(15) },
                new Pickup { kind = PickupKind.Key, price = Scaled(15) },
                new Pickup { kind = PickupKind.Dynamite, price = Scaled(15) },
                new Pickup { kind = PickupKind.Ammo, price = Scaled(12) },
                new Pickup { kind = PickupKind.Armor, price = Scaled(22) },
              };
              // The key and the heart always make the shelf.
              rng.Shuffle(stock);
              // After the shuffle, the key is moved to index 0 and then the heart to index 1.
              // Taking the first cnt entries therefore always includes both, while the other
              // supplies stay in random order.
              int ki = stock.FindIndex(q => q.kind == PickupKind.Key);
              Pickup keys = stock[ki]; stock.RemoveAt(ki); stock.Insert(0, keys);
              int ki2 = stock.FindIndex(q => q.kind == PickupKind.Heart);
              Pickup heart = stock[ki2]; stock.RemoveAt(ki2); stock.Insert(1, heart);
              // Deeds widen the shelf; the first item slot rolls a better rarity than the rest.
              int cnt = Content.DeedsDone.Contains("shop1") || Content.DevMode ? 4 : 3;
              int items = Content.DeedsDone.Contains("shop2") || Content.DevMode ? 3 : 2;
              if (run.tutorial)
              {
                cnt = 4;
                items = 0;
              }
              // cnt is at most 4 of the five supplies, so GetRange stays in bounds.
              List<Pickup> shelf = stock.GetRange(0, cnt);
              for (int i = 0; i < items; i++)
              {
                // Only the first item slot gets the rarity bump of 1.
                Rarity rar = RollRarity(i == 0 ? 1 : 0, false);
                ItemRef it = RandomItem(rar, true);
                run.seen.Add(it.id);
                shelf.Add(new Pickup { kind = PickupKind.Item, itemKind = it.kind, itemId = it.id, price = ItemPrice(it.rarity) });
              }
              // Items in one centred row, supplies in another; the hut shifts both rows.
              for (int i = 0; i < shelf.Count; i++)
              {
                // Ids and ages are assigned only here, because the stock pickups were created
                // without them.
                shelf[i].id = NewId();
                shelf[i].age = 99f;
                bool isItem = shelf[i].kind == PickupKind.Item;
                // k is the number of same-kind wares before i, and n is the number of that kind in
                // all.
                int n = 0, k = 0;
                for (int j = 0; j < shelf.Count; j++)
                {
                  if ((shelf[j].kind == PickupKind.Item) == isItem)
                  {
                    if (j < i)
                    {
                      k++;
                    }
                    n++;
                  }
                }
                // Each row is centred on the room: x = c.x + (k - (n-1)/2) * spacing. Three items
                // at 2.9 sit at -2.9, 0 and +2.9; four supplies at 1.9 sit at -2.85, -0.95, 0.95
                // and 2.85. Items go above the centre and supplies below it, with both rows moved
                // when there is a hut.
                shelf[i].pos = new Vector2(c.x + (k - (n - 1) * 0.5f) * (isItem ? 2.9f : 1.9f), c.y + (isItem ? (hut.width > 0 ? 0.5f : 0.3f) : (hut.width > 0 ? -1.6f : -2.3f)));
                pickups.Add(shelf[i]);
              }
            }
            break;
          }
        case RoomType.Encounter:
          PopulateEncounter(r, c);
          break;
        case RoomType.Boss:
          if (biome.biome == Rogue.Sim.Biome.City)
          {
            LayRailway(r);
          }
          DressArena(r, c);
          if (r.doors.Count > 0)
          {
            // Boss rooms with doors get a gate with 3; treasure rooms use 1.
            Gate(r, c, Indoor ? "lanternpost" : "brandfire", 3);
          }
          break;
      }
      ValidateRoom(r, tut0);
    }

    // The wider footprint for a prop kind, or null when it has none.
    private static string Wide(string kind)
    {
      switch (kind)
      {
        case "rock": return "boulder";
        case "crate": return "cratestack";
        case "barrel": return "barrelrow";
        case "hay": return "haystack";
        case "stump": return "log";
        case "orepile": return "rockpile";
        default: return null;
      }
    }

    /// <summary>
    /// P and S are shorthand for building Piece tables; S just returns its params array.
    /// </summary>
    private static Piece P(string k, float x, float y) => new Piece(k, x, y);

    private static Piece[] S(params Piece[] p) => p;

    // Counts the floor tiles reachable from the room's centre (pits excluded), within the room's
    // cell rectangle plus a one-tile border.
    private int Reach(Room r)
    {
      // The search window is the cell rectangle grown by one tile on every side.
      RectInt cr = r.cellRect;
      int x0 = cr.xMin - 1;
      int y0 = cr.yMin - 1;
      int w = cr.width + 2;
      int h = cr.height + 2;
      bool[] seen = new bool[w * h];
      Queue<Vector2Int> open = new Queue<Vector2Int>();
      // The centre tile is seeded and counted without a floor check, so the result is always at
      // least 1.
      Vector2Int start = new Vector2Int(Mathf.FloorToInt(r.Center.x), Mathf.FloorToInt(r.Center.y));
      open.Enqueue(start);
      seen[(start.y - y0) * w + (start.x - x0)] = true;
      int count = 0;
      while (open.Count > 0)
      {
        Vector2Int q = open.Dequeue();
        count++;
        for (int k = 0; k < 4; k++)
        {
          int x = q.x + (k == 0 ? 1 : k == 1 ? -1 : 0);
          int y = q.y + (k == 2 ? 1 : k == 3 ? -1 : 0);
          if (x >= x0 && y >= y0 && x < x0 + w && y < y0 + h)
          {
            // Each tile's slot is its row-major index inside the window.
            int idx = (y - y0) * w + (x - x0);
            // Pits are keyed as y*map.w+x, the same key DigPit adds and removes.
            if (!seen[idx] && map.Get(x, y) == Tile.Floor && !pits.Contains(y * map.w + x))
            {
              seen[idx] = true;
              open.Enqueue(new Vector2Int(x, y));
            }
          }
        }
      }
      return count;
    }

    // Short interior wall runs; a run that cuts off any floor or breaks the room's walkability is
    // taken back out.
    private void Partitions(Room r)
    {
      // Mine rooms get one wall run per cell; other biomes get one more.
      int walls = (Biome.biome == Rogue.Sim.Biome.Mine ? 0 : 1) + r.cells.Count;
      for (int w = 0; w < walls; w++)
      {
        // Checked on every pass; a room under 10 by 9 gets no walls.
        if (r.rect.width < 10 || r.rect.height < 9)
        {
          return;
        }
        bool vertical = rng.Chance(0.6f);
        int len = rng.Range(3, 6);
        int x = rng.Range(r.rect.xMin + 3, r.rect.xMax - 3);
        int y = rng.Range(r.rect.yMin + 3, r.rect.yMax - 3);
        // Most vertical runs start on the room's top or bottom row, and dy then grows them toward
        // the centre. Horizontal runs always grow rightward.
        if (vertical && rng.Chance(0.7f))
        {
          y = rng.Chance(0.5f) ? r.rect.yMax - 1 : r.rect.yMin;
        }
        int dy = vertical ? (y > r.rect.center.y ? -1 : 1) : 0;
        int dx = !vertical ? 1 : 0;
        int laid = 0;
        // Measured before this run is laid, so the check below judges this run alone.
        int before = Reach(r);
        List<Vector2Int> cells = new List<Vector2Int>();
        // Non-floor tiles before the first wall are skipped, but one after it ends the run. The
        // run also ends near a door, within 3.2 of the centre, or on rails, so it can be shorter
        // than len.
        for (int k = 0; k < len + 6 && laid < len; k++)
        {
          int cx = x + dx * k;
          int cy = y + dy * k;
          Vector2 p = new Vector2(cx + 0.5f, cy + 0.5f);
          if (map.Get(cx, cy) != Tile.Floor)
          {
            if (laid <= 0)
            {
              continue;
            }
            break;
          }
          if (!r.Contains(p, 0f) || NearDoor(r, p, 3.2f))
          {
            break;
          }
          if ((p - r.Center).magnitude < 3.2f || OnRails(p, 1.2f, 1.6f))
          {
            break;
          }
          // The map is changed right away; the check below puts the floor back if the run fails.
          map.Set(cx, cy, Tile.Wall);
          laid++;
          cells.Add(new Vector2Int(cx, cy));
        }
        // Each wall on reachable floor should lower Reach by exactly one. If 200 drops by more
        // than four after four walls, say to 190, floor has been cut off, and every tile of the
        // run is set back to floor.
        if (laid > 0 && (Reach(r) != before - laid || !RoomWalkable(r)))
        {
          foreach (Vector2Int q in cells)
          {
            map.Set(q.x, q.y, Tile.Floor);
          }
        }
      }
    }

    // Digs one pit shape at the spot, refusing crowded ground and any shape that would cut off
    // floor or break the room's walkability.
    private bool DigPit(Room r, Vector2 at)
    {
      // Each shape is a set of string rows; a '#' at (row, col) becomes the tile (x0+col, y0+row).
      string[] shape = rng.Pick(PitShapes);
      int x0 = Mathf.FloorToInt(at.x);
      int y0 = Mathf.FloorToInt(at.y);
      List<Vector2Int> cells = new List<Vector2Int>();
      for (int row = 0; row < shape.Length; row++)
      {
        for (int col = 0; col < shape[row].Length; col++)
        {
          if (shape[row][col] == '#')
          {
            cells.Add(new Vector2Int(x0 + col, y0 + row));
          }
        }
      }
      foreach (Vector2Int q in cells)
      {
        Vector2 p = new Vector2(q.x + 0.5f, q.y + 0.5f);
        // Every cell must be 2.1 inside the room, off the rails, on floor, 4 from doors and 2.8
        // from the centre. A single failing cell rejects the whole shape.
        if (!r.Contains(p, 2.1f) || OnRails(p, 0.7f, 0.7f) || map.Get(q.x, q.y) != Tile.Floor || NearDoor(r, p, 4f) || (p - r.Center).magnitude < 2.8f)
        {
          return false;
        }
        foreach (Prop o in props)
        {
          // Also rejects a cell over a prop, or one within 1.3 sideways and up to 3 above a prop.
          if (o.Overlaps(p, 0.95f) || Mathf.Abs(o.pos.x - p.x) < 1.3f && o.pos.y < p.y && p.y - o.pos.y < 3f)
          {
            return false;
          }
        }
        foreach (Hazard h in hazards)
        {
          // Non-pit hazards block within about 1.52, the square root of 2.3.
          if (h.kind != HazardKind.Pit && (h.pos - p).sqrMagnitude < 2.3f)
          {
            return false;
          }
        }
        for (int dx = -2; dx <= 2; dx++)
        {
          for (int dy = -2; dy <= 2; dy++)
          {
            // Any existing pit in the 5 by 5 block around a cell rejects the shape, so pits never
            // touch. Non-floor tiles reject only within the inner 3 by 3.
            if (pits.Contains((q.y + dy) * map.w + q.x + dx) || map.Get(q.x + dx, q.y + dy) != Tile.Floor && Mathf.Abs(dx) < 2 && Mathf.Abs(dy) < 2)
            {
              return false;
            }
          }
        }
      }
      int before = Reach(r);
      foreach (Vector2Int q in cells)
      {
        pits.Add(q.y * map.w + q.x);
      }
      // Uses the same rule as Partitions: n new pit cells must lower Reach by exactly n, and the
      // room must stay walkable, or the pit cells are taken back out.
      if (Reach(r) != before - cells.Count || !RoomWalkable(r))
      {
        foreach (Vector2Int q in cells)
        {
          pits.Remove(q.y * map.w + q.x);
        }
        return false;
      }
      foreach (Vector2Int q in cells)
      {
        // Hazards are added only after the shape passes, one per cell with radius 0.5.
        hazards.Add(new Hazard { id = NewId(), kind = HazardKind.Pit, pos = new Vector2(q.x + 0.5f, q.y + 0.5f), r = 0.5f });
      }
      return true;
    }
  }
}
