using System.Globalization;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Vehicles.AI;
using UnityEngine;
using Yesla.Driving;

namespace Yesla.Vehicle;

/// <summary>
/// The amber lamps named <c>Light_IndicatorL/R</c> on the car Yesla drives, blinking while a turn is
/// signalled and dark otherwise.
/// <para>The signal comes from the route the car's <see cref="VehicleAgent"/> is following: a heading
/// swinging past forty degrees within the distance the car covers in a few seconds. After a bend the
/// signal is kept while the wheel is still held into it, and while parking it shows the side the spot
/// lies on.</para>
/// <para>Each side's own material is given an emissive amber copy, and the two are swapped on the lamp
/// parts to make them blink.</para>
/// </summary>
internal static class Indicators
{
    // One full blink, in seconds.
    private const float Period = 0.66f;
    private const float TurnAngle = 40f;
    private const float SampleSpacing = 5f;

    // Seconds of road to look down, and the distance band it is clamped to.
    private const float WarnSeconds = 4f;
    private const float MinWarn = 25f;
    private const float MaxWarn = 50f;

    // Hold the lamp on just past the bend so a single heading wobble does not make it stutter.
    private const float Hold = 1.5f;

    // How far the wheel has to be held into the last turn to keep its signal on.
    private const float SteeringInTurn = 0.3f;

    // How far to one side the parking spot has to lie before that side is signalled.
    private const float SpotAside = 1.5f;

    // How often the road is looked at.
    private const float CheckEvery = 0.2f;

    private const float FlipAfter = 1.2f;

    private static float _nextCheck;
    private static float _lastSeen;
    private static int _lastSide;

    private static LandVehicle Driving()
    {
        var car = Autopilot.DrivenCar;
        return car != null && car.gameObject != null ? car : null;
    }

    private static int Decide(LandVehicle car, float now)
    {
        // Parking first, decided from the side the spot lies on, not from which way the car is turning.
        if (Autopilot.State == DriveState.Parking)
        {
            // Any bend signal held from driving is dropped so it cannot resume once parking ends.
            _lastSide = 0;
            var spot = Parking.Current;
            if (spot == null || Parking.Settling) return 0;
            // Up crossed with forward points to the car's left in Unity's left-handed axes, so a
            // positive dot means the spot lies to the left.
            var leftOfCar = Vector3.Cross(Vector3.up, Flat(car.transform.forward).normalized);
            var lateral = Vector3.Dot(Flat(spot.Centre - car.transform.position), leftOfCar);
            // Within 1.5 m either side the spot counts as straight ahead and no lamp is lit.
            if (Mathf.Abs(lateral) <= SpotAside) return 0;
            return lateral > 0f ? 1 : -1;
        }

        var side = TurnAhead(car);
        if (side != 0)
        {
            _lastSide = side;
            _lastSeen = now;
            return side;
        }

        // With no bend ahead, keep the last signal while the wheel is still held into that turn, and
        // for a short while after.
        if (_lastSide != 0)
        {
            // Steering held into the last turn keeps renewing the timestamp, so the signal lasts
            // until the wheel comes back plus Hold seconds.
            if (car.steerOverride * _lastSide > SteeringInTurn) _lastSeen = now;
            if (now - _lastSeen < Hold) return _lastSide;
            _lastSide = 0;
        }

        return 0;
    }

    private static int TurnAhead(LandVehicle car)
    {
        var agent = car.Agent;
        var path = agent != null && agent.AutoDriving && agent.path != null ? agent.path.vectorPath : null;
        if (path == null || path.Count < 2) return 0;

        var p = car.transform.position;
        var nearest = 0;
        var best = float.MaxValue;
        var at = 0f;
        for (var i = 0; i + 1 < path.Count; i++)
        {
            var a = Flat(path[i]);
            var along = Flat(path[i + 1] - path[i]);
            var len2 = along.sqrMagnitude;
            // Projects the car onto this segment, clamped to its ends; a segment shorter than a
            // centimetre is treated as its start point so the division cannot blow up.
            var t = len2 < 0.0001f ? 0f : Mathf.Clamp01(Vector3.Dot(Flat(p) - a, along) / len2);
            var d = (a + along * t - Flat(p)).sqrMagnitude;
            if (d >= best) continue;
            best = d;
            nearest = i;
            at = t;
        }

        // The way ahead, resampled at even spacing so a bend reads the same however the path's corners
        // fall; the heading before and after each sample is compared.
        var look = Mathf.Clamp(Mathf.Abs(car.Speed_Kmh) / 3.6f * WarnSeconds, MinWarn, MaxWarn);
        Samples.Clear();
        Samples.Add(Vector3.Lerp(path[nearest], path[nearest + 1], at));
        var carried = 0f;
        var previous = Samples[0];
        // Samples are taken three spacings past the look distance so the last heading compared
        // still has points beyond it.
        for (var i = nearest + 1; i < path.Count && Samples.Count * SampleSpacing < look + SampleSpacing * 3; i++)
        {
            var corner = path[i];
            var gap = Flat(corner - previous).magnitude;
            var s = SampleSpacing - carried;
            for (; s <= gap; s += SampleSpacing)
                Samples.Add(Vector3.Lerp(previous, corner, s / gap));
            // Distance already walked past the last sample on this stretch, carried over so
            // spacing stays even across corners.
            carried = gap - (s - SampleSpacing);
            previous = corner;
        }

        // Headings are compared across a gap of one sample, i.e. over about 15 m of road, so a
        // bend split across several short corners still adds up to one turn.
        for (var i = 1; i + 2 < Samples.Count && i * SampleSpacing <= look; i++)
        {
            var turn = Vector3.SignedAngle(
                Flat(Samples[i] - Samples[i - 1]),
                Flat(Samples[i + 2] - Samples[i + 1]),
                Vector3.up);
            if (Mathf.Abs(turn) < TurnAngle) continue;
            // SignedAngle about up is positive for a clockwise (rightward, seen from above) swing,
            // matching 1 as right.
            return turn > 0f ? 1 : -1;
        }

        return 0;
    }

    /// <summary>
    /// Once a frame. Every <see cref="CheckEvery"/> seconds the side is worked out for the car Yesla
    /// drives; a side other than the one shown is taken only once it has held for
    /// <see cref="FlipAfter"/> seconds, and is then lit and sent once. A car no longer driven has its
    /// signal put out. The lamps blink every frame.
    /// </summary>
    internal static void Tick()
    {
        var now = Time.time;
        if (now >= _nextCheck)
        {
            _nextCheck = now + CheckEvery;
            var car = Driving();
            if (_sentCar != null && _sentCar != car) Send(_sentCar, 0);
            if (car != null)
            {
                var side = Decide(car, now);
                var shown = car == _sentCar ? _sent : 0;
                if (side == shown) _flipSince = -1f;
                else if (_flipSince < 0f) _flipSince = now;
                else if (now - _flipSince >= FlipAfter) Send(car, side);
            }
        }
        Flash(now);
    }

    private static void Send(LandVehicle car, int side)
    {
        _flipSince = -1f;
        Set(car, side);
        Net.Remote.Blink(car, side);
        _sentCar = side != 0 ? car : null;
        _sent = side;
    }

    /// <summary>
    /// The console's switch. <c>-1</c> left, <c>1</c> right, <c>0</c> off. The lamps are put back to
    /// their own material until the next blink.
    /// </summary>
    internal static void Set(LandVehicle car, int side)
    {
        if (car == null) { Core.Log.Warning("[Indicators] signal for a car that is not here - nothing to light."); return; }
        var lamps = For(car);
        if (lamps == null) return;
        // Same side again leaves the blink phase untouched.
        if (lamps.Side == side) return;
        Core.Log.Msg("[Indicators] " + car.VehicleName + " signals " + (side < 0 ? "left" : side > 0 ? "right" : "off") + ".");
        lamps.Side = side;
        // Starts dark; the next flash call lights it if the blink is in its on half.
        Show(lamps, false);
    }

    private static void Flash(float now)
    {
        if (Cars.Count == 0) return;
        // Lit for the first half of each period: with 0.66 s, on from 0 to 0.33 s, off until 0.66
        // s.
        var lit = now % Period < Period * 0.5f;
        // Removals are collected first because the dictionary cannot change while it is being
        // enumerated.
        Gone.Clear();
        foreach (var pair in Cars)
        {
            var lamps = pair.Value;
            if (lamps.Car == null || lamps.Car.gameObject == null) { Gone.Add(pair.Key); continue; }
            var want = lamps.Side != 0 && lit;
            // Materials are only reassigned when the lit state changes, not on every frame.
            if (want != lamps.Lit) Show(lamps, want);
        }

        foreach (var key in Gone) Cars.Remove(key);
    }

    private static void Show(Lamps lamps, bool lit)
    {
        lamps.Lit = lit;
        Paint(lamps.Left, lit && lamps.Side < 0 ? lamps.LeftOn : lamps.LeftOff);
        Paint(lamps.Right, lit && lamps.Side > 0 ? lamps.RightOn : lamps.RightOff);
    }

    private static void Paint(System.Collections.Generic.List<MeshRenderer> lamps, Material m)
    {
        // A side with no lamp parts has no materials and is left alone.
        if (m == null) return;
        foreach (var lamp in lamps)
            if (lamp != null) lamp.sharedMaterial = m;
    }

    private static Lamps For(LandVehicle car)
    {
        // Keyed by the native object pointer, so each car's lamps and lit materials are made once.
        if (Cars.TryGetValue(car.Pointer, out var existing)) return existing;

        var made = new Lamps { Car = car };
        foreach (var renderer in car.GetComponentsInChildren<MeshRenderer>(true))
        {
            var name = renderer.gameObject.name;
            if (GlbModel.InGroup(name, "Light_IndicatorL")) made.Left.Add(renderer);
            else if (GlbModel.InGroup(name, "Light_IndicatorR")) made.Right.Add(renderer);
        }

        if (made.Left.Count == 0 && made.Right.Count == 0)
        {
            Core.Log.Warning("[Indicators] " + car.VehicleName
                + " has no indicator lamps - its signal stays dark.");
            // Cached even when empty so the children are not searched again on every call.
            Cars[car.Pointer] = made;
            return made;
        }

        // Each side keeps its own material, so each gets its own lit copy.
        made.LeftOff = made.Left.Count > 0 ? made.Left[0].sharedMaterial : null;
        made.RightOff = made.Right.Count > 0 ? made.Right[0].sharedMaterial : null;
        if (made.LeftOff != null)
            made.LeftOn = GlbModel.Emissive(made.LeftOff, Amber, "Yesla_Light_IndicatorL_On", true);
        if (made.RightOff != null)
            made.RightOn = GlbModel.Emissive(made.RightOff, Amber, "Yesla_Light_IndicatorR_On", true);

        Core.Log.Msg("[Indicators] " + car.VehicleName + ": "
            + made.Left.Count.ToString(CultureInfo.InvariantCulture) + " left and "
            + made.Right.Count.ToString(CultureInfo.InvariantCulture) + " right lamp part(s).");
        Cars[car.Pointer] = made;
        return made;
    }

    private static Vector3 Flat(Vector3 v)
    {
        // Heights are dropped so slopes do not change distances or turn angles.
        v.y = 0f;
        return v;
    }

    /// <summary>A new game or a normal load is a different world: the lamps it had lit are gone with it.</summary>
    internal static void Reset()
    {
        Cars.Clear();
        _sentCar = null;
        _sent = 0;
        _lastSide = 0;
        _flipSince = -1f;
    }

    private static readonly Color Amber = new(1f, 0.42f, 0f);
    private static readonly System.Collections.Generic.Dictionary<nint, Lamps> Cars = new();
    private static readonly System.Collections.Generic.List<Vector3> Pts = new();
    private static readonly System.Collections.Generic.List<Vector3> Samples = new();
    private static readonly System.Collections.Generic.List<nint> Gone = new();
    private static float _flipSince = -1f;
    private static LandVehicle _sentCar;
    private static int _sent;

    private sealed class Lamps
    {
        internal LandVehicle Car;
        internal Material LeftOff, RightOff, LeftOn, RightOn;
        internal readonly System.Collections.Generic.List<MeshRenderer> Left = new();
        internal readonly System.Collections.Generic.List<MeshRenderer> Right = new();
        internal int Side;
        internal bool Lit;
    }
}
