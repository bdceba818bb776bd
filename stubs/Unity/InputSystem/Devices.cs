// Stand-in for the Unity engine: the Input System's devices (Keyboard, Mouse, Gamepad, Touchscreen) whose state a host sets.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    /// <summary>Keys with the Input System's own numbering.</summary>
    public enum Key
    {
        None = 0, Space = 1, Enter = 2, Tab = 3, Backquote = 4, Quote = 5, Semicolon = 6, Comma = 7, Period = 8, Slash = 9, Backslash = 10,
        LeftBracket = 11, RightBracket = 12, Minus = 13, Equals = 14,
        A = 15, B = 16, C = 17, D = 18, E = 19, F = 20, G = 21, H = 22, I = 23, J = 24, K = 25, L = 26, M = 27, N = 28, O = 29, P = 30,
        Q = 31, R = 32, S = 33, T = 34, U = 35, V = 36, W = 37, X = 38, Y = 39, Z = 40,
        Digit1 = 41, Digit2 = 42, Digit3 = 43, Digit4 = 44, Digit5 = 45, Digit6 = 46, Digit7 = 47, Digit8 = 48, Digit9 = 49, Digit0 = 50,
        LeftShift = 51, RightShift = 52, LeftAlt = 53, RightAlt = 54, AltGr = RightAlt, LeftCtrl = 55, RightCtrl = 56,
        LeftMeta = 57, RightMeta = 58, LeftWindows = 57, RightWindows = 58, LeftApple = 57, RightApple = 58, LeftCommand = 57, RightCommand = 58,
        ContextMenu = 59, Escape = 60, LeftArrow = 61, RightArrow = 62, UpArrow = 63, DownArrow = 64, Backspace = 65, PageDown = 66, PageUp = 67,
        Home = 68, End = 69, Insert = 70, Delete = 71, CapsLock = 72, NumLock = 73, PrintScreen = 74, ScrollLock = 75, Pause = 76,
        NumpadEnter = 77, NumpadDivide = 78, NumpadMultiply = 79, NumpadPlus = 80, NumpadMinus = 81, NumpadPeriod = 82, NumpadEquals = 83,
        Numpad0 = 84, Numpad1 = 85, Numpad2 = 86, Numpad3 = 87, Numpad4 = 88, Numpad5 = 89, Numpad6 = 90, Numpad7 = 91, Numpad8 = 92, Numpad9 = 93,
        F1 = 94, F2 = 95, F3 = 96, F4 = 97, F5 = 98, F6 = 99, F7 = 100, F8 = 101, F9 = 102, F10 = 103, F11 = 104, F12 = 105,
        OEM1 = 106, OEM2 = 107, OEM3 = 108, OEM4 = 109, OEM5 = 110, IMESelected = 111,
    }

    public enum TouchPhase { None = 0, Began = 1, Moved = 2, Ended = 3, Canceled = 4, Stationary = 5 }

    public abstract class InputDevice : InputControl
    {
        internal readonly List<ButtonControl> buttons = new List<ButtonControl>();
        internal T Button<T>(string n) where T : ButtonControl, new()
        {
            var b = new T { name = n };
            buttons.Add(b);
            return b;
        }
        internal ButtonControl Button(string n) => Button<ButtonControl>(n);
        internal virtual void Roll() { foreach (var b in buttons) b.Roll(); }
    }

    public class Keyboard : InputDevice
    {
        /// <summary>
        /// Never null here, because a keyboard and a mouse are always created, both at start and on
        /// reset. In Unity, current is null while no such device is present.
        /// </summary>
        public static Keyboard current => DeviceState.keyboard;

        readonly KeyControl[] keys = new KeyControl[(int)Key.IMESelected + 1];
        public AnyKeyControl anyKey { get; }

        internal Keyboard()
        {
            foreach (Key k in Enum.GetValues(typeof(Key)))
                if (k != Key.None && keys[(int)k] == null) keys[(int)k] = Button<KeyControl>(k.ToString());
            anyKey = new AnyKeyControl { name = "anyKey" };
        }

        public KeyControl this[Key key] => keys[(int)key];

        internal override void Roll()
        {
            bool held = false, went = false;
            foreach (var k in keys) if (k != null) { held |= k.isPressed; went |= k.PressPending; }
            anyKey.RollAs(held, went && !anyKey.isPressed);
            base.Roll();
        }

        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl aKey => this[Key.A];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl qKey => this[Key.Q];
        public KeyControl rKey => this[Key.R];
        public KeyControl sKey => this[Key.S];
        public KeyControl wKey => this[Key.W];
        public KeyControl f10Key => this[Key.F10];
    }

    public class Pointer : InputDevice
    {
        public Vector2Control position { get; } = new Vector2Control { name = "position" };
        internal Pointer() { }
    }

    public class Mouse : Pointer
    {
        public static Mouse current => DeviceState.mouse;
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public DeltaControl scroll { get; } = new DeltaControl { name = "scroll" };

        Vector2 pos, pendingScroll;
        internal Mouse()
        {
            leftButton = Button("leftButton"); rightButton = Button("rightButton");
            pos = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            position.Set(pos);
        }
        internal void SetPosition(Vector2 p) => pos = p;
        internal void SetScroll(Vector2 s) => pendingScroll = s;
        internal override void Roll()
        {
            base.Roll();
            position.Set(pos);
            scroll.Set(pendingScroll);
            pendingScroll = Vector2.zero;
        }
    }

    public class Gamepad : InputDevice
    {
        public static Gamepad current => DeviceState.gamepad;
        public StickControl leftStick { get; } = new StickControl { name = "leftStick" };
        public StickControl rightStick { get; } = new StickControl { name = "rightStick" };
        public DpadControl dpad { get; } = new DpadControl { name = "dpad" };
        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl startButton { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        /// <summary>
        /// Read as a value, this trigger gives only 0 or 1, whereas Unity's gamepad triggers report
        /// how far they are pulled.
        /// </summary>
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }

        Vector2 ls, rs;
        internal Gamepad()
        {
            buttonSouth = Button("buttonSouth"); buttonEast = Button("buttonEast"); buttonWest = Button("buttonWest"); buttonNorth = Button("buttonNorth");
            startButton = Button("start");
            leftShoulder = Button("leftShoulder"); rightShoulder = Button("rightShoulder");
            leftTrigger = Button("leftTrigger"); rightTrigger = Button("rightTrigger");
            buttons.Add(dpad.up); buttons.Add(dpad.down); buttons.Add(dpad.left); buttons.Add(dpad.right);
        }

        /// <summary>Host side: stick tilts (each axis -1..1).</summary>
        public void SetSticks(Vector2 left, Vector2 right) { ls = left; rs = right; }

        internal override void Roll()
        {
            base.Roll();
            // Stick values set by the host pass through unchanged; Unity's gamepad sticks apply a
            // dead-zone processor by default.
            leftStick.Set(ls); rightStick.Set(rs);
            dpad.Set(new Vector2((dpad.right.isPressed ? 1 : 0) - (dpad.left.isPressed ? 1 : 0), (dpad.up.isPressed ? 1 : 0) - (dpad.down.isPressed ? 1 : 0)));
        }
    }

    public class Touchscreen : Pointer
    {
        public static Touchscreen current => DeviceState.touchscreen;
        public TouchControl primaryTouch { get; } = new TouchControl { name = "primaryTouch" };
        internal Touchscreen() { buttons.Add(primaryTouch.press); }
    }
}
