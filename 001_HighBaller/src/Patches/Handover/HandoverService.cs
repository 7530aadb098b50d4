/*
 * Replaces the Complete Contract dialogue with an automatic handover when that option is enabled.
 * The first product entry of the current contract gives the product and the target quantity, and
 * inventory slots holding that product in packaging at or above the customer's minimum quality
 * become candidates. Quality tiers are tried from the minimum upward, and the first tier for which
 * HandoverPackageSelector.FindOptimalPackages returns a selection is used. The selected quantities
 * are taken from their slots, copies go to ProcessHandover, and the game's own handler is skipped;
 * every earlier exit returns true, so the manual dialogue runs instead.
 */
using HarmonyLib;
using ScheduleOne.Economy;
using ScheduleOne.Product;
using ScheduleOne.ItemFramework;
using ScheduleOne.PlayerScripts;
using ScheduleOne.DevUtilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace HighBaller.Patches.Handover
{
    [HarmonyPatch(typeof(Customer), nameof(Customer.CompleteContractDialogueChosen))]
    public static class HandoverService
    {
        public static bool Prefix(Customer __instance)
        {
            if (!Config.AutoHandoverEnabled.Value)
            {
                return true;
            }

            // Custom NPCs set to NoAutomation or higher keep the manual handover.
            if (Config.GetCustomNpcMode(__instance?.NPC) >= S1APINPCHandling.NoAutomation)
            {
                Main.Log(
                    $"Auto handover skipped for custom NPC: {(__instance.customerData != null ? __instance.customerData.name : "unknown")}");
                return true;
            }

            // DoDeal's result becomes the prefix result: true keeps the game's dialogue and false
            // replaces it.
            return DoDeal(__instance);
        }

        private static bool DoDeal(Customer customer)
        {
            if (customer == null || customer.NPC == null)
            {
                Main.Log("Auto handover skipped because the customer is invalid.", error: true);
                return true;
            }

            if (customer.CurrentContract == null ||
                customer.CurrentContract.ProductList == null ||
                customer.CurrentContract.ProductList.entries == null ||
                customer.CurrentContract.ProductList.entries.Count == 0)
            {
                Main.Log("Auto handover skipped because the current contract has no products.", error: true);
                return true;
            }

            Main.Log(
                $"Customer: {(customer.NPC != null ? customer.NPC.FullName : "unknown")}");

            // Only the first entry of the contract is delivered; any further entries are not
            // considered.
            var entry = customer.CurrentContract.ProductList.entries[0];
            string productId = entry.ProductID;
            int targetQuantity = entry.Quantity;

            if (targetQuantity <= 0) return true; // Nothing to handover

            if (customer.CustomerData == null)
            {
                Main.Log("Auto handover skipped because customer data is null.", error: true);
                return true;
            }

            Main.Log($"Target OfferenContract Qty: {targetQuantity}");
            // The customer's standards set the lowest quality that may be handed over.
            var minQuality = customer.CustomerData.Standards.GetCorrespondingQuality();

            var availablePackages = new List<Core.Models.ProductPackage<ItemSlot>>();

            var inventory = PlayerSingleton<PlayerInventory>.Instance;
            if (Player.Local == null || inventory == null)
            {
                Main.Log("Auto handover skipped because Player.Local or Inventory is null.", error: true);
                return true;
            }

            foreach (var slot in inventory.GetAllInventorySlots())
            {
                var item = slot.ItemInstance;

                // Empty slots, other products and zero-quantity stacks are skipped.
                if (item == null ||
                    item.Definition.ID != productId ||
                    item.Quantity <= 0)
                    continue;

                Main.Log($"Item: {item.Definition.ID} - {item.Quantity} - {item.Definition.Category}");

                // Unpackaged items and items below the minimum quality never become candidates.
                if (item is ProductItemInstance pii && pii.packaging != null && pii.Quality >= minQuality) // Filter by quality
                {
                    var packaging = pii.packaging;

                    Main.Log($"ProductItem: {item.Definition.ID} - {item.Quantity} - {packaging.Name}");
                    Main.Log($"Packaging: {packaging.Quantity} {packaging.ID}");

                    // Each candidate records the package size, its slot, the stack count and the
                    // quality that the selection and slot updates below rely on.
                    availablePackages.Add(new Core.Models.ProductPackage<ItemSlot>(
                        packaging.Quantity, slot, item.Quantity, pii.Quality));
                }
            }

            // Instead of using all packages that are in the inventory, calculate a packaging combination that is the smallest bag size that gives us the target quantity
            List<Core.Models.ProductPackage<ItemSlot>> selected = new();
            // Prioritise selection packages based on quality.
            var allQualities = Enum.GetValues(typeof(ScheduleOne.ItemFramework.EQuality))
                                    .Cast<ScheduleOne.ItemFramework.EQuality>();
            // Enum.GetValues returns the values in ascending order, so the lowest acceptable
            // quality is tried first and higher tiers are used only when no lower tier yields a
            // combination.
            foreach (var qualityLevel in allQualities.Where(q => q >= minQuality))
            {
                Main.Log($"Finding optimal packages for quality: {qualityLevel}");
                // Each tier sees only its own packages, so a single handover never mixes
                // qualities.
                selected = HandoverPackageSelector.FindOptimalPackages(
                    availablePackages.Where(p => p.Quality == qualityLevel).ToList(),
                    targetQuantity);
                if (selected.Count > 0)
                {
                    Main.Log($"Found optimal packages for quality: {qualityLevel}");
                    break;
                }
            }
            // If no tier can make up the target quantity, the manual dialogue is left to run.
            if (selected.Count == 0)
            {
                Main.Log("No suitable combination of packages found to meet target quantity");
                return true;
            }

            // Build the handover items
            List<ItemInstance> itemsToHandover = new();
            foreach (var pkg in selected)
            {
                Main.Log($"Selected package: {pkg?.PackageSize} units, {pkg?.AvailableQuantity} packages");
                if (pkg == null)
                {
                    Main.Log("Selected package is null", error: true);
                    continue;
                }

                // The copy is taken before the slot is reduced, so it still carries the slot's
                // item data.
                var handover = pkg.Slot.ItemInstance.GetCopy();

                // Example: a slot holding 3 bags with AvailableQuantity 3 is cleared; with
                // AvailableQuantity 2 it drops to 1.
                if (pkg.Slot.Quantity.Equals(pkg.AvailableQuantity)) // Decrement the slot
                    pkg.Slot.ItemInstance.RequestClearSlot();
                else
                    pkg.Slot.ChangeQuantity(-pkg.AvailableQuantity);

                // The copy carries only the number of packages taken from the slot.
                handover.Quantity = pkg.AvailableQuantity;
                itemsToHandover.Add(handover);
            }

            // The current contract and the collected copies are passed to the game's handover
            // routine.
            customer.ProcessHandover(customer.CurrentContract, itemsToHandover, true, true);
            return false; // prevent original handler
        }
    }
}
