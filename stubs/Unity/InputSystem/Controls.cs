// Stand-in for the Unity engine: the Input System's controls (buttons, keys, sticks, vectors, touches).
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal string name;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal float value;
        public override float ReadValue() => value;
    }

    /// <summary>A button: held now, and whether it went down or up during this frame (set by the host, rolled over each frame).</summary>
    public class ButtonControl : AxisControl
    {
        bool held, downPending, upPending, down, up;

        public bool isPressed => held;
        public bool wasPressedThisFrame => down;
        public bool wasReleasedThisFrame => up;
        public override float ReadValue() => held ? 1f : 0f;

        /// <summary>Host side: the state for the coming frame; a press and release between two frames still counts as a press.</summary>
        internal void Set(bool pressed)
        {
            if (pressed == held) return;
            held = pressed;
            if (pressed) downPending = true; else upPending = true;
        }
        internal void Roll() { down = downPending; up = upPending; downPending = upPending = false; value = held ? 1f : 0f; }
        internal bool PressPending => downPending;
        /// <summary>A button that follows others (anyKey): its state for this frame, given outright.</summary>
        internal void RollAs(bool nowHeld, bool wentDown)
        {
            up = held && !nowHeld;
            down = wentDown;
            held = nowHeld;
            downPending = upPending = false;
            value = held ? 1f : 0f;
        }
    }

    public class KeyControl : ButtonControl { }

    public class AnyKeyControl : ButtonControl { }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 value;
        public override Vector2 ReadValue() => value;
        internal void Set(Vector2 v) { value = v; }
    }

    public class DeltaControl : Vector2Control { }

    public class StickControl : Vector2Control { }

    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; } = new ButtonControl();
        public ButtonControl down { get; } = new ButtonControl();
        public ButtonControl left { get; } = new ButtonControl();
        public ButtonControl right { get; } = new ButtonControl();
    }

    public class TouchPressControl : ButtonControl { }

    public class TouchControl : InputControl<Vector2>
    {
        internal Vector2 position;
        public TouchPressControl press { get; } = new TouchPressControl();
        public override Vector2 ReadValue() => position;
    }
}
