/*
 * Updates the on-screen actor for each simulation bullet and bomb every frame, and maps props and
 * sign ids to art names and sign styles. SyncBullet and SyncBomb fetch the actor for the entity's
 * id with Get, then set its position, sprite, rotation, scale, sort order and glow from the
 * entity's fields, and spawn particles through Puff. Animation frames come from elapsed time plus
 * the entity id, so shots fired together do not animate in lockstep. When art is missing, a frame
 * sequence falls back to a single sprite and then to a generic sprite.
 */
using UnityEngine;
using Rogue.Sim;
using GameObject = UnityEngine.GameObject;

namespace Rogue.View
{
    public partial class WorldView : MonoBehaviour
    {
        /// <summary>
        /// The time argument picks animation frames; dt scales the odds of spawning particles this
        /// frame.
        /// </summary>
        void SyncBullet(Bullet b, float time, float dt)
        {
            var a = Get(b.id);
            a.go.transform.position = b.pos;
            float ang = Mathf.Atan2(b.vel.y, b.vel.x) * Mathf.Rad2Deg;
            // Shared frame counter at 14 per second, offset by id: time 1.0 and id 3 give 17, so a
            // four-frame sequence shows 17 & 3 = 1.
            int i = (int)(time * 14 + b.id);
            Sprite sp;
            bool rotate = true;
            bool foldE = false;
            // Sprite choice by what the shot is. Named ammo first.
            if (b.proj != null && b.proj != "judgement") {
                // Named ammo gets 8, 4 or 2 frames; 0 means a single sprite is looked up instead.
                // "judgement" skips this block and falls through to the later branches.
                int frames = b.proj == "hatchet" || b.proj == "knife" ? 8
                       : b.proj == "card" || b.proj == "bola" || b.proj == "pickaxe" ? 4
                       : b.proj == "firearrow" || b.proj == "firepellet" || b.proj == "cannonball" || b.proj == "flare" || b.proj == "venom" || b.proj == "ember" ? 2 : 0;
                var seq = frames > 0 ? Art.SeqOpt("pj_" + b.proj, frames) : null;
                // A big arrow uses the "pj_arrow_full" art; other single-frame ammo uses "pj_"
                // plus its name.
                var single = frames == 0 ? Art.TryGet("pj_" + (b.proj == "arrow" && b.big ? "arrow_full" : b.proj)) : null;
                bool spin = frames >= 4;  // rotation frames so the bladed ones tumble
                // Spinning ammo steps at 22 frames per second: a hatchet at time 0.5 with id 2
                // gives (11 + 2) % 8 = 5. If the expected sequence is missing, both seq and single
                // are null, so the generic enemy, knife or player sprite is used.
                sp = seq != null ? seq[(int)(time * (spin ? 22 : 12) + b.id) % frames]
                   : single ?? Art.Get(b.enemy ? "pj_enemy" : b.proj == "knife" || b.proj == "hatchet" ? "pj_knife" : "pj_player");
                // Tumbling sequences keep their drawn orientation; only non-spinning art, or the
                // fallback when the sequence is missing, turns to face the velocity.
                rotate = !spin || seq == null;
            } else
            if (!b.enemy && b.wid != null && !b.golden && Art.SeqOpt("pj_w_" + b.wid, 2) != null) {
                // The weapon's own two-frame shot; enemy shots and golden rounds never take this
                // branch. Skull shots stay upright and are mirrored by flipX further down.
                sp = Art.SeqOpt("pj_w_" + b.wid, 2)[i & 1];
                if (b.wdef != null && b.wdef.skull) rotate = false;
            } else
            if (b.enemy) { var seq2 = Art.SeqOpt("pj_enemy", 4); sp = seq2 != null ? seq2[i & 3] : Art.Get("pj_enemy"); rotate = false; }
            else if (b.knife) { var seq3 = Art.SeqOpt("pj_knife", 8); sp = seq3 != null ? seq3[(int)(time * 24 + b.id) & 7] : Art.Get("pj_knife"); rotate = seq3 == null; }
            else if (b.golden) { var seq4 = Art.SeqOpt("pj_gold", 4); sp = seq4 != null ? seq4[i & 3] : Art.Get("pj_player"); foldE = seq4 != null; }
            else if (b.pierce > 50 || b.throughWalls) sp = Art.TryGet("pj_slug") ?? Art.Get("pj_player");
            else if (b.knock >= 3f) { var seq5 = Art.SeqOpt("pj_pellet", 2); sp = seq5 != null ? seq5[i & 1] : Art.Get("pj_player"); }
            else { var seq6 = Art.SeqOpt("pj_bullet", 4); sp = seq6 != null ? seq6[i & 3] : Art.Get("pj_player"); }
            a.sr.sprite = sp;
            // Rotation goes on the sprite's child transform, not the root, so the root stays at
            // the bullet position with no turn.
            a.sr.transform.localRotation = Quaternion.Euler(0, 0, rotate ? ang : 0);
            // golden rounds are twice the size: a trail of gold on screen reads instantly
            int sc = (b.golden && !foldE) || b.proj == "pickaxe" || b.proj == "cannonball" || b.proj == "hook" || (b.big && (b.proj == "venom" || b.proj == "ember")) || b.wid == "bolas" || b.proj == "hatchet" ? 2 : 1;
            // Hook and harpoon shots draw a rope; the line is switched off for every other shot.
            bool harpoon = b.proj == "hook" || b.proj == "harpoon";
            a.line.enabled = harpoon;
            if (harpoon) {
                // Enemy ropes start at the boss torso, or at the bullet itself when there is no
                // boss, which gives a zero-length line. Player ropes start at the player torso.
                var origin = b.enemy ? (w.boss != null ? Rogue.Sim.World.Torso(w.boss, w.boss.def.scale) : b.pos) : Rogue.Sim.World.Torso(w.player, 1f);
                a.line.SetPosition(0, origin); a.line.SetPosition(1, b.pos);
                a.line.endColor = a.line.startColor = new Color(0.9f, 0.85f, 0.7f, 0.9f);
                a.line.widthMultiplier = 0.04f;
            }
            // Applies the 1-or-2 size chosen above.
            a.sr.transform.localScale = new Vector3(sc, sc, 1);
            // The gold tint applies only to a golden round with no ammo name when the gold
            // sequence is missing (foldE false, scale 2), so the plain player sprite still reads
            // as gold.
            a.sr.color = b.golden && !foldE && sc == 2 && b.proj == null ? new Color(1f, 0.82f, 0.25f) : Color.white;
            // Enemy shots sort above player shots.
            a.sr.sortingOrder = b.enemy ? 21000 : 20000;
            if (b.special == WeaponSpecial.Harpoon && b.back) // reeling back: spear points the way it's going
                a.sr.transform.localRotation = Quaternion.Euler(0, 0, ang + 180);
            // Skull shots are never rotated, so flipping them is what turns them left.
            a.sr.flipX = b.wdef != null && b.wdef.skull && b.vel.x < 0;
            // Chance per frame is dt × 45: at 60 fps (dt about 0.0167) that is about 0.75, so
            // smoke comes out nearly every frame.
            if (!b.enemy) { if ((b.proj == "flare" || (b.wdef != null && b.wdef.skull)) && Random.value < dt * 45f) { Puff(b.pos, "fx_smoke", b.proj == "flare" ? new Color(0.95f, 0.62f, 0.5f, 0.55f) : new Color(0.55f, 0.55f, 0.6f, 0.5f), b.proj == "flare" ? 0.7f : 0.5f, Vector2.up * 0.35f + Random.insideUnitCircle * 0.2f, 0.35f, 1f, 19500); } }
            // flares build everywhere they fly, not just for their owner
            if ((b.proj == "flare") && Random.value < dt * 30f) Puff(b.pos, "px", new Color(1f, 0.6f, 0.25f), 0.3f, Random.insideUnitCircle * 1.2f, 0.6f, 0.2f, 19900);
            // The glow is off only for ordinary, non-big arrows.
            a.glow.enabled = b.proj != "arrow" || b.big;
            a.glow.sprite = Art.Glow;
            a.glow.sharedMaterial = Art.AddMat;
            // Kept one step below the sprite so it reads as a halo behind it.
            a.glow.sortingOrder = a.sr.sortingOrder - 1;
            if (b.enemy) {
                // Enemy glow pulses between 0.47 and 0.63 in scale and never turns.
                float es = 0.55f + 0.08f * Mathf.Sin(time * 22 + b.id);
                a.glow.transform.position = b.pos; a.glow.transform.rotation = Quaternion.identity;
                a.glow.transform.localScale = new Vector3(es, es, 1);
                a.glow.color = new Color(1f, 0.25f, 0.08f, 0.65f);
            } else {
                Vector2 dir = b.vel.normalized;
                // Streak length follows speed: a speed of 20 gives 0.9, clamped to 0.5–1.4, and
                // golden rounds get 1.5×, so 0.9 becomes 1.35. Knives are fixed at 0.3.
                float len = b.knife ? 0.3f : Mathf.Clamp(b.vel.magnitude * 0.045f, 0.5f, 1.4f) * (b.golden ? 1.5f : 1f);
                // Pulled back along the direction of travel by 45% of its length so the streak
                // trails the shot.
                a.glow.transform.position = b.pos - dir * len * 0.45f;
                a.glow.transform.rotation = Quaternion.Euler(0, 0, ang);
                a.glow.transform.localScale = new Vector3(len * 0.5f, b.golden ? 0.2f : 0.11f, 1);
                a.glow.color = b.golden ? new Color(1f, 0.75f, 0.2f, 0.9f) : b.crit ? new Color(1f, 0.6f, 0.3f, 0.8f) : new Color(1f, 0.85f, 0.5f, 0.6f);
                // golden rounds shower sparks on the way
                if (b.golden && Random.value < dt * 30f)
                    Puff(b.pos + Random.insideUnitCircle * 0.1f, "fx_glint", new Color(1f, 0.85f, 0.4f), 0.3f, Vector2.zero, 1f, 1f, 20500);
            }
        }
        /// <summary>
        /// Traps and kegs stand still and return early; thrown bombs spin, flash once landed and
        /// emit sparks.
        /// </summary>
        void SyncBomb(Bomb b, float time, float dt)
        {
            var a = Get(b.id);
            a.go.transform.position = b.pos;
            if (b.kind == BombKind.Trap || b.keg) {
                // a standing keg / mounted trap: not airborne, glows dead red
                a.sr.sharedMaterial = Art.SpriteMat;
                // A keg prefers the whiskey barrel art and falls back to the plain barrel.
                a.sr.sprite = b.keg ? Art.TryGet("ut_whiskeybarrel") ?? Art.Get("prop_barrel") : Art.Get("hz_trap");
                a.sr.transform.localPosition = new Vector3(0, b.height + 0.15f, 0);
                a.sr.transform.localRotation = Quaternion.Euler(0, 0, time * (b.keg ? -420f : 600f)); // counter-spin
                a.sr.transform.localScale = Vector3.one * (b.keg ? 1.5f : 1f);
                a.sr.sortingOrder = Order(b.pos.y, 3);
                Shadow(a, b.pos, b.keg ? 1f : 0.7f, b.height);
                SetFlash(a, 0f, Color.white);
                a.glow.enabled = true;
                a.glow.sprite = Art.Get("fx_ring");
                a.glow.sharedMaterial = Art.SpriteMat;
                // The ring marks the target point b.to, not where the object is now.
                a.glow.transform.position = b.to;
                a.glow.transform.rotation = Quaternion.identity;
                // A keg's ring is twice its blast radius (radius 1.5 gives 3), pulsing between 70%
                // and 100%; a trap's base size is fixed at 1.3. The y axis is squashed to 0.75 to
                // lie on the ground.
                float rr = (b.keg ? b.radius * 2f : 1.3f) * (0.85f + 0.15f * Mathf.Sin(time * 12));
                a.glow.transform.localScale = new Vector3(rr, rr * 0.75f, 1);
                a.glow.color = b.byPlayer ? new Color(1f, 0.8f, 0.4f, 0.4f) : new Color(1f, 0.3f, 0.22f, 0.55f);
                a.glow.sortingOrder = GroundFx;
                return;
            }
            // Shells have four frames; bottles and dynamite have eight.
            var spins = b.kind == BombKind.Shell ? Art.SeqOpt("pj_shell", 4) : Art.SeqOpt(b.kind == BombKind.Bottle ? "pj_bottle" : "pj_dynamite", 8);
            // shells keep their motion on both passes (and loop): a shell in flight has to read
            if (b.kind == BombKind.Shell && spins != null) spins = new[] { spins[0], spins[1], spins[2], spins[3], spins[0], spins[1], spins[2], spins[3] };
            // The & 7 index needs eight entries, which is why shell frames were doubled above. A
            // landed bomb shows frame 0.
            a.sr.sprite = spins != null ? spins[b.landed ? 0 : ((int)(time * 16 + b.id)) & 7] : Art.Get(b.kind == BombKind.Bottle ? "pj_bottle" : "pj_dynamite");
            a.sr.transform.localPosition = new Vector3(0, b.height + 0.15f, 0);
            // upright at rest or when the sprite has its own spin frames
            a.sr.transform.localRotation = b.landed || spins != null ? Quaternion.identity : Quaternion.Euler(0, 0, time * 720f);
            // Shells draw at normal size; bottles and dynamite at double.
            float bs = b.kind == BombKind.Shell ? 1f : 2f;
            a.sr.transform.localScale = new Vector3(bs, bs, 1);
            a.sr.sortingOrder = Order(b.pos.y, 3);
            // shadow on the ground
            Shadow(a, b.pos, 0.7f, b.height);
            // A landed bomb flashes on and off every 1/14 s as a fuse warning.
            SetFlash(a, b.landed && (int)(time * 14) % 2 == 0 ? 1f : 0f, new Color(1f, 0.9f, 0.5f));
            // emitT is a per-actor countdown that releases one spark at most every 0.03 s, but
            // never more than one per frame, however large dt gets.
            a.emitT -= dt;
            if (a.emitT <= 0) { a.emitT = 0.03f; Puff(b.pos + Vector2.up * (b.height + 0.35f), "px", new Color(1f, 0.85f, 0.35f), 0.25f, Random.insideUnitCircle * 1.2f + Vector2.up, 0.5f, 0.15f, Above); }
            a.glow.enabled = true;
            a.glow.sprite = Art.Get("fx_ring");
            a.glow.sharedMaterial = Art.SpriteMat;
            a.glow.transform.position = b.to;
            a.glow.transform.rotation = Quaternion.identity;
            // The ring is the blast diameter (radius 2 gives 4); in flight it pulses between 60%
            // and 100%, and once landed it holds full size.
            float rad = b.radius * 2f * (b.landed ? 1f : 0.8f + 0.2f * Mathf.Sin(time * 12));
            a.glow.transform.localScale = new Vector3(rad, rad * 0.75f, 1);
            // Enemy rings flicker in alpha between 0.3 and 0.8; player rings stay a steady pale
            // gold.
            a.glow.color = b.byPlayer ? new Color(1f, 0.8f, 0.4f, 0.4f) :
                new Color(1f, 0.2f, 0.1f, 0.55f + 0.25f * Mathf.Sin(time * 20));
            a.glow.sortingOrder = GroundFx; // blast ring on the ground
        }
        /// <summary>
        /// Any kind not listed falls back to the crate art; only tables change art with state,
        /// depending on whether they are flipped.
        /// </summary>
        static string PropSprite(Prop p)
        {
            switch (p.kind) {
                case PropKind.Crate:     return "prop_crate";
                case PropKind.Barrel:    return "prop_barrel";
                case PropKind.Tnt:       return "prop_tnt";
                case PropKind.Table:     return p.flipped ? "prop_table_flipped" : "prop_table";
                case PropKind.Rock:      return "prop_rock";
                case PropKind.Hay:       return "prop_hay";
                case PropKind.Stump:     return "prop_stump";
                case PropKind.Bush:      return "prop_bush";
                case PropKind.Wagon:     return "prop_wagon";
                case PropKind.Cactus:    return "prop_cactus";
                case PropKind.Pine:      return "prop_pine";
                case PropKind.DeadTree:  return "prop_deadtree";
                case PropKind.Cotton:    return "prop_cotton";
                case PropKind.Lamp:      return "prop_lamp";
                case PropKind.Tombstone: return "prop_tombstone";
                default:                 return "prop_crate";
            }
        }
        /// <summary>
        /// Each known id gets fixed text, font, ink colour and size values, and only the church
        /// sets dy. Unknown ids get a style with no text set.
        /// </summary>
        static Sign SignStyle(string id)
        {
            switch (id) {
                case "saloon":  return new Sign { text = "Lucky Dollar Saloon", font = "Sancreek-Regular", ink = new Color(0.45f, 0.05f, 0.03f), upper = true, size = 0.10f, room = 6.1f };
                case "gunsmith":return new Sign { text = "Kane & Sons Gunsmiths", font = "TrailWanted-Regular", ink = new Color(0.91f, 0.86f, 0.75f), upper = true, size = 0.13f, room = 6.25f };
                case "store":   return new Sign { text = "Quill's General Store", font = "Smokum-Regular", ink = new Color(0.02f, 0.16f, 0.06f), upper = true, size = 0.15f, room = 5.8f };
                case "doctor":  return new Sign { text = "Dr. Pratt", font = "SpecialElite-Regular", ink = Color.black, upper = true, size = 0.13f, room = 4.3f };
                case "bank":    return new Sign { text = "First Bank of Dusty Hollow", font = "Sancreek-Regular", ink = new Color(0.93f, 0.77f, 0.38f), upper = true, size = 0.12f, room = 6.5f };
                case "sheriff": return new Sign { text = "Sheriff's Office", font = "TrailWanted-Regular", ink = new Color(0.07f, 0.04f, 0.02f), upper = true, size = 0.13f, room = 5.6f };
                case "church":  return new Sign { text = "Dusty Hollow Chapel", font = "SpecialElite-Regular", ink = new Color(0.12f, 0.09f, 0.07f), upper = true, size = 0.12f, dy = -0.03125f, room = 5.9f };
                case "stable":  return new Sign { text = "Ortega Livery & Stable", font = "Smokum-Regular", ink = Color.black, upper = true, size = 0.15f, room = 5.5f };
                default:        return new Sign { font = "TrailWanted-Regular", ink = new Color(0.22f, 0.1f, 0.05f), upper = true, size = 0.07f, room = 6.9f };
            }
        }
    }
}
