using System;
using System.Collections.Generic;
using Rogue.Sim;
using UnityEngine;
using UnityEngine.UI;

namespace Rogue.View
{
    /// <summary>
    /// The drawn trail map: Dusty Hollow at the left, every biome a stop in its stage's column
    /// (the first trail above, the second below, a stage with one stop in the middle), and the
    /// roads between them. The route screen, the town map and the ledger's trail page build one
    /// and show a State on it.
    /// </summary>
    public class TrailMap
    {
        public static readonly Color InkCol = new Color(0.20f, 0.13f, 0.07f);
        public static readonly Color RedInk = new Color(0.62f, 0.14f, 0.09f);
        public static readonly Color GreenInk = new Color(0.18f, 0.40f, 0.16f);
        public static readonly Color FadedInk = new Color(0.45f, 0.36f, 0.26f, 0.8f);
        /// <summary>The sheet's size before any scaling.</summary>
        public static readonly Vector2 Size = new Vector2(1200, 720);
        /// <summary>The map maker's lettering, for names and taglines.</summary>
        public static Font Hand => Art.FontNamed("Smokum-Regular");

        /// <summary>What the map marks. Keys are biome keys, or "home" for Dusty Hollow.</summary>
        public class State
        {
            public string here, bounty;
            public List<string> path = new List<string>(), options = new List<string>();
            public Func<string, bool> known, pickable;
        }

        public RectTransform root;
        public Action<string> onPick, onHover;

        static readonly Vector2 Mid = new Vector2(0.5f, 0.5f);
        readonly Dictionary<string, Vector2> at = new Dictionary<string, Vector2>();
        readonly Dictionary<string, int> lane = new Dictionary<string, int>();
        readonly List<RectTransform> offered = new List<RectTransform>();
        RectTransform ink;
        Image ring, pin, hand;
        string here, selected, pointed;

        public static TrailMap Build(RectTransform parent)
        {
            var m = new TrailMap();
            m.root = UiKit.Rect(parent, "TrailMap", Mid, Vector2.zero, Size);
            var art = Art.TryGet("map_sheet");
            var sheet = UiKit.Img(m.root, "Sheet", Mid, Vector2.zero, Size, art != null ? Color.white : UiKit.Paper, art);
            sheet.preserveAspect = false;
            // The sheet takes the clicks that miss a stop, so they do not fall through the map.
            sheet.raycastTarget = true;
            sheet.gameObject.AddComponent<Button>().transition = Selectable.Transition.None;
            // Stops past the last stage are not on the trail yet and stay off the map.
            int last = Content.LastStage;
            // Home is column 0 and stage s column s + 1, spread over the sheet less a margin.
            Vector2 Spot(int stage, int row) => new Vector2(
                Mathf.Lerp(-Size.x * 0.5f + 110f, Size.x * 0.5f - 110f, (stage + 1) / (float)(last + 1)), row * 190f);
            m.at["home"] = Spot(-1, 0); m.lane["home"] = 0;
            foreach (var b in Content.Biomes)
            {
                if (b.stage > last) continue;
                int row = Content.Route(b.stage).Count < 2 ? 0 : Content.OnSecondTrail(b.key) ? -1 : 1;
                m.at[b.key] = Spot(b.stage, row); m.lane[b.key] = row;
            }
            return m;
        }

        /// <summary>Draws the map anew for the given state.</summary>
        public void Show(State st)
        {
            if (ink != null) { ink.gameObject.SetActive(false); UnityEngine.Object.Destroy(ink.gameObject); }
            ink = UiKit.Rect(root, "Ink", Mid, Vector2.zero, Size);
            offered.Clear();
            here = st.here != null && at.ContainsKey(st.here) ? st.here : null;
            // Every road in faded ink: home to each first stop, then on to the next stage along
            // the same trail, or to and from a stop both trails share.
            foreach (var b in Content.Biomes)
            {
                if (!at.ContainsKey(b.key)) continue;
                if (b.stage == 0) Road("home", b.key, FadedInk, 4f);
                foreach (var c in Content.Route(b.stage + 1))
                    if (at.ContainsKey(c.key) && (lane[b.key] == 0 || lane[c.key] == 0 || lane[b.key] == lane[c.key])) Road(b.key, c.key, FadedInk, 4f);
            }
            // The road ridden so far, over it in red.
            string from = "home";
            foreach (var k in st.path) if (at.ContainsKey(k)) { Road(from, k, RedInk, 8f); from = k; }

            ring = UiKit.Img(ink, "Selected", Mid, Vector2.zero, new Vector2(96, 96), UiKit.Brass, Art.TryGet("fx_disc"));
            ring.enabled = false;
            foreach (var key in at.Keys) Stop(key, st);
            if (st.bounty != null && at.TryGetValue(st.bounty, out var bp))
            {
                var wanted = UiKit.Img(ink, "Bounty", Mid, bp + new Vector2(46, 34), new Vector2(44, 44), Color.white, Art.TryGet("ui_wanted") ?? Art.TryGet("ui_skull"));
                wanted.enabled = wanted.sprite != null;
                UiKit.Txt(ink, "BountyT", "BOUNTY", Art.Title, 18, RedInk, Mid, bp + new Vector2(0, -100), new Vector2(160, 24), TextAnchor.MiddleCenter, false);
            }
            pin = here == null ? null : UiKit.Img(ink, "Here", Mid, at[here] + new Vector2(0, 58), new Vector2(48, 48), RedInk, Art.TryGet("map_here") ?? Art.TryGet("fx_disc"));
            hand = UiKit.Img(ink, "Point", Mid, Vector2.zero, new Vector2(40, 40), RedInk, Art.TryGet("ui_doorarrow") ?? Art.TryGet("fx_disc"));
            hand.rectTransform.localRotation = Quaternion.Euler(0, 0, -90f);
            Select(selected);
            Point(pointed);
        }

        /// <summary>Rings the given stop (null: none) until another is selected.</summary>
        public void Select(string key)
        {
            selected = key;
            if (ring == null) return;
            ring.enabled = key != null && at.ContainsKey(key);
            if (ring.enabled) ring.rectTransform.anchoredPosition = at[key];
        }

        /// <summary>Points the hand at the given stop; null puts it away.</summary>
        public void Point(string key)
        {
            pointed = key;
            if (hand == null) return;
            hand.enabled = key != null && at.ContainsKey(key);
            if (hand.enabled) hand.rectTransform.anchoredPosition = at[key] + new Vector2(0, 64);
        }

        /// <summary>Bobs the here pin and the pointing hand, and lets the offered stops breathe.</summary>
        public void Tick(float now)
        {
            float bob = Mathf.Abs(Mathf.Sin(now * 4f)) * 8f;
            if (pin != null) pin.rectTransform.anchoredPosition = at[here] + new Vector2(0, 58 + bob);
            if (hand != null && hand.enabled) hand.rectTransform.anchoredPosition = at[pointed] + new Vector2(0, 64 + bob);
            foreach (var rt in offered) if (rt != null) rt.localScale = Vector3.one * (1f + 0.08f * Mathf.Sin(now * 5f));
        }

        void Road(string a, string b, Color c, float width)
        {
            Vector2 p = at[a], q = at[b], d = q - p;
            var r = UiKit.Img(ink, "Road", Mid, (p + q) * 0.5f, new Vector2(d.magnitude, width), c, null);
            r.rectTransform.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
        }

        // One stop: a dot, its name under it, and when it may be picked a button on the dot.
        void Stop(string key, State st)
        {
            bool home = key == "home", option = st.options.Contains(key), ridden = home || st.path.Contains(key) || key == here;
            // An offered or ridden stop is always named; the rest only once known.
            bool known = ridden || option || st.known == null || st.known(key);
            bool pick = st.pickable != null && st.pickable(key);
            var dot = UiKit.Img(ink, "Stop_" + key, Mid, at[key], option ? new Vector2(58, 58) : new Vector2(44, 44),
                option ? RedInk : known ? InkCol : FadedInk, Art.TryGet("fx_disc"));
            string name = home ? "Dusty Hollow" : known ? Content.BiomeByKey(key).name : "? ? ?";
            var label = UiKit.Txt(dot.transform, "Name", name, Hand, 22, known ? InkCol : FadedInk, Mid, new Vector2(0, -60), new Vector2(220, 56), TextAnchor.UpperCenter, false);
            label.resizeTextForBestFit = true; label.resizeTextMinSize = 12; label.resizeTextMaxSize = 22; label.lineSpacing = 0.85f;
            if (option) offered.Add(dot.rectTransform);
            if (!pick) return;
            dot.raycastTarget = true;
            var b = dot.gameObject.AddComponent<Button>();
            b.transition = Selectable.Transition.None;
            b.onClick.AddListener(() => onPick?.Invoke(key));
            var p = dot.gameObject.AddComponent<UiPointer>();
            p.enter = () => onHover?.Invoke(key);
            p.exit = () => onHover?.Invoke(null);
        }
    }
}
