using HarmonyLib;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI.Handover;
using UnityEngine;

namespace HighBaller.Patches.Handover;

// Some custom NPCs have a valid Contract in the Contract.Customer slot but their customer data isn't
// initialized. Without a guard, opening the handover screen for them fails with a NullReferenceException.
[HarmonyPatch(typeof(HandoverScreenContractMode), nameof(HandoverScreenContractMode.Open))]
public static class HandoverScreenOpenPatch
{
    /// <summary>
    /// Returning false skips the game's Open entirely, so the handover screen never opens for such
    /// a contract. A null contract or customer is blocked the same way.
    /// </summary>
    public static bool Prefix(Contract? contract)
    {
        Customer? customer = contract != null && contract.Customer != null
            ? contract.Customer.GetComponent<Customer>()
            : null;
        if (customer != null && customer.CustomerData != null) return true;

        Main.Log(
            "HandoverScreen.Open blocked: customer or customerData is null (likely S1API custom NPC).",
            debugOnly: true);
        return false;
    }
}
