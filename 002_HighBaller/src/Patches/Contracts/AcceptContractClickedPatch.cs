/*
 * Postfix on Customer.AcceptContractClicked that hands the customer to DealAutoScheduler, so an
 * accepted contract can be scheduled automatically.
 */
using HarmonyLib;
using HighBaller;
using HighBaller.Core;
using Il2CppScheduleOne.Economy;

namespace HighBaller.Patches.Contracts
{
    [HarmonyPatch(typeof(Customer), nameof(Customer.AcceptContractClicked))]
    public static class AcceptContractClickedPatch
    {
        public static void Postfix(Customer __instance)
        {
            DealAutoScheduler.TryAutoScheduleDeal(__instance);
        }
    }
}
