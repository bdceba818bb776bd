/*
 * Handles what happens when the player uses an interactable character or prop in encounter rooms,
 * runs the timers of timed encounters, and furnishes encounter rooms with their keepers,
 * bystanders and props. UseNpc sends town kinds to UseTownNpc, lets characters with a talk line
 * speak before acting, then switches on the kind to spend or grant gold, keys, dynamite, health,
 * armor or items. Several encounters share state across these methods: PopulateEncounter creates
 * the keeper and props and sets uses, paying the keeper sets the room's encState and timers, and
 * UpdateEncounters or a later card pick settles the outcome. BossWarning shows a one-time warning
 * near the boss room's doors.
 */
using UnityEngine;

namespace Rogue.Sim
{
    public partial class World
    {
        /// <summary>What pressing Return does next to an interactable character or prop.</summary>
        private void UseNpc(Npc n)
        {
            // These four kinds go whole to UseTownNpc, so they skip the talk step below and none
            // of the switch cases runs for them.
            bool townsfolk = n.kind == Interact.Town || n.kind == Interact.Door || n.kind == Interact.Hero || n.kind == Interact.Graves;
            if (townsfolk) { UseTownNpc(n); return; }

            // The first press on someone with something to say is a talk, not a trade.
            if (n.talk != null)
            {
                // Chat bystanders have no case in the switch, so they talk on every press. Any
                // other character talks only on the first press, which sets talked so the next
                // press falls through to its action. A character whose talk is null acts at once.
                if (!n.talked || n.kind == Interact.Chat)
                {
                    n.talked = true;
                    if (n.chore != null) n.waitT = 4f;
                    // The name and the line travel as one string joined by '|', so whatever
                    // receives the talk event has to split them apart.
                    Emit(Ev.Talk, n.pos, default, n.id, n.name + "|" + n.talk);
                    return;
                }
            }

            // A local copy of the player lets the local function Pay below capture it.
            var player = this.player;
            // Pay checks gold before spending. On a shortfall it emits Denied, leaves gold alone
            // and returns false. Otherwise it deducts and emits Buy with the cost. Every caller
            // breaks on false so nothing is granted unpaid; for example, with 20 gold and a cost
            // of 25, the buy is refused and gold stays at 20.
            bool Pay(int cost)
            {
                if (player.gold < cost) { Emit(Ev.Denied, n.pos, default, 0f, "Not enough money"); return false; }
                player.gold -= cost; Emit(Ev.Buy, n.pos, default, cost); return true;
            }

            // RoomAt gives a negative value outside every room, and room is then null; the
            // Challenge, Gallery, Monte and MonteCard cases check for null before touching it.
            var room = map.RoomAt(n.pos) >= 0 ? map.rooms[map.RoomAt(n.pos)] : null;
            switch (n.kind)
            {
                case Interact.Stable:
                    // In a tutorial run, leaving is refused until the player holds a relic with id
                    // krell_coin.
                    if (run.tutorial && !player.relics.Exists(x => x.id == "krell_coin"))
                    {
                        Emit(Ev.Denied, n.pos, default, 0f, "Krell dropped something. Pick it up first.");
                        return;
                    }
                    // Reaching the stable marks the floor done; on the floor Content.LastStage or
                    // beyond, it also sets victory on both the world and the run.
                    floorDone = true;
                    if (run.floor >= Content.LastStage) { victory = true; run.victory = true; }
                    Emit(Ev.Stable, n.pos);
                    break;

                case Interact.SaveTent:
                    // Camping stops the player, sets interactCd and starts campT at CampTime.
                    // campN holds this character only when its sprite is prop_tentkit, and is null
                    // for any other tent.
                    player.vel = Vector2.zero;
                    player.interactCd = 1.7f;
                    campT = CampTime;
                    campN = n.sprite == "prop_tentkit" ? n : null;
                    Emit(Ev.Saved, n.pos, default, CampTime);
                    break;

                case Interact.Bargain:
                    // The bargain is refused at 4 max health or less. Otherwise it is single-use:
                    // it adds the HeartLoss boon and calls Recalc straight after. The PlayerHurt
                    // event with 2 is only emitted here and changes no health in this method.
                    if (player.maxHp <= 4) { Emit(Ev.Denied, n.pos, default, 0, "You've no blood to spare"); break; }
                    n.used = true; player.bargain = true;
                    run.boons.Add(StatBoon.HeartLoss); Recalc();
                    Emit(Ev.PlayerHurt, player.pos, Vector2.zero, 2f);
                    Emit(Ev.Text, n.pos + Vector2.up * 1.5f, default, 1.5f, "A pleasure doing business.", 0xFFFF9070);
                    break;

                case Interact.Challenge:
                    // Outside a room nothing happens and the bell stays usable; once rung it is
                    // spent and StartChallenge gets the room.
                    if (room == null) break;
                    n.used = true;
                    StartChallenge(room);
                    break;

                case Interact.Roulette:
                    PlayRoulette(n);
                    break;

                case Interact.Wheel:
                    SpinWheel(n);
                    break;

                case Interact.PokerMachine:
                    PullPoker(n);
                    break;

                case Interact.Doctor:
                    // The full-health check comes before Pay, so an unhurt player is never
                    // charged. The price Scaled(25) is the same call used for the figure in the
                    // doctor's talk line, so the quoted and charged amounts agree.
                    if (player.hp >= player.maxHp) { Emit(Ev.Denied, n.pos, default, 0, "You are not hurt"); break; }
                    if (!Pay(Scaled(25))) break;
                    n.used = true;
                    Heal(6);
                    Emit(Ev.Text, n.pos + Vector2.up * 1.6f, default, 1.6f, "Hold still. This will sting.", 0xFFF0E0C0);
                    break;

                case Interact.Peddler:
                    // Each trade swaps one key for three dynamite. uses starts at 2 from
                    // PopulateEncounter, so the first trade leaves 1, the second leaves 0 and
                    // marks the peddler used.
                    if (player.keys < 1) { Emit(Ev.Denied, n.pos, default, 0, "No key to trade"); break; }
                    player.keys--; player.dynamite += 3;
                    if (--n.uses <= 0) n.used = true;
                    Emit(Ev.Buy, n.pos, default, 0);
                    Emit(Ev.Text, n.pos + Vector2.up * 1.6f, default, 1.5f, "Mind the fuses, they run short.", 0xFFF0E0C0);
                    break;

                case Interact.Prospector:
                    // One stick of dynamite buys a single blast. The gold amount is drawn from
                    // rng.Range(45, 76) and then passed through Scaled.
                    if (player.dynamite < 1) { Emit(Ev.Denied, n.pos, default, 0, "No dynamite"); break; }
                    player.dynamite--; n.used = true;
                    Emit(Ev.Explosion, n.pos + new Vector2(2.2f, 0.4f), default, 1.4f);
                    SpawnGold(n.pos + Vector2.down * 1.1f, Scaled(rng.Range(45, 76)));
                    Emit(Ev.Text, n.pos + Vector2.up * 1.6f, default, 1.6f, "Fire in the hole! ...There she is.", 0xFFFFD080);
                    break;

                case Interact.Widow:
                    // The widow charges before rolling. Each roll is Rare with a 35% chance,
                    // otherwise Common, and it rerolls up to 30 times looking for a weapon. If
                    // none turns up, the last roll is given whatever its kind.
                    if (!Pay(Scaled(30))) break;
                    n.used = true;
                    var gift = RandomItem(rng.Chance(0.35f) ? Rarity.Rare : Rarity.Common);
                    for (int r2 = 0; r2 < 30 && gift.kind != ItemKind.Weapon; r2++)
                        gift = RandomItem(rng.Chance(0.35f) ? Rarity.Rare : Rarity.Common);
                    SpawnItem(gift, n.pos + Vector2.down * 1.2f);
                    Emit(Ev.Text, n.pos + Vector2.up * 1.6f, default, 1.8f, "He never missed with it. Until he did.", 0xFFF0E0C0);
                    break;

                case Interact.HighCard:
                    // The ante is paid first and the pot is twice the ante on a coin flip. If
                    // Scaled(15) gives 15, a win spawns 30 gold for a net gain of 15, and a loss
                    // costs 15. uses starts at 3, so three hands are played before the dealer is
                    // used up.
                    int ante = Scaled(15);
                    if (!Pay(ante)) break;
                    if (--n.uses <= 0) n.used = true;
                    if (rng.Chance(0.5f))
                    {
                        SpawnGold(n.pos + Vector2.down * 1.1f, ante * 2);
                        Emit(Ev.Text, n.pos + Vector2.up * 1.6f, default, 1.5f, "Ace high. The pot is yours.", 0xFFFFD080);
                    }
                    else
                        Emit(Ev.Text, n.pos + Vector2.up * 1.6f, default, 1.5f, "A deuce. House takes it.", 0xFFFF9070);
                    break;

                case Interact.Camp:
                    // The campfire is free and single-use, but it is refused at full health so it
                    // is not wasted.
                    if (player.hp >= player.maxHp) { Emit(Ev.Denied, n.pos, default, 0, "You are not hurt"); break; }
                    n.used = true;
                    Heal(4);
                    Emit(Ev.Text, n.pos + Vector2.up * 1.5f, default, 1.4f, "Coffee, beans and an hour's sleep.", 0xFFF0E0C0);
                    break;

                case Interact.Smith:
                    // forge above 1 means the current weapon was already reworked. The check comes
                    // before Pay so it costs nothing. The rework sets forge to 1.25, which the
                    // text reports as +25% damage.
                    if (player.W.forge > 1f) { Emit(Ev.Denied, n.pos, default, 0, "Already reworked"); break; }
                    if (!Pay(SmithPrice)) break;
                    n.used = true;
                    player.W.forge = 1.25f;
                    Emit(Ev.Encounter, n.pos, default, 0, "smith");
                    Emit(Ev.Text, n.pos + Vector2.up * 1.6f, default, 1.5f, player.W.def.name + ": +25% damage", 0xFFFFD080);
                    break;

                case Interact.Gallery:
                    // The null room check short-circuits before Pay, so no money is taken outside
                    // a room.
                    if (room == null || !Pay(GalleryPrice)) break;
                    n.used = true;
                    // encState 1 with encT 6 is the running state that UpdateEncounters watches.
                    room.encState = 1; room.encT = 6f;
                    // Five bottles at x offsets (t - 2) * 1.15, that is -2.3, -1.15, 0, 1.15 and
                    // 2.3, sit 1.75 above the room centre.
                    for (int t = 0; t < 5; t++)
                        AddProp("targetbottle", room.Center + new Vector2((t - 2) * 1.15f, 1.75f));
                    Emit(Ev.Encounter, n.pos, default, 6f, "gallery");
                    Emit(Ev.Text, n.pos + Vector2.up * 1.6f, default, 1.2f, "Five bottles! Six seconds!", 0xFFFFE0A0);
                    break;

                case Interact.Monte:
                    if (room == null || !Pay(MontePrice)) break;
                    n.used = true;
                    // The dealer is single-use. Setting encState arms the game.
                    room.encState = rng.Range(0, 3) + 1;     // 1..3: which seat holds the queen
                    // Only the cards in this room are re-enabled; they were created used.
                    foreach (var c3 in npcs)
                        if (c3.kind == Interact.MonteCard && map.RoomAt(c3.pos) == room.id) c3.used = false;
                    // Picks are refused until time reaches monteReady, which is MonteShuffle after
                    // payment.
                    monteReady = time + MonteShuffle;
                    Emit(Ev.Encounter, n.pos, default, 0, "monte");
                    Emit(Ev.Text, n.pos + Vector2.up * 1.6f, default, 1.4f, "Keep your eye on the lady...", 0xFFFFE0A0);
                    break;

                case Interact.Armorer:
                    // Armor caps at 4. The cap is checked before the fixed 50-dollar charge, and
                    // Mathf.Min keeps the cap on the increment as well. The armorer is never
                    // marked used, so he can be visited again until the cap.
                    if (player.armor >= 4) { Emit(Ev.Denied, n.pos, default, 0, "You can carry no more plate"); break; }
                    if (!Pay(50)) break;
                    player.armor = Mathf.Min(4, player.armor + 1);
                    Emit(Ev.Encounter, n.pos, default, 0, "armor");
                    Emit(Ev.Text, n.pos + Vector2.up * 1.6f, default, 1.5f, "+1 armor", 0xFFC0C8E0);
                    break;

                case Interact.MonteCard:
                    if (room == null) break;
                    if (time < monteReady) { Emit(Ev.Denied, n.pos, default, 0, "He is still shuffling"); break; }
                    // Every card in the room is locked before the result, so one payment buys
                    // exactly one pick.
                    foreach (var c3 in npcs)
                        if (c3.kind == Interact.MonteCard && map.RoomAt(c3.pos) == room.id) c3.used = true;
                    // Card indexes run 0..2 and encState holds 1..3, hence the + 1; card index 1
                    // wins when encState is 2.
                    if (n.index + 1 == room.encState)
                    {
                        // The prize rarity comes from RollRarity but is raised to at least 1 by
                        // Mathf.Max.
                        var mr = (Rarity)Mathf.Max(1, (int)RollRarity(1, false));
                        SpawnItem(RandomItem(mr), n.pos + Vector2.down * 1.1f);
                        Emit(Ev.Text, n.pos + Vector2.up * 1.4f, default, 1.5f, "The lady! Well, I'll be damned.", 0xFFB0F0A0);
                    }
                    else
                        Emit(Ev.Text, n.pos + Vector2.up * 1.4f, default, 1.5f, "Not this time, friend.", 0xFFE08070);
                    // Resetting encState to 0 disarms the game until the dealer is paid again.
                    room.encState = 0;
                    break;

                case Interact.Board:
                    // With a price on the player's head, the board first sells a clearance for
                    // WantedFee and stays usable, so a contract can be taken on a later press.
                    // Without one, taking the contract sets run.contract and spends the board.
                    if (run.wanted > 0)
                    {
                        if (!Pay(WantedFee)) break;
                        run.wanted = 0;
                        Emit(Ev.Text, n.pos + Vector2.up * 1.6f, default, 2f, "Your name comes off the board.", 0xFFFFD080);
                        break;
                    }
                    n.used = true; run.contract = true;
                    Emit(Ev.Encounter, n.pos, default, 0, "board");
                    Emit(Ev.Text, n.pos + Vector2.up * 1.6f, default, 1.6f, "Contract taken. The next fight pays.", 0xFFFFD060);
                    break;

                case Interact.Pan:
                    // The sluice starts with 3 uses from PopulateEncounter. Each pan has a 7%
                    // chance of a 25-gold nugget; otherwise it pays rng.Range(4, 13).
                    n.uses--; if (n.uses <= 0) n.used = true;
                    bool nug = rng.Chance(0.07f);
                    int amt = nug ? 25 : rng.Range(4, 13);
                    SpawnGold(n.pos + Vector2.down * 0.6f, amt);
                    Emit(Ev.Encounter, n.pos, default, 0, "pan");
                    Emit(Ev.Text, n.pos + Vector2.up * 1.4f, default, 1.2f, nug ? "A nugget!" : "Colour in the pan.", nug ? 0xFFFFD040 : 0xFFF0E0C0);
                    break;
            }
        }

        /// <summary>Runs the timers of the timed encounters; the shooting gallery
        /// pays out when every bottle is broken and closes when time runs out.</summary>
        void UpdateEncounters(float dt)
        {
            // Only rooms in state 1 are ticked, so a room moved to state 2 is finished and ignored
            // from then on.
            foreach (var r in map.rooms)
            {
                // For a challenge this method only counts encT down.
                if (r.encounter == "challenge" && r.encState == 1)
                    r.encT -= dt;
                else if (r.encounter == "gallery" && r.encState == 1)
                {
                    r.encT -= dt;
                    // Every frame, the live props tagged target inside the room are counted.
                    int left = 0;
                    foreach (var p in props)
                        if (p.tag == "target" && !p.dead && map.RoomAt(p.pos) == r.id) left++;
                    // Success is tested before the timer, so breaking the last bottle on the same
                    // tick the time runs out still wins. The prize rarity is at least 1.
                    if (left == 0)
                    {
                        r.encState = 2;
                        var prize = (Rarity)Mathf.Max(1, (int)RollRarity(1, false));
                        SpawnItem(RandomItem(prize), r.Center + Vector2.up * 0.3f);
                        Emit(Ev.Text, r.Center + Vector2.up * 2.2f, default, 1.6f, "Every one! Take your prize.", 0xFFB0F0A0);
                    }
                    else if (r.encT <= 0f)
                    {
                        // On timeout, every remaining target in the room is marked dead so it can
                        // no longer be shot for this game.
                        r.encState = 2;
                        foreach (var p in props)
                            if (p.tag == "target" && map.RoomAt(p.pos) == r.id) p.dead = true;
                        Emit(Ev.Text, r.Center + Vector2.up * 2.2f, default, 1.6f, "Time! Better luck next town.", 0xFFE08070);
                    }
                }
            }
        }

        /// <summary>
        /// Person creates a character with radius 0.5 and a fresh id, adds it to npcs, and returns
        /// it so the caller can adjust it further, as the smith case does with face. uses defaults
        /// to 0.
        /// </summary>
        Npc Person(Interact kind, Vector2 at, string sprite, string name, string talk, int uses = 0)
        {
            var npc = new Npc { id = NewId(), kind = kind, pos = at, r = 0.5f, sprite = sprite, name = name, talk = talk, uses = uses };
            npcs.Add(npc);
            return npc;
        }

        /// <summary>
        /// Bystanders are Chat kind, so UseNpc lets them talk on every press and never gives them
        /// an action.
        /// </summary>
        Npc Bystander(Vector2 at, string sprite, string name, string talk) => Person(Interact.Chat, at, sprite, name, talk);

        /// <summary>Furnishes an encounter room: its keeper, maybe a bystander, props and a shelter.</summary>
        void PopulateEncounter(Room r, Vector2 c)
        {
            // variant is 0 or 1 and picks between the two layouts or bystanders of each encounter.
            int variant = rng.Range(0, 2);
            // indoor is read only after IndoorSwap has run for this room; town needs both indoor
            // and the Town biome.
            IndoorSwap(r);
            bool indoor = Indoor;
            bool town = indoor && Biome.biome == Rogue.Sim.Biome.Town;
            string shelter = Shelter(variant);
            switch (r.encounter)
            {
                case "camp":
                    // The camp keeper is a bare fire with no name or talk line, so UseNpc heals at
                    // once. Its sprite is a stove in town and a campfire elsewhere.
                    npcs.Add(new Npc { id = NewId(), kind = Interact.Camp, pos = c + Vector2.up * 0.4f, r = 0.5f, sprite = town ? "prop_potstove" : "prop_campfire_v0" });
                    if (variant == 0)
                        Bystander(c + new Vector2(-1.5f, 0.9f), "CH:COWHAND", "Old Jeb Calloway", "Sit a spell, stranger. The coffee is bitter and the beans are worse, but the fire is warm. Rest by it and you will ride out two hearts lighter of trouble.");
                    else
                    {
                        Bystander(c + new Vector2(-1.6f, 0.8f), "CH:COWHAND", "Amos Pike", "We are driving four hundred head to Abilene, and tonight we are driving nothing. Pull up a log. A night by the fire puts the blood back in a man.");
                        Bystander(c + new Vector2(1.7f, 0.9f), "CH:CLANCY", "Lefty Dunn", "Amos snores like a steam engine. If you mean to rest here, rest fast.");
                    }
                    // Indoor camps get their furniture and break early, skipping the outdoor
                    // shelter and props below.
                    if (indoor)
                    {
                        AddProp("cot", c + new Vector2(-0.3f, 2.3f));
                        AddProp("bedroll", c + new Vector2(1.7f, -0.4f));
                        AddProp(town ? "stool" : "crate", c + new Vector2(-1.9f, -0.4f));
                        DecorRun(r, new[] { "crate", "bedroll", "barrel" }, 3);
                        break;
                    }
                    // Dwell reports whether it placed the shelter; when it did not, a tent is
                    // placed instead.
                    if (!Dwell(r, c, shelter, new[] { new Vector2(-0.3f, 2.6f), new Vector2(-0.3f, 2.2f) }))
                        AddProp("tent", c + new Vector2(-0.3f, 2.4f));
                    AddProp("bedroll", c + new Vector2(1.7f, -0.4f));
                    AddProp("log", c + new Vector2(-1.9f, -0.4f));
                    DecorRun(r, new[] { "woodpile", "bedroll", "hitch", "barrel" }, 3);
                    break;

                case "smith":
                    // The smith's line quotes SmithPrice, the same value UseNpc charges, and the
                    // returned character is turned to face right.
                    Person(Interact.Smith, c + new Vector2(0.9f, 0.3f), "CH:BLACKSMITH", "Gus Halvorsen",
                        $"Halvorsen is the name, iron is the trade. Give me the gun in your hand and {SmithPrice} dollars, and I will file the action and bore her true. She will hit a quarter harder for as long as you carry her.").face = Vector2.right;
                    Person(Interact.Armorer, c + new Vector2(-3f, -0.6f), "CH:TOWNSMAN", "Tommy Halvorsen",
                        "Pa does the guns. I do the plate: boiler steel, cut and beaten to sit under a coat. 50 dollars buys you one, and it will stop one bullet that had your name on it.");
                    AddProp("anvil", c + new Vector2(2f, 0.5f));
                    Fixture("platerack", c + new Vector2(-4.1f, 0.2f), 0.55f, 0.16f, true, false, 0);
                    // Outdoors a lean-to goes into one of the offered spots; indoors a tool bench
                    // stands in its place.
                    if (!indoor)
                        Dwell(r, c, "leanto", new[] { new Vector2(0f, 3.1f), new Vector2(0f, 2.9f), new Vector2(0f, 2.6f) });
                    else
                        AddProp("toolbench", c + new Vector2(2f, 2.3f));
                    AddProp("forge", c + new Vector2(-0.6f, 1.9f));
                    DecorRun(r, new[] { "toolbench", "woodpile", "barrel", "crate" }, 2);
                    break;

                case "gallery":
                    Person(Interact.Gallery, c + new Vector2(-3.2f, -0.4f), "CH:BARKEEP", "Professor Thaddeus Pruitt",
                        $"Step right up! Five bottles on the rail, six seconds on my watch. Break all five and a prize is yours. {GalleryPrice} dollars a try.");
                    if (variant == 1)
                        Bystander(c + new Vector2(3.2f, -0.4f), "CH:WIDOW", "Miss Lottie Pruitt", "The Professor's watch runs fast, mister. I would shoot quick.");
                    AddProp("gallerystand", c + new Vector2(0f, 2.6f));
                    AddProp("easel", c + new Vector2(-3.2f, 1.2f));
                    DecorRun(r, new[] { "crate", "luggage", "barrel" }, 2);
                    break;

                case "monte":
                    Person(Interact.Monte, c + Vector2.up * 0.9f, "CH:GAMBLER", "Vincent Moreau",
                        $"Three cards, one queen. Watch my hands, friend, and point at the lady when they stop. {MontePrice} dollars says you cannot find her; find her and a prize is yours.");
                    if (variant == 1)
                        Bystander(c + new Vector2(2.6f, 0.9f), "CH:DEWEY", "Cousin Earl Moreau", "I won twice already! On my mother's grave. She is not dead, but she would be proud.");
                    // The last argument depends on whether the room is indoor, taking 1 indoors
                    // and 0 outdoors.
                    Fixture("stall", c + new Vector2(0f, 2.3f), 1f, 0.22f, true, false, indoor ? 1 : 0);
                    // The cards stay dead until the dealer has been paid.
                    for (int i = 0; i < 3; i++)
                        npcs.Add(new Npc { id = NewId(), kind = Interact.MonteCard, pos = c + new Vector2((i - 1) * 1.4f, -0.5f), r = 0.4f, sprite = "pj_card", index = i, used = true });
                    DecorRun(r, new[] { "stool", "barrel", "luggage" }, 2);
                    break;

                case "challenge":
                    npcs.Add(new Npc { id = NewId(), kind = Interact.Challenge, pos = c + Vector2.up * 0.8f, r = 0.6f, sprite = "prop_challengebell" });
                    Bystander(c + new Vector2(-2.2f, 1f), "CH:BOONE", "Captain Cyrus Bell", "Ring that bell and two waves of hired guns come through the doors. Put them all down inside forty seconds and the prize is yours. Take longer and you get what is left.");
                    Dwell(r, c, shelter, new[] { new Vector2(-2.6f, 2.8f), new Vector2(2.6f, 2.8f) });
                    DecorRun(r, new[] { "sandbags", "crate", "barrel" }, 3);
                    break;

                case "casino":
                    // The casino keeps its own setup in PopulateCasino; only the hostess is added
                    // here.
                    PopulateCasino(r);
                    Bystander(c + new Vector2(0f, -2.2f), "CH:GAMBLER", "Madame Josephine Lacroix", "Welcome to the Golden Garter. Red pays double on the wheel, the big wheel pays in prizes, and the machine pays when it feels like it. The house thanks you either way.");
                    break;

                case "doctor":
                    Person(Interact.Doctor, c + Vector2.up * 1f, "CH:DOC", "Dr. Ambrose Fenwick",
                        $"Fenwick, physician and surgeon, late of the Union Army. I will dig out the lead and stitch what is left: three hearts' worth, for {Scaled(25)} dollars. The whiskey is extra.");
                    AddProp("medtable", c + new Vector2(1.5f, 1.4f));
                    if (indoor)
                    {
                        Fixture("screen", c + new Vector2(-4f, -1.1f), 0.7f, 0.14f, true, false, 0);
                        Fixture("screen", c + new Vector2(4f, -1.1f), 0.7f, 0.14f, true, false, 0);
                    }
                    else
                        Dwell(r, c, shelter, new[] { new Vector2(-0.4f, 3.1f), new Vector2(2.8f, 3f), new Vector2(-2.8f, 3f) });
                    // Up to three cots go in a row below the centre, each only where FreeSpot
                    // allows, so a crowded room may get fewer or none.
                    for (int j = 0; j < 3; j++)
                    {
                        var spot = c + new Vector2(-2.6f + j * 2.6f, -1.4f);
                        if (FreeSpot(r, spot, 1.2f, false, 0.8f)) AddProp("cot", spot);
                    }
                    if (variant == 1)
                        Bystander(c + new Vector2(-1.8f, 1.2f), "CH:WIDOW", "Sister Agnes Doyle", "Doctor Fenwick's hands only shake before noon. You are in luck: it is past noon somewhere.");
                    else
                        Bystander(c + new Vector2(-2.6f, -0.4f), "CH:CLANCY", "Private Orville Tate", "Took a Comanche arrow in the leg and a dose of the Doctor's tonic in the other. I can feel neither.");
                    break;

                case "peddler":
                    Person(Interact.Peddler, c + Vector2.up * 1f, "CH:TOWNSMAN", "Isaac Lowenstein",
                        "Pots, rope, liniment and blasting powder for the discerning traveller. I am short of keys. Give me one key and I give you three sticks of dynamite, fair and square. Twice, then I am out.", 2);
                    AddProp("wares", c + new Vector2(-1.6f, 1.2f));
                    AddProp(indoor ? "cratestack" : "wagon", c + new Vector2(1.5f, 2.3f));
                    if (indoor) AddProp("luggage", c + new Vector2(2.9f, 1.9f));
                    if (variant == 1)
                        Bystander(c + new Vector2(2.6f, 0.4f), "CH:DEWEY", "Little Sam Lowenstein", "Papa says the dynamite is the only thing on the cart that works as advertised.");
                    DecorRun(r, new[] { "crate", "luggage", "barrel" }, 2);
                    break;

                case "prospector":
                    Person(Interact.Prospector, c + Vector2.up * 0.8f, "CH:MINER", "Hezekiah Moss",
                        "The vein is right behind that rock, I can smell it. Lend me one stick of dynamite and I will blow her open. You take the gold; I take the satisfaction.");
                    AddProp("rockpile", c + new Vector2(0f, 2.6f));
                    AddProp("rocker", c + new Vector2(-1.9f, 0.3f));
                    if (indoor)
                        AddProp("bedroll", c + new Vector2(2.6f, 1.6f));
                    else
                        Dwell(r, c, shelter == "cabin" || shelter == "shack" ? shelter : "tent", new[] { new Vector2(-3f, 2.6f), new Vector2(3f, 2.6f) });
                    if (variant == 1)
                        Bystander(c + new Vector2(2.2f, 0.3f), "CH:COWHAND", "Dutch Kessler", "Six years we have been partners. Six years he has smelled gold behind every rock in the territory.");
                    DecorRun(r, new[] { "orepile", "pickrack", "barrel" }, 2);
                    break;

                case "widow":
                    Person(Interact.Widow, c + Vector2.up * 0.9f, "CH:WIDOW", "Mrs. Cora Whitfield",
                        $"My Henry was buried on Tuesday. I have no use for his gun and every use for {Scaled(30)} dollars. Take it, and take better care than he did.");
                    AddProp("coffin", c + new Vector2(1.8f, 1.3f));
                    if (variant == 1)
                        Bystander(c + new Vector2(-1.6f, -0.2f), "CH:BOONE", "Reverend Silas Crane", "Henry Whitfield was a good man with a quick temper and a slow draw. The Lord has opinions about the second.");
                    // An indoor wake gets benches and breaks early; the grave cross, outdoor
                    // shelter and graveyard props are outdoor only.
                    if (indoor)
                    {
                        AddProp("bench", c + new Vector2(-1.9f, 1.6f));
                        AddProp("bench", c + new Vector2(-1.9f, -1.3f));
                        DecorRun(r, new[] { "stool", "crate" }, 2);
                        break;
                    }
                    AddProp("gravecross", c + new Vector2(-1.8f, 1.6f));
                    Dwell(r, c, shelter, new[] { new Vector2(-0.2f, 3.2f), new Vector2(-3.4f, 2.8f), new Vector2(3.4f, 2.8f) });
                    DecorRun(r, new[] { "gravecross", "tombstone" }, 2);
                    break;

                case "highcard":
                    Person(Interact.HighCard, c + Vector2.up * 1.6f, "CH:DEWEY", "Lucky Dewey Rawlins",
                        $"High card takes the pot. {Scaled(15)} dollars a hand, and if you draw higher you win double. Three hands, then I go and lose it somewhere else.", 3);
                    AddProp("barrel", c + new Vector2(0f, 0.6f));
                    AddProp("stool", c + new Vector2(-0.9f, 0.2f));
                    AddProp("stool", c + new Vector2(0.9f, 0.2f));
                    if (variant == 1)
                        Bystander(c + new Vector2(-2f, 1.4f), "CH:CLANCY", "Shorty Briggs", "He is called Lucky because he is still alive. It is not on account of the cards.");
                    Dwell(r, c, shelter, new[] { new Vector2(2.8f, 2.8f), new Vector2(-2.8f, 2.9f) });
                    DecorRun(r, new[] { "crate", "stool", "barrel" }, 2);
                    break;

                case "board":
                    npcs.Add(new Npc { id = NewId(), kind = Interact.Board, pos = c + Vector2.up * 0.8f, r = 0.6f, sprite = "prop_wantedboard" });
                    Bystander(c + new Vector2(1.9f, 0.6f), "CH:BOONE", "Deputy Hiram Stokes", "Take a contract off the board and the next fight is a hard one: an extra wave, and a bounty at the end. If there is a price on your own head, this is where you pay it off.");
                    if (indoor)
                    {
                        AddProp("table", c + new Vector2(3.1f, 1.2f));
                        AddProp("stool", c + new Vector2(3.1f, 0.5f));
                    }
                    else
                        Dwell(r, c, shelter, new[] { new Vector2(-2.8f, 2.7f), new Vector2(2.9f, 2.9f) });
                    DecorRun(r, indoor ? new[] { "barrel", "crate" } : new[] { "hitch", "barrel" }, 2);
                    break;

                // Any encounter name not matched above gets the panning sluice, with 3 uses and a
                // larger radius of 0.9.
                default:
                    npcs.Add(new Npc { id = NewId(), kind = Interact.Pan, pos = c + Vector2.up * 0.4f, r = 0.9f, sprite = "prop_sluice_v0", uses = 3 });
                    Bystander(c + new Vector2(-2.2f, 0.9f), "CH:MINER", "Ezra Whitlock", "Three weeks on this creek and I have panned enough gold to fill one tooth. Go on, try the sluice. Maybe it likes you better.");
                    AddProp("rocker", c + new Vector2(2.2f, 0.6f));
                    if (indoor)
                        AddProp("bedroll", c + new Vector2(-0.4f, 2.4f));
                    else if (!Dwell(r, c, shelter == "cabin" || shelter == "shack" ? shelter : "tent", new[] { new Vector2(-0.4f, 2.8f), new Vector2(-0.4f, 2.4f) }))
                        AddProp("tent", c + new Vector2(-0.4f, 2.6f));
                    DecorRun(r, new[] { "orepile", "barrel", "crate" }, 2);
                    break;
            }
        }

        /// <summary>Warns once when the player comes near a door of the unvisited boss room.</summary>
        void BossWarning()
        {
            // The boss index is range-checked against rooms, so a negative or stale index simply
            // skips the warning.
            if (map == null || map.boss < 0 || map.boss >= map.rooms.Count) return;
            var room = map.rooms[map.boss];
            // markUsed makes the warning fire once, and a visited boss room never warns.
            if (room.visited || room.markUsed) return;
            foreach (var door in room.doors)
            {
                // Door tiles are measured from their centres at + 0.5. A squared distance under 30
                // means closer than about 5.48 units; a door 3 across and 4 up gives 25 and
                // triggers the warning.
                var d = new Vector2(door.x + 0.5f, door.y + 0.5f) - player.pos;
                if (d.sqrMagnitude < 30f)
                {
                    // The first door close enough marks the room and returns, so the warning
                    // appears only once.
                    room.markUsed = true;
                    Emit(Ev.Text, player.pos + Vector2.up * 2.3f, default, 2.6f, "DANGER", 0xFFFF4030);
                    return;
                }
            }
        }
    }
}
