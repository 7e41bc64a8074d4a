// Stand-in for Unity's Input System package (UnityEngine.InputSystem): the keyboard and mouse
// are fed by the typed line of each engine step (`space`, `w`, `l`, `.`, or `click X Y`).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Replaces the Input System with state set by each step's typed line: Keyboard.Type marks one
    /// key pressed for that step, and Perform calls the handlers of enabled actions whose binding
    /// string equals the control.
    /// </summary>
    public enum InputActionPhase { Waiting, Performed }

    public class InputAction
    {
        internal static readonly List<InputAction> Enabled = new List<InputAction>();
        readonly string binding;
        public event Action<CallbackContext> performed;

        public InputAction(string name = null, string binding = null) => this.binding = binding;

        public void Enable() => Enabled.Add(this);

        internal static void Perform(string control)
        {
            foreach (InputAction action in Enabled.Where(a => a.binding == control).ToList())
                action.performed?.Invoke(new CallbackContext { phase = InputActionPhase.Performed });
        }

        public struct CallbackContext
        {
            public InputActionPhase phase { get; internal set; }
        }
    }

    public class KeyControl
    {
        public bool wasPressedThisFrame { get; internal set; }
    }

    public class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }

    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        public readonly KeyControl anyKey = new KeyControl(), spaceKey = new KeyControl(),
            periodKey = new KeyControl(), wKey = new KeyControl(), lKey = new KeyControl();
        readonly Dictionary<string, KeyControl> keys;

        Keyboard() => keys = new Dictionary<string, KeyControl> { ["space"] = spaceKey, ["."] = periodKey, ["w"] = wKey, ["l"] = lKey };

        // The typed line of this step presses its key for this step only.
        internal void Type(string line)
        {
            foreach (KeyControl key in keys.Values)
                key.wasPressedThisFrame = false;
            anyKey.wasPressedThisFrame = line != null && keys.ContainsKey(line);
            if (anyKey.wasPressedThisFrame)
                keys[line].wasPressedThisFrame = true;
        }
    }

    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        public readonly Vector2Control position = new Vector2Control();
    }
}
