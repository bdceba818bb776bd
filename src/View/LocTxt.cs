using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace Rogue.View
{
    /// <summary>Turkish text from the loc_tr resource, a tab-separated table of
    /// English and Turkish lines. English is the fallback, so anything missing
    /// shows up as English. Rich-text tags are passed through untouched.</summary>
    public static class Loc
    {
        public static bool Turkish => Settings.language == 1;
        public static event Action Changed;
        public static void RaiseChanged() { cache.Clear(); Changed?.Invoke(); }

        private static Dictionary<string, string> exact;
        // Lines with {0}-style placeholders, matched as patterns.
        private static readonly List<(Regex, string)> patterns = new List<(Regex, string)>();

        private static void Load()
        {
            exact = new Dictionary<string, string>();
            patterns.Clear();
            // Without the resource both tables stay empty but non-null, so every lookup falls back
            // to English and nothing retries the load.
            var ta = Resources.Load<TextAsset>("loc_tr"); if (ta == null) return;
            foreach (var ln in ta.text.Split('\n'))
            {
                // Blank lines and lines starting with '#' are skipped. A trailing '\r' from CRLF
                // files is removed.
                var l = ln.TrimEnd('\r'); if (l.Length == 0 || l[0] == '#') continue;
                // Lines with no tab or with an empty English side are ignored.
                int tab = l.IndexOf('\t'); if (tab <= 0) continue;
                var en = l.Substring(0, tab).Replace("\\n", "\n");
                var tr = l.Substring(tab + 1).Replace("\\n", "\n");
                // Only single-digit placeholders {0} to {9} make a line a pattern.
                if (en.IndexOf('{') >= 0 && Regex.IsMatch(en, @"\{\d\}"))
                {
                    // Regex.Escape turns "{0}" into "\{0}", which this replacement matches. Each
                    // placeholder becomes a lazy named group anchored to the whole string. For
                    // example, "Deal {0} damage" becomes ^Deal\ (?<a0>.+?)\ damage$.
                    string pat = "^" + Regex.Replace(Regex.Escape(en), @"\\\{(\d)}",
                        m => "(?<a" + m.Groups[1].Value + ">.+?)") + "$";
                    // A line whose pattern cannot be built is dropped without notice.
                    try { patterns.Add((new Regex(pat, RegexOptions.Singleline | RegexOptions.Compiled), tr)); }
                    catch (ArgumentException) { }
                }
                else exact[en] = tr;
            }
        }

        private static bool HasLetters(string s)
        {
            foreach (char c in s) if (char.IsLetter(c)) return true;
            return false;
        }

        /// <summary>The exact entry, or the first matching pattern with its
        /// groups translated; null when neither matches.</summary>
        private static string Unit(string s)
        {
            if (exact.TryGetValue(s, out var hit)) return hit;
            // Patterns are tried in file order, and the first match wins.
            foreach (var (re, tr) in patterns)
            {
                var m = re.Match(s);
                if (!m.Success) continue;
                string o = tr;
                // Only groups a0 to a5 are filled in, so a {6} or higher in the translation stays
                // as written.
                for (int a = 0; a < 6; ++a)
                {
                    var g = m.Groups["a" + a];
                    if (!g.Success) continue;
                    string v = g.Value;
                    if (exact.TryGetValue(v, out var sub)) v = sub;
                    else if (depth < 2 && v.IndexOf(' ') > 0 && v.IndexOfAny(Stops) >= 0)
                    {
                        // Only a group that reads like a sentence gets another
                        // pass, at most two levels deep.
                        depth++; v = Segment(v); depth--;
                    }
                    o = o.Replace("{" + a + "}", v);
                }
                return o;
            }
            return null;
        }

        private static string Segment(string s)
        {
            if (s.Length == 0 || !HasLetters(s)) return s;
            // Leading and trailing whitespace is kept out of the lookup and reattached around the
            // result.
            var pad = s.Substring(0, s.Length - s.TrimStart().Length);
            var tail = s.Substring(s.TrimEnd().Length);
            var core = s.Trim();
            var joint = Unit(core);
            if (joint != null) return pad + joint + tail;

            var seg = Piece.Split(core);
            // When the text cannot be split any further, it is recorded as missing and returned
            // untranslated.
            if (seg.Length <= 1) { Missing.Add(core); return s; }
            var sb = new StringBuilder(pad);
            foreach (var p in seg)
            {
                if (p.Length == 0) continue;
                // Spaces and bullets separate clauses but are not looked up.
                if (!HasLetters(p)) { sb.Append(p); continue; }
                var hit = Unit(p.Trim());
                // Untranslated clauses stay in English inside the result, so a partly translated
                // line is still readable.
                if (hit == null) { Missing.Add(p.Trim()); sb.Append(p); } else sb.Append(hit);
            }
            return sb.Append(tail).ToString();
        }

        // Touch-pad wording when touch play is on, otherwise the translation.
        public static string Show(string s) =>
            !TouchPad.On ? T(s) : TouchPad.Words(s);

        // Clause boundaries: bullets, wide gaps and sentence endings.
        private static readonly Regex Piece = new Regex(
            @"(\s{2,}·\s{2,}|\s+·\s+|\s{3,}|(?<=[.!?:])\s+)",
            RegexOptions.Compiled);
        private static readonly char[] Stops = { '.', '!', '?', ':' };

        // How deep Unit has recursed into Segment.
        private static int depth;

        /// <summary>
        /// The capturing group makes Split return the tags as chunks of their own, so they can be
        /// copied back unchanged.
        /// </summary>
        private static readonly Regex Tag =
            new Regex(@"(<[^>]+>)", RegexOptions.Compiled);
        /// <summary>
        /// Only Turkish lookups of non-empty text with letters are cached.
        /// </summary>
        private static readonly Dictionary<string, string> cache
            = new Dictionary<string, string>();

        // Strings that found no translation.
        public static readonly HashSet<string> Missing = new HashSet<string>();

        public static string T(string s)
        {
            if (!Turkish || string.IsNullOrEmpty(s)) return s;
            if (!HasLetters(s)) return s; // nothing to translate
            if (cache.TryGetValue(s, out var hit)) return hit;
            // The table is loaded lazily on the first Turkish lookup. Reload sets exact back to
            // null to force a new load.
            if (exact == null) Load();

            string o;
            // The whole string, tags included, is tried first, before it is split into tags, lines
            // and clauses.
            string whole = Unit(s);
            if (whole != null) o = whole;
            else
            {
                var sb = new StringBuilder();
                foreach (var chunk in Tag.Split(s))
                {
                    if (chunk.Length == 0) continue;
                    if (chunk[0] == '<' && chunk[chunk.Length - 1] == '>') sb.Append(chunk);
                    else
                    {
                        var lines = chunk.Split('\n');
                        for (int i = 0; i < lines.Length; ++i)
                        {
                            if (i > 0) sb.Append('\n');
                            sb.Append(Segment(lines[i]));
                        }
                    }
                }
                o = sb.ToString();
            }
            // Past 6000 entries the cache is emptied completely instead of evicting single
            // entries.
            if (cache.Count > 6000) cache.Clear();
            return cache[s] = o;
        }

        /// <summary>Drops the loaded table, the cache and the missing set so
        /// the next lookup loads the table again.</summary>
        public static void Reload()
        {
            exact = null;
            cache.Clear();
            Missing.Clear();
        }
    }

    /// <summary>Translates its own text on assignment, so no caller needs to
    /// remember to.</summary>
    public class LText : Text
    {
        private string src;
        private bool saved;
        private bool oFit;
        private int oMin, oMax;
        private VerticalWrapMode oV;
        // Set to skip automatic fitting.
        public bool manual;

        // Keeps the text on a single line, shrinking the font to the box width.
        public bool oneLine;

        public override string text
        {
            get { return base.text; }
            set
            {
                // The same source already on screen needs no rebuild.
                if (value == src && base.text.Length > 0) return;
                src = value; base.text = Loc.Show(value); Fit();
            }
        }

        /// <summary>Sets already finished text without remembering it as the
        /// source.</summary>
        public void Raw(string shown) { base.text = shown; }
        /// <summary>
        /// Restores the unshrunk size and saves the overflow and best-fit settings again. Needed
        /// after changing oneLine or the box.
        /// </summary>
        public void Refit() { if (shrunk) { fontSize = lineSize; shrunk = false; } lineSaved = false; Fit(); }

        private bool shrunk, lineSaved;
        private int lineSize = -1;
        private bool oWrapFit;
        private HorizontalWrapMode oH;
        private void Fit()
        {
            if (manual) return;
            // Going back to the unshrunk size before measuring keeps repeated fits from shrinking
            // the text step after step.
            if (shrunk) { fontSize = lineSize; shrunk = false; }
            // Remembered before anything is switched off, or the save below
            // would store the state the line leaves behind.
            if (!lineSaved) { lineSaved = true; oH = horizontalOverflow; oWrapFit = resizeTextForBestFit; }

            // A wrapping text in a box under two lines tall, with no line
            // break of its own, is treated as a single line.
            float ht = rectTransform.rect.height, wd = rectTransform.rect.width;
            // For example, a 32-size font in a 44-tall box counts as a single line, because 44 <
            // 60.8.
            bool legend = oH == HorizontalWrapMode.Wrap && ht > 0f && (oneLine ||
                ht < fontSize * 1.9f) && (src == null || src.IndexOf('\n') < 0);

            if (oH != HorizontalWrapMode.Wrap || legend)
            {
                lineSize = fontSize;
                // Only text that translation or touch wording changed, or a oneLine text, is
                // shrunk to fit.
                bool fit = (Loc.Turkish && src != null && text != src) || oneLine;
                if (oneLine && legend) { horizontalOverflow = HorizontalWrapMode.Overflow; resizeTextForBestFit = false; }
                if (legend)
                {
                    horizontalOverflow = fit ? HorizontalWrapMode.Overflow : oH;
                    resizeTextForBestFit = !fit && oWrapFit;
                }

                // A line wider than its box is shrunk to fit, down to 55%.
                if (!fit || wd < 24f) return;
                float pw = preferredWidth;
                if (pw > wd + 1f)
                {
                    // For example, size 32 in a 500 box with preferred width 800 gives floor(20) =
                    // 20. At 1200 it would be 13, so the 55% floor of 18 is used and the text
                    // still overflows.
                    fontSize = Mathf.Max(Mathf.RoundToInt(lineSize * 0.55f), Mathf.FloorToInt(lineSize * wd / pw));
                    shrunk = true;
                }
                return;
            }
            // Wrapping multi-line text is only adjusted for Turkish.
            if (!Loc.Turkish) return;
            // The designer's best-fit settings are saved once, so later fits start from them and
            // not from values set here.
            if (!saved) { oFit = resizeTextForBestFit; oMin = resizeTextMinSize; oMax = resizeTextMaxSize; oV = verticalOverflow; saved = true; }
            int max = oFit ? oMax : fontSize;
            resizeTextForBestFit = true;
            resizeTextMaxSize = max;
            // For example, with best fit off and size 26 the minimum is 13. At size 14 it would be
            // 7, so it is raised to the floor of 9.
            resizeTextMinSize = Mathf.Max(9, Mathf.Min(oFit ? oMin : max, Mathf.RoundToInt(max * 0.5f)));
            // Best fit only shrinks text whose vertical overflow is truncated.
            if (rectTransform.rect.height >= max * 0.9f) verticalOverflow = VerticalWrapMode.Truncate;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // The subscription lasts only while enabled. Text is re-translated on enable because
            // language changes made while disabled were missed.
            Loc.Changed += Refresh;
            if (src != null) { base.text = Loc.Show(src); Fit(); }
        }
        protected override void OnDisable() { Loc.Changed -= Refresh; base.OnDisable(); }
        private void Refresh() { if (src != null) { base.text = Loc.Show(src); Fit(); } }
    }
}
