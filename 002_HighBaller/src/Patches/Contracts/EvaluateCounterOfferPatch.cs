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
