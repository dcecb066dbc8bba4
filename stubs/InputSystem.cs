// Stand-in for Unity's Input System (UnityEngine.InputSystem): keyboard actions, their bindings and display strings,
// and a keyboard the host presses keys on.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None,
        Space,
        Enter,
        Tab,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        Escape,
    }

    public class Keyboard
    {
        /// <summary>The frame in which each key counts as pressed.</summary>
        internal readonly Dictionary<Key, int> _pressedInFrame = new Dictionary<Key, int>();

        /// <summary>
        /// The keyboard is always present here, while in Unity Keyboard.current is null when no
        /// keyboard is connected.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        /// <summary>Host-side: the key counts as pressed during the next frame the engine runs.</summary>
        public void Press(Key key)
        {
            _pressedInFrame[key] = Time.frameCount + 1;
        }

        internal bool WasPressedThisFrame(Key key)
        {
            return _pressedInFrame.TryGetValue(key, out int frame) && frame == Time.frameCount;
        }

        /// <summary>The key a binding path such as "&lt;Keyboard&gt;/f" names, or Key.None.</summary>
        internal static Key KeyOfPath(string path)
        {
            const string prefix = "<Keyboard>/";
            if (path == null || !path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return Key.None;
            }

            string control = path.Substring(prefix.Length);
            if (control.Length == 1 && char.IsDigit(control[0]))
            {
                control = "Digit" + control;
            }

            return Enum.TryParse(control, true, out Key key) ? key : Key.None;
        }
    }

    public struct InputBinding
    {
        [Flags]
        public enum DisplayStringOptions
        {
            DontIncludeInteractions = 1 << 2,
        }

        public InputBinding(string path)
        {
            this.path = path;
            overridePath = null;
        }

        public string path { get; set; }
        public string overridePath { get; set; }
        public string effectivePath => overridePath ?? path;

        /// <summary>The bound control's display name ("&lt;Keyboard&gt;/f" gives "F"); "" when unbound.</summary>
        public string ToDisplayString(DisplayStringOptions options = 0)
        {
            string bound = effectivePath;
            if (string.IsNullOrEmpty(bound))
            {
                return "";
            }

            Key key = Keyboard.KeyOfPath(bound);
            if (key >= Key.Digit1 && key <= Key.Digit0)
            {
                return key.ToString().Substring("Digit".Length);
            }

            return key != Key.None ? key.ToString() : bound.Substring(bound.LastIndexOf('/') + 1);
        }
    }

    public sealed class InputAction
    {
        private readonly List<InputBinding> _bindings = new List<InputBinding>();

        public InputAction(string name = null, string binding = null)
        {
            this.name = name;
            if (binding != null)
            {
                _bindings.Add(new InputBinding(binding));
            }
        }

        public string name { get; }
        public IReadOnlyList<InputBinding> bindings => _bindings.AsReadOnly();

        /// <summary>True in the frame in which a key this action is bound to was pressed.</summary>
        public bool WasPressedThisFrame()
        {
            return _bindings.Select(b => Keyboard.KeyOfPath(b.effectivePath)).Any(key => key != Key.None && Keyboard.current.WasPressedThisFrame(key));
        }

        internal void OverrideBindings(string newPath)
        {
            for (int i = 0; i < _bindings.Count; i++)
            {
                InputBinding binding = _bindings[i];
                binding.overridePath = newPath;
                _bindings[i] = binding;
            }
        }
    }

    public static class InputActionRebindingExtensions
    {
        /// <summary>The display strings of the action's bindings joined with " | "; "Not-Bound" when none is bound.</summary>
        public static string GetBindingDisplayString(this InputAction action, InputBinding.DisplayStringOptions options = 0, string group = null)
        {
            // The group argument is ignored here, so every binding is shown; Unity shows only the
            // bindings in that group.
            string[] shown = action.bindings.Select(b => b.ToDisplayString(options)).Where(s => s.Length > 0).ToArray();
            return shown.Length > 0 ? string.Join(" | ", shown) : "Not-Bound";
        }

        /// <summary>Overrides the path of every binding of the action; "" leaves it unbound.</summary>
        public static void ApplyBindingOverride(this InputAction action, string newPath)
        {
            action.OverrideBindings(newPath);
        }
    }
}
