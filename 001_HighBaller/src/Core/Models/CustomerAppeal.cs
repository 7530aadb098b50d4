using ScheduleOne.Economy;

namespace HighBaller.Core.Models;

/// <summary>
/// One customer's appeal for a product at a price, with what they would order there. PaymentQuantity
/// is null for a customer without customer data.
/// </summary>
public class CustomerAppeal
{
    public Customer Customer { get; set; } = null!;
    public float Appeal { get; set; }
    public PaymentQuantityResult PaymentQuantity { get; set; } = null!;
}
