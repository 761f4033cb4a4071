// Stand-in for Unity's Input System package (Mouse, Keyboard, Touchscreen and their controls),
// written from what the game calls. The host sets the devices' state before each frame through
// UnityStandIn.Engine; pointer positions have their origin bottom-left, as in the Input System.
// Not Unity's own code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal virtual void NextFrame() { }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    public enum TouchPhase { None, Began, Moved, Ended, Canceled, Stationary }

    public enum Key { None, Space, Enter, Tab, Backspace, Escape, LeftArrow, RightArrow, UpArrow, DownArrow, A, C, D, R, S, V, W, X, Delete, Home, End, PageUp, PageDown, LeftShift, RightShift, LeftCtrl, RightCtrl, LeftMeta, RightMeta, NumpadEnter }

    public abstract class InputDevice
    {
        internal abstract IEnumerable<InputControl> Controls { get; }

        internal void NextFrame()
        {
            foreach (InputControl control in Controls) control.NextFrame();
        }
    }

    public abstract class Pointer : InputDevice
    {
        public Vector2Control position { get; } = new Vector2Control();
    }

    public sealed class Mouse : Pointer
    {
        public static Mouse current { get; internal set; }
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        /// <summary>The wheel's movement this frame.</summary>
        public Vector2Control scroll { get; } = new Vector2Control { ResetsEachFrame = true };
        internal override IEnumerable<InputControl> Controls => new InputControl[] { position, leftButton, rightButton, scroll };
    }

    public sealed class Keyboard : InputDevice
    {
        public static Keyboard current { get; internal set; }
        readonly Dictionary<string, KeyControl> keys = new Dictionary<string, KeyControl>(StringComparer.OrdinalIgnoreCase);

        public event Action<char> onTextInput;
        internal void SendText(char character) => onTextInput?.Invoke(character);

        KeyControl K(string name)
        {
            if (!keys.TryGetValue(name, out KeyControl control)) keys[name] = control = new KeyControl();
            return control;
        }

        /// <summary>The key of that name (escape, enter, a...), or null.</summary>
        internal KeyControl Find(string name) => typeof(Keyboard).GetProperty(name + "Key")?.GetValue(this) as KeyControl;

        public KeyControl aKey => K("a");
        public KeyControl cKey => K("c");
        public KeyControl dKey => K("d");
        public KeyControl rKey => K("r");
        public KeyControl sKey => K("s");
        public KeyControl vKey => K("v");
        public KeyControl wKey => K("w");
        public KeyControl xKey => K("x");
        public KeyControl spaceKey => K("space");
        public KeyControl enterKey => K("enter");
        public KeyControl numpadEnterKey => K("numpadEnter");
        public KeyControl tabKey => K("tab");
        public KeyControl backspaceKey => K("backspace");
        public KeyControl deleteKey => K("delete");
        public KeyControl escapeKey => K("escape");
        public KeyControl upArrowKey => K("upArrow");
        public KeyControl downArrowKey => K("downArrow");
        public KeyControl leftArrowKey => K("leftArrow");
        public KeyControl rightArrowKey => K("rightArrow");
        public KeyControl homeKey => K("home");
        public KeyControl endKey => K("end");
        public KeyControl pageUpKey => K("pageUp");
        public KeyControl pageDownKey => K("pageDown");
        public KeyControl leftShiftKey => K("leftShift");
        public KeyControl rightShiftKey => K("rightShift");
        public KeyControl leftCtrlKey => K("leftCtrl");
        public KeyControl rightCtrlKey => K("rightCtrl");
        public KeyControl leftMetaKey => K("leftMeta");
        public KeyControl rightMetaKey => K("rightMeta");
        public ButtonControl shiftKey => new AnyButtonControl(leftShiftKey, rightShiftKey);
        public ButtonControl ctrlKey => new AnyButtonControl(leftCtrlKey, rightCtrlKey);

        internal IEnumerable<(string name, KeyControl key)> Keys => keys.Select(pair => (pair.Key, pair.Value)).ToList();
        internal override IEnumerable<InputControl> Controls => keys.Values;
    }

    /// <summary>Null on this desktop host, as on a PC without a touch screen.</summary>
    public sealed class Touchscreen : Pointer
    {
        public static Touchscreen current { get; internal set; }
        public TouchControl primaryTouch { get; } = new TouchControl();
        /// <summary>
        /// Only the primary touch is listed, while the Input System's Touchscreen exposes several
        /// touch controls.
        /// </summary>
        public ReadOnlyArray<TouchControl> touches => new ReadOnlyArray<TouchControl>(new[] { primaryTouch });
        internal override IEnumerable<InputControl> Controls => new InputControl[] { primaryTouch.press };
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        bool pressed;
        bool previous;

        public virtual bool isPressed => pressed;
        public virtual bool wasPressedThisFrame => pressed && !previous;
        public virtual bool wasReleasedThisFrame => !pressed && previous;
        public override float ReadValue() => isPressed ? 1f : 0f;

        internal void Set(bool value) => pressed = value;
        internal override void NextFrame() => previous = pressed;
    }

    public sealed class KeyControl : ButtonControl { }

    internal sealed class AnyButtonControl : ButtonControl
    {
        readonly ButtonControl[] parts;
        public AnyButtonControl(params ButtonControl[] parts) { this.parts = parts; }
        public override bool isPressed => Array.Exists(parts, part => part.isPressed);
        public override bool wasPressedThisFrame => Array.Exists(parts, part => part.wasPressedThisFrame);
        public override bool wasReleasedThisFrame => Array.Exists(parts, part => part.wasReleasedThisFrame);
    }

    public class Vector2Control : InputControl<Vector2>
    {
        Vector2 value;
        internal bool ResetsEachFrame;
        public override Vector2 ReadValue() => value;
        internal void Set(Vector2 newValue) => value = newValue;
        internal override void NextFrame()
        {
            if (ResetsEachFrame) value = Vector2.zero;
        }
    }

    public sealed class IntegerControl : InputControl<int>
    {
        /// <summary>
        /// Always 0 here, whereas the Input System reports the touch's id.
        /// </summary>
        public override int ReadValue() => 0;
    }

    public sealed class TouchPhaseControl : InputControl<TouchPhase>
    {
        /// <summary>
        /// Always None here, so a touch never reports Began, Moved or Ended through its phase,
        /// unlike the Input System.
        /// </summary>
        public override TouchPhase ReadValue() => TouchPhase.None;
    }

    public sealed class TouchControl : InputControl<Vector2>
    {
        public ButtonControl press { get; } = new ButtonControl();
        public Vector2Control position { get; } = new Vector2Control();
        public TouchPhaseControl phase { get; } = new TouchPhaseControl();
        public IntegerControl touchId { get; } = new IntegerControl();
        public override Vector2 ReadValue() => position.ReadValue();
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public readonly struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] items;
        public ReadOnlyArray(TValue[] items) { this.items = items ?? Array.Empty<TValue>(); }
        public int Count => items.Length;
        public TValue this[int index] => items[index];
        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace UnityEngine.InputSystem.UI
{
    public sealed class InputSystemUIInputModule : UnityEngine.EventSystems.BaseInputModule { }
}

namespace UnityEngine.InputSystem.LowLevel
{
    /// <summary>Namespace placeholder: the game imports it but uses nothing from it.</summary>
    public static class InputState { }
}
