/*
 * Guards the contract handover screen with a Harmony prefix. HandoverScreenContractMode.Open runs
 * only when the contract resolves to a Customer component with CustomerData. Otherwise the prefix
 * logs and stops it.
 */
using HarmonyLib;

using ScheduleOne.Economy;
using ScheduleOne.Quests;
using ScheduleOne.UI.Handover;

using Object = UnityEngine.Object;

namespace HighBaller.Patches.Handover;

[HarmonyPatch(typeof(HandoverScreenContractMode), nameof(HandoverScreenContractMode.Open))]
public static class HandoverScreenOpenPatch
{
    public static bool Prefix(Contract contract)
    {
        var customer = contract != null && contract.Customer != null
            ? contract.Customer.GetComponent<Customer>()
            : null;
        if (customer != null && customer.CustomerData != null)
        {
            return true;
        }

        Main.Log("HandoverScreen.Open blocked: customer or customerData is null (likely S1API custom NPC).", false, true, false);
        // Returning false makes Harmony skip the original Open, so the screen is not shown for
        // that contract.
        return false;
    }
}
