/*
 * Parks one LandVehicle at a time in a parking-lot spot or at the kerb by writing its throttle and
 * steering overrides each frame, and frees spots the host holds for other cars once those cars
 * leave. Find, Nearby and ForSpot turn the scene's ParkingLots into ParkTarget candidates, and the
 * planners test routes with physics box overlaps and downward ground rays. Begin chooses between
 * backing in and nose first and fills the shared Path lists. LateTick then runs the Phase machine
 * along Path by pure pursuit. Finish or Cancel releases the car; all state is static, so Start
 * cancels any running manoeuvre.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using Yesla.Net;
using Yesla.Config;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Object = UnityEngine.Object;

namespace Yesla.Driving;

internal static class Parking
{
	/// <summary>
	/// Radius Retarget searches around the abandoned spot for a replacement.
	/// </summary>
	private const float SearchRadius = 60f;

	/// <summary>
	/// Find checks at most this many spots, nearest first, so a crowded area costs a bounded number
	/// of overlap queries.
	/// </summary>
	private const int MaxCandidates = 40;

	/// <summary>
	/// Metres. Where a lot has no EntryPoint, the entry is placed this far back from the spot along
	/// Into. It is also the axis room wanted for a nose-first line-up, and a Back phase that gets
	/// this far short counts as backed out even off the axis.
	/// </summary>
	private const float FarOut = 8f;

	/// <summary>
	/// Used only by Pursuit, which turns path curvature into a steer angle as atan(curvature ×
	/// Wheelbase).
	/// </summary>
	private const float Wheelbase = 2.9f;

	/// <summary>
	/// Pursuit aims this far along Path beyond the nearest path point; FinalLookahead is the floor
	/// when backing down the last segment.
	/// </summary>
	private const float Lookahead = 3.2f;

	private const float FinalLookahead = 2.2f;

	/// <summary>
	/// Speeds in km/h. ApproachKmh is the normal speed, CreepKmh is used within 3 m of the path end
	/// and for short moves, and ReverseKmh while backing out.
	/// </summary>
	private const float ApproachKmh = 6f;

	private const float CreepKmh = 3f;

	private const float ReverseKmh = 4f;

	/// <summary>
	/// Settle is accepted at once within GoodLateral metres and GoodHeading degrees of the spot's
	/// axis; after MaxTries retries the looser 1 m and 24 degrees suffice.
	/// </summary>
	private const float GoodLateral = 0.5f;

	private const float GoodHeading = 12f;

	private const int MaxTries = 3;

	/// <summary>
	/// A Back phase along the axis ends once the car is this many metres short of the spot and on
	/// the axis (OnAxisLateral, OnAxisHeading).
	/// </summary>
	private const float BackTo = 5f;

	/// <summary>
	/// Seconds a moving blocker may hold the car before the manoeuvre fails; WaitedGiveUp caps the
	/// total waiting over a whole manoeuvre.
	/// </summary>
	private const float BlockedGiveUp = 6f;

	private const float WaitedGiveUp = 15f;

	/// <summary>
	/// MaxTurns caps back-up-and-retry turns per manoeuvre. SameHitsGiveUp is how many consecutive
	/// stops at one obstacle make a lot spot be given up. Retarget fails once Skip holds more than
	/// MaxSpots spots.
	/// </summary>
	private const int MaxTurns = 6;

	private const int SameHitsGiveUp = 2;

	private const int MaxSpots = 3;

	/// <summary>
	/// A replacement spot in the same lot, within this many metres and reachable from where the car
	/// stands, is started at once instead of being handed back as Next.
	/// </summary>
	private const float RetargetInPlace = 14f;

	/// <summary>
	/// Approach counts the car as close when it is less than this far past the centre and less than
	/// this far aside.
	/// </summary>
	private const float MissedBy = 1.5f;

	/// <summary>
	/// A retry backs out in turning mode (a fixed TurnBack run) when the heading is more than this
	/// many degrees off; otherwise it backs straight out along the axis.
	/// </summary>
	private const float SwingHeading = 25f;

	/// <summary>
	/// Steering limit in degrees set on the car for the manoeuvre, and the angle used for full-lock
	/// commands.
	/// </summary>
	private const float ParkLock = 45f;

	private const float ArcSlack = 1.15f;

	private const float StraightIn = 2.5f;

	private const float PassLine = 3.9f;

	/// <summary>
	/// Pass-line values PlanReverse tries for each swing radius, in order. A larger value gives a
	/// larger cosine and so a shallower swing.
	/// </summary>
	private static readonly float[] PassLines = { 3.9f, 4.4f };

	/// <summary>
	/// Preferred radii for the backing arc, widest first. Any radius below the measured lock radius
	/// is skipped, and the lock radius itself is tried last.
	/// </summary>
	private static readonly float[] SwingRadii = { 6f, 5f, 4.2f };

	/// <summary>
	/// The staging path ends this far beyond the stop point along the stop facing.
	/// </summary>
	private const float StageRunOut = 2f;

	/// <summary>
	/// Staging ends as square within StageOffLine metres of the stop line and facing within about
	/// 16 degrees of it (cosine StageSquare).
	/// </summary>
	private const float StageOffLine = 0.8f;

	private const float StageSquare = 0.96f;

	/// <summary>
	/// Degrees off the target heading beyond which the car counts as facing the wrong way to back
	/// in.
	/// </summary>
	private const float NoseInFrom = 120f;

	/// <summary>
	/// A lead-in point is placed this far before the start of the staging line, and used only when
	/// it lies more than 1 m ahead of the car along the aisle.
	/// </summary>
	private const float StageLeadIn = 5f;

	/// <summary>
	/// A stationary blocker met within this distance of the stop point ends staging there instead
	/// of being waited for.
	/// </summary>
	private const float StageSteerAround = 4f;

	/// <summary>
	/// Sideways aim offset applied after a blocked stop; once the way is clear it decays at 0.5
	/// m/s.
	/// </summary>
	private const float StageNudge = 1.2f;

	private const float StageNudgeRate = 2f;

	/// <summary>
	/// Staging back-off: reverse up to StageBackOff metres, at most StageBackOffs times per
	/// manoeuvre, before retargeting.
	/// </summary>
	private const float StageBackOff = 2f;

	private const int StageBackOffs = 3;

	/// <summary>
	/// At the stop point the car may creep on up to this far when the only reason no arc fits is
	/// that the arc would be tighter than full lock.
	/// </summary>
	private const float StageDriveOn = 3.5f;

	/// <summary>
	/// Shuffle plans allowed per manoeuvre; each plan is up to three moves of the listed lengths.
	/// </summary>
	private const int MaxShuffles = 3;

	private static readonly float[] ShuffleLengths = { 0.75f, 1.5f, 2.5f, 3.5f, 5f };

	/// <summary>
	/// ArcClear stops outline-checking arc points once they are within this many metres of the spot
	/// centre along Heading.
	/// </summary>
	private const float ShuffleMouth = 4.5f;

	/// <summary>
	/// InReach treats a car still this far before the stop point, heading roughly along the stop
	/// facing, as not yet at the stop, and skips its arc test.
	/// </summary>
	private const float StageBefore = 2f;

	/// <summary>
	/// ArcFrom tries straight backing runs of 0 to this many metres in 0.25 m steps; MaxArc is the
	/// widest radius it accepts.
	/// </summary>
	private const float MaxStraightBack = 4f;

	private const float MaxArc = 12f;

	/// <summary>
	/// Distance out along Into of the line-up point used when a reverse target has no single arc.
	/// </summary>
	private const float ReverseLineUp = 5.5f;

	/// <summary>
	/// Distance backed in turning mode before the route is planned again.
	/// </summary>
	private const float TurnBack = 3f;

	private const float AlignExtra = 3f;

	private const float OnAxisLateral = 0.35f;

	private const float OnAxisHeading = 6f;

	/// <summary>
	/// The plain kerb target lies KerbAhead metres ahead of the car and KerbShift metres to its
	/// right.
	/// </summary>
	private const float KerbShift = 0.7f;

	private const float KerbAhead = 8f;

	/// <summary>
	/// InReach declines targets farther than this flat distance.
	/// </summary>
	internal const float HandOver = 25f;

	internal const float HandOverKmh = 12f;

	/// <summary>
	/// HostTick keeps a held spot while the car is within this distance plus half its length of the
	/// alignment point.
	/// </summary>
	private const float LeaveDistance = 5f;

	/// <summary>
	/// Cache filled on first use by AllLots and cleared by Reset.
	/// </summary>
	private static readonly List<ParkingLot> Lots = new List<ParkingLot>();

	private static bool _lotsFound;

	/// <summary>
	/// PlanReverse needs this much clear axis room in front of the spot.
	/// </summary>
	private const float MinReverseRoom = 6f;

	/// <summary>
	/// Verge: a ground rise above this height marks the kerb, searched up to VergeSearch metres to
	/// the right; the target centre sits VergeOnto beyond it.
	/// </summary>
	private const float VergeRise = 0.07f;

	private const float VergeSearch = 7f;

	private const float VergeOnto = 0.1f;

	/// <summary>
	/// InReach needs a clear run to the point this far in front of the spot along Into.
	/// </summary>
	private const float AisleOut = 4.5f;

	/// <summary>
	/// Margin Outline adds all round the car's bounding box; OutlineUpTo is the arc angle in
	/// degrees up to which turns are outline-checked.
	/// </summary>
	private const float OutlineMargin = 0.25f;

	private const float OutlineUpTo = 60f;

	/// <summary>
	/// Extra half-width on each side of the swept box in Corridor.
	/// </summary>
	private const float CorridorMargin = 0.15f;

	/// <summary>
	/// Last blocking reason InReach logged; it writes a log line only when the reason changes.
	/// </summary>
	private static string _reachBlock = string.Empty;

	/// <summary>
	/// KerbOnRun flags a height step larger than KerbStep between samples taken at most KerbSample
	/// apart.
	/// </summary>
	private const float KerbStep = 0.12f;

	private const float KerbSample = 0.25f;

	/// <summary>
	/// Car of the running manoeuvre; null means idle. _done is called once by Finish and dropped by
	/// Cancel.
	/// </summary>
	private static LandVehicle _car;

	private static ParkTarget _target;

	private static Action<bool, string> _done;

	private static Phase _phase;

	/// <summary>
	/// Route the pursuit follows to the spot centre. The planners write into it, and AimPoint
	/// advances _seg along it.
	/// </summary>
	private static readonly List<Vector3> Path = new List<Vector3>();

	/// <summary>
	/// Reverse arc from the staging stop into the spot, kept by PlanReverse as a fallback for
	/// StartIn.
	/// </summary>
	private static readonly List<Vector3> ReversePath = new List<Vector3>();

	/// <summary>
	/// Forward route to the staging stop, which Begin appends to Path.
	/// </summary>
	private static readonly List<Vector3> StagePath = new List<Vector3>();

	/// <summary>
	/// Staging stop point, the chosen aisle direction and the car's facing there. PlanReverse
	/// writes them; the Stage phase and InReach read them.
	/// </summary>
	private static Vector3 _stage;

	private static Vector3 _aisle;

	private static Vector3 _stageFacing;

	/// <summary>
	/// Swing angle in degrees and radius of the chosen reverse arc, kept for the logs.
	/// </summary>
	private static float _swing;

	private static float _arc;

	/// <summary>
	/// +1 when the manoeuvre ends driving forward into the spot, −1 when it ends backing in. It
	/// scales the speeds and the pursuit in Approach and Back.
	/// </summary>
	private static float _dir = 1f;

	/// <summary>
	/// Index of the Path segment the car is on; AimPoint only ever moves it forward.
	/// </summary>
	private static int _seg;

	/// <summary>
	/// Retries after missing the spot; Begin resets it, together with _turns for back-up turns.
	/// </summary>
	private static int _tries;

	private static int _turns;

	/// <summary>
	/// Consecutive stops at the same obstacle key, counted by Hit.
	/// </summary>
	private static int _sameHits;

	private static string _lastHit = string.Empty;

	/// <summary>
	/// Back-phase mode: true backs a fixed TurnBack distance from _backFrom, false backs out along
	/// the axis.
	/// </summary>
	private static bool _turning;

	private static Vector3 _backFrom;

	/// <summary>
	/// Per-phase timers reset by SetPhase. _waited is not reset there and adds up over the whole
	/// manoeuvre.
	/// </summary>
	private static float _phaseTime;

	private static float _blockedFor;

	private static string _blockedBy = string.Empty;

	private static float _waited;

	private static float _stillFor;

	private static float _stuckFor;

	/// <summary>
	/// Last steer command in the range −1 to 1, rate-limited by Steer.
	/// </summary>
	private static float _steer;

	/// <summary>
	/// Native pointers of spots given up on. Retarget adds to it and only Forget clears it.
	/// </summary>
	private static readonly HashSet<nint> Skip = new HashSet<nint>();

	private static bool _wokeUp;

	/// <summary>
	/// Sideways aim offset in metres; a positive value moves the aim to the left of the car.
	/// </summary>
	private static float _nudge;

	private static bool _stageBacking;

	private static bool _drivingOn;

	/// <summary>
	/// Accumulators of distance and yaw for MeasureLock.
	/// </summary>
	private static float _lockDist;

	private static float _lockYaw;

	/// <summary>
	/// Measured full-lock radius at the rear axle. It starts at 5 m, is kept within 3 to 8 m, and
	/// carries over between manoeuvres.
	/// </summary>
	private static float _lockRadius = 5f;

	private const float LockSlack = 1.08f;

	private static Vector3 _lockFwd;

	private static bool _lockFwdValid;

	/// <summary>
	/// Seconds Stage may take, set by Begin from the length of the staging path.
	/// </summary>
	private static float _stageBudget = 15f;

	/// <summary>
	/// Index into Moves of the short move being driven in Shuffle.
	/// </summary>
	private static int _move;

	private static readonly List<Move> Moves = new List<Move>();

	/// <summary>
	/// All 30 candidate moves: two directions, three steer settings and five lengths.
	/// </summary>
	private static readonly List<Move> Primitives = new List<Move>();

	private static int _shuffles;

	/// <summary>
	/// Scratch lists. ArcProbe receives the arc planned by ArcClear, and SavedPath holds Path while
	/// ArcFrom borrows it.
	/// </summary>
	private static readonly List<Vector3> ArcProbe = new List<Vector3>();

	private static readonly List<Vector3> SavedPath = new List<Vector3>();

	/// <summary>
	/// Pose at the start of the current short move, used to measure distance driven and turn made.
	/// </summary>
	private static Vector3 _moveFrom;

	private static Vector3 _moveFwd;

	private static Vector3 _driveOnFrom;

	/// <summary>
	/// Back-offs used during staging, capped by StageBackOffs.
	/// </summary>
	private static int _stageBackOffs;

	/// <summary>
	/// HeadOn: within HeadOnAngle degrees and HeadOnLateral metres of the axis, the car parks nose
	/// first.
	/// </summary>
	private const float HeadOnAngle = 25f;

	private const float HeadOnLateral = 1.2f;

	/// <summary>
	/// NoseInArc tries straight runs up to MaxStraightOn before the arc, and needs NoseStraight
	/// metres straight into the spot after it.
	/// </summary>
	private const float MaxStraightOn = 6f;

	private const float NoseStraight = 1f;

	/// <summary>
	/// NoseInLane tries radii up to LaneArcSpare above the lock radius, and runs in at least
	/// LaneRunIn metres before the turn.
	/// </summary>
	private const float LaneArcSpare = 2f;

	private const float LaneRunIn = 3f;

	/// <summary>
	/// Brake's deceleration, used for both linear (m/s²) and angular velocity.
	/// </summary>
	private const float SettleBrake = 6f;

	/// <summary>
	/// Spots the host holds for cars, keyed by the spot's native pointer; HostTick frees them.
	/// </summary>
	private static readonly Dictionary<nint, (LandVehicle Car, ParkingSpot Spot, string Label)> Held = new Dictionary<nint, (LandVehicle, ParkingSpot, string)>();

	/// <summary>
	/// Countdown that makes HostTick check held spots once a second.
	/// </summary>
	private static float _heldCheck;

	/// <summary>
	/// Returns the nearest usable spot around a point, or null with a reason in why. With inPlace
	/// the spot must also pass WayIn from the car's current pose. On failure why carries the last
	/// reject reason, prefixed with the candidate count.
	/// </summary>
	internal static ParkTarget Find(LandVehicle car, Vector3 near, out string why, float radius, bool inPlace)
	{
		// The spots within the radius nearest the point first, at most MaxCandidates of them; a
		// spot skipped since the last Forget, taken or unusable is passed over.
		List<ParkTarget> candidates = new List<ParkTarget>();
		Nearby(car, near, radius, candidates);
		candidates.RemoveAll((ParkTarget t) => Skip.Contains(t.Spot.Pointer));
		if (candidates.Count == 0)
		{
			why = "no free spot within " + radius.ToString("F0") + " m";
			return null;
		}
		candidates.Sort((a, b) => Flat(a.Centre - near).sqrMagnitude.CompareTo(Flat(b.Centre - near).sqrMagnitude));
		if (candidates.Count > MaxCandidates)
		{
			candidates.RemoveRange(MaxCandidates, candidates.Count - MaxCandidates);
		}
		// A spot must stand clear, and a spot to be started in place needs a way in from where the
		// car is now.
		why = string.Empty;
		foreach (ParkTarget t in candidates)
		{
			if (!Free(car, t, out string what))
			{
				why = t.Label + " is taken by " + what;
				continue;
			}
			if (inPlace && !WayIn(car, t, out string way))
			{
				why = "no way into " + t.Label + " from here (" + way + ")";
				continue;
			}
			Core.Log.Msg("[Park] found " + t.Label + ", " + Flat(t.Centre - near).magnitude.ToString("F0") + " m from " + near.ToString("F0") + (inPlace ? ", reachable from here" : "") + ".");
			return t;
		}
		why = candidates.Count + " spot(s) within " + radius.ToString("F0") + " m, none usable: " + why;
		return null;
	}

	/// <summary>
	/// Marks a spot, given as a lot GUID string and an index string, as occupied by car and records
	/// it in Held so HostTick releases it later. A GUID or index that does not resolve only logs a
	/// warning.
	/// </summary>
	internal static void HostTake(LandVehicle car, string lotGuid, string index)
	{
		ParkingLot lot = AllLots().FirstOrDefault((ParkingLot l) => l != null && l.GUID.ToString() == lotGuid);
		if (lot == null || !int.TryParse(index, out int i) || i < 0 || i >= lot.ParkingSpots.Count || lot.ParkingSpots[i] == null)
		{
			Core.Log.Warning("[Park] host: no spot " + index + " in lot " + lotGuid + " - nothing held.");
			return;
		}
		ParkingSpot spot = lot.ParkingSpots[i];
		string label = lot.gameObject.name + " #" + i;
		spot.SetOccupant(car);
		Held[spot.Pointer] = (car, spot, label);
		Core.Log.Msg("[Park] host: " + label + " held for " + car.VehicleName + ".");
	}

	/// <summary>
	/// Clears into, then fills it with a target for each usable, unoccupied spot whose alignment
	/// point lies within range in the horizontal plane.
	/// </summary>
	internal static void Nearby(LandVehicle car, Vector3 centre, float range, List<ParkTarget> into)
	{
		into.Clear();
		foreach (ParkingLot lot in AllLots())
		{
			for (int i = 0; lot != null && lot.ParkingSpots != null && i < lot.ParkingSpots.Count; i++)
			{
				ParkingSpot spot = lot.ParkingSpots[i];
				if (spot != null && spot.AlignmentPoint != null && spot.IsUsable && spot.OccupantVehicle == null
					&& Flat(spot.AlignmentPoint.position - centre).magnitude <= range)
				{
					into.Add(ForSpot(car, lot, i, spot));
				}
			}
		}
	}

	/// <summary>
	/// Scans the scene for ParkingLots once and caches them. If the scan throws, _lotsFound stays
	/// false and the next call scans again.
	/// </summary>
	private static List<ParkingLot> AllLots()
	{
		if (_lotsFound)
		{
			return Lots;
		}
		Lots.Clear();
		try
		{
			foreach (ParkingLot lot in Object.FindObjectsOfType<ParkingLot>())
			{
				if (lot != null)
				{
					Lots.Add(lot);
				}
			}
			_lotsFound = true;
			Core.Log.Msg("[Park] " + Lots.Count + " parking lot(s) in the world.");
		}
		catch (Exception ex)
		{
			Core.Log.Error("[Park] could not list the parking lots: " + ex.Message);
		}
		return Lots;
	}

	/// <summary>
	/// Tests whether the car can get into t from where it stands. Backing in is tried first, with a
	/// forward-facing target flipped to reverse for the test and restored afterwards; nose first
	/// along the aisle is tried second. PlanReverse leaves its staging result in the shared fields
	/// even when called from here.
	/// </summary>
	private static bool WayIn(LandVehicle car, ParkTarget t, out string why)
	{
		Vector3 from = Flat3(car.transform.position, t.Centre.y);
		bool flipped = !t.Reverse;
		if (flipped)
		{
			t.Heading = -t.Heading;
			t.Reverse = true;
		}
		string backBlock;
		bool canBack = PlanReverse(car, t, from, quiet: true, out backBlock);
		if (flipped)
		{
			t.Heading = -t.Heading;
			t.Reverse = false;
		}
		if (canBack)
		{
			why = "backing in";
			return true;
		}
		string laneBlock;
		if (NoseInLane(car, t, from, null, out laneBlock))
		{
			why = "nose first along the aisle";
			return true;
		}
		why = "backing in: " + backBlock + "; " + laneBlock;
		return false;
	}

	/// <summary>
	/// Builds a target from the pose the car reports for the spot's alignment point, rear to the
	/// kerb unless the direction preference is "forward". Heading is the car's forward at that
	/// pose.
	/// </summary>
	private static ParkTarget ForSpot(LandVehicle car, ParkingLot lot, int index, ParkingSpot spot)
	{
		bool reverse = Preferences.ParkDirection != "forward";
		Il2CppSystem.Tuple<Vector3, Quaternion> pose = car.GetAlignmentTransform(spot.AlignmentPoint, reverse ? EParkingAlignment.RearToKerb : EParkingAlignment.FrontToKerb);
		Vector3 centre = pose.Item1;
		Quaternion rotation = pose.Item2;
		ParkTarget target = new ParkTarget
		{
			Lot = lot,
			Index = index,
			Spot = spot,
			Centre = centre,
			Heading = Flat(rotation * Vector3.forward).normalized,
			Reverse = reverse,
			Label = lot.gameObject.name + " #" + index
		};
		target.Entry = ((lot.EntryPoint != null) ? lot.EntryPoint.position : (target.Centre - target.Into * FarOut));
		return target;
	}

	/// <summary>
	/// Pull-over target ahead of the car and slightly to its right, facing the way the car faces
	/// now, with no lot or spot.
	/// </summary>
	internal static ParkTarget Kerb(LandVehicle car, float ahead = KerbAhead)
	{
		Vector3 forward = Flat(car.transform.forward).normalized;
		Vector3 right = Vector3.Cross(Vector3.up, forward);
		Vector3 position = car.transform.position;
		return new ParkTarget
		{
			Centre = position + forward * ahead + right * KerbShift,
			Heading = forward,
			Entry = position,
			Label = "the kerb",
			Kerb = true
		};
	}

	/// <summary>
	/// Looks for a raised kerb to the right of a point ahead and places the target so the car ends
	/// half on the pavement; otherwise it falls back to Kerb. Example: a rise of more than 0.07 m
	/// found 2.5 m to the right gives a centre 2.6 m to the right, at road height.
	/// </summary>
	internal static ParkTarget Verge(LandVehicle car, float ahead)
	{
		Vector3 forward = Flat(car.transform.forward).normalized;
		Vector3 right = Vector3.Cross(Vector3.up, forward);
		Vector3 position = car.transform.position;
		Vector3 spot = position + forward * ahead;
		float top = car.transform.position.y + 3f;
		if (!GroundAt(car, new Vector3(spot.x, top, spot.z), out var road))
		{
			Core.Log.Msg("[Park] verge: no ground " + ahead.ToString("F0") + " m ahead - the plain kerb pull-over.");
			return Kerb(car, ahead);
		}
		float kerbAt = -1f;
		string why = "no kerb within " + VergeSearch.ToString("F0") + " m to the right";
		// Samples every 0.25 m to the right. A sample with no ground is skipped, and a drop of
		// more than 0.3 m ends the search.
		for (float step = 0.25f; step <= VergeSearch; step += 0.25f)
		{
			Vector3 sample = spot + right * step;
			if (!GroundAt(car, new Vector3(sample.x, top, sample.z), out var height))
			{
				continue;
			}
			if (height - road > VergeRise)
			{
				kerbAt = step;
				break;
			}
			if (road - height > 0.3f)
			{
				why = "the ground drops " + (road - height).ToString("F1") + " m at " + step.ToString("F1") + " m to the right";
				break;
			}
		}
		if (kerbAt < 0f)
		{
			Core.Log.Msg("[Park] verge: " + why + " - the plain kerb pull-over.");
			return Kerb(car, ahead);
		}
		ParkTarget target = new ParkTarget
		{
			Centre = new Vector3(spot.x, road, spot.z) + right * (kerbAt + VergeOnto),
			Heading = forward,
			Entry = car.transform.position,
			Label = "half on the pavement",
			Kerb = true
		};
		if (!Free(car, target, out var what))
		{
			Core.Log.Msg("[Park] verge: the pavement " + kerbAt.ToString("F1") + " m to the right is blocked by " + what + " - the plain kerb pull-over.");
			return Kerb(car, ahead);
		}
		Core.Log.Msg("[Park] verge: kerb " + kerbAt.ToString("F1") + " m to the right, " + ahead.ToString("F0") + " m ahead - pulling over half onto the pavement.");
		return target;
	}

	/// <summary>
	/// Checks a box of the car's width and its length less 0.6 m, 1 m tall, centred 0.95 m above
	/// the ground at t.Centre and turned to t.Heading. Any collider that is not on the car and not
	/// excluded by Footprint.Aboard makes the spot taken and is named in what.
	/// </summary>
	internal static bool Free(LandVehicle car, ParkTarget t, out string what)
	{
		what = string.Empty;
		Vector3 size = car.BoundingBoxDimensions;
		float ground = Ground(car, t.Centre + Vector3.up);
		Vector3 center = new Vector3(t.Centre.x, ground + 0.95f, t.Centre.z);
		Vector3 half = new Vector3(size.x * 0.5f, 0.5f, size.z * 0.5f - 0.3f);
		Il2CppReferenceArray<Collider> hits = Physics.OverlapBox(center, half, Quaternion.LookRotation(t.Heading), Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
		for (int i = 0; i < hits.Length; i++)
		{
			Collider hit = hits[i];
			if (hit != null && !hit.transform.IsChildOf(car.transform) && !Footprint.Aboard(hit, car))
			{
				Transform parent = hit.transform.parent;
				what = ((parent != null) ? (parent.name + "/") : "") + hit.name;
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Sweeps a box of the car's width plus CorridorMargin on each side along the flat segment, set
	/// at the higher ground of the two ends. The box spans only the segment itself; segments under
	/// 0.1 m count as clear.
	/// </summary>
	private static bool Corridor(LandVehicle car, Vector3 from, Vector3 to, out string what)
	{
		what = string.Empty;
		Vector3 run = Flat(to - from);
		float length = run.magnitude;
		if (length < 0.1f)
		{
			return true;
		}
		Vector3 centre = (from + to) * 0.5f;
		centre.y = Mathf.Max(Ground(car, from + Vector3.up), Ground(car, to + Vector3.up)) + 0.95f;
		Il2CppReferenceArray<Collider> hits = Physics.OverlapBox(centre, new Vector3(car.BoundingBoxDimensions.x * 0.5f + CorridorMargin, 0.45f, length * 0.5f), Quaternion.LookRotation(run / length), Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
		for (int i = 0; i < hits.Length; i++)
		{
			Collider hit = hits[i];
			if (hit != null && !hit.transform.IsChildOf(car.transform) && !Footprint.Aboard(hit, car))
			{
				Transform parent = hit.transform.parent;
				what = ((parent != null) ? (parent.name + "/") : "") + hit.name;
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Checks the car's bounding box, grown by OutlineMargin all round, at one pose.
	/// </summary>
	private static bool Outline(LandVehicle car, Vector3 centre, Vector3 facing, out string what)
	{
		what = string.Empty;
		Vector3 size = car.BoundingBoxDimensions;
		float ground = Ground(car, centre + Vector3.up);
		Vector3 center = new Vector3(centre.x, ground + 0.95f, centre.z);
		Vector3 half = new Vector3(size.x * 0.5f + OutlineMargin, 0.45f, size.z * 0.5f + OutlineMargin);
		Il2CppReferenceArray<Collider> hits = Physics.OverlapBox(center, half, Quaternion.LookRotation(Flat(facing).normalized), Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
		for (int i = 0; i < hits.Length; i++)
		{
			Collider hit = hits[i];
			if (hit != null && !hit.transform.IsChildOf(car.transform) && !Footprint.Aboard(hit, car))
			{
				Transform parent = hit.transform.parent;
				what = ((parent != null) ? (parent.name + "/") : "") + hit.name + " at the car's outline";
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Finds a kerb under either wheel track along a run by ray-sampling the ground. Each track
	/// lies half the car's width less 0.25 m (at least 0.3 m) to one side, and a height change
	/// above KerbStep between neighbouring samples reports a kerb. Example: a 3 m run gives 12
	/// intervals, 13 samples per side. A sample with no ground breaks the chain, so a gap is not
	/// read as a step.
	/// </summary>
	private static bool KerbOnRun(LandVehicle car, Vector3 from, Vector3 to, out string what)
	{
		what = string.Empty;
		Vector3 run = Flat(to - from);
		float length = run.magnitude;
		if (length < 0.1f)
		{
			return false;
		}
		Vector3 along = run.normalized;
		Vector3 side = Vector3.Cross(Vector3.up, along) * Mathf.Max(0.3f, car.BoundingBoxDimensions.x * 0.5f - 0.25f);
		float top = Mathf.Max(Ground(car, from + Vector3.up), Ground(car, to + Vector3.up)) + 1.5f;
		int samples = Mathf.CeilToInt(length / KerbSample);
		for (int s = -1; s <= 1; s += 2)
		{
			float last = float.NaN;
			for (int j = 0; j <= samples; j++)
			{
				Vector3 point = from + along * (length * j / samples) + side * s;
				if (!GroundAt(car, new Vector3(point.x, top, point.z), out var h))
				{
					last = float.NaN;
				}
				else
				{
					if (!float.IsNaN(last) && Mathf.Abs(h - last) > KerbStep)
					{
						what = "a kerb (" + Mathf.Abs(h - last).ToString("F2") + " m step) at the " + ((s < 0) ? "left" : "right") + " " + (length * j / samples).ToString("F1") + " m";
						return true;
					}
					last = h;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Height of the highest static surface within 4 m below top, ignoring the car and anything
	/// with a rigidbody; false when nothing is hit.
	/// </summary>
	private static bool GroundAt(LandVehicle car, Vector3 top, out float h)
	{
		h = float.MinValue;
		Il2CppStructArray<RaycastHit> hits = Physics.RaycastAll(top, Vector3.down, 4f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
		for (int i = 0; i < hits.Length; i++)
		{
			Collider collider = hits[i].collider;
			if (collider != null && collider.attachedRigidbody == null && !collider.transform.IsChildOf(car.transform) && hits[i].point.y > h)
			{
				h = hits[i].point.y;
			}
		}
		return h > float.MinValue;
	}

	/// <summary>
	/// Decides whether parking can take over from the road driving. The target must be within
	/// HandOver metres, the speed at most 14 km/h, the run from the car to the aisle point clear
	/// and kerb-free, and there must be a way in. why is filled only on success; reject reasons go
	/// to the log, each only when it changes.
	/// </summary>
	internal static bool InReach(LandVehicle car, ParkTarget t, out string why)
	{
		why = string.Empty;
		Vector3 position = car.transform.position;
		if (Flat(t.Centre - position).magnitude > HandOver)
		{
			return false;
		}
		if (Mathf.Abs(car.Speed_Kmh) > 14f)
		{
			return false;
		}
		Vector3 aisle = t.Centre - t.Into * AisleOut;
		float run = Flat(aisle - position).magnitude;
		if (run < 1f)
		{
			why = "at the aisle in front of it";
			return true;
		}
		// The run starts half a car length from the car's position, towards the aisle point.
		Vector3 from = position + Flat(aisle - position) / run * (car.BoundingBoxDimensions.z * 0.5f);
		if (!Corridor(car, from, aisle, out var what) || KerbOnRun(car, from, aisle, out what))
		{
			if (what != _reachBlock)
			{
				Core.Log.Msg("[Park] " + t.Label + " is " + Flat(t.Centre - position).magnitude.ToString("F0") + " m away, " + what + " stands between the car and its aisle - the road AI drives on.");
			}
			_reachBlock = what;
			return false;
		}
		// In auto mode a one-arc forward entry into a reverse target counts as a way in. Otherwise
		// backing needs a staging plan, and failing that a nose-first lane.
		bool noseIn = t.Reverse && Preferences.ParkDirection == "auto" && NoseInArc(car, t, Flat3(position, t.Centre.y), car.transform.forward, null, out var _);
		string backBlock = string.Empty;
		bool canBack = t.Reverse && !noseIn && PlanReverse(car, t, Flat3(position, t.Centre.y), quiet: true, out backBlock);
		if (t.Reverse && !noseIn && !canBack && !NoseInLane(car, t, Flat3(position, t.Centre.y), null, out var _))
		{
			if (backBlock != _reachBlock)
			{
				Core.Log.Msg("[Park] " + t.Label + " is " + Flat(t.Centre - position).magnitude.ToString("F0") + " m away, the line to back in from here is blocked by " + backBlock + " - the road AI drives on.");
			}
			_reachBlock = backBlock;
			return false;
		}
		// A staging plan counts only while the car has not yet reached its stop point going that
		// way. Once there, the car must be within NoseInFrom of the heading and able to back in
		// with one arc. This reads the _stage and _stageFacing that PlanReverse has just written.
		if (canBack)
		{
			Vector3 fwd = Flat(car.transform.forward).normalized;
			float past = Vector3.Dot(Flat(position - _stage), _stageFacing);
			bool beforeStop = past < -StageBefore && Vector3.Dot(fwd, _stageFacing) > 0.3f;
			float turned = Vector3.SignedAngle(t.Heading, fwd, Vector3.up);
			if (!beforeStop)
			{
				if (Mathf.Abs(turned) > NoseInFrom || !ArcFits(t, Flat3(position, t.Centre.y), fwd, out var _))
				{
					string stand = "past its stop point or the wrong way round";
					if (stand != _reachBlock)
					{
						Core.Log.Msg("[Park] " + t.Label + " is " + Flat(t.Centre - position).magnitude.ToString("F0") + " m away, the car stands " + stand + " (" + past.ToString("F1") + " m, turned " + turned.ToString("F0") + " deg) - the road AI drives on.");
					}
					_reachBlock = stand;
					return false;
				}
			}
		}
		_reachBlock = string.Empty;
		why = Flat(t.Centre - position).magnitude.ToString("F0") + " m from it, a clear run of " + run.ToString("F0") + " m into its aisle";
		return true;
	}

	/// <summary>
	/// Planning radius: the measured lock radius widened by LockSlack, so 5 m becomes 5.4 m.
	/// </summary>
	private static float LockRadius()
	{
		return _lockRadius * LockSlack;
	}

	/// <summary>
	/// Learns the real full-lock radius while the car drives at full steer. Distance and yaw are
	/// summed; after half a radian the transform's circle is distance/yaw, and the rear-axle radius
	/// follows by Pythagoras with the 1.45 m offset (1.45² = 2.1025). Example: 3 m over 0.55 rad
	/// gives 5.45 m and a rear radius of 5.26 m; blending with 5 m gives 5.13 m. Leaving full lock
	/// restarts the sums.
	/// </summary>
	private static void MeasureLock(LandVehicle car, Vector3 fwd, float v, float dt)
	{
		bool atLock = Mathf.Abs(car.steerOverride) > 0.97f && Mathf.Abs(v) > 1.5f;
		if (atLock && _lockFwdValid)
		{
			_lockDist += Mathf.Abs(v) / 3.6f * dt;
			_lockYaw += Vector3.Angle(_lockFwd, fwd) * Mathf.Deg2Rad;
			if (_lockYaw > 0.5f)
			{
				float circle = _lockDist / _lockYaw;
				float radius = Mathf.Sqrt(Mathf.Max(1f, circle * circle - 2.1025002f));
				float was = _lockRadius;
				_lockRadius = Mathf.Clamp(Mathf.Lerp(_lockRadius, radius, 0.5f), 3f, 8f);
				Core.Log.Msg("[Park] full-lock circle measured " + radius.ToString("F2") + " m at the rear axle over " + _lockDist.ToString("F1") + " m; planning with " + _lockRadius.ToString("F2") + " m (was " + was.ToString("F2") + ").");
				_lockDist = 0f;
				_lockYaw = 0f;
			}
		}
		else if (!atLock)
		{
			_lockDist = 0f;
			_lockYaw = 0f;
		}
		_lockFwd = fwd;
		_lockFwdValid = true;
	}

	internal static bool Active => _car != null;

	internal static ParkTarget Current => _target;

	internal static LandVehicle Car => _car;

	internal static bool Settling => _car != null && _phase == Phase.Settle;

	internal static string Describe()
	{
		if (_car != null)
		{
			return "parking: " + _target.Label + " phase " + _phase.ToString() + " try " + _tries + " " + Pose();
		}
		return "parking: idle";
	}

	/// <summary>
	/// Starts a manoeuvre, cancelling any running one first. done receives success and a reason
	/// when the manoeuvre ends, except after Cancel.
	/// </summary>
	internal static void Start(LandVehicle car, ParkTarget target, Action<bool, string> done)
	{
		if (_car != null)
		{
			Cancel("a new parking manoeuvre started");
		}
		Begin(car, target, done);
	}

	internal static void Forget()
	{
		Skip.Clear();
	}

	/// <summary>
	/// Replacement spot Retarget leaves when it hands control back; TakeNext returns it once and
	/// clears it.
	/// </summary>
	internal static ParkTarget Next { get; private set; }

	internal static ParkTarget TakeNext()
	{
		ParkTarget next = Next;
		Next = null;
		return next;
	}

	/// <summary>
	/// Chooses the direction and route for a new manoeuvre and resets all per-manoeuvre state. Kerb
	/// targets always go forward. With "auto" or "forward" a single forward arc is tried first, and
	/// "auto" also parks nose first when the car is already head-on. Backing in stages past the
	/// spot through PlanReverse, and falls back to nose first when no stop point is free. Nose
	/// first takes the arc, else a lane along the aisle, else a line-up point on the axis.
	/// </summary>
	private static void Begin(LandVehicle car, ParkTarget target, Action<bool, string> done)
	{
		_wokeUp = false;
		string parkDirection = Preferences.ParkDirection;
		bool reverse = !target.Kerb && parkDirection != "forward";
		Vector3 from = Flat3(car.transform.position, target.Centre.y);
		List<Vector3> nosePath = null;
		if (!target.Kerb && (parkDirection == "auto" || parkDirection == "forward"))
		{
			nosePath = new List<Vector3>();
			if (NoseInArc(car, target, from, car.transform.forward, nosePath, out var how))
			{
				if (reverse)
				{
					Core.Log.Msg("[Park] auto: " + how + " - parking nose first.");
				}
				reverse = false;
			}
			else
			{
				nosePath = null;
			}
		}
		if (nosePath == null && reverse && parkDirection == "auto" && HeadOn(car, target, out var why))
		{
			reverse = false;
			Core.Log.Msg("[Park] auto: " + why + " - parking nose first.");
		}
		// The heading is flipped so that Heading is always the car's facing once parked in the
		// chosen direction.
		if (reverse != target.Reverse)
		{
			target.Heading = -target.Heading;
			target.Reverse = reverse;
		}
		_dir = (reverse ? (-1f) : 1f);
		_car = car;
		_target = target;
		_done = done;
		car.OverrideMaxSteerAngle(ParkLock);
		_tries = 0;
		_turns = 0;
		_waited = 0f;
		_stageBackOffs = 0;
		_stageBacking = false;
		_drivingOn = false;
		_shuffles = 0;
		_lockFwdValid = false;
		_lockDist = 0f;
		_lockYaw = 0f;
		_sameHits = 0;
		_lastHit = string.Empty;
		_steer = 0f;
		_seg = 0;
		Path.Clear();
		Vector3 start = Flat3(car.transform.position, target.Centre.y);
		Path.Add(start);
		string label = target.Label + " (" + Vector3.Distance(car.transform.position, target.Centre).ToString("F0") + " m)";
		if (target.Reverse)
		{
			if (PlanReverse(car, target, start, quiet: false, out var _))
			{
				Path.AddRange(StagePath);
				float length = 0f;
				for (int i = 1; i < Path.Count; i++)
				{
					length += Flat(Path[i] - Path[i - 1]).magnitude;
				}
				// Stage time budget: 8 s plus 1.5 times the path length driven at 6 km/h (1.667
				// m/s). A 20 m path gives 8 + 18 = 26 s.
				_stageBudget = 8f + length / 1.6666667f * 1.5f;
				SetPhase(Phase.Stage, "past " + label + ((_swing > 1f) ? (", swinging out " + _swing.ToString("F0") + " deg") : ", square to the aisle") + " to stop " + Flat(_stage - target.Centre).magnitude.ToString("F1") + " m from it, then back on a " + _arc.ToString("F1") + " m arc");
				return;
			}
			Core.Log.Warning("[Park] no room in the aisle to back into " + target.Label + " - parking nose first.");
			target.Heading = -target.Heading;
			target.Reverse = false;
			_dir = 1f;
		}
		string way = "one forward arc";
		if (nosePath == null && !target.Kerb)
		{
			List<Vector3> lanePath = new List<Vector3>();
			if (NoseInLane(car, target, start, lanePath, out var laneHow))
			{
				nosePath = lanePath;
				way = "the lane along the aisle";
				Core.Log.Msg("[Park] " + target.Label + ": " + laneHow + ".");
			}
			else
			{
				Core.Log.Msg("[Park] " + target.Label + ": " + laneHow + " - lining up on its axis.");
			}
		}
		if (nosePath != null)
		{
			Path.Clear();
			Path.AddRange(nosePath);
			SetPhase(Phase.Approach, "towards " + label + " on " + way);
			return;
		}
		if (target.Kerb)
		{
			// Kerb route: a point 3 m ahead and 0.35 m to the right, then the target.
			Path.Add(start + target.Heading * 3f + Vector3.Cross(Vector3.up, target.Heading) * 0.35f);
		}
		else
		{
			Path.Add(target.Centre - target.Heading * AxisRoom(car, target, FarOut));
		}
		Path.Add(target.Centre);
		SetPhase(Phase.Approach, "towards " + label);
	}

	/// <summary>
	/// True when the car is within HeadOnAngle of the axis, less than HeadOnLateral metres aside,
	/// and between 2 and 25 m short of the spot. why describes the pose either way.
	/// </summary>
	private static bool HeadOn(LandVehicle car, ParkTarget t, out string why)
	{
		Vector3 into = t.Into;
		Vector3 position = car.transform.position;
		float shortBy = Vector3.Dot(Flat(t.Centre - position), into);
		float aside = Vector3.Dot(Flat(position - t.Centre), Vector3.Cross(Vector3.up, into));
		float off = Vector3.Angle(into, Flat(car.transform.forward));
		why = "facing " + t.Label + " " + off.ToString("F0") + " deg off its axis, " + shortBy.ToString("F1") + " m short and " + aside.ToString("F1") + " m aside";
		if (off < HeadOnAngle && Mathf.Abs(aside) < HeadOnLateral && shortBy > 2f)
		{
			return shortBy < 25f;
		}
		return false;
	}

	/// <summary>
	/// Looks for an entry made of a straight run, one forward circular arc onto the spot's axis,
	/// then at least NoseStraight metres straight in. For each straight run, in 0.5 m steps, the
	/// rear axle's offset from the axis sets the radius, since an arc turning by θ moves sideways
	/// r(1 − cos θ). Example: a 90° turn from 5.5 m aside needs 5.5 m. Under 10° of turn no arc is
	/// used, and the car must be within 0.6 m of the axis.
	/// </summary>
	private static bool NoseInArc(LandVehicle car, ParkTarget t, Vector3 pos, Vector3 forward, List<Vector3> path, out string how)
	{
		how = string.Empty;
		Vector3 into = t.Into;
		Vector3 side = Vector3.Cross(Vector3.up, into);
		Vector3 dir = Flat(forward);
		if (dir.sqrMagnitude < 0.0001f)
		{
			return false;
		}
		dir.Normalize();
		float y = t.Centre.y;
		float turn = Vector3.SignedAngle(dir, into, Vector3.up);
		float minRadius = LockRadius();
		float rearAxle = 1.45f;
		float sign = Mathf.Sign(turn);
		float bend = 1f - Mathf.Cos(turn * Mathf.Deg2Rad);
		for (float straight = 0f; straight <= MaxStraightOn; straight += 0.5f)
		{
			Vector3 axle = Flat3(pos - dir * rearAxle + dir * straight, y);
			float aside = Vector3.Dot(axle - t.Centre, side);
			Vector3 pivot = default(Vector3);
			Vector3 end;
			float radius = 0f;
			if (Mathf.Abs(turn) < 10f)
			{
				if (Mathf.Abs(aside) > 0.6f)
				{
					break;
				}
				end = axle;
			}
			else
			{
				// Turns over 100°, a car on the wrong side of the axis for the turn, or one almost
				// on the axis cannot be joined by one arc; radii below the planning lock radius or
				// above MaxArc are skipped.
				if (Mathf.Abs(turn) > 100f || Mathf.Sign(aside) != sign || Mathf.Abs(aside) < 0.05f)
				{
					continue;
				}
				radius = Mathf.Abs(aside) / bend;
				if (radius < minRadius || radius > MaxArc)
				{
					continue;
				}
				pivot = axle + Vector3.Cross(Vector3.up, dir) * (sign * radius);
				end = pivot - side * (sign * radius);
			}
			float straightIn = Vector3.Dot(t.Centre - (end + into * rearAxle), into);
			if (straightIn >= NoseStraight)
			{
				List<Vector3> list = path ?? new List<Vector3>();
				list.Clear();
				list.Add(Flat3(pos, y));
				if (straight > 0.1f)
				{
					list.Add(Flat3(pos + dir * straight, y));
				}
				if (radius > 0f)
				{
					int steps = Mathf.Max(3, Mathf.CeilToInt(Mathf.Abs(turn) / 10f));
					for (int i = 1; i <= steps; i++)
					{
						Vector3 heading = Quaternion.AngleAxis(turn * i / steps, Vector3.up) * dir;
						Vector3 rear = pivot - Vector3.Cross(Vector3.up, heading) * (sign * radius);
						list.Add(Flat3(rear + heading * rearAxle, y));
					}
				}
				list.Add(t.Centre);
				bool clear = true;
				string what = string.Empty;
				// Each leg except the last one, into the spot, must pass Corridor and show no kerb
				// step; the first clear plan wins.
				for (int j = 1; j < list.Count - 1 && clear; j++)
				{
					if (!Corridor(car, list[j - 1], list[j], out what) || KerbOnRun(car, list[j - 1], list[j], out what))
					{
						clear = false;
					}
				}
				if (clear)
				{
					how = ((radius <= 0f) ? ("square to " + t.Label + ", " + Mathf.Abs(aside).ToString("F1") + " m off its axis") : ("one forward arc fits: " + straight.ToString("F1") + " m straight on, radius " + radius.ToString("F1") + " m, " + Mathf.Abs(turn).ToString("F0") + " deg, " + straightIn.ToString("F1") + " m straight in"));
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Plans a nose-first entry by driving along the aisle in a lane in front of the spot and
	/// turning 90° into it. Both aisle directions are tried when the lot entry lies within 1 m of
	/// the spot's axis; otherwise only the direction from the entry towards the spot is tried. A
	/// direction the car faces against is skipped. Radii run from LaneArcSpare above the lock
	/// radius down to it in 0.5 m steps, and the lane lies radius + 2.45 m out, so 7.85 m for 5.4
	/// m.
	/// </summary>
	private static bool NoseInLane(LandVehicle car, ParkTarget t, Vector3 pos, List<Vector3> path, out string how)
	{
		how = string.Empty;
		Vector3 into = t.Into;
		Vector3 side = Vector3.Cross(Vector3.up, into);
		float y = t.Centre.y;
		float rearAxle = 1.45f;
		float minRadius = LockRadius();
		Vector3 entry = (t.Lot != null && t.Lot.EntryPoint != null) ? t.Lot.EntryPoint.position : pos;
		float entrySide = Vector3.Dot(Flat(t.Centre - entry), side);
		Vector3 fwd = Flat(car.transform.forward).normalized;
		string firstBlock = null;
		int sides = ((Mathf.Abs(entrySide) < 1f) ? 2 : 1);
		for (int i = 0; i < sides; i++)
		{
			Vector3 along = (((entrySide >= 0f) == (i == 0)) ? side : (-side));
			if (Vector3.Dot(fwd, along) < -0.5f)
			{
				if (firstBlock == null)
				{
					firstBlock = "the car faces the other way along the aisle";
				}
				continue;
			}
			for (float radius = minRadius + LaneArcSpare; radius >= minRadius - 0.01f; radius -= 0.5f)
			{
				float laneOut = radius + rearAxle + 1f;
				Vector3 laneCentre = t.Centre - into * laneOut;
				Vector3 pivot = laneCentre - along * radius + into * radius;
				Vector3 turnStart = Flat3(laneCentre - along * radius + along * rearAxle, y);
				// The turn must begin at least 0.5 m ahead of the car along the lane.
				if (Vector3.Dot(Flat(pos - turnStart), along) > -0.5f)
				{
					if (firstBlock == null)
					{
						firstBlock = "the car is already past the turn";
					}
					continue;
				}
				// Run-in point LaneRunIn metres before the turn start, or at the entry if that
				// lies further back. It is added only while it is still ahead of the car.
				float runIn = Mathf.Min(Vector3.Dot(Flat(entry - t.Centre), along), -radius + rearAxle - LaneRunIn);
				Vector3 runInPoint = Flat3(laneCentre + along * runIn, y);
				List<Vector3> list = path ?? new List<Vector3>();
				list.Clear();
				list.Add(Flat3(pos, y));
				if (Vector3.Dot(Flat(pos - runInPoint), along) < 0f)
				{
					list.Add(runInPoint);
				}
				list.Add(turnStart);
				for (int j = 1; j <= 9; j++)
				{
					float angle = 10f * j * Mathf.Deg2Rad;
					Vector3 axle = pivot - into * (radius * Mathf.Cos(angle)) + along * (radius * Mathf.Sin(angle));
					Vector3 heading = along * Mathf.Cos(angle) + into * Mathf.Sin(angle);
					list.Add(Flat3(axle + heading * rearAxle, y));
				}
				list.Add(t.Centre);
				bool clear = true;
				string what = string.Empty;
				for (int k = 1; k < list.Count - 1 && clear; k++)
				{
					if (!Corridor(car, list[k - 1], list[k], out what) || KerbOnRun(car, list[k - 1], list[k], out what))
					{
						clear = false;
					}
				}
				// Outline checks at 10° steps from 0 to 50° into the turn.
				for (int l = 0; 10 * l < OutlineUpTo && clear; l++)
				{
					float angle = 10f * l * Mathf.Deg2Rad;
					Vector3 axle = pivot - into * (radius * Mathf.Cos(angle)) + along * (radius * Mathf.Sin(angle));
					Vector3 heading = along * Mathf.Cos(angle) + into * Mathf.Sin(angle);
					clear = Outline(car, Flat3(axle + heading * rearAxle, y), heading, out what);
				}
				if (!clear)
				{
					if (firstBlock == null)
					{
						firstBlock = what;
					}
					continue;
				}
				how = "no room to back in, nose first along the aisle: a " + radius.ToString("F1") + " m turn from a lane " + laneOut.ToString("F1") + " m out";
				return true;
			}
		}
		how = "no lane along the aisle (" + (firstBlock ?? "nothing tried") + ")";
		return false;
	}

	/// <summary>
	/// Largest clear distance up to want, in 0.5 m steps, in front of the spot along Into. Each
	/// step sweeps from 2 m out to that distance plus half the car's length, and 2 m is returned if
	/// none is clear. Example: want 7 with a 4.4 m car first sweeps from 2 m to 9.2 m.
	/// </summary>
	private static float AxisRoom(LandVehicle car, ParkTarget t, float want, bool quiet = false)
	{
		Vector3 into = t.Into;
		float halfLength = car.BoundingBoxDimensions.z * 0.5f;
		for (float room = want; room > 2f; room -= 0.5f)
		{
			if (Corridor(car, t.Centre - into * 2f, t.Centre - into * (room + halfLength), out var _))
			{
				return room;
			}
		}
		if (!quiet)
		{
			Core.Log.Msg("[Park] " + t.Label + ": less than 2 m clear in front of it - lining up right at the spot.");
		}
		return 2f;
	}

	/// <summary>
	/// Plans backing in: drive along the aisle past the spot, swing forward to a stop point, then
	/// reverse on one arc that ends on the spot's axis at the centre. The aisle direction pointing
	/// from the car towards the spot is tried first. Each direction tries SwingRadii and then the
	/// lock radius, each with both PassLines. The first free stop with clear sweeps is kept in
	/// StagePath, ReversePath and the _stage fields.
	/// </summary>
	private static bool PlanReverse(LandVehicle car, ParkTarget target, Vector3 pos, bool quiet, out string firstBlock)
	{
		firstBlock = string.Empty;
		float room = AxisRoom(car, target, 7f, quiet: true);
		if (room < MinReverseRoom)
		{
			firstBlock = "an aisle only " + room.ToString("F1") + " m deep in front of it (" + MinReverseRoom.ToString("F0") + " m needed to swing out)";
			if (!quiet)
			{
				Core.Log.Msg("[Park] backing into " + target.Label + ": " + firstBlock + ".");
			}
			return false;
		}
		Vector3 heading = target.Heading;
		Vector3 side = Vector3.Cross(Vector3.up, heading);
		float y = target.Centre.y;
		float minRadius = LockRadius();
		float rearOffset = 1.05f;
		Vector3 axleAtSpot = target.Centre + heading * 1.05f;
		bool startSide = Vector3.Dot(Flat(target.Centre - pos), side) >= 0f;
		for (int i = 0; i < 2; i++)
		{
			Vector3 aisle = ((startSide == (i == 0)) ? side : (-side));
			string firstHit = null;
			for (int j = 0; j < (SwingRadii.Length + 1) * PassLines.Length; j++)
			{
				int row = j / PassLines.Length;
				float radius = ((row < SwingRadii.Length) ? SwingRadii[row] : minRadius);
				if (row < SwingRadii.Length && radius < minRadius)
				{
					continue;
				}
				float passLine = PassLines[j % PassLines.Length];
				// Swing angle from pass line and radius: cos = (passLine + r − 1.05) / 2r.
				// Example: r = 6 m with 3.9 m gives cos 0.7375, about 42.5°; with 4.4 m about 39°.
				float cos = Mathf.Min(1f, (passLine + radius - rearOffset) / (2f * radius));
				float swing = Mathf.Acos(cos);
				float sin = Mathf.Sin(swing);
				// The reverse arc turns about this pivot, which lies r along the aisle from the
				// point 1.05 m along Heading from the centre.
				Vector3 pivot = axleAtSpot + aisle * radius;
				Vector3 stopAxle = pivot + (heading * cos - aisle * sin) * radius;
				Vector3 stopFacing = heading * sin + aisle * cos;
				Vector3 turnStart = stopAxle - aisle * (radius * sin) - heading * (radius * (1f - cos));
				Vector3 stop = Flat3(stopAxle + stopFacing * 1.45f, y);
				Vector3 lineStart = Flat3(turnStart + aisle * 1.45f, y);
				// The stop pose itself must be free before the route to it is built.
				if (!Free(car, new ParkTarget
				{
					Centre = stop,
					Heading = stopFacing
				}, out var what))
				{
					if (firstHit == null)
					{
						firstHit = what;
					}
					continue;
				}
				StagePath.Clear();
				Vector3 leadIn = lineStart - aisle * StageLeadIn;
				if (Vector3.Dot(Flat(leadIn - pos), aisle) > 1f)
				{
					StagePath.Add(leadIn);
				}
				StagePath.Add(lineStart);
				int steps = Mathf.CeilToInt(swing * Mathf.Rad2Deg / 10f);
				for (int k = 1; k <= steps; k++)
				{
					float a = swing * k / steps;
					Vector3 axle = turnStart + aisle * (radius * Mathf.Sin(a)) + heading * (radius * (1f - Mathf.Cos(a)));
					StagePath.Add(Flat3(axle + (aisle * Mathf.Cos(a) + heading * Mathf.Sin(a)) * 1.45f, y));
				}
				StagePath.Add(stop + stopFacing * StageRunOut);
				bool clear = Corridor(car, pos, StagePath[0], out var inTheWay) && !KerbOnRun(car, pos, StagePath[0], out inTheWay);
				for (int l = 1; l < StagePath.Count && clear; l++)
				{
					clear = Corridor(car, StagePath[l - 1], StagePath[l], out inTheWay) && !KerbOnRun(car, StagePath[l - 1], StagePath[l], out inTheWay);
				}
				// Outline checks along the forward swing, then along the reverse arc from the
				// swing angle up to OutlineUpTo.
				for (int m = 0; m <= steps && clear; m++)
				{
					float a = swing * m / steps;
					Vector3 axle = turnStart + aisle * (radius * Mathf.Sin(a)) + heading * (radius * (1f - Mathf.Cos(a)));
					Vector3 facing = aisle * Mathf.Cos(a) + heading * Mathf.Sin(a);
					clear = Outline(car, Flat3(axle + facing * 1.45f, y), facing, out inTheWay);
				}
				for (float deg = swing * Mathf.Rad2Deg; deg < OutlineUpTo && clear; deg += 10f)
				{
					float a = deg * Mathf.Deg2Rad;
					Vector3 axle = pivot + (heading * Mathf.Cos(a) - aisle * Mathf.Sin(a)) * radius;
					Vector3 facing = heading * Mathf.Sin(a) + aisle * Mathf.Cos(a);
					clear = Outline(car, Flat3(axle + facing * 1.45f, y), facing, out inTheWay);
				}
				if (!clear)
				{
					if (firstHit == null)
					{
						firstHit = inTheWay;
					}
					continue;
				}
				ReversePath.Clear();
				// Reverse arc points every 10° from the swing angle to 90°, where the axle reaches
				// its place in the spot, then the centre.
				float back = swing * Mathf.Rad2Deg;
				while (true)
				{
					float a = back * Mathf.Deg2Rad;
					Vector3 axle = pivot + (heading * Mathf.Cos(a) - aisle * Mathf.Sin(a)) * radius;
					ReversePath.Add(Flat3(axle + (heading * Mathf.Sin(a) + aisle * Mathf.Cos(a)) * 1.45f, y));
					if (back >= 90f)
					{
						break;
					}
					back = Mathf.Min(90f, back + 10f);
				}
				ReversePath.Add(target.Centre);
				_stage = stop;
				_aisle = aisle;
				_stageFacing = stopFacing;
				_swing = swing * Mathf.Rad2Deg;
				_arc = radius;
				if (firstHit != null && !quiet)
				{
					Core.Log.Msg("[Park] backing into " + target.Label + ": a wider swing or a closer pass is blocked by " + firstHit + ", taking a " + radius.ToString("F1") + " m arc passing " + passLine.ToString("F1") + " m out.");
				}
				return true;
			}
			if (firstBlock.Length == 0 && firstHit != null)
			{
				firstBlock = firstHit;
			}
			if (!quiet)
			{
				Core.Log.Msg("[Park] backing into " + target.Label + ((i == 0) ? " from this side" : " from the other side") + ": every stop point is blocked, first by " + firstHit + ".");
			}
		}
		return false;
	}

	/// <summary>
	/// Begins the reverse into the spot when staging ends. If the car faces more than NoseInFrom
	/// off the heading, the target is flipped to nose first and the car backs onto its axis.
	/// Otherwise the car takes one arc from its current pose, then a shuffle plan, then the
	/// ReversePath planned with the stop point.
	/// </summary>
	private static void StartIn(Vector3 pos, string why)
	{
		if (Mathf.Abs(Vector3.SignedAngle(_target.Heading, Flat(_car.transform.forward), Vector3.up)) > NoseInFrom)
		{
			Core.Log.Warning("[Park] " + why + ", facing into " + _target.Label + " (" + Pose() + ") - parking nose first.");
			_target.Heading = -_target.Heading;
			_target.Reverse = false;
			_dir = 1f;
			StartBack(pos, turning: false, "pulling back onto the axis to drive in nose first");
			return;
		}
		Path.Clear();
		if (!ArcFrom(_target, pos, _car.transform.forward, out var how))
		{
			if (TryShuffle(pos, 1f, why, how))
			{
				return;
			}
			Path.Clear();
			Path.AddRange(ReversePath);
			how += ", following the arc planned from the stop point";
		}
		_seg = 0;
		SetPhase(Phase.Approach, why + ", backing in, " + Pose() + "; " + how);
	}

	/// <summary>
	/// Appends to Path a plan that backs straight 0 to MaxStraightBack metres, then follows one arc
	/// onto the spot's axis facing Heading. The radius is the rear axle's offset over 1 −
	/// cos(turn); 90° from 6 m aside gives 6 m. The turn must curve towards the axis, and the
	/// radius must lie between the planning lock radius and MaxArc. The arc must not end more than
	/// 0.2 m from the centre against Heading. Callers clear Path first.
	/// </summary>
	private static bool ArcFrom(ParkTarget t, Vector3 pos, Vector3 forward, out string how)
	{
		Vector3 heading = t.Heading;
		Vector3 side = Vector3.Cross(Vector3.up, heading);
		Vector3 dir = Flat(forward);
		if (dir.sqrMagnitude < 0.0001f)
		{
			how = "no heading to plan from";
			return false;
		}
		dir.Normalize();
		float turn = Vector3.SignedAngle(dir, heading, Vector3.up);
		if (Mathf.Abs(turn) < 10f)
		{
			how = "already facing out of the spot";
			return false;
		}
		float minRadius = LockRadius();
		float bend = 1f - Mathf.Cos(turn * Mathf.Deg2Rad);
		float y = t.Centre.y;
		string firstHit = null;
		for (float back = 0f; back <= MaxStraightBack; back += 0.25f)
		{
			Vector3 axle = Flat3(pos - dir * (1.45f + back), y);
			float aside = Vector3.Dot(axle - t.Centre, side);
			float sign = ((aside >= 0f) ? 1f : (-1f));
			if (Mathf.Sign(turn) != -sign)
			{
				if (firstHit == null)
				{
					firstHit = "the car is turned the wrong way for one arc";
				}
				continue;
			}
			float radius = Mathf.Abs(aside) / bend;
			if (radius < minRadius)
			{
				if (firstHit == null)
				{
					firstHit = "arc tighter than full lock (" + radius.ToString("F1") + " m)";
				}
				continue;
			}
			if (radius > MaxArc)
			{
				if (firstHit == null)
				{
					firstHit = "arc wider than " + MaxArc + " m";
				}
				continue;
			}
			Vector3 pivot = axle + Vector3.Cross(Vector3.up, dir) * (sign * radius);
			Vector3 end = pivot - side * (sign * radius);
			if (Vector3.Dot(end - t.Centre, heading) < -0.2f)
			{
				if (firstHit == null)
				{
					firstHit = "the arc would end inside the spot";
				}
				continue;
			}
			Path.Add(Flat3(pos, y));
			if (back > 0.1f)
			{
				Path.Add(Flat3(pos - dir * back, y));
			}
			int steps = Mathf.Max(3, Mathf.CeilToInt(Mathf.Abs(turn) / 10f));
			for (int i = 1; i <= steps; i++)
			{
				Vector3 facing = Quaternion.AngleAxis(turn * i / steps, Vector3.up) * dir;
				Vector3 rear = pivot - Vector3.Cross(Vector3.up, facing) * (sign * radius);
				Path.Add(Flat3(rear + facing * 1.45f, y));
			}
			Path.Add(t.Centre);
			how = "one arc from here: " + back.ToString("F2") + " m straight back, radius " + radius.ToString("F1") + " m, " + Mathf.Abs(turn).ToString("F0") + " deg";
			return true;
		}
		how = firstHit ?? "no straight-back distance gives a fitting arc";
		return false;
	}

	/// <summary>
	/// Starts a Shuffle of up to three short moves that leaves the car where one arc fits, at most
	/// MaxShuffles times per manoeuvre. A direction blocked ahead or behind at creep speed is not
	/// allowed for the first move. lastDir is the direction the car last moved in, used by the
	/// cost.
	/// </summary>
	private static bool TryShuffle(Vector3 pos, float lastDir, string why, string tight)
	{
		if (_shuffles >= MaxShuffles)
		{
			Core.Log.Msg("[Park] " + _target.Label + ": " + MaxShuffles + " plans of short moves already, no more.");
			return false;
		}
		LandVehicle car = _car;
		Vector3 fwd = Flat(car.transform.forward).normalized;
		bool blockedAhead = Blocked(car, fwd, CreepKmh, out var ahead, out var _, out var _);
		bool blockedBehind = Blocked(car, -fwd, CreepKmh, out var behind, out var _, out var _);
		float started = Time.realtimeSinceStartup;
		bool planned = PlanShuffle(car, _target, Flat3(pos, _target.Centre.y), fwd, lastDir, !blockedAhead, !blockedBehind, out var how);
		how = how + " [planned in " + ((Time.realtimeSinceStartup - started) * 1000f).ToString("F0") + " ms]";
		if (!planned)
		{
			Core.Log.Msg("[Park] " + _target.Label + ": " + tight + ", and no two short moves lead to one arc (" + how + ")" + (blockedAhead ? (", " + ahead + " ahead") : "") + (blockedBehind ? (", " + behind + " behind") : "") + ".");
			return false;
		}
		_shuffles++;
		_move = 0;
		_moveFrom = pos;
		_moveFwd = fwd;
		SetPhase(Phase.Shuffle, why + ", " + Pose() + "; " + tight + ", so " + how + " first");
		return true;
	}

	/// <summary>
	/// Searches the 30 primitives for the cheapest sequence of one or two moves; only when none
	/// exists does it try three moves that alternate direction. Each end pose is first tested with
	/// ArcFits on a collision-free simulation, then simulated again with outline checks and
	/// ArcClear. Only the first move is limited by canForward and canBack.
	/// </summary>
	private static bool PlanShuffle(LandVehicle car, ParkTarget t, Vector3 pos, Vector3 fwd, float lastDir, bool canForward, bool canBack, out string how)
	{
		Primitives.Clear();
		foreach (float dir in new[] { 1f, -1f })
		{
			foreach (float steer in new[] { 0f, 1f, -1f })
			{
				foreach (float len in ShuffleLengths)
				{
					// Turn is the heading change in degrees expected at the current lock radius;
					// 2.5 m at 5 m gives about 28.6°.
					Primitives.Add(new Move
					{
						Dir = dir,
						Steer = steer,
						Len = len,
						Turn = ((steer == 0f) ? 0f : (len / _lockRadius * Mathf.Rad2Deg))
					});
				}
			}
		}
		Moves.Clear();
		float y = t.Centre.y;
		float best = float.MaxValue;
		Move first = default(Move);
		Move second = default(Move);
		Move third = default(Move);
		int count = 0;
		string firstHit = null;
		foreach (Move one in Primitives)
		{
			if ((one.Dir > 0f) ? (!canForward) : (!canBack))
			{
				continue;
			}
			Vector3 pos1 = pos;
			Vector3 fwd1 = fwd;
			if (!Simulate(car, ref pos1, ref fwd1, one, y, collide: true, out var what))
			{
				if (firstHit == null)
				{
					firstHit = one.ToString() + " meets " + what;
				}
				continue;
			}
			float cost = ShuffleCost(lastDir, one.Dir, 0f, one.Len);
			if (cost < best && ArcClear(car, t, pos1, fwd1, out var _))
			{
				best = cost;
				first = one;
				count = 1;
			}
			foreach (Move two in Primitives)
			{
				float cost2 = ShuffleCost(lastDir, one.Dir, two.Dir, one.Len + two.Len);
				if (cost2 >= best)
				{
					continue;
				}
				Vector3 pos2 = pos1;
				Vector3 fwd2 = fwd1;
				Simulate(car, ref pos2, ref fwd2, two, y, collide: false, out var _);
				if (!ArcFits(t, pos2, fwd2, out var _))
				{
					continue;
				}
				pos2 = pos1;
				fwd2 = fwd1;
				if (Simulate(car, ref pos2, ref fwd2, two, y, collide: true, out var _) && ArcClear(car, t, pos2, fwd2, out var _))
				{
					best = cost2;
					first = one;
					second = two;
					count = 2;
				}
			}
		}
		if (count == 0)
		{
			foreach (Move one in Primitives)
			{
				if ((one.Dir > 0f) ? (!canForward) : (!canBack))
				{
					continue;
				}
				Vector3 pos1 = pos;
				Vector3 fwd1 = fwd;
				if (!Simulate(car, ref pos1, ref fwd1, one, y, collide: true, out var _))
				{
					continue;
				}
				foreach (Move two in Primitives)
				{
					// In three-move plans, consecutive moves must alternate direction.
					if (two.Dir == one.Dir || ShuffleCost(lastDir, one.Dir, two.Dir, one.Len + two.Len) >= best)
					{
						continue;
					}
					Vector3 pos2 = pos1;
					Vector3 fwd2 = fwd1;
					if (!Simulate(car, ref pos2, ref fwd2, two, y, collide: true, out var _))
					{
						continue;
					}
					foreach (Move three in Primitives)
					{
						float cost3 = ((three.Dir == two.Dir) ? float.MaxValue : ShuffleCost3(lastDir, one.Dir, two.Dir, three.Dir, one.Len + two.Len + three.Len));
						if (cost3 >= best)
						{
							continue;
						}
						Vector3 pos3 = pos2;
						Vector3 fwd3 = fwd2;
						Simulate(car, ref pos3, ref fwd3, three, y, collide: false, out var _);
						if (ArcFits(t, pos3, fwd3, out var _))
						{
							pos3 = pos2;
							fwd3 = fwd2;
							if (Simulate(car, ref pos3, ref fwd3, three, y, collide: true, out var _) && ArcClear(car, t, pos3, fwd3, out var _))
							{
								best = cost3;
								first = one;
								second = two;
								third = three;
								count = 3;
							}
						}
					}
				}
			}
		}
		if (count == 0)
		{
			how = firstHit ?? "no arc from any end pose";
			return false;
		}
		Moves.Add(first);
		if (count >= 2)
		{
			Moves.Add(second);
		}
		if (count == 3)
		{
			Moves.Add(third);
		}
		string moves = string.Join(", then ", Moves.Select((Move m) => m.ToString()));
		int changes = Mathf.FloorToInt(best / 10f);
		how = moves + " (" + changes + " changes of direction before the arc in)";
		return true;
	}

	private static float ShuffleCost(float lastDir, float d1, float d2, float metres)
	{
		return ShuffleCost3(lastDir, d1, d2, 0f, metres);
	}

	/// <summary>
	/// Counts direction changes from lastDir through the moves (0 means no move) and into the final
	/// backing arc (−1), at 10 each, then adds the metres. Example: lastDir +1, back 1.5 m then
	/// forward 2.5 m gives three changes and a cost of 34.
	/// </summary>
	private static float ShuffleCost3(float lastDir, float d1, float d2, float d3, float metres)
	{
		int changes = 0;
		float previous = lastDir;
		foreach (float d in new[] { d1, d2, d3, -1f })
		{
			if (d != 0f)
			{
				if (previous != 0f && d != previous)
				{
					changes++;
				}
				previous = d;
			}
		}
		return changes * 10f + metres;
	}

	/// <summary>
	/// Kinematic bicycle model at the rear axle: steps of at most 0.25 m, each turning by step /
	/// lock radius and advancing along the mid-step heading. With collide set, Outline is checked
	/// every second step and at the end. pos is written only on success, but fwd changes as it
	/// goes, so callers reset both before reusing them.
	/// </summary>
	private static bool Simulate(LandVehicle car, ref Vector3 pos, ref Vector3 fwd, Move m, float y, bool collide, out string what)
	{
		what = string.Empty;
		float radius = _lockRadius;
		Vector3 rear = pos - fwd * 1.45f;
		int steps = Mathf.CeilToInt(m.Len / 0.25f);
		float step = m.Len / steps;
		for (int i = 1; i <= steps; i++)
		{
			float yaw = m.Dir * m.Steer * step / radius * Mathf.Rad2Deg;
			Vector3 mid = Quaternion.AngleAxis(yaw * 0.5f, Vector3.up) * fwd;
			rear += mid * (m.Dir * step);
			fwd = (Quaternion.AngleAxis(yaw, Vector3.up) * fwd).normalized;
			if (collide && (i % 2 == 0 || i == steps) && !Outline(car, Flat3(rear + fwd * 1.45f, y), fwd, out what))
			{
				return false;
			}
		}
		pos = Flat3(rear + fwd * 1.45f, y);
		return true;
	}

	/// <summary>
	/// Runs ArcFrom on a borrowed Path and restores Path and _seg afterwards. It then
	/// outline-checks the arc's points until they come within ShuffleMouth of the centre. The
	/// facing at each point is taken against the direction of travel, which is the car's forward
	/// while backing.
	/// </summary>
	private static bool ArcClear(LandVehicle car, ParkTarget t, Vector3 pos, Vector3 forward, out string how)
	{
		SavedPath.Clear();
		SavedPath.AddRange(Path);
		int seg = _seg;
		Path.Clear();
		bool result = ArcFrom(t, pos, forward, out how);
		ArcProbe.Clear();
		ArcProbe.AddRange(Path);
		Path.Clear();
		Path.AddRange(SavedPath);
		_seg = seg;
		if (!result)
		{
			return false;
		}
		for (int i = 0; i + 1 < ArcProbe.Count; i++)
		{
			Vector3 point = ArcProbe[i];
			if (Vector3.Dot(Flat(point - t.Centre), t.Heading) < ShuffleMouth)
			{
				break;
			}
			Vector3 facing = Flat(point - ArcProbe[i + 1]);
			if (!(facing.sqrMagnitude < 0.0001f) && !Outline(car, point, facing, out var what))
			{
				how = "the arc in meets " + what;
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Same ArcFrom test, with Path and _seg restored, but without collision checks.
	/// </summary>
	private static bool ArcFits(ParkTarget t, Vector3 pos, Vector3 forward, out string how)
	{
		SavedPath.Clear();
		SavedPath.AddRange(Path);
		int seg = _seg;
		Path.Clear();
		bool result = ArcFrom(t, pos, forward, out how);
		Path.Clear();
		Path.AddRange(SavedPath);
		_seg = seg;
		return result;
	}

	/// <summary>
	/// Stops the manoeuvre without calling done, and restores the steering limit and the handbrake.
	/// </summary>
	internal static void Cancel(string why)
	{
		if (_car != null)
		{
			Core.Log.Msg("[Park] cancelled: " + why + ".");
			_car.ResetMaxSteerAngle();
			_car.handbrakeOverride = false;
			_car = null;
			_target = null;
			_done = null;
		}
	}

	/// <summary>
	/// Clears the static state before calling done, so done may start another manoeuvre. A
	/// successful park in a lot is passed to Remote.TakeSpot.
	/// </summary>
	private static void Finish(bool ok, string why)
	{
		LandVehicle car = _car;
		ParkTarget target = _target;
		Action<bool, string> done = _done;
		_car = null;
		_target = null;
		_done = null;
		if (ok)
		{
			Core.Log.Msg("[Park] parked in " + target.Label + ": " + why + ".");
		}
		else
		{
			Core.Log.Warning("[Park] could not park in " + target.Label + ": " + why + ".");
		}
		if (car != null)
		{
			car.throttleOverride = 0f;
			car.steerOverride = 0f;
			car.ResetMaxSteerAngle();
			car.handbrakeOverride = false;
			if (ok && !target.Kerb)
			{
				Remote.TakeSpot(car, target);
			}
		}
		if (done != null)
		{
			done(ok, why);
		}
	}

	/// <summary>
	/// Resets the per-phase timers and the nudge; _tries, _turns and _waited carry over.
	/// </summary>
	private static void SetPhase(Phase next, string why)
	{
		Core.Log.Msg("[Park] " + next.ToString() + ": " + why + ".");
		_phase = next;
		_phaseTime = 0f;
		_blockedFor = 0f;
		_stillFor = 0f;
		_stuckFor = 0f;
		_nudge = 0f;
	}

	/// <summary>
	/// Per-frame controller for the running manoeuvre. shortBy is the distance to the centre along
	/// Into, aside is the signed sideways offset, and turned is the signed angle from Heading.
	/// </summary>
	internal static void LateTick()
	{
		// A plain reference test covers the idle case; the Unity null test below also catches a
		// destroyed car.
		if ((object)_car == null)
		{
			return;
		}
		LandVehicle car = _car;
		if (car == null || car.gameObject == null || !car.gameObject.activeInHierarchy)
		{
			Finish(ok: false, "the car is gone");
			return;
		}
		float dt = Time.deltaTime;
		_phaseTime += dt;
		car.overrideControls = true;
		if (!car.IsOccupied)
		{
			if (car.Rb != null && car.Rb.isKinematic && !_wokeUp)
			{
				Core.Log.Msg("[Park] empty car is kinematic - keeping it physical for the manoeuvre.");
				_wokeUp = true;
			}
			// Refreshed every frame while the car is empty.
			car.timeOnLastOccupied = Time.timeSinceLevelLoad;
		}
		float v = car.Speed_Kmh;
		Vector3 position = car.transform.position;
		Vector3 fwd = Flat(car.transform.forward).normalized;
		Vector3 into = _target.Into;
		Vector3 travel = fwd * _dir;
		float vDir = v * _dir;
		float shortBy = Vector3.Dot(Flat(_target.Centre - position), into);
		float aside = Vector3.Dot(Flat(position - _target.Centre), Vector3.Cross(Vector3.up, into));
		float turned = Vector3.SignedAngle(_target.Heading, fwd, Vector3.up);
		// Runs every frame so that any stretch at full lock refines the planning radius.
		MeasureLock(car, fwd, v, dt);
		switch (_phase)
		{
		default:
			return;
		case Phase.Stage:
		{
			// Staging back-off: reverse up to StageBackOff metres, for at most 4 s or until
			// blocked behind. The stage clock is held meanwhile, so the budget is not spent.
			if (_stageBacking)
			{
				float backed = Flat(position - _backFrom).magnitude;
				bool stopped = Blocked(car, -fwd, Mathf.Max(0f, -v), out var stoppedBy, out var _, out var _);
				if (backed < StageBackOff && _blockedFor < 4f && !stopped)
				{
					_phaseTime -= dt;
					_blockedFor += dt;
					Drive(car, v, -ReverseKmh, dt);
					Steer(car, -Pursuit(position, fwd, 1f), dt);
					break;
				}
				_stageBacking = false;
				_blockedFor = 0f;
				Core.Log.Msg("[Park] Stage: backed " + backed.ToString("F1") + " m" + (stopped ? (", stopped by " + stoppedBy) : "") + ", aiming " + Mathf.Abs(_nudge).ToString("F1") + " m to the " + ((_nudge > 0f) ? "left" : "right") + " of the line.");
			}
			float remaining = Remaining(position);
			float along = Vector3.Dot(Flat(position - _stage), _stageFacing);
			float off = Vector3.Dot(Flat(position - _stage), Vector3.Cross(Vector3.up, _stageFacing));
			// Square means no more than 0.4 m short of the stop, within about 16° of its facing,
			// and within 0.8 m of its line.
			bool square = along > -0.4f && Vector3.Dot(fwd, _stageFacing) > StageSquare && Mathf.Abs(off) < StageOffLine;
			bool past = along > 1.5f;
			// Over budget with more than 4 m still to go to the stop: give the spot up.
			if (!square && !past && remaining >= 1f && _phaseTime > _stageBudget)
			{
				float gone = Flat(_stage - position).magnitude;
				if (gone > 4f)
				{
					Retarget(car, "the way to the stop point " + gone.ToString("F1") + " m");
					break;
				}
			}
			// Drive-on: if the stop is reached within budget but no arc fits only because it would
			// be tighter than full lock, creep on up to StageDriveOn while the way is clear. The
			// _drivingOn flag keeps this branch active until it ends.
			if (_drivingOn || ((square || past || remaining < 1f) && _phaseTime <= _stageBudget))
			{
				float drove = (_drivingOn ? Flat(position - _driveOnFrom).magnitude : 0f);
				bool arcFits = ArcFits(_target, position, fwd, out var arcWhy);
				bool clearAhead = !Blocked(car, fwd, Mathf.Max(0f, v), out var ahead, out var _, out var _);
				if (!arcFits && arcWhy.StartsWith("arc tighter") && drove < StageDriveOn && clearAhead)
				{
					if (!_drivingOn)
					{
						_drivingOn = true;
						_driveOnFrom = position;
						Core.Log.Msg("[Park] Stage: at the stop point, " + Pose() + ", " + arcWhy + " - driving on up to " + StageDriveOn.ToString("F1") + " m until one arc fits.");
					}
					Drive(car, v, CreepKmh, dt);
					Steer(car, Pursuit(position, fwd, 1f), dt);
					break;
				}
				if (_drivingOn)
				{
					_drivingOn = false;
					StartIn(position, (arcFits ? "drove on " : "drove on, gave up after ") + drove.ToString("F1") + " m" + ((!clearAhead) ? (", " + ahead + " ahead") : ""));
					break;
				}
			}
			if (square || past || remaining < 1f || _phaseTime > _stageBudget)
			{
				StartIn(position, square ? "stopped past the spot" : ((past || remaining < 1f) ? ("at the end of the aisle line, " + off.ToString("F1") + " m beside it") : ("still not past the spot after " + _stageBudget.ToString("F0") + " s")));
				break;
			}
			// A stationary blocker near the stop starts the reverse from here. Farther off, the
			// car waits, shifts its aim sideways, and after 1 s backs off, retargeting after
			// StageBackOffs tries. A moving blocker is waited for up to BlockedGiveUp.
			if (Blocked(car, fwd, Mathf.Max(0f, v), out var blocker, out var moving, out var side))
			{
				float toStop = Flat(_stage - position).magnitude;
				if (!moving && toStop <= StageSteerAround)
				{
					StartIn(position, blocker + " ahead");
					break;
				}
				if (!moving)
				{
					if (side != 0)
					{
						_nudge = side * StageNudge;
					}
					_phaseTime -= dt;
					Hold(car, v, dt, blocker);
					Steer(car, Pursuit(position, fwd, 1f), dt);
					if (_blockedFor < 1f)
					{
						break;
					}
					if (_stageBackOffs >= StageBackOffs)
					{
						Retarget(car, blocker);
						break;
					}
					_stageBackOffs++;
					_stageBacking = true;
					_backFrom = position;
					_blockedFor = 0f;
					Core.Log.Msg("[Park] Stage: " + blocker + ", " + toStop.ToString("F1") + " m before the stop point - backing " + StageBackOff.ToString("F0") + " m to get round it (" + _stageBackOffs + " of " + StageBackOffs + ").");
					break;
				}
				Hold(car, v, dt, blocker);
				if (_blockedFor > BlockedGiveUp)
				{
					Finish(ok: false, "blocked by " + blocker);
				}
			}
			else
			{
				_blockedFor = 0f;
				_nudge = Mathf.MoveTowards(_nudge, 0f, 0.5f * dt);
				// Stuck means under 0.5 km/h with more than 0.25 throttle for 2.5 s.
				_stuckFor = ((Mathf.Abs(v) < 0.5f && car.throttleOverride > 0.25f) ? (_stuckFor + dt) : 0f);
				if (_stuckFor > 2.5f)
				{
					StartIn(position, "not moving with the throttle on");
					break;
				}
				Drive(car, v, (remaining < 3f) ? CreepKmh : ApproachKmh, dt);
				Steer(car, Pursuit(position, fwd, 1f), dt);
			}
			break;
		}
		case Phase.Shuffle:
		{
			Move move = Moves[_move];
			float moved = Flat(position - _moveFrom).magnitude;
			float turnedBy = Vector3.Angle(_moveFwd, fwd);
			// A straight move ends by distance; a steered move ends on reaching its expected turn
			// or 1.5 times its length.
			bool done = ((move.Steer == 0f) ? (moved >= move.Len) : (turnedBy >= move.Turn || moved >= move.Len * 1.5f));
			bool blocked = Blocked(car, fwd * move.Dir, Mathf.Max(0f, v * move.Dir), out var blocker, out var moving, out var _);
			// A moving blocker is waited for. A static blocker, a finished move, or a timeout of 4
			// s plus twice the time at 3 km/h (10 s for 2.5 m) ends the move, and then the next
			// move or the reverse starts.
			if (blocked && moving && !done)
			{
				Hold(car, v, dt, blocker);
				if (_blockedFor > BlockedGiveUp)
				{
					Finish(ok: false, "blocked by " + blocker);
				}
			}
			else if (done || blocked || _phaseTime > 4f + move.Len / 0.8333334f * 2f)
			{
				Core.Log.Msg("[Park] Shuffle: move " + (_move + 1) + " of " + Moves.Count + " (" + move.ToString() + ") " + (done ? "done" : (blocked ? ("stopped by " + blocker) : "took too long")) + " after " + moved.ToString("F1") + " m, " + turnedBy.ToString("F0") + " deg.");
				if (++_move < Moves.Count)
				{
					_moveFrom = position;
					_moveFwd = fwd;
					_phaseTime = 0f;
					break;
				}
				StartIn(position, "after " + Moves.Count + " short move" + ((Moves.Count > 1) ? "s" : ""));
			}
			else
			{
				_blockedFor = 0f;
				Drive(car, v, move.Dir * CreepKmh, dt);
				Steer(car, move.Steer * ParkLock, dt);
			}
			break;
		}
		case Phase.Approach:
		{
			// last means the car is on the final segment, the one ending at the spot centre.
			bool last = _seg >= Path.Count - 2;
			// At or past the centre, accept when close and either a kerb target, well aligned, or
			// fairly aligned after MaxTries. Otherwise back out for another try; after MaxTries,
			// give the spot up for a lot or fail for a kerb.
			if (last && shortBy < 0.25f)
			{
				bool close = shortBy > -MissedBy && Mathf.Abs(aside) < MissedBy;
				bool fair = Mathf.Abs(aside) <= 1f && Mathf.Abs(turned) <= 24f;
				if (close && (_target.Kerb || (Mathf.Abs(aside) <= GoodLateral && Mathf.Abs(turned) <= GoodHeading) || (_tries >= MaxTries && fair)))
				{
					SetPhase(Phase.Settle, "in place, " + Pose());
					break;
				}
				if (_tries >= MaxTries)
				{
					if (!_target.Kerb)
					{
						Retarget(car, "no straight way in after 3 tries (" + Pose() + ")");
					}
					else
					{
						Finish(ok: false, "missed the spot (" + Pose() + ")");
					}
				}
				else
				{
					_tries++;
					StartBack(position, Mathf.Abs(turned) > SwingHeading, (close ? "crooked" : "missed the spot") + " (" + Pose() + "), backing out for try " + (_tries + 1));
				}
				break;
			}
			// A lot target more than 0.9 m off the axis within 2.5 m of the centre backs out
			// early.
			if (!_target.Kerb && last && shortBy < 2.5f && Mathf.Abs(aside) > 0.9f && _tries < MaxTries)
			{
				_tries++;
				StartBack(position, Mathf.Abs(turned) > SwingHeading, "too far off the spot's axis (" + Pose() + "), backing out for try " + (_tries + 1));
				break;
			}
			// Stationary blocker: settle if within 2 m of the spot. A lot spot is given up the
			// second time in a row the same obstacle stops the car. Otherwise back up and come
			// again while turns remain, else wait.
			if (Blocked(car, travel, Mathf.Max(0f, vDir), out var blocker, out var moving, out var _))
			{
				if (!moving && last && shortBy < 2f)
				{
					SetPhase(Phase.Settle, "stopped short behind " + blocker + ", " + Pose());
					break;
				}
				if (!moving && !_target.Kerb && Hit(blocker) >= SameHitsGiveUp)
				{
					Retarget(car, blocker);
					break;
				}
				if (!moving && _turns < MaxTurns)
				{
					_turns++;
					StartBack(position, turning: true, blocker + " ahead, backing up for turn " + _turns + " (" + Pose() + ")");
					break;
				}
				Hold(car, v, dt, blocker);
				if (_blockedFor > BlockedGiveUp)
				{
					Finish(ok: false, "blocked by " + blocker);
				}
				break;
			}
			_blockedFor = 0f;
			_stuckFor = ((Mathf.Abs(v) < 0.5f && car.throttleOverride * _dir > 0.25f) ? (_stuckFor + dt) : 0f);
			if (_stuckFor > 2.5f && _turns < MaxTurns)
			{
				_turns++;
				StartBack(position, turning: true, "not moving with the throttle on, backing up for turn " + _turns + " (" + Pose() + ")");
				break;
			}
			float remaining = Remaining(position);
			// Creep within 3 m of the path end, or within 3 m of the spot on the last segment.
			Drive(car, v, _dir * ((remaining < 3f || (last && shortBy < 3f)) ? CreepKmh : ApproachKmh), dt);
			Steer(car, Pursuit(position, fwd, _dir), dt);
			break;
		}
		case Phase.Back:
		{
			// Backed out along the axis means at least BackTo short and on the axis, or FarOut
			// short. In turning mode it means TurnBack metres from the start. A 9 s timeout or a
			// blocker behind also ends backing.
			bool onAxis = Mathf.Abs(aside) < OnAxisLateral && Mathf.Abs(turned) < OnAxisHeading;
			bool backedOut;
			if (!_turning)
			{
				backedOut = shortBy >= BackTo && (onAxis || shortBy >= FarOut);
			}
			else
			{
				backedOut = Flat(position - _backFrom).magnitude >= TurnBack;
			}
			if (backedOut || _phaseTime > 9f || Blocked(car, -travel, Mathf.Max(0f, -vDir), out var _, out var _, out var _))
			{
				Path.Clear();
				string how = "";
				// A reverse target tries one arc from here and then a shuffle, and falls back to
				// the line-up point ReverseLineUp out. A nose-first target lines up at AxisRoom.
				if (_target.Reverse && !ArcFrom(_target, position, fwd, out how) && TryShuffle(position, -_dir, backedOut ? "backed out" : "stopped backing", how))
				{
					break;
				}
				Path.Clear();
				if (!_target.Reverse || !ArcFrom(_target, position, fwd, out how))
				{
					if (_target.Reverse)
					{
						how = "; " + how + ", lining up on the axis";
					}
					Path.Add(_target.Centre - into * (_target.Reverse ? ReverseLineUp : AxisRoom(car, _target, FarOut)));
					Path.Add(_target.Centre);
				}
				else
				{
					how = "; " + how;
				}
				_seg = 0;
				SetPhase(Phase.Approach, (backedOut ? "backed out" : "stopped backing") + ", " + Pose() + how);
			}
			else
			{
				Drive(car, v, -_dir * ReverseKmh, dt);
				// In turning mode the steer is the negated pursuit for travel along _dir, so the
				// heading still turns toward the aim point while the car moves the other way.
				// Otherwise the car follows the straight-out path backwards.
				Steer(car, _turning ? (-Pursuit(position, fwd, _dir)) : Pursuit(position, fwd, -_dir), dt);
			}
			break;
		}
		case Phase.Settle:
			Steer(car, 0f, dt);
			car.throttleOverride = 0f;
			Brake(car, dt);
			// Finishes after 0.3 s below 0.3 km/h, or after 4 s in any case.
			_stillFor = ((Mathf.Abs(v) < 0.3f) ? (_stillFor + dt) : 0f);
			if (_stillFor > 0.3f || _phaseTime > 4f)
			{
				Finish(ok: true, Pose() + ((_tries <= 0) ? "" : (", " + (_tries + 1) + " tries")));
			}
			break;
		}
	}

	/// <summary>
	/// Counts consecutive calls with the same Key; a different obstacle restarts the count at 1.
	/// </summary>
	private static int Hit(string what)
	{
		string key = Key(what);
		_sameHits = ((key == _lastHit) ? (_sameHits + 1) : 1);
		_lastHit = key;
		return _sameHits;
	}

	/// <summary>
	/// Strips a trailing distance such as " 1.2 m", so one obstacle compares equal while the gap
	/// changes. Example: "Car at the left 1.2 m" becomes "Car at the left".
	/// </summary>
	private static string Key(string what)
	{
		if (!what.EndsWith(" m"))
		{
			return what;
		}
		int cut = what.LastIndexOf(' ');
		cut = ((cut > 0) ? what.LastIndexOf(' ', cut - 1) : (-1));
		if (cut <= 0)
		{
			return what;
		}
		return what.Substring(0, cut);
	}

	/// <summary>
	/// Gives up the current spot: adds it to Skip and fails once more than MaxSpots are skipped. It
	/// then searches within SearchRadius of the old spot, preferring one reachable from here. A
	/// reachable spot in the same lot within RetargetInPlace restarts Begin with the same done; any
	/// other spot is left in Next and the manoeuvre finishes unsuccessfully.
	/// </summary>
	private static void Retarget(LandVehicle car, string what)
	{
		ParkTarget target = _target;
		if (target.Spot != null)
		{
			Skip.Add(target.Spot.Pointer);
		}
		if (Skip.Count > MaxSpots)
		{
			Finish(ok: false, Key(what) + " keeps the car out, and " + MaxSpots + " spots were tried");
			return;
		}
		string why;
		ParkTarget next = Find(car, target.Centre, out why, SearchRadius, true);
		bool firstFound = next != null;
		if (next == null)
		{
			next = Find(car, target.Centre, out why, SearchRadius, false);
		}
		if (next == null)
		{
			Finish(ok: false, Key(what) + " keeps the car out, no other spot (" + why + ")");
			return;
		}
		car.throttleOverride = 0f;
		if (firstFound && next.Lot == target.Lot && Flat(next.Centre - car.transform.position).magnitude <= RetargetInPlace)
		{
			Core.Log.Msg("[Park] giving up " + target.Label + ": " + Key(what) + " keeps the car out; trying " + next.Label + " from here.");
			Begin(car, next, _done);
		}
		else
		{
			Core.Log.Msg("[Park] giving up " + target.Label + ": " + Key(what) + " keeps the car out; driving to " + next.Label + ".");
			Next = next;
			Finish(ok: false, "driving on to " + next.Label);
		}
	}

	/// <summary>
	/// Enters Back. Axis mode replaces Path with a line from the centre 18 m out along −Into;
	/// turning mode keeps the current Path.
	/// </summary>
	private static void StartBack(Vector3 pos, bool turning, string why)
	{
		_turning = turning;
		_backFrom = pos;
		if (!turning)
		{
			Path.Clear();
			Path.Add(_target.Centre);
			Path.Add(_target.Centre - _target.Into * 18f);
			_seg = 0;
		}
		SetPhase(Phase.Back, why);
	}

	private static string Pose()
	{
		if (_car == null || _target == null)
		{
			return "-";
		}
		Vector3 position = _car.transform.position;
		float shortBy = Vector3.Dot(Flat(_target.Centre - position), _target.Into);
		float aside = Vector3.Dot(Flat(position - _target.Centre), Vector3.Cross(Vector3.up, _target.Into));
		float turned = Vector3.SignedAngle(_target.Heading, Flat(_car.transform.forward), Vector3.up);
		return "short " + shortBy.ToString("F2") + " m, aside " + aside.ToString("F2") + " m, turned " + turned.ToString("F0") + " deg";
	}

	/// <summary>
	/// Moves horizontal and angular velocity toward zero by SettleBrake × dt each frame, leaving
	/// vertical speed unchanged.
	/// </summary>
	private static void Brake(LandVehicle car, float dt)
	{
		Rigidbody rb = car.Rb;
		if (rb == null)
		{
			Core.Log.Warning("[Park] no rigidbody to brake - the car rolls out.");
			return;
		}
		Vector3 velocity = rb.velocity;
		Vector3 flat = Flat(velocity);
		flat = Vector3.MoveTowards(flat, Vector3.zero, SettleBrake * dt);
		rb.velocity = new Vector3(flat.x, velocity.y, flat.z);
		rb.angularVelocity = Vector3.MoveTowards(rb.angularVelocity, Vector3.zero, SettleBrake * dt);
	}

	/// <summary>
	/// Waits for a blocker: logs when the blocker changes, adds dt to the blocked and total wait
	/// timers, cuts the throttle and brakes. Once the total passes WaitedGiveUp, _blockedFor is set
	/// to 7 s, so the caller's BlockedGiveUp test fails the manoeuvre.
	/// </summary>
	private static void Hold(LandVehicle car, float v, float dt, string what)
	{
		string key = Key(what);
		if (_blockedFor == 0f || key != _blockedBy)
		{
			Core.Log.Msg("[Park] waiting: " + what + " in the way.");
		}
		_blockedBy = key;
		_blockedFor += dt;
		_waited += dt;
		car.throttleOverride = 0f;
		Brake(car, dt);
		if (_waited > WaitedGiveUp && _blockedFor <= BlockedGiveUp)
		{
			Core.Log.Warning("[Park] waited " + _waited.ToString("F0") + " s for " + key + " at " + _target?.Label + " - giving up.");
			_blockedFor = 7f;
		}
	}

	/// <summary>
	/// Proportional throttle of 0.15 per km/h of error, clamped to ±1, with at least 0.3 of drive
	/// while below half the target speed. Example: a target of 3 km/h at 1.4 km/h gives 0.24,
	/// raised to 0.3.
	/// </summary>
	private static void Drive(LandVehicle car, float v, float targetKmh, float dt)
	{
		float throttle = Mathf.Clamp((targetKmh - v) * 0.15f, -1f, 1f);
		if (targetKmh > 0f && v < targetKmh * 0.5f)
		{
			throttle = Mathf.Max(throttle, 0.3f);
		}
		if (targetKmh < 0f && v > targetKmh * 0.5f)
		{
			throttle = Mathf.Min(throttle, -0.3f);
		}
		car.throttleOverride = throttle;
	}

	/// <summary>
	/// Converts degrees to a fraction of the car's actual maximum angle, and moves _steer toward it
	/// at 3 per second.
	/// </summary>
	private static void Steer(LandVehicle car, float angleDeg, float dt)
	{
		float maxAngle = Mathf.Max(1f, car.ActualMaxSteeringAngle);
		_steer = Mathf.MoveTowards(_steer, Mathf.Clamp(angleDeg / maxAngle, -1f, 1f), 3f * dt);
		car.steerOverride = _steer;
	}

	/// <summary>
	/// Pure pursuit from the rear axle, 1.45 m behind the position: curvature 2·across/d² to the
	/// aim point, steer atan(curvature × Wheelbase). Example: an aim 3 m ahead and 0.5 m right
	/// gives 0.108 per metre and about 17°. dir −1 mirrors the result for backing, and an aim point
	/// behind gives full lock toward its side.
	/// </summary>
	private static float Pursuit(Vector3 pos, Vector3 fwd, float dir)
	{
		Vector3 rear = pos - fwd * 1.45f;
		Vector3 heading = fwd * dir;
		Vector3 aim = AimPoint(pos);
		Vector3 right = Vector3.Cross(Vector3.up, heading);
		if (_nudge != 0f)
		{
			aim -= Vector3.Cross(Vector3.up, Flat(fwd)) * _nudge;
		}
		Vector3 offset = Flat(aim - rear);
		float across = Vector3.Dot(offset, right);
		float ahead = Vector3.Dot(offset, heading);
		if (ahead < 0f)
		{
			return dir * ((!(across < 0f)) ? 1f : (-1f)) * ParkLock;
		}
		float distSq = Mathf.Max(0.5f, across * across + ahead * ahead);
		float curvature = 2f * across / distSq;
		return dir * Mathf.Atan(curvature * Wheelbase) * Mathf.Rad2Deg;
	}

	/// <summary>
	/// Finds the nearest point on Path from segment _seg on, stores that segment, then walks the
	/// lookahead distance along the path, extending past the end along the last segment. Reversing
	/// down the last segment, the lookahead is 0.45 of the distance left along Into, kept between
	/// FinalLookahead and Lookahead: 5 m short gives 2.25 m. Path needs at least two points.
	/// </summary>
	private static Vector3 AimPoint(Vector3 pos)
	{
		Vector3 flat = Flat3(pos, 0f);
		float best = float.MaxValue;
		float bestT = 0f;
		int seg = _seg;
		for (int i = _seg; i + 1 < Path.Count; i++)
		{
			Vector3 a = Flat3(Path[i], 0f);
			Vector3 ab = Flat3(Path[i + 1], 0f) - a;
			float t = ((!(ab.sqrMagnitude > 0.0001f)) ? 0f : Mathf.Clamp01(Vector3.Dot(flat - a, ab) / ab.sqrMagnitude));
			float distSq = (a + ab * t - flat).sqrMagnitude;
			if (distSq < best)
			{
				best = distSq;
				seg = i;
				bestT = t;
			}
		}
		_seg = seg;
		float lookahead = Lookahead;
		if (_phase == Phase.Approach && _target.Reverse && _seg >= Path.Count - 2)
		{
			lookahead = Mathf.Clamp(Vector3.Dot(Flat(_target.Centre - pos), _target.Into) * 0.45f, FinalLookahead, Lookahead);
		}
		Vector3 point = Vector3.Lerp(Path[_seg], Path[_seg + 1], bestT);
		for (int j = _seg; j + 1 < Path.Count; j++)
		{
			Vector3 next = Path[j + 1];
			float gap = Flat(next - point).magnitude;
			if (gap >= lookahead)
			{
				return point + Flat(next - point).normalized * lookahead;
			}
			lookahead -= gap;
			point = next;
		}
		Vector3 tail = Flat(Path[Path.Count - 1] - Path[Path.Count - 2]).normalized;
		return point + tail * lookahead;
	}

	/// <summary>
	/// Path distance still to drive: to the next point, then along the rest of the segments.
	/// </summary>
	private static float Remaining(Vector3 pos)
	{
		float total = Flat(Path[Mathf.Min(_seg + 1, Path.Count - 1)] - pos).magnitude;
		for (int i = _seg + 1; i + 1 < Path.Count; i++)
		{
			total += Flat(Path[i + 1] - Path[i]).magnitude;
		}
		return total;
	}

	/// <summary>
	/// Asks Footprint.Sweep for an obstacle within 0.6 m plus 0.6 s of travel at kmh (1.6 m at 6
	/// km/h), forward or back according to dir. moving is true for an occupied vehicle, one faster
	/// than 0.5 m/s, or a rigidbody collider under an NPC or Player.
	/// </summary>
	private static bool Blocked(LandVehicle car, Vector3 dir, float kmh, out string what, out bool moving, out int side)
	{
		what = string.Empty;
		moving = false;
		float sign = ((Vector3.Dot(dir, car.transform.forward) >= 0f) ? 1f : (-1f));
		float reach = 0.6f + kmh / 3.6f * 0.6f;
		if (!Footprint.Sweep(car, sign, reach, out var gap, out side, out Collider hit, out var hitName))
		{
			return false;
		}
		what = hitName + ((side < 0) ? " at the left" : ((side > 0) ? " at the right" : "")) + " " + gap.ToString("F1") + " m";
		LandVehicle other = hit.GetComponentInParent<LandVehicle>();
		if (other != null)
		{
			moving = other.IsOccupied || (other.Rb != null && other.Rb.velocity.sqrMagnitude > 0.25f);
		}
		else
		{
			moving = hit.attachedRigidbody != null && (hit.GetComponentInParent<NPC>() != null || hit.GetComponentInParent<Player>() != null);
		}
		return true;
	}

	/// <summary>
	/// Height of the nearest static surface hit by a 4 m downward ray from 1 m above pos. The ray
	/// ignores the car, rigidbodies, players, NPCs and anything more than 0.1 m above pos; with no
	/// hit it returns 0.5 m below pos.
	/// </summary>
	internal static float Ground(LandVehicle car, Vector3 pos)
	{
		float ground = pos.y - 0.5f;
		float nearest = float.MaxValue;
		Il2CppStructArray<RaycastHit> hits = Physics.RaycastAll(pos + Vector3.up, Vector3.down, 4f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
		for (int i = 0; i < hits.Length; i++)
		{
			Collider collider = hits[i].collider;
			if (collider != null && !collider.transform.IsChildOf(car.transform) && collider.attachedRigidbody == null && !(hits[i].point.y > pos.y + 0.1f) && collider.GetComponentInParent<Player>() == null && collider.GetComponentInParent<NPC>() == null && hits[i].distance < nearest)
			{
				nearest = hits[i].distance;
				ground = hits[i].point.y;
			}
		}
		return ground;
	}

	/// <summary>
	/// Drops y for comparisons in the horizontal plane.
	/// </summary>
	private static Vector3 Flat(Vector3 v)
	{
		return new Vector3(v.x, 0f, v.z);
	}

	private static Vector3 Flat3(Vector3 v, float y)
	{
		return new Vector3(v.x, y, v.z);
	}

	/// <summary>
	/// Once a second, releases held spots whose car is gone or more than LeaveDistance plus half
	/// its length from the alignment point. The occupant is cleared only if the spot is empty, the
	/// car is gone, or it is still this car. Entries are removed after the loop, since Held cannot
	/// change while it is being enumerated.
	/// </summary>
	internal static void HostTick()
	{
		if (Held.Count == 0)
		{
			return;
		}
		_heldCheck -= Time.deltaTime;
		if (_heldCheck > 0f)
		{
			return;
		}
		_heldCheck = 1f;
		List<nint> freed = null;
		foreach (KeyValuePair<nint, (LandVehicle Car, ParkingSpot Spot, string Label)> entry in Held)
		{
			LandVehicle car = entry.Value.Car;
			ParkingSpot spot = entry.Value.Spot;
			string label = entry.Value.Label;
			bool gone = car == null || car.gameObject == null;
			if (!gone && spot != null && spot.AlignmentPoint != null)
			{
				float distance = Flat(car.transform.position - spot.AlignmentPoint.position).magnitude;
				if (distance <= LeaveDistance + car.BoundingBoxDimensions.z * 0.5f)
				{
					continue;
				}
			}
			if (spot != null && ((spot.OccupantVehicle == null | gone) || spot.OccupantVehicle.Pointer == car.Pointer))
			{
				spot.SetOccupant((LandVehicle)null);
			}
			Core.Log.Msg("[Park] host: " + label + " free again (" + (gone ? "the car is gone" : "the car drove off") + ").");
			(freed ?? (freed = new List<nint>())).Add(entry.Key);
		}
		if (freed != null)
		{
			foreach (nint key in freed)
			{
				Held.Remove(key);
			}
		}
	}

	/// <summary>
	/// Summary of lots within radius, measured from the first spot's alignment point or else the
	/// lot's own position. It lists usable free spots over the total and the entry point.
	/// </summary>
	internal static string DescribeLots(Vector3 near, float radius)
	{
		List<string> lines = new List<string>();
		foreach (ParkingLot lot in AllLots())
		{
			if (lot == null || lot.ParkingSpots == null || lot.ParkingSpots.Count == 0)
			{
				continue;
			}
			float distance = Flat(((lot.ParkingSpots[0] != null && lot.ParkingSpots[0].AlignmentPoint != null) ? lot.ParkingSpots[0].AlignmentPoint.position : lot.transform.position) - near).magnitude;
			if (!(distance > radius))
			{
				int free = 0;
				for (int i = 0; i < lot.ParkingSpots.Count; i++)
				{
					if (lot.ParkingSpots[i] != null && lot.ParkingSpots[i].IsUsable && lot.ParkingSpots[i].OccupantVehicle == null)
					{
						free++;
					}
				}
				lines.Add(lot.gameObject.name + " " + distance.ToString("F0") + " m: " + free + "/" + lot.ParkingSpots.Count + " free, entry " + ((lot.EntryPoint != null) ? lot.EntryPoint.position.ToString("F0") : "none"));
			}
		}
		if (lines.Count != 0)
		{
			return string.Join("; ", lines);
		}
		return "no parking lot within " + radius.ToString("F0") + " m";
	}

	/// <summary>
	/// Drops the running manoeuvre without touching the car's controls, and clears the lot cache
	/// and the held spots. Skip, Next and the measured lock radius are left as they are.
	/// </summary>
	internal static void Reset()
	{
		_car = null;
		_target = null;
		_done = null;
		Lots.Clear();
		_lotsFound = false;
		Held.Clear();
	}

	/// <summary>
	/// One short shuffle move: Dir +1 forward or −1 back, Steer 0 or ±1 of full lock (+1 is wheels
	/// right), Len in metres, and Turn, the expected heading change in degrees.
	/// </summary>
	private struct Move
	{
		internal float Dir;

		internal float Steer;

		internal float Len;

		internal float Turn;

		public override string ToString()
		{
			return ((Dir > 0f) ? "forward " : "back ") + Len.ToString("F2") + " m" + ((Steer == 0f) ? " straight" : ((Steer > 0f) ? " wheels right" : " wheels left"));
		}
	}

	/// <summary>
	/// Stage drives past the spot to the stop point, Shuffle runs short moves, Approach follows
	/// Path into the spot, Back reverses out for another try, and Settle brakes to rest.
	/// </summary>
	private enum Phase
	{
		Stage,
		Shuffle,
		Approach,
		Back,
		Settle
	}
}
