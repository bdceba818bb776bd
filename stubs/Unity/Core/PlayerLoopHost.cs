// Stand-in for the Unity engine: the player loop, driven by a host (the player program or a test).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>
    /// What Unity's player does around the game's code: boot (RuntimeInitializeOnLoadMethod), frames of 1/60 s,
    /// quit, and for a host the input setters, the visible texts and the button lookup.
    /// </summary>
    public static class PlayerLoopHost
    {
        const float FrameTime = 1f / 60f;

        internal static readonly List<Transform> Roots = new List<Transform>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Object> doomed = new List<Object>();

        /// <summary>Exceptions thrown by the game's messages (Awake, Update ...); Unity logs them and goes on, so does this loop.</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();
        /// <summary>Set once Application.Quit has sent OnApplicationQuit: the host ends its loop.</summary>
        public static bool QuitRequested { get; private set; }

        internal static void AddRoot(Transform t) { if (!Roots.Contains(t)) Roots.Add(t); }
        internal static void RemoveRoot(Transform t) { Roots.Remove(t); }
        internal static void Track(MonoBehaviour mb) { behaviours.Add(mb); }
        internal static void QueueDestroy(Object o) { doomed.Add(o); }
        internal static void Report(Exception e)
        {
            Exceptions.Add(e);
            Console.Error.WriteLine(e);
        }

        /// <summary>Runs the game assemblies' [RuntimeInitializeOnLoadMethod] methods in Unity's order.</summary>
        public static void Boot(params Assembly[] gameAssemblies)
        {
            var order = new[] { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad, RuntimeInitializeLoadType.AfterSceneLoad };
            var methods = new List<(MethodInfo m, RuntimeInitializeLoadType when)>();
            foreach (var a in gameAssemblies)
                foreach (var t in a.GetTypes())
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var at = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (at != null && m.GetParameters().Length == 0) methods.Add((m, at.loadType));
                    }
            foreach (var when in order)
                foreach (var (m, w) in methods)
                    if (w == when)
                    {
                        try { m.Invoke(null, null); }
                        catch (TargetInvocationException e) { Report(e.InnerException ?? e); }
                    }
        }

        /// <summary>One frame of 1/60 s: time, input rollover, UI pointer events, Start, Update, LateUpdate, end-of-frame destroys.</summary>
        public static void Frame()
        {
            Time.Advance(FrameTime);
            DeviceState.Update();
            EventSystem.current?.Process();
            RunStarts();
            Send(m => m.update);
            Send(m => m.lateUpdate);
            EndOfFrame();
        }

        /// <summary>Runs frames until n have passed or the game quit.</summary>
        public static void Frames(int n) { for (int i = 0; i < n && !QuitRequested; i++) Frame(); }

        static void RunStarts()
        {
            foreach (var mb in behaviours.ToArray())
                if (!mb.started && mb.awoken && !mb.destroyed && mb.enabled && mb.gameObject.activeInHierarchy)
                {
                    mb.started = true;
                    Lifecycle.Invoke(mb, mb.messages.start);
                }
        }

        static void Send(Func<Lifecycle.Messages, MethodInfo> message)
        {
            behaviours.RemoveAll(b => b.destroyed);
            foreach (var mb in behaviours.ToArray())
            {
                var m = message(mb.messages);
                if (m == null || !mb.started || mb.destroyed || !mb.enabled || !mb.gameObject.activeInHierarchy) continue;
                Lifecycle.Invoke(mb, m);
            }
        }

        static void EndOfFrame()
        {
            var now = doomed.ToArray();
            doomed.Clear();
            foreach (var o in now)
                if (o) o.DestroyNow();
        }

        /// <summary>Application.Quit: OnApplicationQuit to every behaviour on an active GameObject, PlayerPrefs saved, then QuitRequested.</summary>
        internal static void Quit()
        {
            if (QuitRequested) return;
            foreach (var mb in behaviours.ToArray())
                if (mb.awoken && !mb.destroyed && mb.gameObject.activeInHierarchy) Lifecycle.Call(mb, "OnApplicationQuit");
            PlayerPrefs.Save();
            QuitRequested = true;
        }

        /// <summary>For tests: a fresh scene and fresh static state of the stand-in (time, screen, input, prefs cache, quit flag).</summary>
        public static void Reset()
        {
            foreach (var r in Roots.ToArray())
                try { if (r) r.gameObject.DestroyNow(); } catch (Exception e) { Report(e); }
            Roots.Clear(); behaviours.Clear(); doomed.Clear();
            Exceptions.Clear();
            QuitRequested = false;
            Time.ResetState();
            Screen.ResetState();
            Application.ResetState();
            Cursor.visible = true;
            PlayerPrefs.ResetState();
            DeviceState.ResetState();
            EventSystem.current = null;
            Camera.all.Clear();
            Shader.ResetState();
            RenderTexture.active = null;
        }

        // ---- input, for the host ----

        /// <summary>Holds (down) or lets go of a key, by its Input System name ("enter", "escape", "w", "digit1", "f10" ...).</summary>
        public static void SetKey(string keyName, bool down)
        {
            string name = Array.Find(Enum.GetNames(typeof(Key)), n => n != nameof(Key.None) && string.Equals(n, keyName, StringComparison.OrdinalIgnoreCase));
            if (name == null) throw new ArgumentException("unknown key: " + keyName);
            Keyboard.current[Enum.Parse<Key>(name)].Set(down);
        }
        /// <summary>Moves the mouse pointer to a screen point in pixels (bottom-left origin).</summary>
        public static void SetMousePosition(Vector2 screen) => Mouse.current?.SetPosition(screen);
        /// <summary>Mouse button 0 left, 1 right.</summary>
        public static void SetMouseButton(int button, bool down)
        {
            var m = Mouse.current;
            if (m == null) return;
            (button == 0 ? m.leftButton : m.rightButton).Set(down);
        }
        /// <summary>Scroll for the next frame only (y &lt; 0 is down).</summary>
        public static void SetScroll(Vector2 scroll) => Mouse.current?.SetScroll(scroll);
        /// <summary>Puts finger n down at a screen point, or moves it there when it is down already.</summary>
        public static void TouchDown(int finger, Vector2 screen) => DeviceState.TouchDown(finger, screen);
        /// <summary>Lifts finger n.</summary>
        public static void TouchUp(int finger) => DeviceState.TouchUp(finger);
        /// <summary>Plugs in a gamepad (Gamepad.current stays null until a host does this).</summary>
        public static Gamepad AddGamepad() => DeviceState.AddGamepad();

        // ---- what is on the screen, for the host ----

        /// <summary>
        /// The active, visible UI Texts with their screen rects, top of the screen first (then left to right). A text is left out
        /// when an opaque Image drawn after it (a later canvas, or later in the hierarchy) covers it whole.
        /// </summary>
        public static List<(Text text, string shown, Rect rect)> VisibleTexts()
        {
            var drawn = new List<(Graphic g, Rect r, Rect clip, float alpha, int order, int n)>();
            int n = 0;
            foreach (var g in InHierarchyOrder<Graphic>())
            {
                n++;
                if (!g.enabled || !Shown(g.rectTransform, out var r, out var clip, out float alpha)) continue;
                drawn.Add((g, r, clip, alpha, g.GetComponentInParent<Canvas>().rootSortingOrder, n));
            }
            drawn.Sort((a, b) => a.order != b.order ? a.order.CompareTo(b.order) : a.n.CompareTo(b.n));
            var list = new List<(Text, string, Rect, int)>();
            for (int i = 0; i < drawn.Count; i++)
            {
                if (!(drawn[i].g is Text t) || string.IsNullOrEmpty(t.text) || t.color.a * drawn[i].alpha <= 0.01f) continue;
                string shown = Text.Plain(t.text, t.supportRichText);
                if (string.IsNullOrWhiteSpace(shown)) continue;
                bool covered = false;
                for (int j = i + 1; j < drawn.Count && !covered; j++)
                    covered = drawn[j].g is Image im && Opaque(im, drawn[j].alpha) && Contains(drawn[j].clip, drawn[i].clip);
                if (!covered) list.Add((t, shown, drawn[i].r, i));
            }
            return list.OrderByDescending(e => Mathf.Round(e.Item3.yMax)).ThenBy(e => e.Item3.xMin).ThenBy(e => e.Item4)
                .Select(e => (e.Item1, e.Item2, e.Item3)).ToList();
        }
        /// <summary>An image that paints its whole rect solid: near-full alpha, not a partial fill, not an aspect-kept sprite.</summary>
        static bool Opaque(Image im, float groupAlpha)
            => im.color.a * groupAlpha >= 0.95f && (im.type != Image.Type.Filled || im.fillAmount >= 1f) && (im.sprite == null || !im.preserveAspect);
        static bool Contains(Rect outer, Rect inner)
            => inner.xMin >= outer.xMin - 0.5f && inner.xMax <= outer.xMax + 0.5f && inner.yMin >= outer.yMin - 0.5f && inner.yMax <= outer.yMax + 0.5f;

        /// <summary>The visible texts, one a line, top of the screen first (the player's `screen` command).</summary>
        public static string ScreenText() => string.Join("\n", VisibleTexts().Select(e => e.shown.Replace("\n", " / ")));

        /// <summary>The screen rect (pixels, bottom-left origin) of a UI element.</summary>
        public static Rect ScreenRect(RectTransform rt) => rt.ScreenRect();

        /// <summary>
        /// The active, interactable Button whose own label (a text whose nearest button it is) contains the text (case
        /// ignored) and that a pointer at its centre would hit (no raycast target drawn over it), the topmost when several;
        /// null when there is none.
        /// </summary>
        static Button FindButton(string label)
        {
            var targets = EventSystem.RaycastTargets();
            Button best = null; int bestOrder = int.MinValue;
            foreach (var b in InHierarchyOrder<Button>())
            {
                if (!b.enabled || !b.IsInteractable() || !Shown((RectTransform)b.transform, out _, out var clip, out _)) continue;
                bool named = false;
                foreach (var t in b.GetComponentsInChildren<Text>())
                    if (t.enabled && t.text.IndexOf(label, StringComparison.OrdinalIgnoreCase) >= 0 && t.GetComponentInParent<Button>() == b) { named = true; break; }
                if (!named || !HitAt(targets, clip.center, b.transform)) continue;
                int order = b.GetComponentInParent<Canvas>().rootSortingOrder;
                if (best == null || order >= bestOrder) { best = b; bestOrder = order; }
            }
            return best;
        }
        /// <summary>Whether the topmost raycast target at p is <paramref name="under"/> or one of its children.</summary>
        static bool HitAt(List<(Graphic g, Rect r)> targets, Vector2 p, Transform under)
        {
            for (var t = EventSystem.Hit(targets, p)?.transform; t != null; t = t.parent) if (t == under) return true;
            return false;
        }

        /// <summary>Clicks the button FindButton gives, as a pointer click would; false when there is none.</summary>
        public static bool ClickButton(string label)
        {
            var b = FindButton(label);
            if (b == null) return false;
            try { b.OnPointerClick(new PointerEventData()); }
            catch (Exception e) { Report(e); }
            return true;
        }

        /// <summary>Components of type T on active GameObjects, parents before children, siblings in order (later draws on top).</summary>
        internal static List<T> InHierarchyOrder<T>()
        {
            var l = new List<T>();
            foreach (var r in Roots.ToArray()) Walk(r, l);
            return l;
        }
        static void Walk<T>(Transform t, List<T> l)
        {
            if (!t || !t.gameObject.activeSelf) return;
            foreach (var c in t.gameObject.components) if (c is T x && !c.destroyed) l.Add(x);
            foreach (var ch in t.children.ToArray()) Walk(ch, l);
        }

        /// <summary>On screen: inside an enabled canvas, not faded out by a CanvasGroup, not clipped away by a RectMask2D; also
        /// the part left after RectMask2D clipping and the CanvasGroup alpha.</summary>
        internal static bool Shown(RectTransform rt, out Rect r, out Rect clipped, out float alpha)
        {
            r = rt.ScreenRect();
            clipped = r;
            bool inCanvas = false;
            alpha = 1f;
            for (var t = (Transform)rt; t != null; t = t.parent)
            {
                var go = t.gameObject;
                if (!go.activeSelf) return false;
                var cv = go.GetComponent<Canvas>();
                if (cv != null) { if (!cv.enabled) return false; inCanvas = true; }
                var g = go.GetComponent<CanvasGroup>();
                if (g != null && g.enabled) alpha *= g.alpha;
                var m = go.GetComponent<RectMask2D>();
                if (m != null && m.enabled && t is RectTransform mr && t != rt)
                {
                    var clip = mr.ScreenRect();
                    if (!Overlap(r, clip)) return false;
                    clipped = Rect.MinMaxRect(Mathf.Max(clipped.xMin, clip.xMin), Mathf.Max(clipped.yMin, clip.yMin), Mathf.Min(clipped.xMax, clip.xMax), Mathf.Min(clipped.yMax, clip.yMax));
                }
            }
            if (!inCanvas || alpha <= 0.01f) return false;
            return Overlap(r, new Rect(0, 0, Screen.width, Screen.height));
        }
        static bool Overlap(Rect a, Rect b) => a.xMin <= b.xMax && a.xMax >= b.xMin && a.yMin <= b.yMax && a.yMax >= b.yMin;
    }
}
