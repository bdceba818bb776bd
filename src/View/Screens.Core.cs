/*
 * Builds every full-screen panel of the game on one shared canvas and drives the parts that change
 * over time: the iris wipe, the title, the loading screen, the run-over screen with its item tips,
 * and the fireworks. The constructor builds each panel, then HideAll switches them off, so each
 * Show method starts by hiding the rest. ShowLoading reuses the ride panel and parks a callback in
 * loadThen, which UpdateLoading fires once its deadline passes or a press skips the tutorial
 * story. ShowEnd rebuilds the verdict table and the carried-item icons and queues rockets in the
 * shared sparks list. UpdateEndTip and UpdateFireworks then read that state every frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using Rogue.Sim;

namespace Rogue.View
{
    /// Every full screen the player sees. Title, Pause, Reward, Ride Report, Run Over + Settings.
    public partial class Screens
    {
        readonly List<Action> settingRefresh = new List<Action>();
        readonly List<Button> heroCards = new List<Button>();
        readonly List<Image> heroHeads = new List<Image>();
        readonly List<Image> heroLocks = new List<Image>();
        readonly List<(RectTransform rt, ItemKind kind, string id)> kitSlots = new List<(RectTransform, ItemKind, string)>();
        int[] heroLoadout = new int[3];

        readonly List<LedgerSlot> ledgerSlots = new List<LedgerSlot>();
        readonly List<Button> ledgerTabs = new List<Button>();
        readonly List<RectTransform> routeNotes = new List<RectTransform>();
        int routeSel = -1;
        readonly List<Text> noticeHeads = new List<Text>();
        readonly List<Text> noticeBodies = new List<Text>();
        readonly List<LockAnim> lockAnims = new List<LockAnim>();
        int lockNote = -1;

        readonly List<RectTransform> rideLayers = new List<RectTransform>();
        readonly List<Image> rideDust = new List<Image>();

        readonly List<Button> rewardButtons = new List<Button>();
        readonly List<Vector2> rewardHome = new List<Vector2>();
        readonly List<string> endLines = new List<string>();
        /// <summary>
        /// One entry per icon on the run-over screen, cleared and refilled by ShowEnd. The name
        /// field holds the item id, and win holds the weapon's forge value (1 for utilities and
        /// relics); both go straight to ItemTip.Show.
        /// </summary>
        readonly List<(RectTransform rt, ItemKind kind, string name, float win)> endSlots =
            new List<(RectTransform, ItemKind, string, float)>();
        /// <summary>
        /// The verdict table's rows in top-to-bottom order. ShowEnd creates them inactive so they
        /// can be brought in one at a time from endT0.
        /// </summary>
        readonly List<RectTransform> endRows = new List<RectTransform>();
        /// <summary>
        /// Current iris radius, the radius it is heading for, and its speed in radius units per
        /// second, as set by Iris. Both radii start at 9 (clear), so IrisDone is true before any
        /// wipe has been asked for.
        /// </summary>
        float irisR = 9f, irisTarget = 9f, irisSpeed = 1f;
        /// <summary>
        /// A CanvasGroup on every title child made after the two name lines: the subtitle and each
        /// menu button. This lets the menu be faded as one block, separately from the name and
        /// scenery.
        /// </summary>
        readonly List<CanvasGroup> titleMenu = new List<CanvasGroup>();
        bool titleOpening = true;
        readonly List<Button> pauseButtons = new List<Button>();
        float bossOut = -1f;
        readonly List<(RectTransform rect, float speed)> rideStrips = new List<(RectTransform, float)>();
        float rideHorseY = 150f;
        int rideCompany = -1;
        readonly List<Image> ridePosse = new List<Image>();
        readonly List<(CanvasGroup, RectTransform, Vector2, float, float)> thanksParts =
            new List<(CanvasGroup, RectTransform, Vector2, float, float)>();
        string rideCoat = "dapple";
        /// <summary>
        /// Live rockets and sparks. Each owns an Image parented to root, so removing an entry
        /// without destroying its image would leave it on screen.
        /// </summary>
        readonly List<Spark> sparks = new List<Spark>();
        /// <summary>
        /// The two run-over buttons, kept so ShowEnd can move them back on top after it rebuilds
        /// the table and icons.
        /// </summary>
        readonly List<RectTransform> endButtons = new List<RectTransform>();

        // ---- the panels, and what each one keeps while it is up
        Canvas canvas;
        RectTransform root, title, pause, reward, ride, boss, end, thanks, settings, heroes, ledger, town, splash;
        /// <summary>
        /// Outside callbacks. Start Game calls onContinue through the loading screen when a saved
        /// run exists.
        /// </summary>
        public Action onContinue, onForfeit;
        CSet cset;
        TownDesk desk;
        CShop shop;
        // title
        Image titleBack, titleSky, titleWeed, titleRider;
        RectTransform titleSun;
        Text titleName, titleName2, titleSub;
        Vector2 titleHome1, titleHome2;
        Button startBtn, continueBtn;
        bool townArmed, titleLong;
        float titleT0, titleKick;
        // settings: the blue-key taps, the developer presses, the delete prompt's clock
        float konamiT, confirmTop;
        int konami, devPresses;
        // pause
        Button forfeitBtn;
        World pauseWorld;
        Text pauseHelp;
        // hero board
        GameObject heroHeadsBoard;
        Text heroMeta, heroName, heroTag, heroLines, heroTipName, heroTipDesc, diffHead, diffText;
        Image heroBig, heroTipIcon;
        RectTransform heroHearts, heroKit, heroTip, heroTipGrid;
        Button rideBtn, diffBtn;
        int heroSel;
        bool heroTown;
        ulong? heroSeed;
        float heroT0;
        Vector2 kitTL;
        // ledger
        int ledgerTab;
        RectTransform ledgerView, ledgerTip, ledgerHint, ledgerGrid, ledgerGrid2;
        LedgerSlot ledgerHover;
        float ledgerScroll, ledgerMax;
        Image ledgerIcon;
        Text ledgerName, ledgerKind, ledgerDesc, ledgerLock;
        // the town's panels
        string townId, townPick, ledgerPick, wikiBiome;
        int gravesPage;
        float lockNextAt;
        TrailMap wikiMap;
        RectTransform wikiSheet;
        // the fork in the trail
        Text rewardHeader, rewardSub;
        float rewardT0, routeT0;
        RectTransform routeRoot;
        TrailMap routeMap;
        CanvasGroup routeCg;
        List<BiomeDef> routeOpts;
        Action<int> routePick;
        bool routeStick;
        int routeSlots = 1;
        // splash
        RectTransform splashEmblem, splashLogo, splashNotice;
        Action splashDone;
        int splashStep;
        float splashT0;
        CanvasGroup logoGroup, noticeGroup;
        Image splashVeil;
        // the ride and the loading screen
        Text rideT, rideSubT, rideStoryT;
        Image rideHorse;
        RectTransform rideStory, rideMap;
        float rideT0, loadT0, loadAt;
        Action loadThen;
        // the boss card
        Image bossTop, bossBot, bossFace;
        Text bossName, bossSub, bossLine;
        RectTransform bossSay;
        float bossT0;
        string bossWords;
        int bossShown;
        // the end, the iris and the thanks
        ItemTip endTip;
        RectTransform endIcons, endTable;
        Text endTitle, endStats;
        int endShown;
        float endT0;
        /// <summary>
        /// When set, UpdateEndTip hit-tests at this point instead of the touch or mouse position.
        /// </summary>
        public Vector2? testPointer;
        Image irisImg, thanksDim;
        Material irisMat;
        float thanksT0;

        // Sizes in canvas units (the 1920 x 1080 design) and times in seconds.
        const float KitRow = 150f, KitCard = 124f, StripW = 1920f;
        const float EmblemTop = 400f, Horizon = -172f, NoticeTop = -170f, NoticeW = 1400f, NoticeBottom = -850f;
        const float LogoHold = 2f, LogoOut = 0.6f, RiseFrom = 0.5f, RiseTime = 1.4f, NoticeMinRead = 1.2f;
        const float LockEvery = 0.18f, LockShake = 0.2f, LockLift = 0.4f, LockEnd = 0.8f, ThanksBtnAt = 5f;
        /// <summary>
        /// Text for the story box that ShowTutorialLoading builds the first time it runs.
        /// </summary>
        const string TutorialStory = "The south road to Dusty Hollow runs through Two-Bit Krell's hills, and he robs every coach that passes. Ride careful, shoot straight, and learn the trail before it learns you.";

        /// <summary>
        /// Builds every panel, then hides them all. canvas and root must come first because Panel
        /// parents each panel to root. HideAll must come last because it switches off title, pause,
        /// reward, ride, end, boss, settings and heroes without null checks. Pause's new-run action
        /// passes a null seed to onNewRun, while the title passes its own.
        /// </summary>
        public Screens(Action<ulong?> onNewRun, Action onResume, Action onQuitToTitle, Action onQuit)
        {
            // Every panel and every firework image hangs under this canvas's transform.
            canvas = UiKit.Canvas("Screens", 20);
            root = (RectTransform)canvas.transform;
            // The iris lives on its own canvas, so it is built apart from the panels that Panel
            // puts under root.
            BuildIris();
            BuildTitle(onNewRun, onQuit);
            BuildPause(onResume, () => onNewRun(null), onQuitToTitle);
            BuildReward();
            BuildRide();
            // Leaving the run-over screen goes through GameRoot.I.LeaveEnd. Main Menu uses the
            // same onQuitToTitle as pause.
            BuildEnd(() => GameRoot.I.LeaveEnd(), onQuitToTitle);
            BuildBossCard();
            BuildSettings();
            BuildHeroes();
            BuildLedger();
            BuildDeeds();
            BuildControls();
            HideAll();
        }

        /// <summary>
        /// Switches off every full-screen panel so one Show method can bring up its own. thanks and
        /// ledger are null-checked, but the other panels are used directly, so calling this before
        /// the constructor has built them would throw.
        /// </summary>
        public void HideAll()
        {
            if (thanks != null) thanks.gameObject.SetActive(false);
            // The town's panels are handled by ShowTown, called here with null.
            ShowTown(null);
            title.gameObject.SetActive(false); pause.gameObject.SetActive(false);
            reward.gameObject.SetActive(false); ride.gameObject.SetActive(false);
            end.gameObject.SetActive(false); boss.gameObject.SetActive(false);
            settings.gameObject.SetActive(false); heroes.gameObject.SetActive(false);
            if (ledger != null) ledger.gameObject.SetActive(false);
        }

        /// <summary>
        /// A full-screen coloured image on root. Because it is a raycast target, it takes pointer
        /// hits across the whole screen instead of letting them reach UI behind it.
        /// </summary>
        RectTransform Panel(string name, Color c)
        {
            var img = UiKit.Img(root, name, new Vector2(.5f, .5f), Vector2.zero, new Vector2(0, 0), c);
            UiKit.Stretch(img.rectTransform);
            img.raycastTarget = true;
            return img.rectTransform;
        }

        /// <summary>
        /// Ease-out-back curve with t clamped to 0..1. It starts at 0 and ends at 1 but overshoots
        /// on the way. For example, at t = 0.8, (t-1) = -0.2, giving 1 - 0.0216 + 0.0681 ≈ 1.047
        /// before it settles back to 1.
        /// </summary>
        static float EaseOutBack(float t)
        {
            t = Mathf.Clamp01(t);
            return 1f + 2.70158f * Mathf.Pow(t - 1f, 3f) + 1.70158f * Mathf.Pow(t - 1f, 2f);
        }

        /// The map page for the selected stop: its name, who rides there, the outlaws wanted there and what is won there.
        void WikiBiomeNotes()
        {
            // The page can only be drawn once the map sheet exists.
            if (wikiSheet == null) return;
            // Wipes the previous page before drawing the new stop. Object.Destroy only takes
            // effect at the end of the frame, so the old children are still present until then.
            for (int n = wikiSheet.childCount - 1; n >= 0; n--) UnityEngine.Object.Destroy(wikiSheet.GetChild(n).gameObject);
            // The sheet's size sets the paper size. innerW leaves a 34-unit margin on each side,
            // matching the x of 34 that every line and heading uses.
            float sheetW = wikiSheet.sizeDelta.x, sheetH = wikiSheet.sizeDelta.y;
            var topLeft = new Vector2(0f, 1f);
            var paperArt = Art.TryGet("map_sheet");
            // Without the map_sheet art, the paper is a plain rectangle in UiKit.Paper colour.
            var paper = UiKit.Img(wikiSheet, "Paper", topLeft, Vector2.zero, new Vector2(sheetW, sheetH), paperArt != null ? Color.white : UiKit.Paper, paperArt);
            paper.rectTransform.pivot = topLeft;
            paper.preserveAspect = false;
            var ink = TrailMap.InkCol;
            var soft = new Color(.34f, .25f, .17f);
            var red = TrailMap.RedInk;
            float innerW = sheetW - 68f;
            var unseen = new Color(.2f, .14f, .1f, .5f);
            // Running cursor down the page, in canvas units, measured negative from the sheet's
            // top. The local Prize both reads and advances it.
            float y = 0f;

            // The home stop gets a fixed page with no enemies, bosses or prizes.
            if (wikiBiome == "home")
            {
                Line("Dusty Hollow", Art.Title, 30, ink, 34f, -22f, innerW, 42f, TextAnchor.MiddleCenter);
                Line("Home", Art.Body, 19, soft, 34f, -74f, innerW, 26f, TextAnchor.MiddleCenter);
                Line("One street, a chapel at the top of it and the trail at the bottom. Every ride starts at the sign and ends at the sheriff's desk or in the chapel yard.", TrailMap.Hand, 16, soft, 34f, -116f, innerW, 170f, TextAnchor.UpperCenter);
                Line("Pick a stop on the map to read what you know about it.", Art.Body, 20, soft, 34f, -310f, innerW, 60f, TextAnchor.UpperCenter);
                return;
            }

            var biome = Content.BiomeByKey(wikiBiome);
            // A stop never seen shows only its place on the trail. A stage of 0 with LastStage 4
            // reads "Stop 1 of 5".
            if (!Meta.HasSeen("biome:" + biome.key))
            {
                Line("? ? ?", Art.Title, 30, ink, 34f, -22f, innerW, 42f, TextAnchor.MiddleCenter);
                Line(string.Format("Stop {0} of {1}", biome.stage + 1, Content.LastStage + 1), Art.Body, 19, soft, 34f, -74f, innerW, 26f, TextAnchor.MiddleCenter);
                Line("Nobody has drawn this part of the map for you yet. Ride that way and see for yourself.", TrailMap.Hand, 16, soft, 34f, -116f, innerW, 130f, TextAnchor.UpperCenter);
                return;
            }

            Line(biome.name, Art.Title, 30, ink, 34f, -22f, innerW, 42f, TextAnchor.MiddleCenter);
            Line(string.Format("Stop {0} of {1}", biome.stage + 1, Content.LastStage + 1), Art.Body, 19, soft, 34f, -74f, innerW, 26f, TextAnchor.MiddleCenter);
            Line(biome.tagline, TrailMap.Hand, 15, soft, 34f, -106f, innerW, 62f, TextAnchor.MiddleCenter);
            // An empty or null perk shows a faded "no bonus" line; otherwise the perk text is
            // drawn in green.
            Line(string.IsNullOrEmpty(biome.perk) ? "No bonus on this trail." : biome.perk, Art.Body, 18,
                string.IsNullOrEmpty(biome.perk) ? TrailMap.FadedInk : TrailMap.GreenInk, 34f, -174f, innerW, 44f, TextAnchor.MiddleCenter);

            // The sections start at a fixed offset below the header block, whose last line ends at
            // -218.
            y = -228f;
            Heading("WHO RIDES HERE", y);
            y -= 38f;
            // Enemies go three to a row. Entry o sits in column o % 3 and row o / 3, so o = 4
            // lands at x = 34 + cell, fy = y - 68.
            int count = biome.enemies.Length;
            float cell = innerW / 3f;
            for (int o = 0; o < count; o++)
            {
                var foe = Content.Enemy(biome.enemies[o]);
                bool seen = Meta.HasSeen("enemy:" + foe.id);
                float x = 34f + o % 3 * cell;
                float fy = y - o / 3 * 68f;
                Figure(MapFigure(foe), x, fy, 44f, 60f, seen ? Color.white : unseen);
                // Unseen enemies keep their dimmed figure but show "?" in place of the name.
                Line(seen ? foe.name : "?", Art.Body, 15, seen ? ink : TrailMap.FadedInk, x + 52f, fy, cell - 60f, 60f, TextAnchor.MiddleLeft);
            }
            // Rounds the enemy count up to whole rows. Four enemies give (4+2)/3 = 2 rows, so the
            // cursor moves down 2*68 + 4 = 140. With no enemies it moves down only 4.
            y -= (count + 3 - 1) / 3 * 68f + 4f;

            Heading("WANTED", y);
            y -= 38f;
            // Every stop has one boss and may have a second. Their bills sit side by side, each
            // half of innerW less a 16-unit gap.
            var wanted = new List<string> { biome.boss };
            if (biome.boss2 != null) wanted.Add(biome.boss2);
            float billW = (innerW - 16f) / 2f;
            for (int t = 0; t < wanted.Count; t++)
            {
                var outlaw = Content.Enemy(wanted[t]);
                // Seen and caught are tracked separately. A boss can be seen but still at large,
                // and the label and ink colour follow that three-way choice.
                bool seen = Meta.HasSeen("boss:" + outlaw.id);
                bool caught = Content.Beaten.Contains(outlaw.id);
                float x = 34f + t * (billW + 16f);
                var bill = UiKit.Img(wikiSheet, "Bill", topLeft, new Vector2(x, y), new Vector2(billW, 114f), new Color(.95f, .9f, .78f), null);
                bill.rectTransform.pivot = topLeft;
                var edge = bill.gameObject.AddComponent<Outline>();
                edge.effectColor = new Color(ink.r, ink.g, ink.b, .8f);
                edge.effectDistance = new Vector2(1.5f, -1.5f);
                Figure(MapFigure(outlaw), x + 8f, y - 10f, 70f, 94f, seen ? Color.white : unseen);
                Line(seen ? outlaw.name : "? ? ?", Art.Title, 16, ink, x + 86f, y - 10f, billW - 98f, 56f, TextAnchor.UpperLeft);
                Line(caught ? "Brought in" : seen ? "Still at large" : "Not met yet", Art.Body, 15,
                    caught ? TrailMap.GreenInk : seen ? red : TrailMap.FadedInk, x + 86f, y - 70f, billW - 98f, 36f, TextAnchor.LowerLeft);
                // A caught boss gets the map_here mark over its figure.
                if (caught) Pic(Art.TryGet("map_here"), x + 10f, y - 24f, 66f, 66f, new Color(1f, 1f, 1f, .9f)).raycastTarget = false;
            }
            // Moves past the 114-unit bills plus a 14-unit gap, whether one or two bills were
            // drawn.
            y -= 128f;

            Heading("WON HERE", y);
            y -= 38f;
            // The weapon prize is won by clearing the stop and the bonus prize by mastering it.
            // The locked texts describe those conditions as one of the two bosses, or both,
            // brought in.
            bool cleared = Content.BiomeCleared(biome);
            bool mastered = Content.BiomeMastered(biome);
            if (biome.unlockWeapon != null)
                Prize(ItemPic(biome.unlockWeapon), Content.ItemName(biome.unlockWeapon), cleared, "Locked: bring in one of the two.");
            if (biome.unlockBonus != null)
                Prize(ItemPic(biome.unlockBonus), Content.ItemName(biome.unlockBonus), mastered, "Locked: bring in both of them.");
            // A hero is listed here when its lock text reads exactly "Beat <this stop's name>.",
            // so the match depends on that wording. Poncho and tracker are left out, and a hero
            // counts as won once HeroLocked reports it unlocked with a null argument.
            foreach (var hero in Content.Heroes)
            {
                if (hero.id != "poncho" && hero.id != "tracker" && Content.HeroLockText(hero) == "Beat " + biome.name + ".")
                    Prize(Art.Char(hero.sprite, Vector2.down, -1), hero.name + " rides with you.", !Content.HeroLocked(hero, null),
                        "Locked: a rider joins when one of the two is brought in.");
            }

            // The local helpers share wikiSheet, topLeft, innerW and the y cursor. Every piece is
            // anchored and pivoted at its top-left, so (x, y) is its top-left corner, with y
            // negative going down.
            Text Line(string s, Font font, int size, Color col, float lx, float ly, float lw, float lh, TextAnchor align)
            {
                var txt = UiKit.Txt(wikiSheet, "T", s, font, size, col, topLeft, new Vector2(lx, ly), new Vector2(lw, lh), align);
                txt.rectTransform.pivot = topLeft;
                return txt;
            }
            Image Pic(Sprite art, float px, float py, float pw, float ph, Color col)
            {
                var img = UiKit.Img(wikiSheet, "Pic", topLeft, new Vector2(px, py), new Vector2(pw, ph), col, art);
                img.rectTransform.pivot = topLeft;
                img.preserveAspect = true;
                return img;
            }
            void Figure(Sprite art, float fx, float fy, float fw, float fh, Color col)
            {
                // Missing art draws nothing, and the label beside it is still drawn.
                if (art == null) return;
                Pic(art, fx, fy, fw, fh, col).raycastTarget = false;
            }
            void Heading(string s, float hy)
            {
                Line(s, Art.Title, 18, red, 34f, hy, innerW, 30f, TextAnchor.MiddleLeft);
            }
            // Draws one prize row at the cursor, dimmed with the locked text if not won, then
            // moves the cursor down 60.
            void Prize(Sprite art, string label, bool won, string locked)
            {
                Pic(art, 34f, y, 52f, 52f, won ? Color.white : unseen);
                Line(won ? label : locked, Art.Body, 16, won ? ink : TrailMap.FadedInk, 96f, y, innerW - 62f, 52f, TextAnchor.MiddleLeft);
                y -= 60f;
            }
        }

        /// Shows the item tip for whichever end-screen slot is under the pointer.
        void UpdateEndTip()
        {
            // Hides the tip whenever the run-over screen or its icon row is not up, so a tip never
            // lingers over another screen.
            if (endTip == null) return;
            if (!end.gameObject.activeSelf || endIcons == null || !endIcons.gameObject.activeInHierarchy)
            {
                endTip.Hide();
                return;
            }
            // Pointer source in order of priority: testPointer, then the touch pad, then the
            // mouse. With none available, (-1, -1) lies off screen and matches no slot.
            Vector2 at = testPointer ?? (TouchPad.On ? TouchPad.pointer
                : Mouse.current != null ? Mouse.current.position.ReadValue() : new Vector2(-1f, -1f));
            // The first slot under the pointer wins and gets the tip; if none matches, the tip is
            // hidden.
            foreach (var slot in endSlots)
            {
                if (slot.rt != null && RectTransformUtility.RectangleContainsScreenPoint(slot.rt, at, null))
                {
                    endTip.Show(slot.kind, slot.name, slot.win, at);
                    return;
                }
            }
            endTip.Hide();
        }

        /// -------- Iris: the circle wipe over the boot at the front door --------
        void BuildIris()
        {
            // The iris gets its own canvas, apart from the Screens canvas.
            var ic = UiKit.Canvas("Iris", 15);
            irisImg = UiKit.Img(ic.transform, "Iris", new Vector2(.5f, .5f), Vector2.zero, Vector2.zero, Color.black);
            UiKit.Stretch(irisImg.rectTransform);
            var sh = Shader.Find("Rogue/Iris");
            // If the Rogue/Iris shader is not found, there is no material and Iris cannot move the
            // wipe centre.
            if (sh != null) { irisMat = new Material(sh); irisImg.material = irisMat; }
            irisImg.enabled = false;   // only shown mid-wipe
        }
        /// Close or open the iris in `duration` seconds toward `target` (0 closed, 9 clear).
        public void Iris(float target, float duration, Vector2? center = null, float? from = null)
        {
            if (from != null) irisR = from.Value;
            irisTarget = target;
            irisSpeed = Mathf.Abs(irisTarget - irisR) / Mathf.Max(0.01f, duration);
            if (irisMat != null && center != null) irisMat.SetVector("_Center", center.Value);
        }
        /// <summary>
        /// Compared with Mathf.Approximately, so the radius has to land on the target, not merely
        /// come close, for this to read true.
        /// </summary>
        public bool IrisDone => Mathf.Approximately(irisR, irisTarget);

        /// -------- Title: the sun coming up over DEAD MAN'S TRAIL and a rider crossing it --------
        void BuildTitle(Action<ulong?> onNewRun, Action onQuit)
        {
            // The panel's own Image is kept as titleBack so its colour can be changed later.
            title = Panel("Title", new Color(0.16f, 0.07f, 0.05f));
            titleBack = title.GetComponent<Image>();
            var sky = UiKit.Img(title, "SkyGlow", new Vector2(.5f,0), new Vector2(0,380), new Vector2(4000,760), new Color(.85f,.4f,.10f,.8f), Art.Sky);
            sky.preserveAspect = false;
            sky.rectTransform.pivot = new Vector2(.5f,0);
            titleSky = sky;
            titleSun = UiKit.Img(title,"Sun",new Vector2(.5f,.5f),new Vector2(0,60),new Vector2(620,620),new Color(.98f,.6f,.22f,1), Art.Get("fx_disc")).rectTransform;
            UiKit.Img(title,"Ground",new Vector2(.5f,0),Vector2.zero,new Vector2(4000,380),new Color(.13f,.06f,.03f)).rectTransform.pivot=new Vector2(.5f,0);
            // Seven silhouettes along the horizon, 290 apart, with every other one pushed 60
            // further right: x runs -860, -510, -280, .... The art cycles cactus, dead tree, rock
            // by i % 3.
            for (int i = 0; i < 7; i++) { var c=UiKit.Img(title,"Cactus",new Vector2(.5f,0),new Vector2(-860+i*290+(i%2)*60,360),new Vector2(110,165),new Color(.08f,.04f,.02f), Art.Get(i%3==0?"prop_cactus":i%3==1?"prop_deadtree":"prop_rock")); c.rectTransform.pivot=new Vector2(.5f,0); }
            titleWeed = UiKit.Img(title, "Weed", new Vector2(.5f, 0), new Vector2(0, 340), new Vector2(72, 72), new Color(.08f, .04f, .02f), Art.Get("fx_tumbleweed"));
            titleRider = UiKit.Img(title, "Rider", new Vector2(.5f, 0), new Vector2(330, 352), new Vector2(256, 192), new Color(.08f, .04f, .02f), Art.Get("horse_ride_0")); titleRider.rectTransform.pivot = new Vector2(.5f, 0);
            titleName = UiKit.Txt(title,"Name", "DEAD MAN'S", Art.Poster, 112, new Color(.98f,.86f,.6f), new Vector2(0,1), new Vector2(70,-36), new Vector2(1100,140), TextAnchor.MiddleLeft);
            titleName2 = UiKit.Txt(title, "Name2", "TRAIL", Art.Poster, 168, new Color(.98f, .86f, .6f), new Vector2(0, 1), new Vector2(70, -160), new Vector2(1100, 200), TextAnchor.MiddleLeft);
            // Pivot a fifth of the way in from the left edge and halfway down, moving the line so it stays where the
            // corner pivot put it, then add the outline and the drop shadow.
            foreach (var nm in new[] { titleName, titleName2 })
            {
                var rt = nm.rectTransform; var w = rt.sizeDelta;
                // With a 1100 x 140 line, moving the pivot from the top-left corner to (0.2, 0.5)
                // changes the anchored position by (220, -70), so the text does not jump.
                rt.pivot = new Vector2(0.2f, 0.5f); rt.anchoredPosition += new Vector2(w.x * 0.2f, -w.y * 0.5f);
                var o = nm.gameObject.AddComponent<Outline>(); o.effectColor = new Color(.09f, .04f, .02f); o.effectDistance = new Vector2(4, -4);
                var sd = nm.gameObject.AddComponent<Shadow>(); sd.effectColor = new Color(.09f, .04f, .02f, .7f); sd.effectDistance = new Vector2(8, -10);
            }
            // Home positions are taken after the pivot change, so they are the positions the name
            // lines actually rest at.
            titleHome1 = titleName.rectTransform.anchoredPosition; titleHome2 = titleName2.rectTransform.anchoredPosition;
            // Every child added from here on, starting with the subtitle, belongs to the menu that
            // the loop at the end collects.
            int menuStart = title.childCount;
            titleSub = UiKit.Txt(title, "Sub", "", Art.Body, 36, UiKit.Paper, new Vector2(.5f,1), new Vector2(0,-330), new Vector2(1600,50), TextAnchor.MiddleCenter);
            // Start Game has three paths. With a saved run it loads back into it and takes the
            // horse coat from the save's services. Without a save, it runs the tutorial if that is
            // not done yet, otherwise it rides to town.
            startBtn = UiKit.Btn(title, "Start Game", new Vector2(0f,0), new Vector2(70,346), new Vector2(420,84), () => {
                if (Meta.HasRun)
                {
                    ShowLoading("Back on the Trail", () => onContinue?.Invoke());
                    var saved = Meta.LoadRun();
                    if (saved != null) rideCoat = Town.Coat(saved.services);
                }
                else if (!Meta.TutorialDone) ShowTutorialLoading();
                else ShowLoading("Dusty Hollow", GameRoot.I.EnterTown);
            }, 42);
            // Continue needs two clicks. The first only arms townArmed and turns the label into a
            // warning; the second forfeits the saved run and loads the town. It does nothing when
            // there is no saved run.
            continueBtn = UiKit.Btn(title, "Continue", new Vector2(0f,0), new Vector2(70,250), new Vector2(420,84), () => {
                if (!Meta.HasRun) return;
                var lbl = continueBtn.GetComponentInChildren<Text>();
                if (!townArmed) {
                    townArmed = true; lbl.text = "Sure? Click again"; lbl.color = new Color(1f,.55f,.42f);
                    Snd.Play("UiMove", .6f, 1f, .06f, 0); return;
                }
                townArmed = false;
                ShowLoading("Dusty Hollow", () => GameRoot.I.ForfeitSavedToTown());
            }, 42);
            var setBtn = UiKit.Btn(title, "Settings", new Vector2(0f,0), new Vector2(70,174), new Vector2(134,64), () => ShowSettings(true), 22);
            var ledBtn = UiKit.Btn(title, "Ledger", new Vector2(0f, 0), new Vector2(213, 174), new Vector2(134, 64), () => ShowLedger(true), 22);
            var trlBtn = UiKit.Btn(title, "Deeds", new Vector2(0f, 0), new Vector2(356, 174), new Vector2(134, 64), () => ShowDeeds(true), 22);
            setBtn.gameObject.AddComponent<EvenLabels>().labels =
                new[] { setBtn.GetComponentInChildren<Text>(), ledBtn.GetComponentInChildren<Text>(), trlBtn.GetComponentInChildren<Text>() };
            UiKit.Btn(title, "Quit", new Vector2(0f,0), new Vector2(70,98), new Vector2(420,64), onQuit, 32);
            titleMenu.Clear();
            // Picks up the subtitle and every button made after menuStart and gives each a
            // CanvasGroup.
            for (int i = menuStart; i < title.childCount; i++)
                titleMenu.Add(title.GetChild(i).gameObject.AddComponent<CanvasGroup>());
        }
        public void ReplayOpening() => titleOpening = true;
        /// <summary>
        /// titleLong switches between the long and short opening timings, all in seconds.
        /// </summary>
        float SunRise => titleLong ? 3.2f : 1.6f;
        float RiderIn => titleLong ? 1.6f : 1.5f;
        float NameAt  => titleLong ? 2.6f : .5f;
        float MenuAt  => titleLong ? 3.2f : 0f;

        /// -------- Loading screen: a full screen the run goes through whenever it has to build something --------

        public bool Loading => loadThen != null;
        public bool Busy => loadThen != null;
        /// <summary>
        /// Shows the ride panel as a loading screen titled `place`, then calls `then` once
        /// `seconds` have passed (2 by default) when UpdateLoading runs. The tutorial story box is
        /// hidden so a plain load never shows it.
        /// </summary>
        public void ShowLoading(string place, Action then, float seconds = 2f, string sub = "")
        {
            if (loadThen != null) return;   // a build already waiting is not overwritten by a second tap
            HideAll(); ride.gameObject.SetActive(true);
            // Resets the ride screen to its desert look with empty text before the place name and
            // subtitle are written in.
            SetupRide("", "", true, "desert", -1, null);
            rideT.text = place; rideSubT.text = sub;
            loadThen = then; loadT0 = Clock.Now; loadAt = loadT0 + seconds;
            if (rideStory != null) rideStory.gameObject.SetActive(false);
            Snd.Play("UiMove", .7f, 1f, .06f, 0);
        }

        /// The tutorial's loading screen tells its story; after a moment any press skips it.
        public void ShowTutorialLoading()
        {
            // This has to be checked here as well, because ShowLoading would quietly refuse a
            // second load while this method still went on to show the story box over the first
            // one.
            if (loadThen != null) return;
            // The tutorial load waits 12 seconds unless skipped.
            ShowLoading("Learning the Ropes", GameRoot.I.StartTutorial, 12f, "A day's ride short of Dusty Hollow");
            // The story box is made on first use and kept on the ride panel for later tutorial
            // loads.
            if (rideStory == null)
            {
                var box = UiKit.Img(ride, "Story", new Vector2(.5f, 0), new Vector2(0, 36), new Vector2(1320, 170), new Color(.08f, .045f, .03f, .9f), Art.TryGet("ui_panel9"));
                box.preserveAspect = false;
                if (box.sprite != null) { box.type = Image.Type.Sliced; box.color = new Color(1f, 1f, 1f, .96f); }
                rideStory = box.rectTransform; rideStory.pivot = new Vector2(.5f, 0);
                rideStoryT = UiKit.Txt(rideStory, "T", TutorialStory, Art.Body, 32, UiKit.Paper,
                    new Vector2(.5f, .5f), Vector2.zero, new Vector2(1240, 140), TextAnchor.MiddleCenter);
            }
            rideStory.gameObject.SetActive(true);
            rideStory.SetAsLastSibling();   // drawn after the rest of the ride screen, or it sits underneath
        }

        /// <summary>
        /// Fires the waiting callback when its time is up. The tutorial story can be cut short by
        /// any press once 0.8 s have passed, which keeps the press that started the load from
        /// skipping it.
        /// </summary>
        void UpdateLoading()
        {
            if (loadThen == null) return;
            bool skip = rideStory != null && rideStory.gameObject.activeSelf
                        && Clock.Now - loadT0 > .8f && AnyPress();
            if (Clock.Now < loadAt && !skip) return;
            // loadThen is cleared before the call, so a callback that starts another ShowLoading
            // is not turned away by its guard.
            var then = loadThen; loadThen = null;
            if (rideStory != null) rideStory.gameObject.SetActive(false);
            then();
        }

        /// -------- Run over: the verdict, the rider's tale row by row, then what the rider carried --------
        void BuildEnd(Action leave, Action toTitle)
        {
            // Only the fixed parts are built here; ShowEnd rebuilds the table and icons on each
            // showing.
            end = Panel("End", new Color(0.07f, 0.035f, 0.02f, 0.95f));
            endTitle = UiKit.Txt(end, "Title", "", Art.Poster, 120, new Color(0.98f, 0.86f, 0.6f), new Vector2(.5f, 1), new Vector2(0, -60), new Vector2(1700, 150), TextAnchor.MiddleCenter);
            endStats = UiKit.Txt(end, "Verdict", "", Art.Body, 30, UiKit.Paper, new Vector2(.5f, 1), new Vector2(0, -214), new Vector2(1600, 80), TextAnchor.MiddleCenter);
            endButtons.Add((RectTransform)UiKit.Btn(end, "Back to Dusty Hollow  [R]", new Vector2(.5f, 0), new Vector2(-240, 48), new Vector2(460, 80), leave, 30).transform);
            endButtons.Add((RectTransform)UiKit.Btn(end, "Main Menu", new Vector2(.5f, 0), new Vector2(240, 48), new Vector2(460, 80), toTitle, 30).transform);
            endTip = new ItemTip(end);
        }

        /// <summary>
        /// Builds the run-over screen for the world `w`. Any previous table, icons, tip and
        /// fireworks are thrown away first, so showing it twice in a row leaves no leftovers.
        /// </summary>
        public void ShowEnd(World w, bool won, bool best)
        {
            HideAll(); ClearFireworks();
            end.gameObject.SetActive(true); end.SetAsLastSibling();
            // Update stamps the rows in from endT0 and then brings up the icons.
            endT0 = Clock.Now;
            if (endTable != null) UnityEngine.Object.Destroy(endTable.gameObject);
            if (endIcons != null) UnityEngine.Object.Destroy(endIcons.gameObject);
            endRows.Clear(); endSlots.Clear(); endTip.Hide();
            var run = w.run; var p = w.player;
            // Who did it, named as the graveyard names him, with the line that goes with him.
            string who = null, line = null;
            // Only a lost run with a named killer gets the killer's line. The name is cut at its
            // first comma for the verdict.
            if (!won && !string.IsNullOrEmpty(w.killedBy)) Killer(w.killedBy, out _, out who, out line);
            endTitle.text = won ? "TRAIL'S END" : "DEAD ON THE TRAIL";
            endStats.text = won ? "You rode the whole trail and came home." : who != null ? "Killed by " + who.Split(',')[0] + ". " + line : "Your ride ends here.";
            // The run time is truncated to whole seconds: 125.7 gives 2:05.
            int secs = (int)run.time;
            var rows = new List<(string key, string value)>
            {
                ("Rider", p.hero.name),
                ("Furthest stop", "Stop " + (run.floor + 1) + ": " + w.Biome.name),
                ("Time on the trail", secs / 60 + ":" + (secs % 60).ToString("00")),
                ("Enemies put down", run.kills.ToString()),
                ("Bosses brought in", run.bossKills.ToString()),
                ("Rooms cleared", run.roomsCleared.ToString()),
                ("Gold earned", "$" + run.goldEarned),
                ("Paper dollars for the town", "$" + GameRoot.I.lastPapers),
                ("SCORE", run.Score.ToString("N0") + (best ? "   NEW BEST" : "")),
            };
            // The table is sized to fit every row at 52 units per row.
            endTable = UiKit.Rect(end, "Table", new Vector2(.5f, 1), new Vector2(0, -290), new Vector2(1000, rows.Count * 52));
            for (int i = 0; i < rows.Count; i++)
            {
                var row = UiKit.Rect(endTable, "Row" + i, new Vector2(.5f, 1), new Vector2(0, -i * 52), new Vector2(1000, 48));
                // The SCORE row is singled out by its key and drawn in gold with the title font.
                bool score = rows[i].key == "SCORE";
                UiKit.Txt(row, "K", rows[i].key, score ? Art.Title : Art.Body, 30, score ? Gold : Muted, new Vector2(0, .5f), Vector2.zero, new Vector2(600, 48), TextAnchor.MiddleLeft);
                UiKit.Txt(row, "V", rows[i].value, Art.Title, 30, score ? Gold : UiKit.Paper, new Vector2(1, .5f), Vector2.zero, new Vector2(520, 48), TextAnchor.MiddleRight);
                // Rows start hidden so they can be stamped in one at a time.
                row.gameObject.SetActive(false);
                endRows.Add(row);
            }
            // What the rider carried, each with its tip under the pointer (UpdateEndTip).
            var carried = new List<(ItemKind kind, string id, float forge)>();
            foreach (var wi in p.weapons) carried.Add((ItemKind.Weapon, wi.def.id, wi.forge));
            if (p.utility != null) carried.Add((ItemKind.Utility, p.utility.id, 1f));
            foreach (var r in p.relics) carried.Add((ItemKind.Relic, r.id, 1f));
            endIcons = UiKit.Rect(end, "Icons", new Vector2(.5f, 0), new Vector2(0, 150), new Vector2(1400, 80));
            for (int i = 0; i < carried.Count; i++)
            {
                // Icons are centred on the row, 84 apart: three items sit at -84, 0 and 84. An
                // item with no icon art falls back to the empty-slot art.
                var ic = UiKit.Img(endIcons, "Item", new Vector2(.5f, .5f), new Vector2((i - (carried.Count - 1) * .5f) * 84, 0), new Vector2(72, 72), Color.white, Art.TryGet(Content.ItemIcon(carried[i].id)) ?? Art.TryGet("ui_slot"));
                ic.preserveAspect = true;
                endSlots.Add((ic.rectTransform, carried[i].kind, carried[i].id, carried[i].forge));
            }
            // The icon row stays hidden until the table rows have come in.
            endIcons.gameObject.SetActive(false);
            // The rebuilt table and icons were added after the buttons, so the buttons are moved
            // back to the top of the draw order.
            foreach (var b in endButtons) b.SetAsLastSibling();
            // A won trail gets its fireworks: rockets up from the bottom edge, one after another.
            if (won) for (int i = 0; i < 6; i++)
            {
                var im = UiKit.Img(root, "Rocket", new Vector2(.5f, .5f), new Vector2(0, -540), new Vector2(14, 14), Color.white, Art.TryGet("fx_disc"));
                im.enabled = false;
                sparks.Add(new Spark { im = im, pos = new Vector2(UnityEngine.Random.Range(-.7f, .7f), -1f), vel = new Vector2(UnityEngine.Random.Range(-.15f, .15f), UnityEngine.Random.Range(1.5f, 1.8f)),
                    t = -.6f - i * .5f, life = UnityEngine.Random.Range(.9f, 1.1f), rocket = true, col = new Color(1f, .9f, .7f) });
            }
        }

        /// -------- Fireworks: sparks over every screen, and rockets that burst into more --------

        /// <summary>n sparks thrown from `at`, in half-screens from the centre ((0, 1) is the middle
        /// of the top edge), at `speed` half-screens a second give or take `spread` of it, fanned
        /// over `arc` radians about straight down (a full turn throws them all round), starting
        /// `delay` seconds from now, between size0 and size1 pixels across, each living lifeMin
        /// to lifeMax seconds. One colour of the fireworks' own per burst.</summary>
        void Burst(Vector2 at, int n, float speed, float spread, float arc, float delay, int size0, int size1, float lifeMin, float lifeMax)
        {
            // One colour is picked per burst and shared by every spark in it.
            Color col = FwCols[UnityEngine.Random.Range(0, FwCols.Length)];
            for (int i = 0; i < n; i++)
            {
                // Angle measured from straight down, spread by arc. With arc = 2π the sparks can
                // go any direction.
                float a = -Mathf.PI * .5f + (UnityEngine.Random.value - .5f) * arc;
                // Speed varies by up to ±spread of itself: speed 0.6 with spread 0.35 gives 0.39
                // to 0.81.
                float v = speed * (1f + UnityEngine.Random.Range(-spread, spread));
                float sz = Mathf.Lerp(size0, size1, UnityEngine.Random.value);
                // Half-screen units become canvas units by scaling x by 960 and y by 540, half of
                // 1920 x 1080.
                var im = UiKit.Img(root, "Spark", new Vector2(.5f, .5f), new Vector2(at.x * 960, at.y * 540), new Vector2(sz, sz), col, Art.TryGet("fx_disc"));
                // A delayed spark starts hidden; its negative t counts down to when it appears.
                im.enabled = delay <= 0;
                sparks.Add(new Spark { im = im, pos = at, vel = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * v, t = -delay, life = UnityEngine.Random.Range(lifeMin, lifeMax), col = col });
            }
        }

        /// <summary>Sparks fly, fall and fade; a rocket whose fuse has burnt bursts into sparks of
        /// its own. Rockets not yet burst go with the end screen when it closes.</summary>
        void UpdateFireworks(float dt, float now)
        {
            // Backwards, so a spark removed or a burst added does not upset the walk.
            for (int i = sparks.Count - 1; i >= 0; i--)
            {
                Spark s = sparks[i];
                s.t += dt;
                // A spark is finished once its image has been destroyed. A rocket is also finished
                // once the run-over screen has closed, and then it is removed without bursting.
                bool gone = s.im == null || (s.rocket && !end.gameObject.activeSelf);
                // Still on its delay or fuse, so it neither moves nor shows.
                if (!gone && s.t < 0f) continue;
                if (!gone && s.t < s.life)
                {
                    s.im.enabled = true;
                    // Rockets coast up on their own push; sparks drop harder.
                    s.vel.y -= (s.rocket ? .5f : 1.6f) * dt;
                    s.pos += s.vel * dt;
                    s.im.rectTransform.anchoredPosition = new Vector2(s.pos.x * 960, s.pos.y * 540);
                    float k = s.t / s.life;
                    // Sparks fade with the square of their age: halfway through their life they
                    // are at 0.75 alpha. Rockets stay fully opaque.
                    s.im.color = new Color(s.col.r, s.col.g, s.col.b, s.rocket ? 1f : 1f - k * k);
                    continue;
                }
                // A rocket at the end of its life bursts into 36 sparks thrown all round. The new
                // sparks are appended past index i, so this backward walk does not move them until
                // the next frame.
                if (!gone && s.rocket) Burst(s.pos, 36, .6f, .35f, Mathf.PI * 2f, 0f, 26, 18, .9f, 1.4f);
                if (s.im != null) UnityEngine.Object.Destroy(s.im.gameObject);
                sparks.RemoveAt(i);
            }
        }

        /// <summary>
        /// Destroys every spark and rocket image and empties the list. ShowEnd calls it so
        /// fireworks from a previous run-over screen do not carry over.
        /// </summary>
        void ClearFireworks()
        {
            foreach (var s in sparks) if (s.im != null) UnityEngine.Object.Destroy(s.im.gameObject);
            sparks.Clear();
        }
    }

}
