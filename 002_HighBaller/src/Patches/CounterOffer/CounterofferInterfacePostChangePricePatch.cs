/*
 * Postfix on AmountSelector.ChangeAmount that re-runs OfferEvaluator's price check only when the
 * changed selector is the counter-offer price selector. The flag Main.SuppressNextPriceEval lets
 * another patch skip exactly one of these checks.
 */
using HarmonyLib;
using HighBaller.Core;
using HighBaller.Core.Models;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone.Messages;
using MelonLoader;

namespace HighBaller.Patches.CounterOffer
{
    [HarmonyPatch(typeof(AmountSelector), nameof(AmountSelector.ChangeAmount))]
    public static class CounterofferInterfacePostChangePricePatch
    {
        static void Postfix(AmountSelector __instance, float change)
        {
            var messagesApp = PlayerSingleton<MessagesApp>.Instance;
            if (messagesApp == null || messagesApp.CounterofferInterface == null || messagesApp.CounterofferInterface.PriceSelector != __instance)
            {
                return;
            }
            if (Main.SuppressNextPriceEval)
            {
                // Clearing the flag here means it suppresses just the next price change and no
                // later ones.
                Main.SuppressNextPriceEval = false;
                return;
            }
            OfferEvaluator.OfferPriceChangeCheckNoLog();
        }
    }
}
