/*
 * Keeps sentry and plate settings for the mod's cars and shares them in multiplayer, while owner
 * and lock come from the Chassis API. On the host, Tick scans vehicles about once a second, keeps
 * one record per car GUID in ByGuid, saves the records to Yesla.cars in the loaded save folder and
 * broadcasts them keyed by network id. Followers ask once for a sync and fill ById through
 * ApplyState. SetSentry and SetPlate change a record only on the host and only for its owner, then
 * save and broadcast at once. Init hooks Chassis so that older Yesla.cars owners migrate into it,
 * and Changed with Revision signal changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Chassis.Api;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using Yesla.Phone;

namespace Yesla.Vehicle;

// The two things Chassis does not keep: the sentry, and the plate.
internal static class Fleet
{
    /// <summary>
    /// One car's settings. Owner and Locked are copies refreshed from Chassis, and Plate is custom
    /// text where empty means the DefaultPlate derived from the GUID.
    /// </summary>
    internal sealed class Rec
    {
        internal string Owner = string.Empty;
        internal bool Locked;
        internal bool Sentry;
        internal string Plate = string.Empty;
        internal string DefaultPlate = string.Empty;
        internal string PlateText => Plate.Length > 0 ? Plate : DefaultPlate;
        /// <summary>
        /// Field-by-field equality that ApplyState uses to skip unchanged broadcasts.
        /// </summary>
        internal bool Same(Rec o) => o != null && o.Owner == Owner && o.Locked == Locked && o.Sentry == Sentry && o.Plate == Plate && o.DefaultPlate == DefaultPlate;
    }

    private const string FileName = "Yesla.cars";
    /// <summary>
    /// Host scan period, in unscaled seconds.
    /// </summary>
    private const float ScanSeconds = 1f;

    // host: the <car GUID> -> record dictionary
    private static readonly Dictionary<string, Rec> ByGuid = new();
    // the vehicle network id -> record dictionary, from the host's broadcast
    private static readonly Dictionary<int, Rec> ById = new();
    /// <summary>
    /// _loadedFrom is the save path that ByGuid was last read from or written to. _lastBroadcast is
    /// the last payload sent, so unchanged state is not resent. _askedForSync makes a follower
    /// request a sync only once.
    /// </summary>
    private static string _loadedFrom;
    private static float _nextScan;
    private static string _lastBroadcast = string.Empty;
    private static bool _askedForSync;
    // set when FromChassis finds a new owner or lock, so the next scan saves it
    private static bool _unsaved;

    /// <summary>
    /// The default plate is computed from the GUID, so it is never written to the file.
    /// </summary>
    private static Rec NewRec(string guid, string owner) => new() { Owner = owner, DefaultPlate = Plate.Default(guid) };

    /// <summary>
    /// Raised after owners change in Chassis or after a follower applies new records. Revision
    /// increases at the same points.
    /// </summary>
    internal static event Action Changed;
    // counts the changes applied
    internal static int Revision { get; private set; }

    internal static void Init()
    {
        // ours first; an earlier resolver answers the cars Yesla.cars does not know
        var earlier = ChassisApi.ResolveUnknownOwner;
        // Returns our record when Import finds one, and otherwise asks the resolver that was
        // installed before, if there was one.
        ChassisApi.ResolveUnknownOwner = lv => Import(lv) ?? earlier?.Invoke(lv);
        ChassisApi.OwnersChanged += () => { Revision++; Raise(); };
        Core.Log.Msg("[Fleet] owners and locks come from Chassis; Yesla.cars records are imported for cars Chassis does not know yet.");
    }

    // the migration: an existing Yesla.cars record is handed to Chassis the first time that car shows up.
    private static OwnerRecord Import(LandVehicle car)
    {
        // Only Yesla cars with a stored, non-empty owner are handed over, and the result carries
        // only owner and lock.
        if (car == null || !YeslaApp.IsYesla(car)) return null;
        EnsureLoaded();
        if (!ByGuid.TryGetValue(car.GUID.ToString(), out var r) || r.Owner.Length == 0) return null;
        Core.Log.Msg("[Fleet] " + car.VehicleName + " " + Short(car) + ": owner " + r.Owner + (r.Locked ? ", locked" : string.Empty) + " handed to Chassis from Yesla.cars.");
        return new OwnerRecord { Owner = r.Owner, Locked = r.Locked };
    }

    // owners and locks come from Chassis; sentry and plate stay in the Yesla.cars record
    internal static Rec For(LandVehicle car)
    {
        if (car == null) return null;
        var id = NetId(car);
        // Reads the broadcast map ById by network id, so it returns null until a broadcast listing
        // this car has been applied. Owner and lock are then refreshed from Chassis.
        return id >= 0 && ById.TryGetValue(id, out var r) ? FromChassis(car, r) : null;
    }

    internal static bool IsMine(LandVehicle car) => car != null && ChassisApi.IsMine(car);

    internal static string MyCode() => ChassisApi.LocalPlayerCode ?? string.Empty;

    /// <summary>
    /// Overwrites the record's owner and lock with the current Chassis values in place. If either
    /// differed, it sets _unsaved so the host's next scan writes the file.
    /// </summary>
    private static Rec FromChassis(LandVehicle car, Rec r)
    {
        var owner = ChassisApi.OwnerOf(car);
        var locked = ChassisApi.IsLocked(car);
        if (r.Owner != owner || r.Locked != locked) _unsaved = true;
        r.Owner = owner;
        r.Locked = locked;
        return r;
    }

    internal static int NetId(LandVehicle car)
    {
        // -1 means no network id: the car has no NetworkObject or reading it threw.
        try { return car.NetworkObject != null ? car.NetworkObject.ObjectId : -1; }
        catch (Exception e) { Core.Log.Warning("[Fleet] no network id for " + car.name + ": " + e.Message); return -1; }
    }

    /// <summary>
    /// Linear search over all vehicles comparing network ids. Returns null when none matches or
    /// there is no vehicle manager.
    /// </summary>
    internal static LandVehicle FindById(int id)
    {
        var all = AllVehicles();
        if (all == null) return null;
        for (int i = 0; i < all.Count; i++)
        {
            var car = all[i];
            if (car != null && NetId(car) == id) return car;
        }
        return null;
    }

    // the local player's own Yesla cars
    internal static System.Collections.Generic.List<LandVehicle> MyCars()
    {
        // Returns an empty list, never null, when there is no vehicle manager.
        var list = new System.Collections.Generic.List<LandVehicle>();
        var all = AllVehicles();
        if (all == null) return list;
        for (int i = 0; i < all.Count; i++)
        {
            var car = all[i];
            if (car != null && car.IsPlayerOwned && YeslaApp.IsYesla(car) && IsMine(car)) list.Add(car);
        }
        return list;
    }

    internal static Il2CppSystem.Collections.Generic.List<LandVehicle> AllVehicles()
        => !NetworkSingleton<VehicleManager>.InstanceExists ? null : NetworkSingleton<VehicleManager>.Instance.AllVehicles;

    // host: sets the sentry setting - only the owner's request counts.
    internal static string SetSentry(LandVehicle car, string requester, bool on)
    {
        // Returns null on success and otherwise a reason. The requester's code must equal the
        // record's owner as just refreshed from Chassis.
        if (!Net.YeslaNet.IsHost) return "only the host changes a car";
        var r = HostRec(car);
        if (r == null) return "the car has no record";
        if (r.Owner != requester) return "not the owner";
        r.Sentry = on;
        Core.Log.Msg("[Fleet] " + car.VehicleName + " " + Short(car) + ": sentry=" + r.Sentry + " (by " + requester + ").");
        Save();
        // Forced, so followers get the update even when the payload matches the last one sent.
        Broadcast(true);
        return null;
    }

    // host: sets a car's plate text - '' puts back the car's own plate; only the owner's request counts.
    internal static string SetPlate(LandVehicle car, string requester, string text)
    {
        if (!Net.YeslaNet.IsHost) return "only the host changes a car";
        var r = HostRec(car);
        if (r == null) return "the car has no record";
        if (r.Owner != requester) return "not the owner";
        // The cleaned text is stored. When it is empty, PlateText falls back to DefaultPlate and
        // the log marks the plate as factory.
        r.Plate = Plate.Clean(text);
        Core.Log.Msg("[Fleet] " + car.VehicleName + " " + Short(car) + ": plate '" + r.PlateText + "'" + (r.Plate.Length == 0 ? " (factory)" : string.Empty) + " (by " + requester + ").");
        Save();
        Broadcast(true);
        return null;
    }

    /// <summary>
    /// Host-side lookup by GUID in ByGuid, refreshed from Chassis. Returns null for cars the scan
    /// has not recorded.
    /// </summary>
    internal static Rec HostRec(LandVehicle car)
        => car != null && ByGuid.TryGetValue(car.GUID.ToString(), out var r) ? FromChassis(car, r) : null;

    internal static void Tick()
    {
        if (!Net.YeslaNet.IsHost)
        {
            // followers ask for the records once, as soon as they are in-game
            if (!_askedForSync && Player.Local != null) { _askedForSync = true; Net.YeslaNet.ToHost("req.sync", MyCode()); }
            return;
        }
        // Unscaled time keeps the one-second cadence when the game's time scale changes.
        float now = UnityEngine.Time.unscaledTime;
        if (now < _nextScan) return;
        _nextScan = now + ScanSeconds;
        EnsureLoaded();
        var all = AllVehicles();
        if (all == null) return;
        bool changed = false;
        for (int i = 0; i < all.Count; i++)
        {
            var car = all[i];
            // Only player-owned Yesla cars with a non-empty Chassis owner get a record. Existing
            // records are never removed here.
            if (car == null || !car.IsPlayerOwned || !YeslaApp.IsYesla(car)) continue;
            var owner = ChassisApi.OwnerOf(car);
            if (owner.Length == 0) continue;
            var guid = car.GUID.ToString();
            var locked = ChassisApi.IsLocked(car);
            if (!ByGuid.TryGetValue(guid, out var r))
            {
                ByGuid[guid] = r = NewRec(guid, owner);
                r.Locked = locked;
                Core.Log.Msg("[Fleet] " + car.VehicleName + " " + Short(car) + " gets a Yesla record, owner " + owner + ".");
                changed = true;
            }
            else if (r.Owner != owner || r.Locked != locked)
            {
                r.Owner = owner;
                r.Locked = locked;
                changed = true;
            }
        }
        // Saves when this scan found a change, or when FromChassis flagged one since the last
        // save.
        if (changed || _unsaved) Save();
        // Not forced, so the message goes out only when the payload text has changed.
        Broadcast(false);
    }

    internal static void Broadcast(bool force)
    {
        var sb = new StringBuilder();
        var all = AllVehicles();
        if (all != null)
            for (int i = 0; i < all.Count; i++)
            {
                var car = all[i];
                if (car == null || !YeslaApp.IsYesla(car)) continue;
                var r = HostRec(car);
                if (r == null) continue;
                if (sb.Length > 0) sb.Append(';');
                // One record per car, fields netId,owner,locked,sentry,plate,defaultPlate, with
                // records joined by ';'. For example, a locked car with id 12, sentry off and no
                // custom plate gives 12,<owner>,1,0,,<default plate>.
                sb.Append(NetId(car)).Append(',').Append(r.Owner).Append(',').Append(r.Locked ? 1 : 0).Append(',').Append(r.Sentry ? 1 : 0).Append(',').Append(r.Plate).Append(',').Append(r.DefaultPlate);
            }
        var payload = sb.ToString();
        if (!force && payload == _lastBroadcast) return;
        _lastBroadcast = payload;
        Net.YeslaNet.ToAll("cars", payload);
    }

    // follower: applies the host's records - keyed by the car's network id
    internal static void ApplyState(string payload)
    {
        var incoming = new Dictionary<int, Rec>();
        foreach (var part in (payload ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var f = part.Split(',');
            // A record needs at least id, owner, locked and sentry. The two plate fields are
            // optional and default to empty, and a repeated id keeps its last record.
            if (f.Length < 4 || !int.TryParse(f[0], out var id)) { Core.Log.Warning("[Fleet] unreadable car record '" + part + "' skipped."); continue; }
            incoming[id] = new Rec { Owner = f[1], Locked = f[2] == "1", Sentry = f[3] == "1", Plate = f.Length > 4 ? f[4] : string.Empty, DefaultPlate = f.Length > 5 ? f[5] : string.Empty };
        }
        // ById is replaced only when the count differs or any record is new or changed, so an
        // identical broadcast neither bumps Revision nor raises Changed.
        bool changed = incoming.Count != ById.Count;
        if (!changed)
            foreach (var kv in incoming)
                if (!ById.TryGetValue(kv.Key, out var cur) || !cur.Same(kv.Value)) { changed = true; break; }
        if (!changed) return;
        ById.Clear();
        foreach (var kv in incoming) ById[kv.Key] = kv.Value;
        Revision++;
        Core.Log.Msg("[Fleet] car records: " + (!string.IsNullOrEmpty(payload) ? payload : "none") + " (I am " + MyCode() + ").");
        Raise();
    }

    private static void Raise()
    {
        // An exception from a listener is logged rather than thrown to the caller. Listeners after
        // it in the invocation list do not run for this change.
        try { Changed?.Invoke(); } catch (Exception e) { Core.Log.Error("[Fleet] a change listener failed: " + e); }
    }

    private static void EnsureLoaded()
    {
        var path = SavePath();
        // Reads the file only when the save path differs from the one last read or written, so
        // switching saves reloads the records and repeated calls cost nothing.
        if (path == null || path == _loadedFrom) return;
        _loadedFrom = path;
        // Cleared before reading, so a missing or unreadable file leaves no records from another
        // save.
        ByGuid.Clear();
        if (!File.Exists(path)) { Core.Log.Msg("[Fleet] no Yesla.cars in this save yet."); return; }
        try
        {
            foreach (var line in File.ReadAllLines(path))
            {
                var f = line.Split('|');
                // Fields are guid|owner|locked|sentry|plate. Lines with fewer than four fields or
                // an empty GUID are skipped, and a repeated GUID keeps its last line.
                if (f.Length >= 4 && f[0].Length > 0)
                {
                    // 4-part records have no plate
                    var r = NewRec(f[0], f[1]);
                    r.Locked = f[2] == "1";
                    r.Sentry = f[3] == "1";
                    r.Plate = f.Length > 4 ? Plate.Clean(f[4]) : string.Empty;
                    ByGuid[f[0]] = r;
                }
            }
            Core.Log.Msg("[Fleet] loaded " + ByGuid.Count + " car record(s) from " + path + ".");
        }
        catch (Exception e) { Core.Log.Error("[Fleet] could not read " + path + ": " + e.Message); }
    }

    private static void Save()
    {
        var path = SavePath();
        if (path == null) { Core.Log.Warning("[Fleet] no save folder - the car records stay in memory."); return; }
        try
        {
            var sb = new StringBuilder();
            // Rewrites the whole file from ByGuid. DefaultPlate is left out because NewRec
            // recomputes it from the GUID.
            foreach (var kv in ByGuid) sb.Append(kv.Key).Append('|').Append(kv.Value.Owner).Append('|').Append(kv.Value.Locked ? 1 : 0).Append('|').Append(kv.Value.Sentry ? 1 : 0).Append('|').Append(kv.Value.Plate).Append('\n');
            File.WriteAllText(path, sb.ToString());
            _unsaved = false;
            // Marks this path as loaded, so EnsureLoaded does not reread the file over the
            // in-memory records.
            _loadedFrom = path;
        }
        catch (Exception e) { Core.Log.Error("[Fleet] could not write " + path + ": " + e.Message); }
    }

    /// <summary>
    /// Null when there is no LoadManager, the loaded folder path is empty or the folder does not
    /// exist. In that case nothing is read or saved.
    /// </summary>
    private static string SavePath()
    {
        if (!LoadManager.InstanceExists) return null;
        var folder = LoadManager.Instance.LoadedGameFolderPath;
        return !string.IsNullOrEmpty(folder) && Directory.Exists(folder) ? Path.Combine(folder, FileName) : null;
    }

    /// <summary>
    /// The first six characters of the GUID text, used only to tell cars apart in log lines.
    /// </summary>
    private static string Short(LandVehicle car) => car.GUID.ToString()[..6];

    /// <summary>
    /// Debug text for every record in ById, with owner and lock refreshed from Chassis when the car
    /// can be found.
    /// </summary>
    internal static string Describe()
    {
        var sb = new StringBuilder("fleet me=" + MyCode() + " host=" + Net.YeslaNet.IsHost);
        foreach (var kv in ById)
        {
            var car = FindById(kv.Key);
            var r = car != null ? FromChassis(car, kv.Value) : kv.Value;
            sb.Append(" [#").Append(kv.Key).Append(" owner=").Append(r.Owner).Append(" locked=").Append(r.Locked).Append(" sentry=").Append(r.Sentry).Append(" plate=").Append(r.PlateText).Append(']');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Owner and lock come straight from Chassis. Sentry and plate appear only when For finds a
    /// broadcast record.
    /// </summary>
    internal static string Describe(LandVehicle car)
    {
        if (car == null) return "no car";
        var r = For(car);
        return car.VehicleName + " #" + NetId(car) + " owner=" + ChassisApi.OwnerOf(car) + " me=" + MyCode() + " locked=" + ChassisApi.IsLocked(car) + (r != null ? " sentry=" + r.Sentry + " plate='" + r.PlateText + "'" : " (no Yesla record yet)");
    }

    /// <summary>
    /// Clears all cached records and flags so the next session starts fresh. _nextScan set to 0
    /// makes the host's next Tick scan at once, and _askedForSync set to false lets a follower
    /// request again. Revision and Changed subscribers are kept.
    /// </summary>
    internal static void Reset()
    {
        ByGuid.Clear();
        ById.Clear();
        _loadedFrom = null;
        _lastBroadcast = string.Empty;
        _askedForSync = false;
        _unsaved = false;
        _nextScan = 0f;
    }
}
