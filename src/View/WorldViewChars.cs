/*
 * Each frame, this code turns the simulation's player state into sprite poses. A death sequence or
 * a fall into a hole takes over the body and returns early. Otherwise it runs the walk, idle and
 * roll animations, the blink and flash tints, and then places the held weapon, its overlays and
 * the arm. Timers kept between frames (playerDeadT, playerRecoil, playerSpin, swingT, throwT,
 * diveDown and the actor's walkT, lastStep and ghostT) carry animation progress across calls. A
 * static lookup maps enemy brains to weapon sprite ids.
 */
using Rogue.Sim;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using P = Rogue.Sim.Pickup;

namespace Rogue.View
{
    public partial class WorldView
    {
        // ===== per-frame view sync =====
        void SyncPlayerBody(float time, float dt)
        {
            var p = w.player; var a = Get(p.id);
            a.fresh = false;
            if (w.playerDead) {
                // death strip, or a tipping-over fallback pose; dust puff on the first frame = tumble start.
                if (playerDeadT == 0f) Dust(p.pos, 6, 1.2f, Vector2.zero);
                // The death timer advances by at least half of Clock.Delta, so the sequence keeps
                // playing even when dt is zero or tiny.
                playerDeadT += Mathf.Max(dt, Clock.Delta * 0.5f);
                // k ramps from 0 to 1 over 0.45 s; at 0.225 s, k = 0.5.
                float k = Mathf.Clamp01(playerDeadT / 0.45f);
                float side = p.aim.x >= 0f ? 1f : -1f;
                a.go.transform.position = p.pos; // prone reads flat on ground; no verticality
                // The strip frame is playerDeadT / 0.11 capped at 4. At 0.25 s it shows frame 2,
                // and frame 4 holds from 0.44 s on. A null result means there is no death strip.
                var dying = Art.CharDeath(HeroSkin(p), p.aim, Mathf.Min(4, (int)(playerDeadT / 0.11f)));
                // Fallback pose: the body rotates up to 90° toward the facing side, slides 0.5 the
                // other way and hops on a sine arc that peaks at 0.5 when k = 0.5.
                if (dying != null) { a.sr.sprite = dying; a.sr.transform.localRotation = Quaternion.identity; a.sr.transform.localPosition = Vector3.zero; }
                else { a.sr.sprite = Art.Char(HeroSkin(p), new Vector2(side, -0.2f), -1); a.sr.transform.localRotation = Quaternion.Euler(0f, 0f, side * 90f * k); a.sr.transform.localPosition = new Vector3(-side * 0.5f * k, Mathf.Sin(k * Mathf.PI) * 0.5f, 0f); }
                a.sr.color = Color.white; a.sr.sortingOrder = Order(p.pos.y, 0);
                // The red hit flash fades linearly from 0.5 to 0 as k reaches 1.
                SetFlash(a, k < 1f ? 0.5f * (1f - k) : 0f, new Color(1f, 0.3f, 0.25f));
                Shadow(a, p.pos, 1.2f + k, 0f);
                // The dropped weapon reuses the extra renderer, so its flip, scale and colour are
                // reset here from whatever the live pose left.
                a.extra.enabled = true; a.extra.sprite = Art.Get(p.W.def.Sprite); a.extra.color = Color.white; a.extra.flipY = false;
                // The weapon flies from 0.4 to 1.1 out to the facing side on an arc that peaks
                // 0.65 up at k = 0.5.
                a.extra.transform.position = p.pos + new Vector2(side * (0.4f + k * 0.7f), Mathf.Sin(k * Mathf.PI) * 0.6f + 0.05f);
                // k × 540 gives one and a half turns by the end of the tumble.
                a.extra.transform.rotation = Quaternion.Euler(0f, 0f, k * 540f); a.extra.transform.localScale = Vector3.one;
                a.extra.sortingOrder = a.sr.sortingOrder - 1;
                return;
            }
            // ===== fall-into-hole animation =====
            if (p.fallT > 0f) {
                // short bob, then shrink toward 0.12 with an eased spin, dimming and fading out at the end.
                float k = Mathf.Clamp01(1f - p.fallT / 1f);
                // With fallT counting down from 1 s, k goes from 0 to 1. shrink saturates at k =
                // 0.16, which ends the opening bob.
                float shrink = Mathf.Clamp01(k / 0.16f);
                // The spin starts at k = 0.16 and completes at 0.86, squared for ease-in. At k =
                // 0.51, sp = 0.5² = 0.25, so scale = lerp(1, 0.12, 0.25) = 0.78.
                float sp = Mathf.Clamp01((k - 0.16f) / 0.7f); sp *= sp;  // eased spin
                float scale = Mathf.Lerp(1f, 0.12f, sp);
                float side = p.rollDir.x < 0f ? -1f : 1f;
                a.go.transform.position = p.pos;
                a.sr.sprite = Art.Char(HeroSkin(p), p.rollDir, 100);
                a.sr.transform.localRotation = Quaternion.Euler(0f, 0f, -side * sp * 400f);
                a.sr.transform.localScale = new Vector3(scale, scale, 1f);
                a.sr.transform.localPosition = new Vector3(0f, Mathf.Sin(shrink * Mathf.PI * 0.5f) * 0.22f * (1f - sp) - sp * 0.35f + (1f - scale) * 0.3f, 0f);
                float dim = 1f - sp * 0.85f;
                // Alpha fades only over the last 12% of k. At k = 0.94, alpha is 0.5.
                a.sr.color = new Color(dim, dim, dim, k > 0.88f ? Mathf.Clamp01((1f - k) / 0.12f) : 1f);
                a.sr.sortingOrder = Order(p.pos.y, 0);
                a.shadow.enabled = false; a.extra.enabled = false;
                HoldArm(default, default, 0, false); SetFlash(a, 0f, Color.white);
                return;
            }
            // The fall branch changes localScale, so it is reset here; otherwise the body would
            // stay shrunk after the fall.
            a.sr.transform.localScale = Vector3.one;

            // Footsteps count only when moving faster than about 0.71 and not rolling, riding, on
            // horseback or charging.
            bool steps = p.vel.sqrMagnitude > 0.5f && !p.Rolling && p.cart == null && p.boat == null && p.horseT <= 0f && p.chargeT <= 0f;
            // At speed 5, walkT gains 18 frames per second. The speed factor is clamped to
            // 0.6–1.4, so the 8-frame cycle runs between 10.8 and 25.2 frames per second.
            if (steps) a.walkT += dt * 18f * Mathf.Clamp(p.vel.magnitude / 5f, 0.6f, 1.4f);
            // Pose priority runs: roll 0, hit flash 100, strong recoil 101, walk frame 0–7, then
            // idle. The idle shows pose 3 for the first 0.55 s of every 2.2 s and -1 otherwise.
            int pose = p.Rolling ? 0 : p.flash > 0f ? 100 : playerRecoil > 0.55f ? 101 : steps ? (int)a.walkT % 8 : time % 2.2f < 0.55f ? 3 : -1;
            var face = p.Rolling ? p.rollDir : p.aim;
            a.sr.sprite = Art.Char(HeroSkin(p), face, pose);
            a.go.transform.position = p.pos;
            a.sr.sortingOrder = Order(p.pos.y, 0);
            // Dust and a step sound fire on walk frames 0 and 4, only when the frame changes,
            // giving two footfalls per cycle. lastStep is only updated while stepping.
            if (steps) { int step = (int)a.walkT % 8; if (step != a.lastStep) { if (step == 0 || step == 4) { Dust(p.pos + Vector2.up * 0.05f, 1, 0.5f, -p.vel.normalized * 0.6f); Snd.Play(StepSound(), 0.16f, 1f, 0.12f); } } a.lastStep = step; }
            if (p.Rolling)
            {
                // roll: before 52% a flip on the upright sprite, after it the roll strip (frames 1–5);
                // without a roll strip, a spinning hop fallback.
                float r = 1f - p.rollT / (0.36f * p.st.rollTime);
                // dt01 maps r from 0.52–1 onto 0–1. At r = 0.76, dt01 = 0.5, which picks roll
                // frame 1 + 2 = 3.
                float dt01 = r < 0.52f ? 0f : (r - 0.52f) / 0.48f;
                var tuck = Art.CharRoll(HeroSkin(p), p.rollDir, r < 0.52f ? 0 : 1 + Mathf.Min(4, (int)(dt01 * 5f)));
                // The upright flip only plays when a roll strip exists and r lies between 0.08
                // and 0.52.
                var upSp = tuck != null && r >= 0.08f && r < 0.52f ? Art.Char(HeroSkin(p), Vector2.up, -1) : null;
                float rise = 0f;
                if (upSp != null)
                {
                    // climb and rotate toward the roll direction
                    float t = (r - 0.08f) / 0.44f;
                    // This angle turns the sprite's up axis toward the roll direction. A roll to
                    // the right (1, 0) gives -90°.
                    float want = Mathf.Atan2(p.rollDir.y, p.rollDir.x) * Mathf.Rad2Deg - 90f;
                    // The rotation completes when t reaches 0.28, then holds.
                    float ang = Mathf.LerpAngle(0f, want, Mathf.Clamp01(t / 0.28f));
                    // The rise peaks at 0.3 + 0.38 = 0.68 at mid-flip (t = 0.5).
                    rise = 0.3f + Mathf.Sin(t * Mathf.PI) * 0.38f;
                    // squash: vertical rolls sit flatter (0.76), sideways ones stretch to 1.12
                    float foldY = Mathf.Lerp(1.12f, 0.76f, Mathf.Abs(p.rollDir.y))
                        * Mathf.Lerp(0.9f, 1f, Mathf.Clamp01(t / 0.28f));
                    // The offset puts the point 0.7 × foldY along the rotated up axis at height
                    // rise + 0.25. The sprite therefore pivots about that point rather than about
                    // its own origin.
                    var off = new Vector2(0f, rise + 0.25f) - World.Rot(Vector2.up, ang) * (0.7f * foldY);
                    a.sr.sprite = upSp;
                    a.sr.transform.localRotation = Quaternion.Euler(0f, 0f, ang);
                    a.sr.transform.localScale = new Vector3(0.94f, foldY, 1f);
                    a.sr.transform.localPosition = off;
                    // Clearing diveDown during the flip lets the one-shot dive effect fire again
                    // when the tuck begins.
                    diveDown = false;
                }
                else if (tuck != null)
                {
                    // The dust and sound fire once per roll, on the first tuck frame at or past r
                    // = 0.52.
                    if (!diveDown && r >= 0.52f) { diveDown = true; Dust(p.pos + p.rollDir * 0.2f, 3, 0.9f, p.rollDir * 1.5f); Snd.Play(StepSound(), 0.3f, 0.7f, 0.1f); }
                    a.sr.sprite = tuck;
                    // The tuck gets a small hop of at most 0.1 across the strip.
                    a.sr.transform.localPosition = new Vector3(0f, Mathf.Sin(dt01 * Mathf.PI) * 0.1f, 0f);
                    a.sr.transform.localRotation = Quaternion.identity;
                }
                else { a.sr.transform.localPosition = new Vector3(0f, 0.45f + Mathf.Sin(r * Mathf.PI) * 0.3f, 0f); a.sr.transform.localRotation = Quaternion.Euler(0f, 0f, -r * 360f * Mathf.Sign(p.rollDir.x == 0 ? 1 : p.rollDir.x)); }
                // An afterimage is spawned every 0.035 s while rolling.
                a.ghostT -= dt;
                if (a.ghostT <= 0f) { a.ghostT = 0.035f; Ghost(a.sr, new Color(1f, 0.85f, 0.55f, 0.55f), 0.22f); }
                // The last Shadow argument follows the body's lift in each branch: three times the
                // rise during the flip, zero while tucked, and the hop arc in the fallback.
                Shadow(a, p.pos, 1.2f, upSp != null ? rise * 3f : tuck != null ? 0f : Mathf.Sin(r * Mathf.PI) * 1.2f);
            }
            else { a.sr.transform.localPosition = Vector3.zero; a.sr.transform.localRotation = Quaternion.identity; Shadow(a, p.pos, 1.2f, 0f); }
            // (int)(time × 18) % 2 alternates every 1/18 s, so invulnerability blinks at 9 Hz. The
            // blink is suppressed during rolls, charges and the intro.
            bool blink = p.iframes > 0f && !p.Rolling && p.chargeT <= 0f && w.introT <= 0f && (int)(time * 18f) % 2 == 0;
            a.sr.color = new Color(1f, 1f, 1f, blink ? 0.35f : 1f);
            // A hit flashes red at 0.8. With strangerShots pending, a weaker gold tint of 0.3
            // shows instead.
            SetFlash(a, p.flash > 0 ? 0.8f : p.strangerShots > 0 ? 0.3f : 0f, p.flash > 0f ? new Color(1f, 0.3f, 0.25f) : new Color(1f, 0.8f, 0.3f));
            // Recoil decays at 9 per second, so from 1 it drops below the 0.55 pose threshold
            // after 0.05 s. Spin decays at 1 per second.
            playerRecoil = Mathf.Max(0f, playerRecoil - dt * 9f); playerSpin = Mathf.Max(0f, playerSpin - dt);

            // weapon
            bool townG = !w.run.town;
            a.extra.enabled = !p.Rolling && townG;
            // Whenever the weapon is not shown, the arm, line and both tag overlays are hidden so
            // nothing from a previous pose lingers.
            if (p.Rolling || w.playerDead || !townG) { HoldArm(default, default, 0, false); a.line.enabled = false; a.tag.enabled = false; a.tag2.enabled = false; }
            if (!p.Rolling && townG)
            {
                float side = p.aim.x < 0 ? -1f : 1f;
                // Sprite variant priority runs: open while reloading, fire under strong recoil,
                // top when aiming steeply up or down, otherwise the default sprite.
                a.extra.sprite = Art.Gun(p.W.def.Sprite, p.reloading ? "open" : playerRecoil > 0.5f ? "fire" : Mathf.Abs(p.aim.y) > 0.82f ? "top" : null);
                // Recoil kicks the angle by up to 16° toward the aim side.
                float gang = Mathf.Atan2(p.aim.y, p.aim.x) * Mathf.Rad2Deg + playerRecoil * 16f * side;
                // The grip sits 0.42 above the feet and 0.22 along the aim, pulled back by up to
                // 0.13 under recoil.
                Vector2 gpivot = p.pos + Vector2.up * 0.42f + p.aim * (0.22f - playerRecoil * 0.13f);
                // Reloading tilts the weapon along a sine arc that peaks at 55° halfway through,
                // plus 3° jitter, and lowers it by 0.06.
                if (p.reloading) { float k = Mathf.Clamp01(p.reloadT / p.reloadTotal); gang += Mathf.Sin(k * Mathf.PI) * 55f * side + Mathf.Sin(time * 40f) * 3f; gpivot += Vector2.down * 0.06f; }
                // A fresh spin of 0.35 adds 720° (two turns), which unwinds as playerSpin decays.
                if (playerSpin > 0f) gang += playerSpin / 0.35f * 720f * side;
                var wd = p.W.def; float gscale = 1f; bool inhand = false; Vector2 hand = default; bool hasHand = false;
                a.line.enabled = false; a.tag2.enabled = false; a.tag.enabled = false; // no node crosshair for player — sights/sprite carry the aiming
                // These timers only decay while the weapon block runs, so they pause during rolls
                // and in town.
                swingT = Mathf.Max(0f, swingT - dt); throwT = Mathf.Max(0f, throwT - dt);
                float atang = Mathf.Atan2(p.aim.y, p.aim.x) * Mathf.Rad2Deg;

                // --- melee / thrown weapon poses ---
                bool melee = wd.HandToHand; bool tosses = wd.special == WeaponSpecial.Knives || wd.hold == HoldMode.Throw;
                if (melee) gscale = 1.35f; // bowie / knife / bat / lance / whip — weighty, readable
                if (tosses && !melee) gscale = 1.5f;
                if (melee && swingT > 0f && swingId == wd.id)
                {
                    // swing progress, with an ease-out variant for sweeps
                    float k = 1f - swingT / swingDur, eo = 1f - (1f - k) * (1f - k);
                    if (wd.id == "st_whip")
                    {
                        // whip lashes out over the first 35%, then recoils
                        float e = k < 0.35f ? k / 0.35f : 1f - (k - 0.35f) / 0.65f;
                        // The lash tip always stays at least 0.2 from the grip.
                        inhand = true; var tip = gpivot + swingDir * Mathf.Max(0.2f, swingReach * e);
                        WhipLine(a, gpivot, tip, k < 0.35f ? 0.05f : 0.3f * (1f - e));
                    }
                    else if (wd.thrust)
                    {
                        // k × 1.15 reaches 1 at k ≈ 0.87. f peaks near k = 0.43 and is 0 for the
                        // rest of the swing.
                        float f = Mathf.Sin(Mathf.Min(1f, k * 1.15f) * Mathf.PI); // quick thrust out and back
                        gpivot += swingDir * (f * (wd.id == "lance" ? 0.3f : 0.55f));
                        gang = atang;
                        if (wd.id == "lance")
                        {
                            // lance shaft drawn as a line out to its reach
                            a.line.enabled = true; a.line.sharedMaterial = Art.SpriteMat; a.line.positionCount = 2;
                            a.line.widthMultiplier = 0.1f;
                            // The shaft reaches swingReach × f, so at the thrust's peak it extends
                            // the full reach.
                            var lTip = gpivot + swingDir * (swingReach * f); // thrust to actual point range
                            a.line.SetPosition(0, gpivot); a.line.SetPosition(1, lTip);
                            a.line.startColor = new Color(0.62f, 0.44f, 0.26f); a.line.endColor = new Color(0.86f, 0.8f, 0.7f);
                            hand = gpivot; hasHand = true;
                            gpivot = Vector2.Lerp(gpivot, lTip, 0.92f); // weapon sprite rides near the tip
                        }
                    }
                    else
                    {
                        // Weapons flagged Melee sweep ±(arc × 1.15)°; other hand-to-hand weapons
                        // sweep ±60°. p.swing multiplies the sweep as it goes.
                        float sweep = wd.special == WeaponSpecial.Melee ? wd.arc * 1.15f : 60f;
                        gang = atang + p.swing * Mathf.Lerp(-sweep, sweep, eo);
                        var tip = (Vector2)(Quaternion.Euler(0f, 0f, gang) * Vector3.right);
                        // The blade is placed 0.42 along its own angle from shoulder height, so it
                        // orbits the body during the sweep.
                        gpivot = p.pos + Vector2.up * 0.42f + tip * 0.42f;
                    }
                }
                else if (melee && p.windT > 0f && wd.id == "st_whip")
                {
                    // whip wind-up: held above the head, ignoring aim, with the coil spinning
                    float k = 1f - p.windT / Mathf.Max(0.01f, wd.windup);
                    gpivot = p.pos + new Vector2(side * 0.12f, 0.98f);
                    gang = 90f;
                    inhand = true;
                    a.line.enabled = true; a.line.sharedMaterial = Art.SpriteMat; a.line.positionCount = 14; a.line.widthMultiplier = 0.09f;
                    a.line.startColor = a.line.endColor = new Color(0.34f, 0.2f, 0.12f);
                    for (int j = 0; j < 14; j++)
                    {
                        // Along the 14 points, the radius grows from 0.12 to 0.67 and the angle
                        // winds back 5.2 rad. The k × 9 term spins the whole coil as the wind-up
                        // proceeds.
                        float t = j / 13f, ang2 = k * 9f - t * 5.2f;
                        float rad = 0.12f + t * 0.55f;
                        // Vertical motion is squashed to 0.42, so the coil reads as a flattened
                        // loop 0.35 above the grip.
                        a.line.SetPosition(j, gpivot + new Vector2(Mathf.Cos(ang2) * rad, 0.35f + Mathf.Sin(ang2) * rad * 0.42f));
                    }
                }
                else if (melee && wd.special == WeaponSpecial.Melee && !wd.thrust && wd.id != "st_whip" && swingT <= 0f)
                {
                    // melee idle: held cocked a little toward the swing side
                    gang = atang + p.swing * 28f;
                }
                // wind-up / charge of thrown weapons pulls the weapon back and up
                float atkP = p.windT > 0f && wd.windup > 0f && tosses ? 1f - p.windT / wd.windup
                    : p.bowCharge > 0f && tosses ? p.bowCharge : 0f;
                if (atkP > 0f)
                {
                    // At full wind-up the grip moves 0.5 back along the aim and 0.2 up.
                    gpivot += -p.aim * 0.5f * atkP + Vector2.up * 0.2f * atkP;
                    gang -= side * 75f * atkP; // lift toward the ear
                    if (atkP >= 1f) gpivot += Random.insideUnitCircle * 0.02f; // shake at full charge
                }
                else if (throwT > 0f && tosses) { gpivot += p.aim * 0.3f; inhand = p.reloading || p.W.mag <= 0; }
                else if (tosses && !melee && p.reloading && p.reloadT < p.reloadTotal * 0.6f) inhand = true; // knife retrieve grab
                else if (wd.hold == HoldMode.Throw && p.reloading && p.reloadT < p.reloadTotal * 0.8f) inhand = true; // dynamite in hand while reloading
                if (wd.hold == HoldMode.Draw && !tosses) // bow: arrow nocked while loaded
                {
                    // Draw-type weapons that are not tossed get the nocked arrow below.
                    if (p.reloading) gang = atang; // reload keeps the bow level with the aim
                    if (p.W.mag > 0 && !p.reloading)
                    {
                        a.tag2.enabled = true; a.tag2.sprite = Art.TryGet(p.bowCharge >= 1 ? "pj_arrow_full" : "pj_arrow");
                        a.tag2.drawMode = SpriteDrawMode.Simple; a.tag2.color = Color.white;
                        // The arrow slides back as the charge grows: 0.16 ahead of the grip at
                        // zero charge, 0.1 behind it at full charge.
                        a.tag2.transform.position = gpivot + p.aim * (0.16f - 0.26f * p.bowCharge);
                        a.tag2.transform.rotation = Quaternion.Euler(0f, 0f, atang);
                        a.tag2.transform.localScale = Vector3.one;
                        // When aiming up past 0.45, the arrow draws behind the body; otherwise it
                        // draws in front.
                        a.tag2.sortingOrder = a.sr.sortingOrder + (p.aim.y > 0.45f ? -1 : 2);
                    }
                    if (p.bowCharge > 0f) gpivot += Random.insideUnitCircle * 0.012f * p.bowCharge; // drawn bow trembles
                }
                // With dt × 40 as the chance, sparkles average about 40 per second, capped at one
                // per frame.
                if (wd.hold == HoldMode.Must && p.bowCharge > 0f && Random.value < dt * 40f)
                {   // charge sparkle rising along the hammer arc
                    Puff(gpivot + Vector2.up * 0.22f - p.aim * 0.1f, "px", new Color(1f, 0.85f, 0.35f), 0.25f,
                        Random.insideUnitCircle * 1.4f + Vector2.up * 1.5f, 0.6f, 0.2f, Above);
                }
                if (wd.aimLine && !p.reloading && p.W.mag > 0)
                {   // laser sight — raycast so it visibly stops at the first wall
                    var origin = p.pos + Vector2.up * 0.5f + p.aim * 0.55f;
                    // The sight length is the weapon range scaled by the player's range stat.
                    var hit = w.SightEnd(origin, p.aim, wd.range * p.st.range, wd.throughWalls);
                    a.line.enabled = true; a.line.sharedMaterial = Art.AddMat; a.line.positionCount = 2; a.line.widthMultiplier = 0.045f;
                    a.line.SetPosition(0, origin); a.line.SetPosition(1, hit);
                    a.line.startColor = new Color(1f, 0.22f, 0.16f, 0.6f); a.line.endColor = new Color(1f, 0.22f, 0.16f, 0.18f);
                    // Sparks at the sight's end average about 20 per second.
                    if (Random.value < dt * 20f) Puff(hit, "px", new Color(1f, 0.3f, 0.2f), 0.12f, Vector2.zero, 0.7f, 0.4f, Above);
                }
                if (p.bowCharge >= 1f)
                {   // full charge: an additive copy of the weapon pulses bright↔dark
                    // The pulsing copy uses the current weapon sprite and is hidden while the
                    // weapon is in hand. Alpha swings between 0.35 and 1.
                    a.tag.enabled = !inhand; a.tag.sprite = a.extra.sprite;
                    a.tag.drawMode = SpriteDrawMode.Simple; a.tag.sharedMaterial = Art.AddMat; a.tag.flipY = p.aim.x < 0f;
                    a.tag.color = new Color(1f, 1f, 1f, 0.35f + 0.65f * Mathf.Abs(Mathf.Sin(time * 14f)));
                    a.tag.transform.position = gpivot; a.tag.transform.rotation = Quaternion.Euler(0f, 0f, gang);
                    a.tag.transform.localScale = Vector3.one * gscale; a.tag.sortingOrder = a.sr.sortingOrder + (p.aim.y > 0.45f ? 0 : 2);
                }
                // These final checks override earlier choices: an empty magazine or a weapon in
                // flight always hides the held sprite and its charge copy.
                if (tosses && !melee && !p.reloading && p.W.mag <= 0) inhand = true; // out of knives
                if (w.Flying(wd)) inhand = true; // the weapon is in flight
                if (inhand) a.tag.enabled = false;
                a.extra.enabled = !inhand;

                a.extra.transform.position = gpivot; a.extra.transform.rotation = Quaternion.Euler(0f, 0f, gang);
                a.extra.flipY = p.aim.x < 0;
                a.extra.transform.localScale = Vector3.one * gscale;
                // When aiming up past 0.45, the weapon draws behind the body; otherwise it draws
                // in front.
                a.extra.sortingOrder = a.sr.sortingOrder + (p.aim.y > 0.45f ? -1 : 1);
                // A Gatling spun above 0.7 is tinted warm while it keeps spinning.
                var gspecial = p.W.def.special == WeaponSpecial.Gatling && p.gatlingSpin > 0.7f;
                a.extra.color = gspecial ? new Color(1f, 0.8f, 0.65f) : Color.white;
                // arm runs from the shoulder to the grip, or to the lance shaft's base during a thrust
                HoldArm(p.pos + new Vector2(side * 0.1f, 0.66f),
                    hasHand ? hand : gpivot - (Vector2)(Quaternion.Euler(0f, 0f, gang) * Vector3.right) * 0.12f,
                    a.extra.sortingOrder, true);
                // A hot Gatling also puffs smoke near the muzzle, about 20 per second.
                if (gspecial && Random.value < dt * 20f)
                    Puff(gpivot + p.aim * 0.8f, "fx_smoke", new Color(1f, 1f, 1f, 0.4f), 0.6f, Vector2.up * 1.2f, 0.4f, 1f, 22000); // "hot barrel" read
            }
        }

        /// <summary>
        /// Maps each enemy brain to the weapon sprite id it carries; brains not listed return null.
        /// </summary>
        static string EnemyGun(EnemyDef d) => d.brain switch
        {
            Brain.Gunman => "wp_peacemaker", Brain.Trapper => "wp_spencer", Brain.Shotgunner => "wp_shotgun",
            Brain.Shopkeeper => "wp_coachgun", Brain.Rifleman => "wp_winchester", Brain.Gatling => "wp_gatling",
            Brain.Dynamiter => "pk_dynamite", Brain.Bottler => "pj_bottle", Brain.Knifer => "wp_throwknife",
            Brain.Officer => "wp_navycolt", Brain.Kamikaze => "pk_dynamite", Brain.Bola => "wp_peacemaker",
            Brain.BossMiner => "wp_coachgun", Brain.BossRustler => "wp_schofield", Brain.BossMadame => "wp_derringer",
            Brain.BossGeneral => "wp_navycolt", Brain.BossBandit => "wp_lemat", Brain.BossMarshal => "wp_navycolt",
            Brain.BossColonel => "wp_coachgun", Brain.BossBaron => "wp_gatling", _ => null };
    }
}
