/*
 * Holds one candidate parking stall with its lot, spot and geometry, and derives the lot's GUID
 * text and the direction to drive in.
 */
using Il2CppScheduleOne.Map;
using UnityEngine;

namespace Yesla.Driving
{
    // A candidate stall.
    internal sealed class ParkTarget
    {
        internal int Index = -1;
        internal string Label = string.Empty;
        internal ParkingLot Lot;
        /// <summary>
        /// Gives an empty string rather than null when no lot is set.
        /// </summary>
        internal string LotGuid =>
            Lot != null ? Lot.GUID.ToString() : string.Empty;

        internal ParkingSpot Spot;
        internal Vector3 Centre;
        internal Vector3 Heading;
        /// <summary>
        /// Reverse negates Heading, so a heading of (0,0,1) becomes (0,0,-1).
        /// </summary>
        internal Vector3 Into =>
            Reverse ? -Heading : Heading;
        internal Vector3 Entry;
        internal bool Kerb;
        internal bool Reverse;
    }
}
