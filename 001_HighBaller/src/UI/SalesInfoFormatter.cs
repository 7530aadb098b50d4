/*
 * Builds the markup text of the sales panel for one product, from every known customer's appeal
 * and payment quantity at the current or override price. When price optimization is on, it writes
 * "Calculating..." placeholder lines and starts a DelayedPriceCalculator. That calculator's
 * callback later rewrites those lines inside the shared panel's Content. Only the most recent
 * calculator is kept, so callers cancel it before formatting again, as
 * UIHandler.UpdateSalesInfoPanel does.
 */
using System;
using System.Linq;
using System.Text;

using HighBaller.Core;
using HighBaller.Core.Models;
using HighBaller.Helpers;

using ScheduleOne.Product;

using UnityEngine;

namespace HighBaller.UI;

internal class SalesInfoFormatter
{
    /// <summary>
    /// Shared with UIHandler, which stores the returned text here; the delayed callback edits this
    /// same Content afterwards.
    /// </summary>
    private readonly PanelState _salesPanel;
    /// <summary>
    /// The calculator started by the last formatting with optimization on; null when none has been
    /// started or after cancelling.
    /// </summary>
    private Automation.DelayedPriceCalculator _currentPriceCalculator;

    internal SalesInfoFormatter(PanelState salesPanel)
    {
        _salesPanel = salesPanel;
    }

    /// <summary>
    /// Does nothing when no calculator is tracked. Otherwise it cancels the calculator and drops
    /// the reference.
    /// </summary>
    internal void CancelPendingCalculation()
    {
        if (_currentPriceCalculator == null)
        {
            return;
        }

        _currentPriceCalculator.Cancel();
        _currentPriceCalculator = null;
    }

    private static string FormatCurrency(float amount)
    {
        // Two decimals, e.g. 12.5 gives "$12.50".
        return $"${amount:F2}";
    }

    /// <summary>
    /// A null override means the definition's Price is used for appeal, payment and optimization.
    /// </summary>
    internal string FormatSalesInfo(ProductEntry entry, float? overridePrice = null)
    {
        if (entry == null || entry.Definition == null)
        {
            Main.Log("Sales info formatting skipped because entry or definition is null.", false, true, false);
            // An empty string leaves the sales panel blank rather than partly filled.
            return "";
        }

        var sb = new StringBuilder();

        sb.Append("<section>Product Details</section>\n")
            .Append($"<label>Product:</label> <value>{entry.Definition.Name}</value>\n")
            .Append($"<label>Base Price:</label> <value>{FormatCurrency(entry.Definition.Price)}</value>\n")
            .Append($"<label>Market Value:</label> <value>{FormatCurrency(entry.Definition.MarketValue)}</value>\n");

        // The Current Price line is added only when the override differs from the base price
        // beyond Mathf.Approximately's tolerance.
        if (overridePrice.HasValue && !Mathf.Approximately(overridePrice.Value, entry.Definition.Price))
        {
            sb.Append($"<label>Current Price:</label> <value>{FormatCurrency(overridePrice.Value)}</value>\n");
        }

        var appeals = CustomerHelper.GetKnownCustomers().Select(knownCustomer => new CustomerAppeal
        {
            Customer = knownCustomer,
            Appeal = CustomerHelper.GetProductAppeal(entry.Definition, knownCustomer, overridePrice),
            PaymentQuantity = CustomerHelper.CalculatePaymentQuantity(entry.Definition, knownCustomer, overridePrice)
        }).ToList().OrderByDescending(ca => ca.Appeal)
            .ToList();

        // Only customers with appeal above 0.05 count as potential; the rest still feed the
        // overall appeal figures, the max spender score and the optimizer.
        var potentialCustomers = appeals.FindAll(ca => ca.Appeal > 0.05f);

        var maxSpenderScore = PriceOptimizer.EvaluatePriceAcceptance(entry.Definition, appeals,
            overridePrice.GetValueOrDefault(entry.Definition.Price));

        // Each average is guarded because LINQ's Average, Min and Max throw on an empty sequence.
        var averageUnitCount = potentialCustomers.Count > 0
            ? potentialCustomers.Average(ca => ca.PaymentQuantity.Quantity)
            : 0;
        var averagePayment = potentialCustomers.Count > 0
            ? FormatCurrency(potentialCustomers.Average(ca => ca.PaymentQuantity.Payment))
            : FormatCurrency(0);
        var averageUnitPrice = potentialCustomers.Count > 0
            ? FormatCurrency(potentialCustomers.Average(ca => ca.PaymentQuantity.Payment / ca.PaymentQuantity.Quantity))
            : FormatCurrency(0);

        sb.Append("<section>Market Analysis</section>\n")
            .Append($"<label>Potential Customers:</label> <value-good>{potentialCustomers.Count}</value-good>\n")
            .Append($"<label>Average Order Size:</label> <value>{averageUnitCount:F1}</value>\n")
            .Append($"<label>Average Payment:</label> <value>{averagePayment}</value>\n")
            .Append($"<label>Per-Unit Price:</label> <value>{averageUnitPrice}</value>\n")
            .Append($"<label>Max Spender Score:</label> <value>{maxSpenderScore:F2}</value>\n");

        var avgAppeal = potentialCustomers.Count > 0 ? potentialCustomers.Average(ca => ca.Appeal) : 0;
        var minAppeal = potentialCustomers.Count > 0 ? potentialCustomers.Min(ca => ca.Appeal) : 0;
        var maxAppeal = potentialCustomers.Count > 0 ? potentialCustomers.Max(ca => ca.Appeal) : 0;
        var avgOverallAppeal = appeals.Count > 0 ? appeals.Average(ca => ca.Appeal) : 0;
        var minOverallAppeal = appeals.Count > 0 ? appeals.Min(ca => ca.Appeal) : 0;

        sb.Append("<section>Appeal Statistics</section>\n")
            .Append("<label>Customer Appeal:</label>\n")
            .Append($"<value>Average: {avgAppeal:F2}</value>\n")
            .Append($"<value>Min: {minAppeal:F2}</value>\n")
            .Append($"<value>Max: {maxAppeal:F2}</value>\n")
            .Append($"<label>Overall Appeal:</label>\n<value>Average: {avgOverallAppeal:F2}</value>\n<value>Min: {minOverallAppeal:F2}</value>\n");

        // With optimization off, no Price Optimization section is written and no calculation is
        // started.
        if (!Config.PriceOptimizationEnabled.Value)
        {
            return sb.ToString();
        }

        // The label texts here are the keys the callback searches for with Contains, so renaming
        // one here needs the same change there.
        sb.Append("<section>Price Optimization</section>\n")
            .Append("<label>Original Price:</label> <value>" + FormatCurrency(entry.Definition.Price) + "</value>\n")
            .Append("<label>Optimal Price:</label> <value>Calculating...</value>\n")
            .Append("<label>Expected Revenue:</label> <value>Calculating...</value>\n")
            .Append("<label>Units Needed:</label> <value>Calculating...</value>\n")
            .Append("<label>No-Loss Price:</label> <value>Calculating...</value>\n")
            .Append("<label>Max Markup:</label> <value>Calculating...</value>\n");

        var currentPrice = overridePrice.GetValueOrDefault(entry.Definition.Price);
        // The highest MaxSpend among all customers, or three times market value when there are
        // none.
        var maxSpenderLimit = appeals.Count > 0
            ? appeals.Max(ca => DealCalculator.CalculateSpendingLimits(ca.Customer).MaxSpend)
            : entry.Definition.MarketValue * 3;
        // Keeps the range at least twice market value: market 20 and top spend 30 give max(29, 40)
        // = 40.
        var upperBound = Math.Max(maxSpenderLimit - 1, entry.Definition.MarketValue * 2);

        _currentPriceCalculator = new Automation.DelayedPriceCalculator(
            entry.Definition, appeals, currentPrice, 1f, upperBound,
            result =>
            {
                var (optimalPrice, noLossPrice, optimalRevenue, unitsNeeded) = result;
                // Per-unit revenue falls back to 0 when no units are needed, to avoid dividing by
                // zero.
                var optimalRevenuePerUnit = unitsNeeded > 0 ? optimalRevenue / unitsNeeded : 0;

                // The callback works on whatever text the panel holds when it fires, not on sb. If
                // the panel was rebuilt without these labels, no line matches and the content
                // stays the same.
                var contentLines = _salesPanel.Content.Split('\n');
                for (var i = 0; i < contentLines.Length; i++)
                {
                    if (contentLines[i].Contains("Optimal Price:"))
                    {
                        contentLines[i] = "<label>Optimal Price:</label> <value>" +
                                          FormatCurrency(optimalPrice) + "</value>";
                    }
                    else if (contentLines[i].Contains("Expected Revenue:"))
                    {
                        contentLines[i] = "<label>Expected Revenue:</label> <value>" +
                                          FormatCurrency(optimalRevenue) + " (" +
                                          FormatCurrency(optimalRevenuePerUnit) + "/unit)</value>";
                    }
                    else if (contentLines[i].Contains("Units Needed:"))
                    {
                        contentLines[i] =
                            "<label>Units Needed:</label> <value>" + unitsNeeded +
                            "</value>";
                    }
                    else if (contentLines[i].Contains("No-Loss Price:"))
                    {
                        contentLines[i] = "<label>No-Loss Price:</label> <value>" +
                                          FormatCurrency(noLossPrice) + "</value>";
                    }
                    else if (contentLines[i].Contains("Max Markup:"))
                    {
                        // Markup is relative to the base price, not the override: base 20 and
                        // optimal 25 give 25.0%.
                        contentLines[i] = $"<label>Max Markup:</label> <value>{((optimalPrice - entry.Definition.Price) / entry.Definition.Price * 100):F1}%</value>";
                    }
                }

                // Since the built text ends in "\n", the last split element is empty and rejoining
                // keeps the trailing newline.
                _salesPanel.Content = string.Join("\n", contentLines);
            });

        // The field is assigned before Start, so a later CancelPendingCalculation can reach this
        // calculator.
        _currentPriceCalculator.Start();

        // Returns at once with the placeholders; the final numbers arrive later through
        // _salesPanel.Content.
        return sb.ToString();
    }
}
