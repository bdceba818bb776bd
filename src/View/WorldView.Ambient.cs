namespace Rogue.View {
 using UnityEngine;
 using Rogue.Sim;

 /// <summary>Renders the simulation. Visual feedback is created here, as personal
 /// effects driven entirely by local events — never part of the snapshot.</summary>
 public partial class WorldView : MonoBehaviour {
  // Ambience over the camera's view: dust, snow, leaves, pollen and fireflies,
  // smoke, and the tumbleweed runs — only the ones belonging to this map's biome.
  // Personal effects, like every other visual feedback in this file.
  void Ambient(float time, float dt) {
   var cam = Camera.main;
   // With no camera or a paused frame, no ambience timers advance.
   if (cam == null || dt <= 0f) return;
   float h = cam.orthographicSize, wd = h * cam.aspect;
   // A random point of the camera's view, measured from its centre: where ambient motes start.
   Vector2 ScreenPos() => new Vector2(Random.Range(-wd, wd), Random.Range(-h, h));
   var c = (Vector2)cam.transform.position;
   // ambT counts down to the next spawn; each biome case resets it to its own spawn interval.
   ambT -= dt;
   var biome = w.Biome.biome;
   // A biome with no case here spawns nothing and leaves ambT unset, so it retries every frame.
   if (ambT <= 0f) switch (biome) {
    // Desert dust: fast warm particles flying across the frame.
    case Biome.Desert: {
     ambT = 0.05f;
     // Spawned one unit off the left edge so streaks enter the frame already moving.
     var f = NewFx(c + new Vector2(-wd - 1f, Random.Range(-h, h)),
      Art.Get("px"), Random.Range(1.2f, 2.2f), Above + 300);
     f.vel = new Vector3(Random.Range(9f, 15f), Random.Range(-0.6f, 0.6f), 0f);
     f.stretch = new Vector2(Random.Range(2, 6), 0.5f);
     f.c0 = new Color(1f, 0.9f, 0.7f, 0.28f);
     f.c1 = new Color(1f, 0.9f, 0.7f, 0f);
     f.sway = 0f;                                      // straight streaks, no wobble
    break; }
    // Town snow: small square flakes, slow drift.
    case Biome.Town: {
     ambT = 0.12f;
     var f = NewFx(c + ScreenPos(), Art.Get("px"), Random.Range(2f, 4f), Above + 300);
     f.vel = new Vector3(Random.Range(0.2f, 0.8f), Random.Range(-0.1f, 0.3f), 0f);
     f.s0 = f.s1 = 0.5f;
     f.sway = 0.2f;
     f.swayFreq = Random.Range(1f, 2f);
     f.c0 = new Color(1f, 0.92f, 0.75f, 0f);
     f.c1 = new Color(1f, 0.92f, 0.75f, 0f);
     // The town flake uses a plain square with no frames; it holds 0.35 alpha and fades to zero.
     f.frames = null;
     f.c0.a = 0.35f;
    break; }
    // Forest: leaf fall, or glowing motes instead.
    case Biome.Forest:
     ambT = 0.14f;
     if (Random.value < 0.6f) {
      var f = NewFx(c + new Vector2(Random.Range(-wd, wd), h + 0.5f),
       Art.Get("fx_leaf_" + Random.Range(0, 3)), Random.Range(4f, 7f), Above + 300);
      f.vel = new Vector3(Random.Range(-0.8f, -0.2f), Random.Range(-1.6f, -0.8f), 0f);
      f.spin = Random.Range(-160, 160);
      f.sway = 0.5f;
      f.swayFreq = Random.Range(1.5f, 3f);
      f.c1 = new Color(1f, 1f, 1f, 0.6f);
     } else {
      var f = NewFx(c + ScreenPos(), Art.Glow, Random.Range(2.5f, 5f), Above + 310, true);
      f.vel = Random.insideUnitCircle * 0.5f;
      f.sway = 0.4f;
      f.swayFreq = Random.Range(1f, 2.5f);
      f.hop = 0.3f;
      f.hopFreq = Random.Range(1f, 2f);
      f.s0 = 0.05f;
      f.s1 = 0.08f;
      f.c0 = new Color(0.8f, 1f, 0.4f, 0f);            // yellow-green firefly
      f.c1 = new Color(0.8f, 1f, 0.4f, 0.55f);         // fading in
      // When a firefly ends, RestartGlow runs, so it can be reused rather than simply vanish.
      f.done = RestartGlow;
     }
    break;
    // Plantation: green pollen and blown field-tip sparks.
    case Biome.Plantation: {
     ambT = 0.1f;
     var f = NewFx(c + ScreenPos(), Art.Get("px"), Random.Range(3f, 6f), Above + 300);
     f.vel = new Vector3(Random.Range(0.3f, 1f), Random.Range(0.1f, 0.5f), 0f);
     f.sway = 0.35f;
     f.swayFreq = Random.Range(1f, 2f);
     bool spark = Random.value < 0.4f;
     f.s0 = f.s1 = spark ? 1f : 0.5f;
     f.c0 = spark ? new Color(1f, 1f, 1f, 0.7f) : new Color(1f, 0.9f, 0.5f, 0.5f);
     f.c1 = new Color(1f, 1f, 1f, 0f);
     break; }
    // Mine: cave dust drifting down in the dark.
    case Biome.Mine:
     ambT = 0.16f;
     var fd = NewFx(c + new Vector2(Random.Range(-wd, wd), h + 0.5f),
      Art.Get("px"), Random.Range(2f, 4f), Above + 300);
     fd.vel = new Vector3(Random.Range(-0.1f, 0.1f), Random.Range(-1.6f, -0.7f), 0f);
     fd.s0 = fd.s1 = 0.5f;
     fd.c0 = new Color(0.8f, 0.72f, 0.6f, 0.5f);
     fd.c1 = new Color(0.8f, 0.72f, 0.6f, 0f);
    break;
    // Canyon: long thin grit lines rippling sideways.
    case Biome.Canyon: {
     ambT = 0.045f;
     var f = NewFx(c + new Vector2(-wd - 1f, Random.Range(-h, h)),
      Art.Get("px"), Random.Range(1f, 1.8f), Above + 300);
     f.vel = new Vector3(Random.Range(11f, 17f), Random.Range(-1f, 0.4f), 0f);
     f.stretch = new Vector2(Random.Range(2, 7), 0.5f);
     f.c0 = new Color(1f, 0.7f, 0.5f, 0.3f);
     f.c1 = new Color(1f, 0.7f, 0.5f, 0f);
    break; }
    // Bayou: swamp motes, with the occasional smoke rising.
    case Biome.Bayou:
     ambT = 0.2f;
     if (Random.value < 0.7f) {
      var f = NewFx(c + ScreenPos(), Art.Glow, Random.Range(2.5f, 5f), Above + 310, true);
      f.vel = Random.insideUnitCircle * 0.4f;
      f.sway = 0.4f;
      f.swayFreq = Random.Range(1f, 2.5f);
      f.hop = 0.3f;
      f.hopFreq = Random.Range(1f, 2f);
      f.s0 = 0.05f;
      f.s1 = 0.08f;
      f.c0 = new Color(0.7f, 1f, 0.5f, 0f);
      f.c1 = new Color(0.7f, 1f, 0.5f, 0.55f);
     } else Puff(c + ScreenPos(), "fx_smoke", new Color(0.75f, 0.9f, 0.8f, 0.1f),
      Random.Range(3f, 5f), new Vector2(Random.Range(0.2f, 0.5f), 0f), 3f, 6f);
    break;
    // Fort: warm candle/lamp glints about the stone - a garrison alive with fire.
    case Biome.Fort: {
     ambT = 0.10f;
     var f = NewFx(c + ScreenPos(), Art.Get("px"), Random.Range(2f, 4f), Above + 300);
     f.vel = new Vector3(Random.Range(0.6f, 1.6f), Random.Range(-0.1f, 0.3f), 0f);
     f.s0 = f.s1 = 0.5f;
     f.sway = 0.2f;
     f.swayFreq = Random.Range(1f, 2f);
     f.c0 = new Color(1f, 0.92f, 0.75f, 0.35f);
     f.c1 = new Color(1f, 0.92f, 0.75f, 0f);
    break; }
    // City: soot flakes drifting down, and chimney smoke rising.
    case Biome.City:
     ambT = 0.07f;
     if (Random.value < 0.85f) {               // soot flake
      var f = NewFx(c + new Vector2(Random.Range(-wd, wd), h + 0.5f),
       Art.Get("px"), Random.Range(3f, 5f), Above + 300);
      f.vel = new Vector3(Random.Range(-0.6f, -0.1f), Random.Range(-2.2f, -1.2f), 0f);
      f.sway = 0.2f;
      f.s0 = f.s1 = 0.5f;
      f.c0 = new Color(0.12f, 0.11f, 0.12f, 0.6f);
      f.c1 = new Color(0.12f, 0.11f, 0.12f, 0.3f);
     } else Puff(c + ScreenPos(), "fx_smoke", new Color(0.8f, 0.8f, 0.85f, 0.16f),
      Random.Range(2.5f, 4f), new Vector2(Random.Range(0.2f, 0.6f), Random.Range(0.6f, 1.2f)), 2f, 5f);
    break;
   }
   // Tumbleweeds in the desert, the canyon and the town run, never indoors: a
   // low diagonal run across the frame at timed intervals. This rides the local
   // view rather than the snapshot: it's something you saw, not physics.
   int pr = w.map.RoomAt(w.player.pos);
   // A room with interior data counts as indoors; a negative room index means the player is in no
   // room.
   bool interior = pr >= 0 && w.map.rooms[pr].interior != null;
   if ((biome == Biome.Desert || biome == Biome.Canyon || (biome == Biome.Town && w.run.town)) && !interior && !w.Indoor && !w.InHut(w.player.pos)) {
    weedT -= dt;
    if (weedT <= 0f) {
     // The desert gets runs every 3 to 8 seconds, the canyon and town every 7 to 14.
     weedT = Random.Range(biome == Biome.Desert ? 3f : 7f, biome == Biome.Desert ? 8f : 14f);
     var p = c + new Vector2(-wd - 1f, Random.Range(-h * 0.8f, h * 0.8f));
     // Crosses the whole width in the same time at any zoom.
     var f = NewFx(p, Art.Get("fx_tumbleweed"), (wd * 2f + 3f) / 4.5f, Order(p.y));
     f.vel = new Vector3(4.5f, Random.Range(-0.3f, 0.3f), 0f);
     f.spin = -300f;
     f.hop = 0.5f;                     // a low, rough tumble rather than a clean glide
     f.hopFreq = Random.Range(4f, 6f);
    }
   }
  }

  // ── local feedback ──
  // Harmonica: a note from the shuffled scale bag, shuffled until fully played.
  void HarmonicaNote() {
   // A new shuffled scale is drawn when the bag is played out (tuneAt reaches 7) or when the
   // magazine is within one round of its cap; otherwise the next note of the current bag plays.
   if (w.player.W.mag >= w.player.W.Cap - 1 || tuneAt >= 7) {
    var sc = Scales[Random.Range(0, Scales.Length)];
    // Random.Range with ints excludes the upper bound, so the base offset is -5 to 4 semitones.
    int baseN = Random.Range(-5, 5);
    for (int i = 0; i < 7; i++) tune[i] = baseN + sc[i];
    // Fisher-Yates shuffle over the seven notes: each index swaps with one at or below it, so
    // every order is equally likely.
    for (int i = 6; i > 0; i--) {
     int j = Random.Range(0, i + 1);
     (tune[i], tune[j]) = (tune[j], tune[i]);
    }
    tuneAt = 0;
   }
   // Semitones to pitch ratio: 12 semitones doubles the pitch, so an offset of 7 plays at about
   // 1.498 times.
   Snd.Play("Harp_note", 0.55f, Mathf.Pow(2f, tune[tuneAt++] / 12f));
  }

  // Electrocution: a jagged blue-white bolt flashed between two points and a
  // spark pop on the struck.
  // Zig-zag strokes from one point to the other, white core over blue, on
  // the top plane so nothing can hide them.
  void Bolt(Vector2 from, Vector2 to) {
   var dir = to - from;
   // For zero-length input, normalizing the zero vector gives zero, so the bolt has no sideways
   // jitter.
   var perp = new Vector2(-dir.y, dir.x).normalized;
   // About one segment per 0.7 units, kept between 2 and 14; a 3.5-unit bolt gets 5.
   int n = Mathf.Clamp(Mathf.CeilToInt(dir.magnitude / 0.7f), 2, 14);
   var prev = from;
   for (int i = 1; i <= n; i++) {
    // The last point is pinned to the target so the bolt always ends on the struck spot; inner
    // points jitter sideways by up to 0.32.
    var p = i == n ? to : from + dir * ((float)i / n) + perp * Random.Range(-0.32f, 0.32f);
    var d = p - prev;
    // Wide blue stroke first, then the thin white core one order above it.
    foreach (bool core in new[] {false, true}) {
     var f = NewFx((prev + p) * 0.5f, Art.White, 0.16f, Above + (core ? 2 : 1), true);
     var ps = Art.White.bounds.size;
     f.go.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
     // Scaled by the sprite's own size so the stroke spans the segment whatever the sprite
     // dimensions; the extra 0.05 overlaps the joints.
     f.stretch = new Vector2((d.magnitude + 0.05f) / ps.x, (core ? 0.04f : 0.12f) / ps.y);
     f.c0 = core ? new Color(0.9f, 0.97f, 1f) : new Color(0.2f, 0.5f, 1f, 0.8f);
     f.c1 = new Color(0.2f, 0.45f, 1f, 0f);
    }
    prev = p;
   }
   Play(to, "fx_elec", 4, 0.24f, Above + 3, 1, 0f, false);
   Flash(to, 1.6f, new Color(0.35f, 0.65f, 1f, 0.7f), 0.16f, Above - 200);
   for (int i = 0; i < 4; i++)
    Puff(to + Random.insideUnitCircle * 0.4f, "px",
     new Color(0.6f, 0.85f, 1f), 0.25f, Random.insideUnitCircle * 3f, 0.7f, 0.2f, Above);
  }

  /// <summary>The right gunshot for this gun. Per-gun clips win; otherwise the
  /// weapon's class picks a family sound.</summary>
  static string ShotSound(string weaponId) {
   var ws = Content.Weapon(weaponId);
   // A per-gun clip, when present, overrides every class rule below.
   if (Snd.Has("Shot_w_" + weaponId)) return "Shot_w_" + weaponId;
   if (ws.proj == "arrow" || ws.proj == "firearrow") return "Bow";
   if (ws.special == WeaponSpecial.Knives) return "Throw";
   if (ws.special == WeaponSpecial.Gatling) return "Shot_gatling";
   // Checks run in order, so a multi-pellet gun is a shotgun even if its range or damage would
   // count it as heavy.
   if (ws.pellets > 1) return "Shot_shotgun";
   if (ws.range >= 20f || ws.damage >= 18f) return "Shot_heavy";
   if (ws.range >= 13f) return "Shot_rifle";
   // High damage with a small magazine reads as a revolver; anything else falls back to the pistol
   // sound.
   return ws.damage >= 5f && ws.mag <= 6 ? "Shot_revolver" : "Shot_pistol";
  }

  /// <summary>Rarity tier from the item colour — Content's exact palette, not
  /// distance guesswork (blue and green are too close to tell apart).</summary>
  static string ItemSound(uint rarityColor) {
   // Exact colour match only; any colour outside these three tiers, including unknown ones, plays
   // the common sound.
   if (rarityColor == Content.RarityColor(Rarity.Legendary)) return "Item_unique";
   if (rarityColor == Content.RarityColor(Rarity.Epic)) return "Item_epic";
   if (rarityColor == Content.RarityColor(Rarity.Rare)) return "Item_rare";
   return "Item_common";
  }
 }
}
