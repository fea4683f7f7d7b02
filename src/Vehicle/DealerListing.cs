/*
 * Adds the Yesla Model 3 as a choice in the vehicle salesman's dialogue, right after the Cheetah.
 * A Harmony postfix on ControlledDialogueHandler.ModifyChoiceList acts only for the salesman
 * handler. It finds the Cheetah choice, makes sure the salesman's listings hold the car's code,
 * then inserts a new choice with a temporary link to the same target node the Cheetah choice leads
 * to. Errors are caught and logged, so the game's own choice list stays in use.
 */
using System;
using System.Collections.Generic;
using Chassis.Api;
using HarmonyLib;
using Il2CppSystem.Collections.Generic;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.NPCs.CharacterClasses;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using Yesla.Phone;

namespace Yesla.Vehicle;

[HarmonyPatch(typeof(ControlledDialogueHandler), nameof(ControlledDialogueHandler.ModifyChoiceList))]
internal static class DealerListing
{
    private const string VehicleCode = "yesla_model3";
    // the car under which our choice is added in Jeremy's sales list.
    private const string AnchorCode = "cheetah";
    private const string ChoiceGuid = "yesla_model3_dealer_choice";
    private static bool _reportedMissingAnchor;
    private static bool _reportedListing;

    /// <summary>
    /// Runs after the game builds the choice list. It makes no change when the handler is not the
    /// salesman, the list is null, our choice is already present or no Cheetah choice exists.
    /// </summary>
    private static void Postfix(ControlledDialogueHandler __instance, string dialogueLabel,
        ref Il2CppSystem.Collections.Generic.List<DialogueChoiceData> existingChoices)
    {
        try
        {
            var salesman = __instance.TryCast<DialogueHandler_VehicleSalesman>();
            if (salesman == null || existingChoices == null) return;
            int anchor = -1;
            for (int i = 0; i < existingChoices.Count; i++)
            {
                var choice = existingChoices[i];
                if (choice == null) continue;
                // Matching our own label here prevents a second insert when the list is modified
                // again.
                if (string.Equals(choice.ChoiceLabel, VehicleCode, StringComparison.OrdinalIgnoreCase))
                    return;
                // If several choices carry the anchor label, the last one wins.
                if (string.Equals(choice.ChoiceLabel, AnchorCode, StringComparison.OrdinalIgnoreCase))
                    anchor = i;
            }
            if (anchor < 0) return;

            // The listing is added before the link check, so the car is listed even when its
            // choice cannot be linked.
            EnsureListing(salesman.Salesman);

            var cheetah = existingChoices[anchor];
            // The new choice borrows the Cheetah's link: both the link's source node and its
            // target node are reused below.
            NodeLinkData link = DialogueHandler.ActiveDialogue != null ? DialogueHandler.ActiveDialogue.GetLink(cheetah.Guid) : null;
            if (link == null)
            {
                // Logged only the first time, however often the list is rebuilt.
                if (!_reportedMissingAnchor)
                    Core.Log.Error("[Dealer] the Cheetah choice on '" + dialogueLabel + "' has no link - the Yesla Model 3 is not offered.");
                _reportedMissingAnchor = true;
                return;
            }
            var newChoice = new DialogueChoiceData
            {
                Guid = ChoiceGuid,
                ChoiceLabel = VehicleCode,
                ChoiceText = "The Yesla Model 3 (<PRICE>)",
                ShowWorldspaceDialogue = cheetah.ShowWorldspaceDialogue,
            };
            // Inserted at anchor + 1 so it sits directly below the Cheetah. The temp link is keyed
            // by ChoiceGuid, which ties it to this choice.
            existingChoices.Insert(anchor + 1, newChoice);
            salesman.CreateTempLink(link.BaseDialogueOrBranchNodeGuid, ChoiceGuid, link.TargetNodeGuid);
            Core.Log.Msg("[Dealer] Yesla Model 3 offered on '" + dialogueLabel + "' after the Cheetah, linked to node " + link.TargetNodeGuid + ".");
        }
        catch (Exception e)
        {
            Core.Log.Error("[Dealer] adding the Yesla Model 3 to Jeremy's list failed: " + e);
        }
    }

    // adds the car to Jeremy's listings once
    private static void EnsureListing(Jeremy jeremy)
    {
        // Adds a listing that sets only vehicleCode, and only when no listing with that code
        // exists in any letter case. The log line is written once.
        if (jeremy == null)
        {
            Core.Log.Error("[Dealer] the salesman handler has no Jeremy - the Yesla Model 3 cannot be priced.");
            return;
        }
        var listings = jeremy.Listings;
        for (int i = 0; i < listings.Count; i++)
            if (listings[i] != null && string.Equals(listings[i].vehicleCode, VehicleCode, StringComparison.OrdinalIgnoreCase))
                return;
        listings.Add(new Jeremy.DealershipListing { vehicleCode = VehicleCode });
        if (!_reportedListing)
            Core.Log.Msg("[Dealer] added 'yesla_model3' to Jeremy's listings (" + listings.Count + " cars).");
        _reportedListing = true;
    }
}
