/*
 * Turns each simulation event into its on-screen and audible feedback: sounds, sprite effects,
 * flashes, particle puffs, decals, camera shake, kick and hit-stop, and HUD banners, toasts and
 * text. Handle switches on the event type and reads the event's position, direction, value, text
 * and color. What each field means depends on the case, so the same field can be a count, a kind
 * number, a lifetime or a flag. A few cases also set view state that is read elsewhere (throwT,
 * playerRecoil, playerSpin and the swing fields), save through Meta, or hand the event on to
 * CartEvent, ItemEvent, MonteStart or MarkedCard. Menu, town, talk and narration cases do nothing
 * while root.autoplay is set. Event types with no case fall through to the default and are
 * ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Rogue.View
{
    public partial class WorldView : MonoBehaviour
    {
        /// <summary>
        /// Called once per simulation event. Each case gives its own meaning to ev.value and
        /// ev.text, so check the case before reusing a field. Optional art and sounds are tested
        /// first, with Art.SeqOpt, Art.TryGet or Snd.Has, and a fallback is used when they are
        /// missing. Most cases spawn effects at ev.pos, but several player-facing ones (Full,
        /// Reload, PerfectReload, ReloadFail, Dry, Graze, the Hooked text and shot casings) anchor
        /// to w.player.pos instead.
        /// </summary>
        public void Handle(Sim.SimEvent ev)
        {
            // Copied once because nearly every case offsets effects from this point, for example p
            // + ev.dir * 0.45f for shot smoke.
            Vector2 p = ev.pos;
            switch (ev.type)
            {
                case Sim.Ev.Shot:
                    {
                        // Find returns null when no weapon id equals ev.text, so every use of wd
                        // below is behind a null check.
                        var wd = Sim.Content.Weapons.Find(x => x.id == ev.text);
                        // A shot counts as thrown when its text is "throwknife", or its weapon has
                        // the Knives special, is held in Throw mode, or fires an "arrow" or
                        // "firearrow" projectile. Thrown shots skip Scare, the muzzle, smoke,
                        // blast and casing effects and the camera shake and kick, and they use the
                        // bow or knife fallback sound.
                        bool thrown = ev.text == "throwknife" || (wd != null && (wd.special == Sim.WeaponSpecial.Knives
                            || wd.hold == Sim.HoldMode.Throw || wd.proj == "arrow" || wd.proj == "firearrow"));
                        // throwT is only set here, and only for thrown shots.
                        if (thrown) throwT = 0.16f;
                        if (!thrown) Scare(p);
                        bool heavy = ev.text == "sharps" || ev.text == "undertaker";
                        // heavy is keyed on two weapon ids, and big on the event value being above
                        // 2. Both feed the recoil, flash, muzzle and sound choices below.
                        bool big = ev.value > 2f;
                        // Either flag gives 1.6. A plain shot resets playerRecoil to 1, so it
                        // never keeps a higher earlier value.
                        playerRecoil = heavy || big ? 1.6f : 1f;
                        if (!thrown)
                        {
                            // This uses a second lookup, Sim.Content.Weapon, separate from the
                            // Find above. It is only reached for shots that are not thrown.
                            var dw = Sim.Content.Weapon(ev.text);
                            // The muzzle class comes from the weapon stats. More than one pellet
                            // gives "shotgun". Otherwise a range of 13 or more gives "rifle", and
                            // anything shorter gives "pistol". For example, 1 pellet and range 14
                            // gives "fx_muzzle_rifle".
                            string cls = dw.pellets > 1 ? "shotgun" : dw.range >= 13f ? "rifle" : "pistol";
                            var anim = Art.SeqOpt("fx_muzzle_" + cls, 4);
                            // When the class sequence is missing, the generic three-frame
                            // "fx_muzzle" is used. Its first frame seeds the effect, and the full
                            // array is set as frames on the next line.
                            var fx = NewFx(p, (anim ?? Art.Seq("fx_muzzle", 3))[0], 0.12f, Above);
                            fx.frames = anim ?? Art.Seq("fx_muzzle", 3);
                            // Points the muzzle along the shot. Atan2 gives radians, so a dir of
                            // (0, 1) gives 90 degrees. The same conversion is reused for every
                            // rotated effect below.
                            fx.go.transform.rotation = Quaternion.Euler(0, 0, Mathf.Atan2(ev.dir.y, ev.dir.x) * Mathf.Rad2Deg);
                            fx.c0 = fx.c1 = Art.C(ev.color);
                            // When the class-specific muzzle exists, both values are 1. Only the
                            // generic fallback uses 2, for heavy or big shots.
                            fx.s0 = fx.s1 = anim != null ? 1 : (heavy || big ? 2 : 1);
                            // Smoke is optional. If the "fx_smoke" sequence is missing, the effect
                            // is skipped, and the Puff below still gives a smoke trail.
                            var smoke = Art.SeqOpt("fx_smoke", 6);
                            if (smoke != null)
                            {
                                var fs = NewFx(p + ev.dir * 0.45f, smoke[0], 0.55f, 23900);
                                fs.frames = smoke;
                                // Drifts forward along the shot and upward, at 0.8 along dir plus
                                // 0.7 up.
                                fs.vel = ev.dir * 0.8f + Vector2.up * 0.7f;
                                fs.c0 = fs.c1 = new Color(1, 1, 1, 0.55f);
                            }
                            // Heavy or big shots get a larger flash (5 against 3.2), placed just
                            // ahead of the muzzle.
                            Flash(p + ev.dir * 0.3f, heavy || big ? 5 : 3.2f,
                                new Color(1, 0.8f, 0.45f, 0.8f), 0.07f);
                            Puff(p + ev.dir * 0.4f, "fx_smoke", new Color(0.9f, 0.88f, 0.82f, 0.35f), 0.5f,
                                ev.dir * 1.2f + Vector2.up * 0.6f, 0.5f, 1.3f, 23900);
                            // The casing spawns at the player rather than at p, and the flag is
                            // true for multi-pellet weapons.
                            Casing(w.player.pos + Vector2.up * 0.45f, ev.dir, dw.pellets > 1);
                            // The blast effect needs a value of at least 3 on a weapon without the
                            // Twins special, or any Cannon shot. For example, a value of 3 from a
                            // Twins weapon shows no blast.
                            if ((ev.value >= 3 && dw.special != Sim.WeaponSpecial.Twins) || dw.special == Sim.WeaponSpecial.Cannon)
                            {
                                var blast = Art.SeqOpt("fx_blast", 5);
                                if (blast != null)
                                {
                                    var fb = NewFx(p + ev.dir * 0.42f, blast[0], 0.2f, 24100, false);
                                    fb.frames = blast;
                                    fb.go.transform.rotation = Quaternion.Euler(0, 0, Mathf.Atan2(ev.dir.y, ev.dir.x) * Mathf.Rad2Deg);
                                }
                            }
                        }
                        // The harmonica plays an extra note on top of the normal shot sound.
                        if (ev.text == "harmonica") HarmonicaNote();
                        // A weapon-specific sound is used when ShotSound's name exists, with 0.8
                        // for the gatling, 0.36 for the harmonica and 0.55 for the rest. Otherwise
                        // thrown shots fall back to "Bow" or else "KnifeSwish", and other shots to
                        // "Gunshot". The gunshot's third argument is then 0.7 for heavy, 0.8 for
                        // big, 1.25 for gatling and 1 otherwise, checked in that order.
                        string snd = ShotSound(ev.text);
                        if (Snd.Has(snd)) Snd.Play(snd, snd == "Shot_gatling" ? 0.8f : ev.text == "harmonica" ? 0.36f : 0.55f, 1, 0.04f);
                        else Snd.Play(thrown ? (Snd.Has("Bow") ? "Bow" : "KnifeSwish") : "Gunshot", thrown ? 0.5f : 0.38f,
                            heavy ? 0.7f : big ? 0.8f : ev.text == "gatling" ? 1.25f : 1f, 0.06f);
                        if (!thrown)
                        {
                            // big is tested before heavy here, so a shot that is both shakes at
                            // 0.18, while a heavy-only shot shakes at 0.22. The kick pushes
                            // opposite the shot direction.
                            root.Shake(big ? 0.18f : heavy ? 0.22f : 0.05f);
                            root.Kick(-ev.dir * (big || heavy ? 0.12f : 0.04f));
                        }
                        // Reached for every shot, thrown or not. Slash also calls Fired.
                        root.hud.Fired();
                        break;
                    }
                case Sim.Ev.EnemyShot:
                    // Allied shots get a quieter, higher gunshot and a plain muzzle, then break
                    // early. They skip the HUD threat marker, Scare and the reddish tint that
                    // enemy shots get.
                    if (ev.text == "ally")
                    {
                        Snd.Play("Gunshot", 0.26f, 1.15f, 0.08f);
                        var anim = Art.SeqOpt("fx_muzzle_pistol", 4) ?? Art.Seq("fx_muzzle", 3);
                        var fx = NewFx(p, anim[0], 0.1f, Above);
                        fx.frames = anim;
                        fx.go.transform.rotation = Quaternion.Euler(0, 0, Mathf.Atan2(ev.dir.y, ev.dir.x) * Mathf.Rad2Deg);
                        Flash(p, 2.2f, new Color(1, 0.8f, 0.45f, 0.5f), 0.07f);
                        AllyRecoil(p);
                        break;
                    }
                    // Marks the shooter's position on the HUD before the sound and Scare.
                    root.hud.Threat(p, 1.1f);
                    if (Snd.Has("Shot_enemy")) Snd.Play("Shot_enemy", 0.32f, 1f, 0.08f, 0.04f);
                    else Snd.Play("Gunshot", 0.22f, 0.8f, 0.06f);
                    Scare(p);
                    {
                        // Like the ally muzzle, this falls back to the generic "fx_muzzle" when
                        // the pistol sequence is missing. It is tinted reddish to mark the shot as
                        // hostile.
                        var anim = Art.SeqOpt("fx_muzzle_pistol", 4) ?? Art.Seq("fx_muzzle", 3);
                        var fx = NewFx(p, anim[0], 0.1f, Above);
                        fx.frames = anim;
                        fx.go.transform.rotation = Quaternion.Euler(0, 0, Mathf.Atan2(ev.dir.y, ev.dir.x) * Mathf.Rad2Deg);
                        fx.c0 = fx.c1 = new Color(1, 0.7f, 0.6f);
                        Flash(p, 2.4f, new Color(1, 0.45f, 0.25f, 0.6f), 0.07f);
                    }
                    EnemyRecoil(p);
                    break;
                case Sim.Ev.Hit:
                    {
                        // The spikegun adds its own impact sound on top of the material sound
                        // below.
                        if (ev.text == "spikegun") Snd.Play("Spike_bam", 0.7f, 1f, 0.05f);
                        // ev.value selects the surface: 2 is wood, 1 is spark, and any other
                        // value, including 0 and 3, is dirt. Play returns false when nothing was
                        // shown, which triggers the spark puff fallback.
                        bool shown = ev.value == 2 ? Play(p, "fx_hit_wood", 5, 0.28f, 22000)
                            : ev.value == 1 ? Play(p, "fx_hit_spark", 4, 0.18f, 22000)
                            : Play(p, "fx_hit_dirt", 5, 0.28f, 22000);
                        if (!shown)
                            Puff(p, "fx_spark", ev.value == 1
                                ? new Color(1, 0.5f, 0.3f)
                                : new Color(1, 0.95f, 0.7f), 0.14f, Vector2.zero, 1, 1, 22000);
                        // Bullet-hole decals are added only for value 0. The integer
                        // Random.Range(0, 3) excludes 3, so it picks "dc_hole_0" to "dc_hole_2",
                        // and a missing sprite adds nothing.
                        if (ev.value == 0)
                        {
                            var dh = Art.TryGet("dc_hole_" + UnityEngine.Random.Range(0, 3));
                            if (dh != null) AddDecal(dh, p, 0, Color.white, 18000, false);
                        }
                        Flash(p, 1.2f, ev.value == 1 ? new Color(1, 0.4f, 0.2f, 0.5f)
                            : new Color(1, 0.9f, 0.6f, 0.5f), 0.08f);
                        // Three small pixel puffs spray along the hit direction with random
                        // spread.
                        for (int i = 0; i < 3; i++)
                            Puff(p, "px", new Color(1, 0.85f, 0.5f), 0.25f, ev.dir * 3 + UnityEngine.Random.insideUnitCircle * 3, 0.5f, 0.2f, 22000, 0, 6);
                        // Wood hits throw dust and brown debris. Every other value gets a single
                        // dust puff instead.
                        if (ev.value == 2) { Dust(p, 2, 0.6f, ev.dir); Debris(p + Vector2.down * 0.3f, "px", new Color(0.55f, 0.38f, 0.2f), 2, 2.5f); }
                        else Puff(p, "fx_dust", new Color(0.85f, 0.75f, 0.6f, 0.6f), 0.3f, ev.dir, 0.4f, 1, 22000);
                        // Value 3 is a heavy impact, with a big shake, a low thud and more dust.
                        // Otherwise wood plays "Hit_wood", spark plays "Hit_dirt", and dirt plays
                        // "Ricochet" about 22% of the time and "Hit_dirt" otherwise.
                        if (ev.value == 3) { root.Shake(0.35f); Snd.Play("HitThud", 0.8f, 0.6f, 0.06f); Dust(p, 6, 1.2f, ev.dir); }
                        else Snd.Play(ev.value == 2 ? "Hit_wood" : ev.value == 1 ? "Hit_dirt" :
                                        UnityEngine.Random.value < 0.22f ? "Ricochet" : "Hit_dirt", 0.28f, 1, 0.1f, 0.04f);
                        break;
                    }
                case Sim.Ev.Gore:
                    // The puff count scales with ev.value. The integer counter runs while it is
                    // below the float product, so a value of 1.5 gives 14 puffs (i from 0 to 13).
                    // Each puff is spun up to 38 degrees either way around ev.dir.
                    for (int i = 0; i < 9 * ev.value; i++)
                    {
                        Puff(p, "px", new Color(UnityEngine.Random.Range(0.5f, 0.72f), 0.06f, 0.05f), UnityEngine.Random.Range(0.35f, 0.65f),
                            Sim.World.Rot(ev.dir, UnityEngine.Random.Range(-38f, 38f)) * UnityEngine.Random.Range(2.5f, 6.5f),
                            UnityEngine.Random.Range(0.8f, 1.5f), 0.4f, 22000, 0, 9);
                    }
                    // The blood sprite is mirrored when the hit travels left.
                    Play(p + ev.dir * 0.2f, "fx_hit_blood", 5, 0.28f, 22060, 2, 0, ev.dir.x < 0);
                    Blood(p + Vector2.down * 0.45f + ev.dir * UnityEngine.Random.Range(0.4f, 1f), 1f);
                    // Values above 1 add a second, larger blood pool further along the hit
                    // direction.
                    if (ev.value > 1) Blood(p + Vector2.down * 0.4f + ev.dir * 1.3f, 1.4f);
                    break;
                case Sim.Ev.Gib:
                    // Gibbing uses a fixed 34 puffs, blown outward, along dir and upward, with no
                    // scaling by value.
                    for (int i = 0; i < 34; i++)
                        Puff(p, "px", new Color(UnityEngine.Random.Range(.4f, .75f), .06f, .05f), UnityEngine.Random.Range(.5f, 1f),
                            UnityEngine.Random.insideUnitCircle * 7 + ev.dir * 2 + Vector2.up * 2, UnityEngine.Random.Range(1f, 2.6f), .5f, 22000, 0, 11);
                    for (int i = 0; i < 5; i++) Blood(p + UnityEngine.Random.insideUnitCircle * 1.3f + Vector2.down * 0.3f, 1.5f);
                    // Passes a fixed Vector2.one * 1.2f, where Reveal passes ev.dir.
                    VanishCorpses(p, Vector2.one * 1.2f);
                    root.Shake(0.5f); Snd.Play("Hit_flesh", 1, 0.6f, 0.06f); Snd.Play("HitThud", 1f, 0.5f, 0.06f);
                    break;
                case Sim.Ev.Stick:
                    {
                        // A null text falls back to "hatchet", so the sequence looked up is
                        // "pj_hatchet". If no sequence is found, no stuck sprite is shown, but the
                        // sound and dust still play.
                        var sp = Art.SeqOpt("pj_" + (ev.text ?? "hatchet"), 8);
                        if (sp != null)
                        {
                            var fl = NewFx(p + ev.dir * 0.12f, sp[0],
                                7f, Order(p.y - 0.2f, 0), false);
                            // Faces the flight direction, with a further 50 degrees of tilt when
                            // ev.value is positive.
                            fl.go.transform.rotation = Quaternion.Euler(0, 0, Mathf.Atan2(ev.dir.y, ev.dir.x) * Mathf.Rad2Deg + (ev.value > 0 ? -50 : 0));
                            fl.s0 = fl.s1 = 2f;
                            fl.c1 = new Color(1, 1, 1, 0.9f);
                        }
                        Snd.Play(Snd.Has("Hit_wood") ? "Hit_wood" : "KnifeHit", 0.8f, 0.85f, 0.06f);
                        // Dust kicks back against the throw direction.
                        Dust(p, 1, 0.5f, -ev.dir);
                        break;
                    }
                case Sim.Ev.Arc:
                    // The bolt runs from p to p + ev.dir, so here dir is the full offset to the
                    // target, not a unit direction.
                    Bolt(p, p + ev.dir);
                    Snd.Play("Zap", 0.6f, 1, 0.08f, 0.05f);
                    break;
                case Sim.Ev.Venom:
                    // Nine puffs from p to p + dir, lifted on a half-sine arc that peaks about 0.5
                    // up at the middle. At i = 9 the sine is 0, so the last puff sits exactly at p
                    // + dir, where the poison effect plays.
                    for (int i = 1; i <= 9; i++)
                        Puff(p + ev.dir * (i / 9f) + Vector2.up * Mathf.Sin(i / 9f * Mathf.PI) * 0.5f,
                            "px", new Color(0.45f, 1, 0.3f), 0.45f, Vector2.up * 0.4f, 1.4f, 0.4f, Above);
                    Play(p + ev.dir, "fx_poison", 4, 0.35f, Above);
                    Snd.Play("Rattle", 0.35f, 1.4f, 0.05f, 0.05f);
                    break;
                case Sim.Ev.Windup:
                    // The whip uses its own whirl sound. Every other windup uses a slower knife
                    // swish.
                    Snd.Play(ev.text == "st_whip" ? "Whip_whirl" : "KnifeSwish", 0.6f, ev.text == "st_whip" ? 1f : 0.75f, 0.06f);
                    break;
                case Sim.Ev.Full:
                    Snd.Play("Charge_full", 0.7f, 1f, 0f);
                    Flash(w.player.pos + Vector2.up * 0.5f, 1.6f, new Color(1, 1, 1, 0.55f), 0.14f);
                    break;
                // The bola wrap's third NewFx argument is ev.value, so the sim controls how long
                // the wrap shows.
                case Sim.Ev.Wrap:
                    Snd.Play("KnifeSwish", 0.9f, 0.6f, 0.06f);
                    Dust(p, 5, 1.1f, Vector2.zero);
                    root.Shake(0.12f);
                    {
                        var wa = Art.SeqOpt("pj_bola", 4);
                        if (wa != null)
                        {
                            var fl = NewFx(p + Vector2.up * 0.18f, wa[0], ev.value,
                                Order(p.y, 3));
                            // Plays the four frames and then returns to the first. The SeqOpt call
                            // asks for 4 frames, which the indices 0 to 3 here rely on.
                            fl.frames = new Sprite[] { wa[0], wa[1], wa[2], wa[3], wa[0] };
                            fl.s0 = fl.s1 = 2f; fl.stretch = new Vector2(1, 0.6f);
                        }
                    }
                    break;
                case Sim.Ev.Recoil:
                    // Unlike a shot, this kicks along ev.dir rather than against it, and the dust
                    // goes the opposite way.
                    root.Kick(ev.dir * 0.3f);
                    root.Shake(0.3f);
                    Dust(p, 4, 1f, -ev.dir);
                    break;
                case Sim.Ev.EnemyHurt:
                    {
                        // The text carries the damage kind, and "crit" gets six blood puffs
                        // instead of three, an 80% instead of 30% chance of a pool, a gold number,
                        // a crit sound and a short hit-stop.
                        bool crit = ev.text == "crit";
                        for (int i = 0; i < (crit ? 6 : 3); i++)
                            Puff(p, "px", new Color(0.6f, 0.08f, 0.06f), UnityEngine.Random.Range(0.3f, 0.5f), ev.dir * UnityEngine.Random.Range(2f, 5f) + UnityEngine.Random.insideUnitCircle * 1.5f, 0.7f, 0.4f, 22000, 0, 8);
                        Play(p, "fx_hit_blood", 5, 0.26f, 22050, 1, 0, ev.dir.x < 0);
                        if (UnityEngine.Random.value < (crit ? 0.8f : 0.3f)) Blood(p + Vector2.down * 0.45f + ev.dir * 0.3f, 1f);
                        // Damage numbers are drawn only when the setting is on. The sounds below
                        // play either way.
                        if (Settings.damageNumbers)
                        {
                            // The color comes from the damage kind: crit, burn, poison, blast and
                            // arc each have their own, and any other text or null gets off-white.
                            Color c = crit ? new Color(1, 0.85f, 0.2f)
                                : ev.text == "burn" ? new Color(1, 0.55f, 0.15f)
                                : ev.text == "poison" ? new Color(0.55f, 1, 0.35f)
                                : ev.text == "blast" ? new Color(1, 0.35f, 0.25f)
                                : ev.text == "arc" ? new Color(0.5f, 0.8f, 1)
                                : new Color(1, 0.95f, 0.85f);
                            // The value is rounded up, so 2.1 damage shows "3". The size is 1.3
                            // for crits, 0.9 for any other non-null kind and 0.8 for untyped hits.
                            FloatText(p + Vector2.up * 0.4f + UnityEngine.Random.insideUnitCircle * 0.2f,
                                      Mathf.CeilToInt(ev.value).ToString(), c,
                                      crit ? 1.3f : ev.text != null ? 0.9f : 0.8f, 0.6f, 1.5f, true);
                        }
                        Snd.Play("HitThud", 0.35f, crit ? 1f : 1.3f, 0.15f, 0.03f);
                        if (crit) Snd.Play("Crit", 0.5f, 1, 0.05f, 0.05f);
                        if (crit)
                        {
                            root.HitStop(0.03f);
                        }
                        break;
                    }
                case Sim.Ev.Reveal:
                    // Values 0 and 2 clear corpses using ev.dir, and the camera focuses there
                    // unless the text is exactly "none". A null text still focuses, because null
                    // is not "none". Value 2 holds the focus longer (4.2 against 2.8).
                    if (ev.value == 0 || ev.value == 2)
                    {
                        VanishCorpses(p, ev.dir);
                        if (ev.text != "none")
                        {
                            root.Focus(p, ev.value == 2 ? 4.2f : 2.8f);
                            Snd.Play(Snd.Has("StingLevel") ? "StingLevel" : "Chest_open", 0.9f, 1, 0);
                        }
                    }
                    else
                    {
                        // Every other value gets a glint burst. Value 3 is the gold variant, with
                        // a bigger flash, 22 glints instead of 12, a stronger shake and the
                        // "Legendary" sound when it exists.
                        bool leg = ev.value == 3;
                        Flash(p + Vector2.up * 0.6f, leg ? 3.4f : 2.4f,
                              leg ? new Color(1, 0.85f, 0.35f, 0.8f) : new Color(1, 0.95f, 0.8f, .6f), 0.6f);
                        for (int i = 0; i < (leg ? 22 : 12); i++)
                            Puff(p + new Vector2(UnityEngine.Random.Range(-0.5f, 0.5f), UnityEngine.Random.Range(0f, 1.2f)), "fx_glint",
                                leg ? new Color(1, 0.85f, 0.3f) : new Color(1, 0.95f, 0.8f),
                                UnityEngine.Random.Range(0.5f, 0.9f), new Vector2(UnityEngine.Random.Range(-1.5f, 1.5f), UnityEngine.Random.Range(1f, 3.5f)), 1, 1);
                        Dust(p, 5, 1.1f, Vector2.zero);
                        root.Shake(leg ? 0.3f : 0.15f);
                        // Only the legendary case can pick "Legendary". Both branches otherwise
                        // play "Chest_open", at different settings.
                        Snd.Play(leg ? Snd.Has("Legendary") ? "Legendary" : "Chest_open" : "Chest_open", leg ? 1f : 0.7f, leg ? 1f : 1.15f, 0.05f);
                        if (ev.text != null)
                            FloatText(p + Vector2.up * 2.2f, ev.text, new Color(1, 0.86f, 0.4f), 1.1f, 2.4f, 0.6f);
                    }
                    break;
                case Sim.Ev.Warp:
                    root.DoorWarp();
                    // A zero value plays the door sound at 1, and any other value at 1.15.
                    Snd.Play(Snd.Has("Door") ? "Door" : "UiMove", 0.7f, ev.value == 0 ? 1f : 1.15f, 0.06f);
                    break;
                case Sim.Ev.BountyCleared:
                    root.hud.Banner("BOUNTY CLEARED", Loc.T("Pick up the price on his head"),
                        new Color(1, 0.84f, 0.4f), 4f);
                    Snd.Play("StingLevel", 0.9f, 1, 0);
                    // The game is saved right after the banner and sting.
                    Meta.Save();
                    break;
                case Sim.Ev.TrailStart:
                    // In autoplay, the trail and town menus are never opened.
                    if (!root.autoplay) root.OpenTrail();
                    break;
                case Sim.Ev.TownMenu:
                    if (!root.autoplay) root.OpenTown(ev.text);
                    break;
                case Sim.Ev.PosseRide:
                    root.PosseRide(ev.value > 0);
                    break;
                case Sim.Ev.Narrate:
                    if (!root.autoplay)
                    {
                        // A null or empty narration saves first. Narrate is still called with that
                        // text.
                        if (string.IsNullOrEmpty(ev.text)) Meta.Save();
                        root.Narrate(ev.text);
                    }
                    break;
                case Sim.Ev.Talk:
                    if (!root.autoplay)
                    {
                        // Talks that start in town save before the dialogue opens.
                        if (w.run.town) Meta.Save();
                        root.OpenTalk(ev.text, p);
                    }
                    break;
                case Sim.Ev.EnemyDie:
                    // ev.value carries an integer for Corpse and is truncated, so 2.9 becomes 2.
                    Corpse(p, ev.text, ev.dir, ev.color, (int)ev.value);
                    for (int i = 0; i < 8; i++)
                        Puff(p + Vector2.up * 0.4f, "px", new Color(0.55f, 0.07f, 0.05f), UnityEngine.Random.Range(0.4f, 0.7f), UnityEngine.Random.insideUnitCircle * 4 + ev.dir * 2, 0.8f, 0.4f, 22000, 0, 9);
                    root.Shake(0.14f);
                    root.HitStop(0.045f);
                    Snd.Play("HitThud", 0.7f, 0.8f, 0.06f);
                    // Texts starting with "an_" growl and all others play "Die". The null check
                    // comes first, so a null text plays "Die".
                    Snd.Play(ev.text != null && ev.text.StartsWith("an_") ? "Growl" : "Die", 0.4f, 1, 0.1f, 0.05f);
                    Snd.Play("Kill", 0.85f, 1, 0.07f, 0.03f);
                    break;
                case Sim.Ev.PlayerHurt:
                    root.Shake(0.5f);
                    root.HitStop(0.13f);
                    // Player damage stacks a long hit-stop (0.13), a red screen flash and the HUD
                    // hurt reaction before the blood.
                    root.hud.ScreenFlash(new Color(0.8f, 0.05f, 0.02f, .45f), 0.35f);
                    root.hud.Hurt();
                    for (int i = 0; i < 8; i++)
                        Puff(p + Vector2.up * 0.5f, "px", new Color(0.7f, 0.08f, 0.06f), 0.5f, UnityEngine.Random.insideUnitCircle * 4 + ev.dir * 2, 0.8f, 0.4f, 22000, 0, 9);
                    Blood(p, 1);
                    if (Snd.Has("Hit_flesh")) Snd.Play("Hit_flesh", 1, 0.75f, 0.06f);
                    Snd.Play("HitThud", 0.9f, 0.6f, 0.06f);
                    break;
                case Sim.Ev.PlayerDie:
                    root.Shake(0.8f);
                    Snd.Play("StingLose", 1f, 1, 0.06f);
                    Blood(p, 2);
                    break;
                case Sim.Ev.Explosion:
                    // The explosion is never smaller than 1.2, even when ev.value is smaller or
                    // zero.
                    Explosion(p, Mathf.Max(1.2f, ev.value));
                    Scare(p);
                    root.Shake(0.55f);
                    root.HitStop(0.06f);
                    // "Boom_big" is used for values above 2.8, but only when both it and "Boom"
                    // exist. With no "Boom" at all, a low-pitched gunshot plus a thud stands in.
                    if (Snd.Has("Boom")) Snd.Play(ev.value > 2.8f && Snd.Has("Boom_big") ? "Boom_big" : "Boom", 1f, 1, 0.05f, 0.05f);
                    else { Snd.Play("Gunshot", 1f, 0.38f, 0.05f); Snd.Play("HitThud", 1f, 0.45f, 0.06f); }
                    break;
                case Sim.Ev.Pickup:
                    {
                        // Value carries the pickup kind as its enum number. Coin skips the text
                        // and flash, and items also show a toast.
                        var kind = (Sim.PickupKind)ev.value;
                        if (kind == Sim.PickupKind.Coin)
                        {
                            if (Snd.Has("Coin")) Snd.Play("Coin", 0.5f, 1, 0.08f, 0.03f);
                            else Snd.Play("TypeTick", 0.6f, 1.8f, 0.1f);
                            Puff(p + Vector2.up * 0.3f, "fx_glint", new Color(1, 0.9f, 0.4f), 0.25f, Vector2.up, 1, 1, 22000);
                        }
                        else
                        {
                            // Picks a sound by pickup kind: Key, Ammo (also used for Dynamite),
                            // Bottle for Heart, the result of ItemSound for Item, and "Ui_click"
                            // for any other kind. A name that does not exist falls back to
                            // "UiConfirm".
                            string sn = kind == Sim.PickupKind.Key ? "Key" :
                                        kind == Sim.PickupKind.Ammo || kind == Sim.PickupKind.Dynamite ? "Ammo" :
                                        kind == Sim.PickupKind.Heart ? "Bottle" :
                                        kind == Sim.PickupKind.Item ? ItemSound(ev.color) : "Ui_click";
                            if (Snd.Has(sn)) Snd.Play(sn, 0.8f, 1, 0.03f);
                            else Snd.Play("UiConfirm", 0.8f, 1.1f, 0.06f);
                            FloatText(p + Vector2.up * 0.8f, ev.text, Art.C(ev.color), 0.8f, 1.2f);
                            // Multiplying by (1, 1, 1, 0.6) keeps the hue and cuts the alpha to
                            // 60%.
                            Flash(p + Vector2.up * 0.3f, 2.5f, Art.C(ev.color) * new Color(1, 1, 1, 0.6f), 0.25f);
                            for (int i = 0; i < 5; i++)
                                Puff(p + Vector2.up * 0.3f, "fx_glint", Art.C(ev.color), 0.4f, UnityEngine.Random.insideUnitCircle * 2, 1, 1, 22000, 0, 0);
                        }
                        // Items get the HUD toast in addition to the float text and flash from the
                        // branch above.
                        if (kind == Sim.PickupKind.Item) root.hud.Toast(ev.text, Art.C(ev.color));
                        break;
                    }
                case Sim.Ev.ChestOpen:
                    {
                        // ev.value holds the rarity number, cast through int to Sim.Rarity for its
                        // color.
                        var c = Art.C(Sim.Content.RarityColor((Sim.Rarity)(int)ev.value));
                        if (Snd.Has("Chest_open")) Snd.Play("Chest_open", 1f, 1, 0.03f);
                        else { Snd.Play("CylinderClose", 1f, 0.7f, 0.06f); Snd.Play("UiConfirm", 0.7f, 1.3f, 0.06f); }
                        // The flash grows 1.5 per rarity step and the shake below 0.06 per step. A
                        // value of 2 gives a flash of 8 and a shake of 0.24.
                        Flash(p + Vector2.up * 0.2f, 5f + ev.value * 1.5f, new Color(c.r, c.g, c.b, .9f), 0.5f);
                        for (int i = 0; i < 14; i++)
                            Puff(p + Vector2.up * .3f, "fx_glint", c, UnityEngine.Random.Range(0.5f, 0.9f),
                                UnityEngine.Random.insideUnitCircle * 3 + Vector2.up * 2.5f, 1, 1, 22000, 0, 4);
                        Dust(p + Vector2.down * 0.3f, 4, 1, Vector2.zero);
                        root.Shake(0.12f + ev.value * 0.06f);
                        break;
                    }
                case Sim.Ev.Legendary:
                    Snd.Play(Snd.Has("Item_unique") ? "Item_unique" : "StingLevel", 1f, 1, 0);
                    root.hud.Banner("UNIQUE", ev.text, new Color(1, 0.8f, 0.25f), 2.6f);
                    // The slow motion lasts while the "UNIQUE" banner is up, alongside a large
                    // gold flash.
                    root.SlowMo(0.3f, 0.8f);
                    Flash(p, 9, new Color(1, 0.8f, 0.3f, .9f), 0.7f);
                    break;
                case Sim.Ev.Cart:
                    CartEvent(ev);
                    break;

                case Sim.Ev.Roll:
                    Snd.Play("Whoosh", 0.5f, 1.2f, 0.06f);
                    Dust(p, 4, 0.9f, -ev.dir * 1.5f);
                    break;
                case Sim.Ev.Reload:
                    Snd.Play("ReloadClick", 0.7f, 1, 0.06f);
                    // Two casings eject along the player's aim, and neither is flagged as a
                    // shotgun shell.
                    for (int i = 0; i < 2; i++) Casing(w.player.pos + Vector2.up * 0.45f, w.player.aim, false);
                    break;
                case Sim.Ev.PerfectReload:
                    Snd.Play("Perfect", 0.9f, 1, 0.06f);
                    // playerSpin is set to 0.35 here and to 0.18 by Swap.
                    playerSpin = 0.35f;
                    FloatText(w.player.pos + Vector2.up * 1.7f, "Perfect reload!", new Color(1, 0.85f, 0.3f), 0.8f, 0.8f);
                    Flash(w.player.pos + Vector2.up * 0.5f, 2.5f, new Color(1, 0.85f, 0.4f, .6f), 0.2f);
                    break;
                case Sim.Ev.ReloadFail:
                    Snd.Play("Fail", 0.5f, 1.4f, 0.06f);
                    FloatText(w.player.pos + Vector2.up * 1.7f, "Fumbled!", new Color(0.9f, 0.5f, 0.4f), 0.7f, 0.7f);
                    break;
                case Sim.Ev.DoorsLock:
                    if (Snd.Has("Door_lock")) Snd.Play("Door_lock", 1f, 1f, 0.03f);
                    else { Snd.Play("HammerCock", 1, 0.7f, 0.06f); Snd.Play("HitThud", 0.8f, 0.5f, 0.06f); }
                    root.Shake(0.2f);
                    // Only bar cells that are still locked get dust, placed half a tile across and
                    // 0.2 up from the cell's corner.
                    foreach (var (c, sr) in bars)
                        if (w.IsLockedDoor(c.x, c.y)) Dust(new Vector2(c.x + 0.5f, c.y + 0.2f), 2, 0.8f, Vector2.zero);
                    break;
                case Sim.Ev.DoorsOpen:
                    Snd.Play(Snd.Has("Door_open") ? "Door_open" : "CylinderClose", 0.8f, 1, 0.03f);
                    break;
                case Sim.Ev.RoomClear:
                    root.hud.Small("Room cleared");
                    Snd.Play("StingWin", 0.35f, 1.2f, 0.06f);
                    break;
                case Sim.Ev.SecretOpen:
                    // Rebakes around p before the dust and shake, so the opened area updates with
                    // the effect.
                    Rebake(p, 3f);
                    Dust(p, 14, 2.4f, Vector2.zero);
                    root.Shake(0.5f);
                    // The exact text "The vault" gets its own toast, and any other text shows
                    // "SECRET ROOM".
                    root.hud.Toast(ev.text == "The vault" ? "THE VAULT" : "SECRET ROOM", new Color(1, 0.85f, 0.4f));
                    Snd.Play("StingLevel", 0.8f, 1.1f, 0.06f);
                    break;
                case Sim.Ev.BossIntro:
                    root.BossIntro(ev.text, (int)ev.value, p);
                    break;
                case Sim.Ev.BossDie:
                    // Slow motion, a full shake and the biome audio call come before five
                    // explosions scattered within 1.5 of p.
                    root.SlowMo(1.6f, 0.2f);
                    root.Shake(1f);
                    Snd.Play(Snd.Has("Boss_die") ? "Boss_die" : "StingWin", 1f, 1, 0);
                    root.BiomeAudio(0.6f);
                    for (int bi = 0; bi < 5; bi++)
                        Explosion(p + UnityEngine.Random.insideUnitCircle * 1.5f, 1.5f);
                    root.hud.ScreenFlash(new Color(1, 0.95f, 0.8f, 0.8f), 0.6f);
                    root.hud.Banner("BOUNTY COLLECTED", ev.text, new Color(1, 0.85f, 0.5f), 3f);
                    break;
                case Sim.Ev.Telegraph:
                    Snd.Play(Snd.Has("Alert") ? "Alert" : "HammerCock", 0.4f, 1, 0.08f, 0.06f);
                    FloatText(p + Vector2.up * 1.1f, "!", new Color(1, 0.25f, 0.15f), 1.6f, 0.45f, 0.6f);
                    Flash(p, 1.8f, new Color(1, 0.2f, 0.1f, .5f), 0.2f);
                    break;
                case Sim.Ev.Text:
                    // The exact text "DING!" adds a bell. Values above 1.5 draw larger text, and
                    // the fifth argument is never below 1.4.
                    if (ev.text == "DING!") Snd.Play("Bell_tiny", 0.55f, 1, 0.02f);
                    FloatText(p, ev.text, Art.C(ev.color), ev.value > 1.5f ? 1.1f : 0.8f,
                              Mathf.Max(1.4f, ev.value), 0.5f);
                    break;
                case Sim.Ev.Heal:
                    Play(p + Vector2.up * 0.7f, "fx_heal", 6, 0.6f, Above);
                    Snd.Play("Gulp", 0.9f, 1, 0.06f);
                    // ev.value counts half-hearts, so it is halved and formatted with at most one
                    // decimal: 3 shows "+1.5 ♥" and 2 shows "+1 ♥".
                    FloatText(p + Vector2.up * 1.4f, "+" + (ev.value / 2f).ToString("0.#") + " ♥",
                              new Color(0.6f, 1, 0.6f), 0.8f, 0.9f);
                    for (int i = 0; i < 6; i++)
                        Puff(p + new Vector2(UnityEngine.Random.Range(-0.3f, 0.3f), UnityEngine.Random.Range(0.1f, 0.9f)),
                             "fx_glint", new Color(0.5f, 1, 0.5f), 0.6f, Vector2.up * 1.5f, 1, 1);
                    root.hud.Healed();
                    break;
                case Sim.Ev.Flip:
                    Snd.Play("HitThud", 0.8f, 0.9f, 0.06f);
                    Dust(p, 5, 1f, Vector2.zero);
                    root.Shake(0.08f);
                    break;
                case Sim.Ev.PropBreak:
                    // ev.value holds the prop kind. Hay throws straw debris, bush and cotton throw
                    // two leaves, rock and tombstone throw grey chips, and every other prop throws
                    // planks.
                    var pk = (Sim.PropKind)ev.value;
                    Snd.Play("HitThud", 0.7f, 1.1f, 0.06f);
                    Snd.Play("Sand", 0.4f, 1, 0.06f);
                    Dust(p, 4, 1f, Vector2.zero);
                    if (pk == Sim.PropKind.Hay) Debris(p, "px", new Color(0.85f, 0.72f, 0.35f), 12, 3f);
                    else if (pk == Sim.PropKind.Bush || pk == Sim.PropKind.Cotton) { Leaf(p); Leaf(p); }
                    else if (pk == Sim.PropKind.Rock || pk == Sim.PropKind.Tombstone) Debris(p, "px", new Color(0.55f, 0.52f, 0.5f), 8, 4f);
                    else Debris(p, "fx_plank", Color.white, 6, 4f);
                    break;
                case Sim.Ev.Card:
                    // Values of 100 and above are offset marked-card numbers, so 105 calls
                    // MarkedCard(5). They skip the draw sound and CardDrawn.
                    if (ev.value >= 100)
                    {
                        MarkedCard(p, (int)ev.value - 100);
                        break;
                    }
                    Snd.Play(Snd.Has("Card") ? "Card" : "TypeTick", 0.7f, 1, 0.06f);
                    root.hud.CardDrawn((int)ev.value);
                    break;
                case Sim.Ev.HandCalled:
                    root.hud.HandCalled(ev.text, Art.C(ev.color));
                    break;
                case Sim.Ev.Revive:
                    root.hud.ScreenFlash(new Color(1, 0.95f, 0.7f, .9f), 0.8f);
                    root.hud.Banner("NOT TODAY", ev.text, new Color(1, 0.85f, 0.4f), 2f);
                    Snd.Play("StingLevel", 1f, 1, 0.06f);
                    root.SlowMo(0.8f, 0.3f);
                    Flash(p + Vector2.up * 0.5f, 12, new Color(1, 0.9f, 0.6f, 1), 0.8f);
                    // A value of 9 or more adds a second, much bigger burst: a boom, a wide white
                    // flash and three rings. The rings go from alpha 0.9 to 0.5 while their sizes
                    // rise.
                    if (ev.value >= 9)
                    {
                        root.Shake(1.2f);
                        Snd.Play("Boom", 1f, 0.7f, 0.06f);
                        Flash(p, 40, new Color(1, 1, 1, .9f), 0.5f);
                        for (int i = 0; i < 3; i++)
                            Puff(p, "fx_ring", new Color(1, 0.95f, 0.75f, 0.9f - i * 0.2f), 0.7f + i * 0.15f,
                                 Vector2.zero, 1, 26 + i * 8, Above);
                    }
                    break;
                case Sim.Ev.Bugle:
                    Snd.Play("Cue", 0.9f, 1, 0.06f);
                    root.hud.Banner("CHARGE!", "The cavalry rides", new Color(0.8f, 0.85f, 1), 1.4f);
                    break;
                case Sim.Ev.Flash:
                    root.hud.ScreenFlash(new Color(1, 1, 1, 0.95f), 0.6f);
                    Snd.Play("Gunshot", 0.6f, 1.6f, 0.06f);
                    Flash(p, 16, Color.white, 0.5f);
                    break;
                case Sim.Ev.SlowTime:
                    Snd.Play("Cue", 0.7f, 0.8f, 0.06f);
                    break;
                case Sim.Ev.Fall:
                    // Values below 0.5 play a whooshing sand fall with brown puffs. Larger values
                    // play a heavier thud with more dust and shake.
                    if (ev.value < 0.5f)
                    {
                        Snd.Play("Whoosh", 1f, 0.55f, 0.06f);
                        Snd.Play("Sand", 0.7f, 0.8f, 0.06f);
                        Dust(p, 6, 1.1f, Vector2.zero);
                        for (int i = 0; i < 9; i++)
                            Puff(p + UnityEngine.Random.insideUnitCircle * 0.5f, "px", new Color(0.45f, 0.3f, 0.2f), 0.6f,
                                 UnityEngine.Random.insideUnitCircle * 1.6f + Vector2.up * 1.2f, 1.6f, 0.4f, 22000, 0, 7);
                        root.Shake(0.25f);
                    }
                    else
                    {
                        Snd.Play("HitThud", 1f, 0.7f, 0.06f);
                        Dust(p, 8, 1.4f, Vector2.zero);
                        root.Shake(0.45f);
                    }
                    break;
                case Sim.Ev.Spawn:
                    Snd.Play("Sand", 0.25f, 1, 0.06f);
                    break;
                case Sim.Ev.SpawnMark:
                    {
                        // Two rings share ev.value as their lifetime. The outer one shrinks from
                        // 2.6 to 0.7 and reddens, drawn at order -30599. The inner one holds at
                        // 0.8 on the ground layer.
                        var outer = NewFx(p, Art.Get("fx_ring"), ev.value, -30599);
                        outer.s0 = 2.6f; outer.s1 = 0.7f; outer.stretch = new Vector2(1, 0.78f);
                        outer.c0 = new Color(1, 0.2f, 0.12f, 0.95f); outer.c1 = new Color(1, 0.45f, 0.2f, 0.95f);
                        var inner = NewFx(p, Art.Get("fx_ring"), ev.value, GroundFx);
                        inner.s0 = 0.8f; inner.s1 = 0.8f; inner.stretch = new Vector2(1, 0.78f);
                        inner.c0 = new Color(1, 0.15f, 0.1f, 0.55f); inner.c1 = new Color(1, 0.15f, 0.1f, 0.8f);
                        break;
                    }
                case Sim.Ev.Fire:
                    Snd.Play("Whoosh", 0.8f, 0.6f, 0.06f);
                    Flash(p, 6, new Color(1, 0.6f, 0.2f, 0.8f), 0.3f);
                    Debris(p, "px", new Color(0.3f, 0.5f, 0.25f), 6, 4f);
                    break;
                case Sim.Ev.Blocked:
                    Snd.Play("CylinderClose", 1f, 1.4f, 0.06f);
                    FloatText(p + Vector2.up * 1.5f, ev.text, new Color(0.8f, 0.85f, 1), 0.8f, 1f, 1f);
                    Flash(p + Vector2.up * 0.5f, 3, new Color(0.6f, 0.7f, 1, .7f), 0.25f);
                    break;
                case Sim.Ev.Ricochet:
                    Snd.Play("KnifeHit", 0.3f, 1.8f, 0.2f);
                    Puff(p, "fx_spark", Color.white, 0.1f, Vector2.zero, 1f, 1, 22000);
                    Flash(p, 1f, new Color(1, 1, 0.8f, 0.5f), 0.06f);
                    break;
                case Sim.Ev.Dry:
                    Snd.Play(Snd.Has("Dry") ? "Dry" : "ReloadClick", 0.6f, 1, 0.05f);
                    FloatText(w.player.pos + Vector2.up * 1.6f, "Out of ammo", new Color(0.9f, 0.6f, 0.5f), 0.6f, 0.7f);
                    break;
                case Sim.Ev.Swap:
                    Snd.Play(Snd.Has("Swap") ? "Swap" : "UiMove", 0.7f, 1, 0.06f);
                    playerSpin = 0.18f;
                    break;
                case Sim.Ev.Buy:
                    if (Snd.Has("Buy")) Snd.Play("Buy", 0.9f, 1, 0.03f);
                    else { Snd.Play("TypeTick", 0.9f, 1.2f, 0.06f); Snd.Play("UiConfirm", 0.7f, 1, 0.06f); }
                    break;
                case Sim.Ev.Notice:
                    Snd.Play("Fail", 0.5f, 1.1f, 0.06f);
                    root.hud.Notice(Loc.T(ev.text), ev.value > 0 ? ev.value : 3f);
                    break;
                case Sim.Ev.Denied:
                    Snd.Play("Fail", 0.5f, 1.2f, 0.06f);
                    if (ev.text != null)
                        FloatText(p + Vector2.up * 1.3f, ev.text, new Color(0.95f, 0.6f, 0.5f), 0.7f, 0.9f, 1f);
                    break;
                case Sim.Ev.Stable:
                    Snd.Play("Cue", 0.75f, 1, 0.06f);
                    break;
                case Sim.Ev.BossPhase:
                    {
                        string phase = ev.value >= 2 ? "PHASE III" : "PHASE II";
                        root.hud.Banner(phase, ev.text, new Color(1, 0.82f, 0.4f), 2.6f);
                        root.hud.ScreenFlash(new Color(1, 0.9f, 0.6f, .7f), 0.5f);
                        root.SlowMo(0.9f, 0.25f);
                        root.Shake(0.9f);
                        root.Focus(p, 2.6f);
                        if (!Play(p + Vector2.up * 0.8f, "fx_phase", 8, 0.7f, Above, 2))
                            Explosion(p + Vector2.up * 0.8f, 1.5f);
                        Flash(p + Vector2.up, 8, new Color(1, 0.85f, 0.4f, .6f), 0.6f);
                        Dust(p, 12, 2.2f, Vector2.zero);
                        Snd.Play(Snd.Has("Boss_phase") ? "Boss_phase" : "StingLevel", 1f, 1, 0);
                        Snd.Play("HitThud", 1f, 0.4f, 0.06f);
                        break;
                    }
                case Sim.Ev.Slam:
                    if (!Play(p, "fx_slam", 6, 0.4f, GroundFx, 2)) Play(p, "fx_shock", 6, 0.34f, GroundFx, 2);
                    Dust(p, 8, 2f, Vector2.zero);
                    root.Shake(0.5f);
                    Snd.Play("HitThud", 1f, 0.5f, 0.06f);
                    break;
                case Sim.Ev.Target:
                    {
                        var tg = Art.SeqOpt("fx_target", 4);
                        // The lifetime is at least 0.3. The animated target is used when the
                        // sequence exists, and otherwise a squashed ring.
                        var ft = NewFx(p, tg != null ? tg[0] : Art.Get("fx_ring"), Mathf.Max(0.3f, ev.value), GroundFx);
                        if (tg != null)
                        {
                            var fr = new System.Collections.Generic.List<Sprite>();
                            // k & 3 cycles the four frames three times, as 0, 1, 2, 3, 0, 1 and so
                            // on, for twelve frames.
                            for (int k = 0; k < 12; k++) fr.Add(tg[k & 3]);
                            ft.frames = fr.ToArray();
                            ft.s0 = ft.s1 = 2f;
                        }
                        else
                        {
                            ft.s0 = 3.2f; ft.s1 = 2.4f; ft.stretch = new Vector2(1, 0.7f);
                        }
                        ft.c0 = new Color(1, 0.25f, 0.15f, 0.9f);
                        ft.c1 = new Color(1, 0.25f, 0.15f, 0.9f);
                        break;
                    }
                case Sim.Ev.Lane:
                    {
                        // A white strip at least 0.3 in lifetime, centered 8 units along dir,
                        // stretched 16 by 1.1 and rotated to dir. Its alpha fades from 0.32 to
                        // 0.12.
                        var lane = NewFx(p + ev.dir * 8, Art.White, Mathf.Max(0.3f, ev.value), GroundFx);
                        lane.stretch = new Vector2(16, 1.1f);
                        lane.go.transform.rotation = Quaternion.Euler(0, 0, Mathf.Atan2(ev.dir.y, ev.dir.x) * Mathf.Rad2Deg);
                        lane.c0 = new Color(1, 0.2f, 0.1f, 0.32f);
                        lane.c1 = new Color(1, 0.2f, 0.1f, 0.12f);
                        Snd.Play("HammerCock", 0.5f, 0.7f, 0.06f);
                        break;
                    }
                case Sim.Ev.Throw:
                    Snd.Play("KnifeSwish", 0.45f, 1.1f, 0.12f);
                    // Throws from farther than 0.1 from the player (a squared distance above 0.01)
                    // are enemy throws and get enemy recoil. Throws at the player's position play
                    // the wolf growl and dust only when the text is "wolf".
                    if ((p - w.player.pos).sqrMagnitude > 0.01f)
                        EnemyRecoil(p);
                    else if (ev.text == "wolf") { Snd.Play(Snd.Has("Growl") ? "Growl" : "Whoosh", 0.7f, 1.2f, 0.06f); Dust(p, 4, 1, Vector2.zero); }
                    break;
                case Sim.Ev.Bite:
                    // The exact text "trap" swaps the swish for a knife hit and adds sparks and a
                    // shake.
                    Snd.Play(ev.text == "trap" ? "KnifeHit" : "KnifeSwish", 0.6f, 0.9f, 0.06f);
                    if (ev.text == "trap") { Puff(p, "fx_spark", Color.white, 0.15f, Vector2.zero, 2, 2, 22000); root.Shake(0.2f); }
                    break;
                case Sim.Ev.Swipe:
                    Snd.Play("Whoosh", 1f, 0.5f, 0.06f);
                    root.Shake(0.3f);
                    break;
                case Sim.Ev.Graze:
                    Snd.Play("Perfect", 1f, 0.8f, 0.06f);
                    // A graze shows a fixed "x3" at the player with a short slow motion.
                    FloatText(w.player.pos + Vector2.up * 1.7f, "x3", new Color(1, 0.8f, 0.3f), 1.2f, 0.8f);
                    root.SlowMo(0.25f, 0.4f);
                    Flash(w.player.pos + Vector2.up * 0.5f, 4, new Color(1, 0.8f, 0.3f, 0.8f), 0.3f);
                    break;
                // These event types have no effects of their own here. ItemEvent handles all of
                // them.
                case Sim.Ev.Mount:
                case Sim.Ev.Overheat:
                case Sim.Ev.Vault:
                case Sim.Ev.Rebake:
                case Sim.Ev.Slip:
                case Sim.Ev.Clock:
                case Sim.Ev.GhostGone:
                    ItemEvent(ev);
                    break;
                case Sim.Ev.Root:
                    FloatText(p + Vector2.up * 1.7f, "Tangled! Roll!", new Color(1, 0.7f, 0.4f), 0.9f, 1.1f);
                    Snd.Play("KnifeHit", 0.7f, 0.7f, 0.06f);
                    root.Shake(0.2f);
                    break;
                case Sim.Ev.RockFall:
                    {
                        var hz = Art.TryGet("hz_rock") ?? Art.Get("prop_rock");
                        var fa = NewFx(p + Vector2.up * 0.2f, hz, 0.9f, Order(p.y, 0));
                        fa.c0 = Color.white; fa.c1 = new Color(1, 1, 1, 0);
                        Dust(p, 7, 1.6f, Vector2.zero);
                        Debris(p, "px", new Color(0.55f, 0.5f, 0.46f), 8, 4f);
                        root.Shake(0.3f);
                        Snd.Play("HitThud", 0.9f, 0.55f, 0.06f);
                        break;
                    }
                case Sim.Ev.Rally:
                    FloatText(p + Vector2.up * 1.6f, ev.text, new Color(1, 0.8f, 0.5f), 0.9f, 1.3f);
                    Flash(p + Vector2.up * 0.5f, 5f, new Color(1f, 0.7f, 0.3f, 0.5f), 0.4f);
                    Snd.Play("Cue", 0.6f, 1.1f, 0.06f);
                    break;
                case Sim.Ev.Dice:
                    {
                        // The value is clamped to 1 to 6 and picks one die face from the string. A
                        // 6 adds "x3" and a 1 adds "x0.5". The text is gold for 5 or 6, muted for
                        // 1 or 2 and white otherwise.
                        int pip = Mathf.Clamp((int)ev.value, 1, 6);
                        FloatText(p + Vector2.up * 1.8f, "⚀⚁⚂⚃⚄⚅".Substring(pip - 1, 1) + (pip == 6 ? "  x3" : pip == 1 ? "  x0.5" : ""),
                            pip >= 5 ? new Color(1, 0.85f, 0.3f) : pip <= 2 ? new Color(0.8f, 0.6f, 0.55f) : Color.white, 1.1f, 0.7f, 1.2f);
                        break;
                    }
                case Sim.Ev.Smoke:
                    {
                        var sc = Art.SeqOpt("fx_smokecloud", 6);
                        // Fourteen clouds are scattered within 5 units of p, each living ev.value.
                        // When the cloud sequence exists, each loops its six frames three times (k
                        // % 6 over 18 frames) and fades to transparent. Otherwise a plain smoke
                        // puff is used.
                        for (int i = 0; i < 14; i++)
                        {
                            var sp = p + UnityEngine.Random.insideUnitCircle * 5f;
                            if (sc != null)
                            {
                                var f = NewFx(sp, sc[0], ev.value, 23995);
                                var fr = new System.Collections.Generic.List<Sprite>();
                                for (int k = 0; k < 18; k++) fr.Add(sc[k % 6]);
                                f.frames = fr.ToArray();
                                f.c0 = new Color(1, 1, 1, 0.8f);
                                f.c1 = new Color(1, 1, 1, 0);
                                f.vel = UnityEngine.Random.insideUnitCircle * 0.3f;
                            }
                            else Puff(sp, "fx_smoke", new Color(0.8f, 0.8f, 0.78f, 0.6f), ev.value, UnityEngine.Random.insideUnitCircle * 0.3f, 4, 7, 23995);
                        }
                        Snd.Play("Whoosh", 0.8f, 0.6f, 0.06f);
                        break;
                    }
                case Sim.Ev.Alert:
                    // The marker's fifth argument is at least 0.6. The text then picks the extra:
                    // "fuse" plays a fuse sound with sparks, "growl" plays a growl, and any other
                    // text plays a high swish with a glint.
                    FloatText(p + Vector2.up * 0.9f, "!", new Color(1, 0.3f, 0.2f), 1.6f, Mathf.Max(0.6f, ev.value), 0.15f, true);
                    if (ev.text == "fuse") { Snd.Play(Snd.Has("Fuse") ? "Fuse" : "ReloadClick", 0.7f, 1.3f, 0.1f);
                        for (int i = 0; i < 5; i++) Puff(p + Vector2.up * 0.3f, "px", new Color(1, 0.85f, 0.35f), 0.3f, UnityEngine.Random.insideUnitCircle * 1.5f + Vector2.up, .5f, 0.15f, Above); }
                    else if (ev.text == "growl") Snd.Play(Snd.Has("Growl") ? "Growl" : "Whoosh", 0.7f, 0.7f, 0.1f);
                    else { Snd.Play("KnifeSwish", 0.55f, 1.6f, 0.1f); Puff(p + Vector2.up * 0.1f, "fx_glint", new Color(1, 1, .9f), 0.35f, Vector2.zero, 1.5f, 1f, Above); }
                    break;
                case Sim.Ev.Shock:
                    {
                        // ev.dir.x is used here as a rate, not a direction, with both it and the
                        // lifetime floored at 0.1. A value of 3 with a dir.x of 2 gives (3 - 0.6)
                        // / 2 = 1.2.
                        float life = Mathf.Max(0.1f, (ev.value - 0.6f) / Mathf.Max(0.1f, ev.dir.x));
                        var rg = NewFx(p, Art.Get("fx_ring"), life, -30599);
                        // The outer ring grows from 1.2 to twice the value. The inner one grows to
                        // 0.5 less and fades out.
                        rg.s0 = 1.2f; rg.s1 = ev.value * 2; rg.stretch = new Vector2(1, 0.78f);
                        rg.c0 = new Color(1, 0.45f, 0.2f, 0.95f); rg.c1 = new Color(1, 0.3f, 0.1f, 0.35f);
                        var rg2 = NewFx(p, Art.Get("fx_ring"), life, GroundFx);
                        rg2.s0 = 0.9f; rg2.s1 = ev.value * 2 - 0.5f; rg2.stretch = new Vector2(1, 0.78f);
                        rg2.c0 = new Color(1, 0.9f, 0.6f, 0.5f); rg2.c1 = new Color(1, 0.8f, 0.4f, 0);
                        Snd.Play("HitThud", 0.8f, 0.5f, 0.05f);
                        break;
                    }
                case Sim.Ev.Daze:
                    // The label sits high, at 2.6 up, and its fifth argument is at least 1. The
                    // six glints get progressively longer values.
                    FloatText(p + Vector2.up * 2.6f, "DAZED", new Color(1, 1, 0.6f), 1.2f, Mathf.Max(1f, ev.value), 0.2f);
                    for (int i = 0; i < 6; i++)
                        Puff(p + Vector2.up * 2.1f + UnityEngine.Random.insideUnitCircle * 0.6f, "fx_glint",
                            new Color(1, 1, 0.6f), ev.value * 0.5f + i * 0.15f, UnityEngine.Random.insideUnitCircle * 0.4f, 1.2f, 0.6f, Above);
                    break;
                case Sim.Ev.Maul:
                    {
                        // An angle of exactly 0 is passed as 0.001 to Play, both here and in
                        // Slash, and the spin offsets add 0.001 to their angles in the same way.
                        float a = Mathf.Atan2(ev.dir.y, ev.dir.x) * Mathf.Rad2Deg;
                        // "spin" plays four slashes at 90-degree steps, each ev.value * 0.5 from
                        // p. Other mauls play one slash along dir, and if it cannot be shown, a
                        // fan of seven puffs 20 degrees apart.
                        if (ev.text == "spin")
                        {
                            for (int i = 0; i < 4; i++)
                                Play(p + Sim.World.Rot(Vector2.right, i * 90) * ev.value * 0.5f, "fx_slash", 4, 0.2f, Above, 3, i * 90 + 0.001f);
                        }
                        else if (!Play(p + ev.dir * (ev.value * 0.5f), "fx_slash", 4, 0.2f, Above, 3, a == 0 ? 0.001f : a))
                        {
                            for (int i = -3; i <= 3; i++)
                                Puff(p + Sim.World.Rot(ev.dir, i * 20) * ev.value * 0.8f, "px",
                                     new Color(1, 0.9f, 0.8f), 0.2f, Vector2.zero, 3f, 1f, Above);
                        }
                        Snd.Play("Whoosh", 1f, 0.55f, 0.08f);
                        root.Shake(0.25f);
                        break;
                    }
                case Sim.Ev.Encounter:
                    // The text picks the encounter flourish: sparks for "smith", a coin sound for
                    // "pan", MonteStart for "monte", a clang for "armor", and a plain confirm for
                    // anything else.
                    if (ev.text == "smith")
                    {
                        Snd.Play("HammerCock", 1f, 0.6f, 0.06f);
                        Snd.Play("CylinderClose", 0.9f, 0.7f, 0.06f);
                        for (int i = 0; i < 8; i++)
                            Puff(p + Vector2.up * 0.5f, "px", new Color(1, 0.7f, 0.25f), 0.45f, UnityEngine.Random.insideUnitCircle * 3 + Vector2.up * 2, 0.7f, 0.2f, Above, 0, 8);
                    }
                    else if (ev.text == "pan") Snd.Play("CoinPickup", 0.8f, 1.2f, 0.1f);
                    else if (ev.text == "monte")
                    {
                        MonteStart(p);
                    }
                    else if (ev.text == "armor") { Snd.Play(Snd.Has("MeleeClang") ? "MeleeClang" : "HammerCock", 0.7f, 0.8f, 0.06f); Snd.Play("UiConfirm", 0.6f, 1, 0.06f); }
                    else Snd.Play("UiConfirm", 0.8f, 1, 0.06f);
                    break;
                case Sim.Ev.Saved:
                    root.SaveRun();
                    // A value of 0 or less falls back to 1.5 for CampDark.
                    root.hud.CampDark(ev.value > 0 ? ev.value : 1.5f);
                    Flash(p + Vector2.up * 0.6f, 5f, new Color(0.7f, 1, 0.6f, .6f), 0.5f);
                    break;
                case Sim.Ev.Travel:
                    Dust(p, 8, 1.6f, Vector2.zero);
                    Snd.Play("Whoosh", 0.7f, 1.2f, 0.05f);
                    break;
                case Sim.Ev.Unlock:
                    // The unlock is queued with its integer value and the meta progress is saved.
                    root.QueueUnlock(ev.text, (int)ev.value);
                    Meta.Save();
                    break;
                case Sim.Ev.MeleeHit:
                {
                    // A null text becomes an empty string, so the string comparisons below are
                    // safe, and an empty id gets "MeleeBonk".
                    string wpn = ev.text ?? "";
                    // Crits arrive as values of 100 or more, the same threshold Card uses for
                    // marked cards.
                    bool crit = ev.value >= 100;
                    string snd = wpn == "parry" ? "MeleeParry"
                        : wpn == "st_whip" ? "MeleeCrack"
                        : (wpn == "st_hammer" || wpn == "prospick") ? "MeleeBang"
                        : (wpn == "sabre" || wpn == "bowie" || wpn == "cleaver" || wpn == "machete" || wpn == "lance") ? "MeleeClang"
                        : "MeleeBonk";
                    // The pitch is randomized between 0.92 and 1.08 when the weapon sound exists.
                    // Otherwise a thud plays.
                    if (Snd.Has(snd)) Snd.Play(snd, 1f, UnityEngine.Random.Range(0.92f, 1.08f), 0.06f);
                    else Snd.Play("HitThud", 0.9f, 1f, 0.08f);
                    if (crit && Snd.Has("MeleeCrit")) Snd.Play("MeleeCrit", 0.9f, 1f, 0.06f);
                    // A parry plays only its sound, with no shake, hit-stop or spark.
                    if (wpn != "parry")
                    {
                        // heavy is taken from the chosen sound, so only the hammer and the pick
                        // count. It wins over crit in the shake, hit-stop and spark choices.
                        bool heavy = snd == "MeleeBang";
                        root.Shake(heavy ? 0.45f : crit ? 0.35f : 0.22f);
                        root.HitStop(heavy ? 0.07f : crit ? 0.06f : 0.04f);
                        Play(p, "fx_spark", 4, 0.12f, Above, heavy ? 3 : 2);
                    }
                    break;
                }
                case Sim.Ev.Slash:
                {
                    // These swing fields are set only here, and swingT restarts at the full
                    // duration on each slash. The whip lasts 0.2, the lance 0.24, hammer and pick
                    // 0.22, and every other weapon 0.15.
                    swingId = ev.text; swingDir = ev.dir; swingReach = ev.value;
                    swingDur = ev.text == "st_whip" ? 0.2f : ev.text == "lance" ? 0.24f
                        : ev.text == "st_hammer" || ev.text == "prospick" ? 0.22f : 0.15f;
                    swingT = swingDur;
                    float a = Mathf.Atan2(ev.dir.y, ev.dir.x) * Mathf.Rad2Deg;
                    // The whip cracks at its tip, at p + dir * reach.
                    if (ev.text == "st_whip")
                    {
                        Play(p + ev.dir * ev.value, "fx_spark", 4, 0.14f, Above, 2);
                        Puff(p + ev.dir * ev.value, "fx_smoke", new Color(1, 0.96f, 0.88f, 0.6f), 0.25f, Vector2.zero, 0.5f, 1.2f, Above);
                        if (Snd.Has("MeleeCrack")) Snd.Play("MeleeCrack", 1f, 1.1f, 0.04f);
                        else Snd.Play("KnifeSwish", 0.9f, 1.7f, 0.1f);
                        root.Shake(0.12f);
                    }
                    else if (ev.text == "bowie" || ev.text == "lance")
                    {
                        for (int i = 3; i <= 5; i++)
                            Puff(p + ev.dir * (ev.value * i / 5f), "px",
                                 new Color(1, 0.97f, 0.85f, .7f), 0.08f, ev.dir * 3, .9f, .3f, Above);
                        Snd.Play("KnifeSwish", 0.9f, ev.text == "lance" ? 0.8f : 1.25f, 0.06f);
                    }
                    else
                    {
                        // The hammer adds a shake and thud before the arc, and the arc sprite is
                        // placed at 60% of the reach.
                        if (ev.text == "st_hammer") { root.Shake(0.2f); Snd.Play("HitThud", 0.7f, 0.9f, 0.08f); }
                        if (!Play(p + ev.dir * (ev.value * 0.6f), "fx_slash", 4, 0.16f, Above, 2, a == 0 ? 0.001f : a))
                        {
                            // procedural arc: 7 dots sweeping ±54°
                            for (int i = -3; i <= 3; i++)
                                Puff(p + Sim.World.Rot(ev.dir, i * 18) * ev.value * 0.8f, "px",
                                     new Color(1, 1, 0.9f), 0.18f, Vector2.zero, 2f, .5f, Above);
                        }
                        Snd.Play("Whoosh", 0.8f, 1.5f, 0.1f);
                    }
                    root.hud.Fired();
                    break;
                }
                case Sim.Ev.Charge:
                    // A value of 2 or more is a dusty dash, and a value of at least 1 is an impact
                    // with a slam sprite. Below 1 it is the start of the charge, with a roar and
                    // dust blown back against dir.
                    if (ev.value >= 2)
                    {
                        for (int i = 0; i < 6; i++) Dust(p + UnityEngine.Random.insideUnitCircle * 0.5f, 2, 1.1f, UnityEngine.Random.insideUnitCircle);
                        Snd.Play("Whoosh", 0.6f, 0.8f, 0.06f);
                    }
                    else if (ev.value >= 1)
                    {
                        Snd.Play("HitThud", 0.9f, 0.7f, 0.1f);
                        Snd.Play("MeleeBonk", 0.5f, 0.7f, 0.1f);
                        root.Shake(0.35f);
                        for (int i = 0; i < 5; i++) Dust(p + UnityEngine.Random.insideUnitCircle * 0.4f, 2, 1.1f, ev.dir * 2);
                        Play(p + Vector2.up * 0.5f, "fx_slam", 4, 0.2f, Above, 2);
                    }
                    else
                    {
                        Snd.Play("Roar", 0.8f, 0.7f, 0.06f);
                        Snd.Play("Whoosh", 1f, 0.6f, 0.06f);
                        Snd.Play("HitThud", 0.7f, 0.6f, 0.06f);
                        root.Shake(0.5f);
                        for (int i = 0; i < 8; i++) Dust(p + UnityEngine.Random.insideUnitCircle * 0.6f, 2, 1.2f, -ev.dir);
                    }
                    break;
                case Sim.Ev.Hooked:
                    Snd.Play("Whoosh", 0.9f, 1.4f, 0.06f);
                    Snd.Play("KnifeHit", 0.6f, 0.8f, 0.06f);
                    // Eight puffs step along dir in tenths, so they reach 0.8 of dir rather than
                    // the full offset.
                    for (int i = 1; i <= 8; i++)
                        Puff(p + Vector2.up * 0.5f + ev.dir * (i / 10f), "px",
                             new Color(0.9f, 0.85f, 0.7f), 0.4f, Vector2.zero, 1f, 1f, Above);
                    // A positive value shows "HOOKED!" over the player and shakes, but the rope
                    // puffs above play either way.
                    if (ev.value > 0)
                    {
                        FloatText(w.player.pos + Vector2.up * 1.8f, "HOOKED!", new Color(1, 0.6f, 0.4f), 1.1f, 1f, 1f);
                        root.Shake(0.4f);
                    }
                    break;
                case Sim.Ev.Order:
                    // The fifth argument is at least 1.2.
                    FloatText(p, ev.text, new Color(1, 0.9f, 0.5f), 1.3f, Mathf.Max(1.2f, ev.value), 0.3f);
                    Snd.Play("Cue", 0.8f, 1, 0.06f);
                    break;
                case Sim.Ev.CannonFire:
                {
                    // Without any cannon sprite, the case does nothing. The fire frame falls back
                    // to the plain cannon.
                    var open = Art.TryGet("prop_cannon_v0") ?? Art.TryGet("prop_cannon");
                    if (open == null) break;
                    var cf = Art.TryGet("prop_cannon_fire") ?? open;
                    // The fire frame is placed at ev.value out of a total of value + 0.7, over 12
                    // frames. A value of 0.7 gives tf 1.4 and ff 6, so frames 6 and 7 show the
                    // fire sprite.
                    float tf = ev.value + 0.7f;
                    var fc = NewFx(p - ev.dir * 0.9f + Vector2.down * 0.3f, open, tf, Order(p.y - 0.3f, 0));
                    var fr = new Sprite[12];
                    int ff = Mathf.Clamp(Mathf.RoundToInt(ev.value / tf * 12), 1, 12);
                    for (int i = 0; i < 12; i++) fr[i] = i >= ff && i < ff + 2 ? cf : open;
                    fc.frames = fr;
                    // Left-facing shots flip the sprite. Mostly vertical directions rotate it 90
                    // degrees up or down, and right-facing shots keep the default.
                    if (ev.dir.x < -0.5f) fc.sr.flipX = true;
                    else if (Mathf.Abs(ev.dir.y) > 0.5f) fc.go.transform.rotation =
                        Quaternion.Euler(0, 0, ev.dir.y > 0 ? 90 : -90);
                    break;
                }
                case Sim.Ev.Lasso:
                    Snd.Play("Whoosh", 0.8f, 1.3f, 0.06f);
                    // The rope puffs show only for a value of 0 or less. Positive values play just
                    // the whoosh.
                    if (ev.value <= 0)
                        for (int i = 1; i <= 8; i++)
                            Puff(p + Vector2.up * 0.5f + ev.dir * (i / 8f), "px",
                                 new Color(0.85f, 0.7f, 0.45f), 0.35f, Vector2.zero, 1f, 1f, Above);
                    break;
                // Event types not listed above produce no feedback.
                default:
                    break;
            }
        }
    }
}
