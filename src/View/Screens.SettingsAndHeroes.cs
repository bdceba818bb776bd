/*
 * Builds and drives two menu panels on the Screens partial class: the settings panel, whose rows
 * are registered through the cset helper, and the hero-select screen, where the player picks a
 * hero, a difficulty and a three-slot loadout before a run or a town hero switch. BuildSettings
 * and BuildHeroes create the widgets once and leave them hidden. ShowSettings and ShowHeroSelect
 * reveal them later. SelectHero, PickKit and BuildKit share heroSel and heroLoadout, and each
 * change to either rebuilds the kit area from scratch. StartHero saves the choice and hands a copy
 * of the loadout to GameRoot.
 */
using UnityEngine;
using UnityEngine.UI;
using Rogue.Sim;

namespace Rogue.View {
public partial class Screens {
    void BuildSettings() {
        settings = Panel("Settings", new Color(.06f,.03f,.02f,1));
        var head = UiKit.Txt(settings, "T", "SETTINGS", Art.Poster, 96, UiKit.Paper, new Vector2(.5f,1), new Vector2(0,-130), new Vector2(1200,120));
        head.raycastTarget = true;
        // A press outside the two-second window resets konami to 0 and opens a new window. Each
        // press inside it extends the window and counts one. So the first press only arms the
        // counter, and the sixth quick press in a row, with konami reaching 5, adds "bluekey"
        // once, saves Meta and plays the effects. Further presses do nothing while the key is
        // already unlocked.
        head.gameObject.AddComponent<Button>().onClick.AddListener(() => { cset.CountPress(); if (Clock.Now < konamiT) { konamiT = Clock.Now + 2; if (++konami == 5 && !Meta.Unlocked.Contains("bluekey")) { Meta.Unlocked.Add("bluekey"); Meta.RefreshLocks(); Notice("UNLOCKED: a blue key", ""); Meta.Save(); Snd.Play("Stab"); Burst(new Vector2(0, 1f), 40, 1f, 0.1f, 2.4f, 0f, 64, 54, 0.45f, 0.6f); TrackTip.Notify("bluekey"); } } else { konami = 0; konamiT = Clock.Now + 2; } });
        float y = 262;
        // cset holds the running row position, and every Setting call below appends a row to it,
        // so it must be created before them.
        cset = new CSet { screens = this, y = y };
        Setting("Language", () => Settings.language == 1 ? "Türkçe" : "English", d => { Settings.language = 1-Settings.language; Loc.RaiseChanged(); });
        // One step moves volume by 0.1 and the result is rounded to the nearest tenth and clamped
        // to 0..1. From 0.7, pressing up gives 0.8, shown as "80%".
        Setting("Sound volume", () => Mathf.RoundToInt(Settings.volume*100)+"%", d => Settings.volume = Mathf.Clamp01(Mathf.Round((Settings.volume+d*.1f)*10)/10));
        // Music steps by 0.1 but rounds to the nearest 0.05 before clamping to 0..1, so a value
        // like 0.35 stays on that grid: 0.35 goes to 0.45.
        Setting("Music volume", () => Mathf.RoundToInt(Settings.music*100)+"%", d => Settings.music = Mathf.Clamp01(Mathf.Round((Settings.music+d*.1f)*20)/20));
        // Shake moves in quarters and is clamped to 0..1.5. From 1.5, pressing up stays at 1.5,
        // shown as "150%".
        Setting("Screen shake", () => Mathf.RoundToInt(Settings.shake*100)+"%", d => Settings.shake = Mathf.Clamp(Mathf.Round((Settings.shake+d*.25f)*4)/4, 0, 1.5f));
        // The display row is only added when the touch pad is off, so the row count and layout
        // differ between touch and desktop.
        if (!TouchPad.On) Setting("Display", () => Settings.fullscreen ? "Fullscreen" : "Windowed", d => Settings.fullscreen = !Settings.fullscreen);
        Setting("Glow and colour effects", () => On(Settings.postFx), d => Settings.postFx = !Settings.postFx);
        Setting("Damage numbers", () => On(Settings.damageNumbers), d => Settings.damageNumbers = !Settings.damageNumbers);
        // Zoom moves in quarter steps and is clamped to 1..2. From 2 going down gives 1.75.
        Setting("Camera zoom", () => Mathf.RoundToInt(Settings.zoom*100)+"%", d => Settings.zoom = Mathf.Clamp(Mathf.Round((Settings.zoom+d*.25f)*4)/4, 1, 2));
        // Adding 3 before the modulo keeps the index in 0..2 when the step is negative. Aim mode 0
        // with a step of -1 gives (0 - 1 + 3) % 3 = 2.
        if (TouchPad.On) Setting("Aiming", () => Settings.AimNames[Settings.aimMode], d => Settings.aimMode = (Settings.aimMode + d + 3) % 3);
        if (!TouchPad.On) Setting("Camera follows the cursor", () => On(Settings.lookAhead), d => Settings.lookAhead = !Settings.lookAhead);
        UiKit.Btn(settings, "Back  [Esc]", new Vector2(.5f,0), new Vector2(0,110), new Vector2(420,80), cset.Close, 34);
        // Each of these buttons hides the settings panel before handing over to the controls
        // screen or the touch-pad editor.
        if (!TouchPad.On) UiKit.Btn(settings, "Controls", new Vector2(.5f,0), new Vector2(-225,214), new Vector2(420,64), () => { settings.gameObject.SetActive(false); cset.Controls(); }, 26);
        if (TouchPad.On) UiKit.Btn(settings, "Touch controls", new Vector2(.5f,0), new Vector2(-225,214), new Vector2(420,64), () => { settings.gameObject.SetActive(false); cset.EditPad(); }, 26);
        // confirmTop is set 1.2 seconds ahead before asking to wipe the save.
        UiKit.Btn(settings, "Delete save file", new Vector2(.5f,0), new Vector2(225,214), new Vector2(420,64), () => { confirmTop = Clock.Now + 1.2f; cset.AskWipe(); }, 26);
        settings.gameObject.SetActive(false);
    }
    /// <summary>
    /// A thin wrapper, so each row is appended to cset in the order of the calls.
    /// </summary>
    void Setting(string label, System.Func<string> value, System.Action<int> change) => cset.Row(label, value, change);
    /// <summary>
    /// True while any of the five sub-menus is up: confirm, settings, controls, ledger or deeds.
    /// </summary>
    public bool SubMenuOpen => ConfirmOpen || SettingsOpen || ControlsOpen || LedgerOpen || DeedsOpen;
    public void ShowSettings(bool on) {
        // Moving the panel to the last sibling draws it above the other panels each time it is
        // shown or hidden.
        settings.SetAsLastSibling();
        // five presses counted while open, then closing, toggles dev mode
        if (on && !settings.gameObject.activeSelf) devPresses = 0;
        // Only fires when the panel is actually closing from an open state. DevMode is flipped,
        // and the sound played reports which way it went.
        if (!on && settings.gameObject.activeSelf && devPresses >= 5) { Meta.DevMode = !Meta.DevMode; Snd.Play(Meta.DevMode ? "StingLevel" : "UiBack", 0.9f, 1f, 0, 0); }
        if (!on) devPresses = 0;
        settings.gameObject.SetActive(on);
        // Each refresh action is run on opening so the row texts show the current Settings values.
        if (on) foreach (var act in settingRefresh) act();
    }
    void BuildHeroes() {
        // one carved slab per column, not three scattered brass frames
        Image Board(string name, Vector2 anchor, Vector2 pos, Vector2 size) {
            var b = UiKit.Img(heroes, name, anchor, pos, size, new Color(.1f, .06f, .04f, .9f), Art.TryGet("ui_panel9"));
            b.preserveAspect = false;
            if (b.sprite != null) { b.type = Image.Type.Sliced; b.color = new Color(1, 1, 1, .96f); }
            return b;
        }
        heroes = Panel("Heroes", new Color(.09f,.045f,.03f,1));
        // the same Mojave the real game rides through, instead of a flat slab
        var heroSky = UiKit.Img(heroes, "Sky", new Vector2(.5f,.5f), Vector2.zero, Vector2.zero, new Color(.75f,.7f,.7f), Art.TryGet("ride_desert_sky"));
        UiKit.Stretch(heroSky.rectTransform, 0); heroSky.preserveAspect = false;
        var heroRange = UiKit.Img(heroes, "Far", new Vector2(.5f,0), new Vector2(0,0), new Vector2(StripW,560), new Color(.8f,.75f,.72f), Art.TryGet("ride_desert_far"));
        heroRange.rectTransform.pivot = new Vector2(.5f,0); heroRange.preserveAspect = false;
        // over the sky and range, under the boards, so the backdrop stays soft and readable
        UiKit.Stretch(UiKit.Img(heroes, "Dim", new Vector2(.5f,.5f), Vector2.zero, Vector2.zero, new Color(.05f,.025f,.02f,.62f)).rectTransform, 0);
        // The rider board spans x 40 to 560 and the kit board x 580 to 1402 from the top-left, and
        // the heads board hangs from the top-right corner. BuildKit centres its kit inside the
        // 580/822 kit board.
        var riderB = Board("BoardRider", new Vector2(0,1), new Vector2(40, -136), new Vector2(520, 634));
        var kitB = Board("BoardKit", new Vector2(0,1), new Vector2(580, -136), new Vector2(822, 634));
        var headsB = Board("BoardHeads", new Vector2(1,1), new Vector2(-136, -100), new Vector2(372, 800));
        // Kept so town mode can hide the whole heads wall at once.
        heroHeadsBoard = headsB.gameObject;
        UiKit.Txt(heroes, "T", "WHO RIDES OUT?", Art.Poster, 72, UiKit.Paper, new Vector2(.5f,1), new Vector2(0,-56), new Vector2(1600,90));
        heroMeta = UiKit.Txt(heroes, "Meta", "", Art.Body, 20, new Color(1,.86f,.55f,.9f), new Vector2(0,1), new Vector2(60,-40), new Vector2(600,26), TextAnchor.MiddleLeft);
        heroMeta.rectTransform.pivot = new Vector2(0,1);
        heroBig = UiKit.Img(heroes, "Big", new Vector2(0,1), new Vector2(90,-120), new Vector2(420,420), Color.white);
        heroName = UiKit.Txt(heroes, "Name", "", Art.Title, 46, new Color(1,.88f,.6f), new Vector2(0,1), new Vector2(60,-520), new Vector2(480,60));
        heroName.resizeTextForBestFit = true; heroName.resizeTextMinSize = 28; heroName.resizeTextMaxSize = 46;
        heroHearts = UiKit.Rect(heroes, "Hearts", new Vector2(0,1), new Vector2(100,-588), new Vector2(400,40));
        heroTag = UiKit.Txt(heroes, "Tag", "", Art.Body, 24, Soft2, new Vector2(0,1), new Vector2(70,-636), new Vector2(460,84));
        heroTag.resizeTextForBestFit = true; heroTag.resizeTextMinSize = 16; heroTag.resizeTextMaxSize = 24;
        // Lays the hero heads in two columns, 168 apart: index 0 sits at (-330, 236), index 1 at
        // (-162, 236) and index 2 at (-330, 68). idx is a per-iteration copy so each click handler
        // keeps its own index.
        for (int i = 0; i < Content.Heroes.Count; i++) {
            var h = Content.Heroes[i]; int idx = i;
            // Clicking the card of the hero already selected starts that hero; clicking any other
            // card only selects it.
            var btn = UiKit.Btn(heroes, "", new Vector2(1,.5f), new Vector2(-330 + (i%2)*168, 236 - (i/2)*168), new Vector2(152,152), () => { if (heroSel == idx) StartHero(); else SelectHero(idx); });
            var head = UiKit.Img(btn.transform, "Head", new Vector2(.5f,.5f), new Vector2(0,6), new Vector2(128,128), Color.white,
                Art.TryGet("ui_head_" + h.sprite + "H1") ?? Art.TryGet("ui_head_" + h.sprite) ?? Art.TryGet("pt_" + h.sprite) ?? Art.Char(h.sprite, Vector2.down, -1));
            head.preserveAspect = true;
            // A null is added when there is no lock sprite, so heroLocks stays index-aligned with
            // heroCards and heroHeads.
            heroLocks.Add(Art.TryGet("ui_lock") != null ? UiKit.Img(btn.transform, "Lock", new Vector2(.5f,.5f), Vector2.zero, new Vector2(56,56), Color.white, Art.TryGet("ui_lock")) : null);
            heroCards.Add(btn);
            heroHeads.Add(head);
        }
        // heroKit is an empty container whose children BuildKit destroys and recreates on every
        // selection or pick.
        heroKit = UiKit.Rect(heroes, "Kit", new Vector2(0,1), new Vector2(620,-150), new Vector2(740,560));
        // the story so far, best-fit rather than cut off
        heroLines = UiKit.Txt(heroes, "Lines", "", Art.Body, 23, Soft2, new Vector2(.5f,0), new Vector2(-200,186), new Vector2(1300,160), TextAnchor.UpperLeft);
        heroLines.resizeTextForBestFit = true; heroLines.resizeTextMinSize = 15; heroLines.resizeTextMaxSize = 23;
        // the slot/utility tooltip card floated by CardGaze (pivot top-left, frame on its own transform, Icon/Title/Body children)
        var tip = UiKit.Img(heroes, "Tip", Vector2.zero, Vector2.zero, new Vector2(640,400), new Color(.06f,.035f,.02f,.98f), Art.TryGet("ui_panel9"));
        tip.rectTransform.pivot = new Vector2(0,1);
        tip.preserveAspect = false;
        // With a sliced frame the tint becomes white; without the sprite an outline in brass
        // stands in for the frame.
        if (tip.sprite != null) { tip.type = Image.Type.Sliced; tip.color = Color.white; }
        else tip.gameObject.AddComponent<Outline>().effectColor = UiKit.Brass;
        heroTip = tip.rectTransform;
        heroTipIcon = UiKit.Img(heroTip, "Icon", new Vector2(0,1), new Vector2(20,-20), new Vector2(72,72), Color.white);
        heroTipIcon.rectTransform.pivot = new Vector2(0,1); heroTipIcon.preserveAspect = true;
        heroTipName = UiKit.Txt(heroTip, "Name", "", Art.Title, 28, new Color(1,.86f,.5f), new Vector2(0,1), new Vector2(108,-22), new Vector2(510,40), TextAnchor.UpperLeft);
        heroTipName.rectTransform.pivot = new Vector2(0,1);
        heroTipDesc = UiKit.Txt(heroTip, "Desc", "", Art.Body, 22, Soft2, new Vector2(0,1), new Vector2(20,-100), new Vector2(600,286), TextAnchor.UpperLeft);
        heroTipDesc.rectTransform.pivot = new Vector2(0,1);
        heroTipDesc.resizeTextForBestFit = true; heroTipDesc.resizeTextMinSize = 14; heroTipDesc.resizeTextMaxSize = 22;
        heroTip.gameObject.SetActive(false);
        rideBtn = UiKit.Btn(heroes, "Ride Out  [Enter]", new Vector2(1,0), new Vector2(-162,36), new Vector2(520,100), StartHero, 44);
        UiKit.Btn(heroes, "Back  [Esc]", new Vector2(0,0), new Vector2(60,36), new Vector2(320,72), () => heroes.gameObject.SetActive(false), 30);
        // Cycles difficulty 0, 1, 2 and back to 0.
        diffBtn = UiKit.Btn(heroes, "NORMAL", new Vector2(1,1), new Vector2(-162,-160), new Vector2(320,62), () => SetDifficulty((Meta.Difficulty+1) % 3), 30);
        diffHead = UiKit.Txt(heroes, "DiffHead", "DIFFICULTY", Art.Title, 20, UiKit.Brass, new Vector2(1,1), new Vector2(-162,-128), new Vector2(320,26));
        diffText = UiKit.Txt(heroes, "DiffText", "", Art.Body, 19, Soft2, new Vector2(1,0), new Vector2(-162,146), new Vector2(520,44));
        diffText.resizeTextForBestFit = true; diffText.resizeTextMinSize = 13; diffText.resizeTextMaxSize = 19;
        heroes.gameObject.SetActive(false);
    }
    /// <summary>
    /// Stores the difficulty in Meta and relabels the button. 2 is tinted red, 0 green and 1
    /// paper-coloured, and the description line is cleared.
    /// </summary>
    void SetDifficulty(int d) {
        Meta.Difficulty = d;
        var txt = diffBtn.GetComponentInChildren<Text>(true);
        txt.text = Rogue.Sim.World.DifficultyName[d];
        txt.color = d == 2 ? new Color(1, .5f, .4f) : d == 0 ? new Color(.66f, .95f, .58f) : UiKit.Paper;
        diffText.text = "";
        Snd.Play("UiMove", .6f, 1, .06f, 0);
    }
    public void CloseHeroSelect() { if (heroes != null) heroes.gameObject.SetActive(false); }
    // a hero index given means choosing the town's hero, without the heads wall or difficulty
    public void ShowHeroSelect(ulong? seed, int only = -1) {
        // Town mode hides the heads wall, the hero cards and the difficulty control, and relabels
        // the ride button to "Choose".
        heroTown = only >= 0;
        heroHeadsBoard.SetActive(!heroTown);
        diffBtn.gameObject.SetActive(!heroTown);
        diffHead.gameObject.SetActive(!heroTown);
        foreach (var card in heroCards) card.gameObject.SetActive(!heroTown);
        rideBtn.GetComponentInChildren<Text>(true).text = Loc.T(heroTown ? "Choose  [Enter]" : "Ride Out  [Enter]");
        // The town path returns early: it shows only the given hero and does not call
        // SetDifficulty.
        if (heroTown) {
            ShowTown(null);
            heroSeed = seed; heroT0 = Clock.Now;
            heroMeta.text = "";
            heroes.SetAsLastSibling();
            heroes.gameObject.SetActive(true);
            SelectHero(only);
            return;
        }
        SetDifficulty(Meta.Difficulty);
        heroMeta.text = "";
        heroSeed = seed; heroT0 = Clock.Now;
        heroes.SetAsLastSibling();
        heroes.gameObject.SetActive(true);
        // The last hero id comes from PlayerPrefs, defaulting to "poncho". FindIndex returns -1
        // for an unknown id, and Max turns that into 0.
        int last = Mathf.Max(0, Content.Heroes.FindIndex(h => h.id == PlayerPrefs.GetString("hero", "poncho")));
        // A saved hero that is now locked falls back to the first hero.
        SelectHero(Content.HeroLocked(Content.Heroes[last], null) ? 0 : last);
    }
    void SelectHero(int i) {
        // Wraps the index both ways: with five heroes, -1 becomes 4 and 5 becomes 0.
        heroSel = (i + Content.Heroes.Count) % Content.Heroes.Count;
        var h = Content.Heroes[heroSel];
        heroLoadout = Meta.Loadout(h);
        bool locked = Content.HeroLocked(h, null);
        heroName.text = h.name;
        // A locked hero shows "LOCKED" and its unlock text in a reddish colour, a near-black
        // portrait and no kit.
        heroTag.text = locked ? "LOCKED\n" + Content.HeroLockText(h) : h.perk;
        heroTag.color = locked ? new Color(1, .6f, .45f) : Soft2;
        heroBig.color = locked ? new Color(.07f, .05f, .04f) : Color.white;
        heroKit.gameObject.SetActive(!locked);
        // Old heart icons are destroyed before the new row is drawn.
        foreach (Transform t in heroHearts) Object.Destroy(t.gameObject);
        // Difficulty 0 adds one heart, and a locked hero shows none. Armor icons follow the hearts
        // in the same row.
        int hearts = locked ? 0 : h.hearts + (Meta.Difficulty == 0 ? 1 : 0), armor = locked ? 0 : h.armor, total = hearts + armor;
        for (int k = 0; k < total; k++)
            UiKit.Img(heroHearts, "Heart", new Vector2(.5f,.5f), new Vector2((k - (total-1)*.5f)*38, 0), new Vector2(34,34), Color.white, Art.Get(k < hearts ? "ui_heart_full" : "ui_heart_armor"));
        BuildKit();
        Snd.Play("UiMove", .6f, 1, .06f, 0);
    }
    void PickKit(int slot, int index) {
        var h = Content.Heroes[heroSel];
        // A closed option only plays the fail sound and leaves the loadout unchanged.
        if (!Content.LoadoutOpen(h, slot, index)) { Snd.Play("Fail", .5f, 1.3f, .06f, 0); return; }
        heroLoadout[slot] = index;
        // The pick is saved at once, then the kit is rebuilt so the highlight moves to the new
        // card.
        Meta.SetLoadout(h, heroLoadout);
        BuildKit();
        Snd.Play("UiMove", .6f, 1.2f, .06f, 0);
    }
    void BuildKit() {
        var h = Content.Heroes[heroSel];
        kitTL = new Vector2(0,1);
        // kitSlots is cleared with the old widgets so the tooltip list only holds cards that exist
        // now.
        foreach (Transform tr in heroKit) Object.Destroy(tr.gameObject);
        kitSlots.Clear();
        var lines = new System.Text.StringBuilder();
        for (int slot = 0; slot < 3; slot++) { // the item's own pixel icon leading the row
            // Each slot row sits KitRow lower than the one before, and the slot name shifts right
            // by 48 when its icon exists.
            float y = -slot*KitRow; var ico = Art.TryGet(SlotIcon[slot]);
            if (ico != null) UiKit.Img(heroKit, "SlotIcon", kitTL, new Vector2(0,y-42), new Vector2(40,40), Color.white, ico).rectTransform.pivot = kitTL;
            Txt(SlotName[slot], Art.Title, 22, UiKit.Brass, new Vector2((ico != null ? 48f : 0f),y-42), new Vector2(110,40));
            var opts = Content.LoadoutOpts(h, slot);
            for (int i = 0; i < opts.Length; i++) {
                int oi = i, s = slot; string id = opts[i]; bool open = Content.LoadoutOpen(h, s, oi), keep = heroLoadout[s] == oi;
                // Option cards start at x 172 and step 298 apart, each 286 wide, which leaves a
                // 12-pixel gap.
                var b = UiKit.Btn(heroKit, "", kitTL, new Vector2(172 + i*298, y), new Vector2(286, KitCard), () => PickKit(s, oi));
                ((RectTransform)b.transform).pivot = kitTL;
                // Only slot 0 is tagged as a weapon. The hat and amulet slots are both tagged as
                // Relic.
                kitSlots.Add(((RectTransform)b.transform, slot == 0 ? ItemKind.Weapon : ItemKind.Relic, id));
                var frame = b.GetComponent<Outline>();
                // The kept option gets a thick gold outline and the others a thin brown one.
                frame.effectColor = keep ? new Color(1, .82f, .4f) : new Color(.4f, .29f, .18f);
                frame.effectDistance = keep ? new Vector2(5, 5) : new Vector2(2, 2);
                var pivot = new Vector2(0f, .5f);
                // Gun icons use a wide 104x56 box and the other slots a 64x64 square. Closed
                // options are darkened, and "ui_slot" is used when the item has no icon.
                var ic = UiKit.Img(b.transform, "Icon", pivot, new Vector2(14,0), slot == 0 ? new Vector2(104,56) : new Vector2(64,64), open ? Color.white : new Color(.14f,.12f,.10f), Art.TryGet(Content.ItemIcon(id)) ?? Art.Get("ui_slot")); ic.rectTransform.pivot = pivot; ic.preserveAspect = true;
                float tx = slot == 0 ? 130f : 92f;
                float bw = 286 - tx - 12;
                // An open option's name is centred in the full card height; a closed one is pushed
                // to the top half to leave room for the lock line.
                Txt(Content.ItemName(id), Art.Title, 21, open ? UiKit.Paper : new Color(.55f,.5f,.45f), new Vector2(tx, open ? -8 : -10), new Vector2(bw, open ? 108f : 54), open ? TextAnchor.MiddleLeft : TextAnchor.LowerLeft, on: b.transform);
                if (!open) {
                    var lk = Art.TryGet("ui_lock"); if (lk != null) UiKit.Img(b.transform, "Lock", kitTL, new Vector2(tx, -70), new Vector2(24,24), Color.white, lk).rectTransform.pivot = kitTL;
                    // The count assumes slot n needs n+1 boss wins. Slot 2 with 1 win reads "beat
                    // 2 more bosses", and exactly one left drops the "es".
                    int left = slot + 1 - Content.Wins(h.id);
                    Txt("beat " + left + " more boss" + (left == 1 ? "" : "es"), Art.Body, 17, new Color(1,.6f,.45f), new Vector2(tx+30, -68), new Vector2(bw - 30, 28), TextAnchor.MiddleLeft, on: b.transform);
                }
                else if (keep) { var tk = Art.TryGet("ui_tick"); if (tk != null) UiKit.Img(b.transform, "Tick", new Vector2(1,0), new Vector2(-10,10), new Vector2(30,30), Color.white, tk).rectTransform.pivot = new Vector2(1,0); }
            }
            // heroLoadout[slot] must be a valid index into this slot's options.
            string chosen = opts[heroLoadout[slot]];
            // Builds one rich-text summary line per slot with colour tags.
            lines.AppendLine((slot == 0 ? "<color=#E0A040>GUN</color>" : slot == 1 ? "<color=#E0A040>HAT</color>" : "<color=#E0A040>AMULET</color>") + "   <color=#FFDB8C>" + Content.ItemName(chosen) + "</color>   " + Content.ItemText(chosen));
        }
        // the active utility, its own card under the three columns
        float top = -450;
        // Heroes without a utility get no ACTIVE card, and the kit is 98 shorter.
        if (h.utility != null) {
            var u = Content.Utility(h.utility);
            Txt("ACTIVE", Art.Title, 22, new Color(.55f,.85f,1), new Vector2(0, top-12), new Vector2(160,40));
            var ub = UiKit.Img(heroKit, "Util", kitTL, new Vector2(186, top), new Vector2(64,64), Color.white, Art.TryGet(u.sprite)); ub.rectTransform.pivot = kitTL; ub.preserveAspect = true;
            // The utility icon joins kitSlots so it can show a tooltip like the item cards.
            kitSlots.Add((ub.rectTransform, ItemKind.Utility, h.utility));
            Txt(u.name + "  [Space]", Art.Title, 21, UiKit.Paper, new Vector2(264, top-12), new Vector2(480,40));
            lines.AppendLine("<color=#70C8F0>ACTIVE</color>   <color=#FFDB8C>" + u.name + "</color>   " + u.desc);
        }
        // The last line always lists the perk and the starting keys and dynamite, with "key"
        // pluralised unless there is exactly one.
        lines.Append("<color=#D0C0A0>ALWAYS</color>   " + h.perk + string.Format("   ·   {0} key{1}, {2} dynamite", h.keys, h.keys == 1 ? "" : "s", h.dynamite));
        heroLines.text = "";
        float kitH = 424 + (h.utility != null ? 98 : 0);
        const float kitW = 756;
        // Centres the 756-wide kit inside the 822-wide kit board, whose top is at -136. Without a
        // utility, kitH is 424, giving x = 580 + 33 = 613 and y = -136 - 105 = -241; with a
        // utility, kitH is 522 and y = -192.
        heroKit.anchoredPosition = new Vector2(580 + Mathf.Round((822 - kitW) * .5f), -136 - Mathf.Round((634 - kitH) * .5f));
    }
    // The kit's own lines: top-left pinned, best fit, on the kit unless another parent is named.
    Text Txt(string text, Font f, int size, Color c, Vector2 pos, Vector2 box, TextAnchor a = TextAnchor.UpperLeft, Transform on = null) =>
        new CLine { TL = kitTL, screens = this }.Line(on ?? heroKit, text, f, size, c, pos, box, a);
    void StartHero() {
        var h = Content.Heroes[heroSel];
        // A locked hero is refused with the fail sound and nothing is saved.
        if (Content.HeroLocked(h, null)) { Snd.Play("Fail", .5f, 1.3f, .06f, 0); return; }
        // Saves the hero id read by ShowHeroSelect next time, and stores the loadout, before
        // hiding the panel.
        PlayerPrefs.SetString("hero", h.id);
        Meta.SetLoadout(h, heroLoadout);
        heroes.gameObject.SetActive(false);
        // The loadout array is cloned, so later picks on this screen do not change the array
        // handed to the run or the town switch.
        if (heroTown) { GameRoot.I.SwitchTownHero(h, (int[])heroLoadout.Clone()); return; }
        GameRoot.I.NewRun(heroSeed, h, (int[])heroLoadout.Clone());
    }
}
}
