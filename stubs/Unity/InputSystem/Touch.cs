// Stand-in for the Unity engine: EnhancedTouch, ReadOnlyArray, the UI input module and the device state a host drives.
using System.Collections;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.Utilities
{
    /// <summary>The game only walks it with foreach.</summary>
    public struct ReadOnlyArray<TValue> : IEnumerable<TValue>
    {
        readonly TValue[] items;
        internal ReadOnlyArray(TValue[] array) { items = array; }
        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace UnityEngine.InputSystem.EnhancedTouch
{
    /// <summary>
    /// Touch.activeTouches reads touches whether or not Enable was called, while Unity's
    /// enhanced-touch API needs Enable first.
    /// </summary>
    public static class EnhancedTouchSupport
    {
        /// <summary>Touches are always tracked here; nothing to switch on.</summary>
        public static void Enable() { }
    }

    /// <summary>A finger's touch as seen this frame; one that ended this frame is still listed, with phase Ended.</summary>
    public struct Touch
    {
        /// <summary>
        /// Unity's Touch also has finger, time, tap count, pressure and more; only id, phase, the
        /// two positions and delta exist here.
        /// </summary>
        public static ReadOnlyArray<Touch> activeTouches => new ReadOnlyArray<Touch>(LowLevel.DeviceState.touches);

        public int touchId { get; internal set; }
        public TouchPhase phase { get; internal set; }
        public Vector2 screenPosition { get; internal set; }
        public Vector2 startScreenPosition { get; internal set; }
        public Vector2 delta { get; internal set; }
    }
}

namespace UnityEngine.InputSystem.UI
{
    /// <summary>The Input System's UI module: the EventSystem drives pointer enter/exit and clicks from the mouse and touches.</summary>
    public class InputSystemUIInputModule : BaseInputModule { }
}

namespace UnityEngine.InputSystem.LowLevel
{
    using UnityEngine.InputSystem.EnhancedTouch;

    /// <summary>The devices and the per-frame rollover of their state.</summary>
    internal static class DeviceState
    {
        internal static Keyboard keyboard = new Keyboard();
        internal static Mouse mouse = new Mouse();
        internal static Gamepad gamepad;
        internal static Touchscreen touchscreen;
        internal static Touch[] touches = new Touch[0];

        class Finger { public int id; public Vector2 pos, start, last; public bool began = true, liftPending, ended; }
        static readonly SortedDictionary<int, Finger> fingers = new SortedDictionary<int, Finger>();
        static int nextTouchId = 1;

        internal static void Update()
        {
            keyboard.Roll();
            mouse.Roll();
            gamepad?.Roll();
            var list = new List<Touch>();
            foreach (var key in new List<int>(fingers.Keys))
            {
                var f = fingers[key];
                if (f.ended) { fingers.Remove(key); continue; }
                TouchPhase ph;
                if (f.began) { ph = TouchPhase.Began; f.began = false; f.last = f.pos; }
                else if (f.liftPending) { ph = TouchPhase.Ended; f.ended = true; }
                else ph = f.pos != f.last ? TouchPhase.Moved : TouchPhase.Stationary;
                list.Add(new Touch { touchId = f.id, phase = ph, screenPosition = f.pos, startScreenPosition = f.start, delta = f.pos - f.last });
                f.last = f.pos;
            }
            touches = list.ToArray();
            if (touchscreen != null)
            {
                Touch? first = null;
                foreach (var t in touches) if (t.phase != TouchPhase.Ended) { first = t; break; }
                touchscreen.primaryTouch.press.Set(first.HasValue);
                if (first.HasValue)
                {
                    touchscreen.primaryTouch.position = first.Value.screenPosition;
                    touchscreen.position.Set(first.Value.screenPosition);
                }
                touchscreen.Roll();
            }
        }

        internal static void TouchDown(int finger, Vector2 p)
        {
            if (touchscreen == null) touchscreen = new Touchscreen();
            if (fingers.TryGetValue(finger, out var f) && !f.liftPending && !f.ended) { f.pos = p; return; }
            if (f != null && !f.ended) return;   // lifted but not yet reported
            fingers[finger] = new Finger { id = nextTouchId++, pos = p, start = p, last = p };
        }
        internal static void TouchUp(int finger)
        {
            if (fingers.TryGetValue(finger, out var f)) f.liftPending = true;
        }
        internal static Gamepad AddGamepad() => gamepad ?? (gamepad = new Gamepad());

        internal static void ResetState()
        {
            keyboard = new Keyboard(); mouse = new Mouse(); gamepad = null; touchscreen = null;
            touches = new Touch[0]; fingers.Clear(); nextTouchId = 1;
        }
    }
}
