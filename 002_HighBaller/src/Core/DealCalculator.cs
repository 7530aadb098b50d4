/*
 * Prices and sizes deal offers by measuring them against the customer's original offer.
 * CalculateSuccessProbability scores a proposed quantity and total price. FindOptimalPrice bisects
 * integer prices below the spending cap to find the highest one that still meets the minimum
 * probability. FindOptimalQuantity gets that cap from CalculateSpendingLimits, adds units while
 * the best price keeps growing, and can then round the quantity to a multiple of five through
 * RoundQuantityToFive. When no original offer is passed in, it is rebuilt from the customer's
 * offered contract. Invalid input is logged and returns zero or the input values.
 */
using System;
using HighBaller.Helpers;
using HighBaller.Core.Models;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI.Phone.Messages;
using UnityEngine;

namespace HighBaller.Core
{
    public static class DealCalculator
    {
        /// <summary>
        /// Returns a chance in [0, 1] that the customer accepts quantity units for the given total
        /// price, judged against the value of the original offer. A quantity of zero or less,
        /// missing data or an unresolvable original product gives 0.
        /// </summary>
        public static float CalculateSuccessProbability(Customer customer,
            Il2CppScheduleOne.Product.ProductDefinition product, int quantity, float price,
            InitialOfferData initialOfferData)
        {
            if ((customer == null) || (product == null) || (initialOfferData == null) || (quantity <= 0) || (initialOfferData.Quantity <= 0))
            {
                Main.Log("Success probability calculation skipped because the input data is invalid.");
                return 0f;
            }

            if (customer.CustomerData == null)
            {
                Main.Log("Success probability calculation skipped because customerData is null.");
                return 0f;
            }

            var initialOfferProduct = Il2CppScheduleOne.Registry.GetItem<ProductDefinition>(initialOfferData.ProductId);
            if (initialOfferProduct == null)
            {
                Main.Log("Success probability calculation skipped because the initial product could not be resolved.");
                return 0f;
            }

            // Baseline: the value proposition of the original product at its original per-unit
            // price.
            var expectedValue =
                Customer.GetValueProposition(initialOfferProduct,
                    initialOfferData.Payment / initialOfferData.Quantity);

            var productEnjoyment = customer.GetProductEnjoyment(product);
            // Maps enjoyment from [-1, 1] onto [0, 1], so an enjoyment of 0 gives 0.5.
            var enjoymentFactor = Mathf.InverseLerp(-1f, 1f, productEnjoyment);

            // The proposed total is divided by quantity so that both value propositions compare
            // per-unit prices.
            var valueProposition = Customer.GetValueProposition(product, price / quantity);
            // Works out to 1 - |r^0.6 - 1| clamped to [0, 1], where r is quantity over the
            // original quantity. It is 1 at the original quantity and falls to 0 at zero and at
            // about 3.17 times the original. Example: 20 units against 10 gives r^0.6 of about
            // 1.516 and a multiplier of about 0.484, while 5 against 10 gives about 0.660.
            var quantityMultiplier =
                Mathf.Lerp(1f,
                    0f, Mathf.Abs(
                        Mathf.Lerp(0f, 2f,
                            Mathf.Pow((float)quantity / initialOfferData.Quantity, 0.6f) * 0.5f) - 1f));

            // An offer worth more than the original, even after the quantity penalty, is accepted
            // outright.
            if (valueProposition * quantityMultiplier > expectedValue)
            {
                return 1f;
            }

            // A value proposition under 0.12 is refused regardless of enjoyment.
            if (valueProposition < 0.12f)
            {
                return 0f;
            }

            // Second test: enjoyment scales the bar, while the odds combine enjoyment, quantity
            // and value.
            var threshold = productEnjoyment * expectedValue;
            var odds = enjoymentFactor * quantityMultiplier * valueProposition;
            if (odds > threshold)
            {
                return 1f;
            }

            // Falls off with the shortfall: result = clamp01((0.9 - g + b) / 0.9). Here g is
            // (threshold - odds) / 0.2 clamped to [0, 1], and b is 0.2 times the larger of
            // addiction and normalized relation, also clamped. Example: a shortfall of 0.1 gives g
            // = 0.5, and with b = 0.1 the result is 0.5 / 0.9, about 0.556. A shortfall of 0.2 or
            // more with b = 0 gives 0.
            return Mathf.Clamp01((0.9f - (Mathf.Lerp(0f, 1f, (threshold - odds) / 0.2f) - Mathf.Lerp(0f, 0.2f,
                                             Mathf.Max(customer.CurrentAddiction,
                                                 customer.NPC.RelationData.NormalizedRelationDelta)))) / 0.9f);
        }

        /// <summary>
        /// Splits the customer's adjusted weekly spend evenly over its order days, counting at
        /// least one, to get the per-order spend, and allows three times that as the maximum.
        /// Example: a weekly spend of 700 over 5 order days gives 140 per order and a maximum of
        /// 420. A null customer or missing data gives (0, 0).
        /// </summary>
        public static (float MaxSpend, float IndividualSpend) CalculateSpendingLimits(Customer customer)
        {
            if (customer == null)
            {
                Main.Log("Spending limit calculation skipped because the customer is null.");
                return (0, 0);
            }

            var customerData = customer.CustomerData;
            if (customerData == null)
            {
                Main.Log("Spending limit calculation skipped because customerData is null.");
                return (0, 0);
            }

            var orderDays = new Il2CppSystem.Collections.Generic.List<EDay>();
            // Order days depend on addiction and on the relation delta divided by 5; the same
            // scaled relation feeds the weekly spend below.
            customerData.GetOrderDays(customer.CurrentAddiction,
                customer.NPC.RelationData.RelationDelta / 5f, orderDays);

            var suggestedOrderDays = Math.Max(orderDays.Count, 1);
            var individualSpend =
                (customerData.GetAdjustedWeeklySpend(customer.NPC.RelationData.RelationDelta / 5f) /
                 suggestedOrderDays);

            return (individualSpend * 3, individualSpend);
        }

        /// <summary>
        /// Returns the highest integer total price below maxSpend whose success probability meets
        /// the minimum, searching upward from the current price. A negative minimum means the
        /// configured one is used. Invalid input returns the truncated current price, at least 1.
        /// </summary>
        public static int FindOptimalPrice(Customer customer,
            ProductDefinition product, int quantity, float currentPrice, float maxSpend,
            float minSuccessProbability = -1, InitialOfferData initialOfferData = null, bool log = false)
        {
            // Ensure customer and product are not null and quantity is valid
            if (customer == null || product == null || quantity <= 0)
            {
                Main.Log("Optimal price calculation skipped because customer/product/quantity input is invalid.");
                return Math.Max(1, (int)currentPrice);
            }

            if (maxSpend <= 0)
            {
                Main.Log("Optimal price calculation skipped because maxSpend is invalid.");
                return Math.Max(1, (int)currentPrice);
            }

            if (minSuccessProbability < 0)
                minSuccessProbability = Config.MinSuccessProbability.Value;
            // The upper bound stays strictly under maxSpend: a maxSpend of 420 gives 419, and
            // 420.5 gives 420.
            var highPrice = (int)Math.Floor(maxSpend - 0.01f);
            // If the current price is already at or above highPrice, the loop exits at once and
            // the truncated current price is returned.
            var lowPrice = Math.Min((int)currentPrice, highPrice);
            // This value is returned if no tested midpoint passes.
            var bestPrice = (int)currentPrice;

            if (initialOfferData == null)
            {
                // Rebuilt from the offered contract's first product entry and total payment when
                // that entry has a positive quantity. Otherwise the current quantity and price are
                // used as the baseline.
                var contractInfo = customer.OfferedContractInfo;
                if (contractInfo?.Products?.entries is { Count: > 0 } && contractInfo.Products.entries[0].Quantity > 0)
                {
                    initialOfferData = new InitialOfferData
                    {
                        ProductId = contractInfo.Products.entries[0].ProductID,
                        Quantity = contractInfo.Products.entries[0].Quantity,
                        Payment = contractInfo.Payment
                    };
                }
                else
                {
                    initialOfferData = new InitialOfferData
                    {
                        ProductId = product.ID,
                        Quantity = Math.Max(quantity, 1),
                        Payment = Math.Max(currentPrice, 1f)
                    };

                    Main.Log("Optimal price calculation is using fallback initial offer data because offered contract data is unavailable.");
                }
            }

            if (log)
            {
                // Log initialOfferData fields
                Main.Log($"Initial Offer Data: ProductId: {initialOfferData.ProductId}, Quantity: {initialOfferData.Quantity}, Payment: {initialOfferData.Payment}", false, false);

                // Log the details of the binary search
                Main.Log(
                    $"Binary Search Start - Product: {product.ID}, Price: {currentPrice}, MaxSpend: {maxSpend}, Quantity: {quantity}, MinProbability: {minSuccessProbability}, Low: {lowPrice}, High: {highPrice}", false, false);
            }

            // Twenty halvings cover any range of up to about a million prices.
            const int maxSteps = 20;

            for (var step = 0; step < maxSteps; step++)
            {
                // Exit if the search space is exhausted
                if (lowPrice >= highPrice)
                {
                    break;
                }

                // The bisection treats probability as falling while price rises. A passing
                // midpoint moves the lower bound above it, and a failing one becomes the new upper
                // bound.
                var midPrice = (lowPrice + highPrice) / 2;
                var probability =
                    CalculateSuccessProbability(customer, product, quantity, midPrice, initialOfferData);

                if (probability >= minSuccessProbability)
                {
                    lowPrice = midPrice + 1;

                    // When the bounds meet, the one untested price above mid is checked, with a
                    // strict comparison unlike the loop's. Example: with low 100 and high 119, the
                    // search tests 109 (pass), 114 (fail), 112 (pass) and 113 (pass). Low then
                    // equals high at 114, which is kept only if its probability is strictly above
                    // the minimum.
                    if (lowPrice == highPrice)
                    {
                        bestPrice = CalculateSuccessProbability(customer, product, quantity, midPrice + 1,
                            initialOfferData) > minSuccessProbability
                            ? (midPrice + 1)
                            : midPrice;
                        break;
                    }

                    bestPrice = midPrice;
                }
                else
                {
                    highPrice = midPrice;
                }
            }

            // Log the final results
            if (log)
            {
                Main.Log("Binary Search Complete:", false, false);
                Main.Log($"  Final bestFailingPrice: {bestPrice}", false, false);
                Main.Log(
                    $"  Final Probability: {CalculateSuccessProbability(customer, product, quantity, bestPrice, initialOfferData)}", false, false);
            }

            return bestPrice;
        }

        /// <summary>
        /// Returns a quantity and a total price for the offer. With quantity increase off, it only
        /// prices the given quantity; otherwise it adds one unit at a time while the best total
        /// price keeps rising. Optional rounding to a multiple of five follows in either case.
        /// </summary>
        public static (int optimalQuantity, int bestPrice) FindOptimalQuantity(Customer customer,
            ProductDefinition product, int initialQuantity, float initialPrice, InitialOfferData initialOfferData = null)
        {
            if ((customer == null) || (product == null) || (initialQuantity <= 0))
            {
                Main.Log("Optimal quantity calculation skipped because customer/product/quantity input is invalid.");
                return (Math.Max(initialQuantity, 1), Math.Max((int)initialPrice, 1));
            }

            // Only the maximum spend is used; it caps every price search below.
            var (maxSpend, _) = CalculateSpendingLimits(customer);
            (int bestQuantity, int bestPrice) result;
            if (!Config.IncreaseQuantityEnabled.Value)
            {
                var price = FindOptimalPrice(customer, product, initialQuantity, initialPrice, maxSpend, -1, initialOfferData);
                result = (initialQuantity, price);
            }
            else
            {
                // First compute the baseline at the current quantity.
                var baselinePrice = FindOptimalPrice(customer, product, initialQuantity, initialPrice, maxSpend, -1, initialOfferData);
                // The growth loop runs only while the price is under 99% of maxSpend rounded down:
                // for 420 that limit is floor(415.8) = 415.
                var bestQty = initialQuantity;
                var bestPriceLocal = baselinePrice;

                // Only attempt to increase the quantity if the price is below the spending limit
                if (bestPriceLocal < Math.Floor(maxSpend * 0.99f))
                {
                    var q = initialQuantity;
                    const int maxIterations = 20;
                    // At most 20 extra units are tried beyond the initial quantity.
                    for (var i = 0; i < maxIterations; i++)
                    {
                        q += 1; // Increment by 1 to avoid skipping higher quantities
                        // Every search starts from initialPrice, so each quantity gets its own
                        // highest passing total from the same lower bound.
                        var newPrice = FindOptimalPrice(customer, product, q, initialPrice, maxSpend, -1, initialOfferData);
                        // A larger quantity must raise the total strictly. A tie or a drop ends
                        // the loop and keeps the smaller quantity.
                        if (newPrice <= bestPriceLocal)
                            break; // Stop if there is no improvement in the price
                        bestQty = q;
                        bestPriceLocal = newPrice;

                        // Exit if the price is already at the spending limit
                        if (bestPriceLocal >= Math.Floor(maxSpend * 0.99f))
                            break;
                    }
                }

                result = (bestQty, bestPriceLocal);
            }

            // Optionally round the chosen quantity to the nearest 5.
            if (Config.RoundQuantityToNearest5.Value)
            {
                result = RoundQuantityToFive(customer, product, result, maxSpend, initialOfferData);
            }

            return result;
        }

        /// <summary>
        /// Rounds half away from zero to a multiple of 5, at least 5: 12 gives 10, 13 gives 15, and
        /// 2 gives 5. The result can be above the input. It is kept only if the re-priced offer
        /// passes.
        /// </summary>
        private static (int bestQuantity, int bestPrice) RoundQuantityToFive(Customer customer,
            ProductDefinition product, (int bestQuantity, int bestPrice) result, float maxSpend,
            InitialOfferData initialOfferData)
        {
            var rounded = Math.Max(5, (int)Math.Round(result.bestQuantity / 5.0, MidpointRounding.AwayFromZero) * 5);
            if (rounded == result.bestQuantity)
            {
                return result;
            }

            if (initialOfferData == null)
            {
                // Same rebuild as in FindOptimalPrice but without a fallback, so with no contract
                // data the rounding is skipped.
                var contractInfo = customer.OfferedContractInfo;
                if (contractInfo?.Products?.entries is { Count: > 0 } && contractInfo.Products.entries[0].Quantity > 0)
                {
                    initialOfferData = new InitialOfferData
                    {
                        ProductId = contractInfo.Products.entries[0].ProductID,
                        Quantity = contractInfo.Products.entries[0].Quantity,
                        Payment = contractInfo.Payment
                    };
                }
            }

            if (initialOfferData == null)
            {
                Main.Log("Quantity rounding skipped because the original offer is unavailable.");
                return result;
            }

            // Re-priced from a starting price of 1, so the search covers the whole range from 1 up
            // to the cap.
            var roundedPrice = FindOptimalPrice(customer, product, rounded, 1f, maxSpend, -1, initialOfferData);
            var roundedProbability = CalculateSuccessProbability(customer, product, rounded, roundedPrice, initialOfferData);
            // The rounded offer must meet the configured minimum at its returned price. A price of
            // 1, which is also what the search returns when no tested price passes, is rejected.
            if (roundedPrice > 1 && roundedProbability >= Config.MinSuccessProbability.Value)
            {
                Main.Log($"Quantity rounded {result.bestQuantity} -> {rounded}, price {result.bestPrice} -> {roundedPrice} (probability {roundedProbability:F3})", false, false);
                return (rounded, roundedPrice);
            }

            Main.Log($"Quantity rounding {result.bestQuantity} -> {rounded} rejected (price {roundedPrice}, probability {roundedProbability:F3}); keeping {result.bestQuantity}", false, false);
            return result;
        }
    }
}
