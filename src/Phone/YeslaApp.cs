/*
 * Registers a phone app with Sideload and binds named calls that answer "ok", "error:" followed by
 * a message, or JSON text, with every handler wrapped by Guard. Register must run first; until it
 * does, _app is null, Open reports failure and Tick, Notify and the event handlers do nothing. An
 * outside caller drives Tick: it throttles itself to a quarter-second pulse, keeps the map picture
 * and app icon current, and while the app is on screen refreshes route and photo state. It emits
 * "yesla.changed" when the Revision hash moves and "yesla.places" when the place ids change; both
 * events carry an empty payload, and the data is served by the yesla.state and yesla.places calls.
 * Reset drops the cached pictures and the pushed hashes when the world changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Il2CppInterop.Runtime;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Vehicles.Modification;
using MelonLoader;
using Sideload.Api;
using UnityEngine;

using Yesla.Config;
using Yesla.Driving;
using Yesla.Net;
using Yesla.Vehicle;

namespace Yesla.Phone
{
    /// <summary>
    /// The Yesla phone app: the world map with the player and his Yesla on it, and summon / go-to /
    /// engage from the phone. A Sideload app.
    /// </summary>
    internal static class YeslaApp
    {
        internal const string AppId = "yesla";

        /// <summary>
        /// All three intervals are measured on Time.unscaledTime, so they keep running when the
        /// game's time scale is changed.
        /// </summary>
        private const float PulseSeconds = 0.25f;
        private const float PlacesSeconds = 5f;
        private const float IconSeconds = 2f;

        private static AppHandle _app;
        private static float _nextPulse;
        private static float _nextPlaces;
        private static float _nextIcon;
        /// <summary>
        /// Null means nothing has been logged yet, so the first icon check always writes a log
        /// line.
        /// </summary>
        private static bool? _iconShown;
        /// <summary>
        /// int.MinValue stands for "nothing pushed yet", so the first comparison almost always
        /// differs and an event goes out.
        /// </summary>
        private static int _pushedState = int.MinValue;
        private static int _pushedPlaces = int.MinValue;

        internal static bool Open()
        {
            if (_app == null) { Core.Log.Warning("[App] open: the app is not registered."); return false; }
            _app.Open();
            return true;
        }

        internal static void Register()
        {
            _app = Apps.Register(AppId, "Yesla.Assets.yesla", "Yesla", "Yesla", null);

            // Each handler receives the call's string argument, such as a place id, "x,y" text or
            // a mode, and Guard turns any exception into an answer instead of letting it escape.
            _app.OnCall("yesla.state", _ => Guard("state", State))
                .OnCall("yesla.places", _ => Guard("places", PlacesJson))
                .OnCall("yesla.send.place", id => Guard("send.place", () => SendPlace(id)))
                .OnCall("yesla.send.point", xy => Guard("send.point", () => SendPoint(xy)))
                .OnCall("yesla.clear", _ => Guard("clear", Clear))
                .OnCall("yesla.profile", id => Guard("profile", () => DriveProfile.Select(id) != null ? "ok" : "error:Unknown drive profile."))
                .OnCall("yesla.parking", mode => Guard("parking", () => SetParking(mode)))
                .OnCall("yesla.summon", _ => Guard("summon", ToggleSummon))
                .OnCall("yesla.goto", _ => Guard("goto", GoToTarget))
                .OnCall("yesla.engage", _ => Guard("engage", Engage))
                .OnCall("yesla.lid", which => Guard("lid", () => Answer(Remote.ToggleLid(MyCar(), which))))
                .OnCall("yesla.honk", _ => Guard("honk", () => Answer(Remote.Honk(MyCar()))))
                .OnCall("yesla.lock", _ => Guard("lock", () => Answer(Remote.ToggleLock(MyCar()))))
                .OnCall("yesla.sentry", _ => Guard("sentry", () => Answer(Remote.ToggleSentry(MyCar()))))
                .OnCall("yesla.palette", _ => Guard("palette", PaletteJson))
                .OnCall("yesla.paint", id => Guard("paint", () => Paint(id)))
                .OnCall("yesla.plate", text => Guard("plate", () => Answer(Remote.SetPlate(MyCar(), text))));

            // These are += subscriptions, so calling Register a second time would deliver each
            // event twice.
            Summon.MineChanged += OnSummonChanged;
            Vehicle.Sentry.Alerted += OnSentryAlert;

            Core.Log.Msg(Apps.Available
                ? "[App] registered with Sideload."
                : "[App] Sideload not loaded yet - the Yesla app registration is queued.");
        }

        internal static void Tick()
        {
            if (_app == null) return;
            float now = Time.unscaledTime;

            // When CarPhoto.Step reports progress, setting _nextPulse to now makes the throttled
            // work below run in this same frame.
            if (_app.IsOnScreen && CarPhoto.Step(_app)) _nextPulse = now;

            if (now < _nextPulse) return;
            _nextPulse = now + PulseSeconds;

            // The map picture and the icon are kept up even while the app is off screen; the rest
            // of the work needs the app visible.
            MapPicture.Ensure(_app);
            UpdateIcon(now);
            if (!_app.IsOnScreen) return;

            LandVehicle car = MyCar();
            MapRoute.Update(car);
            if (car != null) Fleet.For(car);
            CarPhoto.Update(_app, car, false);

            // Events go out only when the hash changes, so a car and player standing still produce
            // no traffic.
            int rev = Revision();
            if (rev != _pushedState)
            {
                _pushedState = rev;
                _app.Emit("yesla.changed", "");
            }

            if (now >= _nextPlaces)
            {
                _nextPlaces = now + PlacesSeconds;
                List<Place> places = Places.Collect();
                // Only the ids and their order feed this hash: a place whose label or distance
                // changes, with the same id, does not trigger an emit.
                int h = 17;
                foreach (Place p in places) h = h * 31 + p.Id.GetHashCode();
                if (h != _pushedPlaces)
                {
                    _pushedPlaces = h;
                    _app.Emit("yesla.places", "");
                }
            }
        }

        private static void UpdateIcon(float now)
        {
            if (now < _nextIcon) return;
            _nextIcon = now + IconSeconds;
            // _app.Icon is sent on every check, but the log line is written only when ownership
            // flips.
            bool mine = Fleet.MyCars().Count > 0;
            _app.Icon(mine);
            if (mine == _iconShown) return;
            _iconShown = mine;
            Core.Log.Msg(mine ? "[App] the local player owns a Yesla - the app is on the phone." : "[App] the local player owns no Yesla - the app is hidden.");
        }

        private static void OnSummonChanged(LandVehicle car, SummonState state, string message)
        {
            if (_app == null) return;
            _app.Emit("yesla.changed", "");
            // Only Arrived and Failed raise a notice, with fallback text when the message is
            // empty; every other state just emits the change.
            if (state == SummonState.Arrived) _app.Notify("Yesla", message.Length > 0 ? message : "Your car is here.", 4f);
            else if (state == SummonState.Failed) _app.Notify("Yesla", message.Length > 0 ? message : "Summon stopped.", 4f);
        }

        internal static void Notify(string title, string text, float seconds)
        {
            if (_app == null) { Core.Log.Warning("[App] no app registered - notification '" + title + ": " + text + "' not shown."); return; }
            _app.Notify(title, text, seconds);
            Core.Log.Msg("[App] notification: " + title + ": " + text);
        }

        private static void OnSentryAlert(LandVehicle car, string kind)
        {
            if (_app == null) return;
            // Any kind other than "hit" is reported as someone standing at the car.
            _app.Notify("Sentry Mode", kind == "hit" ? "Something hit your Yesla." : "Someone is at your Yesla.", 5f);
            _app.Emit("yesla.changed", "");
        }

        /// <summary>A world can change: every map pixel and remembered image belongs to the last one.</summary>
        internal static void Reset()
        {
            // Clearing the pushed hashes makes the next checks push again, and zeroing _nextIcon
            // sends the icon on the next pulse.
            MapPicture.Reset();
            CarPicture.Reset();
            CarPhoto.Reset();
            MapRoute.Clear("the session ended");
            _pushedState = int.MinValue;
            _pushedPlaces = int.MinValue;
            _iconShown = null;
            _nextIcon = 0;
        }

        /// <summary>The Yesla he is in, else the one he is driving, else the nearest of his own.</summary>
        internal static LandVehicle MyCar()
        {
            // Priority is the Yesla the player sits in, then DrivenCar with no IsYesla check, then
            // the owned car nearest in straight-line distance; with no local player or no owned
            // cars the result is null.
            LandVehicle current = Autopilot.CurrentCar();
            if (current != null && IsYesla(current)) return current;
            if (Autopilot.DrivenCar != null) return Autopilot.DrivenCar;
            Player me = Player.Local;
            if (me == null) return null;
            LandVehicle best = null;
            float bestDistance = float.MaxValue;
            foreach (LandVehicle v in Fleet.MyCars())
            {
                float distance = Vector3.Distance(me.transform.position, v.transform.position);
                if (distance < bestDistance) { bestDistance = distance; best = v; }
            }
            return best;
        }

        /// <summary>
        /// Matches on the vehicle code, ignoring case, not on the display name.
        /// </summary>
        internal static bool IsYesla(LandVehicle v) =>
            v != null && string.Equals(v.VehicleCode, "yesla_model3", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Builds one JSON object with the map sheets, player, car, summon, destination, route and
        /// drive settings; any position TryNormalise cannot place is written as null.
        /// </summary>
        private static string State()
        {
            Json j = new Json();
            j.Open();
            j.Prop("image", MapPicture.Ready);
            j.Prop("imageName", MapPicture.ImageName);
            j.Key("sheets").OpenArray();
            foreach (MapPicture.Sheet s in MapPicture.Sheets)
                j.Open().Prop("image", s.Image).Prop("x", s.X).Prop("y", s.Y).Prop("w", s.W).Prop("h", s.H).Prop("rotation", s.Rotation).Close();
            j.CloseArray();

            Player player = Player.Local;
            if (player != null && MapGeo.TryNormalise(player.transform.position, out double px, out double py))
                j.Key("player").Open().Prop("x", px).Prop("y", py)
                    .Prop("h", player.transform.eulerAngles.y).Close();
            else j.Null("player");

            LandVehicle car = MyCar();
            if (car != null && MapGeo.TryNormalise(car.transform.position, out double cx, out double cy))
            {
                Fleet.Rec rec = Fleet.For(car);
                EVehicleColor color = car.OwnedColor;
                j.Key("car").Open()
                    .Prop("x", cx).Prop("y", cy)
                    .Prop("h", car.transform.eulerAngles.y)
                    .Prop("name", car.VehicleName)
                    .Prop("speed", Mathf.Abs(car.Speed_Kmh) * Visual.VizOverlay.ShownSpeed)
                    .Prop("inside", Autopilot.CurrentCar() != null && Autopilot.CurrentCar().Pointer == car.Pointer)
                    .Prop("driver", car.LocalPlayerIsDriver)
                    .Prop("frunk", Chassis.Api.ChassisApi.PartOpen(car, "frunk"))
                    .Prop("trunk", Chassis.Api.ChassisApi.PartOpen(car, "trunk"))
                    .Prop("distance", player != null ? Vector3.Distance(player.transform.position, car.transform.position) : 0f)
                    .Prop("mine", Fleet.IsMine(car))
                    .Prop("locked", rec != null && rec.Locked)
                    .Prop("sentry", rec != null && rec.Sentry)
                    .Prop("paint", color.ToString())
                    .Prop("picture", CarPhoto.Current ?? CarPicture.Ensure(_app, color) ?? "")
                    .Prop("view", CarPhoto.ViewOf(car));
                if (CarPhoto.ViewNames != null) j.Key("views").OpenArray().Strings(CarPhoto.ViewNames).CloseArray();
                j.Prop("plate", rec != null ? rec.PlateText : "")
                    .Prop("plateOwn", rec != null ? rec.Plate : "")
                    .Prop("plateDefault", rec != null ? rec.DefaultPlate : "")
                    .Prop("top", car.TopSpeed)
                    .Close();
                (SummonState state, string reason) = Summon.StatusOf(car);
                j.Key("summon").Open().Prop("state", state.ToString()).Prop("reason", reason).Close();
            }
            else { j.Null("car"); j.Null("summon"); }

            if (Autopilot.Destination != null && MapGeo.TryNormalise(Autopilot.Destination.Value, out double dx, out double dy))
            {
                // Distance is measured from the car, else from the player, else from the
                // destination itself, which gives 0.
                Vector3 from = car != null ? car.transform.position : player != null ? player.transform.position : Autopilot.Destination.Value;
                j.Key("dest").Open().Prop("x", dx).Prop("y", dy).Prop("label", Autopilot.DestinationLabel)
                 .Prop("distance", Vector3.Distance(from, Autopilot.Destination.Value)).Close();
            }
            else j.Null("dest");

            MapRoute.Write(j);

            j.Key("drive").Open()
                .Prop("state", Autopilot.State.ToString())
                .Prop("reason", Autopilot.LastReason)
                .Prop("key", Preferences.EngageKey.ToString())
                .Prop("profile", DriveProfile.Current.Id)
                .Prop("parking", Preferences.ParkDirection)
                .Close();
            return j.Close().ToString();
        }

        private static string SetParking(string mode)
        {
            // Input is trimmed and lower-cased, so " Reverse " is accepted; null becomes empty and
            // is refused.
            string m = (mode ?? string.Empty).Trim().ToLowerInvariant();
            if (m != "auto" && m != "reverse" && m != "forward")
            {
                Core.Log.Warning("[App] unknown parking direction '" + mode + "'.");
                return "error:Unknown parking direction.";
            }
            Preferences.ParkDirection = m;
            Core.Log.Msg("[App] autopark set to " + (m == "auto" ? "pick per spot" : m == "reverse" ? "backwards" : "nose first") + ".");
            return "ok";
        }

        /// <summary>The paint palette with its chip colours - straight off VehicleColors.</summary>
        private static string PaletteJson()
        {
            Json j = new Json().OpenArray();
            if (Singleton<VehicleColors>.InstanceExists)
            {
                // Null entries and the _COUNT value are skipped. The chip colour is written as
                // lowercase hex without alpha: r 255, g 8, b 0 gives "#ff0800".
                Il2CppSystem.Collections.Generic.List<VehicleColors.VehicleColorData> library = Singleton<VehicleColors>.Instance.colorLibrary;
                for (int k = 0; k < library.Count; k++)
                {
                    VehicleColors.VehicleColorData d = library[k];
                    if (d == null || d.color == EVehicleColor._COUNT) continue;
                    Color32 c = d.UIColor;
                    j.Open().Prop("id", d.color.ToString()).Prop("name", d.colorName)
                        .Prop("hex", "#" + c.r.ToString("x2") + c.g.ToString("x2") + c.b.ToString("x2")).Close();
                }
            }
            else Core.Log.Warning("[App] no VehicleColors - the paint tab is empty.");
            return j.CloseArray().ToString();
        }

        internal static string Paint(string id)
        {
            LandVehicle car = MyCar();
            if (car == null) return "error:No Yesla.";
            if (!Fleet.IsMine(car)) return "error:This Yesla is not yours.";
            // Enum.TryParse is case-sensitive here and also accepts numeric text; _COUNT is
            // refused separately.
            if (!Enum.TryParse(id, out EVehicleColor color) || color == EVehicleColor._COUNT)
            {
                Core.Log.Warning("[App] paint: unknown paint '" + id + "'.");
                return "error:Unknown paint.";
            }
            // The car photo is refreshed right after the colour is sent, so the next state answer
            // shows the new paint.
            car.SendOwnedColor(color);
            Core.Log.Msg("[App] " + car.VehicleName + " #" + Fleet.NetId(car) + " repainted " + color + ".");
            CarPhoto.Update(_app, car, false);
            return "ok";
        }

        private static string PlacesJson()
        {
            List<Place> places = Places.Collect();
            Json j = new Json().OpenArray();
            foreach (Place p in places)
                j.Open().Prop("id", p.Id).Prop("label", p.Label).Prop("kind", p.Kind)
                    .Prop("x", p.X).Prop("y", p.Y).Prop("distance", p.Distance).Close();
            return j.CloseArray().ToString();
        }

        private static string SendPlace(string id)
        {
            Place p = Places.Find(id);
            if (p == null) { Core.Log.Warning("[App] send: no place with id '" + id + "'."); return "error:That place is gone."; }
            Autopilot.SetDestination(p.World, p.Label);
            Core.Log.Msg("[App] destination sent: " + p.Label + " (" + p.Kind + ") at " + p.World.ToString("F0") + ".");
            return "ok";
        }

        private static string SendPoint(string xy)
        {
            // Expects two invariant-culture numbers separated by a comma, such as "0.412,0.388";
            // anything else, including a decimal comma, is refused before MapGeo.TryWorld is
            // asked.
            string[] parts = (xy ?? "").Split(',');
            if (parts.Length != 2
                || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double px)
                || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double py))
            { Core.Log.Warning("[App] send.point: unreadable position '" + xy + "'."); return "error:Unreadable position."; }
            if (!MapGeo.TryWorld(px, py, out Vector3 world))
            { Core.Log.Warning("[App] send.point: the map is not ready."); return "error:The map is not ready."; }
            Autopilot.SetDestination(world, "Dropped pin");
            Core.Log.Msg("[App] destination sent: dropped pin at " + world.ToString("F0") + " (map " + px.ToString("F3") + ", " + py.ToString("F3") + ").");
            return "ok";
        }

        private static string Clear()
        {
            Autopilot.ClearDestination();
            Core.Log.Msg("[App] destination cleared from the phone.");
            return "ok";
        }

        private static string ToggleSummon()
        {
            LandVehicle car = MyCar();
            // A car that is Coming or Going is cancelled, anything else is requested; with no car
            // the state counts as Off and Request receives null.
            SummonState state = car != null ? Summon.StatusOf(car).Item1 : SummonState.Off;
            return Answer(state == SummonState.Coming || state == SummonState.Going ? Summon.Cancel(car) : Summon.Request(car));
        }

        /// <summary>Sends your own Yesla to the destination you sent.</summary>
        private static string GoToTarget()
        {
            // MyCar() can be null here; Summon.SendTo decides what to answer in that case.
            if (Autopilot.Destination == null) { Core.Log.Msg("[App] go to target: no destination sent."); return "error:Send a destination first."; }
            return Answer(Summon.SendTo(MyCar(), Autopilot.Destination.Value, Autopilot.DestinationLabel));
        }

        private static string Engage()
        {
            // Works as a toggle. A refusal reason gets a capital first letter and a closing
            // period: "no car" becomes "No car.".
            if (Autopilot.Active) { Autopilot.Disengage("stopped from the phone"); return "ok"; }
            if (!Autopilot.Engage(out string why)) return Answer(char.ToUpperInvariant(why[0]) + why.Substring(1) + ".");
            return "ok";
        }

        /// <summary>
        /// Null means the action was accepted; any text is a refusal, logged and returned with the
        /// "error:" prefix.
        /// </summary>
        private static string Answer(string refused)
        {
            if (refused == null) return "ok";
            Core.Log.Msg("[App] refused on the phone: " + refused);
            return "error:" + refused;
        }

        private static int Revision()
        {
            // Positions are hashed in 2-unit steps, heading in 15-degree steps and speed in 2 km/h
            // steps, so small jitter does not emit. The int cast truncates toward zero, so x = 3.9
            // gives 1 and 4.1 gives 2, while -1.9 and 1.9 both give 0. Arithmetic wraps on
            // overflow.
            int h = 17;
            h = h * 31 + (MapPicture.Ready ? 1 : 0);
            h = h * 31 + MapPicture.Revision;
            Player player = Player.Local;
            if (player != null)
            {
                Vector3 p = player.transform.position;
                h = h * 31 + (int)(p.x / 2f);
                h = h * 31 + (int)(p.z / 2f);
                h = h * 31 + (int)(player.transform.eulerAngles.y / 15f);
            }
            LandVehicle car = MyCar();
            if (car != null)
            {
                Vector3 p = car.transform.position;
                h = h * 31 + (int)(p.x / 2f);
                h = h * 31 + (int)(p.z / 2f);
                h = h * 31 + (int)(Mathf.Abs(car.Speed_Kmh) / 2f);
                h = h * 31 + (int)car.OwnedColor;
            }
            h = h * 31 + (int)Autopilot.State;
            h = h * 31 + (Autopilot.Destination != null ? Autopilot.Destination.Value.GetHashCode() : 0);
            h = h * 31 + Autopilot.LastReason.GetHashCode();
            h = h * 31 + Fleet.Revision;
            h = h * 31 + Summon.Revision;
            h = h * 31 + DriveProfile.Current.Id.GetHashCode();
            h = h * 31 + MapRoute.Revision;
            h = h * 31 + (CarPhoto.Current ?? string.Empty).GetHashCode();
            h = h * 31 + CarPhoto.Revision;
            h = h * 31 + (car != null ? CarPhoto.ViewOf(car) : -1);
            return h * 31 + MapRoute.At;
        }

        /// <summary>Nothing here is allowed to unwind across a phone call.</summary>
        private static string Guard(string what, Func<string> body)
        {
            // The state, places and palette calls answer an empty string on failure, while the
            // action calls answer "error:" plus the message; the full exception is always logged.
            try { return body(); }
            catch (Exception ex) { Core.Log.Error("[App] " + what + " failed: " + ex); return what == "state" || what == "places" || what == "palette" ? "" : "error:" + ex.Message; }
        }
    }
}
