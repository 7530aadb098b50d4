namespace HighBaller.Patches.Handover;

using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product.Packaging;
using HighBaller.Core.Models;

/// <summary>
/// Chooses packages whose units add up exactly to an ordered quantity.
/// </summary>
public static class HandoverPackageSelector
{
    /// <summary>
    /// Returns an empty list when the target is zero or less, when total stock is too small, or
    /// when no exact sum exists. It fills greedily from the largest size first, then, if that
    /// misses, searches all slots for an exact match of the whole quantity.
    /// </summary>
    public static List<ProductPackage<T>> FindOptimalPackages<T>(List<ProductPackage<T>> availablePackages, int targetQuantity)
    {
        // If we don't have enough total units, return empty list
        if (targetQuantity <= 0 || availablePackages.Sum(p => p.TotalUnits) < targetQuantity)
        {
            return new List<ProductPackage<T>>();
        }

        List<ProductPackage<T>> selectedPackages = new();
        int remainingQuantity = targetQuantity;

        // First try to use packages in order of size to minimize number of packages needed
        List<ProductPackage<T>> orderedPackages = availablePackages
            .OrderByDescending(p => p.PackageSize)
            .ToList();

        // Try to fill target quantity using packages
        foreach (ProductPackage<T> package in orderedPackages)
        {
            if (remainingQuantity <= 0) break;

            // Skip if we don't have enough of this package type
            int maxNeeded = Math.Min(package.AvailableQuantity, remainingQuantity / package.PackageSize);
            if (maxNeeded <= 0) continue;

            // Add the maximum useful quantity of this package
            selectedPackages.Add(new ProductPackage<T>(
                package.PackageSize,
                package.Slot,
                maxNeeded,
                package.Quality
            ));

            remainingQuantity -= maxNeeded * package.PackageSize;
        }

        // If we still need more units, try to find a combination that exactly matches
        if (remainingQuantity > 0)
        {
            // The greedy choice can overshoot an exact fit, so every slot is searched again for
            // the whole quantity.
            List<ProductPackage<T>>? exactMatch = FindExactMatch(orderedPackages, targetQuantity);
            if (exactMatch != null)
                selectedPackages = exactMatch;
            else
                // If no exact match, return empty list - wasteful handovers are not allowed
                return new List<ProductPackage<T>>();
        }

        return selectedPackages;
    }

    /// <summary>
    /// Recursively tries 0 to the maximum count of the first package against every combination of
    /// the rest, smallest count first. It returns an empty list when the target is reached and null
    /// when no combination sums exactly. Run time grows exponentially with the number of packages.
    /// </summary>
    private static List<ProductPackage<T>>? FindExactMatch<T>(List<ProductPackage<T>> packages, int target)
    {
        if (target == 0)
            return new List<ProductPackage<T>>();

        if (packages.Count == 0 || target < 0)
            return null;

        ProductPackage<T> current = packages[0];
        List<ProductPackage<T>> remaining = packages.Skip(1).ToList();
        int maxNeeded = Math.Min(current.AvailableQuantity, target / current.PackageSize);

        for (int i = 0; i <= maxNeeded; i++)
        {
            int remainingTarget = target - i * current.PackageSize;
            List<ProductPackage<T>>? result = FindExactMatch(remaining, remainingTarget);

            if (result != null)
            {
                if (i > 0)
                    result.Add(new ProductPackage<T>(
                        current.PackageSize,
                        current.Slot,
                        i,
                        current.Quality
                    ));

                return result;
            }
        }

        return null;
    }
}
