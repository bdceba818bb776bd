/*
 * Shows unlock announcements on a full-screen canvas that starts hidden. There are two modes: a
 * hero poster (Show then Pop) and paged item or deed cards (ShowItems then NextPage). The caller
 * calls Update every frame, which sends card mode to UpdateCards and animates the poster
 * otherwise. Both paths measure time from openedAt and play notes through the shared lastNote.
 * Update returns true only on the frame the player dismisses the last page or the poster.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Rogue.Sim;

namespace Rogue.View
{
    // Unlock announcements. A new hero gets a poster. Items and deeds get cards
    // that land one after another, each with a CHING as it appears.
    public class HeroUnlockBox
    {
        readonly Canvas canvas;
        readonly RectTransform panel, rays;
        readonly Image portrait, shade;
        readonly Text nameT, perkT, hintT, headT, whyT;
        /// <summary>
        /// Clock.Now at the moment the poster popped or the current card page was built; every
        /// animation time is measured from it.
        /// </summary>
        float openedAt;
        /// <summary>
        /// How many of the three gunshots have played so far; Pop resets it to zero.
        /// </summary>
        int shots;
        readonly RectTransform[] sparks = new RectTransform[26];
        /// <summary>
        /// Each entry is the velocity of the spark at the same index in sparks.
        /// </summary>
        readonly Vector2[] sparkVel = new Vector2[26];

        /// <summary>
        /// Parent of the card objects; NextPage destroys and rebuilds its children for each page.
        /// </summary>
        readonly RectTransform cardRoot;
        readonly System.Collections.Generic.List<Card> cards = new System.Collections.Generic.List<Card>();
        /// <summary>
        /// Chooses which animation Update runs while the box is open.
        /// </summary>
        bool cardMode;
        class Card { public RectTransform rt; public CanvasGroup cg; public float at; public bool rung; }
        const float CardEvery = 0.11f, CardIn = 0.13f;
        // At most this many cards at once. The rest wait for the next page,
        // which opens when the player dismisses the current one.
        const int CardsPerPage = 15;
        /// <summary>
        /// Items not yet shown, in the order given; NextPage takes the front of this list and
        /// removes it.
        /// </summary>
        readonly System.Collections.Generic.List<(string id, int kind)> waiting = new System.Collections.Generic.List<(string id, int kind)>();

        public bool Open { get; private set; }
        /// <summary>
        /// -1 means no note has played yet, so Ching may pick any note.
        /// </summary>
        int lastNote = -1;
        // A random note from the scale, never the same one twice running.
        static readonly int[] Notes = { 0, 2, 4, 7, 9, 12, 14, 16, 19, 21 };
        /// <summary>
        /// Random.Range with int bounds excludes the top, so n is drawn from 0 to 8. Stepping past
        /// the last index gives 0 to 9 without last; for example, with last=4 a draw of 4 becomes 5
        /// and a draw of 3 stays 3. The pitch is 0.75 times 2^(semitones/12), so Notes value 12
        /// plays at 1.5. Callers pass the returned index back in as last.
        /// </summary>
        public static int Ching(int last, float vol = 0.5f)
        {
            int n = Random.Range(0, Notes.Length - 1);
            if (n >= last && last >= 0) n++;
            n = Mathf.Clamp(n, 0, Notes.Length - 1);
            Snd.Play(Snd.Has("Ching") ? "Ching" : "Coin", vol, 0.75f * Mathf.Pow(2f, Notes[n] / 12f));
            return n;
        }

        public HeroUnlockBox()
        {
            // The shade stretches over the whole screen and takes raycasts, so clicks do not reach
            // UI underneath while the box is shown.
            canvas = UiKit.Canvas("HeroUnlock", 40);
            var t = (RectTransform)canvas.transform;
            shade = UiKit.Img(t, "Shade", new Vector2(.5f, .5f), Vector2.zero, Vector2.zero, new Color(.03f, .015f, .01f, .82f), null);
            UiKit.Stretch(shade.rectTransform, 0);
            shade.raycastTarget = true;

            rays = UiKit.Img(t, "Rays", new Vector2(.5f, .5f), new Vector2(0, 40), new Vector2(10, 10), new Color(0, 0, 0, 0), null).rectTransform;

            // The poster - parchment that reads as a prize, behind the rider.
            var card = UiKit.Img(t, "Poster", new Vector2(.5f, .5f), new Vector2(0, 20), new Vector2(920, 760), new Color(.93f, .86f, .70f, 1), Art.TryGet("ui_card9"));
            card.preserveAspect = false;
            // A sliced sprite brings its own colours, so the tint is reset to white; without the
            // sprite the parchment colour fill stays.
            if (card.sprite != null) { card.type = Image.Type.Sliced; card.color = Color.white; }
            var cardEdge = card.gameObject.AddComponent<Outline>();
            cardEdge.effectColor = UiKit.Brass; cardEdge.effectDistance = new Vector2(5, 5);
            panel = card.rectTransform;

            headT = UiKit.Txt(panel, "Head", "A NEW RIDER JOINS YOU!", Art.Poster, 64, new Color(1f, .42f, .25f), new Vector2(.5f, 1), new Vector2(0, -40), new Vector2(880, 90), TextAnchor.MiddleCenter);
            // A dark outline so the heading stands off the parchment.
            headT.gameObject.AddComponent<Outline>().effectColor = new Color(.20f, .08f, .04f, .9f);

            // A masked window for the portrait, with the parchment as its matte,
            // pivoted off its top edge.
            var frame = UiKit.Img(panel, "Frame", new Vector2(.5f, 1), new Vector2(0, -150), new Vector2(300, 330), new Color(.42f, .30f, .18f, 1), null);
            // RectMask2D clips the 620-square portrait to the 300x330 frame, and the top pivot
            // keeps the window hanging from its anchor.
            frame.gameObject.AddComponent<RectMask2D>();
            frame.gameObject.AddComponent<Outline>().effectColor = UiKit.Brass;
            frame.rectTransform.pivot = new Vector2(.5f, 1f);
            portrait = UiKit.Img(frame.transform, "Rider", new Vector2(.5f, .5f), new Vector2(0, -40), new Vector2(620, 620), Color.white, null);
            portrait.preserveAspect = true;

            nameT = UiKit.Txt(panel, "Name", "", Art.Title, 56, new Color(1f, .86f, .45f), new Vector2(.5f, 1), new Vector2(0, -500), new Vector2(860, 70), TextAnchor.MiddleCenter);
            perkT = UiKit.Txt(panel, "Perk", "", Art.Body, 28, UiKit.Paper, new Vector2(.5f, 1), new Vector2(0, -580), new Vector2(800, 90), TextAnchor.MiddleCenter);
            perkT.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Best fit shrinks a long perk text down to 16 so it stays inside the 90-high box.
            perkT.resizeTextForBestFit = true; perkT.resizeTextMinSize = 16; perkT.resizeTextMaxSize = 28;
            whyT = UiKit.Txt(panel, "Why", "", Art.Body, 26, new Color(.42f, .26f, .14f), new Vector2(.5f, 1), new Vector2(0, -112), new Vector2(860, 34), TextAnchor.MiddleCenter);
            hintT = UiKit.Txt(panel, "Hint", "", Art.Body, 24, new Color(.95f, .89f, .76f, .75f), new Vector2(.5f, 0), new Vector2(0, 34), new Vector2(860, 34), TextAnchor.MiddleCenter);

            for (int i = 0; i < sparks.Length; i++)
            {
                var sp = UiKit.Img(t, "Spark", new Vector2(.5f, .5f), Vector2.zero, new Vector2(14, 14), new Color(1f, .85f, .3f), Art.TryGet("fx_glint_0") ?? Art.White);
                sparks[i] = sp.rectTransform;
            }

            cardRoot = UiKit.Rect(t, "Cards", new Vector2(.5f, .5f), Vector2.zero, Vector2.zero);
            // Nothing shows until Show or ShowItems turns the canvas on.
            canvas.gameObject.SetActive(false);
        }

        // All of them, one card at a time, in the order they were earned.
        public void ShowItems(System.Collections.Generic.List<(string id, int kind)> items)
        {
            // On null or empty input nothing changes, so any open state is left as it was.
            if (items == null || items.Count == 0) return;
            // A new list replaces whatever was still waiting from an earlier call.
            waiting.Clear();
            waiting.AddRange(items);
            cardMode = true; Open = true;
            canvas.gameObject.SetActive(true);
            // The poster, rays and sparks share the canvas and are hidden for card mode;
            // UpdateCards turns them back on when it closes.
            panel.gameObject.SetActive(false); rays.gameObject.SetActive(false);
            foreach (var rt in sparks) rt.gameObject.SetActive(false);
            cardRoot.gameObject.SetActive(true);
            NextPage();
        }

        /// <summary>
        /// Builds one page of up to 15 cards from the front of waiting and restarts the clock for
        /// their staggered entrance.
        /// </summary>
        void NextPage()
        {
            foreach (var c in cards) Object.Destroy(c.rt.gameObject);
            cards.Clear();
            int n = Mathf.Min(CardsPerPage, waiting.Count);
            // One column for up to 4 cards, two for up to 10, three beyond that. With 7 cards:
            // cols=2, rows=4, and the last row holds one card.
            int cols = n <= 4 ? 1 : n <= 10 ? 2 : 3;
            int rows = (n + cols - 1) / cols;
            var TL = new Vector2(0, 1);
            for (int i = 0; i < n; i++)
            {
                var pick = waiting[i];
                string id = pick.id; int kind = pick.kind;
                int col = i % cols, row = i / cols;
                int inRow = Mathf.Min(cols, n - row * cols);
                // Spacing is the card width 580 plus 18. A short last row is centred: with inRow=1
                // and col=0, x=0.
                float x = (col - (inRow - 1) * .5f) * 598f;
                // Rows are centred on the root with a pitch of 164+14. With rows=4, row 0 sits at
                // y=267 and row 3 at y=-267.
                float y = ((rows - 1) * .5f - row) * 178f;
                // The item tile sits on the left; the heading, name and hint run
                // down the right, one line each.
                var back = UiKit.Img(cardRoot, "Card", new Vector2(.5f, .5f), new Vector2(x, y), new Vector2(580, 164), new Color(.13f, .08f, .05f, 1), Art.TryGet("ui_card9"));
                back.preserveAspect = false;
                if (back.sprite != null) { back.type = Image.Type.Sliced; back.color = Color.white; back.pixelsPerUnitMultiplier = 1.6f; }
                else { var e = back.gameObject.AddComponent<Outline>(); e.effectColor = UiKit.Brass; e.effectDistance = new Vector2(3, 3); }
                var cg = back.gameObject.AddComponent<CanvasGroup>();
                // Cards start invisible and stay invisible until UpdateCards reaches their start
                // time.
                cg.alpha = 0; cg.blocksRaycasts = false;

                // The item itself. Anything without an icon of its own falls
                // back to the empty slot.
                var tile = UiKit.Img(back.transform, "Frame", TL, new Vector2(22, -26), new Vector2(112, 112), new Color(.07f, .04f, .025f, 1), null);
                var tileE = tile.gameObject.AddComponent<Outline>(); tileE.effectColor = UiKit.Brass; tileE.effectDistance = new Vector2(2, 2);
                UiKit.Img(tile.transform, "Icon", new Vector2(.5f, .5f), Vector2.zero, new Vector2(96, 96), Color.white, Art.TryGet(Content.ItemIcon(id)) ?? Art.TryGet("ui_slot")).preserveAspect = true;

                // For a deed (kind 3), a done deed that rewards this id is preferred, and DeedFor
                // is the fallback. Other kinds never look up a deed.
                DeedDef deed = kind == 3 ? (Content.Deeds.Find(d => d.reward == id && Content.DeedsDone.Contains(d.id)) ?? Content.DeedFor(id)) : null;
                string head = kind == 3 ? "DEED DONE!" : kind == 2 ? "A NEW KIT FOR YOUR RIDER!" : "NEW ITEM UNLOCKED!";
                Line(head, Art.Title, 20, new Color(1f, .50f, .32f), -16, 26, TL);
                Line(deed != null ? deed.name : Content.ItemName(id), Art.Title, 30, new Color(1f, .86f, .45f), -48, 40, TL);
                // Only deed cards get this third line with the reward's item name, so their hint
                // below moves down from -98 to -126.
                if (deed != null) Line(Content.ItemName(id), Art.Body, 24, new Color(.70f, .95f, .60f), -94, 30, TL);
                Line(id.StartsWith("shop_") ? "General stores stock more from now on!" : kind == 2 ? "Pick it on the hero screen!" : "It might show up in your next run!", Art.Body, 19, new Color(.95f, .89f, .76f, .8f), deed != null ? -126 : -98, 26, TL);
                Text Line(string txt, Font f, int size, Color c, float yy, float h, Vector2 p)
                {
                    var t = UiKit.Txt(back.transform, "T", txt, f, size, c, p, new Vector2(154f, yy), new Vector2(402f, h), TextAnchor.MiddleLeft);
                    // An LText is set to a single line and refit, which keeps each entry on the
                    // one row the layout gives it.
                    if (t is LText l) { l.oneLine = true; l.Refit(); }
                    return t;
                }

                // Card i starts at 0.05 + 0.11*i, so on a full page of 15 the last card starts at
                // 1.59.
                cards.Add(new Card { rt = back.rectTransform, cg = cg, at = .05f + i * CardEvery });
            }
            // Removal happens after the loop because the loop reads waiting by index 0..n-1.
            waiting.RemoveRange(0, n);
            openedAt = Clock.Now;
        }

        bool UpdateCards()
        {
            float a = Clock.Now - openedAt;
            bool allLand = true;
            foreach (var c in cards)
            {
                // k is each card's progress from 0 to 1 over CardIn. It stays at 0 until the
                // card's start time, so cards land one after another.
                float k = Mathf.Clamp01((a - c.at) / CardIn);
                if (k < 1) allLand = false;
                // Opacity reaches full halfway through the landing.
                c.cg.alpha = Mathf.Clamp01(k * 2f);
                // The card shrinks from 1.3 to 1 with an ease-out 1-(1-k)^2. At k=0.5 that factor
                // is 0.75 and the scale is 1.075.
                c.rt.localScale = Vector3.one * (k <= 0 ? 1.3f : Mathf.Lerp(1.3f, 1f, 1f - (1f - k) * (1f - k)));
                // One note per card as it starts to land.
                if (k > 0 && !c.rung) { c.rung = true; lastNote = Ching(lastNote, .5f); }
            }
            var kb = Keyboard.current; var mouse = Mouse.current; var gp = Gamepad.current;
            bool close = (kb != null && (kb.eKey.wasPressedThisFrame || kb.enterKey.wasPressedThisFrame || kb.spaceKey.wasPressedThisFrame || kb.escapeKey.wasPressedThisFrame))
                || (mouse != null && mouse.leftButton.wasPressedThisFrame)
                || (gp != null && gp.buttonSouth.wasPressedThisFrame)
                || (TouchPad.On && TouchPad.tapped);
            // Presses in the first 0.15 after a page opens are ignored.
            if (!close || a < .15f) return false;
            // A press before every card has landed only skips ahead: moving each start time to at
            // most a-CardIn makes k reach 1 on the next frame. Marking cards as rung stops the
            // skipped cards from all chinging at once.
            if (!allLand) { foreach (var c in cards) { c.at = Mathf.Min(c.at, a - CardIn); c.rung = true; } return false; }
            // A later press opens the next page if any items remain. Otherwise the code falls
            // through and closes.
            if (waiting.Count > 0) { NextPage(); return false; }
            foreach (var c in cards) Object.Destroy(c.rt.gameObject);
            cards.Clear(); cardMode = false; Open = false;
            cardRoot.gameObject.SetActive(false);
            // The poster parts hidden by ShowItems are made active again for the next Show.
            panel.gameObject.SetActive(true); rays.gameObject.SetActive(true);
            foreach (var rt in sparks) rt.gameObject.SetActive(true);
            canvas.gameObject.SetActive(false);
            return true;
        }

        public void Show(HeroDef h)
        {
            headT.text = "A NEW RIDER JOINS YOU!";
            whyT.text = "";
            nameT.text = h.name;
            perkT.text = h.perk;
            hintT.text = "";
            // If Art.Char returns null, the portrait uses the head sprite named after h.sprite.
            portrait.sprite = Art.Char(h.sprite, Vector2.down) ?? Art.TryGet("ui_head_" + h.sprite);
            portrait.rectTransform.sizeDelta = new Vector2(620, 620);
            portrait.rectTransform.anchoredPosition = new Vector2(0, -40);
            Pop();
        }
        /// <summary>
        /// Shared opening for the poster. It resets the clock, the shot count and the spark
        /// positions so Update replays the full entrance.
        /// </summary>
        void Pop()
        {
            Open = true; openedAt = Clock.Now; shots = 0;
            cardMode = false;
            canvas.gameObject.SetActive(true);
            cardRoot.gameObject.SetActive(false);
            panel.gameObject.SetActive(true); rays.gameObject.SetActive(true);
            for (int i = 0; i < sparks.Length; i++)
            {
                // Sparks start below the view at y=-600 and get upward speeds of 700 to 1250.
                // Update's gravity pulls them back down.
                sparks[i].anchoredPosition = new Vector2(Random.Range(-500f, 500f), -600f);
                sparkVel[i] = new Vector2(Random.Range(-260f, 260f), Random.Range(700f, 1250f));
            }
            // The win sting where there is one, the level sting otherwise.
            Snd.Play(Snd.Has("StingWin") ? "StingWin" : "StingLevel");
        }

        // True when a button closed it, so the caller opens the next one.
        public bool Update()
        {
            // Returns false while closed, so the caller can call Update every frame.
            if (!Open) return false;
            if (cardMode) return UpdateCards();
            float a = Clock.Now - openedAt;
            float t = Clock.Delta;
            // Burst in, then settle.
            float k = a < .25f ? Mathf.Lerp(.4f, 1.08f, a / .25f) : a < .4f ? Mathf.Lerp(1.08f, 1f, (a - .25f) / .15f) : 1f;
            panel.localScale = Vector3.one * k;
            // The sway of ±1.2 degrees ramps in over the first 1.0 of time, so it starts from
            // rest.
            panel.localRotation = Quaternion.Euler(0, 0, Mathf.Sin(a * 2.2f) * 1.2f * Mathf.Clamp01(a));
            rays.localRotation = Quaternion.Euler(0, 0, a * 18f);
            headT.rectTransform.localScale = Vector3.one * (1f + 0.04f * Mathf.Sin(a * 6f));

            // Flintlock volleys.
            if (shots < 3 && a > .3f + shots * .28f)
            {
                shots++;
                Snd.Play("Gunshot", 0.8f, 1f + shots * .05f, 0.03f);
            }

            // Stars rain down and spin.
            for (int i = 0; i < sparks.Length; i++)
            {
                // Gravity is 1500 downward. A spark launched at 1000 rises about 333 before it
                // falls.
                sparkVel[i] += Vector2.down * 1500f * t;
                sparks[i].anchoredPosition += sparkVel[i] * t;
                // A spark that falls below -620 is relaunched only during the first 3.0; after
                // that, sparks fall away and the burst ends.
                if (sparks[i].anchoredPosition.y < -620f && a < 3f)
                {
                    sparks[i].anchoredPosition = new Vector2(Random.Range(-560f, 560f), -600f);
                    sparkVel[i] = new Vector2(Random.Range(-260f, 260f), Random.Range(800f, 1300f));
                }
                sparks[i].localRotation = Quaternion.Euler(0, 0, a * 300f + i * 40);
            }

            // Input is ignored until 0.8, so a press meant for an earlier screen does not close
            // the poster at once.
            if (a < .8f) return false;
            var kb = Keyboard.current;
            var mouse = Mouse.current;
            var gp = Gamepad.current;
            bool close = (kb != null && (kb.eKey.wasPressedThisFrame || kb.enterKey.wasPressedThisFrame || kb.spaceKey.wasPressedThisFrame || kb.escapeKey.wasPressedThisFrame))
                || (mouse != null && mouse.leftButton.wasPressedThisFrame)
                || (gp != null && gp.buttonSouth.wasPressedThisFrame)
                || (TouchPad.On && TouchPad.tapped);
            if (!close) return false;
            Open = false; canvas.gameObject.SetActive(false);
            return true;
        }
    }
}
