// Stand-in for Unity's Input System package (UnityEngine.InputSystem, .Controls, .EnhancedTouch, .Utilities), fed by the player through InputState.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum Key { Equals = 14, Minus = 13, Digit1 = 41, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0 }
    public enum TouchPhase { None, Began, Moved, Ended, Canceled, Stationary }

    internal static class InputState
    {
        internal sealed class Button
        {
            internal bool Set, Down, Pressed, Released;
            internal void Step() { Pressed = Set && !Down; Released = !Set && Down; Down = Set; }
        }

        internal sealed class Finger
        {
            internal int Id;
            internal Vector2 Next, Position, Delta;
            internal TouchPhase Phase;
            internal readonly Button Press = new();
        }

        static readonly Dictionary<string, Button> buttons = new();
        static readonly Finger[] slots = new Finger[10];
        static readonly Finger none = new();
        static int primary = -1;
        static Vector2 nextDelta, nextScroll;

        internal static bool TouchEnabled { get; set; }
        internal static Vector2 MousePosition { get; private set; }
        internal static Vector2 MouseDelta { get; private set; }
        internal static Vector2 Scroll { get; private set; }

        internal static Button Get(string name) => buttons.TryGetValue(name, out Button b) ? b : buttons[name] = new Button();
        internal static Finger Slot(int i) => i >= 0 && slots[i] != null ? slots[i] : none;
        internal static Finger Primary => Slot(primary);
        internal static IEnumerable<Finger> Fingers => slots.Where(f => f != null && f.Phase != TouchPhase.None);

        internal static void SetKey(string inputSystemName, bool down) => Get(inputSystemName).Set = down;
        internal static void SetMouseButton(int button, bool down) => Get("mouse" + button).Set = down;
        internal static void SetMouseDelta(Vector2 d) => nextDelta = d;
        internal static void SetScroll(Vector2 s) => nextScroll = s;
        internal static void SetMousePosition(Vector2 screenPixelsBottomLeftOrigin) => MousePosition = screenPixelsBottomLeftOrigin;

        internal static void SetTouch(int id, Vector2 position, bool down)
        {
            Finger f = slots.FirstOrDefault(s => s != null && s.Id == id);
            if (f == null)
            {
                int i = Array.IndexOf(slots, null);
                if (!down || i < 0) return;
                slots[i] = f = new Finger { Id = id, Position = position };
            }
            f.Next = position;
            f.Press.Set = down;
        }

        internal static void BeginFrame()
        {
            foreach (Button b in buttons.Values) b.Step();
            MouseDelta = nextDelta; Scroll = nextScroll; nextDelta = nextScroll = default;
            for (int i = 0; i < slots.Length; i++)
            {
                Finger f = slots[i];
                if (f == null) continue;
                if (!f.Press.Down && !f.Press.Set) { slots[i] = null; if (primary == i) primary = -1; continue; }
                f.Press.Step();
                f.Delta = f.Press.Pressed ? default : f.Next - f.Position;
                f.Position = f.Next;
                f.Phase = f.Press.Pressed ? TouchPhase.Began : f.Press.Released ? TouchPhase.Ended : f.Delta.sqrMagnitude > 0 ? TouchPhase.Moved : TouchPhase.Stationary;
                if (f.Press.Pressed && primary < 0) primary = i;
            }
        }
    }

    public class Keyboard
    {
        static readonly Dictionary<string, KeyControl> keys = new();
        public static Keyboard current { get; } = new Keyboard();
        static KeyControl Control(string name) => keys.TryGetValue(name, out KeyControl k) ? k : keys[name] = new KeyControl(InputState.Get(name));
        static KeyControl K([CallerMemberName] string property = null) => Control(property[..^3]);
        public KeyControl this[Key key] { get { string n = key.ToString(); return Control(char.ToLowerInvariant(n[0]) + n[1..]); } }
        /// <summary>
        /// Only the keys listed here exist, whereas Unity's Keyboard has a control for every key.
        /// </summary>
        public KeyControl aKey => K(); public KeyControl bKey => K(); public KeyControl cKey => K(); public KeyControl dKey => K();
        public KeyControl eKey => K(); public KeyControl fKey => K(); public KeyControl gKey => K(); public KeyControl hKey => K();
        public KeyControl iKey => K(); public KeyControl jKey => K(); public KeyControl kKey => K(); public KeyControl lKey => K();
        public KeyControl mKey => K(); public KeyControl nKey => K(); public KeyControl qKey => K(); public KeyControl rKey => K();
        public KeyControl sKey => K(); public KeyControl tKey => K(); public KeyControl vKey => K(); public KeyControl wKey => K();
        public KeyControl xKey => K(); public KeyControl zKey => K();
        public KeyControl digit0Key => K(); public KeyControl digit1Key => K(); public KeyControl digit2Key => K();
        public KeyControl digit7Key => K(); public KeyControl digit8Key => K(); public KeyControl digit9Key => K();
        public KeyControl f1Key => K(); public KeyControl f2Key => K(); public KeyControl f3Key => K(); public KeyControl f4Key => K(); public KeyControl f5Key => K();
        public KeyControl upArrowKey => K(); public KeyControl downArrowKey => K(); public KeyControl leftArrowKey => K(); public KeyControl rightArrowKey => K();
        public KeyControl leftCtrlKey => K(); public KeyControl rightCtrlKey => K(); public KeyControl leftShiftKey => K(); public KeyControl rightShiftKey => K();
        public KeyControl escapeKey => K(); public KeyControl spaceKey => K(); public KeyControl tabKey => K();
    }

    public class Pointer
    {
        public Vector2Control position { get; } = new(() => InputState.MousePosition);
        public DeltaControl delta { get; } = new(() => InputState.MouseDelta);
    }

    public class Mouse : Pointer
    {
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; } = new(InputState.Get("mouse0"));
        public ButtonControl rightButton { get; } = new(InputState.Get("mouse1"));
        public DeltaControl scroll { get; } = new(() => InputState.Scroll);
    }

    public class Touchscreen
    {
        static readonly Touchscreen screen = new();
        public static Touchscreen current => InputState.TouchEnabled ? screen : null;
        public ReadOnlyArray<TouchControl> touches { get; } = new(Enumerable.Range(0, 10).Select(i => new TouchControl(() => InputState.Slot(i))).ToArray());
        public TouchControl primaryTouch { get; } = new(() => InputState.Primary);
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class InputControl<TValue>
    {
        readonly Func<TValue> read;
        internal InputControl(Func<TValue> read) => this.read = read;
        public TValue ReadValue() => read();
    }

    public class AxisControl : InputControl<float> { internal AxisControl(Func<float> read) : base(read) { } }
    public class IntegerControl : InputControl<int> { internal IntegerControl(Func<int> read) : base(read) { } }
    public class TouchPhaseControl : InputControl<TouchPhase> { internal TouchPhaseControl(Func<TouchPhase> read) : base(read) { } }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2Control(Func<Vector2> read) : base(read) { x = new AxisControl(() => read().x); y = new AxisControl(() => read().y); }
        public AxisControl x { get; }
        public AxisControl y { get; }
    }

    public class DeltaControl : Vector2Control { internal DeltaControl(Func<Vector2> read) : base(read) { } }

    public class ButtonControl : AxisControl
    {
        readonly Func<InputState.Button> state;
        internal ButtonControl(InputState.Button b) : this(() => b) { }
        internal ButtonControl(Func<InputState.Button> state) : base(() => state().Down ? 1f : 0f) => this.state = state;
        public bool isPressed => state().Down;
        public bool wasPressedThisFrame => state().Pressed;
        public bool wasReleasedThisFrame => state().Released;
    }

    public class KeyControl : ButtonControl { internal KeyControl(InputState.Button b) : base(b) { } }
    public class TouchPressControl : ButtonControl { internal TouchPressControl(Func<InputState.Button> state) : base(state) { } }

    public class TouchControl
    {
        internal TouchControl(Func<InputState.Finger> finger)
        {
            phase = new TouchPhaseControl(() => finger().Phase);
            position = new Vector2Control(() => finger().Position);
            press = new TouchPressControl(() => finger().Press);
            touchId = new IntegerControl(() => finger().Id);
        }
        public TouchPhaseControl phase { get; }
        public Vector2Control position { get; }
        public TouchPressControl press { get; }
        public IntegerControl touchId { get; }
    }
}

namespace UnityEngine.InputSystem.EnhancedTouch
{
    public static class EnhancedTouchSupport
    {
        internal static bool enabled;
        public static void Enable() => enabled = true;
        public static void Disable() => enabled = false;
    }

    public struct Touch
    {
        public Vector2 delta { get; private set; }
        public TouchPhase phase { get; private set; }
        public Vector2 screenPosition { get; private set; }
        public bool inProgress => phase is TouchPhase.Began or TouchPhase.Moved or TouchPhase.Stationary;

        public static ReadOnlyArray<Touch> activeTouches => EnhancedTouchSupport.enabled
            ? new(InputState.Fingers.Select(f => new Touch { delta = f.Delta, phase = f.Phase, screenPosition = f.Position }).ToArray())
            : throw new InvalidOperationException("EnhancedTouch API is not enabled; call EnhancedTouchSupport.Enable()");
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    /// <summary>
    /// No interface is implemented here, so foreach and the indexer work but LINQ and IEnumerable
    /// parameters do not, unlike Unity's ReadOnlyArray, which is an IReadOnlyList.
    /// </summary>
    public struct ReadOnlyArray<TValue>
    {
        readonly TValue[] array;
        internal ReadOnlyArray(TValue[] array) => this.array = array;
        public int Count => array?.Length ?? 0;
        public TValue this[int index] => array[index];
        public Enumerator GetEnumerator() => new(array);

        public struct Enumerator
        {
            readonly TValue[] array;
            int index;
            internal Enumerator(TValue[] array) { this.array = array; index = -1; }
            public TValue Current => array[index];
            public bool MoveNext() => ++index < (array?.Length ?? 0);
        }
    }
}
