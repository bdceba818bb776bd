using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.InputSystem.EnhancedTouch;
using Rogue.Sim;

namespace Rogue.View
{
    public class TalkBox
    {
        readonly Canvas canvas;
        readonly RectTransform box;
        readonly Text nameT, bodyT;
        float openedAt, typeT, pitch, holdTill;
        int shown, drawn;
        bool typed;
        const float PerSecond = 44f, Comma = .11f, Stop = .24f;
        public bool Open { get; private set; }
        string full = "";
        /// <summary>Where the speaker stands.</summary>
        public Vector2 focus;
        public TalkBox()
        {
            canvas = UiKit.Canvas("Talk", 18);
            var bg = UiKit.Img((RectTransform)canvas.transform, "Box", new Vector2(.5f, 0), new Vector2(0, 60),
                               new Vector2(1180, 236), new Color(.1f, .06f, .04f, .96f),
                               Art.TryGet("ui_panel9"));
            bg.preserveAspect = false;
            if (bg.sprite != null) { bg.type = Image.Type.Sliced; bg.color = Color.white; }
            else bg.gameObject.AddComponent<Outline>().effectColor = UiKit.Brass;
            box = bg.rectTransform;
            box.pivot = new Vector2(.5f, 0);
            nameT = UiKit.Txt(box, "Name", "", Art.Title, 36, new Color(1f, .86f, .5f),
                              new Vector2(0, 1), new Vector2(40, -22), new Vector2(1100, 48));
            nameT.rectTransform.pivot = new Vector2(0, 1);
            bodyT = UiKit.Txt(box, "Body", "", Art.Body, 28, UiKit.Paper,
                              new Vector2(0, 1), new Vector2(40, -80), new Vector2(1100, 110));
            bodyT.rectTransform.pivot = new Vector2(0, 1); // grows down only — a long line must wrap, not widen
            bodyT.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Long lines shrink to fit, down to a floor.
            bodyT.resizeTextForBestFit = true;
            bodyT.resizeTextMinSize = 16;
            bodyT.resizeTextMaxSize = 28;
            canvas.gameObject.SetActive(false);
        }
        bool hidden;
        /// <summary>Hide the open box without closing it; it comes back as it was.</summary>
        public void Hide(bool on)
        {
            if (hidden == on) return;
            hidden = on;
            canvas.gameObject.SetActive((Open || Narrating) && !hidden);
            // Rewrites on reappearing, because the text may have moved on while the box was
            // hidden.
            if ((Open || Narrating) && !hidden) { drawn = -1; Write(); }
        }
        public void Show(string text, Vector2 at)
        {
            Layout(false);
            int bar = text.IndexOf('|');
            nameT.text = bar >= 0 ? text.Substring(0, bar) : "";
            bodyT.text = bar >= 0 ? text.Substring(bar + 1) : text;
            full = bodyT.text;
            // A negative start delays the first letter by 0.08 s.
            shown = 0; drawn = -1; typeT = -0.08f; // a breath before the first letter lands
            // Empty text and text with its own markup skip typing, because cutting inside a tag
            // would break the markup.
            typed = full.Length == 0 || full.IndexOf('<') >= 0;
            // A string hash of the speaker's name. The same name always gives the same pitch, from
            // 0.78 to 1.28.
            int h = 17; foreach (char c in nameT.text) h = h * 31 + c;
            pitch = 0.78f + (h & 1023) / 1023f * 0.5f; // each speaker keeps its own voice
            focus = at;
            Open = true; openedAt = Clock.Now;
            canvas.gameObject.SetActive(!hidden);
            Write();
            Snd.Play("UiMove", 0.7f);
        }
        // The text keeps its real wrap size from the first frame — the unwritten tail rides in an
        // invisible tag — so the last word is always a word, never a wider lump snapped onto its
        // own line when the reveal reaches it. A line with markup of its own is shown whole.
        void Write()
        {
            int to = typed ? full.Length : shown;
            // drawn caches the last revealed length. Setting it to -1 forces a rewrite.
            if (to == drawn) return;
            drawn = to;
            string line = to >= full.Length ? full
                : full.Substring(0, to) + "<color=#00000000>" + full.Substring(to) + "</color>";
            if (bodyT is LText t) t.Raw(line); else bodyT.text = line;
        }
        // Letters land at a steady pace; longer pauses after sentences, shorter after clauses.
        void Type(float dt)
        {
            if (typed) return;
            // The step is capped at 0.1 s so a stalled frame doesn't dump a burst of letters and
            // blips.
            typeT += Mathf.Min(dt, 0.1f);
            bool tock = false;
            while (typeT >= 0 && shown < full.Length)
            {
                char c = full[shown++];
                // The pause applies only at the end of punctuation, meaning before whitespace, a
                // quote or the end. A decimal point like "3.5" gets no pause.
                bool looksAhead = shown < full.Length && !char.IsWhiteSpace(full[shown]) && full[shown] != '"';
                // Each letter costs about 0.023 s. A full stop followed by a space costs 0.263 s
                // in total.
                typeT -= 1f / PerSecond + (looksAhead ? 0 :
                          c == '.' || c == '!' || c == '?' ? Stop :
                          c == ',' || c == ';' || c == ':' ? Comma : 0);
                // A blip on every other letter.
                if (char.IsLetterOrDigit(c) && shown % 2 == 0) tock = true;
            }
            // Only one blip plays per frame, however many letters landed.
            if (tock) Snd.Play("Talk_tick", 0.32f, pitch, 0.05f, 0.04f);
            if (shown >= full.Length) typed = true;
            Write();
        }
        public bool Update()
        {
            if (!Open) return false;
            float age = Clock.Now - openedAt;
            box.localScale = Vector3.one * Mathf.Lerp(.92f, 1f, Mathf.Clamp01(age / .12f));
            if (!hidden) Type(Clock.Delta);
            // Input is ignored for 0.25 s, so the press that opened the box can't close it.
            if (age < .25f) return false; // ignore the press that opened it
            var k = Keyboard.current; var mouse = Mouse.current; var pad = Gamepad.current;
            bool press = (k != null && (k.eKey.wasPressedThisFrame || k.enterKey.wasPressedThisFrame ||
                                        k.spaceKey.wasPressedThisFrame || k.escapeKey.wasPressedThisFrame))
                      || (mouse != null && mouse.leftButton.wasPressedThisFrame)
                      || (pad != null && (pad.buttonNorth.wasPressedThisFrame || pad.buttonSouth.wasPressedThisFrame))
                      || (TouchPad.On && TouchPad.tapped);
            if (!press || Clock.Now < holdTill) return false;
            // The first press finishes the line. The 0.18 s hold stops the same burst of presses
            // from closing it too.
            if (!typed) { typed = true; holdTill = Clock.Now + 0.18f; Write(); return false; }
            Close();
            return true;
        }
        public void Close()
        {
            Open = false; Narrating = false;
            canvas.gameObject.SetActive(false);
        }
        /// <summary>True while a narration is shown: no name plate and a shorter box.</summary>
        public bool Narrating { get; private set; }
        void Layout(bool thought)
        {
            // On a touch screen a narration gets a narrower box.
            bool lift = thought && TouchPad.On;
            // A narration is 150 high. A dialogue is 236, which leaves room for the name plate.
            box.sizeDelta = new Vector2(lift ? 900 : 1180, thought ? 150 : 236);
            // On a touch screen a narration also sits higher.
            box.anchoredPosition = new Vector2(0, thought && TouchPad.On ? 270 : 60);
            bodyT.rectTransform.anchoredPosition = new Vector2(40, thought ? -14 : -80);
            bodyT.rectTransform.sizeDelta = new Vector2(lift ? 820 : 1100, thought ? 122 : 110);
            bodyT.alignment = thought ? TextAnchor.MiddleLeft : TextAnchor.UpperLeft;
        }
        public void Narrate(string text)
        {
            // A narration never replaces an open dialogue.
            if (Open) return; // never over a dialogue
            Layout(true);
            nameT.text = "";
            bodyT.text = text;
            full = bodyT.text;
            shown = 0; drawn = -1; typeT = -0.08f;
            typed = full.Length == 0 || full.IndexOf('<') >= 0;
            pitch = 0.7f; // a narration keeps one fixed pitch
            // openedAt is kept when narrations chain, so the pop-in scale doesn't replay for each
            // line.
            if (!Narrating) openedAt = Clock.Now;
            Narrating = true;
            canvas.gameObject.SetActive(!hidden);
            Write();
        }
        public void EndNarration()
        {
            if (!Narrating) return;
            Narrating = false;
            if (!Open) canvas.gameObject.SetActive(false);
        }
        /// <summary>Advance a narration on its own clock; it ends when the caller says so.</summary>
        public void Tick()
        {
            // A narration is frozen while a dialogue is open, and resumes after it closes.
            if (!Narrating || Open) return;
            box.localScale = Vector3.one * Mathf.Lerp(.92f, 1f, Mathf.Clamp01((Clock.Now - openedAt) / .12f));
            if (!hidden) Type(Clock.Delta);
        }
    }
}
