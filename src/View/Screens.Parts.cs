/*
 * Builds the wanted-poster board, the wiki-sheet helpers, the ledger item grid and the small click
 * targets behind the route and town screens. BiomeSection centres one or two bosses across a
 * column and hands each to BoardCard, which stacks a poster's lines at fixed drops below its top
 * centre. The wiki helpers pin everything to a cursor's top-left corner and advance that cursor by
 * ref. LoreGrid.Section lays out ledger cells, records each one in ledgerSlots and queues unlock
 * animations for fresh entries. The route and town helpers change shared Screens state (routeSel,
 * townPick) and then call PickOnRoute or ShowTown to redraw.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Rogue.Sim;

namespace Rogue.View
{
    public partial class Screens
    {
        /// <summary>
        /// A boss counts as owned once "boss:" plus its id has been seen. An unowned card gets the
        /// dark poster, the unknown head and "? ? ?", then returns early, so it never shows the
        /// name, reward, HP, biome or stamp. Each card is 304 by 456 and sits at x along the
        /// cursor's current y.
        /// </summary>
        void BoardCard(EnemyDef d, BiomeDef b, float x, ref WikiCursor w)
        {
            var p = new Poster();
            bool owned = Meta.HasSeen("boss:" + d.id);
            p.back = UiKit.Img(ledgerGrid, "Poster", w.TL, new Vector2(x, w.y), new Vector2(304, 456), Color.white, Art.TryGet(owned ? "ui_poster" : "ui_poster_dark"));
            p.back.preserveAspect = false;
            // When the poster sprite is missing, a flat parchment or dark tint keeps the card
            // visible.
            if (p.back.sprite == null) p.back.color = owned ? new Color(0.89f, 0.82f, 0.64f) : new Color(0.34f, 0.27f, 0.20f);
            // Every later element is offset from this top-centre anchor, measured downward: WANTED
            // at -32, the plate at -88, the name at -296 and the reward at -362.
            p.TC = new Vector2(0.5f, 1);
            // the ink-headed bill above the photo
            if (Text("WANTED", Art.Poster, 44, owned ? Ink : new Color(0.16f, 0.11f, 0.08f), -32, 48, false, ref p) is LText h) { h.oneLine = true; h.Refit(); }
            // the photo plate, with the boss standing inside it
            var plate = UiKit.Img(p.back.transform, "Frame", p.TC, new Vector2(0, -88), new Vector2(200, 200), owned ? new Color(0.80f, 0.71f, 0.52f) : new Color(0.24f, 0.19f, 0.14f), null);
            var o = plate.gameObject.AddComponent<Outline>(); o.effectColor = owned ? Ink : new Color(0.12f, 0.08f, 0.06f); o.effectDistance = new Vector2(3, 3);
            // Clips the head to the 200 by 200 plate, so a larger sprite cannot spill over the
            // bill.
            plate.gameObject.AddComponent<RectMask2D>();
            bool head_is_a_real_portrait = false;
            var head = owned ? EnemyHead(d, out head_is_a_real_portrait) : Art.TryGet("ui_unknown");
            var img = UiKit.Img(plate.transform, "Head", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(192, 192), Color.white, head);
            img.preserveAspect = true;
            // EnemyHead reports whether it returned a true portrait. Anything else, such as a full
            // body sprite, is fitted whole inside 184 by 184, which leaves a margin within the 192
            // image.
            if (owned && !head_is_a_real_portrait && head != null) UiKit.FitFigure(img, new Vector2(184, 184));
            if (!owned) { Text("? ? ?", Art.Title, 24, new Color(0.13f, 0.09f, 0.07f), -304, 40, false, ref p); return; }
            Text(d.name, Art.Title, 20, Ink, -296, 54, true, ref p);
            // The amount comes from the biome's stage, so both bosses of one biome show the same
            // reward.
            Text("$" + World.BountyAt(b.stage) + " REWARD", Art.Poster, 30, InkRed, -362, 34, true, ref p);
            Text("HP " + BossHp(d), Art.Body, 20, Ink, -400, 22, true, ref p);
            Text(b.name, Art.Body, 18, InkSoft, -422, 20, true, ref p);
            if (Content.Beaten.Contains(d.id))
            {
                // the kill stamp: rotated crimson capitals over the bill
                var st = UiKit.Txt(p.back.transform, "Paid", "PAID", Art.Poster, 40, new Color(0.7f, 0.12f, 0.10f, 0.9f), p.TC, new Vector2(56, -256), new Vector2(170, 50), TextAnchor.MiddleCenter, false);
                // Moving the pivot to the middle makes the 14 degree tilt turn the stamp about its
                // centre rather than its top edge.
                st.rectTransform.pivot = new Vector2(0.5f, 0.5f); st.rectTransform.localRotation = Quaternion.Euler(0, 0, 14);
                if (st is LText f) { f.oneLine = true; f.Refit(); }
            }
        }
        /// <summary>
        /// Each poster line is a centred box 268 wide, which leaves 18 on each side of the 304
        /// card. With fit set, best fit may shrink the text down to 14 but never above the
        /// requested size.
        /// </summary>
        static Text Text(string s, Font f, int size, Color c, float yy, float h, bool fit, ref Poster p)
        { var t = UiKit.Txt(p.back.transform, "T", s, f, size, c, p.TC, new Vector2(0, yy), new Vector2(268, h), TextAnchor.MiddleCenter, false); if (fit) { t.resizeTextForBestFit = true; t.resizeTextMinSize = 14; t.resizeTextMaxSize = size; } return t; }
        void BiomeSection(BiomeDef b, float x, float w, ref WikiCursor wr)
        {
            // The heading stays "? ? ?" until the biome itself has been seen, even if its bosses
            // have.
            Head(Meta.HasSeen("biome:" + b.key) ? b.name : "? ? ?", x, w, ref wr);
            var bosses = new List<string> { b.boss }; if (b.boss2 != null) bosses.Add(b.boss2);
            // The group is centred in the column. With w 1800 and one boss, group = x + (1800 -
            // 304) / 2 = x + 748. With two bosses the width is 304 * 2 + 24 = 632, giving x + 584,
            // and the second card steps 328 (card plus gap). The cards drop 76 below the heading.
            float group = x + (w - (bosses.Count * 304f + (bosses.Count - 1) * 24f)) * 0.5f, top = wr.y; wr.y = top - 76f;
            for (int i = 0; i < bosses.Count; i++) BoardCard(Content.Enemy(bosses[i]), b, group + i * 328, ref wr);
            // Puts y back where it started, so the caller must move the cursor past the cards
            // itself.
            wr.y = top;
        }
        /// <summary>
        /// Draws the section heading at the cursor's anchor and current y; it does not move the
        /// cursor.
        /// </summary>
        void Head(string s, float x, float w, ref WikiCursor wr) => ColumnHead(s, x, w, wr.TL, wr.y);
        Text Label(string s, Font f, int size, Color c, float x, float y, float w, float h, TextAnchor a, ref SheetCursor t)
        {
            // Anchor and pivot are both the cursor's top-left, so x and y place the label's own
            // top-left corner relative to the sheet.
            var o = UiKit.Txt(wikiSheet, "T", s, f, size, c, t.TL, new Vector2(x, y), new Vector2(w, h), a, false);
            o.rectTransform.pivot = t.TL;
            // The minimum is capped at the size, so a label under 14 never gets a minimum larger
            // than its maximum. Text that overflows is cut off at the bottom.
            o.resizeTextForBestFit = true; o.resizeTextMinSize = Mathf.Min(size, 14); o.resizeTextMaxSize = size; o.verticalOverflow = VerticalWrapMode.Truncate;
            // The hand font is packed tighter so its wrapped lines fit the same boxes.
            if (f == TrailMap.Hand) o.lineSpacing = 0.85f;
            return o;
        }
        Image Plate(Sprite sp, float x, float y, float w, float h, Color c, ref SheetCursor t)
        {
            var o = UiKit.Img(wikiSheet, "I", t.TL, new Vector2(x, y), new Vector2(w, h), c, sp);
            // A null sprite leaves the rect in place but disables the image, so no blank white
            // square is drawn.
            o.rectTransform.pivot = t.TL; o.preserveAspect = true; o.enabled = sp != null;
            return o;
        }
        // a figure is bound in its own box and fitted without cropping any part of the shape
        void SheetFigure(Sprite sp, float x, float y, float w, float h, Color c, ref SheetCursor t)
        {
            // The box is created before the null check, so an entry without a sprite still takes
            // up its space.
            var f = UiKit.Rect(wikiSheet, "Fig", t.TL, new Vector2(x, y), new Vector2(w, h), t.TL);
            if (sp == null) return;
            UiKit.FitFigure(UiKit.Img(f, "I", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(w, h), c, sp), new Vector2(w, h));
        }
        void WikiRule(string s, float y, ref SheetCursor t)
        {
            // The heading is indented 34 and spans the sheet's inner width. A 2-pixel underline
            // sits 29 below its top, in the same red at 55 percent alpha.
            Label(s, Art.Title, 20, t.red, 34, y, t.IW, 28, TextAnchor.UpperLeft, ref t);
            var rule = UiKit.Img(wikiSheet, "Rule", t.TL, new Vector2(34, y - 29), new Vector2(t.IW, 2), new Color(t.red.r, t.red.g, t.red.b, 0.55f), null);
            rule.rectTransform.pivot = t.TL;
        }
        // a known/unknown row: a padlock pin where the entry has not been met, plate + copy where it has
        void Pin(Sprite icon, string name, bool open, string how, ref SheetCursor t)
        {
            var lock_ = Art.TryGet("ui_lock");
            // An unmet entry shows the padlock, dimmed brown, and its label gives the how-to hint
            // in faded ink in place of the name.
            Plate(open ? icon : lock_, 36, t.y, 32, 32, open ? Color.white : new Color(0.30f, 0.22f, 0.15f, 0.90f), ref t);
            Label(open ? name : how, Art.Body, 18, open ? t.ink : TrailMap.FadedInk, 80, t.y, t.IW - 46, 32, TextAnchor.MiddleLeft, ref t);
            // Each row is 32 tall plus a 6 gap.
            t.y -= 38;
        }

        // one ledger cell, kept in a list the screen owns so a hover can find the
        // cell it is sitting on without re-laying the whole grid
        class LedgerSlot { public RectTransform rt; public ItemKind kind; public string id; public bool locked, fresh; public string title, sub, body; public Sprite icon; }

        class LockAnim { public RectTransform rt; public Image icon, padlock; public Color from, to; public string key; public System.Action opened;
            public UnityEngine.UI.Graphic[] reveal; public float t = -1; }
        class Spark { public Image im; public Vector2 pos, vel; public float t, life; public bool rocket; public Color col; }
        // Cursors for the wiki pages: where a section is pinned and how far down it has come;
        // the sheet's also carry its inner width and inks. A poster is its back and top centre.
        struct WikiCursor { public Vector2 TL; public float y; }
        struct SheetCursor { public Vector2 TL; public float y; public float IW; public Color red, ink; }
        struct Poster { public Image back; public Vector2 TC; }
        // the ledger item grid. `y` walks the page as each section lays down;
        // total/open count every entry and the unlocked ones.
        class LoreGrid {
            /// <summary>
            /// The ledger grid receives this object's cells and labels, and its slot list and hover
            /// state are updated from here.
            /// </summary>
            public Screens screens;
            public float y;
            /// <summary>
            /// These counts only ever increase inside Section, so they add up across every section
            /// drawn with this grid.
            /// </summary>
            public int total, open;

            public Text Label(string text, Font f, int size, Color c, float x, float yy, float w, float h) {
                // Pinned to the ledger grid's top-left, with its own pivot at the top-left, so x
                // and yy are the text's corner.
                var t = UiKit.Txt(screens.ledgerGrid, "T", text, f, size, c, new Vector2(0, 1), new Vector2(x, yy), new Vector2(w, h), TextAnchor.UpperLeft, true);
                t.rectTransform.pivot = new Vector2(0, 1);
                return t;
            }

            public void Section(string head, Color col, IEnumerable<(ItemKind kind, string id, string icon, Rarity rar, bool seen)> items, float w, float h) {
                // Columns fill an 1800-wide page with a 10 gap. For w 96, cols = floor(1800 / 106)
                // = 16, the row spans 16 * 106 - 10 = 1686, and gx0 = round((1800 - 1686) / 2) =
                // 57 centres it.
                int i = 0, cols = Mathf.FloorToInt(1800 / (w + 10)), gx0 = Mathf.RoundToInt((1800 - (cols * (w + 10) - 10)) * 0.5f);
                // A null head skips the title and its 46 drop.
                if (head != null) { Label(head, Art.Title, 28, col, gx0, y, 900, 38); y -= 46; }
                // Unlocked entries come first and locked ones after, each group in its original
                // order. The items sequence is enumerated twice, so it must yield the same entries
                // each time.
                var walk = items.Where(q => !Content.Locked(q.id)).Concat(items.Where(q => Content.Locked(q.id))).ToList();
                bool gap = false;
                foreach (var it in walk)
                {
                    bool lk = Content.Locked(it.id);
                    bool flag = !lk && Meta.IsFresh("item:" + it.id);
                    // Only the first locked entry starts a fresh row. With 16 columns and i = 21,
                    // i % cols = 5, so i jumps by 11 to 32. Later locked entries run on from
                    // there.
                    if (lk && !gap) { gap = true; if (i % cols != 0) i += cols - i % cols; }
                    total++; if (!lk) open++;
                    var rc = Art.C(Content.RarityColor(it.rar));
                    var cell = UiKit.Img(screens.ledgerGrid, "Slot", new Vector2(0, 1), new Vector2(gx0 + (i % cols) * (w + 10), y - (i / cols) * (h + 10)), new Vector2(w, h),
                        new Color(0.13f, 0.08f, 0.05f, 1), null);
                    cell.rectTransform.pivot = new Vector2(0, 1);
                    // The edge is dull for locked entries, pale for seen ones, and otherwise the
                    // rarity colour at 0.9 alpha.
                    var eg = cell.gameObject.AddComponent<Outline>(); eg.effectColor = lk ? new Color(0.30f, 0.25f, 0.2f) : it.seen ? new Color(0.7f, 0.65f, 0.55f) : new Color(rc.r, rc.g, rc.b, 0.9f); eg.effectDistance = new Vector2(2, 2);
                    // A missing icon falls back to the plain slot art. Locked icons are tinted
                    // almost black beneath the padlock.
                    var img = UiKit.Img(cell.transform, "Icon", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(w - 18, h - 18), lk ? new Color(0.12f, 0.10f, 0.09f) : Color.white, Art.TryGet(it.icon) ?? Art.Get("ui_slot"));
                    img.preserveAspect = true;
                    if (lk) { var lsp = Art.TryGet("ui_lock"); if (lsp != null) UiKit.Img(cell.transform, "Lock", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(36, 36), Color.white, lsp); }
                    var slot = new LedgerSlot { rt = cell.rectTransform, kind = it.kind, id = it.id, locked = lk, fresh = flag };
                    // A fresh entry is drawn as if still locked and handed to an unlock animation
                    // keyed "item:" plus its id, which fades the icon from the dark tint to white.
                    if (flag)
                    {
                        // hold the slot's locked edge until the unlock animation opens it
                        var openEdge = eg.effectColor;
                        eg.effectColor = new Color(0.30f, 0.25f, 0.2f);
                        screens.AddLockAnim("item:" + it.id, cell.rectTransform, img, new Color(0.12f, 0.10f, 0.09f), Color.white, 36,
                            () => { slot.fresh = false; eg.effectColor = openEdge; if (screens.ledgerHover == slot) screens.ledgerHover = null; });
                    }
                    screens.ledgerSlots.Add(slot);
                    i++;
                }
                // Rounds up to whole rows, counting any padding cells skipped before the locked
                // group. For example i = 33 with 16 columns gives 3 rows. An empty list only drops
                // 20.
                y -= ((i + cols - 1) / cols) * (h + 10) + 20;
            }

            public Text TipText(Font f, int size, Color c, float x, float yy, float w, float h) {
                // Created empty on the tooltip panel and filled in later, shrinking to fit between
                // 14 and the given size.
                var t = UiKit.Txt(screens.ledgerTip, "T", "", f, size, c, new Vector2(0, 1), new Vector2(x, yy), new Vector2(w, h), TextAnchor.UpperLeft, true);
                t.rectTransform.pivot = new Vector2(0, 1);
                t.resizeTextForBestFit = true; t.resizeTextMinSize = 14; t.resizeTextMaxSize = size;
                return t;
            }
        }
        class RouteView {
            public TrailMap.State st;
            public Screens screens;

            public bool HasOption(string k) { return st.options.Contains(k); }
            /// <summary>
            /// A key that is not among the options gives an index of -1 to PickOnRoute.
            /// </summary>
            public void PickKey(string key) { screens.PickOnRoute(st.options.IndexOf(key)); }
            // plays the tick only when the selection changes onto a node
            public void HoverKey(string key)
            {
                // A null or unknown key gives -1, which clears the selection without a sound.
                int at = key != null ? st.options.IndexOf(key) : -1;
                if (at != screens.routeSel)
                {
                    screens.routeSel = at;
                    if (at >= 0) Snd.Play("UiMove", 0.5f);
                }
            }
        }
        class RouteCard {
            public int idx;
            public Transform t;
            public Vector2 TC;
            public RouteView route;

            public void Pick() { route.screens.PickOnRoute(idx); }
            public void Enter()
            {
                // The tick plays only when this card takes the selection from something else.
                if (route.screens.routeSel != idx) { route.screens.routeSel = idx; Snd.Play("UiMove", 0.5f); }
            }
            public void Exit()
            {
                // Clears the selection only if this card still holds it, so leaving a card after
                // another has taken over keeps the newer choice.
                if (route.screens.routeSel == idx) route.screens.routeSel = -1;
            }
            public UnityEngine.UI.Text Label(string s, Font f, int size, Color col, float y, float h, float w = 472, float x = 0, TextAnchor a = TextAnchor.MiddleCenter)
            {
                var lbl = UiKit.Txt(t, "L", s, f, size, col, TC, new Vector2(x, y), new Vector2(w, h), a, false);
                lbl.rectTransform.pivot = TC;
                // Best fit may shrink to half the size but never below 11.
                lbl.resizeTextForBestFit = true; lbl.resizeTextMinSize = Mathf.Max(11, size / 2); lbl.resizeTextMaxSize = size;
                lbl.verticalOverflow = VerticalWrapMode.Truncate;
                return lbl;
            }
        }
        class TownDesk {
            public Screens screens;
            public Vector2 TL;
            public RectTransform c;
            public float tw, gap;
            public string id;
            public float cardsW;
            public Town.Building b;

            public void Back() { screens.ShowTown(null); }
            public Text Label(Transform parent, string text, Font f, int size, Color col, Vector2 at, Vector2 box, TextAnchor al = TextAnchor.UpperLeft)
            { var t = UiKit.Txt(parent, "T", text, f, size, col, TL, at, box, al, true); t.rectTransform.pivot = TL; t.horizontalOverflow = HorizontalWrapMode.Wrap; t.verticalOverflow = VerticalWrapMode.Truncate; t.resizeTextForBestFit = true; t.resizeTextMinSize = Mathf.Max(12, size - 10); t.resizeTextMaxSize = size; return t; }
            public Image Box(Transform parent, Vector2 at, Vector2 size, Color col) { var im = UiKit.Img(parent, "Box", TL, at, size, col, null); im.rectTransform.pivot = TL; return im; }
            public void Close() { screens.ShowTown(null); }
            public Button Card(int i, bool on, System.Action click)
            {
                // Cards run right from x 300 in steps of tw + gap and are 300 tall, 110 below the
                // desk's top.
                var b = UiKit.Btn(c, "", TL, new Vector2(300 + i * (tw + gap), -110), new Vector2(tw, 300), click, 34);
                ((RectTransform)b.transform).pivot = TL;
                // Reuses the outline the button already carries. The picked card gets a thicker
                // gold edge.
                var o = b.GetComponent<Outline>(); o.effectColor = on ? Screens.Gold : new Color(0.45f, 0.33f, 0.20f); o.effectDistance = on ? new Vector2(4, 4) : new Vector2(2, 2);
                return b;
            }
            public void ActionButton(string label, bool ok, System.Action go)
            {
                // The pivot is top centre, so the button is centred under the row of cards, whose
                // total width is cardsW.
                var go_ = UiKit.Btn(c, label, TL, new Vector2(300 + cardsW * 0.5f, -436), new Vector2(460, 72), go, 30);
                ((RectTransform)go_.transform).pivot = new Vector2(0.5f, 1);
                go_.interactable = ok;
                var t = go_.GetComponentInChildren<Text>();
                // A disabled button also greys its label, so the state can be read without
                // hovering.
                if (t != null) t.color = ok ? Screens.Gold : new Color(0.6f, 0.52f, 0.44f);
            }
            public void Note(string s)
            {
                var w = Label(c, s, Art.Body, 26, Screens.Gold, new Vector2(300f, -450), new Vector2(cardsW, 44), TextAnchor.MiddleCenter);
                w.resizeTextMinSize = 16;
            }
            public void OpenLedger() { Snd.Play("UiMove", 0.7f); screens.ShowTown("ledger"); }
            public void Accept()
            {
                // Accepting does nothing until a card has been picked.
                if (screens.townPick == null)
                    return;
                Town.Accepted = screens.townPick;
                screens.townPick = null;
                // The accepted bounty is saved and the pick cleared before the screen closes.
                Meta.Save();
                Snd.Play("Buy", 0.8f);
                var wrld = GameRoot.I.world;
                var shr = wrld?.npcs.Find(n => n.talk == "sheriff" && n.kind == Interact.Town);
                screens.ShowTown(null);
                // The speech appears at the town sheriff if one is found, otherwise at the player,
                // or at the origin when there is no world.
                GameRoot.I.talk.Show(b.owner + "|" + TownTalk.OnBounty(Town.Accepted), shr != null ? shr.pos : wrld != null ? wrld.player.pos : Vector2.zero);
            }
        }
        class BountyPick {
            public string boss;
            public TownDesk desk;

            /// <summary>
            /// Storing the pick and reopening the same desk redraws it with the chosen card
            /// highlighted.
            /// </summary>
            public void Pick() { desk.screens.townPick = boss; Snd.Play("UiMove", 0.7f); desk.screens.ShowTown(desk.id); }
        }
        class ServiceRow {
            public Town.Service taken;
            public TownDesk desk;
        }
        class ServicePick {
            public bool open;
            public Town.Service sv;
            public ServiceRow row;

            public void Pick()
            {
                // A pick is refused when the service is closed, this row already has a service
                // taken, or the id is "h_nag".
                if (!open || row.taken != null || sv.id == "h_nag")
                {
                    // When nothing is taken yet, "h_nag" clears any pick and redraws the desk
                    // instead of failing, so it is never stored as a pick.
                    if (sv.id == "h_nag" && row.taken == null) { row.desk.screens.townPick = null; row.desk.screens.ShowTown(row.desk.id); return; }
                    Snd.Play("Fail", 0.6f, 1.2f);
                    return;
                }
                row.desk.screens.townPick = sv.id;
                Snd.Play("UiMove", 0.7f);
                row.desk.screens.ShowTown(row.desk.id);
            }
        }
        class ServiceBuy {
            public Town.Service sv;
            public TownDesk desk;

            public void Buy()
            {
                // On success the pick is cleared, the game saved and the desk redrawn. On failure
                // only the fail sound plays and nothing changes.
                if (Town.BuyService(sv.id))
                {
                    desk.screens.townPick = null;
                    Meta.Save();
                    Snd.Play("Buy", 0.9f);
                    desk.screens.ShowTown(desk.id);
                }
                else
                    Snd.Play("Fail", 0.6f, 1.2f);
            }
        }
        sealed partial class TownPanel {
            public Screens screens;
            public Vector2 TL;

            public void Back() { screens.ShowTown(null); }
            /// <summary>
            /// Same fitting rules as the desk label, but text is left-aligned and centred
            /// vertically by default.
            /// </summary>
            public Text Label(Transform parent, string text, Font f, int size, Color col, Vector2 at, Vector2 box, TextAnchor al = TextAnchor.MiddleLeft)
            { var t = UiKit.Txt(parent, "T", text, f, size, col, TL, at, box, al, true); t.rectTransform.pivot = TL; t.horizontalOverflow = HorizontalWrapMode.Wrap; t.verticalOverflow = VerticalWrapMode.Truncate; t.resizeTextForBestFit = true; t.resizeTextMinSize = Mathf.Max(12, size - 10); t.resizeTextMaxSize = size; return t; }
            public Image Box(Transform parent, Vector2 at, Vector2 size, Color col) { var im = UiKit.Img(parent, "Box", TL, at, size, col, null); im.rectTransform.pivot = TL; return im; }
            public void Close() { screens.ShowTown(null); }
        }
    }
}
