/*
 * Rates a weapon's stats from one to five dots by ranking each stat against every weapon in
 * Content.Weapons, and lists its mechanics as bullet lines. The first Level call fills a shared
 * table of raw values per stat. Cells and Lines ask Level for the same keys in the same direction,
 * returning label pairs or rich-text dot rows from Dots. Melee weapons are scored only on damage
 * and fire rate. Effects reads only the weapon's flags and does not use the table.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Rogue.Sim
{
    // This file is a view of the same live tables (Content.Weapons) in prose.
    // It cannot drift from the game because it reads the game.
    public static class Gauge
    {
        /// <summary>
        /// Font size used by the one-argument Dots; because it is public and static, a change
        /// affects every later call.
        /// </summary>
        public static int DotSize = 34;
        const string On = "#FFD27A", Off = "#5E4838";

        /// <summary>
        /// Null until the first Level call, then reused by every later call, since nothing here
        /// resets it.
        /// </summary>
        static Dictionary<string, List<float>> table;

        // Values that are equal share a level, so the scale has meaning.
        static void Build()
        {
            table = new Dictionary<string, List<float>>();
            // All six keys are created up front, so Level can index any of them even if no ranged
            // weapon adds a value.
            foreach (var k in new[] { "dmg", "rate", "mag", "reload", "spread", "ammo" }) table[k] = new List<float>();
            foreach (var d in Content.Weapons)
            {
                table["dmg"].Add(d.Punch);
                // Stored as the inverse of interval so a shorter interval ranks higher; an
                // interval of 0.5 gives 2.
                table["rate"].Add(1f / d.interval);
                // Hand-to-hand weapons skip these stats, so magazine, reload, accuracy and ammo
                // are ranked among ranged weapons alone.
                if (!d.HandToHand)
                {
                    table["mag"].Add(d.mag);
                    table["reload"].Add(d.reload);
                    table["spread"].Add(d.spread);
                    // A negative maxAmmo is entered as 9999, so it ranks above any smaller finite
                    // count.
                    table["ammo"].Add(d.maxAmmo < 0 ? 9999 : d.maxAmmo);
                }
            }
        }

        /// <summary>
        /// Counts stored values that are worse than v by more than 1e-4, so equal values share a
        /// level. With lowerIsBetter, larger values count as worse, as for reload and spread. A key
        /// that Build did not create throws from the dictionary lookup.
        /// </summary>
        public static int Level(string key, float v, bool lowerIsBetter = false)
        {
            if (table == null) Build();
            var vals = table[key];
            int below = 0;
            foreach (var x in vals)
                if (lowerIsBetter ? x > v + 1e-4f : x < v - 1e-4f) below++;
            // With 10 values and 7 worse, the result is 1 + 35/10 = 4 in integer division. Beating
            // all 10 gives 6, which is clamped to 5. An empty list divides by 1 and gives 1. A
            // forge above 1 can push damage past every stored value.
            return Mathf.Clamp(1 + below * 5 / Mathf.Max(1, vals.Count), 1, 5);
        }

        /// <summary>
        /// Returns the same levels as Lines as (label, level) pairs; forge scales damage before
        /// ranking, and 1 leaves it as stored.
        /// </summary>
        public static List<KeyValuePair<string, int>> Cells(WeaponDef d, float forge = 1f)
        {
            var list = new List<KeyValuePair<string, int>>
            {
                new KeyValuePair<string, int>("Damage", Level("dmg", d.Punch * forge)),
                new KeyValuePair<string, int>("Fire rate", Level("rate", 1f / d.interval)),
            };
            if (d.HandToHand) return list;
            list.Add(new KeyValuePair<string, int>("Magazine", Level("mag", d.mag)));
            list.Add(new KeyValuePair<string, int>("Reload speed", Level("reload", d.reload, true)));
            list.Add(new KeyValuePair<string, int>("Accuracy", Level("spread", d.spread, true)));
            // Unlimited ammo gets the full five dots without any ranking.
            list.Add(new KeyValuePair<string, int>("Ammo", d.maxAmmo < 0 ? 5 : Level("ammo", d.maxAmmo)));
            return list;
        }

        /// <summary>
        /// Always draws five dots: n clamped to 0..5 is lit and the rest are dim, so n = 3 gives
        /// three lit and two dim, and n = 7 gives five lit.
        /// </summary>
        public static string Dots(int n, int size) =>
            $"<size={size}><color={On}>{new string('•', Mathf.Clamp(n, 0, 5))}</color>" +
            $"<color={Off}>{new string('•', 5 - Mathf.Clamp(n, 0, 5))}</color></size>";

        public static string Dots(int n) =>
            $"<size={DotSize}><color={On}>{new string('•', Mathf.Clamp(n, 0, 5))}</color>" +
            $"<color={Off}>{new string('•', 5 - Mathf.Clamp(n, 0, 5))}</color></size>";

        /// <summary>
        /// Puts two stats on each row, joined by six spaces, with rows split by newlines; melee
        /// weapons get one row of damage and fire rate.
        /// </summary>
        public static string Lines(WeaponDef d, float forge = 1f)
        {
            string dmg = "Damage " + Dots(Level("dmg", d.Punch * forge));
            string rate = "Fire rate " + Dots(Level("rate", 1f / d.interval));
            if (d.HandToHand) return dmg + "      " + rate;
            string mag = "Magazine " + Dots(Level("mag", d.mag));
            string reload = "Reload speed " + Dots(Level("reload", d.reload, true));
            string acc = "Accuracy " + Dots(Level("spread", d.spread, true));
            string ammo = "Ammo " + Dots(d.maxAmmo < 0 ? 5 : Level("ammo", d.maxAmmo));
            return dmg + "      " + rate + "\n" + mag + "      " + reload + "\n" + acc + "      " + ammo;
        }

        // Plain prose for the mechanics, each one on its own line with space
        // around it.
        public static string Effects(WeaponDef d)
        {
            // Each set flag appends one line in the fixed order below, then the weapon's special
            // adds its own lines before the list is joined.
            var l = new List<string>();
            if (d.HandToHand) l.Add("Melee: no reload");
            if (d.pellets > 1) l.Add($"Fires {d.pellets} pellets");
            if (d.auto) l.Add("Automatic: hold to fire");
            if (d.hold == HoldMode.Draw) l.Add("Hold to charge, tap for a quick shot");
            if (d.hold == HoldMode.Must) l.Add("Fires only when fully charged");
            if (d.hold == HoldMode.Throw) l.Add("Hold to throw");
            if (d.hold == HoldMode.Both) l.Add("Hold to fire everything at once");
            if (d.shortReload) l.Add("Short reload");
            if (d.thrust && !d.lineFirst) l.Add("Stabs in a straight line");
            if (d.lineFirst) l.Add("Hits the first enemy in line");
            if (d.firstCrit) l.Add("First shot of each cylinder is a critical hit");
            if (d.closePunch) l.Add("More damage up close");
            if (d.farGrow) l.Add("More damage at long range");
            if (d.aimLine) l.Add("Shows its line of fire");
            if (d.lightning) l.Add("Lightning jumps to every enemy in the room");
            if (d.slowPoison > 0) l.Add("Poison slows by 60%");
            if (d.poisonHop > 0) l.Add("Poison spreads to 2 nearby enemies");
            if (d.burnsHit) l.Add("Sets enemies on fire");
            if (d.drag) l.Add("Drags enemies along the swing");
            if (d.trip > 0) l.Add("Trips enemies for 2s");
            if (d.sticks) l.Add("Sticks where it lands");
            if (d.selfKick > 0) l.Add("Kicks you back too");
            if (d.bothBarrels) l.Add("Fires both barrels at once");
            // A value of 99 or more reads as piercing every enemy; 1 uses the singular, and 3
            // reads "Pierces 3 enemies".
            if (d.pierce > 0) l.Add(d.pierce >= 99 ? "Pierces every enemy" : d.pierce == 1 ? "Pierces 1 enemy" : $"Pierces {d.pierce} enemies");
            if (d.bounce > 0) l.Add("Bounces off walls");
            if (d.poisons) l.Add("Poisons enemies");
            if (d.stunOnHit > 0 || d.meleeStun > 0) l.Add("Stuns enemies");
            // critBonus is a fraction, so 0.15 becomes +15%.
            if (d.critBonus > 0) l.Add($"+{Mathf.RoundToInt(d.critBonus * 100)}% critical chance");
            if (d.knock >= 2f) l.Add("Strong knockback");
            if (d.maxAmmo < 0 && !d.HandToHand) l.Add("Never runs out of ammo");
            if (d.parallel) l.Add("Fires two bullets side by side");
            if (d.randomVolley) l.Add("Fires 1 to 4 bullets per shot");
            if (d.bell) l.Add("Every 3rd hit on an enemy throws it far back");
            if (d.poisonJump) l.Add("Poison jumps to a nearby enemy on a kill");
            if (d.throughWalls) l.Add("Goes through walls and cover");
            if (d.groundFire) l.Add(d.pellets == 1 ? "Leaves a line of fire" : "Sets the ground on fire");
            if (d.pin) l.Add("Pins enemies to walls");
            if (d.homeAfterBounce) l.Add("More damage after a bounce, and homes in");
            if (d.id == "dynabow") l.Add("A full draw explodes");
            if (d.executeLow) l.Add("Kills enemies below 25% health");
            switch (d.special)
            {
                case Rogue.Sim.WeaponSpecial.Gatling: l.Add("Fires faster the longer you hold"); break;
                case Rogue.Sim.WeaponSpecial.Widowmaker: l.Add("First and last bullet: x3 damage, jumps to 3 enemies"); break;
                case Rogue.Sim.WeaponSpecial.DeadMansHand: l.Add("Every 5th shot is an exploding poker hand"); break;
                case Rogue.Sim.WeaponSpecial.Undertaker: l.Add("Goes through walls and cover"); l.Add("Kills leave a tombstone you can use as cover"); break;
                case Rogue.Sim.WeaponSpecial.Preacher: l.Add("Kills explode"); break;
                case Rogue.Sim.WeaponSpecial.LeMat: l.Add("Every 5th shot is a shotgun blast"); break;
                case Rogue.Sim.WeaponSpecial.Explosive: l.Add("Explodes on impact"); break;
                case Rogue.Sim.WeaponSpecial.Dragon: l.Add("Sets enemies on fire"); break;
                case Rogue.Sim.WeaponSpecial.LadyLuck: l.Add("Each shot rolls a die for its damage"); break;
                case Rogue.Sim.WeaponSpecial.Mule: l.Add("Throws enemies into walls and stuns them"); break;
                case Rogue.Sim.WeaponSpecial.Spike: l.Add("Pierces everything and pins enemies"); break;
                case Rogue.Sim.WeaponSpecial.Twins: l.Add("Alternates poison and fire"); break;
                case Rogue.Sim.WeaponSpecial.Boomerang: l.Add("Returns to your hand"); break;
                case Rogue.Sim.WeaponSpecial.Sabre: l.Add("Blocks enemy bullets"); break;
                case Rogue.Sim.WeaponSpecial.Hook: l.Add("Pulls enemies to you"); break;
                case Rogue.Sim.WeaponSpecial.Cannon: l.Add("Explodes on impact"); break;
                case Rogue.Sim.WeaponSpecial.Harpoon: l.Add("Pulls the enemy back to you"); break;
                case Rogue.Sim.WeaponSpecial.Melee: l.Add("Blocks enemy bullets"); break;
                case Rogue.Sim.WeaponSpecial.Ramp: l.Add("Each shot is faster than the last"); break;
                case Rogue.Sim.WeaponSpecial.TrapShot: l.Add("Places a bear trap in front of you"); break;
            }
            // A line break and a space around each one.
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < l.Count; i++)
            {
                // Puts a spacer line holding a size-9 space between items, not before the first
                // one.
                if (i > 0) sb.Append("\n<size=9> </size>\n");
                sb.Append("- ").Append(l[i]);
            }
            // Adds a trailing spacer only when something was listed; a weapon with no effects
            // returns an empty string.
            if (l.Count > 0) sb.Append("\n<size=12> </size>\n");
            return sb.ToString();
        }
    }
}
