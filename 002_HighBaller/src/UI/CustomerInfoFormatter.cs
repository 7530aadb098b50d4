/*
 * Builds the text for the customer info panel. The text is a newline-separated string whose lines
 * carry <section>, <label> and <value> markers, which PanelRenderer parses one line at a time.
 * Data comes from the game's Customer, CustomerData and NPCRelationData objects and from
 * CustomerHelper's product list. Each line must stay on its own row and keep its markers, or the
 * renderer will draw it as plain text or skip it.
 */
using System.Collections.Generic;
using System.Linq;
using HighBaller.Helpers;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.NPCs.Relation;

namespace HighBaller.UI;

internal static class CustomerInfoFormatter
{
    private static string FormatCurrency(float amount)
    {
        // Always two decimals with a dollar sign; for example, 12.5 becomes "$12.50".
        return $"${amount:F2}";
    }

    private static System.Collections.Generic.List<EDay> GetSortedOrderDays(System.Collections.Generic.List<EDay> orderDays, EDay currentDay)
    {
        // Sorts by days ahead of currentDay with wrap-around. If currentDay's numeric value is 5,
        // day 5 scores 0, day 6 scores 1 and day 1 scores -4 + 7 = 3, so today comes first.
        return [.. orderDays.OrderBy(day =>
        {
            var difference = (int)day - (int)currentDay;
            if (difference < 0) difference += 7;
            return difference;
        })];
    }

    internal static string FormatCustomerInfo(Customer customer,
        CustomerData customerData, NPCRelationData relationData, EDay currentDay)
    {
        var contentBuilder = new System.Text.StringBuilder();
        
        // Add customer details and assigned dealer info
        contentBuilder.Append("<section>Customer Details</section>\n");
        contentBuilder.Append($"<label>Name:</label> <value>{customer.NPC.FullName}</value>\n");
        if (customer.AssignedDealer != null)
        {
            contentBuilder.Append("<label>Assigned Dealer:</label> <value>");
            contentBuilder.Append(customer.AssignedDealer.FirstName);
            contentBuilder.Append(' ');
            contentBuilder.Append(customer.AssignedDealer.LastName);
            contentBuilder.Append("</value>\n");
        }
        
        // Add schedule info
        var orderDays = new Il2CppSystem.Collections.Generic.List<EDay>();
        // Fills orderDays from the current addiction and RelationDelta / 5; the same scaled value
        // drives the weekly spend below.
        customerData.GetOrderDays(customer.CurrentAddiction, relationData.RelationDelta / 5f, orderDays);
        
        // Get managed list for easier iteration
        var scheduleDays = new System.Collections.Generic.List<EDay>();
        // Copied into a managed List so the LINQ ordering in GetSortedOrderDays can be used on it.
        foreach (var day in orderDays)
        {
            scheduleDays.Add(day);
        }
        
        var weeklyCap = customerData.GetAdjustedWeeklySpend(relationData.RelationDelta / 5f);
        // Weekly cap times three, spread over the order days; for example, 700 with 3 days gives
        // 700. With no order days the float division gives Infinity, or NaN when weeklyCap is 0.
        var maxDailySpend = (weeklyCap * 3f) / scheduleDays.Count;
        // Cap as a share of the spend at relationship value 1; for example, 350 / 500 shows
        // "70.00%".
        var percentageOfMaxDaily = (weeklyCap / customerData.GetAdjustedWeeklySpend(1f)) * 100f;
        
        // Add financial info section
        contentBuilder.Append("<section>Financial Information</section>\n");
        contentBuilder.Append($"<label>Max Spend:</label> <value>{FormatCurrency(customerData.MaxWeeklySpend)}</value>\n");
        contentBuilder.Append($"<label>Min Spend:</label> <value>{FormatCurrency(customerData.MinWeeklySpend)}</value>\n");
        contentBuilder.Append($"<label>Daily Spend Limit:</label> <value>{FormatCurrency(maxDailySpend)} ({percentageOfMaxDaily:F2}% of Max Daily)</value>\n");
        
        // Add schedule info section
        var sortedDays = GetSortedOrderDays(scheduleDays, currentDay);
        contentBuilder.Append("<section>Schedule Information</section>\n");
        contentBuilder.Append("<label>Next Order Days:</label>\n");
        for (var i = 0; i < sortedDays.Count; i++)
        {
            // Numbered from 1 in the sorted order, so "1." is the nearest upcoming order day.
            contentBuilder.Append($"<value>  {i + 1}. {sortedDays[i]}</value>\n");
        }
        
        // Add product preferences section
        contentBuilder.Append("<section>Product Preferences</section>\n");
        var productOrders = CustomerHelper.GetProductsFromCustomer(customer).ToList();
        if (productOrders.Count == 0)
        {
            // The empty-list wording depends on whether a dealer is assigned.
            contentBuilder.Append(customer.AssignedDealer != null
                ? "<value>Dealer has no appealing products for sale</value>\n"
                : "<value>Won't buy anything</value>\n");
        }
        else
        {
            foreach (var product in productOrders)
            {
                var paymentQuantity = product.PaymentQuantity;
                // Each line starts with <value> and has no <label>, so the renderer draws it as an
                // indented row.
                contentBuilder.Append(
                    $"<value>{product.Product.Name} - ${paymentQuantity.Payment:F2} × {paymentQuantity.Quantity} (Appeal: {paymentQuantity.Appeal:F3})</value>\n");
            }
        }
        
        return contentBuilder.ToString();
    }
}
