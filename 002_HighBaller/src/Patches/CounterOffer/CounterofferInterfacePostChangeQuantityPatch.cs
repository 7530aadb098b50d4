/*
 * Postfix on the counter-offer window's ChangeQuantity. It recalculates a price for the current
 * quantity within the customer's max spend, moves the price selector to that price, and
 * re-evaluates the offer. When FindOptimalPrice gives 1 or less, it scales the customer's
 * originally offered payment to the new quantity instead.
 */
using HarmonyLib;
using HighBaller.Core;
using HighBaller.Core.Models;
using HighBaller.Helpers;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.Messages;
using MelonLoader;

namespace HighBaller.Patches.CounterOffer
{
    [HarmonyPatch(typeof(CounterofferInterface), nameof(CounterofferInterface.ChangeQuantity), new System.Type[] { typeof(float) })]
    public static class CounterofferInterfacePostChangeQuantityPatch
    {
        static void Postfix(float change)
        {
            var messagesApp = PlayerSingleton<MessagesApp>.Instance;
            if (messagesApp == null || !messagesApp.CounterofferInterface.IsOpen) return;

            OfferData data = OfferEvaluator.GetOfferData();
            if (data == null) return;
            var customer = data.Customer;
            float maximumSpend = DealCalculator.CalculateSpendingLimits(customer).MaxSpend;

            var counterofferInterface = messagesApp.CounterofferInterface;
            // If the window has no selected product, the product stored in the offer data is used.
            var selectedProduct = counterofferInterface.selectedProduct ?? data.Product;
            int quantity = data.Quantity;
            float currentPrice = data.Price;
            int newPrice = DealCalculator.FindOptimalPrice(
                    customer,
                    selectedProduct,
                    quantity,
                    1f,
                    maximumSpend
                );
            // The fallback keeps the original price per unit, capped one below max spend. For
            // example, a payment of 300 for 10 units, a new quantity of 15 and a max spend of 400
            // give 300/10*15 = 450, and Min(450, 399) = 399.
            if (newPrice <= 1)
            {
                var offeredInfo = customer.OfferedContractInfo;
                var products = offeredInfo?.Products;
                if (products != null && products.entries != null && products.entries.Count > 0)
                {
                    int originalQuantity = offeredInfo.Products.entries[0].Quantity;
                    if (originalQuantity > 0)
                    {
                        newPrice = System.Math.Min((int)(offeredInfo.Payment / originalQuantity * quantity), (int)maximumSpend - 1);
                        Main.Log($"FindOptimalPrice fallback: proportional price {newPrice} for {quantity} units");
                    }
                }
            }
            if (!UnityEngine.Mathf.Approximately(newPrice, currentPrice))
            {
                // The flag makes the price-change postfix that ChangeAmount triggers skip its own
                // check. The single explicit check below then covers it.
                Main.SuppressNextPriceEval = true;
                counterofferInterface.PriceSelector.ChangeAmount(newPrice - (int)currentPrice);
            }

            // This runs even when the price did not move, so every quantity change is evaluated
            // once.
            OfferEvaluator.OfferPriceChangeCheckNoLog();
        }
    }
}
