/*
 * Deals the town's chores to townsfolk and then moves those townsfolk through them each frame; a
 * bullet test against enemy torsos sits alongside. DealChores builds chores from spots measured
 * off lots or fixed town coordinates. It drops any chore with a stop that is Nowhere, shuffles the
 * chores and both hand pools, pairs up to twelve chores with hands, and makes one Npc per pair.
 * UpdateChores reads the chores list and each chore's n that DealChores fills, so it does nothing
 * until a deal has run. A one-stop chore is worked in place, and a chore with several stops is
 * walked in a loop.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Rogue.Sim
{
    public partial class World
    {
        /// <summary>
        /// Rebuilds chores from scratch on every call. The Npcs it makes are appended to npcs, and
        /// nothing in this method removes the townsfolk of an earlier deal.
        /// </summary>
        void DealChores()
        {
            // Every spot is read off the lot it stands on, so a building that moves takes its
            // fixtures with it. While a building is not built yet the spot is Nowhere.
            Town.Lot Lt(string id) => Town.LotOf(id);
            bool Up(string id) => Town.IsBuilt(id);
            // At offsets from the lot's centre x and its feet row; for example, a lot at x 40 with
            // feet 20 gives At(id, 1.1, -0.7) = TownAt(41.1, 19.3).
            Vector2 At(string id, float gi, float gj) { var g = Lt(id); return Up(id) ? TownAt(g.x + gi, g.feet + gj) : Nowhere; }
            // West measures from the lot's west edge, x - hw, so a lot at x 40 with hw 3 puts
            // West(id, -0.7, ...) at x 36.3, just outside the wall.
            Vector2 West(string id, float gp, float ha) { var g = Lt(id); return Up(id) ? TownAt(g.x - g.hw + gp, g.feet + ha) : Nowhere; }
            // East measures from the east edge, x + hw.
            Vector2 East(string id, float hp, float hw) { var g = Lt(id); return Up(id) ? TownAt(g.x + g.hw + hp, g.feet + hw) : Nowhere; }
            float Road(float j) => Town.RoadX(j);
            // The Random is unseeded, so each deal can differ in which chores appear, who works
            // them and where each starts.
            chores.Clear();
            var shuffle = new System.Random();
            List<Chore> all = new List<Chore>();
            // dealing wraps the same list object as all, so anything added through either one
            // shows up in both.
            dealing = new ChoreList { all = all, world = this };

            // A coin flip decides whether the sweeper works outside the gunsmith or the doctor.
            var who = shuffle.Next(2) == 0 ? At("gunsmith", 1.1f, -0.7f) : At("doctor", -3.5f, -0.7f);
            var sweep = Add("sweep", "Sweep it at dawn, sweep it at noon. By supper the desert has moved back in.", who, default, 0.6f,
                who + new Vector2(2.6f, 0), default, 0.6f);
            // The broom stroke runs east and back.
            sweep.walkAct = true; sweep.speed = 0.55f;
            // load holds one flag per stop, all false here, and is copied to n.load each time the
            // walker sets off for that stop.
            sweep.load = new bool[2];
            // A positive sex sends a chore to the women's pool and a negative one to the men's; a
            // chore left at zero is only filled in the last pass.
            sweep.sex = +1;
            Add("carry", "Flour, nails, lamp oil, coffee. Hollis orders it, I carry it, and somehow he is the one who is tired.",
                West("store", -0.7f, -1.5f), Vector2.left, 1.5f,
                At("store", -1.5f, -0.8f), Vector2.up, 1.3f);
            var patrolA = Square;
            Add("water", "The horses drink more than the saloon does. Not by much.", patrolA + new Vector2(1, -0.8f), new Vector2(-1, 1), 2.8f,
                patrolA + new Vector2(-2.6f, -2.4f), Vector2.up, 1.6f);
            Add("hay", "A horse eats all day and thanks nobody. Reminds me of my brother-in-law.",
                West("stable", -0.6f, -1.5f), Vector2.right).sex = -1;

            var chop = Add("chop", "Winter is coming. It always is. Stand clear of the chips.",
                West("doctor", -3.3f, -1.4f), Vector2.right);
            chop.sex = -1; chop.setup = () => Cast(chop, "NW:logs12", "NW:axe46");
            Add("post", "The sheriff wants the new faces up before dark. Uglier every year, these fellows.",
                East("sheriff", 0.8f, -1.3f), Vector2.up).sex = -1;
            Add("window", "Clean glass lasts about one stagecoach in this town.",
                At("store", -2.7f, -0.5f), Vector2.up);
            Add("groom", "Hold still, you old sinner. Not you, mister. The horse.",
                At("saloon", 4.95f, -1.4f), Vector2.left);
            Add("rail", "Third time this month. One of those horses has learned to lean.", TownAt(103.3f, 22.6f), Vector2.right).sex = -1;
            var feed = Add("feed", "Come on, ladies. Supper. No, not you, mister.", TownAt(50.4f, 46.8f), default,
                1.5f, TownAt(54.6f, 46.9f), default, 1.5f);
            feed.walkAct = true; feed.speed = 0.6f;
            feed.load = new bool[2];
            feed.sex = 1;
            // Six lamps.
            {
                var H = Lt("bank").feet; var I = Lt("church").feet;
                var pts = new[] { TownAt(76, 8), TownAt(84, 8),
                    At("bank", -3.2f, -0.75f), At("bank", 2, -0.75f),
                    TownAt(Road(H - 1.6f) + 2.6f, H - 1.6f),
                    TownAt(Road(I - 3) + 2.2f, I - 3),
                    At("church", 2.7f, -1), At("church", -2.7f, -1),
                    TownAt(Road(I - 3) - 2.4f, I - 3),
                    TownAt(Road(10) - 2.6f, 10) };
                // A default face means the lamplighter does not turn on arrival, and a wait of 0
                // means the stop is walked through without working.
                var face = new[] { Vector2.left, Vector2.right, Vector2.right, Vector2.right,
                    default(Vector2), default(Vector2), Vector2.right, Vector2.left, default(Vector2), default(Vector2) };
                var wait = new[] { 2.4f, 2.4f, 2.4f, 2.4f, 0, 0, 2.4f, 2.4f, 0, 0 };
                // A spot that does not exist today is simply not a stop.
                var kp = new List<Vector2>(); var kf = new List<Vector2>(); var kw = new List<float>();
                // The three arrays stay index-aligned through the filter; if the bank is unbuilt,
                // its two stops drop out and eight remain.
                for (int z = 0; z < pts.Length; z++) if (!IsNowhere(pts[z])) { kp.Add(pts[z]); kf.Add(face[z]); kw.Add(wait[z]); }
                var chore = new Chore { id = "lamps", line = "Six lamps, one taper, and a ladder I never bring. Evening, stranger.",
                    speed = 1.5f, pts = kp.ToArray(), face = kf.ToArray(), wait = kw.ToArray(), sex = -1 };
                chore.load = new bool[chore.pts.Length];
                all.Add(chore);
            }
            {
                // Traced through, the dig spot lands at the doctor's x + 1.05, on row feet + tall
                // + 4.5.
                var H = Lt("doctor");
                // The dig site sits 1.2 above the doctor's roof line and left of its centre. It is
                // written with fixed TownAt coordinates, so it is never Nowhere.
                var cy = H.feet + H.tall + 1.2f;
                var cx = H.x - 8.2f;
                var chore = Add("dig", "Dug every hole in this yard. I keep one open on principle. Saves time.",
                    TownAt(cx + 9.25f, cy + 3.3f), Vector2.right);
                chore.sex = -1; chore.setup = () => Cast(chore, "NW:spade43", "NW:pick46", "NW:wheel12", "NW:wheel03", "TN1:ax18");
            }
            { var c = Add("shoe", "Hold her head, would you? No? Then stand back. She kicks left.", At("stable", 2, -1.3f), Vector2.right); c.sex = -1; }
            Add("fiddle", "Wanda won't have me inside since the piano player complained. Out here the horses don't mind.", At("saloon", 1.9f, -0.9f), Vector2.down);
            { var c = Add("laundry", "Hang it out clean, take it in brown. This town launders backwards.", TownAt(109.9f, 30.9f), Vector2.left, 2.4f, TownAt(112f, 30.1f), Vector2.up, 2.6f);
                c.sex = +1; c.speed = 1.1f;
                c.setup = () => { c.col = new[] { ChoreColor.KHAKI, ChoreColor.KHAKI, ChoreColor.KHAKI, ChoreColor.KHAKI, ChoreColor.KHAKI, ChoreColor.CREAM, ChoreColor.KHAKI, ChoreColor.KHAKI, ChoreColor.KHAKI, ChoreColor.KHAKI, ChoreColor.TEMPER, ChoreColor.TEMPER }; Cast(c); }; }
            { var c = Add("saw", "The Reverend wants a new step for the chapel. The old one went the way of the congregation.", At("church", 5.5f, -1.7f), Vector2.right); c.sex = -1;
                c.setup = () => Cast(c, "NW:saw49", "NW:axe47", "TN1:sidelogs", "TN1:stump"); }
            { var paintC = Add("paint", "Whitewash. Missus Finch wants the fence white. In this dust. I am paid by the coat, so God bless her.", TownAt(110.1f, 7.95f), Vector2.up);
                paintC.setup = () => Cast(paintC, "NW:brush54", "NW:croaker55", "TN1:stump"); }
            { var c = Add("hoe", "Beans. I planted beans. What came up, I couldn't tell you. I hoe it anyway.", TownAt(50.1f, 62.5f), Vector2.right);
                c.setup = () => { c.col = new[] { ChoreColor.TEMPER, ChoreColor.TEMPER, ChoreColor.DIRT }; Cast(c); }; }
            // The paper seller walks the foot lane up one side of the road and back down the other.
            var news = new Chore { id = "news", line = "Territorial Gazette! Three weeks old and still the newest thing in town! Five cents!",
                speed = 1.15f, walkAct = true, sex = -1,
                pts = new[] { Lane(12, 1), Lane(21, 1), Lane(31, 1), Lane(44, 1), Lane(44, -1), Lane(31, -1), Lane(21, -1), Lane(12, -1) },
                face = new Vector2[8],
                wait = new[] { 2.2f, 0, 2.2f, 2.2f, 0, 2.2f, 0, 2.2f } };
            // The paper seller carries nothing, so every load flag stays false.
            news.load = new bool[news.pts.Length];
            all.Add(news);
            var butter = Add("churn", "An hour of this for a pat of butter. The cow does less work than I do.", TownAt(110.3f, 54.4f), Vector2.down);
            butter.sex = 1; butter.setup = () => Cast(butter, "NW:churn57", "NW:stool51");
            {
                var c = Add("rug", "Twenty years of boots in this rug. I get about a year out a day.", TownAt(46.5f, 27f), Vector2.right);
                c.sex = 1; c.setup = () => Cast(c, "NW:pole55", "NW:comb53");
            }

            // A chore with any stop at an unbuilt lot is left out of this world.
            all.RemoveAll(c => System.Array.Exists(c.pts, IsNowhere));

            // Only the first entry, the sprite id, decides whether a hand glides.
            bool Glides(string[] hand) => hand[0] == "CH:TV25" || hand[0] == "CH:TV28";
            // Takes the last hand in the pool whose gliding matches whether the chore stands still,
            // or simply the last one if none does.
            string[] Take(List<string[]> pool, Chore chore)
            {
                // Starts from the last index so a pool with no match still yields a hand; an empty
                // pool would fail, which the counting at 146 prevents.
                int pick = pool.Count - 1;
                for (int q = pool.Count - 1; q >= 0; q--)
                    if (Glides(pool[q]) == (chore.pts.Length == 1)) { pick = q; break; }
                var taken = pool[pick];
                pool.RemoveAt(pick);
                return taken;
            }
            // side is +1 or -1, putting the point FootLane to one side of the road's x at row j.
            Vector2 Lane(float j, float side) => TownAt(Road(j) + side * FootLane, j);

            // Fisher–Yates shuffle, so every order is equally likely. Only the first count chores
            // get a hand, so this decides which chores run today.
            for (int q = all.Count - 1; q > 0; q--)
            {
                int w = shuffle.Next(q + 1);
                var tmp = all[q]; all[q] = all[w]; all[w] = tmp;
            }
            // Copied because Take removes from its pool, and Hands and HandsW must stay whole for
            // later deals.
            var men = new List<string[]>(Hands);
            var women = new List<string[]>(HandsW);
            for (int q = men.Count - 1; q > 0; q--)
            {
                int w = shuffle.Next(q + 1);
                var tmp = men[q]; men[q] = men[w]; men[w] = tmp;
            }
            for (int q = women.Count - 1; q > 0; q--)
            {
                int w = shuffle.Next(q + 1);
                var tmp = women[q]; women[q] = women[w]; women[w] = tmp;
            }
            // For example, 15 surviving chores and 7 men plus 4 women give 11 dealt chores.
            int count = Mathf.Min(12, all.Count, men.Count + women.Count);
            var picks = new string[count][];
            // Women first to the chores that stand still, then to the rest of theirs, then men to theirs.
            for (int q = 0; q < count; q++)
                if (all[q].sex > 0 && all[q].pts.Length == 1 && women.Count > 0) picks[q] = Take(women, all[q]);
            // Women's chores that move are filled only after the standing ones, so gliding women
            // go to standing work first.
            for (int q = 0; q < count; q++)
                if (picks[q] == null && all[q].sex > 0 && women.Count > 0) picks[q] = Take(women, all[q]);
            for (int q = 0; q < count; q++)
                if (picks[q] == null && all[q].sex < 0 && men.Count > 0) picks[q] = Take(men, all[q]);
            for (int q = 0; q < count; q++)
            {
                if (picks[q] != null) continue;
                // A man is taken when no women remain, when the chore moves and every woman left
                // glides, or by a draw weighted by pool sizes. Since count never exceeds the hands
                // available and each filled slot uses one, the chosen pool is never empty here.
                bool man = men.Count > 0 && (women.Count == 0
                    || all[q].pts.Length > 1 && women.TrueForAll(Glides)
                    || shuffle.Next(men.Count + women.Count) < men.Count);
                picks[q] = man ? Take(men, all[q]) : Take(women, all[q]);
            }
            for (int q = 0; q < count; q++)
            {
                var c = all[q];
                var hand = picks[q];
                // setup runs only for chores that were dealt, after their hand is chosen.
                c.setup?.Invoke();
                // The start stop is random, so walkers begin spread along their loops.
                c.at = shuffle.Next(c.pts.Length);
                var npc = new Npc
                {
                    id = NewId(), kind = Interact.Chat, pos = c.pts[c.at], to = c.pts[c.at], r = 0.5f,
                    sprite = hand[0], name = hand[1], talk = c.line, chore = c.id, roam = c.pts.Length > 1,
                    face = c.face[c.at] == default ? Vector2.down : c.face[c.at], act = c.pts.Length == 1
                };
                npcs.Add(npc);
                c.n = npc;
                // A standing worker first toggles after 4 to 8 whole seconds, while a walker's
                // clock is its start stop's wait.
                c.left = c.pts.Length == 1 ? 4 + shuffle.Next(5) : c.wait[c.at];
                chores.Add(c);
            }
        }

        /// <summary>
        /// Runs once per frame over the dealt chores, driving each Npc by its speed, face, act and
        /// to.
        /// </summary>
        void UpdateChores(float dt)
        {
            foreach (var c in chores)
            {
                var n = c.n;
                // A paused Npc stands idle and turns toward the player until waitT runs out,
                // skipping its chore entirely.
                if (n.waitT > 0f)
                {
                    n.waitT -= dt;
                    n.speed = 0f; n.act = false;
                    var d = player.pos - n.pos;
                    if (d.sqrMagnitude > 0.01f) n.face = d.normalized;
                    continue;
                }
                if (c.pts.Length == 1)
                {
                    n.speed = 0f; n.face = c.face[0];
                    c.left -= dt;
                    // Working spells last 6 to 11 seconds and rests 1.8 to 3.2 seconds.
                    if (c.left <= 0) { n.act = !n.act; c.left = n.act ? rng.Range(6f, 11f) : rng.Range(1.8f, 3.2f); }
                    continue;
                }
                var dd = n.to - n.pos;
                // Arrival means within 0.1 of the target, since 0.01 is the squared distance.
                if (dd.sqrMagnitude < 0.01f)
                {
                    n.speed = 0f; if (c.face[c.at] != default) n.face = c.face[c.at];
                    // The worker acts only while the stop's wait is still running, and never at a
                    // stop whose wait is 0.
                    n.act = c.left > 0 && c.wait[c.at] > 0;
                    c.left -= dt;
                    if (c.left <= 0)
                    {
                        // Stops loop back to the first after the last; with two stops, the walker
                        // goes 0, 1, 0, 1 and so on.
                        c.at = (c.at + 1) % c.pts.Length;
                        n.to = c.pts[c.at]; n.load = c.load[c.at];
                        c.left = c.wait[c.at];
                        // uses counts completed circuits, rising each time the walker sets off for
                        // stop 0.
                        if (c.at == 0) n.uses++;
                    }
                }
                else
                {
                    n.face = dd.normalized; n.act = c.walkAct;
                    // The walker halts rather than steering round when InTheWay reports the player
                    // in its path.
                    n.speed = InTheWay(n, player.pos) ? 0f : c.speed;
                }
            }
        }

        // Only live, visible enemies stop a bullet.
        public static Vector2 Torso(Ent e, float scale = 1f) => e.pos + Vector2.up * (0.45f * scale);
        /// <summary>
        /// Enemies already in the bullet's hit set are skipped. With c.r 0.4 and b.r 0.1, a bullet
        /// closer than 0.62 to the torso point counts as blocked.
        /// </summary>
        bool BodyInTheWay(Bullet b)
        {
            foreach (var c in enemies)
            {
                if (c.dead || c.spawnT > 0f || c.hidden) continue;
                if (b.hit != null && b.hit.Contains(c)) continue; // passed straight through already
                if ((b.pos - Torso(c, c.def.scale)).magnitude < c.r + b.r + 0.12f) return true;
            }
            return false;
        }
    }
}
