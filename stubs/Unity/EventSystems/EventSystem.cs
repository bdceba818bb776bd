// Stand-in for the Unity engine: UnityEngine.EventSystems (EventSystem, input module, pointer events and handlers).
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }

    /// <summary>A left-button pointer event; the game's handlers read nothing from it.</summary>
    public class PointerEventData { }

    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
    }

    /// <summary>
    /// Empty here: EventSystem.Process does the raycasting and event sending itself and only checks
    /// that an enabled module is present, whereas in Unity the input module does that work.
    /// </summary>
    public abstract class BaseInputModule : UIBehaviour { }

    /// <summary>
    /// The current EventSystem. Each frame, with an input module on it, it raycasts the UI under the mouse and under each touch
    /// (topmost raycast-target Graphic of an enabled GraphicRaycaster's canvas) and sends pointer enter/exit and clicks, like Unity's.
    /// </summary>
    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }

        class PointerState { public readonly HashSet<GameObject> over = new HashSet<GameObject>(); public GameObject press; }
        readonly Dictionary<int, PointerState> pointers = new Dictionary<int, PointerState>();

        protected override void OnEnable() { if (current == null) current = this; }
        protected override void OnDisable() { if (current == this) current = null; }

        internal void Process()
        {
            if (!isActiveAndEnabled) return;
            var module = GetComponent<BaseInputModule>();
            if (module == null || !module.isActiveAndEnabled) return;
            var targets = RaycastTargets();
            var m = Mouse.current;
            if (m != null && DeviceState.touches.Length == 0)
                Pointer(-1, m.position.ReadValue(), m.leftButton.wasPressedThisFrame, m.leftButton.wasReleasedThisFrame, true, targets);
            foreach (var t in DeviceState.touches)
            {
                bool up = t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled;
                Pointer(t.touchId, t.screenPosition, t.phase == TouchPhase.Began, up, !up, targets);
            }
            var live = new HashSet<int>();
            live.Add(-1);
            foreach (var t in DeviceState.touches) live.Add(t.touchId);
            foreach (var id in new List<int>(pointers.Keys)) if (!live.Contains(id)) pointers.Remove(id);
        }

        void Pointer(int id, Vector2 at, bool down, bool up, bool stays, List<(Graphic g, Rect r)> targets)
        {
            if (!pointers.TryGetValue(id, out var st)) pointers[id] = st = new PointerState();
            // A new, empty event object is made for each pointer on each frame. Unity's pointer
            // event carries position, button and press target, and the module keeps one per
            // pointer.
            var data = new PointerEventData();
            GameObject hit = Hit(targets, at);

            var now = new HashSet<GameObject>();
            if (stays) for (var t = hit != null ? hit.transform : null; t != null; t = t.parent) now.Add(t.gameObject);
            foreach (var g in new List<GameObject>(st.over))
                if (!now.Contains(g) && g) Send<IPointerExitHandler>(g, h => h.OnPointerExit(data));
            foreach (var g in now)
                if (!st.over.Contains(g)) Send<IPointerEnterHandler>(g, h => h.OnPointerEnter(data));
            st.over.Clear(); st.over.UnionWith(now);

            if (down) st.press = Handler<IPointerClickHandler>(hit);
            if (up)
            {
                var release = Handler<IPointerClickHandler>(hit);
                if (st.press != null && st.press && release == st.press)
                {
                    Send<IPointerClickHandler>(release, h => h.OnPointerClick(data));
                }
                st.press = null;
            }
        }

        /// <summary>The GameObject of the topmost live raycast target at p, or null.</summary>
        internal static GameObject Hit(List<(Graphic g, Rect r)> targets, Vector2 p)
        {
            for (int i = targets.Count - 1; i >= 0; i--)
                if (targets[i].r.Contains(p) && targets[i].g) return targets[i].g.gameObject;
            return null;
        }

        /// <summary>The GameObject, from go up its parents, that handles T (as ExecuteEvents.GetEventHandler).</summary>
        static GameObject Handler<T>(GameObject go) where T : IEventSystemHandler
        {
            for (var t = go != null ? go.transform : null; t != null; t = t.parent)
                foreach (var c in t.gameObject.GetComponents<T>())
                    if (!(c is Behaviour b) || b.isActiveAndEnabled) return t.gameObject;
            return null;
        }
        static void Send<T>(GameObject go, Action<T> call) where T : IEventSystemHandler
        {
            foreach (var c in go.GetComponents<T>())
            {
                if (c is Behaviour b && !b.isActiveAndEnabled) continue;
                try { call(c); } catch (Exception e) { PlayerLoopHost.Report(e); }
            }
        }

        /// <summary>Raycast targets on screen, bottom-most first (canvas sorting order, then drawing order).</summary>
        internal static List<(Graphic g, Rect r)> RaycastTargets()
        {
            var l = new List<(Graphic g, Rect r, int order, int n)>();
            int n = 0;
            foreach (var g in PlayerLoopHost.InHierarchyOrder<Graphic>())
            {
                n++;
                if (!g.raycastTarget || !g.enabled || !g.gameObject.activeInHierarchy) continue;
                var canvas = g.GetComponentInParent<Canvas>();
                if (canvas == null) continue;
                var ray = canvas.rootCanvas.GetComponent<GraphicRaycaster>();
                if (ray == null || !ray.enabled || !Blocks(g.transform)) continue;
                if (!PlayerLoopHost.Shown(g.rectTransform, out _, out var r, out _)) continue;
                l.Add((g, r, canvas.rootSortingOrder, n));
            }
            l.Sort((a, b) => a.order != b.order ? a.order.CompareTo(b.order) : a.n.CompareTo(b.n));
            return l.ConvertAll(e => (e.g, e.r));
        }
        static bool Blocks(Transform t)
        {
            // The walk runs to the root and does not stop at a CanvasGroup that ignores parent
            // groups, as Unity's raycast does.
            for (; t != null; t = t.parent)
            {
                var cg = t.GetComponent<CanvasGroup>();
                if (cg != null && cg.enabled && !cg.blocksRaycasts) return false;
            }
            return true;
        }
    }
}
