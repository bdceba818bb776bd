/*
 * Builds and animates the boss introduction card: two black bars close in from the top and bottom
 * edges, the name pops, the subtitle fades in, and an optional speech box is typed on letter by
 * letter. It also maps a death cause id to a face, a name and an epitaph, and drives the per-frame
 * animation of the iris wipe, title, reward, ride, end and boss screens from one Update.
 * BuildBossCard must run before ShowBossCard or Update, because both dereference the fields it
 * assigns. ShowBossCard records bossT0 and bossOut, and Update reads them against Clock.Now to set
 * every piece of the card, then hides the card once its exit has finished. The bestiary helpers
 * share ledgerGrid and a column counter passed by ref, which WikiCut turns into the next row's y.
 */
using UnityEngine;
using UnityEngine.UI;

using Rogue.Sim;
namespace Rogue.View
{
    public partial class Screens
    {
        // A name and something to say about it. Do not let the killer be "???".
        private static void Killer(string id, out Sprite face, out string who, out string line)
        {
            // Fixed hazard ids are matched first and any other id is looked up as an enemy; for
            // the hazards, the second sprite name after ?? is used only when the first lookup
            // yields null.
            switch (id)
            {
                case "fire": face = Art.TryGet("pj_bottle_0") ?? Art.TryGet("pj_bottle"); who = "Fire"; line = "Smoke on the horizon, and you under it."; break;
                case "trap": face = Art.TryGet("ut_beartrap") ?? Art.TryGet("rl_amulet_beartrap"); who = "A bear trap"; line = "Steel jaws do not care who steps in them."; break;
                case "rockfall": face = Art.TryGet("pj_rock_0") ?? Art.TryGet("pj_rock"); who = "Falling rock"; line = "The mountain settled a score of its own."; break;
                case "self_dynamite": face = Art.TryGet("pk_dynamite"); who = "Your own dynamite"; line = "Fire in the hole, they said. Nobody said whose."; break;
                // This case gives a null face, so callers have to cope with a missing sprite.
                case "pit": face = null; who = "A long fall"; line = "Nobody heard the landing."; break;
                case "explosion": face = Art.TryGet("pk_dynamite"); who = "An explosion"; line = "There was not much left for the undertaker."; break;
                default:
                    // Find returns null when no enemy has this id, which leads to the "Persons
                    // unknown" branch with no face.
                    var k = Content.Enemies.Find(e => e.id == id);
                    face = k != null ? EnemyIcon(k) : null;
                    who = k != null ? k.name : "Persons unknown";
                    if (k == null) { line = "The coroner wrote 'lead poisoning' and went home."; break; }
                    // For a boss, only the text before the first comma is used, so a name "X, the
                    // Y" gives "...the gun of X."; Biter, Pouncer and Flyer brains get the
                    // buzzards line, and every other enemy gets the saloon line.
                    line = k.boss ? "Another notch on the gun of " + k.name.Split(',')[0] + "."
                        : k.brain == Brain.Biter || k.brain == Brain.Pouncer || k.brain == Brain.Flyer ? "The buzzards ate well that night."
                        : "He will be telling that one in every saloon from here to Tucson.";
                    break;
            }
        }
        // The warning that somebody will fight you in a minute.
        private void BuildBossCard()
        {
            // Full-screen root of the card; ShowBossCard and Update toggle its active state.
            boss = UiKit.Rect(root, "BossCard", new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            UiKit.Stretch(boss);
            // Each bar's pivot sits on its outer edge, so when Update grows the height from 0 to
            // 170 the bar extends inward from the screen edge.
            bossTop = UiKit.Img(boss, "BarTop", new Vector2(0.5f, 1f), Vector2.zero, new Vector2(4000, 170), Color.black);
            bossTop.rectTransform.pivot = new Vector2(0.5f, 1f);
            bossBot = UiKit.Img(boss, "BarBot", new Vector2(0.5f, 0f), Vector2.zero, new Vector2(4000, 170), Color.black);
            bossBot.rectTransform.pivot = new Vector2(0.5f, 0f);
            // The name sits in the bottom bar and the subtitle in the top bar; both stay empty
            // until ShowBossCard fills them.
            bossName = UiKit.Txt(boss, "Name", "", Art.Poster, 84, new Color(1f, 0.85f, 0.5f), new Vector2(0.5f, 0f), new Vector2(0, 70), new Vector2(1900, 110), TextAnchor.MiddleCenter); if (bossName is LText bn) bn.oneLine = true;
            bossSub = UiKit.Txt(boss, "Sub", "", Art.Body, 32, UiKit.Paper, new Vector2(0.5f, 1f), new Vector2(0, -85), new Vector2(1600, 60), TextAnchor.MiddleCenter); if (bossSub is LText bs) bs.oneLine = true;
            // what he says: a box, a fixed-size frame and a face, and the text filling its side
            var say = UiKit.Img(boss, "Say", new Vector2(0.5f, 0f), new Vector2(0, 196), new Vector2(1180, 128), new Color(0.1f, 0.06f, 0.04f, 0.94f), Art.TryGet("ui_panel9"));
            // The bottom pivot makes Update's vertical scale open the box upward from its base.
            say.rectTransform.pivot = new Vector2(0.5f, 0f); say.preserveAspect = false;
            // With the panel sprite present it is sliced and left untinted; without the sprite the
            // dark fill colour stays.
            if (say.sprite != null) { say.type = Image.Type.Sliced; say.color = Color.white; }
            bossSay = say.rectTransform;
            // The RectMask2D clips the 200x200 face, which is shifted 14 down, to this 100x100
            // frame, so only a crop of the icon shows.
            var fr = UiKit.Img(bossSay, "Frame", new Vector2(0, 0.5f), new Vector2(20, 0), new Vector2(100, 100), new Color(0.42f, 0.3f, 0.18f, 1f));
            fr.gameObject.AddComponent<RectMask2D>();
            fr.gameObject.AddComponent<Outline>().effectColor = UiKit.Brass;
            bossFace = UiKit.Img(fr.transform, "Face", new Vector2(0.5f, 0.5f), new Vector2(0, -14), new Vector2(200, 200), Color.white); bossFace.preserveAspect = true;
            // Starts at x 144, just right of the frame (20 + 100), so the text never covers the
            // face.
            bossLine = UiKit.Txt(bossSay, "Line", "", Art.Body, 30, UiKit.Paper, new Vector2(0, 0.5f), new Vector2(144, 0), new Vector2(1000, 100), TextAnchor.MiddleLeft);
            bossLine.horizontalOverflow = HorizontalWrapMode.Wrap; bossLine.verticalOverflow = VerticalWrapMode.Truncate;
            // Best fit shrinks long sentences from 30 down to 18 instead of letting them spill
            // past the 100-high box, which truncates vertically.
            bossLine.resizeTextForBestFit = true; bossLine.resizeTextMinSize = 18; bossLine.resizeTextMaxSize = 30;
            if (bossLine is LText lt) lt.manual = true;
        }

        /// <summary>
        /// Calling with on restarts the entrance; calling with off only starts the exit once, while
        /// the card is visible and not already leaving, so repeated off calls do not restart the
        /// fade.
        /// </summary>
        public void ShowBossCard(bool on, string name = null, string sub = null, string line = null, EnemyDef who = null)
        {
            if (on)
            {
                boss.gameObject.SetActive(true);
                bossT0 = Clock.Now;
                // A negative bossOut means "not leaving"; Update tests its sign to choose between
                // the in and out curves.
                bossOut = -1;
            }
            else if (boss.gameObject.activeSelf && bossOut < 0)
            {
                bossOut = Clock.Now;
            }
            // The name and subtitle change only when a name is passed; sub is assigned together
            // with it, even when null.
            if (name != null) { bossName.text = name; bossSub.text = sub; }
            if (!on) return;
            // A line beginning with "*" is shown as localised without quotes; any other line is
            // wrapped in quotes, and null or empty hides the speech box.
            bossWords = string.IsNullOrEmpty(line) ? null : (line.StartsWith("*") ? Loc.T(line) : "\"" + Loc.T(line) + "\"");
            // Setting bossShown to -1 makes Update's first tick differ from it, so the typed text
            // is redrawn from scratch.
            bossShown = -1; if (bossLine is LText lt) lt.Raw(""); else bossLine.text = "";
            bossSay.gameObject.SetActive(bossWords != null);
            // Without who, the previous face stays; a null icon disables the image rather than
            // drawing an empty one.
            if (who != null) { bossFace.sprite = EnemyIcon(who); bossFace.enabled = bossFace.sprite != null; }
        }
        // Tick the wipe. Sets the mask's radius out here because a material property in the shader is a material, and a
        // material per frame is the same spike by another name — Unity rebuilds the batch every time it notices.
        public void Update(float dt)
        {
            // Read once, so every animation in this frame shares one timestamp.
            float now = Clock.Now;
            UpdateSplash(); UpdateLoading(); UpdateEndTip(); UpdateMenus();
            if (irisImg != null)
            {
                // The radius moves toward its target at irisSpeed per second; at 4.99 or more the
                // wipe counts as fully open and the image is disabled, toggled only when that
                // state changes.
                irisR = Mathf.MoveTowards(irisR, irisTarget, irisSpeed * dt);
                bool onscreen = irisR < 4.99f;
                if (irisImg.enabled != onscreen) irisImg.enabled = onscreen;
                // The screen aspect (1920/1080 = 1.78, for example) goes to the shader along with
                // the radius.
                if (onscreen && irisMat != null) { irisMat.SetFloat("_Radius", irisR); irisMat.SetFloat("_Aspect", (float)Screen.width / Screen.height); }
            }
            if (title.gameObject.activeSelf)
            {
                float t = now - titleT0;
                // The sun comes up and the day begins.
                float u = Mathf.Clamp01(t / SunRise);
                // The long title uses smoothstep and the short one an ease-out cubic; at u = 0.5
                // these give 0.5 and 0.875.
                float rise = titleLong ? u * u * (3 - 2 * u) : 1 - (1 - u) * (1 - u) * (1 - u);
                // The sun's y goes from -700 to 60 and is snapped to multiples of 3; rise 0.5
                // gives -320, which becomes -321.
                if (titleSun != null) titleSun.anchoredPosition = new Vector2(0, Mathf.Round(Mathf.Lerp(-700f, 60f, rise) / 3f) * 3f);
                if (titleSun != null) titleSun.GetComponent<Image>().color = Color.Lerp(new Color(0.8f, 0.22f, 0.1f, 1f), new Color(0.98f, 0.6f, 0.22f, 1f), rise);
                // On the long title, dawn starts at rise 0.12 and is complete at 0.82; the short
                // title shows full dawn at once.
                float dawn = titleLong ? Mathf.Clamp01((rise - 0.12f) / 0.70f) : 1f;
                if (titleBack != null) titleBack.color = Color.Lerp(NightBack, DawnBack, dawn);
                if (titleSky != null) titleSky.color = new Color(0.85f, 0.4f, 0.1f, 0.8f * dawn);
                // The menu fades in after the sunrise and takes no clicks until it is mostly there.
                float show = MenuAt <= 0 ? 1f : Mathf.Clamp01((t - MenuAt) / 0.5f);
                // Clicks and focus are enabled only above half alpha; a MenuAt of zero or less
                // shows the menu immediately.
                foreach (var cg in titleMenu) { cg.alpha = show; cg.blocksRaycasts = show > 0.5f; cg.interactable = show > 0.5f; }
                // The rider enters across the horizon after the sun is up.
                float gallopT = t - RiderIn;
                // Before RiderIn the rider waits offscreen at -1400; for 2.2 s a decelerating
                // parabola runs from -1350 to -723 (-1350 + 924 - 297), where its speed has
                // dropped to 150. The wrapped cruise then starts at 627 - 1350 = -723, so position
                // and speed both join smoothly, looping over 2700 px.
                float wait = gallopT < 0 ? -1400 : gallopT < 2.2f ? -1350 + 420f * gallopT - 61.363636f * gallopT * gallopT : Mathf.Repeat(627 + (gallopT - 2.2f) * 150f, 2700f) - 1350;
                titleRider.rectTransform.anchoredPosition = new Vector2(wait, 352);
                titleRider.sprite = Art.Get("horse_ride_" + Art.Gallop(t, 25));
                // The tumbleweed wraps across 2500 px, bounces up to 40 px through a rectified
                // sine and spins at 260 degrees per second.
                float wx = Mathf.Repeat(t * 230, 2500f) - 1250f;
                titleWeed.rectTransform.anchoredPosition = new Vector2(wx, 345 + Mathf.Abs(Mathf.Sin(t * 5)) * 40);
                titleWeed.rectTransform.localRotation = Quaternion.Euler(0, 0, -t * 260);
                // The name comes down with a bang: a drop and a slam, a gunshot for each word, and the screen kick.
                float k1 = t - NameAt, k2 = t - NameAt - 0.28f;
                // The second word lands 0.28 s after the first.
                Slam(titleName, k1, -5); Slam(titleName2, k2, +4);
                // Fires only on the frame where k crosses zero, since the previous frame's value,
                // k - dt, was still negative, so each shot plays once.
                if (k1 >= 0 && k1 - dt < 0) { Snd.Play("Gunshot", 0.75f, 1.10f, 0.04f); titleKick = 0.6f; }
                if (k2 >= 0 && k2 - dt < 0) { Snd.Play("Gunshot", 0.90f, 0.82f, 0.04f); Snd.Play("Boom", 0.25f, 1.5f, 0.05f); titleKick = 1f; }
                // The kick decays at 3 per second, so a full kick lasts about 0.33 s; the shake is
                // kick squared times 18 px, so 18 px at 1 and 4.5 px at 0.5.
                titleKick = Mathf.MoveTowards(titleKick, 0, dt * 3);
                Vector2 h = titleKick > 0 ? new Vector2(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f)) * titleKick * titleKick * 18 : Vector2.zero;
                // Positions are rebuilt from the home points each frame, so the random shake never
                // accumulates.
                titleName.rectTransform.anchoredPosition = titleHome1 + h; titleName2.rectTransform.anchoredPosition = titleHome2 + h;
                // The line under the words fades in once the slam has landed.
                var sc = titleSub.color; sc.a = Mathf.Clamp01((t - NameAt - 0.1f) / 0.5f); titleSub.color = sc;
            }
            if (reward.gameObject.activeSelf)
            {
                for (int i = 0; i < rewardButtons.Count; i++)
                {
                    // the staggered thud-in of the buttons
                    var f = (now - rewardT0 - 0.15f - i * 0.13f) / 0.4f;
                    // EaseOutBack overshoots past 1, and LerpUnclamped lets each button rise from
                    // 1200 below and pass its home before settling; button i starts at 0.15 +
                    // 0.13i s and takes 0.4 s.
                    float e = EaseOutBack(f);
                    var rt = (RectTransform)rewardButtons[i].transform;
                    rt.anchoredPosition = Vector2.LerpUnclamped(rewardHome[i] + Vector2.down * 1200, rewardHome[i], e);
                    // The starting tilt is the button's offset from the middle index times -14
                    // degrees; with three buttons the first starts at 14 degrees and the last at
                    // -14, all reaching zero as f reaches 1.
                    rt.localRotation = Quaternion.Euler(0, 0, (1f - Mathf.Clamp01(f)) * (i - (rewardButtons.Count - 1) * 0.5f) * -14);
                    // The crossing is tested in normalised time, so the sound plays once per
                    // button, with pitch rising 0.12 per button.
                    if (f > 0 && f - dt / 0.4f <= 0) Snd.Play("UiMove", 0.7f, 0.8f + i * 0.12f);
                }
            }
            TickRoute(now);
            UpdateFireworks(dt, now);
            if (ride.gameObject.activeSelf)
            {
                if (ThanksOpen) TickThanks(now);
                // Ground layer i scrolls at 160 + 260i px per second and wraps every 1410 px.
                float rt = now - rideT0;
                // The land rolls, each layer at its own speed.
                for (int i = 0; i < rideLayers.Count; i++) rideLayers[i].anchoredPosition = new Vector2(-(rt * (160 + i * 260)) % 1410, 0);
                // The travelling strips
                foreach (var ws in rideStrips) ws.rect.anchoredPosition = new Vector2(-(rt * ws.speed) % StripW, ws.rect.anchoredPosition.y);
                // A coat-specific sprite is tried first, with the generic riding sprite as the
                // fallback.
                rideHorse.sprite = Art.TryGet("horse_m_" + rideCoat + "_" + Art.Gallop(rt, 28)) ?? Art.Get("horse_ride_" + Art.Gallop(rt, 28));
                // the party stays together: the horse runs home, a gap behind it, and the posse holds that gap open
                float x = (rideCompany > 0 ? 90 + rideCompany * 105 : -200) + Mathf.Sin(rt * 0.8f) * (rideCompany > 0 ? 30 : 60);
                ((RectTransform)rideHorse.transform).anchoredPosition = new Vector2(x, rideHorseY);
                // With company n above zero the horse sits at 90 + 105n and sways by 30; alone it
                // sits at -200 and sways by 60. Each posse rider trails 275 px further back, with
                // its own sway phase and alternating height.
                for (int i = 0; i < ridePosse.Count; i++)
                {
                    // Null entries are skipped but still keep their slot in the spacing.
                    var h = ridePosse[i]; if (h == null) continue;
                    h.sprite = Art.Get("horse_ride_" + Art.Gallop(rt + 0.11f * (i + 1), 28));
                    ((RectTransform)h.transform).anchoredPosition = new Vector2(x - 275 * (i + 1) + Mathf.Sin(rt * 0.9f + i * 1.7f) * 16, rideHorseY + (i % 2 == 0 ? 16 : -8));
                }
                for (int i = 0; i < rideDust.Count; i++)
                {
                    // Each puff is offset by i/count in phase and cycles 1.6 times per second;
                    // over one cycle it drifts 320 back and 60 up, grows from 0.6 to 2.2 and fades
                    // from 0.55 alpha to 0.
                    float a = Mathf.Repeat(rt * 1.6f + (float)i / rideDust.Count, 1f);
                    ((RectTransform)rideDust[i].transform).anchoredPosition = new Vector2(x - 120 - a * 320, rideHorseY + a * 60 + (i % 2) * 14);
                    ((RectTransform)rideDust[i].transform).localScale = Vector3.one * (0.6f + a * 1.6f);
                    rideDust[i].color = new Color(0.92f, 0.72f, 0.5f, (1f - a) * 0.55f);
                }
            }
            // Stops once every line is shown.
            if (end.gameObject.activeSelf && endShown < endLines.Count)
            {
                // The first stat line appears 0.5s in, then one more every 0.18 seconds.
                int want = Mathf.Min(endLines.Count, (int)((now - endT0 - 0.5f) / 0.18f));
                // At 0.86 s, want is (int)(0.36 / 0.18) = 2; before 0.5 s the value is zero or
                // negative, so nothing is shown. Blank lines make no sound, and lines containing
                // SCORE tick lower; when several lines appear at once, only the last one ticks.
                if (want > endShown) { endShown = want; endStats.text = string.Join("\n", endLines.GetRange(0, endShown)); if (endLines[endShown - 1].Length > 0) Snd.Play("TypeTick", 0.5f, endLines[endShown - 1].Contains("SCORE") ? 0.7f : 1.2f); }
                // The title drops from 1.15 to 1 with an overshoot.
                float e = EaseOutBack((now - endT0) / 0.5f);
                ((RectTransform)endTitle.transform).localScale = Vector3.one * Mathf.LerpUnclamped(1.15f, 1f, e);
            }
            // Same drop as the card's name: the words slam in, then the rows stamp in one by one, then the icons.
            if (end.gameObject.activeSelf && endTable != null)
            {
                // Capping the time at 1 holds the scale at its final value once the drop is over.
                float e = EaseOutBack(Mathf.Min(1f, (now - endT0) / 0.5f));
                ((RectTransform)endTitle.transform).localScale = Vector3.one * Mathf.LerpUnclamped(1.15f, 1f, e);
                // Rows start at 0.7 s, one every 0.18 s; only inactive rows are switched on, so
                // each row ticks once.
                int on = Mathf.Clamp((int)((now - endT0 - 0.7f) / 0.18f), 0, endRows.Count);
                // With five rows, the icons wait until 0.7 + 0.18 * 6 = 1.78 s.
                for (int i = 0; i < on; i++) if (!endRows[i].gameObject.activeSelf) { endRows[i].gameObject.SetActive(true); Snd.Play("TypeTick", 0.5f, 1.2f); }
                // Icons come 0.18s after the last row has appeared.
                if (on >= endRows.Count && endIcons != null && !endIcons.gameObject.activeSelf && now - endT0 > 0.7f + 0.18f * (endRows.Count + 1))
                { endIcons.gameObject.SetActive(true); Snd.Play("TypeTick", 0.5f, 0.9f); }
            }
            if (boss.gameObject.activeSelf)
            {
                // In: the bars slide shut from both sides. Out: back the other way.
                float closed = bossOut < 0 ? Mathf.Clamp01((now - bossT0) / 0.25f) : 1 - Mathf.Clamp01((now - bossOut) / 0.25f);
                // closed runs 0 to 1 over 0.25 s from bossT0 on the way in, and 1 to 0 over 0.25 s
                // from bossOut on the way out; the bars' height is 170 times closed.
                bossTop.rectTransform.sizeDelta = new Vector2(4000, 170 * closed); bossBot.rectTransform.sizeDelta = new Vector2(4000, 170 * closed);
                // the name pops in a beat after the bars
                float mid = EaseOutBack((now - bossT0 - 0.15f) / 0.5f);
                // The pop starts 0.15 s in and takes 0.5 s; Max keeps the scale at zero before it
                // starts, and on exit the name shrinks with the bars.
                bossName.rectTransform.localScale = Vector3.one * Mathf.Max(0f, mid) * (bossOut < 0 ? 1f : closed);
                // The subtitle fades in between 0.5 and 0.8 s, and on exit its alpha follows
                // closed.
                var c = bossSub.color; c.a = bossOut < 0 ? Mathf.Clamp01((now - bossT0 - 0.5f) / 0.3f) : closed; bossSub.color = c;
                // and he says it last: the box opens, then the sentence is typed on
                if (bossWords != null)
                {
                    // The box opens vertically from 0.55 s over 0.15 s, and typing starts at 0.7 s
                    // at 46 characters per second, so a 46-character line is complete at 1.7 s.
                    float n = now - bossT0 - 0.55f;
                    bossSay.localScale = new Vector3(1f, bossOut < 0 ? Mathf.Clamp01(n / 0.15f) : closed, 1f);
                    int show = Mathf.Clamp((int)((n - 0.15f) * 46f), 0, bossWords.Length);
                    if (show != bossShown)
                    {
                        // Ticks only while the text grows, and only on every third character.
                        if (show > bossShown && show > 0 && show % 3 == 0) Snd.Play("TypeTick", 0.5f, 1.1f, 0.05f);
                        bossShown = show;
                        // The untyped rest stays in the string but fully transparent, so wrapping
                        // and best-fit size are worked out on the whole sentence and letters
                        // appear in place without reflowing.
                        string shown = show >= bossWords.Length ? bossWords : bossWords.Substring(0, show) + "<color=#00000000>" + bossWords.Substring(show) + "</color>";
                        if (bossLine is LText bl) bl.Raw(shown); else bossLine.text = shown;
                    }
                }
                // Deactivates once the exit has fully closed; ShowBossCard with on activates it
                // again.
                if (bossOut >= 0 && closed <= 0) boss.gameObject.SetActive(false);
            }
        }

        // What the keyboard is there for, said once.
        private static readonly string[,] Keys =
        {
            { "W A S D", "Move" }, { "Mouse", "Aim" }, { "Left click", "Shoot / swing" }, { "Right click", "Dodge roll" },
            { "R", "Reload" }, { "Q", "Throw dynamite" }, { "Space", "Use the active item" },
            { "E", "Interact: pick up, open, buy, talk, ride on" },
            { "1 - 9  or  mouse wheel", "Switch weapon" },
            { "TAB (hold)", "Map and gear; the game waits" }, { "Click a room on the TAB map", "Go there (after the boss is dead)" },
            { "Esc", "Pause" },
        };
        private static readonly Color InkGreen = new Color(0.16f, 0.36f, 0.16f);
        // Rows of four, each town where it is.
        private static readonly string[] LedgerTop = { "stable", "store", "saloon", "doctor" };
        private static readonly string[] LedgerBottom = { "bank", "gunsmith", "sheriff", "church" };
        /// <summary>
        /// X positions paired by index with LedgerTop and LedgerBottom.
        /// </summary>
        private static readonly float[] LedgerX = { 90, 300, 510, 800 };
        /// <summary>
        /// Paired by index with SlotIcon: gun, hat, amulet.
        /// </summary>
        private static readonly string[] SlotName = { "GUN", "HAT", "AMULET" };
        private static readonly string[] SlotIcon = { "ui_slot_gun", "ui_slot_hat", "ui_slot_amulet" };
        private static readonly Color Soft2 = new Color(0.94f, 0.90f, 0.82f);
        private static readonly string[] LedgerTabName = { "GUNS", "ACTIVE ITEMS", "PASSIVE ITEMS", "ENEMIES", "BOSSES", "BIOMES", "LOGBOOK" };
        private static readonly Color CardBg = new Color(0.11f, 0.075f, 0.05f, 0.98f);
        private static readonly Color TileBg = new Color(0.17f, 0.115f, 0.075f, 1f);
        private static readonly Color Gold = new Color(1f, 0.84f, 0.45f);
        private static readonly Color Muted = new Color(0.72f, 0.64f, 0.52f);
        private static readonly Color Ink = new Color(0.17f, 0.11f, 0.07f);
        private static readonly Color InkSoft = new Color(0.3f, 0.21f, 0.14f);
        private static readonly Color InkRed = new Color(0.62f, 0.13f, 0.1f);
        private static readonly Color NightBack = new Color(0.035f, 0.03f, 0.07f, 1f);
        private static readonly Color DawnBack = new Color(0.16f, 0.07f, 0.05f, 1f);
        private static readonly Color Silhouette = new Color(0.07f, 0.03f, 0.03f, 1f);
        private static readonly Color[] FwCols = { new Color(1, 0.82f, 0.35f), new Color(1, 0.35f, 0.25f), new Color(1, 0.96f, 0.85f), new Color(0.5f, 1f, 0.55f), new Color(0.6f, 0.75f, 1f) };

        // One line with an anchor to pull on, kept to one line.
        private static Text OneLine(Transform parent, string s, Font f, int size, Color c, Vector2 pos, Vector2 box, Vector2 tl, TextAnchor a = TextAnchor.MiddleLeft)
        {
            var t = UiKit.Txt(parent, "T", s, f, size, c, tl, pos, box, a);
            // oneLine is set before Refit so the refit applies to the single-line setting.
            if (t is LText lt) { lt.oneLine = true; lt.Refit(); }
            return t;
        }
        internal static string On(bool b)
        {
            // Settings label for a boolean.
            if (!b) return "Off";
            return "On";
        }
        private Text GridText(string text, Font f, int size, Color c, float x, float y, float w, float h, Vector2 tl, TextAnchor a = TextAnchor.MiddleLeft)
        {
            // Places text on ledgerGrid at (x, y) with a w by h box.
            return UiKit.Txt(ledgerGrid, "T", text, f, size, c, tl, new Vector2(x, y), new Vector2(w, h), a);
        }
        // A column heading over its own rule
        private void ColumnHead(string s, float x, float w, Vector2 tl, float y)
        {
            // The heading is 40 high and centred over width w; the 384-wide rule is centred under
            // it at y - 40, so w = 600 puts the rule at x + 108.
            if (UiKit.Txt(ledgerGrid, "Head", s, Art.Title, 28, UiKit.Brass, tl, new Vector2(x, y), new Vector2(w, 40), TextAnchor.MiddleCenter) is LText lh) { lh.oneLine = true; lh.Refit(); }
            var rule = Art.TryGet("ui_rule"); if (rule != null) UiKit.Img(ledgerGrid, "Rule", tl, new Vector2(x + (w - 384) / 2, y - 40), new Vector2(384, 32), new Color(1f, 1f, 1f, 0.9f), rule).preserveAspect = false;
        }
        // One dossier on the bestiary page: the face, the name, the two counts and where they come from.
        private void EnemyDossier(EnemyDef d, string where, Vector2 tl, float y, ref int col, float cw, float ch)
        {
            // Seen-state keys use the prefix "boss:" or "enemy:" followed by the id.
            bool known = Meta.HasSeen((d.boss ? "boss:" : "enemy:") + d.id);
            // Cards fill three columns with 12 px gaps: col 4 lands in the second column of the
            // second row, at x = 4 + cw + 12 and y - (ch + 12).
            var card = UiKit.Img(ledgerGrid, "Card", tl, new Vector2(4 + col % 3 * (cw + 12), y - col / 3 * (ch + 12)), new Vector2(cw, ch), new Color(0.13f, 0.08f, 0.05f, 1f));
            var bd = card.gameObject.AddComponent<Outline>(); bd.effectColor = known ? new Color(0.6f, 0.3f, 0.25f) : new Color(0.3f, 0.25f, 0.2f); bd.effectDistance = new Vector2(2, 2);
            // The square cell is inset 12 px and is ch - 24 wide; the icon inside is ch - 36,
            // showing the unknown sprite until the enemy is seen.
            var cell = UiKit.Img(card.transform, "Cell", tl, new Vector2(12, -12), new Vector2(ch - 24, ch - 24), new Color(0.07f, 0.04f, 0.025f, 1f));
            UiKit.Img(cell.transform, "Icon", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(ch - 36, ch - 36), Color.white, known ? EnemyIcon(d) : Art.TryGet("ui_unknown")).preserveAspect = true;
            // The counter advances before the early return, so unseen enemies still take a grid
            // slot.
            col++;
            // Text starts just right of the cell and keeps a 20 px margin on the right.
            float xx = ch + 4, w = cw - xx - 20;
            if (!known)
            {
                // an enemy you have not met
                DossierLine("? ? ?", Art.Title, 28, new Color(0.55f, 0.48f, 0.4f), xx, -14, w, TextAnchor.MiddleLeft, tl, card);
                return;
            }
            DossierLine(d.name, Art.Title, 26, UiKit.Paper, xx, -14, w, TextAnchor.MiddleLeft, tl, card);
            // An id with no death record counts as zero.
            int kills = Content.KillsOf(d.id), deaths = Town.Deaths.TryGetValue(d.id, out int n) ? n : 0;
            Color dark = new Color(0.8f, 0.7f, 0.58f), num = new Color(1f, 0.86f, 0.5f);
            // 'Put down' counts who you gunned down, 'Killed you' how often it got you.
            DossierLine("Put down", Art.Body, 22, dark, xx, -54, w * 0.66f, TextAnchor.MiddleLeft, tl, card); DossierLine(kills.ToString(), Art.Title, 22, num, xx + w * 0.66f, -54, w * 0.34f, TextAnchor.MiddleRight, tl, card);
            // The death count turns red once it is above zero.
            DossierLine("Killed you", Art.Body, 22, dark, xx, -86, w * 0.66f, TextAnchor.MiddleLeft, tl, card); DossierLine(deaths.ToString(), Art.Title, 22, deaths > 0 ? new Color(1, .5f, .4f) : num, xx + w * 0.66f, -86, w * 0.34f, TextAnchor.MiddleRight, tl, card);
            // Where they come from, shrunk to fit its box.
            var wt = UiKit.Txt(card.transform, "Where", where, Art.Body, 18, new Color(0.82f, 0.76f, 0.66f), tl, new Vector2(xx, -122), new Vector2(w, 40), TextAnchor.UpperLeft);
            // Best fit shrinks the origin text from 18 down to 14 to stay inside its 40-high box.
            wt.resizeTextForBestFit = true; wt.resizeTextMinSize = 14; wt.resizeTextMaxSize = 18;
        }
        // One dossier line, shrunk to the card
        private Text DossierLine(string s, Font f, int size, Color c, float xx, float y, float w, TextAnchor a, Vector2 tl, Image card)
        {
            var t = UiKit.Txt(card.transform, "T", s, f, size, c, tl, new Vector2(xx, y), new Vector2(w, 32), a);
            if (t is LText lt) { lt.oneLine = true; lt.Refit(); }
            return t;
        }
        // Next bestiary row: just below the last row of cards.
        private void WikiCut(ref float y, ref int col, float ch) { y -= (col + 3 - 1) / 3 * (ch + 12) + 22; col = 0; }
    }
}
