/*
 * Builds one item details panel once, then refills and moves it on demand. The constructor creates
 * a background, an icon and three wrapping text fields, all pivoted at their top-left, and leaves
 * the panel inactive. Show rebuilds the contents only when the item id differs from the last one
 * shown, and places the panel by the pointer on every call. Hide deactivates the panel and clears
 * the remembered id, so the next Show redraws even the same item.
 */
using Rogue.Sim;
using UnityEngine;
using UnityEngine.UI;

namespace Rogue.View
{
    /// <summary>Hoverable item details: name, kind, a stat grid for weapons,
    /// and description. Placed next to the pointer on the canvas.</summary>
    public class ItemTip
    {
        private static readonly Vector2 TL = new Vector2(0, 1), BL = Vector2.zero;
        private readonly RectTransform root, tip;
        private readonly Text nameT, kindT, descT;
        private readonly Image icon;
        private RectTransform grid;
        /// <summary>
        /// Id whose details are currently filled in; Hide resets it to null.
        /// </summary>
        private string shown;

        public ItemTip(RectTransform parent)
        {
            root = parent;
            var b = UiKit.Img(parent, "ItemTip", BL, Vector2.zero, new Vector2(660f, 390f),
                new Color(.09f, .055f, .035f, .98f), Art.TryGet("ui_panel9"));
            // Top-left pivot, so the panel extends down and right from its anchored position.
            b.rectTransform.pivot = new Vector2(0f, 1f);
            b.preserveAspect = false;
            b.raycastTarget = false;
            // With the panel sprite it is nine-sliced and untinted; without it the flat colour
            // stays and a brass outline marks the edge.
            if (b.sprite != null) { b.type = Image.Type.Sliced; b.color = Color.white; }
            else b.gameObject.AddComponent<Outline>().effectColor = UiKit.Brass;
            tip = b.rectTransform;
            icon = UiKit.Img(tip, "Icon", TL, new Vector2(22f, -22f), new Vector2(96f, 96f), Color.white);
            icon.rectTransform.pivot = TL;
            icon.preserveAspect = true;
            nameT = T(Art.Title, 32, new Vector2(136f, -18f), new Vector2(500f, 44f), 14);
            // Refit is needed because oneLine is set after the text was already created and
            // fitted.
            if (nameT is LText nt) { nt.oneLine = true; nt.Refit(); }
            kindT = T(Art.Body, 22, new Vector2(136f, -66f), new Vector2(500f, 28f), 12);
            descT = T(Art.Body, 26, new Vector2(22f, -132f), new Vector2(616f, 234f), 14);
            tip.gameObject.SetActive(false);
        }
        /// <summary>
        /// Creates a top-left pivoted text that wraps, truncates vertically and best-fits between
        /// min and size.
        /// </summary>
        private Text T(Font f, int size, Vector2 pos, Vector2 box, int min)
        {
            var c = UiKit.Txt(tip, "T", "", f, size, UiKit.Paper, TL, pos, box);
            c.rectTransform.pivot = TL;
            c.horizontalOverflow = HorizontalWrapMode.Wrap;
            c.verticalOverflow = VerticalWrapMode.Truncate;
            c.resizeTextForBestFit = true;
            c.resizeTextMinSize = min;
            c.resizeTextMaxSize = size;
            c.raycastTarget = false;
            return c;
        }

        public void Hide()
        {
            if (tip != null && tip.gameObject.activeSelf) tip.gameObject.SetActive(false);
            shown = null;
        }

        /// <param name="pointer">cursor position on the canvas</param>
        public void Show(ItemKind kind, string id, float forge, Vector2 pointer)
        {
            // A repeated id skips the rebuild and only moves the panel.
            if (shown != id)
            {
                shown = id;
                Hud.Describe(kind, id, out var name, out var k, out var stats, out var desc,
                    out var r, out var icon);
                var rc = Art.C(Content.RarityColor(r));
                this.icon.sprite = Art.TryGet(icon);
                nameT.text = name;
                nameT.color = rc;
                kindT.text = k;
                kindT.color = rc;
                descT.text = desc;
                bool weapon = kind == ItemKind.Weapon;
                // The grid gets weapon data only, and its returned height pushes the description
                // down: a grid height of 100 puts the description at y -232 with height 148, so
                // its bottom sits at -380 inside the 390-high panel.
                var gh = UiKit.StatGrid(ref grid, tip, TL, new Vector2(22f, -122f),
                    weapon ? Content.Weapon(id) : null, forge, 21, 308f, 160f, 30f);
                descT.rectTransform.anchoredPosition = new Vector2(22f, weapon ? -122f - gh - 10f : -132f);
                descT.rectTransform.sizeDelta = new Vector2(616f, weapon ? 248f - gh : 234f);
                tip.gameObject.SetActive(true);
            }
            // Runs on every call so the panel follows the pointer.
            UiKit.PlaceTip(root, tip, pointer);
        }
    }
}
