/*
 * Picks which package slots to hand over so their units add up to exactly the requested quantity.
 * A greedy pass goes from the largest package size down, taking as many whole packages of each
 * slot as fit without going over. If that leaves units short, a recursive search tries every count
 * of each slot in turn and returns the first combination that is exact, or an empty list when none
 * exists. Each returned entry is a new ProductPackage that carries the original size, slot and
 * quality with the count chosen from that slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using HarmonyLib;

using HighBaller.Core.Models;

using UnityEngine;

using Object = UnityEngine.Object;

namespace HighBaller.Patches.Handover;

public static class HandoverPackageSelector
{
    public static List<ProductPackage<T>> FindOptimalPackages<T>(
        List<ProductPackage<T>> availablePackages,
        int targetQuantity)
    {
        // A zero or negative target, or a target larger than every unit in stock, gives an empty
        // list at once.
        if (targetQuantity <= 0 || availablePackages.Sum(p => p.TotalUnits) < targetQuantity)
        {
            return new List<ProductPackage<T>>();
        }

        var selectedPackages = new List<ProductPackage<T>>();
        var remainingQuantity = targetQuantity;

        var sortedPackages = availablePackages.OrderByDescending(p => p.PackageSize).ToList();

        foreach (var package in sortedPackages)
        {
            if (remainingQuantity <= 0)
            {
                break;
            }

            // Takes the floor of remaining divided by size, capped by stock, so this pass never
            // goes over the target: sizes 5 (stock 1) and 2 (stock 3) with target 6 take one 5,
            // then zero 2s, leaving 1 unit short.
            var neededPackages = Math.Min(package.AvailableQuantity, remainingQuantity / package.PackageSize);
            if (neededPackages > 0)
            {
                selectedPackages.Add(new ProductPackage<T>(package.PackageSize, package.Slot, neededPackages,
                    package.Quality));
                remainingQuantity -= neededPackages * package.PackageSize;
            }
        }

        if (remainingQuantity <= 0)
        {
            return selectedPackages;
        }

        // The greedy pass can overshoot an exact fit, so the whole quantity is searched again
        // among all slots.
        var exactMatch = FindExactMatch(sortedPackages, targetQuantity);

        // A null result means no mix of the stock hits the target exactly, and the caller gets an
        // empty list rather than the partial greedy pick.
        if (exactMatch == null)
        {
            return new List<ProductPackage<T>>();
        }

        selectedPackages = exactMatch;

        return selectedPackages;
    }

    /// <summary>
    /// Returns an empty list for an exact hit, null for a dead end, or the picks with entries for
    /// later slots first, since each level appends after its sub-search returns.
    /// </summary>
    private static List<ProductPackage<T>> FindExactMatch<T>(List<ProductPackage<T>> packages, int target)
    {
        if (target == 0)
        {
            return new List<ProductPackage<T>>();
        }

        if (packages.Count == 0 || target < 0)
        {
            return null;
        }

        var currentPackage = packages[0];
        var remainingPackages = packages.Skip(1).ToList();

        var maxPackages = Math.Min(currentPackage.AvailableQuantity, target / currentPackage.PackageSize);

        // Counts are tried from zero upward, so in the 5/2 example it first skips the 5, then
        // finds three 2s (6 - 0 = 6, then 3 × 2 = 6) and returns [2 × 3].
        for (var i = 0; i <= maxPackages; i++)
        {
            var remainingTarget = target - i * currentPackage.PackageSize;
            var subResult = FindExactMatch(remainingPackages, remainingTarget);

            if (subResult == null)
            {
                continue;
            }

            // A count of zero adds no entry, so slots that go unused do not appear in the result.
            if (i > 0)
            {
                subResult.Add(new ProductPackage<T>(currentPackage.PackageSize, currentPackage.Slot, i,
                    currentPackage.Quality));
            }

            return subResult;
        }

        return null;
    }        
}
