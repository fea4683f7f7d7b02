using System;
using HarmonyLib;
using Il2CppInterop.Runtime.Runtime;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.NPCs.CharacterClasses;
using UnityEngine;

namespace Yesla.Vehicle
{
    /// <summary>
    /// The Yesla Model 3 on Jeremy's dealership list.
    ///
    /// ControlledDialogueHandler.ModifyChoiceList is patched: on the vehicle salesman's menu the offer
    /// is inserted right after the Cheetah's choice and linked to the same target node as the Cheetah,
    /// and a listing for the car is added to Jeremy's listings if it is not there yet.
    /// </summary>
    [HarmonyPatch(typeof(ControlledDialogueHandler), "ModifyChoiceList")]
    internal static class DealerListing
    {
        // The choice after which the Yesla is offered.
        private const string AnchorCode = "cheetah";
        // Stable across rebuilds, so the temp link is keyed the same each time.
        private const string ChoiceGuid = "yesla_model3_dealer_choice";

        private static bool _reportedMissingAnchor;
        private static bool _reportedListing;

        private static void Postfix(ControlledDialogueHandler __instance, string dialogueLabel,
            ref Il2CppSystem.Collections.Generic.List<DialogueChoiceData> existingChoices)
        {
            try
            {
                DialogueHandler_VehicleSalesman salesman = __instance.TryCast<DialogueHandler_VehicleSalesman>();
                if (salesman == null || existingChoices == null) return;

                int anchor = -1;
                for (int i = 0; i < existingChoices.Count; i++)
                {
                    DialogueChoiceData choice = existingChoices[i];
                    if (choice == null) continue;
                    // Leaves the method if the offer is already present, so repeated rebuilds of
                    // the same list never add it twice.
                    if (string.Equals(choice.ChoiceLabel, "yesla_model3", StringComparison.OrdinalIgnoreCase)) return; // already offered
                    if (string.Equals(choice.ChoiceLabel, AnchorCode, StringComparison.OrdinalIgnoreCase)) anchor = i;
                }
                // Both the listing and the offer depend on the Cheetah choice, so without it
                // nothing is added.
                if (anchor < 0) return; // the Cheetah is not on this menu

                EnsureListing(salesman.Salesman);

                DialogueChoiceData cheetah = existingChoices[anchor];
                // The Yesla's choice reuses the Cheetah's link, so it leads to the same purchase
                // node. This needs an active dialogue to read the link from.
                NodeLinkData link = DialogueHandler.ActiveDialogue != null ? DialogueHandler.ActiveDialogue.GetLink(cheetah.Guid) : null;
                if (link == null)
                {
                    // This is reported once per session, though the check itself runs again on
                    // every rebuild.
                    if (!_reportedMissingAnchor) Core.Log.Error("[Dealer] the Cheetah choice on '" + dialogueLabel + "' has no link - the Yesla Model 3 is not offered.");
                    _reportedMissingAnchor = true;
                    return;
                }

                DialogueChoiceData yesla = new DialogueChoiceData
                {
                    Guid = ChoiceGuid,
                    ChoiceLabel = "yesla_model3",
                    ChoiceText = "The Yesla Model 3 (<PRICE>)",
                    ShowWorldspaceDialogue = cheetah.ShowWorldspaceDialogue
                };
                existingChoices.Insert(anchor + 1, yesla);
                // Links the fixed ChoiceGuid from the Cheetah's source node to the Cheetah's
                // target node, so both choices lead to the same place.
                salesman.CreateTempLink(link.BaseDialogueOrBranchNodeGuid, ChoiceGuid, link.TargetNodeGuid);
                Core.Log.Msg("[Dealer] Yesla Model 3 offered on '" + dialogueLabel + "' after the Cheetah, linked to node " + link.TargetNodeGuid + ".");
            }
            catch (Exception e) { Core.Log.Error("[Dealer] adding the Yesla Model 3 to Jeremy's list failed: " + e); }
        }

        /// <summary>Appends Jeremy's listing for the Yesla Model 3 if none is there yet.</summary>
        private static void EnsureListing(Jeremy jeremy)
        {
            if (jeremy == null) { Core.Log.Error("[Dealer] the salesman handler has no Jeremy - the Yesla Model 3 cannot be priced."); return; }
            Il2CppSystem.Collections.Generic.List<Jeremy.DealershipListing> listings = jeremy.Listings;
            for (int i = 0; i < listings.Count; i++)
            {
                if (listings[i] != null && string.Equals(listings[i].vehicleCode, "yesla_model3", StringComparison.OrdinalIgnoreCase)) return;
            }
            // The new listing sets only the vehicle code. Its other fields keep whatever
            // DealershipListing gives them by default.
            listings.Add(new Jeremy.DealershipListing { vehicleCode = "yesla_model3" });
            if (!_reportedListing) Core.Log.Msg("[Dealer] added '" + "yesla_model3" + "' to Jeremy's listings (" + listings.Count + " cars).");
            _reportedListing = true;
        }
    }
}
