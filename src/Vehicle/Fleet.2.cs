/*
 * Keeps the ownership record for each Yesla. The host loads and saves each car's owner, lock,
 * sentry and plate values in the save folder, keyed by vehicle GUID, and on each tick it gives
 * unrecorded player-owned Yeslas to a queued buyer from Announce or, after a wait, to itself. Host
 * changes go through Save and then Broadcast, which flattens the records of the cars present into
 * a semicolon-and-comma payload keyed by network id. ApplyState parses that payload into ById,
 * bumps Revision and fires Changed only when something differs, and For, IsMine and MyCars read
 * from ById. Reset clears the session state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Il2CppFishNet.Managing.Scened;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using Yesla.Net;

namespace Yesla.Vehicle
{
    // Yesla.cars - who owns each Yesla, in the save folder.
    // The host owns the file, keyed by GUID, and broadcasts the records keyed by the FishNet
    // network id. A client asks the host for them once, from its first tick with a Player.
    internal static class Fleet
    {
        private const string FileName = "Yesla.cars";
        /// <summary>
        /// Tick does its host work at most once per this many unscaled seconds; Announce zeroes
        /// _nextScan so the next tick scans at once.
        /// </summary>
        private const float ScanSeconds = 1f;
        /// <summary>
        /// EnsureLoaded compares SavePath to this and reads the file only when the folder differs;
        /// Save also sets it after writing.
        /// </summary>
        private static string _loadedFrom;    // each save folder has its own Yesla.cars
        /// <summary>
        /// Unscaled time before which a host Tick returns early; 0 means scan on the next tick.
        /// </summary>
        private static float _nextScan;
        private static bool _askedForSync;    // a client asks the host once, from its first tick
        private static bool _scanned;         // the first scan has run

        // ---------------------------------------------------------------- types
        // Default plate, never saved.
        private static Rec NewRec(string guid, string owner)
        {
            // Plate stays empty, so PlateText shows DefaultPlate until SetPlate stores custom
            // text.
            return new Rec { Owner = owner, DefaultPlate = Plate.Default(guid) };
        }

        /// <summary>
        /// One car's state, used by both maps: ByGuid on the host, read from and written to the
        /// file, and ById on each machine, rebuilt from the broadcast payload.
        /// </summary>
        internal sealed class Rec
        {
            internal string Owner = string.Empty;
            internal bool Locked;
            internal bool Sentry;
            internal string Plate = string.Empty;        // custom text, empty = the default
            internal string DefaultPlate = string.Empty; // not saved, sent with the records

            /// <summary>
            /// Example: with Plate empty and DefaultPlate 'ABC' this gives 'ABC'; once Plate is 'X'
            /// it gives 'X'.
            /// </summary>
            internal string PlateText { get { return Plate.Length > 0 ? Plate : DefaultPlate; } }

            // Everything but the GUID, which is the record's key.
            internal bool Same(Rec o)
            {
                // ApplyState uses this to decide whether a received payload changed anything; a
                // null argument counts as different.
                return o != null && o.Owner == Owner && o.Locked == Locked && o.Sentry == Sentry
                    && o.Plate == Plate && o.DefaultPlate == DefaultPlate;
            }
        }

        // ---------------------------------------------------------------- the record
        private static readonly Dictionary<string, Rec> ByGuid = new Dictionary<string, Rec>();  // host file
        /// <summary>
        /// Replaced as a whole by ApplyState, so it holds only the cars in the last applied
        /// payload.
        /// </summary>
        private static readonly Dictionary<int, Rec> ById = new Dictionary<int, Rec>();  // any client: by network id
        /// <summary>
        /// Last payload sent; Broadcast(false) skips sending when the new text equals it. After
        /// Reset an empty payload is therefore not sent unless forced.
        /// </summary>
        private static string _lastBroadcast = string.Empty;

        // Wire change detector for listeners: bumps whenever the records actually move.
        internal static event Action Changed;
        /// <summary>
        /// Incremented only by ApplyState after a real change, so a listener can compare a stored
        /// value to tell whether the records moved since it last looked.
        /// </summary>
        internal static int Revision { get; private set; }

        // A client's (or the host's own) record for a car, by its network id.
        internal static Rec For(LandVehicle car)
        {
            if (car == null) return null;
            int netId = NetId(car);
            Rec rec;
            // A car without a network id gets -1 from NetId and so never matches a record.
            return netId >= 0 && ById.TryGetValue(netId, out rec) ? rec : null;
        }

        internal static bool IsMine(LandVehicle car)
        {
            Rec rec = For(car);
            string code = MyCode();
            // False when there is no local player or no player code, so an empty Owner cannot
            // match.
            return rec != null && code.Length > 0 && rec.Owner == code;
        }

        internal static string MyCode()
        {
            Player player = Player.Local;
            // Empty string rather than null, so callers can test Length.
            return player != null ? (player.PlayerCode ?? string.Empty) : string.Empty;
        }

        // ---------------------------------------------------------------- network ids
        internal static int NetId(LandVehicle car)
        {
            // Any exception is logged and turned into -1, the value the callers treat as no id.
            try
            {
                return car.NetworkObject != null ? car.NetworkObject.ObjectId : -1;
            }
            catch (Exception e)
            {
                Core.Log.Warning("[Fleet] no network id for " + car.name + ": " + e.Message);
                return -1;
            }
        }

        // The car with this FishNet object id, wherever this machine sees it.
        internal static LandVehicle FindById(int id)
        {
            // Linear search calling NetId on each vehicle; null when the VehicleManager does not
            // exist yet.
            var all = AllVehicles();
            if (all == null) return null;
            for (int i = 0; i < all.Count; i++)
            {
                LandVehicle car = all[i];
                if (car != null && NetId(car) == id) return car;
            }
            return null;
        }

        // The local player's Yeslas in this session.
        internal static List<LandVehicle> MyCars()
        {
            var cars = new List<LandVehicle>();
            var all = AllVehicles();
            // An empty list, not null, when no VehicleManager exists.
            if (all == null) return cars;
            for (int i = 0; i < all.Count; i++)
            {
                LandVehicle car = all[i];
                // IsMine reads ById, so on a client this list stays empty until the first cars
                // payload has been applied.
                if (car != null && car.IsPlayerOwned && Phone.YeslaApp.IsYesla(car) && IsMine(car))
                    cars.Add(car);
            }
            return cars;
        }

        // ---------------------------------------------------------------- claims (host side)

        internal static Il2CppSystem.Collections.Generic.List<LandVehicle> AllVehicles()
        {
            // Null when the VehicleManager singleton is not up; each caller checks for that before
            // iterating.
            return NetworkSingleton<VehicleManager>.InstanceExists
                ? NetworkSingleton<VehicleManager>.Instance.AllVehicles
                : null;
        }

        // Host only.
        internal static void Claim(LandVehicle car, string owner, string why)
        {
            if (!YeslaNet.IsHost)
            {
                Core.Log.Warning("[Fleet] claim on a client ignored - the host records owners.");
                return;
            }
            if (car == null || string.IsNullOrEmpty(owner))
            {
                Core.Log.Warning("[Fleet] claim without a car or owner (" + why + ") ignored.");
                return;
            }
            // The GUID text keys ByGuid and the file. Any existing record for it is replaced by a
            // fresh one, so earlier lock, sentry and plate values are dropped.
            string guid = car.GUID.ToString();
            ByGuid[guid] = NewRec(guid, owner);
            Core.Log.Msg("[Fleet] " + car.VehicleName + " " + guid.Substring(0, 6) + " now belongs to "
                + owner + " (" + why + ").");
            Save();
            // Forced, so clients are sent the records even if the payload text happens to match
            // the last one sent.
            Broadcast(true);
        }

        // A purchase is announced to the host, which gives the next new Yesla to the buyer.
        private struct Announcement
        {
            internal string Buyer;
            internal float At;
        }

        /// <summary>
        /// Buyers in arrival order. Tick hands each new unrecorded Yesla to the front buyer and
        /// drops buyers older than ClaimSeconds.
        /// </summary>
        private static readonly Queue<Announcement> Pending = new Queue<Announcement>();
        /// <summary>
        /// Both the lifetime of an announcement and the wait before an unannounced Yesla goes to
        /// the host.
        /// </summary>
        private const float ClaimSeconds = 10f;

        internal static void Announce(string buyer)
        {
            if (string.IsNullOrEmpty(buyer))
            {
                Core.Log.Warning("[Fleet] purchase announcement without a buyer ignored.");
                return;
            }
            // Stamped with unscaled time, the same clock Tick compares against.
            Pending.Enqueue(new Announcement { Buyer = buyer, At = UnityEngine.Time.unscaledTime });
            Core.Log.Msg("[Fleet] " + buyer + " is buying a Yesla - the next new one is theirs.");
            _nextScan = 0f;
        }

        // Host side: the owner changes the lock or sentry flag.
        internal static string Set(LandVehicle car, string requester, bool? locked, bool? sentry)
        {
            // Returns null on success and an error text otherwise.
            if (!YeslaNet.IsHost) return "only the host changes a car";
            Rec rec;
            if (!ByGuid.TryGetValue(car.GUID.ToString(), out rec)) return "the car has no owner record";
            if (rec.Owner != requester) return "not the owner";
            // Computed before the assignment, so the chirp goes out only when the lock state
            // actually flips; sending the same value again chirps nothing.
            bool lockChanged = locked.HasValue && locked.Value != rec.Locked;
            if (locked.HasValue) rec.Locked = locked.Value;
            if (sentry.HasValue) rec.Sentry = sentry.Value;
            if (lockChanged) YeslaNet.ToAll(
                "chirp", new[] { NetId(car).ToString(CultureInfo.InvariantCulture), rec.Locked ? "1" : "0" });
            Core.Log.Msg("[Fleet] " + car.VehicleName + " " + Short(car)
                + ": locked=" + rec.Locked + " sentry=" + rec.Sentry + " (by " + requester + ").");
            Save();
            // Sentry changes reach clients only through this broadcast.
            Broadcast(true);
            return null;
        }

        // The custom way of addressing the car; empty text puts the default back.
        internal static string SetPlate(LandVehicle car, string requester, string text)
        {
            if (!YeslaNet.IsHost) return "only the host changes a car";
            Rec rec;
            if (!ByGuid.TryGetValue(car.GUID.ToString(), out rec)) return "the car has no owner record";
            if (rec.Owner != requester) return "not the owner";
            // If the cleaned text is empty, PlateText falls back to DefaultPlate and the log marks
            // the plate as factory.
            rec.Plate = Plate.Clean(text);
            Core.Log.Msg("[Fleet] " + car.VehicleName + " " + Short(car) + ": plate '" + rec.PlateText + "'"
                + (rec.Plate.Length == 0 ? " (factory)" : string.Empty) + " (by " + requester + ").");
            Save();
            Broadcast(true);
            return null;
        }

        // The host's saved record for a car.
        internal static Rec HostRec(LandVehicle car)
        {
            Rec rec;
            // Unlike For, this reads the host's GUID map, which is filled only on the host by
            // EnsureLoaded, claims and Tick.
            return car != null && ByGuid.TryGetValue(car.GUID.ToString(), out rec) ? rec : null;
        }

        // ---------------------------------------------------------------- host tick
        internal static void Tick()
        {
            if (!YeslaNet.IsHost)
            {
                // One ask per join, from the first tick with a local Player.
                if (!_askedForSync && Player.Local != null)
                {
                    _askedForSync = true;
                    // The request carries the local player code.
                    YeslaNet.ToHost("req.sync", new[] { MyCode() });
                }
                return; // the host owns the records
            }
            float now = UnityEngine.Time.unscaledTime;
            // Throttle: at most one scan per ScanSeconds of unscaled time.
            if (now < _nextScan) return;
            _nextScan = now + ScanSeconds;

            // Loads the save file before any claim, so recorded cars are not taken as new; a
            // different save folder triggers a fresh load.
            EnsureLoaded();
            var all = AllVehicles();
            if (all == null) return;
            string me = MyCode();
            // Without the host's own player code the scan stops here, before announcements expire
            // and before Broadcast.
            if (me.Length == 0) return;

            // Example: an announcement at 100 s is still kept at 110 s, since the difference of 10
            // is not above ClaimSeconds, and is dropped at the first scan after 110 s.
            while (Pending.Count > 0 && now - Pending.Peek().At > ClaimSeconds)
            {
                Announcement expired = Pending.Dequeue();
                Core.Log.Warning("[Fleet] the Yesla purchase announced by " + expired.Buyer
                    + " never showed up as a car - announcement dropped.");
            }

            for (int i = 0; i < all.Count; i++)
            {
                LandVehicle car = all[i];
                if (car == null || !car.IsPlayerOwned || !Phone.YeslaApp.IsYesla(car)) continue;
                string guid = car.GUID.ToString();
                if (ByGuid.ContainsKey(guid)) continue;
                // The front buyer takes the first unrecorded Yesla in AllVehicles order; Claim
                // saves and force-broadcasts by itself.
                if (Pending.Count > 0) Claim(car, Pending.Dequeue().Buyer, "bought at the dealership");
                else
                {
                    // A Yesla without a record and no buyer waiting is the host's. After the
                    // first scan it is given ClaimSeconds first, in case an announcement is
                    // still on its way.
                    if (_scanned)
                    {
                        float discovered;
                        // The first sighting only records the time. Example: first seen at 50 s, a
                        // Yesla stays unclaimed on scans before 60 s and goes to the host at the
                        // first scan from 60 s on, unless a buyer is queued by then.
                        if (!FirstSeen.TryGetValue(guid, out discovered))
                        {
                            FirstSeen[guid] = now;
                            continue;
                        }
                        if (now - discovered < ClaimSeconds) continue;
                    }
                    // Written directly rather than through Claim, so nothing is forced here; the
                    // Broadcast(false) below sends it, since the payload now holds a new record.
                    ByGuid[guid] = NewRec(guid, me);
                    Core.Log.Msg("[Fleet] " + car.VehicleName + " " + guid.Substring(0, 6)
                        + " had no owner record - it belongs to the host (" + me + ").");
                    Save();
                }
            }
            // Set only after the loop, so every unrecorded Yesla on the first scan goes to the
            // host without the wait.
            _scanned = true;
            // Unforced: clients get a message only when the payload text changed since the last
            // send.
            Broadcast(false);
        }

        // cars: netId,owner,locked,sentry,plate,defaultplate;netId,... for every recorded Yesla.
        internal static void Broadcast(bool force)
        {
            // Built from the vehicles present now, in AllVehicles order, so recorded cars not in
            // the scene are left out.
            var sb = new StringBuilder();
            var all = AllVehicles();
            if (all != null)
            {
                for (int i = 0; i < all.Count; i++)
                {
                    LandVehicle car = all[i];
                    // Unlike Tick, this does not check IsPlayerOwned; having a record decides
                    // inclusion.
                    if (car == null || !Phone.YeslaApp.IsYesla(car)) continue;
                    Rec rec;
                    if (!ByGuid.TryGetValue(car.GUID.ToString(), out rec)) continue;
                    if (sb.Length > 0) sb.Append(';');
                    // Example: car 12 owned by P, locked, sentry off, no custom plate gives
                    // '12,P,1,0,,D', where D is its default plate.
                    sb.Append(NetId(car)).Append(',').Append(rec.Owner).Append(',')
                        .Append(rec.Locked ? 1 : 0).Append(',').Append(rec.Sentry ? 1 : 0).Append(',')
                        .Append(rec.Plate).Append(',').Append(rec.DefaultPlate);
                }
            }
            string payload = sb.ToString();
            if (!force && payload == _lastBroadcast) return; // only changes, unless forced
            _lastBroadcast = payload;
            YeslaNet.ToAll("cars", new[] { payload });
        }

        internal static void ApplyState(string payload)
        {
            // Built separately and swapped into ById only if it differs, so a repeated payload
            // leaves the map and Revision untouched.
            var next = new Dictionary<int, Rec>();
            // Null is read as an empty payload, giving an empty record set; empty segments between
            // semicolons are skipped.
            foreach (string entry in (payload ?? string.Empty).Split(
                new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] f = entry.Split(',');
                int netId;
                // Id, owner, locked and sentry are required; missing plate or default plate fields
                // become empty.
                if (f.Length < 4 || !int.TryParse(f[0], out netId)) { Core.Log.Warning("[Fleet] unreadable car record '" + entry + "' skipped."); continue; }
                // A repeated network id keeps its last entry.
                next[netId] = new Rec
                {
                    Owner = f[1],
                    Locked = f[2] == "1",
                    Sentry = f[3] == "1",
                    Plate = f.Length > 4 ? f[4] : string.Empty,
                    DefaultPlate = f.Length > 5 ? f[5] : string.Empty,
                };
            }
            // Only real changes are worth a log line and a listener call.
            bool changed = next.Count != ById.Count;
            // With equal counts, every new key must exist in ById with Same values; if all do, no
            // old key can be missing either.
            if (!changed)
            {
                foreach (KeyValuePair<int, Rec> row in next)
                {
                    Rec old;
                    if (!ById.TryGetValue(row.Key, out old) || !old.Same(row.Value)) { changed = true; break; }
                }
            }
            if (!changed) return;
            // Cleared and refilled, since the readonly map is shared by For, IsMine and Describe.
            ById.Clear();
            foreach (KeyValuePair<int, Rec> row in next) ById[row.Key] = row.Value;
            Revision++;
            Core.Log.Msg("[Fleet] car records: " + (payload.Length > 0 ? payload : "none")
                + " (I am " + MyCode() + ").");
            // A listener exception is logged rather than passed to the caller; the records are
            // already updated, and later listeners in the chain are not called.
            try { Changed?.Invoke(); }
            catch (Exception e) { Core.Log.Error("[Fleet] a change listener failed: " + e); }
        }

        // ---------------------------------------------------------------- persistence
        private static void EnsureLoaded()
        {
            string path = SavePath();
            // Runs on each host scan but reads the file only when the save folder changes; with no
            // path the current records stay.
            if (path == null || path == _loadedFrom) return;
            // Set before reading, so a file that fails to read is not retried on later scans.
            _loadedFrom = path;
            ByGuid.Clear();
            if (!File.Exists(path)) { Core.Log.Msg("[Fleet] no " + FileName + " in this save yet."); return; }
            try
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    // Line format GUID|owner|locked|sentry|plate; lines with fewer than four
                    // fields or an empty GUID are skipped, and a later line with the same GUID
                    // replaces an earlier one.
                    string[] f = line.Split('|');
                    if (f.Length < 4 || f[0].Length == 0) continue;
                    // DefaultPlate is recomputed from the GUID because the file never stores it.
                    ByGuid[f[0]] = new Rec { Owner = f[1], Locked = f[2] == "1", Sentry = f[3] == "1",
                        Plate = f.Length > 4 ? Plate.Clean(f[4]) : string.Empty,
                        DefaultPlate = Plate.Default(f[0]) };
                }
                Core.Log.Msg("[Fleet] loaded " + ByGuid.Count + " car record(s) from " + path + ".");
            }
            catch (Exception e) { Core.Log.Error("[Fleet] could not read " + path + ": " + e.Message); }
        }

        private static void Save()
        {
            string path = SavePath();
            if (path == null) { Core.Log.Warning("[Fleet] no save folder - the car records stay in memory."); return; }
            try
            {
                var sb = new StringBuilder();
                // The whole map is rewritten, one line per record, in the format EnsureLoaded
                // reads.
                foreach (KeyValuePair<string, Rec> row in ByGuid)
                    sb.Append(row.Key).Append('|').Append(row.Value.Owner).Append('|')
                        .Append(row.Value.Locked ? 1 : 0).Append('|').Append(row.Value.Sentry ? 1 : 0)
                        .Append('|').Append(row.Value.Plate).Append('\n');
                File.WriteAllText(path, sb.ToString());
                // Marks this folder as loaded, so EnsureLoaded does not clear and reread the file.
                _loadedFrom = path;
            }
            catch (Exception e) { Core.Log.Error("[Fleet] could not write " + path + ": " + e.Message); }
        }

        private static string SavePath()
        {
            // Null when there is no LoadManager or no existing game folder; Save then keeps
            // records in memory only.
            if (!Singleton<LoadManager>.InstanceExists) return null;
            string folder = Singleton<LoadManager>.Instance.LoadedGameFolderPath;
            return !string.IsNullOrEmpty(folder) && Directory.Exists(folder)
                ? Path.Combine(folder, FileName)
                : null;
        }

        private static string Short(LandVehicle car)
        {
            // First six characters of the GUID text, used in log lines.
            return car.GUID.ToString().Substring(0, 6);
        }

        // ---------------------------------------------------------------- reset / help
        // A new session starts from nothing.
        internal static void Reset()
        {
            // Clears both maps and the flags, so the next host tick reloads the save file and the
            // next client tick asks for a sync again; Revision and Changed listeners are kept.
            ByGuid.Clear(); ById.Clear();
            _loadedFrom = null; _lastBroadcast = string.Empty; _askedForSync = false; _scanned = false;
            Pending.Clear(); FirstSeen.Clear();
            _nextScan = 0f;
        }

        internal static string Describe()
        {
            // Lists ById, the network-id view, not the host's file records.
            var sb = new StringBuilder("fleet me=" + MyCode() + " host=" + YeslaNet.IsHost);
            foreach (KeyValuePair<int, Rec> row in ById)
                sb.Append(" [#" + row.Key + " owner=" + row.Value.Owner
                    + " locked=" + row.Value.Locked + " sentry=" + row.Value.Sentry
                    + " plate=" + row.Value.PlateText + "]");
            return sb.ToString();
        }

        // Who an inspected car belongs to and the network id it rides.
        internal static string Describe(LandVehicle car)
        {
            if (car == null) return "no car";
            Rec rec = For(car);
            // Owner reads 'unknown' when this machine has no record for the car's network id.
            return car.VehicleName + " #" + NetId(car) + " owner=" + ((rec != null ? rec.Owner : null) ?? "unknown")
                + " me=" + MyCode()
                + (rec != null ? " locked=" + rec.Locked + " sentry=" + rec.Sentry + " plate='" + rec.PlateText + "'" : string.Empty);
        }

        // When the host first saw a Yesla without a record.
        private static readonly Dictionary<string, float> FirstSeen = new Dictionary<string, float>();

    }
}
