/*
 * Postfix on Customer.OfferContract that decides how to answer a customer's new contract offer. It
 * first checks that the offer has a product entry and that the customer is not a custom NPC in
 * NoAutomation mode or higher. With auto counter-offer on, it resolves the first entry's product.
 * An offer already at the customer's floored max spend is accepted as it stands. Otherwise
 * DealCalculator picks a quantity and price to counter with. With counter-offer off but auto
 * accept on, an accept-only delayed offer with no product is started. Only the first product entry
 * is ever read.
 */
using HarmonyLib;
using HighBaller.Automation;
using HighBaller.Core;
using HighBaller.Core.Models;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using MelonLoader;
using System;


namespace HighBaller.Patches.Contracts
{
    [HarmonyPatch(typeof(Customer), nameof(Customer.OfferContract))]
    public static class OfferContractPatch
    {
        public static void Postfix(ContractInfo info, Customer __instance, System.Reflection.MethodBase __originalMethod)
        {

            // At least one entry is required because the code below reads only entries[0].
            if (__instance == null || info?.Products?.entries == null || info.Products.entries.Count == 0)
            {
                Main.Log("OfferContractPatch skipped because the contract info is incomplete.", false, true);
                return;
            }

            // Global per-NPC toggle: skip automation for this customer when CustomNPC mode is NoAutomation or higher.
            var npc = __instance.NPC;
            // The mode is read before the customerData/NPC null check further down, so npc may
            // still be null at this point.
            var mode = Config.GetCustomNpcMode(npc);
            // NPCs in NoAutomation mode or higher are left fully manual here.
            if (mode >= S1APINPCHandling.NoAutomation)
            {
                Main.Log($"OfferContractPatch: skipping automation for custom NPC: {(__instance.customerData != null ? __instance.customerData.name : "unknown")}");
                return;
            }

            if (__instance.customerData == null || __instance.NPC == null)
            {
                Main.Log("OfferContractPatch skipped because customerData or NPC is null.", false, true);
                return;
            }

            if (Config.AutoCounterOfferEnabled.Value)
            {
                Main.Log($"Customer: {(__instance.customerData != null ? __instance.customerData.name : "unknown")}, Contract: {info.Products.entries[0].ProductID}");
                var entry = info.Products.entries[0];
                ProductDefinition product = null;
                // The listed products are searched first. The registry lookup below runs only when
                // no listed product has a matching ID.
                foreach (var p in ProductManager.ListedProducts)
                {
                    if (Matches(p, entry))
                    {
                        product = p;
                        break;
                    }
                }
                if (product == null)
                    product = Registry.GetItem<ProductDefinition>(entry.ProductID);

                if (product == null)
                {
                    Main.Log("Auto counter-offer skipped because the offered product could not be resolved.", false, true);
                    return;
                }

                float maximumSpend = DealCalculator.CalculateSpendingLimits(__instance).MaxSpend;
                // The max spend is floored before the comparison. For example, with MaxSpend 250.7
                // and Payment 250, 250 >= 250 holds, so no higher offer is tried. With Payment 249
                // the counter-offer branch runs instead.
                if (info.Payment >= System.Math.Floor(maximumSpend))
                {
                    Main.Log($"Skipping counter offer for {__instance.customerData.name} because they are over their max spend");
                        // The accept-only offer carries the customer's own quantity and payment
                        // unchanged.
                        new DelayedCounterOffer(
                            customer: __instance,
                            product: product,
                            bestQuantity: entry.Quantity,
                            newPrice: info.Payment,
                            acceptOnly: true
                        ).Start();
                    return;
                }
                else
                {
                    // A snapshot of the original offer is passed to FindOptimalQuantity along with
                    // the raw quantity and payment.
                    var data = new InitialOfferData
                    {
                        ProductId = entry.ProductID,
                        Quantity = entry.Quantity,
                        Payment = info.Payment
                    };
                    var (bestQuantity, newPrice) = DealCalculator.FindOptimalQuantity(
                        __instance,
                        product,
                        entry.Quantity,
                        info.Payment,
                        data
                    );

                    // The offer is sent with the calculated quantity and price instead of the
                    // customer's.
                    new DelayedCounterOffer(
                        customer: __instance,
                        product: product,
                        bestQuantity,
                        newPrice,
                        acceptOnly: false
                    ).Start();
                }
            }
            else if (Config.AutoContractAcceptedEnabled.Value)
            {
                // Reached only when auto counter-offer is off. No product is resolved and no price
                // is calculated on this path.
                Main.Log($"Auto-scheduling (without counter-offer) for {(__instance.customerData != null ? __instance.customerData.name : "unknown")}");
                // The null product and zero values go out with acceptOnly set to true.
                new DelayedCounterOffer(
                        customer: __instance,
                        product: null,
                        bestQuantity: 0,
                        newPrice: 0f,
                        acceptOnly: true
                    ).Start();
            }
        }

        private static bool Matches(ProductDefinition product, ProductList.Entry entry)
        {
            // The IDs are compared with Equals, so only an exact match counts.
            return product.ID.Equals(entry.ProductID);
        }
    }
}
