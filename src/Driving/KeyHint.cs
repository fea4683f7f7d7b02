/*
 * Registers a module of key hints with the game's input prompt manager while the local player sits
 * in a Yesla. Anyone aboard sees the first-person and visualisation keys, and the engage key is
 * added when the player drives a car for which Fleet.IsMine holds. Tick runs every frame and
 * builds a text signature of what should be shown, rebuilding only when it differs from the one
 * last shown. Data caches the built module by that signature, and Add turns each configured
 * KeyCode into an Input System binding through ControlPath.
 */
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.InputSystem;
using Il2CppSystem.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI.Input;
using Il2CppScheduleOne.Vehicles;
using Yesla.Phone;
using Yesla.Vehicle;

namespace Yesla.Driving
{
    /// <summary>
    /// Drawing the Yesla keys through the game's own input prompts.
    /// </summary>
    internal static class KeyHint
    {
        private const string ModuleId = "yesla_assisted_driving";
        private const string DriveLabel = "Assisted Driving";
        private const string ViewLabel = "First Person";
        private const string VizLabel = "Visualisation";

        // One module per arrangement, rebuilt only when the keys change.
        private static InputPromptsData _data;
        /// <summary>
        /// The signature _data was built for, so a cached module is reused only for the exact same
        /// keys and driver state.
        /// </summary>
        private static string _dataSig;
        /// <summary>
        /// The signature currently on screen, or null when nothing is shown or a retry is wanted;
        /// Tick compares against it to decide whether to do any work.
        /// </summary>
        private static string _shownSig;
        /// <summary>
        /// Whether the manager reported the module active after the last load; the periodic check
        /// only runs while this is true.
        /// </summary>
        private static bool _loaded;

        /// <summary>Shows or hides the key hints as the player's car changes.</summary>
        internal static void Tick()
        {
            LandVehicle car = Autopilot.CurrentCar();
            bool yesla = car != null && YeslaApp.IsYesla(car);
            bool driver = yesla && car.LocalPlayerIsDriver && Fleet.IsMine(car);
            // Null when the player is not in a Yesla; otherwise the key text, which differs
            // between driver and passenger, so changing seat or rebinding a key changes it.
            string sig = yesla ? Signature(driver) : null;

            // The game may drop the module on its own; checked every 30 frames and shown again.
            InputPromptsManager manager = Singleton<InputPromptsManager>.Instance;
            if (sig != null && sig == _shownSig && manager != null && _loaded
                && Time.frameCount % 30 == 0 && !manager.HasActivePrompt(ModuleId))
            {
                Core.Log.Msg("[KeyHint] the game removed the Yesla key hints - showing them again.");
                _shownSig = null;
            }
            if (sig == _shownSig)
            {
                return;
            }
            // Recorded before loading, so a module that cannot be built or is refused is not
            // retried every frame, only when the signature changes again.
            _shownSig = sig;
            _loaded = false;

            if (manager == null)
            {
                Core.Log.Warning("[KeyHint] no InputPromptsManager - the Yesla keys are not shown.");
                // Not shown, so tried again on the next frame.
                _shownSig = null;
                return;
            }
            // Rebuilt rather than left stale.
            if (manager.HasActivePrompt(ModuleId))
            {
                manager.UnloadModule(ModuleId);
            }
            // A null signature means no Yesla, so unloading above is all there is to do and the
            // hints disappear.
            if (sig == null)
            {
                return;
            }
            InputPromptsData data = Data(driver, sig);
            // Null when none of the configured keys has a binding path; nothing is loaded and
            // _loaded stays false.
            if (data == null)
            {
                return;
            }
            // Loaded at the enum's default position, the same value stored in data.Position.
            manager.LoadModule(data, default(EInputPromptPosition), null);
            _loaded = manager.HasActivePrompt(ModuleId);
            if (_loaded)
            {
                Core.Log.Msg($"[KeyHint] shown in the key hints: {sig}.");
            }
            else
            {
                Core.Log.Warning($"[KeyHint] the key hints refused the Yesla module ({sig}).");
            }
        }

        /// <summary>Clears what <see cref="Tick"/> has shown, for a world that is gone.</summary>
        internal static void Reset()
        {
            // The module itself is not unloaded here and the cached _data is kept; the next Tick
            // with a Yesla sees a new signature and loads it afresh.
            _shownSig = null;
            _loaded = false;
        }

        /// <summary>
        /// For example, a driver gets "&lt;EngageKey&gt; Assisted Driving, &lt;ViewKey&gt; First
        /// Person, &lt;VizKey&gt; Visualisation", and a passenger gets only the last two parts.
        /// </summary>
        private static string Signature(bool driver)
        {
            string viewing = Config.Preferences.ViewKey + " First Person, "
                + Config.Preferences.VizKey + " Visualisation";
            if (!driver)
            {
                return viewing;
            }
            return Config.Preferences.EngageKey + " Assisted Driving, " + viewing;
        }

        private static InputPromptsData Data(bool driver, string sig)
        {
            // A signature match means the same keys and labels, so the previously built assets can
            // be loaded again unchanged.
            if (_data != null && _dataSig == sig)
            {
                return _data;
            }
            var asset = ScriptableObject.CreateInstance(Il2CppType.Of<InputActionAsset>())
                .Cast<InputActionAsset>();
            // DontUnloadUnusedAsset keeps Unity's unused-asset cleanup from destroying these
            // runtime-created objects while they are cached between loads.
            asset.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var map = asset.AddActionMap("Yesla");

            var data = ScriptableObject.CreateInstance(Il2CppType.Of<InputPromptsData>())
                .Cast<InputPromptsData>();
            data.hideFlags = HideFlags.DontUnloadUnusedAsset;
            data.Id = ModuleId;
            data.Position = default(EInputPromptPosition);
            data.Descriptors = new List<InputPromptsDescriptorData>();

            if (driver)
            {
                Add(data, map, "AssistedDriving", DriveLabel, Config.Preferences.EngageKey);
            }
            Add(data, map, "FirstPerson", ViewLabel, Config.Preferences.ViewKey);
            Add(data, map, VizLabel, VizLabel, Config.Preferences.VizKey);

            // Every Add can be skipped for an unmappable key, so an empty module is returned as
            // null and is not cached.
            if (data.Descriptors.Count == 0)
            {
                return null;
            }
            _data = data;
            _dataSig = sig;
            return data;
        }

        private static void Add(InputPromptsData data, InputActionMap map,
            string actionName, string label, KeyCode key)
        {
            // A null path means the key has no keyboard binding this code can express; that hint
            // is left out rather than bound wrongly.
            string path = ControlPath(key);
            if (path == null)
            {
                Core.Log.Warning(
                    $"[KeyHint] no keyboard path for {key} - '{label}' is not shown.");
                return;
            }
            var action = map.AddAction(actionName,
                type: InputActionType.Button, binding: path);
            var descriptor = ScriptableObject.CreateInstance(Il2CppType.Of<InputPromptsDescriptorData>())
                .Cast<InputPromptsDescriptorData>();
            descriptor.hideFlags = HideFlags.DontUnloadUnusedAsset;
            descriptor.DisplayName = label;
            descriptor.DisplayColor = Color.white;
            descriptor.Actions = new List<InputActionReference>();
            // The descriptor shows the prompt for this action, and the action's binding is what
            // the prompt displays as the key.
            descriptor.Actions.Add(InputActionReference.Create(action));
            data.Descriptors.Add(descriptor);
        }

        private static string ControlPath(KeyCode key)
        {
            // Letters are looked up by the character they type on the current layout, so on a
            // non-US layout the hint shows the physical key that types that letter.
            if (key >= KeyCode.A && key <= KeyCode.Z)
            {
                string name = key.ToString().ToLowerInvariant();
                var control = Keyboard.current?.FindKeyOnCurrentKeyboardLayout(name);

                if (control != null)
                {
                    return "<Keyboard>/" + control.name;
                }
                Core.Log.Warning(
                    $"[KeyHint] no key on the current keyboard layout types '{name}' - the hint uses the US position.");
                return "<Keyboard>/" + name;
            }
            if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9)
            {
                // For example, KeyCode.Alpha7 gives "<Keyboard>/7".
                return "<Keyboard>/" + ((int)key - (int)KeyCode.Alpha0);
            }
            // F1 to F12 map directly, for example "<Keyboard>/f5".
            if (key >= KeyCode.F1 && key <= KeyCode.F12)
            {
                return "<Keyboard>/" + key.ToString().ToLowerInvariant();
            }
            // Any other KeyCode, such as arrows or modifiers, is not mapped, and its hint is
            // skipped.
            return null;
        }

    }
}
