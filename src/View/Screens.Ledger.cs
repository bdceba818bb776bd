using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Rogue.Sim;

namespace Rogue.View
{
    // Menus + the Route/After screen. Plain code-built panels.
    public partial class Screens
    {
        /// <summary>
        /// True only once BuildLedger has created the panel and it is currently active, so it is
        /// safe to query before the ledger exists.
        /// </summary>
        public bool LedgerOpen { get { return ledger != null && ledger.gameObject.activeSelf; } }

        /// <summary>
        /// Builds the panel shell once: title, one tab button per entry in LedgerTabName, and a
        /// Back button; page contents are built later by ShowLedger. Tabs sit 256 units apart with
        /// index 3 at the centre, so tab 0 is at -768 and tab 6 would be at +768.
        /// </summary>
        private void BuildLedger()
        {
            ledger = Panel("Ledger", new Color(0.09f, 0.045f, 0.03f, 1f));
            UiKit.Txt(ledger, "T", "THE LEDGER", Art.Poster, 64, UiKit.Paper, new Vector2(0.5f, 1f), new Vector2(0, -40f), new Vector2(1600, 80), TextAnchor.MiddleCenter, true);
            for (var i = 0; i < LedgerTabName.Length; i++)
            {
                // Each lambda needs its own copy of the index; capturing the loop variable
                // directly would give every button the value it has after the loop ends.
                int tab = i;
                ledgerTabs.Add(UiKit.Btn(ledger, LedgerTabName[i], new Vector2(0.5f, 1f), new Vector2((i - 3) * 256f, -132f), new Vector2(246, 60), () => { ledgerTab = tab; ShowLedger(true); Snd.Play("UiMove", 0.6f, 1f, 0.06f, 0f); }, 20));
            }
            UiKit.Btn(ledger, "Back  [Esc]", new Vector2(0.5f, 0), new Vector2(0, 40), new Vector2(360, 64), () => ShowLedger(false), 28);
            // The panel starts hidden and is only shown through ShowLedger(true).
            ledger.gameObject.SetActive(false);
        }

        // `on`: build contents; else just hide.
        public void ShowLedger(bool on)
        {
            // Raised to the top even when hiding, so a later show needs no extra reorder.
            ledger.SetAsLastSibling(); // draw over everything else
            ledger.gameObject.SetActive(on);
            if (!on) return;
            // Every show rebuilds the page from scratch, so the previous grid, tooltip and hint
            // objects are destroyed first.
            if (ledgerView != null) UnityEngine.Object.Destroy(ledgerView.gameObject);
            if (ledgerTip != null) UnityEngine.Object.Destroy(ledgerTip.gameObject);
            if (ledgerHint != null) UnityEngine.Object.Destroy(ledgerHint.gameObject);
            // Old slots are dropped so hover tests see only this page, and hover is reset so the
            // next UpdateLedger treats whatever is under the pointer as new.
            ledgerSlots.Clear();
            ledgerHover = null;
            ClearLocks();
            for (var i = 0; i < ledgerTabs.Count; i++) // gold outline on the active tab
            {
                // Tabs without an Outline component are skipped rather than failing.
                var o = ledgerTabs[i].GetComponent<Outline>();
                bool on2 = i == ledgerTab;
                if (o != null)
                {
                    o.effectColor = on2 ? new Color(1f, 0.82f, 0.4f) : new Color(0.45f, 0.33f, 0.2f); o.effectDistance = on2 ? new Vector2(5, 5) : new Vector2(2, 2);
                }
            }

            // The grid can be taller than the panel: a masked viewport, scrolled by touch or wheel.
            ledgerView = UiKit.Rect(ledger, "View", new Vector2(0f, 1f), new Vector2(60f, -212f), new Vector2(1800, 740), new Vector2(0f, 1f));
            // RectMask2D clips the grid to the 1800x740 view, so scrolled-off rows are hidden.
            ledgerView.gameObject.AddComponent<RectMask2D>();
            // The grid is anchored top-left inside the view; scrolling only changes its
            // anchoredPosition.y.
            ledgerGrid = UiKit.Rect(ledgerView, "Grid", new Vector2(0f, 1f), Vector2.zero, new Vector2(1800, 740), new Vector2(0f, 1f));
            // gy is a downward-running y cursor (negative means lower) shared by Section and the
            // page builders; open and total count unlocked and all slots.
            float gy = -6f; int total = 0, open = 0;

            // Lays a list out as centred rows of at most 12 slots under an optional header,
            // records a LedgerSlot for each, and moves gy below the block.
            void Section(string head, Color headCol, List<(ItemKind kind, string id, string csv, Rarity rarity, bool starter)> list, float w, float h)
            {
                const int perRow = 12, gap = 6;
                // A null head skips both the header text and its 34 units of height.
                if (head != null)
                {
                    UiKit.Txt2(ledgerGrid, head, Art.Title, Art.Body, 24, headCol, new Vector2(0, gy), out float hw);
                    gy -= 34f;
                }
                for (var i = 0; i < list.Count; i += perRow)
                {
                    int n = Mathf.Min(perRow, list.Count - i);
                    // Rows are centred on the grid's middle anchor. For a full row of 150-wide
                    // slots: totalW = 12*150 + 11*6 = 1866, rowX = -933 + 75 = -858, and the last
                    // slot lands at -858 + 11*156 = 858.
                    float totalW = n * w + (n - 1) * gap, rowX = -totalW / 2f + w / 2f;
                    for (var j = 0; j < n; j++)
                    {
                        var (kind, id, csv, rarity, starter) = list[i + j];
                        var p = UiKit.Img(ledgerGrid, "Slot", new Vector2(0.5f, 1f), new Vector2(rowX + j * (w + gap), gy), new Vector2(w, h), Art.C(Content.RarityColor(rarity)), null);
                        p.preserveAspect = true;
                        p.type = Image.Type.Filled; p.fillMethod = Image.FillMethod.Horizontal; p.fillAmount = 1f;
                        // Utilities count as owned through Meta; every other kind counts once Save
                        // reports it discovered.
                        bool have = kind == ItemKind.Utility ? Meta.HasUtility(id) : Save.Discovered(id);
                        string how = ""; // one line on how it was unlocked
                        var deed = Content.DeedFor(id);
                        // The unlock line is overwritten in order: a deed first, then any biome
                        // reward, then the starter-weapon note. The last match wins.
                        if (deed != null) how = (have ? "Unlocked: " : "LOCKED: ") + deed.desc;
                        foreach (var bm in Content.Biomes)
                        {
                            var nm = have || Meta.HasSeen("biome:" + bm.key) ? bm.name : "? ? ?"; // a gear reward shows its biome only once you've glimpsed one
                            if (bm.unlockWeapon == id) how = (have ? "Unlocked: " : "LOCKED: ") + "beat a boss of " + nm + ".";
                            // If one id is both a biome's weapon and bonus reward, the "both
                            // bosses" text wins, and a later biome overrides an earlier one.
                            if (bm.unlockBonus == id) how = (have ? "Unlocked: " : "LOCKED: ") + "beat both bosses of " + nm + ".";
                        }
                        if (kind == ItemKind.Weapon && Content.Weapon(id).starter) foreach (var hero in Content.Heroes) if (Array.IndexOf(hero.weapons, id) >= 0) how = "Only " + hero.name + " carries it.";
                        // Items with art show it only when owned; locked ones get the dark lock
                        // sprite. Owned items without art keep their rarity-coloured plain slot.
                        if (csv != null) { p.sprite = Art.TryGet(have ? csv : "ui_lock"); p.color = have ? Color.white : new Color(0.12f, 0.11f, 0.1f); }
                        else if (!have) { p.sprite = Art.TryGet("ui_lock"); p.color = new Color(0.12f, 0.11f, 0.1f); }
                        // locked and fresh are always opposites here. A locked slot has no title,
                        // sub or icon, which routes UpdateLedger into the shadowed card; its body
                        // holds only the unlock line.
                        ledgerSlots.Add(new LedgerSlot { rt = p.rectTransform, kind = kind, id = id, locked = !have, fresh = have,
                            title = have ? Hud.ItemName(kind, id, true) : null, sub = have ? Hud.KindName(kind, id) : null, body = (have ? (Hud.Describe(kind, id) ?? "") + "\n" : "") + how,
                            icon = have ? Art.TryGet(csv != null ? Hud.ItemSprite(kind, id) : "ui_lock") : null });
                        // total increments for every slot; only open depends on ownership.
                        if (have) open++; total++;
                    }
                    // Rows step by slot height plus 8, slightly more than the 6-unit horizontal
                    // gap.
                    gy -= h + 8f;
                }
                // Extra 16 units separate one section from the next.
                gy -= 16f;
            }

            // A text line on the tooltip card, in card coords.
            Text TipLine(Font font, int size, Color col, float ox, float oy, float w, float h)
            {
                // Parents to the current ledgerTip, so it may only be called after ledgerTip is
                // assigned below.
                return UiKit.Txt(ledgerTip, "TT", "", font, size, col, new Vector2(0, 1f), new Vector2(ox, oy), new Vector2(w, h), TextAnchor.UpperLeft, false);
            }

            // The biome page sets gy to 0, which makes ledgerMax 0 below (10 - 740 < 0), so this
            // page never scrolls.
            if (ledgerTab == 5) { WikiBiomesPage(ledgerGrid); gy = 0; } // page 6: the biomes
            else if (ledgerTab >= 3) gy = BuildWiki(ledgerTab, 1800f); // pages 4-5
            else if (ledgerTab == 0)
            {
                var starters = new List<(ItemKind, string, string, Rarity, bool)>();
                var finds = new List<(ItemKind, string, string, Rarity, bool)>();
                // Sorted by rarity then name before splitting, so each section keeps that order.
                foreach (var w in Content.Weapons.OrderBy(x => (int)x.rarity).ThenBy(x => x.name))
                    (w.starter ? starters : finds).Add((ItemKind.Weapon, w.id, w.Sprite, w.rarity, w.starter)); // starters first, then finds, each by rarity
                Section("RIDERS' OWN", new Color(0.8f, 0.75f, 0.65f), starters, 150f, 86);
                Section("FOUND ON THE TRAIL", UiKit.Brass, finds, 150f, 86);
            }
            else if (ledgerTab == 1)
            {
                var us = new List<(ItemKind, string, string, Rarity, bool)>();
                // Retired utilities never appear.
                foreach (var u in Content.Utilities.Where(x => !x.retired).OrderBy(x => (int)x.rarity).ThenBy(x => x.name))
                    us.Add((ItemKind.Utility, u.id, u.sprite, u.rarity, false));
                Section(null, Color.white, us, 104, 104);
            }
            else
            {
                var rl = new List<(ItemKind, string, string, Rarity, bool)>();
                // Relics tagged "quest" are left out; any relic with a hero is flagged as a
                // starter.
                foreach (var r in Content.Relics.Where(x => x.hero != "quest").OrderBy(x => (int)x.rarity).ThenBy(x => x.name))
                    rl.Add((ItemKind.Relic, r.id, r.Sprite, r.rarity, r.hero != null));
                Section(null, Color.white, rl, 96, 96);
            }
            gy -= 10f;
            // The new grid starts at y 0, so the scroll offset resets to match.
            ledgerScroll = 0f;
            // Scroll range is how far content runs past the 740-unit view; e.g. gy = -1210 gives
            // 1210 - 740 = 470.
            ledgerMax = Mathf.Max(0f, -gy - 740f);

            // One hover tooltip for the whole ledger, shown/moved by UpdateLedger. Panel skin when there is one, else a brass outline.
            var tip = UiKit.Img(ledgerGrid, "Tip", new Vector2(0, 0), Vector2.zero, new Vector2(700, 400), new Color(0.06f, 0.035f, 0.02f, 0.98f),
                Art.TryGet("ui_panel9"));
            // Top-left pivot lets the position computed in UpdateLedger be the card's top-left
            // corner.
            tip.rectTransform.pivot = new Vector2(0f, 1f); tip.preserveAspect = false;
            // The nine-slice skin is drawn untinted; without it the dark fill gets a brass outline
            // instead.
            if (tip.sprite != null) { tip.type = Image.Type.Sliced; tip.color = Color.white; } else tip.gameObject.AddComponent<Outline>().effectColor = UiKit.Brass;
            ledgerTip = tip.rectTransform;
            // Moved out of the grid so the tooltip is neither clipped by the mask nor scrolled
            // with the grid; false keeps its local layout values.
            ledgerTip.SetParent(ledger, false);
            ledgerTip.anchorMin = ledgerTip.anchorMax = Vector2.zero; // card coords are top-left
            ledgerIcon = UiKit.Img(ledgerTip, "Icon", new Vector2(0f, 1f), new Vector2(22, -22), new Vector2(96, 96), Color.white, null);
            ledgerIcon.rectTransform.pivot = new Vector2(0f, 1f);
            ledgerIcon.preserveAspect = true;
            ledgerName = TipLine(Art.Title, 32, UiKit.Paper, 136, -18, 540, 44);
            ledgerKind = TipLine(Art.Body, 22, UiKit.Paper, 136, -66, 540, 28);
            ledgerDesc = TipLine(Art.Body, 22, new Color(0.94f, 0.9f, 0.82f), 22, -128, 656, 216);
            ledgerLock = TipLine(Art.Body, 22, new Color(1f, 0.6f, 0.45f), 22, -352, 656, 30);
            // Hidden until UpdateLedger finds a hovered slot.
            ledgerTip.gameObject.SetActive(false);
        }

        // How the item is unlocked, for the tooltip.
        private static string LedgerHow(LedgerSlot hit, bool locked)
        {
            string how = "";
            var dd = Content.DeedFor(hit.id); if (dd != null) how = (locked ? "LOCKED: " : "Unlocked: ") + dd.desc;
            foreach (var bm in Content.Biomes)
            {
                var nm = locked && !Meta.HasSeen("biome:" + bm.key) ? "? ? ?" : bm.name;
                if (bm.unlockWeapon == hit.id) how = (locked ? "LOCKED: " : "Unlocked: ") + "beat a boss of " + nm + ".";
                if (bm.unlockBonus == hit.id) how = (locked ? "LOCKED: " : "Unlocked: ") + "beat both bosses of " + nm + ".";
            }
            if (hit.kind == ItemKind.Weapon && Content.Weapon(hit.id).starter)
                foreach (var hero in Content.Heroes) if (Array.IndexOf(hero.weapons, hit.id) >= 0) how = "Only " + hero.name + " carries it.";
            return how;
        }

        // Locked-slot updates, scrolling, then the one card tooltip driven from the pointer.
        void UpdateLedger()
        {
            // TouchPad takes over as the pointer source whenever it is on.
            var m = Mouse.current; bool touch = TouchPad.On;
            UpdateLocks(ledgerView);
            // Reads as (no mouse and no touch) or no tooltip; either case leaves nothing to hover.
            if (m == null && !touch || ledgerTip == null) return;
            Vector2 mp = touch ? TouchPad.pointer : m.position.ReadValue();
            // Pages that outgrow the view scroll by drag or wheel.
            float wheel = touch ? 0f : m.scroll.ReadValue().y;
            if (touch && TouchPad.touching && ledgerMax > 0f && TouchPad.drag.y != 0f)
            {
                // Drag arrives in screen pixels and is divided by the panel's world scale to get
                // canvas units; the 0.01 floor avoids dividing by zero. Upward drag raises the
                // grid and shows lower rows.
                ledgerScroll = Mathf.Clamp(ledgerScroll + TouchPad.drag.y / Mathf.Max(0.01f, ledger.lossyScale.y), 0f, ledgerMax);
                ledgerGrid.anchoredPosition = new Vector2(0f, ledgerScroll);
            }
            if (wheel != 0f && ledgerMax > 0f)
            {
                // Each wheel event moves a fixed 110 units whatever its magnitude; wheel up lowers
                // the offset toward the top.
                ledgerScroll = Mathf.Clamp(ledgerScroll - Mathf.Sign(wheel) * 110f, 0f, ledgerMax);
                ledgerGrid.anchoredPosition = new Vector2(0f, ledgerScroll);
            }
            LedgerSlot hit = null; // only cards inside the view count
            // The view check first keeps slots scrolled outside the mask from catching the
            // pointer.
            if (RectTransformUtility.RectangleContainsScreenPoint(ledgerView, mp))
                foreach (var li in ledgerSlots) if (RectTransformUtility.RectangleContainsScreenPoint(li.rt, mp)) { hit = li; break; }
            // Card contents change only when the hovered slot changes; placement below runs every
            // frame.
            if (hit != ledgerHover)
            {
                ledgerHover = hit; ledgerTip.gameObject.SetActive(hit != null);
                if (hit != null)
                {
                    // Returning here skips the placement below on this frame; the card is placed
                    // on the next call.
                    if (hit.title != null) // named
                    {
                        ledgerIcon.sprite = hit.icon; ledgerIcon.color = Color.white;
                        ledgerName.text = hit.title; ledgerName.color = UiKit.Paper;
                        ledgerKind.text = hit.sub; ledgerKind.color = new Color(1f, 0.86f, 0.5f);
                        UiKit.StatGrid(ref ledgerGrid2, ledgerTip, new Vector2(0f, 1f), Vector2.zero, null, 1f, 21, 330, 165, 30);
                        ledgerDesc.rectTransform.anchoredPosition = new Vector2(22f, -128f);
                        ledgerDesc.rectTransform.sizeDelta = new Vector2(656f, 216f); // back to full width
                        ledgerTip.sizeDelta = new Vector2(700, 400);
                        ledgerDesc.text = hit.body;
                        ledgerLock.text = "";
                        return;
                    }
                    else if (hit.locked || hit.fresh) // still shadowed
                    {
                        ledgerIcon.sprite = Art.TryGet("ui_lock"); ledgerIcon.color = Color.white;
                        ledgerName.text = "? ? ?"; ledgerName.color = UiKit.Paper;
                        ledgerKind.text = hit.locked ? "Locked" : "";
                        ledgerKind.color = new Color(1f, 0.6f, 0.45f);
                        UiKit.StatGrid(ref ledgerGrid2, ledgerTip, new Vector2(0f, 1f), Vector2.zero, null, 1f, 21, 330, 165, 30);
                        ledgerDesc.text = "";
                        // The lock line moves up under the header to fit the 190-tall card.
                        ledgerLock.rectTransform.anchoredPosition = new Vector2(22f, -134f);
                        ledgerLock.text = hit.locked ? LedgerHow(hit, true) : "";
                        ledgerLock.color = new Color(1f, 0.6f, 0.45f);
                        ledgerTip.sizeDelta = new Vector2(700, 190);
                        return;
                    }
                    else
                    {
                        ledgerTip.sizeDelta = new Vector2(700, 400);
                        ledgerLock.rectTransform.anchoredPosition = new Vector2(22f, -352f); // full-tooltip height
                        // The hovered item's name, kind line, effect text, rarity and sprite all
                        // come from this one call.
                        Hud.Describe(hit.kind, hit.id, out string nm, out string kd, out _, out string fx, out Rarity rr, out string sprite);
                        Color rc = Art.C(Content.RarityColor(rr));
                        // Icon darkens if the slot is locked.
                        ledgerIcon.sprite = Art.TryGet(sprite); ledgerIcon.color = hit.locked ? new Color(0.2f, 0.17f, 0.15f) : Color.white;
                        ledgerName.text = nm; ledgerName.color = rc;
                        ledgerKind.text = kd; ledgerKind.color = rc;
                        bool isWeapon = hit.kind == ItemKind.Weapon;
                        float statsH = UiKit.StatGrid(ref ledgerGrid2, ledgerTip, new Vector2(0f, 1f), new Vector2(22f, -104f), isWeapon ? Content.Weapon(hit.id) : null, 1f, 20, 320, 160, 28);
                        // For weapons the description sits under the stat grid: statsH = 120 gives
                        // y = -232 and height 340 - 120 - 104 = 116.
                        ledgerDesc.rectTransform.anchoredPosition = new Vector2(22f, isWeapon ? -104f - statsH - 8f : -128f);
                        ledgerDesc.rectTransform.sizeDelta = new Vector2(656f, isWeapon ? 340f - statsH - 104f : 216f);
                        ledgerDesc.text = fx;
                        // Text is built as unlocked, because this branch only handles named
                        // entries.
                        ledgerLock.text = LedgerHow(hit, false);
                        ledgerLock.color = new Color(0.7f, 0.95f, 0.6f);
                    }
                }
            }
            if (ledgerHover != null)
            {
                // Cursor px -> RootCanvas (Screen Overlay) units; flip so it hangs below/right of the cursor, clamped on-screen.
                float r = root.rect.width / Screen.width;
                // With a 1920-wide root on a 3840-pixel screen, r = 0.5. The card then hangs 26
                // units right of and 18 below the cursor.
                var pos = mp * r + new Vector2(26, -18);
                // Keeps the 700-wide card plus margin inside the right edge.
                pos.x = Mathf.Min(pos.x, root.rect.width - 720f);
                // With a top-left pivot and a bottom-left anchor, y of at least 420 keeps the
                // 400-tall card above the bottom.
                pos.y = Mathf.Max(pos.y, 420f);
                ledgerTip.anchoredPosition = pos;
                ledgerTip.SetAsLastSibling();
            }
        }

        // An icon + name + paragraph readout of whatever's under the pointer in the loadout row.
        void UpdateHeroTip()
        {
            // Mouse only; with no mouse or no tooltip built, nothing is shown.
            var m = Mouse.current;
            if (m == null || heroTip == null) return;
            var mp = m.position.ReadValue();
            int hit = -1;
            if (heroKit.gameObject.activeSelf)
                for (var i = 0; i < kitSlots.Count; i++)
                    if (kitSlots[i].rt != null && RectTransformUtility.RectangleContainsScreenPoint(kitSlots[i].rt, mp)) hit = i;
            heroTip.gameObject.SetActive(hit >= 0);
            if (hit < 0) return;
            // What sits in that kit slot.
            Hud.Describe(kitSlots[hit].kind, kitSlots[hit].id, out var nm, out var kd, out _, out var fx, out var rr, out var sprite);
            heroTipIcon.sprite = Art.TryGet(sprite);
            heroTipName.text = nm;
            // Weapons get a stat block above the description.
            bool isWeapon = kitSlots[hit].kind == ItemKind.Weapon;
            float statsH = UiKit.StatGrid(ref heroTipGrid, heroTip, new Vector2(0f, 1f), new Vector2(20f, -100f), isWeapon ? Content.Weapon(kitSlots[hit].id) : null, 1f, 20, 300, 150f, 28);
            // Weapons get an 8-unit gap under their stats. For example, statsH = 90 puts the text
            // at y = -198; other items have statsH from a null weapon.
            heroTipDesc.rectTransform.anchoredPosition = new Vector2(20f, -100f - statsH - (isWeapon ? 8 : 0));
            heroTipDesc.text = fx;
            // Cursor px -> RootCanvas (Screen Overlay) units; flip below/right of the cursor, clamped on-screen.
            float r = root.rect.width / Screen.width;
            var pos = mp * r + new Vector2(26, -18);
            // A narrower margin than the ledger card, since this card is smaller.
            pos.x = Mathf.Min(pos.x, root.rect.width - 660f);
            pos.y = Mathf.Max(pos.y, 420f);
            heroTip.anchoredPosition = pos;
            heroTip.SetAsLastSibling();
        }

        private void UpdateMenus()
        {
            // Overlays are checked in priority order; the first open one takes Esc and the rest of
            // the frame.
            var kb = Keyboard.current;
            bool esc = kb != null && kb.escapeKey.wasPressedThisFrame;

            if (ConfirmOpen) { if (esc) CloseConfirm(); return; }
            if (ControlsOpen) { if (esc) ShowControls(false); return; }
            if (SettingsOpen) { if (esc) ShowSettings(false); return; }
            if (LedgerOpen) { if (esc) ShowLedger(false); else UpdateLedger(); return; }
            if (DeedsOpen) { if (esc) ShowDeeds(false); else UpdateDeeds(); return; }
            // The hero select needs a keyboard for everything below.
            if (!HeroSelectOpen || kb == null) return;
            if (kb.escapeKey.wasPressedThisFrame) { heroes.gameObject.SetActive(false); return; }
            // Managing the kit at the bedroll: no A/D/W/S, only Enter starts.
            if (!heroTown)
            {
                // Left and right step by one; up and down step by two. Enter returns early, so a
                // W/S press in the same frame is ignored.
                if (kb.aKey.wasPressedThisFrame || kb.leftArrowKey.wasPressedThisFrame) SelectHero(heroSel - 1);
                if (kb.dKey.wasPressedThisFrame || kb.rightArrowKey.wasPressedThisFrame) SelectHero(heroSel + 1);
                if (kb.enterKey.wasPressedThisFrame || kb.spaceKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame) { StartHero(); return; }
                if (kb.wKey.wasPressedThisFrame || kb.upArrowKey.wasPressedThisFrame) SelectHero(heroSel - 2);
                if (kb.sKey.wasPressedThisFrame || kb.downArrowKey.wasPressedThisFrame) SelectHero(heroSel + 2);
            }
            else
            {
                // The Enter that closed the rider's talk opened this select in the same frame: wait for a fresh one.
                if (Clock.Now > heroT0 && (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame)) { StartHero(); return; }
            }

            // Seconds since the select opened; drives the idle animation and the Enter guard
            // above.
            float tIdle = Clock.Now - heroT0;
            string packSpr = WorldView.HeroSkin(Content.Heroes[heroSel], heroLoadout[1]);
            // Eight idle frames at 9 per second: tIdle = 1.0 gives (int)9 & 7 = 1. Falls back to
            // the still pose, then to the PONCHO sprite, if a frame is missing.
            heroBig.sprite = Art.Char(packSpr, Vector2.down, (int)(tIdle * 9f) & 7) ?? Art.Char(packSpr, Vector2.down, -1) ?? Art.Char("PONCHO", Vector2.down, -1);
            UpdateHeroTip(); // what's under the pointer in the loadout row
            for (var i = 0; i < heroCards.Count; i++)
            {
                bool sel = i == heroSel;
                // Lock state is re-checked every frame, so heads and lock icons follow unlocks
                // without a rebuild.
                bool locked = Content.HeroLocked(Content.Heroes[i], null);
                heroHeads[i].color = locked ? new Color(0.1f, 0.08f, 0.07f) : sel ? Color.white : new Color(0.5f, 0.45f, 0.4f);
                if (heroLocks[i] != null) heroLocks[i].enabled = locked;
                var o = heroCards[i].GetComponent<Outline>();
                // Same gold/brown outline scheme as the ledger tabs.
                o.effectColor = sel ? new Color(1f, 0.82f, 0.4f) : new Color(0.45f, 0.33f, 0.2f); o.effectDistance = sel ? new Vector2(5, 5) : new Vector2(2, 2);
            }
        }

        /// <summary>
        /// Tears down the route screen and resets every reference to it, so a later build starts
        /// fresh; -1 means nothing is selected.
        /// </summary>
        private void ClearRoute()
        {
            // Destroy takes effect at the end of the frame, but nulling the fields stops any
            // further use of the old objects.
            if (routeRoot != null) UnityEngine.Object.Destroy(routeRoot.gameObject);
            routeRoot = null;
            routeMap = null;
            routeCg = null;
            routeNotes.Clear();
            routeOpts = null;
            routePick = null;
            routeSel = -1;
        }
    }
}
