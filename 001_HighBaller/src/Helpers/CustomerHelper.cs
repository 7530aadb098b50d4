/*
 * Finds Customer objects and works out what they would order. GetKnownCustomers merges the game's
 * unlocked customers with every loaded Customer object, using AddCustomer to filter and
 * de-duplicate them. The lookups by conversation, messages app or NPC all search that merged list
 * and return the first match. CalculatePaymentQuantity uses GetProductAppeal to gate and size an
 * order. GetProductsFromCustomer runs it on every orderable product and keeps the most appealing
 * ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HighBaller.Core;
using HighBaller.Core.Models;
using ScheduleOne.Economy;
using ScheduleOne.ItemFramework;
using ScheduleOne.Messaging;
using ScheduleOne.NPCs;
using ScheduleOne.Product;
using ScheduleOne.UI.Phone.Messages;
using UnityEngine;
using MelonLoader;

namespace HighBaller.Helpers
{
    public static class CustomerHelper
    {
        /// <summary>
        /// Pairs a product with the order result calculated for it; both properties start as null!
        /// and are always set when GetProductsFromCustomer builds an entry.
        /// </summary>
        public class ProductOrders
        {
            public ProductDefinition Product { get; set; } = null!;
            public PaymentQuantityResult PaymentQuantity { get; set; } = null!;
        }

        public static Customer? GetCustomerFromConversation(MSGConversation? conversation)
        {
            if (conversation == null)
            {
                Main.Log("Could not resolve customer because the conversation is null.", debug: true);
                return null;
            }

            var conversationContactName = conversation.ContactName;

            // The first match in list order wins, so a name match on an earlier customer beats a
            // reference match on a later one.
            foreach (var customer in GetKnownCustomers())
            {
                if (customer == null || customer.NPC == null)
                {
                    continue;
                }

                if (ReferenceEquals(customer.NPC.MSGConversation, conversation))
                {
                    return customer;
                }

                // Name matching is skipped for a blank contact name. Otherwise it compares
                // case-insensitively against both the NPC's full name and the customer data name.
                if (!string.IsNullOrWhiteSpace(conversationContactName) &&
                    (string.Equals(customer.NPC.FullName, conversationContactName, StringComparison.OrdinalIgnoreCase) ||
                     (customer.customerData != null && string.Equals(customer.customerData.name, conversationContactName, StringComparison.OrdinalIgnoreCase))))
                {
                    return customer;
                }
            }

            Main.Log($"Could not resolve customer from conversation: {conversationContactName}", debug: true);
            return null;
        }

        public static Customer? GetCustomerFromMessagesApp(MessagesApp? messagesApp)
        {
            if (messagesApp != null)
            {
                return GetCustomerFromConversation(messagesApp.currentConversation);
            }

            Main.Log("Could not resolve customer because MessagesApp is null.", debug: true);
            return null;
        }

        public static float GetProductAppeal(ProductDefinition? product, Customer? customer, float? overridePrice = null)
        {
            // The MarketValue check prevents the division by zero below.
            if (product == null || customer == null || customer.customerData == null || product.MarketValue <= 0f)
            {
                Main.Log("Product appeal calculation skipped because the product or customer data is invalid.", debug: true);
                return 0f;
            }

            var enjoyment =
                customer.GetProductEnjoyment(product, StandardsMethod.GetCorrespondingQuality(customer.customerData.Standards));
            // Mathf.Lerp clamps its factor to the range 0 to 1, so this term is 1 at price 0, 0 at
            // market value, and -1 at twice market value or more. For example, a price of 150 with
            // a market value of 100 gives a ratio of 1.5, a factor of 0.75 and a term of -0.5.
            var portionOfMarketPrice = (overridePrice ?? product.Price) / product.MarketValue;
            var portionOfMarketPriceNormal = Mathf.Lerp(1f, -1f, portionOfMarketPrice / 2f);
            return enjoyment + portionOfMarketPriceNormal;
        }

        public static PaymentQuantityResult? CalculatePaymentQuantity(ProductDefinition? product, Customer? customer, float? overridePrice = null)
        {
            if (product == null || customer == null || customer.customerData == null)
            {
                Main.Log("Payment quantity calculation skipped because the product or customer is invalid.", debug: true);
                return null;
            }

            var customerData = customer.customerData;
            var quality = StandardsMethod.GetCorrespondingQuality(customerData.Standards);
            var price = overridePrice ?? product.Price;

            // A price of zero or less returns a zero order instead of null, so callers still get
            // the quality value.
            if (price <= 0f)
            {
                Main.Log("Payment quantity calculation skipped because the price is not greater than zero.", debug: true);
                return new PaymentQuantityResult
                {
                    Payment = 0f,
                    Quantity = 0,
                    Quality = quality,
                    Appeal = 0f
                };
            }

            var appeal = GetProductAppeal(product, customer, overridePrice);
            // Below 0.05 appeal the customer orders nothing; GetProductsFromCustomer uses the same
            // threshold for filtering.
            if (appeal < 0.05f)
            {
                return new PaymentQuantityResult
                {
                    Payment = 0f,
                    Quantity = 0,
                    Quality = quality,
                    Appeal = appeal
                };
            }

            var enjoyment = customer.GetProductEnjoyment(product, quality);
            // A customer with an assigned dealer is counted as ordering every day. Otherwise the
            // number of order days is used, raised to at least 1 so the division below never
            // divides by zero.
            var ordersPerWeek = 7;
            if (customer.AssignedDealer == null)
            {
                var orderDaysList = new List<ScheduleOne.GameTime.EDay>();
                customerData.GetOrderDays(customer.CurrentAddiction, customer.NPC.RelationData.RelationDelta / 5f, orderDaysList);
                ordersPerWeek = Math.Max(orderDaysList.Count, 1);
            }

            // The weekly spend for one order is scaled by 0.66 to 1.5 according to enjoyment, with
            // enjoyment clamped to the range 0 to 1 by Lerp.
            var totalMoneyForProduct = customerData.GetAdjustedWeeklySpend(customer.NPC.RelationData.RelationDelta / 5f) /
                                       ordersPerWeek *
                                       Mathf.Lerp(0.66f, 1.5f, enjoyment);
            var adjustedPrice = price * Mathf.Lerp(0.66f, 1.5f, enjoyment);
            // The quantity is based on the unadjusted price, while the payment below uses the
            // enjoyment-adjusted price.
            var quantity = Mathf.Clamp(Mathf.RoundToInt(totalMoneyForProduct / price), 1, 1000);

            if (quantity >= 14)
            {
                // quantity / 5 is integer division, so this rounds down to a multiple of 5: 17 and
                // 19 both become 15.
                quantity = Mathf.RoundToInt(quantity / 5) * 5;
            }

            // The payment is rounded to the nearest 5. For example, an adjusted price of 13 with a
            // quantity of 7 gives 91, then 18.2, then 18, for a payment of 90.
            var payment = Mathf.RoundToInt(adjustedPrice * quantity / 5f) * 5;

            return new PaymentQuantityResult
            {
                Payment = payment,
                Quantity = quantity,
                Quality = quality,
                Appeal = appeal
            };
        }

        public static Customer? GetCustomerFromNpc(NPC? npc)
        {
            if (npc == null)
            {
                Main.Log("Could not resolve customer because the NPC is null.", debug: true);
                return null;
            }

            foreach (var customer in GetKnownCustomers())
            {
                // The NPC matches by reference or by a case-insensitive full name, and the first
                // customer found wins.
                if (customer != null && customer.NPC != null &&
                    (ReferenceEquals(customer.NPC, npc) || string.Equals(customer.NPC.FullName, npc.FullName, StringComparison.OrdinalIgnoreCase)))
                {
                    return customer;
                }
            }

            Main.Log($"Could not resolve customer from NPC: {npc.FullName}", debug: true);
            return null;
        }

        public static IEnumerable<ProductOrders> GetProductsFromCustomer(Customer? customer)
        {
            if (customer == null)
            {
                Main.Log("Could not get products because the customer is null.", debug: true);
                return Array.Empty<ProductOrders>();
            }

            var productOrdersList = new List<ProductOrders>();
            var orderableProducts = customer.GetOrderableProducts(null);

            foreach (var product in orderableProducts)
            {
                // Orders are calculated at the product's own price, with no override.
                var paymentQuantityResult = CalculatePaymentQuantity(product, customer);
                if (paymentQuantityResult is { Appeal: >= 0.05f })
                {
                    productOrdersList.Add(new ProductOrders
                    {
                        Product = product,
                        PaymentQuantity = paymentQuantityResult
                    });
                }
            }

            // Sorted by descending appeal, so Take(4) keeps at most the four most appealing
            // products.
            productOrdersList.Sort((a, b) => b.PaymentQuantity.Appeal.CompareTo(a.PaymentQuantity.Appeal));
            return productOrdersList.Take(4);
        }

        public static List<Customer> GetKnownCustomers()
        {
            var customers = new List<Customer>();

            // Each source has its own try block, so a failure in one still leaves the other's
            // customers in the list. Unlocked customers are added first and therefore come first
            // in the list.
            try
            {
                var unlocked = Customer.UnlockedCustomers;
                if (unlocked != null)
                {
                    foreach (var customer in unlocked)
                    {
                        AddCustomer(customers, customer);
                    }
                }
            }
            catch (Exception ex)
            {
                Main.Log($"Error enumerating UnlockedCustomers: {ex.Message}", debug: true);
            }

            try
            {
                // Ensures S1API-loaded custom NPC contacts appear for filters/settings even if UnlockedCustomers is stale.
                var allLoadedCustomerObjects = Resources.FindObjectsOfTypeAll<Customer>();
                if (allLoadedCustomerObjects != null)
                {
                    foreach (var customer in allLoadedCustomerObjects)
                    {
                        AddCustomer(customers, customer);
                    }
                }
            }
            catch (Exception ex)
            {
                Main.Log($"Error enumerating all Customer objects: {ex.Message}", debug: true);
            }

            Main.Log($"GetKnownCustomers found {customers.Count} customers (incl. S1API custom NPCs)");
            return customers;
        }

        private static void AddCustomer(List<Customer> customers, Customer? customer)
        {
            if (customer == null)
            {
                return;
            }

            try
            {
                if (customer.NPC == null)
                {
                    return;
                }

                // A customer with no customer data is kept unless its custom-NPC mode is Exclude
                // or higher.
                if (customer.customerData == null)
                {
                    if (Config.GetCustomNpcMode(customer.NPC) >= S1APINPCHandling.Exclude)
                    {
                        Main.Log("Skipping custom NPC with missing customerData (Mode 2).");
                        return;
                    }

                    Main.Log($"Adding custom NPC with missing customerData: {customer.NPC.FullName ?? "unknown"}");
                }

                // Two entries count as duplicates when they are the same object or share the same
                // NPC object; the first one added is kept.
                if (customers.Any(existing => ReferenceEquals(existing, customer) ||
                                              (existing != null && existing.NPC != null && customer.NPC != null && ReferenceEquals(existing.NPC, customer.NPC))))
                {
                    return;
                }

                customers.Add(customer);
            }
            catch (Exception ex)
            {
                Main.Log($"Error adding customer: {ex.Message}", debug: true);
            }
        }

    }
}
