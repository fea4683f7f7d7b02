/*
 * Hooks the vehicle salesman dialogue's choice callback with a Harmony prefix, so it runs before
 * the game handles the choice; because the prefix returns void, it never blocks the original. Only
 * a paid buy of the listing coded yesla_model3 leads to a req.bought message to the host, carrying
 * the buyer's player code.
 */
using System;
using HarmonyLib;

namespace Yesla.Vehicle
{
    // Records which Yesla the showroom sells, the moment its buy prompt is answered.
    [HarmonyPatch(typeof(Il2CppScheduleOne.Dialogue.DialogueHandler_VehicleSalesman), "ChoiceCallback")]
    internal static class Purchase
    {
        // Announces a Yesla purchase to the host before it mutates anything,
        // and stays silent when the balance of the chosen currency is below
        // the listing price.
        private static void Prefix(Il2CppScheduleOne.Dialogue.DialogueHandler_VehicleSalesman __instance,
                                   string choiceLabel)
        {
            try
            {
                // Any other choice label, such as declining, leaves the callback untouched.
                if (choiceLabel != "BUY_CASH" && choiceLabel != "BUY_ONLINE")
                    return;

                Il2CppScheduleOne.NPCs.CharacterClasses.Jeremy.DealershipListing listing = __instance.selectedVehicle;
                if (listing == null || !string.Equals(listing.vehicleCode, "yesla_model3",
                        System.StringComparison.OrdinalIgnoreCase))
                    return;

                Il2CppScheduleOne.Money.MoneyManager money = Il2CppScheduleOne.DevUtilities.NetworkSingleton<
                    Il2CppScheduleOne.Money.MoneyManager>.Instance;
                // The choice picks which balance is checked: cash for BUY_CASH, online for
                // BUY_ONLINE. For example, 9000 cash against a 12000 price returns without any
                // message.
                float balance = choiceLabel == "BUY_CASH" ? money.cashBalance : money.onlineBalance;
                if (balance < listing.price)
                {
                    Core.Log.Msg("[Purchase] Yesla purchase with " + choiceLabel + " will fail (balance " +
                                 balance.ToString() + " < " + listing.price.ToString() + ") - not announced.");
                    return;
                }

                string owner = Fleet.MyCode();
                // An empty code gives the host no buyer to record, so nothing is sent.
                if (owner.Length == 0)
                {
                    Core.Log.Warning("[Purchase] no local player code - the new Yesla will belong to the host.");
                    return;
                }

                Yesla.Net.YeslaNet.ToHost("req.bought", owner);
                Core.Log.Msg("[Purchase] announced a Yesla purchase by " + owner + " (" + choiceLabel + ").");
            }
            catch (Exception ex)
            {
                // The exception is caught here so a failure in this check cannot propagate out of
                // the prefix into the game's own purchase handling.
                Core.Log.Error("[Purchase] could not announce the Yesla purchase - it will belong to the host: " +
                               ex);
            }
        }
    }
}
