/*
 * Client-side calls check the car locally, return a message for the player or null once sent, and
 * send a "req." message through YeslaNet.ToHost with the car's network id first and, for
 * owner-checked actions, the sender's code second. Init must run before any traffic, because
 * YeslaNet only reaches OnRequest and OnState through the delegates it sets. On the host,
 * OnRequest checks ownership with OwnedCar, then either changes state through Fleet, Parking or
 * Summon or rebroadcasts a normalized message with ToAll. OnState runs on every peer, including
 * the host through ToAll's local dispatch, and applies what the host announced.
 */
using System;
using System.Globalization;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using UnityEngine;
using Yesla.Driving;
using Yesla.Vehicle;

namespace Yesla.Net
{
    // Players ask the host to act on their car; the host checks and tells everyone.
    internal static class Remote
    {
        /// <summary>
        /// Without this call YeslaNet.Dispatch finds no handler and logs and drops every request
        /// and state message.
        /// </summary>
        internal static void Init()
        {
            YeslaNet.OnRequest = OnRequest;
            YeslaNet.OnState = OnState;
        }

        /// <summary>
        /// A null return only means the request was sent; if the host refuses it, the host logs a
        /// warning and the sender gets no reply.
        /// </summary>
        internal static string Honk(LandVehicle car)
        {
            if (car == null) return "No Yesla.";
            if (!Fleet.IsMine(car)) return "This Yesla is not yours.";
            YeslaNet.ToHost("req.honk", Id(car), Fleet.MyCode());
            return null;
        }

        internal static string ToggleLock(LandVehicle car)
        {
            if (car == null) return "No Yesla.";
            Fleet.Rec rec = Fleet.For(car);
            if (rec == null || !Fleet.IsMine(car)) return "This Yesla is not yours.";
            // The last argument is the value being asked for, the inverse of the local record: a
            // locked car sends "0" and an unlocked one sends "1".
            YeslaNet.ToHost("req.lock", Id(car), Fleet.MyCode(), rec.Locked ? "0" : "1");
            return null;
        }

        internal static string ToggleSentry(LandVehicle car)
        {
            if (car == null) return "No Yesla.";
            Fleet.Rec rec = Fleet.For(car);
            if (rec == null || !Fleet.IsMine(car)) return "This Yesla is not yours.";
            YeslaNet.ToHost("req.sentry", Id(car), Fleet.MyCode(), rec.Sentry ? "0" : "1");
            return null;
        }

        internal static string SetPlate(LandVehicle car, string text)
        {
            if (car == null) return "No Yesla.";
            if (!Fleet.IsMine(car)) return "This Yesla is not yours.";
            // Plate.Clean runs before sending; an argument that still holds '|' makes Msg.Encode
            // throw on a client, which ToHost catches and logs as a failed send.
            YeslaNet.ToHost("req.plate", Id(car), Fleet.MyCode(), Plate.Clean(text));
            return null;
        }

        internal static string ToggleLid(LandVehicle car, string which)
        {
            if (car == null) return "No Yesla.";
            if (which != "frunk" && which != "trunk") return "Unknown lid.";
            if (!Fleet.IsMine(car)) return "This Yesla is not yours.";
            // The lid name is checked here and again on the host; the requested state is the
            // inverse of what MovingParts reports locally.
            YeslaNet.ToHost("req.lid", Id(car), Fleet.MyCode(), which, MovingParts.LidOpen(car, which) ? "0" : "1");
            return null;
        }

        /// <summary>
        /// The side is applied locally at once, before the host answers, and no owner code is sent,
        /// so the host only checks that the car exists before rebroadcasting it to everyone, the
        /// sender included.
        /// </summary>
        internal static void StorageSide(LandVehicle car, bool front)
        {
            if (car == null) return;
            MovingParts.SetStorageSide(Fleet.NetId(car), front);
            YeslaNet.ToHost("req.side", Id(car), front ? "front" : "rear");
        }

        internal static void TakeSpot(LandVehicle car, ParkTarget spot)
        {
            if (car == null || spot == null || spot.Lot == null) return;
            // The spot index is sent in invariant culture; the host passes the guid and index on
            // to Parking.HostTake as strings.
            YeslaNet.ToHost("req.park", Id(car), Fleet.MyCode(), spot.LotGuid, spot.Index.ToString(CultureInfo.InvariantCulture));
        }

        internal static void Blink(LandVehicle car, int side)
        {
            if (car == null) return;
            // Any integer may be sent; the host clamps it before broadcasting.
            YeslaNet.ToHost("req.blink", Id(car), side.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Invariant culture keeps the id readable by the host's int.TryParse whatever each
        /// player's locale is.
        /// </summary>
        private static string Id(LandVehicle car) { return Fleet.NetId(car).ToString(CultureInfo.InvariantCulture); }

        // HOST

        private static void OnRequest(YeslaNet.Msg m)
        {
            Core.Log.Msg("[Remote] request " + m + ".");
            switch (m.Op)
            {
                // Takes no arguments and no ownership check.
                case "req.sync":
                    Fleet.Broadcast(true);
                    return;
                case "req.bought":
                    Fleet.Announce(m.Arg(0));
                    return;
                case "req.park":
                {
                    string why;
                    // Arg(2) and Arg(3) carry the lot guid and spot index written by TakeSpot.
                    LandVehicle car = OwnedCar(m, out why);
                    if (car == null) { Core.Log.Warning("[Remote] park refused: " + why + "."); return; }
                    Parking.HostTake(car, m.Arg(2), m.Arg(3));
                    return;
                }
                case "req.blink":
                {
                    int blinkId, side;
                    // There is no ownership check for blinkers, only that both numbers parse and
                    // the car exists on the host.
                    if (!int.TryParse(m.Arg(0), out blinkId) || !int.TryParse(m.Arg(1), out side)) { Bad(m); return; }
                    if (Fleet.FindById(blinkId) == null) { Core.Log.Warning("[Remote] blink for car #" + blinkId + ", which is not here."); return; }
                    // The original id text is forwarded unchanged, and the side is clamped: a
                    // request with side 5 broadcasts "1" and one with -3 broadcasts "-1".
                    YeslaNet.ToAll("blink", m.Arg(0), Mathf.Clamp(side, -1, 1).ToString(CultureInfo.InvariantCulture));
                    return;
                }
                case "req.goto":
                {
                    int carId; Vector3 at;
                    // Goto and summon differ only in the flag and the extra Arg(4) passed to
                    // Summon.HostStart; both fail as unreadable if the id or the vector text does
                    // not parse.
                    if (!int.TryParse(m.Arg(0), out carId) || !Summon.TryVec(m.Arg(2), out at)) { Bad(m); return; }
                    Summon.HostStart(carId, m.Arg(1), at, m.Arg(3), true, m.Arg(4));
                    return;
                }
                case "req.summon":
                {
                    int carId; Vector3 at;
                    if (!int.TryParse(m.Arg(0), out carId) || !Summon.TryVec(m.Arg(2), out at)) { Bad(m); return; }
                    Summon.HostStart(carId, m.Arg(1), at, m.Arg(3), false, null);
                    return;
                }
                case "req.unsummon":
                {
                    int carId;
                    if (!int.TryParse(m.Arg(0), out carId)) { Bad(m); return; }
                    Summon.HostCancel(carId, m.Arg(1));
                    return;
                }
                case "req.honk":
                {
                    string why;
                    LandVehicle car = OwnedCar(m, out why);
                    if (car == null) { Core.Log.Warning("[Remote] honk refused: " + why + "."); return; }
                    // ToAll also dispatches "honk" to the host's own OnState, so the host plays
                    // the horn there as well as running Horn.Flash here.
                    YeslaNet.ToAll("honk", m.Arg(0));
                    Horn.Flash(car);
                    return;
                }
                case "req.lock":
                case "req.sentry":
                {
                    string why;
                    LandVehicle car = OwnedCar(m, out why);
                    if (car == null) { Core.Log.Warning("[Remote] " + m.Op + " refused: " + why + "."); return; }
                    // Any value other than "1" counts as off.
                    bool on = m.Arg(2) == "1";
                    // Lock fills the third argument of Fleet.Set and sentry the fourth; the other
                    // slot gets null.
                    string refused = m.Op == "req.lock" ? Fleet.Set(car, m.Arg(1), on, null) : Fleet.Set(car, m.Arg(1), null, on);
                    if (refused != null) Core.Log.Warning("[Remote] " + m.Op + " refused: " + refused + ".");
                    return;
                }
                case "req.plate":
                {
                    string why;
                    LandVehicle car = OwnedCar(m, out why);
                    if (car == null) { Core.Log.Warning("[Remote] plate refused: " + why + "."); return; }
                    string refused = Fleet.SetPlate(car, m.Arg(1), m.Arg(2));
                    if (refused != null) Core.Log.Warning("[Remote] plate refused: " + refused + ".");
                    return;
                }
                case "req.lid":
                {
                    string why;
                    // Ownership is checked before the lid name, so a stranger naming a bad lid is
                    // logged as refused rather than unreadable.
                    if (OwnedCar(m, out why) == null) { Core.Log.Warning("[Remote] lid refused: " + why + "."); return; }
                    if (m.Arg(2) != "frunk" && m.Arg(2) != "trunk") { Bad(m); return; }
                    // The state is normalized, so anything but "1" is broadcast as "0".
                    YeslaNet.ToAll("lid", m.Arg(0), m.Arg(2), m.Arg(3) == "1" ? "1" : "0");
                    return;
                }
                case "req.side":
                {
                    int sideId;
                    if (!int.TryParse(m.Arg(0), out sideId)) { Bad(m); return; }
                    if (Fleet.FindById(sideId) == null) { Core.Log.Warning("[Remote] storage side for car #" + sideId + ", which is not here."); return; }
                    // Any text other than "front" is broadcast as "rear".
                    YeslaNet.ToAll("side", m.Arg(0), m.Arg(1) == "front" ? "front" : "rear");
                    return;
                }
                default:
                    // Requests whose op matches none of the cases end here.
                    Core.Log.Warning("[Remote] unknown request " + m + " - is every player on the same Yesla version?");
                    return;
            }
        }

        // A request names a car by id, and that car's owner must be the one who sent it.
        private static LandVehicle OwnedCar(YeslaNet.Msg m, out string why)
        {
            // Each failure returns null and fills why with the reason that the callers log.
            int carId;
            if (!int.TryParse(m.Arg(0), out carId)) { why = "unreadable car id '" + m.Arg(0) + "'"; return null; }
            LandVehicle car = Fleet.FindById(carId);
            if (car == null) { why = "no car #" + carId; return null; }
            Fleet.Rec rec = Fleet.HostRec(car);
            // The sender's code in Arg(1) must equal the host record's Owner exactly; a missing
            // record is reported as owner "unknown".
            if (rec == null || rec.Owner != m.Arg(1)) { why = m.Arg(1) + " does not own #" + carId + " (owner " + ((rec != null ? rec.Owner : null) ?? "unknown") + ")"; return null; }
            why = null;
            return car;
        }

        /// <summary>
        /// Used when a request's numbers or names do not parse.
        /// </summary>
        private static void Bad(YeslaNet.Msg m) { Core.Log.Warning("[Remote] unreadable request " + m + "."); }

        // EVERYONE

        private static void OnState(YeslaNet.Msg m)
        {
            // Clients reach this from ReceivePrefix and the host from ToAll; a field that fails to
            // parse is logged and the message dropped.
            switch (m.Op)
            {
                case "cars":
                    Fleet.ApplyState(m.Arg(0));
                    return;
                case "summon":
                    Summon.ApplyState(m.Arg(0), m.Arg(1), m.Arg(2));
                    return;
                case "sentry":
                    Sentry.ApplyState(m.Arg(0), m.Arg(1), m.Arg(2));
                    return;
                case "blink":
                {
                    int carId, side;
                    if (!int.TryParse(m.Arg(0), out carId) || !int.TryParse(m.Arg(1), out side)) { Core.Log.Warning("[Remote] unreadable blink " + m + "."); return; }
                    // The result of FindById goes to Indicators.Set without a null check here.
                    Indicators.Set(Fleet.FindById(carId), side);
                    return;
                }
                case "lid":
                {
                    int carId;
                    if (!int.TryParse(m.Arg(0), out carId)) { Core.Log.Warning("[Remote] unreadable lid " + m + "."); return; }
                    // Only "1" opens the lid; anything else closes it.
                    MovingParts.SetLid(carId, m.Arg(1), m.Arg(2) == "1");
                    return;
                }
                case "side":
                {
                    int carId;
                    if (!int.TryParse(m.Arg(0), out carId)) { Core.Log.Warning("[Remote] unreadable storage side " + m + "."); return; }
                    MovingParts.SetStorageSide(carId, m.Arg(1) == "front");
                    return;
                }
                case "honk":
                {
                    int carId;
                    if (!int.TryParse(m.Arg(0), out carId)) { Core.Log.Warning("[Remote] unreadable honk " + m + "."); return; }
                    Horn.Play(Fleet.FindById(carId));
                    return;
                }
                case "chirp":
                {
                    int carId;
                    if (!int.TryParse(m.Arg(0), out carId)) { Core.Log.Warning("[Remote] unreadable chirp " + m + "."); return; }
                    // The second argument is a flag read as true only for "1".
                    Horn.Chirp(Fleet.FindById(carId), m.Arg(1) == "1");
                    return;
                }
                default:
                    // Messages from a peer with other ops end here.
                    Core.Log.Warning("[Remote] unknown state " + m + " - is every player on the same Yesla version?");
                    return;
            }
        }
    }
}
