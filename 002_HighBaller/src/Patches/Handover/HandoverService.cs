/*
 * Prefix on Customer.CompleteContractDialogueChosen. When auto handover is on, it builds the
 * handover from the player's inventory and calls ProcessHandover itself. First it checks the
 * current contract and its first product entry. It derives the minimum quality from the customer's
 * standards and collects packaged inventory stacks of that product at or above that quality. It
 * then tries one quality tier at a time, from the lowest allowed upwards, and takes the first set
 * of packages that HandoverPackageSelector finds for the contract quantity. Whenever something is
 * missing or no set fits, it returns true so the game's own dialogue runs.
 */
using HarmonyLib;
using HighBaller.Core.Models;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using System.Linq;

namespace HighBaller.Patches.Handover
{
    [HarmonyPatch(typeof(Customer), nameof(Customer.CompleteContractDialogueChosen))]
    public static class HandoverService
    {
        /// <summary>
        /// Returns true, so the manual flow runs, when auto handover is off or the NPC's mode is
        /// NoAutomation or higher.
        /// </summary>
        public static bool Prefix(Customer __instance)
        {
            if (Config.AutoHandoverEnabled.Value)
            {
                var npc = __instance != null ? __instance.NPC : null;
                var mode = Config.GetCustomNpcMode(npc);

                if (mode >= S1APINPCHandling.NoAutomation)
                {
                    Main.Log(
                        $"Auto handover skipped for custom NPC: {(__instance.customerData != null ? __instance.customerData.name : "unknown")}"
                    );
                    return true;
                }

                // DoDeal's result becomes the prefix result. False means the handover was done
                // here and the game's method is skipped.
                return DoDeal(__instance);
            }
            else return true;
        }

        /// <summary>
        /// Returns true on any failure, so the game's method runs; returns false only after
        /// ProcessHandover has been called.
        /// </summary>
        private static bool DoDeal(Customer customer)
        {
            if (customer == null || customer.NPC == null)
            {
                Main.Log("Auto handover skipped because the customer is invalid.", false, true);
                return true;
            }

            if (customer.CurrentContract == null ||
                customer.CurrentContract.ProductList == null ||
                customer.CurrentContract.ProductList.entries == null ||
                customer.CurrentContract.ProductList.entries.Count == 0)
            {
                Main.Log("Auto handover skipped because the current contract has no products.", false, true);
                return true;
            }

            Main.Log($"Customer: {(customer.NPC != null ? customer.NPC.FullName : "unknown")}");
            var entry = customer.CurrentContract.ProductList.entries[0];
            var productId = entry.ProductID;
            var amount = entry.Quantity;
            // A zero or negative contract quantity leaves the handover to the game.
            if (amount <= 0) return true;

            if (customer.CustomerData == null)
            {
                Main.Log("Auto handover skipped because customer data is null.", false, true);
                return true;
            }
            // Packages below this quality are never offered.
            var minQuality = StandardsMethod.GetCorrespondingQuality(customer.CustomerData.Standards);
            var filteredPackages = new System.Collections.Generic.List<ProductPackage<ItemSlot>>();

            var inv = PlayerSingleton<PlayerInventory>.Instance;
            if (Player.Local == null || inv == null)
            {
                Main.Log("Auto handover skipped because Player.Local or Inventory is null.", false, true);
                return true;
            }
            // Each slot holding packaged product of the contract's ID and enough quality becomes
            // one candidate. The candidate records the package size, the slot, the number of
            // packages in the slot and the quality. Unpackaged product is skipped.
            foreach (var slot in inv.GetAllInventorySlots())
            {
                var item = slot.ItemInstance;
                if (item != null && item.Definition.ID == productId && item.Quantity > 0)
                {
                    Main.Log($"Item: {item.Definition.ID} - {item.Quantity} - {item.Definition.Category}");
                    if (item.TryCast<Il2CppScheduleOne.Product.ProductItemInstance>() is { } productItem && productItem.packaging != null && productItem.Quality >= minQuality)
                    {
                        var packaging = productItem.packaging;
                        Main.Log($"ProductItem: {item.Definition.ID} - {item.Quantity} - {packaging.Name}");
                        Main.Log($"Packaging: {packaging.Quantity} {packaging.ID}");
                        filteredPackages.Add(new ProductPackage<ItemSlot>(packaging.Quantity, slot, item.Quantity, productItem.Quality));
                    }
                }
            }

            var optimalPackages = new System.Collections.Generic.List<ProductPackage<ItemSlot>>();

            // Enum.GetValues returns values sorted by their underlying number. So, as long as
            // EQuality ranks better qualities with higher values, the lowest acceptable tier is
            // tried first and better stock is kept when a lower tier can fill the order.
            var validQualities = System.Enum.GetValues(typeof(EQuality))
                .Cast<EQuality>()
                .Where(q => q >= minQuality);

            foreach (var qualityLevel in validQualities)
            {
                Main.Log($"Finding optimal packages for quality: {qualityLevel}");

                // Packages are grouped by one quality at a time, so different qualities are never
                // mixed in one handover.
                optimalPackages = HandoverPackageSelector.FindOptimalPackages(
                    filteredPackages.Where(p => p.Quality == qualityLevel).ToList(),
                    amount
                );

                // An empty list means this tier cannot make up the amount, so the next tier up is
                // tried.
                if (optimalPackages.Count > 0)
                {
                    Main.Log($"Found optimal packages for quality: {qualityLevel}");
                    break;
                }
            }

            // Reached when no tier, including the highest, could make up the amount.
            if (optimalPackages.Count == 0)
            {
                Main.Log("No suitable combination of packages found to meet target quantity");
                return true;
            }

            var itemsToHandover = new Il2CppSystem.Collections.Generic.List<ItemInstance>();

            foreach (var pkg in optimalPackages)
            {
                Main.Log($"Selected package: {pkg?.PackageSize} units, {pkg?.AvailableQuantity} packages");
                if (pkg == null)
                {
                    Main.Log("Selected package is null", false, true);
                    continue;
                }

                // The copy is taken before the slot is cleared or reduced, so it keeps the item's
                // data.
                var itemCopy = pkg.Slot.ItemInstance.GetCopy(-1);

                // AvailableQuantity on a selected package is the number taken from its slot.
                // Taking the whole stack clears the slot; otherwise only that many are removed.
                if (pkg.Slot.Quantity.Equals(pkg.AvailableQuantity))
                {
                    pkg.Slot.ItemInstance.RequestClearSlot();
                }
                else
                {
                    pkg.Slot.ChangeQuantity(-pkg.AvailableQuantity);
                }

                // The copy carries exactly the number removed from the slot.
                itemCopy.Quantity = pkg.AvailableQuantity;
                itemsToHandover.Add(itemCopy);
            }

            // The items have already left the inventory at this point; they are handed over
            // against the current contract.
            customer.ProcessHandover(customer.CurrentContract, itemsToHandover, true, true);
            return false;
        }
    }
}
