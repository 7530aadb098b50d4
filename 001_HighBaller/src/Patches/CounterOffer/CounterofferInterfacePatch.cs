/*
 * Keeps the phone's counteroffer screen filled with computed values. When the screen opens, and
 * when its product changes, a quantity and amount from DealCalculator.FindOptimalQuantity are
 * applied through the interface's own change methods, which take differences from the current
 * values. A quantity change recomputes the price with FindOptimalPrice, falling back to a share of
 * the offered contract's payment in proportion to quantity. Changes on the price selector run
 * OfferEvaluator's check, and the shared Main.SuppressNextPriceEval flag skips that check once
 * when the quantity patch moves the price itself, because that patch runs the check right
 * afterwards.
 */
using System;
using HarmonyLib;
using HighBaller.Core;
using HighBaller.Core.Models;
using HighBaller.Helpers;
using MelonLoader;
using ScheduleOne.UI;
using ScheduleOne.UI.Phone.Messages;
using ScheduleOne.UI.Phone;
using ScheduleOne.Product;
using ScheduleOne.Economy;
using ScheduleOne.Quests;
using UnityEngine;
using ScheduleOne.Messaging;
using ScheduleOne.DevUtilities;

namespace HighBaller.Patches.CounterOffer
{
    [HarmonyPatch(typeof(CounterofferInterface), "SetProduct")]
    public static class CounterofferInterfaceChangeProductPatch
    {
        private static void Postfix(ProductDefinition newProduct)
        {
            var messageApp = PlayerSingleton<MessagesApp>.Instance;
            if (messageApp == null || newProduct == null)
            {
                Main.Log("Counteroffer product change skipped because the UI or product is unavailable.", error: true);
                return;
            }

            Main.Log($"CounterofferInterfaceChangeProductPatch: {newProduct.Name}");
            var offer = OfferEvaluator.GetOfferData();
            if (offer == null) return;

            var customer = offer.Customer;
            int quantity = offer.Quantity;
            float price = offer.Price;
            // The price passed on is a quarter of the current one; for example, a current price of
            // 200 passes 50.
            var (newQuantity, newAmount)=DealCalculator.FindOptimalQuantity(customer, newProduct, quantity, price * 0.25f);
            if (Mathf.Approximately(newAmount, price) && newQuantity == quantity) return; // Price and quantity already match, no need to evaluate.

            // Both calls take deltas from the current values: with a price of 200.7 and newAmount
            // 260, the amount changes by 260 - 200 = 60. The ChangeAmount call also reaches the
            // price-selector postfix below, which runs the offer check.
            messageApp.CounterofferInterface.PriceSelector.ChangeAmount(newAmount - (int)price);
            messageApp.CounterofferInterface.ChangeQuantity(newQuantity - quantity);
        }
    }

    [HarmonyPatch(typeof(AmountSelector), "ChangeAmount")]
    public static class CounterofferInterfacePostChangePricePatch
    {
        private static void Postfix(AmountSelector __instance, float change)
        {
            var messageApp = PlayerSingleton<MessagesApp>.Instance;
            // Only the counteroffer's own price selector counts; any other AmountSelector returns
            // at once.
            if (messageApp?.CounterofferInterface == null
             || messageApp.CounterofferInterface.PriceSelector != __instance) return;

            // The flag is one-shot: it is cleared on first use, so only the next price change
            // skips the check.
            if (Main.SuppressNextPriceEval)
            {
                Main.SuppressNextPriceEval = false;
                return;
            }

            OfferEvaluator.OfferPriceChangeCheckNoLog();
        }
    }

    [HarmonyPatch(typeof(CounterofferInterface), "ChangeQuantity", [typeof(float)])]
    public static class CounterofferInterfacePostChangeQuantityPatch
    {
        private static void Postfix(float change)
        { 
            var messageApp = PlayerSingleton<MessagesApp>.Instance;
            // Quantity changes while the counteroffer screen is closed are ignored.
            if (messageApp == null || !messageApp.CounterofferInterface.IsOpen) return;

            var offer = OfferEvaluator.GetOfferData();
            if (offer == null) return;

            var customer = offer.Customer;
            float maxSpend = DealCalculator.CalculateSpendingLimits(customer).MaxSpend;

            var counterofferInterface = messageApp.CounterofferInterface;
            // The product currently selected on screen takes precedence over the one stored in the
            // offer data.
            var product = counterofferInterface.selectedProduct ?? offer.Product;
            int quantity = offer.Quantity;
            float price  = offer.Price;

            int newPrice = DealCalculator.FindOptimalPrice(customer, product, quantity, valueToBeat: 1f, maxSpend);
            // A result of 1 or less falls through to the proportional fallback; if the customer
            // has no offered contract entries or the contract quantity is 0, newPrice stays as
            // returned.
            if (newPrice <= 1f)
            {
                var offeredContractInfo = customer.OfferedContractInfo;
                if (offeredContractInfo?.Products?.entries != null && offeredContractInfo.Products.entries.Count > 0)
                {
                    int contractQty = offeredContractInfo.Products.entries[0].Quantity;
                    if (contractQty > 0)
                    {
                        // Example: a payment of 300 for 10 units and a new quantity of 15 gives
                        // 300 / 10 * 15 = 450, capped at (int)maxSpend - 1, so a MaxSpend of 400.9
                        // yields 399.
                        newPrice = Math.Min((int)(offeredContractInfo.Payment / contractQty * quantity), (int)maxSpend - 1);
                        Main.Log($"FindOptimalPrice fallback: proportional price {newPrice} for {quantity} units");
                    }
                }
            }

            if (!Mathf.Approximately(newPrice, price))
            {
                // The flag is set before ChangeAmount so that the price-selector postfix skips its
                // check, which then runs exactly once on the next line.
                Main.SuppressNextPriceEval = true;
                counterofferInterface.PriceSelector.ChangeAmount(newPrice - (int)price);
            }
            // Runs even when the price did not change.
            OfferEvaluator.OfferPriceChangeCheckNoLog();
        }
    }
    [HarmonyPatch(typeof(CounterofferInterface), "Open")]
    public static class CounterofferInterfacePostOpenPatch
    {
        private static void Postfix(
            ProductDefinition product,
            int quantity,
            float price,
            MSGConversation _conversation,
            Action<ProductDefinition, int, float> _orderConfirmedCallback)
        {
            var messageApp = PlayerSingleton<MessagesApp>.Instance;
            // The customer is resolved from the conversation the screen was opened for.
            var customer   = CustomerHelper.GetCustomerFromConversation(_conversation);

            if (messageApp == null || product == null || customer == null)
            {
                Main.Log("Counteroffer open automation skipped because the UI, product, or customer is unavailable.", error: true);
                return;
            }

            // Custom NPCs in Exclude mode or higher keep the counteroffer the game
            // opened.
            if (Config.GetCustomNpcMode(customer.NPC) < S1APINPCHandling.Exclude)
            { 
                var (newQuantity, newAmount) = DealCalculator.FindOptimalQuantity(customer, product, quantity, price);
                // The computed values are applied only when the amount is above the price the game
                // opened with; opened at 150 and computed at 140, the screen stays as it is.
                if (newAmount <= price) return;

                messageApp.CounterofferInterface.PriceSelector.ChangeAmount(newAmount - (int)price);
                messageApp.CounterofferInterface.ChangeQuantity(newQuantity - quantity);
            }
        }
    }

}
