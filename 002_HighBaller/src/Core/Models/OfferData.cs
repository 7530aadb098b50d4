using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Product;

namespace HighBaller.Core.Models;

/// <summary>
/// The counter-offer on screen: who it is for, the product, the units and the total price.
/// </summary>
public class OfferData
{
    public Customer Customer { get; set; } = null!;
    public ProductDefinition Product { get; set; } = null!;
    public int Quantity { get; set; }
    public float Price { get; set; }
}
