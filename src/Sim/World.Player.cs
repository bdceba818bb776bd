/*
 * Runs the player's part of each simulation step. UpdatePlayer ticks the timers, then handles
 * being downed or falling into a pit, each of which ends the frame early. Otherwise it goes on to
 * aim, weapon swaps, one movement mode, reload, firing by the weapon's hold mode, dynamite,
 * utility, passive item effects and interaction prompts. All of these work on the shared player
 * object. Movement also sets the world flags pitsOpen, glideMove and waterOpen just around single
 * Move calls. The helpers below supply the reload window, the walking speed bonus and hazard
 * slowdown, and handle weapon swaps, reload start and finish, and running dry.
 */
using System;
using UnityEngine;

namespace Rogue.Sim
{
    public partial class World
    {
        void UpdatePlayer(InputState inp, float dt)
        {
            Player p = player;
            // Each timer counts down only while positive, so it can end slightly below zero; every
            // check against these timers uses > 0 or <= 0, never equality.
            if (p.iframes > 0f) p.iframes -= dt;
            if (p.tonicT > 0f) p.tonicT -= dt;
            if (p.killSpeedT > 0f) p.killSpeedT -= dt;
            if (p.kepiT > 0f) p.kepiT -= dt;
            if (p.killRateT > 0f) p.killRateT -= dt;
            if (p.calmT > 0f) p.calmT -= dt;
            if (p.overheatT > 0f) p.overheatT -= dt;
            // When the navvy timer runs out its stacks reset, which removes the 6% per stack speed
            // bonus used in the walking speed.
            if (p.navvyT > 0f) { p.navvyT -= dt; if (p.navvyT <= 0f) p.navvyStacks = 0; }
            if (p.flash > 0f) p.flash -= dt;

            // Knocked down: wait it out, then get back up with a little health
            if (p.downT > 0f)
            {
                // While downed the player can't move, gets no prompt, and keeps at least 0.2s of
                // iframes. On the frame downT crosses zero they revive with min(maxHp, 2) hp and
                // 1.5s of iframes. The method returns either way, so nothing else runs that frame.
                p.downT -= dt;
                p.vel = Vector2.zero;
                prompt = null; nearItem = null;
                p.iframes = Mathf.Max(p.iframes, 0.2f);
                if (p.downT > 0f) return;
                p.hp = Mathf.Min(p.maxHp, 2);
                p.iframes = 1.5f;
                Emit(Ev.Revive, p.pos, Vector2.zero, 0f, "St. Christopher");
                return;
            }

            // Unlike the guarded timers above, this cooldown keeps dropping below zero; it only
            // pauses while downed.
            p.interactCd -= dt;

            // Falling into a pit: you drop in and come back at the last safe spot
            if (p.fallT > 0f)
            {
                // The player slides toward fallAt at 2.4 units/s while falling. When fallT ends
                // they are put back at safePos. Iframes are zeroed first so HurtPlayer's 1 damage
                // can't be blocked by leftover iframes; then at least 0.8s is granted.
                p.fallT -= dt;
                p.vel = Vector2.zero;
                p.pos = Vector2.MoveTowards(p.pos, p.fallAt, 2.4f * dt);
                prompt = null; nearItem = null;
                if (p.fallT > 0f) return;
                p.pos = p.safePos;
                p.iframes = 0f;
                HurtPlayer(1, p.pos + Vector2.up, "pit");
                p.iframes = Mathf.Max(p.iframes, 0.8f);
                Emit(Ev.Fall, p.pos, Vector2.zero, 1f);
                return;
            }

            // Aim
            Vector2 aimDir = inp.aim - (p.pos + Vector2.up * 0.5f);
            // Aim is measured from half a unit above the feet. Vectors shorter than 0.1 keep the
            // previous aim, so normalizing a near-zero vector never flips the facing.
            if (aimDir.sqrMagnitude > 0.01f) p.aim = aimDir.normalized;

            // Busy locks movement after committing
            if (p.chargeT > 0f) inp = new InputState { aim = inp.aim };

            // Swap
            if (inp.slot > 0 && inp.slot <= p.weapons.Count) SwapTo(inp.slot - 1);
            // Adding Count before the modulo keeps prev from going negative: cur 0 of 3 weapons
            // gives (0+3-1)%3 = 2. With one weapon both give cur, which SwapTo ignores.
            if (inp.next) SwapTo((p.cur + 1) % p.weapons.Count);
            if (inp.prev) SwapTo((p.cur + p.weapons.Count - 1) % p.weapons.Count);

            if (p.rollCd > 0f) p.rollCd -= dt;

            // Movement
            Vector2 steer = inp.move.sqrMagnitude > 1 ? inp.move.normalized : inp.move;
            // A pull overrides steering and cancels a dodge. The player is moved toward pullTo at
            // up to 16 units/s through Move, so collision still applies.
            if (p.pullT > 0f)
            {
                p.pullT -= dt;
                steer = Vector2.zero;
                p.vel = Vector2.zero;
                inp.dodge = false;
                Move(ref p.pos, Vector2.ClampMagnitude(p.pullTo - p.pos, 16f * dt), p.r);
            }
            // A root zeroes steering and velocity for the rest of its time unless this frame has a
            // dodge with a direction.
            if (p.rootT > 0f)
            {
                p.rootT -= dt;
                // A dodge with a direction breaks a root at once.
                if (inp.dodge && steer.sqrMagnitude > 0.01f) p.rootT = 0f;
                else { steer = Vector2.zero; p.vel = Vector2.zero; }
            }

            // Being charged or pulled throws you off a cart or boat
            if (p.cart != null && (p.chargeT > 0f || p.pullT > 0f))
            {
                // The order matters here. LeaveCart runs first, then passCart is cleared and the
                // player is pushed to the nearest free spot so they don't end up inside the cart.
                LeaveCart();
                p.passCart = null;
                p.pos = ClosestFree(p.pos, p.r);
            }
            if (p.boat != null && (p.chargeT > 0f || p.pullT > 0f))
            {
                LeaveBoat();
                boatLeft = null;
                p.pos = ClosestFree(p.pos, p.r);
            }
            // Never left standing in deep water without a boat
            if (p.boat == null && p.rollT <= 0f && p.fallT <= 0f && Deep(p.pos))
            {
                // This only applies when not rolling or falling, because a roll out of a boat may
                // legally cross water. A stray deep-water position ejects the player to the
                // nearest free spot and clears boatRoll.
                boatRoll = false;
                p.pos = ClosestFree(p.pos, p.r);
            }

            // Rolling into a cart or boat boards it
            if (p.cart == null && p.rollT > 0f) RollIntoCart();
            // Cart boarding is tried first; a boat is only tried if RollIntoCart left the player
            // without a cart.
            if (p.cart == null && p.boat == null && p.rollT > 0f) RollIntoBoat();

            // safePos is updated only when not rolling and not on a pit tile, so a pit fall
            // returns the player to ground they really stood on. Tiles come from flooring: (3.7,
            // -0.2) is tile (3, -1).
            if (p.rollT <= 0f && !IsPit(Mathf.FloorToInt(p.pos.x), Mathf.FloorToInt(p.pos.y))) p.safePos = p.pos;

            // Standing still long enough readies an ambush
            if (steer.sqrMagnitude < 0.01f && p.rollT <= 0f)
            {
                // stillT grows while there is no steering and no roll. With the gator stat, 1
                // second of standing arms the ambush once; any steering or roll clears both.
                p.stillT += dt;
                if (p.st.gator && p.stillT >= 1f && !p.ambush)
                {
                    p.ambush = true;
                    Emit(Ev.Text, p.pos + Vector2.up * 1.8f, Vector2.zero, 0.8f, "Ambush ready", 0xFFB8E0A0u);
                }
            }
            else { p.stillT = 0f; p.ambush = false; }
            if (p.thornCd > 0f) p.thornCd -= dt;

            // Movement modes exclude each other, in priority order: cart, boat, charge (Rodeo),
            // roll, then walk or dodge.
            if (p.cart != null)
            {
                RideCart(inp, steer);
            }
            else if (p.boat != null)
            {
                RideBoat(inp, steer, dt);
            }
            else if (p.chargeT > 0f)
            {
                Rodeo(p, dt);
            }
            else if (p.rollT > 0f)
            {
                // Roll-end effects trigger on the single frame rollT drops to zero or below.
                p.rollT -= dt;
                if (p.rollT <= 0f && p.st.rollShot) p.rollBuff = true;
                if (p.rollT <= 0f && p.st.quietStep) p.quietReady = true;
                // Mule's bells: a shockwave when the roll ends
                if (p.rollT <= 0f && p.st.muleBells)
                {
                    // Mule's bells hit live, spawned enemies within 1.8 units for 4 + 1.5 per
                    // floor (floor 2 gives 7) and push them directly away from the player.
                    foreach (var e in enemies) if (!e.dead && e.spawnT <= 0f && (e.pos - p.pos).magnitude < 1.8f)
                        HurtEnemy(e, 4f + run.floor * 1.5f, (e.pos - p.pos).normalized * 4f);
                    Emit(Ev.Shock, p.pos, new Vector2(9f, 0f), 1.8f);
                }
                // Roll travel is quick but not teleport-fast: it keeps the commitment and the punishment
                pitsOpen = true;
                // These world flags are set only for this one Move call and cleared right after,
                // so they affect the roll step alone. The roll itself moves at 9 units/s along
                // rollDir.
                glideMove = p.st.glide; // Oilskin Duster: the aerial glide hovers the pit flats with you
                waterOpen = boatRoll;   // a roll out of a boat may cross water
                Move(ref p.pos, p.rollDir * 9f * dt, p.r);
                pitsOpen = false;
                glideMove = false;
                waterOpen = false;
                // A boat roll ends when the roll ends or when the player reaches ground that is
                // not deep and not blocked. If the roll ended while the spot is still blocked, the
                // player snaps to boatLanding.
                if (boatRoll && (p.rollT <= 0f || (!Deep(p.pos) && !CircleBlocked(p.pos, p.r, true))))
                {
                    if (p.rollT <= 0f && CircleBlocked(p.pos, p.r, true)) p.pos = boatLanding;
                    boatRoll = false;
                }
                // Rolling over a pit drops you in it fast - and steering off does not save you (only the aerial glide does)
                if (pits.Count > 0)
                {
                    // Without glide, landing on a pit tile stops the roll, cancels any reload and
                    // starts a 1s fall. The fall target is the tile's horizontal center, 0.35 up
                    // from its bottom edge. The return skips the weapon logic this frame.
                    int pcx = Mathf.FloorToInt(p.pos.x), pcy = Mathf.FloorToInt(p.pos.y);
                    if (IsPit(pcx, pcy) && !p.st.glide)
                    {
                        p.rollT = 0f; p.vel = Vector2.zero; p.reloading = false;
                        p.fallT = 1f; p.fallAt = new Vector2(pcx + 0.5f, pcy + 0.35f);
                        Emit(Ev.Fall, p.pos, p.rollDir);
                        return;
                    }
                    // At roll end without glide, a spot that CircleBlocked reports as blocked is
                    // resolved by pushing the player to the nearest free position.
                    if (p.rollT <= 0f && !p.st.glide && CircleBlocked(p.pos, p.r, false)) p.pos = ClosestFree(p.pos, p.r);
                }
                if (p.st.devilHat)
                {
                    // Devil hat drops a 3s, radius 0.5 player-owned fire hazard every 0.07s of
                    // rolling.
                    p.fireTrailT -= dt;
                    if (p.fireTrailT <= 0f) { p.fireTrailT = 0.07f; hazards.Add(new Hazard { id = NewId(), kind = HazardKind.Fire, pos = p.pos, life = 3f, byPlayer = true, r = 0.5f }); }
                }
                if (p.st.wolfTooth)
                {
                    foreach (var e in enemies)
                    {
                        // Enemies already in trampled are skipped, so an enemy overlapped on
                        // several frames is hit at most once while it stays in the set. Damage is
                        // 8 + 2 per floor.
                        if (e.dead || e.spawnT > 0f || trampled.Contains(e)) continue;
                        if ((e.pos - p.pos).magnitude < e.r + 0.5f) { trampled.Add(e); HurtEnemy(e, 8 + run.floor * 2f, p.rollDir * 3f); }
                    }
                }
            }
            else if (!inp.dodge || (!BoardNear(steer) && !BoardBoatNear(steer)))
            {
                // A dodge starts a roll only if the cooldown is ready, there is a direction and no
                // horse is active. Otherwise the press falls through to normal walking.
                if (inp.dodge && p.rollCd <= 0f && steer.sqrMagnitude > 0.01f && p.horseT <= 0f) StartRoll(steer.normalized);
                else
                {
                    // Every factor multiplies. For example, speed 1, no hazard, tonic active, 2
                    // navvy stacks and TravelBonus 1.35 give 5 × 1.3 × 1.12 × 1.35 ≈ 9.83 units/s.
                    float spd = 5f * p.st.speed * HazardSlow(p.pos) * (p.killSpeedT > 0f ? 1.3f : 1f) * (p.tonicT > 0f ? 1.3f : 1f) * (1f + 0.06f * p.navvyStacks) * (p.horseT > 0f ? 1.9f : 1f) * TravelBonus;
                    // Velocity eases toward the target at 60 units/s² normally, or 14 with
                    // oilskin. That makes reaching 5 units/s from rest take about 0.36s, a slidey
                    // feel.
                    p.vel = Vector2.MoveTowards(p.vel, steer * spd, (p.st.oilskin ? 14f : 60f) * dt);
                    if (p.st.glide) { pitsOpen = true; glideMove = true; Move(ref p.pos, p.vel * dt, p.r); pitsOpen = false; glideMove = false; }
                    else Move(ref p.pos, p.vel * dt, p.r);
                }
            }

            // Weapon
            var inst = p.W;

            // Reload
            if (p.reloading)
            {
                // reloadT counts up toward reloadTotal; a missed timed click can raise reloadTotal
                // mid-reload.
                p.reloadT += dt;
                // Pressing fire during a reload counts as a try at the timed click
                if (inp.firePressed && !inp.reload && !p.perfectTried && p.reloadT > 0.15f) inp.reload = true;
                // Only one timed attempt is allowed per reload. For example, with reloadTotal 1.2,
                // a click at 0.6 gives frac 0.5, inside the wide 0.35–0.75 window. A miss adds
                // 0.35s instead. Auto-load and hand-to-hand weapons start with perfectTried set,
                // so they never get an attempt.
                if (inp.reload && !p.perfectTried && p.reloadT > 0.05f)
                {
                    p.perfectTried = true;
                    float frac = p.reloadT / p.reloadTotal;
                    if (frac >= SweetStart && frac <= SweetEnd)
                    {
                        FinishReload();
                        p.perfectBuff = true;
                        Emit(Ev.PerfectReload, p.pos);
                        if (p.st.powder) p.powderReady = true;
                        // A fire button still held from the click does not shoot straight away
                        if (inp.firePressed) { p.holdFire = true; p.holdFireT = 0.35f; }
                    }
                    else
                    {
                        p.reloadTotal += 0.35f; // missed the window: the reload takes longer
                        Emit(Ev.ReloadFail, p.pos);
                    }
                }
                // Normal completion waits while this weapon's boomerang is still in the air, so
                // the reload stays open until no such shot is live.
                if (p.reloading && p.reloadT >= p.reloadTotal && !Flying(inst.def)) FinishReload();
            }
            else if (inp.reload && inst.mag < inst.Cap && (inst.Infinite || inst.ammo > 0))
                StartReload();

            // Firing
            p.fireCd -= dt;

            // Gatling windup
            if (inst.def.special == WeaponSpecial.Gatling)
                p.gatlingSpin = inp.fire && !p.Rolling ? Mathf.Min(1f, p.gatlingSpin + dt * 0.45f) : Mathf.Max(0f, p.gatlingSpin - dt * 1.5f);

            // Fire held through a perfect reload is ignored until released or timed out
            if (p.holdFire) { p.holdFireT -= dt; if (!inp.fire || p.holdFireT <= 0f) p.holdFire = false; }
            var wdef = inst.def;
            // Fire is blocked by rolling, reloading, a charge or overheat; the heat check below
            // can also clear it for this frame.
            bool okFire = !p.Rolling && !p.reloading && p.chargeT <= 0f && p.overheatT <= 0f;
            // With the heat stat, 4s of firing fills the heat and triggers a 1s overheat. Idle
            // frames cool at 2.5× speed, so full heat clears in 1.6s.
            if (p.st.heat)
            {
                if (inp.fire && okFire && (inst.mag > 0 || wdef.HandToHand))
                {
                    p.heatT += dt;
                    if (p.heatT >= 4f) { p.heatT = 0f; p.overheatT = 1f; okFire = false; Emit(Ev.Overheat, p.pos, p.aim, 1f); }
                }
                else p.heatT = Mathf.Max(0f, p.heatT - dt * 2.5f);
            }
            else p.heatT = 0f;

            // Windup weapons fire when the windup ends
            if (p.windT > 0f)
            {
                // A roll cancels the windup. When it expires with ammo in the magazine the shot
                // fires.
                p.windT -= dt;
                if (p.Rolling) p.windT = 0f;
                else if (p.windT <= 0f && inst.mag > 0) Shoot(inst);
                inp.fire = false; // nothing else may start while the pump is cycling
            }

            // Draw weapons charge while held and fire on release
            float chT = Mathf.Max(0.1f, wdef.chargeTime / p.st.rate);
            // chT is the full-draw time scaled by the rate stat, floored at 0.1s; chargeTime 0.8
            // with rate 2 gives 0.4s. Holding charges bowCharge from 0 to 1. Releasing queues a
            // 0.3s tapQ window that remembers the charge. inp.fire is cleared at the end so the
            // shared fire path never fires these weapons.
            if (wdef.hold == HoldMode.Draw || wdef.hold == HoldMode.Must)
            {
                if (p.tapQ > 0f)                     // quick release - falls through on the next open frame
                {
                    p.tapQ -= dt;
                    // The queued shot fires on the first frame within the window that is open and
                    // off cooldown, using the charge captured at release.
                    if (okFire && p.fireCd <= 0f && inst.mag > 0) { float y = p.tapCharge; p.tapQ = 0f; Shoot(inst, y); }
                }
                if (inp.fire && !p.holdFire && okFire && inst.mag > 0 && p.tapQ <= 0f)
                {
                    float was = p.bowCharge;
                    p.drawing = true;
                    p.bowCharge = Mathf.Min(1f, p.bowCharge + dt / chT);
                    p.heldT += dt;
                    if (was < 1f && p.bowCharge >= 1f) Emit(Ev.Full, p.pos, p.aim, 0f, wdef.id);
                }
                else
                {
                    // Releasing queues the shot; Must weapons need a full draw
                    if (p.drawing && !inp.fire && !p.Rolling && (wdef.hold == HoldMode.Draw || p.bowCharge >= 1f)) { p.tapQ = 0.3f; p.tapCharge = p.bowCharge; }
                    p.drawing = false; p.bowCharge = 0f; p.heldT = 0f;
                }
                // With nothing loaded or in reserve, a fresh press lets RunDry try another weapon.
                // An empty magazine with reserve ammo reloads on its own.
                if (inp.firePressed && inst.mag <= 0 && !inst.Infinite && inst.ammo <= 0) RunDry(true);
                if (inst.mag <= 0 && !p.reloading && (inst.Infinite || inst.ammo > 0)) StartReload();
                inp.fire = false;
            }
            // COOKED - hold it, let go to throw; a short hold lobs a short arc
            else if (wdef.hold == HoldMode.Throw || wdef.hold == HoldMode.Both)
            {
                // Hand-to-hand counts as always having something to throw. Charging only starts
                // after 0.22s of holding, so quick taps stay uncharged.
                bool hasThrow = wdef.HandToHand || inst.mag > 0;
                if (p.tapQ > 0f) p.tapQ -= dt;
                if (inp.fire && !p.holdFire && okFire && hasThrow)
                {
                    float was = p.bowCharge;
                    p.heldT += dt;
                    if (p.heldT > 0.22f) p.bowCharge = Mathf.Min(1f, p.bowCharge + dt / chT);
                    if (was < 1f && p.bowCharge >= 1f) Emit(Ev.Full, p.pos, p.aim, 0f, wdef.id);
                }
                else
                {
                    // On release a full charge throws at once at charge 1. A shorter hold queues a
                    // 0.25s tapQ that the shared fire path below consumes.
                    if (p.heldT > 0f && !inp.fire && okFire && hasThrow)
                    {
                        if (p.bowCharge >= 1f) { Shoot(inst, 1f); p.tapQ = 0f; }
                        // a short hold queues a normal throw
                        else p.tapQ = 0.25f;
                    }
                    p.bowCharge = 0f; p.heldT = 0f;
                }
                // without anything to throw, only a fresh press counts
                inp.fire = hasThrow ? (p.tapQ > 0f && p.fireCd <= 0f && !inp.fire) : inp.firePressed;
                // inp.fire was just rewritten so the shared path fires a queued throw only after
                // the button is released and the cooldown is ready. Clearing tapQ here stops the
                // same throw from firing twice.
                if (inp.fire && hasThrow) p.tapQ = 0f;
            }
            else
            {
                // Other hold modes drop any draw or throw state left over from a previous weapon.
                p.bowCharge = 0f; p.drawing = false; p.tapQ = 0f;

                // Semi-auto: convert sustained input into single clicks
                if (wdef.semi)
                {
                    // A press opens a 0.18s buffer, and a held button doesn't refresh it. A press
                    // made 0.1s before the cooldown ends still fires when the cooldown hits zero.
                    // semiQ is cleared only once a shot can actually go, so one press gives one
                    // shot.
                    if (inp.firePressed) p.semiQ = 0.18f; else p.semiQ -= dt;
                    inp.fire = p.semiQ > 0f && (p.fireCd <= 0f || inp.firePressed);
                    if (inp.fire && p.fireCd <= 0f) p.semiQ = 0f;
                }
            }

            // This is the shared fire path. Windup weapons start a windup and lock fireCd for its
            // length; the others shoot when the cooldown is ready. An empty magazine reloads if
            // reserve ammo remains, otherwise RunDry runs, announced only on a fresh press.
            if (inp.fire && !p.holdFire && okFire)
            {
                if (inst.mag > 0 || wdef.HandToHand)
                {
                    if (p.fireCd <= 0f && wdef.windup > 0f)
                    {
                        if (p.windT <= 0f) { p.windT = wdef.windup; p.fireCd = wdef.windup; Emit(Ev.Windup, p.pos, p.aim, wdef.windup, wdef.id); }
                    }
                    else if (p.fireCd <= 0f) Shoot(inst);
                }
                else if (inst.Infinite || inst.ammo > 0) StartReload();
                else RunDry(inp.firePressed);
            }

            // Auto-loading weapons reload themselves when empty
            if (wdef.autoLoad && inst.mag <= 0 && !p.reloading && (inst.Infinite || inst.ammo > 0)) StartReload();

            // The landing point is the aim point clamped to 6.5 units from the feet. The fuse is
            // 0.8s and damage is 28 + 4 per floor, so floor 3 gives 40.
            if (inp.dynamite && p.dynamite > 0 && !p.Rolling)
            {
                p.dynamite--;
                Vector2 to = p.pos + Vector2.ClampMagnitude(inp.aim - p.pos, 6.5f);
                bombs.Add(new Bomb { id = NewId(), kind = BombKind.Dynamite, from = p.pos + Vector2.up * 0.5f, to = to, pos = p.pos, dur = 0.55f, fuse = 0.8f, byPlayer = true, radius = 2.3f, dmg = 28 + run.floor * 4 });
                Emit(Ev.Text, p.pos + Vector2.up * 1.6f, Vector2.zero, 1f, "Fire in the hole!", 0xFFFFB070u);
            }
            if (inp.utility && p.utility != null)
            {
                // The utility fires only once utilCharge has reached the utility's rooms value;
                // otherwise a denial is shown.
                if (p.utilCharge >= p.utility.rooms) UseUtility(inp.aim);
                else Emit(Ev.Denied, p.pos, Vector2.zero, 0f, "Not charged");
            }

            // Rattle Boots: any still foe inside the ring picks up a light poison - a slow, readable tax on standing still
            if (p.st.rattleBoots)
            {
                // Poison is raised to at least 3, never stacked. Hidden, dead or still-spawning
                // enemies are skipped, and the ring reach is extended by each enemy's radius.
                foreach (var e in enemies)
                    if (!e.dead && e.spawnT <= 0f && !e.hidden && (e.pos - p.pos).magnitude < RattleRing + e.r)
                        e.poison = Mathf.Max(e.poison, 3f);
            }

            // Oilskin Coat: leaves oil behind as you move, except on wet ground
            if (p.st.oilskin && !run.town && p.cart == null && p.boat == null && (p.vel.sqrMagnitude > 1f || p.Rolling))
            {
                // Oil drops every 0.15s while moving faster than 1 unit/s or rolling. On wet
                // ground the drop is skipped but the timer still resets.
                p.oilT -= dt;
                if (p.oilT <= 0f)
                {
                    p.oilT = 0.15f;
                    if (!Wet(p.pos)) hazards.Add(new Hazard { id = NewId(), kind = HazardKind.Oil, pos = p.pos, r = 0.45f, life = 5f, byPlayer = true, slick = true });
                }
            }

            // Field medic heal-over-time
            if (p.medLeft > 0)
            {
                // Healing is 1 hp per 0.75s until medLeft runs out; medLeft 4 heals 4 hp over 3s.
                p.medT -= dt;
                if (p.medT <= 0f) { p.medT = 0.75f; p.medLeft--; Heal(1); }
            }

            // Decoy timer
            if (p.decoyT > 0f) p.decoyT -= dt;

            // Wandering townsfolk
            UpdateTownFolk();

            // This is stored after the reload step, so a fire press turned into a reload attempt
            // above also counts as a reroll press.
            p.rerollPress = inp.reload;
            // UpdateInteract may claim the prompt first. Carts and boats are offered only when
            // nothing else did, and both are gated by cartCd. A boat can be reached from farther
            // away (p.r + 1.2) than a cart (p.r + 0.5).
            UpdateInteract(inp.interact);
            // Prompt for a cart you can hop onto
            if (prompt == null && p.cart == null && !p.Rolling && p.cartCd <= 0f && carts.Count > 0 && CartBeside(p, p.r + 0.5f) != null)
                prompt = "[Right click] Ride the cart";
            // Same for a boat to hop onto
            if (prompt == null && p.cart == null && p.boat == null && !p.Rolling && p.cartCd <= 0f && boats.Count > 0 && BoatBeside(p, p.r + 1.2f) != null)
                prompt = "[Right click] Row the boat";
        }

        /// <summary>
        /// The bonus is 1.5 in town and 1 inside a locked room or an uncleared combat or boss room.
        /// Otherwise it is 1.2, or 1.35 once the boss is dead. A null room counts as open.
        /// </summary>
        public float TravelBonus
        {
            get
            {
                if (run.town) return 1.5f;
                var r = Room;
                if (r != null && (r.locked || (r.type == RoomType.Combat && !r.cleared) || (r.type == RoomType.Boss && !r.cleared))) return 1f;
                return run.bossDead ? 1.35f : 1.2f;
            }
        }

        /// <summary>
        /// sweetWide replaces the default timed-reload window with the fractions 0.35–0.75 of the
        /// reload time.
        /// </summary>
        public float SweetStart => player.st.sweetWide ? 0.35f : ReloadSweetStart;
        public float SweetEnd => player.st.sweetWide ? 0.75f : ReloadSweetEnd;


        /// <summary>
        /// Scans every bullet for a live, player-owned boomerang with this weapon's id, so the cost
        /// grows with the bullet count.
        /// </summary>
        public bool Flying(WeaponDef d)
        {
            foreach (var b in bullets) if (!b.dead && !b.enemy && b.special == WeaponSpecial.Boomerang && b.wid == d.id) return true;
            return false;
        }

        /// <summary>
        /// Other slots are searched from the next one, wrapping around: cur 2 of 4 checks 3, 0, 1.
        /// A non-empty weapon always gets the dry sound and a swap. With none, the sound plays only
        /// when say is set.
        /// </summary>
        void RunDry(bool say)
        {
            var p = player;
            int alt = -1;
            for (int i = 1; i < p.weapons.Count; i++)
            {
                int j = (p.cur + i) % p.weapons.Count;
                if (!p.weapons[j].Empty) { alt = j; break; }
            }
            if (alt >= 0) { Emit(Ev.Dry, p.pos); SwapTo(alt); }
            else if (say) Emit(Ev.Dry, p.pos);
        }

        /// <summary>
        /// The current or an out-of-range index is ignored. A swap abandons any reload without
        /// filling the magazine, clears windup, draw and gatling state, and sets a 0.12s cooldown
        /// so the new weapon can't fire on the same frame.
        /// </summary>
        void SwapTo(int i)
        {
            if (i == player.cur || i < 0 || i >= player.weapons.Count) return;
            player.cur = i;
            player.reloading = false;
            player.fireCd = 0.12f;
            player.gatlingSpin = 0f;
            player.windT = 0f;
            player.bowCharge = 0f; player.drawing = false; player.tapQ = 0f; player.heldT = 0f;
            Emit(Ev.Swap, player.pos, default, 0f, player.W.def.name);
        }

        void StartReload()
        {
            Player p = player;
            p.reloading = true;
            p.reloadT = 0f;
            // Auto-load and hand-to-hand weapons get no timed click. The bowler stat makes
            // single-round weapons reload 1.5× faster: base 1.5 with reload stat 1 gives 1.0s. The
            // sleeve roll below can still finish any reload at once, with a 30% chance.
            p.perfectTried = p.W.def.autoLoad || p.W.def.HandToHand;
            p.perfectBuff = false;
            p.reloadTotal = p.W.def.reload / (p.st.reload * (p.st.bowler && p.W.Cap == 1 ? 1.5f : 1f));
            // Manual reloads announce themselves; Fan the Hammer triggers here
            if (!p.W.def.autoLoad && !p.W.def.HandToHand)
            {
                Emit(Ev.Reload, p.pos);
                if (p.st.fanHammer) FanTheHammer();
            }
            // Barkeep's Sleeve - sometimes the reload finishes at once
            if (p.st.sleeve && rng.Chance(0.3f)) { FinishReload(); Emit(Ev.Text, p.pos + Vector2.up * 1.6f, Vector2.zero, 0.8f, "Up the sleeve!", 0xFFFFE0A0u); }
        }

        /// <summary>
        /// Manual reloads arm reloadCrit. Infinite weapons fill without spending reserve ammo.
        /// Others move min(need, ammo) from the reserve: cap 6, mag 2, ammo 3 gives mag 5 and ammo
        /// 0.
        /// </summary>
        void FinishReload()
        {
            Player p = player;
            var inst = p.W;
            p.reloading = false;
            if (p.st.reloadCrit && !inst.def.autoLoad && !inst.def.HandToHand) p.reloadCritReady = true;
            int need = inst.Cap - inst.mag;
            if (inst.Infinite) { inst.mag = inst.Cap; return; } // the starter pistol needs no brass
            int take = Mathf.Min(need, inst.ammo);
            inst.mag += take;
            inst.ammo -= take;
        }

        // Movement slow from fire and water hazards
        float HazardSlow(Vector2 pos)
        {
            // The first matching hazard in list order decides and slows don't stack. Fire counts
            // within a 0.75 radius (0.45×); water counts within a unit square centered on the
            // hazard (0.6×).
            if (player.st.hazardImmune || player.st.glide) return 1f; // Oilskin Duster: the glide crosses it clean
            foreach (var h in hazards)
            {
                if (h.kind == HazardKind.Fire && (h.pos - pos).magnitude < 0.75f) return 0.45f;
                if (h.kind == HazardKind.Water && Mathf.Abs(h.pos.x - pos.x) < 0.5f && Mathf.Abs(h.pos.y - pos.y) < 0.5f) return 0.6f;
            }
            return 1f;
        }
    }
}
