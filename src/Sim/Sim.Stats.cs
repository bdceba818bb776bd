/*
 * A single mutable bag of modifiers. Most float fields start at 1, so an untouched Stats scales
 * nothing. The exceptions are crit at 0.05, critMult at 2, rollBuffMul at 1.5 and luck, burn,
 * poison, twinChance, cuff and mirror at 0. All int counters start at 0 and every bool flag starts
 * false. Nothing in the class combines these values, so their effect depends entirely on the code
 * that reads them.
 */
namespace Rogue.Sim
{
    public class Stats
    {
        /// <summary>
        /// crit, critMult and rollBuffMul do not start at 1. Code that resets or stacks these
        /// fields has to preserve those defaults.
        /// </summary>
        public float dmg = 1f, rate = 1f, reload = 1f, speed = 1f, crit = 0.05f, bulletSpeed = 1f,
                     range = 1f, gold = 1f, price = 1f, enemyBulletSpeed = 1f, rollCd = 1f, rollTime = 1f,
                     critMult = 2f, knock = 1f, bossDmg = 1f, blastSize = 1f, dogBite = 1f, magMult = 1f,
                     blastDmg = 1f, rollBuffMul = 1.5f;
        /// <summary>
        /// The int counters default to 0, so they add nothing until something raises them.
        /// </summary>
        public int bonusHearts;
        public float luck;
        public int pierce, bounce, extraPellets;
        public float burn;
        /// <summary>
        /// Each flag is an independent switch that defaults to false. The class itself enforces no
        /// exclusivity between flags.
        /// </summary>
        public bool hazardImmune, homing, deputy, ranger, stranger, blackHat, bloodPoncho, wolfTooth, revealMap;
        public float poison, twinChance;
        public int bountyGold;
        public bool blastImmune, fireImmune, explosiveRounds, sweetWide, utilFaster, speedOnKill, goldArmor,
                    lastBullet, judgement, undertakerHat, devilHat, freeChest, mourning, compass, bearPelt,
                    trapperHat, brand, gator;
        public float cuff, mirror;
        public int floorArmor, floorKeys, floorDynamite;
        public bool rollShot, reloadCrit, closeWhiskey, clearHeal, execute, hurtSpeed, meleeDeflect, meleeBlast,
                    lunchPail, markFirst, dynaKills, farShot, rollTrap, critPierce, fullHpDmg, secretSense,
                    posseStun, saltSlow, frag, whet, steady, meleeReach, meleeReflect, meleeLeech, knuckles,
                    muleBells, chestNail, powder, rattleBoots, sleeve, coyotePelt, spurs, oldMap, veil, notice,
                    bowler, specialSense, poisonImmune, tinStar, peso, horseshoe, dice, compass2, sombrero, kepi,
                    derby, oilskin, lastPrayer, agent, panic, silver, aimAssist, rosary, wolf, rateOnKill, killRoll,
                    mirrorVolley, glove, tophat, killStack, vengeance, apron, marshal, railroadPlus, posse,
                    incendiary, chainBlast, frag2, glide, medal, hourglass, priceOnHead, devil, beastFriend,
                    fanHammer, ghosts, badge, golden75, heat, jimLuck, closeRound, calmHand, navvy, quietStep,
                    fullDraw;
    }
}
