using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Vehicles;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Yesla.Phone
{
    /// <summary>One place the map app knows: a dealer, supplier, customer, quest, vehicle, stash or
    /// property that the player can go to and read about in Yesla.</summary>
    internal sealed class Place
    {
        public string Id;          // "npc-<guid>" for a contact, "poi-<instance>" for anything else
        public string Label;       // what the pin is called
        public string Kind;        // dealer, supplier, customer, quest, vehicle, stash, property, place
        public Vector3 World;      // where it stands in the world
        public double X, Y;        // on the map, 0..1 from the left and top edge
        public float Distance;     // to the player
    }

    /// <summary>
    /// The places the map app knows: every active point of interest on the map but the player's own.
    /// </summary>
    internal static class Places
    {
        /// <summary>
        /// Applied after sorting, so quests stay and the farthest other places are dropped first.
        /// </summary>
        private const int MaxPlaces = 120;

        /// <summary>The places the last collect found.</summary>
        internal static List<Place> Last => _last;
        /// <summary>
        /// Replaced by each collect, not filled in place, so a list handed out earlier keeps its
        /// contents.
        /// </summary>
        private static List<Place> _last = new List<Place>();

        internal static List<Place> Collect()
        {
            var list = new List<Place>();
            Il2CppArrayBase<POI> pois = UnityEngine.Object.FindObjectsOfType<POI>();
            if (pois == null)
            {
                // Nothing found: Last becomes empty rather than keeping the old places.
                _last = list;
                return list;
            }

            Player me = Player.Local;
            // Without a local player, distances are measured from the world's origin.
            Vector3 origin = me != null ? me.transform.position : Vector3.zero;

            for (int i = 0; i < pois.Length; i++)
            {
                POI poi = pois[i];
                if (poi == null || !poi.isActiveAndEnabled) continue;
                if (me != null && me.PoI != null && me.PoI.GetInstanceID() == poi.GetInstanceID()) continue; // the player arrow IS the player

                Vector3 world = poi.transform.position;
                if (!MapGeo.TryNormalise(world, out double x, out double y)) continue; // off the map

                // Only an NPCPoI carries an NPC; other pins have none.
                NPC npc = poi.TryCast<NPCPoI>()?.NPC;
                string label = Clean(poi.MainText);
                string kind = KindOf(poi, npc, ref label);
                // A null kind (a Yesla) leaves the place out. So does a label that is empty after
                // cleaning.
                if (kind == null || string.IsNullOrEmpty(label)) continue;

                // A contact's id comes from the NPC's ID, so it stays the same across collects.
                // Other ids use the instance id, which holds only while that object lives.
                list.Add(new Place
                {
                    Id = (npc != null && !string.IsNullOrEmpty(npc.ID)) ? "npc-" + npc.ID : "poi-" + poi.GetInstanceID(),
                    Label = label,
                    Kind = kind,
                    World = world,
                    X = x,
                    Y = y,
                    Distance = Vector3.Distance(origin, world)
                });
            }

            // Quests first, then the nearest.
            list.Sort((a, b) =>
            {
                // Quests sort before everything else; within the same group, the nearest comes
                // first.
                int pa = a.Kind == "quest" ? 0 : 1, pb = b.Kind == "quest" ? 0 : 1;
                return pa != pb ? pa.CompareTo(pb) : a.Distance.CompareTo(b.Distance);
            });
            if (list.Count > MaxPlaces) list.RemoveRange(MaxPlaces, list.Count - MaxPlaces);

            _last = list;
            return list;
        }

        /// <summary>The place with this id from the last collect (collecting again once if it is gone).</summary>
        internal static Place Find(string id)
        {
            // A miss triggers one new collect, which also replaces Last. A place still absent
            // after it gives null.
            for (int i = 0; i < _last.Count; i++) if (_last[i].Id == id) return _last[i];
            Collect();
            for (int i = 0; i < _last.Count; i++) if (_last[i].Id == id) return _last[i];
            return null;
        }

        /// <summary>What the pin is, and (for vehicles and quests) the name the player sees.</summary>
        private static string KindOf(POI poi, NPC npc, ref string label)
        {
            // The order decides the kind: a pin with an NPC is a contact, then come quest,
            // vehicle, stash and property, and anything else is a plain place. A dealer that is
            // also a supplier counts as a dealer.
            if (npc != null)
            {
                if (npc.GetComponent<Dealer>() != null) return "dealer";
                if (npc.GetComponent<Supplier>() != null) return "supplier";
                return "customer";
            }

            // Looked up on the parents, so a pin under a quest entry is a quest whatever else it
            // sits under.
            var quest = poi.GetComponentInParent<QuestEntry>();
            if (quest != null)
            {
                var title = Clean(quest.Title);
                // The quest's title replaces the pin's text only when it has words.
                if (!string.IsNullOrEmpty(title)) label = title;
                return "quest";
            }

            var vehicle = poi.GetComponentInParent<LandVehicle>();
            if (vehicle != null)
            {
                if (YeslaApp.IsYesla(vehicle)) return null;     // a Yesla is left out
                // The words in brackets are the vehicle's name.
                int open = label.IndexOf('('), close = label.LastIndexOf(')');
                // LastIndexOf takes the last ')', so "A (B)" gives "B" and "A (B (C))" gives "B
                // (C)". Without a pair of brackets the label stays as it is.
                if (open >= 0 && close > open) label = label.Substring(open + 1, close - open - 1).Trim();
                return "vehicle";
            }

            if (poi.GetComponentInParent<SupplierStash>() != null) return "stash";
            if (poi.GetComponentInParent<Property>() != null) return "property";
            return "place";
        }

        /// <summary>Plain words out of the game's rich text (bold names, line breaks).</summary>
        private static string Clean(string s)
        {
            // Null or empty input gives an empty string, never null.
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var sb = new StringBuilder(s.Length);
            bool tag = false;
            foreach (char ch in s)
            {
                // Everything from '<' to the next '>' is dropped, and a '<' that is never closed
                // drops the rest of the text.
                if (ch == '<') { tag = true; continue; }
                if (ch == '>') { tag = false; continue; }
                // Line breaks become spaces, so the label stays on one line.
                if (!tag) sb.Append(ch switch { '\n' or '\r' => ' ', _ => ch });
            }
            return sb.ToString().Trim();
        }
    }
}
