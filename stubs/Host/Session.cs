// Stand-in for MelonLoader and the game together: loads the mod as MelonLoader does, plays the
// game's frames and answers the commands of the README, one a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Chassis.Api;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Compass;
using Il2CppScheduleOne.UI.Input;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Weather;
using Il2CppTMPro;
using MelonLoader;
using Sideload.Api;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host
{
    public sealed class Session
    {
        /// <summary>
        /// Every frame here lasts exactly 1/60 s, unlike Unity, where frame time follows the frame
        /// rate; so run 1.5 always steps RoundToInt(90) = 90 frames, and run 0.01 rounds 0.6 up to
        /// one frame.
        /// </summary>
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
            var args = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                return words[0] switch
                {
                    "run" => Run(Number(arg)),
                    "key" => Key(arg),
                    "load" => Load(),
                    "unload" => Unload(),
                    _ when !World.Loaded && Array.IndexOf(WorldCommands, words[0]) >= 0 => "no world loaded - 'load' first",
                    "enter" => Enter(),
                    "exit" => Exit(),
                    "open" => Open(arg),
                    "close" => Close(),
                    "input" => Input(args),
                    "buy" => Buy(args),
                    "call" => Call(arg),
                    "phone" => Phone(arg == "open"),
                    "app" => App(),
                    "pause" => Pause(arg == "on"),
                    "time" => Clock(arg),
                    "rain" => Rain(arg == "on"),
                    "walk" => Walk(Number(args[0]), Number(args[1])),
                    "npc" => Npc(Number(args[0]), Number(args[1])),
                    "checkpoint" => Checkpoint(arg == "on"),
                    "where" => Where(),
                    "screen" => Screen(),
                    "heard" => Heard(),
                    _ => $"unknown command '{words[0]}'",
                };
            }
            catch (Exception e) when (e is FormatException or IndexOutOfRangeException)
            {
                return $"bad arguments '{arg}' for {words[0]}";
            }
        }

        private static readonly string[] WorldCommands =
            { "enter", "exit", "open", "close", "input", "buy", "phone", "app", "pause", "time", "rain", "walk", "npc", "checkpoint", "where", "screen" };

        private static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private string Run(float seconds)
        {
            var frames = Mathf.RoundToInt(seconds / FrameSeconds);
            for (var i = 0; i < frames; i++) Frame();
            return $"ran {frames} frames, t={Time.time:F2} s";
        }

        private string Key(string name)
        {
            if (!Enum.TryParse<KeyCode>(name, true, out var key) || int.TryParse(name, out _)) return $"no key named '{name}'";
            UnityEngine.Input.Press(key);
            Frame();
            return $"{key} pressed";
        }

        public void Frame()
        {
            UnityEngine.Input.NextFrame();
            Time.Advance(FrameSeconds);
            World.Update();
            Mod.OnUpdate();
            Coroutine.Process();
            World.LateUpdate();
            Mod.OnLateUpdate();
        }

        // ---- the world ------------------------------------------------------------------------

        private string Load()
        {
            if (World.Loaded) Unload();
            World.Load();
            Mod.OnSceneWasLoaded(1, "Main");
            return $"world loaded: {NetworkSingleton<VehicleManager>.Instance.VehiclePrefabs.Count} vehicle types, "
                + $"{NetworkSingleton<VehicleManager>.Instance.AllVehicles.Count} vehicle(s), save {World.SaveFolder}";
        }

        private string Unload()
        {
            if (!World.Loaded) return "no world loaded";
            World.Unload();
            Mod.OnSceneWasUnloaded(1, "Main");
            Mod.OnSceneWasLoaded(0, "Menu");
            return "world unloaded";
        }

        private static LandVehicle PlayerCar => Player.Local?.CurrentVehicle?.GetComponent<LandVehicle>();

        private string Enter()
        {
            var player = Player.Local;
            if (PlayerCar != null) return $"already in {PlayerCar.VehicleName}";
            var car = World.Nearest(player.transform.position);
            if (car == null) return "no vehicle in the world";
            var distance = Vector3.Distance(car.transform.position, player.transform.position);
            if (distance > 6f) return $"the nearest vehicle, {car.VehicleName}, is {distance:F0} m away";
            car.Hovered();
            var prompt = car.intObj.Message;
            car.Interacted();
            return PlayerCar == car ? $"in {car.VehicleName}, {(player.CurrentVehicleSeat.isDriverSeat ? "driver" : "passenger")} seat"
                : $"could not enter {car.VehicleName} (prompt '{prompt}', {car.intObj.State})";
        }

        // The player uses the nearest vehicle's storage at its nose (the Yesla's frunk) or at its back.
        private string Open(string end)
        {
            var car = World.Nearest(Player.Local.transform.position);
            var point = car?.GetComponentsInChildren<StorageEntityInteractable>(true).FirstOrDefault(s => (s.name == "YeslaFrunkInteraction") == (end == "frunk"));
            if (point == null || end is not ("frunk" or "trunk")) return $"no {end} on the nearest vehicle";
            point.StartInteract();
            return $"storage open: {car.Storage.StorageEntityName}";
        }

        private string Close()
        {
            var open = UnityEngine.Object.FindObjectsOfType<StorageEntity>().Where(s => s.IsOpened).ToList();
            open.ForEach(s => s.IsOpened = false);
            return open.Count > 0 ? "storage closed" : "no storage open";
        }

        private string Exit()
        {
            var car = PlayerCar;
            if (car == null) return "not in a vehicle";
            GameInput.MotionAxis = Vector2.zero;
            GameInput.Handbrake = false;
            Player.Local.ExitVehicle();
            return $"out of {car.VehicleName}";
        }

        private string Input(string[] args)
        {
            GameInput.MotionAxis = new Vector2(Mathf.Clamp(Number(args[0]), -1f, 1f), Mathf.Clamp(Number(args[1]), -1f, 1f));
            GameInput.Handbrake = args.Length > 2 && args[2] == "handbrake";
            return $"steer {GameInput.MotionAxis.x:F2}, throttle {GameInput.MotionAxis.y:F2}{(GameInput.Handbrake ? ", handbrake" : "")}";
        }

        /// <summary>Talks to the dealer: the car list (as the mod may change it), the car, then the payment.</summary>
        private string Buy(string[] args)
        {
            var salesman = World.Salesman;
            var text = new StringBuilder();
            var choices = salesman.CarChoices();
            salesman.ModifyChoiceList("VehicleList", ref choices);
            text.AppendLine("dealer: " + string.Join(", ", choices.Select(salesman.Shown)));
            var code = args[0];
            if (!choices.Any(c => string.Equals(c.ChoiceLabel, code, StringComparison.OrdinalIgnoreCase))) return text + $"the dealer offers no '{code}'";
            salesman.ChoiceCallback(code);
            salesman.ChoiceCallback(args.Length > 1 && args[1] == "online" ? "BUY_ONLINE" : "BUY_CASH");
            if (salesman.LastBought != null) ChassisApi.SetOwner(salesman.LastBought, Player.Local.PlayerCode);
            var money = NetworkSingleton<Il2CppScheduleOne.Money.MoneyManager>.Instance;
            return text + $"{salesman.LastOutcome}; cash {money.cashBalance:F0}, online {money.onlineBalance:F0}";
        }

        private static string Call(string arg)
        {
            var split = arg.Split(' ', 2);
            var value = split.Length > 1 ? split[1].Trim() : "";
            if (value.Length >= 2 && value[0] == '"' && value[^1] == '"') value = value[1..^1];
            var app = Apps.Registered.FirstOrDefault(a => a.Calls.ContainsKey(split[0]));
            return app == null ? $"no app answers {split[0]}" : app.Call(split[0], value);
        }

        private static string Phone(bool open)
        {
            var phone = Il2CppScheduleOne.UI.Phone.Phone.Instance;
            phone.IsOpen = open;
            if (!open) Apps.Registered.ForEach(a => a.OnScreen = false);
            return open ? "phone open" : "phone closed";
        }

        private static string App()
        {
            var app = Apps.Find("yesla");
            if (app == null) return "no Yesla app registered";
            if (!app.IconShown) return "the Yesla app is not on the phone's home screen";
            return app.Open() ? "the Yesla app is on screen" : "the Yesla app cannot open (no page)";
        }

        private static string Pause(bool on)
        {
            Singleton<PauseMenu>.Instance.IsPaused = on;
            return on ? "paused" : "playing";
        }

        private static string Clock(string hhmm)
        {
            var time = int.Parse(hhmm, CultureInfo.InvariantCulture);
            NetworkSingleton<TimeManager>.Instance.CurrentTime = time;
            return $"time {time:D4}";
        }

        private static string Rain(bool on)
        {
            NetworkSingleton<EnvironmentManager>.Instance.Weather.Conditions.Rainy = on ? 1f : 0f;
            return on ? "raining" : "dry";
        }

        private string Walk(float x, float z)
        {
            if (PlayerCar != null) return "the player is in a vehicle";
            World.WalkTarget = new Vector3(x, 0f, z);
            var start = Time.time;
            while (World.WalkTarget != null && Time.time - start < 120f) Frame();
            return $"the player is at {Player.Local.transform.position.ToString("F1")} after {Time.time - start:F1} s";
        }

        private static string Npc(float x, float z)
        {
            var npc = World.PlaceNpc(new Vector3(x, 0f, z));
            return $"npc {npc.ID} stands at {npc.transform.position.ToString("F1")}";
        }

        private static string Checkpoint(bool on)
        {
            World.Checkpoints(on);
            return $"police checkpoint at {World.Checkpoint.transform.position.ToString("F0")} {(on ? "on" : "off")}";
        }

        private static string Where()
        {
            var text = new StringBuilder();
            foreach (var car in NetworkSingleton<VehicleManager>.Instance.AllVehicles.Where(v => v != null))
            {
                var t = car.transform;
                var owner = ChassisApi.OwnerOf(car);
                text.AppendLine($"{car.vehicleCode} #{car.NetworkObject?.ObjectId} at {t.position.ToString("F1")} heading {t.eulerAngles.y:F0}, "
                    + $"{car.Speed_Kmh:F1} km/h, owner {(owner.Length > 0 ? owner : "none")}{(ChassisApi.IsLocked(car) ? ", locked" : "")}"
                    + $"{(car.lights != null && car.lights.HeadlightsOn ? ", headlights on" : "")}");
            }
            var player = Player.Local;
            var seat = player.CurrentVehicleSeat;
            text.AppendLine($"player {player.PlayerName} at {player.transform.position.ToString("F1")}"
                + (seat != null ? $" in {player.CurrentVehicle.GetComponent<LandVehicle>().VehicleName} ({(seat.isDriverSeat ? "driver" : "passenger")})" : ""));
            var camera = PlayerCamera.Instance.Camera.transform;
            text.Append($"camera at {camera.position.ToString("F2")} looking {camera.forward.ToString("F2")}");
            return text.ToString();
        }

        /// <summary>
        /// What the screen shows, and what the phone received since last asked. A picture a camera
        /// renders into is listed with what that camera has before it: its objects and texts.
        /// </summary>
        private static string Screen()
        {
            var text = new StringBuilder();
            var pictured = new HashSet<TextMeshPro>();
            foreach (var canvas in Object.FindObjectsOfType<Canvas>())
            {
                text.AppendLine($"canvas {canvas.name} (order {canvas.sortingOrder})");
                foreach (var graphic in canvas.GetComponentsInChildren<UnityEngine.UI.Graphic>())
                {
                    var rect = graphic.rectTransform.rect;
                    var what = graphic is UnityEngine.UI.RawImage raw ? $"picture {raw.texture?.name} {raw.texture?.width}x{raw.texture?.height}" : "image";
                    text.AppendLine($"  {graphic.name}: {what}, {rect.width:F0}x{rect.height:F0} px");
                    var camera = (graphic as UnityEngine.UI.RawImage)?.texture is { } texture
                        ? Object.Live.OfType<Camera>().FirstOrDefault(c => c != null && c.targetTexture == texture) : null;
                    if (camera == null) continue;
                    foreach (Transform part in camera.transform.parent ?? camera.transform)
                        if (part.gameObject.activeSelf && part.GetComponentInChildren<MeshFilter>()?.sharedMesh is { vertexCount: > 0 } mesh)
                            text.AppendLine($"    {part.name}: {mesh.vertexCount} vertices at {part.position.ToString("F1")}, colour {part.GetComponentInChildren<MeshRenderer>()?.sharedMaterial?.GetColor("_BaseColor").ToString()}");
                    foreach (var tmp in camera.GetComponentsInChildren<TextMeshPro>().Where(t => !string.IsNullOrWhiteSpace(t.text)))
                    {
                        pictured.Add(tmp);
                        text.AppendLine($"    text {tmp.name}: {tmp.text.Replace("\n", " / ")}");
                    }
                }
            }
            foreach (var tmp in Object.FindObjectsOfType<TextMeshPro>())
                if (!string.IsNullOrWhiteSpace(tmp.text) && !pictured.Contains(tmp) && tmp.gameObject.layer != 20)
                    text.AppendLine($"text {tmp.name}: {tmp.text.Replace("\n", " / ")}");
            var prompts = Singleton<InputPromptsManager>.Instance;
            foreach (var module in prompts.Modules)
            foreach (var d in module.Descriptors)
                text.AppendLine($"prompt {module.Id}: [{string.Join(", ", d.Actions.Select(a => a.action?.Binding))}] {d.DisplayName}");
            foreach (var element in Singleton<CompassManager>.Instance.Elements)
                text.AppendLine($"compass: {element.Rect?.name} at {element.Transform?.position.ToString("F0")}");
            foreach (var app in Apps.Registered)
            {
                text.AppendLine($"phone app {app.Id}: icon {(app.IconShown ? "shown" : "hidden")}{(app.IsOnScreen ? ", on screen" : "")}");
                foreach (var n in app.Notifications) text.AppendLine($"  notification {n}");
                foreach (var e in app.Events) text.AppendLine($"  event {e}");
                foreach (var i in app.Published) text.AppendLine($"  image {i}");
                app.Notifications.Clear();
                app.Events.Clear();
                app.Published.Clear();
            }
            return text.ToString().TrimEnd();
        }

        private static string Heard()
        {
            var heard = string.Join(Environment.NewLine, AudioSource.Heard.Select(h => "heard " + h));
            AudioSource.Heard.Clear();
            return heard.Length > 0 ? heard : "nothing heard";
        }
    }
}
