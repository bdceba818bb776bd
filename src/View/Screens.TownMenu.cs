using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Rogue.Sim;

namespace Rogue.View
{
    // The standing screens: Codex, scores, Wiki tabs and the How to play sheet.
    public partial class Screens
    {
        public void ShowTown(string id = null)
        {
            // Nothing is drawn unless the card is marked on and the tick sprite exists.
            void Mark(Transform tt, bool on)
            {
                // A tick in the card's corner marks what is already paid for.
                Sprite tick = Art.TryGet("ui_tick");
                if (!on || tick == null) return;
                UiKit.Img(tt, "Tick", new Vector2(1f, 0f), new Vector2(-12f, 14f), new Vector2(34f, 34f), Color.white, tick).rectTransform.pivot = new Vector2(1f, 0f);
            }

            void Price(Transform tt, int cost, bool red)
            {
                // The right glyph for the currency, an emblem a little bigger than the
                // row under it; its number goes beside it rather than instead.
                UiKit.Img(tt, "Cost", new Vector2(0.5f, 0f), new Vector2(-26f, 17f), new Vector2(32f, 36f), Color.white,
                    Art.TryGet("ui_paper") ?? Art.TryGet("ui_wanted")).rectTransform.pivot = new Vector2(0.5f, 0f);
                UiKit.Txt(tt, "CostN", "$" + cost, Art.Title, 30,
                    red ? new Color(1f, 0.45f, 0.35f) : Gold, new Vector2(0.5f, 0f), new Vector2(24f, 17f), new Vector2(70f, 36f), TextAnchor.MiddleLeft, true)
                    .rectTransform.pivot = new Vector2(0.5f, 0f);
            }

            // Only the town panel goes away; the dismiss guard and anything below it
            // belong on this screen for as long as it lasts.
            if (town != null)
            {
                Object.Destroy(town.gameObject);
            }

            // Switching to a different town drops the pending pick, so a choice made on one card
            // never carries over to another. Reopening the same town keeps it.
            if (townId != id) townPick = null;
            townId = id;
            // A null id only closes the panel. The old panel has already been destroyed above.
            if (id == null) return;
            // The wasteland keeps its own board, and a headstone every town past.
            if (id == "graveyard") { ShowGraves(); return; }
            if (id == "map") { ShowTownMap(); return; }
            // The sheriff's ledger: every notice about where you may spend what you carry.
            if (id == "ledger") { ShowLedger(); return; }
            // A rider in the street or at the bar: hero select on that one hero, swapped in for the next ride.
            if (id.StartsWith("hero:")) { ShowHeroSelect(null, Content.Heroes.FindIndex(h => h.id == id.Substring(5))); return; }
            Rogue.Sim.Town.Building vd = Rogue.Sim.Town.Get(id);
            if (vd == null) return;
            town = Panel("Town", new Color(0.02f, 0.01f, 0.005f, 0.78f));
            town.SetAsLastSibling();
            // A tap off the card is walking away, however many buttons the card has;
            // the card below takes its own taps first and says why each one failed.
            Image shade = town.GetComponent<Image>();
            // The shade becomes one big button that closes the screen. If the panel has no Image,
            // nothing can be tapped to walk away, and only the X closes it.
            if (shade != null)
            {
                shade.raycastTarget = true;
                Button door = town.gameObject.AddComponent<Button>();
                door.transition = Selectable.Transition.None;
                door.onClick.AddListener(() => { Snd.Play("UiClose"); Hide(); });
            }

            float tw, gap;
            Vector2 TL = new Vector2(0, 1);

            Image card = UiKit.Img(town, "Card", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1120f, 560f), CardBg, Art.TryGet("ui_panel9"));
            card.preserveAspect = false;
            // The card catches its own taps. Without this, a tap on its empty space would fall
            // through to the shade's button and close the screen.
            card.raycastTarget = true;
            card.gameObject.AddComponent<Button>().transition = Selectable.Transition.None;
            // A nine-slice sheet keeps its own colours; the cream tint is only for the
            // plain card.
            if (card.sprite != null) { card.type = Image.Type.Sliced; card.color = Color.white; }
            RectTransform cardRT = card.rectTransform;
            desk = new TownDesk { screens = this, TL = TL, c = cardRT, id = id, b = vd };
            // Dead centre, as Codex and Wiki already were.

            // The name and the paper balance share the top edge, so the balance keeps
            // its row instead of dropping under the title.
            Txt(cardRT, vd.name, Art.Title, 40, Gold, new Vector2(300f, -32f), new Vector2(560f, 52f), TextAnchor.MiddleLeft);
            UiKit.Img(cardRT, "PaperIcon", TL, new Vector2(910f, -34f), new Vector2(44f, 48f), Color.white, Art.TryGet("ui_paper") ?? Art.TryGet("ui_wanted")).rectTransform.pivot = TL;
            Txt(cardRT, "$" + Rogue.Sim.Town.Papers, Art.Title, 36, UiKit.Paper, new Vector2(960f, -34f), new Vector2(80f, 48f), TextAnchor.MiddleLeft);
            Button x = UiKit.Btn(cardRT, "X", TL, new Vector2(1042f, -30f), new Vector2(52f, 52f), Hide, 28);
            ((RectTransform)x.transform).pivot = TL;

            Image figure = Img(cardRT, new Vector2(40f, -36f), new Vector2(220f, 250f), new Color(0.07f, 0.045f, 0.03f, 1f));
            figure.gameObject.AddComponent<RectMask2D>();
            Image av = UiKit.Img(figure.transform, "Face", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(200f, 200f), Color.white,
                vd.ownerSprite.StartsWith("CH:") ? Art.Char(vd.ownerSprite.Substring(3), Vector2.down, -1) : Art.TryGet(vd.ownerSprite));
            if (av.sprite != null) UiKit.FitFigure(av, new Vector2(210f, 230f));
            Txt(cardRT, vd.owner, Art.Title, 26, UiKit.Paper, new Vector2(30f, -300f), new Vector2(240f, 36f), TextAnchor.UpperCenter);
            Txt(cardRT, Rogue.Sim.Town.Trade(id), Art.Body, 20, Muted, new Vector2(30f, -342f), new Vector2(240f, 28f), TextAnchor.UpperCenter);

            // Only the sheriff has a carried bounty; every other town passes null here.
            string carried = id == "sheriff" ? Rogue.Sim.Town.Carried : null;
            // Four cards, or a carried bounty plus offers, need the narrow layout. Both layouts
            // come out the same width: 4*180 + 3*20 = 780 and 3*240 + 2*30 = 780.
            bool wide = Rogue.Sim.Town.ServicesOf(id).Count > 3 || carried != null;
            desk.tw = tw = wide ? 180f : 240f;
            desk.gap = gap = wide ? 20f : 30f;
            if (id == "sheriff")
            {
                // The carried bounty always comes first, followed by at most three offers, so the
                // sheriff never shows more than four notices.
                List<string> slots = new List<string>();
                if (carried != null) slots.Add(carried);
                for (int i = 0; i < Rogue.Sim.Town.Offers.Count && i < 3; i++) slots.Add(Rogue.Sim.Town.Offers[i]);
                for (int i = 0; i < slots.Count; i++)
                {
                    string boss = slots[i];
                    bool al = Rogue.Sim.Town.Accepted == boss;
                    // A pending pick decides which notice is highlighted. Until there is one, the
                    // notice already accepted is highlighted.
                    Transform c = CardAt(i, townPick != null ? townPick == boss : al, new BountyPick { boss = boss, desk = desk }.Pick).transform;
                    Txt(c, boss == carried ? "STILL WANTED" : "WANTED", Art.Poster, 30, new Color(0.85f, 0.30f, 0.20f), new Vector2(14f, -10f), new Vector2(tw - 28f, 40f));
                    Killer(boss, out Sprite sp, out string loc, out string bio);
                    Image mask = Img(c, new Vector2((tw - 130f) * 0.5f, -52f), new Vector2(130f, 116f), new Color(0.07f, 0.045f, 0.03f, 1f));
                    mask.gameObject.AddComponent<RectMask2D>();
                    if (sp != null) UiKit.FitFigure(UiKit.Img(mask.transform, "Face", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(120f, 120f), Color.white, sp), new Vector2(124f, 114f));
                    const float textBlock = 70f;
                    string nice = Loc.T(loc);
                    // The location is split at its first ", " into a name line and a smaller line
                    // under it. A comma at position 0, or no comma at all, keeps the whole text as
                    // one taller name block.
                    int comma = nice.IndexOf(", ");
                    var nm = Txt(c, comma > 0 ? nice.Substring(0, comma) : nice, Art.Title, 20, UiKit.Paper, new Vector2(18f, -172f), new Vector2(tw - 36f, comma > 0 ? 34f : textBlock), TextAnchor.LowerCenter);
                    // The name is forced onto one line only when a second line follows it, so the
                    // two blocks cannot overlap.
                    if (comma > 0) { var ln = nm as LText; if (ln != null) { ln.oneLine = true; ln.Refit(); } }
                    if (comma > 0) Txt(c, nice.Substring(comma + 2), Art.Body, 17, Muted, new Vector2(18f, -206f), new Vector2(tw - 36f, 42f));
                    Price(c, Rogue.Sim.Town.Reward(boss), false);
                    // The notice already taken wears a tick.
                    Sprite done = Art.TryGet("ui_tick");
                    if (al && done != null) UiKit.Img(c, "Tick", new Vector2(0.5f, 1f), new Vector2(48f, -138f), new Vector2(34f, 34f), Color.white, done).rectTransform.pivot = new Vector2(0.5f, 0.5f);
                }
            }
            else
            {
                List<Rogue.Sim.Town.Service> vu = Rogue.Sim.Town.ServicesOf(id);
                Rogue.Sim.Town.Service taken = Rogue.Sim.Town.TakenFrom(id);
                var row = new ServiceRow { taken = taken, desk = desk };
                // At most four services are drawn. Any beyond the fourth get no card.
                for (int i = 0; i < vu.Count && i < 4; i++)
                {
                    var yf = vu[i];
                    bool ro = Rogue.Sim.Town.IsOn(yf);
                    bool open = Rogue.Sim.Town.Unlocked(yf);
                    // && binds tighter than ||. A service already on counts as affordable no
                    // matter what. Any other service needs to be unlocked, needs nothing else
                    // taken in this town, and needs enough papers.
                    bool affordable = ro || open && taken == null && Rogue.Sim.Town.Papers >= yf.cost;
                    // Once something has been paid for here, the highlight stays on the taken
                    // service and picks are ignored. Otherwise a pick wins, and with no pick the
                    // service already on is highlighted.
                    var on = CardAt(i, taken != null ? ro : townPick == yf.id || (townPick == null && ro), new ServicePick { open = open, sv = yf, row = row }.Pick).transform;
                    if (!open)
                    {
                        // Somewhere to visit, not a reward: the shelf says what waits
                        // here and how to earn it, instead of an unexplained padlock.
                        Color off = new Color(0.62f, 0.55f, 0.46f);
                        Txt(on, yf.name, Art.Title, 26, off, new Vector2(18f, -24f), new Vector2(tw - 36f, 64f));
                        Txt(on, yf.desc, Art.Body, 22, new Color(0.74f, 0.66f, 0.55f), new Vector2(18f, -96f), new Vector2(tw - 36f, 100f), TextAnchor.LowerCenter);
                        UiKit.Img(on, "Lock", new Vector2(0.5f, 1f), new Vector2(0f, -192f), new Vector2(36f, 36f), new Color(1f, 1f, 1f, 0.85f), Art.TryGet("ui_lock")).rectTransform.pivot = new Vector2(0.5f, 1f);
                        Txt(on, "Not on the shelf yet. See the town ledger.", Art.Body, 20, off, new Vector2(12f, -234f), new Vector2(tw - 24f, 52f), TextAnchor.MiddleCenter);
                    }
                    else
                    {
                        Txt(on, yf.name, Art.Title, 26, ro ? Gold : UiKit.Paper, new Vector2(18f, -24f), new Vector2(tw - 36f, 64f));
                        Txt(on, yf.desc, Art.Body, 22, affordable ? UiKit.Paper : new Color(0.6f, 0.52f, 0.44f), new Vector2(18f, -96f), new Vector2(tw - 36f, 100f), TextAnchor.LowerCenter);
                        // A free service shows no price at all, rather than "$0".
                        if (yf.cost > 0) Price(on, yf.cost, !affordable);
                        Mark(on, ro);
                    }
                }
            }

            // Same worked numbers as above: 780 wide either way, so the row of cards spans the
            // same space whether three or four are shown.
            float cardsW = wide ? 4 * tw + 3 * gap : 3 * tw + 2 * gap;
            desk.cardsW = cardsW;
            if (id == "sheriff" && Rogue.Sim.Town.LedgerSeen)
            {
                // Once the ledger has been read, the sheriff keeps it to hand.
                Button book = UiKit.Btn(cardRT, "Town Ledger", TL, new Vector2(40f, -392f), new Vector2(220f, 64f), () => ShowTown("ledger"), 24);
                ((RectTransform)book.transform).pivot = TL;
                Text bookText = book.GetComponentInChildren<Text>();
                if (bookText != null) bookText.color = Gold;
            }
            if (id == "sheriff")
            {
                // If there is no pick, the accepted bounty stands in. Picking the notice that is
                // already accepted shows the note instead of a second Take button.
                string them = townPick ?? Rogue.Sim.Town.Accepted;
                if (them != null && them == Rogue.Sim.Town.Accepted)
                {
                    Note("Bounty taken.");
                }
                else
                {
                    // The button is drawn but disabled while no notice is picked or accepted.
                    desk.ActionButton("Take Bounty", them != null, desk.Accept);
                }
            }
            else
            {
                Rogue.Sim.Town.Service done = Rogue.Sim.Town.TakenFrom(id);
                var what = townPick != null ? Rogue.Sim.Town.ServiceById(townPick) : null;
                // Only one service can be bought per town. Once one is taken, the card shows the
                // note and never a pay button.
                if (done != null) Note("Paid for. Yours for the next ride.");
                else if (what != null)
                {
                    bool any = Rogue.Sim.Town.Papers >= what.cost;
                    string label = any ? ("Pay $" + what.cost) : "Not enough money";
                    // Progress is saved before the screen is rebuilt, so the purchase is on disk
                    // before the card is drawn again.
                    desk.ActionButton(label, any, new ServiceBuy { sv = what, desk = desk }.Buy);
                }
                else Note("One service for each ride.");
            }
        }

        // The town card's parts, as the desk lays them out on it.
        void Hide() => desk.Close();
        Text Txt(Transform parent, string text, Font f, int size, Color c, Vector2 at, Vector2 box, TextAnchor a = TextAnchor.UpperLeft) => desk.Label(parent, text, f, size, c, at, box, a);
        Image Img(Transform parent, Vector2 at, Vector2 size, Color col) => desk.Box(parent, at, size, col);
        Button CardAt(int i, bool on, System.Action click) => desk.Card(i, on, click);
        void Note(string s) => desk.Note(s);

        // The bestiary and the stops, as the ledger grid draws them.
        void Header(string s, float x, float w, ref float y) => ColumnHead(s, x, w, new Vector2(0, 1), y);
        void Card(Rogue.Sim.EnemyDef d, string where, ref float y, ref int col, float ch, float cw, float gw, float pad) => EnemyDossier(d, where, new Vector2(0, 1), y, ref col, cw, ch);
        void WikiStop(Rogue.Sim.BiomeDef b, float x, float w, ref float y) { var wr = new WikiCursor { TL = new Vector2(0, 1), y = y }; BiomeSection(b, x, w, ref wr); }
        Text Text(string s, Font f, int size, Color c, float x, float y, float w, float h, TextAnchor a = TextAnchor.MiddleLeft) => GridText(s, f, size, c, x, y, w, h, new Vector2(0, 1), a);

        private static Sprite EnemyIcon(Rogue.Sim.EnemyDef d)
        {
            if (d.sprite != null && d.sprite.StartsWith("CH:")) return Art.Char(d.sprite.Substring(3), Vector2.down, -1);
            // Sprite lookup falls back from the front idle frame, to frame 0, to the bare name.
            // The first one that exists wins.
            return Art.TryGet(d.sprite + "_front_idle_0") ?? Art.TryGet(d.sprite + "_0") ?? Art.TryGet(d.sprite);
        }

        private static Sprite EnemyHead(Rogue.Sim.EnemyDef d, out bool portrait)
        {
            // Whose head gets drawn on a poster: enemies that travel as a named character
            // let a sheet of theirs stand in; everyone else keeps the figure on their card.
            portrait = false;
            if (d.sprite != null && d.sprite.StartsWith("CH:"))
            {
                // The portrait is tried only for "CH:" enemies. If the sheet is missing, the same
                // figure as the card is used.
                Sprite pt = Art.TryGet("pt_" + d.sprite.Substring(3));
                if (pt != null)
                {
                    portrait = true;
                    return pt;
                }
            }
            return EnemyIcon(d);
        }

        // Default boss health for the codex (bosses have none of their own).
        private static int BossHp(Rogue.Sim.EnemyDef d)
        {
            // Health is 1.2 times the enemy's, rounded: hp 50 gives 60, hp 12 gives 14 (14.4).
            return Mathf.RoundToInt(d.hp * 1.2f);
        }

        // The one place a slot opens: a lock that stays shut, shakes, rises and fades
        // off when it takes, then the icon beneath it swells and takes its colour -
        // saying why it lights without a word.
        private void AddLockAnim(string key, RectTransform slot, Image icon, Color locked, Color open, float lockSize,
            System.Action opened = null, params Graphic[] reveal)
        {
            // The icon waits in its locked colour under a padlock of the given size.
            icon.color = locked;
            Image lockImg = UiKit.Img(slot, "Lock", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(lockSize, lockSize), Color.white, Art.TryGet("ui_lock"));
            foreach (Graphic rv in reveal)
            {
                // Quiet until the lock opens.
                if (rv != null) { Color rc = rv.color; rc.a = 0f; rv.color = rc; }
            }

            lockAnims.Add(new LockAnim
            {
                rt = slot, icon = icon, padlock = lockImg, from = locked, to = open, key = key, opened = opened, reveal = reveal
            });
        }

        private void UpdateLocks(RectTransform view)
        {
            if (lockAnims.Count == 0) return;
            // The step is capped at 0.05s, so a long frame cannot jump a lock straight past its
            // shake or pause. A 0.2s hitch advances it by 0.05 only.
            float now = Clock.Now, step = Mathf.Min(Clock.Delta, 0.05f);

            // A tranche of openings is a stagger, not just timing: one lock starts
            // at a time, and only one that is in view.
            if (now >= lockNextAt)
            {
                for (int i = 0; i < lockAnims.Count; i++)
                {
                    LockAnim a = lockAnims[i];
                    // A t below zero means the lock has not started yet. Destroyed,
                    // already-running and hidden locks are all passed over here.
                    if (a.rt == null || a.padlock == null || a.t >= 0f || !a.rt.gameObject.activeInHierarchy) continue;
                    // A lock scrolled out of view waits until it can be seen.
                    if (view != null
                        && !RectTransformUtility.RectangleContainsScreenPoint(view, a.rt.TransformPoint(a.rt.rect.center), null))
                    {
                        continue;
                    }

                    a.t = 0f;
                    // The next lock may start only LockEvery seconds after this one, which is what
                    // staggers a batch of openings.
                    lockNextAt = now + LockEvery;

                    // The notice is read: stop nagging about it. That is the whole
                    // point of the gold border - it marks what you have not seen.
                    Meta.ClearFresh(a.key);

                    // One shared step's tick, held for every lock beating in it.
                    Snd.Play("Key", 0.35f, 1.5f, 0.05f, 0f);
                    // Only one lock starts per call, even when several are ready.
                    break;
                }
            }

            // The loop runs backwards so that RemoveAt does not skip the entry that slides into
            // the removed slot.
            for (int i = lockAnims.Count - 1; i >= 0; i--)
            {
                LockAnim a = lockAnims[i];
                // A lock whose slot or padlock has been destroyed along with its view is dropped
                // without finishing.
                if (a.rt == null || a.padlock == null)
                {
                    lockAnims.RemoveAt(i);
                    continue;
                }
                if (a.t < 0f) continue;

                float prev = a.t;
                a.t += step;
                RectTransform pr = a.padlock.rectTransform;

                if (a.t < LockShake)
                {
                    // Working the tumblers, a little harder as it nears its hour.
                    pr.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(a.t * 70f) * 14f * (1f - a.t / LockShake * 0.4f));
                }
                else if (a.t < LockLift)
                {
                    // Caught on the latch, and pausing: the pause is what makes the
                    // gold that comes after read as the reward rather than the wiggle.
                    if (prev < LockShake)
                    {
                        a.padlock.sprite = Art.TryGet("ui_lock_1") ?? a.padlock.sprite;
                        pr.localRotation = Quaternion.identity;
                    }
                    pr.localScale = Vector3.one * Mathf.Lerp(1f, 1.25f, (a.t - LockShake) / (LockLift - LockShake));
                }
                else
                {
                    // As above, the unlock sprite, the ring and the opened callback fire exactly
                    // once, on the frame that crosses LockLift.
                    if (prev < LockLift)
                    {
                        a.padlock.sprite = Art.TryGet("ui_unlock") ?? a.padlock.sprite;

                        // One ring for locks that open close together.
                        lockNote = HeroUnlockBox.Ching(lockNote, 0.4f);
                        // The gold arrives on the click rather than on the way out of view.
                        a.opened?.Invoke();
                    }
                    // e runs from 0 to 1 over the exit. At e = 0.5 the padlock sits at (5, 8.5),
                    // is turned -12 degrees, and has alpha 0.75. The alpha falls off slowly at
                    // first and faster near the end.
                    float e = Mathf.Clamp01((a.t - LockLift) / (LockEnd - LockLift));
                    pr.localScale = Vector3.one * Mathf.Lerp(1.25f, 1f, e);
                    pr.anchoredPosition = new Vector2(e * 10f, e * e * 34f);
                    pr.localRotation = Quaternion.Euler(0f, 0f, -e * 24f);
                    a.padlock.color = new Color(1f, 1f, 1f, 1f - e * e);

                    // The icon takes its colours as the lock lifts off it.
                    float u = Mathf.Clamp01((a.t - LockLift) / 0.22f);
                    if (a.icon != null)
                    {
                        a.icon.color = Color.Lerp(a.from, a.to, u);
                        a.icon.rectTransform.localScale = Vector3.one * (1f + 0.16f * Mathf.Sin(Mathf.Clamp01((a.t - LockLift) / 0.3f) * Mathf.PI));
                    }

                    foreach (Graphic g in a.reveal)
                    {
                        if (g == null) continue;
                        Color rc = g.color;
                        rc.a = u;
                        g.color = rc;
                    }

                    // At the end the icon is snapped to its exact final colour and size, so a
                    // frame that stopped short of u = 1 leaves no trace.
                    if (e >= 1f)
                    {
                        if (a.icon != null)
                        {
                            a.icon.color = a.to;
                            a.icon.rectTransform.localScale = Vector3.one;
                        }
                        Object.Destroy(a.padlock.gameObject);
                        lockAnims.RemoveAt(i);
                    }
                }
            }
        }

        // Swept up with the view they lived in: a lock mid-wiggle when the screen
        // goes away has nothing left to animate.
        private void ClearLocks()
        {
            lockAnims.Clear();
            // The next view waits 0.35s before its first lock starts.
            lockNextAt = Clock.Now + 0.35f;
        }

        // One wiki page: a column of named sections of rows, laid out top to bottom to the
        // height the content needs.
        private float BuildWiki(int tab, float VW)
        {
            string Where(string id)
            {
                List<string> at = new List<string>();
                foreach (Rogue.Sim.BiomeDef d in Rogue.Sim.Content.Biomes)
                {
                    // Only biomes already seen are listed as places to find an enemy. The stop
                    // number is shown counting from 1.
                    if (System.Array.IndexOf(d.enemies, id) >= 0 && Meta.HasSeen("biome:" + d.key)) at.Add(Loc.T(d.name) + " (" + Loc.T("stop " + (d.stage + 1)) + ")");
                }
                return string.Join(", ", at.ToArray());
            }

            // Three card columns share the width less two 12-wide gaps. With VW 1000, gw is 992
            // and each card is about 322.7 wide.
            float y = -6f, pad = 4f, gw = VW - 2f * pad, cw = (gw - 24f) / 3f, ch = 168f;
            Vector2 TL = new Vector2(0, 1);
            if (tab == 3)
            {
                int col = 0;
                foreach (Rogue.Sim.BiomeDef d in Rogue.Sim.Content.Biomes)
                {
                    // An unseen biome hides its name, but its enemies are still carded under the
                    // "? ? ?" header.
                    Header(Meta.HasSeen("biome:" + d.key) ? d.name : "? ? ?", pad, VW - 2f * pad, ref y);
                    y -= 76f;
                    // Cards flow left to right through the columns; WikiCut closes a section that
                    // ends partway through a row.
                    foreach (string key in d.enemies) Card(Rogue.Sim.Content.Enemy(key), Where(key), ref y, ref col, ch, cw, gw, pad);
                    WikiCut(ref y, ref col, ch);
                }

                Header("ANYWHERE", pad, VW - 2f * pad, ref y);
                y -= 76f;
                string[] hit = new[] { "hunter_sniper", "hunter", "hunter_brawler", "shopkeeper" };
                foreach (string key in hit) Card(Rogue.Sim.Content.Enemy(key), Loc.T(key.StartsWith("hunter") ? "Any stop, when you are WANTED" : "Any general store, if you rob it"), ref y, ref col, ch, cw, gw, pad);
                WikiCut(ref y, ref col, ch);
            }
            else if (tab == 4)
            {
                // The way through the endgame: one row of stops per stage, the biomes that
                // may stand in for each.
                for (int stage = 0; stage <= Rogue.Sim.Content.LastStage; stage++)
                {
                    List<Rogue.Sim.BiomeDef> biomes = Rogue.Sim.Content.Route(stage);
                    // Stages with no route are left out entirely, taking no space on the page.
                    if (biomes.Count == 0) continue;
                    Text(string.Format("Stop {0} of {1}", stage + 1, Rogue.Sim.Content.LastStage + 1), Art.Body, 20, new Color(0.78f, 0.7f, 0.58f), pad, y, VW - 2f * pad, 26f, TextAnchor.MiddleCenter);
                    y -= 30f;
                    // Each stage's biomes split the full width evenly between them.
                    float slot = (VW - 2f * pad) / Mathf.Max(1, biomes.Count);
                    for (int i = 0; i < biomes.Count; i++) WikiStop(biomes[i], pad + i * slot, slot, ref y);
                    y -= 566f;
                }
            }
            else
            {
                Header("LIFETIME", pad, VW - 2f * pad, ref y);
                y -= 80f;
                string[,] s = { { "Rides finished or lost", "runs" }, { "Trails completed", "wins" }, { "Enemies put down", "kills" }, { "Rooms cleared", "rooms" }, { "Bosses beaten", "bosses" }, { "Chests opened", "chests" }, { "Gold earned", "gold" }, { "Secret rooms found", "secrets" }, { "Items bought", "shopItems" }, { "Furthest stop", "floor" } };
                for (int i = 0; i < s.GetLength(0); i++)
                {
                    // Stats are laid out in two columns. Entry i goes in column i % 2 and row i /
                    // 2, so the ten stats fill five rows 40 apart.
                    float x = 60 + (i % 2) * 880, yy = y - (i / 2) * 40;
                    Text(s[i, 0], Art.Body, 24, UiKit.Paper, x, yy, 540f, 34f);
                    int v = Rogue.Sim.Content.Stat(s[i, 1]);
                    Text(v.ToString(), Art.Title, 24, new Color(1f, 0.86f, 0.5f), x + 540f, yy, 220f, 34f, TextAnchor.MiddleRight);
                }
                // (10 + 1) / 2 = 5 rows, so 5 * 40 + 28 = 228 below the first row. An odd count
                // still reserves its last half-filled row.
                y -= ((s.GetLength(0) + 1) / 2) * 40 + 28;
                Header("LAST RIDES", pad, VW - 2f * pad, ref y);
                y -= 80f;
                if (Meta.RunLog.Count == 0) { Text("No rides yet.", Art.Body, 22, new Color(0.7f, 0.65f, 0.55f), 60f, y, 800f, 30f); y -= 34f; }
                // The log is read from its last entry to its first.
                for (int i = Meta.RunLog.Count - 1; i >= 0; i--)
                {
                    Text(Meta.RunLog[i], Art.Body, 22, UiKit.Paper, 60f, y, VW - 120f, 30f);
                    y -= 34f;
                }
            }

            return y;
        }

        private static Sprite MapFigure(Rogue.Sim.EnemyDef d)
        {
            string[] keys = { d.skin, d.sprite };
            foreach (string key in keys)
            {
                if (string.IsNullOrEmpty(key)) continue;
                Sprite sp = key.StartsWith("CH:") ? Art.Char(key.Substring(3), Vector2.down, -1) : (Art.TryGet(key + "_front_idle_0") ?? Art.TryGet(key + "_0") ?? Art.TryGet(key));
                if (sp != null) return sp;
            }
            return null;
        }

        private static Sprite ItemPic(string id)
        {
            string icon = Rogue.Sim.Content.ItemIcon(id);
            return string.IsNullOrEmpty(icon) ? null : Art.TryGet(icon);
        }

        private void WikiBiomesPage(RectTransform body)
        {
            // The world's picture next to its sheet, and a click moves the cursor along
            // with a blank sheet waiting for the click: one window, two rooms of it.
            Rect br = body.rect;
            float rw = br.width, bh = br.height;
            // Before layout has run, the body's rect can be tiny or zero. A fixed 1800 by 740 is
            // used so the map still gets a sensible scale.
            if (rw < 100f || bh < 100f) { rw = 1800f; bh = 740f; }
            Vector2 TL = new Vector2(0f, 1f);
            Vector2 ms = TrailMap.Size;
            // The map is scaled to fit the body's height and whatever width is left after the
            // 556-wide notes and a 22 gap, whichever is tighter.
            float k = Mathf.Min(bh / ms.y, (rw - 556f - 22f) / ms.x);
            Rogue.Sim.World w = GameRoot.I != null ? GameRoot.I.world : null;
            bool ride = w != null && !w.run.town && !w.run.tutorial;
            wikiMap = TrailMap.Build(body);
            RectTransform mr = wikiMap.root;
            mr.anchorMin = mr.anchorMax = TL;
            mr.pivot = new Vector2(0.5f, 0.5f);
            mr.localScale = Vector3.one * k;
            // With a centre pivot, shifting by half the scaled size puts the map's top-left corner
            // at the body's top-left corner.
            mr.anchoredPosition = new Vector2(ms.x * k * 0.5f, -bh * 0.5f);
            mr.gameObject.AddComponent<MapTicker>().map = wikiMap;
            TrailMap.State st = new TrailMap.State
            {
                here = ride && w.run.path.Count > 0 ? w.run.path[w.run.path.Count - 1] : (w != null && w.run.town ? "home" : null),
                known = key => Meta.HasSeen("biome:" + key),
                pickable = key => true
            };
            if (ride) st.path.AddRange(w.run.path);
            Rogue.Sim.BiomeDef b = ride ? w.BountyBiome() : null;
            st.bounty = b != null ? b.key : null;
            wikiMap.Show(st);
            float left = ms.x * k + 22f;
            wikiSheet = UiKit.Rect(body, "Notes", TL, new Vector2(left, 0f), new Vector2(rw - left, bh), TL);
            // The chosen biome is set only when none has been chosen yet, so returning to this
            // page keeps the last choice.
            if (wikiBiome == null) wikiBiome = ride && st.path.Count > 0 ? st.path[st.path.Count - 1] : (Meta.HasSeen("biome:desert") ? "desert" : "home");
            wikiMap.onPick = key =>
            {
                // Picking the biome that is already shown does nothing: no sound and no rebuild of
                // the notes.
                if (key == wikiBiome) return;
                wikiBiome = key;
                Snd.Play("UiMove", 0.6f, 1f, 0.06f, 0f);
                wikiMap.Select(key);
                WikiBiomeNotes();
            };
            wikiMap.Select(wikiBiome);
            WikiBiomeNotes();
        }
    }
}
