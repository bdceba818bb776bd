/*
 * Builds and drives modal panels: a yes/no confirm card (also used for one-button notices), a key
 * reference sheet, and a scrollable deeds page. Ask builds the confirm card the first time it is
 * needed, fills it with localized text and stores the yes callback; Notice reuses Ask and then
 * hides the No button. The controls and deeds panels are built hidden and shown by their Show
 * methods. ShowDeeds rebuilds the whole goal list on every open, and UpdateDeeds scrolls it by
 * touch drag or mouse wheel, clamped between 0 and deedMax. SaveNote picks the quit warning from
 * the run state and the stored run save.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using Rogue.Sim;

namespace Rogue.View
{
    /// <summary>
    /// The heavyweight outside-world panels: the hero board (title), the ledger (campfire), the
    /// trail map (the fork), and the rider's tale (the end). Each builds once and is then shown,
    /// refilled, or stepped.
    /// </summary>
    public partial class Screens
    {
        // ---- Confirm: the panel's own yes/no (fully localized strings)
        RectTransform confirm;
        /// <summary>
        /// These texts are refilled on every Ask; the two button labels are found as children of
        /// the buttons they sit on.
        /// </summary>
        Text confirmTitle, confirmBody, confirmYesT, confirmNoT;
        /// <summary>
        /// The pending yes callback; CloseConfirm sets it back to null so a closed dialog holds no
        /// action.
        /// </summary>
        System.Action confirmAction;
        public bool ConfirmOpen => confirm != null && confirm.gameObject.activeSelf;
        void BuildConfirm()
        {
            // A dark, partly transparent backdrop sits behind the card.
            confirm = Panel("Confirm", new Color(0f, 0f, 0f, 0.6f));
            var card = UiKit.Img(confirm, "Card", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(900, 420), new Color(0.09f, 0.05f, 0.03f, 0.97f), Art.TryGet("ui_panel9"));
            card.preserveAspect = false;
            // With the panel art present, the card becomes a sliced sprite and its colour is reset
            // to white so the fallback tint does not darken the art; without the art it stays a
            // plain dark fill.
            if (card.sprite != null) { card.type = Image.Type.Sliced; card.color = Color.white; }
            var r = card.rectTransform;
            confirmTitle = UiKit.Txt(r, "Title", "", Art.Poster, 54, new Color(0.98f, 0.86f, 0.6f),
                new Vector2(0.5f, 1f), new Vector2(0, -36), new Vector2(820, 70), TextAnchor.MiddleCenter, true);
            confirmBody = UiKit.Txt(r, "Body", "", Art.Body, 28, UiKit.Paper,
                new Vector2(0.5f, 1f), new Vector2(0, -120), new Vector2(800, 170), TextAnchor.UpperCenter, true);
            // Best fit shrinks long bodies from size 28 down to 18 inside the 800x170 box.
            confirmBody.resizeTextForBestFit = true;
            confirmBody.resizeTextMinSize = 18;
            confirmBody.resizeTextMaxSize = 28;
            // The action is copied before CloseConfirm clears it, so it still runs after the panel
            // hides. If onYes opens another Ask, the new callback survives because the close has
            // already happened.
            var yes = UiKit.Btn(r, "Yes", new Vector2(0.5f, 0f), new Vector2(-200, 40), new Vector2(360, 76), () => { var a = confirmAction; CloseConfirm(); a?.Invoke(); }, 34);
            var no = UiKit.Btn(r, "No", new Vector2(0.5f, 0f), new Vector2(200, 40), new Vector2(360, 76), CloseConfirm, 34);
            confirmYesT = yes.GetComponentInChildren<Text>();
            confirmNoT = no.GetComponentInChildren<Text>();
            // The panel starts hidden; Ask shows it.
            confirm.gameObject.SetActive(false);
        }
        /// <summary>Ask before something irreversible. onYes runs only on the yes button.</summary>
        public void Ask(string title, string body, string yes, string no, Action onYes)
        {
            // Built lazily, so Ask works even if BuildConfirm has not run yet.
            if (confirm == null) BuildConfirm();
            confirmTitle.text = Loc.T(title);
            confirmBody.text = Loc.T(body);
            confirmYesT.text = Loc.T(yes);
            confirmNoT.text = Loc.T(no);
            confirmAction = onYes;
            // Notice hides the No button and centres Yes, so every Ask puts both back in the
            // two-button layout.
            confirmNoT.transform.parent.gameObject.SetActive(true);
            ((RectTransform)confirmYesT.transform.parent).anchoredPosition = new Vector2(-200, 40);
            // Moving the panel to last sibling draws it above any other open panel.
            confirm.SetAsLastSibling();
            confirm.gameObject.SetActive(true);
            Snd.Play("UiMove", 0.7f, 1f, 0.06f);
        }
        /// <summary>Tell the player something (no ask). Just an OK.</summary>
        public void Notice(string title, string body)
        {
            // A null callback makes the button only close the panel. The hiding and centring must
            // come after Ask, because Ask re-enables No and moves Yes back to the left.
            Ask(title, body, "OK", "No", null);
            confirmNoT.transform.parent.gameObject.SetActive(false);
            ((RectTransform)confirmYesT.transform.parent).anchoredPosition = new Vector2(0, 40);
        }
        /// <summary>
        /// Safe before the panel is built; the callback is always dropped.
        /// </summary>
        void CloseConfirm() { if (confirm != null) confirm.gameObject.SetActive(false); confirmAction = null; }

        /// <summary>What quitting right now will cost, worded from what the player last saw.</summary>
        static string SaveNote(World w)
        {
            // A null world is treated like town, where progress is reported as kept.
            if (w == null || w.run.town) return "Everything you have done in Dusty Hollow is kept. You will be right where you left off.";
            if (w.run.tutorial) return "The tutorial is not saved. Next time you will start it from the beginning.";
            // A null result means there is no stored run to fall back on.
            var s = Meta.LoadRun();
            if (s == null) return "Nothing on this ride has been saved. Quitting now loses it for good.";
            var b = Content.BiomeByKey(s.biomeKey);
            // floor is counted from zero and shown from one: floor 2 reads "stop 3". An unknown
            // biome key falls back to "the trail".
            return $"Your last save is the camp at the start of {(b != null ? b.name : "the trail")} (stop {s.floor + 1}). Anything since then will be lost.";
        }

        // ---- Controls: the key reference ------------------------------------------------

        RectTransform controls;
        public bool ControlsOpen => controls != null && controls.gameObject.activeSelf;
        void BuildControls()
        {
            controls = Panel("Controls", new Color(0.06f, 0.03f, 0.02f, 1f));
            UiKit.Txt(controls, "T", "CONTROLS", Art.Poster, 96, UiKit.Paper,
                new Vector2(0.5f, 1f), new Vector2(0, -130), new Vector2(1200, 120), TextAnchor.MiddleCenter, true);
            // Each row of Keys holds a key in column 0 and its action in column 1. Rows step down
            // 50 units from 262, so row 4 sits at 62.
            for (int i = 0; i < Keys.GetLength(0); i++)
            {
                float y = 262 - i * 50;
                UiKit.Txt(controls, "K" + i, Keys[i, 0], Art.Title, 30, new Color(1f, 0.86f, 0.5f),
                    new Vector2(0.5f, 0.5f), new Vector2(-330, y), new Vector2(620, 44), TextAnchor.MiddleRight, true);
                UiKit.Txt(controls, "A" + i, Keys[i, 1], Art.Body, 30, UiKit.Paper,
                    new Vector2(0.5f, 0.5f), new Vector2(400, y), new Vector2(760, 44), TextAnchor.MiddleLeft, true);
            }
            UiKit.Btn(controls, "Back  [Esc]", new Vector2(0.5f, 0f), new Vector2(0, 110), new Vector2(420, 80),
                () => ShowControls(false), 34);
            controls.gameObject.SetActive(false);
        }
        /// <summary>
        /// No null check here: BuildControls must have run before this is called.
        /// </summary>
        public void ShowControls(bool on) { controls.SetAsLastSibling(); controls.gameObject.SetActive(on); }

        // ---- Deeds: every goal, by what it asks, with how far along the player is -------
        RectTransform deeds;
        public bool DeedsOpen => deeds != null && deeds.gameObject.activeSelf;
        void BuildDeeds()
        {
            deeds = Panel("Deeds", new Color(0.09f, 0.045f, 0.03f, 1f));
            UiKit.Txt(deeds, "T", "DEEDS", Art.Poster, 72, UiKit.Paper,
                new Vector2(0.5f, 1f), new Vector2(0, -40), new Vector2(1200, 90), TextAnchor.MiddleCenter, true);
            UiKit.Btn(deeds, "Back  [Esc]", new Vector2(0.5f, 0f), new Vector2(0, 44), new Vector2(360, 64),
                () => ShowDeeds(false), 28);
            deeds.gameObject.SetActive(false);
        }
        // The deeds page: goals grouped by what they ask of the player, with a bar for progress,
        // a lock that opens for done, and a wheel to scroll. Rebuilt on a fresh look so toggling
        // it always shows the current state.
        RectTransform deedList, deedView;
        /// <summary>
        /// The current scroll offset, applied as the list's anchored y; 0 is the top.
        /// </summary>
        float deedScroll;
        /// <summary>
        /// The largest offset allowed; 0 when the whole list fits the 800-unit view.
        /// </summary>
        float deedMax;
        Text deedCount, deedHint;

        public void ShowDeeds(bool on)
        {
            deeds.SetAsLastSibling();
            deeds.gameObject.SetActive(on);
            // Closing only hides the page; the sheet is rebuilt on the next open.
            if (!on) return;
            // A fresh sheet each time the page opens, with a scroll so the goals do not have to fit at once.
            if (deedView != null) UnityEngine.Object.Destroy(deedView.gameObject);
            if (deedCount != null) UnityEngine.Object.Destroy(deedCount.gameObject);
            if (deedHint != null) UnityEngine.Object.Destroy(deedHint.gameObject);
            // ClearLocks runs before this sheet registers its own animations through AddLockAnim.
            ClearLocks();

            var top = new Vector2(0, 1);
            deedView = UiKit.Rect(deeds, "View", top, new Vector2(70, -150), new Vector2(1780, 800));
            // The mask clips the list to the view's 1780x800 box as it scrolls.
            deedView.gameObject.AddComponent<RectMask2D>();
            deedList = UiKit.Rect(deedView, "List", top, Vector2.zero, new Vector2(1780, 800));

            var gold = new Color(1f, 0.86f, 0.5f);
            var locked = new Color(0.7f, 0.95f, 0.6f);
            int done = 0;
            float y = 0;

            // Group the catalogue by what it asks of the rider, each group sorted by the order of
            // its stats and then by goal, then one continuous list to scroll.
            foreach (var grp in Content.DeedGroups)
            {
                string name = grp.Item1;
                string[] stats = grp.Item2;
                string icon = grp.Item3;
                // Each group is a name, a list of stat keys and an icon key. A deed belongs to
                // every group whose stats include its own stat.
                var deedsIn = Content.Deeds.FindAll(d => System.Array.IndexOf(stats, d.stat) >= 0);
                deedsIn.Sort((a, b) =>
                {
                    int by = System.Array.IndexOf(stats, a.stat), bi = System.Array.IndexOf(stats, b.stat);
                    // Deeds sort by where their stat falls in the group's stat list, then by
                    // rising goal. With stats {A, B}, every A deed comes first, smallest goal
                    // first.
                    return by == bi ? a.goal.CompareTo(b.goal) : by.CompareTo(bi);
                });
                // An empty group adds no band and leaves y unchanged.
                if (deedsIn.Count == 0) continue;

                // The band atop a group: its kind and how far along the whole group is.
                int in2 = 0; foreach (var d in deedsIn) if (Content.DeedsDone.Contains(d.id) || Content.DevMode) in2++;
                var band = UiKit.Img(deedList, "Band", top, new Vector2(0, y), new Vector2(1780, 52), new Color(0.2f, 0.12f, 0.07f, 1f), null);
                var bandLine = band.gameObject.AddComponent<Outline>();
                bandLine.effectColor = new Color(0.55f, 0.4f, 0.2f);
                bandLine.effectDistance = new Vector2(2, 2);
                var bandIcon = UiKit.Img(band.transform, "Icon", top, new Vector2(12, -8), new Vector2(36, 36), Color.white, Art.TryGet(icon)); bandIcon.preserveAspect = true;
                PageLine(band.transform, name, Art.Title, 28, UiKit.Brass, new Vector2(62, -6), new Vector2(900, 40), TextAnchor.MiddleLeft, ref top);
                // The group counter turns green once every deed in it is done.
                PageLine(band.transform, in2 + " / " + deedsIn.Count, Art.Title, 24, in2 == deedsIn.Count ? locked : gold, new Vector2(1464, -6), new Vector2(300, 40), TextAnchor.MiddleRight, ref top);
                y -= 64;

                for (int i = 0; i < deedsIn.Count; i++)
                {
                    var d = deedsIn[i];
                    bool got = Content.DeedsDone.Contains(d.id) || Content.DevMode;
                    if (got) done++;
                    bool fresh = got && Meta.IsFresh("deed:" + d.id);
                    // Progress is capped at the goal, so the counter never reads past it, e.g. 12
                    // of 10 shows 10 / 10.
                    int have = Mathf.Min(d.goal, Content.DeedValue(d, null, null));
                    // Two to a row.
                    var row = UiKit.Img(deedList, "Row", top, new Vector2((i % 2) * 900, y - (i / 2) * 94), new Vector2(880, 84),
                        got ? new Color(0.2f, 0.15f, 0.07f, 1f) : new Color(0.13f, 0.08f, 0.05f, 1f), null);
                    var rowLine = row.gameObject.AddComponent<Outline>();
                    rowLine.effectColor = got ? new Color(0.62f, 0.46f, 0.2f) : new Color(0.3f, 0.22f, 0.15f);
                    rowLine.effectDistance = new Vector2(2, 2);

                    // The icon, framed like a slot whether locked or not.
                    var slot = UiKit.Img(row.transform, "Slot", top, new Vector2(10, -10), new Vector2(64, 64), new Color(0.07f, 0.04f, 0.025f, 1f), null);
                    var sl = slot.gameObject.AddComponent<Outline>();
                    sl.effectColor = got ? UiKit.Brass : new Color(0.3f, 0.25f, 0.2f);
                    sl.effectDistance = new Vector2(2, 2);
                    var ic = UiKit.Img(slot.transform, "Icon", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(56, 56),
                        got ? Color.white : new Color(0.14f, 0.12f, 0.1f, 1f), Art.TryGet(Content.ItemIcon(d.reward)) ?? Art.TryGet("ui_slot"));
                    ic.preserveAspect = true;
                    if (!got)
                    {
                        var lk = Art.TryGet("ui_lock");
                        if (lk != null) UiKit.Img(slot.transform, "Lock", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(30, 30), Color.white, lk);
                    }

                    PageLine(row.transform, d.name, Art.Title, 24, got ? gold : UiKit.Paper, new Vector2(90, -6), new Vector2(470, 34), TextAnchor.MiddleLeft, ref top);
                    PageLine(row.transform, d.desc, Art.Body, 19, new Color(0.94f, 0.9f, 0.82f, 0.85f), new Vector2(90, -47), new Vector2(470, 30), TextAnchor.MiddleLeft, ref top);
                    if (got)
                    {
                        var rw = PageLine(row.transform, Content.ItemName(d.reward), Art.Body, 20, locked, new Vector2(570, -26), new Vector2(240, 32), TextAnchor.MiddleRight, ref top);
                        var tk = UiKit.Img(row.transform, "Tick", top, new Vector2(826, -22), new Vector2(40, 40), Color.white, Art.TryGet("ui_tick"));
                        // A deed still flagged fresh under its "deed:" key gets an animation
                        // running from the locked dark colour to white, with the reward text and
                        // tick passed along.
                        if (fresh) AddLockAnim("deed:" + d.id, slot.rectTransform, ic, new Color(0.14f, 0.12f, 0.1f, 1f), Color.white, 30f, null, rw, tk);
                    }
                    else
                    {
                        PageLine(row.transform, have + " / " + d.goal, Art.Title, 20, UiKit.Paper, new Vector2(570, -12), new Vector2(290, 30), TextAnchor.MiddleRight, ref top);
                        var bar = UiKit.Img(row.transform, "Bar", top, new Vector2(570, -50), new Vector2(290, 14), new Color(0.05f, 0.03f, 0.02f), null);
                        var frame2 = bar.gameObject.AddComponent<Outline>();
                        frame2.effectColor = new Color(0.35f, 0.26f, 0.16f);
                        frame2.effectDistance = new Vector2(1, 1);
                        // Max(1, goal) avoids dividing by zero. The fill is at least 3 units wide
                        // so small progress still shows, and spans at most 286 inside the bar's
                        // 2-unit inset.
                        float f = Mathf.Clamp01((float)have / Mathf.Max(1, d.goal));
                        if (f > 0) UiKit.Img(bar.transform, "Fill", top, new Vector2(2, -2), new Vector2(Mathf.Max(3, (286) * f), 10), UiKit.Brass, null);
                    }
                }
                // Rows round up, so 5 deeds take 3 rows: 3 * 94 + 22 = 304 units below the band.
                y -= ((deedsIn.Count + 1) / 2) * 94 + 22;
            }
            deedScroll = 0;
            // y ends as minus the total height. A 1200-unit list gives deedMax 400; a list that
            // fits gives 0 and scrolling is turned off.
            deedMax = Mathf.Max(0, -y - 800);
            // done counts every done row drawn, set against the size of the whole catalogue.
            deedCount = PageLine(deeds, done + " / " + Content.Deeds.Count, Art.Title, 30, gold, new Vector2(1550, -54), new Vector2(300, 40), TextAnchor.MiddleRight, ref top);
        }

        // One line of the page, anchored and pinned at `tl`, kept to one line.
        Text PageLine(Transform parent, string text, Font f, int size, Color c, Vector2 pos, Vector2 box, TextAnchor a, ref Vector2 tl) => OneLine(parent, text, f, size, c, pos, box, tl, a);

        /// <summary>Wheel scrolls the deed list on the page.</summary>
        void UpdateDeeds()
        {
            // Lock animations update every call, even when nothing scrolls.
            UpdateLocks(deedView);
            // Drag to scroll where there is no wheel.
            if (TouchPad.On && deedList != null && deedMax > 0)
            {
                if (TouchPad.touching && TouchPad.drag.y != 0)
                {
                    // Dividing by the panel's lossy scale turns the screen-pixel drag into panel
                    // units, so the list follows the finger; 0.01 guards against a zero scale.
                    deedScroll = Mathf.Clamp(deedScroll + TouchPad.drag.y / Mathf.Max(0.01f, deeds.lossyScale.y), 0, deedMax);
                    deedList.anchoredPosition = new Vector2(0, deedScroll);
                }
                return;
            }
            var mouse = UnityEngine.InputSystem.Mouse.current;
            if (mouse == null || deedList == null || deedMax <= 0) return;
            float dy = mouse.scroll.ReadValue().y;
            if (dy == 0) return;
            // Each wheel event moves a fixed 110 units whatever its size. Scrolling up lowers the
            // offset toward the top, which is 0.
            deedScroll = Mathf.Clamp(deedScroll - Mathf.Sign(dy) * 110, 0, deedMax);
            deedList.anchoredPosition = new Vector2(0, deedScroll);
        }
    }
}
