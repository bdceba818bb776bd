/*
 * Draws the actor-side visuals for humanoid bosses, rail carts, boats and the player. BossArms
 * reads the boss's current arm hold and timers, picks a grip point, angle, art frame and sort
 * order for each hand, then hands them to PutWeapon and PutArm on the boss's rig. SyncCart and
 * SyncBoat place a vehicle's front, back and lamp sprites, and add clacks, sparks, dust or wash
 * rings from its speed and the player's distance. SyncPlayer shifts the player's position for the
 * seat, the boarding hop and the mount lift. It draws the body, re-sorts the held item and arm
 * against the vehicle, then puts the true position back before the mount and down passes run.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Rogue.Sim;

namespace Rogue.View
{
    public partial class WorldView
    {
        // Poses a humanoid boss's arms and held weapons for the current hold. Returns false when
        // the boss has no arm rig to draw.
        bool BossArms(Actor a, Enemy e, Vector2 dir, float time, float dt)
        {
            // Bosses that are not humanoid, or that are tripping, get no arm rig this frame, and
            // the caller falls back to its own drawing.
            var def = e.def;
            if (!HumanBoss(e) || e.tripT > 0f) return false;
            var arm = World.ArmOf(e);
            if (arm.hold == ArmHold.None) return false;
            var rig = RigOf(e);
            // The rig is stamped with the current frame, so it can be told apart from rigs that
            // were not posed this frame.
            rig.frame = Time.frameCount;
            if (!rig.go.activeSelf) rig.go.SetActive(true);
            // On each state change the rig records the boss's action counter. Any later increment
            // of e.armN means the boss acted within this state.
            if (rig.state != e.state) { rig.state = e.state; rig.n0 = e.armN; }

            // The art key is the sprite name without its first three characters, so the sprite
            // name must be at least three characters long or Substring throws.
            string key = def.sprite.Substring(3);
            float sc = def.scale;
            Vector2 bodyOff = a.sr.transform.localPosition;
            Vector2 root = e.pos + bodyOff;
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector2.down;
            int body = a.sr.sortingOrder;
            // Parts drawn behind sit two orders below the body sprite; parts drawn in front sit
            // two above.
            int Ord(bool behind) => body + (behind ? -2 : 2);
            // A key missing from BossGrips.Raised leaves grips at 0 and uses the left hand.
            // Otherwise bit 0 picks the left hand, and grips == 3 later lets both hands raise.
            bool left = !BossGrips.Raised.TryGetValue(key, out int grips) || (grips & 1) != 0;

            var hold = arm.hold;
            string weapon = arm.weapon, offHand = arm.off;
            bool acted = e.armN != rig.n0;
            // With no action in this state (and a non-negative state), since is 9, which is past
            // every timing window below, so the pose settles into its idle shape.
            float since = acted || e.state < 0 ? e.armT : 9f;
            bool tele = e.telegraph;
            float st = e.t;
            // The telegraph wind-up ramps over 0.18 seconds of cast time; castT 0.09 gives wind
            // 0.5.
            float wind = tele ? Mathf.Clamp01(a.castT / 0.18f) : 0f;

            // The intro: face the player and raise the weapon in the middle of it.
            if (e == w.boss && w.introT > 0f)
            {
                // Example: introT 1.0 gives it = 1.15, which lies inside [0.75, 1.75), so the
                // weapon is raised, and st = 0.4, which is past the full rise.
                float it = 2.6f - w.introT - 0.45f;
                Vector2 toPlayer = w.player.pos - e.pos;
                dir = toPlayer.sqrMagnitude > 0.01f ? toPlayer.normalized : Vector2.down;
                var intro = World.ArmOf(e);
                weapon = def.brain == Brain.BossSergeant ? "bw_flag" : intro.weapon;
                offHand = intro.off;
                // Raise is used only if the key has cast art facing this way; otherwise the boss
                // rests during the intro.
                hold = it >= 0.75f && it < 1.75f && Art.CharCast(key, dir, 1f) != null ? ArmHold.Raise : ArmHold.Rest;
                since = 9f;
                tele = false;
                wind = 0f;
                st = it - 0.75f;
            }
            else if (hold == ArmHold.Raise && Art.CharCast(key, dir, 1f) == null)
                hold = ArmHold.Up;
            // A slam with no telegraph reverts to rest 0.55 seconds after the action, so the arm
            // does not stay planted.
            if (hold == ArmHold.Slam && !tele && since > 0.55f) hold = ArmHold.Rest;

            Vector2 aim = dir;
            Vector2 chest = root + Vector2.up * (0.42f * sc);
            bool showMain = weapon != null, showOff = false;
            bool reachA = false, reachB = false, rope = false;
            Vector2 gripA = chest, gripOff = chest, gripB = chest;
            float angA = 0f, angOff = 0f;
            string frameA = null, frameOff = null;
            int ordA = body + 2, ordOff = body + 2;
            // The two shoulders and rest hands are mirrored by the left flag. frontA and frontB
            // say whether each resting hand is drawn over the body.
            Vector2 shoulderA = root + BossShoulder(e, dir, left);
            Vector2 shoulderB = root + BossShoulder(e, dir, !left);
            Vector2 restA = root + BossHand(e, key, dir, left, false, out bool frontA);
            Vector2 restB = root + BossHand(e, key, dir, !left, false, out bool frontB);
            // Walking sways the hands by up to 0.03 units; a standing boss has no sway.
            float sway = a.moveT > 0f ? Mathf.Sin(a.walkT * 0.785f) * 0.03f : 0f;

            switch (hold)
            {
                case ArmHold.Rest:
                    gripA = restA + Vector2.up * sway;
                    angA = CarryAngle(weapon, dir, left);
                    ordA = Ord(!frontA);
                    break;
                case ArmHold.Raise:
                {
                    // The raise starts 0.05 seconds in and takes 0.13 seconds; st 0.115 gives rise
                    // 0.5, halfway from the rest hand to the high hand.
                    float rise = Mathf.Clamp01((st - 0.05f) / 0.13f);
                    Vector2 high = root + BossHand(e, key, dir, left, true, out bool frontHigh);
                    gripA = Vector2.Lerp(restA, high, rise);
                    // Side-facing bosses tilt the weapon 8 degrees against their facing. Up- or
                    // down-facing ones tilt by hand side and by whether they face up.
                    float tilt = (Mathf.Abs(dir.x) > 0.3f ? -Mathf.Sign(dir.x) : (left ? 1 : -1) * (dir.y > 0f ? 1 : -1)) * 8f;
                    // Once fully raised, the weapon trembles by 1.5 degrees.
                    angA = Mathf.LerpAngle(CarryAngle(weapon, dir, left), 90f + tilt + (rise >= 1f ? Mathf.Sin(time * 42f) * 1.5f : 0f), rise);
                    if (InFist(weapon)) gripA += Vector2.up * (0.1f * sc * rise);
                    ordA = Ord(!frontHigh);
                    // The off hand joins the raise only when the boss's grips entry has both bits
                    // set.
                    if (offHand != null && grips == 3)
                    {
                        showOff = true;
                        gripOff = Vector2.Lerp(restB, root + BossHand(e, key, dir, !left, true, out bool frontHighB), rise);
                        angOff = Mathf.LerpAngle(CarryAngle(offHand, dir, !left), 90f - tilt, rise);
                        ordOff = Ord(!frontHighB);
                    }
                    break;
                }
                case ArmHold.Aim:
                case ArmHold.Hip:
                case ArmHold.Up:
                {
                    if (hold == ArmHold.Up) aim = Vector2.up;
                    else if (arm.follow && since < 0.5f && e.gunDir.sqrMagnitude > 0.01f) aim = e.gunDir.normalized;
                    // Recoil decays over 0.16 seconds. At since 0.08, kick is 0.5, which pulls the
                    // grip back 0.03·sc and rotates the weapon 7 degrees.
                    float kick = Mathf.Clamp01(1f - since / 0.16f);
                    float side = aim.x < 0f ? -1 : 1;
                    if (hold == ArmHold.Up) side = dir.x < 0f ? 1 : -1;
                    gripA = World.ArmGrip(e, hold, aim, 1) + bodyOff - aim * (kick * 0.06f * sc);
                    angA = Ang(aim) + kick * 14f * side;
                    // The fire frame shows while kick is above 0.45 (roughly the first 0.088
                    // seconds). A steep vertical aim uses the top frame, except in the up hold.
                    frameA = kick > 0.45f ? "fire" : hold != ArmHold.Up && Mathf.Abs(aim.y) > 0.82f ? "top" : null;
                    // Aiming up puts the weapon behind the body; the up hold always draws in
                    // front.
                    ordA = Ord(aim.y > 0.45f && hold != ArmHold.Up);
                    reachA = true;
                    if (TwoHanded(weapon))
                    {
                        reachB = true;
                        // The second hand holds the barrel 0.24·sc ahead of the first.
                        gripB = gripA + aim * (0.24f * sc);
                        if (weapon == "bw_gatling")
                            gripB = gripA - aim * (0.02f * sc) + (since < 0.3f ? Dir(time * 1100f) * (0.05f * sc) : Vector2.zero) + Vector2.down * (0.04f * sc);
                    }
                    break;
                }
                case ArmHold.Twin:
                {
                    Vector2 aimA = arm.follow && since < 0.5f && e.gunDir.sqrMagnitude > 0.01f ? e.gunDir.normalized : dir;
                    Vector2 aimB = arm.follow && since < 0.5f && e.gunDir2.sqrMagnitude > 0.01f ? e.gunDir2.normalized : dir;
                    float kick = Mathf.Clamp01(1f - since / 0.14f);
                    // armSide picks which of the twin guns fired: non-negative kicks the main gun,
                    // negative kicks the off gun.
                    float kickA = e.armSide >= 0 ? kick : 0f;
                    float kickB = e.armSide < 0 ? kick : 0f;
                    gripA = World.ArmGrip(e, hold, aimA, 1) + bodyOff - aimA * (kickA * 0.06f * sc);
                    angA = Ang(aimA) + kickA * 16f * (aimA.x < 0f ? -1 : 1);
                    gripOff = World.ArmGrip(e, hold, aimB, -1) + bodyOff - aimB * (kickB * 0.06f * sc);
                    angOff = Ang(aimB) + kickB * 16f * (aimB.x < 0f ? -1 : 1);
                    frameA = kickA > 0.45f ? "fire" : Mathf.Abs(aimA.y) > 0.82f ? "top" : null;
                    frameOff = kickB > 0.45f ? "fire" : Mathf.Abs(aimB.y) > 0.82f ? "top" : null;
                    ordA = Ord(aimA.y > 0.45f);
                    ordOff = Ord(aimB.y > 0.45f);
                    // Twin guns use fixed shoulders rather than the left flag, so the main gun
                    // always comes from the same side.
                    shoulderA = root + BossShoulder(e, dir, false);
                    shoulderB = root + BossShoulder(e, dir, true);
                    reachA = reachB = true;
                    // The second arm reaches to the off gun's grip.
                    gripB = gripOff;
                    showOff = true;
                    break;
                }
                case ArmHold.Swing:
                {
                    Vector2 swingDir = since < 0.5f && e.armDir.sqrMagnitude > 0.01f ? e.armDir.normalized : dir;
                    float side = swingDir.x >= 0f ? 1 : -1;
                    float baseAng = Ang(swingDir);
                    float lift;
                    // A following swing snaps to the gun direction for the first 0.08 seconds,
                    // with no lift.
                    if (arm.follow && since < 0.08f && e.gunDir.sqrMagnitude > 0.01f)
                    {
                        angA = Ang(e.gunDir);
                        lift = 0f;
                    }
                    else
                    {
                        // Lift runs from the telegraph 0.4→1, down 1→-1 over 0.15 seconds, holds
                        // -1 until 0.36, then returns to 0.4 over 0.2 seconds.
                        if (tele) lift = Mathf.Lerp(0.4f, 1f, wind);
                        else if (since < 0.15f) lift = Mathf.Lerp(1f, -1f, since / 0.15f);
                        else if (since < 0.36f) lift = -1f;
                        else lift = Mathf.Lerp(-1f, 0.4f, Mathf.Clamp01((since - 0.36f) / 0.2f));
                        // Lift 1 puts the weapon 118 degrees past the swing direction on its side,
                        // lift 0 puts it at 25 degrees, and lift -1 at -78 degrees. At since
                        // 0.075, lift is 0.
                        angA = baseAng + side * (lift >= 0f ? Mathf.Lerp(25f, 118f, lift) : Mathf.Lerp(25f, -78f, -lift));
                    }
                    aim = Dir(angA);
                    // The hand sits 0.2·sc from the chest along the weapon and rises with positive
                    // lift only.
                    gripA = chest + aim * (0.2f * sc) + Vector2.up * (Mathf.Max(0f, lift) * 0.14f * sc);
                    ordA = Ord(aim.y > 0.45f);
                    reachA = true;
                    break;
                }
                case ArmHold.Thrust:
                {
                    // Telegraph draws the spear back by up to 0.1·sc; the thrust holds 0.16·sc out
                    // for 0.25 seconds; walking keeps 0.12·sc out until 0.9 seconds.
                    float jab = tele ? -0.1f * wind : since < 0.25f ? 0.16f : a.moveT > 0f && since < 0.9f ? 0.12f : 0f;
                    gripA = World.ArmGrip(e, hold, aim, 1) + bodyOff + aim * (jab * sc);
                    angA = Ang(aim);
                    ordA = Ord(aim.y > 0.45f);
                    reachA = true;
                    if (TwoHanded(weapon))
                    {
                        reachB = true;
                        gripB = gripA + aim * (0.24f * sc);
                    }
                    break;
                }
                case ArmHold.Throw:
                {
                    Vector2 throwDir = since < 0.4f && e.armDir.sqrMagnitude > 0.01f ? e.armDir.normalized : dir;
                    Vector2 overhead = root + Vector2.up * (0.8f * sc) - throwDir * (0.16f * sc);
                    Vector2 cocked = chest + Vector2.up * (0.14f * sc) + throwDir * (0.06f * sc);
                    Vector2 grip = World.ArmGrip(e, hold, throwDir, 1) + bodyOff;
                    // For 0.32 seconds after a throw, the hand follows through toward the target
                    // with the weapon hidden, as if already thrown.
                    if (since < 0.32f && !tele)
                    {
                        gripA = Vector2.Lerp(grip, chest + throwDir * (0.3f * sc), since / 0.32f);
                        showMain = false;
                    }
                    else
                    {
                        // Afterwards the arm winds from cocked to overhead over 0.16 seconds, or
                        // by the wind-up during a telegraph.
                        float back = tele ? wind : Mathf.Clamp01((since - 0.32f) / 0.16f);
                        gripA = Vector2.Lerp(cocked, overhead, back);
                        // Single-use throws stay hidden once the boss has acted in this state.
                        if (arm.once && acted) showMain = false;
                    }
                    // The thrown item is held 105 degrees from the throw direction, turned by
                    // which side the throw goes.
                    angA = Ang(throwDir) + (throwDir.x >= 0f ? 1 : -1) * 105;
                    if (weapon == "bw_c_loop" && showMain)
                        gripA = root + Vector2.up * (1.5f * sc) + throwDir * (0.05f * sc);
                    ordA = body + 2;
                    reachA = true;
                    if (offHand != null)
                    {
                        showOff = true;
                        gripOff = restB + Vector2.up * sway;
                        angOff = CarryAngle(offHand, dir, !left);
                        ordOff = Ord(!frontB);
                    }
                    break;
                }
                case ArmHold.Slam:
                {
                    float side = dir.x >= 0f ? 1 : -1;
                    Vector2 high = root + Vector2.up * (0.84f * sc) + dir * (0.04f * sc);
                    Vector2 low = chest + new Vector2(dir.x * 0.3f * sc, dir.y * 0.16f * sc - 0.06f * sc);
                    float highAng = 90f + side * 24f;
                    float lowAng = Ang(new Vector2(dir.x * 0.9f + (Mathf.Abs(dir.x) < 0.3f ? 0.25f * side : 0f), -0.8f + dir.y * 0.25f));
                    // Without a telegraph, the strike falls from high to low in 0.12 seconds;
                    // since 0.06 is halfway.
                    float down = tele ? 0f : Mathf.Clamp01(since / 0.12f);
                    if (tele)
                    {
                        // During the telegraph the arm rises from low to high as the wind-up
                        // grows.
                        gripA = Vector2.Lerp(low, high, wind);
                        angA = Mathf.LerpAngle(lowAng, highAng, wind);
                    }
                    else
                    {
                        gripA = Vector2.Lerp(high, low, down);
                        angA = Mathf.LerpAngle(highAng, lowAng, down);
                    }
                    // Fist weapons vanish while the blow lands, leaving only the arm.
                    if (InFist(weapon) && !tele) showMain = false;
                    ordA = body + 2;
                    reachA = true;
                    reachB = TwoHanded(weapon);
                    // A two-handed slam puts the second hand 0.2·sc further along the weapon.
                    gripB = gripA + Dir(angA) * (0.2f * sc);
                    break;
                }
                case ArmHold.Spin:
                {
                    if (since < 0.3f && e.gunDir.sqrMagnitude > 0.01f) aim = e.gunDir.normalized;
                    if (weapon == "bw_censer")
                    {
                        // The censer whirls overhead at 760 degrees per second.
                        angA = time * 760f;
                        aim = Dir(angA);
                        gripA = root + Vector2.up * (0.86f * sc) + new Vector2(aim.x * 0.05f * sc, 0f);
                    }
                    else if (weapon == "bw_c_loop")
                    {
                        gripA = root + Vector2.up * (0.84f * sc) + aim * (0.08f * sc);
                        showMain = false;
                        // The rope shows for 0.3 seconds after a non-telegraphed spin; the loop's
                        // weapon sprite is hidden while spinning.
                        rope = !tele && since < 0.3f;
                        if (rope)
                        {
                            // The rope runs 3.2 units out from the torso along the aim and sorts
                            // by the lower of its two ends.
                            Vector2 end = World.Torso(e, sc) + aim * 3.2f;
                            rig.rope.sortingOrder = Order(Mathf.Min(e.pos.y, end.y), 3);
                            for (int p = 0; p < 10; p++)
                            {
                                float f = p / 9f;
                                // Ten points go from the grip (f=0) to the end (f=1), sagging by a
                                // sine that peaks at 0.12 at the midpoint.
                                rig.rope.SetPosition(p, Vector2.Lerp(gripA, end, f) + Vector2.down * (Mathf.Sin(f * Mathf.PI) * 0.12f));
                            }
                        }
                    }
                    else
                    {
                        gripA = weapon == "bw_cards" ? chest + Vector2.up * (0.2f * sc) + aim * (0.2f * sc) : chest + aim * (0.3f * sc);
                        angA = Ang(aim);
                        // Only pistols recoil here, over 0.12 seconds, with up to 12 degrees of
                        // twist.
                        float kick = Pistol(weapon) ? Mathf.Clamp01(1f - since / 0.12f) : 0f;
                        angA += kick * 12f * (aim.x < 0f ? -1 : 1);
                        if (kick > 0.45f) frameA = "fire";
                    }
                    ordA = Ord(aim.y > 0.45f);
                    reachA = true;
                    break;
                }
                case ArmHold.Push:
                {
                    // The two palms sit 0.1·sc apart, perpendicular to the aim, with the vertical
                    // spread cut to 60 percent.
                    Vector2 spread = new Vector2(-aim.y, aim.x) * (0.1f * sc);
                    spread.y *= 0.6f;
                    // A telegraph draws the hands in by up to 0.06·sc; the push extends them
                    // 0.1·sc for 0.3 seconds.
                    float shove = tele ? -0.06f * wind : since < 0.3f ? 0.1f : 0f;
                    gripA = chest + aim * ((0.36f + shove) * sc) + spread;
                    gripB = chest + aim * ((0.36f + shove) * sc) - spread;
                    showMain = false;
                    reachA = reachB = true;
                    ordA = Ord(aim.y > 0.45f);
                    break;
                }
                case ArmHold.Ground:
                {
                    Vector2 toward = e.gunDir.sqrMagnitude > 0.01f ? e.gunDir.normalized : dir;
                    Vector2 grip = World.ArmGrip(e, hold, toward, 1) + bodyOff;
                    // The weapon rests at the ground grip, dipping 0.06 for the first 0.1 seconds,
                    // and is sorted by its own ground depth.
                    gripA = grip + Vector2.down * (since < 0.1f ? 0.06f : 0f);
                    ordA = Order(grip.y, 0);
                    // gripB is a raised point half a unit above the ground grip. The first arm
                    // reaches to it, and the second arm is not drawn for this hold.
                    gripB = grip + Vector2.up * 0.5f - toward * 0.12f;
                    reachB = true;
                    break;
                }
            }

            // An off-hand item is carried at rest unless the pose already placed it.
            if ((hold == ArmHold.Rest || hold == ArmHold.Raise) && offHand != null && !showOff)
            {
                showOff = true;
                gripOff = restB + Vector2.up * sway;
                angOff = CarryAngle(offHand, dir, !left);
                ordOff = Ord(!frontB);
            }

            PutWeapon(rig.main, showMain ? weapon : null, frameA, gripA, angA, sc, ordA);
            // Open parasols flip vertically and the loop flips horizontally, toggling every
            // sixteenth and fourteenth of a second.
            if (showMain && weapon == "bw_parasol_open") rig.main.flipY = ((int)(time * 16f) & 1) == 0;
            if (showMain && weapon == "bw_c_loop") rig.main.flipX = ((int)(time * 14f) & 1) == 0;
            // In the twin hold the off hand shows its own item, or copies the main weapon if it
            // has none.
            string offArt = !showOff ? null : hold != ArmHold.Twin ? offHand : offHand ?? weapon;
            PutWeapon(rig.off, offArt, frameOff, gripOff, angOff, sc, ordOff);
            if (hold == ArmHold.Ground) PutArm(rig.armA, rig.handA, key, shoulderA, gripB, sc, body + 2, true);
            else PutArm(rig.armA, rig.handA, key, shoulderA, gripA, sc, ordA, reachA);
            PutArm(rig.armB, rig.handB, key, shoulderB, gripB, sc, hold == ArmHold.Twin ? ordOff : ordA, reachB && hold != ArmHold.Ground);
            // The rope is switched off on every frame that does not set it.
            rig.rope.enabled = rope;
            return true;
        }

        /// <summary>
        /// Rail pixel data is loaded once per art name from the "dc_" sprite at size 32 and then
        /// served from railPix.
        /// </summary>
        static Color32[] RailPix(string art) => railPix.TryGetValue(art, out var p) ? p : railPix[art] = Pix("dc_" + art, 32);

        // Cart view model. Which spritesheet to use follows the cart's axis; every caller goes
        // through the helpers below.
        static bool CartAcross(Prop c) => Mathf.Abs(c.axis.x) >= Mathf.Abs(c.axis.y);
        static float CartFoot(Prop c)  => CartAcross(c) ? -0.32f : -0.64f;
        static float SeatLift(Prop c)  => CartAcross(c) ?  0.06f : -0.26f;

        void SyncCart(Prop c, Actor a, float time, float dt)
        {
            // A layer with no sprite is disabled rather than drawn missing.
            void Layer(SpriteRenderer sr, string sprite, int order, Material mat, Color col)
            {
                var s = Art.TryGet(sprite);
                sr.enabled = s != null;
                if (s == null) return;
                sr.sprite = s; sr.sharedMaterial = mat;
                sr.drawMode = SpriteDrawMode.Simple; sr.flipX = sr.flipY = false;
                sr.transform.position = a.sr.transform.position;
                sr.transform.localRotation = Quaternion.identity;
                sr.transform.localScale = Vector3.one;
                sr.color = col; sr.sortingOrder = order;
            }

            // A new cart view starts with last at the current position, so its first frame counts
            // no movement.
            if (!cartViews.TryGetValue(c.id, out var v)) cartViews[c.id] = v = new CartView { last = c.pos };
            float mv = (c.pos - v.last).magnitude;
            v.last = c.pos;
            bool mine = w.player.cart == c;
            // A jump of 2 units or more in one frame is treated as a teleport: no distance, sound
            // or dust.
            if (mv < 2f)
            {
                float prev = v.run;
                v.run += mv;
                // The wheel frame alternates every 0.2 units of travel.
                v.wheel = ((int)(v.run * 5f)) & 1;
                // Nearness is 1 within 2.4 units of the player and reaches 0 at 14.4 units.
                float near = Mathf.Clamp01(1.2f - (c.pos - w.player.pos).magnitude / 12f), sv = Mathf.Abs(c.sv);
                // A clack plays each time travel crosses a multiple of 1.1 units, provided the
                // cart is in earshot and moving faster than 0.4.
                if ((int)(prev / 1.1f) != (int)(v.run / 1.1f) && near > 0f && sv > 0.4f)
                {
                    // Volume and pitch rise with speed: sv 5.5 gives volume 0.33·near and pitch
                    // about 0.97.
                    Snd.Play("Cart_clack", Mathf.Lerp(0.16f, 0.5f, sv / 11f) * near, 0.82f + sv * 0.028f, 0.06f, 0f);
                    // Sparks off the wheels, only at speed.
                    if (sv > 6f)
                        for (int t = 0; t < 2; t++)
                            Puff(c.pos + World.Rot(c.axis, t == 0 ? 90 : -90) * 0.19f + Vector2.down * 0.1f, "px",
                                new Color(1f, 0.8f, 0.4f), 0.22f, -c.vel * 0.25f + Random.insideUnitCircle * 0.8f + Vector2.up * 0.8f, 0.55f, 0.2f, 22000);
                }
                // Above speed 4, dust spawns behind the cart about fourteen times per second.
                if (sv > 4f && Random.value < dt * 14f) Dust(c.pos - c.vel.normalized * 0.5f, 1, 0.5f, -c.vel * 0.08f);
            }
            bool rail = Rogue.View.WorldView.CartAcross(c);
            // c.art selects the mine or city sheet, and the axis selects the h or v variant.
            string pre = "prop_" + (c.art == "minecart" ? "trackcart_mine_" : "trackcart_city_") + (rail ? "h" : "v");
            Vector2 pp = new Vector2(c.pos.x, c.pos.y + Rogue.View.WorldView.CartFoot(c));
            // Above speed 3, the body bobs up one 1/32 step on alternating 1/2.4-unit stretches of
            // travel.
            float wob = Mathf.Abs(c.sv) > 3f && (((int)(v.run * 2.4f)) & 1) == 0 ? 1f/32f : 0f;
            // The sign flips every two frames.
            float shk = c.flash > 0f ? ((Time.frameCount & 2) == 0 ? 1f : -1f) / 32f : 0f;  // shake while hit
            a.go.transform.position = pp;
            // A missing wheel frame falls back to a fixed railcart sprite.
            a.sr.sprite = Art.TryGet(pre + "_f" + v.wheel) ?? Art.TryGet("prop_railcart_v0");
            a.sr.transform.localPosition = new Vector3(shk, wob, 0f);
            a.sr.transform.localRotation = Quaternion.identity;
            a.sr.color = Color.white;
            // This order must match the one SyncPlayer computes, which places the rider's held
            // item just above it.
            a.sr.sortingOrder = Order(rail ? c.pos.y - 0.3f : c.pos.y - 0.56f, 0);
            SetFlash(a, c.flash > 0f ? 0.9f : 0f, Color.white);
            Shadow(a, pp + Vector2.up * (rail ? 0.12f : 0.3f), rail ? 1.7f : 1.25f, 0f);
            // The back layer, sorted from the cart's seat depth so it sits behind the rider.
            int tag2 = Order(c.pos.y + Rogue.View.WorldView.SeatLift(c), 0) - 7;
            Layer(a.tag2, pre + "_b", tag2, Art.SpriteMat, Color.white);
            // The lamp overlay flickers and brightens as the player comes near.
            float dPly = (c.pos - w.player.pos).magnitude;
            // The lamp is fully lit within 1.2 units and at 0.34 beyond 3.4 units. It then
            // flickers between 72 and 100 percent, phased by the id so carts differ.
            float lit = mine ? 0f : Mathf.Lerp(0.34f, 1f, Mathf.Clamp01((3.4f - dPly) / 2.2f))
                        * (0.72f + 0.28f * Mathf.Sin(time * 3.6f + c.id));
            Layer(a.tag, pre + "_o", a.sr.sortingOrder + 1, Art.SpriteMat, new Color(1f, 0.93f, 0.66f, lit));
            if (mine) a.tag.enabled = false;   // no lamp on the player's own cart
        }

        // Boat: front, back and lamp layers flipped to its heading, bobbing on the water.
        void SyncBoat(Prop c, Actor a, float time, float dt)
        {
            void Layer(SpriteRenderer sr, string sprite, int order, Color col)
            {
                var s = Art.TryGet(sprite);
                sr.enabled = s != null;
                if (s == null) return;
                sr.sprite = s; sr.sharedMaterial = Art.SpriteMat;
                sr.drawMode = SpriteDrawMode.Simple;
                // Every layer mirrors when the boat heads left.
                sr.flipX = c.axis.x < 0f; sr.flipY = false;
                sr.transform.position = a.sr.transform.position;
                sr.transform.localRotation = Quaternion.identity;
                sr.transform.localScale = Vector3.one;
                sr.color = col; sr.sortingOrder = order;
            }

            bool mine = w.player.boat == c;
            float spd = c.vel.magnitude;
            // The boat reuses the cart foot offset, so its anchor follows the same axis rule.
            Vector2 bp = new Vector2(c.pos.x, c.pos.y + CartFoot(c));
            // Bob a touch larger under way.
            float bob = Mathf.Round(Mathf.Sin(time * 2.2f + c.id) * (spd > 1f ? 1.4f : 0.8f)) / 32f;
            a.go.transform.position = bp;
            // A missing boat sprite falls back to a crate.
            a.sr.sprite = Art.TryGet("prop_boat_f") ?? Art.Get("prop_crate");
            a.sr.flipX = c.axis.x < 0f;
            a.sr.transform.localPosition = new Vector3(0f, bob, 0f);
            a.sr.transform.localRotation = Quaternion.identity;
            a.sr.color = Color.white;
            a.sr.sortingOrder = Order(c.pos.y - 0.3f, 0);
            // Boats never flash.
            SetFlash(a, 0f, Color.white);
            Shadow(a, bp + Vector2.up * 0.1f, 1.9f, 0f);
            Layer(a.tag2, "prop_boat_b", Order(c.pos.y + Rogue.View.WorldView.SeatLift(c), 0) - 7, Color.white);
            float dPly = (c.pos - w.player.pos).magnitude;
            float lit = mine ? 0f : Mathf.Lerp(0.3f, 1f, Mathf.Clamp01((3.4f - dPly) / 2.2f))
                        * (0.72f + 0.28f * Mathf.Sin(time * 3.6f + c.id));
            Layer(a.tag, "prop_boat_o", a.sr.sortingOrder + 1, new Color(1f, 0.93f, 0.66f, lit));
            if (mine) a.tag.enabled = false;
            // Wash rings behind the boat on water, and a splash sound under the player's boat.
            if (spd > 0.8f && Random.value < dt * (4f + spd * 2.5f))
            {
                // Rings spawn 0.7 units behind the boat with some jitter, and only where the point
                // is wet.
                Vector2 fp = c.pos - c.vel.normalized * 0.7f + Random.insideUnitCircle * 0.25f + Vector2.down * 0.25f;
                if (w.Wet(fp)) Puff(fp, "fx_ring", new Color(0.8f, 0.95f, 1f, 0.5f), 0.7f, -c.vel * 0.05f, 0.35f, 1.5f, GroundFx);
            }
            if (mine && spd > 2f && Random.value < dt * 5f)
                Snd.Play(Snd.Has("Splash") ? "Splash" : "Step_dirt", 0.18f, Random.Range(0.8f, 1.1f), 0.05f, 0f);
        }

        void SyncPlayer(float time, float dt)
        {
            var pl = w.player;
            // pl.pos is shifted temporarily so the body pass draws the player at the seat and
            // lift; it is restored before the mount and down passes.
            var saved = pl.pos;
            var cartEnt = pl.cart ?? pl.boat;
            // On the first frame aboard, the hop starts from the previously drawn position. A gap
            // over 3 units (squared 9) skips the hop and snaps straight to the seat.
            if (cartEnt != null && wasCart == null)
            {
                boardFrom = viewPos - pl.pos;
                boardT = 0.17f;
                if (boardFrom.sqrMagnitude > 9f) boardT = 0f;
            }
            wasCart = cartEnt;
            if (cartEnt != null)
            {
                boardT = Mathf.Max(0f, boardT - dt);
                float s = boardT / 0.17f;
                // s falls from 1 to 0 over 0.17 seconds, shrinking the start offset. The arc adds
                // up to 0.4 at the midpoint and stops once boardT reaches zero.
                pl.pos += Vector2.up * SeatLift(cartEnt) + boardFrom * s
                          + Vector2.up * (Mathf.Sin((1f - s) * Mathf.PI) * 0.4f * (boardT > 0f ? 1 : 0));
                // The same speed jitter as the cart's wheels.
                if (Mathf.Abs(cartEnt.sv) > 3f && cartViews.TryGetValue(cartEnt.id, out var jv)
                    && ((int)((jv.run) * 2.4f) & 1) == 0) pl.pos += Vector2.up / 32f;
            }
            // The mount lift applies whether he is walking or seated.
            float lift = MountLift(pl, time);
            if (lift > 0f) pl.pos += Vector2.up * lift;
            SyncPlayerBody(time, dt);
            if (cartEnt != null)
            {
                var a = Get(pl.id);
                a.sr.sortingOrder = Order(cartEnt.pos.y + Rogue.View.WorldView.SeatLift(cartEnt), 0) - 3;
                // The vehicle draws its own shadow, so the rider's shadow is hidden.
                a.shadow.enabled = false;
                // The held item goes in front of the cart unless aiming up, then just behind the
                // rider; arm, hand and tags move by the same offset.
                bool tall = pl.aim.y < 0.45f;
                // This repeats the cart body's sort order from SyncCart.
                int rc = Order(Rogue.View.WorldView.CartAcross(cartEnt) ? cartEnt.pos.y - 0.3f : cartEnt.pos.y - 0.56f, 0);
                int rail = tall ? rc + 3 : a.sr.sortingOrder - 1;
                // tail is how far the held item moved; the arm, hand and tags shift by the same
                // amount to keep their order relative to it.
                int tail = rail - a.extra.sortingOrder;
                a.extra.sortingOrder = rail;
                if (armSr != null) { armSr.sortingOrder += tail; handSr.sortingOrder += tail; }
                if (a.tag.enabled) a.tag.sortingOrder += tail;
                if (a.tag2.enabled) a.tag2.sortingOrder += tail;
            }
            pl.pos = saved;
            SyncMount(saved, time, dt);
            SyncDown(time);
            // The seat-lifted position is kept so the next boarding hop starts from where the
            // player was drawn.
            viewPos = saved + (cartEnt != null ? Vector2.up * Rogue.View.WorldView.SeatLift(cartEnt) : Vector2.zero);
        }
    }
}
