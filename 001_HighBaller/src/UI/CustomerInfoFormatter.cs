/*
 * Builds the tagged text that PanelRenderer draws for a customer: one line per item, marked with
 * section, label and value tags. Spend and order days come from the customer data, with the
 * relation delta divided by 5 before use. Order days are listed by how soon they come after today,
 * and product preferences come from CustomerHelper.
 */
using HighBaller.Core.Models;
using HighBaller.Helpers;
using ScheduleOne.Economy;
using ScheduleOne.GameTime;
using ScheduleOne.NPCs.Relation;
using System.Text;

namespace HighBaller.UI;

internal static class CustomerInfoFormatter
{
    private static string FormatCurrency(float amount) => $"${amount:F2}";

    /// <summary>
    /// The sort key is how many days ahead a day lies, wrapping at 7 so that today scores 0 and
    /// comes first; for a current day value of 5, day value 1 gives 1 - 5 = -4, then 3.
    /// </summary>
    private static List<EDay> GetSortedOrderDays(List<EDay> orderDays, EDay currentDay)
        => orderDays.OrderBy(day =>
        {
            int days = (int)day - (int)currentDay;
            if (days < 0) days += 7;
            return days;
        }).ToList();

    internal static string FormatCustomerInfo(Customer customer, CustomerData customerData, NPCRelationData relationData, EDay currentDay)
    {
        var sb = new StringBuilder();
        sb.Append("<section>Customer Details</section>\n")
          .Append("<label>Name:</label> <value>").Append(customer.NPC.FullName).Append("</value>\n");
        if (customer.AssignedDealer != null)
        {
            sb.Append("<label>Assigned Dealer:</label> <value>").Append(customer.AssignedDealer.FirstName).Append(' ').Append(customer.AssignedDealer.LastName).Append("</value>\n");
        }

        var orderDays = new List<EDay>();
        // Fills orderDays in place; a relation delta of 2.5 becomes a factor of 0.5.
        customerData.GetOrderDays(customer.CurrentAddiction, relationData.RelationDelta / 5f, orderDays);
        float adjustedWeeklySpend = customerData.GetAdjustedWeeklySpend(relationData.RelationDelta / 5f);
        // The weekly spend times 3 is shared over the order days; for example, 700 a week with 3
        // order days gives a daily limit of 700.
        float maxDailySpend = adjustedWeeklySpend * 3f / orderDays.Count;
        // Compares the adjusted weekly spend with the spend at factor 1, for example 350 against
        // 700, giving 50.00%.
        float dailyPercent = adjustedWeeklySpend / customerData.GetAdjustedWeeklySpend(1f) * 100f;

        sb.Append("<section>Financial Information</section>\n")
          .Append("<label>Max Spend:</label> <value>").Append(FormatCurrency(customerData.MaxWeeklySpend)).Append("</value>\n")
          .Append("<label>Min Spend:</label> <value>").Append(FormatCurrency(customerData.MinWeeklySpend)).Append("</value>\n")
          .Append($"<label>Daily Spend Limit:</label> <value>{FormatCurrency(maxDailySpend)} ({dailyPercent:F2}% of Max Daily)</value>\n");

        var sortedDays = GetSortedOrderDays(orderDays, currentDay);

        sb.Append("<section>Schedule Information</section>\n<label>Next Order Days:</label>\n");
        for (int i = 0; i < sortedDays.Count; i++)
        {
            // Days are numbered from 1 in the order computed above.
            sb.Append($"<value>  {i + 1}. {sortedDays[i]}</value>\n");
        }

        sb.Append("<section>Product Preferences</section>\n");
        List<CustomerHelper.ProductOrders> customerProducts = CustomerHelper.GetProductsFromCustomer(customer).ToList();
        if (customerProducts.Count == 0)
        {
            // With no products, the message depends on whether a dealer is assigned.
            sb.Append(customer.AssignedDealer != null ? "<value>Dealer has no appealing products for sale</value>\n" : "<value>Won't buy anything</value>\n");
        }
        else
        {
            foreach (var product in customerProducts)
            {
                var paymentQuantity = product.PaymentQuantity;
                sb.Append($"<value>{product.Product.Name} - ${paymentQuantity.Payment:F2} × {paymentQuantity.Quantity} (Appeal: {paymentQuantity.Appeal:F3})</value>\n");
            }
        }

        return sb.ToString();
    }
}
