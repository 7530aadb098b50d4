/*
 * Hooks three Customer methods so deals can move forward without manual steps. Accepting a
 * contract, or a counteroffer evaluation that ends accepted, leads to an attempt to auto-schedule
 * the deal. When always-accept is enabled, the game's counteroffer evaluation is replaced with an
 * unconditional yes, except for custom NPCs in NoAutomation mode or above. After a contract is
 * offered, a counteroffer based on the customer's spending limit is handed to DelayedCounterOffer,
 * or, with only auto-accept enabled, the proposed contract is handed over for acceptance.
 */
using System;
using HarmonyLib;
using HighBaller.Core;
using ScheduleOne;
using ScheduleOne.UI.Phone.Messages;
using ScheduleOne.UI.Phone;
using ScheduleOne.Product;
using ScheduleOne.Economy;
using ScheduleOne.Quests;
using UnityEngine;
using ScheduleOne.DevUtilities;

namespace HighBaller.Patches.Contracts
{
    /// <summary>
    /// Harmony patches: thin entry points that detect customer actions and hand off
    /// to DelayedCounterOffer / DealAutoScheduler, which contain the real workflow.
    /// </summary>
    [HarmonyPatch(typeof(Customer), "AcceptContractClicked")]
    public static class AcceptContractClickedPatch
    {
        public static void Postfix(Customer __instance)
        {
            // Runs after the game's own accept handler has finished.
            DealAutoScheduler.TryAutoScheduleDeal(__instance);
        }
    }

    [HarmonyPatch(typeof(Customer), "EvaluateCounteroffer")]
    public static class EvaluateCounterOfferPatch
    {
        /// <summary>
        /// Returning true lets the game's evaluation run; returning false skips it and the caller
        /// receives the value set in __result.
        /// </summary>
        public static bool Prefix(Customer __instance, ref bool __result)
        {
            if (!Config.AlwaysAcceptCounterOffersEnabled.Value)
            {
                return true;
            }

            // Custom NPCs in any mode other than the default keep the original evaluation.
            if (__instance != null && Config.GetCustomNpcMode(__instance.NPC) >= S1APINPCHandling.NoAutomation)
            {
                return true;
            }

            __result = true;
            Main.Log(
                $"AlwaysAcceptCounterOffers: forcing accept for {(__instance != null && __instance.customerData != null ? __instance.customerData.name : "unknown")}");
            return false;
        }

        /// <summary>
        /// __result here comes either from the forced accept or from the game's own evaluation;
        /// only an accepted counteroffer leads to scheduling.
        /// </summary>
        public static void Postfix(Customer __instance, bool __result)
        {
            // A rejected counteroffer is logged as an error and nothing is scheduled.
            if (!__result)
            {
                Main.Log("Counter failed", error: true);
                return;
            }

            DealAutoScheduler.TryAutoScheduleDeal(__instance);
        }
    }

    [HarmonyPatch(typeof(Customer), "OfferContract")]
    public static class OfferContractPatch
    {
        public static void Postfix(ContractInfo info, Customer __instance, System.Reflection.MethodBase __originalMethod)
        {
            // Only the first product entry is used below, so an offer with no entries is dropped
            // up front.
            if (__instance == null || info?.Products?.entries == null || info.Products.entries.Count == 0)
            {
                Main.Log("OfferContractPatch skipped because the contract info is incomplete.", error: true);
                return;
            }

            // Custom NPCs in NoAutomation mode or higher get no automation here, including
            // auto-accept.
            if (Config.GetCustomNpcMode(__instance.NPC) >= S1APINPCHandling.NoAutomation)
            {
                Main.Log($"OfferContractPatch: skipping automation for custom NPC: {(__instance.customerData != null ? __instance.customerData.name : "unknown")}");
                return;
            }

            // Guarantees customerData for the unguarded name read in the over-limit log further
            // down.
            if (__instance.customerData == null || __instance.NPC == null)
            {
                Main.Log("OfferContractPatch skipped because customerData or NPC is null.", error: true);
                return;
            }

            if (Config.AutoCounterOfferEnabled.Value)
            {
                Main.Log($"Customer: {(__instance.customerData != null ? __instance.customerData.name : "unknown")}, Contract: {info.Products.entries[0].ProductID}");

                var entry = info.Products.entries[0];
                ProductDefinition product = null;
                // The product is looked up first among listed products; the registry is consulted
                // only when none of them matches the ID.
                foreach (var listedProduct in ProductManager.ListedProducts)
                {
                    if (listedProduct.ID.Equals(entry.ProductID))
                    {
                        product = listedProduct;
                        break;
                    }
                }

                product ??= Registry.GetItem<ProductDefinition>(entry.ProductID);
                if (product == null)
                {
                    Main.Log("Auto counter-offer skipped because the offered product could not be resolved.", error: true);
                    return;
                }

                // Evaluate the initial offer against the live spend limit.
                float maxSpend = DealCalculator.CalculateSpendingLimits(__instance).MaxSpend;
                // Example: a MaxSpend of 812.6 floors to 812, so a payment of 812 or more is
                // accepted as offered instead of being countered.
                if(info.Payment >= Math.Floor(maxSpend)) // Ignore this offer, they are willing to spend more
                {
                    Main.Log($"Skipping counter offer for {__instance.customerData.name} because they are over their max spend");
                    // Accepts with the customer's original quantity and payment unchanged.
                    new Automation.DelayedCounterOffer(__instance, product, entry.Quantity, info.Payment, accept:true).Start();
                    return;
                }

                var initialOffer = new Core.Models.InitialOfferData
                {
                    ProductId = entry.ProductID,
                    Quantity = entry.Quantity,
                    Payment = info.Payment,
                };
                // The quantity and amount returned here are sent as the counteroffer, with accept
                // left false.
                var (newQuantity, newAmount) = DealCalculator.FindOptimalQuantity(
                    __instance, product, entry.Quantity, initialOffer.Payment, initialOffer);
                new Automation.DelayedCounterOffer(__instance, product, newQuantity, newAmount, accept:false).Start();
                // Returning here means the auto-accept branch below runs only when auto
                // counter-offer is disabled.
                return;
            }

            if (Config.AutoContractAcceptedEnabled.Value)
            {
                // Without auto counter-offer, a contract the player proposed directly
                // is accepted and the deal scheduled instead of requiring Complete Contract.
                Main.Log($"Auto-scheduling (without counter-offer) for {(__instance.customerData != null ? __instance.customerData.name : "unknown")}");
                // No product, quantity or amount is passed on this path; only the accept flag is
                // set.
                new Automation.DelayedCounterOffer(__instance, null, 0, 0, accept: true).Start();
            }
        }
    }
}
