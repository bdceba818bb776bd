/*
 * Draws the per-frame look of mounts, pickups on the ground and the player's item effects, reading
 * sim state from `w` and writing to pooled sprite renderers. SyncMount derives a mount kind from
 * the player's state each frame. It keeps mountKind, mountView, mountFace and mountSeq between
 * frames, so it can spawn a runaway effect when a ride ends and apply hysteresis to the view
 * choice. SyncRodeo copies the targeted actor's sprite onto a screen-space canvas, created on
 * first use, as a flashing marker. SyncDown, SyncItemKit and ItemPose layer poses and effects on
 * top, and ItemEvent maps each sim event to sounds, particles and HUD text.
 */
using UnityEngine;
using UnityEngine.UI;
using Rogue.Sim;

namespace Rogue.View
{
    // Mounts under the rider, the rodeo target marker, the downed pose, and the item kit's
    // effects and event cues.
    public partial class WorldView : MonoBehaviour
    {
        /// <summary>
        /// Draws a bouncing pickup: a wolf runs along the ground, and anything else is drawn as a
        /// spinning badge star or a twirling hat.
        /// </summary>
        void SyncBouncer(Bouncer b, float time, float dt)
        {
            // Renderers come from a pool keyed by id, so every field set below has to be set on
            // every path.
            var a = Get(b.id);
            // A pooled renderer may have last drawn as a rider: wipe it before repainting.
            a.sr.sharedMaterial = Art.SpriteMat;
            a.sr.enabled = true;
            a.sr.color = Color.white;
            if (b.kind == "wolf")
            {
                // The wolf: a side-run loop, on the ground.
                var p = b.pos + Vector2.down * 0.5f;
                var run = Art.SeqOpt("an_wolf_side_run", 12);
                a.go.transform.position = p;
                // The run frame comes from spin, not time: spin 0.5 gives (int)17 % 12 = frame 5.
                // If the run sequence is missing, one still wolf sprite is used.
                a.sr.sprite = run != null ? run[(int)(b.spin * 34f) % 12] : Art.Get("an_wolf_1");
                a.sr.flipX = b.vel.x < 0;
                a.sr.transform.localPosition = Vector3.zero;
                a.sr.transform.localRotation = Quaternion.identity;
                a.sr.transform.localScale = Vector3.one;   // reset any chase-latched squash/mirror
                // Sorted by the foot point's y, so the wolf layers with actors standing at the
                // same depth.
                a.sr.sortingOrder = Order(p.y);
                Shadow(a, p, 1.1f, 0);
                a.ghostT -= dt;
                // Each time the timer runs out, it resets to 0.045 s and drops one afterimage plus
                // a dust puff blown opposite to the velocity. That is at most one per frame.
                if (a.ghostT <= 0) { a.ghostT = 0.045f; Ghost(a.sr, new Color(0.8f, 0.85f, 1f, 0.4f), 0.18f); Dust(p, 1, 0.6f, -b.vel * 0.05f); }
                return;
            }
            bool badge = b.kind == "badge";
            a.go.transform.position = b.pos;                                   // on the ground
            // If the star or hat art is missing, a glint sprite is drawn instead.
            a.sr.sprite = Art.TryGet(badge ? "rl_star_chief" : "rl_hat_sombrero") ?? Art.Get("fx_glint");
            a.sr.flipX = false;
            a.sr.transform.localPosition = Vector3.zero;
            a.sr.transform.localRotation = Quaternion.Euler(0, 0,              // star spins, hat wobbles
                badge ? -b.spin * 1300f : Mathf.Sin(b.spin * 30f) * 16f);
            float s = badge ? 1.25f : 1.7f;
            a.sr.transform.localScale = badge ? new Vector3(s, s, 1)
                : new Vector3(s * (0.86f + 0.14f * Mathf.Abs(Mathf.Cos(b.spin * 22f))), s, 1); // hat twirls
            a.sr.sortingOrder = Above;                                         // above the floor FX
            // The shadow sits 0.7 below the sprite's pivot.
            Shadow(a, b.pos + Vector2.down * 0.7f, 0.7f, 0.7f);
            a.ghostT -= dt;
            // The trail is denser than the wolf's (every 0.03 s). The badge also has a 50% chance
            // per trail step of a glint within 0.2 units.
            if (a.ghostT <= 0) { a.ghostT = 0.03f; Ghost(a.sr, badge ? new Color(0.75f, 0.85f, 1f, 0.5f) : new Color(1f, 0.85f, 0.5f, 0.4f), 0.16f); if (badge && Random.value < 0.5f) Puff(b.pos + Random.insideUnitCircle * 0.2f, "fx_glint", new Color(0.85f, 0.92f, 1f), 0.3f, Vector2.zero, 1, 1, Above); }
            a.emitT -= dt;
            if (a.emitT <= 0)
            {
                // A swish every 0.16 s. The badge plays at pitch 1.5 and the hat at 0.8.
                a.emitT = 0.16f;
                Snd.Play("KnifeSwish", 0.18f, badge ? 1.5f : 0.8f, 0.1f);
            }
        }

        // The rider's lift above the seat while mounted.
        float MountLift(Player p, float time)
        {
            // No lift in a cart or boat, or when dead. These are the same cases in which SyncMount
            // draws no mount.
            if (p.cart != null || p.boat != null || w.playerDead) return 0;
            // Bull ride: the seat height plus a fast jitter of up to 0.05 and a hop of up to 0.16.
            // Max(0, sin) keeps only the upper half-wave, so the rider never dips below the seat.
            if (p.chargeT > 0) return BullSeat[mountView] + Mathf.Abs(Mathf.Sin(time * 34)) * 0.05f + Mathf.Max(0, Mathf.Sin(time * 13)) * 0.16f;
            // Horse ride: the bob only runs when sqrMagnitude > 1, which means a speed above 1
            // unit/s.
            if (p.horseT > 0) return HorseSeat[mountView] + (p.vel.sqrMagnitude > 1f ? Mathf.Abs(Mathf.Sin(time * 15)) * 0.06f : 0);
            return 0;
        }

        // Mount + rider composition: 1 horse, 2 bison, 3 wagon.
        void SyncMount(Vector2 real, float time, float dt)
        {
            var p = w.player;
            if (mountSr == null) mountSr = ItemSr("Mount");
            // Priority decides the kind: cart, boat or death give 0, then charging gives 2, riding
            // gives 1, and a wagon still on its way gives 3.
            int kind = p.cart != null || p.boat != null || w.playerDead ? 0
                : p.chargeT > 0 ? 2 : p.horseT > 0 ? 1 : p.horseWait > 0 ? 3 : 0;
            string horseCoat = Town.Coat(w.run.services);
            // The coat-specific run comes first, then a generic big run. The last fallback uses
            // Seq rather than SeqOpt.
            var runSeq = Art.SeqOpt("horse_r_" + horseCoat, 15) ?? Art.SeqOpt("horse_big_run", 15) ?? Art.Seq("horse_ride", 15);
            var idleSeq = Art.SeqOpt("horse_c_" + horseCoat, 4) ?? Art.SeqOpt("horse_big_idle", 4);
            var bisonSeq = Art.SeqOpt("an_bison_side_run", 12);
            if (mountOver == null) mountOver = ItemSr("MountOver");
            if (kind == 0)
            {
                // A horse or bison that ended rides off from its last place.
                if ((mountKind == 1 || mountKind == 2) && mountSr.sprite != null && !w.playerDead)
                {
                    // The last frame's front/back sequence is reused only if it was a run (more
                    // than 4 frames; idle sequences have 4). Otherwise the side run is used.
                    var seq = mountView != 0 && mountSeq != null && mountSeq.Length > 4 ? mountSeq
                        : mountKind == 2 ? bisonSeq : runSeq;
                    int n = seq != null ? seq.Length : 0;
                    var fx = NewFx(mountSr.transform.position, mountSr.sprite, 0.9f, mountSr.sortingOrder);
                    // The sequence is repeated twice so it loops during the effect. A 15-frame run
                    // becomes 30 frames.
                    if (n > 0) { var all = new Sprite[n * 2]; for (int k = 0; k < all.Length; k++) all[k] = seq[k % n]; fx.frames = all; }  // looped the dismount
                    fx.sr.flipX = mountView == 0 && mountFace < 0;
                    // The runaway moves 13 units/s down for the front view, up for the back view,
                    // or sideways along the last facing.
                    fx.vel = mountView == 1 ? new Vector3(0, -13f, 0) : mountView == 2 ? new Vector3(0, 13f, 0)
                             : new Vector3(mountFace * 13f, 0, 0);
                    fx.c1 = new Color(1, 1, 1, 0);
                }
            }
            // Stored for the next frame's ride-ended check.
            mountKind = kind;
            mountSr.enabled = kind != 0;
            if (kind == 0)
            {
                mountOver.enabled = false;
                mountView = 0;
                return;
            }
            var a = Get(p.id);
            // Bison and wagon always count as moving. A horse counts as moving only above 1
            // unit/s, and below that it uses the idle sequence.
            bool moving = kind != 1 || p.vel.sqrMagnitude > 1f;
            // The bison faces its charge direction. Otherwise the facing follows velocity while
            // moving, or aim while standing.
            Vector2 face = kind == 2 ? p.chargeDir
                : (p.vel.sqrMagnitude > 1f ? p.vel : p.aim);
            // Facing flips only when x is clearly non-zero, so running nearly straight up or down
            // keeps the previous side.
            if (Mathf.Abs(face.x) > 0.15f) mountFace = face.x < 0 ? -1 : 1;
            if (kind == 3)
            {
                mountView = 0;     // the wagon has no rear view art
            }
            else if (moving)
            {
                // Hysteresis example: for face (1, 1), a side view stays side because 1 > 1.5 is
                // false. A vertical view stays vertical because 1 > 0.75. The view changes only
                // once one axis clearly leads.
                float ax = Mathf.Abs(face.x), ay = Mathf.Abs(face.y);
                // hysteresis: the vertical views only once the vertical lead is clear
                if (mountView == 0 ? ay > ax * 1.5f : ay > ax * 0.75f)
                    mountView = face.y < 0 ? 1 : 2;
                else
                    mountView = 0;
            }
            var pos = real + Vector2.down * 0.2f;
            if (kind == 3)
            {
                // the wagon rolls in from behind while it is on its way
                mountFace = p.aim.x < 0 ? -1 : 1;
                // The offset is 11 units behind the facing when horseWait is 0.55 and shrinks to 0
                // as the wait counts down. The facing here follows aim, overriding the value set
                // above.
                pos += Vector2.left * mountFace * (p.horseWait / 0.55f) * 11f;
            }
            Sprite[] mseq;
            // The bison only has a run cycle. It never idles.
            if (kind == 2) mseq = bisonSeq;
            else mseq = !moving ? (idleSeq ?? runSeq) : runSeq;
            // Front/back views, with the back view's over layer drawn above the rider.
            Sprite[] over = null;
            if (mountView != 0)
            {
                string v = mountView == 1 ? "f" : "b";
                var viewSeq = kind == 2 ? Art.SeqOpt(mountView == 1 ? "an_bison_front_run" : "an_bison_back_run", 12)
                    : moving ? Art.SeqOpt("horse_r" + v + "_" + horseCoat, 15) : Art.SeqOpt("horse_c" + v + "_" + horseCoat, 4);
                // If a direction's art is missing, the view drops back to the side view. That also
                // resets the value the next frame's hysteresis reads.
                if (viewSeq == null) mountView = 0;
                else
                {
                    mseq = viewSeq;
                    // Only the back view has an over layer: the part of the mount that hides the
                    // rider's legs.
                    if (mountView == 2)
                        over = kind == 2 ? Art.SeqOpt("an_bison_back_run_over", 12)
                            : moving ? Art.SeqOpt("horse_rbo_" + horseCoat, 15) : Art.SeqOpt("horse_cbo_" + horseCoat, 4);
                }
            }
            mountSeq = mseq;
            // The bison runs at 34 frames/s and a moving horse uses the Gallop timing. Idle runs
            // at 2.5 frames/s, so time 1.0 with 4 idle frames gives 2 % 4 = frame 2.
            int mi = mseq == null ? 0 : kind == 2 ? (int)(time * 34) % mseq.Length
                : moving ? Art.Gallop(time, 30f) % mseq.Length : (int)(time * 2.5f) % mseq.Length;
            // With no sequence at all, a single fixed horse sprite is used.
            mountSr.sprite = mseq == null ? Art.Get("horse_ride_0") : mseq[mi];
            mountSr.flipX = mountView == 0 && mountFace < 0;
            mountSr.transform.position = pos;
            mountSr.transform.localScale = Vector3.one;
            mountSr.color = Color.white;
            mountSr.sortingOrder = Order(real.y) - (over != null ? 6 : 0);
            mountOver.enabled = over != null;
            if (over != null)
            {
                // The index is taken modulo the over sequence's own length, in case it differs
                // from the main sequence's.
                mountOver.sprite = over[mi % over.Length];
                mountOver.transform.position = pos;
                mountOver.color = Color.white;
                mountOver.sortingOrder = Order(real.y);
            }
            // Mount shadow
            a.shadow.enabled = true;
            a.shadow.transform.position = new Vector3(pos.x, pos.y + 0.1f, 0);
            // Wide for the side view, tall and narrow for the front/back views, matching the
            // body's footprint.
            a.shadow.transform.localScale = mountView == 0 ? new Vector3(2.4f, 2.4f, 1) : new Vector3(1.5f, 2.8f, 1);
            a.shadow.color = Color.white;
            // Dust is kicked out behind the mount: opposite the facing for the side view, and up
            // or down for the vertical views.
            Vector2 stepDir = mountView == 0 ? Vector2.left * mountFace
                : mountView == 1 ? Vector2.up : Vector2.down;
            // Chance per frame is dt × 26, about 26 puffs a second at normal frame rates.
            if (moving && Random.value < dt * 26f)
            {
                Dust(pos + stepDir * 0.7f + Vector2.up * 0.15f, 1, kind == 2 ? 1.3f : 0.9f, stepDir * 1.5f);
            }
            // --- RIDER ---
            if (kind == 3) return;
            // The bison rocks the rider ±13 degrees.
            if (kind == 2) { a.sr.transform.localRotation = Quaternion.Euler(0, 0, Mathf.Sin(time * 13) * 13); a.sr.color = Color.white; }
            int baseOrder = Order(real.y);
            a.sr.sortingOrder = baseOrder - 3;
            // The held item goes in front of the rider unless aim points well upward (y ≥ 0.45).
            // In that case it goes one step behind the rider.
            int extraOrder = p.aim.y < 0.45f ? baseOrder + 3 : a.sr.sortingOrder - 1;
            // The shift is measured before the extra layer moves. It is then applied to the arm,
            // hand and tags, so they keep their order relative to the held item.
            int shift = extraOrder - a.extra.sortingOrder;
            a.extra.sortingOrder = extraOrder;
            // the arm, hand and tags move with the rider's held item
            if (armSr != null)
            {
                armSr.sortingOrder += shift;
                handSr.sortingOrder += shift;
            }
            if (a.tag.enabled) a.tag.sortingOrder += shift;
            if (a.tag2.enabled) a.tag2.sortingOrder += shift;
            a.emitT -= dt;
            if (moving && a.emitT <= 0)
            {
                // Hoofbeats: faster, louder and lower for the bison than for the horse.
                a.emitT = kind == 2 ? 0.09f : 0.14f;
                Snd.Play(StepSound(), kind == 2 ? 0.34f : 0.26f, kind == 2 ? 0.6f : 0.8f, 0.12f);
            }
        }

        // The bucking marker: a screen image drawn at the bull's exact current size and pose.
        public void SyncRodeo(float time)
        {
            // Nothing to read before the world exists.
            if (w == null) return;
            var p = w.player;
            bool rodeo = p.chargeT > 0 && !w.playerDead;
            // PostFx is told on every call, so the effect also switches off when the charge ends.
            PostFx.Rodeo(rodeo);
            var bull = rodeo ? p.bullAt : null;
            Actor a = null;
            var cam = Camera.main;
            bool show = bull != null && cam != null && actors.TryGetValue(bull.id, out a)
                && a.sr.enabled && a.sr.sprite != null;
            // The canvas and image are built only the first time a marker is needed.
            if (rodeoMark == null)
            {
                if (!show) return;
                rodeoCanvas = UiKit.Canvas("Rodeo", 5);
                rodeoCanvas.transform.SetParent(transform, false);
                var go = new GameObject("Target", typeof(RectTransform));
                go.transform.SetParent(rodeoCanvas.transform, false);
                rodeoMark = go.AddComponent<Image>();
                rodeoMark.raycastTarget = false;
                // A private material copy, so setting its flash values does not affect the shared
                // sprite material.
                rodeoMat = new Material(Art.SpriteMat);
                rodeoMat.SetFloat("_ShadeOn", 0);
                rodeoMat.SetColor("_FlashColor", new Color(1f, 0.06f, 0.03f));
                rodeoMark.material = rodeoMat;
                var rect = rodeoMark.rectTransform;
                // Both anchors at bottom-left, so the rect's position is in screen pixels as
                // returned by WorldToScreenPoint.
                rect.anchorMin = rect.anchorMax = Vector2.zero;
            }
            rodeoMark.enabled = show;
            if (!show) return;
            var sprite = a.sr.sprite;
            var t = a.sr.transform;
            // Screen pixels per world unit for an orthographic camera. A height of 1080 with size
            // 5 gives 108.
            float pixelsPerUnit = cam.pixelHeight / (cam.orthographicSize * 2f);
            var rt = rodeoMark.rectTransform;
            rodeoMark.sprite = sprite;
            // The sprite's pixel pivot converted to 0..1, so the image turns and scales about the
            // same point as the world sprite.
            rt.pivot = new Vector2(sprite.pivot.x / sprite.rect.width, sprite.pivot.y / sprite.rect.height);
            // The sprite's world size times pixels per unit, divided by the canvas scale. A 64 px
            // sprite at 32 ppu is 2 units, which is 216 px, or 108 at scaleFactor 2. The Max
            // guards against dividing by zero.
            rt.sizeDelta = sprite.rect.size / sprite.pixelsPerUnit * pixelsPerUnit / Mathf.Max(0.01f, rodeoCanvas.scaleFactor);
            var screen = cam.WorldToScreenPoint(t.position);
            screen.z = 0;
            rt.position = screen;
            rt.rotation = t.rotation;
            var ls = t.lossyScale;
            // An Image has no flipX, so a flipped sprite is mirrored with a negative x scale.
            rt.localScale = new Vector3(ls.x * (a.sr.flipX ? -1 : 1), ls.y, 1);
            // The red flash pulses between 0.64 and 0.96.
            rodeoMat.SetFloat("_Flash", 0.8f + 0.16f * Mathf.Sin(time * 16f));
        }

        // The knocked-down player: tipped over, dimmed, with the held item put away.
        void SyncDown(float time)
        {
            var p = w.player;
            // Only while knocked down. Death is drawn elsewhere.
            if (p.downT <= 0 || w.playerDead) return;
            var a = Get(p.id);
            // The pose is fully tipped while downT ≥ 0.15 and rights itself over the last 0.15 s.
            // For downT 0.075, k = 0.5, giving -42 degrees and a shift of -0.225.
            float k = Mathf.Clamp01(p.downT / 0.15f);
            a.sr.transform.localRotation = Quaternion.Euler(0, 0, -84f * k);
            a.sr.transform.localPosition = new Vector3(-0.45f * k, 0.22f * k, 0);
            a.sr.color = new Color(0.8f, 0.8f, 0.86f, 1f);
            a.extra.enabled = false;
            a.line.enabled = false;
            a.tag.enabled = false;
            a.tag2.enabled = false;
            // Passing false puts the arm and held item away for this frame.
            HoldArm(default(Vector2), default(Vector2), 0, false);
        }

        void SyncItemKit(float time, float dt)
        {
            var p = w.player;
            var s = p.st;
            // --- rattle boots: a ring on the floor that rattles when enemies are near ---
            if (ringSr == null) ringSr = ItemSr("RattleRing");
            // The ring is shown only out of town, alive, and on foot.
            bool rattling = s.rattleBoots && !w.run.town && !w.playerDead && p.cart == null && p.boat == null;
            ringSr.enabled = rattling;
            if (rattling)
            {
                float r = 1.7f;      // hearing radius; the ring is drawn at its diameter
                ringSr.sprite = Art.Get("fx_ring");
                ringSr.transform.position = p.pos;
                // The vertical scale is squashed to 0.72 so the circle lies flat on the floor.
                // Sparkles and the needle use the same 0.72 factor.
                ringSr.transform.localScale = new Vector3(r * 2, r * 2 * 0.72f, 1);
                ringSr.color = new Color(0.5f, 0.95f, 0.35f, 0.2f + 0.08f * Mathf.Sin(time * 5));
                ringSr.sortingOrder = GroundFx;
                bool heard = false;
                foreach (var e in w.enemies)
                    if (!e.dead && e.spawnT <= 0 && !e.hidden && (e.pos - p.pos).magnitude < r + e.r) { heard = true; break; }
                ringT -= dt;
                // The rattle sound repeats at most every 0.55 s. Its timer only runs while the
                // ring is shown.
                if (heard && ringT <= 0) { ringT = 0.55f; Snd.Play("Rattle", 0.3f, 1.1f, 0.1f); }
                if (Random.value < dt * (heard ? 16 : 5))
                {
                    // a sparkle on the squashed ring
                    Vector2 ro = World.Rot(Vector2.right, Random.Range(0f, 360f)) * r;
                    Puff(p.pos + new Vector2(ro.x, ro.y * 0.72f), "px", new Color(0.5f, 1f, 0.35f, 0.8f), 0.5f,
                        Vector2.up * 0.6f, 0.8f, 0.2f, -30599);
                }
            }
            // --- compass needle: toward the compass goal ---
            if (needleSr == null) needleSr = ItemSr("Needle");
            var goal = w.CompassGoal;
            needleSr.enabled = goal != null && !w.playerDead;
            if (needleSr.enabled)
            {
                // A normalized direction. If the player stands on the goal, it falls back to up,
                // avoiding a divide by near-zero.
                Vector2 to = goal.Value - p.pos; float gd = to.magnitude;
                Vector2 gd2 = gd > 0.01f ? to / gd : Vector2.up;
                // The needle wobbles ±2 degrees within 6 units of the goal and ±6 degrees farther
                // out.
                float wob = Mathf.Sin(time * 7) * (gd < 6f ? 2 : 6);   // settles as you reach it
                float gdeg = Mathf.Atan2(gd2.y, gd2.x) * Mathf.Rad2Deg + wob;
                var gh = World.Rot(Vector2.right, gdeg);
                needleSr.sprite = Art.Get("ui_arrowhead");
                // The needle orbits 1.25 units out on the squashed ellipse, pointing at the goal.
                needleSr.transform.position = p.pos + new Vector2(gh.x, gh.y * 0.72f) * 1.25f + Vector2.up * 0.10f;
                needleSr.transform.rotation = Quaternion.Euler(0, 0, gdeg);
                needleSr.transform.localScale = new Vector3(0.6f, 0.5f, 1);
                // Within 2.2 units it dims to 0.35 alpha. Farther out it pulses between 0.6 and
                // 1.0.
                needleSr.color = new Color(1f, 0.82f, 0.36f, gd < 2.2f ? 0.35f : 0.8f + 0.2f * Mathf.Sin(time * 5));
                // One order above the rattle sparkles' -30599.
                needleSr.sortingOrder = -30598;
            }
            // --- opened vault: gold sparkles across the room ---
            var vr = w.Room;
            // Only in an opened vault room. One glint every 0.08 s, within ±3.2 × ±2.4 of the
            // centre.
            if (vr != null && vr.vault && vr.opened)
            {
                sparkT -= dt;
                if (sparkT <= 0)
                {
                    sparkT = 0.08f;
                    Puff(vr.Center + new Vector2(Random.Range(-3.2f, 3.2f), Random.Range(-2.4f, 2.4f)),
                        "fx_glint", new Color(1f, 0.86f, 0.4f), 0.6f, Vector2.up * 0.3f, 1, 1, Order(vr.Center.y, 4));
                }
            }
            // --- heat: smoke off the barrel while hot ---
            if (s.heat)
            {
                // Smoke starts once heat passes 2 or during an overheat. It runs about 10 puffs a
                // second, or 30 when overheated, from near the muzzle.
                if (p.heatT > 2f || p.overheatT > 0)
                {
                    if (Random.value < dt * (p.overheatT > 0 ? 30 : 10))
                        Puff(p.pos + Vector2.up * 0.5f + p.aim * 0.7f, "fx_dust",
                            new Color(0.8f, 0.8f, 0.8f, 0.6f), 0.6f, Vector2.up * 1.4f + Random.insideUnitCircle * 0.3f, 0.4f, 1.1f, Above);
                }
            }
        }

        // Per-frame enemy item pose: grown, cowering, and the vengeful/marked tag over the head.
        void ItemPose(Actor a, Enemy e, float time, float dt)
        {
            var def = e.def;
            if (e.grown)                 // grown: a bigger shape with gold glints
            {
                // Multiplies whatever scale this frame's pose has already set, making the enemy
                // 30% larger.
                a.sr.transform.localScale *= 1.3f;
                if (Random.value < dt * 4) Puff(e.pos + Vector2.up * Random.Range(0.3f, 1.5f) * def.scale
                    + Vector2.right * Random.Range(-0.4f, 0.4f), "fx_glint", new Color(1f, 0.82f, 0.3f), 0.4f, Vector2.zero, 1, 1, Above);
            }
            if (w.Cowering(e))           // cowering: crouched low and wide, blue sweat drops off it
            {
                var cs = a.sr.transform.localScale;
                // Wider by 6% and shorter by 22%. The shiver phase is offset by id so crowds do
                // not shake in step.
                a.sr.transform.localScale = new Vector3(cs.x * 1.06f, cs.y * 0.78f, cs.z);
                a.sr.transform.localPosition += new Vector3(Mathf.Sin(time * 46 + e.id) * 0.02f, 0, 0);   // cringing shiver
                if (Random.value < dt * 5) Puff(e.pos + Vector2.up * 1.15f * def.scale + Vector2.right * Random.Range(-0.3f, 0.3f),
                    "px", new Color(0.7f, 0.85f, 1f), 0.45f, new Vector2(Random.Range(-0.6f, 0.6f), 1.2f), 0.8f, 0.3f, Above, 0, 4f);
            }
            // Vengeful while vengeT lies in the future by sim time.
            bool angry = e.vengeT > w.time;
            bool cool = e.marked;     // marked: gold star above the head
            // The tag is set only if nothing else has taken it this frame. Angry wins over marked.
            if ((angry || cool) && e.hp > 0 && a.sr.sprite != null && !a.tag.enabled)
            {
                // The top of the scaled sprite plus 0.46 places the icon just over the head,
                // whatever the enemy's size or squash.
                float ty = e.pos.y + a.sr.transform.localPosition.y
                    + a.sr.sprite.bounds.max.y * Mathf.Abs(a.sr.transform.localScale.y) + 0.46f;
                a.tag.enabled = true; a.tag.drawMode = SpriteDrawMode.Simple;
                a.tag.sprite = angry ? Art.TryGet("ui_skull") : Art.TryGet("rl_star_chief");
                a.tag.color = angry ? new Color(1f, 0.35f, 0.3f) : Color.white;
                a.tag.transform.position = new Vector3(e.pos.x, ty + Mathf.Sin(time * 5 + e.id) * 0.05f, 0);
                a.tag.transform.localScale = Vector3.one * (angry ? 0.9f : 0.7f);
                a.tag.sortingOrder = 18402;
            }
        }

        // Item fan-out: one sim event -> its presentation.
        void ItemEvent(SimEvent ev)
        {
            var ptS = ev.pos;
            switch (ev.type)
            {
                case Ev.Mount:
                    // Value 1 means mounting, value 2 means a bull charge impact, and any other
                    // value only raises dust.
                    if (ev.value == 1)           // mounted
            {
                Snd.Play("Whoosh", 0.5f, 2.2f, 0.06f);
                Puff(ptS + Vector2.up * 1.5f, "fx_glint", Color.white, 0.4f, Vector2.up, 1, 1, Above);
            }
                    else if (ev.value == 2)      // Bull charge impact
            {
                Snd.Play("HitThud", 0.6f, 1.1f, 0.06f);
                // If there is no neigh sound, a whoosh is played instead.
                Snd.Play(Snd.Has("Neigh") ? "Neigh" : "Whoosh", 0.6f, 1.2f, 0.06f);
                Dust(ptS, 6, 1.3f, Vector2.zero);
                root.Shake(0.1f);
            }
                    else
                    {
                        Dust(ptS, 4, 1, Vector2.zero);
                    }
                    break;
                case Ev.Overheat:
                    Snd.Play("Fail", 0.6f, 0.8f, 0.06f);
                    Snd.Play("ReloadClick", 0.7f, 0.7f, 0.06f);
                    FloatText(ptS + Vector2.up * 1.8f, "Overheated!", new Color(1f, 0.6f, 0.3f), 0.9f, 1f, 1f, false);
                    for (int i = 0; i < 8; i++)
                        Puff(ptS + Vector2.up * 0.5f + ev.dir * 0.7f, "fx_dust", new Color(0.85f, 0.85f, 0.85f, 0.7f), 0.8f,
                            Vector2.up * Random.Range(1f, 2.2f) + Random.insideUnitCircle * 0.6f, 0.5f, 1.4f, Above);
                    break;
                case Ev.Vault:
                    root.hud.ScreenFlash(new Color(1f, 0.85f, 0.4f, 0.35f), 0.5f);
                    Snd.Play("Chest_open", 0.9f, 0.8f, 0.06f);
                    Snd.Play("Coin", 0.8f, 0.9f, 0.06f);
                    for (int i = 0; i < 26; i++)
                        Puff(ptS + Random.insideUnitCircle * 3f, "fx_glint", new Color(1f, 0.86f, 0.4f),
                            Random.Range(0.5f, 1.1f), Vector2.up * Random.Range(0.2f, 1f), 1, 1, Above);
                    break;
                case Ev.Rebake:
                    // The rebake radius is at least 2.
                    Rebake(ptS, Mathf.Max(2f, ev.value));
                    break;
                case Ev.Slip:
                    // Value 1 or more is a smooth slip, with dust along ev.dir. Below 1 it is a
                    // hard fall with debris, spray and a bigger shake.
                    if (ev.value >= 1)           // a smooth slip
            {
                Snd.Play("Whoosh", 0.5f, 1.5f, 0.1f);
                Snd.Play("HitThud", 0.5f, 1.2f, 0.1f);
                Dust(ptS, 3, 0.8f, ev.dir);
            }
                    else                         // a hard fall
            {
                Snd.Play("HitThud", 0.9f, 0.7f, 0.06f);
                // If there is no splash sound, a gulp is played instead.
                Snd.Play(Snd.Has("Splash") ? "Splash" : "Gulp", 0.7f, 0.8f, 0.06f);
                Debris(ptS, "px", new Color(0.5f, 0.32f, 0.16f), 12, 5);
                for (int i = 0; i < 12; i++)
                    Puff(ptS + Random.insideUnitCircle * 0.5f, "px", new Color(0.82f, 0.52f, 0.16f), 0.55f,
                        Random.insideUnitCircle * 4f + Vector2.up * 2f, 1, 0.4f, Above, 0, 9f);
                root.Shake(0.2f);
            }
                    break;
                case Ev.GhostGone:
            {
                // A despawn, never a death pose.
                int big = ev.value >= 2 ? 2 : 1;
                // Play returns false when the puff animation is missing. Dust puffs then stand in
                // for it.
                if (!Play(ptS, "fx_ghostpuff", 7, 0.42f, Order(ptS.y - 0.6f, 4), big, 0f))   // the puff animation, or dust puffs without it
                    for (int i = 0; i < 7; i++)
                        Puff(ptS + Random.insideUnitCircle * 0.3f, "fx_dust", new Color(0.8f, 0.92f, 1f, 0.8f),
                            0.5f, Random.insideUnitCircle * 1.6f + Vector2.up * 0.5f, 0.8f, 1.5f, Above);
                for (int i = 0; i < 5; i++)      // and a slower mote drift
                    Puff(ptS + Random.insideUnitCircle * 0.35f, "px", new Color(0.78f, 0.92f, 1f, 0.85f), Random.Range(0.45f, 0.8f),
                        Random.insideUnitCircle * 1.2f + Vector2.up * 1.1f, 0.9f, 0.2f, Above);
                // A quiet, high whoosh keeps the despawn soft.
                Snd.Play("Whoosh", 0.28f, 1.9f, 0.15f, 0.05f);
                break;
            }
                case Ev.Clock:
                    // The bypass clock: the first stamp gets the full premise, the rematch gets a quieter reminder.
                    if (ev.value >= 1)
                    {
                        root.hud.Banner("THE HOURGLASS TURNS",
                            "The prizes you left are back where the boss fell: take one more", new Color(1f, 0.85f, 0.4f), 2.6f);
                        Snd.Play("StingLevel", 0.9f, 1.1f, 0.06f);
                    }
                    else
                    {
                        FloatText(ptS + Vector2.up * 1.6f, "Clear every room: the others come back",
                            new Color(1f, 0.86f, 0.45f), 2.6f, 0.5f, 1f, false);
                    }
                    break;
            }
        }
    }
}
