/*
 * Drives a boss's move from one phase to the next and supplies the per-boss text for it. Phases
 * looks up a boss's phase kit by its brain, and PhaseTitle reads a title from that kit. BeginPhase
 * advances the phase counter, resets the boss's motion and status effects, and clears hostile
 * projectiles and hazards. It then hands Voss to VossPhase, or emits the phase title and a Taunt
 * line and, on the first turn, calls ArenaShift.
 */
using System;
using UnityEngine;
namespace Rogue.Sim
{
    public partial class World
    {
        /// <summary>
        /// A brain with no entry in Kits gets the bandit's kit instead of failing the lookup.
        /// </summary>
        public static BossPhase[] Phases(EnemyDef d) => Kits.TryGetValue(d.brain, out var kit) ? kit : Kits[Brain.BossBandit];
        /// <summary>
        /// The phase is clamped to 0..2, so a phase counter of 3 or more still reads the third
        /// title instead of going out of range.
        /// </summary>
        public static string PhaseTitle(Enemy e) => Phases(e.def)[Mathf.Clamp(e.phase, 0, 2)].title;

        // ------ Per-kit flavour (FLOCK_RECIPE's taunts and muster shifts) ------
        private static bool Animal(Enemy e) => e.def.sprite.StartsWith("an_");

        /// <summary>
        /// Minion type per boss, keyed on brain; any brain not listed, the tutor included, gets
        /// "pinkerton".
        /// </summary>
        private static string Minion(Enemy e) => e.def.brain switch
        {
            Brain.BossBandit => "bandit",
            Brain.BossMarshal => "gunslinger",
            Brain.BossBear => "wolf",
            Brain.BossColonel => "hound",
            Brain.BossMiner => "bat",
            Brain.BossRustler => "desperado",
            Brain.BossMadame => "gator",
            Brain.BossGeneral => "trooper",
            Brain.BossProphet => "pistolero",
            Brain.BossDentist => "cardsharp",
            Brain.BossPowder => "powdermonkey",
            Brain.BossTrapper => "wolf",
            Brain.BossBison => "bison",
            Brain.BossLady => "hound",
            Brain.BossGator => "gator",
            Brain.BossChief => "copper",
            Brain.BossSergeant => "trooper",
            _ => "pinkerton",
        };

        /// <summary>
        /// Phase 1 gives the first line and any other phase the second, so a third turn repeats the
        /// phase-two taunt.
        /// </summary>
        private static string Taunt(Enemy e) => e.def.brain switch
        {
            Brain.BossTutor => e.phase == 1 ? "Now you've gone and made me sore." : "That's my last two bits you're shooting at!",
            Brain.BossBandit => e.phase == 1 ? "You like fireworks, gringo?" : "¡Ya basta! Now you die slow.",
            Brain.BossMarshal => e.phase == 1 ? "Deputies! Earn your pay!" : "I am the law in Perdition. And the law is tired.",
            Brain.BossMiner => e.phase == 1 ? "This mountain's eaten better men than you." : "Then we both stay down here!",
            Brain.BossBear => e.phase == 1 ? "*a roar that shakes the pines*" : "*blood on its muzzle, it rears up*",
            Brain.BossRustler => e.phase == 1 ? "Open the gates, boys! Let 'em run!" : "Nobody takes what's mine.",
            Brain.BossColonel => e.phase == 1 ? "Somebody fetch the torches. And the dogs." : "This house stands, sir. This house stands!",
            Brain.BossMadame => e.phase == 1 ? "Here, babies! Supper is on the line!" : "The bayou keeps what it catches, cher.",
            Brain.BossGeneral => e.phase == 1 ? "Form a line! Present! FIRE!" : "Every gun in the fort! No quarter!",
            Brain.BossProphet => e.phase == 1 ? "The desert is a furnace, and you are the offering." : "I have seen your grave. It is shallow.",
            Brain.BossDentist => e.phase == 1 ? "Hold still. I am a professional." : "I never fold. Never.",
            Brain.BossPowder => e.phase == 1 ? "My husband died down here. So will you." : "Light them all!",
            Brain.BossTrapper => e.phase == 1 ? "Here, boys. Supper." : "I'll hang your hide on my wall.",
            Brain.BossBison => e.phase == 1 ? "*the ground begins to shake*" : "*it lowers its horns and bellows*",
            Brain.BossLady => e.phase == 1 ? "Somebody see this gentleman out. In pieces." : "You have tracked mud on my carpet, sir.",
            Brain.BossGator => e.phase == 1 ? "*the water around you starts to move*" : "*jaws wide, it lunges*",
            Brain.BossChief => e.phase == 1 ? "Every man on the street. Now!" : "There won't be a report on this one.",
            Brain.BossSergeant => e.phase == 1 ? "Range four hundred! Fire for effect!" : "I've got one belt left, and it's yours.",
            _ => e.phase == 1 ? "Do you know what this costs me per minute?" : "Everything has a price. Yours is a pine box.",
        };

        private void BeginPhase(Enemy e)
        {
            // The counter goes up before PhaseTitle and Taunt read it, so they show the phase
            // being entered.
            e.phase++;
            // This lasts 2.6 seconds, the same as the taunt text emitted below.
            e.transT = 2.6f;
            // The state and timer are reset so no attack in progress carries into the new phase.
            e.state = -1;
            e.t = 1f;
            // Movement, airtime and every status effect are cleared, so burn, poison or stun from
            // the old phase don't carry over.
            e.telegraph = false;
            e.vel = Vector2.zero;
            e.air = 0;
            e.burn = 0;
            e.burnStep = 0;
            e.poison = 0;
            e.stun = 0;
            // Only enemy bullets and bombs not thrown by the player are flagged dead, so the
            // player's own shots survive the turn.
            foreach (var b in bullets) if (b.enemy) b.dead = true;
            foreach (var b in bombs) if (b.byPlayer == false) b.dead = true;
            // Pending hazards are cleared as well, giving the player a clean arena for the
            // transition.
            falling.Clear();
            shocks.Clear();
            cannonShots.Clear();          // the General's hail stands down between phases
            e.hidden = false;
            // Voss exits early through VossPhase, skipping the generic title, taunt and arena
            // shift.
            if (e.def.brain == Brain.BossVoss) { VossPhase(e); return; }
            // The new phase number and its title go out with the BossPhase event.
            Emit(Ev.BossPhase, e.pos, default, e.phase, PhaseTitle(e), 0xFFFFFFFFu);
            Emit(Ev.Text, e.pos + Vector2.up * 3f, default, 2.6f, Taunt(e), 0xFFFF9070u);
            // FLOCK_RECIPE: the boss changes, not just the bullets -- once per boss, at its turn.
            if (e.phase == 1 && e.def.brain != Brain.BossTutor) ArenaShift(e);
        }
    }
}
