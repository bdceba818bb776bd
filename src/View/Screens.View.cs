using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using Rogue.Sim;
using Input = UnityEngine.Input;
using KeyCode = UnityEngine.KeyCode;

namespace Rogue.View
{
    /// <summary>Title, pause, reward and ride-scene panels</summary>
    public partial class Screens
    {
        /// <summary>A word slammed onto the screen: big and tilted, then locked in place.</summary>
        static void Slam(Text tx, float s, float tilt)
        {
            var gold = new Color(0.98f, 0.86f, 0.6f);
            // A negative time means the word has not landed yet, so it is kept fully transparent
            // in gold to match its final colour.
            if (s < 0) { tx.color = new Color(gold.r, gold.g, gold.b, 0f); return; }
            // This is an ease-out cubic over the first 0.16 seconds: at s = 0.08, k = 0.5 and e =
            // 0.875, so the text has already covered most of its shrink from 2.6x to 1x.
            float k = Mathf.Clamp01(s / 0.16f), e = 1f - (1f - k) * (1f - k) * (1f - k);
            tx.rectTransform.localScale = Vector3.one * Mathf.Lerp(2.6f, 1f, e);
            tx.rectTransform.localRotation = Quaternion.Euler(0, 0, Mathf.Lerp(tilt, 0, e));
            // The colour holds white for the first 0.06 seconds and then turns fully gold by 0.41
            // seconds, while the alpha is full by 0.06.
            var c = Color.Lerp(Color.white, gold, Mathf.Clamp01((s - 0.06f) / 0.35f));
            c.a = Mathf.Clamp01(s / 0.06f);
            tx.color = c;
        }

        public void RefreshTitleButtons()
        {
            // townArmed is cleared every time the title is refreshed, so no earlier state carries
            // over into a fresh menu.
            bool has = Meta.HasRun; townArmed = false;
            // The same save, worded honestly: a run means Continue, the tutorial means Start Game
            bool resume = !has && Meta.TutorialDone && Town.LastPlace != null;
            startBtn.GetComponentInChildren<Text>().text = has || resume ? "Continue" : "Start Game";
            var cl = continueBtn.GetComponentInChildren<Text>(true);
            cl.text = has ? "Return to Town" : "Continue";
            continueBtn.gameObject.SetActive(has);
            // With no run to resume, Start Game takes the middle slot, where the eye
            // already lands; Continue keeps its place whenever it exists
            ((RectTransform)startBtn.transform).anchoredPosition = new Vector2(70, has ? 346 : 250);
            continueBtn.interactable = has;
            cl.color = has ? UiKit.Paper : new Color(0.55f, 0.48f, 0.4f);
        }

        public void ShowTitle()
        {
            HideAll(); title.gameObject.SetActive(true); RefreshTitleButtons();
            // Only the first title after opening gets the long intro, because the flag is read
            // here and then cleared.
            titleT0 = Clock.Now; titleLong = titleOpening;
            titleOpening = false;
        }

        void BuildPause(Action onResume, Action onNewRun, Action onTitle)
        {
            pause = Panel("Pause", new Color(0.05f, 0.03f, 0.02f, 0.93f));
            UiKit.Txt(pause, "T", "PAUSED", Art.Poster, 96, UiKit.Paper, new Vector2(0.5f, 0.5f), new Vector2(0, 330), new Vector2(600, 130), TextAnchor.MiddleCenter);
            pauseButtons.Clear();
            pauseButtons.Add(UiKit.Btn(pause, "Resume", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(400, 76), onResume, 34));
            pauseButtons.Add(UiKit.Btn(pause, "Settings", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(400, 76), () => ShowSettings(true), 34));
            pauseButtons.Add(UiKit.Btn(pause, "Ledger", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(400, 76), () => ShowLedger(true), 34));
            pauseButtons.Add(UiKit.Btn(pause, "Deeds", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(400, 76), () => ShowDeeds(true), 34));
            // A town has nothing to give up; the exit stays, worded honestly
            forfeitBtn = UiKit.Btn(pause, "Forfeit", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(400, 76), () =>
            {
                if (pauseWorld != null && pauseWorld.run.tutorial)
                    Ask("RETRY THE TUTORIAL?", "Are you sure you want to start the tutorial again from the beginning?",
                        "Retry", "Keep riding", () => onForfeit?.Invoke());
                else
                    Ask("FORFEIT?", "Are you sure you want to end this ride?\nEverything you carry is lost, and you ride back to Dusty Hollow.",
                        "Forfeit", "Keep riding", () => onForfeit?.Invoke()); // the beat is the game's to tell
            }, 34);
            pauseButtons.Add(forfeitBtn);
            pauseButtons.Add(UiKit.Btn(pause, "Quit to Main Menu", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(400, 76), () => Ask("QUIT TO MAIN MENU?", SaveNote(pauseWorld) + "\nAre you sure?", "Quit", "Stay", onTitle), 34));
            pauseHelp = UiKit.Txt(pause, "Help", "Developer mode: F10 opens the test panel", Art.Body, 16, new Color(0.9f, 0.7f, 0.5f, 0.6f), new Vector2(0.5f, 0), new Vector2(0, 24), new Vector2(1800, 30), TextAnchor.MiddleCenter);
        }

        /// <summary>The buttons a pause really offers: Forfeit only on a trail, the help line
        /// only in developer mode, and the rest packed tight so no gap opens in the middle.</summary>
        void LayoutPause(World w)
        {
            pauseWorld = w;
            // Forfeit is shown only for a world that exists and is not a town; with a null world
            // it stays hidden.
            forfeitBtn.gameObject.SetActive(w != null && !w.run.town);
            forfeitBtn.GetComponentInChildren<Text>(true).text = Loc.T(w != null && w.run.tutorial ? "Retry Tutorial" : "Forfeit");
            pauseHelp.gameObject.SetActive(Content.DevMode);
            float y = 190;
            // Hidden buttons are skipped, so the visible ones stack 90 units apart downward from y
            // = 190 with no gaps.
            foreach (var b in pauseButtons) if (b.gameObject.activeSelf)
                { ((RectTransform)b.transform).anchoredPosition = new Vector2(0, y); y -= 90; }
        }

        public void ShowPause(bool on, World w = null)
        {
            // Any open confirmation is closed on every unpause, including one raised from
            // Settings.
            if (on) LayoutPause(w); else CloseConfirm(); // works in Settings too, so it must always close
            pause.gameObject.SetActive(on);
            // Settings and the controls panel are closed along with pause so that neither stays
            // open over the game; controls may not exist yet.
            if (!on) { settings.gameObject.SetActive(false); if (controls != null) controls.gameObject.SetActive(false); }
        }

        void BuildRide()
        {
            ride = Panel("Ride", new Color(0.95f, 0.6f, 0.3f, 1f));
            // A sky behind everything
            var sky = UiKit.Img(ride, "SkyGlow", new Vector2(0.5f, 0), new Vector2(0, 300), new Vector2(4000, 800),
                new Color(1f, 0.86f, 0.5f, 0.75f), Art.Sky);
            sky.preserveAspect = false; sky.rectTransform.pivot = new Vector2(0.5f, 0);
            UiKit.Img(ride, "Sun", new Vector2(0.5f, 0.5f), new Vector2(380, 120), new Vector2(380, 380),
                new Color(1f, 0.88f, 0.55f, 1f), Art.Get("fx_disc"));
            // Three parallax strips that scroll at different speeds
            Color[] tone = { new Color(0.75f, 0.38f, 0.22f), new Color(0.5f, 0.24f, 0.14f), new Color(0.28f, 0.13f, 0.07f) };
            string[] scenery = { "prop_rock", "prop_cactus", "prop_deadtree" };
            for (int s = 0; s < 3; s++)
            {
                var strip = UiKit.Rect(ride, "Layer" + s, new Vector2(0.5f, 0), Vector2.zero, new Vector2(4000, 600));
                strip.pivot = new Vector2(0.5f, 0);
                var row = UiKit.Img(strip, "Ground", new Vector2(0.5f, 0), Vector2.zero,
                    new Vector2(7000, 340 - s * 120), tone[s], null);
                row.rectTransform.pivot = new Vector2(0.5f, 0);
                for (int i = 0; i < 12; i++)
                {
                    float sz = 90 + s * 70;
                    var p = UiKit.Img(strip, "P", new Vector2(0.5f, 0), new Vector2(-1900 + i * 470 + s * 90, 335 - s * 120),
                        new Vector2(sz, sz * 1.4f), Color.white, Art.Get(scenery[(i + s) % 3]));
                    p.rectTransform.pivot = new Vector2(0.5f, 0);
                    p.color = new Color(tone[s].r * 0.7f, tone[s].g * 0.7f, tone[s].b * 0.7f); // distant, so darker
                }
                rideLayers.Add(strip);
            }
            for (int i = 0; i < 6; i++)
            {
                var d = UiKit.Img(ride, "Dust", new Vector2(0.5f, 0), Vector2.zero, new Vector2(70, 70), new Color(0.9f, 0.7f, 0.5f, 0.5f), Art.Get("fx_dust"));
                // Each dust puff is placed at the foreground strip's index, which pushes that
                // strip above it, so the dust drifts behind the nearest scenery.
                d.transform.SetSiblingIndex(rideLayers[2].GetSiblingIndex()); rideDust.Add(d);
            }
            rideHorse = UiKit.Img(ride, "Horse", new Vector2(0.5f, 0), new Vector2(-200, 150f), new Vector2(384, 288), Color.white, Art.Get("horse_ride_0"));
            rideHorse.rectTransform.pivot = new Vector2(0.5f, 0);
            rideHorse.transform.SetSiblingIndex(rideLayers[2].GetSiblingIndex()); // the foreground is in front of the rider
            rideT = UiKit.Txt(ride, "T", "", Art.Poster, 96, UiKit.Paper, new Vector2(0.5f, 1), new Vector2(0, -130), new Vector2(1800, 130), TextAnchor.MiddleCenter, false);
            var o1 = rideT.gameObject.AddComponent<UnityEngine.UI.Outline>(); o1.effectColor = new Color(0.1f, 0.05f, 0.02f, 0.95f); o1.effectDistance = new Vector2(4, 4);
            rideSubT = UiKit.Txt(ride, "S", "", Art.Body, 36, UiKit.Paper, new Vector2(0.5f, 1), new Vector2(0, -240), new Vector2(1600, 100), TextAnchor.MiddleCenter, false);
            var o2 = rideSubT.gameObject.AddComponent<UnityEngine.UI.Outline>(); o2.effectColor = new Color(0.1f, 0.05f, 0.02f, 0.9f); o2.effectDistance = new Vector2(2, 2);
        }

        /// <summary>A parchment trail map along the bottom of the ride: the stops you have
        /// ridden, the one you ride toward, and the names you have earned so far. A later
        /// playthrough that takes a different road shows the road that playthrough really rides.</summary>
        void BuildRideMap(int toStage, List<string> path, string toName)
        {
            if (rideMap != null) { UnityEngine.Object.Destroy(rideMap.gameObject); rideMap = null; }
            // Calling with a negative stage only clears the old map, which is the default when no
            // stage is given.
            if (toStage < 0) return;
            rideMap = UiKit.Rect(ride, "TrailMap", new Vector2(0.5f, 0), new Vector2(0, 70), new Vector2(1200, 170));
            var back = UiKit.Img(rideMap, "Back", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1200, 170),
                new Color(0.08f, 0.045f, 0.03f, 0.86f), Art.TryGet("ui_panel9"));
            back.preserveAspect = false;
            if (back.sprite != null) { back.type = Image.Type.Sliced; back.color = new Color(1f, 1f, 1f, 0.92f); }
            int stops = Content.LastStage + 1;
            // With 6 stops at 196 apart, the line spans 980 across the 1200-wide map; at 230 apart
            // it would span 1150 and crowd the edges.
            float step = stops > 5 ? 196f : 230f; // the wide trail holds one more stop without the far pair meeting the edge
            float left = -step * (stops - 1) * 0.5f;
            UiKit.Img(rideMap, "Line", new Vector2(0.5f, 0.5f), new Vector2(0, 22), new Vector2(step * (stops - 1), 6), new Color(0.35f, 0.26f, 0.16f), null);
            // The brass overlay runs from the first stop to the current one, centred halfway
            // along; with toStage 2 and step 230, its centre is left + 230 and its width is 460.
            if (toStage > 0) UiKit.Img(rideMap, "Done", new Vector2(0.5f, 0.5f), new Vector2(left + step * toStage * 0.5f, 22), new Vector2(step * toStage, 6), UiKit.Brass, null);
            for (int i = 0; i < stops; i++)
            {
                bool done = i < toStage, here = i == toStage;
                var disc = UiKit.Img(rideMap, "Stop" + i, new Vector2(0.5f, 0.5f), new Vector2(left + i * step, 22), new Vector2(here ? 64 : 52, here ? 64 : 52),
                    done ? UiKit.Brass : here ? new Color(1f, 0.9f, 0.55f) : new Color(0.3f, 0.23f, 0.16f), Art.TryGet("fx_disc"));
                disc.gameObject.AddComponent<UnityEngine.UI.Outline>().effectColor = UiKit.Ink;
                var num = UiKit.Txt(disc.transform, "N", "" + (i + 1), Art.Title, here ? 34 : 28,
                    done || here ? UiKit.Ink : new Color(0.7f, 0.62f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(64, 64), TextAnchor.MiddleCenter, false);
                // Past stops are named from the path only while the path has an entry for them,
                // and stops ahead stay unnamed; path must not be null once toStage is above 0.
                string name = done && i < path.Count ? Content.BiomeByKey(path[i]).name : here ? toName : "";
                if (name.Length > 0)
                {
                    var lbl = UiKit.Txt(rideMap, "Name" + i, name, Art.Body, 18, here ? new Color(1f, 0.9f, 0.6f) : new Color(0.85f, 0.78f, 0.64f),
                        new Vector2(0.5f, 0.5f), new Vector2(left + i * step, -44), new Vector2(220, 44));
                    lbl.resizeTextForBestFit = true; lbl.resizeTextMinSize = 11; lbl.resizeTextMaxSize = 18;
                }
            }
        }

        public void ShowRide(string to, string tagline, bool sunset, string biomeKey = null,
                             int toStage = -1, List<string> path = null)
        {
            HideAll(); ride.gameObject.SetActive(true);
            SetupRide(to, tagline, sunset, biomeKey, toStage, path);
        }

        /// <summary>Dress the ride for this ride: the words over it, its clock, the horse's coat,
        /// who rides along, the biome's own far range and the trail map.</summary>
        void SetupRide(string to, string tagline, bool sunset, string biomeKey, int toStage = -1, List<string> path = null)
        {
            rideT.text = to; rideSubT.text = tagline;
            // The thanks fade the words out through their groups; a new ride shows them again.
            Group(rideT).alpha = 1f; Group(rideSubT).alpha = 1f;
            rideT0 = Clock.Now;
            rideCoat = CoatNow();
            SetupCompany(sunset);
            // The far range rolls behind the land in two copies side by side, so rolling it by
            // StripW never shows a seam.
            foreach (var s in rideStrips) UnityEngine.Object.Destroy(s.rect.gameObject);
            rideStrips.Clear();
            var far = Art.TryGet("ride_" + (biomeKey ?? "desert") + "_far");
            if (far != null)
            {
                var strip = UiKit.Rect(ride, "Far", new Vector2(0.5f, 0), Vector2.zero, new Vector2(StripW * 2, 560), new Vector2(0.25f, 0));
                for (int k = 0; k < 2; k++) UiKit.Img(strip, "Far" + k, Vector2.zero, new Vector2(k * StripW, 0), new Vector2(StripW, 560), Color.white, far).preserveAspect = false;
                strip.SetSiblingIndex(rideLayers[0].GetSiblingIndex());
                rideStrips.Add((strip, 60f));
            }
            BuildRideMap(toStage, path, to);
        }

        /// <summary>Decide, before anything is built, whether Voss rides with you.</summary>
        void SetupCompany(bool sunset)
        {
            var w = GameRoot.I != null ? GameRoot.I.world : null;
            // A posse appears only at sunset in the final world, and is capped at 4 riders; -1
            // means riding alone and 0 means Voss alone as a silhouette.
            rideCompany = sunset && w != null && w.Final ? Mathf.Min(4, w.VossPosse) : -1;
            // Riders left from an earlier ride are destroyed before new ones are made, so repeated
            // rides never pile them up.
            foreach (var g in ridePosse) if (g != null) UnityEngine.Object.Destroy(g.gameObject);
            ridePosse.Clear();
            rideHorse.color = rideCompany >= 0 ? Silhouette : Color.white;
            rideHorse.rectTransform.localScale = Vector3.one * (rideCompany > 0 ? 0.8f : 1f);
            for (int k = 0; k < rideCompany; k++)
            {
                var g = UiKit.Img(rideHorse.transform.parent, "Posse" + k, new Vector2(0.5f, 0), Vector2.zero,
                    new Vector2(384, 288), Silhouette, Art.Get("horse_ride_0"));
                g.rectTransform.pivot = new Vector2(0.5f, 0); g.raycastTarget = false;
                g.rectTransform.localScale = Vector3.one * 0.8f;
                // Inserting each rider at the horse's index pushes the horse forward, so the
                // player's horse stays in front of its companions.
                g.transform.SetSiblingIndex(rideHorse.transform.GetSiblingIndex());
                ridePosse.Add(g);
            }
        }

        /// <summary>Whether the thank-you is showing at all.</summary>
        public bool ThanksOpen => thanks != null && thanks.gameObject.activeSelf;

        /// <summary>True only once the button has been fully up for a moment — never while it is
        /// still sliding, and never before the horse has left the screen. This, not the button's
        /// blocksRaycasts, is what may be trusted on the thanks screen: that one is part of a
        /// fade-in, and flipping it through a zero alpha is exactly what threatened to leak
        /// clicks onto the world behind.</summary>
        public bool ThanksReady => ThanksOpen && Clock.Now > thanksT0 + ThanksBtnAt + 0.4f;

        static CanvasGroup Group(Component c)
        {
            var g = c.GetComponent<CanvasGroup>();
            // The existing CanvasGroup is reused when there is one, so calling this every tick
            // never stacks components.
            return g != null ? g : c.gameObject.AddComponent<CanvasGroup>();
        }

        /// <summary>The ending's last screen: the ride itself, then the thanks, after a pause.</summary>
        public void ShowThanks(World w)
        {
            // The ride already showing a posse is kept as it stands; anything else is rebuilt from
            // its first frame, because HideAll below would otherwise leave no ride behind the
            // thanks.
            bool keepRide = ride.gameObject.activeSelf && rideCompany >= 0;
            HideAll(); ClearFireworks();
            ride.gameObject.SetActive(true);
            // First frame of the last ride, so the thanks arrive out of action, not out of nothing
            if (!keepRide) { SetupRide("", "", true, w.Biome.key); rideT.text = ""; rideSubT.text = ""; }
            // The thanks panel and its parts are built only once; thanksParts is filled only here,
            // so a second showing reuses the same entries instead of adding duplicates.
            if (thanks == null)
            {
                thanks = Panel("Thanks", new Color(0.05f, 0.02f, 0.01f, 0f));
                thanksDim = thanks.GetComponent<Image>();
                var t = UiKit.Txt(thanks, "T", "THANK YOU FOR PLAYING", Art.Poster, 108, new Color(1f, 0.85f, 0.4f),
                    new Vector2(0.5f, 0.5f), new Vector2(0, 150f), new Vector2(1700, 150f), TextAnchor.MiddleCenter, false);
                var ol = t.gameObject.AddComponent<UnityEngine.UI.Outline>(); ol.effectColor = new Color(0.1f, 0.05f, 0.02f, 0.95f); ol.effectDistance = new Vector2(4, 4);
                var rule = UiKit.Img(thanks, "Rule", new Vector2(0.5f, 0.5f), new Vector2(0, 62), new Vector2(520, 4), new Color(1f, 0.85f, 0.4f, 0.8f));
                var a = UiKit.Txt(thanks, "A", "Harlan Voss is in the dirt, and Dusty Hollow sleeps sound tonight.",
                    Art.Body, 38, UiKit.Paper, new Vector2(0.5f, 0.5f), new Vector2(0, -10), new Vector2(1600, 60), TextAnchor.MiddleCenter, false);
                var b = UiKit.Txt(thanks, "B", "The trails are still out there. Ride on from where you left off, as long and as often as you like.",
                    Art.Body, 32, new Color(0.95f, 0.88f, 0.72f), new Vector2(0.5f, 0.5f), new Vector2(0, -82), new Vector2(1700, 56), TextAnchor.MiddleCenter, false);
                foreach (var l in new[] { a, b })
                {
                    var o = l.gameObject.AddComponent<UnityEngine.UI.Outline>(); o.effectColor = new Color(0.1f, 0.05f, 0.02f, 0.9f); o.effectDistance = new Vector2(2, 2);
                    if (l is LText lt) { lt.oneLine = true; lt.Refit(); }
                }
                var back = UiKit.Btn(thanks, "Back to Dusty Hollow", new Vector2(0.5f, 0), new Vector2(0, 58), new Vector2(520, 84),
                    () => { if (ThanksReady) GameRoot.I.LeaveEnd(); }, 34);
                // Each piece waits its turn: the act, the rule, the words, then the way out
                Part(t, 0.9f, 1.6f); Part(rule, 1.7f, 1.2f); Part(a, 2.3f, 1.4f); Part(b, 3.3f, 1.4f); Part(back, ThanksBtnAt, 0.9f);
            }
            void Part(Component c, float at, float dur)
            {
                var rt = (RectTransform)c.transform;
                // The anchored position captured here is the resting place, and TickThanks offsets
                // from it each frame, so it must be read before any tick has moved the piece.
                thanksParts.Add((Group(c), rt, rt.anchoredPosition, at, dur));
            }
            thanksT0 = Clock.Now;
            thanks.gameObject.SetActive(true);
            // The ride is moved to the end and then the thanks after it, so the thanks draws over
            // the ride whatever order the panels were built in.
            ride.transform.SetAsLastSibling(); thanks.transform.SetAsLastSibling();
            // One tick runs at once so every part starts at alpha zero with raycasts off, before
            // the first frame can show or click them.
            TickThanks(Clock.Now);
        }

        /// <summary>Fade the ride's text and dim it under the thanks, then bring the thanks
        /// in part by part on its own timeline. Interactivity is only ever set, never left
        /// to chance, because an open gate is worse than a slow one.</summary>
        void TickThanks(float now)
        {
            float k = now - thanksT0;
            // The ride's headline and subtitle fade out over the first 0.7 seconds, so they are
            // gone before the dim reaches full strength.
            float rideA = 1f - Mathf.Clamp01(k / 0.7f);
            Group(rideT).alpha = rideA; Group(rideSubT).alpha = rideA;
            // Dim the ride gently; a hard black fade reads as a crash, not a finale
            var c = thanksDim.color; c.a = 0.5f * Mathf.SmoothStep(0, 1, Mathf.Clamp01(k / 1.6f));
            thanksDim.color = c;
            // Each part fades over its own window from its start time; for Part(a, 2.3f, 1.4f) the
            // alpha is 0 until 2.3s, reaches 1 at 3.7s, and the piece rises 18 units into its home
            // position as it fades in.
            foreach (var (g, rt, at, start, dur) in thanksParts)
            {
                float a = Mathf.SmoothStep(0, 1, Mathf.Clamp01((k - start) / dur));
                // Raycasts and interactability are written every tick from the alpha, so a part
                // blocks clicks only once its alpha passes 0.6 and never while it is still
                // nearly invisible.
                g.alpha = a; g.blocksRaycasts = g.interactable = a > 0.6f;
                rt.anchoredPosition = at + Vector2.down * (1f - a) * 18f;
            }
        }

        static string CoatNow()
        {
            var w = GameRoot.I != null ? GameRoot.I.world : null;
            // On a trail the coat follows the services of the current run; in town, or with no
            // world at all, it follows what was bought in town.
            ICollection<string> bought = w != null && !w.run.town ? w.run.services : Town.Bought;
            return Town.Coat(bought);
        }

        void BuildReward()
        {
            reward = Panel("Reward", new Color(0.08f, 0.04f, 0.02f, 0.92f));
            rewardHeader = UiKit.Txt(reward, "T", "", Art.Poster, 72, UiKit.Paper, new Vector2(0.5f, 1), new Vector2(0, -120), new Vector2(1800, 110), TextAnchor.MiddleCenter);
            rewardSub = UiKit.Txt(reward, "S", "Choose one before you ride on  [1] [2] [3]", Art.Body, 30, new Color(0.9f, 0.85f, 0.7f),
                new Vector2(0.5f, 1), new Vector2(0, -222), new Vector2(1400, 50), TextAnchor.MiddleCenter);
        }
    }
}
