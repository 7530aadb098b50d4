/*
 * Postfix on the counter-offer window's SetProduct. When the player switches product, it
 * recalculates quantity and price for the open offer through DealCalculator.FindOptimalQuantity.
 * Any difference is then applied to the window's price selector and quantity as deltas.
 */
using HarmonyLib;
using HighBaller.Core;
using HighBaller.Core.Models;
using HighBaller.Helpers;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.Messages;
using MelonLoader;
using UnityEngine;

namespace HighBaller.Patches.CounterOffer
{
    [HarmonyPatch(typeof(CounterofferInterface), nameof(CounterofferInterface.SetProduct))]
    public static class CounterofferInterfaceChangeProductPatch
    {
        static void Postfix(ProductDefinition newProduct)
        {
            MessagesApp messagesApp = PlayerSingleton<MessagesApp>.Instance;
            if (messagesApp == null || newProduct == null)
            {
                Main.Log("Counteroffer product change skipped because the UI or product is unavailable.", false, true);
                return;
            }
            Main.Log($"CounterofferInterfaceChangeProductPatch: {newProduct.Name}");
            OfferData offer = OfferEvaluator.GetOfferData();
            // With no offer data there is nothing to recalculate against.
            if (offer == null) return;

            Customer customer = offer.Customer;
            int quantity = offer.Quantity;
            float basePrice = offer.Price;

            (int bestQuantity, int newPrice) = DealCalculator.FindOptimalQuantity(
                customer,
                newProduct,
                quantity,
                basePrice * 0.25f
            );

            // If the computed price and quantity equal the current ones, the screen is left untouched.
            if (Mathf.Approximately(newPrice, basePrice) && bestQuantity == quantity) return;

            // Both controls take changes, not absolute values. For example, a base price of 120
            // and a new price of 150 give ChangeAmount(30). The cast drops any fraction of the
            // base price. Changing the price selector also runs
            // CounterofferInterfacePostChangePricePatch, which re-evaluates the offer.
            messagesApp.CounterofferInterface.PriceSelector.ChangeAmount(newPrice - (int)basePrice);
            // A negative difference lowers the quantity; for example, going from 10 to 8 gives
            // ChangeQuantity(-2).
            messagesApp.CounterofferInterface.ChangeQuantity(bestQuantity - quantity);
        }
    }
}
