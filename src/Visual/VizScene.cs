/*
 * Keeps a small copy of the car's surroundings 5000 m below the world origin and films it with its
 * own camera into a render texture, refreshed at most fifteen times a second of unscaled time.
 * Ensure builds everything once from the driven car's Body_Viz parts: shared meshes and materials,
 * the root object, the camera, the light, the texture and the overlay. If any step throws, Destroy
 * tears down whatever was built. Tick then mirrors the live world into the copy by adding Origin
 * to every real position: road meshes, buildings, the own car, nearby cars, people, traffic
 * lights, parking spots and the route. Cars, people and signals use pooled proxies that are reused
 * by index, and any surplus proxies are hidden on each tick. Render swaps the game's sun, fog,
 * ambient light and renderer features for the copy's own, and puts them back in a finally block.
 */
namespace Yesla.Visual;

using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Map.Infrastructure;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Vehicles.AI;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Yesla.Driving;
using Yesla.Vehicle;

/// <summary>
/// The stand-in world: a real scene, off in empty space, filmed by a real camera onto a
/// texture that shows on the glass.
///
/// One rule makes it all work: everything in it is on layer 20 and the camera sees only that.
/// </summary>
internal static class VizScene
{
    /// <summary>
    /// Every object Ensure and the proxy builders create is put on this layer. The camera's and the
    /// light's culling masks are both 1 &lt;&lt; Layer, so the picture shows none of the game's
    /// objects and the extra light falls on nothing but the copy.
    /// </summary>
    internal const int Layer = 20;
    /// <summary>
    /// Texture size in pixels. Fade uses the aspect ratio, 1024 / 800 = 1.28, to size the horizon
    /// sheet so it fills the picture.
    /// </summary>
    internal const int Width = 1024;
    internal const int Height = 800;

    /// <summary>
    /// Added to every real position before it is placed. The root sits here and the Static meshes
    /// have identity local transforms, so a mesh vertex at real position p shows up at p + Origin.
    /// </summary>
    internal static readonly Vector3 Origin = new(0, -5000, 0);
    static readonly Color SpotColour = new(0.42f, 0.435f, 0.46f);
    static readonly Color TargetColour = new(0.173f, 0.49f, 0.98f);
    static readonly Color TargetFill = new(0.106f, 0.2f, 0.345f);
    /// <summary>
    /// Reused buffer. It is cleared and then filled by Parking.Nearby on each spot refresh.
    /// </summary>
    static readonly List<ParkTarget> Spots = new();

    /// <summary>
    /// The last logged spot key: the spot count, plus 1000 while a target is shown. -1 matches no
    /// key, so the first refresh after a build always logs.
    /// </summary>
    static int _spotsShown = -1;

    static readonly Vector3 CloseCam = new(14, 8, 6);   // behind, above, ahead of the car
    /// <summary>
    /// AimCamera blends CloseCam into WideCam by the smoothstepped _zoom. At _zoom 0.5 the offset
    /// is (17.5, 10.25, 8): 17.5 m back along the heading, 10.25 m up, looking at a point 8 m ahead
    /// of the car.
    /// </summary>
    static readonly Vector3 WideCam = new(21, 12.5f, 10);
    static readonly Color Background = new(0.141f, 0.149f, 0.173f);
    static readonly Color Horizon = new(0.055f, 0.059f, 0.067f);
    static readonly Color RoadColour = new(0.11f, 0.114f, 0.129f);
    static readonly Color LineColour = new(0.90f, 0.91f, 0.92f);
    static readonly Color EdgeColour = new(0.54f, 0.553f, 0.576f);
    static readonly Color CentreColour = new(0.95f, 0.82f, 0.106f);
    /// <summary>
    /// The alpha channels of RouteColour and GlowColour are multiplied by the gradient texture's
    /// alpha in Fading, which softens them further.
    /// </summary>
    static readonly Color RouteColour = new(0.173f, 0.49f, 0.98f, 0.85f);
    static readonly Color GlowColour = new(0.173f, 0.482f, 1f, 0.45f);
    static readonly Color OwnFallback = new(0.93f, 0.94f, 0.96f);   // white until the paint is read
    static readonly Color OwnDarkColour = new(0.12f, 0.13f, 0.15f);
    static readonly Color CarColour = new(0.659f, 0.671f, 0.690f);
    static readonly Color CarDarkColour = new(0.25f, 0.26f, 0.28f);
    static readonly Color LeadColour = new(0.165f, 0.173f, 0.188f);
    static readonly Color LeadDarkColour = new(0.08f, 0.085f, 0.09f);
    static readonly Color PersonColour = new(0.659f, 0.671f, 0.690f);
    static readonly Color HousingColour = new(0.165f, 0.169f, 0.18f);
    static readonly Color LampOffColour = new(0.23f, 0.235f, 0.25f);
    /// <summary>
    /// The 0.4 alpha only shows because SeeThrough makes this material transparent.
    /// </summary>
    static readonly Color BuildingColour = new(0.62f, 0.64f, 0.68f, 0.4f);
    /// <summary>
    /// Road meshes are built around the car out to this radius. Tick rebuilds them on the first
    /// rendered tick on which the car is more than RoadRebuildAfter metres, measured flat, from the
    /// point of the last build.
    /// </summary>
    const float RoadRadius = 120;
    const float RoadRebuildAfter = 30;
    const float BuildingRadius = 100;
    /// <summary>
    /// Passed to Route.Update as how far ahead to draw and how wide the route strip is.
    /// </summary>
    const float RouteAhead = 70;
    const float RouteWidth = 1.95f;
    const float FieldOfView = 38;     // vertical, for the mod's rectangular texture
    /// <summary>
    /// Radius for cars and people, measured flat. It is compared squared: 70 * 70 = 4900.
    /// </summary>
    const float Range = 70;
    const float LightRange = 45;
    /// <summary>
    /// A dot product of at least 0.75 means the light lies within about 41 degrees either side of
    /// the car's forward direction.
    /// </summary>
    const float LightCone = 0.75f;    // cos of the signals it watches
    /// <summary>
    /// Looked up by exact name with FindDeep, first match in depth-first order.
    /// </summary>
    const string ModelName = "YeslaModel";
    const string VizName = "Body_Viz";

    /// <summary>
    /// Null until Ensure succeeds, and null again after Destroy. Save checks it before reading
    /// pixels.
    /// </summary>
    internal static RenderTexture Texture { get; private set; }
    internal static bool Built => _root != null;
    /// <summary>
    /// Time for the whole rendered Tick, including the scene update and overlay, not just the
    /// camera's draw.
    /// </summary>
    internal static double LastMs { get; private set; }

    static GameObject _root;
    static Camera _cam;
    static Light _light;

    /// <summary>
    /// Created once in Ensure and shared by every renderer that uses them. A change to one of them,
    /// such as the colour UpdatePaint sets on _ownMat, shows on every proxy that shares it.
    /// </summary>
    static Material _unlit, _lit, _roadMat, _lineMat, _edgeMat, _centreMat, _routeMat, _ownMat, _ownDarkMat, _carMat, _carDarkMat, _leadMat, _leadDarkMat, _personMat;
    static Material _redMat, _orangeMat, _greenMat, _lampOffMat, _housingMat, _shadowMat, _glowMat;
    static Mesh _carMesh, _capsule, _sphere, _cube, _figure, _flat, _roadMesh, _lineMesh, _edgeMesh, _centreMesh, _routeMesh, _spotMesh, _targetMesh, _targetFillMesh, _walkMesh;
    static Material _buildingMat;
    static TextMeshPro _spotLabel;
    // Two materials per car: one for the body submesh, one for the dark parts.
    static Il2CppReferenceArray<Material> _carMats, _leadMats;
    /// <summary>
    /// The real car's paint renderer, read once a second by UpdatePaint. When it is null, the own
    /// car keeps OwnFallback.
    /// </summary>
    static MeshRenderer _paint;
    /// <summary>
    /// The own car's blue ground glow. Tick shows it only while Info.Driving is true.
    /// </summary>
    static GameObject _glow;
    /// <summary>
    /// _nextPaint is the unscaled time of the next paint read. Setting it to 0 forces a read on the
    /// next rendered tick.
    /// </summary>
    static float _nextPaint, _zoom;   // zoom is 0 for the close view, 1 for the wide one
    /// <summary>
    /// Bounds of the merged car mesh in the car's local space. It centres each car body, sizes the
    /// blobs, and is the divisor when other cars are scaled to their own boxes.
    /// </summary>
    static Bounds _carBounds;

    /// <summary>
    /// Tick returns early until this much unscaled time has passed. The whole update, not only the
    /// draw, runs at most 15 times a second, whatever the game's time scale.
    /// </summary>
    const float RenderInterval = 1f / 15;
    /// <summary>
    /// Only the features FeaturesOff actually switched off, so FeaturesBack never turns on a
    /// feature the game had left inactive.
    /// </summary>
    static readonly List<UnityEngine.Rendering.Universal.ScriptableRendererFeature> Paused = new();

    /// <summary>
    /// Set by the first log from any branch of FeaturesOff and never cleared, so the report appears
    /// only once.
    /// </summary>
    static bool _featuresLogged;
    /// <summary>
    /// _own is the driven car's proxy. _pin is the destination sphere that Route.Update is given.
    /// </summary>
    static Transform _own, _pin;
    /// <summary>
    /// Pools of proxies, indexed by the count placed this tick. Extra entries are hidden, not
    /// destroyed.
    /// </summary>
    static readonly List<Transform> Cars = new();
    static readonly List<Transform> People = new();
    static readonly List<SignalProxy> Lights = new();
    /// <summary>
    /// Found once, on the first PlaceLights after a build, and cached. Destroy sets it back to null
    /// so the next build searches again.
    /// </summary>
    static List<TrafficLight> _trafficLights;

    /// <summary>
    /// Where the road meshes were last built, in real coordinates.
    /// </summary>
    static Vector3 _roadCentre;
    static bool _roadBuilt;
    /// <summary>
    /// Smoothed flat heading the camera follows. Zero means it has not been set yet, and AimCamera
    /// snaps straight to the car's direction.
    /// </summary>
    static Vector3 _heading;
    static float _nextRender;
    /// <summary>
    /// Running time and count of renders since the last cost log. Both are cleared after each log.
    /// </summary>
    static double _msSum;
    static int _renders;
    static float _lastCostLog;

    // Everything the overlay says but the picture cannot: the route's length, the lookout.
    internal static VizInfo Info;

    /// <summary>
    /// Returns true at once if the scene is already built. The order matters: the shaders must
    /// exist before any material is made, _carBounds before any car proxy or blob, _root before
    /// anything is parented, and the primitive and flat meshes before the figure, pin, lamps and
    /// blobs. When this returns false without throwing, nothing is kept, so the next call tries
    /// again from the start.
    /// </summary>
    internal static bool Ensure(LandVehicle car)
    {
        if (_root != null) return true;
        try
        {
            // Both URP shaders must be found. Every material below is a copy of one of these two.
            var unlit = Shader.Find("Universal Render Pipeline/Unlit");
            var lit = Shader.Find("Universal Render Pipeline/Lit");
            if (unlit == null || lit == null)
            {
                Core.Log.Error("[Viz] URP shaders missing (unlit " + (unlit != null) + ", lit " + (lit != null) + ") - no visualisation.");
                return false;
            }
            // Built first, so a car without Body_Viz stops the build before any object, material
            // or texture exists.
            _carMesh = CarMesh(car, out _carBounds);
            if (_carMesh == null) return false;   // the error was logged where it happened

            // Kept across scene loads and never saved. Every other object hangs under it, so
            // destroying it removes all of them.
            _root = new GameObject("YeslaViz") { layer = Layer };
            Object.DontDestroyOnLoad(_root);
            _root.hideFlags = HideFlags.DontSave;
            _root.transform.position = Origin;

            _unlit = new Material(unlit);
            _lit = new Material(lit);
            // Ground draw order: road 1990, edges and target fill 1991, lines, centre line and
            // free spots 1992, crosswalks and the target outline 1993. Since none of them writes
            // depth, a higher queue draws later and lies on top.
            _roadMat = Ground(Flat(RoadColour), 0);
            _edgeMat = Ground(Flat(EdgeColour), 1);
            _lineMat = Ground(Flat(LineColour), 2);
            _centreMat = Ground(Flat(CentreColour), 2);
            // Overlay order: route 2903, glow 2904, car shadows 2905. All of these draw after the
            // see-through buildings' 2950 is compared… correction, before the buildings at 2950
            // and the horizon sheet at 2990.
            _routeMat = Overlay(Fading(RouteColour, Gradient("YeslaViz_RouteFade", 4, 64, false, 0.65f, 1f)), 3);
            _glowMat = Overlay(Fading(GlowColour, Gradient("YeslaViz_Blob", 64, 64, true, 0f, 1f)), 4);
            _shadowMat = Overlay(Fading(new Color(0, 0, 0, 0.55f), Gradient("YeslaViz_Blob", 64, 64, true, 0f, 1f)), 5);
            _redMat = Flat(new Color(1f, 0.231f, 0.188f));
            _orangeMat = Flat(new Color(1f, 0.769f, 0f));
            _greenMat = Flat(new Color(0.125f, 0.816f, 0.29f));
            _lampOffMat = Shaded(LampOffColour, 0.3f);
            _housingMat = Shaded(HousingColour, 0.3f);
            _ownMat = Shaded(OwnFallback, 0.65f);
            _ownDarkMat = Shaded(OwnDarkColour, 0.85f);
            _carMat = Shaded(CarColour, 0.25f);
            _carDarkMat = Shaded(CarDarkColour, 0.5f);
            _leadMat = Shaded(LeadColour, 0.3f);
            _leadDarkMat = Shaded(LeadDarkColour, 0.5f);
            _personMat = Shaded(PersonColour, 0.15f);
            _buildingMat = SeeThrough(BuildingColour);
            // Prebuilt material pairs. PlaceCars swaps a car between them to mark the lead car
            // without creating new arrays.
            _carMats = Pair(_carMat, _carDarkMat);
            _leadMats = Pair(_leadMat, _leadDarkMat);

            // Unity's built-in primitive meshes, shared by the figure, the pin, the lamps and the
            // signal housings.
            _capsule = PrimitiveMesh(PrimitiveType.Capsule);
            _sphere = PrimitiveMesh(PrimitiveType.Sphere);
            _cube = PrimitiveMesh(PrimitiveType.Cube);
            _figure = FigureMesh();
            _flat = FlatQuad();

            // Empty meshes, filled later by VizRoads, Route and PlaceSpots in real coordinates.
            // Each sits on a Static object at the root, so Origin is applied through the root.
            _roadMesh = new Mesh { name = "YeslaViz_Road" };
            _lineMesh = new Mesh { name = "YeslaViz_Lines" };
            _edgeMesh = new Mesh { name = "YeslaViz_Edges" };
            _centreMesh = new Mesh { name = "YeslaViz_Centre" };
            _routeMesh = new Mesh { name = "YeslaViz_Route" };
            Static("Road", _roadMesh, _roadMat);
            Static("Edges", _edgeMesh, _edgeMat);
            Static("Lines", _lineMesh, _lineMat);
            Static("Centre", _centreMesh, _centreMat);
            _walkMesh = new Mesh { name = "YeslaViz_Crosswalks" };
            Static("Crosswalks", _walkMesh, Ground(Flat(LineColour), 3));
            Static("Route", _routeMesh, _routeMat);
            _spotMesh = new Mesh { name = "YeslaViz_Spots" };
            _targetMesh = new Mesh { name = "YeslaViz_TargetSpot" };
            _targetFillMesh = new Mesh { name = "YeslaViz_TargetFill" };
            Static("TargetFill", _targetFillMesh, Ground(Flat(TargetFill), 1));
            Static("Spots", _spotMesh, Ground(Flat(SpotColour), 2));
            Static("TargetSpot", _targetMesh, Ground(Flat(TargetColour), 3));
            _spotLabel = SpotLabel();

            // May be null. The own car then stays OwnFallback white until Repaint finds paint.
            _paint = PaintRenderer(car);
            // Child 0 of a car proxy is its Body object. The glow is parented to it so it follows
            // the own car.
            _own = CarProxy("Own", _ownMat, _ownDarkMat);
            _glow = Blob(_own.GetChild(0), "Glow", _glowMat, 1.7f, 1.35f, 0.02f);
            _glow.SetActive(false);
            _pin = Proxy("Destination", _sphere, Flat(RouteColour), new Vector3(1.4f, 1.4f, 1.4f));

            // The camera is a child of the root, but AimCamera sets its world position directly
            // each tick.
            var camGo = new GameObject("YeslaViz_Camera") { layer = Layer };
            camGo.transform.SetParent(_root.transform, false);
            _cam = camGo.AddComponent<Camera>();
            // Left disabled so Unity never draws it on its own. Render calls _cam.Render
            // explicitly, and only inside the swapped render settings.
            _cam.enabled = false;            // rendered by hand, once per tick
            _cam.cullingMask = 1 << Layer;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = Background;
            _cam.fieldOfView = FieldOfView;
            // The far plane of 260 m is well beyond Range and LightRange, so every placed proxy
            // lies inside the view depth.
            _cam.nearClipPlane = 0.3f;
            _cam.farClipPlane = 260;
            _cam.allowHDR = false;

            var lightGo = new GameObject("YeslaViz_Light") { layer = Layer };
            lightGo.transform.SetParent(_root.transform, false);
            // A fixed slanted angle, so lit proxies get shaded sides whatever the car's heading.
            lightGo.transform.rotation = Quaternion.Euler(55, -30, 0);
            _light = lightGo.AddComponent<Light>();
            _light.type = LightType.Directional;
            _light.intensity = 1.1f;
            _light.color = Color.white;
            _light.shadows = LightShadows.None;
            _light.cullingMask = 1 << Layer;   // lights the stand-in only, never the game
            _light.enabled = false;            // on for its own render, off after

            // 24-bit depth and 4x MSAA. The camera writes into it each render, and Save reads it
            // back.
            Texture = new RenderTexture(Width, Height, 24, RenderTextureFormat.ARGB32)
            {
                name = "YeslaViz",
                antiAliasing = 4
            };
            Texture.hideFlags = HideFlags.DontSave;
            Texture.Create();
            _cam.targetTexture = Texture;
            // The horizon sheet is parented to the camera, so it moves with the view.
            Fade(camGo.transform);
            VizOverlay.Build(_cam);

            // Cleared so the first tick after a build rebuilds the roads and spots, reads the
            // paint, and starts in the close view.
            _roadBuilt = false;
            _nextSpots = 0;
            _spotsShown = -1;
            _zoom = 0;
            _nextPaint = 0;
            Core.Log.Msg($"[Viz] stand-in world built at {Origin} on layer {Layer} ({LayerMask.LayerToName(Layer)}), texture {Width}x{Height}.");
            return true;
        }
        catch (System.Exception ex)
        {
            Core.Log.Error("[Viz] building the visualisation failed - it stays off: " + ex);
            Destroy();
            return false;
        }
    }

    /// <summary>
    /// Does nothing before Ensure or without a car. The order of steps matters: Route.Update
    /// replaces Info, so the counts, speed and limit are written after it. PlaceCars reads
    /// Info.Driving and Route.Along, so it comes after the route. AimCamera reads Info.Next and
    /// Info.SpeedKmh, so it comes after both are set.
    /// </summary>
    internal static void Tick(LandVehicle car)
    {
        if (_root == null || car == null) return;
        var now = Time.unscaledTime;
        if (now < _nextRender) return;
        _nextRender = now + RenderInterval;

        var sw = System.Diagnostics.Stopwatch.StartNew();
        var pos = car.transform.position;

        // Measured flat, so driving up or down a slope alone never triggers a rebuild.
        if (!_roadBuilt || Flat(pos - _roadCentre).magnitude > RoadRebuildAfter)
        {
            var lanes = VizRoads.Build(pos, RoadRadius, _roadMesh, _lineMesh, _edgeMesh, _centreMesh);
            var walks = VizRoads.Crosswalks(pos, RoadRadius, _walkMesh);
            // Only the first build after Ensure is logged. Later rebuilds stay quiet.
            if (!_roadBuilt)
                Core.Log.Msg($"[Viz] road around {pos:F0}: {lanes} lane(s), {VizRoads.TwoWay} beside oncoming traffic, {VizRoads.Junctions} junction(s), {walks} crossing(s).");
            _roadCentre = pos;
            _roadBuilt = true;
        }
        VizBuildings.Tick(pos, BuildingRadius, _root.transform, _buildingMat, _cube);
        Place(_own, car, _carBounds);
        if (now >= _nextPaint) { UpdatePaint(); _nextPaint = now + 1f; }

        // Info is replaced here. Fields written to Info before this line would be lost.
        Info = Route.Update(car, _routeMesh, RouteAhead, RouteWidth, _pin);
        _glow.SetActive(Info.Driving);
        PlaceCars(car, pos);
        PlacePeople(car, pos);
        PlaceLights(car, pos);
        // Spots are refreshed once a second, not on every render.
        if (now >= _nextSpots)
        {
            PlaceSpots(car, pos);   // the free spaces, and where the plan is to put the car
            _nextSpots = now + 1f;
        }
        // The label is active only while a target is chosen. LookRotation(Vector3.down, heading)
        // lays the P flat and readable from above, with its top toward the heading smoothed on the
        // previous tick.
        if (_spotLabel.gameObject.activeSelf)
        {
            _spotLabel.transform.rotation = Quaternion.LookRotation(Vector3.down, _heading.sqrMagnitude > 0.01f ? _heading : Vector3.forward);
            _pin.gameObject.SetActive(false);   // the parking symbol replaces it - one answer per place
        }
        // The absolute value keeps reversing from showing a negative speed.
        Info.SpeedKmh = Mathf.Abs(car.Speed_Kmh);
        Info.LimitKmh = SpeedLimit(pos);

        AimCamera(car);
        VizOverlay.Update(Info);
        Render();

        sw.Stop();
        LastMs = sw.Elapsed.TotalMilliseconds;
        _msSum += LastMs;
        _renders++;
        // Roughly once a minute, logs the average cost since the last log. Max(1, ...) guards the
        // division, and the counters then start again.
        if (now - _lastCostLog > 60f)
        {
            Core.Log.Msg($"[Viz] {_renders} render(s), average {_msSum / System.Math.Max(1, _renders):F2} ms each, last {LastMs:F2} ms.");
            _lastCostLog = now;
            _msSum = 0; _renders = 0;
        }
    }

    static float _nextSpots;

    // The free spaces near the car, and where the plan is to put the car. The planned space is
    // drawn as the target, never a second time as a free space.
    const float SpotsNearPlanned = 90;
    /// <summary>
    /// With no target near, free spots are looked for only when the car is slower than this.
    /// </summary>
    const float SpotsBelowKmh = 12;
    /// <summary>
    /// Search radius passed to Parking.Nearby, around the target if one is chosen, otherwise around
    /// the car.
    /// </summary>
    const float SpotRange = 30;

    /// <summary>
    /// A kerbside target is dropped, so it gets no outline, fill or label. Choosing means a planned
    /// spot lies within 90 m measured flat. When the car is neither choosing nor below 12 km/h,
    /// Spots stays empty and the spot meshes are filled from empty lists.
    /// </summary>
    static void PlaceSpots(LandVehicle car, Vector3 pos)
    {
        var target = Autopilot.PlannedSpot;
        if (target is { Kerb: true }) target = null;
        var choosing = target != null && Flat(target.Centre - pos).magnitude < SpotsNearPlanned;
        var stopped = Mathf.Abs(car.Speed_Kmh) < SpotsBelowKmh;

        Spots.Clear();
        if (choosing || stopped) Parking.Nearby(car, choosing ? target.Centre : pos, SpotRange, Spots);

        var free = new List<Vector3>(); var freeTris = new List<int>();
        var box = car.BoundingBoxDimensions;
        // The outline is the car's box plus margins. A car 2 m wide and 4.6 m long gives halfW
        // 1.35 and halfL 2.6, so an outline of 2.7 m by 5.2 m.
        float halfW = box.x * 0.5f + 0.35f, halfL = box.z * 0.5f + 0.3f;

        for (int k = 0; k < Spots.Count; k++)
        {
            var s = Spots[k];
            // The planned spot is recognised by its native pointer, so the match is on the same
            // object, not on equal values.
            if (target != null
                && s.Spot != null && target.Spot != null && s.Spot.Pointer == target.Spot.Pointer) continue;
            Outline(free, freeTris, OnFloor(car, s), s.Into, halfW, halfL, false);
        }
        VizRoads.Fill(_spotMesh, free, freeTris);

        var mine = new List<Vector3>(); var fill = new List<Vector3>();
        var mineTris = new List<int>(); var fillTris = new List<int>();

        // The target gets a closed outline, a blue fill and the P label, all on ground height
        // measured at its centre.
        if (choosing)
        {
            var at = OnFloor(car, target);
            Outline(mine, mineTris, at, target.Into, halfW, halfL, true);
            // Blue paper inside the outline: one quad.
            var side = Vector3.Cross(Vector3.up, target.Heading);
            VizRoads.Quad(fill, fillTris, at - target.Heading * halfL, at + target.Heading * halfL, side, 0, halfW * 2, 0.01f);
            // The label's world position is set directly, so Origin is added here by hand.
            _spotLabel.transform.position = Origin + at + Vector3.up * 0.05f;
        }

        VizRoads.Fill(_targetMesh, mine, mineTris);
        VizRoads.Fill(_targetFillMesh, fill, fillTris);
        _spotLabel.gameObject.SetActive(choosing);

        // Logs only when the count or the target state changes. For example, 3 spots without a
        // target gives key 3, and the same spots with a target gives 1003.
        int key = Spots.Count + (choosing ? 1000 : 0);
        if (key != _spotsShown)
        {
            Core.Log.Msg($"[Viz] parking: {Spots.Count} free spot(s) shown{(choosing ? $", target {target.Label}" : "")}.");
            _spotsShown = key;
        }
    }

    // The spot's centre, on the ground measured there.
    static Vector3 OnFloor(LandVehicle car, ParkTarget s)
    {
        var at = s.Centre;
        at.y = Parking.Ground(car, at);
        return at;
    }

    // Two side lines and a line across the far end; a closed outline also gets the near end.
    static void Outline(List<Vector3> v, List<int> t, Vector3 c, Vector3 h, float halfW, float halfL, bool closed)
    {
        var side = Vector3.Cross(Vector3.up, h);
        var near = c - h * halfL;
        var far = c + h * halfL;
        VizRoads.Quad(v, t, near - side * halfW, far - side * halfW, side, 0, SpotLine, 0.03f);
        VizRoads.Quad(v, t, near + side * halfW, far + side * halfW, side, 0, SpotLine, 0.03f);
        VizRoads.Quad(v, t, far - side * (halfW + 0.08f), far + side * (halfW + 0.08f), h, 0, SpotLine, 0.03f);
        if (closed)
            VizRoads.Quad(v, t, near - side * (halfW + 0.08f), near + side * (halfW + 0.08f), h, 0, SpotLine, 0.03f);
    }

    /// <summary>
    /// Width in metres of each painted spot line.
    /// </summary>
    const float SpotLine = 0.16f;

    /// <summary>
    /// Built hidden. PlaceSpots shows and moves it. With no font from VizOverlay, TextMeshPro's
    /// default is used. The 3 m by 3 m rect is in world units, like the font size.
    /// </summary>
    static TextMeshPro SpotLabel()
    {
        var go = new GameObject("TargetSpotLabel") { layer = Layer };
        go.transform.SetParent(_root.transform, false);
        var label = go.AddComponent<TextMeshPro>();
        var font = VizOverlay.FindFont();
        if (font != null) label.font = font;
        else Core.Log.Warning("[Viz] no font for the parking 'P' - TextMeshPro's default draws it.");
        label.enableAutoSizing = false;
        label.fontSize = 16;                    // in metres here, not pixels
        label.fontStyle = FontStyles.Bold;
        label.alignment = TextAlignmentOptions.Midline;
        label.enableWordWrapping = false;
        label.color = Color.white;
        label.rectTransform.sizeDelta = new Vector2(3, 3);
        label.text = "P";
        go.SetActive(false);
        return label;
    }

    // The camera: over the shoulder of the way the car points; the heading is smoothed so the
    // view does not shake. It pulls back before a turn and at speed.
    const float WideBeforeTurn = 45;
    /// <summary>
    /// In km/h. Above this the camera pulls back whatever the route says.
    /// </summary>
    const float WideAboveKmh = 70;

    /// <summary>
    /// A car pointing straight up or down has no flat direction, so the last heading or world
    /// forward is kept. Each render moves the heading 18% of the way toward the car's direction.
    /// _zoom eases 8% of the remaining gap per render, so from 0 toward 1 it reaches about 0.57
    /// after ten renders.
    /// </summary>
    static void AimCamera(LandVehicle car)
    {
        var travel = Flat(car.transform.forward);
        if (travel.sqrMagnitude < 0.01f) travel = _heading.sqrMagnitude > 0.01f ? _heading : Vector3.forward;
        _heading = (_heading.sqrMagnitude < 0.01f ? travel.normalized
            : Vector3.Slerp(_heading, travel.normalized, 0.18f).normalized);

        // && binds tighter than ||, so the wide view is wanted for a left or right turn within 45
        // m, or for any speed over 70 km/h.
        float wanted = (Info.Next == NextStep.Left || Info.Next == NextStep.Right) && Info.NextMetres < WideBeforeTurn
            || Info.SpeedKmh > WideAboveKmh ? 1 : 0;
        _zoom += (wanted - _zoom) * 0.08f;
        var cam = Vector3.Lerp(CloseCam, WideCam, Mathf.SmoothStep(0, 1, _zoom));

        // The car's real position moved into the copy.
        var at = car.transform.position + Origin;

        // The camera sits cam.x behind along the heading and cam.y up, and looks at a point cam.z
        // ahead of the car.
        _cam.transform.position = at - _heading * cam.x + Vector3.up * cam.y;
        _cam.transform.rotation = Quaternion.LookRotation(at + _heading * cam.z - _cam.transform.position, Vector3.up);
    }

    // One render of the stand-in with its own light and flat ambient; the game's sun, fog,
    // ambient and renderer features are put back afterwards.
    static void Render()
    {
        var sun = RenderSettings.sun;
        bool sunWas = sun != null && sun.enabled;
        var fog = RenderSettings.fog;
        var ambient = RenderSettings.ambientMode;
        var ambientColour = RenderSettings.ambientLight;
        var activeBefore = RenderTexture.active;

        try
        {
            FeaturesOff();
            if (sunWas) sun.enabled = false;
            RenderSettings.sun = _light;
            _light.enabled = true;
            RenderSettings.fog = false;
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.55f, 0.56f, 0.6f);

            // The texture is cleared by making it active briefly. The previous active texture is
            // restored before the camera draws into its own target.
            RenderTexture.active = Texture;
            GL.Clear(true, true, Background);
            RenderTexture.active = activeBefore;
            _cam.Render();
        }
        finally
        {
            _light.enabled = false;
            // The sun is given back first and re-enabled only if it was on before.
            RenderSettings.sun = sun; if (sunWas) sun.enabled = true;
            RenderSettings.fog = fog;
            RenderSettings.ambientMode = ambient;
            RenderSettings.ambientLight = ambientColour;
            RenderTexture.active = activeBefore;
            FeaturesBack();
        }
    }

    // The game's active renderer features, switched off for the picture only and remembered
    // so they can be switched back on.
    internal static void FeaturesOff()
    {
        Paused.Clear();
        if (!NetworkSingleton<Il2CppScheduleOne.Weather.EnvironmentManager>.InstanceExists)
        {
            if (!_featuresLogged)
            {
                Core.Log.Warning("[Viz] no EnvironmentManager - the game's renderer features stay on for the visualisation.");
                _featuresLogged = true;
            }
            return;
        }
        var data = NetworkSingleton<Il2CppScheduleOne.Weather.EnvironmentManager>.Instance._rendererData;
        var features = data != null ? data.rendererFeatures : null;
        if (features == null)
        {
            if (!_featuresLogged)
            {
                Core.Log.Warning("[Viz] the EnvironmentManager has no renderer data - the game's renderer features stay on for the visualisation.");
                _featuresLogged = true;
            }
            return;
        }
        for (int i = 0; i < features.Count; i++)
        {
            var f = features[i];
            if (f == null || !f.isActive) continue;
            f.SetActive(false);
            Paused.Add(f);
        }
        if (!_featuresLogged)
        {
            var names = new List<string>();
            foreach (var f in Paused) names.Add(f.name);
            Core.Log.Msg("[Viz] renderer features off for the visualisation: " + (names.Count == 0 ? "none active" : string.Join(", ", names)) + ".");
            _featuresLogged = true;
        }
    }

    /// <summary>
    /// Re-enables only what FeaturesOff paused, skipping destroyed entries, then clears the list so
    /// a second call does nothing.
    /// </summary>
    internal static void FeaturesBack() { foreach (var f in Paused) if (f != null) f.SetActive(true); Paused.Clear(); }

    /// <summary>
    /// Skips the own car by native pointer, inactive cars, cars without a bounding box, and cars
    /// more than Range away measured flat. CarProxy puts a proxy's root at its mesh centre, so
    /// setting the position to the box centre and scaling by the size ratio fits each car to its
    /// own box.
    /// </summary>
    static void PlaceCars(LandVehicle own, Vector3 at)
    {
        int n = 0;
        // The lead car: the nearest one on the route, close to its line.
        int lead = -1; float leadAlong = float.MaxValue;
        if (NetworkSingleton<VehicleManager>.InstanceExists)
        {
            var vehicles = NetworkSingleton<VehicleManager>.Instance.AllVehicles;
            for (int i = 0; i < vehicles.Count; i++)
            {
                var v = vehicles[i];
                if (v == null || v.Pointer == own.Pointer || !v.gameObject.activeInHierarchy || v.boundingBox == null) continue;
                if (Flat(v.transform.position - at).sqrMagnitude > Range * Range) continue;

                // The proxy is the own car's mesh, stretched to the other car's bounding box.
                if (n == Cars.Count) Cars.Add(CarProxy("Car" + n, _carMat, _carDarkMat));
                var c = Cars[n]; c.gameObject.SetActive(true);
                var bounds = v.boundingBox;
                var size = Vector3.Scale(bounds.size, bounds.transform.lossyScale);
                var world = bounds.transform.TransformPoint(bounds.center);
                c.position = world + Origin;
                c.rotation = bounds.transform.rotation;
                c.localScale = new Vector3(size.x / _carBounds.size.x, size.y / _carBounds.size.y, size.z / _carBounds.size.z);

                // Only while driving a route. A car counts as on the route if Route.Along reports
                // it within 1.8 m of the line. The smallest distance along wins.
                if (Info.Driving && Route.Along(world, out var along, out var offset) && offset < 1.8f && along < leadAlong)
                {
                    lead = n;
                    leadAlong = along;
                }
                n++;
            }
        }
        // Materials are assigned after the loop, because the lead car is known only once every car
        // has been seen.
        for (int i = 0; i < n; i++)
            Cars[i].GetChild(0).GetComponent<MeshRenderer>().sharedMaterials = i == lead ? _leadMats : _carMats;
        for (int i = n; i < Cars.Count; i++) Cars[i].gameObject.SetActive(false);
        Info.Cars = n;
    }

    /// <summary>
    /// NPCs and players share one People pool through the running count n. NPCs count only if
    /// visible and not in a vehicle, and players only if not in a vehicle.
    /// </summary>
    static void PlacePeople(LandVehicle own, Vector3 at)
    {
        int n = 0;
        var npcs = NPCManager.NPCRegistry;
        for (int i = 0; npcs != null && i < npcs.Count; i++)
        {
            var npc = npcs[i];
            if (npc == null || !npc.gameObject.activeInHierarchy || !npc.isVisible || npc.IsInVehicle) continue;
            n = PlacePerson(n, npc.transform, at);
        }
        var players = Player.PlayerList;
        for (int i = 0; players != null && i < players.Count; i++)
        {
            var p = players[i];
            if (p == null || p.CurrentVehicle != null || !p.gameObject.activeInHierarchy) continue;
            n = PlacePerson(n, p.transform, at);
        }
        for (int i = n; i < People.Count; i++) People[i].gameObject.SetActive(false);
        Info.People = n;
    }

    /// <summary>
    /// Returns n unchanged for someone out of range, otherwise n + 1. The figure's feet are at its
    /// origin, so it stands at the person's transform position. A person looking straight up or
    /// down has no flat facing and gets the identity rotation.
    /// </summary>
    static int PlacePerson(int n, Transform who, Vector3 at)
    {
        var pos = who.position;
        if (Flat(pos - at).sqrMagnitude > Range * Range) return n;
        if (n == People.Count) People.Add(Proxy("Person" + n, _figure, _personMat, Vector3.one));
        var p = People[n]; p.gameObject.SetActive(true);
        p.position = pos + Origin;
        var facing = Flat(who.forward);
        p.rotation = facing.sqrMagnitude > 0.01f ? Quaternion.LookRotation(facing) : Quaternion.identity;
        return n + 1;
    }

    /// <summary>
    /// The light list is searched once and cached. A light is kept if it is within 45 m, inside the
    /// forward cone, and its own forward is within 60 degrees of parallel or antiparallel to the
    /// car (|dot| of at least 0.5), which drops side-on cross-traffic lights. A light with a
    /// vertical forward has a zero facing and is kept.
    /// </summary>
    static void PlaceLights(LandVehicle car, Vector3 at)
    {
        if (_trafficLights == null)
        {
            _trafficLights = new List<TrafficLight>();
            foreach (var l in Object.FindObjectsOfType<TrafficLight>()) if (l != null) _trafficLights.Add(l);
            Core.Log.Msg($"[Viz] {_trafficLights.Count} traffic light(s) in the world.");
        }

        int n = 0;
        var along = Flat(car.transform.forward).normalized;
        foreach (var l in _trafficLights)
        {
            if (l == null) continue;
            // Only lights ahead of the car, within range, and not turned side-on to it.
            var lightPos = l.transform.position;
            Vector3 pos = Flat(lightPos - at);
            if (pos.sqrMagnitude > LightRange * LightRange) continue;
            if (Vector3.Dot(pos.normalized, along) < LightCone) continue;
            var facing = Facing(l);
            if (facing != Vector3.zero && Mathf.Abs(Vector3.Dot(facing, along)) < 0.5f) continue;

            if (n == Lights.Count) Lights.Add(Signal("Light" + n));
            var s = Lights[n]; n++;
            s.Root.gameObject.SetActive(true);
            // Signals are drawn at the car's height plus 3.2 m, not their real height, and turned
            // to face along the car's forward direction.
            s.Root.position = new Vector3(lightPos.x, at.y + 3.2f, lightPos.z) + Origin;
            s.Root.rotation = Quaternion.LookRotation(along, Vector3.up);

            var state = l.CurrentState;   // set by the game's own cycle
            // At most one lamp takes its colour. A state other than Red, Yellow or Green leaves
            // all three off.
            s.Red.sharedMaterial = state == TrafficLight.State.Red ? _redMat : _lampOffMat;
            s.Amber.sharedMaterial = state == TrafficLight.State.Yellow ? _orangeMat : _lampOffMat;
            s.Green.sharedMaterial = state == TrafficLight.State.Green ? _greenMat : _lampOffMat;
        }
        for (int i = n; i < Lights.Count; i++) Lights[i].Root.gameObject.SetActive(false);
    }

    /// <summary>
    /// Zero for a near-vertical forward, which PlaceLights treats as facing any way.
    /// </summary>
    static Vector3 Facing(TrafficLight l)
    {
        var f = Flat(l.transform.forward);
        return f.sqrMagnitude < 0.01f ? Vector3.zero : f.normalized;
    }

    /// <summary>
    /// A diagnostic string. Unlike PlaceLights, it searches the scene on every call and has no cone
    /// or facing filter, only a 60 m flat radius. lampOff is the red lamp's offset from the light's
    /// origin.
    /// </summary>
    internal static string DescribeLights(LandVehicle car)
    {
        var sb = new System.Text.StringBuilder();
        var pos = car.transform.position;
        var forward = Flat(car.transform.forward).normalized;
        var near = new List<TrafficLight>();
        foreach (var l in Object.FindObjectsOfType<TrafficLight>())
            if (l != null && Flat(l.transform.position - pos).magnitude < 60f) near.Add(l);
        sb.Append($"{near.Count} light(s) within 60 m, car forward {forward:F2}");
        foreach (var l in near)
        {
            var red = l._redLight;
            var lampOffset = red != null ? red.transform.position - l.transform.position : Vector3.zero;
            sb.Append($"\n  {l.name} at {Flat(l.transform.position - pos):F1} state {l.CurrentState} fwd {l.transform.forward:F2} lampOff {lampOffset:F2} lampFwd {(red != null ? red.transform.forward.ToString("F2") : "-")} facing.dot(fwd) {Vector3.Dot(Facing(l), forward):F2}");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Uses the first zone whose collider's axis-aligned bounds contain the real, unshifted
    /// position. Outside every zone it falls back to VehicleAgent.UnmarkedSpeed.
    /// </summary>
    static float SpeedLimit(Vector3 at)
    {
        var zones = SpeedZone.speedZones;
        for (int i = 0; zones != null && i < zones.Count; i++)
        {
            var zone = zones[i];
            if (zone != null && zone.col != null && zone.col.bounds.Contains(at)) return zone.speed;
        }
        return VehicleAgent.UnmarkedSpeed;
    }

    /// <summary>
    /// Searches YeslaModel, then Body_LOD0, then its mesh renderers including inactive ones. It
    /// returns the first renderer whose name GlbModel places in the Paint group, or null.
    /// </summary>
    static MeshRenderer PaintRenderer(LandVehicle car)
    {
        var model = FindDeep(car.transform, ModelName);
        var body = model != null ? FindDeep(model, "Body_LOD0") : null;
        if (body != null)
            foreach (var r in body.GetComponentsInChildren<MeshRenderer>(true))
                if (GlbModel.InGroup(r.gameObject.name, "Paint")) return r;
        Core.Log.Warning("[Viz] no paint renderer on " + car.name + " - the own car stays white.");
        return null;
    }

    // A built picture handed another car takes that car's paint, white without one.
    internal static void Repaint(LandVehicle car)
    {
        if (_root == null) return;
        _paint = PaintRenderer(car);
        _ownMat.SetColor("_BaseColor", OwnFallback);
        _nextPaint = 0;
    }

    // The own car in its real paint, a little toward the ambient grey.
    static void UpdatePaint()
    {
        if (_paint == null || _paint.sharedMaterial == null) return;
        var mat = _paint.sharedMaterial;
        var colour = mat.HasProperty("_BaseColor") ? mat.GetColor("_BaseColor") : OwnFallback;
        colour = Color.Lerp(colour, new Color(0.55f, 0.56f, 0.6f), 0.15f);
        colour.a = 1f;
        if (_ownMat.GetColor("_BaseColor") != colour) _ownMat.SetColor("_BaseColor", colour);
    }

    /// <summary>
    /// The root goes to the car's pivot and the body back to local zero. This undoes the centring
    /// offset CarProxy gives, so the car-local mesh lines up with the real car exactly.
    /// </summary>
    static void Place(Transform proxy, LandVehicle car, Bounds b)
    {
        proxy.position = car.transform.position + Origin;
        proxy.rotation = car.transform.rotation;
        proxy.localScale = Vector3.one;
        proxy.GetChild(0).localPosition = Vector3.zero;
    }

    // The car's Body_Viz parts merged in the car's local space: a body submesh and a submesh of
    // the dark parts (glass, tyres, black trim).
    static Mesh CarMesh(LandVehicle car, out Bounds bounds)
    {
        bounds = default;
        var model = FindDeep(car.transform, ModelName);
        if (model == null)
        {
            Core.Log.Error("[Viz] the car has no YeslaModel - no visualisation.");
            return null;
        }
        var viz = FindDeep(model, VizName);
        if (viz == null)
        {
            Core.Log.Error("[Viz] the Yesla has no Body_Viz - no visualisation.");
            return null;
        }

        var body = new List<CombineInstance>();
        var dark = new List<CombineInstance>();
        var toCar = car.transform.worldToLocalMatrix;
        var filters = viz.GetComponentsInChildren<MeshFilter>(true);
        for (int i = 0; i < filters.Length; i++)
        {
            var mesh = filters[i].sharedMesh;
            if (mesh == null)
            {
                Core.Log.Warning("[Viz] Body_Viz part " + filters[i].name + " has no mesh - skipped.");
                continue;
            }
            var part = filters[i].gameObject.name;
            bool isDark = GlbModel.InGroup(part, "Glass") || GlbModel.InGroup(part, "Tyre_Rubber") || GlbModel.InGroup(part, "Trim_Black");
            for (int s = 0; s < mesh.subMeshCount; s++)
                (isDark ? dark : body).Add(new CombineInstance { mesh = mesh, subMeshIndex = s, transform = toCar * filters[i].transform.localToWorldMatrix });
        }
        if (body.Count == 0 || dark.Count == 0)
        {
            Core.Log.Error($"[Viz] Body_Viz is incomplete ({body.Count} body, {dark.Count} dark part(s)) - no visualisation.");
            return null;
        }

        var bodyMesh = Merge("YeslaViz_CarBody", body);
        var darkMesh = Merge("YeslaViz_CarDark", dark);
        var halves = new Il2CppStructArray<CombineInstance>(2);
        halves[0] = new CombineInstance { mesh = bodyMesh, subMeshIndex = 0, transform = Matrix4x4.identity };
        halves[1] = new CombineInstance { mesh = darkMesh, subMeshIndex = 0, transform = Matrix4x4.identity };
        var merged = new Mesh { name = "YeslaViz_Car", indexFormat = IndexFormat.UInt32 };
        merged.CombineMeshes(halves, false, true);
        Object.Destroy(bodyMesh);
        Object.Destroy(darkMesh);
        merged.RecalculateBounds();
        merged.hideFlags = HideFlags.DontSave;
        bounds = merged.bounds;
        Core.Log.Msg($"[Viz] car mesh from Body_Viz: {filters.Length} part(s), {body.Count} body / {dark.Count} dark submesh(es), {merged.vertexCount} vertices, {merged.triangles.Length / 3} triangles, size {bounds.size:F2}.");
        return merged;
    }

    /// <summary>
    /// Copies the list into an interop array and merges all parts into a single submesh with their
    /// own transforms applied.
    /// </summary>
    static Mesh Merge(string name, List<CombineInstance> parts)
    {
        var array = new Il2CppStructArray<CombineInstance>(parts.Count);
        for (int i = 0; i < parts.Count; i++) array[i] = parts[i];
        var m = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
        m.CombineMeshes(array, true, true);
        return m;
    }

    // A car: a root at the body's centre, the mesh under it, and a soft shadow under that.
    static Transform CarProxy(string name, Material body, Material dark)
    {
        var go = new GameObject(name) { layer = Layer };
        go.transform.SetParent(_root.transform, false);
        var bodyGo = new GameObject("Body") { layer = Layer };
        bodyGo.transform.SetParent(go.transform, false);
        bodyGo.transform.localPosition = -_carBounds.center;
        bodyGo.AddComponent<MeshFilter>().sharedMesh = _carMesh;
        var r = bodyGo.AddComponent<MeshRenderer>();
        r.sharedMaterials = Pair(body, dark);
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        Blob(bodyGo.transform, "Shadow", _shadowMat, 1.2f, 1.1f, 0.03f);
        return go.transform;
    }

    /// <summary>
    /// Placed under the body at the mesh's centre x and z, lift metres above its bottom. The flat
    /// quad is 1 m square, so the scale is the footprint in metres: the mesh size times widen and
    /// lengthen.
    /// </summary>
    static GameObject Blob(Transform body, string name, Material mat, float widen, float lengthen, float lift)
    {
        var go = new GameObject(name) { layer = Layer };
        go.transform.SetParent(body, false);
        go.transform.localPosition = new Vector3(_carBounds.center.x, _carBounds.min.y + lift, _carBounds.center.z);
        go.transform.localScale = new Vector3(_carBounds.size.x * widen, 1, _carBounds.size.z * lengthen);
        go.AddComponent<MeshFilter>().sharedMesh = _flat;
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        return go;
    }

    static Il2CppReferenceArray<Material> Pair(Material a, Material b)
    {
        var pair = new Il2CppReferenceArray<Material>(2);
        pair[0] = a;
        pair[1] = b;
        return pair;
    }

    /// <summary>
    /// One signal's housing and its three lamp renderers, which PlaceLights recolours.
    /// </summary>
    sealed class SignalProxy { internal Transform Root; internal MeshRenderer Red, Amber, Green; }

    /// <summary>
    /// Lamps are children of the housing, so their local offsets scale with it. The 0.32 offset
    /// ends up 0.352 m above and below the middle of the 1.1 m housing.
    /// </summary>
    static SignalProxy Signal(string name)
    {
        var housing = Proxy(name, _cube, _housingMat, Vector3.one);
        housing.localScale = new Vector3(0.42f, 1.1f, 0.3f);
        return new SignalProxy
        {
            Root = housing,
            Red = Lamp(housing, 0.32f),
            Amber = Lamp(housing, 0f),
            Green = Lamp(housing, -0.32f),
        };
    }

    /// <summary>
    /// At local z of -0.5 the lamp sits on the housing's back face. PlaceLights turns that face
    /// back toward the car following behind.
    /// </summary>
    static MeshRenderer Lamp(Transform housing, float y)
    {
        var go = new GameObject("Lamp") { layer = Layer };
        go.transform.SetParent(housing, false);
        go.transform.localPosition = new Vector3(0, y, -0.5f);
        go.transform.localScale = new Vector3(0.7f, 0.26f, 0.5f);
        go.AddComponent<MeshFilter>().sharedMesh = _sphere;
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = _lampOffMat;   // shared - one set of colours
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        return r;
    }

    // A standing figure: torso, head and two legs.
    static Mesh FigureMesh()
    {
        var parts = new Il2CppStructArray<CombineInstance>(4);
        parts[0] = new CombineInstance { mesh = _capsule, transform = Matrix4x4.TRS(new Vector3(0, 1.12f, 0), Quaternion.identity, new Vector3(0.44f, 0.34f, 0.28f)) };
        parts[1] = new CombineInstance { mesh = _sphere, transform = Matrix4x4.TRS(new Vector3(0, 1.6f, 0), Quaternion.identity, new Vector3(0.24f, 0.26f, 0.24f)) };
        parts[2] = new CombineInstance { mesh = _capsule, transform = Matrix4x4.TRS(new Vector3(0.10f, 0.43f, 0), Quaternion.identity, new Vector3(0.16f, 0.43f, 0.16f)) };
        parts[3] = new CombineInstance { mesh = _capsule, transform = Matrix4x4.TRS(new Vector3(-0.10f, 0.43f, 0), Quaternion.identity, new Vector3(0.16f, 0.43f, 0.16f)) };

        var m = new Mesh { name = "YeslaViz_Figure" };
        m.CombineMeshes(parts, true, true);
        m.RecalculateBounds();
        m.hideFlags = HideFlags.DontSave;
        return m;
    }

    // One metre square, facing up, for the soft blobs under the cars.
    static Mesh FlatQuad()
    {
        // Spans ±0.5 m with UVs from 0 to 1, so a radial gradient is centred on it.
        var m = new Mesh { name = "YeslaViz_Flat" };
        m.vertices = new[] { new Vector3(-0.5f, 0, -0.5f), new Vector3(0.5f, 0, -0.5f), new Vector3(-0.5f, 0, 0.5f), new Vector3(0.5f, 0, 0.5f) };
        m.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
        m.triangles = new[] { 0, 2, 1, 1, 2, 3 }; // facing up (+Y)
        m.RecalculateBounds();
        m.hideFlags = HideFlags.DontSave;
        return m;
    }

    // The horizon: a sheet just in front of the camera, parented to it and sized to fill the
    // picture, fading in the horizon colour towards the top.
    static void Fade(Transform cam)
    {
        // From FieldOfView and Width/Height: at 1.5 m with a 38 degree view the
        // half-height is about 0.52 m and the half-width about 0.66 m.
        const float d = 1.5f, aspect = (float)Width / Height;
        float halfHeight = d * Mathf.Tan(Mathf.Deg2Rad * FieldOfView * 0.5f);   // vertical half-height
        float halfWidth = halfHeight * aspect;                      // horizontal half-width

        var go = new GameObject("YeslaViz_Fade") { layer = Layer };
        go.transform.SetParent(cam, false);
        // Placed 1.5 m ahead, past the 0.3 m near plane. It is made 5% larger than the view so its
        // edges never show.
        go.transform.localPosition = new Vector3(0, 0, d);
        var mesh = new Mesh { name = "YeslaViz_FadeSheet" };
        mesh.vertices = new[] { new Vector3(-halfWidth * 1.05f, -halfHeight * 1.05f, 0), new Vector3(halfWidth * 1.05f, -halfHeight * 1.05f, 0), new Vector3(-halfWidth * 1.05f, halfHeight * 1.05f, 0), new Vector3(halfWidth * 1.05f, halfHeight * 1.05f, 0) };
        mesh.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3 };
        mesh.RecalculateBounds();
        mesh.hideFlags = HideFlags.DontSave;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = go.AddComponent<MeshRenderer>();
        // Rising from 0.74 to 0.93: clear below 74% of the picture's height, full horizon colour
        // above 93%, and smoothstepped in between.
        var m = Fading(Horizon, Gradient("YeslaViz_Horizon", 4, 128, false, 0.74f, 0.93f, true));
        m.renderQueue = 2990;   // after all ground and overlay surfaces
        r.sharedMaterial = m;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
    }

    /// <summary>
    /// The result is the texture's alpha times the colour's alpha. Culling is off, so both sides
    /// draw.
    /// </summary>
    static Material Fading(Color c, Texture2D tex)
    {
        var m = new Material(_unlit);
        m.SetTexture("_BaseMap", tex);
        m.SetColor("_BaseColor", c);
        m.SetFloat("_Cull", 0);
        GlbModel.MakeTransparent(m);
        m.SetFloat("_SrcBlendAlpha", 0); m.SetFloat("_DstBlendAlpha", 1);   // keep the target's alpha
        m.hideFlags = HideFlags.DontSave;
        return m;
    }

    // A soft-edged shape, generated once: white, with alpha either radial (full at the middle,
    // none at the rim) or a smoothed ramp along the height.
    static Texture2D Gradient(string name, int w, int h, bool radial, float from, float to, bool rising = false)
    {
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
        {
            name = name,
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
            hideFlags = HideFlags.DontSave,
        };
        var pixels = new Color32[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float alpha;
                if (radial)
                {
                    float dx = (x + 0.5f) / w * 2 - 1, dy = (y + 0.5f) / h * 2 - 1;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    alpha = Mathf.Pow(Mathf.Clamp01(1 - r), 1.4f);
                }
                else
                {
                    float along = (y + 0.5f) / h;
                    float t = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(from, to, along));
                    alpha = rising ? t : 1 - t;
                }
                pixels[y * w + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255));
            }
        tex.SetPixels32(pixels);
        tex.Apply(false, true);   // the material references it; no CPU copy kept
        Textures.Add(tex);
        return tex;
    }
    static readonly List<Texture2D> Textures = new();   // destroyed with the scene

    /// <summary>
    /// Put under the root at local zero. Callers set the position. Shadows are off, since the copy
    /// uses flat blobs instead.
    /// </summary>
    static Transform Proxy(string name, Mesh mesh, Material mat, Vector3 scale)
    {
        var go = new GameObject(name) { layer = Layer };
        go.transform.SetParent(_root.transform, false);
        go.transform.localScale = scale;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        return go.transform;
    }

    /// <summary>
    /// A fixed mesh at the root's origin, so its real coordinates map to the copy through Origin.
    /// </summary>
    static void Static(string name, Mesh mesh, Material mat) => Proxy(name, mesh, mat, Vector3.one);

    /// <summary>
    /// DestroyImmediate removes the temporary primitive at once, so it never draws in the game's
    /// scene.
    /// </summary>
    static Mesh PrimitiveMesh(PrimitiveType type)
    {
        var go = GameObject.CreatePrimitive(type);
        var mesh = go.GetComponent<MeshFilter>().sharedMesh;
        Object.DestroyImmediate(go);   // only the mesh asset is shared
        return mesh;
    }

    // Translucent, drawn after the ground and the car.
    static Material SeeThrough(Color c)
    {
        var m = Shaded(c, 0.05f);
        GlbModel.MakeTransparent(m);
        m.SetFloat("_SrcBlendAlpha", 0); m.SetFloat("_DstBlendAlpha", 1);
        m.renderQueue = 2950;   // after the ground and the car
        return m;
    }

    /// <summary>
    /// A copy of the unlit base with culling off, so flat ground pieces show from either side.
    /// </summary>
    internal static Material Flat(Color c)
    {
        var m = new Material(_unlit);
        m.SetColor("_BaseColor", c);
        m.SetFloat("_Cull", 0);
        m.hideFlags = HideFlags.DontSave;
        return m;
    }

    // Overlay surfaces do not write depth and draw late, above the ground.
    static Material Overlay(Material m, int order)
    {
        m.SetFloat("_ZWrite", 0);
        m.renderQueue = 2900 + order;
        return m;
    }

    // Ground surfaces do not write depth; their order decides which lies on top.
    static Material Ground(Material m, int order)
    {
        m.SetFloat("_ZWrite", 0);
        m.renderQueue = 1990 + order;
        return m;
    }

    /// <summary>
    /// A lit, non-metallic copy. Smoothness sets how glossy each proxy looks under the single
    /// light.
    /// </summary>
    static Material Shaded(Color c, float smoothness)
    {
        var m = new Material(_lit);
        m.SetColor("_BaseColor", c);
        m.SetFloat("_Metallic", 0);
        m.SetFloat("_Smoothness", smoothness);
        m.hideFlags = HideFlags.DontSave;
        return m;
    }

    /// <summary>
    /// Checks t itself, then its children in order, depth first, and returns the first match or
    /// null.
    /// </summary>
    internal static Transform FindDeep(Transform t, string name)
    {
        if (t.name == name) return t;
        for (int i = 0; i < t.childCount; i++)
        {
            var hit = FindDeep(t.GetChild(i), name);
            if (hit != null) return hit;
        }
        return null;
    }

    /// <summary>
    /// Drops the height, so distances and directions taken through it are horizontal.
    /// </summary>
    internal static Vector3 Flat(Vector3 v) { v.y = 0; return v; }

    /// <summary>
    /// Saves whatever the last render left in the texture, without alpha. File errors pass to the
    /// caller after the finally block has restored the active texture and destroyed the readback.
    /// </summary>
    internal static string Save(string path)
    {
        if (Texture == null) return "no visualisation texture yet";
        var prev = RenderTexture.active;
        Texture2D tex = null;
        try
        {
            RenderTexture.active = Texture;
            // The pixels are read from whichever texture is active, so it is set first and put
            // back in the finally, where the readback texture also goes.
            tex = new Texture2D(Width, Height, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, Width, Height), 0, 0);
            tex.Apply();
            System.IO.File.WriteAllBytes(path, ImageConversion.EncodeToPNG(tex));
            return $"saved {path}";
        }
        finally
        {
            RenderTexture.active = prev;
            if (tex != null) Object.Destroy(tex);
        }
    }

    /// <summary>
    /// Numbers come from the last rendered tick's Info.
    /// </summary>
    internal static string Describe()
    {
        if (_root == null) return "viz: not built";
        return $"viz: last render {LastMs:F2} ms, cars {Info.Cars}, people {Info.People}, route {Info.RouteMetres:F0} m, next {Info.Next}, speed {Info.SpeedKmh:F0}/{Info.LimitKmh:F0} km/h";
    }

    /// <summary>
    /// Works on a partial build, since every part is checked for null. Destroying the root takes
    /// all proxies with it, so the pools are only cleared. Info is reset and Ensure can build again
    /// afterwards.
    /// </summary>
    internal static void Destroy()
    {
        VizOverlay.Reset();
        VizBuildings.Reset();
        if (_root != null) Object.Destroy(_root);
        if (Texture != null) { Texture.Release(); Object.Destroy(Texture); }
        if (_carMesh != null) Object.Destroy(_carMesh);
        if (_figure != null) Object.Destroy(_figure);
        foreach (var tex in Textures) if (tex != null) Object.Destroy(tex);
        Textures.Clear();
        _carMesh = null; _figure = null; _paint = null; _glow = null; _root = null;
        _cam = null; _light = null; Texture = null; _own = null; _pin = null;
        Cars.Clear(); People.Clear(); Lights.Clear(); _trafficLights = null;
        _roadBuilt = false; _heading = Vector3.zero; Info = default;
    }
}
