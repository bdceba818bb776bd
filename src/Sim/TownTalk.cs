/*
 * Decides which townsfolk and hired hands speak when the player comes back from a ride, and
 * supplies what each says, along with the board's lines about bounty bosses. RunOver must run
 * first. It stores the outcome in LastRun and fills Remarks, the static state the other methods
 * read. LinesOf turns a speaker and LastRun into that speaker's lines, and Remark consumes a
 * queued speaker, so each one talks at most once per ride. OnMissed reads LastRun but not the
 * queue, and OnBounty reads neither; they give the text for a poster whose boss survived and for a
 * boss's entry on the board.
 */
using System;
using System.Collections.Generic;

namespace Rogue.Sim
{
    /// <summary>
    /// All state is static, so the whole program shares one outcome and one queue of speakers, and
    /// a later RunOver replaces both.
    /// </summary>
    public static class TownTalk
    {
        /// <summary>What happened on the last ride: "won", "lost" or "quit". Set by RunOver.</summary>
        public static string LastRun = "";

        /// <summary>Who has something to say right now. Built by RunOver.</summary>
        public static readonly HashSet<string> Remarks = new HashSet<string>();

        /// <summary>What the board says about each open bounty: boss id to the line.</summary>
        static readonly Dictionary<string, string> Bounty = new Dictionary<string, string>
        {
            { "boss_bandit",   "Good. He keeps to the Muerto Desert, the first stop on the trail. He's all noise and cheap lead; the easiest money on my board. Cheap lead still kills, though." },
            { "boss_prophet",  "The Prophet preaches in the Muerto Desert, first stop on the trail. He's not much of a shot. It's the fire he brings along you want to mind." },

            { "boss_marshal",  "Thorne wears a badge in Perdition, New Mexico, second stop on the trail. He shoots straight and he's never once been sorry. Don't stand still for him." },
            { "boss_dentist",  "Doc Hargrove keeps a table in Perdition, New Mexico, second stop on the trail. He cheats at cards and he cheats with a gun. Watch his hands, both of them." },
            { "boss_miner",    "Silas Crowe holds the Lucky Strike Mine, second stop on the trail. It's dark down there and he knows every hole in it. You don't. That's the whole trouble." },
            { "boss_powder",   "Mother Lode is down the Lucky Strike Mine, second stop on the trail. She buried four husbands and blew up two of them. Keep moving, and don't trust the kegs." },

            { "boss_bear",     "Old Scratch dens in the Bitterroot Woods, third stop on the trail. He's no man, so don't expect manners. I've sent three riders after him. I have two of their hats." },
            { "boss_trapper",  "Jeremiah Stone traps the Bitterroot Woods, third stop on the trail. By the time you see him you've already stepped in something. He's a hard one. Look at the ground." },
            { "boss_rustler",  "Hollister hides his cattle in Diablo Canyon, third stop on the trail. He's got the high ground, the herd, and a hundred places to shoot you from. A hard ride." },
            { "boss_bison",    "Thunderhoof walks Diablo Canyon, third stop on the trail. Two thousand pounds and it does not like you. Bullets make it angry. Keep a rock between the two of you." },

            { "boss_colonel",  "The Colonel receives at Magnolia Hall, fourth stop on the trail. He still has his soldiers and he still thinks there's a war on. Dangerous man. Go well fed and well armed." },
            { "boss_lady",     "Miss Eudora keeps house at Magnolia Hall, fourth stop on the trail. Finest manners in the territory, right up until she kills you. Don't accept the tea." },
            { "boss_madame",   "Madame Lenoir rules Bayou Noir, fourth stop on the trail. Good riders go in there after her and the water keeps them. If you're not ready, pick another poster." },
            { "boss_gator",    "Old Ironjaw lies up in Bayou Noir, fourth stop on the trail. Eighteen feet, most of it mouth. He's patient. Anything in that water that looks like a log isn't." },

            { "boss_baron",    "Vandermeer owns the St. Louis Rail Yards, the last stop on the trail. He owns the judge too, and most of the guns between here and there. It's the worst ride I can offer you." },
            { "boss_chief",    "Rourke runs the police at the St. Louis Rail Yards, the last stop on the trail. A whole department and not one honest man in it. Few get that far. Fewer ride home." },
            { "boss_general",  "General Stroud sits in Fort Defiance, the last stop on the trail. Two hundred rifles and he has never lost. I'd tell you not to go, but you'd go anyway." },
            { "boss_sergeant", "Kowalski drills his men at Fort Defiance, the last stop on the trail. They call him Iron because lead goes flat on him. Make out a will; Reverend Hale has the paper." },
        };

        /// <summary>Three sets of lines per speaker: after a loss (Lines[0]), after a win (Lines[1])
        /// and after a quit (Lines[2]). LastRun picks the set.</summary>
        static readonly Dictionary<string, string[][]> Lines = new Dictionary<string, string[][]>
        {
            { "saloon",     new[] { new[] { "You look like something my cat buried. First one's on me. The second one you pay for.",
                                            "Word came in before you did: they left you in the dirt out there. Sit. The dirt will still be there tomorrow." },
                                    new[] { "The whole trail, start to finish. I had two dollars against you. Best money I ever lost.",
                                            "They're singing about you at the back table. Badly. I'd take it as a compliment." },
                                    new[] { "Turned around halfway, did you? My third husband did that. He lived longest." } } },
            { "gunsmith",   new[] { new[] { "I can fix the gun. I can't fix whatever made you stand where you stood.",
                                            "There's blood in the action. Yours, by the look of you. Clean it before it rusts." },
                                    new[] { "Five bounties and the barrel's still straight. I'll be putting that on the sign.",
                                            "Came back with the gun and all ten fingers. You have no idea how rare that is." },
                                    new[] { "You rode home with bullets left. I respect that. Bullets cost money." } } },
            { "store",      new[] { new[] { "They sent your hat back. I was about to put it in the window.",
                                            "You died owing nobody in here. I noticed. I appreciate it." },
                                    new[] { "Barnaby wrote: says you cleaned out the whole trail. He sounded almost fond of you.",
                                            "The frontier's quiet. Terrible for the ammunition trade. Well done, all the same." },
                                    new[] { "Back early? I keep a shelf for people who change their minds. It's a long shelf." } } },
            { "doctor",     new[] { new[] { "I counted the holes while you were out. I stopped at six. It was becoming discouraging.",
                                            "You were dead on that table for the length of a hymn. Don't make a habit of it." },
                                    new[] { "The whole trail, and nothing I need to sew. I hardly know what to do with my hands.",
                                            "Remarkable. Medically, you should be at least two dead men." },
                                    new[] { "Turning back is the most sensible thing a patient of mine has done all year." } } },
            { "bank",       new[] { new[] { "We had begun to close your account. A formality. Do sit down, you're dripping.",
                                            "Your last ride was a poor investment. I say that with sympathy, and with figures." },
                                    new[] { "The railroad's stock fell eleven points on news of you. I was holding none. Splendid work.",
                                            "A rider who finishes the trail is what we call a good risk. I've never had to use the term before." },
                                    new[] { "Cut your losses, did you? You'd have made a decent banker." } } },
            { "sheriff",    new[] { new[] { "Heard how it ended. Happens to better shots than you. Happens to worse ones just once.",
                                            "I had the poster half written. Yours. Glad to waste the paper." },
                                    new[] { "The whole trail. I've been sheriff twenty years and I never got to say that to anyone. Good work.",
                                            "Quiet week. I caught myself whistling. That's your doing." },
                                    new[] { "No shame in riding home. The men on that board will wait. They're not going anywhere honest." } } },
            { "church",     new[] { new[] { "I had the words ready for you. Good ones. I'll keep them dry for next time.",
                                            "The row by the fence is still empty. You came close to filling it." },
                                    new[] { "You went through all of them and came home. I'd call it grace. Reed calls it bookkeeping.",
                                            "Five fewer wicked men, and I had to bury none of my own. I rang the bell for you." },
                                    new[] { "A man who turns back has something to come back to. Think on what it is." } } },
            { "stable",     new[] { new[] { "Your horse came home two hours before you did. She looked embarrassed.",
                                            "I keep your stall swept, even when they tell me not to bother." },
                                    new[] { "All the way there and all the way back on one set of shoes. Horse and rider both.",
                                            "She's eating like she knows she's famous. Maybe somebody told her." },
                                    new[] { "Short ride. The horse thanks you, even if nobody else does." } } },

            // The hired hands only speak after a loss or a win; they have nothing for a quit.
            { "hero:poncho", new[] { new[] { "You fell hard out there. I know. I've fallen on that same spot." },
                                     new[] { "You finished it? All of it? Then you're buying, amigo." }, new string[0] } },
            { "hero:jim",    new[] { new[] { "Bad hand. It happens. The trick is not betting your liver on it." },
                                     new[] { "I ran the odds on you three times. Every time you were dead. I like being wrong." }, new string[0] } },
            { "hero:sadie",  new[] { new[] { "They put you down. You got up. That's the only part that counts." },
                                     new[] { "So it can be done. Henry always said so. Thank you for proving it." }, new string[0] } },
            { "hero:doc",    new[] { new[] { "You have the pallor of a man who lost an argument with a shotgun." },
                                     new[] { "Alive, victorious and upright. I'd toast you, but I started at noon." }, new string[0] } },
            { "hero:burt",   new[] { new[] { "Who did it? Point. I'll bring the hammer." },
                                     new[] { "You beat everybody? EVERYBODY? Wanda! The good chairs!" }, new string[0] } },
            { "hero:crane",  new[] { new[] { "Lost one, did you. Write down what you did wrong. I have nineteen years of notebooks." },
                                     new[] { "The whole board. I may have to find honest work." }, new string[0] } },
            { "hero:mike",   new[] { new[] { "Next time, more dynamite. I say that every time. I'm right every time." },
                                     new[] { "And you did it without blowing up the town? Show-off." }, new string[0] } },
            { "hero:tracker",new[] { new[] { "Your trail ended, and then it did not. I was glad to see the second part." },
                                     new[] { "I read your tracks all the way to the end. You walked lighter coming home." }, new string[0] } },
        };

        /// <summary>Records how the ride ended and picks who has something to say about it: each
        /// speaker with lines for this outcome has a fair chance, and at least three get a turn.</summary>
        public static void RunOver(string how, System.Random r)
        {
            // LastRun is set before the speakers are gathered because LinesOf reads it. Any value
            // other than "won", "lost" or "quit" leaves every speaker without lines, so Remarks
            // ends up empty.
            LastRun = how;
            // Removes anyone still queued from the previous ride, whether or not they spoke.
            Remarks.Clear();
            var speakers = new List<string>();
            // Only speakers with lines for this outcome qualify. After a win or a loss that is all
            // sixteen. After a quit it is only the eight townsfolk, because the hired hands have
            // empty sets for a quit.
            foreach (string who in Lines.Keys) if (LinesOf(who).Length != 0) speakers.Add(who);
            // Each qualifying speaker gets its own 42 percent draw, so about 6.7 of the 16 are
            // expected after a loss. The loop that follows adds random picks until the set holds
            // three. A pick that is already present leaves the HashSet count unchanged, so it is
            // simply drawn again. The loop's second condition stops when fewer than three speakers
            // qualify; without it, the loop would never end.
            foreach (string who in speakers) if (r.NextDouble() < 0.42) Remarks.Add(who);
            while (Remarks.Count < 3 && speakers.Count > Remarks.Count) Remarks.Add(speakers[r.Next(speakers.Count)]);
        }

        /// <summary>
        /// Returns a speaker's lines for the outcome in LastRun. It returns an empty array when the
        /// speaker is unknown or when LastRun holds anything else, including the empty string it
        /// starts with before any ride ends.
        /// </summary>
        static string[] LinesOf(string who)
        {
            string[][] sets;
            // An unknown speaker gets a fresh empty array rather than null, so callers can check
            // Length without testing for null.
            if (!Lines.TryGetValue(who, out sets)) return new string[0];
            switch (LastRun)
            {
                case "won":  return sets[1];
                // A hired hand asked about a quit gets its empty third set, which is why RunOver
                // leaves the hired hands out after a quit.
                case "quit": return sets[2];
                case "lost": return sets[0];
                default:     return new string[0];
            }
        }

        /// <summary>The line this speaker has for the last ride, once; null if there is none.</summary>
        public static string Remark(string who)
        {
            // Remove both checks the queue and consumes the entry. A second call for the same
            // speaker therefore returns null until RunOver queues them again.
            if (!Remarks.Remove(who)) return null;
            string[] said = LinesOf(who);
            // The line chosen depends on the "runs" stat from Content, taken modulo the number of
            // lines. With a town speaker's two lines after a loss, a stat of 5 picks index 1 and a
            // stat of 6 picks index 0. A speaker with a single line always says it. Nothing
            // records which line was spoken.
            return said.Length != 0 ? said[Content.Stat("runs") % said.Length] : null;
        }

        /// <summary>What the board says when the poster's boss was left standing.</summary>
        public static string OnMissed(string boss)
        {
            // Falls back to "That one" when Content returns no definition for the id.
            EnemyDef def = Content.Enemy(boss);
            string name = def != null ? def.name : "That one";
            if (LastRun == "won")
                return "You rode the whole trail and never went near " + name + ". The poster's still yours, and the county's still waiting. Keep it, or pick another; but pick.";
            if (LastRun == "quit")
                return "You turned back, and " + name + " is still out there. A poster isn't a souvenir. Finish it, or put it back and take one you mean to.";
            // Reached after a loss and for any other LastRun, including the empty string before
            // the first ride ends.
            return "You took that poster, and " + name + " is still out there. It stays yours till it's done. If it's more than you can carry, there are others on the board.";
        }

        /// <summary>
        /// Looks up the board's line for a boss id and gives a general warning for any id not on
        /// the board.
        /// </summary>
        public static string OnBounty(string boss)
        {
            string line;
            // A null id is swapped for the empty string because Dictionary lookups throw on a null
            // key. That empty key is not on the board, so the call falls through to the general
            // warning like any other missing id.
            return Bounty.TryGetValue(boss ?? "", out line) ? line : "He's out there on the trail somewhere. Mind yourself.";
        }
    }
}
