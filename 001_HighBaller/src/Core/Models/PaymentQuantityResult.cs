using ScheduleOne.ItemFramework;

namespace HighBaller.Core.Models;

/// <summary>
/// What a customer would order of a product: the payment, the units, the quality they expect, and
/// the product's appeal to them.
/// </summary>
public class PaymentQuantityResult
{
    public float Payment { get; set; }
    public int Quantity { get; set; }
    public EQuality Quality { get; set; }
    public float Appeal { get; set; }
}
