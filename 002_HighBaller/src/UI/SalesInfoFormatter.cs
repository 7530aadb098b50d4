/*
 * Builds the rich-text content of the sales panel for one product: product details, market
 * analysis and appeal statistics over all known customers, and, when enabled, a price optimization
 * section. That last section first shows "Calculating..." placeholders. A DelayedPriceCalculator
 * callback later fills them in by rewriting the panel's Content line by line. Only the most recent
 * calculator is kept. UIHandler calls CancelPendingCalculation before each new FormatSalesInfo, so
 * a result for a previous product does not land in the new text.
 */
using System.Text;
using HighBaller.Automation;
using HighBaller.Core;
using HighBaller.Core.Models;
using HighBaller.Helpers;
using Il2CppScheduleOne.Product;
using UnityEngine;

namespace HighBaller.UI;

internal class SalesInfoFormatter
{
    private readonly PanelState _salesPanel;
    /// <summary>
    /// Set to the calculator started by the last FormatSalesInfo that reached the optimization
    /// section, and reset to null once cancelled.
    /// </summary>
    private DelayedPriceCalculator? _currentPriceCalculator;

    internal SalesInfoFormatter(PanelState salesPanel)
    {
        _salesPanel = salesPanel;
    }

    internal void CancelPendingCalculation()
    {
        if (_currentPriceCalculator == null) return;

        _currentPriceCalculator.Cancel();
        _currentPriceCalculator = null;
    }

    /// <summary>
    /// Two decimals with a dollar sign, e.g. 12.5 becomes "$12.50".
    /// </summary>
    private static string FormatCurrency(float amount)
    {
        return $"${amount:F2}";
    }

    /// <summary>
    /// Returns an empty string when entry or its definition is null. overridePrice replaces the
    /// definition price in the appeal, quantity and acceptance calculations.
    /// </summary>
    internal string FormatSalesInfo(ProductEntry? entry, float? overridePrice = null)
    {
        if (entry == null || entry.Definition == null)
        {
            Main.Log("Sales info formatting skipped because entry or definition is null.", debugOnly: true);
            return "";
        }

        StringBuilder info = new();

        info.Append("<section>Product Details</section>\n")
            .Append($"<label>Product:</label> <value>{entry.Definition.Name}</value>\n")
            .Append($"<label>Base Price:</label> <value>{FormatCurrency(entry.Definition.Price)}</value>\n")
            .Append($"<label>Market Value:</label> <value>{FormatCurrency(entry.Definition.MarketValue)}</value>\n");

        // Mathf.Approximately allows a small float tolerance, so an override equal to the base
        // price does not add a duplicate line.
        if (overridePrice.HasValue && !Mathf.Approximately(overridePrice.Value, entry.Definition.Price))
            info.Append($"<label>Current Price:</label> <value>{FormatCurrency(overridePrice.Value)}</value>\n");

        // Each known customer gets an appeal score and a payment/quantity pair at the chosen
        // price, sorted with the highest appeal first.
        List<CustomerAppeal> all = CustomerHelper.GetKnownCustomers()
            .Select(knownCustomer => new CustomerAppeal
            {
                Customer = knownCustomer,
                Appeal = CustomerHelper.GetProductAppeal(entry.Definition, knownCustomer, overridePrice),
                PaymentQuantity = CustomerHelper.CalculatePaymentQuantity(entry.Definition, knownCustomer, overridePrice)
            })
            .ToList()
            .OrderByDescending(ca => ca.Appeal)
            .ToList();

        // Only customers with appeal above 0.05 count as potential. The averages below use this
        // subset, while the "Overall" figures use every customer.
        List<CustomerAppeal> potential = all.FindAll(ca => ca.Appeal > 0.05f);

        float maxScore = PriceOptimizer.EvaluatePriceAcceptance(entry.Definition, all, overridePrice ?? entry.Definition.Price);
        // The zero fallback avoids calling LINQ Average on an empty sequence, which throws.
        double avgQty = potential.Count > 0 ? potential.Average(ca => ca.PaymentQuantity.Quantity) : 0;

        string avgPayment = potential.Count > 0 ? FormatCurrency(potential.Average(ca => ca.PaymentQuantity.Payment)) : FormatCurrency(0);
        // This is the mean of each customer's own unit price, not total payment over total
        // quantity. For example, 100 for 10 units and 30 for 1 unit give (10 + 30) / 2 = $20.00.
        string perUnitPrice = potential.Count > 0 ? FormatCurrency(potential.Average(ca => ca.PaymentQuantity.Payment / ca.PaymentQuantity.Quantity)) : FormatCurrency(0);

        info.Append("<section>Market Analysis</section>\n")
            .Append($"<label>Potential Customers:</label> <value-good>{potential.Count}</value-good>\n")
            .Append($"<label>Average Order Size:</label> <value>{avgQty:F1}</value>\n")
            .Append($"<label>Average Payment:</label> <value>{avgPayment}</value>\n")
            .Append($"<label>Per-Unit Price:</label> <value>{perUnitPrice}</value>\n")
            .Append($"<label>Max Spender Score:</label> <value>{maxScore:F2}</value>\n");

        float avgAppeal = potential.Count > 0 ? potential.Average(ca => ca.Appeal) : 0f;
        float minAppeal = potential.Count > 0 ? potential.Min(ca => ca.Appeal) : 0f;
        float maxAppeal = potential.Count > 0 ? potential.Max(ca => ca.Appeal) : 0f;

        float avgOverall = all.Count > 0 ? all.Average(ca => ca.Appeal) : 0f;
        float minOverall = all.Count > 0 ? all.Min(ca => ca.Appeal) : 0f;

        info.Append("<section>Appeal Statistics</section>\n")
            .Append("<label>Customer Appeal:</label>\n")
            .Append($"<value>Average: {avgAppeal:F2}</value>\n")
            .Append($"<value>Min: {minAppeal:F2}</value>\n")
            .Append($"<value>Max: {maxAppeal:F2}</value>\n")
            .Append("<label>Overall Appeal:</label>\n")
            .Append($"<value>Average: {avgOverall:F2}</value>\n")
            .Append($"<value>Min: {minOverall:F2}</value>\n");

        // With optimization disabled, the text ends here and no calculator is started.
        if (!Config.PriceOptimizationEnabled.Value) return info.ToString();

        // Show a placeholder and schedule deferred calculation
        info.Append("<section>Price Optimization</section>\n")
            .Append($"<label>Original Price:</label> <value>{FormatCurrency(entry.Definition.Price)}</value>\n")
            .Append("<label>Optimal Price:</label> <value>Calculating...</value>\n")
            .Append("<label>Expected Revenue:</label> <value>Calculating...</value>\n")
            .Append("<label>Units Needed:</label> <value>Calculating...</value>\n")
            .Append("<label>No-Loss Price:</label> <value>Calculating...</value>\n")
            .Append("<label>Max Markup:</label> <value>Calculating...</value>\n");

        // The search ceiling is the largest customer MaxSpend minus 1, or three times market value
        // minus 1 when there are no customers, but never below twice market value. For example,
        // market value 50 and top MaxSpend 80 give max(79, 100) = 100.
        float upperBound = Math.Max(
            (all.Count > 0
                ? all.Max(ca => DealCalculator.CalculateSpendingLimits(ca.Customer).MaxSpend)
                : entry.Definition.MarketValue * 3f) - 1f,
            entry.Definition.MarketValue * 2f);

        _currentPriceCalculator = new DelayedPriceCalculator(
            entry.Definition, all, overridePrice ?? entry.Definition.Price,
            lowerBound: 1f, upperBound: upperBound,
            onComplete: result =>
            {
                // The label texts matched below must stay identical to the placeholder labels
                // above, because lines are found by substring.
                var (optimalPrice, noLossPrice, maxRevenue, maxUnits) = result;
                float maxRevenuePerUnit = maxUnits > 0 ? maxRevenue / maxUnits : 0f;

                // Edits whatever the panel currently holds, not the returned string. This relies
                // on the caller having assigned that string to the same PanelState.
                string[] lines = _salesPanel.Content.Split('\n');
                for (int i = 0; i < lines.Length; i++)
                    if (lines[i].Contains("Optimal Price:"))
                        lines[i] = $"<label>Optimal Price:</label> <value>{FormatCurrency(optimalPrice)}</value>";
                    else if (lines[i].Contains("Expected Revenue:"))
                        lines[i] = $"<label>Expected Revenue:</label> <value>{FormatCurrency(maxRevenue)} ({FormatCurrency(maxRevenuePerUnit)}/unit)</value>";
                    else if (lines[i].Contains("Units Needed:"))
                        lines[i] = $"<label>Units Needed:</label> <value>{maxUnits}</value>";
                    else if (lines[i].Contains("No-Loss Price:"))
                        lines[i] = $"<label>No-Loss Price:</label> <value>{FormatCurrency(noLossPrice)}</value>";
                    else if (lines[i].Contains("Max Markup:"))
                        lines[i] = $"<label>Max Markup:</label> <value>{((optimalPrice - entry.Definition.Price) / entry.Definition.Price) * 100f:F1}%</value>";

                _salesPanel.Content = string.Join("\n", lines);
            });

        // Started only after being stored, so CancelPendingCalculation can reach it.
        _currentPriceCalculator.Start();

        // The returned text still holds the placeholders until the callback runs.
        return info.ToString();
    }
}
