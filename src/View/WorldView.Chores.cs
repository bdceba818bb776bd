/*
 * Turns simulation state into visuals and sound: cart events become sounds, dust, debris and
 * camera shake scaled by the player's distance. Door NPCs become pulsing arrow markers with a
 * light or glow, and chore NPCs get a tool or load sprite plus an optional second sprite, animated
 * from their chore name, activity, load and facing. The per-actor timers emitT and t2 are shared
 * by every chore branch: emitT counts down by dt and rate-limits particles, while t2 remembers
 * last frame's cycle phase so a blow is detected once per swing. ClearFx returns all live effects
 * to their pool and hides every decal.
 */
using UnityEngine;
using Rogue.Sim;

namespace Rogue.View {
  public partial class WorldView : MonoBehaviour {

    void CartEvent(Rogue.Sim.SimEvent ev) {
      // Loudness falloff from the player: 1 within 3.6 units (1.3 − 3.6/12 = 1.0), 0.3 at 12
      // units, and 0 from 15.6 units on.
      float near = Mathf.Clamp01(1.3f - (ev.pos - w.player.pos).magnitude / 12f);
      // The event value carries the kind as a float, so it goes through int before the cast to
      // World.CartEv; values outside the enum match no case and do nothing.
      var p = (World.CartEv)(int)ev.value;
      switch (p) {
        case World.CartEv.Board:
          // Boarding plays at fixed volume and shake, with no distance scaling, unlike Bang and
          // SpellExplode.
          Snd.Play("Cart_board", 0.8f, 1f, 0.05f); Dust(ev.pos, 4, 0.8f); root.Shake(0.06f); break;
        case World.CartEv.Bang:
          Snd.Play("Cart_bang", 0.9f * near, 1f, 0.06f);
          // The debris spawns 0.6 units ahead along the event direction rather than at the event
          // point.
          Debris(ev.pos + ev.dir * 0.6f, "px", new Color(1f, 0.8f, 0.4f), 10, 3f);
          root.Shake(0.16f * near); break;
        case World.CartEv.Bump:
          Snd.Play("Cart_push", 0.6f, 1f, 0.08f); Dust(ev.pos, 3, 0.7f); break;
        case World.CartEv.SpellSplit:
          Snd.Play("HitThud", 0.9f, 0.8f, 0.06f); Dust(ev.pos, 5, 1.2f, ev.dir); root.Shake(0.14f); break;
        case World.CartEv.SpellExplode:
          Snd.Play("HitThud", 0.5f * near, 1.2f, 0.06f);
          // Three rings jittered within 0.3 units of a point 0.7 ahead along the direction, drawn
          // on the ground effects layer.
          for (int i = 0; i < 3; i++)
            Puff(ev.pos + ev.dir * 0.7f + Random.insideUnitCircle * 0.3f, "fx_ring",
                 new Color(0.8f, 0.95f, 1f, 0.6f), 0.5f, Vector2.zero, 0.3f, 1.4f, GroundFx);
          break;
        case World.CartEv.Splash:
          // Falls back to the boarding sound when no Splash clip is loaded.
          Snd.Play(Snd.Has("Splash") ? "Splash" : "Cart_board", 0.7f, 0.9f, 0.05f);
          for (int i = 0; i < 4; i++)
            Puff(ev.pos + Random.insideUnitCircle * 0.6f, "fx_ring",
                 new Color(0.8f, 0.95f, 1f, 0.6f), 0.6f, Vector2.zero, 0.3f, 1.6f, GroundFx);
          break;
      }
    }

    /// <summary>
    /// Draws a door NPC as an arrow: index 0 points up and gets a light, any other index is flipped
    /// to point down and gets a glow sprite instead.
    /// </summary>
    void SyncDoor(Actor a, Npc n, float time) {
      a.shadow.enabled = false;
      bool up = n.index == 0;
      // Brightness swings between 0.86 and 1.0; adding n.id shifts the phase so neighbouring doors
      // do not pulse in unison.
      float pulse = 0.93f + 0.07f * Mathf.Sin(time * 2.6f + n.id);
      a.sr.sprite = Art.TryGet("ui_doorarrow");
      a.sr.flipX = false;
      a.sr.flipY = !up;
      a.sr.color = new Color(pulse, pulse, pulse, 1f);
      a.sr.sharedMaterial = Art.SpriteMat;
      a.sr.transform.localRotation = Quaternion.identity;
      a.sr.transform.localScale = Vector3.one;
      // The up arrow sits 0.4 below the door point, the down arrow WallH above it.
      a.sr.transform.position = n.pos + new Vector2(0, up ? -0.4f : WallH);
      a.sr.sortingOrder = -30696;
      if (up)
        Light(a, n.pos + Vector2.up * 0.5f, 2.2f, new Color(1f, 0.8f, 0.45f, 0.12f + 0.04f * Mathf.Sin(time * 2f + n.id)),
          Order(n.pos.y) - 1);
      else {
        var lamp = Art.TryGet("fx_doorlight");
        // A missing glow sprite leaves the glow disabled and ends the method early.
        a.glow.enabled = lamp != null;
        if (lamp == null) return;
        a.glow.sprite = lamp;
        a.glow.sharedMaterial = Art.AddMat;
        // Adding the pivot height converted to world units (pivot pixels / pixels per unit) puts
        // the sprite's bottom edge 0.65 below the door point, whatever the pivot.
        a.glow.transform.position = n.pos + new Vector2(0, -0.65f + lamp.pivot.y / lamp.pixelsPerUnit);
        a.glow.transform.rotation = Quaternion.identity;
        a.glow.transform.localScale = Vector3.one;
        a.glow.color = new Color(1f, 0.93f, 0.8f, 0.82f + 0.05f * Mathf.Sin(time * 1.3f));
        // One order below the arrow, so the glow draws behind it.
        a.glow.sortingOrder = -30697;
      }
    }

    /// <summary>
    /// Every chore fills the locals below (overlay name, offset, rotation, size, tint,
    /// front/behind, body bob); the shared tail then applies them to the tag2 and extra renderers.
    /// A chore name with no case leaves overlay null, so the extra renderer is disabled.
    /// </summary>
    void SyncChore(Actor a, Npc n, float time, float dt) {
      // Each chore kind animates its overlay sprite over the body; the activity
      // flag (n.act) drives the motion and the particles.
      float s = time + n.id * 0.37f;
      // Facing is reduced to a sign; a zero x counts as facing right.
      float f = n.face.x >= 0 ? 1 : -1;
      bool back = n.face.y > 0.5f;
      bool walks = n.speed > 0;
      a.sr.color = Color.white;
      // Branches emit only while emitT ≤ 0 and then set a new delay, so emitT acts as a per-actor
      // cooldown.
      a.emitT -= dt;
      string overlay = null;
      Vector2 opos = new Vector2(f * 0.2f, 0.5f);
      float rot = 0;
      Vector2 psz = Vector2.zero;
      Color pc = Color.white;
      // By default the prop draws over the body unless the pawn faces away; cases override this.
      bool front = !back;
      float py = 0;
      string tag = null;            // second sprite drawn over the body
      Vector2 typos = Vector2.zero;
      float tyrot = 0;
      // seated pawns skip the second sprite
      bool seated = n.seated && n.face.y < -0.5f;
      string next = n.chore;
      switch (next) {
        case "sweep": {
          float g = Mathf.Sin(s * 5.5f);
          overlay = "ch_broom";
          opos = new Vector2(f * 0.16f, 0.66f);
          // The broom hangs upside down (180°) and, while working, swings between 4° and 44° off
          // vertical toward the facing side.
          rot = n.act ? 180f + f * (24 + g * 20) : 180 + f * 8;
          // Dust only near the swing peak (g > 0.9), and at most once per 0.45 s.
          if (n.act && g > 0.9f && a.emitT <= 0) { a.emitT = 0.45f;
            Dust(n.pos + new Vector2(f * 0.6f, 0.05f), 1, 0.5f, new Vector2(f * 0.6f, 0.2f)); }
          break;
        }
        case "hay": {
          float g = Mathf.Sin(s * 3.2f);
          overlay = "ch_fork";                          // hayfork
          // As g runs −1 to 1 the fork angle moves from 112° to 38°, a full throw.
          if (n.act) { opos = new Vector2(f * 0.12f, 0.5f + 0.1f * g); rot = -f * Mathf.Lerp(112f, 38f, (g + 1) * 0.5f);
            // Only the upper half of the swing lifts the body, by at most 0.03.
            py = Mathf.Max(0f, g) * 0.03f;              // full throw: up on the toes
            if (g > 0.85f && a.emitT <= 0) { a.emitT = 0.9f;
              for (int i = 0; i < 4; i++)
                Puff(n.pos + new Vector2(f * 0.9f, 1.1f), "px", new Color(0.87f, 0.73f, 0.38f), Random.Range(0.5f, 0.8f),
                     new Vector2(f * Random.Range(0.3f, 1.4f), Random.Range(0.6f, 1.6f)), 1f, 1f, a.sr.sortingOrder + 2, 0f, 6f); } }
          else { opos = new Vector2(f * 0.3f, 0.2f); rot = 0; }
          break;
        }
        case "chop": {
          overlay = "ch_axe";
          if (n.act) {
            // One chop cycle lasts 1/0.75 ≈ 1.33 s.
            float ph = (s * 0.75f) % 1f;
            // Raise climbs smoothly over the first 60% of the cycle, drops to 0 over the next 10%
            // and rests after; at ph 0.65 it is 0.5.
            float raise = ph < 0.6f ? Mathf.SmoothStep(0, 1, ph / 0.6f)
                        : ph < 0.7f ? 1 - (ph - 0.6f) / 0.1f : 0;
            opos = new Vector2(f * 0.14f, 0.52f + raise * 0.34f);
            rot = -f * Mathf.Lerp(104f, -28f, raise);
            py = raise * 0.04f;                         // legs push on the heave
            // t2 below 0.7 last frame and ph at or past it now marks the single frame of the blow;
            // the later write of t2 keeps it from firing again until the phase wraps.
            if (ph >= 0.7f && a.t2 < 0.7f) {
              // the blow: chips fly and the thud carries when near
              for (int i = 0; i < 5; i++)
                Puff(n.pos + new Vector2(f * 0.95f, 0.55f), "px", new Color(0.86f, 0.7f, 0.45f),
                     Random.Range(0.35f, 0.6f), new Vector2(Random.Range(-1.6f, 1.6f), Random.Range(1f, 2.6f)),
                     1f, 1f, a.sr.sortingOrder + 2, 0f, 9f);
              // Squared distance under 81 means the player is within 9 units.
              if ((w.player.pos - n.pos).sqrMagnitude < 81) Snd.Play("HitThud", 0.22f, 1.5f, 0.08f);
            }
            a.t2 = ph;
          } else { opos = new Vector2(f * 0.28f, 0.42f); rot = 180 - f * 8; }
          break;
        }
        case "post": case "rail": {
          // hammering; facing away it is held at the right side
          overlay = "ch_hammer";
          if (n.act) {
            float ph = (s * 1.5f) % 1f;
            // Over the first half of each 2/3 s cycle |sin(6πph)| makes three taps, then the
            // hammer rests.
            float strike = ph < 0.5f ? Mathf.Abs(Mathf.Sin(ph * 6f * Mathf.PI)) : 0f;
            float hdir = back ? 1f : f;
            opos = new Vector2(hdir * 0.24f, back ? 0.78f : 0.6f);
            // At strike 1 the hammer is at 18°, at strike 0 raised to 80°.
            rot = -hdir * (18f + 62f * (1f - strike));
            front = true;       // drawn over the body
          } else { opos = new Vector2(f * 0.22f, 0.4f); rot = 180; }
          break;
        }
        case "window": {
          // No prop when the pawn is not working.
          if (!n.act) break;
          overlay = "px";
          // A nonzero psz makes the tail scale the pixel sprite to this world size.
          psz = new Vector2(0.22f, 0.18f);
          pc = new Color(0.93f, 0.91f, 0.85f);
          front = true;
          // The cloth circles with radius 0.24 by 0.2 around a point 0.34 right and 1.22 up.
          opos = new Vector2(Mathf.Cos(s * 4.2f) * 0.24f + 0.34f, 1.22f + Mathf.Sin(s * 4.2f) * 0.2f);
          break;
        }
        case "groom": {
          // a brush working at the flank
          if (!n.act) break;
          overlay = "px";
          psz = new Vector2(0.2f, 0.11f);
          pc = new Color(0.45f, 0.28f, 0.16f);
          front = true;
          opos = new Vector2(f * (0.62f + 0.24f * Mathf.Sin(s * 3.4f)), 0.82f + 0.05f * Mathf.Cos(s * 3.4f));
          break;
        }
        case "plank": {
          if (!n.load) break;     // only while carrying the plank
          overlay = "ch_n_plank";
          opos = new Vector2(0, 0.86f + (walks ? Mathf.Abs(Mathf.Sin(s * 9f)) * 0.03f : 0));
          front = !back;
          break;
        }
        case "carry": {
          // Shown while loaded, or while working in place (loading).
          if (!n.load && !(n.act && !walks)) break;
          // Alternates crate and sack by the parity of the uses count.
          overlay = n.uses % 2 == 0 ? "ch_crate" : "ch_sack";
          // loading while standing: pose up and down over the crate
          float dock = (n.act && !walks) ? 0.5f + 0.5f * Mathf.Sin(s * 2.4f) : 0f;
          // Unloaded, the load shows only on the upper half of the bob; at dock 0.3 it is hidden.
          if (!n.load && dock < 0.5f) { overlay = null; break; }
          opos = new Vector2(back ? 0 : f * 0.2f, 0.36f - dock * 0.3f
            + (walks ? Mathf.Abs(Mathf.Sin(s * 9f)) * 0.03f : 0));
          break;
        }
        case "water": {
          overlay = "ch_bucket";
          // Three poses: working unloaded hauls at the well, working loaded pours, otherwise the
          // bucket is carried low.
          if (n.act && !n.load) {                     // stooped at the well, hauling up
            opos = new Vector2(f * 0.5f, 0.5f + 0.32f * Mathf.Sin(s * 1.9f));
            front = true;
          } else if (n.act) {                         // tipped over, watering a bed
            opos = new Vector2(0.34f, 0.78f);
            rot = -100f;
            front = true;
            // A 0.07 s cooldown turns the droplets into a steady stream.
            if (a.emitT <= 0) { a.emitT = 0.07f;
              Puff(n.pos + new Vector2(0.62f + Random.Range(-0.06f, 0.06f), 0.86f), "px",
                   new Color(0.5f, 0.68f, 0.86f, 0.9f), 0.45f, new Vector2(Random.Range(-0.2f, 0.2f), 0.2f),
                   1f, 1f, a.sr.sortingOrder + 2, 0f, 9f); }
          } else opos = new Vector2(f * 0.26f, 0.14f + (walks ? Mathf.Abs(Mathf.Sin(s * 9f)) * 0.03f : 0));
          break;
        }
        case "lamps": {
          // pole up to the lamp while at work, held low otherwise
          overlay = "ch_pole";
          if (n.act) { opos = new Vector2(f * 0.3f, 0.7f + 0.05f * Mathf.Sin(s * 3f)); rot = -f * 6; front = true; }
          else { opos = new Vector2(f * 0.12f, 0.42f); rot = -f * 24; }
          break;
        }
        case "dig": {
          overlay = "ch_n_shovel";                   // kick-and-lift against the blade
          if (n.act) {
            float ph = (s * 0.5f) % 1f;
            // A 2 s dig cycle: kick with the blade down (0–0.35), lift smoothly (0.35–0.6), hold
            // (0.6–0.8), lower (0.8–1).
            float lift = ph < 0.35f ? 0f
              : ph < 0.6f ? Mathf.SmoothStep(0, 1, (ph - 0.35f) / 0.25f)
              : ph < 0.8f ? 1f : 1 - (ph - 0.8f) / 0.2f;
            float kick = ph < 0.35f ? Mathf.Sin(ph / 0.35f * Mathf.PI) : 0f;
            opos = new Vector2(f * (0.2f + 0.06f * lift), 0.6f - 0.1f * kick + 0.12f * lift);
            rot = -f * Mathf.Lerp(152f, 62f, lift);
            py = -kick * 0.03f;                       // push down with each kick
            // soil flies on the throw
            if (ph >= 0.6f && a.t2 < 0.6f) {
              for (int i = 0; i < 6; i++)
                Puff(n.pos + new Vector2(f * 0.9f, 0.9f), "px", new Color(0.42f, 0.28f, 0.17f),
                     Random.Range(0.45f, 0.7f), new Vector2(f * Random.Range(0.4f, 1.6f), Random.Range(1f, 2.4f)),
                     1f, 1f, a.sr.sortingOrder + 2, 0f, 9f);
            }
            a.t2 = ph;
          } else { opos = new Vector2(f * 0.3f, 0.3f); rot = 180 - f * 6; }
          break;
        }
        case "shoe": {
          overlay = "ch_hammer";                     // stooped over the hoof
          if (n.act) {
            float ph = (s * 1.3f) % 1f;
            // Three hammer hits over the first 60% of each 1/1.3 s cycle, then a pause.
            float strike = ph < 0.6f ? Mathf.Abs(Mathf.Sin(ph / 0.6f * 3f * Mathf.PI)) : 0f;
            opos = new Vector2(f * 0.3f, 0.4f);
            rot = -f * (128f - 62f * strike);
            front = true;
            py = -0.03f;
            // the blow: a spark, not a shower
            if (strike > 0.95f && a.emitT <= 0) {
              a.emitT = 0.18f;
              Puff(n.pos + new Vector2(f * 0.62f, 0.2f), "fx_glint", new Color(1f, 0.85f, 0.5f),
                   0.2f, Vector2.zero, 0.6f, 0.6f, a.sr.sortingOrder + 2);
              // Within 8 units, since the squared distance is under 64.
              if ((w.player.pos - n.pos).sqrMagnitude < 64) Snd.Play("MeleeClang", 0.07f, 1.7f, 0.1f);
            }
          } else { opos = new Vector2(f * 0.22f, 0.36f); rot = 180; }
          break;
        }
        case "fiddle": {
          // the bow is the overlay; the fiddle body is the second sprite
          float pl = Mathf.Sin(s * 7.5f);
          tag = "ch_n_fiddle";
          typos = new Vector2(-0.05f, 0.88f);
          tyrot = -98f;
          overlay = "ch_n_bow";
          opos = new Vector2(0.34f + 0.1f * pl, 0.8f + 0.04f * pl);
          rot = 38f + 9f * pl;
          front = true;
          py = 0.015f * Mathf.Sin(s * 3.75f);
          // Idle keeps the fiddle (tag) but drops the bow and lowers the fiddle.
          if (!n.act) { overlay = null;
            typos = new Vector2(-0.26f, 0.5f);     // idle: fiddle lowered
            tyrot = 180f;
            break; }
          // a note now and then
          if (a.emitT <= 0) { a.emitT = Random.Range(0.5f, 0.9f);
            Puff(n.pos + new Vector2(Random.Range(0.2f, 0.5f), 1.25f),
                 Art.TryGet("fx_n_note") != null ? "fx_n_note" : "px",
                 new Color(1f, 0.93f, 0.75f, 0.9f), 1.1f,
                 new Vector2(Random.Range(0.1f, 0.5f), 0.7f), 1f, 1f, a.sr.sortingOrder + 3); }
          break;
        }
        case "laundry": {
          // Walking shows the cloth only when loaded; standing shows it only while working.
          if (walks) {                               // walking: carry the cloth when loaded
            if (!n.load) break;
            overlay = "ch_n_cloth";
            opos = new Vector2(back ? 0 : f * 0.18f, 0.4f + Mathf.Abs(Mathf.Sin(s * 9f)) * 0.03f);
            break;
          }
          if (!n.act) break;
          overlay = "ch_n_cloth";
          front = true;
          // Facing away means hanging it on the line; otherwise it is shaken out in front.
          if (back) {
            // hanging on the line: a gentle sway
            opos = new Vector2(0.12f * Mathf.Sin(s * 2.2f), 1.12f + 0.05f * Mathf.Sin(s * 4.4f));
            break;
          }
          opos = new Vector2(f * 0.5f, 0.5f + 0.09f * Mathf.Sin(s * 9f));
          py = -0.02f;
          if (a.emitT <= 0) { a.emitT = 0.3f;        // a vapour curl per shake, not a cloud
            Puff(n.pos + new Vector2(f * 0.7f, 0.62f), "px", new Color(0.86f, 0.92f, 1f, 0.8f),
                 0.4f, new Vector2(Random.Range(-0.5f, 0.5f), Random.Range(0.5f, 1.1f)),
                 1f, 1f, a.sr.sortingOrder + 2, 0f, 7f); }
          break;
        }
        case "saw": {
          overlay = "ch_n_saw";
          if (!n.act) { opos = new Vector2(f * 0.24f, 0.34f); rot = 180; break; }
          float ph = Mathf.Sin(s * 8.5f);
          opos = new Vector2(f * (0.34f + 0.15f * ph), 0.62f);   // held across the body
          rot = -f * 104f;
          front = true;
          // the cut bucks the body a little with each stroke
          py = 0.012f * ph;
          // a few grains with each pull stroke, not a sand fall
          if (ph > 0.8f && a.emitT <= 0) { a.emitT = 0.28f;
            for (int i = 0; i < 2; i++)
              Puff(n.pos + new Vector2(f * 0.95f, 0.5f), "px", new Color(0.9f, 0.78f, 0.5f),
                   Random.Range(0.4f, 0.6f), new Vector2(Random.Range(-0.3f, 0.3f), Random.Range(-0.2f, 0.3f)),
                   1f, 1f, a.sr.sortingOrder + 2, 0f, 5f);
          }
          break;
        }
        case "paint": {
          // brush reaching across the wall
          overlay = "ch_n_brush";
          if (!n.act) { opos = new Vector2(0.24f, 0.4f); rot = 180; break; }
          opos = new Vector2(0.26f + 0.22f * Mathf.Sin(s * 0.7f), 0.72f + 0.2f * Mathf.Sin(s * 3.4f));
          rot = 0;
          front = true;
          break;
        }
        case "hoe": {
          // raise, then chop down with a puff of dust
          overlay = "ch_n_hoe";
          if (n.act) {
            float ph = (s * 0.9f) % 1f;
            // Same raise, drop and rest shape as chop, with the drop between 0.55 and 0.68.
            float lift = ph < 0.55f ? Mathf.SmoothStep(0, 1, ph / 0.55f)
              : ph < 0.68f ? 1 - (ph - 0.55f) / 0.13f : 0;
            opos = new Vector2(f * 0.16f, 0.5f + lift * 0.22f);
            rot = -f * Mathf.Lerp(118f, 38f, lift);
            py = lift * 0.03f;
            // Crossing 0.68 is the strike; t2 gates it to once per cycle.
            if (ph >= 0.68f && a.t2 < 0.68f)
              Dust(n.pos + new Vector2(f * 1.0f, 0.1f), 2, 0.6f, new Vector2(f * 0.3f, 0.4f));
            a.t2 = ph;
          } else { opos = new Vector2(f * 0.3f, 0.2f); rot = 0; }
          break;
        }
        case "news": {
          overlay = "ch_n_paper";
          front = true;
          float rustle = n.act ? Mathf.Sin(s * 6f) : 0f;
          // Working lifts the paper to 1.02 and rustles it; facing away it stays at +0.26 instead
          // of mirroring.
          opos = new Vector2(back ? 0.26f : f * 0.26f, (n.act ? 1.02f : 0.5f) + 0.05f * rustle);
          rot = n.act ? -f * 14f * rustle : 0;
          break;
        }
        case "churn": {
          // two-handed dash
          overlay = "ch_n_dasher";
          opos = new Vector2(0.42f, 0.34f + (n.act ? 0.13f * Mathf.Sin(s * 6.5f) : 0));
          front = true;
          py = n.act ? 0.012f * Mathf.Sin(s * 6.5f) : 0f;
          break;
        }
        case "rug": {
          // the overhead swing of a carpet beater
          overlay = "ch_n_beater";
          if (!n.act) { opos = new Vector2(f * 0.22f, 0.36f); rot = 180; break; }
          float ph = (s * 1.25f) % 1f;
          // Wind-up over 60% of a 0.8 s cycle, strike between 0.6 and 0.72, then rest.
          float strike = ph < 0.6f ? Mathf.SmoothStep(0, 1, ph / 0.6f)
            : ph < 0.72f ? 1 - (ph - 0.6f) / 0.12f : 0;
          opos = new Vector2(f * 0.22f, 0.74f);
          rot = -f * Mathf.Lerp(92f, -10f, strike);
          front = true;
          if (ph >= 0.72f && a.t2 < 0.72f) {    // the blow raises a dust cloud
            for (int i = 0; i < 4; i++)
              Puff(n.pos + new Vector2(f * Random.Range(0.9f, 1.3f), Random.Range(0.7f, 1.2f)), "fx_smoke",
                   new Color(0.72f, 0.62f, 0.48f, 0.5f), Random.Range(0.7f, 1.1f),
                   new Vector2(f * Random.Range(0.2f, 0.8f), Random.Range(0.1f, 0.5f)),
                   0.5f, 1.3f, a.sr.sortingOrder + 3);
            // Within 9 units the beat also makes a soft thud.
            if ((w.player.pos - n.pos).sqrMagnitude < 81) Snd.Play("HitThud", 0.16f, 0.8f, 0.08f); }
          a.t2 = ph;
          break;
        }
        case "errand": {
          // The fade value becomes the alpha of the body and, through pc, of any parcel overlay.
          pc = new Color(1f, 1f, 1f, n.fade);
          a.sr.color = pc;
          if (!n.load) break;
          overlay = "ch_n_parcel";
          opos = new Vector2(back ? 0 : f * 0.2f, 0.4f + (walks ? Mathf.Abs(Mathf.Sin(s * 9f)) * 0.03f : 0));
          break;
        }
        case "whittle": {
          // little cuts; a chip lifts off the tip
          float ph = (s * 0.3f) % 1f;
          overlay = "ch_n_whittle";
          front = true;
          float height = seated ? 0.14f : 0.5f;
          // Cuts run fast (sin of ph·60) during the first 70% of a ≈3.33 s cycle, then pause.
          float cut = ph < 0.7f ? Mathf.Sin(ph * 60f) : 0f;
          opos = new Vector2(0.05f + 0.03f * cut, height + 0.01f * cut);
          rot = -62f + 7f * cut;
          // A chip only at a cut peak within the cutting part, at most every 0.35 s.
          if (ph < 0.7f && cut > 0.9f && a.emitT <= 0) { a.emitT = 0.35f;
            Puff(n.pos + new Vector2(0.2f, height + 0.05f), "px", new Color(0.9f, 0.8f, 0.58f),
                 0.5f, new Vector2(Random.Range(0.2f, 0.8f), Random.Range(0.3f, 0.9f)),
                 1f, 1f, a.sr.sortingOrder + 3, 0f, 8f); }
          break;
        }
        case "read": {
          // the open paper held before the body, lowered now and then
          float ph = (s * 0.11f) % 1f;
          overlay = "ch_n_paperopen";
          front = true;
          // ph > 0.85 lowers the paper for the last ~15% of a ≈9.1 s cycle, about 1.4 s.
          opos = new Vector2(0, (seated ? 0.1f : 0.52f) - (ph > 0.85f ? 0.1f : 0f));
          break;
        }
        case "swig": {
          // slow pull-and-lower; the bottle hangs at his side
          float ph = (s + n.id) % 7.5f;
          overlay = "ch_n_bottle";
          front = true;
          // Raise over 0.35 s, hold until 1.5 s, lower by 1.85 s, then rest at the side.
          float up = ph < 0.35f ? ph / 0.35f : ph < 1.5f ? 1f : ph < 1.85f ? 1 - (ph - 1.5f) / 0.35f : 0;
          opos = Vector2.Lerp(new Vector2(f * 0.22f, 0.36f), new Vector2(f * 0.2f, 0.93f), up);
          rot = f * 125f * up;
          py = up > 0.9f ? 0.012f : 0f;                 // the back arches with the pull
          break;
        }
        case "smoke": {
          // A puff every 2.2 to 3.4 s regardless of activity.
          if (a.emitT <= 0) { a.emitT = Random.Range(2.2f, 3.4f);
            Puff(n.pos + new Vector2(f * 0.2f, 1.08f), "fx_smoke", new Color(0.82f, 0.8f, 0.76f, 0.45f),
                 1.6f, new Vector2(f * 0.12f, 0.45f), 0.25f, 0.8f, a.sr.sortingOrder + 3); }
          break;
        }
        case "feed": {
          // Feed scatters grain only while working, five grains at most every 0.7 s.
          if (n.act && a.emitT <= 0) { a.emitT = 0.7f;
            for (int i = 0; i < 5; i++)
              Puff(n.pos + new Vector2(f * 0.3f, 0.7f), "px", new Color(0.93f, 0.82f, 0.45f), Random.Range(0.4f, 0.65f),
                   new Vector2(f * Random.Range(0.6f, 1.8f), Random.Range(0.4f, 1.3f)), 1f, 1f, a.sr.sortingOrder + 2, 0f, 7f); }
          break;
        }
      }
      // While walking, this method leaves the body's local position alone.
      if (!walks) a.sr.transform.localPosition = new Vector3(0, py, 0);
      // For seated pawns this block is skipped and the second sprite's renderer is left untouched.
      if (!seated) {
        var ts = tag != null ? Art.TryGet(tag) : null;
        var tg = a.tag2;
        tg.enabled = ts != null;
        if (ts != null) {
          tg.sprite = ts;
          tg.color = Color.white;
          tg.flipX = false;
          tg.flipY = false;
          tg.sharedMaterial = Art.SpriteMat;
          tg.drawMode = SpriteDrawMode.Simple;
          // Placed in world space from the NPC position, not as a local offset.
          tg.transform.position = n.pos + typos;
          tg.transform.rotation = Quaternion.Euler(0, 0, tyrot);
          tg.transform.localScale = Vector3.one;
          // One above the body, so a front overlay at +2 still draws over it.
          tg.sortingOrder = a.sr.sortingOrder + 1;
        }
      }
      var extra = a.extra;
      // An overlay name with no loaded sprite disables the prop, as does a null name.
      var os = overlay != null ? Art.TryGet(overlay) : null;
      extra.enabled = os != null;
      if (os == null) return;
      extra.sprite = os;
      extra.color = pc;
      extra.flipX = false;
      extra.flipY = false;
      extra.sharedMaterial = Art.SpriteMat;
      extra.transform.position = n.pos + opos;
      extra.transform.rotation = Quaternion.Euler(0, 0, rot);
      var b = os.bounds.size;
      // A zero psz keeps native size; otherwise the scale divides target size by sprite size, so a
      // sprite 0.1 wide with psz.x 0.22 gets x scale 2.2, and Max stops a division by zero.
      extra.transform.localScale = psz == Vector2.zero ? Vector3.one
        : new Vector3(psz.x / Mathf.Max(0.001f, b.x), psz.y / Mathf.Max(0.001f, b.y), 1);
      // +2 draws over the body and tag; −1 puts the prop just behind the body.
      extra.sortingOrder = a.sr.sortingOrder + (front ? 2 : -1);
    }

    /// <summary>
    /// Deactivates and pools every live effect, disables every decal, and restarts decal reuse at
    /// index 0.
    /// </summary>
    void ClearFx() {
      foreach (var f in fxs) { f.go.SetActive(false); fxPool.Push(f); }
      fxs.Clear();
      foreach (var d in decals) d.enabled = false;
      decalNext = 0;
    }
  }
}
