/*
 * Draws the whole in-run overlay: health, supplies, status line, gun box, active item, poker hand,
 * quest and tutorial cards, minimap, boss bar, pickup card, gear screen, unlock cards and
 * off-screen threat arrows. The constructor builds the fixed elements once, and Bind attaches a
 * World. Update must then run every frame: it does nothing until Bind has run, and it copies
 * player and world state into the elements. Event calls such as Toast, Banner, Notice, Fired, Hurt
 * and ScreenFlash only store text and a start time from Clock.Now, and Update turns each stored
 * time into a fade, shake or slide. The map tiles are rebuilt whenever the World's map object
 * changes, and the gear screen is built when the map opens and destroyed when it closes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using Rogue.Sim;

namespace Rogue.View
{
    // The in-run interface, built in code as uGUI elements on the HUD canvas.
    public class Hud
    {
        readonly Canvas canvas;
        readonly RectTransform root;
        /// <summary>
        /// The world being drawn. It stays null until Bind, and Update returns at once while it is
        /// null.
        /// </summary>
        World w;

        /// <summary>
        /// Shorthand anchor points, named for the corner or edge they mark. They serve both as
        /// anchors and as pivots, and the constructor compares children against BR to find the
        /// bottom-right groups.
        /// </summary>
        static readonly Vector2 TL = new Vector2(0, 1), TR = new Vector2(1, 1), BL = new Vector2(0, 0), BR = new Vector2(1, 0),
                                TC = new Vector2(0.5f, 1), BC = new Vector2(0.5f, 0), MID = new Vector2(0.5f, 0.5f);

        /// <summary>
        /// Hearts are laid out ten to a row, so 14 gives two rows. Pips go fifteen to a row. The
        /// nine slot backs carry the labels 1 to 9.
        /// </summary>
        const int MaxHearts = 14, MaxPips = 30, MaxSlots = 9;
        static readonly Color CardCol = new Color(0.130f, 0.080f, 0.050f, 0.96f), Soft = new Color(0.94f, 0.90f, 0.82f);

        /// <summary>
        /// These pools are filled once in Build, and Update only enables, disables or restyles
        /// them, so no elements are created per frame.
        /// </summary>
        readonly List<Image> hearts = new List<Image>(), pips = new List<Image>(), relicIcons = new List<Image>();
        readonly List<Image> slotIcons = new List<Image>(), slotBacks = new List<Image>(), utilPips = new List<Image>();
        readonly List<Text> cards = new List<Text>();
        readonly List<Image> cardBacks = new List<Image>();
        /// <summary>
        /// Index of the next card face CardDrawn will fill. After five it wraps to zero, and
        /// wrapping clears the row.
        /// </summary>
        int cardsShown;
        Image utilShade; Text handT;
        Color handCol;
        /// <summary>
        /// Starts far in the past so the called-hand label, which shows for three seconds, is off
        /// at first.
        /// </summary>
        float handT0 = -99;
        /// <summary>
        /// -1 differs from any count of zero or more, so the first Update after Bind always
        /// refreshes the wanted strip and the map's horizontal position.
        /// </summary>
        int wantedShown = -1;
        RectTransform strip;
        float phoneX; bool phoneGun;   // touch layout: the bottom-right groups move to bottom-centre, the gun box to the top-left

        Text paperT, keysT, dynT, goldT, floorT, ammoT, weaponT, promptT, toastT, smallT, bannerT, bannerSubT, bossT, statusT, debugT, hintT;
        Image paperI;
        RectTransform questCard; Text questA, questOr, questB;
        Text itemName, itemKind, itemStats, itemDesc;
        Image weaponIcon, utilIcon, utilBack, bossFill, bossBack, flash, reloadFill, reloadSweet, cursor, vignette, danger, itemIcon, weaponPanel;
        Text timeT, clockT; Image clockIcon;
        RectTransform mapContent; Image wantedBack; Text wantedT;
        RectTransform relicRow, mapRoot, reloadRoot, itemCard, pipRow;
        FloorMap builtFor;
        RectTransform itemGrid, tipGrid; string itemGridFor; float itemGridH;
        RectTransform noticeBox; CanvasGroup noticeGroup; Text noticeT;
        /// <summary>
        /// A start time of -9 with a 3 second life puts the notice's age past its life, so the card
        /// starts hidden.
        /// </summary>
        float noticeT0 = -9f, noticeLife = 3f;
        Image campDark; Text campT;
        /// <summary>
        /// Same trick as the notice: the save dimmer starts expired until CampDark stamps a new
        /// start time.
        /// </summary>
        float campT0 = -9f, campLife = 1.5f;
        Vector2 lastMouse;
        Text travelT;
        /// <summary>
        /// questKey is the quest already handled, questSeen records that one quest has been shown
        /// this town visit, and questT0 is when its hail began.
        /// </summary>
        bool questSeen; string questKey = ""; float questT0 = -99f;
        /// <summary>
        /// QuestHail is how many seconds the "NEW QUEST" banner runs before the card starts
        /// sliding. QuestSlide is how long the slide itself takes.
        /// </summary>
        const float QuestHail = 2.4f, QuestSlide = 0.5f;
        /// <summary>
        /// Stamps for Toast, Small and Banner. -9 keeps every Fade age beyond its life until the
        /// first real call.
        /// </summary>
        float toastT0 = -9f, smallT0 = -9f, bannerT0 = -9f;
        float cardTop = 392f;   // where the pickup card's top edge sits, so the prompt line can clear it

        /// <summary>
        /// Set from outside to hold the map open the way holding Tab does. While paused is true,
        /// neither mapHold nor Tab opens the map.
        /// </summary>
        [System.NonSerialized] public bool mapHold;
        [System.NonSerialized] public bool paused;

        /// <summary>
        /// tutStep keeps the last tutorial step that was not "corridor". tutShown is the text
        /// currently laid out, used to detect a change, and tutT0 times the card's pop.
        /// </summary>
        Image youMark; RectTransform tutBox, tutText; string tutShown, tutStep; float tutT0;
        Text utilKeyT, tabHintT;
        RectTransform gear, tip, unlockCard; Image tipIcon;
        bool gearOpen; Text tipName, tipKind, tipDesc, tipAmmo, tipSpare;
        readonly List<Text> tipStats = new List<Text>();
        readonly List<Image> tipStatIcons = new List<Image>();
        /// <summary>
        /// The gear slot under the pointer last frame. The tooltip is refilled only when this
        /// changes.
        /// </summary>
        GearSlot hovered;
        /// <summary>
        /// One clickable square on the gear screen. gun is set only for carried weapons, so the
        /// tooltip can show their live magazine and reserve.
        /// </summary>
        class GearSlot { public RectTransform rt; public ItemKind kind; public string id; public WeaponInst gun; public Outline ol; }
        readonly Dictionary<int, Image> mapCells = new Dictionary<int, Image>();
        readonly List<Image> mapLinks = new List<Image>();
        readonly List<GameObject> mapIcons = new List<GameObject>();
        /// <summary>
        /// Every room tile and gap filler is stored with its room, so UpdateMap can colour, hide
        /// and click-test tiles per room without rebuilding them.
        /// </summary>
        readonly List<(Room room, Image img)> mapTiles = new List<(Room, Image)>();
        readonly List<(Link link, Image img)> mapDoors = new List<(Link, Image)>();
        readonly List<(Room room, GameObject go)> mapMarks = new List<(Room, GameObject)>();
        /// <summary>
        /// Eased between 1 (corner minimap) and 2.6 (open map) and applied as mapRoot's scale.
        /// </summary>
        float mapZoom = 1f;
        readonly List<GearSlot> gearSlots = new List<GearSlot>();
        /// <summary>
        /// Unlocks waiting to be announced, one card at a time. UpdateUnlock treats kind 4 as a
        /// hero and kind 2 as something picked on the hero screen.
        /// </summary>
        readonly Queue<(string id, int kind)> unlocks = new Queue<(string, int)>();
        float unlockT0 = -99;
        const float UnlockLife = 7f;

        readonly List<Image> passIcons = new List<Image>(), bubbles = new List<Image>();
        /// <summary>
        /// Live threat marks, capped at twelve by Threat. threatImgs is the arrow pool reused for
        /// them each frame.
        /// </summary>
        readonly List<ThreatMark> threats = new List<ThreatMark>();
        readonly List<Image> threatImgs = new List<Image>();
        /// <summary>
        /// t is the remaining life in seconds. UpdateThreats counts it down and removes the mark at
        /// zero.
        /// </summary>
        class ThreatMark { public Vector2 pos; public float t; }

        /// <summary>
        /// bannerLife, flashT0 and flashLife are set by Banner and ScreenFlash. goldShown is the
        /// gold figure as currently displayed, which rolls toward the real amount.
        /// </summary>
        float bannerLife, flashT0, flashLife, goldShown;
        Color flashCol;

        /// <summary>
        /// True while the map and gear screen are held open this frame, as decided in UpdateMap.
        /// </summary>
        public bool MapOpen { get; private set; }

        /// <summary>
        /// Builds every fixed element, applies the touch layout when TouchPad.On, and then shifts
        /// corner-anchored groups inward by the edge inset. The order matters: the inset loop must
        /// see the final anchors left by the touch rearrangement.
        /// </summary>
        public Hud()
        {
            // Re-anchors a rect to the top-left corner and uses that corner as its pivot too, so
            // `at` is measured from the screen's top-left to the element's own top-left.
            void TopLeft(RectTransform r, Vector2 at)
            {
                r.anchorMin = r.anchorMax = TL;
                r.pivot = TL;
                r.anchoredPosition = at;
            }

            canvas = UiKit.Canvas("HUD", 10);
            // The touch layout uses a smaller reference resolution of 1600x900 for the scaler.
            if (TouchPad.On)
                canvas.GetComponent<CanvasScaler>().referenceResolution = new Vector2(1600, 900);
            root = (RectTransform)canvas.transform;
            Build();
            // Moves every root child anchored exactly at bottom-right to bottom-centre, offset 190
            // px right. The gun box, slots, cards and hand label are then re-pinned to a left
            // column under the hearts. The loop also moves the weapon panel, but TopLeft
            // overwrites that afterwards.
            if (TouchPad.On)
            {
                phoneX = 190f;
                // Enumerating a RectTransform visits only its direct children, which here are the
                // top-level HUD groups.
                foreach (RectTransform c in root)
                {
                    if (c.anchorMin == BR && c.anchorMax == BR)
                    {
                        c.anchorMin = c.anchorMax = BC;
                        c.anchoredPosition += new Vector2(phoneX, 0);
                    }
                }
                phoneGun = true;
                TopLeft(weaponPanel.rectTransform, new Vector2(24, -168));
                // The slots sit 64 px apart from x = 24, so slot 2 lands at (152, -308). Update
                // later recomputes these positions with the inset added.
                for (int i = 0; i < slotBacks.Count; i++) TopLeft(slotBacks[i].rectTransform, new Vector2(24 + i * 64, -308));
                // The touch layout puts the five card faces 50 px apart in a row below the slots.
                for (int i = 0; i < cardBacks.Count; i++) TopLeft(cardBacks[i].rectTransform, new Vector2(24 + i * 50, -350));
                TopLeft(handT.rectTransform, new Vector2(24, -414));
                handT.alignment = TextAnchor.UpperLeft;
            }
            // nudge every corner- and edge-anchored group inward past the screen's safe-area edge
            var pe = UiKit.Edge - 24f;
            // Below half a pixel the shift is skipped entirely.
            if (pe > 0.5f)
                foreach (RectTransform c in root)
                {
                    // Stretched elements such as the vignette and flash, and elements left at the
                    // origin that Update places by screen point (cursor, hint, reload bar), are
                    // not shifted. A centred axis (anchor 0.5) gets no shift on that axis.
                    if (c.anchorMin != c.anchorMax || c.anchoredPosition == Vector2.zero) continue;
                    var ax = c.anchorMin;
                    c.anchoredPosition += new Vector2(ax.x == 0 ? pe : ax.x == 1 ? -pe : 0,
                                                      ax.y == 0 ? pe : ax.y == 1 ? -pe : 0);
                }
        }
        /// <summary>
        /// Hides or shows the whole HUD canvas. Update's own per-element logic is unaffected.
        /// </summary>
        public void Show(bool on) => canvas.gameObject.SetActive(on);

        /// <summary>
        /// Attaches a new world. Clearing builtFor forces UpdateMap to rebuild the map tiles.
        /// Snapping goldShown stops the counter rolling from the previous world's amount. The
        /// leftover hand of cards is hidden.
        /// </summary>
        public void Bind(World world)
        {
            w = world; builtFor = null; cardsShown = 0;
            goldShown = world.player.gold; wantedShown = -1;
            for (int i = 0; i < cards.Count; i++) { cards[i].gameObject.SetActive(false); cardBacks[i].gameObject.SetActive(false); }
        }

        /// <summary>
        /// Makes a square icon whose pivot equals its anchor, so pos offsets the icon's matching
        /// corner from the parent's corner. A null sprite name gives a plain white square.
        /// </summary>
        Image Icon(Transform parent, string name, Vector2 anchor, Vector2 pos, float size, string sprite)
        {
            var i = UiKit.Img(parent, name, anchor, pos, new Vector2(size, size), Color.white, sprite != null ? Art.Get(sprite) : null);
            i.rectTransform.pivot = anchor;   // keep the icon's OWN anchor
            return i;
        }
        /// <summary>
        /// Same anchoring rule as Icon, for an empty Text that callers fill in later.
        /// </summary>
        Text Label(Transform parent, string name, Font f, int size, Color c, Vector2 anchor, Vector2 pos, Vector2 box, TextAnchor align)
        {
            var t = UiKit.Txt(parent, name, "", f, size, c, anchor, pos, box, align);
            t.rectTransform.pivot = anchor;
            return t;
        }

        /// <summary>
        /// Creates all persistent elements under root. Sibling order is draw order, so the vignette
        /// is made first (drawn behind everything) and the flash and cursor last. Elements created
        /// later by other methods land above these unless moved.
        /// </summary>
        void Build()
        {
            vignette = UiKit.Img(root, "Vignette", MID, Vector2.zero, Vector2.zero, new Color(0.08f, 0.04f, 0.02f, 0.35f), Art.Vignette);
            UiKit.Stretch(vignette.rectTransform); vignette.preserveAspect = false;
            // The low-health tint reuses the vignette art, starts clear, and is scaled 1.35x so it
            // reaches past the screen edges.
            danger = UiKit.Img(root, "Danger", MID, Vector2.zero, Vector2.zero, Color.clear, Art.Vignette);
            UiKit.Stretch(danger.rectTransform);
            danger.preserveAspect = false;
            danger.rectTransform.localScale = new Vector3(1.35f, 1.35f, 1);

            for (int i = 0; i < MaxHearts; i++)
            {
                // Ten hearts per row, 52 px apart, with rows 50 px apart. Heart 12 sits at (24 +
                // 2*52, -20 - 50) = (128, -70).
                var h = Icon(root, "Heart" + i, TL, new Vector2(24 + (i % 10) * 52, -20 - (i / 10) * 50), 48, "ui_heart_full");
                hearts.Add(h);
            }
            // Keys, dynamite, gold and paper counters in one row, each icon followed by its label
            // about 40 px to the right.
            strip = UiKit.Rect(root, "Supplies", TL, new Vector2(24, -80), new Vector2(460, 40));
            strip.pivot = TL;   // top-left: under the hearts
            Icon(strip, "KeyI", TL, new Vector2(0, 0), 34, "pk_key");
            keysT = Label(strip, "Keys", Art.Title, 30, UiKit.Paper, TL, new Vector2(40, 2), new Vector2(64, 38), TextAnchor.UpperLeft);
            Icon(strip, "DynI", TL, new Vector2(108, 0), 34, "pk_dynamite");
            dynT = Label(strip, "Dyn", Art.Title, 30, UiKit.Paper, TL, new Vector2(148, 2), new Vector2(64, 38), TextAnchor.UpperLeft);
            Icon(strip, "GoldI", TL, new Vector2(216, 0), 34, "pk_coin");
            goldT = Label(strip, "Gold", Art.Title, 30, new Color(1f, 0.85f, 0.4f), TL, new Vector2(256, 2), new Vector2(100, 38), TextAnchor.UpperLeft);
            paperI = Icon(strip, "PaperI", TL, new Vector2(364, -1), 34, "ui_paper");
            paperT = Label(strip, "Paper", Art.Title, 30, UiKit.Paper, TL, new Vector2(402, 2), new Vector2(70, 38), TextAnchor.UpperLeft);
            statusT = Label(root, "Status", Art.Body, 24, new Color(1f, 0.8f, 0.5f), TL, new Vector2(24, -128), new Vector2(620, 30), TextAnchor.UpperLeft);
            statusT.horizontalOverflow = HorizontalWrapMode.Overflow;

            tabHintT = Label(root, "TabHint", Art.Body, 24, new Color(0.95f, 0.89f, 0.76f, 0.7f), BL, new Vector2(24, 22), new Vector2(420, 30), TextAnchor.LowerLeft);
            tabHintT.text = "";

            // At -358 and 132 wide, the active-item box ends 14 px left of the 320-wide gun box,
            // whose left edge is at -24 - 320 = -344.
            utilBack = UiKit.Img(root, "Active", BR, new Vector2(-358, 24), new Vector2(132, 132), new Color(0.1f, 0.06f, 0.04f, 0.78f), Art.TryGet("ui_panel9"));
            utilBack.rectTransform.pivot = BR;   // bottom-right, left of the gun box
            utilBack.preserveAspect = false;
            // When the panel sprite exists, it is nine-sliced and untinted. Without it, the flat
            // translucent colour remains.
            if (utilBack.sprite != null) { utilBack.type = Image.Type.Sliced; utilBack.color = Color.white; }
            utilIcon = UiKit.Img(utilBack.transform, "Icon", BC, new Vector2(0, 50), new Vector2(68, 68), Color.white);
            utilIcon.rectTransform.pivot = BC;   // keep the icon's OWN anchor
            // a dark veil over the icon, filled from the top by the share of rooms still to go
            utilShade = UiKit.Img(utilIcon.transform, "Shade", MID, Vector2.zero, new Vector2(68, 68), new Color(0.04f, 0.02f, 0.01f, 0.72f), Art.White);
            // A vertical fill from origin 1 (the top) grows the shade downward. Update sets
            // fillAmount to the share of rooms still needed.
            utilShade.type = Image.Type.Filled; utilShade.fillMethod = Image.FillMethod.Vertical; utilShade.fillOrigin = 1;
            UiKit.Img(utilBack.transform, "KeyCap", TL, new Vector2(6, -6), new Vector2(24, 24), Color.white, Art.TryGet("ui_key_space")).rectTransform.pivot = TL;
            utilKeyT = Label(utilBack.transform, "State", Art.Title, 20, UiKit.Paper, BC, new Vector2(0, 6), new Vector2(128, 26), TextAnchor.MiddleCenter);
            utilKeyT.rectTransform.pivot = BC;
            // The pool holds five pips. Update resizes them to fit and shows only as many as the
            // item's room cost.
            for (int i = 0; i < 5; i++)
            {
                var p = UiKit.Img(utilBack.transform, "Pip" + i, BL, new Vector2(12 + i * 22, 34), new Vector2(18, 8), Color.white);
                p.rectTransform.pivot = BL;
                utilPips.Add(p);
            }

            // bottom-right: the gun box
            weaponPanel = UiKit.Img(root, "Weapon", BR, new Vector2(-24, 24), new Vector2(320, 132), new Color(0.1f, 0.06f, 0.04f, 0.78f), Art.TryGet("ui_panel9"));
            weaponPanel.rectTransform.pivot = BR;
            weaponPanel.preserveAspect = false;
            if (weaponPanel.sprite != null) { weaponPanel.type = Image.Type.Sliced; weaponPanel.color = Color.white; }
            weaponIcon = UiKit.Img(weaponPanel.transform, "Icon", new Vector2(0, 1), new Vector2(14, -14), new Vector2(104, 52), Color.white);
            weaponT = Label(weaponPanel.transform, "Name", Art.Title, 22, UiKit.Paper, BL, new Vector2(18, 14), new Vector2(284, 30), TextAnchor.LowerLeft);
            // Best-fit lets long gun names shrink from 22 down to 14 instead of being cut off.
            weaponT.horizontalOverflow = HorizontalWrapMode.Wrap;   // long names wrap onto two lines
            weaponT.resizeTextForBestFit = true; weaponT.resizeTextMinSize = 14; weaponT.resizeTextMaxSize = 22;
            ammoT = Label(weaponPanel.transform, "Ammo", Art.Title, 30, UiKit.Paper, TR, new Vector2(-18, -14), new Vector2(170, 36), TextAnchor.UpperRight);
            pipRow = UiKit.Rect(weaponPanel.transform, "Pips", TR, new Vector2(-14, -52), new Vector2(170, 36));
            pipRow.pivot = TR;
            for (int i = 0; i < MaxPips; i++)
            {
                var p = UiKit.Img(pipRow, "Pip" + i, TR, new Vector2(-(i % 15) * 11, -(i / 15) * 20), new Vector2(8, 16), Color.white, Art.TryGet("ui_bullet"));
                p.rectTransform.pivot = TR;
                pips.Add(p);
            }

            // weapon slots: a numbered row above the gun box
            for (int i = 0; i < MaxSlots; i++)
            {
                // Slot i sits (8 - i) * 64 px left of the gun box's right edge. Update re-packs
                // them by the actual weapon count.
                var back = UiKit.Img(root, "Slot" + i, BR, new Vector2(-24 - (MaxSlots - 1 - i) * 64, 164), new Vector2(56, 34), new Color(0.1f, 0.06f, 0.04f, 0.7f));
                back.rectTransform.pivot = BR;
                var icon = UiKit.Img(back.transform, "Icon", MID, new Vector2(9, -2), new Vector2(32, 16), Color.white);
                UiKit.Txt(back.transform, "N", (i + 1).ToString(), Art.Body, 12, new Color(1, 1, 1, 0.7f), TL, new Vector2(7, -7), new Vector2(12, 12), TextAnchor.MiddleCenter);
                slotBacks.Add(back); slotIcons.Add(icon);
            }

            for (int i = 0; i < 5; i++)
            {
                // the dealt poker hand: five card faces above the slots
                var back = UiKit.Img(root, "CardBg" + i, BR, new Vector2(-24 - (4 - i) * 50, 206), new Vector2(42, 56), new Color(0.97f, 0.95f, 0.88f));
                back.rectTransform.pivot = BR;
                var t = UiKit.Txt(back.transform, "Card", "", Art.Title, 18, Color.black, MID, Vector2.zero, new Vector2(42, 56), TextAnchor.MiddleCenter, false);
                back.gameObject.SetActive(false);
                cards.Add(t); cardBacks.Add(back);
            }
            // The called-hand label sits above the card row. Update shows it only for a Dead Man's
            // Hand gun.
            handT = Label(root, "Hand", Art.Title, 24, UiKit.Paper, BR, new Vector2(-24, 266), new Vector2(360, 30), TextAnchor.LowerRight);  // above the 5-card row

            // The town quest card. It is built hidden, and UpdateQuest sizes, fills and slides it.
            var quest = UiKit.Img(root, "Quest", TR, new Vector2(-24, -24), new Vector2(470, 176), new Color(0.08f, 0.05f, 0.03f, 0.88f), Art.TryGet("ui_panel9"));
            quest.rectTransform.pivot = TR;
            quest.preserveAspect = false;
            if (quest.sprite != null) { quest.type = Image.Type.Sliced; quest.color = new Color(1, 1, 1, 0.95f); }
            questCard = quest.rectTransform;
            Label(questCard, "Tag", Art.Title, 20, new Color(0.85f, 0.62f, 0.32f), TL, new Vector2(26, -16), new Vector2(420, 28), TextAnchor.UpperLeft).text = "TASK";
            questA = Label(questCard, "Title", Art.Title, 32, new Color(1f, 0.9f, 0.62f), TL, new Vector2(26, -44), new Vector2(430, 40), TextAnchor.UpperLeft);
            questOr = Label(questCard, "Or", Art.Title, 24, new Color(0.85f, 0.62f, 0.32f), TL, new Vector2(50, -84), new Vector2(400, 32), TextAnchor.UpperLeft);
            questB = Label(questCard, "Hunt", Art.Title, 32, new Color(1f, 0.9f, 0.62f), TL, new Vector2(26, -116), new Vector2(430, 40), TextAnchor.UpperLeft);
            questCard.gameObject.SetActive(false);

            // a notice card in the top band, under the boss bar and toast lines
            var notice = UiKit.Img(root, "Notice", TC, new Vector2(0, -210), new Vector2(860, 96), new Color(0.08f, 0.05f, 0.03f, 0.92f), Art.TryGet("ui_panel9"));
            notice.rectTransform.pivot = TC;
            notice.preserveAspect = false;
            // Both the image and its CanvasGroup ignore raycasts, so the notice never swallows
            // clicks meant for the game or the gear screen.
            notice.raycastTarget = false;
            if (notice.sprite != null) { notice.type = Image.Type.Sliced; notice.color = new Color(1, 1, 1, 0.97f); }
            noticeBox = notice.rectTransform;
            // The CanvasGroup lets UpdateNotice fade the panel and its text together with a single
            // alpha.
            noticeGroup = notice.gameObject.AddComponent<CanvasGroup>();
            noticeGroup.blocksRaycasts = false;
            noticeT = UiKit.Txt(noticeBox, "T", "", Art.Body, 28, new Color(1f, 0.9f, 0.66f), MID, Vector2.zero, new Vector2(800, 80), TextAnchor.MiddleCenter);
            noticeT.resizeTextForBestFit = true; noticeT.resizeTextMinSize = 18; noticeT.resizeTextMaxSize = 28;
            notice.gameObject.SetActive(false);

            // A 40 px strip in the map's corner. When it is shown, Update moves the map 46 px
            // further left so the two sit side by side.
            wantedBack = UiKit.Img(root, "WantedBack", TR, new Vector2(-24, -24), new Vector2(40, 214), new Color(0.35f, 0.04f, 0.03f, 0.85f), Art.TryGet("ui_panel9"));
            wantedBack.rectTransform.pivot = TR;
            wantedBack.preserveAspect = false;
            if (wantedBack.sprite != null) { wantedBack.type = Image.Type.Sliced; wantedBack.color = new Color(1f, 0.55f, 0.5f, 0.95f); }
            wantedT = UiKit.Txt(wantedBack.transform, "Wanted", "", Art.Title, 24, new Color(1f, 0.9f, 0.75f), MID, Vector2.zero, new Vector2(40, 210), TextAnchor.MiddleCenter, false);
            wantedT.lineSpacing = 0.78f;   // one letter per row, tight
            wantedT.horizontalOverflow = HorizontalWrapMode.Overflow;
            wantedT.verticalOverflow = VerticalWrapMode.Overflow;
            wantedBack.gameObject.SetActive(false);

            // minimap, top right, on a faint panel; it zooms up while the gear screen is open
            var map = UiKit.Img(root, "Map", TR, new Vector2(-24, -24), new Vector2(214, 214), new Color(0.08f, 0.05f, 0.03f, 0.55f), Art.TryGet("ui_panel9"));
            map.rectTransform.pivot = TR;
            map.preserveAspect = false;
            if (map.sprite != null) { map.type = Image.Type.Sliced; map.color = new Color(1, 1, 1, 0.8f); }
            mapRoot = map.rectTransform;
            // RectMask2D on a 198 px inner rect clips room tiles to the panel's inside as the
            // content pans.
            var mapClip = UiKit.Rect(mapRoot, "Clip", MID, Vector2.zero, new Vector2(198, 198));
            mapClip.gameObject.AddComponent<RectMask2D>();
            // A 214 px content square whose bottom-left is the map grid's origin. UpdateMap pans
            // it to keep the player's cell centred.
            mapContent = UiKit.Rect(mapClip, "Content", Vector2.zero, new Vector2(-8, -8), new Vector2(214, 214));
            mapContent.pivot = Vector2.zero;   // room grid is laid out from the bottom-left

            timeT = Label(root, "RunTime", Art.Title, 22, new Color(0.95f, 0.89f, 0.76f, 0.85f), TR, new Vector2(-24, -280), new Vector2(200, 28), TextAnchor.UpperRight);
            floorT = Label(root, "Floor", Art.Title, 24, UiKit.Paper, TR, new Vector2(-24, -246), new Vector2(620, 32), TextAnchor.UpperRight);

            // The floor clock and its hourglass icon start hidden. UpdateMap turns them on only
            // while a floor clock is running.
            clockT = Label(root, "SandClock", Art.Title, 26, new Color(1f, 0.86f, 0.45f), TR, new Vector2(-24, -312), new Vector2(200, 32), TextAnchor.UpperRight);
            clockIcon = UiKit.Img(root, "SandIcon", TR, new Vector2(-104, -310), new Vector2(34, 34), Color.white, Art.TryGet("rl_amulet_hourglass")); clockIcon.rectTransform.pivot = TR;
            clockT.enabled = clockIcon.enabled = false;

            bossBack = UiKit.Img(root, "BossBar", TC, new Vector2(0, -72), new Vector2(720, 14), new Color(0.12f, 0.05f, 0.03f, 0.9f));
            bossBack.gameObject.AddComponent<Outline>().effectColor = UiKit.Brass;
            // The fill is pivoted at its left end, so changing its width empties it toward the
            // left.
            bossFill = UiKit.Img(bossBack.transform, "Fill", new Vector2(0, 0.5f), Vector2.zero, new Vector2(720, 14), UiKit.Blood);
            bossFill.rectTransform.pivot = new Vector2(0, 0.5f);
            bossT = UiKit.Txt(bossBack.transform, "Name", "", Art.Title, 22, UiKit.Paper, TC, new Vector2(0, 8), new Vector2(900, 30), TextAnchor.MiddleCenter);
            bossT.rectTransform.pivot = BC;
            // Two ticks at 240 and 480 px split the 720 px bar into thirds.
            for (int t = 1; t <= 2; t++) UiKit.Img(bossBack.transform, "Tick" + t, new Vector2(0, 0.5f), new Vector2(720 * t / 3f, 0), new Vector2(3, 20), new Color(1, 0.9f, 0.6f, 0.9f)).rectTransform.pivot = MID;

            // Toast, small line and banner are stacked in the top and centre band. Each is shown
            // and faded by Fade using its own start time.
            toastT = UiKit.Txt(root, "Toast", "", Art.Title, 34, UiKit.Paper, TC, new Vector2(0, -140), new Vector2(900, 50), TextAnchor.MiddleCenter);
            smallT = UiKit.Txt(root, "Small", "", Art.Title, 28, new Color(0.9f, 0.85f, 0.7f), TC, new Vector2(0, -200), new Vector2(900, 40), TextAnchor.MiddleCenter);
            bannerT = UiKit.Txt(root, "Banner", "", Art.Poster, 96, UiKit.Paper, MID, new Vector2(0, 150), new Vector2(1300, 130), TextAnchor.MiddleCenter);
            bannerT.resizeTextForBestFit = true; bannerT.resizeTextMinSize = 48; bannerT.resizeTextMaxSize = 96;
            bannerSubT = UiKit.Txt(root, "BannerSub", "", Art.Body, 28, UiKit.Paper, MID, new Vector2(0, 56), new Vector2(1300, 44), TextAnchor.MiddleCenter);
            bannerSubT.resizeTextForBestFit = true; bannerSubT.resizeTextMinSize = 16; bannerSubT.resizeTextMaxSize = 28;
            promptT = UiKit.Txt(root, "Prompt", "", Art.Body, 32, Color.white, BC, new Vector2(0, 124), new Vector2(1300, 40), TextAnchor.MiddleCenter);
            // The prompt gets a dark 2 px outline so it reads over any floor.
            var pshadow = promptT.gameObject.AddComponent<Outline>(); pshadow.effectColor = new Color(0.05f, 0.03f, 0.02f, 0.9f); pshadow.effectDistance = new Vector2(2, 2);

            // The pickup card. Its height and the description's position are recomputed in Update
            // according to whether the pickup is a gun.
            var ic = UiKit.Img(root, "ItemCard", BC, new Vector2(0, 176), new Vector2(860, 330), new Color(0.1f, 0.06f, 0.04f, 0.9f), Art.TryGet("ui_panel9"));
            ic.preserveAspect = false;
            if (ic.sprite != null) { ic.type = Image.Type.Sliced; ic.color = Color.white; }
            else ic.gameObject.AddComponent<Outline>().effectColor = UiKit.Brass;
            itemCard = ic.rectTransform;
            itemIcon = UiKit.Img(itemCard, "Icon", new Vector2(0, 0.5f), new Vector2(24, 0), new Vector2(96, 96), Color.white);
            itemName = Label(itemCard, "Name", Art.Title, 32, UiKit.Paper, TL, new Vector2(140, -17), new Vector2(700, 42), TextAnchor.UpperLeft);
            itemKind = Label(itemCard, "Kind", Art.Body, 21, UiKit.Paper, TL, new Vector2(140, -63), new Vector2(700, 26), TextAnchor.UpperLeft);
            itemStats = Label(itemCard, "Stats", Art.Body, 22, new Color(1f, 0.88f, 0.6f), TL, new Vector2(140, -88), new Vector2(700, 96), TextAnchor.UpperLeft);
            itemStats.horizontalOverflow = HorizontalWrapMode.Overflow;
            itemStats.verticalOverflow = VerticalWrapMode.Overflow;
            // The plain stats text is turned off in Update in favour of a stat grid, but its
            // layout is still set here.
            itemStats.resizeTextForBestFit = false;
            itemStats.lineSpacing = 0.9f;
            itemDesc = Label(itemCard, "Desc", Art.Body, 24, new Color(0.94f, 0.9f, 0.82f), TL, new Vector2(140, -122), new Vector2(700, 82), TextAnchor.UpperLeft);
            // a long description shrinks to fit its box instead of spilling out of the card
            itemDesc.verticalOverflow = VerticalWrapMode.Truncate;
            itemDesc.resizeTextForBestFit = true; itemDesc.resizeTextMinSize = 14; itemDesc.resizeTextMaxSize = 24;
            // the item name and kind shrink to fit their box too
            foreach (var t in new[] { itemName, itemKind })
            {
                t.horizontalOverflow = HorizontalWrapMode.Wrap;
                t.verticalOverflow = VerticalWrapMode.Truncate;
                t.resizeTextForBestFit = true; t.resizeTextMinSize = 12; t.resizeTextMaxSize = t.fontSize;
            }

            // The reload bar, 96 px wide. The gold sweet zone defaults to 45%-65% of the width,
            // and the needle's x is set from reload or bow progress.
            reloadRoot = UiKit.Rect(root, "Reload", MID, Vector2.zero, new Vector2(96, 10));
            var rback = reloadRoot.gameObject.AddComponent<Image>();
            rback.color = new Color(0.1f, 0.06f, 0.03f, 0.85f); rback.raycastTarget = false;
            reloadSweet = UiKit.Img(reloadRoot, "Sweet", new Vector2(0, 0.5f), new Vector2(96 * 0.45f, 0), new Vector2(96 * 0.2f, 10), new Color(1, 0.8f, 0.3f, 0.9f));
            reloadSweet.rectTransform.pivot = new Vector2(0, 0.5f);
            reloadFill = UiKit.Img(reloadRoot, "Needle", new Vector2(0, 0.5f), Vector2.zero, new Vector2(4, 18), Color.white);

            // The out-of-ammo hint. Update positions it by screen point just under the pointer.
            hintT = UiKit.Txt(root, "Hint", "", Art.Title, 20, new Color(1f, 0.5f, 0.4f), BL, Vector2.zero, new Vector2(240, 26), TextAnchor.MiddleCenter);
            // A one-line readout at the top edge for the debug flags passed to Update.
            debugT = UiKit.Txt(root, "Debug", "", Art.Body, 14, new Color(1f, 0.5f, 0.4f), TC, new Vector2(0, -4), new Vector2(600, 18), TextAnchor.MiddleCenter);

            // The full-screen flash and the cursor are the last fixed elements, so they draw above
            // all other built parts.
            flash = UiKit.Img(root, "Flash", MID, Vector2.zero, Vector2.zero, Color.clear);
            UiKit.Stretch(flash.rectTransform);
            cursor = UiKit.Img(root, "Cursor", BL, Vector2.zero, new Vector2(40, 40), Color.white, Art.Get("ui_cursor"));
            cursor.rectTransform.pivot = MID;
        }

        /// <summary>
        /// Sets the toast text and colour and restarts its 2.2 second fade, which Update runs.
        /// </summary>
        public void Toast(string s, Color c) { toastT.text = s; toastT.color = c; toastT0 = Clock.Now; }

        /// <summary>
        /// Shows a notice for `life` seconds, replacing any notice still on screen.
        /// </summary>
        public void Notice(string s, float life = 3f) { noticeT.text = s; noticeT0 = Clock.Now; noticeLife = life; }

        /// <summary>
        /// Fades the notice in over 0.15 s and out over its last 0.4 s, and drops it 24 px into
        /// place during the first 0.18 s. At age 0.09 the alpha is 0.6 and y is -210 + 12 = -198.
        /// </summary>
        void UpdateNotice(float now)
        {
            float age = now - noticeT0;
            bool on = age < noticeLife;
            // The active state is only written when it changes, which avoids toggling the object
            // every frame.
            if (noticeBox.gameObject.activeSelf != on) noticeBox.gameObject.SetActive(on);
            if (!on) return;
            noticeGroup.alpha = Mathf.Clamp01(age / 0.15f) * Mathf.Clamp01((noticeLife - age) / 0.4f);
            noticeBox.anchoredPosition = new Vector2(0, -210f + (age < 0.18f ? (1f - age / 0.18f) * 24f : 0));
        }

        // the campsite save: a black screen with 'Saving...' that fades in and out
        public void CampDark(float life)
        {
            // The dimmer is created on first use only. Later calls just restart its timer.
            if (campDark == null)
            {
                campDark = UiKit.Img(root, "CampDark", MID, Vector2.zero, Vector2.zero, Color.black);
                UiKit.Stretch(campDark.rectTransform);
                campDark.raycastTarget = false;
                campT = UiKit.Txt(campDark.transform, "Saving", "Saving...", Art.Title, 34, new Color(1f, 0.9f, 0.66f), BR, new Vector2(-48, 40), new Vector2(420, 48), TextAnchor.LowerRight);
                campT.rectTransform.pivot = BR;
            }
            campT0 = Clock.Now;
            campLife = life;
        }

        /// <summary>
        /// Fades the black screen and its label in over 0.25 s and out over the last 0.25 s. With a
        /// life of 1.5, age 1.375 gives an alpha of 0.5. Moving it to the last sibling each frame
        /// keeps it above elements created after it.
        /// </summary>
        void UpdateCampDark(float now)
        {
            if (campDark == null) return;
            float age = now - campT0;
            bool on = age < campLife;
            if (campDark.gameObject.activeSelf != on) campDark.gameObject.SetActive(on);
            if (!on) return;
            float a = Mathf.Clamp01(age / 0.25f) * Mathf.Clamp01((campLife - age) / 0.25f);
            campDark.color = new Color(0, 0, 0, a);
            var c = campT.color; c.a = a; campT.color = c;
            campDark.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Restarts the small line's 1.6 second fade.
        /// </summary>
        public void Small(string s) { smallT.text = s; smallT0 = Clock.Now; }
        /// <summary>
        /// Starts a banner with a subtitle. Update fades the title over `life` and the subtitle
        /// from 0.25 s later to the same end.
        /// </summary>
        public void Banner(string s, string sub, Color c, float life = 2.2f)
        {
            bannerT.text = s; bannerT.color = c; bannerSubT.text = sub;
            bannerT0 = Clock.Now; bannerLife = life;
        }
        /// <summary>
        /// The flash starts at the colour's own alpha and falls linearly to zero over `life`
        /// seconds.
        /// </summary>
        public void ScreenFlash(Color c, float life) { flashCol = c; flashT0 = Clock.Now; flashLife = life; }
        float firedT = -9f, hurtT = -9f, healT = -9f;   // weapon recoil kick AND aim-reticle pulse, and the held-heart wince + heal swell

        public void Fired() => firedT = Clock.Now;
        /// <summary>
        /// A hit also triggers PostFx.Hit, besides shaking and paling the hearts in Update.
        /// </summary>
        public void Hurt() { hurtT = Clock.Now; PostFx.Hit(1f); }
        public void Healed() => healT = Clock.Now;

        /// <summary>
        /// Stores the hand name and colour. Update shows it for three seconds, and only while the
        /// current gun is a Dead Man's Hand.
        /// </summary>
        public void HandCalled(string name, Color c) { handT.text = name; handCol = c; handT0 = Clock.Now; }

        /// <summary>
        /// Turns a card number into a face, with four suits per rank starting at rank 2. Card 37
        /// gives rank 37/4 + 2 = 11 ("J") and suit 1 ("♥", red). Card 51 gives "A" and "♣".
        /// </summary>
        public void CardDrawn(int card)
        {
            // A sixth card starts a new hand: the counter wraps and the whole row is hidden before
            // slot 0 is filled.
            if (cardsShown >= 5) cardsShown = 0;
            if (cardsShown == 0) for (int i = 0; i < 5; i++) cardBacks[i].gameObject.SetActive(false);
            int rank = card / 4 + 2;
            int suit = card % 4;
            string r = rank <= 10 ? rank.ToString() : (rank == 11 ? "J" : rank == 12 ? "Q" : rank == 13 ? "K" : "A");
            string s = suit == 0 ? "♠" : suit == 1 ? "♥" : suit == 2 ? "♦" : "♣";
            cards[cardsShown].text = r + "\n" + s;
            cards[cardsShown].color = (suit == 1 || suit == 2) ? new Color(0.75f, 0.1f, 0.1f) : Color.black;
            cardBacks[cardsShown].gameObject.SetActive(true);
            cards[cardsShown].gameObject.SetActive(true);
            cardsShown++;
        }

        /// <summary>Collapse repeated sentences so a tip never reads twice: each
        /// line is split into sentences, and any sentence already seen (ignoring
        /// case, end punctuation and a leading "- ") is dropped.</summary>
        public static string Dedupe(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            var seen = new HashSet<string>();
            var outLines = new System.Text.StringBuilder();
            foreach (var line in s.Split('\n'))
            {
                var kept = new List<string>();
                // The lookbehind splits after ., ! or ? followed by whitespace, so each sentence
                // keeps its own end mark.
                foreach (var part in System.Text.RegularExpressions.Regex.Split(line, @"(?<=[.!?])\s+"))
                {
                    var t = part.Trim();
                    if (t.Length == 0) continue;
                    // The key drops the end marks and case, so "Fires twice!" and "fires twice."
                    // count as the same sentence.
                    var key = t.TrimEnd('.', '!', '?', ' ').ToLowerInvariant();
                    if (key.StartsWith("- ")) key = key.Substring(2);
                    // A sentence whose key is empty, such as "...", is never treated as a repeat
                    // and is always kept.
                    if (key.Length > 0 && !seen.Add(key)) continue;
                    kept.Add(t);
                }
                // A line whose sentences were all repeats is dropped entirely, so no blank line is
                // left. "Burns. Burns!\nburns" becomes "Burns.".
                if (kept.Count == 0) continue;
                if (outLines.Length > 0) outLines.Append('\n');
                outLines.Append(string.Join(" ", kept));
            }
            return outLines.ToString();
        }

        /// <summary>Name, type line and full stats for any item, weapon, utility or
        /// passive relic. Shared by the floor card (pickups you can take) and the
        /// gear panel (things you're already carrying) so both read identically.</summary>
        public static void Describe(ItemKind kind, string id, out string name, out string type, out string stats, out string desc, out Rarity rarity, out string sprite)
        {
            // Only weapons fill stats. Utilities and relics leave it empty.
            stats = "";
            if (kind == ItemKind.Weapon)
            {
                var d = Content.Weapon(id);
                name = d.name; type = Content.RarityName(d.rarity) + " gun"; stats = d.Stats;
                // The gauge effect text is placed before the gun's own description, and the two
                // are deduped together so a repeated sentence reads once.
                desc = Dedupe(Gauge.Effects(d) + d.desc);
                rarity = d.rarity; sprite = d.Sprite;
                return;
            }
            if (kind == ItemKind.Utility)
            {
                var u = Content.Utility(id);
                name = u.name; type = Content.RarityName(u.rarity) + " active item";
                // A utility with rooms = 1 reads "Cooldown: 1 room", and any other count uses
                // "rooms".
                desc = "When activated: " + u.desc + "\nCooldown: " + u.rooms + (u.rooms == 1 ? " room" : " rooms");
                rarity = u.rarity; sprite = u.sprite;
                return;
            }
            // Any kind other than Weapon or Utility is looked up as a relic.
            var r = Content.Relic(id);
            // The type line is the rarity name, then the relic's slot in lower case, then "·
            // passive".
            name = r.name; type = Content.RarityName(r.rarity) + " " + r.slot.ToString().ToLower() + "  ·  passive";
            desc = r.desc; rarity = r.rarity; sprite = r.Sprite;
        }
        /// <summary>One field of Describe each: the name (localised when asked), the type line,
        /// the sprite key and the description text.</summary>
        public static string ItemName(ItemKind kind, string id, bool local)
        {
            // Each single-field helper runs the full Describe and discards the other outputs.
            Describe(kind, id, out var name, out _, out _, out _, out _, out _);
            return local ? Loc.T(name) : name;
        }
        public static string KindName(ItemKind kind, string id) { Describe(kind, id, out _, out var type, out _, out _, out _, out _); return type; }
        public static string ItemSprite(ItemKind kind, string id) { Describe(kind, id, out _, out _, out _, out _, out _, out var sprite); return sprite; }
        public static string Describe(ItemKind kind, string id) { Describe(kind, id, out _, out _, out _, out var desc, out _, out _); return desc; }

        /// <summary>
        /// Per-frame refresh. Quest, notice and dimmer run first. Then hearts, counters, status
        /// line, gun box, map, threats and unlocks, the boss bar and pickup card, the reload bar,
        /// and the text fades. The cursor is last.
        /// </summary>
        public void Update(Camera cam, Vector2 mouse, bool debugGod, bool debugBot, bool debugOneShot)
        {
            if (w == null) return;
            // The pointer is kept for UpdateMap's room clicks and for the gear tooltip hover test.
            lastMouse = mouse;     // gear tooltips and map travel test against it
            var p = w.player;
            float now = Clock.Now;
            UpdateQuest(cam, now);
            UpdateNotice(now);   // the notice card's fade + slide
            UpdateCampDark(now); // the campsite save dimmer

            // Each heart holds 2 hp. With maxHp 6, hp 3 and armor 1: heart 0 is full (left 3),
            // heart 1 half (left 1), heart 2 empty, heart 3 armour, and the rest are hidden.
            int fullHearts = p.maxHp / 2;
            float hurt = now - hurtT, heal = now - healT;
            for (int i = 0; i < hearts.Count; i++)
            {
                var h = hearts[i];
                if (i < fullHearts)
                {
                    h.enabled = true;
                    int left = p.hp - i * 2;
                    h.sprite = Art.Get(left >= 2 ? "ui_heart_full" : left == 1 ? "ui_heart_half" : "ui_heart_empty");
                }
                else if (i < fullHearts + p.armor)
                {
                    h.enabled = true;
                    h.sprite = Art.Get("ui_heart_armor");
                }
                else { h.enabled = false; continue; }
                // the hearts follow the safe-area inset too
                float m = Mathf.Max(0, UiKit.Edge - 24);
                // The base position is rebuilt from scratch each frame, so shake and hop offsets
                // never accumulate.
                var hp = new Vector2(24 + m + (i % 10) * 52, -20 - m - (i / 10) * 50);
                // a hit shakes the whole row and pales it
                if (hurt < 0.45f)
                    hp += new Vector2(Mathf.Sin(now * 90f + i * 2f) * 6f, Mathf.Cos(now * 70f + i * 3f) * 4f)
                        * (1f - hurt / 0.45f);
                // a heal sends a hop rolling along the row, first heart to last
                if (heal < 0.5f)
                    hp += Vector2.up * Mathf.Sin(Mathf.Clamp01((heal - i * 0.05f) / 0.3f) * Mathf.PI) * 8f;
                h.rectTransform.anchoredPosition = hp;
                // A hit tints the hearts pink and a heal tints them green, each easing back to
                // white. The hit tint wins when both apply.
                h.color = hurt < 0.45f ? Color.Lerp(new Color(1f, 0.5f, 0.5f), Color.white, hurt / 0.45f) :
                    heal < 0.5f ? Color.Lerp(new Color(0.6f, 1f, 0.6f), Color.white, heal / 0.5f) : Color.white;
                // on the last heart, the first heart throbs
                h.rectTransform.localScale = Vector3.one * (i == 0 && p.hp <= 2 && p.hp > 0
                    ? 1f + Mathf.Abs(Mathf.Sin(now * 6f)) * 0.15f : 1f);
            }
            // low health pulses a red vignette
            {
                // At 1 or 2 hp the danger vignette pulses between alpha 0.08 and 0.22.
                bool low = p.hp <= 2 && p.hp > 0;
                danger.color = low ? new Color(0.7f, 0.04f, 0.03f, 0.15f + 0.07f * Mathf.Sin(now * 3.2f)) : Color.clear;
            }

            keysT.text = p.keys.ToString();
            dynT.text = p.dynamite.ToString();
            // A zero count is greyed so an empty supply stands out.
            keysT.color = p.keys == 0 ? new Color(0.7f, 0.6f, 0.5f) : UiKit.Paper;
            dynT.color = p.dynamite == 0 ? new Color(0.7f, 0.6f, 0.5f) : UiKit.Paper;
            // gold counts up or down to the real amount, swelling while it moves
            bool goldUp = !Mathf.Approximately(goldShown, p.gold);
            // The speed is six times the gap per second, with a floor of 30. A gap of 100 starts
            // at 600/s and slows as it closes, and MoveTowards never overshoots. goldUp is read
            // before the step, so the counter stays swollen until it lands.
            goldShown = Mathf.MoveTowards(goldShown, p.gold, Mathf.Max(30f, Mathf.Abs(p.gold - goldShown) * 6f) * Clock.Delta);
            goldT.text = "$" + Mathf.RoundToInt(goldShown);
            paperT.text = Town.Papers.ToString();
            goldT.rectTransform.localScale = Vector3.one * (goldUp ? 1.15f : 1f);

            var sb = new System.Text.StringBuilder();
            // The strip is rebuilt only when the wanted count changes, because it rewrites the map
            // position and the vertical text.
            if (w.run.wanted != wantedShown)
            {
                wantedShown = w.run.wanted;
                bool wanted = wantedShown > 0;
                wantedBack.gameObject.SetActive(wanted);
                // The wanted strip spans -24 to -64, so the map's right edge moves to -70. Both
                // positions subtract the inset beyond 24 px, matching the constructor's shift.
                mapRoot.anchoredPosition = new Vector2(wanted ? -70f - (UiKit.Edge - 24f) : -24f - (UiKit.Edge - 24f), mapRoot.anchoredPosition.y);  // clear the wanted strip
                if (wanted)
                {
                    // one letter per line, then the count
                    var word = Loc.T("WANTED");
                    // A word such as "WANTED" becomes one letter per line, a blank line, then the
                    // count, such as "x3".
                    wantedT.text = string.Join("\n", word.ToCharArray()) + "\n\nx" + wantedShown;
                }
            }
            if (wantedShown > 0)
                wantedBack.color = Color.Lerp(new Color(1f, 0.55f, 0.5f, 0.95f), new Color(1f, 0.85f, 0.8f, 1), 0.5f + 0.5f * Mathf.Sin(now * 4f));
            // Each active effect adds a phrase followed by three spaces, and the joined line
            // becomes the status text.
            if (w.ChallengeLeft >= 0) sb.Append($"CHALLENGE {Mathf.CeilToInt(w.ChallengeLeft)}s   ");
            if (p.bounty > 0) sb.Append($"Bounty +{p.bounty * 4}% dmg   ");
            if (p.strangerShots > 0) sb.Append($"x3 damage: {p.strangerShots} shots   ");
            if (p.perfectBuff) sb.Append("+25% dmg (perfect reload)   ");
            if (p.st.bloodPoncho && p.hp <= 4) sb.Append("Blood-Red: +50% dmg   ");
            if (w.slowT > 0) sb.Append($"Slow time {w.slowT:0.0}s   ");
            if (p.tonicT > 0) sb.Append($"Tonic {p.tonicT:0.0}s   ");
            if (p.rootT > 0) sb.Append("Tangled: roll to break free   ");
            if (p.lastBulletBuff) sb.Append("Next shot x2   ");
            statusT.text = sb.ToString();

            // utility charge
            var u = p.utility;
            utilBack.gameObject.SetActive(u != null);
            if (u != null)
            {
                utilIcon.sprite = Art.Get(u.sprite);
                utilIcon.preserveAspect = true;   // not every icon is square
                // With rooms 3 and charge 1, left is 2, the shade covers 2/3 of the icon, and the
                // label reads "2 ROOMS".
                bool ready = p.utilCharge >= u.rooms;
                int left = Mathf.Max(0, u.rooms - p.utilCharge);
                utilShade.fillAmount = ready ? 0 : Mathf.Clamp01((float)left / u.rooms);
                utilKeyT.text = ready ? "READY" : left + (left == 1 ? " ROOM" : " ROOMS");
                utilKeyT.color = ready ? Color.Lerp(new Color(1f, 0.82f, 0.3f), new Color(1f, 1f, 0.8f), Mathf.Abs(Mathf.Sin(now * 4f))) : new Color(0.8f, 0.72f, 0.6f);
                utilIcon.rectTransform.localScale = Vector3.one * (ready ? 1f + Mathf.Abs(Mathf.Sin(now * 3f)) * 0.06f : 1f);
                // The pips share 108 px with 4 px gaps. For 3 rooms each is (108 - 8) / 3 ≈ 33.3
                // px wide, placed at x = 12, 49.3 and 86.7.
                float pipW = (108f - (u.rooms - 1) * 4) / u.rooms;
                for (int i = 0; i < utilPips.Count; i++)
                {
                    utilPips[i].enabled = i < u.rooms;
                    if (i >= u.rooms) continue;
                    utilPips[i].rectTransform.anchoredPosition = new Vector2(12 + i * (pipW + 4), 34);
                    utilPips[i].rectTransform.sizeDelta = new Vector2(pipW, 8);
                    // Earned pips are brass, or bright gold once ready. The rest stay dark.
                    utilPips[i].color = i < p.utilCharge ? (ready ? new Color(1f, 0.85f, 0.35f) : UiKit.Brass) : new Color(0.25f, 0.2f, 0.15f);
                }
            }

            var gun = p.W;
            var def = gun.def;
            weaponIcon.sprite = Art.Get(def.Sprite);
            weaponIcon.preserveAspect = true;   // gun sprites are wide, not square
            weaponT.text = def.name;
            weaponT.color = Art.C(Content.RarityColor(def.rarity));   // the name in its rarity colour
            float firedm = now - firedT;
            // the RECOIL KICK: the gun art jolts back and settles the moment of each shot
            float kick = firedm < 0.1f ? 1f - firedm / 0.1f : 0f;
            weaponIcon.rectTransform.anchoredPosition = new Vector2(14 - kick * 6, -14);
            // While reloading, the gun art rocks ±3 degrees.
            weaponIcon.rectTransform.localRotation = Quaternion.Euler(0, 0, p.reloading ? Mathf.Sin(now * 30f) * 3f : 0f);
            // the bullet pip row is off: the ammo counter reads as text
            bool pistol = false;
            pipRow.gameObject.SetActive(pistol);
            if (pistol)
                for (int i = 0; i < MaxPips; i++)
                {
                    pips[i].enabled = i < gun.Cap;
                    if (i >= gun.Cap) continue;
                    pips[i].color = i < gun.mag ? (pips[i].sprite != null ? Color.white : new Color(0.95f, 0.78f, 0.35f)) : new Color(0.3f, 0.24f, 0.18f, 0.8f);
                }
            // A red-to-amber blink shared by the empty-magazine counter and the reload hint.
            var blink = Color.Lerp(new Color(1f, 0.4f, 0.3f), new Color(1f, 0.8f, 0.3f), Mathf.Abs(Mathf.Sin(now * 8f)));
            // Melee guns read "MELEE". Guns with unlimited reserve show "mag / ∞", and the rest
            // show "mag / reserve".
            ammoT.text = pistol ? gun.Infinite ? "∞" : gun.ammo.ToString()
                                 : def.HandToHand ? "MELEE" : gun.Infinite ? $"{gun.mag} / ∞" : $"{gun.mag} / {gun.ammo}";
            // An empty magazine blinks. An empty reserve with rounds still loaded turns the text
            // orange.
            ammoT.color = gun.mag == 0 ? blink : (!gun.Infinite && gun.ammo == 0 ? new Color(1f, 0.6f, 0.4f) : UiKit.Paper);
            ammoT.rectTransform.localScale = Vector3.one * (1f + kick * 0.2f);   // recoil pulse

            for (int i = 0; i < MaxSlots; i++)
            {
                // With only one weapon, no slot row is shown at all.
                bool has = i < p.weapons.Count && p.weapons.Count > 1;
                slotBacks[i].gameObject.SetActive(has);
                if (!has) continue;
                var g = p.weapons[i];
                // In the touch layout the slots run left to right under the hearts, and the inset
                // is re-added here because this position replaces the one set at build time.
                if (phoneGun)
                {
                    float edge = Mathf.Max(0, UiKit.Edge - 24f);
                    slotBacks[i].rectTransform.anchoredPosition = new Vector2(24 + i * 64 + edge, -308 - edge);
                }
                else
                    // the row stays right-aligned whatever the number of guns
                    slotBacks[i].rectTransform.anchoredPosition = new Vector2(-24 - (p.weapons.Count - 1 - i) * 64 + phoneX, 164);
                slotIcons[i].sprite = Art.Get(g.def.Sprite);
                slotIcons[i].preserveAspect = true;
                // An empty gun is tinted red. The current gun is fully opaque, and the others are
                // at 55%.
                slotIcons[i].color = g.Empty ? new Color(0.9f, 0.4f, 0.35f, 0.7f) : (i == p.cur ? Color.white : new Color(1, 1, 1, 0.55f));
                slotBacks[i].color = i == p.cur ? new Color(0.45f, 0.33f, 0.16f, 0.9f) : new Color(0.1f, 0.06f, 0.04f, 0.7f);
            }

            floorT.text = w.run.town ? "Dusty Hollow" : w.run.tutorial ? "Tutorial" : w.Biome.name;
            // UpdateUnlock also drives the tutorial card, the passive strip and the NPC bubbles.
            UpdateMap(now);
            UpdateThreats(cam);
            UpdateUnlock(now);

            // boss bar: the boss when there is one, otherwise the mini-boss.
            var boss = w.boss ?? w.miniBoss;
            // spawnT > 0 means the boss is still arriving, so the bar waits for it.
            bool bossOn = boss != null && !boss.dead && !(boss.spawnT > 0);   // shows once the boss has finished spawning
            bossBack.gameObject.SetActive(bossOn);
            if (bossOn)
            {
                bossFill.rectTransform.sizeDelta = new Vector2(720 * Mathf.Clamp01(boss.hp / boss.maxHp), 14);
                bool trans = boss.transT > 0;
                var phase = boss.phase == 0 ? "I" : boss.phase == 1 ? "II" : "III";
                // A mini-boss (def.boss false) shows only its name. A boss shows its phase numeral
                // and title, or "cannot be hurt" while transT is running, when the fill also
                // flashes gold.
                bossT.text = !boss.def.boss
                    ? boss.def.name
                    : trans ? boss.def.name + "   ·   cannot be hurt"
                    : boss.def.name + "   ·   " + phase + "  " + World.PhaseTitle(boss);
                bossFill.color = trans ? Color.Lerp(new Color(1f, 0.85f, 0.35f), new Color(1, 1, 0.9f), Mathf.Abs(Mathf.Sin(now * 9f))) : UiKit.Blood;
                bossT.color = trans ? new Color(1f, 0.88f, 0.5f) : UiKit.Paper;
            }

            // item card for the nearest pickup, hidden while a dialogue is open
            var near = w.nearItem;
            // The card hides while a dialogue is open or narrating. A missing GameRoot or talk
            // object counts as no dialogue.
            itemCard.gameObject.SetActive(near != null && (GameRoot.I == null || GameRoot.I.talk == null || (!GameRoot.I.talk.Open && !GameRoot.I.talk.Narrating)));
            if (near != null)
            {
                Describe(near.itemKind, near.itemId, out var n, out var ty, out var st, out var ef, out var rar, out var spr);
                var rc = Art.C(Content.RarityColor(rar));
                itemIcon.sprite = Art.Get(spr);
                itemIcon.preserveAspect = true;
                itemName.text = n;
                itemName.color = rc;
                itemKind.text = ty;
                itemKind.color = rc;
                itemDesc.text = ef;
                bool isGun = near.itemKind == ItemKind.Weapon;
                itemStats.enabled = false;
                // The stat grid is rebuilt only when the nearby item id changes, and its height is
                // cached for the layout below.
                if (itemGridFor != near.itemId)
                {
                    itemGridFor = near.itemId;
                    itemGridH = UiKit.StatGrid(ref itemGrid, itemCard, TL, new Vector2(140, -90),
                        isGun ? Content.Weapon(near.itemId) : null, 1f, 21, 330f, 165f, 30f);
                }
                // the description sits under the stat grid, whose height depends on the gun
                float descY = isGun ? -90 - itemGridH - 10 : -98;
                // For a gun with a grid 60 px tall, descY is -160, the card is 160 + 190 + 18 =
                // 368 high, and cardTop becomes 544, so the prompt sits at 556.
                float descH = isGun ? 190 : 104;
                itemDesc.rectTransform.anchoredPosition = new Vector2(140, descY);
                itemDesc.rectTransform.sizeDelta = new Vector2(700, descH);
                float cardH = isGun ? -descY + descH + 18 : 216;
                itemCard.sizeDelta = new Vector2(860, cardH);
                // the prompt line goes above the card
                cardTop = 176 + cardH;
            }
            // The prompt is blanked while escorting or while a menu is over the game. A null
            // prompt shows as empty.
            promptT.text = w.Escorting || (GameRoot.I != null && GameRoot.I.MenuOver) ? "" : w.prompt ?? "";
            // With a pickup card the prompt clears its top. Otherwise it sits at 300 in the touch
            // layout and 124 on desktop.
            promptT.rectTransform.anchoredPosition = new Vector2(0, near != null ? cardTop + 12 : phoneX > 0 ? 300 : 124);

            // The bow meter shows while charging and not reloading. For Draw-hold guns it waits
            // until the trigger has been held past 0.16 s.
            bool bowFull = p.bowCharge > 0 && !p.reloading && (gun.def.hold != HoldMode.Draw || p.heldT > 0.16f);
            bool autoReload = p.reloading && gun.def.autoLoad;
            // Auto-loading guns reload without a bar. A manual reload or a bow charge shows it.
            reloadRoot.gameObject.SetActive(p.reloading && !autoReload || bowFull);
            reloadFill.color = bowFull && p.bowCharge >= 1
                ? Color.Lerp(Color.white, new Color(1, 0.85f, 0.4f), Mathf.Abs(Mathf.Sin(now * 14f))) : UiKit.Paper;
            if (bowFull)
            {
                // The bar floats 1.75 world units above the player, converted to a screen point
                // each frame.
                reloadRoot.position = cam.WorldToScreenPoint(p.pos + Vector2.up * 1.75f);
                reloadFill.rectTransform.anchoredPosition = new Vector2(96 * Mathf.Clamp01(p.bowCharge), 0);
                reloadSweet.enabled = p.bowCharge < 1f;
                reloadSweet.rectTransform.anchoredPosition = new Vector2(93.12f, 0);
                reloadSweet.rectTransform.sizeDelta = new Vector2(4.88f, 10);
            }
            else if (p.reloading)
            {
                reloadRoot.position = cam.WorldToScreenPoint(p.pos + Vector2.up * 1.75f);
                // The needle tracks reloadT / reloadTotal. The sweet zone spans SweetStart to
                // SweetEnd of the 96 px, so 0.45 to 0.65 gives x 43.2 and width 19.2. The zone
                // hides once a perfect reload has been tried.
                reloadFill.rectTransform.anchoredPosition = new Vector2(96 * Mathf.Clamp01(p.reloadT / p.reloadTotal), 0);
                reloadSweet.enabled = !p.perfectTried;
                reloadSweet.rectTransform.anchoredPosition = new Vector2(96 * w.SweetStart, 0);
                reloadSweet.rectTransform.sizeDelta = new Vector2(96 * (w.SweetEnd - w.SweetStart), 10);
            }
            // The hint appears with an empty magazine, when not reloading and not melee. It also
            // needs the gun to reload manually, or to be fully out.
            bool noAmmoHint = gun.mag == 0 && !p.reloading && !gun.def.HandToHand && (!gun.def.autoLoad || gun.Empty);
            hintT.enabled = noAmmoHint;
            if (noAmmoHint)
            {
                hintT.text = gun.Empty ? "NO AMMO" : "RELOAD  [R]";
                hintT.color = blink;
                // The hint rides 38 px below the pointer.
                hintT.rectTransform.position = mouse + new Vector2(0, -38);
                hintT.rectTransform.pivot = MID;
            }

            Fade(toastT, now - toastT0, 2.2f);
            Fade(smallT, now - smallT0, 1.6f);
            // The called hand is an affect signal, not permanent chrome.
            float handAge = now - handT0;
            handT.enabled = handAge < 3f && w.player.W.def.special == WeaponSpecial.DeadMansHand;
            if (handT.enabled)
                handT.color = new Color(handCol.r, handCol.g, handCol.b,
                    handAge < 2.4f ? 1f : 1f - (handAge - 2.4f) / 0.6f);
            Fade(bannerT, now - bannerT0, bannerLife);
            Fade(bannerSubT, now - bannerT0 - 0.25f, bannerLife - 0.25f);
            // the banner lands oversized and settles, then slowly grows
            var age = now - bannerT0;
            // The banner drops from 1.6x to 1x over 0.2 s, then grows 1.2% per second, about
            // 1.024x at 2.2 s.
            bannerT.rectTransform.localScale = Vector3.one * (age < 0.2f ? Mathf.Lerp(1.6f, 1f, age / 0.2f) : 1 + age * 0.012f);
            var ta = now - toastT0;
            // The toast slides down 20 px into place over its first 0.2 s.
            toastT.rectTransform.anchoredPosition = new Vector2(0, -140 + (ta < 0.2f ? (1f - ta / 0.2f) * 20f : 0));
            // A ScreenFlash in progress takes priority over the slow-time wash. A flashLife of
            // zero means no flash.
            float fl = flashLife > 0 ? 1f - (now - flashT0) / flashLife : 0;
            // slow time washes the screen warm
            flash.color = fl > 0 ? new Color(flashCol.r, flashCol.g, flashCol.b, flashCol.a * fl)
                : w.slowT > 0 ? new Color(0.5f, 0.35f, 0.15f, 0.16f)
                : Color.clear;

            // Re-sorting every frame keeps the cursor above elements created after Build, such as
            // bubbles, threat arrows and unlock cards.
            cursor.transform.SetAsLastSibling();
            cursor.rectTransform.position = mouse;
            cursor.rectTransform.localScale = Vector3.one * (1 + kick * 0.35f);   // the reticle punches open with each shot

            debugT.text = (debugGod ? "GOD  " : "") + (debugBot ? "AUTOPLAY  " : "") + (debugOneShot ? "ONE-SHOT" : "");
        }

        /// <summary>
        /// Hides the text outside ages 0 to life. Inside, alpha ramps up over 0.12 s and down over
        /// the last 0.4 s, keeping the RGB. With a life of 2.2, age 2.0 gives an alpha of 0.5.
        /// </summary>
        static void Fade(Text t, float age, float life)
        {
            if (age > life || age < 0) { if (t.enabled) t.enabled = false; return; }
            t.enabled = true;
            var c = t.color;
            c.a = Mathf.Clamp01((life - age) / 0.4f) * Mathf.Clamp01(age / 0.12f);
            t.color = c;
        }

        /// <summary>
        /// Whole minutes and zero-padded seconds, so 125.7 becomes "2:05".
        /// </summary>
        public static string FormatTime(float s) => $"{(int)s / 60}:{(int)s % 60:00}";

        // the town quest card: hailed once with a banner, then slides in from the right
        void UpdateQuest(Camera cam, float now)
        {
            bool menu = GameRoot.I != null && GameRoot.I.MenuOver;
            Town.Quest(out var key, out var title, out var alt);
            // Leaving town or having no quest clears the remembered quest. Menus, escorts and the
            // gear screen only hide the card, so closing them does not hail the quest again.
            if (!w.run.town || key == null || menu || w.Escorting || gearOpen)
            {
                questCard.gameObject.SetActive(false);
                if (!w.run.town || key == null) { questKey = ""; questSeen = false; }
                return;
            }
            if (key != questKey)
            {
                // The first quest of a visit waits until the town banner is 3.4 s old.
                if (now - bannerT0 < 3.4f && !questSeen) { questCard.gameObject.SetActive(false); return; }   // let the town banner finish first
                // PlayerPrefs remembers the last hailed key. A key hailed before skips the banner,
                // and backdating questT0 by QuestHail starts the slide at once. A dry run does not
                // save the key.
                bool fresh = PlayerPrefs.GetString("quest.hailed", "") != key;
                questKey = key;
                questSeen = true;
                questT0 = fresh ? now : now - QuestHail;
                if (fresh)
                {
                    if (!Meta.dryRun) PlayerPrefs.SetString("quest.hailed", key);
                    Banner(Loc.T("NEW QUEST"), Loc.T(title), new Color(1f, 0.84f, 0.4f), QuestHail);
                    Snd.Play(Snd.Has("Cue") ? "Cue" : "Perfect", 0.7f, 1f, 0.06f, 0f);
                }
            }
            var line = "•  " + Loc.T(title);
            var orLine = alt.Length > 0 ? Loc.T(alt) : "";
            // The lines are refitted only when their text changes, because OneLine measures
            // preferred width.
            if (questA.text != line || questOr.text != orLine)
            {
                questA.text = line;
                questOr.text = orLine;
                questB.text = "";
                OneLine(questA, 32, 430f);
                OneLine(questOr, 24, 400f);
            }
            // The card is 132 px high with an alternative line and 100 without, easing 400 px per
            // second toward that height.
            float height = alt.Length > 0 ? 132 : 100;
            questCard.sizeDelta = new Vector2(470, Mathf.MoveTowards(questCard.sizeDelta.y, height, Time.unscaledDeltaTime * 400f));
            float t = now - questT0 - QuestHail;
            questCard.gameObject.SetActive(t > 0);
            float k = Mathf.Clamp01(t / QuestSlide);
            // A cubic ease-out: halfway through the slide, k = 0.875, so the card comes in from x
            // = 520 fast and settles at -24.
            k = 1f - (1f - k) * (1f - k) * (1f - k);
            questCard.anchoredPosition = new Vector2(Mathf.Lerp(520f, -24f, k), -24f);
        }

        // one line at the given size, shrunk just enough to fit the width
        static void OneLine(Text t, int size, float width)
        {
            if (t is LText lt) lt.manual = true;
            t.resizeTextForBestFit = false;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.fontSize = size;
            float pw = t.preferredWidth;
            // For size 32, width 430 and a preferred width of 500, the size becomes floor(32 * 430
            // / 500) = 27.
            if (pw > width) t.fontSize = Mathf.Max(14, Mathf.FloorToInt(size * width / pw));
        }

        void UpdateMap(float now)
        {
            var map = w.map;
            // Cells are 24 px apart, and the offset centres the grid in the 214 px content. A grid
            // 6 cells wide gives ox = (214 - 144 + 6) / 2 = 38.
            float ox = (214f - map.gridW * 24f + 6f) * 0.5f;
            float oy = (214f - map.gridH * 24f + 6f) * 0.5f;
            // The centre of a cell in content coordinates. Cell (2, 1) maps to (38 + 48 + 9, oy +
            // 24 + 9).
            Vector2 At(Vector2Int at) => new Vector2(ox + at.x * 24f + 9f, oy + at.y * 24f + 9f);
            // A room shows once discovered. A secret room also needs to be opened, or the player
            // needs secretSense and the room must not be a vault.
            bool Shown(Room r) => r.discovered && (!r.secret || r.opened || w.player.st.secretSense && !r.vault);

            // Tiles, doors and marks are rebuilt only when the map object changes. Bind forces
            // this by clearing builtFor.
            if (builtFor != map)
            {
                builtFor = map;
                foreach (var (_, img) in mapTiles) Object.Destroy(img.gameObject);
                foreach (var (_, img) in mapDoors) Object.Destroy(img.gameObject);
                foreach (var (_, go) in mapMarks) Object.Destroy(go);
                mapTiles.Clear();
                mapDoors.Clear();
                mapMarks.Clear();
                foreach (var link in map.links)
                {
                    // Each door is a 4 px dot halfway between the two linked cells' centres.
                    var door = UiKit.Img(mapContent, "Door", Vector2.zero, (At(link.cellA) + At(link.cellB)) * 0.5f, new Vector2(4, 4), new Color(0.8f, 0.7f, 0.5f));
                    door.rectTransform.pivot = MID;
                    mapDoors.Add((link, door));
                }
                foreach (var room in map.rooms)
                {
                    Image first = null;
                    foreach (var c in room.cells)
                    {
                        var tile = UiKit.Img(mapContent, "Room" + room.id, Vector2.zero, At(c), new Vector2(18, 18), Color.white);
                        tile.rectTransform.pivot = MID;
                        mapTiles.Add((room, tile));
                        if (first == null) first = tile;
                        // bridge the gaps between cells of the same room
                        bool right = room.cells.Contains(c + Vector2Int.right);
                        bool up = room.cells.Contains(c + Vector2Int.up);
                        if (right)
                        {
                            var fill = UiKit.Img(mapContent, "Fill", Vector2.zero, At(c) + new Vector2(12, 0), new Vector2(6, 18), Color.white);
                            fill.rectTransform.pivot = MID;
                            mapTiles.Add((room, fill));
                        }
                        if (up)
                        {
                            var fill = UiKit.Img(mapContent, "Fill", Vector2.zero, At(c) + new Vector2(0, 12), new Vector2(18, 6), Color.white);
                            fill.rectTransform.pivot = MID;
                            mapTiles.Add((room, fill));
                        }
                        if (right && up && room.cells.Contains(c + Vector2Int.one))
                        {
                            var fill = UiKit.Img(mapContent, "Fill", Vector2.zero, At(c) + new Vector2(12, 12), new Vector2(6, 6), Color.white);
                            fill.rectTransform.pivot = MID;
                            mapTiles.Add((room, fill));
                        }
                    }
                    // Room types without a listed mark get no icon.
                    string mark = room.type switch
                    {
                        RoomType.Boss => "mm_boss",
                        RoomType.Shop => "mm_shop",
                        RoomType.Treasure => "mm_chest",
                        RoomType.Encounter => "mm_unknown",
                        RoomType.Start => "mm_start",
                        RoomType.Secret => "mm_secret",
                        _ => null,
                    };
                    var sprite = mark != null ? Art.TryGet(mark) : null;
                    var mid = Vector2.zero;
                    if (first != null)
                    {
                        // The icon sits at the average of the room's cell centres.
                        foreach (var c in room.cells) mid += At(c);
                        mid /= Mathf.Max(1, room.cells.Count);
                    }
                    // Boss icons are drawn 1.7 times the normal 18 px.
                    float size = room.type == RoomType.Boss ? 30.6f : 18f;
                    if (sprite != null && first != null)
                    {
                        var icon = UiKit.Img(mapContent, "Icon", Vector2.zero, mid, new Vector2(size, size), Color.white, sprite);
                        icon.rectTransform.pivot = MID;
                        mapMarks.Add((room, icon.gameObject));
                    }
                    else if (room.type == RoomType.Encounter && first != null)
                    {
                        var q = UiKit.Txt(mapContent, "Icon", "?", Art.Title, 16, UiKit.Ink, Vector2.zero, mid, new Vector2(18, 18), TextAnchor.MiddleCenter, false);
                        q.rectTransform.pivot = MID;
                        mapMarks.Add((room, q.gameObject));
                    }
                }
                // Marks are moved after all tiles so fillers built for later rooms do not cover
                // them.
                foreach (var (_, go) in mapMarks) go.transform.SetAsLastSibling();
            }

            foreach (var (room, img) in mapTiles)
            {
                img.enabled = Shown(room);
                if (!img.enabled) continue;
                // Visited rooms are tan when cleared and red while a fight remains. Unvisited
                // rooms are dark. The current room is pale, boss rooms are tinted red, and secrets
                // are mixed toward gold.
                var c = room.visited ? (room.cleared ? new Color(0.6f, 0.5f, 0.35f) : new Color(0.75f, 0.4f, 0.28f)) : new Color(0.34f, 0.29f, 0.22f);
                if (room.id == w.curRoom) c = new Color(1f, 0.96f, 0.82f);
                if (room.type == RoomType.Boss && room.id != w.curRoom) c *= new Color(1f, 0.7f, 0.7f);
                if (room.secret) c = Color.Lerp(c, new Color(1f, 0.82f, 0.35f), 0.5f);
                img.color = c;
            }
            foreach (var (room, go) in mapMarks)
            {
                go.SetActive(Shown(room));
                if (room.type == RoomType.Treasure)
                {
                    // The open-chest sprite shows only when a treasure room has chests and every
                    // one is open. A room with no chests keeps the closed sprite.
                    int total = 0, closed = 0;
                    foreach (var chest in w.chests)
                        if (map.RoomAt(chest.pos) == room.id)
                        {
                            total++;
                            if (!chest.opened) closed++;
                        }
                    var img = go.GetComponent<Image>();
                    if (img != null)
                        img.sprite = total > 0 && closed == 0 ? (Art.TryGet("mm_chest_open") ?? Art.TryGet("mm_chest")) : Art.TryGet("mm_chest");
                }
                if (room.type == RoomType.Encounter && room.discovered)
                {
                    var img = go.GetComponent<Image>();
                    if (img != null)
                    {
                        // Once visited, an encounter shows its own mm_enc_ icon if one exists, and
                        // otherwise the unknown mark.
                        var known = room.visited ? Art.TryGet("mm_enc_" + room.encounter) : null;
                        img.sprite = known ?? Art.TryGet("mm_unknown");
                    }
                }
            }
            foreach (var (link, img) in mapDoors)
                img.enabled = !link.sealedShut && map.rooms[link.a].discovered && map.rooms[link.b].discovered;

            if (youMark == null)
            {
                var you = Art.TryGet("mm_you");
                // Without the mm_you sprite, the marker is an orange square with a black outline.
                youMark = UiKit.Img(mapContent, "You", Vector2.zero, Vector2.zero, new Vector2(18, 18), you != null ? Color.white : new Color(1f, 0.35f, 0.2f), you);
                youMark.rectTransform.pivot = MID;
                if (you == null) youMark.gameObject.AddComponent<Outline>().effectColor = Color.black;
            }
            // World positions map to map cells 20 units wide and 16 high, so a player at (45, 20)
            // is in cell (2, 1).
            var cell = new Vector2Int(Mathf.FloorToInt(w.player.pos.x / 20f), Mathf.FloorToInt(w.player.pos.y / 16f));
            youMark.rectTransform.anchoredPosition = At(cell) + new Vector2(0, Mathf.Abs(Mathf.Sin(now * 5f)) * 3f);
            youMark.rectTransform.localScale = Vector3.one * (1.05f + 0.12f * Mathf.Sin(now * 5f));
            youMark.transform.SetAsLastSibling();
            // small map follows the player; the open map shows the whole floor
            var target = new Vector2(-8, -8) + (gearOpen ? Vector2.zero : new Vector2(107, 107) - At(cell));
            mapContent.anchoredPosition = Vector2.Lerp(mapContent.anchoredPosition, target, 1f - Mathf.Exp(-12f * Clock.Delta));

            timeT.text = FormatTime(w.run.time);
            timeT.enabled = !gearOpen && !w.run.town;
            // The floor clock shows while one is running, it is not won, the player is out of
            // town, and the gear screen is closed.
            bool clockOn = w.floorClock >= 0 && !w.clockWon && !w.run.town && !gearOpen;
            clockT.enabled = clockIcon.enabled = clockOn;
            if (clockOn)
            {
                // Under a minute with the outcome undecided, the time pulses red. Lost time greys
                // the icon.
                bool urgent = w.floorClock < 60f && !w.clockWon && !w.clockLost;
                clockT.text = FormatTime(w.floorClock);
                clockT.color = w.clockLost ? new Color(0.75f, 0.45f, 0.4f)
                    : w.clockWon ? new Color(0.6f, 0.9f, 0.5f)
                    : urgent ? Color.Lerp(new Color(1f, 0.4f, 0.3f), new Color(1f, 0.86f, 0.45f), 0.5f + 0.5f * Mathf.Sin(now * 8f))
                    : new Color(1f, 0.86f, 0.45f);
                clockIcon.color = w.clockLost ? new Color(0.6f, 0.6f, 0.6f, 0.7f) : Color.white;
            }

            var kb = Keyboard.current;
            // The map opens only while held, by mapHold or Tab, and not while paused.
            bool open = !paused && (mapHold || kb != null && kb.tabKey.isPressed);
            MapOpen = open;
            if (open) w.gearSeen = true;
            w.tutorialFree = false;
            // The gear screen is built on the frame the map opens. When it closes, the gear and
            // its tooltip (parented to root, not gear) are both destroyed.
            if (open != gearOpen)
            {
                gearOpen = open;
                if (open) BuildGear();
                else if (gear != null)
                {
                    Object.Destroy(gear.gameObject);
                    gear = null;
                    if (tip != null) { Object.Destroy(tip.gameObject); tip = null; }
                }
            }
            // At 14 per second the zoom covers 1 to 2.6 in about 0.11 s.
            mapZoom = Mathf.MoveTowards(mapZoom, open ? 2.6f : 1f, Clock.Delta * 14f);
            mapRoot.localScale = new Vector3(mapZoom, mapZoom, 1);
            mapRoot.gameObject.SetActive(!w.run.town);
            floorT.enabled = mapZoom < 1.05f;
            tabHintT.enabled = !gearOpen;
            statusT.enabled = !gearOpen;
            // While zoomed, the map is raised above the rest of the HUD.
            if (mapZoom > 1.01f) mapRoot.SetAsLastSibling();
            if (gearOpen) UpdateGearHover();

            // once the boss is down, clicking a visited room on the open map travels there
            if (gearOpen && w.run.bossDead)
            {
                if (travelT == null)
                {
                    travelT = UiKit.Txt(root, "Travel", "CLICK A ROOM TO GO THERE", Art.Title, 24, new Color(1f, 0.85f, 0.4f), TR, new Vector2(-24, -660), new Vector2(580, 34), TextAnchor.UpperRight);
                    travelT.rectTransform.pivot = TR;
                }
                travelT.enabled = true;
                travelT.transform.SetAsLastSibling();
                var ms = Mouse.current;
                // A click or tap on an enabled, visited tile travels to that room. Returning after
                // the first match means one click travels at most once.
                if (ms != null && ms.leftButton.wasPressedThisFrame || TouchPad.On && TouchPad.tapped)
                    foreach (var (room, img) in mapTiles)
                        if (img.enabled && room.visited && RectTransformUtility.RectangleContainsScreenPoint(img.rectTransform, lastMouse, null))
                        {
                            w.TravelTo(room.id);
                            return;
                        }
            }
            else if (travelT != null) travelT.enabled = false;
        }

        /// <summary>
        /// A wrapping, truncating label pinned top-left. With fit, it shrinks from `size` down to
        /// 10 to fit its box.
        /// </summary>
        Text GearText(Transform parent, string s, Font f, int size, Color c, Vector2 pos, Vector2 box, bool fit = false)
        {
            var t = UiKit.Txt(parent, "T", s, f, size, c, TL, pos, box, TextAnchor.UpperLeft);
            t.rectTransform.pivot = TL;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Truncate;
            if (fit) { t.resizeTextForBestFit = true; t.resizeTextMinSize = 10; t.resizeTextMaxSize = size; }
            return t;
        }

        /// <summary>
        /// Draws a gear square outlined in rarity colour, or thicker gold when lit. It records the
        /// square in gearSlots for the hover test, and a missing item sprite falls back to ui_slot.
        /// </summary>
        GearSlot Slot(Transform parent, Vector2 pos, Vector2 size, string sprite, Rarity rarity, ItemKind kind, string id, bool lit, string corner)
        {
            var rc = Art.C(Content.RarityColor(rarity));
            var back = UiKit.Img(parent, "Slot", TL, pos, size, CardCol);
            back.rectTransform.pivot = TL;
            var ol = back.gameObject.AddComponent<Outline>();
            ol.effectColor = lit ? new Color(1f, 0.9f, 0.5f) : new Color(rc.r, rc.g, rc.b, 0.85f);
            ol.effectDistance = lit ? new Vector2(4, 4) : new Vector2(2, 2);
            UiKit.Img(back.transform, "Icon", MID, Vector2.zero, size * 0.78f, Color.white, Art.TryGet(sprite) ?? Art.Get("ui_slot")).preserveAspect = true;
            if (corner != null)
                UiKit.Txt(back.transform, "N", corner, Art.Title, 20, new Color(1, 1, 1, 0.85f), TL, new Vector2(8, -4), new Vector2(60, 26), TextAnchor.UpperLeft).rectTransform.pivot = TL;
            var slot = new GearSlot { rt = back.rectTransform, kind = kind, id = id, ol = ol };
            gearSlots.Add(slot);
            return slot;
        }

        // the gear screen: guns, the active item and the passive items, plus a hover tooltip
        void BuildGear()
        {
            if (gear != null) Object.Destroy(gear.gameObject);
            gearSlots.Clear();
            hovered = null;
            var p = w.player;
            gear = UiKit.Rect(root, "Gear", MID, Vector2.zero, Vector2.zero);
            UiKit.Stretch(gear);
            UiKit.Stretch(UiKit.Img(gear, "GearDim", MID, Vector2.zero, Vector2.zero, new Color(0.03f, 0.02f, 0.01f, 0.78f)).rectTransform);
            var panel = UiKit.Rect(gear, "Panel", TL, new Vector2(40, -142), new Vector2(1240, 800));
            panel.pivot = TL;
            float y = 0;
            // Writes a section heading at the current y and moves y down 50 px.
            void Head(string s, Color c)
            {
                GearText(panel, s, Art.Title, 30, c, new Vector2(0, y), new Vector2(1240, 44));
                y -= 50;
            }

            Head("GUNS", UiKit.Brass);
            int n = Mathf.Max(1, p.weapons.Count);
            // Slot width is 1240 / count minus a 12 px gap, clamped to 56..160 px, and height is
            // 65% of that. For 4 guns, 298 clamps to 160 with a height of 104. Numbers appear only
            // on the first nine and only when slots are at least 90 px.
            float sw = Mathf.Clamp(1240f / n - 12f, 56f, 160f), sh = sw * 0.65f;
            for (int i = 0; i < p.weapons.Count; i++)
            {
                var g = p.weapons[i];
                Slot(panel, new Vector2(i * (sw + 12), y), new Vector2(sw, sh), g.def.Sprite, g.def.rarity, ItemKind.Weapon, g.def.id, i == p.cur,
                    sw >= 90f && i < 9 ? (i + 1).ToString() : null).gun = g;
                if (!g.def.HandToHand)
                {
                    var t = GearText(panel, g.mag + "/" + g.Cap, Art.Title, sw >= 90f ? 22 : 16,
                        g.mag == 0 ? new Color(1f, 0.55f, 0.4f) : new Color(1f, 0.88f, 0.6f),
                        new Vector2(i * (sw + 12), y - sh - 4), new Vector2(sw, 36));
                    t.alignment = TextAnchor.UpperCenter;
                    t.horizontalOverflow = HorizontalWrapMode.Overflow;
                    t.verticalOverflow = VerticalWrapMode.Overflow;
                }
            }
            // Skips the slot height, the ammo line beneath it, and a gap.
            y -= sh + 26 + 26;

            Head("ACTIVE ITEM", new Color(0.55f, 0.85f, 1f));
            if (p.utility != null)
            {
                var u = p.utility;
                bool ready = p.utilCharge >= u.rooms;
                int left = Mathf.Max(0, u.rooms - p.utilCharge);
                Slot(panel, new Vector2(0, y), new Vector2(100, 100), u.sprite, u.rarity, ItemKind.Utility, u.id, ready, null);
                GearText(panel, ready ? "READY" : left + (left == 1 ? " ROOM" : " ROOMS"), Art.Title, 30,
                    ready ? new Color(1f, 0.85f, 0.35f) : new Color(0.8f, 0.72f, 0.6f), new Vector2(124, y - 30), new Vector2(500, 44));
            }
            else GearText(panel, "none", Art.Body, 26, new Color(0.6f, 0.55f, 0.48f), new Vector2(0, y - 30), new Vector2(400, 36));
            y -= 126;

            Head("PASSIVE ITEMS", new Color(0.66f, 0.95f, 0.58f));
            // Duplicate relics collapse to one square with an xN badge. The list keeps the first
            // instance of each id.
            var counts = new Dictionary<string, int>();
            var list = new List<RelicDef>();
            foreach (var r in p.relics)
            {
                if (counts.ContainsKey(r.id)) counts[r.id]++;
                else { counts[r.id] = 1; list.Add(r); }
            }
            // by slot, then rarest first, then by name
            list.Sort((a, b) => a.slot == b.slot
                ? (a.rarity == b.rarity ? string.CompareOrdinal(a.name, b.name) : ((int)b.rarity).CompareTo((int)a.rarity))
                : ((int)a.slot).CompareTo((int)b.slot));
            // the largest slot size whose rows still fit the remaining height
            float room = 930f + y, size = 84f;
            foreach (float z in new[] { 84f, 72f, 62f, 54f, 46f, 40f, 34f })
            {
                size = z;
                int per = Mathf.Max(1, Mathf.FloorToInt(1240f / (z + 8f)));
                if ((list.Count + per - 1) / per * (z + 8f) <= room) break;
            }
            int cols = Mathf.Max(1, Mathf.FloorToInt(1240f / (size + 8f)));
            for (int i = 0; i < list.Count; i++)
            {
                var at = new Vector2(i % cols * (size + 8f), y - i / cols * (size + 8f));
                Slot(panel, at, new Vector2(size, size), list[i].Sprite, list[i].rarity, ItemKind.Relic, list[i].id, false, null);
                if (counts[list[i].id] > 1)
                {
                    var x = GearText(panel, "x" + counts[list[i].id], Art.Title, Mathf.RoundToInt(size * 0.34f), new Color(1f, 0.88f, 0.45f),
                        at + new Vector2(size * 0.4f, -size * 0.62f), new Vector2(size * 0.58f, size * 0.4f));
                    x.alignment = TextAnchor.LowerRight;
                    x.gameObject.AddComponent<Outline>().effectColor = new Color(0, 0, 0, 0.9f);
                }
            }
            if (list.Count == 0) GearText(panel, "none", Art.Body, 26, new Color(0.6f, 0.55f, 0.48f), new Vector2(0, y - 10), new Vector2(400, 36));

            // The tooltip is parented to root rather than the gear layer, so it is destroyed on
            // its own here and on close.
            if (tip != null) Object.Destroy(tip.gameObject);
            var bg = UiKit.Img(root, "Tip", BL, Vector2.zero, new Vector2(660, 390), new Color(0.09f, 0.055f, 0.035f, 0.98f), Art.TryGet("ui_panel9"));
            // The pivot is top-left so UiKit.PlaceTip can position the panel from its corner near
            // the pointer.
            bg.rectTransform.pivot = TL;
            bg.preserveAspect = false;
            if (bg.sprite != null) { bg.type = Image.Type.Sliced; bg.color = Color.white; }
            else bg.gameObject.AddComponent<Outline>().effectColor = UiKit.Brass;
            tip = bg.rectTransform;
            bg.raycastTarget = false;
            tipIcon = UiKit.Img(tip, "Icon", TL, new Vector2(22, -22), new Vector2(96, 96), Color.white);
            tipIcon.rectTransform.pivot = TL;
            tipIcon.preserveAspect = true;
            tipName = GearText(tip, "", Art.Title, 32, UiKit.Paper, new Vector2(136, -18), new Vector2(360, 44), true);
            tipAmmo = GearText(tip, "", Art.Title, 32, new Color(1f, 0.88f, 0.6f), new Vector2(506, -18), new Vector2(132, 44));
            tipAmmo.alignment = TextAnchor.UpperRight;
            tipSpare = GearText(tip, "", Art.Body, 22, new Color(0.85f, 0.76f, 0.6f), new Vector2(506, -66), new Vector2(132, 28));
            tipSpare.alignment = TextAnchor.UpperRight;
            if (tipName is LText lt) { lt.oneLine = true; lt.Refit(); }
            tipKind = GearText(tip, "", Art.Body, 22, UiKit.Paper, new Vector2(136, -66), new Vector2(360, 28), true);
            tipStats.Clear();
            tipStatIcons.Clear();
            var statIcons = new[] { "ui_ic_dmg", "ui_ic_rate", "ui_ic_mag", "ui_ic_reload", "ui_ic_ammo" };
            for (int i = 0; i < 5; i++)
            {
                var si = UiKit.Img(tip, "StatI", TL, new Vector2(22 + i * 126, -132), new Vector2(30, 30), Color.white, Art.TryGet(statIcons[i]));
                si.rectTransform.pivot = TL;
                tipStatIcons.Add(si);
                tipStats.Add(GearText(tip, "", Art.Title, 24, new Color(1f, 0.88f, 0.6f), new Vector2(22 + i * 126 + (si.sprite != null ? 36 : 0), -130), new Vector2(90, 32)));
            }
            tipDesc = GearText(tip, "", Art.Body, 26, Soft, new Vector2(22, -176), new Vector2(616, 108), true);
            tipDesc.resizeTextMinSize = 17;
            tip.gameObject.SetActive(false);
        }

        /// <summary>
        /// Finds the first gear slot under the pointer, refills the tooltip only when that slot
        /// changes, and repositions it every frame while something is hovered.
        /// </summary>
        void UpdateGearHover()
        {
            if (gear == null || tip == null)
            {
                if (tip != null) tip.gameObject.SetActive(false);
                return;
            }
            GearSlot over = null;
            foreach (var s in gearSlots)
                if (s.rt != null && RectTransformUtility.RectangleContainsScreenPoint(s.rt, lastMouse, null)) { over = s; break; }
            if (over != hovered)
            {
                hovered = over;
                tip.gameObject.SetActive(over != null);
                if (over != null)
                {
                    Describe(over.kind, over.id, out var n, out var ty, out _, out var desc, out var rar, out var spr);
                    var rc = Art.C(Content.RarityColor(rar));
                    tipIcon.sprite = Art.TryGet(spr);
                    tipName.text = n;
                    tipName.color = rc;
                    tipKind.text = ty;
                    tipKind.color = rc;
                    tipDesc.text = desc;
                    bool isGun = over.kind == ItemKind.Weapon;
                    // Ammo figures show only for carried guns (gun set) that are not melee. Relic
                    // and utility slots leave them blank.
                    bool ammo = isGun && over.gun != null && !over.gun.def.HandToHand;
                    tipAmmo.text = ammo ? over.gun.mag + "/" + over.gun.Cap : "";
                    tipSpare.text = ammo ? (over.gun.Infinite ? "+ ∞" : "+ " + over.gun.ammo) : "";
                    for (int i = 0; i < 5; i++)
                    {
                        tipStatIcons[i].gameObject.SetActive(false);
                        tipStats[i].gameObject.SetActive(false);
                    }
                    // A carried gun's stats are scaled by its forge factor, and anything else uses
                    // 1. The returned grid height pushes the description down and shrinks it so
                    // both fit in the panel.
                    float gridH = UiKit.StatGrid(ref tipGrid, tip, TL, new Vector2(22, -122), isGun ? Content.Weapon(over.id) : null,
                        over.gun != null ? over.gun.forge : 1f, 21, 308f, 160f, 30f);
                    tipDesc.rectTransform.anchoredPosition = new Vector2(22, isGun ? -122 - gridH - 10 : -132);
                    tipDesc.rectTransform.sizeDelta = new Vector2(616, isGun ? 248 - gridH : 234);
                }
            }
            if (hovered != null) UiKit.PlaceTip(root, tip, lastMouse);
        }

        /// <summary>
        /// Only queues the unlock. UpdateUnlock shows one card at a time.
        /// </summary>
        public void Unlocked(string id, int kind) => unlocks.Enqueue((id, kind));

        // a row of small passive-item icons along the bottom-left edge
        void UpdatePassiveStrip()
        {
            var relics = w.player.relics;
            float edge = UiKit.Edge;
            for (int i = passIcons.Count; i < relics.Count; i++)
            {
                var img = UiKit.Img(root, "Passive" + i, BL, Vector2.zero, new Vector2(20, 20), Color.white);
                img.rectTransform.pivot = BL;
                img.preserveAspect = true;
                passIcons.Add(img);
            }
            for (int i = 0; i < passIcons.Count; i++)
            {
                bool on = i < relics.Count && !gearOpen;
                passIcons[i].enabled = on;
                if (!on) continue;
                passIcons[i].sprite = Art.TryGet(relics[i].Sprite);
                passIcons[i].rectTransform.anchoredPosition = new Vector2(edge + i % 22 * 23, edge + i / 22 * 23);
            }
        }

        /// <summary>
        /// The offer line for each NPC kind. Only Stable, SaveTent and Bargain are read by
        /// UpdateBubbles, and kinds not listed return null.
        /// </summary>
        static string NpcLine(Interact k) => k switch
        {
            Interact.Stable => GameRoot.I != null && GameRoot.I.world != null && GameRoot.I.world.Final ? "Ride into the sunset  [E]" : "Ride on to the next biome  [E]",
            Interact.SaveTent => "Save your run here",
            Interact.Shopkeeper => "Buy supplies and items",
            Interact.Bargain => "A second prize for 1 heart",
            Interact.Camp => "Rest: heal 2 hearts",
            Interact.Smith => "+25% damage for one gun",
            Interact.Gallery => "Break the bottles, win a prize",
            Interact.Monte => "Find the lady, win a prize",
            Interact.Armorer => "A steel plate for $50",
            Interact.Board => "Harder fight, extra pay",
            Interact.Pan => "Pan for gold",
            Interact.Challenge => "A timed fight for a prize",
            Interact.Roulette => "Roulette: red doubles your bet",
            Interact.Wheel => "Wheel of fortune: prizes",
            Interact.PokerMachine => "Poker machine: hands pay gold",
            Interact.Doctor => "Heals 3 hearts for a fee",
            Interact.Peddler => "1 key for 3 dynamite",
            Interact.Prospector => "1 dynamite for a pile of gold",
            Interact.Widow => "Sells a gun",
            Interact.HighCard => "Bet gold, win double",
            _ => null,
        };

        // speech bubbles over the stable, the save tent and the bargain stand
        void UpdateBubbles(Camera cam, float now)
        {
            int used = 0;
            if (cam != null && !gearOpen && !w.playerDead)
            {
                // Converts screen pixels to canvas units, since the canvas is scaled to its
                // reference size.
                float scale = root.rect.width / Screen.width;
                foreach (var npc in w.npcs)
                {
                    if (npc.kind != Interact.Stable && npc.kind != Interact.SaveTent && npc.kind != Interact.Bargain) continue;
                    var line = NpcLine(npc.kind);
                    bool stable = npc.kind == Interact.Stable;
                    if (stable && w.run.tutorial) line = "Ride to Dusty Hollow  [E]";
                    if (line == null || npc.used || !npc.Arrived) continue;
                    float dist = (npc.pos - w.player.pos).magnitude;
                    // Tent and bargain bubbles show only between 1.6 and 9 world units from the
                    // player. The stable's bubble shows at any range.
                    if (!stable && (dist > 9f || dist < 1.6f)) continue;
                    var sp = cam.WorldToScreenPoint(npc.pos + Vector2.up * (stable ? 2.7f : 2.2f));
                    // Points behind the camera (z < 0) or outside the screen get no bubble.
                    if (sp.z < 0 || sp.x < 0 || sp.y < 0 || sp.x > Screen.width || sp.y > Screen.height) continue;
                    if (used >= bubbles.Count)
                    {
                        var nb = UiKit.Img(root, "Bubble", BL, Vector2.zero, new Vector2(300, 44), new Color(0.97f, 0.94f, 0.86f, 0.96f));
                        nb.rectTransform.pivot = BC;
                        var ol = nb.gameObject.AddComponent<Outline>();
                        ol.effectColor = UiKit.Ink;
                        ol.effectDistance = new Vector2(2, 2);
                        UiKit.Txt(nb.transform, "T", "", Art.Body, 24, UiKit.Ink, MID, Vector2.zero, new Vector2(300, 44), TextAnchor.MiddleCenter, false).horizontalOverflow = HorizontalWrapMode.Overflow;
                        bubbles.Add(nb);
                    }
                    var b = bubbles[used++];
                    var t = b.GetComponentInChildren<Text>(true);
                    // The bubble's object name holds the line it was sized for, so the text is
                    // re-measured only when the line changes.
                    if (b.name != line)
                    {
                        b.name = line;
                        t.text = line;
                        float bw = t.preferredWidth + 36f;
                        // A two-line message gets a 76 px bubble instead of 44.
                        float bh = line.IndexOf('\n') >= 0 ? 76 : 44;
                        b.rectTransform.sizeDelta = new Vector2(bw, bh);
                        t.rectTransform.sizeDelta = new Vector2(bw, bh);
                    }
                    b.color = new Color(1f, 0.86f, 0.45f, 0.98f);
                    float bob = stable ? Mathf.Abs(Mathf.Sin(now * 4f)) * 10f : 0f;
                    b.rectTransform.anchoredPosition = new Vector2(sp.x * scale, sp.y * scale + bob);
                    b.rectTransform.localScale = Vector3.one * (stable ? 1.15f : 1f);
                    b.enabled = true;
                    t.enabled = true;
                }
            }
            // The labels are looked up with inactive ones included, since this also runs while
            // the HUD canvas is hidden.
            for (int i = used; i < bubbles.Count; i++)
            {
                bubbles[i].enabled = false;
                bubbles[i].GetComponentInChildren<Text>(true).enabled = false;
            }
        }

        // the tutorial's task card under the minimap
        void UpdateTutorial(float now)
        {
            var step = w.TutorialStep();
            if (step == "corridor") step = tutStep;   // keep the last task up while walking between rooms
            else tutStep = step;
            var text = Tutorial.Text(step);
            if (text == null)
            {
                if (tutBox != null) tutBox.gameObject.SetActive(false);
                tutShown = null;
                return;
            }
            if (tutBox == null)
            {
                var box = UiKit.Img(root, "Tutor", TR, new Vector2(-24, -322), new Vector2(470, 150), new Color(0.08f, 0.05f, 0.03f, 0.88f), Art.TryGet("ui_panel9"));
                box.rectTransform.pivot = TR;
                box.preserveAspect = false;
                if (box.sprite != null) { box.type = Image.Type.Sliced; box.color = new Color(1, 1, 1, 0.95f); }
                tutBox = box.rectTransform;
                Label(tutBox, "Tag", Art.Title, 20, new Color(0.85f, 0.62f, 0.32f), TL, new Vector2(26, -16), new Vector2(420, 28), TextAnchor.UpperLeft).text = "TASK";
                tutText = UiKit.Rect(tutBox, "Words", TL, new Vector2(26, -48), new Vector2(418, 100));
                tutText.pivot = TL;
            }
            // The task card is hidden while the gear screen is open or the map is zoomed.
            tutBox.gameObject.SetActive(!gearOpen && mapZoom < 1.05f);
            var said = Loc.T(text);
            if (said != tutShown)
            {
                tutShown = said;
                tutT0 = now;
                // KeyText.Build lays out the text and returns its height. The box is the 48 px
                // header plus that height plus 20.
                float h = KeyText.Build(tutText, said, Art.Body, 25, new Color(1f, 0.93f, 0.78f), 418f, 2);
                tutBox.sizeDelta = new Vector2(470, 48 + h + 20);
                Snd.Play("UiMove", 0.5f, 1.3f, 0.06f, 0f);
            }
            float age = now - tutT0;
            // A new task pops in from 85% to full size over 0.2 s.
            tutBox.localScale = Vector3.one * (age < 0.2f ? Mathf.Lerp(0.85f, 1f, age / 0.2f) : 1f);
        }

        // unlock cards drop in from the top, one at a time
        void UpdateUnlock(float now)
        {
            // Runs the other per-frame helpers before handling unlock cards.
            UpdateTutorial(now);
            UpdatePassiveStrip();
            UpdateBubbles(Camera.main, now);
            // Each card lives 4.5 s and is then destroyed, freeing the slot for the next queued
            // unlock.
            if (unlockCard != null && now - unlockT0 > 4.5f)
            {
                Object.Destroy(unlockCard.gameObject);
                unlockCard = null;
            }
            // A new card waits until no card is showing and any banner is over 2.2 s old.
            if (unlockCard == null && unlocks.Count > 0 && now - bannerT0 > 2.2f)
            {
                var (id, kind) = unlocks.Dequeue();
                unlockT0 = now;
                string name, icon, line;
                if (kind == 4)
                {
                    var hero = Content.Hero(id);
                    name = hero.name;
                    icon = "ui_head_" + hero.sprite;
                    line = "A new rider is waiting on the hero screen!";
                }
                else
                {
                    name = Content.ItemName(id);
                    icon = Content.ItemIcon(id);
                    // Ids starting with "shop_" get the stock line. Kind 2 points to the hero
                    // screen, and everything else is described as a possible find next run.
                    line = id.StartsWith("shop_") ? "General stores stock more from now on!"
                        : kind == 2 ? "Pick it on the hero screen!"
                        : "It might show up in your next run!";
                }
                var card = UiKit.Img(root, "Unlock", TC, new Vector2(0, 120), new Vector2(720, 104), new Color(0.1f, 0.06f, 0.04f, 0.96f), Art.TryGet("ui_panel9"));
                card.rectTransform.pivot = TC;
                card.preserveAspect = false;
                if (card.sprite != null) { card.type = Image.Type.Sliced; card.color = Color.white; }
                unlockCard = card.rectTransform;
                var img = UiKit.Img(unlockCard, "Icon", TL, new Vector2(20, -16), new Vector2(96, 72), Color.white, Art.TryGet(icon));
                img.rectTransform.pivot = TL;
                img.preserveAspect = true;
                GearText(unlockCard, name + " unlocked!", Art.Title, 28, new Color(1f, 0.82f, 0.3f), new Vector2(132, -16), new Vector2(570, 40), true);
                GearText(unlockCard, line, Art.Body, 22, Soft, new Vector2(132, -58), new Vector2(570, 32), true);
                Snd.Play(Snd.Has("Item_unique") ? "Item_unique" : "StingLevel", 0.9f, 1.1f, 0f, 0f);
            }
            if (unlockCard != null)
            {
                float age = now - unlockT0;
                float rest = -UiKit.Edge;
                // The card slides down from 130 above its top-centre anchor to the inset line over
                // 0.3 s, then back up during its last 0.3 s (4.2 to 4.5 s).
                float y = age < 0.3f ? Mathf.Lerp(130f, rest, age / 0.3f)
                    : age > 4.2f ? Mathf.Lerp(rest, 130f, (age - 4.2f) / 0.3f)
                    : rest;
                unlockCard.anchoredPosition = new Vector2(0, y);
                unlockCard.SetAsLastSibling();
            }
        }

        /// <summary>Mark an off-screen danger; a nearby mark is refreshed instead of doubled.</summary>
        public void Threat(Vector2 worldPos, float life = 1.1f)
        {
            foreach (var m in threats)
                if ((m.pos - worldPos).sqrMagnitude < 2.25f)
                {
                    m.pos = worldPos;
                    m.t = Mathf.Max(m.t, life);
                    return;
                }
            // Beyond twelve marks, new threats are dropped.
            if (threats.Count < 12) threats.Add(new ThreatMark { pos = worldPos, t = life });
        }

        // arrows at the screen edge pointing toward off-screen threats
        void UpdateThreats(Camera cam)
        {
            float dt = Clock.Delta, now = Clock.Now;
            int used = 0;
            var size = root.rect.size;
            // Iterating backwards lets expired marks be removed in place.
            for (int i = threats.Count - 1; i >= 0; i--)
            {
                var th = threats[i];
                th.t -= dt;
                if (th.t <= 0) { threats.RemoveAt(i); continue; }
                var vp = cam.WorldToViewportPoint(th.pos);
                // Threats inside the viewport, minus a small margin, get no arrow.
                if (vp.x > 0.02f && vp.x < 0.98f && vp.y > 0.03f && vp.y < 0.97f) continue;   // on screen: no arrow
                var dir = new Vector2(vp.x - 0.5f, vp.y - 0.5f);
                // Scales the direction from the centre until it meets an inner rectangle 0.455
                // wide by 0.43 high around the centre. A threat at viewport (1.5, 0.5) gives k =
                // 0.455, which places the arrow at (0.955, 0.5).
                float k = Mathf.Min(0.455f / Mathf.Max(0.0001f, Mathf.Abs(dir.x)), 0.43f / Mathf.Max(0.0001f, Mathf.Abs(dir.y)));
                var at = new Vector2(0.5f, 0.5f) + dir * k;
                if (used >= threatImgs.Count)
                {
                    var spr = Art.TryGet("ui_threat");
                    // Without the ui_threat sprite, the image itself stays clear and a red ➤ glyph
                    // inside it shows the direction.
                    var img = UiKit.Img(root, "Threat", BL, Vector2.zero, new Vector2(72, 72), spr != null ? Color.white : new Color(1f, 0.2f, 0.12f), spr);
                    img.rectTransform.pivot = MID;
                    if (spr == null)
                    {
                        var glyph = UiKit.Txt(img.transform, "Glyph", "➤", Art.Body, 54, Color.white, MID, Vector2.zero, new Vector2(72, 72), TextAnchor.MiddleCenter);
                        img.color = Color.clear;
                        glyph.color = new Color(1f, 0.25f, 0.15f);
                        glyph.gameObject.AddComponent<Outline>().effectColor = Color.black;
                    }
                    threatImgs.Add(img);
                }
                var mark = threatImgs[used++];
                mark.gameObject.SetActive(true);
                mark.rectTransform.anchoredPosition = new Vector2(at.x * size.x, at.y * size.y);
                // The angle uses the canvas's own size, so arrows aim correctly on non-square
                // screens.
                mark.rectTransform.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(dir.y * size.y, dir.x * size.x) * Mathf.Rad2Deg);
                float pulse = 0.5f + 0.5f * Mathf.Abs(Mathf.Sin(now * 12f));
                mark.rectTransform.localScale = Vector3.one * (0.9f + 0.25f * pulse);
                // Sprite arrows fade over their last 0.25 s. For the glyph fallback, the image is
                // kept clear.
                var c = mark.sprite != null ? Color.white : Color.clear;
                c.a = mark.sprite != null ? Mathf.Clamp01(th.t / 0.25f) * (0.75f + 0.25f * pulse) : 0f;
                mark.color = c;
            }
            // Arrows left over from frames with more threats are hidden, not destroyed.
            for (int i = used; i < threatImgs.Count; i++) threatImgs[i].gameObject.SetActive(false);
        }
    }
}
