/*
 * Resolves game Customer objects from a conversation, a MessagesApp or an NPC, and scores which
 * products a customer would order. Every lookup scans GetKnownCustomers, which is rebuilt on each
 * call by merging the game's unlocked customers with all loaded Customer objects and dropping
 * duplicates. CalculatePaymentQuantity turns GetProductAppeal and the customer's weekly spend into
 * a suggested quantity and payment. GetProductsFromCustomer applies it to each orderable product
 * and keeps the four most appealing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HighBaller.Core;
using UnityEngine;

namespace HighBaller.Helpers
{
    public static class CustomerHelper
    {
        /// <summary>
        /// Pairs an orderable product with its computed payment, quantity, quality and appeal.
        /// </summary>
        public class ProductOrders
        {
            public Il2CppScheduleOne.Product.ProductDefinition Product { get; set; }
            public Core.Models.PaymentQuantityResult PaymentQuantity { get; set; }
        }

        public static Il2CppScheduleOne.Economy.Customer GetCustomerFromConversation(Il2CppScheduleOne.Messaging.MSGConversation conversation)
        {
            if (conversation == null)
            {
                Main.Log("Could not resolve customer because the conversation is null.");
                return null;
            }

            var conversationName = conversation.ContactName;
            // Customers are tried in list order, each by conversation reference and then by name.
            // An earlier customer with a matching name therefore wins over a later one holding the
            // same conversation object.
            foreach (var customer in GetKnownCustomers().Where(knownCustomer =>
                         knownCustomer != null &&
                         knownCustomer.NPC != null))
            {
                if (ReferenceEquals(customer.NPC.MSGConversation, conversation))
                {
                    return customer;
                }

                // Compares case-insensitively against the NPC's full name or customerData.name; a
                // blank contact name skips this test.
                if (!string.IsNullOrWhiteSpace(conversationName) &&
                    (string.Equals(customer.NPC.FullName, conversationName, StringComparison.OrdinalIgnoreCase) ||
                     (customer.customerData != null && string.Equals(customer.customerData.name, conversationName,
                         StringComparison.OrdinalIgnoreCase))))
                {
                    return customer;
                }
            }

            Main.Log($"Could not resolve customer from conversation: {conversationName}");
            return null;
        }

        public static Il2CppScheduleOne.Economy.Customer GetCustomerFromMessagesApp(
            Il2CppScheduleOne.UI.Phone.Messages.MessagesApp messagesApp)
        {
            if (messagesApp != null)
            {
                // Looks up the conversation currently open in the app.
                return GetCustomerFromConversation(messagesApp.currentConversation);
            }

            Main.Log("Could not resolve customer because MessagesApp is null.");
            return null;
        }

        /// <summary>
        /// Scores a product as the customer's enjoyment at the quality its standards call for, plus
        /// a price term. Returns 0 for missing data or for a market value of zero or less, which
        /// also rules out dividing by zero below.
        /// </summary>
        public static float GetProductAppeal(
            Il2CppScheduleOne.Product.ProductDefinition product,
            Il2CppScheduleOne.Economy.Customer customer,
            float? overridePrice = null)
        {
            if (product == null || customer == null || customer.customerData == null || product.MarketValue <= 0f)
            {
                Main.Log("Product appeal calculation skipped because the product or customer data is invalid.");
                return 0f;
            }

            var productEnjoyment = customer.GetProductEnjoyment(product,
                Il2CppScheduleOne.Economy.StandardsMethod.GetCorrespondingQuality(customer.customerData.Standards));
            var price = overridePrice ?? product.Price;
            var priceRatio = price / product.MarketValue;
            // Lerp clamps its factor to [0, 1], so the term is +1 at a price of 0, 0 at market
            // value and -1 at twice market value or more. Example: a price of 30 with a market
            // value of 20 gives a ratio of 1.5 and a term of -0.5.
            var priceFactor = Mathf.Lerp(1f, -1f, priceRatio / 2f);
            return productEnjoyment + priceFactor;
        }

        /// <summary>
        /// Suggests a quantity and total payment for one product. Null input returns null. A price
        /// of zero or less, or an appeal under 0.05, returns a result with zero payment and zero
        /// quantity.
        /// </summary>
        public static Core.Models.PaymentQuantityResult CalculatePaymentQuantity(
            Il2CppScheduleOne.Product.ProductDefinition product,
            Il2CppScheduleOne.Economy.Customer customer,
            float? overridePrice = null)
        {
            if (product == null || customer == null || customer.customerData == null)
            {
                Main.Log("Payment quantity calculation skipped because the product or customer is invalid.");
                return null;
            }

            var customerData = customer.customerData;
            var quality =
                Il2CppScheduleOne.Economy.StandardsMethod.GetCorrespondingQuality(customerData.Standards);
            var price = overridePrice ?? product.Price;
            if (price <= 0f)
            {
                Main.Log("Payment quantity calculation skipped because the price is not greater than zero.");
                return new Core.Models.PaymentQuantityResult
                {
                    Payment = 0,
                    Quantity = 0,
                    Quality = quality,
                    Appeal = 0f
                };
            }

            var appeal = GetProductAppeal(product, customer, overridePrice);

            // If appeal is below threshold, no payment or quantity is needed
            if (appeal < 0.05f)
            {
                return new Core.Models.PaymentQuantityResult
                {
                    Payment = 0,
                    Quantity = 0,
                    Quality = quality,
                    Appeal = appeal
                };
            }

            // Calculate quantitySignificance from the product enjoyment
            var quantitySignificance = customer.GetProductEnjoyment(product, quality);

            // Calculate suggestedOrderDays
            var suggestedOrderDays = 7;
            // Customers with an assigned dealer keep 7 days; others spread their spend over their
            // order days, counting at least one.
            if (customer.AssignedDealer == null)
            {
                var orderDays = new Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.GameTime.EDay>();
                customerData.GetOrderDays(customer.CurrentAddiction,
                    customer.NPC.RelationData.RelationDelta / 5f, orderDays);
                suggestedOrderDays = Math.Max(orderDays.Count, 1);
            }

            // Lerp clamps enjoyment to [0, 1], so the factor runs from 0.66 to 1.5 and any
            // negative enjoyment gives 0.66.
            var dailySpend =
                (customerData.GetAdjustedWeeklySpend(customer.NPC.RelationData.RelationDelta / 5f) /
                 suggestedOrderDays) *
                Mathf.Lerp(0.66f, 1.5f, quantitySignificance);

            var adjustedPrice = price * Mathf.Lerp(0.66f, 1.5f, quantitySignificance);
            // The quantity uses the plain price, while the payment below uses the adjusted one.
            // Example: a weekly spend of 700 over 5 days is 140 per day. With enjoyment 0.5 the
            // factor is 1.08, giving 151.2, and at a price of 10 the quantity rounds to 15.
            var suggestedQuantity =
                Mathf.Clamp(Mathf.RoundToInt(dailySpend / price), 1, 1000);

            if (suggestedQuantity >= 14)
            {
                // suggestedQuantity / 5 is integer division, so the quantity drops to the multiple
                // of 5 at or below it: 17 gives 15, and 14 gives 10.
                suggestedQuantity = Mathf.RoundToInt(suggestedQuantity / 5) * 5;
            }

            // Rounds the payment to the nearest multiple of 5. Continuing the example: an adjusted
            // price of 10.8 times 15 is 162, divided by 5 is 32.4, which rounds to 32 for a
            // payment of 160.
            var suggestedPayment =
                Mathf.RoundToInt(adjustedPrice * suggestedQuantity / 5f) * 5;

            return new Core.Models.PaymentQuantityResult
            {
                Payment = suggestedPayment,
                Quantity = suggestedQuantity,
                Quality = quality,
                Appeal = appeal
            };
        }

        /// <summary>
        /// Returns the first known customer whose NPC equals npc or has the same full name,
        /// ignoring case.
        /// </summary>
        public static Il2CppScheduleOne.Economy.Customer GetCustomerFromNpc(Il2CppScheduleOne.NPCs.NPC npc)
        {
            if (npc == null)
            {
                Main.Log("Could not resolve customer because the NPC is null.");
                return null;
            }

            foreach (var customer in GetKnownCustomers().Where(knownCustomer =>
                         knownCustomer != null &&
                         knownCustomer.NPC != null &&
                         (knownCustomer.NPC.Equals((Il2CppSystem.Object)npc) ||
                          string.Equals(knownCustomer.NPC.FullName, npc.FullName, StringComparison.OrdinalIgnoreCase))))
            {
                return customer;
            }

            Main.Log($"Could not resolve customer from NPC: {npc.FullName}");
            return null;
        }

        /// <summary>
        /// Scores each orderable product and keeps those with a result and an appeal of at least
        /// 0.05. It then sorts them by appeal, highest first, and returns at most four. List.Sort
        /// is not stable, so products with equal appeal can come out in any order.
        /// </summary>
        public static IEnumerable<ProductOrders> GetProductsFromCustomer(Il2CppScheduleOne.Economy.Customer customer)
        {
            if (customer == null)
            {
                Main.Log("Could not get products because the customer is null.");
                return Array.Empty<ProductOrders>();
            }

            var productOrders = new List<ProductOrders>();

            // Enumerate Il2Cpp list using native enumerator
            var enumerator = customer.GetOrderableProducts(null).GetEnumerator();
            while (enumerator.MoveNext())
            {
                var product = enumerator.Current;
                var paymentQuantityResult = CalculatePaymentQuantity(product, customer);

                if (paymentQuantityResult != null && paymentQuantityResult.Appeal >= 0.05f)
                {
                    productOrders.Add(new ProductOrders
                    {
                        Product = product,
                        PaymentQuantity = paymentQuantityResult
                    });
                }
            }

            productOrders.Sort((a, b) => b.PaymentQuantity.Appeal.CompareTo(a.PaymentQuantity.Appeal));

            return productOrders.Take(4);
        }

        /// <summary>
        /// Builds a fresh list on each call, with unlocked customers first. Each source has its own
        /// try block, so a failure in one still keeps what the other adds.
        /// </summary>
        public static List<Il2CppScheduleOne.Economy.Customer> GetKnownCustomers()
        {
            var customers = new List<Il2CppScheduleOne.Economy.Customer>();

            // 1. Game's own unlocked customers
            try
            {
                var unlockedCustomers = Il2CppScheduleOne.Economy.Customer.UnlockedCustomers;
                if (unlockedCustomers != null)
                {
                    foreach (var c in unlockedCustomers)
                    {
                        AddCustomer(customers, c);
                    }
                }
            }
            catch (Exception ex)
            {
                Main.Log($"Error enumerating UnlockedCustomers: {ex.Message}");
            }

            // 2. All loaded Customer objects, including custom NPCs
            try
            {
                // Resources.FindObjectsOfTypeAll also returns inactive objects, so customers that
                // are not active in the scene are included as well. AddCustomer skips any already
                // taken from the first source.
                var allCustomers =
                    Resources.FindObjectsOfTypeAll<Il2CppScheduleOne.Economy.Customer>();
                if (allCustomers != null)
                {
                    foreach (var c in allCustomers)
                    {
                        AddCustomer(customers, c);
                    }
                }
            }
            catch (Exception ex)
            {
                Main.Log($"Error enumerating all Customer objects: {ex.Message}");
            }

            Main.Log($"GetKnownCustomers found {customers.Count} customers (incl. S1API custom NPCs)", false, false);
            return customers;
        }

        /// <summary>
        /// Skips null customers and those without an NPC. A customer missing customerData is kept
        /// unless its custom NPC mode is Exclude or higher. Duplicates by reference or by the same NPC
        /// are not added again. Any exception is logged and the customer is skipped.
        /// </summary>
        private static void AddCustomer(List<Il2CppScheduleOne.Economy.Customer> customers,
            Il2CppScheduleOne.Economy.Customer customer)
        {
            if (customer == null)
            {
                return;
            }

            // Null-safe: custom NPCs may have missing customerData
            try
            {
                if (customer.NPC == null)
                {
                    return;
                }

                if (customer.customerData == null)
                {
                    // Exclude and above skip custom NPCs with missing customerData
                    if (Config.GetCustomNpcMode(customer.NPC) >= S1APINPCHandling.Exclude)
                    {
                        Main.Log("Skipping custom NPC with missing customerData (Mode 2).", false, false);
                        return;
                    }

                    Main.Log($"Adding custom NPC with missing customerData: {customer.NPC.FullName ?? "unknown"}",
                        false, false);
                }

                // A customer counts as a duplicate if it is the same object or shares the same
                // NPC. The check is a linear scan over the list built so far.
                if (!customers.Any(existing => existing == customer || (existing != null && existing.NPC != null &&
                     customer.NPC != null && existing.NPC == customer.NPC)))
                {
                    customers.Add(customer);
                }
            }
            catch (Exception ex)
            {
                Main.Log($"Error adding customer: {ex.Message}");
            }
        }
    }
}
