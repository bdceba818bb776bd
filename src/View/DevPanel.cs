/*
 * Runs the developer test panel: the constructor builds a hidden canvas once, and Show binds a
 * World and draws the main menu. Each menu, the main one and the Give, Spawn, Places and Jumps
 * submenus, is a list of label and action pairs handed to Page, which replaces the previous page
 * of buttons. Toggle rows flip flags on GameRoot and redraw the main menu. Show must come before
 * any row is clicked, since the rows call into the bound World, and Update has to be called each
 * frame so Escape or F10 can close the panel.
 */
using System;
using System.Collections.Generic;
using Rogue.Sim;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Rogue.View
{
    /// <summary>
    /// The developer test panel, opened with F10 in developer mode while playing: refills,
    /// cheats, items, enemies, places on the floor and jumps to any biome. The game waits
    /// while it is open; Escape or F10 closes it.
    /// </summary>
    public class DevPanel
    {
        readonly GameRoot root;
        readonly Canvas canvas;
        readonly RectTransform panel;
        readonly Text head, status;
        RectTransform page;
        /// <summary>
        /// Set by Show; the row actions read it when clicked, not when their page is built.
        /// </summary>
        World w;
        public bool Open { get; private set; }

        public DevPanel(GameRoot root)
        {
            this.root = root;
            canvas = UiKit.Canvas("DevPanel", 50);
            var bg = UiKit.Img((RectTransform)canvas.transform, "Panel", new Vector2(.5f, .5f), Vector2.zero,
                               new Vector2(1560, 940), new Color(.07f, .04f, .025f, .96f), Art.TryGet("ui_panel9"));
            bg.preserveAspect = false;
            // Makes the background catch clicks, so clicks that miss a button do not reach
            // whatever lies behind the panel.
            bg.raycastTarget = true;
            // With the sliced sprite the tint turns white so the sprite's own colours show;
            // without it, a brass outline marks the edge of the plain rectangle.
            if (bg.sprite != null) { bg.type = Image.Type.Sliced; bg.color = Color.white; }
            else bg.gameObject.AddComponent<Outline>().effectColor = UiKit.Brass;
            panel = bg.rectTransform;
            head = UiKit.Txt(panel, "Head", "", Art.Title, 40, UiKit.Brass, new Vector2(.5f, 1), new Vector2(0, -44), new Vector2(1400, 56));
            status = UiKit.Txt(panel, "Status", "", Art.Body, 24, UiKit.Paper, new Vector2(.5f, 0), new Vector2(0, 96), new Vector2(1400, 36));
            // The panel stays hidden until Show.
            canvas.gameObject.SetActive(false);
        }

        public void Show(World world)
        {
            w = world;
            Open = true;
            canvas.gameObject.SetActive(true);
            status.text = "";
            Main();
        }

        public void Close()
        {
            Open = false;
            canvas.gameObject.SetActive(false);
        }

        public void Update(Keyboard kb)
        {
            // kb is null when no keyboard is present.
            if (kb != null && (kb.escapeKey.wasPressedThisFrame || kb.f10Key.wasPressedThisFrame)) Close();
        }

        void Main()
        {
            var rows = new List<(string, Action)>
            {
                ("Refill", () => { w.DevRefill(); status.text = "Hearts, keys, dynamite, ammo and the item topped up; +500 gold."; }),
                ("Clear room", () => { w.ForceClearRoom(); status.text = "Room cleared."; }),
                ("Papers +5", () => { w.DevPapers(5); status.text = "Five papers dropped beside you."; }),
                ("Bounty on this boss", () => { string s = w.DevBounty(); status.text = s != null ? "Bounty: " + s : "No boss on this floor."; }),
                ("God mode: " + Screens.On(root.god), () => { root.god = !root.god; Main(); }),
                ("One shot: " + Screens.On(root.oneShot), () => { root.oneShot = !root.oneShot; Main(); }),
                ("Autoplay: " + Screens.On(root.autoplay), () => { root.autoplay = !root.autoplay; Main(); }),
                ("Give weapon", () => Give(ItemKind.Weapon)),
                ("Give relic", () => Give(ItemKind.Relic)),
                ("Give item", () => Give(ItemKind.Utility)),
                ("Spawn enemies", Spawn),
                ("Go to place", Places),
                ("Jump to biome", Jumps),
                ("Replay opening", () => { Close(); root.DevReplayOpening(); }),
                ("Close  [F10]", Close),
            };
            Page("TEST PANEL", rows, 0, false);
        }

        void Give(ItemKind kind)
        {
            var rows = new List<(string, Action)>();
            // The status line shows whatever DevGive returns for the chosen id.
            void Add(string id, string name) => rows.Add((name, () => status.text = "Given: " + w.DevGive(kind, id)));
            if (kind == ItemKind.Weapon) foreach (var d in Content.Weapons) Add(d.id, d.name);
            else if (kind == ItemKind.Relic) foreach (var d in Content.Relics) Add(d.id, d.name);
            else foreach (var d in Content.Utilities) Add(d.id, d.name);
            // Utility items get the same name as their button; other kinds use the upper-cased
            // kind, so Relic gives "GIVE RELIC".
            Page(kind == ItemKind.Utility ? "GIVE ITEM" : "GIVE " + kind.ToString().ToUpperInvariant(), rows, 0, true);
        }

        void Spawn()
        {
            var rows = new List<(string, Action)>();
            foreach (var d in Content.Enemies)
            {
                // Bosses are left out of this list.
                if (d.boss) continue;
                // The row's action reads these two values when it is clicked.
                string id = d.id, name = d.name;
                rows.Add((name, () => status.text = "Spawned " + w.DevSpawn(id, 3) + " x " + name + "."));
            }
            Page("SPAWN THREE OF", rows, 0, true);
        }

        void Places()
        {
            var rows = new List<(string, Action)>();
            // Each pair's value is the button label. A successful DevGoto is followed by DevMoved
            // and closes the panel; a failure keeps the panel open and reports the failure.
            foreach (var (key, value) in w.DevPlaces())
                rows.Add((value, () => { if (w.DevGoto(key)) { root.DevMoved(); Close(); } else status.text = "Can't go to " + value + "."; }));
            Page("GO TO", rows, 0, true);
        }

        void Jumps()
        {
            var rows = new List<(string, Action)>();
            void Jump(string label, string key, string boss, bool lake, string place) =>
                rows.Add((label, () => { Close(); root.DevJump(key, boss, lake, place); }));
            foreach (var b in Content.Biomes)
            {
                Jump(b.name, b.key, null, false, null);
                // Every biome gets a plain row and a row for its boss. A second boss adds one more
                // row, and the bayou adds a lake row, so a bayou with two bosses gives four rows.
                Jump(b.name + ": " + Content.Enemy(b.boss).name, b.key, b.boss, false, "boss");
                if (b.boss2 != null) Jump(b.name + ": " + Content.Enemy(b.boss2).name, b.key, b.boss2, false, "boss");
                // Only the bayou floods its rooms into lakes (World.Populate).
                if (b.biome == Biome.Bayou) Jump(b.name + ": the lake", b.key, null, true, "lake");
            }
            Page("JUMP TO", rows, 0, true);
        }

        // Lays the rows out as buttons, four across; a long list goes over pages.
        void Page(string title, List<(string label, Action act)> rows, int from, bool back)
        {
            // Destroy takes effect only at the end of the frame, so the old page is deactivated
            // first to hide it at once.
            if (page != null) { page.gameObject.SetActive(false); UnityEngine.Object.Destroy(page.gameObject); }
            page = UiKit.Rect(panel, "Page", new Vector2(.5f, .5f), Vector2.zero, new Vector2(1480, 700));
            head.text = title;
            // Each page holds 4 × 14 = 56 buttons.
            const int Across = 4, Down = 14, Per = Across * Down;
            for (int i = from; i < rows.Count && i < from + Per; i++)
            {
                int n = i - from;
                var r = rows[i];
                // Worked example: n = 5 falls in column 1, row 1, so x = -555 + 370 = -185 and y =
                // -10 - 46 = -56. The columns sit at -555, -185, 185 and 555, so 356-wide buttons
                // leave a 14-pixel gap between them.
                UiKit.Btn(page, r.label, new Vector2(.5f, 1), new Vector2(-555 + (n % Across) * 370, -10 - (n / Across) * 46), new Vector2(356, 40), r.act, 20);
            }
            float y = -400;
            // Back returns to the main menu, which is drawn without this button.
            if (back) UiKit.Btn(page, "Back", new Vector2(.5f, .5f), new Vector2(0, y), new Vector2(220, 44), Main, 24);
            // Prev and Next redraw the same rows shifted by one page. With 60 rows, the first page
            // shows rows 0–55 with Next, and the second page shows rows 56–59 with Prev.
            if (from > 0) UiKit.Btn(page, "< Prev", new Vector2(.5f, .5f), new Vector2(-300, y), new Vector2(220, 44), () => Page(title, rows, from - Per, back), 24);
            if (from + Per < rows.Count) UiKit.Btn(page, "Next >", new Vector2(.5f, .5f), new Vector2(300, y), new Vector2(220, 44), () => Page(title, rows, from + Per, back), 24);
        }
    }
}
