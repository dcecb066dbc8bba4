// Stand-in for LethalCompanyInputUtils: LcInputActions turns each [InputAction] property into a keyboard-bound InputAction.
using System;
using System.Reflection;
using LethalCompanyInputUtils.BindingPathEnums;
using UnityEngine.InputSystem;

namespace LethalCompanyInputUtils.Api
{
    public abstract class LcInputActions
    {
        protected LcInputActions()
        {
            foreach (PropertyInfo property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                InputActionAttribute attribute = property.GetCustomAttribute<InputActionAttribute>();
                if (attribute != null && property.PropertyType == typeof(InputAction))
                {
                    property.SetValue(this, new InputAction(attribute.Name ?? property.Name, attribute.KbmPath));
                }
            }
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class InputActionAttribute : Attribute
    {
        public InputActionAttribute(string kbmPath)
        {
            KbmPath = kbmPath;
        }

        public InputActionAttribute(KeyboardControl kbmControl) : this("<Keyboard>/" + kbmControl.ToString().ToLowerInvariant())
        {
        }

        public string KbmPath { get; }

        /// <summary>The action's name as shown in the keybinds menu; the property's name when not set.</summary>
        public string Name { get; set; }
    }
}

namespace LethalCompanyInputUtils.BindingPathEnums
{
    /// <summary>Keyboard keys; each maps to the path "&lt;Keyboard&gt;/&lt;lowercase name&gt;".</summary>
    public enum KeyboardControl
    {
        Space,
        Enter,
        Tab,
        Escape,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    }
}
