using HarmonyLib;
using HighBaller;
using HighBaller.Core;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;

namespace HighBaller.Patches.Contracts
{
    /// <summary>
    /// Scheduling happens only when the game accepted the counter-offer (__result true). A rejected
    /// counter schedules nothing.
    /// </summary>
    [HarmonyPatch(typeof(Customer), nameof(Customer.EvaluateCounteroffer))]
    public static class EvaluateCounterOfferPatch
    {
        /// <summary>
        /// With AlwaysAcceptCounterOffersEnabled on, the game's evaluation is skipped and the
        /// counter-offer counts as accepted. Custom NPCs in NoAutomation mode or higher keep the
        /// game's evaluation.
        /// </summary>
        public static bool Prefix(Customer __instance, ref bool __result)
        {
            if (!Config.AlwaysAcceptCounterOffersEnabled.Value) return true;
            if (__instance != null && Config.GetCustomNpcMode(__instance.NPC) >= S1APINPCHandling.NoAutomation) return true;

            __result = true;
            Main.Log($"AlwaysAcceptCounterOffers: forcing accept for {(__instance != null && __instance.customerData != null ? __instance.customerData.name : "unknown")}");
            return false;
        }

        public static void Postfix(Customer __instance, bool __result)
        {
            if (!__result)
            {
                Main.Log("Counter failed", false, true);
                return;
            }
            DealAutoScheduler.TryAutoScheduleDeal(__instance);
        }
    }
}
