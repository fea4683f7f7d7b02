// Stand-in for the game's own classes that the mod touches: the player and camera, NPCs, map and
// parking lots, traffic lights and police checkpoints, time, weather, saves, storage, interaction
// prompts, the vehicle salesman's dialogue, money, quests, the phone and its apps, the compass,
// input prompts, settings, input and audio. Plain state with the behaviour the mod relies on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppFishNet.Connection;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace Il2CppScheduleOne
{
    public static class GameInput
    {
        public enum ButtonCode { Jump, Crouch, Interact, Handbrake, Escape }

        /// <summary>Steering (x) and throttle (y) the player gives; the host sets them.</summary>
        public static Vector2 MotionAxis { get; internal set; }
        public static float VehicleDriveAxis => MotionAxis.y;
        public static Vector2 MouseDelta { get; internal set; }
        public static bool IsTyping { get; internal set; }
        internal static bool Handbrake;

        /// <summary>
        /// Only Handbrake can read true here, and only while the host has set it; every other
        /// button always reads false. The game's GameInput reports each button from the player's
        /// actual input.
        /// </summary>
        public static bool GetButton(ButtonCode button) => button == ButtonCode.Handbrake && Handbrake;
    }
}

namespace Il2CppScheduleOne.DevUtilities
{
    public class Settings : Singleton<Settings>
    {
        public enum EUnitType { Metric, Imperial }

        public EUnitType unitType = EUnitType.Metric;
        public float LookSensitivity = 1f;
        public EUnitType UnitType => unitType;
    }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public class Player : Il2CppFishNet.Object.NetworkBehaviour
    {
        public static Player Local { get; internal set; }
        public static Il2CppSystem.Collections.Generic.List<Player> PlayerList = new();

        public string PlayerCode = "";
        public string PlayerName = "";
        public Map.POI PoI;
        public Transform CurrentVehicle { get; private set; }
        public VehicleSeat CurrentVehicleSeat { get; private set; }

        internal void EnterVehicle(LandVehicle car, VehicleSeat seat)
        {
            seat.Occupant = this;
            CurrentVehicle = car.transform;
            CurrentVehicleSeat = seat;
            transform.SetParent(seat.transform, false);
            transform.localPosition = Vector3.zero;
        }

        internal void ExitVehicle()
        {
            if (CurrentVehicleSeat == null) return;
            var car = CurrentVehicle;
            CurrentVehicleSeat.Occupant = null;
            CurrentVehicle = null;
            CurrentVehicleSeat = null;
            transform.SetParent(null, true);
            transform.position = new Vector3(car.position.x, 0f, car.position.z) - car.right * 2f;
            transform.rotation = Quaternion.identity;
            var vehicle = car.GetComponent<LandVehicle>();
            vehicle.timeOnLastOccupied = Time.time;
        }
    }

    public class PlayerCamera : PlayerSingleton<PlayerCamera>
    {
        public Camera Camera;
    }
}

namespace Il2CppScheduleOne.NPCs
{
    public class NPC : Il2CppFishNet.Object.NetworkBehaviour
    {
        public string ID = "";
        public bool IsInVehicle;
        public bool isInBuilding;
        public bool IsConscious = true;
        public bool isVisible = true;
    }

    public static class NPCManager
    {
        public static Il2CppSystem.Collections.Generic.List<NPC> NPCRegistry = new();
    }
}

namespace Il2CppScheduleOne.NPCs.CharacterClasses
{
    public class Jeremy : NPC
    {
        public Il2CppSystem.Collections.Generic.List<DealershipListing> Listings = new();

        public class DealershipListing : Il2CppSystem.Object
        {
            public string vehicleCode = "";
            public float price;
        }
    }
}

namespace Il2CppScheduleOne.Map
{
    public class POI : MonoBehaviour
    {
        public string MainText = "";
    }

    public class NPCPoI : POI
    {
        public NPCs.NPC NPC;
    }

    /// <summary>The map: a square of MapDimensions units around OriginPoint, reaching EdgePoint at its edge.</summary>
    public class MapPositionUtility : Singleton<MapPositionUtility>
    {
        public float MapDimensions = 2048f;
        public Transform OriginPoint;
        public Transform EdgePoint;

        private float Factor => MapDimensions * 0.5f / Vector3.Distance(EdgePoint.position, OriginPoint.position);

        public Vector2 GetMapPosition(Vector3 worldPoint)
        {
            var d = worldPoint - OriginPoint.position;
            return new Vector2(d.x * Factor, d.z * Factor);
        }
    }

    public class ParkingSpot : MonoBehaviour
    {
        public Transform AlignmentPoint;
        public LandVehicle OccupantVehicle { get; private set; }
        public bool IsUsable = true;

        public void SetOccupant(LandVehicle vehicle) => OccupantVehicle = vehicle;
    }

    public class ParkingLot : MonoBehaviour
    {
        public Guid GUID = Guid.NewGuid();
        public Transform EntryPoint;
        public Il2CppSystem.Collections.Generic.List<ParkingSpot> ParkingSpots = new();
    }
}

namespace Il2CppScheduleOne.Map.Infrastructure
{
    public class TrafficLight : MonoBehaviour
    {
        public enum State { Red, Yellow, Green }

        public State CurrentState = State.Green;
        public GameObject _redLight;
    }
}

namespace Il2CppScheduleOne.Police
{
    public class RoadCheckpoint : Il2CppFishNet.Object.NetworkBehaviour
    {
        public enum ECheckpointState { Disabled, Enabled }

        public ECheckpointState ActivationState = ECheckpointState.Disabled;
        public VehicleObstacle VehicleObstacle1;
        public VehicleObstacle VehicleObstacle2;
    }
}

namespace Il2CppScheduleOne.GameTime
{
    public class TimeManager : NetworkSingleton<TimeManager>
    {
        /// <summary>The clock as hhmm, 0 to 2359.</summary>
        public int CurrentTime = 1200;

        /// <summary>Whether the clock lies between the two times, across midnight when the end is earlier.</summary>
        public bool IsCurrentTimeWithinRange(int min, int max) =>
            min <= max ? CurrentTime >= min && CurrentTime <= max : CurrentTime >= min || CurrentTime <= max;
    }
}

namespace Il2CppScheduleOne.Weather
{
    public class WeatherConditions
    {
        public float Rainy;
    }

    public class WeatherProfile
    {
        public WeatherConditions Conditions = new();
    }

    public class EnvironmentManager : NetworkSingleton<EnvironmentManager>
    {
        public UnityEngine.Rendering.Universal.ScriptableRendererData _rendererData;
        internal WeatherProfile Weather = new();

        public bool HasActiveWeatherVolumes() => true;
        public WeatherProfile GetWeatherProfileFromPosition(Vector3 position) => Weather;
    }
}

namespace Il2CppScheduleOne.Persistence
{
    public class LoadManager : Singleton<LoadManager>
    {
        public string LoadedGameFolderPath = "";
    }
}

namespace Il2CppScheduleOne.Storage
{
    public class StorageEntity : MonoBehaviour
    {
        public string StorageEntityName = "Storage";
        public bool IsOpened { get; internal set; }
    }

    public class StorageEntityInteractable : MonoBehaviour
    {
        /// <summary>Opens the storage the interaction belongs to.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartInteract()
        {
            var storage = GetComponentInParent<StorageEntity>();
            if (storage != null) storage.IsOpened = true;
        }
    }
}

namespace Il2CppScheduleOne.Interaction
{
    public class InteractableObject : MonoBehaviour
    {
        public enum EInteractableState { Default, Invalid, Disabled, Label }

        public string Message { get; private set; } = "";
        public EInteractableState State { get; private set; }

        public void SetMessage(string message) => Message = message;
        public void SetInteractableState(EInteractableState state) => State = state;
    }
}

namespace Il2CppScheduleOne.Money
{
    public class MoneyManager : NetworkSingleton<MoneyManager>
    {
        public float cashBalance;
        public float onlineBalance;
    }
}

namespace Il2CppScheduleOne.Dialogue
{
    public class DialogueChoiceData : Il2CppSystem.Object
    {
        public string Guid = "";
        public string ChoiceLabel = "";
        public string ChoiceText = "";
        public bool ShowWorldspaceDialogue;
    }

    public class NodeLinkData : Il2CppSystem.Object
    {
        public string BaseDialogueOrBranchNodeGuid = "";
        public string BaseChoiceOrOptionGUID = "";
        public string TargetNodeGuid = "";
    }

    public class DialogueContainer : Il2CppSystem.Object
    {
        public List<NodeLinkData> Links = new();

        public NodeLinkData GetLink(string baseChoiceOrOptionGuid) => Links.FirstOrDefault(l => l.BaseChoiceOrOptionGUID == baseChoiceOrOptionGuid);
    }

    public class DialogueHandler : MonoBehaviour
    {
        public static DialogueContainer ActiveDialogue { get; internal set; }

        /// <summary>A link made for this conversation only.</summary>
        public void CreateTempLink(string baseNodeGuid, string baseChoiceGuid, string targetNodeGuid) =>
            ActiveDialogue?.Links.Add(new NodeLinkData { BaseDialogueOrBranchNodeGuid = baseNodeGuid, BaseChoiceOrOptionGUID = baseChoiceGuid, TargetNodeGuid = targetNodeGuid });
    }

    public class ControlledDialogueHandler : DialogueHandler
    {
        /// <summary>Gives the handler a last say over the choices a node shows.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void ModifyChoiceList(string dialogueLabel, ref Il2CppSystem.Collections.Generic.List<DialogueChoiceData> existingChoices) { }
    }

    /// <summary>
    /// The salesman: a choice of a listed car's code selects it, and BUY_CASH or BUY_ONLINE pays its
    /// price from that balance and delivers the car to the dealer's lot.
    /// </summary>
    public class DialogueHandler_VehicleSalesman : ControlledDialogueHandler
    {
        public NPCs.CharacterClasses.Jeremy Salesman;
        public NPCs.CharacterClasses.Jeremy.DealershipListing selectedVehicle;
        public Transform SpawnPoint;

        /// <summary>What the last purchase came to, for the host.</summary>
        internal string LastOutcome = "";
        internal LandVehicle LastBought;

        /// <summary>The car list: a choice for each listing, each linked to the payment node.</summary>
        internal Il2CppSystem.Collections.Generic.List<DialogueChoiceData> CarChoices()
        {
            ActiveDialogue = new DialogueContainer();
            var choices = new Il2CppSystem.Collections.Generic.List<DialogueChoiceData>();
            foreach (var listing in Salesman.Listings)
            {
                var name = NetworkSingleton<VehicleManager>.Instance?.GetVehiclePrefab(listing.vehicleCode)?.VehicleName ?? listing.vehicleCode;
                var guid = "choice_" + listing.vehicleCode;
                choices.Add(new DialogueChoiceData { Guid = guid, ChoiceLabel = listing.vehicleCode, ChoiceText = $"The {name} (<PRICE>)" });
                ActiveDialogue.Links.Add(new NodeLinkData { BaseDialogueOrBranchNodeGuid = "node_vehicles", BaseChoiceOrOptionGUID = guid, TargetNodeGuid = "node_payment" });
            }
            return choices;
        }

        /// <summary>A choice as the player reads it: the listing's price, or its car's, in place of &lt;PRICE&gt;.</summary>
        internal string Shown(DialogueChoiceData choice)
        {
            var listing = Salesman?.Listings.FirstOrDefault(l => string.Equals(l.vehicleCode, choice.ChoiceLabel, StringComparison.OrdinalIgnoreCase));
            var price = listing == null ? 0f : listing.price > 0f ? listing.price
                : NetworkSingleton<VehicleManager>.Instance?.GetVehiclePrefab(listing.vehicleCode)?.vehiclePrice ?? 0f;
            return choice.ChoiceText.Replace("<PRICE>", price.ToString("$#,0", System.Globalization.CultureInfo.InvariantCulture));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChoiceCallback(string choiceLabel)
        {
            var listing = Salesman?.Listings.FirstOrDefault(l => string.Equals(l.vehicleCode, choiceLabel, StringComparison.OrdinalIgnoreCase));
            if (listing != null)
            {
                var prefab = NetworkSingleton<VehicleManager>.Instance?.GetVehiclePrefab(listing.vehicleCode);
                if (listing.price <= 0f && prefab != null) listing.price = prefab.vehiclePrice;
                selectedVehicle = listing;
                return;
            }
            if (choiceLabel != "BUY_CASH" && choiceLabel != "BUY_ONLINE" || selectedVehicle == null) return;
            var money = NetworkSingleton<Money.MoneyManager>.Instance;
            var cash = choiceLabel == "BUY_CASH";
            var balance = cash ? money.cashBalance : money.onlineBalance;
            LastBought = null;
            if (balance < selectedVehicle.price)
            {
                LastOutcome = $"refused: {balance:F0} is less than {selectedVehicle.price:F0}";
                return;
            }
            if (cash) money.cashBalance -= selectedVehicle.price;
            else money.onlineBalance -= selectedVehicle.price;
            // Delivered to the first free place back along the road from the delivery point.
            var vehicles = NetworkSingleton<VehicleManager>.Instance;
            var at = SpawnPoint.position;
            while (vehicles.AllVehicles.Any(v => v != null && Vector3.Distance(v.transform.position, at) < 6f)) at -= SpawnPoint.forward * 7f;
            LastBought = vehicles.SpawnVehicle(selectedVehicle.vehicleCode, at, SpawnPoint.rotation, true);
            LastOutcome = LastBought == null ? "no such vehicle" : $"bought {LastBought.VehicleName} for {selectedVehicle.price:F0}";
        }
    }
}

namespace Il2CppScheduleOne.Quests
{
    public enum EQuestState { Inactive, Active, Completed, Failed, Expired, Cancelled }

    public class QuestEntry : MonoBehaviour
    {
        public string Title = "";
    }

    /// <summary>
    /// Quest states travel as RPCs: SendQuestState goes to the server, ReceiveQuestState to every
    /// client. On this single host both run their logic at once. A state for a quest GUID that
    /// does not exist is kept in Unknown.
    /// </summary>
    public class QuestManager : NetworkSingleton<QuestManager>
    {
        internal readonly List<string> Unknown = new();
        internal readonly Dictionary<string, EQuestState> States = new();

        public void SendQuestState(string questGUID, EQuestState state) => RpcLogic___SendQuestState_2441224929(questGUID, state);

        public void ReceiveQuestState(NetworkConnection conn, string questGUID, EQuestState state) =>
            RpcLogic___ReceiveQuestState_1542217089(conn, questGUID, state);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RpcLogic___SendQuestState_2441224929(string questGUID, EQuestState state) => ReceiveQuestState(null, questGUID, state);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RpcLogic___ReceiveQuestState_1542217089(NetworkConnection conn, string questGUID, EQuestState state)
        {
            if (States.ContainsKey(questGUID)) States[questGUID] = state;
            else Unknown.Add(questGUID);
        }
    }
}

namespace Il2CppScheduleOne.UI
{
    public class PauseMenu : Singleton<PauseMenu>
    {
        public bool IsPaused;
    }
}

namespace Il2CppScheduleOne.UI.Phone
{
    public class Phone : PlayerSingleton<Phone>
    {
        public bool IsOpen;
    }
}

namespace Il2CppScheduleOne.UI.Phone.Map
{
    public class MapApp : PlayerSingleton<MapApp>
    {
        public Sprite MainMapSprite;
        public UnityEngine.UI.Image BackgroundImage;
    }
}

namespace Il2CppScheduleOne.UI.Compass
{
    public class CompassManager : Singleton<CompassManager>
    {
        internal readonly List<Element> Elements = new();

        public Element AddElement(Transform transform, RectTransform rect, bool visible)
        {
            var element = new Element { Transform = transform, Rect = rect, Visible = visible };
            Elements.Add(element);
            return element;
        }

        public void RemoveElement(Element el, bool alsoDestroyRect)
        {
            Elements.Remove(el);
            if (alsoDestroyRect && el?.Rect != null) Object.Destroy(el.Rect.gameObject);
        }

        public class Element : Il2CppSystem.Object
        {
            public Transform Transform;
            public RectTransform Rect;
            public bool Visible;
        }
    }
}

namespace Il2CppScheduleOne.UI.Input
{
    public enum EInputPromptPosition { BottomCenter, BottomLeft, BottomRight }

    public class InputPromptsDescriptorData : ScriptableObject
    {
        public string DisplayName = "";
        public Color DisplayColor = Color.white;
        public Il2CppSystem.Collections.Generic.List<InputActionReference> Actions = new();
    }

    public class InputPromptsData : ScriptableObject
    {
        public string Id = "";
        public EInputPromptPosition Position;
        public Il2CppSystem.Collections.Generic.List<InputPromptsDescriptorData> Descriptors = new();
    }

    public class InputPromptsManager : Singleton<InputPromptsManager>
    {
        internal readonly List<InputPromptsData> Modules = new();

        public bool HasActivePrompt(string id) => Modules.Any(m => m.Id == id);

        public void LoadModule(InputPromptsData data, EInputPromptPosition position, Object owner)
        {
            if (data == null || string.IsNullOrEmpty(data.Id) || HasActivePrompt(data.Id)) return;
            Modules.Add(data);
        }

        public void UnloadModule(string id) => Modules.RemoveAll(m => m.Id == id);
    }
}

namespace Il2CppScheduleOne.Audio
{
    public class AudioSourceController : MonoBehaviour
    {
        public AudioSource AudioSource;
    }

    public class AudioManager : Singleton<AudioManager>
    {
        public UnityEngine.Audio.AudioMixerGroup MainGameMixer = new();
        internal float Master = 1f;
        internal float SoundEffects = 1f;

        public float GetVolume(Core.Audio.EAudioType type, bool scaled = true) =>
            (type == Core.Audio.EAudioType.Master ? 1f : SoundEffects) * (scaled ? Master : 1f);
    }
}

namespace Il2CppScheduleOne.Core.Audio
{
    public enum EAudioType { Master, Ambient, Footsteps, FX, SoundEffect, UI, Music, Voice }
}

namespace Il2CppScheduleOne.Economy
{
    public class Dealer : NPCs.NPC { }

    public class Supplier : NPCs.NPC { }

    public class SupplierStash : MonoBehaviour { }
}

namespace Il2CppScheduleOne.Property
{
    public class Property : MonoBehaviour { }
}
