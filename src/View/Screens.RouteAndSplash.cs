/*
 * Builds two full-screen flows: the trail-fork screen, drawn on the reward panel as a trail map
 * plus one paper note per biome option, and the startup splash, a logo followed by a notice page.
 * ShowRoute stores the options, the pick callback and the selection in shared fields. TickRoute
 * then fades the route in, moves the selection from keyboard or pad and scales the lit note.
 * PickOnRoute fires the callback at most once per ShowRoute. The splash runs through splashStep 0
 * (logo), 1 (notice) and 2 (closed). ShowSplash starts it, UpdateSplash advances it by elapsed
 * time, and FinishSplash closes it and hands control to the stored done action.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Rogue.Sim;

namespace Rogue.View
{
    public partial class Screens
    {
        /// <summary>
        /// Stores options and pick in routeOpts and routePick for TickRoute and PickOnRoute. With a
        /// single option routeSel is preset to 0 so a confirm press takes it straight away.
        /// </summary>
        public void ShowRoute(List<Sim.BiomeDef> options, System.Action<int> pick)
        {
            HideAll();
            reward.gameObject.SetActive(true);
            rewardHeader.text = options.Count > 1 ? "The trail forks" : "The trail ahead";
            rewardSub.text = "";
            // The option notes get rebuilt every time the reward screen opens, so
            // last time's buttons and their home positions have to go first or the
            // list just keeps growing.
            foreach (Button old in rewardButtons) Object.Destroy(old.gameObject);
            rewardButtons.Clear();
            rewardHome.Clear();
            ClearRoute();

            routeOpts = options;
            routePick = pick;
            // routeT0 is the shared start time for the 0.35 s fade-in and the half-second input
            // delay in TickRoute.
            routeT0 = Clock.Now;
            if (options.Count == 1)
            {
                routeSel = 0;
            }

            Sim.World w = GameRoot.I == null ? null : GameRoot.I.world;

            RectTransform rroot = UiKit.Rect(reward, "Route", new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero, null);
            routeRoot = rroot;
            CanvasGroup rcg = rroot.gameObject.AddComponent<CanvasGroup>();
            // The route starts fully transparent; TickRoute raises alpha from routeT0.
            routeCg = rcg; rcg.alpha = 0f;

            routeMap = TrailMap.Build(rroot);
            routeMap.root.anchoredPosition = new Vector2(-276, -86);
            TrailMap.State st = new TrailMap.State();
            // Tutorial and town runs show no travelled path, so the map starts at "home".
            if (w != null && !w.run.tutorial && !w.run.town) st.path.AddRange(w.run.path);
            // The current spot is the last visited key, or "home" when the path is empty.
            st.here = st.path.Count > 0 ? st.path[st.path.Count - 1] : "home";
            foreach (Sim.BiomeDef o in options) st.options.Add(o.key);
            st.known = k => Meta.HasSeen("biome:" + k);
            // A key is pickable only while a callback exists and its Sim.Content.Ordinal lies
            // within routeSlots of the current spot's; the current spot itself counts as distance
            // 0. For example, with here at ordinal 2 and routeSlots 1, ordinals 1 to 3 pass.
            st.pickable = k => pick != null && Mathf.Abs(k == st.here ? 0 : Sim.Content.Ordinal(k) - Sim.Content.Ordinal(st.here)) <= routeSlots;
            Sim.BiomeDef bb = w == null ? null : w.BountyBiome();
            st.bounty = bb == null ? null : bb.key;
            routeMap.Show(st);
            // Maps a clicked map key back to its index in options; keys not among the options do
            // nothing.
            routeMap.onPick = k => { for (int i = 0; i < options.Count; i++) if (options[i].key == k) { PickOnRoute(i); return; } };
            RouteView rv = new RouteView { st = st, screens = this };
            // After a hover every note is repainted through PaintNote, which dims the ones that
            // are not selected.
            routeMap.onHover = k =>
            {
                rv.HoverKey(k);
                for (int i = 0; i < routeNotes.Count; i++)
                    if (i < options.Count) PaintNote(routeNotes[i], options[i], w, bb);
            };

            // Row spacing shrinks with more options but is capped at 372: 2 options give 372
            // (760/2 = 380 is capped), 3 give about 253, 4 give 190.
            float rowH = Mathf.Min(372f, 760f / Mathf.Max(1, options.Count));
            // A single option starts lower: 126 + 1 * -186 = -60. Two or more start at 126.
            float ytop = 126 + (2 - Mathf.Min(2, options.Count)) * -186;
            const float perkPt = 23f;
            const float NoteTextW = 400f;
            Sprite noteArt = Art.TryGet("map_note");
            const float noteW = 540f, noteH = 330f;
            for (int i = 0; i < options.Count; i++)
            {
                Sim.BiomeDef b = options[i];
                int idx = i;
                Vector2 hp = new Vector2(674, ytop - i * rowH);
                // Each note is created 1200 units below its home position hp; that home is kept in
                // rewardHome at the same index.
                Image note = UiKit.Img(reward, "Note" + i, new Vector2(0.5f, 0.5f), hp + Vector2.down * 1200, new Vector2(noteW, noteH), noteArt != null ? Color.white : UiKit.Paper, noteArt);
                note.preserveAspect = false; note.raycastTarget = true;
                Shadow noteShade = note.gameObject.AddComponent<Shadow>();
                noteShade.effectColor = new Color(0, 0, 0, 0.5f); noteShade.effectDistance = new Vector2(7, -9);
                // The Button has no visual transition; the only feedback is the scale in TickRoute
                // and the tint in PaintNote.
                Button keep = note.gameObject.AddComponent<Button>(); keep.transition = Selectable.Transition.None;
                keep.onClick.AddListener(() => PickOnRoute(idx));
                UiPointer an = note.gameObject.AddComponent<UiPointer>();
                // Hovering a note also makes it the selection, so arrow keys continue from the
                // note under the pointer.
                an.enter = () => { routeMap.Point(routeOpts[idx].key); routeSel = idx; };
                an.exit = () => routeMap.Point(null);
                Transform t2 = note.transform;
                // Everything on the note is placed down from the paper's top edge.
                Vector2 TC = new Vector2(0.5f, 1f);
                // Places a text box anchored to the note's top centre: top is the offset down from
                // the top edge, hRes the sideways offset, and a wRes of 0 or less falls back to
                // NoteTextW.
                Text NoteText(string s, Font f, int pt, Color c, float top, float h, float wRes, float hRes, TextAnchor a)
                {
                    return UiKit.Txt(t2, "N", s, f, pt, c, TC, new Vector2(hRes, top), new Vector2(wRes > 0 ? wRes : NoteTextW, h), a, true);
                }
                // The option's 1-based number sits at the note's left, 222 units off centre.
                NoteText(string.Format("[{0}]", i + 1), Art.Title, 30, TrailMap.RedInk, -22, 44, 70, -222, TextAnchor.MiddleCenter);
                NoteText(b.name, Art.Title, 30, TrailMap.InkCol, -22, 44, 380, 26, TextAnchor.MiddleCenter);
                NoteText(b.tagline, TrailMap.Hand, 17, new Color(0.28f, 0.2f, 0.14f), -68, 62, 472, 0, TextAnchor.MiddleCenter).lineSpacing = 0.85f;
                bool hasPerk = !string.IsNullOrEmpty(b.perk);
                NoteText(hasPerk ? b.perk : "No bonus on this trail.", Art.Body, (int)perkPt, hasPerk ? TrailMap.GreenInk : TrailMap.FadedInk, -142, 66, 472, 0, TextAnchor.MiddleCenter);
                // bb is non-null only when w exists, so w is safe to use inside this branch.
                if (bb != null)
                {
                    if (w.LeadsToBounty(b))
                    {
                        // Killer supplies the bounty's face sprite and display name for the
                        // portrait cell.
                        Sprite kf; string kn, ku; Killer(w.run.bounty, out kf, out kn, out ku);
                        // Pivot and anchor at zero pin the 74-unit cell 34 and 26 units from the
                        // note's bottom-left corner; RectMask2D clips the figure to the cell.
                        RectTransform face = (RectTransform)UiKit.Img(t2, "Cell", new Vector2(0, 0), new Vector2(34, 26), new Vector2(74, 74), new Color(0.93f, 0.87f, 0.74f), null).transform;
                        face.pivot = Vector2.zero;
                        face.gameObject.AddComponent<Outline>().effectColor = TrailMap.InkCol;
                        face.gameObject.AddComponent<RectMask2D>();
                        if (kf != null) UiKit.FitFigure(UiKit.Img(face, "Face", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(70, 70), Color.white, kf), new Vector2(70, 68));
                        NoteText("YOUR BOUNTY IS THIS WAY", Art.Title, 21, TrailMap.RedInk, -216, 30, NoteTextW, 50, TextAnchor.MiddleLeft);
                        NoteText(kn, Art.Body, 20, TrailMap.InkCol, -252, 24, NoteTextW, 50, TextAnchor.MiddleLeft);
                        // When the bounty biome is this very option it is the next stop; otherwise
                        // its stage is shown 1-based.
                        NoteText(bb.key == b.key ? "He is at the very next stop." : "Stop " + (bb.stage + 1) + ": " + Loc.T(bb.name), Art.Body, 19, new Color(0.36f, 0.26f, 0.18f), -282, 24, NoteTextW, 50, TextAnchor.MiddleLeft);
                    }
                    else
                    {
                        NoteText("Your bounty is not on this trail. It will wait.", Art.Body, 20, TrailMap.FadedInk, -250, 44, 472, 0, TextAnchor.MiddleCenter);
                    }
                }
                else
                {
                    // Stages are zero-based, so stage 0 with LastStage 4 reads "Stop 1 of 5".
                    NoteText("Stop " + (b.stage + 1) + " of " + (Sim.Content.LastStage + 1), Art.Body, 20, TrailMap.FadedInk, -256, 30, 472, 0, TextAnchor.MiddleCenter);
                }
                // rewardButtons, rewardHome and routeNotes are filled together, so index i refers
                // to options[i] in all three.
                rewardButtons.Add(keep);
                rewardHome.Add(hp);
                routeNotes.Add(note.rectTransform);
            }
            rewardT0 = Clock.Now;
        }

        // The note of the trail lit on the map shows its paper full and the others a shade down;
        // with none lit, every note shows full.
        private void PaintNote(RectTransform note, Sim.BiomeDef b, Sim.World w, Sim.BiomeDef bounty)
        {
            Image paper = note.GetComponent<Image>();
            Color full = paper.sprite != null ? Color.white : UiKit.Paper;
            // With no valid selection every note counts as lit; otherwise only the note whose
            // BiomeDef is the selected one does.
            bool lit = routeSel < 0 || routeSel >= routeOpts.Count || routeOpts[routeSel] == b;
            // Unlit paper keeps its alpha and takes 80% of each colour channel, so white becomes
            // (0.8, 0.8, 0.8).
            paper.color = lit ? full : new Color(full.r * 0.8f, full.g * 0.8f, full.b * 0.8f, full.a);
        }

        private void PickOnRoute(int i)
        {
            // Does nothing once the callback is spent or when the index is outside the options.
            if (routePick == null || routeOpts == null || i < 0 || i >= routeOpts.Count) return;
            System.Action<int> cb = routePick;
            // The callback is cleared before it runs, so a second click or confirm press cannot
            // pick again; it also turns off TickRoute's input handling.
            routePick = null;
            Snd.Play("UiConfirm", 0.7f);
            cb(i);
        }

        // Fades the route in, then lets arrows, WASD, the d-pad or the stick move
        // the lit note and Enter or the pad's south button take it.
        private void TickRoute(float now)
        {
            // Does nothing unless the route has been built, the reward panel is showing and
            // options are set.
            if (routeMap == null || reward == null || !reward.gameObject.activeSelf || routeOpts == null) return;
            // For example, 0.175 s after routeT0 the alpha is 0.5; it reaches 1 at 0.35 s.
            if (routeCg != null) routeCg.alpha = Mathf.Clamp01((now - routeT0) / 0.35f);
            int count = routeOpts.Count;
            // Input is ignored for the first half second and after a pick has been made.
            if (routePick != null && now - routeT0 > 0.5f && count > 0)
            {
                Keyboard k = Keyboard.current; Gamepad pad = Gamepad.current;
                int step = 0;
                if (k != null)
                {
                    if (k.upArrowKey.wasPressedThisFrame || k.leftArrowKey.wasPressedThisFrame || k.wKey.wasPressedThisFrame || k.aKey.wasPressedThisFrame) step = -1;
                    // Down and right are tested after up and left, so if both are pressed in one
                    // frame the step is +1.
                    if (k.downArrowKey.wasPressedThisFrame || k.rightArrowKey.wasPressedThisFrame || k.sKey.wasPressedThisFrame || k.dKey.wasPressedThisFrame) step = 1;
                }
                if (pad != null)
                {
                    // Pad presses are read after the keyboard and override its step in the same
                    // frame.
                    if (pad.dpad.up.wasPressedThisFrame || pad.dpad.left.wasPressedThisFrame) step = -1;
                    if (pad.dpad.down.wasPressedThisFrame || pad.dpad.right.wasPressedThisFrame) step = 1;
                    Vector2 stick = pad.leftStick.ReadValue();
                    // The stronger stick axis wins. Up on the stick is negated to -1, matching the
                    // up arrow.
                    float axis = Mathf.Abs(stick.y) > Mathf.Abs(stick.x) ? -stick.y : stick.x;
                    // routeStick latches the stick, so one push past 0.4 moves the selection once,
                    // and the stick must come back under 0.4 before it can move again.
                    if (Mathf.Abs(axis) < 0.4f) routeStick = false;
                    else if (!routeStick) { routeStick = true; step = axis > 0 ? 1 : -1; }
                }
                if (step != 0)
                {
                    // With nothing selected, forward picks the first option and back picks the
                    // last. Otherwise the selection wraps: with 3 options, 0 stepping -1 gives (0
                    // - 1 + 3) % 3 = 2.
                    routeSel = routeSel < 0 ? (step > 0 ? 0 : count - 1) : (routeSel + step + count) % count;
                    Snd.Play("UiMove", 0.6f);
                }
                bool confirm = (k != null && (k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame)) || (pad != null && pad.buttonSouth.wasPressedThisFrame);
                // Confirm needs a selection; with several options and none chosen, Enter does
                // nothing.
                if (confirm && routeSel >= 0)
                {
                    PickOnRoute(routeSel);
                    // Returns right after the pick, so the map and note scales are not updated
                    // this frame.
                    return;
                }
            }
            routeMap.Point(routeSel >= 0 && routeSel < count ? routeOpts[routeSel].key : null);
            routeMap.Tick(now);
            for (int n = 0; n < routeNotes.Count; n++)
            {
                if (routeNotes[n] == null) continue;
                float goal = n == routeSel ? 1.05f : 1f;
                // Frame-rate independent smoothing toward 1.05 for the selected note and 1 for the
                // rest. At 60 fps, 1 - exp(-18 * 0.0167) is about 0.26 of the remaining gap per
                // frame.
                routeNotes[n].localScale = Vector3.one * Mathf.Lerp(routeNotes[n].localScale.x, goal, 1f - Mathf.Exp(-18f * Clock.Delta));
            }
        }

        /// <summary>
        /// At e = 0 the emblem's top edge sits 16 units below Horizon; at e = 1 its top edge is at
        /// EmblemTop. The y value is rounded to whole units.
        /// </summary>
        private Vector2 EmblemAt(float e)
        {
            float h = splashEmblem.sizeDelta.y;
            float fromY = EmblemTop - h * 0.5f;
            float toY = Horizon - h * 0.5f - 16;
            return new Vector2(0, Mathf.Round(Mathf.Lerp(toY, fromY, e)));
        }

        // Lays each heading and the paragraph under it out top down, trying font
        // sizes from 30 down to 20 until the whole notice fits above the bottom
        // line. Text components made in code never re-measure themselves when
        // the size changes, so each body is measured here.
        private void LayoutNotice()
        {
            // Each pass lays everything out again from NoticeTop. If no size fits, the size-20
            // layout from the last pass stays.
            for (int size = 30; size >= 20; size--)
            {
                float y = NoticeTop;
                for (int p = 0; p < noticeBodies.Count; p++)
                {
                    noticeHeads[p].rectTransform.anchoredPosition = new Vector2(0, y);
                    y -= 54;
                    Text b = noticeBodies[p];
                    b.fontSize = size;
                    // The width is set before preferredHeight is read, so the text wraps at
                    // NoticeW. A measured 120 gives a 124-high box, and the next heading lands 150
                    // lower.
                    b.rectTransform.sizeDelta = new Vector2(NoticeW, 40);
                    float bh = b.preferredHeight + 4;
                    b.rectTransform.sizeDelta = new Vector2(NoticeW, bh);
                    b.rectTransform.anchoredPosition = new Vector2(0, y);
                    y -= bh + 26;
                }
                // After the loop, y + 26 is the bottom edge of the last paragraph; the loop stops
                // at the first size where that edge stays at or above NoticeBottom.
                if (y + 26 >= NoticeBottom) return;
            }
        }

        /// <summary>
        /// True only after BuildSplash has run and the splash is active; UpdateSplash does nothing
        /// otherwise.
        /// </summary>
        public bool SplashOpen
        {
            get { return splash != null && splash.gameObject.activeSelf; }
        }

        /// <summary>
        /// The splash is built on first use and reused afterwards. Each call restarts at step 0
        /// with the veil opaque and the emblem at its e = 0 position.
        /// </summary>
        public void ShowSplash(System.Action done)
        {
            splashDone = done;
            if (splash == null) BuildSplash();
            splash.gameObject.SetActive(true);
            splashStep = 0;
            splashT0 = Clock.Now;
            logoGroup.alpha = 1;
            noticeGroup.alpha = 0;
            if (splashVeil != null) splashVeil.color = new Color(splashVeil.color.r, splashVeil.color.g, splashVeil.color.b, 1);
            if (splashEmblem != null) splashEmblem.anchoredPosition = EmblemAt(0);
            splashLogo.gameObject.SetActive(true);
            splashNotice.gameObject.SetActive(false);
        }

        private void BuildSplash()
        {
            Image bg = UiKit.Img(UiKit.Canvas("Splash", 90).transform, "Splash", new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero, new Color(0.07f, 0.035f, 0.02f, 1));
            UiKit.Stretch(bg.rectTransform);
            // The full-screen background takes pointer hits for the whole splash.
            bg.raycastTarget = true;
            splash = bg.rectTransform;

            splashLogo = UiKit.Rect(splash, "Studio", new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero, null);
            UiKit.Stretch(splashLogo);
            logoGroup = splashLogo.gameObject.AddComponent<CanvasGroup>();
            // A strip StripW wide, masked so only what fits the window shows.
            RectTransform frame = UiKit.Rect(splashLogo, "Frame", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(StripW, 1080), null);
            frame.gameObject.AddComponent<RectMask2D>();
            foreach (string z in new[] { "studio_sky", "studio_emblem", "studio_ground" })
            {
                Sprite sp = Art.TryGet(z);
                // The emblem keeps the source art's own size; sky and ground fill the strip.
                Vector2 size = z == "studio_emblem" && sp != null ? sp.rect.size : new Vector2(StripW, 1080);
                Image part = UiKit.Img(frame, z, new Vector2(0.5f, 0.5f), Vector2.zero, size, Color.white, sp);
                part.preserveAspect = false;
                if (z == "studio_emblem") splashEmblem = part.rectTransform;
            }
            Color paint = new Color(0.09f, 0.04f, 0.02f);
            Text wl = UiKit.Txt(frame, "Tormetra", "TORMETRA", Art.Title, 150, new Color(0.97f, 0.89f, 0.69f), new Vector2(0.5f, 0.5f), new Vector2(0, -290), new Vector2(1400, 180), TextAnchor.MiddleCenter, true);
            Outline wo = wl.gameObject.AddComponent<Outline>(); wo.effectColor = paint; wo.effectDistance = new Vector2(3, -3);
            Shadow ws = wl.gameObject.AddComponent<Shadow>(); ws.effectColor = new Color(paint.r, paint.g, paint.b, 0.75f); ws.effectDistance = new Vector2(6, -8);
            Color gold = new Color(0.98f, 0.74f, 0.33f);
            UiKit.Txt(frame, "Gaming", "G  A  M  I  N  G", Art.Title, 40, gold, new Vector2(0.5f, 0.5f), new Vector2(0, -410), new Vector2(700, 60), TextAnchor.MiddleCenter, true);
            // Two short gold rules flank the spaced subtitle, 330 units to each side.
            foreach (int side in new[] { -1, 1 })
            {
                UiKit.Img(frame, "Rule", new Vector2(0.5f, 0.5f), new Vector2(side * 330, -410), new Vector2(150f, 4), gold, null);
            }
            // The veil starts opaque over the logo, lifts, and comes back down
            // before the notice takes over.
            splashVeil = UiKit.Img(splashLogo, "Veil", new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero, new Color(0.07f, 0.035f, 0.02f, 1));
            UiKit.Stretch(splashVeil.rectTransform);
            splashVeil.raycastTarget = false;

            splashNotice = UiKit.Rect(splash, "Notice", new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero, null);
            UiKit.Stretch(splashNotice);
            noticeGroup = splashNotice.gameObject.AddComponent<CanvasGroup>();
            Image paper = UiKit.Img(splashNotice, "Back", new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero, new Color(0.07f, 0.035f, 0.02f, 1));
            UiKit.Stretch(paper.rectTransform);
            UiKit.Txt(splashNotice, "Head", "BEFORE YOU RIDE", Art.Poster, 64, new Color(0.98f, 0.86f, 0.6f), new Vector2(0.5f, 1), new Vector2(0, -50), new Vector2(1400, 90), TextAnchor.MiddleCenter, true);
            // Row n gives heading n and paragraph n; column 0 is the heading and column 1 the
            // paragraph.
            string[,] notice = new string[,]
            {
                { "PHOTOSENSITIVITY WARNING",
                  "A very small number of people may have a seizure when they see certain flashing lights or patterns, even if they have never had one before. This game has muzzle flashes, explosions, fireworks and screen shake. If you feel dizzy, see strangely, twitch, lose track of where you are or move without meaning to, stop playing at once and see a doctor. Screen shake and screen effects can be turned down in Settings." },
                { "A WORK OF FICTION",
                  "Dead Man's Trail is a work of fiction set on the American frontier of the late 1800s. Its characters, places and events are made up, and any likeness to real people, living or dead, or to real events is a coincidence. The peoples and cultures of the time appear as part of an invented story, not as a historical record." },
                { "CONTENT",
                  "The game shows frequent gun violence and blood, along with alcohol, tobacco and gambling. All gambling is with in-game money only: no real money can be spent or won. The game does not endorse any of it." },
                { "MADE WITH AI TOOLS",
                  "Parts of this game, including some of its art and code, were made with the help of generative AI tools." }
            };
            for (int n = 0; n < notice.GetLength(0); n++)
            {
                // Headings and paragraphs are created at zero offset; LayoutNotice gives them
                // their positions.
                noticeHeads.Add(UiKit.Txt(splashNotice, "H" + n, notice[n, 0], Art.Title, 34, new Color(1f, 0.72f, 0.38f), new Vector2(0.5f, 1), Vector2.zero, new Vector2(NoticeW, 46), TextAnchor.UpperLeft, true));
                Text nb = UiKit.Txt(splashNotice, "P" + n, notice[n, 1], Art.Body, 24, new Color(0.93f, 0.88f, 0.78f), new Vector2(0.5f, 1), Vector2.zero, new Vector2(NoticeW, 40), TextAnchor.UpperLeft, true);
                // Overflow keeps the text from being cut off by the 40-high starting box before
                // LayoutNotice resizes it.
                nb.lineSpacing = 1.1f; nb.verticalOverflow = VerticalWrapMode.Overflow;
                if (nb is LText ln) ln.manual = true;
                noticeBodies.Add(nb);
            }
            // The Continue button calls FinishSplash directly, without waiting for NoticeMinRead.
            UiKit.Btn(splashNotice, "Continue", new Vector2(0.5f, 0f), new Vector2(0, 130), new Vector2(360, 76), FinishSplash, 36);
            UiKit.Txt(splashNotice, "Fonts", "Fonts: Trail Wanted and Trail Poster (modified from fonts by Sorkin Type, Johan Kallas and Mihkel Virkus) and Sancreek under the SIL Open Font License 1.1; Special Elite, Smokum and Homemade Apple (modified) under the Apache License 2.0.", Art.Body, 18, new Color(0.70f, 0.64f, 0.55f), new Vector2(0.5f, 0f), new Vector2(0, 70), new Vector2(1600, 28), TextAnchor.MiddleCenter, true);
            UiKit.Txt(splashNotice, "Copyright", "© 2026 Tormetra Gaming. All rights reserved.", Art.Body, 20, new Color(0.80f, 0.74f, 0.64f), new Vector2(0.5f, 0f), new Vector2(0, 36), new Vector2(1600, 30), TextAnchor.MiddleCenter, true);
        }

        // Any one of the usual presses skips ahead: keyboard, mouse, pad button or touch.
        private static bool AnyPress()
        {
            Keyboard k = Keyboard.current; Mouse m = Mouse.current; Gamepad pad = Gamepad.current; Touchscreen t = Touchscreen.current;
            // Only the left and right mouse buttons count, and only the pad's south and start
            // buttons.
            return (k != null && k.anyKey.wasPressedThisFrame) || (m != null && (m.leftButton.wasPressedThisFrame || m.rightButton.wasPressedThisFrame)) ||
                (pad != null && (pad.buttonSouth.wasPressedThisFrame || pad.startButton.wasPressedThisFrame)) || (t != null && t.primaryTouch.press.wasPressedThisFrame);
        }

        private void UpdateSplash()
        {
            if (!SplashOpen) return;
            // t is the time since the current step began, because splashT0 is reset when the step
            // changes.
            float t = Clock.Now - splashT0;
            // The logo fades in, holds and fades out, then the notice takes over; a press skips either
            if (splashStep == 0)
            {
                // fade climbs from 0 to 1 over 0.5 s, holds at 1 for LogoHold, then falls to 0
                // over LogoOut. The veil's alpha is 1 - fade, so it lifts and then drops again.
                float fade = t < 0.5f ? t / 0.5f : t < 0.5f + LogoHold ? 1 : 1 - (t - 0.5f - LogoHold) / LogoOut;
                splashVeil.color = new Color(splashVeil.color.r, splashVeil.color.g, splashVeil.color.b, 1 - Mathf.Clamp01(fade));
                if (splashEmblem != null)
                {
                    // e runs from 0 at RiseFrom to 1 after a further RiseTime and is clamped
                    // outside that span.
                    float e = Mathf.Clamp01((t - RiseFrom) / RiseTime);
                    // eases out, slowest at the end
                    float eased = 1 - (1 - e) * (1 - e) * (1 - e);
                    splashEmblem.anchoredPosition = EmblemAt(eased);
                }
                // A press is only taken after 0.3 s; otherwise the logo ends once the fade-out is
                // complete.
                if (t > 0.5f + LogoHold + LogoOut || (t > 0.3f && AnyPress()))
                {
                    splashStep = 1; splashT0 = Clock.Now;
                    splashLogo.gameObject.SetActive(false);
                    splashNotice.gameObject.SetActive(true);
                }
                return;
            }
            if (splashStep == 1)
            {
                // Laid out over the first frames the notice is up, once its text can be measured.
                if (t < 0.25f) LayoutNotice();
                // The notice stays invisible for 0.1 s and then fades in over 0.5 s: at t = 0.35
                // the alpha is 0.5. Most of the layout passes in the first 0.25 s run before it
                // shows.
                noticeGroup.alpha = t < 0.1f ? 0 : Mathf.Clamp01((t - 0.1f) / 0.5f);
                // A press closes the notice only after NoticeMinRead seconds.
                if (t > NoticeMinRead && AnyPress()) FinishSplash();
            }
        }

        private void FinishSplash()
        {
            // Step 2 makes closing happen once, even if the button and a press both land in one
            // frame.
            if (splashStep == 2) return;
            splashStep = 2;
            splash.gameObject.SetActive(false);
            // done is cleared before it runs, so it cannot be called twice.
            System.Action done = splashDone; splashDone = null; if (done != null) done();
        }

        /// <summary>
        /// True only when the town panel exists and is active.
        /// </summary>
        public bool TownOpen
        {
            get { return town != null && town.gameObject.activeSelf; }
        }
    }
}
