using System.Collections.Generic;
using UnityEngine;

namespace Rogue.Sim
{
    public partial class World
    {
        /// <summary>
        /// The colours a chore's cloth and soil are laid out in.
        /// </summary>
        enum ChoreColor { KHAKI, CREAM, TEMPER, DIRT }

        /// <summary>
        /// The list DealChores is filling. Add appends to it and Cast places props through it.
        /// </summary>
        ChoreList dealing;

        Chore Add(string id, string line, Vector2 at, Vector2 face) => dealing.Stay(id, line, at, face);

        Chore Add(string id, string line, Vector2 a, Vector2 faceA, float waitA, Vector2 b, Vector2 faceB, float waitB)
            => dealing.Walk(id, line, a, faceA, waitA, b, faceB, waitB);

        /// <summary>
        /// Sets out the props a dealt chore works at, beside its first stop. The parts name the
        /// sprites the chore's art is cut from; which props stand there follows from the chore.
        /// </summary>
        void Cast(Chore c, params string[] parts)
        {
            switch (c.id)
            {
                case "chop": new StumpJob { c = c, list = dealing }.Place(); break;
                case "dig": new GraveJob { c = c, list = dealing }.Place(); break;
                case "saw": new SawJob { c = c, list = dealing }.Place(); break;
                case "paint": new PaintJob { c = c, list = dealing }.Place(); break;
                case "hoe": new GardenJob { c = c, list = dealing }.Place(); break;
                case "churn": new ChurnJob { c = c, list = dealing }.Place(); break;
                case "rug": new RugJob { c = c, list = dealing }.Place(); break;
                case "laundry": dealing.Laundry(); break;
            }
        }

        /// <summary>
        /// Like Furn, but whether it stops movement and whether it stops shots are set apart.
        /// </summary>
        Prop Fixture(string art, Vector2 at, float hx, float hy, bool block, bool shots, int variant)
        {
            var p = Furn(art, at, hx, hy, block, variant);
            p.blocksShots = shots;
            return p;
        }

        /// <summary>
        /// Makes r the current room, so Indoor tells of the room being furnished.
        /// </summary>
        void IndoorSwap(Room r) => curRoom = r.id;

        /// <summary>
        /// What an encounter's keeper lives under out of doors: one of two for the floor's
        /// country, picked by the room's variant i.
        /// </summary>
        string Shelter(int i)
        {
            switch (Biome.biome)
            {
                case Rogue.Sim.Biome.Forest: return i == 0 ? "cabin" : "tent";
                case Rogue.Sim.Biome.Plantation: return i == 0 ? "cabin" : "shack";
                case Rogue.Sim.Biome.Fort: return i == 0 ? "tentarmy" : "tent";
                case Rogue.Sim.Biome.Town: case Rogue.Sim.Biome.City:
                case Rogue.Sim.Biome.Mine: case Rogue.Sim.Biome.Bayou: return i == 0 ? "shack" : "leanto";
                default: return i == 0 ? "tent" : "leanto";
            }
        }

        /// <summary>
        /// Puts up the shelter what at the first of the spots (offsets from c) where it fits and
        /// keeps the room's ways clear. False when it fits at none of them.
        /// </summary>
        bool Dwell(Room r, Vector2 c, string what, params Vector2[] pts)
        {
            foreach (var o in pts)
                if (TryProp(r, what, c + o, 1.4f)) return true;
            return false;
        }

        void StartWeapon(Rarity r) => new Gifts { world = this, p = player }.RareWeapon(r);

        void StartItem(Rarity r) => new Gifts { world = this, p = player }.RareRelic(r);

        bool StarterUtility(UtilityDef u) => new Gifts { world = this, p = player }.Offered(u);

        int LoadoutChoice(HeroDef hero, int[] loadout, int slot)
        {
            var a = new LoadoutScope { hero = hero, loadout = loadout };
            return PickedOption(slot, ref a);
        }

        /// <summary>
        /// Stands a horse at the stable, taking the next of the town's coats.
        /// </summary>
        void StableHorse(float x, float y, float look, List<string> coats, ref int coat)
            => TownHorse(new Vector2(x, y), look, coats, ref coat);

        void TownHorse(Vector2 at, float look, List<string> coats, ref int coat)
        {
            var h = new Herd { world = this, coats = coats, coat = coat };
            h.HorseAt(at, look);
            coat = h.coat;
        }
    }
}
