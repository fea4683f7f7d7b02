// Stand-in for MelonLoader and the game together: loads the mod as MelonLoader does, plays the
// game's frames and answers the commands of the README, one a line.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using MelonLoader;
using UnityEngine;

namespace Host
{
    public sealed class Session
    {
        public const float FrameSeconds = 1f / 60f;

        public Session()
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Yesla.dll");
            var assembly = Assembly.LoadFrom(path);
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new InvalidOperationException($"{path} has no MelonInfo.");
            Mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            Mod.HarmonyInstance = new HarmonyLib.Harmony(assembly.FullName);
            Mod.HarmonyInstance.PatchAll(assembly);
            MelonLogger.Out.WriteLine($"[host] {info.Name} {info.Version} by {info.Author} loaded from {path}");
            Mod.OnInitializeMelon();
        }

        public MelonMod Mod { get; }

        /// <summary>Runs one command line and returns its answer.</summary>
        public string Execute(string line)
        {
            var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith('#')) return "";
            var arg = words.Length > 1 ? words[1].Trim() : "";
            try
            {
                return words[0] switch
                {
                    "run" => Run(float.Parse(arg, CultureInfo.InvariantCulture)),
                    "key" => Key(arg),
                    _ => $"unknown command '{words[0]}'",
                };
            }
            catch (FormatException)
            {
                return $"bad argument '{arg}' for {words[0]}";
            }
        }

        private string Run(float seconds)
        {
            var frames = Mathf.RoundToInt(seconds / FrameSeconds);
            for (var i = 0; i < frames; i++) Frame();
            return $"ran {frames} frames, t={Time.time:F2} s";
        }

        private string Key(string name)
        {
            if (!Enum.TryParse<KeyCode>(name, true, out var key) || int.TryParse(name, out _)) return $"no key named '{name}'";
            Input.Press(key);
            Frame();
            return $"{key} pressed";
        }

        public void Frame()
        {
            Input.NextFrame();
            Time.Advance(FrameSeconds);
            Mod.OnUpdate();
            MelonCoroutines.Process();
            Mod.OnLateUpdate();
        }
    }
}
