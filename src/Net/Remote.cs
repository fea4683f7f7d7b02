/*
 * Turns a player's car actions into direct Chassis calls or host requests, and handles both
 * directions of the wire for Yesla. Init must run before any message arrives, because it installs
 * OnRequest and OnState into YeslaNet. Until then, YeslaNet's dispatch only logs that no handler
 * exists. The player-facing methods return null on success, or else a short message to show. On
 * the host, each request is parsed, its car's ownership is checked by OwnedCar, and the work is
 * passed to Fleet, Summon or Parking. On a client, each state op goes to the module that applies
 * it.
 */
using System.Globalization;
using Chassis.Api;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using Yesla.Driving;
using Yesla.Vehicle;

namespace Yesla.Net;

// Car controls for the co-op session. Lock, horn, lids, storage side and indicators go
// straight to Chassis. Sentry, plate and parking are sent to the host as requests. The
// host checks that the sender owns the car, and clients apply the state the host sends.

internal static class Remote
{
    internal static void Init()
    {
        YeslaNet.OnRequest = OnRequest;
        YeslaNet.OnState = OnState;
    }

    /// <summary>
    /// Honk and ToggleLock check ownership through the local Fleet and act through ChassisApi on
    /// this seat; nothing goes over the Yesla wire.
    /// </summary>
    internal static string Honk(LandVehicle car)
    {
        if (car == null) return "No Yesla.";
        if (!Fleet.IsMine(car)) return "This Yesla is not yours.";
        ChassisApi.Honk(car, true);
        return null;
    }

    internal static string ToggleLock(LandVehicle car)
    {
        if (car == null) return "No Yesla.";
        if (!Fleet.IsMine(car)) return "This Yesla is not yours.";
        ChassisApi.SetLocked(car, !ChassisApi.IsLocked(car));
        return null;
    }

    // Asks the host to flip the sentry flag this seat last saw.
    internal static string ToggleSentry(LandVehicle car)
    {
        if (car == null) return "No Yesla.";
        var rec = Fleet.For(car);
        if (rec == null || !Fleet.IsMine(car)) return "This Yesla is not yours.";
        // The request carries an absolute value rather than a toggle. If rec.Sentry is true it
        // sends "0", so two presses before the host's state arrives both ask for the same value.
        YeslaNet.ToHost("req.sentry", Id(car), Fleet.MyCode(), rec.Sentry ? "0" : "1");
        return null;
    }

    // The cleaned text goes to the host, which sets the plate and sends it to everyone.
    internal static string SetPlate(LandVehicle car, string text)
    {
        if (car == null) return "No Yesla.";
        if (!Fleet.IsMine(car)) return "This Yesla is not yours.";
        // The arguments are the car id, this seat's code (which the host compares with the car's
        // owner) and the cleaned text.
        YeslaNet.ToHost("req.plate", Id(car), Fleet.MyCode(), Plate.Clean(text));
        return null;
    }

    internal static string ToggleLid(LandVehicle car, string which)
    {
        if (car == null) return "No Yesla.";
        // The lid name is checked before ownership, so only "frunk" or "trunk" ever reaches
        // ChassisApi.
        if (which != "frunk" && which != "trunk") return "Unknown lid.";
        if (!Fleet.IsMine(car)) return "This Yesla is not yours.";
        ChassisApi.SetPart(car, which, !ChassisApi.PartOpen(car, which));
        // The open state is read back after SetPart rather than reused from the toggle, so
        // MovingParts gets what Chassis actually holds.
        MovingParts.SetLid(Fleet.NetId(car), which, ChassisApi.PartOpen(car, which));
        return null;
    }

    internal static void StorageSide(LandVehicle car, bool front)
    {
        if (car == null) return;
        // A null car is ignored silently, and nothing is reported back to the caller. MovingParts
        // is set before Chassis.
        MovingParts.SetStorageSide(Fleet.NetId(car), front);
        ChassisApi.SetStorageEnd(car, front);
    }

    // A parking spot is sent by its lot guid and index, in the name of the car's owner.
    internal static void TakeSpot(LandVehicle car, ParkTarget spot)
    {
        if (car == null || spot == null || spot.Lot == null) return;
        // The argument order matches the host's req.park case: id, owner code, lot guid, index.
        // The index is written with invariant digits so the text does not depend on the sender's
        // locale.
        YeslaNet.ToHost("req.park", Id(car), ChassisApi.OwnerOf(car), spot.LotGuid,
            spot.Index.ToString(CultureInfo.InvariantCulture));
    }

    internal static void Blink(LandVehicle car, int side)
    {
        if (car == null) return;
        ChassisApi.SetIndicator(car, side);
    }

    /// <summary>
    /// Invariant culture keeps the id as plain digits, which OwnedCar and the summon cases read
    /// back with int.TryParse.
    /// </summary>
    private static string Id(LandVehicle car) => Fleet.NetId(car).ToString(CultureInfo.InvariantCulture);

    // ---- the host -------------------------------------------------------

    private static void OnRequest(YeslaNet.Msg m)
    {
        // Every request is logged before handling, including ones that are later refused.
        Core.Log.Msg("[Remote] request " + m + ".");
        switch (m.Op)
        {
            case "req.sync":
                Fleet.Broadcast(true);
                break;

            // Chassis records the buyer as the owner; the request is only logged.
            case "req.bought":
                break;

            case "req.summon":
                // Arg(0) must parse as an int and Arg(2) must pass Summon.TryVec, while Arg(1) and
                // Arg(3) go through untouched. A missing argument reads as an empty string, so a
                // short message fails the parse and is logged by Bad rather than throwing.
                if (!int.TryParse(m.Arg(0), out int summonId) || !Summon.TryVec(m.Arg(2), out var playerAt))
                {
                    Bad(m);
                    break;
                }
                Summon.HostStart(summonId, m.Arg(1), playerAt, m.Arg(3), false, null);
                break;

            case "req.goto":
                if (!int.TryParse(m.Arg(0), out int gotoId) || !Summon.TryVec(m.Arg(2), out var target))
                {
                    Bad(m);
                    break;
                }
                // Same layout as req.summon plus Arg(4); the true flag and that extra argument are
                // what tell HostStart this is a goto.
                Summon.HostStart(gotoId, m.Arg(1), target, m.Arg(3), true, m.Arg(4));
                break;

            case "req.unsummon":
                if (!int.TryParse(m.Arg(0), out int unsummonId)) { Bad(m); break; }
                Summon.HostCancel(unsummonId, m.Arg(1));
                break;

            case "req.sentry":
            {
                // Arg(2) must be exactly "1" to turn sentry on; any other value, including a
                // missing one, turns it off. Fleet.SetSentry can still refuse after the ownership
                // check and returns its reason.
                var car = OwnedCar(m, out var why);
                if (car == null) { Core.Log.Warning("[Remote] " + m.Op + " refused: " + why + "."); break; }
                var fail = Fleet.SetSentry(car, m.Arg(1), m.Arg(2) == "1");
                if (fail != null) Core.Log.Warning("[Remote] " + m.Op + " refused: " + fail + ".");
                break;
            }

            case "req.plate":
            {
                var car = OwnedCar(m, out var why);
                if (car == null) { Core.Log.Warning("[Remote] plate refused: " + why + "."); break; }
                var fail = Fleet.SetPlate(car, m.Arg(1), m.Arg(2));
                if (fail != null) Core.Log.Warning("[Remote] plate refused: " + fail + ".");
                break;
            }

            case "req.park":
            {
                var car = OwnedCar(m, out var why);
                if (car == null) { Core.Log.Warning("[Remote] park refused: " + why + "."); break; }
                // Arg(2) and Arg(3) are the lot guid and index text, in the order TakeSpot sent
                // them.
                Parking.HostTake(car, m.Arg(2), m.Arg(3));
                break;
            }

            default:
                Core.Log.Warning("[Remote] unknown request " + m + " - is every player on the same Yesla version?");
                break;
        }
    }

    // A request names its car by id; it is only honoured if the sender owns that car.
    private static LandVehicle OwnedCar(YeslaNet.Msg m, out string why)
    {
        // For example, Arg(0) "x7" gives "unreadable car id 'x7'", and an id with no car gives "no
        // car #7".
        if (!int.TryParse(m.Arg(0), out int id)) { why = "unreadable car id '" + m.Arg(0) + "'"; return null; }
        var car = Fleet.FindById(id);
        if (car == null) { why = "no car #" + id; return null; }
        var owner = ChassisApi.OwnerOf(car);
        // Owner codes are compared as exact strings; an empty owner is reported as "unknown". For
        // example, a sender "B" asking about car #7 owned by "A" gets "B does not own #7 (owner
        // A)".
        if (owner != m.Arg(1)) { why = m.Arg(1) + " does not own #" + id + " (owner " + (owner.Length > 0 ? owner : "unknown") + ")"; return null; }
        why = null;
        return car;
    }

    private static void Bad(YeslaNet.Msg m) => Core.Log.Warning("[Remote] unreadable request " + m + ".");

    // ---- the client -----------------------------------------------------

    private static void OnState(YeslaNet.Msg m)
    {
        // These also run on the host, because ToAll applies each state locally before sending it.
        switch (m.Op)
        {
            // Each state op passes its arguments through unparsed; the receiving module reads
            // them.
            case "cars":  Fleet.ApplyState(m.Arg(0)); break;
            case "summon": Summon.ApplyState(m.Arg(0), m.Arg(1), m.Arg(2)); break;
            case "sentry": Sentry.ApplyState(m.Arg(0), m.Arg(1), m.Arg(2)); break;
            default:
                Core.Log.Warning("[Remote] unknown state " + m + " - is every player on the same Yesla version?");
                break;
        }
    }
}
