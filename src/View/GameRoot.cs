using UnityEngine;
using UnityEngine.InputSystem;
using Rogue.Sim;

namespace Rogue.View
{
    public class GameRoot : MonoBehaviour
    {
        /// <summary>
        /// The most recent Awake wins the static instance.
        /// </summary>
        public static GameRoot I;
        public enum State { Title, Play, Pause, Reward, Ride, End }

        [System.NonSerialized]
        public World world;
        [System.NonSerialized]
        public Hud hud;

        public State state { get; private set; }

        WorldView view;
        Screens screens;
        Camera cam;
        Bot bot;
        float acc, hitStop, slowT, slowScale = 1, trauma;
        float endT = -1, bossCardT;
        float rideT;
        float focusT, focusDur = 2.2f;
        Vector3 camPos;
        Vector3 camVel;
        float camSmooth = 1;
        Vector2 camKick, focus;
        System.Collections.Generic.List<BiomeDef> trails;
        BiomeDef nextBiome;

        public bool god, autoplay, oneShot;
        [System.NonSerialized]
        public float autoSpeed = 1f;
        float ambFxT = 6;
        public System.Func<InputState> testInput;
        public System.Action<Camera> filmCam;

        // Accumulated fire-frame inputs (so a click between FixedUpdates isn't lost)
        bool qFirePressed, qDodge, qReload, qDyn, qUtil, qInteract, qNext, qPrev;
        int qSlot;

        bool huntMusic;
        World shopFightIn;
        float shopCalmT;
        TouchPad pad;
        bool qSnap;
        Vector2 padAim;
        public int lastPapers;
        [System.NonSerialized]
        public TalkBox talk;
        [System.NonSerialized]
        public HeroUnlockBox heroBox;
        [System.NonSerialized]
        public DevPanel devPanel;
        UnityEngine.UI.Text devLabel;
        string pendingTown;
        Vector2 padAimAt;
        float unlockWait;
        float endShownAt;
        bool endLeaving;
        readonly System.Collections.Generic.List<(string item, int kind)> unlockQ = new System.Collections.Generic.List<(string, int)>();
        /// <summary>
        /// True while the town or hero-select menu covers the game.
        /// </summary>
        public bool MenuOver => screens != null && (screens.TownOpen || screens.HeroSelectOpen);

        /// <summary>
        /// The game's start: with no scene object carrying GameRoot, one is made once the first scene is loaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (FindAnyObjectByType<GameRoot>() == null) new GameObject("GameRoot", typeof(GameRoot));
        }

        void Awake()
        {
            I = this;
            // Invariant number separators for everything the game writes by
            // hand (savegame decimals, map JSON). Unity's XML/JSON parsers
            // read with the current culture, so a decimal comma would make a
            // continuing save lose its floats in comma-decimal locales.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            Application.targetFrameRate = 120;
            Application.runInBackground = true;
            // SRP batcher's per-renderer UnityPerDraw buffer corrupts under
            // editor/Game-view juggling ("Cannot set global property
            // UnityPerDraw larger than the property size"). Dynamic batching
            // (this project's default) just works, so keep it turned off.
            UnityEngine.Rendering.GraphicsSettings.useScriptableRenderPipelineBatching = false;

            cam = Camera.main;
            if (!cam) { var go = new GameObject("Main Camera"); go.tag = "MainCamera"; cam = go.AddComponent<Camera>(); }
            cam.orthographic = true;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.09f, 0.05f, 0.03f);
            cam.transform.position = new Vector3(0, 0, -10);
            cam.nearClipPlane = 0.1f;
            cam.farClipPlane = 100f;
            cam.allowHDR = true;
            PostFx.Setup(cam);

            Settings.Load();
            Meta.Load();
            Art.ApplySkins();
            // Purchasable utilities may carry their own inventory art.
            foreach (var ud in Content.Utilities)
            {
                if (Art.TryGet("ut_" + ud.id) != null) ud.sprite = "ut_" + ud.id;
            }
            // An EventSystem is created only if none exists, and it survives scene loads.
            if (Object.FindAnyObjectByType<UnityEngine.EventSystems.EventSystem>() == null)
            {
                // The new input module only — the old StandaloneInputModule reads the
                // legacy Input.mousePosition, which throws once the project switches
                // active input handling to the new Input System only.
                var es = new GameObject("EventSystem", typeof(UnityEngine.EventSystems.EventSystem),
                    typeof(UnityEngine.InputSystem.UI.InputSystemUIInputModule));
                DontDestroyOnLoad(es);
            }

            view = new GameObject("WorldView").AddComponent<WorldView>();
            hud = new Hud();
            talk = new TalkBox();
            heroBox = new HeroUnlockBox();
            devPanel = new DevPanel(this);
            var devCanvas = UiKit.Canvas("DevMode", 60);
            devLabel = UiKit.Txt(devCanvas.transform, "Dev", "DEVELOPER MODE", Art.Title, 22,
                new Color(1, 0.45f, 0.3f, 0.9f), new Vector2(1, 0), new Vector2(-UiKit.Edge, UiKit.Edge),
                new Vector2(420, 30), TextAnchor.LowerRight);
            devLabel.raycastTarget = false;
            if (TouchPad.On)
            {
                pad = new TouchPad();
                // Mobile webviews default to a silly frame rate; ask for what the
                // display can actually do so the world animates smoothly.
                Application.targetFrameRate = Mathf.Clamp(
                    Mathf.RoundToInt((float)Screen.currentResolution.refreshRateRatio.value), 60, 120);
                Screen.sleepTimeout = SleepTimeout.NeverSleep;
            }
            screens = new Screens(n => NewRun(n), Resume, ToTitle, Quit);
            screens.onContinue = ContinueRun;
            screens.onForfeit = Forfeit;
            hud.Show(false);
            screens.ShowSplash(ToTitle);
        }

        public void NewRun(ulong? seed) => NewRun(seed, null);
        public void NewRun(ulong? seed, HeroDef hero) => NewRun(seed, hero, null);
        public void NewRun(ulong? seed, HeroDef hero, int[] loadout)
        {
            // The time-based seed is masked to 32 bits, so it always fits the lower half of the
            // ulong.
            ulong s = seed ?? ((ulong)(System.DateTime.Now.Ticks ^ Random.Range(0, int.MaxValue)) & 0xFFFFFFFF);
            if (hero == null) hero = Content.Hero(PlayerPrefs.GetString("hero", "poncho"));
            // A locked hero, whether saved or passed in, falls back to the default rider.
            if (Content.HeroLocked(hero)) hero = Content.Hero("poncho");
            if (loadout == null) loadout = Meta.Loadout(hero);
            // First frame in built: the starter is already on patrol, so the first
            // run drops straight into it instead of detouring through the hideout.
            bool starter = !Meta.TutorialDone;
            world = new World(s, hero, Meta.Difficulty, null, loadout, starter){ god = god, oneShot = oneShot };
            Town.LastPlace = null; // a fresh run starts outside the hideout door
            Meta.RideStarted(world);
            StartWorld(s);
        }
        public void StartTutorial() => NewRun(null);
        public void EnterTown()
        {
            if (!Meta.TutorialDone) { StartTutorial(); return; }
            var hero = Content.Hero(PlayerPrefs.GetString("hero", "poncho"));
            if (Content.HeroLocked(hero)) hero = Content.Hero("poncho");
            world = new World(1, hero, Meta.Difficulty, null, Meta.Loadout(hero), false, town: true){ god = true };
            StartWorld(1);
            // When the wagon is still arriving, the spawn stays at the world's own start point.
            if (world.Arriving) return;
            // Coming back aboard, spawn where you stepped out rather than on the porch.
            if (Town.LastPlace.HasValue && world.map.RoomAt(Town.LastPlace.Value) >= 0)
            {
                world.player.pos = world.player.safePos = world.ClosestFree(Town.LastPlace.Value);
                // The camera snaps straight to the new spot instead of easing across the town. The
                // offset of 0.5 up and z -10 matches the other camera resets.
                camPos = (Vector3)world.player.pos + new Vector3(0, 0.5f, -10);
            }
        }
        // Remember where the settler is, so the next wagon lands wherever you left off.
        void KeepTownPlace()
        {
            // Nothing is remembered outside the town or from the title, since the world there is
            // not the hideout.
            if (world == null || !world.run.town || state == State.Title) return;
            var hide = Town.LotOf("sheriff").inside;
            // Still waiting at the door (the wagon hasn't arrived) — nothing changed,
            // so leave the door as the remembered place rather than boarding up the middle.
            if (world.Arriving) Town.LastPlace = null;
            // While you are riding the wagon you have left the world entirely — there
            // is no room to stand in — so taking the next one falls back to the door.
            else Town.LastPlace = world.Escorting ? new Vector2(hide.xMin + 5, hide.yMax - 5.1f) : world.player.pos;
            Meta.Save();
        }
        void OnApplicationQuit() => KeepTownPlace();
        public void DoorWarp()
        {
            // The wagon itself is the loading screen now — no dark iris, no banner.
            camPos = (Vector3)world.player.pos + new Vector3(0, 0.5f, -10);
            screens.Iris(5f, 0.4f, new Vector2(0.5f, 0.5f), 0f);
        }
        // Pushing a town door open: the settler bolts for the next trail and rides it.
        public void OpenTrail()
        {
            if (talk.Open || screens.HeroSelectOpen) return;
            screens.ShowHeroSelect(null);
        }
        // Swapping riders in the hideout rebuilds the town around the new pick,
        // keeping the spot you were standing on.
        public void SwitchTownHero(HeroDef hero, int[] loadout)
        {
            Vector2 at = world != null ? world.player.pos : Vector2.zero;
            world = new World(1, hero, Meta.Difficulty, null, loadout, false, town: true){ god = true };
            StartWorld(1, quiet: true);
            // A position of exactly zero is treated as "no previous world", and the new world's
            // spawn is kept.
            if (at != Vector2.zero)
            {
                world.player.pos = at;
                camPos = (Vector3)at + new Vector3(0, 0.5f, -10);
            }
            hud.Toast(hero.name.ToUpperInvariant() + " RIDES OUT NEXT", new Color(1f, 0.86f, 0.5f));
        }
        public void ContinueRun()
        {
            var sv = Meta.LoadRun();
            if (sv == null) return;
            world = World.Load(sv);
            world.god = god; world.oneShot = oneShot;
            StartWorld(world.run.seed);
        }
        public void SaveRun()
        {
            bool ok = Meta.SaveRun(world.floorSave);
            hud.Toast(ok ? "RUN SAVED" : "Could not save", ok ? new Color(0.7f, 1f, 0.6f) : new Color(1f, 0.5f, 0.4f));
            hud.Small(ok ? "Continue from the title screen. It starts again from this camp." : "");
            if (ok) Snd.Play("UiConfirm", 0.9f, 1f, 0.06f);
        }
        void StartWorld(ulong s, bool quiet = false)
        {
            bot = new Bot(world, s);
            view.Bind(world, this);
            hud.Bind(world);
            hud.Show(true);
            screens.HideAll();
            camPos = (Vector3)world.player.pos + new Vector3(0, 0.5f, -10);
            // Every per-run timer and flag is reset, and an E press still queued is dropped, so
            // effects from the last world cannot carry into this one.
            acc = 0; hitStop = 0; slowT = 0; endT = -1; bossCardT = 0; focusT = 0; trauma = 0; huntMusic = false; qInteract = false;
            state = State.Play;
            PostFx.SetBiome(world.Biome.biome, true, world.run.town);
            screens.Iris(5f, 1f, new Vector2(0.5f, 0.5f), 0f);
            // Quiet starts skip the cue sound and banner and only restart the audio.
            if (quiet) { BiomeAudio(0.6f); return; }
            Snd.Play("Cue", 0.75f, 1f, 0.06f, 0);
            BiomeAudio();
            if (world.run.town) hud.Banner("Dusty Hollow", "", new Color(1f, 0.88f, 0.6f));
            else hud.Banner(world.Biome.name, "", new Color(1f, 0.88f, 0.6f));
        }
        // Biome bed + ambience, each falling back rural when a biome has no track.
        public void BiomeAudio(float fade = 0.6f)
        {
            string look = world.Biome.Look;
            string bed = world.run.town ? "Mus_hollow" : world.Final ? "Mus_outskirts" : null;
            // The special bed is used only if its clip actually exists. Otherwise the biome's own
            // music and fight layer play.
            if (bed != null && Resources.Load<AudioClip>("Music/" + bed) != null)
            {
                Snd.Music(bed, fade);
                Snd.MusicLayer(null);
            }
            else
            {
                Snd.Music("Mus_" + look, fade);
                Snd.MusicLayer("Mus_" + look + "_fight");
            }
            Snd.Ambience("Amb_" + look);
        }
        // Combat stem follows the room lock; the same fight track carries the
        // posse/hunter chase beats instead of a tumbleweed stinger.
        void UpdateAudio(float udt)
        {
            if (world == null) return;
            var room = world.Room;
            // Boss rooms are excluded, because boss music is set by BossMusic.
            bool fighting = state == State.Play && room != null && room.locked && world.boss == null;
            Snd.Fight(fighting ? 1 : 0);
            if (state != State.Play) return;
            // Shop brawl: the thing above your head hunting you up an empty
            // street plays like a fight, and the calm returns once it is down.
            if (world.miniBoss != null && !ReferenceEquals(shopFightIn, world) && world.boss == null)
            {
                shopFightIn = world; shopCalmT = 0; Snd.MusicLayer(null);
                Snd.MusicNow(Resources.Load<AudioClip>("Music/Mus_shopfight") != null
                    ? "Mus_shopfight" : "Mus_hunters");
            }
            else if (world.miniBoss == null && ReferenceEquals(shopFightIn, world) && shopCalmT <= 0f)
            { shopCalmT = 1.6f; Snd.MusicNow(null); }
            else if (shopFightIn != null && !ReferenceEquals(shopFightIn, world)) { shopFightIn = null; shopCalmT = 0; }
            if (shopCalmT > 0f && ReferenceEquals(shopFightIn, world))
            { shopCalmT -= udt; if (shopCalmT <= 0f) { shopFightIn = null; if (world.boss == null) BiomeAudio(0.1f); } }
            // While the shop fight owns the music, the hunter and biome switching below is
            // skipped.
            if (ReferenceEquals(shopFightIn, world)) return;
            bool hunting = room != null && room.locked && world.boss == null && room.hunters;
            // Music changes only on a change of hunting state, not on every frame.
            if (hunting != huntMusic)
            {
                huntMusic = hunting;
                if (hunting) { Snd.MusicLayer(null); Snd.Music("Mus_hunters", 0.6f); }
                else if (world.boss == null) BiomeAudio(0.6f);
            }
            // Rare per-biome ambience one-shot (wind chimes, a distant howl...).
            ambFxT -= udt;
            if (ambFxT <= 0f)
            {
                // The next ambience one-shot comes 7–16 s later. Its timer keeps counting during
                // fights, but the sound is skipped then.
                ambFxT = Random.Range(7f, 16f);
                string fx = "AmbFx_" + world.Biome.Look;
                if (!fighting && Snd.Has(fx)) Snd.Play(fx, Random.Range(0.5f, 0.85f), 1f, 0.08f, 0);
            }
        }
        void Forfeit()
        {
            if (world != null && world.run.town) return; // nothing to give up in the hideout
            bool wasTutorial = world != null && world.run.tutorial;
            // Walking away from a dangerous run banks what it earned — honest, not free, but never a total loss.
            if (world != null && !wasTutorial) { world.CheckDeeds(); Content.BankRun(world.run, world.player.hero); Meta.LogRun(world, "Forfeited"); Meta.SettleRun(world, false); }
            Meta.ClearRun();
            Meta.Save();
            state = State.Title;
            hud.Show(false);
            if (wasTutorial) screens.ShowTutorialLoading();
            else screens.ShowLoading("Dusty Hollow", EnterTown, 2f);
        }

        // Giving up a saved ride still banks what it earned, then heads to town —
        // no "are you sure" dialog.
        public void ForfeitSavedToTown()
        {
            var sv = Meta.LoadRun();
            if (sv != null)
            {
                var w = World.Load(sv);
                // Banks the saved run exactly like a live forfeit, but works on a world loaded
                // only for this purpose.
                w.CheckDeeds(); Content.BankRun(w.run, w.player.hero);
                Meta.LogRun(w, "Forfeited"); Meta.SettleRun(w, false);
            }
            Meta.ClearRun(); Meta.Save();
            EnterTown();
        }
        // The save files were erased from under us: drop the world in memory
        // and go back to the title.
        public void SaveWiped()
        {
            // The world is dropped before ToTitle, so KeepTownPlace returns early and cannot write
            // a place from the wiped save.
            state = State.Title; world = null; trails = null;
            ToTitle();
        }

        void Resume()
        {
            if (state == State.Pause) { state = State.Play; screens.ShowPause(false, null); }
        }
        void ToTitle()
        {
            // Must run before state becomes Title, because KeepTownPlace returns early once the
            // state is Title.
            KeepTownPlace();
            state = State.Title;
            hud.Show(false);
            PostFx.Neutral();
            Snd.Music("Mus_title");
            Snd.Ambience(null);
            screens.ShowTitle();
            screens.Iris(5f, 0.8f, new Vector2(0.5f, 0.5f), 0f);
        }
        void Quit()
        {
            Application.Quit();
        }

        /// <summary>
        /// Shakes never add up and never weaken an ongoing one: the larger value wins, capped at 1
        /// and scaled by the shake setting.
        /// </summary>
        public void Shake(float t) { trauma = Mathf.Min(1f, Mathf.Max(trauma, t * Settings.shake)); }
        /// <summary>
        /// Overlapping hit-stops keep the longest remaining one and do not stack.
        /// </summary>
        public void HitStop(float t) { hitStop = Mathf.Max(hitStop, t); }
        /// <summary>
        /// Duration keeps the longest request, but the scale is whatever the latest caller passed.
        /// </summary>
        public void SlowMo(float duration, float scale) { slowT = Mathf.Max(slowT, duration); slowScale = scale; }
        public void Kick(Vector2 v) { camKick += v; }
        public void Focus(Vector2 at, float seconds)
        {
            focus = at;
            // The 0.8 s floor leaves room for both the 0.3 s ramp-in and the 0.4 s ramp-out of the
            // focus weight.
            focusT = focusDur = Mathf.Max(0.8f, seconds);
        }
        public void BossIntro(string name, int reward, Vector2 at)
        {
            var def = world != null && world.boss != null ? world.boss.def : null;
            screens.ShowBossCard(true, name, $"WANTED — DEAD OR ALIVE — ${reward:N0} REWARD",
                def != null ? Content.BossLine(def.id) : null, def);
            bossCardT = 2.6f;
            focus = at; focusT = focusDur = 2.5f;
            Snd.Play(Snd.Has("Boss_intro") ? "Boss_intro" : "Cue", 1f, 1f, 0f, 0);
            BossMusic();
        }
        string WonLine => world != null && world.Final
            ? "And so our riders rode off into the sunset..."
            : "Five bounties paid. The frontier is a little quieter tonight.";
        // Street duels wear their own tune; long-haul outlaws the main boss
        // bed. Falls back so a missing track never leaves the title over it.
        public void BossMusic()
        {
            string track = world != null && world.boss != null ? "Mus_boss_" + world.boss.def.brain : null;
            Snd.MusicLayer(null);
            Snd.Music(track != null && Resources.Load<AudioClip>("Music/" + track) != null ? track : "Mus_boss", 0.6f);
        }

        // Muster / last-stand cue: the real bugle, once, over the posse bed;
        // leaving the group falls back to whatever the stage runs.
        public void PosseRide(bool on)
        {
            if (!on) { BossMusic(); return; }
            Snd.MusicLayer(null);
            if (Resources.Load<AudioClip>("Music/Mus_posse") != null) Snd.Music("Mus_posse", 0.3f);
            Snd.Play(Snd.Has("Bugle") ? "Bugle" : "Cue", 0.8f, 1f, 0f, 0);
        }

        void Update()
        {
            // Keep the SRP batcher off. Toggling stats otherwise flips a pipeline
            // static flag, and the management "stop asset" then destroys the
            // view's renderers while adding none — entity views go blank until a
            // restart. (The console exception is this Unity build's runtime; the
            // game runs.)
            if (UnityEngine.Rendering.GraphicsSettings.useScriptableRenderPipelineBatching)
                UnityEngine.Rendering.GraphicsSettings.useScriptableRenderPipelineBatching = false;
            var kb = Keyboard.current;
            var ms = Mouse.current;
            var gp = Gamepad.current;
            float dtRaw = Clock.Delta; // figure-loop time — see Clock
            // The cursor is shown whenever anything other than plain play has the screen.
            Cursor.visible = state != State.Play || talk.Open || heroBox.Open || devPanel.Open || screens.TownOpen || screens.HeroSelectOpen || screens.LedgerOpen || screens.DeedsOpen;
            if (pad != null)
            {
                // On touch builds the mouse is ignored for the whole frame, including the camera
                // and HUD below.
                ms = null; // one pointer on pad builds: stray editor mice are ignored
                pad.Update(state == State.Play && !talk.Open && !heroBox.Open);
                if (pad.mapToggle) { pad.mapToggle = false; if (state == State.Play) hud.mapHold = !hud.mapHold; }
            }
            ShowUnlocks(dtRaw);
            if (heroBox.Open && state != State.Play) heroBox.Update();
            if (devLabel != null)
            {
                devLabel.enabled = Content.DevMode;
                // F12 can close the developer panel; the cheats it enabled must not
                // outlive it (a test double was filed as a kill because of a stale one).
                if (!Content.DevMode && (god || oneShot || autoplay) && (world == null || !world.run.town))
                    god = oneShot = autoplay = false;
                devLabel.rectTransform.anchoredPosition = screens.HeroSelectOpen ? new Vector2(-UiKit.Edge, 142)
                    : (state == State.Play || state == State.Pause) ? new Vector2(-UiKit.Edge - 340, UiKit.Edge)
                    : new Vector2(-UiKit.Edge, UiKit.Edge);
            }

            switch (state)
            {
                case State.Title:
                    break;
                case State.Pause:
                    // Escape resumes only when no sub-menu of the pause screen is open.
                    if (!screens.SubMenuOpen && (Pressed(kb?.escapeKey) || Pressed(gp?.startButton))) Resume();
                    break;
                case State.Reward:
                    for (int n = 0; n < 3; n++)
                        if (kb != null && (kb[(Key)(41 + n)].wasPressedThisFrame || kb[(Key)(85 + n)].wasPressedThisFrame) && trails != null) { PickRoute(n); break; }
                    // Autoplay picks a random route. The state check stops a second pick in the
                    // same frame after a key has already picked.
                    if (autoplay && state == State.Reward && trails != null) PickRoute(Random.Range(0, trails.Count));
                    break;
                case State.Ride:
                    rideT -= dtRaw;
                    // The ride card ends on its timer or on any skip press.
                    if (rideT <= 0 || Pressed(kb?.spaceKey) || Pressed(kb?.enterKey) || Pressed(gp?.buttonSouth) || (pad != null && TouchPad.tapped))
                        FinishRide();
                    break;
                case State.End:
                    // This waits for the unlock queue to drain before heading to town (see
                    // LeaveEnd).
                    if (endLeaving)
                    {
                        // Actually leave only once the Thanks For Playing card is
                        // closed AND any unlocks queued behind it (a title or item
                        // earned on the way out) are looked at, not skipped past.
                        if (!heroBox.Open && unlockQ.Count == 0) { endLeaving = false; EnterTown(); }
                    }
                    else if (!(heroBox.Open))
                    {
                        // Autoplay restarts a fresh run 3 s after the end screen appears.
                        if (autoplay && Clock.Now > endShownAt + 3f) NewRun(null);
                        else if (!screens.ThanksOpen || screens.ThanksReady)
                            if (Pressed(kb?.rKey) || Pressed(gp?.buttonSouth) ||
                                (screens.ThanksReady && (Pressed(kb?.eKey) || Pressed(kb?.enterKey) || Pressed(kb?.spaceKey)))) LeaveEnd();
                    }
                    break;
                case State.Play:
                    // An open unlock box takes all input, and the simulation does not tick under
                    // it.
                    if (heroBox.Open) { heroBox.Update(); break; }
                    if (screens.TownOpen || screens.HeroSelectOpen || screens.LedgerOpen || screens.DeedsOpen)
                    {
                        // Escape closes the town menu only when it is the topmost panel. Hero
                        // select can be closed by Escape only inside the town.
                        if (Pressed(kb?.escapeKey) && screens.TownOpen && !screens.HeroSelectOpen && !screens.LedgerOpen && !screens.DeedsOpen) screens.ShowTown(null);
                        else if (Pressed(kb?.escapeKey) && screens.HeroSelectOpen && world != null && world.run.town) screens.CloseHeroSelect();
                        break;
                    }
                    bool tabHeld = (kb?.tabKey.isPressed == true) || hud.mapHold;
                    talk.Hide(tabHeld); // stepping back shrinks the bubble into its tail first
                    talk.Tick();
                    if (talk.Open)
                    {
                        // Any key/tap closes the dialogue early. Holding the map open
                        // keeps it shut — the player is working the map, not reading.
                        if (!tabHeld && talk.Update() && pendingTown != null) { screens.ShowTown(pendingTown); pendingTown = null; }
                    }
                    else if (devPanel.Open)
                    {
                        // If dev mode is turned off while the panel is open, the panel closes on
                        // the next frame.
                        if (!Content.DevMode) devPanel.Close(); else devPanel.Update(kb);
                    }
                    else
                    {
                        if (Content.DevMode && Pressed(kb?.f10Key))
                        {
                            // The panel covers the board — keep a hand-opened map away from it.
                            hud.mapHold = false;
                            devPanel.Show(world);
                        }
                        else if (Pressed(kb?.escapeKey) || Pressed(gp?.startButton) || (pad != null && pad.pause))
                        {
                            // The touch overlay is hidden and its pause flag cleared, so the pause
                            // does not fire again on resume.
                            if (pad != null) { pad.pause = false; pad.Show(false); }
                            hud.mapHold = false;
                            state = State.Pause;
                            screens.ShowPause(true, world);
                        }
                        else
                        {
                            PlayTick(dtRaw, kb, ms, gp);
                        }
                    }
                    break;
            }

            // Presentation time follows slow motion and stops during hit-stop, while the camera
            // below keeps wall-clock time.
            float dt = dtRaw * (slowT > 0 ? slowScale : 1f) * (hitStop > 0 ? 0 : 1);
            // Paused views get zero time, so animations freeze but still sync.
            if (world != null) view.Sync(state == State.Pause ? 0f : dt);
            UpdateCamera(dtRaw, ms); // pinned to wall clock: hit-stop must not hold the lens still

            if (world != null && hud != null)
            {
                // With no mouse, the HUD pointer sits at the screen centre unless the pad
                // overrides it.
                Vector2 pp = ms != null ? ms.position.ReadValue() : new Vector2(Screen.width / 2f, Screen.height / 2f);
                if (pad != null)
                {
                    // The cursor caret is what the pad aims with — draw it there.
                    if (hud.MapOpen) pp = TouchPad.pointer; // map fingers are screen-space, not reticles
                    else if (Settings.aimMode == 2) pp = pad.cursor;
                    else
                    {
                        // same line the aim held last frame, and in rest mode the
                        // sample the heading is blended back toward
                        var fromCam = padAimAt != Vector2.zero ? padAimAt : world.player.pos + Vector2.up * 0.5f + pad.aimDir * 4f;
                        pp = cam.WorldToScreenPoint(fromCam);
                    }
                }
                hud.paused = state == State.Pause;
                hud.Update(cam, pp, god, autoplay, oneShot);
            }

            if (bossCardT > 0)
            {
                bossCardT -= dtRaw;
                if (world != null && world.introWait)
                {
                    // While the intro is waiting, the card and focus are held at no less than 0.4
                    // s and 0.45 s, so neither expires until the wait ends.
                    bossCardT = Mathf.Max(bossCardT, 0.4f);
                    focusT = Mathf.Max(focusT, 0.45f);
                    // Hold for a key once the card has read itself in; don't sit
                    // frozen forever if autoplay or a scripted run never presses.
                    bool reading = bossCardT < 2.6f - 1.0f;
                    // With no one to press (autoplay, scripted input, or a boss that is missing or
                    // dead), the wait ends by itself once the card has been read.
                    bool waiting = !autoplay && testInput == null && world.boss != null && !world.boss.dead;
                    bool key = !waiting
                        || (state == State.Play && (Pressed(ms?.leftButton) || Pressed(kb?.eKey) ||
                            Pressed(kb?.spaceKey) || Pressed(kb?.enterKey) || Pressed(gp?.buttonSouth) ||
                            (pad != null && TouchPad.tapped)));
                    if (reading && key) world.introWait = false;
                }
                // This runs whether or not the intro is waiting, so the card closes once its timer
                // runs out.
                if (bossCardT <= 0) screens.ShowBossCard(false, null, null, null, null);
            }

            screens.Update(dtRaw);
            UpdateAudio(dtRaw);
            Snd.Update(dtRaw);
            PostFx.Update(dtRaw, state == State.Play && world != null && world.player.hp <= 2 && !world.playerDead);
        }

        public TouchPad Pad => pad;

        // The settler walks into whatever he last stepped up to — a door, a
        // board, or himself.
        public void OpenTown(string id)
        {
            if (talk.Open) { pendingTown = id; return; }
            screens.ShowTown(id);
        }

        // A character almost walked out with; arrives only after he is safely
        // back and waiting in the hideout, so the fanfare is never the ride itself.
        public void HeroUnlocked(string id)
        {
            var h = Content.Hero(id);
            if (h != null) heroBox.Show(h);
        }
        // Items/deeds/titles earned on the day; shown one at a time after the
        // day's return, behind the same Hero Unlocked box as the roster.
        // Shooting a whole wing at once no longer racks up five cards thirty
        // seconds later in town: every prompt is read before it is logged (see
        // ShowUnlocks), and one that repeats an earlier one is already gone.
        public void QueueUnlock(string id, int kind)
        {
            // Hero unlocks are kind 4. Every other kind marks the item as new on the home map even
            // under autoplay.
            if (kind != 4)
            {
                // The home map's "new since last visit" marks: something you
                // could not reach before now exists.
                Meta.MarkFresh("item:" + id);
                if (kind == 3)
                {
                    // For kind 3, the finished deed that granted the reward is also marked new.
                    var dd = Content.Deeds.Find(d => d.reward == id && Content.DeedsDone.Contains(d.id));
                    if (dd != null) Meta.MarkFresh("deed:" + dd.id);
                }
            }
            if (autoplay) return;
            // An identical id and kind pair already waiting is dropped, so repeats show only once.
            foreach (var q in unlockQ) if (q.item == id && q.kind == kind) return;
            unlockQ.Add((id, kind));
            if (state == State.Play) hud.Unlocked(id, kind);     // earned in play: its card drops in on the HUD at once
        }
        void ShowUnlocks(float udt)
        {
            // The delay restarts whenever there is nothing to show or a box is already open.
            if (unlockQ.Count == 0 || heroBox.Open) { unlockWait = 0; return; }
            bool endCard = state == State.End && endLeaving;
            bool townFree = state == State.Play && world != null && world.run.town && !talk.Open
                && !devPanel.Open && !screens.TownOpen && !screens.HeroSelectOpen && !screens.LedgerOpen && !screens.DeedsOpen && !screens.Busy;
            // Unlocks appear only on the way out of the end card, or in the town with no other
            // panel or transition up.
            if (!endCard && !townFree) { unlockWait = 0; return; }
            // Leaving held back only a beat — the Thanks card had already launched
            // attract fireworks behind the screen, and the unlock box is opaque, so
            // there was nowhere for the display to go for 12 seconds.
            unlockWait += udt;
            // First box after 0.15 s on the end card or 0.5 s in town.
            if (unlockWait < (endCard ? 0.15f : 0.5f)) return;
            // Starting the wait at 0.4 spaces later boxes: the next town box follows 0.1 s after
            // the last closes, and on the end card it comes on the next frame.
            unlockWait = 0.4f;
            // Bursts (crate/safe loot and the like) queue together and land as one
            // reveal carousel instead of one modal box each.
            var items = unlockQ.FindAll(u => u.kind != 4);
            if (items.Count > 0)
            {
                unlockQ.RemoveAll(u => u.kind != 4);
                heroBox.ShowItems(items);
                return;
            }
            var u0 = unlockQ[0]; var id = u0.item;
            unlockQ.RemoveAt(0);
            HeroUnlocked(id);
        }

        // Long story beats (the cliperway ride) play as a floating narration,
        // no speaker portrait or name tag — just the narrator's line over the scene.
        public void Narrate(string text)
        {
            if (string.IsNullOrEmpty(text)) { talk.EndNarration(); return; }
            talk.Narrate(text);
        }

        public void OpenTalk(string text, Vector2 at) { talk.Show(text, at + Vector2.up * 0.8f); }

        static bool Pressed(UnityEngine.InputSystem.Controls.ButtonControl b) => b != null && b.wasPressedThisFrame;
        static bool Held(UnityEngine.InputSystem.Controls.ButtonControl b) => b != null && b.isPressed;

        // "Enter the world" on the closing card. Town means the hideout, and a
        // pending unlock must be read through rather than skipped.
        public void LeaveEnd()
        {
            // Called outside the end screen, this simply goes to town.
            if (state != State.End) { EnterTown(); return; }
            if (endLeaving) return;                     // already on its way out
            // With nothing waiting, town is entered at once. Otherwise the End case in Update
            // enters it after the queue empties.
            if (unlockQ.Count == 0 && !heroBox.Open) { EnterTown(); return; }
            endLeaving = true;                          // box first; town when it closes
            unlockWait = 0f;                            // let the box appear promptly
        }

        void PlayTick(float udt, Keyboard kb, Mouse ms, Gamepad gp)
        {
            // Accumulate one-frame inputs so they survive a slow/fast tick boundary
            qFirePressed |= Pressed(ms?.leftButton) || Pressed(gp?.rightTrigger);
            qDodge |= Pressed(ms?.rightButton) || Pressed(gp?.leftTrigger) || Pressed(gp?.buttonEast);
            qReload |= Pressed(kb?.rKey) || Pressed(gp?.buttonWest);
            qDyn |= Pressed(kb?.qKey) || Pressed(gp?.rightShoulder);
            qUtil |= Pressed(kb?.spaceKey) || Pressed(gp?.leftShoulder);
            qInteract |= Pressed(kb?.eKey) || Pressed(gp?.buttonNorth);
            // Scroll down selects the next weapon and scroll up the previous one. Either can be
            // queued until the next tick.
            if (ms != null) { if (ms.scroll.ReadValue().y < 0) qNext = true; if (ms.scroll.ReadValue().y > 0) qPrev = true; }
            qNext |= Pressed(gp?.dpad.right);
            qPrev |= Pressed(gp?.dpad.left);
            // Slot keys queue 1–9, and 0 means no slot request. When several are pressed, the
            // highest one this frame wins.
            if (kb != null) for (int n = 0; n < 9; n++) if (kb[(Key)(41 + n)].wasPressedThisFrame) qSlot = n + 1;
            if (pad != null)
            {
                qFirePressed |= pad.firePressed;
                qDodge |= pad.dodge; qReload |= pad.reload;
                qDyn |= pad.dynamite; qUtil |= pad.utility; qInteract |= pad.interact;
                qNext |= pad.next;
                qSnap |= pad.snapShot;
                // Pad presses are copied into the queue before Consume clears them on the pad.
                pad.Consume();
            }

            float sim = udt;
            // Hit-stop counts down in real time even though it freezes the simulation.
            if (hitStop > 0) { hitStop -= udt; sim = 0; }
            // An open map freezes the simulation but not the queued input.
            if (hud.MapOpen) sim = 0; // the countryside holds still behind the map
            float ts = 1f;
            if (slowT > 0) { slowT -= udt; ts = slowScale; }
            // Once the death countdown has started, the simulation crawls at no more than 30 %
            // speed.
            if (endT >= 0) ts = Mathf.Min(ts, 0.3f); // crawl into the moment before the iris
            // Real time enters the accumulator capped at 0.1 s a frame (scaled by autoSpeed under
            // autoplay), so a long hitch runs at most 6 ticks of 1/60 s instead of a burst.
            // Example: a 0.25 s stall at autoSpeed 1 adds 0.1, which is 6 ticks.
            acc += Mathf.Min(sim * ts * (autoplay ? autoSpeed : 1f), 0.1f * (autoplay ? autoSpeed : 1f));
            // Fixed 60 Hz simulation: each pass spends exactly 1/60 s of accumulated time, and any
            // remainder carries into the next frame.
            while (acc >= 1f / 60f)
            {
                acc -= 1f / 60f;
                // Input source, in priority order: the scripted test hook, then the bot under
                // autoplay, then live devices.
                InputState inp = testInput != null ? testInput() : (autoplay ? bot.Think() : BuildInput(kb, ms, gp));
                // Cheat flags are copied in every tick, so toggling them in the dev panel takes
                // effect on the next tick.
                world.god = god;
                world.oneShot = oneShot;
                world.Tick(inp);
                foreach (var e in world.events) view.Handle(e);
                world.events.Clear();
                // When a dialogue, unlock box or town menu opens mid-loop, the leftover time is
                // dropped and the loop stops before the queued one-frame inputs are cleared, so
                // those inputs are still queued for the next tick.
                if (talk.Open || heroBox.Open || screens.TownOpen) { acc = 0; break; }
                // Queued presses are cleared only after a tick has actually seen them. A frame
                // that runs zero ticks keeps them for the next frame.
                qFirePressed = qDodge = qReload = qDyn = qUtil = qInteract = qNext = qPrev = qSnap = false;
                qSlot = 0;
                // No further ticks after death or floor end, so the end handling below sees the
                // state of the tick that caused it.
                if (world.playerDead || world.floorDone) break;
            }

            if (world.playerDead)
            {
                if (endT < 0)
                {
                    // 2.1 s of wall time passes before the end screen. The countdown uses unscaled
                    // time, so the slow motion above does not stretch it.
                    endT = 2.1f;
                    // The dark lens shuts around the fallen settler, not the middle of the frame.
                    var fo = (Vector2)cam.WorldToViewportPoint((Vector3)(world.player.pos + Vector2.up * 0.4f));
                    // The iris centre comes from the viewport point just above the player, so it
                    // closes on the body wherever the camera is.
                    screens.Iris(0.42f, 1.2f, fo);
                }
                endT -= udt;
                if (endT <= 0) ShowEnd(false);
            }
            else if (world.floorDone && world.run.tutorial)
            {
                // Runs once: Loading stays true while the loading screen is up, which keeps this
                // from firing again on later frames.
                // The coin Krell dropped is the sheriff's proof of the tutorial's boss.
                if (!screens.Loading) { hud.Show(false); state = State.Title; Meta.TutorialDone = true; Town.KrellProof |= world.HasRelic("krell_coin"); Meta.ClearRun(); Meta.Save(); screens.ShowLoading("Dusty Hollow", EnterTown, 3f, "You finally made it."); }
            }
            else if (world.floorDone)
            {
                if (world.victory)
                {
                    // Hold the end cutscene on the last saddle-thrown shot —
                    // the whole hold is its frames, so nothing is blank or
                    // waiting around; a die-hard YEEHAW! skips ahead.
                    state = State.Ride; rideT = 4.5f;
                    screens.ShowRide("", WonLine, true, null, -1);
                    hud.Show(false);
                }
                else
                {
                    hud.Show(false);
                    state = State.Reward;
                    trails = world.NextBiomes();
                    // An empty route list means the trail is over, so it is handled as a win and
                    // goes to the victory ride.
                    if (trails.Count == 0)
                    {
                        trails = null;
                        world.victory = true;
                        world.run.victory = true;
                        state = State.Ride; rideT = 4.5f;
                        screens.ShowRide("", WonLine, true, null, -1);
                    }
                    else if (trails.Count > 1 || !world.run.tutorial) screens.ShowRoute(trails, PickRoute);
                    else PickRoute(0);
                }
            }
        }

        InputState BuildInput(Keyboard kb, Mouse ms, Gamepad gp)
        {
            var inp = new InputState();
            Vector2 mv = Vector2.zero;
            if (kb != null)
            {
                if (kb.aKey.isPressed || kb.leftArrowKey.isPressed) mv.x -= 1;
                if (kb.dKey.isPressed || kb.rightArrowKey.isPressed) mv.x += 1;
                if (kb.sKey.isPressed || kb.downArrowKey.isPressed) mv.y -= 1;
                if (kb.wKey.isPressed || kb.upArrowKey.isPressed) mv.y += 1;
            }
            if (gp != null)
            {
                // A stick tilt past 0.2 (0.04 is 0.2 squared) replaces keyboard movement outright
                // instead of adding to it.
                if (gp.leftStick.ReadValue().sqrMagnitude > 0.04f) mv = gp.leftStick.ReadValue();
            }
            inp.move = Vector2.ClampMagnitude(mv, 1f);

            Vector2 aim = world.player.pos + world.player.aim * 3f;
            // The depth of 10 equals the camera's distance at z -10, so the screen point lands on
            // the z = 0 play plane.
            if (ms != null) { Vector2 sp = ms.position.ReadValue(); aim = cam.ScreenToWorldPoint(new Vector3(sp.x, sp.y, 10)); }
            // A right-stick tilt past about 0.32 (squared 0.1) overrides mouse aim, and points 4
            // units out from chest height.
            if (gp != null && gp.rightStick.ReadValue().sqrMagnitude > 0.1f) aim = world.player.pos + Vector2.up * 0.5f + gp.rightStick.ReadValue().normalized * 4f;

            bool shootAssist = false;
            if (pad != null)
            {
                // Any touch movement replaces keyboard and gamepad movement.
                if (pad.move != Vector2.zero) inp.move = pad.move;
                Vector2 origin = world.player.pos + Vector2.up * 0.5f;
                int mode = Settings.aimMode;
                if (mode == 2)
                {
                    // Free aim: where the caret sits is the shot, pursuit
                    // carrying it over the ground you stand on. No detour
                    // through the thumbstick the way felt aim works.
                    aim = cam.ScreenToWorldPoint(new Vector3(pad.cursor.x, pad.cursor.y, 10));
                    // A snap shot fires even without a held fire button, through shootAssist.
                    if (qSnap) shootAssist = true;
                }
                else
                {
                    if (qSnap)
                    {
                        shootAssist = true;
                        // A snap shot turns the pad heading toward the nearest target, if there is
                        // one, before aiming.
                        if (TouchPad.Nearest(world, out var nt)) pad.aimDir = (nt - origin).normalized;
                    }
                    aim = origin + pad.aimDir * 4f;
                    // Assisted: the felt heading is a seed, the body's steer
                    // homes in on whatever of it can be shot that way.
                    if (mode == 1 && TouchPad.Toward(world, origin, pad.aimDir, out var tgt)) aim = tgt;
                }
                // The figure loop builds its cameras every single frame and is
                // planned against this exact line.
                padAimAt = aim;
            }
            inp.aim = aim;

            // Held fire drives automatic weapons. firePressed below counts only new presses.
            inp.fire = Held(ms?.leftButton) || (gp != null && gp.rightTrigger.isPressed) || (pad != null && pad.fire)
                || shootAssist;
            // Latched over every frame still waiting, so a tap that lands on a
            // tick boundary becomes one real semi-auto press, not a laser.
            inp.firePressed = qFirePressed || shootAssist;
            inp.dodge = qDodge;
            inp.reload = qReload;
            inp.dynamite = qDyn;
            inp.utility = qUtil;
            inp.interact = qInteract;
            inp.next = qNext;
            inp.prev = qPrev;
            inp.slot = qSlot;
            return inp;
        }

        void PickRoute(int i)
        {
            // Stale or out-of-range picks are ignored, including a second pick after trails has
            // been cleared.
            if (state != State.Reward || trails == null || i < 0 || i >= trails.Count) return;
            nextBiome = trails[i];
            trails = null;
            // The tutorial shows floor 0 and an empty path. Other runs show the floor they are
            // about to enter.
            screens.ShowRide(nextBiome.name, nextBiome.tagline, false, nextBiome.key, world.run.tutorial ? 0 : world.run.floor + 1, world.run.tutorial ? new System.Collections.Generic.List<string>() : world.run.path);
            screens.Iris(5f, 0.6f, new Vector2(0.5f, 0.5f), 0f);
            state = State.Ride;
            rideT = 4f;
            Snd.Music("Mus_ride", 0.6f);
            Snd.Ambience(null);
        }
        void FinishRide()
        {
            if (world.victory)
            {
                ShowEnd(true);
                return;
            }
            // A null key leaves the choice of the next biome to AdvanceFloor.
            world.AdvanceFloor(nextBiome != null ? nextBiome.key : null);
            view.Bind(world, this);
            hud.Bind(world);
            screens.HideAll();
            hud.Show(true);
            camPos = (Vector3)world.player.pos + new Vector3(0, 0.5f, -10);
            state = State.Play;
            PostFx.SetBiome(world.Biome.biome, true, world.run.town);
            screens.Iris(5f, 1f, new Vector2(0.5f, 0.5f), 0f);
            hud.Banner(world.Biome.name, "", new Color(1f, 0.88f, 0.6f));
            Snd.Play("Cue", 0.75f, 1f, 0.06f, 0);
            BiomeAudio(0.6f);
        }
        void ShowEnd(bool victory)
        {
            // The saved run is cleared before banking, so an end screen never leaves a continuable
            // save behind.
            Meta.ClearRun();
            world.CheckDeeds();
            Content.BankRun(world.run, world.player.hero);
            Meta.Save();
            Meta.LogRun(world, victory ? "Finished the trail" : "Died");
            lastPapers = Meta.SettleRun(world, !victory);
            int score = world.run.Score;
            // Only a strictly higher score counts as a best. A tie keeps the earlier record and
            // its seed.
            bool best = score > PlayerPrefs.GetInt("best", 0);
            if (best)
            {
                PlayerPrefs.SetInt("best", score);
                PlayerPrefs.SetString("bestSeed", RunState.SeedText(world.run.seed));
                PlayerPrefs.Save();
            }
            hud.Show(false);
            // The thanks card replaces the normal end screen only for a win on the final stage.
            if (victory && world.Final) screens.ShowThanks(world);
            else screens.ShowEnd(world, victory, best);
            // A death shuts the iris. A win opens it.
            if (!victory) screens.Iris(0f, 0.35f); else screens.Iris(5f, 0.1f);
            state = State.End;
            endShownAt = Clock.Now; endLeaving = false;
            // The world ticks no more, so the unlocks CheckDeeds found at the end reach the view here.
            foreach (var e in world.events) view.Handle(e);
            world.events.Clear();
            Snd.Music(null);   // let the fanfare / last tune breathe
            Snd.Ambience(null);
            // Those failure and victory fades are now funeral and Marshal's
            // fanfare beds — the downed settler goes out to the plains organ,
            // the final stand finishes on the traded music-box song.
            if (Snd.Has("Death")) Snd.Stinger(victory ? "Mus_victory" : "Mus_death");
            else Snd.Play(victory ? "StingWin" : "StingLose", 1f, 1f, 0.06f, 0);
        }

        // F10 developer warp. Outside a run this builds a fresh world — a random
        // seed, the saved hero, the live save's difficulty and loadout — so there
        // is exactly one route to "a run is playing".
        public void DevJump(string biomeKey, string boss, bool lake, string place)
        {
            // Dev jumps from the title, the town or the tutorial first build a separate run world
            // with no starter flag, and RideStarted is never called for it.
            if (world == null || world.run.town || world.run.tutorial)
            {
                // A fresh dev run must never be banked: it would skew the deaths /
                // trips / coin totals and could level a rank.
                ulong ds = ((ulong)(System.DateTime.Now.Ticks ^ Random.Range(0, int.MaxValue)) & 0xFFFFFFFF);
                var dh = Content.Hero(PlayerPrefs.GetString("hero", "poncho"));
                if (Content.HeroLocked(dh)) dh = Content.Hero("poncho");
                world = new World(ds, dh, Meta.Difficulty, null, Meta.Loadout(dh)){ god = god, oneShot = oneShot };
                Town.LastPlace = null;
                StartWorld(ds, quiet: true);
            }
            world.DevFloor(biomeKey, boss, lake);
            view.Bind(world, this);
            hud.Bind(world);
            if (place != null) world.DevGoto(place);
            screens.HideAll();
            hud.Show(true);
            // Snaps the camera after DevGoto so the jump does not sweep across the map.
            camPos = (Vector3)world.player.pos + new Vector3(0, 0.5f, -10);
            state = State.Play;
            PostFx.SetBiome(world.Biome.biome, true, world.run.town);
            screens.Iris(5f, 0.6f, new Vector2(0.5f, 0.5f), 0f);
            hud.Banner(world.Biome.name, "", new Color(1f, 0.88f, 0.6f), 2.2f);
            BiomeAudio(0.6f);
        }

        // A dev waypoint changes rooms mid-floor; snap the lens onto the
        // settler so the next frame doesn't drag the whole camera across the
        // trail in SmoothDamp (38-room hops would sweep it halfway down the path).
        public void DevMoved() { camPos = (Vector3)world.player.pos + new Vector3(0, 0.5f, -10); }
        // A dev run never writes progress, so the campaign opener can not be
        // seen through the play path — replay it here.
        public void DevReplayOpening()
        {
            screens.ReplayOpening();
            ToTitle();
        }

        void UpdateCamera(float udt, Mouse ms)
        {
            // Whole integer multiples only: a fractional orthosize (or any off
            // size) stops landing world points on the pixel grid and the pixel
            // font shimmers. Scaled to the window HEIGHT, not a fixed 4x (works
            // from tiny windows to 4K).
            float scale = Mathf.Max(1, Mathf.RoundToInt(Screen.height / 540f));
            // Zoom is applied only in play, after the rounding, and the title keeps the base
            // scale.
            if (world != null && state != State.Title) scale *= Settings.zoom;
            // Half-height in world units is chosen so that one unit is 32*scale pixels. Example:
            // 1080 px at scale 2 gives a size of 8.4375, so 16.875 units span the screen and each
            // unit is 64 px, which matches ppuH below.
            cam.orthographicSize = Screen.height / (64f * scale);
            if (world == null || state == State.Title)
            {
                cam.transform.position = new Vector3(0, 0, -10);
                return;
            }
            Vector3 look = (Vector3)(world.player.pos + Vector2.up * 0.5f);
            if (focusT > 0)
            {
                focusT -= udt;
                // Focus weight ramps in over the first 0.3 s and out over the last 0.4 s, and is
                // capped at 80 % by the lerp. Example: with focusDur 2.5 and focusT 2.35, elapsed
                // is 0.15, so w = 1 * 0.5 = 0.5 and the camera moves 40 % of the way to the focus.
                float w = Mathf.Clamp01(focusT / 0.4f) * Mathf.Clamp01((focusDur - focusT) / 0.3f);
                look = Vector3.Lerp(look, (Vector3)(focus + Vector2.up), w * 0.8f);
            }
            else if (world.VossLook.HasValue) look = Vector3.Lerp(look, (Vector3)(world.VossLook.Value + Vector2.up), 0.85f);
            else if (talk != null && talk.Open) look = talk.focus; // two-shot: keep the teller and the settler in frame
            else if (world.EscortLook.HasValue) look = (Vector3)world.EscortLook.Value;
            else if (!world.Escorting && ms != null && state == State.Play && !autoplay && Settings.lookAhead)
            {
                Vector3 w = cam.ScreenToWorldPoint(ms.position.ReadValue());
                // Look-ahead pulls toward the mouse by 22 % of the pointer offset, with the offset
                // clamped to 9 units, so the camera leads by at most about 1.98 units.
                look += (Vector3)(Vector2.ClampMagnitude((Vector2)w - (Vector2)look, 9f) * 0.22f);
            }
            Vector3 goal = new Vector3(look.x, look.y, -10);
            // During an escort the wagon carries the run and stops at every
            // pause; the lens starts far back and closes in over the ride, so
            // the wagon and the settler read big through the opening stretch,
            // then hold once it speeds up. Ordinary rooms snap back tight and
            // a dialogue closes in either way (the two-shot says so, not a
            // slow close over the wagon).
            if (world.Escorting)
            {
                // Smoothing time drifts at 0.3 per second between 0.45 and 1. Example: going from
                // 1 down to 0.45 takes about 1.8 s.
                camSmooth = Mathf.MoveTowards(camSmooth, (talk.Open || world.EscortLook.HasValue) ? 1f : 0.45f, udt * 0.30f);
                // SmoothDamp gets a tiny positive delta, so a zero-length frame cannot divide by
                // zero.
                camPos = Vector3.SmoothDamp(camPos, goal, ref camVel, camSmooth, Mathf.Infinity, Mathf.Max(udt, 0.0001f));
            }
            else
            {
                // Velocity and smoothing are reset outside escorts, so the next escort starts from
                // rest instead of inheriting an old drift.
                camVel = Vector3.zero;
                camSmooth = 1f;
                // Frame-rate independent easing: about 12.5 % of the gap is closed per frame at 60
                // fps, and about 63 % after 1/8 s at any rate.
                camPos = Vector3.Lerp(camPos, goal, 1f - Mathf.Exp(-8f * udt));
            }
            camKick = Vector2.Lerp(camKick, Vector2.zero, 1f - Mathf.Exp(-14f * udt));
            // Trauma decays at 1.6 per second, so a full shake of 1 fades in 0.625 s.
            trauma = Mathf.Max(0, trauma - udt * 1.6f);
            // Squaring trauma makes small hits barely move the camera. Example: trauma 0.5 gives
            // 0.25, so the offset is at most about ±0.15 units per axis (noise in -0.5..0.5, times
            // 0.25, times 1.2).
            float shake = trauma * trauma;
            Vector3 tremble = new Vector3(Mathf.PerlinNoise(Time.time * 25f, 0) - 0.5f, Mathf.PerlinNoise(0, Time.time * 25f) - 0.5f, 0) * shake * 1.2f;
            Vector3 final = camPos + tremble + (Vector3)camKick;
            // Must stay in step with the 64f in the orthographic size (64 = 2 * 32, because the
            // size is a half-height). Otherwise the rounding below stops landing on whole pixels.
            float ppuH = 32f * scale;
            // Snaps the final camera position, including shake and kick, to the pixel grid of the
            // current scale.
            final.x = Mathf.Round(final.x * ppuH) / ppuH;
            final.y = Mathf.Round(final.y * ppuH) / ppuH;
            cam.transform.position = final;
            filmCam?.Invoke(cam);
            view.SyncRodeo(Time.time); // the animals charge under the current camera center
        }
    }
}
