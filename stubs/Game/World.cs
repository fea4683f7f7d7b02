// Stand-in for the game itself, as the host plays it: the prefabs of the game's vehicles, the
// small world scene the host loads (a grid of streets on an A* point graph with speed zones, a
// parking lot, a dealer, buildings as boxes, a traffic light, a crosswalk, a police checkpoint,
// places, NPCs and the player), and each frame's game update: vehicles moving by a bicycle model,
// road agents steering along their paths, sensors, the clock and the traffic light.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Path = System.IO.Path;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppPathfinding;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Map.Infrastructure;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.CharacterClasses;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Compass;
using Il2CppScheduleOne.UI.Input;
using Il2CppScheduleOne.UI.Phone.Map;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Vehicles.AI;
using Il2CppScheduleOne.Vehicles.Modification;
using Il2CppScheduleOne.Vehicles.Sound;
using Il2CppScheduleOne.Weather;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Il2CppScheduleOne
{
    /// <summary>
    /// Plays the game as the host needs it. Load builds the scene in order: the network manager and
    /// spawnable prefabs, the manager singletons and the ground. It continues with the street grid
    /// with its A* graph, node links, speed zones, traffic light, crossing and checkpoint, then the
    /// places and NPCs, the vehicle manager with cars restored from Vehicles.txt, and last the
    /// player and camera, before Loaded turns true. Update does nothing until then. Afterwards it
    /// advances the clock one game minute per real second, cycles the light and walks the player
    /// toward WalkTarget. It moves every active car with a bicycle model that stops at the first
    /// solid overlap, then steers the auto-driving agents, sensing and replanning only every 0.1 s.
    /// Unload saves the player-owned cars, then clears the static registries and the state the
    /// scene filled.
    /// </summary>
    internal static class World
    {
        internal const int TerrainLayer = 8, VehicleLayer = 9, ObstacleLayer = 10, NpcLayer = 12, PlayerLayer = 13, BuildingLayer = 14;
        internal static readonly float[] Streets = { -200f, -100f, 0f, 100f, 200f };
        private const float NodeStep = 10f, Wheelbase = 2.8f, InfrequentSeconds = 0.1f;

        /// <summary>Where the save folder goes; the host may point it elsewhere.</summary>
        internal static string SavesDirectory = Path.Combine(Environment.CurrentDirectory, "Saves");

        private static List<LandVehicle> _prefabs;
        private static float _infrequent, _clock, _lightClock;
        private static readonly HashSet<(IntPtr, IntPtr)> Touching = new();

        internal static bool Loaded { get; private set; }
        internal static DialogueHandler_VehicleSalesman Salesman;
        internal static TrafficLight Light;
        internal static RoadCheckpoint Checkpoint;
        internal static Vector3? WalkTarget;

        internal static string SaveFolder => Path.Combine(SavesDirectory, "SaveGame_1");

        // ---- the game's vehicles ------------------------------------------------------------

        /// <summary>The vehicle prefabs, made once; like assets they outlive every scene.</summary>
        internal static List<LandVehicle> Prefabs => _prefabs ??= new List<LandVehicle>
        {
            Prefab("shitbox", "Shitbox", 800f, 45f, new Color(0.5f, 0.4f, 0.3f)),
            Prefab("hounddog", "Hounddog", 42000f, 60f, new Color(0.2f, 0.2f, 0.25f)),
            Prefab("cheetah", "Cheetah", 120000f, 80f, new Color(0.7f, 0.1f, 0.1f)),
        };

        private static GameObject Child(Transform parent, string name, Vector3 at, int layer = 0)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            return go;
        }

        private static MeshRenderer Shape(Transform parent, string name, Vector3 at, Vector3 size, Material material, int layer)
        {
            var go = Child(parent, name, at, layer);
            go.transform.localScale = size;
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(PrimitiveType.Cube);
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = material;
            return r;
        }

        private static Material Lit(string name, Color color)
        {
            var m = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name };
            m.color = color;
            return m;
        }

        /// <summary>A car as the game builds one: body with LODs, lamps, wheels, seats, sound, trunk, AI.</summary>
        private static LandVehicle Prefab(string code, string name, float price, float topSpeed, Color paint)
        {
            var root = new GameObject(name) { layer = VehicleLayer };
            root.SetActive(false);
            Object.DontDestroyOnLoad(root);
            var t = root.transform;
            var car = root.AddComponent<LandVehicle>();
            car.vehicleCode = code;
            car.vehicleName = name;
            car.vehiclePrice = price;
            car.TopSpeed = topSpeed;
            foreach (var (speed, torque) in new[] { (0f, 400f), (60f, 380f), (120f, 200f), (160f, 0f) }) car.motorTorque.AddKey(speed, torque);
            car.Rb = root.AddComponent<Rigidbody>();
            car.Rb.mass = 1400f;
            root.AddComponent<NetworkObject>();

            var model = Child(t, "Model", Vector3.zero, VehicleLayer);
            car.vehicleModel = model;
            var bodyGroup = Child(model.transform, "Body", Vector3.zero, VehicleLayer);
            var lod = bodyGroup.AddComponent<LODGroup>();
            var paintMat = Lit(name + "_Paint", paint);
            var body0 = Shape(bodyGroup.transform, "Body_LOD0", new Vector3(0f, 0.2f, 0f), new Vector3(1.8f, 1.1f, 4.4f), paintMat, VehicleLayer);
            var body1 = Shape(bodyGroup.transform, "Body_LOD1", new Vector3(0f, 0.2f, 0f), new Vector3(1.8f, 1.1f, 4.4f), paintMat, VehicleLayer);
            lod.SetLODs(new[] { new LOD(0.3f, new Renderer[] { body0 }), new LOD(0.05f, new Renderer[] { body1 }) });
            var lights = car.lights = root.AddComponent<VehicleLights>();
            lights.headLightMat_Off = Lit(name + "_Head", Color.grey);
            lights.headlightMat_On = Lit(name + "_HeadOn", Color.white);
            lights.headLightMeshes = new[] { Shape(bodyGroup.transform, "HeadLights", new Vector3(0f, 0.3f, 2.2f), new Vector3(1.4f, 0.15f, 0.05f), lights.headLightMat_Off, VehicleLayer) };
            lights.brakeLightMat_Off = Lit(name + "_Brake", new Color(0.3f, 0f, 0f));
            lights.brakeLightMat_On = Lit(name + "_BrakeOn", Color.red);
            lights.brakeLightMeshes = new[] { Shape(bodyGroup.transform, "BrakeLights", new Vector3(0f, 0.4f, -2.2f), new Vector3(1.4f, 0.1f, 0.05f), lights.brakeLightMat_Off, VehicleLayer) };
            foreach (var (beamName, x) in new[] { ("HeadlightBeam_L", -0.6f), ("HeadlightBeam_R", 0.6f) })
            {
                var beam = Child(t, beamName, new Vector3(x, 0.3f, 2.3f)).AddComponent<Light>();
                beam.type = LightType.Spot;
                beam.enabled = false;
            }
            var color = root.AddComponent<VehicleColor>();
            color.BodyMeshes = new[] { new VehicleColor.BodyMesh { Renderer = body0, MaterialIndex = 0 }, new VehicleColor.BodyMesh { Renderer = body1, MaterialIndex = 0 } };
            car.Color = color;

            foreach (var (wheelName, x, z) in new[] { ("Wheel_FL", -0.8f, 1.4f), ("Wheel_FR", 0.8f, 1.4f), ("Wheel_RL", -0.8f, -1.4f), ("Wheel_RR", 0.8f, -1.4f) })
            {
                var w = Child(t, wheelName, new Vector3(x, -0.3f, z), VehicleLayer);
                var wheel = w.AddComponent<Wheel>();
                wheel.wheelCollider = w.AddComponent<WheelCollider>();
                wheel.wheelModel = Shape(w.transform, "Model", Vector3.zero, new Vector3(0.25f, 0.65f, 0.65f), Lit("Tyre", Color.black), VehicleLayer).transform;
            }
            Child(t, "FrontAxlePosition", new Vector3(0f, -0.3f, 1.4f));
            Child(t, "RearAxlePosition", new Vector3(0f, -0.3f, -1.4f));

            var seats = new List<VehicleSeat>();
            foreach (var (seatName, x, driver) in new[] { ("DriverSeat", -0.4f, true), ("PassengerSeat", 0.4f, false) })
            {
                var seat = Child(t, seatName, new Vector3(x, 0f, 0.1f)).AddComponent<VehicleSeat>();
                seat.isDriverSeat = driver;
                seats.Add(seat);
            }
            car.Seats = seats.ToArray();

            var bounds = Child(t, "BoundingBox", new Vector3(0f, 0.25f, 0f), VehicleLayer);
            bounds.transform.localScale = new Vector3(1.9f, 1.5f, 4.5f);
            car.boundingBox = bounds.AddComponent<BoxCollider>();
            car.HumanoidColliderContainer = Child(t, "HumanoidColliders", Vector3.zero).transform;
            car.intObj = root.AddComponent<InteractableObject>();
            // The map pin every vehicle has.
            Child(t, "POI", Vector3.zero).AddComponent<POI>().MainText = name;

            var sound = Child(t, "Sound", Vector3.zero).AddComponent<VehicleSound>();
            AudioSourceController Source(string sourceName)
            {
                var go = Child(sound.transform, sourceName, Vector3.zero);
                go.AddComponent<AudioSource>().clip = AudioClip.Create(name + "_" + sourceName, 44100, 1, 44100, false);
                return go.AddComponent<AudioSourceController>();
            }
            sound.EngineLoopSource = Source("EngineLoop");
            sound.EngineIdleSource = Source("EngineIdle");
            sound.EngineStartSource = Source("EngineStart");

            var storage = root.AddComponent<StorageEntity>();
            storage.StorageEntityName = name;
            car.Storage = storage;
            var trunk = Child(t, "TrunkInteraction", new Vector3(0f, 0.3f, -2.3f));
            trunk.AddComponent<StorageEntityInteractable>();
            trunk.AddComponent<InteractableObject>().SetMessage("Access trunk");
            Child(t, "SmokeParticles", new Vector3(0.5f, -0.3f, -2.3f));

            var ai = Child(t, "AI", Vector3.zero);
            var agent = ai.AddComponent<VehicleAgent>();
            agent.vehicle = car;
            agent.generalSeeker = Child(ai.transform, "GeneralSeeker", Vector3.zero).AddComponent<Seeker>();
            agent.roadSeeker = Child(ai.transform, "RoadSeeker", Vector3.zero).AddComponent<Seeker>();
            agent.roadSeeker.graphMask = new GraphMask { value = 1 };
            agent.sensor_FL = Child(ai.transform, "Sensor_FL", new Vector3(-0.7f, 0.2f, 2.3f)).AddComponent<Sensor>();
            agent.sensor_FM = Child(ai.transform, "Sensor_FM", new Vector3(0f, 0.2f, 2.3f)).AddComponent<Sensor>();
            agent.sensor_FR = Child(ai.transform, "Sensor_FR", new Vector3(0.7f, 0.2f, 2.3f)).AddComponent<Sensor>();
            agent.sensor_RL = Child(ai.transform, "Sensor_RL", new Vector3(-0.7f, 0.2f, -2.3f)).AddComponent<Sensor>();
            agent.sensor_RR = Child(ai.transform, "Sensor_RR", new Vector3(0.7f, 0.2f, -2.3f)).AddComponent<Sensor>();
            foreach (var s in agent.sensors) s.checkMask = ~(1 << 2 | 1 << TerrainLayer);
            car.Agent = agent;
            return car;
        }

        // ---- the world scene ----------------------------------------------------------------

        internal static void Load()
        {
            var scene = new GameObject("@World").transform;
            Time.LevelLoaded = Time.time;
            Directory.CreateDirectory(SaveFolder);
            var managers = Child(scene, "@Managers", Vector3.zero);
            // FishNet's manager lives across scenes.
            var netManager = Il2CppFishNet.InstanceFinder.NetworkManager;
            if (netManager == null)
            {
                var net = new GameObject("NetworkManager");
                Object.DontDestroyOnLoad(net);
                netManager = net.AddComponent<Il2CppFishNet.Managing.NetworkManager>();
            }
            foreach (var p in Prefabs)
            {
                var nob = p.GetComponent<NetworkObject>();
                if (netManager.SpawnablePrefabs.GetObject(true, nob.PrefabId) != nob) netManager.SpawnablePrefabs.AddObject(nob, true);
            }
            managers.AddComponent<QuestManager>();
            var money = managers.AddComponent<MoneyManager>();
            money.cashBalance = 5000f;
            money.onlineBalance = 250000f;
            managers.AddComponent<TimeManager>().CurrentTime = 1200;
            var environment = managers.AddComponent<EnvironmentManager>();
            environment._rendererData = ScriptableObject.CreateInstance<UnityEngine.Rendering.Universal.ScriptableRendererData>();
            foreach (var feature in new[] { "ScreenSpaceAmbientOcclusion", "Outline" })
                environment._rendererData.rendererFeatures.Add(new UnityEngine.Rendering.Universal.ScriptableRendererFeature { name = feature });
            managers.AddComponent<LoadManager>().LoadedGameFolderPath = SaveFolder;
            managers.AddComponent<DevUtilities.Settings>();
            managers.AddComponent<AudioManager>();
            managers.AddComponent<PauseMenu>();
            managers.AddComponent<CompassManager>();
            managers.AddComponent<InputPromptsManager>();
            var colors = managers.AddComponent<VehicleColors>();
            foreach (var (c, label, rgb) in new[] { (EVehicleColor.Black, "Black", new Color(0.05f, 0.05f, 0.05f)), (EVehicleColor.DarkGrey, "Dark Grey", new Color(0.25f, 0.25f, 0.25f)),
                         (EVehicleColor.White, "White", new Color(0.95f, 0.95f, 0.95f)), (EVehicleColor.Red, "Red", new Color(0.8f, 0.05f, 0.05f)),
                         (EVehicleColor.DarkBlue, "Dark Blue", new Color(0.05f, 0.1f, 0.4f)), (EVehicleColor.Yellow, "Yellow", new Color(0.95f, 0.8f, 0.1f)) })
                colors.colorLibrary.Add(new VehicleColors.VehicleColorData { color = c, colorName = label, UIColor = rgb, MaterialColor = rgb });
            var map = managers.AddComponent<MapPositionUtility>();
            map.OriginPoint = Child(scene, "MapOrigin", Vector3.zero).transform;
            map.EdgePoint = Child(scene, "MapEdge", new Vector3(250f, 0f, 0f)).transform;

            var ground = Child(scene, "Ground", new Vector3(0f, -0.5f, 0f), TerrainLayer);
            ground.AddComponent<BoxCollider>().size = new Vector3(600f, 1f, 600f);
            BuildRoads(scene);
            BuildPlaces(scene);

            var vehicles = managers.AddComponent<VehicleManager>();
            foreach (var p in Prefabs) vehicles.VehiclePrefabs.Add(p);
            vehicles.Awake();
            LoadVehicles(vehicles);

            BuildPlayer(scene);
            Loaded = true;
        }

        private static void BuildRoads(Transform scene)
        {
            var roads = Child(scene, "Roads", Vector3.zero);
            var nodes = new Dictionary<(int, int), PointNode>();
            PointNode Node(float x, float z)
            {
                var key = (Mathf.RoundToInt(x), Mathf.RoundToInt(z));
                if (!nodes.TryGetValue(key, out var n)) nodes[key] = n = new PointNode { position = (Int3)new Vector3(x, 0f, z) };
                return n;
            }
            var links = new List<(PointNode, PointNode)>();
            float min = Streets[0], max = Streets[^1];
            foreach (var s in Streets)
                for (var d = min; d < max; d += NodeStep)
                {
                    links.Add((Node(s, d), Node(s, d + NodeStep)));
                    links.Add((Node(d, s), Node(d + NodeStep, s)));
                }
            var connections = nodes.Values.ToDictionary(n => n, _ => new List<Connection>());
            NodeLink.validNodeLinks = new Il2CppSystem.Collections.Generic.List<NodeLink>();
            var linkRoot = Child(roads.transform, "NodeLinks", Vector3.zero);
            foreach (var (a, b) in links)
            {
                connections[a].Add(new Connection { node = b });
                connections[b].Add(new Connection { node = a });
                var link = Child(linkRoot.transform, "NodeLink", Vector3.zero).AddComponent<NodeLink>();
                link.Start = Child(link.transform, "Start", (Vector3)a.position).transform;
                link.End = Child(link.transform, "End", (Vector3)b.position).transform;
                NodeLink.validNodeLinks.Add(link);
            }
            foreach (var (n, list) in connections) n.connections = list.ToArray();
            var astar = roads.AddComponent<Il2Cpp.AstarPath>();
            var graph = new PointGraph { nodes = nodes.Values.ToArray() };
            astar.data.graphs = new NavGraph[] { graph };

            // The avenue along x = 0 is fast, the road along z = 0 middling, the rest slow.
            SpeedZone.speedZones = new Il2CppSystem.Collections.Generic.List<SpeedZone>();
            void Zone(string name, Vector3 centre, Vector3 size, float kmh)
            {
                var go = Child(roads.transform, name, centre, 2);
                var box = go.AddComponent<BoxCollider>();
                box.size = size;
                box.isTrigger = true;
                var zone = go.AddComponent<SpeedZone>();
                zone.col = box;
                zone.speed = kmh;
                SpeedZone.speedZones.Add(zone);
            }
            Zone("SpeedZone_Avenue", new Vector3(0f, 0f, 0f), new Vector3(12f, 10f, 420f), 80f);
            Zone("SpeedZone_Main", new Vector3(0f, 0f, 0f), new Vector3(420f, 10f, 12f), 60f);
            Zone("SpeedZone_Town", Vector3.zero, new Vector3(420f, 10f, 420f), 40f);

            // A traffic light at the junction (0, 100): north-south traffic stops while it is red.
            var lightGo = Child(roads.transform, "TrafficLight", new Vector3(6f, 0f, 106f));
            Light = lightGo.AddComponent<TrafficLight>();
            Light._redLight = Child(lightGo.transform, "RedLight", new Vector3(0f, 3f, 0f));
            Light.CurrentState = TrafficLight.State.Green;
            var stop = Child(lightGo.transform, "StopLine", new Vector3(-3f, 0.5f, -14f), ObstacleLayer);
            stop.transform.rotation = Quaternion.LookRotation(Vector3.back);
            var stopBox = stop.AddComponent<BoxCollider>();
            stopBox.size = new Vector3(10f, 1f, 0.5f);
            stopBox.isTrigger = true;
            var obstacle = stop.AddComponent<VehicleObstacle>();
            obstacle.type = VehicleObstacle.EObstacleType.TrafficLight;
            obstacle.col = stopBox;
            stop.SetActive(false);
            _lightClock = 0f;

            // A pedestrian crossing over the avenue at z = 50.
            var crossing = Child(roads.transform, "PedestrianCrossing_Avenue", new Vector3(0f, 0.01f, 50f));
            var zebra = Shape(crossing.transform, "Zebra", Vector3.zero, new Vector3(10f, 0.02f, 4f), Lit("Zebra", Color.white), 0);
            crossing.AddComponent<LODGroup>().SetLODs(new[] { new LOD(0.01f, new Renderer[] { zebra }) });

            // A police checkpoint across the avenue at z = -50, off until the host turns it on.
            var cp = Child(roads.transform, "RoadCheckpoint", new Vector3(0f, 0f, -50f));
            Checkpoint = cp.AddComponent<RoadCheckpoint>();
            VehicleObstacle Barrier(string name, float x)
            {
                var go = Child(cp.transform, name, new Vector3(x, 0.5f, 0f), ObstacleLayer);
                var box = go.AddComponent<BoxCollider>();
                box.size = new Vector3(5f, 1f, 0.6f);
                var o = go.AddComponent<VehicleObstacle>();
                o.col = box;
                o.twoSided = true;
                go.SetActive(false);
                return o;
            }
            Checkpoint.VehicleObstacle1 = Barrier("Barrier_W", -2.5f);
            Checkpoint.VehicleObstacle2 = Barrier("Barrier_E", 2.5f);
        }

        private static void BuildPlaces(Transform scene)
        {
            var places = Child(scene, "Places", Vector3.zero);
            var buildingMat = Lit("Building", new Color(0.6f, 0.6f, 0.58f));
            // A block between each pair of streets; the one by the lot and the dealer's stay low.
            for (var i = 0; i + 1 < Streets.Length; i++)
            for (var j = 0; j + 1 < Streets.Length; j++)
            {
                var centre = new Vector3((Streets[i] + Streets[i + 1]) / 2f, 0f, (Streets[j] + Streets[j + 1]) / 2f);
                if (centre.x == 50f && centre.z == 50f) continue;
                var height = 8f + (i * 7 + j * 3) % 4 * 6f;
                var block = Shape(places.transform, $"Building_{i}_{j}", centre + Vector3.up * (height / 2f), new Vector3(60f, height, 60f), buildingMat, BuildingLayer);
                block.gameObject.AddComponent<BoxCollider>();
            }

            // The supermarket, with its parking lot between it and the road along z = 0.
            var shop = Shape(places.transform, "Supermarket", new Vector3(50f, 4f, 50f), new Vector3(40f, 8f, 40f), buildingMat, BuildingLayer);
            shop.gameObject.AddComponent<BoxCollider>();
            Poi(places.transform, "Supermarket", new Vector3(50f, 0f, 28f));
            var lot = Child(places.transform, "SupermarketParking", new Vector3(50f, 0f, 20f)).AddComponent<ParkingLot>();
            lot.EntryPoint = Child(lot.transform, "Entry", new Vector3(-22f, 0f, -7f)).transform;
            for (var k = 0; k < 5; k++)
            {
                var spot = Child(lot.transform, $"Spot_{k}", new Vector3(-12f + k * 6f, 0f, 0f)).AddComponent<ParkingSpot>();
                var align = Child(spot.transform, "Alignment", new Vector3(0f, 0f, 5.5f));
                align.transform.rotation = Quaternion.LookRotation(Vector3.forward);
                spot.AlignmentPoint = align.transform;
                lot.ParkingSpots.Add(spot);
            }

            // The dealership, with Jeremy and the lot where bought cars are delivered.
            var dealer = Child(places.transform, "Dealership", new Vector3(-150f, 0f, -80f));
            var jeremy = Npc(dealer.transform, "jeremy", "Jeremy", Vector3.zero);
            var salesman = jeremy.gameObject.AddComponent<DialogueHandler_VehicleSalesman>();
            var listingsFor = (Jeremy)jeremy;
            foreach (var p in new[] { "shitbox", "hounddog", "cheetah" })
                listingsFor.Listings.Add(new Jeremy.DealershipListing { vehicleCode = p, price = Prefabs.First(v => v.vehicleCode == p).vehiclePrice });
            salesman.Salesman = listingsFor;
            salesman.SpawnPoint = Child(dealer.transform, "DeliveryPoint", new Vector3(50f, 0.5f, 0f)).transform;
            salesman.SpawnPoint.rotation = Quaternion.LookRotation(Vector3.forward);
            Salesman = salesman;

            Poi(places.transform, "Motel", new Vector3(150f, 0f, -130f));
            Poi(places.transform, "Docks", new Vector3(-150f, 0f, 130f));
            Npc(places.transform, "kyle", "Kyle", new Vector3(130f, 0f, 120f));
            var quest = Child(places.transform, "Quest_MeetTheSupplier", Vector3.zero).AddComponent<QuestEntry>();
            quest.Title = "Meet the supplier";
            Poi(quest.transform, "Meet the supplier", new Vector3(-120f, 0f, 20f));

            var mapApp = Child(scene, "MapApp", Vector3.zero).AddComponent<MapApp>();
            mapApp.MainMapSprite = Sprite.Create(MapTexture(), new Rect(0f, 0f, 512f, 512f), new Vector2(0.5f, 0.5f));
            mapApp.BackgroundImage = Child(mapApp.transform, "Background", Vector3.zero).AddComponent<UnityEngine.UI.Image>();
            mapApp.BackgroundImage.sprite = mapApp.MainMapSprite;
            mapApp.BackgroundImage.rectTransform.sizeDelta = new Vector2(512f, 512f);
            // One picture over the background: the water by the docks, over the north-west block.
            var docks = Child(mapApp.BackgroundImage.transform, "Docks", new Vector3(-153.6f, 153.6f, 0f)).AddComponent<UnityEngine.UI.Image>();
            docks.rectTransform.sizeDelta = new Vector2(92f, 92f);
            var water = new Texture2D(256, 256, TextureFormat.RGBA32, false) { name = "Docks" };
            water.SetPixels32(Enumerable.Repeat(new Color32(60, 110, 170, 255), 256 * 256).ToArray());
            docks.sprite = Sprite.Create(water, new Rect(0f, 0f, 256f, 256f), new Vector2(0.5f, 0.5f));
        }

        private static POI Poi(Transform parent, string text, Vector3 at)
        {
            var poi = Child(parent, "POI_" + text, at).AddComponent<POI>();
            poi.MainText = text;
            return poi;
        }

        private static NPC Npc(Transform parent, string id, string name, Vector3 at)
        {
            var go = Child(parent, name, at, NpcLayer);
            NPC npc = id == "jeremy" ? go.AddComponent<Jeremy>() : go.AddComponent<NPC>();
            npc.ID = id;
            var body = go.AddComponent<CapsuleCollider>();
            body.center = Vector3.up;
            NPCManager.NPCRegistry.Add(npc);
            var poi = Child(go.transform, "POI", Vector3.zero).AddComponent<NPCPoI>();
            poi.MainText = name;
            poi.NPC = npc;
            return npc;
        }

        /// <summary>An NPC the host puts somewhere, standing.</summary>
        internal static NPC PlaceNpc(Vector3 at)
        {
            var places = GameObject.Find("Places");
            var n = NPCManager.NPCRegistry.Count;
            var npc = Npc(places.transform, "walker" + n, "Walker " + n, at);
            Object.Destroy(npc.GetComponentInChildren<NPCPoI>().gameObject);
            return npc;
        }

        /// <summary>The map: green, with the streets in grey; 512 pixels over the map's 500 m.</summary>
        private static Texture2D MapTexture()
        {
            var tex = new Texture2D(512, 512, TextureFormat.RGBA32, false) { name = "MainMap" };
            var pixels = new Color32[512 * 512];
            for (var y = 0; y < 512; y++)
            for (var x = 0; x < 512; x++)
            {
                float wx = (x - 256) * 500f / 512f, wz = (y - 256) * 500f / 512f;
                var road = Streets.Any(s => Mathf.Abs(wx - s) < 5f || Mathf.Abs(wz - s) < 5f) && Mathf.Abs(wx) <= 205f && Mathf.Abs(wz) <= 205f;
                pixels[y * 512 + x] = road ? new Color32(90, 90, 95, 255) : new Color32(70, 120, 60, 255);
            }
            tex.SetPixels32(pixels);
            return tex;
        }

        private static void BuildPlayer(Transform scene)
        {
            var go = Child(scene, "Player", new Vector3(-104f, 0f, -83f), PlayerLayer);
            var player = go.AddComponent<Player>();
            player.PlayerCode = "76561190000000001";
            player.PlayerName = "Host";
            var body = go.AddComponent<CapsuleCollider>();
            body.center = Vector3.up;
            player.PoI = Child(go.transform, "PlayerPOI", Vector3.zero).AddComponent<POI>();
            player.PoI.MainText = "You";
            Player.Local = player;
            Player.PlayerList = new Il2CppSystem.Collections.Generic.List<Player>();
            Player.PlayerList.Add(player);

            var camera = Child(scene, "Main Camera", go.transform.position + Vector3.up * 1.7f);
            camera.tag = "MainCamera";
            var playerCamera = camera.AddComponent<PlayerCamera>();
            playerCamera.Camera = camera.AddComponent<Camera>();
            camera.AddComponent<VehicleCamera>();
            Child(scene, "Phone", Vector3.zero).AddComponent<UI.Phone.Phone>();
        }

        internal static void Unload()
        {
            if (!Loaded) return;
            SaveVehicles();
            Loaded = false;
            Player.Local = null;
            Player.PlayerList = new Il2CppSystem.Collections.Generic.List<Player>();
            NPCManager.NPCRegistry = new Il2CppSystem.Collections.Generic.List<NPC>();
            NodeLink.validNodeLinks = new Il2CppSystem.Collections.Generic.List<NodeLink>();
            SpeedZone.speedZones = new Il2CppSystem.Collections.Generic.List<SpeedZone>();
            DialogueHandler.ActiveDialogue = null;
            WalkTarget = null;
            GameInput.MotionAxis = Vector2.zero;
            GameInput.Handbrake = false;
            Touching.Clear();
            Object.UnloadScene();
        }

        // ---- the save: the player's vehicles ------------------------------------------------

        private static string VehiclesFile => Path.Combine(SaveFolder, "Vehicles.txt");

        private static void SaveVehicles()
        {
            var manager = NetworkSingleton<VehicleManager>.Instance;
            if (manager == null) return;
            var lines = manager.AllVehicles.Where(v => v != null && v.IsPlayerOwned).Select(v =>
            {
                var p = v.transform.position;
                return string.Join("|", v.vehicleCode, v.GUID, p.x.ToString("R", CultureInfo.InvariantCulture), p.y.ToString("R", CultureInfo.InvariantCulture),
                    p.z.ToString("R", CultureInfo.InvariantCulture), v.transform.eulerAngles.y.ToString("R", CultureInfo.InvariantCulture), v.OwnedColor);
            });
            File.WriteAllLines(VehiclesFile, lines);
        }

        private static void LoadVehicles(VehicleManager manager)
        {
            if (!File.Exists(VehiclesFile)) return;
            foreach (var line in File.ReadAllLines(VehiclesFile))
            {
                var f = line.Split('|');
                if (f.Length < 7) continue;
                float F(int i) => float.Parse(f[i], CultureInfo.InvariantCulture);
                var car = manager.SpawnVehicle(f[0], new Vector3(F(2), F(3), F(4)), Quaternion.Euler(0f, F(5), 0f), true);
                if (car == null) continue;
                car.GUID = Guid.Parse(f[1]);
                if (Enum.TryParse<EVehicleColor>(f[6], out var color)) car.SendOwnedColor(color);
            }
        }

        // ---- the player -----------------------------------------------------------------------

        internal static LandVehicle Nearest(Vector3 p) => NetworkSingleton<VehicleManager>.Instance?.AllVehicles
            .Where(v => v != null).OrderBy(v => Vector3.Distance(v.transform.position, p)).FirstOrDefault();

        // ---- each frame ---------------------------------------------------------------------

        /// <summary>The game's update: the clock, the light, the player walking, vehicles and their AI.</summary>
        internal static void Update()
        {
            if (!Loaded) return;
            var dt = Time.deltaTime;
            var clock = NetworkSingleton<TimeManager>.Instance;
            _clock += dt;
            while (clock != null && _clock >= 1f)
            {
                // One game minute a second.
                _clock -= 1f;
                var minutes = (clock.CurrentTime / 100 * 60 + clock.CurrentTime % 100 + 1) % 1440;
                clock.CurrentTime = minutes / 60 * 100 + minutes % 60;
            }
            CycleLight(dt);
            Walk(dt);

            var all = NetworkSingleton<VehicleManager>.Instance?.AllVehicles.Where(v => v != null && v.gameObject.activeInHierarchy).ToList()
                ?? new List<LandVehicle>();
            _infrequent += dt;
            var infrequent = _infrequent >= InfrequentSeconds;
            if (infrequent) _infrequent = 0f;
            // Physics first, with the controls as the last frame left them; then the road AI.
            foreach (var car in all) Move(car, dt);
            foreach (var agent in all.Select(c => c.Agent).Where(a => a != null && a.AutoDriving))
            {
                if (infrequent)
                {
                    Sense(agent);
                    agent.InfrequentUpdate();
                }
                agent.Apply(dt);
            }
        }

        /// <summary>The game's late update: the chase camera follows the car the player sits in.</summary>
        internal static void LateUpdate()
        {
            if (!Loaded) return;
            var camera = PlayerCamera.Instance;
            var player = Player.Local;
            if (camera == null || player == null) return;
            var chase = camera.GetComponent<VehicleCamera>();
            var car = player.CurrentVehicle != null ? player.CurrentVehicle.GetComponent<LandVehicle>() : null;
            if (car != null)
            {
                chase.vehicle = car;
                chase.LateUpdate();
            }
            else
            {
                camera.transform.position = player.transform.position + Vector3.up * 1.7f;
                camera.transform.rotation = player.transform.rotation;
            }
        }

        private static void CycleLight(float dt)
        {
            if (Light == null) return;
            // Green 12 s, yellow 3 s, red 15 s.
            _lightClock = (_lightClock + dt) % 30f;
            Light.CurrentState = _lightClock < 12f ? TrafficLight.State.Green : _lightClock < 15f ? TrafficLight.State.Yellow : TrafficLight.State.Red;
            var stop = Light.transform.Find("StopLine").gameObject;
            stop.SetActive(Light.CurrentState != TrafficLight.State.Green);
        }

        private static void Walk(float dt)
        {
            var player = Player.Local;
            if (WalkTarget is not Vector3 target || player == null || player.CurrentVehicle != null) return;
            var t = player.transform;
            var flat = new Vector3(target.x, t.position.y, target.z);
            if (Vector3.Distance(t.position, flat) > 0.01f) t.rotation = Quaternion.LookRotation(flat - t.position);
            t.position = Vector3.MoveTowards(t.position, flat, 5f * dt);
            if (Vector3.Distance(t.position, flat) < 0.01f) WalkTarget = null;
        }

        internal static void Checkpoints(bool on)
        {
            Checkpoint.ActivationState = on ? RoadCheckpoint.ECheckpointState.Enabled : RoadCheckpoint.ECheckpointState.Disabled;
            Checkpoint.VehicleObstacle1.gameObject.SetActive(on);
            Checkpoint.VehicleObstacle2.gameObject.SetActive(on);
        }

        /// <summary>Each enabled sensor looks ahead (or behind) for the nearest thing in the way, a stop line's trigger too.</summary>
        private static void Sense(VehicleAgent agent)
        {
            var car = agent.vehicle.transform;
            foreach (var sensor in agent.sensors)
            {
                sensor.obstruction = null;
                sensor.obstructionDistance = float.MaxValue;
                if (!sensor.Enabled) continue;
                var dir = sensor.transform.localPosition.z >= 0f ? car.forward : -car.forward;
                foreach (var hit in (RaycastHit[])Physics.SphereCastAll(sensor.transform.position, 0.4f, dir, sensor.checkDistance, sensor.checkMask, QueryTriggerInteraction.Collide))
                {
                    if (hit.collider.transform.IsChildOf(car)) continue;
                    sensor.obstruction = hit.collider;
                    sensor.obstructionDistance = hit.distance;
                    break;
                }
            }
        }

        /// <summary>The bicycle model: throttle, brakes and steering from the overrides or the player.</summary>
        private static void Move(LandVehicle car, float dt)
        {
            float throttle = 0f, steer = 0f;
            var handbrake = false;
            if (car.overrideControls)
            {
                throttle = car.throttleOverride;
                steer = car.steerOverride;
                handbrake = car.handbrakeOverride;
            }
            else if (car.LocalPlayerIsDriver)
            {
                throttle = GameInput.MotionAxis.y;
                steer = GameInput.MotionAxis.x;
                handbrake = GameInput.Handbrake;
            }
            else handbrake = true;
            throttle = Mathf.Clamp(throttle, -1f, 1f);
            steer = Mathf.Clamp(steer, -1f, 1f);

            var t = car.transform;
            var v = Vector3.Dot(car.Rb.velocity, t.forward);
            car.CurrentSteerAngle = Mathf.MoveTowards(car.CurrentSteerAngle, steer * car.ActualMaxSteeringAngle, 120f * dt);
            var braking = handbrake || throttle * v < 0f && Mathf.Abs(v) > 0.2f;
            car.BrakesApplied = braking && !handbrake;
            float a;
            if (handbrake) a = -Mathf.Sign(v) * Mathf.Min(8f, Mathf.Abs(v) / dt);
            else if (braking) a = -Mathf.Sign(v) * Mathf.Min(7f * Mathf.Abs(throttle), Mathf.Abs(v) / dt);
            else if (Mathf.Abs(throttle) > 0.01f) a = throttle * 4f * Mathf.Max(0.3f, car.motorTorque.Evaluate(Mathf.Abs(v) * 3.6f) / 400f);
            else a = -Mathf.Sign(v) * Mathf.Min(1f, Mathf.Abs(v) / dt);
            v = Mathf.Clamp(v + a * dt, -6f, car.TopSpeed / 3.6f);
            foreach (var wheel in car.GetComponentsInChildren<Wheel>())
                if (wheel.transform.localPosition.z > 0f) wheel.wheelCollider.steerAngle = car.CurrentSteerAngle;

            if (Mathf.Abs(v) < 0.001f)
            {
                car.Rb.velocity = Vector3.zero;
                return;
            }
            // The turn is held to what the tyres grip: at most 8 m/s² sideways.
            var yawRate = Mathf.Clamp(v / Wheelbase * Mathf.Tan(car.CurrentSteerAngle * Mathf.Deg2Rad), -8f / Mathf.Abs(v), 8f / Mathf.Abs(v));
            var yaw = yawRate * Mathf.Rad2Deg * dt;
            var rotation = t.rotation * Quaternion.Euler(0f, yaw, 0f);
            var position = t.position + rotation * Vector3.forward * (v * dt);
            var hit = Blocked(car, position, rotation);
            if (hit != null)
            {
                var other = hit.GetComponentInParent<LandVehicle>();
                var relative = t.forward * v - (other != null ? other.Rb.velocity : Vector3.zero);
                if (Touching.Add((car.Pointer, hit.Pointer)))
                {
                    car.OnCollisionEnter(new Collision { relativeVelocity = relative, collider = hit });
                    if (other != null) other.OnCollisionEnter(new Collision { relativeVelocity = -relative, collider = car.boundingBox });
                }
                car.Rb.velocity = Vector3.zero;
                return;
            }
            Touching.RemoveWhere(p => p.Item1 == car.Pointer);
            t.SetPositionAndRotation(position, rotation);
            car.Rb.velocity = rotation * Vector3.forward * v;
        }

        /// <summary>The first solid thing the car's box would overlap at the new pose, or null.</summary>
        private static Collider Blocked(LandVehicle car, Vector3 position, Quaternion rotation)
        {
            var box = car.boundingBox;
            var centre = position + rotation * box.transform.localPosition;
            var half = car.BoundingBoxDimensions * 0.5f - new Vector3(0.05f, 0.05f, 0.05f);
            var mask = ~(1 << 2 | 1 << TerrainLayer | 1 << ObstacleLayer | 1 << NpcLayer | 1 << PlayerLayer);
            foreach (var c in (Collider[])Physics.OverlapBox(centre, half, rotation, mask, QueryTriggerInteraction.Ignore))
                if (!c.transform.IsChildOf(car.transform)) return c;
            return null;
        }
    }
}
