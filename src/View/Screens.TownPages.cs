/*
 * Builds three overlays opened from the town: a graveyard of past runs, a trail map, and the
 * sheriff's ledger where buildings are paid for. Each one assigns `town` a new dimmed panel and
 * brings it to the front. When that panel has an Image, a click on it returns to ShowTown. The
 * graveyard reads Town.Deaths and OldRuns.Load and shows nine runs per page, using the gravesPage
 * field and a GravesPager for the page buttons. The ledger keeps ledgerPick between openings and
 * stores a CShop in `shop`. Word, Seal, Frame and Invest all go through that field, so they only
 * work once ShowLedger has set it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Rogue.Sim;

namespace Rogue.View
{
    public partial class Screens
    {
        // ------------------------------------------------------ graveyard
        void ShowGraves()
        {
            town = Panel("Town", new Color(0.02f, 0.01f, 0.005f, .78f));
            // Moving the new panel to the last sibling draws it over whatever screen was showing
            // before.
            town.SetAsLastSibling();
            var tarp = town.GetComponent<Image>();
            // The dimmed backdrop works as a button, so a click anywhere outside the card returns
            // to the town. The card and book carry their own inert button so clicks on them are
            // not passed up to this backdrop.
            if (tarp != null)
            {
                tarp.raycastTarget = true;
                var tarpButton = town.gameObject.AddComponent<Button>();
                tarpButton.transition = Selectable.Transition.None;
                tarpButton.onClick.AddListener(() => ShowTown());
            }
            var TL = new Vector2(0, 1);
            // The pager holds this Screens and the top-left anchor. Its PageBack and PageOn are
            // wired to the page buttons, and each row's CStat is given it as owner.
            var pager = new GravesPager { screens = this, TL = TL };

            // the plat, with the latest on it
            var cardImg = UiKit.Img(town, "Card", new Vector2(.5f, .5f), Vector2.zero, new Vector2(1240, 860), CardBg, Art.TryGet("ui_panel9"));
            // Aspect is not preserved, so the card stretches to the full 1240 by 860 box.
            cardImg.preserveAspect = false;
            cardImg.raycastTarget = true;
            cardImg.gameObject.AddComponent<Button>().transition = Selectable.Transition.None;
            // When the ui_panel9 sprite is found it is drawn nine-sliced in white; otherwise the
            // plain CardBg colour fill stays.
            if (cardImg.sprite != null) { cardImg.type = Image.Type.Sliced; cardImg.color = Color.white; }
            var card = cardImg.rectTransform;
            T(card, "The Graveyard", Art.Title, 40, Gold, new Vector2(44, -30), new Vector2(520, 52));
            T(card, "Your old adventures, newest first.", Art.Body, 22, Muted, new Vector2(46, -84), new Vector2(520, 30));
            // Pivoting the close button at its top-left makes its position count from the card's
            // top-left corner.
            var close = UiKit.Btn(card, "X", TL, new Vector2(1162, -30), new Vector2(52, 52), () => ShowTown(), 28);
            ((RectTransform)close.transform).pivot = TL;

            // Copying the death counts into a list lets them be sorted. The comparison puts the
            // highest count first, so counts 3, 7, 1 become 7, 3, 1.
            var tally = new List<KeyValuePair<string, int>>(Town.Deaths);
            tally.Sort((a, b) => b.Value.CompareTo(a.Value));
            // The total sums every killer, including those past the five that get tiles.
            int total = 0; foreach (var kv in tally) total += kv.Value;
            float tx = 600f;
            UiKit.Img(card, "Skull", TL, new Vector2(tx, -40), new Vector2(46, 46), Color.white, Art.TryGet("ui_skull")).rectTransform.pivot = TL;
            T(card, total.ToString(), Art.Title, 34, UiKit.Paper, new Vector2(tx + 54, -40), new Vector2(80, 46));
            // At most five killer tiles are drawn, 82 px apart and starting 140 px right of the
            // skull, so the third tile (k = 2) sits at x = 600 + 140 + 164 = 904. Fewer are drawn
            // when there are fewer killers.
            for (int k = 0; k < Mathf.Min(5, tally.Count); k++)
            {
                Sprite art; string arm, biome;
                // Killer resolves a death key into art and two strings; only the art is used for
                // these tiles.
                Killer(tally[k].Key, out art, out arm, out biome);
                var tile = UiTile(card, new Vector2(tx + 140 + k * 82, -28), new Vector2(72, 72), TileBg);
                // The mask clips figure art that is larger than the 72 px tile.
                tile.gameObject.AddComponent<RectMask2D>();
                if (art != null) UiKit.FitFigure(UiKit.Img(tile.transform, "Face", new Vector2(.5f, .5f), Vector2.zero, new Vector2(66, 66), Color.white, art), new Vector2(68, 68));
                UiKit.Txt(tile.transform, "N", "x" + tally[k].Value, Art.Title, 17, Gold, new Vector2(1, 0), new Vector2(-7, 5), new Vector2(50, 20), TextAnchor.LowerRight, true).rectTransform.pivot = new Vector2(1, 0);
            }
            var runs = OldRuns.Load();
            // This is ceiling division by the nine rows per page, with at least one page: 0 runs
            // give 1 page, 9 give 1, and 10 give 2.
            int pages = Mathf.Max(1, (runs.Count + 9 - 1) / 9);
            // Clamping keeps a stored page valid if the run list has shrunk. A gravesPage of 3
            // with only 2 pages becomes 1.
            gravesPage = Mathf.Clamp(gravesPage, 0, pages - 1);

            float top = -132f;
            if (runs.Count == 0) T(card, "No stone has your name on it yet. Ride out, and one will.", Art.Body, 26, UiKit.Paper, new Vector2(44, top - 200), new Vector2(1152, 60), TextAnchor.MiddleCenter);
            for (int k = 0; k < 9; k++)
            {
                // The run index comes from the page: on the second page, k = 0 gives i = 9. The
                // loop stops at the end of the list, so the last page can be short.
                int i = gravesPage * 9 + k;
                if (i >= runs.Count) break;
                var r = runs[i];
                float y = top - k * 70;
                var row = UiTile(card, new Vector2(40, y), new Vector2(1160, 62), k % 2 == 0 ? TileBg : new Color(.14f, .095f, .062f));
                var rp = row.transform;
                // The hero is found by comparing each hero's localised name with the stored
                // r.hero. When nothing matches, hd stays null and the row gets no face.
                var hd = Content.Heroes.Find(h => Loc.T(h.name) == r.hero);
                var fig = UiTile(rp, new Vector2(6, -4), new Vector2(54, 54), new Color(.07f, .045f, .03f));
                fig.gameObject.AddComponent<RectMask2D>();
                var face = hd != null ? Art.Char(hd.sprite, Vector2.down) : null;
                if (face != null) UiKit.FitFigure(UiKit.Img(fig.transform, "Face", new Vector2(.5f, .5f), Vector2.zero, new Vector2(50, 50), Color.white, face), new Vector2(60, 66));
                T(rp, r.hero, Art.Title, 22, Gold, new Vector2(72, -1), new Vector2(230, 30));
                // The outcome depends only on exact matches of r.how; any other value is treated
                // as turning back.
                bool died = r.how == "Died", won = r.how == "Finished the trail";
                string cKey = null; Sprite killerArt = null;
                // A killer is only looked up for deaths that recorded a cause, and it supplies
                // both the caption key and the second portrait.
                if (died && !string.IsNullOrEmpty(r.cause))
                {
                    Killer(r.cause, out killerArt, out cKey, out _);
                }
                string biome = Loc.T(r.biome);
                // For a killer, the localised key is cut at its first comma and only the part
                // before it is shown, followed by the localised biome.
                string where = won ? Loc.T("Rode the whole trail and came home.")
                    : died ? (cKey != null ? Loc.T("Killed by") + " " + Loc.T(cKey).Split(',')[0] + "  ·  " + biome
                        : Loc.T("Died") + "  ·  " + biome)
                    : Loc.T("Turned back") + "  ·  " + biome;
                // The line is green for a finished trail, red for a death, and muted otherwise.
                // The single-line refit only applies when T handed back an LText.
                var sub = T(rp, where, Art.Body, 20, won ? new Color(.62f, .86f, .50f) : died ? new Color(.93f, .58f, .48f) : Muted,
                    new Vector2(72, -34), new Vector2(520, 26), TextAnchor.MiddleLeft) as LText;
                if (sub != null) { sub.oneLine = true; sub.Refit(); }
                if (killerArt != null)
                {
                    var kfig = UiTile(rp, new Vector2(604, -4), new Vector2(54, 54), new Color(.07f, .045f, .03f));
                    kfig.gameObject.AddComponent<RectMask2D>();
                    UiKit.FitFigure(UiKit.Img(kfig.transform, "Face", new Vector2(.5f, .5f), Vector2.zero, new Vector2(50, 50), Color.white, killerArt), new Vector2(52, 52));
                }
                // Stats are handed to CStat from x = 690 with widths 108, 132 and 118.
                float stat = 690;
                var cs = new CStat { r = r, rt = rp, sx = stat, owner = pager };
                cs.Stat("ui_skull", r.kills.ToString(), 108);
                // A negative gold value leaves the coin stat out, just as a negative score leaves
                // the score out below.
                if (r.gold >= 0) cs.Stat("pk_coin", "$" + r.gold, 132);
                // Seconds are shown as minutes and zero-padded seconds with no hour roll-over: 125
                // gives "2:05" and 3725 gives "62:05".
                cs.Stat(null, (r.secs / 60) + ":" + (r.secs % 60).ToString("00"), 118);
                // N0 adds group separators, and the score is right-aligned against the row's right
                // end.
                if (r.score >= 0) T(rp, r.score.ToString("N0"), Art.Title, 22, Gold, new Vector2(1020, -14), new Vector2(128, 34), TextAnchor.MiddleRight);
            }
            // Page controls only appear with more than one page. Back is disabled on the first
            // page and forward on the last, and the label shows the page counting from 1.
            if (pages > 1)
            {
                var prev = UiKit.Btn(card, "<", TL, new Vector2(470, -784), new Vector2(64, 52), pager.PageBack, 28);
                ((RectTransform)prev.transform).pivot = TL; prev.interactable = gravesPage > 0;
                T(card, (gravesPage + 1) + " / " + pages, Art.Title, 24, UiKit.Paper, new Vector2(550, -784), new Vector2(140, 52), TextAnchor.MiddleCenter);
                var next = UiKit.Btn(card, ">", TL, new Vector2(706, -784), new Vector2(64, 52), pager.PageOn, 28);
                ((RectTransform)next.transform).pivot = TL; next.interactable = gravesPage < pages - 1;
            }
        }

        /// <summary>
        /// Opens the trail map inside a fresh dimmed panel, using the same backdrop-click return to
        /// the town as the other overlays.
        /// </summary>
        void ShowTownMap()
        {
            town = Panel("Town", new Color(.02f, .01f, .005f, .82f));
            town.SetAsLastSibling();
            var tarp = town.GetComponent<Image>();
            if (tarp != null)
            {
                tarp.raycastTarget = true;
                var tarpButton = town.gameObject.AddComponent<Button>();
                tarpButton.transition = Selectable.Transition.None;
                tarpButton.onClick.AddListener(() => ShowTown());
            }
            var tm = TrailMap.Build(town);
            var st = new TrailMap.State { here = "home" };
            // A biome counts as known if it is the outskirts, if Meta records it as seen, or if
            // Content reports it cleared.
            st.known = k => k == "outskirts" || Meta.HasSeen("biome:" + k) || Content.BiomeCleared(Content.BiomeByKey(k));
            tm.Select("outskirts");
            tm.Show(st);
            UiKit.Btn(tm.root, "X", new Vector2(1, 1), new Vector2(-70, -64), new Vector2(52, 52), () => ShowTown(), 28);
            // Plays "Cue" when that sound exists, otherwise falls back to "UiMove".
            Snd.Play(Snd.Has("Cue") ? "Cue" : "UiMove", .7f, 1, .06f, 0);
        }

        // ------------------------------------------------- the sheriff's ledger
        void ShowLedger()
        {
            town = Panel("Town", new Color(.02f, .01f, .005f, .78f));
            town.SetAsLastSibling();
            var tarp = town.GetComponent<Image>();
            if (tarp != null)
            {
                tarp.raycastTarget = true;
                var tarpButton = town.gameObject.AddComponent<Button>();
                tarpButton.transition = Selectable.Transition.None;
                tarpButton.onClick.AddListener(() => ShowTown());
            }
            var TL = new Vector2(0, 1);

            // the Sheriff's Ledger — its plate, on the frosted plank it now stands alone on
            var book = UiKit.Img(town, "Book", new Vector2(.5f, .5f), Vector2.zero, new Vector2(1500, 860), Color.white, Art.TryGet("ui_ledger"));
            book.raycastTarget = true;
            book.gameObject.AddComponent<Button>().transition = Selectable.Transition.None;
            var lb = book.rectTransform;
            // The shop takes the book's transform as its canvas. Word, Seal, Frame and Invest all
            // read `shop`, so nothing may call them before this line.
            shop = new CShop { screens = this, TL = TL, c = lb };
            // open on the raisable work, not on the town: a town is walked into, but a line is something you pay for,
            // so a book that opens dealt to the square opens where all your money is
            if (ledgerPick == null || Town.Get(ledgerPick) == null)
            {
                ledgerPick = null;
                // The building id is whatever follows the first colon in Town.Work. With no colon,
                // IndexOf returns -1 and the whole string is used.
                if (Town.Work != null) ledgerPick = Town.Work.Substring(Town.Work.IndexOf(':') + 1);
                if (ledgerPick == null) foreach (var id in Town.LedgerOrder)
                    if (!Town.PlanFor(id).done) { ledgerPick = id; break; }
                if (ledgerPick == null) ledgerPick = "sheriff";     // everything is built
            }

            Word(lb, "Dusty Hollow", Art.Title, 38, Ink, new Vector2(64, -42), new Vector2(420, 50), TextAnchor.MiddleLeft);
            Word(lb, "as planned by A. Reed, Sheriff", Art.Body, 20, InkSoft, new Vector2(470, -56), new Vector2(270, 30), TextAnchor.MiddleRight);
            Word(lb, "to the trail", Art.Body, 18, InkSoft, new Vector2(52, -452), new Vector2(160, 24), TextAnchor.MiddleLeft);

            // The top row lays out LedgerTop from y 330 and the bottom row LedgerBottom from y
            // 664. Both index LedgerX by position for each centre x, so LedgerX needs as many
            // entries as the longer row.
            for (int ri = 0; ri < 2; ri++)
            {
                string[] row = ri == 0 ? LedgerTop : LedgerBottom;
                float rowTop = ri == 0 ? 330 : 664;
                for (int bi = 0; bi < row.Length; bi++)
                {
                    string id = row[bi];
                    var b = Town.Get(id);
                    Town.PlanFor(id);
                    bool built = Town.IsBuilt(id), growing = Town.Raising(id), going = Town.Growing(id);
                    bool picked = id == ledgerPick;
                    float midx = LedgerX[bi];
                    var sketch = Art.TryGet("sk_" + id);
                    // Rows are laid out from the sketch's own pixel height, with 150 used when
                    // a building has no sketch.
                    float ph = sketch != null ? sketch.rect.height : 150f;
                    // The red frame around the picked building is sized from the sketch height.
                    // With ph = 150 and rowTop = 330, its top is at -(330 - 150 - 12) = -168 and
                    // it is 232 tall.
                    if (picked) Frame(new Vector2(midx - 17, -(rowTop - ph - 12)), new Vector2(210, ph + 82), InkRed, 3);
                    // A built building gets an extra skw_ seal drawn before its sketch. The sketch
                    // is opaque when built or being raised, and faded to 42% alpha otherwise.
                    if (built) Seal(lb, "skw_" + id, new Vector2(midx, -(rowTop - ph)), Color.white);
                    Seal(lb, "sk_" + id, new Vector2(midx, -(rowTop - ph)), built | growing ? Color.white : new Color(1, 1, 1, .42f));
                    Word(lb, b.name, Art.Body, 15, built ? Ink : InkSoft, new Vector2(midx - 16, -(rowTop + 4)), new Vector2(208, 24), TextAnchor.MiddleCenter);
                    var svcs = Town.ServicesOf(id);
                    svcs.RemoveAll(s => s.id == "h_nag");                   // the pennant, not a line you buy
                    if (growing || going)
                    {
                        Word(lb, "Under way", Art.Body, 18, InkRed, new Vector2(midx - 12, -(rowTop + 28)), new Vector2(200, 24), TextAnchor.MiddleCenter);
                    }
                    else if (svcs.Count > 0)
                    {
                        // Filled dots show owned services: tier + 1, capped at the number of
                        // services, or none when unbuilt. At tier 0 with three services, one dot
                        // is green and two are faint.
                        int taken = built ? Mathf.Min(svcs.Count, Town.TierOf(id) + 1) : 0;
                        for (int i = 0; i < svcs.Count && i < 3; i++)
                        {
                            var dot = UiKit.Img(lb, "Dot", TL, new Vector2(midx + 88 - 31 + i * 24, -(rowTop + 33)), new Vector2(14, 14), i < taken ? InkGreen : new Color(Ink.r, Ink.g, Ink.b, .22f));
                            dot.rectTransform.pivot = TL; dot.raycastTarget = false;
                        }
                    }
                    else
                    {
                        Word(lb, "The law", Art.Body, 18, InkSoft, new Vector2(midx - 12, -(rowTop + 28)), new Vector2(200, 24), TextAnchor.MiddleCenter);
                    }
                    // A transparent hit area covers the sketch and its captions, and a click picks
                    // this building through CBox.
                    var slabButton = UiKit.Img(lb, "Hit_" + id, TL, new Vector2(midx - 12, -(rowTop - ph - 10)), new Vector2(200, ph + 78), new Color(0, 0, 0, 0));
                    slabButton.rectTransform.pivot = TL;
                    slabButton.raycastTarget = true;
                    var slabHit = slabButton.gameObject.AddComponent<Button>();
                    slabHit.transition = Selectable.Transition.None;
                    string slabId = id;
                    slabHit.onClick.AddListener(new CBox { id = slabId, shop = shop }.Pick);
                }
            }
            string now = null;
            // The name stays null when the id in Town.Work does not resolve to a building.
            if (Town.Work != null) { var bb = Town.Get(Town.Work.Substring(Town.Work.IndexOf(':') + 1)); now = bb != null ? bb.name : null; }
            // The footer line follows the same order of checks: a job under way first, then open
            // lines left to pay for, then everything paid.
            Word(lb, now != null ? "The carpenters are at work. It stands when you are back from your next ride."
                : (Town.LedgerOpenLines ? "Pay for a line and the carpenters start today. One job at a time."
                    : "Every line is paid. Dusty Hollow is a town."), Art.Body, 22, now != null ? InkRed : InkSoft, new Vector2(64, -752), new Vector2(650, 64), TextAnchor.MiddleLeft);

            // Papers belong with the ledger, so its currency sits above the plan it buys.
            var papers = UiKit.Img(lb, "PaperIcon", TL, new Vector2(1036, -44), new Vector2(44, 48), Color.white, Art.TryGet("ui_paper") ?? Art.TryGet("ui_wanted"));
            papers.rectTransform.pivot = TL; papers.raycastTarget = false;
            // The paper balance sits at the top right, above the plan it pays for.
            Word(lb, "$" + Town.Papers, Art.Title, 36, Ink, new Vector2(1090, -44), new Vector2(120, 48), TextAnchor.MiddleLeft);
            var ledgerClose = UiKit.Btn(lb, "X", TL, new Vector2(1400, -42), new Vector2(52, 52), () => ShowTown(), 28);
            ((RectTransform)ledgerClose.transform).pivot = TL;

            // the plan itself, same ink, one register and full stops
            {
                // ledgerPick was resolved above, so Town.Get is expected to return a building
                // here; b.name relies on that.
                var id = ledgerPick;
                var b = Town.Get(id);
                var pl = Town.PlanFor(id);
                bool built = Town.IsBuilt(id);
                // Unlike the dot count, this is not capped by the number of services; the loop
                // below only compares each row index against it.
                int taken = built ? Town.TierOf(id) + 1 : 0;
                Word(lb, b.name, Art.Title, 30, Ink, new Vector2(1036, -122), new Vector2(400, 62), TextAnchor.MiddleLeft);
                Word(lb, b.owner, Art.Body, 22, InkSoft, new Vector2(1036, -186), new Vector2(400, 28), TextAnchor.MiddleLeft);
                Word(lb, !built ? (Town.Raising(id) ? "Going up." : "A staked lot.") : "Stands.", Art.Body, 22, !built ? InkRed : InkGreen, new Vector2(1036, -214), new Vector2(400, 28), TextAnchor.MiddleLeft);
                var rule = UiKit.Img(lb, "Rule", TL, new Vector2(1036, -254), new Vector2(400, 2), new Color(Ink.r, Ink.g, Ink.b, .5f));
                rule.rectTransform.pivot = TL; rule.raycastTarget = false;
                var svcs = Town.ServicesOf(id);
                svcs.RemoveAll(s => s.id == "h_nag");
                float y = -272f;
                if (svcs.Count == 0) Word(lb, "Posters, bounties and this book. Nothing here to pay for.", Art.Body, 22, InkSoft, new Vector2(1036, y), new Vector2(400, 84), TextAnchor.UpperLeft);
                for (int i = 0; i < svcs.Count && i < 3; i++)
                {
                    // A box is filled green when that service is owned. It is outlined red when it
                    // is the one the pending plan would give, and soft ink otherwise.
                    bool got = i < taken, pendingRow = pl.gives == svcs[i] && !pl.done;
                    // same plate, same ink as the box it is dealt on
                    Frame(new Vector2(1036, y - 5), new Vector2(22, 22), got ? InkGreen : pendingRow ? InkRed : InkSoft, 2);
                    if (got) { var sk = UiKit.Img(lb, "Fill", TL, new Vector2(1036 + 5, y - 10), new Vector2(12, 12), InkGreen); sk.rectTransform.pivot = TL; sk.raycastTarget = false; }
                    Word(lb, svcs[i].name, Art.Title, 22, got ? Ink : pendingRow ? InkRed : InkSoft, new Vector2(1036 + 36, y), new Vector2(364, 32), TextAnchor.MiddleLeft);
                    Word(lb, svcs[i].desc, Art.Body, 19, got ? Ink : InkSoft, new Vector2(1036 + 36, y - 32), new Vector2(364, 50), TextAnchor.UpperLeft);
                    // Each service takes 96 px, so three rows starting at -272 fit above the
                    // second rule at -572.
                    y -= 96f;
                }
                var rule2 = UiKit.Img(lb, "Rule", TL, new Vector2(1036, -572), new Vector2(400, 2), new Color(Ink.r, Ink.g, Ink.b, .5f));
                rule2.rectTransform.pivot = TL; rule2.raycastTarget = false;
                // Status is picked in priority order: done, under way, waiting, build, and
                // otherwise extend. It is empty when there is nothing to buy.
                string status = svcs.Count == 0 ? "" : pl.done ? "Finished." : pl.underWay ? "Under way" : pl.waiting ? "See it first" : pl.build ? "Build it" : "Extend it";
                Word(lb, status, Art.Title, 26, pl.done ? InkGreen : pl.underWay || pl.waiting ? InkRed : Ink, new Vector2(1036, -590), new Vector2(400, 40), TextAnchor.MiddleLeft);
                // The price button only appears when there is something to buy and the plan is
                // neither finished, under way nor waiting.
                if (svcs.Count > 0 && !pl.done && !pl.underWay && !pl.waiting)
                {
                    if (pl.gives != null) Word(lb, pl.gives.name, Art.Body, 22, InkSoft, new Vector2(1036, -630), new Vector2(400, 30), TextAnchor.MiddleLeft);
                    // Town.CanInvest decides whether the button is enabled. When it is not, the
                    // text colour and the note change with whether Town.Work is set.
                    var yes = Town.CanInvest(pl);
                    // Invest reads ledgerPick when clicked, not when the button is built.
                    var go = UiKit.Btn(lb, "$" + pl.cost, TL, new Vector2(1036, -676), new Vector2(400, 72), () => Invest(), 32);
                    ((RectTransform)go.transform).pivot = TL; go.interactable = yes;
                    var goTxt = go.GetComponentInChildren<Text>();
                    if (goTxt != null) goTxt.color = yes ? Gold : (Town.Work != null ? new Color(.62f, .55f, .46f) : new Color(1, .45f, .35f));
                    if (!yes)
                        Word(lb, Town.Work != null ? "One job at a time." : "Not enough money", Art.Body, 20, InkRed, new Vector2(1036, -756), new Vector2(400, 28), TextAnchor.MiddleCenter);
                }
            }
        }

        // The graveyard's lines and tiles, and the ledger's ink, seals and ruled boxes, each from
        // the helper that holds that panel's look.
        Text T(Transform parent, string text, Font f, int size, Color c, Vector2 pos, Vector2 box, TextAnchor a = TextAnchor.MiddleLeft) =>
            new TownPanel { screens = this, TL = new Vector2(0, 1) }.Label(parent, text, f, size, c, pos, box, a);
        /// <summary>
        /// A new TownPanel is made for every tile and label, carrying only this Screens and the
        /// top-left anchor.
        /// </summary>
        Image UiTile(Transform parent, Vector2 at, Vector2 size, Color col) => new TownPanel { screens = this, TL = new Vector2(0, 1) }.Box(parent, at, size, col);
        /// <summary>
        /// These ledger helpers go through the `shop` field, so they depend on ShowLedger having
        /// assigned it.
        /// </summary>
        Text Word(Transform parent, string text, Font f, int size, Color c, Vector2 at, Vector2 box, TextAnchor al) => shop.Word(parent, text, f, size, c, at, box, al);
        Image Seal(Transform parent, string sprite, Vector2 at, Color col) => shop.Seal(parent, sprite, at, col);
        void Frame(Vector2 at, Vector2 size, Color col, float th) => shop.Frame(at, size, col, th);
        /// <summary>
        /// The investment is for whichever building ledgerPick names at the moment of the call.
        /// </summary>
        void Invest() => new CInvest { id = ledgerPick, shop = shop }.Invest();

        // The graveyard's pager: the screens it turns and the corner its stats hang from.
        private sealed partial class GravesPager
        {
            public Screens screens;
            public Vector2 TL;
            /// <summary>
            /// Forwards to Screens.T so labels the pager adds share the graveyard's look.
            /// </summary>
            internal void T(Transform parent, string text, Font f, int size, Color c, Vector2 at, Vector2 box, TextAnchor a) => screens.T(parent, text, f, size, c, at, box, a);
        }

        /// <summary>
        /// True only when the settings screen exists and its object is active; HeroSelectOpen
        /// checks the hero screen the same way.
        /// </summary>
        bool SettingsOpen => settings != null && settings.gameObject.activeSelf;
        public bool HeroSelectOpen => heroes != null && heroes.gameObject.activeSelf;
    }
}
