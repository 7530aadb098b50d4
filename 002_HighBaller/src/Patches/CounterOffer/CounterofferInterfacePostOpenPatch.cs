/*
 * Postfix on the counter-offer window's Open. It finds the customer behind the conversation and
 * asks DealCalculator.FindOptimalQuantity for a better quantity and price. The result is applied
 * to the window as deltas, but only when it raises the price.
 */
using HarmonyLib;
using HighBaller.Core;
using HighBaller.Helpers;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.Messages;
using MelonLoader;
using System;

namespace HighBaller.Patches.CounterOffer
{
    /// <summary>
    /// When the counter-offer window opens, it proposes a better quantity and price unless the
    /// NPC's mode is Exclude or higher.
    /// </summary>
    [HarmonyPatch(typeof(CounterofferInterface), nameof(CounterofferInterface.Open))]
    public static class CounterofferInterfacePostOpenPatch
    {
        static void Postfix(ProductDefinition product, int quantity, float price, MSGConversation _conversation, Action<ProductDefinition, int, float> _orderConfirmedCallback)
        {
            var messagesApp = PlayerSingleton<MessagesApp>.Instance;
            var customer = CustomerHelper.GetCustomerFromConversation(_conversation);
            // The customer is looked up before the null checks, so a conversation with no customer
            // also ends here.
            if (messagesApp == null || product == null || customer == null)
            {
                Main.Log("Counteroffer open automation skipped because the UI, product, or customer is unavailable.", false, true);
                return;
            }
            if (Config.GetCustomNpcMode(customer.NPC) < S1APINPCHandling.Exclude)
            {
                var (bestQuantity, newPrice) = DealCalculator.FindOptimalQuantity(
                    customer,
                    product,
                    quantity,
                    price
                );

                // The proposal is used only when it raises the price. For example, with an opening
                // price of 100 and a computed price of 100, neither price nor quantity changes.
                if (newPrice <= price) return;
                // The cast truncates the opening price. For example, 99.5 and a new price of 120
                // give a change of 21.
                messagesApp.CounterofferInterface.PriceSelector.ChangeAmount(newPrice - (int)price);
                messagesApp.CounterofferInterface.ChangeQuantity(bestQuantity - quantity);
            }
        }
    }
}
