using System.Collections;
using HighBaller.Core.Models;
using HighBaller.Helpers;
using MelonLoader;
using ScheduleOne.Product;

namespace HighBaller.Automation;

/// <summary>
/// Tries every whole price from lowerBound to upperBound, a few per frame, and reports the price of
/// highest revenue over the appeals' customers, the highest price that keeps every customer who buys
/// at currentPrice, the revenue at the optimal price and the units sold there. After Cancel the
/// callback never runs.
/// </summary>
public class DelayedPriceCalculator(ProductDefinition product, List<CustomerAppeal> appeals, float currentPrice,
    float lowerBound, float upperBound,
    Action<(float optimalPrice, float noLossPrice, float optimalRevenue, int unitsNeeded)> onComplete)
{
    /// <summary>
    /// Prices tried per frame, so a wide range does not stall a single frame.
    /// </summary>
    private const int PricesPerFrame = 100;

    private object? _coroutine;
    private bool _cancelled;

    public void Start()
    {
        _coroutine = MelonCoroutines.Start(Run());
    }

    public void Cancel()
    {
        _cancelled = true;
        if (_coroutine != null)
        {
            MelonCoroutines.Stop(_coroutine);
        }
    }

    private IEnumerator Run()
    {
        var customers = appeals.Select(ca => ca.Customer).ToList();
        var buyers = customers
            .Where(c => CustomerHelper.CalculatePaymentQuantity(product, c, currentPrice) is { Quantity: > 0 })
            .ToList();

        var low = (int)Math.Ceiling(lowerBound);
        float optimalPrice = low, noLossPrice = low, optimalRevenue = 0f;
        var unitsNeeded = 0;

        for (var price = low; price <= upperBound; price++)
        {
            var revenue = 0f;
            var units = 0;
            var keepsBuyers = true;
            foreach (var customer in customers)
            {
                var order = CustomerHelper.CalculatePaymentQuantity(product, customer, price);
                if (order == null) continue;
                revenue += order.Payment;
                units += order.Quantity;
                if (order.Quantity == 0 && buyers.Contains(customer)) keepsBuyers = false;
            }

            if (revenue > optimalRevenue)
            {
                optimalRevenue = revenue;
                optimalPrice = price;
                unitsNeeded = units;
            }

            if (keepsBuyers) noLossPrice = price;

            if ((price - low + 1) % PricesPerFrame == 0) yield return null;
        }

        // The result always arrives on a later frame than Start, after the caller has shown the
        // placeholder text it replaces.
        yield return null;
        if (!_cancelled)
        {
            onComplete((optimalPrice, noLossPrice, optimalRevenue, unitsNeeded));
        }
    }
}
