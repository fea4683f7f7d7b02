using System.Text;
using System.Collections.Generic;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.NPCs;
using UnityEngine;
using Il2CppScheduleOne.Map;

namespace Yesla.Phone
{
    /// <summary>One destination: where it is in the world and on the map, and how far it is from the player.</summary>
    internal sealed class Place
    {
        public string Id;
        public string Label;
        public string Kind;
        public Vector3 World;
        public double X;
        public double Y;
        public float Distance;
    }

    /// <summary>
    /// The points the app could send the car to: every enabled POI on the map
    /// that has a label - people, quest markers, vehicles, stashes, properties
    /// and other places.
    /// </summary>
    /// <remarks>Keyed by a stable id.</remarks>
    internal static class Places
    {
        /// <summary>The most places one collection keeps, quest markers and the nearest first.</summary>
        private const int MaxPlaces = 120;

        // The last collected list. It is replaced whole and not changed after collection.
        internal static List<Place> Last => _last;
        /// <summary>
        /// The list is replaced whole, so a caller holding Last keeps a list that stays consistent.
        /// </summary>
        private static List<Place> _last = new List<Place>();

        internal static List<Place> Collect()
        {
            var result = new List<Place>();
            var found = Object.FindObjectsOfType<POI>();
            if (found == null) { _last = result; return result; }

            Il2CppScheduleOne.PlayerScripts.Player local = Player.Local;
            // With no local player, distances are measured from the world origin.
            Vector3 here = local != null ? local.transform.position : Vector3.zero;

            for (int i = 0; i < found.Length; i++)
            {
                POI p = found[i];
                if (p == null || !p.isActiveAndEnabled) continue;

                // The player's own point is no destination.
                if (local != null && local.PoI != null && local.PoI.GetInstanceID() == p.GetInstanceID()) continue;

                Vector3 world = p.transform.position;
                if (!MapGeo.TryNormalise(world, out double nx, out double ny)) continue;

                NPC npc = p.TryCast<NPCPoI>()?.NPC;
                string label = Clean(p.MainText);
                string kind = KindOf(p, npc, ref label);
                // KindOf runs before the empty-label check because it may supply the label, as the
                // quest title does.
                if (kind == null) continue;                // the Yesla car itself
                if (string.IsNullOrEmpty(label)) continue;  // unlabelled points are not marks

                result.Add(new Place
                {
                    Id = npc != null && !string.IsNullOrEmpty(npc.ID) ? "npc-" + npc.ID : "poi-" + p.GetInstanceID(),
                    Label = label,
                    Kind = kind,
                    World = world,
                    X = nx,
                    Y = ny,
                    Distance = Vector3.Distance(here, world),
                });
            }

            // Quest markers first, then the nearest first.
            result.Sort((a, b) =>
            {
                int qa = a.Kind == "quest" ? 0 : 1, qb = b.Kind == "quest" ? 0 : 1;
                return qa != qb ? qa.CompareTo(qb) : a.Distance.CompareTo(b.Distance);
            });
            // The list is cut after sorting, so the places kept are the quest markers and the
            // nearest ones.
            if (result.Count > MaxPlaces) result.RemoveRange(MaxPlaces, result.Count - MaxPlaces);
            _last = result;
            return result;
        }

        /// <summary>A place by id from the last list; when it is not there, the places are collected once more.</summary>
        internal static Place Find(string id)
        {
            for (int i = 0; i < _last.Count; i++) if (_last[i].Id == id) return _last[i];
            // An unknown id costs one full collection, and that collection replaces Last.
            Collect();
            for (int i = 0; i < _last.Count; i++) if (_last[i].Id == id) return _last[i];
            return null;
        }

        /// <summary>
        /// What a mark on the map is for: dealer, supplier or customer for people, then
        /// quest, vehicle, stash, property or place. The Yesla car itself is no
        /// destination and gives null.
        /// </summary>
        private static string KindOf(POI poi, NPC npc, ref string label)
        {

            if (npc != null)
            {
                // Dealer is tested before supplier, and an NPC with neither is a customer.
                if (npc.GetComponent<Il2CppScheduleOne.Economy.Dealer>() != null) return "dealer";
                if (npc.GetComponent<Il2CppScheduleOne.Economy.Supplier>() != null) return "supplier";
                return "customer";
            }

            // A quest marker is labelled with the quest's title.
            var quest = poi.GetComponentInParent<Il2CppScheduleOne.Quests.QuestEntry>();
            if (quest != null)
            {
                string title = Clean(quest.Title);
                if (!string.IsNullOrEmpty(title)) label = title;
                return "quest";
            }

            var vehicle = poi.GetComponentInParent<Il2CppScheduleOne.Vehicles.LandVehicle>();
            if (vehicle != null)
            {
                if (YeslaApp.IsYesla(vehicle)) return null;
                // A label of the form "plate (model)" is cut to the model.
                int open = label.IndexOf('('), close = label.LastIndexOf(')');
                // Example: "XY12 (Van)" becomes "Van". The cut runs from the first '(' to the last
                // ')'.
                if (open >= 0 && close > open) label = label.Substring(open + 1, close - open - 1).Trim();
                return "vehicle";
            }

            if (poi.GetComponentInParent<Il2CppScheduleOne.Economy.SupplierStash>() != null) return "stash";
            if (poi.GetComponentInParent<Il2CppScheduleOne.Property.Property>() != null) return "property";
            return "place";
        }

        /// <summary>POI labels can carry rich-text tags.</summary>
        private static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var sb = new StringBuilder(s.Length);
            bool tag = false;
            foreach (char c in s)
            {
                // Everything from '<' to '>' is dropped, so "<b>Home</b>" becomes "Home". A '<'
                // with no closing '>' drops the rest of the string.
                if (c == '<') { tag = true; continue; }
                if (c == '>') { tag = false; continue; }
                // Line breaks become spaces so the label stays on one line.
                if (!tag) sb.Append(c == '\n' || c == '\r' ? ' ' : c);
            }
            return sb.ToString().Trim();
        }
    }
}
