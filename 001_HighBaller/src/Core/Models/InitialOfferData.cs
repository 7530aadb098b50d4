namespace HighBaller.Core.Models;

/// <summary>
/// The terms a customer first asked for, which a counter-offer is measured against.
/// </summary>
public class InitialOfferData
{
    public string ProductId { get; set; } = "";
    public int Quantity { get; set; }
    public float Payment { get; set; }
}
