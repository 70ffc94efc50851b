// A plain stand-in for Unity's Input System: the keyboard and mouse controls the game reads, set by
// the host by their control names and advanced once a frame.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        internal bool want, down, last;
        public bool isPressed => down;
        /// <summary>Down this frame and up the last.</summary>
        public bool wasPressedThisFrame => down && !last;
        internal void Advance() { last = down; down = want; }
        /// <summary>Host input: the button is held from the next frame on, or released.</summary>
        public void SetHeld(bool held) { want = held; }
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control
    {
        internal Vector2 value, next;
        internal bool sticky;
        public Vector2 ReadValue() => value;
        /// <summary>Position holds its value; delta and scroll last one frame.</summary>
        internal void Advance() { value = next; if (!sticky) next = Vector2.zero; }
    }
}

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        readonly Dictionary<string, KeyControl> keys = new Dictionary<string, KeyControl>();
        /// <summary>
        /// Only these names exist as keys in this stub, so any other name gives null from the
        /// indexer, while Unity's control indexer throws for a path it cannot find.
        /// </summary>
        static readonly string[] Names = { "escape", "enter", "space", "e", "w", "a", "s", "d", "h", "k",
            "upArrow", "downArrow", "leftArrow", "rightArrow", "leftAlt", "rightAlt", "leftShift", "rightShift",
            "digit1", "digit2", "digit3", "f1", "f2", "f3", "minus", "equals", "numpadMinus", "numpadPlus" };

        /// <summary>
        /// This is always a device in this stub, whereas in Unity current is null until a keyboard
        /// has been seen.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        Keyboard() { foreach (var n in Names) keys[n] = new KeyControl(); }
        KeyControl K(string n) => keys[n];
        /// <summary>The key of that control name, or null.</summary>
        public KeyControl this[string name] => keys.TryGetValue(name, out var k) ? k : null;

        internal void Advance()
        {
            foreach (var k in keys.Values) k.Advance();
            shiftKey.last = shiftKey.down;
            shiftKey.down = leftShiftKey.down || rightShiftKey.down;
        }
        internal void Reset() { foreach (var k in keys.Values) k.want = k.down = k.last = false; shiftKey.down = shiftKey.last = false; }

        public KeyControl shiftKey { get; } = new KeyControl();
        public KeyControl escapeKey => K("escape");
        public KeyControl enterKey => K("enter");
        public KeyControl spaceKey => K("space");
        public KeyControl eKey => K("e");
        public KeyControl wKey => K("w");
        public KeyControl aKey => K("a");
        public KeyControl sKey => K("s");
        public KeyControl dKey => K("d");
        public KeyControl hKey => K("h");
        public KeyControl kKey => K("k");
        public KeyControl upArrowKey => K("upArrow");
        public KeyControl downArrowKey => K("downArrow");
        public KeyControl leftArrowKey => K("leftArrow");
        public KeyControl rightArrowKey => K("rightArrow");
        public KeyControl leftAltKey => K("leftAlt");
        public KeyControl rightAltKey => K("rightAlt");
        public KeyControl leftShiftKey => K("leftShift");
        public KeyControl rightShiftKey => K("rightShift");
        public KeyControl digit1Key => K("digit1");
        public KeyControl digit2Key => K("digit2");
        public KeyControl digit3Key => K("digit3");
        public KeyControl f1Key => K("f1");
        public KeyControl f2Key => K("f2");
        public KeyControl f3Key => K("f3");
        public KeyControl minusKey => K("minus");
        public KeyControl equalsKey => K("equals");
        public KeyControl numpadMinusKey => K("numpadMinus");
        public KeyControl numpadPlusKey => K("numpadPlus");
    }

    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        public Vector2Control position { get; } = new Vector2Control { sticky = true };
        public Vector2Control delta { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();

        /// <summary>The button of that control name, or null.</summary>
        public ButtonControl this[string name] => name == "leftButton" ? leftButton : name == "rightButton" ? rightButton : null;
        /// <summary>Host input: the pointer in screen pixels, and movement or scroll for the next frame.</summary>
        public void Warp(Vector2 p) { delta.next += p - position.next; position.next = p; }
        public void Move(Vector2 d) { delta.next += d; }
        public void Scroll(Vector2 d) { scroll.next += d; }

        internal void Advance() { position.Advance(); delta.Advance(); scroll.Advance(); leftButton.Advance(); rightButton.Advance(); }
        internal void Reset() { delta.next = scroll.next = Vector2.zero; foreach (var b in new[] { leftButton, rightButton }) b.want = b.down = b.last = false; }
    }
}
