using HighBaller.Core.Models;
using HighBaller.Helpers;
using ScheduleOne.Product;

namespace HighBaller.Core;

public static class PriceOptimizer
{
    /// <summary>
    /// The Max Spender Score: the appeal at this price of the customer with the highest max spend.
    /// Returns 0 when there are no customers.
    /// </summary>
    public static float EvaluatePriceAcceptance(ProductDefinition product, List<CustomerAppeal> appeals, float price)
    {
        var maxSpender = appeals
            .OrderByDescending(ca => DealCalculator.CalculateSpendingLimits(ca.Customer).MaxSpend)
            .FirstOrDefault();
        return maxSpender == null ? 0f : CustomerHelper.GetProductAppeal(product, maxSpender.Customer, price);
    }
}
