// Stand-in for Unity's Input System: action assets, maps and actions with their key bindings, and a
// keyboard with the US layout.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }

    public class InputActionAsset : ScriptableObject
    {
        internal readonly List<InputActionMap> Maps = new();
    }

    public class InputActionMap
    {
        internal readonly List<InputAction> Actions = new();

        public InputActionMap(string name) => this.name = name;

        public string name { get; }
        public InputActionAsset asset { get; internal set; }
    }

    public class InputAction
    {
        public InputAction(string name, InputActionType type, string binding)
        {
            this.name = name;
            this.type = type;
            Binding = binding;
        }

        public string name { get; }
        public InputActionType type { get; }
        public InputActionMap actionMap { get; internal set; }

        /// <summary>The control path, e.g. &lt;Keyboard&gt;/y.</summary>
        public string Binding { get; }
    }

    public class InputActionReference : ScriptableObject
    {
        public InputAction action { get; private set; }

        public static InputActionReference Create(InputAction action) => new() { action = action, name = action?.name ?? "" };
    }

    public static class InputActionSetupExtensions
    {
        public static InputActionMap AddActionMap(this InputActionAsset asset, string name)
        {
            var map = new InputActionMap(name) { asset = asset };
            asset.Maps.Add(map);
            return map;
        }

        public static InputAction AddAction(this InputActionMap map, string name, InputActionType type = default,
            string binding = null, string interactions = null, string processors = null, string groups = null, string expectedControlLayout = null)
        {
            // The interactions, processors, groups and expectedControlLayout arguments are dropped
            // here, whereas the Input System applies them to the new action.
            var action = new InputAction(name, type, binding) { actionMap = map };
            map.Actions.Add(action);
            return action;
        }
    }

    public class KeyControl
    {
        public KeyControl(string name) => this.name = name;

        public string name { get; }
    }

    public class Keyboard
    {
        /// <summary>
        /// There is always a keyboard here; in the Input System, current is null while no keyboard
        /// is present.
        /// </summary>
        public static Keyboard current { get; } = new();

        /// <summary>The key that types the text on a US layout: a letter or digit names itself.</summary>
        public KeyControl FindKeyOnCurrentKeyboardLayout(string displayName) =>
            displayName is { Length: 1 } && char.IsLetterOrDigit(displayName[0]) ? new KeyControl(displayName.ToLowerInvariant()) : null;
    }
}
