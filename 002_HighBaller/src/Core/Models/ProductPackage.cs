using Il2CppScheduleOne.ItemFramework;

namespace HighBaller.Core.Models;

/// <summary>
/// Packages of one size and quality held in one slot. AvailableQuantity counts packages, so a slot
/// of 3 packages of 5 units holds 15 units.
/// </summary>
public class ProductPackage<T>(int packageSize, T slot, int availableQuantity, EQuality quality)
{
    public int PackageSize { get; } = packageSize;
    public T Slot { get; } = slot;
    public int AvailableQuantity { get; } = availableQuantity;
    public EQuality Quality { get; } = quality;
    public int TotalUnits => PackageSize * AvailableQuantity;
}
